/*
 * Drives each replay frame: Update moves the playhead by unscaled time times the speed setting,
 * then runs avatar, game-time, voice, event, RPC, sync, inventory and world-object steps in a
 * fixed order, timing each group with Stopwatch. World objects are shown only inside their spawn
 * window, and are placed from interpolated item tracks or else from the avatar that holds them.
 * LateUpdate, FixedUpdate, the render-pipeline callbacks and the static probe methods write
 * timestamps into shared accumulators. Every 15 seconds Update turns those accumulators into a
 * frame-timing log line and then resets them. The same partial class also picks the camera's start
 * position, syncs the day-night clock from samples and builds the timeline marker list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

namespace PeakRecord;

public sealed partial class ReplayEngine : MonoBehaviour
{
    /// <summary>
    /// Update calls this after events, RPCs, syncs and inventories have been applied for the frame,
    /// so it sees whatever state those steps leave for the current playhead.
    /// </summary>
    private void UpdateWorldObjects()
    {
        // With no world objects, the native and world line steps are skipped as well, and
        // _worldTimer does not advance.
        if (_worldObjects.Count == 0)
        {
            return;
        }
        _worldTimer += Time.unscaledDeltaTime;
        // The playhead is cut to whole milliseconds, and all spawn, despawn and stored times are
        // compared as ints.
        int now = (int)PlayheadMs;
        DriveNativeLines(now);
        UpdateWorldLines(now);
        for (int i = 0; i < _worldObjects.Count; i++)
        {
            ReplayWorldObject obj = _worldObjects[i];
            if (obj.Go == null)
            {
                continue;
            }
            // ViewIdChecked is set before the lookup, so a throwing or missing PhotonView is tried
            // once per object and then left as 0.
            if (!obj.ViewIdChecked)
            {
                obj.ViewIdChecked = true;
                try
                {
                    PhotonView view = obj.Go.GetComponent<PhotonView>();
                    obj.ViewId = view != null ? view.ViewID : 0;
                }
                catch
                {
                    obj.ViewId = 0;
                }
            }
            // The window is half-open. With SpawnMs 1000 and DespawnMs 5000, the object shows for
            // now 1000 to 4999 and hides at 5000.
            bool visible = now >= obj.SpawnMs && now < obj.DespawnMs;
            // An object with a non-empty Guid listed in _storedItems hides from its stored time
            // onward, even inside its spawn window.
            if (visible && obj.Guid != Guid.Empty && _storedItems.TryGetValue(obj.Guid, out int storedAtMs) && now >= storedAtMs)
            {
                visible = false;
            }
            // SetActive is only called when the state differs, so objects already in the right
            // state are not toggled every frame.
            if (obj.Go.activeSelf != visible)
            {
                obj.Go.SetActive(visible);
            }
            if (!visible)
            {
                continue;
            }
            // _rendererFixed.Add returns true only the first time a slot is seen, so renderers are
            // force-enabled and logged once per slot, not every frame.
            if (TrySampleObject(obj, now, out WorldItemState state))
            {
                if (_rendererFixed.Add(obj.Slot))
                {
                    int enabledCount = EnableActiveRenderers(obj.Go);
                    Plugin.Log?.LogInfo(string.Format("回放物品可见性保底: {0} 开启渲染器 {1} 个, 槽位 {2}, 持有者 {3}。", obj.Go.name, enabledCount, obj.Slot, state.HolderActor));
                }
                SmoothDriveItem(obj, state, now);
            }
            else
            {
                // With no track sample, the object follows the avatar of its sampled holder. No
                // avatar lookup is made when the holder is negative.
                Vector3 position;
                sbyte holder = SampleHolderForObject(obj, now);
                ReplayAvatar avatar = holder >= 0 ? FindAvatar(holder) : null;
                if (avatar != null)
                {
                    Transform anchor = null;
                    try
                    {
                        // Bone key 17 is tried first, then carryPosRef. Exceptions in either
                        // lookup are swallowed so the next fallback still runs.
                        if (avatar.Bones != null && avatar.Bones.TryGetValue((byte)17, out Transform bone))
                        {
                            anchor = bone;
                        }
                    }
                    catch
                    {
                    }
                    if (anchor == null)
                    {
                        try
                        {
                            if (avatar.Character != null && avatar.Character.refs != null)
                            {
                                anchor = avatar.Character.refs.carryPosRef;
                            }
                        }
                        catch
                        {
                        }
                    }
                    // Rotation is copied only from a real anchor. The 1.05-unit offset above the
                    // avatar position keeps the previous rotation.
                    if (anchor != null)
                    {
                        position = anchor.position;
                        obj.Go.transform.rotation = anchor.rotation;
                    }
                    else
                    {
                        position = avatar.CurrentPosition + Vector3.up * 1.05f;
                    }
                }
                else
                {
                    // Without a holder avatar, the object is placed at the fixed obj.Position.
                    position = obj.Position;
                }
                obj.Go.transform.position = position;
            }
        }
        // Runs once per replay, after the playhead passes 2500 ms. It lists at most six objects,
        // skipping those with a null Go, and prints a DespawnMs of int.MaxValue as -1.
        if (!_loggedWorldDiag && now > 2500 && _worldObjects.Count > 0)
        {
            _loggedWorldDiag = true;
            int visibleCount = 0;
            for (int i = 0; i < _worldObjects.Count; i++)
            {
                if (_worldObjects[i].Go != null && _worldObjects[i].Go.activeSelf)
                {
                    visibleCount++;
                }
            }
            StringBuilder sb = new StringBuilder();
            sb.Append(string.Format("[回放诊断] 世界物体 {0} 个, 当前可见 {1} 个, 物品轨迹 {2} 条。", _worldObjects.Count, visibleCount, _itemTracks.Count));
            int listed = 0;
            for (int i = 0; i < _worldObjects.Count && listed < 6; i++)
            {
                ReplayWorldObject obj = _worldObjects[i];
                if (obj.Go == null)
                {
                    continue;
                }
                Renderer[] renderers = obj.Go.GetComponentsInChildren<Renderer>(true);
                int enabledCount = 0;
                for (int r = 0; r < renderers.Length; r++)
                {
                    if (renderers[r] != null && renderers[r].enabled)
                    {
                        enabledCount++;
                    }
                }
                sb.Append(string.Format(" [{0} 显示={1} 渲染器={2}/{3} 窗口={4}~{5} 位置={6:F1}]", obj.Go.name, obj.Go.activeSelf, enabledCount, renderers.Length, obj.SpawnMs, obj.DespawnMs == int.MaxValue ? -1 : obj.DespawnMs, obj.Go.transform.position));
                listed++;
            }
            Plugin.Log?.LogInfo(sb.ToString());
        }
    }

    /// <summary>
    /// Linear scan. A null array or an itemId of 0 always gives false, so 0 never matches.
    /// </summary>
    private static bool ContainsItem(ushort[] ids, ushort itemId)
    {
        if (ids == null || itemId == 0)
        {
            return false;
        }
        for (int i = 0; i < ids.Length; i++)
        {
            if (ids[i] == itemId)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns -1 when the slot has no usable track; otherwise it returns the holder as
    /// interpolated by TrySampleItem.
    /// </summary>
    private sbyte SampleHolder(int slot, int timeMs)
    {
        if (!TrySampleItem(slot, timeMs, out WorldItemState state))
        {
            return -1;
        }
        return state.HolderActor;
    }

    /// <summary>
    /// The track must be sorted by ascending Key. The walk starts at the first keyframe every call,
    /// so cost grows with track length. Before the first key, t clamps to 0 and the first keyframe
    /// is used. At or after the last key, the last keyframe is returned as is.
    /// </summary>
    private bool TrySampleItem(int slot, int timeMs, out WorldItemState state)
    {
        state = default(WorldItemState);
        if (slot < 0 || !_itemTracks.TryGetValue(slot, out List<KeyValuePair<int, WorldItemState>> track) || track.Count == 0)
        {
            return false;
        }
        // Example: keys 1000 and 2000 with timeMs 1500 give index 0, span 1000, t 0.5, a position
        // halfway between, and holder, slot and uses taken from the 2000 keyframe.
        int index = 0;
        while (index + 1 < track.Count && track[index + 1].Key <= timeMs)
        {
            index++;
        }
        WorldItemState from = track[index].Value;
        if (index + 1 >= track.Count)
        {
            state = from;
            return true;
        }
        WorldItemState to = track[index + 1].Value;
        // Two keyframes with the same time give span 0, and t is forced to 1, so the later
        // keyframe's values are used.
        int span = track[index + 1].Key - track[index].Key;
        float t = span <= 0 ? 1f : Mathf.Clamp01((float)(timeMs - track[index].Key) / span);
        state = from;
        state.Px = Mathf.Lerp(from.Px, to.Px, t);
        state.Py = Mathf.Lerp(from.Py, to.Py, t);
        state.Pz = Mathf.Lerp(from.Pz, to.Pz, t);
        // LerpAngle goes the short way round. Yaw from 350 to 10 at t 0.5 gives 0, not 180.
        state.Yaw = Mathf.LerpAngle(from.Yaw, to.Yaw, t);
        state.Pitch = Mathf.LerpAngle(from.Pitch, to.Pitch, t);
        state.Roll = Mathf.LerpAngle(from.Roll, to.Roll, t);
        // Holder, holder slot and use count are discrete, so they switch at the midpoint instead
        // of blending.
        state.HolderActor = t >= 0.5f ? to.HolderActor : from.HolderActor;
        state.HolderSlot = t >= 0.5f ? to.HolderSlot : from.HolderSlot;
        state.Uses = t >= 0.5f ? to.Uses : from.Uses;
        // Identity fields always come from the earlier keyframe.
        state.Slot = from.Slot;
        state.ItemId = from.ItemId;
        state.Guid = from.Guid;
        return true;
    }

    /// <summary>
    /// The first drive, or a target more than 2 units away (squared distance over 4), snaps the
    /// object and clears the velocity, so teleports and pickups don't glide. Other moves are
    /// smoothed. Exceptions are logged and not rethrown.
    /// </summary>
    private void SmoothDriveItem(ReplayWorldObject obj, WorldItemState state, int now)
    {
        try
        {
            Transform transform = obj.Go.transform;
            Vector3 target = state.Position;
            Quaternion targetRotation = state.Rotation;
            float distanceSq = (target - transform.position).sqrMagnitude;
            if (!obj.SmoothInit || distanceSq > 4f)
            {
                obj.SmoothInit = true;
                obj.SmoothVelocity = Vector3.zero;
                transform.position = target;
                transform.rotation = targetRotation;
                return;
            }
            // dt is clamped to 0.001–0.08 s so one long hitch cannot send SmoothDamp far past the
            // target.
            float dt = Mathf.Clamp(Time.unscaledDeltaTime, 0.001f, 0.08f);
            // Held items (HolderSlot >= 0) use the shorter smoothing time so they trail the hand
            // less.
            float smoothTime = state.HolderSlot >= 0 ? 0.035f : 0.07f;
            Vector3 position = Vector3.SmoothDamp(transform.position, target, ref obj.SmoothVelocity, smoothTime, 1000f, dt);
            transform.position = position;
            // Rotation is capped at 1440 degrees per second. At dt 0.016 that allows about 23
            // degrees this frame.
            transform.rotation = Quaternion.RotateTowards(transform.rotation, targetRotation, 1440f * dt);
        }
        catch (Exception ex)
        {
            LogReplayError("平滑驱动物品", ex);
        }
    }

    /// <summary>
    /// Shaders are tried in list order and the first one found is used. If none is found, the
    /// result is null, and callers must allow for that.
    /// </summary>
    private static Material CreateMaterial()
    {
        foreach (string shaderName in new string[] { "Universal Render Pipeline/Unlit", "Universal Render Pipeline/Lit", "Sprites/Default", "Unlit/Color", "Standard" })
        {
            Shader shader = Shader.Find(shaderName);
            if (shader != null)
            {
                return new Material(shader);
            }
        }
        return null;
    }

    /// <summary>
    /// The source is parented under the engine's own transform and marked as replay-owned. It is
    /// fully 3D or fully 2D depending on the spatial setting, with linear falloff from 2 to 80
    /// units. Any exception gives null.
    /// </summary>
    private AudioSource CreateVoiceSource(ReplayAvatar avatar)
    {
        try
        {
            GameObject go = new GameObject("Voice_" + avatar.Actor.ToString());
            MarkReplayOwned(go);
            go.transform.SetParent(transform, false);
            AudioSource source = go.AddComponent<AudioSource>();
            source.spatialBlend = RecordSettings.VoiceSpatialEnabled ? 1f : 0f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 2f;
            source.maxDistance = 80f;
            source.playOnAwake = false;
            source.volume = EffectiveVoiceVolume(avatar.Actor);
            return source;
        }
        catch
        {
            return null;
        }
    }

    private void AttachCamera(float startAtMs)
    {
        try
        {
            // Camera movement is disabled first so it cannot overwrite the position set here.
            MainCameraMovement movement = FindFirstObjectByType<MainCameraMovement>();
            if (movement != null)
            {
                movement.enabled = false;
            }
            Vector3 start = ResolveCameraStartPosition(startAtMs, out int actor, out float sampleMs, out string source);
            MainCamera mainCamera = MainCamera.instance;
            if (mainCamera != null)
            {
                Transform cameraTransform = mainCamera.transform;
                // The camera sits 6 up and 12 back along world Z and looks at the start point. A
                // start of (10,0,0) puts it at (10,6,-12).
                cameraTransform.position = start + new Vector3(0f, 6f, -12f);
                cameraTransform.rotation = Quaternion.LookRotation(start - cameraTransform.position);
            }
            SnapLocalStandInToCamera();
            string who = actor > 0 ? "玩家 " + actor.ToString() : "无可用替身";
            Plugin.Log?.LogInfo(string.Format("[相机] 起始机位: {0} @ {1:F1}s 位置={2:F1} (请求 {3:F1}s, {4})。", who, sampleMs / 1000f, start, startAtMs / 1000f, source));
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning("接管相机失败: " + ex.Message);
        }
    }

    /// <summary>
    /// Search order: first the master actor (from the roster, else 1, else actor 1 when the
    /// master's track is missing); then the other actors in ascending order, both at or after the
    /// requested time; then the first finite sample of any actor at any time; else the origin with
    /// actor 0. Exceptions also give the origin.
    /// </summary>
    private Vector3 ResolveCameraStartPosition(float atMs, out int actor, out float sampleMs, out string source)
    {
        actor = 0;
        sampleMs = atMs;
        source = "无可用采样, 退回原点";
        try
        {
            if (Data == null || Data.Tracks == null || Data.Tracks.Count == 0)
            {
                return Vector3.zero;
            }
            // The roster read is guarded on its own so a faulty roster still falls back to actor
            // 1.
            int masterActor = 1;
            try
            {
                if (Data.Roster != null && Data.Roster.MasterActor > 0)
                {
                    masterActor = Data.Roster.MasterActor;
                }
            }
            catch
            {
            }
            ActorTrack masterTrack = FindTrack(masterActor);
            if (masterTrack == null && masterActor != 1)
            {
                masterTrack = FindTrack(1);
                if (masterTrack != null)
                {
                    masterActor = masterTrack.Actor;
                }
            }
            Vector3 position;
            int pickedMs;
            if (masterTrack != null && TryPickCameraSample(masterTrack, atMs, out position, out pickedMs))
            {
                actor = masterTrack.Actor;
                sampleMs = pickedMs;
                source = "主机采样";
                return position;
            }
            // Sorting a copy keeps Data.Tracks untouched and makes the fallback choice independent
            // of the recorded order.
            List<ActorTrack> sorted = new List<ActorTrack>(Data.Tracks);
            sorted.Sort((a, b) => a.Actor.CompareTo(b.Actor));
            for (int i = 0; i < sorted.Count; i++)
            {
                ActorTrack track = sorted[i];
                if (track == null)
                {
                    continue;
                }
                if (masterTrack != null && track.Actor == masterTrack.Actor)
                {
                    continue;
                }
                if (TryPickCameraSample(track, atMs, out position, out pickedMs))
                {
                    actor = track.Actor;
                    sampleMs = pickedMs;
                    source = "首个非零替身采样";
                    return position;
                }
            }
            // This last pass includes the master track and accepts positions at the origin.
            for (int i = 0; i < sorted.Count; i++)
            {
                if (TryPickFirstFiniteSample(sorted[i], out position, out pickedMs))
                {
                    actor = sorted[i].Actor;
                    sampleMs = pickedMs;
                    source = "首个有限采样";
                    return position;
                }
            }
        }
        catch
        {
        }
        return Vector3.zero;
    }

    /// <summary>
    /// Negative times clamp to 0. If the sample at the index from FindSampleIndex is earlier than
    /// the requested time and is not the last, the scan starts one later. Non-finite positions, and
    /// those within 0.01 units of the origin (squared 0.0001), are skipped.
    /// </summary>
    private static bool TryPickCameraSample(ActorTrack track, float atMs, out Vector3 position, out int sampleMs)
    {
        position = Vector3.zero;
        sampleMs = 0;
        if (track == null || track.Count == 0)
        {
            return false;
        }
        int timeMs = Mathf.Max(0, (int)atMs);
        int start = FindSampleIndex(track, timeMs);
        if (start < track.Count - 1 && track.Samples[start].TimeMs < timeMs)
        {
            start++;
        }
        for (int i = start; i < track.Count; i++)
        {
            CharacterSample sample = track.Samples[i];
            Vector3 candidate = sample.Position;
            if (IsFinite(candidate) && candidate.sqrMagnitude > 0.0001f)
            {
                position = candidate;
                sampleMs = sample.TimeMs;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Unlike TryPickCameraSample, this ignores time and accepts a position at the origin as long
    /// as it is finite.
    /// </summary>
    private static bool TryPickFirstFiniteSample(ActorTrack track, out Vector3 position, out int sampleMs)
    {
        position = Vector3.zero;
        sampleMs = 0;
        if (track == null || track.Count == 0)
        {
            return false;
        }
        for (int i = 0; i < track.Count; i++)
        {
            CharacterSample sample = track.Samples[i];
            if (IsFinite(sample.Position))
            {
                position = sample.Position;
                sampleMs = sample.TimeMs;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The order of steps matters. The pause check and catch-up return before the profiling and
    /// playhead advance. The playhead moves before avatars, events and world objects sample it.
    /// </summary>
    private void Update()
    {
        if (!Active)
        {
            return;
        }
        if (Data == null)
        {
            return;
        }
        // The delta comes from the playhead, not real time, so it is 0 while paused, scales with
        // speed, and clamps to 0 after a backward seek.
        PlayheadDeltaSeconds = Mathf.Max(0f, (PlayheadMs - _lastPlayheadTickMs) / 1000f);
        _lastPlayheadTickMs = PlayheadMs;
        // While the native pause menu is open, the whole frame is skipped. Voice is stopped once
        // on entry, and ApplyPauseState runs once after the menu closes.
        if (ReplayView.IsNativePauseOpen)
        {
            if (!_nativePauseSeen)
            {
                _nativePauseSeen = true;
                try
                {
                    StopAllVoice();
                }
                catch
                {
                }
                Plugin.Log?.LogInfo("回放: 原生暂停菜单已打开 —— 播放头/事件/语音全部冻结。");
            }
            return;
        }
        if (_nativePauseSeen)
        {
            _nativePauseSeen = false;
            ApplyPauseState();
        }
        // During catch-up, CatchUpTick replaces the normal frame, including the playhead advance
        // and the profiling.
        if (_catchingUp)
        {
            CatchUpTick();
            return;
        }
        TryRestorePendingFreeCamPose();
        EnforceRecordedSegment();
        // The stamps left by the previous frame's FixedUpdate, LateUpdate and probes are turned
        // into time spent outside this method. Each one is counted only when it is set and in the
        // right order against frameStartTs.
        long frameStartTs = Stopwatch.GetTimestamp();
        if (_frameFixedCount > 0)
        {
            // Physics time is the span from the first to the last FixedUpdate stamp of the batch.
            // Resetting the count makes the next batch start a new span.
            _pfFixedPhase += Ms(_frameFirstFixedTs, _framePrevFixedTs);
            _frameFixedCount = 0;
        }
        if (_prevUpdateEndTs != 0L)
        {
            _pfOtherUpdate += Ms(_prevUpdateEndTs, frameStartTs);
        }
        if (_prevLateEndTs != 0L)
        {
            _pfPostLate += Ms(_prevLateEndTs, frameStartTs);
        }
        if (_probeLatePhaseEndTs != 0L && _probeLatePhaseEndTs <= frameStartTs)
        {
            _pfPostLatePhase += Ms(_probeLatePhaseEndTs, frameStartTs);
        }
        if (_probeLatePhaseEndTs != 0L && _prevLateEndTs != 0L && _probeLatePhaseEndTs >= _prevLateEndTs)
        {
            _pfOtherLate += Ms(_prevLateEndTs, _probeLatePhaseEndTs);
        }
        if (_probeUpdatePhaseStartTs != 0L && _probeUpdatePhaseStartTs <= frameStartTs)
        {
            _pfPreOursScripts += Ms(_probeUpdatePhaseStartTs, frameStartTs);
        }
        // Speed is reread every frame, so changing the setting takes effect at once.
        Speed = RecordSettings.ReplaySpeedValue;
        if (Playing)
        {
            // _netEventsCaughtUp is set later in this method, so a lagging PumpNetEvents holds the
            // playhead on the next frame, and those frames are counted.
            if (_netEventsCaughtUp)
            {
                PlayheadMs += Time.unscaledDeltaTime * 1000f * Speed;
            }
            else
            {
                _netLagFrames++;
            }
            // Reaching the end clamps the playhead to DurationMs, stops playback and sets Ended.
            // The toast is guarded by _endToastShown so it appears once.
            if (PlayheadMs >= DurationMs)
            {
                PlayheadMs = DurationMs;
                Playing = false;
                Ended = true;
                ApplyPauseState();
                StatusText = "回放已结束";
                if (!_endToastShown)
                {
                    _endToastShown = true;
                    ReplayCameraController.PushToast("回放已结束");
                }
                Plugin.Log?.LogInfo("回放已到结尾, 场景时间同步暂停。");
            }
        }
        long avatarsStartTs = Stopwatch.GetTimestamp();
        ApplyAvatars();
        UpdateAvatarVisibility();
        long avatarsEndTs = Stopwatch.GetTimestamp();
        ApplyGameTime();
        ApplyVoice();
        DispatchEvents();
        _netEventsCaughtUp = PumpNetEvents();
        long eventsEndTs = Stopwatch.GetTimestamp();
        ReplayRpcs();
        ReplaySyncs();
        // Inventories are applied here only when the event stream is off.
        if (!UseEventStream)
        {
            ApplyInventories((int)PlayheadMs);
        }
        UpdateWorldObjects();
        KeepLocalStandInParked();
        FixHeldItems();
        UpdatePingMarkers();
        long worldEndTs = Stopwatch.GetTimestamp();
        _pfAvatars += Ms(avatarsStartTs, avatarsEndTs);
        _pfEvents += Ms(avatarsEndTs, eventsEndTs);
        _pfWorld += Ms(eventsEndTs, worldEndTs);
        _prevUpdateEndTs = Stopwatch.GetTimestamp();
        _pfFrames++;
        _pfReal += Time.unscaledDeltaTime;
        _pfTimer += Time.unscaledDeltaTime;
        float frameMs = Time.unscaledDeltaTime * 1000f;
        if (frameMs > _pfWorstFrameMs)
        {
            _pfWorstFrameMs = frameMs;
        }
        // The timing report fires every 15 s of unscaled time. The voice probe first fires at 20
        // s, then every 60 s.
        float reportInterval = 15f;
        _voiceProbeTimer += Time.unscaledDeltaTime;
        if (_voiceProbeTimer >= (_voiceProbeStartup ? 20f : 60f))
        {
            _voiceProbeTimer = 0f;
            _voiceProbeStartup = false;
            LogVoiceProbe();
        }
        if (_pfTimer >= reportInterval)
        {
            _pfTimer = 0f;
            float currentFrameMs = Time.unscaledDeltaTime * 1000f;
            // frames is at least 1 so the averages never divide by zero. Example: 15 s over 450
            // frames gives avgFrameMs 33.3, which takes the slow-frame branch.
            int frames = Mathf.Max(1, _pfFrames);
            double oursMs = (_pfAvatars + _pfEvents + _pfWorld) / frames;
            double physicsMs = _pfFixedPhase / frames;
            double renderMs = _pfRenderFrames > 0 ? _pfRender / _pfRenderFrames : 0d;
            double avgFrameMs = _pfReal * 1000d / frames;
            string sweepReport = PerfSweep.ReportAndReset(_pfFrames);
            // The detailed breakdown is logged only when the average is at least 33 ms or one
            // frame took 50 ms or more. Otherwise a short status line is logged.
            if (avgFrameMs >= 33d || _pfWorstFrameMs >= 50f)
            {
                string tag = "[帧体检·掉帧]";
                // The speed figure is playhead advance divided by real time once _pfReal exceeds
                // SlowFrameSec; below that it shows 1.
                Plugin.Log?.LogInfo(string.Format("{0} 回放 {1:F1}s 样本 {2} 帧 最长单帧 {3:F0}ms | 角色 {4:F2}ms | 事件注入(含语音/游戏时间) {5:F2}ms | 世界+其它 {6:F2}ms | 本帧 {7:F1}ms 平均 {8:F0}ms(≈{9:F1}fps) | 播放速度={10:F2}x | 事件投递={11}/{12}ms | 未追平帧={13} | 替身={14} 语音段={15}", tag, PlayheadMs / 1000f, _pfFrames, _pfWorstFrameMs, _pfAvatars / frames, _pfEvents / frames, _pfWorld / frames, currentFrameMs, avgFrameMs, avgFrameMs > 0.5 ? 1000d / avgFrameMs : 0d, _pfReal > SlowFrameSec ? (PlayheadMs - _pfLastMs) / 1000f / _pfReal : 1f, NetReplay.EventInjected - _pfLastInjected, (int)(_pfReal * 1000f), _netLagFrames, _avatars.Count, Data.Voice.Count));
                double preScriptsMs = _pfPreOursScripts / frames;
                double otherLateMs = _pfOtherLate / frames;
                double postLatePhaseMs = _pfPostLatePhase / frames;
                double onGuiMs = _probeOnGuiCalls > 0 ? _probeOnGuiMs / _probeOnGuiCalls : -1d;
                // The present figure is not measured. It is what remains of the post-late phase
                // after subtracting the other measured parts.
                double presentMs = postLatePhaseMs - preScriptsMs - onGuiMs - renderMs - physicsMs;
                Plugin.Log?.LogInfo(string.Format("{0}·帧内拆分 平均一帧 {1:F0}ms = 之前的其它脚本 {2:F1} + 我们 {3:F1} + 我们之后的其它脚本 {4:F1} + 其它LateUpdate {5:F1} + 帧后段 {6:F1} | 帧后段里的账: 其中'之前的其它脚本' {7:F1} + OnGUI {8:F1}ms({9}次/{10}帧) + 渲染管线 {11:F1}ms(主线程) + 物理 {12:F1}ms({13:F1}步/帧) + **呈现(GPU等待等) {14:F1}ms** | 投递预算 {15:F0}ms | 活跃物品 {16} | 时间流速 {17:F3}/{18:F3} | 焦点={19} 目标帧率={20} vSync={21} 画质档={22}", tag, avgFrameMs, preScriptsMs, oursMs, _pfAfterOurs / frames, otherLateMs, postLatePhaseMs, preScriptsMs, onGuiMs < 0d ? -1d : onGuiMs, _probeOnGuiCalls, _pfFrames, renderMs, physicsMs, (float)_pfFixedSteps / frames, presentMs, PumpBudgetMs, ActiveItemCount(), Time.deltaTime, Time.unscaledDeltaTime, Application.isFocused, Application.targetFrameRate, QualitySettings.vSyncCount, QualitySettings.GetQualityLevel()));
                string probeReport = PerfProbe.ReportAndReset(_pfReal, _pfFrames);
                if (!string.IsNullOrEmpty(probeReport))
                {
                    Plugin.Log?.LogInfo(probeReport);
                }
                if (!string.IsNullOrEmpty(sweepReport))
                {
                    Plugin.Log?.LogInfo(sweepReport);
                }
            }
            else
            {
                Plugin.Log?.LogInfo(string.Format("[回放状态] {0:F0}s/{1:F0}s 平均帧 {2:F0}ms(≈{3:F0}fps) 播放速度={4:F2}x 投递={5:F0}/s 未追平帧={6} | 我们 {7:F1}ms 物理 {8:F1}ms 渲染管线 {9:F1}ms", PlayheadMs / 1000f, DurationMs / 1000f, avgFrameMs, avgFrameMs > 0.5 ? 1000d / avgFrameMs : 0d, _pfReal > SlowFrameSec ? (PlayheadMs - _pfLastMs) / 1000f / _pfReal : 1f, (NetReplay.EventInjected - _pfLastInjected) / Mathf.Max(1f, _pfReal), _netLagFrames, oursMs, physicsMs, renderMs));
            }
            // Every accumulator is cleared, and the playhead and injected-event baselines are
            // taken, so the next report covers only its own 15 s.
            _pfAvatars = 0d;
            _pfEvents = 0d;
            _pfWorld = 0d;
            _pfOtherUpdate = 0d;
            _pfPostLate = 0d;
            _pfFixedPhase = 0d;
            _pfFixedSteps = 0;
            _pfAfterOurs = 0d;
            _pfPreOursScripts = 0d;
            _pfOtherLate = 0d;
            _pfPostLatePhase = 0d;
            _probeOnGuiMs = 0d;
            _probeOnGuiCalls = 0;
            _pfRender = 0d;
            _pfRenderFrames = 0;
            _pfFrames = 0;
            _pfWorstFrameMs = 0f;
            _pfLastMs = PlayheadMs;
            _pfLastInjected = NetReplay.EventInjected;
            _pfReal = 0f;
            _netLagFrames = 0;
        }
        _diagTimer += Time.unscaledDeltaTime;
    }

    /// <summary>
    /// The gap between the end of Update and this LateUpdate goes into _pfAfterOurs. The stamp
    /// taken here is read by the next Update.
    /// </summary>
    private void LateUpdate()
    {
        if (!Active || Data == null)
        {
            return;
        }
        long now = Stopwatch.GetTimestamp();
        if (_prevUpdateEndTs != 0L)
        {
            _pfAfterOurs += Ms(_prevUpdateEndTs, now);
        }
        _prevLateEndTs = now;
    }

    /// <summary>
    /// Counts physics steps and keeps the first and latest stamp of the current batch. Update reads
    /// them and resets _frameFixedCount to 0.
    /// </summary>
    private void FixedUpdate()
    {
        if (!Active || Data == null)
        {
            return;
        }
        long now = Stopwatch.GetTimestamp();
        _pfFixedSteps++;
        if (_frameFixedCount == 0)
        {
            _frameFirstFixedTs = now;
        }
        _framePrevFixedTs = now;
        _frameFixedCount++;
    }

    /// <summary>
    /// Returns -1 when the list is null or reading it throws, so the log can tell "unknown" from
    /// zero.
    /// </summary>
    private static int ActiveItemCount()
    {
        try
        {
            List<Item> items = Item.ALL_ACTIVE_ITEMS;
            return items == null ? -1 : items.Count;
        }
        catch
        {
            return -1;
        }
    }

    private void TuneFixedStep()
    {
    }

    public static void EnsureTimeSettingsRestored()
    {
    }

    /// <summary>
    /// The static flag makes the subscription happen once. It is set only after both handlers are
    /// added.
    /// </summary>
    private static void HookRenderProbe()
    {
        if (_renderHooked)
        {
            return;
        }
        try
        {
            RenderPipelineManager.beginFrameRendering += OnBeginFrameRendering;
            RenderPipelineManager.endFrameRendering += OnEndFrameRendering;
            _renderHooked = true;
            Plugin.Log?.LogInfo("回放帧体检: 渲染探针已挂上(URP RenderPipelineManager)。");
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning("渲染探针挂载失败: " + ex.Message);
        }
    }

    private static void OnBeginFrameRendering(ScriptableRenderContext context, Camera[] cameras)
    {
        _renderBeginTs = Stopwatch.GetTimestamp();
    }

    /// <summary>
    /// A stray end with no begin is ignored. Clearing the stamp stops one begin from being counted
    /// twice.
    /// </summary>
    private static void OnEndFrameRendering(ScriptableRenderContext context, Camera[] cameras)
    {
        if (_renderBeginTs != 0L)
        {
            _pfRender += Ms(_renderBeginTs, Stopwatch.GetTimestamp());
            _pfRenderFrames++;
            _renderBeginTs = 0L;
        }
    }

    public static void ProbeUpdatePhaseStart()
    {
        // Update uses this stamp only when it is set and not later than its own start.
        _probeUpdatePhaseStartTs = Stopwatch.GetTimestamp();
    }

    public static void ProbeLatePhaseEnd()
    {
        _probeLatePhaseEndTs = Stopwatch.GetTimestamp();
    }

    /// <summary>
    /// The sum and the call count are cleared together at each report, giving a per-call average.
    /// </summary>
    public static void AddOnGuiMs(double ms)
    {
        _probeOnGuiMs += ms;
        _probeOnGuiCalls++;
    }

    /// <summary>
    /// Each probe component is added only when missing, so repeated calls don't stack duplicates.
    /// </summary>
    private void EnsureFrameProbes()
    {
        try
        {
            if (gameObject.GetComponent<ReplayFrameProbeEarly>() == null)
            {
                gameObject.AddComponent<ReplayFrameProbeEarly>();
            }
            if (gameObject.GetComponent<ReplayFrameProbeLate>() == null)
            {
                gameObject.AddComponent<ReplayFrameProbeLate>();
            }
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning("帧相位探针挂载失败: " + ex.Message);
        }
    }

    /// <summary>
    /// The budget is half the last frame, clamped to 8–400 ms. A 16.7 ms frame gives 8.35, a 5 ms
    /// frame gives 8, and a 1 s hitch gives 400. CatchUpSliceMs is used if the read throws.
    /// </summary>
    private double PumpBudgetMs
    {
        get
        {
            try
            {
                return Mathf.Clamp(Time.unscaledDeltaTime * 1000f * 0.5f, 8f, 400f);
            }
            catch
            {
                return CatchUpSliceMs;
            }
        }
    }

    /// <summary>
    /// Converts a tick difference to milliseconds. With Frequency 10,000,000, a difference of
    /// 50,000 ticks gives 5 ms.
    /// </summary>
    private static double Ms(long from, long to)
    {
        return (to - from) * 1000d / Stopwatch.Frequency;
    }

    /// <summary>
    /// Brute-force byte search. Each token char is cast to one byte, so it is meant for single-byte
    /// ASCII tokens. Null, empty or over-long input gives false.
    /// </summary>
    private static bool ContentContainsAscii(byte[] content, string token)
    {
        if (content == null || token == null || token.Length == 0 || content.Length < token.Length)
        {
            return false;
        }
        for (int start = 0; start <= content.Length - token.Length; start++)
        {
            int matched = 0;
            while (matched < token.Length && content[start + matched] == (byte)token[matched])
            {
                matched++;
            }
            if (matched == token.Length)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Counts only the leading run of events at time 0 or below, stopping at the first later one,
    /// so NetEvents must be sorted by time and not null.
    /// </summary>
    private int CountZeroTimeEvents()
    {
        List<NetEventRecord> events = Data.NetEvents;
        int count = 0;
        while (count < events.Count && events[count].TimeMs <= 0)
        {
            count++;
        }
        return count;
    }

    /// <summary>
    /// Applies at most every 0.2 s, reading the first avatar's track at the playhead. Decoded times
    /// of 0.01 or less and changes under 0.005 are skipped. The scene's original time and day are
    /// saved once, before the first write. Errors are swallowed.
    /// </summary>
    private void ApplyGameTime()
    {
        _timeApplyTimer += Time.unscaledDeltaTime;
        if (_timeApplyTimer < 0.2f)
        {
            return;
        }
        _timeApplyTimer = 0f;
        try
        {
            DayNightManager dayNight = DayNightManager.instance;
            if (dayNight == null || _avatars.Count == 0)
            {
                return;
            }
            ActorTrack track = FindTrack(_avatars[0].Actor);
            if (track == null || track.Count == 0)
            {
                return;
            }
            int index = FindSampleIndex(track, (int)PlayheadMs);
            CharacterSample sample = track.Samples[index];
            float timeOfDay = HalfUtil.Decode(sample.DayTime);
            if (timeOfDay <= 0.01f)
            {
                return;
            }
            if (Mathf.Abs(_lastAppliedTime - timeOfDay) < 0.005f)
            {
                return;
            }
            if (!_gameTimeCaptured)
            {
                _gameTimeCaptured = true;
                _dayNightOriginalTime = dayNight.timeOfDay;
                _dayNightOriginalDay = dayNight.dayCount;
            }
            _lastAppliedTime = timeOfDay;
            // A day count of 0 in the sample leaves the scene's day unchanged.
            if (sample.DayCount > 0)
            {
                dayNight.dayCount = sample.DayCount;
            }
            dayNight.setTimeOfDay(timeOfDay);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Collects campfire events, with Value as the segment, and user markers, skipping those that
    /// IsLegacyAutoMarker matches. Negative times clamp to 0. The list is sorted, then trimmed to
    /// MaxTimelineMarkers, keeping the earliest. Any exception gives an empty list.
    /// </summary>
    public List<TimelineMarkerInfo> GetTimelineMarkers()
    {
        List<TimelineMarkerInfo> markers = new List<TimelineMarkerInfo>();
        try
        {
            if (Data == null || Data.Events == null)
            {
                return markers;
            }
            for (int i = 0; i < Data.Events.Count; i++)
            {
                RecordEvent ev = Data.Events[i];
                if (ev == null)
                {
                    continue;
                }
                if (ev.Type == RecordEventType.CampfireLit)
                {
                    int segment = ev.Value;
                    markers.Add(new TimelineMarkerInfo
                    {
                        TimeMs = Mathf.Max(0, ev.TimeMs),
                        IsCampfire = true,
                        Segment = segment,
                        Label = segment > 0 ? "篝火点燃 区域 " + segment.ToString() : "篝火点燃"
                    });
                }
                else if (ev.Type == RecordEventType.Marker && !IsLegacyAutoMarker(ev.Text))
                {
                    markers.Add(new TimelineMarkerInfo
                    {
                        TimeMs = Mathf.Max(0, ev.TimeMs),
                        IsCampfire = false,
                        Segment = -1,
                        Label = string.IsNullOrEmpty(ev.Text) ? "标记" : ev.Text
                    });
                }
            }
            markers.Sort((a, b) => a.TimeMs.CompareTo(b.TimeMs));
            if (markers.Count > MaxTimelineMarkers)
            {
                markers.RemoveRange(MaxTimelineMarkers, markers.Count - MaxTimelineMarkers);
            }
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning("读取时间轴标记失败: " + ex.Message);
            markers.Clear();
        }
        return markers;
    }

    /// <summary>
    /// Ordinal substring test against two fixed texts. A null or empty text is never treated as
    /// legacy.
    /// </summary>
    private static bool IsLegacyAutoMarker(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }
        return text.IndexOf("宝石", StringComparison.Ordinal) >= 0 || text.IndexOf("领队", StringComparison.Ordinal) >= 0;
    }
}
