using System.Collections.Generic;
using UnityEngine;

namespace ZalveZo
{
    /// <summary>What you're running on right now. Zones are runs of track; each is a feel, and most
    /// carry their own ground and its material.</summary>
    public static class TrackSurface
    {
        public struct Feel
        {
            public float Grip;       // 1 normal. Low grip means the car drifts.
            public float Speed;      // Multiplies the cap.
            public float Roughness;  // shake amplitude
            public float Rollers;    // road humps, so you feel the crests and kickers
        }

        /// <summary>
        /// With Roughness and Rollers at zero, Height adds no noise or humps for these zones.
        /// </summary>
        static readonly Feel Tarmac = new Feel { Grip = 1f, Speed = 1f };

        public static Feel For(TrackZone zone) => zone switch
        {
            TrackZone.River => new Feel { Grip = 0.8f, Speed = 1f, Roughness = 0.35f, Rollers = 0.9f },
            TrackZone.Rapids => new Feel { Grip = 0.7f, Speed = 0.98f, Roughness = 0.9f, Rollers = 1.8f },
            TrackZone.Crest => new Feel { Grip = 0.95f, Speed = 1f, Roughness = 0.6f, Rollers = 1f },
            TrackZone.Scree => new Feel { Grip = 0.62f, Speed = 0.97f, Roughness = 0.5f, Rollers = 0.8f },
            TrackZone.Piste => new Feel { Grip = 0.6f, Speed = 1.14f, Roughness = 0.45f, Rollers = 1.6f },
            TrackZone.Glade => new Feel { Grip = 0.65f, Speed = 1.08f, Roughness = 0.55f, Rollers = 1.1f },
            TrackZone.Shore => new Feel { Grip = 0.6f, Speed = 1f, Roughness = 0.35f, Rollers = 1.4f },
            TrackZone.Ice => new Feel { Grip = 0.38f, Speed = 1.04f, Roughness = 0.06f, Rollers = 0f },
            TrackZone.Bog => new Feel { Grip = 0.8f, Speed = 0.86f, Roughness = 0.4f, Rollers = 1.2f },
            TrackZone.Dune => new Feel { Grip = 0.72f, Speed = 0.97f, Roughness = 0.4f, Rollers = 1.8f },
            TrackZone.Regolith => new Feel { Grip = 0.9f, Speed = 1f, Roughness = 0.35f, Rollers = 1.7f },
            TrackZone.Dust => new Feel { Grip = 0.72f, Speed = 0.98f, Roughness = 0.45f, Rollers = 1.4f },
            TrackZone.Deck or TrackZone.Tube or TrackZone.Loop => new Feel { Grip = 1f, Speed = 1.04f },
            _ => Tarmac,
        };

        /// <summary>
        /// Relies on TrackZone's declaration order: every zone numbered at or after Bog counts as
        /// off-road, so inserting a member before Bog moves the split.
        /// </summary>
        public static bool OffRoad(TrackZone zone) => zone >= TrackZone.Bog;

        static readonly Dictionary<(TrackZone, Material), Material> cache = new Dictionary<(TrackZone, Material), Material>();

        public static Material MaterialFor(TrackZone zone, WorldMaterials mats)
        {
            // A cached material counts only while it still exists: Unity's == reports destroyed
            // objects as null, so those are rebuilt. The key includes the road material, so each
            // material set gets its own entries.
            if (cache.TryGetValue((zone, mats.Road), out var m) && m != null) return m;
            m = zone switch
            {
                TrackZone.River => WorldMaterials.Plain(mats.Metal, new Color(0.010f, 0.008f, 0.016f), 0.94f, "RiverWater", 0f, 1f),
                TrackZone.Rapids => WorldMaterials.Plain(mats.Metal, new Color(0.30f, 0.29f, 0.34f), 0.6f, "Whitewater", 0f, 0.4f),
                TrackZone.Shore or TrackZone.Ice => WorldMaterials.Plain(mats.Metal, new Color(0.42f, 0.50f, 0.58f), 0.88f, "Ice", 0f, 1f),
                TrackZone.Crest => Ground(mats, Kind.Rock, new Color(0.16f, 0.165f, 0.175f), 0.42f, "Granite"),
                TrackZone.Scree => Ground(mats, Kind.Dirt, new Color(0.12f, 0.12f, 0.125f), 0.22f, "Scree"),
                TrackZone.Piste or TrackZone.Glade => Ground(mats, Kind.Snow, new Color(0.34f, 0.37f, 0.39f), 0.22f, "Snow"),
                TrackZone.Dune => Ground(mats, Kind.Dirt, new Color(0.10f, 0.06f, 0.03f), 0.38f, "TitanDune"),
                TrackZone.Regolith => Ground(mats, Kind.Snow, new Color(0.13f, 0.13f, 0.13f), 0.12f, "Regolith"),
                TrackZone.Dust => Ground(mats, Kind.Dirt, new Color(0.16f, 0.06f, 0.03f), 0.18f, "MarsDust"),
                TrackZone.Deck or TrackZone.Tube or TrackZone.Loop => mats.Road,
                // Bog and anything else: near-black mud with a red charge.
                _ => Ground(mats, Kind.Mud, new Color(0.07f, 0.045f, 0.028f), 0.36f, "Mud"),
            };
            if (zone == TrackZone.River) m.SetColor("_EmissiveColor", new Color(0.09f, 0.04f, 0.16f));
            // Deck, Tube and Loop store mats.Road itself, so anything done to that entry affects
            // the road material.
            cache[(zone, mats.Road)] = m;
            return m;
        }

