using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace ZalveZo
{
    /// <summary>
    /// The letters of the neon titles, as tubes: every glyph is a few strokes, each a
    /// line through points on a cell four units wide and six tall, origin at the foot
    /// on the left. Lower case is drawn as upper case; characters it lacks, and the
    /// space, have no strokes.
    /// </summary>
    public static class NeonFont
    {
        // Strokes split by '|', points by ' ', a point is "x,y" in units.
        private const string Oh = "1,0 0,1 0,5 1,6 3,6 4,5 4,1 3,0 1,0";
        private const string Pe = "0,0 0,6 3,6 4,5 4,4 3,3 0,3";
        private const string Es = "4,5 3,6 1,6 0,5 0,4 1,3 3,3 4,2 4,1 3,0 1,0 0,1";

        private static readonly Dictionary<char, string> Shapes = new Dictionary<char, string>
        {
            ['A'] = "0,0 0,4 1.5,6 2.5,6 4,4 4,0|0,3 4,3",
            ['B'] = "0,3 0,6 3,6 4,5 4,4 3,3 0,3 0,0 3,0 4,1 4,2 3,3",
            ['C'] = "4,5 3,6 1,6 0,5 0,1 1,0 3,0 4,1",
            ['D'] = "0,0 0,6 2.5,6 4,4.5 4,1.5 2.5,0 0,0",
            ['E'] = "4,6 0,6 0,0 4,0|0,3 3,3",
            ['F'] = "4,6 0,6 0,0|0,3 3,3",
            ['G'] = "4,5 3,6 1,6 0,5 0,1 1,0 3,0 4,1 4,3 2,3",
            ['H'] = "0,0 0,6|4,0 4,6|0,3 4,3",
            ['I'] = "1,6 3,6|2,6 2,0|1,0 3,0",
            ['J'] = "1,6 4,6 4,1 3,0 1,0 0,1",
            ['K'] = "0,0 0,6|4,6 0,2|1.5,3.5 4,0",
            ['L'] = "0,6 0,0 4,0",
            ['M'] = "0,0 0,6 2,3 4,6 4,0",
            ['N'] = "0,0 0,6 4,0 4,6",
            ['O'] = Oh,
            ['P'] = Pe,
            ['Q'] = Oh + "|2.5,1.5 4,0",
            ['R'] = Pe + "|2,3 4,0",
            ['S'] = Es,
            ['T'] = "0,6 4,6|2,6 2,0",
            ['U'] = "0,6 0,1 1,0 3,0 4,1 4,6",
            ['V'] = "0,6 2,0 4,6",
            ['W'] = "0,6 1,0 2,3 3,0 4,6",
            ['X'] = "0,6 4,0|0,0 4,6",
            ['Y'] = "0,6 2,3 4,6|2,3 2,0",
            ['Z'] = "0,6 4,6 0,0 4,0",
            ['0'] = Oh + "|0.5,1.5 3.5,4.5",
            ['1'] = "1,5 2,6 2,0|1,0 3,0",
            ['2'] = "0,5 1,6 3,6 4,5 4,4 0,0 4,0",
            ['3'] = "0,5 1,6 3,6 4,5 4,4 3,3 4,2 4,1 3,0 1,0 0,1|1.5,3 3,3",
            ['4'] = "3,0 3,6 0,2 4,2",
            ['5'] = "4,6 0,6 0,3.5 3,3.5 4,2.5 4,1 3,0 0,0",
            ['6'] = "4,5 3,6 1,6 0,5 0,1 1,0 3,0 4,1 4,2.5 3,3.5 0,3.5",
            ['7'] = "0,6 4,6 1.5,0",
            ['8'] = "1,3 0,4 0,5 1,6 3,6 4,5 4,4 3,3 1,3 0,2 0,1 1,0 3,0 4,1 4,2 3,3",
            ['9'] = "0,1 1,0 3,0 4,1 4,5 3,6 1,6 0,5 0,3.5 1,2.5 4,2.5",
            ['-'] = "1,3 3,3",
            ['.'] = "1.8,0 2.2,0",
            [','] = "2.2,0.6 1.5,-0.8",
            ['\''] = "2,6 2,4.5",
            [':'] = "1.8,1 2.2,1|1.8,4 2.2,4",
            ['!'] = "2,6 2,2|1.8,0 2.2,0",
            ['?'] = "0,5 1,6 3,6 4,5 4,4 2,3 2,2|1.8,0 2.2,0",
            ['/'] = "0,0 4,6",
            ['&'] = "4,0 1,4.5 1,5.5 1.5,6 2.5,6 3,5.5 3,4.5 0,2 0,1 1,0 2.5,0 4,2",
            ['*'] = "2,1.5 2,4.5|0.7,2.25 3.3,3.75|0.7,3.75 3.3,2.25",
            ['#'] = "1,0.5 1.5,5.5|2.5,0.5 3,5.5|0,2 4,2|0,4 4,4",
            ['$'] = Es + "|2,6.6 2,-0.6",
        };

        private static readonly Vector2[][] None = new Vector2[0][];
        private static readonly Dictionary<char, Vector2[][]> parsed = new Dictionary<char, Vector2[][]>();

        /// <summary>The strokes of a character, each a line through its points.</summary>
        public static Vector2[][] Glyph(char c)
        {
            c = char.ToUpperInvariant(c);
            if (parsed.TryGetValue(c, out var strokes)) return strokes;
            if (!Shapes.TryGetValue(c, out var shape)) return None;
            var lines = shape.Split('|');
            strokes = new Vector2[lines.Length][];
            for (int i = 0; i < lines.Length; i++)
            {
                var points = lines[i].Split(' ');
                strokes[i] = new Vector2[points.Length];
                for (int k = 0; k < points.Length; k++)
                {
                    var xy = points[k].Split(',');
                    strokes[i][k] = new Vector2(float.Parse(xy[0], CultureInfo.InvariantCulture),
                                                float.Parse(xy[1], CultureInfo.InvariantCulture));
                }
            }
            parsed[c] = strokes;
            return strokes;
        }
    }
}
