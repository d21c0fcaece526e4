/*
 * Collects voice PCM per actor into 16 kHz mono segments that are split on silence, then hands
 * finished segments to a RecordData. BeginSession clears the buffers and opens the session. Feed
 * appends audio, either directly or through FeedLocal, FeedLocalShort and the fallback microphone.
 * Tick must run each frame to track the local player's transmitting state and drive the fallback.
 * Harvest moves finished segments out during recording, and EndSession closes open segments,
 * harvests them and clears everything. Sync guards the buffers and segment state; the local-player
 * flags are read outside it.
 */
using System.Collections.Generic;
using Photon.Voice;
using UnityEngine;

namespace PeakRecord
{
    /// <summary>
    /// 录制“当前这个玩家听到的语音”：每个玩家的语音按说话段切分，降采样成 16kHz 单声道。
    ///
    /// 当前玩家自己说话的起止由游戏真实的 transmitting 状态驱动；
    /// 游戏麦克风管线长时间不送 PCM 时启用独立麦克风后备。
    /// </summary>
    public static class VoiceCapture
    {
        // 音频是录制里最大的负载，统一降到 16kHz。
        private const int TargetRate = 16000;
        // 语音接收回调和录制线程并发。编码放在锁内，确保录制结束时不会把正在写的段误丢或截断。
        private static readonly object Sync = new object();
        /// <summary>
        /// Holds one state object per actor number, created on that actor's first frame in the
        /// session.
        /// </summary>
        private static readonly Dictionary<int, ActorVoice> Buffers = new Dictionary<int, ActorVoice>();
        /// <summary>
        /// A frame whose peak absolute sample is below this counts as silent.
        /// </summary>
        private const float SilenceThreshold = 0.008f;
        /// <summary>
        /// An open segment survives up to this much accumulated silence, so short pauses stay
        /// inside one segment.
        /// </summary>
        private const float SilenceHoldSeconds = 0.35f;
        /// <summary>
        /// 480000 samples; reaching this closes the segment and opens the next one at once.
        /// </summary>
        private const int MaxSegmentSamples = TargetRate * 30;   // 单段最多 30 秒，防止一段语音吃掉几百 MB
        /// <summary>
        /// Written only under Sync; Feed tests it again after taking the lock, so a frame that
        /// races EndSession is dropped.
        /// </summary>
        private static bool _sessionActive;
        /// <summary>
        /// Tick writes this and _localActor, and audio callbacks read them without the lock; both
        /// are volatile.
        /// </summary>
        private static volatile bool _localTransmitting;
        private static volatile int _localActor = -1;
        private static bool _localSourceLogged;
        /// <summary>
        /// Environment.TickCount of the last PCM from the game pipeline; subtracting it from a
        /// later TickCount gives elapsed milliseconds even across wraparound.
        /// </summary>
        private static int _lastTapTicks;

        /// <summary>
        /// SilentFor starts at the hold value, so a silent first frame does not open a segment.
        /// ResampleAccumulator carries over between calls, so decimation stays continuous across
        /// frames.
        /// </summary>
        private sealed class ActorVoice
        {
            public VoiceSegment Current;
            public float SilentFor = SilenceHoldSeconds;
            public float ResampleAccumulator;
            public readonly List<VoiceSegment> Finished = new List<VoiceSegment>();
            public int SourceRate = 48000;
            public int Channels = 1;
        }

        public static bool Enabled { get { return _sessionActive; } }

        /// <summary>
        /// Counts finished segments not yet harvested plus open ones, so the number drops after
        /// Harvest.
        /// </summary>
        public static int SegmentCount
        {
            get
            {
                lock (Sync)
                {
                    int n = 0;
                    foreach (KeyValuePair<int, ActorVoice> kv in Buffers) n += kv.Value.Finished.Count + (kv.Value.Current != null ? 1 : 0);
                    return n;
                }
            }
        }

        /// <summary>
        /// Resets per-session state, including the fallback's disabled flag, and stops any fallback
        /// microphone that is running.
        /// </summary>
        public static void BeginSession()
        {
            lock (Sync)
            {
                Buffers.Clear();
                _sessionActive = true;
            }
            _localActor = PeakRecorder.SafeLocalActorStatic();
            _localTransmitting = false;
            _localSourceLogged = false;
            _fallbackDisabled = false;
            // The 3 s fallback wait starts when the session begins.
            _lastTapTicks = System.Environment.TickCount;
            StopFallbackMicrophone();
        }

        /// <summary>
        /// Clearing _sessionActive inside the lock makes concurrent Feed calls return. Open
        /// segments are closed and harvested first; with null data they are discarded by Clear.
        /// </summary>
        public static void EndSession(RecordData data)
        {
            lock (Sync)
            {
                _sessionActive = false;
                foreach (KeyValuePair<int, ActorVoice> kv in Buffers) CloseSegment(kv.Key, kv.Value);
                if (data != null) HarvestLocked(data);
                Buffers.Clear();
            }
            _localTransmitting = false;
            _localActor = -1;
            StopFallbackMicrophone();
        }

