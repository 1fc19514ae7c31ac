using System.Collections.Generic;
using UnityEngine;

namespace ZalveZo
{
    /// <summary>
    /// A driver for a craft, following the track spline: it holds its lane on the
    /// straights and leans to the inside of the corners, brakes where the corners
    /// ahead call for it at its speed, keeps inside the edges, takes the boost pads
    /// and spends its boost on the straights. The rivals drive with it, and so does
    /// every test that needs the player's craft to race.
    /// </summary>
    public class AIDriver : ICraftInput
    {
        // Metres kept clear of each edge
        const float EdgeMargin = 2.5f;
        // Bend (in degrees) across the boost look-ahead below which the road counts as straight
        const float StraightBend = 12f;
        // Metres of lead over the players at which the rubber band is at full stretch
        const float RubberSpan = 150f;

        readonly TrackSpline track;
        readonly float skill;
        readonly float lane;
        readonly RivalPace pace;
        readonly DriverStyle style;
        readonly System.Random rng;

        int index = -1;
        float wobble, wobbleTarget, wobbleTimer;
        float stuck, reversing;
        bool boosting;

        /// <summary>This driver's own racer, for the rubber band; unset means none.</summary>
        public RacerState Self;

        /// <summary>The player the rubber band measures against.</summary>
        public RacerState Leader;

        /// <summary>Player two in a split-screen race; the rubber band follows whichever
        /// player is further on.</summary>
        public RacerState SecondLeader;

        /// <summary>The boost pads of the course, taken when they can be reached.</summary>
        public IReadOnlyList<BoostPadInfo> Pads;

        /// <param name="skill">1 for the best of the field, down to the pace's SlowestSkill.</param>
        /// <param name="lane">The line held on the straights, as a share of the usable half
        /// width: -1 the left edge, 0 the middle, 1 the right edge.</param>
        /// <param name="seed">Seeds the wobble off the line, so a run repeats.</param>
        /// <param name="pace">The difficulty's pace; unset drives at Benchmark.</param>
        /// <param name="style">The driver's own strengths; unset is neutral.</param>
        public AIDriver(TrackSpline track, float skill, float lane, int seed = 0,
                        RivalPace pace = null, DriverStyle? style = null)
        {
            this.track = track;
            this.skill = Mathf.Clamp01(skill);
            this.lane = Mathf.Clamp(lane, -1f, 1f);
            this.pace = pace ?? RivalPace.Benchmark;
            this.style = style ?? DriverStyle.Neutral;
            rng = new System.Random(seed);
        }

