using Photon.Pun;
using System.Collections.Generic;
using UnityEngine;
using Zorro.Core;

namespace PeakRecord;

/// <summary>
/// 演员时间线引擎：事件流优先 ＋ 轨迹插值。
/// 每帧按播放时刻先把这一刻之前的网络事件重放进来；
/// 角色世界位置默认使用自研轨迹插值，启用原生同步时交给游戏的 CharacterSync。
/// </summary>
public sealed partial class ReplayEngine : MonoBehaviour
{
    /// <summary>PUN 事件码: RPC。</summary>
    private const byte PunEventRpc = 200;
    /// <summary>PUN 事件码: 观察流序列化。</summary>
    private const byte PunEventSendSerialize = 201;
    /// <summary>PUN 事件码: 实例化。</summary>
    private const byte PunEventInstantiation = 202;
    /// <summary>PUN 事件码: 可靠观察流序列化。</summary>
    private const byte PunEventSendSerializeReliable = 206;

    // ====================== 网络事件流回放 ======================

    private void EnforceRecordedSegment()
    {
        // Throttled on unscaled time so it keeps running while timeScale is 0. It normally checks
        // every 0.5 s and waits 2 s after a jump or a failure.
        float now = Time.unscaledTime;
        if (now < _nextSegmentEnforceAt) return;
        _nextSegmentEnforceAt = now + 0.5f;

        try
        {
            if (!Active || Data == null || Data.Tracks == null) return;

            // 1) 解析录制中的本地角色(首个 Track、优先 IsLocalOwner)当前时刻的地图段。
            ActorTrack localTrack = null;
            // Picks the first track with samples, but any IsLocalOwner track replaces it and ends
            // the search.
            for (int i = 0; i < Data.Tracks.Count; i++)
            {
                var t = Data.Tracks[i];
                if (t == null || t.Samples == null || t.Samples.Count == 0) continue;
                if (localTrack == null) localTrack = t;
                if (t.IsLocalOwner) { localTrack = t; break; }
            }
            if (localTrack == null) return;

            var samples = localTrack.Samples;
            // Finds the last sample at or before the playhead. If the playhead is before the first
            // sample, idx stays 0 and the first sample's segment is used.
            int lo = 0, hi = samples.Count - 1, idx = 0;
            while (lo <= hi)
            {
                int mid = (lo + hi) / 2;
                if (samples[mid].TimeMs <= (int)PlayheadMs) { idx = mid; lo = mid + 1; }
                else { hi = mid - 1; }
            }
            byte recSeg = samples[idx].Segment;
            if (recSeg > 6) return; // 校验: 段值须在 0..6, 否则不动。

            // 2) 读取地图实例与地图段数量。
            MapHandler mh = Singleton<MapHandler>.Instance;
            if (mh == null || mh.segments == null) return;
            // Recorded segment values 5 and 6 map one index down, so 5 goes to index 4 and 6 to
            // index 5. Values 0 to 4 map to the same index.
            int targetIdx = recSeg >= 5 ? (int)recSeg - 1 : (int)recSeg;
            if (targetIdx < 0) return;
            // Value 6 is exempt from the terrain-array bounds check and goes on to
            // JumpToSegmentLogic.
            if (recSeg != 6 && targetIdx >= mh.segments.Length) return; // 段值超出地形数组 → 安全跳过。
            if (mh.currentSegment == targetIdx) return; // 已对齐 → 不动, 正常播放时基本零操作。
            // _lastMapSegment starts at int.MinValue, so the first check after a replay starts may
            // jump at once.
            bool firstSegmentObservation = _lastMapSegment == int.MinValue;
            // A segment change that this method did not cause is taken as a switch delivered by
            // the event stream. It only resets the 1.5 s quiet period, which avoids a second,
            // competing switch.
            if (mh.currentSegment != _lastMapSegment)
            {
                _lastMapSegment = mh.currentSegment;
                _lastMapSegmentChangedAt = now;
                // 记录事件流已经带来一次原版段切换时, 不再与它并发切换地形。
                if (!firstSegmentObservation) return;
            }
            // The game's segment must have stayed unchanged for 1.5 s before a recorded segment is
            // forced.
            if (!firstSegmentObservation && now - _lastMapSegmentChangedAt < 1.5f) return;

            // 非虚无段: 关闭虚渊。
            if (recSeg != 6)
            {
                // Any failure while switching off the void biome is ignored so that the segment
                // jump still runs.
                try { if (Peak.VoidBiome.VoidBiomeActive && Peak.VoidBiome.instance != null) Peak.VoidBiome.instance.isActive = false; } catch { }
            }
            Plugin.Log?.LogInfo($"[地图段] 回放同步: 录制段={(Segment)recSeg}(索引 {targetIdx}), 当前索引={mh.currentSegment}; 激活目标段地形。");
            // The jump is passed an empty set and two false flags. Their meaning sits in
            // MapHandler.
            MapHandler.JumpToSegmentLogic((Segment)recSeg, new HashSet<int>(), false, false);
            _nextSegmentEnforceAt = now + 2.0f; // 成功设置后再等 2s
        }
        catch (System.Exception ex)
        {
            // A failure also pushes the next attempt out by 2 s, so a broken state does not log
            // every half second.
            _nextSegmentEnforceAt = now + 2.0f;
            Plugin.Log?.LogWarning("回放地图段同步失败: " + ex.Message);
        }
    }

