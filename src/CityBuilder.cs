/*
 * Builds a procedural city around a track spline out of boxes, beams and quads. All randomness
 * comes from one seeded generator shared by every stage and by the glyph and neon pickers, so
 * changing how many draws any stage makes shifts everything built after it. Build runs the stages
 * in a fixed order: ground, trackside buildings and cables, steam vents, filler grid, skyline. It
 * then flushes both per-material batch sets once and spawns lights. Decorations queue light
 * requests as they go, and these are merged and capped at the end. A shared clearance tracker
 * means trackside buildings claim space before the filler grid tests against them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace ZalveZo
{
    /// <summary>
    /// Builds the whole city from the track spline — no pregenerated assets.
    /// Strictly prototype geometry + authored-look materials: boxes, cables,
    /// particles, panels, lights. Everything is batched per material.
    /// </summary>
    public class CityBuilder
    {
        /// <summary>
        /// Texture scale argument given to AddBox for facade boxes; smaller parts pass their own
        /// values (4, 2 or 1).
        /// </summary>
        const float FacadeUvMeters = 32f;
        /// <summary>
        /// Upper bound on point lights created by SpawnLights, however many requests survive
        /// merging.
        /// </summary>
        const int MaxNeonLights = 240;

        /// <summary>
        /// Supplies arc length, frames, zones and closest-sample lookups that drive every
        /// placement.
        /// </summary>
        readonly TrackSpline track;
        readonly WorldMaterials mats;
        readonly System.Random rng;
        readonly Transform root;
        /// <summary>
        /// Two per-material batch sets, both flushed once at the end of Build. Sign glyphs,
        /// screens, beacons and lamps go to unlitBatches, while structure goes to batches.
        /// </summary>
        readonly BatchSet batches, unlitBatches;
        /// <summary>
        /// Shared footprint tracker: trackside and filler buildings register here so later
        /// placements avoid the track and each other.
        /// </summary>
        readonly TrackClearance clearance;
        /// <summary>
        /// Filled by RequestLight during building and read only by SpawnLights, so it must be
        /// complete before SpawnLights runs.
        /// </summary>
        readonly List<(Vector3 pos, Color color, float lumens, float range)> lightRequests
            = new List<(Vector3, Color, float, float)>();

        // Shared materials.
        readonly Material waterTank, cabYellow, stripeOrange, stripeWhite;

        // Glyph advance as a fraction of the letter size: horizontal glyphs sit
        // slightly closer than a cell, vertical letters stack with a gap.
        internal const float HorizontalAdvance = 0.85f;
        /// <summary>
        /// Used by AddText for vertical layout, by BladeHeight, and by DecorateFacade when sizing
        /// how many letters a blade can stack.
        /// </summary>
        const float VerticalAdvance = 1.15f;

        /// <summary>
        /// Filled by DecorateFacade with avenue flag brackets. The list is public so flags can be
        /// hung on them after Build.
        /// </summary>
        public readonly List<FlagMount> FlagMounts = new List<FlagMount>();

        /// <summary>
        /// Holds up to the last six skyline words so that SkylineWord can avoid repeating them
        /// nearby.
        /// </summary>
        readonly List<string> recentSkyline = new List<string>();

        /// <summary>
        /// Creates the "City" root under the given parent and sets up the batch sets, clearance
        /// tracker and derived materials. It builds no geometry until Build is called.
        /// </summary>
        public CityBuilder(TrackSpline track, WorldMaterials mats, Transform parent, int seed)
        {
            this.track = track;
            this.mats = mats;
            // A single generator seeded once, so the same seed and the same inputs replay the same
            // sequence of draws.
            rng = new System.Random(seed);
            root = new GameObject("City").transform;
            root.SetParent(parent, false);
            batches = new BatchSet(root, "City", true);
            unlitBatches = new BatchSet(root, "Neon", false);
            clearance = new TrackClearance(track);

            // Four tinted variants made from the metal material, used for water tanks, cab bodies
            // and the two vent stack stripes.
            waterTank = WorldMaterials.Plain(mats.Metal, new Color(0.12f, 0.08f, 0.055f), 0.35f, "WaterTank", 0f, 0f);
            cabYellow = WorldMaterials.Plain(mats.Metal, new Color(0.75f, 0.55f, 0.04f), 0.7f, "CabYellow", 0f, 1f);
            stripeOrange = WorldMaterials.Plain(mats.Metal, new Color(0.8f, 0.25f, 0.04f), 0.5f, "StackOrange", 0f, 0f);
            stripeWhite = WorldMaterials.Plain(mats.Metal, new Color(0.75f, 0.75f, 0.75f), 0.5f, "StackWhite", 0f, 0f);
        }

        /// <summary>
        /// Stage order matters. Trackside buildings must register with clearance before the filler
        /// grid checks against it, and all geometry and light requests must exist before the flush
        /// and light spawn.
        /// </summary>
        public void Build()
        {
            BuildGround();
            BuildTrackside();
            BuildSteam();
            BuildFillerGrid();
            BuildSkyline();
            // Flushed only after every stage, since each stage keeps adding to the same
            // per-material builders.
            batches.FlushAll();
            unlitBatches.FlushAll();
            // Runs last because RequestLight calls are spread across every decoration stage.
            SpawnLights();
        }

        /// <summary>
        /// Uniform value between a and b; for example Range(5, 10) with a draw of 0.5 gives 7.5.
        /// Each call consumes one draw.
        /// </summary>
        float Range(float a, float b) => a + (float)rng.NextDouble() * (b - a);
        /// <summary>
        /// True with probability p, consuming one draw.
        /// </summary>
        bool Chance(double p) => rng.NextDouble() < p;

        // ---------------------------------------------------------- ground ----

        void BuildGround()
        {
            // City-scale ground plane laid out as a coarse grid of tiles.
            var mb = new MeshBuilder();
            // The loop covers x and z from -2600 in 400-unit steps while below 3600. That gives 16
            // tiles per axis and 256 quads, and the last tile reaches 3800.
            const float worldMin = -2600f, worldMax = 3600f;
            const float tile = 400f;
            for (float x = worldMin; x < worldMax; x += tile)
            for (float z = worldMin; z < worldMax; z += tile)
            {
                // Sits slightly below y = 0, where buildings, cabs and vents are based, so their
                // bases are not coplanar with the ground.
                var a = new Vector3(x, -0.12f, z);
                var b = new Vector3(x, -0.12f, z + tile);
                var c = new Vector3(x + tile, -0.12f, z + tile);
                var d = new Vector3(x + tile, -0.12f, z);
                // UVs are world x/z divided by 8, so texture coordinates advance by one every 8
                // world units and stay continuous across tiles.
                mb.AddQuad(a, b, c, d, new Vector2(x, z) / 8f, new Vector2(x, z + tile) / 8f,
                    new Vector2(x + tile, z + tile) / 8f, new Vector2(x + tile, z) / 8f, Vector3.up);
            }
            // The ground is emitted as its own mesh rather than going through the batch sets.
            mb.Emit(root, "Ground", mats.Ground, false);
        }

        // -------------------------------------------------------- trackside ---

        void BuildTrackside()
        {
            // Walk the spline; on each side place properties one after another.
            for (int side = -1; side <= 1; side += 2)
            {
                // A random start per side keeps the two rows of buildings from lining up.
                float s = Range(0f, 10f);
                // Each iteration places one lot and advances by its frontage. The frame at the
                // lot's start decides the zone for the whole lot.
                while (s < track.Length)
                {
                    var f = track.FrameAt(s);
                    // Lot width depends on zone: 14–30 on avenues, 7–15 in alleys, 18–40
                    // elsewhere.
                    float frontage = f.Zone == TrackZone.Avenue ? Range(14f, 30f) :
                                     f.Zone == TrackZone.Alley ? Range(7f, 15f) : Range(18f, 40f);
                    // The lot is consumed even when PlaceTracksideBuilding rejects it, so rejected
                    // lots leave gaps.
                    PlaceTracksideBuilding(f, side, frontage);
                    // Adds a 0.5–3 gap, so a 20-wide lot followed by a gap of 1.2 moves the next
                    // lot start 21.2 further along the track.
                    s += frontage + Range(0.5f, 3f);
                }
            }
            // Cables are added after the trackside pass and do not consult clearance.
            BuildCables();
        }

        /// <summary>
        /// Sizes a building for the zone, places it beside the track edge facing inward, and skips
        /// it if the footprint is not clear. When placed, it registers the building and decorates
        /// the facade toward the track.
        /// </summary>
        void PlaceTracksideBuilding(TrackFrame f, int side, float frontage)
        {
            float setback, depth, height;
            switch (f.Zone)
            {
                case TrackZone.Avenue:
                    setback = Range(5f, 10f); depth = Range(16f, 30f);
                    height = Chance(0.25) ? Range(80f, 160f) : Range(22f, 70f);
                    break;
                case TrackZone.Alley:
                    setback = Range(1.5f, 3f); depth = Range(10f, 20f);     // tight: alleys
                    height = Range(14f, 48f);
                    break;
                default:
                    setback = Range(10f, 45f); depth = Range(18f, 36f);
                    // Outside avenues and alleys, a building either rises well above the deck
                    // (deck height + 25 up to 190) or stays below it. For a deck at y = 30 the low
                    // option is 12–24. For a deck at y = 10 it is 12–14, because of the Max(14, …)
                    // floor.
                    height = Chance(0.5) ? Range(f.Position.y + 25f, 190f) : Range(12f, Mathf.Max(14f, f.Position.y - 6f));
                    break;
            }
            // Forward with its vertical part removed, so buildings stay upright on sloped track.
            Vector3 flatFwd = Vector3.ProjectOnPlane(f.Forward, Vector3.up).normalized;
            // Horizontal direction pointing away from the track on the given side (side is -1 or
            // +1).
            Vector3 outward = Vector3.Cross(Vector3.up, flatFwd).normalized * side;
            // The track edge on this side, half a track width out from the centreline.
            Vector3 wall = f.Position + f.Right * (side * f.HalfWidth);
            // The footprint centre on the ground, pushed out past the edge by the setback plus
            // half the depth, so the near face sits exactly setback away from the edge.
            Vector3 pos = new Vector3(wall.x, 0f, wall.z) + outward * (setback + depth * 0.5f);
            // Half the footprint diagonal; frontage 30 and depth 40 give 25. It is registered as
            // the building's radius.
            float circumR = Mathf.Sqrt(frontage * frontage + depth * depth) * 0.5f;
            // The building's local forward faces back toward the track.
            var rot = Quaternion.LookRotation(-outward, Vector3.up);

            // Random draws for size and setback are already spent before this test, so a rejected
            // lot still advances the generator.
            if (!clearance.IsBoxClear(pos, flatFwd, frontage * 0.5f, depth * 0.5f, 1.2f)) return;

            var facade = mats.Facades[rng.Next(mats.Facades.Length)];
            AddBuilding(pos, rot, new Vector3(frontage, height, depth), facade, trackside: true);
            // Registered only after placement, so lots later in the pass, and the filler grid,
            // avoid this one.
            clearance.AddBuilding(pos, circumR);

            // Centre of the near face at ground level, which all facade decorations are positioned
            // from.
            var bottom = pos - outward * (depth * 0.5f); // facade plane
            var normal = -outward;
            DecorateFacade(bottom, normal, flatFwd, frontage, height, f, side);

            // Cabs prowl the widest lanes at street level.
            if (f.Zone == TrackZone.Avenue && setback > 6f && Chance(0.4))
            {
                // Street level 1.5 out from the track edge, inside the setback that the condition
                // above guarantees exceeds 6. It is shifted up to 30% of the frontage along the
                // street.
                var inPos = new Vector3(wall.x, 0f, wall.z) + outward * 1.5f
                            + flatFwd * (Range(-0.3f, 0.3f) * frontage);
                AddCab(inPos, Quaternion.LookRotation(flatFwd * (Chance(0.5) ? 1f : -1f)));
            }
        }

        /// <summary>
        /// Solid building: batched box + roof clutter (units, a water tower on
        /// mid-height ones, a parapet), plus corner spires and a beacon mast on
        /// the tallest.
        /// </summary>
        void AddBuilding(Vector3 center, Quaternion rot, Vector3 size, Material facade, bool trackside = false)
        {
            // Offsets the facade texture by one of eight steps on each axis so adjacent buildings
            // sharing a facade material don't line up.
            var uvOffset = new Vector2(rng.Next(8) / 8f, rng.Next(8) / 8f);
            // AddBox takes a box centre, so the footprint centre is raised by half the height.
            batches.For(facade).AddBox(center + Vector3.up * (size.y * 0.5f), rot, size,
                FacadeUvMeters, false, uvOffset);

            // Zero to three rooftop units, each kept within 35% of the footprint from the centre
            // so they stay on the roof.
            int units = rng.Next(0, 4);
            for (int i = 0; i < units; i++)
            {
                var local = new Vector3(Range(-0.35f, 0.35f) * size.x, 0f, Range(-0.35f, 0.35f) * size.z);
                var usz = new Vector3(Range(1.5f, 5f), Range(1f, 4f), Range(1.5f, 5f));
                // Raised by the roof height plus half the unit height so the unit sits on the
                // roof.
                batches.For(mats.Metal).AddBox(center + rot * local + Vector3.up * (size.y + usz.y * 0.5f), rot, usz, 4f, false);
            }
            // Water towers go only on mid-height roofs between 14 and 70. Trackside buildings get
            // them more often, and get the detailed version.
            if (size.y > 14f && size.y < 70f && Chance(trackside ? 0.35 : 0.12))
                AddWaterTower(center + rot * new Vector3(Range(-.25f, .25f) * size.x, 0, Range(-.25f, .25f) * size.z) + Vector3.up * size.y, trackside);

            // Roof slab parapet.
            batches.For(mats.Metal).AddBox(center + Vector3.up * (size.y + 0.25f), rot,
                new Vector3(size.x + 0.6f, 0.5f, size.z + 0.6f), 2f, true);

            // Corner spires on prominent towers.
            if (size.y > 60f && Chance(0.3))
            {
                var spireMat = Chance(0.5) ? mats.RailCyan : mats.RailMagenta;
                var sb = unlitBatches.For(spireMat);
                // Spire offsets sit 0.1 outside the half-extents, so the spires stand just clear
                // of the facade corners.
                float sx = size.x * 0.5f + 0.1f, sz = size.z * 0.5f + 0.1f;
                // Spires start partway up the tower. For height 100 and a kneeway of 30, each
                // spire is 70 tall and centred at 65, spanning 30 to 100.
                float kneeway = Range(0.1f, 0.5f) * size.y;
                foreach (var cy in new[] { (-1f, -1f), (1f, -1f), (1f, 1f), (-1f, 1f) })
                {
                    var corner = center + rot * new Vector3(cy.Item1 * sx, 0f, cy.Item2 * sz);
                    sb.AddBox(corner + Vector3.up * ((kneeway + size.y) * .5f), rot,
                        new Vector3(0.3f, size.y - kneeway, 0.3f), 1f, true);
                }
                // A thin emissive band 1.5 below the roof that wraps the tower, slightly wider
                // than the footprint.
                sb.AddBox(center + Vector3.up * (size.y - 1.5f), rot,
                    new Vector3(size.x + 0.3f, 0.25f, size.z + 0.3f), 1f, true); // crown ring
            }
            // The tallest towers get a beacon mast.
            if (size.y > 90f && Chance(0.6))
            {
                var top = center + Vector3.up * size.y;
                float h = Range(10f, 30f);
                // A metal mast 10–30 tall rising from the roof centre.
                batches.For(mats.Metal).AddBeam(top, top + Vector3.up * h, 0.6f, Vector3.forward);
                // The beacon cube is centred 0.6 above the mast tip.
                unlitBatches.For(mats.Beacon).AddBox(top + Vector3.up * (h + 0.6f), rot,
                    Vector3.one * 1.4f, 1f, true);
            }
        }

        /// <summary>
        /// Adds zone-dependent dressing to the facade facing the track. This covers shopfronts,
        /// banners, blade signs, skyway signs, flags, screens, and alley fire escapes, AC boxes and
        /// pipes. Every check draws from the shared generator in a fixed order.
        /// </summary>
        void DecorateFacade(Vector3 facadeBottom, Vector3 normal, Vector3 along, float frontage,
                            float height, TrackFrame f, int side)
        {
            // Alleys get smaller and more numerous signs plus fire escapes and wall clutter.
            // Skyway piers skip the street-level dressing.
            bool alley = f.Zone == TrackZone.Alley;

            // Shopfronts run along the ground floor (main street + alleys);
            // skyway piers stay bare.
            if (f.Zone != TrackZone.Skyway)
                AddShopfronts(facadeBottom, normal, along, frontage);

            // Horizontal banner sign just above the shopfront band; alleys get
            // smaller letters.
            if (f.Zone != TrackZone.Skyway && Chance(alley ? 0.8 : 0.65))
            {
                float letter = alley ? Range(0.7f, 1f) : Range(1.1f, 1.8f);
                // For frontage 20 (width 17) and letter 1.5, this gives floor((17 − 1.8) / 1.275)
                // + 1 = 12 characters.
                int maxChars = MaxHorizontalChars(frontage * HorizontalAdvance, letter);
                // Banners shorter than three characters are skipped entirely.
                if (maxChars >= 3)
                {
                    string banner = GlyphAtlas.Pick(GlyphAtlas.BannerWords, maxChars, rng);
                    // The banner centre sits 4.8–5.8 above ground. The shopfront quads below are
                    // 4.2 tall and centred at 2.1.
                    float cy = Range(4.8f, 5.8f);
                    // Set 0.25 off the facade so the backing box does not sit inside the wall.
                    AddSignPanel(facadeBottom + normal * 0.25f + Vector3.up * cy, normal, Vector3.up, banner, letter);
                }
            }

            // Vertical blade signs sticking out of the facade; alleys get more,
            // smaller ones.
            int blades = alley ? rng.Next(1, 4) : rng.Next(0, 3);
            if (f.Zone == TrackZone.Skyway) blades = 0; // piers get their own signs
            for (int i = 0; i < blades; i++)
            {
                float along0 = Range(-0.4f, 0.4f) * frontage;
                float letter = alley ? Range(0.65f, 0.9f) : Range(1f, 1.6f);
                // Counts how many stacked letters fit under a height cap of Min(height − 6, 12 in
                // alleys or 26 otherwise). For height 40 and letter 1.2: (26 − 0.6) / 1.38 = 18.4,
                // which gives 18.
                int maxH = Mathf.FloorToInt((Mathf.Min(height - 6f, alley ? 12f : 26f) - letter * 0.5f)
                                            / (letter * VerticalAdvance));
                // Blades on short buildings, with room for fewer than three letters, are skipped.
                // Their draws are already consumed.
                if (maxH < 3) continue;
                string w = GlyphAtlas.Pick(GlyphAtlas.VerticalWords, Mathf.Min(maxH, alley ? 6 : 7), rng);
                float h = BladeHeight(w.Length, letter);
                // The base lies between 5 and a limit that keeps the blade under the roof and
                // under 14 or 30. Max(5, …) stops the upper bound falling below the lower when the
                // building is short.
                float baseY = Range(5f, Mathf.Max(5f, Mathf.Min(height - h - 1f, alley ? 14f : 30f)));
                // The mount point stands 0.8–1.6 off the facade. AddBladeSign's brackets reach 1.8
                // back toward the wall from there.
                var mount = facadeBottom + along * along0 + normal * Range(0.8f, 1.6f) + Vector3.up * baseY;
                AddBladeSign(mount, normal, along, w, letter);
            }

            // Skyway piers carry skyline-sized signs.
            if (f.Zone == TrackZone.Skyway)
                AddSkywaySigns(facadeBottom, normal, along, frontage, height, f.Position.y);

            // Flag hoisted off a bracket on the facade.
            if (f.Zone == TrackZone.Avenue && height > 14f && Chance(0.3))
            {
                // The bracket root sits 8–14 up the facade, capped 3 below the roof.
                var hoist = facadeBottom + along * Range(-0.35f, 0.35f) * frontage
                            + Vector3.up * Range(8f, Mathf.Min(height - 3f, 14f));
                // The bracket is 3.4 long and angled outward and upward, and the flag hoist point
                // is its far end.
                var beamEnd = hoist + (normal + Vector3.up * 0.55f).normalized * 3.4f;
                batches.For(mats.Metal).AddBeam(hoist, beamEnd, 0.09f, Vector3.up);
                FlagMounts.Add(new FlagMount
                {
                    Hoist = beamEnd,
                    Fly = Chance(0.5) ? along : -along,
                    Scale = 1f,
                });
            }

            // Backlit screens on the bigger towers.
            if (f.Zone != TrackZone.Alley && height > 40f && Chance(0.45))
            {
                // Screen width is capped at 80% of the frontage. Height is 0.55–1.6 times the
                // width.
                float w = Mathf.Min(frontage * 0.8f, Range(10f, 26f));
                float h = w * Range(0.55f, 1.6f);
                // The lower bound keeps the screen above deck height (or 12). The upper bound
                // keeps it 2 below the roof, but never below 20, so very short ranges still
                // resolve.
                float attachY = Range(Mathf.Max(f.Position.y, 12f) + h * 0.5f,
                                      Mathf.Max(height - h * 0.5f - 2f, 20f));
                var center = facadeBottom + normal * 0.3f + Vector3.up * attachY + along * (Range(-.2f, .2f) * frontage);
                var mat = mats.Screens[rng.Next(mats.Screens.Length)];
                // The dark backing is 0.8 larger than the screen in each direction and sits just
                // behind it.
                unlitBatches.For(mats.SignBacking).AddBox(center - normal * 0.2f, Quaternion.LookRotation(normal),
                    new Vector3(w + 0.8f, h + 0.8f, 0.4f), 2f, true);
                unlitBatches.For(mat).AddFacingQuad(center + normal * 0.02f, normal, Vector3.up, w, h, new Rect(0, 0, 1, 1));
                // The light source is placed 6 out from the screen, tinted to roughly match it.
                RequestLight(center + normal * 6f, ScreenTint(mat), 12000f, 40f);
            }

            // Fire escape zigzag + AC boxes and pipes in alleys.
            if (alley && height > 14f && Chance(0.55))
                AddFireEscape(facadeBottom + along * Range(-0.25f, 0.25f) * frontage, normal, along, Mathf.Min(height - 2f, 30f));
            // Alley clutter: up to four AC boxes between 3 and 20 high, and sometimes a pipe run
            // of up to 30.
            if (alley)
            {
                for (int i = 0, n = rng.Next(0, 5); i < n; i++)
                {
                    var p = facadeBottom + along * Range(-0.45f, 0.45f) * frontage
                            + Vector3.up * Range(3f, Mathf.Min(height - 2f, 20f)) + normal * 0.45f;
                    batches.For(mats.Metal).AddBox(p, Quaternion.LookRotation(normal),
                        new Vector3(1f, 0.8f, 0.9f), 1f, true); // AC window box
                }
                // pipe run up the wall
                if (Chance(0.5))
                {
                    var p = facadeBottom + along * Range(-0.45f, 0.45f) * frontage + normal * 0.25f;
                    // A vertical pipe 0.25 off the wall, running from the ground up to the roof or
                    // 30, whichever is lower.
                    batches.For(mats.Metal).AddBeam(p, p + Vector3.up * Mathf.Min(height, 30f), 0.25f, normal);
                }
            }
        }

        /// <summary>
        /// Four legs, a deck, a polygonal tank wall and a cone roof. Detailed towers get 12 sides
        /// instead of 8 and two hoop bands.
        /// </summary>
        void AddWaterTower(Vector3 roof, bool detailed)
        {
            // Steel tank on four legs and a stand deck, conical roof, and hoop
            // bands on the detailed ones.
            var tank = batches.For(waterTank);
            var steel = batches.For(mats.Metal);
            // Radius, tank height and leg height are each random, so every tower is proportioned
            // differently.
            float r = Range(1.8f, 2.6f), h = Range(3.5f, 5f), lift = Range(2.5f, 4f);
            for (int i = 0; i < 4; i++)
            {
                // The legs sit at 45°, 135°, 225° and 315°, at 75% of the tank radius, so they
                // stay under the tank.
                var inset = Quaternion.Euler(0, 45 + i * 90, 0) * Vector3.forward * (r * 0.75f);
                steel.AddBeam(roof + inset, roof + inset + Vector3.up * lift, 0.15f, Vector3.forward);
            }
            var tankBase = roof + Vector3.up * lift;
            steel.AddBox(tankBase, Quaternion.identity,
                new Vector3(r * 2.1f, 0.25f, r * 2.1f), 1f, true); // stand deck
            // The segment count sets both the tank wall and roof resolution and the number of band
            // beams.
            int sides = detailed ? 12 : 8;
            for (int i = 0; i < sides; i++)
            {
                float a0 = i * Mathf.PI * 2f / sides, a1 = (i + 1) * Mathf.PI * 2f / sides;
                var p0 = new Vector3(Mathf.Cos(a0), 0f, Mathf.Sin(a0)) * r;
                var p1 = new Vector3(Mathf.Cos(a1), 0f, Mathf.Sin(a1)) * r;
                // One wall quad per segment, from the tank base to the tank height.
                tank.AddQuad(tankBase + p0, tankBase + p0 + Vector3.up * h,
                    tankBase + p1 + Vector3.up * h, tankBase + p1, new Rect(0, 0, 1, 1));
                // The cone apex sits 0.55 × radius above the tank top.
                var top = tankBase + Vector3.up * (h + r * 0.55f);
                // Both top vertices are the apex, so each roof quad is really a triangle. The rim
                // is widened to 1.08 × radius to overhang the wall.
                steel.AddQuad(tankBase + p0 * 1.08f + Vector3.up * h, top, top,
                    tankBase + p1 * 1.08f + Vector3.up * h, new Rect(0, 0, 1, 1));
            }
            // Plain towers stop here. Only detailed ones get the bands below.
            if (!detailed) return;
            // Two hoops, 0.6 above the base and 0.5 below the top, set 0.03 outside the wall so
            // they are not buried in it.
            foreach (float bandY in new[] { 0.6f, h - 0.5f })
                for (int i = 0; i < sides; i++)
                {
                    float a0 = i * Mathf.PI * 2f / sides, a1 = (i + 1) * Mathf.PI * 2f / sides;
                    steel.AddBeam(tankBase + new Vector3(Mathf.Cos(a0), 0f, Mathf.Sin(a0)) * (r + 0.03f) + Vector3.up * bandY,
                                  tankBase + new Vector3(Mathf.Cos(a1), 0f, Mathf.Sin(a1)) * (r + 0.03f) + Vector3.up * bandY,
                                  0.06f, Vector3.up);
                }
        }

        /// <summary>
        /// Zigzag fire escape: landings with double handrails and balusters,
        /// stair stringers alternating direction between levels.
        /// </summary>
        void AddFireEscape(Vector3 foot, Vector3 normal, Vector3 along, float top)
        {
            // Every part of the escape goes into the metal batch.
            var lat = batches.For(mats.Metal);
            var outward = Quaternion.LookRotation(normal, Vector3.up);
            int side = 1;
            const float span = 4.2f, depth = 1.2f, liftGap = 3.6f;
            // Landings every 3.6, starting at 5, while below the top. For top 30 that gives seven
            // landings, from 5 up to 26.6.
            for (float p = 5f; p < top; p += liftGap)
            {
                var platY = foot + normal * 0.65f + Vector3.up * p;
                lat.AddBox(platY, outward, new Vector3(span, 0.08f, depth), 1f, true);     // platform landing
                var mid = foot + normal * 1.25f + Vector3.up * p;
                foreach (float rail in new[] { 0.5f, 1.0f })                                // double handrails
                    lat.AddBeam(mid - along * (span * 0.5f) + Vector3.up * rail,
                                mid + along * (span * 0.5f) + Vector3.up * rail, 0.04f, Vector3.up);
                // Steps from −2.1 to 2.1 in 1.4 increments, placing four posts. The +0.01 keeps
                // float accumulation from dropping the last one.
                for (float x = -span * 0.5f; x <= span * 0.5f + 0.01f; x += 1.4f)           // 4 balusters
                    lat.AddBeam(mid + along * x, mid + along * x + Vector3.up * 1.0f, 0.025f, normal);
                // A flight is added only when another landing follows, so the top landing has no
                // stair leading above it.
                if (p + liftGap < top)
                {
                    // The flight climbs from one end of this landing to the opposite end of the
                    // next. The side flip below reverses it each level, which makes the zigzag.
                    var a = foot + normal * 0.6f + Vector3.up * p + along * (side * -span * 0.35f);
                    var b = foot + normal * 0.6f + Vector3.up * (p + liftGap) + along * (side * span * 0.35f);
                    // Two stringers, 0.3 either side of the flight's centreline.
                    foreach (float g in new[] { -0.3f, 0.3f })
                        lat.AddBeam(a + normal * g, b + normal * g, 0.05f, normal);
                }
                side = -side;
            }
        }

        /// <summary>
        /// A taxi assembled from boxes in the cab's local frame. Its origin is at street level,
        /// with +z as the front.
        /// </summary>
        void AddCab(Vector3 at, Quaternion rot)
        {
            // Converts a local offset to a world point using the cab's position and rotation.
            Vector3 P(float x, float y, float z) => at + rot * new Vector3(x, y, z);
            var yellow = batches.For(cabYellow);
            // The body box is 4.8 long. The light boxes below sit at z = ±2.41, just past its ends
            // at ±2.4, so they show in front of the body.
            yellow.AddBox(P(0, 0.65f, 0), rot, new Vector3(1.9f, 0.7f, 4.8f), 2f, true);
            batches.For(mats.Metal).AddBox(P(0, 1.25f, -.2f), rot, new Vector3(1.7f, .55f, 2.4f), 2f, true);
            // Wheels.
            foreach (var (wx, wz) in new[] { (-.9f, 1.5f), (.9f, 1.5f), (-.9f, -1.5f), (.9f, -1.5f) })
                batches.For(mats.Metal).AddBox(P(wx, .32f, wz), rot, new Vector3(.25f, .64f, .64f), 1f, true);
            // Side stripes, roof lamp, head and tail lights.
            foreach (float sx in new[] { -0.96f, 0.96f })
                batches.For(mats.SignBacking).AddBox(P(sx, .62f, 0), rot, new Vector3(.02f, .12f, 4.2f), 1f, true);
            // The roof lamp sits on top of the cabin box, which spans heights 0.975–1.525.
            unlitBatches.For(mats.WarmLamp).AddBox(P(0, 1.62f, -.2f), rot, new Vector3(.7f, .2f, .25f), 1f, true);
            foreach (float wx in new[] { -.65f, .65f })
            {
                // Headlights go at the front (+z) and tail lights at the back (−z).
                unlitBatches.For(mats.LaneLight).AddBox(P(wx, .72f, 2.41f), rot, new Vector3(.3f, .16f, .03f), 1f, true);
                unlitBatches.For(mats.RailMagenta).AddBox(P(wx, .75f, -2.41f), rot, new Vector3(.25f, .15f, .03f), 1f, true);
            }
        }

        // ------------------------------------------------------ steam ---------

        void BuildSteam()
        {
            // Street vents puff steam. The material is instanced so its tint
            // doesn't touch the shared asset.
            var sprayMat = new Material(mats.Spray) { name = "Steam" };
            // These two properties are set on the instanced copy, so every vent shares this one
            // tinted material.
            sprayMat.SetColor("_Tint", new Color(0.9f, 0.9f, 0.95f, 1f));
            sprayMat.SetFloat("_Intensity", 1.1f);
            // A vent every 70–130 along the track. Skyway frames are skipped but still consume the
            // step.
            for (float s = Range(20f, 60f); s < track.Length; s += Range(70f, 130f))
            {
                var f = track.FrameAt(s);
                if (f.Zone == TrackZone.Skyway) continue;
                int side = Chance(0.5) ? 1 : -1;
                // Placed 0.9 beyond the track edge on a random side, then dropped to ground level.
                var pos = f.Position + f.Right * (side * (f.HalfWidth + 0.9f));
                pos.y = 0f;
                // Striped vent stack: four tapering rings, alternating colours.
                for (int ring = 0; ring < 4; ring++)
                {
                    // Each ring is 0.45 tall and narrows by 0.04 over its height, and each next
                    // ring starts 0.04 narrower. Ring 0 tapers from 0.45 to 0.41, and ring 1
                    // starts at 0.41, so the stack is continuous.
                    float y = ring * 0.45f, outer = 0.45f - ring * 0.04f;
                    // Even rings are orange and odd rings white.
                    var rb = batches.For(ring % 2 == 0 ? stripeOrange : stripeWhite);
                    for (int i = 0; i < 10; i++)
                    {
                        float a0 = i * Mathf.PI * 2f / 10, a1 = (i + 1) * Mathf.PI * 2f / 10;
                        var d0 = new Vector3(Mathf.Cos(a0), 0, Mathf.Sin(a0));
                        var d1 = new Vector3(Mathf.Cos(a1), 0, Mathf.Sin(a1));
                        rb.AddQuad(pos + d0 * outer + Vector3.up * y, pos + d0 * (outer - 0.04f) + Vector3.up * (y + .45f),
                                   pos + d1 * (outer - 0.04f) + Vector3.up * (y + .45f), pos + d1 * outer + Vector3.up * y,
                                   new Rect(0, 0, 1, 1));
                    }
                }

                var vent = new GameObject("Steam");
                vent.transform.SetParent(root, false);
                // Four rings of 0.45 put the stack top at 1.8, where the emitter sits.
                vent.transform.position = pos + Vector3.up * 1.8f;
                var ps = vent.AddComponent<ParticleSystem>();
                // Stopped and cleared while its modules are configured, then started by Play at
                // the end.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = ps.main;
                // World simulation space means particles already emitted stay put in the world
                // rather than following the emitter transform.
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.startLifetime = new ParticleSystem.MinMaxCurve(2.5f, 4f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(1.5f, 3f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.8f, 1.6f);
                main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                main.startColor = new Color(1f, 1f, 1f, 0.35f);
                main.maxParticles = 60;
                // Prewarm makes the plume appear already formed when the system starts, instead of
                // growing from nothing.
                main.prewarm = true;
                var shape = ps.shape;
                shape.shapeType = ParticleSystemShapeType.Cone;
                shape.angle = 12f;
                shape.radius = 0.25f;
                // The cone emits along local +Z. Rotating −90° about X turns that to +Y, so steam
                // rises straight up.
                shape.rotation = new Vector3(-90f, 0f, 0f);
                var emission = ps.emission;
                emission.rateOverTime = 14f;
                var size = ps.sizeOverLifetime;
                size.enabled = true;
                // Particle size grows from 0.6× to 4× its start size over its lifetime.
                size.size = new ParticleSystem.MinMaxCurve(1f,
                    new AnimationCurve(new Keyframe(0f, .6f), new Keyframe(1f, 4f)));
                var col = ps.colorOverLifetime;
                col.enabled = true;
                var g = new Gradient();
                g.colorKeys = new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
                // Alpha ramps from 0 to full by 12% of the lifetime, then fades back to 0.
                g.alphaKeys = new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, .12f), new GradientAlphaKey(0f, 1f) };
                col.color = g;
                var pr = vent.GetComponent<ParticleSystemRenderer>();
                pr.sharedMaterial = sprayMat;
                // No shadows are cast or received on the steam.
                pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                pr.receiveShadows = false;
                ps.Play();
            }
        }

        // --------------------------------------------------- shopfronts -------

        void AddShopfronts(Vector3 facadeBottom, Vector3 normal, Vector3 along, float frontage)
        {
            // Roughly 6 per bay. Frontage 20 gives Round(3.33) = 3 bays of 6.67, and a very narrow
            // frontage still gets one bay.
            int bays = Mathf.Max(1, Mathf.RoundToInt(frontage / 6f));
            float bayWidth = frontage / bays;
            var rot = Quaternion.LookRotation(normal, Vector3.up);
            for (int i = 0; i < bays; i++)
            {
                // The bay centre, measured from the facade centre. For 3 bays of 6.67 on frontage
                // 20 the centres are −6.67, 0 and 6.67.
                float a = -frontage * 0.5f + bayWidth * (i + 0.5f);
                var openingCenter = facadeBottom + along * a + normal * 0.06f + Vector3.up * 2.1f;
                // Cells 0–4 are lit shops, chosen 62% of the time. Otherwise one of the dark cells
                // 5–7 is used.
                int cell = Chance(0.62) ? rng.Next(5) : 5 + rng.Next(3); // cells 5-7 are dark shutters
                // The atlas is 4 columns by 2 rows, inset 0.003 to avoid bleeding from neighbours.
                // Cell 6 maps to column 2, row 1, starting at (0.503, 0.503).
                var uv = new Rect(cell % 4 / 4f + 0.003f, cell / 4 / 2f + 0.003f, 0.244f, 0.494f);
                // The quad is 0.4 narrower than the bay, leaving a strip of wall between
                // shopfronts.
                unlitBatches.For(mats.Shopfront).AddFacingQuad(openingCenter, normal, Vector3.up, bayWidth - 0.4f, 4.2f, uv);

                // Lit bays: sometimes an awning sticking out, plus light spilling onto the street.
                if (cell < 5)
                {
                    if (Chance(0.5))
                    {
                        var awningPos = facadeBottom + along * a + normal * 0.95f + Vector3.up * 4.35f;
                        var awning = rot * Quaternion.Euler(-12f, 0, 0);
                        batches.For(mats.Metal).AddBox(awningPos, awning,
                            new Vector3(bayWidth - 0.6f, 0.08f, 1.9f), 1f, true);
                    }
                    // Only lit cells reach here, so cell is 0–4 and indexes the five ShopLight
                    // colours directly.
                    RequestLight(openingCenter + normal * 1.6f - Vector3.up * 0.6f, ShopLight[cell], 1800f, 11f);
                }
            }
        }

        /// <summary>
        /// Odd positions in the screen array get a cyan tint, and the rest magenta. A material not
        /// in the array gives IndexOf −1, and −1 % 2 is −1, so it also gets cyan.
        /// </summary>
        Color ScreenTint(Material screen) =>
            Array.IndexOf(mats.Screens, screen) % 2 != 0 ? new Color(0.2f, 0.7f, 1f) : new Color(1f, 0.25f, 0.8f);

        /// <summary>Max chars for a horizontal banner of given width and letter size.</summary>
        static int MaxHorizontalChars(float width, float letter)
            => Mathf.FloorToInt((width - letter * 1.2f) / (letter * HorizontalAdvance)) + 1;

        /// <summary>Stack of a vertical blade: letters plus a frame margin on each end.</summary>
        static float BladeHeight(int chars, float letter) => (chars - 1) * letter * VerticalAdvance + letter * 1.6f;

        // Horizontal sign: dark backing panel, neon glyphs and frame, and a
        // light request in the sign's colour.
        void AddSignPanel(Vector3 center, Vector3 normal, Vector3 up, string text, float letter)
        {
            // The same index chooses the glyph material and the light colour, so the glow matches
            // the letters.
            int colorIndex = mats.NeonIndex(rng);
            var mat = mats.Neon[colorIndex];
            // Panel width covers the glyph advances plus a 0.7-letter margin at each end. Five
            // letters of size 1 give 4 × 0.85 + 1.4 = 4.8 wide and 1.7 tall.
            float w = (text.Length - 1) * letter * HorizontalAdvance + letter * 1.4f, h = letter * 1.7f;
            var panelRot = Quaternion.LookRotation(normal, up);
            // The backing box is 0.16 thick and centred 0.08 behind the sign centre, so its front
            // face is at the glyph plane.
            unlitBatches.For(mats.SignBacking).AddBox(center - normal * 0.08f, panelRot,
                new Vector3(w, h, 0.16f), 1f, true);
            var mb = unlitBatches.For(mat);
            // Glyphs sit 0.005 in front of the backing, and AddFrame pops the frame a further
            // 0.004.
            var glyphs = center + normal * 0.005f;
            AddText(mb, glyphs, normal, up, text, letter, horizontal: true);
            AddFrame(mb, glyphs, normal, up, Vector3.Cross(normal, up).normalized, w, h);
            // Brightness grows with text length. A five-letter banner asks for 2200 + 1250 = 3450
            // lumens.
            RequestLight(center + normal * 2.5f, mats.NeonColors[colorIndex], 2200f + text.Length * 250f, 14f);
        }

        /// <summary>
        /// A double-sided vertical sign standing out from the wall. Glyphs and a frame go on both
        /// faces, and two metal arms reach back toward the facade.
        /// </summary>
        void AddBladeSign(Vector3 mount, Vector3 facadeNormal, Vector3 along, string word, float letter)
        {
            int colorIndex = mats.NeonIndex(rng);
            var mat = mats.Neon[colorIndex];
            float w = letter * 1.25f, h = BladeHeight(word.Length, letter);
            var center = mount + Vector3.up * (h * 0.5f);
            // The blade's faces point up and down the street, so the word reads from both
            // directions of travel.
            var rot = Quaternion.LookRotation(along, Vector3.up);
            unlitBatches.For(mats.SignBacking).AddBox(center, rot, new Vector3(w, h, 0.22f), 1f, true);
            // Upper and lower arms at 40% of the blade height above and below the centre, each 1.8
            // long toward the facade.
            batches.For(mats.Metal).AddBeam(center + Vector3.up * (h * 0.4f), center + Vector3.up * (h * 0.4f) - facadeNormal * 1.8f, 0.12f, Vector3.up);
            batches.For(mats.Metal).AddBeam(center - Vector3.up * (h * 0.4f), center - Vector3.up * (h * 0.4f) - facadeNormal * 1.8f, 0.12f, Vector3.up);
            var mb = unlitBatches.For(mat);
            // side −1 and +1 dress the two faces, each with its own normal and right vector so
            // text reads correctly from that side.
            for (int side = -1; side <= 1; side += 2)
            {
                var n = along * side;
                // 0.115 is just past half the 0.22 backing thickness, so the glyphs sit right on
                // each face.
                var glyphPos = center + n * 0.115f;
                var outRight = Vector3.Cross(n, Vector3.up).normalized;
                AddText(mb, glyphPos, n, Vector3.up, word, letter, horizontal: false);
                AddFrame(mb, glyphPos, n, Vector3.up, outRight, w, h);
            }
            // The light sits 1.5 out from the blade toward the street. Longer words ask for more
            // lumens, 400 per letter.
            RequestLight(center + facadeNormal * 1.5f, mats.NeonColors[colorIndex], 3000f + word.Length * 400f, 18f);
        }

        /// <summary>
        /// Lays out glyph quads centred on <paramref name="center"/>: left to
        /// right when horizontal, top to bottom otherwise. Glyphs wider than the
        /// advance are squeezed (and a matching sliver of the tile left out) so
        /// neighbours never overlap.
        /// </summary>
        internal static void AddText(MeshBuilder mb, Vector3 center, Vector3 normal, Vector3 up, string text,
                                     float letter, bool horizontal)
        {
            // The glyph tile is a third larger than the nominal letter size. Letter 1 gives a tile
            // 1.333 wide.
            float w = letter / 0.75f;
            float advance = letter * (horizontal ? HorizontalAdvance : VerticalAdvance);
            // Vertical text advances along −up, so characters run top to bottom.
            var right = horizontal ? Vector3.Cross(normal, up).normalized : -up;
            // The first glyph is offset back by half the total advance span, so the text is
            // centred on the given point.
            var start = center - right * ((text.Length - 1) * advance * 0.5f);
            // With tile 1.333 × letter, horizontal text squeezes to 0.85 / 1.333 ≈ 0.64 and
            // vertical to 1.15 / 1.333 ≈ 0.86. Both are below 1, so glyphs are always narrowed
            // along the reading direction.
            float squeeze = Mathf.Min(1f, advance / w);
            for (int i = 0; i < text.Length; i++)
            {
                int idx = GlyphAtlas.IndexOf(text[i]);
                // Characters missing from the atlas are skipped but keep their slot, because
                // positions come from the loop index.
                if (idx < 0) continue;
                var cell = GlyphAtlas.Cell(idx);
                // The atlas cell is cropped symmetrically by the same factor as the quad, so the
                // glyph keeps its proportions rather than being stretched.
                if (horizontal) { cell.x += cell.width * (1f - squeeze) * 0.5f; cell.width *= squeeze; }
                else { cell.y += cell.height * (1f - squeeze) * 0.5f; cell.height *= squeeze; }
                mb.AddFacingQuad(start + right * (i * advance), normal, up,
                    horizontal ? w * squeeze : w,
                    horizontal ? w : w * squeeze, cell);
            }
        }

        /// <summary>
        /// Four-sided sign frame, popped just off the glyph plane.
        /// </summary>
        internal static void AddFrame(MeshBuilder mb, Vector3 center, Vector3 normal, Vector3 up, Vector3 right, float w, float h)
        {
            // Frame bars are 0.07 thick and pushed 0.004 in front of the glyph plane.
            const float t = 0.07f, pop = 0.004f;
            var o = normal * pop;
            // Bars are centred one thickness inside the w × h outline and shortened by 0.1, which
            // keeps the four bars from fully overlapping at the corners.
            mb.AddFacingQuad(center + up * (h * 0.5f - t) + o, normal, up, w - 0.1f, t, GlyphAtlas.Solid);
            mb.AddFacingQuad(center - up * (h * 0.5f - t) + o, normal, up, w - 0.1f, t, GlyphAtlas.Solid);
            mb.AddFacingQuad(center + right * (w * 0.5f - t) + o, normal, up, t, h - 0.1f, GlyphAtlas.Solid);
            mb.AddFacingQuad(center - right * (w * 0.5f - t) + o, normal, up, t, h - 0.1f, GlyphAtlas.Solid);
        }

        /// <summary>
        /// Skyline-sized signs on skyway piers: tall piers carry a word just
        /// above deck level, short ones a rooftop word on struts.
        /// </summary>
        void AddSkywaySigns(Vector3 facadeBottom, Vector3 normal, Vector3 along, float frontage,
                            float height, float deck)
        {
            // A pier well above the deck gets a panel on its facade. A pier below the deck gets a
            // word standing on its roof. Piers within that band get nothing.
            if (height > deck + 6f)
            {
                if (!Chance(0.55)) return;
                float letter = Range(2.2f, 3.4f); // skyline-sized
                int maxChars = MaxHorizontalChars(frontage * HorizontalAdvance, letter);
                if (maxChars < 3) return;
                string word = SkylineWord(maxChars);
                // The panel centre is 2–8 above deck level, but kept at least 1.4 letters below
                // the roof.
                float by = Mathf.Min(height - letter * 1.4f, deck + Range(2f, 8f));
                AddSignPanel(facadeBottom + normal * 0.25f + Vector3.up * by, normal, Vector3.up, word, letter);
            }
            else if (height < deck - 2f && Chance(0.7))
            {
                // Short pier: rooftop word held up by struts.
                float letter = Range(2.5f, 4f);
                // Rooftop words are sized against 90% of the frontage, not the facade advance
                // factor used elsewhere.
                int maxChars = MaxHorizontalChars(frontage * 0.9f, letter);
                if (maxChars < 3) return;
                string word = SkylineWord(maxChars);
                // This matches the panel width AddSignPanel computes for the same word, and it is
                // used only to spread the struts across it.
                float h = (word.Length - 1) * letter * HorizontalAdvance + letter * 1.4f;
                float frame = letter * 1.7f;
                // The mount point is on the roof, 1.5 back from the track-facing facade.
                var mount = facadeBottom - normal * 1.5f + Vector3.up * height;
                // The panel is centred half its height plus 2 above the roof, so its lower edge
                // clears the roof by 2.
                AddSignPanel(mount + Vector3.up * (2f + frame * 0.5f), normal, Vector3.up,
                    word, letter);
                // Three struts at the panel's left quarter, centre and right quarter: ±40% of its
                // width and 0.
                foreach (float until in new[] { -0.4f, 0f, 0.4f })
                {
                    var leg = mount + along * (until * h);
                    batches.For(mats.Metal).AddBeam(leg, leg + Vector3.up * (2f + frame * 0.5f),
                                                    0.18f, Vector3.forward);
                    // A diagonal brace from 3 further back on the roof up to near the strut top.
                    batches.For(mats.Metal).AddBeam(leg - normal * 3f,
                        leg + Vector3.up * (2f + frame * 0.4f),
                        0.12f, Vector3.forward);
                }
            }
        }

        /// <summary>Picks a skyline word that fits and wasn't among the last few used.</summary>
        string SkylineWord(int maxChars)
        {
            // Up to 16 random tries for a word that fits and isn't among the last six used.
            string pick = null;
            for (int attempt = 0; attempt < 16 && pick == null; attempt++)
            {
                var candidate = GlyphAtlas.SkylineWords[rng.Next(GlyphAtlas.SkylineWords.Length)];
                if (candidate.Length <= maxChars && !recentSkyline.Contains(candidate))
                    pick = candidate;
            }
            // The fallback ignores the recent-word list, so a repeat can occur when most fitting
            // words were used recently.
            if (pick == null) pick = GlyphAtlas.Pick(GlyphAtlas.SkylineWords, maxChars, rng);
            recentSkyline.Add(pick);
            // Trims to the six most recent picks.
            if (recentSkyline.Count > 6) recentSkyline.RemoveAt(0);
            return pick;
        }

        // ------------------------------------------------------ cables ---------

        void BuildCables()
        {
            // Cable runs across alleys from wall to wall, bowing slightly.
            for (float s = 0f; s < track.Length; s += Range(6f, 16f))
            {
                // The sampling step is 6–16 along the track. Only alley frames get cables.
                var f = track.FrameAt(s);
                if (f.Zone != TrackZone.Alley) continue;
                int count = rng.Next(1, 4);
                for (int c = 0; c < count; c++)
                {
                    float height = Range(8f, 17f);
                    // Anchors sit 3 beyond each track edge, reaching into the alley buildings'
                    // setback.
                    float span = f.HalfWidth + 3f;
                    // Flat drops the height of the lateral point so that the random 8–17 height is
                    // absolute. Each end also gets a ±2 along-track jitter.
                    var start = new Vector3(0f, height, 0f) + Flat(f.Lateral(-span, 0f)) + f.Forward * Range(-2f, 2f);
                    var end = new Vector3(0f, height + Range(-1.5f, 1.5f), 0f) + Flat(f.Lateral(span, 0f)) + f.Forward * Range(-2f, 2f);
                    float sag = Range(0.4f, 1.8f);
                    const int segments = 6;
                    Vector3 prev = start;
                    for (int i = 1; i <= segments; i++)
                    {
                        float t = i / (float)segments;
                        // The sag term 4t(1 − t) is 0 at the ends and 1 at the middle. A sag of 1
                        // lowers the midpoint by 1 and the first joint (t = 1/6) by about 0.56.
                        var p = Vector3.Lerp(start, end, t) + Vector3.down * (sag * 4f * t * (1f - t));
                        // Six straight beam segments approximate the curve.
                        batches.For(mats.Metal).AddBeam(prev, p, 0.05f, Vector3.up);
                        prev = p;
                    }
                }
            }
        }

        /// <summary>
        /// Projects onto the ground plane by zeroing y.
        /// </summary>
        static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        // ------------------------------------------------ scene dressing ------

        void BuildFillerGrid()
        {
            // Tight grid of filler blocks around the track; random gaps read
            // as plazas, some tall blocks carry a screen.
            for (float gx = -500f; gx < 1400f; gx += 42f)
            for (float gz = -450f; gz < 1300f; gz += 42f)
            {
                // About 12% of grid cells are left empty.
                if (Chance(0.12)) continue; // plazas
                // Cell centres are 42 apart with up to ±6 jitter, so neighbouring blocks 18–36
                // wide rarely touch.
                var pos = new Vector3(gx + Range(-6f, 6f), 0f, gz + Range(-6f, 6f));
                var size = new Vector3(Range(18f, 36f), 0f, Range(18f, 36f));
                // Half the footprint diagonal, used as the block's radius for both the clear test
                // and registration.
                float circumR = new Vector2(size.x, size.z).magnitude * 0.5f;
                // The footprint is tested before the height is drawn. Cells rejected here skip the
                // height draw, so fewer draws are spent on them.
                if (!clearance.IsClear(pos, circumR, 8f, true)) continue;
                // 15% are towers of 90–220, and the rest 24–80.
                size.y = Chance(0.15) ? Range(90f, 220f) : Range(24f, 80f);
                // A slight ±4° yaw breaks up the grid's regularity.
                var rot = Quaternion.Euler(0f, Range(-4f, 4f), 0f);
                AddBuilding(pos, rot, size, mats.Facades[rng.Next(mats.Facades.Length)]);
                // Registered so later grid cells avoid this block.
                clearance.AddBuilding(pos, circumR);
                if (size.y > 60f && Chance(0.3))
                {
                    var screen = mats.Screens[rng.Next(mats.Screens.Length)];
                    int side = rng.Next(4);
                    // side 0–3 picks one of the four faces, rotated with the building.
                    var normal = rot * (Quaternion.Euler(0, side * 90, 0) * Vector3.forward);
                    // Side 0 faces along z, so the face lies half the z size from the centre. Odd
                    // sides use half the x size.
                    float faceW = (side % 2 == 0 ? size.z : size.x) * 0.5f;
                    // The panel spans 70% of that face's width.
                    float panelW = (side % 2 == 0 ? size.x : size.z) * 0.7f;
                    float panelH = panelW * Range(0.6f, 1.4f);
                    // The panel centre is set just 0.05 off the face, at a height between one
                    // panel height and half a panel below the roof.
                    var center = pos + normal * (faceW + 0.05f) + Vector3.up * Range(panelH, size.y - panelH * 0.5f);
                    unlitBatches.For(screen).AddFacingQuad(center, normal, Vector3.up, panelW, panelH, new Rect(0, 0, 1, 1));
                }
            }
        }

        /// <summary>
        /// An outer ring of tall towers that only forms the horizon. These towers bypass the
        /// clearance tracker entirely.
        /// </summary>
        void BuildSkyline()
        {
            // Horizon ring of tall towers around the city centre; some carry a
            // screen facing inward.
            var center = new Vector3(450f, 0f, 380f);
            // 320 towers at random angles, 1000–2300 from the ring centre.
            for (int i = 0; i < 320; i++)
            {
                float ang = Range(0f, Mathf.PI * 2f);
                float dist = Range(1000f, 2300f);
                var pos = center + new Vector3(Mathf.Cos(ang) * dist, 0f, Mathf.Sin(ang) * dist);
                // Each tower is 30–80 wide and deep and 120–480 tall.
                var size = new Vector3(Range(30f, 80f), Range(120f, 480f), Range(30f, 80f));
                // A random 0–90° yaw, since any larger angle would just repeat a box orientation.
                var rot = Quaternion.Euler(0f, Range(0f, 90f), 0f);
                AddBuilding(pos, rot, size, mats.Facades[rng.Next(mats.Facades.Length)]);
                if (Chance(0.35))
                {
                    // The normal points toward the ring centre so screens face into the city.
                    var normal = (center - pos).normalized;
                    normal.y = 0f;
                    var screen = mats.Screens[rng.Next(mats.Screens.Length)];
                    float panelW = Range(25f, 50f);
                    // Pushed out by 0.72 of the larger side. The half-diagonal of a rectangle is
                    // at most about 0.707 of its larger side, so the panel stays outside the
                    // footprint at any yaw.
                    var panelCenter = pos + normal * (Mathf.Max(size.x, size.z) * 0.72f)
                                      + Vector3.up * Range(size.y * 0.4f, size.y * 0.85f);
                    unlitBatches.For(screen).AddFacingQuad(panelCenter, normal, Vector3.up, panelW,
                        panelW * Range(0.8f, 2f), new Rect(0, 0, 1, 1));
                }
            }
        }

        /// <summary>
        /// Queues a light for a sign/emitter, but only when it lies within its
        /// own range of the track; <see cref="SpawnLights"/> merges and thins them.
        /// </summary>
        void RequestLight(Vector3 pos, Color color, float lumens, float range)
        {
            // Finds the nearest track sample to the light, through ClosestIndex with these
            // arguments.
            int si = track.ClosestIndex(pos, -1, 50);
            // Lights whose range doesn't reach the track are dropped. For range 14, any sample
            // farther than 14 (squared distance 196) rejects it.
            if ((track[si].Position - pos).sqrMagnitude > range * range) return;
            // The tuple order (position, colour, lumens, range) is what SpawnLights reads back.
            lightRequests.Add((pos, color, lumens, range));
        }

        /// <summary>
        /// Merges requests that sit close together, then places at most
        /// <see cref="MaxNeonLights"/> lights spread evenly over the rest.
        /// </summary>
        void SpawnLights()
        {
            // All spawned lights share one "NeonLights" parent under the city root.
            var lightRoot = new GameObject("NeonLights").transform;
            lightRoot.SetParent(root, false);
            var merged = new List<(Vector3 pos, Color color, float lumens, float range)>();
            // Requests within 9 of an already kept one are dropped, not averaged. The first
            // request in queue order wins, so build order decides which colour survives.
            const float mergeRadius = 9f;
            foreach (var r in lightRequests)
            {
                bool dup = false;
                foreach (var m in merged)
                    if ((m.pos - r.pos).sqrMagnitude < mergeRadius * mergeRadius) { dup = true; break; }
                if (!dup) merged.Add(r);
            }
            // At most MaxNeonLights lights, or fewer if fewer survive merging.
            int count = Mathf.Min(merged.Count, MaxNeonLights);
            for (int i = 0; i < count; i++)
            {
                // Takes evenly spaced indices across the merged list. With 600 merged and 240
                // lights, i × 600 / 240 gives 0, 2, 5, 7, 10…. The long cast keeps the product
                // from overflowing.
                var r = merged[(int)((long)i * merged.Count / count)];
                CreatePointLight(lightRoot, r.pos, r.color, r.lumens, r.range);
            }
            // Reports the raw requests, the survivors of merging, and the count placed.
            Debug.Log($"[ZalveZo] City: {lightRequests.Count} light requests, {merged.Count} past the gap, {count} lights placed.");
        }

        /// <summary>
        /// Five colours, indexed by lit shopfront cells 0–4.
        /// </summary>
        static readonly Color[] ShopLight =
        {
            new Color(1f, 0.72f, 0.45f), new Color(0.85f, 0.93f, 1f),
            new Color(1f, 0.3f, 0.8f), new Color(0.75f, 0.9f, 1f), new Color(1f, 0.35f, 0.15f),
        };

        /// <summary>
        /// Makes a shadowless HDRP point light, converting lumens to intensity. It is public and
        /// static, so it can be used without a CityBuilder.
        /// </summary>
        public static Light CreatePointLight(Transform parent, Vector3 pos, Color color, float lumens, float range, bool volumetric = true)
        {
            var go = new GameObject("NeonLight");
            go.transform.SetParent(parent, false);
            go.transform.position = pos;
            var l = go.AddComponent<Light>();
            // Fetches or adds the HDRP per-light component that carries the volumetric settings.
            var hd = go.GetOrAdd<HDAdditionalLightData>();
            l.type = LightType.Point; l.color = color;
            l.range = range; l.shadows = LightShadows.None;
            l.intensity = lumens / (4f * Mathf.PI); // rough lumens→lm/sr for an isotropic point
            // The volumetric flag defaults to true. volumetricDimmer is set to 1.4 whether or not
            // the light affects volumetrics.
            hd.affectsVolumetric = volumetric;
            hd.volumetricDimmer = 1.4f;
            return l;
        }
    }
}
