/*
 * Lists camera mounting positions, each with a Description label; the values run 0 to 4 in order,
 * while None, a standalone camera, is pinned at 99.
 */
using System.ComponentModel;

namespace BelreTo.Vision.Calibration.Enums
{
    /// <summary>
    /// 相机安装方式
    /// </summary>
    public enum CameraMount
    {
        [Description("固定向上")]
        FixedUp = 0,//1、固定向上 

        [Description("固定向下")]
        FixedDown = 1,//2、固定向下 

        [Description("J2移动向下")]
        MobileJ2 = 2,//3、J2移动向下**

        [Description("J4移动向下")]
        MobileJ4 = 3,//4、J4移动向下**

        [Description("XY模组移动向下")]
        MobileDown_XYPlatform = 4,//5、移动向下XY平台

        [Description("独立相机")]
        None = 99// 独立相机 
    }
}
