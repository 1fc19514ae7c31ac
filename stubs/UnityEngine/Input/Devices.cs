// Stand-in for the Input System's devices: Keyboard, Gamepad (and DualShockGamepad), Mouse.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None = 0, Space = 1, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, OEM1, OEM2, OEM3, OEM4, OEM5,
        AltGr = RightAlt, LeftWindows = LeftMeta, RightWindows = RightMeta, LeftApple = LeftMeta, RightApple = RightMeta,
        LeftCommand = LeftMeta, RightCommand = RightMeta
    }

    public partial class InputDevice : InputControl
    {
        public const int InvalidDeviceId = 0;
        internal int updatedUpdate = -1;
        internal readonly List<ButtonControl> buttons = new List<ButtonControl>();

        public int deviceId { get; internal set; }
        public bool added { get; internal set; }
        public double lastUpdateTime { get; private set; }

        public virtual void MakeCurrent() { }
        protected virtual void OnAdded() { }
        protected virtual void OnRemoved() { }
        internal void StandInOnAdded() => OnAdded();
        internal void StandInOnRemoved() => OnRemoved();

        internal void StandInTouched()
        {
            updatedUpdate = InputSystem.StandInUpdate;
            lastUpdateTime = Time.realtimeSinceStartup;
            if (added) MakeCurrent();
        }

        internal ButtonControl Button(string controlName, string display)
        {
            var b = Child<ButtonControl>(controlName, display);
            buttons.Add(b);
            return b;
        }
    }

    public partial class Keyboard : InputDevice
    {
        public const int KeyCount = 110;
        internal static readonly string[] KeyNames = new string[KeyCount];
        static Keyboard s_current;
        readonly KeyControl[] keys = new KeyControl[KeyCount];

        public static Keyboard current { get { InputSystem.StandInEnsure(); return s_current; } private set => s_current = value; }
        public AnyKeyControl anyKey { get; }
        public ButtonControl shiftKey { get; }
        public ButtonControl ctrlKey { get; }
        public ButtonControl altKey { get; }
        public ReadOnlyArray<KeyControl> allKeys => new ReadOnlyArray<KeyControl>(keys);
        public event Action<char> onTextInput;

        static Keyboard()
        {
            for (int i = 0; i < KeyCount; i++) KeyNames[i] = Enum.GetName(typeof(Key), i + 1);
            KeyNames[(int)Key.RightAlt - 1] = "RightAlt";
            KeyNames[(int)Key.LeftMeta - 1] = "LeftMeta";
            KeyNames[(int)Key.RightMeta - 1] = "RightMeta";
        }

        public Keyboard()
        {
            for (int i = 0; i < KeyCount; i++)
            {
                var k = Child<KeyControl>(char.ToLowerInvariant(KeyNames[i][0]) + KeyNames[i].Substring(1), Display(KeyNames[i]));
                k.keyCode = (Key)(i + 1);
                keys[i] = k;
                buttons.Add(k);
            }
            anyKey = Child<AnyKeyControl>("anyKey", "Any Key");
            shiftKey = Child<ButtonControl>("shift", "Shift");
            ctrlKey = Child<ButtonControl>("ctrl", "Control");
            altKey = Child<ButtonControl>("alt", "Alt");
            shiftKey.synthetic = ctrlKey.synthetic = altKey.synthetic = true;
        }

        static string Display(string keyName)
        {
            int at = "Backquote Quote Semicolon Comma Period Slash Backslash LeftBracket RightBracket Minus Equals".Split(' ').AsSpan().IndexOf(keyName);
            if (at >= 0) return "`';,./\\[]-="[at].ToString();
            if (keyName.StartsWith("Digit")) return keyName.Substring(5);
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < keyName.Length; i++)
            {
                if (i > 0 && char.IsUpper(keyName[i]) && char.IsLower(keyName[i - 1])) sb.Append(' ');
                sb.Append(keyName[i]);
            }
            return sb.ToString();
        }

        public KeyControl this[Key key]
        {
            get
            {
                if ((int)key < 1 || (int)key > KeyCount) throw new ArgumentOutOfRangeException(nameof(key));
                return keys[(int)key - 1];
            }
        }

        /// <summary>Brings anyKey and the shift/ctrl/alt pairs up to date after key changes.</summary>
        internal void StandInSync()
        {
            bool any = false;
            foreach (var k in keys) any |= k.isPressed;
            anyKey.Set(any ? 1f : 0f);
            shiftKey.Set(Mathf.Max(leftShiftKey.current, rightShiftKey.current));
            ctrlKey.Set(Mathf.Max(leftCtrlKey.current, rightCtrlKey.current));
            altKey.Set(Mathf.Max(leftAltKey.current, rightAltKey.current));
        }

        internal void StandInText(char c) => onTextInput?.Invoke(c);

        public override void MakeCurrent() => current = this;
        protected override void OnRemoved() { if (s_current == this) s_current = null; }

        public KeyControl spaceKey => this[Key.Space]; public KeyControl enterKey => this[Key.Enter]; public KeyControl tabKey => this[Key.Tab];
        public KeyControl leftBracketKey => this[Key.LeftBracket]; public KeyControl rightBracketKey => this[Key.RightBracket]; public KeyControl minusKey => this[Key.Minus];
        public KeyControl equalsKey => this[Key.Equals]; public KeyControl aKey => this[Key.A]; public KeyControl dKey => this[Key.D];
        public KeyControl pKey => this[Key.P]; public KeyControl sKey => this[Key.S]; public KeyControl vKey => this[Key.V];
        public KeyControl wKey => this[Key.W]; public KeyControl leftShiftKey => this[Key.LeftShift]; public KeyControl rightShiftKey => this[Key.RightShift];
        public KeyControl leftAltKey => this[Key.LeftAlt]; public KeyControl rightAltKey => this[Key.RightAlt]; public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl rightCtrlKey => this[Key.RightCtrl]; public KeyControl escapeKey => this[Key.Escape]; public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow]; public KeyControl upArrowKey => this[Key.UpArrow]; public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl backspaceKey => this[Key.Backspace]; public KeyControl pageDownKey => this[Key.PageDown]; public KeyControl pageUpKey => this[Key.PageUp];
        public KeyControl deleteKey => this[Key.Delete]; public KeyControl numpadEnterKey => this[Key.NumpadEnter];    }

    public partial class Gamepad : InputDevice
    {
        static Gamepad s_current;
        static readonly List<Gamepad> s_all = new List<Gamepad>();
        static Gamepad[] s_allArray = new Gamepad[0];
        internal float lowMotor, highMotor;

        public static Gamepad current { get { InputSystem.StandInEnsure(); return s_current; } private set => s_current = value; }
        public static ReadOnlyArray<Gamepad> all { get { InputSystem.StandInEnsure(); return new ReadOnlyArray<Gamepad>(s_allArray); } }

        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl buttonNorth { get; }
        public ButtonControl startButton { get; }
        public ButtonControl selectButton { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
        public ButtonControl leftTrigger { get; }
        public ButtonControl rightTrigger { get; }
        public ButtonControl leftStickButton { get; }
        public ButtonControl rightStickButton { get; }
        public DpadControl dpad { get; }
        public StickControl leftStick { get; }
        public StickControl rightStick { get; }

        public Gamepad()
        {
            buttonSouth = Button("buttonSouth", "Button South"); buttonEast = Button("buttonEast", "Button East");
            buttonWest = Button("buttonWest", "Button West"); buttonNorth = Button("buttonNorth", "Button North");
            startButton = Button("start", "Start"); selectButton = Button("select", "Select");
            leftShoulder = Button("leftShoulder", "Left Shoulder"); rightShoulder = Button("rightShoulder", "Right Shoulder");
            leftTrigger = Button("leftTrigger", "Left Trigger"); rightTrigger = Button("rightTrigger", "Right Trigger");
            leftStickButton = Button("leftStickPress", "Left Stick Press"); rightStickButton = Button("rightStickPress", "Right Stick Press");
            dpad = Child<DpadControl>("dpad", "D-Pad");
            buttons.AddRange(new[] { dpad.up, dpad.down, dpad.left, dpad.right });
            leftStick = Child<StickControl>("leftStick", "Left Stick");
            rightStick = Child<StickControl>("rightStick", "Right Stick");
        }

        public ButtonControl this[GamepadButton button] => button switch
        {
            GamepadButton.DpadUp => dpad.up, GamepadButton.DpadDown => dpad.down, GamepadButton.DpadLeft => dpad.left,
            GamepadButton.DpadRight => dpad.right, GamepadButton.North => buttonNorth, GamepadButton.East => buttonEast,
            GamepadButton.South => buttonSouth, GamepadButton.West => buttonWest, GamepadButton.LeftStick => leftStickButton,
            GamepadButton.RightStick => rightStickButton, GamepadButton.LeftShoulder => leftShoulder,
            GamepadButton.RightShoulder => rightShoulder, GamepadButton.Start => startButton, GamepadButton.Select => selectButton,
            GamepadButton.LeftTrigger => leftTrigger, GamepadButton.RightTrigger => rightTrigger,
            _ => throw new ArgumentOutOfRangeException(nameof(button))
        };

        /// <summary>Kept as set (read back with UnityEngine.StandIn.Keys.Motors); nothing shakes.</summary>
        public virtual void SetMotorSpeeds(float lowFrequency, float highFrequency) { lowMotor = lowFrequency; highMotor = highFrequency; }

        public override void MakeCurrent() => current = this;

        protected override void OnAdded()
        {
            s_all.Add(this);
            s_allArray = s_all.ToArray();
        }

        protected override void OnRemoved()
        {
            if (s_current == this) s_current = null;
            s_all.Remove(this);
            s_allArray = s_all.ToArray();
        }
    }

    public partial class Mouse : InputDevice
    {
        static Mouse s_current;
        public static Mouse current { get { InputSystem.StandInEnsure(); return s_current; } private set => s_current = value; }

        public Vector2Control position { get; }
        public Vector2Control delta { get; }
        public Vector2Control scroll { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
        public ButtonControl forwardButton { get; }
        public ButtonControl backButton { get; }

        public Mouse()
        {
            position = Child<Vector2Control>("position", "Position");
            delta = Child<Vector2Control>("delta", "Delta");
            scroll = Child<Vector2Control>("scroll", "Scroll");
            leftButton = Button("leftButton", "Left Button"); rightButton = Button("rightButton", "Right Button");
            middleButton = Button("middleButton", "Middle Button"); forwardButton = Button("forwardButton", "Forward");
            backButton = Button("backButton", "Back");
        }

        public override void MakeCurrent() => current = this;
        protected override void OnRemoved() { if (s_current == this) s_current = null; }
    }
}

namespace UnityEngine.InputSystem.DualShock
{
    public partial class DualShockGamepad : Gamepad
    {
    }
}
