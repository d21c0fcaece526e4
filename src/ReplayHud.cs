/*
 * Draws the replay overlay once per IMGUI pass: DrawOnGui returns early while no replay engine is
 * active, keeps only the seek progress panel while the mod window or the game's pause menu is
 * open, and otherwise advances the event feed and draws each enabled panel under a translation
 * matrix taken from PanelOffset. Every panel records its rectangle, in its own untranslated
 * coordinates, into _hudPanelRects during the frame. Adjust mode then outlines and hit-tests those
 * rectangles, so HandleHudAdjust must run after the panels are drawn. A left-button drag becomes a
 * live offset that is saved through RecordSettings when a button is released. Player rows read
 * live character data through a per-character snapshot refreshed at a capped rate, and bar colours
 * are read once from the game's own UI widgets, with fixed colours as fallback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace PeakRecord
{
    /// <summary>
    /// 回放模式下的信息覆盖层：时间/倍速、附近玩家（状态、物品、状态条）、事件列表、时间轴、
    /// 提示消息、跳转进度与结束面板；支持拖动调整各面板位置。
    /// </summary>
    public sealed class ReplayHud : MonoBehaviour
    {
        /// <summary>
        /// Null until the first EnsureStyles call. That method checks this field alone to decide
        /// whether the styles are already built, so it must stay the first style assigned there.
        /// </summary>
        private GUIStyle _label;
        private GUIStyle _title;
        private GUIStyle _box;
        /// <summary>
        /// Index into engine.Data.Events of the next event not yet pushed to the feed. AdvanceFeed
        /// moves it back when the playhead moves backwards.
        /// </summary>
        private int _lastShownEvent;

        // 时间轴标记缓存：每秒最多向引擎重新取一次
        private ReplayEngine _timelineMarkersFor;
        /// <summary>
        /// Starting at float.MinValue makes the first GetTimelineMarkers call refetch, because now
        /// minus this value is far above one second.
        /// </summary>
        private float _timelineMarkersAt = float.MinValue;
        /// <summary>
        /// Cleared and refilled in place on each refresh and returned directly, so callers see the
        /// cached contents rather than a copy.
        /// </summary>
        private readonly List<ReplayEngine.TimelineMarkerInfo> _timelineMarkers = new List<ReplayEngine.TimelineMarkerInfo>(64);
        /// <summary>
        /// Shared by BuildStatusBarText, DescribeLiveStatuses and DrawPlayers. Each user resets
        /// Length to 0 and calls ToString before the next user runs, so the order of those calls
        /// matters.
        /// </summary>
        private readonly StringBuilder _builder = new StringBuilder();
        /// <summary>
        /// Rectangles of the panels drawn in the current frame, in panel-local coordinates before
        /// the drag offset is applied. DrawOnGui clears the list at the start of each pass.
        /// </summary>
        private readonly List<HudPanelRect> _hudPanelRects = new List<HudPanelRect>(8);
        /// <summary>
        /// Keyed by Character.GetInstanceID(). GetLiveSnapshot replaces an entry when the Character
        /// stored under that ID is no longer the same object.
        /// </summary>
        private readonly Dictionary<int, LiveSnapshot> _liveSnapshots = new Dictionary<int, LiveSnapshot>(8);

        /// <summary>
        /// Per-character copy of stamina, extra stamina, petrify and status values. GetLiveSnapshot
        /// refreshes it at the configured rate so the bars do not read the character on every draw.
        /// </summary>
        private sealed class LiveSnapshot
        {
            public Character Character;
            public float Stamina, ExtraStamina, Petrify;
            /// <summary>
            /// float.MinValue makes the first GetLiveSnapshot call on a new snapshot read the
            /// character immediately.
            /// </summary>
            public float RefreshedAt = float.MinValue;
            /// <summary>
            /// Fixed at 15 slots to line up with StatusNames and StatusColors. Extra game values
            /// beyond 15 are ignored, and missing ones are zeroed on each refresh.
            /// </summary>
            public readonly float[] Statuses = new float[15];
            /// <summary>
            /// Defaults to 1 so the stamina text has a maximum to show before the first successful
            /// read.
            /// </summary>
            public float MaxStamina = 1f;
        }

        // 状态条仿原版 BarAffliction（黑色半透明衬底 + 彩色占用比例）：
        // 体力(绿) → 15 种状态效果按 CharacterAfflictions.STATUSTYPE 顺序 → 额外体力(金, 底部条) → 石化(蓝紫, 底部条)
        private static readonly Color[] StatusColors = new Color[]
        {
            new Color(0.90f, 0.25f, 0.25f), // Injury
            new Color(0.95f, 0.60f, 0.20f), // Hunger
            new Color(0.35f, 0.70f, 0.95f), // Cold
            new Color(0.60f, 0.30f, 0.80f), // Poison
            new Color(0.95f, 0.45f, 0.70f), // Crab
            new Color(0.50f, 0.20f, 0.60f), // Curse
            new Color(0.40f, 0.50f, 0.90f), // Drowsy
            new Color(0.70f, 0.70f, 0.70f), // Weight
            new Color(1.00f, 0.45f, 0.15f), // Hot
            new Color(0.30f, 0.60f, 0.30f), // Thorns
            new Color(0.70f, 0.85f, 0.30f), // Spores
            new Color(0.90f, 0.90f, 0.90f), // Web
            new Color(0.60f, 0.45f, 0.30f), // Arrow
            new Color(0.55f, 0.55f, 0.60f), // Petrify
            new Color(0.35f, 0.80f, 0.40f), // Weakness
        };
        /// <summary>
        /// One-character labels, indexed the same way as LiveSnapshot.Statuses, used in the status
        /// text built by BuildStatusBarText and DescribeLiveStatuses.
        /// </summary>
        private static readonly string[] StatusNames = new string[]
        {
            "伤", "饿", "冷", "毒", "蟹", "咒", "困", "重", "热", "刺", "孢", "网", "箭", "石", "捕"
        };
        /// <summary>
        /// Fallback colours. EnsureNativeColors overwrites them with colours read from the game's
        /// stamina and petrify bars when those can be found.
        /// </summary>
        private Color _nativeStaminaColor = new Color(0.55f, 0.90f, 0.45f);
        private Color _nativeExtraStaminaColor = new Color(1.00f, 0.85f, 0.30f);
        private Color _nativePetrifyColor = new Color(0.62f, 0.62f, 0.72f);
        /// <summary>
        /// Null until EnsureNativeColors runs. After that it maps a status index to the icon colour
        /// of the matching game BarAffliction, and it may be empty.
        /// </summary>
        private Dictionary<int, Color> _nativeStatusColors;

        // 物品图标缓存（按物品 ID），取自 UIData.GetIcon()。
        private static readonly Dictionary<ushort, Texture2D> IconCache = new Dictionary<ushort, Texture2D>();

        // ---------------- HUD 拖动定位 ----------------
        private GUIStyle _tiny, _tiny2, _tiny3, _toastStyle, _modalTitle, _modalText, _hudHint, _barText, _barTextLarge, _timelineText;
        /// <summary>
        /// Panel currently being dragged; meaningful only while _hudDragging is true.
        /// </summary>
        private HudPanel _hudDragPanel;
        private bool _hudDragging;
        /// <summary>
        /// Mouse position and saved offset captured at mouse-down. The live offset is computed
        /// relative to them on every later event.
        /// </summary>
        private Vector2 _hudDragStartMouse;
        private Vector2 _hudDragStartOffset;
        /// <summary>
        /// Offset drawn for the dragged panel in place of the saved one. PanelOffset returns it
        /// while the drag lasts, and SaveHudDrag persists it when the drag ends.
        /// </summary>
        private Vector2 _hudLiveOffset;
        /// <summary>
        /// Static throttle state for LogHudError: the last logged message and the time before which
        /// the same message is suppressed.
        /// </summary>
        private static float _nextHudErrorLogAt;
        private static string _lastHudErrorText;
        /// <summary>
        /// True when HUD adjusting is enabled, the HUD is visible, no mod window or pause menu is
        /// open, the engine is active, and the right mouse button is held. Any exception while
        /// reading these counts as false.
        /// </summary>
        internal static bool IsAdjustModeActive
        {
            get
            {
                try
                {
                    if (!RecordSettings.HudAdjustEnabled || !RecordSettings.HudVisible)
                    {
                        return false;
                    }
                    if (RecordUI.WindowOpen || ReplayView.IsNativePauseOpen)
                    {
                        return false;
                    }
                    var engine = ReplayEngine.Instance;
                    return engine != null && engine.Active && Input.GetMouseButton(1);
                }
                catch
                {
                    return false;
                }
            }
        }

        // 每帧绘制 HUD；结束后恢复 GUI.matrix 并统计 OnGUI 耗时。
        private void OnGUI()
        {
            // Timestamp in Stopwatch ticks. The finally block converts the elapsed ticks to
            // milliseconds as ticks × 1000 / Frequency; for example, 25,000 ticks at a frequency
            // of 10,000,000 report 2.5 ms.
            long tick = Stopwatch.GetTimestamp();
            // Panel draws replace GUI.matrix. Restoring it in finally keeps a failed panel from
            // leaving a translated matrix behind for the rest of the frame.
            Matrix4x4 old = GUI.matrix;
            try { DrawOnGui(); }
            catch (Exception ex) { LogHudError("OnGUI", ex); }
            finally
            {
                GUI.matrix = old;
                ReplayEngine.AddOnGuiMs((Stopwatch.GetTimestamp() - tick) * 1000.0 / Stopwatch.Frequency);
            }
        }

        /// <summary>
        /// Builds a key from the exception type and message. The same key is logged at most once
        /// per 5 seconds, while a different key logs at once and restarts the window. For example,
        /// the same error logs at t=10, is skipped at t=12, and logs again at t=15.1. Failures
        /// inside the logging itself are swallowed.
        /// </summary>
        private static void LogHudError(string where, Exception ex)
        {
            try
            {
                // OnGUI 每帧都会重试；同一异常最多每 5 秒记一次，避免日志海量刷屏。
                float now = UnityEngine.Time.unscaledTime;
                string text = ex.GetType().Name + ": " + ex.Message;
                if (text == _lastHudErrorText && now < _nextHudErrorLogAt)
                {
                    return;
                }
                _nextHudErrorLogAt = now + 5f;
                _lastHudErrorText = text;
                Plugin.Log?.LogWarning($"[HUD] {where} 绘制异常(本帧已跳过): {ex}");
            }
            catch { }
        }
        /// <summary>
        /// Layout is computed against the raw screen size in pixels, with no UI scaling.
        /// </summary>
        private float HudViewWidth => Screen.width;
        private float HudViewHeight => Screen.height;

        /// <summary>
        /// Runs in a fixed order: early exits, style setup, feed advance, the toggled panels,
        /// system messages, then the adjust outlines, drag handling and hint.
        /// </summary>
        private void DrawOnGui()
        {
            var engine = ReplayEngine.Instance;
            if (engine == null || !engine.Active)
            {
                // Drops any drag without saving, because nothing is drawn and no panel can be hit.
                CancelHudDrag(restore: false);
                return;
            }

            EnsureStyles();
            // Cleared before any panel adds its rectangle, so hit testing and outlines see only
            // panels drawn in this pass.
            _hudPanelRects.Clear();

            // 菜单/暂停菜单打开时整套 HUD 让位，只保留跳转进度。
            if (RecordUI.WindowOpen || ReplayView.IsNativePauseOpen)
            {
                CancelHudDrag(restore: false);
                // While a menu covers the HUD, the seek progress panel is still drawn so a running
                // seek stays visible.
                if (engine.SeekInProgress) DrawSeekOverlay(engine);
                return;
            }
            if (!RecordSettings.HudVisible)
            {
                CancelHudDrag(restore: false);
                return;
            }

            // Advances the feed before DrawFeedPanel so events reached this frame show at once.
            // The separate try keeps a failing event description from stopping the panels.
            try { AdvanceFeed(engine); } catch (Exception ex) { LogHudError("事件推进", ex); }

            if (RecordSettings.HudShowInfo) DrawInfoPanel(engine);
            // The player panel appears only in first-person camera mode, in addition to its own
            // toggle.
            if (RecordSettings.HudShowPlayers && ReplayCameraController.Mode == ReplayCameraController.ViewMode.FirstPerson) DrawPlayersPanel(engine);
            if (RecordSettings.HudShowFeed) DrawFeedPanel(engine);
            if (RecordSettings.HudShowTimeline) DrawTimelinePanel(engine);
            // Toasts, the end panel and the seek overlay are not tied to the four panel toggles.
            // They depend only on HudVisible and their own settings or state.
            DrawSystemMessages(engine);

            // A drag that is already running is still handled by HandleHudAdjust when adjust mode
            // reads false, and that method ends it once either mouse button is released.
            bool adjust = IsAdjustModeActive;
            if (adjust) DrawHudAdjustOverlays();
            else if (!_hudDragging) CancelHudDrag(true);
            // Must come after the panels above, because hit testing reads the rectangles they just
            // recorded.
            HandleHudAdjust(adjust);
            // Drawn last so the hint sits above every panel.
            if (adjust) DrawHudAdjustHint();
        }

        /// <summary>
        /// Translates the GUI by the info panel's offset, so DrawInfo can lay out in fixed screen
        /// positions and still follow the user's drag.
        /// </summary>
        private void DrawInfoPanel(ReplayEngine engine)
        {
            Vector2 infoOffset = PanelOffset(HudPanel.Info);
            var infoMatrix = GUI.matrix;
            try
            {
                GUI.matrix = Matrix4x4.TRS(new Vector3(infoOffset.x, infoOffset.y, 0f), Quaternion.identity, Vector3.one);
                DrawInfo(engine);
            }
            catch (Exception ex) { LogHudError("Info 面板", ex); }
            finally { GUI.matrix = infoMatrix; }
        }
        /// <summary>
        /// Same translate-and-restore pattern as DrawInfoPanel, using the Players panel offset.
        /// </summary>
        private void DrawPlayersPanel(ReplayEngine engine)
        {
            Vector2 playersOffset = PanelOffset(HudPanel.Players);
            var playersMatrix = GUI.matrix;
            try
            {
                GUI.matrix = Matrix4x4.TRS(new Vector3(playersOffset.x, playersOffset.y, 0f), Quaternion.identity, Vector3.one);
                DrawPlayers(engine);
            }
            catch (Exception ex) { LogHudError("Players 面板", ex); }
            finally { GUI.matrix = playersMatrix; }
        }
        /// <summary>
        /// Same pattern for the event feed. DrawFeedBox reads the feed list itself and does not
        /// need the engine.
        /// </summary>
        private void DrawFeedPanel(ReplayEngine engine)
        {
            Vector2 feedOffset = PanelOffset(HudPanel.Feed);
            var feedMatrix = GUI.matrix;
            try
            {
                GUI.matrix = Matrix4x4.TRS(new Vector3(feedOffset.x, feedOffset.y, 0f), Quaternion.identity, Vector3.one);
                DrawFeedBox();
            }
            catch (Exception ex) { LogHudError("Feed 面板", ex); }
            finally { GUI.matrix = feedMatrix; }
        }
        /// <summary>
        /// Same pattern for the timeline panel.
        /// </summary>
        private void DrawTimelinePanel(ReplayEngine engine)
        {
            Vector2 timelineOffset = PanelOffset(HudPanel.Timeline);
            var timelineMatrix = GUI.matrix;
            try
            {
                GUI.matrix = Matrix4x4.TRS(new Vector3(timelineOffset.x, timelineOffset.y, 0f), Quaternion.identity, Vector3.one);
                DrawHudTimeline(engine);
            }
            catch (Exception ex) { LogHudError("Timeline 面板", ex); }
            finally { GUI.matrix = timelineMatrix; }
        }
        private void DrawSystemMessages(ReplayEngine engine)
        {
            // Toasts and the end panel reuse the Info panel's offset, so they move when the info
            // panel is dragged. They add no rectangle of their own, so they cannot be dragged
            // separately.
            Vector2 systemOffset = PanelOffset(HudPanel.Info);
            var systemMatrix = GUI.matrix;
            try
            {
                GUI.matrix = Matrix4x4.TRS(new Vector3(systemOffset.x, systemOffset.y, 0f), Quaternion.identity, Vector3.one);
                if (RecordSettings.HudShowToasts) DrawToasts(UnityEngine.Time.unscaledTime);
                if (engine.Ended) DrawEndPanel();
            }
            catch (Exception ex) { LogHudError("系统消息", ex); }
            finally { GUI.matrix = systemMatrix; }
            // Drawn after the matrix is restored, so the seek panel stays centred on the screen
            // whatever the info offset is.
            if (engine.SeekInProgress)
            {
                try { DrawSeekOverlay(engine); }
                catch (Exception ex) { LogHudError("跳转进度", ex); }
            }
        }

        /// <summary>
        /// Returns the live offset for the panel being dragged and the saved offset for every other
        /// panel. Drawing, outlines and hit testing all use it, so they agree during a drag.
        /// </summary>
        private Vector2 PanelOffset(HudPanel panel) =>
            _hudDragging && _hudDragPanel == panel
                ? _hudLiveOffset
                : RecordSettings.GetHudPanelOffset(panel);

        /// <summary>
        /// Records a panel's untranslated rectangle for this frame. The panel's offset is added
        /// later, when outlining and hit testing.
        /// </summary>
        private void AddPanelRect(HudPanel panel, Rect rect)
        {
            _hudPanelRects.Add(new HudPanelRect { Panel = panel, Rect = rect });
        }

        private struct HudPanelRect
        {
            public HudPanel Panel;
            public Rect Rect;
        }

        /// <summary>
        /// Builds all styles on first use. Creation happens inside the OnGUI path because GUI.skin
        /// is an IMGUI resource.
        /// </summary>
        private void EnsureStyles()
        {
            if (_label != null) return;
            _label = new GUIStyle(GUI.skin.label) { fontSize = 15, richText = true };
            _title = new GUIStyle(_label) { fontSize = 18, fontStyle = FontStyle.Bold };
            _box = new GUIStyle(GUI.skin.box) { alignment = TextAnchor.UpperLeft };
            _tiny = new GUIStyle(GUI.skin.label) { fontSize = 10, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(0, 0, 0, 0) };
            // 状态条上方的小字数值
            _tiny2 = new GUIStyle(GUI.skin.label)
            {
                fontSize = 12,
                richText = true,
                wordWrap = true,
                alignment = TextAnchor.UpperLeft,
                padding = new RectOffset(2, 2, 1, 1)
            };
            _tiny3 = new GUIStyle(GUI.skin.label)
            {
                fontSize = 10,
                richText = true,
                wordWrap = true,
                alignment = TextAnchor.UpperLeft,
                padding = new RectOffset(1, 1, 0, 0)
            };
            _toastStyle = new GUIStyle(_label) { alignment = TextAnchor.MiddleCenter, fontSize = 15, wordWrap = true, padding = new RectOffset(10, 10, 3, 3) };
            _modalTitle = new GUIStyle(_title) { fontSize = 22, alignment = TextAnchor.MiddleCenter };
            _modalText = new GUIStyle(_label) { fontSize = 15, alignment = TextAnchor.MiddleCenter };
            _hudHint = new GUIStyle(GUI.skin.box) { fontSize = 13, alignment = TextAnchor.MiddleCenter, richText = true, padding = new RectOffset(8, 8, 3, 3) };
            _barText = new GUIStyle(GUI.skin.label) { fontSize = 14, alignment = TextAnchor.MiddleLeft, richText = false, padding = new RectOffset(0, 0, 0, 0), clipping = TextClipping.Clip };
            _barTextLarge = new GUIStyle(_barText) { fontSize = 20, fontStyle = FontStyle.Bold };
            _timelineText = new GUIStyle(GUI.skin.label) { fontSize = 14, richText = true, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(0, 0, 0, 0) };

            // 游戏 CJK 字体应用到回放叠加 HUD 的所有样式，保证中文正常显示。
            Font cjk = RecordUI.GetImGuiCjkFont();
            // When the game's CJK font is unavailable, the styles keep the default skin font.
            if (cjk != null)
            {
                foreach (var s in new GUIStyle[] { _label, _title, _box, _tiny, _tiny2, _tiny3, _toastStyle, _modalTitle,
                                                   _modalText, _hudHint, _barText, _barTextLarge, _timelineText })
                    if (s != null) s.font = cjk;
            }
        }

        private void DrawInfo(ReplayEngine engine)
        {
            // Anchored 340 px from the right edge; on a 1920 px wide screen the panel starts at
            // x=1580, before the Info offset is added.
            Rect rect = new Rect(HudViewWidth - 340, 10, 330, 150);
            AddPanelRect(HudPanel.Info, rect);
            GUILayout.BeginArea(rect, _box);
            GUILayout.Label("<b>" + Loc.T("PEAK RECORD Replay") + "</b>", _title);
            // Playhead and duration are shown in seconds with one decimal; a playhead of 65432 ms
            // shows as 65.4s.
            GUILayout.Label($"时间 {engine.PlayheadMs / 1000f:F1}s / {engine.DurationMs / 1000f:F1}s   倍速 {RecordSettings.ReplaySpeedValue:F2}x", _label);
            GUILayout.Label($"玩家 {engine.Avatars.Count}   轨迹 {(RecordSettings.TrajectoryEnabled ? "开" : "关")}   HUD {(RecordSettings.HudVisible ? "开" : "关")}", _label);
            // The watched player's name is appended only when WatchedName is non-empty.
            GUILayout.Label("<color=#ffd479>视角 " + ReplayCameraController.ModeName() + (ReplayCameraController.WatchedName.Length > 0 ? " · " + ReplayCameraController.WatchedName : "") + "</color>", _label);
            GUILayout.EndArea();
        }

        /// <summary>
        /// Shows the bound key's display name, or a placeholder text when the action has no key.
        /// </summary>
        private static string KeyLabel(ReplayKeyAction action)
        {
            KeyCode key = RecordSettings.GetReplayKey(action);
            return key == KeyCode.None ? "未设置" : RecordSettings.KeyDisplayName(key);
        }

        /// <summary>
        /// Returns null when the avatar has no Character; DrawLiveStatusBars then draws a
        /// placeholder line.
        /// </summary>
        private LiveSnapshot GetLiveSnapshot(ReplayAvatar avatar)
        {
            Character c = avatar?.Character;
            if (c == null) return null;
            int id = c.GetInstanceID();
            if (!_liveSnapshots.TryGetValue(id, out LiveSnapshot snapshot) || snapshot.Character != c)
            {
                snapshot = new LiveSnapshot { Character = c };
                _liveSnapshots[id] = snapshot;
            }

            // The rate is clamped to 1–30 Hz. At 10 Hz a snapshot is reused until 0.1 s have
            // passed, and at 29.5 Hz or above the character is read on every call.
            float hz = Mathf.Clamp(RecordSettings.HudLiveRefreshHz, 1f, 30f);
            float now = UnityEngine.Time.unscaledTime;
            // 30 Hz 档每帧直读；低频档在间隔内直接返回缓存。
            if (hz < 29.5f && now - snapshot.RefreshedAt < 1f / hz) return snapshot;
            // The timestamp is set before reading, so a failed read still waits a full interval
            // before the next try.
            snapshot.RefreshedAt = now;
            try
            {
                // An exception partway through leaves the fields read so far updated and the rest
                // at their previous values.
                CharacterData data = c.data;
                if (data != null)
                {
                    snapshot.Stamina = data.currentStamina;
                    snapshot.ExtraStamina = data.extraStamina;
                    snapshot.Petrify = data.petrifyAmount;
                }
                snapshot.MaxStamina = c.GetMaxStamina();
                var aff = c.refs != null ? c.refs.afflictions : null;
                float[] statuses = aff == null ? null : aff.currentStatuses;
                // Copies the shorter of the two lengths and zeroes the remainder; with 12 game
                // statuses, slots 12–14 become 0, and with no afflictions component, every slot
                // becomes 0.
                int n = statuses == null ? 0 : Mathf.Min(snapshot.Statuses.Length, statuses.Length);
                for (int i = 0; i < n; i++) snapshot.Statuses[i] = statuses[i];
                for (int i = n; i < snapshot.Statuses.Length; i++) snapshot.Statuses[i] = 0f;
            }
            catch { }
            return snapshot;
        }

        /// <summary>
        /// Draws one stacked bar per player row: a main track of coloured segments, a thin lower
        /// bar for extra stamina and petrify, and optional value text.
        /// </summary>
        private void DrawLiveStatusBars(ReplayAvatar avatar)
        {
            var s = GetLiveSnapshot(avatar);
            float thickness = Mathf.Clamp(RecordSettings.HudStatusBarThickness, 4f, 48f);
            float extraThickness = Mathf.Clamp(RecordSettings.HudExtraBarThickness, 2f, 16f);
            bool showNumbers = RecordSettings.HudShowNumbers;
            // When this flag is true (thin track with numbers on), the text goes into a 15 px band
            // above the track; otherwise it is drawn over the track.
            bool numbersInside = showNumbers && thickness < 18f;
            float labelLift = numbersInside ? 15f : 0f;
            // Reserved height is lift + thickness + extra + 4; thickness 12, extra 6 with numbers
            // on gives 15+12+6+4 = 37. PlayersRowHeight sizes the panel from the same settings, so
            // changes here need the same change there.
            Rect area = GUILayoutUtility.GetRect(420, labelLift + thickness + extraThickness + 4f);
            // Nothing is drawn when the reserved rectangle is under 20 px wide.
            if (area.width < 20) return;
            // Makes sure the game colours were read before any segment picks its colour.
            EnsureNativeColors();

            Character c = avatar?.Character;
            // A missing snapshot, character, data or refs draws a placeholder text line in the
            // reserved space instead of bars.
            if (s == null || c == null || c.data == null || c.refs == null)
            {
                GUI.Label(new Rect(area.x, area.y, area.width, 18), "  (角色未就绪)", _label);
                return;
            }
            CharacterAfflictions aff = c.refs.afflictions;

            // 同一根条内，每种效果的结束位置就是下一条起点（非重叠色段）。
            var track = new Rect(area.x, area.y + labelLift, area.width, thickness);
            // A ratio of 1 fills the whole track with the dark colour, giving the empty
            // background.
            DrawBar(track, 1f, new Color(0.08f, 0.08f, 0.10f, 0.90f));

            float cursor = track.x;
            // Stamina is taken as a fraction of the track width, clamped to 0–1, and is not scaled
            // by MaxStamina.
            float staminaWidth = track.width * Mathf.Clamp01(s.Stamina);
            DrawBar(new Rect(cursor, track.y, staminaWidth, track.height), 1f, _nativeStaminaColor);
            cursor += staminaWidth;

            // Segments follow each other from the left; each status above 0.01 is clipped to the
            // room left. With a 420 px track, stamina 0.5 takes 210 px and hunger 0.3 takes 126 px
            // up to 336; cold 0.4 wants 168 px but gets 84, and the loop then stops.
            for (int i = 0; i < s.Statuses.Length && i < StatusNames.Length; i++)
            {
                float value = s.Statuses[i];
                if (value <= 0.01f) continue;
                float width = track.width * Mathf.Clamp01(value);
                if (cursor + width > track.x + track.width) width = Mathf.Max(0f, track.x + track.width - cursor);
                if (width <= 0.01f) break;
                DrawBar(new Rect(cursor, track.y, width, track.height), 1f, NativeStatusColor(aff, i));
                cursor += width;
            }

            // 底部细条：额外体力从左向右，石化从右向左。
            var lower = new Rect(area.x, track.y + track.height + 1f, area.width, extraThickness);
            var oldColor = GUI.color;
            GUI.color = new Color(0.05f, 0.05f, 0.07f, 0.70f);
            GUI.DrawTexture(lower, Texture2D.whiteTexture);
            // Extra stamina is stored as 0–1 and petrify as 0–100, hence the division by 100.
            float extra = Mathf.Clamp01(s.ExtraStamina);
            float petrify = Mathf.Clamp01(s.Petrify / 100f);
            if (extra > 0.001f)
            {
                GUI.color = _nativeExtraStaminaColor;
                GUI.DrawTexture(new Rect(lower.x, lower.y, lower.width * extra, lower.height), Texture2D.whiteTexture);
            }
            if (petrify > 0.001f)
            {
                // Petrify grows from the right end: Petrify 25 gives a quarter-width strip against
                // the right edge of the lower bar.
                float w = lower.width * petrify;
                GUI.color = _nativePetrifyColor;
                GUI.DrawTexture(new Rect(lower.x + lower.width - w, lower.y, w, lower.height), Texture2D.whiteTexture);
            }
            GUI.color = oldColor;

            // HUD 数值文字（体力 | 状态 | 额外体力 | 石化）：细条时画在条上方，否则叠在条内。
            if (!showNumbers) return;
            string numbers = BuildStatusBarText(s);
            if (numbersInside)
            {
                GUI.Label(new Rect(area.x, area.y, area.width, 14), numbers, _tiny2);
                return;
            }
            // Tracks 30 px or thicker get the larger bold text.
            var barLabel = thickness >= 30f ? _barTextLarge : _barText;
            // A black copy offset by one pixel right and down is drawn first as a shadow, then the
            // white text on top.
            GUI.color = new Color(0f, 0f, 0f, 0.80f);
            GUI.Label(new Rect(track.x + 5f, track.y + 1f, track.width - 8f, track.height - 1f), numbers, barLabel);
            GUI.color = new Color(1f, 1f, 1f, 0.96f);
            GUI.Label(new Rect(track.x + 4f, track.y, track.width - 8f, track.height - 1f), numbers, barLabel);
            GUI.color = oldColor;
        }
        /// <summary>
        /// Stamina and MaxStamina are shown ×100 and rounded; statuses above 0.01 as rounded
        /// percentages; extra stamina when its clamped value exceeds 0.005; petrify raw when above
        /// 0.5. Stamina 0.734, maximum 0.9 and hunger 0.25 give 73/90 followed by the hunger label
        /// and 25.
        /// </summary>
        private string BuildStatusBarText(LiveSnapshot snapshot)
        {
            _builder.Length = 0;
            _builder.Append("体力 ").Append(Mathf.RoundToInt(snapshot.Stamina * 100f)).Append('/').Append(Mathf.RoundToInt(snapshot.MaxStamina * 100f));
            for (int i = 0; i < snapshot.Statuses.Length && i < StatusNames.Length; i++)
            {
                if (snapshot.Statuses[i] <= 0.01f) continue;
                _builder.Append("  ").Append(StatusNames[i]).Append(' ').Append(Mathf.RoundToInt(snapshot.Statuses[i] * 100f));
            }
            float extra = Mathf.Clamp01(snapshot.ExtraStamina);
            if (extra > 0.005f) _builder.Append("  额外体力 ").Append(Mathf.RoundToInt(extra * 100f));
            if (snapshot.Petrify > 0.5f) _builder.Append("  石化 ").Append(Mathf.RoundToInt(snapshot.Petrify));
            return _builder.ToString();
        }
        /// <summary>
        /// Same content as BuildStatusBarText without stamina, using a 0.005 status threshold and
        /// separators only between entries. A null snapshot gives an empty string.
        /// </summary>
        private string DescribeLiveStatuses(LiveSnapshot snapshot)
        {
            if (snapshot == null) return "";
            _builder.Length = 0;
            for (int i = 0; i < snapshot.Statuses.Length && i < StatusNames.Length; i++)
            {
                if (snapshot.Statuses[i] <= 0.005f) continue;
                if (_builder.Length > 0) _builder.Append("  ");
                _builder.Append(StatusNames[i]).Append(' ').Append(Mathf.RoundToInt(snapshot.Statuses[i] * 100f));
            }
            float extra = Mathf.Clamp01(snapshot.ExtraStamina);
            if (extra > 0.005f)
            {
                if (_builder.Length > 0) _builder.Append("  ");
                _builder.Append("额外体力 ").Append(Mathf.RoundToInt(extra * 100f));
            }
            if (snapshot.Petrify > 0.5f)
            {
                if (_builder.Length > 0) _builder.Append("  ");
                _builder.Append("石化 ").Append(Mathf.RoundToInt(snapshot.Petrify));
            }
            return _builder.ToString();
        }
        /// <summary>
        /// Prefers the item's UI name. Otherwise it strips "(Clone)" from the GameObject name, and
        /// any exception gives an empty string.
        /// </summary>
        private static string HeldItemName(Item item)
        {
            try
            {
                if (item == null) return "";
                if (item.UIData != null && !string.IsNullOrEmpty(item.UIData.itemName)) return item.UIData.itemName;
                return item.gameObject.name.Replace("(Clone)", "");
            }
            catch { return ""; }
        }
        /// <summary>
        /// Runs its scan once. The dictionary is assigned even after an exception, so colours found
        /// before a failure are kept and the scan is not repeated.
        /// </summary>
        private void EnsureNativeColors()
        {
            if (_nativeStatusColors != null) return;
            var colors = new Dictionary<int, Color>();
            try
            {
                // The true argument includes inactive objects, so bars hidden at the moment are
                // still found.
                foreach (BarAffliction bar in Object.FindObjectsOfType<BarAffliction>(true))
                {
                    if (bar == null || bar.icon == null) continue;
                    // Petrify bars are stored under index 13, the petrify slot in the StatusNames
                    // order; other bars use their affliction type as the index.
                    int key = bar.isPetrify ? 13 : (int)bar.afflictionType;
                    colors[key] = bar.icon.color;
                    if (bar.isPetrify) _nativePetrifyColor = bar.icon.color;
                }
                StaminaBar stamina = Object.FindObjectOfType<StaminaBar>(true);
                if (stamina != null)
                {
                    // The stamina bar's fields are read by name through reflection, including
                    // non-public ones. A missing field or graphic keeps the current fallback
                    // colour.
                    _nativeStaminaColor = GraphicColor(ReadField(stamina, "fullBar"), _nativeStaminaColor);
                    _nativeExtraStaminaColor = GraphicColor(ReadField(stamina, "extraBarStamina"), _nativeExtraStaminaColor);
                }
                Plugin.Log?.LogInfo($"回放 HUD: 颜色取自原版 UI —— 状态条 {colors.Count} 项(BarAffliction), 体力={ColorUtility.ToHtmlStringRGB(_nativeStaminaColor)}, 额外体力={ColorUtility.ToHtmlStringRGB(_nativeExtraStaminaColor)}, 石化={ColorUtility.ToHtmlStringRGB(_nativePetrifyColor)}");
            }
            catch (Exception ex) { Plugin.Log?.LogWarning($"读取原版 HUD 颜色失败(用兜底色): {ex.Message}"); }
            _nativeStatusColors = colors;
        }
        /// <summary>
        /// Lookup order: the colour from the game bar, then a public field on the afflictions
        /// object named "color" plus the STATUSTYPE name for the index, then StatusColors, and
        /// white for an index outside the table.
        /// </summary>
        private Color NativeStatusColor(CharacterAfflictions afflictions, int index)
        {
            EnsureNativeColors();
            if (_nativeStatusColors.TryGetValue(index, out Color c)) return c;
            try
            {
                FieldInfo info = typeof(CharacterAfflictions).GetField("color" + ((CharacterAfflictions.STATUSTYPE)index).ToString(), BindingFlags.Instance | BindingFlags.Public);
                // A field colour whose r+g+b is at most 0.001 counts as unset and falls through to
                // the fixed table.
                if (info != null && afflictions != null && info.GetValue(afflictions) is Color v && v.r + v.g + v.b > 0.001f) return v;
            }
            catch { }
            return index >= 0 && index < StatusColors.Length ? StatusColors[index] : Color.white;
        }
        /// <summary>
        /// Returns null when the field does not exist or reading it throws.
        /// </summary>
        private static object ReadField(object target, string name)
        {
            try
            {
                FieldInfo info = target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                return info == null ? null : info.GetValue(target);
            }
            catch { return null; }
        }
        /// <summary>
        /// Accepts a Graphic directly, or a Component whose own or child Graphic (inactive children
        /// included) supplies the colour; anything else returns the fallback.
        /// </summary>
        private static Color GraphicColor(object candidate, Color fallback)
        {
            try
            {
                Graphic g = candidate as Graphic;
                Component component = candidate as Component;
                if (g == null && component != null) g = component.GetComponent<Graphic>();
                if (g == null && component != null) g = component.GetComponentInChildren<Graphic>(true);
                if (g != null) return g.color;
            }
            catch { }
            return fallback;
        }
        /// <summary>
        /// Draws the text in an 18 px band directly below rect, not inside it.
        /// </summary>
        private static void TMP_Label(GUIStyle style, Rect rect, string text) => GUI.Label(new Rect(rect.x, rect.y + rect.height, rect.width, 18), text, style);

        // 物品数据的文字描述（熟度/燃料/次数/耐久）：

        private static string DescribeItemData(Item item)
            => DescribeItemData(item == null ? null : item.data, false);

        /// <summary>
        /// Appends fragments that each start with a space: cooking as a percentage for float data
        /// or a raw number for int data, then fuel, uses, and durability only when no fuel value
        /// was found. Backpack fuel 62.4 shows as 62%, other float fuel 62.4 as 62, and durability
        /// 0.8 as 80%.
        /// </summary>
        private static string DescribeItemData(ItemInstanceData instance, bool backpackFuel)
        {
            try
            {
                if (instance == null || instance.data == null) return string.Empty;
                var sb = new StringBuilder();
                if (instance.data.TryGetValue(DataEntryKey.Cooking, out var cooking))
                {
                    if (cooking is FloatItemData cookFloat) sb.Append($" 熟度 {Mathf.RoundToInt(cookFloat.Value * 100f)}%");
                    else if (cooking is IntItemData cookInt) sb.Append($" 熟度 {cookInt.Value}");
                }

                // Set for float or int fuel so that durability is not also listed for the same
                // item.
                bool hasFuelValue = false;
                if (instance.data.TryGetValue(DataEntryKey.Fuel, out var fuel))
                {
                    if (fuel is FloatItemData fuelFloat)
                    {
                        hasFuelValue = true;
                        if (backpackFuel)
                        {
                            float ratio = Mathf.Clamp01(fuelFloat.Value / 100f);
                            sb.Append($" 燃料 {Mathf.RoundToInt(ratio * 100f)}%");
                        }
                        else
                        {
                            sb.Append($" 燃料 {fuelFloat.Value:F0}");
                        }
                    }
                    else if (fuel is IntItemData fuelInt)
                    {
                        hasFuelValue = true;
                        sb.Append($" 燃料 {fuelInt.Value}");
                    }
                }

                if (instance.data.TryGetValue(DataEntryKey.ItemUses, out var uses))
                {
                    if (uses is OptionableIntItemData optionalUses)
                    {
                        // Optional use counts are shown only when HasData is set.
                        if (optionalUses.HasData) AppendUses(sb, optionalUses.Value);
                    }
                    else if (uses is IntItemData intUses) AppendUses(sb, intUses.Value);
                }

                if (!hasFuelValue
                    && instance.data.TryGetValue(DataEntryKey.Durability, out var durability)
                    && durability is FloatItemData durabilityData)
                {
                    sb.Append($" 耐久 {Mathf.RoundToInt(Mathf.Clamp01(durabilityData.Value) * 100f)}%");
                }
                return sb.ToString();
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Negative counts are shown as the infinity sign.
        /// </summary>
        private static void AppendUses(StringBuilder builder, int uses)
        {
            builder.Append(uses < 0 ? " 次数 ∞" : $" 次数 {uses}");
        }

        // 装备格：主手 + 3 个物品栏 + 搬运/背包格；佩戴背包时再追加 4 个背包内格子。
        // 数值直接叠写在格子上。
        private void DrawItems(ReplayEngine engine, ReplayAvatar avatar, CharacterSample sample)
        {
            // Reads live state from the replayed character. The recorded sample is used only as a
            // fallback for the main-hand item ID.
            Character character = avatar?.Character;
            Player player = null;
            // Reading character.player is guarded; a failure leaves player null, and the inventory
            // and backpack cells then stay empty.
            try { player = character == null ? null : character.player; }
            catch { player = null; }
            Item current = character == null || character.data == null ? null : character.data.currentItem;
            Character carried = character == null || character.data == null ? null : character.data.carriedPlayer;

            bool wearingBackpack = false;
            BackpackData backpackData = null;
            // The backpack slot is read only when a player was found; a null or empty slot means
            // there are no backpack-content cells.
            BackpackSlot backpackSlot = player == null ? null : player.GetBackpackSlot();
            if (backpackSlot != null && !backpackSlot.IsEmpty())
            {
                wearingBackpack = true;
                if (backpackSlot.data != null)
                {
                    // A failed or missing entry leaves backpackData null, so the four content
                    // cells draw empty.
                    try { backpackSlot.data.TryGetDataEntry(DataEntryKey.BackpackEnum, out backpackData); } catch { }
                }
            }
            // 佩戴背包：1 主手 + 3 物品栏 + 1 背包格 + 4 背包内格子；否则 5 格。
            int capacity = wearingBackpack ? 9 : 5;

            // Reserves a 430×50 layout row. With 9 cells each is (430 − 8×3)/9 ≈ 45.1 px wide;
            // with 5 cells it is (430 − 4×3)/5 = 83.6 px.
            Rect row = GUILayoutUtility.GetRect(430, 50);
            const float gap = 3f;
            float cellWidth = (row.width - gap * (capacity - 1)) / capacity;
            const float cellHeight = 46f;
            for (int i = 0; i < capacity; i++)
            {
                Rect box = new Rect(row.x + i * (cellWidth + gap), row.y, cellWidth, cellHeight);

                ItemInstanceData data = null;
                ushort itemId = 0;
                bool filled = false, backpackFuel = false;
                Texture iconOverride = null;
                Color? tintOverride = null;

                if (i == 0)
                {
                    // 主手
                    if (current != null) { data = current.data; itemId = ItemIdOf(current); filled = true; backpackFuel = IsBackpackFuel(current); }
                    else if (sample.ItemId != 0) { itemId = sample.ItemId; filled = true; }
                }
                else if (i < 4)
                {
                    // 物品栏 3 格（player.itemSlots[0..2]）
                    ItemSlot slot = null;
                    // Cells 1–3 map to itemSlots 0–2, bounds-checked against the array length.
                    if (player != null && player.itemSlots != null && (i - 1) < player.itemSlots.Length) slot = player.itemSlots[i - 1];
                    if (slot != null && !slot.IsEmpty() && slot.prefab != null)
                    { data = slot.data; itemId = ItemIdOf(slot.prefab); filled = true; backpackFuel = IsBackpackFuel(slot.prefab); }
                }
                else if (i == 4)
                {
                    // Carrying a player takes precedence over the backpack in cell 4, while cells
                    // 5–8 still show the worn backpack's contents.
                    if (carried != null)
                    {
                        // 正在背人：显示搬运图标 + 被背者颜色
                        filled = true;
                        iconOverride = CarryingIcon();
                        tintOverride = CarriedPlayerColor(carried);
                    }
                    else if (backpackSlot != null && !backpackSlot.IsEmpty() && backpackSlot.prefab != null)
                    {
                        // 背包格
                        data = backpackSlot.data; itemId = ItemIdOf(backpackSlot.prefab); filled = true; backpackFuel = IsBackpackFuel(backpackSlot.prefab);
                    }
                }
                else
                {
                    // 背包内格子，从 BackpackData.itemSlots[0] 起
                    int contentIndex = i - 5;
                    ItemSlot bs = null;
                    // Cells 5–8 map to backpack slots 0–3, bounds-checked against the backpack's
                    // slot array.
                    if (backpackData != null && backpackData.itemSlots != null && contentIndex < backpackData.itemSlots.Length) bs = backpackData.itemSlots[contentIndex];
                    if (bs != null && !bs.IsEmpty() && bs.prefab != null)
                    { data = bs.data; itemId = ItemIdOf(bs.prefab); filled = true; backpackFuel = IsBackpackFuel(bs.prefab); }
                }

                // Only cell 0 is drawn as the held item, with a gold, thicker top border and gold
                // text.
                DrawItemCell(box, filled, itemId, data, backpackFuel, i == 0, iconOverride, tintOverride);
            }
        }

        // 搬运图标（原版 Backpack.carryingIcon，用于搬运格占位）；拿不到返回 null，绘制侧用 "?" 兜底。
        private static Texture CarryingIcon()
        {
            try
            {
                GUIManager mgr = GUIManager.instance;
                // Returns the backpack UI's carrying icon when the GUI manager and its backpack
                // are present.
                if (mgr != null && mgr.backpack != null) return mgr.backpack.carryingIcon;
            }
            catch { }
            return null;
        }

        // 被背者的玩家颜色（原版 PlayerColor），取不到用默认青蓝色。
        private static Color CarriedPlayerColor(Character carried)
        {
            try
            {
                // Uses the carried character's customization colour when it can be read.
                if (carried != null && carried.refs != null && carried.refs.customization != null)
                    return carried.refs.customization.PlayerColor;
            }
            catch { }
            return new Color(0.45f, 0.85f, 1f, 1f);
        }

        // 物品格：空格只画外框；有物品时画图标与一行状态文字。
        private void DrawItemCell(Rect box, bool filled, ushort itemId, ItemInstanceData data,
            bool backpackFuel, bool held, Texture iconOverride = null, Color? tintOverride = null)
        {
            // 底色与外框
            Color old = GUI.color;
            // Filled cells get a bluish background and empty cells a darker grey, followed by a
            // four-sided frame.
            GUI.color = filled ? new Color(0.18f, 0.22f, 0.30f, 0.95f) : new Color(0.12f, 0.12f, 0.14f, 0.85f);
            GUI.DrawTexture(box, Texture2D.whiteTexture);
            GUI.color = held ? new Color(1f, 0.82f, 0.40f, 1f) : new Color(0.35f, 0.42f, 0.55f, 1f);
            GUI.DrawTexture(new Rect(box.x, box.y, box.width, held ? 3 : 2), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(box.x, box.y + box.height - 2, box.width, 2), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(box.x, box.y, 2, box.height), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(box.x + box.width - 2, box.y, 2, box.height), Texture2D.whiteTexture);
            GUI.color = old;
            // Empty cells stop after the frame, with no icon or text.
            if (!filled) return;

            // 图标在上，单行状态文字在底部
            string status = RecordSettings.HudShowNumbers ? DescribeItemStatusShort(data, backpackFuel) : string.Empty;
            float iconTop = held ? 4f : 3f;
            // Leaves 13 px at the bottom for the status strip. A held 46 px cell with status gives
            // an icon height of 46−4−13 = 29; without status, a normal cell gets 46−3−3 = 40.
            float bottomPad = string.IsNullOrEmpty(status) ? 3f : 13f;
            Rect iconArea = new Rect(box.x + 3f, box.y + iconTop, box.width - 6f,
                Mathf.Max(4f, box.height - iconTop - bottomPad));
            // 图标（查不到时用 "?" 兜底）
            Texture icon = iconOverride != null ? iconOverride : ItemIcon(itemId);
            if (icon != null)
            {
                // A tint override, the carried player's colour, takes precedence over the cooking
                // tint; items with no cooking data are drawn in white, untinted.
                GUI.color = tintOverride ?? CookTint(data);
                GUI.DrawTexture(iconArea, icon, ScaleMode.ScaleToFit, true);
                GUI.color = old;
            }
            else
            {
                GUI.Label(iconArea, "?", _tiny);
            }
            if (!string.IsNullOrEmpty(status))
            {
                // The status strip is a 12 px dark band along the bottom edge, with the text drawn
                // over it.
                Rect text = new Rect(box.x + 1f, box.y + box.height - 13f, box.width - 2f, 12f);
                GUI.color = new Color(0f, 0f, 0f, 0.72f);
                GUI.DrawTexture(text, Texture2D.whiteTexture);
                GUI.color = held ? new Color(1f, 0.85f, 0.5f, 1f) : new Color(1f, 1f, 1f, 0.95f);
                GUI.Label(text, status, _tiny);
                GUI.color = old;
            }
        }
        // 按熟度给图标着色（ItemCooking.GetCookColor）
        private static Color CookTint(ItemInstanceData instance)
        {
            try
            {
                // Float cooking values are rounded to an int before ItemCooking.GetCookColor;
                // missing data or an error gives white.
                if (instance != null && instance.data != null && instance.data.TryGetValue(DataEntryKey.Cooking, out var cooking))
                {
                    if (cooking is IntItemData ci) return ItemCooking.GetCookColor(ci.Value);
                    if (cooking is FloatItemData cf) return ItemCooking.GetCookColor(Mathf.RoundToInt(cf.Value));
                }
            }
            catch { }
            return Color.white;
        }
        /// <summary>
        /// Marks items whose fuel is stored on a 0–100 scale. If the component lookup throws, only
        /// the Backpack type check decides.
        /// </summary>
        private static bool IsBackpackFuel(Item item)
        {
            if (item == null) return false;
            try
            {
                // 背包与喷气背包的燃料按 0..100 计
                return item is Backpack || item.GetComponent<JetpackItem>() != null;
            }
            catch { return item is Backpack; }
        }

        /// <summary>
        /// Builds one short line. Float fuel on a backpack is taken as 0–100 (55 → 55%); other
        /// float fuel at or below 1.5 is a fraction clamped to 1 (0.42 → 42%, 1.2 → 100%), and
        /// above 1.5 a rounded number (37.6 → 38). Durability is used only when there is no fuel,
        /// and the use count goes in front, as in "x3 80%".
        /// </summary>
        private static string DescribeItemStatusShort(ItemInstanceData instance, bool backpackFuel)
        {
            if (instance == null || instance.data == null) return string.Empty;
            try
            {
                // 燃料或耐久 → 百分比（大于 1.5 的燃料值直接显示数值）
                string first = null;
                if (instance.data.TryGetValue(DataEntryKey.Fuel, out var fuel))
                {
                    if (fuel is FloatItemData ff)
                    {
                        if (backpackFuel)
                        {
                            first = Mathf.RoundToInt(Mathf.Clamp01(ff.Value / 100f) * 100f) + "%";
                        }
                        else
                        {
                            first = ff.Value <= 1.5f
                                ? Mathf.RoundToInt(Mathf.Clamp01(ff.Value) * 100f) + "%"
                                : Mathf.RoundToInt(ff.Value) + "";
                        }
                    }
                    else if (fuel is IntItemData fi) first = fi.Value + "";
                }
                if (first == null && instance.data.TryGetValue(DataEntryKey.Durability, out var dur))
                {
                    if (dur is FloatItemData df) first = Mathf.RoundToInt(Mathf.Clamp01(df.Value) * 100f) + "%";
                }

                // 剩余使用次数（"x次数"；负数表示无限，显示 ∞）
                string second = null;
                if (instance.data.TryGetValue(DataEntryKey.ItemUses, out var uses))
                {
                    if (uses is OptionableIntItemData oi)
                    {
                        if (oi.HasData)
                        {
                            second = oi.Value < 0 ? "∞" : "x" + oi.Value;
                        }
                    }
                    else if (uses is IntItemData ii) second = ii.Value < 0 ? "∞" : "x" + ii.Value;
                }
                // An infinite use count is dropped when a fuel or durability value exists, leaving
                // just that value.
                if (second == "∞" && first != null) second = null;

                // 组合为 "x4 80%" 这类单行文字
                if (!string.IsNullOrEmpty(second) && !string.IsNullOrEmpty(first)) return second + " " + first;
                if (!string.IsNullOrEmpty(second)) return second;
                return first ?? string.Empty;
            }
            catch { return string.Empty; }
        }

        // 按物品 ID 查库取图标，结果（包括查不到的 null）缓存。
        private static Texture2D ItemIcon(ushort itemId)
        {
            // ID 0 means no item, so it is not looked up.
            if (itemId == 0) return null;
            if (IconCache.TryGetValue(itemId, out var cached)) return cached;
            Texture2D icon = null;
            try
            {
                if (ItemDatabase.TryGetItem(itemId, out var db) && db != null && db.UIData != null)
                {
                    icon = db.UIData.GetIcon();
                    // Falls back to the UIData icon field when GetIcon returns null.
                    if (icon == null) icon = db.UIData.icon;
                }
            }
            catch { }
            // Null results are cached as well, so an ID that failed once is not looked up again
            // while the static cache lives.
            IconCache[itemId] = icon;
            return icon;
        }

        /// <summary>
        /// With ratio 1 the colour covers the whole rectangle; lower ratios leave part of the black
        /// base visible on the right.
        /// </summary>
        private void DrawBar(Rect rect, float ratio, Color color)
        {
            // 黑色半透明底 + 按比例填充的色段。
            var old = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.6f);
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = color;
            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width * Mathf.Clamp01(ratio), rect.height), Texture2D.whiteTexture);
            GUI.color = old;
        }

        /// <summary>
        /// Tints the label with the given colour and restores GUI.color afterwards.
        /// </summary>
        private void DrawBarLabel(Rect rect, string text, Color color)
        {
            var old = GUI.color;
            GUI.color = color;
            GUI.Label(rect, text, _tiny);
            GUI.color = old;
        }
        /// <summary>
        /// Keeps avatars within HudMaxDistanceValue of the camera, sorts them nearest first, and
        /// shows at most HudMaxPlayersValue rows. With no main camera, distances are measured from
        /// the world origin.
        /// </summary>
        private void DrawPlayers(ReplayEngine engine)
        {
            IReadOnlyList<ReplayAvatar> list = engine.Avatars;
            Camera cam = MainCamera.instance != null ? MainCamera.instance.cam : null;
            Vector3 cameraPosition = cam != null ? cam.transform.position : Vector3.zero;
            float maxD = RecordSettings.HudMaxDistanceValue;
            int maxN = RecordSettings.HudMaxPlayersValue;
            var candidates = new List<ReplayAvatar>();
            for (int i = 0; i < list.Count; i++)
                if (Vector3.Distance(list[i].CurrentPosition, cameraPosition) <= maxD) candidates.Add(list[i]);
            candidates.Sort((a, b) => Vector3.Distance(a.CurrentPosition, cameraPosition).CompareTo(Vector3.Distance(b.CurrentPosition, cameraPosition)));
            int n = Mathf.Min(maxN, candidates.Count);
            float rowHeight = PlayersRowHeight();
            // Height is 58 + rowHeight × max(1, n); with rows of 80 (header plus items) and 3
            // players that is 298. The minimum of one row leaves room for the empty-list message.
            Rect panel = new Rect(10, 10, 470, 58 + rowHeight * Mathf.Max(1, n));
            AddPanelRect(HudPanel.Players, panel);
            GUILayout.BeginArea(panel, _box);
            GUILayout.Label("<b>" + Loc.F("Players (max {0} / within {1}m)", maxN, maxD) + "</b>", _title);
            int shown = 0;
            for (int i = 0; i < candidates.Count && shown < maxN; i++)
            {
                ReplayAvatar a = candidates[i];
                shown++;
                _builder.Length = 0;
                Color color = a.Color;
                _builder.Append($"<color=#{ColorUtility.ToHtmlStringRGB(color)}>● {a.PlayerName}</color>");
                var sample = a.Current;
                float distance = Vector3.Distance(a.CurrentPosition, cameraPosition);
                _builder.Append($"  <color=#aaaaaa>{distance:F0}m</color>");
                // A dead player shows only the death tag; the recorded state flags are ignored.
                if (a.Dead) _builder.Append("  <color=#ff5555>[死亡]</color>");
                else
                {
                    // The fully-passed-out check comes first, so at most one of the two
                    // unconscious tags is shown.
                    if (sample.Flags.HasFlag(CharFlags.FullyPassedOut)) _builder.Append("  <color=#ffaa55>[昏迷]</color>");
                    else if (sample.Flags.HasFlag(CharFlags.PassedOut)) _builder.Append("  <color=#ffdd55>[濒死]</color>");
                    if (sample.Flags.HasFlag(CharFlags.Carried)) _builder.Append("  <color=#55ddff>[被背负]</color>");
                    if (sample.Flags.HasFlag(CharFlags.Climbing)) _builder.Append("  <color=#88ff88>[攀爬]</color>");
                    if (sample.Flags.HasFlag(CharFlags.RopeClimbing)) _builder.Append("  <color=#88ff88>[绳索]</color>");
                    if (sample.Flags.HasFlag(CharFlags.Sprinting)) _builder.Append("  <color=#88aaff>[冲刺]</color>");
                    if (sample.Flags.HasFlag(CharFlags.Crouching)) _builder.Append("  <color=#bbbbbb>[蹲]</color>");
                }
                // The row text is taken from the shared builder here, before DrawItems and
                // DrawLiveStatusBars run, because BuildStatusBarText resets the same builder.
                GUILayout.Label(_builder.ToString(), _label);
                if (RecordSettings.HudShowItems) DrawItems(engine, a, sample);
                if (RecordSettings.HudShowStatusBars) DrawLiveStatusBars(a);
            }
            // Shown when no avatar is within range or the player limit is zero.
            if (shown == 0) GUILayout.Label(Loc.T("No players nearby"), _label);
            GUILayout.EndArea();
        }

        // 单行总高 = 基础头部(玩家名 + 距离) + 物品格 + 状态条 各显示项之和。
        private static float PlayersRowHeight()
        {
            // A base of 28 for the name line, plus 52 for the 50 px item row and spacing.
            // Thickness 12, extra 6 with numbers on adds 12+6+6+15, giving 119 with items shown.
            float h = 28f;
            if (RecordSettings.HudShowItems) h += 52f;
            if (RecordSettings.HudShowStatusBars)
            {
                float thickness = Mathf.Clamp(RecordSettings.HudStatusBarThickness, 4f, 48f);
                float extra = Mathf.Clamp(RecordSettings.HudExtraBarThickness, 2f, 16f);
                // 状态条较细时数值画在条上方，预留 15px 文字带空间（与 DrawLiveStatusBars 一致）
                bool numbersInside = RecordSettings.HudShowNumbers && thickness < 18f;
                h += thickness + extra + 6f + (numbersInside ? 15f : 0f);
            }
            return h;
        }

        /// <summary>
        /// Same rules as HeldItemName: UI name first, then the GameObject name without "(Clone)",
        /// and an empty string on any exception.
        /// </summary>
        private static string ItemNameOf(Item item)
        {
            try
            {
                if (item == null) return "";
                if (item.UIData != null && !string.IsNullOrEmpty(item.UIData.itemName)) return item.UIData.itemName;
                return item.gameObject.name.Replace("(Clone)", "");
            }
            catch { return ""; }
        }

        /// <summary>
        /// Returns 0 for a null item or a failed read, which ItemIcon treats as no item.
        /// </summary>
        private static ushort ItemIdOf(Item item)
        {
            try { return item == null ? (ushort)0 : item.itemID; }
            catch { return 0; }
        }

        /// <summary>
        /// Falls back to "#" plus the ID, for example "#57", when the database has no name.
        /// </summary>
        private static string ItemName(ushort id)
        {
            try
            {
                if (ItemDatabase.TryGetItem(id, out var db) && db != null && db.UIData != null && !string.IsNullOrEmpty(db.UIData.itemName)) return db.UIData.itemName;
            }
            catch { }
            return "#" + id;
        }
        /// <summary>
        /// Keeps the feed in step with the playhead in both directions. After a backward seek, the
        /// first loop moves the index back past events later than the playhead, so they are pushed
        /// again when playback reaches them.
        /// </summary>
        private void AdvanceFeed(ReplayEngine engine)
        {
            RecordData data = engine.Data;
            if (data == null) return;
            while (_lastShownEvent > 0 &&
                data.Events[_lastShownEvent - 1].TimeMs > (int)engine.PlayheadMs)
            {
                _lastShownEvent--;
            }
            // Each event is pushed to the feed when the playhead reaches it. The loop stops
            // at the first event later than the playhead, so it relies on Events being in time
            // order. The playhead is truncated to whole milliseconds.
            while (_lastShownEvent < data.Events.Count &&
                data.Events[_lastShownEvent].TimeMs <= (int)engine.PlayheadMs)
            {
                RecordEvent ev = data.Events[_lastShownEvent++];
                // A non-negative actor index is shown in brackets before the description; negative
                // values show no actor.
                string actor = ev.Actor >= 0 ? "[" + ev.Actor + "] " : "";
                // The time is printed in whole seconds; an event at 12400 ms shows as 12s.
                ReplayCameraController.PushFeed($"{ev.TimeMs / 1000f:F0}s {actor}{ev.Describe()}");
            }
        }

        /// <summary>
        /// Grows 22 px per entry above a 40 px base, with its bottom 90 px above the screen edge
        /// but its top no higher than y=10. On a 1080 px screen with 5 entries the height is 150
        /// and y = 840.
        /// </summary>
        private void DrawFeedBox()
        {
            IReadOnlyList<string> feed = ReplayCameraController.Feed;
            float height = 40 + 22 * feed.Count;
            float y = Mathf.Max(10f, HudViewHeight - 90 - height);
            Rect panel = new Rect(10, y, 560, height);
            AddPanelRect(HudPanel.Feed, panel);
            GUILayout.BeginArea(panel, _box);
            GUILayout.Label("<b>" + Loc.T("Events") + "</b>", _title);
            for (int i = 0; i < feed.Count; i++) GUILayout.Label(feed[i], _label);
            GUILayout.EndArea();
        }

        private void DrawHudTimeline(ReplayEngine engine)
        {
            // A minimum duration of 1 ms keeps the ratios finite for empty recordings.
            float duration = Mathf.Max(1f, engine.DurationMs);
            float playhead = Mathf.Clamp(engine.PlayheadMs, 0f, duration);
            float ratio = Mathf.Clamp01(playhead / duration);
            // The panel is at most 760 px wide and centred horizontally before the Timeline offset
            // is applied.
            float panelWidth = Mathf.Min(760f, HudViewWidth - 20f);
            float panelX = (HudViewWidth - panelWidth) * 0.5f;
            Rect panel = new Rect(
                panelX,
                10,
                panelWidth,
                66);
            AddPanelRect(HudPanel.Timeline, panel);
            GUILayout.BeginArea(panel, _box);
            string state = engine.Playing ? "<color=#8fe28f>" + Loc.T("Play") + "</color>" : "<color=#ffcf6b>" + Loc.T("Pause") + "</color>";
            GUI.Label(new Rect(10, 6, panel.width - 20, 18),
                $"<b>{Loc.T("Timeline")}</b>  {FormatClock(playhead)} / {FormatClock(duration)}   {state}  <color=#9fc4ff>{RecordSettings.ReplaySpeedValue:F2}x</color>",
                _timelineText);
            // The track is 20 px narrower than the panel. With a 740 px track, 150 s played of 600
            // s gives a ratio of 0.25 and 185 px of fill.
            Rect timeline = new Rect(10, 28, panel.width - 20, 14);
            Color oldColor = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.65f);
            GUI.DrawTexture(timeline, Texture2D.whiteTexture);
            GUI.color = new Color(0.35f, 0.65f, 1f, 0.9f);
            GUI.DrawTexture(new Rect(timeline.x, timeline.y, timeline.width * ratio, timeline.height), Texture2D.whiteTexture);

            // Markers come from the one-second cache. Non-finite times are skipped; campfires are
            // drawn orange and every other marker blue, and both kinds are counted for the summary
            // line.
            var markers = GetTimelineMarkers(engine);
            int campfires = 0;
            int signs = 0;
            for (int i = 0; i < markers.Count; i++)
            {
                var marker = markers[i];
                if (float.IsNaN(marker.TimeMs) || float.IsInfinity(marker.TimeMs)) continue;
                float markerRatio = Mathf.Clamp01(marker.TimeMs / duration);
                Color markerColor;
                if (marker.IsCampfire)
                {
                    campfires++;
                    markerColor = new Color(1f, 0.66f, 0.25f, 1f);
                }
                else
                {
                    signs++;
                    markerColor = new Color(0.4f, 0.88f, 1f, 1f);
                }
                GUI.color = markerColor;
                // Each marker is a 2 px line centred on its time, extending 3 px above and below
                // the track.
                GUI.DrawTexture(new Rect(timeline.x + timeline.width * markerRatio - 1f, timeline.y - 3f, 2f, timeline.height + 6f), Texture2D.whiteTexture);
            }
            GUI.color = new Color(1f, 1f, 1f, 0.95f);
            // The white playhead line is drawn after the markers so it stays visible where they
            // overlap.
            GUI.DrawTexture(new Rect(timeline.x + timeline.width * ratio - 1.5f, timeline.y - 2f, 3f, timeline.height + 4f), Texture2D.whiteTexture);
            GUI.color = oldColor;
            GUI.Label(new Rect(10, 46, panel.width - 20, 16),
                "<color=#ffaa44>" + Loc.F("Campfires {0}", campfires) + "</color>   <color=#66ddff>" + Loc.F("Markers {0}", signs) + "</color>   <color=#aaaaaa>" + Loc.T("Use timeline hotkeys to jump") + "</color>",
                _timelineText);
            GUILayout.EndArea();
        }

        private List<ReplayEngine.TimelineMarkerInfo> GetTimelineMarkers(ReplayEngine engine)
        {
            float now = UnityEngine.Time.unscaledTime;
            // Refetches when the engine instance changes or more than one second has passed since
            // the last fetch. A failed fetch leaves the list empty until the next refresh.
            if (_timelineMarkersFor != engine || now - _timelineMarkersAt > 1f)
            {
                _timelineMarkersFor = engine;
                _timelineMarkersAt = now;
                _timelineMarkers.Clear();
                try
                {
                    IReadOnlyList<ReplayEngine.TimelineMarkerInfo> markers = engine.GetTimelineMarkers();
                    if (markers != null) _timelineMarkers.AddRange(markers);
                }
                catch (Exception ex) { LogHudError("时间轴标记", ex); }
            }
            return _timelineMarkers;
        }

        /// <summary>
        /// Rounds to whole seconds, then formats as h:mm:ss when there is an hour or more:
        /// 3,725,400 ms becomes 1:02:05 and 65,000 ms becomes 01:05. Negative input shows as 00:00.
        /// </summary>
        private static string FormatClock(float milliseconds)
        {
            int seconds = Mathf.Max(0, Mathf.RoundToInt(milliseconds / 1000f));
            int hours = seconds / 3600;
            int minutes = (seconds / 60) % 60;
            int remainder = seconds % 60;
            return hours > 0 ? $"{hours}:{minutes:00}:{remainder:00}" : $"{minutes:00}:{remainder:00}";
        }

        // 提示消息：屏幕顶部居中逐条排列，半透明背景压制游戏画面对文字的干扰。
        private void DrawToasts(float now)
        {
            // Expired toasts are removed before the count is read, so the loop sees only live
            // entries.
            ReplayCameraController.PruneToasts(now);
            int n = ReplayCameraController.ToastCount;
            if (n == 0) return;
            float toastWidth = Mathf.Min(520f, HudViewWidth - 40f);
            float y = 18f;
            for (int i = 0; i < n; i++)
            {
                // Toasts that cannot be read or are fully faded are skipped without taking
                // vertical space.
                if (!ReplayCameraController.TryGetToast(i, now, out string text, out float alpha)) continue;
                if (alpha <= 0.001f) continue;
                Rect r = new Rect((HudViewWidth - toastWidth) * 0.5f, y, toastWidth, 32);
                Color oldColor = GUI.color;
                GUI.color = new Color(0f, 0f, 0f, 0.68f * alpha);
                GUI.DrawTexture(r, Texture2D.whiteTexture);
                GUI.color = new Color(1f, 0.86f, 0.5f, alpha);
                GUI.Label(r, text, _toastStyle);
                GUI.color = oldColor;
                // Each step of 36 px is the 32 px toast height plus a 4 px gap.
                y += 36f;
            }
        }

        /// <summary>
        /// Shows seek progress in a panel centred at 42% of the screen height; on a 1080 px screen
        /// its top sits at 453.6 − 77 = 376.6.
        /// </summary>
        private void DrawSeekOverlay(ReplayEngine engine)
        {
            float progress = Mathf.Clamp01(engine.SeekProgress01);
            // Progress of 0.999 or more counts as done, which turns the frame and bar green and
            // changes the title.
            bool done = progress >= 0.999f;
            float width = Mathf.Min(520f, HudViewWidth - 60f);
            float height = 154f;
            Rect panel = new Rect(
                (HudViewWidth - width) * 0.5f,
                HudViewHeight * 0.42f - height * 0.5f,
                width,
                height);
            Color old = GUI.color;
            GUI.color = new Color(0.04f, 0.05f, 0.08f, 0.92f);
            GUI.DrawTexture(panel, Texture2D.whiteTexture);
            GUI.color = done ? new Color(0.45f, 0.85f, 0.50f, 1f) : new Color(0.45f, 0.65f, 0.95f, 1f);
            GUI.DrawTexture(new Rect(panel.x, panel.y, panel.width, 3), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(panel.x, panel.y + panel.height - 3, panel.width, 3), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(panel.x, panel.y, 3, panel.height), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(panel.x + panel.width - 3, panel.y, 3, panel.height), Texture2D.whiteTexture);
            GUI.color = old;

            string title = done
                ? (engine.Playing ? "跳转完成" : "跳转完成（已暂停）")
                : "正在跳转…";
            GUI.Label(new Rect(panel.x + 16, panel.y + 12, panel.width - 32, 30), title, _modalTitle);

            // Uses the engine's status text when present, otherwise a generic in-progress or done
            // message.
            string describe = string.IsNullOrEmpty(engine.SeekStatusText)
                ? (done ? "跳转完成" : "正在重建世界…")
                : engine.SeekStatusText;
            GUI.Label(new Rect(panel.x + 16, panel.y + 48, panel.width - 32, 24), describe, _modalText);

            Rect bar = new Rect(panel.x + 24, panel.y + 84, panel.width - 48, 16);
            GUI.color = new Color(0f, 0f, 0f, 0.75f);
            GUI.DrawTexture(bar, Texture2D.whiteTexture);
            GUI.color = done ? new Color(0.45f, 0.85f, 0.50f, 1f) : new Color(0.35f, 0.65f, 1f, 1f);
            GUI.DrawTexture(new Rect(bar.x, bar.y, bar.width * progress, bar.height), Texture2D.whiteTexture);
            GUI.color = old;

            // Shows the clamped progress as a rounded percentage below the bar.
            GUI.Label(new Rect(panel.x + 24, panel.y + 106, panel.width - 48, 22), $"{Mathf.RoundToInt(progress * 100f)}%", _modalText);
        }

        private void DrawEndPanel()
        {
            // 结束消息使用屏幕中央独立面板，避免遮挡左上时间信息。
            float width = Mathf.Min(520f, HudViewWidth - 60f);
            float height = 170f;
            // Same centred geometry as the seek panel, 16 px taller, with an orange frame.
            Rect panel = new Rect(
                (HudViewWidth - width) * 0.5f,
                HudViewHeight * 0.42f - height * 0.5f,
                width,
                height);
            Color old = GUI.color;
            GUI.color = new Color(0.05f, 0.04f, 0.04f, 0.92f);
            GUI.DrawTexture(panel, Texture2D.whiteTexture);
            GUI.color = new Color(1f, 0.62f, 0.25f, 1f);
            GUI.DrawTexture(new Rect(panel.x, panel.y, panel.width, 3), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(panel.x, panel.y + panel.height - 3, panel.width, 3), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(panel.x, panel.y, 3, panel.height), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(panel.x + panel.width - 3, panel.y, 3, panel.height), Texture2D.whiteTexture);
            GUI.color = old;
            GUI.Label(new Rect(panel.x + 16, panel.y + 22, panel.width - 32, 34), "<color=#ffb347>" + Loc.T("Replay Ended") + "</color>", _modalTitle);
            // Shows the action name and the key currently bound to play/pause.
            string playKey = KeyLabel(ReplayKeyAction.TogglePlay);
            GUI.Label(new Rect(panel.x + 16, panel.y + 74, panel.width - 32, 26),
                Loc.F("{0}: press {1} to replay from start", RecordSettings.ReplayKeyName(ReplayKeyAction.TogglePlay), playKey), _modalText);
            GUI.Label(new Rect(panel.x + 16, panel.y + 108, panel.width - 32, 26), "<color=#aaaaaa>" + Loc.F("Esc twice to exit replay · {0} opens mod menu", MenuKeyLabel()) + "</color>", _modalText);
        }

        private static string MenuKeyLabel()
        {
            // Shows a placeholder text when no menu key is bound.
            KeyCode menu = RecordSettings.MenuKeyValue;
            return menu == KeyCode.None ? "未设置" : RecordSettings.KeyDisplayName(menu);
        }

        // ---------------- HUD 拖动定位实现 ----------------
        private void HandleHudAdjust(bool enabled)
        {
            // Runs on every IMGUI event, not only repaint, so drags and mouse-downs are seen. The
            // panel matrices were restored earlier, so the mouse position is in screen
            // coordinates.
            var e = Event.current;
            if (e == null) return;
            Vector2 mouse = e.mousePosition;
            if (_hudDragging)
            {
                // 松开事件可能收不到（指针移出窗口等），因此同时检查左/右键的物理状态：
                // 左键松开事件、右键已松开、左键已松开，任一成立即结束拖动并保存。
                bool leftUpEvent = e.type == EventType.MouseUp && e.button == 0;
                bool adjustModeOff = !Input.GetMouseButton(1);
                bool leftReleased = !Input.GetMouseButton(0);
                if (leftUpEvent || adjustModeOff || leftReleased)
                {
                    SaveHudDrag();
                    if (e.type == EventType.MouseUp) e.Use();
                    return;
                }
                // The new offset is the saved start offset plus the mouse movement; starting at
                // (0,0) and moving from (100,100) to (160,80) gives (60,−20).
                _hudLiveOffset = _hudDragStartOffset + (mouse - _hudDragStartMouse);
                if (e.type == EventType.MouseDrag) e.Use();
                return;
            }
            // A drag starts only on a left-button press while adjust mode is on.
            if (!enabled || e.type != EventType.MouseDown || e.button != 0) return;
            if (!TryHitHudPanel(mouse, out HudPanel panel)) return;
            _hudDragPanel = panel;
            _hudDragging = true;
            // Starts from the saved offset, so a drag continues from where the panel was last
            // placed.
            _hudDragStartOffset = RecordSettings.GetHudPanelOffset(panel);
            _hudLiveOffset = _hudDragStartOffset;
            _hudDragStartMouse = mouse;
            // Consuming the event keeps other IMGUI code in this pass from reacting to the same
            // click.
            e.Use();
        }

        /// <summary>
        /// Searches from the last recorded rectangle to the first, so the panel drawn later, which
        /// is on top, wins where panels overlap. The mouse is moved into each panel's local space
        /// by subtracting its offset; when nothing is hit, the out value is Info and the method
        /// returns false.
        /// </summary>
        private bool TryHitHudPanel(Vector2 mouse, out HudPanel panel)
        {
            panel = HudPanel.Info;
            for (int i = _hudPanelRects.Count - 1; i >= 0; i--)
            {
                var hit = _hudPanelRects[i];
                Vector2 offset = PanelOffset(hit.Panel);
                Vector2 local = new Vector2(mouse.x - offset.x, mouse.y - offset.y);
                if (hit.Rect.Contains(local))
                {
                    panel = hit.Panel;
                    return true;
                }
            }
            return false;
        }

        private void CancelHudDrag(bool restore)
        {
            if (!_hudDragging) return;
            // With restore set, the live offset goes back to the saved one; in both cases nothing
            // is written to settings.
            if (restore) _hudLiveOffset = RecordSettings.GetHudPanelOffset(_hudDragPanel);
            _hudDragging = false;
        }

        private void SaveHudDrag()
        {
            if (!_hudDragging) return;
            HudPanel panel = _hudDragPanel;
            Vector2 offset = _hudLiveOffset;
            // Dragging is cleared before the save, so a failed save still ends the drag, and the
            // panel then falls back to its stored offset.
            _hudDragging = false;
            try
            {
                RecordSettings.SetHudPanelOffset(panel, offset.x, offset.y);
                Plugin.Log?.LogInfo($"[HUD] 已保存{PanelDisplayName(panel)}面板偏移 ({offset.x:F0}, {offset.y:F0})");
            }
            catch (Exception ex) { Plugin.Log?.LogWarning("[HUD] 保存面板偏移失败: " + ex.Message); }
        }

        /// <summary>
        /// Any panel other than the three listed gets the info panel's name.
        /// </summary>
        private static string PanelDisplayName(HudPanel panel) => panel switch
        {
            HudPanel.Players => "玩家",
            HudPanel.Feed => "事件",
            HudPanel.Timeline => "时间轴",
            _ => "信息"
        };

        // 调整模式下的面板框线：绘制与命中检测共用 PanelOffset/_hudPanelRects。
        private void DrawHudAdjustOverlays()
        {
            Color old = GUI.color;
            for (int i = 0; i < _hudPanelRects.Count; i++)
            {
                var r = _hudPanelRects[i];
                Vector2 offset = PanelOffset(r.Panel);
                // Outlines use the same offset-plus-local-rect transform as hit testing, so the
                // drawn frame matches the clickable area.
                Rect world = new Rect(offset.x + r.Rect.x, offset.y + r.Rect.y, r.Rect.width, r.Rect.height);
                bool dragging = _hudDragging && _hudDragPanel == r.Panel;
                GUI.color = dragging ? new Color(1f, 0.85f, 0.30f, 1f) : new Color(0.50f, 0.80f, 1f, 0.80f);
                GUI.DrawTexture(new Rect(world.x, world.y, world.width, 2), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(world.x, world.y + world.height - 2, world.width, 2), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(world.x, world.y, 2, world.height), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(world.x + world.width - 2, world.y, 2, world.height), Texture2D.whiteTexture);
                // 角标拖柄提示（仅视觉，命中区仍是整个面板）
                Rect handle = new Rect(world.x, Mathf.Max(0f, world.y - 20f), 28f, 20f);
                GUI.color = dragging ? new Color(1f, 0.70f, 0.20f, 0.95f) : new Color(0.20f, 0.45f, 0.75f, 0.95f);
                GUI.DrawTexture(handle, Texture2D.whiteTexture);
                GUI.color = new Color(1f, 1f, 1f, 0.98f);
                GUI.Label(handle, "≡", _tiny);
            }
            GUI.color = old;
        }

        private void DrawHudAdjustHint()
        {
            string hint = "按住右键，把指针移到 HUD 上，再按住左键拖动面板；松开左键立刻停住并保存";
            float w = Mathf.Min(640f, Screen.width - 40f);
            // Centred 38 px above the bottom of the screen and at most 640 px wide.
            GUI.Box(new Rect((Screen.width - w) * 0.5f, Screen.height - 38f, w, 28f), hint, _hudHint);
        }
    }
}
