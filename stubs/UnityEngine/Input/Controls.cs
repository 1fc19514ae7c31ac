// Stand-in for the Input System's controls: values set by InputSystem.StandInBeginFrame, read back by the game.
using System;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public partial class InputControl
    {
        public string name { get; internal set; }
        public string displayName { get; internal set; }
        public InputDevice device { get; internal set; }
        public InputControl parent { get; internal set; }
        public string path => parent == null ? "/" + name : parent.path + "/" + name;
        public override string ToString() => $"{GetType().Name}:{path}";

        internal T Child<T>(string childName, string display = null) where T : InputControl, new()
        {
            var c = new T { name = childName, displayName = display ?? childName, parent = this, device = this as InputDevice ?? device };
            c.Made();
            return c;
        }

        internal virtual void Made() { }
    }

    public abstract partial class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public partial class AxisControl : InputControl<float>
    {
        internal float current;
        public override float ReadValue() => current;

        internal virtual void Set(float v)
        {
            if (v != current) device?.StandInTouched();
            current = v;
        }
    }

    /// <summary>A button: pressed at half way (0.5); the press and release are remembered for the frame they happened in.</summary>
    public partial class ButtonControl : AxisControl
    {
        public float pressPoint = -1f;
        internal int pressedUpdate = -1, releasedUpdate = -1;
        internal bool synthetic;

        public float pressPointOrDefault => pressPoint > 0f ? pressPoint : 0.5f;
        public bool isPressed => current >= pressPointOrDefault;
        public bool wasPressedThisFrame => pressedUpdate == InputSystem.StandInUpdate;

        internal override void Set(float v)
        {
            bool was = isPressed;
            base.Set(v);
            if (was == isPressed) return;
            if (isPressed) pressedUpdate = InputSystem.StandInUpdate;
            else releasedUpdate = InputSystem.StandInUpdate;
            Changed(isPressed);
            if (isPressed && !synthetic) InputSystem.StandInButtonPressed(this);
        }

        internal virtual void Changed(bool down) { }
    }

    public partial class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }

        internal override void Changed(bool down)
        {
            if (device != Keyboard.current) return;
            GUI.StandInQueueKey(new Event(down ? EventType.KeyDown : EventType.KeyUp, GUI.StandInMouse) { keyCode = ToKeyCode(keyCode) });
        }

        static KeyCode ToKeyCode(Key key)
        {
            if (key == Key.Enter) return KeyCode.Return;
            string n = ((int)key >= 1 && (int)key <= Keyboard.KeyCount ? Keyboard.KeyNames[(int)key - 1] : key.ToString())
                .Replace("Digit", "Alpha").Replace("Ctrl", "Control").Replace("Numpad", "Keypad").Replace("Backquote", "BackQuote")
                .Replace("Meta", "Windows").Replace("NumLock", "Numlock").Replace("PrintScreen", "Print").Replace("ContextMenu", "Menu");
            return Enum.TryParse(n, out KeyCode code) ? code : KeyCode.None;
        }
    }

    /// <summary>Pressed while any key of its keyboard is.</summary>
    public partial class AnyKeyControl : ButtonControl
    {
        internal override void Made() => synthetic = true;
    }

    public partial class Vector2Control : InputControl<Vector2>
    {
        public AxisControl x { get; private set; }
        public AxisControl y { get; private set; }
        public override Vector2 ReadValue() => new Vector2(x.current, y.current);

        internal override void Made()
        {
            x = Child<AxisControl>("x", "X");
            y = Child<AxisControl>("y", "Y");
        }

        internal virtual void Set(Vector2 v)
        {
            x.Set(v.x);
            y.Set(v.y);
        }
    }

    /// <summary>A vector with up/down/left/right buttons beside it: a stick's or a dpad's.</summary>
    public abstract class DirectionsControl : Vector2Control
    {
        public ButtonControl up { get; private set; }
        public ButtonControl down { get; private set; }
        public ButtonControl left { get; private set; }
        public ButtonControl right { get; private set; }

        internal override void Made()
        {
            base.Made();
            up = Child<ButtonControl>("up", "Up"); down = Child<ButtonControl>("down", "Down");
            left = Child<ButtonControl>("left", "Left"); right = Child<ButtonControl>("right", "Right");
        }
    }

    /// <summary>A stick; its up/down/left/right read as buttons from the stick's value.</summary>
    public partial class StickControl : DirectionsControl
    {
        internal override void Made()
        {
            base.Made();
            up.synthetic = down.synthetic = left.synthetic = right.synthetic = true;
        }

        internal override void Set(Vector2 v)
        {
            base.Set(v);
            up.Set(Mathf.Max(0f, v.y)); down.Set(Mathf.Max(0f, -v.y));
            left.Set(Mathf.Max(0f, -v.x)); right.Set(Mathf.Max(0f, v.x));
        }
    }

    /// <summary>A dpad: four buttons, read together as a vector.</summary>
    public partial class DpadControl : DirectionsControl
    {
        public override Vector2 ReadValue() => new Vector2(right.current - left.current, up.current - down.current);

        internal override void Set(Vector2 v)
        {
            up.Set(v.y > 0f ? 1f : 0f); down.Set(v.y < 0f ? 1f : 0f);
            left.Set(v.x < 0f ? 1f : 0f); right.Set(v.x > 0f ? 1f : 0f);
            base.Set(ReadValue());
        }
    }
}
