// Stand-in for Unity's IMGUI Event, EventType, EventModifiers and KeyCode.
using System;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7,
        Layout = 8, Used = 12,
    }

    [Flags]
    public enum EventModifiers { None = 0 }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32, Quote = 39,
        Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270,
        KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279,
        PageUp = 280, PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305,
        LeftControl = 306, RightAlt = 307, LeftAlt = 308, RightCommand = 309, LeftCommand = 310, LeftWindows = 311,
        RightWindows = 312, AltGr = 313, Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    /// <summary>The event OnGUI is handling; null outside OnGUI. Positions are kept in screen pixels and read back
    /// in the coordinates of the current GUI.matrix, group and scroll view.</summary>
    public sealed partial class Event
    {
        public static Event current { get; set; }

        internal Vector2 screenMouse;
        public EventType type;
        public EventType rawType;
        public Vector2 delta;
        public int button;
        public int clickCount;
        public KeyCode keyCode;
        public char character;
        public EventModifiers modifiers;

        public Event() { }
        public Event(Event other)
        {
            screenMouse = other.screenMouse; type = other.type; rawType = other.rawType; delta = other.delta; button = other.button;
            clickCount = other.clickCount; keyCode = other.keyCode; character = other.character; modifiers = other.modifiers;
        }

        internal Event(EventType type, Vector2 screenMouse) { this.type = rawType = type; this.screenMouse = screenMouse; }

        public Vector2 mousePosition { get => GUI.ToLocal(screenMouse); set => screenMouse = GUI.ToScreen(value); }

        public void Use()
        {
            if (type == EventType.Repaint || type == EventType.Layout)
                Debug.LogError($"Event.Use() should not be called for events of type {type}");
            else
                type = EventType.Used;
        }

        public override string ToString() => $"Event:{type}";
    }
}
