using System.Collections.Generic;
using Steamworks;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Utilities;

namespace ZalveZo
{
    // Keeps every control name on screen in sync with the pad in use.
    [DefaultExecutionOrder(-1000)]
    public class InputPrompts : MonoBehaviour
    {
        public static bool UsingPad { get; private set; }
        public static PadStyle Style { get; private set; }

        // Whether this is a Steam Deck. ForStyle, when set, names the
        // controller whose labels are wanted instead of the one in use.
        static bool onDeck;
        public static bool OnDeck { get { return onDeck; } }
        public static PadStyle? ForStyle;

        public static PadStyle StyleOf(Gamepad pad)
        {
            if (pad == null)             return Style;
            if (pad is UnityEngine.InputSystem.DualShock.DualShockGamepad)
                                         return PadStyle.PlayStation;
            return onDeck ? PadStyle.SteamDeck : PadStyle.Xbox;
        }

        // The moment a control on this pad last went down, in seconds since
        // startup. -inf when it never has.
        static readonly Dictionary<int, float> pressedAt = new Dictionary<int, float>();
        public static float LastPressed(Gamepad pad)
        {
            return pad != null && pressedAt.TryGetValue(pad.deviceId, out var at)
                ? at : float.NegativeInfinity;
        }

        // The stick read as the key a screen would have read instead of it.
        // Cleared every frame like the dpad's wasPressedThisFrame.
        public static bool StickUp    { get; private set; }
        public static bool StickDown  { get; private set; }
        public static bool StickLeft  { get; private set; }
        public static bool StickRight { get; private set; }

        // Any button on a pad went down this frame. What a screen waiting for
        // one tests, since it can't say which button it will want next.
        public static bool PadPressed { get; private set; }
        static bool padPressSeen;

        // Past this the stick is a direction to point in, not a sideways jiggle.
        const float Threshold = 0.55f;
        const float RepeatDelay = 0.4f;
        const float RepeatEvery = 0.12f;
        Vector2Int held;
        float nextRepeat;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Create()
        {
            var go = new GameObject("InputPrompts");
            Object.DontDestroyOnLoad(go);
            go.AddComponent<InputPrompts>();
            InputSystem.onAnyButtonPress.Call(control =>
            {
                if (control.device is not Gamepad) return;
                padPressSeen = true;
                pressedAt[control.device.deviceId] = Time.realtimeSinceStartup;
            });

            // A Steam Deck by the settings' say or by Steam's own report.
            onDeck = GameSettings.OnSteamDeck || (SteamPlatform.Running
                       && SteamUtils.IsRunningOnSteamHardware() == ESteamHardwareType.k_ESteamHardwareType_SteamDeck);
            if (onDeck) { UsingPad = true; Style = PadStyle.SteamDeck; }

            // A pad forced from the command line: -neonPad xbox|playstation|steamdeck
            var i = System.Array.IndexOf(DevArgs.All, "-neonPad");
            if (i >= 0 && i + 1 < DevArgs.All.Length
                && System.Enum.TryParse<PadStyle>(DevArgs.All[i + 1], true, out var pretend))
            {
                UsingPad = true;
                Style = pretend;
                onDeck = pretend == PadStyle.SteamDeck;
            }
        }

        void Update()
        {
            // The first key switches back, whatever it does; the first button
            // or a flick of the stick switches the glyphs.
            if (Keyboard.current?.anyKey.wasPressedThisFrame == true
                || Mouse.current?.leftButton.wasPressedThisFrame == true)
                UsingPad = false;

            PadPressed = padPressSeen;
            padPressSeen = false;

            StickRight = StickLeft = StickDown = StickUp = false;
            var pad = Gamepad.current;
            if (pad == null) return;
            var stick = pad.leftStick.ReadValue();

            if (PadPressed || stick.sqrMagnitude > Threshold * Threshold)
            {
                UsingPad = true;
                var style = onDeck ? PadStyle.SteamDeck
                      : pad is UnityEngine.InputSystem.DualShock.DualShockGamepad
                            ? PadStyle.PlayStation : PadStyle.Xbox;
                if (!OnDeck) Style = style;
            }

            // The stick's stronger axis past the threshold is one step; held,
            // it repeats.
            var dir = Vector2Int.zero;
            if (Mathf.Abs(stick.y) >= Mathf.Abs(stick.x))
            {
                if      (stick.y >  Threshold) dir.y =  1;
                else if (stick.y < -Threshold) dir.y = -1;
            }
            else
            {
                if      (stick.x >  Threshold) dir.x =  1;
                else if (stick.x < -Threshold) dir.x = -1;
            }

            var fire = false;
            if (dir != held)
            {
                held = dir;
                fire = dir != Vector2Int.zero;
                nextRepeat = Time.unscaledTime + RepeatDelay;
            }
            else if (dir != Vector2Int.zero && Time.unscaledTime >= nextRepeat)
            {
                fire = true;
                nextRepeat = Time.unscaledTime + RepeatEvery;
            }
            if (!fire) return;

            StickUp    = dir.y >  0;
            StickDown  = dir.y <  0;
            StickLeft  = dir.x <  0;
            StickRight = dir.x >  0;
        }

        // The dpad alongside the stick, for screens that poll a specific pad.
        public static bool Up(Gamepad pad)    => pad?.dpad.up.wasPressedThisFrame    == true || StickUp;
        public static bool Down(Gamepad pad)  => pad?.dpad.down.wasPressedThisFrame  == true || StickDown;
        public static bool Left(Gamepad pad)  => pad?.dpad.left.wasPressedThisFrame  == true || StickLeft;
        public static bool Right(Gamepad pad) => pad?.dpad.right.wasPressedThisFrame == true || StickRight;

        static string Pad(string xbox, string playStation, string deck)
        {
            var style = ForStyle ?? Style;
            return style == PadStyle.PlayStation ? playStation
                 : style == PadStyle.SteamDeck   ? deck
                 :                                 xbox;
        }

        public static string Confirm       => Pad("(A)",   "CROSS",    "A");
        public static string Back          => Pad("(B)",   "CIRCLE",   "B");
        public static string Respawn       => Pad("(Y)",   "TRIANGLE", "Y");
        public static string Camera        => Pad("(X)",   "SQUARE",   "X");
        public static string Pause         => Pad("START", "OPTIONS",  "MENU");
        public static string View          => Pad("VIEW",  "CREATE",   "VIEW");
        public static string LeftStickClick  => Pad("LS", "L3", "L3");
        public static string RightStickClick => Pad("RS", "R3", "R3");
        public static string Triggers      => Pad("RT LT", "R2 L2", "R2 L2");
        public static string Bumpers       => Pad("LB RB", "L1 R1", "L1 R1");
        public static string Stick         => "L-STICK";
        // One trigger or one bumper on its own.
        public static string RightTrigger => Pad("RT", "R2", "R2");
        public static string LeftTrigger  => Pad("LT", "L2", "L2");
        public static string LeftBumper   => Pad("LB", "L1", "L1");
        public static string RightBumper  => Pad("RB", "R1", "R1");

        public static string NameOf(Gamepad pad)
        {
            switch (StyleOf(pad))
            {
                case PadStyle.PlayStation: return "PLAYSTATION PAD";
                case PadStyle.SteamDeck:   return "STEAM DECK CONTROLS";
                default:                   return "XBOX PAD";
            }
        }
        public static string PadName => Pad("XBOX PAD", "PLAYSTATION PAD", "STEAM DECK");

        // What a screen should say when the answer is either.
        public static string Either(string keyboard, string pad) => UsingPad ? pad : keyboard;
    }
}
