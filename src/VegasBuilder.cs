/*
 * Procedurally dresses a race track as a desert casino strip: ground tiles, lamp posts, palms, an
 * entry sign, motel lots, landmark buildings, two water shows, resorts, a background city and a
 * ring of mountains. Build runs each stage in a fixed order, and the stages share the taken list
 * of occupied ground circles, so a stage skips any spot an earlier stage already reserved. The
 * landmarks reserve their ground before resorts and the city test theirs. Sign bulbs are dealt
 * round-robin into four mesh builders that are emitted as chase-light groups near the end of
 * Build, so every bulb-adding stage must run before that emit. All stages draw from the shared
 * rng, so reordering stages changes the values each one receives.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZalveZo
{
    public class VegasBuilder : TracksideBuilder
    {
        /// <summary>
        /// Height of the ground quads and of most building bases; Level zeroes y, so callers add
        /// Vector3.up * GroundY afterwards to drop back onto the ground.
        /// </summary>
        const float GroundY = -0.12f;
        /// <summary>
        /// Spacing in track distance between lamp-post pairs; also reused as the resort retry step,
        /// the upper bound of the gap after a resort, and the range of the blade-sign light.
        /// </summary>
        const float LampSpacing = 40f;
        /// <summary>
        /// Passed to Finish at the end of Build.
        /// </summary>
        const int MaxLights = 280;

        /// <summary>
        /// NextCasinoName walks this list from a random start; with 16 names, the 17th resort
        /// placed repeats the first resort's name.
        /// </summary>
        static readonly string[] CasinoNames = { "GOLD RUSH", "LUCKY 7", "JACKPOT", "ROYAL FLUSH", "HIGH ROLLER", "SUNDOWN", "DESERT STAR", "GOLDEN ACE",
            "CROWN", "EL DORADO", "MOTHER LODE", "BONANZA", "FORTUNE", "DIAMOND", "BIG WIN", "SILVER DOLLAR" };
        /// <summary>
        /// Picked by GlyphAtlas.Pick with a character capacity for the sub-line on resort blade
        /// signs.
        /// </summary>
        static readonly string[] MarqueeWords = { "SLOTS", "SHOWS", "BUFFET", "POKER", "KENO", "LIVE", "24 HRS", "$ JACKPOT $", "LOOSE SLOTS", "BLACKJACK" };
        static readonly string[] OldVegasWords = { "MOTEL", "WEDDING CHAPEL", "VACANCY", "LIQUOR", "PAWN", "STEAKS", "24 HRS", "LOUNGE", "SLOTS", "CHAPEL", "NO VACANCY" };
        static readonly string[] BladeWordsOld = { "MOTEL", "BAR", "CHAPEL", "EAT", "LIQUOR", "SLOTS", "OPEN", "CAFE", "STEAKS", "INN" };

        /// <summary>
        /// Created once per builder in the constructor and shared by every mesh of that kind.
        /// </summary>
        readonly Material glass, desert, trunk, frond, rock;
        /// <summary>
        /// Four bulb meshes; NextBulb deals bulbs to them in turn, so neighbouring bulbs belong to
        /// different groups of the ChaseLights component.
        /// </summary>
        readonly MeshBuilder[] chase = { new MeshBuilder(), new MeshBuilder(), new MeshBuilder(), new MeshBuilder() };
        /// <summary>
        /// Round-robin counter for NextBulb; it only grows, and the modulo keeps the index in 0..3.
        /// </summary>
        int bulb;
        int nameIndex;
        /// <summary>
        /// Footprints reserved on the XZ plane as centre and radius; entries are only appended, and
        /// Free checks a candidate against every entry.
        /// </summary>
        readonly List<(Vector2 center, float r)> taken = new List<(Vector2, float)>();

        public VegasBuilder(TrackSpline track, WorldMaterials mats, Transform parent, int seed) : base(track, mats, parent, seed, "Vegas")
        {
            glass = WorldMaterials.Plain(mats.Metal, new Color(0.040f, 0.032f, 0.020f), 0.92f, "GoldGlass", 0.6f, 1.0f);
            desert = WorldMaterials.Plain(mats.Metal, new Color(0.070f, 0.055f, 0.040f), 0.5f, "Desert", 0f, 0.3f);
            trunk = WorldMaterials.Plain(mats.Metal, new Color(0.07f, 0.06f, 0.050f), 0.35f, "PalmTrunk", 0f, 0f);
            frond = WorldMaterials.Plain(mats.Metal, new Color(0.020f, 0.035f, 0.018f), 0.4f, "Frond", 0f, 0f);
            rock = WorldMaterials.Plain(mats.Metal, new Color(0.045f, 0.035f, 0.030f), 0.4f, "Mountain", 0f, 0f);
            // Random starting point for the name cycle, so the first resort does not always get
            // the first name.
            nameIndex = rng.Next(CasinoNames.Length);
        }

        public void Build()
        {
            BuildGround();
            BuildLamps();
            BuildPalms();
            BuildWelcomeSign();
            BuildOldVegas();
            BuildPyramid(new Vector3(-190f, 0f, 900f));
            BuildTower(new Vector3(170f, 0f, 2620f));
            // The volcano goes on the -1 side at distance 520 and the fountains on the +1 side at
            // 1450.
            BuildVolcano(track.FrameAt(520f), -1);
            BuildFountains(track.FrameAt(1450f), 1);
            BuildResorts();
            BuildCity();
            BuildMountains();

            // marquee chase
            var chaser = new GameObject("MarqueeChase").AddComponent<ChaseLights>();
            chaser.transform.SetParent(root, false);
            chaser.Step = 0.12f;
            chaser.Run = 2;
            chaser.Groups = new Renderer[chase.Length];
            for (int g = 0; g < chase.Length; g++)
                chaser.Groups[g] = chase[g].Emit(chaser.transform, "MarqueeBulbs", mats.Neon[5], false).GetComponent<Renderer>();

            Finish(MaxLights);
        }

        // ---- helpers ----

        float RoadClearance(Vector3 p)
        {
            // Takes the nearest track frame and returns the horizontal distance from its centre
            // line minus its half width, so the result is the distance from the road edge and is
            // negative inside the road; for example 20 from centre with half width 7 gives 13.
            var f = track[track.ClosestIndex(p, -1, 50)];
            return new Vector2(p.x - f.Position.x, p.z - f.Position.z).magnitude - f.HalfWidth;
        }

        /// <summary>
        /// Circle overlap test on the XZ plane that compares squared distance with the squared sum
        /// of radii; the comparison is strict, so touching circles count as free (radii 6 and 10
        /// with centres 16 apart give 256 &lt; 256, false, so the spot is free).
        /// </summary>
        bool Free(Vector3 c, float r)
        {
            var c2 = new Vector2(c.x, c.z);
            foreach (var (pc, pr) in taken)
                if ((pc - c2).sqrMagnitude < (r + pr) * (r + pr)) return false;
            return true;
        }

        void Take(Vector3 c, float r) => taken.Add((new Vector2(c.x, c.z), r));

        static Vector3 Level(Vector3 p) => new Vector3(p.x, 0f, p.z);

        int RandomNeon() => rng.Next(mats.Neon.Length);
        /// <summary>
        /// Wraps with modulo, so names repeat once the list is exhausted.
        /// </summary>
        string NextCasinoName() => CasinoNames[nameIndex++ % CasinoNames.Length];
        MeshBuilder NextBulb() => chase[bulb++ % chase.Length];

        void Strip(Material neon, Vector3 center, Vector3 normal, Vector3 up, float width, float height)
        {
            // Draws a flat solid glyph quad in the unlit batch of the given material, used for
            // glowing bands and panels.
            unlitBatches.For(neon).AddFacingQuad(center, normal, up, width, height, GlyphAtlas.Solid);
        }

        // ---- the Strip ----

        void BuildGround()
        {
            // Lays 400-unit tiles over x -8000..8000 and z -6000..9200, using the road material
            // near the strip and sand elsewhere.
            var road = batches.For(mats.Ground);
            var sand = batches.For(desert);
            // UVs are world position / 8, so the texture repeats every 8 units and adjacent tiles
            // line up.
            Vector2 uv(float x, float z) => new Vector2(x, z) / 8f;
            for (float x = -8000f; x < 8000f; x += 400f)
            {
                for (float z = -6000f; z < 9000f; z += 400f)
                {
                    // The test uses each tile's lower-left corner: |x + 200| < 1600 admits x from
                    // -1600 to 1200 and the z bounds admit -600 to 4000, so road tiles cover x
                    // -1600..1600 and z -600..4400.
                    var dst = (Mathf.Abs(x + 200f) < 1600f && z > -1000f && z < 4400f) ? road : sand;
                    dst.AddQuad(new Vector3(x, GroundY, z),
                                new Vector3(x, GroundY, z + 400f),
                                new Vector3(x + 400f, GroundY, z + 400f),
                                new Vector3(x + 400f, GroundY, z),
                                uv(x, z), uv(x, z + 400f), uv(x + 400f, z + 400f), uv(x + 400f, z),
                                Vector3.up);
                }
            }
        }

        void BuildLamps()
        {
            int n = 0;
            // Starts 15 past the first distance and stops 10 short of the last, placing a post
            // pair every LampSpacing.
            for (float d = track.FirstDistance + 15f; d < track.LastDistance - 10f; d += LampSpacing)
            {
                var f = track.FrameAt(d);
                foreach (int side in new[] { -1, 1 })
                    AddLampPost(f, side, mats.RailCyan, WorldMaterials.GoldPalette[2], 10f, 11000f, n++ % 4 == 0);
            }
        }

        void BuildPalms()
        {
            // The step is redrawn on every iteration, so palm pairs are 16 to 22 apart along the
            // track.
            for (float d = track.FirstDistance + 5f; d < track.LastDistance; d += Range(16f, 22f))
            {
                var f = track.FrameAt(d);
                foreach (int side in new[] { -1, 1 })
                {
                    // Each palm stands 3.5 to 5 beyond the road edge, with each side drawing its
                    // own offset.
                    var p = f.Lateral(side * (f.HalfWidth + Range(3.5f, 5f)), 0f);
                    AddPalm(new Vector3(p.x, GroundY, p.z), Range(11f, 16f), trunk, frond);
                }
            }
        }

        void BuildWelcomeSign()
        {
            // The sign sits at track distance -70 and faces back along the track.
            var f = track.FrameAt(-70f);
            var clockwise = -Flat(f.Forward);
            var centre = f.Lateral(-(f.HalfWidth + 9f), 8f);
            // The extra 45-degree roll about the facing axis turns the square backing into a
            // diamond.
            var rot = Quaternion.LookRotation(clockwise, Vector3.up) * Quaternion.Euler(0f, 0f, 45f);
            unlitBatches.For(mats.SignBacking).AddBox(centre, rot, new Vector3(7.4f, 7.4f, 0.4f), 1f, true);
            var hot = mats.Neon[1];
            var gold = mats.Neon[0];
            // text faces against-the-clock: visible to an oncoming driver
            var faceNormal = clockwise;
            var faceUp = Vector3.up;
            var letters = centre + faceNormal * 0.22f;
            CityBuilder.AddText(unlitBatches.For(hot), letters + faceUp * 2.6f, faceNormal, faceUp, "WELCOME", 0.750f, true);
            CityBuilder.AddText(unlitBatches.For(hot), letters + faceUp * 1.6f, faceNormal, faceUp, "TO FABULOUS", 0.600f, true);
            CityBuilder.AddText(unlitBatches.For(gold), letters, faceNormal, faceUp, "LAS VEGAS", 1.150f, true);
            CityBuilder.AddText(unlitBatches.For(hot), letters - faceUp * 1.6f, faceNormal, faceUp, "NEVADA", 0.650f, true);
            CityBuilder.AddText(unlitBatches.For(mats.Neon[3]), letters + faceUp * 6.2f, faceNormal, faceUp, "*", 1.6f, true);

            // chase lamps around its border
            var right = Vector3.Cross(faceNormal, faceUp);
            var corners = new[] { letters + faceUp * 5.1f, letters + right * 5.1f, letters - faceUp * 5.1f, letters - right * 5.1f };
            for (int c = 0; c < 4; c++)
            {
                // The q < 1 bound stops each edge short of the next corner, which the following
                // edge begins with, so corners are not drawn twice.
                for (float q = 0f; q < 1f; q += 1f / 9f)
                    NextBulb().AddFacingQuad(Vector3.Lerp(corners[c], corners[(c + 1) % 4], q),
                                             faceNormal, faceUp, 0.32f, 0.32f, GlyphAtlas.Solid);
            }

            foreach (float off in new[] { -1.4f, 1.4f })
            {
                // Two legs 1.4 either side of centre run from 8.1 to 4 below the sign centre.
                batches.For(mats.Metal).AddBeam(centre + right * off - faceUp * 8.1f, centre + right * off - faceUp * 4f, 0.3f, faceNormal);
            }
            RequestLight(letters + clockwise * 4f, WorldMaterials.GoldPalette[1], 9000f, 25f, true, true);
            // Reserves the sign's ground so later stages keep clear of it.
            Take(centre, 6f);
        }

        void BuildOldVegas()
        {
            // Motel lots fill both sides up to distance 320, just before the resort stage's first
            // lot at 330 to 420.
            foreach (int side in new[] { -1, 1 })
            {
                float d = track.FirstDistance + Range(0f, 10f);
                while (d < 320f)
                {
                    var f = track.FrameAt(d);
                    float frontage = Range(18f, 32f);
                    float depth = Range(14f, 22f);
                    float h = Range(6f, 11f);
                    var inward = Flat(f.Right) * side;
                    // Starts at the curb and steps inward by a 10 to 16 setback plus half the
                    // depth, so the lot's front face sits at the setback.
                    var pos = Level(f.Lateral(side * f.HalfWidth, 0f)) + inward * (Range(10f, 16f) + depth * 0.5f);
                    pos.y = GroundY;
                    // The reservation radius is 0.55 of the larger side; for example frontage 30
                    // and depth 20 give 16.5.
                    float r = Mathf.Max(frontage, depth) * 0.55f;
                    // Measured from this frame alone, the clearance is at least 10 + depth/2, so
                    // the second test can only fail where another part of the track is nearer than
                    // this frame.
                    if (Free(pos, r) && RoadClearance(pos) > depth * 0.5f + 6f)
                    {
                        Take(pos, r);
                        var rot = Quaternion.LookRotation(-inward, Vector3.up);
                        batches.For(mats.Facades[rng.Next(mats.Facades.Length)])
                               .AddBox(pos + Vector3.up * (h * 0.5f), rot, new Vector3(frontage, h, depth), 32f);

                        // roof sign along the front edge
                        var normal = -inward;
                        var roofPos = pos + normal * (depth * 0.5f);
                        float glyphH = Range(1.0f, 1.5f);
                        // Counts how many glyphs of height glyphH fit into 90% of the frontage;
                        // for example frontage 24 and glyphH 1.2 give (21.6 - 1.44) / 1.02 =
                        // 19.76, floored to 19, plus 1, which is 20.
                        int capacity = Mathf.FloorToInt((frontage * 0.9f - glyphH * 1.2f) / (glyphH * 0.85f)) + 1;
                        // Roofs too narrow for four glyphs get no sign.
                        if (capacity >= 4)
                            AddSignPanel(roofPos + normal * 0.3f + Vector3.up * (h + glyphH),
                                normal, GlyphAtlas.Pick(OldVegasWords, capacity, rng), glyphH, RandomNeon());

                        // a street blade on a little post
                        if (Chance(0.6))
                        {
                            // The post stands 6 past the road edge, nearer the road than the
                            // building.
                            var postPos = Level(f.Lateral(side * (f.HalfWidth + 6f), 0f));
                            float bladeH = Range(8f, 12f);
                            batches.For(mats.Metal).AddBeam(postPos + Vector3.up * GroundY, postPos + Vector3.up * bladeH, 0.35f, Vector3.forward);
                            AddBladeSign(postPos + Vector3.up * (bladeH - 4f) + normal * 0.1f,
                                inward, Flat(f.Forward), GlyphAtlas.Pick(BladeWordsOld, 6, rng),
                                Range(0.8f, 1.1f), RandomNeon());
                        }
                    }
                    // Advances by the drawn frontage whether or not the lot was placed, so a
                    // rejected lot still leaves a gap.
                    d += frontage + Range(4f, 14f);
                }
            }
        }

        void BuildResorts()
        {
            foreach (int side in new[] { -1, 1 })
            {
                // Each side starts independently at 330 to 420 and walks until 200 past the last
                // track distance.
                float d = Range(330f, 420f);
                while (d < track.LastDistance + 200f)
                {
                    var f = track.FrameAt(d);
                    float frontage = Range(110f, 170f);
                    // On success the walk skips the resort plus a 15 to 40 gap; on failure it
                    // moves LampSpacing on and retries with a new frontage.
                    if (PlaceResort(f, side, frontage))
                        d += frontage + Range(15f, LampSpacing);
                    else
                        d += LampSpacing;
                }
            }
        }

        /// <summary>
        /// Places one resort centred 75 inward from the curb and returns false only when its
        /// footprint overlaps a reservation; it does no road-clearance test.
        /// </summary>
        bool PlaceResort(TrackFrame f, int side, float frontage)
        {
            var inward = Flat(f.Right) * side;
            var normal = -inward;
            var fwd = Flat(f.Forward);
            var curb = Level(f.Lateral(side * f.HalfWidth, 0f));
            var pos = curb + inward * 75f + Vector3.up * GroundY;
            // For example frontage 140 gives a radius of 84, while narrow resorts still reserve at
            // least 42 because of the 70 depth.
            float r = Mathf.Max(frontage, 70f) * 0.6f;
            if (!Free(pos, r)) return false;
            Take(pos, r);
            var rot = Quaternion.LookRotation(normal, Vector3.up);
            string name = NextCasinoName();
            var neon = mats.Neon[RandomNeon()];

            // level-length flank
            float h = Range(14f, 22f);
            batches.For(glass).AddBox(pos + Vector3.up * (h * 0.5f), rot, new Vector3(frontage, h, 70f), 8f);
            // The podium is 70 deep, so its road-facing wall is 35 out from the centre, which is
            // 40 from the curb.
            var blade0 = pos + normal * 35f;
            Strip(neon, blade0 + normal * 0.05f + Vector3.up * (h - 0.6f), normal, Vector3.up, frontage, 0.5f);
            Strip(mats.LaneLight, blade0 + normal * 0.05f + Vector3.up * 3f, normal, Vector3.up, frontage * 0.5f, 5f);
            // Fits the name into 75% of the frontage at 0.85 glyph heights per character, capped
            // at 6; for example "GOLD RUSH" (9 characters) on frontage 120 gives 90 / 7.65 = 11.8,
            // capped to 6.
            float nameH = Mathf.Min(6f, frontage * 0.75f / (name.Length * 0.85f));
            CityBuilder.AddText(unlitBatches.For(neon), blade0 + normal * 0.1f + Vector3.up * (h * 0.55f), normal, Vector3.up, name, nameH, true);

            // marquee head at the kerb end
            var mqPos = pos + normal * (35f + 10f) + fwd * (Range(-0.25f, 0.25f) * frontage) + Vector3.up * 8f;
            batches.For(mats.Metal).AddBox(mqPos, rot, new Vector3(34f, 1.2f, 20f), 2f, true);
            // 10.05 is half the canopy's 20 depth plus a small offset, so the strip sits just off
            // its front.
            Strip(neon, mqPos + normal * 10.05f, normal, Vector3.up, 34f, 0.5f);
            RequestLight(mqPos - Vector3.up * 2f, WorldMaterials.GoldPalette[3], 22000f, 45f, true, true);
            // Forty percent of resorts get two towers.
            int topTowers = Chance(0.4) ? 2 : 1;
            for (int t = 0; t < topTowers; t++)
            {
                float th = Range(110f, 230f);
                float tw = Range(45f, 70f);
                float td = Range(24f, 34f);
                // Towers stand behind the podium, 8 past its back wall; a pair is offset ±0.275
                // frontage along the road, while a single tower stays centred.
                var tp = pos + inward * (35f + td * 0.5f + 8f) + fwd * ((topTowers == 1 ? 0f : t - 0.5f) * frontage * 0.55f);
                AddTower(tp, rot, new Vector3(tw, th, td), 1.0);
                var sPos = tp + normal * (td * 0.5f + 0.3f) + Vector3.up * (th - 12f);
                float sH = Mathf.Min(7f, tw * 0.85f / (name.Length * 0.85f));
                CityBuilder.AddText(unlitBatches.For(neon), sPos, normal, Vector3.up, name, sH, true);
            }

            // blade sign halfway out over the pavement, on a mast
            var bladePos = curb + inward * Range(8f, 12f) + fwd * (Range(-0.3f, 0.3f) * frontage) + Vector3.up * GroundY;
            float mastH = Range(36f, 52f);
            // The mast box is centred at a quarter of mastH and is half mastH tall, so it spans
            // from the ground to mid-height.
            batches.For(mats.Metal).AddBox(bladePos + Vector3.up * (mastH * 0.25f), rot, new Vector3(1.6f, mastH * 0.5f, 3f), 2f, true);
            var bFace = bladePos + Vector3.up * (mastH * 0.72f);
            var bSize = new Vector3(2f, mastH * 0.5f, 12f);
            // The backing spans 0.47 to 0.97 of mastH and is 2 thick along the road, so its two
            // broad faces point up and down the track.
            unlitBatches.For(mats.SignBacking).AddBox(bFace, rot, bSize, 2f, true);
            foreach (float s in new[] { -1f, 1f })
            {
                // Each face centre sits half the thickness plus 0.02 along ±fwd, once for each
                // side.
                var faceC = bFace + fwd * (s * (bSize.x * 0.5f + 0.02f));
                var right2 = Vector3.Cross(fwd * s, Vector3.up).normalized;
                float w = bSize.z;
                float hh = bSize.y;
                // chase lamps around each face
                for (float q = -0.5f; q <= 0.5f; q += 0.1f)
                {
                    NextBulb().AddFacingQuad(faceC + right2 * (q * w) + Vector3.up * (hh * 0.5f - 0.3f),
                        fwd * s, Vector3.up, 0.4f, 0.4f, GlyphAtlas.Solid);
                    NextBulb().AddFacingQuad(faceC + right2 * (q * w) - Vector3.up * (hh * 0.5f - 0.3f),
                        fwd * s, Vector3.up, 0.4f, 0.4f, GlyphAtlas.Solid);
                }
                var up = unlitBatches.For(neon);
                // Sized from the name's full length, capped at 2.4.
                float nh = Mathf.Min(2.4f, hh * 0.55f / (name.Length * 1.15f));
                CityBuilder.AddText(up, faceC + Vector3.up * (hh * 0.22f), fwd * s, Vector3.up, name.Replace(" ", ""), nh, false);
                Strip(mats.LaneLight, faceC - Vector3.up * (hh * 0.28f), fwd * s, Vector3.up, w * 0.8f, hh * 0.3f);
                var sub = GlyphAtlas.Pick(MarqueeWords, 9, rng);
                CityBuilder.AddText(unlitBatches.For(mats.Neon[3]), faceC + (fwd * s) * 0.03f - Vector3.up * (hh * 0.28f),
                    fwd * s, Vector3.up, sub, Mathf.Min(1.6f, w * 0.7f / (sub.Length * 0.85f)), true);
            }
            // Finds the chosen neon material's index in mats.Neon to take the matching colour from
            // mats.NeonColors.
            RequestLight(bFace + inward * 3f, mats.NeonColors[System.Array.IndexOf(mats.Neon, neon)], 16000f, LampSpacing * 1f, false, true);
            return true;
        }

        void BuildPyramid(Vector3 c)
        {
            c.y = GroundY;
            // The square base is 160 wide and the apex stands 110 above its centre.
            Take(c, 104f);
            float apexH = 110f;
            var apex = c + Vector3.up * apexH;
            var basePts = new[] { new Vector3(-80f, 0f, -80f), new Vector3(80f, 0f, -80f), new Vector3(80f, 0f, 80f), new Vector3(-80f, 0f, 80f) };
            var panes = batches.For(glass);
            var edges = unlitBatches.For(mats.RailMagenta);
            for (int i = 0; i < 4; i++)
            {
                var p0 = c + basePts[i];
                var p1 = c + basePts[(i + 1) % 4];
                // four faces, no bottom
                panes.AddQuad(p1, apex, apex, p0, Rect.zero);
                // edges
                edges.AddBeam(p0, apex, 0.6f, Vector3.up);
                edges.AddBeam(p0 + Vector3.up * 0.3f, p1 + Vector3.up * 0.3f, 0.5f, Vector3.up);
            }
            // sky light
            unlitBatches.For(mats.RailCyan).AddBox(apex + Vector3.up * 1500f, Quaternion.identity, new Vector3(5f, 3000f, 5f), 1f, true);
            RequestLight(apex + Vector3.up * 4f, WorldMaterials.GoldPalette[3], 6e4f, 120f, true, true);
            // The label sits 18 up, toward the corner between the +x and -z faces, with its normal
            // tilted upward.
            CityBuilder.AddText(unlitBatches.For(mats.Neon[0]), c + new Vector3(41f, 18f, -40f), new Vector3(1f, 0.6f, -1f).normalized, Vector3.up, "PHARAOH", 4.5f, true);
        }

        void BuildTower(Vector3 c)
        {
            c.y = GroundY;
            Take(c, 40f);
            float shaftH = 230f;
            // The pod starts 2 below the shaft top so the two overlap.
            float podY = shaftH - 2f;
            AddPrism(batches.For(mats.Concrete), c, shaftH, 11f, 7f, 10);
            AddPrism(batches.For(glass), c + Vector3.up * podY, 26f, 22f, 22f, 16);
            // ring lights
            var rings = unlitBatches.For(mats.RailMagenta);
            foreach (float ry in new[] { podY + 0.5f, podY + 8f, podY + 16f, podY + 25.5f })
                AddPrism(rings, c + Vector3.up * ry, 0.6f, 22.4f, 22.4f, 16);
            // mast + beacon
            AddPrism(batches.For(mats.Metal), c + Vector3.up * (podY + 26f), 70f, 3f, 0.6f, 8);
            // 325 is just above podY + 26 + 70 = 324, where the mast prism ends if that argument
            // is its height.
            unlitBatches.For(mats.Beacon).AddBox(c + Vector3.up * 325f, Quaternion.identity, Vector3.one * 2.2f, 1f, true);
            RequestLight(c + Vector3.up * 240f + new Vector3(-30f, 0f, 0f), WorldMaterials.GoldPalette[2], 5e4f, 90f, true, true);
            CityBuilder.AddText(unlitBatches.For(mats.Neon[1]), c + new Vector3(-22.5f, shaftH + 11f, 0f), Vector3.left, Vector3.up, "SKY TOWER", 4f, true);
        }

        void BuildVolcano(TrackFrame f, int side)
        {
            var inward = Flat(f.Right) * side;
            // The volcano centre stands 48 inward from the curb.
            var center = Level(f.Lateral(side * f.HalfWidth, 0f)) + inward * 48f + Vector3.up * GroundY;

            // lagoon
            float poolR = 30f;
            // Points on an ellipse stretched 1.4 times along world x, lifted 0.15 above the
            // ground.
            Vector3 P(float a, float r) => center + new Vector3(Mathf.Cos(a) * r * 1.4f, 0.15f, Mathf.Sin(a) * r);
            // Reserves 60, the pool radius plus 30.
            Take(center, poolR + 30f);
            var poolMat = WorldMaterials.Plain(mats.Metal, new Color(0.010f, 0.008f, 0.004f), 0.95f, "Lagoon", 0f, 1.0f);
            var pool = batches.For(poolMat);
            for (int i = 0; i < 28; i++)
            {
                float a0 = i * Mathf.PI * 2f / 28f;
                float a1 = (i + 1) * Mathf.PI * 2f / 28f;
                // Each of the 28 wedges repeats its last corner, which makes a triangle from the
                // centre, so together they fan out into a filled ellipse.
                AddDoubleQuad(pool, center + Vector3.up * 0.15f, P(a0, poolR), P(a1, poolR), P(a1, poolR));
                // The rim ring runs 0.4 outside the water edge and 0.4 above it.
                unlitBatches.For(mats.RailMagenta).AddBeam(P(a0, poolR + 0.4f) + Vector3.up * 0.4f, P(a1, poolR + 0.4f) + Vector3.up * 0.4f, 0.3f, Vector3.up);
            }

            // cone cluster
            var rockM = batches.For(rock);
            AddCone(rockM, center, 26f, 16f, 0f);
            for (int i = 0; i < 5; i++)
            {
                float a = i * 360f / 5f * Mathf.Deg2Rad;
                // Five smaller cones sit 72 degrees apart, 9 from the centre, each with its own
                // random size and last argument.
                AddCone(rockM, center + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * 9f, Range(12f, 18f), Range(7f, 10f), Range(0f, 60f));
            }
            var mouth = center + Vector3.up * 24f;
            unlitBatches.For(mats.WarmLamp).AddBox(mouth, Quaternion.identity, new Vector3(3f, 0.6f, 3f), 1f, true);

            // palms ringing the base
            for (int i = 0; i < 8; i++)
            {
                float a = i * 45f * Mathf.Deg2Rad;
                // Eight palms on an ellipse 33.8 by 26 that follows the lagoon's x stretch.
                var p = center + new Vector3(Mathf.Cos(a) * 26f * 1.3f, 0f, Mathf.Sin(a) * 26f);
                AddPalm(new Vector3(p.x, GroundY, p.z), Range(10f, 15f), trunk, frond);
            }

            // the show
            var go = new GameObject("Volcano");
            go.transform.SetParent(root, false);
            go.transform.position = mouth;
            var show = go.AddComponent<VolcanoShow>();
            show.Every = 30f;
            show.Length = 6f;
            show.Trigger = 260f;
            // The sound's last argument equals the show's Trigger value of 260.
            show.Setup(mats.Spray, AddSound(mouth, ProceduralAudio.FloodRoar(), 1f, 25f, 260f));
            show.Glow = CityBuilder.CreatePointLight(go.transform, mouth + Vector3.up * 6f, new Color(1f, 0.45f, 0.12f), 1f, 160f, true);
        }

        void BuildFountains(TrackFrame f, int side)
        {
            var inward = Flat(f.Right) * side;
            var fwd = Flat(f.Forward);
            var curb = Level(f.Lateral(side * f.HalfWidth, 0f));
            // The fountain centre sits 36 inward from the curb and reserves 95 around itself.
            var center = curb + inward * 36f + Vector3.up * GroundY;
            Take(center, 95f);
            // Looking along the road makes each box's local x point across the road and its z
            // point along it.
            var rot = Quaternion.LookRotation(fwd, Vector3.up);

            // glossy lake
            var lakeMat = WorldMaterials.Plain(mats.Metal, new Color(0.010f, 0.010f, 0.012f), 0.96f, "FountainLake", 0f, 1.0f);
            // The lake is 44 across and 150 along the road.
            batches.For(lakeMat).AddBox(center + Vector3.up * 0.1f, rot, new Vector3(44f, 0.2f, 150f), 8f);
            // travertine curb along the road side
            var edge = center - inward * 22.5f;
            batches.For(mats.Concrete).AddBox(edge + Vector3.up * 0.6f, rot, new Vector3(0.8f, 1.2f, 150f), 2f, true);
            // light strip along the edge of the water
            Strip(mats.LaneLight, edge + Vector3.up * 1.25f - inward * 0.42f, -inward, Vector3.up, 150f, 0.12f);

            // the hotel behind the water
            var hotel = center + inward * 70f;
            float hh = 130f;
            // The hotel tower is 30 deep and 140 long along the road.
            AddTower(hotel, rot, new Vector3(30f, hh, 140f), 1.0);
            // 15.3 places the name just in front of the tower's 15 half depth, facing the road.
            CityBuilder.AddText(unlitBatches.For(mats.Neon[0]), hotel - inward * 15.3f + Vector3.up * (hh - 12f),
                -inward, Vector3.up, "BELLA VISTA", 7f, true);
            // The reservation comes after the tower is built, which works because nothing between
            // the two checks taken.
            Take(hotel, 75f);

            // jets
            var go = new GameObject("Fountains");
            go.transform.SetParent(root, false);
            go.transform.position = center;
            var show = go.AddComponent<FountainShow>();
            show.Trigger = 380f;
            var jets = new List<ParticleSystem>();
            for (int i = 0; i < 18; i++)
                jets.Add(Jet(go.transform, center + fwd * (-68f + i * 8f) + Vector3.up * 0.3f));
            show.Jets = jets.ToArray();
            for (int i = 0; i < 6; i++)
                RequestLight(center + fwd * (-60f + i * 24f) + Vector3.up * 2f, WorldMaterials.GoldPalette[7], 9000f, 30f, true, true);
            AddSound(center, ProceduralAudio.FallsLoop(), 0.7f, 20f, 160f);
        }

        ParticleSystem Jet(Transform parent, Vector3 at)
        {
            // Builds one stopped upward spray jet and returns it for FountainShow to drive.
            var go = new GameObject("Jet");
            go.transform.SetParent(parent, false);
            go.transform.position = at;
            var ps = go.AddComponent<ParticleSystem>();
            // Stop with clear, together with playOnAwake off, keeps the jet silent until it is
            // played.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            // World simulation space leaves emitted drops in place if the parent moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(2.4f, 3.2f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(28f, 34f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.8f, 1.6f);
            main.startColor = new Color(1f, 0.95f, 0.85f, 0.5f);
            main.gravityModifier = 1f;
            main.maxParticles = 160;
            main.playOnAwake = false;
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 3f;
            shape.radius = 0.3f;
            // The cone emits along local z, and a -90 degree rotation about x turns that to +y, so
            // the jet points straight up.
            shape.rotation = new Vector3(-90f, 0f, 0f);
            var emission = ps.emission;
            emission.rateOverTime = 70f;
            var size = ps.sizeOverLifetime;
            size.enabled = true;
            // Each particle grows from 0.5 to 2.2 times its start size over its life.
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.5f), new Keyframe(1f, 2.2f)));
            var color = ps.colorOverLifetime;
            color.enabled = true;
            var grad = new Gradient();
            grad.colorKeys = new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
            grad.alphaKeys = new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.7f, 0.6f), new GradientAlphaKey(0f, 1f) };
            color.color = grad;
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Stretch;
            r.velocityScale = 0.12f;
            r.lengthScale = 1f;
            var jet = mats.Spray;
            // Each jet gets its own copy of the spray material with its tint and intensity
            // overridden, leaving mats.Spray unchanged.
            var m = new Material(jet);
            m.name = "FountainSpray";
            m.SetColor("_Tint", Color.white);
            m.SetFloat("_Intensity", 2.5f);
            r.sharedMaterial = m;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return ps;
        }

        void BuildCity()
        {
            // Candidate lots on a 70-unit grid over x -1500..1430 and z -900..4270.
            for (float x = -1500f; x < 1500f; x += 70f)
                for (float z = -900f; z < 4300f; z += 70f)
                {
                    // A quarter of lots are skipped outright; 15% of the rest become tall blocks
                    // of 60 to 160.
                    if (Chance(0.25)) continue;
                    var pos = new Vector3(x + Range(-10f, 10f), GroundY, z + Range(-10f, 10f));
                    var size = new Vector3(Range(25f, 50f), Chance(0.15) ? Range(60f, 160f) : Range(10f, 45f), Range(25f, 50f));
                    float r = Mathf.Max(size.x, size.z) * 0.6f;
                    // All random draws happen before this test, so rejected lots still consume
                    // random values; for example a 40 by 30 lot has r = 24 and needs a road
                    // clearance of at least 144.
                    if (RoadClearance(pos) < r + 120f || !Free(pos, r)) continue;
                    AddTower(pos, Quaternion.Euler(0f, Range(-3f, 3f), 0f), size, 0.25);
                    Take(pos, r);
                }
        }

        void BuildMountains()
        {
            var m = batches.For(rock);
            // The mountain ring is centred at z 1500; at 5500 to 7500 out, its cone centres stay
            // within the ground grid's x ±8000 and z -6000..9200.
            var c = new Vector3(0f, GroundY, 1500f);
            for (int i = 0; i < 60; i++)
            {
                // Sixty evenly spaced angles, each jittered by up to 0.04 radians.
                float a = i / 60f * Mathf.PI * 2f + Range(-0.04f, 0.04f);
                float d = Range(5500f, 7500f);
                var pos = c + new Vector3(Mathf.Cos(a) * d, 0, Mathf.Sin(a) * d);
                AddCone(m, pos, Range(250f, 800f), Range(900f, 1600f), Range(0f, 60f));
            }
        }
    }
}
