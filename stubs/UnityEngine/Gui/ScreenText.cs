// Stand-in only (not Unity API): the text that OnGUI drew in the last frame, as recorded by GUI on Repaint.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine.StandIn
{
    /// <summary>What the last frame's OnGUI drew: every Label, Box, Button, Toggle, TextField, Window title and
    /// DrawTexture (empty text) with its screen rect after GUI.matrix, groups and scroll views. Fully transparent,
    /// off-screen and clipped-away items are not drawn, so not recorded.</summary>
    public static partial class ScreenText
    {
        internal struct Entry
        {
            public Rect rect;
            public string text, kind;
            public float rowY, left, textH;
        }

        static List<Entry> entries = new List<Entry>();
        static List<(Rect rect, string text)> items;

        internal static void StandInSet(List<Entry> recorded) { entries = recorded; items = null; }

        /// <summary>Every recorded item of the last frame in drawing order, textures with empty text.</summary>
        public static IReadOnlyList<(Rect rect, string text)> Items
        {
            get
            {
                if (items != null) return items;
                items = new List<(Rect rect, string text)>(entries.Count);
                foreach (var e in entries) items.Add((e.rect, e.text));
                return items;
            }
        }

        /// <summary>The last frame's text, top to bottom then left to right, one item a line. Copies of a text drawn
        /// a few pixels apart (shadows, glows, outlines) count once; single cells drawn edge to edge on one line
        /// (a readout drawn a character at a time) are joined.</summary>
        public static string Render()
        {
            var shown = new List<Entry>();
            for (int i = 0; i < entries.Count; i++)
            {
                Entry e = entries[i];
                if (string.IsNullOrWhiteSpace(e.text)) continue;
                bool copy = false;
                for (int j = i + 1; j < entries.Count && !copy; j++)
                {
                    Entry o = entries[j];
                    float tol = 0.34f * Mathf.Max(e.textH, o.textH);
                    copy = o.text == e.text && Mathf.Abs(o.left - e.left) <= tol && Mathf.Abs(o.rowY - e.rowY) <= tol;
                }
                if (!copy) shown.Add(e);
            }
            shown.Sort((a, b) => a.rowY.CompareTo(b.rowY));

            var sb = new StringBuilder();
            for (int start = 0; start < shown.Count;)
            {
                int end = start + 1;
                while (end < shown.Count && shown[end].rowY - shown[start].rowY <= 0.5f * Mathf.Min(shown[start].textH, shown[end].textH)) end++;
                var row = shown.GetRange(start, end - start);
                row.Sort((a, b) => a.left.CompareTo(b.left));
                for (int k = 0; k < row.Count; k++)
                {
                    string text = row[k].text;
                    while (k + 1 < row.Count && Abuts(row[k], row[k + 1])) text += row[++k].text;
                    sb.Append(text.Replace("\r", "").Replace('\n', ' ')).Append('\n');
                }
                start = end;
            }
            return sb.ToString().TrimEnd('\n');
        }

        static bool Abuts(Entry a, Entry b) => a.text.Length == 1 && b.text.Length == 1 &&
            Mathf.Abs(a.rect.xMax - b.rect.x) < 0.5f && Mathf.Abs(a.rect.y - b.rect.y) < 0.5f && Mathf.Abs(a.rect.height - b.rect.height) < 0.5f;
    }
}
