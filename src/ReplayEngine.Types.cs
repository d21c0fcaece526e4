/*
 * Holds the replay engine's per-playback state and a few small helpers that use it. Most fields
 * are per-instance collections keyed by actor or view id (int) or by world-item Guid, together
 * with saved original values and sets used so each message is logged once. The static fields are
 * shared by every engine instance and keep their values when an engine is replaced. Voice audio is
 * decoded lazily: GetOrCreateClip turns a recorded segment into an AudioClip the first time it is
 * asked for and caches it per segment index. StopAllVoice then clears the playing state and
 * silences every avatar source without dropping those cached clips.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PeakRecord
{
    public sealed partial class ReplayEngine : MonoBehaviour
    {
        /// <summary>
        /// Per-actor voice state. Clips caches each decoded segment by its index, so seeking back
        /// to a segment reuses the clip instead of decoding it again. CurrentSegment starts at -1,
        /// the same value StopAllVoice writes back.
        /// </summary>
        private sealed class VoicePlayback
        {
            public readonly Dictionary<int, AudioClip> Clips = new Dictionary<int, AudioClip>();
            public int CurrentSegment = -1;
        }
        /// <summary>
        /// State of one replayed world item, identified by Guid. DespawnMs and RemovedMs default to
        /// int.MaxValue, so an item with no recorded end keeps a time later than any playback
        /// position. ViewId and Slot start at -1 as "not assigned".
        /// </summary>
        private sealed class ReplayWorldObject
        {
            public Guid Guid;
            public ushort ItemId;
            public GameObject Go;
            public int SpawnMs;
            public int DespawnMs = int.MaxValue;
            public int RemovedMs = int.MaxValue;
            public Vector3 Position;
            public int ViewId = -1;
            public bool ViewIdChecked;
            public readonly List<int> Slots = new List<int>();
            public bool FromScene;
            /// <summary>
            /// The Original* fields default to an identity rotation and an active object, so an
            /// entry whose scene state was never captured still holds neutral values.
            /// </summary>
            public Vector3 OriginalPosition;
            public Quaternion OriginalRotation = Quaternion.identity;
            public bool OriginalActive = true;
            public int OriginalViewId;
            public Vector3 SmoothVelocity;
            public bool SmoothInit;
            public int Slot = -1;
        }

        private readonly List<ReplayAvatar> _avatars = new List<ReplayAvatar>();
        private readonly Dictionary<int, VoicePlayback> _voicePlayback = new Dictionary<int, VoicePlayback>();
        public float Speed = 1f;
        public string StatusText = "";
        private bool _viewerWasActiveBeforeDisable = true;
        private float _originalTimeScale = 1f;
        private bool _hudCanvasWasEnabled = true;
        private bool _viewerCharacterWasActive = true;
        private float _dayNightOriginalTime = -1f;
        private int _dayNightOriginalDay = -1;
        /// <summary>
        /// Resolving the shader property name to an id once lets material calls pass an int instead
        /// of hashing the string on every use.
        /// </summary>
        private static readonly int VertexGhostId = Shader.PropertyToID("_VertexGhost");
        /// <summary>
        /// Because these fields are static, the status text, the saved fixed timestep and the
        /// once-logged keys carry over from one engine instance to the next.
        /// </summary>
        private static string _seekUiStatus = "";
        private static float _savedFixedDeltaTime = -1f;
        private static readonly HashSet<string> _onceLogged = new HashSet<string>();
        private readonly List<GameObject> _fakePlayers = new List<GameObject>();
        private readonly List<ReplayWorldObject> _worldObjects = new List<ReplayWorldObject>();
        private readonly Dictionary<Guid, ReplayWorldObject> _worldByGuid = new Dictionary<Guid, ReplayWorldObject>();
        private readonly Dictionary<int, List<KeyValuePair<int, WorldItemState>>> _itemTracks = new Dictionary<int, List<KeyValuePair<int, WorldItemState>>>();
        /// <summary>
        /// Maps an int view id to a GameObject. Keeping this separate from _avatarViewIds lets
        /// lookups also tell whether an id belongs to an avatar.
        /// </summary>
        private readonly Dictionary<int, GameObject> ViewMap = new Dictionary<int, GameObject>();
        private readonly HashSet<int> _avatarViewIds = new HashSet<int>();
        private int _lastMapSegment = int.MinValue;
        private readonly HashSet<string> _loggedRpcMisses = new HashSet<string>();
        private readonly HashSet<string> _loggedRpcErrors = new HashSet<string>();
        private readonly Dictionary<Guid, int> _storedItems = new Dictionary<Guid, int>();

        private bool _netEventsCaughtUp = true;
        private readonly Dictionary<int, List<InventorySnapshot>> _invTracks = new Dictionary<int, List<InventorySnapshot>>();
        private readonly Dictionary<int, int> _invApplied = new Dictionary<int, int>();
        private readonly List<Vector3> _playerPath = new List<Vector3>();
        private readonly HashSet<int> _rendererFixed = new HashSet<int>();
        private readonly Dictionary<Guid, List<LineSnapshot>> _worldLineTracks = new Dictionary<Guid, List<LineSnapshot>>();
        private readonly Dictionary<Guid, LineRenderer> _worldLineRenderers = new Dictionary<Guid, LineRenderer>();
        private readonly HashSet<Guid> _nativeLineDriven = new HashSet<Guid>();
        private readonly Dictionary<Guid, Rope> _lineRopes = new Dictionary<Guid, Rope>();
        private readonly HashSet<Guid> _lineRopeLookup = new HashSet<Guid>();
        private readonly Dictionary<Guid, int> _lineNativeFailures = new Dictionary<Guid, int>();
        private readonly Dictionary<int, List<VisualStateSample>> _visualTracks = new Dictionary<int, List<VisualStateSample>>();
        private readonly Dictionary<int, int> _visualApplied = new Dictionary<int, int>();
        private readonly HashSet<int> _backpackRevealLogged = new HashSet<int>();
        private readonly HashSet<int> _disabledRenderersLogged = new HashSet<int>();
        private readonly HashSet<int> _visualMapLogged = new HashSet<int>();
        private readonly Dictionary<int, Dictionary<string, int>> _visualMaps = new Dictionary<int, Dictionary<string, int>>();
        private float _lastAppliedTime = -1f;
        private int ViewSamplingEvery = 10;
        private readonly Dictionary<int, int> _viewUpdateCount = new Dictionary<int, int>();
        private readonly List<Renderer> _catchUpHiddenRenderers = new List<Renderer>();
        private readonly HashSet<string> _loggedReplayErrors = new HashSet<string>();
        private readonly List<GameObject> _pingMarkers = new List<GameObject>();
        private readonly List<float> _pingTimes = new List<float>();
        private bool _voiceProbeStartup = true;
        private readonly Dictionary<int, AudioSource> _orphanVoiceSources = new Dictionary<int, AudioSource>();

        public ReplayEngine()
        {
        }

        /// <summary>
        /// Returns the cached clip for this segment index, or builds a mono, non-streamed clip from
        /// the segment's samples and caches it. Each stored sample is divided by 32768 to get a
        /// float sample, so 16384 becomes 0.5 and -32768 becomes -1.0. Failures are counted and
        /// logged, return null and are not cached, so a later call tries again.
        /// </summary>
        private AudioClip GetOrCreateClip(VoicePlayback playback, int index, VoiceSegment segment)
        {
            AudioClip clip;
            if (playback.Clips.TryGetValue(index, out clip)) return clip;
            try
            {
                // An empty segment returns null without caching anything, so every later request
                // checks it again and plays nothing.
                if (segment.Samples.Count == 0) return null;
                var samples = new float[segment.Samples.Count];
                for (int i = 0; i < samples.Length; i++) samples[i] = segment.Samples[i] / 32768f;
                clip = AudioClip.Create("voice_" + segment.Actor + "_" + index, samples.Length, 1,
                    Mathf.Max(4000, segment.SampleRate), false);
                clip.SetData(samples, 0);
                playback.Clips[index] = clip;
                _voiceClipsCreated++;
                return clip;
            }
            catch (Exception e)
            {
                _voiceClipFailures++;
                Plugin.Log?.LogWarning("创建语音片段失败: " + e.Message);
                return null;
            }
        }

        private ReplayAvatar FindAvatar(int actor)
        {
            // Linear scan that returns the first avatar with a matching actor, or null when no
            // avatar matches.
            for (int i = 0; i < _avatars.Count; i++) if (_avatars[i].Actor == actor) return _avatars[i];
            return null;
        }

        private void StopAllVoice()
        {
            // Only the playing index is reset. Each clip stays cached, so resuming after a seek
            // does not decode audio again.
            foreach (var kv in _voicePlayback) kv.Value.CurrentSegment = -1;
            for (int i = 0; i < _avatars.Count; i++)
                if (_avatars[i].VoiceSource != null) _avatars[i].VoiceSource.Stop();
        }

        /// <summary>点火事件</summary>
        public void OnCampfireLit()
        {
            // Lighting a campfire only clears trails; no other replay state is reset here.
            ClearTrails();
        }
        /// <summary>
        /// These static maps are keyed by string and outlive any single engine, so volume and mute
        /// choices last across replays in one session.
        /// </summary>
        private static readonly Dictionary<string, float> VoiceVolumes = new Dictionary<string, float>();
        private static readonly Dictionary<string, bool> VoiceMutes = new Dictionary<string, bool>();
        private static float _originalSfxVolume = -1f;

        /// <summary>
        /// A time window in milliseconds tied to one segment; StartMs and EndMs are whole
        /// milliseconds.
        /// </summary>
        private struct SeekRegionWindow
        {
            public int Segment;
            public int StartMs;
            public int EndMs;
        }

        /// <summary>
        /// TimeMs is a float here, unlike the integer millisecond times used elsewhere in this
        /// class.
        /// </summary>
        public struct TimelineMarkerInfo
        {
            public float TimeMs;
            public bool IsCampfire;
            public int Segment;
            public string Label;
        }
    }
}
