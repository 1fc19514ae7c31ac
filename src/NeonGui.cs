using System.Collections.Generic;
using UnityEngine;

namespace ZalveZo
{
    /// <summary>
    /// Shared neon GUI helpers: display font, glow, outlines, themed bars and buttons.
    /// </summary>
    public static class NeonGui
    {
        /// <summary>
        /// Keyed by the source style object plus each override, with -1 meaning "leave as is".
        /// Entries are kept for the life of the process.
        /// </summary>
        static readonly Dictionary<(GUIStyle, int, int, int, int), GUIStyle> derived =
            new Dictionary<(GUIStyle, int, int, int, int), GUIStyle>();
        /// <summary>
        /// Widths are cached per style object and never recomputed, so a style must keep its font
        /// and size once it has been measured.
        /// </summary>
        static readonly Dictionary<(GUIStyle, char), float> charWidths = new Dictionary<(GUIStyle, char), float>();
        static readonly GUIContent measure = new GUIContent();
        static readonly Dictionary<char, string> charStrings = new Dictionary<char, string>();

        static Font display;
        public static Font Display => display != null ? display : display = Resources.Load<Font>("Fonts/Audiowide-Regular");

        /// <summary>The style, smaller if the text would overhang width.</summary>
        public static GUIStyle Fit(GUIStyle style, string text, float width)
        {
            float w = style.CalcSize(new GUIContent(text)).x;
            // Example: size 30 measuring 300 px in a 200 px width gives floor(30 * 200 / 300) =
            // 20. The floor of 12 means very long text can still overhang.
            return w <= width ? style : Derive(style, Mathf.Max(12, Mathf.FloorToInt(style.fontSize * width / w)));
        }

        /// <summary>
        /// Button label wrapped onto a second line when it is too wide to fit by shrinking alone.
        /// The break goes at the space nearest the middle of the text.
        /// </summary>
        public static (string text, GUIStyle style) FitButton(GUIStyle style, string text, float width)
        {
            // Wrapping happens only when shrinking would take the text below 85% of its size. For
            // example, 400 px in 350 px gives 340 <= 350, so it only shrinks. Text with no space
            // is never wrapped.
            if (style.CalcSize(new GUIContent(text)).x * 0.85f <= width || text.IndexOf(' ') < 0)
                return (text, Fit(style, text, width));

            int middle = text.Length / 2;
            int split = -1;
            // Searches outward from the middle, trying the left side first at each distance.
            // Together the two sides reach every index, so any space is found.
            for (int step = 0; step <= middle && split < 0; step++)
            {
                if (middle - step >= 0 && text[middle - step] == ' ')
                    split = middle - step;
                else if (middle + step < text.Length && text[middle + step] == ' ')
                    split = middle + step;
            }

            // A space at index 0 would leave an empty first line, so it is never used as the
            // break.
            if (split > 0)
                text = text.Substring(0, split) + "\n" + text.Substring(split + 1);

            return (text, Fit(style, text, width));
        }

        /// <summary>The source with any changed properties, cached so repeated calls allocate nothing.</summary>
        public static GUIStyle Derive(GUIStyle source, int fontSize = 0, TextAnchor? align = null,
                                      FontStyle? fontStyle = null, bool? rich = null)
        {
            // A fontSize of 0 or less keeps the source size.
            var key = (source, fontSize, align == null ? -1 : (int)align.Value,
                       fontStyle == null ? -1 : (int)fontStyle.Value, rich == null ? -1 : rich.Value ? 1 : 0);
            if (derived.TryGetValue(key, out GUIStyle style))
                return style;
            style = new GUIStyle(source);
            if (fontSize > 0)
                style.fontSize = fontSize;
            if (align != null)
                style.alignment = align.Value;
            if (fontStyle != null)
                style.fontStyle = fontStyle.Value;
            if (rich != null)
                style.richText = rich.Value;
            return derived[key] = style;
        }

        /// <summary>HUD text is authored for 1080p and shrinks under it; raise it to a comfortable reading size below that.</summary>
        public static int Readable(int size) =>
            Screen.height >= 1000 ? size : Mathf.RoundToInt(size * 1.2f);

        /// <summary>
        /// Changes and returns the same style, not a copy.
        /// </summary>
        public static GUIStyle WithDisplayFont(GUIStyle style)
        {
            style.font = Display;
            return style;
        }

        /// <summary>The number with its English ordinal suffix.</summary>
        public static string Ordinal(int n)
        {
            string number = n.ToString();
            // 11, 12 and 13 take TH: 112 gives 112TH, while 21 gives 21ST. Negative numbers always
            // get TH, since their remainders are negative.
            int changeable = n % 100;
            string ending =
                (changeable == 11 || changeable == 12 || changeable == 13) ? "TH" :
                (n % 10) switch
                {
                    1 => "ST",
                    2 => "ND",
                    3 => "RD",
                    _ => "TH"
                };
            return number + ending;
        }