        static readonly Dictionary<Kind, (Texture2D colour, Texture2D normal)> textures = new Dictionary<Kind, (Texture2D, Texture2D)>();

        /// <summary>Bands across a lap course.</summary>
        public const int CourseColumns = 12;
        const float Wavelength = 16f;
        const float RollerSpacing = 55f;
        const float KickerRamp = 60f;
        const float KickerHeight = 2.2f;
        const float KickerDrop = 30f;
        const float MaxRise = 0.15f;
        static TrackSpline gridTrack;
        static float[] grid;

        public static float[] RoughnessPerFrame(TrackSpline track, TrackDef def)
            => PerFrame(track, def, f => f.Roughness);

        public static void ForgetCourse()
        {
            gridTrack = null;
            grid = null;
        }

        /// <summary>
        /// Every course's heights, computed at station so the mesh's floor and the grid agree exactly.
        /// The slope limit ensures the rise is no higher than 0.15 m per metre forward.
        /// </summary>
        public static float[] CourseGrid(TrackSpline track, TrackDef def)
        {
            // The cache key is the track reference alone. A different def on the same track still
            // gets the stored grid until ForgetCourse clears it.
            if (gridTrack == track && grid != null) return grid;
            var roughness = RoughnessPerFrame(track, def);
            var rollers = RollersPerFrame(track, def);
            // Twelve bands need thirteen edge columns. Column c of station i is at i * 13 + c, and
            // columns 0, 6 and 12 map to lateral −1, 0 and 1.
            int n = track.Count, cross = CourseColumns + 1;
            var g = new float[n * cross];
            for (int i = 0; i < n; i++)
                for (int c = 0; c < cross; c++)
                    g[i * cross + c] = Height(track[i], roughness[i], rollers[i], (c / (float)CourseColumns) * 2f - 1f, def.Jumps);
            // Limit how fast the course can rise along its length, each column along its own line.
            // Two laps close the seam on a loop; station zero keeps its height on the first lap.
            float worst = 0f, worstAt = 0f, lowered = 0f;
            var prev = new float[cross];
            for (int c = 0; c < cross; c++) prev[c] = g[c];
            int laps = track.Loop ? 2 : 1;
            for (int plateau = 0; plateau < laps; plateau++)
                for (int i = plateau == 0 ? 1 : 0; i < n; i++)
                {
                    int prev0 = i == 0 ? n - 1 : i - 1;
                    // Station zero's predecessor is the last station, whose distance lies ahead of
                    // it, so the spacing is used instead. The 0.01 floor keeps the slope division
                    // finite.
                    float step = i == 0 ? track.Spacing : Mathf.Max(0.01f, track[i].Distance - track[prev0].Distance);
                    bool bent = false;
                    for (int c = 0; c < cross; c++)
                    {
                        float here = g[i * cross + c];
                        // Slope statistics come from heights before limiting, since prev holds the
                        // raw value. The limit itself uses the already-limited predecessor in g.
                        if (plateau == 0)
                        {
                            float slope = (here - prev[c]) / step;
                            prev[c] = here;
                            if (slope > worst) { worst = slope; worstAt = track[i].Distance; }
                        }
                        // This only ever lowers a point, and descents are left alone. With a 2 m
                        // step and the previous station at 1.0 m, this point is capped at 1.3 m.
                        float limited = Mathf.Min(here, g[prev0 * cross + c] + MaxRise * step);
                        if (limited < here) bent = true;
                        lowered = Mathf.Max(lowered, here - limited);
                        g[i * cross + c] = limited;
                    }
                    // Second lap: stop once a station no longer needs lowering
                    if (plateau == 1 && i > 0 && !bent) break;
                }
            if (worst > 0f) Debug.Log($"[ZalveZo] Course: steepest rise {worst:0.00} at {worstAt:0} m, held to {MaxRise:0.00} (lowered up to {lowered:0.00} m)");
            gridTrack = track;
            grid = g;
            return g;
        }

