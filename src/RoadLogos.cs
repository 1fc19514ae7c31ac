using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace ZalveZo
{
    /// <summary>
    /// Logo DECALS on the road between the rails. The track's own logo goes near the start. More logos go over the
    /// longest straights, up to five in all and at least 300m apart, kept clear of boost pads and bends.
    /// </summary>
    public static class RoadLogos
    {
        /// <summary>Rows of the logo sheet, one per track name.</summary>
        public static readonly string[] Rows = { "ZALVEZO", "LIBERTY LOOP", "PACIFIC BLUE", "OCEAN DRIVE", "BOURBON STREET", "THE STRIP" };
        public const int RowCount = 8;
        /// <summary>A row is eight times as wide as it is tall.</summary>
        public const float RowAspect = 8f;

        /// <summary>Across the sheet, and the projection depth.</summary>
        private const float Stretch = 3f, Depth = 3f;
        /// <summary>Lifted off the deck against z-fighting.</summary>
        private const float Above = 0.3f;
        /// <summary>The shortest straight that gets a logo.</summary>
        private const float StraightLength = 120f;
        /// <summary>Clear of boost pads, so the logo doesn't cover them.</summary>
        private const float ClearOfPads = 25f;

        public static void Build(TrackSpline track, TrackDef def, WorldMaterials mats, Transform root)
        {
            if (mats.RoadLogo == null) return;
            Transform folder = new GameObject("RoadLogos").transform;
            folder.SetParent(root, false);

            // The track's own logo near the start, then the longest straights, each 300m clear of the others.
            int own = System.Array.IndexOf(Rows, def.Name);
            // The track's own row goes at 30m; a name not found in Rows falls back to row 0 there,
            // and only a found name adds row 0 at 75m.
            var picks = new List<(float at, int row)> { (30f, own >= 0 ? own : 0) };
            if (own >= 0) picks.Add((75f, 0));
            var windows = new List<(float at, float length)>();
            // Stopping 60m short keeps the 40m look-ahead and the ±40m bend check inside the
            // track.
            float top = (track.Loop ? track.Length : track.LastDistance) - 60f;
            float runFrom = -1f;
            for (float at = StraightLength; at < top; at += 10f)
            {
                bool straightAhead = Vector3.Angle(track.FrameAt(at).Forward,
                                                   track.FrameAt(at + 40f).Forward) < 5f;
                if (straightAhead && runFrom < 0f) runFrom = at;
                // A run closes at the first bent sample or the last sample. Its length counts that
                // sample's 40m look-ahead: a run from 200 closing at 310 is 150m long, centred at
                // 275.
                if (!straightAhead || at + 10f >= top)
                {
                    if (runFrom >= 0f)
                    {
                        float length = at + 40f - runFrom;
                        if (length >= StraightLength) windows.Add((runFrom + length * 0.5f, length));
                        runFrom = -1f;
                    }
                }
            }
            // The longest straights first.
            windows.Sort((a, b) => b.length.CompareTo(a.length));
            foreach (var window in windows)
            {
                float mid = window.at;
                if (picks.Count >= 5) break;
                bool far = true;
                foreach (var p in picks) if (Mathf.Abs(p.at - mid) < 300f) { far = false; break; }
                // Rows alternate: an even pick count takes the track's own row, an odd count takes
                // row 0.
                if (far) picks.Add((mid, picks.Count % 2 == 0 && own >= 0 ? own : 0));
            }
            foreach (var (at, row) in picks)
            {
                if (def.BoostPads != null)
                {
                    bool onPad = false;
                    foreach (var pad in def.BoostPads)
                        if (Mathf.Abs(at - pad.Item1) < ClearOfPads) { onPad = true; break; }
                    // A pick within 25m of a pad is dropped, not moved, so fewer than five logos
                    // can appear.
                    if (onPad) continue;
                }
                // Skip anything near a bend.
                bool bent = false;
                for (float d = -40f; d <= 40f; d += 5f)
                    bent |= track.FrameAt(at + d).Loose;
                if (bent) continue;
                TrackFrame frame = track.FrameAt(at);
                // Eight tenths of the road width, capped at 22m.
                float stretch = Mathf.Min(frame.Width * 0.8f, 22f);
                var go = new GameObject(Rows[row]);
                go.SetActive(false);
                go.transform.SetParent(folder, false);
                // Projects down into the deck, with the sheet's up along the track.
                go.transform.SetPositionAndRotation(frame.Position, Quaternion.LookRotation(-frame.Up, frame.Forward));
                var projector = go.AddComponent<DecalProjector>();
                projector.material = mats.RoadLogo;
                // For a 20m road: 16m across, 16 / 8 * 3 = 6m along the track, 3m deep.
                projector.size = new Vector3(stretch, stretch / RowAspect * Depth, Depth);
                projector.pivot = new Vector3(0f, 0f, 1.2f);
                projector.uvScale = new Vector2(1f, 1f / RowCount);
                // Each row is an eighth of the sheet, so row 2 starts at v = 0.25.
                projector.uvBias = new Vector2(0f, row / (float)RowCount);
                projector.drawDistance = 300f;
                projector.fadeScale = 0.9f;
                go.SetActive(true);   // a DecalProjector rasterises in OnEnable — it needs its material and place before that
            }
        }
    }
}
