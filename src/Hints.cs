/*
 * Watches the player's craft each frame during a race that counts and picks at most one control
 * tip, publishing it through the static Text and Alpha. Update counts each fresh use of a move
 * through Use, which marks the move learned in Progress data and saves once its count reaches the
 * threshold. A learned move is never hinted again and also cuts short a hint already on screen.
 * Tips are chosen by timers that build while a condition holds, and a new tip may show only after
 * the last one's time plus a quiet gap.
 */
using System;
using UnityEngine;

namespace ZalveZo
{
    /// <summary>
    /// Control tips during a race that counts: boost when the meter is full on a straight,
    /// airbrake on a tight turn taken wide, respawn when stuck. A move stops being hinted once
    /// it's been used often enough.
    /// </summary>
    public class Hints : MonoBehaviour
    {
        enum Move { Boost, Airbrake, Respawn }

        /// <summary>
        /// Both arrays are indexed by (int)Move, so their order must follow the enum: boost needs 3
        /// fresh uses, respawn only 1.
        /// </summary>
        static readonly string[] Ids = { "boost", "airbrake", "respawn" };
        static readonly int[] TimesToLearn = { 3, 3, 1 };

        const float ShowFor = 4.5f;
        const float Breather = 8f;   // quiet time after a hint before the next may show

        public static string Text { get; private set; }
        public static float Alpha { get; private set; }

        RaceManager race;
        bool wasBoosting;
        bool wasAirbraking;
        float stuckFor;
        float fullFor;
        Move? showing;
        /// <summary>
        /// Starting far in the past lets the first hint appear at once, since Time.time + 100
        /// already exceeds ShowFor + Breather = 12.5.
        /// </summary>
        float shownAt = -100f;
        /// <summary>
        /// These counts live only on this instance and are not saved; only reaching the threshold
        /// is persisted.
        /// </summary>
        readonly int[] used = new int[3];

        public void Init(RaceManager race) => this.race = race;

        void OnDestroy()
        {
            Text = null;
            Alpha = 0f;
        }

        static bool Learned(Move m) => Progress.Data.Learned.Contains(Ids[(int)m]);

        void Update()
        {
            // Cleared every frame so that any early return below leaves the hint hidden.
            Alpha = 0f;
            var p = race != null ? race.Player : null;

            // Dev preview: "-neonShowHint <id>" pins that hint on screen.
            int arg = Array.IndexOf(DevArgs.All, "-neonShowHint");
            if (arg >= 0 && arg + 1 < DevArgs.All.Length && p != null && race.Phase == RacePhase.Racing)
            {
                int id = Array.IndexOf(Ids, DevArgs.All[arg + 1].ToLowerInvariant());
                // An unknown id gives -1 from IndexOf, which falls back to the boost hint.
                Show((Move)Mathf.Max(0, id));
                Alpha = 1f;
                return;
            }

            if (p == null || !race.Counts || race.Phase != RacePhase.Racing || p.Finished || PauseMenu.Paused) return;

            var craft = p.Craft;
            float dt = Time.deltaTime;
            var controls = craft.LastControls;
            bool boosting = controls.Boost && craft.Boosting;
            bool airbraking = controls.AirbrakeLeft > 0.5f || controls.AirbrakeRight > 0.5f;

            // Only rising edges count, so holding boost across many frames is a single use.
            if (boosting && !wasBoosting) Use(Move.Boost);
            if (airbraking && !wasAirbraking) Use(Move.Airbrake);
            if (PlayerCraftInput.RespawnPressed) Use(Move.Respawn);
            wasBoosting = boosting;
            wasAirbraking = airbraking;

            // How hard the track bends over the next 60 m.
            var track = race.Track;
            var here = track[p.Index];
            // Takes the track point about 60 m on; with 5 m spacing that is 12 points ahead. The
            // angle is measured between the two headings flattened onto the current point's up
            // plane.
            var ahead = track[p.Index + Mathf.RoundToInt(60f / track.Spacing)];
            float turn = Mathf.Abs(Vector3.SignedAngle(
                Vector3.ProjectOnPlane(here.Forward, here.Up),
                Vector3.ProjectOnPlane(ahead.Forward, here.Up), here.Up));
            float speed = craft.ForwardSpeed;

            // Each of these timers adds dt while its condition holds and drops to zero the moment
            // it breaks, so it measures an unbroken stretch.
            fullFor = craft.BoostEnergy > 0.95f && turn < 10f && !craft.Boosting ? fullFor + dt : 0f;
            stuckFor = (speed < 4f && race.RaceTime > 4f) || p.WrongWayTimer > 0.8f ? stuckFor + dt : 0f;
            // Wide means a bend over 35 degrees, taken at over 35 speed, with the craft more than
            // 60% of the half-width off the centre line.
            bool wide = turn > 35f && speed > 35f && Mathf.Abs(p.Lateral) > here.HalfWidth * 0.6f;

            if (!showing.HasValue && Time.time - shownAt > ShowFor + Breather)
            {
                // The order sets priority: respawn beats airbrake, which beats boost.
                if (stuckFor > 3f && !Learned(Move.Respawn)) Show(Move.Respawn);
                else if (wide && !Learned(Move.Airbrake)) Show(Move.Airbrake);
                else if (fullFor > 1.5f && race.RaceTime > 6f && !Learned(Move.Boost)) Show(Move.Boost);
            }

            if (!showing.HasValue) return;

            float age = Time.time - shownAt;
            if (age > ShowFor || Learned(showing.Value))
            {
                showing = null;
                return;
            }
            // Fades in over the first 0.25 s and out over the last 0.5 s; at age 4.3 this gives 1
            // × 0.4 = 0.4.
            Alpha = Mathf.Clamp01(age * 4f) * Mathf.Clamp01((ShowFor - age) * 2f);
        }

        void Show(Move m)
        {
            string K(BindAction b) => GameSettings.Current.KeyLabel(b);
            string E(string keys, string pad) => InputPrompts.Either(keys, pad);

            showing = m;
            shownAt = Time.time;

            switch (m)
            {
                case Move.Boost:
                    Text = "BOOST IS FULL   ·   PRESS  " + E(K(BindAction.Boost), InputPrompts.Confirm);
                    break;
                case Move.Airbrake:
                    Text = "TIGHT TURN   ·   AIRBRAKE  "
                         + E(K(BindAction.AirbrakeLeft) + " " + K(BindAction.AirbrakeRight), InputPrompts.Bumpers)
                         + "  TO PIVOT";
                    break;
                default:
                    Text = "STUCK?   ·   PRESS  " + E(K(BindAction.Respawn), InputPrompts.Respawn) + "  TO RESPAWN";
                    break;
            }
        }

        void Use(Move m)
        {
            if (Learned(m)) return;
            // Pre-increment means the third fresh boost press brings used to 3 and marks boost
            // learned.
            if (++used[(int)m] < TimesToLearn[(int)m]) return;

            Progress.Data.Learned.Add(Ids[(int)m]);
            Progress.Save();
        }
    }
}
