// Stand-in for UnityEngine.UI layout and scrolling (ScrollRect, layout groups, LayoutElement,
// ContentSizeFitter, LayoutRebuilder) and UnityEngine.RectOffset. Settings are kept; there is no
// layout pass.
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public class RectOffset
    {
        public RectOffset()
        {
        }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int vertical => top + bottom;
    }
}

namespace UnityEngine.UI
{
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType
        {
            Unrestricted = 0,
            Elastic = 1,
            Clamped = 2
        }

        public enum ScrollbarVisibility
        {
            Permanent = 0,
            AutoHide = 1,
            AutoHideAndExpandViewport = 2
        }

        private Vector2 _position = new Vector2(0f, 1f);
        private Scrollbar _horizontalScrollbar;
        private Scrollbar _verticalScrollbar;

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
        public bool inertia { get; set; } = true;
        public ScrollbarVisibility horizontalScrollbarVisibility { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }

        // A scrollbar and its ScrollRect follow each other: moving one moves the other.
        public Scrollbar horizontalScrollbar
        {
            get { return _horizontalScrollbar; }
            set { _horizontalScrollbar = Bind(value, 0); }
        }

        public Scrollbar verticalScrollbar
        {
            get { return _verticalScrollbar; }
            set { _verticalScrollbar = Bind(value, 1); }
        }

        public float horizontalNormalizedPosition
        {
            get { return _position.x; }
            set { SetAxis(0, value); }
        }

        public float verticalNormalizedPosition
        {
            get { return _position.y; }
            set { SetAxis(1, value); }
        }

        private void SetAxis(int axis, float value)
        {
            if (movementType == MovementType.Clamped)
            {
                value = Mathf.Clamp01(value);
            }
            if (_position[axis] == value)
            {
                return;
            }
            // Only the stored value changes; Unity also moves the content within the viewport to
            // match.
            Vector2 position = _position;
            position[axis] = value;
            _position = position;
            Scrollbar bar = axis == 0 ? _horizontalScrollbar : _verticalScrollbar;
            if (bar != null)
            {
                bar.SetValueWithoutNotify(value);
            }
        }

        private Scrollbar Bind(Scrollbar bar, int axis)
        {
            if (bar != null)
            {
                bar.SetValueWithoutNotify(_position[axis]);
                // The listener stays on a scrollbar after it is replaced; Unity's setter removes
                // it from the old one.
                bar.onValueChanged.AddListener(value => SetAxis(axis, value));
            }
            return bar;
        }
    }

    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; } = TextAnchor.UpperLeft;
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class LayoutElement : UIBehaviour
    {
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleHeight { get; set; } = -1f;
    }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode
        {
            Unconstrained = 0,
            MinSize = 1,
            PreferredSize = 2
        }

        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
        }
    }
}
