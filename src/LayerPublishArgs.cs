using System.Collections.Generic;

namespace BelreTo.Vision
{
    /// <summary>某视觉节点本次执行发布的图层集合</summary>
    public sealed class LayerPublishArgs
    {
        /// <summary>流程 ID（区分流程）</summary>
        public string FlowId { get; set; }

        /// <summary>节点名：按节点分组显示图层的依据</summary>
        public string NodeName { get; set; }

        /// <summary>显示名（同节点名）</summary>
        public string NodeDisplay => NodeName;

        /// <summary>本次运行标识：同一次运行的多次发布共用该值</summary>
        public string RunStamp { get; set; }

        /// <summary>发布方推荐首显层</summary>
        public string PreferredLayer { get; set; }

        /// <summary>图层列表(底图 + 特征层)</summary>
        public List<LayerItem> Layers { get; } = new List<LayerItem>();
    }
}
