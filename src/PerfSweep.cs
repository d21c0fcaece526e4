/*
 * Times every parameterless void Update, LateUpdate and FixedUpdate declared on a MonoBehaviour
 * subclass in the game assembly, using one shared prefix/postfix pair attached through reflection.
 * Apply scans the types, patches each match under its own Harmony id and registers it as a key in
 * the per-method tables. Post then adds elapsed time and one call to that key. ReportAndReset
 * ranks the keys and zeroes their totals, and Remove detaches all the probes at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace PeakRecord
{
    /// <summary>
    /// 全量扫描 Assembly-CSharp 里 MonoBehaviour 的 Update/LateUpdate/FixedUpdate，
    /// 给每个方法挂上计时器。由 Diagnostics.PerfSweep 开关控制，Apply 挂上、Remove 摘除。
    /// 窗口结束时报告每帧耗时前 8 项；没有数据时注明"本窗口无数据"。
    /// </summary>
    public static class PerfSweep
    {
        /// <summary>
        /// A separate Harmony id lets UnpatchAll(SweepId) in Remove detach only these probes and leave the
        /// mod's other patches in place.
        /// </summary>
        private const string SweepId = "com.github.jallaria.peakrecord.perfsweep";
        private static Harmony _harmony;
        private static bool _applied;
        private static MethodInfo _preMethod;
        private static MethodInfo _postMethod;
        private static readonly Dictionary<MethodBase, string> Names = new Dictionary<MethodBase, string>();
        private static readonly Dictionary<MethodBase, double> TotalMs = new Dictionary<MethodBase, double>();
        private static readonly Dictionary<MethodBase, int> CallCount = new Dictionary<MethodBase, int>();
        private static readonly List<MethodBase> Keys = new List<MethodBase>(); // 存扫描过的键，减 Dictionary 枚举开销

        public static int PatchedCount { get; private set; }
        public static bool Applied => _applied;
        public static bool Enabled => Diagnostics.PerfSweep;

        public static void Apply()
        {
            // Runs at most once per Apply/Remove cycle, and not at all while the diagnostics
            // switch is off. _applied is set before patching starts, so a call that throws partway
            // still counts as applied until Remove runs.
            if (_applied || !Enabled) return;
            _applied = true;
            int patched = 0, skipped = 0;
            try
            {
                _harmony = new Harmony(SweepId);
                // The probes are looked up by name among this class's private static methods;
                // renaming Pre or Post makes these lookups return null.
                _preMethod = typeof(PerfSweep).GetMethod("Pre", BindingFlags.NonPublic | BindingFlags.Static);
                _postMethod = typeof(PerfSweep).GetMethod("Post", BindingFlags.NonPublic | BindingFlags.Static);
                var asm = typeof(Character).Assembly;
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException rtl) { types = rtl.Types; } // 少数类型加载不齐也接着扫
                for (int t = 0; t < types.Length; t++)
                {
                    var type = types[t];
                    // The type array taken from the exception holds null for each type that failed
                    // to load, which is why null is skipped here.
                    if (type == null || !typeof(UnityEngine.MonoBehaviour).IsAssignableFrom(type)) continue;
                    MethodInfo[] methods;
                    // DeclaredOnly means an inherited Update is patched once, on the type that
                    // declares it, and not again for each subclass.
                    try { methods = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly); }
                    catch { continue; }
                    for (int m = 0; m < methods.Length; m++)
                    {
                        var method = methods[m];
                        if (method == null || method.IsAbstract || method.ContainsGenericParameters) continue;
                        var name = method.Name;
                        if (name != "Update" && name != "LateUpdate" && name != "FixedUpdate") continue;
                        if (method.ReturnType != typeof(void) || method.GetParameters().Length != 0) continue; // 只挂无参数 void
                        // 避开已被别人补丁过的方法
                        try
                        {
                            var info = Harmony.GetPatchInfo(method);
                            // Any existing owner rules the method out, including this mod's fixed
                            // probes if those were applied first. Such methods are counted in
                            // skipped and are not timed here.
                            if (info != null && info.Owners != null && info.Owners.Count > 0) { skipped++; continue; }
                        }
                        catch { }
                        try
                        {
                            _harmony.Patch(method,
                                prefix: new HarmonyMethod(_preMethod),
                                postfix: new HarmonyMethod(_postMethod),
                                transpiler: null, finalizer: null);
                            var key = method as MethodBase;
                            var display = type.FullName + "." + name;
                            // Keys and Names outlive Remove; on a later Apply the ContainsKey
                            // check keeps Keys free of duplicates, while the totals are reset.
                            if (!Names.ContainsKey(key)) { Names[key] = display; Keys.Add(key); }
                            TotalMs[key] = 0; CallCount[key] = 0;
                            patched++;
                        }
                        catch { }
                    }
                }
                PatchedCount = patched;
                Plugin.Log?.LogInfo($"[性能扫描] 已给 {patched} 个 Update/LateUpdate/FixedUpdate 方法挂上计时(跳过已被别人补丁的 {skipped} 个)。回放结束时会全部摘掉。");
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("[性能扫描] 挂点失败: " + e.Message);
            }
        }

        public static void Remove()
        {
            if (!_applied) return;
            _applied = false;
            try
            {
                _harmony?.UnpatchAll(SweepId);
                _harmony = null;
                Plugin.Log?.LogInfo($"[性能扫描] 已摘掉 {PatchedCount} 个计时探针。");
            }
            catch (Exception e) { Plugin.Log?.LogWarning("[性能扫描] 摘除失败: " + e.Message); }
            // Zeroed even when unpatching throws, so the next Apply starts its count fresh.
            PatchedCount = 0;
        }

        // 计时探针（Prefix 记时间戳、Postfix 累加）。__originalMethod 由 Harmony 自动填充。
        private static void Pre(out long __state) { __state = Stopwatch.GetTimestamp(); }
        private static void Post(MethodBase __originalMethod, long __state)
        {
            if (__originalMethod == null) return;
            double ms = (Stopwatch.GetTimestamp() - __state) * 1000.0 / Stopwatch.Frequency;
            // Only methods registered by Apply have entries, so a call for any other method adds
            // nothing.
            if (TotalMs.TryGetValue(__originalMethod, out var acc)) TotalMs[__originalMethod] = acc + ms;
            if (CallCount.TryGetValue(__originalMethod, out var cc)) CallCount[__originalMethod] = cc + 1;
        }

        /// <summary>窗口结束报告 + 清零。</summary>
        public static string ReportAndReset(int frames)
        {
            if (!_applied || Keys.Count == 0) return "";
            var sb = new StringBuilder();
            sb.Append("[帧体检·全量扫描] 每帧总耗时前 8（共 ").Append(PatchedCount).Append(" 个方法）:");
            int n = 0;
            // Partial selection sort: each of up to 8 passes scans every key for the largest
            // positive total, which costs 8 × n comparisons and avoids sorting the whole list.
            for (int pick = 0; pick < 8; pick++)
            {
                MethodBase best = null; double bestT = 0;
                for (int i = 0; i < Keys.Count; i++)
                {
                    var key = Keys[i];
                    if (TotalMs.TryGetValue(key, out var acc) && acc > bestT) { bestT = acc; best = key; }
                }
                // Stops early once no positive total is left, so fewer than 8 lines appear when
                // only a few methods ran.
                if (best == null || bestT <= 0) break;
                int callCount = 0; CallCount.TryGetValue(best, out callCount);
                // Per-frame cost is the window total divided by frames, with a floor of 1 so that
                // 0 frames cannot divide by zero. Example: 120 ms over 60 frames prints 2.00ms per
                // frame and 120ms for the window.
                sb.Append('\n').Append("  ").Append(Names[best])
                  .Append(": 每帧 ").Append((bestT / Mathf.Max(1, frames)).ToString("F2")).Append("ms")
                  .Append(", 窗口合计 ").Append(bestT.ToString("F0")).Append("ms")
                  .Append(", 调用 ").Append(callCount).Append(" 次");
                // A total of -1 can never beat bestT, which starts at 0, so this method drops out
                // of later passes; the reset loop below overwrites the marker.
                TotalMs[best] = -1; // 标记已显示，不重复选
                n++;
            }
            for (int i = 0; i < Keys.Count; i++) { TotalMs[Keys[i]] = 0; CallCount[Keys[i]] = 0; }
            if (n == 0) sb.Append(" (本窗口无数据)");
            return sb.ToString();
        }
    }
}
