/*
 * Builds the Moon's trackside world: crater terrain, boulders, course lights, pillars under the
 * loop, a three-dish array, a domed base, a lander, signs and a space sky. The constructor creates
 * the materials and the crater list: 70 seeded random craters plus four set at fixed course
 * distances. Shape, which the base class calls for terrain heights, adds the craters from
 * CraterHeight to broad Perlin maria and small lumps, and fades them in with a. Build runs the
 * steps in order, terrain first, and Finish last with the light cap.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZalveZo
{
    /// <summary>The Moon world: cratered terrain with a dish array, a base and a lander beside the course.</summary>
    public class MoonBuilder : OffRoadBuilder
    {
        /// <summary>
        /// Distance along the course between course lights, passed to BuildCourseLights.
        /// </summary>
        const float LightSpacing = 60f;
        /// <summary>
        /// Light cap passed to Finish at the end of Build.
        /// </summary>
        const int MaxLights = 200;

        /// <summary>
        /// Created once in the constructor and shared by every batch that uses them.
        /// </summary>
        readonly Material regolith, darkRock, hull, foil;
        // (position, radius)
        readonly List<(Vector2 p, float r)> craters = new List<(Vector2, float)>();

        public MoonBuilder(TrackSpline track, WorldMaterials mats, Transform parent, TrackDef def)
            : base(track, mats, parent, def, "Moon")
        {
            regolith = TrackSurface.MaterialFor(TrackZone.Regolith, mats);
            darkRock = WorldMaterials.Plain(mats.Metal, new Color(0.06f, 0.06f, 0.065f), 0.25f, "LunarRock",
                metallic: 0f, coat: 0f);
            hull = WorldMaterials.Plain(mats.Metal, new Color(0.5f, 0.5f, 0.52f), 0.55f, "BaseHull", metallic: 0.5f, coat: 0f);
            foil = WorldMaterials.Plain(mats.Metal, new Color(0.75f, 0.55f, 0.18f), 0.7f, "LanderFoil", metallic: 1f, coat: 0f);

            // A fixed offset from the track seed, so the same TrackDef always gives the same
            // craters.
            var rng = new System.Random(def.Seed + 7);
            for (int i = 0; i < 70; i++)
            {
                // The power of 2.5 skews radii toward small craters: a draw of 0.5 gives 0.5^2.5 ≈
                // 0.177, so r = 20 + 140 × 0.177 ≈ 45.
                float r = Mathf.Lerp(20f, 160f, Mathf.Pow((float)rng.NextDouble(), 2.5f));
                // Centres fall in x from -1500 to 2100 and z from -1400 to 2000.
                craters.Add((new Vector2(-1500f + (float)rng.NextDouble() * 3600f, -1400f + (float)rng.NextDouble() * 3400f), r));
            }
            // Large craters beside the course at fixed distances (don't rely on random luck).
            foreach (var (d2, r) in new[] { (700f, 90f), (1150f, 70f), (2400f, 110f), (2620f, 80f) })
            {
                var f = track.FrameAt(d2);
                // Offset along the flattened negative Right by half width + 30 + r, which puts the
                // bowl's edge 30 units beyond the road edge.
                var c = f.Position - TracksideBuilder.Flat(f.Right) * (f.HalfWidth + 30f + r);
                craters.Add((new Vector2(c.x, c.z), r));
            }
        }

        protected override Material[] Grounds => new[] { regolith };
        /// <summary>
        /// There is only one ground material, so every terrain point gets index 0.
        /// </summary>
        protected override int Ground(Vector3 normal, float y, float a) => 0;

        protected override bool TerrainShadows => true;
        protected override float NearCell => 4f;

        // Bowl craters with sharp rims and ejecta — the Moon's terrain.
        float CraterHeight(float x, float z)
        {
            // Each crater within 2.2 radii adds its height, so overlapping craters stack. Example
            // r = 100: at the centre bowl -24 plus peak 9 gives -15; at d = 1, rim alone gives +7.
            float h = 0;
            foreach (var (c, r) in craters)
            {
                float d = Vector2.Distance(new Vector2(x, z), c) / r;
                // d is distance in crater radii; past 2.2 the crater adds nothing.
                if (d > 2.2f) continue;
                // Depth 0.24r at the centre, with a 1 - d³ profile that keeps the floor flat and
                // steepens toward the wall.
                float bowl = d < 1f ? -r * 0.24f * (1f - Mathf.Pow(d, 3f)) : 0f;
                // Inside the wall the rim is a narrow Gaussian (width 0.12). Outside it decays
                // exponentially as ejecta: at d = 2.2 it is 0.07r × e^-4, about 0.13 for r = 100.
                float rim = r * 0.07f * (d < 1f ? Mathf.Exp(-Mathf.Pow((d - 1f) / 0.12f, 2f)) : Mathf.Exp(-(d - 1f) / 0.3f));
                // Only craters wider than 60 get a central peak, 0.09r high.
                float central = r > 60f ? r * 0.09f * Mathf.Exp(-Mathf.Pow(d / 0.13f, 2f)) : 0f;
                h += bowl + rim + central;
            }
            return h;
        }

        protected override float Shape(int i, int side, float a, float x, float z)
        {
            // Ramps from 0 at a = 0 to 1 at a = 35, so craters and lumps leave the terrain flat
            // where a is zero.
            float off = Mathf.SmoothStep(0f, 1f, a / 35f);
            // Broad maria swell up to 140 high, weighted by 1 - e^(-a/600): at a = 600 that is 63
            // percent.
            float maria = 140f * Mathf.PerlinNoise(x * 0.0015f + 3f, z * 0.0015f + 9f) * (1f - Mathf.Exp(-a / 600f));
            // Lump amplitude grows with a up to a cap of ±2, reached at a ≈ 27.
            float regolithLumps = (Mathf.PerlinNoise(x * 0.02f, z * 0.02f) - 0.5f) * Mathf.Min(a * 0.15f, 4f);
            // Plus a slope of 0.01 per unit of a.
            return (CraterHeight(x, z) + regolithLumps) * off + maria + a * 0.01f;
        }

        public void Build()
        {
            BuildTerrain();
            BuildArray(3000f);
            BuildBoulders();
            BuildCourseLights(LightSpacing, 9f, WorldMaterials.SilverPalette[3], 8000f);
            BuildLoopLegs();
            BuildBase(track.FrameAt(-80f), -1);
            BuildLander(track.FrameAt(150f), -1);
            AddTrailSign(260f, +1, "TRANQUILITY BASE", 1.2f, 3.2f);
            AddTrailSign(1500f, -1, "LOOP AHEAD", 1.3f, 3.2f);
            // 198 is the same yaw BuildArray uses to aim its dishes.
            SpaceSky.Build(root, mats, def.Seed, 3200).AddEarth(198f, 9f, 1050f);
            Finish(MaxLights);
        }

        void BuildBoulders()
        {
            // Random steps of 8 to 18 along the course, skipping loop frames, with each boulder 4
            // to 150 out on a random side.
            for (float d = track.FirstDistance; d < track.LastDistance; d += Range(8f, 18f))
            {
                var f = track.FrameAt(d);
                if (f.Zone == TrackZone.Loop) continue;
                var p = Beside(f, Chance(0.5) ? 1 : -1, Range(4f, 150f));
                AddBoulder(darkRock, p, Range(0.8f, 3.5f));
            }
        }

        // Pillars under the loop where the track runs sideways, plus one light below its top.
        void BuildLoopLegs()
        {
            var mb = batches.For(mats.Metal);
            var ub = unlitBatches.For(mats.RailCyan);
            // Every fourth frame, and only where the track's Up is within 0.25 of horizontal,
            // which are the loop's side sections.
            for (int i = 0; i < track.Count; i += 4)
            {
                var f = track[i];
                if (f.Zone != TrackZone.Loop) continue;
                float up = Vector3.Dot(f.Up, Vector3.up);
                if (Mathf.Abs(up) > 0.25f) continue;
                // Starts 1.8 below the track surface.
                var top = f.Position - f.Up * 1.8f;
                // Flattened to y = 0, then pushed 18 outward along -Up. The y is then replaced
                // with the ground height less 1, so the beams sink into the regolith.
                var g = new Vector3(top.x, 0f, top.z) - f.Up * 18f;
                g.y = GroundAt(g) - 1f;
                // One thick pillar, then two thinner braces splayed 14 forward and back.
                mb.AddBeam(top, g, 1.6f, f.Forward);
                mb.AddBeam(top, g + f.Forward * 14f, 1f, f.Forward);
                mb.AddBeam(top, g - f.Forward * 14f, 1f, f.Forward);
                // A cyan unlit strip 0.9 further out, along the pillar.
                ub.AddBeam(top - f.Up * 0.9f, g - f.Up * 0.9f + Vector3.up, 0.15f, f.Forward);
            }
            // Only the first inverted loop frame (Up.y below -0.9) gets a light 40 below it;
            // return ends the search.
            foreach (var under in track.Frames)
            {
                if (under.Zone != TrackZone.Loop || under.Up.y >= -0.9f) continue;
                RequestLight(under.Position + Vector3.down * 40f, WorldMaterials.SilverPalette[3],
                    30000f, 90f, force: true, volumetric: true);
                return;
            }
        }

        void BuildLander(TrackFrame f, int side)
        {
            var center = Beside(f, side, 28f);
            var tangent = -TracksideBuilder.Flat(f.Right) * side;
            var orient = Quaternion.LookRotation(tangent, Vector3.up);
            // The body sits 1.9 above the lander's centre point.
            var center0 = center + Vector3.up * 1.9f;

            // Descent-stage octagonal prism
            var mm = batches.For(foil);
            mm.AddBox(center0, orient, new Vector3(4.2f, 1.65f, 4.2f), 1f, true);
            // A second box turned 45° merges with the first into an octagonal prism.
            mm.AddBox(center0, orient * Quaternion.Euler(0f, 45f, 0f), new Vector3(3.6f, 1.6f, 3.6f), 1f, true);
            var mb = batches.For(mats.Metal);
            var mh = batches.For(hull);
            for (int i = 0; i < 4; i++)
            {
                // Legs go out on the diagonals, 45° + i × 90° from the body's facing.
                var dir = orient * (Quaternion.Euler(0f, 45f + i * 90f, 0f) * Vector3.forward);
                var strut = center0 + dir * 2.2f + Vector3.up * 0.4f;
                var foot = center + dir * 4.4f;
                // Each foot pad sits 0.15 above the local ground, so legs follow uneven terrain.
                foot.y = GroundAt(foot) + 0.15f;
                mb.AddBeam(strut, foot + Vector3.up * 0.2f, 0.18f, Vector3.up);
                mb.AddBeam(center0 + dir * 2f - Vector3.up * 0.7f, foot + Vector3.up * 0.3f, 0.1f, Vector3.up);
                mh.AddBox(foot, Quaternion.Euler(0f, i * 45f, 0f), new Vector3(0.9f, 0.15f, 0.9f), 1f, true);
                // Leg 0 gets six ladder rungs, evenly spaced from strut to foot.
                if (i == 0)
                    for (int k = 0; k < 6; k++)
                        mb.AddBeam(Vector3.Lerp(strut, foot, k / 6f) - Vector3.Cross(dir, Vector3.up) * 0.25f,
                            Vector3.Lerp(strut, foot, k / 6f) + Vector3.Cross(dir, Vector3.up) * 0.25f, 0.05f, Vector3.up);
            }

            // Flag pole + flag
            var pole = center + tangent * 6f + Vector3.Cross(Vector3.up, tangent) * 3f;
            pole.y = GroundAt(pole);
            mb.AddBeam(pole, pole + Vector3.up * 2.6f, 0.05f, Vector3.forward);
            var staffDir = Vector3.Cross(Vector3.up, tangent).normalized;
            mb.AddBeam(pole + Vector3.up * 2.5f, pole + Vector3.up * 2.5f + staffDir * 1.5f, 0.03f, Vector3.up);
            var fm = batches.For(mats.Flag);
            var top = pole + Vector3.up * 2.5f;
            var flying = top + staffDir * 1.5f;
            fm.AddQuad(top - Vector3.up * 0.95f, top, flying, flying - Vector3.up * 0.95f, new Rect(0, 0f, 1, 1));
            // The same quad with reversed winding and mirrored UVs, so the back face shows the
            // flag unmirrored.
            fm.AddQuad(flying - Vector3.up * 0.95f, flying, top, top - Vector3.up * 0.95f, new Rect(1, 0f, -1, 1));   // back

            RequestLight(center + tangent * 9f + Vector3.up * 6f, WorldMaterials.SilverPalette[3], 6000f, 22f,
                force: true, volumetric: true);
            // The sign stands 40 before the lander on the same side.
            AddTrailSign(f.Distance - 40f, side, "APOLLO 11" + "  ·  " + "JULY 1969", 1f, 3.2f);
            Take(center, 9f);
        }

        // Three large radio dishes on the left side of the course.
        void BuildArray(float distance)
        {
            var f = track.FrameAt(distance);
            // The dishes line up along this flattened forward, 62 apart, with the middle one at
            // the given distance.
            var f2 = TracksideBuilder.Flat(f.Forward);
            var toSky = Quaternion.Euler(0f, 198f, 0f) * Vector3.forward;
            // The pointing axis is the 198° yaw tilted up by 0.61086524 rad (about 35°).
            var axis = (toSky * Mathf.Cos(0.61086524f) + Vector3.up * Mathf.Sin(0.61086524f)).normalized;
            // u and v span the dish plane perpendicular to the axis; P builds rings from them.
            var u = Vector3.Cross(axis, Vector3.up).normalized;
            var v = Vector3.Cross(u, axis);
            var mh = batches.For(hull);
            var mb = batches.For(mats.Metal);
            var ub = unlitBatches.For(mats.RailCyan);
            for (int i = -1; i <= 1; i++)
            {
                var baseP = Beside(f, -1, 55f) + f2 * (i * 62f);
                baseP.y = GroundAt(baseP);
                var hub = baseP + Vector3.up * 16f;
                // parabolic dish: rings from r=0..14
                Vector3 P(int ring, int seg)
                {
                    // Five ring steps of 2.8 up to the 14 radius. Depth along the axis is 3.2 ×
                    // (r/14)², so the rim sits 3.2 ahead of the hub.
                    float r = 14f * ring / 5f;
                    // seg 28 gives 2π, which wraps back onto seg 0 and closes each ring.
                    float ang = seg * Mathf.PI * 2f / 28f;
                    return hub + axis * (3.2f * (r / 14f) * (r / 14f)) + (u * Mathf.Cos(ang) + v * Mathf.Sin(ang)) * r;
                }
                mb.AddBeam(baseP, hub - axis * 1.5f, 2.2f, Vector3.forward);
                mb.AddBox(baseP + Vector3.up * 0.6f, Quaternion.LookRotation(TracksideBuilder.Flat(u)), new Vector3(7f, 1.2f, 7f),
                    1f, true);
                for (int ring = 0; ring < 5; ring++)
                    for (int seg = 0; seg < 28; seg++)
                    {
                        var a = P(ring, seg); var b = P(ring, seg + 1); var c = P(ring + 1, seg); var dd = P(ring + 1, seg + 1);
                        mh.AddQuad(a, c, dd, b, new Rect(0, 0, 1, 1));
                        // The same quad wound the other way makes the dish visible from both
                        // sides.
                        mh.AddQuad(b, dd, c, a, new Rect(0, 0, 1, 1));
                    }
                for (int seg = 0; seg < 28; seg++)
                    ub.AddBeam(P(5, seg), P(5, seg + 1), 0.45f, axis);
                var feed = hub + axis * 10.5f;
                // Integer division picks rim segments 0, 9 and 18 for the three feed struts.
                for (int k = 0; k < 3; k++) mb.AddBeam(P(5, k * 28 / 3), feed, 0.18f, axis);
                unlitBatches.For(mats.Beacon).AddBox(feed, Quaternion.LookRotation(axis), Vector3.one * 0.9f, 1f, true);
                RequestLight(hub + axis * 6f + Vector3.up * 3f, WorldMaterials.SilverPalette[3], 9000f, 30f,
                    force: true, volumetric: true);
                // One light in front of the dish and one behind it.
                RequestLight(hub - axis * 9f, WorldMaterials.SilverPalette[3], 9000f, 30f, force: true, volumetric: true);
                Take(baseP, 18f);
            }
            // The sign stands 140 before the array, on the same side.
            AddTrailSign(distance - 140f, -1, "DEEP SPACE ARRAY", 1.2f, 3.2f);
        }

        void BuildBase(TrackFrame f, int side)
        {
            var center = Beside(f, side, 50f);
            var right = -TracksideBuilder.Flat(f.Right) * side;
            var f2 = TracksideBuilder.Flat(f.Forward);
            for (int i = 0; i < 4; i++)
            {
                // Four domes at offsets of -45, -15, 15 and 45 along the flattened forward.
                var c = center + f2 * ((i - 1.5f) * 30f);
                c.y = GroundAt(c);
                var mb = new MeshBuilder();
                float r = Range(6f, 9f);
                SpaceSky.AddSphere(mb, c - Vector3.up * (r * 0.3f), r, 24, 14);   // dome partly sunk into the regolith
                // Each dome is emitted as its own mesh rather than added to a batch.
                mb.Emit(root, "BaseDome", hull, true);
                // Tubes join each dome to the next, so the last one has none.
                if (i < 3)
                {
                    var next = center + f2 * ((i - 0.5f) * 30f); next.y = GroundAt(next);
                    batches.For(hull).AddBeam(c + Vector3.up * 2f, next + Vector3.up * 2f, 3.2f, Vector3.up); // connecting tube
                }
                // Glow strip and light sit on the dome's right-facing side, scaled to its radius.
                GlowStrip(mats.LaneLight, c + right * (r * 0.92f) + Vector3.up * 2f, right, Vector3.up, r * 0.8f, 0.6f);
                RequestLight(c + right * (r + 3f) + Vector3.up * 3f, WorldMaterials.SilverPalette[3], 3500f, 18f,
                    force: true, volumetric: true);
                Take(c, r + 3f);
            }
            // The mast stands 20 on the side opposite right.
            var mast = center - right * 20f; mast.y = GroundAt(mast);
            batches.For(mats.Metal).AddBeam(mast, mast + Vector3.up * 28f, 0.5f, Vector3.forward);
            unlitBatches.For(mats.Beacon).AddBox(mast + Vector3.up * 28.5f, Quaternion.identity, Vector3.one, 1f, true);
            AddSignPanel(center + right * 12f + Vector3.up * 8f, right, "TRANQUILITY BASE", 1.2f, 0);
        }
    }
}
