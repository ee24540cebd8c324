// 仿真替身：代替机械臂控制器及其相机（设备），让标定流程在没有硬件时运行。
// 每个像素都由当前位姿、标定块与相机设置算出，没有固定答案。
using System;
using System.Threading.Tasks;
using BelreTo.Robot.Enums;
using BelreTo.Robot.Interfaces;
using BelreTo.Robot.Models;

namespace BelreTo.Robot.Simulation
{
    /// <summary>
    /// 仿真机械臂 + 相机 + 标定块
    /// </summary>
    public class SimulatedRobot : IRobot
    {
        /// <summary>夹取时标定块中心与工具点的最大距离 mm</summary>
        private const double GripRange = 1.0;

        private RPoint _pose = new RPoint();
        private bool _output;
        private bool _held;
        /// <summary>被夹持时标定块在法兰坐标系下的位置与角度</summary>
        private double _localX, _localY, _localAngle;

        /// <summary>是否已连接</summary>
        public bool IsConnected { get; set; } = true;

        /// <summary>机械臂品牌</summary>
        public RobotBrand Brand { get; set; } = RobotBrand.Normal;

        /// <summary>隐藏的工具偏移 X（法兰坐标系）：固定相机时为夹爪，随臂相机时为相机中心</summary>
        public double ToolX { get; set; }

        /// <summary>隐藏的工具偏移 Y（法兰坐标系）</summary>
        public double ToolY { get; set; }

        /// <summary>相机装在机械臂上（随工具点移动、随 U 转动）</summary>
        public bool CameraOnArm { get; set; }

        /// <summary>固定相机图像中心对应的世界坐标 X</summary>
        public double CameraX { get; set; }

        /// <summary>固定相机图像中心对应的世界坐标 Y</summary>
        public double CameraY { get; set; }

        /// <summary>像素尺寸 mm/像素</summary>
        public double Scale { get; set; } = 0.05;

        /// <summary>图像相对机械臂坐标系的旋转角（度）</summary>
        public double ImageAngle { get; set; }

        /// <summary>图像宽度（像素）</summary>
        public int ImageWidth { get; set; } = 1280;

        /// <summary>图像高度（像素）</summary>
        public int ImageHeight { get; set; } = 960;

        /// <summary>标定块世界坐标 X</summary>
        public double BlockX { get; private set; }

        /// <summary>标定块世界坐标 Y</summary>
        public double BlockY { get; private set; }

        /// <summary>标定块世界角度（度）</summary>
        public double BlockAngle { get; private set; }

        /// <summary>
        /// 运动到点位（给出 z 时以该高度），被夹持的标定块随之移动
        /// </summary>
        public Task<bool> CalibMotionAsync(RPoint position, float? z = null)
        {
            if (!IsConnected) return Task.FromResult(false);
            _pose = position.Clone();
            if (z.HasValue) _pose.Z = z.Value;
            if (_held)
            {
                var (x, y) = Rotate(_localX, _localY, Turn);
                (BlockX, BlockY, BlockAngle) = (_pose.X + x, _pose.Y + y, Turn + _localAngle);
            }
            return Task.FromResult(true);
        }

        /// <summary>
        /// 输出 IO：true 夹取工具点下的标定块，false 释放
        /// </summary>
        public Task CalibOutIOAsync(bool state)
        {
            _output = state;
            if (!state) _held = false;
            else if (!_held)
            {
                var (tx, ty) = ToolPoint();
                if (Math.Sqrt((BlockX - tx) * (BlockX - tx) + (BlockY - ty) * (BlockY - ty)) <= GripRange) Grip();
            }
            return Task.CompletedTask;
        }

        /// <summary>下发运动参数：仿真无需处理</summary>
        public Task CalibParameAsync(PickInfo pick, int speed, int accel, bool power, int waitSuction, int waitBlow) => Task.CompletedTask;

        /// <summary>当前法兰位姿</summary>
        public RPoint GetRobotPos() => _pose.Clone();

        /// <summary>当前法兰位姿（异步）</summary>
        public Task<RPoint> GetRobotPosAsync() => Task.FromResult(GetRobotPos());

        /// <summary>
        /// 操作员放置标定块：放到工具点下；输出开启时即被夹持
        /// </summary>
        public void PlaceBlock()
        {
            (BlockX, BlockY) = ToolPoint();
            BlockAngle = Turn;
            _held = false;
            if (_output) Grip();
        }

        /// <summary>
        /// 把标定块放到台面上的指定位置
        /// </summary>
        public void SetBlockOnTable(double x, double y, double angle = 0)
        {
            (BlockX, BlockY, BlockAngle) = (x, y, angle);
            _held = false;
        }

        /// <summary>
        /// 拍照：返回 (成功, 像素 X, 像素 Y, 角度, 宽, 高)，与拍照回调同形
        /// </summary>
        public (bool Success, double X, double Y, double Angle, int width, int height) Capture()
        {
            double cx = CameraX, cy = CameraY, turn = ImageAngle;
            if (CameraOnArm)
            {
                (cx, cy) = ToolPoint();
                turn -= Turn;
            }
            var (dx, dy) = Rotate(BlockX - cx, BlockY - cy, turn);
            return (true, ImageWidth / 2.0 + dx / Scale, ImageHeight / 2.0 + dy / Scale,
                    BlockAngle + turn, ImageWidth, ImageHeight);
        }

        /// <summary>法兰在世界中的转角：韩华的 U 按相反方向计</summary>
        private double Turn => Brand == RobotBrand.Hanwha ? -_pose.U : _pose.U;

        /// <summary>当前工具点世界坐标：法兰 + R(转角)·工具偏移</summary>
        private (double X, double Y) ToolPoint()
        {
            var (x, y) = Rotate(ToolX, ToolY, Turn);
            return (_pose.X + x, _pose.Y + y);
        }

        private void Grip()
        {
            _held = true;
            (_localX, _localY) = Rotate(BlockX - _pose.X, BlockY - _pose.Y, -Turn);
            _localAngle = BlockAngle - Turn;
        }

        private static (double X, double Y) Rotate(double x, double y, double degree)
        {
            double a = degree * Math.PI / 180;
            return (Math.Cos(a) * x - Math.Sin(a) * y, Math.Sin(a) * x + Math.Cos(a) * y);
        }
    }
}
