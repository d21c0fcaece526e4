/*
 * Accumulates elapsed time and call counts for a fixed set of numbered slots, one slot per timed
 * method. Each Harmony patch class below pairs a prefix that takes a Stopwatch timestamp with a
 * postfix that hands that timestamp to Leave; Harmony carries the value between the two through
 * __state. Totals grow across calls until ReportAndReset zeroes both accumulators, so a measuring
 * window is the span between two resets. The patch classes here feed slots 7 through 24, and each
 * slot constant doubles as the index into Names, TotalMs and CallCount.
 */
using System.Diagnostics;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace PeakRecord
{
    /// <summary>
    /// 回放卡顿的计时插桩：按槽位累计若干 MonoBehaviour 方法的耗时与调用次数。
    /// ReportAndReset 目前只清零，不输出报告。
    /// </summary>
    public static class PerfProbe
    {
        /// <summary>
        /// Slot indexes: each must stay below Count and match the position of its label in Names,
        /// because TotalMs and CallCount are sized by Count.
        /// </summary>
        public const int EngineUpdate = 0;
        public const int OurFrameHook = 1;
        public const int IsMasterClient = 2;
        public const int SerializeView = 3;
        public const int DeserializeView = 4;
        public const int RaiseEventInternal = 5;
        public const int OnEvent = 6;
        public const int ReplayViewUpdate = 7;
        public const int ReplayViewLateUpdate = 8;
        public const int ItemOptimizationManagerUpdate = 9;
        public const int GenericOptimizerUpdate = 10;
        public const int CharacterUpdate = 11;
        public const int CharacterMovementUpdate = 12;
        public const int CharacterAnimationsUpdate = 13;
        public const int CharacterSyncerUpdate = 14;
        public const int CharacterSyncerFixedUpdate = 15;
        public const int ItemPhysicsSyncerFixedUpdate = 16;
        public const int HideTheBodyUpdate = 17;
        public const int CharacterBackpackHandlerLateUpdate = 18;
        public const int StaminaBarUpdate = 19;
        public const int CharacterAfflictionsUpdate = 20;
        public const int CharacterStatsUpdate = 21;
        public const int CharacterVoiceHandlerUpdate = 22;
        public const int CharacterGrabbingUpdate = 23;
        public const int CharacterCustomizationUpdate = 24;
        /// <summary>
        /// Length of every per-slot table; adding a slot means raising this value and appending a
        /// label to Names at the same index.
        /// </summary>
        public const int Count = 25;

        /// <summary>
        /// Labels in slot order: entry i describes slot i, so the 25 entries line up with constants
        /// 0 through 24.
        /// </summary>
        private static readonly string[] Names =
        {
            "引擎 ReplayEngine.Update", "我们的每帧钩子(PlayerShaderParams)",
            "PhotonNetwork.IsMasterClient", "PhotonView.SerializeView", "PhotonView.DeserializeView",
            "PhotonNetwork.RaiseEventInternal", "LoadBalancingClient.OnEvent",
            "ReplayView.Update", "ReplayView.LateUpdate",
            "ItemOptimizationManager.Update", "GenericOptimizer.UpdateOptimization",
            "Character.Update", "CharacterMovement.Update", "CharacterAnimations.Update",
            "CharacterSyncer.Update", "CharacterSyncer.FixedUpdate", "ItemPhysicsSyncer.FixedUpdate",
            "HideTheBody.Update", "CharacterBackpackHandler.LateUpdate", "StaminaBar.Update",
            "CharacterAfflictions.Update", "CharacterStats.Update", "CharacterVoiceHandler.Update",
            "CharacterGrabbing.Update", "CharacterCustomization.Update",
        };

        /// <summary>
        /// Milliseconds summed per slot since the last reset, kept as doubles so many
        /// sub-millisecond samples add up without being rounded away.
        /// </summary>
        private static readonly double[] TotalMs = new double[Count];
        /// <summary>
        /// Number of Leave calls recorded per slot, over the same window as TotalMs.
        /// </summary>
        private static readonly int[] CallCount = new int[Count];
        private static readonly int[] Order = new int[Count];

        /// <summary>
        /// Returns raw Stopwatch ticks; callers keep the value and pass it unchanged to Leave,
        /// which converts it to milliseconds.
        /// </summary>
        public static long Enter() => Stopwatch.GetTimestamp();

        public static void Leave(int slot, long startTs)
        {
            // An out-of-range slot is dropped silently instead of throwing from inside a patched
            // game method.
            if (slot < 0 || slot >= Count) return;
            // Ticks to milliseconds: multiplying by 1000.0 first makes the value a double, so the
            // division keeps its fraction. Example: 25,000 ticks at a frequency of 10,000,000 per
            // second gives 25,000 × 1000 / 10,000,000 = 2.5 ms.
            TotalMs[slot] += (Stopwatch.GetTimestamp() - startTs) * 1000.0 / Stopwatch.Frequency;
            CallCount[slot]++;
        }

        /// <summary>清零（目前不输出报告）。</summary>
        public static string ReportAndReset(float windowSec, int frames)
        {
            // Both parameters are ignored; the method only clears the two accumulators and then
            // returns an empty string.
            for (int i = 0; i < Count; i++) { TotalMs[i] = 0; CallCount[i] = 0; }
            return "";
        }
    }

    /// <summary>
    /// The target is named by a string, so Harmony finds it only if GenericOptimizer has a member
    /// with exactly that name; its time goes to slot 10.
    /// </summary>
    [HarmonyPatch(typeof(Peak.GenericOptimizer), "UpdateOptimization")]
    internal static class Perf_GenericOptimizerUpdateOptimization
    {
        /// <summary>
        /// Harmony passes the prefix's out __state to the postfix of the same class, so each call's
        /// start time stays paired with its own end.
        /// </summary>
        [HarmonyPrefix]
        private static void Pre(out long __state) { __state = PerfProbe.Enter(); }
        [HarmonyPostfix]
        private static void Post(long __state) { PerfProbe.Leave(PerfProbe.GenericOptimizerUpdate, __state); }
    }

    [HarmonyPatch(typeof(Peak.ItemOptimizationManager), "Update")]
    internal static class Perf_ItemOptimizationManagerUpdate
    {
        [HarmonyPrefix]
        private static void Pre(out long __state) { __state = PerfProbe.Enter(); }
        [HarmonyPostfix]
        private static void Post(long __state) { PerfProbe.Leave(PerfProbe.ItemOptimizationManagerUpdate, __state); }
    }

    /// <summary>
    /// The remaining classes repeat the same prefix/postfix pair, and only the target type, the
    /// method name and the slot constant differ. A new probe is a copy with those three values
    /// changed.
    /// </summary>
    [HarmonyPatch(typeof(Character), "Update")]
    internal static class Perf_CharacterUpdate
    {
        [HarmonyPrefix] private static void Pre(out long __state) { __state = PerfProbe.Enter(); }
        [HarmonyPostfix] private static void Post(long __state) { PerfProbe.Leave(PerfProbe.CharacterUpdate, __state); }
    }
    [HarmonyPatch(typeof(CharacterMovement), "Update")]
    internal static class Perf_CharacterMovementUpdate
    {
        [HarmonyPrefix] private static void Pre(out long __state) { __state = PerfProbe.Enter(); }
        [HarmonyPostfix] private static void Post(long __state) { PerfProbe.Leave(PerfProbe.CharacterMovementUpdate, __state); }
    }
    [HarmonyPatch(typeof(CharacterAnimations), "Update")]
    internal static class Perf_CharacterAnimationsUpdate
    {
        [HarmonyPrefix] private static void Pre(out long __state) { __state = PerfProbe.Enter(); }
        [HarmonyPostfix] private static void Post(long __state) { PerfProbe.Leave(PerfProbe.CharacterAnimationsUpdate, __state); }
    }
    [HarmonyPatch(typeof(CharacterSyncer), "Update")]
    internal static class Perf_CharacterSyncerUpdate
    {
        [HarmonyPrefix] private static void Pre(out long __state) { __state = PerfProbe.Enter(); }
        [HarmonyPostfix] private static void Post(long __state) { PerfProbe.Leave(PerfProbe.CharacterSyncerUpdate, __state); }
    }
    /// <summary>
    /// FixedUpdate follows Unity's physics step, so in one window its call count can differ from
    /// the Update slots of other components.
    /// </summary>
    [HarmonyPatch(typeof(CharacterSyncer), "FixedUpdate")]
    internal static class Perf_CharacterSyncerFixedUpdate
    {
        [HarmonyPrefix] private static void Pre(out long __state) { __state = PerfProbe.Enter(); }
        [HarmonyPostfix] private static void Post(long __state) { PerfProbe.Leave(PerfProbe.CharacterSyncerFixedUpdate, __state); }
    }
    [HarmonyPatch(typeof(ItemPhysicsSyncer), "FixedUpdate")]
    internal static class Perf_ItemPhysicsSyncerFixedUpdate
    {
        [HarmonyPrefix] private static void Pre(out long __state) { __state = PerfProbe.Enter(); }
        [HarmonyPostfix] private static void Post(long __state) { PerfProbe.Leave(PerfProbe.ItemPhysicsSyncerFixedUpdate, __state); }
    }
    [HarmonyPatch(typeof(HideTheBody), "Update")]
    internal static class Perf_HideTheBodyUpdate
    {
        [HarmonyPrefix] private static void Pre(out long __state) { __state = PerfProbe.Enter(); }
        [HarmonyPostfix] private static void Post(long __state) { PerfProbe.Leave(PerfProbe.HideTheBodyUpdate, __state); }
    }
    [HarmonyPatch(typeof(CharacterBackpackHandler), "LateUpdate")]
    internal static class Perf_CharacterBackpackHandlerLateUpdate
    {
        [HarmonyPrefix] private static void Pre(out long __state) { __state = PerfProbe.Enter(); }
        [HarmonyPostfix] private static void Post(long __state) { PerfProbe.Leave(PerfProbe.CharacterBackpackHandlerLateUpdate, __state); }
    }
    [HarmonyPatch(typeof(StaminaBar), "Update")]
    internal static class Perf_StaminaBarUpdate
    {
        [HarmonyPrefix] private static void Pre(out long __state) { __state = PerfProbe.Enter(); }
        [HarmonyPostfix] private static void Post(long __state) { PerfProbe.Leave(PerfProbe.StaminaBarUpdate, __state); }
    }
    [HarmonyPatch(typeof(CharacterAfflictions), "Update")]
    internal static class Perf_CharacterAfflictionsUpdate
    {
        [HarmonyPrefix] private static void Pre(out long __state) { __state = PerfProbe.Enter(); }
        [HarmonyPostfix] private static void Post(long __state) { PerfProbe.Leave(PerfProbe.CharacterAfflictionsUpdate, __state); }
    }
    [HarmonyPatch(typeof(CharacterStats), "Update")]
    internal static class Perf_CharacterStatsUpdate
    {
        [HarmonyPrefix] private static void Pre(out long __state) { __state = PerfProbe.Enter(); }
        [HarmonyPostfix] private static void Post(long __state) { PerfProbe.Leave(PerfProbe.CharacterStatsUpdate, __state); }
    }
    [HarmonyPatch(typeof(CharacterVoiceHandler), "Update")]
    internal static class Perf_CharacterVoiceHandlerUpdate
    {
        [HarmonyPrefix] private static void Pre(out long __state) { __state = PerfProbe.Enter(); }
        [HarmonyPostfix] private static void Post(long __state) { PerfProbe.Leave(PerfProbe.CharacterVoiceHandlerUpdate, __state); }
    }
    [HarmonyPatch(typeof(CharacterGrabbing), "Update")]
    internal static class Perf_CharacterGrabbingUpdate
    {
        [HarmonyPrefix] private static void Pre(out long __state) { __state = PerfProbe.Enter(); }
        [HarmonyPostfix] private static void Post(long __state) { PerfProbe.Leave(PerfProbe.CharacterGrabbingUpdate, __state); }
    }
    [HarmonyPatch(typeof(CharacterCustomization), "Update")]
    internal static class Perf_CharacterCustomizationUpdate
    {
        [HarmonyPrefix] private static void Pre(out long __state) { __state = PerfProbe.Enter(); }
        [HarmonyPostfix] private static void Post(long __state) { PerfProbe.Leave(PerfProbe.CharacterCustomizationUpdate, __state); }
    }

    /// <summary>
    /// ReplayCameraController's Update and LateUpdate are recorded under slots 7 and 8, whose
    /// labels in Names say ReplayView.
    /// </summary>
    [HarmonyPatch(typeof(ReplayCameraController), "Update")]
    internal static class Perf_ReplayViewUpdate
    {
        [HarmonyPrefix] private static void Pre(out long __state) { __state = PerfProbe.Enter(); }
        [HarmonyPostfix] private static void Post(long __state) { PerfProbe.Leave(PerfProbe.ReplayViewUpdate, __state); }
    }
    [HarmonyPatch(typeof(ReplayCameraController), "LateUpdate")]
    internal static class Perf_ReplayViewLateUpdate
    {
        [HarmonyPrefix] private static void Pre(out long __state) { __state = PerfProbe.Enter(); }
        [HarmonyPostfix] private static void Post(long __state) { PerfProbe.Leave(PerfProbe.ReplayViewLateUpdate, __state); }
    }
}
