using UnityEngine;

namespace ZalveZo
{
    /// <summary>
    /// Drives a craft that has finished: eases the throttle off, holds the line it
    /// crossed the finish on (inside the edges) and brakes it gently to a stop, in
    /// time for the end of a course that does not loop.
    /// </summary>
    public class CooldownDriver : ICraftInput
    {
        // Metres kept clear of each edge
        const float EdgeMargin = 2f;
        // Below this the brake would reverse the craft (HoverCraft), so it coasts instead
        const float Crawl = 2.5f;

        readonly TrackSpline track;
        int index = -1;
        bool started;
        float line;
        float throttleAtFinish;
        float elapsed;

        /// <summary>Whether the craft is a player's: a player's rolls out for longer.</summary>
        public bool Player { get; }

        public CooldownDriver(TrackSpline track, bool isPlayer)
        {
            this.track = track;
            Player = isPlayer;
        }

        public CraftControls Read(HoverCraft craft)
        {
            float dt = Time.fixedDeltaTime;
            Vector3 pos = craft.transform.position;
            index = track.ClosestIndex(pos, index, 50);
            TrackFrame here = track[index];
            if (!started)
            {
                started = true;
                line = Vector3.Dot(pos - here.Position, here.Right);
                throttleAtFinish = craft.LastControls.Throttle;
            }
            elapsed += dt;
            float v = craft.ForwardSpeed;

            // Ease off, then brake; harder for a corner it would not make, or the end of a course
            float easeTime = Player ? 1.5f : 0.8f;
            float throttle = Mathf.Lerp(throttleAtFinish, 0f, elapsed / easeTime);
            float brake = 0f;
            if (v > Crawl)
            {
                if (elapsed > easeTime * 0.5f) brake = Mathf.Clamp01((v - Crawl) / 30f) * (Player ? 0.25f : 0.4f);
                float safe = AIDriver.SafeSpeed(craft, track, index, 0.9f, craft.BrakeDecel * 0.6f, 0.2f);
                if (v > safe + 1f) brake = Mathf.Max(brake, Mathf.Clamp01((v - safe) / 5f));
                if (!track.Loop)
                {
                    float left = track.LastDistance - here.Distance - 15f;
                    float need = left > 1f ? v * v / (2f * left) : craft.BrakeDecel;
                    brake = Mathf.Max(brake, Mathf.Clamp01(need / craft.BrakeDecel));
                }
            }

            // Along its line, inside the edges
            float half = Mathf.Max(0.5f, here.HalfWidth - EdgeMargin);
            float steer = v < 1f ? 0f : AIDriver.Steer(craft, track, index, Mathf.Clamp(line, -half, half), out _, out _);

            return new CraftControls { Throttle = throttle, Brake = brake, Steer = steer };
        }
    }
}