    /// <summary>
    /// 静默快进: 只推进游戏逻辑, 不做渲染。
    /// 按时间切片投递事件, 追到目标后再等若干帧让新建角色完成初始化。
    /// </summary>
    private void CatchUpTick()
    {
        // Captured before any work, so the seek UI is completed on the same frame that catch-up
        // ends.
        bool seekUi = _seekUiInProgress;
        KeepLocalStandInParked();

        // With the event stream off or NetReplay not ready, there is nothing to deliver. Catch-up
        // finishes at once and runs the same wrap-up steps as the normal end below.
        if (!UseEventStream || !NetReplay.Ready)
        {
            _catchingUp = false;
            if (_catchUpRetryEnabled) { NetReplay.EndCatchUpSession(); _catchUpRetryEnabled = false; }
            TryRestorePendingFreeCamPose();
            if (_pauseAfterCatchUp)
            {
                _pauseAfterCatchUp = false;
                Playing = false;
                ApplyPauseState();
            }
            if (seekUi)
            {
                SetSeekUiComplete(!Playing);
                if (_catchUpClampFreeCam) ClampFreeCamToHostAtPlayhead();
            }
            return;
        }

        // Idempotent, so calling it every catch-up frame only hides renderers on the first call.
        HideAvatarsForCatchUp();

        int target = (int)_catchUpTargetMs;

        // 超时逃生阀: 超时后放弃剩余事件, 直接完成跳转。
        double hardElapsed = UnityEngine.Time.unscaledTime - _catchUpStartedAt;
        // The timeout runs only once per catch-up. It moves the cursor past every event at or
        // before the target, skipping them. State already delivered stays in the world.
        bool timedOut = hardElapsed >= _catchUpTimeoutSeconds;
        if (timedOut && !_catchUpTimedOut)
        {
            _catchUpTimedOut = true;
            int jumpTo = LowerBoundNetEvent(target);
            int skippedN = Mathf.Max(0, jumpTo - _lastNetEventIndex);
            _lastNetEventIndex = jumpTo;
            Plugin.Log?.LogWarning($"[大跳转] 快进超时({hardElapsed:F1}s >= {_catchUpTimeoutSeconds:F0}s, 抽样={(ViewSamplingActive ? "开" : "关/全量")}): 放弃目标 {target / 1000f:F1}s 之前剩余的 {skippedN} 条事件, 直接完成跳转(不回滚已投递的世界状态)。");
        }

        // 投递后的冷却帧: 期间不投递新事件。
        if (!timedOut && _catchUpCooldownFrames > 0)
        {
            // Skipped frames still run the cursor sync and completion checks below, so cooldown
            // only delays delivery.
            _catchUpCooldownFrames--;
        }
        else if (!timedOut)
        {
        // guard limits how many records this frame handles, counting both delivered and skipped
        // ones.
        int guard = CatchUpEventsPerFrame;
        long addStart = System.Diagnostics.Stopwatch.GetTimestamp();
        bool deliveredRandom = false;
        // 先快速跳过目标尾段之前、判定为应跳过的观察流事件。
        int skipScan = _lastNetEventIndex;
        // Fast pre-pass: skips a run of observation-stream events that are older than the tail
        // window and that ShouldSkipObservation rejects, without injecting them. It stops at the
        // first event that fails any of these tests.
        while (skipScan < Data.NetEvents.Count)
        {
            var skipRec = Data.NetEvents[skipScan];
            bool observation = skipRec.Code == PunEventSendSerialize || skipRec.Code == PunEventSendSerializeReliable;
            if (skipRec.TimeMs > target || !observation || skipRec.TimeMs >= target - CatchUpSyncTailMs || !ShouldSkipObservation(skipRec)) break;
            _catchUpSkipped++;
            skipScan++;
            // The clock is read only every 4096 scanned records, which keeps the scan cheap. It
            // still yields once the slice time is spent.
            if ((skipScan & 4095) == 0 && Ms(addStart, System.Diagnostics.Stopwatch.GetTimestamp()) > CatchUpSliceMs) break;
        }
        _lastNetEventIndex = skipScan;
        while (_lastNetEventIndex < Data.NetEvents.Count && Data.NetEvents[_lastNetEventIndex].TimeMs <= target && guard > 0)
        {
            var rec = Data.NetEvents[_lastNetEventIndex];
            bool observation = rec.Code == PunEventSendSerialize || rec.Code == PunEventSendSerializeReliable;
            // Observation events inside the final CatchUpSyncTailMs before the target are always
            // delivered, so the end state comes from the latest sync data.
            bool badObservation = observation
                && rec.TimeMs < target - CatchUpSyncTailMs && ShouldSkipObservation(rec);
            // 尾段之前的 Tornado 同步 RPC 不投递。
            bool tornadoSync = rec.Code == PunEventRpc
                && rec.TimeMs < target - CatchUpSyncTailMs
                && ContentContainsAscii(rec.Content, "RPCA_SyncTornado");
            // Skipped records use up guard like delivered ones, so a long run of skips cannot
            // stall the frame.
            if (badObservation || tornadoSync)
            {
                _catchUpSkipped++;
                _lastNetEventIndex++;
                guard--;
                continue;
            }
            switch (NetReplay.InjectEvent(rec))
            {
                // Injected and Deferred both count as delivery for the cooldown decision. Skipped
                // and failed outcomes do not.
                case NetReplay.InjectOutcome.Injected: _catchUpInjected++; deliveredRandom = true; break;
                case NetReplay.InjectOutcome.Deferred: _catchUpDeferred++; deliveredRandom = true; break;
                case NetReplay.InjectOutcome.Skipped: _catchUpSkipped++; break;
                default: _catchUpFailed++; break;
            }
            _lastNetEventIndex++;
            guard--;
            // 每 16 条检查一次高分辨率计时, 超出时间切片即让出本帧。
            if ((guard & 15) == 0 && Ms(addStart, System.Diagnostics.Stopwatch.GetTimestamp()) > CatchUpSliceMs) break;
        }
        // 本帧有投递且目标前仍有待投事件 ⇒ 开冷却。
        bool moreDue = _lastNetEventIndex < Data.NetEvents.Count && Data.NetEvents[_lastNetEventIndex].TimeMs <= target;
        // Two cooldown frames follow any frame that delivered something while events at or before
        // the target remain.
        if (deliveredRandom && moreDue) _catchUpCooldownFrames = 2;
        }
        // Up to 512 retry-queue entries are processed every catch-up frame, including cooldown and
        // timed-out frames.
        if (_catchUpRetryEnabled) NetReplay.PumpRetryQueue(512);
        // The playhead jumps straight to the target while events are still being delivered.
        // Progress is shown from the event cursor instead.
        PlayheadMs = target;
        // 同步其余游标, 否则落后的游标会重放已越过的事件。
        _lastEventIndex = LowerBoundEvent(target);
        _lastRpcIndex = LowerBoundRpc(target);
        _lastSyncIndex = LowerBoundSync(target);

        // True once no event at or before the target is left, or after the timeout has moved the
        // cursor.
        bool targetReached = _lastNetEventIndex >= Data.NetEvents.Count || Data.NetEvents[_lastNetEventIndex].TimeMs > target;

        // 进度取事件流游标, 反映真实工作量。
        if (seekUi && Data.NetEvents.Count > 0)
            AdvanceSeekUiProgress(
                Mathf.Clamp01((float)_lastNetEventIndex / Data.NetEvents.Count),
                "正在快进重建世界… " + FormatSeekTime(target));


        // _catchUpFrames only counts frames after the target has been reached.
        if (!targetReached) return;

        _catchUpFrames++;
        // 等新建角色初始化; 超时时不再等待。
        if (!_catchUpTimedOut && _catchUpFrames < CatchUpSettleFrames) return;
        // 有待重试事件时再多等几帧。
        int pending = _catchUpRetryEnabled ? NetReplay.RetryPendingCount : 0;
        // After settling, it waits up to CatchUpRetryWaitFrames for retries to drain, unless the
        // catch-up timed out.
        if (!_catchUpTimedOut && pending > 0 && _catchUpFrames < CatchUpRetryWaitFrames) return;

        _catchingUp = false;
        ShowAvatarsAfterCatchUp();
        TryRestorePendingFreeCamPose();
        bool stayPausedHere = false;
        if (_pauseAfterCatchUp)
        {
            _pauseAfterCatchUp = false;
            Playing = false;
            ApplyPauseState();
            stayPausedHere = true;
        }
        if (seekUi)
        {
            SetSeekUiComplete(!Playing);
            if (_catchUpClampFreeCam) ClampFreeCamToHostAtPlayhead();
        }

        // The session summary is taken before the log line, which then reads the retry counters.
        string retrySummary = _catchUpRetryEnabled ? NetReplay.EndCatchUpSession() : "";
        _catchUpRetryEnabled = false;
        float elapsed = UnityEngine.Time.unscaledTime - _catchUpStartedAt;
        // The log uses the counters gathered this run. Retried and missing-view counts come from
        // NetReplay.
        Plugin.Log?.LogInfo($"[大跳转] 目标={target / 1000f:F1}s 已处理事件={_lastNetEventIndex}/{Data.NetEvents.Count} 注入成功={_catchUpInjected} 延迟入队={_catchUpDeferred} 延迟重试成功={NetReplay.CatchUpRetried} 失败={_catchUpFailed} 跳过={_catchUpSkipped} 最终缺失view={NetReplay.CatchUpMissingViews} 耗时={elapsed:F1}s{(_catchUpTimedOut ? " 超时=是" : "")}{(string.IsNullOrEmpty(retrySummary) ? "" : " | " + retrySummary)}");
        Plugin.Log?.LogInfo($"回放静默快进完成: 事件下标 {_lastNetEventIndex}/{Data.NetEvents.Count}, 已到 {target / 1000f:F1}s, {(stayPausedHere ? "按跳转规则暂停" : "恢复播放")}。");
    }

