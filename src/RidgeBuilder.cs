/*
 * Builds the scenery for a mountain ridge course. The constructor samples heights from the track
 * frames and from a fixed side ridge, then thins those samples into three coarser lists. Natural
 * combines the samples with a valley floor, a basin and a pond into one terrain height, and Shape
 * blends the road edge into that height for the base terrain generator. Build then runs each
 * scenery pass in a fixed order: terrain, water, props, animated hikers and ravens, distant
 * ranges, lights, signs and fog banks, ending with Finish. Every fog bank uses one 3D density
 * mask, which is built on the first call and then reused.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZalveZo
{
    /// <summary>
    /// Feeds the base terrain builder a height field and a ground-material rule through overrides,
    /// and lays every prop, light and fog volume under root in Build.
    /// </summary>
    public class RidgeBuilder : OffRoadBuilder
    {
        /// <summary>
        /// The basin ellipse in world x/z, given as a centre and half-axes in metres. Natural
        /// flattens the ground inside it, and the basin props sample inside the same ellipse.
        /// </summary>
        private static readonly Vector2 BasinCenter = new Vector2(430f, 430f);
        private static readonly Vector2 BasinRadii = new Vector2(390f, 320f);
        /// <summary>
        /// The pond ellipse inside the basin. Natural lowers the ground inside it, and BuildWater
        /// draws the water disc with the same radii.
        /// </summary>
        private static readonly Vector2 PondCenter = new Vector2(430f, 300f);
        private static readonly Vector2 PondRadii = new Vector2(90f, 55f);
        /// <summary>
        /// The lake plane sits 50 m above the valley floor, so the lowest valley ground is flooded.
        /// The pond water at -331.5 m is 1.5 m below the basin base, so it only covers the dipped
        /// pond floor.
        /// </summary>
        private const float ValleyY = -650f;
        private const float LakeY = -600f;
        private const float BasinY = -330f;
        private const float PondY = -331.5f;
        /// <summary>
        /// This is the spacing passed to BuildCourseLights and also the upper end of the random gap
        /// between cairns.
        /// </summary>
        private const float LampSpacing = 55f;
        /// <summary>
        /// Passed to Finish as its light cap.
        /// </summary>
        private const int MaxLights = 260;

        /// <summary>
        /// Corner points (x, height, z) of a side ridge. The constructor adds points along it as
        /// crest samples so that Natural raises a ridge there, and BuildHikers walks a path along
        /// it.
        /// </summary>
        private static readonly Vector3[] HamlinRidge =
        {
            new Vector3(60f, 213f, 880f),
            new Vector3(350f, 190f, 960f),
            new Vector3(650f, 150f, 920f),
            new Vector3(950f, 90f, 860f),
        };

        /// <summary>
        /// Each entry holds a distance along the track, a side (+1 or -1), the text, and two size
        /// values that are passed unchanged to AddTrailSign.
        /// </summary>
        private static readonly (float d, int side, string text, float h, float letter)[] Signs =
        {
            (120f, -1, "THE SADDLE", 1.1f, 3.2f),
            (450f, 1, "TABLELAND", 1.1f, 3.2f),
            (1580f, -1, "BAXTER PEAK", 1.1f, 3.2f),
            (1700f, 1, "KATAHDIN", 1.0f, 9f),
            (1850f, -1, "KNIFE EDGE", 0.9f, 10f),
            (2100f, 1, "EXPOSED RIDGE", 0.75f, 10f),
            (2250f, -1, "THE CHIMNEY", 0.8f, 10f),
            (2520f, 1, "PAMOLA PEAK", 0.85f, 9f),
            (2700f, -1, "KEEP RIDGE", 0.85f, 9f),
            (6600f, 1, "ROARING BROOK", 1.1f, 3.2f),
        };

        /// <summary>
        /// Each fog bank along the course has a distance along the track, a sideways offset along
        /// the frame's Right, and a volume size.
        /// </summary>
        private static readonly (float d, float lat, Vector3 size)[] CourseClouds =
        {
            (520f, 30f, new Vector3(220f, 45f, 180f)),
            (1250f, -40f, new Vector3(260f, 50f, 200f)),
            (2050f, 25f, new Vector3(200f, 55f, 240f)),
            (2420f, -30f, new Vector3(180f, 50f, 200f)),
            (3300f, 40f, new Vector3(260f, 45f, 220f)),
            (4300f, -35f, new Vector3(240f, 45f, 200f)),
            (5150f, 30f, new Vector3(260f, 50f, 220f)),
            (6100f, -25f, new Vector3(220f, 45f, 200f)),
        };

        /// <summary>
        /// The order in Grounds (granite, scree, tundra, forest floor, cliff) is the index order
        /// that Ground returns.
        /// </summary>
        private readonly Material granite, scree, tundra, forestFloor, cliff;
        private readonly Material needles, spruce, water, logs;
        /// <summary>
        /// In each sample, c is the x/z position, y the height and w the half-width of the flat
        /// top. The top flag selects CrestDrop instead of ScreeDrop.
        /// </summary>
        private readonly List<(Vector2 c, float y, float w, bool top)> samples = new List<(Vector2 c, float y, float w, bool top)>();
        /// <summary>
        /// These hold every 2nd, 5th and 10th sample. Natural picks a coarser list the farther a
        /// point is from the course.
        /// </summary>
        private readonly List<(Vector2 c, float y, float w, bool top)> midSamples = new List<(Vector2 c, float y, float w, bool top)>();
        private readonly List<(Vector2 c, float y, float w, bool top)> farSamples = new List<(Vector2 c, float y, float w, bool top)>();
        private readonly List<(Vector2 c, float y, float w, bool top)> distantSamples = new List<(Vector2 c, float y, float w, bool top)>();

        public RidgeBuilder(TrackSpline track, WorldMaterials mats, Transform parent, TrackDef def)
            : base(track, mats, parent, def, "Ridge")
        {
            // Crest and scree take their materials from the same per-zone lookup,
            // TrackSurface.MaterialFor. The other materials are plain colours.
            granite = TrackSurface.MaterialFor(TrackZone.Crest, mats);
            scree = TrackSurface.MaterialFor(TrackZone.Scree, mats);
            tundra = WorldMaterials.Plain(mats.Metal, new Color(0.05f, 0.058f, 0.04f), 0.3f, "AlpineTundra");
            forestFloor = WorldMaterials.Plain(mats.Metal, new Color(0.02f, 0.04f, 0.03f), 0.25f, "ForestFloor");
            cliff = WorldMaterials.Plain(mats.Metal, new Color(0.07f, 0.074f, 0.082f), 0.5f, "Cliff", metallic: 0.3f);
            needles = WorldMaterials.Plain(mats.Metal, new Color(0.012f, 0.026f, 0.02f), 0.3f, "Krummholz");
            spruce = WorldMaterials.Plain(mats.Metal, new Color(0.01f, 0.03f, 0.022f), 0.3f, "Spruce");
            water = WorldMaterials.Plain(mats.Metal, new Color(0.006f, 0.01f, 0.018f), 0.96f, "LakeWater", metallic: 1f);
            logs = WorldMaterials.Plain(mats.Metal, new Color(0.08f, 0.055f, 0.04f), 0.4f, "RangerLogs");
            // This keeps about one frame per 12 m: with a Spacing of 2 m the step is 6. Max keeps
            // the step at 1 when rounding gives 0, so the loop always advances.
            int step = Mathf.Max(1, Mathf.RoundToInt(12f / track.Spacing));
            for (int i = 0; i < track.Count; i += step)
            {
                TrackFrame f = track[i];
                // The crest flag comes from the frame's zone; frames in every other zone are
                // sampled as scree flanks.
                samples.Add((new Vector2(f.Position.x, f.Position.z), f.Position.y, f.HalfWidth, f.Zone == TrackZone.Crest));
            }
            // Points are added every 4% of each ridge segment, about 25 per segment. They are
            // narrow crest samples: w is 5, below 11, so CrestDrop gives no shoulder. Because u
            // stays below 1, each segment stops short of its end corner.
            for (int s = 0; s < HamlinRidge.Length - 1; s++)
                for (float u = 0f; u < 1f; u += 0.04f)
                {
                    Vector3 p = Vector3.Lerp(HamlinRidge[s], HamlinRidge[s + 1], u);
                    samples.Add((new Vector2(p.x, p.z), p.y, 5f, true));
                }
            // Every 10th index is also a 5th and a 2nd, so distantSamples is contained in every
            // list. With 100 samples the three lists hold 50, 20 and 10.
            for (int s = 0; s < samples.Count; s++)
            {
                if (s % 2 == 0) midSamples.Add(samples[s]);
                if (s % 5 == 0) farSamples.Add(samples[s]);
                if (s % 10 == 0) distantSamples.Add(samples[s]);
            }
        }

        protected override float TerrainMargin => 2400f;
        protected override float TerrainCutoff => 2600f;
        protected override float CoarseBeyond => 1000f;
        // The samples, noise and ellipses the shape reads are immutable after
        // construction, so the generator can run off the main thread.
        protected override bool ThreadSafeShape => true;
        /// <summary>
        /// Must stay in step with Ground, whose return value indexes this array.
        /// </summary>
        protected override Material[] Grounds => new[] { granite, scree, tundra, forestFloor, cliff };

        /// <summary>
        /// Picks a Grounds index from slope and height, and the first match wins. Ground with
        /// normal.y below 0.5 is cliff. Ground below -200 m (ValleyY + 450) is forest floor. Flat
        /// ground under 60 m is tundra, and anything else is scree or granite, split at normal.y
        /// 0.78. For example, normal.y 0.77 at 100 m fails the first three tests and returns 1,
        /// scree.
        /// </summary>
        protected override int Ground(Vector3 normal, float y, float a)
        {
            if (normal.y < 0.5f) return 4;
            if (y < ValleyY + 450f) return 3;
            if (y < 60f && normal.y > 0.75f) return 2;
            return normal.y <= 0.78f ? 1 : 0;
        }

        // Drop below a crest sample at distance e past its edge. Wide crests keep a
        // gentle shoulder before the flank turns steep; narrow ones drop at once.
        private static float CrestDrop(float e, float halfWidth)
        {
            // Only crests 11 m or wider get the 18 m shoulder, which falls 8 cm per metre. The
            // shoulder ends 1.44 m down, and the steep formula continues from that value without a
            // step.
            float g = halfWidth >= 11f ? 18f : 0f;
            if (e < g) return e * 0.08f;
            float t = e - g;
            // Past the shoulder the drop is a 2 m-per-metre fall plus an exponential term that
            // approaches 900 m. For a wide crest at e = 368, t is 350 and the drop is 1.44 + 700 +
            // 900·(1 − e^−1), about 1270 m. For a narrow crest at e = 100 it is 200 + 900·(1 −
            // e^−0.286), about 424 m.
            return g * 0.08f + 2f * t + 900f * (1f - Mathf.Exp(-t / 350f));
        }

        /// <summary>
        /// The fall below a non-crest sample is 0.9 m per metre plus a term approaching 500 m. At e
        /// = 400 it gives 360 + 316, about 676 m, which is gentler than a crest at the same
        /// distance.
        /// </summary>
        private static float ScreeDrop(float e) => 0.9f * e + 500f * (1f - Mathf.Exp(-e / 400f));

        /// <summary>
        /// Returns the normalised ellipse value: below 1 inside, 1 on the edge and above 1 outside.
        /// The callers' thresholds of 0.8, 0.9, 1.15 and 1.3 correspond to about 0.89, 0.95, 1.07
        /// and 1.14 of the radii.
        /// </summary>
        private static float Ellipse(float x, float z, Vector2 c, Vector2 r)
        {
            float ax = (x - c.x) / r.x, az = (z - c.y) / r.y;
            return ax * ax + az * az;
        }

        // Height of undisturbed terrain at a world point: the envelope of the range flanks,
        // the valley floor, and the basin with its pond, plus fine noise for slope normals.
        private float Natural(float x, float z)
        {
            Vector2 p = new Vector2(x, z);
            float d2 = float.MaxValue;
            // This is the distance to the nearest coarse sample. Because distantSamples is inside
            // every list, the nearest sample in whichever list is chosen is no farther away than
            // this, so the search bounds below always keep it.
            foreach (var s in distantSamples) d2 = Mathf.Min(d2, (s.c - p).sqrMagnitude);
            d2 = Mathf.Sqrt(d2);
            // The level of detail falls with distance: every sample within 90 m, every 2nd up to
            // 260 m, every 5th up to 600 m, and every 10th beyond that.
            var list = d2 > 600f ? distantSamples
                     : d2 > 260f ? farSamples
                     : d2 > 90f ? midSamples
                     : samples;
            // These are squared search radii. Crest samples more than d2 + 245 m away, and flank
            // samples more than d2 + 475 m away, are skipped without computing a drop.
            float far = (d2 + 230f + 15f) * (d2 + 230f + 15f);
            float near = (d2 + 460f + 15f) * (d2 + 460f + 15f);
            float best = float.MinValue, bestE = 0f;
            foreach (var s in list)
            {
                float l2 = (s.c - p).sqrMagnitude;
                if (l2 > (s.top ? far : near)) continue;
                // This is the distance past the sample's flat top. Within the half-width e is 0,
                // so the ground there equals the sample height.
                float e = Mathf.Max(0f, Mathf.Sqrt(l2) - s.w);
                float y = s.y - (s.top ? CrestDrop(e, s.w) : ScreeDrop(e));
                // The terrain takes the highest of all candidate surfaces. bestE keeps the
                // winner's edge distance so that the grain can scale with it.
                if (y > best) { best = y; bestE = e; }
            }
            // The valley floor is ValleyY plus a broad and a fine Perlin term, roughly -650 to
            // -495 m. Where it beats every flank it wins with bestE 400, which gives full-strength
            // grain.
            float floor = ValleyY + 130f * Mathf.PerlinNoise(x * 0.0006f + 21f, z * 0.0006f + 4f)
                                  + 25f * Mathf.PerlinNoise(x * 0.004f, z * 0.004f);
            if (floor > best) { best = floor; bestE = 400f; }
            // Inside the basin ellipse a near-flat floor at about -330 to -320 m competes. Within
            // the pond it sinks by up to 5 m at the centre: noise 0 gives -335 m there, 3.5 m
            // under PondY. bestE 0 leaves the basin without grain.
            if (Ellipse(x, z, BasinCenter, BasinRadii) < 1f)
            {
                float b = BasinY + 10f * Mathf.PerlinNoise(x * 0.01f + 3f, z * 0.01f + 7f);
                float r = Ellipse(x, z, PondCenter, PondRadii);
                if (r < 1f) b -= 5f * (1f - r);
                if (b > best) { best = b; bestE = 0f; }
            }
            // Grain amplitude grows with distance from the winning edge, at 0.08 per metre capped
            // at 24. For example, e = 100 gives ±4 m and the valley floor gives ±12 m, while crest
            // tops and the basin get none.
            float grain = (Mathf.PerlinNoise(x * 0.02f + 11f, z * 0.02f + 5f) - 0.5f)
                          * Mathf.Min(bestE * 0.08f, 24f);
            return best + grain;
        }

        /// <summary>
        /// Returns the ground height relative to the road edge on the given side. The edge height
        /// adds the frame's banking (Right.y times the half-width) to the frame height.
        /// </summary>
        protected override float Shape(int i, int side, float a, float x, float z)
        {
            TrackFrame f = track[i];
            float edge = f.Position.y + f.Right.y * f.HalfWidth * side;
            // The crest road is ridgeline, nearly tread width under the frame: if the road
            // is the top of the terrain there's nothing left to see off either side. Blend
            // from the carved crown to the natural flank just past the tread.
            float run = f.Zone == TrackZone.Crest ? (f.HalfWidth < 11f ? 3f : 15f) : 15f;
            // a is eased over run. With run 15, a = 7.5 gives 0.5, halfway between 0.3 m below the
            // edge and the natural height. From a = run onward the natural height is used
            // unchanged, and narrow crests reach it after only 3.
            float taper = Mathf.SmoothStep(0f, 1f, a / run);
            return Mathf.Lerp(-0.3f, Natural(x, z) - edge, taper);
        }

        public void Build()
        {
            // The terrain pass runs before every pass that calls GroundAt. Finish runs last, after
            // all lamp and RequestLight calls, and receives the MaxLights cap.
            BuildTerrain();
            BuildWater();
            BuildBasin();
            BuildCairns();
            BuildBoulders();
            BuildTrees();
            BuildRoaringBrook();
            BuildRanges();
            BuildCourseLights(LampSpacing, 7f, WorldMaterials.SkyBluePalette[3], 6000f);
            BuildKickerMarks();
            // Each Signs entry becomes one trail sign, with height and letter passed straight
            // through to AddTrailSign.
            foreach (var (d, side, text, height, letter) in Signs) AddTrailSign(d, side, text, height, letter);
            // The summit sign sits at 1610 m along the track, 30 m past the trail sign at 1580 m.
            BuildSummitSign(track.FrameAt(1610f));
            BuildHikers();
            BuildRavens();
            BuildCamps();
            BuildMoose();
            BuildClouds();
            Finish(MaxLights);
        }

        // A flat lake plane at the valley level and a disc for the pond in the basin.
        private void BuildWater()
        {
            MeshBuilder valley = new MeshBuilder(), pond = new MeshBuilder();
            // Lays an 11 × 11 grid of 1 km quads at LakeY, covering x from -4000 to 7000 and z
            // from -6000 to 5000.
            const float g = 1000f;
            for (float x = -4000f; x < 7000f; x += g)
                for (float z = -6000f; z < 5000f; z += g)
                valley.AddQuad(new Vector3(x, LakeY, z), new Vector3(x, LakeY, z + g),
                               new Vector3(x + g, LakeY, z + g), new Vector3(x + g, LakeY, z), Vector2.zero, Vector2.up, Vector2.one, Vector2.right, Vector3.up);
            valley.Emit(root, "ValleyLakes", water, shadows: false);
            Vector3 tarn = new Vector3(PondCenter.x, PondY, PondCenter.y);
            // Builds 48 wedges around the pond ellipse. Passing q twice collapses each quad into
            // the triangle centre, q, p, so together the wedges form a filled disc at PondY.
            const int steps = 48;
            for (int s = 0; s < steps; s++)
            {
                float a = s * Mathf.PI * 2f / steps, b = (s + 1) * Mathf.PI * 2f / steps;
                Vector3 p = tarn + new Vector3(Mathf.Cos(a) * PondRadii.x, 0f, Mathf.Sin(a) * PondRadii.y);
                Vector3 q = tarn + new Vector3(Mathf.Cos(b) * PondRadii.x, 0f, Mathf.Sin(b) * PondRadii.y);
                pond.AddQuad(tarn, q, q, p, Vector2.zero, Vector2.up, Vector2.up, Vector2.right, Vector3.up);
            }
            pond.Emit(root, "ChimneyPond", water, shadows: false);
        }

        private void BuildBasin()
        {
            Vector3 tarn = new Vector3(PondCenter.x, PondY, PondCenter.y);
            // Ranger station by the water, plus a lean-to.
            Vector3 sp = new Vector3(PondCenter.x - PondRadii.x - 14f, 0f, PondCenter.y - 20f);
            sp.y = GroundAt(sp);
            AddCabin(sp, (tarn - sp).normalized, new Vector3(9f, 3.6f, 7f), logs, mats.Metal, "RANGER STATION");
            // The lean-to stands 16 m beyond the pond's -z edge, at x 440 and z 229, facing +z.
            Vector3 lp = new Vector3(PondCenter.x + 10f, 0f, PondCenter.y - PondRadii.y - 16f);
            lp.y = GroundAt(lp);
            AddCabin(lp, Vector3.forward, new Vector3(5f, 2.6f, 4f), logs, mats.Metal);
        }

        private void BuildCairns()
        {
            // side flips before the Free test, so a rejected spot still switches the side for the
            // next cairn.
            int side = 1;
            for (float d = 20f; d < track.Length; d += Range(35f, LampSpacing))
            {
                TrackFrame f = track.FrameAt(d);
                // Only wide crest sections get cairns, using the same 11 m cut that gives
                // CrestDrop its shoulder.
                if (f.Zone != TrackZone.Crest || f.HalfWidth < 11f) continue;
                side = -side;
                Vector3 b = Beside(f, side, Range(3f, 8f));
                if (!Free(b, 3f)) continue;
                MeshBuilder cairn = batches.For(granite);
                float y = 0f;
                // Stacks four stones that shrink upward. Each box is 0.7·s tall and centred 0.35·s
                // above y, while y rises by 0.65·s, so each stone overlaps the next by 0.05·s. The
                // stack tops out at about 2.31 m, and the cyan block sits 0.15 m above that.
                foreach (float s in new float[] { 1.3f, 1f, 0.75f, 0.5f })
                {
                    cairn.AddBox(b + new Vector3(Range(-0.1f, 0.1f), y + s * 0.35f, Range(-0.1f, 0.1f)),
                                 Quaternion.Euler(0f, Range(0f, 90f), Range(-6f, 6f)), new Vector3(s, s * 0.7f, s), 2f);
                    y += s * 0.65f;
                }
                unlitBatches.For(mats.RailCyan).AddBox(b + Vector3.up * (y + 0.15f), Quaternion.identity, new Vector3(0.2f, 0.2f, 0.2f));
                Take(b, 2f);
            }
        }

        private void BuildBoulders()
        {
            for (float d = 0f; d < track.Length; d += Range(6f, 14f))
            {
                TrackFrame f = track.FrameAt(d);
                // Wide crest sections get large granite boulders up to 32 m out. Narrow crest
                // sections get none, and every other zone gets smaller cliff boulders.
                bool onCrest = f.Zone == TrackZone.Crest && f.HalfWidth >= 11f;
                // OffTerrain is out to the coarse mesh, far from play, so hangers-on
                // off the ridgeline edge come out of the natural shoulder instead.
                if (f.Zone == TrackZone.Crest && !onCrest) continue;
                Vector3 p = Beside(f, Chance(0.5) ? 1 : -1, onCrest ? Range(5f, 32f) : Range(3f, 24f));
                if (!Free(p, 2f)) continue;
                AddBoulder(onCrest ? granite : cliff, p, onCrest ? Range(1.2f, 3.5f) : Range(0.5f, 1.6f));
            }
            // Makes 120 tries in the basin's bounding rectangle. A try is kept only if it is
            // inside 0.8 of the basin ellipse, outside 1.3 of the pond, and on ground no more than
            // 20 m above BasinY.
            for (int i = 0; i < 120; i++)
            {
                Vector3 p = new Vector3(BasinCenter.x + Range(-1f, 1f) * BasinRadii.x, 0f, BasinCenter.y + Range(-1f, 1f) * BasinRadii.y);
                if (Ellipse(p.x, p.z, BasinCenter, BasinRadii) > 0.8f || Ellipse(p.x, p.z, PondCenter, PondRadii) < 1.3f) continue;
                p.y = GroundAt(p);
                if (p.y <= BasinY + 20f) AddBoulder(cliff, p, Range(3f, 8f));
            }
        }

        private void BuildTrees()
        {
            int n = 0;
            // Both flanks of the ridge stop at about 130m; the scattered basin
            // forest then falls below that height and takes over.
            for (float d = 2600f; d < track.LastDistance; d += Range(2f, 4f))
            {
                TrackFrame f = track.FrameAt(d);
                // Frames above 130 m are skipped, so although sampling starts at 2600 m along the
                // track, trees appear only where the course is low.
                if (f.Position.y > 130f) continue;
                int side = Chance(0.5) ? 1 : -1;
                // Places the tree 4 to 160 m out from the road edge on a random side, jittered ±2
                // m along the track, in the horizontal plane.
                Vector3 p = f.Position + Flat(f.Right) * (side * (f.HalfWidth + Range(4f, 160f))) + Flat(f.Forward) * Range(-2f, 2f);
                if (Clearance(p) < 4f) continue;
                p.y = GroundAt(p);
                // Skips ground that rises or falls more than 2.7 m over 3 m in x.
                if (Mathf.Abs(GroundAt(p + Vector3.right * 3f) - p.y) / 3f > 0.9f) continue;
                // Tree height grows as the ground falls: 2.5 m at 120 m up and 14 m at -60 m or
                // lower. For example, ground at 30 m gives 8.25 m, which is then scaled by 0.7 to
                // 1.2. The needles material is used above 30 m and spruce below.
                float h = Mathf.Lerp(2.5f, 14f, Mathf.InverseLerp(120f, -60f, p.y)) * Range(0.7f, 1.2f);
                AddPine(p.y > 30f ? needles : spruce, p, h);
                n++;
            }
            for (int i = 0; i < 400; i++)
            {
                Vector3 p = new Vector3(BasinCenter.x + Range(-1f, 1f) * BasinRadii.x, 0f, BasinCenter.y + Range(-1f, 1f) * BasinRadii.y);
                // Makes 400 tries inside 0.9 of the basin ellipse and outside 1.15 of the pond, on
                // ground within 25 m of BasinY. n counts these trees together with the flank
                // trees.
                if (Ellipse(p.x, p.z, BasinCenter, BasinRadii) > 0.9f || Ellipse(p.x, p.z, PondCenter, PondRadii) < 1.15f) continue;
                p.y = GroundAt(p);
                if (p.y <= BasinY + 25f) { AddPine(needles, p, Range(3f, 7f)); n++; }
            }
            Debug.Log($"[ZalveZo] Ridge: {n} spruce.");
        }

        // Roaring Brook campground and ranger station, with a sign at the camp.
        private void BuildRoaringBrook()
        {
            // Places up to five cabins, from 60 m before track.Length until 30 m before
            // LastDistance. A null label makes an unlabelled cabin. li advances even when Free
            // rejects a spot, so that spot's label is dropped rather than moved to the next cabin.
            string[] labels = { "RANGER STATION", "ROARING BROOK", null, "CAMPGROUND", null };
            int li = 0;
            for (float d = track.Length - 60f; d < track.LastDistance - 30f && li < labels.Length; d += Range(60f, 90f), li++)
            {
                TrackFrame f = track.FrameAt(d);
                int side = li % 2 == 0 ? 1 : -1;
                Vector3 p = Beside(f, side, Range(10f, 20f));
                if (!Free(p, 8f)) continue;
                Vector3 size = li == 0 ? new Vector3(11f, 4f, 8f) : new Vector3(Range(5f, 8f), Range(2.6f, 3.4f), Range(4f, 6f));
                // -Right·side points from the cabin's side back toward the track, so each cabin
                // faces the road.
                AddCabin(p, -Flat(f.Right) * side, size, logs, mats.Metal, labels[li]);
            }
        }

        // Summit sign on a boulder stand beside the course, on its higher side.
        private void BuildSummitSign(TrackFrame f)
        {
            // Compares the heights Beside gives at 3 m on each side and picks the higher side; a
            // tie goes to +1.
            int side = Beside(f, 1, 3f).y >= Beside(f, -1, 3f).y ? 1 : -1;
            Vector3 stand = Beside(f, side, 3f);
            // Mixes backward along the track (0.6) with away from the stand's side (0.8),
            // normalised for the rotation.
            Vector3 face = -Flat(f.Forward) * 0.6f - Flat(f.Right) * side * 0.8f;
            Quaternion rot = Quaternion.LookRotation(face.normalized);
            // Raise the stand to just below the track and fill boulders from the
            // ground up to a metre above it.
            float y0 = stand.y;
            stand.y = Mathf.Max(stand.y, f.Position.y - 0.5f);
            // Lays boulder layers every 1.2 m, four boulders per layer, from the original ground
            // up past the raised stand. For example, ground at 10 m with the track at 12 m raises
            // the stand to 11.5 m and gives layers at 10, 11.2 and 12.4 m. If the ground is
            // already higher, only one layer is laid.
            for (float y = y0; y < stand.y + 1f; y += 1.2f)
            {
                for (int i = 0; i < 4; i++)
                    AddBoulder(granite, new Vector3(stand.x + Range(-1.5f, 1.5f), y, stand.z + Range(-1.5f, 1.5f)),
                               Range(1.4f, 2.4f));
            }
            Vector3 p = stand + Vector3.up * 1.8f;
            var post = WorldMaterials.Plain(mats.Metal, new Color(0.1f, 0.06f, 0.035f), 0.3f, "SummitSign");
            // Copies the shared material, so setting the emissive colour here leaves mats.Neon[0]
            // untouched.
            var glow = new Material(mats.Neon[0]) { name = "SummitLetters" };
            glow.SetColor("_EmissiveColor", new Color(1f, 0.9f, 0.68f) * 1.2f);
            var wood = batches.For(post);
            Vector3 across = rot * Vector3.right;
            // Adds two posts 2.2 m apart across the face and 2.6 m tall, plus two boards at 1.9 m
            // tilted −12° and +12°.
            foreach (float a in new float[] { -1.1f, 1.1f }) wood.AddBeam(p + across * a, p + across * a + Vector3.up * 2.6f, 0.12f, face);
            foreach (float tilt in new float[] { -12f, 12f })
                wood.AddBox(p + Vector3.up * 1.9f, rot * Quaternion.Euler(tilt, 0f, 0f), new Vector3(2.6f, 1.3f, 0.08f));
            CityBuilder.AddText(unlitBatches.For(glow), p + Vector3.up * 2.15f + face.normalized * 0.4f, face.normalized, Vector3.up,
                                "KATAHDIN", 0.24f, horizontal: true);
            CityBuilder.AddText(unlitBatches.For(glow), p + Vector3.up * 1.7f + face.normalized * 0.42f, face.normalized, Vector3.up,
                                "BAXTER PEAK 5267 FT", 0.12f, horizontal: true);
            RequestLight(p + face.normalized * 7f + Vector3.up * 3f, WorldMaterials.SkyBluePalette[7], 2000f, 18f);
            Take(stand, 4f);
        }

        private void BuildHikers()
        {
            // Takes HamlinRidge points every 5% and grounds them with GroundAt, so the ridge path
            // follows the terrain surface rather than the raw corner heights.
            var ridge = new List<Vector3>();
            for (int s = 0; s < HamlinRidge.Length - 1; s++)
                for (float u = 0f; u < 1f; u += 0.05f)
                {
                    Vector3 p = Vector3.Lerp(HamlinRidge[s], HamlinRidge[s + 1], u);
                    p.y = GroundAt(p);
                    ridge.Add(p);
                }
            var approach = new List<Vector3>();
            // The approach path runs from the ranger station spot to a point 12% of the way from
            // the 1580 m frame back toward the camp. It has 25 points with a ±25 m sideways zigzag
            // of 3.5 swings (sin of 7πu).
            Vector3 camp = new Vector3(PondCenter.x - PondRadii.x - 14f, 0f, PondCenter.y - 20f);
            Vector3 b0 = track.FrameAt(1580f).Position;
            Vector3 mid = Vector3.Lerp(new Vector3(b0.x, 0f, b0.z), camp, 0.12f);
            Vector3 off = Vector3.Cross(Vector3.up, (mid - camp).normalized);
            for (int s = 0; s <= 24; s++)
            {
                float u = s / 24f;
                Vector3 p = Vector3.Lerp(camp, mid, u) + off * (Mathf.Sin(u * Mathf.PI * 7f) * 25f);
                p.y = GroundAt(p);
                approach.Add(p);
            }
            var pack = WorldMaterials.Plain(mats.Metal, new Color(0.2f, 0.06f, 0.04f), 0.4f, "HikerPack");
            var lampMat = new Material(mats.LaneLight) { name = "Headlamp" };
            lampMat.SetColor("_EmissiveColor", new Color(0.95f, 0.97f, 1f) * 60f);
            var body = new MeshBuilder();
            // Builds the hiker mesh once and shares it: torso, head, and a pack box behind at z
            // −0.3. The headlamp sphere sits in front at z 0.16.
            body.AddBox(new Vector3(0f, 0.9f, 0f), Quaternion.identity, new Vector3(0.45f, 1.2f, 0.3f));
            body.AddBox(new Vector3(0f, 1.65f, 0f), Quaternion.identity, new Vector3(0.25f, 0.28f, 0.25f));
            body.AddBox(new Vector3(0f, 1.1f, -0.3f), Quaternion.identity, new Vector3(0.4f, 0.65f, 0.3f));
            var mesh = body.ToMesh("Hiker");
            var lampMesh = new MeshBuilder();
            SpaceSky.AddSphere(lampMesh, new Vector3(0f, 1.7f, 0.16f), 0.3f, 8, 5);
            var lampMesh2 = lampMesh.ToMesh("Headlamp");
            // Places seven hikers on the ridge path and six on the approach, all sharing meshes
            // and materials. Hiker k starts between phase k/n and (k+0.5)/n; for example, with n 6
            // the hiker with k 2 starts between 0.33 and 0.42.
            foreach (var (path, n) in new (List<Vector3> p, int n)[] { (ridge, 7), (approach, 6) })
                for (int k = 0; k < n; k++)
                {
                    var h = new GameObject("Hiker");
                    h.transform.SetParent(root, false);
                    h.AddComponent<MeshFilter>().sharedMesh = mesh;
                    h.AddComponent<MeshRenderer>().sharedMaterial = pack;
                    var lamp = new GameObject("Headlamp");
                    lamp.transform.SetParent(h.transform, false);
                    lamp.AddComponent<MeshFilter>().sharedMesh = lampMesh2;
                    var mr = lamp.AddComponent<MeshRenderer>();
                    mr.sharedMaterial = lampMat;
                    mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    var runner = h.AddComponent<PathRunner>();
                    // ToArray gives each runner its own array of the path points.
                    runner.Points = path.ToArray();
                    runner.Speed = Range(0.9f, 1.4f);
                    runner.Phase = (k + Range(0f, 0.5f)) / n;
                }
        }

        private void BuildRavens()
        {
            var dark = WorldMaterials.Plain(mats.Metal, new Color(0.01f, 0.01f, 0.012f), 0.5f, "Raven");
            var body = new MeshBuilder();
            body.AddBox(Vector3.zero, Quaternion.identity, new Vector3(0.25f, 0.2f, 0.7f));
            body.AddBox(new Vector3(0f, 0.05f, 0.42f), Quaternion.identity, new Vector3(0.14f, 0.14f, 0.2f));
            body.AddBox(new Vector3(0f, 0f, -0.45f), Quaternion.identity, new Vector3(0.3f, 0.04f, 0.3f));
            var bodyMesh = body.ToMesh("Raven");
            var wing = new MeshBuilder();
            wing.AddBox(new Vector3(0.55f, 0f, 0f), Quaternion.identity, new Vector3(1.1f, 0.03f, 0.4f));
            var wingMesh = wing.ToMesh("RavenWing");
            // Seven ravens circle centres up to 60 m to either side of, and 25 to 60 m above,
            // random track frames between 1650 and 2600 m. The sign of Period is picked at random
            // and passed to Soar.
            for (int i = 0; i < 7; i++)
            {
                TrackFrame f = track.FrameAt(Range(1650f, 2600f));
                var b = new GameObject("Raven");
                b.transform.SetParent(root, false);
                b.AddComponent<MeshFilter>().sharedMesh = bodyMesh;
                b.AddComponent<MeshRenderer>().sharedMaterial = dark;
                var wings = new Transform[2];
                for (int s = 0; s < 2; s++)
                {
                    var w = new GameObject("Wing");
                    w.transform.SetParent(b.transform, false);
                    // The second wing reuses the same mesh mirrored by a −1 x scale, because the
                    // wing box extends only toward +x from the body.
                    w.transform.localScale = new Vector3(s == 0 ? 1f : -1f, 1f, 1f);
                    w.AddComponent<MeshFilter>().sharedMesh = wingMesh;
                    w.AddComponent<MeshRenderer>().sharedMaterial = dark;
                    wings[s] = w.transform;
                }
                var soar = b.AddComponent<Soar>();
                soar.Centre = f.Position + Flat(f.Right) * Range(-60f, 60f) + Vector3.up * Range(25f, 60f);
                soar.Radius = Range(35f, 80f);
                soar.Period = Range(14f, 24f) * (Chance(0.5) ? 1f : -1f);
                soar.Phase = Range(0f, 6.3f);
                soar.Wings = wings;
            }
        }

        private void BuildCamps()
        {
            var fireMat = new Material(mats.LaneLight) { name = "CampGlow" };
            fireMat.SetColor("_EmissiveColor", new Color(1f, 0.62f, 0.3f) * 50f);
            var glow = unlitBatches.For(fireMat);
            int n = 0;
            // Tries random points over an 8 × 6.1 km area, stopping after 4000 tries or 70 fires.
            // A point is kept only if its Natural height is 0.5 to 6 m above the lake plane
            // (−599.5 to −594 m). Natural is evaluated directly at each point.
            for (int i = 0; i < 4000 && n < 70; i++)
            {
                float x = Range(-3000f, 5000f), z = Range(-3500f, 2600f);
                float y = Natural(x, z);
                if (y < LakeY + 0.5f || y > LakeY + 6f) continue;
                Vector3 fire = new Vector3(x, y + 1.5f, z);
                SpaceSky.AddSphere(glow, fire, Range(4f, 6f), 8, 5);
                // About 40% of fires get two smaller glows, each within 30 m in x and z.
                if (Chance(0.4))
                    for (int e = 0; e < 2; e++)
                        SpaceSky.AddSphere(glow, fire + new Vector3(Range(-30f, 30f), 0f, Range(-30f, 30f)), 2.5f, 6, 4);
                n++;
            }
            Debug.Log($"[ZalveZo] Ridge: {n} camps.");
        }

        private void BuildMoose()
        {
            // The moose stands at water level in the pond, at 85% of the x radius and half the z
            // radius toward −z (x 506.5, z 272.5).
            Vector3 p = new Vector3(PondCenter.x + PondRadii.x * 0.85f, 0f, PondCenter.y - PondRadii.y * 0.5f);
            p.y = PondY;
            var hide = WorldMaterials.Plain(mats.Metal, new Color(0.07f, 0.045f, 0.03f), 0.3f, "MooseHide");
            Vector3 toCourse = Flat(track.FrameAt(1900f).Position - p);
            // facing is the horizontal perpendicular to the direction toward the 1900 m frame, so
            // the body stands side-on to the course while the muzzle is built along toCourse.
            var facing = Quaternion.LookRotation(Vector3.Cross(Vector3.up, toCourse));
            AddMoose(p, facing, 1f, hide, toCourse);
            // The calf is built at 0.6 scale, offset sideways along the facing direction and back
            // away from the course.
            AddMoose(p + Vector3.Cross(Vector3.up, toCourse) * 4f - toCourse * 2f, facing, 0.6f, hide, toCourse);
            RequestLight(p + toCourse * 10f + Vector3.up * 8f, WorldMaterials.SkyBluePalette[7], 8000f, 30f);
        }

        private void AddMoose(Vector3 foot, Quaternion facing, float scale, Material hide, Vector3 toCourse)
        {
            // P maps moose-local (x, height, z) through facing and scale and adds it to foot, so
            // every part scales about the feet.
            Vector3 P(float x, float f, float z) => foot + facing * new Vector3(x, f, z) * scale;
            var body = batches.For(hide);
            body.AddBox(P(0f, 1.75f, 0f), facing, new Vector3(0.9f, 1f, 2.4f) * scale);
            body.AddBox(P(0f, 2.3f, 0.7f), facing, new Vector3(0.7f, 0.5f, 0.8f) * scale);
            // The four legs are beams from 1.3 m down to −0.3 m, so their ends reach below the
            // foot point.
            foreach (var (x, z) in new (float x, float z)[] { (-0.3f, 0.9f), (0.3f, 0.9f), (-0.3f, -0.9f), (0.3f, -0.9f) })
                body.AddBeam(P(x, 1.3f, z), P(x, -0.3f, z), 0.16f * scale, facing * Vector3.forward);
            Vector3 head = P(0f, 2.2f, 1.3f);
            // The muzzle extends from the head along toCourse rather than facing, so the head
            // turns toward the course.
            Vector3 muzzle = head + toCourse * (0.5f * scale) - Vector3.up * (0.25f * scale);
            body.AddBeam(P(0f, 1.9f, 1f), head, 0.4f * scale, Vector3.up);
            body.AddBox(muzzle + toCourse * (0.3f * scale), Quaternion.LookRotation(toCourse), new Vector3(0.38f, 0.42f, 0.8f) * scale);
            Vector3 right = Vector3.Cross(Vector3.up, toCourse);
            // Adds two small unlit boxes, one on each side of the muzzle and 0.1·scale above it.
            foreach (float sx in new float[] { -1f, 1f })
                unlitBatches.For(mats.LaneLight).AddBox(muzzle + right * (sx * 0.17f * scale) + Vector3.up * (0.1f * scale), Quaternion.identity, Vector3.one * (0.07f * scale));
        }

        // A ring of distant hills around the course, rising out of the valley floor
        // from 6 km out and easing off again towards the far edge at 14 km.
        private void BuildRanges()
        {
            // Gives the ring height at angle a and radius r, with t running from 0 at 6 km to 1 at
            // 14 km. blend rises by SmoothStep to 1 at t 0.45 (9.6 km), then eases to 0.35 at the
            // edge. At 6 km blend is 0, giving −680 m: 30 m below ValleyY and 80 m below LakeY.
            float H(float a, float r)
            {
                float t = (r - 6000f) / 8000f;
                float blend = (float)(Mathf.SmoothStep(0f, 1f, t / 0.45f)
                                      * Mathf.Lerp(1f, 0.35f, Mathf.Clamp01((t - 0.45f) / 0.55f)));
                // The noise coordinates run around a circle of radius 3, so angles 0 and 2π give
                // the same height and the ring closes. The r term slowly shifts the noise with
                // radius.
                float nx = Mathf.Cos(a) * 3f + r * 0.0002f, nz = Mathf.Sin(a) * 3f;
                // Adds a 250 m base plus up to about 900 m and 250 m from two Perlin octaves. At
                // 9.6 km the full 250–1400 m is added, and at 14 km only 35% of it.
                float hills = 250f + 900f * Mathf.PerlinNoise(nx + 40f, nz + 17f)
                                   + 250f * Mathf.PerlinNoise(nx * 4f + 3f, nz * 4f + 9f);
                return -680f + blend * hills;
            }
            Vector2 c = new Vector2(2300f, -200f);
            var mb = new MeshBuilder();
            // The grid has 24 steps outward and 256 around, giving 25 × 257 vertices. Column 256
            // lands where column 0 does, so triangles never need to wrap an index.
            const int radial = 256, span = 24;
            // Computes the heights once, so P, which is called five times per vertex for the
            // normals, does not rerun the noise.
            float[] heights = new float[(span + 1) * (radial + 1)];
            for (int s = 0; s <= span; s++)
                for (int a = 0; a <= radial; a++)
                    heights[s * (radial + 1) + a] = H(a * Mathf.PI * 2f / radial, Mathf.Lerp(6000f, 14000f, s / (float)span));
            Vector3 P(int a, int s)
            {
                float ang = a * Mathf.PI * 2f / radial;
                float r = Mathf.Lerp(6000f, 14000f, s / (float)span);
                return new Vector3(c.x + Mathf.Cos(ang) * r, heights[s * (radial + 1) + a], c.y + Mathf.Sin(ang) * r);
            }
            for (int s = 0; s <= span; s++)
                for (int a = 0; a <= radial; a++)
                {
                    Vector3 v = P(a, s);
                    // Takes central differences around the ring and outward, one-sided at the
                    // first and last column and row. The normal is flipped if needed so it points
                    // up.
                    Vector3 u = P(Mathf.Min(a + 1, radial), s) - P(Mathf.Max(a - 1, 0), s);
                    Vector3 w = P(a, Mathf.Min(s + 1, span)) - P(a, Mathf.Max(s - 1, 0));
                    Vector3 n = Vector3.Cross(w, u).normalized;
                    if (n.y < 0f) n = -n;
                    mb.Vertices.Add(v);
                    mb.Normals.Add(n);
                    // The UVs are world x/z divided by 64, one texture repeat per 64 m.
                    mb.UVs.Add(new Vector2(v.x, v.z) / 64f);
                }
            for (int s = 0; s < span; s++)
                for (int a = 0; a < radial; a++)
                {
                    // Adds two triangles per cell, spanning rows s and s+1.
                    int i = s * (radial + 1) + a, j = i + 1, k = i + radial + 1, l = k + 1;
                    mb.Triangles.Add(i); mb.Triangles.Add(l); mb.Triangles.Add(k);
                    mb.Triangles.Add(i); mb.Triangles.Add(j); mb.Triangles.Add(l);
                }
            mb.Emit(root, "Ranges", cliff, shadows: false);
        }

        private void BuildClouds()
        {
            foreach (var c in CourseClouds)
            {
                TrackFrame f = track.FrameAt(c.d);
                // Each course bank sits 8 m above its frame, lat metres along Right, aligned with
                // the horizontal track direction.
                AddCloudBank(f.Position + Flat(f.Right) * c.lat + Vector3.up * 8f,
                             Quaternion.LookRotation(Flat(f.Forward)), c.size, 32f);
            }
            // One bank fills the basin at −220 m, 110 m above BasinY. Two larger banks lie over
            // the valley.
            AddCloudBank(new Vector3(BasinCenter.x, -220f, BasinCenter.y), Quaternion.identity, new Vector3(650f, 90f, 520f), 45f);
            AddCloudBank(new Vector3(450f, -150f, -500f), Quaternion.Euler(0f, 15f, 0f), new Vector3(1100f, 110f, 600f), 60f);
            AddCloudBank(new Vector3(2200f, -300f, -300f), Quaternion.Euler(0f, -20f, 0f), new Vector3(1200f, 120f, 700f), 60f);
        }

        private void AddCloudBank(Vector3 center, Quaternion rotation, Vector3 size, float meanFreePath)
        {
            var go = new GameObject("CloudBank");
            go.transform.SetParent(root, false);
            go.transform.SetPositionAndRotation(center, rotation);
            var fog = go.AddComponent<UnityEngine.Rendering.HighDefinition.LocalVolumetricFog>();
            // The edits go to p and only take effect when p is assigned back at the end.
            var p = fog.parameters;
            p.albedo = new Color(0.72f, 0.82f, 0.96f);
            p.meanFreePath = meanFreePath;
            p.size = size;
            // Every bank shares the cached mask, and the random scroll speed and offset per bank
            // vary the pattern between them.
            p.volumeMask = CloudMask();
            p.maskMode = UnityEngine.Rendering.HighDefinition.LocalVolumetricFogMaskMode.Texture;
            p.textureTiling = Vector3.one;
            p.textureScrollingSpeed = new Vector3(Range(0.012f, 0.02f), 0.003f, Range(-0.008f, 0.008f));
            p.textureOffset = new Vector3(Range(0f, 1f), Range(0f, 1f), Range(0f, 1f));
            p.positiveFade = new Vector3(0.3f, 0.45f, 0.3f);
            p.negativeFade = new Vector3(0.3f, 0.45f, 0.3f);
            p.falloffMode = UnityEngine.Rendering.HighDefinition.LocalVolumetricFogFalloffMode.Exponential;
            p.blendingMode = UnityEngine.Rendering.HighDefinition.LocalVolumetricFogBlendingMode.Additive;
            // The bank fades out between 900 and 1100 m from the camera.
            p.distanceFadeStart = 900f;
            p.distanceFadeEnd = 1100f;
            fog.parameters = p;
        }

        // Two-octave 32^3 density mask, sampled once and shared by every bank.
        private static Texture3D cloudMask;
        internal static Texture3D CloudMask()
        {
            const int n = 32;
            if (cloudMask != null) return cloudMask;
            const int cells0 = 4, cells1 = 8;
            // Uses a fixed seed, so the mask is identical on every run.
            var rng = new System.Random(808);
            // Fills a cells³ lattice with random values from 0 to 1.
            float[] L(int cells)
            {
                var l = new float[cells * cells * cells];
                for (int i = 0; i < l.Length; i++) l[i] = (float)rng.NextDouble();
                return l;
            }
            float[] a = L(cells0), b = L(cells1);
            float Sample(float[] ch, int cells, float x, float y, float z)
            {
                // The double modulo wraps each lattice coordinate into 0..cells−1, including
                // negative ones, so the lattice tiles.
                float U(int i, int j, int k) { return ch[(((k % cells + cells) % cells) * cells + (j % cells + cells) % cells) * cells + (i % cells + cells) % cells]; }
                int cx = Mathf.FloorToInt(x), cy = Mathf.FloorToInt(y), cz = Mathf.FloorToInt(z);
                // Interpolates trilinearly between the eight surrounding lattice values, with
                // SmoothStep easing on each axis.
                float fx = Mathf.SmoothStep(0f, 1f, x - cx), fy = Mathf.SmoothStep(0f, 1f, y - cy), fz = Mathf.SmoothStep(0f, 1f, z - cz);
                float c00 = Mathf.Lerp(U(cx, cy, cz), U(cx + 1, cy, cz), fx), c10 = Mathf.Lerp(U(cx, cy + 1, cz), U(cx + 1, cy + 1, cz), fx);
                float c01 = Mathf.Lerp(U(cx, cy, cz + 1), U(cx + 1, cy, cz + 1), fx), c11 = Mathf.Lerp(U(cx, cy + 1, cz + 1), U(cx + 1, cy + 1, cz + 1), fx);
                return Mathf.Lerp(Mathf.Lerp(c00, c10, fy), Mathf.Lerp(c01, c11, fy), fz);
            }
            var colors = new Color[n * n * n];
            for (int z = 0; z < n; z++)
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                    {
                        // The texel coordinates span exactly one lattice period and the lattice
                        // wraps, so the texture tiles without seams under Repeat.
                        float u = x / (float)n, v = y / (float)n, w = z / (float)n;
                        float noise = Sample(a, cells0, u * cells0, v * cells0, w * cells0) * 0.7f
                                    + Sample(b, cells1, u * cells1, v * cells1, w * cells1) * 0.3f;
                        // Noise at or below 0.5 gives empty space and 0.78 or above gives full
                        // density, with easing in between.
                        float d = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.5f, 0.78f, noise));
                        // x varies fastest, then y, then z, which is the order SetPixels uses for
                        // a 3D texture.
                        colors[(z * n + y) * n + x] = new Color(d, d, d, d);
                    }
            var t = new Texture3D(n, n, n, TextureFormat.RGBA32, false)
            {
                name = "CloudMask",
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Bilinear,
            };
            // Apply releases the CPU copy, so the pixels cannot be changed once the texture is
            // cached.
            cloudMask = t;
            cloudMask.SetPixels(colors);
            cloudMask.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            return cloudMask;
        }
    }
}