        public CraftControls Read(HoverCraft craft)
        {
            float dt = Time.fixedDeltaTime;
            Vector3 pos = craft.transform.position;
            if (index < 0 && Self != null && Self.Index >= 0) index = Self.Index;
            index = track.ClosestIndex(pos, index, 50);
            TrackFrame here = track[index];
            float v = Mathf.Max(craft.ForwardSpeed, 0f);
            float lateral = Vector3.Dot(pos - here.Position, here.Right);
            float push = Push();

            // --- How fast: the slowest corner ahead, with room to brake for it -------------------
            float corner = pace.Corner * style.Corner * Mathf.Lerp(0.6f, 1f, skill) * (1f + 0.03f * push);
            float decel = craft.BrakeDecel * 0.8f / Mathf.Max(0.5f, style.Brake);
            float target = SafeSpeed(craft, track, index, corner, decel, Mathf.Lerp(0.45f, 0.12f, skill));

            // The bend across the boost look-ahead, and the sharpest corner coming up
            float bendAhead = 0f, sharpest = 0f;
            float boostLook = Mathf.Max(v, 20f) * 1.5f + 20f, cornerLook = 20f + v * 1.2f;
            for (int i = 1, n = Mathf.CeilToInt(Mathf.Max(boostLook, cornerLook) / track.Spacing); i <= n; i++)
            {
                TrackFrame a = track[index + i];
                float c = Mathf.Abs(a.Curvature)
                          * Mathf.Sign(Vector3.Dot(Vector3.Cross(track[index + i - 1].Forward, track[index + i + 1].Forward), here.Up));
                if (i * track.Spacing <= boostLook) bendAhead += Mathf.Abs(c) * track.Spacing;
                if (i * track.Spacing <= cornerLook && Mathf.Abs(c) > Mathf.Abs(sharpest)) sharpest = c;
            }

            // --- Where: its lane, the inside of the corner, a pad, and a little wobble -----------
            wobbleTimer -= dt;
            if (wobbleTimer <= 0f)
            {
                wobbleTimer = 2f + (float)rng.NextDouble() * 4f;
                wobbleTarget = ((float)rng.NextDouble() * 2f - 1f) * style.Wobble * pace.Wobble
                               * Mathf.Lerp(3f, 0.8f, skill);
            }
            wobble = Mathf.MoveTowards(wobble, wobbleTarget, dt * 0.8f);

            TrackFrame aim = track[index + Mathf.Max(1, Mathf.RoundToInt((8f + v * 0.35f) / track.Spacing))];
            float narrowest = Mathf.Min(aim.HalfWidth, here.HalfWidth);
            float half = Mathf.Max(0.5f, narrowest - Mathf.Max(EdgeMargin, narrowest * 0.3f));
            float inside = Mathf.Clamp01(Mathf.Abs(sharpest) * 70f) * 0.6f * skill;
            float line = Mathf.Lerp(lane * half, Mathf.Sign(sharpest) * half * 0.8f, inside) + wobble;
            if (aim.Gap || here.Gap) line = 0f;   // over a break in the road, the middle is the safe way
            // A pad, where the road runs straight enough to reach it without giving up the corner
            if (Pads != null && bendAhead * Mathf.Rad2Deg < StraightBend
                && PadAhead(here, lateral, v, out float padLateral)) line = padLateral;
            line = Mathf.Clamp(line, -half, half);

            var controls = new CraftControls { Steer = Steer(craft, track, index, line, out float wantYaw, out float path) };

            // More turn than the steering has: some airbrake on the inside (it costs grip)
            float shortOf = Mathf.Abs(wantYaw) / TurnAt(craft, v) - 1.05f;
            if (shortOf > 0f && v > 20f && Mathf.Abs(path) < 1.6f)
            {
                float air = Mathf.Clamp01(shortOf * 2f) * 0.5f * skill;
                if (wantYaw > 0f) controls.AirbrakeRight = air; else controls.AirbrakeLeft = air;
            }

            // --- Throttle, brake and boost ---------------------------------------------------------
            // Asking for more turn than there is: no faster, and slower if it is well short
            float over = v - target;
            if (shortOf > -0.05f) over = Mathf.Max(over, 0.5f + shortOf * 10f);
            if (over > 1f) controls.Brake = Mathf.Clamp01(over / 5f);
            else if (over > 0f) controls.Throttle = (1f - over) * 0.3f;
            else controls.Throttle = 1f + 0.08f * Mathf.Min(0f, push);   // ahead of the players: a little off

            float reserve = Mathf.Clamp01((1f - pace.Boost) * 0.6f - 0.2f * Mathf.Max(0f, push)) + 0.05f;
            bool want = bendAhead * Mathf.Rad2Deg < StraightBend + style.BoostTurn
                        && target > Mathf.Min(craft.BoostMaxSpeed, v + 25f)
                        && craft.Grounded && controls.Brake == 0f && Mathf.Abs(controls.Steer) < 0.5f
                        && Mathf.Abs(path) < 0.3f && push > -0.5f;
            boosting = want && craft.BoostEnergy > (boosting ? reserve - 0.03f : reserve + 0.1f);
            controls.Boost = boosting;

            // --- Stuck against something: back off it, turning towards the road -------------------
            if (reversing > 0f)
            {
                reversing -= dt;
                return new CraftControls { Brake = 1f, Steer = controls.Steer };
            }
            stuck = controls.Throttle > 0.5f && craft.ForwardSpeed < 2f ? stuck + dt : 0f;
            if (stuck > 1.5f)
            {
                stuck = 0f;
                reversing = 1.2f;
            }
            return controls;
        }

        /// <summary>The steering that takes a craft onto a line (metres right of the middle of
        /// the road): the road's own bend just ahead fed forward, and the heading of the craft's
        /// path drawn towards one that closes on the line no steeper than can be straightened out
        /// of in time. wantYaw is the yaw rate asked for, path the path's angle off the road.</summary>
        internal static float Steer(HoverCraft craft, TrackSpline track, int index, float line,
                                    out float wantYaw, out float path)
        {
            TrackFrame here = track[index];
            float v = Mathf.Max(craft.ForwardSpeed, 0f);
            float lateral = Vector3.Dot(craft.transform.position - here.Position, here.Right);
            Vector3 velocity = Vector3.ProjectOnPlane(craft.Body.linearVelocity, here.Up);
            Vector3 nose = Vector3.ProjectOnPlane(craft.transform.forward, here.Up);
            path = Vector3.SignedAngle(here.Forward, v > 8f ? velocity : nose, here.Up) * Mathf.Deg2Rad;
            float canYaw = TurnAt(craft, v);

            // At heading h the craft needs v·h²/(2·yaw) metres to straighten up
            float off = line - lateral;
            float closing = Mathf.Sign(off) * Mathf.Min(0.25f, 0.04f * Mathf.Abs(off),
                0.7f * Mathf.Sqrt(2f * canYaw * Mathf.Abs(off) / Mathf.Max(v, 10f)));
            // The road's bend about this stretch's own up (a freeform track measures its
            // curvature about another normal)
            int j = index + Mathf.RoundToInt(v * 0.3f / track.Spacing);
            TrackFrame soon = track[j];
            float bend = Vector3.SignedAngle(track[j - 2].Forward, track[j + 2].Forward, here.Up)
                         * Mathf.Deg2Rad / (4f * track.Spacing);
            wantYaw = v * bend + 1.5f * (closing - path);

            // Facing back down the road: turn round the short way
            float facing = Vector3.SignedAngle(nose, here.Forward, here.Up) * Mathf.Deg2Rad;
            float steer = Mathf.Abs(facing) > 1.6f ? Mathf.Sign(facing) : Mathf.Clamp(wantYaw / canYaw, -1f, 1f);
            // Near an edge (of this stretch or of the narrower one coming) and not heading away
            // from it: turn back in, harder the closer it is, whatever the line says
            float edge = Mathf.Min(here.HalfWidth, soon.HalfWidth) - 2.5f;
            if (Mathf.Abs(lateral) > edge && path * Mathf.Sign(lateral) > -0.05f)
            {
                float inward = Mathf.Lerp(0.4f, 1f, Mathf.Clamp01((Mathf.Abs(lateral) - edge) / 1.5f));
                if (-steer * Mathf.Sign(lateral) < inward) steer = -Mathf.Sign(lateral) * inward;
            }
            return steer;
        }

