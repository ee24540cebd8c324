using System.Drawing;

namespace BelreTo.Robot.Models.Robot
{
    /// <summary>
    /// 标定点：机械臂坐标与像素坐标
    /// </summary>
    public class RobotPixelPoint
    {
        /// <summary>点位编号</summary>
        public int Number { get; set; }

        /// <summary>机械臂坐标</summary>
        public PointF Robot { get; set; }

        /// <summary>像素坐标</summary>
        public PointF Pixel { get; set; }

        /// <summary>
        /// 拷贝
        /// </summary>
        public RobotPixelPoint Clone() => (RobotPixelPoint)MemberwiseClone();
    }
}