    /// <summary>静默快进进行中: 隐藏所有替身角色的可见渲染。</summary>
    private void HideAvatarsForCatchUp()
    {
        // _catchUpHidden guards against hiding twice, so the list only holds renderers from the
        // first call.
        if (_catchUpHidden) return;
        _catchUpHidden = true;
        try
        {
            _catchUpHiddenRenderers.Clear();
            for (int i = 0; i < _avatars.Count; i++)
            {
                Character ch = _avatars[i].Character;
                if (ch == null) continue;
                var rs = ch.GetComponentsInChildren<Renderer>(true);
                for (int j = 0; j < rs.Length; j++)
                {
                    // Renderers that were already forced off are not recorded. They therefore stay
                    // hidden after ShowAvatarsAfterCatchUp.
                    if (rs[j] != null && !rs[j].forceRenderingOff) { rs[j].forceRenderingOff = true; _catchUpHiddenRenderers.Add(rs[j]); }
                }
            }
        }
        catch (System.Exception ex) { Plugin.Log?.LogWarning("静默快进隐藏替身失败: " + ex.Message); }
    }

    /// <summary>静默快进结束: 只恢复本轮由 HideAvatarsForCatchUp 改过的渲染器。</summary>
    private void ShowAvatarsAfterCatchUp()
    {
        // Does nothing unless HideAvatarsForCatchUp ran, so calling it twice is harmless.
        if (!_catchUpHidden) return;
        _catchUpHidden = false;
        try
        {
            for (int i = 0; i < _catchUpHiddenRenderers.Count; i++)
                if (_catchUpHiddenRenderers[i] != null) _catchUpHiddenRenderers[i].forceRenderingOff = false;
            _catchUpHiddenRenderers.Clear();
        }
        catch (System.Exception ex) { Plugin.Log?.LogWarning("恢复替身渲染失败: " + ex.Message); }
    }