        public static void Harvest(RecordData data)
        {
            if (data == null) return;
            lock (Sync) HarvestLocked(data);
        }

        private static void HarvestLocked(RecordData data)
        {
            foreach (KeyValuePair<int, ActorVoice> kv in Buffers)
            {
                ActorVoice voice = kv.Value;
                if (voice.Finished.Count == 0) continue;
                // Segments are appended grouped by actor, not sorted by time.
                data.Voice.AddRange(voice.Finished);
                voice.Finished.Clear();
            }
        }

        /// <summary>所有语音帧最终都经这里，按玩家分段。</summary>
        public static void Feed(int actor, float[] data, int channels, int sampleRate)
        {
            // Negative actors and empty frames are ignored without creating any state.
            if (!_sessionActive || data == null || data.Length == 0 || actor < 0) return;
            lock (Sync)
            {
                if (!_sessionActive) return;
                ActorVoice voice;
                if (!Buffers.TryGetValue(actor, out voice))
                {
                    voice = new ActorVoice();
                    Buffers[actor] = voice;
                }
                // Rate and channel count are taken from each frame; a non-positive rate is treated
                // as 48000.
                voice.SourceRate = sampleRate <= 0 ? 48000 : sampleRate;
                voice.Channels = Mathf.Max(1, channels);
                float peak = 0f;
                for (int i = 0; i < data.Length; i++)
                {
                    float a = Mathf.Abs(data[i]);
                    if (a > peak) peak = a;
                }
                // Example: 960 interleaved values in stereo at 48000 Hz last 0.01 s.
                float frameSeconds = data.Length / (float)(voice.Channels * voice.SourceRate);
                if (peak >= SilenceThreshold) voice.SilentFor = 0f;
                else voice.SilentFor += frameSeconds;
                bool keepSegment = voice.SilentFor < SilenceHoldSeconds;
                // Once silence has reached the hold and no segment is open, the frame is dropped.
                if (!keepSegment && voice.Current == null) return;
                if (voice.Current == null) StartSegment(actor, voice);
                // Silent frames within the hold are still appended; the frame that crosses the
                // hold is appended and then the segment closes.
                AppendDecimated(voice, data, voice.Channels, voice.SourceRate);
                if (voice.Current.Samples.Count >= MaxSegmentSamples)
                {
                    CloseSegment(actor, voice);
                    StartSegment(actor, voice);
                }
                else if (!keepSegment)
                {
                    CloseSegment(actor, voice);
                }
            }
        }

        private static void StartSegment(int actor, ActorVoice voice)
        {
            voice.Current = new VoiceSegment();
            voice.Current.Actor = actor;
            // The start time is taken, on the session-relative clock, when the first kept frame
            // arrives.
            voice.Current.StartMs = ElapsedMs();
            voice.Current.SampleRate = TargetRate;
        }

        private static int ElapsedMs()
        {
            // Without a recorder instance this returns raw network time; otherwise it offsets by
            // the session start and clamps at 0.
            PeakRecorder r = PeakRecorder.Instance;
            if (r == null) return PeakRecorder.NetworkTimeMs();
            return Mathf.Max(0, PeakRecorder.NetworkTimeMs() + r.TimeOffsetMs - r.SessionStartServerMs);
        }

        private static void CloseSegment(int actor, ActorVoice voice)
        {
            if (voice.Current == null) return;
            VoiceSegment seg = voice.Current;
            voice.Current = null;
            seg.EndMs = ElapsedMs();
            // Segments with no samples are dropped entirely.
            if (seg.Samples.Count <= 0) return;
            // If the clock did not advance, the end is derived from the sample count; e.g. 8000
            // samples at 16000 Hz give 500 ms.
            if (seg.EndMs <= seg.StartMs) seg.EndMs = seg.StartMs + Mathf.RoundToInt(1000f * seg.Samples.Count / seg.SampleRate);
            seg.Actor = actor;   // 归到对应玩家名下做回放播放
            voice.Finished.Add(seg);
        }

