using UnityEngine;

namespace ZalveZo
{
    /// <summary>
    /// Screen-space rain for the menus: streaks drawn with OnGUI boxes, falling down the
    /// screen and wrapping back to the top.
    /// </summary>
    public static class MenuRain
    {
        // Off by default.
        public static bool On { get; set; }

        const int Count = 400;

        static readonly Vector4[] drops = new Vector4[Count];   // x 0-1, bottom, fall px/s, length
        static readonly Color[] colour = new Color[Count];
        /// <summary>
        /// Guards only the positions; colours are re-rolled on every Seed.
        /// </summary>
        static bool seeded;
        static int fellOnFrame = -1;
        static float fellAt;   // when the drops last fell — a bound on how long a frame can coast

        /// <summary>
        /// Scatters the drops on the first call, and on every call gives each a colour: pale
        /// white, the given neon, or one of the brand colours.
        /// </summary>
        public static void Seed(Color neon)
        {
            for (int i = 0; i < Count; i++)
            {
                // 15% long, fast drops; those also draw wider and brighter.
                if (!seeded)
                {
                    bool big = Random.value < 0.15f;
                    float length = big ? Random.Range(90f, 160f) : Random.Range(30f, 90f);
                    // The bottom ranges from -length to 1080, so some drops begin fully above the
                    // top edge.
                    drops[i] = new Vector4(Random.value, Random.Range(-length, 1080f),
                        big ? Random.Range(2600f, 3200f) : Random.Range(1300f, 2200f),
                        length);
                }
                bool seeded_big = drops[i].w > 90f;
                float r = Random.value;
                // Colours split as 34% pale, 24% neon, 22% pink and 20% cyan.
                Color hue = r < 0.34f ? new Color(0.8f, 0.82f, 1f)
                          : r < 0.58f ? neon
                          : r < 0.8f ? NeonTheme.BrandPink : NeonTheme.BrandCyan;
                // A small neon drop gets 0.5 × 0.7 = 0.35.
                hue.a = (r < 0.34f ? 0.3f : 0.5f) * (seeded_big ? 1f : 0.7f);
                colour[i] = hue;
            }
            seeded = true;
        }

        public static void Draw(float w, float opacity = 1f, Color tint = default, float blend = 0f)
        {
            // OnGUI runs once per event, so drawing only on Repaint avoids drawing the boxes
            // several times a frame.
            if (!seeded || opacity <= 0f || Event.current.type != EventType.Repaint) return;

            Fall();

            for (int i = 0; i < Count; i++)
            {
                var d = drops[i];
                var c = blend > 0f ? Color.Lerp(colour[i], tint, blend) : colour[i];
                // Alpha stays the drop's own times opacity, whatever the blended tint's alpha.
                c.a = colour[i].a * opacity;
                NeonGui.Box(new Rect(d.x * w, d.y - d.w, d.w > 90f ? 2.5f : 1.5f, d.w), c);
            }
        }

        /// <summary>Draws the rain only while it's switched on.</summary>
        public static void DrawOnPanel(float w) { if (On) Draw(w); }

        static void Fall()
        {
            // Draw can run more than once a frame, and "+= vel*dt" twice in one frame is double
            // speed. A stuttery frame must drop the rain a beat, not teleport it across the
            // screen: real gap, time-clamped.
            if (Time.frameCount == fellOnFrame) return;
            // The first fall moves nothing. The 0.1 s cap keeps a 3200 px/s drop to at most 320 px
            // per frame.
            float dt = fellOnFrame < 0 ? 0f : Mathf.Min(Time.unscaledTime - fellAt, 0.1f);
            fellOnFrame = Time.frameCount;
            // Unscaled time keeps the rain falling when timeScale is 0.
            fellAt = Time.unscaledTime;

            for (int i = 0; i < Count; i++)
            {
                var d = drops[i];
                d.y += d.z * dt;
                // Wraps once the top passes 1080 and restarts with its bottom 0–200 px above the
                // screen.
                if (d.y - d.w > 1080f)
                { d.x = Random.value; d.y = -Random.Range(0f, 200f); }
                drops[i] = d;
            }
        }
    }
}
