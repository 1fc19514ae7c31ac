using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZalveZo
{
    /// <summary>
    /// Level 6 - Neon Canyon.  Floating downstream.
    ///
    /// The terrain is the river: one mesh, the water at the middle and the
    /// walls rising out of it, so the course really sinks into the gorge.
    ///
    /// Riffles sit below first-person eye level so they do not blind the
    /// camera; the rapids (Hance, Granite, Hermit, Crystal, Lava) throw the
    /// real water.  Along the way: a waterfall pouring off the wall (Deer
    /// Creek Falls is the showpiece), the granary ruins, the flood surge,
    /// and a small camp you float past.
    /// </summary>
    public class CanyonBuilder : OffRoadBuilder
    {
        const float Shallows = 7f;       // below this height above the water: no props
        const float Beach = 16f;         // mud bank around the water - thin, so the walls start quickly
        const float LampSpacing = 55f;
        const int MaxLights = 240;

        readonly Material water, wall, sandstone, ledge, canvas;
        readonly Material juniper, scrub, yucca, bloom, tamarisk;
        readonly Material hide, rump, horn, feathers, blackSteel, stone, flame, shadow;

        static Texture2D fallsStrands;

        public CanyonBuilder(TrackSpline track, WorldMaterials mats, Transform parent, TrackDef def)
            : base(track, mats, parent, def, "Canyon")
        {
            water = TrackSurface.MaterialFor(TrackZone.River, mats);
            wall = StrataRock.Make(mats.Ground, "CanyonWall", StrataRock.Kind.Sandstone);
            sandstone = WorldMaterials.Plain(mats.Metal, new Color(0.20f, 0.09f, 0.055f), 0.30f, "Sandstone", 0f, 0.15f);
            ledge = WorldMaterials.Plain(mats.Metal, new Color(0.17f, 0.10f, 0.065f), 0.2f, "CanyonLedge", 0f, 0.1f);
            canvas = WorldMaterials.Plain(mats.Metal, new Color(0.30f, 0.28f, 0.32f), 0.4f, "TentCanvas");

            juniper = WorldMaterials.Plain(mats.Metal, new Color(0.035f, 0.060f, 0.040f), 0.25f, "Juniper", 0f, 0.2f);
            scrub = WorldMaterials.Plain(mats.Metal, new Color(0.10f, 0.11f, 0.07f), 0.2f, "Brittlebush");
            yucca = WorldMaterials.Plain(mats.Metal, new Color(0.08f, 0.12f, 0.06f), 0.35f, "Yucca", 0f, 0.3f);
            bloom = WorldMaterials.Plain(mats.Metal, new Color(0.50f, 0.42f, 0.20f), 0.3f, "YuccaBloom");
            tamarisk = WorldMaterials.Plain(mats.Metal, new Color(0.05f, 0.080f, 0.045f), 0.25f, "Tamarisk", 0f, 0.2f);

            hide = WorldMaterials.Plain(mats.Metal, new Color(0.24f, 0.15f, 0.09f), 0.25f, "BighornHide");
            rump = WorldMaterials.Plain(mats.Metal, new Color(0.55f, 0.52f, 0.45f), 0.25f, "BighornRump");
            horn = WorldMaterials.Plain(mats.Metal, new Color(0.30f, 0.25f, 0.17f), 0.45f, "BighornHorn");
            feathers = WorldMaterials.Plain(mats.Metal, new Color(0.06f, 0.05f, 0.05f), 0.35f, "Vulture");

            blackSteel = WorldMaterials.Plain(mats.Metal, new Color(0.02f, 0.020f, 0.022f), 0.55f, "BlackBridge", 0.8f, 0.4f);
            stone = WorldMaterials.Plain(mats.Metal, new Color(0.20f, 0.12f, 0.08f), 0.2f, "GranaryStone");
            flame = new Material(mats.WarmLamp) { name = "Campfire" };
            flame.SetColor("_EmissiveColor", new Color(1.0f, 0.45f, 0.12f) * 30f);
            shadow = WorldMaterials.Plain(mats.Metal, new Color(0.02f, 0.015f, 0.012f), 0.1f, "TunnelDark");

            surfTint = new Color(0.85f, 0.80f, 1.0f);
        }

        protected override Material[] Grounds => new[] { water, ledge, wall };
        protected override float NearCell => 4f;   // wet ground

        /// <summary>
        /// Water low down; above it, level ground is ledge and everything
        /// steeper is cliff - so the gorge closes without any special case.
        /// </summary>
        protected override int Ground(Vector3 normal, float y, float a)
        {
            if (a < Shallows) return 0;
            return normal.y > 0.8f ? 1 : 2;
        }

        protected override Vector2 GroundUV(int ground, Vector3 p, int i)
            => ground == 2 ? WallUV(p, i) : base.GroundUV(ground, p, i);

        /// <summary>
        /// The section shape.
        ///
        /// Below Shallows the water is flat.  From there a low bank rises
        /// gently up to Beach.  Beyond it the wall climbs towards a height of
        /// 110 to 220 metres, over a distance of 35 plus up to 25 noise metres,
        /// and is carved into steps of 17 metres where the ledges will sit.
        /// </summary>
        protected override float Shape(int i, int side, float a, float x, float z)
        {
            if (a < Shallows) return -0.3f;

            // the low bank - kept below the eye line
            float below = Mathf.SmoothStep(-0.3f, 2.5f, (a - Shallows) / 9f);
            if (a < Beach)
                return below + (Mathf.PerlinNoise(x * 0.2f, z * 0.2f) - 0.5f) * 0.6f;

            // the ramp, then the ledges carved over the whole face of it
            float till = (110f + 110f * Mathf.PerlinNoise(x * 0.002f + 4f, z * 0.002f + 11f))
                       * (1f - Mathf.Exp(-(a - Beach) / (35f + 25f * Mathf.PerlinNoise(x * 0.004f, z * 0.004f))));
            float step = Mathf.Floor(till / 17f);
            float fraction = till / 17f - step;
            float carved = 17f * (step + Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.55f, 1f, fraction)));

            return below + carved + (Mathf.PerlinNoise(x * 0.05f + 3f, z * 0.05f + 9f) - 0.5f)
                 * Mathf.Min((a - Beach) * 0.25f, 5f);
        }

        public void Build()
        {
            BuildTerrain();
            BuildRapids();
            BuildBoulders();
            BuildLanterns();
            BuildPutIn();
            BuildTakeOut();

            for (int i = 0; i < RapidNames.Length; i++)
                AddTrailSign(RapidNames[i].d - 90f, i % 2 == 0 ? 1 : -1, RapidNames[i].name, 1.2f, 3.2f);
            AddTrailSign(150f, -1, "MILE 0  ·  LEES FERRY", 1.0f, 3.2f);
            AddTrailSign(track.Length - 300f, 1, "TAKE OUT", 1.2f, 3.2f);

            BuildFalls(5800f, -1, "DEER CREEK FALLS");
            BuildPlants();
            BuildBighorn();
            BuildVultures();
            BuildGranary(320f);
            BuildCamp(3600f, 1);
            BuildFloodSurge(5300f, -1);
            BuildBlackBridge(track.Length - 220f);

            Finish(MaxLights);
            BuildLightning();
        }

        // -- Lightning ------------------------------------------------------

        /// <summary>
        /// The storm over the gorge: strike points on both walls every thirty
        /// metres, and spots on the water where the flash splashes.
        /// </summary>
        void BuildLightning()
        {
            var rng = new System.Random(4127);   // fixed: the same night each time
            float R(float a, float k) => a + (float)rng.NextDouble() * (k - a);

            var strikes = new List<Vector3>();   // on the faces, either side
            var pools = new List<Vector3>();     // on the water
            for (float a = 0f; a < track.Length; a += 30f)
            {
                TrackFrame f = track.FrameAt(a);
                // hugging both walls
                strikes.Add(Beside(f, -1, R(18f, 60f)));
                strikes.Add(Beside(f, 1, R(18f, 60f)));
                pools.Add(CourseAt(f, f.HalfWidth * R(-0.9f, 0.9f)));
            }

            Material lit = new Material(mats.LaneLight) { name = "Lightning" };
            lit.SetColor("_EmissiveColor", new Color(0.85f, 0.75f, 1.0f) * 450f);
            Material splash = new Material(mats.Spray) { name = "LightningSplash" };
            splash.SetColor("_Tint", new Color(0.85f, 0.80f, 1.0f));
            splash.SetFloat("_Intensity", 4f);

            GameObject s = new GameObject("Lightning");
            s.transform.SetParent(root, false);
            var lightning = s.AddComponent<CanyonLightning>();
            lightning.Setup(track, strikes.ToArray(), pools.ToArray(),
                lit, splash);
        }

        // -- Rapids ---------------------------------------------------------

        void BuildRapids()
        {
            for (float d = 0f; d < track.Length; d += Range(18f, 28f))
            {
                TrackFrame f = track.FrameAt(d);
                if (f.Zone != TrackZone.Rapids) continue;
                // breaking waves out in front, plus the odd shoal rock
                CreateBreaker(CourseAt(f, f.HalfWidth * Range(-0.8f, 0.8f)) + f.Up * 0.2f,
                              Range(0.9f, 1.4f), Range(5f, 9f), TracksideBuilder.Flat(f.Right), mats.Spray, true, 1f);
                if (Chance(0.5))
                    CreateBreaker(Beside(f, Chance(0.5) ? 1 : -1, Range(1f, 5f)) + Vector3.up * 0.2f,
                                  1.2f, 8f, TracksideBuilder.Flat(f.Forward), mats.Spray, false, 1f);
            }
        }

        void BuildBoulders()
        {
            for (float d = track.FirstDistance; d < track.LastDistance; d += Range(6f, 14f))
            {
                TrackFrame f = track.FrameAt(d);
                int side = Chance(0.5) ? 1 : -1;
                float offset = Range(1.5f, 22f);
                Vector3 p = Beside(f, side, offset);
                float scale = Range(1.2f, f.Zone == TrackZone.Rapids ? 5f : 3.5f);
                // A boulder in the shallows is set into the riverbed - otherwise
                // its whole top stands above the water, and a rock six metres
                // across can put two metres of itself above your eye.
                if (offset < Shallows) p.y = f.Position.y - 0.8f;
                AddBoulder(sandstone, p, scale);
            }
        }

        // -- Lanterns -------------------------------------------------------

        void BuildLanterns()
        {
            int side = 1;
            for (float d = track.FirstDistance + 30f; d < track.LastDistance - 10f; d += LampSpacing)
            {
                side = -side;
                TrackFrame f = track.FrameAt(d);
                AddLampPost(f, side, mats.RailCyan, WorldMaterials.PurplePalette[2], 7f, 8000f, true);
            }
        }
        // -- Walls ----------------------------------------------------------

        Vector3 SlopeAt(Vector3 p)
        {
            float x = GroundAt(p + Vector3.left * 1.5f), X = GroundAt(p + Vector3.right * 1.5f);
            float z = GroundAt(p + Vector3.back * 1.5f), Z = GroundAt(p + Vector3.forward * 1.5f);
            return new Vector3(x - X, 3f, z - Z).normalized;
        }

        /// <summary>
        /// A spot on a wall, to stand a plant on: between 18 and 18 + reach
        /// metres from the waterline, and on ground that is actually level.
        ///
        /// The distance grows with the square of a uniform draw, which piles
        /// the spots up towards the water and leaves far fewer high on the wall.
        /// </summary>
        Vector3? Ledge(TrackFrame f, int side, float reach, float room)
        {
            float along = Range(0f, 1f);
            Vector3 p = Beside(f, side, 18f + along * along * reach);
            if (SlopeAt(p).y < 0.8f || !Free(p, room)) return null;
            return p;
        }

        void BuildPlants()
        {
            // Tamarisk lines the upper fringe of the beach - the salt cedar
            // the Park Service fought.  Along the walls.
            for (float d = track.FirstDistance - 100f; d < track.LastDistance + 100f; d += Range(4f, 8f))
            {
                TrackFrame f = track.FrameAt(d);
                foreach (int side in new[] { -1, 1 })
                {
                    if (Chance(0.35))
                    {
                        Vector3 p = Beside(f, side, Range(8.5f, 17f));
                        if (Free(p, 2f)) AddTamarisk(p, Range(2.2f, 4f));
                    }
                    Vector3? ledge = Ledge(f, side, 110f, 1.2f);
                    if (ledge == null) continue;
                    double kind = rng.NextDouble();
                    if (kind < 0.3) AddJuniper(ledge.Value, Range(1.8f, 4.2f));
                    else if (kind < 0.6) AddYucca(ledge.Value, Range(0.6f, 1.1f), Chance(0.3));
                    else AddScrub(ledge.Value, Range(0.5f, 1.1f));
                }
            }
        }

        void AddJuniper(Vector3 foot, float height)
        {
            // a leaning stem, then foliage in clumps that overhang it
            Vector3 lean = new Vector3(Range(-1f, 1f), 0f, Range(-1f, 1f)).normalized * (height * Range(0.1f, 0.35f));
            Vector3 apex = foot + Vector3.up * (height * 0.45f) + lean;
            batches.For(mats.Metal).AddBeam(foot - Vector3.up * 0.3f, apex, height * 0.07f, Vector3.forward);

            MeshBuilder b = batches.For(juniper);
            int clumps = rng.Next(3, 6);
            for (int i = 0; i < clumps; i++)
            {
                Vector3 c = apex + new Vector3(Range(-0.45f, 0.45f), Range(-0.1f, 0.5f), Range(-0.45f, 0.45f)) * height;
                float s = height * Range(0.35f, 0.6f);
                b.AddBox(c, Quaternion.Euler(Range(-20f, 20f), Range(0f, 90f), Range(-20f, 20f)),
                    new Vector3(s, s * Range(0.5f, 0.75f), s * Range(0.8f, 1.1f)), 2f);
            }
        }

        /// <summary>
        /// A yucca - palm yucca, yucca elata, spanish bayonet and the rest
        /// being one idea: a stiff central rosette of long bayonet leaves,
        /// and (in flower season) a stalk with a blooming head.
        /// </summary>
        void AddYucca(Vector3 foot, float size, bool flowering)
        {
            MeshBuilder b = batches.For(yucca);
            int blades = rng.Next(10, 15);
            float facing = Range(0f, 360f);
            for (int i = 0; i < blades; i++)
            {
                float a = (facing + i * 360f / blades + Range(-10f, 10f)) * Mathf.Deg2Rad;
                float lift = Range(35f, 80f) * Mathf.Deg2Rad;   // nearly upright
                var dir = new Vector3(Mathf.Cos(a) * Mathf.Cos(lift),
                                      Mathf.Sin(lift), Mathf.Sin(a) * Mathf.Cos(lift));
                var across = Vector3.Cross(Vector3.up, dir).normalized * (0.05f * size);
                Vector3 tip = foot + dir * (size * Range(0.8f, 1.2f));
                TracksideBuilder.AddDoubleQuad(b, foot - across, tip, tip, foot + across);
            }
            if (!flowering) return;

            // the stalk: straighter and paler than the leaves
            Vector3 head = foot + Vector3.up * (size * Range(2.2f, 3f)) + new Vector3(Range(-0.2f, 0.2f), 0, Range(-0.2f, 0.2f));
            batches.For(scrub).AddBeam(foot, head, 0.06f, Vector3.forward);
            MeshBuilder bl = batches.For(bloom);
            for (int i = 0; i < 6; i++)
            {
                Vector3 p = Vector3.Lerp(foot, head, Range(0.65f, 1f))
                            + new Vector3(Range(-0.15f, 0.15f), 0, Range(-0.15f, 0.15f));
                bl.AddBox(p, Quaternion.Euler(0, Range(0f, 90f), 0),
                    Vector3.one * Range(0.10f, 0.18f), 1f);
            }
        }

        void AddScrub(Vector3 foot, float size)
        {
            MeshBuilder b = batches.For(scrub);
            for (int i = 0; i < 3; i++)
            {
                Vector3 c = foot + new Vector3(Range(-0.4f, 0.4f) * size, size * 0.25f, Range(-0.4f, 0.4f) * size);
                b.AddBox(c, Quaternion.Euler(Range(-15f, 15f), Range(0f, 90f), Range(-15f, 15f)),
                    new Vector3(size, size * 0.55f, size * Range(0.7f, 1f)), 1f);
            }
        }

        void AddTamarisk(Vector3 foot, float height)
        {
            // salt cedar: several slim trunks and a thin, light canopy
            MeshBuilder trunks = batches.For(mats.Metal);
            MeshBuilder canopy = batches.For(tamarisk);
            int n = rng.Next(5, 9);
            for (int i = 0; i < n; i++)
            {
                Vector3 top = foot + new Vector3(Range(-0.5f, 0.5f) * height, height * Range(0.7f, 1f), Range(-0.5f, 0.5f) * height);
                trunks.AddBeam(foot, top, 0.05f, Vector3.forward);
                for (int k = 0; k < 2; k++)
                {
                    Vector3 c = Vector3.Lerp(foot, top, Range(0.55f, 1f));
                    float s = height * Range(0.18f, 0.3f);
                    canopy.AddBox(c, Quaternion.Euler(Range(-20f, 20f), Range(0f, 90f), Range(-20f, 20f)),
                        new Vector3(s, s * 1.4f, s), 1f);
                }
            }
        }

        // -- Bighorn --------------------------------------------------------

        void BuildBighorn()
        {
            int group = 0;
            for (float d = track.FirstDistance + 250f; d < track.LastDistance - 100f && group < 14;
                 d += Range(380f, 620f))
            {
                TrackFrame f = track.FrameAt(d);
                int side = Chance(0.5) ? 1 : -1;
                Vector3? rock = null;
                for (int i = 0; i < 12 && rock == null; i++) rock = Ledge(f, side, 35f, 6f);
                if (rock == null) continue;
                group++;
                Vector3 toward = -TracksideBuilder.Flat(f.Right) * side;
                Vector3 at = rock.Value;

                // a light on the ram, from the river side
                RequestLight(at + toward * 6f + Vector3.up * 4f, WorldMaterials.PurplePalette[3],
                    2500f, Beach, true, volumetric: true);
                AddBighorn(at, Quaternion.Euler(0, Range(-50f, 50f), 0) * toward, 1f, ram: true);
                Take(at, 4f);

                int ewes = rng.Next(1, 4);
                for (int e = 0; e < ewes; e++)
                {
                    Vector3 p = at + new Vector3(Range(-5f, 5f), 0f, Range(-5f, 5f));
                    p.y = GroundAt(p);
                    if (SlopeAt(p).y < 0.75f) continue;
                    AddBighorn(p, Quaternion.Euler(0, Range(-120f, 120f), 0) * toward, Range(0.8f, 0.9f), ram: false);
                }
            }
        }

        void AddBighorn(Vector3 foot, Vector3 facing, float scale, bool ram)
        {
            Quaternion rot = Quaternion.LookRotation(TracksideBuilder.Flat(facing), Vector3.up);
            Vector3 At(float x, float y, float z) => foot + rot * (new Vector3(x, y, z) * scale);

            MeshBuilder m = batches.For(hide);
            // body
            m.AddBox(At(0f, 0.85f, 0f), rot, new Vector3(0.5f, 0.5f, 1.15f) * scale, 1f);
            // legs
            foreach (float lx in new[] { -0.16f, 0.16f })
                foreach (float lz in new[] { -0.42f, 0.42f })
                    m.AddBeam(At(lx, 0.7f, lz), At(lx, 0f, lz), 0.1f * scale, rot * Vector3.forward);
            // neck and head
            m.AddBeam(At(0f, 0.95f, 0.45f), At(0f, 1.35f, 0.72f), 0.22f * scale, rot * Vector3.up);
            m.AddBox(At(0f, 1.4f, 0.85f), rot * Quaternion.Euler(25f, 0f, 0f),
                new Vector3(0.2f, 0.22f, 0.38f) * scale, 1f);

            // the pale rump patch
            batches.For(rump).AddBox(At(0f, 0.85f, -0.56f), rot,
                new Vector3(0.44f, 0.4f, 0.06f) * scale, 1f);

            MeshBuilder h = batches.For(horn);
            foreach (float s in new[] { -1f, 1f })
            {
                if (!ram)
                {
                    h.AddBeam(At(s * 0.07f, 1.50f, 0.85f), At(s * 0.09f, 1.65f, 0.70f), 0.05f * scale, rot * Vector3.up);
                    continue;
                }
                // a ram's horns sweep back ON THEMSELVES: out from the head,
                // curving up and over until the tips end up pointing back at
                // it.  Stepped so the spiral reads as a spiral.
                const int segments = 8;
                Vector3 prev = At(s * 0.08f, 1.50f, 0.88f);
                for (int i = 1; i <= segments; i++)
                {
                    float t = i / (float)segments;
                    float angle = t * 1.7f * Mathf.PI;
                    float r = 0.2f * (1f - 0.35f * t);     // tapering radius
                    Vector3 next = At(s * (0.10f + 0.12f * t),
                                      1.38f + r * Mathf.Cos(angle),
                                      0.78f - r * Mathf.Sin(angle));
                    h.AddBeam(prev, next, Mathf.Lerp(0.11f, 0.04f, t) * scale, rot * Vector3.right);
                    prev = next;
                }
            }
        }

        // -- Falls ----------------------------------------------------------

        /// <summary>
        /// A side creek pouring off the wall: the lip is found where the wall
        /// stands about 38 metres above the water, and the veil follows the
        /// face down to a pool beside the course.
        /// </summary>
        void BuildFalls(float distance, int side, string name)
        {
            TrackFrame f = track.FrameAt(distance);

            // walk out from the water until the wall is high enough
            float reach = Beach;
            Vector3 lip = Beside(f, side, reach);
            while (reach < 166f && lip.y - f.Position.y < 38f)
            {
                reach += 2f;
                lip = Beside(f, side, reach);
            }

            Vector3 along = TracksideBuilder.Flat(f.Forward);
            Vector3 outward = TracksideBuilder.Flat(f.Right) * side;

            // the path of the water, down the face, with spray where it breaks
            var path = new List<Vector3> { lip + Vector3.up * 0.6f - outward * 2f };
            float lastBreak = lip.y;
            for (float d = reach - 0.75f; d > 5f; d -= 0.75f)
            {
                Vector3 p = Beside(f, side, d) + Vector3.up * 0.6f - outward * 2f;
                path.Add(p);
                if (lastBreak - p.y > 7f)
                {
                    CreateBreaker(p, 0.9f, 4f, along, mats.Spray, false, 1f);
                    lastBreak = p.y;
                }
            }
            AddFallsVeil(path, along, Vector3.zero, 2f, 0.55f, 1.6f);
            AddFallsVeil(path, along, -outward * 0.4f, 3f, 0.8f, 1.1f);

            // the plunge pool
            Vector3 foot = Beside(f, side, 6f);
            Take(foot, 10f);
            CreateBreaker(foot + Vector3.up * 0.2f, 1.4f, 9f, along, mats.Spray, false, 1f);
            CreateBreaker(foot + along * 3f + Vector3.up * 0.2f, 1.1f, 6f, along, mats.Spray, false, 1f);
            AddSound(foot + Vector3.up * 3f, ProceduralAudio.FallsLoop(), 1f, near: 20f, far: 160f);

            RequestLight(foot + Vector3.up * 4f - outward * 3f, WorldMaterials.PurplePalette[3], 9000f, 40f, true, volumetric: true);
            RequestLight(Vector3.Lerp(foot, lip, 0.6f) - outward * 6f, WorldMaterials.PurplePalette[2], 9000f, 45f, true, volumetric: true);
            AddTrailSign(distance - 70f, side, name, 1.1f, 3.2f);
            Debug.Log(string.Format("[ZalveZo] Canyon falls: lip {0:F0}, foot {1:F0}, {2:0} m high.",
                lip, foot, lip.y - f.Position.y));
        }

        /// <summary>
        /// One sheet of falling water along the path: three vertices across,
        /// solid at the middle and clear at the edges, widening as it falls,
        /// with the strand texture scrolling down it.
        /// </summary>
        void AddFallsVeil(List<Vector3> path, Vector3 along, Vector3 shift, float tilesAcross, float speed, float intensity)
        {
            if (fallsStrands == null) fallsStrands = DrawStrands();

            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var colors = new List<Color>();
            var tris = new List<int>();
            float run = 0f;
            for (int i = 0; i < path.Count; i++)
            {
                if (i > 0) run += (path[i] - path[i - 1]).magnitude;
                float t = (float)i / (path.Count - 1);
                float half = Mathf.Lerp(1.4f, 3.4f, t);
                Vector3 c = path[i] + shift;
                verts.Add(c - along * half);
                verts.Add(c);
                verts.Add(c + along * half);

                float v = -run / 6f;
                uvs.Add(new Vector2(0f, v));
                uvs.Add(new Vector2(tilesAcross * 0.5f, v));
                uvs.Add(new Vector2(tilesAcross, v));

                var clear = new Color(1f, 1f, 1f, 0f);
                colors.Add(clear);
                colors.Add(Color.white);
                colors.Add(clear);

                if (i == 0) continue;
                int start = verts.Count - 6;
                for (int k = 0; k < 2; k++)
                {
                    int a = start + k, b = start + k + 1;
                    int a2 = a + 3, b2 = b + 3;
                    tris.Add(a); tris.Add(a2); tris.Add(b2);
                    tris.Add(a); tris.Add(b2); tris.Add(b);
                }
            }

            var mesh = new Mesh { name = "FallsVeil" };
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetColors(colors);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();

            var mat = new Material(mats.Spray) { name = "FallsVeil" };
            mat.SetTexture("_MainTex", fallsStrands);
            mat.SetColor("_Tint", new Color(0.85f, 0.82f, 1f, 1f));
            mat.SetFloat("_Intensity", intensity);

            var go = new GameObject("FallsVeil");
            go.transform.SetParent(root, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            var scroll = go.AddComponent<TextureScroll>();
            scroll.Material = mat;
            scroll.Speed = speed;
        }

        /// <summary>
        /// Vertical strands of water: each column a random strength, softened
        /// by its neighbours, pulsing along its length.
        /// </summary>
        static Texture2D DrawStrands()
        {
            const int W = 64, H = 256;
            var pixels = new Color[W * H];
            var rng = new System.Random(77);
            var weight = new float[W];
            var phase = new float[W];
            for (int x = 0; x < W; x++)
            {
                weight[x] = (float)rng.NextDouble();
                phase[x] = (float)rng.NextDouble() * Mathf.PI * 2f;
            }
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    float w = Mathf.Max(weight[x], 0.5f * weight[(x + 1) % W], 0.5f * weight[(x + W - 1) % W]);
                    float pulse = 0.55f + 0.45f * Mathf.Sin(y / (float)H * Mathf.PI * 2f * (2 + x % 3) + phase[x]);
                    pixels[y * W + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(w * w * pulse * 1.4f + 0.12f));
                }

            var tex = new Texture2D(W, H, TextureFormat.RGBA32, true, false)
            {
                name = "FallsStrands",
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Bilinear,
            };
            tex.SetPixels(pixels);
            tex.Apply(true, true);
            return tex;
        }

        // -- Vultures -------------------------------------------------------

        void BuildVultures()
        {
            // a glider-winged bird
            var flier = new MeshBuilder();
            flier.AddBox(Vector3.zero, Quaternion.identity, new Vector3(0.32f, 0.26f, 0.95f), 1f);
            flier.AddBox(new Vector3(0, 0.04f, 0.58f), Quaternion.identity, new Vector3(0.12f, 0.12f, 0.24f), 1f);
            TracksideBuilder.AddDoubleQuad(flier,
                new Vector3(-0.12f, 0f, -0.40f), new Vector3(-0.28f, 0f, -0.85f),
                new Vector3(0.28f, 0f, -0.85f), new Vector3(0.12f, 0f, -0.40f));   // thin tail
            // wings, with the end feathers fanned
            foreach (float s in new[] { -1f, 1f })
            {
                Vector3 root = new Vector3(s * 0.15f, 0.05f, 0.25f);
                Vector3 rootD = new Vector3(s * 0.15f, 0.05f, -0.30f);
                Vector3 tip = new Vector3(s * 1.25f, 0.30f, 0.20f);
                Vector3 tipD = new Vector3(s * 1.25f, 0.30f, -0.22f);
                TracksideBuilder.AddDoubleQuad(flier, rootD, tipD, tip, root);
                for (int i = 0; i < 4; i++)
                {
                    float t = Mathf.Lerp(0.16f, -0.18f, i / 3f);
                    Vector3 a = new Vector3(s * 1.25f, 0.30f, t);
                    Vector3 b2 = a + new Vector3(s * Range(0.25f, 0.35f), 0.06f, t * 0.6f);
                    TracksideBuilder.AddDoubleQuad(flier, a - Vector3.forward * 0.04f, b2 - Vector3.forward * 0.02f,
                        b2 + Vector3.forward * 0.02f, a + Vector3.forward * 0.04f);
                }
            }
            Mesh mesh = flier.ToMesh("Vulture");

            // three kettles of them, circling high over the river
            foreach (float distance in new[] { 900f, 3300f, 6000f })
            {
                TrackFrame f = track.FrameAt(distance);
                Vector3 center = f.Position + TracksideBuilder.Flat(f.Right) * Range(-6f, 6f)
                                 + Vector3.up * Range(20f, 26f);
                int birds = rng.Next(3, 5);
                float dir = Chance(0.5) ? 1f : -1f;
                for (int b = 0; b < birds; b++)
                {
                    var go = new GameObject("Vulture");
                    go.transform.SetParent(root, false);
                    go.AddComponent<MeshFilter>().sharedMesh = mesh;
                    var mr = go.AddComponent<MeshRenderer>();
                    mr.sharedMaterial = feathers;
                    mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    go.transform.localScale = Vector3.one * Range(1.3f, 1.6f);
                    var soarer = go.AddComponent<Soarer>();
                    soarer.Center = center + Vector3.up * Range(-3f, 4f);
                    soarer.Radius = Range(14f, 30f);
                    soarer.Speed = dir * Range(0.28f, 0.40f);
                    soarer.Angle = Range(0f, 6.2831855f);
                    soarer.Rise = Range(2f, 5f);
                }
            }
        }

        // -- River life -----------------------------------------------------

        void BuildPutIn()
        {
            // Lees Ferry: a few rafts by the water, and some tents.
            for (int i = 0; i < 7; i++)
            {
                TrackFrame f = track.FrameAt(Range(-120f, 60f));
                int side = i % 2 == 0 ? 1 : -1;
                Vector3 p = Beside(f, side, Range(9f, 20f));
                Quaternion rot = Quaternion.LookRotation(TracksideBuilder.Flat(f.Forward), Vector3.up)
                                 * Quaternion.Euler(0f, Range(-20f, 20f), 0f);
                if (i < 4)
                {
                    AddRaft(p, rot);
                }
                else
                {
                    Vector3 spot = p + TracksideBuilder.Flat(f.Right) * (side * 6f);
                    spot.y = GroundAt(spot);
                    TracksideBuilder.AddCone(batches.For(canvas), spot - Vector3.up * 0.2f,
                        2.6f, 2.2f, Range(0f, 90f), 6);
                    RequestLight(spot + Vector3.up * 1.4f, WorldMaterials.PurplePalette[3], 1200f, 8f, false, volumetric: true);
                }
            }
            AddTrailSign(-40f, 1, "LEES FERRY", 1.3f, 4f);
        }

        void AddRaft(Vector3 p, Quaternion rot)
        {
            // an inflatable: tubes and a flat deck
            batches.For(mats.CraftPaint).AddBox(p + Vector3.up * 0.4f, rot, new Vector3(2.6f, 0.8f, 5.5f), 2f);
            batches.For(mats.Metal).AddBox(p + Vector3.up * 0.95f, rot, new Vector3(2.2f, 0.12f, 0.12f), 1f);
        }

        void BuildCamp(float distance, int side)
        {
            TrackFrame f = track.FrameAt(distance);
            Vector3 outward = TracksideBuilder.Flat(f.Right) * side;

            // three rafts pulled up and three tents, with the fire between them
            for (int i = 0; i < 3; i++)
            {
                Vector3 p = Beside(track.FrameAt(distance - 22f + i * 6f), side, 8f);
                AddRaft(p, Quaternion.LookRotation(outward, Vector3.up) * Quaternion.Euler(0, Range(-12f, 12f), 0));
                Take(p, 3f);
            }
            for (int i = 0; i < 3; i++)
            {
                Vector3 spot = Beside(track.FrameAt(distance + 8f + i * 7f), side, 14f);
                TracksideBuilder.AddCone(batches.For(canvas), spot - Vector3.up * 0.2f,
                    2.4f, 2.0f, Range(0f, 90f), 6);
                Take(spot, 3f);
            }

            // the fire: stones, logs, and a warm point that flickers
            Vector3 firePos = Beside(f, side, 11f);
            Take(firePos, 4f);
            var stones = batches.For(sandstone);
            for (int i = 0; i < 9; i++)
            {
                float a = i / 9f * Mathf.PI * 2f;
                stones.AddBox(firePos + new Vector3(Mathf.Cos(a), 0.1f, Mathf.Sin(a)) * 0.75f,
                    Quaternion.Euler(0f, a * Mathf.Rad2Deg, 0f), new Vector3(0.3f, 0.25f, 0.25f), 1f);
            }
            var logs = batches.For(mats.Metal);
            for (int i = 0; i < 3; i++)
            {
                float a = i * 60f * Mathf.Deg2Rad;
                Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 0.55f;
                logs.AddBeam(firePos - dir + Vector3.up * 0.1f, firePos + dir + Vector3.up * 0.1f, 0.12f, Vector3.up);
            }
            // flames: four emissive cones
            var flames = unlitBatches.For(flame);
            for (int i = 0; i < 4; i++)
                TracksideBuilder.AddCone(flames, firePos + new Vector3(Range(-0.2f, 0.2f), 0.15f, Range(-0.2f, 0.2f)),
                    Range(0.5f, 0.9f), Range(0.15f, 0.25f), Range(0f, 60f), 6);

            // camp chairs round the fire, facing it
            var chairs = batches.For(canvas);
            for (int i = 0; i < 4; i++)
            {
                float a = (i * 90f + Range(-20f, 20f)) * Mathf.Deg2Rad;
                Vector3 seat = firePos + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 2.2f;
                Quaternion facing = Quaternion.LookRotation(new Vector3(-Mathf.Cos(a), 0f, -Mathf.Sin(a)), Vector3.up);
                chairs.AddBox(seat + Vector3.up * 0.45f, facing, new Vector3(0.55f, 0.08f, 0.5f), 1f);
                chairs.AddBox(seat + Vector3.up * 0.75f + facing * Vector3.back * 0.25f, facing,
                    new Vector3(0.55f, 0.55f, 0.06f), 1f);
            }

            // a warm point light over the fire, flickering
            var light = CityBuilder.CreatePointLight(root, firePos + Vector3.up * 1.2f,
                new Color(1f, 0.55f, 0.25f), 7000f, 20f, true);
            light.gameObject.AddComponent<Firelight>();

            // and its sound
            AddSound(firePos + Vector3.up * 0.5f, ProceduralAudio.FireLoop(), 0.8f, near: 3f, far: 45f);
        }

        // -- Granary --------------------------------------------------------

        void BuildGranary(float distance)
        {
            // high on the cliff, on a shelf that is level for some metres
            // either way along the river
            for (int side = 1; side >= -1; side -= 2)
            for (float a = distance; a < distance + 200f; a += 20f)
            {
                TrackFrame f = track.FrameAt(a);
                for (float d = 31f; d < 176f; d += 3f)
                {
                    Vector3 p = Beside(f, side, d);
                    if (p.y - f.Position.y < 35f) continue;   // must be on the cliff
                    if (SlopeAt(p).y < 0.85f) continue;       // a real, level shelf
                    Vector3 forward = TracksideBuilder.Flat(f.Forward);
                    if (Mathf.Abs(GroundAt(p + forward * 5f) - p.y) > 1.2f
                        || Mathf.Abs(GroundAt(p - forward * 5f) - p.y) > 1.2f) continue;
                    Vector3 toward = -TracksideBuilder.Flat(f.Right) * side;
                    AddGranary(p, forward, toward);
                    return;
                }
            }
            Debug.LogWarning("[ZalveZo] Canyon: no ledge found for the granaries.");
        }

        void AddGranary(Vector3 c, Vector3 along, Vector3 toRiver)
        {
            Quaternion rot = Quaternion.LookRotation(toRiver, Vector3.up);
            var stone = batches.For(this.stone);   // four little rooms
            var shadow = batches.For(this.shadow);
            for (int i = 0; i < 4; i++)
            {
                Vector3 p = c + along * ((i - 1.5f) * 2.6f) - toRiver * 0.8f;
                var size = new Vector3(2.3f, Range(1.6f, 2.1f), 1.9f);
                stone.AddBox(p + Vector3.up * (size.y * 0.5f - 0.2f), rot, size, 1f);
                shadow.AddBox(p + toRiver * (size.z * 0.5f + 0.01f) + Vector3.up * (size.y * 0.45f),
                              rot, new Vector3(0.6f, 0.6f, 0.04f), 1f);
            }
            // a few stones fallen around them
            for (int i = 0; i < 6; i++)
                AddBoulder(sandstone, c + along * Range(-7f, 7f) + Vector3.up * Range(0.48f, 0.6f) - toRiver * Range(0.5f, 3f), Range(0.35f, 0.6f));

            // a warm little point in front of the rooms
            Vector3 board = c + toRiver * 1.6f + Vector3.up * 1.2f;
            unlitBatches.For(mats.WarmLamp).AddBox(board, rot, new Vector3(0.25f, 0.35f, 0.25f), 1f);
            RequestLight(board + toRiver * 0.8f, WorldMaterials.PurplePalette[3], 6000f, 22f, true,
                volumetric: true);
            Take(c, 10f);
        }

        // -- Flood surge ----------------------------------------------------

        /// <summary>
        /// A brown flood bursting in from a side creek and sweeping across
        /// the channel, with its roar.
        /// </summary>
        void BuildFloodSurge(float distance, int side)
        {
            TrackFrame near = track.FrameAt(distance);
            var go = new GameObject("FloodSurge");
            go.transform.SetParent(root, false);

            // silt and spray
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.4f, 2.4f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(5f, 11f);
            main.startSize = new ParticleSystem.MinMaxCurve(2.5f, 6f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.2831855f);
            main.startColor = new Color(0.85f, 0.62f, 0.45f, 0.55f);
            main.gravityModifier = 0.9f;
            main.maxParticles = 600;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(12f, 0.5f, 3f);
            shape.rotation = new Vector3(-90f, 0f, 0f);
            shape.randomDirectionAmount = 0.3f;
            var emission = ps.emission;
            emission.rateOverTime = 0f;
            var size = ps.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f,
                new AnimationCurve(new Keyframe(0f, 0.5f), new Keyframe(1f, 2f)));
            var color = ps.colorOverLifetime;
            color.enabled = true;
            var grad = new Gradient();
            grad.colorKeys = new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
            grad.alphaKeys = new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.1f), new GradientAlphaKey(0f, 1f) };
            color.color = grad;
            var ren = go.GetComponent<ParticleSystemRenderer>();
            ren.sharedMaterial = mats.Spray;
            ren.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ren.receiveShadows = false;
            ren.sortMode = ParticleSystemSortMode.Distance;

            // sliding across the channel, not along it
            go.transform.rotation = Quaternion.LookRotation(TracksideBuilder.Flat(near.Right), Vector3.up);
            WorldSound.Attach(go, ProceduralAudio.FloodRoar(), 1f, 25f, 180f, false, false);
            var surge = go.AddComponent<FloodSurge>();
            surge.From = Beside(near, side, 14f) + Vector3.up * 0.3f;
            surge.To = Beside(near, -side, 6f) + Vector3.up * 0.3f;
            ps.Play();
            CreateBreaker(surge.From, 1.2f, 7f,
                TracksideBuilder.Flat(near.Forward), mats.Spray, false, 1f);
            AddTrailSign(distance - 50f, side, "CRYSTAL CREEK", 1.1f, 3.2f);
            Take(surge.From, 8f);
        }

        // -- Black bridge ---------------------------------------------------

        /// <summary>
        /// A black steel bridge high over the river near the end of the run.
        ///
        /// This one is for looking at while you pass under it: black girders,
        /// piers rising from both banks, sagging cables with a lit strip, and
        /// an abutment at one end.  Nobody rides on it - the course is the
        /// water - so the deck is just there.
        /// </summary>
        void BuildBlackBridge(float distance)
        {
            TrackFrame f = track.FrameAt(distance);
            Vector3 outward = TracksideBuilder.Flat(f.Right);
            Vector3 along = TracksideBuilder.Flat(f.Forward);
            Vector3 mid = f.Position;
            float deck = mid.y + 14f;                 // high above the water
            float span = f.HalfWidth + Beach + 1f;       // both rims either side

            var steel = batches.For(blackSteel);
            var lit = unlitBatches.For(mats.RailMagenta);

            // The deck: one black platform.  Its UNDERSIDE is the thing,
            // since that is what you see.
            Quaternion deckRot = Quaternion.LookRotation(outward, Vector3.up);
            steel.AddBox(new Vector3(mid.x, deck, mid.z), deckRot,
                new Vector3(2.6f, 0.45f, span * 2f), 2f);

            // a collider for the deck
            var deckBody = new GameObject("BlackBridgeDeck");
            deckBody.transform.SetParent(root, false);
            deckBody.transform.SetPositionAndRotation(new Vector3(mid.x, deck, mid.z), deckRot);
            deckBody.AddComponent<BoxCollider>().size = new Vector3(2.6f, 0.6f, span * 2f);

            // edge rails: a lit strip below, a black rail above
            foreach (int s in new[] { -1, 1 })
            {
                Vector3 edge = new Vector3(mid.x, deck, mid.z) + along * (s * 1.3f);
                lit.AddBeam(edge - outward * span - Vector3.up * 0.25f,
                            edge + outward * span - Vector3.up * 0.25f, 0.12f, Vector3.up);
                steel.AddBeam(edge - outward * span + Vector3.up * 1.1f,
                              edge + outward * span + Vector3.up * 1.1f, 0.08f, Vector3.up);
            }

            // Piers rising from each side and cross-braced - the girder look
            foreach (int side in new[] { -1, 1 })
            {
                Vector3 foot = mid + outward * (side * span);
                float y0 = GroundAt(foot);
                foreach (int pz in new[] { -1, 1 })
                    steel.AddBeam(new Vector3(foot.x, y0 - 1f, foot.z) + along * (pz * 1.8f),
                                  new Vector3(foot.x, deck + 9f, foot.z) + along * (pz * 1.6f), 0.45f, outward);
                // cross bracing at two levels
                steel.AddBeam(new Vector3(foot.x, deck + 9f - 0.3f, foot.z) - along * 1.8f,
                              new Vector3(foot.x, deck + 9f - 0.3f, foot.z) + along * 1.8f, 0.40f, Vector3.up);
                steel.AddBeam(new Vector3(foot.x, deck + 2.6f, foot.z) - along * 1.8f,
                              new Vector3(foot.x, deck + 2.6f, foot.z) + along * 1.8f, 0.30f, Vector3.up);
                // and its own light
                RequestLight(new Vector3(foot.x, deck + 9f + 1f, foot.z) - outward * side * 2f,
                             WorldMaterials.PurplePalette[2], 6000f, 30f, true, volumetric: true);
                // stays from the pier tops down to the ground beyond the ends
                Vector3 abutTop = mid + outward * (side * (span + 14f));
                abutTop.y = GroundAt(abutTop);
                foreach (int s2 in new[] { -1, 1 })
                    steel.AddBeam(new Vector3(foot.x, deck + 9f, foot.z) + along * (s2 * 1.6f),
                                  abutTop + along * (s2 * 1.6f), 0.14f, Vector3.up);
            }

            // The pair of main cables, dropping to their lowest over the
            // MIDDLE of the river and climbing back to the pier tops.
            foreach (int side in new[] { -1, 1 })
            {
                Vector3? prev = null;
                const int segments = 28;
                for (int i = 0; i <= segments; i++)
                {
                    float t = (i / (float)segments) * 2f - 1f;   // -1..1 across
                    Vector3 pt = new Vector3(mid.x, deck, mid.z) + outward * (t * span) + along * (side * 1.6f)
                                 + Vector3.up * (1.4f + 7.6f * t * t);   // sag: lower mid-span
                    if (prev != null)
                    {
                        steel.AddBeam(prev.Value, pt, 0.12f, Vector3.up);
                        lit.AddBeam(prev.Value + Vector3.up * 0.10f, pt + Vector3.up * 0.10f, 0.05f, Vector3.up);
                    }
                    // vertical hangers from the cable down to the deck edge
                    if (i % 2 == 0 && i > 0 && i < segments)
                    {
                        Vector3 deckEdge = new Vector3(mid.x, deck, mid.z) + outward * (t * span) + along * (side * 1.3f);
                        steel.AddBeam(pt, deckEdge, 0.04f, Vector3.up);
                    }
                    prev = pt;
                }
            }

            // An abutment at the far end, facing the river
            Vector3 end = mid + outward * (span + 5f) + Vector3.up * (deck - mid.y);
            Quaternion towardRiver = Quaternion.LookRotation(-outward, Vector3.up);
            var sandstone = batches.For(stone);
            foreach (int sv in new[] { -1, 1 })
                sandstone.AddBox(end + along * (sv * 2.1f) + Vector3.up * 1.6f, towardRiver,
                    new Vector3(0.8f, 3.6f, 1.2f), 1f);
            sandstone.AddBox(end + Vector3.up * 3.7f, towardRiver, new Vector3(5f, 0.8f, 1.2f), 1f);

            // The abutment mouth: dark
            var shadow = batches.For(this.shadow);
            shadow.AddBox(end + Vector3.up * 1.6f + outward * 1.5f, towardRiver,
                new Vector3(3.4f, 3.4f, 3f), 1f);
            // a deck stub running on into the abutment
            steel.AddBox(new Vector3(mid.x, deck, mid.z) + outward * (span + 2.5f), deckRot, new Vector3(2.6f, 0.45f, 5f), 2f);

            RequestLight(new Vector3(mid.x, deck, mid.z) - Vector3.up * 2f, WorldMaterials.PurplePalette[3], 8000f, 30f, true, volumetric: true);
            AddTrailSign(distance - 120f, -1, "BLACK BRIDGE", 1.1f, 3.2f);
        }
        // -- Take-out -------------------------------------------------------

        void BuildTakeOut()
        {
            // Stone cabins at the take-out.
            var stone = WorldMaterials.Plain(mats.Metal, new Color(0.13f, 0.10f, 0.09f), 0.4f, "StoneCabin");
            for (int i = 0; i < 6; i++)
            {
                TrackFrame f = track.FrameAt(track.Length + Range(-60f, 160f));
                int side = i % 2 == 0 ? -1 : 1;
                Vector3 p = Beside(f, side, Beach + Range(4f, 18f));
                if (!Free(p, 7f)) continue;
                AddCabin(p, -TracksideBuilder.Flat(f.Right) * side, new Vector3(Range(7f, 10f), Range(3.5f, 4.5f), Range(6f, 8f)),
                         stone, mats.Metal, i == 1 ? "CANTINA" : i == 0 ? "PHANTOM RANCH" : null);
            }
        }

        // -- Data -----------------------------------------------------------

        static readonly (float d, string name)[] RapidNames =
        {
            (450f, "HANCE RAPID"), (1750f, "GRANITE RAPID"), (3850f, "HERMIT RAPID"),
            (5250f, "CRYSTAL RAPID"), (6350f, "LAVA FALLS"),
        };
    }
}