    /// <summary>
    /// 录制端会把同一条 RPC 记下两次(出站副本与执行副本)。
    /// 以执行副本为准: 时间相近的出站副本(Origin 为 0)标为 Skip, 原始记录保留。
    /// </summary>
    private int CollapseRaisedDuplicates(List<NetEventRecord> list)
    {
        int collapsed = 0;
        try
        {
            // First pass: maps each execution copy's key (an RPC with non-zero Origin) to every
            // time at which that key was executed.
            var raised = new Dictionary<string, List<int>>();
            for (int i = 0; i < list.Count; i++)
            {
                var r = list[i];
                if (r.Skip || r.Code != PunEventRpc || r.Origin == 0) continue;
                string key = RaisedKey(r);
                if (!raised.TryGetValue(key, out var times)) { times = new List<int>(2); raised[key] = times; }
                times.Add(r.TimeMs);
            }
            if (raised.Count == 0) return 0;

            // Second pass: marks an outbound copy (Origin 0) as Skip if an execution copy with the
            // same key lies within 3000 ms. Execution times are not used up, so one execution copy
            // can match several outbound copies.
            for (int j = 0; j < list.Count; j++)
            {
                var r = list[j];
                if (r.Skip || r.Code != PunEventRpc || r.Origin != 0) continue;
                if (!raised.TryGetValue(RaisedKey(r), out var execTimes)) continue;
                for (int k = 0; k < execTimes.Count; k++)
                {
                    // Example: an execution at 10000 ms matches outbound copies from 7000 to 13000
                    // ms.
                    if (Mathf.Abs(execTimes[k] - r.TimeMs) > 3000) continue;
                    r.Skip = true; // 保留内容供核对。
                    collapsed++;
                    break;
                }
            }
        }
        catch (System.Exception ex)
        {
            Plugin.Log?.LogWarning("事件流去重失败(保留原样): " + ex.Message);
            // On failure it reports 0. Any Skip marks already set in the second pass stay in
            // place.
            return 0;
        }
        return collapsed;
    }

    /// <summary>去重指纹: 发送者 ＋ 参数长度 ＋ 参数 FNV-1a 风格哈希。</summary>
    private static string RaisedKey(NetEventRecord record)
    {
        byte[] c = record.Content;
        // A null payload keys on sender alone, so all null-payload RPCs from one sender match each
        // other.
        if (c == null) return record.Sender + "|-";
        ulong h = 1469598103934665603UL;
        // Hashes every payload byte by XOR, then a fixed multiply. Same sender plus identical
        // bytes always give the same key, whatever the time.
        for (int i = 0; i < c.Length; i++) { h ^= c[i]; h *= 1099511628211UL; }
        return record.Sender + "|" + c.Length + "|" + h.ToString("X16");
    }

