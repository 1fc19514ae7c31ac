/*
 * Builds Earth's day-colour and city-lights textures once, on first access, and relights them for
 * a given sun direction on each call to Lit. Draw resamples a decoded 1024×512 land mask onto a
 * 512×256 equirectangular grid and blurs it twice, once for the coastline and once for the shelf.
 * It then layers biome, ice, ocean and cloud colour per pixel from latitude bands, Gaussian blobs
 * and tiling fractal noise. The results are uploaded as textures and also kept as Color arrays.
 * Lit reads those arrays back and combines sun shading, atmosphere tint and night-side lights into
 * a new texture.
 */
using UnityEngine;
namespace ZalveZo
{
    /// <summary>Procedurally-drawn Earth: continents and oceans from a decoded land mask
    /// (<see cref="EarthLandMask"/>), climate-zoned biomes, ice, clouds, and city lights
    /// for the night side.</summary>
    public static class EarthTexture
    {
        /// <summary>Longitude (deg, east positive) that texture-centre faces at turn=0.</summary>
        public const float FacingLongitude = -15f;

        /// <summary>
        /// Grid of every generated texture, 2:1 so that each pixel spans 360/512 = 180/256 ≈ 0.70°
        /// in both longitude and latitude.
        /// </summary>
        private const int W = 512, H = 256;
        private const int Seed = 3;
        /// <summary>
        /// Null until Draw runs, so a null texture is the signal to generate everything.
        /// </summary>
        static Texture2D albedo, lights;
        /// <summary>
        /// CPU copies of the drawn pixels, needed because Upload makes the textures non-readable;
        /// Lit decodes them with .linear before shading.
        /// </summary>
        static Color[] albedoPx, lightsPx;

        /// <summary>
        /// Multiplier on night-side city lights in Lit, applied after the lights have faded with
        /// the terminator.
        /// </summary>
        public const float LitBrightness = 4f;

        /// <summary>
        /// Base atmosphere tint added to every pixel in Lit, before the rim term.
        /// </summary>
        private const float NightGlow = 0.15f;

        public static Texture2D Albedo
        {
            // Draw fills both textures, so the first access to either getter pays for the whole
            // generation.
            get { if (albedo == null) Draw(); return albedo; }
        }
        public static Texture2D Lights
        {
            get { if (lights == null) Draw(); return lights; }
        }

        /// <summary>Strongest of a set of Gaussian blobs at (lon, lat).</summary>
        static float Blob((float lon, float lat, float rLon, float rLat)[] blobs, float lon, float lat)
        {
            // Starts at 0 and keeps the maximum rather than a sum, so overlapping blobs never
            // exceed 1 and an empty array gives 0.
            float v = 0;
            foreach (var d in blobs)
            {
                // DeltaAngle takes the short way round, so a blob near ±180° still reaches across
                // the seam; at one radius along one axis the value is e^-1 ≈ 0.37.
                float dx = Mathf.DeltaAngle(d.lon, lon) / d.rLon, dy = (lat - d.lat) / d.rLat;
                v = Mathf.Max(v, Mathf.Exp(-(dx * dx + dy * dy)));
            }
            return v;
        }

        // Climate belt approximations, (lon, lat, radius-lon°, radius-lat°), lon west-negative.
        static readonly (float, float, float, float)[] Deserts = {
            (10, 23, 28, 8),      // Sahara
            (-5, 21, 12, 7),      // Sahel
            (47, 23, 9, 7),       // Arabia
            (58, 30, 9, 6),       // Iran/Turkmenia
            (70, 27, 4, 4),       // Thar
            (96, 41, 18, 5),      // Gobi belt
            (128, -25, 16, 9),    // Australia
            (20, -24, 6, 6),      // Kalahari
            (15, -22, 3, 7),      // Namib
            (-70, -24, 2.5f, 8),  // Atacama
            (-68, -44, 4, 6),     // Patagonia
            (-110, 31, 7, 5),     // Sonoran
            (-116, 39, 4, 4),     // Great Basin
        };
        static readonly (float, float, float, float)[] Rainforests = {
            (-62, -5, 14, 9),     // Amazon
            (22, 0, 10, 6),       // Congo
            (112, 0, 14, 7),      // Borneo
            (102, 12, 6, 8),      // Indochina
            (-84, 12, 6, 5),      // Central America
            (-50, -20, 6, 6),     // southern Brazil
            (145, -6, 6, 4),      // New Guinea
        };

