using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ZalveZo {
    /// <summary>Player controls for a craft. In a two-player race each seat is bound to its own
    /// gamepad; the keyboard drives seat one unless it is not on the deck. Outside two-player
    /// races the keyboard and the current gamepad drive seat one.</summary>
    public class PlayerCraftInput : ICraftInput {
        /// <summary>
        /// Seat bindings are static, shared by every instance and kept across races until
        /// ForgetSeats.
        /// </summary>
        static readonly Gamepad[] seatPads = new Gamepad[2];
        static readonly bool[] hadPad = new bool[2];
        public readonly int Seat;
        float steerSmoothed;
        /// <summary>TakeSeats has been called and LeaveSeats has not since.</summary>
        static bool seated;
        /// <summary>While set, no input is read.</summary>
        public static bool Suspended;

        public PlayerCraftInput(int seat = 0) => Seat = seat;

        static bool PlayerOneHasKeyboard => !InputPrompts.OnDeck;

        static readonly List<Gamepad> present = new List<Gamepad>();
        static float lastLook;

        static List<Gamepad> TwoPads() {
            var pads = new List<Gamepad>(Gamepad.all);
            if (pads.Count > 2) {
                // With more than two connected, the two pressed most recently are the players
                var order = new List<Gamepad>(pads);
                pads.Sort((a, b) => InputPrompts.LastPressed(b).CompareTo(InputPrompts.LastPressed(a)));
                pads.RemoveRange(2, pads.Count - 2);
                // The two most recently pressed pads are kept, then put back in connection order,
                // so the earlier connected one always takes seat one.
                pads.Sort((a, b) => order.IndexOf(a).CompareTo(order.IndexOf(b))); // back to connection order
            }
            return pads;
        }

        static Gamepad Choose(int seat) {
            // Two pads take a seat each; a lone pad takes the seat the keyboard does not hold
            var pads = TwoPads();
            if (pads.Count >= 2) return pads[seat];
            // A single pad goes to seat two when the keyboard is on seat one, and to seat one
            // otherwise. With no pads both seats get null.
            if (pads.Count == 1 && (seat == 1) == PlayerOneHasKeyboard) return pads[0];
            return null;
        }

        /// <summary>
        /// A seat is empty when it has no pad or its pad has been disconnected.
        /// </summary>
        static bool Empty(int s) => seatPads[s] == null || !seatPads[s].added;

        /// <summary>Binds the seats on the way into a race. Seats whose pad is still connected
        /// keep it; empty seats are filled from the connected pads, but a seated pad is never
        /// handed over to the other seat.</summary>
        public static void TakeSeats() {
            for (int i = 0; i < 2; i++)
                if (Empty(i)) seatPads[i] = null;
            // The pairing is chosen afresh only when both seats are empty; otherwise a surviving
            // pad keeps its seat.
            if (seatPads[0] == null && seatPads[1] == null)
                for (int i = 0; i < 2; i++) seatPads[i] = Choose(i);
            // Back-fill alone: a survivor whose partner just left keeps the seat, and another
            // connected pad takes the empty one
            for (int i = 1; i >= 0; i--) {
                if (seatPads[i] != null) continue;
                if (i == 0 && PlayerOneHasKeyboard) continue; // the keyboard owns one
                foreach (var p in TwoPads())
                    if (p != seatPads[1 - i]) { seatPads[i] = p; break; }
            }
            // This snapshot serves Reseat: which seats started with a pad, which pads were
            // connected, and the time from which presses count.
            for (int i = 0; i < 2; i++) hadPad[i] = seatPads[i] != null;
            seated = true;
            present.Clear(); present.AddRange(Gamepad.all);
            lastLook = Time.realtimeSinceStartup;
        }

        /// <summary>Back to the menus: the seats stay bound until the next TakeSeats.</summary>
        public static void LeaveSeats() => seated = false;

        /// <summary>Drops every seat binding.</summary>
        public static void ForgetSeats() {
            seatPads[0] = seatPads[1] = null;
            hadPad[0] = hadPad[1] = false;
        }

        /// <summary>Called during a two-player race. A newly connected pad, or an unseated one
        /// pressed since the last call, goes into an empty seat; a filled seat is never taken.</summary>
        public static void Reseat() {
            if (!seated || !RaceManager.TwoPlayerRace) return;
            foreach (var p in Gamepad.all) {
                bool arrived = !present.Contains(p);
                // Only pads not already seated count as touched, and a press before the previous
                // call is ignored.
                bool touched = p != seatPads[0] && p != seatPads[1] &&
                    InputPrompts.LastPressed(p) > lastLook;
                if (!arrived && !touched) continue;
                // Seat two is tried first, and each pad fills at most one seat.
                for (int i = 1; i >= 0; i--) {
                    if (!Empty(i)) continue;
                    // Moving a pad here clears it from the other seat, so a pad is never bound
                    // twice.
                    if (seatPads[1 - i] == p) seatPads[1 - i] = null;
                    seatPads[i] = p; hadPad[i] = true;
                    break;
                }
            }
            present.Clear(); present.AddRange(Gamepad.all);
            lastLook = Time.realtimeSinceStartup;
        }

        /// <summary>The pad driving a seat, or null when the seat has none.</summary>
        public static Gamepad PadFor(int seat) {
            // Outside two-player races, seat one follows Gamepad.current and seat two has no pad.
            if (!RaceManager.TwoPlayerRace) return seat == 0 ? Gamepad.current : null;
            if (seat < 0 || seat > 1) return null;
            // Before TakeSeats the seats are previewed from the connected pads without binding
            // them.
            if (!seated) return Choose(seat);
            return Empty(seat) ? null : seatPads[seat];
        }

        /// <summary>The seat had a pad in this race and it has been disconnected.</summary>
        public static bool PadLost(int seat) => seated && RaceManager.TwoPlayerRace &&
            seat >= 0 && seat <= 1 && hadPad[seat] && Empty(seat);

        public static Keyboard KeyboardFor(int seat) => seat == 0 ? Keyboard.current : null;

        /// <summary>A pad is available for the second player: one besides seat one's pad, and
        /// when the keyboard is not on the deck, at least two pads in all.</summary>
        public static bool SecondPadReady {
            get {
                int others = 0;
                foreach (var p in Gamepad.all) if (p != seatPads[0]) others++;
                // When the keyboard is not seat one's, seat one needs a pad of its own, so two
                // must be connected.
                if (!PlayerOneHasKeyboard) return others >= 1 && Gamepad.all.Count >= 2;
                return others >= 1;
            }
        }

        public CraftControls Read(HoverCraft craft) {
            CraftControls c = default;
            // The smoothed steer is reset so steering restarts from centre.
            if (Suspended) { steerSmoothed = 0f; return c; }
            var kb = KeyboardFor(Seat);
            var pad = PadFor(Seat);
            float steer = 0f;
            if (kb != null) {
                var st = GameSettings.Current;
                bool Held(BindAction a) => kb[st.KeyFor(a)].isPressed;
                // The arrow keys and left Shift work alongside whatever key is bound.
                if (Held(BindAction.Thrust) || kb.upArrowKey.isPressed) c.Throttle = 1f;
                if (Held(BindAction.Brake) || kb.downArrowKey.isPressed) c.Brake = 1f;
                if (Held(BindAction.SteerLeft) || kb.leftArrowKey.isPressed) steer -= 1f;
                if (Held(BindAction.SteerRight) || kb.rightArrowKey.isPressed) steer += 1f;
                if (Held(BindAction.AirbrakeLeft)) c.AirbrakeLeft = 1f;
                if (Held(BindAction.AirbrakeRight)) c.AirbrakeRight = 1f;
                if (Held(BindAction.Boost) || kb.leftShiftKey.isPressed) c.Boost = true;
            }
            if (pad != null) {
                // Keyboard and pad combine, and the stronger value wins.
                c.Throttle = Mathf.Max(c.Throttle, pad.rightTrigger.ReadValue());
                c.Brake = Mathf.Max(c.Brake, pad.leftTrigger.ReadValue());
                float stick = pad.leftStick.ReadValue().x;
                // Stick movement under 0.08 is ignored. Keyboard and stick add together before the
                // clamp below.
                if (Mathf.Abs(stick) > 0.08f) steer += stick;
                if (pad.leftShoulder.isPressed) c.AirbrakeLeft = 1f;
                if (pad.rightShoulder.isPressed) c.AirbrakeRight = 1f;
                if (pad.buttonSouth.isPressed) c.Boost = true;
            }
            steer = Mathf.Clamp(steer, -1f, 1f);
            // Steer moves at most 6 units per second: centre to full lock takes about 0.17 s, lock
            // to lock about 0.33 s.
            steerSmoothed = Mathf.MoveTowards(steerSmoothed, steer, Time.fixedDeltaTime * 6f);
            c.Steer = steerSmoothed;
            return c;
        }

        /// <summary>The seat's throttle is held: the thrust key, the up arrow, or the right
        /// trigger past halfway.</summary>
        public static bool ThrottleHeldBy(int seat) {
            if (Suspended) return false;
            var kb = KeyboardFor(seat);
            if (kb != null && (kb[GameSettings.Current.KeyFor(BindAction.Thrust)].isPressed ||
                kb.upArrowKey.isPressed)) return true;
            // A trigger counts only past halfway, and with no pad the value is 0.
            return (PadFor(seat)?.rightTrigger.ReadValue() ?? 0f) > 0.5f;
        }

        public static bool RespawnPressedBy(int seat) {
            if (Suspended) return false;
            var kb = KeyboardFor(seat);
            if (kb != null && kb[GameSettings.Current.KeyFor(BindAction.Respawn)].wasPressedThisFrame) return true;
            return PadFor(seat)?.buttonNorth.wasPressedThisFrame ?? false;
        }

        public static bool CameraPressedBy(int seat) {
            var kb = KeyboardFor(seat);
            if (kb != null && kb[GameSettings.Current.KeyFor(BindAction.Camera)].wasPressedThisFrame) return true;
            return PadFor(seat)?.buttonWest.wasPressedThisFrame ?? false;
        }

        public static bool RespawnPressed => RespawnPressedBy(0);
        public static bool CameraPressed => CameraPressedBy(0);
        /// <summary>
        /// Back and confirm read the keyboard and Gamepad.current, whatever the seats.
        /// </summary>
        public static bool BackPressed =>
            (Keyboard.current?.escapeKey.wasPressedThisFrame ?? false) ||
            (Gamepad.current?.selectButton.wasPressedThisFrame ?? false);
        public static bool ConfirmPressed =>
            (Keyboard.current?.enterKey.wasPressedThisFrame ?? false) ||
            (Gamepad.current?.startButton.wasPressedThisFrame ?? false);
    }
}
