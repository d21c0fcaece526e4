/*
 * Measures frame timing while recording is active and logs a detailed report only for windows that
 * show dropped frames. Tick runs per frame: when recording is off it removes the probe object;
 * otherwise it creates the probe once, toggles the diagnostic sweep, and accumulates real frame
 * time, worst frame, per-frame samples and the post phase. The post phase is frame dt minus the
 * Update-to-LateUpdate span that two probe components measure through PhaseStart and PhaseEnd.
 * Once unscaled time reaches the interval, Tick computes averages, percentiles and GC deltas, logs
 * when the window is slow, then resets the window counters.
 */
using System;
using System.Diagnostics;
using UnityEngine;

namespace PeakRecord
{
	// 录制期间的「自动帧体检」：
	//   录制时常驻一个轻探针，每 15 秒结一次账；只有掉帧（窗口平均 ≥33ms 或最长单帧 ≥50ms）时才用 Log 输出。
	//   输出内容：帧时长分布、GC、各钩子累计、落盘耗时，以及帧内相位拆分。
	//   相位拆分：帧真实间隔(Time.unscaledDeltaTime) − 探针 Update(-10000) 到 LateUpdate(10000) 之间的耗时 = 「帧后段」。
	//     → 「帧后段」平均小、掉帧时不放大 ⇒ 开销在 C# 脚本阶段。
	//     → 「帧后段」掉帧时一起放大 ⇒ 更像引擎渲染提交/呈现。
	//   实现细节：
	//    - 探针挂 DontDestroyOnLoad + DefaultExecutionOrder(-10000)/(10000)，包住脚本的 Update/LateUpdate。
	//    - PerfProbe.ReportAndReset(真实秒数, 帧数)：按 unscaledDeltaTime 的真实累计算。
	//    - PerfSweep：诊断开关打开时挂上全量扫描，关掉时拆掉。
	internal static class RecordPerfMonitor
	{
		/// <summary>
		/// Holds at most 16384 samples per window; frames past that still count in _frames and the
		/// average but are left out of the percentiles and the over-threshold counts.
		/// </summary>
		private static readonly float[] _frameMsBuffer = new float[16384];

		private static bool _hooked;
		private static float _interval = 15f;
		// 本帧 LateUpdate 阶段开销（毫秒）。
		private static long _phaseStartTs;
		/// <summary>
		/// Most recent measured span, reused by every Tick until PhaseEnd overwrites it; it stays 0
		/// before the first measurement, so the whole dt counts as post phase.
		/// </summary>
		private static double _updateLateMs;
		private static int _frames;
		/// <summary>本窗口内**真实**累计帧时间（用 unscaledDeltaTime 累加）。
		/// 平均帧时间 = _realSeconds*1000/frames，不受 timeScale 影响。</summary>
		private static double _realSeconds;
		private static float _worstFrameMs;
		/// <summary>本窗口内「帧后段」的累计毫秒：每帧 max(0, 帧真实 dt − 探针 Update→LateUpdate 阶段耗时)。</summary>
		private static double _postPhaseMs;
		private static double _lastAvgMs;
		private static double _lastWorstMs;
		// 帧时长样本（本窗口内）：算分位数 + 超 50ms / 100ms 的帧数统计。
		private static int _frameMsCount;
		private static float _worstPostMs;
		// GC（上次结账时的计数与托管堆大小）。
		private static int _gc0;
		private static int _gc1;
		private static int _gc2;
		private static long _gcMemory;
		private static float _timer;   // 上次体检以来累计的**真实**秒数，<_interval 就跳过、不输出。