        /// <summary>
        /// All noise seeds and blob tables are constants, so each run draws the same textures.
        /// </summary>
        static void Draw()
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var hm = EarthLandMask.Decode();

            // Sample the land mask onto the texture grid, then blur: a light pass for the
            // coastline, a wide one for the continental shelf.
            var terRaw = new float[W * H];
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    // Maps each texel to the mask's 1024 columns through its longitude, so the
                    // mask turns with FacingLongitude; for example x=128 gives lon -15 and col
                    // floor(165/360·1024) = 469, and row is simply 2y.
                    int col = Mathf.Clamp(Mathf.FloorToInt((Lon(x) + 180) / 360f * 1024), 0, 1023);
                    int row = Mathf.Clamp(y * 512 / H, 0, 511);
                    terRaw[y * W + x] = hm[row * 1024 + col];
                }
            // Radius 1 is a 3×3 average that keeps the coast crisp; two radius-3 passes spread
            // each land pixel over about 13 texels, giving a soft shelf gradient.
            var cont = Blur(terRaw, 1);
            var ter = Blur(Blur(terRaw, 3), 3);

            var albedoPx = new Color[W * H];
            var lightsPx = new Color[W * H];
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    float u = x / (float)W, v = y / (float)H;      // v = 0 north
                    float lon = Lon(x), lat = Lat(y);
                    float alat = Mathf.Abs(lat);
                    // Blurred mask values below 0.35 are ocean and above 0.65 full land; the
                    // values between blend along the coast.
                    float land = Smooth(0.35f, 0.65f, cont[y * W + x]); // gray = coastal shelf
                    float tone = Fbm(u, v, 40, 20, 3, 5) - 0.5f;
                    float graze = 0, forest = 0, sand = 0;
                    // Biome noise is only computed over land; ocean pixels keep graze, forest and
                    // sand at 0 and are covered by the ocean blend below anyway.
                    if (land > 0)
                    {
                        graze = Fbm(u, v, 24, 12, 5, 4) - 0.5f;
                        // Noise is added to the blob value before the threshold, so desert and
                        // forest edges break up instead of tracing ellipses.
                        sand = Smooth(0.08f, 0.75f, Blob(Deserts, lon, lat) + graze * 0.9f + tone * 0.3f);
                        forest = Smooth(0.15f, 0.8f, Blob(Rainforests, lon, lat) + graze * 0.8f) * 0.8f;
                    }
                    // Boreal belt around 57° N.
                    float savanna = lat > 0 ? Mathf.Exp(-Mathf.Pow((lat - 57) / 7, 2)) : 0;

                    var albedo = new Color(0.20f, 0.18f, 0.08f);              // inland highland
                    var grassG = new Color(0.07f, 0.11f, 0.04f);              // other end of grass
                    // Darker grass follows the noise tone and the boreal band, and sand pulls the
                    // mix back toward the drier highland colour.
                    albedo = Color.Lerp(albedo, grassG, Mathf.Clamp01(0.5f + tone * 0.6f + savanna * 0.4f - sand * 0.3f));
                    albedo = Color.Lerp(albedo, new Color(0.035f, 0.075f, 0.025f), forest);          // jungle
                    // The redder desert colour is used only east of 110° and south of 10°S, which
                    // is where the Australia blob sits; other deserts get tan.
                    albedo = Color.Lerp(albedo, lon > 110 && lat < -10 ? new Color(0.50f, 0.27f, 0.13f) : new Color(0.52f, 0.40f, 0.24f), sand); // red vs tan desert
                    albedo = Color.Lerp(albedo, new Color(0.19f, 0.17f, 0.13f),
                        Smooth(62, 70, lat + tone * 4));                          // tundra above the treeline

