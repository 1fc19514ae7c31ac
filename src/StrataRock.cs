/*
 * Bakes one set of tiling rock textures per Kind from hashed value noise, then hands out materials
 * copied from a source material that point at that shared set. Make looks the kind up in a static
 * cache and calls Draw only on a miss. Draw fills albedo, mask and height arrays over a 256x512
 * grid, derives normals from the height with wrapped neighbours, and uploads all three. Hash wraps
 * lattice coordinates by their period, so every Noise and Fbm layer, and therefore each texture,
 * repeats seamlessly.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZalveZo
{
    /// <summary>
    /// A procedural banded-rock material. Its albedo, mask and normal maps are baked once per kind and shared by
    /// every material made afterwards.
    /// </summary>
    public static class StrataRock
    {
        /// <summary>Tiling size along and up, in metres.</summary>
        public const float TileAlong = 24f, TileUp = 48f;

        /// <summary>Which palette the bake uses.</summary>
        public enum Kind
        {
            Sandstone,
            Mars,
        }

        /// <summary>The four band colours, dark to light: ochre sandstone, or Martian regolith.</summary>
        static Color[] Palette(Kind kind) => kind == Kind.Mars
            ? new[] { new Color(0.04f, 0.020f, 0.016f), new Color(0.22f, 0.06f, 0.025f), new Color(0.36f, 0.16f, 0.07f), new Color(0.46f, 0.28f, 0.17f) }
            : new[] { new Color(0.05f, 0.025f, 0.018f), new Color(0.20f, 0.07f, 0.04f), new Color(0.34f, 0.22f, 0.14f), new Color(0.50f, 0.40f, 0.280f) };

        /// <summary>
        /// Lives for the whole process: textures are baked once per kind and never released, and
        /// every material from Make shares them.
        /// </summary>
        static readonly Dictionary<Kind, (Texture2D bc, Texture2D mask, Texture2D normal)> drawn =
            new Dictionary<Kind, (Texture2D, Texture2D, Texture2D)>();

        public static Material Make(Material source, string name, Kind kind = Kind.Sandstone)
        {
            // The compound assignment stores the fresh bake in the cache and in t at once.
            if (!drawn.TryGetValue(kind, out var t)) drawn[kind] = t = Draw(kind);
            var (bc, mask, normal) = t;

            // Starts from a copy of source, so any property not set below keeps the source's
            // value.
            var m = new Material(source);
            m.name = name;
            m.SetTexture("_BaseColorMap", bc);
            m.SetTexture("_MaskMap", mask);
            m.SetTexture("_NormalMap", normal);
            m.SetTextureScale("_BaseColorMap", Vector2.one);
            m.SetTextureOffset("_BaseColorMap", Vector2.zero);
            m.SetColor("_BaseColor", Color.white);
            m.SetFloat("_NormalScale", 0.8f);
            m.SetFloat("_Metallic", 0f);
            // HDRP reads metallic from the mask's red channel, which Draw leaves at zero. The
            // smoothness remap of 0 to 1 passes the mask alpha through unchanged.
            m.SetFloat("_MetallicRemapMin", 0f); m.SetFloat("_MetallicRemapMax", 0f);
            m.SetFloat("_SmoothnessRemapMin", 0f); m.SetFloat("_SmoothnessRemapMax", 1f);
            m.SetFloat("_AORemapMin", 0f); m.SetFloat("_AORemapMax", 1f);
            m.SetFloat("_CoatMask", 0.12f);
            return m;
        }

        // ---------------- the bake ----------------

        const int W = 256, H = 512;
        /// <summary>
        /// Sandstone bakes with 4517 and Mars with 4517 + 101 = 4618. The +1 to +4 offsets in Draw
        /// give each noise layer its own stream.
        /// </summary>
        const int Seed = 4517;

        static (Texture2D, Texture2D, Texture2D) Draw(Kind kind)
        {
            var palette = Palette(kind);
            // Each kind draws from its own seed.
            int s = Seed + (kind == Kind.Sandstone ? 0 : 101 * (int)kind);
            var bc = new Color[W * H];
            var mask = new Color[W * H];
            var height = new float[W * H];
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    float u = x / (float)W, v = y / (float)H;
                    // Strata are horizontal: the bands follow v, wobbled a little.
                    float bandV = v + (Noise(u, v, 3, 2, s) - 0.5f) * 0.03f;

                    // With u fixed at 0 this varies only with height, so the bands run
                    // horizontally. There are 10 cells over the tile here and 90 for n2.
                    float n1 = Noise(0f, bandV, 1, 10, s + 1);
                    // Terraces n1 into steps of 0.2, keeping 30% of the remainder. For example,
                    // 0.47 rounds to 0.4, and 0.4 + 0.07 × 0.3 gives 0.421.
                    n1 = Mathf.Round(n1 * 5f) / 5f + (n1 - Mathf.Round(n1 * 5f) / 5f) * 0.3f;
                    float n2 = Noise(0f, bandV, 1, 90, s + 2);
                    float roughNoise = Fbm(u, v, 24, 48, 4, s + 3);
                    // Crust patches start where the noise passes 0.58 and are full at 0.85. They
                    // darken albedo by up to half, lower occlusion and raise smoothness.
                    float crust = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.58f, 0.85f, Noise(u, v, 40, 3, s + 4)));

                    // Spreads n1 over the three palette gaps. For example, n1 = 0.5 gives t = 1.5,
                    // halfway from colour 1 to colour 2.
                    float t = Mathf.Clamp01(n1 * 1.3f - 0.15f) * (palette.Length - 1);
                    // Caps i at 2 so i + 1 stays in range when t reaches 3; t − i is then 1,
                    // giving the lightest colour.
                    int i = Mathf.Min((int)t, palette.Length - 2);
                    Color col = Color.Lerp(palette[i], palette[i + 1], t - i);
                    float light = (0.85f + 0.30f * n2) * (0.9f + 0.2f * roughNoise);
                    col *= light * (1f - 0.5f * crust);

                    // The colour is worked out in linear space and converted to gamma, because the
                    // albedo is uploaded as sRGB.
                    bc[y * W + x] = new Color(col.r, col.g, col.b, 1f).gamma;

                    float occlusion = Mathf.Lerp(0.55f, 1f, roughNoise) * (1f - 0.25f * crust);
                    // HDRP mask layout: green is ambient occlusion, and alpha is smoothness from
                    // 0.12 up to 0.37 under full crust.
                    mask[y * W + x] = new Color(0f, occlusion, 0f, 0.12f + 0.25f * crust);

                    height[y * W + x] = n1 * 0.7f + n2 * 0.15f + roughNoise * 0.15f;
                }

            var normalPx = new Color[W * H];
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    // Neighbours wrap around the edges so the normals stay continuous where the
                    // texture tiles.
                    float l = height[y * W + (x - 1 + W) % W], r = height[y * W + (x + 1) % W];
                    float d = height[((y - 1 + H) % H) * W + x], up = height[((y + 1) % H) * W + x];
                    var n = new Vector3((l - r) * 4f, (d - up) * 4f, 1f).normalized;
                    // Packs each component from −1..1 into 0..1 colour.
                    normalPx[y * W + x] = new Color(n.x * 0.5f + 0.5f, n.y * 0.5f + 0.5f, 1f);
                }

            return (Upload($"Strata{kind}Albedo", bc, false), Upload($"Strata{kind}Mask", mask, true), Upload($"Strata{kind}Normal", normalPx, true));
        }

        // ---------------- helpers ----------------

        static Texture2D Upload(string name, Color[] px, bool linear)
        {
            var t = new Texture2D(W, H, TextureFormat.RGBA32, true, linear);
            t.name = name;
            // Tiles seamlessly.
            t.wrapMode = TextureWrapMode.Repeat;
            t.filterMode = FilterMode.Trilinear;
            // Aniso 8 against shimmer at grazing angles.
            t.anisoLevel = 8;
            t.SetPixels(px);
            // Builds the mipmaps and drops the CPU copy, so the pixels can't be read back.
            t.Apply(true, true);
            return t;
        }

        // Integer-lattice hash; (px, py) are the wrap periods.
        static float Hash(int x, int y, int px, int py, int seed)
        {
            // The double modulo wraps negative indices too; for example, x = −1 with period 10
            // becomes 9.
            x = ((x % px) + px) % px; y = ((y % py) + py) % py;
            unchecked
            {
                uint h = (uint)(x * 374761393 + y * 668265263 + seed * 2246822519u);
                h = (h ^ (h >> 13)) * 1274126177u;
                // Keeps 24 bits, so dividing by 2^24 gives a value in [0, 1).
                h = (h ^ (h >> 16)) & 0xFFFFFF;
                return h / (float)0x1000000;
            }
        }

        // Smoothed value noise on the integer lattice; wraps over u and v both.
        static float Noise(float u, float v, int px, int py, int seed)
        {
            float fx = u * px, fy = v * py;
            int x0 = Mathf.FloorToInt(fx), y0 = Mathf.FloorToInt(fy);
            float tx = fx - x0, ty = fy - y0;
            // Smoothstep fade, so the noise has no kinks at lattice lines.
            tx = tx * tx * (3f - 2f * tx); ty = ty * ty * (3f - 2f * ty);
            float a = Hash(x0, y0, px, py, seed), b = Hash(x0 + 1, y0, px, py, seed);
            float c = Hash(x0, y0 + 1, px, py, seed), d = Hash(x0 + 1, y0 + 1, px, py, seed);
            return Mathf.Lerp(Mathf.Lerp(a, b, tx), Mathf.Lerp(c, d, tx), ty);
        }

        // FBM: each octave doubles both lattice periods and halves the amplitude.
        static float Fbm(float u, float v, int px, int py, int octaves, int seed)
        {
            float sum = 0f, amp = 0.5f, ampSum = 0f;
            for (int o = 0; o < octaves; o++)
            {
                sum += Noise(u, v, px, py, seed + o * 17) * amp;
                ampSum += amp; amp *= 0.5f; px *= 2; py *= 2;
            }
            // Normalises back to the 0..1 range; four octaves have an amplitude sum of 0.9375.
            return sum / ampSum;
        }
    }
}
