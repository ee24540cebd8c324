namespace BelreTo.Robot.Models
{
    /// <summary>
    /// 机械臂点位
    /// </summary>
    public class RPoint
    {
        /// <summary>点位编号</summary>
        public int Number { get; set; }

        /// <summary>X 坐标</summary>
        public float X { get; set; }

        /// <summary>Y 坐标</summary>
        public float Y { get; set; }

        /// <summary>Z 坐标</summary>
        public float Z { get; set; }

        /// <summary>U 角（度）</summary>
        public float U { get; set; }

        /// <summary>V 角（度）</summary>
        public float V { get; set; }

        /// <summary>W 角（度）</summary>
        public float W { get; set; }

        /// <summary>手系</summary>
        public int Hand { get; set; }

        /// <summary>局部坐标系编号</summary>
        public int Local { get; set; }

        /// <summary>工具坐标系编号</summary>
        public int Tool { get; set; }

        /// <summary>
        /// 拷贝（成员皆为值类型）
        /// </summary>
        public RPoint Clone() => (RPoint)MemberwiseClone();
    }
}
