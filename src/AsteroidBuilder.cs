/*
 * Builds an asteroid-belt scene around a straight causeway and a spinning ring station past its
 * far end, with a banded gas-giant texture for the sky. Build runs a fixed sequence of placement
 * passes. Every pass draws from the shared rng, so reordering the calls or adding a draw moves
 * every later object. Static rocks go into the shared material batches. Spinning, blinking or
 * moving parts are emitted as separate objects marked non-static so their components can animate
 * them. Placement keeps rocks clear of the line and the depot using FromCauseway and the depot
 * position fixed in the constructor.
 */
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace ZalveZo
{
    /// <summary>
    /// The Belt: a causeway through noise-deformed asteroids, with drilling rigs, ore haulers,
    /// a rotating depot at the end of the line and Jupiter in the sky.
    /// </summary>
    public class AsteroidBuilder : TracksideBuilder
    {
        /// <summary>
        /// Passed to Finish once all passes have requested their lights.
        /// </summary>
        private const int MaxLights = 240;
        /// <summary>
        /// Degrees. Both values are also reused as plain numbers elsewhere: 180 as the first
        /// close-rock distance and the latitude scale, and 22 as the minimum hauler speed and the
        /// depot sign height.
        /// </summary>
        private const float SunBearing = 180f, SunElevation = 22f;
        private readonly TrackDef def;
        private readonly Material rock, darkRock, warning;
        /// <summary>
        /// Centre of the depot ring, set once in the constructor. BuildAsteroids reads it to keep
        /// rocks away, so it must exist before any pass runs.
        /// </summary>
        private readonly Vector3 depot;
        private const float DepotRadius = 220f;

        public AsteroidBuilder(TrackSpline track, WorldMaterials mats, Transform parent, TrackDef def)
            : base(track, mats, parent, def.Seed, "Belt")
        {
            this.def = def;
            // The crest and scree track materials are copied before recolouring, so the darker
            // rock tint and stronger normals do not change the track's own surfaces.
            Material m = new Material(TrackSurface.MaterialFor(TrackZone.Crest, mats));
            m.name = "Asteroid";
            this.rock = m;
            rock.SetColor("_BaseColor", new Color(0.24f, 0.22f, 0.2f));
            rock.SetFloat("_NormalScale", 1.6f);
            Material m2 = new Material(TrackSurface.MaterialFor(TrackZone.Scree, mats));
            m2.name = "AsteroidDark";
            this.darkRock = m2;
            darkRock.SetColor("_BaseColor", new Color(0.13f, 0.12f, 0.11f));
            darkRock.SetFloat("_NormalScale", 1.6f);
            this.warning = Glow(new Color(1f, 0.05f, 0.03f) * 40f);
            // The depot sits 450 units beyond the track's last distance and 90 units up, on the
            // same z axis the causeway runs along.
            depot = new Vector3(0f, 90f, track.LastDistance + 450f);
        }

        public void Build()
        {
            AimSun();
            BuildAsteroids();
            BuildTumblers();
            BuildCloseRocks();
            BuildCausewayLights();
            BuildChaseLights();
            BuildHaulers();
            BuildDepot();

            SpaceSky sky = SpaceSky.Build(root, mats, def.Seed, 4000);
            sky.AddTexturedPlanet("Jupiter", 35f, 18f, 1500f, JupiterTexture(), 3f);
            sky.AddSun(SunBearing, SunElevation, 55f, new Color(1f, 0.96f, 0.88f));

            Finish(MaxLights);
        }

        private void AimSun()
        {
            // A negative x rotation tilts forward upward, so this is the unit vector pointing
            // toward the sun. The same bearing and elevation go to the sky sun in Build, which
            // keeps the light and the visible disc aligned.
            Vector3 sun = Quaternion.Euler(-SunElevation, SunBearing, 0f) * Vector3.forward;
            foreach (Light l in Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
            {
                // Only the first directional light returned is aimed. The search is unsorted, so
                // with several directional lights which one turns is not fixed, and with none
                // nothing changes.
                if (l.type == LightType.Directional)
                {
                    l.transform.rotation = Quaternion.LookRotation(-sun);
                    return;
                }
            }
        }

        // ------------------------------------------------------------------
        // Rocks: a sphere pushed out and in by layered noise, with craters
        // and raised rims cut into it.

        /// <summary>
        /// Emits one noise-deformed rock and returns the same deformation as a field, so that
        /// whatever is later placed on it (a rig) can land on the actual surface.
        /// </summary>
        private System.Func<Vector3, Vector3> Lump(MeshBuilder mb, Vector3 c, float size)
        {
            // Random orientation, a per-axis squash (x is kept at 1, y and z shrink to 0.6–0.95
            // and 0.5–0.85) and a noise offset make each rock distinct. All three are captured by
            // the returned closure.
            Quaternion rot = Quaternion.Euler(Range(0f, 360f), Range(0f, 360f), Range(0f, 360f));
            Vector3 st = new Vector3(1f, Range(0.6f, 0.95f), Range(0.5f, 0.85f));
            Vector3 seed = new Vector3(Range(0f, 100f), Range(0f, 100f), Range(0f, 100f));
            (Vector3 d, float ang, float depth)[] craters = new (Vector3, float, float)[size < 10f ? 0 : rng.Next(2, 7)];
            // Rocks under size 10 get no craters. Each crater is a random unit direction, an
            // angular radius in radians and a depth relative to the unit radius.
            for (int i = 0; i < craters.Length; i++)
            {
                craters[i] = (new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)).normalized,
                              Range(0.18f, 0.5f), Range(0.05f, 0.13f));
            }

            // Radius multiplier for a unit direction. Three noise octaves keep it near 1, roughly
            // ±0.4. Then each crater carves a bowl inside its angular radius and adds a sine bump
            // just outside it.
            float Height(Vector3 d)
            {
                Vector3 p = d * 1.4f + seed;
                float h = 1f + Noise3(p) * 0.55f + Noise3(p * 2.7f) * 0.2f + Noise3(p * 7f) * 0.05f;
                foreach ((Vector3 cd, float ang, float depth) in craters)
                {
                    // a is the angle to the crater centre over the crater radius. For depth 0.1:
                    // at a = 0 the height drops by 0.1, at a = 0.5 by 0.075, and at a = 1.3 the
                    // rim peaks at +0.04. The bump returns to zero at a = 1.6.
                    float a = Mathf.Acos(Mathf.Clamp(Vector3.Dot(d, cd), -1f, 1f)) / ang;
                    if (a < 1f) h -= depth * (1f - a * a);
                    else if (a < 1.6f) h += depth * 0.4f * Mathf.Sin((a - 1f) / 0.6f * Mathf.PI);   // raised rim
                }
                return h;
            }
            // Half of size is the base radius. The radial offset is applied first, then the squash
            // and rotation, then the move to the centre c.
            Vector3 Vert(Vector3 d) => c + rot * Vector3.Scale(d * (size * 0.5f * Height(d)), st);
            Quaternion unturn = Quaternion.Inverse(rot);
            // Undoes the rotation and divides by the squash before calling Vert. Vert then
            // reapplies both, so the returned point lies exactly on the ray from c along dir, at
            // the rock's real surface.
            Vector3 Local(Vector3 dir)
            {
                Vector3 d = unturn * dir;
                return Vert(new Vector3(d.x / st.x, d.y / st.y, d.z / st.z).normalized);
            }

            // Cube sphere: six patches of quads, projected onto the sphere and then onto the rock.
            int div = Mathf.Clamp(Mathf.RoundToInt(size / 9f), 3, 14);
            // Each entry is a face normal and two in-face axes. Some triples are left-handed,
            // which is why the triangle winding is decided per quad below.
            foreach ((Vector3 n, Vector3 u, Vector3 v) in new (Vector3, Vector3, Vector3)[]
            {
                (Vector3.right, Vector3.up, Vector3.forward), (Vector3.left, Vector3.up, Vector3.back),
                (Vector3.up, Vector3.forward, Vector3.right), (Vector3.down, Vector3.forward, Vector3.left),
                (Vector3.forward, Vector3.up, Vector3.left), (Vector3.back, Vector3.up, Vector3.right)
            })
            {
                // Every patch adds (div+1)² vertices. Div is size/9 clamped to 3–14, so a size-45
                // rock gets 36 vertices per patch. Indices below are offsets from this start.
                int start = mb.Vertices.Count;
                for (int j = 0; j <= div; j++)
                    for (int i = 0; i <= div; i++)
                    {
                        float s = -1f + 2f * i / div, t = -1f + 2f * j / div;
                        Vector3 sp = (n + u * s + v * t).normalized;
                        Vector3 p = Vert(sp);
                        // Any vector not parallel to sp gives a tangent. Up is swapped for right
                        // near the poles, where the cross product with up would shrink toward
                        // zero.
                        Vector3 tangent = Vector3.Cross(sp, Mathf.Abs(sp.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
                        Vector3 bitangent = Vector3.Cross(sp, tangent);
                        // The normal comes from the deformed surface, stepping 0.01 along two
                        // tangents, so craters and noise are shaded. The dot test flips it when
                        // the cross product happens to point inward.
                        Vector3 normal = Vector3.Cross(Vert((sp + tangent * 0.01f).normalized) - p,
                                                       Vert((sp + bitangent * 0.01f).normalized) - p).normalized;
                        if (Vector3.Dot(normal, p - c) < 0f) normal = -normal;
                        mb.Vertices.Add(p);
                        mb.Normals.Add(normal);
                        // UVs scale with rock size: at size 24 the factor is 1.3, so a patch spans
                        // ±1.3 texture repeats and texel density stays similar across rock sizes.
                        mb.UVs.Add(new Vector2(s, t) * (size * 0.5f * 1.3f / 12f));
                    }
                for (int j = 0; j < div; j++)
                    for (int i = 0; i < div; i++)
                    {
                        // a, b, cc and d are the quad corners: a and b along i, cc and d one row
                        // up.
                        int a = start + j * (div + 1) + i, b = a + 1, cc = a + (div + 1), d = cc + 1;
                        Vector3 cnz = mb.Vertices[a];
                        // Whether the quad's cross product points away from the centre decides
                        // which of the two triangle orders is used, so every patch ends up facing
                        // the same way relative to c.
                        bool outward = Vector3.Dot(Vector3.Cross(mb.Vertices[cc] - cnz, mb.Vertices[d] - cnz), cnz - c) > 0f;
                        if (outward) { mb.Triangles.Add(a); mb.Triangles.Add(cc); mb.Triangles.Add(d);
                                       mb.Triangles.Add(a); mb.Triangles.Add(d); mb.Triangles.Add(b); }
                        else         { mb.Triangles.Add(a); mb.Triangles.Add(d); mb.Triangles.Add(cc);
                                       mb.Triangles.Add(a); mb.Triangles.Add(b); mb.Triangles.Add(d); }
                    }
            }
            // The closure keeps the captured rotation, squash, seed and craters, so later rng
            // draws do not change the surface it reports.
            return Local;
        }

        private static float Noise3(Vector3 p)
        {
            // Averages three 2D Perlin samples taken on differently offset axis pairs and centres
            // the result on zero, giving a cheap 3D-like value.
            return (Mathf.PerlinNoise(p.x, p.y) + Mathf.PerlinNoise(p.y + 31.7f, p.z)
                  + Mathf.PerlinNoise(p.z + 57.3f, p.x + 13.1f)) / 3f - 0.5f;
        }

        private float FromCauseway(Vector3 p)
        {
            float zc = Mathf.Clamp(p.z, track.FirstDistance, track.LastDistance);
            // Adds the distance from the z axis to how far p lies past either end of the
            // causeway's distance range. Beyond the ends this sum is at least the straight-line
            // distance to the segment end.
            return new Vector2(p.x, p.y).magnitude + Mathf.Abs(p.z - zc);
        }

        private void BuildAsteroids()
        {
            int count = 0, rigs = 0;
            // Stops after 520 rocks or 1400 attempts, whichever comes first, so rejections can
            // leave fewer rocks.
            for (int tries = 0; tries < 1400 && count < 520; tries++)
            {
                // Cubing a uniform value skews sizes small: 0.5 becomes 0.125, giving size 23.5.
                // Only values near 1 reach the 160 maximum.
                float r = Mathf.Lerp(4f, 160f, Mathf.Pow((float)rng.NextDouble(), 3f));
                Vector3 p = new Vector3(Range(-1800f, 1800f), Range(-700f, 700f), Range(-700f, 3400f));
                // The clearance grows with size, so a larger rock must sit farther from the line
                // and from the depot ring.
                if (FromCauseway(p) < r + 45f) continue;
                if ((p - depot).magnitude < DepotRadius + r + 60f) continue;
                System.Func<Vector3, Vector3> rockField = Lump(batches.For(Chance(0.6) ? rock : darkRock), p, r);
                count++;
                // Rigs go only on rocks bigger than 40 that lie within 600 of the line, with at
                // most 14 in total.
                if (r > 40f && FromCauseway(p) < 600f && rigs < 14)
                {
                    rigs++;
                    BuildRig(p, rockField);
                }
            }
            UnityEngine.Debug.Log($"[ZalveZo] Belt: {count} asteroids, {rigs} rigs.");
        }

        /// <summary>Gantry, concrete pad and a spinning drill. The pad sits on the rock's surface.</summary>
        private void BuildRig(Vector3 p, System.Func<Vector3, Vector3> surface)
        {
            // Despite the name, this points from the rock centre toward the z axis at the same z,
            // so the rig faces the causeway.
            Vector3 outward = (new Vector3(0f, 0f, p.z) - p).normalized;
            // The pad is sunk 1.5 units into the sampled surface so its base does not float over
            // bumps.
            Vector3 padC = surface(outward) - outward * 1.5f;
            // The tower height from the pad to the apex equals the pad's distance from the rock
            // centre.
            float span = (padC - p).magnitude * 2f;
            // Falls back to world right when the facing direction is nearly vertical, where the
            // cross product with up would be close to zero.
            Vector3 side = Vector3.Cross(outward, Vector3.up).sqrMagnitude > 0.01f ? Vector3.Cross(outward, Vector3.up).normalized : Vector3.right;
            Vector3 up = Vector3.Cross(side, outward).normalized;

            int colour = rng.Next(mats.Neon.Length);
            Vector3 apex = padC + outward * (span * 0.5f);
            for (int i = 0; i < 4; i++)
            {
                // The four feet sit at ±4 along side and up around the pad centre. Their beams
                // meet the apex only to within 20% of that spread.
                Vector3 foot = padC + (side * (i % 2 == 0 ? -1f : 1f) + up * (i < 2 ? -1f : 1f)) * 4f;
                batches.For(mats.Metal).AddBeam(foot, apex + (foot - padC) * 0.2f, 0.5f, up);
            }
            // Cross frames at 0.2, 0.4, 0.6 and 0.8 of the height narrow from 6.72 to about 2.9
            // wide.
            for (float f = 0.2f; f < 0.95f; f += 0.2f)
            {
                Vector3 post = Vector3.Lerp(padC, apex, f);
                float w = Mathf.Lerp(8f, 1.6f, f);
                batches.For(mats.Metal).AddBox(post, Quaternion.LookRotation(outward, up), new Vector3(w, w, 0.4f), 1f, bottom: true);
            }
            batches.For(mats.Concrete).AddBox(padC, Quaternion.LookRotation(outward, up), new Vector3(16f, 16f, 1.2f), 4f, bottom: true);

            MeshBuilder drillMb = new MeshBuilder();
            drillMb.AddBox(Vector3.zero, Quaternion.identity, new Vector3(5f, 5f, 2f), 1f);
            // A second box turned 45° gives the drill head an eight-pointed profile.
            drillMb.AddBox(Vector3.zero, Quaternion.Euler(0f, 0f, 45f), new Vector3(5f, 5f, 2f), 1f);
            GameObject drill = drillMb.Emit(root, "Drill", mats.Metal, shadows: true);
            // Non-static because the Spinner added below turns it every frame.
            drill.isStatic = false;
            drill.transform.SetPositionAndRotation(padC + outward * 2f, Quaternion.LookRotation(outward, up));
            Spinner spin = drill.AddComponent<Spinner>();
            spin.Axis = outward;
            spin.DegreesPerSecond = 90f;

            MeshBuilder lampMb = new MeshBuilder();
            lampMb.AddBox(apex + outward * 1.2f, Quaternion.identity, new Vector3(2.2f, 2.2f, 2.2f), 1f);
            lampMb.Emit(root, "RigBeacon", warning, shadows: false).AddComponent<Blink>().Period = Range(1.4f, 2.4f);
            // The neon bar is 16 units long, matching the pad width, and is drawn in the unlit
            // batches.
            unlitBatches.For(mats.Neon[colour]).AddBeam(padC + side * 8f + outward * 0.8f, padC - side * 8f + outward * 0.8f, 0.5f, up);
            AddSignPanel(padC + outward * 3f + up * 12f, outward, GlyphAtlas.Pick(RigWords, 10, rng), Range(2f, 3.5f), colour);
            RequestLight(padC + outward * 10f, mats.NeonColors[colour], 40000f, 70f, true, true);
        }

        // ------------------------------------------------------------------
        // Tumblers, close rocks, the causeway

        private void BuildTumblers()
        {
            for (int i = 0; i < 36; i++)
            {
                float r = Range(8f, 35f);
                // Only about 36 tumblers at most: draws that land too close to the line are
                // skipped, not retried.
                Vector3 p = new Vector3((Chance(0.5) ? 1f : -1f) * Range(60f, 260f), Range(-120f, 140f), Range(-100f, track.LastDistance));
                if (FromCauseway(p) < r + 40f) continue;
                MeshBuilder mb = new MeshBuilder();
                // Built at the origin in its own mesh so the Spinner turns it about its own
                // centre. The transform then moves it into place. The surface field is not needed
                // here.
                Lump(mb, Vector3.zero, r);
                GameObject o = mb.Emit(root, "Tumbler", Chance(0.5) ? rock : darkRock, shadows: true);
                o.isStatic = false;
                o.transform.position = p;
                Spinner s = o.AddComponent<Spinner>();
                s.Axis = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)).normalized;
                s.DegreesPerSecond = Range(4f, 16f);
            }
        }

        private void BuildCloseRocks()
        {
            int side = rng.Next(2) * 2 - 1;
            // Starts at distance 180 and steps 110–190 units, stopping 100 short of the end.
            for (float s = SunBearing; s < track.LastDistance - 100f; s += Range(110f, 190f))
            {
                TrackFrame near = track.FrameAt(s);
                // No close rocks between distances 880 and 1520.
                if (s > 880f && s < 1520f) continue;
                // With 70% chance the rock switches sides, so runs on one side are short.
                side = Chance(0.7) ? -side : side;
                float r = Range(14f, 34f);
                // Set beside the line, far enough that the line passes the rock rather than threading through it.
                Vector3 p = new Vector3(side * (near.HalfWidth + r * 1.25f + Range(6f, 20f)), Range(-r * 0.6f, r * 0.8f), s);
                // The close-rock z is the track distance s itself.
                Lump(batches.For(Chance(0.5) ? rock : darkRock), p, r);
            }
        }

        private void BuildCausewayLights()
        {
            // Side and colour advance on every step, Tube frames included, so each post keeps the
            // same side and colour whether or not its neighbours are skipped.
            int side = 1, colour = 0;
            for (float s = track.FirstDistance + 15f; s < track.LastDistance - 10f; s += 48f, colour++)
            {
                TrackFrame f = track.FrameAt(s);
                side = -side;
                if (f.Zone == TrackZone.Tube) continue;
                int c = colour % mats.NeonColors.Length;
                Vector3 foot = f.Lateral(side * (f.HalfWidth + 1.2f), 0f);
                Vector3 head = foot + f.Up * 9f;
                // The pole starts 1.5 below the frame and rises 9 above it, with the lamp at its
                // head.
                batches.For(mats.Metal).AddBeam(foot - f.Up * 1.5f, head, 0.22f, f.Forward);
                // The lamp and its light are moved 1.3 and 1.4 along f.Right, opposite to the
                // pole's side offset.
                unlitBatches.For(mats.Neon[c]).AddBox(head - f.Right * side * 1.3f, Quaternion.LookRotation(f.Forward, f.Up),
                                                      new Vector3(0.3f, 0.12f, 1.8f), 1f);
                RequestLight(head - f.Right * side * 1.4f - f.Up * 0.8f, mats.NeonColors[c], 11000f, 32f, true, true);
            }
        }

        /// <summary>Two chase rows along the line, split into eight groups.</summary>
        private void BuildChaseLights()
        {
            const int groups = 8;
            MeshBuilder[] gm = new MeshBuilder[groups];
            for (int g = 0; g < groups; g++) gm[g] = new MeshBuilder();
            int i = 0;
            // i counts every 12-unit step, skipped ones included, so group membership cycles by
            // position along the line.
            for (float s = track.FirstDistance + 6f; s < track.LastDistance; s += 12f, i++)
            {
                TrackFrame f = track.FrameAt(s);
                if (f.Zone == TrackZone.Tube) continue;
                foreach (int side in new[] { -1, 1 })
                    gm[i % groups].AddBox(f.Lateral(side * (f.HalfWidth + 2.6f), 0f) + f.Up * 0.9f,
                                          Quaternion.LookRotation(f.Forward, f.Up),
                                          new Vector3(1.2f, 1.2f, 3f), 1f);
            }
            // Each group becomes one renderer, so ChaseLights only needs eight references to drive
            // the pattern.
            ChaseLights chase = new GameObject("ChaseLights").AddComponent<ChaseLights>();
            chase.transform.SetParent(root, false);
            chase.Groups = new Renderer[groups];
            for (int g = 0; g < groups; g++)
                chase.Groups[g] = gm[g].Emit(chase.transform, "ChaseGroup", mats.Neon[g % mats.Neon.Length], shadows: false).GetComponent<Renderer>();
        }

        // ------------------------------------------------------------------
        // Ore haulers: box barges drifting across the line.

        private void BuildHaulers()
        {
            // Z positions where the three haulers cross the line.
            float[] runLines = { 650f, 1750f, 2700f };
            for (int i = 0; i < runLines.Length; i++)
            {
                GameObject h = new GameObject("OreHauler");
                h.transform.SetParent(root, false);

                MeshBuilder hull = new MeshBuilder();
                hull.AddBox(Vector3.zero, Quaternion.identity, new Vector3(9f, 7f, 70f), 4f);          // keel
                // The bridge box runs from z 28 to 38 at the bow. The window strip at 38.1 lies
                // just in front of its face.
                hull.AddBox(new Vector3(0f, 3f, 33f), Quaternion.identity, new Vector3(12f, 8f, 10f), 4f); // bridge block
                for (int c = 0; c < 6; c++)                                                            // ore hoppers
                    hull.AddBox(new Vector3(0f, 6f, -26f + c * 9f), Quaternion.identity,
                                new Vector3(Range(7f, 9f), Range(4f, 6f), 8f), 2f);
                hull.Emit(h.transform, "HaulerHull", mats.Metal, shadows: true).isStatic = false;

                MeshBuilder eng = new MeshBuilder();
                foreach (float x in new[] { -2.6f, 2.6f })
                    eng.AddBox(new Vector3(x, 0f, -35.4f), Quaternion.identity, new Vector3(3.6f, 3.6f, 0.4f), 1f);
                // Haulers take every second neon colour, so the three differ when the palette is
                // large enough.
                eng.Emit(h.transform, "HaulerEngines", Glow(mats.NeonColors[(i * 2) % mats.NeonColors.Length] * 60f), shadows: false).isStatic = false;

                MeshBuilder win = new MeshBuilder();
                win.AddBox(new Vector3(0f, 4f, 38.1f), Quaternion.identity, new Vector3(10f, 1.2f, 0.2f), 1f);
                win.Emit(h.transform, "HaulerWindows", mats.LaneLight, shadows: false).isStatic = false;

                foreach (Vector3 bp in new[] { new Vector3(-4.6f, 0f, 30f), new Vector3(4.6f, 0f, 30f), new Vector3(0f, 4f, -34f) })
                {
                    MeshBuilder lamp = new MeshBuilder();
                    lamp.AddBox(bp, Quaternion.identity, new Vector3(0.9f, 0.9f, 0.9f), 1f);
                    GameObject l = lamp.Emit(h.transform, "HaulerLamp", warning, shadows: false);
                    l.isStatic = false;
                    l.AddComponent<Blink>().Period = 1.3f;
                }

                Hauler hauler = h.AddComponent<Hauler>();
                // Even and odd haulers cross in opposite directions, from −900 to +900 in x or the
                // reverse.
                float side = i % 2 == 0 ? 1f : -1f;
                hauler.From = new Vector3(-side * 900f, Range(70f, 140f), runLines[i]);
                hauler.To = new Vector3(side * 900f, hauler.From.y + Range(-30f, 30f), runLines[i] + Range(-150f, 150f));
                // Speed 22–32.
                hauler.Speed = Range(SunElevation, 32f);
                hauler.Phase = Range(0.3f, 0.6f);
            }
        }

        private void BuildDepot()
        {
            // Point at angle n and radius v in the xy plane, relative to the depot centre.
            Vector3 R(float n, float v) => new Vector3(Mathf.Cos(n) * v, Mathf.Sin(n) * v, 0f);
            GameObject o = new GameObject("CeresDepot");
            o.transform.SetParent(root, false);
            o.transform.position = depot;

            MeshBuilder ring = new MeshBuilder(), portals = new MeshBuilder();
            MeshBuilder[] spokes = new MeshBuilder[3];
            for (int i = 0; i < spokes.Length; i++) spokes[i] = new MeshBuilder();
            // With 48 segments at radius 220 each chord is about 28.8 long. The extra 0.5 overlaps
            // neighbours so no gaps show.
            int seg = 48;
            for (int i = 0; i < seg; i++)
            {
                float a1 = i * Mathf.PI * 2f / seg, a2 = (i + 1) * Mathf.PI * 2f / seg;
                Vector3 mid = R((a1 + a2) * 0.5f, DepotRadius), up = mid.normalized;
                // Each box's local z follows the chord and its local y points outward, so the 30
                // by 22 section is 30 deep along world z and 22 thick radially.
                Quaternion ro = Quaternion.LookRotation((R(a2, DepotRadius) - R(a1, DepotRadius)).normalized, up);
                float len = (R(a2, DepotRadius) - R(a1, DepotRadius)).magnitude + 0.5f;
                ring.AddBox(mid, ro, new Vector3(30f, 22f, len), 6f);
                foreach (float off in new[] { -6f, -2f, 2f, 6f })
                    portals.AddBox(mid + up * off - Vector3.forward * 15.1f, ro, new Vector3(0.2f, 1.6f, len * 0.7f), 1f);
                // The bands sit just outside the 22-thick ring on both faces. The inner face uses
                // the next group, so the three colours are staggered between outer and inner
                // bands.
                spokes[i % 3].AddBox(mid + up * 11.4f, ro, new Vector3(31f, 1.2f, len), 1f);
                spokes[(i + 1) % 3].AddBox(mid - up * 11.4f, ro, new Vector3(31f, 1.2f, len), 1f);
            }
            for (int s = 0; s < 4; s++)
            {
                float a = s * Mathf.PI / 2f + Mathf.PI / 4f;
                Vector3 dir = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                // Four diagonal spokes run from radius 40 to 211, ending inside the ring, whose
                // inner face is at 209.
                ring.AddBeam(dir * 40f, dir * (DepotRadius - 9f), 8f, Vector3.forward);
            }
            // The core at the hub.
            ring.AddBox(Vector3.zero, Quaternion.identity, new Vector3(84f, 84f, 60f), 6f);
            ring.Emit(o.transform, "DepotHull", mats.Metal, shadows: true).isStatic = false;
            portals.Emit(o.transform, "DepotWindows", mats.LaneLight, shadows: false).isStatic = false;
            // Band colours: cyan rail, magenta rail and one random neon.
            Material[] bands = { mats.RailCyan, mats.RailMagenta, mats.Neon[rng.Next(mats.Neon.Length)] };
            for (int s = 0; s < spokes.Length; s++)
                spokes[s].Emit(o.transform, "DepotBand", bands[s], shadows: false).isStatic = false;
            // Everything under the depot object turns 4° per second about z.
            o.AddComponent<Spinner>().Axis = Vector3.forward;
            o.GetComponent<Spinner>().DegreesPerSecond = 4f;

            MeshBuilder bay = new MeshBuilder();
            // The bay wall, sign and light are parented to root, not the depot, so they stay still
            // while the ring turns. The wall is 0.4 in front of the core's face at −30.
            bay.AddBox(depot - Vector3.forward * 30.4f - Vector3.up * 14f, Quaternion.identity, new Vector3(48f, 26f, 0.3f), 1f);   // bay light wall
            bay.Emit(root, "DockingBay", mats.LaneLight, shadows: false);
            AddSignPanel(depot - Vector3.forward * 31f + Vector3.up * SunElevation, -Vector3.forward,
                         "CERES DEPOT", 6.5f, rng.Next(mats.Neon.Length));
            RequestLight(depot - Vector3.forward * 60f, mats.NeonColors[0], 400000f, 260f, true, true);
        }

        // ------------------------------------------------------------------

        private Material Glow(Color c)
        {
            // The material is copied, so setting its emissive colour leaves the shared lane-light
            // material unchanged. Brightness comes from the colour's scale, such as ×40 for
            // warning.
            Material g = new Material(mats.LaneLight);
            g.name = "BeltGlow";
            g.SetColor("_EmissiveColor", c);
            return g;
        }

        /// <summary>
        /// Jupiter: latitude bands with noisy, wobbling edges and the Great Red Spot.
        /// </summary>
        private static Texture2D JupiterTexture()
        {
            (float lat, Color c)[] bands =
            {
                (-90f, new Color(0.46f, 0.43f, 0.40f)), (-60f, new Color(0.60f, 0.55f, 0.48f)),
                (-48f, new Color(0.78f, 0.74f, 0.66f)), (-40f, new Color(0.64f, 0.56f, 0.47f)),
                (-32f, new Color(0.80f, 0.76f, 0.68f)), (-27f, new Color(0.66f, 0.52f, 0.40f)),
                (-17f, new Color(0.86f, 0.83f, 0.76f)), ( -7f, new Color(0.78f, 0.70f, 0.58f)),
                (  5f, new Color(0.64f, 0.50f, 0.38f)), ( 10f, new Color(0.70f, 0.56f, 0.43f)),
                ( 18f, new Color(0.85f, 0.81f, 0.73f)), ( 26f, new Color(0.68f, 0.58f, 0.48f)),
                ( 33f, new Color(0.80f, 0.76f, 0.68f)), ( 42f, new Color(0.66f, 0.60f, 0.52f)),
                ( 56f, new Color(0.52f, 0.48f, 0.44f)),
            };
            // 1024 by 512 equirectangular: u is longitude and v is latitude.
            Color[] px = new Color[1024 * 512];
            for (int y = 0; y < 512; y++)
                for (int x = 0; x < 1024; x++)
                {
                    float u = x / 1024f, v = y / 512f;
                    // v from 0 to 1 maps to latitude −90 to +90 degrees. For example, y = 192
                    // gives −22.5.
                    float lat = (v - 0.5f) * SunBearing;                        // degrees, north positive
                    float ang = u * Mathf.PI * 2f;
                    // The wobble samples noise on a circle of longitude, so it wraps seamlessly
                    // where u runs from 1 back to 0. The lat terms vary the wobble from band to
                    // band.
                    float wob = (Mathf.PerlinNoise(Mathf.Cos(ang) * 3f + 10f, Mathf.Sin(ang) * 3f + lat * 0.12f) - 0.5f) * 5f
                              + (Mathf.PerlinNoise(Mathf.Cos(ang) * 9f + 30f, Mathf.Sin(ang) * 9f + lat * 0.40f) - 0.5f) * 2f;
                    float l = lat + wob;
                    Color col = bands[0].c;
                    // The bands are in rising latitude, so later matches overwrite earlier ones,
                    // and the highest band edge that l has reached decides the colour.
                    for (int i = 1; i < bands.Length; i++)
                        if (l >= bands[i].lat)
                            col = Color.Lerp(bands[i - 1].c, bands[i].c, Mathf.SmoothStep(0f, 1f, (l - bands[i].lat) / 4f + 1f));
                    col *= 0.92f + 0.16f * Mathf.PerlinNoise(u * 60f, v * 20f);
                    // great red spot: 22°S, longitude 104.4°, an ellipse
                    float dLon = Mathf.DeltaAngle(u * 360f, 104.4f) / 360f * 1024f;
                    float dLat = (lat + 22f) / 180f * 512f;
                    float e = (dLon / 40f) * (dLon / 40f) + (dLat / 18f) * (dLat / 18f);
                    if (e < 1.6f)
                        col = Color.Lerp(Color.Lerp(new Color(0.72f, 0.42f, 0.30f), new Color(0.84f, 0.66f, 0.54f), Mathf.Clamp01(e - 0.3f)),
                                         col, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(1f, 1.6f, e)));
                    px[y * 1024 + x] = col;
                }
            Texture2D t = new Texture2D(1024, 512, TextureFormat.RGBA32, true) { name = "Jupiter", wrapMode = TextureWrapMode.Repeat, anisoLevel = 4 };
            t.SetPixels(px);
            // Mipmaps are built once, then the CPU copy is released, so the pixels cannot be read
            // back afterwards.
            t.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            return t;
        }

        // Words for the rig signs.
        private static readonly string[] RigWords = { "MINING CO", "ORE", "DOCK 4", "REFUEL", "CERES LINE", "ICE HAUL", "NO DUMPING", "BELT RADIO" };
    }
}
