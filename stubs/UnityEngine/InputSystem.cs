// Stand-in for UnityEngine.InputSystem (Keyboard.current, InputAction, InputActionReference): reads the
// same key state as the legacy Input (StandInLoop.Press/Hold/Release). A binding "<Keyboard>/name"
// or "<Mouse>/leftButton|rightButton|middleButton" maps to the matching KeyCode.
using System;

namespace UnityEngine.InputSystem
{
    public enum InputActionType
    {
        Value,
        Button,
        PassThrough
    }

    public class KeyControl
    {
        private readonly KeyCode m_Key;

        internal KeyControl(KeyCode key)
        {
            m_Key = key;
        }

        public bool wasPressedThisFrame => Input.GetKeyDown(m_Key);
    }

    public class Keyboard
    {
        private static readonly Keyboard s_Current = new Keyboard();

        /// <summary>
        /// Unity's Keyboard.current is null when no keyboard is present, but this stub always
        /// returns the same instance, and it only offers escapeKey.
        /// </summary>
        public static Keyboard current => s_Current;

        public KeyControl escapeKey { get; } = new KeyControl(KeyCode.Escape);
    }

    public class InputAction
    {
        private readonly KeyCode m_Key;

        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null)
        {
            this.name = name;
            this.type = type;
            m_Key = Parse(binding);
        }

        public string name { get; }
        public InputActionType type { get; }

        /// <summary>
        /// Unlike Unity, where an action reports nothing until Enable() is called, this stub
        /// answers at once from the key state and has no Enable at all.
        /// </summary>
        public bool WasPressedThisFrame() => m_Key != KeyCode.None && Input.GetKeyDown(m_Key);

        private static KeyCode Parse(string binding)
        {
            if (string.IsNullOrEmpty(binding)) return KeyCode.None;
            int slash = binding.IndexOf('/');
            string device = slash > 0 ? binding.Substring(0, slash) : "";
            string control = slash >= 0 ? binding.Substring(slash + 1) : binding;
            if (device == "<Mouse>")
            {
                switch (control)
                {
                    case "leftButton": return KeyCode.Mouse0;
                    case "rightButton": return KeyCode.Mouse1;
                    case "middleButton": return KeyCode.Mouse2;
                    default: return KeyCode.None;
                }
            }
            if (control == "enter") return KeyCode.Return;
            if (control.StartsWith("digit", StringComparison.Ordinal) && control.Length == 6) control = "Alpha" + control[5];
            return Enum.TryParse(control, true, out KeyCode key) ? key : KeyCode.None;
        }
    }

    public class InputActionReference : ScriptableObject
    {
        public InputAction action { get; private set; }

        public static InputActionReference Create(InputAction action)
        {
            InputActionReference reference = CreateInstance<InputActionReference>();
            reference.action = action;
            return reference;
        }
    }
}
