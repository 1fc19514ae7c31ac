using UnityEngine;
using UnityEngine.InputSystem;

namespace ZalveZo
{
    /// <summary>
    /// The opening flyover, the finish pull-back, and the trackside shooting spots.
    /// </summary>
    public class DroneCamera : MonoBehaviour
    {
        /// <summary>
        /// Length of the flyover in seconds, from the start pose to the chase camera's pose. It is
        /// counted in scaled time.
        /// </summary>
        const float SweepLength = 3.6f;

        // Radius of the sphere cast that keeps the camera out of the steel.
        const float Radius = 0.4f;

        /// <summary>The speed a demo run covers the track at, in metres per second.</summary>
        public const float RunSpeed = 32f;

        RaceManager race;
        ChaseCamera chase;
        Camera cam;
        System.Action sweepDone;

        Vector3 sweepFrom, sweepOver, sweepCentre, sweepUp, endPos;
        Quaternion endRot;
        /// <summary>
        /// Negative while the flyover isn't running.
        /// </summary>
        float sweepTime = -1f;

        // The run-in past the title before the wide opening rises.
        TrackTitle passTitle;
        /// <summary>
        /// Negative while the run-in isn't running. While it runs, LateUpdate places nothing else.
        /// </summary>
        float passTime = -1f;

        const float PassLength = 5f;
        float endFov;
        float reach = 1f;

        /// <summary>True while the opening flyover is running.</summary>
        public static bool Sweeping { get; private set; }

        /// <summary>
        /// Sweeping is static, so it is cleared here as well as in EndSweep, or it would stay true
        /// after this camera is gone.
        /// </summary>
        void OnDestroy() => Sweeping = false;

        public void Init(RaceManager race, ChaseCamera chase)
        {
            this.race = race;
            this.chase = chase;
            cam = GetComponent<Camera>();
        }

        public void Sweep(System.Action done)
        {
            sweepDone = done;
            sweepStarted = Time.realtimeSinceStartup;
            // Step the chase camera once to read the exact starting pose, rather than
            // approximating it.
            chase.enabled = true;
            chase.Snap();
            endPos = transform.position;
            endRot = transform.rotation;
            endFov = chase.RestFov;
            chase.enabled = false;

            var cluster = Vector3.zero;
            foreach (var r in race.Racers) cluster += r.Craft.transform.position;
            // Average of all racers' positions; the list must not be empty.
            cluster /= race.Racers.Count;

            var track = race.Track;
            var f = track[track.ClosestIndex(cluster, -1, 50)];
            sweepUp = f.Up;
            sweepCentre = cluster + f.Up;

            // Both ends of the move are pulled in towards this point as far as Room allows. If
            // Room gives 0.5, the start sits halfway from here to the wanted spot.
            var away = cluster + f.Up * 2f;
            // Aimed ahead of the cluster along the track and outwards past its side, so
            // the shot starts over the course.
            var start = cluster + f.Forward * 48f + f.Up * 20f + f.Right * 6f;
            sweepFrom = away + (start - away) * Room(away, start);
            // High above the cluster and a little behind it, the point the move bends
            // through on its way down to the chase camera.
            var over = cluster + f.Up * 34f - f.Forward * 6f;
            sweepOver = away + (over - away) * Room(away, over);

            // Reset so a pull-in left over from an earlier shot doesn't shorten this one.
            reach = 1f;
            Sweeping = true;

            // A run-in past the title comes first when there is one.
            passTitle = TrackTitle.Current;
            if (passTitle != null)
            {
                // sweepTime stays negative, so LateUpdate runs the run-in first and starts the
                // sweep when it ends.
                passTime = 0f;
                passTitle.Showcase();
                Debug.Log("[ZalveZo] Flyover past the title");
                PlacePass(0f);
                return;
            }
            sweepTime = 0f;
            PlaceSweep(0f, 0f);
        }

        void PlacePass(float t)
        {
            var e = Mathf.SmoothStep(0f, 1f, t);
            var p = passTitle;
            var pos = Vector3.Lerp(p.PassFrom, p.PassTo, e);
            var look = Vector3.Lerp(p.LookFrom, p.LookTo, e);
            transform.SetPositionAndRotation(pos, Quaternion.LookRotation(look - pos, p.PassUp));
            cam.fieldOfView = p.PassFov;
        }

