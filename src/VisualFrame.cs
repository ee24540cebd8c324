using System;

namespace BelreTo.Vision
{
    /// <summary>
    /// Immutable once built. Updating a frame means VisualFrameManager swaps in a new instance, so
    /// held references keep the old values.
    /// </summary>
    public class VisualFrame
    {
        /// <summary>
        /// 画面框 ID
        /// </summary>
        public string Id { get; }

        /// <summary>
        /// 界面显示名称
        /// </summary>
        public string DisplayName { get; }

        /// <summary>
        /// 画面框所持有的自定义参数（画面框需要持有的任意扩展信息）
        /// </summary>
        public object Tag { get; }

        /// <summary>
        /// 构造一个新画面框标识。
        /// </summary>
        public VisualFrame(string id, string displayName, object tag = null)
        {
            // Id is required, and DisplayName falls back to it. For example, new
            // VisualFrame("cam1", null) displays "cam1".
            Id = id ?? throw new ArgumentNullException(nameof(id));
            DisplayName = displayName ?? id;
            Tag = tag;
        }
    }
}
