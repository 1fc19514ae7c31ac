/*
 * Builds the New Orleans level in one Build call, which runs each section builder in a fixed order
 * and then passes the light budget to Finish. A piecewise-linear bank line splits land from river,
 * and BankZ and OnLand decide where things may stand. The taken list of reserved xz discs keeps
 * lots, the square, the float, the crossing and filler apart, so builders that run earlier keep
 * their ground. RoadClearance, measured from the nearest track frame, keeps buildings, oak crowns
 * and filler off the road. Static pieces go into the batches and unlitBatches builders keyed by
 * material, while moving parts get their own objects under root.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace ZalveZo
{
    /// <summary>
    /// The New Orleans stage. On the land side of the river: brick quarter houses
    /// with iron galleries and signs, canal blocks, mansions, French market arcades
    /// on the riverfront, and Jackson Square with its cathedral. On the water:
    /// a stern-wheel paddle steamer, buoys and towboats pushing barges. Also a
    /// parade float, a second-line band marching along the riverfront, a bridge
    /// over the river and filler blocks inland.
    /// All the same lit, emissive game geometry as the rest of the level.
    /// </summary>
    public class NewOrleansBuilder : TracksideBuilder
    {
        /// <summary>
        /// Ground planes sit slightly below zero, and lots, oaks and filler blocks put their base
        /// at this height.
        /// </summary>
        const float GroundY = -0.12f;
        const float RiverY = -2.2f;           // water surface under the quay
        /// <summary>
        /// The far shore's edge. The river runs between the bank line and this z, and the far-side
        /// ground slab and its wall start here.
        /// </summary>
        const float FarBankZ = -1100f;        // the far shore
        /// <summary>
        /// Track distance between lamp posts. BuildLamps starts 10 m in and steps by this.
        /// </summary>
        const float LampSpacing = 40f;

        // Per-frame light budget handed to Finish.
        const int MaxLights = 280;

        /// <summary>
        /// The river bank as (x, z) waypoints from west to east; the water lies
        /// south of this line.
        /// </summary>
        static readonly Vector2[] RiverBank = new[]
        {
            new Vector2(-3000f, -300f),
            new Vector2(-600f, -255f), new Vector2(0f, -240f), new Vector2(70f, -255f),
            new Vector2(170f, -205f), new Vector2(300f, -150f), new Vector2(450f, -120f),
            new Vector2(600f, -150f), new Vector2(790f, -125f), new Vector2(900f, -75f),
            new Vector2(1100f, -50f), new Vector2(1600f, -90f), new Vector2(4000f, -150f),
        };

        /// <summary>
        /// Words for quarter-house name panels. They are passed to GlyphAtlas.Pick with a count n
        /// worked out from the frontage.
        /// </summary>
        static readonly string[] QuarterWords =
        {
            "BAR", "JAZZ", "BLUES", "OYSTERS", "CAJUN", "CREOLE", "GUMBO", "PO-BOYS", "HURRICANES",
            "DAIQUIRIS", "LIVE MUSIC", "VOODOO", "PRALINES", "ZYDECO", "OPEN", "COCKTAILS", "BEIGNETS",
            "PIANO BAR", "MASKS", "TAROT", "MUSIC CLUB", "SHOTS",
        };

        /// <summary>
        /// Words for projecting blade signs on quarter houses, picked with a count clamped to 3..6
        /// from the building height.
        /// </summary>
        static readonly string[] BladeWords =
        {
            "BAR", "JAZZ", "BLUES", "CLUB", "HOTEL", "CAFE", "VOODOO", "MUSIC", "CAJUN", "CREOLE",
            "DANCE", "OPEN", "TAVERN", "GUMBO",
        };

        /// <summary>
        /// Words shared by canal-block name panels and canal blade signs.
        /// </summary>
        static readonly string[] CanalWords =
        {
            "HOTEL", "THEATRE", "CINEMA", "CASINO", "OYSTERS", "SHOES", "DRUGS", "CANAL", "PALACE", "SAVOY",
        };

        /// <summary>
        /// Words for the long market sign under the eaves, which is placed only when its computed
        /// count reaches 4.
        /// </summary>
        static readonly string[] MarketWords =
        {
            "FRENCH MARKET", "BEIGNETS", "CAFE AU LAIT", "PRALINES", "OYSTER BAR", "GUMBO", "HOT SAUCE",
        };

        /// <summary>
        /// Materials made once in the constructor and shared by every piece that uses them. river
        /// is the water material handed to BuildSea.
        /// </summary>
        readonly Material river, stucco, foliage, stone, grass, fern, ballast, trunkDark;
        /// <summary>
        /// beads holds purple, green and gold, in that order, and the float indexes it by tier and
        /// horn. In clothes, index 3 is the white of the band uniform and index 4 the black used
        /// for the cat and the float's eyes.
        /// </summary>
        readonly Material[] beads, clothes;
        /// <summary>
        /// brass colours the band's horns. eyeshine is an emissive copy of the lane-light material,
        /// used for the cat's eyes.
        /// </summary>
        readonly Material brass, eyeshine;

        /// <summary>
        /// Ground reservations as discs in xz. Take appends and Free tests a new disc against every
        /// entry. Nothing is ever removed, so whichever builder reserves first keeps that ground
        /// for the rest of Build.
        /// </summary>
        readonly List<(Vector2 xz, float radius)> taken = new List<(Vector2, float)>();

        /// <summary>
        /// Half the side of the square lawn and also the radius reserved for it. Oaks ring the
        /// square at 0.7 of this, about 40.6 m.
        /// </summary>
        const float SquareHalf = 58f;
        /// <summary>
        /// The lawn is drawn 0.05 above this centre, and the cathedral is set 64 m north of it.
        /// </summary>
        static readonly Vector3 SquareCenter = new Vector3(450f, 0f, 30f);

        const float EmbankmentTop = 3f;
        const float EmbankmentFoot = 8f;

        /// <summary>
        /// Creates this level's materials from the shared metal base, each with its own colour and
        /// settings. All of them exist before Build runs, so every builder method can batch by
        /// them.
        /// </summary>
        public NewOrleansBuilder(TrackSpline track, WorldMaterials mats, Transform parent, int seed)
            : base(track, mats, parent, seed, "NewOrleans")
        {
            river = WorldMaterials.Plain(mats.Metal, new Color(0.008f, 0.010f, 0.008f), 0.92f, "River", 0f, 1f);
            stucco = WorldMaterials.Plain(mats.Metal, new Color(0.38f, 0.36f, 0.32f), 0.45f, "Stucco", 0f, 0.30f);
            foliage = WorldMaterials.Plain(mats.Metal, new Color(0.014f, 0.030f, 0.016f), 0.35f, "Oak", 0f, 0f);
            stone = WorldMaterials.Plain(mats.Metal, new Color(0.55f, 0.55f, 0.52f), 0.40f, "Stone", 0f, 0.2f);
            grass = WorldMaterials.Plain(mats.Metal, new Color(0.020f, 0.040f, 0.022f), 0.45f, "Grass", 0f, 0f);
            fern = WorldMaterials.Plain(mats.Metal, new Color(0.040f, 0.100f, 0.030f), 0.35f, "HangingFern", 0f, 0f);
            ballast = WorldMaterials.Plain(mats.Metal, new Color(0.09f, 0.085f, 0.08f), 0.50f, "Ballast", 0f, 0.4f);
            trunkDark = WorldMaterials.Plain(mats.Metal, new Color(0.05f, 0.035f, 0.025f), 0.35f, "Sleepers", 0f, 0f);
            beads = new[]
            {
                WorldMaterials.Plain(mats.Metal, new Color(0.30f, 0.05f, 0.40f), 0.9f, "BeadsPurple", 0.5f, 1f),
                WorldMaterials.Plain(mats.Metal, new Color(0.05f, 0.40f, 0.10f), 0.9f, "BeadsGreen", 0.5f, 1f),
                WorldMaterials.Plain(mats.Metal, new Color(0.60f, 0.45f, 0.08f), 0.9f, "BeadsGold", 0.8f, 1f),
            };
            clothes = new[]
            {
                WorldMaterials.Plain(mats.Metal, new Color(0.25f, 0.06f, 0.30f), 0.5f, "ShirtPurple", 0f, 0f),
                WorldMaterials.Plain(mats.Metal, new Color(0.06f, 0.22f, 0.10f), 0.5f, "ShirtGreen", 0f, 0f),
                WorldMaterials.Plain(mats.Metal, new Color(0.40f, 0.32f, 0.08f), 0.5f, "ShirtGold", 0f, 0f),
                WorldMaterials.Plain(mats.Metal, new Color(0.35f, 0.34f, 0.32f), 0.5f, "ShirtWhite", 0f, 0f),
                WorldMaterials.Plain(mats.Metal, new Color(0.03f, 0.030f, 0.035f), 0.5f, "ShirtBlack", 0f, 0f),
            };
            brass = WorldMaterials.Plain(mats.Metal, new Color(0.75f, 0.55f, 0.20f), 0.9f, "Brass", 1f, 0f);

            // A new material is made from the lane-light base, so raising its emissive colour
            // leaves the shared lane-light material untouched for other geometry.
            var eyes = new Material(mats.LaneLight) { name = "CatEyes" };
            eyes.SetColor("_EmissiveColor", new Color(0.6f, 1f, 0.5f) * 20f);
            eyeshine = eyes;
        }

        /// <summary>
        /// Order matters here. The square, the float and the crossing reserve ground with Take
        /// before BuildTrackside's lots test Free, and BuildFiller runs last so its blocks only
        /// fill ground that is still free. Finish gets the light budget after every RequestLight
        /// call has been made. The road audit runs only in the editor, in a debug build or with the
        /// -neonCapture argument.
        /// </summary>
        public void Build()
        {
            BuildGroundAndRiver();
            BuildLamps();
            BuildJacksonSquare();
            BuildFloat(track.FrameAt(160f), -1);     // a parade float parked beside the road
            BuildRailCrossing();
            BuildTrackside();
            BuildRiverwalk();
            // The steamer sits midstream south of the bank at x 600 and is 90 m long along x.
            BuildRiverboat(new Vector3(600f, 0f, -170f), 90f);
            BuildRiverTraffic();
            BuildSecondLine();
            // The bridge crosses the river at x -700, west of the quarter.
            BuildBridge(-700f);
            BuildFiller();
            Finish(MaxLights);
            if (Application.isEditor || Debug.isDebugBuild || DevArgs.Has("-neonCapture"))
                AuditRoad();
        }

        /// <summary>
        /// Development report: vertices of the root's own meshes that stand over
        /// the road (more than 2.5 m inside its edge, between 0.5 m and 30 m high),
        /// one entry per 15 m neighbourhood.
        /// </summary>
        void AuditRoad()
        {
            // spots and names are parallel lists: each reported point and the name of the mesh it
            // came from.
            var spots = new List<Vector3>();
            var names = new List<string>();
            foreach (MeshFilter mf in root.GetComponentsInChildren<MeshFilter>())
            {
                // Only meshes that are direct children of root are checked, and neon meshes and
                // the sea are skipped.
                if (mf.transform.parent != root || mf.name.StartsWith("Neon") || mf.name == "Sea") continue;
                Vector3[] verts = mf.sharedMesh.vertices;
                // Steps three vertices at a time, so only every third vertex is sampled.
                for (int i = 0; i < verts.Length; i += 3)
                {
                    Vector3 p = mf.transform.TransformPoint(verts[i]);
                    if (p.y < 0.5f || p.y > 30f) continue;
                    // RoadClearance is negative inside the road. Anything above -2.5 is skipped,
                    // so only points more than 2.5 m in from the edge count.
                    if (RoadClearance(p) > -2.5f) continue;
                    bool near = false;
                    // 225 is 15 squared, so a point within 15 m of one already reported is not
                    // reported again.
                    foreach (Vector3 s in spots) if ((s - p).sqrMagnitude < 225f) { near = true; break; }
                    if (near) continue;
                    spots.Add(p);
                    names.Add(mf.name);
                }
            }
            // Logs the count and then name(x,z,y) for each spot, rounded to whole metres. IndexOf
            // finds each spot's matching name in the parallel list.
            Debug.Log($"[ZalveZo] NewOrleans road audit: {spots.Count} spots over the road" +
                (spots.Count == 0 ? "" : ": " + string.Join(" ", spots.ConvertAll(
                    s => $"{names[spots.IndexOf(s)]}({s.x:F0},{s.z:F0},y{s.y:F0})"))));
        }

        /// <summary>The bank's z at a given x (past the last waypoint: the last waypoint's z).</summary>
        static float BankZ(float x)
        {
            // Finds the first segment whose east end is at or beyond x and interpolates along it.
            // Unity's InverseLerp clamps to 0..1, so any x west of the first waypoint gets that
            // waypoint's z. Example: x 100 falls in the segment from (70, -255) to (170, -205), t
            // is 0.3 and z is -240.
            for (int i = 0; i < RiverBank.Length - 1; i++)
            {
                Vector2 a = RiverBank[i], b = RiverBank[i + 1];
                if (x <= b.x) return Mathf.Lerp(a.y, b.y, Mathf.InverseLerp(a.x, b.x, x));
            }
            return RiverBank[RiverBank.Length - 1].y;
        }

        /// <summary>On dry land: at least 2 m north of the bank line.</summary>
        static bool OnLand(Vector3 p) { return p.z > BankZ(p.x) + 2f; }

        /// <summary>Distance from a world point to the road's edge.</summary>
        float RoadClearance(Vector3 p)
        {
            // Takes the nearest frame found by ClosestIndex, measures only the horizontal distance
            // to that frame's centre, and subtracts the half width. Example: a point 5 m from the
            // centre line where HalfWidth is 7 gives -2, which means 2 m inside the road.
            TrackFrame f = track[track.ClosestIndex(p, -1, 50)];
            return new Vector2(p.x - f.Position.x, p.z - f.Position.z).magnitude - f.HalfWidth;
        }

        /// <summary>
        /// True when a disc of radius r at c overlaps no reserved disc. It compares the squared
        /// centre distance with the squared sum of radii, so discs that only touch still count as
        /// free. Height is ignored.
        /// </summary>
        bool Free(Vector3 c, float r)
        {
            Vector2 xz = new Vector2(c.x, c.z);
            foreach (var t in taken)
                if ((t.xz - xz).sqrMagnitude < (r + t.radius) * (r + t.radius)) return false;
            return true;
        }

        /// <summary>
        /// Reserves a disc without any check of its own. Callers test Free first.
        /// </summary>
        void Take(Vector3 c, float r) { taken.Add((new Vector2(c.x, c.z), r)); }

        /// <summary>
        /// An index into mats.Neon. Callers use it both to pick a neon material and as the last
        /// argument to the sign helpers.
        /// </summary>
        int RandomNeon() { return rng.Next(mats.Neon.Length); }

        /// <summary>One solid band of unlit colour on a face.</summary>
        void Strip(Material neon, Vector3 center, Vector3 normal, Vector3 up, float width, float height)
        {
            // Uses the atlas's solid glyph, so the whole quad is one flat colour.
            unlitBatches.For(neon).AddFacingQuad(center, normal, up, width, height, GlyphAtlas.Solid);
        }

        /// <summary>
        /// One live oak: trunk plus a handful of dark foliage blocks. When callers
        /// pass 'away' (the side the tree should lean to), each block steps outward
        /// until it clears the road, then shrinks to fit or is dropped.
        /// </summary>
        void AddOak(Vector3 foot, float height, Vector3 away = default)
        {
            // The trunk rises to 45% of the height with a size of 6% of it. Example: a 15 m oak
            // gets a 6.75 m trunk with size 0.9.
            batches.For(mats.Metal).AddBeam(foot, foot + Vector3.up * (height * 0.45f),
                height * 0.06f, Vector3.forward);
            MeshBuilder fg = batches.For(foliage);
            // Three to five foliage blocks per tree.
            int n = rng.Next(3, 6);
            for (int i = 0; i < n; i++)
            {
                // Each block centre lies within 35% of the height sideways and between 50% and 80%
                // of it up from the foot.
                Vector3 at = foot + new Vector3(Range(-0.35f, 0.35f), Range(0.5f, 0.8f), Range(-0.35f, 0.35f)) * height;
                float size = Range(0.5f, 0.8f) * height;
                if (away != default)
                {
                    // Steps the block along 'away', at most six times, until the road edge is at
                    // least 0.8 of its size minus 1.5 m from its centre.
                    for (int k = 0; k < 6 && RoadClearance(at) < size * 0.8f - 1.5f; k++) at += away;
                    // Then shrinks the block to the largest size that meets the same rule at its
                    // final spot. Example: a clearance of 3 allows at most (3 + 1.5) / 0.8 =
                    // 5.625. Blocks that end up below 2 are dropped.
                    size = Mathf.Min(size, (RoadClearance(at) + 1.5f) / 0.8f);
                    if (size < 2f) continue;
                }
                // Each block gets a slight tilt and a random yaw, and its depth is 70% to 110% of
                // its width.
                fg.AddBox(at, Quaternion.Euler(Range(-6f, 6f), Range(0f, 90f), Range(-6f, 6f)),
                    new Vector3(size, Range(0.2f, 0.32f) * height, size * Range(0.7f, 1.1f)), 4f, true, default);
            }
        }

        void BuildGroundAndRiver()
        {
            // earth covers dry land, cobble is the quay wall and coping is the neon lip along the
            // bank.
            MeshBuilder earth = batches.For(mats.Ground);
            MeshBuilder cobble = batches.For(mats.Concrete);
            MeshBuilder coping = unlitBatches.For(mats.RailMagenta);   // neon ribbon along the quay
            const float step = 25f;
            // Walks the bank in 25 m columns from x -3000 to 4000. Each column's ground quad runs
            // from the bank (z0 at x, z1 at x2) north to z 2600, so the land edge follows the bank
            // line. UVs are world xz divided by 8.
            for (float x = -3000f; x < 4000f; x += step)
            {
                float x2 = x + step, z0 = BankZ(x), z1 = BankZ(x2);
                earth.AddQuad(new Vector3(x, GroundY, z0), new Vector3(x, GroundY, 2600f),
                    new Vector3(x2, GroundY, 2600f), new Vector3(x2, GroundY, z1),
                    new Vector2(x, z0) / 8f, new Vector2(x, 2600f) / 8f,
                    new Vector2(x2, 2600f) / 8f, new Vector2(x2, z1) / 8f, Vector3.up);
                // The quay wall is a vertical quad from 3.2 m down up to ground level along the
                // same bank segment, covering the drop toward the water at RiverY.
                cobble.AddQuad(new Vector3(x, -3.2f, z0), new Vector3(x, GroundY, z0),
                    new Vector3(x2, GroundY, z1), new Vector3(x2, -3.2f, z1), Rect.zero);
            }
            // Quay coping: a glowing neon lip along the bank between x -1500 and 2000
            for (int i = 0; i < RiverBank.Length - 1; i++)
            {
                Vector2 p = RiverBank[i], q = RiverBank[i + 1];
                // Skips bank segments that lie wholly outside x -1500..2000, while segments
                // straddling either limit are drawn whole. The beam runs 0.7 m up and 0.6 m north
                // of the bank line.
                if (q.x < -1500f || p.x > 2000f) continue;
                coping.AddBeam(new Vector3(p.x, 0.7f, p.y + 0.6f), new Vector3(q.x, 0.7f, q.y + 0.6f), 0.18f, Vector3.up);
            }
            // The far-shore slab runs from z -4000 up to FarBankZ across the whole x range,
            // followed by its wall facing north toward the river.
            earth.AddQuad(new Vector3(-3000f, GroundY, -4000f), new Vector3(-3000f, GroundY, FarBankZ),
                new Vector3(4000f, GroundY, FarBankZ), new Vector3(4000f, GroundY, -4000f),
                new Vector2(-3000f, -4000f) / 8f, new Vector2(-3000f, FarBankZ) / 8f,
                new Vector2(4000f, FarBankZ) / 8f, new Vector2(4000f, -4000f) / 8f, Vector3.up);
            cobble.AddQuad(new Vector3(4000f, -3.2f, FarBankZ), new Vector3(4000f, GroundY, FarBankZ),
                new Vector3(-3000f, GroundY, FarBankZ), new Vector3(-3000f, -3.2f, FarBankZ), Rect.zero);
            // Across the water: the far shore's buildings
            for (int i = 0; i < 90; i++)
            {
                Vector3 c = new Vector3(Range(-2500f, 3500f), GroundY, Range(-1600f, -1130f));
                Vector3 size = new Vector3(Range(15f, 35f), Range(6f, 30f), Range(15f, 30f));
                batches.For(mats.Facades[rng.Next(mats.Facades.Length)])
                    .AddBox(c + Vector3.up * (size.y * 0.5f), Quaternion.Euler(0, Range(-5f, 5f), 0), size, 32f, false, default);
            }
            // BuildSea gets the river material and these extents. The next line relies on it
            // having made a child of root named Sea, which it moves down to RiverY so the water
            // lies below the quay top.
            BuildSea(river, -4000f, 5000f, -4000f, 1000f);
            root.Find("Sea").position = new Vector3(0f, RiverY, 0f);  // under the quay
        }

        // ----------------------------------------------------------------------
        // Lamps (every 40 m, alternating sides, this world's colours)
        // ----------------------------------------------------------------------

        void BuildLamps()
        {
            // side flips only when a lamp is actually placed, so skipping alley frames does not
            // break the alternation.
            int side = 1;
            // Starts 10 m in and stops 5 m before the end of the track.
            for (float d = 10f; d < track.Length - 5f; d += LampSpacing)
            {
                TrackFrame f = track.FrameAt(d);
                if (f.Zone == TrackZone.Alley) continue;       // the quarter is lit by its own signs
                side = -side;
                AddLampPost(f, side, mats.RailCyan, WorldMaterials.GreenPalette[2], 8f, 9000f, true);
            }
        }

        // ----------------------------------------------------------------------
        // Trackside buildings by zone
        // ----------------------------------------------------------------------

        void BuildTrackside()
        {
            // Each side of the road is walked separately from its own random start offset, so the
            // two sides' frontages do not line up.
            for (int side = -1; side <= 1; side += 2)
            {
                float d = Range(0f, 6f);
                while (d < track.Length)
                {
                    TrackFrame f = track.FrameAt(d);
                    Vector3 outward = TracksideBuilder.Flat(f.Right) * side;
                    float width; // building frontage along the street
                    // The zone decides the building type. The width drawn here advances the walk
                    // even when the placer returns without building, which leaves gaps where Lot
                    // refused.
                    if (f.Zone == TrackZone.Alley)
                    {
                        width = Range(7f, 14f);
                        PlaceQuarterHouse(f, side, width);
                    }
                    else if (f.Zone == TrackZone.Riverfront)
                    {
                        width = Range(40f, 70f);
                        // Markets go only on the side whose outward direction points north by more
                        // than 0.5 in z, the land side, since the water lies south. The river side
                        // is left for BuildRiverwalk's oaks.
                        if (outward.z > 0.5f) PlaceMarket(f, side, width);
                    }
                    else if (f.Position.x < 400f)
                    {
                        width = Range(14f, 26f);
                        PlaceCanalBuilding(f, side, width);
                    }
                    else
                    {
                        width = Range(20f, 30f);
                        PlaceMansion(f, side, width);
                    }
                    // Leaves a gap of 0.5 to 3 m between frontages.
                    d += width + Range(0.5f, 3f);
                }
            }
            // Oaks along the ordinary streets east of x 400
            for (float d = 0f; d < track.Length; d += Range(18f, 26f))
            {
                TrackFrame f = track.FrameAt(d);
                if (f.Zone != TrackZone.Avenue || f.Position.x < 400f) continue;
                for (int side = -1; side <= 1; side += 2)
                {
                    Vector3 c = f.Lateral(side * (f.HalfWidth + Range(3.5f, 5f)), 0f);
                    AddOak(new Vector3(c.x, GroundY, c.z), Range(12f, 17f), TracksideBuilder.Flat(f.Right) * side);
                }
            }
        }

        /// <summary>
        /// A lot beside the road: returns its centre, or null if the lot is in the
        /// river, its ground is already taken, or any probe on its perimeter
        /// (including the overhang toward the road) comes within 0.5 m of the road.
        /// </summary>
        Vector3? Lot(TrackFrame f, int side, float setback, float frontage, float depth, float overhang = 0f)
        {
            // The lot is centred at setback plus half the depth out from the road edge, along the
            // flattened right vector.
            Vector3 outward = TracksideBuilder.Flat(f.Right) * side;
            Vector3 along = TracksideBuilder.Flat(f.Forward);
            Vector3 edge = f.Lateral(side * f.HalfWidth, 0f);
            Vector3 centre = new Vector3(edge.x, GroundY, edge.z) + outward * (setback + depth * 0.5f);
            // The reservation radius is 55% of the larger side, slightly more than half, so
            // neighbouring lots keep a small gap.
            float radius = Mathf.Max(frontage, depth) * 0.55f;
            if (!OnLand(centre) || !Free(centre, radius)) return null;
            // rear reaches toward the road by half the depth plus the overhang, where galleries
            // and signs hang, and fw is the far half. Probes are spaced about 2 m apart. Example:
            // frontage 10, depth 16 and overhang 2.4 give rear 10.4, fw 8, across 5 and deep 10,
            // so s runs -5..5 in steps of 2 and o runs -10.4..8 in steps of 1.84.
            float rear = depth * 0.5f + overhang, fw = depth * 0.5f, front = frontage * 0.5f;
            int across = Mathf.CeilToInt(frontage / 2f), deep = Mathf.CeilToInt((rear + fw) / 2f);
            for (int a = 0; a <= across; a++)
            {
                float s = Mathf.Lerp(-front, front, a / (float)across);
                for (int k = 0; k <= deep; k++)
                {
                    if (a != 0 && a != across && k != 0 && k != deep) continue;   // perimeter probes only
                    float o = Mathf.Lerp(-rear, fw, k / (float)deep);
                    // Any perimeter probe within 0.5 m of the road edge, or inside the road,
                    // rejects the lot before anything is reserved.
                    if (RoadClearance(centre + along * s + outward * o) < 0.5f) return null;
                }
            }
            // Only a lot that passes every test is reserved, so a rejected lot takes no ground.
            Take(centre, radius);
            return centre;
        }

        // ----------------------------------------------------------------------
        // One facet: a brick quarter house on its own lot, facade facing the
        // track like every building here, balconies on the track side.
        // ----------------------------------------------------------------------

        void PlaceQuarterHouse(TrackFrame f, int side, float frontage)
        {
            // A setback of 3 m with a 2.4 m overhang, the same reach passed to AddGalleries below,
            // so the probes cover the balconies.
            float depth = Range(14f, 22f), height = Range(8f, 14f);
            Vector3? got = Lot(f, side, 3f, frontage, depth, 2.4f);
            if (got == null) return;
            Vector3 centre = got.Value;
            Vector3 normal = -TracksideBuilder.Flat(f.Right) * side; // facade normal, toward track
            Vector3 across = Vector3.Cross(Vector3.up, normal).normalized;
            Quaternion rot = Quaternion.LookRotation(normal, Vector3.up);
            // front is the centre of the wall facing the road, and galleries and signs are laid
            // out from it.
            Vector3 front = centre + normal * (depth * 0.5f);

            // Shell: stucco or brick facet colour
            Material shell = Chance(0.65) ? mats.Facades[rng.Next(mats.Facades.Length)] : stucco;
            // The shell is centred at half the height minus 0.3 and is 0.6 taller than height, so
            // it spans from 0.6 m below the lot to exactly height. Its UV offset is a random
            // multiple of 1/8 on each axis, so neighbouring facades differ.
            batches.For(shell).AddBox(centre + Vector3.up * (height * 0.5f - 0.3f),
                rot, new Vector3(frontage, height + 0.6f, depth), 32f,
                false, new Vector2(rng.Next(8) / 8f, rng.Next(8) / 8f));
            // Flat parapet with a dark iron cornice line
            batches.For(mats.Metal).AddBox(centre + Vector3.up * (height + 0.3f), rot,
                new Vector3(frontage + 0.3f, 0.6f, depth + 0.3f), 2f, true, default);

            // Balconies: one or two cantilevered galleries on the front wall,
            // possibly with a neon party string under them.
            Material neon = mats.Neon[RandomNeon()];
            // The gallery reach of 2.4 matches the lot overhang, and 45% of houses get the party
            // string.
            AddGalleries(front, normal, across, frontage, height, 2.4f, neon, Chance(0.45));

            // Name sign on the front wall, facing the track
            float len = Range(0.55f, 0.75f);
            // The glyph count that fits in 80% of the frontage. Example: frontage 10 and len 0.65
            // give (8 - 0.78) / 0.5525 = 13.07, floored to 13, plus one makes 14. A panel needs at
            // least 3 glyphs.
            int n = Mathf.FloorToInt((frontage * 0.8f - len * 1.2f) / (len * 0.85f)) + 1;
            if (n >= 3 && Chance(0.85))
                AddSignPanel(front + normal * 0.25f + Vector3.up * 3f, normal,
                    GlyphAtlas.Pick(QuarterWords, n, rng), len, RandomNeon());

            // Projecting blade sign off the front wall
            if (Chance(0.6) && height > 9f)
            {
                float bl = Range(0.6f, 0.85f);
                // The blade's glyph count comes from the height above 5 m, clamped to 3..6.
                // Example: height 12 and bl 0.7 give 7 / 0.805 = 8.7, floored to 8 and clamped to
                // 6.
                int bn = Mathf.Clamp(Mathf.FloorToInt((height - 5f) / (bl * 1.15f)), 3, 6);
                string text = GlyphAtlas.Pick(BladeWords, bn, rng);
                AddBladeSign(front + normal * 2.2f + across * (Range(-0.35f, 0.35f) * frontage)
                             + Vector3.up * Range(4.6f, 5.4f), normal, across, text, bl, RandomNeon());
            }

            // Warm globe lantern by the door among the neon
            if (Chance(0.5))
            {
                // The lantern goes near one end of the frontage, shifted another 0.6 m toward the
                // negative across side, 3.4 m up.
                Vector3 g = front + normal * 0.5f + across * ((Chance(0.5) ? -0.5f : 0.5f) * frontage - 0.6f)
                            + Vector3.up * 3.4f;
                unlitBatches.For(mats.WarmLamp).AddBox(g, rot, new Vector3(0.35f, 0.5f, 0.35f), 1f, true, default);
                // A point light 0.6 m in front of the lantern.
                RequestLight(g + normal * 0.6f, WorldMaterials.GreenPalette[3], 1400f, 9f, false, true);
            }
        }

        /// <summary>
        /// Iron galleries cantilevered off a building front: stacked decks with
        /// rails and posts, bead strands hung off the top rail, hanging ferns,
        /// people standing on the decks, an occasional black cat, and optionally
        /// a neon party string along the underside.
        /// </summary>
        void AddGalleries(Vector3 front, Vector3 normal, Vector3 across, float frontage,
                          float height, float reach, Material neon, bool partyLights)
        {
            // f collects every iron part of all decks in the metal batch.
            MeshBuilder f = batches.For(mats.Metal);
            Quaternion rot = Quaternion.LookRotation(normal, Vector3.up);
            // Two decks above 11 m, one above 7 m, none otherwise.
            int decks = height > 11f ? 2 : (height > 7f ? 1 : 0);
            for (int d = 0; d < decks; d++)
            {
                float e = 4f + d * 3.6f;                               // deck underside height
                // rail is the outer edge of the deck, reach out from the wall.
                Vector3 rail = front + normal * reach;
                f.AddBox(front + normal * (reach * 0.5f) + Vector3.up * e, rot,
                    new Vector3(frontage - 0.3f, 0.2f, reach), 1f, true, default);// deck plate
                // Rails stop 0.2 m short of each end of the frontage.
                float half = frontage * 0.5f - 0.2f;
                foreach (float h in new[] { 0.5f, 1.05f })    // rails: top bar + mid rail
                    f.AddBeam(rail - across * half + Vector3.up * (e + h),
                              rail + across * half + Vector3.up * (e + h), 0.06f, Vector3.up);
                // Balusters go every 1.2 m, and the 0.01 allowance keeps the last one at +half
                // despite float rounding.
                for (float s = -half; s <= half + 0.01f; s += 1.2f) // verticals
                    f.AddBeam(rail + across * s + Vector3.up * e,
                              rail + across * s + Vector3.up * (e + 1.05f), 0.04f, normal);
                if (d == 0)                                           // posts down to the street
                    for (float s = -half; s <= half + 0.01f; s += 3f)
                        f.AddBeam(rail + across * s, rail + across * s + Vector3.up * e, 0.16f, normal);

                if (partyLights)   // a solid neon band under the rail
                    Strip(neon, rail + normal * 0.03f + Vector3.up * (e - 0.12f), normal, Vector3.up,
                          frontage - 0.4f, 0.1f);

                // Bead strands hung off the top rail
                for (float s = -half + 0.4f; s < half - 0.4f; s += Range(0.5f, 1.4f))
                {
                    // Each strand is two beams forming a loop: down by h with a 0.12 m sideways
                    // drift, then back up to the rail 0.24 m along.
                    Vector3 p = rail + across * s + Vector3.up * (e + 1.05f) + normal * 0.04f;
                    float h = Range(0.4f, 1.3f);
                    MeshBuilder fr = batches.For(beads[rng.Next(beads.Length)]);
                    fr.AddBeam(p, p - Vector3.up * h + across * 0.12f, 0.035f, normal);
                    fr.AddBeam(p - Vector3.up * h + across * 0.12f, p + across * 0.24f, 0.035f, normal);
                }
                // Hanging ferns under the deck edge
                if (Chance(0.6))
                    for (float s = -half + 1.5f; s < half - 1f; s += 3f)
                    {
                        // Ferns hang 0.3 m inside the rail, 0.9 m below the deck underside, with a
                        // short wire rising from 0.4 to 0.88 m above the pot's centre.
                        Vector3 p = rail - normal * 0.3f + across * s + Vector3.up * (e - 0.9f);
                        batches.For(mats.Metal).AddBeam(p + Vector3.up * 0.4f, p + Vector3.up * 0.88f,
                                                        0.02f, normal);
                        SpaceSky.AddSphere(batches.For(fern), p, 0.42f, 7, 4);
                    }
                // People on the gallery, some with a raised arm or beads on
                int people = rng.Next(0, Mathf.Max(1, Mathf.FloorToInt(frontage / 2.2f)));
                for (int k = 0; k < people; k++)
                {
                    // Each person stands on the deck between 0.8 m from the wall and 0.5 m inside
                    // the rail, built from torso, legs and a stucco head.
                    Vector3 p = front + normal * Range(0.8f, reach - 0.5f) + across * Range(-half + 0.4f, half - 0.4f)
                                + Vector3.up * (e + 0.1f);
                    MeshBuilder b = batches.For(clothes[rng.Next(clothes.Length)]);
                    b.AddBox(p + Vector3.up * 1.05f, rot, new Vector3(0.45f, 0.7f, 0.28f), 1f, true, default);
                    b.AddBox(p + Vector3.up * 0.4f, rot, new Vector3(0.38f, 0.8f, 0.24f), 1f, true, default);
                    batches.For(stucco).AddBox(p + Vector3.up * 1.6f, rot, new Vector3(0.24f, 0.28f, 0.24f), 1f, true, default);
                    // 35% raise an arm, a beam going up and out from the shoulder.
                    if (Chance(0.35))
                        b.AddBeam(p + Vector3.up * 1.35f + across * 0.2f,
                                  p + Vector3.up * 2.1f + across * 0.3f + normal * 0.2f, 0.07f, normal);
                    if (Chance(0.4))
                        batches.For(beads[rng.Next(beads.Length)]).AddBox(p + Vector3.up * 1.25f + normal * 0.15f,
                            rot, new Vector3(0.3f, 0.35f, 0.03f), 1f, true, default);
                }
                // A black cat by the rail, eyes catching the light
                if (Chance(0.12))
                {
                    // The cat sits 0.4 m inside the rail, with body and head in the black clothes
                    // material and two small unlit eye boxes 8 cm apart.
                    Vector3 p = rail - normal * 0.4f + across * Range(-half + 0.5f, half - 0.5f)
                                + Vector3.up * (e + 0.1f);
                    MeshBuilder b = batches.For(clothes[4]);
                    b.AddBox(p + Vector3.up * 0.18f, rot, new Vector3(0.18f, 0.32f, 0.22f), 1f, true, default);
                    b.AddBox(p + Vector3.up * 0.42f + normal * 0.04f, rot,
                             new Vector3(0.15f, 0.13f, 0.13f), 1f, true, default);
                    foreach (float s in new[] { -0.04f, 0.04f })
                        unlitBatches.For(eyeshine).AddBox(p + Vector3.up * 0.44f + normal * 0.11f
                            + across * s, rot, new Vector3(0.025f, 0.02f, 0.01f), 1f, true, default);
                }
            }
        }

        // ----------------------------------------------------------------------
        // One facet: a tall canal block with signs
        // ----------------------------------------------------------------------

        void PlaceCanalBuilding(TrackFrame f, int side, float frontage)
        {
            // Taller and deeper than quarter houses, set back 6 to 8 m with a 2 m overhang for the
            // blade sign.
            float depth = Range(18f, 30f), height = Range(16f, 45f);
            Vector3? got = Lot(f, side, Range(6f, 8f), frontage, depth, 2f);
            if (got == null) return;
            Vector3 centre = got.Value;
            Vector3 normal = -TracksideBuilder.Flat(f.Right) * side;
            Vector3 across = Vector3.Cross(Vector3.up, normal).normalized;
            Quaternion rot = Quaternion.LookRotation(normal, Vector3.up);
            Vector3 front = centre + normal * (depth * 0.5f);
            // Same sunken-shell construction as the quarter house: from 0.6 m below the lot up to
            // height, with a random 1/8 UV offset.
            batches.For(mats.Facades[rng.Next(mats.Facades.Length)])
                .AddBox(centre + Vector3.up * (height * 0.5f - 0.3f), rot,
                        new Vector3(frontage, height + 0.6f, depth), 32f,
                        false, new Vector2(rng.Next(8) / 8f, rng.Next(8) / 8f));
            // A 0.8 m cornice that projects 0.3 m all round.
            batches.For(mats.Metal).AddBox(centre + Vector3.up * (height + 0.4f), rot,
                new Vector3(frontage + 0.6f, 0.8f, depth + 0.6f), 2f, true, default);

            // A name sign over the ground floor and, sometimes, a projecting blade sign.
            float bl = Range(0.9f, 1.3f);
            // The same glyph-fit formula as the quarter-house panel, with larger letters.
            int n = Mathf.FloorToInt((frontage * 0.8f - bl * 1.2f) / (bl * 0.85f)) + 1;
            if (n >= 3 && Chance(0.75))
                AddSignPanel(front + normal * 0.25f + Vector3.up * Range(4.5f, 5.5f), normal,
                             GlyphAtlas.Pick(CanalWords, n, rng), bl, RandomNeon());
            if (Chance(0.6))
            {
                float sl = Range(1f, 1.5f);
                // Glyph count from the height above 8 m, clamped to 3..7.
                string word = GlyphAtlas.Pick(CanalWords, Mathf.Clamp(
                    Mathf.FloorToInt((height - 8f) / (sl * 1.15f)), 3, 7), rng);
                AddBladeSign(front + normal * 1.6f + across * (Range(-0.3f, 0.3f) * frontage) + Vector3.up * 7f,
                             normal, across, word, sl, RandomNeon());
            }
        }

        // ----------------------------------------------------------------------
        // One facet: a Garden District mansion with galleries and glowing garden bands
        // ----------------------------------------------------------------------

        void PlaceMansion(TrackFrame f, int side, float frontage)
        {
            // Set back 10 to 14 m with a 3.6 m overhang, enough to cover the 3 m galleries.
            float depth = Range(16f, 22f), height = Range(9f, 12.5f);
            Vector3? got = Lot(f, side, Range(10f, 14f), frontage, depth, 3.6f);
            if (got == null) return;
            Vector3 centre = got.Value;
            Vector3 normal = -TracksideBuilder.Flat(f.Right) * side;
            Vector3 across = Vector3.Cross(Vector3.up, normal).normalized;
            Quaternion rot = Quaternion.LookRotation(normal, Vector3.up);
            Vector3 front = centre + normal * (depth * 0.5f);
            // Stucco block with two stepped metal roof tiers
            batches.For(stucco).AddBox(centre + Vector3.up * (height * 0.5f - 0.3f), rot,
                new Vector3(frontage, height + 0.6f, depth), 4f, false, default);
            // Two roof tiers, 90% by 85% of the footprint and then 60% by 55% above it, spanning
            // height to +1.2 and +1.1 to +2.1.
            batches.For(mats.Metal).AddBox(centre + Vector3.up * (height + 0.6f), rot,
                new Vector3(frontage * 0.9f, 1.2f, depth * 0.85f), 2f, true, default);
            batches.For(mats.Metal).AddBox(centre + Vector3.up * (height + 1.6f), rot,
                new Vector3(frontage * 0.6f, 1f, depth * 0.55f), 2f, true, default);
            AddGalleries(front, normal, across, frontage, height, 3f, mats.Neon[RandomNeon()], Chance(0.3));

            // Garden strips glowing emerald along the facade (plant band as lane light)
            MeshBuilder glow = unlitBatches.For(mats.LaneLight);
            // Up to six glowing panels: three positions across the facade at two heights. Each is
            // kept with a 60% chance and only if it sits more than 1.5 m below the roofline.
            foreach (float s in new[] { -0.35f, 0f, 0.35f })
                foreach (float h in new[] { 2f, 5.6f })
                    if (h < height - 1.5f && Chance(0.6))
                        glow.AddFacingQuad(front + normal * 0.03f + across * (s * frontage) + Vector3.up * h,
                                           normal, Vector3.up, 1.2f, 2.2f, GlyphAtlas.Solid);
            // A small INN or B&B sign 3.4 m out from the facade, just past the 3 m gallery edge.
            if (Chance(0.35))
                AddSignPanel(front + normal * 3.4f + Vector3.up * 1.6f, normal,
                             Chance(0.5) ? "INN" : "B&B", 0.6f, RandomNeon());
            // A light 5 m in front of the facade over the garden.
            RequestLight(front + normal * 5f + Vector3.up * 3f, WorldMaterials.GreenPalette[3], 2500f, 14f, false, true);
        }

        // ----------------------------------------------------------------------
        // A French Market / riverfront warehouse: arcaded ground floor with a
        // stone balcony deck above, a neon band along it and a long sign under
        // the eaves.
        // ----------------------------------------------------------------------

        void PlaceMarket(TrackFrame f, int side, float frontage)
        {
            // A low arcade block, set back 5 m with a 3.5 m overhang for the columns and a balcony
            // that reaches 3.4 m out.
            float depth = Range(16f, 22f), height = Range(7f, 9f);
            Vector3? got = Lot(f, side, 5f, frontage, depth, 3.5f);
            if (got == null) return;
            Vector3 centre = got.Value;
            Vector3 normal = -TracksideBuilder.Flat(f.Right) * side;
            Vector3 across = Vector3.Cross(Vector3.up, normal).normalized;
            Quaternion rot = Quaternion.LookRotation(normal, Vector3.up);
            Vector3 front = centre + normal * (depth * 0.5f);
            batches.For(stucco).AddBox(centre + Vector3.up * (height * 0.5f - 0.3f), rot,
                new Vector3(frontage, height + 0.6f, depth), 4f, false, default);
            // The roof slab is 0.5 m wider than the shell on each side.
            batches.For(mats.Metal).AddBox(centre + Vector3.up * (height + 0.5f), rot,
                new Vector3(frontage + 1f, 1f, depth + 1f), 2f, true, default);
            // Arcade columns (stone posts through the open gallery)
            for (float s = -frontage * 0.5f + 1f; s < frontage * 0.5f; s += 4f)
                batches.For(stone).AddBox(front + normal * 2.5f + across * s + Vector3.up * 2.4f, rot,
                                          new Vector3(0.7f, 4.8f, 0.7f), 1f, false, default);
            // The balcony deck spans from 0.2 m behind the wall to 3.2 m out and rests on the 4.8
            // m columns.
            batches.For(stone).AddBox(front + normal * 1.5f + Vector3.up * 5f, rot,
                                      new Vector3(frontage, 0.5f, 3.4f), 2f, true, default); // balcony deck
            Material neon = mats.Neon[RandomNeon()];
            // The neon band sits just in front of the deck's outer face at 3.2 m.
            Strip(neon, front + normal * 3.25f + Vector3.up * 5f, normal, Vector3.up, frontage, 0.12f);
            // Long sign under the eaves
            float len = Range(1.1f, 1.5f);
            // Fits glyphs into 70% of the frontage, and the sign needs at least 4.
            int n = Mathf.FloorToInt((frontage * 0.7f - len * 1.2f) / (len * 0.85f)) + 1;
            if (n >= 4)
                AddSignPanel(front + normal * 3.4f + Vector3.up * (height + 1.8f), normal,
                             GlyphAtlas.Pick(MarketWords, n, rng), len, RandomNeon());
        }

        // ----------------------------------------------------------------------
        // Jackson Square: lawn, a monument on its pedestal, a ring of oaks, and
        // the three-spired cathedral behind it
        // ----------------------------------------------------------------------

        void BuildJacksonSquare()
        {
            Vector3 c = SquareCenter;
            Take(c, SquareHalf);     // nothing else builds on the square
            batches.For(grass).AddQuad(c + new Vector3(-SquareHalf, 0.05f, -SquareHalf),
                c + new Vector3(-SquareHalf, 0.05f, SquareHalf),
                c + new Vector3(SquareHalf, 0.05f, SquareHalf),
                c + new Vector3(SquareHalf, 0.05f, -SquareHalf), Rect.zero);

            // Monument: stone pedestal and a metal statue block
            batches.For(stone).AddBox(c + Vector3.up * 1.5f, Quaternion.identity, new Vector3(4f, 3f, 5f), 2f, true, default);
            // The statue is turned 20 degrees and stands on the 3 m pedestal top (centre 4.4,
            // height 2.8).
            batches.For(mats.Metal).AddBox(c + Vector3.up * 4.4f, Quaternion.Euler(0, 20f, 0f),
                                           new Vector3(1.2f, 2.8f, 3.4f), 1f, true, default);
            // Fourteen oaks evenly spaced round a circle at 0.7 of SquareHalf. No 'away' vector is
            // passed, so no road test is made for their crowns.
            for (int i = 0; i < 14; i++)
            {
                float a = i * Mathf.PI * 2f / 14f;
                AddOak(c + new Vector3(Mathf.Cos(a) * SquareHalf * 0.7f, GroundY, Mathf.Sin(a) * SquareHalf * 0.7f),
                       Range(9f, 13f));
            }

            // The cathedral: nave, central tower with spire, two flanking spired towers
            Vector3 church = c + new Vector3(0f, GroundY, 64f);
            // The cathedral reserves its own 34 m disc centred 25 m behind its front, where the 48
            // m nave stands.
            Take(church + new Vector3(0f, 0f, 25f), 34f);
            MeshBuilder cs = batches.For(stone);
            cs.AddBox(church + new Vector3(0f, 10f, 25f), Quaternion.identity, new Vector3(30f, 20f, 48f), 4f, false, default);
            // A 34 m central tower at the front with its cone starting at 34 m. The two flanking
            // towers, 12.5 m either side, are 26 m with shorter cones.
            cs.AddBox(church + new Vector3(0f, 17f, 1f), Quaternion.identity, new Vector3(9f, 34f, 6f), 4f, false, default);
            TracksideBuilder.AddCone(cs, church + new Vector3(0f, 34f, 1f), 22f, 4.6f, 45f, 6);
            foreach (float x in new[] { -12.5f, 12.5f })
            {
                cs.AddBox(church + new Vector3(x, 13f, 1f), Quaternion.identity, new Vector3(6.5f, 26f, 6f), 4f, false, default);
                TracksideBuilder.AddCone(cs, church + new Vector3(x, 26f, 1f), 14f, 3.4f, 45f, 6);
            }

            // Three floodlights 14 to 18 m in front of the facade, on the square side.
            RequestLight(church + new Vector3(0, 4f, -18f), WorldMaterials.GreenPalette[7], 45000f, 60f, true, true);
            RequestLight(church + new Vector3(-20f, 3f, -14f), WorldMaterials.GreenPalette[7], 20000f, 40f, true, true);
            RequestLight(church + new Vector3(20f, 3f, -14f), WorldMaterials.GreenPalette[7], 20000f, 40f, true, true);
        }

        // ----------------------------------------------------------------------
        // The level crossing: the rails run on an embankment across the road,
        // with sleepers, a crossing signal and blinking red lamps on each side.
        // ----------------------------------------------------------------------

        static float RailCrossingMid { get { return 2313f; } }

        /// <summary>The road's hump over the rails: full height at the crossing, ramping off each way.</summary>
        static float EmbankmentHeight(float d)
        {
            // Flat at 2.5 m within 3 m of the rails, falling linearly to zero at 8 m. Example: 4 m
            // away gives 2.5 x 4/5 = 2, and 5.5 m gives 1.25.
            float along = Mathf.Abs(d - RailCrossingMid);       // metres along the road from the rails
            return 2.5f * Mathf.Clamp01((8f - along) / 5f);
        }

        void BuildRailCrossing()
        {
            // Everything is laid out from the frame at the crossing distance using its flattened
            // right and forward vectors, so the rails run across the road at right angles.
            TrackFrame mid = track.FrameAt(RailCrossingMid);
            Vector3 right = TracksideBuilder.Flat(mid.Right);
            Vector3 fwd = TracksideBuilder.Flat(mid.Forward);
            Quaternion sleeperRot = Quaternion.LookRotation(fwd, Vector3.up);
            // The embankment crest height, the same 2.5 that EmbankmentHeight uses.
            float top = 2.5f;
            // bank and each lamp are standalone MeshBuilders emitted to their own objects rather
            // than batched.
            MeshBuilder bank = new MeshBuilder();
            MeshBuilder steel = batches.For(mats.Metal);
            MeshBuilder sleepers = batches.For(trunkDark);
            // A separate red emissive copy of the lane-light material for the blinking lamps.
            Material red = new Material(mats.LaneLight) { name = "CrossingRed" };
            red.SetColor("_EmissiveColor", new Color(1f, 0.05f, 0.03f) * 30f);

            for (int side = -1; side <= 1; side += 2)
            {
                // The embankment runs out from the road until the land ends (at most 45 m)
                float inner = mid.HalfWidth + 1f;
                float outer = inner;
                while (outer < inner + 45f && OnLand(mid.Position + right * side * (outer + 4f))) outer += 2f;
                Vector3 near = mid.Position + right * side * inner;
                near.y = GroundY;
                Vector3 far = mid.Position + right * side * outer;
                far.y = GroundY;
                Vector3 lift = Vector3.up * top;
                Vector3 crest = fwd * 3f, foot = fwd * 8f;
                // Four double-sided quads per side: a flat top 6 m wide, the two slopes down to a
                // foot 8 m either side, and the outer end. The inner end is left open against the
                // road.
                AddDoubleQuad(bank, near - crest + lift, far - crest + lift, far + crest + lift, near + crest + lift);
                AddDoubleQuad(bank, near - foot, far - foot, far - crest + lift, near - crest + lift);
                AddDoubleQuad(bank, near + crest + lift, far + crest + lift, far + foot, near + foot);
                AddDoubleQuad(bank, far - foot, far + foot, far + crest + lift, far - crest + lift);
                // Reserves overlapping 9 m discs every 6 m along the embankment, so lots and
                // filler keep clear of it.
                for (float s = inner; s <= outer; s += 6f)
                    Take(mid.Position + right * side * s, 9f);

                // Sleepers and rails on top
                for (float s = inner; s < outer; s += 0.9f)
                {
                    // Sleepers every 0.9 m, long along the forward direction so they lie across
                    // both rails.
                    Vector3 p = mid.Position + right * side * s;
                    p.y = GroundY + top + 0.08f;
                    sleepers.AddBox(p, sleeperRot, new Vector3(0.25f, 0.16f, 2.6f), 1f, false, default);
                }
                // Two rails 0.72 m either side of the centre line, a 1.44 m gauge.
                foreach (float gauge in new[] { -0.72f, 0.72f })
                {
                    Vector3 a = mid.Position + right * side * inner + fwd * gauge;
                    a.y = GroundY + top + 0.25f;
                    Vector3 b = mid.Position + right * side * outer + fwd * gauge;
                    b.y = GroundY + top + 0.25f;
                    steel.AddBeam(a, b, 0.12f, Vector3.up);
                }

                // Crossing signal: post, crossbuck, lamp bar and two alternating lamps
                Vector3 signal = mid.Position + right * side * (mid.HalfWidth + 2.2f) - fwd * 4f;
                // The signal stands 4 m back from the rails, where the hump is 2 m high, so its
                // base sits on the ramp.
                signal.y = GroundY + EmbankmentHeight(RailCrossingMid - 4f);
                steel.AddBeam(signal, signal + Vector3.up * 5.2f, 0.2f, fwd);
                Quaternion facing = Quaternion.LookRotation(-fwd, Vector3.up);
                // The crossbuck is two stone boards crossed at plus and minus 40 degrees.
                foreach (float angle in new[] { 40f, -40f })
                    batches.For(stone).AddBox(signal + Vector3.up * 4.6f - fwd * 0.15f,
                        facing * Quaternion.Euler(0f, 0f, angle), new Vector3(2.4f, 0.32f, 0.05f), 1f, false, default);
                steel.AddBox(signal + Vector3.up * 3.2f - fwd * 0.15f, facing,
                    new Vector3(1.6f, 0.12f, 0.12f), 1f, false, default);
                // Two lamps per signal, each its own object with a Blink: period 1 and on for 0.5.
                // The right-hand lamp is offset by half a period, so the pair alternate.
                for (int lampSide = -1; lampSide <= 1; lampSide += 2)
                {
                    MeshBuilder lamp = new MeshBuilder();
                    lamp.AddBox(signal + Vector3.up * 3.2f + right * lampSide * 0.65f - fwd * 0.3f, facing,
                        new Vector3(0.42f, 0.42f, 0.2f), 1f, true, default);
                    Blink blink = lamp.Emit(root, "CrossingLamp", red, false).AddComponent<Blink>();
                    blink.Period = 1f;
                    blink.On = 0.5f;
                    blink.Phase = lampSide > 0 ? 0.5f : 0f;
                }
                // One red light per signal, 1.5 m in front of the lamp bar.
                RequestLight(signal + Vector3.up * 3.2f - fwd * 1.5f, new Color(1f, 0.08f, 0.05f), 7000f, 22f, true, true);
            }
            // Both sides' embankments are emitted as one object after the loop.
            bank.Emit(root, "RailEmbankment", ballast, true);

            // Rails across the road itself
            foreach (float along in new[] { -0.72f, 0.72f })
            {
                // The rails on the road lie just above its surface at ±0.72 m along the track,
                // matching the embankment rails' gauge.
                TrackFrame rf = track.FrameAt(RailCrossingMid + along);
                steel.AddBeam(rf.Lateral(-rf.HalfWidth, 0.04f), rf.Lateral(rf.HalfWidth, 0.04f), 0.10f, rf.Up);
            }

            // Walls down from the road's edges to the ground around the crossing
            MeshBuilder fill = new MeshBuilder();
            // From 43 m before to 23 m after the crossing, in 2 m steps, drops a wall from the
            // road's height 0.4 m outside each edge down to GroundY.
            for (float d = 2270f; d < 2336f; d += 2f)
            {
                TrackFrame a = track.FrameAt(d), b = track.FrameAt(d + 2f);
                for (int side = -1; side <= 1; side += 2)
                {
                    Vector3 ca = a.Lateral(side * (a.HalfWidth + 0.4f), 0f);
                    Vector3 cb = b.Lateral(side * (b.HalfWidth + 0.4f), 0f);
                    AddDoubleQuad(fill, new Vector3(ca.x, GroundY, ca.z), new Vector3(cb.x, GroundY, cb.z), cb, ca);
                }
            }
            fill.Emit(root, "CrossingFill", stone, true);
        }

        // ----------------------------------------------------------------------
        // The river: riverfront oaks, a paddle steamer, buoys and towboats
        // ----------------------------------------------------------------------

        void BuildRiverwalk()
        {
            // Oaks along the riverfront, on the river side of the road
            for (float d = 0f; d < track.Length; d += Range(28f, 40f))
            {
                // Samples every 28 to 40 m and keeps only riverfront frames.
                TrackFrame f = track.FrameAt(d);
                if (f.Zone != TrackZone.Riverfront) continue;
                // side is chosen so that the outward direction has negative z, which is the river
                // side.
                int side = TracksideBuilder.Flat(f.Right).z < 0 ? 1 : -1;
                // Each oak goes 14 to 30 m out. It needs dry land and a free 4 m disc, and it
                // leans away from the road.
                Vector3 c = f.Lateral(side * (f.HalfWidth + Range(14f, 30f)), 0f);
                c.y = GroundY;
                if (OnLand(c) && Free(c, 4f))
                    AddOak(c, Range(10f, 15f), TracksideBuilder.Flat(f.Right) * side);
            }
        }

        /// <summary>
        /// A stern-wheel paddle steamer on the river: hull, three tapering decks with
        /// lit bands, twin stacks, a turning paddle wheel behind its guard and the
        /// boat's name in neon on both sides.
        /// </summary>
        void BuildRiverboat(Vector3 c, float length)
        {
            // The boat floats at the water level whatever y the caller passes.
            c.y = RiverY;
            MeshBuilder woodm = batches.For(stone);
            // The hull is rotated 90 degrees, so its length lies along world x and its 18 m beam
            // along z.
            woodm.AddBox(c + Vector3.up * 1.5f, Quaternion.Euler(0, 90f, 0),
                         new Vector3(18f, 4f, length), 4f, true, default);
            float y = 3.5f;
            for (int i = 0; i < 3; i++)
            {
                // Three 3 m decks, each shorter, narrower and shifted 3.6 m further west. With
                // length 90 they are 81, 64.8 and 48.6 m long and 18, 15.5 and 13 m wide, with
                // bases at 3.5, 6.5 and 9.5.
                float l = length * (0.9f - i * 0.18f), w = 18f - i * 2.5f, h = 3f;
                woodm.AddBox(c + new Vector3(-length * 0.04f * i, y + h * 0.5f, 0), Quaternion.Euler(0, 90f, 0),
                             new Vector3(w, h, l), 4f, true, default);
                // A lit band along both long sides just below each deck's top.
                foreach (float s in new[] { -1f, 1f })
                    Strip(mats.LaneLight, c + new Vector3(-length * 0.04f * i, y + h - 0.2f, s * (w * 0.5f + 0.02f)),
                          new Vector3(0, 0, s), Vector3.up, l * 0.95f, 0.12f);
                // After the loop, y is the roof height (12.5), used for the stacks, the name and
                // the light.
                y += h;
            }
            // The stacks are 12 m tall and stand 35% of the length west of centre.
            foreach (float side in new[] { -3f, 3f })                 // twin stacks
                batches.For(mats.Metal).AddBeam(c + new Vector3(-length * 0.35f, y, side),
                                                c + new Vector3(-length * 0.35f, y + 12f, side),
                                                1.4f, Vector3.forward);

            // The paddle wheel: twelve paddles and spokes, spinning at the stern
            MeshBuilder wheel = new MeshBuilder();
            // The wheel is built around the origin in its own mesh so its object rotates about its
            // centre. It has twelve paddles at 30-degree steps, 3.4 m out and 15 m wide along z.
            for (int p = 0; p < 12; p++)
            {
                Quaternion q = Quaternion.Euler(0f, 0f, p * 360f / 12f);
                wheel.AddBox(q * new Vector3(0f, 3.4f, 0f), q, new Vector3(0.5f, 1.6f, 15f), 1f, true, default);
                wheel.AddBeam(Vector3.zero, q * new Vector3(0f, 4.2f, 0f), 0.15f, Vector3.forward);
            }
            GameObject wheelObject = new GameObject("PaddleWheel");
            wheelObject.transform.SetParent(root, false);
            // Placed 4.5 m past the east end of the hull, 4.5 m up.
            wheelObject.transform.position = c + new Vector3(length * 0.5f + 4.5f, 4.5f, 0f);
            wheelObject.AddComponent<MeshFilter>().sharedMesh = wheel.ToMesh("PaddleWheel");
            wheelObject.AddComponent<MeshRenderer>().sharedMaterial =
                WorldMaterials.Plain(mats.Metal, new Color(0.35f, 0.05f, 0.04f), 0.5f, "PaddleRed", 0f, 0.5f);
            Spinner spinner = wheelObject.AddComponent<Spinner>();
            // The paddles extend along z, so the forward axis is the wheel's shaft across the
            // boat.
            spinner.Axis = Vector3.forward;
            spinner.DegreesPerSecond = -30f;
            // The guard stands between the hull's east end and the wheel.
            batches.For(mats.Metal).AddBox(c + new Vector3(length * 0.5f + 0.5f, 6f, 0f), Quaternion.identity,
                                           new Vector3(1f, 8f, 17f), 2f, true, default);   // wheel guard

            // The boat's name on both sides
            Material neon = mats.Neon[RandomNeon()];
            MeshBuilder name = unlitBatches.For(neon);
            // The name sits at ±6.55 in z, just outside the top deck's 6.5 m half width and 1.6 m
            // below its roof.
            foreach (float s in new[] { -1f, 1f })
                CityBuilder.AddText(name, c + new Vector3(length * 0.1f, y - 1.6f, s * 6.55f),
                                    new Vector3(0f, 0f, s), Vector3.up, "MAGNOLIA", 1.4f, true);

            RequestLight(c + new Vector3(0f, y + 2f, 18f), WorldMaterials.GreenPalette[3], 12000f, 40f, true, true);
            // Reserves a disc of half the length around the boat's centre.
            Take(c, length * 0.5f);
        }

        /// <summary>
        /// Channel buoys (red near the bank, green farther out) and towboats
        /// pushing strings of lit barges.
        /// </summary>
        void BuildRiverTraffic()
        {
            MeshBuilder hulls = batches.For(mats.Metal);
            MeshBuilder cabins = batches.For(stone);
            // Each light colour is a new emissive copy of the warm-lamp material.
            Material buoyRed = new Material(mats.WarmLamp) { name = "BuoyRed" };
            buoyRed.SetColor("_EmissiveColor", new Color(1f, 0.08f, 0.05f) * 30f);
            Material buoyGreen = new Material(mats.WarmLamp) { name = "BuoyGreen" };
            buoyGreen.SetColor("_EmissiveColor", new Color(0.2f, 1f, 0.3f) * 30f);
            Material bargeLamp = new Material(mats.WarmLamp) { name = "BargeLamp" };
            bargeLamp.SetColor("_EmissiveColor", new Color(1f, 0.92f, 0.8f) * 30f);
            Material tugWindows = new Material(mats.WarmLamp) { name = "TugWindows" };
            tugWindows.SetColor("_EmissiveColor", new Color(1f, 0.8f, 0.5f) * 10f);

            // Buoy pairs every 140 m from x -900, 20 stations in all. Red buoys sit 60 m and green
            // ones 190 m south of the bank, jittered by up to 15 m along the river and 12 m
            // across.
            for (float x = -900f; x < 1800f; x += 140f)
            {
                foreach (var (offset, lamp) in new[] { (60f, buoyRed), (190f, buoyGreen) })
                {
                    Vector3 p = new Vector3(x + Range(-15f, 15f), RiverY, BankZ(x) - offset + Range(-12f, 12f));
                    hulls.AddBox(p + Vector3.up * 0.9f, Quaternion.Euler(0f, Range(0f, 90f), 0f),
                                 new Vector3(1.4f, 2.2f, 1.4f), 1f, true, default);
                    unlitBatches.For(lamp).AddBox(p + Vector3.up * 2.6f, Quaternion.identity,
                                                  Vector3.one * 1.4f, 1f, true, default);
                }
            }

            // Four tows, each given as x, distance south of the bank and barge count.
            foreach (var (x, offset, barges) in new[] { (-500f, 130f, 3), (250f, 150f, 4), (1000f, 125f, 3), (1600f, 160f, 2) })
            {
                Vector3 tow = new Vector3(x, RiverY, BankZ(x) - offset);
                for (int i = 0; i < barges; i++)
                {
                    // Barges string west of the tow point, 58.6 m apart for 58 m hulls, leaving
                    // 0.6 m gaps. Barge 0 is centred at -29.3.
                    Vector3 barge = tow + new Vector3(-(i + 0.5f) * 58.6f, 1.2f, 0f);
                    hulls.AddBox(barge, Quaternion.identity, new Vector3(58f, 2.4f, 10.5f), 4f, true, default);
                    // Lamps 27.84 m west of each barge centre, near its west end, and 4.725 m
                    // either side.
                    foreach (float s in new[] { -1f, 1f })
                        unlitBatches.For(bargeLamp).AddBox(barge + new Vector3(-27.84f, 1.8f, s * 10.5f * 0.45f),
                            Quaternion.identity, Vector3.one * 0.9f, 1f, true, default);
                }
                // The towboat pushing from behind: hull, two cabin tiers with lit windows,
                // running lights, mast with lamps and a searchlight
                Vector3 tug = tow + new Vector3(12f, 0f, 0f);
                // The tug hull, centred 12 m east of the tow point and 22 m long, spans 1 to 23 m
                // east, just behind the first barge's east end at -0.3.
                hulls.AddBox(tug + Vector3.up * 1.4f, Quaternion.identity, new Vector3(22f, 2.8f, 9f), 4f, true, default);
                cabins.AddBox(tug + new Vector3(-2f, 4.6f, 0f), Quaternion.identity, new Vector3(10f, 3.6f, 7f), 4f, true, default);
                cabins.AddBox(tug + new Vector3(-3f, 7.8f, 0f), Quaternion.identity, new Vector3(5f, 2.8f, 5.5f), 4f, true, default);
                foreach (float s in new[] { -1f, 1f })
                {
                    // Window strips sit 0.02 m outside each cabin side (half widths 3.5 and 2.75).
                    Strip(tugWindows, tug + new Vector3(-2f, 5f, s * 3.52f), new Vector3(0f, 0f, s), Vector3.up, 8.5f, 1.1f);
                    Strip(tugWindows, tug + new Vector3(-3f, 8.1f, s * 2.77f), new Vector3(0f, 0f, s), Vector3.up, 4.2f, 1.1f);
                }
                // The red running light is on the -z side and the green on +z.
                unlitBatches.For(buoyRed).AddBox(tug + new Vector3(-3f, 7.6f, -2.9f), Quaternion.identity,
                                                 Vector3.one * 0.5f, 1f, true, default);
                unlitBatches.For(buoyGreen).AddBox(tug + new Vector3(-3f, 7.6f, 2.9f), Quaternion.identity,
                                                   Vector3.one * 0.5f, 1f, true, default);
                batches.For(mats.Metal).AddBeam(tug + new Vector3(-3f, 9.2f, 0f), tug + new Vector3(-3f, 15f, 0f),
                                                0.25f, Vector3.forward);
                // Two mast lamps and a larger searchlight box in front of the mast.
                foreach (float h in new[] { 13f, 14.6f })
                    unlitBatches.For(bargeLamp).AddBox(tug + new Vector3(-3f, h, 0f), Quaternion.identity,
                                                       Vector3.one * 0.9f, 1f, true, default);
                unlitBatches.For(bargeLamp).AddBox(tug + new Vector3(-1f, 9.6f, 0f), Quaternion.identity,
                                                   new Vector3(1.6f, 1.2f, 1.6f), 1f, true, default);
            }
        }

        /// <summary>
        /// A second line marching along the riverfront: a brass band in white
        /// followed by dancers with parasols, in ranks of three, on a path beside
        /// the road.
        /// </summary>
        void BuildSecondLine()
        {
            // Builds one marcher standing at the origin: torso, legs and head, plus a parasol on a
            // pole for dancers.
            Mesh Person(bool horn, bool tuba, bool parasol)
            {
                MeshBuilder m = new MeshBuilder();
                m.AddBox(new Vector3(0f, 1.05f, 0f), Quaternion.identity, new Vector3(0.45f, 0.7f, 0.28f), 1f, true, default);
                m.AddBox(new Vector3(0f, 0.4f, 0f), Quaternion.identity, new Vector3(0.38f, 0.8f, 0.24f), 1f, true, default);
                m.AddBox(new Vector3(0f, 1.6f, 0f), Quaternion.identity, new Vector3(0.24f, 0.28f, 0.24f), 1f, true, default);
                if (parasol)
                {
                    m.AddBeam(new Vector3(0.25f, 1.2f, 0.1f), new Vector3(0.25f, 2.5f, 0.1f), 0.03f, Vector3.forward);
                    Vector3 tip = new Vector3(0.25f, 2.55f, 0.1f);
                    // The canopy is eight segments round the tip, 0.65 m in radius and 0.2 m lower
                    // at the rim. Each segment is added twice in reversed order so both faces
                    // show.
                    for (int i = 0; i < 8; i++)
                    {
                        float a0 = i * Mathf.PI / 4f, a1 = (i + 1) * Mathf.PI / 4f;
                        Vector3 r0 = tip + new Vector3(Mathf.Cos(a0) * 0.65f, -0.2f, Mathf.Sin(a0) * 0.65f);
                        Vector3 r1 = tip + new Vector3(Mathf.Cos(a1) * 0.65f, -0.2f, Mathf.Sin(a1) * 0.65f);
                        m.AddQuad(tip, r1, r1, r0, Rect.zero);
                        m.AddQuad(r0, r1, r1, tip, Rect.zero);
                    }
                }
                return m.ToMesh("Marcher");
            }

            // For the tuba, a bell sphere over the shoulder with a tube. For the trumpet, a short
            // beam forward from the mouth with a small bell box.
            Mesh Horn(bool tuba)
            {
                MeshBuilder m = new MeshBuilder();
                if (tuba)
                {
                    SpaceSky.AddSphere(m, new Vector3(0f, 1.6f, -0.1f), 0.45f, 10, 6);
                    m.AddBeam(new Vector3(0.2f, 1f, 0.15f), new Vector3(0f, 1.6f, -0.1f), 0.12f, Vector3.forward);
                }
                else
                {
                    m.AddBeam(new Vector3(0f, 1.45f, 0.15f), new Vector3(0f, 1.35f, 0.75f), 0.05f, Vector3.up);
                    m.AddBox(new Vector3(0f, 1.35f, 0.8f), Quaternion.identity, new Vector3(0.22f, 0.22f, 0.12f), 1f, true, default);
                }
                return m.ToMesh("Horn");
            }

            // Route points every 8 m on riverfront frames east of x 180, 7 m out on the river
            // side, kept only on land. Each is raised by EmbankmentHeight at its frame's distance,
            // so the path follows the crossing hump.
            var route = new List<Vector3>();
            for (float d = 0f; d < track.Length; d += 8f)
            {
                TrackFrame f = track.FrameAt(d);
                if (f.Zone != TrackZone.Riverfront || f.Position.x < 180f) continue;
                int side = TracksideBuilder.Flat(f.Right).z < 0f ? 1 : -1;
                Vector3 p = f.Lateral(side * (f.HalfWidth + 7f), 0f);
                if (OnLand(p))
                    route.Add(new Vector3(p.x, GroundY + EmbankmentHeight(f.Distance), p.z));
            }
            // With fewer than four points there is no parade.
            if (route.Count < 4) return;

            // These four meshes are built once and shared by every marcher.
            Mesh player = Person(true, false, false);
            Mesh dancer = Person(false, false, true);
            Mesh trumpet = Horn(false);
            Mesh tubaMesh = Horn(true);
            float spacing = 1.6f;
            float routeLength = 0f;
            // Sums the straight segment lengths between route points.
            for (int i = 1; i < route.Count; i++)
                routeLength += (route[i] - route[i - 1]).magnitude;

            // 26 marchers: indices 0 to 9 are the band in white with horns, and 10 to 25 are
            // dancers in random clothes.
            const int marchers = 26;
            for (int i = 0; i < marchers; i++)
            {
                bool band = i < 10;
                GameObject group = new GameObject(band ? "BrassBand" : "SecondLiner");
                group.transform.SetParent(root, false);
                GameObject body = new GameObject("Body");
                body.transform.SetParent(group.transform, false);
                // i % 3 places each marcher 1.1 m left, centre or right of its group's path point.
                body.transform.localPosition = new Vector3((i % 3 - 1) * 1.1f, 0f, 0f);
                body.AddComponent<MeshFilter>().sharedMesh = band ? player : dancer;
                body.AddComponent<MeshRenderer>().sharedMaterial = band ? clothes[3] : clothes[rng.Next(clothes.Length)];
                if (band)
                {
                    GameObject horn = new GameObject("Horn");
                    horn.transform.SetParent(body.transform, false);
                    // Indices 0 and 5 carry tubas, and the other band members carry trumpets.
                    horn.AddComponent<MeshFilter>().sharedMesh = (i == 0 || i == 5) ? tubaMesh : trumpet;
                    horn.AddComponent<MeshRenderer>().sharedMaterial = brass;
                }
                // Two groups carry a point light 3 m up.
                if (i == 1 || i == 7)
                    CityBuilder.CreatePointLight(group.transform, group.transform.position + Vector3.up * 3f,
                                                 new Color(1f, 0.8f, 0.55f), 9000f, 16f, true);
                PathRunner runner = group.AddComponent<PathRunner>();
                runner.Points = route.ToArray();
                runner.Speed = 1.3f;
                // i / 3 is integer division, so each rank of three shares a phase, and rank r gets
                // r x 1.6 / (2 x routeLength). Example: i 4 is in rank 1, so its phase is 1.6 / (2
                // x routeLength).
                runner.Phase = i / 3 * spacing / (routeLength * 2f);   // ranks of three
            }
        }

        /// <summary>
        /// A Mardi Gras float parked beside the road: chassis, bead-coloured tiers,
        /// a big head with three horns and eyes, a throne block, bulb strings and
        /// its own lights.
        /// </summary>
        void BuildFloat(TrackFrame f, int side)
        {
            // The float stands 9 m out from the road edge on the given side. It is built only on
            // land and reserves a 9 m disc.
            Vector3 outward = TracksideBuilder.Flat(f.Right) * side;
            Vector3 along = TracksideBuilder.Flat(f.Forward);
            Vector3 edge = f.Lateral(side * f.HalfWidth, 0f);
            Vector3 c = new Vector3(edge.x, GroundY, edge.z) + outward * 9f;
            if (!OnLand(c)) return;
            Take(c, 9f);
            // The float's long axis follows the road.
            Quaternion rot = Quaternion.LookRotation(along);
            batches.For(mats.Metal).AddBox(c + Vector3.up * 0.6f, rot, new Vector3(4.2f, 1.2f, 13f), 2f, true, default);
            // Three stacked 0.5 m tiers in purple, green and gold, each narrower and shorter than
            // the one below.
            for (int k = 0; k < 3; k++)
                batches.For(beads[k]).AddBox(c + Vector3.up * (1.5f + k * 0.5f) - outward * 0.02f, rot,
                    new Vector3(4.4f - k * 0.3f, 0.5f, 13.2f - k * 0.8f), 2f, true, default);

            // The head sits 4.5 m toward the front and 5.2 m up.
            Vector3 head = c + along * 4.5f + Vector3.up * 5.2f;
            SpaceSky.AddSphere(batches.For(stucco), head, 1.8f, 16, 10);
            for (int k = 0; k < 3; k++)
            {
                // Horns fan at -50, 0 and +50 degrees around the along axis, each tipped with a
                // gold ball.
                Vector3 dir = Quaternion.AngleAxis((k - 1) * 50f, along) * Vector3.up;
                batches.For(beads[k]).AddBeam(head + dir * 1.4f, head + dir * 3.4f + along * 0.6f, 0.45f, along);
                SpaceSky.AddSphere(batches.For(beads[2]), head + dir * 3.5f + along * 0.65f, 0.35f, 8, 5);
            }
            // The eyes are on the head's road-facing side, at -outward.
            foreach (float s in new[] { -0.6f, 0.6f })
                batches.For(clothes[4]).AddBox(head - outward * 1.7f + Vector3.up * 0.3f + along * s, rot,
                    new Vector3(0.1f, 0.35f, 0.3f), 1f, true, default);
            // A gold throne block toward the rear.
            batches.For(beads[2]).AddBox(c - along * 3f + Vector3.up * 3.3f, rot, new Vector3(2f, 2.4f, 1.6f), 1f, true, default);

            Material bulbs = new Material(mats.WarmLamp) { name = "FloatBulbs" };
            bulbs.SetColor("_EmissiveColor", new Color(1f, 0.85f, 0.5f) * 25f);
            MeshBuilder bulbRow = unlitBatches.For(bulbs);
            // Two bulb strings 2.3 m either side, 27 bulbs each over 13 m, waving ±0.25 m through
            // two full periods.
            foreach (float s in new[] { -1f, 1f })
                for (int r = 0; r <= 26; r++)
                {
                    float t = r / 26f;
                    Vector3 p = c + outward * (s * 2.3f) + along * Mathf.Lerp(-6.5f, 6.5f, t)
                                + Vector3.up * (2.9f + Mathf.Sin(t * Mathf.PI * 4f) * 0.25f);
                    SpaceSky.AddSphere(bulbRow, p, 0.1f, 5, 3);
                }
            // One warm light on the road side of the float and one green light by the head.
            RequestLight(c - outward * 6f + Vector3.up * 2f, new Color(1f, 0.8f, 0.5f), 12000f, 22f, true, true);
            RequestLight(head - outward * 4f + Vector3.up * 2f, WorldMaterials.GreenPalette[3], 8000f, 18f, true, true);
        }

        /// <summary>
        /// A twin-humped truss bridge over the river at x, from the near bank to
        /// the far shore, with a neon line along its top chords.
        /// </summary>
        void BuildBridge(float x)
        {
            // Two Gaussian humps at a quarter and three quarters of the span plus a low sine arch
            // over the 45 m deck. Example: t 0.25 gives 57 + 50 + 15 sin(π/4) ≈ 117.6, t 0.5 gives
            // about 73.3, and t 0 about 58.3.
            float Top(float t)
            {
                float humps = Mathf.Exp(-Mathf.Pow((t - 0.25f) / 0.12f, 2f)) + Mathf.Exp(-Mathf.Pow((t - 0.75f) / 0.12f, 2f));
                return 57f + humps * 50f + Mathf.Sin(t * Mathf.PI) * 15f;
            }

            // At x -700 the bank lies at about -256.9, so the bridge starts at about -261.9.
            float near = BankZ(x) - 5f;
            // Ends 5 m short of FarBankZ.
            float far = -1095f;
            MeshBuilder steel = batches.For(mats.Metal);
            MeshBuilder glow = unlitBatches.For(mats.RailCyan);
            // Two trusses 14 m either side of x. Each has 29 verticals from the deck at 45 up to
            // the top curve.
            foreach (float side in new[] { -14f, 14f })
            {
                Vector3? prevTop = null, prevDeck = null;
                for (int j = 0; j <= 28; j++)
                {
                    float t = j / 28f;
                    float z = Mathf.Lerp(near, far, t);
                    Vector3 top = new Vector3(x + side, Top(t), z);
                    Vector3 deck = new Vector3(x + side, 45f, z);
                    steel.AddBeam(deck, top, 0.8f, Vector3.right);
                    if (prevTop.HasValue)
                    {
                        steel.AddBeam(prevTop.Value, top, 1.4f, Vector3.right);
                        steel.AddBeam(prevDeck.Value, deck, 1.4f, Vector3.right);
                        // Diagonals alternate: even panels run from deck to top and odd panels
                        // from top to deck, making a zigzag.
                        steel.AddBeam(j % 2 == 0 ? prevDeck.Value : prevTop.Value, j % 2 == 0 ? top : deck, 0.6f, Vector3.right);
                        // The neon line runs 1 m above the top chord.
                        glow.AddBeam(prevTop.Value + Vector3.up, top + Vector3.up, 0.25f, Vector3.right);
                    }
                    prevTop = top;
                    prevDeck = deck;
                }
            }
            // The deck slab's top is at 45, and it runs the full length from near to far.
            batches.For(mats.Concrete).AddBox(new Vector3(x, 44.4f, (near + far) * 0.5f), Quaternion.identity,
                new Vector3(30f, 1.2f, near - far), 6f, true, default);
            // Piers at the quarter points under the humps. Centred at 21.4 and 47.2 tall, they run
            // from RiverY up to the deck.
            foreach (float p in new[] { 0.25f, 0.75f })
            {
                float z = Mathf.Lerp(near, far, p);
                foreach (float side in new[] { -14f, 14f })
                    batches.For(mats.Concrete).AddBox(new Vector3(x + side, 21.4f, z), Quaternion.identity,
                        new Vector3(5f, 47.2f, 8f), 6f, false, default);
            }
        }

        /// <summary>
        /// Filler: low blocks on a grid inside the loop, and taller blocks and
        /// towers (some with neon trim) to the west, kept clear of the road and
        /// of everything already placed.
        /// </summary>
        void BuildFiller()
        {
            // Inner grid every 30 m from x -60 to 1700 and z -80 to 1300, with 18% of cells left
            // empty.
            for (float x = -60f; x < 1700f; x += 30f)
                for (float z = -80f; z < 1300f; z += 30f)
                {
                    if (Chance(0.18)) continue;
                    Vector3 c = new Vector3(x + Range(-4f, 4f), GroundY, z + Range(-4f, 4f));
                    Vector3 size = new Vector3(Range(12f, 22f), Range(6f, 13f), Range(12f, 22f));
                    float radius = Mathf.Max(size.x, size.z) * 0.6f;
                    // A block needs dry land, a free disc, and road clearance of its radius plus
                    // 12 m.
                    if (!OnLand(c) || RoadClearance(c) < radius + 12f || !Free(c, radius)) continue;
                    Material m = Chance(0.6) ? mats.Facades[rng.Next(mats.Facades.Length)] : stucco;
                    batches.For(m).AddBox(c + Vector3.up * (size.y * 0.5f), Quaternion.Euler(0f, Range(-3f, 3f), 0f),
                        size, m == stucco ? 4f : 32f, false, default);
                    Take(c, radius);
                }

            // Western grid every 60 m from x -1300 to -60, with larger jitter and 20% of cells
            // skipped.
            for (float x = -1300f; x < -60f; x += 60f)
                for (float z = -200f; z < 1500f; z += 60f)
                {
                    if (Chance(0.2)) continue;
                    Vector3 c = new Vector3(x + Range(-8f, 8f), GroundY, z + Range(-8f, 8f));
                    // A quarter of these are towers of 110 to 210 m, and the rest are 30 to 100 m.
                    Vector3 size = new Vector3(Range(24f, 40f), Chance(0.25) ? Range(110f, 210f) : Range(30f, 100f),
                                               Range(24f, 40f));
                    float radius = Mathf.Max(size.x, size.z) * 0.6f;
                    // The taller western blocks keep their radius plus 25 m from the road.
                    if (!OnLand(c) || RoadClearance(c) < radius + 25f || !Free(c, radius)) continue;
                    Quaternion rot = Quaternion.Euler(0f, Range(-3f, 3f), 0f);
                    batches.For(mats.Facades[rng.Next(mats.Facades.Length)]).AddBox(c + Vector3.up * (size.y * 0.5f),
                        rot, size, 32f, false, new Vector2(rng.Next(8) / 8f, rng.Next(8) / 8f));
                    // Half of the blocks above 60 m get a neon crown just below the roof.
                    if (size.y > 60f && Chance(0.5))
                    {
                        // Neon crown and corner lines on the taller towers
                        MeshBuilder trim = unlitBatches.For(mats.RailMagenta);
                        trim.AddBox(c + Vector3.up * (size.y - 1.5f), rot,
                            new Vector3(size.x + 0.3f, 0.35f, size.z + 0.3f), 1f, true, default);
                        // Corner lines at all four corners, turned with the block. Each is centred
                        // at 60% of the height and is 80% tall, so it spans 20% to 100% of the
                        // height.
                        foreach (var (sx, sz) in new[] { (-1f, -1f), (1f, -1f), (1f, 1f), (-1f, 1f) })
                            trim.AddBox(c + rot * new Vector3(sx * (size.x * 0.5f + 0.1f), 0f, sz * (size.z * 0.5f + 0.1f))
                                        + Vector3.up * (size.y * 0.6f), rot,
                                        new Vector3(0.3f, size.y * 0.8f, 0.3f), 1f, true, default);
                    }
                    Take(c, radius);
                }
        }
    }
}
