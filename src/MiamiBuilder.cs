/*
 * Builds a seeded Miami scene around the track spline. Build runs the fixed sequence of Build
 * steps and then calls Finish with MaxLights. Ground, the bay and the beach come first, then the
 * bridge structures, districts, props, and animated yachts and pelicans. Placement shares the
 * taken list of circular footprints: Free tests a spot against every footprint recorded so far and
 * Take records a new one, so steps that run earlier claim space first. RoadClearance keeps objects
 * off the road. Most geometry goes into material-keyed batches, and each blinking or moving prop
 * is emitted as its own object with a Blink, Hauler or Soar component.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZalveZo
{
    // The Miami world: pastel art-deco hotels with neon along Ocean Drive, café tables, classic cars
    // and palms, a beach with lifeguard towers and surf, downtown towers inland, and a bay past the
    // causeway with cruise ships, yachts, pelicans and channel markers.
    public class MiamiBuilder : TracksideBuilder
    {
        /// <summary>
        /// Mainland ground height. It is also the ground height of the beach strip, where the sand
        /// falls from this height at SandWest to -0.6 at BeachEast.
        /// </summary>
        const float LandY = 1.85f;           // mainland top
        /// <summary>
        /// East edge of the mainland ground. The mainland seawall stands at this x, and the
        /// bayfront palms, the magenta strip and the iguanas are placed just west of it.
        /// </summary>
        const float MainlandEdge = 190f;
        /// <summary>
        /// The beach land runs east to west as ground from BeachWest to ParkWest (485 m), then
        /// grass to SandWest (65 m), then a sand slope to BeachEast (70 m).
        /// </summary>
        const float BeachWest = 2850f, BeachEast = 3470f;
        /// <summary>
        /// North-south extent shared by the beach ground, the grass, the sand, the beach seawall
        /// and the breakers.
        /// </summary>
        const float BeachSouth = -1500f, BeachNorth = 4300f;
        const float ParkWest = 3335f;
        const float SandWest = 3400f;
        /// <summary>
        /// Distance between lamp posts along the track. The same value is also passed as the range
        /// of the bridge pier lights.
        /// </summary>
        const float LampSpacing = 45f;
        /// <summary>
        /// Passed to Finish as the last call of Build.
        /// </summary>
        const int MaxLights = 280;

        /// <summary>
        /// One entry is drawn per hotel for its vertical marquee. Longer names get smaller glyphs
        /// through the tsize formula in PlaceHotel.
        /// </summary>
        static readonly string[] HotelNames =
        { "FLAMINGO", "CORAL", "PALMS", "SEABREEZE", "STARLITE", "SUNSET", "LAGOON", "HIBISCUS",
          "PELICAN", "SANDS", "OCEANA", "MOONLIGHT", "PARADISE", "SEAGULL", "TROPIC", "MARINA",
          "ROSE", "NEPTUNE" };

        /// <summary>
        /// Words for small signs. Callers pass a count that they derive from how much facade width
        /// the glyphs can fill.
        /// </summary>
        static readonly string[] StreetWords =
        { "HOTEL", "CAFE", "BAR", "COCKTAILS", "MOJITOS", "CUBAN CAFE", "OPEN", "DANCING",
          "LIVE MUSIC", "SUSHI", "GELATO", "TACOS", "ROOFTOP", "VACANCY", "LOUNGE", "SEAFOOD",
          "PIZZA", "SALSA", "JAZZ", "GALLERY" };

        /// <summary>
        /// Words for the large horizontal titles near the tops of the road-facing downtown towers.
        /// </summary>
        static readonly string[] TowerWords =
        { "MIAMI", "BISCAYNE", "BAYFRONT", "MERIDIAN", "SOLARIS", "HORIZON", "BAYSIDE", "MARQUIS" };

        /// <summary>
        /// Scene materials created once in the constructor and shared by every batch that uses
        /// them.
        /// </summary>
        readonly Material sand, grass, frond, trunk, pastel, sea, hull;
        readonly Material[] carPaints;
        readonly Material chrome;
        readonly Material candle;
        /// <summary>
        /// Footprints as (xz centre, radius). Only Take adds to this list and nothing removes from
        /// it, so Free scans every earlier claim each time it is called.
        /// </summary>
        readonly List<(Vector2 at, float clear)> taken = new List<(Vector2, float)>();

        /// <summary>
        /// Passes "Miami" to the base and builds the scene's own materials. The candle is a copy of
        /// LaneLight with an orange emissive colour scaled by 30, so changing its colour leaves the
        /// shared LaneLight material untouched.
        /// </summary>
        public MiamiBuilder(TrackSpline track, WorldMaterials mats, Transform parent, int seed)
            : base(track, mats, parent, seed, "Miami")
        {
            surfTint = new Color(0.9f, 0.88f, 0.92f);     // warmer deck
            sand = WorldMaterials.Plain(mats.Metal, new Color(0.16f, 0.13f, 0.11f), 0.55f, "Sand", 0f, 0.4f);
            grass = WorldMaterials.Plain(mats.Metal, new Color(0.02f, 0.04f, 0.022f), 0.45f, "Grass", 0f);
            frond = WorldMaterials.Plain(mats.Metal, new Color(0.015f, 0.045f, 0.022f), 0.4f, "Frond", 0f);
            trunk = WorldMaterials.Plain(mats.Metal, new Color(0.07f, 0.06f, 0.05f), 0.35f, "PalmTrunk", 0f);
            pastel = WorldMaterials.Plain(mats.Metal, new Color(0.5f, 0.44f, 0.46f), 0.5f, "Pastel", 0f, 0.3f);
            sea = WorldMaterials.Plain(mats.Metal, new Color(0.006f, 0.006f, 0.012f), 0.94f, "Sea", 0f, 1f);
            hull = WorldMaterials.Plain(mats.Metal, new Color(0.45f, 0.45f, 0.47f), 0.6f, "ShipHull", 0f, 0.5f);
            carPaints = new[]
            {
                WorldMaterials.Plain(mats.Metal, new Color(0.15f, 0.45f, 0.42f), 0.8f, "CarTurquoise", 0.3f, 1f),
                WorldMaterials.Plain(mats.Metal, new Color(0.55f, 0.20f, 0.30f), 0.8f, "CarPink", 0.3f, 1f),
                WorldMaterials.Plain(mats.Metal, new Color(0.60f, 0.55f, 0.45f), 0.8f, "CarCream", 0.3f, 1f),
                WorldMaterials.Plain(mats.Metal, new Color(0.05f, 0.05f, 0.06f), 0.85f, "CarBlack", 0.4f, 1f),
            };
            chrome = WorldMaterials.Plain(mats.Metal, new Color(0.8f, 0.8f, 0.82f), 0.95f, "Chrome", 1f, 0f);
            // Copies LaneLight so the candle can carry its own emissive colour.
            candle = new Material(mats.LaneLight) { name = "Candle" };
            candle.SetColor("_EmissiveColor", new Color(1f, 0.6f, 0.3f) * 30f);
        }

        /// <summary>
        /// The order of the steps matters. Downtown, the port ships, the islets, the hotels and
        /// cars, and the Ocean Drive blocks all Take footprints before BuildIguanas and
        /// BuildSkyline test Free, so later towers and iguanas fill only the space that is left.
        /// The palm rows in BuildBayfront and BuildBeach skip the Free test.
        /// </summary>
        public void Build()
        {
            BuildGround();
            BuildSea(sea, -4000f, 9000f, -6000f, 8000f);
            BuildLamps();
            BuildBridge();
            BuildDrawbridge();
            BuildCauseway();
            BuildDowntown();
            BuildBayfront();
            BuildPort();
            BuildIslands();
            BuildOceanDrive();
            BuildBeach();
            BuildBay();
            BuildIguanas();
            BuildSkyline();
            // Final step, given the MaxLights cap, after every RequestLight call has been made.
            Finish(MaxLights);
        }

        // ---------------------------------------------------------------- queries

        float RoadClearance(Vector3 p)
        {
            // Uses the single nearest frame. The distance is measured in the xz plane only, then
            // reduced by the road half-width, so the result is negative inside the road. For
            // example, a point 20 m from the centreline of a road with HalfWidth 6 gives 14.
            TrackFrame f = track[track.ClosestIndex(p, -1, 50)];
            Vector2 d = new Vector2(p.x - f.Position.x, p.z - f.Position.z);
            return d.magnitude - f.HalfWidth;
        }

        /// <summary>
        /// Two circles overlap when their centre distance is less than the sum of their radii.
        /// Comparing squares avoids a square root, and circles that just touch count as free. For
        /// example, a claim at (0,0) with radius 10 and a test at (15,0) with radius 6 gives 225
        /// &lt; 256, so the spot is refused.
        /// </summary>
        bool Free(Vector3 c, float r)
        {
            Vector2 c2 = new Vector2(c.x, c.z);
            foreach (var (at, clear) in taken)
                if ((at - c2).sqrMagnitude < (r + clear) * (r + clear))
                    return false;
            return true;
        }

        /// <summary>
        /// Records the claim without checking it. PlaceHotel, the downtown loops, the Ocean Drive
        /// blocks and Ring call Free first. AddCruiseShip, BuildIslands and AddClassicCar record
        /// their claims without testing.
        /// </summary>
        void Take(Vector3 c, float r)
        {
            taken.Add((new Vector2(c.x, c.z), r));
        }

        /// <summary>
        /// Returns an index rather than a material, because AddSignPanel takes the index while
        /// other callers look up mats.Neon with it.
        /// </summary>
        int RandomNeon() => rng.Next(mats.Neon.Length);

        /// <summary>
        /// Draws a flat emissive bar as one quad with the solid glyph, facing along normal with the
        /// given width and height.
        /// </summary>
        void Strip(Material neon, Vector3 center, Vector3 normal, Vector3 up, float width, float height)
        {
            unlitBatches.For(neon).AddFacingQuad(center, normal, up, width, height, GlyphAtlas.Solid);
        }

        // ---------------------------------------------------------------- ground

        void BuildGround()
        {
            // Mainland to the horizon, cut at the bay.
            void Seawall(float x, float z0, float z1, float facing)
            {
                // The wall is a vertical quad from LandY down 3.85 m to about -2.0. The vertex
                // order is reversed when facing is not positive, so the wall's front face turns
                // toward the other side.
                Vector3 top = new Vector3(x, LandY, z0), top2 = new Vector3(x, LandY, z1);
                Vector3 drop = Vector3.down * 3.85f;
                MeshBuilder cb = batches.For(mats.Concrete);
                if (facing > 0f)
                    cb.AddQuad(top + drop, top, top2, top2 + drop, Rect.zero);
                else
                    cb.AddQuad(top2 + drop, top2, top, top + drop, Rect.zero);
            }
            MeshBuilder g = batches.For(mats.Ground);
            // Mainland tiles span x -4000 to 190 and z -3500 to 2000, followed by an east-facing
            // wall at MainlandEdge.
            AddGroundTiles(g, -4000f, MainlandEdge, -3500f, 2000f, LandY, 8f);
            Seawall(MainlandEdge, -3500f, 2000f, 1f);
            // The island after the causeway bend, seen across the water.
            AddGroundTiles(g, 380f, 1450f, -470f, -80f, 1.5f, 8f);

            // Beach: ground, then a grass strip beneath the palm row, then sand sloping to the surf.
            AddGroundTiles(g, BeachWest, ParkWest, BeachSouth, BeachNorth, LandY, 8f);
            // The grass strip fills ParkWest to SandWest under the palm row that BuildBeach
            // places.
            AddGroundTiles(batches.For(grass), ParkWest, SandWest, BeachSouth, BeachNorth, LandY, 8f);
            MeshBuilder sb = batches.For(sand);
            // The sand is laid in 250 m bands along z. Each quad falls from LandY at SandWest to
            // -0.6 at BeachEast. u runs 0 to 8 across the slope and v is z/8, so the texture
            // continues from one band to the next. The 5800 m span ends in a clipped 50 m band.
            for (float z = BeachSouth; z < BeachNorth; z += 250f)
            {
                float z1 = Mathf.Min(z + 250f, BeachNorth);
                sb.AddQuad(new Vector3(SandWest, LandY, z), new Vector3(SandWest, LandY, z1),
                    new Vector3(BeachEast, -0.6f, z1), new Vector3(BeachEast, -0.6f, z),
                    new Vector2(0f, z / 8f), new Vector2(0f, z1 / 8f),
                    new Vector2(8f, z1 / 8f), new Vector2(8f, z / 8f));
            }
            // The beach's west wall faces the opposite way (facing -1), toward the bay between the
            // beach and the mainland.
            Seawall(BeachWest, BeachSouth, BeachNorth, -1f);
        }

        // ---------------------------------------------------------------- lamps

        void BuildLamps()
        {
            // Starts at 1 so the first non-beachfront post flips to the left side.
            int side = 1;
            // Starts 20 m into the track and stops 10 m before its end.
            for (float d = track.FirstDistance + 20f; d < track.LastDistance - 10f; d += LampSpacing)
            {
                TrackFrame f = track.FrameAt(d);
                // The continue runs before side is updated, so skipping the drawbridge span does
                // not break the alternation of the posts around it.
                if (OnDrawbridge(f.Distance)) continue;
                // Posts alternate sides; on the beachfront where the right side faces east
                // they stay on that side.
                side = f.Zone == TrackZone.Beachfront && Flat(f.Right).x > 0.5f ? 1 : -side;
                // When the frame's right vector points mostly east, for example Right of about
                // (1,0,0) with x > 0.5, side is forced to 1 every time instead of flipping.
                // Elsewhere side alternates -1, 1, -1 and so on.
                AddLampPost(f, side, mats.RailCyan, WorldMaterials.PinkPalette[2], 8f, 9000f);
            }
        }

        // ---------------------------------------------------------------- bridge

        void BuildBridge()
        {
            MeshBuilder span = batches.For(mats.Concrete);
            Material beaconMat = mats.RailMagenta;
            MeshBuilder rails = unlitBatches.For(beaconMat);

            // a and b become the first and last Bridge frame indices. Every frame between them is
            // treated as bridge, whatever its zone.
            int a = -1, b = -1;
            for (int i = 0; i < track.Count; i++)
                if (track[i].Zone == TrackZone.Bridge) { if (a < 0) a = i; b = i; }
            // Without any Bridge frame there is nothing to build.
            if (a < 0) return;

            // Guard rails each side.
            for (int i = a; i < b; i += 3)
            {
                // Rails run in three-frame segments, with the end clamped to b. A segment is
                // skipped when either end frame is marked Gap.
                TrackFrame x = track[i], y = track[Mathf.Min(i + 3, b)];
                if (x.Gap || y.Gap) continue;
                // Draws one rail on each side, 1.05 m beyond the road edge.
                for (int side = -1; side <= 1; side += 2)
                    rails.AddBeam(x.Lateral(side * (x.HalfWidth + 1.05f), -1.5f),
                        y.Lateral(side * (y.HalfWidth + 1.05f), -1.5f), 0.20f, Vector3.up);
            }

            // Piers are placed every 15 frames, from the first bridge frame up to and including b.
            for (int i = a; i <= b; i += 15)
            {
                TrackFrame f = track[i];
                // h is 1.5 m below the deck. Piers are skipped where h < 1.5, meaning the deck is
                // under 3 m high, and over the drawbridge span.
                float h = f.Position.y - 1.5f;
                if (h < 1.5f || OnDrawbridge(f.Distance)) continue;
                Quaternion face = Quaternion.LookRotation(Flat(f.Forward), Vector3.up);
                for (int side = -1; side <= 1; side += 2)
                {
                    Vector3 p = f.Lateral(side * (f.HalfWidth - 3f), 0f);
                    // Each column runs from -3 up to h. For example, with h = 10 the centre is at
                    // 3.5 and the height is 13, so it spans -3 to 10.
                    span.AddBox(new Vector3(p.x, (h - 3f) / 2f, p.z), face,
                        new Vector3(2.2f, h + 3f, 2.2f), 4f);
                }
                // The crossbeam spans the road width plus 1 m, with its top at h, so it sits just
                // under the deck.
                span.AddBox(new Vector3(f.Position.x, h - 0.7f, f.Position.z), face,
                    new Vector3(f.Width + 1f, 1.4f, 2.6f), 4f);
                // Offsets of 0, 45, 90 and so on from a, so one pier in three gets a light, placed
                // at 40% of the pier height.
                if ((i - a) % 45 == 0)
                    RequestLight(new Vector3(f.Position.x, h * 0.4f, f.Position.z),
                        WorldMaterials.PinkPalette[1], 26000f, LampSpacing, force: true);
            }
        }

        /// <summary>
        /// Deck distances for the drawbridge. The abutments at 2030 and 2144 and the leaf joints at
        /// 2075 and 2099 all fall inside it, and BuildLamps and the bridge piers skip this range.
        /// </summary>
        static bool OnDrawbridge(float d) => d > 2022f && d < 2152f;

        // The drawbridge: abutments at each end with pastel keeper's houses at the corners,
        // and two leaf joints with red stripes and flashers.
        void BuildDrawbridge()
        {
            MeshBuilder span = batches.For(mats.Concrete);
            MeshBuilder steel = batches.For(mats.Metal);
            // Each emissive material is a fresh copy of LaneLight, so its intensity (40 for the
            // flashers, 8 for the stripes, 5 for the windows) does not change the shared material.
            var red = new Material(mats.LaneLight) { name = "DrawbridgeRed" };
            red.SetColor("_EmissiveColor", new Color(1f, 0.04f, 0.04f) * 40f);
            var stripes = new Material(mats.LaneLight) { name = "DrawbridgeStripes" };
            stripes.SetColor("_EmissiveColor", new Color(1f, 0.04f, 0.04f) * 8f);
            var lit = new Material(mats.LaneLight) { name = "TenderWindows" };
            lit.SetColor("_EmissiveColor", new Color(1f, 0.75f, 0.80f) * 5f);

            // Both meshes collect parts across every loop below and are emitted once at the end,
            // as one object each.
            var redMesh = new MeshBuilder();      // red stripes
            var warmMesh = new MeshBuilder();     // warm windows and stripes
            // Abutments at each end, with a keeper's house at each corner.
            foreach (float at in new[] { 2030f, 2144f })
            {
                TrackFrame f = track.FrameAt(at);
                Vector3 fwd = Flat(f.Forward);
                Quaternion face = Quaternion.LookRotation(fwd, Vector3.up);
                // dir is +1 at the 2030 abutment and -1 at 2144, so +fwd*dir points toward the
                // span and -fwd*dir points away from it.
                float dir = at < 2075f ? 1f : -1f;
                float top = f.Position.y - 1.5f;
                Vector3 park = f.Position + fwd * dir * 6f;
                // The block is 6 m toward the span, 10 m wider than the road, 18 m long, and runs
                // from -3 up to 1.5 m below the road surface.
                span.AddBox(new Vector3(park.x, (top - 3f) / 2f, park.z), face,
                    new Vector3(f.Width + 10f, top + 3f, 18f), 4f);
                // Keeper's houses each side: pastel walls, a roof and a lit window band.
                for (int side = -1; side <= 1; side += 2)
                {
                    Vector3 p = f.Lateral(side * (f.HalfWidth + 4f), 0f) - fwd * dir * 4f;
                    // The house sits 4 m past the road edge and 4 m back from the abutment. Its
                    // centre is at road height plus 1.6, so the 3.6 m walls start 0.2 m below the
                    // road surface.
                    Vector3 hp = new Vector3(p.x, f.Position.y + 1.6f, p.z);
                    batches.For(pastel).AddBox(hp, face, new Vector3(4f, 3.6f, 5f), 2f);
                    span.AddBox(hp + Vector3.up * 2.1f, face, new Vector3(4.8f, 0.5f, 5.8f), 2f);
                    // At 4.06 m the window band is slightly wider than the 4 m walls, so it shows
                    // through on both sides.
                    warmMesh.AddBox(hp + Vector3.up * 0.4f, face, new Vector3(4.06f, 1.1f, 3.6f), 1f);
                    // A striped post beyond each house.
                    Vector3 end = f.Lateral(side * (f.HalfWidth + 0.8f), 0f) - fwd * dir * 10f;
                    steel.AddBeam(end, end + Vector3.up * 1.2f, 0.35f, fwd);
                    // Six 0.9 m segments stack above the 1.2 m post, with centres from 1.5 to 6.0
                    // m. Even segments go into the red mesh and odd ones into the warm mesh, which
                    // makes the alternating stripes.
                    for (int p9 = 0; p9 < 6; p9++)
                        (p9 % 2 == 0 ? redMesh : warmMesh).AddBox(
                            end + Vector3.up * (1.5f + p9 * 0.9f), face,
                            new Vector3(0.14f, 0.9f, 0.14f), 1f);
                }
            }

            // The leaf joints: a deck edge with red stripes and a flasher each side.
            foreach (float at in new[] { 2075f, 2099f })
            {
                TrackFrame f = track.FrameAt(at);
                // Uses the frame's own Up, so the joint follows the deck's tilt, unlike the
                // flat-facing abutments.
                Quaternion face = Quaternion.LookRotation(f.Forward, f.Up);
                span.AddBox(f.Position - f.Up * 0.75f, face,
                    new Vector3(f.Width + 2f, 1.5f, 0.4f), 2f);
                // The width plus 2 m is cut into eight cells with offsets from -0.4375 to 0.4375
                // of that width. Only the even cells are drawn, giving four red blocks with gaps
                // between them.
                for (int g = 0; g < 8; g++)
                {
                    float off = (g + 0.5f) / 8f - 0.5f;
                    if (g % 2 == 0)
                        redMesh.AddBox(f.Lateral(off * (f.Width + 2f), -0.35f), face,
                            new Vector3((f.Width + 2f) / 8f, 0.45f, 0.45f), 1f);
                }
                for (int side = -1; side <= 1; side += 2)
                {
                    Vector3 p = f.Lateral(side * (f.HalfWidth + 1.2f), 0f);
                    steel.AddBeam(p, p + f.Up * 2.4f, 0.20f, f.Forward);
                    // Each flasher is its own mesh and object so it can carry its own Blink. Both
                    // sides use a 1 s Period and On of .5, with Phase 0 on the left and .5 on the
                    // right.
                    var mesh = new MeshBuilder();
                    mesh.AddBox(p + f.Up * 2.7f, face, new Vector3(0.6f, 0.6f, 0.6f), 1f, true);
                    Blink b = mesh.Emit(root, "DrawbridgeFlasher", red).AddComponent<Blink>();
                    b.Period = 1f; b.On = .5f; b.Phase = side > 0 ? .5f : 0f;
                }
                // One forced red light per joint, centred over the road.
                RequestLight(f.Lateral(0f, 3f), new Color(1f, .1f, .08f), 9000f, 30f, force: true);
            }
            // Emitted after both loops, so every stripe and window from all four houses, posts and
            // joints ends up in these two objects.
            redMesh.Emit(root, "DrawbridgeStripes", stripes);
            warmMesh.Emit(root, "DrawbridgeLit", lit);
        }

        // ---------------------------------------------------------------- causeway

        // The low stretch over the bay: grass verges either side of the road and palms along it.
        void BuildCauseway()
        {
            MeshBuilder shore = batches.For(mats.Concrete);
            MeshBuilder ground = batches.For(grass);
            // Works on each segment i to i+1, and only where both ends are Causeway.
            for (int i = 0; i < track.SegmentCount; i++)
            {
                TrackFrame a = track[i], b = track[i + 1];
                if (a.Zone != TrackZone.Causeway || b.Zone != TrackZone.Causeway) continue;
                // A grass verge each side, with a concrete bank sloping down to the water under it.
                for (int side = -1; side <= 1; side += 2)
                {
                    // The verge top sits 0.3 m under the road. It runs flat for 5 m past the edge,
                    // then a concrete bank falls to -1.5 at 15 m out.
                    float above = a.Position.y - 0.3f, above2 = b.Position.y - 0.3f;
                    Vector3 Edge(TrackFrame f, float u, float y) { Vector3 v = f.Lateral(side * (f.HalfWidth + u), 0f); return new Vector3(v.x, y, v.z); }
                    Vector3 top0 = Edge(a, 0f, above), top1 = Edge(b, 0f, above2);
                    Vector3 foot0 = Edge(a, 5f, above), foot1 = Edge(b, 5f, above2);
                    Vector3 low0 = Edge(a, 15f, -1.5f), low1 = Edge(b, 15f, -1.5f);
                    // The vertex order is mirrored between the two sides, so both verges and both
                    // banks keep the same face orientation.
                    if (side > 0)
                    {
                        ground.AddQuad(top0, top1, foot1, foot0, Rect.zero);
                        shore.AddQuad(foot0, foot1, low1, low0, Rect.zero);
                    }
                    else
                    {
                        ground.AddQuad(foot0, foot1, top1, top0, Rect.zero);
                        shore.AddQuad(low0, low1, foot1, foot0, Rect.zero);
                    }
                }
            }
            // Walks the whole track in random 16 to 26 m steps and keeps only Causeway frames.
            // Each palm goes on a random side, 2.5 to 4.5 m past the edge and 0.4 m below the
            // road.
            for (float d = track.FirstDistance; d < track.LastDistance; d += Range(16f, 26f))
            {
                TrackFrame f = track.FrameAt(d);
                if (f.Zone != TrackZone.Causeway) continue;
                int side = Chance(.5) ? -1 : 1;
                Vector3 p = f.Lateral(side * (f.HalfWidth + Range(2.5f, 4.5f)), 0f);
                AddPalm(new Vector3(p.x, f.Position.y - 0.4f, p.z), Range(9f, 15f), trunk, frond);
            }
        }

        // ---------------------------------------------------------------- downtown

        void BuildDowntown()
        {
            // Begins a few metres in from the start and stops at the first frame that is not
            // Avenue. Downtown therefore only follows the stretch of Avenue at the very start of
            // the track.
            float d = track.FirstDistance + Range(0f, 10f);
            while (d < track.Length)
            {
                TrackFrame f = track.FrameAt(d);
                if (f.Zone != TrackZone.Avenue) break;
                float w = Range(24f, 44f), depth = Range(24f, 40f);
                // Buildings go on the road's left side: outward is the negated right vector and rc
                // is the left edge.
                Vector3 outward = -Flat(f.Right);
                Vector3 rc = f.Lateral(-f.HalfWidth, 0f);     // the frame, not MainlandEdge
                // The centre is set back by a 14 to 22 m gap plus half the depth. For example,
                // depth 30 with a gap of 18 puts it 33 m from the edge.
                Vector3 center = new Vector3(rc.x, 1.35f, rc.z) + outward * (Range(14f, 22f) + depth * 0.5f);
                // The clearance check refuses spots that come near another stretch of the track.
                // The footprint radius is 0.6 times the larger side.
                if (RoadClearance(center) > depth * .5f + 10f && Free(center, Mathf.Max(w, depth) * .6f))
                {
                    Quaternion rot = Quaternion.LookRotation(-outward, Vector3.up);
                    // About 35% of these become tall towers of 140 to 240 m, and the rest are 50
                    // to 130 m.
                    float h = Chance(.35) ? Range(140f, 240f) : Range(50f, 130f);
                    AddTower(center, rot, new Vector3(w, h, depth), .65);
                    Take(center, Mathf.Max(w, depth) * .6f);
                    // Signage faces the road.
                    Vector3 fasc = center - outward * (depth * .5f) + Vector3.up * 0.5f;
                    float size = Range(1.0f, 1.4f);
                    // Glyph count that fits 80% of the width. For example, w = 30 and size 1.2
                    // give floor((24 - 1.44) / 1.02) + 1 = 23.
                    int n = Mathf.FloorToInt((w * .8f - size * 1.2f) / (size * .85f)) + 1;
                    // Signs are skipped when fewer than three glyphs fit.
                    if (Chance(.8) && n >= 3)
                        AddSignPanel(fasc - outward * .3f + Vector3.up * Range(4.5f, 6f),
                            -outward, GlyphAtlas.Pick(StreetWords, n, rng), size, RandomNeon());
                    if (Chance(.4))
                    {
                        float tsize = Range(3f, 5f);
                        // Title length comes from 85% of the width. For example, w = 40 and tsize
                        // 4 give floor(34 / 3.4) = 10.
                        string title = GlyphAtlas.Pick(TowerWords,
                            Mathf.FloorToInt(w * .85f / (tsize * .85f)), rng);
                        CityBuilder.AddText(unlitBatches.For(mats.Neon[RandomNeon()]),
                            fasc - outward * .2f + Vector3.up * (h - tsize * 1.5f), -outward,
                            Vector3.up, title, tsize, horizontal: true);
                    }
                }
                // The walk advances by the building width plus a gap even when the spot was
                // refused, so a refusal leaves a hole in the row.
                d += w + Range(4f, 12f);
            }
            // Filler blocks further in so West isn't bare down the middle.
            for (float x = -1000f; x < -40f; x += 55f)
                for (float z = -1700f; z < 700f; z += 55f)
                {
                    // Filler grid on 55 m steps: 15% of cells are dropped, the others are jittered
                    // by ±8 m and need the radius plus 30 m of road clearance.
                    if (Chance(.15)) continue;
                    Vector3 center = new Vector3(x + Range(-8f, 8f), 1.35f, z + Range(-8f, 8f));
                    Vector3 s = new Vector3(Range(22f, 38f), 0f, Range(22f, 38f));
                    float r = Mathf.Max(s.x, s.z) * .6f;
                    if (RoadClearance(center) < r + 30f || !Free(center, r)) continue;
                    s.y = Chance(.2) ? Range(130f, 260f) : Range(30f, 120f);
                    AddTower(center, Quaternion.Euler(0f, Range(-3f, 3f), 0f), s, .35);
                    Take(center, r);
                }
        }

        // ---------------------------------------------------------------- bayfront park

        // Palms along the bayfront.
        void BuildBayfront()
        {
            // Palms fall in x -20 to 184, just west of MainlandEdge, at random 9 to 15 m steps in
            // z. They skip the Free test and are not recorded. The magenta box after the loop is
            // centred at z -850 with length 1700, so it covers z -1700 to 0.
            for (float z = -1700f; z < 30f; z += Range(9f, 15f))
            {
                Vector3 p = new Vector3(Range(-20f, 184f), LandY, z);
                if (RoadClearance(p) < 4f) continue;
                AddPalm(p, Range(9f, 16f), trunk, frond);
            }
            // A magenta strip running along the seawall.
            unlitBatches.For(mats.RailMagenta).AddBox(
                new Vector3(MainlandEdge - .5f, LandY + .5f, -850f), Quaternion.identity,
                new Vector3(.25f, .12f, 1700f), 1f, true);
        }

        // ---------------------------------------------------------------- port

        void BuildPort()
        {
            // Two cruise ships out in the channel.
            AddCruiseShip(new Vector3(760f, 0f, -150f), 300f);
            // Both ships sit at fixed spots out in the water, east of the mainland.
            AddCruiseShip(new Vector3(1120f, 0f, -330f), 270f);
        }

        /// <summary>
        /// The 90° yaw puts the ship's length along world x. The upper decks shift toward -x by 4%
        /// and 8% of the length, and the funnel by 25%. Take claims half the length as a radius
        /// without testing Free.
        /// </summary>
        void AddCruiseShip(Vector3 c, float length)
        {
            Quaternion rot = Quaternion.Euler(0f, 90f, 0f);
            MeshBuilder b = batches.For(hull);
            // The hull is 20 m tall, centred 4 m up, so it spans -6 to 14 around the water level.
            b.AddBox(c + Vector3.up * 4f, rot, new Vector3(36f, 20f, length), 8f, true);
            b.AddBox(c + new Vector3(-length * .04f, 22f, 0f), rot, new Vector3(32f, 16f, length * .78f), 8f, true);
            b.AddBox(c + new Vector3(-length * .08f, 33f, 0f), rot, new Vector3(26f, 6f, length * .5f), 8f, true);
            batches.For(mats.Metal).AddBox(c + new Vector3(-length * .25f, 42f, 0f), rot, new Vector3(10f, 12f, 16f), 4f, true);
            MeshBuilder lit = unlitBatches.For(mats.LaneLight);
            for (int side = -1; side <= 1; side += 2)
            {
                // After the yaw the ship's sides face ±z. Half of the 36 m hull width is 18.
                Vector3 n = new Vector3(0f, 0f, side);
                float z = 18f * side;
                // Cabin window bands on the upper decks.
                for (float y = 15.5f; y < 30f; y += 2.8f)
                    lit.AddFacingQuad(c + new Vector3(-length * .04f, y, z + side * .02f - side * 2f),
                        n, Vector3.up, length * .74f, .7f, GlyphAtlas.Solid);
                // A second band, lower, on the promenade decks.
                for (float y = 5f; y < 12f; y += 3f)
                    lit.AddFacingQuad(c + new Vector3(0f, y, z + side * .02f), n, Vector3.up,
                        length * .85f, .5f, GlyphAtlas.Solid);
                // The magenta strip sits just under the 14 m hull top.
                Strip(mats.RailMagenta, c + new Vector3(0f, 13.4f, z + side * .04f), n, Vector3.up, length * .95f, .35f);
            }
            Take(c, length * .5f);
        }

        // ---------------------------------------------------------------- bay islets

        void BuildIslands()
        {
            // Four fixed islet centres. An islet is skipped when the road comes within its size
            // plus 12 m.
            Vector3[] c = { new Vector3(1850f, 0f, 380f), new Vector3(2200f, 0f, -170f),
                new Vector3(2620f, 0f, 380f), new Vector3(1500f, 0f, -120f) };
            foreach (Vector3 at in c)
            {
                float size = Range(70f, 100f);
                if (RoadClearance(at) < size + 12f) continue;
                // A round grassy islet with a sandy shore, a pastel house with a neon strip,
                // a lit landing and palms.
                MeshBuilder ground = batches.For(grass), shore = batches.For(sand);
                // Twenty wedges. The grass top at 0.8 m reaches size - 8. Each grass quad repeats
                // the centre vertex, so it draws as a triangle. The shore ring falls from 0.8 at
                // size - 8 to -0.8 at size.
                for (int i = 0; i < 20; i++)
                {
                    float a0 = i * Mathf.PI * 2f / 20f, a1 = (i + 1) * Mathf.PI * 2f / 20f;
                    Vector3 d0 = new Vector3(Mathf.Cos(a0), 0f, Mathf.Sin(a0)), d1 = new Vector3(Mathf.Cos(a1), 0f, Mathf.Sin(a1));
                    Vector3 top = at + Vector3.up * 0.8f;
                    ground.AddQuad(top, top + d1 * (size - 8f), top + d0 * (size - 8f), top, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero, Vector3.up);
                    shore.AddQuad(top + d0 * (size - 8f), top + d1 * (size - 8f), at + d1 * size - Vector3.up * 0.8f, at + d0 * size - Vector3.up * 0.8f, Rect.zero);
                }
                // The house gets a random yaw of 0 to 90°. Every offset below is rotated by it so
                // the annex, strip and landing stay attached.
                Quaternion rot = Quaternion.Euler(0f, Range(0f, 90f), 0f);
                Vector3 foot = at + Vector3.up * 0.8f;
                batches.For(pastel).AddBox(foot + Vector3.up * 4f, rot, new Vector3(24f, 8f, 16f), 4f);
                batches.For(pastel).AddBox(foot + rot * new Vector3(10f, 6f, 0f), rot, new Vector3(10f, 4f, 12f), 4f);
                // The main house is 16 m deep, so -8.05 puts the strip just in front of its back
                // face, at the 8 m roof line.
                Strip(mats.Neon[RandomNeon()], foot + rot * new Vector3(0f, 8.1f, -8.05f), rot * Vector3.back, Vector3.up, 24f, .25f);
                // A flat cyan pad 16 m beyond the same face, facing up, with a forced light 2 m
                // above it.
                Vector3 near = foot + rot * new Vector3(0f, .05f, -16f);
                unlitBatches.For(mats.RailCyan).AddFacingQuad(near, Vector3.up, rot * Vector3.forward, 12f, 6f, GlyphAtlas.Solid);
                RequestLight(near + Vector3.up * 2f, WorldMaterials.PinkPalette[2], 6000f, 30f, force: true);
                for (int p = 0; p < 12; p++)
                {
                    // Palms are spread at random radii from 18 to size - 12 and are not recorded
                    // as footprints.
                    float a = Range(0f, Mathf.PI * 2f), r = Range(18f, size - 12f);
                    AddPalm(at + new Vector3(Mathf.Cos(a) * r, 0.8f, Mathf.Sin(a) * r), Range(8f, 14f), trunk, frond);
                }
                // Claims the whole islet after building it.
                Take(at, size);
            }
        }

        // ---------------------------------------------------------------- ocean drive

        void BuildOceanDrive()
        {
            // Art-deco hotels along the beachfront, on the side away from the sea.
            for (int side = -1; side <= 1; side += 2)
            for (float d = track.Length * .5f; d < track.LastDistance - 5f; )
            {
                TrackFrame f = track.FrameAt(d);
                if (f.Zone != TrackZone.Beachfront) { d += 10f; continue; }
                float frontage = Range(22f, 38f);
                // Skips the side whose outward direction points east. For example, with Right =
                // (1,0,0), side 1 gives 1 > .5 and is skipped. The frontage is still consumed, so
                // the spacing along the road is the same on both sides.
                if (!(Flat(f.Right).x * side > .5f))
                    PlaceHotel(f, side, frontage, Range(22f, 28f), Range(11f, 20f));
                d += frontage + Range(1f, 4f);
            }
            // Inland of the drive: a block of low buildings with the odd taller one.
            for (float x = 2870f; x < 3295f; x += 48f)
                for (float z = -1200f; z < 4000f; z += 48f)
                {
                    if (Chance(.2)) continue;
                    Vector3 c = new Vector3(x + Range(-6f, 6f), 1.35f, z + Range(-6f, 6f));
                    Vector3 s = new Vector3(Range(20f, 34f), 0f, Range(20f, 34f));
                    float r = Mathf.Max(s.x, s.z) * .6f;
                    if (RoadClearance(c) < r + 22f || !Free(c, r)) continue;
                    s.y = Chance(.15) ? Range(60f, 140f) : Range(12f, 40f);
                    AddTower(c, Quaternion.Euler(0f, Range(-2f, 2f), 0f), s, .3);
                    Take(c, r);
                }
        }

        /// <summary>
        /// Returns before drawing anything if the lot is too near the road or already claimed.
        /// Otherwise it claims the lot first, so the cars and tables added below stay inside an
        /// area this hotel owns.
        /// </summary>
        void PlaceHotel(TrackFrame f, int side, float frontage, float depth, float height)
        {
            Vector3 fwd = Flat(f.Forward), outward = Flat(f.Right) * side;
            Vector3 rc = f.Lateral(side * f.HalfWidth, 0f);
            // Set back from the kerb.
            float setback = Range(7f, 11f);
            // The centre lies past the kerb by the setback plus half the depth. The base height
            // 1.35 matches the other building centres.
            Vector3 center = new Vector3(rc.x, 1.35f, rc.z) + outward * (setback + depth * .5f);
            float r = Mathf.Max(frontage, depth) * .55f;
            if (RoadClearance(center) < depth * .5f + 5f || !Free(center, r)) return;
            Take(center, r);

            Vector3 inward = -outward;
            Quaternion rot = Quaternion.LookRotation(inward, Vector3.up);
            // Horizontal unit vector along the frontage, used to spread the tables, the tower and
            // the sign across the facade.
            Vector3 right = Vector3.Cross(Vector3.up, inward).normalized;
            float sand0 = 1.35f;
            // Centre of the road-facing front wall at ground level. Most parts below are placed
            // from this point.
            Vector3 front = new Vector3(center.x, sand0, center.z) + inward * (depth * .5f);
            Material neon = mats.Neon[RandomNeon()];

            // Facade, pastel cornice, a stepped parapet and floor bands.
            batches.For(mats.Facades[rng.Next(mats.Facades.Length)]).AddBox(center + Vector3.up * height * .5f, rot,
                new Vector3(frontage, height, depth), 32f, uvOffset: new Vector2(rng.Next(8) / 8f, rng.Next(8) / 8f));
            // The cornice is 2.4 m tall with its top at the roof, pushed 0.3 m out from the wall.
            batches.For(pastel).AddBox(front + Vector3.up * (height - 1.2f) - inward * .3f, rot,
                new Vector3(frontage + .4f, 2.4f, 1.2f), 2f, true);
            // The parapet is half the frontage wide and rises above the roof.
            batches.For(pastel).AddBox(front + Vector3.up * (height + .9f) - inward * 2f, rot,
                new Vector3(frontage * .5f, 1.8f, 3f), 2f, true);
            // Floor bands every 3.4 m from 4.4 up to 2.5 m under the roof. For example, height 15
            // gives bands at 4.4, 7.8 and 11.2.
            for (float y = 4.4f; y < height - 2.5f; y += 3.4f)
                batches.For(pastel).AddBox(front + Vector3.up * y + inward * .45f, rot,
                    new Vector3(frontage * .92f, .18f, .9f), 2f, true);

            // Marquee tower with the hotel's name in neon.
            float th = height + Range(5f, 9f);
            // The tower is shifted up to ±15% of the frontage sideways so it does not always sit
            // in the centre.
            Vector3 towerBase = front + right * Range(-.15f, .15f) * frontage + inward * .9f;
            // The box is centred at th/2 + 1.5 with height th - 3, so it spans 3 to th above the
            // front.
            batches.For(pastel).AddBox(towerBase + Vector3.up * (th * .5f + 1.5f), rot,
                new Vector3(2.8f, th - 3f, 1.8f), 2f, true);
            string name = HotelNames[rng.Next(HotelNames.Length)];
            // Fits the vertical name into the tower, with a cap of 1.9. For example, th = 24 and
            // FLAMINGO give 18 / 9.7 ≈ 1.86. ROSE gives about 3.5, which is capped to 1.9.
            float tsize = Mathf.Min(1.9f, (th - 6f) / (name.Length * 1.15f + .5f));
            // The tower is 1.8 m deep, so 0.92 puts the text 0.02 m in front of its face.
            Vector3 tf = towerBase + inward * .92f;
            CityBuilder.AddText(unlitBatches.For(neon), tf + Vector3.up * (th * .5f + 1.5f), inward, Vector3.up,
                name, tsize, horizontal: false);
            // Neon strips on the tower top, the cornice, the ground floor and the corners.
            Strip(neon, tf + Vector3.up * (th + .1f), inward, Vector3.up, 2.8f, .18f);
            Strip(neon, front + Vector3.up * (height - .1f) + inward * .32f, inward, Vector3.up, frontage + .4f, .16f);
            Strip(neon, front + Vector3.up * 4.1f + inward * .02f, inward, Vector3.up, frontage, .14f);
            foreach (float side2 in new[] { -.5f, .5f })
                Strip(neon, front + right * (side2 * frontage) + Vector3.up * (height * .5f) + inward * .03f, inward, Vector3.up, .16f, height);
            // A sign by the entrance.
            AddSignPanel(front + inward * .25f + Vector3.up * 3.2f + right * (frontage * .3f), inward, Chance(.6) ? "HOTEL" : GlyphAtlas.Pick(StreetWords, 8, rng), .75f, RandomNeon());
            // An awning over the entrance.
            Vector3 ag = front + inward * 1.6f + Vector3.up * 3.1f;
            batches.For(mats.Metal).AddBox(ag, Quaternion.LookRotation(inward) * Quaternion.Euler(-10f, 0f, 0f),
                new Vector3(frontage * .85f, .08f, 3.2f), 1f, true);
            // Finds the neon's index in mats.Neon and reads the colour at that index from
            // mats.NeonColors, so the two arrays must line up. This light is not forced.
            RequestLight(front + inward * 4f + Vector3.up * 3.5f, mats.NeonColors[System.Array.IndexOf(mats.Neon, neon)], 7000f, 22f);

            // Café tables along the frontage, each with a candle and diners either side.
            int n = Mathf.FloorToInt(frontage * .8f / 3f);
            // n = floor(frontage × 0.8 / 3), so a 30 m frontage gets 8 tables spread evenly across
            // the middle 80%.
            for (int c = 0; c < n; c++)
            {
                Vector3 at = front + inward * Range(1.2f, 2.6f) + right * ((c + .5f) / n - .5f) * frontage * .8f;
                batches.For(mats.Metal).AddBeam(at, at + Vector3.up * 0.75f, 0.05f, inward);
                batches.For(mats.Metal).AddBox(at + Vector3.up * .76f, rot, new Vector3(.8f, .04f, .8f), 1f, true);
                // The candle uses the orange material built in the constructor and sits on the
                // table top.
                unlitBatches.For(candle).AddBox(at + Vector3.up * .84f, Quaternion.identity,
                    new Vector3(0.06f, 0.12f, 0.06f), 1f, true);
                // A diner sits 0.7 m to each side of the table, and each seat is empty 30% of the
                // time. The body uses a car paint, the head is concrete and the seat is metal.
                foreach (float s in new[] { -1f, 1f })
                {
                    if (Chance(.3)) continue;
                    Vector3 p = at + right * (s * .7f);
                    Quaternion down = Quaternion.LookRotation(-right * s);
                    batches.For(carPaints[rng.Next(carPaints.Length)]).AddBox(p + Vector3.up * .95f, down,
                        new Vector3(.45f, .65f, .3f), 1f, true);
                    batches.For(mats.Concrete).AddBox(p + Vector3.up * 1.45f, down,
                        new Vector3(.22f, .26f, .24f), 1f, true);
                    batches.For(mats.Metal).AddBox(p + Vector3.up * .45f, down,
                        new Vector3(.45f, .06f, .45f), 1f, true);
                }
            }

            // Classic convertibles parked at the kerb.
            for (int c = 0; c < 2; c++)
            {
                // Up to two cars, each dropped 35% of the time. They sit 1.6 m past the kerb line
                // toward the hotel, about 0.225 × frontage either side of centre, facing a random
                // way along the road.
                if (Chance(.35)) continue;
                Vector3 p = rc + outward * 1.6f + fwd * ((c - .5f) * frontage * .45f);
                AddClassicCar(new Vector3(p.x, LandY, p.z),
                    Quaternion.LookRotation(fwd * (Chance(.5) ? 1f : -1f)));
            }
        }

        void AddClassicCar(Vector3 at, Quaternion rot)
        {
            // Maps a car-local point (x across, z along a 5.4 m body) through the rotation to a
            // world position.
            Vector3 P(float x, float y, float z) => at + rot * new Vector3(x, y, z);
            MeshBuilder paint = batches.For(carPaints[rng.Next(carPaints.Length)]);
            paint.AddBox(P(0f, .6f, 0f), rot, new Vector3(2f, .6f, 5.4f), 2f, true);
            // Cabin and tail fins.
            paint.AddBox(P(0f, 1.15f, -.3f), rot, new Vector3(1.75f, .55f, 2.3f), 2f, true);
            // The fins stand near the rear at z = -2.3, tilted by 20°.
            foreach (float s in new[] { -.85f, .85f })
                paint.AddBox(P(s, 1.05f, -2.3f), rot * Quaternion.Euler(-20f, 0f, 0f),
                    new Vector3(.12f, .45f, .9f), 1f, true);
            // Chrome bumpers and side trim.
            MeshBuilder chr = batches.For(chrome);
            chr.AddBox(P(0f, .38f, 2.75f), rot, new Vector3(2.05f, .18f, .12f), 1f, true);
            chr.AddBox(P(0f, .38f, -2.75f), rot, new Vector3(2.05f, .18f, .12f), 1f, true);
            foreach (float s in new[] { -1.01f, 1.01f })
                chr.AddBox(P(s, .62f, 0f), rot, new Vector3(.03f, .06f, 4.8f), 1f, true);
            // Blackwall tyres.
            MeshBuilder tyre = batches.For(mats.Metal);
            foreach (var (x, z) in new (float, float)[] { (-.95f, 1.7f), (.95f, 1.7f), (-.95f, -1.7f), (.95f, -1.7f) })
                tyre.AddBox(P(x, .35f, z), rot, new Vector3(.25f, .7f, .7f), 1f, true);
            // Twin headlights (lit) and tail lamps.
            foreach (float s in new[] { -.7f, .7f })
            {
                unlitBatches.For(mats.LaneLight).AddBox(P(s, .7f, 2.71f), rot,
                    new Vector3(.3f, .2f, .04f), 1f, true);
                unlitBatches.For(mats.RailMagenta).AddBox(P(s, .75f, -2.72f), rot,
                    new Vector3(.25f, .15f, .04f), 1f, true);
            }
            // A 3 m radius is claimed without testing Free.
            Take(at, 3f);
        }

        // ---------------------------------------------------------------- beach

        void BuildBeach()
        {
            // Palm row along the grass strip, the seaward ones stepping down the sand; a few
            // near the road get a small light.
            for (float z = -1400f; z < 4200f; z += Range(7f, 12f))
            {
                // x runs from 3338 to 3425 across the grass and the first 25 m of sand. Sand palms
                // are lowered along the slope. For example, x = 3425 gives t = 25/70 ≈ 0.36 and y
                // ≈ 0.97.
                Vector3 p = new Vector3(Range(3338f, 3425f), LandY, z);
                if (RoadClearance(p) < 3f) continue;
                if (p.x > SandWest)
                    p.y = Mathf.Lerp(LandY, -.6f, (p.x - SandWest) / 70f);
                AddPalm(p, Range(10f, 17f), trunk, frond);
                // Only palms within 14 m of the road can get a light, at a 12% chance, and it is
                // not forced.
                if (RoadClearance(p) < 14f && Chance(.12))
                    RequestLight(p + Vector3.up * .6f, WorldMaterials.PinkPalette[1], 1800f, 12f);
            }

            // Lifeguard towers on stilts, pastel huts with a neon band, spaced along the beach.
            for (float z = -1250f; z < 4100f; z += Range(220f, 320f))
            {
                // 28 m onto the 70 m slope, which is 0.4 of the way, so the base height, about
                // 0.87, matches the sand surface.
                Vector3 c = new Vector3(3428f, Mathf.Lerp(LandY, -.6f, 0.4f), z);
                Quaternion rot = Quaternion.Euler(0f, 90f, 0f);
                // Four 2.4 m legs at ±1.3 m, with the hut centred 3.9 m above the base.
                foreach (var (x, zz) in new[] { (-1.3f, -1.3f), (1.3f, -1.3f), (1.3f, 1.3f), (-1.3f, 1.3f) })
                    batches.For(mats.Metal).AddBeam(c + new Vector3(x, 0f, zz), c + new Vector3(x, 2.4f, zz), .15f, Vector3.forward);
                Vector3 deck = c + Vector3.up * 3.9f;
                batches.For(pastel).AddBox(deck, rot, new Vector3(3.6f, 3f, 3.4f), 1f, true);
                batches.For(mats.Metal).AddBox(deck + Vector3.up * 1.7f, rot, new Vector3(4.2f, .25f, 4f), 1f, true);
                Material neon = mats.Neon[RandomNeon()];
                // One neon band on each side, 1.82 m out from the hut centre so it sits just
                // beyond the walls. The light colour is found from the same neon index.
                foreach (Vector3 n in new[] { Vector3.right, Vector3.left, Vector3.forward, Vector3.back })
                    Strip(neon, deck + Vector3.up * 1.45f + n * 1.82f, n, Vector3.up, 3.6f, .12f);
                RequestLight(deck + Vector3.up * 3f, mats.NeonColors[System.Array.IndexOf(mats.Neon, neon)], 4000f, 18f, force: true);
            }

            // Breakers along the shoreline.
            Material spray = new Material(mats.Spray) { name = "BeachSurf" };
            // Tints a copy of the Spray material so the shared one keeps its settings.
            spray.SetColor("_Tint", new Color(1f, .8f, .9f, 1f));
            spray.SetFloat("_Intensity", 12f);
            // Breakers every 60 to 90 m along the east edge of the sand, up to 8 m inside it.
            for (float z = BeachSouth; z < BeachNorth; z += Range(60f, 90f))
                CreateBreaker(
                    new Vector3(BeachEast - Range(0f, 8f), 0.2f, z),
                    Range(1.3f, 1.7f), Range(28f, 40f), Vector3.forward, spray, false, .3f);
        }

        // ---------------------------------------------------------------- the bay off the causeway

        void BuildBay()
        {
            // The stretch of track over the water: causeway and bridge.
            float bayStart = -1f, bayEnd = -1f;
            // Scans every 10 m for the first and last Causeway or Bridge frames. Everything
            // between them counts as bay, including the drawbridge.
            for (float d = track.FirstDistance; d < track.LastDistance; d += 10f)
            {
                TrackZone z = track.FrameAt(d).Zone;
                if (z == TrackZone.Causeway || z == TrackZone.Bridge)
                {
                    if (bayStart < 0f) bayStart = d;
                    bayEnd = d;
                }
            }
            // Without causeway or bridge frames there is no bay to decorate.
            if (bayStart < 0f) return;

            // Channel markers either side of the road, each beacon blinking out of phase.
            var marker = new Material(mats.LaneLight) { name = "ChannelMarker" };
            marker.SetColor("_EmissiveColor", WorldMaterials.PinkPalette[1] * 40f);
            // A marker pair every 110 m, each 28 to 38 m out from the road edge, standing in the
            // water on a 4 m pole from -1.
            for (float d = bayStart; d < bayEnd; d += 110f)
            {
                TrackFrame f = track.FrameAt(d);
                foreach (int side in new[] { -1, 1 })
                {
                    Vector3 p = f.Lateral(side * (f.HalfWidth + Range(28f, 38f)), 0f);
                    Vector3 foot = new Vector3(p.x, -1f, p.z);
                    batches.For(mats.Metal).AddBeam(foot, foot + Vector3.up * 4f, .25f, Vector3.forward);
                    batches.For(pastel).AddBox(foot + Vector3.up * 3.4f, Quaternion.Euler(0f, LampSpacing, 0f),
                        new Vector3(1.2f, 1.2f, .1f), 1f, true);
                    // Each beacon is its own object so it can carry its own Blink.
                    var tip = new MeshBuilder();
                    tip.AddBox(foot + Vector3.up * 4.4f, Quaternion.identity,
                        new Vector3(.9f, .9f, .9f), 1f, true);
                    Blink b = tip.Emit(root, "ChannelMarker", marker).AddComponent<Blink>();
                    // Phase steps by 0.4 per marker along the road, and the right side adds 1.2,
                    // so neighbouring beacons do not flash together.
                    b.Period = 2.5f; b.On = .5f; b.Phase = d / 110f * .4f + (side > 0 ? 1.2f : 0f);
                }
            }

            // Yachts cruising up and down the bay, cabin windows lit.
            var yachtLit = new Material(mats.LaneLight) { name = "YachtWindows" };
            yachtLit.SetColor("_EmissiveColor", new Color(1f, .8f, .85f) * 6f);
            // Six yachts, each based on a frame at least 100 m in from either end of the bay.
            for (int i = 0; i < 6; i++)
            {
                TrackFrame f = track.FrameAt(Range(bayStart + 100f, bayEnd - 100f));
                Vector3 away = Flat(f.Right) * (Chance(.5) ? 1f : -1f);
                // Each yacht is its own moving object, so its parts are built around the local
                // origin and marked non-static.
                var hull = new GameObject("Yacht");
                hull.transform.SetParent(root, false);
                float L = Range(18f, 34f);
                var mesh = new MeshBuilder();
                mesh.AddBox(new Vector3(0f, .6f, 0f), Quaternion.identity, new Vector3(L * .22f, 1.8f, L), 2f, true);
                mesh.AddBox(new Vector3(0f, 2.1f, -L * .1f), Quaternion.identity, new Vector3(L * .18f, 1.4f, L * .5f), 2f, true);
                mesh.AddBox(new Vector3(0f, 3.3f, -L * .15f), Quaternion.identity, new Vector3(L * .14f, 1f, L * .28f), 2f, true);
                // this.hull is the grey ship material field. The local hull is the yacht
                // GameObject.
                mesh.Emit(hull.transform, "YachtHull", this.hull, true).isStatic = false;
                // Cabin windows each side.
                var lit = new MeshBuilder();
                // The cabin is L × 0.18 wide, so ±L × 0.091 puts the window strips just outside
                // its walls.
                foreach (float s in new[] { -1f, 1f })
                    lit.AddBox(new Vector3(s * L * .091f, 2.15f, -L * .1f), Quaternion.identity,
                        new Vector3(.05f, .5f, L * .42f), 1f, true);
                lit.Emit(hull.transform, "YachtWindows", yachtLit).isStatic = false;
                var mast = new MeshBuilder();
                mast.AddBox(new Vector3(0f, 4.6f, -L * .1f), Quaternion.identity, new Vector3(.3f, .3f, .3f), 1f, true);
                // The mast light reuses the channel marker material and gets a Blink with a 1.8 s
                // period.
                GameObject light = mast.Emit(hull.transform, "YachtMastLight", marker);
                light.isStatic = false;
                light.AddComponent<Blink>().Period = 1.8f;

                Hauler h = hull.AddComponent<Hauler>();
                // The 1800 m path runs parallel to the local track direction, 150 to 600 m off to
                // one side at water level, with its middle shifted up to ±200 m along the track.
                Vector3 basis = f.Position + Flat(f.Forward) * Range(-200f, 200f);
                float off = Range(150f, 600f);
                h.From = new Vector3(basis.x, 0f, basis.z) + away * off - Flat(f.Forward) * 900f;
                h.To = new Vector3(basis.x, 0f, basis.z) + away * off + Flat(f.Forward) * 900f;
                // Half of them run the other way.
                if (Chance(.5)) { Vector3 tmp = h.From; h.From = h.To; h.To = tmp; }
                // A random speed and starting phase keep the six yachts spread out.
                h.Speed = Range(4f, 8f);
                h.Phase = Range(0f, 1f);
            }

            // Pelicans circling slowly out over the water. Two meshes shared by all ten;
            // each bird only flaps and orbits.
            var gear = WorldMaterials.Plain(mats.Metal, new Color(.3f, .27f, .23f), .4f, "Pelican", 0f);
            // Body, head and bill boxes, baked once into a Mesh shared by all ten birds.
            var bodyMesh = new MeshBuilder();
            bodyMesh.AddBox(Vector3.zero, Quaternion.identity, new Vector3(.45f, .4f, 1.1f), 1f, true);
            bodyMesh.AddBox(new Vector3(0f, .15f, .65f), Quaternion.identity, new Vector3(.2f, .2f, .25f), 1f, true);
            bodyMesh.AddBox(new Vector3(0f, .08f, 1.05f), Quaternion.identity, new Vector3(.1f, .12f, .6f), 1f, true);
            Mesh body = bodyMesh.ToMesh("Pelican");
            var wingMesh = new MeshBuilder();
            // The wing box runs from x = 0 to 2.1, so the hinge is at the body's centre line.
            wingMesh.AddBox(new Vector3(1.05f, 0f, 0f), Quaternion.identity, new Vector3(2.1f, .04f, .5f), 1f, true);
            Mesh wing = wingMesh.ToMesh("PelicanWing");
            for (int i = 0; i < 10; i++)
            {
                TrackFrame f = track.FrameAt(Range(bayStart, bayEnd));
                var bird = new GameObject("Pelican");
                bird.transform.SetParent(root, false);
                bird.AddComponent<MeshFilter>().sharedMesh = body;
                bird.AddComponent<MeshRenderer>().sharedMaterial = gear;
                var wings = new Transform[2];
                for (int s = 0; s < 2; s++)
                {
                    GameObject w = new GameObject("Wing");
                    w.transform.SetParent(bird.transform, false);
                    // Scaling x by -1 mirrors the second wing to the other side.
                    w.transform.localScale = new Vector3(s == 0 ? 1f : -1f, 1f, 1f);
                    w.AddComponent<MeshFilter>().sharedMesh = wing;
                    w.AddComponent<MeshRenderer>().sharedMaterial = gear;
                    wings[s] = w.transform;
                }
                Soar soar = bird.AddComponent<Soar>();
                int side = Chance(.5) ? 1 : -1;
                // The centre is 25 to 60 m beyond the road edge. The height added here is then
                // replaced on the next line by a fresh 4 to 12 m absolute height.
                soar.Centre = f.Position + Flat(f.Right) * (side * (f.HalfWidth + Range(25f, 60f)))
                    + Vector3.up * Range(4f, 12f);
                soar.Centre.y = Range(4f, 12f);
                // Orbit radius of 20 to 45 m.
                soar.Radius = Range(20f, LampSpacing);
                // The sign of the period is random.
                soar.Period = Range(16f, 28f) * (Chance(.5) ? 1f : -1f);
                soar.Phase = Range(0f, 6.3f);
                soar.Wings = wings;
            }
        }

        // ---------------------------------------------------------------- iguanas

        // Iguanas along the mainland seawall: boxy silhouettes sharing one plain paint.
        void BuildIguanas()
        {
            var body = WorldMaterials.Plain(mats.Metal, new Color(.12f, .2f, .08f), .5f, "Iguana", 0f);
            MeshBuilder b = batches.For(body);
            // Sixty attempts. Free is tested with r = 1, but nothing is recorded, so iguanas can
            // overlap each other.
            for (int i = 0; i < 60; i++)
            {
                // Placed 0.3 to 6 m west of the mainland edge, for z from BeachSouth to 1500.
                Vector3 at = new Vector3(MainlandEdge - Range(.3f, 6f), LandY, Range(BeachSouth, 1500f));
                if (RoadClearance(at) < 4f || !Free(at, 1f)) continue;
                Quaternion face = Quaternion.Euler(0f, Range(0f, 360f), 0f);
                // Maps an iguana-local point through its random yaw to the world.
                Vector3 P(float x, float y, float z) => at + face * new Vector3(x, y, z);
                b.AddBox(P(0f, .12f, 0f), face, new Vector3(.22f, .16f, .6f), 1f, true);        // body
                b.AddBox(P(0f, .16f, .4f), face, new Vector3(.14f, .12f, .22f), 1f, true);      // head
                b.AddBeam(P(0f, .1f, -.3f), P(Range(-.3f, .3f), .04f, -1.1f), .06f, Vector3.up); // tail
                // Four legs splay outward from the body sides.
                foreach (var (sx, sz) in new[] { (-.15f, .2f), (.15f, .2f), (-.15f, -.2f), (.15f, -.2f) })
                    b.AddBeam(P(sx * .6f, .1f, sz), P(sx * 1.5f, 0f, sz), .04f, Vector3.up);
            }
        }

        // ---------------------------------------------------------------- skyline

        // Towers in the distance on the mainland and behind the drive.
        void BuildSkyline()
        {
            // count is the number of attempts, not of towers. Each attempt needs its radius plus
            // 40 m of road clearance and a free spot, so bands that are already crowded get fewer
            // towers.
            void Ring(float x0, float x1, float z0, float z1, int count, float hMin, float hMax)
            {
                for (int i = 0; i < count; i++)
                {
                    Vector3 c = new Vector3(Range(x0, x1), 1.35f, Range(z0, z1));
                    Vector3 s = new Vector3(Range(25f, 50f), Range(hMin, hMax), Range(25f, 50f));
                    float r = Mathf.Max(s.x, s.z) * .6f;
                    if (RoadClearance(c) < r + 40f || !Free(c, r)) continue;
                    AddTower(c, Quaternion.Euler(0f, Range(0f, 90f), 0f), s, .5);
                    Take(c, r);
                }
            }
            // Downtown band far inland on the mainland.
            Ring(-2600f, -1050f, -3200f, 1800f, 150, 60f, 300f);
            // North strip on the mainland.
            Ring(-900f, 150f, 750f, 1900f, 40, 40f, 180f);
            // Behind the drive, north end.
            Ring(2870f, 3305f, 2600f, 4200f, 40, 50f, 160f);
            // Behind the drive, south end.
            Ring(2870f, 3305f, -1480f, -650f, 20, 40f, 140f);
        }

        // ---------------------------------------------------------------- tiles

        // Flat ground in 250 m tiles, UVs scaled by world position.
        internal static void AddGroundTiles(MeshBuilder mb, float x0, float x1, float z0, float z1, float y, float uv = 8f)
        {
            // Tiles are 250 m with the last row and column clipped. For example, x -4000 to 190
            // gives 16 full columns and a final 190 m one.
            for (float x = x0; x < x1; x += 250f)
                for (float z = z0; z < z1; z += 250f)
                {
                    float xEnd = Mathf.Min(x + 250f, x1), zEnd = Mathf.Min(z + 250f, z1);
                    // UVs are world xz divided by uv, so the texture repeats every uv metres and
                    // continues across tile edges. Every tile uses an upward normal.
                    mb.AddQuad(new Vector3(x, y, z), new Vector3(x, y, zEnd),
                        new Vector3(xEnd, y, zEnd), new Vector3(xEnd, y, z),
                        new Vector2(x, z) / uv, new Vector2(x, zEnd) / uv,
                        new Vector2(xEnd, zEnd) / uv, new Vector2(xEnd, z) / uv, Vector3.up);
                }
        }
    }
}
