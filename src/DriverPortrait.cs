using UnityEngine;

namespace ZalveZo
{
    /// <summary>
    /// A driver's portrait for the banner on the roster's stage. Authored art is washed
    /// in the driver's colour; without art, a standing figure in a helmet is drawn, lit
    /// from behind in that colour, with the name in neon tubes across the foot. The
    /// result is always a new texture named "Portrait", owned by the caller.
    /// </summary>
    public static class DriverPortrait
    {
        const int Width = 256, Height = 320;
        /// <summary>How tall the name band at the foot is, in pixels.</summary>
        const int Band = 56;

        /// <summary>The portrait: `art` recoloured, or a drawn figure when there is none.</summary>
        public static Texture2D Draw(Texture2D art, Color accent, int seed, string name)
        {
            Color[] px;
            int w, h;
            if (art != null && art.isReadable)
            {
                w = art.width; h = art.height;
                px = art.GetPixels();
                for (int i = 0; i < px.Length; i++)
                {
                    var c = px[i];
                    float lum = c.r * 0.299f + c.g * 0.587f + c.b * 0.114f;
                    var washed = new Color(accent.r * lum * 1.4f, accent.g * lum * 1.4f, accent.b * lum * 1.4f, c.a);
                    px[i] = Color.Lerp(c, washed, 0.35f);
                }
            }
            else
            {
                w = Width; h = Height;
                px = Figure(accent, seed);
                Lettering(px, w, name, accent);
            }
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                name = "Portrait",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            tex.SetPixels(px);
            tex.Apply();
            return tex;
        }

        /// <summary>The figure: helmet, shoulders and suit to the knees, rim-lit, before a halo.</summary>
        static Color[] Figure(Color accent, int seed)
        {
            var rng = new System.Random(seed);
            float cx = Width * 0.5f + (float)(rng.NextDouble() - 0.5) * 16f;
            float shoulder = 60f + (float)rng.NextDouble() * 16f;
            float waist = 38f + (float)rng.NextDouble() * 10f;
            float headR = 30f + (float)rng.NextDouble() * 6f;
            float lean = (float)(rng.NextDouble() - 0.5) * 14f;
            float headY = 232f;
            var head = new Vector2(cx + lean, headY);
            bool handOnHip = rng.Next(2) == 0;
            int stripe = rng.Next(3);        // none, a centre stripe, a sash
            float stance = 6f + (float)rng.NextDouble() * 12f;

            var suit = new Color(0.04f + accent.r * 0.1f, 0.04f + accent.g * 0.1f, 0.06f + accent.b * 0.1f, 1f);
            var lit = Color.Lerp(accent, Color.white, 0.25f);
            var px = new Color[Width * Height];

            for (int y = 0; y < Height; y++)
            {
                for (int x = 0; x < Width; x++)
                {
                    var p = new Vector2(x + 0.5f, y + 0.5f);

                    // The body, as a distance to its outline (negative inside).
                    float d = Circle(p, head, headR);
                    d = Mathf.Min(d, Capsule(p, new Vector2(cx, 180f), head, 11f));
                    d = Mathf.Min(d, Torso(p, cx, 60f, 190f, waist, shoulder));
                    var lShoulder = new Vector2(cx - shoulder + 10f, 176f);
                    var rShoulder = new Vector2(cx + shoulder - 10f, 176f);
                    d = Mathf.Min(d, Capsule(p, lShoulder, new Vector2(cx - shoulder - 4f, 74f), 14f));
                    if (handOnHip)
                    {
                        var elbow = new Vector2(cx + shoulder + 22f, 120f);
                        d = Mathf.Min(d, Capsule(p, rShoulder, elbow, 14f));
                        d = Mathf.Min(d, Capsule(p, elbow, new Vector2(cx + waist - 2f, 84f), 13f));
                    }
                    else d = Mathf.Min(d, Capsule(p, rShoulder, new Vector2(cx + shoulder + 4f, 74f), 14f));
                    d = Mathf.Min(d, Capsule(p, new Vector2(cx - 20f, 64f), new Vector2(cx - 22f - stance, -20f), 18f));
                    d = Mathf.Min(d, Capsule(p, new Vector2(cx + 20f, 64f), new Vector2(cx + 22f + stance, -20f), 18f));

                    // Behind: a dark cloth, a glow about the head and a ring of neon.
                    float fromHead = Vector2.Distance(p, head);
                    float glow = Mathf.Exp(-fromHead / 70f) * 0.45f;
                    float ring = Mathf.Clamp01(1.6f - Mathf.Abs(fromHead - (headR + 16f)));
                    var back = new Color(0.015f + accent.r * glow, 0.01f + accent.g * glow, 0.04f + accent.b * glow, 0.92f);
                    back = Color.Lerp(back, new Color(accent.r, accent.g, accent.b, 1f), ring * 0.8f);

                    Color body = suit;
                    if (stripe == 1 && Mathf.Abs(p.x - cx) < 5f && p.y < 190f) body = Color.Lerp(suit, accent, 0.6f);
                    if (stripe == 2 && Mathf.Abs((p.x - cx) - (p.y - 130f) * 0.6f) < 6f && p.y > 70f && p.y < 190f)
                        body = Color.Lerp(suit, accent, 0.6f);
                    // The visor, a lit band across the helmet.
                    if (fromHead < headR - 3f && Mathf.Abs(p.y - (headY + 2f)) < 7f && p.x > head.x - headR * 0.75f)
                        body = Color.Lerp(lit, Color.white, 0.3f);
                    // Lit from behind: the outline glows in the driver's colour.
                    float rim = Mathf.Clamp01(1f + d / 4f);
                    body = Color.Lerp(body, lit, rim * 0.85f);
                    body.a = 1f;

                    float cover = Mathf.Clamp01(0.5f - d);
                    px[y * Width + x] = Color.Lerp(back, body, cover);
                }
            }
            return px;
        }