        /// <summary>Height over the course's ground grid at a lateral position (−1 left … 1 right).</summary>
        public static float GridHeight(float[] grid, int frame, float lateral)
        {
            int cross = CourseColumns + 1;
            float c = (Mathf.Clamp(lateral, -1f, 1f) + 1f) * 0.5f * CourseColumns;
            // Capping at 11 lets lateral 1 read column 12 with weight 1 instead of indexing past
            // the row. Lateral 0.1 gives c = 6.6: columns 6 and 7, 60% of the way across.
            int i = Mathf.Min(CourseColumns - 1, Mathf.FloorToInt(c));
            return Mathf.Lerp(grid[frame * cross + i], grid[frame * cross + i + 1], c - i);
        }

        public static float[] RollersPerFrame(TrackSpline track, TrackDef def)
        {
            var amount = PerFrame(track, def, f => f.Rollers, straightOnly: true);
            // Scaled by gravity: at lower gravity the rollers shrink.
            float scale = Mathf.Sqrt(Mathf.Min(1f, def.Gravity / 26f));
            for (int i = 0; i < amount.Length; i++) amount[i] *= scale;
            return amount;
        }

        /// <summary>Each frame's feature averaged over a span around it, so each zone fades in and out smoothly.</summary>
        static float[] PerFrame(TrackSpline track, TrackDef def, System.Func<Feel, float> pick, bool straightOnly = false)
        {
            int n = track.Count;
            var raw = new float[n];
            for (int i = 0; i < n; i++)
            {
                var f = track[i];
                raw[i] = pick(For(f.Zone));
                // Along the straight parts and quiet as it turns.
                if (straightOnly) raw[i] *= Mathf.Clamp01(1f - Mathf.Abs(f.Curvature) * 150f);
                // But then run clear of the things the ground is already doing: the start and finish, the boost
                // pads and the kickers
                bool placed = (f.Distance > -80f && f.Distance < 25f)
                              || (!track.Loop && f.Distance > track.Length - 15f && f.Distance < track.Length + 15f)
                              || (track.Loop && f.Distance > track.Length - 80f);
                // Also zeroed are 24 m around each boost pad and from 90 m before each jump to 60
                // m after it, which covers its ramp and drop. BoostPads is enumerated without the
                // null check Jumps gets.
                foreach (var (at, _) in def.BoostPads) placed |= Mathf.Abs(f.Distance - at) < 24f;
                if (def.Jumps != null)
                    foreach (var at in def.Jumps) placed |= f.Distance > at - 90f && f.Distance < at + KickerRamp;
                if (placed) raw[i] = 0f;
            }
            // This is a box average over about 20 m each side, with at least one station. A
            // spacing of 2 m gives half = 10 and 21 samples. Indices past either end go through
            // track.Wrap.
            int half = Mathf.Max(1, Mathf.RoundToInt(20f / track.Spacing));
            var out0 = new float[n];
            for (int i = 0; i < n; i++)
            {
                float sum = 0f;
                for (int j = -half; j <= half; j++) sum += raw[track.Wrap(i + j)];
                out0[i] = sum / (half * 2 + 1);
            }
            return out0;
        }

