using System;
using System.Collections.Generic;
using System.Reflection;
using Photon.Pun;
using UnityEngine;
using HarmonyLib;
using Zorro.Core;

namespace PeakRecord;

/// <summary>
/// 回放引擎: 每帧在播放头位置替每个出场过的玩家摆一个纯视觉替身。
/// </summary>
public sealed partial class ReplayEngine : MonoBehaviour
{
    /// <summary>把一次采样插值结果写进替身角色。</summary>
    private void ApplyToCharacter(ReplayAvatar avatar, CharacterSample a, CharacterSample b, Vector3 position, Vector3 velocity, float t)
    {
        Character character = avatar.Character;
        if (character == null) return;
        // Repair runs before anything reads data or refs, so a missing CharacterData is found or
        // created first; the null check below only trips if that repair threw.
        EnsureCharacterParts(character);
        // The syncer is fed even when the data check below returns early, so the game's own
        // interpolation still moves the avatar.
        FeedSyncer(avatar, a, b, position, velocity, t);
        if (character.data == null) return;
        try
        {
            CharacterData data = character.data;
            // lookDirection / lookDirection_Flat
            Vector2 lookA = new Vector2(HalfUtil.Decode(a.Yaw), HalfUtil.Decode(a.Pitch));
            Vector2 lookB = new Vector2(HalfUtil.Decode(b.Yaw), HalfUtil.Decode(b.Pitch));
            Vector2 lookValues = Vector2.Lerp(lookA, lookB, t);
            try
            {
                // The inner try swallows conversion failures, so the flags, stamina and tint below
                // are still written.
                Vector3 euler = HelperFunctions.LookToEuler(lookValues);
                data.lookDirection = Quaternion.Euler(euler) * Vector3.forward;
                data.lookDirection_Flat = Vector3.ProjectOnPlane(data.lookDirection, Vector3.up).normalized;
            }
            catch { }
            // flags -> bools (用最近一帧)
            CharFlags fa = a.Flags;
            data.isCrouching = fa.HasFlag(CharFlags.Crouching);
            data.isReaching = fa.HasFlag(CharFlags.Reaching);
            data.isKicking = fa.HasFlag(CharFlags.Kicking);
            data.isJumping = fa.HasFlag(CharFlags.Jumping);
            data.chargingJump = fa.HasFlag(CharFlags.ChargingJump);
            data.passedOut = fa.HasFlag(CharFlags.PassedOut);
            data.fullyPassedOut = fa.HasFlag(CharFlags.FullyPassedOut);
            data.isCarried = fa.HasFlag(CharFlags.Carried);
            data.isBlind = fa.HasFlag(CharFlags.Blind);
            data.wearingSunscreen = fa.HasFlag(CharFlags.Sunscreen);
            data.usingEmoteWheel = fa.HasFlag(CharFlags.EmoteWheel);
            data.usingBackpackWheel = fa.HasFlag(CharFlags.BackpackWheel);
            data.hasParachute = fa.HasFlag(CharFlags.HasParachute);
            data.launchedByCannon = fa.HasFlag(CharFlags.CannonLaunched);
            data.isInFog = fa.HasFlag(CharFlags.InFog);
            data.dead = fa.HasFlag(CharFlags.Dead);
            data.isSkeleton = fa.HasFlag(CharFlags.Skeleton);
            data.zombified = fa.HasFlag(CharFlags.Zombified);
            data.isScoutmaster = fa.HasFlag(CharFlags.Scoutmaster);
            // The customization component keeps its own passed-out and dead flags, so they are
            // mirrored here from the same bits.
            if (character.refs != null && character.refs.customization != null)
            {
                try
                {
                    character.refs.customization.isPassedOut = fa.HasFlag(CharFlags.PassedOut);
                    character.refs.customization.isDead = fa.HasFlag(CharFlags.Dead);
                }
                catch { }
            }
            // throw charge & animator inputs
            try
            {
                // If refs is null this throws and is swallowed by the inner catch, so stamina and
                // later state are still applied.
                if (character.refs.items != null)
                    character.refs.items.throwChargeLevel = HalfUtil.Decode(a.ThrowCharge);
                if (character.refs.animator != null)
                {
                    // InWater is taken from whatever data.inWater already holds, because this
                    // method never sets it; Grab is bit 0 of the Extra byte.
                    character.refs.animator.SetFloat("InWater", data.inWater);
                    character.refs.animator.SetBool("Grab", (a.Extra & 1) != 0);
                }
            }
            catch { }
            // stamina / extraStamina & velocity
            data.currentStamina = HalfUtil.Decode(a.Stamina);
            data.extraStamina = HalfUtil.Decode(a.ExtraStamina);
            // The old average is shifted into the last-frame slot before the new velocity is
            // written; in the reverse order both fields would hold the same value.
            data.avarageLastFrameVelocity = data.avarageVelocity;
            data.avarageVelocity = velocity;
            // afflictions
            ApplyAfflictions(character, a);
            // 把骨骼拉回录制位置
            CorrectAvatarDrift(avatar, character, position);
            // 死亡时颜色变暗
            if (fa.HasFlag(CharFlags.Dead))
                SetAvatarTint(character, avatar.Color * 0.25f);
            else
                SetAvatarTint(character, avatar.Color);
        }
        catch (Exception e)
        {
            // The same step failing every frame is logged once, because the key joins the label,
            // exception type and message.
            LogReplayError("写入角色状态", e);
        }
    }

