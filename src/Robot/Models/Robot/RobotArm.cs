namespace BelreTo.Robot.Models.Robot
{
    /// <summary>
    /// 机械臂类型
    /// </summary>
    public enum RobotArm
    {
        /// <summary>
        /// 直角坐标
        /// </summary>
        Cartesian,

        /// <summary>
        /// 水平关节
        /// </summary>
        Scara,
    }
}
