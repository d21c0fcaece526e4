// Stand-in for UnityEngine.UI controls (Selectable, Navigation, Button, Slider, Scrollbar).
// Values are kept and clamped, events really fire; a Slider moves its handle/fill anchors from its
// value as Unity does.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct Navigation
    {
        public enum Mode
        {
            None = 0,
            Horizontal = 1,
            Vertical = 2,
            Automatic = 3,
            Explicit = 4
        }

        public Mode mode { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition
        {
            None = 0,
            ColorTint = 1,
            SpriteSwap = 2,
            Animation = 3
        }

        public Transition transition { get; set; } = Transition.ColorTint;
        public Graphic targetGraphic { get; set; }
        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        /// <summary>
        /// Nothing in this stub raises it; Unity invokes it on a pointer click or a submit.
        /// </summary>
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class Slider : Selectable
    {
        public enum Direction
        {
            LeftToRight = 0,
            RightToLeft = 1,
            BottomToTop = 2,
            TopToBottom = 3
        }

        public class SliderEvent : UnityEvent<float>
        {
        }

        private float _value;
        private float _minValue;
        private float _maxValue = 1f;
        private bool _wholeNumbers;
        private RectTransform _fillRect;
        private RectTransform _handleRect;
        private Direction _direction;

        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        public float minValue
        {
            get { return _minValue; }
            set { _minValue = value; Set(_value); }
        }

        public float maxValue
        {
            get { return _maxValue; }
            set { _maxValue = value; Set(_value); }
        }

        public bool wholeNumbers
        {
            get { return _wholeNumbers; }
            set { _wholeNumbers = value; Set(_value); }
        }

        public Direction direction
        {
            get { return _direction; }
            set { _direction = value; UpdateVisuals(); }
        }

        public RectTransform fillRect
        {
            get { return _fillRect; }
            set { _fillRect = value; UpdateVisuals(); }
        }

        public RectTransform handleRect
        {
            get { return _handleRect; }
            set { _handleRect = value; UpdateVisuals(); }
        }

        public float value
        {
            get { return _value; }
            set { Set(value); }
        }

        // As Unity: clamped to [minValue, maxValue], rounded with wholeNumbers; onValueChanged
        // fires only when the value changes.
        private void Set(float input)
        {
            float clamped = Mathf.Clamp(input, Mathf.Min(_minValue, _maxValue), Mathf.Max(_minValue, _maxValue));
            if (_wholeNumbers)
            {
                clamped = Mathf.Round(clamped);
            }
            if (_value == clamped)
            {
                return;
            }
            _value = clamped;
            UpdateVisuals();
            onValueChanged.Invoke(clamped);
        }

        private void UpdateVisuals()
        {
            float normalized = Mathf.InverseLerp(_minValue, _maxValue, _value);
            Place(_fillRect, 0f, normalized);
            Place(_handleRect, normalized, normalized);
        }

        // Sets a rect's anchors along the slider's axis to [from, to] of the track.
        private void Place(RectTransform rect, float from, float to)
        {
            if (rect == null)
            {
                return;
            }
            bool reverse = _direction == Direction.RightToLeft || _direction == Direction.TopToBottom;
            int axis = _direction == Direction.BottomToTop || _direction == Direction.TopToBottom ? 1 : 0;
            Vector2 anchorMin = rect.anchorMin;
            Vector2 anchorMax = rect.anchorMax;
            anchorMin[axis] = reverse ? 1f - to : from;
            anchorMax[axis] = reverse ? 1f - from : to;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction
        {
            LeftToRight = 0,
            RightToLeft = 1,
            BottomToTop = 2,
            TopToBottom = 3
        }

        public class ScrollEvent : UnityEvent<float>
        {
        }

        private float _value;

        public ScrollEvent onValueChanged { get; set; } = new ScrollEvent();
        public Direction direction { get; set; }
        public RectTransform handleRect { get; set; }

        internal void SetValueWithoutNotify(float input)
        {
            Set(input, false);
        }

        private void Set(float input, bool notify)
        {
            float clamped = Mathf.Clamp01(input);
            if (_value == clamped)
            {
                return;
            }
            // The handle is not moved here; Unity places handleRect from the value and size.
            _value = clamped;
            if (notify)
            {
                onValueChanged.Invoke(clamped);
            }
        }
    }
}
