/*
 * Switches replay-only tweaks on and off as PeakRecorder.ReplayActive changes. Tick runs every
 * frame and compares the replay flag with _entered, so Enter and Exit each run once per change.
 * Enter turns off Unity stack-trace capture for every log type, saving the previous settings so
 * that Exit can restore them after its other cleanup calls. Separately, SuppressReconnectHandler
 * runs every frame: during replay it finds and disables ReconnectHandler, and after replay it
 * turns that same component back on.
 */
using System;
using Photon.Pun;
using UnityEngine;

namespace PeakRecord
{
    internal static class ModIsolation
    {
        static void ApplyQuietLog(bool quiet)
        {
            try
            {
                if (quiet)
                {
                    // A saved array means the setting is already applied. Applying again would
                    // overwrite the real originals with None.
                    if (_savedLogTypes != null)
                        return;
                    // The setting is only consulted when entering. If it is off, nothing is saved
                    // and the restore below does nothing.
                    if (!RecordSettings.ReplayQuietLog)
                        return;

                    // Indexed by LogType value 0 through Exception, so the array has one slot per
                    // log type.
                    _savedLogTypes = new StackTraceLogType[(int)LogType.Exception + 1];
                    for (int i = 0; i <= (int)LogType.Exception; i++)
                    {
                        LogType t = (LogType)i;
                        _savedLogTypes[i] = Application.GetStackTraceLogType(t);
                        Application.SetStackTraceLogType(t, StackTraceLogType.None);
                    }
                    Plugin.Log?.LogInfo("[回放性能] 已临时关闭日志的调用栈捕获(回放结束恢复) —— 一次栈捕获约 0.1~1ms, 回放里每一次异常/警告都会直接变成掉帧。");
                    return;
                }

                // Nothing saved means capture was never turned off, so current settings are left
                // alone.
                if (_savedLogTypes == null)
                    return;

                for (int i = 0; i <= (int)LogType.Exception; i++)
                    Application.SetStackTraceLogType((LogType)i, _savedLogTypes[i]);
                // Cleared so that the next replay saves a fresh copy of the settings.
                _savedLogTypes = null;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[回放性能] 调整日志调用栈捕获失败: " + ex.Message);
            }
        }

        static StackTraceLogType[] _savedLogTypes;
        /// <summary>
        /// Tracks which side of the replay edge was last handled, so Enter and Exit do not repeat
        /// every frame.
        /// </summary>
        static bool _entered;
        static ReconnectHandler _reconnectOff;
        static float _reconnectLookupAt;

        // 回放开始时关闭日志调用栈捕获并抑制 ReconnectHandler, 回放结束时恢复.
        internal static void Tick()
        {
            bool replaying = PeakRecorder.ReplayActive;

            if (replaying && !_entered)
                Enter();
            else if (!replaying && _entered)
                Exit();

            // Runs in both states each frame. Restoring happens on the first frame after replay
            // ends.
            SuppressReconnectHandler(replaying);
        }

        static void Enter()
        {
            _entered = true;
            ApplyQuietLog(true);
            Plugin.Log?.LogInfo("[回放性能] 回放不再禁用其它 mod（Harmony/组件均保持原样），仅关闭日志栈捕获并抑制 ReconnectHandler。");
        }

        static void Exit()
        {
            _entered = false;
            // Each cleanup has its own try, so one failure does not skip the rest or the log
            // restore.
            try { PerfSweep.Remove(); } catch { }
            try { GameHandler.ClearStatus<IsDisconnectingForOfflineMode>(); } catch { }
            try { NetReplay.RestoreOnlineMode(); } catch { }
            ApplyQuietLog(false);
        }

        // 回放期间停用 ReconnectHandler, 回放结束后恢复.
        static void SuppressReconnectHandler(bool replaying)
        {
            try
            {
                if (replaying)
                {
                    // 低频查找: 每 2 秒最多查一次
                    if (_reconnectOff == null && Time.unscaledTime >= _reconnectLookupAt)
                    {
                        // While ReconnectHandler.Instance is null, the lookup repeats at most once
                        // every 2 seconds of unscaled time.
                        _reconnectLookupAt = Time.unscaledTime + 2f;
                        _reconnectOff = ReconnectHandler.Instance;
                    }
                    // Checked every frame, so if something re-enables the handler during replay it
                    // is disabled again and logged again.
                    if (_reconnectOff != null && _reconnectOff.enabled)
                    {
                        _reconnectOff.enabled = false;
                        Plugin.Log?.LogInfo("[回放性能] 已停用 ReconnectHandler.Update —— 回放里它每帧给 8 个替身重建连接快照并抛异常, 实测单帧 860ms。回放结束自动恢复。");
                    }
                    return;
                }

                // 还原: 只重新启用被停用过的组件
                if (_reconnectOff != null)
                {
                    // Re-enables only if it is still disabled. The reference is dropped either
                    // way, so the next replay looks it up again.
                    bool reopened = !_reconnectOff.enabled;
                    if (reopened) _reconnectOff.enabled = true;
                    _reconnectOff = null;
                    if (reopened)
                        Plugin.Log?.LogInfo("[回放性能] 已恢复 ReconnectHandler。");
                }
            }
            catch { }
        }
    }
}
