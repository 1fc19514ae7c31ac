/*
 * Builds three child particle systems under this object in Init: a wide streak box, a small near
 * streak box and a splash system that only emits on demand. Init must run first, since LateUpdate
 * returns until the camera is set. Each LateUpdate moves both streak boxes ahead of the followed
 * body's velocity and up against a smoothed down direction. It then sets their emission rates from
 * Intensity, an eased menu factor and a per-style density. For wet styles it also scatters
 * splashes on track frames near the body. Restyle and Tint change only the two streak systems.
 */
using UnityEngine;

namespace ZalveZo
{
    /// <summary>
    /// GPU rain: high-altitude streaks around the camera plus burst splashes along the track
    /// near the followed body. Streaks are stretched by their own velocity (renderer velocityScale).
    /// </summary>
    public class RainSystem : MonoBehaviour
    {
        /// <summary>
        /// Multiplies both streak emission rates and the splash accumulation, and is read every
        /// LateUpdate, so a change applies on the next frame; 0 stops new streaks and splashes.
        /// </summary>
        public float Intensity = 1f;

        /// <summary>What falls.</summary>
        public enum Style { Rain, Methane, Dust, Meteors, Drizzle }

        // Density scale for the meteor shower.
        private const float Shower = 0.008f;

        /// <summary>
        /// Target for menuEase while intro is true in LateUpdate, so the weather runs at half
        /// density.
        /// </summary>
        private const float MenuDensity = 0.5f;

        /// <summary>
        /// Looked up with FindFirstObjectByType on each LateUpdate until one is found.
        /// </summary>
        private RaceManager race;

        private Style style;
        /// <summary>
        /// When set, and a track and a body exist, down eases toward the negated up vector of the
        /// nearest track frame instead of staying world down.
        /// </summary>
        private bool followTrackUp;

        private static Color BrandPink => NeonTheme.BrandPink;
        private static Color BrandCyan => NeonTheme.BrandCyan;

        /// <summary>
        /// Assigns style before creating the systems because Restyle reads the field, and calls
        /// Tint last so the neon colours replace any startColor Restyle set.
        /// </summary>
        public void Init(Transform camera, Rigidbody followBody, TrackSpline track,
            Material streakMat, Material splashMat, Style style = Style.Rain,
            bool followTrackUp = false, Color? trackNeon = null)
        {
            cam = camera;
            follow = followBody;
            this.track = track;
            this.style = style;
            this.followTrackUp = followTrackUp;
            // The emission rate set here from these arguments (28000 / 1.4 s = 20000 per second)
            // is replaced in every LateUpdate by 19000 × Intensity × density.
            streaks = CreateStreaks(streakMat, "RainStreaks", 110f, 28000, 1.4f, 0.018f, 0.035f);
            nearStreaks = CreateStreaks(streakMat, "RainNear", 18f, 3000, 0.6f, 0.012f, 0.022f);
            splashes = CreateSplashes(splashMat);
            // Restyle has no case for Drizzle, so Rain and Drizzle keep the creation values and
            // differ only in the density chosen in LateUpdate.
            if (style != Style.Rain) Restyle();
            // The track's neon tint goes over whatever the style set.
            if (trackNeon.HasValue) Tint(trackNeon.Value);
        }

        public void SetLayer(int layer)
        {
            // Valid only after Init, since the three systems are created there.
            foreach (var p in new[] { streaks, nearStreaks, splashes }) p.gameObject.layer = layer;
        }

