/*
 * Process-wide cache holding the latest LayerPublishArgs for each flow and node, keyed
 * "flowId|nodeName" ignoring case. Publish replaces the group under its key and raises
 * LayerPublished, while Clear and ClearAll drop groups and raise FlowCleared. When a group leaves
 * the cache, either replaced by a different run or cleared, its Owned layer contents go to the
 * static Disposer hook and are set to null. Dictionary access happens under one lock, and events
 * are raised after it is released.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelreTo.Vision
{
    /// <summary>
    /// 发布是覆盖：按 节点名 + 流程ID 键，保留该节点最新一次
    /// </summary>
    public sealed class VisionLayerStore : ILayerPublisher
    {
        /// <summary>
        /// Lazy with thread safety, so concurrent first access still creates only one instance.
        /// </summary>
        private static readonly Lazy<VisionLayerStore> _instance =
            new Lazy<VisionLayerStore>(() => new VisionLayerStore(), isThreadSafe: true);

        /// <summary>全局单例</summary>
        public static VisionLayerStore Instance => _instance.Value;

        private readonly object _sync = new object();
        /// <summary>
        /// Keys compare ignoring case, so "Flow1|Find" and "flow1|find" are the same entry.
        /// </summary>
        private readonly Dictionary<string, LayerPublishArgs> _latest
            = new Dictionary<string, LayerPublishArgs>(StringComparer.OrdinalIgnoreCase);

        /// <summary>新图层发布时触发</summary>
        public event Action<LayerPublishArgs> LayerPublished;

        /// <summary>清理时触发(flowId/nodeName 可能 null=全清)</summary>
        public event Action<string, string> FlowCleared;

        /// <summary>
        /// 图层释放钩：Owned=true 图层的内容在被覆盖/清理时调用（防大图常驻内存）。
        /// null 时不释放。
        /// </summary>
        public static Action<object> Disposer { get; set; }

        /// <summary>发布一组图层(按 节点名 + 流程ID 覆盖同键旧项)</summary>
        public void Publish(LayerPublishArgs args)
        {
            // A null or empty group is ignored: the old group stays, nothing is released and no
            // event fires.
            if (args == null || args.Layers.Count == 0) return;

            string key = Key(args.FlowId, args.NodeName);
            lock (_sync)
            {
                // 同键再发时释放被覆盖的旧图像(Owned=false 自动跳过)
                if (_latest.TryGetValue(key, out var old))
                {
                    // 同一次运行又发一组时绝不释放——多图层可能共用同一物理图像，
                    // 释放它会令其余图层变成"已释放图像"
                    bool sameRun = string.Equals(old.RunStamp, args.RunStamp,
                                                 StringComparison.Ordinal);
                    // Equal stamps, including both null, keep the old contents alive; any
                    // difference, including null against non-null, releases them.
                    if (!sameRun) ReleaseOwned(old);
                }
                // The caller's object is stored by reference, so later changes to it show up in
                // the cache.
                _latest[key] = args;
            }
            // Raised outside the lock so handlers can call back into the store.
            LayerPublished?.Invoke(args);
        }

        /// <summary>取某节点最新一次发布</summary>
        public LayerPublishArgs GetLatest(string flowId, string nodeName)
        {
            lock (_sync)
            {
                return _latest.TryGetValue(Key(flowId, nodeName), out var v) ? v : null;
            }
        }

        /// <summary>取某流程下全部节点的最新发布</summary>
        public List<LayerPublishArgs> GetFlowLayers(string flowId)
        {
            lock (_sync)
            {
                // The "|" separator stops flowId "A" from matching keys of flow "AB"; a null
                // flowId becomes the prefix "|".
                return _latest
                    .Where(kv => kv.Key.StartsWith(flowId + "|", StringComparison.OrdinalIgnoreCase))
                    .Select(kv => kv.Value)
                    .ToList();
            }
        }

        /// <summary>按节点名取最新一次发布(不区分流程)</summary>
        public LayerPublishArgs GetLatestByNode(string nodeName)
        {
            if (string.IsNullOrEmpty(nodeName)) return null;
            lock (_sync)
            {
                LayerPublishArgs best = null;
                foreach (var v in _latest.Values)
                {
                    if (v == null || !string.Equals(v.NodeName, nodeName,
                            StringComparison.OrdinalIgnoreCase)) continue;
                    // Ordinal comparison, so "run-9" ranks above "run-10"; a null stamp ranks
                    // below any non-null one, and with >= an equal stamp later in enumeration
                    // wins.
                    if (best == null || string.CompareOrdinal(v.RunStamp, best.RunStamp) >= 0)
                        best = v; // 取 RunStamp 最大的一次
                }
                return best;
            }
        }

        /// <summary>取全部最新发布</summary>
        public List<LayerPublishArgs> GetAllLatest()
        {
            lock (_sync)
            {
                return _latest.Values.ToList();
            }
        }

        public void ClearAll()
        {
            lock (_sync)
            {
                // 释放全部流程 Owned 图层的缓存
                foreach (var kv in _latest) ReleaseOwned(kv.Value);
                _latest.Clear();
            }
            // Null for both arguments signals that everything was cleared.
            FlowCleared?.Invoke(null, null);
        }

        /// <summary>清某流程（nodeName 为 null 时清该流程全部，否则清该节点）</summary>
        public void Clear(string flowId, string nodeName = null)
        {
            lock (_sync)
            {
                // Only null means the whole flow; an empty nodeName targets the key "flowId|".
                if (nodeName == null)
                {
                    var keys = _latest.Keys
                        .Where(k => k.StartsWith(flowId + "|", StringComparison.OrdinalIgnoreCase))
                        .ToList();
                    // Keys are copied to a list first so removing entries does not change the
                    // dictionary while it is being enumerated.
                    foreach (var k in keys) { ReleaseOwned(_latest[k]); _latest.Remove(k); }
                }
                else
                {
                    string key = Key(flowId, nodeName);
                    if (_latest.TryGetValue(key, out var old))
                    {
                        ReleaseOwned(old);
                        _latest.Remove(key);
                    }
                }
            }
            // Raised even when nothing matched and nothing was removed.
            FlowCleared?.Invoke(flowId, nodeName);
        }

        // ---------- 内部辅助 ----------

        /// <summary>释放某组图层里所有 Owned=true 的图像内容（调用释放钩）</summary>
        private static void ReleaseOwned(LayerPublishArgs args)
        {
            if (args?.Layers == null) return;
            // Read once into a local variable; with no Disposer set, contents are neither released
            // nor set to null.
            var dispose = Disposer;
            if (dispose == null) return;
            foreach (var l in args.Layers)
            {
                if (l == null || !l.Owned || l.Content == null) continue;
                // Content is set to null even when the hook throws.
                try { dispose(l.Content); } catch { /* 释放异常不影响管线 */ }
                l.Content = null; // 摘除，防外部仍持有时读到已释放内存
            }
        }


        private static string Key(string flowId, string nodeName)
        {
            // Null parts concatenate as empty text, so a null flowId gives "|nodeName".
            return flowId + "|" + nodeName;
        }
    }
}
