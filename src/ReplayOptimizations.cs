/*
 * Cuts per-frame cost during replay in three ways: name-tag refreshes run only on every third
 * call, DynamicBone components are rate-capped and distance-culled against the main camera, and
 * ragdoll FixedUpdate is throttled for distant characters. SweepDynamicBones rescans the scene at
 * most once per 20 seconds of unscaled time and passes each bone to TuneDynamicBone. The Harmony
 * prefix asks DesiredRagdollUpdateHz for a rate per character, where zero means full rate. It
 * stores a next-allowed time for each ragdoll, keyed by instance ID, and ResetState clears that
 * table.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PeakRecord;

public static class ReplayOptimizations
{
    public const int NameTagUpdateEveryNFrames = 3;

    private static int _frameCounter;

    /// <summary>
    /// Returns true on every third call: calls 1 and 2 return false, call 3 resets the counter to 0
    /// and returns true. The counter is one static field, so all callers share a single cadence.
    /// </summary>
    public static bool NameTagFrame()
    {
        _frameCounter++;
        if (_frameCounter >= NameTagUpdateEveryNFrames)
        {
            _frameCounter = 0;
            return true;
        }

        return false;
    }

    private const float MaxDynamicBoneUpdateRate = 30f;

    /// <summary>
    /// Counts bones newly switched to distance disable; each sweep resets it first, so its log
    /// reports only that pass.
    /// </summary>
    internal static int TunedDynamicBones;
    /// <summary>
    /// Incremented once per avatar whose ragdoll was successfully made kinematic.
    /// </summary>
    internal static int KinematicAvatars;

    /// <summary>
    /// The update-rate cap applies even with culling turned off. Bones that already have
    /// m_DistantDisable keep their settings and are not counted again, so a repeat sweep leaves
    /// them alone.
    /// </summary>
    internal static void TuneDynamicBone(global::DynamicBone bone)
    {
        if (bone == null)
            return;
        try
        {
            // 限频:动态骨骼更新率不超过上限。
            if (bone.m_UpdateRate > MaxDynamicBoneUpdateRate)
                bone.m_UpdateRate = MaxDynamicBoneUpdateRate;

            // 距离剔除。DynamicBoneCull=false 关闭。
            if (!RecordSettings.DynamicBoneCull)
                return;
            // 已经开启距离禁用的块不再改动。
            if (bone.m_DistantDisable)
                return;

            var cam = MainCamera.instance;
            // With no main camera the reference object becomes null.
            bone.m_ReferenceObject = cam != null ? cam.transform : null;
            // Floor of 5: a setting of 2 gives 5, while 40 stays 40.
            bone.m_DistanceToObject = Mathf.Max(5f, RecordSettings.DynamicBoneDistance);
            bone.m_DistantDisable = true;
            TunedDynamicBones++;
        }
        catch
        {
            /* 该块已经被销毁等极端情况,忽略 */
        }
    }

    /// <summary>
    /// -1 means no sweep has run yet, so the first call always proceeds.
    /// </summary>
    private static float _lastSweepAt = -1f;

    internal static void SweepDynamicBones()
    {
        if (!RecordSettings.DynamicBoneCull || !PeakRecorder.ReplayActive)
            return;
        // 场景里出现新替身要靠这里补调一次 MainCamera 引用。20s 最多扫描一次。
        if (_lastSweepAt >= 0f && Time.unscaledTime - _lastSweepAt < 20f)
            return;
        // Stamped before scanning, so a scan that throws still waits the full 20 seconds before
        // retrying.
        _lastSweepAt = Time.unscaledTime;
        try
        {
            TunedDynamicBones = 0;
            // Includes inactive objects so bones on disabled avatars are tuned too.
            var all = UnityEngine.Object.FindObjectsByType<global::DynamicBone>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int i = 0; i < all.Length; i++)
                TuneDynamicBone(all[i]);
            Plugin.Log?.LogInfo($"[回放优化] DynamicBone 距离禁用: 场景里 {all.Length} 块, 本次新调 {TunedDynamicBones} 块(参考物=主相机, 距离={RecordSettings.DynamicBoneDistance:F0}m, 更新率上限={MaxDynamicBoneUpdateRate:F0}Hz)。");
        }
        catch (System.Exception ex)
        {
            Plugin.Log?.LogWarning("[回放优化] DynamicBone 扫描失败: " + ex.Message);
        }
    }

    /// <summary>
    /// Does nothing when the setting is off or the avatar or its character is missing; failures are
    /// logged per avatar, not thrown.
    /// </summary>
    internal static void ApplyRagdollKinematic(ReplayAvatar avatar)
    {
        if (!RecordSettings.RagdollKinematic || avatar == null || avatar.Character == null)
            return;
        try
        {
            var ragdoll = avatar.Character.refs.ragdoll;
            if (ragdoll == null)
                return;
            // kinematic 布娃娃:骨骼不跟物理走。
            ragdoll.ToggleKinematic(true);
            KinematicAvatars++;
        }
        catch (System.Exception ex)
        {
            Plugin.Log?.LogWarning($"[回放优化] 替身 {avatar.Actor} 布娃娃转 kinematic 失败: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns 0 (full rate) for the observed character, with no usable camera, within the near
    /// distance, or on any exception. Otherwise it returns MidHz up to the far distance and FarHz
    /// beyond it. With near 20 and far 60: 15 m gives 0, 40 m gives MidHz, 80 m gives FarHz.
    /// </summary>
    internal static float DesiredRagdollUpdateHz(global::Character character)
    {
        if (!RecordSettings.ReplayRagdollLod || character == null)
            return 0f;
        try
        {
            // 被观察者保持满频。
            global::Character? observed = null;
            // Inner try so a failing lookup counts as no observed character instead of dropping to
            // full rate via the outer catch.
            try { observed = global::Character.observedCharacter; } catch { }
            if (observed != null && observed == character)
                return 0f;

            MainCamera? cam = MainCamera.instance;
            if (cam == null || cam.transform == null)
                return 0f;
            float dist = Vector3.Distance(cam.transform.position, character.Center);
            if (dist <= RecordSettings.ReplayRagdollNearDistance)
                return 0f;           // 很近保持满频
            if (dist <= RecordSettings.ReplayRagdollFarDistance)
                return RecordSettings.ReplayRagdollMidHz;
            return RecordSettings.ReplayRagdollFarHz;
        }
        catch
        {
            return 0f;
        }
    }
}

/// <summary>
/// 远距离替身的布娃娃物理计算降频:回放里按与主相机的距离节流 FixedUpdate。
/// </summary>
[HarmonyPatch(typeof(global::CharacterRagdoll), "FixedUpdate")]
internal static class Patch_ReplayRagdollLod
{
    /// <summary>
    /// Ragdoll instance ID mapped to the unscaled time at which its next FixedUpdate may run.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<int, float> NextUpdateAt = new();

    /// <summary>
    /// Counts allowed throttled updates; every 512th triggers a prune.
    /// </summary>
    private static int _pruneGuard;

    /// <summary>
    /// Returning false skips the original FixedUpdate. Local characters, a missing instance or
    /// character, and any exception all let it run.
    /// </summary>
    [HarmonyPrefix]
    private static bool Prefix(global::CharacterRagdoll __instance, global::Character ___character)
    {
        if (!PeakRecorder.ReplayActive || !RecordSettings.ReplayRagdollLod)
            return true;
        if (__instance == null || ___character == null)
            return true;
        try
        {
            if (___character.IsLocal)
                return true;

            float hz = ReplayOptimizations.DesiredRagdollUpdateHz(___character);
            if (hz <= 0f)
            {
                // Dropping the entry means a ragdoll that later moves far away runs at once
                // instead of waiting on a stale time.
                NextUpdateAt.Remove(__instance.GetInstanceID());
                return true;
            }

            float now = Time.unscaledTime;
            int id = __instance.GetInstanceID();
            // A ragdoll with no entry runs immediately and gets scheduled below.
            if (NextUpdateAt.TryGetValue(id, out float next) && now < next)
                return false;
            // Interval is 1/max(0.5, hz): 10 Hz gives 0.1 s, while 0.2 Hz is clamped to 0.5 and
            // gives 2 s.
            NextUpdateAt[id] = now + 1f / Mathf.Max(0.5f, hz);

            if (++_pruneGuard >= 512)
            {
                _pruneGuard = 0;
                PruneDead();
            }
            return true;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Skipped below 64 entries. It removes entries whose next time lies over 30 seconds in the
    /// past. Keys are gathered first because removing from a Dictionary while enumerating it
    /// throws.
    /// </summary>
    private static void PruneDead()
    {
        try
        {
            if (NextUpdateAt.Count < 64)
                return;
            List<int>? dead = null;
            foreach (KeyValuePair<int, float> kv in NextUpdateAt)
            {
                if (Time.unscaledTime - kv.Value > 30f)
                {
                    dead ??= new List<int>();
                    dead.Add(kv.Key);
                }
            }
            if (dead != null)
                for (int i = 0; i < dead.Count; i++)
                    NextUpdateAt.Remove(dead[i]);
        }
        catch
        {
            /* 仅为缓存清理;跳过一次不影响稳定性 */
        }
    }

    /// <summary>
    /// Clears all per-ragdoll schedules and the prune counter.
    /// </summary>
    internal static void ResetState()
    {
        NextUpdateAt.Clear();
        _pruneGuard = 0;
    }
}
