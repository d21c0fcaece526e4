/*
 * Scan reads a RecordData once and fills a Report with the event timestamp spread, the busiest
 * timestamp, per-track sample counts, and optional manifest and file-time spans. NeedsRepair and
 * ChooseDurationMs read only that Report, while NeedsVoiceRepair checks voice segments against a
 * target span. Repair runs these in that order, then rewrites TimeMs values in place across
 * events, tracks, RPCs, syncs, voice and the other lists. It returns a summary string, an empty
 * string when nothing was changed, or a failure message. A failure partway through keeps whatever
 * timestamps were already rewritten.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace PeakRecord
{
    /// <summary>时间轴修复：旧版录制器曾把瞬时事件批量打成同一个时间戳，导致回放时事件集中、后段死寂，
    /// 而角色采样（20Hz 连续）仍有完整时间跨度。检测到这种情况就按采样跨度把事件重新铺开，只动时间，不动顺序与内容。</summary>
    public static class TimelineRepair
    {
        /// <summary>
        /// Rate threshold shared by NeedsRepair and ChooseDurationMs: a duration that would put
        /// events above 5000 per second counts as too short.
        /// </summary>
        private const float MaxSaneEventsPerSecond = 5000f;   // 比这还高就是异常：批量时间戳
        /// <summary>
        /// Assumed normal event rate for working out a length from the event count, e.g. 22000
        /// events give 10000 ms.
        /// </summary>
        private const float EstimateEventsPerSecond = 2200f;  // 按这个速率反推“本来的长度”
        /// <summary>
        /// 28800 seconds; an event or sample span above this counts as corrupt.
        /// </summary>
        private const float MaxSaneDurationSec = 8f * 3600f;  // 8 小时以上的单次录制视为异常

        /// <summary>
        /// Statistics filled by Scan; float fields still at -1 mean the value could not be
        /// measured.
        /// </summary>
        public sealed class Report
        {
            public int EventCount;
            public int EventMinMs;
            public int EventMaxMs;
            public int DistinctStamps;     // 不同的时间戳数量
            public int TopStampCount;      // 出现最多的那个时间戳对应几条事件
            public int TopStampValueMs;
            public int SampleCountedActors;
            public int MaxSampleCount;
            public int LongestTrackStartMs;

            public float EventSpanSec { get { return (EventMaxMs - EventMinMs) / 1000f; } }
            /// <summary>
            /// A span of 10 ms or less yields infinity, so events that all share one timestamp
            /// always exceed the sane rate.
            /// </summary>
            public float EventsPerSecond { get { return EventSpanSec > 0.01f ? EventCount / EventSpanSec : float.PositiveInfinity; } }
            /// <summary>
            /// Scan sets this to the latest track end time in seconds, counted from time zero
            /// rather than from the first sample; it stays -1 when no track has two samples.
            /// </summary>
            public float SampleSpanSec = -1f;
            public float FrameRate = 20f;
            /// <summary>角色采样条数 ÷ 实际帧率，才是录制时长的真实估计（角色存活时间，不是文件大小反推）。</summary>
            public float SampleEstimateSec;
            public float WallSpanSec = -1f;
            public float ManifestDurationSec = -1f;

            /// <summary>
            /// Rate the events would have if spread over durationMs; 100 ms or less gives infinity,
            /// so such durations never pass as sane.
            /// </summary>
            public float EventsPerSecondOf(int durationMs)
            {
                return durationMs > 100 ? EventCount * 1000f / durationMs : float.PositiveInfinity;
            }

            /// <summary>
            /// Builds a one-line diagnostic using the invariant culture, so decimal separators are
            /// the same on every locale; spans still at -1 print a placeholder word.
            /// </summary>
            public string Text()
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat(CultureInfo.InvariantCulture,
                    "事件 {0} 条, 时间戳跨度 {1:F2}s ({2} → {3} ms), 不同时间戳 {4} 个, 最多的一个时间戳占 {5} 条({6} ms), 峰值速率 {7:F0} 条/秒; 角色采样跨度 {8}",
                    EventCount, EventSpanSec, EventMinMs, EventMaxMs,
                    DistinctStamps, TopStampCount, TopStampValueMs, EventsPerSecond,
                    SampleSpanSec < 0f ? "无" : string.Format(CultureInfo.InvariantCulture, "{0:F1}s({1} 个角色)", SampleSpanSec, SampleCountedActors));
                sb.AppendFormat(CultureInfo.InvariantCulture, "; 采样条数最多 {0} 条 ÷ {1:0.#}Hz ≈ {2:F1}s({3} 个角色); 文件写入跨度 {4}",
                    MaxSampleCount, FrameRate, SampleEstimateSec, SampleCountedActors,
                    WallSpanSec < 0f ? "无" : string.Format(CultureInfo.InvariantCulture, "{0:F1}s", WallSpanSec));
                if (ManifestDurationSec >= 0f) sb.AppendFormat(CultureInfo.InvariantCulture, "; 清单记的时长 {0:F1}s", ManifestDurationSec);
                return sb.ToString();
            }
        }

        /// <summary>
        /// Never throws: any exception is logged and the partly filled Report is returned.
        /// sourcePath is used only to read the file's last write time.
        /// </summary>
        public static Report Scan(RecordData data, string sourcePath = null)
        {
            Report r = new Report();
            try
            {
                // A missing event list leaves EventCount at 0, which NeedsRepair rejects because
                // it needs at least 1000 events.
                if (data == null || data.NetEvents == null) return r;
                List<NetEventRecord> events = data.NetEvents;
                r.EventCount = events.Count;
                if (events.Count == 0) return r;

                int min = int.MaxValue;
                int max = int.MinValue;
                // Counts events per exact TimeMs value; this gives DistinctStamps and the busiest
                // stamp.
                Dictionary<int, int> counts = new Dictionary<int, int>();
                for (int i = 0; i < events.Count; i++)
                {
                    int t = events[i].TimeMs;
                    if (t < min) min = t;
                    if (t > max) max = t;
                    int c;
                    counts.TryGetValue(t, out c);
                    counts[t] = c + 1;
                }
                r.EventMinMs = min;
                r.EventMaxMs = max;
                r.DistinctStamps = counts.Count;
                foreach (var kv in counts)
                {
                    // The strict comparison keeps the first stamp reached in enumeration when two
                    // stamps tie.
                    if (kv.Value > r.TopStampCount) { r.TopStampCount = kv.Value; r.TopStampValueMs = kv.Key; }
                }

                // 角色采样跨度：每个参与者采样的第一条和最后一条时间。
                int latest = 0;
                int counted = 0;
                int maxCount = 0;
                for (int i = 0; i < data.Tracks.Count; i++)
                {
                    ActorTrack track = data.Tracks[i];
                    // Tracks with fewer than two samples are left out of every track statistic
                    // here.
                    if (track == null || track.Count < 2) continue;
                    counted++;
                    int end = track.EndTimeMs;
                    if (end > latest) latest = end;
                    // LongestTrackStartMs is the first sample time of the track with the most
                    // samples; NeedsRepair adds it to the sample estimate.
                    if (track.Count > maxCount) { maxCount = track.Count; r.LongestTrackStartMs = track.Samples[0].TimeMs; }
                }
                if (counted > 0) { r.SampleCountedActors = counted; r.SampleSpanSec = latest / 1000f; }
                r.MaxSampleCount = maxCount;
                // Falls back to 20 Hz when there is no manifest or its rate is not positive; e.g.
                // 2400 samples at 20 Hz give SampleEstimateSec 120.
                r.FrameRate = data.Manifest != null && data.Manifest.frameRate > 0f ? data.Manifest.frameRate : 20f;
                r.SampleEstimateSec = maxCount / r.FrameRate;

                if (data.Manifest != null)
                {
                    if (data.Manifest.durationMs > 0) r.ManifestDurationSec = data.Manifest.durationMs / 1000f;
                    // The wall span is the file's UTC last write time minus the manifest start.
                    // Read errors are swallowed and non-positive spans are ignored, which leaves
                    // -1.
                    if (!string.IsNullOrEmpty(sourcePath) && data.Manifest.startUnixMs > 1000)
                    {
                        try
                        {
                            long wallMs = new DateTimeOffset(File.GetLastWriteTimeUtc(sourcePath), TimeSpan.Zero).ToUnixTimeMilliseconds();
                            float span = (wallMs - data.Manifest.startUnixMs) / 1000f;
                            if (span > 0f) r.WallSpanSec = span;
                        }
                        catch { }
                    }
                }
            }
            catch (Exception e) { Plugin.Log?.LogWarning("[时间轴修复] 扫描失败: " + e.Message); }
            return r;
        }

        /// <summary>采样总条数 ÷ 实际帧率，比任何基于字节数的猜测都准（角色采样本身就是按同一个固定值发出的）。</summary>
        public static int ChooseDurationMs(Report report)
        {
            // The result is in milliseconds and never below 5000; a null report gives exactly
            // 5000.
            if (report == null) return 5000;
            int duration = 0;
            if (report.SampleEstimateSec >= 1f) duration = (int)(report.SampleEstimateSec * 1000f);
            // When the sample estimate is missing or would make events too dense, the count-based
            // length is used if it is larger. Example: 120000 ms for 700000 events is about 5833
            // per second, so byRate = 700000 * 1000 / 2200 = 318181 ms is used.
            if (duration <= 0 || report.EventsPerSecondOf(duration) > MaxSaneEventsPerSecond)
            {
                int byRate = (int)(report.EventCount * 1000f / EstimateEventsPerSecond);
                if (byRate > duration) duration = byRate;
            }
            if (duration < 5000) duration = 5000;
            return duration;
        }

        /// <summary>
        /// Any one check below is enough to report a broken timeline, but only for recordings with
        /// at least 1000 events.
        /// </summary>
        public static bool NeedsRepair(Report report)
        {
            if (report == null || report.EventCount < 1000) return false;
            if (report.EventsPerSecond > MaxSaneEventsPerSecond) return true;
            if (report.EventCount > 5000 && report.EventSpanSec < 5f) return true;   // 几千条事件挤在几秒里
            if (report.TopStampCount * 4 > report.EventCount) return true;            // 一个时间戳占了四分之一以上
            // Flags events that cover less than half of a sample span longer than 5 s.
            if (report.SampleSpanSec > 5f && report.EventSpanSec < report.SampleSpanSec * 0.5f) return true;
            // Even at 5000 per second, the events need EventCount / 5000 seconds. The check fires
            // when that exceeds twice the actual span; e.g. 20000 events need 4 s, so a span under
            // 2 s fails.
            if (report.EventCount / MaxSaneEventsPerSecond > report.EventSpanSec * 2f) return true;
            if (report.EventSpanSec > MaxSaneDurationSec || report.SampleSpanSec > MaxSaneDurationSec) return true;
            // 按采样条数反推出来的时长与采样时间戳实际跨度差得太多时，说明时间轴不可信，事件也需要借这个基准修一遍。
            if (report.SampleEstimateSec >= 30f && report.SampleSpanSec > 5f)
            {
                // Example: an estimate of 100 s with the longest track starting at 20 s expects
                // about 120 s; an actual sample span of 300 s gives ratio 2.5 and triggers repair.
                float tailSec = Mathf.Max(0, report.LongestTrackStartMs) / 1000f;
                float sampleSpanSec = report.SampleEstimateSec + tailSec;
                if (sampleSpanSec > 0.01f)
                {
                    float ratio = report.SampleSpanSec / sampleSpanSec;
                    if (ratio > 1.5f || ratio < 0.67f) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Scans without a source path, so WallSpanSec stays -1; NeedsRepair does not read it
        /// anyway.
        /// </summary>
        public static bool NeedsRepair(RecordData data) { return NeedsRepair(Scan(data)); }

        /// <summary>语音体检：段数、空样本段、总采样与时间戳范围。</summary>
        public static string DescribeVoice(RecordData data)
        {
            try
            {
                // Audio seconds are worked out at 16000 samples per second; any exception comes
                // back as text instead of being thrown.
                if (data == null || data.Voice == null || data.Voice.Count == 0) return "无语音段";
                int empty = 0;
                long samples = 0;
                int minMs = int.MaxValue;
                int maxMs = int.MinValue;
                for (int i = 0; i < data.Voice.Count; i++)
                {
                    VoiceSegment s = data.Voice[i];
                    if (s.Samples.Count == 0) empty++;
                    samples += s.Samples.Count;
                    if (s.StartMs < minMs) minMs = s.StartMs;
                    if (s.EndMs > maxMs) maxMs = s.EndMs;
                }
                return string.Format(CultureInfo.InvariantCulture,
                    "段数 {0}, 空样本段 {1}, 总采样 {2}(≈{3:F1} 秒音频), 时间戳范围 {4}..{5}ms",
                    data.Voice.Count, empty, samples, samples / 16000f, minMs, maxMs);
            }
            catch (Exception e) { return "语音体检失败: " + e.Message; }
        }

        /// <summary>语音时间戳是否需要按“现有总时长”重铺。判据宽松但不误伤正常录制，宁可少修也不瞎改。</summary>
        public static bool NeedsVoiceRepair(RecordData data, int spanMs)
        {
            try
            {
                // Returns false on null data, no segments, a non-positive span or any exception,
                // so doubtful cases leave voice untouched.
                if (data == null || data.Voice == null || data.Voice.Count < 1 || spanMs <= 0) return false;
                int minMs = int.MaxValue;
                int maxMs = int.MinValue;
                long totalSamples = 0;
                // Per-actor sample totals, earliest start and latest end, used by the per-speaker
                // check below.
                Dictionary<int, long> samplesByActor = new Dictionary<int, long>();
                Dictionary<int, int> firstByActor = new Dictionary<int, int>();
                Dictionary<int, int> lastByActor = new Dictionary<int, int>();
                for (int i = 0; i < data.Voice.Count; i++)
                {
                    VoiceSegment s = data.Voice[i];
                    totalSamples += s.Samples.Count;
                    if (s.StartMs < minMs) minMs = s.StartMs;
                    if (s.EndMs > maxMs) maxMs = s.EndMs;
                    long t;
                    samplesByActor.TryGetValue(s.Actor, out t);
                    samplesByActor[s.Actor] = t + s.Samples.Count;
                    int first;
                    if (!firstByActor.TryGetValue(s.Actor, out first) || s.StartMs < first) firstByActor[s.Actor] = s.StartMs;
                    int last;
                    if (!lastByActor.TryGetValue(s.Actor, out last) || s.EndMs > last) lastByActor[s.Actor] = s.EndMs;
                }
                if (minMs > spanMs) return true;                                  // 全部落在总时长之后
                if (maxMs > spanMs * 3L + 60000L) return true;                    // 远超总时长
                if (data.Voice.Count >= 2 && maxMs < 1000 && spanMs > 5000) return true;   // 却压在 1 秒内
                foreach (var kv in samplesByActor)
                {
                    int first;
                    int last;
                    if (!firstByActor.TryGetValue(kv.Key, out first) || !lastByActor.TryGetValue(kv.Key, out last)) continue;
                    float audioSec = kv.Value / 16000f;
                    // The 1 ms floor keeps a zero-length span from dividing by zero.
                    float spanSec = Mathf.Max(0.001f, (last - first) / 1000f);
                    // Example: 120 s of audio over a 20 s span exceeds 20 * 3 + 30 = 90 s and
                    // triggers repair.
                    if (audioSec >= 30f && audioSec > spanSec * 3f + 30f) return true;   // 一个人的音频量远超时间轴
                }
                return false;
            }
            catch { return false; }
        }

        /// <summary>把已有语音段的起始时间按总时长均匀重铺，只动时间戳不动样本。返回重铺段数。</summary>
        public static int SpreadVoice(RecordData data, int spanMs)
        {
            // Segments are placed by list position, not by actor or original time; their samples
            // are never touched.
            if (data == null || data.Voice == null || data.Voice.Count == 0 || spanMs <= 0) return 0;
            int n = data.Voice.Count;
            for (int i = 0; i < n; i++)
            {
                VoiceSegment s = data.Voice[i];
                int len = s.EndMs - s.StartMs;
                if (len < 100 || len > 15000) len = 1000;   // 长度本身异常就按 1 秒估
                // The cap keeps a segment no longer than the whole span.
                if (len > spanMs) len = spanMs;
                // Starts are spread over spanMs minus the segment length, so every segment ends
                // within spanMs; e.g. three 1000 ms segments in 10000 ms start at 0, 4500 and
                // 9000.
                int start = Spread(i, n, Mathf.Max(1, spanMs - len));
                s.StartMs = start;
                s.EndMs = start + len;
            }
            return n;
        }

        /// <summary>
        /// This overload passes no file path, so the wall span is not measured.
        /// </summary>
        public static string Repair(RecordData data) { return Repair(data, null); }

        public static string Repair(RecordData data, string sourcePath)
        {
            Report report = Scan(data, sourcePath);
            bool timelineIsBroken = NeedsRepair(report);
            // When the timeline is sound, voice is judged against the last event time, with a
            // minimum of 1000 ms.
            int spanMs = timelineIsBroken ? ChooseDurationMs(report) : Mathf.Max(1000, report.EventMaxMs);
            bool voiceIsBroken = NeedsVoiceRepair(data, spanMs);
            if (!timelineIsBroken && !voiceIsBroken) return "";
            if (!timelineIsBroken)
            {
                // 时间轴本身是好的：只把语音段摊到现有总时长上，事件与角色采样一律不动。
                int spreadVoice = SpreadVoice(data, spanMs);
                string voiceOnly = string.Format(CultureInfo.InvariantCulture,
                    "仅重建语音时间轴: 沿用现有总时长 {0:F1}s, 重铺 {1} 段语音; 重铺后体检: {2}",
                    spanMs / 1000f, spreadVoice, DescribeVoice(data));
                Plugin.Log?.LogWarning("[时间轴修复] " + voiceOnly);
                return voiceOnly;
            }
            try
            {
                List<NetEventRecord> events = data.NetEvents;
                // n is at least 1000 here because NeedsRepair rejects smaller recordings, so the n
                // - 1 divisor used for events is never zero.
                int n = events.Count;
                // This equals spanMs, because the timeline was judged broken.
                int durationMs = ChooseDurationMs(report);
                // 角色采样时间轴若自己也不可信（跨度与估计不符），按同一个“采样最多角色 ÷ 采样频率”那条基准重建一次。
                bool rebuildTracks = report.SampleSpanSec <= 1f || report.SampleSpanSec > 2f * 3600f
                    || report.SampleSpanSec < durationMs * 0.5f / 1000f
                    || report.SampleSpanSec > durationMs * 2f / 1000f;
                // Example: with durationMs 120000, tracks are kept only when SampleSpanSec lies
                // between 60 and 240 s. A span at or below 1 s or above 2 h is always rebuilt.
                if (rebuildTracks)
                {
                    for (int t = 0; t < data.Tracks.Count; t++)
                    {
                        ActorTrack track = data.Tracks[t];
                        if (track == null || track.Count < 2) continue;
                        int m = track.Count;
                        for (int i = 0; i < m; i++)
                        {
                            CharacterSample s = track.Samples[i];
                            // Maps sample i linearly, so the first sample lands at 0 and the last
                            // at durationMs; the long cast keeps i * durationMs from overflowing
                            // int.
                            s.TimeMs = (int)((long)i * durationMs / (m - 1));
                            track.Samples[i] = s;
                        }
                    }
                }
                // 事件保持原顺序，只重新分配时间戳。
                for (int i = 0; i < n; i++) events[i].TimeMs = (int)((long)i * durationMs / (n - 1));
                // The remaining lists use Spread, which puts a lone entry at 0 and spaces the rest
                // evenly from 0 to durationMs by list index.
                for (int i = 0; i < data.Rpcs.Count; i++) data.Rpcs[i].TimeMs = Spread(i, data.Rpcs.Count, durationMs);
                // 语音段与其他辅助轨道重铺，否则回放时麦克风条/语音气泡会叠到片头。
                int spreadVoice = voiceIsBroken ? SpreadVoice(data, durationMs) : 0;
                for (int i = 0; i < data.Syncs.Count; i++) data.Syncs[i].TimeMs = Spread(i, data.Syncs.Count, durationMs);
                for (int i = 0; i < data.Events.Count; i++) data.Events[i].TimeMs = Spread(i, data.Events.Count, durationMs);
                for (int i = 0; i < data.Spawns.Count; i++) data.Spawns[i].TimeMs = Spread(i, data.Spawns.Count, durationMs);
                for (int i = 0; i < data.Visuals.Count; i++) data.Visuals[i].TimeMs = Spread(i, data.Visuals.Count, durationMs);
                for (int i = 0; i < data.Skeletons.Count; i++)
                {
                    // Each skeleton entry is read, given its new time and stored back into the
                    // list.
                    SkeletonSample s = data.Skeletons[i];
                    s.TimeMs = Spread(i, data.Skeletons.Count, durationMs);
                    data.Skeletons[i] = s;
                }
                for (int i = 0; i < data.Lines.Count; i++) data.Lines[i].TimeMs = Spread(i, data.Lines.Count, durationMs);

                // Reports the old span, the new length, the event rate before and after, and the
                // raw Report text.
                string result = string.Format(CultureInfo.InvariantCulture,
                    "时间轴已重建: 事件跨度 {0:F2}s → 总时长 {1:F1}s(依据: 采样最多角色 {2} 条 ÷ {3:0.#}Hz), 峰值速率 {4:F0}→{5:F0} 条/秒; 铺开 {6} 条事件{7}{8}。顺序与总时长可靠, 具体时刻为估算值。原始统计: {9}{10}",
                    report.EventSpanSec, durationMs / 1000f, report.MaxSampleCount, report.FrameRate,
                    report.EventsPerSecond, n * 1000f / durationMs, n,
                    rebuildTracks ? ", 并重标定了角色采样时间轴" : "(角色采样时间轴本身正常, 未改动)",
                    spreadVoice > 0 ? ", 并重铺了 " + spreadVoice + " 段语音" : "",
                    report.Text(), spreadVoice > 0 ? "; 语音体检: " + DescribeVoice(data) : "");
                Plugin.Log?.LogWarning("[时间轴修复] " + result);
                return result;
            }
            catch (Exception e) { Plugin.Log?.LogWarning("[时间轴修复] 失败: " + e.Message); return "修复失败: " + e.Message; }
        }

        /// <summary>
        /// Example: index 2 of 5 over 10000 ms gives 5000 ms; long arithmetic avoids overflow on
        /// long recordings.
        /// </summary>
        private static int Spread(int index, int count, int durationMs)
        {
            return count <= 1 ? 0 : (int)((long)index * durationMs / (count - 1));
        }
    }
}
