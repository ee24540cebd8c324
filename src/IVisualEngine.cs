using System.Windows;

namespace BelreTo.Vision
{
    /// <summary>
    /// Implemented once for each engine. Members marked Dvp-only must still exist on Halcon, as
    /// no-op methods.
    /// </summary>
    public interface IVisualEngine
    {
        /// <summary> 引擎名称: "Dvp" / "Halcon" </summary>
        string EngineName { get; }

        /// <summary>
        /// 首页视图 (纯显示，无 ROI)：DVP 复用 KHV 的 VisualisationBinding 框架 PictureBox，Halcon 走 HDevWindowStack
        /// </summary>
        FrameworkElement GetMainView();

        /// <summary>
        /// 应用首页布局 (相机数量 + 排列方式)；idempotent，可随时调
        /// arrange: 0=竖, 1=横, 2=田
        /// </summary>
        void ApplyHomeLayout(int frameCount, int arrange);

        /// <summary>
        /// 标定视图 (含标定 / ROI 编辑器)：DVP 返回 PictureBoxEditor, Halcon 返回 HalconVisionDesigner
        /// </summary>
        FrameworkElement GetCalibrationView();

        /// <summary>
        /// Dvp引擎专用（Halcon侧为空实现）：按 FrameCount 索引设置某通道的名称。
        /// 用于相机命名后（测试链路等非相机0路径）同步更新首页标签。
        /// </summary>
        void SetFrameCaption(int index, string name);

        /// <summary>
        /// Dvp引擎专用（Halcon侧为空实现）：按 FrameCount 索引控制某通道捕获 OFF 时图标的颜色。
        /// visible=false（处于示教位）→ offImgFill 透明；visible=true（离开示教位）→ 变白
        /// </summary>
        void SetFrameDotVisible(int index, bool visible);
    }
}