    /// <summary>拿到回放数据时调用, 预处理网络事件流:
    /// 统计观察流条数; 跳过无 prefab 与玩家角色的生成记录; 排序并折叠重复副本。</summary>
    private void PrepareNetEvents(RecordData data)
    {
        // 回放前体检语音时间线, 必要时修复后再打印一次。
        Plugin.Log?.LogInfo("[语音体检] " + TimelineRepair.DescribeVoice(data));
        // Repair runs before the event list is processed. The voice description is printed again
        // only when Repair returns text.
        if (!string.IsNullOrEmpty(TimelineRepair.Repair(data))) Plugin.Log?.LogInfo("[语音体检] 修复后: " + TimelineRepair.DescribeVoice(data));
        try
        {
            var list = data.NetEvents;
            _syncEventCount = 0;
            _skippedNetEvents = 0;

            int skippedBadPrefab = 0;       // 生成事件没带 prefab
            int skippedPlayerCharacter = 0; // 玩家角色 prefab
            int keptNonPlayerCharacter = 0; // 非玩家角色(领队等), 参与投递
            for (int i = 0; i < list.Count; i++)
            {
                var rec = list[i];
                // Every record's Skip is reset first, so running this again on the same data
                // starts from a clean state.
                rec.Skip = false;
                // Observation-stream records are only counted. That count later picks the
                // character driving mode shown in the summary log.
                if (rec.Code == PunEventSendSerialize || rec.Code == PunEventSendSerializeReliable)
                {
                    _syncEventCount++;
                    continue;
                }
                if (rec.Code != PunEventInstantiation || rec.Content == null) continue;
                // Only instantiation records with a payload are decoded to read the prefab name.
                string prefab = NetEventCode.GetInstantiatePrefabName(PunCodec.Deserialize(rec.Content));
                if (string.IsNullOrEmpty(prefab))
                {
                    // 没有 prefab 字段的生成事件(如 PUN 房间对象清理请求)不投递; 聚合计数, 避免日志一行一条。
                    rec.Skip = true;
                    _skippedNetEvents++;
                    skippedBadPrefab++;
                }
                else if (IsPlayerCharacterPrefab(prefab))
                {
                    // 不把玩家角色生成投递给游戏, 回放使用本地替身。
                    rec.Skip = true;
                    _skippedNetEvents++;
                    skippedPlayerCharacter++;
                }
                else if (IsNonPlayerCharacterPrefab(prefab)) keptNonPlayerCharacter++;
            }

            // One summary line replaces a warning per record.
            if (skippedBadPrefab > 0) Plugin.Log?.LogInfo($"回放: 跳过 {skippedBadPrefab} 条无 prefab 的生成事件(PUN 房间对象清理请求/预制体解析失败), 已汇总。");
            // The Scoutmaster check runs only when no non-player-character spawn was found.
            if (keptNonPlayerCharacter > 0)
                Plugin.Log?.LogInfo($"回放: 记录中有 {keptNonPlayerCharacter} 条领队/非玩家角色(Character_Scoutmaster 等)的生成事件, 已全部放行(不再按玩家 Character 跳过)。");
            else if (HasScoutmasterMention(data))
                Plugin.Log?.LogWarning("记录中没有领队生成事件(事件流里找不到 Character_Scoutmaster 的 202), 领队相关 RPC 无法凭空生成领队; 回放会如实缺失该状态。");

            LogGemDiagnostics(data);

            // 事件流必须按时间单调播放: 乱序时做稳定排序, 同一时刻保持录制顺序。
            if (list.Count > 1)
            {
                bool sorted = true;
                // Sorting happens only when some record is earlier than the one before it. An
                // already ordered list is left as is.
                for (int i = 1; i < list.Count; i++) { if (list[i].TimeMs < list[i - 1].TimeMs) { sorted = false; break; } }
                if (!sorted)
                {
                    var original = new List<NetEventRecord>(list);
                    var order = new List<int>(original.Count);
                    for (int i = 0; i < original.Count; i++) order.Add(i);
                    // List.Sort is not stable, so original indices break ties. Example: two
                    // records at 500 ms from positions 7 and 3 end up in order 3, 7.
                    order.Sort((left, right) =>
                    {
                        int byTime = original[left].TimeMs.CompareTo(original[right].TimeMs);
                        return byTime != 0 ? byTime : left.CompareTo(right); // 同时刻保持录制顺序。
                    });
                    var sortedList = new List<NetEventRecord>(original.Count);
                    for (int i = 0; i < order.Count; i++) sortedList.Add(original[order[i]]);
                    // The same list object is refilled so that Data.NetEvents keeps its reference.
                    list.Clear();
                    list.AddRange(sortedList);
                    Plugin.Log?.LogInfo($"回放: 网络事件流已按时间稳定排序({list.Count} 条, 同毫秒事件保持录制顺序)。");
                }
            }

            // 出站副本折叠: 排序后再做。
            _dedupedNetEvents = CollapseRaisedDuplicates(list);
            if (_dedupedNetEvents > 0)
                Plugin.Log?.LogInfo($"回放: 事件流去重 —— 折叠 {_dedupedNetEvents} 条出站/RPC 重复副本(保留执行时刻那份)。");

            if (list.Count > 0)
            {
                Plugin.Log?.LogInfo($"回放: 事件流预处理完成 —— 共 {list.Count} 条(观察流 {_syncEventCount} 条), " +
                                    $"跳过玩家角色生成 {skippedPlayerCharacter} 条/无 prefab {skippedBadPrefab} 条, " +
                                    $"放行非玩家角色生成 {keptNonPlayerCharacter} 条, 折叠出站重复 {_dedupedNetEvents} 条; " +
                                    $"角色驱动方式={(_syncEventCount > 0 ? "游戏原生观察流(CharacterSyncer)" : "自研骨骼采样")}。");
            }
        }
        catch (System.Exception ex)
        {
            Plugin.Log?.LogWarning("事件流预处理失败: " + ex.Message);
        }
    }

    /// <summary>玩家角色 prefab 名称精确匹配 "Character"。</summary>
    private static bool IsPlayerCharacterPrefab(string prefab) => string.Equals(prefab, "Character", System.StringComparison.Ordinal);