        /// <summary>The course's height above its own grade at a point: the value the ground mesh and the line's
        /// height agree on.</summary>
        public static float Height(TrackFrame f, float roughness, float rollers, float lateral, float[] jumps)
        {
            float h = 0f;
            if (roughness > 0f)
            {
                // Band-limited value noise: two Perlin octaves along and across the track.
                float s = f.Distance / Wavelength, c = lateral * f.HalfWidth / Wavelength;
                float n = Mathf.PerlinNoise(s + 31.7f, c * 0.8f + 7.3f) * 0.7f + Mathf.PerlinNoise(s * 2.3f + 3.1f, c * 2f + 19f) * 0.3f;
                // PerlinNoise sits mostly in 0..1, so this spans about −0.9 to 1.1 times the
                // roughness.
                h += (n - 0.45f) * 2f * roughness;
                // The bog has a ditch down each side of the track
                if (f.Zone == TrackZone.Bog)
                {
                    // This is a Gaussian trough centred at lateral ±0.45: 0.35 m deep there and
                    // about 0.13 m at ±0.57. It sits inside the roughness check, so it fades with
                    // the smoothed Bog roughness.
                    float ditch = (Mathf.Abs(lateral) - 0.45f) / 0.12f;
                    h -= 0.35f * Mathf.Exp(-ditch * ditch);
                }
            }
            if (rollers > 0f)
            {
                // A single Perlin octave, thresholded, so only its peaks make humps.
                float cliff = Mathf.Clamp01((Mathf.PerlinNoise(f.Distance / RollerSpacing + 5.3f, 2.9f + lateral * 0.15f) - 0.52f) / 0.18f);
                h += rollers * 1.5f * cliff * cliff;                // crests feel like air, gaps like falling
            }
            // Kickers: a ramp up to the jump, then a drop back down on the far side.
            if (jumps != null)
                foreach (var at in jumps)
                {
                    // a runs from 0 at 60 m before the jump to 1 at the jump, where the ramp
                    // reaches 2.2 m. At a = 1.5, 30 m past the jump, the drop is back to zero.
                    float a = (f.Distance - (at - KickerRamp)) / KickerRamp;
                    if (a > 0f && a <= 1f) h += KickerHeight * a * a;
                    else if (a > 1f && a < 1.5f) h += KickerHeight * (1f - (a - 1f) * KickerRamp / KickerDrop);
                }
            // Fades out towards the edges of the track.
            float dip = Mathf.Abs(lateral);
            // Scaling by 1 − lateral⁴ gives 0.94 at half width and zero at both edges, so the
            // track's borders sit at grade.
            return h * (1f - dip * dip * dip * dip);
        }

        enum Kind { Snow, Dirt, Mud, Rock }

        /// <summary>Ground: a plain material with a tiling colour-variation map and normal map.</summary>
        static Material Ground(WorldMaterials mats, Kind kind, Color color, float smoothness, string name)
        {
            var m = WorldMaterials.Plain(mats.Metal, color, smoothness, name, 0f, 0f);
            var (colour, normal) = GroundTextures(kind);
            m.SetTexture("_BaseColorMap", colour);
            m.SetTexture("_NormalMap", normal);
            m.SetFloat("_NormalScale", 1f);
            m.EnableKeyword("_NORMALMAP");
            m.EnableKeyword("_NORMALMAP_TANGENT_SPACE");
            return m;
        }