    /// <summary>
    /// 把录制样本写进替身的 CharacterSyncer (远端数据), 让游戏自身的同步插值驱动替身姿态。
    /// </summary>
    private void FeedSyncer(ReplayAvatar avatar, CharacterSample a, CharacterSample b, Vector3 position, Vector3 velocity, float t)
    {
        Character character = avatar.Character;
        if (character == null) return;
        try
        {
            // The syncer is cached on the avatar. It is searched on the root first, then in
            // children including inactive ones; if both fail, each later call searches again.
            if (avatar.Syncer == null)
            {
                avatar.Syncer = character.GetComponent<CharacterSyncer>();
                if (avatar.Syncer == null) avatar.Syncer = character.GetComponentInChildren<CharacterSyncer>(true);
            }
            CharacterSyncer syncer = avatar.Syncer;
            if (syncer == null) return;
            // A disabled syncer would not run its interpolation, so it is switched on before any
            // data is fed to it.
            if (!syncer.enabled) syncer.enabled = true;
            Vector2 lookA = new Vector2(HalfUtil.Decode(a.Yaw), HalfUtil.Decode(a.Pitch));
            Vector2 lookB = new Vector2(HalfUtil.Decode(b.Yaw), HalfUtil.Decode(b.Pitch));
            // A fresh packet is built on every call. The hip, ground and climb positions all take
            // the interpolated position, the ground normal is fixed to up, and rope percent and
            // spectate zoom are zero.
            CharacterSyncData data = new CharacterSyncData();
            data.hipLocation = position;
            data.lookValues = Vector2.Lerp(lookA, lookB, t);
            data.movementInput = new Vector2(HalfUtil.Decode(a.MoveX), HalfUtil.Decode(a.MoveY));
            data.isSprinting = a.Flags.HasFlag(CharFlags.Sprinting);
            data.sinceGrounded = HalfUtil.Decode(a.SinceGrounded);
            data.ropeClimbing = a.Flags.HasFlag(CharFlags.RopeClimbing);
            data.ropePercent = 0f;
            data.averageVelocity = velocity;
            data.isClimbing = a.Flags.HasFlag(CharFlags.Climbing);
            data.isGrounded = a.Flags.HasFlag(CharFlags.Grounded);
            data.groundNormal = Vector3.up;
            data.groundPos = position;
            data.climbPos = position;
            data.stammina = HalfUtil.Decode(a.Stamina);
            data.extraStammina = HalfUtil.Decode(a.ExtraStamina);
            // Petrify is all or nothing: 100 when the flag is set, else 0.
            data.petrify = a.Flags.HasFlag(CharFlags.Petrified) ? 100 : 0;
            data.spectateZoom = 0f;
            data.isChargingThrow = a.Flags.HasFlag(CharFlags.ChargingThrow) ? 1f : 0f;
            // The packet goes through OnDataReceived and is also stored in RemoteValue.
            // SetSyncerRemoteValue catches its own errors, so SyncFed becomes true even if that
            // write fails.
            syncer.OnDataReceived(data);
            SetSyncerRemoteValue(syncer, data);
            avatar.SyncFed = true;
        }
        catch (Exception e)
        {
            LogReplayError("喂角色同步数据", e);
        }
    }

