using System;
using System.Collections.Generic;
using BepInEx;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace PeakRecord
{
    /// <summary>
    /// 本地录制器。
    ///
    /// 按设定频率采样角色状态，并记录关键事件、物品栏、骨骼、外观、世界物品与网络事件，
    /// 录制期间由 RecordJournal 持续落盘。
    /// </summary>
    public sealed class PeakRecorder : MonoBehaviour
    {
        /// <summary>
        /// Flipped for every observation message that FilterObservationForPerf judges skippable,
        /// and the message is dropped only when the flip makes it true, so about every second such
        /// message goes; the flip carries over from one batch to the next. _observationPerfSkipped
        /// totals the dropped messages for the stop log, and _observationPerfLogged limits the
        /// first-use notice to once per recording.
        /// </summary>
        bool _observationPerfToggle;
        int _observationPerfSkipped;
        bool _observationPerfLogged;
        WorldItemSnapshot _lastItemSnapshot;
        /// <summary>
        /// Queue accepts at most this many events per one-second window of unscaled time;
        /// _eventWindowStart marks when the window opened, _eventsInWindow counts what it accepted
        /// and _droppedEvents counts what it refused, for the stop log.
        /// </summary>
        const int MaxEventsPerSecond = 60;
        float _eventWindowStart;
        int _eventsInWindow;
        int _droppedEvents;
        /// <summary>
        /// Update adds each frame's delta here and takes out one sample interval per DoSamples
        /// call, so leftover time carries to the next frame and a long frame can produce several
        /// samples.
        /// </summary>
        float _sampleAccumulator;
        float _itemSnapshotTimer;
        float _inventoryTimer;
        float _skeletonTimer;
        float _sceneItemTimer;
        /// <summary>
        /// Next census slot to hand out; CaptureSceneItems numbers items 0, 1, 2 in discovery order
        /// and StartRecordingCore resets it to 0.
        /// </summary>
        int _nextItemSlot;
        /// <summary>
        /// Set by RequestSceneCensus; Update consumes it only on the branch taken when
        /// network-event capture is off.
        /// </summary>
        bool _censusDirty;
        /// <summary>
        /// Session time in ms of the last renderer-name refresh done by CaptureSkeletons.
        /// </summary>
        int _lastRendererRefreshMs;
        float _campfireTimer;
        float _rosterTimer;
        /// <summary>
        /// Countdown in seconds to the next delayed world census. It starts at 0.5 when recording
        /// begins, and TickDelayedCensus sets it back to 0.5 whenever a newly seen player has
        /// raised _worldCensusDirty.
        /// </summary>
        float _startupCensusTimer;
        bool _worldCensusDirty;
        /// <summary>
        /// Non-null while WorldCensusRoutine runs. A census requested meanwhile only sets
        /// _worldCensusPending, which makes the running routine start one more census when it
        /// finishes.
        /// </summary>
        Coroutine _worldCensusRoutine;
        bool _worldCensusPending;
        float _digestTimer;
        /// <summary>
        /// Time of the last sample in session ms, kept so DoSamples can make sample times strictly
        /// increasing.
        /// </summary>
        float _lastSampleTimeMs;
        bool _recording;
        bool _backupAdviceLogged;
        /// <summary>
        /// ReplayActive is checked before sampling, census, roster polling and network capture, so
        /// nothing is recorded while it is set; RecordingActive is set and cleared together with
        /// _recording.
        /// </summary>
        public static bool ReplayActive;
        public static bool RecordingActive;
        float _sessionStartRealtime;
        /// <summary>
        /// Static guard so FinalizeAndExport cannot run inside itself; that method's finally block
        /// clears it.
        /// </summary>
        static bool _finalizeInProgress;
        static UI_Notifications _notificationUi;
        /// <summary>
        /// Static, so the ping warm-up is attempted once per process; each failure path clears it
        /// so the next recording tries again.
        /// </summary>
        static bool _pingWarmAttempted;
        /// <summary>
        /// Number of status values copied into each AfflictionFrame and read by CaptureStatusCaps.
        /// </summary>
        public const int AfflictionCount = 15;
        /// <summary>
        /// Limits for NoteSyncPayload: 400000 records or 67108864 bytes (64 × 1024 × 1024). Each
        /// record counts its blob length plus 12 toward _syncBytes, and once either limit is
        /// reached no further payloads are kept for the session.
        /// </summary>
        const int MaxSyncRecords = 400000;
        const long MaxSyncBytes = 67108864L;
        int _syncCount;
        long _syncBytes;
        bool _syncCapLogged;
        /// <summary>
        /// Upper bound on _data.NetEvents entries per session; AppendNetEvent stops adding and
        /// warns once after it is reached.
        /// </summary>
        const int MaxNetEvents = 2000000;
        int _netEventCount;
        bool _netEventCapLogged;
        bool _netEventErrorLogged;
        float _syncCaptureTimer;
        /// <summary>
        /// Reflection handles looked up on first use and reused for the rest of the process; a
        /// failed lookup stays null and is tried again on the next call.
        /// </summary>
        static System.Reflection.MethodInfo _onSerializeWrite;
        static System.Reflection.FieldInfo _photonViewListField;
        /// <summary>
        /// Upper bound on RPC records per session; AddRpcCallRaw counts them in _rpcCount, which
        /// StartRecordingCore resets.
        /// </summary>
        const int MaxRpcRecords = 40000;
        int _rpcCount;

        /// <summary>
        /// Tracks by Photon actor number. GetTrack puts each new ActorTrack both here and in
        /// _data.Tracks, so the two refer to the same objects.
        /// </summary>
        readonly Dictionary<int, ActorTrack> _tracks = new Dictionary<int, ActorTrack>();
        /// <summary>
        /// Previous sample per actor. DetectEvents compares against it, and an actor missing here
        /// gets baselines seeded instead of events.
        /// </summary>
        readonly Dictionary<int, CharacterSample> _lastSamples = new Dictionary<int, CharacterSample>();
        /// <summary>
        /// The _last* tables below hold each actor's value from the previous sample, so
        /// DetectEvents writes events only on changes.
        /// </summary>
        readonly Dictionary<int, ushort> _lastItemId = new Dictionary<int, ushort>();
        readonly Dictionary<int, int> _lastItemUses = new Dictionary<int, int>();
        readonly Dictionary<int, int> _lastCarrier = new Dictionary<int, int>();
        readonly Dictionary<int, bool> _lastDead = new Dictionary<int, bool>();
        readonly Dictionary<int, bool> _lastPassedOut = new Dictionary<int, bool>();
        readonly Dictionary<int, byte> _lastSegment = new Dictionary<int, byte>();
        readonly Dictionary<int, bool> _lastSpeaking = new Dictionary<int, bool>();
        /// <summary>
        /// Last lit state and discovery ordinal per campfire, keyed by Unity instance id; together
        /// they let OnCampfireState write events only on changes and number campfires 1, 2, 3 in
        /// the order first seen.
        /// </summary>
        readonly Dictionary<int, bool> _lastCampfireLit = new Dictionary<int, bool>();
        readonly Dictionary<int, int> _campfireOrdinal = new Dictionary<int, int>();
        /// <summary>
        /// _rosterSeen holds every actor seen in PlayerList this session, _leftActors those already
        /// given PlayerLeft and _joinedAnnounced those already given PlayerJoined; checking these
        /// sets before writing keeps join and leave events from repeating.
        /// </summary>
        readonly HashSet<int> _rosterSeen = new HashSet<int>();
        /// <summary>
        /// Actors found among the characters on the latest DoSamples tick; a tracked actor missing
        /// from it is marked as left.
        /// </summary>
        readonly HashSet<int> _presentActors = new HashSet<int>();
        /// <summary>
        /// View ids of player characters from the latest DoSamples tick. FilterObservationForPerf
        /// never drops messages for these views and leaves batches untouched while the set is
        /// empty.
        /// </summary>
        readonly HashSet<int> _playerViewIds = new HashSet<int>();
        /// <summary>
        /// Per-view result of IsObservationViewImportant and the unscaled time it was computed,
        /// reused for 0.5 seconds.
        /// </summary>
        readonly Dictionary<int, bool> _obsViewImportant = new Dictionary<int, bool>();
        readonly Dictionary<int, float> _obsViewCheckedAt = new Dictionary<int, float>();
        readonly HashSet<int> _leftActors = new HashSet<int>();
        readonly HashSet<int> _joinedAnnounced = new HashSet<int>();
        /// <summary>
        /// Scratch set refilled on each PollRosterChanges call with the actors in the current
        /// PlayerList.
        /// </summary>
        readonly HashSet<int> _polledActors = new HashSet<int>();
        /// <summary>
        /// Unity instance id to index in _data.Spawns for items written by the world census;
        /// entries stay for the whole session, so a vanished item keeps its index for the removal
        /// mark.
        /// </summary>
        readonly Dictionary<int, int> _knownItems = new Dictionary<int, int>();
        /// <summary>
        /// Last visual state per actor: transform active flags followed by renderer enabled flags
        /// in one array, compared byte by byte to skip repeats.
        /// </summary>
        readonly Dictionary<int, byte[]> _lastVisual = new Dictionary<int, byte[]>();
        /// <summary>
        /// Actors whose transform and renderer path table has already been written; paths go out
        /// with the first visual record only.
        /// </summary>
        readonly HashSet<int> _visualPathsSent = new HashSet<int>();
        /// <summary>
        /// Unity instance id to index in _data.Spawns for luggage written by the world census.
        /// </summary>
        readonly Dictionary<int, int> _knownLuggage = new Dictionary<int, int>();
        /// <summary>
        /// Inventory record last written per actor; CaptureInventory compares each new snapshot
        /// against it.
        /// </summary>
        readonly Dictionary<int, InventorySnapshot> _lastInventory = new Dictionary<int, InventorySnapshot>();
        /// <summary>
        /// Events accepted by Queue and not yet moved into _data.Events.
        /// </summary>
        readonly List<RecordEvent> _pendingEvents = new List<RecordEvent>();
        /// <summary>
        /// Last accepted unscaled time per actor and event type, keyed as (actor &lt;&lt; 8) |
        /// type; AllowEvent uses it for per-type cooldowns.
        /// </summary>
        readonly Dictionary<long, float> _eventCooldown = new Dictionary<long, float>();
        RecordData _data = new RecordData();
        /// <summary>
        /// Census slot per Unity instance id, assigned once per recording by CaptureSceneItems and
        /// copied into world-census spawn records.
        /// </summary>
        readonly Dictionary<int, int> _itemSlotByInstance = new Dictionary<int, int>();
        /// <summary>
        /// Items that got a census slot; CaptureItemSnapshot walks this list and CaptureSceneItems
        /// prunes destroyed entries from it.
        /// </summary>
        readonly List<Item> _censusItems = new List<Item>();
        /// <summary>
        /// Last written state per census slot; CaptureItemSnapshot writes a slot again only when
        /// ItemStateChanged reports a change.
        /// </summary>
        readonly Dictionary<int, WorldItemState> _lastItemStates = new Dictionary<int, WorldItemState>();
        /// <summary>
        /// Up to 24 recent contents raised under code 200, matched later by reference in
        /// WasRaisedJustNow.
        /// </summary>
        readonly List<object> _recentRaisedContents = new List<object>();
        /// <summary>
        /// Keys of the form name|x|y|z with each coordinate rounded to a whole unit; AddPrefabSpawn
        /// and AddInstantiatedObject share it, so one name at one rounded spot is written once per
        /// recording.
        /// </summary>
        readonly HashSet<string> PrefabSpawnCache = new HashSet<string>();
        /// <summary>
        /// Static, so the first-capture and error messages of CaptureLocalObservationStreams are
        /// logged once per process.
        /// </summary>
        static readonly HashSet<string> _syncCaptureLogged = new HashSet<string>();

        /// <summary>
        /// Set by Awake and cleared by OnDestroy only when it still points to the object being
        /// destroyed.
        /// </summary>
        public static PeakRecorder Instance { get; private set; }

        public bool IsRecording => _recording;
        public RecordData Data => _data;

        public string SessionId { get; private set; } = "";
        public string JournalPath { get; private set; } = "";

        public bool HasTracks => _tracks.Count > 0;
        public Dictionary<int, ActorTrack> Tracks => _tracks;

        /// <summary>房主时钟相对本机时钟的偏移(毫秒)。</summary>
        public int TimeOffsetMs { get; set; }

        /// <summary>会话基准(毫秒)。</summary>
        public int SessionStartServerMs { get; set; }

        /// <summary>诊断用标记。</summary>
        public bool Hooked { get; set; }

        /// <summary>本地自动录制固定采用完整模式。</summary>
        public RecordMode EffectiveMode => RecordMode.Full;

        /// <summary>
        /// The most recently awakened recorder becomes Instance.
        /// </summary>
        void Awake() { Instance = this; }
        void OnDestroy()
        {
            // Ends special-event capture even when no recording is running.
            SpecialEventRecorder.End();
            if (Instance == this) Instance = null;
        }

        /// <summary>本机时钟(毫秒)。</summary>
        public static int NetworkTimeMs()
        {
            // Local real-time clock in ms since the application started, truncated to int, so
            // 12.3456 seconds becomes 12345. TickCount is used only when reading Unity time
            // throws.
            try { return (int)(Time.realtimeSinceStartup * 1000f); }
            catch { return Environment.TickCount; }
        }

        /// <summary>
        /// Builds a slash path from the first node below root down to node; for root/A/B/node the
        /// result is A/B/node. Any exception yields an empty string.
        /// </summary>
        static string BuildTransformPath(Transform node, Transform root)
        {
            try
            {
                var sb = new System.Text.StringBuilder(node.name);
                Transform parent = node.parent;
                int depth = 0;
                // Stops at root, at the top of the hierarchy or after 32 ancestors, prepending
                // each ancestor name with a slash.
                for (; parent != null && parent != root && depth++ < 32; parent = parent.parent)
                    sb.Insert(0, '/').Insert(0, parent.name);
                return sb.ToString();
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Only marks a census as wanted; Update runs it on its next frame when network-event
        /// capture is off.
        /// </summary>
        public void RequestSceneCensus()
        {
            if (_recording) _censusDirty = true;
        }

        /// <summary>判断物品是否远离地面或所有玩家(位于地图之外的缓存/预制体)。</summary>
        static bool IsFarFromPlayers(Vector3 position)
        {
            // Height is tested first against ground found by a ray cast down from 400 units above
            // over 1600 units: more than 40 above or 120 below the hit counts as far. Without a
            // hit, anything more than 60 above or below zero height is far. Otherwise the item is
            // near when some character is within 40 units vertically and 400 units horizontally.
            // An empty character list or an exception returns false, so the item is kept.
            try
            {
                RaycastHit hit;
                if (Physics.Raycast(new Vector3(position.x, position.y + 400f, position.z), Vector3.down, out hit, 1600f))
                {
                    if (position.y - hit.point.y > 40f || hit.point.y - position.y > 120f) return true;
                }
                else if (position.y > 60f || position.y < -60f) return true;

                List<Character> characters = Character.AllCharacters;
                if (characters == null || characters.Count == 0) return false;
                for (int i = 0; i < characters.Count; i++)
                {
                    Character c = characters[i];
                    if (c == null) continue;
                    Vector3 cp = c.transform.position;
                    if (position.y - cp.y > 40f || cp.y - position.y > 40f) continue;
                    float dx = position.x - cp.x;
                    float dz = position.z - cp.z;
                    // 160000 is 400 squared, compared against the squared horizontal distance so
                    // no square root is needed.
                    if (dx * dx + dz * dz <= 160000f) return false;
                }
                // Reached only when every character is null or out of range.
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Replaces track.VisibleRenderers with RendererKey strings of enabled renderers on active
        /// objects, at most 128. With verbose false the log line appears only when the count
        /// changed, which keeps the periodic refresh from CaptureSkeletons quiet.
        /// </summary>
        static void CaptureRendererNames(Character character, ActorTrack track, bool verbose = true)
        {
            try
            {
                if (character == null || track == null) return;
                int before = track.VisibleRenderers.Count;
                track.VisibleRenderers.Clear();
                Renderer[] renderers = character.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < renderers.Length && track.VisibleRenderers.Count < 128; i++)
                {
                    Renderer r = renderers[i];
                    if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                    track.VisibleRenderers.Add(RendererKey(r));
                }
                if (verbose || track.VisibleRenderers.Count != before)
                    Plugin.Log?.LogInfo($"记录可见渲染器 [玩家 {track.Actor}]: {track.VisibleRenderers.Count} 个 / 共 {renderers.Length} 个。");
            }
            catch (Exception e) { Plugin.Log?.LogWarning("记录可见渲染器失败: " + e.Message); }
        }

        /// <summary>
        /// The key joins each ancestor name to the child index of the node below it, stopping below
        /// the hierarchy root or after 12 levels, and ends with #S for skinned renderers or #R for
        /// others. For renderer Body as child 0 of Mesh under the root Rig the key is
        /// Mesh/0@Body#S. An exception falls back to the bare object name.
        /// </summary>
        internal static string RendererKey(Renderer renderer)
        {
            try
            {
                var sb = new System.Text.StringBuilder(renderer.gameObject.name);
                Transform node = renderer.transform;
                int depth = 0;
                while (node.parent != null && depth++ < 12)
                {
                    Transform parent = node.parent;
                    // The top-level object is left out of the key.
                    if (parent.parent == null) break;
                    int index = 0;
                    for (int i = 0; i < parent.childCount; i++)
                    {
                        // If node is not found among the children the index stays 0.
                        if (parent.GetChild(i) == node) { index = i; break; }
                    }
                    sb.Insert(0, parent.name + "/" + index + "@");
                    node = parent;
                }
                sb.Append(renderer is SkinnedMeshRenderer ? "#S" : "#R");
                return sb.ToString();
            }
            catch { return renderer.gameObject.name; }
        }

        /// <summary>
        /// Manual start; unlike the level-init path it refuses to start while no character exists.
        /// </summary>
        public bool StartRecording()
        {
            if (_recording) return false;
            return StartRecordingCore(false);
        }

        /// <summary>关卡初始化时开录, 以便录到初始物品的网络生成事件。</summary>
        public bool StartRecordingAtLevelInit()
        {
            // Entry used at level initialisation so spawn events of the first world items are
            // caught. It refuses while recording is disabled, a replay runs, or the active scene
            // name is empty or lacks Level_.
            if (_recording) return false;
            if (!RecordSettings.RecordingEnabled) return false;
            if (ReplayActive || (ReplayEngine.Instance != null && ReplayEngine.Instance.Active)) return false;
            // If reading the scene throws, the scene check is skipped and recording starts anyway.
            try
            {
                string scene = SceneManager.GetActiveScene().name;
                if (string.IsNullOrEmpty(scene) || scene.IndexOf("Level_", StringComparison.Ordinal) < 0)
                {
                    Plugin.Log?.LogInfo("世界初始化发生在非岛屿场景(" + scene + "), 不开录。");
                    return false;
                }
            }
            catch { }
            if (!StartRecordingCore(true)) return false;
            Plugin.Log?.LogInfo("录制已在关卡初始化时开始(早于世界物品生成) —— 这样才能录到残骸/营地等初始物品的网络生成事件。");
            return true;
        }

        /// <summary>局内实际录制入口。</summary>
        bool StartRecordingCore(bool allowMissingCharacter = false)
        {
            // Returns false when already recording, so a second start cannot reset the running
            // session.
            if (_recording) return false;
            // Without allowMissingCharacter a local character or at least one character must
            // exist.
            if (!allowMissingCharacter && Character.localCharacter == null && Character.AllCharacters.Count == 0)
            {
                Plugin.Log?.LogInfo("没有找到任何角色, 暂不开始录制。");
                return false;
            }
            if (allowMissingCharacter && Character.AllCharacters.Count == 0)
                Plugin.Log?.LogInfo("关卡初始化时角色还没生成 —— 先开始记录网络事件流, 角色出现后再采样。");

            // Each session gets a fresh RecordData; the capacities preallocate the lists,
            // NetEvents for a million entries, so long recordings regrow less often.
            _data = new RecordData();
            _data.NetEvents.Capacity = 1000000;
            _data.Events.Capacity = 8192;
            _data.Spawns.Capacity = 2048;
            _data.Voice.Capacity = 4096;
            _data.Digests.Capacity = 4096;
            _data.Inventories.Capacity = 2048;
            _data.Lines.Capacity = 4096;
            _data.Visuals.Capacity = 4096;
            _data.Syncs.Capacity = 4096;
            _data.Rpcs.Capacity = 4096;
            _data.Skeletons.Capacity = 2048;
            _data.Tracks.Capacity = 8;
            // New 32-digit hex id (format N, no dashes); AdoptSession can later replace it with
            // the host's id.
            SessionId = Guid.NewGuid().ToString("N");
            // BuildManifest reads SessionId, so it must come after the id is set.
            _data.Manifest = BuildManifest();
            CompatibilityHooks.Capture(_data.Manifest);

            // 记录会话的独立数据：必须每次开录都清掉。
            _tracks.Clear();
            _lastSamples.Clear();
            _lastItemId.Clear(); _lastItemUses.Clear();
            _lastCarrier.Clear(); _lastDead.Clear(); _lastPassedOut.Clear();
            _lastSegment.Clear(); _lastSpeaking.Clear();
            _lastCampfireLit.Clear(); _campfireOrdinal.Clear();
            _knownItems.Clear(); _knownLuggage.Clear(); _lastInventory.Clear();
            _obsViewImportant.Clear();
            _obsViewCheckedAt.Clear();
            _lastVisual.Clear(); _visualPathsSent.Clear(); _lastRendererRefreshMs = 0;
            _itemSlotByInstance.Clear(); _censusItems.Clear(); _lastItemStates.Clear(); _nextItemSlot = 0;
            _rpcCount = 0;
            _syncCount = 0; _syncBytes = 0; _syncCapLogged = false;
            _observationPerfToggle = false;
            _observationPerfSkipped = 0;
            _observationPerfLogged = false;
            PrefabSpawnCache.Clear();
            _recentRaisedContents.Clear();
            _netEventCapLogged = false;
            _netEventErrorLogged = false;
            _backupAdviceLogged = false;
            _netEventCount = 0;          // 上限按"本次会话"计,不跨会话累计
            _pendingEvents.Clear();
            _eventCooldown.Clear();
            // The event rate window and the drop count start fresh each session.
            _eventsInWindow = 0; _eventWindowStart = 0f; _droppedEvents = 0;
            _sessionStartRealtime = Time.realtimeSinceStartup;
            // Session base for all recorded times; with TimeOffsetMs at 0 the first sample lands
            // near 0 ms.
            SessionStartServerMs = NetworkTimeMs();
            TimeOffsetMs = 0;
            _sampleAccumulator = 0f;
            _itemSnapshotTimer = 0f;
            _digestTimer = 0f;
            _lastSampleTimeMs = 0f;
            _campfireTimer = 0f;
            _rosterTimer = 0f;
            // Set before the campfire pass and the RecordStarted event below, since
            // CaptureCampfires, OnCampfireState and AddEvent return early while _recording is
            // false.
            _recording = true;
            VoiceCapture.BeginSession();
            // CaptureRoster writes the room roster first; SeedRosterSeen then marks everyone
            // already present, so PollRosterChanges does not report them as new joiners.
            CaptureRoster();
            SeedRosterSeen();
            CaptureStatusCaps();
            // The first campfire pass stores the current lit state; unlit campfires produce no
            // event, lit ones produce CampfireLit and a special marker.
            CaptureCampfires();
            // The full world census waits 0.5 s of frame time and is then started by
            // TickDelayedCensus.
            _startupCensusTimer = 0.5f;
            _worldCensusDirty = false;
            AddEvent(RecordEventType.RecordStarted, -1, null);
            SpecialEventRecorder.Begin(this);
            JournalPath = "";
            // The journal receives this session's RecordData and is advanced by RecordJournal.Tick
            // in Update.
            RecordJournal.Begin(_data);
            Plugin.Log?.LogInfo($"开始录制 (本地自行记录, {RecordSettings.FrameRateValue}Hz, session {SessionId})");
            RecordingActive = true;
            Plugin.Log?.LogInfo($"[地图还原] 录制时目录: {GameMapCatalog.Describe()}; 本局场景={_data.Manifest.sceneName} 生态={_data.Manifest.biomeId} 关卡索引={_data.Manifest.levelIndex}");
            // _backupAdviceLogged was reset above, so this advice is logged once per recording.
            if (!_backupAdviceLogged)
            {
                _backupAdviceLogged = true;
                Plugin.Log?.LogInfo("[地图还原] " + GameMapCatalog.BackupAdvice());
            }
            StartPingWarmupOnce();
            return true;
        }

        public void StopRecording()
        {
            // Returns at once when no recording is running, so a second stop does nothing.
            if (!_recording) return;
            _recording = false;
            RecordingActive = false;
            // Stops a running census coroutine and drops any pending one.
            StopWorldCensus();
            SpecialEventRecorder.End();
            AddEvent(RecordEventType.RecordStopped, -1, null);
            // Forced, so events short of the batch size of 64 are moved into _data.Events before
            // the journal is completed.
            FlushPendingEvents(true);
            VoiceCapture.EndSession(_data);
            // Replaces the local digests written live every 2 seconds with ones recomputed from
            // the whole local track.
            RebuildSelfDigests();
            // Absolute end time on the same clock as SessionStartServerMs, not relative to the
            // session base.
            _data.Manifest.endServerTime = NetworkTimeMs() + TimeOffsetMs;
            _data.Manifest.durationMs = _data.DurationMs;
            _data.Manifest.frameCount = _data.SampleCount;
            // 时间轴自检: 只输出诊断, 真正的修复在回放读盘时进行。
            try
            {
                // Duration floored at 1000 ms for the voice timeline check.
                int durationMs = Mathf.Max(1000, _data.DurationMs);
                TimelineRepair.Report report = TimelineRepair.Scan(_data, null);
                bool eventsBroken = TimelineRepair.NeedsRepair(report);
                bool voiceBroken = TimelineRepair.NeedsVoiceRepair(_data, durationMs);
                Plugin.Log?.LogInfo($"[时间轴自检] 时长 {durationMs / 1000f:F0}s | 轨迹 {_data.Tracks.Count} 条 采样 {_data.SampleCount} 个 事件 {_data.NetEvents.Count} 条 (跨度 {report.EventSpanSec:F1}s, 峰值 {report.EventsPerSecond:F0} 条/秒) 事件时间轴="
                    + (eventsBroken ? "**异常, 回放时会重建**" : "正常"));
                Plugin.Log?.LogInfo("[时间轴自检] 语音: " + TimelineRepair.DescribeVoice(_data) + " 语音时间轴=" + (voiceBroken ? "**异常, 回放时会重铺**" : "正常"));
                if (!eventsBroken && !voiceBroken)
                    Plugin.Log?.LogInfo("[时间轴自检] 结论: 时间轴自洽, 中途加入也没有把基准搞乱。");
            }
            catch (Exception e) { Plugin.Log?.LogWarning($"时间轴自检失败: {e.Message}"); }
            // The returned path becomes JournalPath; an empty result skips the deletion check
            // below.
            JournalPath = RecordJournal.Complete(_data);

            // A recording with no samples, no tracks and at most one event, for example only
            // RecordStarted, counts as empty: its journal file is deleted and JournalPath cleared.
            if (!string.IsNullOrEmpty(JournalPath) &&
                _data.SampleCount == 0 && _data.Tracks.Count == 0 && _data.Events.Count <= 1)
            {
                try { System.IO.File.Delete(JournalPath); Plugin.Log?.LogInfo($"本次是空录制, 已删除临时记录文件: {System.IO.Path.GetFileName(JournalPath)}"); }
                catch (Exception e) { Plugin.Log?.LogWarning($"删除空录制文件失败: {e.Message}"); }
                JournalPath = "";
            }
            Plugin.Log?.LogInfo($"录制结束: {_data.Tracks.Count} 条轨迹, {_data.SampleCount} 个采样, {_data.Events.Count} 个事件, 时长 {_data.DurationMs / 1000}s"
                + (string.IsNullOrEmpty(JournalPath) ? "" : ", 已落盘 " + System.IO.Path.GetFileName(JournalPath)));

            Plugin.Log?.LogInfo("录制事件流统计: " + NetEventSummary() + "。");
            if (_droppedEvents > 0) Plugin.Log?.LogInfo($"事件限流丢弃了 {_droppedEvents} 条高频事件。");
            LogEventStatistics();
        }

        /// <summary>
        /// 把本次录制里出现过的事件按类型数一遍打进日志。
        /// 这是排查“为什么回放里某个东西没跟上”的第一手依据。
        /// </summary>
        void LogEventStatistics()
        {
            // Counts events by the byte value of their type into 64 buckets; values of 64 or more
            // are not counted, and bucket 0 is left out of the printed list.
            try
            {
                var counts = new int[64];
                for (int i = 0; i < _data.Events.Count; i++)
                {
                    int t = (byte)_data.Events[i].Type;
                    if (t >= 0 && t < counts.Length) counts[t]++;
                }
                var sb = new System.Text.StringBuilder();
                for (int t = 1; t < counts.Length; t++)
                {
                    if (counts[t] <= 0) continue;
                    if (sb.Length > 0) sb.Append(", ");
                    sb.Append(((RecordEventType)(byte)t)).Append('=').Append(counts[t]);
                }
                Plugin.Log?.LogInfo($"事件统计: {sb}");
                Plugin.Log?.LogInfo($"世界生成物记录: {_data.Spawns.Count} 条 (物品 {_knownItems.Count}, 箱子 {_knownLuggage.Count}), 状态上限={_data.StatusCaps.Length} 项, 物品快照={_data.ItemSnapshots.Count}");
                if (_observationPerfSkipped > 0)
                    Plugin.Log?.LogInfo($"[录制优化] 大人数观察流性能模式：跳过 {_observationPerfSkipped} 条不含玩家角色的不可靠观察批次（202/204/200 全保留）。");
            }
            catch (Exception e) { Plugin.Log?.LogWarning($"输出事件统计失败: {e.Message}"); }
        }

        /// <summary>
        /// 收线时按本机轨迹重新计算本机自己的摘要(每 2 秒一条)。
        /// 摘要由样本确定性算出，补算与实时发出的完全一样。
        /// </summary>
        void RebuildSelfDigests()
        {
            // Removes every digest the local actor sent, then walks its samples and writes a
            // digest at the first sample at or after each 2000 ms mark counted from the previous
            // digest. Samples at 0, 500, 2000 and 2600 ms give digests at 0 and 2000 ms, with the
            // next at 4000 ms or later. Nothing is rebuilt when the local actor has no samples.
            try
            {
                int localActor = SafeLocalActor();
                // The actor number is cast to sbyte for the comparison, the same way the digests
                // below store it.
                _data.Digests.RemoveAll(d => d.FromActor == (sbyte)localActor);
                if (!_tracks.TryGetValue(localActor, out ActorTrack track) || track.Count == 0) return;
                int nextDigestTime = 0;
                for (int i = 0; i < track.Count; i++)
                {
                    CharacterSample sample = track.Samples[i];
                    if (sample.TimeMs < nextDigestTime) continue;
                    nextDigestTime = sample.TimeMs + 2000;
                    WitnessDigest d = new WitnessDigest();
                    d.SubjectActor = (sbyte)localActor;
                    d.FromActor = (sbyte)localActor;
                    d.TimeMs = sample.TimeMs;
                    d.Hash = RecordFile.ComputeDigest(sample);
                    _data.Digests.Add(d);
                }
            }
            catch (Exception e) { Plugin.Log?.LogWarning($"重算自身摘要失败: {e.Message}"); }
        }

        /// <summary>
        /// Throws the current session away without completing the journal: flags off, census
        /// stopped, journal ended, fresh empty data, no tracks and the voice session closed without
        /// data.
        /// </summary>
        public void Discard()
        {
            _recording = false;
            RecordingActive = false;
            StopWorldCensus();
            SpecialEventRecorder.End();
            RecordJournal.End(true);
            JournalPath = "";
            _data = new RecordData();
            _tracks.Clear();
            PeakRecord.VoiceCapture.EndSession(null);
        }

        /// <summary>
        /// 退出前自动封包：停掉正在录制的这一局，排上界面导出并当场写完。
        /// </summary>
        public static bool FinalizeAndExport()
        {
            if (_finalizeInProgress) return false; // 防重入
            _finalizeInProgress = true;
            // Stops the recording first so the journal holds the whole session and JournalPath is
            // set, then queues the export and writes it at once. It returns false when there is no
            // recorder, when no journal file exists (as after an empty recording was deleted) or
            // on any exception; the finally block always clears the guard.
            try
            {
            PeakRecorder pr = Instance;
            if (pr == null) return false;
            if (pr.IsRecording) pr.StopRecording();               // 补上录制尾
            RecordData data = pr.Data;
            string journal = pr.JournalPath;
            if (data == null || string.IsNullOrEmpty(journal) || !System.IO.File.Exists(journal)) return false;
            Plugin.Log?.LogInfo("退出前自动封包: 正在把当前录制导出为 .peakrec ...");
            RecordUI.QueueExport(data);
            // 同步兜底：把这一次刚排进去的导出当场写完，否则进程退出时队列没机会执行。
            RecordUI.FlushPendingExport();
            return true;
            }
            catch (Exception e) { Plugin.Log?.LogWarning("退出前自动封包失败: " + e.Message); return false; }
            finally { _finalizeInProgress = false; }
        }

        RecordManifest BuildManifest()
        {
            RecordManifest m = new RecordManifest();
            m.modVersion = Plugin.Version;
            m.gameVersion = Application.version;
            m.sessionId = SessionId;
            m.recordMode = (byte)EffectiveMode;
            m.frameRate = RecordSettings.FrameRateValue;
            m.voiceMode = (byte)RecordSettings.VoiceMode;
            m.ownerName = SafeNickName();
            m.ownerActor = SafeLocalActor();
            m.ownerUserId = SafeUserId();
            m.startUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            m.startServerTime = SessionStartServerMs;
            m.sceneName = SceneManager.GetActiveScene().name;
            m.levelIndex = TryGetLevelIndex();
            m.biomeId = TryGetBiomeId();
            m.mapSeed = TryGetMapSeed();
            m.ascent = Ascents.currentAscent;
            m.runSettings = SafeRunSettings();
            return m;
        }

        /// <summary>
        /// Uses the Photon nickname unless PlayerNameResolver calls it generic for this actor, in
        /// which case a non-empty local name replaces it; any failure gives Player.
        /// </summary>
        static string SafeNickName()
        {
            try
            {
                Photon.Realtime.Player localPlayer = PhotonNetwork.LocalPlayer;
                if (localPlayer == null) return "Player";
                string nickName = localPlayer.NickName;
                if (PlayerNameResolver.IsGeneric(nickName, localPlayer.ActorNumber))
                {
                    string localName = PlayerNameResolver.LocalName();
                    if (!string.IsNullOrEmpty(localName)) return localName;
                }
                return nickName;
            }
            catch { return "Player"; }
        }

        /// <summary>
        /// -1 when there is no local player or reading it throws.
        /// </summary>
        static int SafeLocalActor()
        {
            try { return PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : -1; }
            catch { return -1; }
        }

        public static int SafeLocalActorStatic() => SafeLocalActor();

        static string SafeUserId()
        {
            try { return PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.UserId : ""; }
            catch { return ""; }
        }

        /// <summary>
        /// Adds NextLevelService.debugLevelIndexOffset to the service's next-level index; -1 when
        /// the service is missing or throws.
        /// </summary>
        static int TryGetLevelIndex()
        {
            try
            {
                NextLevelService service = GameHandler.GetService<NextLevelService>();
                if (service != null) return service.NextLevelIndexOrFallback + NextLevelService.debugLevelIndexOffset;
            }
            catch { }
            return -1;
        }

        /// <summary>
        /// Looks up the biome only for a level index of 0 or more; otherwise, or on failure, it
        /// returns an empty string.
        /// </summary>
        static string TryGetBiomeId()
        {
            try
            {
                int level = TryGetLevelIndex();
                if (level >= 0) return SingletonAsset<MapBaker>.Instance.GetBiomeID(level);
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Searches the loaded scenes for a MapGenerator; -1 when none is found or the search
        /// throws.
        /// </summary>
        static int TryGetMapSeed()
        {
            try
            {
                MapGenerator generator = UnityEngine.Object.FindObjectOfType<MapGenerator>();
                if (generator != null) return generator.seed;
            }
            catch { }
            return -1;
        }

        /// <summary>
        /// Run settings as Base64 text so they fit a string field of the manifest; empty when there
        /// are none or reading fails.
        /// </summary>
        static string SafeRunSettings()
        {
            try
            {
                byte[] data = RunSettings.GetSerializedRunSettings();
                return data == null ? "" : Convert.ToBase64String(data);
            }
            catch { return ""; }
        }

        void Update()
        {
            // Voice capture ticks every frame, also while not recording.
            PeakRecord.VoiceCapture.Tick();
            if (!_recording) return;
            // No capture while a replay plays, even if a recording is still flagged as running.
            if (ReplayActive || (ReplayEngine.Instance != null && ReplayEngine.Instance.Active)) return;
            float dt = Time.deltaTime;

            SpecialEventRecorder.Tick(dt);
            TryRecordMarkerHotkey();

            // Roster poll every 2 seconds.
            _rosterTimer += dt;
            if (_rosterTimer >= 2f)
            {
                _rosterTimer = 0f;
                PollRosterChanges();
            }

            TickDelayedCensus(dt);

            // Sample interval in seconds: at 20 Hz it is 0.05, so a 0.12 s frame runs DoSamples
            // twice and carries 0.02 s over. Max(1, …) keeps a zero or negative rate from dividing
            // by zero.
            float interval = 1f / Mathf.Max(1, RecordSettings.FrameRateValue);
            _sampleAccumulator += dt;
            while (_sampleAccumulator >= interval)
            {
                _sampleAccumulator -= interval;
                DoSamples();
            }

            // Item snapshots, scene census, inventories and skeletons are captured only when
            // network-event capture is off.
            bool netEventsDisabled = !RecordSettings.NetEventsEnabled;
            if (netEventsDisabled)
            {
                _itemSnapshotTimer += dt;
                if (_itemSnapshotTimer >= RecordTuning.ItemInterval)
                {
                    _itemSnapshotTimer = 0f;
                    CaptureItemSnapshot();
                }
            }

            // Runs on every interval, but CaptureLocalObservationStreams itself returns at once
            // when network-event capture is off.
            _syncCaptureTimer += dt;
            if (_syncCaptureTimer >= RecordTuning.SyncCaptureInterval)
            {
                _syncCaptureTimer = 0f;
                CaptureLocalObservationStreams();
            }

            if (netEventsDisabled)
            {
                _sceneItemTimer += dt;
                if (_sceneItemTimer >= RecordTuning.SceneItemInterval)
                {
                    _sceneItemTimer = 0f;
                    // Census time is session ms clamped to 0.
                    CaptureSceneItems(Mathf.Max(0, NetworkTimeMs() + TimeOffsetMs - SessionStartServerMs));
                }
                // A census asked for through RequestSceneCensus runs here on top of the timed one.
                if (_censusDirty) { _censusDirty = false; CaptureSceneItems(Mathf.Max(0, NetworkTimeMs() + TimeOffsetMs - SessionStartServerMs)); }

                _inventoryTimer += dt;
                if (_inventoryTimer >= 0.5f)
                {
                    _inventoryTimer = 0f;
                    // Inventory every 0.5 seconds.
                    CaptureInventory();
                }

                _skeletonTimer += dt;
                if (_skeletonTimer >= RecordTuning.SkeletonInterval)
                {
                    _skeletonTimer = 0f;
                    CaptureSkeletons();
                }
            }

            _campfireTimer += dt;
            // Campfire poll once per second; OnCampfireState writes only changes.
            if (_campfireTimer >= 1f) { _campfireTimer = 0f; CaptureCampfires(); }

            _digestTimer += dt;
            // Local digest every 2 seconds.
            if (_digestTimer >= 2f) { _digestTimer = 0f; EmitDigests(); }

            // Voice data is collected, pending events are moved once 64 have queued, then the
            // journal advances by this frame's time.
            PeakRecord.VoiceCapture.Harvest(_data);
            FlushPendingEvents();
            RecordJournal.Tick(_data, dt);
        }

        /// <summary>标记热键只负责把一个轻量事件写进录制事件流；不会暂停游戏或录制流程。</summary>
        void TryRecordMarkerHotkey()
        {
            // Does nothing when the marker key is None or not pressed this frame, or while the
            // recorder window is open, text is being edited or a replay is active; errors are
            // logged, not thrown.
            try
            {
                KeyCode key = RecordSettings.MarkerKeyValue;
                if (key == KeyCode.None || !Input.GetKeyDown(key)) return;
                if (RecordUI.WindowOpen || RecordUI.IsEditingText || ReplayActive) return;
                AddMarker("");
            }
            catch (Exception e) { Plugin.Log?.LogWarning($"录制标记热键检查失败: {e.Message}"); }
        }

        /// <summary>
        /// Marker from the hotkey or UI: logged and shown as an in-game notification.
        /// </summary>
        public void AddMarker(string label)
        {
            AddMarkerCore(label, true, false);
        }

        /// <summary>
        /// Marker for special events: logged with a prefix and never shown as a notification.
        /// </summary>
        internal void AddSpecialMarker(string label)
        {
            AddMarkerCore(label, false, true);
        }

        /// <summary>
        /// Trims the label and cuts it to 40 characters, stamps the current session time with actor
        /// -1 and queues it directly, so no cooldown applies, only the per-second cap. The
        /// notification receives the trimmed label without the 40-character cut.
        /// </summary>
        void AddMarkerCore(string label, bool notify, bool special)
        {
            if (!_recording) return;
            try
            {
                string text = (label ?? "").Trim();
                if (text.Length > 40) text = text.Substring(0, 40);
                RecordEvent evt = new RecordEvent();
                evt.Type = RecordEventType.Marker;
                evt.TimeMs = Mathf.Max(0, NetworkTimeMs() + TimeOffsetMs - SessionStartServerMs);
                evt.Actor = -1; // 标记是系统事件
                evt.Text = text;
                Queue(evt);
                if (special)
                {
                    Plugin.Log?.LogInfo($"[特殊事件] {evt.TimeMs / 1000f:F1}s {text}");
                    return;
                }
                Plugin.Log?.LogInfo($"录制标记: {evt.TimeMs / 1000f:F1}s" + (string.IsNullOrEmpty(evt.Text) ? "" : $" ({evt.Text})"));
                if (notify) ShowMarkerNotification(evt.TimeMs, (label ?? "").Trim());
            }
            catch (Exception e) { Plugin.Log?.LogWarning((special ? "[特殊事件] " : "") + "添加录制标记失败: " + e.Message); }
        }

        /// <summary>
        /// Finds the first UI_Notifications object, inactive ones included, caches it in a static
        /// field and adds the text; without one it does nothing, and every exception is swallowed.
        /// </summary>
        static void ShowMarkerNotification(int timeMs, string label)
        {
            try
            {
                if (_notificationUi == null)
                {
                    UI_Notifications[] found = UnityEngine.Object.FindObjectsByType<UI_Notifications>(FindObjectsInactive.Include, FindObjectsSortMode.None);
                    _notificationUi = found != null && found.Length > 0 ? found[0] : null;
                }
                if (_notificationUi == null) return;
                string text = "PeakRecord 已添加标记 · " + FormatMarkerClock(timeMs);
                if (!string.IsNullOrEmpty(label)) text = text + " · " + label;
                _notificationUi.AddNotification(text);
            }
            catch { }
        }

        /// <summary>
        /// Formats session ms as mm:ss, with an hours field once an hour is reached: 65000 ms gives
        /// 01:05 and 3725000 ms gives 1:02:05. Negative input counts as 0.
        /// </summary>
        static string FormatMarkerClock(int timeMs)
        {
            int totalSeconds = Mathf.Max(0, timeMs) / 1000;
            int hours = totalSeconds / 3600;
            int minutes = totalSeconds % 3600 / 60;
            int seconds = totalSeconds % 60;
            if (hours > 0) return $"{hours}:{minutes:00}:{seconds:00}";
            return $"{minutes:00}:{seconds:00}";
        }

        /// <summary>
        /// The static flag is set before the coroutine starts, so a later recording does not start
        /// another; a failed start clears it again.
        /// </summary>
        void StartPingWarmupOnce()
        {
            if (_pingWarmAttempted) return;
            _pingWarmAttempted = true;
            try { StartCoroutine(WarmPingPathOnce()); }
            catch (Exception e)
            {
                _pingWarmAttempted = false;
                Plugin.Log?.LogWarning("首次 ping 预热启动失败: " + e.Message);
            }
        }

        /// <summary>等待本机角色与 PointPinger 就绪(最多 5 秒)，然后做一次 ping 渲染预热。</summary>
        System.Collections.IEnumerator WarmPingPathOnce()
        {
            // The first yield waits one frame. Then it checks every 0.25 s, up to 20 times over 5
            // s, for a local character with a main renderer material and a PointPinger with a
            // prefab; if recording stops or a replay starts it gives up and clears the flag for a
            // later retry.
            yield return null;
            var wait = new WaitForSeconds(0.25f);
            Character local = null;
            PointPinger pinger = null;
            for (float waited = 0f; waited < 5f; waited += 0.25f)
            {
                if (!_recording || ReplayActive)
                {
                    _pingWarmAttempted = false;
                    Plugin.Log?.LogInfo("首次 ping 预热被跳过: 录制已经结束。");
                    yield break;
                }
                bool ready = false;
                try
                {
                    local = Character.localCharacter;
                    pinger = FindPointPingerForWarmup(local);
                    ready = local != null && local.refs != null && local.refs.mainRenderer != null
                            && local.refs.mainRenderer.sharedMaterial != null
                            && pinger != null && pinger.pointPrefab != null;
                }
                catch { }
                if (ready) break;
                // Cleared after each failed check, so after the last try the test below sees null
                // and reports the timeout.
                local = null;
                pinger = null;
                yield return wait;
            }
            if (local == null || pinger == null || pinger.pointPrefab == null)
            {
                _pingWarmAttempted = false;
                Plugin.Log?.LogWarning("首次 ping 预热被跳过: 5 秒内没有找到本机角色 / PointPinger / pointPrefab, 下次录制会重试。");
                yield break;
            }
            bool done = false;
            // Exceptions from the warm-up are logged; done stays false and the flag is cleared for
            // a retry.
            try { done = RunPingWarmup(local, pinger); }
            catch (Exception e) { Plugin.Log?.LogWarning("首次 ping 预热失败(不影响录制): " + e.Message); }
            if (done)
                Plugin.Log?.LogInfo("首次 ping 预热完成: `_PointPing` 角色材质变体、点精灵材质与 RPC 参数序列化都已预热。");
            else
            {
                _pingWarmAttempted = false;
                Plugin.Log?.LogWarning("首次 ping 预热未完成(缺少角色材质 / 预制体), 下次录制会重试。");
            }
        }

        /// <summary>
        /// Looks on the character, then among its children including inactive ones, then takes the
        /// first PointPinger in the scene.
        /// </summary>
        static PointPinger FindPointPingerForWarmup(Character local)
        {
            try
            {
                if (local != null)
                {
                    PointPinger pinger = local.GetComponent<PointPinger>();
                    if (pinger == null) pinger = local.GetComponentInChildren<PointPinger>(true);
                    if (pinger != null) return pinger;
                }
            }
            catch { }
            try
            {
                PointPinger[] pingers = UnityEngine.Object.FindObjectsByType<PointPinger>(FindObjectsInactive.Include, FindObjectsSortMode.None);
                if (pingers != null && pingers.Length > 0) return pingers[0];
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Serialises a sample pair of vectors as RPC arguments, then instantiates the ping prefab
        /// far below the map, muted and with particles stopped, and renders it twice into a 1×1
        /// texture: once with its own material, once with a copy of the player's material with
        /// _PointPing set to 1. Every object it creates is destroyed in the finally block, also
        /// when it returns false early.
        /// </summary>
        static bool RunPingWarmup(Character local, PointPinger pinger)
        {
            GameObject instance = null;
            Material warmMat = null, originalPrefabMat = null, shared = null;
            RenderTexture warmRt = null;
            Camera warmCamera = null;
            try
            {
                PunCodec.SerializeArgs(new object[] { Vector3.zero, Vector3.up });

                Material playerMat = local.refs.mainRenderer.sharedMaterial;
                if (playerMat == null) return false;
                GameObject prefab = pinger.pointPrefab;
                if (prefab == null) return false;
                PointPing prefabPing = prefab.GetComponent<PointPing>();
                if (prefabPing == null) prefabPing = prefab.GetComponentInChildren<PointPing>(true);
                if (prefabPing == null || prefabPing.renderer == null) return false;

                // 6000 units below the origin, far from where play happens.
                Vector3 farAway = new Vector3(0f, -6000f, 0f);
                instance = UnityEngine.Object.Instantiate(prefab, farAway, Quaternion.identity);
                instance.name = "PeakRecord_PingWarmup";
                // 先静音并保持 inactive，避免触发音频与粒子。
                instance.SetActive(false);
                // Audio is muted and particles cleared before the instance is ever activated for
                // rendering.
                AudioSource[] audio = instance.GetComponentsInChildren<AudioSource>(true);
                for (int i = 0; i < audio.Length; i++)
                {
                    audio[i].mute = true;
                    audio[i].volume = 0f;
                }
                ParticleSystem[] particles = instance.GetComponentsInChildren<ParticleSystem>(true);
                for (int i = 0; i < particles.Length; i++)
                {
                    var main = particles[i].main;
                    main.playOnAwake = false;
                    particles[i].Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
                PointPing ping = instance.GetComponentInChildren<PointPing>(true);
                if (ping == null || ping.renderer == null) return false;
                MeshRenderer realRenderer = ping.renderer;
                originalPrefabMat = ping.material;
                // The first frame is rendered only if a material exists on the ping or on its
                // renderer.
                shared = originalPrefabMat != null ? originalPrefabMat : realRenderer.sharedMaterial;

                warmMat = UnityEngine.Object.Instantiate(playerMat);
                warmMat.SetFloat(Shader.PropertyToID("_PointPing"), 1f);

                // 1×1 target with a 16-bit depth buffer; the rendered image is never read.
                warmRt = new RenderTexture(1, 1, 16, RenderTextureFormat.ARGB32);
                warmRt.name = "PeakRecord_PingWarmupRT";
                warmRt.Create();
                GameObject camObj = new GameObject("PeakRecord_PingWarmupCamera");
                camObj.hideFlags = HideFlags.HideAndDontSave;
                warmCamera = camObj.AddComponent<Camera>();
                // Kept disabled so it draws only on the explicit Render calls.
                warmCamera.enabled = false;
                warmCamera.clearFlags = CameraClearFlags.SolidColor;
                warmCamera.backgroundColor = Color.black;
                warmCamera.targetTexture = warmRt;
                warmCamera.nearClipPlane = 0.1f;
                warmCamera.farClipPlane = 10f;
                warmCamera.allowHDR = false;
                warmCamera.allowMSAA = false;
                // The mask covers the instance layer and the layer of each of its renderers, so
                // only those are drawn; an instance on layer 0 with a child renderer on layer 9
                // gives 1 | 512 = 513.
                int cullingMask = 1 << instance.layer;
                Renderer[] realRenderers = instance.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < realRenderers.Length; i++) cullingMask |= 1 << realRenderers[i].gameObject.layer;
                warmCamera.cullingMask = cullingMask;
                // The camera sits 2 units behind the instance on the z axis, looking at it, inside
                // its 0.1 to 10 clip range.
                Vector3 cameraPos = farAway + new Vector3(0f, 0f, -2f);
                warmCamera.transform.position = cameraPos;
                warmCamera.transform.rotation = Quaternion.LookRotation(farAway - cameraPos, Vector3.up);

                instance.transform.position = farAway;
                instance.transform.rotation = Quaternion.identity;
                instance.transform.localScale = Vector3.one * 6f;
                if (shared != null)
                    RenderPingWarmupFrame(instance, warmCamera);
                if (originalPrefabMat == null && ping.material != null)
                    originalPrefabMat = ping.material;
                // Second frame with the warm material assigned to the ping renderer.
                realRenderer.sharedMaterial = warmMat;
                RenderPingWarmupFrame(instance, warmCamera);
                return true;
            }
            finally
            {
                if (instance != null) UnityEngine.Object.Destroy(instance);
                if (warmMat != null) UnityEngine.Object.Destroy(warmMat);
                if (originalPrefabMat != null) UnityEngine.Object.Destroy(originalPrefabMat);
                if (warmCamera != null)
                {
                    warmCamera.targetTexture = null;
                    UnityEngine.Object.Destroy(warmCamera.gameObject);
                }
                if (warmRt != null) { warmRt.Release(); UnityEngine.Object.Destroy(warmRt); }
            }
        }

        /// <summary>
        /// Render 前先激活临时实例，渲染后立刻关闭。
        /// </summary>
        static void RenderPingWarmupFrame(GameObject instance, Camera warmCamera)
        {
            // The finally block switches the instance off again even if Render throws.
            try
            {
                instance.SetActive(true);
                warmCamera.Render();
            }
            finally
            {
                if (instance != null) instance.SetActive(false);
            }
        }

        /// <summary>
        /// Counts the startup timer down and runs the census when it reaches zero. A newly seen
        /// player raises _worldCensusDirty, which sets the timer back to 0.5 s, so several joins
        /// within half a second lead to one census 0.5 s after the last of them.
        /// </summary>
        void TickDelayedCensus(float dt)
        {
            try
            {
                if (_startupCensusTimer > 0f)
                {
                    _startupCensusTimer -= dt;
                    if (_startupCensusTimer <= 0f)
                    {
                        _startupCensusTimer = 0f;
                        // A dirty flag raised before this census is cleared, because the census
                        // about to run covers it.
                        if (_worldCensusDirty) _worldCensusDirty = false;
                        RunWorldCensus("开录后延迟普查");
                    }
                }
                if (_worldCensusDirty)
                {
                    _worldCensusDirty = false;
                    _startupCensusTimer = 0.5f;
                }
            }
            catch (Exception e) { Plugin.Log?.LogWarning("延迟普查失败: " + e.Message); }
        }

        void RunWorldCensus(string reason)
        {
            // Ignored when not recording or during a replay.
            if (!_recording || ReplayActive) return;
            // One census coroutine runs at a time; later requests fold into a single pending
            // rerun.
            if (_worldCensusRoutine != null)
            {
                _worldCensusPending = true;
                return;
            }
            try { _worldCensusRoutine = StartCoroutine(WorldCensusRoutine(reason)); }
            catch (Exception e)
            {
                _worldCensusRoutine = null;
                Plugin.Log?.LogWarning($"{reason} 启动失败: {e.Message}");
            }
        }

        System.Collections.IEnumerator WorldCensusRoutine(string reason)
        {
            // One session time taken at the start stamps every record of this pass, even though
            // the pass is spread over several frames.
            int nowMs = Mathf.Max(0, NetworkTimeMs() + TimeOffsetMs - SessionStartServerMs);
            CaptureCampfires();
            yield return null;

            int processed = 0;
            try
            {
                // Works on a copy of the active item list so items added or removed during the
                // yields do not disturb the loop.
                System.Collections.Generic.List<Item> itemSnapshot =
                    Item.ALL_ACTIVE_ITEMS == null ? new System.Collections.Generic.List<Item>() :
                    new System.Collections.Generic.List<Item>(Item.ALL_ACTIVE_ITEMS);
                var alive = new System.Collections.Generic.HashSet<int>();
                for (int i = 0; i < itemSnapshot.Count; i++)
                {
                    // Leaves as soon as the recording stops or a replay starts; the finally block
                    // still clears the routine handle.
                    if (!_recording || ReplayActive) { _worldCensusRoutine = null; yield break; }
                    var item = itemSnapshot[i];
                    if (item == null || item.data == null) continue;
                    alive.Add(item.GetInstanceID());
                    CaptureWorldItem(item, nowMs);
                    // Yields after every 8 items to spread the work over frames.
                    if ((++processed & 7) == 0) yield return null;
                }
                // 只有数量发生增删时才做消失对账。
                yield return null;
                // _knownItems keeps entries of vanished items, so once one is gone the counts
                // differ on every later pass, and the Removed test keeps the first removal time.
                // With 10 known and 9 alive, the one missing from alive is marked Removed with
                // this pass's time.
                if (alive.Count != _knownItems.Count)
                {
                    var gone = new System.Collections.Generic.List<int>(_knownItems.Keys);
                    for (int i = 0; i < gone.Count; i++)
                        if (!alive.Contains(gone[i]))
                        {
                            var record = _data.Spawns[_knownItems[gone[i]]];
                            if (!record.Removed)
                            {
                                record.Removed = true;
                                record.RemovedTimeMs = nowMs;
                            }
                        }
                }
                yield return null;

                System.Collections.Generic.List<Luggage> luggageSnapshot =
                    Luggage.ALL_LUGGAGE == null ? new System.Collections.Generic.List<Luggage>() :
                    new System.Collections.Generic.List<Luggage>(Luggage.ALL_LUGGAGE);
                for (int i = 0; i < luggageSnapshot.Count; i++)
                {
                    if (!_recording || ReplayActive) { _worldCensusRoutine = null; yield break; }
                    CaptureWorldLuggage(luggageSnapshot[i], nowMs);
                    // Yields when i is a multiple of 16, the first box included.
                    if ((i & 15) == 0) yield return null;
                }
                Plugin.Log?.LogInfo($"{reason}: 已完成分帧世界状态补查(篝火 {_lastCampfireLit.Count} 个, 物品 {_knownItems.Count}, 箱子 {_knownLuggage.Count})。");
            }
            finally
            {
                // Cleared on every exit, the early yield breaks included, so a later
                // RunWorldCensus can start again.
                _worldCensusRoutine = null;
            }
            // A census requested while this one ran starts now, once.
            if (_worldCensusPending && _recording && !ReplayActive)
            {
                _worldCensusPending = false;
                RunWorldCensus("玩家加入(合并)");
            }
        }

        void StopWorldCensus()
        {
            _worldCensusPending = false;
            if (_worldCensusRoutine != null)
            {
                try { StopCoroutine(_worldCensusRoutine); } catch { }
                _worldCensusRoutine = null;
            }
        }

        /// <summary>
        /// On each call it may add a LineSnapshot for the longest line on the item; the spawn
        /// record itself is written once per instance id per recording.
        /// </summary>
        void CaptureWorldItem(Item item, int nowMs)
        {
            if (item == null || item.data == null) return;
            Guid guid = item.data.guid;
            int inst = item.GetInstanceID();

            // 记录物品上最长的一条折线(如绳索)。
            try
            {
                LineRenderer[] lrs = item.GetComponentsInChildren<LineRenderer>(false);
                LineRenderer best = null;
                Vector3[] bestPts = null; float bestLen = 0f;
                for (int i = 0; i < lrs.Length; i++)
                {
                    LineRenderer lr = lrs[i];
                    if (lr == null || !lr.enabled || lr.positionCount < 2) continue;
                    int n = lr.positionCount;
                    // Keeps about 24 points: 100 points give a step of 4 and 25 kept points
                    // (indices 0, 4, …, 96), while 24 or fewer are all kept.
                    int sampleStep = n > 24 ? n / 24 : 1;
                    var pts = new System.Collections.Generic.List<Vector3>();
                    for (int k = 0; k < n; k += sampleStep)
                    {
                        // Local-space positions are turned into world positions, so every snapshot
                        // is in world space.
                        Vector3 p = lr.useWorldSpace ? lr.GetPosition(k)
                            : lr.transform.TransformPoint(lr.GetPosition(k));
                        pts.Add(p);
                    }
                    if (pts.Count < 2) continue;
                    float len = 0f;
                    for (int k = 1; k < pts.Count; k++) len += Vector3.Distance(pts[k - 1], pts[k]);
                    // Lines shorter than 0.75 or longer than 60 units are ignored; of the rest the
                    // longest wins.
                    if (len < 0.75f || len > 60f) continue;
                    if (len > bestLen) { bestLen = len; best = lr; bestPts = pts.ToArray(); }
                }
                if (best != null && bestPts != null)
                {
                    var snap = new LineSnapshot();
                    snap.TimeMs = nowMs;
                    snap.Guid = guid;
                    snap.Points = bestPts;
                    _data.Lines.Add(snap);
                }
            }
            catch { }

            // An item already in _knownItems gets no second spawn record.
            if (_knownItems.ContainsKey(inst)) return;
            var record = new WorldSpawnRecord();
            record.TimeMs = nowMs;
            record.Kind = 0;
            record.Guid = guid;
            record.ItemId = item.itemID;
            int slot;
            // Takes the census slot from CaptureSceneItems when that pass saw the same instance,
            // else -1.
            record.Slot = _itemSlotByInstance.TryGetValue(inst, out slot) ? slot : -1;
            try { record.ViewId = item.photonView.ViewID; } catch { }
            Vector3 pos = item.transform.position;
            record.Px = pos.x; record.Py = pos.y; record.Pz = pos.z;
            record.Yaw = HalfUtil.Encode(item.transform.eulerAngles.y);
            record.Pitch = HalfUtil.Encode(item.transform.eulerAngles.x);
            record.Roll = HalfUtil.Encode(item.transform.eulerAngles.z);
            try { record.Name = item.gameObject.name.Replace("(Clone)", "").Trim(); } catch { }
            // The index is read before Add, so it points at the record being added.
            _knownItems[inst] = _data.Spawns.Count;
            _data.Spawns.Add(record);
        }

        /// <summary>
        /// Luggage is Kind 1, written once per instance id, with yaw only and the Photon view
        /// identity.
        /// </summary>
        void CaptureWorldLuggage(Luggage box, int nowMs)
        {
            if (box == null) return;
            int inst = box.GetInstanceID();
            if (_knownLuggage.ContainsKey(inst)) return;
            var record = new WorldSpawnRecord();
            record.TimeMs = nowMs;
            record.Kind = 1;
            Vector3 pos = box.transform.position;
            record.Px = pos.x; record.Py = pos.y; record.Pz = pos.z;
            record.Yaw = HalfUtil.Encode(box.transform.eulerAngles.y);
            try { record.Name = box.displayName; } catch { }
            FillViewIdentity(record, box.photonView);
            _knownLuggage[inst] = _data.Spawns.Count;
            _data.Spawns.Add(record);
        }

        /// <summary>
        /// Polls PlayerList every 2 seconds while in a room or in offline mode. New actors are
        /// added to the roster and schedule a world census; actors that return after leaving get
        /// PlayerJoined again. Tracked actors no longer listed get PlayerLeft, and any change
        /// refreshes the roster.
        /// </summary>
        void PollRosterChanges()
        {
            if (!_recording || ReplayActive) return;
            try
            {
                bool connected;
                try { connected = PhotonNetwork.InRoom || PhotonNetwork.OfflineMode; }
                catch { return; }
                if (!connected) return;

                Photon.Realtime.Player[] players = PhotonNetwork.PlayerList;
                if (players == null) return;

                bool rosterChanged = false;
                _polledActors.Clear();
                for (int i = 0; i < players.Length; i++)
                {
                    Photon.Realtime.Player player = players[i];
                    if (player == null || player.ActorNumber <= 0) continue;
                    int actor = player.ActorNumber;
                    _polledActors.Add(actor);
                    // 之前记过离开、现在又回到房间的玩家：重新发出 PlayerJoined。
                    if (_leftActors.Remove(actor))
                    {
                        // The earlier announcement is forgotten so the returning player is
                        // announced again; without a track the announcement is left to GetTrack.
                        _joinedAnnounced.Remove(actor);
                        if (_tracks.ContainsKey(actor) && _joinedAnnounced.Add(actor))
                            AddEvent(RecordEventType.PlayerJoined, actor, null);
                    }
                    if (_rosterSeen.Add(actor))
                    {
                        // A newly seen actor sets _worldCensusDirty, so TickDelayedCensus reruns
                        // the world census shortly after.
                        rosterChanged = true;
                        MergeRosterActor(actor, player.NickName, player.UserId);
                        _worldCensusDirty = true;
                        Identify.OnNewPlayerDetected(actor);
                        if (_tracks.ContainsKey(actor) && _joinedAnnounced.Add(actor))
                            AddEvent(RecordEventType.PlayerJoined, actor, null);
                    }
                }

                // 只有刷新确认过当前 PlayerList 后才判离开。偶发空 PlayerList 不会被误当成全员离开。
                if (_polledActors.Count == 0) return;
                // Only actors that have a track and are not yet marked left can get PlayerLeft
                // here.
                foreach (int actor in _rosterSeen)
                {
                    if (_polledActors.Contains(actor) || _leftActors.Contains(actor) || !_tracks.ContainsKey(actor))
                        continue;
                    MarkPlayerLeft(actor, "离开房间");
                    rosterChanged = true;
                }
                if (rosterChanged) RefreshRoster();
            }
            catch (Exception e) { Plugin.Log?.LogWarning("刷新玩家名册失败: " + e.Message); }
        }

        /// <summary>
        /// _leftActors.Add fails for an actor already marked, so the roster poll and DoSamples
        /// together write at most one PlayerLeft per departure; actors 0 or below are ignored.
        /// </summary>
        void MarkPlayerLeft(int actor, string reason)
        {
            try
            {
                if (actor <= 0 || !_leftActors.Add(actor)) return;
                AddEvent(RecordEventType.PlayerLeft, actor, null);
                Plugin.Log?.LogInfo($"玩家 {actor} 已离开({reason}), 已记录 PlayerLeft。");
            }
            catch (Exception e) { Plugin.Log?.LogWarning("记录玩家离开失败: " + e.Message); }
        }

        /// <summary>
        /// Clears the join and leave bookkeeping and marks current players as seen, so
        /// PollRosterChanges does not report them as new; they still get PlayerJoined when GetTrack
        /// first creates their track.
        /// </summary>
        void SeedRosterSeen()
        {
            _rosterSeen.Clear();
            _leftActors.Clear();
            _joinedAnnounced.Clear();
            _presentActors.Clear();
            try
            {
                Photon.Realtime.Player[] players = PhotonNetwork.PlayerList;
                if (players == null) return;
                for (int i = 0; i < players.Length; i++)
                    if (players[i] != null && players[i].ActorNumber > 0)
                        _rosterSeen.Add(players[i].ActorNumber);
            }
            catch { }
        }

        void DoSamples()
        {
            int nowMs = NetworkTimeMs() + TimeOffsetMs;
            // Session ms: a local clock of 75000, offset 0 and base 70000 give 5000; if the last
            // sample was also at 5000 this one is written as 5001.
            int replayTimeMs = Mathf.Max(0, nowMs - SessionStartServerMs);
            if (replayTimeMs <= (int)_lastSampleTimeMs) replayTimeMs = (int)_lastSampleTimeMs + 1; // 严格递增,免并列
            _lastSampleTimeMs = replayTimeMs;
            // EffectiveMode is fixed to Full, so captureAll is true and every actor reaching that
            // check is sampled.
            bool captureAll = EffectiveMode == RecordMode.Full;
            int local = SafeLocalActor();
            List<Character> characters = Character.AllCharacters;
            _presentActors.Clear();
            _playerViewIds.Clear();
            for (int i = 0; i < characters.Count; i++)
            {
                Character c = characters[i];
                if (c == null || c.isBot) continue;
                int actor;
                try { actor = c.photonView.Owner.ActorNumber; }
                catch { continue; }
                // View ids are collected before the observer check, so views of observer
                // characters are also in _playerViewIds.
                try
                {
                    if (c.photonView != null && c.photonView.ViewID != 0)
                        _playerViewIds.Add(c.photonView.ViewID);
                }
                catch { }
                // Observer actors get no track and do not count as present.
                if (NetReplay.IsObserverActor(actor)) continue;
                _presentActors.Add(actor);
                // 还没初始化完的角色不具备可读状态，跳过采样/事件检测。
                if (c.refs == null || c.data == null) continue;
                if (!captureAll && actor != local) continue;
                CharacterSample sample = SampleCharacter(c, replayTimeMs);
                ActorTrack track = GetTrack(actor, c);
                track.Samples.Add(sample);
                // DetectEvents compares against _lastSamples, so the new sample is stored only
                // after it runs.
                DetectEvents(actor, c, sample);
                _lastSamples[actor] = sample;
            }

            // A tracked actor with no character on this tick is marked left, but only while the
            // character list is non-empty, so an empty list does not mark everyone as gone.
            if (characters != null && characters.Count > 0 && _tracks.Count > 0)
            {
                foreach (KeyValuePair<int, ActorTrack> pair in _tracks)
                {
                    int actor = pair.Key;
                    if (_leftActors.Contains(actor) || _presentActors.Contains(actor)) continue;
                    MarkPlayerLeft(actor, "角色消失");
                }
            }
        }

        /// <summary>
        /// Returns the actor's track, creating it on first use with a 16384-sample capacity,
        /// identity, color and customisation; a new track is added to _data.Tracks and the roster
        /// and gets PlayerJoined once.
        /// </summary>
        ActorTrack GetTrack(int actor, Character c)
        {
            ActorTrack track;
            if (_tracks.TryGetValue(actor, out track)) return track;
            track = new ActorTrack();
            track.Actor = actor;
            track.Samples.Capacity = 16384;
            track.IsLocalOwner = actor == SafeLocalActor();
            track.UserId = SafeCharacterUserId(c);
            track.PlayerName = PlayerNameResolver.Resolve(track.UserId, SafeCharacterName(c, actor), actor);
            track.Color = GetCharacterColor(c);
            try { track.ViewId = c.photonView.ViewID; } catch { }
            FillCustomizationIndices(track, c);
            _tracks[actor] = track;
            _data.Tracks.Add(track);
            MergeRosterActor(actor, track.PlayerName, track.UserId);
            if (_joinedAnnounced.Add(actor)) AddEvent(RecordEventType.PlayerJoined, actor, c);
            return track;
        }

        /// <summary>
        /// Falls back to Player plus the actor number when the name is empty or reading it throws.
        /// </summary>
        static string SafeCharacterName(Character c, int actor)
        {
            try { return string.IsNullOrEmpty(c.characterName) ? "Player " + actor : c.characterName; }
            catch { return "Player " + actor; }
        }

        /// <summary>
        /// Empty when the owner is missing or reading it throws.
        /// </summary>
        static string SafeCharacterUserId(Character c)
        {
            try
            {
                Photon.Realtime.Player owner = c.photonView.Owner;
                return owner != null ? owner.UserId : "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// 读取角色的头标颜色。优先使用角色自己的 customization.PlayerColor。
        /// 全黑/无效时退回按 Actor 取色板。
        /// </summary>
        public static Color GetCharacterColor(Character c)
        {
            // A player color counts when alpha is above 0.01 and r+g+b above 0.05; each channel is
            // then raised to at least 0.25 and alpha set to 1, so (0.1, 0.6, 0.0) becomes (0.25,
            // 0.6, 0.25, 1). Otherwise the palette entry for the absolute actor number modulo 8 is
            // used, or entry 0 when the owner cannot be read.
            try
            {
                if (c != null && c.refs != null && c.refs.customization != null)
                {
                    Color pc = c.refs.customization.PlayerColor;
                    if (pc.a > 0.01f && pc.r + pc.g + pc.b > 0.05f)
                        return new Color(Mathf.Max(pc.r, 0.25f), Mathf.Max(pc.g, 0.25f), Mathf.Max(pc.b, 0.25f), 1f);
                }
            }
            catch { }
            int actor = 0;
            // Actor 10 picks Palette[2].
            try { actor = Mathf.Abs(c.photonView.Owner.ActorNumber) % Palette.Length; } catch { }
            return Palette[actor];
        }

        /// <summary>按 Actor 取色的备用色板。</summary>
        public static readonly Color[] Palette = new Color[]
        {
            new Color(0.95f, 0.35f, 0.30f), // 红
            new Color(0.35f, 0.65f, 0.95f), // 蓝
            new Color(0.45f, 0.85f, 0.40f), // 绿
            new Color(0.95f, 0.80f, 0.30f), // 黄
            new Color(0.75f, 0.45f, 0.95f), // 紫
            new Color(0.35f, 0.85f, 0.85f), // 青
            new Color(0.95f, 0.55f, 0.85f), // 粉
            new Color(0.85f, 0.85f, 0.85f), // 灰
        };

        /// <summary>
        /// Reads the owner's saved customisation through PersistentPlayerDataService. If none is
        /// found it logs and returns, leaving the track's indices, visibility mask, mesh name,
        /// color fields and renderer list at their defaults. Any later exception is swallowed.
        /// </summary>
        static void FillCustomizationIndices(ActorTrack track, Character c)
        {
            try
            {
                CharacterCustomizationData data = null;
                try
                {
                    PersistentPlayerDataService svc = GameHandler.GetService<PersistentPlayerDataService>();
                    if (svc != null && c.photonView != null && c.photonView.Owner != null)
                    {
                        PersistentPlayerData pd = svc.GetPlayerData(c.photonView.Owner);
                        if (pd != null) data = pd.customizationData;
                    }
                }
                catch { }
                if (data == null)
                {
                    Plugin.Log?.LogWarning($"未能读取玩家 {track.Actor} 的外观数据(将使用默认外观)。");
                    return;
                }
                // Indices are clamped into the byte range 0 to 254.
                track.SkinIndex = ClampIndex(data.currentSkin);
                track.EyesIndex = ClampIndex(data.currentEyes);
                track.MouthIndex = ClampIndex(data.currentMouth);
                track.AccessoryIndex = ClampIndex(data.currentAccessory);
                track.OutfitIndex = ClampIndex(data.currentOutfit);
                track.HatIndex = ClampIndex(data.currentHat);
                track.SashIndex = ClampIndex(data.currentSash);
                track.MedalIndex = ClampIndex(data.currentMedal);
                if (c.refs != null && c.refs.customization != null && c.refs.customization.refs != null)
                {
                    CustomizationRefs refs = c.refs.customization.refs;
                    track.VisibilityMask = CharacterVisualState.Capture(refs);
                    track.MeshName = CharacterVisualState.CaptureMeshName(refs);
                }
                Color color = GetCharacterColor(c);
                track.ColorR = HalfUtil.Encode(color.r);
                track.ColorG = HalfUtil.Encode(color.g);
                track.ColorB = HalfUtil.Encode(color.b);

                Plugin.Log?.LogInfo($"记录外观 [玩家 {track.Actor}] 皮肤={track.SkinIndex} 眼={track.EyesIndex} "
                    + $"嘴={track.MouthIndex} 配件={track.AccessoryIndex} 套装={track.OutfitIndex} "
                    + $"帽={track.HatIndex} 饰带={track.SashIndex} 勋章={track.MedalIndex} "
                    + $"掩码=0x{track.VisibilityMask:X4} 网格={track.MeshName}");
                CaptureRendererNames(c, track);
            }
            catch { }
        }

        /// <summary>
        /// -1 becomes 0 and 300 becomes 254.
        /// </summary>
        static byte ClampIndex(int value)
        {
            return (byte)Mathf.Clamp(value, 0, 254);
        }

        /// <summary>把角色换算成 sbyte 演员号。超出范围或无效时返 -1。</summary>
        public static sbyte ActorToSbyte(Character c)
        {
            // Only actor numbers 0 to 127 fit; larger, negative or unreadable owners give -1, and
            // so does null.
            if (c == null) return -1;
            try
            {
                int n = c.photonView.Owner.ActorNumber;
                if (n < 0 || n > 127) return -1;
                return (sbyte)n;
            }
            catch { return -1; }
        }

        /// <summary>
        /// Builds one CharacterSample: hip position (transform position if the hip lookup throws),
        /// velocity, look angles, state flags, map segment and biome, stamina, pass-out and death
        /// values, carry links, held item, input bits, afflictions, movement input and time of day.
        /// Values are clamped before byte or half-float encoding where a range is given.
        /// </summary>
        CharacterSample SampleCharacter(Character c, int timeMs)
        {
            CharacterData d = c.data;
            CharacterSample sample = new CharacterSample();
            sample.TimeMs = timeMs;

            Vector3 pos = Vector3.zero;
            try { pos = c.GetBodypart(BodypartType.Hip).Rig.position; }
            catch { pos = c.transform.position; }
            sample.Px = pos.x; sample.Py = pos.y; sample.Pz = pos.z;

            Vector3 vel = d.avarageVelocity;
            sample.Vx = vel.x; sample.Vy = vel.y; sample.Vz = vel.z;

            // lookValues.x is stored as yaw and lookValues.y as pitch.
            Vector3 look = d.lookValues;
            sample.Yaw = HalfUtil.Encode(look.x);
            sample.Pitch = HalfUtil.Encode(look.y);

            CharFlags flags = CharFlags.None;
            if (d.isSprinting) flags |= CharFlags.Sprinting;
            if (d.isClimbing) flags |= CharFlags.Climbing;
            if (d.isRopeClimbing) flags |= CharFlags.RopeClimbing;
            if (d.isVineClimbing) flags |= CharFlags.VineClimbing;
            if (d.isGrounded) flags |= CharFlags.Grounded;
            if (d.isCrouching) flags |= CharFlags.Crouching;
            if (d.isReaching) flags |= CharFlags.Reaching;
            if (d.isKicking) flags |= CharFlags.Kicking;
            if (d.isJumping) flags |= CharFlags.Jumping;
            if (d.chargingJump) flags |= CharFlags.ChargingJump;
            if (d.dead) flags |= CharFlags.Dead;
            if (d.passedOut) flags |= CharFlags.PassedOut;
            if (d.fullyPassedOut) flags |= CharFlags.FullyPassedOut;
            if (d.isCarried) flags |= CharFlags.Carried;
            if (d.zombified) flags |= CharFlags.Zombified;
            if (d.isBlind) flags |= CharFlags.Blind;
            if (d.wearingSunscreen) flags |= CharFlags.Sunscreen;
            if (d.heldRope != null) flags |= CharFlags.RopeHeld;
            if (d.heldVine != null) flags |= CharFlags.VineHeld;
            if (d.hasParachute) flags |= CharFlags.HasParachute;
            if (d.launchedByCannon) flags |= CharFlags.CannonLaunched;
            if (d.isScoutmaster) flags |= CharFlags.Scoutmaster;
            if (d.isSkeleton) flags |= CharFlags.Skeleton;
            if (d.usingEmoteWheel) flags |= CharFlags.EmoteWheel;
            if (d.usingBackpackWheel) flags |= CharFlags.BackpackWheel;
            if (d.shouldPetrify) flags |= CharFlags.Petrified;
            if (d.isInFog) flags |= CharFlags.InFog;
            if (c.refs != null && c.refs.items != null && c.refs.items.isChargingThrow) flags |= CharFlags.ChargingThrow;
            try
            {
                if (c.player != null && c.player.backpackSlot != null && !c.player.backpackSlot.IsEmpty())
                    flags |= CharFlags.HasBackpack;
            }
            catch { }
            sample.Flags = flags;

            // Segment and biome come from the map handler, not from the character, so characters
            // sampled on one tick share these values.
            sample.Segment = GetCurrentSegmentByte();
            sample.Biome = GetCurrentBiomeByte();
            sample.Stamina = HalfUtil.Encode(d.currentStamina);
            sample.ExtraStamina = HalfUtil.Encode(d.extraStamina);
            sample.PassOut = Quantize.Byte01(d.passOutValue);
            // Rounded and clamped to a byte: 3.6 becomes 4, a negative value 0, anything above 255
            // becomes 255.
            sample.DeathTimer = (byte)Mathf.Clamp(Mathf.RoundToInt(d.deathTimer), 0, 255);
            sample.CarrierIndex = ActorToSbyte(d.carrier);
            sample.CarriedIndex = ActorToSbyte(d.carriedPlayer);

            // 255 means no slot selected, ItemId 0 means nothing held.
            sample.SelectedSlot = 255;
            sample.ItemId = 0;
            sample.ItemUses = 0;
            try
            {
                Optionable<byte> slot = c.refs.items.currentSelectedSlot;
                if (slot.IsSome) sample.SelectedSlot = slot.Value;
                Item item = d.currentItem;
                if (item != null)
                {
                    sample.ItemId = item.itemID;
                    // GetItemUses returns -1 for items without use data; the clamp stores that as
                    // 0.
                    sample.ItemUses = (byte)Mathf.Clamp(GetItemUses(item), 0, 255);
                }
            }
            catch { }

            sample.InputFlags = (ushort)BuildInputFlags(c.input);
            // c.refs is non-null here because DoSamples skips characters without refs.
            sample.Afflictions = BuildAfflictions(c.refs.afflictions);

            // 输入 & 移动变量。
            try
            {
                Vector2 mv = c.input != null ? c.input.movementInput : Vector2.zero;
                sample.MoveX = HalfUtil.Encode(mv.x);
                sample.MoveY = HalfUtil.Encode(mv.y);
                // SinceGrounded is clamped to 0–600 and InWater to 0–100 before encoding.
                sample.SinceGrounded = HalfUtil.Encode(Mathf.Clamp(d.sinceGrounded, 0f, 600f));
                sample.InWater = HalfUtil.Encode(Mathf.Clamp(d.inWater, 0f, 100f));
                // 投掷蓄力
                float charge = 0f;
                if (c.refs != null && c.refs.items != null) charge = c.refs.items.throwChargeLevel;
                sample.ThrowCharge = HalfUtil.Encode(Mathf.Clamp(charge, 0f, 10f));
                // Bit 1 of Extra is the only bit set here.
                if (d.grabJoint != null) sample.Extra |= 1; // 标志位1: 抓握
                // 昼夜时间
                DayNightManager dnm = DayNightManager.instance;
                if (dnm != null)
                {
                    sample.DayTime = HalfUtil.Encode(dnm.timeOfDay);
                    sample.DayCount = (byte)Mathf.Clamp(dnm.dayCount, 0, 255);
                }
            }
            catch { }
            return sample;
        }

        /// <summary>
        /// 读取物品的剩余使用次数；没有该数据时返回 -1。
        /// </summary>
        public static int GetItemUses(Item item)
        {
            // Returns the ItemUses entry only when the item has it and it holds a value; -1
            // otherwise.
            try
            {
                if (item != null && item.data != null && item.HasData(DataEntryKey.ItemUses))
                {
                    OptionableIntItemData iu = item.GetData<OptionableIntItemData>(DataEntryKey.ItemUses);
                    if (iu != null && iu.HasData) return iu.Value;
                }
            }
            catch { }
            return -1;
        }

        /// <summary>
        /// 当前所处分段。
        /// </summary>
        public static byte GetCurrentSegmentByte()
        {
            // 0 when no map handler exists or the lookup throws; the biome helper below behaves
            // the same way.
            try
            {
                if (MapHandler.Exists) return (byte)Singleton<MapHandler>.Instance.GetCurrentSegment();
            }
            catch { }
            return 0;
        }

        public static byte GetCurrentBiomeByte()
        {
            try
            {
                if (MapHandler.Exists) return (byte)Singleton<MapHandler>.Instance.GetCurrentBiome();
            }
            catch { }
            return 0;
        }

        static InputFlags BuildInputFlags(CharacterInput input)
        {
            // Each held or just-pressed input sets its InputFlags bit; a null input gives None.
            InputFlags flags = InputFlags.None;
            if (input == null) return flags;
            if (input.jumpIsPressed) flags |= InputFlags.Jump;
            if (input.sprintIsPressed) flags |= InputFlags.Sprint;
            if (input.crouchIsPressed) flags |= InputFlags.Crouch;
            if (input.interactIsPressed) flags |= InputFlags.Interact;
            if (input.dropIsPressed) flags |= InputFlags.Drop;
            if (input.usePrimaryIsPressed) flags |= InputFlags.UsePrimary;
            if (input.useSecondaryIsPressed) flags |= InputFlags.UseSecondary;
            if (input.pingWasPressed) flags |= InputFlags.Ping;
            if (input.emoteIsPressed) flags |= InputFlags.Emote;
            if (input.pushToTalkPressed) flags |= InputFlags.PushToTalk;
            if (input.scrollForwardIsPressed) flags |= InputFlags.ScrollForward;
            if (input.scrollBackwardIsPressed) flags |= InputFlags.ScrollBackward;
            if (input.selectSlotForwardWasPressed) flags |= InputFlags.SlotForward;
            if (input.selectSlotBackwardWasPressed) flags |= InputFlags.SlotBackward;
            if (input.unselectSlotWasPressed) flags |= InputFlags.UnselectSlot;
            if (input.selectBackpackWasPressed) flags |= InputFlags.SelectBackpack;
            return flags;
        }

        static AfflictionFrame BuildAfflictions(CharacterAfflictions afflictions)
        {
            // Copies at most 15 statuses; a shorter status array leaves the remaining entries at
            // their default.
            AfflictionFrame frame = new AfflictionFrame();
            if (afflictions == null || afflictions.currentStatuses == null) return frame;
            int count = Mathf.Min(AfflictionCount, afflictions.currentStatuses.Length);
            for (int i = 0; i < count; i++)
                frame[i] = HalfUtil.Encode(afflictions.currentStatuses[i]);
            return frame;
        }

        // ------------------------------------------------------------------
        // 事件检测
        // ------------------------------------------------------------------
        void DetectEvents(int actor, Character c, CharacterSample sample)
        {
            CharacterSample prev;
            // The first sample of an actor only stores baselines; nothing is written until the
            // second.
            if (!_lastSamples.TryGetValue(actor, out prev))
            {
                _lastDead[actor] = sample.Flags.HasFlag(CharFlags.Dead);
                _lastPassedOut[actor] = sample.Flags.HasFlag(CharFlags.PassedOut);
                _lastSegment[actor] = sample.Segment;
                _lastItemId[actor] = sample.ItemId;
                _lastItemUses[actor] = sample.ItemUses;
                _lastCarrier[actor] = sample.CarrierIndex;
                _lastSpeaking[actor] = IsSpeaking(c);
                return;
            }

            bool dead = sample.Flags.HasFlag(CharFlags.Dead);
            // PlayerDied fires when Dead turns on and PlayerRevived when it turns off.
            if (dead && !(_lastDead.TryGetValue(actor, out bool wasDead) && wasDead))
                AddEvent(RecordEventType.PlayerDied, actor, c);
            else if (!dead && (_lastDead.TryGetValue(actor, out wasDead) && wasDead))
                AddEvent(RecordEventType.PlayerRevived, actor, c);
            _lastDead[actor] = dead;

            // Pass-out events follow the FullyPassedOut flag of the sample.
            bool passedOut = sample.Flags.HasFlag(CharFlags.FullyPassedOut);
            if (passedOut && !(_lastPassedOut.TryGetValue(actor, out bool wasPassedOut) && wasPassedOut))
                AddEvent(RecordEventType.PassedOut, actor, c);
            else if (!passedOut && (_lastPassedOut.TryGetValue(actor, out wasPassedOut) && wasPassedOut))
                AddEvent(RecordEventType.WokeUp, actor, c);
            _lastPassedOut[actor] = passedOut;

            byte seg = sample.Segment;
            // SegmentChanged carries the new segment in Value and has no cooldown.
            if (_lastSegment.TryGetValue(actor, out byte prevSeg) && prevSeg != seg)
            {
                RecordEvent e = NewEvent(RecordEventType.SegmentChanged, actor, c);
                e.Value = seg;
                Queue(e);
            }
            _lastSegment[actor] = seg;

            ushort curItem = sample.ItemId;
            // A switch from one item to another writes ItemUnequipped for the old id and
            // ItemEquipped with the slot for the new one, each with a 0.15 s cooldown. The
            // baseline is updated even when a cooldown blocks the event, so a blocked change is
            // not retried.
            if (_lastItemId.TryGetValue(actor, out ushort prevItem) && prevItem != curItem)
            {
                if (prevItem != 0 && AllowEvent(actor, RecordEventType.ItemUnequipped, 0.15f))
                {
                    RecordEvent e = NewEvent(RecordEventType.ItemUnequipped, actor, c);
                    e.ItemId = prevItem;
                    Queue(e);
                }
                if (curItem != 0 && AllowEvent(actor, RecordEventType.ItemEquipped, 0.15f))
                {
                    RecordEvent e = NewEvent(RecordEventType.ItemEquipped, actor, c);
                    e.ItemId = curItem;
                    e.Slot = sample.SelectedSlot;
                    Queue(e);
                }
            }
            _lastItemId[actor] = curItem;

            int curUses = sample.ItemUses;
            // ItemConsumed fires only when the use count of the same held item (id and slot) falls.
            // Its Value is the count left afterwards. Example: 3 uses before and 2 now writes Value 2.
            if (_lastItemUses.TryGetValue(actor, out int prevUses) && curUses >= 0 && prevUses >= 0
                && curUses < prevUses && prevItem == curItem && prev.SelectedSlot == sample.SelectedSlot
                && AllowEvent(actor, RecordEventType.ItemConsumed, 0.20f))
            {
                RecordEvent e = NewEvent(RecordEventType.ItemConsumed, actor, c);
                e.ItemId = curItem;
                e.Value = (ushort)Mathf.Clamp(curUses, 0, ushort.MaxValue);
                Queue(e);
            }
            _lastItemUses[actor] = curUses;

            int curCarrier = sample.CarrierIndex;
            // CarrierIndex is -1 when not carried; a switch from carrier 2 to carrier 5 writes
            // CarryDrop for 2, then CarryStart for 5.
            if (_lastCarrier.TryGetValue(actor, out int prevCarrier) && prevCarrier != curCarrier)
            {
                if (prevCarrier >= 0)
                {
                    RecordEvent e = NewEvent(RecordEventType.CarryDrop, actor, c);
                    e.TargetActor = (sbyte)prevCarrier;
                    Queue(e);
                }
                if (curCarrier >= 0)
                {
                    RecordEvent e = NewEvent(RecordEventType.CarryStart, actor, c);
                    e.TargetActor = (sbyte)curCarrier;
                    Queue(e);
                }
            }
            _lastCarrier[actor] = curCarrier;

            bool speaking = IsSpeaking(c);
            bool hadSpeaking = _lastSpeaking.TryGetValue(actor, out bool was) && was;
            // The speaking baseline changes only when the event passes its 0.5 s cooldown, so a
            // blocked toggle is tried again on the next sample.
            if (speaking != hadSpeaking)
            {
                RecordEventType t = speaking ? RecordEventType.VoiceStart : RecordEventType.VoiceStop;
                if (AllowEvent(actor, t, 0.5f))
                {
                    AddEvent(t, actor, c);
                    _lastSpeaking[actor] = speaking;
                }
            }

            // 只记录"这一帧刚按下"的键，所以一次按下只产生一条事件。
            ushort curInput = sample.InputFlags;
            InputFlags prevInput = (InputFlags)prev.InputFlags;
            // Bits set now and clear in the previous sample: previous 0x0020 and current 0x0060
            // give 0x0040.
            int pressed = curInput & (ushort)~(ushort)prevInput;
            // Each mask below is tested against those new presses; the item events also need a
            // held item, and every event has its own cooldown.
            if ((pressed & 0x0020) != 0 && curItem != 0 && AllowEvent(actor, RecordEventType.ItemUsedPrimary, 0.1f))
            {
                RecordEvent e = NewEvent(RecordEventType.ItemUsedPrimary, actor, c);
                e.ItemId = curItem; e.Slot = sample.SelectedSlot; Queue(e);
            }
            if ((pressed & 0x0040) != 0 && curItem != 0 && AllowEvent(actor, RecordEventType.ItemUsedSecondary, 0.1f))
            {
                RecordEvent e = NewEvent(RecordEventType.ItemUsedSecondary, actor, c);
                e.ItemId = curItem; e.Slot = sample.SelectedSlot; Queue(e);
            }
            if ((pressed & 0x0010) != 0 && curItem != 0 && AllowEvent(actor, RecordEventType.ItemDropped, 0.25f))
            {
                RecordEvent e = NewEvent(RecordEventType.ItemDropped, actor, c);
                e.ItemId = curItem; e.Slot = sample.SelectedSlot; Queue(e);
            }
            if ((pressed & 0x0080) != 0 && AllowEvent(actor, RecordEventType.Ping, 0.3f))
                Queue(NewEvent(RecordEventType.Ping, actor, c));
            if ((pressed & 0x8000) != 0 && AllowEvent(actor, RecordEventType.BackpackTaken, 0.5f))
                Queue(NewEvent(RecordEventType.BackpackTaken, actor, c));
        }

        /// <summary>
        /// False when any part is missing or reading throws.
        /// </summary>
        public static bool IsSpeaking(Character c)
        {
            try { return c != null && c.refs != null && c.refs.voice != null && c.refs.voice.transmitting; }
            catch { return false; }
        }

        // ------------------------------------------------------------------
        // 世界物体
        // ------------------------------------------------------------------
        void CaptureSceneItems(int nowMs)
        {
            // Called only from Update's branch for disabled network-event capture, and returns at
            // once while a replay plays.
            if (ReplayEngine.Instance != null && ReplayEngine.Instance.Active) return;
            try
            {
                // 先从已知物体集合中移除已被销毁的。
                for (int i = _censusItems.Count - 1; i >= 0; i--)
                    if (_censusItems[i] == null) _censusItems.RemoveAt(i);

                // 过滤条件：属于已加载场景、处于激活状态、且不远离地面/玩家。
                UnityEngine.Object[] raw = Resources.FindObjectsOfTypeAll(typeof(Item));
                // FindObjectsOfTypeAll also returns prefabs and inactive objects, which the scene,
                // activity and distance checks below remove.
                int newCount = 0;
                for (int i = 0; i < raw.Length; i++)
                {
                    var item = raw[i] as Item;
                    if (item == null || item.gameObject == null) continue;
                    UnityEngine.SceneManagement.Scene scene = item.gameObject.scene;
                    if (!scene.IsValid() || !scene.isLoaded) continue;
                    if (!item.gameObject.activeInHierarchy) continue;
                    if (IsFarFromPlayers(item.transform.position)) continue;

                    int inst = item.GetInstanceID();
                    // An instance gets a slot once per recording and is not recorded again by this
                    // census until the next recording.
                    if (_itemSlotByInstance.ContainsKey(inst)) continue;

                    // The slot is handed out once per instance and not reused within the
                    // recording.
                    int slot = _nextItemSlot++;
                    _itemSlotByInstance[inst] = slot;
                    _censusItems.Add(item);

                    WorldSpawnRecord record = new WorldSpawnRecord();
                    record.TimeMs = nowMs;
                    record.Kind = 0;
                    record.Slot = slot;
                    try { record.Guid = item.data.guid; } catch { }
                    record.ItemId = item.itemID;
                    try
                    {
                        // PhotonView 可能挂在子物体上。
                        PhotonView view = item.GetComponent<PhotonView>();
                        if (view == null) view = item.GetComponentInChildren<PhotonView>(true);
                        record.ViewId = view != null ? view.ViewID : 0;
                    }
                    catch { }
                    Vector3 pos = item.transform.position;
                    record.Px = pos.x;
                    record.Py = pos.y;
                    record.Pz = pos.z;
                    record.Yaw = HalfUtil.Encode(item.transform.eulerAngles.y);
                    record.Pitch = HalfUtil.Encode(item.transform.eulerAngles.x);
                    record.Roll = HalfUtil.Encode(item.transform.eulerAngles.z);
                    try { record.Name = item.gameObject.name.Replace("(Clone)", "").Trim(); } catch { }
                    // This path does not fill _knownItems; the slot it stores is what
                    // CaptureWorldItem copies for the same instance.
                    _data.Spawns.Add(record);
                    newCount++;
                }
                if (newCount > 0)
                    Plugin.Log?.LogInfo($"世界物品普查: 新增 {newCount} 条(场景内共 {raw.Length} 个 Item)。");
            }
            catch (Exception e) { Plugin.Log?.LogWarning("世界物品普查失败: " + e.Message); }
        }

        /// <summary>
        /// Writes the census items whose holder, holder slot, uses, id, position or angles changed
        /// since their last written state. The first snapshot of a session is written even if
        /// empty; later ones only when at least one item changed.
        /// </summary>
        void CaptureItemSnapshot()
        {
            WorldItemSnapshot snap = new WorldItemSnapshot();
            snap.TimeMs = Mathf.Max(0, NetworkTimeMs() + TimeOffsetMs - SessionStartServerMs);
            int changed = 0;
            for (int i = 0; i < _censusItems.Count; i++)
            {
                Item item = _censusItems[i];
                // Destroyed, dataless or inactive items are skipped and keep their last state.
                if (item == null || item.data == null || !item.gameObject.activeInHierarchy) continue;
                int inst = item.GetInstanceID();
                int slot;
                if (!_itemSlotByInstance.TryGetValue(inst, out slot)) continue;
                var state = new WorldItemState();
                state.Slot = slot;
                try { state.Guid = item.data.guid; } catch { }
                state.ItemId = item.itemID;
                state.HolderActor = -1;
                // -1 and 255 mean not held.
                state.HolderSlot = 255;
                try
                {
                    Character holder = item.trueHolderCharacter;
                    if (holder != null)
                    {
                        state.HolderActor = ActorToSbyte(holder);
                        Optionable<byte> slot2 = holder.refs.items.currentSelectedSlot;
                        state.HolderSlot = slot2.IsSome ? slot2.Value : (byte)255;
                    }
                }
                catch { }
                Vector3 pos = item.transform.position;
                state.Px = pos.x; state.Py = pos.y; state.Pz = pos.z;
                Vector3 euler = item.transform.eulerAngles;
                state.Yaw = euler.y;
                state.Pitch = euler.x;
                state.Roll = euler.z;
                state.Uses = (byte)Mathf.Clamp(GetItemUses(item), 0, 255);
                state.Active = true;
                WorldItemState old;
                // A slot seen for the first time always counts as changed.
                if (!_lastItemStates.TryGetValue(slot, out old) || ItemStateChanged(old, state))
                {
                    _lastItemStates[slot] = state;
                    snap.Items.Add(state);
                    changed++;
                }
            }
            // 没有差异则不写新快照。
            if (changed == 0 && _data.ItemSnapshots.Count > 0) return;
            _lastItemSnapshot = snap;
            _data.ItemSnapshots.Add(snap);
        }

        /// <summary>
        /// Captures skeleton and visual state for each non-bot character with refs and data, except
        /// objects named with the PeakRecord_ prefix. Renderer names are refreshed every second
        /// during the first 25 s and every 10 s after: at 12000 ms with the last refresh at 11200
        /// nothing happens, at 12200 it refreshes.
        /// </summary>
        void CaptureSkeletons()
        {
            if (ReplayEngine.Instance != null && ReplayEngine.Instance.Active) return;
            try
            {
                int nowMs = Mathf.Max(0, NetworkTimeMs() + TimeOffsetMs - SessionStartServerMs);
                bool captureAll = EffectiveMode == RecordMode.Full;
                int local = SafeLocalActor();
                List<Character> characters = Character.AllCharacters;
                // 渲染器名单：开录头 25 秒每秒刷新，之后每 10 秒刷新。
                bool refreshVisualPaths = nowMs - _lastRendererRefreshMs >= (nowMs < 25000 ? 1000 : 10000);
                if (refreshVisualPaths) _lastRendererRefreshMs = nowMs;
                for (int i = 0; i < characters.Count; i++)
                {
                    Character c = characters[i];
                    if (c == null || c.isBot || c.refs == null || c.data == null) continue;
                    // 跳过本插件自己生成的角色。
                    string cname = c.gameObject.name;
                    if (cname != null && cname.StartsWith("PeakRecord_")) continue;
                    int actor = 0;
                    try { actor = c.photonView.Owner.ActorNumber; } catch { continue; }
                    if (!captureAll && actor != local) continue;
                    // GetTrack can create the track here, so a character first seen by this pass
                    // also gets PlayerJoined.
                    if (refreshVisualPaths)
                        CaptureRendererNames(c, GetTrack(actor, c), false);

                    Vector3 hip;
                    try { hip = c.GetBodypart(BodypartType.Hip).Rig.position; }
                    catch { hip = c.transform.position; }

                    SkeletonSample ss = SkeletonUtil.CaptureAll(c, actor, nowMs, hip);
                    // Visual state is captured even when the skeleton sample comes back null.
                    CaptureVisualState(c, actor, nowMs);
                    if (ss != null) _data.Skeletons.Add(ss);
                }
            }
            catch (Exception e) { Plugin.Log?.LogWarning("采集骨骼失败: " + e.Message); }
        }

        /// <summary>
        /// Writes a new inventory record when the snapshot differs from the last written one. When
        /// it is unchanged for 5 s or more, only the TimeMs of that earlier record is moved
        /// forward: written at 10000 and still the same at 15000, its time becomes 15000 and no
        /// record is added.
        /// </summary>
        void CaptureInventory()
        {
            try
            {
                int nowMs = Mathf.Max(0, NetworkTimeMs() + TimeOffsetMs - SessionStartServerMs);
                List<Character> characters = Character.AllCharacters;
                bool captureAll = EffectiveMode == RecordMode.Full;
                int local = SafeLocalActor();
                for (int i = 0; i < characters.Count; i++)
                {
                    Character c = characters[i];
                    if (c == null || c.isBot || c.player == null) continue;
                    int actor = 0;
                    try { actor = c.photonView.Owner.ActorNumber; } catch { continue; }
                    if (!captureAll && actor != local) continue;

                    InventorySnapshot snap = BuildInventory(c, actor, nowMs);
                    if (snap == null) continue;
                    InventorySnapshot last;
                    bool changed = !_lastInventory.TryGetValue(actor, out last) || !snap.SameAs(last);
                    // When changed is false, last is the record already stored in
                    // _data.Inventories, so the time update changes that stored entry.
                    if (changed || (nowMs - last.TimeMs) >= 5000)
                    {
                        // 同集合只刷新最后一次确认时间。
                        if (!changed && last != null) last.TimeMs = nowMs;
                        else { _lastInventory[actor] = snap; _data.Inventories.Add(snap); }
                    }
                }
            }
            catch (Exception e) { Plugin.Log?.LogWarning("记录物品栏失败: " + e.Message); }
        }

        /// <summary>
        /// Records one byte per transform for activeSelf and one per renderer for enabled. A state
        /// identical to the actor's last record is skipped; the first record for an actor also
        /// carries matching path strings, transforms first, then renderers, relative to the
        /// character root.
        /// </summary>
        void CaptureVisualState(Character c, int actor, int nowMs)
        {
            try
            {
                Transform[] transforms = c.GetComponentsInChildren<Transform>(true);
                byte[] active = new byte[transforms.Length];
                for (int i = 0; i < transforms.Length; i++) active[i] = transforms[i] != null && transforms[i].gameObject.activeSelf ? (byte)1 : (byte)0;
                Renderer[] renderers = c.GetComponentsInChildren<Renderer>(true);
                byte[] enabled = new byte[renderers.Length];
                for (int i = 0; i < renderers.Length; i++) enabled[i] = renderers[i] != null && renderers[i].enabled ? (byte)1 : (byte)0;

                // 与上一次完全相同的外观不重复记录。
                byte[] previous;
                // Arrays of a different total length are not compared, so a changed hierarchy
                // always writes a new record.
                if (_lastVisual.TryGetValue(actor, out previous) && previous != null &&
                    previous.Length == active.Length + enabled.Length)
                {
                    bool same = true;
                    for (int i = 0; i < active.Length && same; i++) same = previous[i] == active[i];
                    for (int i = 0; i < enabled.Length && same; i++) same = previous[active.Length + i] == enabled[i];
                    if (same) return;
                }
                byte[] latest = new byte[active.Length + enabled.Length];
                Buffer.BlockCopy(active, 0, latest, 0, active.Length);
                Buffer.BlockCopy(enabled, 0, latest, active.Length, enabled.Length);
                _lastVisual[actor] = latest;

                var state = new VisualStateSample();
                state.TimeMs = nowMs;
                state.Actor = actor;
                state.Active = active;
                state.Renderers = enabled;
                if (!_visualPathsSent.Contains(actor))
                {
                    _visualPathsSent.Add(actor);
                    var paths = new string[transforms.Length + renderers.Length];
                    for (int i = 0; i < transforms.Length; i++) paths[i] = transforms[i] == null ? string.Empty : BuildTransformPath(transforms[i], c.transform);
                    for (int i = 0; i < renderers.Length; i++) paths[transforms.Length + i] = renderers[i] == null ? string.Empty : BuildTransformPath(renderers[i].transform, c.transform);
                    state.Paths = paths;
                }
                _data.Visuals.Add(state);
            }
            catch (Exception e) { Plugin.Log?.LogWarning("记录外观状态失败: " + e.Message); }
        }

        /// <summary>
        /// Lists the item ids and uses of slots 0 to 3, skipping empty slots, so SlotIds tells
        /// which slot each entry came from. If slot 3 holds a backpack, up to four inner slots are
        /// written in order, with 0 and -1 for empty ones so positions stay aligned. An exception
        /// keeps whatever was collected so far.
        /// </summary>
        static InventorySnapshot BuildInventory(Character c, int actor, int nowMs)
        {
            InventorySnapshot snap = new InventorySnapshot();
            snap.TimeMs = nowMs;
            snap.Actor = actor;
            try
            {
                Optionable<byte> slot = c.refs.items.currentSelectedSlot;
                snap.SelectedSlot = slot.IsSome ? slot.Value : (byte)255;
            }
            catch { snap.SelectedSlot = 255; }

            List<byte> slotIds = new List<byte>();
            List<ushort> itemIds = new List<ushort>();
            List<int> uses = new List<int>();
            try
            {
                for (byte n = 0; n < 4; n++)
                {
                    ItemSlot s = c.player.GetItemSlot(n);
                    if (s == null || s.IsEmpty()) continue;
                    if (s.prefab == null) continue;
                    slotIds.Add(n);
                    itemIds.Add(s.prefab.itemID);
                    uses.Add(GetSlotUses(s));
                    try
                    {
                        // BackpackItemId ends as the id of the last slot whose item carries
                        // backpack data.
                        if (s.data != null && s.data.HasData(DataEntryKey.Backpack))
                            snap.BackpackItemId = s.prefab.itemID;
                    }
                    catch { }
                }

                if (c.player.backpackSlot != null)
                    snap.BackpackType = (byte)c.player.backpackSlot.backpackType;

                // 背着背包时，里面装的东西也一起记下来（最多 4 个）。
                ItemSlot backpackItemSlot = c.player.GetItemSlot(3);
                if (backpackItemSlot != null && !backpackItemSlot.IsEmpty()
                    && backpackItemSlot.data != null && backpackItemSlot.data.HasData(DataEntryKey.Backpack)
                    && backpackItemSlot.data.TryGetDataEntry(DataEntryKey.Backpack, out BackpackData bd) && bd != null
                    && bd.itemSlots != null)
                {
                    var bpIds = new System.Collections.Generic.List<ushort>();
                    var bpUses = new System.Collections.Generic.List<int>();
                    for (int k = 0; k < bd.itemSlots.Length && k < 4; k++)
                    {
                        ItemSlot s = bd.itemSlots[k];
                        if (s == null || s.IsEmpty() || s.prefab == null) { bpIds.Add(0); bpUses.Add(-1); }
                        else
                        {
                            bpIds.Add(s.prefab.itemID);
                            bpUses.Add(GetSlotUses(s));
                        }
                    }
                    snap.BackpackItemIds = bpIds.ToArray();
                    snap.BackpackUses = bpUses.ToArray();
                }
            }
            catch { }

            snap.SlotIds = slotIds.ToArray();
            snap.ItemIds = itemIds.ToArray();
            snap.Uses = uses.ToArray();
            return snap;
        }

        /// <summary>
        /// -1 when the slot has no ItemUses value.
        /// </summary>
        static int GetSlotUses(ItemSlot slot)
        {
            try
            {
                if (slot != null && slot.data != null && slot.data.HasData(DataEntryKey.ItemUses))
                {
                    OptionableIntItemData iu;
                    if (slot.data.TryGetDataEntry(DataEntryKey.ItemUses, out iu) && iu != null && iu.HasData)
                        return iu.Value;
                }
            }
            catch { }
            return -1;
        }


        /// <summary>
        /// 记录一次 PhotonNetwork.Instantiate 生成的非物品预制体(Kind=2)。
        /// </summary>
        public void AddPrefabSpawn(string prefabName, Vector3 position, Quaternion rotation)
        {
            // Same as the full overload with no instance and no instantiation data.
            AddPrefabSpawn(prefabName, position, rotation, null, null);
        }

        /// <summary>
        /// Skips Character and 0_Items/ prefabs and any prefab already recorded at the same rounded
        /// position: Foo at (10.4, 3.6, -2.2) gets the key Foo|10|4|-2. The record is Kind 2,
        /// carries the view identity when an instance is given, and serialises the instantiation
        /// data only if FillViewIdentity did not already.
        /// </summary>
        public void AddPrefabSpawn(string prefabName, Vector3 position, Quaternion rotation, GameObject instance, object[] instantiationData)
        {
            if (!_recording || string.IsNullOrEmpty(prefabName)) return;
            // 角色与物品由专门的采集路径负责。
            if (prefabName == "Character" || prefabName.StartsWith("0_Items/")) return;
            try
            {
                int nowMs = Mathf.Max(0, NetworkTimeMs() + TimeOffsetMs - SessionStartServerMs);
                // 同一位置的同一预制体只记一条
                string key = prefabName + "|" + Mathf.RoundToInt(position.x) + "|" + Mathf.RoundToInt(position.y) + "|" + Mathf.RoundToInt(position.z);
                if (!PrefabSpawnCache.Add(key)) return;
                var record = new WorldSpawnRecord();
                record.TimeMs = nowMs;
                record.Kind = 2;
                record.Name = PrefabResolver.ResolvePath(prefabName);
                record.Px = position.x; record.Py = position.y; record.Pz = position.z;
                record.Yaw = HalfUtil.Encode(rotation.eulerAngles.y);
                record.Pitch = HalfUtil.Encode(rotation.eulerAngles.x);
                record.Roll = HalfUtil.Encode(rotation.eulerAngles.z);
                if (instance != null) FillViewIdentity(record, instance.GetComponent<PhotonView>());
                if ((record.InstantiationDataBlob == null || record.InstantiationDataBlob.Length == 0) &&
                    instantiationData != null && instantiationData.Length > 0)
                    record.InstantiationDataBlob = PunCodec.SerializeArgs(instantiationData);
                _data.Spawns.Add(record);
            }
            catch { }
        }

        /// <summary>
        /// Without sender or target information: sender -1, which AddRpcCallRaw marks as local, and
        /// target 8.
        /// </summary>
        public void AddRpcCall(PhotonView view, string methodName, object[] parameters)
        {
            AddRpcCall(view, methodName, parameters, -1, -1, null, 0, 8);
        }

        /// <summary>记录一次经 Harmony 拦截到的 RPC 调用。</summary>
        public void AddRpcCall(PhotonView view, string methodName, object[] parameters, int senderActor, int playerTargetActor, byte[] argsBlob, int timestamp, byte target)
        {
            // View id and prefix are read inside a try; a null view or an exception leaves both at
            // 0.
            int viewId = 0, prefix = 0;
            try { viewId = view != null ? view.ViewID : 0; prefix = view != null ? view.Prefix : 0; } catch { }
            AddRpcCallRaw(viewId, prefix, methodName, parameters, senderActor, playerTargetActor, argsBlob, timestamp, target);
        }

        /// <summary>
        /// Stops adding after 40000 RPCs per session. A supplied argument blob is stored as is;
        /// otherwise the parameters are serialised, and if that gives nothing the first 12
        /// parameters are stored as typed RpcArg values.
        /// </summary>
        public void AddRpcCallRaw(int viewId, int prefix, string methodName, object[] parameters, int senderActor, int playerTargetActor, byte[] argsBlob, int timestamp, byte target)
        {
            if (!_recording || string.IsNullOrEmpty(methodName)) return;
            if (_rpcCount >= MaxRpcRecords) return;
            try
            {
                RpcRecord record = new RpcRecord();
                record.TimeMs = Mathf.Max(0, NetworkTimeMs() + TimeOffsetMs - SessionStartServerMs);
                record.Method = methodName;
                record.ViewId = viewId;
                record.Prefix = prefix;
                // 255 leaves the record's default target.
                if (target != 255) record.Target = target;
                record.Timestamp = timestamp;
                record.SenderActor = senderActor;
                record.PlayerTargetActor = playerTargetActor;
                // Treated as local when the sender is unknown (below 0) or is the local actor.
                record.Local = senderActor < 0 || senderActor == LocalActorNumber();

                byte[] blob = argsBlob != null ? argsBlob : PunCodec.SerializeArgs(parameters);
                if (blob != null && blob.Length > 0)
                {
                    record.ArgsBlob = blob;
                }
                else
                {
                    int count = parameters == null ? 0 : Mathf.Min(parameters.Length, 12);
                    record.Args = new RpcArg[count];
                    for (int i = 0; i < count; i++) record.Args[i] = EncodeArg(parameters[i]);
                }
                _data.Rpcs.Add(record); _rpcCount++;
            }
            catch { }
        }

        /// <summary>
        /// 从 PUN 的 RPC Hashtable 中取出 viewId / prefix / 时间戳 / 方法名 / 参数并记录。
        /// </summary>
        public void NoteRpcExecuted(Hashtable rpcData, Photon.Realtime.Player sender, bool localSend)
        {
            // Reads the RPC hashtable as this code expects it: key 0 view id, 1 prefix, 2
            // timestamp, 3 method name or else 5 an index into the server settings' RPC list, 4
            // arguments. Nothing is recorded without key 0 or a resolvable method name.
            if (!_recording || rpcData == null) return;
            try
            {
                if (rpcData.ContainsKey((byte)0))
                {
                    int viewId = (int)rpcData[(byte)0];
                    int prefix = rpcData.ContainsKey((byte)1) ? (short)rpcData[(byte)1] : 0;
                    int ts = rpcData.ContainsKey((byte)2) ? (int)rpcData[(byte)2] : 0;
                    string method = null;
                    if (rpcData.ContainsKey((byte)3))
                        method = rpcData[(byte)3] as string;
                    else if (rpcData.ContainsKey((byte)5))
                    {
                        int idx = (byte)rpcData[(byte)5];
                        try
                        {
                            System.Collections.Generic.List<string> names = PhotonNetwork.PhotonServerSettings.RpcList;
                            if (names != null && idx >= 0 && idx < names.Count) method = names[idx];
                        }
                        catch { }
                    }
                    if (string.IsNullOrEmpty(method)) return;
                    object[] args = rpcData.ContainsKey((byte)4) ? rpcData[(byte)4] as object[] : null;
                    int senderActor = -1;
                    try { if (sender != null) senderActor = sender.ActorNumber; } catch { }
                    // Local sends take the target held in Patch_PhotonViewRpc.PendingTarget;
                    // received ones use 8.
                    byte target = localSend ? Patch_PhotonViewRpc.PendingTarget : (byte)8;
                    AddRpcCallRaw(viewId, prefix, method, args, senderActor, -1, null, ts, target);
                }
            }
            catch { }
        }

        /// <summary>记录本机发出的一次观察流序列化数据。</summary>
        public void NoteSyncSent(PhotonView view, PhotonStream stream)
        {
            // Drops the three header elements of the stream and records the rest with the local
            // actor as sender; streams with no payload after the header are ignored.
            if (!_recording || view == null || stream == null) return;
            try
            {
                object[] values = stream.ToArray();
                if (values == null || values.Length <= 3) return;    // 前 3 个元素是头部, 须有至少 1 个 payload
                object[] precise = new object[values.Length - 3];
                System.Array.Copy(values, 3, precise, 0, precise.Length);
                NoteSyncPayload(view.ViewID, precise, LocalActorNumber());
            }
            catch { }
        }

        /// <summary>记录单个观察流 payload(第3个元素起)。</summary>
        public void NoteSyncPayload(int viewId, object[] payload, int senderActor)
        {
            // Runs only while sync-stream capture is on and network-event capture is off.
            if (!_recording || viewId == 0 || payload == null || payload.Length == 0) return;
            if (!RecordSettings.SyncStreamEnabled) return;
            if (RecordSettings.NetEventsEnabled) return;
            // Once either cap is hit the warning is logged once and later payloads are dropped for
            // the rest of the session.
            if (_syncCount >= MaxSyncRecords || _syncBytes >= MaxSyncBytes)
            {
                if (!_syncCapLogged) { _syncCapLogged = true; Plugin.Log?.LogWarning($"同步流记录已达上限({_syncCount} 条 / {_syncBytes / 1024}KB), 后续不再记录。"); }
                return;
            }
            try
            {
                byte[] blob = PunCodec.SerializePayload(payload);
                if (blob == null || blob.Length == 0) return;
                SyncRecord record = new SyncRecord();
                record.TimeMs = Mathf.Max(0, NetworkTimeMs() + TimeOffsetMs - SessionStartServerMs);
                record.ViewId = viewId;
                record.SenderActor = senderActor;
                record.PayloadBlob = blob;
                // Each record adds its blob length plus 12 to the byte total.
                _data.Syncs.Add(record); _syncCount++; _syncBytes += blob.Length + 12;
            }
            catch { }
        }

        /// <summary>
        /// Replaces _data.Roster with the current PlayerList: local actor, master, room name and
        /// each player's resolved name and user id. Without a readable master the first listed
        /// actor is used.
        /// </summary>
        void CaptureRoster()
        {
            try
            {
                var r = new ReplayRoster();
                try { r.LocalActor = PhotonNetwork.LocalPlayer.ActorNumber; } catch { r.LocalActor = -1; }
                try { r.MasterActor = PhotonNetwork.CurrentRoom.MasterClientId; r.RoomName = PhotonNetwork.CurrentRoom.Name; } catch { r.MasterActor = -1; }
                try
                {
                    foreach (var p in PhotonNetwork.PlayerList)
                    {
                        string userId = p.UserId ?? "";
                        r.Actors.Add(p.ActorNumber);
                        r.Names.Add(PlayerNameResolver.Resolve(userId, p.NickName ?? "", p.ActorNumber));
                        r.UserIds.Add(userId);
                    }
                }
                catch { }
                if (r.MasterActor < 0 && r.Count > 0) r.MasterActor = r.Actors[0];
                _data.Roster = r;
                Plugin.Log?.LogInfo($"录制名册: 本地={r.LocalActor} 主机={r.MasterActor} 玩家 {r.Count} 名 [{string.Join(",", r.Actors.ConvertAll(a => a.ToString()).ToArray())}]");
            }
            catch (Exception e) { Plugin.Log?.LogWarning("抓取名册失败: " + e.Message); }
        }

        /// <summary>
        /// Adds or updates one actor in the roster, creating a roster first if none exists, and
        /// fills in a local actor, master and room name that were still unknown. Negative actors
        /// and calls while not recording are ignored.
        /// </summary>
        public void MergeRosterActor(int actor, string name, string userId)
        {
            if (actor < 0 || !_recording) return;
            try
            {
                name = PlayerNameResolver.Resolve(userId, name, actor);
                if (_data.Roster == null)
                {
                    ReplayRoster roster = new ReplayRoster();
                    try { roster.LocalActor = PhotonNetwork.LocalPlayer.ActorNumber; } catch { }
                    try { roster.MasterActor = PhotonNetwork.CurrentRoom.MasterClientId; roster.RoomName = PhotonNetwork.CurrentRoom.Name; } catch { }
                    _data.Roster = roster;
                }
                bool added = AddRosterEntry(_data.Roster, actor, name, userId);
                ReplayRoster current = _data.Roster;
                if (current.LocalActor < 0) current.LocalActor = SafeLocalActor();
                if (current.MasterActor < 0)
                {
                    try
                    {
                        int master = PhotonNetwork.CurrentRoom.MasterClientId;
                        if (master > 0) current.MasterActor = master;
                    }
                    catch { }
                }
                if (string.IsNullOrEmpty(current.RoomName))
                {
                    try { current.RoomName = PhotonNetwork.CurrentRoom.Name ?? ""; } catch { }
                }
                if (added) Plugin.Log?.LogInfo($"名册补充玩家 {actor} ({(string.IsNullOrEmpty(name) ? "未知" : name)})。");
            }
            catch (Exception e) { Plugin.Log?.LogWarning("补充名册玩家失败: " + e.Message); }
        }

        /// <summary>
        /// Re-reads the room roster but keeps the previous local actor, master and room name when
        /// they were known, and merges the previous entries back, so players who left stay listed.
        /// </summary>
        public void RefreshRoster()
        {
            if (!_recording) return;
            try
            {
                ReplayRoster old = _data.Roster;
                int localActor = old != null ? old.LocalActor : -1;
                int masterActor = old != null ? old.MasterActor : -1;
                string roomName = old != null ? old.RoomName : "";
                CaptureRoster();
                ReplayRoster current = _data.Roster;
                // If CaptureRoster failed to set a roster, the old one is put back.
                if (current == null) { _data.Roster = old; return; }
                if (localActor >= 0) current.LocalActor = localActor;
                if (masterActor >= 0) current.MasterActor = masterActor;
                if (!string.IsNullOrEmpty(roomName)) current.RoomName = roomName;
                if (old != null)
                    for (int i = 0; i < old.Count; i++)
                        AddRosterEntry(current, old.Actors[i], old.Names.Count > i ? old.Names[i] : "", old.UserIds.Count > i ? old.UserIds[i] : "");
            }
            catch (Exception e) { Plugin.Log?.LogWarning("刷新名册失败: " + e.Message); }
        }

        /// <summary>
        /// For an actor already listed it pads the parallel Names and UserIds lists up to the
        /// actor's index, replaces the name unless the new one is generic while the old one is not,
        /// replaces the user id when the new one is non-empty, and returns false. A new actor is
        /// appended to all three lists and true is returned.
        /// </summary>
        static bool AddRosterEntry(ReplayRoster roster, int actor, string name, string userId)
        {
            if (roster == null || actor < 0) return false;
            int index = roster.Actors.IndexOf(actor);
            if (index >= 0)
            {
                while (roster.Names.Count <= index) roster.Names.Add("");
                while (roster.UserIds.Count <= index) roster.UserIds.Add("");
                string oldName = roster.Names[index];
                if (!string.IsNullOrEmpty(name))
                {
                    // 泛化名不能覆盖更好的名字。
                    if (!PlayerNameResolver.IsGeneric(name, actor) || PlayerNameResolver.IsGeneric(oldName, actor))
                        roster.Names[index] = name;
                }
                if (!string.IsNullOrEmpty(userId)) roster.UserIds[index] = userId;
                return false;
            }
            roster.Actors.Add(actor);
            roster.Names.Add(name ?? "");
            roster.UserIds.Add(userId ?? "");
            return true;
        }

        public static int LocalActorNumber()
        {
            try { return PhotonNetwork.LocalPlayer.ActorNumber; } catch { return -1; }
        }

        /// <summary>
        /// Copies view id, prefix and creator actor, then the instantiation data serialised as a
        /// blob when present; each step has its own try, so a failed serialisation keeps the
        /// identity fields.
        /// </summary>
        public static void FillViewIdentity(WorldSpawnRecord record, PhotonView view)
        {
            if (record == null || view == null) return;
            try { record.ViewId = view.ViewID; record.Prefix = view.Prefix; record.CreatorActor = view.CreatorActorNr; } catch { }
            try
            {
                object[] data = view.InstantiationData;
                if (data != null && data.Length > 0) record.InstantiationDataBlob = PunCodec.SerializeArgs(data);
            }
            catch { }
        }

        public int NetEventCount => _data.NetEvents.Count;
        public int DurationMs => _data.DurationMs;
        public int SampleCount => _data.SampleCount;
        public static int NetEventCap => MaxNetEvents;

        /// <summary>
        /// 记录一条本地自己发出的网络事件。
        /// </summary>
        public void NoteNetEventRaised(byte code, object content)
        {
            // Records a locally raised event as origin 0 with the local actor as sender, after
            // skipping ignored codes and code 202 contents that
            // NetEventCode.IsServerCleanupInstantiate flags. Code 201 may be thinned by
            // FilterObservationForPerf or dropped entirely. For code 200 the original content
            // object is also kept among the last 24.
            if (!_recording || ReplayActive || NetEventCode.IsIgnored(code)) return;
            if (!RecordSettings.NetEventsEnabled) return;
            if (code == 202 && NetEventCode.IsServerCleanupInstantiate(content)) return;
            object recordedContent = FilterObservationForPerf(code, content);
            if (recordedContent == null) return;
            AppendNetEvent(code, recordedContent, 0, LocalActorNumber());
            if (code == 200 && content != null)
            {
                _recentRaisedContents.Add(content);    // 最近发出的 RPC 内容, 小环形缓冲
                // The oldest entry is removed once more than 24 are held.
                if (_recentRaisedContents.Count > 24) _recentRaisedContents.RemoveAt(0);
            }
        }

        /// <summary>判断该内容是否刚由本机发出(命中后从缓冲中移除)。</summary>
        public bool WasRaisedJustNow(object content)
        {
            // Matches by reference, newest first, and removes the match, so one raised content
            // answers true only once.
            if (content == null || _recentRaisedContents.Count == 0) return false;
            for (int i = _recentRaisedContents.Count - 1; i >= 0; i--)
                if (_recentRaisedContents[i] == content) { _recentRaisedContents.RemoveAt(i); return true; }
            return false;
        }

        /// <summary>
        /// 记录本机本地执行的一条 RPC(代码 200, 来源=2)。
        /// </summary>
        public void NoteNetEventLocalRpc(Hashtable rpcData, int senderActor)
        {
            // Origin 2; unlike the other two paths there is no ignore list and no observation
            // thinning.
            if (!_recording || ReplayActive || rpcData == null || !RecordSettings.NetEventsEnabled) return;
            AppendNetEvent(200, rpcData, 2, senderActor);
        }

        /// <summary>
        /// Received events are recorded as origin 1 with the given sender, after the same filters
        /// as raised events.
        /// </summary>
        public void NoteNetEventReceived(byte code, object content, int senderActor)
        {
            if (!_recording || ReplayActive || NetEventCode.IsIgnored(code) || !RecordSettings.NetEventsEnabled) return;
            if (code == 202 && NetEventCode.IsServerCleanupInstantiate(content)) return;
            object recordedContent = FilterObservationForPerf(code, content);
            if (recordedContent == null) return;
            AppendNetEvent(code, recordedContent, 1, senderActor);
        }

        /// <summary>
        /// 大人数录制优化：房间 4 人及以上时，观察流 201 中远处闲置实体的消息按 1/2 抽样；
        /// 玩家角色、手持、运动中与附近物品全保留，202/204/200 始终全量。
        /// </summary>
        object FilterObservationForPerf(byte code, object content)
        {
            // Applies only to code 201 with the option on, a room of 4 or more players and known
            // player views. The first two batch elements are kept as a header. Each later message
            // whose first element is a view id that is neither a player view nor important flips
            // the toggle and is dropped when it turns true: three such messages with the toggle
            // starting false give drop, keep, drop. Messages that are not object arrays or are
            // empty are kept.
            if (code != 201 || !RecordSettings.ObservationPerfEnabled) return content;
            int players = 0;
            try { players = PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.PlayerCount : 0; }
            catch { }
            if (players < 4 || _playerViewIds.Count == 0) return content;
            try
            {
                System.Collections.Generic.IList<object> batch = ExtractObservationBatch(content);
                if (batch == null || batch.Count <= 2) return content;
                object[] kept = new object[batch.Count];
                int n = 0;
                kept[n++] = batch[0];
                kept[n++] = batch[1];
                int keptCount = 0, skippedCount = 0;
                for (int i = 2; i < batch.Count; i++)
                {
                    object[] m = batch[i] as object[];
                    bool skip = false;
                    if (m != null && m.Length > 0)
                    {
                        try
                        {
                            int viewId = System.Convert.ToInt32(m[0]);
                            if (!_playerViewIds.Contains(viewId) && !IsObservationViewImportant(viewId))
                            {
                                _observationPerfToggle = !_observationPerfToggle;
                                skip = _observationPerfToggle; // 交替跳过, 约 1/2
                            }
                        }
                        catch { }
                    }
                    if (skip) { skippedCount++; continue; }
                    kept[n++] = batch[i]; keptCount++;
                }
                // Nothing dropped: the original content is returned unchanged.
                if (skippedCount == 0) return content;
                // A batch with every message dropped returns null, which makes the callers record
                // nothing.
                if (keptCount == 0) { _observationPerfSkipped += skippedCount; return null; } // 整批都被跳过, 不落盘
                object[] trimmed = new object[n];
                System.Array.Copy(kept, trimmed, n);
                _observationPerfSkipped += skippedCount;
                if (!_observationPerfLogged)
                {
                    _observationPerfLogged = true;
                    Plugin.Log?.LogInfo("[录制优化] 大人数观察流性能模式已启用：按视图粒度对远处闲置物品的不可靠观察流 1/2 抽样（玩家/手持/运动/附近物品、202/204/200 全保留）。");
                }
                // A hashtable batch is copied with key 245 replaced by the trimmed array, so the
                // caller's content is not modified.
                Hashtable ht = content as Hashtable;
                if (ht != null)
                {
                    var outer = new Hashtable(ht.Count);
                    foreach (System.Collections.DictionaryEntry de in ht) outer[de.Key] = de.Value;
                    outer[(byte)245] = trimmed;
                    return outer;
                }
                return trimmed;
            }
            catch { return content; }
        }

        /// <summary>判断某个观察流视图是否重要(角色 / 被持有、运动中或附近的物品 / 附近的同步体)。
        /// 结论缓存 0.5 秒；任何异常都按重要处理。</summary>
        bool IsObservationViewImportant(int viewId)
        {
            // Answers from the cache when computed less than 0.5 s ago, counting a view missing
            // from the cache as important. Otherwise characters and unknown view ids are
            // important; items are important when held, not on the ground, moving or within 30
            // units of a character; physics, rope and position syncers when within 40 units; any
            // other view is important.
            float now = Time.unscaledTime;
            float at;
            if (_obsViewCheckedAt.TryGetValue(viewId, out at) && now - at < 0.5f)
            {
                bool cached;
                return !_obsViewImportant.TryGetValue(viewId, out cached) || cached;
            }
            bool important = true;
            try
            {
                PhotonView view = PhotonNetwork.GetPhotonView(viewId);
                if (view != null)
                {
                    if (view.GetComponent<Character>() != null) important = true;
                    else
                    {
                        Item item = view.GetComponent<Item>();
                        if (item != null)
                        {
                            var rb = item.rig;
                            // Moving means a non-kinematic rigidbody that is awake.
                            bool moving = rb != null && !rb.isKinematic && !rb.IsSleeping();
                            important = item.holderCharacter != null || item.itemState != ItemState.Ground
                                        || moving || IsNearAnyPlayer(item.transform.position, 30f);
                        }
                        else if (view.GetComponent<PhysicsSyncer>() != null || view.GetComponent<RopeSyncer>() != null
                                 || view.GetComponent<PositionSyncer>() != null)
                            important = IsNearAnyPlayer(view.transform.position, 40f);
                        else important = true; // 其它视图 — 全保留
                    }
                }
            }
            catch { important = true; }
            _obsViewCheckedAt[viewId] = now;
            _obsViewImportant[viewId] = important;
            return important;
        }

        /// <summary>
        /// True when some character's Center is within radius, compared as squared distance; also
        /// true when there are no characters.
        /// </summary>
        static bool IsNearAnyPlayer(UnityEngine.Vector3 position, float radius)
        {
            var characters = Character.AllCharacters;
            if (characters == null || characters.Count == 0)
                return true; // 角色名单不可用：保守保留。
            float r2 = radius * radius;
            for (int i = 0; i < characters.Count; i++)
            {
                Character c = characters[i];
                if (c == null) continue;
                try { if ((c.Center - position).sqrMagnitude <= r2) return true; }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Accepts a hashtable holding the batch under key 245 as a byte or as an int, or a list
        /// directly; anything else gives null and the caller keeps the content unchanged.
        /// </summary>
        static System.Collections.Generic.IList<object> ExtractObservationBatch(object content)
        {
            if (content == null) return null;
            // 观察流内容为 Hashtable{245: [...]} 或直接是数组。
            Hashtable ht = content as Hashtable;
            if (ht != null)
            {
                object batch;
                if (ht.TryGetValue((byte)245, out batch) || ht.TryGetValue(245, out batch))
                    return batch as System.Collections.Generic.IList<object>;
                return null;
            }
            return content as System.Collections.Generic.IList<object>;
        }


        /// <summary>
        /// Serialises the content, stamps session time and stores it. Null content is stored with a
        /// null blob, but content that serialises to null is dropped. The sender is clamped into
        /// sbyte range, so actor 200 is stored as 127. Only the first failure of a session is
        /// logged.
        /// </summary>
        void AppendNetEvent(byte code, object content, byte origin, int senderActor)
        {
            // Checked before any work, so a full session records no further network events.
            if (_data.NetEvents.Count >= MaxNetEvents)
            {
                if (!_netEventCapLogged) { _netEventCapLogged = true; Plugin.Log?.LogWarning($"网络事件记录已达上限({MaxNetEvents} 条), 后续事件不再记录。"); }
                return;
            }
            try
            {
                byte[] blob = null;
                if (content != null)
                {
                    blob = PunCodec.Serialize(content);
                    if (blob == null) return;
                }
                NetEventRecord record = new NetEventRecord();
                record.TimeMs = Mathf.Max(0, NetworkTimeMs() + TimeOffsetMs - SessionStartServerMs);
                record.Code = code;
                record.Sender = (sbyte)Mathf.Clamp(senderActor, -128, 127);
                record.Origin = origin;
                record.Content = blob;
                _data.NetEvents.Add(record); _netEventCount++;
            }
            catch (Exception e) { if (!_netEventErrorLogged) { _netEventErrorLogged = true; Plugin.Log?.LogWarning("记录网络事件失败: " + e.Message); } }
        }


        /// <summary>
        /// 单人/离线时游戏自己不产生观察流，这里代它对本机视图调用 OnSerializeWrite 并记录(代码 206)。
        /// </summary>
        void CaptureLocalObservationStreams()
        {
            // Does nothing when network-event capture is off, during a replay, or in a room with
            // more than one player. Otherwise it calls Photon's OnSerializeWrite through
            // reflection for each active view owned by this client with synchronisation on, and
            // records the result as code 206 with the local time, the prefix as a byte (0 when
            // outside 1–255) and the written values.
            if (!RecordSettings.NetEventsEnabled || ReplayActive) return;
            try
            {
                if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.PlayerCount > 1) return;
                if (_onSerializeWrite == null)
                {
                    _onSerializeWrite = HarmonyLib.AccessTools.Method(typeof(PhotonNetwork), "OnSerializeWrite", new Type[] { typeof(PhotonView) });
                    if (_onSerializeWrite == null) { Plugin.Log?.LogWarning("找不到 PhotonNetwork.OnSerializeWrite, 无法补采本机观察流。"); return; }
                }
                // Iterates a copy of Photon's view list, so changes to that list during
                // OnSerializeWrite do not break the loop.
                Dictionary<int, PhotonView> views = GetPhotonViewList();
                if (views == null) return;
                int self = LocalActorNumber();
                int captured = 0;
                foreach (KeyValuePair<int, PhotonView> kv in views)
                {
                    PhotonView view = kv.Value;
                    if (view == null || !view.IsMine || !view.isActiveAndEnabled || view.Synchronization == ViewSynchronization.Off) continue;
                    List<object> data = _onSerializeWrite.Invoke(null, new object[] { view }) as List<object>;
                    // Skips results with no values beyond the three header entries, or with only
                    // null and false values there.
                    if (data == null || data.Count <= 3 || !HasUsefulSyncValues(data)) continue;
                    object[] observation = new object[]
                    {
                        NetworkTimeMs(),
                        (byte)(view.Prefix > 0 && view.Prefix <= 255 ? view.Prefix : 0),
                        data.ToArray()
                    };
                    AppendNetEvent(206, observation, 0, self);
                    captured++;
                }
                if (captured > 0 && _syncCaptureLogged.Add("first"))
                    Plugin.Log?.LogInfo($"观察流补采已启用: 本次采到 {captured} 个本机视图(单人/离线时游戏自己不产生观察流, 由我们代它采集)。");
            }
            catch (Exception e)
            {
                if (_syncCaptureLogged.Add("err"))
                    Plugin.Log?.LogWarning("补采本机观察流失败: " + e.Message);
            }
        }

        /// <summary>
        /// [h, h, h, null, false] is not useful; [h, h, h, false, 0] is, because 0 is neither null
        /// nor false.
        /// </summary>
        static bool HasUsefulSyncValues(List<object> data)
        {
            // 头部之后只要有一个非 null 且非 false 的值就算有用。
            for (int i = 3; i < data.Count; i++)
            {
                object v = data[i];
                if (v == null) continue;
                if (v is bool && (bool)v == false) continue;
                return true;
            }
            return false;
        }

        /// <summary>通过反射读取 PhotonNetwork.photonViewList 的副本。</summary>
        static Dictionary<int, PhotonView> GetPhotonViewList()
        {
            // Reads the private photonViewList field once located and copies it into a new
            // dictionary; null when the field is missing, is not enumerable as view pairs, or
            // reading throws.
            try
            {
                if (_photonViewListField == null)
                {
                    _photonViewListField = HarmonyLib.AccessTools.Field(typeof(PhotonNetwork), "photonViewList");
                    if (_photonViewListField == null) return null;
                }
                object raw = _photonViewListField.GetValue(null);
                var result = new Dictionary<int, PhotonView>();
                var dict = raw as System.Collections.Generic.IEnumerable<KeyValuePair<int, PhotonView>>;
                if (dict == null) return null;
                foreach (KeyValuePair<int, PhotonView> kv in dict) result[kv.Key] = kv.Value;
                return result;
            }
            catch { return null; }
        }

        /// <summary>网络事件摘要: 总数 + 各类型计数 + 来源统计。</summary>
        public string NetEventSummary()
        {
            // Counts events by origin (1 inbound, 2 local RPC, anything else outbound) and by
            // code: 200 RPC, 202 spawn, 204 destroy, 201 and 206 observation, and the rest by code
            // with the 8 most frequent named. Prefab and RPC method summaries are appended.
            int rpc = 0, inst = 0, destroy = 0, sync = 0, other = 0;
            int inbound = 0, outbound = 0, localSent = 0;
            var subtypes = new System.Collections.Generic.Dictionary<byte, int>();
            for (int i = 0; i < _data.NetEvents.Count; i++)
            {
                NetEventRecord e = _data.NetEvents[i];
                if (e.Origin == 1) inbound++; else if (e.Origin == 2) localSent++; else outbound++;
                switch (e.Code)
                {
                    case 200: rpc++; break;
                    case 202: inst++; break;
                    case 204: destroy++; break;
                    case 201: case 206: sync++; break;
                    default: other++;
                        int c; subtypes[e.Code] = subtypes.TryGetValue(e.Code, out c) ? c + 1 : 1;
                        break;
                }
            }
            string others = string.Empty;
            if (subtypes.Count > 0)
            {
                var ordered = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<byte, int>>(subtypes);
                ordered.Sort((a, b) => b.Value.CompareTo(a.Value));
                var parts = new System.Collections.Generic.List<string>();
                for (int i = 0; i < ordered.Count && i < 8; i++)
                {
                    byte code = ordered[i].Key;
                    string label = code == 1 ? "外观数据包" : NetEventCode.Name(code);
                    parts.Add($"{label}({code})x{ordered[i].Value}");
                }
                others = "[" + string.Join(", ", parts.ToArray()) + "]";
            }
            string details = SummarizeInstantiatePrefabs(12);
            string rpcDetails = SummarizeRpcMethods(10);
            return $"网络事件 {_data.NetEvents.Count} 条(RPC {rpc} / 生成 {inst} / 销毁 {destroy} / 观察流 {sync} / 其它 {other}{others} / 来源: 出站 {outbound} 入站 {inbound} 本地 {localSent})"
                   + details + rpcDetails;
        }

        string SummarizeInstantiatePrefabs(int top)
        {
            try
            {
                var counts = new System.Collections.Generic.Dictionary<string, int>();
                var firstT = new System.Collections.Generic.Dictionary<string, float>();
                var lastT = new System.Collections.Generic.Dictionary<string, float>();
                int total = 0;
                for (int i = 0; i < _data.NetEvents.Count; i++)
                {
                    NetEventRecord e = _data.NetEvents[i];
                    if (e.Code != 202 || e.Content == null) continue;
                    string name = NetEventCode.GetInstantiatePrefabName(PunCodec.Deserialize(e.Content));
                    // Events without a name are grouped under one placeholder label.
                    if (string.IsNullOrEmpty(name)) name = "(服务器清理，无名字)";
                    total++;
                    int c; counts[name] = counts.TryGetValue(name, out c) ? c + 1 : 1;
                    float t = e.TimeMs / 1000f;
                    float ft; firstT[name] = firstT.TryGetValue(name, out ft) ? System.Math.Min(ft, t) : t;
                    float lt; lastT[name] = lastT.TryGetValue(name, out lt) ? System.Math.Max(lt, t) : t;
                }
                if (counts.Count == 0) return string.Empty;
                var ordered = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, int>>(counts);
                ordered.Sort((a, b) => b.Value.CompareTo(a.Value));
                var items = new System.Collections.Generic.List<string>();
                var nonItems = new System.Collections.Generic.List<string>();
                for (int i = 0; i < ordered.Count; i++)
                {
                    string name = ordered[i].Key;
                    float fs = firstT[name], ls = lastT[name];
                    string timeTag = ls - fs < 0.05f ? $"@{fs:F1}s" : $"@{fs:F1}~{ls:F1}s";
                    if (name.StartsWith("0_Items/", System.StringComparison.Ordinal))
                    { if (items.Count < top) items.Add($"{name}x{ordered[i].Value}"); }
                    else if (nonItems.Count < 24) nonItems.Add($"{name}x{ordered[i].Value}{timeTag}");
                }
                return $"\n  [体检·生成prefab] 共 {counts.Count} 种 / {total} 条 | 物品top: {string.Join(", ", items.ToArray())}"
                       + (nonItems.Count == 0
                            ? "\n  [体检·生成非物品] 无 —— 本次记录里没有任何非物品生成事件"
                            : "\n  [体检·生成非物品] " + string.Join(", ", nonItems.ToArray()));
            }
            catch (Exception e) { return "\n  [体检·生成prefab] 统计失败: " + e.Message; }
        }

        /// <summary>
        /// RPC 方法名统计：最常见方法、世界类 RPC，以及出现次数不超过 200 的事件类 RPC。
        /// </summary>
        string SummarizeRpcMethods(int top)
        {
            // Deserialises every code 200 event and counts method names. It lists the top entries,
            // up to 16 methods that NetEventCode.IsWorldRpcName accepts, and up to 120 methods
            // seen 200 times or fewer; that last list follows the descending order, so the most
            // frequent of those rare methods come first.
            try
            {
                var counts = new System.Collections.Generic.Dictionary<string, int>();
                var worldCounts = new System.Collections.Generic.Dictionary<string, int>();
                int total = 0;
                for (int i = 0; i < _data.NetEvents.Count; i++)
                {
                    NetEventRecord e = _data.NetEvents[i];
                    if (e.Code != 200 || e.Content == null) continue;
                    var ht = PunCodec.Deserialize(e.Content) as Hashtable;
                    if (ht == null) continue;
                    string m = NetEventCode.GetRpcMethodName(ht);
                    total++;
                    int c; counts[m] = counts.TryGetValue(m, out c) ? c + 1 : 1;
                    if (NetEventCode.IsWorldRpcName(m))
                        worldCounts[m] = worldCounts.TryGetValue(m, out c) ? c + 1 : 1;
                }
                if (counts.Count == 0) return string.Empty;
                var items = new System.Collections.Generic.List<string>();
                var ordered = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, int>>(counts);
                ordered.Sort((a, b) => b.Value.CompareTo(a.Value));
                for (int i = 0; i < ordered.Count && i < top; i++)
                    items.Add($"{ordered[i].Key}x{ordered[i].Value}");
                var symList = NetEventCode.GetRpcShortNameList();
                string symbolInfo = symList == null ? "未读到" : $"{symList.Count} 项";
                var suffix = $"\n  [体检·RPC方法] 共 {counts.Count} 种 / {total} 条 (游戏短名表 {symbolInfo}) | {string.Join(", ", items.ToArray())}";
                var worldParts = new System.Collections.Generic.List<string>();
                var worldOrdered = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, int>>(worldCounts);
                worldOrdered.Sort((a, b) => b.Value.CompareTo(a.Value));
                for (int i = 0; i < worldOrdered.Count && worldParts.Count < 16; i++)
                    worldParts.Add($"{worldOrdered[i].Key}x{worldOrdered[i].Value}");
                suffix += worldParts.Count == 0
                    ? "\n  [体检·世界RPC] 无 —— 记录里没有任何风/僵尸/甲虫/孢子/箱子/雕像类 RPC"
                    : "\n  [体检·世界RPC] " + string.Join(", ", worldParts.ToArray());
                var rareParts = new System.Collections.Generic.List<string>();
                for (int i = 0; i < ordered.Count && rareParts.Count < 120; i++)
                    if (ordered[i].Value <= 200) rareParts.Add(ordered[i].Key + "x" + ordered[i].Value);
                suffix += rareParts.Count == 0 ? "" : "\n  [体检·事件类RPC(≤200次)] " + string.Join(", ", rareParts.ToArray());
                return suffix;
            }
            catch (Exception e) { return "\n  [体检·RPC方法] 统计失败: " + e.Message; }
        }

        // ------------------------------------------------------------------
        // 编解码工具
        // ------------------------------------------------------------------
        static RpcArg EncodeArg(object value)
        {
            // Maps a value to a tagged RpcArg by the Kind numbers set below: 0 int, 1 float, 2
            // string and the ToString fallback, 3 bool, 4 Vector3, 5 Quaternion, 6 long, 7 double
            // narrowed to float, 8 short, 9 byte, 10 null, 11 view id from a PhotonView or a
            // GameObject's PhotonView, 12 item id with guid text, 13 enum as its integer, 14 actor
            // through ActorToSbyte.
            RpcArg a = new RpcArg();
            if (value == null) { a.Kind = 10; return a; }
            if (value is int) { a.Kind = 0; a.Int = (int)value; }
            else if (value is float) { a.Kind = 1; a.Float = (float)value; }
            else if (value is string) { a.Kind = 2; a.Text = (string)value; }
            else if (value is bool) { a.Kind = 3; a.Int = (bool)value ? 1 : 0; }
            else if (value is Vector3) { a.Kind = 4; Vector3 v = (Vector3)value; a.X = v.x; a.Y = v.y; a.Z = v.z; }
            else if (value is Quaternion) { a.Kind = 5; Quaternion q = (Quaternion)value; a.X = q.x; a.Y = q.y; a.Z = q.z; a.W = q.w; }
            else if (value is long) { a.Kind = 6; a.Int = (long)value; }
            else if (value is double) { a.Kind = 7; a.Float = (float)(double)value; }
            else if (value is short) { a.Kind = 8; a.Int = (short)value; }
            else if (value is byte) { a.Kind = 9; a.Int = (byte)value; }
            else if (value is PhotonView) { a.Kind = 11; try { a.Int = ((PhotonView)value).ViewID; } catch { a.Int = 0; } }
            else if (value is GameObject) { a.Kind = 11; try { PhotonView pv = ((GameObject)value).GetComponent<PhotonView>(); a.Int = pv != null ? pv.ViewID : 0; } catch { a.Int = 0; } }
            else if (value is Item) { Item item = (Item)value; a.Kind = 12; a.Int = item.itemID; try { a.Text = item.data != null ? item.data.guid.ToString() : ""; } catch { a.Text = ""; } }
            else if (value is Character) { a.Kind = 14; a.Int = ActorToSbyte((Character)value); }
            else if (value.GetType().IsEnum) { a.Kind = 13; try { a.Int = Convert.ToInt64(value); } catch { a.Int = 0; } }
            else { a.Kind = 2; a.Text = value.ToString(); }
            return a;
        }

        /// <summary>记录一次被拦截的实例化对象(Kind=3)。挂在角色下、层级过深、无渲染器、带粒子或 UI 层的对象都跳过。</summary>
        public void AddInstantiatedObject(GameObject instance)
        {
            // Walks up to 8 ancestors; a Character among them skips the object, and so do more
            // than 2 ancestors, so a child two levels deep is kept and one three levels deep is
            // not. Objects without a renderer, with a particle system or on layer 5 are skipped
            // too. Then the name without (Clone) plus the rounded position must be new in
            // PrefabSpawnCache.
            if (!_recording || instance == null) return;
            try
            {
                Transform parent = instance.transform.parent;
                int hops = 0;
                for (Transform p = parent; p != null && hops < 8; p = p.parent, hops++)
                {
                    if (p.GetComponent<Character>() != null) return;
                }
                if (hops > 2) return;
                if (instance.GetComponentInChildren<Renderer>() == null) return;
                if (instance.GetComponentInChildren<ParticleSystem>() != null) return;
                if (instance.layer == 5) return;
                string rawName = instance.name.Replace("(Clone)", "").Trim();
                if (string.IsNullOrEmpty(rawName)) return;
                Vector3 p0 = instance.transform.position;
                string key = rawName + "|" + Mathf.RoundToInt(p0.x) + "|" + Mathf.RoundToInt(p0.y) + "|" + Mathf.RoundToInt(p0.z);
                if (!PrefabSpawnCache.Add(key)) return;
                int nowMs = Mathf.Max(0, NetworkTimeMs() + TimeOffsetMs - SessionStartServerMs);
                var record = new WorldSpawnRecord();
                record.TimeMs = nowMs;
                record.Kind = 3;
                record.Name = PrefabResolver.ResolvePath(rawName);
                record.Px = p0.x; record.Py = p0.y; record.Pz = p0.z;
                record.Yaw = HalfUtil.Encode(instance.transform.eulerAngles.y);
                record.Pitch = HalfUtil.Encode(instance.transform.eulerAngles.x);
                record.Roll = HalfUtil.Encode(instance.transform.eulerAngles.z);
                _data.Spawns.Add(record);
            }
            catch { }
        }

        // ------------------------------------------------------------------
        // 状态上限 / 篝火
        // ------------------------------------------------------------------
        void CaptureStatusCaps()
        {
            // Takes the status caps from the local character's afflictions, or else from the first
            // character with refs; caps of 0.01 or less are stored as 1. Nothing is written when
            // no afflictions are found.
            try
            {
                CharacterAfflictions affl = null;
                if (Character.localCharacter != null && Character.localCharacter.refs != null)
                    affl = Character.localCharacter.refs.afflictions;
                if (affl == null)
                {
                    List<Character> all = Character.AllCharacters;
                    for (int i = 0; i < all.Count && affl == null; i++)
                        if (all[i] != null && all[i].refs != null) affl = all[i].refs.afflictions;
                }
                if (affl == null) return;
                for (int i = 0; i < AfflictionCount; i++)
                {
                    float cap = affl.GetStatusCap((CharacterAfflictions.STATUSTYPE)i);
                    _data.StatusCaps[i] = HalfUtil.Encode(cap <= 0.01f ? 1f : cap);
                }
            }
            catch (Exception e) { Plugin.Log?.LogWarning("记录状态上限失败: " + e.Message); }
        }

        /// <summary>
        /// Changed when holder, holder slot, uses or id differ, when the position moved more than 2
        /// cm (squared distance above 0.0004), or when any angle differs by more than 3 degrees
        /// measured the short way round: 359 and 1 degrees differ by 2 and count as unchanged.
        /// </summary>
        static bool ItemStateChanged(WorldItemState a, WorldItemState b)
        {
            if (a.HolderActor != b.HolderActor || a.HolderSlot != b.HolderSlot || a.Uses != b.Uses || a.ItemId != b.ItemId)
                return true;
            // 位置 2cm / 角度 3°
            float dx = a.Px - b.Px, dy = a.Py - b.Py, dz = a.Pz - b.Pz;
            if (dx * dx + dy * dy + dz * dz > 0.0004f) return true; // 0.02*0.02 = 0.0004
            if (Mathf.Abs(Mathf.DeltaAngle(a.Yaw, b.Yaw)) > 3f) return true;
            if (Mathf.Abs(Mathf.DeltaAngle(a.Pitch, b.Pitch)) > 3f) return true;
            if (Mathf.Abs(Mathf.DeltaAngle(a.Roll, b.Roll)) > 3f) return true;
            return false;
        }

        /// <summary>遍历各分段的篝火根节点，上报篝火状态。</summary>
        void CaptureCampfires()
        {
            // Checks the campfire roots of segments 0 to 5 and reports the first campfire under
            // each, inactive ones included; an error for one root does not stop the others.
            if (!_recording || !MapHandler.Exists) return;
            for (int i = 0; i < 6; i++)
            {
                try
                {
                    GameObject root = MapHandler.GetCampfireRoot(i);
                    if (root == null) continue;
                    Campfire c = root.GetComponentInChildren<Campfire>(true);
                    if (c != null) OnCampfireState(c, c.Lit);
                }
                catch { }
            }
        }

        /// <summary>
        /// Writes CampfireLit or CampfireExtinguished, with the segment in Value and the ordinal in
        /// Slot, only when the lit state differs from the last one seen. The first sighting stores
        /// the state and writes an event only if lit. Campfires are numbered 1, 2, 3 in order of
        /// discovery. Returns true when an event was queued.
        /// </summary>
        public bool OnCampfireState(Campfire campfire, bool lit)
        {
            if (!_recording || ReplayActive || campfire == null) return false;
            try
            {
                int segment = ResolveCampfireSegment(campfire);
                if (segment < 0) return false;
                int inst = campfire.GetInstanceID();
                int ord;
                if (!_campfireOrdinal.TryGetValue(inst, out ord))
                {
                    ord = _campfireOrdinal.Count + 1;
                    _campfireOrdinal[inst] = ord;
                    Plugin.Log?.LogInfo($"[篝火] 新发现一处篝火: 第 {ord} 处, 位于区域 {segment}(实例 {inst})。");
                }
                bool hasPrev, prev;
                hasPrev = _lastCampfireLit.TryGetValue(inst, out prev);
                if (hasPrev && prev == lit) return false;
                _lastCampfireLit[inst] = lit;
                if (!hasPrev && !lit) return false;
                RecordEvent e = NewEvent(lit ? RecordEventType.CampfireLit : RecordEventType.CampfireExtinguished, -1, null);
                e.Value = (ushort)segment;
                e.Slot = (byte)Mathf.Clamp(ord, 0, 255);
                Queue(e);
                // Lighting also adds a special marker naming the segment.
                if (lit)
                    AddMarkerCore("篝火 " + segment + " 点燃", false, true);
                Plugin.Log?.LogInfo($"篝火状态: 第 {ord} 处(区域 {segment}) {(lit ? "已点燃" : "已熄灭")}。");
                return true;
            }
            catch (Exception e) { Plugin.Log?.LogWarning("记录篝火状态失败: " + e.Message); return false; }
        }

        /// <summary>
        /// Index of the campfire root containing the campfire; without one, advanceToSegment
        /// clamped to 0–5; -1 if that read throws.
        /// </summary>
        static int ResolveCampfireSegment(Campfire campfire)
        {
            try
            {
                if (MapHandler.Exists)
                {
                    Transform t = campfire.transform;
                    for (int i = 0; i < 6; i++)
                    {
                        GameObject root = MapHandler.GetCampfireRoot(i);
                        if (root != null && (t == root.transform || t.IsChildOf(root.transform))) return i;
                    }
                }
            }
            catch { }
            try { return Mathf.Clamp((int)campfire.advanceToSegment, 0, 5); }
            catch { return -1; }
        }

        // ------------------------------------------------------------------
        // 事件写入
        // ------------------------------------------------------------------
        RecordEvent NewEvent(RecordEventType type, int actor, Character c)
        {
            // Stamps session time, the actor (a value outside -128 to 127 becomes -1) and the hip
            // position of the character when given and readable.
            RecordEvent e = new RecordEvent();
            e.Type = type;
            e.TimeMs = Mathf.Max(0, NetworkTimeMs() + TimeOffsetMs - SessionStartServerMs);
            e.Actor = actor >= -128 && actor <= 127 ? (sbyte)actor : (sbyte)-1;
            if (c != null)
            {
                try { e.Position = c.GetBodypart(BodypartType.Hip).Rig.position; }
                catch { }
            }
            return e;
        }

        /// <summary>
        /// Ignored while not recording.
        /// </summary>
        public void AddEvent(RecordEventType type, int actor, Character c)
        {
            if (!_recording) return;
            Queue(NewEvent(type, actor, c));
        }

        /// <summary>
        /// Windows are fixed, not sliding: a new one opens on the first event at least one second
        /// of unscaled time after the last opening. Within a window the 61st and later events are
        /// dropped and counted. No cooldown is applied here.
        /// </summary>
        public void Queue(RecordEvent evt)
        {
            if (evt == null) return;
            float now = Time.unscaledTime;
            if (now - _eventWindowStart >= 1f) { _eventWindowStart = now; _eventsInWindow = 0; }
            if (_eventsInWindow >= MaxEventsPerSecond) { _droppedEvents++; return; }
            _eventsInWindow++;
            _pendingEvents.Add(evt);
        }

        /// <summary>
        /// Queues evt only if the actor and type are out of cooldown; returns false when the
        /// cooldown blocks it or evt is null.
        /// </summary>
        public bool QueueCooldown(sbyte actor, RecordEventType type, float minGap, RecordEvent evt)
        {
            if (evt == null) return false;
            if (!AllowEvent(actor, type, minGap)) return false;
            Queue(evt);
            return true;
        }

        /// <summary>
        /// The key puts the actor above the low 8 bits and the type in them: actor 3 with type 7
        /// gives 775. The time is stored only when the event is allowed, so an event repeating
        /// every 0.1 s against a 0.5 s gap passes once every 0.5 s.
        /// </summary>
        bool AllowEvent(int actor, RecordEventType type, float minGap)
        {
            long key = ((long)actor << 8) | (byte)type;
            float now = Time.unscaledTime;
            float last;
            if (_eventCooldown.TryGetValue(key, out last) && now - last < minGap) return false;
            _eventCooldown[key] = now;
            return true;
        }

        /// <summary>
        /// System event with actor -1 and text; null text becomes empty.
        /// </summary>
        public void AddSimpleEvent(RecordEventType type, string text)
        {
            if (!_recording) return;
            RecordEvent e = NewEvent(type, -1, null);
            e.Text = text ?? "";
            Queue(e);
        }

        /// <summary>
        /// Moves pending events into _data.Events once at least 64 have queued, or at any count
        /// when forced.
        /// </summary>
        void FlushPendingEvents(bool force = false)
        {
            if (_pendingEvents.Count == 0) return;
            if (!force && _pendingEvents.Count < 64) return;
            _data.Events.AddRange(_pendingEvents);
            _pendingEvents.Clear();
        }

        /// <summary>
        /// Hashes the newest sample of the local track every 2 s; StopRecording replaces these with
        /// the output of RebuildSelfDigests.
        /// </summary>
        void EmitDigests()
        {
            int local = SafeLocalActor();
            ActorTrack track;
            if (_tracks.TryGetValue(local, out track) && track.Count > 0)
            {
                CharacterSample s = track.Samples[track.Count - 1];
                WitnessDigest d = new WitnessDigest();
                d.SubjectActor = (sbyte)local;
                d.FromActor = (sbyte)local;
                d.TimeMs = s.TimeMs;
                d.Hash = RecordFile.ComputeDigest(s);
                _data.Digests.Add(d);
            }
        }

        /// <summary>
        /// Digests from other players are stored as given while recording.
        /// </summary>
        public void AddRemoteDigest(WitnessDigest digest)
        {
            if (!_recording) return;
            _data.Digests.Add(digest);
        }

        /// <summary>
        /// 采用房主的会话 ID 与时间基准。
        /// </summary>
        public void AdoptSession(string sessionId, int epochMs)
        {
            // Ignored for an empty id or an epoch of 0 or below, and when both already match.
            // Otherwise the id and base are replaced, TimeOffsetMs is reset and the manifest
            // updated; times recorded before this call stay relative to the old base.
            if (string.IsNullOrEmpty(sessionId) || epochMs <= 0) return;
            if (SessionId == sessionId && SessionStartServerMs == epochMs) return;
            SessionId = sessionId;
            SessionStartServerMs = epochMs;
            TimeOffsetMs = 0;
            _data.Manifest.sessionId = sessionId;
            _data.Manifest.startServerTime = epochMs;
            Plugin.Log?.LogInfo($"已采用房主的会话时间基准 (session {sessionId}, epoch {epochMs})");
        }
    }
}
