/*
 * Builds the menu's uGUI in code. Primitive helpers create rects, text, images, buttons and
 * sliders, and the row helpers combine them into labelled settings rows. Info rows add delegates
 * to _rowBuilders, which create the row when run and attach it under _content. The other rows go
 * through Row. Each settings row keeps its current value in closure locals, so its buttons update
 * the visuals in place and report through a callback without a rebuild. A modal text editor is
 * opened by BeginEdit, fed each frame by HandleEditInput, and closed by ApplyEdit or CancelEdit.
 * Only a successful apply rebuilds the window. The static fields keep window state across
 * rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PeakRecord
{
    /// <summary>
    /// 菜单的搭建工具：窗口状态字段、控件、设置行与文本编辑框。
    /// </summary>
    public static partial class RecordUI
    {
        /// <summary>
        /// Set by HandleEditInput to the frame in which the editor consumed Escape. -1 means no
        /// frame has been recorded.
        /// </summary>
        static int _escapeConsumedFrame = -1;
        static Context _context;
        static Tab _tab;
        static Tab _savedTab;
        static float _savedScrollTop = 1f;
        // -1 表示没有待确认的跳转
        static float _pendingSeekMs = -1f;
        static float _pendingJumpMs = -1f;
        static string _timelineSnapNote = "";
        static bool _resetScrollOnNextBuild;
        static string _status = "";
        /// <summary>
        /// Deferred row constructors. Each delegate creates its row only when invoked, so rows are
        /// described first and built later, in insertion order.
        /// </summary>
        static readonly List<Action> _rowBuilders = new List<Action>();
        static string _selectedPath = "";
        static bool _showUnfinished;
        static string _pendingDelete = "";
        static CursorLockMode _previousCursor;
        static string _fontSourceName = "";
        /// <summary>
        /// The text buffer being edited. HandleEditInput appends to and trims it, and CancelEdit
        /// clears it.
        /// </summary>
        static string _editText = "";

        // 常见的中文系统字体文件（Windows / macOS / Linux）
        static readonly string[] CjkFontFileNames =
        {
            "msyh.ttc", "msyh.ttf", "msyhbd.ttc", "Deng.ttf", "simhei.ttf", "simsun.ttc", "simkai.ttf",
            "NotoSansSC-Regular.otf", "NotoSansCJK-Regular.ttc", "NotoSansCJKsc-Regular.otf",
            "SourceHanSansSC-Regular.otf", "SourceHanSans-Regular.ttc", "PingFang.ttc", "STHeiti Medium.ttc",
            "Arial Unicode.ttf", "arialuni.ttf", "wqy-microhei.ttc", "wqy-zenhei.ttc"
        };

        // 中文字体族名（按优先顺序）
        static readonly string[] CjkFontCandidates =
        {
            "Microsoft YaHei", "Microsoft YaHei UI", "DengXian", "SimHei", "SimSun", "NSimSun", "KaiTi",
            "Microsoft JhengHei", "Noto Sans SC", "Noto Sans CJK SC", "Source Han Sans SC", "Source Han Sans CN",
            "PingFang SC", "Heiti SC", "Arial Unicode MS", "WenQuanYi Micro Hei", "WenQuanYi Zen Hei", "Sarasa Gothic SC"
        };

        // 菜单里常见的简体字；字体必须全部覆盖才算可用
        static readonly char[] CjkProbeChars = { '录', '制', '回', '放', '设', '置', '中', '文' };

        /// <summary>
        /// Plain buttons use the default colour. Toggle rows switch between the On and Off colours
        /// as they flip.
        /// </summary>
        static readonly Color DefaultButtonColor = new Color(0.20f, 0.26f, 0.34f, 1f);
        static readonly Color OffButtonColor = new Color(0.34f, 0.20f, 0.20f, 1f);
        static readonly Color OnButtonColor = new Color(0.18f, 0.40f, 0.26f, 1f);
        static readonly Color TimelineSnapColor = new Color(1f, 0.72f, 0.28f, 1f);
        static readonly Color TimelineSnapFillColor = new Color(0.80f, 0.50f, 0.16f, 1f);
        static readonly Color TimelineHandleColor = new Color(0.85f, 0.9f, 1f, 1f);
        static readonly Color TimelineFillColor = new Color(0.25f, 0.48f, 0.66f, 1f);

        /// <summary>
        /// Preset steps offered by the choice rows. NearestIndex maps a stored setting onto the
        /// closest entry, and StepAt maps a chosen index back to a value.
        /// </summary>
        static readonly int[] ViewSamplingEverySteps = { 5, 10, 20, 40 };
        static readonly int[] SeekStepSteps = { 2, 5, 10, 30, 60 };
        static readonly int[] SeekStepFastSteps = { 10, 30, 60, 120, 300 };
        static readonly int[] MismatchThresholdSteps = { 0, 10, 30, 100, 300 };

        // ------------------------------ 控件 ------------------------------

        private static GameObject NewRect(string name, Transform? parent)
        {
            // With a null parent the object stays at the scene root until a caller reparents it,
            // which the row builders do afterwards.
            GameObject obj = new GameObject(name);
            RectTransform rect = obj.AddComponent<RectTransform>();
            if (parent != null)
            {
                // Passing false keeps the child's local layout values instead of preserving its
                // world position, which is what RectTransform children need.
                rect.SetParent(parent, false);
            }

            return obj;
        }

        /// <summary>文字放在新建的子物体上，铺满宿主，用菜单字体。</summary>
        private static TMP_Text AddText(GameObject host, string text, float size, TextAnchor align)
        {
            // The label goes on a child object so that the host can carry its own Image without
            // clashing with a second Graphic component.
            GameObject obj = NewRect("Text", host.transform);
            TextMeshProUGUI label = obj.AddComponent<TextMeshProUGUI>();
            SetStretch(label.rectTransform, 0f, 0f, 0f, 0f);
            ApplyUiFont(label, text);
            label.text = text ?? "";
            label.fontSize = size;
            label.alignment = ToTextAlignment(align);
            label.color = new Color(0.92f, 0.92f, 0.94f, 1f);
            // Keeps the text from catching clicks, so the button or slider underneath receives
            // them.
            label.raycastTarget = false;
            return label;
        }

        private static TextAlignmentOptions ToTextAlignment(TextAnchor align)
        {
            // MiddleCenter and any anchor not listed fall through to Center.
            switch (align)
            {
                case TextAnchor.UpperLeft: return TextAlignmentOptions.TopLeft;
                case TextAnchor.UpperCenter: return TextAlignmentOptions.Top;
                case TextAnchor.UpperRight: return TextAlignmentOptions.TopRight;
                case TextAnchor.MiddleLeft: return TextAlignmentOptions.Left;
                case TextAnchor.MiddleRight: return TextAlignmentOptions.Right;
                case TextAnchor.LowerLeft: return TextAlignmentOptions.BottomLeft;
                case TextAnchor.LowerCenter: return TextAlignmentOptions.Bottom;
                case TextAnchor.LowerRight: return TextAlignmentOptions.BottomRight;
                default: return TextAlignmentOptions.Center;
            }
        }

        private static Image AddImage(GameObject host, Color color)
        {
            Image image = host.AddComponent<Image>();
            image.color = color;
            return image;
        }

        /// <summary>stretch 为 true 时按钮铺满父物体（留少许边距）；否则由调用方摆放。</summary>
        private static Button MakeButton(Transform parent, string label, Color color, Action onClick, bool stretch)
        {
            GameObject obj = NewRect("Button", parent);
            Image image = AddImage(obj, color);
            image.raycastTarget = true;
            Button button = obj.AddComponent<Button>();
            button.targetGraphic = image;
            // Turns off automatic selection navigation, so arrow keys do not move focus between
            // menu controls.
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            if (onClick != null)
            {
                // The wrapper lambda adapts the plain Action to the UnityEvent listener signature.
                button.onClick.AddListener(() => onClick());
            }

            if (stretch)
            {
                // Stretched buttons leave a 4 px gap at the sides and a 6 px gap at the top and
                // bottom within the parent.
                SetStretch(obj.GetComponent<RectTransform>(), 4f, 6f, 4f, 6f);
            }

            TMP_Text text = AddText(obj, label, 20f, TextAnchor.MiddleCenter);
            SetStretch(text.rectTransform, 6f, 2f, 6f, 2f);
            text.color = Color.white;
            // Labels stay on one line, and long ones are cut off with an ellipsis.
            text.enableWordWrapping = false;
            text.overflowMode = TextOverflowModes.Ellipsis;
            return button;
        }

        /// <summary>父物体里横向占 xMin–xMax、纵向铺满的区域，四边内缩 pad。</summary>
        private static RectTransform CreateArea(RectTransform parent, float xMin, float xMax, float pad)
        {
            // Anchors are fractions of the parent's width. For example, xMin 0.14 and xMax 0.64
            // give the middle half, whatever the parent's size.
            RectTransform rect = NewRect("Area", parent).GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(xMin, 0f);
            rect.anchorMax = new Vector2(xMax, 1f);
            rect.offsetMin = new Vector2(pad, pad);
            rect.offsetMax = new Vector2(-pad, -pad);
            return rect;
        }

        /// <summary>铺满父物体，四边内缩：左、下、右、上。</summary>
        private static void SetStretch(RectTransform rect, float left, float bottom, float right, float top)
        {
            // Anchors at the corners make the offsets act as fixed pixel insets. Note that right
            // and top are negated into offsetMax.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(left, bottom);
            rect.offsetMax = new Vector2(-right, -top);
        }

        /// <summary>
        /// 贴父物体顶边：横向锚点 anchorMinX–anchorMaxX，左上角放在 (x, y)，尺寸 width × height。
        /// </summary>
        private static void SetOffsets(RectTransform rect, float anchorMinX, float anchorMaxX, float x, float y, float width, float height)
        {
            rect.anchorMin = new Vector2(anchorMinX, 1f);
            rect.anchorMax = new Vector2(anchorMaxX, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, y);
            rect.sizeDelta = new Vector2(width, height);
        }

        private static Slider BuildRowSlider(RectTransform parent, float min, float max, float value)
        {
            // Builds the child layout that Unity's Slider expects: a background bar, a fill area
            // with a fill, and a handle slide area with a handle.
            GameObject host = NewRect("Slider", parent);
            SetStretch(host.GetComponent<RectTransform>(), 6f, 0f, 6f, 0f);

            GameObject bgObj = NewRect("Background", host.transform);
            RectTransform bgRect = bgObj.GetComponent<RectTransform>();
            bgRect.anchorMin = new Vector2(0f, 0.5f);
            bgRect.anchorMax = new Vector2(1f, 0.5f);
            // The background is a bar 10 px tall, centred vertically and spanning the full width.
            bgRect.sizeDelta = new Vector2(0f, 10f);
            AddImage(bgObj, new Color(0.22f, 0.22f, 0.26f, 1f)).raycastTarget = true;

            GameObject fillArea = NewRect("Fill Area", host.transform);
            RectTransform fillAreaRect = fillArea.GetComponent<RectTransform>();
            fillAreaRect.anchorMin = new Vector2(0f, 0.5f);
            fillAreaRect.anchorMax = new Vector2(1f, 0.5f);
            // The fill area is inset 8 px, the same as the handle slide area, so the end of the
            // fill lines up with the centre of the handle.
            fillAreaRect.offsetMin = new Vector2(8f, -5f);
            fillAreaRect.offsetMax = new Vector2(-8f, 5f);
            GameObject fill = NewRect("Fill", fillArea.transform);
            RectTransform fillRect = fill.GetComponent<RectTransform>();
            SetStretch(fillRect, 0f, 0f, 0f, 0f);
            AddImage(fill, TimelineFillColor).raycastTarget = false;

            GameObject handleArea = NewRect("Handle Slide Area", host.transform);
            SetStretch(handleArea.GetComponent<RectTransform>(), 8f, 0f, 8f, 0f);
            GameObject handle = NewRect("Handle", handleArea.transform);
            RectTransform handleRect = handle.GetComponent<RectTransform>();
            // The handle is 18 px wide and covers 20%–80% of the slider's height.
            handleRect.anchorMin = new Vector2(0.5f, 0.2f);
            handleRect.anchorMax = new Vector2(0.5f, 0.8f);
            handleRect.sizeDelta = new Vector2(18f, 0f);
            Image handleImg = AddImage(handle, TimelineHandleColor);

            Slider slider = host.AddComponent<Slider>();
            slider.direction = Slider.Direction.LeftToRight;
            slider.navigation = new Navigation { mode = Navigation.Mode.None };
            slider.fillRect = fillRect;
            slider.handleRect = handleRect;
            slider.targetGraphic = handleImg;
            slider.minValue = min;
            slider.maxValue = max;
            slider.wholeNumbers = false;
            // The value is clamped before assignment, so an out-of-range setting shows at the
            // nearest end.
            slider.value = Mathf.Clamp(value, min, max);
            return slider;
        }

        // ------------------------------ 行 ------------------------------

        /// <summary>说明文字行，高度随文字。</summary>
        private static void AddInfo(string text)
        {
            // Row construction is deferred. When the builder runs, the row is created without a
            // parent and attached only if _content exists at that point.
            _rowBuilders.Add(delegate
            {
                GameObject row = NewRect("Info", null);
                AddImage(row, new Color(0.10f, 0.10f, 0.12f, 0.85f));
                // Because the group controls child height without force-expanding it, the text's
                // preferred height, including wrapped lines, sets the row height, with 40 px as
                // the minimum.
                VerticalLayoutGroup group = row.AddComponent<VerticalLayoutGroup>();
                group.padding = new RectOffset(16, 16, 8, 8);
                group.childControlWidth = true;
                group.childControlHeight = true;
                group.childForceExpandWidth = true;
                group.childForceExpandHeight = false;
                LayoutElement layout = row.AddComponent<LayoutElement>();
                layout.minHeight = 40f;
                layout.flexibleHeight = 0f;
                TMP_Text label = AddText(row, text, 19f, TextAnchor.UpperLeft);
                label.color = new Color(0.80f, 0.82f, 0.86f, 1f);
                label.enableWordWrapping = true;
                label.overflowMode = TextOverflowModes.Overflow;
                if (_content != null)
                {
                    row.transform.SetParent(_content, false);
                }
            });
        }

        /// <summary>固定高度的说明行；created 拿到文字以便之后原地刷新。</summary>
        private static void AddInfoLive(string text, float height, Action<TMP_Text> created)
        {
            // The row has a fixed height, and long wrapped text is cut off with an ellipsis
            // instead of growing the row.
            _rowBuilders.Add(delegate
            {
                GameObject row = NewRect("InfoLive", null);
                LayoutElement layout = row.AddComponent<LayoutElement>();
                layout.minHeight = height;
                layout.preferredHeight = height;
                layout.flexibleHeight = 0f;
                AddImage(row, new Color(0.10f, 0.10f, 0.12f, 0.85f));
                TMP_Text label = AddText(row, text, 18f, TextAnchor.MiddleLeft);
                SetStretch(label.rectTransform, 16f, 4f, 16f, 4f);
                label.color = new Color(0.80f, 0.90f, 0.80f, 1f);
                label.enableWordWrapping = true;
                label.overflowMode = TextOverflowModes.Ellipsis;
                if (_content != null)
                {
                    row.transform.SetParent(_content, false);
                }

                // Called every time the builder runs, after the row is attached, so the receiver
                // always holds the label from the latest build.
                created?.Invoke(label);
            });
        }

        private static void AddActionRow(string label, string button, Action onClick)
        {
            Row((row, labelArea, controlArea) =>
            {
                CreateRowLabel(labelArea, label);
                MakeButton(controlArea, button, DefaultButtonColor, onClick, true);
            });
        }

        private static void AddToggleRow(string label, bool value, Action<bool> onChanged)
        {
            Row((row, labelArea, controlArea) =>
            {
                CreateRowLabel(labelArea, label);
                // The row keeps its own copy of the value, so repeated clicks flip it without
                // rebuilding the window.
                bool current = value;
                // Declared before assignment so the click lambda can reach the button that is
                // being created.
                Button button = null!;
                button = MakeButton(controlArea, current ? Loc.T("On") : Loc.T("Off"), current ? OnButtonColor : OffButtonColor, () =>
                {
                    current = !current;
                    TMP_Text text = button.GetComponentInChildren<TMP_Text>();
                    if (text != null)
                    {
                        text.text = current ? Loc.T("On") : Loc.T("Off");
                    }

                    Graphic graphic = button.targetGraphic;
                    if (graphic != null)
                    {
                        graphic.color = current ? OnButtonColor : OffButtonColor;
                    }

                    // The caller is notified only after the label and colour already show the new
                    // state.
                    onChanged(current);
                }, true);
            });
        }

        /// <summary>
        /// 滑块 + 「-」「+」按钮；数值按 step 对齐并限制在 min–max，只有对齐后的数值变化才回调。
        /// </summary>
        private static void AddNumberRow(string label, float value, float min, float max, float step, string unit, Action<float> onChanged)
        {
            Row((row, labelArea, controlArea) =>
            {
                CreateRowLabel(labelArea, label);
                // Snaps the starting value too, so the slider and the label begin on a valid step.
                float current = SnapNumber(value, min, max, step);
                // The control area is split by fraction: minus 0–13%, slider 14–64%, value label
                // 65–86%, plus 87–100%.
                RectTransform minusArea = CreateArea(controlArea, 0f, 0.13f, 0f);
                RectTransform sliderArea = CreateArea(controlArea, 0.14f, 0.64f, 0f);
                RectTransform valueArea = CreateArea(controlArea, 0.65f, 0.86f, 0f);
                RectTransform plusArea = CreateArea(controlArea, 0.87f, 1f, 0f);
                Slider slider = BuildRowSlider(sliderArea, min, max, current);
                TMP_Text valueText = AddText(valueArea.gameObject, FormatNumber(current) + unit, 20f, TextAnchor.MiddleCenter);
                valueText.color = new Color(0.9f, 0.92f, 0.7f, 1f);
                valueText.enableWordWrapping = false;
                valueText.overflowMode = TextOverflowModes.Ellipsis;
                slider.onValueChanged.AddListener(raw =>
                {
                    float snapped = SnapNumber(raw, min, max, step);
                    // Ignores slider events that snap to the value already held. This happens
                    // while dragging within one step, or when a button clamps at an end, so
                    // onChanged fires only on a real change.
                    if (Mathf.Abs(snapped - current) < step * 0.001f)
                    {
                        return;
                    }

                    current = snapped;
                    valueText.text = FormatNumber(current) + unit;
                    onChanged(current);
                });
                // The buttons set slider.value, which fires onValueChanged and takes the same snap
                // path. For example, with step 0.5 and current 2, pressing + gives 2.5. At max,
                // nothing changes and no callback fires.
                MakeButton(minusArea, "-", DefaultButtonColor, () => slider.value = Mathf.Clamp(current - step, min, max), true);
                MakeButton(plusArea, "+", DefaultButtonColor, () => slider.value = Mathf.Clamp(current + step, min, max), true);
            });
        }

        private static float SnapNumber(float value, float min, float max, float step)
        {
            // A step of zero or less turns snapping off, leaving only the clamp.
            float clamped = Mathf.Clamp(value, min, max);
            if (step <= 0f)
            {
                return clamped;
            }

            // 取最近的 step 整数倍，再压回范围；去掉浮点尾差（0.1 × 3 = 0.30000001）
            float snapped = Mathf.Round(clamped / step) * step;
            return (float)Math.Round(Mathf.Clamp(snapped, min, max), 4);
        }

        /// <summary>「<」「>」循环切换选项，回调拿到新的下标。</summary>
        private static void AddChoiceRow(string label, List<string> choices, int index, Action<int> onChanged)
        {
            Row((row, labelArea, controlArea) =>
            {
                CreateRowLabel(labelArea, label);
                // A null or empty list leaves the row with only its label and no buttons.
                int count = choices != null ? choices.Count : 0;
                if (count == 0)
                {
                    return;
                }

                // An out-of-range starting index is clamped, so it shows the first or last choice.
                int current = Mathf.Clamp(index, 0, count - 1);
                RectTransform prevArea = CreateArea(controlArea, 0f, 0.15f, 0f);
                RectTransform valueArea = CreateArea(controlArea, 0.16f, 0.84f, 0f);
                RectTransform nextArea = CreateArea(controlArea, 0.85f, 1f, 0f);
                AddImage(valueArea.gameObject, new Color(0.16f, 0.17f, 0.20f, 1f));
                TMP_Text valueText = AddText(valueArea.gameObject, choices![current], 20f, TextAnchor.MiddleCenter);
                SetStretch(valueText.rectTransform, 8f, 2f, 8f, 2f);
                valueText.color = new Color(0.9f, 0.92f, 0.7f, 1f);
                valueText.enableWordWrapping = false;
                valueText.overflowMode = TextOverflowModes.Ellipsis;
                Action<int> move = delta =>
                {
                    // Adding count before the modulo keeps the result non-negative. For example,
                    // with count 3 and current 0, a delta of -1 gives (0 - 1 + 3) % 3 = 2.
                    current = (current + delta + count) % count;
                    valueText.text = choices[current];
                    onChanged(current);
                };
                MakeButton(prevArea, "<", DefaultButtonColor, () => move(-1), true);
                MakeButton(nextArea, ">", DefaultButtonColor, () => move(1), true);
            });
        }

        /// <summary>显示当前文字，「编辑」按钮打开文本编辑框；回车应用，Esc 取消。</summary>
        private static void AddTextRow(string label, string value, Action<string> onApply)
        {
            Row((row, labelArea, controlArea) =>
            {
                CreateRowLabel(labelArea, label);
                RectTransform valueArea = CreateArea(controlArea, 0f, 0.64f, 0f);
                RectTransform buttonArea = CreateArea(controlArea, 0.65f, 1f, 0f);
                AddImage(valueArea.gameObject, new Color(0.16f, 0.17f, 0.20f, 1f));
                TMP_Text valueText = AddText(valueArea.gameObject, value ?? "", 20f, TextAnchor.MiddleLeft);
                SetStretch(valueText.rectTransform, 10f, 2f, 10f, 2f);
                valueText.color = new Color(0.9f, 0.92f, 0.7f, 1f);
                valueText.enableWordWrapping = false;
                valueText.overflowMode = TextOverflowModes.Ellipsis;
                // The editor starts from the value captured when the row was added. The row's
                // displayed text changes only after a rebuild, which ApplyEdit triggers on
                // success.
                MakeButton(buttonArea, Loc.T("Edit"), DefaultButtonColor, () => BeginEdit(label, value ?? "", onApply), true);
            });
        }

        // ------------------------------ 文本编辑 ------------------------------

        private static void BeginEdit(string title, string value, Action<string> apply)
        {
            // Does nothing while the menu window is closed.
            if (!WindowOpen)
            {
                return;
            }

            // Removes any open editor first, so there is at most one panel and one pending
            // callback.
            CancelEdit();
            _editing = true;
            _editApply = apply;
            _editText = value ?? "";
            _editError = "";

            // The panel is parented to the window and stretched over it. Its raycast-enabled dim
            // layer blocks clicks on the menu underneath.
            _editPanel = NewRect("EditPanel", _window!.transform);
            SetStretch(_editPanel.GetComponent<RectTransform>(), 0f, 0f, 0f, 0f);
            // 半透明遮罩挡住后面的按钮
            AddImage(_editPanel, new Color(0f, 0f, 0f, 0.6f)).raycastTarget = true;

            GameObject box = NewRect("EditBox", _editPanel.transform);
            RectTransform boxRect = box.GetComponent<RectTransform>();
            boxRect.anchorMin = new Vector2(0.5f, 0.5f);
            boxRect.anchorMax = new Vector2(0.5f, 0.5f);
            // A fixed 900 × 300 box centred in the window. All child insets below are in pixels
            // from its edges.
            boxRect.sizeDelta = new Vector2(900f, 300f);
            AddImage(box, new Color(0.12f, 0.13f, 0.16f, 1f));

            TMP_Text titleText = AddText(box, title, 24f, TextAnchor.UpperLeft);
            // The title takes a 48 px band at the top: 16 px from the top and 236 px from the
            // bottom of the 300 px box.
            SetStretch(titleText.rectTransform, 24f, 236f, 24f, 16f);
            titleText.fontStyle = FontStyles.Bold;

            GameObject field = NewRect("Field", box.transform);
            // The preview field takes a 70 px band starting 80 px from the top, with the hint
            // below it from 140 px to 216 px.
            SetStretch(field.GetComponent<RectTransform>(), 24f, 150f, 24f, 80f);
            AddImage(field, new Color(0.06f, 0.06f, 0.08f, 1f));
            _editPreview = AddText(field, "", 22f, TextAnchor.MiddleLeft);
            SetStretch(_editPreview.rectTransform, 12f, 4f, 12f, 4f);
            _editPreview.enableWordWrapping = false;
            _editPreview.overflowMode = TextOverflowModes.Ellipsis;

            TMP_Text hint = AddText(box, Loc.T("Type the text, Enter applies, Esc cancels."), 17f, TextAnchor.MiddleLeft);
            SetStretch(hint.rectTransform, 24f, 84f, 24f, 160f);
            hint.color = new Color(0.7f, 0.75f, 0.82f, 1f);

            Button applyButton = MakeButton(box.transform, Loc.T("Apply"), new Color(0.18f, 0.34f, 0.24f, 1f), ApplyEdit, false);
            // With both anchors on the right edge and the pivot at the top left, Apply spans from
            // 340 to 160 px left of the right edge, and Cancel from 148 to 24 px. Both sit 236–284
            // px down in the 300 px box.
            SetOffsets(applyButton.GetComponent<RectTransform>(), 1f, 1f, -340f, -236f, 180f, 48f);
            Button cancelButton = MakeButton(box.transform, Loc.T("Cancel"), new Color(0.32f, 0.18f, 0.18f, 1f), () =>
            {
                CancelEdit();
                SetStatus("已取消编辑。");
            }, false);
            SetOffsets(cancelButton.GetComponent<RectTransform>(), 1f, 1f, -148f, -236f, 124f, 48f);

            // Shows the starting text with the cursor marker right away, before any key is typed.
            UpdateEditPreview();
        }

        /// <summary>编辑中每帧调用：吃掉本帧全部输入。退格删字，回车应用，Esc 只退出编辑。</summary>
        private static void HandleEditInput()
        {
            // If the window has closed or the panel is gone, the edit state is cleared instead of
            // being left active.
            if (!WindowOpen || _editPanel == null)
            {
                CancelEdit();
                return;
            }

            if (ReplayCameraController.EscapePressedThisFrame())
            {
                // 本帧 Esc 已被编辑框用掉，菜单与回放都不再响应
                _escapeConsumedFrame = Time.frameCount;
                CancelEdit();
                SetStatus("已取消编辑。");
                return;
            }

            // Input.inputString holds this frame's typed characters. Backspace arrives as '\b' and
            // Enter as '\n' or '\r'.
            string typed = Input.inputString;
            if (string.IsNullOrEmpty(typed))
            {
                return;
            }

            bool changed = false;
            for (int i = 0; i < typed.Length; i++)
            {
                char c = typed[i];
                // Enter applies immediately, and any characters after it in the same frame are
                // dropped.
                if (c == '\n' || c == '\r')
                {
                    ApplyEdit();
                    return;
                }

                if (c == '\b')
                {
                    // Backspace on an empty buffer is ignored.
                    if (_editText.Length > 0)
                    {
                        _editText = _editText.Substring(0, _editText.Length - 1);
                        changed = true;
                    }
                }
                else if (!char.IsControl(c))
                {
                    // Other control characters, such as tabs, are skipped. Only printable
                    // characters are appended.
                    _editText += c;
                    changed = true;
                }
            }

            if (changed)
            {
                // Any edit clears the previous apply error, so a stale error is not shown against
                // new text.
                _editError = "";
                UpdateEditPreview();
            }
        }

        private static void UpdateEditPreview()
        {
            if (_editPreview == null)
            {
                return;
            }

            // The trailing underscore serves as the cursor. An apply error is appended in red
            // using TextMeshPro rich text.
            string text = _editText + "_";
            if (!string.IsNullOrEmpty(_editError))
            {
                text += "    <color=#ff8080>" + _editError + "</color>";
            }

            SetLiveText(_editPreview, text);
        }

        /// <summary>应用失败时留在编辑框里并显示原因。</summary>
        private static void ApplyEdit()
        {
            if (!_editing)
            {
                return;
            }

            try
            {
                // The apply callback rejects input by throwing. Its message is shown in the
                // preview, and the editor stays open with the text unchanged.
                _editApply?.Invoke(_editText);
            }
            catch (Exception ex)
            {
                _editError = ex.Message;
                UpdateEditPreview();
                return;
            }

            // On success the editor closes before the rebuild, so the rebuilt rows show the
            // applied values.
            CancelEdit();
            SetStatus("已应用修改。");
            RebuildWindow();
        }

        /// <summary>退出编辑、不应用；也会在关窗时调用，所以这里不重建窗口。</summary>
        private static void CancelEdit()
        {
            // Resets every piece of edit state, so a later BeginEdit or HandleEditInput never sees
            // a leftover callback or buffer.
            _editing = false;
            _editApply = null;
            _editError = "";
            _editText = "";
            _editPreview = null;
            if (_editPanel != null)
            {
                // Unity destroys the object at the end of the frame. The field is nulled now, so
                // this code treats the panel as gone immediately.
                UnityEngine.Object.Destroy(_editPanel);
                _editPanel = null;
            }
        }

        // ------------------------------ 设置行的下标换算 ------------------------------

        /// <summary>取与 value 最接近的一档；相同距离时取前一档。</summary>
        private static int NearestIndex(int[] steps, int value)
        {
            // Only a strictly smaller distance replaces the best index, so ties keep the earlier
            // step. With {2, 5, 10, 30, 60}, a value of 20 is 10 away from both 10 and 30, so it
            // returns index 2 (the value 10). A value of 7 returns index 1 (the value 5).
            int best = 0;
            for (int i = 1; i < steps.Length; i++)
            {
                if (Math.Abs(steps[i] - value) < Math.Abs(steps[best] - value))
                {
                    best = i;
                }
            }

            return best;
        }

        private static int StepAt(int[] steps, int index)
        {
            // Clamps the index, so a stale or out-of-range index gives the first or last step. For
            // example, index 9 gives 60 from the seek step list.
            return steps[Mathf.Clamp(index, 0, steps.Length - 1)];
        }

        private static int ViewSamplingEveryIndex()
        {
            // Maps the stored sampling interval onto the nearest preset, so a value that is not in
            // the list still selects a choice.
            return NearestIndex(ViewSamplingEverySteps, RecordSettings.ViewSamplingEvery);
        }

        private static int ViewSamplingEveryFromIndex(int index)
        {
            return StepAt(ViewSamplingEverySteps, index);
        }

        private static int SeekStepIndex(int seconds)
        {
            return NearestIndex(SeekStepSteps, seconds);
        }

        private static int SeekStepFromIndex(int index)
        {
            return StepAt(SeekStepSteps, index);
        }

        private static int SeekStepFastIndex(int seconds)
        {
            return NearestIndex(SeekStepFastSteps, seconds);
        }

        private static int SeekStepFastFromIndex(int index)
        {
            return StepAt(SeekStepFastSteps, index);
        }

        private static int MismatchThresholdIndex(int threshold)
        {
            return NearestIndex(MismatchThresholdSteps, threshold);
        }

        private static int MismatchThresholdFromIndex(int index)
        {
            return StepAt(MismatchThresholdSteps, index);
        }

        /// <summary>最多两位小数，去掉末尾的 0，与语言区域无关。例如 0.06 → "0.06"，5 → "5"。</summary>
        private static string FormatNumber(float value)
        {
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }
    }
}
