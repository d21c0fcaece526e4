/*
 * Builds and refreshes the replay timeline panel of the static RecordUI, plus the tab buttons that
 * sit above the scrollable content. BuildTimeline is the entry point. It clears the host and drops
 * every cached widget reference, and outside the Replay context it only hides the host. Otherwise
 * it stacks fixed rows: a clock, a snap badge, a slider with marker ticks and a snap line, confirm
 * and cancel seek buttons, a marker refresh row, and a horizontally scrolling jump strip with its
 * scrollbar. When the user moves the slider, the fraction becomes milliseconds, snaps to a nearby
 * marker and is stored as the pending seek, then the pending and playback views update.
 * ApplyScrollBounds reads the timeline host's active state, so it runs after that state changes.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PeakRecord
{
    public static partial class RecordUI
    {
        /// <summary>
        /// Turns host into a horizontal ScrollRect and returns the content rect that callers fill
        /// with buttons. A RectMask2D viewport, inset 2 units on every side, clips the content. The
        /// content's width comes from the ContentSizeFitter's preferred size of its horizontal
        /// layout, so the scroll range grows with the number of children added.
        /// </summary>
        private static UnityEngine.RectTransform BuildHorizontalJumpList(UnityEngine.RectTransform host)
        {
            GameObject mask = NewRect("Viewport", host);
            RectTransform maskRect = mask.GetComponent<RectTransform>();
            maskRect.anchorMin = Vector2.zero;
            maskRect.anchorMax = Vector2.one;
            maskRect.offsetMin = new Vector2(2f, 2f);
            maskRect.offsetMax = new Vector2(-2f, -2f);
            mask.AddComponent<RectMask2D>();

            GameObject content = NewRect("Content", mask.transform);
            RectTransform contentRect = content.GetComponent<RectTransform>();
            contentRect.anchorMin = new Vector2(0f, 0f);
            contentRect.anchorMax = new Vector2(0f, 1f);
            // A left-edge anchor with pivot x 0 makes width growth extend to the right, so scroll
            // position 0 shows the first child.
            contentRect.pivot = new Vector2(0f, 0.5f);
            contentRect.offsetMin = Vector2.zero;
            contentRect.offsetMax = Vector2.zero;
            // The content starts zero wide; the size fitter sets its width once layout runs.
            contentRect.sizeDelta = Vector2.zero;
            HorizontalLayoutGroup layout = content.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = 4f;
            layout.padding = new RectOffset(2, 2, 1, 1);
            layout.childAlignment = TextAnchor.MiddleLeft;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            // Heights are forced to fill the row minus the 1-unit top and bottom padding, while
            // widths stay at each child's preferred size because width expansion is off.
            layout.childForceExpandHeight = true;
            ContentSizeFitter fit = content.AddComponent<ContentSizeFitter>();
            fit.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fit.verticalFit = ContentSizeFitter.FitMode.Unconstrained;

            ScrollRect scroll = host.gameObject.AddComponent<ScrollRect>();
            scroll.content = contentRect;
            scroll.viewport = maskRect;
            scroll.horizontal = true;
            scroll.vertical = false;
            // Clamped keeps the content from being dragged past its ends; when the content is
            // narrower than the viewport there is nothing to scroll.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 30f;
            scroll.inertia = true;
            return contentRect;
        }

        /// <summary>
        /// Builds an unlinked horizontal scrollbar: an 8-unit-tall track centred vertically in
        /// parent, with anchors at y 0.5 and offsets of -4 and +4. The handle fills a sliding area
        /// inset 2 by 1 units, and the Scrollbar component resizes and moves it from its value and
        /// size. The caller must assign the result to a ScrollRect for it to do anything.
        /// </summary>
        private static Scrollbar BuildHorizontalScrollbar(UnityEngine.RectTransform parent)
        {
            GameObject bar = NewRect("Scrollbar", parent);
            RectTransform rect = bar.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0f, 0.5f);
            rect.anchorMax = new Vector2(1f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = new Vector2(2f, -4f);
            rect.offsetMax = new Vector2(-2f, 4f);
            Image trackImg = bar.AddComponent<Image>();
            trackImg.color = new Color(0.12f, 0.13f, 0.16f, 0.95f);
            trackImg.raycastTarget = true;

            GameObject area = NewRect("Sliding Area", bar.transform);
            RectTransform areaRect = area.GetComponent<RectTransform>();
            areaRect.anchorMin = Vector2.zero;
            areaRect.anchorMax = Vector2.one;
            areaRect.offsetMin = new Vector2(2f, 1f);
            areaRect.offsetMax = new Vector2(-2f, -1f);

            GameObject handle = NewRect("Handle", area.transform);
            RectTransform handleRect = handle.GetComponent<RectTransform>();
            handleRect.anchorMin = Vector2.zero;
            handleRect.anchorMax = Vector2.one;
            handleRect.offsetMin = Vector2.zero;
            handleRect.offsetMax = Vector2.zero;
            Image handleImg = handle.AddComponent<Image>();
            handleImg.color = new Color(0.42f, 0.55f, 0.72f, 0.95f);
            handleImg.raycastTarget = true;

            Scrollbar scrollbar = bar.AddComponent<Scrollbar>();
            scrollbar.handleRect = handleRect;
            scrollbar.targetGraphic = handleImg;
            scrollbar.direction = Scrollbar.Direction.LeftToRight;
            // With navigation off, keyboard or gamepad focus never moves onto the bar.
            scrollbar.navigation = new Navigation { mode = Navigation.Mode.None };
            return scrollbar;
        }

        /// <summary>
        /// Ignores tabs that TabAllowed rejects for the current context. It resets the page to 0
        /// because the old tab's page index does not apply to the new one. It then rebuilds the
        /// whole window so the tab highlight and the content both follow the new tab.
        /// </summary>
        private static void SwitchTab(Tab tab)
        {
            if (!TabAllowed(tab, _context))
            {
                return;
            }
            _tab = tab;
            _page = 0;
            RebuildWindow();
        }

        /// <summary>
        /// Recreates the tab buttons from _context: Recording gets one tab, Replay gets five, and
        /// any other context gets three. Buttons appear in call order. Because the colour depends
        /// on _tab, this must run after _tab is set to highlight the right one.
        /// </summary>
        private static void BuildTabs()
        {
            if (_tabsHost == null)
            {
                return;
            }
            ClearChildren(_tabsHost.transform);
            switch (_context)
            {
                case Context.Recording:
                    AddTabButton(Tab.Record, "录制");
                    break;
                case Context.Replay:
                    AddTabButton(Tab.ReplayInfo, "文件信息");
                    AddTabButton(Tab.ReplayVoice, "语音");
                    AddTabButton(Tab.ReplayKeys, "按键控制");
                    AddTabButton(Tab.ReplayPlayback, "播放设置");
                    AddTabButton(Tab.Settings, "设置");
                    break;
                default:
                    AddTabButton(Tab.Files, "文件");
                    AddTabButton(Tab.ReplayKeys, "按键控制");
                    AddTabButton(Tab.Settings, "设置");
                    break;
            }
            // Forces layout now so the new buttons have positions this frame. Any exception from
            // the rebuild is swallowed.
            try
            {
                UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(_tabsHost.GetComponent<RectTransform>());
            }
            catch
            {
            }
        }

        /// <summary>
        /// The selected tab gets the blue colour and the others get grey. The lambda captures this
        /// call's tab argument, so each button switches to its own tab.
        /// </summary>
        private static void AddTabButton(Tab tab, string label)
        {
            if (_tabsHost == null)
            {
                return;
            }
            Color color = _tab == tab ? new Color(0.24f, 0.38f, 0.52f, 1f) : new Color(0.18f, 0.18f, 0.20f, 1f);
            MakeButton(_tabsHost.transform, label, color, () => SwitchTab(tab), false);
        }

        /// <summary>
        /// Pushes the scroll host's top edge down so content starts below the fixed header.
        /// Example: with no visible replay timeline, offsetMax.y is -122; with one, it is -(122 +
        /// TimelineHeight). The check reads activeSelf, so the result is only correct after the
        /// timeline host's SetActive call.
        /// </summary>
        private static void ApplyScrollBounds()
        {
            if (_scrollHostRect == null)
            {
                return;
            }
            bool replayTimeline = _context == Context.Replay && _timelineHost != null && _timelineHost.activeSelf;
            float top = 122f + (replayTimeline ? TimelineHeight : 0f);
            _scrollHostRect.offsetMax = new Vector2(0f, -top);
        }

        private static void BuildTimeline()
        {
            if (_timelineHost == null)
            {
                return;
            }
            ClearChildren(_timelineHost.transform);
            // 重建面板 → 选中区所有句柄都已销毁，丢弃引用避免残留指针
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
            // Pending and drag state is reset along with the references. -1 is also what the
            // slider listener writes on every user change to clear a pending jump.
            _timelineSnapNote = "";
            _timelineJumpBuiltAtMs = 0f;
            _pendingJumpMs = -1f;
            _timelineUpdating = false;
            _timelineDragging = false;
            _timelineMarkerCount = 0;
            _timelineMarkerTimer = 0f;
            // Outside Replay, the host is hidden and the bounds are re-applied, so the content
            // area takes back the timeline's space.
            if (_context != Context.Replay)
            {
                _timelineHost.SetActive(false);
                ApplyScrollBounds();
                return;
            }
            _timelineHost.SetActive(true);
            RectTransform host = _timelineHost.GetComponent<RectTransform>();

            // Rows are placed by distance from the host's top plus height: clock 8–32, snap 34–58,
            // slider 62–102, seek 106–152, actions 156–194, jump strip 198–246, scrollbar 248–258.
            RectTransform timeRow = AddTopRow(host, "TimelineTime", 8f, 24f);
            _timelineTimeText = AddText(timeRow.gameObject, "00:00 / 00:00", 19f, TextAnchor.MiddleLeft);
            SetStretch(_timelineTimeText.rectTransform, 2f, 0f, 420f, 0f);
            _timelineTimeText.color = new Color(0.95f, 0.93f, 0.75f, 1f);
            _timelineTimeText.enableWordWrapping = false;
            // The clock overflows instead of truncating, while the state text on the same row is
            // cut with an ellipsis when space runs out.
            _timelineTimeText.overflowMode = TextOverflowModes.Overflow;
            _timelineStateText = AddText(timeRow.gameObject, "", 18f, TextAnchor.MiddleRight);
            SetStretch(_timelineStateText.rectTransform, 420f, 0f, 2f, 0f);
            _timelineStateText.color = new Color(0.70f, 0.85f, 0.70f, 1f);
            _timelineStateText.enableWordWrapping = false;
            _timelineStateText.overflowMode = TextOverflowModes.Ellipsis;

            // 第二行保留给吸附反馈。
            RectTransform snapRow = AddTopRow(host, "TimelineSnapRow", 34f, 24f);
            BuildTimelineSnapBadge(snapRow);

            RectTransform sliderRow = AddTopRow(host, "TimelineSliderRow", 62f, 40f);
            _timelineSlider = BuildTimelineSlider(sliderRow);

            RectTransform seekRow = AddTopRow(host, "TimelineSeek", 106f, 46f);
            _timelineHintText = AddText(seekRow.gameObject, "", 17f, TextAnchor.MiddleLeft);
            SetStretch(_timelineHintText.rectTransform, 2f, 0f, 366f, 0f);
            _timelineHintText.enableWordWrapping = true;
            _timelineHintText.overflowMode = TextOverflowModes.Ellipsis;
            _timelineHintText.color = new Color(0.75f, 0.78f, 0.85f, 1f);
            // Both buttons are pinned to the row's right edge. Cancel is 90 wide at offset 0, and
            // confirm is 250 wide with its right edge at -98, leaving an 8-unit gap. Together they
            // span 98–348 units from the right.
            Button confirm = MakeButton(seekRow, Loc.T("Confirm Jump"), new Color(0.18f, 0.34f, 0.24f, 1f), ConfirmTimelineSeek, false);
            _timelineConfirmButton = confirm.gameObject;
            RectTransform confirmRect = confirm.GetComponent<RectTransform>();
            confirmRect.anchorMin = new Vector2(1f, 0.5f);
            confirmRect.anchorMax = new Vector2(1f, 0.5f);
            confirmRect.pivot = new Vector2(1f, 0.5f);
            confirmRect.sizeDelta = new Vector2(250f, 38f);
            confirmRect.anchoredPosition = new Vector2(-98f, 0f);
            _timelineConfirmLabel = confirm.GetComponentInChildren<TMP_Text>();
            StyleTimelineButtonLabel(confirm, 18f);
            Button cancel = MakeButton(seekRow, Loc.T("Cancel"), new Color(0.32f, 0.18f, 0.18f, 1f), CancelTimelineSeek, false);
            _timelineCancelButton = cancel.gameObject;
            RectTransform cancelRect = cancel.GetComponent<RectTransform>();
            cancelRect.anchorMin = new Vector2(1f, 0.5f);
            cancelRect.anchorMax = new Vector2(1f, 0.5f);
            cancelRect.pivot = new Vector2(1f, 0.5f);
            cancelRect.sizeDelta = new Vector2(90f, 38f);
            cancelRect.anchoredPosition = Vector2.zero;
            StyleTimelineButtonLabel(cancel, 18f);

            RectTransform markerRow = AddTopRow(host, "TimelineActions", 156f, 38f);
            // The refresh button is pinned to the left edge at 130 units wide and takes the full
            // row height. Its handler reloads the markers and then reports status.
            RectTransform refreshRect = MakeButton(markerRow, Loc.T("Refresh Markers"), DefaultButtonColor, () =>
            {
                RefreshTimelineMarkers();
                SetStatus("时间轴标记已刷新。");
            }, false).GetComponent<RectTransform>();
            refreshRect.anchorMin = new Vector2(0f, 0f);
            refreshRect.anchorMax = new Vector2(0f, 1f);
            refreshRect.pivot = new Vector2(0f, 0.5f);
            refreshRect.sizeDelta = new Vector2(130f, 0f);
            refreshRect.anchoredPosition = Vector2.zero;
            _timelineMarkerText = AddText(markerRow.gameObject, "", 16f, TextAnchor.MiddleRight);
            SetStretch(_timelineMarkerText.rectTransform, 142f, 0f, 2f, 0f);
            _timelineMarkerText.color = new Color(0.72f, 0.80f, 0.90f, 1f);
            _timelineMarkerText.enableWordWrapping = false;
            _timelineMarkerText.overflowMode = TextOverflowModes.Ellipsis;

            RectTransform jumpRow = AddTopRow(host, "TimelineJump", 198f, 48f);
            // 单行横向滚动：左右拖/滚轮翻标记按钮，点到才跳，避免误跳转。
            _timelineJumpRowA = BuildHorizontalJumpList(jumpRow);
            _timelineJumpRowB = null;
            RectTransform scrollbarRow = AddTopRow(host, "TimelineJumpBar", 248f, 10f);
            Scrollbar hScroll = BuildHorizontalScrollbar(scrollbarRow);
            // The ScrollRect was added to jumpRow by BuildHorizontalJumpList, so this lookup finds
            // it. If it were null, the scrollbar would stay unlinked and the wheel component would
            // get null.
            ScrollRect listScroll = jumpRow.GetComponent<ScrollRect>();
            if (listScroll != null)
            {
                listScroll.horizontalScrollbar = hScroll;
                // Permanent visibility keeps the bar shown even when every jump button fits
                // without scrolling.
                listScroll.horizontalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
            }
            HorizontalScrollWheel wheel = jumpRow.gameObject.AddComponent<HorizontalScrollWheel>();
            wheel.scroll = listScroll;
            wheel.area = jumpRow;

            // Markers are refreshed before the pending-seek and playback updates. Scroll bounds
            // are applied last, once the host is active, so the offset includes TimelineHeight.
            RefreshTimelineMarkers();
            UpdateTimelinePendingUi();
            UpdateTimelinePlayback();
            ApplyScrollBounds();
        }

        /// <summary>
        /// Builds a 620 by 24 badge right-aligned 2 units from the row's right edge, then hides it.
        /// Its background ignores raycasts, so it never blocks clicks underneath. The badge and its
        /// text are kept in fields so other code can show it and change its text.
        /// </summary>
        private static void BuildTimelineSnapBadge(RectTransform row)
        {
            GameObject badge = NewRect("SnapBadge", row);
            RectTransform rect = badge.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(1f, 0.5f);
            rect.anchorMax = new Vector2(1f, 0.5f);
            rect.pivot = new Vector2(1f, 0.5f);
            rect.sizeDelta = new Vector2(620f, 24f);
            rect.anchoredPosition = new Vector2(-2f, 0f);
            Image bg = AddImage(badge, new Color(0.42f, 0.24f, 0.06f, 0.96f));
            bg.raycastTarget = false;
            _timelineSnapBadgeText = AddText(badge, "", 17f, TextAnchor.MiddleCenter);
            SetStretch(_timelineSnapBadgeText.rectTransform, 10f, 2f, 10f, 2f);
            _timelineSnapBadgeText.color = TimelineSnapColor;
            _timelineSnapBadgeText.enableWordWrapping = false;
            _timelineSnapBadgeText.overflowMode = TextOverflowModes.Overflow;
            _timelineSnapBadge = badge;
            badge.SetActive(false);
        }

        /// <summary>
        /// Restyles a button's TMP label to auto-size between max(11, size − 6) and size. Examples:
        /// size 18 gives 12–18, and size 14 gives 11–14. Wrapping is off and overflow becomes an
        /// ellipsis. A missing button or label is a silent no-op. Exceptions are logged as
        /// warnings, so a styling failure does not abort the timeline build.
        /// </summary>
        private static void StyleTimelineButtonLabel(Button button, float size)
        {
            if (button == null)
            {
                return;
            }
            try
            {
                TMP_Text label = button.GetComponentInChildren<TMP_Text>();
                if (label == null)
                {
                    return;
                }
                EnsureFont();
                label.fontSize = size;
                label.enableAutoSizing = true;
                label.fontSizeMin = Mathf.Max(11f, size - 6f);
                label.fontSizeMax = size;
                label.enableWordWrapping = false;
                label.overflowMode = TextOverflowModes.Ellipsis;
                label.color = new Color(1f, 0.97f, 0.86f, 1f);
                SetStretch(label.rectTransform, 6f, 2f, 6f, 2f);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("设置时间轴按钮文字失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Creates a row stretched across the parent with a Pad inset on both sides and pinned to
        /// the top. Example: top 62 and height 40 give offsetMin.y −102 and offsetMax.y −62, so the
        /// row covers 62 to 102 units below the parent's top edge.
        /// </summary>
        private static RectTransform AddTopRow(RectTransform parent, string name, float top, float height)
        {
            GameObject row = NewRect(name, parent);
            RectTransform rect = row.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.offsetMin = new Vector2(Pad, -top - height);
            rect.offsetMax = new Vector2(-Pad, -top);
            return rect;
        }

        /// <summary>
        /// Builds the seek slider. Children are layered in creation order, so later siblings draw
        /// on top. A transparent full-size HitArea catches presses anywhere in the row and passes
        /// them up to the Slider on the host. The fill area, handle slide area, marks root and snap
        /// overlay all use the same 8-unit side inset, so a marker at fraction x lines up with
        /// slider value x. Each mark carries its own Button, so presses on a mark go to that button
        /// instead of moving the slider.
        /// </summary>
        private static Slider BuildTimelineSlider(UnityEngine.RectTransform parent)
        {
            GameObject host = NewRect("TimelineSlider", parent);
            RectTransform hostRect = host.GetComponent<RectTransform>();
            hostRect.anchorMin = Vector2.zero;
            hostRect.anchorMax = Vector2.one;
            hostRect.offsetMin = Vector2.zero;
            hostRect.offsetMax = Vector2.zero;

            GameObject hit = NewRect("HitArea", host.transform);
            RectTransform hitRect = hit.GetComponent<RectTransform>();
            hitRect.anchorMin = Vector2.zero;
            hitRect.anchorMax = Vector2.one;
            hitRect.offsetMin = Vector2.zero;
            hitRect.offsetMax = Vector2.zero;
            Image hitImg = AddImage(hit, new Color(0f, 0f, 0f, 0f));
            hitImg.raycastTarget = true;

            GameObject bgGo = NewRect("Background", host.transform);
            RectTransform bgRect = bgGo.GetComponent<RectTransform>();
            bgRect.anchorMin = new Vector2(0f, 0.5f);
            bgRect.anchorMax = new Vector2(1f, 0.5f);
            bgRect.pivot = new Vector2(0.5f, 0.5f);
            bgRect.sizeDelta = new Vector2(0f, 10f);
            bgRect.anchoredPosition = Vector2.zero;
            Image bg = AddImage(bgGo, new Color(0.22f, 0.22f, 0.26f, 1f));
            bg.raycastTarget = false;

            GameObject fillArea = NewRect("Fill Area", host.transform);
            RectTransform fillAreaRect = fillArea.GetComponent<RectTransform>();
            fillAreaRect.anchorMin = new Vector2(0f, 0.5f);
            fillAreaRect.anchorMax = new Vector2(1f, 0.5f);
            fillAreaRect.pivot = new Vector2(0.5f, 0.5f);
            fillAreaRect.offsetMin = new Vector2(8f, -5f);
            fillAreaRect.offsetMax = new Vector2(-8f, 5f);
            GameObject fill = NewRect("Fill", fillArea.transform);
            RectTransform fillRect = fill.GetComponent<RectTransform>();
            fillRect.anchorMin = Vector2.zero;
            fillRect.anchorMax = new Vector2(0f, 1f);
            fillRect.offsetMin = Vector2.zero;
            fillRect.offsetMax = Vector2.zero;
            Image fillImg = AddImage(fill, new Color(0.25f, 0.48f, 0.66f, 1f));
            fillImg.raycastTarget = false;
            _timelineFillImage = fillImg;

            GameObject handleArea = NewRect("Handle Slide Area", host.transform);
            RectTransform handleAreaRect = handleArea.GetComponent<RectTransform>();
            handleAreaRect.anchorMin = Vector2.zero;
            handleAreaRect.anchorMax = Vector2.one;
            handleAreaRect.offsetMin = new Vector2(8f, 0f);
            handleAreaRect.offsetMax = new Vector2(-8f, 0f);
            GameObject handle = NewRect("Handle", handleArea.transform);
            RectTransform handleRect = handle.GetComponent<RectTransform>();
            // The handle spans 15% to 85% of the slide area's height and is 24 units wide. The
            // Slider sets its horizontal anchors from the value.
            handleRect.anchorMin = new Vector2(0.5f, 0.15f);
            handleRect.anchorMax = new Vector2(0.5f, 0.85f);
            handleRect.pivot = new Vector2(0.5f, 0.5f);
            handleRect.anchoredPosition = Vector2.zero;
            handleRect.sizeDelta = new Vector2(24f, 0f);
            Image handleImg = AddImage(handle, new Color(0.85f, 0.9f, 1f, 1f));
            handleImg.raycastTarget = true;
            _timelineHandleImage = handleImg;

            Slider slider = host.AddComponent<Slider>();
            slider.direction = Slider.Direction.LeftToRight;
            // With no transition, slider states never tint the handle. Its colour is left to
            // whatever code uses _timelineHandleImage.
            slider.transition = Selectable.Transition.None;
            slider.navigation = new Navigation { mode = Navigation.Mode.None };
            slider.fillRect = fillRect;
            slider.handleRect = handleRect;
            slider.targetGraphic = handleImg;
            // The value is a 0–1 fraction of the replay duration, not milliseconds.
            slider.minValue = 0f;
            slider.maxValue = 1f;
            slider.wholeNumbers = false;
            slider.value = 0f;

            RectTransform marksRoot = NewRect("Marks", host.transform).GetComponent<RectTransform>();
            marksRoot.anchorMin = Vector2.zero;
            marksRoot.anchorMax = Vector2.one;
            marksRoot.offsetMin = new Vector2(8f, 0f);
            marksRoot.offsetMax = new Vector2(-8f, 0f);
            _timelineMarksRoot = marksRoot;

            GameObject snapOverlay = NewRect("SnapOverlay", host.transform);
            RectTransform snapOverlayRect = snapOverlay.GetComponent<RectTransform>();
            snapOverlayRect.anchorMin = Vector2.zero;
            snapOverlayRect.anchorMax = Vector2.one;
            snapOverlayRect.offsetMin = new Vector2(8f, 0f);
            snapOverlayRect.offsetMax = new Vector2(-8f, 0f);
            GameObject snapLine = NewRect("SnapLine", snapOverlay.transform);
            RectTransform snapLineRect = snapLine.GetComponent<RectTransform>();
            snapLineRect.anchorMin = new Vector2(0f, 0.08f);
            snapLineRect.anchorMax = new Vector2(0f, 0.92f);
            snapLineRect.pivot = new Vector2(0.5f, 0.5f);
            snapLineRect.sizeDelta = new Vector2(4f, 0f);
            snapLineRect.anchoredPosition = Vector2.zero;
            Image snapLineImg = AddImage(snapLine, TimelineSnapColor);
            snapLineImg.raycastTarget = false;
            _timelineSnapLineRect = snapLineRect;
            snapLine.SetActive(false);

            slider.onValueChanged.AddListener(value =>
            {
                // Changes made while _timelineUpdating is true are ignored. Code that sets the
                // value under that flag therefore creates no pending seek.
                if (_timelineUpdating)
                {
                    return;
                }
                ReplayEngine engine = ReplayEngine.Instance;
                if (engine == null || !engine.Active)
                {
                    return;
                }
                _pendingJumpMs = -1f;
                // Records whether the left button is down at the moment of the change, so the
                // change that comes with releasing the mouse reads as not dragging.
                _timelineDragging = Input.GetMouseButton(0);
                string snapNote;
                // Example: value 0.25 with a 120000 ms duration gives 30000 ms before snapping.
                // Max(1, …) keeps a zero duration from mapping every position to 0.
                _pendingSeekMs = SnapTimelineTarget(Mathf.Clamp01(value) * Mathf.Max(1, engine.DurationMs), out snapNote);
                _timelineSnapNote = snapNote;
                UpdateTimelinePendingUi();
                UpdateTimelinePlayback();
            });
            return slider;
        }

        /// <summary>
        /// Snaps rawMs to the nearest marker within a threshold of 0.8% of the duration, clamped to
        /// 800–5000 ms. Examples: a 60 s replay gives 480, raised to 800; 300 s gives 2400; 1000 s
        /// gives 8000, capped at 5000. The strict &lt; comparison means that on equal distances the
        /// earlier marker in the list wins. With no active engine or no marker in range, rawMs
        /// comes back unchanged with an empty note.
        /// </summary>
        private static float SnapTimelineTarget(float rawMs, out string snapNote)
        {
            snapNote = "";
            ReplayEngine engine = ReplayEngine.Instance;
            if (engine == null || !engine.Active)
            {
                return rawMs;
            }
            float duration = Mathf.Max(1f, engine.DurationMs);
            float thresholdMs = Mathf.Min(5000f, Mathf.Max(800f, duration * 0.008f));
            List<ReplayEngine.TimelineMarkerInfo> markers = GetTimelineMarkersSafe();
            float best = float.MaxValue;
            ReplayEngine.TimelineMarkerInfo target = default;
            bool found = false;
            for (int i = 0; i < markers.Count; i++)
            {
                float d = Mathf.Abs(markers[i].TimeMs - rawMs);
                if (d <= thresholdMs && d < best)
                {
                    best = d;
                    target = markers[i];
                    found = true;
                }
            }
            if (!found)
            {
                return rawMs;
            }
            snapNote = "吸附 → " + FormatClock(target.TimeMs) + " " + (string.IsNullOrEmpty(target.Label) ? (target.IsCampfire ? "篝火点燃" : "标记") : target.Label);
            // Snapped results are clamped to 0..duration, so a marker time past the end still
            // yields a valid seek target.
            return Mathf.Clamp(target.TimeMs, 0f, duration);
        }

        /// <summary>
        /// Rebuilds the tick marks on the slider from one marker fetch and passes the same list to
        /// the jump buttons. Tick position is TimeMs / duration clamped to 0..1; for example, 45000
        /// over 180000 sits at 0.25. Without an active engine the duration is 1, so any positive
        /// time lands at the right end. Campfire marks are orange and 7 wide, and the others are
        /// cyan and 5 wide.
        /// </summary>
        private static void RefreshTimelineMarkers()
        {
            List<ReplayEngine.TimelineMarkerInfo> markers = GetTimelineMarkersSafe();
            _timelineMarkerCount = markers.Count;
            if (_timelineMarksRoot != null)
            {
                ClearChildren(_timelineMarksRoot);
            }
            ReplayEngine engine = ReplayEngine.Instance;
            float duration = engine != null && engine.Active ? Mathf.Max(1f, engine.DurationMs) : 1f;
            if (_timelineMarksRoot != null)
            {
                const int maxMarks = 200;
                int count = 0;
                // Both counters advance together, so the loop stops after 200 ticks even when more
                // markers exist. The label below still reports the full count.
                for (int i = 0; i < markers.Count && count < maxMarks; count++, i++)
                {
                    ReplayEngine.TimelineMarkerInfo info = markers[i];
                    float x = Mathf.Clamp01(info.TimeMs / duration);
                    GameObject go = NewRect("Mark", _timelineMarksRoot);
                    RectTransform rect = go.GetComponent<RectTransform>();
                    rect.anchorMin = new Vector2(x, 0.5f);
                    rect.anchorMax = new Vector2(x, 0.5f);
                    rect.pivot = new Vector2(0.5f, 0.5f);
                    rect.sizeDelta = new Vector2(info.IsCampfire ? 7f : 5f, 20f);
                    rect.anchoredPosition = Vector2.zero;
                    Image img = AddImage(go, info.IsCampfire ? new Color(1f, 0.55f, 0.16f, 1f) : new Color(0.35f, 0.90f, 1f, 1f));
                    img.raycastTarget = true;
                    Button button = go.AddComponent<Button>();
                    button.targetGraphic = img;
                    button.navigation = new Navigation { mode = Navigation.Mode.None };
                    // 点击标记 = 选中该时间点。
                    float target = info.TimeMs;
                    button.onClick.AddListener(() => SelectTimelineTarget(target));
                }
            }
            if (_timelineMarkerText != null)
            {
                _timelineMarkerText.text = markers.Count == 0 ? "时间轴标记: 无（按 " + MarkerKeyLabel() + " 打标记）" : "时间轴标记: " + markers.Count + " 个（按 " + MarkerKeyLabel() + " 打标记）";
            }
            RefreshTimelineJumpButtons(markers);
        }
    }
}
