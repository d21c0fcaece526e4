/*
 * Builds and runs an in-game menu on a uGUI/TextMeshPro overlay canvas, and swaps the title
 * screen's credits button for an entry that opens it. Tick is polled every frame and handles input
 * in a fixed order: key rebinding first, then text editing, then Escape. After that it replaces
 * the menu button about once a second, rebuilds the window when the recording/replay/menu context
 * changes, and refreshes live text and the replay timeline on their own timers. OpenWindow works
 * out the context, restores the saved tab, page and scroll when they still fit, then builds the
 * root, window, tabs, timeline and content in that order. CloseWindow saves the view, destroys the
 * window and clears every cached widget reference and timer. Font setup picks a base font once,
 * then makes one attempt per session to secure Chinese glyphs from system font files, game assets
 * or fallback chains.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Zorro.Core;
using Zorro.Settings;
using Zorro.UI;
using Application = UnityEngine.Application;
using Display = UnityEngine.Display;

namespace PeakRecord
{
    /// <summary>
    /// 游戏内菜单（uGUI + TMP）:
    ///   主菜单 → 文件 / 键位 / 设置;
    ///   录制中 → 录制;
    ///   回放中 → 信息 / 语音 / 键位 / 播放 / 设置
    /// </summary>
    public static partial class RecordUI
    {
        const int PageSize = 8;
        const float RowHeight = 62f;   // content 行高
        const float Pad = 14f;

        const float TimelineHeight = 292f; // 时间线行高（两排快捷跳转）

        static GameObject _root;
        static Canvas _canvas;
        static GameObject _window;
        static RectTransform _content;
        static ScrollRect _scroll;
        static RecordMenuScroller _scroller;
        static TMP_Text _statusText;
        static TMP_Text _liveText;
        static TMP_FontAsset _font;
        static GameObject _menuButton;

        /// <summary>
        /// Zero-based page index; OpenWindow resets it to 0 unless the saved view is restored, and
        /// clamps a restored value to at least 0.
        /// </summary>
        static int _page;

        // 标签栏 / 时间线条（固定高度）
        static GameObject _tabsHost;
        static RectTransform _scrollHostRect;
        static GameObject _timelineHost;
        static Slider _timelineSlider;
        static TMP_Text _timelineTimeText;
        static TMP_Text _timelineStateText;
        static TMP_Text _timelineHintText;
        static TMP_Text _timelineMarkerText;
        static TMP_Text _timelineConfirmLabel;
        static GameObject _timelineConfirmButton;
        static GameObject _timelineCancelButton;
        static RectTransform _timelineMarksRoot;
        static RectTransform _timelineJumpRowA;
        static RectTransform _timelineJumpRowB;
        static TMP_Text _timelineSnapBadgeText;
        static GameObject _timelineSnapBadge;
        static RectTransform _timelineSnapLineRect;
        static Image _timelineHandleImage;
        static Image _timelineFillImage;
        /// <summary>
        /// Playhead time in ms when the jump rows were last built; Tick rebuilds them once the
        /// playhead drifts more than 15000 ms away, and CloseWindow resets it to 0.
        /// </summary>
        static float _timelineJumpBuiltAtMs;
        static bool _timelineDragging;
        static bool _timelineUpdating;
        /// <summary>
        /// Unscaled seconds since the last timeline sync; a sync runs every 0.1 s while in replay.
        /// </summary>
        static float _timelineTimer;
        /// <summary>
        /// Marker count from the last build; Tick compares it each second against the current
        /// marker list to decide whether to rebuild.
        /// </summary>
        static int _timelineMarkerCount;
        static float _timelineMarkerTimer;

        // 录制状态局部刷新
        static TMP_Text _recPlayersText;
        static TMP_Text _recModeText;
        static TMP_Text _recStatsText;
        static TMP_Text _recSizeText;
        static TMP_Text _identifyText;

        /// <summary>
        /// Unscaled time of the last title-screen button check; this check runs whether or not the
        /// window is open.
        /// </summary>
        static float _lastTick;
        /// <summary>
        /// Accumulates unscaled time so live text refreshes every 0.25 s.
        /// </summary>
        static float _liveTimer;
        /// <summary>
        /// Frames left before the single text-mesh refresh; OpenWindow sets it to 3 and Tick counts
        /// it down only while the window is open.
        /// </summary>
        static int _layoutRefreshFrames;
        /// <summary>
        /// The saved view below is used only when it exists, its context equals the current one and
        /// its tab is still allowed there.
        /// </summary>
        static bool _hasSavedView;
        static Context _savedContext;
        static int _savedPage;
        /// <summary>
        /// Non-null while the menu waits for a key to bind to this action; Tick gives
        /// HandleRebindInput first claim on input in that state.
        /// </summary>
        static ReplayKeyAction? _rebindAction;

        // 可绑定按键
        static KeyCode[] _bindableKeys;

        // 中文字体回退（游戏默认字体通常不含中文，否则菜单会显示空白方块）
        static bool _fontFallbackTried;
        /// <summary>
        /// Font asset chosen for Chinese glyphs; it may become the main menu font or be attached as
        /// a fallback.
        /// </summary>
        static TMP_FontAsset _cjkFont;
        /// <summary>
        /// True when the menu font or the chosen CJK font is expected to show Chinese.
        /// </summary>
        static bool _fontChineseOk;
        static Font _imGuiFont;
        static bool _imGuiFontTried;
        /// <summary>
        /// While true, Tick sends all input to HandleEditInput and does nothing else that frame;
        /// _editApply receives the edited text.
        /// </summary>
        static bool _editing;
        static Action<string> _editApply;
        static string _editError;
        static TMP_Text _editPreview;

        // 待导出的录像
        static RecordData _pendingExport;
        static int _pendingExportFrames;

        // 文本编辑面板
        static GameObject _editPanel;

        /// <summary>
        /// True only during the frame in which Tick used an Escape press for the open window, so
        /// callers can avoid acting on the same press.
        /// </summary>
        internal static bool EscapeConsumedThisFrame =>
            _escapeConsumedFrame == Time.frameCount;

        /// <summary>
        /// Uses Unity's overloaded null check, so a destroyed window also counts as closed;
        /// CloseWindow nulls the field as well.
        /// </summary>
        public static bool WindowOpen => _window != null;
        public static bool IsEditingText => _editing;
        /// <summary>
        /// Returns -1 when no content exists, which tells a closed window apart from an empty list
        /// (0).
        /// </summary>
        public static int ContentChildCount => _content == null ? -1 : _content.childCount;

        public static string OutputDirectory
        {
            get
            {
                // The directory is created if it is missing; a creation error is swallowed, so
                // callers still get the path, which may not exist.
                string dir = RecordPack.DefaultExportDirectory();
                try
                {
                    if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                }
                catch { }
                return dir;
            }
        }

        /// <summary>
        /// Priority: an active recording, then either replay flag, then the Airport scene; anything
        /// else, including an exception, gives MainMenu.
        /// </summary>
        static Context CurrentContext()
        {
            try
            {
                var recorder = PeakRecorder.Instance;
                if (recorder != null && recorder.IsRecording) return Context.Recording;
                if (PeakRecorder.ReplayActive) return Context.Replay;
                var engine = ReplayEngine.Instance;
                if (engine != null && engine.Active) return Context.Replay;
                // Being in the Airport scene counts as Recording even when no recorder is running,
                // so that scene shows the Record tab.
                if (SceneManager.GetActiveScene().name == "Airport") return Context.Recording;
            }
            catch { }
            return Context.MainMenu;
        }

        /// <summary>
        /// First tab for a context that has no usable saved view: Record, ReplayInfo, or Files for
        /// the main menu.
        /// </summary>
        static Tab DefaultTab(Context context)
        {
            switch (context)
            {
                case Context.Recording: return Tab.Record;
                case Context.Replay:    return Tab.ReplayInfo;
                default:                return Tab.Files;
            }
        }

        /// <summary>
        /// Tabs each context may show: Record only while recording; five tabs in replay; Files,
        /// ReplayKeys and Settings on the main menu. OpenWindow uses this to reject a saved tab,
        /// e.g. Playback saved in replay and the menu reopened on the title screen.
        /// </summary>
        static bool TabAllowed(Tab tab, Context context)
        {
            switch (context)
            {
                case Context.Recording:
                    return tab == Tab.Record;
                case Context.Replay:
                    return tab == Tab.ReplayInfo || tab == Tab.ReplayVoice ||
                           tab == Tab.ReplayKeys || tab == Tab.ReplayPlayback || tab == Tab.Settings;
                default:
                    return tab == Tab.Files || tab == Tab.ReplayKeys || tab == Tab.Settings;
            }
        }

        /// <summary>每帧轮询：处理文本编辑 / 键位录制 / ESC，上下文变化时重建，定时刷新实时文字与时间线。</summary>
        public static void Tick()
        {
            // 键位录制吸走本帧按键且不关菜单（放在 _editing 分支之前）。
            if (!_editing && _rebindAction.HasValue && HandleRebindInput()) return;

            // 文本编辑模式下吞掉全部菜单输入（ESC 只会退出编辑，绝不关菜单）
            if (_editing)
            {
                HandleEditInput();
                return;
            }

            // Stores the frame number so EscapeConsumedThisFrame reports true, then returns so
            // nothing else in Tick runs this frame.
            if (WindowOpen && ReplayCameraController.EscapePressedThisFrame())
            {
                _escapeConsumedFrame = Time.frameCount;
                HandleEscape();
                return;
            }

            // 窗口打开后布局/自动尺寸延后几帧，再统一刷新一次文字图集；否则偶发首行空白
            if (WindowOpen && _layoutRefreshFrames > 0)
            {
                // The refresh fires exactly once, when the counter reaches zero: set to 3 on open,
                // it runs on the third Tick with the window open.
                _layoutRefreshFrames--;
                if (_layoutRefreshFrames == 0) RefreshAllTextMeshes();
            }

            // Runs even with the window closed, so the title-screen button is re-patched after
            // scene loads without opening the menu.
            if (Time.unscaledTime - _lastTick > 1f)
            {
                _lastTick = Time.unscaledTime;
                try
                {
                    if (SceneManager.GetActiveScene().name == "Title")
                        EnsureMainMenuButton();
                }
                catch { }
            }

            // Everything below needs an open window.
            if (!WindowOpen) return;

            // 场景切换（开始录制 / 开始回放 / 回到菜单）→ 自动切换面板内容
            if (CurrentContext() != _context)
            {
                // Returns right after rebuilding; live text and timeline timers continue on the
                // next Tick.
                RebuildWindow();
                return;
            }

            _liveTimer += Time.unscaledDeltaTime;
            // The timer is reset to 0 rather than reduced by 0.25, so any overshoot is dropped
            // instead of carried forward.
            if (_liveTimer >= 0.25f)
            {
                _liveTimer = 0f;
                RefreshLiveText();
                UpdateRecordingLiveLabels();
            }

            // 时间线条：播放时自动同步滑块 + 标记重建（每秒检查标记数量变化）
            if (_context == Context.Replay)
            {
                _timelineTimer += Time.unscaledDeltaTime;
                // Playback sync runs at most ten times a second instead of every frame.
                if (_timelineTimer >= 0.1f)
                {
                    _timelineTimer = 0f;
                    UpdateTimelinePlayback();
                }
                _timelineMarkerTimer += Time.unscaledDeltaTime;
                if (_timelineMarkerTimer >= 1f)
                {
                    _timelineMarkerTimer = 0f;
                    if (_timelineMarksRoot != null)
                    {
                        var info = GetTimelineMarkersSafe();
                        // A changed marker count rebuilds all markers; an unchanged count only
                        // checks whether the jump rows have gone stale.
                        if (info.Count != _timelineMarkerCount)
                        {
                            RefreshTimelineMarkers();
                        }
                        else
                        {
                            // 播放头离上次建快捷行的位置超过 15s 时重建快捷行
                            var engine = ReplayEngine.Instance;
                            // Example: rows built at 30000 ms and playhead now at 45500 ms gives a
                            // 15500 ms difference, which is over 15000, so the rows are rebuilt.
                            if (engine != null && engine.Active &&
                                Mathf.Abs(engine.PlayheadMs - _timelineJumpBuiltAtMs) > 15000f)
                            {
                                RefreshTimelineJumpButtons(info);
                            }
                        }
                    }
                }
            }
        }

        public static void NotifySceneChanged()
        {
            // Clearing the cache makes the next EnsureMainMenuButton treat the found button as new
            // and relabel it.
            _menuButton = null;
        }

        /// <summary>主菜单：把 CREDITS 按钮替换成 PEAK RECORD。每 1s 轮询一次。</summary>
        public static void EnsureMainMenuButton()
        {
            // No button in the scene means nothing to patch; the next poll tries again.
            var button = FindMenuButton();
            if (button == null) return;

            try
            {
                // Relabelling happens only when this button object differs from the cached one, so
                // the font and text are set once per button instance.
                if (_menuButton != button.gameObject)
                {
                    _menuButton = button.gameObject;

                    var label = button.GetComponentInChildren<TextMeshProUGUI>(true);
                    if (label != null)
                    {
                        // 复用游戏主字体
                        AdoptGameFont(label.font);
                        var localized = label.GetComponent<LocalizedText>();
                        if (localized != null) localized.enabled = false;
                        label.text = "PEAK RECORD";
                    }
                    Plugin.Log?.LogInfo("已把主菜单按钮替换为 PeakRecord。");
                }

                // Runtime listeners are replaced on every poll, so repeated calls never stack
                // duplicate OpenWindow handlers; RemoveAllListeners leaves inspector-assigned
                // persistent listeners in place.
                button.onClick.RemoveAllListeners();
                button.onClick.AddListener(OpenWindow);
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("替换主菜单按钮失败: " + e.Message);
            }
        }

        /// <summary>
        /// Returns the main page's credits button first and MainMenu's credits button second; each
        /// lookup is isolated so one failing does not block the other.
        /// </summary>
        static UnityEngine.UI.Button FindMenuButton()
        {
            // 优先取主菜单页的 CREDITS 按钮，其次 MainMenu 上的。
            try
            {
                var page = FirstOf<MainMenuMainPage>();
                if (page != null && page.m_creditsButton != null) return page.m_creditsButton;
            }
            catch { }
            try
            {
                var menu = FirstOf<MainMenu>();
                if (menu != null && menu.creditsButton != null) return menu.creditsButton;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Includes inactive objects and asks for no sort order, so "first" is whatever Unity
        /// returns first; any exception gives null.
        /// </summary>
        static T FirstOf<T>() where T : UnityEngine.Object
        {
            try
            {
                var items = UnityEngine.Object.FindObjectsByType<T>(FindObjectsInactive.Include, FindObjectsSortMode.None);
                return items.Length > 0 ? items[0] : null;
            }
            catch { return null; }
        }

        // ------------------------------ 开关 ------------------------------

        public static void ToggleWindow()
        {
            if (WindowOpen)
            {
                CloseWindow();
                return;
            }

            OpenWindow();
        }

        public static void CloseWindow()
        {
            // The view is saved before anything is torn down so the next OpenWindow can restore
            // tab, page and scroll; any open text edit is cancelled first.
            SaveViewState();
            CancelEdit();
            if (_window != null)
            {
                UnityEngine.Object.Destroy(_window);
                _window = null;
            }

            // Every cached widget reference and timeline value is cleared so no later refresh
            // touches destroyed objects, and the next open starts from a clean state with scroll
            // reset requested.
            _content = null;
            _scroll = null;
            _scroller = null;
            _statusText = null;
            _liveText = null;
            _tabsHost = null;
            _scrollHostRect = null;
            _timelineHost = null;
            _timelineSlider = null;
            _timelineTimeText = null;
            _timelineStateText = null;
            _timelineHintText = null;
            _timelineMarkerText = null;
            _timelineConfirmLabel = null;
            _timelineConfirmButton = null;
            _timelineCancelButton = null;
            _timelineMarksRoot = null;
            _timelineJumpRowA = null;
            _timelineJumpRowB = null;
            _timelineSnapBadge = null;
            _timelineSnapBadgeText = null;
            _timelineSnapLineRect = null;
            _timelineHandleImage = null;
            _timelineFillImage = null;
            _recPlayersText = null;
            _recModeText = null;
            _recStatsText = null;
            _recSizeText = null;
            _identifyText = null;
            _pendingSeekMs = -1f;
            _pendingJumpMs = -1f;
            _rebindAction = null;
            _timelineSnapNote = "";
            _timelineJumpBuiltAtMs = 0f;
            _resetScrollOnNextBuild = true;
            _timelineDragging = false;
            _timelineUpdating = false;
            _timelineMarkerCount = 0;
            _timelineMarkerTimer = 0f;
            _timelineTimer = 0f;
            _rowBuilders.Clear();

            try
            {
                // Restores the cursor lock captured by OpenWindow; the cursor is hidden only if it
                // had been Locked.
                Cursor.lockState = _previousCursor;
                Cursor.visible = _previousCursor != CursorLockMode.Locked;
            }
            catch { }
        }

        // ------------------------------ 搭建窗口 ------------------------------

        public static void OpenWindow()
        {
            // Opening twice is a no-op; ToggleWindow is the way to close.
            if (WindowOpen) return;
            try { Loc.ResolveLanguage(); } catch { }

            try
            {
                // The previous lock mode is kept so CloseWindow can put it back.
                _previousCursor = Cursor.lockState;
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
            catch { }

            try
            {
                _context = CurrentContext();
                // Restores the saved view only when it fits the current context, e.g. a Playback
                // tab saved in replay is dropped when the menu is reopened on the title screen,
                // giving the Files tab, page 0 and a scroll reset.
                bool stateMatchesContext = _hasSavedView && _savedContext == _context && TabAllowed(_savedTab, _context);
                _tab = stateMatchesContext ? _savedTab : DefaultTab(_context);
                _page = stateMatchesContext ? Mathf.Max(0, _savedPage) : 0;
                _rebindAction = null;
                _resetScrollOnNextBuild = !stateMatchesContext;

                // Build order matters: the canvas first, then the window, fixed tabs and timeline,
                // then scroll bounds, then the rows, and finally layout and scroll position.
                EnsureRoot();
                BuildWindow();
                BuildTabs();
                BuildTimeline();
                ApplyScrollBounds();
                BuildContent();
                // Uses the saved scroll position when restoring; otherwise passes 1.
                FinishLayout(stateMatchesContext ? _savedScrollTop : 1f);
                _resetScrollOnNextBuild = false;
                // Starts the three-frame countdown Tick uses to refresh all text meshes once after
                // layout settles.
                _layoutRefreshFrames = 3;
                RefreshLiveText();
                SetStatus(_status);
                Plugin.Log?.LogInfo(string.Format(
                    "PeakRecord 菜单已打开 (上下文={0}, 标签={1}, 行={2}, 内容高={3}, 视口高={4}, 字体={5}, 中文字体={6})",
                    _context, _tab, _rowBuilders.Count, (int)ContentHeight(), (int)ViewportHeight(), _fontSourceName,
                    (HasChineseGlyphs(_font, true) || _cjkFont != null) ? "可用" : "不可用"));
            }
            catch (Exception e)
            {
                // On any failure the partial window is torn down through CloseWindow, which also
                // restores the cursor.
                Plugin.Log?.LogError("打开 PeakRecord 菜单失败: " + e);
                CloseWindow();
            }
        }

        /// <summary>
        /// The root canvas is reused across openings and only re-activated; it is created once with
        /// a scaler, a raycaster, an event system check and the font.
        /// </summary>
        static void EnsureRoot()
        {
            if (_root != null && _canvas != null)
            {
                _root.SetActive(true);
                return;
            }

            _root = new GameObject("PeakRecord_UI");
            // Kept across scene loads, so one canvas serves the title screen, recording and
            // replay.
            UnityEngine.Object.DontDestroyOnLoad(_root);

            _canvas = _root.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws the menu above overlay canvases that use a lower order.
            _canvas.sortingOrder = 30000;

            var scaler = _root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // Scales against 1920x1080 and blends width and height equally, so row heights such as
            // 62 are in reference pixels.
            scaler.matchWidthOrHeight = 0.5f;

            _root.AddComponent<GraphicRaycaster>();
            // 没有游戏自己的 EventSystem 时，滚轮和按钮都无法用，自己补一个
            EnsureEventSystem();
            EnsureFont();
        }

        /// <summary>场景里没有 EventSystem 时补建一个。</summary>
        static void EnsureEventSystem()
        {
            try
            {
                // An existing EventSystem counts even when it is inactive, because FirstOf
                // includes inactive objects.
                if (FirstOf<EventSystem>() != null) return;
                var go = new GameObject("PeakRecord_EventSystem");
                UnityEngine.Object.DontDestroyOnLoad(go);
                go.AddComponent<EventSystem>();
                go.AddComponent<StandaloneInputModule>();
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("创建事件系统失败: " + e.Message);
            }
        }

        /// <summary>
        /// 菜单字体：优先使用游戏主字体，依次回退到场景里 TMP 文本的字体、TMP 默认字体与内置字体；
        /// 之后只尝试一次中文字体回退。
        /// </summary>
        static void EnsureFont()
        {
            // The base font is chosen only once; the order is the game's main font, then any TMP
            // text's font, then the TMP default, then a font asset built from a built-in font.
            if (_font == null)
            {
                TMP_FontAsset gameFont = GetGameMainFont();
                try { if (gameFont == null) { var any = FirstOf<TextMeshProUGUI>(); if (any != null && any.font != null) gameFont = any.font; } } catch { }
                try { if (gameFont == null) gameFont = TMP_Settings.defaultFontAsset; } catch { }
                try
                {
                    if (gameFont == null)
                    {
                        // LegacyRuntime.ttf is tried first and Arial.ttf second.
                        Font builtin = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                        if (builtin == null) builtin = Resources.GetBuiltinResource<Font>("Arial.ttf");
                        if (builtin != null) gameFont = TMP_FontAsset.CreateFontAsset(builtin);
                    }
                }
                catch { }

                if (gameFont != null) { _font = gameFont; _fontSourceName = string.IsNullOrEmpty(gameFont.name) ? "(未命名)" : gameFont.name; }
            }

            // The CJK attempt runs once per session even if it finds nothing, so a failed search
            // is not repeated on every open.
            if (!_fontFallbackTried)
            {
                _fontFallbackTried = true;
                EnsureCjkFontFallback();
            }
        }

        /// <summary>
        /// 为菜单字体准备中文显示。策略顺序：
        ///   1) 系统字体文件创建完整中文字体，直接作为菜单主字体；
        ///   2) 当前主字体后备链里已经有可用中文 → 无需动态加载；
        ///   3) 游戏内置中文字体资产；
        ///   4) 系统字体文件 / 系统字体族；
        ///   5) 未通过探测的游戏内置字体。
        /// </summary>
        static void EnsureCjkFontFallback()
        {
            try
            {
                // A full system CJK font, when one validates, replaces the menu font outright and
                // ends the search.
                TMP_FontAsset created = CreateCjkFontAssetFromFiles();
                if (created != null)
                {
                    _cjkFont = created;
                    _font = created;
                    _fontSourceName = string.IsNullOrEmpty(created.name) ? "(系统中文字体)" : created.name;
                    _fontChineseOk = true;
                    ApplyFontToExistingTexts();
                    Plugin.Log?.LogInfo("中文字体: 使用系统完整字体作为菜单主字体 (" + DescribeFont(created, true) + ")。");
                    return;
                }

                // If the current font or its fallback chain already covers Chinese, nothing is
                // loaded; _cjkFont records which chain member holds the glyphs.
                if (HasChineseGlyphs(_font, true))
                {
                    _cjkFont = FindChineseFontInChain(_font);
                    _fontChineseOk = true;
                    ApplyFontToExistingTexts();
                    Plugin.Log?.LogInfo("中文字体: 界面字体后备链已覆盖中文 (" + DescribeFont(_font, true) + ")。");
                    return;
                }

                TMP_FontAsset refFont = FindGameCjkFontAsset();
                TMP_FontAsset best = null;
                string from = "";

                // Remaining order: a game CJK asset that passes the probe, system font files,
                // system font families, and finally the game asset even though it failed the
                // probe.
                if (refFont != null && HasChineseGlyphs(refFont, true))
                {
                    best = refFont;
                    from = "游戏内置";
                }

                if (best == null)
                {
                    best = CreateCjkFontAssetFromFiles();
                    from = "系统字体文件";
                }

                if (best == null)
                {
                    best = CreateCjkFontAssetFromFamilies();
                    from = "系统字体族";
                }

                if (best == null && refFont != null)
                {
                    best = refFont;
                    from = "游戏内置(未通过简体探测)";
                }

                if (best == null)
                {
                    _fontChineseOk = false;
                    Plugin.Log?.LogWarning(
                        "没有找到可用的中文字体: 游戏后备链与系统字体均失败，菜单中文会显示为方框。"
                        + " 当前界面字体: " + DescribeFont(_font, true) + DescribeInstalledCjkSample());
                    return;
                }

                _cjkFont = best;
                if (_font == null)
                {
                    _font = best;
                    _fontSourceName = string.IsNullOrEmpty(best.name) ? "(中文字体)" : best.name;
                }
                else
                {
                    // With a base font in place, the CJK font is attached as a fallback rather
                    // than replacing it.
                    AttachCjkFallbackToFont();
                }

                // If the base font still lacks Chinese after attachment and the CJK font has
                // glyphs, the CJK font becomes the main menu font.
                bool fontNowHasChinese = HasChineseGlyphs(_font, true);
                if (!fontNowHasChinese && HasChineseGlyphs(_cjkFont, false))
                {
                    _font = _cjkFont;
                    _fontSourceName = string.IsNullOrEmpty(_cjkFont.name) ? "(中文字体)" : _cjkFont.name;
                    fontNowHasChinese = true;
                }

                _fontChineseOk = fontNowHasChinese || _cjkFont != null;
                ApplyFontToExistingTexts();
                Plugin.Log?.LogInfo("中文字体: " + from + " → " + DescribeFont(best, true)
                    + "; 界面字体: " + DescribeFont(_font, true) + "。");
            }
            catch (Exception e)
            {
                // On an exception, the flag reflects only what the current font can show.
                _fontChineseOk = HasChineseGlyphs(_font, true);
                Plugin.Log?.LogWarning("初始化中文字体失败: " + e.Message);
            }
        }

        /// <summary>
        /// 游戏主字体（FontFallbackSwapper.mainBaseFont）。
        /// 取不到时返回 null，由调用方继续兜底。
        /// </summary>
        static TMP_FontAsset GetGameMainFont()
        {
            try
            {
                var swapper = FontFallbackSwapper.instance;
                if (swapper != null && swapper.mainBaseFont != null) return swapper.mainBaseFont;
            }
            catch { }
            return null;
        }

        static TMP_FontAsset FindGameCjkFontAsset()
        {
            // Traditional Chinese is preferred only when the game language is set to it; a failed
            // check means simplified.
            bool traditional = false;
            try { traditional = LocalizedText.CURRENT_LANGUAGE == LocalizedText.Language.ChineseTraditional; }
            catch { }

            // 1) 游戏内置中文字体（按当前语言优先繁体或简体）
            try
            {
                var swapper = FontFallbackSwapper.instance;
                if (swapper != null)
                {
                    TMP_FontAsset preferred = traditional ? swapper.traditionalChineseFont : swapper.simplifiedChineseFont;
                    TMP_FontAsset other = traditional ? swapper.simplifiedChineseFont : swapper.traditionalChineseFont;
                    // Whichever variant exists is returned, even if it is not the preferred one.
                    if (preferred != null) return preferred;
                    if (other != null) return other;
                    // 2) 主字体自身后备链里可能已经带了
                    TMP_FontAsset inChain = FindChineseFontInChain(swapper.mainBaseFont);
                    if (inChain != null) return inChain;
                }
            }
            catch { }

            // 3) 当前主字体后备表里找
            try
            {
                TMP_FontAsset inMain = FindChineseFontInChain(_font);
                if (inMain != null) return inMain;
            }
            catch { }

            // 4) 内存里所有已加载的字体资产
            try
            {
                var allFonts = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
                if (allFonts != null && allFonts.Length > 0)
                {
                    // Three passes over every loaded font asset: first CJK-looking names that have
                    // glyphs, then any asset with glyphs, then each asset's fallback chain.
                    for (int i = 0; i < allFonts.Length; i++)
                    {
                        var f = allFonts[i];
                        if (f == null) continue;
                        // 单独一个名字像中文资产的优先
                        if (NameLooksLikeCjk(f.name) && HasChineseGlyphs(f, false)) return f;
                    }
                    for (int i = 0; i < allFonts.Length; i++)
                    {
                        var f = allFonts[i];
                        if (f != null && HasChineseGlyphs(f, false)) return f;
                    }
                    // 剩下的都查一遍 fallback 链
                    for (int i = 0; i < allFonts.Length; i++)
                    {
                        var chained = FindChineseFontInChain(allFonts[i]);
                        if (chained != null) return chained;
                    }
                }
            }
            catch { }

            // 5) TMP 设置的全局后备
            try
            {
                // Last resort: TMP's global fallback list, checked entry by entry.
                var list = TMP_Settings.fallbackFontAssets;
                if (list != null)
                {
                    for (int i = 0; i < list.Count; i++)
                    {
                        var f = list[i];
                        if (HasChineseGlyphs(f, true)) return f;
                    }
                }
            }
            catch { }

            return null;
        }

        /// <summary>在 fallback 链里（递归，最多 6 层）找第一个含常用中文的表。</summary>
        static TMP_FontAsset FindChineseFontInChain(TMP_FontAsset root)
        {
            try
            {
                return FindChineseFontInChain(root, 0, new HashSet<int>());
            }
            catch { return null; }
        }

        /// <summary>
        /// Depth runs from 0 to 5, so at most six levels are searched; visited instance IDs stop
        /// cycles and repeat visits, e.g. A → B → A ends when A is met again.
        /// </summary>
        static TMP_FontAsset FindChineseFontInChain(TMP_FontAsset root, int depth, HashSet<int> visited)
        {
            if (root == null || depth > 5 || !visited.Add(root.GetInstanceID())) return null;
            if (HasChineseGlyphs(root, false)) return root;
            var table = root.fallbackFontAssetTable;
            if (table == null) return null;
            for (int i = 0; i < table.Count; i++)
            {
                var hit = FindChineseFontInChain(table[i], depth + 1, visited);
                if (hit != null) return hit;
            }
            return null;
        }

        /// <summary>直接用系统字体文件创建完整中文 Font Asset（优先）。</summary>
        static TMP_FontAsset CreateCjkFontAssetFromFiles()
        {
            var files = CollectCjkFontFiles();
            Plugin.Log?.LogInfo("系统字体文件候选: " + files.Count + " 个。");
            // Only the first 24 candidates are tried, in the order CollectCjkFontFiles returned
            // them.
            for (int i = 0; i < files.Count && i < 24; i++)
            {
                string path = files[i];
                int maxFaces = 1;
                if (path.EndsWith(".ttc", StringComparison.OrdinalIgnoreCase)) maxFaces = 4;
                for (int face = 0; face < maxFaces; face++)
                {
                    TMP_FontAsset asset = null;
                    try
                    {
                        // Builds a dynamic SDF asset with a 90-point sampling size, 9-pixel
                        // padding and a 1024x1024 atlas.
                        asset = TMP_FontAsset.CreateFontAsset(path, face, 90, 9,
                                UnityEngine.TextCore.LowLevel.GlyphRenderMode.SDFAA, 1024, 1024);
                    }
                    catch (Exception e)
                    {
                        Plugin.Log?.LogWarning("创建字体失败 " + Path.GetFileName(path) + "#" + face + ": " + e.Message);
                    }
                    if (asset == null) break;
                    if (ValidateCreatedCjkFont(asset, Path.GetFileName(path) + "#" + face))
                    {
                        Plugin.Log?.LogInfo("中文字体: 系统字体文件 " + path + " (face " + face + ") 可用。");
                        return asset;
                    }
                    // A face that fails validation is destroyed so the unused asset does not stay
                    // in memory.
                    try { UnityEngine.Object.Destroy(asset); } catch { }
                    break;
                }
            }
            return null;
        }

        /// <summary>
        /// Files with known names come first, in directory order, followed by a scan of the same
        /// directories for likely CJK names; the case-insensitive set stops a path being added
        /// twice.
        /// </summary>
        static List<string> CollectCjkFontFiles()
        {
            var results = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            List<string> dirs = GetFontDirectories();
            for (int d = 0; d < dirs.Count; d++)
            {
                for (int i = 0; i < CjkFontFileNames.Length; i++)
                {
                    try
                    {
                        string path = Path.Combine(dirs[d], CjkFontFileNames[i]);
                        if (File.Exists(path) && seen.Add(path)) results.Add(path);
                    }
                    catch { }
                }
            }

            // 目录兜底：捞出目录里所有疑似中文字体文件（防止文件名不在预设表里）
            for (int d = 0; d < dirs.Count; d++)
            {
                try
                {
                    string[] all = Directory.GetFiles(dirs[d]);
                    for (int i = 0; i < all.Length; i++)
                    {
                        string name = Path.GetFileName(all[i]);
                        if (!IsLikelyCjkFontFile(name)) continue;
                        if (seen.Add(all[i])) results.Add(all[i]);
                    }
                }
                catch { }
            }

            return results;
        }

        /// <summary>
        /// Order: the system Fonts folder, the per-user local fonts folder, then WINDIR\Fonts;
        /// duplicates and missing folders are skipped.
        /// </summary>
        static List<string> GetFontDirectories()
        {
            var dirs = new List<string>();
            AddFontDirectory(dirs, SafeGetFolder(Environment.SpecialFolder.Fonts));
            AddFontDirectory(dirs, Path.Combine(SafeGetFolder(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts"));

            string windows = "";
            try { windows = Environment.GetEnvironmentVariable("WINDIR"); } catch { }
            if (!string.IsNullOrEmpty(windows)) AddFontDirectory(dirs, Path.Combine(windows, "Fonts"));
            return dirs;
        }

        /// <summary>
        /// Folders are compared case-insensitively, so the same Fonts path reached two ways is
        /// listed once.
        /// </summary>
        static void AddFontDirectory(List<string> dirs, string dir)
        {
            try
            {
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
                for (int i = 0; i < dirs.Count; i++)
                    if (string.Equals(dirs[i], dir, StringComparison.OrdinalIgnoreCase)) return;
                dirs.Add(dir);
            }
            catch { }
        }

        static string SafeGetFolder(Environment.SpecialFolder folder)
        {
            // Returns an empty string when the lookup fails, and AddFontDirectory skips empty
            // paths.
            try { return Environment.GetFolderPath(folder); } catch { return ""; }
        }

        /// <summary>对目录里未知文件名的兜底识别：名字或 CJK 族名特征。</summary>
        static bool IsLikelyCjkFontFile(string name)
        {
            // Only .ttf, .ttc and .otf files qualify; the name is lowercased before matching
            // against the hints.
            if (string.IsNullOrEmpty(name)) return false;
            string lower = name.ToLowerInvariant();
            if (!lower.EndsWith(".ttf") && !lower.EndsWith(".ttc") && !lower.EndsWith(".otf")) return false;
            string[] hints = {
                "msyh", "msjh", "simhei", "simsun", "simkai", "simfang", "deng", // 微软雅黑 / 黑体 / 宋体 / 等线等
                "noto", "sourcehan", "source-han", "cjk",
                "arialuni", "unifont", "wqy", "yahei", "heiti", "songti", "kaiti", "fangsong",
                "han", "ming", "song", "黑体", "宋体", "楷体", "仿宋", "微软", "雅黑", "思源", "方正", "华文", "等线"
            };
            // Any substring hit counts, so short hints such as "han" or "song" can match non-CJK
            // names; a match only makes a file a candidate, and CreateCjkFontAssetFromFiles still
            // validates each asset it creates.
            for (int i = 0; i < hints.Length; i++) if (lower.Contains(hints[i])) return true;
            return false;
        }
    }
}
