/*
 * Singleton that finds IVisualEngine implementations by reflection over assemblies already loaded
 * in the AppDomain. It keeps one engine per name and lets callers look an engine up by name or
 * choose a Current one. Discover has to run before Engines, GetOrLoad or SetCurrent have anything
 * to return. It runs once, so assemblies loaded later are never scanned. The engine list and the
 * _discovered flag are not locked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace BelreTo.Vision
{
    public sealed class VisualEngineManager
    {
        #region 单例

        private static readonly Lazy<VisualEngineManager> _lazy =
            new Lazy<VisualEngineManager>(() => new VisualEngineManager(), LazyThreadSafetyMode.ExecutionAndPublication);

        public static VisualEngineManager Instance => _lazy.Value;

        private readonly List<IVisualEngine> _engines = new List<IVisualEngine>();

        private VisualEngineManager() { }

        /// <summary>
        /// 运行期扫描当前 AppDomain 所有已加载程序集，实例化 <see cref="IVisualEngine"/> 实现。
        /// 单个实现的反射 / 实例化失败只跳过该实现 + Debug 日志，不影响其余实现。
        /// </summary>
        private static IEnumerable<IVisualEngine> CreateEngineInstances()
        {
            // Only assemblies loaded at the moment of the scan are searched.
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try
                {
                    // ReflectionTypeLoadException still carries the types that did load, with
                    // nulls for the ones that failed.
                    types = asm.GetTypes();
                }
                catch (ReflectionTypeLoadException rtle)
                {
                    // 部分类型未加载, 取已加载的部分继续(不中止整个程序集)
                    types = rtle.Types?.Where(t => t != null).ToArray() ?? Type.EmptyTypes;
                }
                catch
                {
                    continue; // 整个程序集拿不到类型, 跳过该程序集、继续下一个
                }

                foreach (var t in types)
                {
                    // Only concrete, closed types can be created by Activator.
                    if (t == null || t.IsAbstract || t.IsInterface || t.IsGenericTypeDefinition)
                        continue;
                    if (!typeof(IVisualEngine).IsAssignableFrom(t))
                        continue;

                    IVisualEngine inst;
                    try
                    {
                        // Activator needs a public parameterless constructor; a type without one
                        // throws and is skipped by the handler below.
                        inst = Activator.CreateInstance(t) as IVisualEngine;
                    }
                    catch (Exception ex)
                    {
                        // 单个实现实例化失败: 跳过该实现, 不影响其它实现
                        Debug.WriteLine($"[VisualEngine] 引擎 {t.FullName} 实例化失败,已跳过: {ex.Message}");
                        continue;
                    }
                    if (inst != null)
                        yield return inst;
                }
            }
        }

        #endregion

        #region 公共属性与方法

        /// <summary>
        /// 已发现的所有视觉引擎（只读）。
        /// </summary>
        public IReadOnlyList<IVisualEngine> Engines => _engines;

        /// <summary>
        /// 当前视觉引擎；未设置时为 null。
        /// </summary>
        public IVisualEngine Current { get; private set; }

        /// <summary>
        /// 是否已执行过发现（由 <see cref="Discover"/> 置位）。
        /// </summary>
        public bool Discovered => _discovered;
        private bool _discovered;

        public event Action EnginesChanged;

        /// <summary>
        /// 自动发现引擎并填入 <see cref="Engines"/>；同名引擎只保留首个。仅执行一次。
        /// </summary>
        public void Discover()
        {
            if (_discovered) return;
            // The flag is set before scanning, so re-entrant or later calls return at once, even
            // when the scan found nothing.
            _discovered = true;
            foreach (var engine in CreateEngineInstances())
            {
                // Names are compared ignoring case, as GetOrLoad and SetCurrent match them.
                if (_engines.Any(e => string.Equals(e.EngineName, engine.EngineName, StringComparison.OrdinalIgnoreCase))) continue;
                _engines.Add(engine);
            }
            // Raised once after the scan, even when no engines were found.
            EnginesChanged?.Invoke();
        }

        public IVisualEngine GetOrLoad(string engineName)
        {
            // Before Discover, or when nothing was found, the result is null.
            if (_engines.Count == 0) return null;
            var hit = _engines.FirstOrDefault(e =>
                string.Equals(e.EngineName, engineName, StringComparison.OrdinalIgnoreCase));
            // An unknown or null name falls back to the first engine discovered.
            return hit ?? _engines[0];
        }

        /// <summary>
        /// 将 <see cref="Current"/> 切换为指定名称的引擎；找不到则返回 false。
        /// </summary>
        public bool SetCurrent(string engineName)
        {
            var hit = _engines.FirstOrDefault(e =>
                string.Equals(e.EngineName, engineName, StringComparison.OrdinalIgnoreCase));
            // On a miss, Current keeps its previous value.
            if (hit == null) return false;
            Current = hit;
            return true;
        }
        #endregion
    }
}
