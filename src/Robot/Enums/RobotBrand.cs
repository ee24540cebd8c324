namespace BelreTo.Robot.Enums
{
    /// <summary>
    /// 机械臂品牌
    /// </summary>
    public enum RobotBrand
    {
        /// <summary>
        /// 通用
        /// </summary>
        Normal,

        /// <summary>
        /// 上银
        /// </summary>
        HIWIN,

        /// <summary>
        /// ProTon：换算工具坐标时旋转方向取反
        /// </summary>
        ProTon,

        /// <summary>
        /// 韩华：工具标定时 U 角取反
        /// </summary>
        Hanwha,

        /// <summary>
        /// 吸料仿真：九点标定时自行识别旋转矩阵
        /// </summary>
        VacuumSimulation,
    }
}