		/// <summary>每帧调用：未在录制就拆掉探针并跳过。</summary>
		internal static void Tick()
		{
			if (!PeakRecorder.RecordingActive)
			{
				Teardown();
				return;
			}
			EnsureHooked();

			// 全量诊断开关：开关打开且尚未挂上则挂上；开关关掉且已挂上则拆掉。
			try
			{
				if (Diagnostics.PerfSweep && !PerfSweep.Applied)
				{
					PerfSweep.Apply();
					Plugin.Log?.LogInfo($"[录制帧体检] 全量扫描已挂上: {PerfSweep.PatchedCount} 个方法。定位完成后请把 settings.txt 的 perfSweep 改回 0。");
				}
				else if (!Diagnostics.PerfSweep && PerfSweep.Applied)
				{
					PerfSweep.Remove();
				}
			}
			catch (Exception e) { Plugin.Log?.LogWarning("[录制帧体检] 全量扫描开关失败: " + e.Message); }

			// 每帧实时：最长单帧、帧序列（算分位数）。dt 用 unscaledDeltaTime。
			float frameMs = UnityEngine.Time.unscaledDeltaTime * 1000f;
			if (frameMs > _worstFrameMs) _worstFrameMs = frameMs;
			_frames++;
			// 帧真实累计时间（与 frameMs 同源）。
			_realSeconds += UnityEngine.Time.unscaledDeltaTime;
			// 「帧后段」= 本帧真实 dt − 探针 Update→LateUpdate 阶段耗时。
			float phaseMs2 = Math.Max(0f, frameMs - (float)_updateLateMs);
			_postPhaseMs += phaseMs2;
			if (phaseMs2 > _worstPostMs) _worstPostMs = phaseMs2;
			if (_frameMsCount < _frameMsBuffer.Length) _frameMsBuffer[_frameMsCount++] = frameMs;

			_timer += UnityEngine.Time.unscaledDeltaTime;
			// The window closes on accumulated unscaled seconds, so a paused or slowed timeScale
			// does not stretch it; any overshoot past the interval is discarded by the reset.
			if (_timer < _interval) return;
			_timer = 0f;

			// Clamping to 1 avoids dividing by zero if the window somehow has no frames.
			int n = UnityEngine.Mathf.Max(1, _frames);
			double avgMs = _realSeconds * 1000.0 / n;   // 平均帧**真实**间隔（不受 Time.timeScale 影响）
			_lastAvgMs = avgMs;
			_lastWorstMs = _worstFrameMs;
			// 帧后段本窗口平均。
			double postPhaseAvgMs = _postPhaseMs / n;

			// 帧时长分布（掉帧时才输出）。
			float p95 = 0f, p99 = 0f;
			int over50 = 0, over100 = 0;
			if (_frameMsCount > 0)
			{
				Array.Sort(_frameMsBuffer, 0, _frameMsCount);
				// The index is truncated and then clamped into the sample range, e.g. 900 samples
				// give index 855 for p95 and 891 for p99, and 1 sample gives index 0 for both.
				p95 = _frameMsBuffer[UnityEngine.Mathf.Clamp((int)(_frameMsCount * 0.95f), 0, _frameMsCount - 1)];
				p99 = _frameMsBuffer[UnityEngine.Mathf.Clamp((int)(_frameMsCount * 0.99f), 0, _frameMsCount - 1)];
				for (int i = 0; i < _frameMsCount; i++)
				{
					float m = _frameMsBuffer[i];
					// The buckets are exclusive, so a 120ms frame counts only toward over100.
					if (m >= 100f) over100++;
					else if (m >= 50f) over50++;
				}
			}
			int gc0 = GC.CollectionCount(0), gc1 = GC.CollectionCount(1), gc2 = GC.CollectionCount(2);
			long mem = GC.GetTotalMemory(false);

			// Either condition triggers the log, e.g. a 20ms average with one 60ms spike still
			// reports.
			if (avgMs >= 33.0 || _lastWorstMs >= 50.0)
			{
				const string T = "[录制帧体检·掉帧]";
				// The script-phase figure is derived by subtraction, average frame minus average
				// post phase, rather than measured directly.
				Plugin.Log?.LogInfo($"{T} 样本 {n} 帧 / {_interval:F0}s | 平均帧 {avgMs:F1}ms(≈{(1000.0 / Math.Max(1.0, avgMs)):F1}fps) 最长单帧 {_lastWorstMs:F0}ms | "
					+ $"帧内: C#脚本(Update+LateUpdate) 平均 {avgMs - postPhaseAvgMs:F1}ms | **帧后段(渲染提交+呈现+帧间) 平均 {postPhaseAvgMs:F1}ms 峰值 {_worstPostMs:F0}ms** | "
					+ $"Time.timeScale={UnityEngine.Time.timeScale:F2} 目标帧率={UnityEngine.Application.targetFrameRate} vSync={UnityEngine.QualitySettings.vSyncCount} 画质档={UnityEngine.QualitySettings.GetQualityLevel()} 焦点={UnityEngine.Application.isFocused} | "
					+ $"落盘: 主线程快照 {RecordJournal.LastSnapshotMs}ms / 后台写 {RecordJournal.LastWriteMsSpent}ms (已写 {RecordJournal.WriteCount} 次, 间隔 {RecordSettings.AutoSaveInterval:F0}s)");
				Plugin.Log?.LogInfo($"[帧体检·分布] p95={p95:F1}ms p99={p99:F1}ms (≈1% low {(1000f / UnityEngine.Mathf.Max(1f, p99)):F1}fps) | "
					+ $"≥50ms 帧 {over50} 个 / ≥100ms 帧 {over100} 个 (共 {_frameMsCount} 帧) | "
					+ $"GC: gen0 +{gc0 - _gc0} gen1 +{gc1 - _gc1} gen2 +{gc2 - _gc2} | 托管堆 {mem >> 20}MB (Δ{(mem - _gcMemory) / 1024}KB)");
				// The probe and sweep reports are requested, and reset, only for windows that are
				// logged.
				string perfLine = PerfProbe.ReportAndReset((float)_realSeconds, n);   // 钩子侧每个钩子本期累计
				if (!string.IsNullOrEmpty(perfLine)) Plugin.Log?.LogInfo(perfLine);
				// 全量诊断扫描的本期报告（未挂上时为空）。
				string sweepLine = PerfSweep.ReportAndReset(n);
				if (!string.IsNullOrEmpty(sweepLine)) Plugin.Log?.LogInfo(sweepLine);
			}

			// GC baselines and window counters reset after every window, logged or not, so each
			// logged GC delta covers just the last window.
			_gc0 = gc0; _gc1 = gc1; _gc2 = gc2; _gcMemory = mem;
			_frames = 0;
			_realSeconds = 0;
			_worstFrameMs = 0f; _worstPostMs = 0f;
			_postPhaseMs = 0;
			_frameMsCount = 0;
		}

