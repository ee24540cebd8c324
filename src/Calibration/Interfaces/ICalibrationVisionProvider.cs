/*
 * Lets the platform drive a plugin's vision tool: find a calibration point, undistort images, and
 * keep the tool as a string returned by SaveTool and passed to LoadTool.
 */
using System.Threading.Tasks;
using System.Windows;
using BelreTo.Camera.Images;

namespace BelreTo.Vision.Calibration.Interfaces
{
    /// <summary>
    /// 插件侧实现，负责承载真工具对象（如 DvpVisionTool），向 Platform 暴露统一抓取/矫正接口
    /// </summary>
    public interface ICalibrationVisionProvider
    {
        FrameworkElement GetCalibrationView();

        Task<(bool IsSucceed, double PositionX, double PositionY, double Angle)> FindCalibPoint(GenImage image);

        Task<GenImage> Undistort(GenImage image);

        object CurrentTool { get; }

        string ToolRef { get; set; }

        void LoadTool(string toolRef);

        string SaveTool(string directory);
    }
}
