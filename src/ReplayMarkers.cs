/*
 * Stores user timeline markers in a text file next to a .peakrec record and merges them into the
 * record's event list when loading. Append adds one line per marker, UTF-8 without a BOM, with
 * backslash, tab, CR and LF escaped so each marker stays on one line. Merge reads that file,
 * parses each line, clamps times to the record duration, skips markers whose time and text are
 * already known, and inserts the rest in time order. Both methods catch errors and only log
 * warnings. Two Harmony patches take effect only while a replay is active: one decides whether
 * IsLookedAt.Update runs, the other adjusts each DynamicBone after its Start.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;
namespace PeakRecord
{
    /// <summary>
    /// 时间轴标记旁车文件(`.markers.txt`)。
    /// 每行一条标记: 毫秒时间 + Tab + 转义后的标记文字。
    /// </summary>
    public static class ReplayMarkerStore
    {
        public const string Suffix = ".markers.txt";

/// <summary>
/// Appended lines never carry a BOM, so one cannot appear partway through the file.
/// File.ReadAllLines strips a leading UTF-8 BOM when reading.
/// </summary>
private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);
        private static readonly Encoding Utf8DetectBom = new UTF8Encoding(true);

/// <summary>由记录得到旁车文件的路径; 不是 `.peakrec` 记录时返回 <see cref="string.Empty"/>。</summary>        
        public static string PathFor(string recordPath)
        {
            try
            {
                if (string.IsNullOrEmpty(recordPath)) return "";
                // For example, "run.peakrec" maps to "run.peakrec.markers.txt". An in-progress
                // "run.peakrec.part" file gets no sidecar, and neither does any other extension.
                if (recordPath.EndsWith(".peakrec.part", StringComparison.OrdinalIgnoreCase)) return "";
                if (!recordPath.EndsWith(".peakrec", StringComparison.OrdinalIgnoreCase)) return "";
                return recordPath + Suffix;
            }
            catch { return ""; }
        }

        /// <summary>
        /// Adds sidecar markers to data.Events without changing DurationMs. If the file is missing,
        /// unreadable or brings nothing new, the event list is left untouched.
        /// </summary>
        public static void Merge(RecordData data)
        {
            try
            {
                if (data == null || data.Events == null) return;
                var path = PathFor(data.SourcePath);
                if (string.IsNullOrEmpty(path)) return;
                if (!File.Exists(path)) return;       /* 没有旁车文件: 静默返回 */

                // 内存里本来就有相同标记的跳过
                var known = new HashSet<string>(StringComparer.Ordinal);
                // Keys for markers already in memory, so lines that repeat an embedded marker are
                // not added twice.
                for (int i = 0; i < data.Events.Count; i++)
                {
                    var e = data.Events[i];
                    if (e != null && e.Type == RecordEventType.Marker) known.Add(MarkerKey(e.TimeMs, e.Text));
                }
                int duration = data.DurationMs;

                string[] lines;
                try { lines = File.ReadAllLines(path, Utf8DetectBom); }
                catch (Exception e) { Plugin.Log?.LogWarning("[时间轴标记] 读取旁车文件失败(只使用记录内嵌标记): " + e.Message); return; }
                List<RecordEvent> added = null;
                int err = 0;
                for (int i = 0; i < lines.Length; i++)
                {
                    int t; string text;
                    if (!TryParseLine(lines[i], out t, out text)) { err++; continue; }
                    // The clamp runs before the duplicate check. With a 60000 ms duration, a line
                    // at 75000 becomes 60000 and is dropped if a marker with the same text already
                    // exists there; -50 becomes 0.
                    t = Math.Min(Math.Max(0, t), duration);
                    // The same set also removes duplicates within the file itself.
                    if (!known.Add(MarkerKey(t, text))) continue;      /* 重复的标记跳过 */
                    if (added == null) added = new List<RecordEvent>();
                    added.Add(new RecordEvent { TimeMs = t, Type = RecordEventType.Marker, Actor = -1, Text = text });
                }

                if (added == null || added.Count == 0)
                {
                    if (err > 0) Plugin.Log?.LogWarning($"[时间轴标记] 旁车文件有 {err} 行无法解析, 已跳过: {Path.GetFileName(path)}");
                    return;
                }
                // 按时间插入而不是整表重排
                added.Sort((a, b) => a.TimeMs.CompareTo(b.TimeMs));
                for (int i = 0; i < added.Count; i++)
                {
                    var ev = added[i];
                    data.Events.Insert(LowerBound(data.Events, ev.TimeMs), ev);
                }
                // LowerBound assumes the list was already in time order. This pass repairs the
                // order if the incoming events were not.
                EnsureSorted(data.Events);

                Plugin.Log?.LogInfo($"[时间轴标记] 已从旁车合并 {added.Count} 条标记: {Path.GetFileName(path)}(时长 {duration / 1000f:F1}s 不变)。");
                if (err > 0) Plugin.Log?.LogWarning($"[时间轴标记] 旁车文件有 {err} 行无法解析, 已跳过: {Path.GetFileName(path)}");
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("[时间轴标记] 合并旁车标记失败(只使用记录内嵌标记): " + e.Message);
            }
        }

        /// <summary>把一条标记追加进旁车文件。</summary>
        public static void Append(RecordData data, int timeMs, string label)
        {
            try
            {
                if (data == null) return;
                var path = PathFor(data.SourcePath);
                if (string.IsNullOrEmpty(path)) return;
                // Negative times are stored as 0. Times past the duration are written unchanged
                // and clamped by Merge when read back.
                int t = Math.Max(0, timeMs);

                // Invariant culture keeps the number parseable whatever the locale, and a null
                // label is written as empty. For example, 1500 with label a<tab>b becomes "1500",
                // a tab, then a\tb.
                var line = t.ToString(CultureInfo.InvariantCulture) + "\t" + Escape(label ?? "") + "\n";
                var bytes = Utf8NoBom.GetBytes(line);
                // Append mode creates the file if needed and writes each line with a single write
                // call. FileShare.Read lets the file be read while it is open.
                using (var fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read))
                {
                    fs.Write(bytes, 0, bytes.Length);
                    fs.Flush();
                }
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("[时间轴标记] 写旁车标记失败(标记仍保留在内存中): " + e.Message);
            }
        }

        // 重复判据: 时间(毫) + 文案 的组合
        private static string MarkerKey(int timeMs, string label)
        {
            return timeMs.ToString(CultureInfo.InvariantCulture) + "\u0001" + label;
        }