        /// <summary>The fastest a craft can go now and still make every corner within braking
        /// distance: corner is the share of the craft's turn limit used, decel the braking
        /// counted on, lag the seconds before the brakes come on.</summary>
        internal static float SafeSpeed(HoverCraft craft, TrackSpline track, int index,
                                        float corner, float decel, float lag)
        {
            float v = Mathf.Max(craft.ForwardSpeed, 0f);
            float look = v * v / (2f * decel) + v * lag + 30f;
            float target = float.MaxValue;
            for (int i = 1, n = Mathf.CeilToInt(look / track.Spacing); i <= n; i++)
            {
                if (!track.Loop && index + i >= track.Count) break;
                TrackFrame a = track[index + i];
                float k = Mathf.Abs(a.Curvature);
                if (a.Gap || k < 1e-4f) continue;
                float vCorner = CornerSpeed(craft, k) * 0.92f * corner
                                * Mathf.Lerp(0.7f, 1f, TrackSurface.For(a.Zone).Grip);
                float room = Mathf.Max(0f, i * track.Spacing - v * lag);
                target = Mathf.Min(target, Mathf.Sqrt(vCorner * vCorner + 2f * decel * room));
            }
            return target;
        }

        // The share of each step's yaw the body actually turns through: HoverCraft eases the body
        // towards the turned heading at 18 a second (36 on the decks) rather than setting it.
        static float Follow(HoverCraft craft)
            => 1f - Mathf.Exp(-(craft.DeckHold ? 36f : 18f) * Time.fixedDeltaTime);

        // The highest yaw rate the craft can hold at a speed (HoverCraft: TurnRate × 1.25 at rest,
        // × 0.85 at top speed, of which the body follows its share).
        static float TurnAt(HoverCraft craft, float v)
            => craft.TurnRate * Mathf.Lerp(1.25f, 0.85f, Mathf.Clamp01(v / craft.MaxSpeed)) * Follow(craft);

        // The speed at which a bend of curvature k takes exactly the craft's whole turn rate:
        // v·k = F·TurnRate·(1.25 − 0.4·v/MaxSpeed).
        static float CornerSpeed(HoverCraft craft, float k)
        {
            float turn = craft.TurnRate * Follow(craft);
            return turn * 1.25f / (k + turn * 0.4f / craft.MaxSpeed);
        }

        // Ahead of the players: below zero, down to -Rubber. Behind them: above zero.
        float Push()
        {
            if (Self == null || Leader == null || pace.Rubber <= 0f) return 0f;
            RacerState lead = Leader == Self ? null : Leader;
            if (SecondLeader != null && SecondLeader != Self && !SecondLeader.Finished
                && (lead == null || lead.Finished || SecondLeader.Progress > lead.Progress))
                lead = SecondLeader;
            if (lead == null || lead.Finished) return 0f;
            return -Mathf.Clamp((Self.Progress - lead.Progress) / RubberSpan, -1f, 1f) * pace.Rubber;
        }

        // The nearest pad that can still be steered onto, and the lateral to aim at.
        bool PadAhead(TrackFrame here, float lateral, float v, out float padLateral)
        {
            padLateral = 0f;
            float best = float.MaxValue;
            float range = 20f + v * 1.6f;
            foreach (BoostPadInfo p in Pads)
            {
                float ahead = p.Distance - here.Distance;
                if (track.Loop && ahead < 0f) ahead += track.Length;
                if (ahead < 2f || ahead > range || ahead >= best) continue;
                // Too far across for the distance left
                if (Mathf.Abs(p.Lateral - lateral) > p.HalfWidth + ahead * 0.08f) continue;
                best = ahead;
                padLateral = p.Lateral;
            }
            return best < float.MaxValue;
        }
    }
}
