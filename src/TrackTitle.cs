using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZalveZo
{
    /// <summary>
    /// The track's own title, spelled out in big outlined neon letters
    /// (NeonFont) and set into the course's scenery.  Every world places it
    /// its own way (see TrackTitles.cs), falling back to a plain standing
    /// line of letters.
    ///
    /// Each sign carries a fault that makes its letters flicker and
    /// stutter, and a showcase camera pass that frames it.
    /// </summary>
    public partial class TrackTitle : MonoBehaviour
    {
        /// <summary>Middle of the sign.</summary>
        public Vector3 Centre { get; private set; }

        /// <summary>Tube thickness, per unit.</summary>
        private const float Stroke = 0.8f;

        /// <summary>Default depth of a letter's body, metres.</summary>
        private const float Depth = 3f;
        /// <summary>Space between letters, in units.</summary>
        private const float Gap = 1.6f;
        /// <summary>Advance per space, in units.</summary>
        private const float Space = 3f;
        /// <summary>Letter tubes have sixteen sides.</summary>
        private const int Sides = 16;
        /// <summary>
        /// Not read anywhere in this file.
        /// </summary>
        private const float Clear = 6f;

        /// <summary>The showcase pass: the camera flies from PassFrom to
        /// PassTo while looking from LookFrom along to LookTo.  Set per
        /// placement.</summary>
        public Vector3 PassFrom, PassTo, LookFrom, LookTo;
        /// <summary>The camera's up during the showcase pass.</summary>
        public Vector3 PassUp = Vector3.up;
        /// <summary>Field of view of the showcase pass, degrees.</summary>
        public float PassFov = 55f;
        /// <summary>
        /// The title from the most recent successful Build; OnDestroy clears it only if it still
        /// points at the destroyed sign.
        /// </summary>
        public static TrackTitle Current { get; private set; }

        private Fault fault;
        private int faulty;
        private float nextStutter;
        private float stutterStart;
        private float stutterEnd;
        private int stutterLetter;
        private int stutterSpan = 1;
        /// <summary>
        /// Index of the letter that stutters in the showcase; Build sets it once the letters exist.
        /// </summary>
        private int showcase;
        /// <summary>Per-frame motion of the letters, given unscaled time.</summary>
        private Action<float> animate;
        /// <summary>Extra dimming per letter and time.</summary>
        private Func<int, float, float> shade;
        /// <summary>Re-plans the showcase pass for signs that move.</summary>
        private Action planPass;

        /// <summary>
        /// Shared result buffers for all scenery queries, so none allocates. A query with more than
        /// 32 hits drops the rest, and each query overwrites the last one's results.
        /// </summary>
        private static readonly Collider[] overlaps = new Collider[32];
        private static readonly RaycastHit[] hits = new RaycastHit[32];
        /// <summary>Whether the sea counts as solid ground for placement.</summary>
        private static bool seaSolid = true;
        /// <summary>
        /// Tally of rejection reasons, keyed by reason text, until LogMisses reports and clears it.
        /// </summary>
        private static readonly Dictionary<string, int> misses = new Dictionary<string, int>();

        private void OnDestroy()
        {
            if (Current == this) Current = null;
        }

        /// <summary>Builds the course's title.  The scenery gets temporary
        /// mesh colliders (HoverCraft excluded) while placements are tested,
        /// and they are removed again afterwards.  Returns null when no
        /// placement put down any letter.</summary>
        public static TrackTitle Build(TrackSpline track, TrackDef def,
                                       WorldMaterials mats, Transform root)
        {
            // Colliders go on first so every placement test can see the scenery. The finally
            // removes them and restores seaSolid even if a placement throws, so neither outlasts
            // the build.
            var added = AddTempColliders(track, root);
            seaSolid = true;
            TrackTitle title = null;
            try { title = Styled(track, def, mats, root); }
            finally
            {
                foreach (var c in added) DestroyImmediate(c);
                seaSolid = true;
            }
            // A host with no letters is destroyed as well, so Current never points at an empty
            // sign.
            if (title == null || title.glyphs.Count == 0)
            {
                if (title != null) Destroy(title.gameObject);
                Debug.Log($"[ZalveZo] {def.Name}: no room for the title");
                return null;
            }
            // The showcase stutters a letter a little before the middle.
            title.showcase = Mathf.Clamp(Mathf.RoundToInt(title.glyphs.Count * 0.4f),
                                         0, title.glyphs.Count - 1);
            // Every letter starts fully lit.
            for (int i = 0; i < title.glyphs.Count; i++) title.Set(i, 1f);
            Current = title;
            var c0 = title.Centre;
            // faulty is 0 unless a placement called Faulty, and glyphs is non-empty here, so the
            // lookup is in range.
            Debug.Log($"[ZalveZo] {def.Name}: title round ({c0.x:F1},{c0.y:F1},{c0.z:F1}), " +
                      $"{title.glyphs.Count} letters, {title.fault} (letter {title.faulty + 1}, " +
                      $"{title.glyphs[title.faulty].C})");
            return title;
        }

        /// <summary>A host with its fault roll.</summary>
        private static TrackTitle Begin(Transform root, System.Random rng)
        {
            var go = new GameObject("TrackTitle");
            go.transform.SetParent(root, false);
            var title = go.AddComponent<TrackTitle>();
            // Next(4) yields 0 to 3, one per Fault value; a new Fault value would never be rolled
            // without changing this.
            title.fault = (Fault)rng.Next(4);
            return title;
        }

        /// <summary>Which letter the fault hits: an interior one when the
        /// word has more than two letters.</summary>
        private void Faulty(System.Random rng)
        {
            // With more than two letters this gives 1 to Count-2, never the first or last letter;
            // five letters give 1 to 3. Call it only after the letters are added.
            faulty = glyphs.Count > 2 ? 1 + rng.Next(glyphs.Count - 2) : 0;
        }

        /// <summary>Where each character starts, in units, with the
        /// whole word's run in total.</summary>
        private static float[] Offsets(string text, out float units)
        {
            var at = new float[text.Length];
            units = 0f;
            for (int i = 0; i < text.Length; i++)
            {
                at[i] = units;
                // A letter advances 5.6 units, which includes the trailing Gap. "AB" gives offsets
                // 0 and 5.6 and a run of 11.2 - 1.6 = 9.6.
                units += text[i] == ' ' ? Space : 5.6f;
            }
            units -= Gap;
            return at;
        }

        /// <summary>Rotation whose face looks along `facing`, with `up` kept
        /// as its up.</summary>
        private static Quaternion Facing(Vector3 facing, Vector3 up)
        {
            // The letter's lit face is built toward local -z, so forward is set to -facing to turn
            // that face along `facing`.
            return Quaternion.LookRotation(-facing, up);
        }

        /// <summary>One letter: its own body and its own lit face with its
        /// own colour.  `foot` is the glyph's origin; the letter's object
        /// sits at `pivot` (in units) from it, so it turns about that point.</summary>
        private Glyph AddLetter(char c, Vector3 foot, Quaternion rot, float unit,
                                Color colour, WorldMaterials mats,
                                float depth = Depth, Vector2 pivot = default)
        {
            // The object sits at the pivot, and the mesh is offset back by the same amount
            // (`local`), so the glyph's origin still lands on `foot`.
            var home = foot + rot * (Vector3)(pivot * unit);
            var pivotWorld = home;
            var go = new GameObject($"Title_{c}");
            go.transform.SetParent(transform, false);
            go.transform.SetPositionAndRotation(home, rot);

            var body = new MeshBuilder();
            var face = new MeshBuilder();
            var local = -(Vector3)(pivot * unit); // glyph origin, relative to the pivot
            foreach (var line in NeonFont.Glyph(c)) Letter(body, face, line, local, unit, depth);
            // The body shares the backing material. Each face gets its own copy so Set can change
            // one letter's emission without touching the others.
            body.Emit(go.transform, "Body", mats.SignBacking, true).isStatic = false;
            Material m = new Material(mats.SignBacking) { name = $"TitleFace_{c}" };
            face.Emit(go.transform, "Face", m, false).isStatic = false;
            var g = new Glyph { C = c, T = go.transform, Face = m, Colour = colour,
                                Home = pivotWorld, Rest = rot, Phase = glyphs.Count * 1.7f };
            glyphs.Add(g);
            return g;
        }

        /// <summary>Emits a builder as a prop riding under the glyph's own
        /// transform, marked non-static since it moves with the letter.</summary>
        private void Attach(Glyph g, MeshBuilder mb, Material m, string name, bool shadows = true)
        {
            var prop = mb.Emit(g.T, name, m, shadows);
            if (prop) prop.isStatic = false;
        }

        /// <summary>Peak emissive strength of a fully lit face.</summary>
        private float glow = 8f;

        /// <summary>The letters, in build order.</summary>
        private readonly List<Glyph> glyphs = new List<Glyph>();

        /// <summary>Lays one stroke of a glyph: a tube at each point and a bar
        /// between points, for the body and for the lit face in front.</summary>
        private static void Letter(MeshBuilder body, MeshBuilder face, Vector2[] line,
                                   Vector3 origin, float unit, float depth)
        {
            // The face sits in front along local -z, and the body reaches `depth` behind. The face
            // radius is 0.4 stroke against the body's 0.5, so the body rims it. At unit 1 that is
            // 0.32 against 0.4.
            Vector3 P(Vector2 q) => origin + new Vector3(q.x * unit, q.y * unit, 0f);
            float stroke = Stroke * unit;
            var toward = Vector3.back;
            for (int i = 0; i < line.Length; i++)
            {
                var a = P(line[i]);
                Cylinder(body, a - toward * depth, a, stroke * 0.5f, toward, Sides);
                Cylinder(face, a, a + toward * 0.06f, stroke * 0.4f, toward, Sides);
                if (i == line.Length - 1) break;
                var b = P(line[i + 1]);
                float len = Vector3.Distance(a, b);
                // Coincident points are skipped, since LookRotation needs a non-zero direction.
                if (len < 0.01f) continue;
                // The box's z runs along the stroke and its y toward the viewer, matching the size
                // order (stroke, depth, len).
                var rot = Quaternion.LookRotation((b - a) / len, toward);
                var mid = (a + b) * 0.5f;
                body.AddBox(mid - toward * (depth * 0.5f), rot, new Vector3(stroke, depth, len), 4f, true, default);
                face.AddBox(mid + toward * 0.03f, rot, new Vector3(stroke * 0.8f, 0.06f, len), 4f, true, default);
            }
        }

        /// <summary>A capped cylinder from `back` to `front` about `axis`.</summary>
        private static void Cylinder(MeshBuilder mb, Vector3 back, Vector3 front, float radius,
                                     Vector3 axis, int sides = Sides)
        {
            // Crossing with up vanishes for a vertical axis; normalized then gives zero, and right
            // is used instead.
            var u = Vector3.Cross(axis, Vector3.up).normalized;
            if (u.sqrMagnitude < 0.5f) u = Vector3.Cross(axis, Vector3.right).normalized;
            var v = Vector3.Cross(axis, u);
            for (int i = 0; i < sides; i++)
            {
                float a0 = i * Mathf.PI * 2f / sides;
                float a1 = (i + 1) * Mathf.PI * 2f / sides;
                var r0 = (u * Mathf.Cos(a0) + v * Mathf.Sin(a0)) * radius;
                var r1 = (u * Mathf.Cos(a1) + v * Mathf.Sin(a1)) * radius;
                Quad(mb, back + r0, front + r0, front + r1, back + r1, (r0 + r1).normalized);
                // The caps are wedges made as quads with a repeated corner; Quad picks their
                // winding.
                Quad(mb, front, front + r0, front + r1, front + r1, axis);
                Quad(mb, back, back + r1, back + r0, back + r0, -axis);
            }
        }

        /// <summary>A round bar between two points.</summary>
        private static void Rod(MeshBuilder mb, Vector3 from, Vector3 to, float radius, int sides = 8)
        {
            var span = to - from;
            if (span.sqrMagnitude < 0.0001f) return;
            Cylinder(mb, from, to, radius, span.normalized, sides);
        }

        /// <summary>A quad wound so that it faces along `n`.</summary>
        private static void Quad(MeshBuilder mb, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 n)
        {
            var edge = (d - a).sqrMagnitude > 1e-06f ? d - a : c - a;
            // Winding is chosen from the corners against `n`, so callers may list corners in
            // either order.
            if (Vector3.Dot(Vector3.Cross(b - a, edge), n) >= 0f)
            {
                mb.AddQuad(a, b, c, d, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero, n);
                return;
            }
            mb.AddQuad(a, d, c, b, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero, n);
        }

        /// <summary>An emissive material of the given colour.</summary>
        private static Material Glow(WorldMaterials mats, Color c, string name)
        {
            var m = new Material(mats.LaneLight) { name = name };
            m.SetColor("_EmissiveColor", c);
            return m;
        }

        /// <summary>Mesh colliders for every collider-less mesh near the
        /// course's first stretch, so placements can be tested against it.</summary>
        private static List<MeshCollider> AddTempColliders(TrackSpline track, Transform root)
        {
            // Only scenery within the first 900 m of the course, sampled every 50 m, plus a
            // 300/200/300 margin gets a collider. Placements beyond that do not see the rest.
            var bounds = new Bounds(track.FrameAt(0f).Position, Vector3.zero);
            for (float d = 0f; d <= 900f; d += 50f) bounds.Encapsulate(track.FrameAt(d).Position);
            bounds.Expand(new Vector3(300f, 200f, 300f));
            var added = new List<MeshCollider>();
            foreach (var mf in root.GetComponentsInChildren<MeshFilter>())
            {
                var r = mf.GetComponent<Renderer>();
                // Meshes that already collide are left alone, and nothing under a HoverCraft is
                // made solid.
                if (r == null || mf.sharedMesh == null || mf.GetComponent<Collider>() != null) continue;
                if (!r.bounds.Intersects(bounds) || mf.GetComponentInParent<HoverCraft>() != null) continue;
                var mc = mf.gameObject.AddComponent<MeshCollider>();
                mc.sharedMesh = mf.sharedMesh;
                added.Add(mc);
            }
            // This makes the new colliders visible to queries right away rather than after the
            // next physics step.
            Physics.SyncTransforms();
            return added;
        }

        /// <summary>Whether a collider counts as scenery: not a wall, water,
        /// the sea (unless solid) or a craft.</summary>
        private static bool Counts(Collider c)
        {
            var name = c.gameObject.name;
            // Scenery is filtered by object name, so renaming walls or water changes what blocks a
            // placement.
            if (name.StartsWith("Wall") || name.Contains("Water")) return false;
            if (!seaSolid && IsSea(c)) return false;
            return c.GetComponentInParent<HoverCraft>() == null;
        }

        private static bool IsSea(Collider c)
        {
            return c.gameObject.name == "Sea";
        }

        /// <summary>Whether the topmost surface under `p` is the sea; `y` is
        /// that surface's height.</summary>
        private static bool OpenWater(Vector3 p, out float y)
        {
            // The sea is checked here by name even while seaSolid is off, because Counts is not
            // used. The ray starts 300 m above p and reaches 600 m below it.
            y = float.MinValue;
            Collider top = null;
            int count = Physics.RaycastNonAlloc(p + Vector3.up * 300f, Vector3.down, hits, 900f,
                                                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                var c = hits[i].collider;
                if (c.gameObject.name.StartsWith("Wall") || c.GetComponentInParent<HoverCraft>() != null) continue;
                if (hits[i].point.y > y)
                {
                    y = hits[i].point.y;
                    top = c;
                }
            }
            return top != null && IsSea(top);
        }

        /// <summary>Whether scenery stands between two points.</summary>
        private static bool Blocked(Vector3 from, Vector3 to)
        {
            var span = to - from;
            int count = Physics.RaycastNonAlloc(from, span.normalized, hits, span.magnitude,
                                                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
                if (Counts(hits[i].collider)) return true;
            return false;
        }

        /// <summary>Whether scenery overlaps the box.</summary>
        private static bool Solid(Vector3 centre, Vector3 half, Quaternion rot)
        {
            int count = Physics.OverlapBoxNonAlloc(centre, half, overlaps, rot,
                                                   Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
                if (Counts(overlaps[i])) return true;
            return false;
        }

        /// <summary>Whether scenery overlaps the sphere.</summary>
        private static bool Solid(Vector3 centre, float radius)
        {
            int count = Physics.OverlapSphereNonAlloc(centre, radius, overlaps,
                                                      Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
                if (Counts(overlaps[i])) return true;
            return false;
        }

        /// <summary>Height of the highest scenery under `p` below `ceiling`,
        /// or NaN if there is none.</summary>
        private static float GroundUnder(Vector3 p, float ceiling, bool water = false)
        {
            float best = float.NaN;
            int count = Physics.RaycastNonAlloc(p + Vector3.up * 300f, Vector3.down, hits, 900f,
                                                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                var c = hits[i].collider;
                if (!Counts(c) && !(water && c.gameObject.name.Contains("Water"))) continue;
                // Surfaces at or above `ceiling` are ignored, so a caller can find ground under an
                // overhang. `water` also admits colliders named Water.
                if (hits[i].point.y >= ceiling) continue;
                if (float.IsNaN(best) || hits[i].point.y > best) best = hits[i].point.y;
            }
            return best;
        }

        /// <summary>How far `p` lies beyond the edge of the nearest road.</summary>
        private static float OffCourse(TrackSpline track, Vector3 p)
        {
            var f = track[track.ClosestIndex(p, -1, 50)];
            // The distance is measured in the road's own plane, minus the half width; a negative
            // value means p is over the road. At 12 m from the centre with a half width of 8, the
            // result is 4.
            return Vector3.ProjectOnPlane(p - f.Position, f.Up).magnitude - f.HalfWidth;
        }

        /// <summary>Counts a rejected placement; always false.</summary>
        private static bool Miss(string why)
        {
            // A new reason starts from 0. The false return lets a test end with `return
            // Miss(...)`.
            misses.TryGetValue(why, out int n);
            misses[why] = n + 1;
            return false;
        }

        private static void LogMisses(string what)
        {
            var parts = new List<string>();
            foreach (var kv in misses) parts.Add($"{kv.Key} {kv.Value}");
            Debug.Log("[ZalveZo] " + what + ": no place (" + string.Join(", ", parts) + ")");
            misses.Clear();
        }

        /// <summary>
        /// Fisher-Yates in place; the same array comes back.
        /// </summary>
        private static T[] Shuffle<T>(T[] items, System.Random rng)
        {
            for (int i = items.Length - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                T swap = items[j];
                items[j] = items[i];
                items[i] = swap;
            }
            return items;
        }

        /// <summary>Starts the showcase: plans the camera pass and has the
        /// showcase letter stutter a second in.</summary>
        public void Showcase()
        {
            // Unscaled time keeps the stutter running while the game's time scale is zero. It
            // starts 1 s in and lasts 1.2 s. The next random stutter follows 1.5 to 3 s after it.
            planPass?.Invoke();
            stutterLetter = showcase;
            stutterSpan = 1;
            stutterStart = Time.unscaledTime + 1f;
            stutterEnd = stutterStart + 1.2f;
            nextStutter = stutterEnd + UnityEngine.Random.Range(1.5f, 3f);
        }

        private void Set(int i, float level)
        {
            // Lerp clamps the level to 0..1, so 0 still leaves 2% of the colour and 1 reaches
            // `glow`.
            glyphs[i].Face.SetColor("_EmissiveColor", glyphs[i].Colour * Mathf.Lerp(0.02f, glow, level));
        }

        private void Update()
        {
            float now = Time.unscaledTime;
            animate?.Invoke(now);
            if (now >= nextStutter)
            {
                stutterStart = now;
                stutterEnd = now + UnityEngine.Random.Range(0.5f, 1.4f);
                float roll = UnityEngine.Random.value;
                // A roll under 0.15 dims the whole word (letter -1). Otherwise the roll sets how
                // many letters go out: 1, 2 above 0.6, or 3 above 0.85. A span that runs past the
                // last letter simply covers fewer.
                stutterLetter = roll < 0.15f ? -1 : UnityEngine.Random.Range(0, glyphs.Count);
                stutterSpan = roll > 0.85f ? 3 : roll > 0.6f ? 2 : 1;
                // The Stutter fault differs only in its shorter gaps between stutters.
                nextStutter = stutterEnd + (fault == Fault.Stutter
                    ? UnityEngine.Random.Range(0.6f, 1.8f)
                    : UnityEngine.Random.Range(1f, 2.5f));
            }
            bool stuttering = now >= stutterStart && now < stutterEnd;
            for (int i = 0; i < glyphs.Count; i++)
            {
                // Fast per-letter noise, offset 3.7 per letter so letters do not flicker together;
                // it is on 45% or less of the time.
                bool flick = Mathf.PerlinNoise(now * 9f, i * 3.7f) > 0.55f;
                float level = 1f;
                switch (fault)
                {
                    case Fault.Failing:
                        if (i == faulty)
                            level = Mathf.PerlinNoise(now * 0.9f, 5f) > 0.4f ? (flick ? 1f : 0.1f) : 1f;
                        break;
                    case Fault.Breathing:
                        // Each letter swings between 0.6 and 1.0, lagging its neighbour by 0.5
                        // rad.
                        level = 0.8f + 0.2f * Mathf.Sin(now * 1.6f + i * 0.5f);
                        break;
                    case Fault.Dead:
                        if (i == faulty)
                            level = Mathf.PerlinNoise(now * 3f, 9f) > 0.8f && flick ? 0.6f : 0f;
                        break;
                }
                if (stuttering)
                {
                    if (stutterLetter < 0) level *= flick ? 1f : 0.25f;
                    else if (i >= stutterLetter && i < stutterLetter + stutterSpan && !flick) level = 0f;
                }
                // Placement shading multiplies on top of the fault and stutter.
                if (shade != null) level *= shade(i, now);
                Set(i, level);
            }
        }

        /// <summary>A line of letters beside the course at distance `d`:
        /// `first` is where the word starts, `along` the reading direction,
        /// `level` the way the letters face (toward the road), `start` the
        /// spot beside the road.</summary>
        private static void LineFrom(TrackSpline track, float d, int side, float setback, float length,
                                     float turn, out Vector3 first, out Vector3 along,
                                     out Vector3 level, out Vector3 start)
        {
            var f = track.FrameAt(d);
            // `side` is used as a sign, so flipping it mirrors the turn, the setback and the
            // facing.
            var dir = Flat(track.FrameAt(d + length).Position - f.Position);
            dir = Quaternion.AngleAxis(turn * side, Vector3.up) * dir;
            level = -Vector3.Cross(Vector3.up, dir) * side;
            start = f.Position + Flat(f.Right) * side * (f.HalfWidth + setback);
            along = -dir * side;
            // Either side ends with first + along * length at the other end, so both cover the
            // same stretch of road.
            first = side < 0 ? start : start + dir * length;
        }

        /// <summary>A pass alongside a straight sign, tried from the farthest
        /// setback in until one is clear.</summary>
        private void PassBeside(Vector3 firstMid, Vector3 along, Vector3 level, float length,
                                float[] backs, float rise0, float rise1, float room = 3f)
        {
            var lastMid = firstMid + along * length;
            Centre = Vector3.Lerp(firstMid, lastMid, 0.5f);
            LookFrom = firstMid + along * (length * 0.3f);
            LookTo = lastMid;
            // If no setback is clear, the last one tried stays as the pass.
            foreach (float back in backs)
            {
                PassFrom = firstMid - along * 25f + level * back + Vector3.up * rise0;
                PassTo = lastMid + along * 8f + level * (back * 0.8f) + Vector3.up * rise1;
                if (PassClear(room)) return;
            }
        }

        /// <summary>A pass along a standing line of letters.</summary>
        private void PassAlong(Line line, float length, float h)
        {
            var outward = Flat(line.Facing);
            var firstMid = line.First + line.Up * (h * 0.5f);
            var lastMid = firstMid + line.Along * length;
            LookFrom = firstMid + line.Along * (length * 0.35f);
            LookTo = lastMid;
            // Setbacks run from far to near; if none is clear, the 18 m pass stays.
            foreach (float back in new[] { 70f, 55f, 45f, 35f, 26f, 18f })
            {
                PassFrom = firstMid - line.Along * 30f + outward * back + Vector3.up * (h * 0.15f);
                PassTo = lastMid + line.Along * 10f + outward * (back * 0.75f) + Vector3.up * (h * 0.35f);
                if (PassClear(4f)) return;
            }
        }

        /// <summary>Whether the camera has `room` all along the pass and
        /// sees its target at each step.</summary>
        private bool PassClear(float room = 4f)
        {
            // Nine samples, at t = 0, 0.125, and so on up to 1.
            for (int i = 0; i <= 8; i++)
            {
                float t = i / 8f;
                var eye = Vector3.Lerp(PassFrom, PassTo, t);
                if (Solid(eye, room)) return false;
                var target = Vector3.Lerp(LookFrom, LookTo, t);
                // The sight line stops 4 m short of the target so surfaces at the sign itself do
                // not count as blocking.
                if (Blocked(eye, target - (target - eye).normalized * 4f)) return false;
            }
            return true;
        }

        /// <summary>A direction flattened onto the ground.</summary>
        private static Vector3 Flat(Vector3 v)
        {
            // A vertical vector flattens to zero.
            return Vector3.ProjectOnPlane(v, Vector3.up).normalized;
        }

        // TrackTitle; the built themes live in TrackTitles.cs
    }
}
