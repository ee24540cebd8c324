using BelreTo.Robot.Enums;

namespace BelreTo.Robot.Models
{
    /// <summary>
    /// 取放参数
    /// </summary>
    public class PickInfo
    {
        /// <summary>取放方式</summary>
        public PickPlaceModel PickPlaceModel { get; set; }

        /// <summary>
        /// 拷贝
        /// </summary>
        public PickInfo Clone() => (PickInfo)MemberwiseClone();
    }
}
