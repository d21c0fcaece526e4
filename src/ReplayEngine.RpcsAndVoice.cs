/*
 * Replays what a recording captured against the live scene as the playhead advances. RPCs are
 * replayed only when the event stream is off, first through network dispatch and then by
 * reflection on the target's components. Timeline events are dispatched, ping markers are drawn
 * and expired, avatars are shown or hidden by their recorded time range, and voice segments are
 * played through avatar or stand-alone audio sources. Each replay loop keeps its own forward-only
 * cursor into data sorted by time, so each record is handled once per pass. Per-player voice
 * volume and mute settings are stored under a key built from the roster.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;
using Zorro.Core.CLI;
using Zorro.UI;
using Object = UnityEngine.Object;

namespace PeakRecord;

public sealed partial class ReplayEngine : MonoBehaviour
{
    /// <summary>
    /// Advances _lastRpcIndex over Data.Rpcs, which is assumed sorted by TimeMs. Each record goes
    /// through fallbacks in a fixed order: network dispatch, skip rules, a reflective call on a
    /// component, semantic handling, and finally a count in _rpcSkipped.
    /// </summary>
    private void ReplayRpcs()
    {
        if (Data.Rpcs.Count == 0) return;
        // With the event stream active, state comes from that stream, so RPCs are not replayed
        // here and the cursor stays where it is.
        if (UseEventStream) return;

        // The playhead is truncated to whole milliseconds, and every record with TimeMs up to and
        // including it is consumed in this call.
        int t = (int)PlayheadMs;
        while (_lastRpcIndex < Data.Rpcs.Count && Data.Rpcs[_lastRpcIndex].TimeMs <= t)
        {
            // The post-increment moves the cursor before any work runs, so a record that throws or
            // hits continue is never retried.
            RpcRecord rpc = Data.Rpcs[_lastRpcIndex++];
            try
            {
                object[] realArgs;
                // A serialized argument blob is only usable through NetReplay. If NetReplay
                // declines the record, the code falls through, and the blob check below then skips
                // it.
                if (NetReplay.Ready && rpc.ArgsBlob != null && rpc.ArgsBlob.Length > 0)
                {
                    object[] blobArgs = PunCodec.DeserializeArgs(rpc.ArgsBlob);
                    if (NetReplay.DispatchRpc(rpc, blobArgs))
                    {
                        _rpcReplayed++;
                        continue;
                    }
                }

                // View id 0, an unmapped id, or a destroyed GameObject all leave no target to call
                // on.
                if (rpc.ViewId == 0 || !ViewMap.TryGetValue(rpc.ViewId, out GameObject target) || target == null)
                {
                    _rpcSkipped++;
                    continue;
                }

                // The reflective path below only understands the decoded Args list. A record whose
                // blob could not be dispatched is therefore dropped.
                if (rpc.ArgsBlob != null && rpc.ArgsBlob.Length > 0)
                {
                    _rpcSkipped++;
                    continue;
                }

                // RPCs aimed at Character objects are never invoked reflectively; they are counted
                // as skipped.
                if (target.GetComponent<Character>() != null)
                {
                    _rpcSkipped++;
                    continue;
                }

                if (rpc.Method == "RequestPickup")
                {
                    _rpcSkipped++;
                    continue;
                }
                // Decoding happens once per record, and the same array is offered to every
                // candidate component.
                realArgs = new object[rpc.Args.Length];
                for (int i = 0; i < rpc.Args.Length; i++)
                    realArgs[i] = DecodeArg(rpc.Args[i]);

                bool done = false;
                // The search includes inactive children, and the first component whose method runs
                // without throwing ends it.
                MonoBehaviour[] targets = target.GetComponentsInChildren<MonoBehaviour>(true);
                for (int i = 0; i < targets.Length && !done; i++)
                {
                    MonoBehaviour mb = targets[i];
                    if (mb == null) continue;
                    Type t2 = mb.GetType();
                    MethodInfo m = FindMethod(t2, rpc.Method, realArgs.Length);
                    object[] callArgs = realArgs;

                    // Second try: a method with exactly one more parameter than the recorded
                    // arguments. For example, two recorded arguments and a three-parameter method
                    // whose last parameter is an int get 0 as the third argument. A reference-type
                    // third parameter stays null, so ResolveReferenceArgs can fill it.
                    if (m == null)
                    {
                        object[] withOneMore = new object[realArgs.Length + 1];
                        Array.Copy(realArgs, withOneMore, realArgs.Length);
                        m = FindMethod(t2, rpc.Method, withOneMore.Length);
                        if (m != null)
                        {
                            ParameterInfo[] pi = m.GetParameters();
                            for (int k = realArgs.Length; k < pi.Length; k++)
                            {
                                if (pi[k].ParameterType.IsValueType)
                                    withOneMore[k] = Activator.CreateInstance(pi[k].ParameterType);
                            }
                            callArgs = withOneMore;
                        }
                    }

                    if (m == null) continue;
                    try
                    {
                        // ResolveReferenceArgs may change callArgs in place, and callArgs can be
                        // realArgs itself. Converted values therefore carry over to later
                        // candidate components.
                        callArgs = ResolveReferenceArgs(m, callArgs, target);
                        // Unity MonoBehaviours often skip logic while disabled, so the component
                        // is switched on just for the call. The finally block puts the old state
                        // back even when Invoke throws.
                        bool wasEnabled = mb.enabled;
                        mb.enabled = true;
                        try
                        {
                            m.Invoke(mb, callArgs);
                            done = true;
                            _rpcReplayed++;
                        }
                        finally { mb.enabled = wasEnabled; }
                    }
                    catch (Exception rpcInvokeEx)
                    {
                        // A method name is logged only the first time it fails, and only while no
                        // more than 12 distinct names have failed. After that, failures are still
                        // recorded but stay silent.
                        if (_loggedRpcErrors.Add(rpc.Method) && _loggedRpcErrors.Count <= 12)
                        {
                            Exception inner = rpcInvokeEx;
                            while (inner.InnerException != null) inner = inner.InnerException;
                            Plugin.Log?.LogWarning("回放 RPC 执行失败: " + rpc.Method + " -> " +
                                inner.GetType().Name + ": " + inner.Message);
                        }
                    }
                }
                // This runs only when no component method could be found or every call threw.
                if (!done && ApplySemanticRpc(rpc, target))
                {
                    done = true;
                    _rpcReplayed++;
                }

                if (!done)
                {
                    _rpcSkipped++;
                    // Same capped logging as for failures: each method name once, and only up to
                    // 20 distinct names.
                    if (_loggedRpcMisses.Add(rpc.Method) && _loggedRpcMisses.Count <= 20)
                        Plugin.Log?.LogWarning($"回放 RPC 未处理: {rpc.Method} (参数 {rpc.Args.Length} 个, 目标 {target.name})");
                }
            }
            catch { _rpcSkipped++; }
        }
    }

    /// <summary>
    /// Works through the method's parameters in order and adapts each argument. Recorded integers
    /// become enums or the parameter's numeric type, mismatched values are coerced, and null
    /// reference arguments are filled from the target object. An exception stops the loop and
    /// returns the array as it stands.
    /// </summary>
    private object[] ResolveReferenceArgs(MethodInfo method, object[] callArgs, GameObject target)
    {
        try
        {
            ParameterInfo[] pis = method.GetParameters();
            for (int i = 0; i < pis.Length && i < callArgs.Length; i++)
            {
                Type pt = pis[i].ParameterType;
                // Integer arguments are decoded as long for some kinds, so enum parameters are
                // rebuilt from the raw number.
                if (pt.IsEnum && callArgs[i] is long lv)
                {
                    callArgs[i] = Enum.ToObject(pt, lv);
                    continue;
                }
                if (callArgs[i] is long && pt != typeof(long))
                {
                    // For example, a long 5 passed to an int parameter becomes int 5. A type that
                    // cannot be converted throws, which ends the loop through the outer catch.
                    callArgs[i] = Convert.ChangeType(callArgs[i], pt);
                    continue;
                }
                if (callArgs[i] != null && !pt.IsInstanceOfType(callArgs[i]))
                {
                    callArgs[i] = CoerceArg(callArgs[i], pt);
                    continue;
                }
                // Only null arguments for reference-type parameters reach the lookup below.
                if (pt.IsValueType || callArgs[i] != null) continue;
                object resolved = null;
                if (typeof(PhotonView).IsAssignableFrom(pt) && target != null)
                {
                    resolved = target.GetComponent<PhotonView>();
                    if (resolved == null) resolved = target.GetComponentInChildren<PhotonView>(true);
                }
                else if (typeof(Item).IsAssignableFrom(pt) && target != null)
                    resolved = target.GetComponent<Item>();
                else if (typeof(Character).IsAssignableFrom(pt))
                {
                    if (target != null) resolved = target.GetComponent<Character>();
                    if (resolved == null && _avatars.Count > 0 && _avatars[0].Character != null)
                        resolved = _avatars[0].Character;
                }
                if (resolved != null) callArgs[i] = resolved;
            }
        }
        catch { }
        return callArgs;
    }

    /// <summary>
    /// Turns a value of the wrong type into something the parameter accepts. Strings use ToString
    /// and enums use the numeric value. Other value types get their default, so a float passed to
    /// an int parameter becomes 0, not a rounded number. Reference types get a new instance when
    /// they have a public parameterless constructor, and null otherwise.
    /// </summary>
    private static object CoerceArg(object value, Type pt)
    {
        try
        {
            if (pt == typeof(string)) return value == null ? null : value.ToString();
            if (pt.IsEnum) return value is long lv ? Enum.ToObject(pt, lv) : Enum.ToObject(pt, Convert.ToInt64(value));
            if (pt.IsValueType) return Activator.CreateInstance(pt);
            if (!pt.IsAbstract && !pt.IsInterface && pt.GetConstructor(Type.EmptyTypes) != null)
                return Activator.CreateInstance(pt);
            return null;
        }
        catch
        {
            // When the conversion itself throws, value types still receive their default so Invoke
            // does not fail on a null.
            try { return pt.IsValueType ? Activator.CreateInstance(pt) : null; } catch { return null; }
        }
    }

    /// <summary>
    /// Matches by name and exact parameter count only. Among overloads with the same count, the
    /// first one in reflection order wins, whatever the parameter types.
    /// </summary>
    private static MethodInfo FindMethod(Type type, string name, int argCount)
    {
        MethodInfo[] all = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        for (int i = 0; i < all.Length; i++)
            if (all[i].Name == name && all[i].GetParameters().Length == argCount) return all[i];
        return null;
    }

    /// <summary>
    /// Rebuilds a typed value from a recorded argument according to its Kind tag. Kinds 6 and 13
    /// return the stored Int field unchanged, while kinds 0, 8 and 9 narrow it. Any tag not listed,
    /// such as 10, decodes to null.
    /// </summary>
    private object DecodeArg(RpcArg a)
    {
        switch (a.Kind)
        {
            case 0: return (int)a.Int;
            case 1: return a.Float;
            case 2: return a.Text;
            case 3: return a.Int != 0;
            case 4: return new Vector3(a.X, a.Y, a.Z);
            case 5: return new Quaternion(a.X, a.Y, a.Z, a.W);
            case 6: return a.Int;
            case 7: return (double)a.Float;
            case 8: return (short)a.Int;
            case 9: return (byte)a.Int;
            case 11:
            {
                // A view id is turned back into the PhotonView on the mapped object, looking in
                // children when the root has none. Id 0 or an unknown id gives null.
                int vid = (int)a.Int;
                if (a.Int != 0 && ViewMap.TryGetValue(vid, out GameObject g) && g != null)
                {
                    PhotonView pv = g.GetComponent<PhotonView>();
                    if (pv == null) pv = g.GetComponentInChildren<PhotonView>(true);
                    return pv;
                }
                return null;
            }
            case 12: return null;
            case 13: return a.Int;
            case 14:
            {
                // The stored number is read as an actor number, and the argument becomes that
                // avatar's Character, or null if there is no such avatar.
                ReplayAvatar av = FindAvatar((sbyte)a.Int);
                return av == null ? null : (object)av.Character;
            }
            default: return null;
        }
    }

    /// <summary>
    /// Uses its own cursor, _lastEventIndex, over Data.Events with the same rule as RPCs: every
    /// event at or before the playhead is handled once.
    /// </summary>
    private void DispatchEvents()
    {
        while (_lastEventIndex < Data.Events.Count && Data.Events[_lastEventIndex].TimeMs <= (int)PlayheadMs)
        {
            RecordEvent e = Data.Events[_lastEventIndex++];
            if (e.Type == RecordEventType.CampfireLit)
            {
                ClearTrails();
            }
            else if (e.Type == RecordEventType.SegmentChanged)
            {
                ProbeRecordedSegment(e.Value);
            }
            else if (e.Type == RecordEventType.LuggageOpened)
            {
                // In event-stream mode, luggage is opened through the stream, so here the event is
                // only counted, up to 40.
                if (!UseEventStream) OpenNearestLuggage(e.Position);
                else if (_luggageEventLogged < 40) _luggageEventLogged++;
            }
            else if (e.Type == RecordEventType.Ping && !UseEventStream)
            {
                SpawnPingMarker(e.Position, e.Velocity, e.Actor);
            }
        }
    }

    /// <summary>
    /// Places a thin disc 0.05 units off the surface along the normal. LookRotation points forward
    /// along the normal, and the extra 90° turn about X brings the cylinder's own axis onto the
    /// normal, so the disc lies flat on the surface. A normal shorter than 0.1 falls back to world
    /// up.
    /// </summary>
    private void SpawnPingMarker(Vector3 position, Vector3 normal, sbyte actor)
    {
        try
        {
            Color color = Color.cyan;
            ReplayAvatar a = FindAvatar(actor);
            if (a != null) color = a.Color;

            GameObject marker = new GameObject("PeakRecord_Ping");
            marker.transform.SetParent(transform, false);
            marker.transform.position = position + (normal.sqrMagnitude > 0.01f ? normal.normalized * 0.05f : Vector3.up * 0.05f);
            marker.transform.rotation = Quaternion.LookRotation(normal.sqrMagnitude > 0.01f ? normal.normalized : Vector3.up) *
                Quaternion.Euler(90f, 0f, 0f);

            GameObject disc = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            disc.name = "Disc";
            disc.transform.SetParent(marker.transform, false);
            disc.transform.localPosition = Vector3.zero;
            // The primitive cylinder is two units tall, so this gives a disc of diameter 0.32 and
            // thickness 0.02.
            disc.transform.localScale = new Vector3(0.32f, 0.01f, 0.32f);
            // The collider is removed so the marker cannot block or be hit by anything in the
            // scene.
            Object.Destroy(disc.GetComponent<Collider>());
            Material material = CreateMaterial();
            if (material != null)
            {
                material.color = color;
                disc.GetComponent<Renderer>().material = material;
            }

            // _pingMarkers and _pingTimes are parallel lists, and the same index must refer to the
            // same marker in both.
            _pingMarkers.Add(marker);
            _pingTimes.Add(UnityEngine.Time.unscaledTime);
            Plugin.Log?.LogInfo($"回放标记: 玩家 {actor} 在 {position:F1} 打了一个 ping。");
        }
        catch (Exception ex) { LogReplayError("绘制回放标记", ex); }
    }

    /// <summary>
    /// Runs backwards so RemoveAt never shifts entries that have not been checked yet. Unscaled
    /// time means PingLifetime counts real seconds, whatever the replay speed or pause state.
    /// </summary>
    private void UpdatePingMarkers()
    {
        if (_pingMarkers.Count == 0) return;
        float now = UnityEngine.Time.unscaledTime;
        for (int i = _pingMarkers.Count - 1; i >= 0; i--)
        {
            // A marker without a matching timestamp is treated as expired, so that entry is
            // removed.
            if (i >= _pingTimes.Count || now - _pingTimes[i] > PingLifetime)
            {
                DestroyPingMarker(i);
                if (i < _pingTimes.Count) _pingTimes.RemoveAt(i);
            }
        }
    }

    private void ClearPingMarkers()
    {
        for (int i = _pingMarkers.Count - 1; i >= 0; i--) DestroyPingMarker(i);
        _pingMarkers.Clear();
        _pingTimes.Clear();
    }

    /// <summary>
    /// Removes only the marker entry. Callers remove the matching _pingTimes entry themselves.
    /// </summary>
    private void DestroyPingMarker(int index)
    {
        try
        {
            if (index < 0 || index >= _pingMarkers.Count) return;
            if (_pingMarkers[index] != null) Object.Destroy(_pingMarkers[index]);
            _pingMarkers.RemoveAt(index);
        }
        catch { }
    }

    private void ProbeRecordedSegment(int segment)
    {
    }

    private void DumpWorldLoad()
    {
    }

    /// <summary>
    /// Builds a root-first path such as Root/Arm/Hand, walking at most 12 levels up. Deeper objects
    /// lose their topmost ancestors.
    /// </summary>
    private static string GetHierarchyPath(Transform t)
    {
        string path = "";
        int guard = 0;
        while (t != null && guard++ < 12)
        {
            path = path.Length == 0 ? t.name : t.name + "/" + path;
            t = t.parent;
        }
        return path;
    }

    /// <summary>
    /// Picks the closest closed luggage strictly within 6 units of the recorded position and opens
    /// it locally. If none qualifies, nothing happens.
    /// </summary>
    private void OpenNearestLuggage(Vector3 position)
    {
        try
        {
            List<Luggage> all = Luggage.ALL_LUGGAGE;
            Luggage best = null;
            float bestDist = 6f;
            for (int i = 0; i < all.Count; i++)
            {
                Luggage l = all[i];
                if (l == null || l.IsOpen) continue;
                float d = Vector3.Distance(l.transform.position, position);
                if (d < bestDist) { bestDist = d; best = l; }
            }
            if (best != null)
            {
                best.OpenLuggageRPC(false);
                if (_luggageFallbackLogged < 30)
                {
                    _luggageFallbackLogged++;
                    Plugin.Log?.LogInfo($"[开箱体检] 回放 {PlayheadMs / 1000f:F2}s 非事件流兜底开箱: {best.gameObject.name}。");
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Avatars are shown from 500 ms before their first sample until 3000 ms after their last one.
    /// For example, FirstMs 10000 and LastMs 60000 show the model from 9.5 s to 63 s. Work is done
    /// only when the state changes, and nothing is done while catching up.
    /// </summary>
    private void UpdateAvatarVisibility()
    {
        if (_catchingUp) return;
        if (_avatars.Count == 0) return;
        for (int i = 0; i < _avatars.Count; i++)
        {
            ReplayAvatar av = _avatars[i];
            bool show = PlayheadMs >= av.FirstMs - 500f && PlayheadMs <= av.LastMs + 3000f;
            if (show != av.Shown)
            {
                av.Shown = show;
                try
                {
                    // Renderers are collected lazily on the first change and cached. Renderers
                    // added later are not affected.
                    if (av.VisRenderers == null)
                        av.VisRenderers = av.Character != null
                            ? av.Character.GetComponentsInChildren<Renderer>(true)
                            : new Renderer[0];
                    for (int r = 0; r < av.VisRenderers.Length; r++)
                        if (av.VisRenderers[r] != null) av.VisRenderers[r].forceRenderingOff = !show;
                    // Voice is cut only when the avatar disappears past the end of its range, not
                    // when the playhead is still before its start.
                    if (!show && av.VoiceSource != null && PlayheadMs > av.LastMs + 3000f)
                        av.VoiceSource.Stop();
                }
                catch { }
                // Logs only actors whose range does not cover the whole recording, meaning it
                // starts after 0.5 s or ends more than 0.5 s before the end.
                if (av.Actor > 0 && (av.FirstMs > 500f || av.LastMs < DurationMs - 500f))
                    Plugin.Log?.LogInfo($"[残影修复] 玩家 {av.Actor} 的模型 {(show ? "出现" : "隐去")} —— " +
                        $"该玩家录制区间 {av.FirstMs / 1000f:F1}s ~ {av.LastMs / 1000f:F1}s, 当前播放头 {PlayheadMs / 1000f:F1}s。");
            }
        }
    }

    /// <summary>
    /// Returns true only when a replay is active and the looked-at character's owner matches an
    /// avatar that is currently hidden. Any lookup failure gives false, so the name stays visible.
    /// </summary>
    internal static bool IsAvatarizedNameHidden(IsLookedAt lookedAt)
    {
        try
        {
            ReplayEngine engine = Instance;
            if (engine == null || !engine.Active || lookedAt == null) return false;
            CharacterInteractible interactible = lookedAt.characterInteractible;
            if (interactible == null || interactible.character == null) return false;
            int actor = 0;
            try { actor = interactible.character.photonView.Owner.ActorNumber; }
            catch (Exception) { return false; }
            for (int i = 0; i < engine._avatars.Count; i++)
            {
                ReplayAvatar avatar = engine._avatars[i];
                if (avatar != null && avatar.Actor == actor) return !avatar.Shown;
            }
        }
        catch (Exception) { }
        return false;
    }

    internal static void ForceHideNameTag(IsLookedAt lookedAt)
    {
        try
        {
            if (lookedAt == null || GUIManager.instance == null) return;
            lookedAt.GetType();
            // Passing false to UpdateName hides the name tag at this index for the current frame.
            GUIManager.instance.playerNames.UpdateName(lookedAt.index, lookedAt.playerNamePos.position, false, 0);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Defaults to visible when the owner cannot be read or no avatar matches the actor. Only a
    /// known, hidden avatar gives false.
    /// </summary>
    internal bool IsActorVisible(Character character)
    {
        try
        {
            if (character == null) return false;
            int actor = 0;
            try { actor = character.photonView.Owner.ActorNumber; }
            catch { return true; }
            for (int i = 0; i < _avatars.Count; i++)
            {
                ReplayAvatar a = _avatars[i];
                if (a != null && a.Actor == actor) return a.Shown;
            }
        }
        catch { }
        return true;
    }

    /// <summary>
    /// Uses the roster user id at the same index as the actor number, so settings follow the user
    /// rather than the actor number when an id exists. An empty id or "0" falls back to "actor:N".
    /// </summary>
    private string VoiceKey(int actor)
    {
        try
        {
            if (Data != null && Data.Roster != null)
            {
                int idx = Data.Roster.Actors.IndexOf(actor);
                if (idx >= 0 && idx < Data.Roster.UserIds.Count)
                {
                    string userId = Data.Roster.UserIds[idx];
                    if (!string.IsNullOrEmpty(userId) && userId != "0") return userId;
                }
            }
        }
        catch { }
        return "actor:" + actor;
    }

    public float GetVoiceVolume(int actor)
    {
        return VoiceVolumes.TryGetValue(VoiceKey(actor), out float value) ? value : 1f;
    }

    public bool IsVoiceMuted(int actor)
    {
        return VoiceMutes.TryGetValue(VoiceKey(actor), out bool value) && value;
    }

    public void SetVoiceVolume(int actor, float volume)
    {
        VoiceVolumes[VoiceKey(actor)] = Mathf.Clamp01(volume);
        RefreshVoiceMix();
    }

    /// <summary>
    /// Muting is stored apart from volume, so the stored volume here is the value to restore after
    /// unmuting.
    /// </summary>
    public float GetVoicePreMuteVolume(int actor)
    {
        return VoiceVolumes.TryGetValue(VoiceKey(actor), out float value) ? value : 1f;
    }

    public void SetVoiceMuted(int actor, bool muted)
    {
        VoiceMutes[VoiceKey(actor)] = muted;
        if (muted) StopVoiceForActor(actor);
        RefreshVoiceMix();
    }

    /// <summary>
    /// Setting _voiceGlobalStopApplied here tells ApplyVoice that voices have already been stopped,
    /// so they are not stopped a second time.
    /// </summary>
    public void RefreshVoiceMix()
    {
        bool enabled = RecordSettings.VoicePlaybackEnabled;
        if (!enabled) StopAllVoice();
        _voiceGlobalStopApplied = !enabled;
        for (int i = 0; i < _avatars.Count; i++) ApplyVoiceMix(_avatars[i]);
    }

    public string DescribeVoiceStatus()
    {
        int avatarSources = 0;
        int playingSources = 0;
        for (int i = 0; i < _avatars.Count; i++)
        {
            AudioSource source = _avatars[i].VoiceSource;
            if (source == null) continue;
            avatarSources++;
            if (source.isPlaying) playingSources++;
        }
        return $"语音段 {(Data != null && Data.Voice != null ? Data.Voice.Count : 0)} | 替身 {_avatars.Count} | 播放源 {avatarSources} | 正在播放 {playingSources} | 全局 {(RecordSettings.VoicePlaybackEnabled ? "开" : "关")} | 空间音 {(RecordSettings.VoiceSpatialEnabled ? "开" : "关")} | 游戏语音音量 {GameVoiceVolume() * 100f:F0}% | 增益 {RecordSettings.VoiceGain:F1}x";
    }

    private static float GameVoiceVolume()
    {
        try
        {
            var setting = GameHandler.Instance.SettingsHandler.GetSetting<VoiceVolumeSetting>();
            return setting == null ? 1f : Mathf.Clamp01(setting.Value);
        }
        catch
        {
            return 1f;
        }
    }

    /// <summary>
    /// The game's own SFX volume is saved only on the first override. Repeated calls then do not
    /// replace it with the replay volume.
    /// </summary>
    internal void ApplyReplaySfxVolume()
    {
        try
        {
            var setting = GameHandler.Instance.SettingsHandler.GetSetting<SFXVolumeSetting>();
            if (setting == null) return;
            if (!RecordSettings.ReplaySfxOverridden)
            {
                _originalSfxVolume = Mathf.Clamp01(setting.Value);
                RecordSettings.MarkReplaySfxOverridden(true);
            }
            setting.SetValue(Mathf.Clamp01(RecordSettings.ReplaySfxVolume), GameHandler.Instance.SettingsHandler, false);
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning("[回放] 设置音效音量失败: " + ex.Message);
        }
    }

    /// <summary>
    /// The -1 sentinel and the override flag are reset even when the restore throws, so a later
    /// replay saves a fresh original value.
    /// </summary>
    internal static void RestoreReplaySfxVolume()
    {
        if (!RecordSettings.ReplaySfxOverridden || _originalSfxVolume < 0f) return;
        try
        {
            var setting = GameHandler.Instance.SettingsHandler.GetSetting<SFXVolumeSetting>();
            if (setting != null) setting.SetValue(_originalSfxVolume, GameHandler.Instance.SettingsHandler, false);
        }
        catch { }
        _originalSfxVolume = -1f;
        RecordSettings.MarkReplaySfxOverridden(false);
    }

    /// <summary>
    /// This is the product of per-player volume, master volume, the game's voice setting and gain,
    /// clamped to 0–3. For example, 0.8 × 1 × 0.5 × 2 gives 0.8. Mute overrides all of them.
    /// </summary>
    private float EffectiveVoiceVolume(int actor)
    {
        if (IsVoiceMuted(actor)) return 0f;
        return Mathf.Clamp(GetVoiceVolume(actor) * RecordSettings.VoiceMasterVolume * GameVoiceVolume() * RecordSettings.VoiceGain, 0f, 3f);
    }

    private void ApplyVoiceMix(ReplayAvatar avatar)
    {
        if (avatar == null || avatar.VoiceSource == null) return;
        avatar.VoiceSource.volume = EffectiveVoiceVolume(avatar.Actor);
        avatar.VoiceSource.spatialBlend = RecordSettings.VoiceSpatialEnabled ? 1f : 0f;
    }

    private void StopVoiceForActor(int actor)
    {
        // Setting CurrentSegment to -1 makes ApplyVoice treat the segment as not started, so after
        // unmuting the clip restarts at the right offset.
        if (_voicePlayback.TryGetValue(actor, out var playback)) playback.CurrentSegment = -1;
        ReplayAvatar avatar = FindAvatar(actor);
        if (avatar != null && avatar.VoiceSource != null) avatar.VoiceSource.Stop();
    }

    private void LogVoiceProbe()
    {
        try
        {
            var sb = new System.Text.StringBuilder();
            sb.Append($"[语音播放体检] 段数 {Data.Voice.Count}, 建 clip {_voiceClipsCreated}(失败 {_voiceClipFailures}), Play 调用 {_voicePlayCalls}, 无对应替身跳过 {_voiceSkippedNoAvatar}");
            var histo = new Dictionary<int, int>();
            for (int i = 0; i < Data.Voice.Count; i++)
            {
                int a = Data.Voice[i].Actor;
                histo.TryGetValue(a, out int c);
                histo[a] = c + 1;
            }
            sb.Append(" | 语音 actor(段数): ");
            int shown = 0;
            // The histogram is printed for at most 10 actors, in dictionary enumeration order.
            foreach (var kv in histo) { if (shown++ >= 10) break; sb.Append($"{kv.Key}={kv.Value} "); }
            sb.Append("| 替身 actor: ");
            for (int i = 0; i < _avatars.Count; i++)
                sb.Append($"{_avatars[i].Actor}({(_avatars[i].VoiceSource == null ? "无源" : "有源")}) ");
            Plugin.Log?.LogInfo(sb.ToString());

            Transform listener = Camera.main != null ? Camera.main.transform : null;
            for (int i = 0; i < _avatars.Count; i++)
            {
                AudioSource s = _avatars[i].VoiceSource;
                if (s == null) continue;
                float dist = listener != null ? Vector3.Distance(listener.position, s.transform.position) : -1f;
                Plugin.Log?.LogInfo($"[语音播放体检] 玩家 {_avatars[i].Actor}: clip={(s.clip == null ? "空" : s.clip.name)}({(s.clip == null ? 0f : s.clip.length):F1}s) 在播={s.isPlaying} 音量={s.volume:F2} " +
                    $"空间混合={s.spatialBlend:F2} 距听者={dist:F1}m(max={s.maxDistance:F0}) 源位置={s.transform.position:F1} 替身位置={_avatars[i].CurrentPosition:F1}");
            }
        }
        catch (Exception ex) { Plugin.Log?.LogWarning("[语音播放体检] 失败: " + ex.Message); }
    }

    /// <summary>
    /// Each stop caused by pause or by the global switch runs once, guarded by a flag that is
    /// cleared when playback resumes. After that, only segments starting up to 1 s past the
    /// playhead are scanned, starting from LowerBoundVoice(playhead − 1000).
    /// </summary>
    private void ApplyVoice()
    {
        if (Data == null) return;
        if (!Playing)
        {
            if (!_voicePauseStopApplied)
            {
                _voicePauseStopApplied = true;
                StopAllVoice();
            }
            return;
        }
        _voicePauseStopApplied = false;
        if (!RecordSettings.VoicePlaybackEnabled)
        {
            if (!_voiceGlobalStopApplied)
            {
                _voiceGlobalStopApplied = true;
                StopAllVoice();
            }
            return;
        }
        _voiceGlobalStopApplied = false;
        int start = (int)PlayheadMs - 1000;
        for (int i = LowerBoundVoice(start); i < Data.Voice.Count; i++)
        {
            VoiceSegment seg = Data.Voice[i];
            if (seg.StartMs > PlayheadMs + 1000f) break;
            if (!_voicePlayback.TryGetValue(seg.Actor, out VoicePlayback pb)) { pb = new VoicePlayback(); _voicePlayback[seg.Actor] = pb; }
            bool inside = PlayheadMs >= seg.StartMs && PlayheadMs <= seg.EndMs;

            ReplayAvatar av = FindAvatar(seg.Actor);
            if (av == null || av.VoiceSource == null)
            {
                // Segments from actors without an avatar source are played from a stand-alone
                // source. The skip counter grows on every frame such a segment is in the window
                // but not playing.
                if (inside && !IsVoiceMuted(seg.Actor)) PlayOrphanVoice(seg, i, pb);
                else _voiceSkippedNoAvatar++;
                continue;
            }

            if (IsVoiceMuted(seg.Actor))
            {
                if (pb.CurrentSegment == i)
                {
                    av.VoiceSource.Stop();
                    pb.CurrentSegment = -1;
                }
                continue;
            }

            if (inside)
            {
                // A segment starts only once. Later frames leave the running AudioSource alone, so
                // seeking inside a playing segment does not move the audio.
                if (pb.CurrentSegment != i)
                {
                    AudioClip clip = GetOrCreateClip(pb, i, seg);
                    if (clip == null) continue;
                    pb.CurrentSegment = i;
                    av.VoiceSource.clip = clip;
                    ApplyVoiceMix(av);
                    av.VoiceSource.pitch = Mathf.Clamp(Speed, 0.25f, 4f);
                    // The clip starts where the playhead is inside it. For a segment starting at
                    // 12000 ms with the playhead at 12500 ms, playback begins at 0.5 s. Pitch
                    // follows the replay speed within 0.25–4.
                    av.VoiceSource.time = Mathf.Clamp((PlayheadMs - seg.StartMs) / 1000f, 0f, clip.length);
                    _voicePlayCalls++;
                    av.VoiceSource.Play();
                }
            }
            else if (pb.CurrentSegment == i)
            {
                av.VoiceSource.Stop();
                pb.CurrentSegment = -1;
            }
        }
    }

    /// <summary>
    /// Binary search for the first segment with StartMs at or after timeMs, then one step back to
    /// include the segment that began just before. For StartMs values 0, 5000 and 9000 with timeMs
    /// 6000, it finds index 2 and returns 1. Data.Voice must be sorted by StartMs.
    /// </summary>
    private int LowerBoundVoice(int timeMs)
    {
        List<VoiceSegment> v = Data.Voice;
        int lo = 0, hi = v.Count;
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            if (v[mid].StartMs < timeMs) lo = mid + 1; else hi = mid;
        }
        return lo > 0 ? lo - 1 : 0;
    }

    private void PlayOrphanVoice(VoiceSegment segment, int index, VoicePlayback playback)
    {
        try
        {
            // One stand-alone source is created per actor and survives scene loads. Spatial blend
            // is set only here, so later changes to the spatial setting do not reach it.
            if (!_orphanVoiceSources.TryGetValue(segment.Actor, out AudioSource source) || source == null)
            {
                GameObject holder = new GameObject("Voice_orphan_" + segment.Actor);
                UnityEngine.Object.DontDestroyOnLoad(holder);
                source = holder.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.spatialBlend = RecordSettings.VoiceSpatialEnabled ? 1f : 0f;
                source.rolloffMode = AudioRolloffMode.Linear;
                source.minDistance = 2f;
                source.maxDistance = 80f;
                _orphanVoiceSources[segment.Actor] = source;
            }
            ActorTrack track = FindTrack(segment.Actor);
            // The source is moved to 1.5 units above the track's last sample on every call, not to
            // the sample at the current playhead.
            if (track != null && track.Count > 0)
                source.transform.position = track.Samples[track.Count - 1].Position + Vector3.up * 1.5f;
            source.volume = EffectiveVoiceVolume(segment.Actor);

            if (playback.CurrentSegment != index)
            {
                AudioClip clip = GetOrCreateClip(playback, index, segment);
                if (clip == null) return;
                playback.CurrentSegment = index;
                source.clip = clip;
                source.pitch = Mathf.Clamp(Speed, 0.25f, 4f);
                source.time = Mathf.Clamp((PlayheadMs - segment.StartMs) / 1000f, 0f, clip.length);
                source.Play();
                _voicePlayCalls++;
            }
        }
        catch { }
    }
}
