/*
 * One displayable layer: a name, a LayerKind, untyped Content, an Owned flag that decides whether
 * VisionLayerStore's Disposer releases Content, and a color string.
 */
namespace BelreTo.Vision
{
    /// <summary>
    /// 单个可显示图层：图像或拟合特征集。
    /// Owned 图层由 <see cref="VisionLayerStore"/> 的释放钩
    /// 在被新发布覆盖/清理时释放；外部引用（Owned=false）不释放。
    /// </summary>
    public sealed class LayerItem
    {
        /// <summary>层名（界面标签）</summary>
        public string Name { get; set; }

        /// <summary>
        /// LayerComboHelper treats a layer of Kind Image with non-null Content as a background
        /// image.
        /// </summary>
        public LayerKind Kind { get; set; }

        /// <summary>图层内容</summary>
        public object Content { get; set; }

        /// <summary>true=视觉自有图像，由释放钩释放；false=外部引用</summary>
        public bool Owned { get; set; }

        /// <summary>层渲染色</summary>
        public string Color { get; set; }

        public LayerItem()
        {
        }

        public LayerItem(string name, LayerKind kind, object content,
                         bool owned = false, string color = null)
        {
            Name = name;
            Kind = kind;
            Content = content;
            Owned = owned;
            Color = color;
        }
    }
}
