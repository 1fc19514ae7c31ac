using UnityEngine;

namespace ZalveZo
{
    /// <summary>
    /// Industrial vents that puff steam just outside the track's edges. The steam borrows part of
    /// the neon palette's colour mixed toward grey, at low alpha. No actual light emitters — the
    /// transparent sprite material carries the look. Skyways get no vents; alleys now and then get
    /// an extra one on the road itself.
    /// Runs once after TrackBuilder.Build, under the given parent.
    /// </summary>
    public static class SteamVents
    {
        public static void Build(TrackSpline track, WorldMaterials mats, Transform parent, int seed)
        {
            // The same seed gives the same vents. Reordering any rng call moves every vent after
            // it.
            var rng = new System.Random(seed);
            var group = new GameObject("SteamVents").transform;
            group.SetParent(parent, false);

            // One vent every 35-85 m on a random side, 1.4 m past the edge.
            for (float s = 30f; s < track.Length; s += 35f + (float)rng.NextDouble() * 50f)
            {
                var frame = track.FrameAt(s);
                // Skyways skip before the side and colour draws, so they consume only the spacing
                // draw.
                if (frame.Zone == TrackZone.Skyway) continue;
                int side = rng.Next(2) == 0 ? -1 : 1;
                var pos = frame.Lateral(side * (frame.HalfWidth + 1.4f), 0.05f);
                var neon = mats.NeonColors[mats.NeonIndex(rng)];
                // The tint is 55% blue-grey and 45% neon.
                var steam = Color.Lerp(new Color(0.75f, 0.78f, 0.85f), neon, 0.45f);
                // Alleys get strength 1 (alpha 0.16, 18 per second); other zones get 0.7 (alpha
                // 0.112, 12.6 per second).
                CreatePlume(group, pos, steam, mats.Spray, frame.Zone == TrackZone.Alley ? 1f : 0.7f);
                // About 30% of alley vents add a road plume within half the half-width of the
                // centre.
                if (frame.Zone == TrackZone.Alley && rng.NextDouble() < 0.3)
                    CreatePlume(group, frame.Lateral(((float)rng.NextDouble() - 0.5f) * frame.HalfWidth, 0.05f), steam, mats.Spray, 0.8f);
            }
        }

        /// <summary>
        /// One vent: a narrow upward-cone particle plume at ground level that drifts and rises
        /// while growing and fading, with a constant low looping emission rate.
        /// </summary>
        private static void CreatePlume(Transform parent, Vector3 pos, Color tint, Material mat, float strength)
        {
            var fan = new GameObject("Steam");
            fan.transform.SetParent(parent, false);
            fan.transform.position = pos;
            var ps = fan.AddComponent<ParticleSystem>();
            // A fresh system would start playing with defaults; it is stopped and cleared until
            // configured, then Play runs the prewarm.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(3f, 5.5f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.8f, 2f);
            main.startSize = new ParticleSystem.MinMaxCurve(1.2f, 2.4f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f); // radians
            main.startColor = new Color(tint.r, tint.g, tint.b, 0.16f * strength);
            // At 18 per second and 5.5 s life, up to about 99 are alive, under the 120 cap.
            main.maxParticles = 120;
            main.prewarm = true; // already mid-puff when first seen
            main.loop = true;

            // Cone pointed up.
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 12f;              // narrow: just a plume, not a spray fan
            shape.radius = 0.6f;            // base: a small puff
            // Tipping the cone's axis by -90° on x points it up.
            shape.rotation = new Vector3(-90f, 0f, 0f);

            var emission = ps.emission;
            emission.rateOverTime = 18f * strength;

            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            // Drift is in world space, so every plume leans toward +x whatever the vent's facing.
            vel.space = ParticleSystemSimulationSpace.World;
            vel.x = new ParticleSystem.MinMaxCurve(0.4f, 1.2f);
            vel.y = new ParticleSystem.MinMaxCurve(0.6f, 1.5f);
            vel.z = new ParticleSystem.MinMaxCurve(-0.3f, 0.3f);

            var size = ps.sizeOverLifetime;
            size.enabled = true;
            // Size grows from 0.5× to 4×, so a 1.2–2.4 m puff ends at 4.8–9.6 m.
            size.size = new ParticleSystem.MinMaxCurve(1f,
                new AnimationCurve(new Keyframe(0f, 0.5f), new Keyframe(1f, 4f)));
            var col = ps.colorOverLifetime;
            col.enabled = true;
            // White keys leave the start tint alone. Alpha fades in over the first 20% of life and
            // out by the end.
            col.color = new Gradient
            {
                colorKeys = new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                alphaKeys = new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(0f, 1f) }
            };

            var rend = fan.GetComponent<ParticleSystemRenderer>();
            rend.sharedMaterial = mat;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
            // Distance sorting keeps the overlapping transparent puffs drawing back to front.
            rend.sortMode = ParticleSystemSortMode.Distance;

            ps.Play();
        }
    }
}