                    // Ice: poleward fringe plus the interior ice sheets.
                    bool gl = lon > -73 && lon < -12 && lat > 59;
                    // Ice takes the largest of three terms: a polar fringe ramping from 72° to
                    // 78°, a box north of 59° between 73°W and 12°W with a noisy 60–64° edge, and
                    // full cover anywhere south of 60°S.
                    float ice = Mathf.Max(Smooth(72, 78, alat), gl ? Smooth(60, 64, lat + graze * 6) : 0, lat < -60 ? 1f : 0);
                    albedo = Color.Lerp(albedo, new Color(0.86f, 0.89f, 0.93f), ice);

                    // Ocean: deep to shelf blue, pack ice toward the poles, land on top.
                    float shelf = ter[y * W + x];
                    // The innermost blend goes from deep to shelf blue using the widely blurred
                    // mask, so water shallows near coasts; pack ice is then blended over from 74°
                    // to 82°, and land finally covers the ocean by its land weight.
                    albedo = Color.Lerp(Color.Lerp(Color.Lerp(new Color(0.006f, 0.02f, 0.07f),
                        new Color(0.020f, 0.085f, 0.15f), Smooth(0.08f, 0.5f, shelf)),
                        new Color(0.75f, 0.80f, 0.86f), Smooth(74, 82, alat + tone * 6)), albedo, land);

                    // City lights: dense in populated belts, broken checkerboard clusters.
                    float density = land * (1 - ice) * (1 - sand) * (lat > 20 && lat < 58 ? 1f : 0.45f);
                    // Both noises lie in [0,1), so the product rarely passes 0.5; lights start
                    // there and are full by 0.66, which leaves sparse clusters.
                    float cl = Noise(u, v, 128, 64, 8) * Noise(u, v, 48, 24, 9);
                    var cityLit = new Color(1.0f, 0.72f, 0.38f) * (Smooth(0.5f, 0.66f, cl) * density);

                    // Clouds: domain-warped fbm, banded by latitude.
                    float jit = (Fbm(u, v, 8, 4, 3, 10) - 0.5f) * 0.12f;
                    float jitV = (Fbm(u, v, 8, 4, 3, 11) - 0.5f) * 0.06f;
                    float jjv = (Fbm(Wrap(u + jit), Mathf.Clamp01(v + jitV), 16, 8, 3, 14) - 0.5f) * 0.06f;
                    float drift = Fbm(Wrap(u + jit + jjv), Mathf.Clamp01(v + jitV), 20, 14, 6, 12);
                    // Latitude weight on cloud cover: at the equator it is about 0.35 + 0.45 =
                    // 0.80, and at 25° it is about 0.35 − 0.3 ≈ 0.06, which clears the subtropics;
                    // the middle term adds a band around 52°.
                    float move = 0.35f + 0.45f * Mathf.Exp(-alat * alat / 120f)
                               + 0.5f * Mathf.Exp(-Mathf.Pow((alat - 52) / 12, 2))
                               - 0.3f * Mathf.Exp(-Mathf.Pow((alat - 25) / 8, 2));
                    // Doubles contrast around 0.5 before clamping, for example 0.6 becomes 0.7 and
                    // 0.3 becomes 0.1.
                    drift = Mathf.Clamp01((drift - 0.5f) * 2f + 0.5f);
                    drift += (Fbm(Wrap(u + jit), v, 64, 32, 3, 13) - 0.5f) * 0.4f;
                    // Coverage is capped at 0.8, so surface colour always shows through even the
                    // thickest cloud.
                    float cape = Smooth(0.55f, 0.9f, drift * (0.6f + 0.45f * move)) * 0.8f;
                    albedo = Color.Lerp(albedo, new Color(0.90f, 0.91f, 0.93f), cape);