        /// <summary>mm:ss.fff timer readout.</summary>
        public static string FormatTime(float t)
        {
            // Rounded to whole milliseconds before splitting, so 59.9996 s reads 01:00.000.
            // Minutes do not wrap: 3600 s reads 60:00.000. Negative times show as zero.
            long millis = (long)System.Math.Round(Mathf.Max(0f, t) * 1000d);
            return $"{millis / 60000:00}:{millis / 1000 % 60:00}.{millis % 1000:000}";
        }

        public static string FormatDistance(float meters)
        {
            bool miles = GameSettings.Current.UseMph;
            // 1609.344 m per mile, e.g. 2414 m gives 1.5 MI.
            float d = Mathf.Max(0f, meters) / (miles ? 1609.344f : 1000f);
            return $"{d:0.0} {(miles ? "MI" : "KM")}";
        }

        /// <summary>Short stage buffer, in the same units as FormatDistance.</summary>
        public static string FormatShortDistance(float meters) =>
            GameSettings.Current.UseMph
                ? $"{Mathf.Max(0f, meters) * 3.28084f:0} FT"
                : $"{Mathf.Max(0f, meters):0} M";

        public static string FormatSpeed(float metersPerSecond)
        {
            bool miles = GameSettings.Current.UseMph;
            // 1 m/s is 3.6 km/h or 2.23694 mph, e.g. 27.78 m/s gives 100 KM/H or 62 MPH. Unlike
            // distances, this value is not clamped.
            float v = metersPerSecond * (miles ? 2.23694f : 3.6f);
            return $"{v:0} {(miles ? "MPH" : "KM/H")}";
        }

        /// <summary>
        /// A private-use character that is never drawn. It is only a cache key for the width of the
        /// widest digit.
        /// </summary>
        const char DigitCell = '\uE000';

        /// <summary>
        /// Readout with every digit in the same fixed slot, so the decimal
        /// points line up like a cockpit speedo instead of jittering as the number changes.
        /// Works for any string: only digit characters get the fixed cell.
        /// </summary>
        public static void Digits(Rect r, string s, GUIStyle style, Color c, bool outlined = false)
        {
            // This sets the font on the caller's style itself, not on a copy.
            if (style.font == null) style.font = Display;

            // Each glyph is centred horizontally in its own cell and keeps the caller's vertical
            // placement. The caller's horizontal alignment is applied through x below.
            GUIStyle measureStyle = Derive(style, align: style.alignment switch
            {
                TextAnchor.UpperLeft or TextAnchor.UpperCenter or TextAnchor.UpperRight => TextAnchor.UpperCenter,
                TextAnchor.LowerLeft or TextAnchor.LowerCenter or TextAnchor.LowerRight => TextAnchor.LowerCenter,
                _ => TextAnchor.MiddleCenter
            });

            // Every digit gets the widest digit's width, so changing digits never shift the
            // characters after them.
            float digit = CharWidth(measureStyle, DigitCell);
            float width = 0f;
            foreach (char ch in s)
                width += char.IsDigit(ch) ? digit : CharWidth(measureStyle, ch);

            float x = style.alignment switch
            {
                TextAnchor.UpperRight or TextAnchor.MiddleRight or TextAnchor.LowerRight => r.xMax - width,
                TextAnchor.UpperLeft or TextAnchor.MiddleLeft or TextAnchor.LowerLeft => r.x,
                _ => r.x + (r.width - width) * 0.5f
            };
            foreach (char ch in s)
            {
                float advance = char.IsDigit(ch) ? digit : CharWidth(measureStyle, ch);
                var cell = new Rect(x, r.y, advance, r.height);
                if (outlined) Outlined(cell, CharString(ch), measureStyle, c);
                else Text(cell, CharString(ch), measureStyle, c);
                x += advance;
            }
        }

        static float CharWidth(GUIStyle style, char ch)
        {
            if (charWidths.TryGetValue((style, ch), out float width))
                return width;

            // Measures '0' to '9' through the normal path, which caches those widths as well.
            if (ch == DigitCell)
            {
                width = 0f;
                for (char d = '0'; d <= '9'; d++)
                    width = Mathf.Max(width, CharWidth(style, d));
            }
            else
            {
                measure.text = CharString(ch);
                width = style.CalcSize(measure).x;
            }
            charWidths[(style, ch)] = width;
            return width;
        }