        /// <summary>把任意采样率、任意声道的输入降成 16kHz 单声道，用累积器处理非整数倍率。</summary>
        private static void AppendDecimated(ActorVoice voice, float[] data, int channels, int sourceRate)
        {
            VoiceSegment seg = voice.Current;
            if (seg == null) return;
            // A trailing partial frame is ignored.
            int frames = data.Length / channels;
            // Example: 48000 Hz gives ratio 3, so the accumulator reaches 3 on every third frame,
            // that frame is kept and 3 is subtracted. At 44100 Hz the ratio is 2.75625, and the
            // fractional remainder carries into later frames.
            float ratio = sourceRate / (float)TargetRate;
            if (ratio < 1f) ratio = 1f;   // 输入比目标还低时原样写，不插值
            for (int f = 0; f < frames; f++)
            {
                voice.ResampleAccumulator += 1f;
                if (voice.ResampleAccumulator < ratio) continue;
                voice.ResampleAccumulator -= ratio;
                float sum = 0f;
                int baseIndex = f * channels;
                for (int c = 0; c < channels; c++) sum += data[baseIndex + c];
                // The kept frame's channels are averaged, scaled to 16-bit and clamped to the
                // short range.
                float mono = sum / channels;
                seg.Samples.Add((short)Mathf.Clamp(mono * 32767f, short.MinValue, short.MaxValue));
            }
        }

        /// <summary>当前玩家自己开口时的采集点。</summary>
        public static void FeedLocal(float[] data, int channels, int sampleRate)
        {
            // Active only while the game reports transmitting and the voice mode is Full;
            // non-positive actor numbers are rejected.
            if (!_sessionActive || !_localTransmitting || RecordSettings.VoiceMode != VoiceRecordMode.Full || data == null || data.Length == 0) return;
            int actor = _localActor;
            if (actor <= 0) return;
            // Refreshing the tap time keeps the fallback microphone from starting or pumping while
            // game PCM is arriving.
            _lastTapTicks = System.Environment.TickCount;
            Feed(actor, data, Mathf.Max(1, channels), Mathf.Max(1, sampleRate));
        }

        public static void FeedLocalShort(short[] data, int sampleRate)
        {
            if (!_sessionActive || !_localTransmitting || data == null || data.Length == 0) return;
            float[] f = new float[data.Length];
            // Shorts are scaled by 1/32768 into floats; FeedLocal then applies the voice mode
            // check.
            for (int i = 0; i < data.Length; i++) f[i] = data[i] / 32768f;
            FeedLocal(f, 1, sampleRate);
        }

        /// <summary>
        /// 录制主线程逐帧调用：读取游戏自己的推说状态并管理后备麦克风。
        /// </summary>
        public static void Tick()
        {
            if (!_sessionActive) return;
            _localActor = PeakRecorder.SafeLocalActorStatic();
            bool transmitting = false;
            try
            {
                Character lp = Character.localCharacter;
                // Any exception while reading game state counts as not transmitting.
                transmitting = lp != null && lp.refs != null && lp.refs.voice != null && lp.refs.voice.transmitting;
            }
            catch { }
            if (RecordSettings.VoiceMode != VoiceRecordMode.Full) transmitting = false;
            // Closing the local segment on release ends it at once instead of waiting for the
            // silence hold.
            if (_localTransmitting && !transmitting)
            {
                int actor = _localActor;
                lock (Sync)
                {
                    ActorVoice voice;
                    if (actor > 0 && Buffers.TryGetValue(actor, out voice)) CloseSegment(actor, voice);
                }
            }
            // Until the fallback runs, the 3 s wait also counts from the start of each push-to-talk.
            if (!_localTransmitting && transmitting && !_fallbackActive) _lastTapTicks = System.Environment.TickCount;
            _localTransmitting = transmitting;
            LogLocalSourceOnce();

            // 后备麦克风只在当前玩家推说、而游戏麦克风管线 3 秒没送来 PCM 时启用。
            if (!_localTransmitting) { if (_fallbackActive) SkipFallbackMicrophone(); return; }
            int d = System.Environment.TickCount - _lastTapTicks;
            // After a failure, _fallbackDisabled prevents any retry for the rest of the session.
            bool tapSilent = !_fallbackActive && !_fallbackDisabled && d > 3000;
            if (tapSilent) StartFallbackMicrophone();
            // Once started, the fallback stays open but only pumps after 2 s without game PCM, so
            // the two sources do not feed the same segment together.
            if (_fallbackActive && d > 2000) PumpFallbackMicrophone();
            else if (_fallbackActive) SkipFallbackMicrophone();
        }

        private static void SkipFallbackMicrophone()
        {
            try
            {
                // Moves the read mark to the microphone's current position.
                if (_fallbackClip == null || string.IsNullOrEmpty(_fallbackDevice)) return;
                int pos = UnityEngine.Microphone.GetPosition(_fallbackDevice);
                if (pos >= 0) _fallbackPosition = pos;
            }
            catch { }
        }

        private static string _fallbackDevice = "";
        private static AudioClip _fallbackClip;
        private static int _fallbackPosition;
        private static bool _fallbackActive;
        /// <summary>
        /// BeginSession does not reset this, so the missing-device warning appears once per
        /// process.
        /// </summary>
        private static bool _fallbackNoDeviceLogged;
        private static bool _fallbackDisabled;