                    // Cloud dims the lights below by at most 0.8 × 0.8 = 64%.
                    lightsPx[y * W + x] = cityLit * (1 - cape * 0.8f);
                    // Colours are mixed in linear space and stored gamma-encoded to match the sRGB
                    // texture that Upload creates.
                    albedoPx[y * W + x] = new Color(albedo.r, albedo.g, albedo.b, 1).gamma;
                }

            // The locals in this method shadow the static fields, so the fields are only set once
            // every pixel is done.
            albedo = Upload("EarthAlbedo", albedoPx);
            lights = Upload("EarthLights", lightsPx);
            EarthTexture.albedoPx = albedoPx;
            EarthTexture.lightsPx = lightsPx;
            Debug.Log($"[ZalveZo] Earth drawn in {sw.ElapsedMilliseconds} ms");

            // The dev argument must be followed by an output directory; both textures are then
            // also written there as PNGs.
            int od = System.Array.IndexOf(DevArgs.All, "-neonEarthTexture");
            if (od >= 0 && od + 1 < DevArgs.All.Length)
            {
                string outDir = DevArgs.All[od + 1];
                System.IO.Directory.CreateDirectory(outDir);
                foreach (var (name, px) in new[] { ("earth_albedo.png", albedoPx), ("earth_lights.png", lightsPx) })
                {
                    var outTex = new Texture2D(W, H, TextureFormat.RGBA32, false);
                    var outPx = new Color[px.Length];
                    for (int i = 0; i < px.Length; i++)
                        outPx[i] = name == "earth_lights.png" ? new Color(px[i].r, px[i].g, px[i].b, 1) : px[i];
                    outTex.SetPixels(outPx); outTex.Apply();
                    System.IO.File.WriteAllBytes(System.IO.Path.Combine(outDir, name), outTex.EncodeToPNG());
                }
            }
        }

        // ---------- Lit texture: sunlit surface, city lights on the night side ----------

        /// <summary><paramref name="turn"/> rotates the globe; <paramref name="toSun"/> and
        /// <paramref name="view"/> are world-space directions.</summary>
        public static Texture2D Lit(Quaternion turn, Vector3 toSun, Vector3 view)
        {
            // Lit reads the pixel arrays, not the non-readable textures, so it needs Draw to have
            // run first.
            if (albedoPx == null) Draw();
            var px = new Color[W * H];
            var atm = new Color(0.020f, 0.050f, 0.14f);
            for (int y = 0; y < H; y++)
            {
                // Pixel centres in radians: rows cover -π/2 to π/2, and columns cover 0 to 2π.
                float lat = Mathf.PI * ((y + 0.5f) / H - 0.5f);
                for (int x = 0; x < W; x++)
                {
                    float lon = (x + 0.5f) / W * Mathf.PI * 2;
                    // The sphere normal is rotated by turn, so spinning the globe changes only the
                    // lighting and never which pixel is sampled.
                    var n = turn * new Vector3(Mathf.Cos(lat) * Mathf.Cos(lon), Mathf.Sin(lat), Mathf.Cos(lat) * Mathf.Sin(lon));
                    // Daylight is 0 below ndl = -0.12; at ndl = 0.04 the smoothstep gives 0.5 and
                    // the square-root lift gives Lerp(0.55, 1, 0.2) = 0.64, so daylight is 0.32;
                    // at ndl = 1 it is 1.
                    float ndl = Vector3.Dot(n, toSun);
                    // Asymmetric warp: dayside lifts strongly, nightside keeps a real terminator.
                    float daylight = Smooth(-0.12f, 0.2f, ndl) * Mathf.Lerp(0.55f, 1, Mathf.Sqrt(Mathf.Clamp01(ndl)));
                    // Rim glow: atmosphere scatters the sunlight just past the limb.
                    float rim = 1 - Mathf.Clamp01(-Vector3.Dot(n, view));
                    int i = y * W + x;
                    // The atmosphere tint is added before the daylight multiply, so it shades with
                    // the sun too; cubing rim keeps the glow close to the limb.
                    var surface = albedoPx[i].linear + atm * (NightGlow + 1.6f * rim * rim * rim);
                    // Lights are full at ndl ≤ -0.15 and gone by 0.08, which overlaps the dusk end
                    // of the daylight ramp.
                    var cityLights = lightsPx[i].linear * (1 - Smooth(-0.15f, 0.08f, ndl));
                    var lin = surface * daylight + cityLights * LitBrightness;
                    px[y * W + x] = new Color(lin.r, lin.g, lin.b, 1).gamma;
                }
            }
            // Each call uploads a new texture rather than updating an earlier one.
            return Upload("EarthLit", px);
        }

        // ---------- generation helpers ----------
        static float Smooth(float a, float b, float x) => Mathf.SmoothStep(0, 1, Mathf.InverseLerp(a, b, x));
        /// <summary>
        /// Column W/4 maps to FacingLongitude; for example x=0 gives (-90 − 15 + 180) = 75, which
        /// wraps to -105.
        /// </summary>
        static float Lon(int x) => Mathf.Repeat((x / (float)W - 0.25f) * 360f + FacingLongitude + 180, 360) - 180;
        static float Lat(int y) => ((y + 0.5f) / H - 0.5f) * 180;
        /// <summary>
        /// Fractional part that is also correct for negatives, for example -0.1 becomes 0.9.
        /// </summary>
        static float Wrap(float u) => u - Mathf.Floor(u);

        /// <summary>Separable box blur (horizontal wraps, vertical clamps) for land/shelf softening.</summary>
        static float[] Blur(float[] src, int r)
        {
            // Horizontal then vertical pass, each a (2r+1)-tap average, so the cost grows with r
            // rather than r².
            var tmp = new float[W * H]; var dst = new float[W * H];
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    // Double modulo wraps negative indices, for example x=0 with d=-1 reads column
                    // 511, so blur crosses the longitude seam.
                    float s = 0; for (int d = -r; d <= r; d++) s += src[y * W + ((x + d) % W + W) % W];
                    tmp[y * W + x] = s / (2 * r + 1);
                }
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    // Rows clamp at the poles instead of wrapping, since the top and bottom edges
                    // are not adjacent.
                    float s = 0; for (int d = -r; d <= r; d++) s += tmp[Mathf.Clamp(y + d, 0, H - 1) * W + x];
                    dst[y * W + x] = s / (2 * r + 1);
                }
            return dst;
        }
        static Texture2D Upload(string name, Color[] px)
        {
            var t = new Texture2D(W, H, TextureFormat.RGBA32, mipChain: true, linear: false) { name = name };
            // U repeats across the longitude seam, while V clamps at the poles.
            t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Trilinear; t.anisoLevel = 4;
            t.wrapModeU = TextureWrapMode.Repeat;
            t.SetPixels(px);
            // Mipmaps are built and the CPU copy is dropped, which is why Draw keeps its own pixel
            // arrays.
            t.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            return t;
        }

        static float Hash(int x, int y, int px, int py, int seed)
        {
            // Wrapping the lattice coordinates to the period makes the noise tile seamlessly
            // across u = 0 and 1.
            x = ((x % px) + px) % px; y = ((y % py) + py) % py; // periodic over (px,py) grid
            uint h = (uint)(x * 374761393 + y * 668265263 + seed * 2246822519L);
            h = ((h ^ (h >> 13)) * 1274126177u);
            // Keeps the low 24 bits and divides by 2^24, giving values in [0, 1).
            return ((h ^ (h >> 16)) & 0xFFFFFF) / 16777216f;
        }
        /// <summary>Value noise periodic on (px × py) over the unit square, bilinear-smoothed.</summary>
        static float Noise(float u, float v, int px, int py, int seed)
        {
            float x = u * px, y = v * py;
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float fx = x - x0, fy = y - y0;
            // Smoothstep fade so value noise has no visible creases at lattice lines.
            fx = fx * fx * (3 - 2 * fx); fy = fy * fy * (3 - 2 * fy);
            float a = Hash(x0, y0, px, py, seed), b = Hash(x0 + 1, y0, px, py, seed);
            float c = Hash(x0, y0 + 1, px, py, seed), d = Hash(x0 + 1, y0 + 1, px, py, seed);
            return Mathf.Lerp(Mathf.Lerp(a, b, fx), Mathf.Lerp(c, d, fx), fy);
        }
        /// <summary>Fractal sum of <paramref name="octaves"/> octaves from base grid (px0 × py0).</summary>
        static float Fbm(float u, float v, int px0, int py0, int octaves, int seed)
        {
            // Each octave halves the amplitude and doubles the grid; dividing by the summed
            // amplitudes (0.875 for 3 octaves) keeps the result in [0, 1) with a mean near 0.5.
            float sum = 0, amp = 0.5f, norm = 0;
            for (int o = 0; o < octaves; o++)
            {
                sum += Noise(u, v, px0, py0, seed + o * 17) * amp;
                norm += amp; amp *= 0.5f; px0 *= 2; py0 *= 2;
            }
            return sum / norm;
        }
    }
}