        void EndSweep()
        {
            // Both clocks are cleared, so a skip during the run-in ends the whole opening.
            sweepTime = -1f;
            passTime = -1f;
            Sweeping = false;
            chase.enabled = true;
            // The chase camera takes over from its own pose, not from wherever the flyover left
            // the transform.
            chase.Snap();
            var done = sweepDone;
            // Cleared before the call, so a callback that starts another flyover keeps its own
            // callback.
            sweepDone = null;
            done?.Invoke();
        }

        /// <summary>
        /// The shot at one point along the move: a curve from the start through the point
        /// overhead down to the chase camera's spot, kept clear of the steel, turning to
        /// the chase camera's own rotation over the last part.
        /// </summary>
        void PlaceSweep(float t, float dt)
        {
            // Smootherstep, 6t^5 - 15t^4 + 10t^3, which starts and stops with no speed or
            // acceleration. At t = 0.5 it gives 0.5.
            var e = t * t * t * (t * (t * 6f - 15f) + 10f);
            var keep = 1f - e;
            // A quadratic Bezier with sweepOver as the control point. At e = 0.5 the weights are
            // 0.25, 0.5 and 0.25.
            var p1 = keep * keep * sweepFrom + 2f * keep * e * sweepOver + e * e * endPos;
            var anchor = sweepCentre + sweepUp;
            // The anchor is the same point as `away` in Sweep, two up-units above the cluster.
            var pos = Keep(anchor, p1, ref reach, dt);
            var look = Quaternion.LookRotation(sweepCentre - pos, sweepUp);
            transform.SetPositionAndRotation(pos,
                Quaternion.Slerp(look, endRot, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.6f, 1f, e))));
            cam.fieldOfView = Mathf.Lerp(58f, endFov, e);
        }

        // A slowly swinging shot off the finished craft, pulled in closer while the track
        // around it is a tube.
        bool orbiting;
        float orbitTime, orbitAngle, orbitRadius0, orbitHeight0;
        float orbitLow;
        Vector3 orbitCentre, orbitVelocity, orbitUp;

        void BeginOrbit()
        {
            orbiting = true;
            chase.enabled = false;
            var tr = race.Player.Craft.transform;
            var f = race.Track[race.Player.Index];
            orbitUp = f.Up;
            orbitCentre = tr.position;
            orbitVelocity = Vector3.zero;
            // Carrying on round from wherever the camera is, so the cut into the orbit
            // reads as the camera carrying on rather than snapping to a start position.
            var v = transform.position - tr.position;
            var flat = Vector3.ProjectOnPlane(v, orbitUp);
            var behind = -Vector3.ProjectOnPlane(f.Forward, orbitUp);
            // The orbit starts at the camera's current angle, measured from behind the craft.
            orbitAngle = Vector3.SignedAngle(behind, flat, orbitUp);
            orbitRadius0 = flat.magnitude;
            orbitHeight0 = Vector3.Dot(v, orbitUp);
            // Set at once rather than blended, so the first framing already fits a tube.
            orbitLow = Enclosed(race.Track, f.Distance) ? 1f : 0f;
            reach = 1f;
        }

        void Orbit(float dt)
        {
            orbitTime += dt;
            var tr = race.Player.Craft.transform;
            var f = race.Track[race.Player.Index];
            // Exponential easing that doesn't depend on frame rate. After one second it has
            // covered about 86% of the way (1 - e^-2).
            orbitUp = Vector3.Slerp(orbitUp, f.Up, 1f - Mathf.Exp(-2f * dt)).normalized;
            orbitCentre = Vector3.SmoothDamp(orbitCentre, tr.position, ref orbitVelocity, 0.05f, float.PositiveInfinity, dt);
            // Over the first 4 s this blends the spin rate, radius and height from the camera's
            // starting values to the orbit's own.
            float ramp = Mathf.SmoothStep(0f, 1f, orbitTime / SwingIn);
            // At 1.5 per second, a full switch between open and tube framing takes about 0.67 s.
            orbitLow = Mathf.MoveTowards(orbitLow, Enclosed(race.Track, f.Distance) ? 1f : 0f, dt * EclipseRate);
            float eclipse = Mathf.SmoothStep(0f, 1f, orbitLow);
            // 14 degrees a second once the ramp is complete, about 26 s per turn.
            orbitAngle += dt * 14f * ramp;
            var behind = -Vector3.ProjectOnPlane(f.Forward, orbitUp).normalized;
            var dir = Quaternion.AngleAxis(orbitAngle, orbitUp) * behind;
            var in3D = orbitCentre
                       + dir * Mathf.Lerp(orbitRadius0, Mathf.Lerp(15f, NarrowRadius, eclipse), ramp)
                       + orbitUp * Mathf.Lerp(orbitHeight0, Mathf.Lerp(6f, NarrowHeight, eclipse), ramp);
            var pos = Keep(orbitCentre + orbitUp * 1.2f, in3D, ref reach, dt);
            transform.SetPositionAndRotation(pos, Quaternion.LookRotation(orbitCentre + orbitUp * 0.6f - pos, orbitUp));
            // Moves at 12 degrees a second, so the cut from the chase field of view doesn't jump.
            cam.fieldOfView = Mathf.MoveTowards(cam.fieldOfView, 55f, dt * 12f);
            // boosting holds a Volume's weight at one, so without this the orbit would
            // keep the colours it was left in
            if (chase.BoostVolume != null)
                chase.BoostVolume.weight = Mathf.MoveTowards(chase.BoostVolume.weight, 0f, dt);

        }

        void LateUpdate()
        {
            if (race == null) return;
            float dt = Time.deltaTime;
            if (passTime >= 0f)
            {
                // A frame is counted as at most 1/30 s, so one long frame can't jump over a large
                // part of the run-in.
                passTime += Mathf.Min(dt, 1f / 30f);
                if (Skipped()) { EndSweep(); return; }
                if (passTime >= PassLength)
                {
                    passTime = -1f;
                    sweepTime = 0f;
                    PlaceSweep(0f, 0f);
                }
                else PlacePass(passTime / PassLength);
                return;
            }
            if (sweepTime >= 0f)
            {
                sweepTime += dt;
                if (sweepTime >= SweepLength || Skipped()) EndSweep();
                else PlaceSweep(sweepTime / SweepLength, dt);
                return;
            }
            // Needs the chase camera enabled, so the orbit never starts during the flyover.
            if (!orbiting && race.Phase == RacePhase.Finished && chase.enabled) BeginOrbit();
            if (orbiting) Orbit(dt);
        }

        // Wall time when the flyover began, for the skip's grace period.
        float sweepStarted;

        bool Skipped()
        {
            // Presses in the first half second don't skip.
            float held = Time.realtimeSinceStartup - sweepStarted;
            // Wall time is used, so a change to Time.timeScale doesn't stretch the grace period.
            if (held < 0.5f || !AnyPress()) return false;
            Debug.Log($"[ZalveZo] Flyover skipped by a press {held:F1} s in");
            return true;
        }

        /// <summary>Any key or button that could have been skipping the flyover.</summary>
        static bool AnyPress()
        {
            // With no keyboard or mouse the null-conditional gives null, which doesn't equal true.
            if (Keyboard.current?.anyKey.wasPressedThisFrame == true) return true;
            if (Mouse.current?.leftButton.wasPressedThisFrame == true) return true;
            return InputPrompts.PadPressed;
        }

        /// <summary>
        /// Places the camera along the line from an anchor towards a wanted spot, as far
        /// as Room allows. A smaller room is taken at once; a larger one is eased back
        /// towards over time.
        /// </summary>
        public static Vector3 Keep(Vector3 anchor, Vector3 want, ref float reach, float dt)
        {
            var fit = Room(anchor, want);
            // A shorter reach is taken at once, so the view never passes into the steel. A longer
            // one grows 0.8 per second, so going from 0.4 to 1 takes 0.75 s.
            reach = fit < reach ? fit : Mathf.MoveTowards(reach, fit, dt * ReachRate);
            return anchor + (want - anchor) * reach;
        }

        /// <summary>
        /// Whether the track is a tube at a distance along it or 40 m further on.
        /// </summary>
        public static bool Enclosed(TrackSpline track, float distance)
        {
            // Also checks 40 m ahead, so the tube framing begins blending before the tube arrives.
            return track.FrameAt(distance).Zone == TrackZone.Tube
                || track.FrameAt(distance + 40f).Zone == TrackZone.Tube;
        }

        /// <summary>
        /// How far from an anchor the camera can sit towards a wanted spot, as a fraction
        /// of the distance, without a sphere cast from the anchor reaching anything but a
        /// craft.
        /// </summary>
        public static float Room(Vector3 anchor, Vector3 want)
        {
            var dir = want - anchor;
            float range = dir.magnitude;
            // Below 1 cm there is nothing to test. Returning early also avoids dividing by zero.
            if (range < 0.01f) return 1f;
            dir /= range;
            // A shared buffer of 16; any hits past that are dropped.
            int n = Physics.SphereCastNonAlloc(anchor, Radius, dir, hits, range,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            float breaks = range;
            for (int i = 0; i < n; i++)
            {
                // A sphere cast reports shapes already overlapping its start at distance zero.
                // Those are skipped so the reach doesn't collapse to nothing.
                if (hits[i].distance <= 0f) continue;
                if (hits[i].collider.GetComponentInParent<HoverCraft>() != null) continue;
                breaks = Mathf.Min(breaks, hits[i].distance);
            }
            // Backs off 0.3 m from the hit but never nearer than min(1.5 m, range). With range 10
            // and a hit at 0.5 this gives 1.5 / 10 = 0.15.
            return breaks >= range ? 1f : Mathf.Max(breaks - 0.3f, Mathf.Min(1.5f, range)) / range;
        }

        static readonly RaycastHit[] hits = new RaycastHit[16];

        // How fast the view eases back out towards a reach the cast now allows.
        const float ReachRate = 0.8f;

        // The orbit's distance and height inside a tube, how long the swing takes to
        // settle, and how fast the tube framing blends in and out.
        const float NarrowRadius = 6f;
        const float NarrowHeight = 2f;
        const float SwingIn = 4f;
        const float EclipseRate = 1.5f;

        /// <summary>Where a demo run starts on a track: anywhere on a loop, and on a
        /// point-to-point course somewhere it can run for the given time before the end.</summary>
        public static float RunStart(TrackSpline track, float length)
        {
            if (track.Loop) return Random.Range(0f, track.Length);
            // Leaves room for the run at RunSpeed plus 80 m. For 10 s that is 400 m before the
            // end; a shorter course starts at its first distance.
            float start = track.LastDistance - RunSpeed * length - 80f;
            return start > 0f ? Random.Range(0f, start) : track.FirstDistance;
        }

        /// <summary>The shot for a demo run: beside the road above the given distance,
        /// kept clear of the steel, pulled in inside a tube, and looking 45 m ahead.</summary>
        public static void RunPose(TrackSpline track, float distance, float side,
                                   ref float reach, ref float low, float dt,
                                   out Vector3 pos, out Quaternion rot)
        {
            var f = track.FrameAt(distance);
            var ahead = track.FrameAt(distance + 45f);
            var anchor = f.Position + f.Up * 1.5f;
            low = Mathf.MoveTowards(low, Enclosed(track, distance) ? 1f : 0f, dt * EclipseRate);
            float eclipse = Mathf.SmoothStep(0f, 1f, low);
            var want = anchor + f.Lateral(side * f.HalfWidth * Mathf.Lerp(0.6f, 0f, eclipse), Mathf.Lerp(11f, 2.5f, eclipse)) - anchor;
            // As the tube blend rises, the first Lateral argument goes from 0.6 of the half width
            // to zero and the second from 11 to 2.5.
            pos = Keep(anchor, f.Lateral(side * f.HalfWidth * Mathf.Lerp(0.6f, 0f, eclipse), Mathf.Lerp(11f, 2.5f, eclipse)), ref reach, dt);
            // Aims one up-unit above the frame 45 m ahead.
            rot = Quaternion.LookRotation(ahead.Position + ahead.Up - pos, f.Up);
        }
    }
}
