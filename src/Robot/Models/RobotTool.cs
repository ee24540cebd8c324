namespace BelreTo.Robot.Models
{
    /// <summary>
    /// 机器人工具坐标系：法兰坐标系下的工具偏移
    /// </summary>
    public class RobotTool
    {
        /// <summary>工具偏移 X</summary>
        public double X { get; set; }

        /// <summary>工具偏移 Y</summary>
        public double Y { get; set; }

        /// <summary>
        /// 拷贝
        /// </summary>
        public RobotTool Copy() => (RobotTool)MemberwiseClone();
    }
}
