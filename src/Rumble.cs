using UnityEngine;
using UnityEngine.InputSystem;

namespace ZalveZo
{
    /// <summary>
    /// Rumble on the player's pad: the high (right) motor answers the car's own actions —
    /// boost, scrapes, the countdown — while the low (left) motor is what the track itself
    /// feels like: the zone's surface roughness, landings and impacts. Only sent while a pad
    /// is in use (or in two-player) and the player's own input drives the craft.
    /// </summary>
    public class Rumble : MonoBehaviour
    {
        // Decay rates per second for one-shot kicks and for impacts; impacts hold before decaying.
        private const float KickDecay = 9f;
        private const float ImpactDecay = 4.5f;
        private const float ImpactHold = 0.09f;
        private const float LandingAir = 0.35f; // seconds airborne before a landing is felt

        private RaceManager race;
        private HoverCraft craft;
        private RacerState me;
        private int seat;

        private float kickLow, kickHigh;
        private float hitLow, hitHigh, hitHold;
        private float airPeak;
        private int lastCount = -1;
        private float lastPadFlash;
        private bool launchSeen, jumpSeen;

        private Gamepad sentTo;
        private float sentLow, sentHigh;
        private float logTimer;
        private string logState;

        private static readonly bool Log = DevArgs.Has("-neonRumbleLog");

        public void Init(RaceManager race, int seat)
        {
            this.race = race;
            this.seat = seat;
            me = race.Seat(seat);
            craft = me.Craft;
            craft.Impact += (strength, _) =>
            {
                if (!Running) return;
                // Impacts under 4 m/s all map to t = 0 and those over 25 to t = 1. At 14.5 m/s, t
                // = 0.5 gives low 0.775, high 0.65 and a 0.12 s hold.
                float t = Mathf.InverseLerp(4f, 25f, strength);
                hitLow = Mathf.Max(hitLow, Mathf.Lerp(0.55f, 1f, t));
                hitHigh = Mathf.Max(hitHigh, Mathf.Lerp(0.3f, 1f, t));
                // The hold is set, not maxed, so the latest impact decides how long both motors
                // stay before decaying.
                hitHold = Mathf.Lerp(0.06f, 0.18f, t);
                if (Log) Debug.Log($"[ZalveZo] Rumble impact {strength:F0} m/s: kick low {hitLow:F2} high {hitHigh:F2} at {race.RaceTime:F2} s");
            };
        }

        /// <summary>
        /// Only during the countdown and the race, and not while paused or frozen.
        /// </summary>
        private bool Running
        {
            get
            {
                var phase = race.Phase;
                return (phase == RacePhase.Countdown || phase == RacePhase.Racing) && !PauseMenu.Paused && !race.Frozen;
            }
        }

        private void Kick(float low, float high, string what)
        {
            kickLow = Mathf.Max(kickLow, low);
            kickHigh = Mathf.Max(kickHigh, high);
            if (Log) Debug.Log($"[ZalveZo] Rumble {what}: kick low {low:F2} high {high:F2} at {race.RaceTime:F2} s");
        }

        private void Update()
        {
            // Update can run before Init, when there is nothing to read yet.
            if (race == null || craft == null) return;
            float dt = Time.deltaTime;
            bool running = Running;
            if (running) Events();

            // Decays first and always, so nothing stored survives losing the pad.
            kickLow *= Mathf.Exp(-KickDecay * dt);
            kickHigh *= Mathf.Exp(-KickDecay * dt);
            if (hitHold > 0f) hitHold -= dt;
            else
            {
                hitLow *= Mathf.Exp(-ImpactDecay * dt);
                hitHigh *= Mathf.Exp(-ImpactDecay * dt);
            }

            // Track, on the low motor: the zone's surface roughness while grounded, scaled by
            // speed and trembling with it.
            var ground = 0f;
            // A negative Index would fail the Track lookup, so there is no ground feel then.
            if (running && craft.Grounded && me.Index >= 0)
            {
                var feel = TrackSurface.For(race.Track[me.Index].Zone);
                float speed = Mathf.Clamp01(craft.ForwardSpeed / craft.MaxSpeed);
                // Roughness 1 at full speed gives 0.35 scaled by 0.6–1.0, so 0.21 to 0.35 on the
                // low motor.
                ground = feel.Roughness * speed * LandingAir
                         * (0.6f + 0.4f * Mathf.PerlinNoise(Time.time * 13f, 0.5f));
            }

            // The car's own actions: the boost throb on the right motor, and the scrape,
            // landed within the last 0.1 s, on both.
            float boost = running ? craft.BoostBlend * 0.18f : 0f;
            // At full speed a scrape gives 0.545 to 0.65 on low and 0.6 of that on high.
            float felt = running && Time.time - craft.LastScrape < 0.1f
                ? 0.3f + LandingAir * Mathf.Clamp01(craft.ForwardSpeed / craft.MaxSpeed)
                  * (0.7f + 0.3f * Mathf.PerlinNoise(Time.time * 31f, 2.5f)) : 0f;

            float gain = GameSettings.Current.Vibration;
            // Kicks and impacts take the larger value, not the sum, so overlapping events never
            // stack past the stronger one. Ground and scrape add on top, and the clamp comes
            // before the settings gain.
            float low = running ? Mathf.Clamp01(Mathf.Max(kickLow, hitLow) + ground + felt) * gain : 0f;
            float high = running ? Mathf.Clamp01(Mathf.Max(kickHigh, hitHigh) + boost + felt * 0.6f) * gain : 0f;

            var pad = PlayerCraftInput.PadFor(seat);
            bool send = running && gain > 0f && pad != null
                        && (InputPrompts.UsingPad || race.Player2 != null)
                        && Application.isFocused && craft.Input is PlayerCraftInput;
            if (!send) low = high = 0f;
            // Passing null here stops whichever pad was last driven.
            Send(send ? pad : null, low, high);

            if (Log) LogTick(dt, running, low, high, ground + felt, boost);
        }

