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
        int dbg;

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
            float v = craft.ForwardSpeed;
            float lateral = Vector3.Dot(pos - here.Position, here.Right);
            float push = Push();

            // --- How fast: the slowest corner ahead, with room to brake for it -------------------
            float corner = pace.Corner * style.Corner * Mathf.Lerp(0.6f, 1f, skill) * (1f + 0.03f * push);
            float decel = craft.BrakeDecel * 0.8f / Mathf.Max(0.5f, style.Brake);
            float lag = Mathf.Lerp(0.45f, 0.12f, skill);
            float look = Mathf.Max(v, 0f) * Mathf.Max(v, 0f) / (2f * decel) + Mathf.Max(v, 0f) * lag + 30f;
            int steps = Mathf.CeilToInt(look / track.Spacing);
            float target = float.MaxValue;
            float bendAhead = 0f, sharpest = 0f;
            float boostLook = Mathf.Max(v, 20f) * 1.5f + 20f;
            for (int i = 1; i <= steps; i++)
            {
                if (!track.Loop && index + i >= track.Count) break;
                TrackFrame a = track[index + i];
                float d = i * track.Spacing;
                float k = Mathf.Abs(a.Curvature);
                if (d <= boostLook) bendAhead += k * track.Spacing;
                if (d <= 20f + Mathf.Max(v, 0f) * 1.2f && k > Mathf.Abs(sharpest)) sharpest = a.Curvature;
                if (a.Gap || k < 1e-4f) continue;
                float vCorner = CornerSpeed(craft, k) * corner * Mathf.Lerp(0.7f, 1f, TrackSurface.For(a.Zone).Grip);
                float room = Mathf.Max(0f, d - Mathf.Max(v, 0f) * lag);
                target = Mathf.Min(target, Mathf.Sqrt(vCorner * vCorner + 2f * decel * room));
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

            float reach = Mathf.Clamp(8f + Mathf.Max(v, 0f) * 0.35f, 8f, 60f);
            TrackFrame aim = track[index + Mathf.Max(1, Mathf.RoundToInt(reach / track.Spacing))];
            float half = Mathf.Max(0.5f, aim.HalfWidth - EdgeMargin);
            float inside = Mathf.Clamp01(Mathf.Abs(sharpest) * 70f) * 0.6f * skill;
            float line = Mathf.Lerp(lane * half, Mathf.Sign(sharpest) * half * 0.8f, inside) + wobble;
            if (aim.Gap || here.Gap) line = 0f;   // over a break in the road, the middle is the safe way
            if (Pads != null && PadAhead(here, lateral, Mathf.Max(v, 0f), out float padLateral)) line = padLateral;
            line = Mathf.Clamp(line, -half, half);

            // Pure pursuit along the velocity: the arc that reaches the aim point
            Vector3 point = aim.Lateral(line);
            Vector3 local = craft.transform.InverseTransformPoint(point);
            Vector3 heading = craft.transform.InverseTransformDirection(craft.Body.linearVelocity);
            float toPoint = Mathf.Atan2(local.x, local.z);
            float alpha = v > 8f ? Mathf.DeltaAngle(Mathf.Atan2(heading.x, heading.z) * Mathf.Rad2Deg,
                                                    toPoint * Mathf.Rad2Deg) * Mathf.Deg2Rad
                                 : toPoint;
            float distance = Mathf.Max(new Vector2(local.x, local.z).magnitude, 1f);
            float wantYaw = 2f * Mathf.Max(v, 6f) * Mathf.Sin(alpha) / distance;
            float canYaw = TurnAt(craft, v);
            float steer = Mathf.Abs(toPoint) > 1.6f ? Mathf.Sign(toPoint) : Mathf.Clamp(wantYaw / canYaw, -1f, 1f);
            // At an edge and still heading out over it: turn back in, whatever the aim point says
            if (Mathf.Abs(lateral) > here.HalfWidth - 1f
                && Vector3.Dot(craft.Body.linearVelocity, here.Right) * Mathf.Sign(lateral) > 1f)
                steer = -Mathf.Sign(lateral) * Mathf.Max(0.5f, Mathf.Abs(steer));

            var c = new CraftControls { Steer = steer };
            if (System.Environment.GetEnvironmentVariable("AIDBG") != null && lane == 0f && (dbg++ % 10) == 0)
                Debug.Log($"AIDBG i{index} d{here.Distance:F0} lat{lateral:F1}/{here.HalfWidth:F1} v{v:F1} tgt{target:F1} line{line:F1} toP{toPoint:F2} a{alpha:F2} want{wantYaw:F2} can{canYaw:F2} st{steer:F2} fwd{Vector3.Dot(craft.transform.forward, here.Forward):F2} pos{pos} local{local} vel{craft.Body.linearVelocity}");

            // More turn than the steering has: the airbrake on the inside
            float short01 = Mathf.Abs(wantYaw) / canYaw - 1.05f;
            if (short01 > 0f && v > 20f && Mathf.Abs(toPoint) <= 1.6f)
            {
                float air = Mathf.Clamp01(short01 * 3f) * skill;
                if (wantYaw > 0f) c.AirbrakeRight = air; else c.AirbrakeLeft = air;
            }

            // --- Throttle, brake and boost ---------------------------------------------------------
            float over = v - target;
            float ease = 1f + 0.08f * Mathf.Min(0f, push);   // ahead of the players: a little off the pedal
            if (over > 4f) c.Brake = Mathf.Clamp01(over / 12f);
            else if (over > 0f) c.Throttle = (1f - over / 4f) * 0.3f;
            else c.Throttle = ease;

            float reserve = Mathf.Clamp01((1f - pace.Boost) * 0.6f - 0.2f * Mathf.Max(0f, push)) + 0.05f;
            bool straight = bendAhead * Mathf.Rad2Deg < StraightBend + style.BoostTurn;
            bool roomToBoost = target > Mathf.Min(craft.BoostMaxSpeed, v + 25f);
            bool want = straight && roomToBoost && craft.Grounded && c.Brake == 0f && Mathf.Abs(steer) < 0.5f
                        && Mathf.Abs(toPoint) < 0.6f && push > -0.5f;
            boosting = want && craft.BoostEnergy > (boosting ? reserve - 0.03f : reserve + 0.1f);
            c.Boost = boosting;

            // --- Stuck against something: back off it, turning towards the road -------------------
            if (reversing > 0f)
            {
                reversing -= dt;
                return new CraftControls { Brake = 1f, Steer = Mathf.Sign(toPoint) };
            }
            stuck = c.Throttle > 0.5f && v < 2f ? stuck + dt : 0f;
            if (stuck > 1.5f)
            {
                stuck = 0f;
                reversing = 1.2f;
            }
            return c;
        }

        // The highest yaw rate the craft can hold at a speed (HoverCraft: TurnRate × 1.25 at rest,
        // × 0.85 at top speed).
        static float TurnAt(HoverCraft craft, float v)
            => craft.TurnRate * Mathf.Lerp(1.25f, 0.85f, Mathf.Clamp01(v / craft.MaxSpeed));

        // The speed at which a bend of curvature k takes exactly the craft's whole turn rate:
        // v·k = TurnRate·(1.25 − 0.4·v/MaxSpeed).
        static float CornerSpeed(HoverCraft craft, float k)
            => craft.TurnRate * 1.25f / (k + craft.TurnRate * 0.4f / craft.MaxSpeed);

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
                if (Mathf.Abs(p.Lateral - lateral) > p.HalfWidth + ahead * 0.3f) continue;
                best = ahead;
                padLateral = p.Lateral;
            }
            return best < float.MaxValue;
        }
    }
}