        static (Texture2D colour, Texture2D normal) GroundTextures(Kind kind)
        {
            // Textures are built once per kind and shared by every material of that kind. A
            // destroyed texture reads as null and is rebuilt.
            if (textures.TryGetValue(kind, out var t) && t.colour != null) return t;
            // Base (colour-variation map) and normal come from tiling noise fields.
            float amp;
            float[] val;
            float[] breakup;
            switch (kind)
            {
                case Kind.Snow:
                    val = Blend(Fbm(256, cells: 8, octaves: 4, seed: 11), Fbm(256, cells: 64, octaves: 2, seed: 12), 0.75f);
                    breakup = Fbm(256, cells: 4, octaves: 3, seed: 13);
                    // Snow shading varies only from 0.88 to 1.02.
                    for (int i = 0; i < breakup.Length; i++) breakup[i] = 0.88f + breakup[i] * 0.14f;   // shading only — colour is the lift
                    amp = 3f; break;
                case Kind.Dirt:
                    val = Blend(Fbm(256, cells: 16, octaves: 3, seed: 21), Fbm(256, cells: 128, octaves: 1, seed: 22), 0.5f);
                    breakup = Blend(Fbm(256, cells: 8, octaves: 3, seed: 23), Fbm(256, cells: 128, octaves: 1, seed: 24), 0.6f);
                    // Dirt shading spans 0.6 to 1.4.
                    for (int i = 0; i < breakup.Length; i++) breakup[i] = 0.6f + breakup[i] * 0.8f;    // shading only — colour is the lift
                    amp = 8f; break;
                case Kind.Rock:
                    val = Blend(Fbm(256, cells: 6, octaves: 4, seed: 41), Fbm(256, cells: 96, octaves: 1, seed: 42), 0.7f);
                    var rookBase = Fbm(256, cells: 128, octaves: 1, seed: 43);
                    var rookCrystal = Fbm(256, cells: 8, octaves: 3, seed: 44);
                    breakup = new float[rookBase.Length];
                    for (int i = 0; i < breakup.Length; i++)
                        breakup[i] = 0.75f + rookCrystal[i] * 0.3f
                                   + (rookBase[i] > 0.62f ? 0.35f : rookBase[i] < 0.36f ? -0.25f : 0f);   // shading only — colour is the lift
                    amp = 6f; break;
                default:
                    // Mud: the base map is a multiplicative grain jitter between 0.5 and 1.3.
                    var map = Blend(Fbm(256, cells: 12, octaves: 4, seed: 31), Fbm(256, cells: 48, octaves: 2, seed: 32), 0.7f);
                    var jitter = Fbm(256, cells: 6, octaves: 3, seed: 33);
                    for (int i = 0; i < jitter.Length; i++)
                        jitter[i] = Mathf.Lerp(0.5f, 1.3f, map[i] * 0.6f + jitter[i] * 0.4f);
                    val = map;
                    breakup = jitter;
                    amp = 7f; break;
            }
            var colors = new Color[256 * 256];
            var normals = new Color[256 * 256];
            for (int y = 0; y < 256; y++)
                for (int x = 0; x < 256; x++)
                {
                    float b = breakup[y * 256 + x];
                    colors[y * 256 + x] = new Color(b, b, b, 1f);
                    // Neighbours wrap modulo 256 so the normal map tiles without a seam. amp sets
                    // how steep the bumps read.
                    float l = val[y * 256 + ((x - 1 + 256) % 256)], rt = val[y * 256 + ((x + 1) % 256)];
                    float d = val[((y - 1 + 256) % 256) * 256 + x], u = val[((y + 1) % 256) * 256 + x];
                    var nrm = new Vector3((l - rt) * amp, (d - u) * amp, 1f).normalized;
                    normals[y * 256 + x] = new Color(nrm.x * 0.5f + 0.5f, nrm.y * 0.5f + 0.5f, nrm.z * 0.5f + 0.5f, 1f);
                }
            var colourField = new Texture2D(256, 256, TextureFormat.RGBA32, true) { name = kind + "Albedo", wrapMode = TextureWrapMode.Repeat, anisoLevel = 4 };
            colourField.SetPixels(colors);
            // Releasing the CPU copy means these pixels can't be read or set again.
            colourField.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            // This is linear so the normal vectors aren't gamma-converted the way the colour map
            // is.
            var normalField = new Texture2D(256, 256, TextureFormat.RGBA32, true, linear: true) { name = kind + "Normal", wrapMode = TextureWrapMode.Repeat, anisoLevel = 4 };
            normalField.SetPixels(normals);
            normalField.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            textures[kind] = (colourField, normalField);
            return (colourField, normalField);
        }

        // --- noise (seeded value noise, nothing exotic) ---

        static float[] Fbm(int size, int cells, int octaves, int seed)
        {
            var o = new float[size * size];
            float amp = 1f, total = 0f;
            for (int octave = 0; octave < octaves; octave++)
            {
                // Each octave gets its own fixed seed, so the same inputs always give the same
                // field.
                var rnd = new System.Random(unchecked(seed * 31 + octave));
                var lattice = new float[cells * cells];
                for (int i = 0; i < lattice.Length; i++) lattice[i] = (float)rnd.NextDouble();
                for (int y = 0; y < size; y++)
                    for (int x = 0; x < size; x++)
                    {
                        // x0 stays below cells for x < size, and the far corner wraps modulo
                        // cells, so each octave tiles across the texture.
                        float fx = x * cells / (float)size, fy = y * cells / (float)size;
                        int x0 = (int)fx, y0 = (int)fy;
                        float tx = Mathf.SmoothStep(0f, 1f, fx - x0), ty = Mathf.SmoothStep(0f, 1f, fy - y0);
                        int x1 = (x0 + 1) % cells, y1 = (y0 + 1) % cells;
                        x0 %= cells; y0 %= cells;
                        float a = Mathf.Lerp(lattice[y0 * cells + x0], lattice[y0 * cells + x1], tx);
                        float c = Mathf.Lerp(lattice[y1 * cells + x0], lattice[y1 * cells + x1], tx);
                        o[y * size + x] += Mathf.Lerp(a, c, ty) * amp;
                    }
                total += amp;
                cells *= 2;
                amp *= 0.5f;
            }
            // Dividing by the summed amplitudes keeps the result within the lattice's 0..1 range.
            for (int i = 0; i < o.Length; i++) o[i] /= total;
            return o;
        }

        static float[] Blend(float[] a, float[] b, float weightA)
        {
            var o = new float[a.Length];
            for (int i = 0; i < a.Length; i++) o[i] = a[i] * weightA + b[i] * (1f - weightA);
            return o;
        }
    }
}
