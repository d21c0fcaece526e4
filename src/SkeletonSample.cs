/*
 * Records a character's pose as per-bone offsets from a given hip position plus Euler rotations,
 * each component packed into a 16-bit value through HalfUtil, and writes such samples back onto a
 * character. Capture keys each bone by its Bodypart part type, which ApplyBones and Apply resolve
 * through first-seen-per-type dictionaries from BuildBoneCache and BuildCache. CaptureAll instead
 * keys bones by their position in the CollectBones array, and ApplyList needs an array of the same
 * length and order. Playback can blend two samples by t, and RemovePhysics strips every Joint and
 * Rigidbody under the character.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PeakRecord;

/// <summary>
/// One pose of one actor at one time: Types holds one entry per bone, while Offsets and Rots hold
/// three entries per bone, with x, y and z of bone i at i*3, i*3+1 and i*3+2.
/// </summary>
public sealed class SkeletonSample
{
    public int TimeMs;
    public int Actor;
    /// <summary>
    /// Bone count comes from Types alone, so a null Types reads as 0 bones even if the other arrays
    /// are filled.
    /// </summary>
    public int Count => Types?.Length ?? 0;
    public byte[] Types = Array.Empty<byte>();
    public ushort[] Offsets = Array.Empty<ushort>();
    public ushort[] Rots = Array.Empty<ushort>();
}

/// <summary>采集与摆放骨骼（相对髋部的偏移与旋转，半精度）。</summary>
public static class SkeletonUtil
{
    /// <summary>
    /// Reused by every Capture call to avoid a new list per sample; it is cleared first and read
    /// only within that call.
    /// </summary>
    static readonly List<Bodypart> Buffer = new(64);

    public static SkeletonSample Capture(Character character, int actor, int timeMs, Vector3 hip)
    {
        if (character == null) return null;
        try
        {
            Buffer.Clear();
            foreach (var bp in character.GetComponentsInChildren<Bodypart>(true))
                if (bp != null && bp.Rig != null) Buffer.Add(bp);
            int n = Buffer.Count;
            if (n == 0) return null;
            var s = new SkeletonSample
            {
                TimeMs = timeMs,
                Actor = actor,
                Types = new byte[n],
                Offsets = new ushort[n * 3],
                Rots = new ushort[n * 3]
            };
            for (int i = 0; i < n; i++)
            {
                var bp = Buffer[i];
                // The offset is relative to the hip argument rather than the character's own root,
                // so playback can place the pose at any hipTarget.
                Vector3 off = bp.Rig.position - hip;
                Vector3 rot = bp.Rig.rotation.eulerAngles;
                s.Types[i] = (byte)bp.partType;
                // Offsets are clamped to ±60 before packing; at that size half precision steps by
                // 1/32, so an offset of 75 is stored as 60.
                s.Offsets[i * 3] = HalfUtil.Encode(Mathf.Clamp(off.x, -60f, 60f));
                s.Offsets[i * 3 + 1] = HalfUtil.Encode(Mathf.Clamp(off.y, -60f, 60f));
                s.Offsets[i * 3 + 2] = HalfUtil.Encode(Mathf.Clamp(off.z, -60f, 60f));
                // eulerAngles yields 0 to 360 degrees, where half precision steps by 0.25 above
                // 256, so these angles are not clamped.
                s.Rots[i * 3] = HalfUtil.Encode(rot.x);
                s.Rots[i * 3 + 1] = HalfUtil.Encode(rot.y);
                s.Rots[i * 3 + 2] = HalfUtil.Encode(rot.z);
            }
            return s;
        }
        catch (Exception ex)
        {
            // Any failure drops the whole sample and returns null, the same result as a character
            // with no rigged parts.
            Plugin.Log?.LogWarning("采集骨骼失败: " + ex.Message);
            return null;
        }
    }

    /// <summary>收集角色上的全部骨骼 Transform（SkinnedMesh.bones + Bodypart.Rig 的 transform），去重。</summary>
    public static Transform[] CollectBones(Character character)
    {
        // Result order matters: skinned-mesh bones first in renderer order, then Bodypart rigs,
        // and ApplyList matches samples to this order by index.
        var list = new List<Transform>(256);
        try
        {
            // 1) 蒙皮网格的骨骼
            var smrs = character.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            foreach (var smr in smrs)
            {
                if (smr == null) continue;
                var b = smr.bones;
                if (b == null) continue;
                foreach (var t in b)
                    if (t != null && !Contains(list, t)) list.Add(t);
            }
            // 2) Bodypart.Rig 自身（双保险，万一某个 Rig 对应的骨骼不在 SMR 里）
            var bps = character.GetComponentsInChildren<Bodypart>(true);
            foreach (var bp in bps)
            {
                if (bp == null) continue;
                var t = bp.transform;
                // Uses the Rigidbody's transform when there is one and falls back to the
                // Bodypart's own transform; an error reading Rig keeps the fallback.
                try { if (bp.Rig != null) t = bp.Rig.transform; } catch { }
                if (t != null && !Contains(list, t)) list.Add(t);
            }
        }
        catch (Exception ex)
        {
            // A failure part way through still returns the bones gathered so far.
            Plugin.Log?.LogWarning("收集骨骼列表失败: " + ex.Message);
        }
        return list.ToArray();
    }

    /// <summary>
    /// Linear scan by reference, so a full collection costs roughly n squared comparisons; fine for
    /// a few hundred bones.
    /// </summary>
    static bool Contains(List<Transform> list, Transform target)
    {
        for (int i = 0; i < list.Count; i++)
            if (ReferenceEquals(list[i], target)) return true;
        return false;
    }

    public static SkeletonSample CaptureAll(Character character, int actor, int timeMs, Vector3 hip)
    {
        if (character == null) return null;
        try
        {
            var bones = CollectBones(character);
            int n = bones.Length;
            // The sample's layout is tied to this bone array, so the same character hierarchy is
            // needed to replay it with ApplyList.
            if (n == 0) return null;
            var s = new SkeletonSample { TimeMs = timeMs, Actor = actor };
            s.Types = new byte[n];
            s.Offsets = new ushort[n * 3];
            s.Rots = new ushort[n * 3];
            for (int i = 0; i < n; i++)
            {
                var bp = bones[i];
                // A skipped entry leaves zeros in all three arrays for that bone, keeping later
                // bones at their index.
                if (bp == null) continue;
                Vector3 off = bp.position - hip;
                Vector3 rot = bp.rotation.eulerAngles;
                // Types 这里只占位，真正的索引是数组位置 i
                s.Types[i] = (byte)(i & 0xFF);
                s.Offsets[i * 3] = HalfUtil.Encode(Mathf.Clamp(off.x, -60f, 60f));
                s.Offsets[i * 3 + 1] = HalfUtil.Encode(Mathf.Clamp(off.y, -60f, 60f));
                s.Offsets[i * 3 + 2] = HalfUtil.Encode(Mathf.Clamp(off.z, -60f, 60f));
                s.Rots[i * 3] = HalfUtil.Encode(rot.x);
                s.Rots[i * 3 + 1] = HalfUtil.Encode(rot.y);
                s.Rots[i * 3 + 2] = HalfUtil.Encode(rot.z);
            }
            return s;
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning("采集骨骼失败: " + ex.Message);
            return null;
        }
    }

    /// <summary>按骨骼列表摆放（原始按索引精确匹配，不依赖 BodypartType 映射）。</summary>
    public static bool ApplyList(SkeletonSample a, SkeletonSample b, float t, Vector3 hipTarget, Transform[] bones)
    {
        if (bones == null || bones.Length == 0) return false;
        // 帧插值要求 a 与 b 的骨骼数量一致
        var primary = a ?? b;
        // The bone array must have exactly as many entries as the sample, otherwise nothing is
        // posed.
        if (primary == null || primary.Count != bones.Length) return false;
        // Blending needs both samples with equal counts; t at or below 0.001 or at or above 0.999
        // poses the primary sample unchanged, so t = 0.9995 shows a, not b.
        bool canInterp = a != null && b != null && b.Count == a.Count && t > 0.001f && t < 0.999f;
        int written = 0;
        try
        {
            for (int i = 0; i < bones.Length; i++)
            {
                var bp = bones[i];
                if (bp == null) continue;
                Vector3 offA = new Vector3(HalfUtil.Decode(primary.Offsets[i * 3]), HalfUtil.Decode(primary.Offsets[i * 3 + 1]), HalfUtil.Decode(primary.Offsets[i * 3 + 2]));
                Vector3 rotA = new Vector3(HalfUtil.Decode(primary.Rots[i * 3]), HalfUtil.Decode(primary.Rots[i * 3 + 1]), HalfUtil.Decode(primary.Rots[i * 3 + 2]));
                if (canInterp)
                {
                    // Reads b at the same index as a, which the equal-count check above keeps in
                    // range.
                    Vector3 offB = new Vector3(HalfUtil.Decode(b.Offsets[i * 3]), HalfUtil.Decode(b.Offsets[i * 3 + 1]), HalfUtil.Decode(b.Offsets[i * 3 + 2]));
                    Vector3 rotB = new Vector3(HalfUtil.Decode(b.Rots[i * 3]), HalfUtil.Decode(b.Rots[i * 3 + 1]), HalfUtil.Decode(b.Rots[i * 3 + 2]));
                    offA = Vector3.Lerp(offA, offB, t);
                    // LerpAngle blends each axis along the shorter way round: from 350 to 10 at t
                    // = 0.5 gives 0, not 180.
                    rotA = new Vector3(
                        Mathf.LerpAngle(rotA.x, rotB.x, t),
                        Mathf.LerpAngle(rotA.y, rotB.y, t),
                        Mathf.LerpAngle(rotA.z, rotB.z, t)
                    );
                }
                // Sets world position and rotation directly on the Transform, with no Rigidbody
                // involved.
                bp.position = hipTarget + offA;
                bp.rotation = Quaternion.Euler(rotA);
                written++;
            }
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning("摆放骨骼失败: " + ex.Message);
            return false;
        }
        // Returns false when every bone slot was null even though nothing failed.
        return written > 0;
    }

    public static Dictionary<byte, Transform> BuildBoneCache(Character character)
    {
        var dict = new Dictionary<byte, Transform>();
        try
        {
            var bps = character.GetComponentsInChildren<Bodypart>(true);
            foreach (var bp in bps)
            {
                if (bp == null) continue;
                var t = bp.transform;
                // Maps to the Rigidbody's transform when there is one, the same choice
                // CollectBones makes, so ApplyBones moves the same object that was captured.
                try { if (bp.Rig != null) t = bp.Rig.transform; } catch { }
                byte k = (byte)bp.partType;
                // The first Bodypart found for a part type wins; later parts of that type are not
                // posed.
                if (!dict.ContainsKey(k)) dict[k] = t; // 保留首个出现的骨骼
            }
        }
        catch { }
        return dict;
    }

    /// <summary>
    /// Joints are removed before rigidbodies because a Joint requires a Rigidbody, and a Rigidbody
    /// cannot be destroyed while a Joint depends on it. Each pass has its own try, so a failure
    /// removing joints still lets the rigidbody pass run.
    /// </summary>
    public static void RemovePhysics(Character character)
    {
        try
        {
            var joints = character.GetComponentsInChildren<Joint>(true);
            for (int i = 0; i < joints.Length; i++)
            {
                if (joints[i] == null) continue;
                UnityEngine.Object.DestroyImmediate(joints[i]);
            }
        }
        catch { }
        try
        {
            var rbs = character.GetComponentsInChildren<Rigidbody>(true);
            for (int i = 0; i < rbs.Length; i++)
            {
                if (rbs[i] == null) continue;
                UnityEngine.Object.DestroyImmediate(rbs[i]);
            }
        }
        catch { }
    }

    public static bool ApplyBones(SkeletonSample a, SkeletonSample b, float t, Vector3 hipTarget, Dictionary<byte, Transform> cache)
    {
        if (cache == null || cache.Count == 0) return false;
        var primary = a ?? b;
        if (primary == null || primary.Count == 0) return false;
        // Same blending rule as ApplyList; entries of a and b are paired by index, so both must
        // list their types in the same order.
        bool canInterp = a != null && b != null && b.Count == a.Count && t > 0.001f && t < 0.999f;
        int written = 0;
        try
        {
            for (int i = 0; i < primary.Count; i++)
            {
                // Entries whose part type has no cached transform are skipped; if several entries
                // share a type, each writes the same transform and the last one wins.
                if (!cache.TryGetValue(primary.Types[i], out var bp)) continue;
                if (bp == null) continue;
                Vector3 offA = new Vector3(HalfUtil.Decode(primary.Offsets[i * 3]), HalfUtil.Decode(primary.Offsets[i * 3 + 1]), HalfUtil.Decode(primary.Offsets[i * 3 + 2]));
                Vector3 rotA = new Vector3(HalfUtil.Decode(primary.Rots[i * 3]), HalfUtil.Decode(primary.Rots[i * 3 + 1]), HalfUtil.Decode(primary.Rots[i * 3 + 2]));
                if (canInterp)
                {
                    Vector3 offB = new Vector3(HalfUtil.Decode(b.Offsets[i * 3]), HalfUtil.Decode(b.Offsets[i * 3 + 1]), HalfUtil.Decode(b.Offsets[i * 3 + 2]));
                    Vector3 rotB = new Vector3(HalfUtil.Decode(b.Rots[i * 3]), HalfUtil.Decode(b.Rots[i * 3 + 1]), HalfUtil.Decode(b.Rots[i * 3 + 2]));
                    offA = Vector3.Lerp(offA, offB, t);
                    rotA = new Vector3(
                        Mathf.LerpAngle(rotA.x, rotB.x, t),
                        Mathf.LerpAngle(rotA.y, rotB.y, t),
                        Mathf.LerpAngle(rotA.z, rotB.z, t)
                    );
                }
                bp.position = hipTarget + offA;
                bp.rotation = Quaternion.Euler(rotA);
                written++;
            }
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning("摆放骨骼失败: " + ex.Message);
            return false;
        }
        return written > 0;
    }

    /// <summary>
    /// Unlike ApplyBones, this moves the Rigidbody rather than the Transform and has no blending.
    /// </summary>
    public static bool Apply(Character character, SkeletonSample sample, Vector3 hipTarget, Dictionary<byte, Bodypart> cache)
    {
        if (character == null || sample == null || sample.Count == 0) return false;
        try
        {
            // A null or empty cache returns false from inside the try.
            if (cache == null || cache.Count == 0) return false;
            for (int i = 0; i < sample.Count; i++)
            {
                if (!cache.TryGetValue(sample.Types[i], out var bp)) continue;
                if (bp == null || bp.Rig == null) continue;
                Vector3 off = new Vector3(
                    HalfUtil.Decode(sample.Offsets[i * 3]),
                    HalfUtil.Decode(sample.Offsets[i * 3 + 1]),
                    HalfUtil.Decode(sample.Offsets[i * 3 + 2]));
                Vector3 rot = new Vector3(
                    HalfUtil.Decode(sample.Rots[i * 3]),
                    HalfUtil.Decode(sample.Rots[i * 3 + 1]),
                    HalfUtil.Decode(sample.Rots[i * 3 + 2]));
                var rb = bp.Rig;
                // Made kinematic first so physics does not move the body after it is placed; the
                // flag stays set after this call.
                rb.isKinematic = true;
                rb.position = hipTarget + off;
                rb.rotation = Quaternion.Euler(rot);
            }
            // Returns true when the cache had entries, even if no part type in the sample matched
            // one.
            return true;
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning("还原骨骼失败: " + ex.Message);
            return false;
        }
    }

    public static Dictionary<byte, Bodypart> BuildCache(Character character)
    {
        var dict = new Dictionary<byte, Bodypart>();
        try
        {
            var bps = character.GetComponentsInChildren<Bodypart>(true);
            foreach (var bp in bps)
            {
                if (bp == null) continue;
                byte t = (byte)bp.partType;
                // Keeps the first Bodypart per part type, the same rule as BuildBoneCache but
                // storing the Bodypart so Apply can reach its Rigidbody.
                if (!dict.ContainsKey(t)) dict[t] = bp;
            }
        }
        catch { }
        return dict;
    }
}