        private static void StartFallbackMicrophone()
        {
            try
            {
                if (UnityEngine.Microphone.devices == null || UnityEngine.Microphone.devices.Length == 0)
                {
                    _fallbackDisabled = true;
                    if (!_fallbackNoDeviceLogged)
                    {
                        _fallbackNoDeviceLogged = true;
                        Plugin.Log?.LogWarning("[语音录制] 没有检测到麦克风设备，本地语音无法采集。");
                    }
                    return;
                }
                string device = null;
                try
                {
                    MicrophoneSetting mic = GameHandler.Instance.SettingsHandler.GetSetting<MicrophoneSetting>();
                    if (mic != null && !string.IsNullOrEmpty(mic.Value.id)) device = mic.Value.id;
                }
                catch { }
                if (string.IsNullOrEmpty(device)) device = UnityEngine.Microphone.devices[0];
                // Opens a looping 10 s clip at 48000 Hz, which is a ring buffer of 480000 samples.
                _fallbackClip = UnityEngine.Microphone.Start(device, true, 10, 48000);
                if (_fallbackClip == null)
                {
                    _fallbackDisabled = true;
                    Plugin.Log?.LogWarning("[语音录制] 独立麦克风后备启动失败，本次录制不再重试。");
                    return;
                }
                _fallbackDevice = device;
                _fallbackPosition = 0;
                _fallbackActive = true;
                Plugin.Log?.LogInfo("[语音录制] 游戏麦克风管线 3 秒未提供 PCM，已启用独立麦克风后备（48kHz，设备: "
                    + device + "；本次录制保持开启）。");
            }
            catch (System.Exception e)
            {
                _fallbackClip = null;
                _fallbackActive = false;
                _fallbackDisabled = true;
                Plugin.Log?.LogWarning("[语音录制] 启动后备麦克风失败(本次录制不再重试): " + e.Message);
            }
        }

        private static void PumpFallbackMicrophone()
        {
            try
            {
                if (_fallbackClip == null || string.IsNullOrEmpty(_fallbackDevice) || !UnityEngine.Microphone.IsRecording(_fallbackDevice)) return;
                int pos = UnityEngine.Microphone.GetPosition(_fallbackDevice);
                if (pos < 0 || pos == _fallbackPosition) return;
                int count = pos - _fallbackPosition;
                // Example: with a 480000-sample clip, a last read at 470000 and the position now
                // at 10000, count = -460000 + 480000 = 20000.
                if (count < 0) count += _fallbackClip.samples;                 // 环形缓冲回绕
                if (count <= 0 || count > _fallbackClip.samples) count = UnityEngine.Mathf.Min(_fallbackClip.samples, 48000);
                float[] buf = new float[count];
                _fallbackClip.GetData(buf, _fallbackPosition);
                _fallbackPosition = pos;
                int actor = _localActor;
                // Data is fed as mono 48000 Hz under the local actor number.
                if (actor > 0) Feed(actor, buf, 1, 48000);
            }
            catch
            {
                // Any read error stops the fallback and disables it for the session.
                StopFallbackMicrophone();
                _fallbackDisabled = true;
            }
        }

        /// <summary>
        /// Resets every fallback field; called at both session start and session end.
        /// </summary>
        private static void StopFallbackMicrophone()
        {
            try
            {
                if (!string.IsNullOrEmpty(_fallbackDevice) && UnityEngine.Microphone.IsRecording(_fallbackDevice))
                    UnityEngine.Microphone.End(_fallbackDevice);
            }
            catch { }
            _fallbackClip = null;
            _fallbackDevice = "";
            _fallbackPosition = 0;
            _fallbackActive = false;
        }

        /// <summary>开录时记一次游戏本地 Recorder 的构成，排查“采到了却没声音”时一眼能看出麦克风管线走的哪条路。</summary>
        private static void LogLocalSourceOnce()
        {
            // BeginSession resets this flag, so the log happens once per session, on the first
            // Tick.
            if (_localSourceLogged) return;
            _localSourceLogged = true;
            try
            {
                Character c = Character.localCharacter;
                Photon.Voice.Unity.Recorder rec = c != null ? c.GetComponent<Photon.Voice.Unity.Recorder>() : null;
                if (rec == null) { Plugin.Log?.LogWarning("[语音录制] 本地角色没有 Photon Voice Recorder，本机语音可能采不到。"); return; }
                Plugin.Log?.LogInfo("[语音录制] 本地麦克风管线: Source=" + rec.SourceType + " Mic=" + rec.MicrophoneType
                    + " OnAudioFilterRead=" + rec.UseOnAudioFilterRead + " SamplingRate=" + rec.SamplingRate);
            }
            catch (System.Exception e) { Plugin.Log?.LogWarning("[语音录制] 读取本地 Recorder 信息失败: " + e.Message); }
        }
    }
}
