/*
 * Handles seeking within a replay: timeline drags, key-driven steps and markers, plus the checks
 * that choose between moving the playhead in place, catching up forward by silently delivering
 * recorded network events, or reloading the level and fast-forwarding. Campfire lit/extinguished
 * events, other than beach ones, inside a guard margin around the seek span block key rewinds and
 * force timeline drags to reload. FinishSeek is the common landing step: it rebuilds the event,
 * RPC, sync and net-event cursors from the new playhead and resets trails, voice and pings. The
 * seek UI fields are static, so every instance reports through the same progress and status. The
 * file also corrects held items each frame and thins high-frequency observation updates.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Photon.Pun;
using ExitGames.Client.Photon;

namespace PeakRecord
{
    public sealed partial class ReplayEngine : MonoBehaviour
    {
        // ---- 状态复原提示: 就地倒放后世界状态可能与游戏真实状态不一致 ----
        /// <summary>非空时界面显示一条警告(状态复原提示)。</summary>
        public string StateMismatchHint { get; private set; }

        /// <summary>
        /// Clears the hint and its stored target together, so ReloadForStateMismatch can trust the
        /// target only while a hint is showing.
        /// </summary>
        private void ClearStateMismatch()
        {
            StateMismatchHint = null;
            _mismatchTargetMs = 0f;
        }

        /// <summary>用户关闭状态复原提示条(不重载)。</summary>
        public void DismissStateMismatch() => ClearStateMismatch();

        /// <summary>用户点「重载复原」: 丢弃快进换取正确世界状态 —— 等价于按游戏内按键回退 (重开关卡并快进)。</summary>
        public void ReloadForStateMismatch()
        {
            // With no hint, _mismatchTargetMs has been zeroed, so going on would restart the level
            // at 0 s.
            if ((string.IsNullOrEmpty(StateMismatchHint))) return;
            // The target must be read before ClearStateMismatch zeroes it.
            float target = _mismatchTargetMs;
            ClearStateMismatch();
            Plugin.Log?.LogInfo($"[状态复原] 用户点击重载: 重开关卡并快进到 {target / 1000f:F1}s。");
            // pauseAfter is true, so the reloaded level lands paused at the target instead of
            // resuming playback.
            RestartAt(target, pauseAfter: true);
        }

        /// <summary>时间轴拖动跳转: 跨越篝火时重载关卡并静默快进, 否则就地跳转; 落地后暂停。</summary>
        public void SeekTimeline(float targetMs)
        {
            try
            {
                // Out-of-range targets are clamped, e.g. -500 becomes 0 and anything past the end
                // becomes DurationMs; a move under 1 ms is treated as no move.
                if (!Active || Data == null) return;
                float target = Mathf.Clamp(targetMs, 0f, DurationMs);
                float before = PlayheadMs;
                if (Mathf.Abs(target - before) < 1f) return;
                // While a reload or catch-up is running, new drags are dropped, not queued; the
                // user must drag again once it finishes.
                if (_catchingUp)
                {
                    Plugin.Log?.LogInfo($"[时间轴] 正在重载/快进到 {_catchUpTargetMs / 1000f:F1}s, 忽略本次跳转请求 {target / 1000f:F1}s(等进度结束)。");
                    return;
                }
                string campfireReason;
                // Tested before anything changes, because the crossing check measures from the
                // current PlayheadMs.
                bool crossesCampfire = TimelineSeekCrossesCampfire(target, out campfireReason);
                // The UI shows "jumping" for both paths; the reload path and SeekInternal later
                // report completion or failure.
                SetSeekUiJumping(target);
                if (crossesCampfire)
                {
                    Plugin.Log?.LogInfo($"[时间轴] 拖动 {FormatSeekTime(before)} -> {FormatSeekTime(target)} 跨越篝火({campfireReason}), 重载关卡并静默快进。");
                    ReplayCameraController.PushFeed($"[时间轴] {FormatSeekTime(target)} 跨越篝火, 重载关卡(较慢)");
                    RestartAt(target, pauseAfter: true);
                    return;
                }
                // timelineJump enables both the forward catch-up branch and the freecam pull-back
                // inside SeekInternal.
                SeekInternal(target, pauseAfter: true, timelineJump: true);
            }
            catch (Exception ex)
            {
                // Failures are reported to the seek UI as well as the log, so the progress display
                // does not stay stuck on "jumping".
                SetSeekUiFailed(ex.Message);
                Plugin.Log?.LogWarning($"时间轴跳转失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Adds a user marker at the current playhead, both to the in-memory event list and to
        /// ReplayMarkerStore, so it appears in this session and is stored with the recording data.
        /// </summary>
        public void AddReplayMarker(string label)
        {
            try
            {
                if (!Active || Data == null) return;
                // A null label becomes empty, and labels longer than 60 characters are cut to 60.
                string text = (label ?? "").Trim();
                if (text.Length > 60) text = text.Substring(0, 60);
                // The playhead is rounded and clamped to an integer event time, e.g. 1234.6 ms
                // becomes 1235.
                int ms = Mathf.Clamp(Mathf.RoundToInt(PlayheadMs), 0, DurationMs);
                var evt = new RecordEvent { TimeMs = ms, Type = RecordEventType.Marker, Actor = -1, Text = text };
                // LowerBoundEvent supplies the insertion index for ms, and the same lookup is used
                // to place the playback cursor.
                int idx = LowerBoundEvent(ms);
                Data.Events.Insert(idx, evt);
                // An insert before the cursor shifts the pending events up one slot, so the cursor
                // moves with them. When idx equals the cursor, the new marker itself becomes the
                // next pending event.
                if (idx < _lastEventIndex) _lastEventIndex++;
                ReplayMarkerStore.Append(Data, ms, text);
                // An empty label is shown as the default marker text in the log and on screen.
                string safe = text.Length > 0 ? text : "标记";
                Plugin.Log?.LogInfo($"[时间轴标记] {FormatSeekTime(ms)} {safe}(共 {Data.Events.Count} 条事件)");
                ReplayCameraController.PushFeed($"[标记] {FormatSeekTime(ms)} {safe}");
                ReplayCameraController.PushToast($"[标记] {FormatSeekTime(ms)} {safe}");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"添加时间轴标记失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Forward steps go straight to Seek. Backward steps are checked against campfires first,
        /// then rewound in place when replaying from the event stream.
        /// </summary>
        public void SeekByKey(float deltaMs)
        {
            try
            {
                // Deltas under 0.01 ms are ignored.
                if (!Active || Data == null || Mathf.Abs(deltaMs) < 0.01f) return;
                float start = PlayheadMs;
                if (deltaMs > 0f)
                {
                    Seek(PlayheadMs + deltaMs);
                    return;
                }
                // If clamping leaves the target at or after the start, for example a step back
                // while already at 0, there is nothing to rewind.
                float clampedTarget = Mathf.Clamp(PlayheadMs + deltaMs, 0f, DurationMs);
                if (clampedTarget >= start) return;
                string reason;
                // The span being rewound is widened by the guard on both ends, so a campfire just
                // before the target or just after the start also blocks the step.
                if (FindCampfireInRange(clampedTarget - SeekCampfireGuardMs, start + SeekCampfireGuardMs, out reason))
                {
                    Plugin.Log?.LogWarning($"[时间轴] 按键回退被拦截(篝火保护): {FormatSeekTime(start)} -> {FormatSeekTime(clampedTarget)}; {reason}。请拖动时间轴(会重载关卡)而不是按键回退。");
                    ReplayCameraController.PushFeed($"[时间轴] 回退被拦截: {reason}; 请拖时间轴重载");
                    return;
                }
                // This path calls FinishSeek directly and never reaches SeekInternal, so
                // ForceReloadSeek and the state-mismatch hint do not apply to key rewinds.
                if (UseEventStream)
                {
                    // 事件流回放: 回退就地倒放, 不重开关卡。
                    Plugin.Log?.LogInfo($"[时间轴] 按键回退(事件流就地倒放): {FormatSeekTime(start)} -> {FormatSeekTime(clampedTarget)}, 篝火 30s 外, 不重载关卡。");
                    FinishSeek(start, clampedTarget, "按键回退: 事件流就地倒放");
                    // Playback state is left as it was; the UI only reports whether it is
                    // currently paused.
                    SetSeekUiComplete(!Playing);
                    ReplayCameraController.PushFeed($"[时间轴] 回退 {FormatSeekTime(start)} -> {FormatSeekTime(clampedTarget)}(就地倒放)");
                    return;
                }
                // Without the event stream, the backward step goes through the normal Seek path.
                Seek(clampedTarget);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"按键跳转失败: {ex.Message}");
            }
        }

        /// <summary>时间轴拖动用: 判断拖动跳转是否跨过篝火。</summary>
        public bool TimelineSeekCrossesCampfire(float targetMs, out string reason)
        {
            // On missing data or any exception, the result is false with an empty reason, so a
            // drag falls back to an in-place seek. Example: playhead 100000, target 40000 and
            // guard G give the range [40000 − G, 100000 + G].
            reason = "";
            try
            {
                if (Data == null || Data.Events == null) return false;
                float target = Mathf.Clamp(targetMs, 0f, DurationMs);
                float lower = Mathf.Min(target, PlayheadMs) - SeekCampfireGuardMs;
                float upper = Mathf.Max(target, PlayheadMs) + SeekCampfireGuardMs;
                return FindCampfireInRange(lower, upper, out reason);
            }
            catch
            {
                reason = "";
                return false;
            }
        }

        /// <summary>统计 fromMs..toMs 区间内的「不可逆世界状态」网络事件, 返回一个摘要字符串(没有则 null)。
        /// 不可逆 = 倒放观察流时无法撤销: RPC 调用、已生成的物品、被销毁的物体、所有权变更 ——
        /// 这些会留在就地倒放之后的世界里, 与游戏真实状态不一致。count 输出匹配条数。</summary>
        private string DescribeIrreversibleRange(float fromMs, float toMs, out int count)
        {
            // Counts only four net-event codes between the two times, in either order. It returns
            // null when none match, so callers can use null as "nothing to warn about".
            count = 0;
            try {
                if (Data == null || Data.NetEvents == null || Data.NetEvents.Count == 0) return null;
                float lo = Mathf.Min(fromMs, toMs);
                float hi = Mathf.Max(fromMs, toMs);
                int rpcs = 0, spawns = 0, destroys = 0, transfers = 0;
                // The start index comes from the truncated lower time; the check below still drops
                // any record earlier than lo.
                for (int i = LowerBoundNetEvent((int)lo); i < Data.NetEvents.Count; i++)
                {
                    NetEventRecord e = Data.NetEvents[i];
                    // Stops at the first record past hi, treating NetEvents as time-ordered.
                    if (e.TimeMs > hi) break;
                    if (e.TimeMs < lo) continue;
                    switch (e.Code)
                    {
                        case PunEventRpc: rpcs++; break;       // RPC
                        case PunEventInstantiation: spawns++; break;     // 生成
                        case 204: destroys++; break;   // 销毁
                        case 210: transfers++; break;  // 所有权转移
                        // Other codes skip the count++ below, so count is the sum of the four
                        // tallies.
                        default: continue;
                    }
                    count++;
                }
                // Parts are joined with " / " and empty tallies are left out, e.g. 3 RPCs and 1
                // spawn give "RPC 3 条 / 生成 1".
                if (count == 0) return null;
                var sb = new System.Text.StringBuilder();
                if (rpcs > 0) sb.Append($"RPC {rpcs} 条");
                if (spawns > 0) { if (sb.Length > 0) sb.Append(" / "); sb.Append($"生成 {spawns}"); }
                if (destroys > 0) { if (sb.Length > 0) sb.Append(" / "); sb.Append($"销毁 {destroys}"); }
                if (transfers > 0) { if (sb.Length > 0) sb.Append(" / "); sb.Append($"所有权 {transfers}"); }
                return sb.ToString();
            } catch { count = 0; return null; }
        }

        /// <summary>是否为应忽略的海滩营火事件。</summary>
        private bool IsBeachCampfire(RecordEvent evt)
        {
            // When IgnoreBeachCampfire is off, no campfire is treated as a beach one, so every
            // campfire event counts.
            if (evt == null || !RecordSettings.IgnoreBeachCampfire) return false;
            if (evt.Value != BeachSegmentIndex) return false; // 只有区域 0 算海滩营火
            // 旧录像 Slot=0: 用「游戏开始 60 s 内」兜底, 否则海滩熄灭事件会挡住重开跳转
            if (evt.Slot > 0) return evt.Slot == 1;
            return evt.TimeMs <= LegacyBeachCampfireWindowMs;
        }

        /// <summary>找区间内最早一条非海滩篝火点燃/熄灭事件, 找到时返回 true 并给出原因文案。</summary>
        private bool FindCampfireInRange(float lowMs, float highMs, out string reason)
        {
            // Scans the whole event list, not a bounded range, and keeps the earliest qualifying
            // event. On equal times, the one listed first wins because the comparison is strict.
            reason = "";
            try {
                if (Data == null || Data.Events == null) return false;
                RecordEvent first = null;
                int area = -1;
                for (int i = 0; i < Data.Events.Count; i++)
                {
                    RecordEvent evt = Data.Events[i];
                    if (evt == null || (evt.Type != RecordEventType.CampfireLit && evt.Type != RecordEventType.CampfireExtinguished)) continue;
                    if (evt.TimeMs < lowMs || evt.TimeMs > highMs) continue;             // 区间外
                    if (IsBeachCampfire(evt)) continue;            // 海滩营火忽略
                    if (first == null || evt.TimeMs < first.TimeMs) { first = evt; area = evt.Value; }
                }
                if (first == null) return false;
                string what = first.Type == RecordEventType.CampfireLit ? "篝火点燃" : "篝火熄灭";
                // Area 0 is left out of the text; only positive area values are shown.
                string areaText = area > 0 ? $" 区域 {area}" : "";
                reason = $"{FormatSeekTime(first.TimeMs)} {what}{areaText}(前后 30s 内不可按键回退)";
                return true;
            } catch { reason = ""; return false; }
        }

        /// <summary>跳转到事件流绝对毫秒数。</summary>
        public void Seek(float ms) => SeekInternal(ms, pauseAfter: false, timelineJump: false);

        /// <summary>
        /// Decision order: a backward jump over 1 s either reloads (ForceReloadSeek) or rewinds in
        /// place with a possible mismatch hint; a forward timeline jump over 1 s starts a catch-up;
        /// any other forward jump over 1 s must pass IsSeekTargetSafe; everything else moves the
        /// playhead in place.
        /// </summary>
        private void SeekInternal(float ms, bool pauseAfter, bool timelineJump)
        {
            if (!Active || Data == null) return;
            float before = PlayheadMs;
            float target = Mathf.Clamp(ms, 0f, DurationMs);

            // 时间轴跳到「经过营火」的目标(后跳/前跳都算): 到位后把机位拉回 host 30 m 内(freecam 跳太远会看不见)。
            bool clampAfter = false;
            // Checked here, while PlayheadMs still equals before, because the crossing test
            // measures from the current playhead.
            if (timelineJump)
            {
                string campfireReason;
                clampAfter = TimelineSeekCrossesCampfire(target, out campfireReason);
                if (clampAfter) Plugin.Log?.LogInfo($"[自由视角] 时间轴跳跃 {before/1000f:F1}s -> {target/1000f:F1}s 经过篝火({campfireReason}), 到位后把 freecam 夹到 host 30m 内。");
            }

            // 后向跳转(>1s)
            if (UseEventStream && target < before - 1000f)
            {
                // forceReloadSeek=1 才强制重开场景(区域/篝火等世界状态可能对不上)
                if (RecordSettings.ForceReloadSeek)
                {
                    // The log wording is the only difference; the reload always keeps pauseAfter
                    // as given.
                    Plugin.Log?.LogInfo($"[快进限制] forceReloadSeek=1: 向后跳 {before / 1000f:F1}s -> {target / 1000f:F1}s 强制重载关卡并静默快进(快速回退只倒放观察流, 区域/篝火等世界状态可能对不上)。");
                    RestartAt(target, pauseAfter);
                    return;
                }
                // 事件流回放就地回退, 不重开关卡。
                Plugin.Log?.LogInfo($"[快进限制] 回退(未跨篝火, 就地倒放): {before / 1000f:F1}s -> {target / 1000f:F1}s, 不重载关卡。");
                // This branch does not return. With target below before, the forward branches are
                // skipped and control reaches the in-place landing below.
                ReplayCameraController.PushFeed($"[时间轴] 回退 {FormatSeekTime(target)}(就地倒放)");
                // 状态复原提示: 就地倒放不恢复世界状态(箱子/雕像/已生成物品), 与游戏真实状态可能不一致。
                // 区间里含不可逆 RPC/生成/销毁/所有权事件且≥阈值时弹提示, 让用户决定要不要「重载复原」。
                int mismatchCount;
                // Only the span being rewound is scanned, from the target up to the old playhead.
                string mismatchDesc = DescribeIrreversibleRange(target, before, out mismatchCount);
                int threshold = RecordSettings.StateMismatchThreshold;
                // A threshold of 0 or less turns the hint off. Example: threshold 5 with 3 RPCs
                // and 2 spawns gives a count of 5, so the hint shows.
                if (mismatchDesc != null && threshold > 0 && mismatchCount >= threshold)
                {
                    // Stored for ReloadForStateMismatch, which restarts at this time if the user
                    // asks.
                    _mismatchTargetMs = target;
                    StateMismatchHint = $"此区间含 {mismatchCount} 条不可逆事件（{mismatchDesc}）。" +
                                        "箱子/雕像/已生成物品的状态无法倒放，按「重载复原」键可重开关卡推到该时刻。";
                    Plugin.Log?.LogInfo($"[状态复原] 就地倒放后世界可能不一致: {StateMismatchHint}");
                    // The toast names the key currently bound to the ReloadState action.
                    string key = RecordSettings.KeyDisplayName(RecordSettings.GetReplayKey(ReplayKeyAction.ReloadState));
                    ReplayCameraController.PushToast($"世界状态可能不一致：此区间含 {mismatchCount} 条不可逆事件（{mismatchDesc}）。按 {key} 重载复原");
                }
                else ClearStateMismatch();
            }

            // 时间轴向前大跳(>1s): 不重载场景, 从当前下标继续静默投递追赶到目标。
            if ((UseEventStream && target > before + 1000f) && timelineJump)
            {
                // Forward timeline jumps skip IsSeekTargetSafe. The playhead is not moved here;
                // the catch-up run advances it while _catchingUp is set.
                ClearStateMismatch();
                BeginForwardCatchUp(target, pauseAfter);
                return;
            }
            // 其余向前跳转(>1s): 目标不在安全窗内则拒绝
            string seekReason;
            string seekWindow;
            // Reached by forward jumps over 1 s that are not timeline drags, such as SeekByKey
            // steps. A refusal leaves the playhead unchanged.
            if (UseEventStream && target > before + 1000f && !IsSeekTargetSafe(target, before, out seekReason, out seekWindow))
            {
                Plugin.Log?.LogWarning($"[快进限制] 拒绝向前跳转 {before / 1000f:F1}s -> {target / 1000f:F1}s: {seekReason}; 当前{seekWindow}。播放头保持不变。");
                ReplayCameraController.PushFeed($"[快进限制] 不能跳到 {target / 1000f:F1}s: {seekReason}({seekWindow})");
                SetSeekUiFailed(seekReason);
                return;
            }

            // 就地推进
            PlayheadMs = target;
            // FinishSeek sets the playhead again and rebuilds every replay cursor from it.
            FinishSeek(before, target, "");
            // Only an in-place rewind over 1 s keeps the hint just set. Every other landing,
            // including short rewinds, clears any stale hint.
            if (!(UseEventStream && target < before - 1000f)) ClearStateMismatch();
            // A move under 0.5 ms skips the pause, the completion UI and the freecam pull-back.
            bool moved = Mathf.Abs(PlayheadMs - before) >= 0.5f;
            if (moved && pauseAfter)
            {
                // 时间轴拖动落地后暂停观察, 必须显式刷新一遍暂停状态。
                Playing = false;
                ApplyPauseState();
            }
            if (moved) SetSeekUiComplete(!Playing);
            // The freecam is pulled back only for timeline drags that crossed a campfire and
            // actually moved.
            if (moved && timelineJump && clampAfter) ClampFreeCamToHostAtPlayhead();
        }

        /// <summary>时间轴跳转后, 把 freecam 机位夹在离 host 30 m 内。
        /// 方向保持不变、只降低距离; 若 freecam 本来就在 30 m 内则不动。</summary>
        private void ClampFreeCamToHostAtPlayhead()
        {
            try
            {
                if (ReplayCameraController.Mode != ReplayCameraController.ViewMode.FreeCam) return; // 只管自由视角
                int hostActor;
                float hostMs;
                string hostKind;
                // The anchor comes from ResolveCameraStartPosition at the new playhead. A
                // non-positive actor means no anchor was found, and the camera is left alone.
                Vector3 host = ResolveCameraStartPosition(PlayheadMs, out hostActor, out hostMs, out hostKind);
                if (hostActor <= 0) return; // 没有可用锚点
                ReplayView.FreeCamPose pose;
                if (!ReplayView.TryCaptureFreeCamPose(out pose) || !pose.Valid) return;
                Vector3 offset = pose.Position - host;
                float dist = offset.magnitude;
                // The 0.01 tolerance keeps a camera already sitting on the radius from being moved
                // again.
                if (dist <= FreeCamHostClampRadius + 0.01f) return; // 已够近
                Vector3 dir = dist > 0.0001f ? offset / dist : Vector3.forward;
                // The direction is kept and only the distance is shortened. With radius R, a
                // camera 80 m out along +z ends at R along +z.
                pose.Position = host + dir * FreeCamHostClampRadius;
                ReplayView.RestoreFreeCamPose(pose);
                // The log and feed notice fire only once per engine, because nothing here resets
                // the flag.
                if (!_freeCamClampLogged)
                {
                    _freeCamClampLogged = true;
                    Plugin.Log?.LogInfo($"[自由视角] 时间轴跳转后机位距 host {dist:F1}m, 已拉回到 {FreeCamHostClampRadius:F0}m 内 (host {hostMs/1000f:F1}s, {hostKind})。");
                    ReplayCameraController.PushFeed($"[时间轴] 自由视角已拉回 host {FreeCamHostClampRadius:F0}m 内");
                }
            }
            catch (Exception ex) { Plugin.Log?.LogWarning($"跳转后拉回自由视角失败: {ex.Message}"); }
        }

        /// <summary>
        /// The common landing step. It clears the ended state, so playback can resume after a seek
        /// from the end.
        /// </summary>
        private void FinishSeek(float before, float target, string note)
        {
            PlayheadMs = target;
            Ended = false;
            _endToastShown = false;
            // The cursors are rebuilt from the truncated playhead, e.g. 12345.8 ms searches at
            // 12345.
            int ms = (int)PlayheadMs;
            _lastEventIndex = LowerBoundEvent(ms);
            _lastRpcIndex = LowerBoundRpc(ms);
            _lastSyncIndex = LowerBoundSync(ms);
            _lastNetEventIndex = LowerBoundNetEvent(ms);
            // Only jumps of at least 1 s are logged, so small seeks stay out of the log.
            if (Mathf.Abs(PlayheadMs - before) >= 1000f)
                Plugin.Log?.LogInfo($"回放跳转: {before / 1000f:F1}s -> {PlayheadMs / 1000f:F1}s (事件下标={_lastEventIndex}, RPC下标={_lastRpcIndex}/{Data.Rpcs.Count}, 同步下标={_lastSyncIndex}/{Data.Syncs.Count}, 网络事件下标={_lastNetEventIndex}/{Data.NetEvents.Count}){(string.IsNullOrEmpty(note) ? "" : " · " + note)}");
            // Every avatar's trail history is wiped before RebuildTrails regenerates trails for
            // the new time.
            foreach (var av in _avatars)
            {
                av.TrailPoints.Clear();
                av.TrailPointTimes.Clear();
                if (av.Trail != null) av.Trail.positionCount = 0;
                av.LastTrailMs = -1000;
            }
            StopAllVoice();
            ClearPingMarkers();
            RebuildTrails();
        }

        /// <summary>
        /// The seek UI fields are static, so this reset affects what every instance displays.
        /// </summary>
        private static void ResetSeekUi()
        {
            _seekUiInProgress = false;
            _seekUiProgress = 0f;
            _seekUiDoneUntil = 0f;
            _seekUiStatus = "";
        }

        /// <summary>
        /// The bar restarts at 0, and any earlier "done" window is cancelled.
        /// </summary>
        private static void SetSeekUiJumping(float targetMs)
        {
            _seekUiInProgress = true;
            _seekUiProgress = 0f;
            _seekUiDoneUntil = 0f;
            _seekUiStatus = $"正在跳转到 {FormatSeekTime(targetMs)}…";
        }

        private static void AdvanceSeekUiProgress(float progress01, string status)
        {
            _seekUiInProgress = true;
            // Progress never goes backward and stays within 0..1: at 0.6, a report of 0.4 keeps
            // 0.6 and a report of 1.3 gives 1.
            _seekUiProgress = Mathf.Clamp01(Mathf.Max(_seekUiProgress, progress01));
            if (!string.IsNullOrEmpty(status)) _seekUiStatus = status;
        }

        private static void SetSeekUiComplete(bool paused)
        {
            _seekUiInProgress = false;
            _seekUiProgress = 1f;
            // The "done" message lasts SeekDoneWindowSeconds of unscaled time, so it shows for the
            // same time whatever Time.timeScale is.
            _seekUiDoneUntil = Time.unscaledTime + SeekDoneWindowSeconds;
            _seekUiStatus = paused ? "跳转完成，已暂停" : "跳转完成";
        }

        private static void SetSeekUiFailed(string reason)
        {
            _seekUiInProgress = false;
            _seekUiProgress = 0f;
            _seekUiDoneUntil = 0f;
            // An empty reason gives the bare failure text; otherwise the reason is appended.
            _seekUiStatus = string.IsNullOrEmpty(reason) ? "无法跳转" : "无法跳转：" + reason;
        }

        /// <summary>
        /// 每帧校正「手持物品」偏移。
        /// 调用 CharacterItems.GetItemHoldPos 让游戏自己算出应在的手持位置; 偏移超过阈值并持续一段时间后再 Move 物品归位。
        /// </summary>
        private void FixHeldItems()
        {
            // Runs over every avatar. A per-avatar timer must stay over the snap distance for
            // HoldSnapDelay seconds before the item is moved.
            for (int i = 0; i < _avatars.Count; i++)
            {
                ReplayAvatar av = _avatars[i];
                var ch = av.Character;
                if (ch == null || ch.data == null || ch.refs == null || ch.refs.items == null) continue;
                Item it = ch.data.currentItem;
                // Avatars with no held item have their timer reset, so the offset must build up
                // again from zero.
                if (it == null || it.rig == null || it.itemState != ItemState.Held)
                {
                    av.HeldOffsetTime = 0f;
                    continue;
                }
                try
                {
                    var items = ch.refs.items;
                    Vector3 want = items.GetItemHoldPos(it, false);
                    float gap = Vector3.Distance(want, it.transform.position);
                    // The worst gap seen is recorded even when the fuse setting is off.
                    if (gap > av.MaxHeldOffset) av.MaxHeldOffset = gap;
                    if (!RecordSettings.HeldFuse) { av.HeldOffsetTime = 0f; continue; }
                    // Any frame back within HoldSnapDistance restarts the timer, so only a
                    // continuous offset triggers a snap.
                    if (gap <= HoldSnapDistance) { av.HeldOffsetTime = 0f; continue; }
                    av.HeldOffsetTime += Time.unscaledDeltaTime;
                    if (av.HeldOffsetTime < HoldSnapDelay) continue;
                    av.HeldOffsetTime = 0f;
                    // After the move, velocities are zeroed so leftover physics motion does not
                    // carry the item away again.
                    it.Move(want, items.GetItemHoldRotation(it));
                    it.rig.linearVelocity = Vector3.zero;
                    it.rig.angularVelocity = Vector3.zero;
                    av.HoldSnaps++;
                }
                catch { }
            }
        }

        /// <summary>
        /// Each segment's window starts at its earliest SegmentChanged time, and segment 0 always
        /// starts at 0. Windows are sorted by start and each ends where the next begins. Example:
        /// segment 1 entered at 120000 in a 300000 ms replay gives [0,120000) and [120000,300000].
        /// </summary>
        private List<SeekRegionWindow> BuildSeekRegionWindows()
        {
            int durationMs = Mathf.Max(0, DurationMs);
            int[] starts = new int[MaxSeekSegmentIndex + 1];
            // -1 marks a segment that never appears, so it gets no window.
            for (int i = 0; i < starts.Length; i++) starts[i] = -1;
            starts[0] = 0;

            List<RecordEvent> events = Data != null ? Data.Events : null;
            if (events != null)
            {
                for (int i = 0; i < events.Count; i++)
                {
                    RecordEvent evt = events[i];
                    if (evt == null || evt.Type != RecordEventType.SegmentChanged) continue;
                    int segment = evt.Value;
                    if (segment < 0 || segment > MaxSeekSegmentIndex) continue;
                    int startMs = Mathf.Clamp(evt.TimeMs, 0, durationMs);
                    // If a segment is entered several times, its earliest entry wins.
                    if (starts[segment] < 0 || startMs < starts[segment]) starts[segment] = startMs;
                }
            }

            var windows = new List<SeekRegionWindow>();
            for (int seg = 0; seg < starts.Length; seg++)
            {
                if (starts[seg] < 0) continue;
                windows.Add(new SeekRegionWindow { Segment = seg, StartMs = starts[seg] });
            }
            // Sorting by time lets segments entered out of index order still form consecutive
            // windows.
            windows.Sort((a, b) => a.StartMs.CompareTo(b.StartMs));

            // Segments that share a start keep only one window, so no window has zero length.
            for (int i = windows.Count - 1; i > 0; i--)
            {
                if (windows[i].StartMs == windows[i - 1].StartMs) windows.RemoveAt(i);
            }

            for (int i = 0; i < windows.Count; i++)
            {
                SeekRegionWindow window = windows[i];
                window.EndMs = i + 1 < windows.Count ? windows[i + 1].StartMs : durationMs;
                windows[i] = window;
            }

            return windows;
        }

        /// <summary>
        /// Windows are half-open [start, end). A time equal to the final end, such as DurationMs,
        /// still maps to the last window through the fallback below; times before the first window
        /// return -1.
        /// </summary>
        private static int FindSeekRegionIndex(List<SeekRegionWindow> windows, float ms)
        {
            if (windows == null || windows.Count == 0) return -1;
            for (int i = 0; i < windows.Count; i++)
            {
                if (ms >= windows[i].StartMs && ms < windows[i].EndMs) return i;
            }
            int last = windows.Count - 1;
            return ms >= windows[last].StartMs ? last : -1;
        }

        // 按钮/提示用的「游戏单位秒」格式 (1000 ms = 1 s)
        private static string FormatSeekTime(float ms) => (ms / 1000f).ToString("F1") + "s";

        /// <summary>
        /// Checks in order: both times map to a window, they are in the same window, the window is
        /// at least two guards long, the target is a guard away from both window edges, and no
        /// non-beach campfire lies within the guard of the seek span. Example: window
        /// [120000,300000] with guard E gives the safe range [120000 + E, 300000 − E].
        /// </summary>
        private bool IsSeekTargetSafe(float targetMs, float fromMs, out string reason, out string windowText)
        {
            reason = "";
            windowText = "";
            try
            {
                List<SeekRegionWindow> windows = BuildSeekRegionWindows();
                int targetWindowIndex = FindSeekRegionIndex(windows, targetMs);
                int fromWindowIndex = FindSeekRegionIndex(windows, fromMs);
                if (targetWindowIndex < 0 || fromWindowIndex < 0)
                {
                    reason = "无法从事件流确定区域时间线";
                    return false;
                }

                SeekRegionWindow targetWindow = windows[targetWindowIndex];
                int safeLow = targetWindow.StartMs + SeekEdgeGuardMs;
                int safeHigh = targetWindow.EndMs - SeekEdgeGuardMs;
                // windowText is built before the checks, so every refusal message can show the
                // target window.
                windowText = safeHigh <= safeLow
                    ? $"区域 {targetWindow.Segment} [{FormatSeekTime(targetWindow.StartMs)}..{FormatSeekTime(targetWindow.EndMs)}] 没有 60s 安全中部"
                    : $"区域 {targetWindow.Segment} 安全窗 {FormatSeekTime(safeLow)}..{FormatSeekTime(safeHigh)}";

                if (fromWindowIndex != targetWindowIndex)
                {
                    reason = $"目标在区域 {targetWindow.Segment}, 起点在区域 {windows[fromWindowIndex].Segment}";
                    return false;
                }

                if (targetWindow.EndMs - targetWindow.StartMs < 2 * SeekEdgeGuardMs)
                {
                    reason = $"区域 {targetWindow.Segment} 总长不足 60s, 没有安全中部";
                    return false;
                }

                if (targetMs - targetWindow.StartMs < SeekEdgeGuardMs)
                {
                    reason = $"目标距区域 {targetWindow.Segment} 起点不足 30s";
                    return false;
                }
                if (targetWindow.EndMs - targetMs < SeekEdgeGuardMs)
                {
                    reason = $"目标距区域 {targetWindow.Segment} 终点不足 30s";
                    return false;
                }

                // 起点/目标前后 30s 内有非海滩篝火事件则拒绝。
                float low = Mathf.Min(fromMs, targetMs) - SeekCampfireGuardMs;
                float high = Mathf.Max(fromMs, targetMs) + SeekCampfireGuardMs;
                List<RecordEvent> events = Data != null ? Data.Events : null;
                if (events != null)
                {
                    for (int i = 0; i < events.Count; i++)
                    {
                        RecordEvent evt = events[i];
                        if (evt == null || (evt.Type != RecordEventType.CampfireLit && evt.Type != RecordEventType.CampfireExtinguished)) continue;
                        if (evt.TimeMs < low || evt.TimeMs > high) continue;
                        if (IsBeachCampfire(evt)) continue;
                        reason = $"{FormatSeekTime(evt.TimeMs)} 有篝火事件(前后 30s 禁用)";
                        return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                reason = "安全检查异常: " + ex.Message;
                // An exception returns true, so the seek goes ahead; SeekInternal only shows the
                // reason text on a false result.
                return true;
            }
        }

        private void RestartAt(float targetMs, bool pauseAfter = false)
        {
            // The recording is held in a local so the same data is handed to StartFromMenu after
            // CleanupAll.
            var data = Data;
            if (data == null) return;
            Plugin.Log?.LogInfo(
                $"回放回退: {PlayheadMs / 1000f:F1}s -> {targetMs / 1000f:F1}s —— 世界状态无法倒放, 改为重新加载关卡并静默快进到目标时刻。");
            // 若本次重开跨过篝火, 快进结束、新场景开始播放后把机位拉回 host 附近。
            string campfireReason;
            // Computed before cleanup, while PlayheadMs still holds the pre-reload position.
            _pendingFreeCamClampAfterCatchUp = TimelineSeekCrossesCampfire(targetMs, out campfireReason);
            if (_pendingFreeCamClampAfterCatchUp)
                Plugin.Log?.LogInfo($"[自由视角] 重开区间经过篝火(" + campfireReason + "), 快进结束后把 freecam 夹到 host 30m 内(其余情况保留原机位)。");
            ClearStateMismatch();
            SetSeekUiJumping(targetMs);
            // 重开前抓取 freecam 机位, 快进结束后恢复。
            try
            {
                // Only the free camera's pose is saved; other camera modes start from their
                // defaults in the new scene.
                if (ReplayCameraController.Mode == ReplayCameraController.ViewMode.FreeCam)
                {
                    ReplayView.FreeCamPose pose;
                    if (ReplayView.TryCaptureFreeCamPose(out pose))
                    {
                        _pendingRestoreFreeCamPose = pose;
                        _hasPendingRestoreFreeCamPose = true;
                        Plugin.Log?.LogInfo($"[自由视角] 重开前已保存机位: pos={pose.Position}, fov={pose.FieldOfView:F1}; 快进结束后恢复。");
                    }
                    else
                    {
                        Plugin.Log?.LogWarning("[自由视角] 重开前抓取机位失败, 新场景会回到默认机位。");
                    }
                }
            }
            catch (Exception ex) { Plugin.Log?.LogWarning("[自由视角] 保存机位失败: " + ex.Message); }
            // Playback resumes after the fast-forward only if it was playing and pauseAfter is
            // false.
            _restorePlaying = !pauseAfter && Playing;
            _restorePlayState = true;
            Playing = false;
            Ended = false;
            _endToastShown = false;
            _restartInProgress = true;
            PeakRecorder.ReplayActive = true;
            CleanupAll(true);
            // Set again after CleanupAll, so the flag is true when StartFromMenu runs, whatever
            // cleanup left it as.
            PeakRecorder.ReplayActive = true;
            StartFromMenu(data, targetMs);
        }

        /// <summary>快进结束后, 恢复 RestartAt 重开前保存的 freecam 机位。</summary>
        private void TryRestorePendingFreeCamPose()
        {
            // The flag is cleared before restoring, so a saved pose is applied at most once, even
            // if the restore throws.
            if (!_hasPendingRestoreFreeCamPose) return;
            _hasPendingRestoreFreeCamPose = false;
            ReplayView.FreeCamPose pose = _pendingRestoreFreeCamPose;
            _pendingRestoreFreeCamPose = default(ReplayView.FreeCamPose);
            try
            {
                ReplayView.RestoreFreeCamPose(pose);
                Plugin.Log?.LogInfo($"[自由视角] 已恢复重开前的机位: pos={pose.Position}, fov={pose.FieldOfView:F1}。");
            }
            catch (Exception ex) { Plugin.Log?.LogWarning("[自由视角] 恢复机位失败: " + ex.Message); }
        }

        /// <summary>向前大跳: 不重载场景, 从当前网络事件下标继续静默投递直到目标时刻。</summary>
        private void BeginForwardCatchUp(float target, bool pauseAfter)
        {
            // Resets every catch-up counter and timer. The timeout comes from CatchUpTimeoutFor
            // the target time.
            _catchUpTargetMs = target;
            _catchUpStartedAt = Time.unscaledTime;
            _catchUpTimedOut = false;
            _catchUpTimeoutSeconds = CatchUpTimeoutFor((int)target);
            _catchUpCooldownFrames = 0;
            _catchUpFrames = 0;
            _catchUpInjected = _catchUpDeferred = _catchUpFailed = _catchUpSkipped = 0;
            _pauseAfterCatchUp = pauseAfter;
            _catchUpClampFreeCam = false;
            // While this is set, SeekTimeline rejects further drags.
            _catchingUp = true;
            _catchUpRetryEnabled = true;
            NetReplay.BeginCatchUpSession();
            SetSeekUiJumping(target);
            Plugin.Log?.LogInfo($"[大跳转] 向前跳转 {PlayheadMs / 1000f:F1}s -> {target / 1000f:F1}s: 从事件下标 {_lastNetEventIndex} 继续静默投递, 补上被跳过的 RPC/物品/领队/宝石状态(不重载场景)。");
        }

        /// <summary>返回 true = 这条记录本帧应当跳过(不投递、不进观察流)。只跳过「高频纯观察状态」。</summary>
        private bool ShouldSkipObservation(NetEventRecord record)
        {
            // Counts every update per view ID. A record is skipped only when every view in it
            // falls outside both the first ObservationKeepFirst updates and every
            // ViewSamplingEvery-th count; records with no view IDs are never skipped.
            if (record == null) return false;
            if (!ViewSamplingActive) return false;
            int[] viewIds = GetObservationViewIds(record);
            if (viewIds == null || viewIds.Length == 0) return false;
            bool skipAll = true;
            for (int i = 0; i < viewIds.Length; i++)
            {
                int vid = viewIds[i];
                int n;
                _viewUpdateCount.TryGetValue(vid, out n);
                n++; _viewUpdateCount[vid] = n;
                // With ViewSamplingEvery 3, once past the kept prefix, counts 12 and 15 are
                // delivered while 13 and 14 are skipped.
                if (n <= ObservationKeepFirst || n % ViewSamplingEvery == 0) skipAll = false;
            }
            return skipAll;
        }

        private void InitViewSampling(RecordData data)
        {
            _viewUpdateCount.Clear();
            // The sampling interval is never below 2, so sampling always drops some updates when
            // active.
            ViewSamplingEvery = Mathf.Max(2, RecordSettings.ViewSamplingEvery);
            string mode = RecordSettings.ViewSamplingMode ?? "auto";
            int players = 0;
            try
            {
                if (data != null && data.Tracks != null) players = data.Tracks.Count;
                // The track count is used first; the live room's player count is only a fallback
                // when the recording has no tracks.
                if (players == 0 && PhotonNetwork.CurrentRoom != null) players = PhotonNetwork.CurrentRoom.PlayerCount;
            }
            catch { }
            // Only "on" and "off" force a setting. Any other mode, including the "auto" default,
            // enables sampling for 4 or more players.
            if (mode == "on") ViewSamplingActive = true;
            else if (mode == "off") ViewSamplingActive = false;
            else ViewSamplingActive = players >= 4;
            Plugin.Log?.LogInfo($"[观察流抽样] {(ViewSamplingActive ? $"启用（每 {ViewSamplingEvery} 次保留 1 次，每个 view 前 {ObservationKeepFirst} 次必投）" : "关闭 → 全量推流")}(模式={mode}, 玩家 {players} 人)。");
        }

        private static int[] GetObservationViewIds(NetEventRecord record)
        {
            try
            {
                // Deserialization or cast failures return null, which makes the record count as
                // non-observation and always delivered.
                object payload = PunCodec.Deserialize(record.Content);
                object[] arr = payload as object[];
                // The update list is either the payload array itself or the value under key 245 of
                // a Hashtable, looked up as a byte key or an int key.
                if (arr == null && payload is Hashtable h && (h.TryGetValue((byte)245, out object f) || h.TryGetValue(245, out f)))
                    arr = f as object[];
                // The first two items are not updates, so a payload with two or fewer items has no
                // view IDs.
                if (arr == null || arr.Length <= 2) return null;
                int[] ids = new int[arr.Length - 2];
                int m = 0;
                for (int i = 2; i < arr.Length; i++)
                {
                    object u = arr[i];
                    if (!(u is object[] it) || it.Length == 0) continue;
                    if (it[0] is int viewId) ids[m++] = viewId; // 首项为 viewID (int)
                }
                if (m == 0) return null;
                // The array is trimmed to the entries that actually held an int view ID.
                if (m != ids.Length) Array.Resize(ref ids, m);
                return ids;
            }
            catch { return null; }
        }
    }
}