        private void Events()
        {
            // The countdown as light ticks on the high motor, GO as a medium notch on both.
            if (race.Phase == RacePhase.Countdown)
            {
                // CeilToInt turns 2.3 s left into 3, so ticks land on 3, 2 and 1, never on 0.
                int n = Mathf.CeilToInt(race.CountdownRemaining);
                if (n != lastCount && n >= 1 && n <= 3) Kick(0f, 0.25f, $"countdown {n}");
                // GO fires on the first non-countdown frame only if the last countdown frame still
                // read 1 or more.
                lastCount = n;
            }
            else if (lastCount > 0) { Kick(0.3f, 0.5f, "GO"); lastCount = 0; }

            // Boost pads: a kick when the pad flash rises.
            if (me.PadFlash > lastPadFlash + 0.5f) Kick(0.25f, 0.5f, "boost pad");
            // This is updated every running frame, so only a rise of more than 0.5 between two
            // frames counts as a pad.
            lastPadFlash = me.PadFlash;

            // Landings: low grows with the flight, past the threshold only.
            if (!craft.Grounded) airPeak = Mathf.Max(airPeak, craft.AirTime);
            else
            {
                // An airPeak of 0.925 s gives t = 0.5 and low 0.55; flights of 1.5 s or more give
                // 0.85.
                if (airPeak > LandingAir)
                    Kick(0.25f + 0.6f * Mathf.InverseLerp(LandingAir, 1.5f, airPeak), 0.15f,
                        $"landing after {airPeak:F2} s");
                airPeak = 0f;
            }

            // The launch: a jump start once, and a perfect launch (reaction within 0.15 s) once.
            var state = me;
            // jumpSeen and launchSeen are never cleared here, so each fires once per component.
            if (state.JumpStart && !jumpSeen) { jumpSeen = true; Kick(0.5f, 0f, "jump start"); }
            // While Reaction is negative, the launch is checked again on the next frame.
            if (state.Reaction >= 0f && !launchSeen)
            {
                launchSeen = true;
                if (state.Reaction <= 0.15f) Kick(0.6f, 0.8f, $"perfect launch {state.Reaction:F3} s");
            }
        }

        /// <summary>
        /// Sends on change only, and stops the device before losing it, since a gamepad keeps
        /// its last vibration.
        /// </summary>
        private void Send(Gamepad pad, float low, float high)
        {
            // A gamepad keeps its last speeds, so the old one is zeroed before switching away.
            if (sentTo != null && sentTo != pad) Stop();
            if (pad == null) return;
            // Changes under 0.01 are not resent, so the Perlin tremble doesn't flood the device
            // every frame.
            if (sentTo == pad && Mathf.Abs(low - sentLow) < 0.01f && Mathf.Abs(high - sentHigh) < 0.01f) return;
            pad.SetMotorSpeeds(low, high);
            sentTo = pad;
            sentLow = low;
            sentHigh = high;
        }

        private void Stop()
        {
            // A removed device isn't written to; the reference is dropped either way.
            if (sentTo != null && sentTo.added) sentTo.SetMotorSpeeds(0f, 0f);
            sentTo = null;
            sentLow = sentHigh = 0f;
        }

        /// <summary>State transitions always, and a live line at two hertz.</summary>
        private void LogTick(float dt, bool running, float low, float high, float ground, float boost)
        {
            // Paused is named before frozen, and either before the phase.
            string why = !running ? (PauseMenu.Paused ? "paused" : race.Frozen ? "frozen" : race.Phase.ToString())
                : GameSettings.Current.Vibration <= 0 ? "off in settings" : "running";
            if (why != logState) Debug.Log("[ZalveZo] Rumble " + why);
            logState = why;

            logTimer += dt;
            if (!running || logTimer < 0.5f) return;
            logTimer = 0f;
            float gain = GameSettings.Current.Vibration;
            Debug.Log($"[ZalveZo] Rumble {race.RaceTime:F1} s: low {Mathf.Clamp01(Mathf.Max(kickLow, hitLow) + ground) * gain:F2} " +
                      $"(ground and scrape {ground:F2}), high {Mathf.Clamp01(Mathf.Max(kickHigh, hitHigh) + boost) * gain:F2} " +
                      $"(boost {boost:F2}), {race.Track[me.Index].Zone}, {craft.ForwardSpeed:F0} m/s, sent {low:F2}/{high:F2}");
        }

        /// <summary>
        /// Disabling or quitting must zero the pad, or it would keep buzzing.
        /// </summary>
        private void OnDisable() => Stop();
        private void OnApplicationQuit() => Stop();
    }
}