        /// <summary>The name across a dark band at the foot, in NeonFont's tubes.</summary>
        static void Lettering(Color[] px, int w, string name, Color accent)
        {
            for (int y = 0; y < Band; y++)
                for (int x = 0; x < w; x++)
                    px[y * w + x] = Color.Lerp(px[y * w + x], new Color(0.02f, 0.01f, 0.05f, 0.95f), 0.85f);
            for (int x = 0; x < w; x++) px[(Band - 1) * w + x] = accent;
            if (string.IsNullOrEmpty(name)) return;

            string text = name.ToUpperInvariant();
            float units = text.Length * 5.6f - 1.6f;
            float unit = Mathf.Min(5.5f, (w - 24f) / units);
            float x0 = (w - units * unit) * 0.5f;
            float y0 = (Band - 6f * unit) * 0.5f;
            float radius = Mathf.Max(1.2f, unit * 0.4f);
            for (int i = 0; i < text.Length; i++)
            {
                var foot = new Vector2(x0 + i * 5.6f * unit, y0);
                foreach (var stroke in NeonFont.Glyph(text[i]))
                    for (int s = 0; s < stroke.Length; s++)
                    {
                        var a = foot + stroke[s] * unit;
                        var b = s + 1 < stroke.Length ? foot + stroke[s + 1] * unit : a;
                        int steps = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(a, b)));
                        for (int k = 0; k <= steps; k++)
                            Stamp(px, w, Vector2.Lerp(a, b, (float)k / steps), radius, accent);
                    }
            }
        }

        /// <summary>A soft disc of colour, kept to the band.</summary>
        static void Stamp(Color[] px, int w, Vector2 at, float radius, Color c)
        {
            int span = Mathf.CeilToInt(radius + 1f);
            for (int y = (int)at.y - span; y <= (int)at.y + span; y++)
                for (int x = (int)at.x - span; x <= (int)at.x + span; x++)
                {
                    if (x < 0 || y < 0 || x >= w || y >= Band - 1) continue;
                    float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), at);
                    float k = Mathf.Clamp01(radius + 0.5f - d);
                    if (k <= 0f) continue;
                    ref var p = ref px[y * w + x];
                    var tube = Color.Lerp(c, Color.white, Mathf.Clamp01(1f - d / radius) * 0.5f);
                    p = Color.Lerp(p, new Color(tube.r, tube.g, tube.b, 1f), k);
                }
        }

        static float Circle(Vector2 p, Vector2 c, float r) => Vector2.Distance(p, c) - r;

        static float Capsule(Vector2 p, Vector2 a, Vector2 b, float r)
        {
            var ab = b - a;
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Vector2.Dot(ab, ab));
            return Vector2.Distance(p, a + ab * t) - r;
        }

        /// <summary>The trunk: a rounded block narrowing from the shoulders to the waist.</summary>
        static float Torso(Vector2 p, float cx, float bottom, float top, float waist, float shoulder)
        {
            const float round = 18f;
            float t = Mathf.Clamp01((p.y - bottom) / (top - bottom));
            float half = Mathf.Lerp(waist, shoulder, Mathf.Sqrt(t));
            float qx = Mathf.Abs(p.x - cx) - half + round;
            float qy = Mathf.Abs(p.y - (bottom + top) * 0.5f) - (top - bottom) * 0.5f + round;
            float outside = new Vector2(Mathf.Max(qx, 0f), Mathf.Max(qy, 0f)).magnitude;
            return outside + Mathf.Min(Mathf.Max(qx, qy), 0f) - round;
        }
    }
}
