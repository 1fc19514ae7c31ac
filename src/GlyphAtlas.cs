/*
 * Maps letters and a few symbols to square regions of an 8x8 texture atlas, and supplies word
 * lists for signs. IndexOf turns a character into a cell number. Cell turns that number into an
 * inset UV rectangle. Pick draws a random word short enough to fit a given number of cells.
 */
using UnityEngine;

namespace ZalveZo
{
    // The lamp textures carry their own letters in an 8x8 grid of cells.
    public static class GlyphAtlas
    {
        public const int Cells = 8;
        /// <summary>
        /// Each character's position in this string is its cell number, so the 45 glyphs fill cells
        /// 0 to 44. A space is not among them.
        /// </summary>
        public const string Characters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789*&-$#!'./";
        public const int RingCell = 62;
        public const int SolidCell = 63;

        /// <summary>
        /// Cells run left to right, then row by row, with row 0 at v = 0. For example, index 10
        /// gives x = 2 and row = 1, so the rect starts at (0.252, 0.127) with sides of 0.121.
        /// </summary>
        public static Rect Cell(int index)
        {
            float size = 1f / Cells;
            int x = index % Cells;
            int row = index / Cells;
            // Inset the cell slightly so neighbouring cells don't bleed in.
            return new Rect(x * size + 0.002f, row * size + 0.002f, size - 0.004f, size - 0.004f);
        }

        /// <summary>
        /// Matching ignores case because the input is upper-cased first. Any character not in
        /// Characters, including a space, gives -1.
        /// </summary>
        public static int IndexOf(char c)
        {
            return Characters.IndexOf(char.ToUpperInvariant(c));
        }

        public static Rect Solid { get { return Cell(SolidCell); } }

        /// <summary>
        /// Makes at most 12 random draws and returns the first word no longer than maxChars. If
        /// none fits, a limit of 3 or more falls back to "BAR". A smaller limit gets a prefix of
        /// "EAT": "EA" for 2, and "E" for 1, 0 or anything less.
        /// </summary>
        public static string Pick(string[] words, int maxChars, System.Random rng)
        {
            for (int tries = 0; tries < 12; tries++)
            {
                string w = words[rng.Next(words.Length)];
                if (w.Length <= maxChars) return w;
            }
            return maxChars < 3 ? "EAT".Substring(0, Mathf.Max(1, maxChars)) : "BAR";
        }

        // Vertical legends: short words.
        public static readonly string[] VerticalWords =
        {
            "BAR", "HOTEL", "MOTEL", "DINER", "PIZZA", "CAFE", "BOOKS", "PAWN", "LIQUOR", "TATTOO",
            "ARCADE", "GARAGE", "DELI", "OPEN", "JAZZ", "BEER", "TAXI", "LOANS", "GYM", "BBQ",
            "TACOS", "DONUTS", "VINYL", "RADIO", "CINEMA", "CASINO", "EAT", "DRUGS", "GRILL", "BLUES", "MOVIES", "POOL", "SALOON", "LOUNGE",
        };

        // Horizontal banner legends, a marquee over the avenue.
        public static readonly string[] BannerWords =
        {
            "OPEN 24 HRS", "BURGERS", "COCKTAILS", "DINER", "LIQUOR STORE", "PIZZA", "ARCADE", "VACANCY",
            "BBQ & BEER", "HOT DOGS", "CHECKS CASHED", "LIVE MUSIC", "DONUTS", "MOTEL", "EAT", "BOWLING",
            "ROCK & ROLL", "COFFEE", "STEAKS", "* OPEN *", "PAWN SHOP", "TATTOOS", "ICE COLD BEER",
            "GAS", "NO VACANCY", "DRIVE IN", "FRIED CHICKEN", "PANCAKES", "CAR WASH", "SALOON",
            "BAIL BONDS", "BOOKS", "JAZZ CLUB", "I # NY", "LOTTO", "COLD BEER", "24/7",
        };

        // Rooftop signage: the bigger legends on the buildings.
        public static readonly string[] SkylineWords =
        {
            "HOTEL", "GRAND HOTEL", "THEATER", "BROADWAY", "LIBERTY", "MANHATTAN", "EMPIRE",
            "ROOFTOP BAR", "JAZZ CLUB", "STEAKHOUSE", "NIGHTCLUB", "BALLROOM", "LOUNGE", "CINEMA",
            "OPEN LATE", "HOTEL NOVA", "THE PALACE", "MIDTOWN",
        };
    }
}