		// 录制开始：挂常驻探针（Update -10000 / LateUpdate 10000）。
		// 「整段 LateUpdate」就是 探针（early） 到 探针（late）的时间差。
		private static void EnsureHooked()
		{
			if (_hooked) return;
			// The flag is set before the try, so a failed probe creation is not retried on every
			// frame.
			_hooked = true;
			try
			{
				// Baselines taken here make the first window's GC deltas start at recording start.
				_gc0 = GC.CollectionCount(0); _gc1 = GC.CollectionCount(1); _gc2 = GC.CollectionCount(2);
				_gcMemory = GC.GetTotalMemory(false);
				_frameMsCount = 0;
				var go = new UnityEngine.GameObject("PeakRecord_RecordPerfProbe");
				UnityEngine.Object.DontDestroyOnLoad(go);
				go.AddComponent<RecordFrameProbeEarly>();
				go.AddComponent<RecordFrameProbeLate>();
				Plugin.Log?.LogInfo("[录制帧体检] 探针已就位；平时不输出，只在掉帧时打一次完整帧账（最长单帧 ≥50ms 或窗口平均 ≥33ms）。");
			}
			catch (Exception e) { Plugin.Log?.LogWarning("[录制帧体检] 创建探针失败: " + e.Message); }
		}

		private static void Teardown()
		{
			// This runs on every non-recording Tick, before the _hooked check, and keeps the sweep
			// while replay is active.
			if (PerfSweep.Applied && !PeakRecorder.ReplayActive) { try { PerfSweep.Remove(); } catch { } }
			if (!_hooked) return;
			_hooked = false;
			try
			{
				// The probe is located by name, which must match the name used in EnsureHooked.
				var go = UnityEngine.GameObject.Find("PeakRecord_RecordPerfProbe");
				if (go != null) UnityEngine.Object.Destroy(go);
			}
			catch { }
		}

		internal static void PhaseStart() { _phaseStartTs = Stopwatch.GetTimestamp(); }
		internal static void PhaseEnd()
		{
			// Skips measuring until the early probe has stamped a start at least once.
			if (_phaseStartTs == 0) return;
			// Converts Stopwatch ticks to milliseconds, e.g. 120000 ticks at 10 MHz give 12ms.
			_updateLateMs = (Stopwatch.GetTimestamp() - _phaseStartTs) * 1000.0 / Stopwatch.Frequency;
		}
	}

	// 帧内相位探针。
	// -10000 在 Update 阶段最早处记起点；10000 在 LateUpdate 阶段最后处记终点。
	[DefaultExecutionOrder(-10000)]
	internal sealed class RecordFrameProbeEarly : MonoBehaviour
	{
		private void Update() => RecordPerfMonitor.PhaseStart();
	}

	[DefaultExecutionOrder(10000)]
	internal sealed class RecordFrameProbeLate : MonoBehaviour
	{
		private void LateUpdate() => RecordPerfMonitor.PhaseEnd();
	}
}