/// <summary>解析旁车中得一行。</summary>        
        private static bool TryParseLine(string line, out int timeMs, out string label)
        {
            // A line without a tab is read as a bare time with an empty label. Whitespace is
            // trimmed from the number but not the label. An empty line fails, and Merge counts it
            // as unparsable.
            timeMs = 0; label = "";
            if (string.IsNullOrEmpty(line)) return false;
            int tab = line.IndexOf('\t');
            var numPart = (tab >= 0 ? line.Substring(0, tab) : line).Trim();
            if (numPart.Length == 0) return false;
            if (!int.TryParse(numPart, NumberStyles.Integer, CultureInfo.InvariantCulture, out timeMs)) return false;
            if (tab >= 0) label = Unescape(line.Substring(tab + 1));
            return true;
        }

        private static string Escape(string text)
        {
            // Escaping the backslash first makes Unescape reverse this exactly. A label ending in
            // a backslash becomes two backslashes, not an escape.
            if (string.IsNullOrEmpty(text)) return "";
            var sb = new System.Text.StringBuilder(text.Length + 8);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\\') { sb.Append("\\\\"); continue; }
                if (c == '\t') { sb.Append("\\t"); continue; }
                if (c == '\r') { sb.Append("\\r"); continue; }
                if (c == '\n') { sb.Append("\\n"); continue; }
                sb.Append(c);
            }
            return sb.ToString();
        }

        private static string Unescape(string text)
        {
            // Text without a backslash is returned unchanged. A lone trailing backslash is kept,
            // and an unknown escape such as \x yields just x.
            if (string.IsNullOrEmpty(text) || text.IndexOf('\\') < 0) return text ?? "";
            var sb = new System.Text.StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 >= text.Length) { sb.Append(c); continue; }
                char n = text[++i];
                switch (n)
                {
                    case '\\': sb.Append('\\'); break;
                    case 't':  sb.Append('\t'); break;
                    case 'r':  sb.Append('\r'); break;
                    case 'n':  sb.Append('\n'); break;
                    default:   sb.Append(n); break;     /* 无法解释的转义保留原字符 */
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the first index whose time is greater than timeMs; null entries count as
        /// greater. For times 0,100,100,200 and timeMs 100 it returns 3.
        /// </summary>
        private static int LowerBound(List<RecordEvent> events, int timeMs)
        {
            int lo = 0, hi = events.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                var e = events[mid];
                if (e != null && e.TimeMs <= timeMs) lo = mid + 1; else hi = mid;
            }
            return lo;
        }

        private static void EnsureSorted(List<RecordEvent> events)
        {
            // Stops at the first pair of non-null events in the wrong order and sorts the whole
            // list once. The sort treats null events as time 0.
            for (int i = 1; i < events.Count; i++)
            {
                var prev = events[i - 1];
                var cur = events[i];
                if (prev != null && cur != null && cur.TimeMs < prev.TimeMs)
                {
                    events.Sort((a, b) => (a == null ? 0 : a.TimeMs).CompareTo(b == null ? 0 : b.TimeMs));
                    return;
                }
            }
        }
    }

    [HarmonyPatch(typeof(IsLookedAt), "Update")]
    internal static class Patch_IsLookedAtThrottle
    {
        [HarmonyPrefix]
        private static bool Prefix(IsLookedAt __instance)
        {
            // Outside a replay the original Update always runs. During a replay, returning false
            // skips it: hidden name tags are forced hidden and skip it, and for other tags
            // NameTagFrame decides.
            if (!PeakRecorder.ReplayActive) return true;
            if (ReplayEngine.IsAvatarizedNameHidden(__instance)) { ReplayEngine.ForceHideNameTag(__instance); return false; }
            return ReplayOptimizations.NameTagFrame();
        }
    }

    [HarmonyPatch(typeof(DynamicBone), "Start")]
    internal static class Patch_DynamicBoneDistantDisable
    {
        [HarmonyPostfix]
        private static void Postfix(DynamicBone __instance)
        {
            // Runs after DynamicBone.Start, and only during a replay, so bones created in normal
            // play are not changed.
            if (!PeakRecorder.ReplayActive) return;
            ReplayOptimizations.TuneDynamicBone(__instance);
        }
    }
}
