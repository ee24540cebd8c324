/*
 * Static registry of VisualFrame objects keyed by Id ignoring case, raising FramesChanged after
 * changes. Frames are immutable, so registering an existing Id again builds a new VisualFrame,
 * keeping the old name or tag where the new one is null. Code holding the previous instance keeps
 * its old values. Dictionary access happens under one lock, and the event is raised after the lock
 * is released.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelreTo.Vision
{
    public static class VisualFrameManager
    {
        private static readonly object _sync = new object();
        private static readonly Dictionary<string, VisualFrame> _frames
            = new Dictionary<string, VisualFrame>(StringComparer.OrdinalIgnoreCase);

        /// <summary>画面框集合变化时触发（供界面刷新绑定下拉）</summary>
        public static event Action FramesChanged;

        /// <summary>
        /// 添加或更新指定 ID 的画面框
        /// </summary>
        public static VisualFrame Register(string id, string displayName, object tag = null)
        {
            // Null, empty or whitespace ids are rejected with ArgumentException.
            if (string.IsNullOrWhiteSpace(id))
                throw new ArgumentException("画面框 ID 不能为空", nameof(id));

            VisualFrame frame;
            lock (_sync)
            {
                // Register("cam1","Top") and then Register("cam1", null, t) gives DisplayName
                // "Top" and Tag t; a tag can't be cleared to null this way.
                if (_frames.TryGetValue(id, out var existed))
                {
                    // 同 ID 再Register：更新名称 / 载荷，id 不变
                    frame = new VisualFrame(id, displayName ?? existed.DisplayName, tag ?? existed.Tag);
                    _frames[id] = frame;
                }
                else
                {
                    // A null displayName makes the VisualFrame constructor use the id as its
                    // display name.
                    frame = new VisualFrame(id, displayName, tag);
                    _frames.Add(id, frame);
                }
            }
            // 锁外触发，订阅者可安全回读 GetFrame
            FramesChanged?.Invoke();
            return frame;
        }

        /// <summary>
        /// 按 ID 移除
        /// </summary>
        public static bool Unregister(string id)
        {
            bool removed;
            lock (_sync)
            {
                // Dictionary.Remove throws ArgumentNullException for a null id; the event is
                // raised only when something was removed.
                removed = _frames.Remove(id);
            }
            if (removed) FramesChanged?.Invoke();
            return removed;
        }

        /// <summary>
        /// 按 ID 取画面框，不存在返回 null
        /// </summary>
        public static VisualFrame GetFrame(string id)
        {
            lock (_sync)
            {
                // A null id throws from TryGetValue, and GetDisplayName passes its id straight
                // here.
                return _frames.TryGetValue(id, out var f) ? f : null;
            }
        }

        /// <summary>
        /// 按 ID 取显示名；未知 ID 回退 id。
        /// </summary>
        public static string GetDisplayName(string id) => GetFrame(id)?.DisplayName ?? id;

        /// <summary>
        /// 返回当前集合的快照，供绑定下拉数据源
        /// </summary>
        public static IReadOnlyList<VisualFrame> GetAll()
        {
            lock (_sync)
            {
                // Returns a copied snapshot, so later changes to the registry don't affect a bound
                // list.
                return _frames.Values.ToList();
            }
        }

        /// <summary>
        /// 清除所有画面框
        /// </summary>
        public static void Clear()
        {
            lock (_sync)
            {
                // Clearing an empty registry raises no event.
                if (_frames.Count == 0) return; // 无可清空 不触发，防空字典冗余重绑定
                _frames.Clear();
            }
            // 锁外触发，订阅者可安全回读 GetAll / GetFrame
            FramesChanged?.Invoke();
        }
    }
}
