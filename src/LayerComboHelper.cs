/*
 * Builds the flat entry list for a layer dropdown and decides which layers to draw for a
 * selection, reading published groups from VisionLayerStore.Instance. An entry with a null
 * NodeName is the "latest run" item, an entry with only NodeName is a node header, and an entry
 * with both NodeName and LayerName is a layer. ResolveLayers pairs a chosen non-image layer with a
 * background image. That background comes from the same publish if it has one, otherwise from
 * another node in the flow via FindLatestImageLayer.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelreTo.Vision
{
    /// <summary>视觉层下拉项（组合 Key = 节点名 + 层名）</summary>
    public sealed class LayerComboEntry
    {
        /// <summary>所属节点名；首项(最新运行)为 null</summary>
        public string NodeName { get; set; }
        /// <summary>层名；首项与节点标题项为 null</summary>
        public string LayerName { get; set; }
        /// <summary>界面显示文本</summary>
        public string Display { get; set; }

        /// <summary>
        /// Returning Display lets a combo box show entries without a display-member setting.
        /// </summary>
        public override string ToString() => Display;
    }

    /// <summary>
    /// 视觉层下拉公用构造：扁平列表——首项「最新运行」、每个节点标题、
    /// 紧跟该节点各层条目；并解析要显示的图层。
    /// </summary>
    public static class LayerComboHelper
    {

        /// <summary>
        /// 组装下拉项：首项「最新运行」→ 每个节点标题(节点名) → 紧跟该节点各层(└ 层名)。
        /// source 缺则从图层仓库按流程取。
        /// </summary>
        public static List<LayerComboEntry> BuildEntries(string flowId,
                                                          List<LayerPublishArgs> source = null)
        {
            var entries = new List<LayerComboEntry>
            {
                new LayerComboEntry { Display = "最新运行" }
            };

            // A null flowId becomes "", and groups appear in the order the store returns them.
            var flowLayers = source ?? VisionLayerStore.Instance.GetFlowLayers(flowId ?? "");
            foreach (var g in flowLayers)
            {
                // A null group, or one with no node name, is skipped together with all its layers.
                if (string.IsNullOrEmpty(g?.NodeName)) continue;
                // 节点标题项：NodeName=节点名，LayerName=null(头标识)
                entries.Add(new LayerComboEntry { NodeName = g.NodeName, Display = g.NodeName });
                // 紧跟该节点各层子项
                foreach (var l in g.Layers)
                {
                    // Unnamed or null layers are left out, so a node header can appear with no
                    // child entries.
                    if (l == null || string.IsNullOrEmpty(l.Name)) continue;
                    entries.Add(new LayerComboEntry
                    {
                        NodeName = g.NodeName,
                        LayerName = l.Name,
                        Display = "　└ " + l.Name
                    });
                }
            }
            return entries;
        }

        /// <summary>
        /// 解析本次要显示的图层(背景底图 + 目标层)。
        /// 本组无底图时补同 flowId 下其他节点最近的底图(flowId 为 null 则不补)。
        /// </summary>
        public static List<LayerItem> ResolveLayers(
            LayerPublishArgs args, string layerName, string flowId = null)
        {
            var result = new List<LayerItem>();
            // Null args or an empty layer list give an empty result, not null.
            if (args?.Layers == null || args.Layers.Count == 0) return result;

            // 空层名 = 全部层；本组无底图时把流程内最近底图插到首位
            if (string.IsNullOrEmpty(layerName))
            {
                var all = args.Layers.Where(l => l != null).ToList();
                // The fallback only runs when this group has no image layer with content and
                // flowId is given; the found image goes to index 0 so it is drawn first as
                // background.
                if (!all.Any(l => l.Kind == LayerKind.Image && l.Content != null) && flowId != null)
                {
                    var latest = FindLatestImageLayer(flowId, args.NodeName);
                    if (latest != null) all.Insert(0, latest);
                }
                return all;
            }

            // Names match ignoring case and the first match wins; an unknown name gives an empty
            // list.
            var target = args.Layers.FirstOrDefault(
                l => l != null && string.Equals(l.Name, layerName,
                                                StringComparison.OrdinalIgnoreCase));
            if (target == null) return result;

            // 选中项自身是底图种类即直显，不补底图(否则同图双显)
            if (target.Kind == LayerKind.Image)
            {
                result.Add(target);
                return result;
            }

            // 优先本节点底图，再退流程级最近底图
            var background = args.Layers.FirstOrDefault(
                l => l != null && l.Kind == LayerKind.Image && l.Content != null);
            // An image layer whose Content has been released to null does not count as a
            // background, so the flow-level search is tried instead.
            if (background == null && flowId != null)
                background = FindLatestImageLayer(flowId, args.NodeName);

            if (background != null) result.Add(background);
            // Background comes first and target last; for a group [img, edges] with layerName
            // "edges", the result is [img, edges].
            result.Add(target);
            return result;
        }

        /// <summary>逆序扫流程下各节点的发布，取第一个有内容的图像层(跳过 excludeNode)</summary>
        public static LayerItem FindLatestImageLayer(string flowId, string excludeNode = null)
        {
            var flow = VisionLayerStore.Instance.GetFlowLayers(flowId ?? "");
            // Scans from the end of the store's list, so the last group returned is tried first;
            // excludeNode is compared ignoring case, and a null excludeNode skips groups whose
            // NodeName is null.
            for (int i = flow.Count - 1; i >= 0; i--)
            {
                if (string.Equals(flow[i]?.NodeName, excludeNode,
                                  StringComparison.OrdinalIgnoreCase)) continue;
                var bg = flow[i]?.Layers?.FirstOrDefault(
                    l => l != null && l.Kind == LayerKind.Image && l.Content != null);
                if (bg != null) return bg;
            }
            return null;
        }
    }
}
