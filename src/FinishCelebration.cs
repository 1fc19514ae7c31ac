using System.Collections.Generic;
using UnityEngine;

namespace ZalveZo
{
    /// <summary>
    /// The showing off when the player crosses the line: fireworks where the
    /// place deserves them, and a short slow motion outside split screen.
    /// </summary>
    public class FinishCelebration : MonoBehaviour
    {
        // Phase durations and the run scale the whole event is tuned to, kept together
        // so a retune of the beat doesn't mean chasing constants across ramp and tail.
        const float SlowScale = 0.3f, SlowIn = 0.2f, SlowHold = 0.7f, SlowOut = 0.6f;

        RaceManager race;
        Material sparks;

        /// <summary>
        /// Taken at Init, so a record saved when the race finishes can't be the one the new lap is
        /// compared against.
        /// </summary>
        float recordAtStart;
        bool started;
        float startedAt;
        Color medal;
        readonly List<float> launches = new();

        static AudioClip[] bangs;

        // Slow motion: ramp down over 0.2 s, hold 0.7 s at 0.3, ramp up over 0.6 s,
        // through Time.timeScale. Negative while it isn't running.
        float slowFrom = -1f;

        // Whether the result banner is kept up longer, which only a win earns.
        public bool LongBanner { get; private set; }

        public void Init(RaceManager race, WorldMaterials mats)
        {
            this.race = race;
            sparks = mats.Sparks;
            recordAtStart = race.SavedRecord;
            // The clips are shared across instances. A destroyed clip compares equal to null, and
            // then the set is built again.
            if (bangs == null || bangs[0] == null)
                bangs = new[] { ProceduralAudio.FireworkBurst(11), ProceduralAudio.FireworkBurst(23), ProceduralAudio.FireworkBurst(37) };
        }

        void Update()
        {
            if (race == null) return;
            if (!started && race.Phase == RacePhase.Finished) Begin();
            if (!started) return;
            // Held still while paused or photographing: the clocks are pushed forward
            // so the launches and the slow motion resume exactly where they stopped.
            if (PauseMenu.Paused || PhotoMode.Active)
            {
                startedAt += Time.unscaledDeltaTime;
                if (slowFrom >= 0f) slowFrom += Time.unscaledDeltaTime;
                return;
            }
            SlowMotion();
            // Iterates backwards so RemoveAt doesn't skip the entry after a removed one.
            for (int i = launches.Count - 1; i >= 0; i--)
            {
                // Unscaled time, so the slow motion doesn't delay the launches.
                if (Time.unscaledTime - startedAt < launches[i]) continue;
                launches.RemoveAt(i);
                Launch();
            }
        }

        void SlowMotion()
        {
            if (slowFrom < 0f || PauseMenu.Paused || PhotoMode.Active) return;
            // Example: 0.5 s in falls in the hold (0.2 to 0.9 s), giving scale 0.3. Everything is
            // back at 1 after 1.5 s.
            float e = Time.unscaledTime - slowFrom;
            float scale;
            if (e < SlowIn)
                scale = Mathf.Lerp(1f, SlowScale, Mathf.SmoothStep(0f, 1f, e / SlowIn));
            else if (e < SlowIn + SlowHold)
                scale = SlowScale;
            else if (e < SlowIn + SlowHold + SlowOut)
                scale = Mathf.Lerp(SlowScale, 1f, Mathf.SmoothStep(0f, 1f, (e - SlowIn - SlowHold) / SlowOut));
            else
            {
                scale = 1f;
                // Stops itself here; the next call returns early.
                slowFrom = -1f;
            }
            Time.timeScale = scale;
        }

        /// <summary>
        /// Gives the clock back if the slow motion was still running, unless the pause
        /// is the one holding it.
        /// </summary>
        void OnDestroy()
        {
            if (slowFrom >= 0f && !PauseMenu.Paused) Time.timeScale = 1f;
        }

        /// <summary>
        /// One rocket, fired from beside the road some way ahead of the leading player
        /// and bursting above it.
        /// </summary>
        void Launch()
        {
            // A lower Position is further ahead, so this picks the leading player.
            var racer = (race.Player2 != null && race.Player2.Position < race.Player.Position)
                        ? race.Player2 : race.Player;
            var track = race.Track;
            float progress = Mathf.Repeat(Mathf.Max(racer.Progress, 0f), track.Length)
                             + Random.Range(50f, 140f);
            // A point-to-point course uses the unwrapped distance.
            if (!track.Loop) progress = Mathf.Max(racer.Progress, 0f) + Random.Range(50f, 140f);
            var f = track.FrameAt(progress);
            float side = Random.value < 0.5f ? -1f : 1f;
            // 4 to 18 m out beyond the edge of the road.
            var start = f.Lateral(side * (f.HalfWidth + Random.Range(4f, 18f)), 0f);
            // raised and pulled in towards the road, so the burst has air over it
            var target = start + f.Up * Random.Range(16f, 30f) - f.Right * side * Random.Range(2f, 8f);
            // 40% medal colour, then 30% each for primary and accent (0.6 × 0.5).
            var colour = Random.value < 0.4f ? medal
                         : Random.value < 0.5f ? NeonTheme.Primary
                         : NeonTheme.Accent;
            var go = new GameObject("Firework");
            go.transform.position = start;
            go.AddComponent<FireworkRocket>().Fire(start, target, Random.Range(0.9f, 1.3f), colour, sparks,
                bangs[Random.Range(0, bangs.Length)]);
            if (LogLaunches && Camera.main != null)
            {
                var vp = Camera.main.WorldToViewportPoint(target);
                Debug.Log($"[ZalveZo] Firework at {progress:F0} m, {Vector3.Distance(Camera.main.transform.position, target):F0} m from the camera, bursting at viewport ({vp.x:F2}, {vp.y:F2}, {vp.z:F0})");
            }
        }

