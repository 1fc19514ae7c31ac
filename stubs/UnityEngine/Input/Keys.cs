// Stand-in only (not Unity API): the player's input feed for the Input System and IMGUI.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.StandIn
{
    /// <summary>
    /// The player's keys, pads and clicks; each call takes effect at the start of the next frame.
    /// Names are case-insensitive:
    /// <list type="bullet">
    /// <item>keyboard: Unity's Key enum names (Enter, Escape, Space, Backspace, Tab, UpArrow, DownArrow, LeftArrow,
    /// RightArrow, LeftShift, LeftCtrl, A..Z, Digit0..Digit9 or just 0..9, F1..F12, NumpadEnter, Minus, Equals ...);</item>
    /// <item>pad buttons: pad.south, pad.east, pad.west, pad.north, pad.start, pad.select, pad.up, pad.down, pad.left,
    /// pad.right (dpad), pad.lb, pad.rb (shoulders), pad.lt, pad.rt (triggers), pad.ls, pad.rs (stick presses);</item>
    /// <item>pad sticks pushed fully one way: pad.lstick.up/down/left/right, pad.rstick.up/down/left/right;</item>
    /// <item>"pad" is Gamepad.current (else the first pad); "padN" is Gamepad.all[N], counting from 0 in the order the
    /// pads were added, as RemovePad(N) counts.</item>
    /// </list>
    /// An unknown name, or a pad that isn't there, throws ArgumentException.
    /// </summary>
    public static partial class Keys
    {
        readonly record struct Target(ButtonControl button, StickControl stick, Vector2 dir);

        sealed class Entry
        {
            public Target target;
            public float seconds, startTime;
            public bool once, started;
            public int startUpdate;
        }

        static readonly List<Entry> entries = new List<Entry>();
        static HashSet<Target> active = new HashSet<Target>();
        static readonly StringBuilder typed = new StringBuilder();
        static readonly List<Vector2> clicks = new List<Vector2>();

        /// <summary>Down for one frame, up the next.</summary>
        public static void Press(string name) => entries.Add(new Entry { target = Resolve(name), once = true });

        /// <summary>Down from the next frame until the seconds have passed (unscaled time); at least one frame.</summary>
        public static void Hold(string name, float seconds) => entries.Add(new Entry { target = Resolve(name), seconds = seconds });

        /// <summary>Characters: Keyboard.onTextInput gets each, and the focused GUI.TextField takes them.</summary>
        public static void Type(string text) => typed.Append(text);

        /// <summary>A left click at a screen point (pixels from the top left, as IMGUI counts): MouseDown then MouseUp
        /// for OnGUI, and the mouse's position and left button.</summary>
        public static void Click(float x, float y) => clicks.Add(new Vector2(x, y));

        /// <summary>Plugs in a new pad (it becomes Gamepad.current; onDeviceChange reports Added).</summary>
        public static Gamepad AddPad() => InputSystem.InputSystem.AddDevice<Gamepad>();

        /// <summary>The motor speeds last set on a pad (low, high frequency).</summary>
        public static (float low, float high) Motors(Gamepad pad) => (pad.lowMotor, pad.highMotor);

        /// <summary>Unplugs Gamepad.all[n] (onDeviceChange reports Removed).</summary>
        public static void RemovePad(int n)
        {
            var all = Gamepad.all;
            if (n < 0 || n >= all.Count) throw new ArgumentException($"There is no pad {n}: {all.Count} connected", nameof(n));
            InputSystem.InputSystem.RemoveDevice(all[n]);
        }

        static ArgumentException Unknown(string name) => new ArgumentException(
            $"Unknown key or button name '{name}'. Use a Key name (Enter, Escape, Space, UpArrow, A ...), or pad.south/east/west/north/" +
            "start/select/up/down/left/right/lb/rb/lt/rt/ls/rs, pad.lstick.up/down/left/right, pad.rstick.*; padN.* for pad N.", nameof(name));

        static Target Resolve(string name)
        {
            string n = name?.Trim().ToLowerInvariant() ?? "";
            if (n.Length == 0) throw Unknown(name);
            if (n.StartsWith("pad"))
            {
                int dot = n.IndexOf('.');
                string head = dot < 0 ? n : n.Substring(0, dot), rest = dot < 0 ? "" : n.Substring(dot + 1);
                var all = Gamepad.all;
                Gamepad pad;
                if (head == "pad") pad = Gamepad.current ?? (all.Count > 0 ? all[0] : null);
                else if (int.TryParse(head.Substring(3), out int i) && i >= 0) pad = i < all.Count ? all[i] : null;
                else throw Unknown(name);
                if (pad == null) throw new ArgumentException($"'{name}': that pad is not connected ({all.Count} connected; Keys.AddPad() adds one)", nameof(name));
                ButtonControl b = rest switch
                {
                    "south" => pad.buttonSouth, "east" => pad.buttonEast, "west" => pad.buttonWest, "north" => pad.buttonNorth,
                    "start" => pad.startButton, "select" => pad.selectButton,
                    "up" => pad.dpad.up, "down" => pad.dpad.down, "left" => pad.dpad.left, "right" => pad.dpad.right,
                    "lb" => pad.leftShoulder, "rb" => pad.rightShoulder, "lt" => pad.leftTrigger, "rt" => pad.rightTrigger,
                    "ls" => pad.leftStickButton, "rs" => pad.rightStickButton,
                    _ => null
                };
                if (b != null) return new Target(b, null, default);
                string[] parts = rest.Split('.');
                StickControl stick = parts.Length != 2 ? null : parts[0] == "lstick" ? pad.leftStick : parts[0] == "rstick" ? pad.rightStick : null;
                Vector2 dir = parts.Length != 2 ? default : parts[1] switch
                {
                    "up" => Vector2.up, "down" => Vector2.down, "left" => Vector2.left, "right" => Vector2.right, _ => default
                };
                if (stick == null || dir == default) throw Unknown(name);
                return new Target(null, stick, dir);
            }
            Key key = Key.None;
            if (n.Length == 1 && char.IsDigit(n[0])) key = Key.Digit0 + (n[0] == '0' ? 0 : n[0] - '0' - 10);
            else if (char.IsLetter(n[0]) && !Enum.TryParse(n, true, out key)) throw Unknown(name);
            if (key == Key.None) throw Unknown(name);
            var keyboard = Keyboard.current ?? throw new ArgumentException($"'{name}': no keyboard is connected", nameof(name));
            return new Target(keyboard[key], null, default);
        }

        /// <summary>Called by InputSystem.StandInBeginFrame: clicks, presses and holds, then typed characters.</summary>
        internal static void StandInApply()
        {
            int update = InputSystem.InputSystem.StandInUpdate;
            float now = Time.unscaledTime;
            var mouse = Mouse.current;
            foreach (var c in clicks)
            {
                if (mouse != null)
                {
                    var p = new Vector2(c.x, Screen.height - c.y);
                    mouse.delta.Set(mouse.delta.ReadValue() + p - mouse.position.ReadValue());
                    mouse.position.Set(p);
                    entries.Add(new Entry { target = new Target(mouse.leftButton, null, default), once = true });
                }
                GUI.StandInQueueMouse(new Event(EventType.MouseDown, c) { button = 0, clickCount = 1 });
                GUI.StandInQueueMouse(new Event(EventType.MouseUp, c) { button = 0, clickCount = 1 });
            }
            clicks.Clear();

            var nowActive = new HashSet<Target>();
            entries.RemoveAll(e =>
            {
                if (!e.started) { e.started = true; e.startUpdate = update; e.startTime = now; }
                if (update > e.startUpdate && (e.once || now - e.startTime >= e.seconds)) return true;
                nowActive.Add(e.target);
                return false;
            });
            foreach (var t in active) if (!nowActive.Contains(t)) Apply(t, nowActive);
            foreach (var t in nowActive) if (!active.Contains(t)) Apply(t, nowActive);
            active = nowActive;

            if (typed.Length == 0) return;
            var keyboard = Keyboard.current;
            foreach (char ch in typed.ToString())
            {
                keyboard?.StandInText(ch);
                GUI.StandInQueueKey(new Event(EventType.KeyDown, GUI.StandInMouse) { character = ch });
            }
            typed.Clear();
        }

        static void Apply(Target t, HashSet<Target> on)
        {
            if (t.button != null) { t.button.Set(on.Contains(t) ? 1f : 0f); return; }
            Vector2 v = Vector2.zero;
            foreach (var o in on) if (o.stick == t.stick) v += o.dir;
            t.stick.Set(new Vector2(Mathf.Clamp(v.x, -1f, 1f), Mathf.Clamp(v.y, -1f, 1f)));
        }
    }
}
