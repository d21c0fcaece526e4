/*
 * Runs the replay camera. Each Update handles the double-Escape exit, mouse look, the playback,
 * speed and seek hotkeys, view cycling and free-camera flying. LateUpdate then places the camera
 * for the current view mode and shows or hides the game's HUD. The view mode and watched character
 * are static state read and written by other replay code. A lost target is found again by actor
 * number, then by player name, and otherwise through SelectWatch. In first-person view the watched
 * character's backpack item renderers are hidden and recorded, and they are restored when that
 * view ends, the session resets or the component is destroyed. In ghost view a networked
 * PlayerGhost is spawned and bound to the target. Static toast and event-feed lists hold short
 * on-screen messages for HUD code to draw.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Photon.Pun;

namespace PeakRecord
{
    /// <summary>
    /// An execution order of 600 makes this component's Update and LateUpdate run after scripts
    /// with a lower order (the default is 0). Camera poses written in LateUpdate therefore land
    /// after those scripts have run for the frame.
    /// </summary>
    [DefaultExecutionOrder(600)]
    public sealed class ReplayCameraController : MonoBehaviour
    {
        /// <summary>
        /// CycleView advances with (Mode + 1) % 3, so the declaration order here is also the cycle
        /// order: FreeCam, then FirstPerson, then Ghost. Adding a member means changing that 3.
        /// </summary>
        public enum ViewMode
        {
            FreeCam,
            FirstPerson,
            Ghost   // 鬼魂 + 第三人称跟随
        }

        /// <summary>
        /// Static, so it outlives this component. ResetSession(keepView: true) leaves it unchanged.
        /// </summary>
        public static ReplayCameraController.ViewMode Mode = ViewMode.FreeCam;
        /// <summary>
        /// Update compares this with Mode every frame. Any change to Mode, including one made
        /// outside this class, clears the interaction highlight once.
        /// </summary>
        private static ViewMode _lastSeenMode = ViewMode.FreeCam;
        public static Character Watched;
        public static string WatchedName = "";
        /// <summary>
        /// -1 means no actor. While it is 0 or more, EnsureWatchTarget matches by actor before it
        /// tries the player name.
        /// </summary>
        public static int WatchedActor = -1;
        /// <summary>
        /// SelectWatch rebuilds both lists on each call. WatchList holds every avatar whose
        /// character still exists, and WatchAlive holds the subset that is not dead.
        /// </summary>
        private static readonly List<ReplayAvatar> WatchList = new List<ReplayAvatar>();
        private static readonly List<ReplayAvatar> WatchAlive = new List<ReplayAvatar>();
        /// <summary>
        /// Position in whichever list SelectWatch used last, not a fixed avatar. -1 makes the next
        /// SelectWatch start at 0.
        /// </summary>
        private static int _watchIndex = -1;
        /// <summary>
        /// Frame stamp that limits UpdateHideTheBody to one pass per frame.
        /// </summary>
        private static int _hideTheBodyFrame = -1;
        /// <summary>
        /// Only renderers this class switched off are listed here. Renderers that were already off
        /// are never added, so restoring never turns on something hidden elsewhere.
        /// </summary>
        private static readonly List<Renderer> _hiddenBackpackItemRenderers = new List<Renderer>(64);
        /// <summary>
        /// Scratch set of item instance ids. It stops an item that is reachable through several
        /// visuals from being counted or processed twice in one hide pass.
        /// </summary>
        private static readonly HashSet<int> _backpackItemSeen = new HashSet<int>();
        /// <summary>
        /// int.MinValue means nothing is hidden and no signature is recorded. A stored 0 means the
        /// last check found first person not needed.
        /// </summary>
        private static int _backpackHideSignature = int.MinValue;
        /// <summary>
        /// Reused buffer for the four pack visuals. Slots are nulled as they are read.
        /// </summary>
        private static readonly BackpackOnBackVisuals[] _backpackVisualsBuffer = new BackpackOnBackVisuals[4];

        /// <summary>
        /// A toast lives 3 unscaled seconds. It fades in over the first 0.15 s and out over the
        /// last 0.5 s, and at most 5 are kept at once.
        /// </summary>
        private const float ToastSeconds = 3f;
        private const float ToastFadeIn = 0.15f;
        private const float ToastFadeOut = 0.5f;
        private const int ToastMax = 5;

        /// <summary>
        /// Oldest first: PushToast appends, and eviction removes index 0.
        /// </summary>
        private static readonly List<ReplayCameraController.ToastEntry> Toasts = new List<ReplayCameraController.ToastEntry>(5);
        /// <summary>
        /// Oldest first, and PushFeed caps it at 8 lines.
        /// </summary>
        private static readonly List<string> EventFeed = new List<string>();

        /// <summary>
        /// StartedAt is Time.unscaledTime, so replay speed and time scale do not change how long a
        /// toast lasts.
        /// </summary>
        private struct ToastEntry
        {
            public string Text;
            public float StartedAt;
        }

        /// <summary>
        /// Follow distance behind the target in ghost view, kept between 1.5 and 8 by
        /// HandleSpectateZoom.
        /// </summary>
        private float _spectateZoom = 2.5f;
        /// <summary>
        /// The HUD state applied last time. The HUD canvas is toggled and logged only when the
        /// wanted state differs from this.
        /// </summary>
        private bool _nativeHudOn;
        private bool _ghostRenderersHidden;
        /// <summary>
        /// Mouse-driven yaw and pitch in degrees. The free camera uses them as its rotation, and
        /// ghost view uses them to orbit the target. Pitch is clamped to ±89.
        /// </summary>
        private float _yaw;
        private float _pitch;
        /// <summary>
        /// Stays false until Initialize finds a MainCamera or ApplyPose runs.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// Starts far in the past, so the first Escape can never count as the second of a pair.
        /// </summary>
        private float _lastEscapeAt = -999f;
        /// <summary>
        /// Static, so ResetSession can destroy the ghost. _ghostOwner is the character the ghost
        /// was last bound to, which lets EnsureGhost tell when it must rebuild.
        /// </summary>
        private static PlayerGhost _ghost;
        private static Character _ghostOwner;

        /// <summary>
        /// Once per frame while a replay is active, forces every ghost renderer off and refreshes
        /// backpack item hiding. Any exception is swallowed so a bad object cannot break the
        /// caller.
        /// </summary>
        public static void UpdateHideTheBody()
        {
            // With no replay active, hidden items are handed back and nothing else runs.
            if (!PeakRecorder.ReplayActive)
            {
                RestoreHiddenBackpackItems();
                return;
            }

            // A second call in the same frame returns at once, so the renderer scans run at most
            // once per frame.
            if (Time.frameCount == _hideTheBodyFrame)
            {
                return;
            }

            _hideTheBodyFrame = Time.frameCount;

            try
            {
                // 鬼魂本体所有 Renderer 强制关闭, 确保不显示
                if (_ghost != null)
                {
                    // Passing true includes inactive children, so renderers under disabled objects
                    // are also switched off.
                    var ghostRenderers = _ghost.GetComponentsInChildren<Renderer>(true);
                    for (int i = 0; i < ghostRenderers.Length; i++)
                    {
                        var renderer = ghostRenderers[i];
                        // Renderers that are already off are skipped so the flag is not written
                        // again.
                        if (renderer != null && !renderer.forceRenderingOff)
                        {
                            renderer.forceRenderingOff = true;
                        }
                    }
                }

                UpdateBackpackItemVisibility();

                Character character = Watched;
                if (character == null)
                {
                    return;
                }

                character.GetComponentInChildren<HideTheBody>(true);
            }
            catch { }
        }

        /// <summary>
        /// Work is keyed on a signature. It is 0 when hiding is not needed, and otherwise a hash of
        /// the watched character and its pack contents. For example, after leaving first person the
        /// stored value is int.MinValue and the signature is 0, so one restore pass runs and stores
        /// 0. Every later frame then matches and returns here.
        /// </summary>
        private static void UpdateBackpackItemVisibility()
        {
            bool needsHiding = Mode == ViewMode.FirstPerson && Watched != null;
            int signature = needsHiding ? BackpackContentSignature(Watched) : 0;
            if (signature == _backpackHideSignature)
            {
                return;
            }

            // Everything is restored before hiding again. A new target or changed pack contents
            // then never leaves stale items hidden, and the list is rebuilt from scratch.
            int restored = RestoreHiddenBackpackItems();
            _backpackHideSignature = signature;

            if (!needsHiding)
            {
                // Logs only when leaving first person actually turned renderers back on.
                if (restored > 0)
                {
                    Plugin.Log?.LogInfo("[背包隐藏] 离开第一人称, 已恢复背包内物品渲染器 " + restored + " 个。");
                }
                return;
            }

            int items;
            int hidden = HideBackpackItemRenderers(Watched, out items);
            Plugin.Log?.LogInfo(
                "[背包隐藏] 第一人称观察 " + WatchedName + " (玩家 " + WatchedActor + ")"
                + ": " + "背包内物品 " + items + " 个"
                + ", " + "隐藏渲染器 " + hidden + " 个"
                + "(forceRenderingOff, 离开第一人称自动恢复)");
        }

        /// <summary>
        /// Turns back on each recorded renderer that still exists and returns how many it turned
        /// on. Destroyed renderers compare equal to null under Unity and are skipped. It also
        /// resets the signature so the next visibility check hides again if needed.
        /// </summary>
        private static int RestoreHiddenBackpackItems()
        {
            // Fast path when nothing is recorded and no signature is stored.
            if (_hiddenBackpackItemRenderers.Count == 0 && _backpackHideSignature == int.MinValue)
            {
                return 0;
            }

            int restored = 0;
            for (int i = 0; i < _hiddenBackpackItemRenderers.Count; i++)
            {
                var renderer = _hiddenBackpackItemRenderers[i];
                if (renderer == null)
                {
                    continue;
                }

                try
                {
                    renderer.forceRenderingOff = false;
                    restored++;
                }
                catch { }
            }

            _hiddenBackpackItemRenderers.Clear();
            _backpackHideSignature = int.MinValue;
            return restored;
        }

        /// <summary>
        /// Starts from the character's instance id and mixes in the four pack visuals in a fixed
        /// order. With no backpack handler the signature is just that id.
        /// </summary>
        private static int BackpackContentSignature(Character character)
        {
            int hash = character.GetInstanceID();
            Character.CharacterRefs refs = character.refs;
            // Casting to object makes this a plain reference check on refs.
            CharacterBackpackHandler handler = (object)refs == null ? null : refs.backpackHandler;
            if (handler == null)
            {
                return hash;
            }

            hash = MixBackpackVisuals(hash, handler.backpackVisuals);
            hash = MixBackpackVisuals(hash, handler.fannypackVisuals);
            hash = MixBackpackVisuals(hash, handler.jetpackVisuals);
            hash = MixBackpackVisuals(hash, handler.rocketpackVisuals);
            return hash;
        }

        /// <summary>
        /// Multiply-by-397-and-xor mixing. Integer overflow wraps under C#'s default unchecked
        /// arithmetic. A null visuals still multiplies, so slot order matters: null then X hashes
        /// differently from X then null.
        /// </summary>
        private static int MixBackpackVisuals(int hash, BackpackVisuals visuals)
        {
            if (visuals == null)
            {
                return hash * 397;
            }

            hash = hash * 397 ^ visuals.GetInstanceID();
            if (visuals.visualItems != null)
            {
                // The entry count is mixed in as well as each entry, so a null entry, which hashes
                // as 0, still changes the result.
                hash = hash * 397 ^ visuals.visualItems.Count;
                foreach (KeyValuePair<byte, ValueTuple<GameObject, ushort>> entry in visuals.visualItems)
                {
                    var visual = entry.Value.Item1;
                    hash = hash * 397 ^ (visual == null ? 0 : visual.GetInstanceID());
                }
            }

            if (visuals.spawnedVisualItems != null)
            {
                hash = hash * 397 ^ visuals.spawnedVisualItems.Count;
                foreach (KeyValuePair<byte, Item> entry in visuals.spawnedVisualItems)
                {
                    var item = entry.Value;
                    hash = hash * 397 ^ (item == null ? 0 : item.GetInstanceID());
                }
            }

            return hash;
        }

        /// <summary>
        /// Hides the renderers of every item object in the four pack visuals. It counts each unique
        /// item object in items and returns the number of renderers newly switched off. The seen
        /// set is cleared before and after so ids never carry over between calls.
        /// </summary>
        private static int HideBackpackItemRenderers(Character character, out int items)
        {
            items = 0;
            Character.CharacterRefs refs = character.refs;
            CharacterBackpackHandler handler = (object)refs == null ? null : refs.backpackHandler;
            if (handler == null)
            {
                return 0;
            }

            _backpackItemSeen.Clear();
            _backpackVisualsBuffer[0] = handler.backpackVisuals;
            _backpackVisualsBuffer[1] = handler.fannypackVisuals;
            _backpackVisualsBuffer[2] = handler.jetpackVisuals;
            _backpackVisualsBuffer[3] = handler.rocketpackVisuals;

            int hidden = 0;
            for (int v = 0; v < _backpackVisualsBuffer.Length; v++)
            {
                BackpackVisuals visuals = _backpackVisualsBuffer[v];
                // The slot is cleared straight away so the static buffer keeps no references once
                // the pass ends.
                _backpackVisualsBuffer[v] = null;
                if (visuals == null)
                {
                    continue;
                }

                if (visuals.visualItems != null)
                {
                    foreach (KeyValuePair<byte, ValueTuple<GameObject, ushort>> entry in visuals.visualItems)
                    {
                        // Item1 is the GameObject half of the stored tuple. The ushort half is not
                        // used here.
                        hidden += HideItemRenderers(entry.Value.Item1, ref items);
                    }
                }

                if (visuals.spawnedVisualItems != null)
                {
                    foreach (KeyValuePair<byte, Item> entry in visuals.spawnedVisualItems)
                    {
                        Item item = entry.Value;
                        if (item != null)
                        {
                            hidden += HideItemRenderers(item.gameObject, ref items);
                        }
                    }
                }
            }

            _backpackItemSeen.Clear();
            return hidden;
        }

        private static int HideItemRenderers(GameObject visual, ref int items)
        {
            // Add returns false for an id already seen in this pass, so a shared item is hidden
            // and counted only once.
            if (visual == null || !_backpackItemSeen.Add(visual.GetInstanceID()))
            {
                return 0;
            }

            items++;
            int hidden = 0;
            // If the object throws partway through, the renderers already recorded stay in the
            // list and can still be restored.
            try
            {
                var renderers = visual.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < renderers.Length; i++)
                {
                    var renderer = renderers[i];
                    if (renderer == null || renderer.forceRenderingOff)
                    {
                        continue;
                    }
                    renderer.forceRenderingOff = true;
                    _hiddenBackpackItemRenderers.Add(renderer);
                    hidden++;
                }
            }
            catch { }
            return hidden;
        }

        /// <summary>压入一条提示, 显示 3 秒后淡出。</summary>
        public static void PushToast(string text)
        {
            // Times are unscaled. With 5 live toasts, pushing a sixth first drops the oldest.
            if (string.IsNullOrEmpty(text)) return;
            float now = Time.unscaledTime;
            PruneToasts(now);                                 // 顺手清掉过期条目
            while (Toasts.Count >= ToastMax)                         // 最多同屏 5 条, 挤掉最老的
                Toasts.RemoveAt(0);
            Toasts.Add(new ToastEntry { Text = text, StartedAt = now });
        }
        /// <summary>
        /// Walks backward so RemoveAt does not shift entries that are still unchecked. A toast is
        /// removed at exactly 3 s of age.
        /// </summary>
        internal static void PruneToasts(float now)
        {
            for (int i = Toasts.Count - 1; i >= 0; i--)
                if (now - Toasts[i].StartedAt >= ToastSeconds) Toasts.RemoveAt(i);
        }

        internal static int ToastCount => Toasts.Count;
        /// <summary>
        /// Index counts from the oldest toast. Alpha is the product of the fade-in and fade-out
        /// ramps. For example, age 0.075 gives 0.5 × 1 = 0.5, age 1 gives 1, age 2.75 gives 1 × 0.5
        /// = 0.5, and age 3 gives 0.
        /// </summary>
        internal static bool TryGetToast(int index, float now, out string text, out float alpha)
        {
            text = null; alpha = 0f;
            if (index < 0 || index >= Toasts.Count) return false;
            ToastEntry e = Toasts[index];
            float age = now - e.StartedAt;
            text = e.Text;
            alpha = Mathf.Clamp01(age / ToastFadeIn) * Mathf.Clamp01((ToastSeconds - age) / ToastFadeOut);
            return true;
        }

        /// <summary>往"屏幕事件流"里推一行事件提示, 自动截断到最近 8 行。</summary>
        public static void PushFeed(string line)
        {
            // Past 8 lines the oldest are dropped from the front.
            EventFeed.Add(line);
            while (EventFeed.Count > 8) EventFeed.RemoveAt(0);
        }

        public static void ClearFeed() => EventFeed.Clear();

        /// <summary>
        /// Returns the live list, not a copy, so readers see later pushes and clears.
        /// </summary>
        public static IReadOnlyList<string> Feed => EventFeed;

        /// <summary>
        /// keepView true keeps the mode, the watched name and actor, and the saved free-camera
        /// poses, so EnsureWatchTarget can find the same player again later. It always drops the
        /// character reference, the watch lists, the highlight, the hidden renderers and the ghost.
        /// </summary>
        public static void ResetSession(bool keepView = false)
        {
            if (!keepView)
            {
                Mode = ViewMode.FreeCam;
                WatchedName = "";
                WatchedActor = -1;
                ReplayView.ClearSavedFreeCamPoses();
            }
            Watched = null;
            WatchList.Clear();
            WatchAlive.Clear();
            _watchIndex = -1;
            ReplayView.ClearInteractionHighlight();
            RestoreHiddenBackpackItems();
            // A full reset destroys the ghost through Photon. keepView destroys it with a local
            // GameObject.Destroy only.
            DestroyGhost(!keepView);   // 清会话时销毁鬼魂
        }

        /// <summary>
        /// Escape is checked first because HandlePauseInput does its own engine check. Hotkeys run
        /// before movement, so a view change made this frame already decides whether the free
        /// camera moves.
        /// </summary>
        private void Update()
        {
            HandlePauseInput();

            ReplayEngine engine = ReplayEngine.Instance;
            if (engine == null || !engine.Active) return;

            // 高亮描边是各角色各自的副作用状态, 视角一切换就清掉, 别让它孤零零挂在一个角色身上
            if (_lastSeenMode != Mode)
            {
                _lastSeenMode = Mode;
                ReplayView.ClearInteractionHighlight();
            }

            // Initialize returns without setting _initialized while there is no MainCamera, so it
            // is retried every frame until one exists.
            if (!_initialized) Initialize();

            HandleLook();
            HandleHotkeys(engine);

            if (Mode == ViewMode.FreeCam)
            {
                // The free camera does not fly while UI blocks input or the HUD is in adjust mode.
                if (!ReplayView.IsInputBlocked && !ReplayHud.IsAdjustModeActive) HandleMove();
            }
            else
            {
                // 第一人称/鬼魂跟随: 目标丢失就重选, 滚轮调第三人称距离
                if (Watched == null || Watched.gameObject == null) EnsureWatchTarget();
                // Zoom also waits while a text field is being edited, so scrolling there does not
                // move the camera.
                if (Mode == ViewMode.Ghost && !ReplayView.IsInputBlocked && !ReplayHud.IsAdjustModeActive && !RecordUI.IsEditingText)
                    HandleSpectateZoom();
            }
        }

        private void HandleSpectateZoom()               // 滚轮调第三人称跟随距离
        {
            // A positive (upward) scroll shortens the distance by 0.5 per unit. For example, 2.5
            // with a scroll of 1 becomes 2.0, and the result is clamped to 1.5–8.
            float scroll = Input.mouseScrollDelta.y;
            if (Mathf.Abs(scroll) <= 0.01f) return;

            _spectateZoom = Mathf.Clamp(_spectateZoom - scroll * 0.5f, 1.5f, 8f);
        }
        private void HandlePauseInput()
        {
            if (RecordUI.EscapeConsumedThisFrame) return;      // ESC 已被 RecordUI 消费(关了设置窗口), 本帧不再触发
            if (!EscapePressedThisFrame()) return;
            // An Escape made while a settings window, text field or the native pause menu is open
            // belongs to that UI and does not count.
            if (RecordUI.WindowOpen || RecordUI.IsEditingText || ReplayView.IsNativePauseOpen) return;

            ReplayEngine engine = ReplayEngine.Instance;
            if (engine == null || !engine.Active) return;

            float now = Time.unscaledTime;
            // Presses are measured in unscaled time. A first press at t=10 followed by one at
            // t=11.2 (gap 1.2 ≤ 1.5) exits. A second press at t=12 instead starts a new pair.
            if (now - _lastEscapeAt <= 1.5f)                 // 短时间内连按两次 = 退出回放
            {
                _lastEscapeAt = -999f;                        // 触发后清掉, 防三连按连锁触发
                Plugin.Log?.LogInfo("[ESC] 两次 ESC: 退出回放。");
                PushToast("退出回放…");
                ExitToTitle();
                return;
            }

            _lastEscapeAt = now;
            Plugin.Log?.LogInfo("[ESC] 第一次 ESC: 再按一次退出回放。");
            PushToast("再按一次 ESC 退出回放");
        }
        /// <summary>
        /// Four Escape sources are checked in order, and true is returned at the first that fires.
        /// Each check has its own try, so one that throws falls through to the next.
        /// </summary>
        internal static bool EscapePressedThisFrame()
        {
            try
            {
                if (Input.GetKeyDown(KeyCode.Escape)) return true;   // 老输入系统路径
            }
            catch { }

            try
            {
                InputAction pauseAction = CharacterInput.action_pause;   // 游戏暂停键的输入动作
                if (pauseAction != null && pauseAction.WasPressedThisFrame()) return true;
            }
            catch { }

            try
            {
                Keyboard keyboard = Keyboard.current;                    // 新输入系统: 直接读 Escape 按键
                if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame) return true;
            }
            catch { }

            try
            {
                GUIManager gui = GUIManager.instance;                    // 终极兜底: 游戏自己的 PauseMenuHandler 读的返回动作本帧也算一次
                if (gui != null && gui.pauseMenu != null)
                {
                    PauseMenuHandler pmh = gui.pauseMenu.GetComponent<PauseMenuHandler>();
                    if (pmh != null && pmh.backButton != null && pmh.backButton.action != null
                        && pmh.backButton.action.WasPressedThisFrame())
                        return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// A pending free-camera pose wins: it is applied to this controller and to the camera.
        /// Otherwise yaw and pitch are read from the camera's current rotation.
        /// </summary>
        private void Initialize()
        {
            MainCamera mainCamera = MainCamera.instance;
            if (mainCamera == null) return;

            if (ReplayView.TryConsumePendingFreeCamPose(out ReplayView.FreeCamPose pending))
            {
                ApplyPose(pending);
                ReplayView.ApplyCameraPose(pending);
                return;
            }

            Vector3 euler = mainCamera.transform.eulerAngles;
            _yaw = euler.y;
            _pitch = euler.x;
            _initialized = true;
        }

        public void ApplyPose(ReplayView.FreeCamPose pose)
        {
            Vector3 euler = pose.Rotation.eulerAngles;
            _yaw = euler.y;
            // DeltaAngle maps Unity's 0–360 Euler x into −180–180, for example 350 to −10, so the
            // ±89 clamp in HandleLook keeps the intended pitch.
            _pitch = Mathf.DeltaAngle(0f, euler.x);
            _initialized = true;
        }

        private void HandleLook()
        {
            // Blocking UI gets a free, visible cursor, and look input is ignored.
            if (ReplayView.IsInputBlocked || ReplayHud.IsAdjustModeActive)
            {
                ReleaseCursor();
                return;
            }

            if (MainCamera.instance == null) return;

            // 第一人称/鬼魂/自由视角都需要兜底锁定光标和隐藏光标
            if (Cursor.lockState != CursorLockMode.Locked || Cursor.visible)
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }

            float sensitivity = 2.2f;
            try
            {
                // The game's mouse sensitivity is clamped to 0.05–10 and scaled by 1.1, so a
                // setting of 2 gives 2.2. If the lookup fails, 2.2 is used.
                MouseSensitivitySetting setting = GameHandler.Instance.SettingsHandler.GetSetting<MouseSensitivitySetting>();
                if (setting != null)
                    sensitivity = Mathf.Clamp(setting.Value, 0.05f, 10f) * 1.1f;
            }
            catch { }

            _yaw += Input.GetAxis("Mouse X") * sensitivity;
            // Subtracted because a negative Euler x tilts a Unity camera upward, so moving the
            // mouse up looks up.
            _pitch -= Input.GetAxis("Mouse Y") * sensitivity;
            _pitch = Mathf.Clamp(_pitch, -89f, 89f);
        }

        private static void ReleaseCursor()
        {
            if (Cursor.lockState != CursorLockMode.None || !Cursor.visible)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
        }

        /// <summary>
        /// The rotation is rewritten from _yaw and _pitch every frame. The summed direction is
        /// normalized, so diagonal or combined keys move at the same speed as one key. FlyUp and
        /// MoveUp both add up, and holding both still gives unit speed after normalizing.
        /// </summary>
        private void HandleMove()            // 自由视角 WASD 飘动: 相机直接挪动位置, 不碰动作回放
        {
            MainCamera mainCamera = MainCamera.instance;
            if (mainCamera == null) return;

            Transform cameraTransform = mainCamera.transform;
            cameraTransform.rotation = Quaternion.Euler(_pitch, _yaw, 0f);

            float speed = RecordSettings.FreeCamBaseSpeed;
            if (IsKeyHeld(ReplayKeyAction.Sprint)) speed *= RecordSettings.FreeCamShiftMultiplier;

            Vector3 direction = Vector3.zero;
            if (IsKeyHeld(ReplayKeyAction.MoveForward)) direction += cameraTransform.forward;
            if (IsKeyHeld(ReplayKeyAction.MoveBack)) direction -= cameraTransform.forward;
            if (IsKeyHeld(ReplayKeyAction.MoveRight)) direction += cameraTransform.right;
            if (IsKeyHeld(ReplayKeyAction.MoveLeft)) direction -= cameraTransform.right;
            if (IsKeyHeld(ReplayKeyAction.FlyUp)) direction += Vector3.up;
            if (IsKeyHeld(ReplayKeyAction.FlyDown)) direction -= Vector3.up;
            if (IsKeyHeld(ReplayKeyAction.MoveUp)) direction += Vector3.up;
            if (IsKeyHeld(ReplayKeyAction.MoveDown)) direction -= Vector3.up;

            // Opposite keys cancel to near zero, and the threshold avoids normalizing that vector.
            if (direction.sqrMagnitude > 0.0001f)
            {
                // Speed is in units per real second, independent of replay speed.
                cameraTransform.position += direction.normalized * speed * Time.unscaledDeltaTime;
            }
        }

        private static bool IsKeyHeld(ReplayKeyAction action)
        {
            // A key bound to None counts as never pressed.
            KeyCode key = RecordSettings.GetReplayKey(action);
            return key != KeyCode.None && Input.GetKey(key);
        }

        private static bool IsKeyDown(ReplayKeyAction action)
        {
            KeyCode key = RecordSettings.GetReplayKey(action);
            return key != KeyCode.None && Input.GetKeyDown(key);
        }

        /// <summary>
        /// Nothing here runs while UI blocks input or a text field has focus.
        /// </summary>
        private void HandleHotkeys(ReplayEngine engine)        // 快捷键
        {
            if (ReplayView.IsInputBlocked) return;
            if (RecordUI.IsEditingText) return;              // 正在编辑文字时, 全局快捷键都让路给输入框

            if (IsKeyDown(ReplayKeyAction.TogglePlay)) { engine.TogglePlay(); }  // 播放/暂停

            bool sprinting = IsKeyHeld(ReplayKeyAction.Sprint);
            // Seek steps are stored in seconds and converted to milliseconds. Holding Sprint picks
            // the fast step.
            float normalSeekMilliseconds = RecordSettings.SeekStepSeconds * 1000f;
            float fastSeekMilliseconds = RecordSettings.SeekStepFastSeconds * 1000f;
            if (IsKeyDown(ReplayKeyAction.SeekForward))
            {
                float step = sprinting ? fastSeekMilliseconds : normalSeekMilliseconds;
                engine.SeekByKey(step);
            }
            if (IsKeyDown(ReplayKeyAction.SeekBackward))
            {
                float step = sprinting ? fastSeekMilliseconds : normalSeekMilliseconds;
                engine.SeekByKey(-step);
            }

            // Each press multiplies the speed by 1.5, capped at 16, so 1 becomes 1.5, then 2.25.
            // SpeedDown divides by 1.5 with a floor of 0.1.
            if (IsKeyDown(ReplayKeyAction.SpeedUp)) RecordSettings.SetReplaySpeed(Mathf.Min(16f, RecordSettings.ReplaySpeedValue * 1.5f));

            if (IsKeyDown(ReplayKeyAction.SpeedDown)) RecordSettings.SetReplaySpeed(Mathf.Max(0.1f, RecordSettings.ReplaySpeedValue / 1.5f));
            if (IsKeyDown(ReplayKeyAction.SpeedReset)) { RecordSettings.SetReplaySpeed(1f); PushToast("倍速已恢复 1.0x"); }

            // A reload is only offered while the engine reports a state mismatch hint.
            if (IsKeyDown(ReplayKeyAction.ReloadState) && !string.IsNullOrEmpty(engine.StateMismatchHint))
            {
                engine.ReloadForStateMismatch();
            }
            if (IsKeyDown(ReplayKeyAction.ToggleTrajectory)) RecordSettings.SetTrajectory(!RecordSettings.TrajectoryEnabled);
            if (IsKeyDown(ReplayKeyAction.ToggleHud)) RecordSettings.SetHudVisible(!RecordSettings.HudVisible);

            if (IsKeyDown(ReplayKeyAction.CycleView))                                // 视角: 原版 HUD 只在非自由视角显示(随 Mode 切换)
            {
                ViewMode oldMode = Mode;
                // Wraps back to FreeCam after Ghost.
                Mode = (ViewMode)(((int)Mode + 1) % 3);
                if (Mode == ViewMode.FreeCam && oldMode != ViewMode.FreeCam)
                {
                    // Entering the free camera snaps it to the watched character's eye position.
                    // Leaving the free camera saves its pose first, so it can be restored later.
                    SnapFreeCamToWatched();
                }
                else if (oldMode == ViewMode.FreeCam && Mode != ViewMode.FreeCam && ReplayView.TryCaptureFreeCamPose(out ReplayView.FreeCamPose savedPose))
                {
                    ReplayView.RememberFreeCamPose(savedPose);
                }
                ReplayView.ClearInteractionHighlight();
                // Entering a watched view with no live target calls SelectWatch(0).
                if (Mode != ViewMode.FreeCam && (Watched == null || Watched.gameObject == null)) SelectWatch(0);
                PushFeed("视角: " + ModeName() + (WatchedName.Length > 0 ? " → " + WatchedName : ""));
                Plugin.Log?.LogInfo("回放视角切换: " + ModeName() + " 目标=" + (WatchedName.Length > 0 ? WatchedName : "无") + " (原版 HUD=" + (Mode == ViewMode.FreeCam ? "关" : "开") + ")");
            }

            if (IsKeyDown(ReplayKeyAction.NextPlayer)) SelectWatch(1);
            if (IsKeyDown(ReplayKeyAction.PrevPlayer)) SelectWatch(-1);
            if (IsKeyDown(ReplayKeyAction.JumpStart)) engine.Seek(0f);
            // The marker key is read from its own setting rather than through the replay key map.
            if (RecordSettings.MarkerKeyValue != KeyCode.None && Input.GetKeyDown(RecordSettings.MarkerKeyValue))
                engine.AddReplayMarker("");
        }

        /// <summary>
        /// Keeps the current camera rotation and places the camera 0.35 back along its forward and
        /// 0.05 up from the watched eye. It then records that pose and syncs _yaw and _pitch to it.
        /// With no valid target it restores the saved free-camera pose, if there is one.
        /// </summary>
        private void SnapFreeCamToWatched()            // 切回自由视角时把相机眼位对齐到观察角色, 并记下这份位姿
        {
            try
            {
                Character c = Watched;
                MainCamera mc = MainCamera.instance;
                if (c != null && c.gameObject != null && mc != null && mc.transform != null)
                {
                    Vector3 eye = c.GetCameraPos(0f);
                    // A near-zero eye position is treated as missing, and 1.5 above the body
                    // centre is used instead.
                    if (eye.sqrMagnitude < 0.0001f) eye = c.Center + Vector3.up * 1.5f;

                    var rot = mc.transform.rotation;
                    Vector3 forward = rot * Vector3.forward;
                    Vector3 pos = eye - forward * 0.35f + Vector3.up * 0.05f;

                    var pose = new ReplayView.FreeCamPose
                    {
                        Position = pos,
                        Rotation = rot,
                        FieldOfView = mc.cam != null ? mc.cam.fieldOfView : 60f,
                        Valid = true,
                    };
                    ReplayView.ApplyCameraPose(pose);
                    ReplayView.RememberFreeCamPose(pose);
                    // 把 _yaw/_pitch 也对齐 (HandleMove 帧间会用它们接管 rotation)
                    ApplyPose(pose);
                    Plugin.Log?.LogInfo("[视角] 切回自由视角: 相机对齐 " + WatchedName + " 的眼位(后撤 0.35m)。");
                    return;
                }
                // watched 不合法 → 还是恢复到保存的自由视角位姿
                if (ReplayView.HasSavedFreeCamPose)
                {
                    ReplayView.RestoreFreeCamPose(ReplayView.SavedFreeCamPose);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[视角] 切回自由视角时对齐观察者失败: " + ex.Message);
            }
        }
        /// <summary>
        /// Steps run in order: mark the exit, clean up the engine, free the cursor, load the title
        /// scene. Each is guarded, so a failed cleanup still leaves the scene load to run.
        /// </summary>
        public static void ExitToTitle()               // 退出回放: ESC 按两次
        {
            // 先标记退出中
            try { ReplayLoader.RequestExit(); } catch { }
            try { ReplayEngine.CleanupAll(false); } catch (Exception ex) { Plugin.Log?.LogWarning("退出回放清理失败: " + ex.Message); }
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            try { SceneManager.LoadScene("Title"); }              // 回主菜单
            catch (Exception ex) { Plugin.Log?.LogWarning("返回主菜单失败: " + ex.Message); }
        }
        /// <summary>
        /// Positioning happens here, after Update has applied input.
        /// </summary>
        private void LateUpdate()
        {
            ReplayEngine engine = ReplayEngine.Instance;
            if (engine == null || !engine.Active) return;

            ApplyView();
        }

        private void ApplyView()
        {
            Character target = (Mode == ViewMode.FreeCam) ? null : Watched;
            // Destroyed Unity objects compare equal to null, so a rebuilt character is dropped
            // here and looked up again below.
            if (target != null && target.gameObject == null)
            {
                Watched = null; target = null;               // 角色已 Destroy(快速回放重建) → 清引用
            }
            if (Mode != ViewMode.FreeCam && target == null)
            {
                EnsureWatchTarget();
                target = Watched;
            }

            // The HUD is updated before the early return, so it turns off when there is no target.
            ApplyNativeHud(target);
            if (target == null)
            {
                DestroyGhost();
                return;
            }

            ApplyWatchCamera(target);
            if (Mode == ViewMode.Ghost)
            {
                EnsureGhost(target);
            }
            else
            {
                DestroyGhost();
            }
        }

        /// <summary>
        /// Hands the target to the game's spectate property every call (null in the free camera).
        /// The canvas is toggled only on a state change, and the label text is rewritten only when
        /// it differs.
        /// </summary>
        private void ApplyNativeHud(Character target)        // 原版 HUD: 镜头是别人时打开(体力/背包/异常都是实时读游戏), 自由视角关掉
        {
            try
            {
                SetSpecCharacter(target);
                GUIManager gui = GUIManager.instance;
                if (gui == null) return;

                bool wanted = target != null;
                if (_nativeHudOn != wanted)
                {
                    _nativeHudOn = wanted;
                    if (gui.hudCanvas != null) gui.hudCanvas.enabled = wanted;
                    Plugin.Log?.LogInfo(wanted
                        ? "回放视角: 打开原版 HUD, 观察目标=" + SpectatingLabel(target) + " (体力/额外体力/异常状态/石化/物品栏全部用游戏原版 UI, 数据实时)"
                        : "回放视角: 关闭原版 HUD(自由视角), 改用 mod 自绘 HUD");
                }

                // "正在观察" 横条: 角色名 · 玩家 N · userId
                if (gui.spectatingObject != null && gui.spectatingObject.activeSelf != wanted)
                    gui.spectatingObject.SetActive(wanted);
                if (wanted && gui.spectatingNameText != null)
                {
                    string label = SpectatingLabel(target);
                    if (gui.spectatingNameText.text != label)
                        gui.spectatingNameText.text = label;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("设置原版 HUD 观察目标失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Finds the avatar by character reference to get the actor and name. The roster row for
        /// that actor, read from parallel Actors, Names and UserIds lists with bounds checks,
        /// supplies the user id and, if needed, the name. The name then falls back to WatchedName
        /// and finally characterName. The result is the name alone when there is no actor,
        /// otherwise name and actor, with the user id added if known.
        /// </summary>
        private static string SpectatingLabel(Character target)
        {
            ReplayEngine engine = ReplayEngine.Instance;
            int actor = -1;
            string fallbackName = null;
            var avatars = engine != null ? engine.Avatars : null;
            if (avatars != null)
            {
                for (int i = 0; i < avatars.Count; i++)
                {
                    ReplayAvatar avatar = avatars[i];
                    if (avatar != null && avatar.Character == target)
                    {
                        actor = avatar.Actor;
                        fallbackName = avatar.PlayerName;
                        break;
                    }
                }
            }

            string userId = null;
            ReplayRoster roster = engine == null ? null : engine.Data?.Roster;
            if (roster != null && actor >= 0)
            {
                int rowIndex = roster.Actors.IndexOf(actor);
                if (rowIndex >= 0)
                {
                    if (string.IsNullOrEmpty(fallbackName) && rowIndex < roster.Names.Count)
                        fallbackName = roster.Names[rowIndex];
                    if (rowIndex < roster.UserIds.Count) userId = roster.UserIds[rowIndex];
                }
            }

            if (string.IsNullOrEmpty(fallbackName)) fallbackName = WatchedName;
            if (string.IsNullOrEmpty(fallbackName) && target != null) fallbackName = target.characterName;

            fallbackName = fallbackName ?? "";
            userId = userId ?? "";

            // 名字和 userId 一直不变就沿用缓存字符串返回, 不反复 string.Format
            if (actor == _spectateLabelActor && fallbackName == _spectateLabelName && userId == _spectateLabelUserId && _spectateLabel != null)
                return _spectateLabel;

            _spectateLabelActor = actor;
            _spectateLabelName = fallbackName;
            _spectateLabelUserId = userId;
            if (actor < 0)
            {
                _spectateLabel = fallbackName;
            }
            else if (userId.Length > 0)
            {
                _spectateLabel = string.Format("{0} · 玩家 {1} · {2}", fallbackName, actor, userId);
            }
            else
            {
                _spectateLabel = string.Format("{0} · 玩家 {1}", fallbackName, actor);
            }
            return _spectateLabel;
        }

        private static string _spectateLabelName;
        private static string _spectateLabelUserId;
        private static string _spectateLabel;
        /// <summary>
        /// Starts at int.MinValue, which no real actor value (−1 or more) matches, so the first
        /// call always builds the label.
        /// </summary>
        private static int _spectateLabelActor = int.MinValue;

        /// <summary>
        /// Tries the stored actor number first, then the stored player name. Both lookups skip
        /// avatars whose character is gone. If neither matches, SelectWatch decides.
        /// </summary>
        private static void EnsureWatchTarget()
        {
            ReplayEngine engine = ReplayEngine.Instance;
            if (engine == null || engine.Avatars == null || engine.Avatars.Count == 0) return;

            for (int i = 0; i < engine.Avatars.Count; i++)
            {
                ReplayAvatar avatar = engine.Avatars[i];
                if (avatar == null || avatar.Character == null || avatar.Character.gameObject == null) continue;
                if (WatchedActor >= 0 && avatar.Actor == WatchedActor)
                {
                    Watched = avatar.Character;
                    WatchedName = avatar.PlayerName;
                    return;
                }
            }

            if (!string.IsNullOrEmpty(WatchedName))
            {
                for (int i = 0; i < engine.Avatars.Count; i++)
                {
                    ReplayAvatar avatar = engine.Avatars[i];
                    if (avatar == null || avatar.Character == null || avatar.Character.gameObject == null) continue;
                    if (avatar.PlayerName == WatchedName)
                    {
                        Watched = avatar.Character;
                        WatchedActor = avatar.Actor;
                        return;
                    }
                }
            }

            // With _watchIndex already set, direction 0 keeps the same list position rather than
            // jumping to the first entry.
            SelectWatch(0);
        }

        /// <summary>
        /// Looked up once by reflection. If the property is not found, this is null and
        /// SetSpecCharacter does nothing.
        /// </summary>
        private static readonly PropertyInfo SpecCharacterProperty =
            typeof(MainCameraMovement).GetProperty("specCharacter", BindingFlags.Public | BindingFlags.Static);

        private static void SetSpecCharacter(Character target)        // 原版 HUD 的观察名条读 MainCameraMovement.specCharacter,
        {                                                              // 必须自己挂观察目标
            if (SpecCharacterProperty == null) return;
            try
            {
                // A reference comparison, so the setter runs only when the target actually
                // changes.
                if (SpecCharacterProperty.GetValue(null, null) == (object)target) return;   // 没变就不重复 set
                SpecCharacterProperty.SetValue(null, target, null);
            }
            catch { }
        }

        /// <summary>
        /// First person takes both position and facing from the character, and mouse yaw and pitch
        /// are not used. A near-zero eye keeps the previous camera position.
        /// </summary>
        private void ApplyWatchCamera(Character target)
        {
            MainCamera mainCamera = MainCamera.instance;
            if (mainCamera == null) return;

            Transform cameraTransform = mainCamera.transform;
            if (Mode == ViewMode.FirstPerson)
            {
                // 第一人称: 镜头位置 = Character.GetCameraPos
                Vector3 eye = target.GetCameraPos(0f);
                if (eye.sqrMagnitude > 0.0001f) cameraTransform.position = eye;

                Vector3 look = target.data.lookDirection;     // 朝角色视线方向
                if (look.sqrMagnitude > 0.0001f) cameraTransform.rotation = Quaternion.LookRotation(look, Vector3.up);
                else
                {
                    Vector3 toCenter = target.Center - cameraTransform.position;  // 兜底: 视线方向无效时退化到身体中心方向
                    if (toCenter.sqrMagnitude > 0.0001f) cameraTransform.rotation = Quaternion.LookRotation(toCenter, Vector3.up);
                }
            }
            else
            {
                // 鬼魂跟随: 第三人称, 按鼠标 yaw/pitch 绕目标, 距离由滚轮调整
                var rot = Quaternion.Euler(_pitch, _yaw, 0f);
                cameraTransform.rotation = rot;
                // The camera orbits the spectate point. For example, yaw 0, pitch 0 and zoom 2.5
                // put it 0.5 above and 2.5 behind along −z, looking along +z.
                cameraTransform.position = target.GetSpectatePosition() + rot * new Vector3(0f, 0.5f, -_spectateZoom);
            }
        }

        private void OnDestroy()
        {
            // The hidden-renderer list is static and outlives this component, so renderers are
            // handed back here.
            RestoreHiddenBackpackItems();
        }

        // === 鬼魂跟随 ===

        private static void EnsureGhost(Character target)        // 生成原版 PlayerGhost 并通过 RPCA_InitGhost 绑定到观察目标
        {
            // Retries each LateUpdate while the ghost fails to spawn. _ghostOwner is recorded
            // before the RPC, so binding is attempted once per target. The buffered RPC passes the
            // target's PhotonView in both arguments.
            try
            {
                PruneStrayGhosts(target);
                if (_ghost != null && _ghostOwner != target)
                {
                    Plugin.Log?.LogInfo("回放视角: 切换幽灵观察目标 " + (_ghostOwner != null ? _ghostOwner.characterName : "无") + " -> " + target.characterName + ", 重建幽灵。");
                    DestroyGhost();
                }

                if (_ghost == null)
                {
                    // Spawned through Photon from the "PlayerGhost" resource at the target's
                    // spectate position.
                    GameObject ghostObject = PhotonNetwork.Instantiate("PlayerGhost", target.GetSpectatePosition(), Quaternion.identity);
                    if (ghostObject != null)
                    {
                        _ghost = ghostObject.GetComponent<PlayerGhost>();
                        Plugin.Log?.LogInfo("回放视角: 已生成原版 PlayerGhost(鬼魂模式)。");
                    }
                }

                if (_ghost == null || _ghostOwner == target) return;
                _ghostOwner = target;
                PhotonView pv = _ghost.m_view;
                if (pv == null)
                {
                    pv = _ghost.GetComponent<PhotonView>();
                    _ghost.m_view = pv;
                }
                if (pv != null)
                {
                    pv.RPC("RPCA_InitGhost", RpcTarget.AllBuffered, target.photonView, target.photonView);
                    target.Ghost = null;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("鬼魂模式初始化失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs only in ghost view. It destroys, locally, every PlayerGhost other than _ghost,
        /// except one owned by the local character.
        /// </summary>
        private static void PruneStrayGhosts(Character keepFor)          // 鬼魂模式下销毁残留的非当前 _ghost 的 PlayerGhost(本地角色名下的除外), 让场上只留当前 ghost
        {
            try
            {
                if (Mode != ViewMode.Ghost) return;
                var allGhosts = UnityEngine.Object.FindObjectsOfType<PlayerGhost>();
                for (int i = 0; i < allGhosts.Length; i++)
                {
                    var g = allGhosts[i];
                    if (g == null || g == _ghost) continue;       // 跳过当前 ghost
                    bool ownedByLocal = false;
                    try { ownedByLocal = g.m_owner != null && Character.localCharacter != null && g.m_owner == Character.localCharacter; } catch { }
                    if (ownedByLocal) continue;                   // 本地角色名下的 ghost 不碰
                    Plugin.Log?.LogInfo("[回放视角] 清理残留幽灵: 不是当前观察目标的那一个。");
                    try { GameObject.Destroy(g.gameObject); } catch { }
                }
            }
            catch { }
        }

        private static void DestroyGhost(bool usePhoton = true)              // 默认用 PhotonNetwork.Destroy, 否则或失败时用 GameObject.Destroy
        {
            // The owner is cleared even when no ghost exists, so the next EnsureGhost binds again.
            _ghostOwner = null;
            if (_ghost == null) return;
            try
            {
                // If the Photon destroy throws, a plain GameObject.Destroy is tried.
                if (usePhoton) PhotonNetwork.Destroy(_ghost.gameObject);
                else GameObject.Destroy(_ghost.gameObject);
            }
            catch
            {
                try { GameObject.Destroy(_ghost.gameObject); } catch { }
            }
            _ghost = null;
        }

        /// <summary>
        /// Rebuilds the candidate lists and prefers living avatars, using the full list only when
        /// all are dead. Direction 0 picks index 0 only when none is set yet; otherwise it stays on
        /// the current index.
        /// </summary>
        private static void SelectWatch(int direction)              // 选角色: direction=0 第一个存活的, ±1 向前/后切换(跳过死人)
        {
            ReplayEngine engine = ReplayEngine.Instance;
            if (engine == null || engine.Avatars == null || engine.Avatars.Count == 0) return;

            WatchList.Clear();
            WatchAlive.Clear();
            for (int i = 0; i < engine.Avatars.Count; i++)
            {
                ReplayAvatar avatar = engine.Avatars[i];
                if (avatar == null || avatar.Character == null || avatar.Character.gameObject == null) continue;
                WatchList.Add(avatar);
                if (!avatar.Dead) WatchAlive.Add(avatar);
            }

            List<ReplayAvatar> list = WatchAlive.Count > 0 ? WatchAlive : WatchList;   // 全员都死了才退回死人槽
            if (list.Count == 0)
            {
                Plugin.Log?.LogWarning("回放视角: 没有可观察的角色(替身还没生成?)");
                return;
            }

            if (_watchIndex < 0) _watchIndex = 0;
            else _watchIndex = (_watchIndex + direction + list.Count * 4) % list.Count;

            ReplayAvatar chosen = list[_watchIndex % list.Count];
            Watched = chosen.Character;
            WatchedName = chosen.PlayerName;
            WatchedActor = chosen.Actor;
            PushFeed("观察 " + WatchedName + " (玩家 " + chosen.Actor + ")");
            Plugin.Log?.LogInfo("回放视角: 观察目标 → " + WatchedName + " (玩家 " + chosen.Actor + ", " + list.Count + " 个可选, 当前模式 " + ModeName() + ")");
        }

        /// <summary>
        /// Display name of the current mode, used in feed lines and log messages.
        /// </summary>
        public static string ModeName()
        {
            switch (Mode)
            {
                case ViewMode.FirstPerson: return "第一视角";
                case ViewMode.Ghost: return "鬼魂跟随";
                default: return "自由视角";
            }
        }
    }
}
