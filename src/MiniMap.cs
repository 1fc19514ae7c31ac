using System.Collections.Generic;
using UnityEngine;

namespace ZalveZo
{
    /// <summary>
    /// The HUD's track map: the course seen from above, drawn once per track into a
    /// texture in the world's colours with its boost pads and start marked, and the
    /// racers laid over it as dots every frame.
    /// </summary>
    public class MiniMap
    {
        const int Size = 256;
        /// <summary>Share of the image left empty on every side.</summary>
        const float Margin = 0.08f;

        static readonly Dictionary<TrackSpline, MiniMap> maps = new Dictionary<TrackSpline, MiniMap>();

        readonly TrackSpline track;
        readonly Texture2D texture;
        float minX, minY, extent;

        /// <summary>The map of `track`, drawn the first time it's asked for.</summary>
        public static MiniMap For(TrackSpline track, IReadOnlyList<BoostPadInfo> pads)
        {
            if (maps.TryGetValue(track, out var map) && map.texture != null) return map;
            map = new MiniMap(track, pads);
            maps[track] = map;
            return map;
        }

        /// <summary>Frees the map of `track`, when the race on it ends.</summary>
        public static void Release(TrackSpline track)
        {
            if (track == null || !maps.TryGetValue(track, out var map)) return;
            maps.Remove(track);
            if (map.texture != null) Object.Destroy(map.texture);
        }

        MiniMap(TrackSpline track, IReadOnlyList<BoostPadInfo> pads)
        {
            this.track = track;
            float maxX = float.MinValue, maxY = float.MinValue;
            minX = float.MaxValue; minY = float.MaxValue;
            foreach (var f in track.Frames)
            {
                var m = track.MapPoint(f.Position);
                minX = Mathf.Min(minX, m.x); maxX = Mathf.Max(maxX, m.x);
                minY = Mathf.Min(minY, m.y); maxY = Mathf.Max(maxY, m.y);
            }
            extent = Mathf.Max(1f, Mathf.Max(maxX - minX, maxY - minY));
            // Centred in the square, whichever way the course runs longer.
            minX -= (extent - (maxX - minX)) * 0.5f;
            minY -= (extent - (maxY - minY)) * 0.5f;

            var px = new Color[Size * Size];
            Color road = NeonTheme.Primary, accent = NeonTheme.Accent;

            // A dark under-stroke so the line reads over the race, then the line.
            foreach (var f in track.Frames)
                Stamp(px, ToMap(f.Position) * Size, 5.5f, new Color(0.01f, 0f, 0.03f, 0.85f));
            foreach (var f in track.Frames)
                Stamp(px, ToMap(f.Position) * Size, f.Gap ? 1.2f : 2.4f, f.Gap ? new Color(road.r, road.g, road.b, 0.4f) : road);

            // Boost pads, along their length in the accent.
            if (pads != null)
                foreach (var pad in pads)
                {
                    int steps = Mathf.Max(1, Mathf.CeilToInt(pad.Length / track.Spacing));
                    for (int k = 0; k <= steps; k++)
                    {
                        var f = track.FrameAt(pad.Distance + pad.Length * k / steps);
                        Stamp(px, ToMap(f.Lateral(pad.Lateral)) * Size, 3f, accent);
                    }
                }

            // The start line, and the finish when it isn't the same place.
            Stamp(px, ToMap(track.FrameAt(0f).Position) * Size, 4.5f, Color.white);
            if (!track.Loop) Stamp(px, ToMap(track.FrameAt(track.Length).Position) * Size, 4.5f, accent);

            texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false)
            {
                name = "MiniMap",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            texture.SetPixels(px);
            texture.Apply();
        }

        /// <summary>The map in `r`, with every racer on it and `me` drawn last and largest.</summary>
        public void Draw(Rect r, RaceManager race, RacerState me)
        {
            NeonGui.Box(r, new Color(0.01f, 0f, 0.03f, 0.55f));
            GUI.DrawTexture(r, texture, ScaleMode.ScaleToFit, true);

            Color mine = NeonTheme.Primary;
            foreach (var racer in race.Racers)
            {
                if (racer == me || racer.Craft == null) continue;
                Dot(r, racer.Craft.transform.position, 6f, racer.Craft.AccentColor);
            }
            if (me != null && me.Craft != null)
                Dot(r, me.Craft.transform.position, 10f, mine);
        }

        void Dot(Rect r, Vector3 world, float size, Color c)
        {
            var uv = ToMap(world);
            // Texture rows run up the screen; GUI rows run down it.
            float x = r.x + uv.x * r.width, y = r.y + (1f - uv.y) * r.height;
            NeonGui.Box(new Rect(x - size * 0.5f - 2f, y - size * 0.5f - 2f, size + 4f, size + 4f), new Color(0f, 0f, 0f, 0.75f));
            NeonGui.Box(new Rect(x - size * 0.5f, y - size * 0.5f, size, size), c);
        }

        /// <summary>A world point on the map, 0 to 1 each way.</summary>
        Vector2 ToMap(Vector3 world)
        {
            var m = track.MapPoint(world);
            return new Vector2(Margin + (m.x - minX) / extent * (1f - 2f * Margin),
                               Margin + (m.y - minY) / extent * (1f - 2f * Margin));
        }

        /// <summary>A soft disc, blended so crossings don't brighten each other.</summary>
        static void Stamp(Color[] px, Vector2 at, float radius, Color c)
        {
            int span = Mathf.CeilToInt(radius + 1f);
            for (int y = (int)at.y - span; y <= (int)at.y + span; y++)
                for (int x = (int)at.x - span; x <= (int)at.x + span; x++)
                {
                    if (x < 0 || y < 0 || x >= Size || y >= Size) continue;
                    float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), at);
                    float k = Mathf.Clamp01(radius + 0.5f - d) * c.a;
                    if (k <= 0f) continue;
                    ref var p = ref px[y * Size + x];
                    float a = Mathf.Max(p.a, k);
                    p = Color.Lerp(p, new Color(c.r, c.g, c.b, 1f), k);
                    p.a = a;
                }
        }
    }
}