    /// <summary>通过反射写入 CharacterSyncer.RemoteValue (用 Optionable.Some 包装数据)。</summary>
    private static void SetSyncerRemoteValue(CharacterSyncer syncer, CharacterSyncData data)
    {
        try
        {
            // The field is cached in a static shared by all engines. Reflection does not return
            // private fields declared on base types, so the search walks up BaseType until it
            // finds one.
            if (_syncerRemoteField == null)
            {
                var t = syncer.GetType();
                while (t != null && _syncerRemoteField == null)
                {
                    _syncerRemoteField = t.GetField("RemoteValue", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    t = t.BaseType;
                }
            }
            // While the field stays unfound, the search repeats on every call, but the warning
            // appears only once.
            if (_syncerRemoteField == null)
            {
                LogOnce("syncerRemoteField", "找不到 CharacterSyncer.RemoteValue 字段, 替身姿态将无法被游戏插值驱动。");
                return;
            }
            // Some is looked up as a public static method on the field's own type and then cached.
            // Invoking it with the packet produces the wrapped value that is stored in the field.
            if (_optionableSome == null)
                _optionableSome = _syncerRemoteField.FieldType.GetMethod("Some", BindingFlags.Public | BindingFlags.Static);
            // With no Some method the call returns silently, without a warning.
            if (_optionableSome == null) return;
            var optionable = _optionableSome.Invoke(null, new object[] { data });
            _syncerRemoteField.SetValue(syncer, optionable);
        }
        catch (Exception e)
        {
            LogOnce("syncerRemoteSet", "写入同步器 RemoteValue 失败: " + e.Message);
        }
    }

    private static void LogOnce(string key, string message)
    {
        try
        {
            // Add returning false means the key was already seen, so each key warns at most once
            // for as long as the set lives.
            if (!_onceLogged.Add(key)) return;
            Plugin.Log?.LogWarning(message);
        }
        catch { }
    }


    /// <summary>
    /// 把替身的骨骼拉回录制位置: 偏差大时整体瞬移并清速度, 偏差小时按比例拉近; 已死替身交给 AnchorDeadRagdoll。
    /// </summary>
    private void CorrectAvatarDrift(ReplayAvatar avatar, Character character, Vector3 target)
    {
        try
        {
            // Without a ragdoll there is nothing to move, so living and dead avatars alike are
            // left as they are.
            if (character.refs == null || character.refs.ragdoll == null)
                return;
            // Dead or skeleton avatars take the looser anchoring path, so their ragdoll is not
            // dragged each frame.
            if (character.data != null && (character.data.dead || character.data.isSkeleton))
            {
                AnchorDeadRagdoll(avatar, character, target);
                return;
            }
            Bodypart hip = character.GetBodypart(BodypartType.Hip);
            if (hip == null || hip.Rig == null)
                return;
            // move runs from the current hip rig to the target. A 1 m offset (squared 1) moves
            // 0.35 m this call, and the remaining 0.65 m shrinks by the same fraction on later
            // calls.
            Vector3 move = target - hip.Rig.position;
            float drift = move.sqrMagnitude;
            // Distances are compared squared: above 4 (2 m) the whole ragdoll is teleported and
            // its velocity cleared, so it cannot spring back. Between 0.0025 (5 cm) and 2 m it is
            // moved part of the way, scaled by 0.35. Under 5 cm it is left alone.
            if (drift > 4f)
            {
                character.refs.ragdoll.MoveAllRigsInDirection(move);
                character.refs.ragdoll.HaltBodyVelocity(false);
                // SnapCount counts teleports only, not partial pulls.
                avatar.SnapCount++;
            }
            else if (drift > 0.0025f)
                character.refs.ragdoll.MoveAllRigsInDirection(move * 0.35f);
        }
        catch (Exception e)
        {
            LogReplayError("纠正替身偏差", e);
        }
    }

    /// <summary>
    /// 已死替身: 只在偏离录制位置较远时整体瞬移回去, 其余时候让布娃娃自然躺着。
    /// </summary>
    private void AnchorDeadRagdoll(ReplayAvatar avatar, Character character, Vector3 target)
    {
        try
        {
            Bodypart hip = character.GetBodypart(BodypartType.Hip);
            if (hip == null || hip.Rig == null) return;
            Vector3 move = target - hip.Rig.position;
            // The threshold of 16 means 4 m, twice the living limit, and there is no partial pull,
            // so a lying body is moved only when far off. Exceptions here are dropped without
            // logging.
            if (move.sqrMagnitude > 16f)
            {
                character.refs.ragdoll.MoveAllRigsInDirection(move);
                character.refs.ragdoll.HaltBodyVelocity(false);
                avatar.SnapCount++;
            }
        }
        catch { }
    }

    private void LogReplayError(string what, Exception ex)
    {
        try
        {
            // Because the message is part of the key, errors whose message changes each time count
            // as new keys. After 12 keys are stored, every later error is dropped.
            string key = what + "|" + ex.GetType().Name + "|" + ex.Message;
            if (_loggedReplayErrors.Contains(key) || _loggedReplayErrors.Count >= 12) return;
            _loggedReplayErrors.Add(key);
            // Passing ex itself to the format writes its full ToString, stack trace included.
            Plugin.Log?.LogWarning(string.Format("[回放错误] {0}: {1}", what, ex));
        }
        catch { }
    }

    /// <summary>
    /// 替身缺少 data / refs 时从自身或子物体找回 (data 找不到就新建), 然后修补外观引用。
    /// </summary>
    private void EnsureCharacterParts(Character character)
    {
        try
        {
            // The search order is the component on the root, then on any child including inactive
            // ones, and only then a newly added component.
            if (character.data == null)
            {
                var simData = character.GetComponent<CharacterData>();
                if (simData == null) simData = character.GetComponentInChildren<CharacterData>(true);
                if (simData == null) simData = character.gameObject.AddComponent<CharacterData>();
                character.data = simData;
                Plugin.Log?.LogWarning("回放替身缺少 CharacterData, 已自动补上。");
            }
            if (character.refs == null)
            {
                // refs is read as a public instance field, and its field type is used to find a
                // component, taking the first match in children when the root has none.
                var ft = typeof(Character).GetField("refs");
                if (ft != null)
                {
                    var comp = character.GetComponent(ft.FieldType);
                    if (comp == null) { var arr = character.GetComponentsInChildren(ft.FieldType, true); if (arr.Length > 0) comp = arr[0]; }
                    if (comp != null)
                    {
                        ft.SetValue(character, comp);
                        Plugin.Log?.LogWarning("回放替身缺少 refs, 已自动补上。");
                    }
                    else Plugin.Log?.LogWarning("回放替身找不到 refs 组件。");
                }
            }
        }
        catch (Exception e) { LogReplayError("修复角色引用", e); }
        // This runs outside the try, so customization repair is attempted even if the refs repair
        // above threw.
        RepairCustomization(character);
    }

    /// <summary>
    /// refs.customization 为空时从自身或子物体找回 CharacterCustomization 组件, 并把它的 refs 指回角色。
    /// </summary>
    private void RepairCustomization(Character character)
    {
        try
        {
            if (character.refs == null) return;
            var field = character.refs.GetType().GetField("customization");
            if (field == null) return;
            // An existing customization reference is never replaced; only a null one is filled.
            if (field.GetValue(character.refs) != null) return;
            var comp = character.GetComponent(field.FieldType);
            if (comp == null) { var arr = character.GetComponentsInChildren(field.FieldType, true); if (arr.Length > 0) comp = arr[0]; }
            if (comp == null)
            {
                Plugin.Log?.LogWarning("回放替身找不到 CharacterCustomization 组件。");
                return;
            }
            field.SetValue(character.refs, comp);
            // The component's own refs is pointed back at the character's refs only when it is
            // empty, so an existing link is not overwritten; a type mismatch throws and is logged.
            var refsField = comp.GetType().GetField("refs");
            if (refsField != null && refsField.GetValue(comp) == null)
                refsField.SetValue(comp, character.refs);
            Plugin.Log?.LogWarning("回放替身 refs.customization 为空, 已自动补上。");
        }
        catch (Exception e) { LogReplayError("修复外观引用", e); }
    }

    /// <summary>
    /// 物品诊断: 手持物与 8m 内最近的几件物品 (刚体模式/速度/距握持点)。
    /// </summary>
    private static string DescribeNearbyItems(Character character)
    {
        try
        {
            // The reference point is the hip when refs.hip exists, otherwise the character root.
            Vector3 hip = character.refs != null && character.refs.hip != null ? character.refs.hip.transform.position : character.transform.position;
            Item held = character.data == null ? null : character.data.currentItem;
            // 手持物的握持点
            Vector3 holdPos = hip;
            try
            {
                // The hold point is the hip plus the offset between the animation item transform
                // and the animation hip transform; if either is missing, it stays at the hip.
                if (character.refs != null && character.refs.animationItemTransform != null && character.refs.animationHipTransform != null)
                    holdPos = hip + (character.refs.animationItemTransform.position - character.refs.animationHipTransform.position);
            }
            catch { }
            List<string> parts = new List<string>();
            parts.Add("手持=" + (held == null ? "无" : DescribeItem(held, holdPos)));
            parts.Add(string.Format("握持点偏移={0:F2}m", (holdPos - hip).magnitude));
            // 近处对象 = 按距离排序
            List<Item> nearby = new List<Item>();
            try
            {
                // Every item in Item.ALL_ITEMS is checked except the held one, and those within 8
                // m are kept (64 is 8 squared).
                for (int i = 0; i < Item.ALL_ITEMS.Count; i++)
                {
                    Item it = Item.ALL_ITEMS[i];
                    if (it == null || it == held || it.transform == null) continue;
                    if ((it.transform.position - hip).sqrMagnitude <= 64f) nearby.Add(it);
                }
                // Items are sorted by ascending squared distance. If the scan or sort throws,
                // whatever was already collected is still reported.
                nearby.Sort((x, y) => (x.transform.position - hip).sqrMagnitude.CompareTo((y.transform.position - hip).sqrMagnitude));
            }
            catch { }
            if (nearby.Count == 0) parts.Add("近物=无");
            else
            {
                // At most the three nearest are described, but the count reports every item within
                // 8 m.
                int show = Mathf.Min(3, nearby.Count);
                List<string> desc = new List<string>();
                for (int i = 0; i < show; i++) desc.Add(DescribeItem(nearby[i], holdPos));
                parts.Add(string.Format("近物({0}件8m内)=", nearby.Count) + string.Join(" | ", desc.ToArray()));
            }
            return string.Join(" ", parts.ToArray());
        }
        catch (Exception e) { return "物品诊断异常: " + e.Message; }
    }

    /// <summary>单件物品状态: 刚体模式/速度/距握持点。</summary>
    private static string DescribeItem(Item item, Vector3 holdPos)
    {
        try
        {
            Rigidbody rig = item.rig;
            float dist = (item.transform.position - holdPos).magnitude;
            // K means a kinematic rigidbody and D a dynamic one; a result looks like "Rope(1042)
            // Held K v=0.0 d=0.3m".
            string phys = rig == null ? "无刚体" : (rig.isKinematic ? "K" : "D");
            string vel = rig == null ? "?" : rig.linearVelocity.magnitude.ToString("F1");
            int viewId = 0;
            // The view id stays 0 when the item has no PhotonView or reading it throws.
            try { if (item.photonView != null) viewId = item.photonView.ViewID; } catch { }
            return string.Format("{0}({1}) {2} {3} v={4} d={5:F1}m", item.name, viewId, item.itemState, phys, vel, dist);
        }
        catch { return "物品?"; }
    }

    /// <summary>
    /// 外观诊断日志: 各外观部件是否激活、帽子激活数、身体网格与材质数。
    /// </summary>
    private static void LogAppearanceState(Character character)
    {
        try
        {
            // This assumes refs and customization are set; if not, the exception is swallowed and
            // nothing is logged.
            CustomizationRefs c = character.refs.customization.refs;
            if (c == null) return;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("部件激活: ");
            // parts and names are parallel arrays of 11 entries, so the order of each must match
            // the other.
            GameObject[] parts = {
                c.skirt != null ? c.skirt.gameObject : null, c.shorts != null ? c.shorts.gameObject : null,
                c.skirtShadow != null ? c.skirtShadow.gameObject : null, c.shortsShadow != null ? c.shortsShadow.gameObject : null,
                c.accessoryRenderer != null ? c.accessoryRenderer.gameObject : null, c.thirdEye != null ? c.thirdEye.gameObject : null,
                c.sashRenderer != null ? c.sashRenderer.gameObject : null, c.medalRenderer != null ? c.medalRenderer.gameObject : null,
                c.headShadow != null ? c.headShadow.gameObject : null, c.mainRenderer != null ? c.mainRenderer.gameObject : null,
                c.mainRendererShadow != null ? c.mainRendererShadow.gameObject : null };
            string[] names = { "裙", "短裤", "裙影", "短裤影", "配件", "第三眼", "饰带", "勋章", "头影", "身体", "身体影" };
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i] == null) sb.Append(names[i]).Append("=无 ");
                else
                {
                    sb.Append(names[i]).Append('=').Append(parts[i].activeSelf ? "开" : "关");
                    // An active object whose renderer is disabled is still invisible, so that case
                    // is marked separately.
                    Renderer rr = parts[i].GetComponent<Renderer>();
                    if (rr != null && !rr.enabled) sb.Append("(渲染器关)");
                    sb.Append(' ');
                }
            }
            int onCount = 0, hatTotal = 0;
            // Each hat counts as on only when its own object is activeSelf; null entries count
            // toward the total but never as on.
            if (c.playerHats != null)
            {
                hatTotal = c.playerHats.Length;
                for (int i = 0; i < c.playerHats.Length; i++)
                    if (c.playerHats[i] != null && c.playerHats[i].gameObject.activeSelf) onCount++;
            }
            sb.Append(string.Format("帽子 {0}/{1} 个激活", onCount, hatTotal));
            string meshName = "无";
            string matDesc = "";
            try
            {
                if (c.mainRenderer != null && c.mainRenderer.sharedMesh != null)
                {
                    meshName = c.mainRenderer.sharedMesh.name;
                    matDesc = ", 材质数=" + c.mainRenderer.sharedMaterials.Length.ToString();
                }
            }
            catch { }
            sb.Append(", 身体网格=" + meshName + matDesc);
            Plugin.Log?.LogInfo("回放外观实况: " + sb);
        }
        catch { }
    }

    /// <summary>
    /// 按录制时的可见渲染器名单恢复替身外观: 名单内的渲染器连同父链一起打开, 名单外的关掉。
    /// </summary>
    private static void ApplyRendererNames(Character character, ActorTrack track)
    {
        try
        {
            // An empty recorded list changes nothing, so an avatar whose track saved no names
            // keeps its current look.
            if (character == null || track == null || track.VisibleRenderers.Count == 0) return;
            var nameSet = new HashSet<string>(track.VisibleRenderers);
            Renderer[] all = character.GetComponentsInChildren<Renderer>(true);
            int onHit = 0, offHit = 0;
            for (int i = 0; i < all.Length; i++)
            {
                Renderer r = all[i];
                if (r == null) continue;
                // The key must be built by the same PeakRecorder.RendererKey used at record time.
                // Renderers not in the set are disabled, and offHit counts only those that were
                // enabled.
                if (!nameSet.Contains(PeakRecorder.RendererKey(r)))
                {
                    if (r.enabled) { r.enabled = false; offHit++; }
                    continue;
                }
                onHit++;
                // 沿父链重新激活隐藏的物体, 直到角色根节点
                var t = r.transform;
                int guard = 0;
                while (t != null && guard++ < 12)
                {
                    if (!t.gameObject.activeSelf) t.gameObject.SetActive(true);
                    if (t.GetComponent<Character>() != null) break;
                    t = t.parent;
                }
                r.enabled = true;
            }
            // onHit counts matching renderers, so it can exceed the list size when several
            // renderers share a key.
            Plugin.Log?.LogInfo(string.Format("回放按名单恢复渲染器 [玩家 {0}]: 命中 {1}/{2} 个, 关掉多余的 {3} 个。", track.Actor, onHit, track.VisibleRenderers.Count, offHit));
        }
        catch (Exception e) { Plugin.Log?.LogWarning("恢复渲染器名单失败: " + e.Message); }
    }

    public void LogDiagnostics()
    {
        try
        {
            var sb = new System.Text.StringBuilder();
            // Everything goes into one multi-line log entry: playhead and duration in seconds,
            // then one line per avatar, then the network replay counters.
            sb.Append($"[回放诊断] 播放头 {PlayheadMs / 1000f:F1}s / {DurationMs / 1000f:F1}s, 播放中={Playing}, 已结束={Ended}, 倍速 {Speed:0.##}x, 替身 {_avatars.Count} 个");
            for (int i = 0; i < _avatars.Count; i++)
            {
                ReplayAvatar a = _avatars[i];
                if (a == null) continue;
                // Avatars without a Character report their proxy transform; if both are missing,
                // the line reads as having no entity.
                Transform t = a.Character != null ? a.Character.transform : a.ProxyTransform;
                sb.Append($"\n  玩家 {a.Actor} {a.PlayerName}: ")
                    .Append(t != null ? $"位置 ({t.position.x:F2}, {t.position.y:F2}, {t.position.z:F2})" : "没有实体");
            }
            sb.Append($"\n  网络回放: 事件注入 {NetReplay.EventInjected}, 失败 {NetReplay.EventFailed}, 跳过 {NetReplay.EventSkipped}; RPC 送达 {NetReplay.RpcDispatched}, 失败 {NetReplay.RpcFailed}; 观察流 {NetReplay.SyncApplied}, 失败 {NetReplay.SyncFailed}");
            Plugin.Log?.LogInfo(sb.ToString());
        }
        catch (Exception e) { Plugin.Log?.LogWarning("输出回放诊断失败: " + e.Message); }
    }

    private static int EnableActiveRenderers(GameObject root)
    {
        int n = 0;
        if (root == null) return 0;
        try
        {
            // GetComponentsInChildren without true skips inactive objects, so only renderers on
            // active objects are switched on; the return value counts those changed.
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>())
            {
                if (r == null || r.enabled) continue;
                r.enabled = true;
                n++;
            }
        }
        catch { }
        return n;
    }

    private static string DescribeRenderers(Character character)
    {
        try
        {
            // The result reads as enabled/total, for example "14/20". It includes inactive
            // children and checks only each renderer's enabled flag.
            Renderer[] all = character.GetComponentsInChildren<Renderer>(true);
            int on = 0;
            for (int i = 0; i < all.Length; i++) if (all[i] != null && all[i].enabled) on++;
            return on + "/" + all.Length;
        }
        catch { return "?"; }
    }

    public InventorySnapshot FindInventory(int actor, int timeMs)
    {
        InventorySnapshot best = null;
        var inventories = Data.Inventories;
        // A linear scan with no ordering assumed returns this actor's latest snapshot at or before
        // timeMs. With snapshots at 1000, 3000 and 5000 and timeMs 4000, it returns 3000; with
        // none, it returns null.
        for (int i = 0; i < inventories.Count; i++)
        {
            var s = inventories[i];
            if (s.Actor != actor) continue;
            if (s.TimeMs > timeMs) continue;
            // Using >= means that among equal timestamps the one later in the list wins.
            if (best == null || s.TimeMs >= best.TimeMs) best = s;
        }
        return best;
    }

    private static void SetAvatarTint(Character character, Color color)
    {
        try
        {
            if (character.refs != null && character.refs.mainRenderer != null)
            {
                // Reading Renderer.material gives this renderer its own material instance, so the
                // tint affects only this avatar.
                Material m = character.refs.mainRenderer.material;
                m.SetColor("_PlayerColor", color);
            }
        }
        catch { }
    }

    private static void ApplyAfflictions(Character character, CharacterSample sample)
    {
        try
        {
            CharacterAfflictions aff = character.refs.afflictions;
            if (aff == null || aff.currentStatuses == null) return;
            // At most 15 statuses are copied; each decoded half overwrites the live status value
            // directly.
            int count = Mathf.Min(aff.currentStatuses.Length, 15);
            for (int i = 0; i < count; i++)
            {
                aff.currentStatuses[i] = HalfUtil.Decode(sample.Afflictions[i]);
            }
        }
        catch { }
    }

    private void UpdateTrail(ReplayAvatar avatar, Vector3 position)
    {
        if (avatar.NativeTrail != null)
        {
            // With a native trail present, only its emitting state and colours are managed; the
            // LineRenderer path below is skipped.
            bool shouldEmit = !avatar.Dead && RecordSettings.TrajectoryEnabled;
            // Turning trails off also wipes what the native trail has drawn.
            if (!RecordSettings.TrajectoryEnabled && avatar.NativeTrail.emitting) avatar.NativeTrail.Clear();
            // The native trail stops emitting while dead or off, and its colours are reapplied
            // every frame while alive.
            if (avatar.NativeTrail.emitting != shouldEmit) avatar.NativeTrail.emitting = shouldEmit;
            if (shouldEmit) ApplyTrailColors(avatar.NativeTrail, avatar.Color);
            return;
        }
        // The fallback LineRenderer path adds points only when trajectories are enabled and a
        // LineRenderer exists.
        if (!RecordSettings.TrajectoryEnabled) return;
        if (avatar.Trail == null) return;
        int now = (int)PlayheadMs;
        // Points are sampled at most once per 500 ms of playhead time, not wall-clock time.
        if (now - avatar.LastTrailMs < 500) return;
        avatar.LastTrailMs = now;
        // Each point is raised 0.2 m above the recorded position.
        Vector3 point = position + Vector3.up * 0.2f;
        int n = avatar.TrailPoints.Count;
        // A point within 0.3 m of the last one (0.09 squared) is not added, but expiry still runs.
        bool duplicate = n > 0 && Vector3.SqrMagnitude(avatar.TrailPoints[n - 1] - point) < 0.09f;
        if (!duplicate)
        {
            avatar.TrailPoints.Add(point);
            avatar.TrailPointTimes.Add(now);
        }
        // Times are appended in order, so the oldest points sit at the front. With retention 10000
        // and now 25000 the cutoff is 15000, and times 14000, 14500 and 15500 give expire 2.
        int cutoff = now - GetTrajectoryRetentionMs();
        int expire = 0;
        while (expire < avatar.TrailPointTimes.Count && avatar.TrailPointTimes[expire] < cutoff) expire++;
        // Beyond age, any surplus over MaxTrailPoints is also dropped from the front.
        int overflow = (avatar.TrailPointTimes.Count - expire) - MaxTrailPoints;
        if (overflow > 0) expire += overflow;
        if (expire > 0)
        {
            avatar.TrailPoints.RemoveRange(0, expire);
            avatar.TrailPointTimes.RemoveRange(0, expire);
        }
        // When nothing was added or removed, the renderer is left untouched.
        if (duplicate && expire == 0) return;
        try
        {
            avatar.Trail.positionCount = avatar.TrailPoints.Count;
            // Removing from the front shifts every index, so all positions are rewritten;
            // otherwise only the newly added last point is set.
            if (expire > 0)
            {
                for (int i = 0; i < avatar.TrailPoints.Count; i++) avatar.Trail.SetPosition(i, avatar.TrailPoints[i]);
            }
            else if (avatar.TrailPoints.Count > 0)
            {
                avatar.Trail.SetPosition(avatar.TrailPoints.Count - 1, avatar.TrailPoints[avatar.TrailPoints.Count - 1]);
            }
        }
        catch { }
    }

    /// <summary>清掉所有替身的游走拖尾 (原生拖尾 + 自绘 LineRenderer)。</summary>
    public void ClearTrails()
    {
        foreach (ReplayAvatar avatar in _avatars)
        {
            // Both lists are cleared together so that points and their times stay paired by index.
            avatar.TrailPoints.Clear();
            avatar.TrailPointTimes.Clear();
            if (avatar.NativeTrail != null) avatar.NativeTrail.Clear();
            if (avatar.Trail != null) avatar.Trail.positionCount = 0;
        }
    }

    /// <summary>按播放头逐条套用录制的同步记录 (事件流模式下不走这里)。</summary>
    private void ReplaySyncs()
    {
        // Nothing runs until sync records exist and NetReplay reports ready; event-stream mode
        // replays through another path.
        if (Data.Syncs.Count == 0 || !NetReplay.Ready) return;
        if (UseEventStream) return;
        int now = (int)PlayheadMs;
        // The cursor moves forward through Syncs, which are read as ordered by TimeMs, applying
        // each record with time at or before the playhead exactly once.
        while (_lastSyncIndex < Data.Syncs.Count && Data.Syncs[_lastSyncIndex].TimeMs <= now)
        {
            var s = Data.Syncs[_lastSyncIndex];
            // The index advances before the try, so a record that throws is skipped rather than
            // retried every frame.
            _lastSyncIndex++;
            try
            {
                // Records whose view belongs to an avatar are counted and skipped, as are records
                // whose view cannot be found; only successful applies count as applied.
                if (_avatarViewIds.Contains(s.ViewId)) { _syncAvatarSkipped++; continue; } // 替身自己的视图不套用
                if (NetReplay.FindView(s.ViewId) == null) { _syncNoView++; continue; }
                if (NetReplay.ApplySync(s)) _syncAppliedCount++;
            }
            catch { }
        }
    }
}