        private void Tint(Color trackNeon)
        {
            // With GradientMode.Fixed and RandomColor, each particle takes the first key at or
            // after a random time, giving 34% ghost, 24% track neon, 22% pink and 20% cyan; ghost
            // drops also get the fainter 0.42 alpha.
            var ghost = new Color(0.8f, 0.82f, 1f);
            var g = new Gradient { mode = GradientMode.Fixed };
            g.SetKeys(
                new[] { new GradientColorKey(ghost, 0.34f),
                        new GradientColorKey(trackNeon, 0.58f),
                        new GradientColorKey(BrandPink, 0.8f),
                        new GradientColorKey(BrandCyan, 1f) },
                new[] { new GradientAlphaKey(0.42f, 0.34f), new GradientAlphaKey(0.8f, 1f) });
            foreach (var p in new[] { streaks, nearStreaks })
            {
                var main = p.main;
                // Particle module structs write through to their system, so assigning on the local
                // copy takes effect.
                main.startColor = new ParticleSystem.MinMaxGradient(g) { mode = ParticleSystemGradientMode.RandomColor };
            }
        }

        private void Restyle()
        {
            foreach (var p in new[] { streaks, nearStreaks })
            {
                var main = p.main;
                var vol = p.velocityOverLifetime;
                var rend = p.GetComponent<ParticleSystemRenderer>();
                switch (style)
                {
                    case Style.Methane:
                        // Thick warm drops, slower fall.
                        main.startSize = new ParticleSystem.MinMaxCurve(0.035f, 0.06f);
                        main.startLifetime = 3.5f;
                        main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.7f, 0.4f, 0.25f), new Color(1f, 0.8f, 0.55f, 0.45f));
                        // Compared with the default fall of 34 to 42 m/s, this is roughly a third
                        // of the speed, so the stretched drops are shorter unless velocityScale
                        // makes up for it.
                        vol.y = new ParticleSystem.MinMaxCurve(-11f, -15f);
                        rend.velocityScale = 0.07f;
                        break;
                    case Style.Dust:
                        // Fine sand driven across by wind: mostly sideways.
                        main.startSize = new ParticleSystem.MinMaxCurve(0.012f, 0.025f);
                        main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.5f, 0.3f, 0.2f), new Color(1f, 0.65f, 0.45f, 0.4f));
                        vol.x = new ParticleSystem.MinMaxCurve(30f, 45f);
                        vol.y = new ParticleSystem.MinMaxCurve(-4f, -8f);
                        rend.velocityScale = 0.04f;
                        break;
                    case Style.Meteors:
                        // Bright slanted falls that fade in and out over their short life.
                        main.startSize = new ParticleSystem.MinMaxCurve(0.9f, 1.8f);
                        main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.4f);
                        var meteorGrad = new Gradient { mode = GradientMode.Fixed };
                        meteorGrad.SetKeys(
                            new[] { new GradientColorKey(BrandPink, 0.45f), new GradientColorKey(BrandCyan, 0.9f), new GradientColorKey(new Color(0.95f, 0.95f, 1f), 1f) },
                            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) });
                        // The same fixed-key rule splits meteors into 45% pink, 45% cyan and 10%
                        // near white, all at full alpha.
                        main.startColor = new ParticleSystem.MinMaxGradient(meteorGrad) { mode = ParticleSystemGradientMode.RandomColor };
                        vol.x = new ParticleSystem.MinMaxCurve(110f, 160f);
                        vol.y = new ParticleSystem.MinMaxCurve(-45f, -75f);
                        rend.velocityScale = 0.3f;
                        var col = p.colorOverLifetime;
                        col.enabled = true;
                        // Colour over lifetime multiplies the start colour, so alpha climbs from 0
                        // to 1 by a quarter of the life, is 0.7 at 60% and reaches 0 at the end.
                        col.color = new Gradient { colorKeys = new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) }, alphaKeys = new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f), new GradientAlphaKey(0.7f, 0.6f), new GradientAlphaKey(0f, 1f) } };
                        break;
                }
            }
            if (style == Style.Meteors)
            {
                // Meteors fall over a much wider box; the near layer is not used.
                var sh = streaks.shape;
                // Widens the 110 × 1 × 110 creation box; LateUpdate also lifts this box 260 m
                // instead of 26 m for meteors.
                sh.scale = new Vector3(1400, 60, 1400);
                nearStreaks.gameObject.SetActive(false);
            }
        }

        private ParticleSystem CreateStreaks(Material mat, string name, float box, int maxParticles,
            float lifetime, float minSize, float maxSize)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            // A newly added system plays on awake, so it is stopped and cleared; the settings are
            // then applied to an empty system, and Play at the end starts it.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            // World space keeps live drops where they were spawned while LateUpdate moves the
            // emitter with the camera.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = lifetime;
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(minSize, maxSize);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.7f, 0.75f, 1f, 0.25f),
                new Color(0.9f, 0.85f, 1f, 0.5f));
            main.maxParticles = maxParticles;

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(box, 1f, box);

            var vol = ps.velocityOverLifetime;
            vol.enabled = true;
            // Velocity in local space means the rotation set in LateUpdate tilts the fall; with
            // the default down, local −Y is world down.
            vol.space = ParticleSystemSimulationSpace.Local;
            vol.x = new ParticleSystem.MinMaxCurve(2.5f, 4f);
            vol.y = new ParticleSystem.MinMaxCurve(-34f, -42f);
            vol.z = new ParticleSystem.MinMaxCurve(0.5f, 1.5f);

            var emission = ps.emission;
            emission.rateOverTime = maxParticles / lifetime; // keep the volume full

            var rend = go.GetComponent<ParticleSystemRenderer>();
            rend.sharedMaterial = mat;
            // Stretch mode lengthens each streak with its speed through velocityScale, which
            // Restyle changes per style.
            rend.renderMode = ParticleSystemRenderMode.Stretch;
            rend.velocityScale = 0.035f;
            rend.lengthScale = 1f;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;

            ps.Play();
            return ps;
        }

        private ParticleSystem CreateSplashes(Material mat)
        {
            var go = new GameObject("RainSplashes");
            go.transform.SetParent(transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.25f, 0.45f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.15f, 0.35f);
            main.startColor = new Color(0.8f, 0.85f, 1f, 0.5f);
            // At 1600 splashes per second and at most 0.45 s of life, about 720 are alive at
            // Intensity 1, so this cap binds only above roughly 8.
            main.maxParticles = 6000;

            var emission = ps.emission;
            emission.enabled = false; // bursts are emitted manually
            var shape = ps.shape;
            // With the shape off, every manual Emit places the particle exactly at the EmitParams
            // position.
            shape.enabled = false;

            var size = ps.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f,
                new AnimationCurve(new Keyframe(0f, 0.2f), new Keyframe(1f, 1.6f)));
            var col = ps.colorOverLifetime;
            col.enabled = true;
            col.color = new Gradient
            {
                colorKeys = new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                alphaKeys = new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) }
            };

            var rend = go.GetComponent<ParticleSystemRenderer>();
            rend.sharedMaterial = mat;
            // Drawn flat and facing world up; the quad does not follow the track's tilt.
            rend.renderMode = ParticleSystemRenderMode.HorizontalBillboard;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;

            ps.Play();
            return ps;
        }

        // ==================== Per-frame ====================

        private Transform cam;
        private Rigidbody follow;
        private TrackSpline track;
        private ParticleSystem streaks, nearStreaks, splashes;
        private float splashAccumulator;
        /// <summary>
        /// Moves 0.8 per unscaled second toward 0, 0.5 or 1, so going from half to full density
        /// takes 0.625 s, even while the game is paused.
        /// </summary>
        private float menuEase = 0.5f;
        private Vector3 down = Vector3.down; // where the track-up storm pours, smoothed
        /// <summary>
        /// Last closest track index, shared by LateUpdate and EmitSplashes and passed back to
        /// ClosestIndex; it starts at -1.
        /// </summary>
        private int trackHint = -1;
        /// <summary>
        /// A fixed seed, so the sequence of splash offsets is the same in every run.
        /// </summary>
        private readonly System.Random rng = new System.Random(7);

        private void LateUpdate()
        {
            if (cam == null) return;
            var vel = follow != null ? follow.linearVelocity : Vector3.zero;
            if (followTrackUp && track != null && follow != null)
            {
                trackHint = track.ClosestIndex(follow.position, trackHint);
                // 1 − exp(−3·dt) makes the smoothing independent of frame rate: down covers about
                // 63% of the gap in 1/3 s, or about 4.9% per frame at 60 fps.
                down = Vector3.Slerp(down, -track[trackHint].Up, 1f - Mathf.Exp(-3f * Time.deltaTime)).normalized;
            }
            // Turns both emitters so their local −Y points along down.
            var rot = Quaternion.FromToRotation(Vector3.down, down);
            if (race == null) race = Object.FindFirstObjectByType<RaceManager>();
            // Menu density before the race (unless the drone sweeps), after the finish and while
            // paused; none at all while the menu rain is on.
            bool sweeping = race != null && (race.Phase != RacePhase.Title || DroneCamera.Sweeping) && race.Phase != RacePhase.Finished;
            bool intro = race != null && (!sweeping || PauseMenu.Paused);
            menuEase = Mathf.MoveTowards(menuEase, MenuRain.On ? 0f : intro ? MenuDensity : 1f, Time.unscaledDeltaTime * (1f / 1.25f));
            // Example: meteors at full ease and Intensity 1 give 19000 × 0.008 = 152 streaks per
            // second.
            float density = menuEase * (style == Style.Meteors ? Shower : style == Style.Dust ? 0.7f : style == Style.Methane ? 0.45f : style == Style.Drizzle ? 0.3f : 1f);
            // Leads the camera by 0.55 s of travel, so 27.5 m ahead at 50 m/s, so drops are
            // already falling where the camera arrives.
            streaks.transform.SetPositionAndRotation(cam.position + vel * 0.55f - down * (style == Style.Meteors ? 260f : 26f), rot);
            var em = streaks.emission;
            em.rateOverTime = 19000f * Intensity * density;
            nearStreaks.transform.SetPositionAndRotation(cam.position + vel * 0.2f - down * 9f, rot);
            var em2 = nearStreaks.emission;
            em2.rateOverTime = 4000f * Intensity * density;
            // Dust and Meteors get no splashes, and splashes scale by menuEase but not by the
            // style density.
            if (style == Style.Rain || style == Style.Methane || style == Style.Drizzle)
                EmitSplashes(vel, menuEase);
        }

        /// <summary>
        /// Track-surface splashes around the followed body only, so the cost stays constant no
        /// matter how long the track is. Particles live in world space and stay where they
        /// landed, exactly like drops on the road.
        /// </summary>
        private void EmitSplashes(Vector3 vel, float ease)
        {
            if (track == null || follow == null) return;
            trackHint = track.ClosestIndex(follow.position, trackHint);
            // Carries fractions across frames: at 60 fps, Intensity 1 and full ease, this adds
            // about 26.7 per frame, so 26 are emitted and the rest is kept.
            splashAccumulator += Time.deltaTime * 1600f * Intensity * ease;
            var ep = new ParticleSystem.EmitParams();
            // With Spacing 2 the window is 35, and Next(−8, 35) gives −8 to 34 frames, so splashes
            // land from about 16 m behind to 68 m ahead of the body.
            var window = Mathf.RoundToInt(70f / track.Spacing);
            while (splashAccumulator >= 1f)
            {
                splashAccumulator -= 1f;
                var frame = track[trackHint + rng.Next(-window / 4, window)];
                // Spreads the splash evenly across the full width, half a width to each side of
                // the centre line.
                var lateral = ((float)rng.NextDouble() - 0.5f) * frame.Width;
                ep.position = frame.Lateral(lateral, 0.04f);
                // Only position is set, so size, lifetime and colour come from the main module's
                // start values.
                splashes.Emit(ep, 1);
            }
        }
    }
}
