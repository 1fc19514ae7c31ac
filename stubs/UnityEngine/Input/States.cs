// Stand-in for the Input System's device states (LowLevel), queued with InputSystem.QueueStateEvent.
using System;

namespace UnityEngine.InputSystem.LowLevel
{
    public interface IInputStateTypeInfo { }

    public enum GamepadButton
    {
        DpadUp = 0, DpadDown = 1, DpadLeft = 2, DpadRight = 3, North = 4, East = 5, South = 6, West = 7,
        LeftStick = 8, RightStick = 9, LeftShoulder = 10, RightShoulder = 11, Start = 12, Select = 13,
        LeftTrigger = 32, RightTrigger = 33,
    }

    /// <summary>A whole gamepad's state: button bits (by GamepadButton), sticks and triggers.</summary>
    public partial struct GamepadState : IInputStateTypeInfo
    {
        public uint buttons;
        public Vector2 leftStick;
        public Vector2 rightStick;
        public float leftTrigger;
        public float rightTrigger;

        public GamepadState WithButton(GamepadButton button, bool value = true)
        {
            if (button == GamepadButton.LeftTrigger) leftTrigger = value ? 1f : 0f;
            else if (button == GamepadButton.RightTrigger) rightTrigger = value ? 1f : 0f;
            else if (value) buttons |= 1u << (int)button;
            else buttons &= ~(1u << (int)button);
            return this;
        }

        internal void StandInApply(Gamepad pad)
        {
            for (int b = 0; b <= (int)GamepadButton.Select; b++) pad[(GamepadButton)b].Set((buttons & (1u << b)) != 0 ? 1f : 0f);
            pad.leftTrigger.Set(leftTrigger);
            pad.rightTrigger.Set(rightTrigger);
            pad.leftStick.Set(leftStick);
            pad.rightStick.Set(rightStick);
        }
    }

    /// <summary>A whole keyboard's state: which keys are down.</summary>
    public partial struct KeyboardState : IInputStateTypeInfo
    {
        ulong low, high;

        public KeyboardState(params Key[] pressedKeys) : this()
        {
            foreach (var k in pressedKeys) Set(k, true);
        }

        public void Set(Key key, bool state)
        {
            int i = (int)key;
            if (i < 64) low = state ? low | 1ul << i : low & ~(1ul << i);
            else high = state ? high | 1ul << (i - 64) : high & ~(1ul << (i - 64));
        }

        public bool Get(Key key) => (int)key < 64 ? (low & 1ul << (int)key) != 0 : (high & 1ul << ((int)key - 64)) != 0;

        internal void StandInApply(Keyboard keyboard)
        {
            for (int k = 1; k <= Keyboard.KeyCount; k++) keyboard[(Key)k].Set(Get((Key)k) ? 1f : 0f);
        }
    }
}
