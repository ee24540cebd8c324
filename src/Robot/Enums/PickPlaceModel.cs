namespace BelreTo.Robot.Enums
{
    /// <summary>
    /// 取放方式
    /// </summary>
    public enum PickPlaceModel
    {
        /// <summary>
        /// 真空吸取
        /// </summary>
        Vacuum,

        /// <summary>
        /// 磁吸
        /// </summary>
        Magnetic,
    }
}
