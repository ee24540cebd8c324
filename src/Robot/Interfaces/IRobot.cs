using System.Threading.Tasks;
using BelreTo.Robot.Enums;
using BelreTo.Robot.Models;

namespace BelreTo.Robot.Interfaces
{
    /// <summary>
    /// 标定流程驱动的机械臂（由调用方传入）
    /// </summary>
    public interface IRobot
    {
        /// <summary>是否已连接</summary>
        bool IsConnected { get; }

        /// <summary>机械臂品牌</summary>
        RobotBrand Brand { get; }

        /// <summary>
        /// 标定运动到指定点位；给出 z 时以该高度运动
        /// </summary>
        Task<bool> CalibMotionAsync(RPoint position, float? z = null);

        /// <summary>
        /// 标定输出 IO：true 夹取标定块，false 释放
        /// </summary>
        Task CalibOutIOAsync(bool state);

        /// <summary>
        /// 下发标定运动参数
        /// </summary>
        Task CalibParameAsync(PickInfo pick, int speed, int accel, bool power, int waitSuction, int waitBlow);

        /// <summary>当前位姿</summary>
        RPoint GetRobotPos();

        /// <summary>当前位姿（异步）</summary>
        Task<RPoint> GetRobotPosAsync();
    }
}
