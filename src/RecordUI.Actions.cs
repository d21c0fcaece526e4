/*
 * Builds the playback-settings rows of the menu, turns key presses into replay key bindings, lists
 * and describes recording files, and runs the file and recorder actions behind the menu buttons.
 * Each Add/Row call only queues a closure in _rowBuilders, and EmitRows later runs the closures in
 * order to create the GameObjects under _content. Actions read or change shared static state such
 * as _selectedPath, _pendingDelete, _rebindAction and _pendingExport, then report through
 * SetStatus and usually call RebuildWindow so the queued rows are rebuilt from the new state.
 * Export is the single writer of .peakrec files: manual export, delayed export (QueueExport then
 * TickPendingExport, or FlushPendingExport), re-export of a loaded file, and merge all go through
 * it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Zorro.Core;

namespace PeakRecord
{
    /// <summary>
    /// 菜单界面：录制器、文件操作、参数设置。
    /// </summary>
    public static partial class RecordUI
    {
        // ===================================================================
        // 录制 / 回放页
        // ===================================================================

        private static void BuildReplayPlaybackTab()
        {
            // Nothing is drawn here. Every call queues a row builder, so the current setting
            // values are read now, when the tab is queued, and are shown only after EmitRows runs.
            AddHeader(Loc.T("Playback & Camera"));
            AddNumberRow(Loc.T("Replay Speed"), RecordSettings.ReplaySpeedValue, 0.05f, 8f, 0.25f, "x",
                RecordSettings.SetReplaySpeed);
            AddNumberRow(Loc.T("Free Camera Speed"), RecordSettings.FreeCamBaseSpeed, 0.5f, 60f, 0.5f, "",
                RecordSettings.SetFreeCamBaseSpeed);
            AddNumberRow(Loc.T("Shift Boost Multiplier"), RecordSettings.FreeCamShiftMultiplier, 1f, 20f, 0.5f, "x",
                RecordSettings.SetFreeCamShiftMultiplier);
            AddInfo("回放倍率只影响播放速度。自由相机速度是基础移动速度，按住 Shift 时再乘以加速倍率。");

            AddHeader(Loc.T("Player Trails"));
            AddToggleRow(Loc.T("Show Player Trails"), RecordSettings.TrajectoryEnabled, RecordSettings.SetTrajectory);
            AddNumberRow(Loc.T("Trail Retention"), RecordSettings.TrajectoryRetentionSeconds, 2f, 600f, 5f, " 秒",
                RecordSettings.SetTrajectoryRetentionSeconds);
            AddInfo("说明: 轨迹留存时间只影响画面里显示的轨迹长度，不改变已记录的数据，也不影响回放同步。");

            AddHeader(Loc.T("Replay HUD"));
            AddToggleRow(Loc.T("Show Replay HUD (Master)"), RecordSettings.HudVisible, RecordSettings.SetHudVisible);
            AddToggleRow(Loc.T("Session Info"), RecordSettings.HudShowInfo, RecordSettings.SetHudShowInfo);
            AddToggleRow(Loc.T("Player List"), RecordSettings.HudShowPlayers, RecordSettings.SetHudShowPlayers);
            AddToggleRow(Loc.T("Player Inventory"), RecordSettings.HudShowItems, RecordSettings.SetHudShowItems);
            AddToggleRow(Loc.T("Stamina / Status Bars"), RecordSettings.HudShowStatusBars, RecordSettings.SetHudShowStatusBars);
            AddToggleRow(Loc.T("Status Numbers"), RecordSettings.HudShowNumbers, RecordSettings.SetHudShowNumbers);
            AddToggleRow(Loc.T("Event Feed"), RecordSettings.HudShowFeed, RecordSettings.SetHudShowFeed);
            AddToggleRow(Loc.T("Toasts"), RecordSettings.HudShowToasts, RecordSettings.SetHudShowToasts);
            AddToggleRow(Loc.T("HUD Timeline"), RecordSettings.HudShowTimeline, RecordSettings.SetHudShowTimeline);
            AddNumberRow(Loc.T("Stamina Bar Thickness"), RecordSettings.HudStatusBarThickness, 4f, 48f, 2f, " px",
                RecordSettings.SetHudStatusBarThickness);
            AddNumberRow(Loc.T("Extra Stamina Bar Thickness"), RecordSettings.HudExtraBarThickness, 2f, 16f, 1f, " px",
                RecordSettings.SetHudExtraBarThickness);
            AddNumberRow(Loc.T("Live Status Refresh Rate"), RecordSettings.HudLiveRefreshHz, 1f, 30f, 1f, " Hz",
                RecordSettings.SetHudLiveRefreshHz);
            AddInfo("关闭 HUD 总开关后其余项目只是隐藏，设置会保留。实时状态读取频率越高越平滑，开销也越大。");

            // 四个独立面板，各自保存偏移，能分别挪到合适的位置
            AddHeader(Loc.T("HUD Panel Positions"));
            // The offset text is read once, when the tab is queued, so it shows the offsets at
            // that moment and only changes after a RebuildWindow, such as the one the reset button
            // below triggers.
            AddInfo(DescribeHudPanelOffsets());
            AddToggleRow(Loc.T("Right + Left Mouse Drag HUD"), RecordSettings.HudAdjustEnabled, RecordSettings.SetHudAdjustEnabled);
            AddActionRow("", Loc.T("Reset HUD Position"), delegate
            {
                // Reset first and rebuild afterwards, so the offset summary above is read again
                // and shows the default values.
                RecordSettings.ResetHudLayout();
                SetStatus("HUD 位置已重置为默认值。");
                RebuildWindow();
            });
            AddInfo("说明: 四个面板各自保存偏移，可以分别拖动到合适的位置；「重置 HUD 位置」会把它们恢复为默认值（偏移 0）。");
        }

        /// <summary>
        /// Reads the saved offsets of the four HUD panels and joins them into one line. Any
        /// exception while reading falls back to a single placeholder string, so building the tab
        /// never fails on this row.
        /// </summary>
        private static string DescribeHudPanelOffsets()
        {
            try
            {
                var a = RecordSettings.GetHudPanelOffset(HudPanel.Info);
                var b = RecordSettings.GetHudPanelOffset(HudPanel.Players);
                var c = RecordSettings.GetHudPanelOffset(HudPanel.Feed);
                var d = RecordSettings.GetHudPanelOffset(HudPanel.Timeline);
                return "会话信息: X " + FormatNumber(a.x) + " / Y " + FormatNumber(a.y) + "    " +
                       "玩家列表: X " + FormatNumber(b.x) + " / Y " + FormatNumber(b.y) + "    " +
                       "事件流: X " + FormatNumber(c.x) + " / Y " + FormatNumber(c.y) + "    " +
                       "HUD 时间轴: X " + FormatNumber(d.x) + " / Y " + FormatNumber(d.y);
            }
            catch
            {
                return "HUD 面板位置: 无法读取";
            }
        }


        /// <summary>
        /// The waiting flag is computed when the row is queued and captured by the closures.
        /// Clicking flips _rebindAction and rebuilds the window, and the rebuild is what makes the
        /// row show its new state. _rebindAction holds one action, so arming one row replaces any
        /// row that was already waiting.
        /// </summary>
        private static void AddRebindRow(ReplayKeyAction action)
        {
            bool waiting = _rebindAction.HasValue && _rebindAction.Value == action;
            string current = waiting ? "请按下新按键… (Esc 取消)" : RecordSettings.KeyDisplayName(RecordSettings.GetReplayKey(action));
            Row((row, labelArea, controlArea) =>
            {
                CreateRowLabel(labelArea, RecordSettings.ReplayKeyName(action));
                // The value takes the left 60% of the control area and the button takes 62%–100%,
                // which leaves a small gap between them.
                RectTransform valueArea = CreateArea(controlArea, 0f, 0.6f, 0f);
                RectTransform buttonArea = CreateArea(controlArea, 0.62f, 1f, 0f);
                // While waiting, the prompt text is longer than a key name, so it uses a smaller
                // font.
                TMP_Text label = AddText(valueArea.gameObject, current, waiting ? 18f : 21f, TextAnchor.MiddleLeft);
                SetStretch(label.rectTransform, 8f, 4f, 8f, 4f);
                label.color = waiting
                    ? new Color(1f, 0.7f, 0.3f, 1f)
                    : new Color(0.9f, 0.92f, 0.7f, 1f);
                label.enableWordWrapping = false;
                label.overflowMode = TextOverflowModes.Ellipsis;
                // The captured waiting flag decides what a click does. If this row was armed, the
                // click cancels. If not, the click arms this action, and HandleRebindInput then
                // takes the next key press.
                MakeButton(buttonArea, waiting ? "取消改键" : "改键", waiting ? OffButtonColor : DefaultButtonColor, delegate
                {
                    if (waiting)
                    {
                        _rebindAction = null;
                        SetStatus("已取消改键。");
                    }
                    else
                    {
                        _rebindAction = action;
                        SetStatus("请按下新按键…（Esc 取消）");
                    }
                    RebuildWindow();
                }, true);
            });
        }


        // Esc 取消改键放在 UpdateGuarded (这一帧菜单还在时) 最顶处检查: 菜单若已被游戏自己关掉，Esc 直接归游戏，
        // 不再有 "先吞掉一次改键 Esc、再来一次才恢复游戏" 的双重 Esc 问题。
        private static bool HandleRebindInput()
        {
            // Returns true only when it consumed input this frame by cancelling, binding, or
            // failing. It does nothing while a text field is being edited, so typed characters are
            // never taken as bindings.
            if (_editing)
            {
                return false;
            }

            if (!_rebindAction.HasValue)
            {
                return false;
            }

            try
            {
                // Esc is checked before the key scan. Escape is also left out of the bindable
                // keys, so it can only cancel and can never become a binding.
                if (ReplayCameraController.EscapePressedThisFrame())
                {
                    _escapeConsumedFrame = Time.frameCount;    // 本帧 Esc 已被改键取消消费，再开菜单也别误吃
                    _rebindAction = null;
                    SetStatus("已取消改键。");
                    RebuildWindow();
                    return true;
                }

                EnsureBindableKeys();
                if (_bindableKeys != null)
                {
                    // Keys are checked in enum order, and the first key that went down this frame
                    // wins. Any other keys pressed in the same frame are ignored.
                    for (int i = 0; i < _bindableKeys.Length; i++)
                    {
                        KeyCode key = _bindableKeys[i];
                        if (!Input.GetKeyDown(key))
                        {
                            continue;
                        }

                        ReplayKeyAction action = _rebindAction.Value;
                        // 绑定前记下这个键原本还绑着其它动作（共享键才有事情可说）。绑定按这一帧按下算的，不是
                        // "长按"，所以它们这一下都会触发。
                        StringBuilder shared = new StringBuilder();
                        // Duplicate bindings are allowed. This loop only collects the other
                        // actions that already use the key, so the message can warn about them.
                        // For example, if actions A and B already use F and F is bound to C, all
                        // three keep F and the message lists A and B.
                        for (int a = 0; a < RecordSettings.ReplayKeyActions.Length; a++)
                        {
                            ReplayKeyAction other = RecordSettings.ReplayKeyActions[a];
                            if (other != action && RecordSettings.GetReplayKey(other) == key)
                            {
                                if (shared.Length > 0)
                                {
                                    shared.Append("、");
                                }

                                shared.Append(RecordSettings.ReplayKeyName(other));
                            }
                        }

                        // Clearing _rebindAction right after saving ends rebind mode, so later key
                        // presses go back to their normal handling.
                        RecordSettings.SetReplayKey(action, key);
                        _rebindAction = null;
                        string message = "已将「" + RecordSettings.ReplayKeyName(action) + "」绑定为 " +
                                         RecordSettings.KeyDisplayName(key) + "。";
                        if (shared.Length > 0)
                        {
                            message += " 注意: 该键也用于「" + shared + "」，同时按下会触发多个动作。";
                        }

                        SetStatus(message);
                        RebuildWindow();
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure also clears _rebindAction, so the menu cannot stay stuck waiting for
                // a key.
                Plugin.Log?.LogWarning("按键重绑失败: " + ex.Message);
                _rebindAction = null;
                SetStatus("改键失败: " + ex.Message);
                RebuildWindow();
                return true;
            }

            // No bindable key went down this frame. The action stays armed and the next frame
            // tries again.
            return false;
        }

        /// <summary>
        /// Builds the list of candidate keys lazily, once. The result is cached even if enumeration
        /// threw partway, so a failure leaves a shorter or empty list and the work is not retried.
        /// </summary>
        private static void EnsureBindableKeys()
        {
            if (_bindableKeys != null)
            {
                return;
            }

            List<KeyCode> list = new List<KeyCode>();
            try
            {
                Array values = Enum.GetValues(typeof(KeyCode));
                for (int i = 0; i < values.Length; i++)
                {
                    KeyCode key = (KeyCode)values.GetValue(i);
                    if (key == KeyCode.None || key == KeyCode.Escape)
                    {
                        continue;
                    }

                    int code = (int)key;
                    // This inclusive range holds seven key codes.
                    if (code >= 323 && code <= 329)
                    {
                        continue; // Mouse0~Mouse6 是鼠标键，不让当按键用
                    }

                    // Removes joystick button codes by their enum name prefix rather than by
                    // numeric range.
                    if (key.ToString().StartsWith("Joystick", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    list.Add(key);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("枚举可绑定按键失败: " + ex.Message);
            }

            _bindableKeys = list.ToArray();
        }

        /// <summary>
        /// Returns recording paths sorted newest first. Top-level .peakrec files in OutputDirectory
        /// come first, plus recoverable journals when _showUnfinished is set. A missing directory
        /// or a failing journal listing just gives fewer entries, not an error. total always equals
        /// the returned array's length.
        /// </summary>
        private static string[] CollectFiles(out int total)
        {
            List<string> files = new List<string>();
            try
            {
                string[] found = Directory.GetFiles(OutputDirectory, "*.peakrec", SearchOption.TopDirectoryOnly);
                files.AddRange(found);
            }
            catch
            {
                // 目录尚不存在
            }

            if (_showUnfinished)
            {
                try
                {
                    files.AddRange(RecordJournal.ListRecoverable()); // 未完成 / 被崩溃打断的录制
                }
                catch
                {
                }
            }

            files.Sort((a, b) =>
            {
                try
                {
                    // Comparing b against a gives descending order, so the most recently written
                    // file comes first. If either timestamp can't be read, only that pair falls
                    // back to reverse ordinal path order.
                    return File.GetLastWriteTime(b).CompareTo(File.GetLastWriteTime(a));
                }
                catch
                {
                    return string.CompareOrdinal(b, a);
                }
            });

            total = files.Count;
            return files.ToArray();
        }

        /// <summary>内嵌脚本需要的文件列表。</summary>
        public static string[] ListFiles()
        {
            int total;
            return CollectFiles(out total);
        }


        /// <summary>
        /// One-line summary for the file list. A null manifest tells a journal apart from an
        /// unreadable file. The file size is added only when FileInfo succeeds. Any other exception
        /// is returned as the summary text, so listing never throws.
        /// </summary>
        private static string DescribeShort(string path)
        {
            try
            {
                RecordManifest manifest = RecordPack.ReadManifestAny(path);
                if (manifest == null)
                {
                    return RecordPack.IsJournalFile(path) ? "未完成的录制 (可直接回放)" : "无法读取清单";
                }

                string extra = "";
                try
                {
                    extra = "  " + FormatBytes(new FileInfo(path).Length);
                }
                catch
                {
                }

                return "[完整记录] " + FormatClock(manifest.durationMs) + "  " + Owners(manifest) + extra;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Two-line form for the selected file: the file name, then duration, players, and a
        /// crash-recovery tag when manifest.recovered is set. Errors are folded into the name line.
        /// </summary>
        private static string DescribeFile(string path)
        {
            try
            {
                RecordManifest manifest = RecordPack.ReadManifestAny(path);
                if (manifest == null)
                {
                    return Path.GetFileName(path) + "  (无法读取清单)";
                }

                return Path.GetFileName(path) + "\n" +
                       "录制模式: " + "完整记录" + "   时长: " + FormatClock(manifest.durationMs) + "   玩家: " + Owners(manifest) +
                       (manifest.recovered ? "   [崩溃恢复]" : "");
            }
            catch (Exception ex)
            {
                return Path.GetFileName(path) + "  (" + ex.Message + ")";
            }
        }

        /// <summary>
        /// Entries in players are split on ':' and the second part is shown, so "7:Alice" becomes
        /// "Alice" and "A:B:C" becomes "B". An entry with no colon is shown whole. At most six
        /// names are joined. With no players, ownerName is used, then a literal fallback for
        /// unknown.
        /// </summary>
        private static string Owners(RecordManifest manifest)
        {
            if (manifest.players == null || manifest.players.Length == 0)
            {
                if (!string.IsNullOrEmpty(manifest.ownerName))
                {
                    return manifest.ownerName;
                }

                return "未知";
            }

            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < manifest.players.Length && i < 6; i++)
            {
                if (builder.Length > 0)
                {
                    builder.Append(", ");
                }

                string[] parts = manifest.players[i].Split(':');
                builder.Append(parts.Length > 1 ? parts[1] : manifest.players[i]);
            }

            return builder.ToString();
        }



        // 选中一条记录时，提示它的 build 与当前游戏是否一致。
        private static void AddSelectedBuildMatch(string path)
        {
            RecordManifest manifest;
            try
            {
                manifest = RecordPack.ReadManifestAny(path);
            }
            catch (Exception ex)
            {
                AddInfo("无法读取这条记录的 build 信息: " + ex.Message);
                return;
            }

            if (manifest == null)
            {
                return;
            }

            string want = (manifest.buildId ?? "").Trim();
            if (want.Length == 0)
            {
                AddInfo("这条记录没有 build 信息（旧格式），无法精确判断它对应的游戏版本。");
                return;
            }

            string cur = "";
            try
            {
                cur = BuildFingerprint.Current.BuildId ?? "";
            }
            catch
            {
                cur = "";
            }

            // An empty current build ID never counts as a match, even against an empty record
            // value. That case is ruled out above, so here an unreadable current build falls
            // through to the warning.
            if (cur.Length > 0 && string.Equals(want, cur, StringComparison.OrdinalIgnoreCase))
            {
                AddInfo("当前游戏 build 与记录匹配，可以直接回放。");
                return;
            }

            AddInfo(cur.Length > 0
                ? "当前游戏 build 与记录不一致，直接回放可能错位。"
                : "无法读取当前游戏 build，无法确认与记录是否一致。");
        }

        // 回放页签里的 build 提示：记录与当前游戏不一致时提示画面/逻辑可能错位。
        private static void AddBuildMismatchInfo(RecordManifest manifest, string recordPath)
        {
            // Unlike AddSelectedBuildMatch, this accepts a null manifest, which it treats as
            // missing build info. It stays silent on a match and shows the same mismatch warning
            // whether the current build differs or could not be read.
            string want = manifest != null ? ((manifest.buildId ?? "").Trim()) : "";
            // 旧版记录没有 build 信息
            if (want.Length == 0)
            {
                AddInfo("记录没有 build 信息（旧格式）。");
                return;
            }

            string cur = "";
            try
            {
                cur = BuildFingerprint.Current.BuildId ?? "";
            }
            catch
            {
                cur = "";
            }

            if (cur.Length > 0 && string.Equals(want, cur, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            AddInfo("当前游戏 build 与记录不一致，画面/逻辑可能错位。");
        }

        // ===================================================================
        // 操作
        // ===================================================================

        public static void ToggleRecording()
        {
            // Stopping keeps the recorder's Data, which is why the stop message points to export.
            // Every path ends with RebuildWindow, so the button label follows the new state.
            PeakRecorder recorder = PeakRecorder.Instance;
            if (recorder == null)
            {
                SetStatus(Loc.T("Recorder Not Ready"));
                RebuildWindow();
                return;
            }

            if (recorder.IsRecording)
            {
                recorder.StopRecording();
                SetStatus("录制已停止, 数据已实时落盘, 可点击「打包并导出」保存为 .peakrec。");
            }
            else
            {
                bool ok = recorder.StartRecording();
                SetStatus(ok ? "录制已开始。" : "无法开始录制 (可能还没有角色)。");
            }

            RebuildWindow();
        }

        public static void DiscardCurrent()
        {
            PeakRecorder recorder = PeakRecorder.Instance;
            if (recorder == null)
            {
                SetStatus(Loc.T("Recorder Not Ready"));
                RebuildWindow();
                return;
            }

            // Recording is stopped before the journal and data are dropped, so nothing keeps
            // writing into what is being discarded.
            if (recorder.IsRecording)
            {
                recorder.StopRecording();
            }

            // 先收 journal: 否则 Discard 会把 _current 置空、data==null 后 StopRecording 里的 FinalizeToJournal
            // 再也不会跑，磁盘上的 journal 会一直残留，下次启动就会被误判成崩溃恢复记录
            RecordJournal.RemoveFile(recorder.JournalPath);
            recorder.Discard();
            SetStatus("已丢弃当前记录。");
            RebuildWindow();
        }

        public static void ExportCurrent()
        {
            PeakRecorder recorder = PeakRecorder.Instance;
            if (recorder == null || recorder.Data == null)
            {
                SetStatus("没有可导出的记录。");
                RebuildWindow();
                return;
            }

            // Export reads recorder.Data. Stopping first means the data is no longer being
            // recorded into while it is serialized. Because the data is the recorder's own, Export
            // also removes the journal afterwards.
            if (recorder.IsRecording)
            {
                recorder.StopRecording();
            }

            SetStatus(Export(recorder.Data));
            RebuildWindow();
        }


        /// <summary>录制结束后延迟导出: 不在回调里做全量序列化+压缩+写盘，导出与改判同帧写盘会卡住主线程。</summary>
        public static void QueueExport(RecordData data)
        {
            // Only one export can be pending. A second call before it runs replaces the first
            // data.
            _pendingExport = data;
            _pendingExportFrames = 5; // 延迟 5 帧再导出
        }

        /// <summary>
        /// Meant to be called once per frame. After QueueExport sets the counter to 5, calls one
        /// through five count it down from 5 to 0, and the sixth call exports.
        /// </summary>
        internal static void TickPendingExport()
        {
            if (_pendingExport == null) return;
            if (_pendingExportFrames > 0) { _pendingExportFrames--; return; }
            // The field is cleared before Export runs, so a throwing export is not retried on
            // every later tick.
            RecordData data = _pendingExport; _pendingExport = null;
            try
            {
                long t = Stopwatch.GetTimestamp();
                string msg = Export(data);
                // Stopwatch timestamps are in ticks. Multiplying by 1000 and dividing by Frequency
                // gives milliseconds.
                long elapsed = (long)((Stopwatch.GetTimestamp() - t) * 1000.0 / Stopwatch.Frequency);
                Plugin.Log?.LogInfo($"[结束体检] 导出完成({elapsed}ms): {msg}");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[结束体检] 导出失败: " + ex.Message);
            }
        }

        /// <summary>退出游戏时立即把待导出的记录落盘: 导出被 5 帧延迟推迟，触发后立刻退出就会整份记录丢失。</summary>
        public static void FlushPendingExport()
        {
            // Skips the remaining frame delay and exports at once. Clearing the field first means
            // a later TickPendingExport can't export the same data again.
            RecordData data = _pendingExport;
            if (data == null) return;
            _pendingExport = null;
            _pendingExportFrames = 0;
            try
            {
                string msg = Export(data);
                Plugin.Log?.LogInfo("[结束体检] 立即导出完成: " + msg);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[结束体检] 立即导出失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 菜单开着时收到 Esc: 关闭菜单并吞掉这一次 Esc，让游戏不再响应 (不会弹出系统菜单)。
        /// 返回 true 表示本次 Esc 已被处理。
        /// </summary>
        public static bool HandleEscape()
        {
            // When the menu is closed, Esc is returned unhandled so the game's own handling runs.
            if (!WindowOpen)
            {
                return false;
            }

            try
            {
                CloseWindow();
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("关闭 PeakRecord 菜单失败: " + ex.Message);
                // If closing throws, the window reference is still dropped, and Esc is still
                // reported as handled.
                _window = null;
            }

            return true; // 吞掉 Esc，不再传递给游戏
        }

        /// <summary>
        /// Writes data to a new .peakrec in OutputDirectory and returns a status string. Failures
        /// are logged and returned as text rather than thrown. The name is the sanitized owner
        /// name, local time to the second, and up to the first eight characters of sessionId. A
        /// five-character session ID is used whole, and an empty one becomes "session".
        /// </summary>
        public static string Export(RecordData data)
        {
            try
            {
                // 密码可选(空 = 不加密)，从 RecordSettings 读取。
                string password = RecordSettings.PackPassword;
                bool encrypted = !string.IsNullOrEmpty(password);

                string suffix = string.IsNullOrEmpty(data.Manifest.sessionId)
                    ? "session"
                    : data.Manifest.sessionId.Substring(0, Mathf.Min(8, data.Manifest.sessionId.Length));
                string fileName = string.Format("{0}_{1:yyyyMMdd_HHmmss}_{2}{3}",
                    RecordPack.SanitizeFileName(data.Manifest.ownerName),
                    DateTime.Now, suffix, ".peakrec");
                string path = Path.Combine(OutputDirectory, fileName);

                // Compression algorithm, compression mode and password come from the settings at
                // the moment of export, not from the file the data was loaded from.
                RecordPack.Save(path, data, password,
                    RecordSettings.CompressionAlgorithmValue,
                    RecordSettings.CompressionModeValue,
                    encrypted);
                Plugin.Log?.LogInfo("记录已导出: " + path);
                // The new file becomes the selection, so the file list shows it selected after the
                // rebuild.
                _selectedPath = path;

                // 导出即落盘成 .peakrec，崩溃兜底用的 journal 已无用武之地 —— 删掉，避免下次启动
                // 把这份已完整导出的记录又当成"崩溃恢复"捞出来
                PeakRecorder recorder = PeakRecorder.Instance;
                // The reference check limits journal removal to exports of the recorder's live
                // data. Re-exporting a loaded file or a merge leaves the journal alone.
                if (recorder != null && data == recorder.Data && !string.IsNullOrEmpty(recorder.JournalPath))
                {
                    RecordJournal.RemoveFile(recorder.JournalPath);
                }

                return (encrypted ? "已加密导出: " : "已导出: ") + Path.GetFileName(path);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError("导出失败: " + ex);
                return "导出失败: " + ex.Message;
            }
        }

        /// <summary>
        /// Loads the selected file with the current password and writes it out again through
        /// Export. The result is a new file with a new name, packed with the current compression
        /// and password settings.
        /// </summary>
        private static void ExportSelectedFile()
        {
            string error;
            RecordData data = RecordPack.LoadAny(_selectedPath, RecordSettings.PackPassword, out error);
            if (data == null)
            {
                SetStatus("读取失败: " + error);
                RebuildWindow();
                return;
            }

            SetStatus(Export(data));
            RebuildWindow();
        }

        /// <summary>
        /// Deleting takes two calls. A call with confirmed false only stores _pendingDelete and
        /// asks for another click. The confirmed call deletes _selectedPath and clears
        /// _pendingDelete whatever the outcome.
        /// </summary>
        public static void DeleteSelected(bool confirmed)
        {
            if (string.IsNullOrEmpty(_selectedPath))
            {
                SetStatus("请先选择一个文件。");
                RebuildWindow();
                return;
            }

            if (!confirmed)
            {
                _pendingDelete = _selectedPath;
                SetStatus("再次点击同一按钮即可删除: " + Path.GetFileName(_selectedPath));
                RebuildWindow();
                return;
            }

            string path = _selectedPath;
            _pendingDelete = "";
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                    Plugin.Log?.LogInfo("已删除记录文件: " + path);
                    // The selection is cleared only after a real delete. For a missing file, the
                    // stale path stays selected.
                    _selectedPath = "";
                    SetStatus("已删除: " + Path.GetFileName(path));
                }
                else
                {
                    SetStatus("文件不存在: " + Path.GetFileName(path));
                }
            }
            catch (Exception ex)
            {
                SetStatus("删除失败: " + ex.Message);
            }

            RebuildWindow();
        }

        public static void MergeAll()
        {
            // Uses the same list as the menu, so journals are included only when _showUnfinished
            // is set. The merged file goes into the same directory, so a later merge loads it as
            // well.
            string[] files = ListFiles();
            if (files.Length == 0)
            {
                SetStatus("目录内没有记录文件。");
                RebuildWindow();
                return;
            }

            string password = RecordSettings.PackPassword;
            List<RecordData> loaded = new List<RecordData>();
            StringBuilder failed = new StringBuilder();
            for (int i = 0; i < files.Length; i++)
            {
                // 合并进行时跳过正在录制的 journal —— 它半截会被读成"没回放数据"，合并产物里还要混进一个空的玩家名
                if (RecordPack.IsJournalFile(files[i])
                    && PeakRecorder.Instance != null && PeakRecorder.Instance.IsRecording)
                {
                    continue;
                }

                string error;
                RecordData data = RecordPack.LoadAny(files[i], password, out error);
                if (data == null)
                {
                    failed.Append(" ").Append(Path.GetFileName(files[i])).Append(": ").Append(error);
                    continue;
                }

                loaded.Add(data);
            }

            if (loaded.Count == 0)
            {
                SetStatus("没有成功读取任何文件。" + failed);
                RebuildWindow();
                return;
            }

            // Export's return value is a status text, not a path. It is embedded in the message as
            // is, and files that failed to load are listed after it.
            string path = Export(RecordPack.Merge(loaded));
            string message = string.Format("合并 {0} 个文件完成。 {1}", loaded.Count, path);
            if (failed.Length > 0)
            {
                message += "\n以下文件读取失败:" + failed;
            }

            SetStatus(message);
            RebuildWindow();
        }

        public static void VerifySelected()
        {
            if (string.IsNullOrEmpty(_selectedPath))
            {
                SetStatus("请先选择一个文件。");
                RebuildWindow();
                return;
            }

            string error;
            RecordData data = RecordPack.LoadAny(_selectedPath, RecordSettings.PackPassword, out error);
            if (data == null)
            {
                SetStatus("读取失败: " + error);
                RebuildWindow();
                return;
            }

            // The verify result is shown only through the two-line status bar, so long reports are
            // cut there.
            SetStatus(RecordPack.Verify(data).Text());
            RebuildWindow();
        }

        public static void ReplaySelected()
        {
            if (string.IsNullOrEmpty(_selectedPath))
            {
                SetStatus("请先选择一个文件。");
                RebuildWindow();
                return;
            }

            string error;
            RecordData data = RecordPack.LoadAny(_selectedPath, RecordSettings.PackPassword, out error);
            if (data == null)
            {
                SetStatus("读取失败: " + error);
                RebuildWindow();
                return;
            }

            // The window is closed before the replay starts, and playback always begins at 0.
            CloseWindow();
            ReplayEngine.StartFromMenu(data, 0f);
        }


        // 内嵌脚本用: 直接按路径开始回放，绕开菜单列表
        public static void StartReplayFromPath(string path)
        {
            // Every failure is logged and never thrown, including load errors and a missing path.
            // On success the path also becomes the menu selection.
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    Plugin.Log?.LogWarning("[自动回放] 失败: 记录文件不存在: " + path);
                    return;
                }
                string error;
                RecordData data = RecordPack.LoadAny(path, RecordSettings.PackPassword, out error);
                if (data == null)
                {
                    Plugin.Log?.LogWarning("[自动回放] 读取失败: " + (error ?? "未知错误") + "  文件: " + path);
                    return;
                }
                _selectedPath = path;
                CloseWindow();
                ReplayEngine.StartFromMenu(data, 0f);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError("[自动回放] 异常: " + ex);
            }
        }

        private static void SetStatus(string text)
        {
            // Text is localized, then trimmed. If the status label exists it updates in place. If
            // not, _status keeps the text for the next build.
            _status = TrimForStatus(Loc.Tr(text));
            if (_statusText != null)
            {
                _statusText.text = _status;
            }
        }

        /// <summary>状态条只显示简短提示 —— 长文本截断，最多保留两行。</summary>
        private static string TrimForStatus(string text)
        {
            // Removes carriage returns, caps the text at 200 characters with a marker, then cuts
            // before the second newline. For example, "a\nb\nc" becomes "a\nb …". The
            // 200-character cap is applied before the line cut.
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }

            string s = text.Replace("\r", "");
            if (s.Length > 200)
            {
                s = s.Substring(0, 200) + " …(详见日志)";
            }

            int lines = 0;
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '\n')
                {
                    lines++;
                    if (lines >= 2)
                    {
                        return s.Substring(0, i) + " …";
                    }
                }
            }

            return s;
        }


        /// <summary>
        /// Updates existing text objects in place without rebuilding, so text the player is typing
        /// is kept. In the replay context it shows playhead, duration, play state, speed and marker
        /// count. Otherwise it shows recorder state and, while recording, sample, event, track and
        /// journal counters.
        /// </summary>
        private static void RefreshLiveText()
        {
            if (_identifyText != null)
            {
                SetLiveText(_identifyText, Identify.Describe());
            }

            if (_liveText == null)
            {
                return;
            }

            if (_context == Context.Replay)
            {
                ReplayEngine engine = ReplayEngine.Instance;
                if (engine == null || !engine.Active)
                {
                    SetLiveText(_liveText, "回放已结束");
                    return;
                }

                int markers = GetTimelineMarkersSafe().Count;
                SetLiveText(_liveText,
                    "回放中  " + FormatClock(engine.PlayheadMs) + " / " + FormatClock(engine.DurationMs) + "   " +
                    (engine.Playing ? "播放" : "暂停") + "   " + RecordSettings.ReplaySpeedValue.ToString("0.##") + "x   标记 " + markers + " 个\n" +
                    "拖动时间轴只选择目标，点「确认跳转」后才会生效；下方标记/篝火按钮需点两次确认。");
                return;
            }

            PeakRecorder recorder = PeakRecorder.Instance;
            if (recorder == null)
            {
                SetLiveText(_liveText, "录制器未初始化");
                return;
            }

            if (!recorder.IsRecording)
            {
                SetLiveText(_liveText, "未在录制。主菜单：文件 / 全部设置。");
                return;
            }

            // 录制中: 仅刷新采样项 (禁止 RebuildWindow，否则会把玩家刚填的「起止秒数」全部冲掉)
            RecordData data = recorder.Data;
            if (data == null)
            {
                SetLiveText(_liveText, "录制中 (正在准备数据…)");
                return;
            }

            string journalPath = RecordJournal.Active ? System.IO.Path.GetFileName(RecordJournal.CurrentPath) : "无";
            SetLiveText(_liveText,
                "录制中  时长 " + FormatClock(data.DurationMs) + "   采样 " + data.SampleCount +
                "   网络事件 " + data.NetEvents.Count + "   玩家 " + data.Tracks.Count + "\n" +
                "实时落盘: " + journalPath +
                "   (增量 journal 已追加 " + RecordJournal.WriteCount + " 批, 主线程切片 " + RecordJournal.LastSnapshotMs + "ms)");
        }

        /// <summary>
        /// Queues a standard row: a fixed-height background split into a label area at 0–0.46 and a
        /// control area at 0.47–1. An exception from builder is logged and the row is still
        /// attached, so a failing row appears empty instead of removing later rows. Without
        /// _content the row is left unparented.
        /// </summary>
        private static void Row(Action<GameObject, RectTransform, RectTransform> builder)
        {
            _rowBuilders.Add(delegate
            {
                GameObject row = NewRect("Row", null);
                LayoutElement layout = row.AddComponent<LayoutElement>();
                layout.minHeight = RowHeight;
                layout.preferredHeight = RowHeight;
                layout.flexibleHeight = 0f;
                AddImage(row, new Color(0.13f, 0.13f, 0.15f, 0.92f));
                RectTransform rect = row.GetComponent<RectTransform>();
                RectTransform label = CreateArea(rect, 0f, 0.46f, 0f);
                RectTransform control = CreateArea(rect, 0.47f, 1f, 0f);
                try
                {
                    builder(row, label, control);
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogWarning("构建菜单行失败: " + ex.Message);
                }

                if (_content != null)
                {
                    row.transform.SetParent(_content, false);
                }
            });
        }

        /// <summary>
        /// Queues a full-width button row. The button label is left-aligned, padded, single-line
        /// and ellipsized so long file names fit.
        /// </summary>
        private static void FullButtonRow(string text, Color color, Action onClick)
        {
            _rowBuilders.Add(delegate
            {
                GameObject row = NewRect("FullRow", null);
                LayoutElement layout = row.AddComponent<LayoutElement>();
                layout.minHeight = RowHeight;
                layout.preferredHeight = RowHeight;
                layout.flexibleHeight = 0f;
                Button button = MakeButton(row.transform, text, color, onClick, true);
                TMP_Text label = button.GetComponentInChildren<TMP_Text>();
                if (label != null)
                {
                    label.alignment = TextAlignmentOptions.Left;
                    SetStretch(label.rectTransform, Pad, 4f, Pad, 4f);
                    label.enableWordWrapping = false;
                    label.overflowMode = TextOverflowModes.Ellipsis;
                    label.fontSize = 19f;
                }

                if (_content != null)
                {
                    row.transform.SetParent(_content, false);
                }
            });
        }

        /// <summary>
        /// Runs queued builders in order. Each one is guarded, so one failure does not stop later
        /// rows.
        /// </summary>
        private static void EmitRows()
        {
            for (int i = 0; i < _rowBuilders.Count; i++)
            {
                try
                {
                    _rowBuilders[i]();
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogWarning("输出菜单行失败: " + ex.Message);
                }
            }
        }

        private static void CreateRowLabel(RectTransform area, string text)
        {
            // An empty label creates no text object, which leaves the label area blank.
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            TMP_Text label = AddText(area.gameObject, text, 21f, TextAnchor.MiddleLeft);
            SetStretch(label.rectTransform, 12f, 5f, 10f, 5f);
            label.enableWordWrapping = true;
            // Auto-sizing shrinks the text from 21 down to 15 before it wraps or truncates.
            label.enableAutoSizing = true;
            label.fontSizeMin = 15f;
            label.fontSizeMax = 21f;
            label.overflowMode = TextOverflowModes.Ellipsis;
        }


        private static void AddHeader(string text)
        {
            _rowBuilders.Add(delegate
            {
                // Headers are taller than normal rows (preferred 46, minimum 40), and no flexible
                // height is set.
                GameObject obj = NewRect("Header", null);
                LayoutElement layout = obj.AddComponent<LayoutElement>();
                layout.preferredHeight = 46f;
                layout.minHeight = 40f;
                AddImage(obj, new Color(0.20f, 0.25f, 0.32f, 0.95f));
                TMP_Text label = AddText(obj, text, 23f, TextAnchor.MiddleLeft);
                SetStretch(label.rectTransform, 18f, 4f, 18f, 4f);
                label.color = new Color(0.85f, 0.92f, 1f, 1f);
                label.fontStyle = FontStyles.Bold;
                if (_content != null)
                {
                    obj.transform.SetParent(_content, false);
                }
            });
        }
    }
}