        /// <summary>
        /// Cached so drawing one character per cell does not allocate a string every frame.
        /// </summary>
        static string CharString(char ch)
        {
            if (!charStrings.TryGetValue(ch, out string s))
                charStrings[ch] = s = ch.ToString();
            return s;
        }

        /// <summary>Text with a hard offset shadow, reading as painted rather than rendered.</summary>
        public static void Text(Rect r, string s, GUIStyle style, Color c)
        {
            if (style.font == null) style.font = Display;
            // This changes the caller's style, leaving its textColor set to c afterwards. The
            // shadow sits 2 px right and 3 px down.
            style.normal.textColor = new Color(0f, 0f, 0f, 0.6f);
            GUI.Label(new Rect(r.x + 2f, r.y + 3f, r.width, r.height), s, style);
            style.normal.textColor = c;
            GUI.Label(r, s, style);
        }

        /// <summary>Text with a faint halo so readouts glow instead of sitting on the background.</summary>
        public static void Glow(Rect r, string s, GUIStyle style, Color c)
        {
            if (style.font == null) style.font = Display;
            Color halo = new Color(c.r, c.g, c.b, 0.18f);
            style.normal.textColor = halo;
            // Eight copies at 45° steps on a 4 px radius form the halo.
            for (int i = 0; i < 8; i++)
            {
                float a = i * Mathf.PI / 4f;
                GUI.Label(new Rect(r.x + Mathf.Cos(a) * 4f, r.y + Mathf.Sin(a) * 4f, r.width, r.height), s, style);
            }
            style.normal.textColor = c;
            GUI.Label(r, s, style);
        }

        /// <summary>
        /// Text with a dark rim in every direction, so it stays readable against any sky.
        /// Used for universal headline legends; ordinary readouts should remain plain.
        /// </summary>
        public static void Outlined(Rect r, string s, GUIStyle style, Color c)
        {
            if (style.font == null) style.font = Display;
            // Rim alpha follows c.a, so fading text fades its rim too. Glow then draws the halo
            // and the face over the rim.
            style.normal.textColor = new Color(0f, 0f, 0.02f, 0.75f * c.a);
            for (int i = 0; i < 8; i++)
            {
                float a = i * Mathf.PI / 4f;
                GUI.Label(new Rect(r.x + Mathf.Cos(a) * 3f, r.y + Mathf.Sin(a) * 3f, r.width, r.height), s, style);
            }
            Glow(r, s, style, c);
        }

        /// <summary>
        /// Brightened until it reads on a dark sky, mixing in only as much white as
        /// needed so the hue is kept as far as possible.
        /// </summary>
        public static Color Legible(Color c, float minLuminance = 0.6f)
        {
            static float Lum(Color k)
            {
                // Rec. 709 luminance weights, applied to linear values.
                Color linear = k.linear;
                return 0.2126f * linear.r + 0.7152f * linear.g + 0.0722f * linear.b;
            }

            if (Lum(c) >= minLuminance)
                return c;

            float low = 0f;
            float high = 1f;
            // Binary search on the amount of white mixed in. Twelve halvings give 1/4096
            // precision. The result uses high, the side that meets the threshold when white can
            // reach it.
            for (int i = 0; i < 12; i++)
            {
                float mid = (low + high) * 0.5f;
                if (Lum(Color.Lerp(c, Color.white, mid)) < minLuminance) low = mid;
                else high = mid;
            }

            Color lit = Color.Lerp(c, Color.white, high);
            lit.a = c.a;
            return lit;
        }

        /// <summary>
        /// An extinguished tube: the neon gas turned off, so the hue is still there but thin.
        /// </summary>
        public static Color Tube(Color c) =>
            new Color(c.r * 0.22f, c.g * 0.22f, c.b * 0.22f, 0.9f * c.a);

        /// <summary>
        /// In some nine-second spans a flickering fixture briefly gutters out and
        /// strikes again. Deterministic in time, so the whole HUD flickers together
        /// and no allocation or per-frame randomness happens.
        /// </summary>
        public static bool FlickeringOff(int seed)
        {
            // The seed shifts each fixture's 9 s spans, so different seeds gutter at different
            // moments. The same seed always agrees.
            float t = Time.unscaledTime + seed * 3.3f;
            int epoch = Mathf.FloorToInt(t / 9f);

            // About half the spans have no flicker at all.
            if (Hash(epoch, seed, 0) > 0.5f)
                return false;

            // Start falls in 0–8 s and length in 0.15–0.45 s, so the window always ends inside its
            // 9 s span.
            float start = Hash(epoch, seed, 1) * 8f;
            float length = 0.15f + Hash(epoch, seed, 2) * 0.3f;
            float offset = t - epoch * 9f;
            // Perlin noise breaks the window into a stutter instead of one clean blackout.
            return offset >= start && offset < start + length && Mathf.PerlinNoise(t * 26f, seed * 1.7f) < 0.5f;
        }