    /// <summary>
    /// 非玩家角色 prefab: 名称含 Scoutmaster, 或以 "Character_" 开头且不是玩家角色。
    /// </summary>
    private static bool IsNonPlayerCharacterPrefab(string prefab)
    {
        if (string.IsNullOrEmpty(prefab)) return false;
        if (prefab.IndexOf("Scoutmaster", System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
        // Example: "Character_Scoutmaster" and "Character_X" match; "Character" does not;
        // "npc_scoutmaster" matches through the case-insensitive check.
        return prefab.StartsWith("Character_", System.StringComparison.Ordinal) && prefab != "Character";
    }

    /// <summary>录制中是否出现过领队相关内容(事件流载荷或标记文本)。</summary>
    private static bool HasScoutmasterMention(RecordData data)
    {
        if (data == null) return false;
        var net = data.NetEvents;
        if (net != null)
            for (int i = 0; i < net.Count; i++)
            {
                byte[] c = net[i].Content;
                // Scans raw payload bytes for either name without deserializing anything.
                if (c != null && (ContainsAscii(c, "Scoutmaster") || ContainsAscii(c, "SetCurrentTarget"))) return true;
            }
        if (data.Events != null)
            for (int i = 0; i < data.Events.Count; i++)
            {
                var e = data.Events[i];
                // Marker text is matched ordinally against the fixed substring "领队".
                if (e != null && e.Type == RecordEventType.Marker && !string.IsNullOrEmpty(e.Text) && e.Text.IndexOf("领队", System.StringComparison.Ordinal) >= 0) return true;
            }
        return false;
    }

    /// <summary>在字节载荷中按 ASCII 匹配子串, 不反序列化参数。</summary>
    private static bool ContainsAscii(byte[] data, string text)
    {
        // An empty search text returns false, as does a payload shorter than the text.
        if (data == null || text == null || text.Length == 0 || data.Length < text.Length) return false;
        int end = data.Length - text.Length;
        // Compares bytes to chars cast to byte, so only ASCII text matches reliably. Example:
        // "Gem" is found in a payload containing bytes 'G','e','m' in a row.
        for (int i = 0; i <= end; i++)
        {
            int j = 0;
            while (j < text.Length && data[i + j] == (byte)text[j]) j++;
            if (j == text.Length) return true;
        }
        return false;
    }

    /// <summary>诊断宝石: 标记轨中的宝石标记与事件流中的宝石开关 RPC。</summary>
    private static void LogGemDiagnostics(RecordData data)
    {
        try
        {
            int markers = 0;
            if (data != null && data.Events != null)
                for (int i = 0; i < data.Events.Count; i++)
                {
                    var e = data.Events[i];
                    if (e != null && e.Type == RecordEventType.Marker && !string.IsNullOrEmpty(e.Text) && e.Text.IndexOf("宝石", System.StringComparison.Ordinal) >= 0) markers++;
                }
            bool rpc = false;
            if (data != null && data.NetEvents != null)
                for (int i = 0; i < data.NetEvents.Count; i++)
                {
                    byte[] c = data.NetEvents[i].Content;
                    if (c != null && ContainsAscii(c, "GemActiveChanged")) { rpc = true; break; }
                }
            // Logs only when gem markers exist. A gem RPC with no markers produces no line.
            if (markers > 0 && rpc)
                Plugin.Log?.LogInfo($"回放: 记录中有 {markers} 条宝石标记, 且事件流包含 RPC_GemActiveChanged —— 宝石开关随物品生成/同步(含延迟重试)恢复。");
            else if (markers > 0)
                Plugin.Log?.LogInfo($"回放: 记录中有 {markers} 条宝石标记, 但事件流里没有 RPC_GemActiveChanged —— 宝石状态来自本地 GlobalEvents.TriggerGemActivated/轮询, 无法从事件流恢复; 回放保持物品生成时的默认状态(不伪造)。");
        }
        catch (System.Exception ex) { Plugin.Log?.LogWarning("宝石诊断失败: " + ex.Message); }
    }

    /// <summary>
    /// 逐条取出 TimeMs ≤ 当前回放时间的网络事件, 喂给 NetReplay。
    /// 每帧有时间预算与条数上限; 返回是否已追到播放头。
    /// </summary>
    private bool PumpNetEvents()
    {
        // Returns true, meaning caught up, when the event stream is off, so callers treat that as
        // nothing pending.
        if (!UseEventStream || !NetReplay.Ready) return true;

        int timeMs = (int)PlayheadMs;
        int ops = 0;
        long start = System.Diagnostics.Stopwatch.GetTimestamp();
        double budgetMs = PumpBudgetMs;
        while (_lastNetEventIndex < Data.NetEvents.Count &&
               Data.NetEvents[_lastNetEventIndex].TimeMs <= timeMs)
        {
            // The inject outcome is ignored here. Catch-up tracks outcomes in its own counters.
            NetReplay.InjectEvent(Data.NetEvents[_lastNetEventIndex]);
            _lastNetEventIndex++;
            // 单帧最多 20000 条, 每 16 条检查一次时间预算。
            if (++ops >= 20000 || ((ops & 15) == 0 && Ms(start, System.Diagnostics.Stopwatch.GetTimestamp()) > budgetMs)) break;
        }
        // True when no record at or before the playhead is left to inject.
        return _lastNetEventIndex >= Data.NetEvents.Count || Data.NetEvents[_lastNetEventIndex].TimeMs > timeMs;
    }

    // ========== 游标二分查找 ==========

    private int LowerBoundNetEvent(int timeMs)
    {
        var list = Data.NetEvents;
        int lo = 0, hi = list.Count;
        // Returns the first index whose TimeMs is greater than timeMs. Example: times [0, 100,
        // 100, 250] with timeMs 100 give 3. The list must be sorted by time.
        while (lo < hi) { int mid = (lo + hi) >> 1; if (list[mid].TimeMs <= timeMs) lo = mid + 1; else hi = mid; }
        return lo;
    }

    private int LowerBoundRpc(int timeMs)
    {
        var list = Data.Rpcs;
        int lo = 0, hi = list.Count;
        // Same search over Data.Rpcs. Example: an empty list returns 0.
        while (lo < hi) { int mid = (lo + hi) >> 1; if (list[mid].TimeMs <= timeMs) lo = mid + 1; else hi = mid; }
        return lo;
    }

    /// <summary>返回第一条 TimeMs 大于 timeMs 的同步记录下标。</summary>
    private int LowerBoundSync(int timeMs)
    {
        var list = Data.Syncs;
        int lo = 0, hi = list.Count;
        while (lo < hi) { int mid = (lo + hi) >> 1; if (list[mid].TimeMs <= timeMs) lo = mid + 1; else hi = mid; }
        return lo;
    }

    /// <summary>
    /// Same search over Data.Events, which also needs time order for RebuildTrails to stop early.
    /// </summary>
    private int LowerBoundEvent(int timeMs)
    {
        var list = Data.Events;
        int lo = 0, hi = list.Count;
        while (lo < hi) { int mid = (lo + hi) >> 1; if (list[mid].TimeMs <= timeMs) lo = mid + 1; else hi = mid; }
        return lo;
    }

    private void RebuildTrails()
    {
        try
        {
            // Native trails are cleared first, so a seek does not keep points from the old
            // position.
            if (!RecordSettings.TrajectoryEnabled || Data == null) return;
            for (int i = 0; i < _avatars.Count; i++)
                if (_avatars[i].NativeTrail != null) _avatars[i].NativeTrail.Clear();

            int timeMs = (int)PlayheadMs;
            int lastFire = 0;
            for (int i = 0; i < Data.Events.Count; i++)
            {
                var ev = Data.Events[i];
                // Relies on Events being in time order: the scan stops at the first event after
                // the playhead. lastFire ends at the latest CampfireLit time, or 0 if none.
                if (ev.TimeMs > timeMs) break;
                if (ev.Type == RecordEventType.CampfireLit) lastFire = ev.TimeMs;
            }

            // The trail starts at the later of the last campfire and the retention window.
            // Example: playhead 60000, retention 30000, campfire at 45000 gives a start of 45000.
            int windowStart = Mathf.Max(lastFire, timeMs - GetTrajectoryRetentionMs());
            for (int i = 0; i < _avatars.Count; i++)
            {
                ReplayAvatar a = _avatars[i];
                ActorTrack track = FindTrack(a.Actor);
                if (track == null || a.Trail == null) { a.TrailPoints.Clear(); a.TrailPointTimes.Clear(); continue; }

                a.TrailPoints.Clear();
                a.TrailPointTimes.Clear();
                int lastTime = -1;
                for (int j = 0; j < track.Count; j++)
                {
                    CharacterSample s = track.Samples[j];
                    if (s.TimeMs < windowStart) continue;
                    if (s.TimeMs > timeMs) break;
                    // Keeps a sample only if it is at least 150 ms after the last kept one.
                    if (lastTime < 0 || s.TimeMs - lastTime >= 150)
                    {
                        lastTime = s.TimeMs;
                        a.TrailPoints.Add(s.Position);
                        a.TrailPointTimes.Add(s.TimeMs);
                    }
                }
                if (a.TrailPoints.Count > MaxTrailPoints)
                {
                    int count = a.TrailPoints.Count;
                    // Evenly thins the points down to MaxTrailPoints. Example: 10 points with a
                    // max of 4 give step 2.5 and keep indices 0, 2, 5, 7. The last slot is then
                    // replaced by index 9, giving 0, 2, 5, 9.
                    float step = count / (float)MaxTrailPoints;
                    int write = 0;
                    float keep = 0f;
                    for (int j = 0; j < count && write < MaxTrailPoints; j++)
                    {
                        if (j + 0.5f < keep) continue;
                        a.TrailPoints[write] = a.TrailPoints[j];
                        a.TrailPointTimes[write] = a.TrailPointTimes[j];
                        write++;
                        keep += step;
                    }
                    // The final kept slot always holds the newest sample, so the trail ends at the
                    // current position.
                    if (write < MaxTrailPoints) { a.TrailPoints[write] = a.TrailPoints[count - 1]; a.TrailPointTimes[write] = a.TrailPointTimes[count - 1]; write++; }
                    else { a.TrailPoints[write - 1] = a.TrailPoints[count - 1]; a.TrailPointTimes[write - 1] = a.TrailPointTimes[count - 1]; }
                    if (write < a.TrailPoints.Count)
                    {
                        a.TrailPoints.RemoveRange(write, a.TrailPoints.Count - write);
                        a.TrailPointTimes.RemoveRange(write, a.TrailPointTimes.Count - write);
                    }
                }
                a.Trail.positionCount = a.TrailPoints.Count;
                for (int j = 0; j < a.TrailPoints.Count; j++) a.Trail.SetPosition(j, a.TrailPoints[j]);
                // Records the rebuild time, which marks where incremental trail updates resume.
                a.LastTrailMs = timeMs;
            }
        }
        catch (System.Exception ex)
        {
            Plugin.Log?.LogWarning("重建轨迹失败: " + ex.Message);
        }
    }

    /// <summary>
    /// The retention time is never below 2 s.
    /// </summary>
    private static int GetTrajectoryRetentionMs() => Mathf.Max(2000, Mathf.RoundToInt(RecordSettings.TrajectoryRetentionSeconds * 1000f));

    /// <summary>
    /// 录制中的本局结束 ⇒ 回放停在当前画面, 不进入游戏结束流程。
    /// </summary>
    internal static void NotifyRecordedRunEnded()
    {
        try
        {
            var engine = Instance;
            // This is a no-op when no replay is active, or when the replay goes on past this run's
            // end (a merged file's later recording). Ended stays set, so the next TogglePlay
            // restarts from the beginning.
            if (engine == null || !engine.Active || engine.PlayheadMs < engine.DurationMs - 500f) return;
            // Ended stays set until TogglePlay handles it.
            engine.Ended = true;
            engine.Playing = false;
            engine.ApplyPauseState();
            engine.StatusText = "回放已结束（录制中本局结束）";
            ReplayCameraController.PushToast("录制中本局已结束");
            Plugin.Log?.LogInfo("回放: 录制中的本局结束事件已拦截, 停在当前时刻(不进入游戏结束流程)。");
        }
        catch (System.Exception ex) { Plugin.Log?.LogWarning("处理录制中的本局结束事件失败: " + ex.Message); }
    }

    /// <summary>播放/暂停切换。</summary>
    public void TogglePlay()
    {
        // A play press after the end restarts from 0 paused. It then sets the two restore flags
        // rather than setting Playing directly.
        if (Ended)
        {
            // 已结束: 回到开头重播。
            Ended = false;
            _endToastShown = false;
            Playing = false;
            RestartAt(0f, false);
            _restorePlaying = true;
            _restorePlayState = true;
            Plugin.Log?.LogInfo("回放: 已结束, 从头重播");
            return;
        }
        // Any other press just flips Playing and reapplies the pause state.
        Playing = !Playing;
        // 原生暂停菜单打开期间不碰 timeScale(见 ApplyPauseState)。
        ApplyPauseState();
        Plugin.Log?.LogInfo(Playing ? "回放: 继续播放" : "回放: 已暂停(场景时间同步冻结)");
    }

    /// <summary>把当前播放状态应用到场景(暂停/继续)。</summary>
    private void ApplyPauseState()
    {
        try
        {
            // 暂停时停止所有语音。
            if (!Playing && Active)
            {
                // Voice stops on every call while paused and active. The flag records that this
                // stop has happened.
                StopAllVoice();
                _voicePauseStopApplied = true;
            }
            // 原生暂停菜单打开期间不碰 Unity 时间系统, 菜单 UI 需要时间流动。
            if (!ReplayView.IsNativePauseOpen)
                UnityEngine.Time.timeScale = (Playing || !Active) ? 1f : 0f;
        }
        catch { }
    }

    private void ApplyAvatars()
    {
        for (int i = 0; i < _avatars.Count; i++)
        {
            var a = _avatars[i];
            var track = FindTrack(a.Actor);
            if (track == null || track.Count == 0) continue;

            // Interpolates between the sample at or before the playhead and the next one. Example:
            // samples at 1000 and 1100 ms with the playhead at 1025 give t = 0.25.
            int idx = FindSampleIndex(track, (int)PlayheadMs);
            var s0 = track.Samples[idx];
            // At the last sample, s1 equals s0 and the span is 0, so t is 0 and the avatar holds
            // that sample's pose.
            var s1 = idx + 1 < track.Count ? track.Samples[idx + 1] : s0;
            float span = s1.TimeMs - s0.TimeMs;
            float t = span > 0 ? Mathf.Clamp01((PlayheadMs - s0.TimeMs) / span) : 0f;

            Vector3 pos = Vector3.Lerp(s0.Position, s1.Position, t);
            a.Current = s0;
            a.CurrentPosition = pos;
            Vector3 vel = Vector3.Lerp(s0.Velocity, s1.Velocity, t);
            // Dead state and Current come from s0 alone, so they change only when the playhead
            // passes a sample.
            a.Dead = s0.Flags.HasFlag(CharFlags.Dead);

            if (a.Character != null)
            {
                // 未启用原生同步时, 每帧把真实角色定位到轨迹采样点。
                if (!UseNativeSync) ApplyToCharacter(a, s0, s1, pos, vel, t);
            }
            else if (a.ProxyTransform != null)
            {
                // Proxies sit 0.9 units above the track position.
                a.ProxyTransform.position = pos + Vector3.up * 0.9f;
                if (a.ProxyRenderer != null)
                {
                    // Dead proxies are darkened to a quarter of their color, with alpha forced
                    // back to 1 so they stay opaque.
                    Color c = a.Dead ? a.Color * 0.25f : a.Color;
                    c.a = 1f;
                    a.ProxyRenderer.material.color = c;
                }
            }

            // Trails update for every avatar with a track, including real characters under native
            // sync.
            UpdateTrail(a, pos);

            // 语音源跟随头部位置。
            Vector3 headPos = pos + Vector3.up * 1.5f;
            if (a.VoiceSource != null) a.VoiceSource.transform.position = headPos;

        }
    }

    /// <summary>
    /// Linear search that returns the first track with this actor number, or null.
    /// </summary>
    private ActorTrack FindTrack(int actor)
    {
        for (int i = 0; i < Data.Tracks.Count; i++)
            if (Data.Tracks[i].Actor == actor) return Data.Tracks[i];
        return null;
    }

    /// <summary>二分查找 timeMs 处所在采样索引。track 至少有一个采样。</summary>
    private static int FindSampleIndex(ActorTrack track, int timeMs)
    {
        // Returns the last sample with TimeMs at or before timeMs, or 0 if timeMs is before the
        // first sample. Example: times [0, 100, 200] with timeMs 150 give index 1.
        int lo = 0, hi = track.Count - 1;
        while (lo < hi)
        {
            // Rounding mid up lets lo advance when hi is lo + 1, so the loop always ends.
            int mid = (lo + hi + 1) >> 1;
            if (track.Samples[mid].TimeMs <= timeMs) lo = mid; else hi = mid - 1;
        }
        return lo;
    }
}
