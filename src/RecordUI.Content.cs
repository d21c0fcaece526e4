/*
 * Drives the replay timeline's jump controls and rebuilds the PeakRecord menu content. The
 * timeline's pending state lives in two static fields, where -1 means "none": _pendingSeekMs holds
 * the snapped target chosen on the slider or by a marker button, and _pendingJumpMs marks which
 * marker button has been clicked once. A marker button's first click selects and arms it, and its
 * second click calls JumpToTimelineMarker. The confirm button calls ConfirmTimelineSeek, and the
 * cancel button calls CancelTimelineSeek. Each of these three resets both fields and resyncs the
 * slider, hint text and buttons. RebuildWindow, BuildContent and the tab builders recreate the
 * scroll rows, and UpdateRecordingLiveLabels refreshes the label references the recording tab
 * stored.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PeakRecord
{
    public static partial class RecordUI
    {
        /// <summary>
        /// Destroys and recreates every marker button in the jump row, so armed highlighting and
        /// ordering always reflect the current pending state and playhead. Returns early when the
        /// row has not been built.
        /// </summary>
        private static void RefreshTimelineJumpButtons(List<ReplayEngine.TimelineMarkerInfo> markers)
        {
            if (_timelineJumpRowA == null)
                return;

            // An arm without a pending seek is stale, so it is dropped here and no button is drawn
            // as armed. For example, SelectTimelineTarget bails out when no replay is active.
            if (_pendingJumpMs >= 0f && _pendingSeekMs < 0f)
                _pendingJumpMs = -1f;

            ClearChildren(_timelineJumpRowA);
            ReplayEngine replay = ReplayEngine.Instance;
            // With no active replay the playhead counts as 0, so every marker with a non-negative
            // time falls into the "ahead" group below. The value used is stored in
            // _timelineJumpBuiltAtMs.
            float playheadMs = replay != null && replay.Active ? replay.PlayheadMs : 0f;
            _timelineJumpBuiltAtMs = playheadMs;
            // A null list is treated like an empty one and produces the single hint line that
            // names the configured marker key.
            List<ReplayEngine.TimelineMarkerInfo> sortedMarkers = markers ?? new List<ReplayEngine.TimelineMarkerInfo>();
            if (sortedMarkers.Count == 0)
            {
                TMP_Text empty = AddText(_timelineJumpRowA.gameObject, "时间轴暂无标记：按 " + MarkerKeyLabel() + " 在播放头打标记，标记会自动出现在这里。", 16f, TextAnchor.MiddleLeft);
                RectTransform emptyRect = empty.rectTransform;
                emptyRect.anchorMin = new Vector2(0f, 0.5f);
                emptyRect.anchorMax = new Vector2(0f, 0.5f);
                emptyRect.pivot = new Vector2(0f, 0.5f);
                LayoutElement emptyLayout = empty.gameObject.AddComponent<LayoutElement>();
                emptyLayout.preferredWidth = 760f;
                emptyLayout.preferredHeight = 30f;
                empty.color = new Color(0.62f, 0.68f, 0.75f, 1f);
                empty.enableWordWrapping = false;
                empty.overflowMode = TextOverflowModes.Ellipsis;
                return;
            }

            // 列表从上往下排：当前播放头之后的标记按时间正序（播放头处在最上面），
            // 之前的标记按时间倒序接在后面（离播放头越近越靠上），
            // 所以 UI 固定显示离播放头最近的标记。
            List<ReplayEngine.TimelineMarkerInfo> ordered = new List<ReplayEngine.TimelineMarkerInfo>(sortedMarkers.Count);
            // The first pass keeps markers at or after the playhead in their incoming order. The 1
            // ms tolerance lets a marker sitting exactly on the playhead count as ahead. Example:
            // markers at 10 s, 30 s and 50 s with the playhead at 35 s give the order 50 s, then
            // 30 s, then 10 s.
            for (int i = 0; i < sortedMarkers.Count; i++)
            {
                if (sortedMarkers[i].TimeMs >= playheadMs - 1f)
                    ordered.Add(sortedMarkers[i]);
            }
            // The second pass walks backwards, so earlier markers are listed nearest-first after
            // the ahead group. Each marker lands in exactly one of the two passes.
            for (int i = sortedMarkers.Count - 1; i >= 0; i--)
            {
                if (sortedMarkers[i].TimeMs < playheadMs - 1f)
                    ordered.Add(sortedMarkers[i]);
            }

            // At most 64 buttons are built, taken from the front of the ordered list, so the
            // markers nearest ahead of the playhead are kept.
            int visibleMarkers = Mathf.Min(64, ordered.Count);
            for (int index = 0; index < visibleMarkers; index++)
            {
                var marker = ordered[index];
                string markerLabel = string.IsNullOrEmpty(marker.Label) ? (marker.IsCampfire ? "篝火点燃" : "标记") : marker.Label;
                string clock = FormatClock(marker.TimeMs);
                string shortLabel = clock + "  " + markerLabel;
                // Negative marker times are clamped to 0. That clamped value is both what the
                // button seeks to and what the armed check compares against.
                float target = Mathf.Max(0f, marker.TimeMs);
                // A button counts as armed when the pending jump lies within 0.5 ms of its target,
                // which means it was clicked once already.
                bool armed = _pendingJumpMs >= 0f && Mathf.Abs(_pendingJumpMs - target) < 0.5f;
                string text = armed ? "确认跳转 → " + shortLabel : shortLabel;
                Color buttonColor = armed
                    ? new Color(0.50f, 0.30f, 0.10f, 1f)
                    : (marker.IsCampfire ? new Color(0.34f, 0.24f, 0.13f, 1f) : new Color(0.15f, 0.24f, 0.31f, 1f));

                // target, shortLabel and markerLabel are declared inside the loop body, so each
                // button's click lambda captures its own marker's values.
                Button button = MakeButton(_timelineJumpRowA, text, buttonColor,
                    () => HandleTimelineJumpClick(target, shortLabel, markerLabel), false);
                RectTransform rect = button.GetComponent<RectTransform>();
                rect.anchorMin = new Vector2(0f, 0.5f);
                rect.anchorMax = new Vector2(0f, 0.5f);
                rect.pivot = new Vector2(0f, 0.5f);
                LayoutElement layout = button.gameObject.AddComponent<LayoutElement>();
                // Armed buttons are widened to fit the extra confirmation prefix, and their label
                // font is reduced from 18 to 16 just below.
                layout.preferredWidth = armed ? 340f : 240f;
                layout.preferredHeight = 44f;

                StyleTimelineButtonLabel(button, armed ? 16f : 18f);
            }

            // Raises the pending layout refresh count to at least 2 without lowering a larger
            // count already queued.
            _layoutRefreshFrames = Mathf.Max(_layoutRefreshFrames, 2);
        }

        /// <summary>
        /// Implements the two-click confirmation for marker buttons. Clicking a different button
        /// than the armed one counts as a first click and moves the arm to it.
        /// </summary>
        private static void HandleTimelineJumpClick(float target, string label, string markerLabel)
        {
            if (!(_pendingJumpMs >= 0f && Mathf.Abs(_pendingJumpMs - target) < 0.5f))
            {
                // SelectTimelineTarget sets the snapped _pendingSeekMs and resets _pendingJumpMs
                // to -1. The arm must therefore be written after this call, not before.
                SelectTimelineTarget(target);
                _pendingJumpMs = target;
                SetStatus("已选中 " + FormatClock(target) + (string.IsNullOrEmpty(markerLabel) ? "" : "  " + markerLabel) + "；再次点击同一按钮确认跳转（点「取消」可放弃）。");
                // If no replay is active, SelectTimelineTarget left no pending seek, so the
                // rebuilt row drops the arm again.
                RefreshTimelineJumpButtons(GetTimelineMarkersSafe());
                return;
            }

            _pendingJumpMs = -1f;
            // The second click seeks to the marker's own clamped time, not to the snapped
            // _pendingSeekMs chosen on the first click.
            JumpToTimelineMarker(target, markerLabel);
        }
        /// <summary>
        /// Seeks straight to a time while a replay is active. A failing seek only reports its
        /// exception message in the status line, and the pending state is still cleared and the UI
        /// resynced afterwards.
        /// </summary>
        private static void JumpToTimelineMarker(float timeMs, string label)
        {
            ReplayEngine replay = ReplayEngine.Instance;
            if (replay == null || !replay.Active)
            {
                SetStatus("当前没有在回放，无法跳转。");
                return;
            }
            try
            {
                replay.SeekTimeline(timeMs);
                SetStatus("已跳转到 " + FormatClock(timeMs) + (string.IsNullOrEmpty(label) ? "" : "  " + label) + "。");
            }
            catch (Exception ex)
            {
                SetStatus("跳转失败: " + ex.Message);
            }
            // Runs whether the seek succeeded or threw, so a failed jump does not leave the
            // confirm and cancel buttons or a snap marker visible.
            _pendingSeekMs = -1f;
            _pendingJumpMs = -1f;
            _timelineSnapNote = "";
            _timelineDragging = false;
            SyncTimelineSliderToPlayhead();
            UpdateTimelinePendingUi();
            RefreshTimelineMarkers();
            UpdateTimelinePlayback();
        }
        /// <summary>
        /// Turns a requested time into a pending seek without moving the playback. The caller then
        /// confirms it with the confirm button or a second marker click.
        /// </summary>
        private static void SelectTimelineTarget(float timeMs)
        {
            ReplayEngine replay = ReplayEngine.Instance;
            if (replay == null || !replay.Active)
                return;
            _pendingJumpMs = -1f;
            // 选中时就完成吸附
            _pendingSeekMs = SnapTimelineTarget(Mathf.Clamp(timeMs, 0f, replay.DurationMs), out string snapNote);
            _timelineSnapNote = snapNote;
            if (_timelineSlider != null)
            {
                _timelineUpdating = true;
                // The slider uses a normalized 0..1 value, and Max(1, duration) avoids dividing by
                // zero. Example: a target of 30000 ms in a 120000 ms replay sets 0.25.
                // _timelineUpdating is held true only around this code-driven assignment.
                _timelineSlider.value = Mathf.Clamp01(_pendingSeekMs / Mathf.Max(1f, replay.DurationMs));
                _timelineUpdating = false;
            }
            UpdateTimelinePendingUi();
            UpdateTimelinePlayback();
        }
        /// <summary>
        /// Shows the confirm and cancel buttons only while a seek is pending, and refreshes the
        /// snap visuals. It also rewrites the hint line to explain how the pending seek will be
        /// carried out.
        /// </summary>
        private static void UpdateTimelinePendingUi()
        {
            bool hasPending = _pendingSeekMs >= 0f;
            if (_timelineConfirmButton != null)
                _timelineConfirmButton.SetActive(hasPending);
            if (_timelineCancelButton != null)
                _timelineCancelButton.SetActive(hasPending);
            if (_timelineConfirmLabel != null)
                _timelineConfirmLabel.text = hasPending ? "确认跳转到 " + FormatClock(_pendingSeekMs) : "确认跳转";
            UpdateTimelineSnapVisual();
            if (_timelineHintText == null)
                return;
            if (!hasPending)
            {
                _timelineHintText.text = "点击 / 拖动时间轴选择跳转位置（靠近标记会自动吸附）；松手后点「确认跳转」生效。下方的标记/篝火按钮需要点两次：第一次只选中，第二次才跳转并暂停。";
                _timelineHintText.color = new Color(0.75f, 0.78f, 0.85f, 1f);
                return;
            }
            // Prefixes the hint with the snap reason in brackets when the target was snapped.
            string prefix = string.IsNullOrEmpty(_timelineSnapNote) ? "" : "[" + _timelineSnapNote + "]  ";
            // A pending marker-button arm adds an instruction to click the same button again.
            if (_pendingJumpMs >= 0f)
                prefix = "再次点击同一按钮确认跳转；" + prefix;
            bool throughCampfire = false;
            string crossDetail = "";
            // If the campfire-crossing check throws, a warning is logged and the hint falls back
            // to the direct-jump wording, because throughCampfire stays false.
            try
            {
                ReplayEngine replay = ReplayEngine.Instance;
                if (replay != null)
                    throughCampfire = replay.TimelineSeekCrossesCampfire(_pendingSeekMs, out crossDetail);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("判断时间轴跳转失败: " + ex.Message);
            }
            if (throughCampfire)
            {
                _timelineHintText.text = prefix + "该范围经过篝火，将重新加载回放并快进（保持视角/观察目标/freecam 位姿）" + (string.IsNullOrEmpty(crossDetail) ? "" : "  (" + crossDetail + ")");
                _timelineHintText.color = new Color(1f, 0.68f, 0.30f, 1f);
            }
            else
            {
                _timelineHintText.text = prefix + "将直接跳转（旧方式）" + (string.IsNullOrEmpty(crossDetail) ? "" : "  (" + crossDetail + ")");
                _timelineHintText.color = new Color(0.65f, 0.85f, 0.70f, 1f);
            }
        }

        // 吸附可视化：有吸附时把进度条把手/填充改成“将吸附”样式，显示吸附原因标签，并把竖线放到目标时间点
        private static void UpdateTimelineSnapVisual()
        {
            // The snap visuals appear only when a seek is pending and SnapTimelineTarget returned
            // a non-empty reason.
            bool snapping = _pendingSeekMs >= 0f && !string.IsNullOrEmpty(_timelineSnapNote);
            if (_timelineSnapBadge != null)
            {
                // SetActive is called only when the active state actually changes.
                if (_timelineSnapBadge.activeSelf != snapping)
                    _timelineSnapBadge.SetActive(snapping);
                if (snapping && _timelineSnapBadgeText != null)
                {
                    _timelineSnapBadgeText.text = _timelineSnapNote;
                    // Forces the text mesh to rebuild from the new string right away, rather than
                    // waiting for the next render.
                    _timelineSnapBadgeText.ForceMeshUpdate(false, true);
                }
            }
            if (_timelineSnapLineRect != null)
            {
                GameObject lineGo = _timelineSnapLineRect.gameObject;
                if (snapping)
                {
                    ReplayEngine replay = ReplayEngine.Instance;
                    // Without an active replay, duration falls back to 1, so any pending value of
                    // 1 ms or more clamps the line to the far right (pos 1).
                    float duration = replay != null && replay.Active ? Mathf.Max(1f, replay.DurationMs) : 1f;
                    float pos = Mathf.Clamp01(_pendingSeekMs / duration);
                    // Only the x anchors are moved, so the line keeps its vertical anchoring while
                    // sliding to the target's fraction of the track.
                    Vector2 anchorMin = _timelineSnapLineRect.anchorMin;
                    Vector2 anchorMax = _timelineSnapLineRect.anchorMax;
                    anchorMin.x = pos;
                    anchorMax.x = pos;
                    _timelineSnapLineRect.anchorMin = anchorMin;
                    _timelineSnapLineRect.anchorMax = anchorMax;
                }
                if (lineGo.activeSelf != snapping)
                    lineGo.SetActive(snapping);
            }
            Color handleColor = snapping ? TimelineSnapColor : TimelineHandleColor;
            Color fillColor = snapping ? TimelineSnapFillColor : TimelineFillColor;
            if (_timelineHandleImage != null)
                _timelineHandleImage.color = handleColor;
            if (_timelineFillImage != null)
                _timelineFillImage.color = fillColor;
        }

        // 确认按钮真正执行跳转
        private static void ConfirmTimelineSeek()
        {
            // Commits the slider's pending target. Does nothing when no replay is active or
            // nothing is pending.
            ReplayEngine replay = ReplayEngine.Instance;
            if (replay == null || !replay.Active || _pendingSeekMs < 0f)
                return;
            // The target is clamped again against the replay's current duration before seeking.
            float target = Mathf.Clamp(_pendingSeekMs, 0f, replay.DurationMs);
            try
            {
                replay.SeekTimeline(target);
                SetStatus("已跳转到 " + FormatClock(target) + "。");
            }
            catch (Exception ex)
            {
                SetStatus("跳转失败: " + ex.Message);
            }
            // Pending state is cleared even when the seek threw, matching JumpToTimelineMarker.
            _pendingSeekMs = -1f;
            _pendingJumpMs = -1f;
            _timelineSnapNote = "";
            _timelineDragging = false;
            SyncTimelineSliderToPlayhead();
            UpdateTimelinePendingUi();
            // The jump row is rebuilt because the playhead moved, which changes which markers
            // count as ahead, and because any armed button must lose its highlight.
            RefreshTimelineJumpButtons(GetTimelineMarkersSafe());
            UpdateTimelinePlayback();
        }
        /// <summary>
        /// Discards any slider or marker selection and returns the slider to the real playhead
        /// position.
        /// </summary>
        private static void CancelTimelineSeek()
        {
            _pendingSeekMs = -1f;
            _pendingJumpMs = -1f;
            _timelineSnapNote = "";
            _timelineDragging = false;
            SyncTimelineSliderToPlayhead();
            UpdateTimelinePendingUi();
            RefreshTimelineJumpButtons(GetTimelineMarkersSafe());
            UpdateTimelinePlayback();
        }
        /// <summary>
        /// Puts the slider at the playhead fraction, or at 0 when no replay is active. The position
        /// is written inside the _timelineUpdating bracket.
        /// </summary>
        private static void SyncTimelineSliderToPlayhead()
        {
            if (_timelineSlider == null)
                return;
            ReplayEngine replay = ReplayEngine.Instance;
            float norm = replay != null && replay.Active
                ? Mathf.Clamp01(replay.PlayheadMs / Mathf.Max(1f, replay.DurationMs))
                : 0f;
            _timelineUpdating = true;
            _timelineSlider.value = norm;
            _timelineUpdating = false;
        }
        /// <summary>
        /// Refreshes the slider, clock and state text, but only while the window is in the replay
        /// context. When the replay has stopped, it only replaces the time text with an ended
        /// notice.
        /// </summary>
        private static void UpdateTimelinePlayback()
        {
            if (_context != Context.Replay)
                return;
            ReplayEngine replay = ReplayEngine.Instance;
            if (replay == null || !replay.Active)
            {
                if (_timelineTimeText != null)
                    _timelineTimeText.text = "回放已结束";
                return;
            }
            // 鼠标松开但仍在拖动状态时强行释放
            if (!Input.GetMouseButton(0))
                _timelineDragging = false;
            // 滚动条随回放推进。拖动进度条、或有待确认的跳转目标时不覆盖它
            if (_timelineSlider != null && _pendingSeekMs < 0f && !_timelineDragging)
            {
                _timelineUpdating = true;
                _timelineSlider.value = Mathf.Clamp01(replay.PlayheadMs / Mathf.Max(1f, replay.DurationMs));
                _timelineUpdating = false;
            }
            if (_timelineTimeText != null)
            {
                _timelineTimeText.text = "时间 " + FormatClock(replay.PlayheadMs) + " / " + FormatClock(replay.DurationMs);
                _timelineTimeText.ForceMeshUpdate(false, true);
            }
            if (_timelineStateText != null)
            {
                // The speed is formatted with "0.##", so 1.5 shows as "1.5" and 2 shows as "2".
                string state = (replay.Playing ? Loc.T("Playing") : Loc.T("Paused")) + "   " + RecordSettings.ReplaySpeedValue.ToString("0.##") + "x";
                if (_pendingSeekMs >= 0f)
                    state += "   待确认: " + FormatClock(_pendingSeekMs);
                _timelineStateText.text = state;
                _timelineStateText.ForceMeshUpdate(false, true);
            }
        }
        /// <summary>
        /// Never returns null. A missing engine, a null result or an exception (which is logged as
        /// a warning) all yield a new empty list.
        /// </summary>
        private static List<ReplayEngine.TimelineMarkerInfo> GetTimelineMarkersSafe()
        {
            try
            {
                ReplayEngine replay = ReplayEngine.Instance;
                if (replay != null)
                {
                    List<ReplayEngine.TimelineMarkerInfo> markers = replay.GetTimelineMarkers();
                    if (markers != null)
                        return markers;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("读取时间轴标记失败: " + ex.Message);
            }
            return new List<ReplayEngine.TimelineMarkerInfo>();
        }
        /// <summary>
        /// Builds a single-line summary of the markers. Campfires appear with their segment number
        /// when it is above 0. Other markers are numbered on their own counter, so a campfire
        /// followed by two markers reads "标记 1" and "标记 2".
        /// </summary>
        private static string BuildMarkerListText(List<ReplayEngine.TimelineMarkerInfo> markers, int max)
        {
            if (markers == null || markers.Count == 0)
                return "";
            List<string> lines = new List<string>();
            int markerCount = 0;
            for (int i = 0; i < markers.Count; i++)
            {
                ReplayEngine.TimelineMarkerInfo marker = markers[i];
                if (marker.IsCampfire)
                {
                    string campfireLabel = FormatClock(marker.TimeMs) + " 篝火点燃";
                    if (marker.Segment > 0)
                        campfireLabel += " 区域 " + marker.Segment;
                    lines.Add(campfireLabel);
                    continue;
                }

                markerCount++;
                string markerLabel = FormatClock(marker.TimeMs) + " 标记 " + markerCount;
                if (!string.IsNullOrEmpty(marker.Label))
                    markerLabel += " " + marker.Label;
                lines.Add(markerLabel);
            }

            int total = lines.Count;
            // The window size is max clamped to 1..total. total is at least 1 here, since there is
            // one line per marker and the empty case returned above.
            int window = Mathf.Clamp(max, 1, total);
            // 以离播放头最近的那条标记为中心显示，超量时窗口跟着播放头走，而不是总停在最前面
            int start = 0;
            if (total > window)
            {
                float playheadMs = 0f;
                ReplayEngine replay = ReplayEngine.Instance;
                if (replay != null)
                    playheadMs = replay.PlayheadMs;
                int nearest = 0;
                float best = float.MaxValue;
                for (int i = 0; i < total; i++)
                {
                    // lines and markers share indices because each marker adds exactly one line.
                    // That is why the marker times can pick the nearest line.
                    float distance = Mathf.Abs(markers[i].TimeMs - playheadMs);
                    if (distance < best)
                    {
                        best = distance;
                        nearest = i;
                    }
                }
                start = Mathf.Clamp(nearest - window / 2, 0, total - window);
            }
            StringBuilder text = new StringBuilder();
            for (int displayed = start; displayed < start + window; displayed++)
            {
                if (text.Length > 0)
                    text.Append("    /    ");
                text.Append(lines[displayed]);
            }
            if (total > window)
                text.Append("    … 共 ").Append(total).Append(" 个");
            return text.ToString();
        }
        /// <summary>
        /// Prefers the display string at the configured option index, and falls back to the KeyCode
        /// name when that string is missing or empty. KeyCode.None, or any exception, yields the
        /// "not set" text.
        /// </summary>
        private static string MarkerKeyLabel()
        {
            try
            {
                if (RecordSettings.MarkerKeyValue != KeyCode.None)
                {
                    int idx = (int)RecordSettings.MarkerKeyOptionValue;
                    if (RecordSettings.MarkerKeyChoices != null && idx >= 0 && idx < RecordSettings.MarkerKeyChoices.Count)
                    {
                        string choice = RecordSettings.MarkerKeyChoices[idx];
                        if (!string.IsNullOrEmpty(choice))
                            return choice;
                    }
                    return RecordSettings.MarkerKeyValue.ToString();
                }
            }
            catch
            {
            }
            return "未设置";
        }
        /// <summary>
        /// Same lookup as MarkerKeyLabel, applied to the menu key settings.
        /// </summary>
        private static string MenuKeyLabel()
        {
            try
            {
                if (RecordSettings.MenuKeyValue != KeyCode.None)
                {
                    int idx = (int)RecordSettings.MenuKeyOptionValue;
                    if (RecordSettings.MenuKeyChoices != null && idx >= 0 && idx < RecordSettings.MenuKeyChoices.Count)
                    {
                        string choice = RecordSettings.MenuKeyChoices[idx];
                        if (!string.IsNullOrEmpty(choice))
                            return choice;
                    }
                    return RecordSettings.MenuKeyValue.ToString();
                }
            }
            catch
            {
            }
            return "未设置";
        }
        /// <summary>
        /// Rounds to the nearest whole second and clamps negatives to 0. Hours appear only when
        /// non-zero. Example: 3725400 ms becomes 3725 s, shown as "1:02:05", and 65499 ms becomes
        /// 65 s, shown as "01:05".
        /// </summary>
        private static string FormatClock(float ms)
        {
            int total = Mathf.Max(0, Mathf.RoundToInt(ms / 1000f));
            int h = total / 3600;
            int m = (total % 3600) / 60;
            int s = total % 60;
            if (h > 0)
                return string.Format("{0}:{1:00}:{2:00}", h, m, s);
            return string.Format("{0:00}:{1:00}", m, s);
        }
        /// <summary>
        /// Negative sizes are shown as 0 B. From 1024 bytes up, one decimal place is used. Example:
        /// 1536 gives "1.5 KB", and 1048576 gives "1.0 MB".
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes < 0L)
                bytes = 0L;
            if (bytes >= 1024L * 1024L)
                return (bytes / 1048576.0).ToString("0.0") + " MB";
            if (bytes >= 1024L)
                return (bytes / 1024.0).ToString("0.0") + " KB";
            return bytes.ToString() + " B";
        }
        /// <summary>
        /// Collects distinct positive actor ids, first from the roster and then from tracks not
        /// already seen. Roster names are read by the same index as the actor list, and a missing
        /// name becomes an empty string. An exception stops collection but keeps the entries
        /// gathered so far.
        /// </summary>
        private static string DescribePlayers(RecordData data)
        {
            if (data == null)
                return "（无数据）";
            List<int> actors = new List<int>();
            List<string> names = new List<string>();
            try
            {
                if (data.Roster != null)
                {
                    for (int i = 0; i < data.Roster.Actors.Count; i++)
                    {
                        int actor = data.Roster.Actors[i];
                        if (actor > 0 && !actors.Contains(actor))
                        {
                            string name = i < data.Roster.Names.Count ? data.Roster.Names[i] : "";
                            actors.Add(actor);
                            names.Add(name);
                        }
                    }
                }
                if (data.Tracks != null)
                {
                    for (int i = 0; i < data.Tracks.Count; i++)
                    {
                        ActorTrack track = data.Tracks[i];
                        if (track != null && track.Actor > 0 && !actors.Contains(track.Actor))
                        {
                            actors.Add(track.Actor);
                            names.Add(track.PlayerName);
                        }
                    }
                }
            }
            catch
            {
            }
            if (actors.Count == 0)
                return "（还没有玩家数据）";
            StringBuilder text = new StringBuilder();
            text.Append("共 ").Append(actors.Count).Append(" 人: ");
            // Only the first 10 players are named. Any others are summarised as a count, and a
            // player with an empty name is shown by actor id.
            int shown = Mathf.Min(actors.Count, 10);
            for (int i = 0; i < shown; i++)
            {
                if (i > 0)
                    text.Append("、");
                string name = string.IsNullOrEmpty(names[i]) ? "玩家 " + actors[i] : names[i];
                text.Append(name).Append(" (actor ").Append(actors[i]).Append(")");
            }
            if (actors.Count > shown)
                text.Append(" … 其余 ").Append(actors.Count - shown).Append(" 人");
            return text.ToString();
        }
        /// <summary>
        /// Rebuilds the open window's rows. The scroll position is kept unless a reset was
        /// requested or the context changed, and errors are logged rather than thrown.
        /// </summary>
        private static void RebuildWindow()
        {
            if (!WindowOpen)
                return;
            try
            {
                float oldTop = CaptureScrollTop();
                // The one-shot reset flag is consumed before any rebuild work, so an exception
                // later still clears it.
                bool resetScroll = _resetScrollOnNextBuild;
                _resetScrollOnNextBuild = false;
                Context context = CurrentContext();
                // A context change resets the tab and drops any pending timeline selection. It
                // also rebuilds the tab bar and timeline and forces the scroll back to the top,
                // where a value of 1 means the top.
                if (context != _context)
                {
                    _context = context;
                    _tab = DefaultTab(context);
                    _pendingSeekMs = -1f;
                    _pendingJumpMs = -1f;
                    _timelineSnapNote = "";
                    resetScroll = true;
                    BuildTabs();
                    BuildTimeline();
                    ApplyScrollBounds();
                }
                else if (!TabAllowed(_tab, _context))
                {
                    _tab = DefaultTab(_context);
                    BuildTabs();
                }
                BuildContent();
                RefreshLiveText();
                SetStatus(_status);
                FinishLayout(resetScroll ? 1f : oldTop);
                _layoutRefreshFrames = Mathf.Max(_layoutRefreshFrames, 2);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError("重建 PeakRecord 菜单失败: " + ex);
            }
        }
        /// <summary>
        /// Snapshots context, tab, page and scroll position. _hasSavedView is set last, so an
        /// exception partway leaves the previous flag value unchanged.
        /// </summary>
        private static void SaveViewState()
        {
            if (!WindowOpen)
                return;
            try
            {
                _savedContext = _context;
                _savedTab = _tab;
                _savedPage = _page;
                _savedScrollTop = CaptureScrollTop();
                _hasSavedView = true;
            }
            catch
            {
            }
        }
        /// <summary>
        /// Returns the vertical scroll as 0..1. It falls back to 1, the top, when no scroller
        /// exists or reading it fails.
        /// </summary>
        private static float CaptureScrollTop()
        {
            try
            {
                if (_scroller != null && _scroller.scroll != null)
                    return Mathf.Clamp01(_scroller.scroll.verticalNormalizedPosition);
            }
            catch
            {
            }
            return 1f;
        }
        /// <summary>
        /// Clears the old rows and re-checks that the tab is allowed in the current context before
        /// dispatching to one tab builder. UpdateRecordingLiveLabels runs after EmitRows, so labels
        /// registered while building get their first values.
        /// </summary>
        private static void BuildContent()
        {
            ClearRows();
            if (!TabAllowed(_tab, _context))
                _tab = DefaultTab(_context);
            switch (_tab)
            {
                case Tab.Record:
                    BuildRecordTab();
                    break;
                case Tab.Files:
                    BuildFilesTab();
                    break;
                case Tab.ReplayInfo:
                    BuildReplayInfoTab();
                    break;
                case Tab.ReplayVoice:
                    BuildVoiceTab();
                    break;
                case Tab.ReplayKeys:
                    BuildReplayKeysTab();
                    break;
                case Tab.ReplayPlayback:
                    BuildReplayPlaybackTab();
                    break;
                case Tab.Settings:
                    // In the replay context the settings tab uses the replay-safe builder instead
                    // of the full one.
                    if (_context == Context.Replay)
                        BuildReplaySafeSettingsTab();
                    else
                        BuildSettingsTab();
                    break;
                default:
                    BuildSettingsTab();
                    break;
            }
            EmitRows();
            UpdateRecordingLiveLabels();
        }
        /// <summary>
        /// Forces an immediate layout and canvas update, then asks the scroller to restore the
        /// given position on its next update. The NaN default leaves scrolling untouched.
        /// </summary>
        private static void FinishLayout(float scrollTop = float.NaN)
        {
            try
            {
                if (_content != null)
                    LayoutRebuilder.ForceRebuildLayoutImmediate(_content);
                Canvas.ForceUpdateCanvases();
            }
            catch
            {
            }
            if (_scroller != null && !float.IsNaN(scrollTop))
            {
                _scroller.resetOnNextUpdate = false;
                _scroller.restoreOnNextUpdate = true;
                _scroller.restorePosition = Mathf.Clamp01(scrollTop);
            }
        }
        /// <summary>
        /// The live label references are nulled together with the rows, so later live updates skip
        /// them instead of writing to destroyed objects.
        /// </summary>
        private static void ClearRows()
        {
            _rowBuilders.Clear();
            _recPlayersText = null;
            _recModeText = null;
            _recStatsText = null;
            _recSizeText = null;
            _identifyText = null;
            if (_content == null)
                return;
            ClearChildren(_content);
        }
        /// <summary>
        /// Walks backwards and detaches each child before destroying it. Object.Destroy only takes
        /// effect at the end of the frame, and detaching removes the child from the parent's layout
        /// and childCount at once.
        /// </summary>
        private static void ClearChildren(Transform parent)
        {
            if (parent == null)
                return;
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                Transform child = parent.GetChild(i);
                child.SetParent(null, false);
                UnityEngine.Object.Destroy(child.gameObject);
            }
        }
        /// <summary>
        /// Returns 0 when the content transform does not exist yet.
        /// </summary>
        private static float ContentHeight()
        {
            return _content == null ? 0f : _content.rect.height;
        }
        /// <summary>
        /// Returns 0 when the scroll rect or its viewport is missing.
        /// </summary>
        private static float ViewportHeight()
        {
            if (_scroll == null || _scroll.viewport == null)
                return 0f;
            return _scroll.viewport.rect.height;
        }

        /// <summary>
        /// Builds the recording tab. Several rows are created as live labels, and their references
        /// are captured through callbacks so UpdateRecordingLiveLabels can rewrite them later
        /// without a rebuild.
        /// </summary>
        private static void BuildRecordTab()
        {
            PeakRecorder recorder = PeakRecorder.Instance;
            bool rec = recorder != null && recorder.IsRecording;
            AddHeader(rec ? Loc.T("Recording") : "当前录制数据");
            AddInfo(rec
                ? "正在录制。数据按间隔实时写入硬盘，即使游戏崩溃也不会丢失。这里只显示本局数据，设置 / 文件管理 / 语音回放在回到主菜单后可修改。"
                : Loc.T("Not Recording"));
            // Without a recorder, only the status header and a not-ready notice are shown, and the
            // live rows and actions are skipped.
            if (recorder == null)
            {
                AddInfo(Loc.T("Recorder Not Ready"));
                return;
            }

            AddHeader("正在录制的玩家");
            AddInfoLive(DescribePlayers(recorder.Data), 122f, text => _recPlayersText = text);

            AddHeader("本局");
            // These start empty and are filled by UpdateRecordingLiveLabels. The numbers are their
            // reserved row heights.
            AddInfoLive("", 44f, text => _recModeText = text);
            AddInfoLive("", 48f, text => _recStatsText = text);
            AddInfoLive("", 36f, text => _recSizeText = text);
            // The identification section and its live label exist only in the plus build.
            // Otherwise _identifyText stays null after ClearRows.
            if (Identify.IsPlusBuild)
            {
                AddHeader("对局识别");
                AddInfo("进入房间后会主动查询其他玩家；录制中发现新玩家会广播一次识别。普通版 PeakRecord 会回应查询，但不会广播自己。");
                AddInfoLive(Identify.Describe(), 96f, text => _identifyText = text);
            }

            AddHeader("操作");
            AddActionRow("", Loc.T("Stop Recording"), () => ToggleRecording());
            AddActionRow("", Loc.T("Place Marker (now)"), () => AddRecordingMarker());
            AddActionRow("", Loc.T("Package & Export .peakrec"), () => ExportCurrent());
            AddActionRow("", Loc.T("Discard Current Recording"), () => DiscardCurrent());
        }
        /// <summary>
        /// Rewrites the stored recording-tab labels from the recorder's current data. It runs only
        /// in the recording context, and each label is skipped if its row was not built.
        /// </summary>
        private static void UpdateRecordingLiveLabels()
        {
            if (_context != Context.Recording)
                return;
            PeakRecorder recorder = PeakRecorder.Instance;
            if (recorder == null)
                return;
            RecordData data = recorder.Data;
            if (_recPlayersText != null)
                SetLiveText(_recPlayersText, DescribePlayers(data));
            if (_recModeText != null)
                SetLiveText(_recModeText, DescribeRunMode() + "    种子: " + DescribeSeed(data));
            if (_recStatsText != null)
            {
                int netEvents = data != null && data.NetEvents != null ? data.NetEvents.Count : 0;
                // With no data, the duration and net-event count are shown as 0.
                int duration = data != null ? data.DurationMs : 0;
                SetLiveText(_recStatsText,
                    "已录制时长: " + FormatClock(duration) +
                    "    采样率: " + RecordSettings.FrameRateValue + " Hz    " +
                    "网络事件: " + netEvents + " 条    语音: " + DescribeVoiceMode());
            }
            if (_recSizeText != null)
                SetLiveText(_recSizeText, "当前文件大小: " + DescribeJournalSize(RecordJournal.Active ? RecordJournal.CurrentPath : recorder.JournalPath));
        }
        /// <summary>
        /// Sets the text and rebuilds the mesh immediately. Any exception, for example from a
        /// destroyed label, is swallowed.
        /// </summary>
        private static void SetLiveText(TMP_Text label, string text)
        {
            if (label == null)
                return;
            try
            {
                label.text = text;
                label.ForceMeshUpdate(false, true);
            }
            catch
            {
            }
        }
        /// <summary>
        /// An empty path and a file that does not exist both report "not yet written to disk". Read
        /// errors give a separate "unreadable" text.
        /// </summary>
        private static string DescribeJournalSize(string path)
        {
            if (string.IsNullOrEmpty(path))
                return "尚未落盘";
            try
            {
                System.IO.FileInfo fi = new System.IO.FileInfo(path);
                if (!fi.Exists)
                    return "尚未落盘";
                return FormatBytes(fi.Length) + "    (" + System.IO.Path.GetFileName(path) + ")";
            }
            catch
            {
                return "无法读取";
            }
        }
        private static string DescribeVoiceMode()
        {
            // The mode byte is clamped into the choice list's index range, so an out-of-range
            // value shows the nearest end choice.
            byte mode = (byte)RecordSettings.VoiceMode;
            int index = Mathf.Clamp((int)mode, 0, RecordSettings.VoiceChoices.Count - 1);
            return RecordSettings.VoiceChoices[index];
        }
        /// <summary>
        /// A negative seed, missing data or an exception is shown as "unknown".
        /// </summary>
        private static string DescribeSeed(RecordData data)
        {
            try
            {
                if (data != null && data.Manifest != null && data.Manifest.mapSeed >= 0)
                    return data.Manifest.mapSeed.ToString();
            }
            catch
            {
            }
            return "未知";
        }
        /// <summary>
        /// Mode stays -1 if the run setting lookup throws and is then shown as unknown. 0 is
        /// labelled standard, and positive values are shown only as their number. The ascent lookup
        /// is guarded separately, so one failure does not hide the other value.
        /// </summary>
        private static string DescribeRunMode()
        {
            int mode = -1;
            bool custom = false;
            try
            {
                mode = RunSettings.GetValue(RunSettings.SETTINGTYPE.Game_Mode, false);
                custom = RunSettings.IsCustomRun;
            }
            catch
            {
            }
            string text;
            if (mode == 0)
                text = "标准 (数值 0)";
            else if (mode > 0)
                text = "数值 " + mode + " (无可读名称)";
            else
                text = "未知 (数值 " + mode + ")";
            int ascent = -1;
            try { ascent = Ascents.currentAscent; } catch { }
            return "游戏模式: " + text + "    当前 ascent: " + (ascent >= 0 ? ascent.ToString() : "未知") + "    自定义局: " + (custom ? "是" : "否");
        }

    }
}
