/*
 * Builds a night course on the shore of a methane sea by extending OffRoadBuilder. The overrides
 * shape the terrain as a sinking beach on side -1 and rolling dunes on the other side, both heaped
 * up inside two fixed stretches of course distance, and choose dune or ice rock by slope. Build
 * then calls BuildTerrain before everything else, because the later placements read ground height
 * through Beside, GroundAt and HeightAt and compare it with SeaLevel. The materials made in the
 * constructor sit in readonly fields that all the build methods share. Lights are requested along
 * the way and capped by the single Finish call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Random = System.Random;

namespace ZalveZo
{
    /// <summary>
    /// Titan course at night. A dune field runs along the shore of a methane sea, with
    /// boulders and ice-rock shelves, foam at the waterline, drifting ice rafts, rocky islets
    /// with beacons and a line of buoys. Outposts with domes and launch pads stand at both
    /// ends, flare stacks burn at the refinery, and a survey probe, a surfaced submarine and
    /// a distant cryovolcano stand off the course under Saturn.
    /// </summary>
    public class TitanBuilder : OffRoadBuilder
    {
        /// <summary>
        /// Height of the sea surface. Build lifts the sea object to it, and Waterline, OnSea, the
        /// foam strips and the boulder cut-off all compare ground against this same value.
        /// </summary>
        const float SeaLevel = 2f;
        /// <summary>
        /// Spacing handed to BuildCourseLights; Shape also reuses it as the width over which the
        /// dune-cut heap fades out (from 60 to 130 off the edge).
        /// </summary>
        const float LightSpacing = 70f;
        /// <summary>
        /// Limit passed to Finish once every light has been requested.
        /// </summary>
        const int MaxLights = 220;
        /// <summary>
        /// Width over which sea-side ground sinks from the road edge. It is also reused as the
        /// spacing between outpost domes and as the clear radius around the probe.
        /// </summary>
        const float Beach = 26f;
        /// <summary>
        /// Extra height on the land side at full cut strength; the sea side adds a larger amount so
        /// both sides end at the same height.
        /// </summary>
        const float CutHeight = 16f;

        /// <summary>
        /// Creates every material once; the build methods reuse these fields instead of making
        /// their own, except for Glow calls and the foam and flare copies.
        /// </summary>
        public TitanBuilder(TrackSpline track, WorldMaterials mats, Transform parent, TrackDef def)
            : base(track, mats, parent, def, "Titan")
        {
            // Dune ground comes from the shared track-surface table, so it matches the dune zone
            // material used elsewhere.
            dune = TrackSurface.MaterialFor(TrackZone.Dune, mats);
            iceRock = WorldMaterials.Plain(mats.Metal, new Color(0.16f, 0.12f, 0.09f), 0.45f, "WaterIceRock", 0f, 0.3f);
            methane = WorldMaterials.Plain(mats.Metal, new Color(0.012f, 0.007f, 0.004f), 0.97f, "MethaneSea", 0f, 1f);
            // A white base map leaves the colour to the material colour. The scale set two lines
            // below then tiles the ripple normal map 90 times, since HDRP Lit applies the base
            // map's tiling to its other maps.
            methane.SetTexture("_BaseColorMap", Texture2D.whiteTexture);
            methane.SetTexture("_NormalMap", Ripples());
            // Without this keyword the shader ignores the normal map assigned above.
            methane.EnableKeyword("_NORMALMAP");
            methane.SetFloat("_NormalScale", 0.7f);
            methane.SetTextureScale("_BaseColorMap", Vector2.one * 90f);
            methane.SetColor("_EmissiveColor", new Color(0.30f, 0.10f, 0.025f)); // horizon haze
            hull = WorldMaterials.Plain(mats.Metal, new Color(0.35f, 0.32f, 0.30f), 0.5f, "OutpostHull", 0.4f, 0f);
            ice = WorldMaterials.Plain(mats.Metal, new Color(0.32f, 0.27f, 0.22f), 0.7f, "MethaneIce", 0f, 0.6f);
            chuteOrange = WorldMaterials.Plain(mats.Metal, new Color(0.9f, 0.3f, 0.05f), 0.3f, "ChuteOrange", 0f, 0f);
            chuteWhite = WorldMaterials.Plain(mats.Metal, new Color(0.9f, 0.86f, 0.8f), 0.3f, "ChuteWhite", 0f, 0f);
            buoyPaint = WorldMaterials.Plain(mats.Metal, new Color(0.5f, 0.04f, 0.03f), 0.5f, "BuoyPaint", 0f, 0.5f);
            // One red glow shared by beacon markers, buoy lamps, dome tops, rim beacons and flare
            // stack markers.
            warning = Glow(Red * 40f);
            surfTint = new Color(1f, 0.75f, 0.5f);
        }

        // terrain under the sea is hidden; flat ground is dune, steep ground is ice rock.
        protected override float? HiddenBelow => 1.4f;
        protected override Material[] Grounds => new[] { dune, iceRock };
        /// <summary>
        /// Index into Grounds. normal.y above 0.7 means a slope under about 45.6 degrees, which
        /// gets dune (0); anything steeper gets ice rock (1).
        /// </summary>
        protected override int Ground(Vector3 normal, float y, float a) => normal.y > 0.7f ? 0 : 1;

        // dune cuts: stretches of the course where the ground heaps up on both sides.
        static readonly (float start, float end)[] DuneCuts = { (1780, 2080), (5150, 5420) };

        /// <summary>
        /// Returns 0 to 1 for how deep course distance d lies inside a dune cut. Each cut ramps in
        /// and out over 60 units with SmoothStep, which clamps its argument, and the larger value
        /// across the cuts wins. Example: at d = 1810, (1810-1780)/60 = 0.5 gives 0.5, and
        /// (2080-1810)/60 = 4.5 clamps to 1, so the result is 0.5. From 1840 to 2020 it is 1;
        /// outside both cuts it is 0.
        /// </summary>
        static float CutAt(float d)
        {
            float strength = 0;
            foreach (var (start, end) in DuneCuts)
                strength = Mathf.Max(strength, Mathf.SmoothStep(0, 1, (d - start) / 60f) * Mathf.SmoothStep(0, 1, (end - d) / 60f));
            return strength;
        }

        // terrain height: on the sea side a beach sloping down under the water, on the land
        // side rolling dunes; both are heaped up along the dune cuts.
        protected override float Shape(int i, int side, float a, float x, float z)
        {
            // Road height at this sample; the sea-side terms below subtract it out.
            float edgeY = track[i].Position.y;
            // Cut strength at this sample's course distance, shared by both sides.
            float cut = CutAt(track[i].Distance);
            // the cut rises a little way off the road edge and fades out further away
            float padBlend = Mathf.SmoothStep(0, 1, (a - 2f) / 30f) * (1f - Mathf.SmoothStep(0, 1, (a - 60) / LightSpacing));
            // Negative side is the sea side; Waterline and OnSea look for water there.
            if (side < 0)
            {
                // w runs from 0 at the road edge to 1 at Beach (26) units out.
                float w = Mathf.SmoothStep(0, 1, a / Beach);
                // Baseline starts 0.3 below the edge and ends at -4 - edgeY. If the road edge sits
                // at 3, that end value is -7, so the edge height cancels.
                float baseline = Mathf.Lerp(-0.3f, -4f - edgeY, w);
                // Small unevenness of plus or minus 0.75.
                float bumps = (Mathf.PerlinNoise(x * 0.05f, z * 0.05f) - 0.5f) * 1.5f;
                // The edge height here offsets the one in the baseline. With w = 1 and full cut,
                // -4 - edgeY + (16 + edgeY + 4) = 16, the same CutHeight the land side adds.
                float massHeight = CutHeight + edgeY - 2f + 6f;
                return baseline + bumps + cut * padBlend * massHeight;
            }

            // Dune crests: a sine along z with a 340-unit period, its phase bent by slow noise in
            // x. Only the positive half is kept and raised to the power 1.6, which sharpens
            // separate ridges with flat troughs between them.
            float r = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(z * Mathf.PI * 2f / 340f + Mathf.PerlinNoise(x * 0.002f, 3f) * 4f)), 1.6f);
            // Crest height varies slowly between 35 and 75.
            float reach = 35f + 40f * Mathf.PerlinNoise(x * 0.003f + 7f, z * 0.003f);
            // Damps the crests near the road: 0 at the edge, about 0.63 at a = 160, near 1 far
            // out.
            float veil = 1f - Mathf.Exp(-a / 160f);
            // A gentle rise of 3 per 100 units off the edge, crests, and fine noise. The noise
            // amplitude grows from 0 at the edge to a cap of plus or minus 1.5 once a reaches 15.
            return a * 0.03f + r * reach * veil
                + (Mathf.PerlinNoise(x * 0.04f, z * 0.04f) - 0.5f) * Mathf.Min(a * 0.2f, 3f)
                + cut * padBlend * CutHeight;
        }

        /// <summary>
        /// The order matters: terrain first, then the sea raised to SeaLevel, then props that test
        /// ground against it. Finish runs after the probe, submarine and outposts have requested
        /// their lights.
        /// </summary>
        public void Build()
        {
            BuildTerrain();
            BuildSea(methane, -4000, 6000, -12000, 4000);
            // Looks up the child named Sea and raises it so the drawn surface matches the SeaLevel
            // used by every placement test.
            var sea = root.Find("Sea");
            sea.position = new Vector3(0, SeaLevel, 0);
            // The ripple component gets the methane material directly, so it works on that
            // material instance.
            var sea_c = sea.gameObject.AddComponent<SeaRipple>();
            sea_c.Material = methane;
            BuildFoam();
            BuildBoulders();
            BuildIceRafts();
            BuildIslands();
            BuildBuoys();
            BuildCourseLights(LightSpacing, 10f, WorldMaterials.OrangePalette[3], 9000f);

            // Both outposts stand on side 1, the dune side: one 60 units before the course start,
            // the other 120 beyond its end.
            var base7 = track.FrameAt(-60);
            var out7 = track.FrameAt(track.Length + 120);
            BuildOutpost(base7, 1, "KRAKEN BASE");
            BuildOutpost(out7, 1, "REFINERY");
            // Flare stacks use the refinery's frame, so they are laid out relative to the same
            // point as that outpost.
            BuildFlareStacks(out7, 1);
            BuildCutStrobes();
            BuildProbe(track.FrameAt(3000), 1);
            BuildSubmarine(track.FrameAt(4100));
            BuildCryovolcano(track.FrameAt(3600), 1);
            AddTrailSign(200, 1, "KRAKEN MARE", 1.3f, 3.2f);
            // Each DUNE CUT sign stands 120 units before its cut begins.
            AddTrailSign(DuneCuts[0].Item1 - 120, 1, "DUNE CUT", 1.1f, 3.2f);
            AddTrailSign(2300, -1, "SHORELINE", 1f, 3.2f);
            AddTrailSign(4300, 1, "DUNE FIELD", 1.1f, 3.2f);
            AddTrailSign(DuneCuts[1].Item1 - 120, -1, "DUNE CUT", 1.1f, 3.2f);
            AddTrailSign(track.Length - 400, -1, "REFINERY", 1.2f, 3.2f);

            // The sky is seeded from the track definition, so it repeats for the same track.
            var sky = SpaceSky.Build(root, mats, def.Seed, 0);
            sky.AddPlanet("Saturn", 25, 48, 820, new Color(0.42f, 0.33f, 0.2f), 0.25f);
            // The rings take the same three placement values as the planet so the two line up.
            sky.AddRings("SaturnRings", 25, 48, 820, 18f, new Color(0.38f, 0.32f, 0.24f));
            Finish(MaxLights);

            var strike = new GameObject("RedLightning");
            strike.transform.SetParent(root, false);
            // The two glow materials differ tenfold in emissive strength (160 and 1600); the spray
            // material is passed through as given.
            strike.AddComponent<RedLightning>().Setup(track,
                Glow(Red * 160f), Glow(Red * 1600f), mats.Spray);
        }

        // boulders scattered on dry ground on either side of the course
        void BuildBoulders()
        {
            // Steps a random 10 to 22 units along the course and puts at most one boulder per
            // step.
            for (float d = track.FirstDistance; d < track.LastDistance; d += Range(10, 22))
            {
                var f = track.FrameAt(d);
                int side = Chance(0.5) ? 1 : -1;
                // A random side and a distance of 4 to 120 units off the edge.
                var at = Beside(f, side, Range(4, 120));
                // Skips any spot lower than 0.2 above SeaLevel, which keeps boulders off the
                // sunken beach and out of the water.
                if (at.y < 2.2f) continue;
                AddBoulder(iceRock, at, Range(1f, 4.5f));
            }
        }

        // where the sea meets the beach: the distance off the sea-side edge just past the
        // last dry ground, or null if the ground stays above the sea.
        float? Waterline(TrackFrame f)
        {
            // out_ keeps the last offset that was still above the sea.
            float out_ = 0;
            // Samples at 1, 2.5, 4 and so on up to 59.5 (40 samples).
            for (float s = 1f; s <= 60f; s += 1.5f)
            {
                // At the first wet sample it returns the midpoint back to the last dry one. For
                // example, dry at 10 and wet at 11.5 gives 10.75; if the first sample is already
                // wet the result is 0.75.
                if (Beside(f, -1, s).y > SeaLevel) out_ = s;
                else return out_ + 0.75f;
            }
            // Null when all 40 samples are dry, so callers skip that stretch.
            return null;
        }

        // foam on the water: soft-edged strips along the waterline, scrolling slowly.
        void BuildFoam()
        {
            // Both strips go into one shared set of lists, so the triangle indices below refer to
            // the combined vertex count.
            var verts = new List<Vector3>(); var uvs = new List<Vector2>();
            var colors = new List<Color>(); var tris = new List<int>();
            // a narrow bright strip at the waterline and a wider faint one further out
            foreach (var (upCeiling, sideWidth, density) in new[] { (0f, 1.4f, 1f), (4.5f, 2.2f, 0.45f) })
            {
                // True while a strip is open and the previous sample can be joined to the current
                // one.
                bool cut = false;
                // Running length along the strip, used for the V coordinate; it carries on across
                // breaks within a pass.
                float länge = 0;
                Vector3 last = Vector3.zero;
                // Samples every 8 units; each sample adds three vertices.
                for (float d = track.FirstDistance; d < track.LastDistance; d += 8f)
                {
                    var f = track.FrameAt(d);
                    float? wl = Waterline(f);
                    // A dry stretch closes the strip, so the next wet sample starts a new one.
                    if (wl == null) { cut = false; continue; }
                    var edge = Beside(f, -1, wl.Value + upCeiling);
                    // Flattened to just above the surface so the foam sits on the water regardless
                    // of ground height.
                    edge.y = SeaLevel + 0.05f;
                    if (cut && (edge - last).magnitude > 30f) cut = false; // a strip is broken where the waterline jumps
                    if (cut) länge += (edge - last).magnitude;
                    // Half the strip width, taken along the flattened right vector, so the strip
                    // spans across the course direction.
                    var across = -TracksideBuilder.Flat(f.Right) * (sideWidth * 0.5f);
                    verts.Add(edge - across); verts.Add(edge); verts.Add(edge + across);
                    // The texture repeats every 30 units of strip length.
                    float v = länge / 30f;
                    uvs.Add(new Vector2(0, v)); uvs.Add(new Vector2(0.5f, v)); uvs.Add(new Vector2(1, v));
                    var clear = new Color(1, 1, 1, 0);
                    // Alpha is 0 at both outer vertices and density at the centre, which softens
                    // the edges.
                    colors.Add(clear); colors.Add(new Color(1, 1, 1, density)); colors.Add(clear);
                    if (cut)
                    {
                        // The previous sample's three vertices begin 6 back from the end, and the
                        // current ones 3 after them. e = 0 and 1 join the two halves of the strip.
                        int last_strip = verts.Count - 6;
                        for (int e = 0; e < 2; e++)
                        {
                            int i0 = last_strip + e, i1 = last_strip + e + 1, o0 = i0 + 3, o1 = i1 + 3;
                            tris.AddRange(new[] { i0, o1, o0, i0, i1, o1 });
                            // The same quads wound the other way, so the strip shows from either
                            // side.
                            tris.AddRange(new[] { i0, o0, o1, i0, o1, i1 }); // both sides
                        }
                    }
                    // Marks this sample as the one the next sample joins.
                    cut = true; last = edge;
                }
            }
            // A 32-bit index format lets the mesh hold more than 65,535 vertices.
            var mesh = new Mesh { name = "Foam", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.SetVertices(verts); mesh.SetUVs(0, uvs); mesh.SetColors(colors); mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            // A copy, so the tint and intensity set here leave mats.Spray unchanged for the plume
            // and other users.
            var material = new Material(mats.Spray) { name = "Foam" };
            material.SetTexture("_MainTex", FoamStreaks());
            material.SetColor("_Tint", new Color(1f, 0.82f, 0.62f, 1f));
            material.SetFloat("_Intensity", 1.4f);
            var go = new GameObject("Foam");
            go.transform.SetParent(root, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = material;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            var scroll = go.AddComponent<TextureScroll>();
            scroll.Material = material;
            scroll.Speed = 0.04f; // gentle drift
        }

        // a point on the sea beyond the sea-side road edge, or null where the ground there
        // is not at least depth below sea level
        Vector3? OnSea(TrackFrame f, float beyondEdge, float depth = 0)
        {
            // Measures from the track centre past the half-width on the -Right side, the same side
            // Shape sinks under the sea.
            var p = f.Position + TracksideBuilder.Flat(f.Right) * -(f.HalfWidth + beyondEdge);
            // Rejects spots where the ground is higher than SeaLevel - depth. With depth 1.5 the
            // ground must be at 0.5 or lower. Accepted points are snapped to the sea surface.
            if (HeightAt(p.x, p.z, NearestFrame(p)) > SeaLevel - depth) return null;
            p.y = SeaLevel;
            return p;
        }

        void BuildIceRafts()
        {
            // a few ice raft meshes, shared among the rafts
            var shapes = new Mesh[4];
            // Four shapes, each with 2 to 4 boxes (the upper bound of Next is exclusive), shared
            // by every raft.
            for (int m = 0; m < shapes.Length; m++)
            {
                var b = new MeshBuilder();
                int pieces = rng.Next(2, 5);
                for (int i = 0; i < pieces; i++)
                    b.AddBox(new Vector3(Range(-2f, 2f), Range(0f, 0.15f), Range(-2f, 2f)),
                        Quaternion.Euler(Range(-3f, 3f), Range(0f, 90f), Range(-3f, 3f)),
                        new Vector3(Range(2.5f, 5f), Range(0.3f, 0.5f), Range(2.5f, 5f)), 2f);
                shapes[m] = b.ToMesh("IceRaft");
            }
            int placed = 0;
            // Stops at 70 rafts or 300 attempts, so a course with little deep water gets fewer
            // rafts.
            for (int tries = 0; tries < 300 && placed < 70; tries++)
            {
                var f = track.FrameAt(Range(track.FirstDistance, track.LastDistance));
                // 30 to 140 units beyond the edge, where the ground lies at least 1.5 below the
                // sea.
                var at = OnSea(f, Range(30, 140), 1.5f);
                if (at == null) continue;
                var go = new GameObject("IceRaft");
                go.transform.SetParent(root, false);
                float size = Range(0.7f, 2.2f);
                // Scaled only horizontally, so rafts keep their thickness.
                go.transform.localScale = new Vector3(size, 1, size);
                go.AddComponent<MeshFilter>().sharedMesh = shapes[rng.Next(shapes.Length)];
                var r = go.AddComponent<MeshRenderer>();
                r.sharedMaterial = ice;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                var drift = go.AddComponent<Drift>();
                // The drift origin sits 0.05 above the surface. Heading has a random direction
                // with a length of 4 to 14, and the period, phase and facing are random per raft
                // so rafts move out of step.
                drift.Origin = at.Value + Vector3.up * 0.05f;
                drift.Heading = Quaternion.Euler(0, Range(0f, 360f), 0) * Vector3.forward * Range(4f, 14f);
                drift.Period = Range(70f, 140f);
                drift.Phase = Range(0f, 6.3f);
                drift.Facing = Quaternion.Euler(0, Range(0f, 360f), 0);
                placed++;
            }
        }

        void BuildIslands()
        {
            int made = 0;
            // Up to 9 islands within 120 attempts; each stays 300 units clear of both course ends.
            for (int tries = 0; tries < 120 && made < 9; tries++)
            {
                var f = track.FrameAt(Range(track.FirstDistance + 300f, track.LastDistance - 300f));
                // Islands need deeper water than rafts: ground at least 4 below the sea, 70 to 170
                // units out.
                var at = OnSea(f, Range(70, 170), 4);
                // Free is tested with the same 60 radius that Take records after a successful
                // placement.
                if (at == null || !Free(at.Value, 60)) continue;
                var p = at.Value;
                // the rock, partly under the water
                float foot = Range(12f, 22f);
                for (int i = 0; i < 4; i++)
                    AddBoulder(iceRock, p + new Vector3(Range(-1f, 1f), 0f, Range(-1f, 1f)) * foot * 0.6f - Vector3.up * (foot * 0.35f),
                        foot * Range(0.6f, 1f));
                // a pole out of it with a blinking beacon on top
                var bottom = p + Vector3.up * (foot * 0.3f);
                var top = bottom + Vector3.up * 12f;
                batches.For(mats.Metal).AddBeam(bottom, top, 0.35f, Vector3.forward);
                var cap = new MeshBuilder();
                cap.AddBox(top + Vector3.up * 0.6f, Quaternion.identity, new Vector3(1.2f, 1.2f, 1.2f));
                // The lamp is emitted as its own object so it can carry its own Blink. The red
                // marker below goes into a shared batch and gets none.
                var lamp = cap.Emit(root, "Beacon", Glow(WorldMaterials.OrangePalette[2] * 40f), false);
                unlitBatches.For(warning).AddBox(top - Vector3.up * 3f, Quaternion.identity, new Vector3(0.8f, 0.8f, 0.8f));
                var blink = lamp.AddComponent<Blink>();
                // A random period and phase per beacon keep them from flashing together.
                blink.Period = Range(1.8f, 2.6f);
                blink.Phase = Range(0f, 3f);
                Take(p, 60);
                made++;
            }
        }

        // a surfaced submarine on the sea off the course: a long dark hull with sail,
        // tail fins and periscope, a blinking mast light, drifting slowly.
        void BuildSubmarine(TrackFrame f)
        {
            Vector3? at = null;
            // Tries offsets of 46, 56 and so on up to 116, taking the first with ground at least 2
            // below the sea. If none qualifies, no submarine, light or sign is made.
            for (float side = 46f; side < 120f && at == null; side += 10f)
                at = OnSea(f, side, 2f);
            if (at == null) return;
            var toward = TracksideBuilder.Flat(f.Forward);
            var sub = new MeshBuilder();
            // Starts as a unit sphere centred at the origin, reshaped in place below.
            SpaceSky.AddSphere(sub, Vector3.zero, 1f, 24, 14);
            for (int i = 0; i < sub.Vertices.Count; i++) // stretch it to a hull shape
            {
                var v = sub.Vertices[i];
                // Stretched to a hull 2.6 wide, 2.4 tall and 11 long along local z.
                sub.Vertices[i] = new Vector3(v.x * 1.3f, v.y * 1.2f, v.z * 5.5f);
                var n = sub.Normals[i];                        // and correct the normals
                sub.Normals[i] = new Vector3(n.x / 1.3f, n.y / 1.2f, n.z / 5.5f).normalized; // for the stretch
            }
            sub.AddBox(new Vector3(0, 1.3f, 1f), Quaternion.identity, new Vector3(0.6f, 1.4f, 2.6f)); // sail
            // Fins at z = -5.2, close to the stern end at -5.5.
            sub.AddBox(new Vector3(0, 0, -5.2f), Quaternion.identity, new Vector3(3.4f, 0.2f, 0.8f)); // tail fins
            sub.AddBeam(new Vector3(0, 2f, 1.2f), new Vector3(0, 4.6f, 1.2f), 0.12f); // periscope
            var go = sub.Emit(root, "TitanSubmarine", hull);
            go.isStatic = false; // it drifts
            var m = new MeshBuilder();
            m.AddBox(new Vector3(0, 4.8f, 1.2f), Quaternion.identity, new Vector3(0.45f, 0.45f, 0.45f));
            // The mast light is parented to the hull so it moves with it, sitting just above the
            // periscope top at 4.6.
            m.Emit(go.transform, "MastLight", Glow(WorldMaterials.OrangePalette[3] * 60f)).AddComponent<Blink>().Period = 1.5f;
            var drift = go.AddComponent<Drift>();
            // Half a unit below the surface, so the hull rides partly submerged.
            drift.Origin = at.Value - Vector3.up * 0.5f;
            // The drift heading and the facing both follow the course direction at this frame.
            drift.Heading = toward * 3f;
            drift.Period = 50f;
            drift.Bob = 0.25f;
            drift.Roll = 3f;
            drift.Facing = Quaternion.LookRotation(toward, Vector3.up);
            // The light stays at the starting spot, 6 above the water.
            RequestLight(at.Value + Vector3.up * 6f, WorldMaterials.OrangePalette[3], 5000, 30f, force: true, volumetric: true);
            AddTrailSign(f.Distance - 60, -1, "TITAN SUBMARINE", 1.0f, 3.2f);
        }

        // the survey probe in the dune field: a flattened pod on a cradle with an antenna,
        // its striped parachute spread on the ground behind it with lines to the pod.
        void BuildProbe(TrackFrame f, int side)
        {
            var p = Beside(f, side, 24f);
            // For side 1 this points along -Right, the direction OnSea uses toward the sea. The
            // chute is laid 16 units the opposite way from the pod.
            var away = -TracksideBuilder.Flat(f.Right) * side;
            // A horizontal unit vector at right angles to away, which shifts the chute 4 units
            // sideways.
            var up = Vector3.Cross(Vector3.up, away).normalized;
            // the pod, a flattened sphere
            var pod = new MeshBuilder();
            SpaceSky.AddSphere(pod, Vector3.zero, 2.2f, 24, 12);
            for (int i = 0; i < pod.Vertices.Count; i++)
            {
                var v = pod.Vertices[i];
                // Vertices are moved straight into world space. The centre sits 0.8 above the
                // ground point and the height is squashed to 0.42, so the pod is about 1.85 tall
                // and 4.4 across.
                pod.Vertices[i] = p + Vector3.up * 0.8f + new Vector3(v.x, v.y * 0.42f, v.z);
            }
            pod.Emit(root, "SurveyProbe", hull, true);
            // The cradle is a thin plate at the pod's centre height, slightly wider than the pod.
            batches.For(mats.Metal).AddBox(p + Vector3.up * 0.8f, Quaternion.identity, new Vector3(4.8f, 0.2f, 4.8f)); // cradle
            batches.For(mats.Metal).AddBeam(p + Vector3.up * 1.6f, p + Vector3.up * 3.4f + away * 0.4f, 0.06f); // antenna stub
            // the chute, spread on the ground
            var chute = p - away * 16f + up * 4f;
            const float radius = 7f;
            // Rim point k of 16. Its radius wobbles between 0.85 and 1.0 of 7, and its height sits
            // 0.15 to 0.4 above the local ground so the cloth follows uneven dunes.
            Vector3 rim(int k)
            {
                float a = k * Mathf.PI * 2f / 16f;
                var r = chute + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * radius * (0.85f + 0.15f * Mathf.Sin(k * 2.3f));
                r.y = GroundAt(r) + 0.15f + 0.25f * Mathf.Abs(Mathf.Sin(k * 1.7f));
                return r;
            }
            // The peak sits 0.6 above the ground at the chute centre.
            var peak = chute; peak.y = GroundAt(peak) + 0.6f;
            for (int k = 0; k < 16; k++)
            {
                var b = rim(k);
                var c = rim(k + 1);
                // Alternating orange and white gores.
                var mB = batches.For(k % 2 == 0 ? chuteOrange : chuteWhite);
                // Repeating c turns each quad into a triangle from the peak to two rim points.
                mB.AddQuad(peak, b, c, c, new Rect(0, 0, 1, 1));
                mB.AddQuad(c, c, b, peak, new Rect(0, 0, 1, 1)); // back side
            }
            // Four lines, from rim points 0, 4, 8 and 12, to 1.2 above the ground point of the
            // pod.
            for (int k = 0; k < 16; k += 4) // the lines, up to the pod
                batches.For(mats.Metal).AddBeam(rim(k), p + Vector3.up * 1.2f, 0.025f, Vector3.up);
            RequestLight(Vector3.Lerp(p, chute, 0.5f) + away * 4f + Vector3.up * 9f,
                WorldMaterials.OrangePalette[3], 9000, 32f, force: true, volumetric: true);
            AddTrailSign(f.Distance - 50, side, "SURVEY PROBE", 1.0f, 3.2f);
            // Records both the pod area and the chute disc, 2 units wider than the chute.
            Take(p, Beach);
            Take(chute, radius + 2f);
        }

        // cryovolcano: a wide ice cone far off the course, a glowing vent at its top,
        // warning beacons around the crater rim and a plume rising from it.
        void BuildCryovolcano(TrackFrame f, int side)
        {
            // The cone stands 2600 units off the course on the given side.
            var foot = f.Position + TracksideBuilder.Flat(f.Right) * (side * 2600f);
            // Ring k of 48 at level j of 10. The radius shrinks from 1500 at the base to 110 at
            // the crater, with up to plus or minus 6 percent noise, and the height rises by 90 per
            // level to 900. Point reads foot when it is called, so the y = 0 set below applies to
            // every vertex.
            Vector3 Point(int k, int j)
            {
                float t = j / 10f;
                float a = k * Mathf.PI * 2f / 48f;
                float r = 110f + 1390f * Mathf.Pow(1f - t, 1.4f);
                r *= 1f + 0.12f * (Mathf.PerlinNoise(k * 0.35f, j * 0.5f) - 0.5f);
                return foot + new Vector3(Mathf.Cos(a) * r, t * 900f, Mathf.Sin(a) * r);
            }
            foot.y = 0;
            var flank = new MeshBuilder();
            // Ten bands of 48 quads make the flank.
            for (int j = 0; j < 10; j++)
                for (int k = 0; k < 48; k++)
                    flank.AddQuad(Point(k, j), Point(k, j + 1), Point(k + 1, j + 1), Point(k + 1, j),
                        new Rect(0, 0, 1, 1));
            flank.Emit(root, "Cryovolcano", iceRock, false);
            var vent = new MeshBuilder();
            for (int k = 0; k < 48; k++)
                vent.AddQuad(foot + Vector3.up * 902f, Point(k, 10) + Vector3.up * 2f, Point(k + 1, 10) + Vector3.up * 2f,
                    foot + Vector3.up * 902f, new Rect(0, 0, 1, 1));
            vent.Emit(root, "CryovolcanoVent", Glow(WorldMaterials.OrangePalette[1] * 8), false);
            // Eight beacons, one at every sixth rim point, 6 above the crater ring.
            for (int k = 0; k < 48; k += 6) // warning beacons around the rim
                unlitBatches.For(warning).AddBox(Point(k, 10) + Vector3.up * 6f, Quaternion.identity, new Vector3(9f, 9f, 9f));
            BuildPlume(foot + Vector3.up * 900f);
        }

        void BuildPlume(Vector3 vent)
        {
            // the column of gas, rising slowly from the vent
            var go = new GameObject("CryovolcanoPlume");
            go.transform.SetParent(root, false);
            go.transform.position = vent;
            var particleSystem = go.AddComponent<ParticleSystem>();
            // Stops the freshly added system before configuring it; Play at the end starts it with
            // these settings.
            particleSystem.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = particleSystem.main;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Particles live 60 to 90 seconds at 4 to 8 units a second, so the column climbs a few
            // hundred units.
            main.startLifetime = new ParticleSystem.MinMaxCurve(60f, 90f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(4f, 8f);
            main.startSize = new ParticleSystem.MinMaxCurve(120f, 220f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2);
            main.startColor = new Color(1f, 0.8f, 0.6f, 0.35f);
            // At 0.5 per second over lifetimes of up to 90 seconds, up to 45 particles could be
            // alive, so the cap of 40 can be reached.
            main.maxParticles = 40;
            main.loop = true;
            // With looping on, prewarm makes the column already fully formed when the scene
            // starts.
            main.prewarm = true;
            var shape = particleSystem.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 12f;
            shape.radius = 60f;
            // Turning the cone -90 degrees about x points its emission from local +z to +y,
            // straight up.
            shape.rotation = new Vector3(-90f, 0, 0);
            var emission = particleSystem.emission;
            emission.rateOverTime = 0.5f;
            var size = particleSystem.sizeOverLifetime;
            size.enabled = true;
            // Puffs grow from 0.6 to 2.5 times their start size as they rise.
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0, 0.6f), new Keyframe(1, 2.5f)));
            var color = particleSystem.colorOverLifetime;
            color.enabled = true;
            var fade = new Gradient();
            fade.colorKeys = new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) };
            // Fades in over the first 15 percent of the lifetime and out by the end.
            fade.alphaKeys = new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(1, 0.15f), new GradientAlphaKey(0, 1) };
            color.color = fade;
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mats.Spray;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            particleSystem.Play();
        }

        // outposts in the dunes: squat domes, a sign and a launch pad
        void BuildOutpost(TrackFrame f, int side, string sign)
        {
            var at = Beside(f, side, 45f);
            // For side 1 this points along -Right, toward the road. The sign and glow strips sit
            // along +away, while the launch pad lies 30 the other way.
            var away = -TracksideBuilder.Flat(f.Right) * side;
            for (int i = 0; i < 3; i++)
            {
                // The three domes are spaced Beach (26) apart along the road, at -26, 0 and +26,
                // each jittered up to 6 across.
                var p = at + TracksideBuilder.Flat(f.Forward) * ((i - 1) * Beach) + away * Range(-6f, 6f);
                p.y = GroundAt(p);
                var dome = new MeshBuilder();
                float radius = Range(7f, 11f);
                // The sphere centre is sunk 0.35 of the radius, so the dome shows 0.65r above the
                // ground; the red marker sits 0.3 above that top.
                SpaceSky.AddSphere(dome, p - Vector3.up * (radius * 0.35f), radius, 24, 14);
                dome.Emit(root, "Dome", hull, true);
                unlitBatches.For(warning).AddBox(p + Vector3.up * (radius * 0.65f + 0.3f), Quaternion.identity, new Vector3(0.6f, 0.6f, 0.6f));
                GlowStrip(mats.RailMagenta, p + away * (radius * 0.95f) + Vector3.up * 1.2f,
                    away, Vector3.up, radius * 1.2f, 0.2f);
                RequestLight(p + away * (radius + 3f) + Vector3.up * 3f, WorldMaterials.OrangePalette[3], 4000, 20, force: true, volumetric: true);
                // Records each dome with a 2-unit margin.
                Take(p, radius + 2f);
            }
            AddSignPanel(at + away * 14f + Vector3.up * 9f, away, sign, 1.4f, 0);

            // launch pad
            var pad = at - away * 30f;
            pad.y = GroundAt(pad) + 0.2f;
            // A 24 by 24 concrete pad, turned to face along away.
            batches.For(mats.Concrete).AddBox(pad, Quaternion.LookRotation(away), new Vector3(24, 0.6f, 24), 4f);
            // Eight cyan markers at 45-degree steps, 11 from the centre and just inside the pad's
            // edge of 12.
            for (int i = 0; i < 8; i++)
            {
                float a = i * Mathf.PI / 4f;
                unlitBatches.For(mats.RailCyan).AddBox(pad + new Vector3(Mathf.Cos(a) * 11f, 0.45f, Mathf.Sin(a) * 11f), Quaternion.identity, new Vector3(0.5f, 0.3f, 0.5f));
            }
        }

        // sea buoys off the waterline: a red painted cone with a blinking lamp on top
        void BuildBuoys()
        {
            // One candidate every 60 units, keeping 100 clear of both course ends.
            for (float d = track.FirstDistance + 100f; d < track.LastDistance - 100f; d += 60f)
            {
                var f = track.FrameAt(d);
                var wl = Waterline(f);
                if (wl == null) continue;
                // 15 units beyond the waterline, where the ground lies at least 1 below the sea.
                var p = OnSea(f, wl.Value + 15f, 1f);
                if (p == null) continue;
                // The buoy sits 0.3 below the surface.
                var buoy = p.Value - Vector3.up * 0.3f;
                TracksideBuilder.AddCone(batches.For(buoyPaint), buoy, 2.4f, 0.8f, Range(0f, 60f), 6);
                batches.For(buoyPaint).AddBox(buoy + Vector3.up * 0.15f, Quaternion.identity, new Vector3(1.8f, 0.5f, 1.8f));
                var lamp = new MeshBuilder();
                lamp.AddBox(buoy + Vector3.up * 2.7f, Quaternion.identity, new Vector3(0.9f, 0.9f, 0.9f));
                // Emitted as its own object so it can carry its own Blink.
                var go = lamp.Emit(root, "BuoyLamp", warning, false);
                var blink = go.AddComponent<Blink>();
                blink.Period = 3f;
                blink.On = 0.9f;
                // Neighbouring buoys differ by 0.15 in phase. For example, d = 160 gives -0.4 and
                // d = 220 gives -0.55.
                blink.Phase = -d / 60f * 0.15f; // travelling wave along the course
            }
        }

        // red warning strobes on both sides of the road ahead of each dune cut,
        // blinking in sequence towards the cut.
        void BuildCutStrobes()
        {
            // One material shared by every strobe.
            var mat = Glow(Red * 120f);
            const int seq = 6;
            float[] starts = { DuneCuts[0].start, DuneCuts[1].start };
            foreach (float start in starts)
                for (int k = 0; k < seq; k++)
                {
                    // Six stations 22 apart, from 150 to 40 units before each cut start.
                    var f = track.FrameAt(start - 150f + k * 22f);
                    for (int side = -1; side <= 1; side += 2)
                    {
                        // 2 units beyond each road edge.
                        var at = f.Position + TracksideBuilder.Flat(f.Right) * (side * (f.HalfWidth + 2f));
                        // Never lower than 0.5 below the road, so a strobe on the sunken sea side
                        // still stands near road level.
                        at.y = Mathf.Max(GroundAt(at), f.Position.y - 0.5f);
                        batches.For(mats.Metal).AddBeam(at, at + Vector3.up * 1.4f, 0.1f, Vector3.forward);
                        var glass = new MeshBuilder();
                        glass.AddBox(at + Vector3.up * 1.6f, Quaternion.identity, new Vector3(0.55f, 0.4f, 0.55f));
                        var go = glass.Emit(root, "CutStrobe", mat);
                        var seqBlink = go.AddComponent<Sequence>();
                        // Both sides of a station share the same index, so each station's pair
                        // runs as a unit within the six-step sequence.
                        seqBlink.Index = k;
                        seqBlink.Count = seq;
                    }
                }
        }

        // flare stacks at the refinery: each with a flame, a flickering light and a fire sound
        void BuildFlareStacks(TrackFrame f, int side)
        {
            var at = Beside(f, side, 45f);
            var away = -TracksideBuilder.Flat(f.Right) * side;
            var along = TracksideBuilder.Flat(f.Forward);
            for (int i = 0; i < 3; i++)
            {
                // Stacks stand 60, 68 and 76 units along -away from the outpost point, offset -22,
                // 0 and +22 along the road.
                var p = at - away * (60f + i * 8f) + along * ((i - 1) * 22f);
                p.y = GroundAt(p);
                float height = Range(32f, 42f);
                var top = p + Vector3.up * height;
                batches.For(mats.Metal).AddBeam(p, top, 1.4f, Vector3.forward);
                batches.For(mats.Metal).AddBox(top, Quaternion.identity, new Vector3(2.4f, 0.8f, 2.4f));
                unlitBatches.For(warning).AddBox(top - Vector3.up * 4f + away * 0.8f, Quaternion.identity, new Vector3(0.7f, 0.7f, 0.7f));
                BuildFlame(top + Vector3.up * 0.6f);
                // Each stack gets its own point light 3 above the top, with Firelight added to it.
                var fire = CityBuilder.CreatePointLight(root, top + Vector3.up * 3f, new Color(1f, 0.32f, 0.1f), 60000, 90f, volumetric: true);
                fire.gameObject.AddComponent<Firelight>();
                AddSound(top, ProceduralAudio.FireLoop(), 0.9f, 15f, 140f);
                // Records a small area around each stack base.
                Take(p, 6f);
            }
        }

        // the burn: bright yellow cores fading to red as they rise
        void BuildFlame(Vector3 at)
        {
            var go = new GameObject("Flare");
            go.transform.SetParent(root, false);
            go.transform.position = at;
            var ps = go.AddComponent<ParticleSystem>();
            // Configured while stopped and started by the Play call at the end.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Short lives and 6 to 11 units a second give a flame roughly 3 to 12 units tall.
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 1.1f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(6f, 11f);
            main.startSize = new ParticleSystem.MinMaxCurve(2f, 4.5f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2);
            // Each particle starts at a random colour between the two oranges.
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.55f, 0.15f, 0.9f), new Color(1f, 0.15f, 0.05f, 0.8f));
            main.maxParticles = 90;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 8f;
            shape.radius = 0.6f;
            shape.rotation = new Vector3(-90f, 0, 0);
            var emission = ps.emission;
            emission.rateOverTime = 60f;
            var size = ps.sizeOverLifetime;
            size.enabled = true;
            // Flames shrink from 0.8 to 0.2 of their start size and turn from pale yellow to deep
            // red while fading out.
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0, 0.8f), new Keyframe(1, 0.2f)));
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var fade = new Gradient();
            fade.colorKeys = new[] { new GradientColorKey(new Color(1f, 0.85f, 0.5f), 0), new GradientColorKey(new Color(1f, 0.1f, 0.03f), 1f) };
            fade.alphaKeys = new[] { new GradientAlphaKey(1, 0), new GradientAlphaKey(0, 1) };
            col.color = fade;
            var r = go.GetComponent<ParticleSystemRenderer>();
            // A separate copy, so the intensity of 6 affects only the flames.
            var material = new Material(mats.Spray) { name = "Flare" };
            material.SetColor("_Tint", Color.white);
            material.SetFloat("_Intensity", 6f);
            r.sharedMaterial = material;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            ps.Play();
        }

        /// <summary>
        /// Each call makes a new LaneLight copy; callers that reuse one glow keep the result, as
        /// warning does.
        /// </summary>
        Material Glow(Color c)
        {
            var m = new Material(mats.LaneLight) { name = "TitanGlow" };
            m.SetColor("_EmissiveColor", c);
            return m;
        }

        // the sea's normal map: a sum of tiling sine waves
        static Texture2D Ripples()
        {
            // A fixed seed of 5 gives the same ripples every run.
            const int n = 256;
            var rng = new Random(5);
            var modes = new (int mx, int my, float amp, float phase)[12];
            for (int m = 0; m < modes.Length; m++)
            {
                // Whole-number wave counts (mx from -6 to 6, my from 1 to 8) complete full cycles
                // across 256 pixels, so the texture tiles without seams.
                int mx = rng.Next(-6, 7), my = rng.Next(1, 9);
                // Amplitude falls with frequency, so shorter waves are weaker.
                modes[m] = (mx, my, 1f / Mathf.Sqrt(mx * mx + my * my), (float)rng.NextDouble() * 6.3f);
            }
            var height = new float[n * n];
            for (int y = 0; y < n; y++) for (int x = 0; x < n; x++)
            {
                float v = 0;
                for (int m = 0; m < modes.Length; m++)
                {
                    var (mx, my, amp, phase) = modes[m];
                    v += amp * Mathf.Sin(2 * Mathf.PI * (mx * x + my * y) / n + phase);
                }
                height[y * n + x] = v;
            }
            var pixels = new Color[n * n];
            for (int y = 0; y < n; y++) for (int x = 0; x < n; x++)
            {
                // Central differences with wrapped indices, so edge pixels read the opposite edge
                // and the tiling carries into the normals.
                float dx = height[y * n + (x + 1) % n] - height[y * n + (x + n - 1) % n];
                float dy = height[(y + 1) % n * n + x] - height[(y + n - 1) % n * n + x];
                // The 2.5 factor steepens the slopes before normalising.
                var nm = new Vector3(-dx * 2.5f, -dy * 2.5f, 1).normalized;
                // Maps each component from -1..1 into 0..1 colour.
                pixels[y * n + x] = new Color(nm.x * 0.5f + 0.5f, nm.y * 0.5f + 0.5f, nm.z * 0.5f + 0.5f, 1);
            }
            // The final true marks the data as linear, since normals are not colours; mipmaps are
            // on.
            var texture = new Texture2D(n, n, TextureFormat.RGBA32, true, true)
            {
                name = "SeaRipples",
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Trilinear,
                anisoLevel = 8
            };
            texture.SetPixels(pixels);
            // Builds mipmaps and drops the CPU copy of the pixels.
            texture.Apply(true, true);
            return texture;
        }

        // foam streaks stretched along the strip, tiling along its length
        static Texture2D FoamStreaks()
        {
            // n runs along the strip (the V direction) and m across it.
            const int n = 256, m = 32;
            var pixels = new Color[n * m];
            for (int x = 0; x < n; x++) for (int y = 0; y < m; y++)
            {
                // Each row is mapped onto a circle of radius 9 in noise space, so rows 0 and 256
                // meet and the texture tiles along V.
                float a = x / (float)n * Mathf.PI * 2;
                float s = y / (float)m;
                float u = Mathf.Cos(a) * 9f, v = Mathf.Sin(a) * 9f;
                // Moving across the strip shifts the streak noise slowly (1.5) and the chop faster
                // (4).
                float streaks = Mathf.PerlinNoise(u + 20 + s * 1.5f, v + 20); // long along the flow
                float chop = Mathf.PerlinNoise(u * 3 + 50 + s * 4, v * 3 + 50);
                // Sharpens the noise into patches. For example, streaks 0.6 and chop 0.5 give
                // (0.45 + 0.225 - 0.45) × 2.4 = 0.54.
                float a_ = Mathf.Clamp01((streaks * 0.75f + chop * 0.45f - 0.45f) * 2.4f);
                // SetPixels reads rows of width m, so x selects the row along V and y the column
                // across.
                pixels[x * m + y] = new Color(1, 1, 1, a_);
            }
            var texture = new Texture2D(m, n, TextureFormat.RGBA32, true)
            {
                name = "FoamStreaks",
                wrapMode = TextureWrapMode.Repeat
            };
            texture.SetPixels(pixels);
            texture.Apply(true, true);
            return texture;
        }

        readonly Material dune;
        readonly Material iceRock;
        readonly Material methane;
        readonly Material hull;
        readonly Material ice;
        readonly Material chuteOrange;
        readonly Material chuteWhite;
        readonly Material buoyPaint;
        readonly Material warning;
        /// <summary>
        /// Base red, scaled by 40, 120, 160 or 1600 for the different glows.
        /// </summary>
        static readonly Color Red = new Color(1.0f, 0.05f, 0.03f);
    }
}