        // Logs each launch's distance and place on screen, for checking the shot.
        static readonly bool LogLaunches = DevArgs.Has("-neonFinishShots");

        static readonly Color Gold = new(1f, 0.78f, 0.25f);
        static readonly Color Silver = new(0.8f, 0.88f, 1f);
        static readonly Color Bronze = new(1f, 0.55f, 0.25f);

        void Begin()
        {
            started = true;
            startedAt = Time.unscaledTime;
            // Online races set started but schedule no launches and no slow motion.
            if (RaceManager.Online) return;
            // Slow motion only runs with one local player.
            if (race.Player2 == null) slowFrom = Time.unscaledTime;
            int effective = race.Player.Position;
            if (race.Player2 != null) effective = Mathf.Min(effective, race.Player2.Position);
            int count;
            if (RaceManager.TimeTrial)
            {
                var p1 = race.Player;
                // fireworks only for a new best lap over the record held at the start
                count = p1.BestLap < float.MaxValue
                        && (recordAtStart <= 0f || p1.BestLap < recordAtStart - 0.0005f) ? 6 : 0;
                medal = Gold;
            }
            else
            {
                count = effective switch { 1 => 10, 2 => 4, 3 => 3, _ => 0 };
                medal = effective switch { 1 => Gold, 2 => Silver, _ => Bronze };
                // Only a race win sets this; a time trial never does.
                LongBanner = effective == 1;
            }
            for (int i = 0; i < count; i++)
                launches.Add(0.15f + i * (effective == 1 ? 0.26f : 0.45f) + Random.Range(0f, SlowIn));
        }
    }

    /// <summary>
    /// A rocket on an arc: it lifts off along the flight leaving a trail, and when it
    /// reaches the top it stops emitting and bursts into stars with a bang.
    /// </summary>
    public class FireworkRocket : MonoBehaviour
    {
        Vector3 from, to;
        float flight, t;
        Color colour;
        Material mat;
        AudioClip bang;
        ParticleSystem trail;
        bool burst;

        public void Fire(Vector3 from, Vector3 to, float flight, Color colour, Material mat, AudioClip bang)
        {
            this.from = from; this.to = to; this.flight = flight;
            this.colour = colour; this.mat = mat;
            this.bang = bang;
            // Nothing is burst until it reaches the apex; until then only the trail shows.
            trail = MakeSystem("Trail", 60);
            var tm = trail.main;
            tm.startLifetime = new ParticleSystem.MinMaxCurve(0.3f, 0.6f);
            tm.startSpeed = new ParticleSystem.MinMaxCurve(0.5f, 2f);
            tm.startSize = new ParticleSystem.MinMaxCurve(0.5f, 0.9f);
            // Scaled to six times, so the trail colour goes well past one.
            tm.startColor = Color.Lerp(colour, Color.white, 0.5f) * 6f;
            var tmi = trail.emission;
            // Emits per metre travelled, with rateOverTime at zero, so the trail comes only from
            // the rocket's motion.
            tmi.rateOverDistance = new ParticleSystem.MinMaxCurve(4f);
            trail.Play();
            // Leaves room after the burst for the longest star lifetime of 2.1 s.
            Destroy(gameObject, flight + 3.5f);
        }

        ParticleSystem MakeSystem(string name, int max)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared at once, so nothing plays until Play or Emit is called.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            // World space, so particles stay where they were emitted rather than following the
            // rocket.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = max;
            main.playOnAwake = false;
            var em = ps.emission;
            em.rateOverTime = 0f;
            var shape = ps.shape;
            shape.enabled = false;
            var colLife = ps.colorOverLifetime;
            colLife.enabled = true;
            var grad = new Gradient();
            grad.colorKeys = new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
            grad.alphaKeys = new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.8f, 0.6f), new GradientAlphaKey(0f, 1f) };
            colLife.color = grad;
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            r.renderMode = ParticleSystemRenderMode.Stretch;
            r.velocityScale = 0.05f;
            r.lengthScale = 1.2f;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return ps;
        }

        void Update()
        {
            if (burst) return;
            t += Time.deltaTime;
            float k = Mathf.Clamp01(t / flight);
            // An ease-out, 1 - (1 - k)^2, which fast off the ground and slowing at the top. At k =
            // 0.5 it has covered 0.75 of the way.
            transform.position = Vector3.Lerp(from, to, 1f - (1f - k) * (1f - k));
            if (k >= 1f) Burst();
        }

        void Burst()
        {
            burst = true;
            // Stops emitting but keeps the particles already out, so the trail fades instead of
            // vanishing.
            trail.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            var stars = MakeSystem("Stars", 220);
            var main = stars.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 2.1f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(22f, 36f);
            main.startSize = new ParticleSystem.MinMaxCurve(1.4f, 2.4f);
            main.startColor = colour * 1.8f;
            main.gravityModifier = 0.35f;
            var shape = stars.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.5f;
            var limit = stars.limitVelocityOverLifetime;
            limit.enabled = true;
            limit.limit = 6f;
            limit.dampen = 0.08f;
            stars.Play();
            // The integer Random.Range excludes its top, giving 150 to 209 stars, inside the cap
            // of 220.
            stars.Emit(Random.Range(150, 210));
            var hit = WorldSound.Attach(gameObject, bang, 0.9f, 40f, 500f, false, false);
            hit.Source.pitch = Random.Range(0.85f, 1.15f);
            hit.Source.Play();
        }
    }
}
