/*
 * Chooses, for each world theme, how the course's title is set into the scenery, and falls back to
 * a plain standing line when the theme's own search finds no spot. Each themed search sweeps
 * candidate sizes, distances along the course, sides and setbacks, and tests each spot with the
 * shared physics probes: ground under a point, overlap boxes, lines of sight and distance off the
 * road, in whatever mix that theme needs. It builds on the first spot that passes. Building keeps
 * one order: Begin makes the host and rolls its fault, AddLetter puts down each letter, extra
 * scenery is emitted under the host, and Faulty picks the faulty letter once the letters exist.
 * The showcase pass fields are filled in last. Moving placements also give the host an animate
 * delegate, and the chairlift gives a planPass delegate as well; Update and Showcase call these
 * later.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZalveZo
{
    /// <summary>
    /// Every world's own way of spelling the title out, each searching the
    /// course for a spot that is clear of the road, free of scenery and in
    /// view, and falling back to a plain standing line of letters.
    /// </summary>
    public partial class TrackTitle
    {
        /// <summary>The chairlift title: letters hanging from the lift's
        /// wire and riding round with it.</summary>
        private sealed class LiftRide
        {
            /// <summary>
            /// Total length of the closed wire loop in metres, which is the last entry of dist.
            /// </summary>
            public float loop;
            /// <summary>
            /// Number of points in path. dist holds n + 1 entries, so the closing segment from the
            /// last point back to path[0] has its own end distance.
            /// </summary>
            public int n;
            /// <summary>
            /// Cumulative distance round the wire: dist[0] is 0 and dist[i] is the length up to
            /// path[i % n], so dist[n] equals loop.
            /// </summary>
            public float[] dist;
            public Vector3[] path;
            /// <summary>
            /// Distance round the wire at path's middle point. At treats any distance beyond it as
            /// the return leg.
            /// </summary>
            public float halfway;
            public TrackTitle title;
            /// <summary>
            /// Each letter's wire offset at time zero, in glyph order. Adding time multiplied by
            /// the lift's Speed gives the letter's present place on the wire.
            /// </summary>
            public List<float> glyphOffsets;
            public ChairLift lift;

            /// <summary>The point `s` metres round the wire, its direction and
            /// whether it is on the way back.</summary>
            internal Vector3 At(float s, out Vector3 dir, out bool back)
            {
                // Wraps s into one lap, so negative offsets and offsets past the end both land on
                // the loop.
                s = Mathf.Repeat(s, loop);
                int lo = 0, hi = n;
                // The binary search keeps dist[lo] <= s < dist[hi] and ends with lo on the segment
                // that holds s. For example, with dist = {0, 10, 25, 40} and s = 30, lo settles on
                // 2, and the point is a third of the way from path[2] to path[0].
                while (hi - lo > 1) { int mid = (lo + hi) / 2; if (dist[mid] <= s) lo = mid; else hi = mid; }
                var p = path[lo]; var q = path[(lo + 1) % n];
                // The direction is flattened onto the ground. Where two path points sit straight
                // above each other the flattened vector is empty, so it falls back to world
                // forward and Riding still gets a usable axis.
                dir = Flat(q - p); if (dir.sqrMagnitude < 0.01f) dir = Vector3.forward;
                back = s > halfway;
                // Interpolates inside the segment by distance, so letters move at an even speed
                // however unevenly the path points are spaced.
                return Vector3.Lerp(p, q, Mathf.InverseLerp(dist[lo], dist[lo + 1], s));
            }

            /// <summary>
            /// Re-seats every letter each frame from Time.time, using the same offset plus time
            /// times Speed formula that Chairlift used to place them, so each letter keeps its slot
            /// on the wire. Letters hang 1.4 m below the wire and sway a few degrees on two axes,
            /// with a per-letter phase so they swing out of step.
            /// </summary>
            internal void Animate(float t)
            {
                for (int i = 0; i < title.glyphs.Count; i++)
                {
                    var gl = title.glyphs[i];
                    var pos = At(glyphOffsets[i] + Time.time * lift.Speed,
                                 out var d, out var back) - Vector3.up * 1.4f;
                    var sway = Quaternion.Euler(Mathf.Sin(Time.time * 1.1f + gl.Phase) * 4f, 0f,
                                                Mathf.Sin(Time.time * 0.7f + gl.Phase * 2f) * 1.5f);
                    gl.T.SetPositionAndRotation(pos, Riding(d, back) * sway);
                }
            }

            /// <summary>
            /// Aims the showcase at where the letters will be rather than where they are now: the
            /// first letter's spot 0.2 s ahead and the last letter's spot 5.2 s ahead, both 5 m
            /// under the wire. Because the camera's start and end are predicted this way, the
            /// moving letters pass through the frame while it flies.
            /// </summary>
            internal void PlanPass()
            {
                float t1 = Time.time + 0.2f;
                float t2 = t1 + 5f;
                var a = At(glyphOffsets[0] + t1 * lift.Speed, out var dirA, out bool backA) - Vector3.up * 5f;
                var b = At(glyphOffsets[glyphOffsets.Count - 1] + t2 * lift.Speed, out _, out _) - Vector3.up * 5f;
                // The camera sits to one side of the first letter's travel. On the return leg the
                // side is flipped, in the same way Riding flips the letters, so the camera stays
                // on the side they face.
                var side = Vector3.Cross(dirA, Vector3.up) * (backA ? -1f : 1f);
                title.LookFrom = a; title.LookTo = b;
                // Offsets are tried widest first, and the first pass that PassClear accepts is
                // kept. If none clears, the 11 m fields from the last try stay in place.
                foreach (float off in new float[] { 26f, 20f, 15f, 11f })
                {
                    title.PassFrom = a + side * off + dirA * 14f - Vector3.up * 3f;
                    title.PassTo = b + side * (off * 0.8f) - dirA * 8f + Vector3.up * 1f;
                    if (title.PassClear(2f)) break;
                }
            }
        }

        /// <summary>How a letter riding the lift faces: side-on to its travel.</summary>
        private static Quaternion Riding(Vector3 dir, bool back)
        {
            // The letter faces across its direction of travel. The extra sign flip on the return
            // leg cancels the turn-around that the reversed direction would otherwise give.
            return Facing(Vector3.Cross(dir, Vector3.up) * (back ? -1f : 1f), Vector3.up);
        }

        /// <summary>Tips a letter facing `level` back by `tilt` degrees.</summary>
        private static void Lean(Vector3 level, float tilt, out Vector3 facing, out Vector3 up)
        {
            // Rotates level and world up together about the horizontal axis across them. With tilt
            // 10, facing becomes 0.985·level + 0.174·up and up becomes 0.985·up − 0.174·level, so
            // the face tips skywards and, for a flat unit level, the pair stays at right angles. A
            // negative tilt tips the face toward the ground.
            float w = tilt * Mathf.Deg2Rad;
            up = Vector3.up * Mathf.Cos(w) - level * Mathf.Sin(w);
            facing = level * Mathf.Cos(w) + Vector3.up * Mathf.Sin(w);
        }

        /// <summary>Picks the world's own placement, falling back to a plain
        /// standing line; the seed comes from the course.</summary>
        private static TrackTitle Styled(TrackSpline track, TrackDef def,
                                         WorldMaterials mats, Transform root)
        {
            // Seeding from the course's Seed means the same course always gets the same sequence
            // of rolls, and so the same sizes, sides, faults and skews.
            var rng = new System.Random(def.Seed * 31 + 7);
            var accent = NeonTheme.AccentFor(def.Theme);
            // Each themed search returns null when it finds no spot, and ?? then tries Standing
            // with the same rng, whose state already reflects any rolls the themed search used.
            // Themes with no case, River among them, go straight to Standing. The asteroid search
            // takes no accent because it colours each letter itself.
            switch (def.Theme)
            {
                case TrackTheme.City:      return Rooftop(track, def.Name, accent, mats, root, rng) ?? Standing(track, def.Name, accent, mats, root, rng);
                case TrackTheme.Coast:     return Hillside(track, def.Name, accent, mats, root, rng) ?? Standing(track, def.Name, accent, mats, root, rng);
                case TrackTheme.Miami:     return Fins(track, def.Name, accent, mats, root, rng) ?? Standing(track, def.Name, accent, mats, root, rng);
                case TrackTheme.NewOrleans:return Gallery(track, def.Name, accent, mats, root, rng) ?? Standing(track, def.Name, accent, mats, root, rng);
                case TrackTheme.Vegas:     return Marquee(track, def.Name, accent, mats, root, rng) ?? Standing(track, def.Name, accent, mats, root, rng);
                case TrackTheme.Ridge:     return Cairns(track, def.Name, accent, mats, root, rng) ?? Standing(track, def.Name, accent, mats, root, rng);
                case TrackTheme.Snow:      return Chairlift(track, def.Name, accent, mats, root, rng) ?? Standing(track, def.Name, accent, mats, root, rng);
                case TrackTheme.Lake:      return Afloat(track, def.Name, accent, mats, root, rng) ?? Standing(track, def.Name, accent, mats, root, rng);
                case TrackTheme.Mud:       return Sunk(track, def.Name, accent, mats, root, rng) ?? Standing(track, def.Name, accent, mats, root, rng);
                case TrackTheme.Moon:      return Laid(track, def.Name, accent, mats, root, rng) ?? Standing(track, def.Name, accent, mats, root, rng);
                case TrackTheme.Titan:     return Hovering(track, def.Name, accent, mats, root, rng) ?? Standing(track, def.Name, accent, mats, root, rng);
                case TrackTheme.Mars:      return Inscription(track, def.Name, accent, mats, root, rng) ?? Standing(track, def.Name, accent, mats, root, rng);
                case TrackTheme.Ring:      return Curved(track, def.Name, accent, mats, root, rng) ?? Standing(track, def.Name, accent, mats, root, rng);
                case TrackTheme.Asteroid:  return Scattered(track, def.Name, mats, root, rng) ?? Standing(track, def.Name, accent, mats, root, rng);
                default:                   return Standing(track, def.Name, accent, mats, root, rng);
            }
        }

        /// <summary>City: letters on a rooftop, in an iron frame with lamps
        /// and a catwalk.</summary>
        private static TrackTitle Rooftop(TrackSpline track, string text, Color colour,
                                          WorldMaterials mats, Transform root, System.Random rng)
        {
            // Gets each character's start offset in font units and the word's total run. Every
            // size below multiplies these by unit; for example, a run of 40 units at unit 1.5
            // gives a 60 m word.
            var at = Offsets(text, out float units);
            // The side tried first is a coin toss from the course's rng. At each distance the
            // other side is tried straight after it.
            int first = rng.Next(2) == 0 ? -1 : 1;
            // Sizes go largest first, so the spot found is at the biggest scale that fits anywhere
            // in the sweep. Only after every distance, side and setback has failed at one size
            // does the next smaller size get tried.
            foreach (float unit in new[] { 1.8f, 1.5f, 1.2f })
            {
                float length = units * unit;
                float height = 6f * unit;
                for (float d = 60f; d <= 1000f; d += 30f)
                foreach (int side in new[] { first, -first })
                foreach (float setback in new[] { 6f, 10f, 15f, 22f, 30f })
                {
                    // A turn of 0 keeps the line parallel to the chord from d to d + length. The
                    // last out value, the roadside spot, is not needed here.
                    LineFrom(track, d, side, setback, length, 0f, out var lineStart, out var along, out var level, out _);
                    float roadY = track.FrameAt(d).Position.y;
                    float top = float.MinValue, bottom = float.MaxValue;
                    int roofs = 0, probes = 0;
                    // Samples every 4 m along the word, both on the letters' line and 4 m behind
                    // it, and keeps only hits at least 12 m above the road as roofs. A 40 m word
                    // gives 11 steps at 2 depths, which is 22 probes, and it needs 14 roof hits to
                    // pass the 60% test.
                    for (float s = 0f; s <= length; s += 4f)
                        foreach (float back in new[] { 0f, 4f })
                        {
                            probes++;
                            float y = GroundUnder(lineStart + along * s - level * back, roadY + 200f);
                            if (float.IsNaN(y) || y < roadY + 12f) continue;
                            roofs++;
                            top = Mathf.Max(top, y);
                            bottom = Mathf.Min(bottom, y);
                        }
                    if (roofs < probes * 0.6f) { Miss("no roof"); continue; }
                    // Rejects spots where the roofs differ by more than 40 m in height, since the
                    // frame sits on the highest one. Also rejects spots whose highest roof is more
                    // than 90 m above the road.
                    if (top - bottom > 40f || top > roadY + 90f) { Miss("roofs uneven"); continue; }
                    // The frame's base runs 3 m above the highest roof sampled, and the letters
                    // stand 1 m above that base.
                    float baseY = top + 3f;
                    lineStart.y = baseY + 1f;
                    var rot = Facing(level, Vector3.up);
                    // Tests a box enclosing the whole frame and its letters, set 2 m behind the
                    // line and squared to the word by rot, for any building poking through it.
                    if (Solid(lineStart + along * (length * 0.5f) + Vector3.up * (height * 0.5f + 0.5f) - level * 2f,
                              new Vector3(length * 0.5f + 1f, height * 0.5f + 1f, 3f), rot))
                    {
                        Miss("frame in a building");
                        continue;
                    }
                    // Visibility is judged from 4 m above the course, 90 m before the spot. Each
                    // ray runs toward a letter's middle but stops 3 m short of it. More than a
                    // third of the letters hidden, by integer division, rejects the spot, so a
                    // seven-letter word tolerates two hidden letters.
                    var eye = track.FrameAt(d - 90f).Position + Vector3.up * 4f;
                    int hidden = 0, letters = 0;
                    for (int i = 0; i < text.Length; i++)
                    {
                        if (text[i] == ' ') continue;
                        letters++;
                        var mid = lineStart + along * ((at[i] + 2f) * unit) + Vector3.up * (height * 0.6f);
                        if (Blocked(eye, mid - (mid - eye).normalized * 3f)) hidden++;
                    }
                    if (hidden > letters / 3) { Miss("hidden"); continue; }

                    // Building starts only here, so rejected spots leave nothing behind. Begin's
                    // fault roll and Faulty's pick both draw on the same rng after the search has
                    // finished.
                    var title = Begin(root, rng);
                    // Spaces get no letter but still advance at[], so the words keep their gap.
                    // Letter bodies are 1.2 m deep here instead of the default 3 m.
                    for (int i = 0; i < text.Length; i++)
                        if (text[i] != ' ')
                            title.AddLetter(text[i], lineStart + along * (at[i] * unit), rot, unit, colour, mats, 1.2f);
                    title.Faulty(rng);
                    var frame = new MeshBuilder();
                    var lamps = new MeshBuilder();
                    // The frame's origin sits 1.5 m before the first letter and 2.2 m behind the
                    // line. P maps a run along the word and a rise above baseY to world space,
                    // whatever the origin's own height.
                    var origin = lineStart - along * 1.5f - level * 2.2f;
                    Vector3 P(float run, float rise) => origin + along * run + Vector3.up * (baseY - origin.y + rise);
                    float span = length + 3f;
                    float tall = height + 2.5f;
                    Rod(frame, P(0f, 0f), P(span, 0f), 0.25f);
                    Rod(frame, P(0f, tall), P(span, tall), 0.2f);
                    // Splits the span into bays of at most 6 m. A 45 m span gives 8 bays of 5.625
                    // m each, with 9 uprights and an X brace in every bay.
                    int bays = Mathf.CeilToInt(span / 6f);
                    for (int b = 0; b <= bays; b++)
                    {
                        float s = span * b / bays;
                        Rod(frame, P(s, 0f), P(s, tall), 0.22f);
                        if (b < bays)
                        {
                            float next = span * (b + 1) / bays;
                            Rod(frame, P(s, 0f), P(next, tall), 0.1f);
                            Rod(frame, P(s, tall), P(next, 0f), 0.1f);
                        }
                        var foot = P(s, 0f);
                        // Each upright gets a leg down to the roof under it, but only when that
                        // roof is more than 10 m above the road, so no leg drops toward street
                        // level.
                        float roof = GroundUnder(foot - Vector3.up * 0.5f, baseY);
                        if (!float.IsNaN(roof) && roof > roadY + 10f)
                            Rod(frame, foot, new Vector3(foot.x, roof, foot.z), 0.25f);
                        // Every odd bay carries a lamp on an arm 3.4 m out toward the road. All
                        // lamp heads share the one emissive material made by Glow.
                        if (b % 2 == 1)
                        {
                            var lamp = foot + level * 3.4f + Vector3.up * 0.4f;
                            Rod(frame, foot + level * 2.2f, lamp, 0.06f);
                            lamps.AddBox(lamp + Vector3.up * 0.25f, rot, new Vector3(0.6f, 0.3f, 0.6f), 1f, true, default);
                        }
                    }
                    // Adds a walkway plank 2.2 m in front of the frame base, with a hand rail 1.1
                    // m above it and 3 m out.
                    frame.AddBox(P(span * 0.5f, -0.2f) + level * 2.2f, rot, new Vector3(span, 0.15f, 1.6f), 1f, true, default);
                    Rod(frame, P(0f, 1.1f) + level * 3f, P(span, 1.1f) + level * 3f, 0.05f);
                    frame.Emit(title.transform, "TitleFrame", mats.Metal, true);
                    lamps.Emit(title.transform, "TitleLamps", Glow(mats, Color.white * 30f, "TitleLamp"), false);
                    var firstMid = lineStart + Vector3.up * (height * 0.5f);
                    // rise0 is measured from the letters' mid-height, so roadY + 8 − firstMid.y
                    // starts the pass 8 m above road level whatever the roof height. The pass then
                    // ends a fifth of the letter height above the letters' middle.
                    title.PassBeside(firstMid, along, level, length, new[] { 60f, 45f, 34f, 25f },
                                     roadY + 8f - firstMid.y, height * 0.2f, 3f);
                    return title;
                }
            }
            // This line is only reached once every size, distance, side and setback has failed.
            // The log lists each rejection reason with its count and then clears the tally.
            LogMisses("rooftop title");
            return null;
        }

        /// <summary>Coast: letters leaning back on a hillside, propped on
        /// timber posts and braces.</summary>
        private static TrackTitle Hillside(TrackSpline track, string text, Color colour,
                                           WorldMaterials mats, Transform root, System.Random rng)
        {
            var at = Offsets(text, out float units);
            // Sizes are larger than the rooftop's and setbacks reach 200 m. The line is also
            // turned 6 degrees per side away from parallel.
            foreach (float unit in new[] { 2.6f, 2.2f, 1.8f })
            {
                float length = units * unit;
                float height = 6f * unit;
                float width = 4f * unit;
                for (float d = 60f; d <= 1500f; d += 30f)
                foreach (int side in new[] { 1, -1 })
                foreach (float setback in new[] { 25f, 40f, 60f, 85f, 115f, 150f, 200f })
                {
                    LineFrom(track, d, side, setback, length, 6f, out var lineStart, out var along, out var level, out _);
                    float roadY = track.FrameAt(d).Position.y;
                    var eye = track.FrameAt(d - 80f).Position + Vector3.up * 4f;
                    // The letters lean back 10 degrees, so their faces tip up off the horizontal.
                    Lean(level, 10f, out var facing, out var up);
                    var rot = Facing(facing, up);
                    var feet = new Vector3[text.Length];
                    bool ok = true;
                    int hidden = 0, letters = 0;
                    for (int i = 0; i < text.Length && ok; i++)
                    {
                        if (text[i] == ' ') continue;
                        letters++;
                        var foot = lineStart + along * (at[i] * unit);
                        float ground = float.MinValue;
                        // Takes the highest of three ground samples across the letter's width, 0.5
                        // m in front of its face. A miss at any sample turns ground into NaN and
                        // marks the spot as having no hill.
                        foreach (float s in new[] { 0.1f, 0.5f, 0.9f })
                        {
                            float y = GroundUnder(foot + along * (width * s) + facing * 0.5f, roadY + 250f);
                            ground = float.IsNaN(y) ? float.NaN : Mathf.Max(ground, y);
                            if (float.IsNaN(ground)) break;
                        }
                        // The hill ground must be at least 5 m above the road. The letter's foot
                        // is then set 3 m above the highest sample.
                        if (float.IsNaN(ground) || ground < roadY + 5f) { ok = Miss("no hill"); break; }
                        foot.y = ground + 3f;
                        feet[i] = foot;
                        // Both ends of the letter must lie more than 12 m beyond the nearest road
                        // edge, as OffCourse measures it across the road's own up.
                        if (OffCourse(track, foot) < 12f || OffCourse(track, foot + along * width) < 12f)
                        {
                            ok = Miss("on the road");
                            break;
                        }
                        // The overlap box covers the letter from a quarter of its height to near
                        // its top, and 0.2 to 1.4 m in front of the face. Hill ground under and
                        // behind the foot therefore does not count against the spot.
                        if (Solid(foot + along * (width * 0.5f) + up * (height * 0.6f) + facing * 0.8f,
                                  new Vector3(width * 0.5f, height * 0.35f, 0.6f), rot))
                        {
                            ok = Miss("in the hill");
                            break;
                        }
                        var mid = foot + along * (width * 0.5f) + up * (height * 0.2f) + facing * 1f;
                        if (Blocked(eye, mid - (mid - eye).normalized * 3f)) hidden++;
                    }
                    // A quarter of the letters hidden, by integer division, is tolerated. With
                    // seven letters, one hidden letter passes and two fail.
                    if (!ok || hidden > letters / 4)
                    {
                        if (ok) Miss("hidden");
                        continue;
                    }

                    var title = Begin(root, rng);
                    var timber = WorldMaterials.Plain(mats.Metal, new Color(0.09f, 0.07f, 0.05f), 0.2f, "TitleTimber", 0f, 0f);
                    var props = new MeshBuilder();
                    for (int i = 0; i < text.Length; i++)
                    {
                        if (text[i] == ' ') continue;
                        // Each letter gets up to 3.5 degrees of yaw and 1.5 degrees of roll about
                        // its face, drawn from the rng in letter order.
                        var turned = Quaternion.AngleAxis((float)(rng.NextDouble() - 0.5) * 7f, Vector3.up)
                                   * Quaternion.AngleAxis((float)(rng.NextDouble() - 0.5) * 3f, facing) * rot;
                        title.AddLetter(text[i], feet[i], turned, unit, colour, mats, 0.8f);
                        var right = turned * Vector3.right;
                        var letterUp = turned * Vector3.up;
                        // turned * forward points behind the lit face, because Facing looks along
                        // the reverse of the direction it is given. The posts and braces built
                        // below therefore stand behind each letter.
                        var fwd = turned * Vector3.forward;
                        // Three posts per letter stand 0.4 m behind it and run from just above the
                        // foot to 0.5 m below the ground found under them. A post with no ground
                        // under it is left out.
                        foreach (float s in new[] { 0.15f, 0.5f, 0.85f })
                        {
                            var post = feet[i] + right * (width * s) + fwd * 0.4f;
                            float y = GroundUnder(post, post.y);
                            if (!float.IsNaN(y))
                                Rod(props, post + letterUp * 0.5f, new Vector3(post.x, y - 0.5f, post.z), 0.18f, 6);
                        }
                        // Two raking braces run from 70% of the letter's height down and back to a
                        // heel 0.55 of the height behind. Each heel is sunk into the ground when
                        // some lies below it. Each brace has a strut from the letter's foot to 60%
                        // of the way along it, and one cross-bar joins them at 40% height.
                        foreach (float s in new[] { 0.2f, 0.8f })
                        {
                            var brace = feet[i] + right * (width * s) + letterUp * (height * 0.7f) + fwd * 0.8f;
                            var heel = feet[i] + right * (width * s) + fwd * (height * 0.55f);
                            float y = GroundUnder(heel, brace.y);
                            if (!float.IsNaN(y)) heel.y = y - 0.5f;
                            Rod(props, brace, heel, 0.2f, 6);
                            Rod(props, feet[i] + right * (width * s) + fwd * 0.8f, Vector3.Lerp(brace, heel, 0.6f), 0.15f, 6);
                        }
                        Rod(props, feet[i] + right * (width * 0.2f) + letterUp * (height * 0.4f) + fwd * 0.8f,
                                   feet[i] + right * (width * 0.8f) + letterUp * (height * 0.4f) + fwd * 0.8f, 0.15f, 6);
                    }
                    props.Emit(title.transform, "TitleProps", timber, true);
                    title.Faulty(rng);
                    var firstMid = feet[0] + up * (height * 0.5f);
                    var lastMid = firstMid + along * length;
                    title.Centre = Vector3.Lerp(firstMid, lastMid, 0.5f);
                    title.LookFrom = firstMid + along * (length * 0.3f);
                    title.LookTo = lastMid;
                    // PassBeside recomputes Centre, LookFrom and LookTo from the same firstMid. It
                    // tries the camera 90 m out first and steps inward until PassClear allows a
                    // pass. The pass rises from half the letter height to 0.8 of it above the
                    // letters' middle.
                    title.PassBeside(firstMid, along, level, length, new[] { 90f, 75f, 60f, 48f },
                                     height * 0.5f, height * 0.8f, 2f);
                    return title;
                }
            }
            LogMisses("hillside title");
            return null;
        }

        /// <summary>Miami: two stucco fins either side of the road, a word
        /// stacked down each, trimmed in neon.</summary>
        private static TrackTitle Fins(TrackSpline track, string text, Color colour,
                                       WorldMaterials mats, Transform root, System.Random rng)
        {
            // Exactly two words are needed, one per fin. Any other count, including a single word
            // or a doubled space, gives up at once and leaves the fallback to Styled.
            var words = text.Split(' ');
            if (words.Length != 2) return null;
            int longest = Mathf.Max(words[0].Length, words[1].Length);
            foreach (float unit in new[] { 1.5f, 1.25f, 1.05f })
            {
                // At unit 1.5 a letter is 9 m tall and 6 m wide, the pitch between letters is 12
                // m, and a fin is 10.5 m wide. A five-letter longest word then gives a fin 63 m
                // tall.
                float glyphH = 6f * unit;
                float glyphW = 4f * unit;
                float pitch = glyphH + 2f * unit;
                float finW = glyphW + 3f * unit;
                float finD = 2.4f;
                float finH = longest * pitch + 2f * unit;
                // Both fins go up at the same distance, one on each side of the road, so the
                // course runs between them. That is why no side loop is needed.
                for (float d = 100f; d <= 900f; d += 25f)
                foreach (float setback in new[] { 3f, 6f, 10f, 15f })
                {
                    var f = track.FrameAt(d);
                    // The fins face against the course direction, toward the stretch of course
                    // before d.
                    var facing = -Flat(f.Forward);
                    var right = Flat(f.Right);
                    var rot = Facing(facing, Vector3.up);
                    bool ok = true;
                    var feet = new Vector3[2];
                    for (int k = 0; k < 2 && ok; k++)
                    {
                        float sign = k == 0 ? -1f : 1f;
                        // Each fin's middle stands half its width beyond the setback from the road
                        // edge. The ground found under 6 m above the road must lie within 4 m of
                        // the road's height.
                        var foot = f.Position + right * sign * (f.HalfWidth + setback + finW * 0.5f);
                        float y = GroundUnder(foot, f.Position.y + 6f);
                        if (float.IsNaN(y) || Mathf.Abs(y - f.Position.y) > 4f) { ok = false; break; }
                        foot.y = y;
                        feet[k] = foot;
                        // The overlap box fills the whole fin, with 0.5 m spare at the sides and
                        // 0.6 m in depth. A fin that would cut into scenery fails the spot without
                        // a logged reason.
                        if (Solid(foot + Vector3.up * (finH * 0.5f + 0.5f),
                                  new Vector3(finW * 0.5f + 0.5f, finH * 0.5f, finD * 0.5f + 0.6f), rot))
                            ok = false;
                    }
                    if (!ok) continue;
                    // Both fin tops, measured at 70% of their height, must be in clear sight from
                    // 4 m above the course 120 m back. No hidden part is tolerated here.
                    var eye = track.FrameAt(d - 120f).Position + Vector3.up * 4f;
                    if (Blocked(eye, feet[0] + Vector3.up * (finH * 0.7f)) ||
                        Blocked(eye, feet[1] + Vector3.up * (finH * 0.7f)))
                        continue;

                    var title = Begin(root, rng);
                    var stucco = WorldMaterials.Plain(mats.Metal, new Color(0.75f, 0.72f, 0.7f), 0.5f, "TitleStucco", 0f, 0f);
                    var trim = Glow(mats, colour * 25f, "TitleTrim");
                    var fins = new MeshBuilder();
                    var neon = new MeshBuilder();
                    for (int k = 0; k < 2; k++)
                    {
                        var foot = feet[k];
                        var back = -facing;
                        fins.AddBox(foot + Vector3.up * (finH * 0.5f) + back * (finD * 0.5f + 0.2f), rot,
                                    new Vector3(finW, finH, finD), 4f, true, default);
                        // Three stepped tiers crown each fin. Each tier is narrower by 22% of the
                        // fin width and shallower by 15% of its depth per step, and each has a
                        // neon strip along its top. Afterwards, top holds the crown's height,
                        // where the spire starts.
                        float top = finH;
                        for (int step = 1; step <= 3; step++)
                        {
                            float w = finW * (1f - step * 0.22f);
                            float h = 2.2f * unit;
                            fins.AddBox(foot + Vector3.up * (top + h * 0.5f) + back * (finD * 0.5f + 0.2f), rot,
                                        new Vector3(w, h, finD * (1f - step * 0.15f)), 4f, true, default);
                            neon.AddBox(foot + Vector3.up * (top + h) + back * 0.1f, rot,
                                        new Vector3(w + 0.2f, 0.25f, 0.3f), 1f, true, default);
                            top += h;
                        }
                        // A spire 9 units tall rises from the top tier, with a glowing cube on its
                        // tip.
                        Rod(fins, foot + Vector3.up * top + back * 1f, foot + Vector3.up * (top + 9f * unit) + back * 1f,
                            0.25f * unit + 0.1f);
                        neon.AddBox(foot + Vector3.up * (top + 9f * unit) + back * 1f, rot,
                                    new Vector3(0.6f, 0.6f, 0.6f), 1f, true, default);
                        // Three vertical neon strips, 0.5 m apart, run down each side edge of the
                        // fin face, and one neon bar crosses its top.
                        foreach (float edge in new[] { -1f, 1f })
                            for (int s = 0; s < 3; s++)
                                neon.AddBox(foot + right * edge * (finW * 0.5f - 0.2f - s * 0.5f) + Vector3.up * (finH * 0.5f) - facing * 0.05f,
                                            rot, new Vector3(0.18f, finH, 0.2f), 1f, true, default);
                        neon.AddBox(foot + Vector3.up * finH - facing * 0.05f, rot, new Vector3(finW, 0.3f, 0.3f), 1f, true, default);
                        string word = words[k];
                        for (int i = 0; i < word.Length; i++)
                        {
                            // Letters stack down the fin, centred across it. The first letter's
                            // foot sits at finH + unit − pitch, so at unit 1.5 on a 63 m fin it is
                            // 52.5 m up, and its 9 m letter tops out 1.5 m under the fin's top.
                            // Each later letter is one pitch lower.
                            var letterFoot = foot - right * (glyphW * 0.5f)
                                           + Vector3.up * (finH - unit - (i + 1) * pitch + 2f * unit) - facing * 0.05f;
                            title.AddLetter(word[i], letterFoot, rot, unit, colour, mats, 0.8f);
                        }
                    }
                    fins.Emit(title.transform, "TitleFins", stucco, true);
                    neon.Emit(title.transform, "TitleTrim", trim, false);
                    title.Faulty(rng);
                    var centre = (feet[0] + feet[1]) * 0.5f;
                    title.Centre = centre + Vector3.up * (finH * 0.5f);
                    // The look runs from near the top row down to near the bottom row of the
                    // longer word. Meanwhile the camera drops from 6 m above the fins to 5 m above
                    // the ground and closes in to three quarters of its distance.
                    title.LookFrom = centre + Vector3.up * (finH - pitch * 0.5f);
                    title.LookTo = centre + Vector3.up * (finH - longest * pitch + pitch * 0.5f);
                    foreach (float back in new[] { 70f, 55f, 42f, 32f })
                    {
                        title.PassFrom = centre + facing * back + Vector3.up * (finH + 6f);
                        title.PassTo = centre + facing * (back * 0.75f) + Vector3.up * 5f;
                        if (title.PassClear(4f)) break;
                    }
                    title.PassFov = 60f;
                    return title;
                }
            }
            return null;
        }

        /// <summary>New Orleans: letters hung on chains from an iron gallery
        /// rail before the house fronts, swinging in the breeze.</summary>
        private static TrackTitle Gallery(TrackSpline track, string text, Color colour,
                                          WorldMaterials mats, Transform root, System.Random rng)
        {
            var at = Offsets(text, out float units);
            int first = rng.Next(2) == 0 ? -1 : 1;
            foreach (float unit in new[] { 0.95f, 0.8f, 0.68f })
            {
                float length = units * unit;
                float height = 6f * unit;
                float width = 4f * unit;
                for (float d = 50f; d <= 1200f; d += 25f)
                foreach (int side in new[] { first, -first })
                {
                    var f = track.FrameAt(d);
                    var dir = Flat(track.FrameAt(d + length).Position - f.Position);
                    var outward = Flat(f.Right) * side;
                    var facing = -outward;
                    float nearest = float.MaxValue;
                    int found = 0, probes = 0;
                    for (float s = 0f; s <= length; s += 5f)
                    {
                        probes++;
                        // Probes every 5 m along the word, casting 60 m outward from 6 m above the
                        // road. The nearest scenery hit within 45 m counts as a house front. At
                        // least 70% of the probes must find one, and the nearest front overall
                        // must be more than 4 m outside the road edge.
                        int count = Physics.RaycastNonAlloc(f.Position + dir * s + Vector3.up * 6f, outward, hits, 60f,
                                                            Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
                        float dist = float.MaxValue;
                        for (int h = 0; h < count; h++)
                            if (Counts(hits[h].collider)) dist = Mathf.Min(dist, hits[h].distance);
                        if (dist > 45f) continue;
                        found++;
                        nearest = Mathf.Min(nearest, dist);
                    }
                    if (found < probes * 0.7f) { Miss("no fronts"); continue; }
                    if (nearest < f.HalfWidth + 4f) { Miss("fronts too close"); continue; }
                    // The rail runs 3 m short of the nearest front and 11 m above the road at d,
                    // in a straight line along the chord from d to d + length.
                    float reach = nearest - 3f;
                    var rail = f.Position + outward * reach;
                    rail.y = f.Position.y + 11f;
                    // As in LineFrom, the word starts at d on the left side and at d + length on
                    // the right side, so it reads left to right to someone on the road looking out
                    // at it.
                    var along = -dir * side;
                    var railStart = side < 0 ? rail : rail + dir * length;
                    var rot = Facing(facing, Vector3.up);
                    bool ok = true;
                    // Each hanging letter's box, a little larger than the letter and 1.2 m under
                    // the rail, must be free of scenery.
                    for (int i = 0; i < text.Length && ok; i++)
                        if (text[i] != ' ' &&
                            Solid(railStart + along * ((at[i] + 2f) * unit) - Vector3.up * (1.2f + height * 0.5f),
                                  new Vector3(width * 0.5f + 0.6f, height * 0.5f + 0.4f, 0.8f), rot))
                            ok = Miss("in a sign");
                    if (!ok) continue;

                    var title = Begin(root, rng);
                    var iron = WorldMaterials.Plain(mats.Metal, new Color(0.02f, 0.025f, 0.02f), 0.4f, "TitleIron", 0f, 0f);
                    // Pivot (2, 6) is the top middle of a letter 4 units wide and 6 units tall.
                    // The foot is put half a width back along the rail and a full height under the
                    // hook, so the pivot lands on the hook and the letter's object turns about it.
                    var pivot = new Vector2(2f, 6f);
                    for (int i = 0; i < text.Length; i++)
                    {
                        if (text[i] == ' ') continue;
                        var hook = railStart + along * ((at[i] + 2f) * unit) - Vector3.up * 1.2f;
                        var g = title.AddLetter(text[i], hook - along * (width * 0.5f) - Vector3.up * height,
                                                rot, unit, colour, mats, 0.5f, pivot);
                        var chains = new MeshBuilder();
                        // Two chains per letter climb from 0.4 of the width out at the letter's
                        // top to 0.3 of the width at 1.2 m higher, which is the rail. Each chain
                        // has four links turned 90 degrees in turn, sits 0.25 m behind the face
                        // and is attached under the letter, so it swings with it.
                        foreach (float edge in new[] { -1f, 1f })
                        {
                            var low = new Vector3(edge * width * 0.4f, 0f, 0.25f);
                            var high = new Vector3(edge * width * 0.3f, 1.2f, 0.25f);
                            for (int link = 0; link < 4; link++)
                            {
                                var a = Vector3.Lerp(low, high, link / 4f);
                                var b = Vector3.Lerp(low, high, (link + 1) / 4f);
                                chains.AddBox((a + b) * 0.5f, Quaternion.LookRotation(b - a) * Quaternion.Euler(0f, 0f, link * 90f),
                                              new Vector3(0.12f, 0.04f, (b - a).magnitude), 1f, true, default);
                            }
                        }
                        title.Attach(g, chains, iron, "Chains", true);
                    }
                    var work = new MeshBuilder();
                    var railEnd = railStart + along * length;
                    Rod(work, railStart - along * 2f, railEnd + along * 2f, 0.12f, 6);
                    Rod(work, railStart - along * 2f + Vector3.up * 0.6f, railEnd + along * 2f + Vector3.up * 0.6f, 0.06f, 6);
                    // The rail overhangs the word by 2 m at each end and has brackets every 6 m or
                    // less. Each bracket reaches 3 m back toward the fronts, with a stay rising
                    // from 2.4 m below its wall end and an eight-rod ring of scrollwork.
                    int posts = Mathf.CeilToInt((length + 4f) / 6f);
                    for (int p = 0; p <= posts; p++)
                    {
                        var tip = railStart - along * 2f + along * ((length + 4f) * p / posts);
                        var wall = tip - facing * 3f;
                        Rod(work, tip, wall, 0.1f, 6);
                        Rod(work, tip + Vector3.up * 0.6f, tip, 0.05f, 6);
                        Rod(work, wall - Vector3.up * 2.4f, Vector3.Lerp(tip, wall, 0.3f), 0.08f, 6);
                        var scroll = Vector3.Lerp(tip, wall, 0.6f) - Vector3.up * 0.6f;
                        for (int k = 0; k < 8; k++)
                        {
                            var a = scroll + Quaternion.AngleAxis(k * 45f, along) * Vector3.up * 0.45f;
                            var b = scroll + Quaternion.AngleAxis((k + 1) * 45f, along) * Vector3.up * 0.45f;
                            Rod(work, a, b, 0.04f, 4);
                        }
                    }
                    work.Emit(title.transform, "TitleIronwork", iron, true);
                    title.Faulty(rng);
                    title.animate = t =>
                    {
                        // A slow gust level, roughly between 0.6 and 1, scales the swing. Each
                        // letter lags the one before it by 0.45 rad, so a wave about 7 degrees
                        // high at full gust runs down the row, with a smaller twist offset by each
                        // letter's phase.
                        float gust = 0.6f + 0.4f * Mathf.PerlinNoise(t * 0.15f, 3f);
                        for (int i = 0; i < title.glyphs.Count; i++)
                        {
                            var g = title.glyphs[i];
                            float swing = Mathf.Sin(t * 1.4f - i * 0.45f) * 7f * gust;
                            float twist = Mathf.Sin(t * 0.9f - i * 0.3f + g.Phase) * 3f * gust;
                            // Rotations are applied on top of Rest, the pose the letter was built
                            // in. Positions are never touched, so each letter turns about its
                            // hook.
                            g.T.rotation = g.Rest * Quaternion.Euler(swing, twist, 0f);
                        }
                    };
                    var firstMid = railStart - Vector3.up * (1.2f + height * 0.5f);
                    var lastMid = firstMid + along * length;
                    title.Centre = Vector3.Lerp(firstMid, lastMid, 0.5f);
                    title.LookFrom = firstMid + along * (length * 0.3f);
                    title.LookTo = lastMid;
                    // The first pass tried runs most of the way back from the rail toward the
                    // road, 5 m up at its start and 7 m up at its end. Only if PassClear rejects
                    // it does PassBeside search setbacks of 1.6, 1.2 and 1 times the rail's reach.
                    var from = railStart - along * 18f + facing * (reach * 0.9f);
                    from.y = f.Position.y + 5f;
                    var to = railStart + along * (length + 6f) + facing * (reach * 0.6f);
                    to.y = f.Position.y + 7f;
                    title.PassFrom = from;
                    title.PassTo = to;
                    if (!title.PassClear(2f))
                        title.PassBeside(firstMid, along, facing, length, new[] { reach * 1.6f, reach * 1.2f, reach }, -3f, -1f, 2f);
                    return title;
                }
            }
            LogMisses("gallery title");
            return null;
        }

        /// <summary>Vegas: letters standing in an arc round a hub, outlined in
        /// chasing bulbs.</summary>
        private static TrackTitle Marquee(TrackSpline track, string text, Color colour,
                                          WorldMaterials mats, Transform root, System.Random rng)
        {
            var at = Offsets(text, out float units);
            foreach (float unit in new[] { 2.4f, 2f, 1.6f })
            {
                float length = units * unit;
                float height = 6f * unit;
                float width = 4f * unit;
                // The word is bent into a circular arc whose length equals the straight word's
                // run. The arc's angle in radians is therefore length divided by radius, the fixed
                // 1.7278761 at every size; only the radius grows with the unit.
                float radius = length / 1.7278761f;
                for (float d = 120f; d <= 1500f; d += 30f)
                foreach (int side in new[] { -1, 1 })
                foreach (float setback in new[] { 12f, 20f, 30f, 45f })
                {
                    var f = track.FrameAt(d);
                    var outward = Flat(f.Right) * side;
                    // near is the middle of the arc, setback plus 1 m beyond the road edge. The
                    // hub lies one radius back toward the road from there, so the word bows
                    // outward around the hub, away from the course.
                    var near = f.Position + outward * (f.HalfWidth + setback + 1f);
                    var hub = near - outward * radius;
                    bool ok = true;
                    var feet = new Vector3[text.Length];
                    var rots = new Quaternion[text.Length];
                    for (int i = 0; i < text.Length && ok; i++)
                    {
                        if (text[i] == ' ') continue;
                        // Letter i spans from the angle of its start offset, measured from the
                        // word's middle, to one letter width further on. With a 40 m word the
                        // radius is about 23.15 m, so a letter 8 m wide covers about 0.35 rad.
                        float a0 = (at[i] * unit - length * 0.5f) / radius;
                        float a1 = a0 + width / radius;
                        var dir0 = Quaternion.AngleAxis(a0 * Mathf.Rad2Deg, Vector3.up) * outward;
                        var dir1 = Quaternion.AngleAxis(a1 * Mathf.Rad2Deg, Vector3.up) * outward;
                        var foot = hub + dir0 * radius;
                        // Each letter stands on the chord between its two arc points and faces at
                        // right angles to that chord, so each flat letter becomes one facet of the
                        // curve.
                        var chord = Flat(hub + dir1 * radius - foot);
                        var rot = Facing(Vector3.Cross(Vector3.up, chord), Vector3.up);
                        // The ground under the letter's middle must lie within 4 m of the road's
                        // height. Both ends of the chord must then be more than 8 m off the road,
                        // which rejects spots whose arc swings back onto the course.
                        float ground = GroundUnder(foot + chord * (width * 0.5f), f.Position.y + 30f);
                        if (float.IsNaN(ground) || Mathf.Abs(ground - f.Position.y) > 4f) { ok = Miss("no ground"); break; }
                        foot.y = ground;
                        feet[i] = foot;
                        rots[i] = rot;
                        foreach (var p in new[] { foot, foot + chord * width })
                            if (OffCourse(track, p) < 8f) ok = false;
                        if (ok && Solid(foot + chord * (width * 0.5f) + Vector3.up * (height * 0.5f + 1f),
                                        new Vector3(width * 0.5f + 0.5f, height * 0.5f, 1.2f), rot))
                            ok = false;
                    }
                    if (!ok) continue;
                    // Visibility is judged from the hub, 6 m up, rather than from the course.
                    // Every letter's middle must be in sight from there, and the showcase camera
                    // flies close to the same point.
                    var eye = hub + Vector3.up * 6f;
                    for (int i = 0; i < text.Length && ok; i++)
                    {
                        if (text[i] == ' ') continue;
                        var mid = feet[i] + rots[i] * new Vector3(width * 0.5f, height * 0.5f, -0.5f);
                        if (Blocked(eye, mid - (mid - eye).normalized * 2f)) ok = Miss("hidden");
                    }
                    if (!ok) continue;

                    var title = Begin(root, rng);
                    // Bulbs are dealt round-robin into three builders, each with its own material,
                    // so neighbouring bulbs on a stroke belong to different sets and can be lit in
                    // turn.
                    var bulbs = new[] { new MeshBuilder(), new MeshBuilder(), new MeshBuilder() };
                    var lamps = new Material[3];
                    for (int k = 0; k < 3; k++) lamps[k] = Glow(mats, colour * 40f, "TitleBulb");
                    for (int i = 0; i < text.Length; i++)
                    {
                        if (text[i] == ' ') continue;
                        title.AddLetter(text[i], feet[i], rots[i], unit, colour, mats, 1f);
                        int bulb = 0;
                        foreach (var stroke in NeonFont.Glyph(text[i]))
                            for (int s = 0; s + 1 < stroke.Length; s++)
                            {
                                var p0 = stroke[s] * unit;
                                var p1 = stroke[s + 1] * unit;
                                // Bulbs are spaced about 1.1 m apart along each stroke segment,
                                // with at least one per segment, so a 5.5 m segment gets 5. The
                                // bulb counter keeps running across a letter's strokes and
                                // restarts with each letter.
                                int count = Mathf.Max(1, Mathf.RoundToInt((p1 - p0).magnitude / 1.1f));
                                for (int b = 0; b < count; b++)
                                {
                                    var q = Vector2.Lerp(p0, p1, (float)b / count);
                                    var pos = feet[i] + rots[i] * new Vector3(q.x, q.y, -0.15f);
                                    var axis = rots[i] * Vector3.back;
                                    Cylinder(bulbs[bulb++ % 3], pos - axis * 0.1f, pos + axis * 0.25f, 0.28f, axis, 6);
                                }
                            }
                    }
                    for (int k = 0; k < 3; k++) bulbs[k].Emit(title.transform, "TitleBulbs", lamps[k], false);
                    title.Faulty(rng);
                    // Faces glow at 2.5 instead of the default 8 at full level, which leaves the
                    // bulbs brighter than the letters.
                    title.glow = 2.5f;
                    title.animate = t =>
                    {
                        // There are seven beats a second. On each beat one set shines at 60 times
                        // the colour and the other two at 6, and the bright set steps from set 0
                        // to set 1 to set 2, so light appears to chase along the strokes.
                        int beat = Mathf.FloorToInt(t * 7f);
                        for (int k = 0; k < 3; k++)
                            lamps[k].SetColor("_EmissiveColor", colour * ((beat - k) % 3 == 0 ? 60f : 6f));
                    };
                    title.Centre = near + Vector3.up * (height * 0.5f);
                    float startAngle = -length * 0.5f / radius;
                    float endAngle = length * 0.5f / radius;
                    title.LookFrom = hub + Quaternion.AngleAxis(startAngle * Mathf.Rad2Deg * 0.85f, Vector3.up) * outward * radius
                                   + Vector3.up * (height * 0.5f);
                    title.LookTo = hub + Quaternion.AngleAxis(endAngle * Mathf.Rad2Deg * 0.85f, Vector3.up) * outward * radius
                                 + Vector3.up * (height * 0.5f);
                    // The camera pass runs through the hub, from a quarter radius on the road side
                    // to a fifth of a radius toward the word, with a wide 70 degree view. If
                    // scenery blocks that pass, the camera instead rises in place over the hub.
                    title.PassFrom = hub - outward * radius * 0.25f + Vector3.up * (height * 0.4f);
                    title.PassTo = hub + outward * radius * 0.2f + Vector3.up * (height * 0.55f);
                    title.PassFov = 70f;
                    if (!title.PassClear(2f))
                    {
                        title.PassFrom = hub + Vector3.up * (height * 0.4f);
                        title.PassTo = hub + Vector3.up * (height * 0.6f);
                    }
                    return title;
                }
            }
            LogMisses("marquee title");
            return null;
        }

        /// <summary>Ridge: spaced-out letters each standing on its own cairn
        /// of stacked stones.</summary>
        private static TrackTitle Cairns(TrackSpline track, string text, Color colour,
                                         WorldMaterials mats, Transform root, System.Random rng)
        {
            var at = Offsets(text, out float units);
            int spaces = 0;
            for (int i = 0; i < text.Length; i++)
            {
                // Widens each gap between letters by 3 units: at[i] grows by 3 times the number of
                // letters before i. For "AB C", B moves 3 units and both the space and C move 6
                // units.
                at[i] += (i - spaces) * 3f;
                if (text[i] == ' ') spaces++;
            }
            // The total run grows by the same 3 units for each pair of neighbouring letters, so
            // three letters add 6 units.
            units += (text.Length - spaces - 1) * 3f;
            int first = rng.Next(2) == 0 ? -1 : 1;
            foreach (float unit in new[] { 2.6f, 2.2f, 1.8f })
            {
                float length = units * unit;
                float height = 6f * unit;
                float width = 4f * unit;
                // Each letter stands on a plinth 1.6 units above the ground, and the line is
                // turned 8 degrees per side.
                float plinth = 1.6f * unit;
                for (float d = 60f; d <= 800f; d += 30f)
                foreach (int side in new[] { first, -first })
                foreach (float setback in new[] { 12f, 18f, 24f, 30f })
                {
                    LineFrom(track, d, side, setback, length, 8f, out var lineStart, out var along, out var level, out _);
                    var rot = Facing(level, Vector3.up);
                    var eye = track.FrameAt(d - 70f).Position + Vector3.up * 4f;
                    var feet = new Vector3[text.Length];
                    bool ok = true;
                    int hidden = 0, letters = 0;
                    for (int i = 0; i < text.Length && ok; i++)
                    {
                        if (text[i] == ' ') continue;
                        letters++;
                        var foot = lineStart + along * (at[i] * unit);
                        float ground = GroundUnder(foot + along * (width * 0.5f), lineStart.y + 30f);
                        if (float.IsNaN(ground) || ground < lineStart.y - 50f) { ok = Miss("no ground"); break; }
                        // The foot sits one plinth above the ground, but never lower than 3 m
                        // below the line's own height, so letters over a hollow are held up.
                        // Ground more than 50 m under the line rejects the spot.
                        foot.y = Mathf.Max(ground + plinth, lineStart.y - 3f);
                        feet[i] = foot;
                        if (OffCourse(track, foot) < 6f || OffCourse(track, foot + along * width) < 6f)
                        {
                            ok = Miss("on the course");
                            break;
                        }
                        // The overlap box runs from 2.5 m above the foot to 0.5 m above the
                        // letter's top, with a half depth of 1 m about the letter's plane.
                        if (Solid(foot + along * (width * 0.5f) + Vector3.up * (height * 0.5f + 1.5f),
                                  new Vector3(width * 0.5f, height * 0.5f - 1f, 1f), rot))
                        {
                            ok = Miss("in rock");
                            break;
                        }
                        var mid = foot + along * (width * 0.5f) + Vector3.up * (height * 0.6f);
                        if (Blocked(eye, mid - (mid - eye).normalized * 3f)) hidden++;
                    }
                    if (!ok || hidden > letters / 4)
                    {
                        if (ok) Miss("hidden");
                        continue;
                    }

                    var title = Begin(root, rng);
                    var stone = WorldMaterials.Plain(mats.Metal, new Color(0.11f, 0.11f, 0.12f), 0.15f, "TitleCairn", 0f, 0f);
                    var cairns = new MeshBuilder();
                    for (int i = 0; i < text.Length; i++)
                    {
                        if (text[i] == ' ') continue;
                        // Each letter is turned up to 8 degrees either way about a vertical line
                        // through its middle. The foot is rotated about that centre, so the letter
                        // stays over its cairn.
                        var turn = Quaternion.AngleAxis((float)(rng.NextDouble() - 0.5) * 16f, Vector3.up);
                        var centre = feet[i] + along * (width * 0.5f);
                        title.AddLetter(text[i], centre + turn * (feet[i] - centre), turn * rot, unit, colour, mats, 0.9f);
                        // Stones stack from 0.6 m below the plinth's base up to the foot. Each
                        // stone is at most 45% of its size tall, the next starts at 90% of its
                        // height so they overlap, and sizes shrink by 18% down to a floor of 0.4
                        // of the letter width. At unit 2.2 the width is 8.8, so the first stone's
                        // size is 5.456 and its height is at most 2.455.
                        float y = feet[i].y - plinth - 0.6f;
                        float size = width * 0.62f;
                        while (y < feet[i].y - 0.1f)
                        {
                            float h = Mathf.Min(size * 0.45f, feet[i].y - y);
                            var pos = centre + Vector3.up * (y + h * 0.5f - centre.y)
                                    + new Vector3((float)rng.NextDouble() - 0.5f, 0f, (float)rng.NextDouble() - 0.5f) * 0.6f;
                            var tilt = Quaternion.Euler((float)(rng.NextDouble() - 0.5) * 8f, (float)rng.NextDouble() * 360f,
                                                        (float)(rng.NextDouble() - 0.5) * 8f);
                            cairns.AddBox(pos, tilt, new Vector3(size * 2f, h, size * 1.6f), 3f, true, default);
                            y += h * 0.9f;
                            size = Mathf.Max(size * 0.82f, width * 0.4f);
                        }
                    }
                    cairns.Emit(title.transform, "TitleCairns", stone, true);
                    title.Faulty(rng);
                    var firstMid = feet[0] + Vector3.up * (height * 0.5f);
                    // The camera keeps low, starting a quarter of the letter height below the
                    // letters' middle.
                    title.PassBeside(firstMid, along, level, length, new[] { 45f, 34f, 25f, 18f },
                                     -height * 0.25f, height * 0.1f, 3f);
                    return title;
                }
            }
            LogMisses("cairn title");
            return null;
        }

        /// <summary>Snow: the letters hang from the chairlift's wire and ride
        /// round with it, one group's length between them and the next.</summary>
        private static TrackTitle Chairlift(TrackSpline track, string text, Color colour,
                                            WorldMaterials mats, Transform root, System.Random rng)
        {
            // Needs a ChairLift somewhere under root with a path of at least four points.
            // Otherwise it returns null and the fallback line is used.
            var ride = new LiftRide { lift = root.GetComponentInChildren<ChairLift>() };
            if (ride.lift == null || ride.lift.Path == null || ride.lift.Path.Length < 4) return null;
            ride.path = ride.lift.Path;
            ride.n = ride.path.Length;
            ride.dist = new float[ride.n + 1];
            // dist[i] adds up segment lengths, with i % n closing the loop from the last point
            // back to the first, so loop is the full circuit.
            for (int i = 1; i <= ride.n; i++)
                ride.dist[i] = ride.dist[i - 1] + (ride.path[i % ride.n] - ride.path[i - 1]).magnitude;
            ride.loop = ride.dist[ride.n];
            ride.halfway = ride.dist[ride.n / 2];
            // The loop is cut into slots of at least 70 m. A 700 m loop gives 10 slots of 70 m
            // each, and a word longer than 64 m, the spacing less 6, will not fit in one.
            int groups = Mathf.Max(1, Mathf.FloorToInt(ride.loop / 70f));
            float spacing = ride.loop / groups;
            var at = Offsets(text, out float units);
            float length = units * 1.2f;
            if (length > spacing - 6f) return null;
            float arrive = Time.time + 6f;
            // head is the word middle's wire distance at time zero. It is chosen so that 6 s from
            // now the word sits near 260 m round the wire, snapped to the middle of a slot. With
            // spacing 70, speed 5 and Time.time 0, (260 − 30) / 70 floors to 3, which gives head
            // 245 and an arrival at 275 m.
            float head = Mathf.FloorToInt((260f - arrive * ride.lift.Speed) / spacing) * spacing + spacing * 0.5f;
            var offsets = new float[text.Length];
            for (int i = 0; i < text.Length; i++)
                offsets[i] = head + length * 0.5f - (at[i] + 2f) * 1.2f;
            ride.title = Begin(root, rng);
            var pivot = new Vector2(2f, 6f);
            ride.glyphOffsets = new List<float>();
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == ' ') continue;
                // Seats each letter where Animate would put it now, 1.4 m under the wire. With
                // pivot (2, 6) at the letter's top middle, the hanger rod and clamp, which are
                // built upward from the pivot, reach back up to the wire.
                var seat = ride.At(offsets[i] + Time.time * ride.lift.Speed, out var dir, out bool back) - Vector3.up * 1.4f;
                var rot = Riding(dir, back);
                var foot = seat - rot * (Vector3)(pivot * 1.2f);
                var g = ride.title.AddLetter(text[i], foot, rot, 1.2f, colour, mats, 0.8f, pivot);
                var hanger = new MeshBuilder();
                Rod(hanger, Vector3.zero, Vector3.up * 1.4f, 0.07f);
                hanger.AddBox(Vector3.up * 1.4f, Quaternion.identity, new Vector3(0.3f, 0.3f, 0.5f), 1f, true, default);
                ride.title.Attach(g, hanger, mats.Metal, "Hanger", true);
                ride.glyphOffsets.Add(offsets[i]);
            }
            ride.title.Faulty(rng);
            // Both delegates capture ride, so the host holds on to the wire data. planPass runs
            // once here so the pass fields are set before any showcase; Showcase runs it again to
            // aim at where the letters will be at that later time.
            ride.title.animate = ride.Animate;
            ride.title.planPass = ride.PlanPass;
            ride.title.planPass();
            ride.title.Centre = ride.At(head + Time.time * ride.lift.Speed, out _, out _);
            return ride.title;
        }

        /// <summary>Lake: letters floating on pontoons in open water, bobbing.</summary>
        private static TrackTitle Afloat(TrackSpline track, string text, Color colour,
                                         WorldMaterials mats, Transform root, System.Random rng)
        {
            var at = Offsets(text, out float units);
            // From here on the sea no longer counts as scenery for Solid, Blocked and GroundUnder.
            // Build restores the setting only after the whole title is done, so a Standing
            // fallback after this search also ignores the sea.
            seaSolid = false;
            // All four loops share one body, so the return inside it ends the whole sweep.
            // Distances are tried every 40 m, up to 100 m short of the course end.
            foreach (float unit in new[] { 2.6f, 2.2f, 1.8f })
            for (float d = 30f; d <= track.Length - 100f; d += 40f)
            foreach (int side in new[] { 1, -1 })
            foreach (float setback in new[] { 30f, 50f, 80f, 120f, 170f, 230f })
            {
                float length = units * unit;
                float height = 6f * unit;
                float width = 4f * unit;
                var f = track.FrameAt(d);
                var dir = Flat(track.FrameAt(d + length).Position - f.Position);
                var facing = -Vector3.Cross(Vector3.up, dir) * side;
                var start = f.Position + Flat(f.Right) * side * (f.HalfWidth + setback);
                var along = -dir * side;
                var lineStart = side < 0 ? start : start + dir * length;
                var rot = Facing(facing, Vector3.up);
                var eye = track.FrameAt(d - 60f).Position + Vector3.up * 4f;
                float water = 0f;
                bool ok = true;
                int hidden = 0, letters = 0;
                for (int i = 0; i < text.Length && ok; i++)
                {
                    if (text[i] == ' ') continue;
                    letters++;
                    var foot = lineStart + along * (at[i] * unit);
                    // Four probes per letter, at both lower corners of its face and 4 m behind
                    // each corner, must find the sea as the topmost surface and lie more than 12 m
                    // off the road. water keeps the sea height from the last probe, and the build
                    // uses that height for every letter.
                    foreach (var p in new[] { foot, foot + along * width, foot - facing * 4f, foot + along * width - facing * 4f })
                        if (!OpenWater(p, out water) || OffCourse(track, p) < 12f) { ok = false; break; }
                    if (!ok) break;
                    foot.y = water;
                    if (Solid(foot + along * (width * 0.5f) + Vector3.up * (height * 0.5f + 0.5f) - facing * 1.5f,
                              new Vector3(width * 0.5f + 1.5f, height * 0.5f, 3f), rot))
                        ok = false;
                    var mid = foot + along * (width * 0.5f) + Vector3.up * (height * 0.6f);
                    if (Blocked(eye, mid - (mid - eye).normalized * 4f)) hidden++;
                }
                if (!ok || hidden > letters / 5) continue;

                var title = Begin(root, rng);
                // Pivot (2, 0) puts each letter's object at the middle of its base, so the rocking
                // below turns the letter about its waterline.
                var pivot = new Vector2(2f, 0f);
                for (int i = 0; i < text.Length; i++)
                {
                    if (text[i] == ' ') continue;
                    var foot = lineStart + along * (at[i] * unit);
                    foot.y = water + 0.5f;
                    var g = title.AddLetter(text[i], foot, rot, unit, colour, mats, 1.6f, pivot);
                    var pontoon = new MeshBuilder();
                    // The pontoon is built in the letter's own space, centred 0.8 m behind the
                    // face and reaching 1.1 m below the base, so it moves with the bobbing.
                    pontoon.AddBox(new Vector3(0f, -0.4f, 0.8f), Quaternion.identity,
                                   new Vector3(width + 1.6f, 1.4f, 4.5f), 1f, true, default);
                    title.Attach(g, pontoon, mats.Metal, "Pontoon", true);
                }
                title.Faulty(rng);
                // Bobs each letter up to 0.3 m about its Home, with slow pitch and roll of a few
                // degrees. Phase, which steps by 1.7 per letter in build order, keeps neighbouring
                // letters out of step.
                title.animate = t =>
                {
                    foreach (var g in title.glyphs)
                    {
                        float ph = g.Phase;
                        g.T.SetPositionAndRotation(
                            g.Home + Vector3.up * (Mathf.Sin(t * 0.8f + ph) * 0.3f),
                            g.Rest * Quaternion.Euler(Mathf.Sin(t * 0.55f + ph * 1.3f) * 2.5f, 0f,
                                                      Mathf.Sin(t * 0.65f + ph * 0.7f) * 3f));
                    }
                };
                var firstMid = lineStart + Vector3.up * (water + height * 0.5f - lineStart.y);
                var lastMid = firstMid + along * length;
                title.Centre = Vector3.Lerp(firstMid, lastMid, 0.5f);
                title.LookFrom = firstMid + along * (length * 0.3f);
                title.LookTo = lastMid;
                foreach (float back in new[] { 60f, 45f, 32f, 22f })
                {
                    // Camera heights are given relative to the letters' middle, so the pass runs
                    // from 4 m above the water to 8 m above it.
                    title.PassFrom = firstMid - along * 25f + facing * back + Vector3.up * (4f - height * 0.5f);
                    title.PassTo = lastMid + along * 10f + facing * (back * 0.8f) + Vector3.up * (8f - height * 0.5f);
                    if (title.PassClear(3f)) break;
                }
                return title;
            }
            return null;
        }

        /// <summary>Mud: letters sunk at odd angles in the water, one nearly
        /// drowned, hung with weed.</summary>
        private static TrackTitle Sunk(TrackSpline track, string text, Color colour,
                                       WorldMaterials mats, Transform root, System.Random rng)
        {
            // R draws evenly from −scale up to, but not including, +scale.
            float R(float scale) => (float)(rng.NextDouble() * 2d - 1d) * scale;
            var at = Offsets(text, out float units);
            seaSolid = false;
            foreach (float unit in new[] { 2.8f, 2.3f, 1.9f })
            for (float d = 90f; d <= 900f; d += 30f)
            foreach (int side in new[] { -1, 1 })
            foreach (float setback in new[] { 14f, 22f, 32f, 45f, 60f })
            {
                float length = units * unit;
                float height = 6f * unit;
                float width = 4f * unit;
                var f = track.FrameAt(d);
                var dir = Flat(track.FrameAt(d + length).Position - f.Position);
                // The line is turned 12 degrees per side, in the opposite sense to LineFrom's
                // turn, and then laid out the way LineFrom lays out a line.
                dir = Quaternion.AngleAxis(-12f * side, Vector3.up) * dir;
                var facing = -Vector3.Cross(Vector3.up, dir) * side;
                var start = f.Position + Flat(f.Right) * side * (f.HalfWidth + setback);
                var along = -dir * side;
                var lineStart = side < 0 ? start : start + dir * length;
                var rot = Facing(facing, Vector3.up);
                var eye = track.FrameAt(d - 70f).Position + Vector3.up * 4f;
                float water = 0f;
                bool ok = true;
                int hidden = 0, letters = 0;
                for (int i = 0; i < text.Length && ok; i++)
                {
                    if (text[i] == ' ') continue;
                    letters++;
                    var foot = lineStart + along * (at[i] * unit);
                    // Only two probes per letter, at its middle and 2 m behind its foot, must hit
                    // open water more than 6 m off the road.
                    foreach (var p in new[] { foot + along * (width * 0.5f), foot - facing * 2f })
                        if (!OpenWater(p, out water) || OffCourse(track, p) < 6f) { ok = false; break; }
                    if (!ok) break;
                    foot.y = water;
                    if (Solid(foot + along * (width * 0.5f) + Vector3.up * (height * 0.5f + 1f),
                              new Vector3(width * 0.5f + 2f, height * 0.5f, 3f), rot))
                        ok = false;
                    var mid = foot + along * (width * 0.5f) + Vector3.up * (height * 0.5f);
                    if (Blocked(eye, mid - (mid - eye).normalized * 4f)) hidden++;
                }
                if (!ok || hidden > letters / 4) continue;

                var title = Begin(root, rng);
                var moss = WorldMaterials.Plain(mats.Metal, new Color(0.17f, 0.17f, 0.14f), 0.25f, "TitleMoss", 0f, 0f);
                var pivot = new Vector2(2f, 0f);
                int count = 0;
                foreach (char c in text) if (c != ' ') count++;
                // One letter, picked at random among the non-space letters, sinks by 45% of its
                // height. The others sink 0.8 m plus up to 15% of the height.
                int deepest = rng.Next(count);
                int n = 0;
                for (int i = 0; i < text.Length; i++)
                {
                    if (text[i] == ' ') continue;
                    float sink = n == deepest ? height * 0.45f : 0.8f + (float)rng.NextDouble() * height * 0.15f;
                    var foot = lineStart + along * (at[i] * unit);
                    foot.y = water - sink;
                    // Every letter leans 6 to 15 degrees either way about its face, with up to 7
                    // degrees of pitch and 10 of yaw. The rng draws come in a fixed order, so the
                    // same seed gives the same poses.
                    float roll = (6f + (float)rng.NextDouble() * 9f) * (rng.Next(2) == 0 ? -1f : 1f);
                    var lean = Quaternion.Euler(R(7f), R(10f), roll);
                    var g = title.AddLetter(text[i], foot, rot * lean, unit, colour, mats, 2.4f, pivot);
                    var weed = new MeshBuilder();
                    // This is world down expressed in the letter's own space, so the weed hangs
                    // straight down however the letter leans. Each of the three to five strands
                    // drops 1.5 to 5 m from near the letter's top and kinks at a knee half way
                    // down.
                    var down = Quaternion.Inverse(rot * lean) * Vector3.down;
                    for (int k = 0, strands = 3 + rng.Next(3); k < strands; k++)
                    {
                        var top = new Vector3(R(width * 0.45f), height - 0.2f, 0.6f + (float)rng.NextDouble() * 1.2f);
                        float hang = 1.5f + (float)rng.NextDouble() * 3.5f;
                        var knee = top + down * (hang * 0.5f) + new Vector3(R(0.3f), 0f, 0f);
                        weed.AddBeam(top, knee, 0.35f, Vector3.forward);
                        weed.AddBeam(knee, top + down * hang, 0.22f, Vector3.forward);
                    }
                    title.Attach(g, weed, moss, "Moss", false);
                    n++;
                }
                title.Faulty(rng);
                // The look line sits at 35% of the letter height above the water, below the
                // letters' middle, because the letters are partly sunk.
                var firstMid = lineStart + Vector3.up * (water + height * 0.35f - lineStart.y);
                var lastMid = firstMid + along * length;
                title.Centre = Vector3.Lerp(firstMid, lastMid, 0.5f);
                title.LookFrom = firstMid + along * (length * 0.2f);
                title.LookTo = lastMid;
                foreach (float back in new[] { 75f, 60f, 48f, 38f, 30f })
                {
                    title.PassFrom = firstMid - along * 20f + facing * back + Vector3.up * (2.5f - height * 0.35f);
                    title.PassTo = lastMid + along * 4f + facing * (back * 0.8f) + Vector3.up * (7f - height * 0.35f);
                    if (title.PassClear(2f)) break;
                }
                return title;
            }
            return null;
        }

        /// <summary>Moon: giant letters laid flat on level ground, read from
        /// above.</summary>
        private static TrackTitle Laid(TrackSpline track, string text, Color colour,
                                       WorldMaterials mats, Transform root, System.Random rng)
        {
            var at = Offsets(text, out float units);
            // Units here run from 6 m down to 3.2 m, and the sweep stops one word length short of
            // the course end.
            foreach (float unit in new[] { 6f, 5f, 4f, 3.2f })
            {
                float length = units * unit;
                float height = 6f * unit;
                float width = 4f * unit;
                for (float d = 60f; d <= track.Length - length; d += 40f)
                foreach (int side in new[] { 1, -1 })
                foreach (float setback in new[] { 15f, 30f, 50f })
                {
                    var f = track.FrameAt(d);
                    var dir = Flat(track.FrameAt(d + length).Position - f.Position);
                    var outward = Flat(f.Right) * side;
                    var top = outward; // the letters' tops point away from the road
                    var face = Vector3.up;
                    // along is at right angles to both the letters' tops and the sky, so the word
                    // runs parallel to the road edge. lineStart picks whichever end of the chord
                    // along leads away from.
                    var along = Vector3.Cross(top, -face).normalized;
                    var start = f.Position + outward * (f.HalfWidth + setback);
                    var lineStart = Vector3.Dot(along, dir) > 0f ? start : start + dir * length;
                    along = Flat(along);
                    // Facing(up, top) lays each letter face up, with its top pointing away from
                    // the road.
                    var rot = Facing(face, top);
                    var feet = new Vector3[text.Length];
                    bool ok = true;
                    for (int i = 0; i < text.Length && ok; i++)
                    {
                        if (text[i] == ' ') continue;
                        var foot = lineStart + along * (at[i] * unit);
                        float high = float.MinValue, low = float.MaxValue;
                        // Five ground samples per letter, at its four corners and its middle, must
                        // each hit scenery lower than 40 m above the road, lie more than 6 m off
                        // the course and differ by no more than 4 m in height. The letter then
                        // floats 1.2 m above the highest sample.
                        foreach (var p in new[] { foot, foot + along * width, foot + top * height,
                                                  foot + along * width + top * height,
                                                  foot + along * (width * 0.5f) + top * (height * 0.5f) })
                        {
                            float y = GroundUnder(p, f.Position.y + 40f);
                            if (float.IsNaN(y)) { ok = false; break; }
                            high = Mathf.Max(high, y);
                            low = Mathf.Min(low, y);
                            if (OffCourse(track, p) < 6f) { ok = false; break; }
                        }
                        if (!ok || high - low > 4f) { ok = false; break; }
                        foot.y = high + 1.2f;
                        feet[i] = foot;
                        // The overlap box runs from 1.5 to 4.5 m above the letters' plane, so only
                        // ground rising at least 1.5 m above a letter counts against the spot.
                        if (Solid(foot + along * (width * 0.5f) + top * (height * 0.5f) + Vector3.up * 3f,
                                  new Vector3(width * 0.5f, height * 0.5f, 1.5f), rot))
                            ok = false;
                    }
                    if (!ok) { Miss("bumpy or blocked"); continue; }

                    var title = Begin(root, rng);
                    for (int i = 0; i < text.Length; i++)
                        if (text[i] != ' ')
                            title.AddLetter(text[i], feet[i], rot, unit, colour, mats, 2f);
                    title.Faulty(rng);
                    var firstMid = feet[0] + top * (height * 0.5f);
                    var lastMid = lineStart + along * length + top * (height * 0.5f);
                    lastMid.y = firstMid.y;
                    title.Centre = Vector3.Lerp(firstMid, lastMid, 0.5f);
                    // Setting PassUp to the letters' top makes the camera's up point away from the
                    // road, so the word reads the right way up on screen. The camera looks down
                    // from the road side, from a height of 0.45 down to 0.35 of the word's length.
                    title.PassUp = top;
                    title.LookFrom = firstMid + along * (length * 0.25f);
                    title.LookTo = lastMid - along * (length * 0.1f);
                    title.PassFrom = firstMid - along * (length * 0.1f) - top * (height * 1.2f) + Vector3.up * (length * 0.45f);
                    title.PassTo = lastMid - top * (height * 0.9f) + Vector3.up * (length * 0.35f);
                    title.PassFov = 60f;
                    return title;
                }
            }
            LogMisses("laid title");
            return null;
        }

        /// <summary>Titan: letters hovering over open liquid, each with a mast
        /// and a blinking red beacon.</summary>
        private static TrackTitle Hovering(TrackSpline track, string text, Color colour,
                                           WorldMaterials mats, Transform root, System.Random rng)
        {
            var at = Offsets(text, out float units);
            seaSolid = false;
            foreach (float unit in new[] { 3f, 2.5f, 2f })
            for (float d = 60f; d <= 1500f; d += 30f)
            foreach (int side in new[] { 1, -1 })
            foreach (float setback in new[] { 25f, 40f, 60f, 90f, 130f })
            {
                float length = units * unit;
                float height = 6f * unit;
                float width = 4f * unit;
                var f = track.FrameAt(d);
                var dir = Flat(track.FrameAt(d + length).Position - f.Position);
                // The line is turned 10 degrees per side in the same sense as Sunk's 12 degree
                // turn, and then laid out the same way.
                dir = Quaternion.AngleAxis(-10f * side, Vector3.up) * dir;
                var facing = -Vector3.Cross(Vector3.up, dir) * side;
                var start = f.Position + Flat(f.Right) * side * (f.HalfWidth + setback);
                var along = -dir * side;
                var lineStart = side < 0 ? start : start + dir * length;
                var rot = Facing(facing, Vector3.up);
                var eye = track.FrameAt(d - 80f).Position + Vector3.up * 4f;
                float water = 0f;
                bool ok = true;
                int hidden = 0, letters = 0;
                var feet = new Vector3[text.Length];
                for (int i = 0; i < text.Length && ok; i++)
                {
                    if (text[i] == ' ') continue;
                    letters++;
                    var foot = lineStart + along * (at[i] * unit);
                    foreach (var p in new[] { foot, foot + along * width })
                        if (!OpenWater(p, out water) || OffCourse(track, p) < 14f) { ok = false; break; }
                    if (!ok) break;
                    // Letters hover 9 m above the liquid, each raised or lowered by up to 3 m by a
                    // sine of its letter count, so the row undulates. The first letter floats at 9
                    // + 3·sin 0.8, about 11.15 m.
                    foot.y = water + 9f + Mathf.Sin(letters * 0.8f) * 3f;
                    feet[i] = foot;
                    // The overlap box reaches 4 m beyond the letter both above and below it, and 2
                    // m past each side.
                    if (Solid(foot + along * (width * 0.5f) + Vector3.up * (height * 0.5f),
                              new Vector3(width * 0.5f + 2f, height * 0.5f + 4f, 3f), rot))
                        ok = false;
                    var mid = foot + along * (width * 0.5f) + Vector3.up * (height * 0.6f);
                    if (Blocked(eye, mid - (mid - eye).normalized * 4f)) hidden++;
                }
                if (!ok || hidden > letters / 4) continue;

                var title = Begin(root, rng);
                // Pivot (2, 3) is the letter's middle, so the slow yaw of up to 9 degrees turns
                // the letter in place.
                var pivot = new Vector2(2f, 3f);
                var beacons = new List<Material>();
                var red = new Color(1f, 0.05f, 0.03f);
                for (int i = 0; i < text.Length; i++)
                {
                    if (text[i] == ' ') continue;
                    var g = title.AddLetter(text[i], feet[i], rot, unit, colour, mats, 1.6f, pivot);
                    var mast = new MeshBuilder();
                    // The mast rises 1.6 m from just above the letter's top, 0.8 m behind the
                    // face, with the beacon box above it. Both are in the letter's own space, so
                    // they ride with it.
                    var tip = new Vector3(0f, height * 0.5f + unit * 0.4f, 0.8f);
                    Rod(mast, tip, tip + Vector3.up * 1.6f, 0.1f, 6);
                    var lamp = new MeshBuilder();
                    lamp.AddBox(tip + Vector3.up * 1.9f, Quaternion.identity, new Vector3(0.7f, 0.6f, 0.7f), 1f, true, default);
                    title.Attach(g, mast, mats.Metal, "Mast", true);
                    var beacon = Glow(mats, red * 40f, "TitleBeacon");
                    title.Attach(g, lamp, beacon, "Beacon", false);
                    beacons.Add(beacon);
                }
                title.Faulty(rng);
                title.animate = t =>
                {
                    for (int i = 0; i < title.glyphs.Count; i++)
                    {
                        var g = title.glyphs[i];
                        g.T.SetPositionAndRotation(
                            g.Home + Vector3.up * (Mathf.Sin(t * 0.45f + g.Phase) * 1.6f),
                            g.Rest * Quaternion.Euler(Mathf.Sin(t * 0.35f + g.Phase * 1.4f) * 3f,
                                                      Mathf.Sin(t * 0.25f + g.Phase) * 9f,
                                                      Mathf.Sin(t * 0.4f + g.Phase * 0.6f) * 3f));
                        // Each beacon flashes at 60 for 8% of a 2 s cycle and otherwise idles at
                        // 1.5. The flash starts 0.16 s later on each next letter, so it runs along
                        // the row. beacons is filled in glyph order, so beacons[i] is glyph i's
                        // lamp.
                        float blink = Mathf.Repeat(t * 0.5f - i * 0.08f, 1f) < 0.08f ? 60f : 1.5f;
                        beacons[i].SetColor("_EmissiveColor", red * blink);
                    }
                };
                var firstMid = feet[0] + Vector3.up * (height * 0.5f);
                var lastMid = lineStart + along * length + Vector3.up * (firstMid.y - lineStart.y);
                title.Centre = Vector3.Lerp(firstMid, lastMid, 0.5f);
                title.LookFrom = firstMid + along * (length * 0.3f);
                title.LookTo = lastMid;
                foreach (float back in new[] { 70f, 55f, 40f, 30f })
                {
                    // The camera starts 28 m above the letters' middle and ends below it, swooping
                    // down past the row.
                    title.PassFrom = firstMid - along * 30f + facing * back + Vector3.up * 28f;
                    title.PassTo = lastMid + along * 10f + facing * (back * 0.7f) - Vector3.up * (height * 0.3f);
                    if (title.PassClear(3f)) break;
                }
                return title;
            }
            LogMisses("hovering title");
            return null;
        }

        /// <summary>Mars: the two words carved in a framed basalt slab set
        /// into a cliff face, lit unevenly as dust drifts by.</summary>
        private static TrackTitle Inscription(TrackSpline track, string text, Color colour,
                                              WorldMaterials mats, Transform root, System.Random rng)
        {
            var words = text.Split(' ');
            if (words.Length != 2) return null;
            // Offsets is used here only for each word's run. The slab's width fits the wider word
            // plus 6 units, and its height holds two letter heights, the gap between lines and 5
            // units of frame.
            Offsets(words[0], out float top);
            Offsets(words[1], out float bottom);
            float widest = Mathf.Max(top, bottom);
            foreach (float unit in new[] { 2.6f, 2.2f, 1.8f })
            {
                float height = 6f * unit;
                float lineGap = 2.5f * unit;
                float slabW = widest * unit + 6f * unit;
                float slabH = 2f * height + lineGap + 5f * unit;
                for (float d = 80f; d <= 2000f; d += 40f)
                foreach (int side in new[] { 1, -1 })
                {
                    var f = track.FrameAt(d);
                    var outward = Flat(f.Right) * side;
                    // One ray per spot is cast 500 m outward, at the slab's half height plus 6 m.
                    // The nearest scenery it hits must lie between the road's half width plus 20 m
                    // and 450 m away, and its flattened normal must point back toward the road
                    // with a dot product of at least 0.5.
                    int n = Physics.RaycastNonAlloc(f.Position + Vector3.up * (slabH * 0.5f + 6f), outward, hits, 500f,
                                                    Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
                    float nearest = float.MaxValue;
                    RaycastHit wall = default;
                    for (int k = 0; k < n; k++)
                        if (Counts(hits[k].collider) && hits[k].distance < nearest)
                        {
                            nearest = hits[k].distance;
                            wall = hits[k];
                        }
                    if (nearest > 450f) { Miss("no wall"); continue; }
                    if (nearest < f.HalfWidth + 20f) { Miss("wall too close"); continue; }
                    var facing = Flat(wall.normal);
                    if (Vector3.Dot(facing, -outward) < 0.5f) { Miss("wall aslant"); continue; }
                    var across = Vector3.Cross(Vector3.up, -facing).normalized;
                    // The slab's face stands 3 m out from the hit point, with its middle at half
                    // the slab height plus 6 m above the road.
                    var centre = wall.point + facing * 3f;
                    centre.y = f.Position.y + 6f + slabH * 0.5f;
                    bool ok = true;
                    // A grid of 7 columns by 3 rows of rays is cast back at the cliff from 40 m
                    // out, and each hit's distance gives how far the rock stands out from the
                    // slab's face. The rock may stand at most 3 m in front of the face and recede
                    // no more than 35 m behind it.
                    for (int k = 0; k <= 6 && ok; k++)
                        foreach (float v in new[] { -0.4f, 0f, 0.4f })
                        {
                            if (!Physics.Raycast(centre + across * (slabW * (k / 6f - 0.5f)) + Vector3.up * (slabH * v) + facing * 40f,
                                                 -facing, out var hit, 90f, Physics.DefaultRaycastLayers,
                                                 QueryTriggerInteraction.Ignore) || !Counts(hit.collider))
                            {
                                ok = Miss("cliff missing");
                                break;
                            }
                            float proud = 40f - hit.distance;
                            if (proud > 3f || proud < -35f)
                            {
                                ok = Miss("cliff rough");
                                break;
                            }
                        }
                    if (!ok) continue;
                    // The sightline runs from 4 m above the course, 150 m back, to a point 3 m in
                    // front of the slab.
                    if (Blocked(track.FrameAt(d - 150f).Position + Vector3.up * 4f, centre + facing * 3f))
                    {
                        Miss("hidden");
                        continue;
                    }

                    var title = Begin(root, rng);
                    var rot = Facing(facing, Vector3.up);
                    var basalt = WorldMaterials.Plain(mats.Metal, new Color(0.035f, 0.025f, 0.022f), 0.3f, "TitleBasalt", 0f, 0f);
                    var slab = new MeshBuilder();
                    // The slab reaches 40 m back, deeper than the 35 m of recess the grid allows
                    // behind its face. Four rim bars frame it 0.4 m proud, and a thin bar runs
                    // across its middle, between the two lines of letters.
                    slab.AddBox(centre - facing * 20f, rot, new Vector3(slabW, slabH, 40f), 4f, true, default);
                    float rim = 0.9f * unit;
                    slab.AddBox(centre + Vector3.up * (slabH * 0.5f - rim * 0.5f) + facing * 0.4f, rot,
                                new Vector3(slabW, rim, 0.8f), 4f, true, default);
                    slab.AddBox(centre - Vector3.up * (slabH * 0.5f - rim * 0.5f) + facing * 0.4f, rot,
                                new Vector3(slabW, rim, 0.8f), 4f, true, default);
                    slab.AddBox(centre + across * (slabW * 0.5f - rim * 0.5f) + facing * 0.4f, rot,
                                new Vector3(rim, slabH, 0.8f), 4f, true, default);
                    slab.AddBox(centre - across * (slabW * 0.5f - rim * 0.5f) + facing * 0.4f, rot,
                                new Vector3(rim, slabH, 0.8f), 4f, true, default);
                    slab.AddBox(centre + facing * 0.2f, rot, new Vector3(slabW * 0.6f, 0.35f * unit, 0.4f), 4f, true, default);
                    slab.Emit(title.transform, "TitleSlab", basalt, true);
                    for (int w = 0; w < 2; w++)
                    {
                        // Each word is centred across the slab. The first word sits just above the
                        // middle gap and the second a full letter height below it, both 0.25 m
                        // proud of the slab face.
                        var wordAt = Offsets(words[w], out float wordUnits);
                        var lineStart = centre - across * (wordUnits * unit * 0.5f)
                                      + Vector3.up * (w == 0 ? lineGap * 0.5f : -lineGap * 0.5f - height) + facing * 0.25f;
                        for (int i = 0; i < words[w].Length; i++)
                            title.AddLetter(words[w][i], lineStart + across * (wordAt[i] * unit), rot, unit, colour, mats, 0.5f);
                    }
                    title.Faulty(rng);
                    // Drifting dust dims letters as low as 20%. Noise below 0.25 gives 20%, noise
                    // above 0.6 gives full light, with easing in between, and a lag of 0.12 per
                    // letter lets the dimming sweep across the words.
                    title.shade = (i, t) =>
                    {
                        float dust = Mathf.PerlinNoise(t * 0.35f - i * 0.12f, 4.2f);
                        return Mathf.Lerp(0.2f, 1f, Mathf.SmoothStep(0.25f, 0.6f, dust));
                    };
                    title.Centre = centre;
                    title.LookFrom = centre - across * (slabW * 0.15f);
                    title.LookTo = centre + across * (slabW * 0.1f);
                    foreach (float back in new[] { 160f, 120f, 90f, 65f })
                    {
                        title.PassFrom = centre + facing * back - across * (slabW * 0.35f) + Vector3.up * 6f;
                        title.PassTo = centre + facing * (back * 0.45f) + across * (slabW * 0.1f) - Vector3.up * 2f;
                        if (title.PassClear(4f)) break;
                    }
                    return title;
                }
            }
            LogMisses("inscription title");
            return null;
        }

        /// <summary>Ring: letters standing on the inside of the ring station's
        /// curve, each upright to its own spot of the ring.</summary>
        private static TrackTitle Curved(TrackSpline track, string text, Color colour,
                                         WorldMaterials mats, Transform root, System.Random rng)
        {
            // Phi is the angle of a point about the line y = 500, z = 0, measured in the y–z
            // plane. way is +1 or −1, depending on which way that angle changes from the course
            // start to 40 m along.
            float Phi(Vector3 p) => Mathf.Atan2(p.z, 500f - p.y);
            var at = Offsets(text, out float units);
            var start = track.FrameAt(0f).Position;
            float way = Mathf.Sign(Mathf.DeltaAngle(Phi(start) * Mathf.Rad2Deg,
                                                    Phi(track.FrameAt(40f).Position) * Mathf.Rad2Deg));
            foreach (float unit in new[] { 3.5f, 3f, 2.5f })
            {
                float length = units * unit;
                float height = 6f * unit;
                float width = 4f * unit;
                // Spots are tried at five distances ahead of the start in the listed order, and at
                // lanes 45, 65, 32 and 85 m along x, alternating sides.
                foreach (float ahead in new[] { 90f, 140f, 200f, 60f, 260f })
                foreach (float across in new[] { 45f, -45f, 65f, -65f, 32f, -32f, 85f, -85f })
                {
                    // Letters face along x toward the lane at x = 0, so letters at a positive
                    // across face negative x.
                    var facing = Vector3.right * -Mathf.Sign(across);
                    // phi is the ring angle `ahead` metres past the start; dividing by the floor
                    // radius turns a distance along the floor into an angle.
                    float phi = Phi(start) + way * ahead / RingBuilder.FloorRadius;
                    var along = Vector3.Cross(RingBuilder.UpAt(phi), -facing);
                    // run says whether the reading direction goes with or against increasing
                    // angle. first is the angle where the word starts, picked so the word spans
                    // from phi onward in the course's direction.
                    float run = Mathf.Sign(Vector3.Dot(along, RingBuilder.AroundAt(phi)));
                    float first = run * way > 0f ? phi : phi + way * length / RingBuilder.FloorRadius;
                    bool ok = true;
                    var feet = new Vector3[text.Length];
                    var rots = new Quaternion[text.Length];
                    for (int i = 0; i < text.Length && ok; i++)
                    {
                        if (text[i] == ' ') continue;
                        float a = first + run * at[i] * unit / RingBuilder.FloorRadius;
                        var up = RingBuilder.UpAt(a);
                        // Each letter stands upright to the floor at its own angle, sunk 0.5 m
                        // into it, with its rotation built from that local up, so the row follows
                        // the curve.
                        var foot = RingBuilder.OnRing(across, a, RingBuilder.FloorRadius) - up * 0.5f;
                        feet[i] = foot;
                        rots[i] = Facing(facing, up);
                        var mid = foot + rots[i] * new Vector3(width * 0.5f, height * 0.5f, 0f);
                        // Both bottom corners must be more than 6 m off the course. A box over the
                        // letter, lifted 1 m along its local up, must also be free of scenery.
                        if (OffCourse(track, foot) < 6f || OffCourse(track, foot + rots[i] * Vector3.right * width) < 6f)
                            ok = false;
                        else if (Solid(mid + up * 1f, new Vector3(width * 0.5f + 0.5f, height * 0.5f - 0.5f, 1.2f), rots[i]))
                            ok = false;
                    }
                    if (!ok) continue;

                    var title = Begin(root, rng);
                    for (int i = 0; i < text.Length; i++)
                        if (text[i] != ' ')
                            title.AddLetter(text[i], feet[i], rots[i], unit, colour, mats, 1.5f);
                    title.Faulty(rng);
                    int last = text.Length - 1;
                    var firstMid = feet[0] + rots[0] * new Vector3(width * 0.5f, height * 0.5f, 0f);
                    var lastMid = feet[last] + rots[last] * new Vector3(width * 0.5f, height * 0.5f, 0f);
                    float middle = first + run * length * 0.5f / RingBuilder.FloorRadius;
                    // Centre is the foot of the middle character, or of the character after it
                    // when the middle one is a space.
                    title.Centre = feet[text[text.Length / 2] == ' ' ? text.Length / 2 + 1 : text.Length / 2];
                    title.PassUp = RingBuilder.UpAt(middle);
                    title.LookFrom = firstMid;
                    title.LookTo = lastMid;
                    float from = first - run * 40f / RingBuilder.FloorRadius;
                    float to = first + run * (length * 0.55f) / RingBuilder.FloorRadius;
                    foreach (float off in new[] { 75f, 60f, 45f, 30f })
                    {
                        // Camera lanes move toward x = 0 by off. The camera flies at a radius
                        // smaller than the floor's by 0.4 to 0.7 of the letter height, from 40 m
                        // before the word to just past its middle.
                        float lane = across - Mathf.Sign(across) * off;
                        title.PassFrom = RingBuilder.OnRing(lane, from, RingBuilder.FloorRadius - height * 0.4f);
                        title.PassTo = RingBuilder.OnRing(lane, to, RingBuilder.FloorRadius - height * 0.7f);
                        if (title.PassClear(3f)) break;
                    }
                    return title;
                }
            }
            LogMisses("curved title");
            return null;
        }

        /// <summary>Asteroid: every letter is a card of its own size and its
        /// own world's colour, strewn through space between a viewpoint near
        /// the start and a spot further along the course, lined up so that
        /// from the viewpoint they read as one word.  They drift slowly about
        /// their resting poses.</summary>
        private static TrackTitle Scattered(TrackSpline track, string text,
                                 WorldMaterials mats, Transform root, System.Random rng)
        {
            var at = Offsets(text, out float total);
            // The palette lists fourteen themes. Letters pick from it in steps of five plus a
            // random 0 to 2, wrapping round, so neighbouring letters always land on different
            // entries.
            var accents = new[] { TrackTheme.City, TrackTheme.Coast, TrackTheme.Miami, TrackTheme.NewOrleans,
                                  TrackTheme.Vegas, TrackTheme.River, TrackTheme.Ridge, TrackTheme.Snow,
                                  TrackTheme.Lake, TrackTheme.Mud, TrackTheme.Titan, TrackTheme.Moon,
                                  TrackTheme.Mars, TrackTheme.Ring };
            var c0 = track.FrameAt(30f);
            // Makes up to 60 tries, each moving the target 15 m further along the course, from 380
            // m to 1265 m.
            for (int attempt = 0; attempt < 60; attempt++)
            {
                int light = rng.Next(2) == 0 ? -1 : 1;
                // bird is the viewpoint, 18 m up from the course 30 m in and 8 m to one side. set
                // is the point the word is centred on, 60 to 119 m off the course and 30 to 59 m
                // up.
                var bird = c0.Position + c0.Up * 18f + c0.Right * light * 8f;
                var f2 = track.FrameAt(380f + attempt * 15f);
                var set = f2.Position + Flat(f2.Right) * light * (60f + rng.Next(60)) + Vector3.up * (30f + rng.Next(30));
                var fwd = (set - bird).normalized;
                // right and up span the picture plane of a view from bird toward set.
                var right = Vector3.Cross(Vector3.up, fwd).normalized;
                var up = Vector3.Cross(fwd, right);
                float fontSize = 5f;
                float half = total * fontSize;
                var pose = new Vector3[text.Length];
                var rots = new Quaternion[text.Length];
                var heights = new float[text.Length];
                bool ok = true;
                for (int i = 0; i < text.Length && ok; i++)
                {
                    if (text[i] == ' ') continue;
                    // s is where letter i would sit in a flat word at set, centred across and
                    // shifted down by half a letter height. Moving the letter along its ray from
                    // bird by scale, and sizing it by the same scale, keeps its look from bird
                    // unchanged. At scale 0.5 the letter stands half way to s at 2.5 m per unit;
                    // at scale 1.7 it stands beyond s at 8.5 m per unit.
                    var s = set + right * (at[i] * fontSize - half * 0.5f) - up * (3f * fontSize);
                    float scale = Mathf.Lerp(0.45f, 1.7f, (float)rng.NextDouble());
                    var at2 = bird + (s - bird) * scale;
                    var h = fontSize * scale;
                    // Each card turns to face the viewpoint from its own middle, 2 units across
                    // and 3 units up.
                    var back = bird - (at2 + right * (4f * h * 0.5f) + up * (3f * h));
                    var rot = Facing(back.normalized, up);
                    pose[i] = at2; rots[i] = rot; heights[i] = h;
                    var check = at2 + rot * new Vector3(4f * h * 0.5f, 3f * h, 0.5f);
                    // A letter's middle must clear the course by its half width plus four of its
                    // units plus 6 m, must be free of scenery and must be in sight from bird. A
                    // single failure discards the whole try.
                    var course = track[track.ClosestIndex(check, -1, 50)];
                    if (Vector3.Distance(check, course.Position) < course.HalfWidth + 4f * h + 6f) ok = false;
                    else if (Solid(check, new Vector3(4f * h * 0.5f + 1f, 3f * h + 1f, 2f), rot)) ok = false;
                    else if (Blocked(bird, check - (check - bird).normalized * 4f)) ok = false;
                }
                if (!ok) continue;
                var title = Begin(root, rng);
                int built = 0;
                for (int i = 0; i < text.Length; i++)
                {
                    if (text[i] == ' ') continue;
                    var accent = NeonTheme.AccentFor(accents[(built * 5 + rng.Next(3)) % accents.Length]);
                    // Depth scales with the card's size and is 1.2 m at fontSize. Pivot (2, 3)
                    // makes the drift turn each card about its middle.
                    title.AddLetter(text[i], pose[i], rots[i], heights[i], accent, mats,
                                    1.2f * heights[i] / fontSize, new Vector2(2f, 3f));
                    built++;
                }
                title.Faulty(rng);
                title.animate = t =>
                {
                    foreach (var gl in title.glyphs)
                    { // slow drift about the resting pose
                        gl.T.rotation = gl.Rest * Quaternion.Euler(
                            Mathf.Sin(t * 0.21f + gl.Phase) * 2f,
                            Mathf.Sin(t * 0.17f + gl.Phase * 2f) * 3f,
                            Mathf.Sin(t * 0.13f + gl.Phase) * 2f);
                    }
                };
                title.Centre = set; title.LookTo = set; title.LookFrom = set;
                title.PassFov = 38f; // tighter than the default 55 degrees
                // The pass ends at bird, where the word lines up. It starts 140, 100 or 70 m to
                // the side opposite light and 25 m higher.
                foreach (float right2 in new[] { 140f, 100f, 70f })
                {
                    title.PassFrom = bird - right * light * right2 + Vector3.up * 25f;
                    title.PassTo = bird;
                    if (title.PassClear(3f)) break;
                }
                return title;
            }
            LogMisses("scattered title");
            return null;
        }

        /// <summary>The fallback: a plain line of letters standing beside the
        /// course, first upright, then leaning, then mounted on something.</summary>
        private static TrackTitle Standing(TrackSpline track, string text, Color colour,
                                           WorldMaterials mats, Transform root, System.Random rng)
        {
            Debug.Log($"[ZalveZo] {text}: title standing in a line");
            var at = Offsets(text, out float units);
            int first = rng.Next(2) == 0 ? -1 : 1;
            // Setbacks and turns are shuffled by the course's rng, so each course tries them in
            // its own order. One roll in three lifts the upright line by 5 m.
            var setbacks = Shuffle(new[] { 6f, 9f, 12f, 22f, 34f }, rng);
            var turns = Shuffle(new[] { 0f, 14f, -8f }, rng);
            float lift = rng.Next(3) == 0 ? 5f : 0f;
            bool found = false;
            float unit = 4f;
            var line = default(Line);
            // Each size is searched in three rounds: first upright lines over every distance,
            // side, setback and turn; then leaning lines at tilts of 20, 30, −15 or −25 degrees
            // with turn 0 and a raise of 0 or 4 m, unmounted; then the same leaning lines mounted.
            // Only when all three rounds fail does the next smaller size start.
            foreach (float size in new[] { 4f, 3f, 2.4f })
            {
                if (found) break;
                unit = size;
                for (float d = 70f; d <= 700f && !found; d += 30f)
                    foreach (int side in new[] { first, -first })
                    {
                        foreach (float setback in setbacks)
                        {
                            foreach (float turn in turns)
                                if (StandsAt(track, d, side, setback, turn, lift, 0f, unit, units, text, at, false, out line))
                                {
                                    found = true;
                                    break;
                                }
                            if (found) break;
                        }
                        if (found) break;
                    }
                foreach (bool mounted in new[] { false, true })
                    for (float d = 70f; d <= 700f && !found; d += 30f)
                        foreach (int side in new[] { first, -first })
                        {
                            foreach (float tilt in new[] { 20f, 30f, -15f, -25f })
                            {
                                foreach (float setback in new[] { 8f, 12f, 16f, 20f })
                                {
                                    foreach (float raise in new[] { 0f, 4f })
                                        if (StandsAt(track, d, side, setback, 0f, raise, tilt, unit, units, text, at, mounted, out line))
                                        {
                                            found = true;
                                            break;
                                        }
                                    if (found) break;
                                }
                                if (found) break;
                            }
                            if (found) break;
                        }
            }
            // The title is built once, from the Line that passed, and unit still holds the size
            // that passed.
            if (!found) return null;
            var title = Begin(root, rng);
            var rot = Facing(line.Facing, line.Up);
            for (int i = 0; i < text.Length; i++)
                if (text[i] != ' ')
                    title.AddLetter(text[i], line.First + line.Along * (at[i] * unit), rot, unit, colour, mats, 3f);
            title.Faulty(rng);
            float length = units * unit;
            // Centre is the word's middle at half the letter height along line.Up. PassAlong then
            // flies the camera on the side the letters face.
            title.Centre = line.First + line.Along * (length * 0.5f) + line.Up * (3f * unit);
            title.PassAlong(line, length, 6f * unit);
            return title;
        }

        /// <summary>Tests one standing line: raised to clear the ground, facing
        /// the approach, off the road, free of scenery and mostly in view.</summary>
        private static bool StandsAt(TrackSpline track, float d, int side, float setback, float turn,
                                     float lift, float tilt, float unit, float units, string text,
                                     float[] at, bool mounted, out Line line)
        {
            line = default;
            float length = units * unit;
            var f = track.FrameAt(d);
            var dir = Flat(track.FrameAt(d + length).Position - f.Position);
            dir = Quaternion.AngleAxis(turn * side, Vector3.up) * dir;
            var level = -Vector3.Cross(Vector3.up, dir) * side;
            Lean(level, tilt, out var facing, out var up);
            var along = -dir * side;
            // lift raises the whole line, and dir has been turned by turn degrees in a sense set
            // by side.
            var start = f.Position + Flat(f.Right) * side * (f.HalfWidth + setback) + Vector3.up * lift;
            var first = side < 0 ? start : start + dir * length;
            float ground = float.MinValue;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == ' ') continue;
                // Samples the ground under each letter's middle, up to 40 m above the line. If the
                // highest sample is more than 2 m above the line's base, the whole line is raised
                // to 2 m under it, plus lift. For example, with the base at 10 m, ground at 15 m
                // and no lift, the base becomes 13 m.
                float y = GroundUnder(first + along * ((at[i] + 2f) * unit), first.y + 40f);
                if (!float.IsNaN(y)) ground = Mathf.Max(ground, y);
            }
            if (ground > first.y + 2f) first.y = start.y = ground - 2f + lift;
            float height = 6f * unit;
            float stroke = Stroke * unit;
            float width = 4f * unit;
            var eye = track.FrameAt(d - 50f).Position + Vector3.up * 4f;
            // The letters must face the approach. The direction from a point 30% along the word to
            // 4 m above the course 50 m back, with its along-word part removed, must meet facing
            // with a dot product of at least 0.3.
            var near = start + dir * (length * 0.3f) + up * (height * 0.5f);
            var toEye = Vector3.ProjectOnPlane(eye - near, along).normalized;
            if (Vector3.Dot(facing, toEye) < 0.3f) return false;
            var rot = Facing(facing, up);
            int hidden = 0, letters = 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == ' ') continue;
                letters++;
                var foot = first + along * (at[i] * unit);
                // Three points per letter, its two bottom corners and a point 3 m behind its foot,
                // must each lie more than 6 m off the road.
                foreach (var p in new[] { foot, foot + along * width, foot - facing * 3f })
                    if (OffCourse(track, p) < 6f) return false;
                // The overlap box covers each letter from 1.5 m above its foot, shifted 1.5 m
                // behind the face, padded by half a stroke and 2 m deep either side. Mounted lines
                // move the box 1.75 m forward and thin its half depth to 0.75 m, so scenery more
                // than 0.5 m behind the face no longer counts.
                var centre = foot + along * (width * 0.5f) + up * (height * 0.5f + 1.5f) - facing * 1.5f;
                var half = new Vector3(width * 0.5f + stroke * 0.5f, height * 0.5f - 1.5f + stroke * 0.5f, 2f);
                if (mounted)
                {
                    centre += facing * 1.75f;
                    half.z = 0.75f;
                }
                if (Solid(centre, half, rot)) return false;
                var mid = foot + along * (width * 0.5f) + up * (height * 0.6f);
                if (Blocked(eye, mid - (mid - eye).normalized * 3f)) hidden++;
            }
            // A fifth of the letters hidden, by integer division, is tolerated, so with four
            // letters none may be hidden.
            if (hidden > letters / 5) return false;
            line = new Line { First = first, Along = along, Facing = facing, Up = up };
            return true;
        }
    }
}
