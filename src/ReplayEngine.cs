/*
 * Runs the lifetime of the single replay engine: it starts a replay, prepares the scene for it,
 * and tears it down again. StartFromMenu normalizes the recording's roster and hands it to a
 * DontDestroyOnLoad loader, which later calls Begin. Begin resets the playhead and event cursors,
 * decides whether a silent catch-up to the start time is needed, stops any live recording,
 * captures the original scene state and then builds the replay actors and view. StopReplay,
 * CleanupAll and OnDestroy undo this in reverse: they restore captured scene state, remove replay
 * characters from the game's player registry and return the loading, time-scale and network state
 * to normal. Static flags such as _restartInProgress and the pending restore values carry state
 * from an engine being torn down to the one replacing it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace PeakRecord
{
    public sealed partial class ReplayEngine : MonoBehaviour
    {
        /// <summary>
        /// Playhead position at the previous tick. Begin seeds it with the start time, at the same
        /// moment it sets PlayheadMs, so the first delta after a start or a restart begins from
        /// zero.
        /// </summary>
        private float _lastPlayheadTickMs;
        private int _lastEventIndex;
        private Character _viewerCharacter;
        /// <summary>
        /// Whether the spectator UI object was active before the replay. CaptureOriginalState
        /// records it and RestoreSceneChanges writes it back only when the current state differs.
        /// </summary>
        private bool _spectatingWasActive;
        /// <summary>
        /// Together with a non-negative _dayNightOriginalTime, this gates the day/night restore in
        /// RestoreSceneChanges. Without a capture, the game's time of day is left as it is.
        /// </summary>
        private bool _gameTimeCaptured;
        private Character _localStandIn;
        private bool _localStandInOwned;
        private Vector3 _localStandInOriginalPosition;
        private Quaternion _localStandInOriginalRotation;
        private bool _localStandInOriginalCaptured;
        private bool _standInHidden;
        private bool _extraLocalGuardLogged;
        private float _nextStandInClear;
        private bool _standInWarnedNonFinite;
        private const float StandInSanitySqr = 1e10f;
        private string _lastHazardText;
        private static Material _trailMaterial;
        private const bool MergeByGuid = true;
        private const bool HideFarFromPath = false;
        private const bool TruncateOnTeleport = false;
        private int _lastSyncIndex;
        private int _lastNetEventIndex;
        private bool _catchingUp;
        /// <summary>
        /// Static so that it survives from the old engine to the new one during a restart. While it
        /// is set, the old engine's OnDestroy skips teardown, CleanupAll leaves online mode alone,
        /// and StartFromMenu and Begin keep the seek UI and free-cam state. Begin clears it once
        /// NetReplay.EnsureRoom has run, and AbortRestartForExit clears it on exit.
        /// </summary>
        private static bool _restartInProgress;
        private float _catchUpTargetMs;
        private int _catchUpFrames;
        /// <summary>
        /// Catch-up budget values. Begin's log line reports them as the events per frame, the
        /// milliseconds per slice, the idle frames between batches and the longest wait in frames
        /// for a deferred retry.
        /// </summary>
        private const int CatchUpEventsPerFrame = 3000;
        private const double CatchUpSliceMs = 10d;
        private const int CatchUpBatchCooldownFrames = 2;
        private const int CatchUpSyncTailMs = 5000;
        private const int CatchUpSyncSampleEvery = 10;
        private const int CatchUpSettleFrames = 30;
        private const int CatchUpRetryWaitFrames = 120;
        private const float CatchUpTimeoutSeconds = 45f;
        private const double CatchUpMsPerEventFull = 0.35;
        private const float CatchUpTimeoutMinSeconds = 30f;
        private const float CatchUpTimeoutMaxSeconds = 600f;
        /// <summary>
        /// A fresh start beyond this many milliseconds counts as mid-game. For example, startAtMs
        /// 1500 sets midGameStart, which turns on the free-cam clamp and catch-up retries. At
        /// startAtMs 800 the engine still catches up, because that is above 100 ms, but without
        /// either feature.
        /// </summary>
        private const float MidGameStartThresholdMs = 1000f;
        private bool _catchUpRetryEnabled;
        private bool _catchUpClampFreeCam;
        private bool _catchUpTimedOut;
        private float _catchUpTimeoutSeconds;
        private float _catchUpStartedAt;
        private int _catchUpCooldownFrames;
        private int _catchUpInjected;
        private int _catchUpDeferred;
        private int _catchUpFailed;
        private int _catchUpSkipped;
        private float _nextSegmentEnforceAt;
        private float _lastMapSegmentChangedAt;
        /// <summary>
        /// A clamp request carried across a restart. Begin copies it into _catchUpClampFreeCam when
        /// restarting and then clears it, so it applies only once.
        /// </summary>
        private static bool _pendingFreeCamClampAfterCatchUp;
        private bool _pauseAfterCatchUp;
        /// <summary>
        /// A one-shot play/pause restore. Begin reads _restorePlaying only while this flag is set,
        /// clears the flag, and otherwise starts in the playing state.
        /// </summary>
        private static bool _restorePlayState;
        private static bool _restorePlaying;
        private static bool _hasPendingRestoreFreeCamPose;
        private static ReplayView.FreeCamPose _pendingRestoreFreeCamPose;
        private const int MaxTimelineMarkers = 2000;
        private const float SeekDoneWindowSeconds = 1.2f;
        private const float FreeCamHostClampRadius = 30f;
        /// <summary>
        /// The seek UI state is static, so a seek started before a restart stays visible across the
        /// engine swap.
        /// </summary>
        private static bool _seekUiInProgress;
        private static float _seekUiProgress;
        private static float _seekUiDoneUntil;
        private static bool _freeCamClampLogged;
        private bool _endToastShown;
        private bool _nativePauseSeen;
        private int _syncEventCount;
        private static bool _nativeAppearance;
        private int _skippedNetEvents;
        private int _dedupedNetEvents;
        private int _syncAppliedCount;
        private int _syncAvatarSkipped;
        private int _syncNoView;
        private bool _loggedSyncSkipAvatar;
        private int _lastRpcIndex;
        private int _rpcReplayed;
        private int _rpcSkipped;
        private int _rpcAvatarSkipped;
        private float _worldTimer;
        private float _diagTimer;
        private int _diagCount;
        private bool _worldLoadDumped;
        private bool _loggedWorldDiag;
        private const float SlowFrameSec = 0.1f;
        private const float FastFrameSec = 0.06f;
        private static bool _renderHooked;
        private static long _renderBeginTs;
        private static double _pfRender;
        private static int _pfRenderFrames;
        private double _pfAfterOurs;
        private double _pfPreOursScripts;
        private double _pfOtherLate;
        private double _pfPostLatePhase;
        private static long _probeUpdatePhaseStartTs;
        private static long _probeLatePhaseEndTs;
        private static double _probeOnGuiMs;
        private static int _probeOnGuiCalls;
        private double _pfAvatars;
        private double _pfEvents;
        private double _pfWorld;
        private int _pfFrames;
        private float _pfTimer;
        private float _pfWorstFrameMs;
        private int _netLagFrames;
        private float _pfReal;
        private float _pfLastMs;
        private int _pfLastInjected;
        private double _pfOtherUpdate;
        private double _pfPostLate;
        private double _pfFixedPhase;
        private int _pfFixedSteps;
        private long _prevUpdateEndTs;
        private long _prevLateEndTs;
        private long _frameFirstFixedTs;
        private long _framePrevFixedTs;
        private int _frameFixedCount;
        private float _timeApplyTimer;
        private float _mismatchTargetMs;
        private const int BeachSegmentIndex = 0;
        private const int LegacyBeachCampfireWindowMs = 60000;
        private const float HoldSnapDistance = 0.6f;
        private const float HoldSnapDelay = 0.35f;
        private const int SeekEdgeGuardMs = 30000;
        private const int SeekCampfireGuardMs = 30000;
        private const int MaxSeekSegmentIndex = 31;
        private const int ObservationKeepFirst = 3;
        private bool ViewSamplingActive;
        private bool _catchUpHidden;
        private static FieldInfo _syncerRemoteField;
        private static MethodInfo _optionableSome;
        private const int MaxTrailPoints = 1500;
        private const float PingLifetime = 2.5f;
        private int _segmentRestoreLogged;
        private int _luggageEventLogged;
        private int _luggageFallbackLogged;
        private float _voiceProbeTimer;
        private int _voiceClipsCreated;
        private int _voiceClipFailures;
        private int _voicePlayCalls;
        private int _voiceSkippedNoAvatar;
        private bool _voiceGlobalStopApplied;
        private bool _voicePauseStopApplied;

        public static ReplayEngine Instance { get; private set; }

        public RecordData Data { get; private set; }
        public bool Active { get; private set; }
        public bool Playing { get; private set; }
        public float PlayheadMs { get; private set; }
        public float PlayheadDeltaSeconds { get; private set; }
        public bool SeekInProgress
        {
            // A seek counts as in progress while catch-up runs, while the UI reports a jump, and
            // for the short window after completion that ends at _seekUiDoneUntil.
            get { return _catchingUp || _seekUiInProgress || Time.unscaledTime < _seekUiDoneUntil; }
        }
        public float SeekProgress01
        {
            // During the completion window, progress is forced to 1 so the bar reads full,
            // whatever _seekUiProgress last held.
            get { return Time.unscaledTime < _seekUiDoneUntil ? 1f : _seekUiProgress; }
        }
        public string SeekStatusText { get { return _seekUiStatus; } }
        public bool Ended { get; private set; }
        public IReadOnlyList<ReplayAvatar> Avatars { get { return _avatars; } }

        /// <summary>返回名册里本地录制者对应的回放角色; 找不到时为 null。</summary>
        public Character GetRecordedLocalCharacter()
        {
            // Any failure while looking up the avatar is swallowed, and the method then returns
            // null, the same as when no avatar is found.
            try
            {
                if (Data != null && Data.Roster != null)
                {
                    int localActor = Data.Roster.LocalActor;
                    // Actor numbers of 0 or less mean that no local actor is known, so no lookup
                    // is attempted.
                    if (localActor > 0)
                    {
                        ReplayAvatar avatar = FindAvatar(localActor);
                        if (avatar != null && avatar.Character != null)
                            return avatar.Character;
                    }
                }
            }
            catch { }
            return null;
        }

        public int DurationMs
        {
            // The result is clamped to at least 1 when data exists, so a recording with DurationMs
            // 0 reports 1. It is 0 only when no data is loaded.
            get { return Data == null ? 0 : Mathf.Max(1, Data.DurationMs); }
        }

        /// <summary>
        /// The newest engine wins. The previous instance is stopped and its GameObject is queued
        /// for destruction. Instance is reassigned right away, so when the old engine's deferred
        /// OnDestroy runs it finds another engine in place and keeps the shared network state.
        /// </summary>
        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                try
                {
                    Instance.StopReplay();
                    UnityEngine.Object.Destroy(Instance.gameObject);
                }
                catch {}
            }
            Instance = this;
        }

        internal static void AbortRestartForExit()
        {
            _restartInProgress = false;
        }

        /// <summary>
        /// Full teardown used on exit. RestoreLoadingState is idempotent, and it runs both before
        /// and after the teardown steps so that the final loading and queue state is the normal
        /// one. Instance is nulled before Unity runs the deferred OnDestroy, so that callback takes
        /// its own full-cleanup path unless a restart is in progress.
        /// </summary>
        public static void CleanupAll(bool keepView = false)
        {
            RestoreLoadingState();
            CloseNativePauseMenu();
            try { ReplayView.Destroy(keepView); } catch {}
            try { if (Instance != null) Instance.StopReplay(keepView); } catch {}
            // During a restart the online-mode switch is left for the new replay to take over.
            try { if (!_restartInProgress) NetReplay.RestoreOnlineMode(); } catch {}
            RestoreLoadingState();
            try { if (Instance != null) UnityEngine.Object.Destroy(Instance.gameObject); } catch {}
            Instance = null;
            try { Time.timeScale = 1f; } catch {}
        }

        /// <summary>把加载/联机状态拨回正常值: 关掉当前加载遮罩、loading=false、Photon 消息队列=true。
        /// 幂等, 可重复调用。</summary>
        internal static void RestoreLoadingState()
        {
            // The defaults mean "not loading, queue running", so if reading the live values fails,
            // the summary log line below is not written.
            bool wasLoading = false;
            bool queueWasRunning = true;
            try
            {
                wasLoading = LoadingScreenHandler.loading;
                queueWasRunning = PhotonNetwork.IsMessageQueueRunning;
            }
            catch { }
            try { LoadingScreenHandler.KillCurrentLoadingScreen(); } catch { }
            try
            {
                LoadingScreenHandler.loading = false;
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("[加载状态复原] 复位 loading 失败: " + e.Message);
            }
            try
            {
                PhotonNetwork.IsMessageQueueRunning = true;
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("[加载状态复原] 恢复 Photon 消息队列失败: " + e.Message);
            }
            // The log is written only when a value actually changed, so repeated calls stay
            // silent.
            if (wasLoading || !queueWasRunning)
                Plugin.Log?.LogInfo(string.Format(
                    "[加载状态复原] loading={0}→false, Photon 消息队列={1}→true。",
                    wasLoading, queueWasRunning));
        }

        /// <summary>回放退出/重开时把残留的原版暂停菜单关掉。</summary>
        private static void CloseNativePauseMenu()
        {
            try
            {
                GUIManager gui = GUIManager.instance;
                // Nothing is done unless the pause menu exists and is currently shown.
                if (gui == null || gui.pauseMenu == null || !gui.pauseMenu.activeSelf) return;
                gui.pauseMenu.SetActive(false);
                Plugin.Log?.LogInfo("回放退出: 已关闭原生暂停菜单。");
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("回放退出: 关闭原生暂停菜单失败: " + e.Message);
            }
        }

        /// <summary>
        /// A restart skips all teardown, and so does a replacement by a newer engine, so the shared
        /// room and recorder switch stay with the replacing engine. Otherwise the engine stops
        /// itself if still active and returns the recorder flag, loading state, online mode, native
        /// channel and perf settings to normal.
        /// </summary>
        private void OnDestroy()
        {
            if (_restartInProgress)
            {
                Plugin.Log?.LogInfo("回放重开中: 旧引擎跳过收尾(房间与录制开关交给新回放接管)。");
                return;
            }
            if (Instance != null && Instance != this)
            {
                Plugin.Log?.LogInfo("旧回放引擎已销毁(已有新的回放引擎接管, 保留其原生通道)。");
                return;
            }
            if (Active)
            {
                try { StopReplay(); }
                catch { }
            }
            PeakRecorder.ReplayActive = false;
            Instance = null;
            RestoreLoadingState();
            try { NetReplay.RestoreOnlineMode(); } catch { }
            try { NetReplay.Shutdown(); } catch { }
            try { PerfSweep.Remove(); } catch { }
        }

        /// <summary>从菜单入口调用: 创建一个 DontDestroyOnLoad 的加载器对象, 由它开始回放。</summary>
        public static void StartFromMenu(RecordData data, float startAtMs = 0f)
        {
            // The exit request is cleared first, so the new loader does not see a stale exit from
            // a previous replay.
            ReplayLoader.ExitRequested = false;
            NormalizeRoster(data);
            // A restart keeps the pending free-cam pose and the seek UI, so the restarted replay
            // can continue a seek shown to the user. A fresh start clears them.
            if (!_restartInProgress)
            {
                _hasPendingRestoreFreeCamPose = false;
                _pendingRestoreFreeCamPose = default(ReplayView.FreeCamPose);
                ResetSeekUi();
                _freeCamClampLogged = false;
            }
            // DontDestroyOnLoad keeps the loader alive across the scene loads that happen before
            // Begin runs.
            GameObject go = new GameObject("PeakRecord_ReplayLoader");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<ReplayLoader>().Begin(data, startAtMs);
        }

        /// <summary>规范化回放名册: 补齐名字/UserId 列表长度, 把轨迹里出现的 actor 并入名册,
        /// 并校正玩家显示名。</summary>
        private static void NormalizeRoster(RecordData data)
        {
            try
            {
                if (data == null) return;
                bool rosterMissing = false;
                if (data.Roster == null)
                {
                    data.Roster = new ReplayRoster();
                    rosterMissing = true;
                }
                ReplayRoster r = data.Roster;
                while (r.Names.Count < r.Actors.Count) r.Names.Add("");
                while (r.UserIds.Count < r.Actors.Count) r.UserIds.Add("");
                if (r.Names.Count > r.Actors.Count)
                    r.Names.RemoveRange(r.Actors.Count, r.Names.Count - r.Actors.Count);
                if (r.UserIds.Count > r.Actors.Count)
                    r.UserIds.RemoveRange(r.Actors.Count, r.UserIds.Count - r.Actors.Count);

                // Each track with a positive actor is merged in. Unknown actors are appended with
                // the track's name and id. Known actors only get blank fields filled, so existing
                // roster values are never overwritten. The first track marked IsLocalOwner
                // supplies the inferred local actor.
                int appended = 0;
                int inferredLocalActor = -1;
                for (int i = 0; i < data.Tracks.Count; i++)
                {
                    ActorTrack t = data.Tracks[i];
                    if (t == null || t.Actor <= 0) continue;
                    if (inferredLocalActor < 0 && t.IsLocalOwner) inferredLocalActor = t.Actor;
                    int idx = r.Actors.IndexOf(t.Actor);
                    if (idx < 0)
                    {
                        r.Actors.Add(t.Actor);
                        r.Names.Add(t.PlayerName ?? "");
                        r.UserIds.Add(t.UserId ?? "");
                        appended++;
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(r.Names[idx]) && !string.IsNullOrEmpty(t.PlayerName))
                            r.Names[idx] = t.PlayerName;
                        if (string.IsNullOrEmpty(r.UserIds[idx]) && !string.IsNullOrEmpty(t.UserId))
                            r.UserIds[idx] = t.UserId;
                    }
                }
                // A master actor missing from the list is inserted at the front with an empty name
                // and id, so index alignment holds for the canonical-name pass.
                if (r.MasterActor > 0 && r.Actors.IndexOf(r.MasterActor) < 0)
                {
                    r.Actors.Insert(0, r.MasterActor);
                    r.Names.Insert(0, "");
                    r.UserIds.Insert(0, "");
                    appended++;
                }
                if (r.LocalActor <= 0 && inferredLocalActor > 0) r.LocalActor = inferredLocalActor;
                // For a rebuilt or single-actor roster, the first actor becomes the default local
                // and master actor when they are unset.
                if (rosterMissing || r.Count == 1)
                {
                    if (r.LocalActor <= 0 && r.Count > 0) r.LocalActor = r.Actors[0];
                    if (r.MasterActor <= 0 && r.Count > 0) r.MasterActor = r.Actors[0];
                }

                // Picks a display name for each actor. If the local actor has a generic name, the
                // manifest owner name is used when that one is not generic. Otherwise
                // PlayerNameResolver decides from the user id, the current name and the actor
                // number.
                int canonFixed = 0;
                for (int i = 0; i < r.Actors.Count; i++)
                {
                    int actor = r.Actors[i];
                    string cur = r.Names[i] ?? "";
                    string uid = r.UserIds[i] ?? "";
                    string canon = null;
                    if (actor == r.LocalActor && PlayerNameResolver.IsGeneric(cur, actor)
                        && data.Manifest != null && !PlayerNameResolver.IsGeneric(data.Manifest.ownerName, actor))
                        canon = data.Manifest.ownerName;
                    if (string.IsNullOrEmpty(canon))
                        canon = PlayerNameResolver.Resolve(uid, cur, actor);
                    if (!string.IsNullOrEmpty(canon) && canon != cur)
                    {
                        r.Names[i] = canon;
                        canonFixed++;
                    }
                    // Tracks of the same actor that still carry a generic name are given the same
                    // resolved name, so track labels match the roster.
                    for (int ti = 0; ti < data.Tracks.Count; ti++)
                    {
                        ActorTrack t = data.Tracks[ti];
                        if (t != null && t.Actor == actor && PlayerNameResolver.IsGeneric(t.PlayerName, actor))
                            t.PlayerName = canon;
                    }
                }
                if (canonFixed > 0)
                    Plugin.Log?.LogInfo(string.Format(
                        "[名册] 已恢复 {0} 个玩家显示名: {1}。",
                        canonFixed, string.Join(", ", r.Names.ToArray())));

                if (appended > 0 || rosterMissing)
                    Plugin.Log?.LogInfo(string.Format(
                        "[名册] 回放名册已补齐: 新增/修正 {0} 个 actor, 当前 {1} 名 [{2}], 本地={3}, 主机={4}。",
                        appended, r.Count,
                        string.Join(",", r.Actors.ConvertAll(a => a.ToString()).ToArray()),
                        r.LocalActor, r.MasterActor));
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("[名册] 合并轨迹 actor 失败(继续使用原名册): " + e.Message);
            }
        }

        /// <summary>
        /// Starts playback of the data. It resets the playhead and all event cursors to the start,
        /// decides whether a silent catch-up toward startAtMs is needed, stops any live recording,
        /// ensures the room, then builds avatars and other replay objects and attaches the view.
        /// The restart flag is read once at entry because it is cleared part-way through.
        /// </summary>
        public void Begin(RecordData data, float startAtMs = 0f)
        {
            Loc.ResolveLanguage();
            bool restartLocal = _restartInProgress;
            // Mid-game means a fresh start, not a restart, beyond MidGameStartThresholdMs.
            bool midGameStart = !restartLocal && startAtMs > MidGameStartThresholdMs;
            NormalizeRoster(data);
            Data = data;
            if (!restartLocal)
            {
                ResetSeekUi();
                _freeCamClampLogged = false;
                _pendingFreeCamClampAfterCatchUp = false;
            }
            ReplayMarkerStore.Merge(data);
            Ended = false;
            _endToastShown = false;
            PlayheadMs = startAtMs;
            _lastPlayheadTickMs = startAtMs;
            PlayheadDeltaSeconds = 0f;
            // All event cursors restart at index 0. A later start time is reached by replaying
            // events from the beginning during catch-up, not by jumping the cursors.
            _lastEventIndex = 0;
            _lastRpcIndex = 0;
            _lastSyncIndex = 0;
            _lastNetEventIndex = 0;
            PrepareNetEvents(data);
            _nativeAppearance = UseEventStream;
            InitViewSampling(data);

            _catchUpTargetMs = startAtMs;
            _catchUpFrames = 0;
            // Any start later than 100 ms is reached by catch-up.
            _catchingUp = startAtMs > 100f;
            int zeroTimeEvents = CountZeroTimeEvents();
            // More than 500 events at t=0 that also form a majority, for example 800 of 1000 (1600
            // > 1000), are logged as a broken timeline. A smaller share, for example 600 of 2000
            // (1200 < 2000), forces catch-up so the prelude is delivered silently first. The
            // target drops to 0 when the requested start is 100 ms or less.
            if (zeroTimeEvents > 500 && zeroTimeEvents * 2 > Data.NetEvents.Count)
            {
                Plugin.Log?.LogError(string.Format(
                    "回放: 这份记录的时间轴是坏的 —— {0}/{1} 条事件的时间戳都是 0(录制端时间基准不一致导致, 该 bug 已在当前构建修掉)。请用当前版本**重新录制**; 这份旧记录没有可回放的时间轴。",
                    zeroTimeEvents, Data.NetEvents.Count));
            }
            else if (zeroTimeEvents > 500)
            {
                Plugin.Log?.LogInfo(string.Format(
                    "回放: 事件时间轴 t=0 处堆了 {0} 条事件(录制端时间基准建立前的序幕), 先静默投递完再开始播放。",
                    zeroTimeEvents));
                _catchingUp = true;
                if (startAtMs <= 100f) _catchUpTargetMs = 0f;
            }
            _catchUpStartedAt = Time.unscaledTime;
            _catchUpTimedOut = false;
            _catchUpTimeoutSeconds = CatchUpTimeoutFor((int)_catchUpTargetMs);
            _catchUpCooldownFrames = 0;
            _catchUpFrames = 0;
            _catchUpInjected = 0;
            _catchUpDeferred = 0;
            _catchUpFailed = 0;
            _catchUpSkipped = 0;
            _pauseAfterCatchUp = false;
            // A restart keeps the clamp decision carried over from the previous engine. A fresh
            // start clamps only when it is mid-game.
            _catchUpClampFreeCam = restartLocal
                ? _pendingFreeCamClampAfterCatchUp
                : midGameStart;
            if (restartLocal) _pendingFreeCamClampAfterCatchUp = false;
            // Retries with a catch-up session run only for a restart or a target beyond 1000 ms.
            // For example, a t=0 prelude with target 0 still catches up, but it ends any open
            // session instead of starting one.
            _catchUpRetryEnabled = _catchingUp && (restartLocal || _catchUpTargetMs > MidGameStartThresholdMs);
            if (_catchUpRetryEnabled)
            {
                NetReplay.BeginCatchUpSession();
                Plugin.Log?.LogInfo(string.Format(
                    "[大跳转] 开始静默快进: 目标 {0:F1}s, 单帧预算 {1} 条/{2:F0}ms, 批间空 {3} 帧; 找不到 view 的 RPC/观察流进入延迟重试队列(最长 {4} 帧)。",
                    _catchUpTargetMs / 1000f, CatchUpEventsPerFrame, CatchUpSliceMs, CatchUpBatchCooldownFrames, CatchUpRetryWaitFrames));
            }
            else
            {
                NetReplay.EndCatchUpSession();
            }
            if (_catchingUp)
            {
                // The playhead restarts at 0 during catch-up and advances as events are
                // fast-forwarded. The jump UI is shown only for a real target above 100 ms.
                PlayheadMs = 0f;
                if (_catchUpTargetMs > 100f) SetSeekUiJumping(_catchUpTargetMs);
                Plugin.Log?.LogInfo(string.Format("回放: 起始目标 {0:F1}s —— 开始静默快进(批量投递网络事件直到目标时刻)。", startAtMs / 1000f));
            }
            bool wasPlaying = true;
            if (_restorePlayState)
            {
                wasPlaying = _restorePlaying;
                _restorePlayState = false;
            }
            // A restart with nothing to catch up (a target near 0) has reached its target already.
            if (!_catchingUp && _seekUiInProgress) SetSeekUiComplete(!wasPlaying);

            Speed = RecordSettings.ReplaySpeedValue;
            PeakRecorder.ReplayActive = true;
            // 录制和回放不能共存: 开始回放时停掉正在进行的录制。
            try
            {
                PeakRecorder recNow = PeakRecorder.Instance;
                if (recNow != null && recNow.IsRecording)
                {
                    recNow.StopRecording();
                    Plugin.Log?.LogInfo("回放开始: 已停止正在进行的录制(防止把回放替身录进去)。");
                }
            }
            catch (Exception e) { Plugin.Log?.LogWarning("回放开始时停止录制失败: " + e.Message); }
            // The restart flag is cleared only after EnsureRoom, so everything up to this point
            // still treats the run as a restart.
            NetReplay.EnsureRoom(data);
            if (!NetReplay.Ready)
                Plugin.Log?.LogWarning("原生回放通道不可用: RPC/同步数据只能走旧的回退路径。");

            _restartInProgress = false;

            Plugin.Log?.LogInfo(RecordSettings.ReplayAsHost
                ? "回放身份: 主机模式 —— host 驱动系统(风/僵尸/甲虫等)保持运行; 背包用 SyncInventoryRPC(forceSync:true) 强制应用, 初始物品生成已标记完成。"
                : "回放身份: 客户端模式(非 host) —— 世界完全由事件流驱动, host 专属分支不执行。");

            // CaptureOriginalState runs before HideGameUi and AttachCamera change the HUD and the
            // spectator state, so RestoreSceneChanges later puts back the values seen before the
            // replay touched them.
            PurgeResidualReplayObjects();
            CaptureOriginalState();
            if (_nativeAppearance) PushRecordedPlayerData();
            BuildAvatars();
            BuildStoredItems();
            BuildInventoryTracks();
            CreateFakePlayers();
            EnsureLocalStandIn();
            // Recordings that include a network event stream let the game rebuild the world from
            // those events. Only older recordings without one use sampled world objects.
            if (UseEventStream)
            {
                Plugin.Log?.LogInfo(string.Format(
                    "回放: 记录内含网络事件流({0} 条), 跳过采样式世界重建 —— 世界由游戏按事件流自己生成。",
                    Data.NetEvents.Count));
            }
            else
            {
                Plugin.Log?.LogInfo("回放: 记录里没有网络事件流(旧记录), 仍用采样式世界重建。");
                BuildWorldObjects();
            }
            AttachCamera(startAtMs);
            HideGameUi();
            ReplayView.Ensure(this);
            Active = true;
            Playing = wasPlaying;
            Time.timeScale = 1f;
            _timeApplyTimer = 1f;
            // -1 is the same "nothing applied" value that RestoreSceneChanges sets after restoring
            // the time of day.
            _lastAppliedTime = -1f;
            RebuildTrails();
            StatusText = "回放: " + data.Manifest.sessionId;
            Plugin.Log?.LogInfo(string.Format("回放开始: {0} 名玩家, 时长 {1}s", data.Tracks.Count, DurationMs / 1000));
            HookRenderProbe();
            EnsureFrameProbes();
            PerfSweep.Apply();
            // While catch-up runs, the paused state is not applied here.
            if (!Playing && !_catchingUp) ApplyPauseState();
            if (midGameStart && !_catchingUp)
                ClampFreeCamToHostAtPlayhead();
        }

        public void StopReplay(bool keepView = false)
        {
            // Flags are cleared first, so per-frame playback code sees the replay as inactive
            // while teardown proceeds.
            Active = false;
            Playing = false;
            StopAllVoice();
            RestoreReplaySfxVolume();
            Patch_ReplayRagdollLod.ResetState();
            // Voice sources not tied to an avatar are destroyed along with their GameObjects, and
            // the map is emptied so a later replay starts without them.
            foreach (KeyValuePair<int, AudioSource> pair in _orphanVoiceSources)
            {
                try
                {
                    if (pair.Value != null) UnityEngine.Object.Destroy(pair.Value.gameObject);
                }
                catch { }
            }
            _orphanVoiceSources.Clear();
            // Scene restoration runs before replay objects are destroyed and caches cleared. It
            // works from the avatar, fake-player and world-object lists, and it has to unregister
            // those characters from the player handler.
            try { RestoreSceneChanges(); }
            catch (Exception e) { Plugin.Log?.LogWarning("回放退出还原失败: " + e.Message); }
            int destroyed = DestroyReplayObjects();
            ClearReplayCaches();
            // The time scale goes back to the value captured at the start, not to a fixed 1.
            try { Time.timeScale = _originalTimeScale; } catch { }
            try
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
            catch { }
            try { ReplayView.Destroy(keepView); } catch { }
            Plugin.Log?.LogInfo(string.Format("回放退出清理: 销毁 {0} 个自建对象(替身/轨迹线/世界物体)。", destroyed));

            try { NetReplay.LogDiagnostics(); }
            catch (Exception e) { Plugin.Log?.LogWarning("输出原生回放诊断失败: " + e.Message); }
        }

        /// <summary>
        /// Each read is guarded separately, so a failure in one leaves the other captured values
        /// intact.
        /// </summary>
        private void CaptureOriginalState()
        {
            try { _originalTimeScale = Time.timeScale; } catch { }
            try
            {
                GUIManager gui = GUIManager.instance;
                if (gui != null)
                {
                    if (gui.hudCanvas != null) _hudCanvasWasEnabled = gui.hudCanvas.enabled;
                    if (gui.spectatingObject != null) _spectatingWasActive = gui.spectatingObject.activeSelf;
                }
            }
            catch { }
            try
            {
                Character pre = Character.localCharacter;
                if (pre != null) _viewerCharacterWasActive = pre.gameObject.activeSelf;
            }
            catch { }
        }

        private void RestoreSceneChanges()
        {
            int restored = 0;
            try
            {
                // The day count is restored only when a positive one was captured. The time of day
                // is restored whenever the capture is valid.
                if (_gameTimeCaptured && _dayNightOriginalTime >= 0f)
                {
                    DayNightManager day = DayNightManager.instance;
                    if (day != null)
                    {
                        if (_dayNightOriginalDay > 0)
                            day.dayCount = _dayNightOriginalDay;
                        day.setTimeOfDay(_dayNightOriginalTime);
                        _lastAppliedTime = -1f;
                        restored++;
                    }
                }
            }
            catch { }
            try
            {
                GUIManager gui = GUIManager.instance;
                if (gui != null)
                {
                    // Each value is written back only when it differs from the captured state, and
                    // only those changes are counted in the log.
                    if (gui.hudCanvas != null && gui.hudCanvas.enabled != _hudCanvasWasEnabled)
                    {
                        gui.hudCanvas.enabled = _hudCanvasWasEnabled;
                        restored++;
                    }
                    if (gui.spectatingObject != null && gui.spectatingObject.activeSelf != _spectatingWasActive)
                    {
                        gui.spectatingObject.SetActive(_spectatingWasActive);
                        restored++;
                    }
                }
            }
            catch { }
            try
            {
                Character local = Character.localCharacter;
                if (local != null && local != _localStandIn && _viewerCharacterWasActive && !local.gameObject.activeSelf)
                {
                    local.gameObject.SetActive(true);
                    restored++;
                }
            }
            catch { }

            int worldRestored = 0;
            for (int i = 0; i < _worldObjects.Count; i++)
            {
                ReplayWorldObject o = _worldObjects[i];
                // Only objects that came from the scene are restored. Every other object is
                // skipped here.
                if (o == null || o.Go == null || !o.FromScene) continue;
                try
                {
                    o.Go.transform.SetPositionAndRotation(o.OriginalPosition, o.OriginalRotation);
                    PhotonView pv = o.Go.GetComponent<PhotonView>();
                    if (pv != null && o.OriginalViewId != 0 && pv.ViewID != o.OriginalViewId)
                    {
                        // PUN does not let a view with a non-zero ViewID switch directly to
                        // another non-zero ID, so it is cleared to 0 first and then given its
                        // original ID back.
                        pv.ViewID = 0;
                        pv.ViewID = o.OriginalViewId;
                    }
                    ReenableColliders(o.Go);
                    if (o.Go.activeSelf != o.OriginalActive) o.Go.SetActive(o.OriginalActive);
                    worldRestored++;
                }
                catch { }
            }
            int unregistered = UnregisterReplayCharacters();
            Plugin.Log?.LogInfo(string.Format("回放退出恢复: 场景状态 {0} 项, 场景真实物品 {1} 个, 清理角色登记 {2} 条。", restored, worldRestored, unregistered));
        }

        private static void ReenableColliders(GameObject go)
        {
            try
            {
                Collider[] cols = go.GetComponentsInChildren<Collider>(true);
                for (int i = 0; i < cols.Length; i++)
                    if (cols[i] != null) cols[i].enabled = true;
            }
            catch { }
        }

        /// <summary>
        /// Removes replay avatar characters and fake players from the PlayerHandler's private
        /// lookup dictionaries, reached through reflection. It returns the total number of entries
        /// removed, or 0 when the handler is missing or an error occurs before any removal.
        /// </summary>
        private int UnregisterReplayCharacters()
        {
            int unregistered = 0;
            try
            {
                object service = PlayerHandler.Instance;
                if (service == null) return 0;
                List<object> chars = new List<object>();
                for (int i = 0; i < _avatars.Count; i++)
                    if (_avatars[i] != null && _avatars[i].Character != null)
                        chars.Add(_avatars[i].Character);
                List<object> players = new List<object>();
                for (int i = 0; i < _fakePlayers.Count; i++)
                {
                    if (_fakePlayers[i] == null) continue;
                    Player pl = _fakePlayers[i].GetComponent<Player>();
                    if (pl != null)
                        players.Add(pl);
                }
                unregistered += StripDict(service, "m_playerCharacterLookup", chars);
                unregistered += StripDict(service, "m_playerLookup", players);
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("清理 PlayerHandler 登记失败: " + e.Message);
            }
            return unregistered;
        }

        /// <summary>扫描并移除字典里所有 value 属于 ourObjects 的条目。</summary>
        private static int StripDict(object service, string fieldName, List<object> ourObjects)
        {
            int n = 0;
            if (ourObjects.Count == 0) return 0;
            try
            {
                FieldInfo fi = typeof(PlayerHandler).GetField(fieldName, BindingFlags.NonPublic | BindingFlags.Instance);
                if (fi == null) return 0;
                IDictionary dict = fi.GetValue(service) as IDictionary;
                if (dict == null) return 0;
                List<object> keys = new List<object>();
                foreach (object k in dict.Keys)
                {
                    object v = dict[k];
                    if (v == null) continue;
                    for (int i = 0; i < ourObjects.Count; i++)
                        if (ReferenceEquals(v, ourObjects[i])) { keys.Add(k); break; }
                }
                for (int i = 0; i < keys.Count; i++) { dict.Remove(keys[i]); n++; }
            }
            catch { }
            return n;
        }
    }
}