        static float Hash(int n, int seed, int k)
        {
            float v = Mathf.Sin(n * 12.9898f + seed * 78.233f + k * 37.719f) * 43758.5453f;
            // Fractional part of a scaled sine, in [0, 1).
            return v - Mathf.Floor(v);
        }

        /// <summary>
        /// Glow unless the gas momentarily gave out. The tube stays in with its
        /// primer hue — thin, the way a lit tube looks before it strikes.
        /// </summary>
        public static void FlickerGlow(Rect r, string s, GUIStyle style, Color c, int seed)
        {
            if (FlickeringOff(seed))
            {
                Text(r, s, style, Tube(c));
                return;
            }

            Glow(r, s, style, c);
        }

        /// <summary>Fill bar with a soft glow around the filled part, the way lit tubing looks.</summary>
        public static void Bar(Rect r, float v, Color c)
        {
            Box(r, new Color(1, 1, 1, 0.08f));
            Box(new Rect(r.x, r.y, r.width * Mathf.Clamp01(v), r.height), c);
            // The glow band extends 4 px above and below the fill and uses the same clamped
            // length.
            Box(new Rect(r.x, r.y - 4f, r.width * Mathf.Clamp01(v), r.height + 8f), new Color(c.r, c.g, c.b, 0.15f));
        }

        static GUIStyle backLabel;
        static GUIStyle backKey;
        static GUIStyle buttonLabel;

        /// <summary>
        /// Universal back button in the top-left corner with the ESC hint; a click on it acts.
        /// Returns true when it should navigate back.
        /// </summary>
        public static bool BackButton(string label = "BACK")
        {
            backLabel ??= WithDisplayFont(new GUIStyle { fontSize = 24, alignment = TextAnchor.MiddleLeft });
            backKey ??= new GUIStyle { fontSize = 16, alignment = TextAnchor.LowerRight };

            Rect r = new Rect(36f, 26f, 210f, 50f);
            bool hover = r.Contains(Event.current.mousePosition);
            Color c = NeonTheme.Primary;
            Box(r, new Color(0.02f, 0.01f, 0.05f, 0.85f));
            Box(r, new Color(c.r, c.g, c.b, hover ? 0.18f : 0.05f));
            Box(new Rect(r.x, r.yMax - 2f, r.width, 2f), new Color(c.r, c.g, c.b, hover ? 1f : 0.45f));
            Rect legend = new Rect(r.x + 16f, r.y, r.width - 30f, r.height);
            if (hover) Glow(legend, "<  " + label, backLabel, Color.white);
            else Text(legend, "<  " + label, backLabel, new Color(0.75f, 0.8f, 1f, 0.85f));
            Text(legend, InputPrompts.Either("ESC", InputPrompts.Back), backKey,
                 new Color(0.75f, 0.8f, 1f, hover ? 0.8f : 0.5f));

            // Acts on press, not release. Use() consumes the event, so controls drawn later in
            // this pass do not see the same click.
            if (Event.current.type != EventType.MouseDown || !hover)
                return false;
            Event.current.Use();
            return true;
        }

        /// <summary>Small framed action button.</summary>
        public static bool SmallButton(Rect r, string label, Color c)
        {
            buttonLabel ??= WithDisplayFont(new GUIStyle { fontSize = 18, alignment = TextAnchor.MiddleCenter });
            bool hover = r.Contains(Event.current.mousePosition);
            Box(r, new Color(0.02f, 0.01f, 0.05f, 0.85f));
            Box(r, new Color(c.r, c.g, c.b, hover ? 0.25f : 0.08f));
            Box(new Rect(r.x, r.yMax - 2f, r.width, 2f), new Color(c.r, c.g, c.b, hover ? 1f : 0.55f));
            GUIStyle face = buttonLabel;
            // Keeps 10 px of side padding. The 15 px fallback may still overhang.
            if (face.CalcSize(new GUIContent(label)).x > r.width - 10f)
                face = Derive(buttonLabel, 15);
            if (hover) Glow(r, label, face, Color.white);
            else Text(r, label, face, new Color(c.r, c.g, c.b, 0.9f));

            if (Event.current.type != EventType.MouseDown || !hover)
                return false;
            Event.current.Use();
            return true;
        }

        /// <summary>
        /// Flat colour over the rect, tinted by the current GUI colour.
        /// </summary>
        public static void Box(Rect r, Color c)
        {
            Color before = GUI.color;
            // Multiplies rather than replaces, so an outer GUI.color tint still applies. It is
            // restored for the next draw.
            GUI.color = before * c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = before;
        }
    }
}
