// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUILayoutUtility, GUIStyle, GUISkin,
// GUIUtility, Event, EventType, ScaleMode, TextClipping). Nothing is drawn; GUI state and styles
// keep their values, layout calls hand out rects top-down inside the current area, and each
// frame's OnGUI runs once per event (Layout, the frame's mouse events from Input, Repaint).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        MouseDrag = 3,
        Repaint = 7,
        Layout = 8,
        Used = 12
    }

    public enum ScaleMode
    {
        StretchToFill = 0,
        ScaleToFit = 2
    }

    public enum TextClipping
    {
        Overflow = 0,
        Clip = 1
    }

    public sealed class Event
    {
        public static Event current { get; set; }

        public EventType type { get; set; }
        public Vector2 mousePosition { get; set; }
        public int button { get; set; }

        public void Use()
        {
            type = EventType.Used;
        }
    }

    public sealed class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            if (other == null)
            {
                return;
            }
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            richText = other.richText;
            wordWrap = other.wordWrap;
            clipping = other.clipping;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
        }

        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool richText { get; set; } = true;
        public bool wordWrap { get; set; }
        public TextClipping clipping { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; set; } = new GUIStyle { wordWrap = true, padding = new RectOffset(3, 3, 3, 3) };
        public GUIStyle box { get; set; } = new GUIStyle { alignment = TextAnchor.UpperCenter, wordWrap = true, padding = new RectOffset(4, 4, 4, 4) };
    }

    public static class GUI
    {
        private static GUISkin _skin;
        private static GUISkin _defaultSkin;

        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        // A null skin means the built-in one, as in Unity.
        public static GUISkin skin
        {
            get
            {
                if (_skin != null)
                {
                    return _skin;
                }
                if (_defaultSkin == null)
                {
                    _defaultSkin = ScriptableObject.CreateInstance<GUISkin>();
                    _defaultSkin.name = "GameSkin";
                }
                return _defaultSkin;
            }
            set { _skin = value; }
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
        }

        public static void Box(Rect position, string text, GUIStyle style)
        {
        }

        public static void DrawTexture(Rect position, Texture image)
        {
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
        }

        internal static void ResetState()
        {
            _skin = null;
            color = Color.white;
            matrix = Matrix4x4.identity;
        }
    }

    public static class GUILayout
    {
        public static void BeginArea(Rect screenRect, GUIStyle style)
        {
            GUILayoutUtility.Areas.Push(new GUILayoutUtility.Area(style));
        }

        public static void EndArea()
        {
            if (GUILayoutUtility.Areas.Count > 1)
            {
                GUILayoutUtility.Areas.Pop();
            }
        }

        // A label takes one line (fontSize x 1.2, 13 px when the size is the default 0) per text
        // line, plus the style's vertical padding.
        public static void Label(string text, GUIStyle style)
        {
            int lines = string.IsNullOrEmpty(text) ? 1 : text.Split('\n').Length;
            float size = style.fontSize > 0 ? style.fontSize : 13f;
            GUILayoutUtility.GetRect(0f, lines * size * 1.2f + style.padding.vertical);
        }
    }

    public static class GUILayoutUtility
    {
        // The bottom entry stands for the screen, outside any area.
        internal sealed class Area
        {
            internal Area(GUIStyle style)
            {
                Padding = style != null ? style.padding : new RectOffset();
                Y = Padding.top;
            }

            internal readonly RectOffset Padding;
            internal float Y;
        }

        internal static readonly Stack<Area> Areas = new Stack<Area>();

        static GUILayoutUtility()
        {
            Reset();
        }

        // Rects stack downward inside the current area, in area coordinates.
        public static Rect GetRect(float width, float height)
        {
            Area area = Areas.Peek();
            var rect = new Rect(area.Padding.left, area.Y, width, height);
            area.Y += height;
            return rect;
        }

        internal static void Reset()
        {
            Areas.Clear();
            Areas.Push(new Area(null));
        }
    }

    public static class GUIUtility
    {
        private static Vector2 _lastMouse;

        // The frame loop's OnGUI phase: Unity calls OnGUI once per event. Here a frame has a
        // Layout event, a MouseDown/MouseUp per mouse button pressed/released this frame, a
        // MouseDrag when a held button moved, and a Repaint. Before each pass the GUI state is
        // reset as Unity does at the start of OnGUI. Mouse positions are in GUI coordinates
        // (origin top-left).
        internal static void StandInOnGUI(Action invokeAll)
        {
            Vector2 mouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            var events = new List<Event> { new Event { type = EventType.Layout, mousePosition = mouse } };
            for (int button = 0; button < 3; button++)
            {
                if (Input.GetMouseButtonDown(button))
                {
                    events.Add(new Event { type = EventType.MouseDown, mousePosition = mouse, button = button });
                }
                else if (Input.GetMouseButton(button) && mouse != _lastMouse)
                {
                    events.Add(new Event { type = EventType.MouseDrag, mousePosition = mouse, button = button });
                }
                if (Input.GetMouseButtonUp(button))
                {
                    events.Add(new Event { type = EventType.MouseUp, mousePosition = mouse, button = button });
                }
            }
            events.Add(new Event { type = EventType.Repaint, mousePosition = mouse });
            _lastMouse = mouse;

            try
            {
                foreach (Event e in events)
                {
                    Event.current = e;
                    GUI.ResetState();
                    GUILayoutUtility.Reset();
                    invokeAll();
                }
            }
            finally
            {
                Event.current = null;
            }
        }
    }
}
