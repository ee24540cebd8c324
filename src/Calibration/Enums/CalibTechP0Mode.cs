using System.ComponentModel;

namespace BelreTo.Vision.Calibration.Enums
{
    /// <summary>
    /// 示教方式
    /// </summary>
    public enum CalibTechP0Mode
    {
        /// <summary>
        /// 相机中心作为P0
        /// </summary>
        [Description("相机中心作为P0")]
        CameraAutoFindP0 = 0,

        /// <summary>
        /// 手动示教P0
        /// </summary>
        [Description("手动示教P0")]
        TechP0 = 1,
    }
}
