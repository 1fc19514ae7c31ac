/*
 * Builds the static track scene for a race under a new "Track" object and returns the boost pad
 * data the cars use. Build chooses between two pipelines by the set. Non-city sets get a
 * heightfield course, edge markers, deck structures and tube hoops. The city set gets a striped
 * road ribbon, logos, low rails and lane lights. Both then get invisible side walls, a start
 * gantry and, on point-to-point tracks, a finish gantry and two end barriers; city-themed tracks
 * also get pillars. Most builders walk frame pairs i and i+1, collect geometry per material in
 * MeshBuilders and emit each builder once at the end.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZalveZo
{
    /// <summary>
    /// Builds the track: a banked road deck sampled from the spline, guard rails and walls, periodic gantries and
    /// lane lights, and boost pads.
    /// </summary>
    public static class TrackBuilder
    {
        /// <summary>Height of the barrier rails above the deck, in metres.</summary>
        public const float RailHeight = 0.9f;
        /// <summary>
        /// Cap in metres on wall height for frames near a loop (see BuildWalls); equal to the city
        /// wall height passed in Build.
        /// </summary>
        public const float WallColliderHeight = 6f;
        /// <summary>
        /// Metres of track per road texture repeat along the road, also the default marker
        /// interval: a frame at 30 m gets V = 2.5.
        /// </summary>
        private const float RoadUvMeters = 12f;
        /// <summary>
        /// Depth of the concrete slab under elevated road; also sets where pillars stop and the
        /// depth of the gantry beam.
        /// </summary>
        private const float SlabThickness = 1.4f;

        /// <summary>
        /// One shared material for the side-wall colliders and their backing boxes: with Minimum
        /// friction combine, the 0.05 friction wins over the car's, so cars slide along walls
        /// instead of gripping, and bounce is averaged.
        /// </summary>
        private static readonly PhysicsMaterial WallMaterial = new PhysicsMaterial("Wall")
        {
            dynamicFriction = 0.05f,
            staticFriction = 0.05f,
            bounciness = 0.15f,
            frictionCombine = PhysicsMaterialCombine.Minimum,
            bounceCombine = PhysicsMaterialCombine.Average
        };

        /// <summary>Builds all track geometry under a "Track" child of parent.</summary>
        public static List<BoostPadInfo> Build(TrackSpline track, TrackDef def, WorldMaterials mats, Transform parent, int trackLayer)
        {
            // Parented with worldPositionStays false, so every child placed below is positioned
            // relative to parent.
            Transform root = new GameObject("Track").transform;
            root.SetParent(parent, false);

            // The theme and the set are tested separately: the set picks the pipeline, while the
            // theme decides the elevation test in BuildRoad and whether pillars are built.
            bool city = def.Theme == TrackTheme.City;
            if (def.Set != TrackSet.City)
            {
                BuildCourse(track, def, mats, root, trackLayer);
                BuildMarkers(track, def, mats, root);
                BuildDecks(track, def, mats, root);
                BuildTubes(track, mats, root);
            }
            else
            {
                BuildRoad(track, mats, root, trackLayer, city);
                RoadLogos.Build(track, def, mats, root);
                BuildRails(track, mats, root);                  // low barrier
                BuildLaneLights(track, mats, root);
            }
            // Wall height: the city set gets 6 m; otherwise gravity under 20 gets 40 m walls and
            // anything else 16 m, e.g. Gravity 9.81 gives 16 m.
            BuildWalls(track, root, height: def.Set == TrackSet.City ? 6f : def.Gravity < 20f ? 40f : 16f);
            if (city)
                BuildSupports(track, mats, root);               // streets need pillars; rides don't
            // Distance 0 is the start line on every track, loop or not.
            BuildGantry(track, mats, root, 0f, "Start");
            // Looping tracks have no finish line or ends, so the finish gantry and both barriers
            // are built only for point-to-point tracks.
            if (!track.Loop)
            {
                BuildGantry(track, mats, root, track.Length, "Finish");
                // Each barrier sits 1 m inside its end; the outward sign pushes the block back
                // past the start and forward past the finish.
                BuildEndBarrier(track, mats, root, track.FirstDistance + 1f, -1f);
                BuildEndBarrier(track, mats, root, track.LastDistance - 1f, +1f);
            }

            // Built last, from the layout in the track definition; only pads before the track's
            // end reach the returned list.
            return BuildBoostPads(track, def.BoostPads, mats, root);
        }

        /// <summary>
        /// Builds the road as a continuous ribbon of 6 lateral strips per segment, plus a slab under elevated
        /// sections.
        /// </summary>
        private static void BuildRoad(TrackSpline track, WorldMaterials mats, Transform root, int trackLayer, bool city)
        {
            // Each segment is cut into six strips across its width, so a banked or widening road
            // bends smoothly across the deck.
            const int strips = 6;
            MeshBuilder mb = new MeshBuilder();
            MeshBuilder slab = new MeshBuilder();
            for (int i = 0; i < track.SegmentCount; i++)
            {
                TrackFrame a = track[i];
                TrackFrame b = track[i + 1];
                // A gap at either end of a segment leaves it out of both the mesh and its
                // collider, making a real hole.
                if (a.Gap || b.Gap) continue;
                float va = a.Distance / RoadUvMeters;
                // On the final frame index the far V uses track.Length instead of b's distance, so
                // the last strip's V keeps rising to the track's end.
                float vb = (i == track.Count - 1 ? track.Length : b.Distance) / RoadUvMeters;
                for (int j = 0; j < strips; j++)
                {
                    // t0 and t1 are fractions of the width from -0.5 to 0.5; strip 0 spans -0.5 to
                    // -0.333.
                    float t0 = j / (float)strips - 0.5f;
                    float t1 = (j + 1) / (float)strips - 0.5f;
                    Vector3 a0 = a.Lateral(t0 * a.Width);
                    Vector3 a1 = a.Lateral(t1 * a.Width);
                    Vector3 b0 = b.Lateral(t0 * b.Width);
                    Vector3 b1 = b.Lateral(t1 * b.Width);
                    // U uses a fixed 26 m width rather than the frame's, so the texture keeps its
                    // scale across roads of any width: strip 0 starts at u = -0.5·26/12 ≈ -1.083.
                    float u0 = t0 * 26f / RoadUvMeters;
                    float u1 = t1 * 26f / RoadUvMeters;
                    // Corners go near-left, far-left, far-right, near-right, and every normal
                    // starts as a.Up; FixLastQuadNormals must run straight after these six quads,
                    // before anything else is added to mb.
                    mb.AddQuad(a0, b0, b1, a1,
                        new Vector2(u0, va), new Vector2(u0, vb), new Vector2(u1, vb), new Vector2(u1, va),
                        a.Up);
                }
                // Vertices on the far frame take that frame's up vector.
                FixLastQuadNormals(mb, strips, a.Up, b.Up);

                // Side fascia for elevated sections. Away from the city only bridges are elevated.
                bool elevated = city ? (a.Position.y > 1.5f || b.Position.y > 1.5f)
                                     : (a.Zone == TrackZone.Bridge || b.Zone == TrackZone.Bridge);
                // In the city, a segment counts as elevated when either end is above 1.5 m; e.g.
                // ends at y 1.0 and 2.0 give it a slab.
                if (elevated)
                {
                    // The slab reaches 1 m beyond each road edge, so its side faces stand outside
                    // the road surface.
                    const float ext = 1f;
                    Vector3 al = a.Lateral(-a.HalfWidth - ext);
                    Vector3 ar = a.Lateral(+a.HalfWidth + ext);
                    Vector3 bl = b.Lateral(-b.HalfWidth - ext);
                    Vector3 br = b.Lateral(+b.HalfWidth + ext);
                    Vector3 down = Vector3.down * SlabThickness;
                    // The bottom hangs along world down rather than the frame's up, so on a banked
                    // deck the slab sides stay vertical; the UVs here span 0 to 1 across.
                    slab.AddQuad(ar + down, br + down, bl + down, al + down,
                        new Vector2(0, va), new Vector2(0, vb), new Vector2(1, vb), new Vector2(1, va));
                    // Left side face from the slab's underside up to the road edge line, with the
                    // U coordinate running along the track.
                    slab.AddQuad(al + down, bl + down, bl, al,
                        new Vector2(va, 0), new Vector2(vb, 0), new Vector2(vb, 1), new Vector2(va, 1));
                    // Right side face, listed in the opposite order so it faces away from the left
                    // one.
                    slab.AddQuad(ar, br, br + down, ar + down,
                        new Vector2(va, 1), new Vector2(vb, 1), new Vector2(vb, 0), new Vector2(va, 0));
                }
            }
            // Only the road takes the track layer and a collider; the slab is visual only and
            // casts shadows.
            GameObject go = mb.Emit(root, "Road", mats.Road);
            go.layer = trackLayer;
            // The collider reuses the rendered mesh, so what cars drive on matches what is drawn,
            // gaps included.
            go.AddComponent<MeshCollider>().sharedMesh = go.GetComponent<MeshFilter>().sharedMesh;
            slab.Emit(root, "RoadSlab", mats.Concrete, shadows: true);
        }

        /// <summary>Sets the far-frame normals of the given number of quads at the end of the mesh buffers.</summary>
        private static void FixLastQuadNormals(MeshBuilder mb, int quads, Vector3 upA, Vector3 upB)
        {
            // Counts back quads·4 normals from the end, treating each quad as four entries in the
            // order passed to AddQuad; entries 1 and 2 are the far-frame corners. With 6 quads and
            // 40 normals, the base index is 16.
            int baseIndex = mb.Normals.Count - quads * 4;
            for (int j = 0; j < quads; j++)
            {
                int idx = baseIndex + j * 4;
                mb.Normals[idx + 1] = upB;
                mb.Normals[idx + 2] = upB;
            }
        }

        /// <summary>
        /// Builds the low barriers: posts and a coloured top rail either side of the deck.
        /// </summary>
        private static void BuildRails(TrackSpline track, WorldMaterials mats, Transform root)
        {
            MeshBuilder body = new MeshBuilder();
            MeshBuilder magenta = new MeshBuilder();
            MeshBuilder cyan = new MeshBuilder();
            for (int i = 0; i < track.SegmentCount; i++)
            {
                TrackFrame a = track[i];
                TrackFrame b = track[i + 1];
                // Skips gap segments, so no rail crosses a gap.
                if (a.Gap || b.Gap) continue;   // a ride has a hole, not a wall
                for (int side = -1; side <= 1; side += 2)
                {
                    // The rail's centreline is 0.175 m, half its 0.35 m width, outside the edge,
                    // so its inner face lies exactly on the deck edge and its outer face 0.35 m
                    // out.
                    float oa = side * (a.HalfWidth + 0.175f);
                    float ob = side * (b.HalfWidth + 0.175f);
                    const float railW = 0.35f;
                    // p0 and p2 are the inner corners on the deck edge, p1 and p3 the outer ones.
                    Vector3 p0 = a.Lateral(oa - side * railW * 0.5f);
                    Vector3 p1 = a.Lateral(oa + side * railW * 0.5f);
                    Vector3 p2 = b.Lateral(ob - side * railW * 0.5f);
                    Vector3 p3 = b.Lateral(ob + side * railW * 0.5f);
                    // Heights run along each frame's up, so rails lean with a banked deck.
                    Vector3 up0 = a.Up * RailHeight;
                    Vector3 up1 = b.Up * RailHeight;
                    // The coloured band covers the top 0.12 m of the inner face.
                    Vector3 low0 = a.Up * 0.12f;
                    Vector3 low1 = b.Up * 0.12f;

                    // Both faces of the body, then the top and an inner band in the side's rail colour.
                    if (side < 0)
                    {
                        // The two branches list the same faces with mirrored vertex order, because
                        // side flips the lateral offsets and so reverses the corners' handedness.
                        body.AddQuad(p0, p0 + up0, p2 + up1, p2, new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0));
                        body.AddQuad(p3, p3 + up1, p1 + up0, p1, new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0));
                        // The left rail's top and inner band are magenta; the right's are cyan.
                        magenta.AddQuad(p1 + up0, p3 + up1, p2 + up1, p0 + up0, GlyphAtlas.Solid);
                        magenta.AddQuad(p0 + up0 - low0, p0 + up0, p2 + up1, p2 + up1 - low1, GlyphAtlas.Solid);
                    }
                    else
                    {
                        body.AddQuad(p2, p2 + up1, p0 + up0, p0, new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0));
                        body.AddQuad(p1, p1 + up0, p3 + up1, p3, new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0));
                        // Right-hand top and inner band, in the cyan builder.
                        cyan.AddQuad(p0 + up0, p2 + up1, p3 + up1, p1 + up0, GlyphAtlas.Solid);
                        cyan.AddQuad(p2 + up1 - low1, p2 + up1, p0 + up0, p0 + up0 - low0, GlyphAtlas.Solid);
                    }
                }
            }
            // Only the metal body casts shadows; the coloured strips are emitted without them.
            body.Emit(root, "RailBody", mats.Metal, shadows: true);
            magenta.Emit(root, "RailLeft", mats.RailMagenta);
            cyan.Emit(root, "RailRight", mats.RailCyan);
        }

        /// <summary>
        /// Builds invisible walls either side of the track as mesh colliders following the deck edges, with box
        /// colliders backing the deck stretches.
        /// </summary>
        private static void BuildWalls(TrackSpline track, Transform root, float height)
        {
            // Frames just outside a loop get lower walls.
            bool[] enclosed = new bool[track.Count];
            // reach is how many frames cover 120 m: with 4 m spacing, 30 frames either side of
            // each loop frame.
            int reach = Mathf.CeilToInt(120f / track.Spacing);
            for (int i = 0; i < track.Count; i++)
            {
                // Only non-loop frames near a loop are marked, never loop frames themselves, so
                // the walls in a loop stay full height.
                if (track[i].Zone != TrackZone.Loop) continue;
                for (int d = -reach; d <= reach; d++)
                {
                    int j = i + d;
                    if (j >= 0 && j < track.Count && track[j].Zone != TrackZone.Loop)
                        enclosed[j] = true;
                }
            }

            MeshBuilder left = new MeshBuilder();
            MeshBuilder right = new MeshBuilder();
            // Box colliders behind the walls of deck stretches.
            Transform backing = new GameObject("WallBacking").transform;
            backing.SetParent(root, false);
            for (int i = 0; i < track.SegmentCount; i++)
            {
                TrackFrame a = track[i];
                TrackFrame b = track[i + 1];
                // If either end of the segment is marked, the wall is capped at 6 m; e.g. a 40 m
                // wall near a loop drops to 6 m. The Min keeps the far index inside the array.
                float h = enclosed[i] || enclosed[Mathf.Min(i + 1, track.Count - 1)] ? Mathf.Min(height, WallColliderHeight) : height;
                for (int side = -1; side <= 1; side += 2)
                {
                    MeshBuilder target = side < 0 ? left : right;
                    // The wall starts 1 m below the deck edge and rises h above it, both along the
                    // frame's up, so the height adds 1 m.
                    Vector3 ca = a.Lateral(side * a.HalfWidth) - a.Up * 1f;
                    Vector3 cb = b.Lateral(side * b.HalfWidth) - b.Up * 1f;
                    Vector3 ta = a.Up * (h + 1f);
                    Vector3 tb = b.Up * (h + 1f);

                    // On decks each side keeps a single face and gets a backing box.
                    bool deck = IsDeck(a.Zone) || IsDeck(b.Zone);
                    // Off the decks each side gets both windings, making the collider solid from
                    // either side; on decks each side keeps one winding and relies on a backing
                    // box.
                    if (!deck || side < 0)
                        target.AddQuad(ca, ca + ta, cb + tb, cb, Rect.zero);
                    if (!deck || side > 0)
                        target.AddQuad(cb, cb + tb, ca + ta, ca, Rect.zero);
                    // The averaged up of both frames orients the backing box across the segment.
                    if (deck) AddWallBacking(backing, side, ca, cb, (a.Up + b.Up).normalized, h + 1f);
                }
            }
            // Each side becomes one static mesh collider with no renderer.
            AddWallCollider(root, "WallLeft", left);
            AddWallCollider(root, "WallRight", right);
        }

        /// <summary>Solid box collider just outside a deck's side wall.</summary>
        private static void AddWallBacking(Transform parent, int side, Vector3 ca, Vector3 cb, Vector3 up, float height)
        {
            Vector3 d = cb - ca;
            float len = d.magnitude;
            // Segments under 1 cm are skipped, which also keeps the division below from reaching
            // zero.
            if (len < 0.01f) return;
            Vector3 fwd = d / len;
            // up is made perpendicular to fwd so LookRotation gets a clean pair of axes.
            up = Vector3.ProjectOnPlane(up, fwd).normalized;
            // In Unity's axes Cross(up, forward) points right, so multiplying by side gives right
            // for +1 and left for -1.
            Vector3 outward = Vector3.Cross(up, fwd) * side;
            
            // The box is 3 m thick and centred 1.65 m outward, so its inner face sits 0.15 m
            // inside the wall line and overlaps it.
            const float wallTrackOverlap = 1.65f;
            // ca is already 1 m below the deck, and height includes that metre, so the box spans
            // from there to the top of the wall.
            Vector3 offsetMid = (ca + cb) * 0.5f + up * (height * 0.5f) + outward * wallTrackOverlap;

            GameObject go = new GameObject(side < 0 ? "WallLeftBack" : "WallRightBack");
            go.transform.SetParent(parent, false);
            go.transform.SetLocalPositionAndRotation(offsetMid, Quaternion.LookRotation(fwd, up));
            go.isStatic = true;
            BoxCollider col = go.AddComponent<BoxCollider>();
            // The box is 1 m longer than its segment, so neighbouring boxes overlap by about 0.5 m
            // at each end and bends leave no seams.
            col.size = new Vector3(3f, height, len + 1f);
            col.sharedMaterial = WallMaterial;
        }

        /// <summary>
        /// One indexed mesh for a course: a heightfield across the track, with one submesh per zone material.
        /// </summary>
        private static void BuildCourse(TrackSpline track, TrackDef def, WorldMaterials mats, Transform root, int trackLayer)
        {
            // A lift per spline frame and column, read as grid[frame·13 + column].
            float[] grid = TrackSurface.CourseGrid(track, def);
            // One row per frame plus one; on a loop the last row reuses frame 0's lift through
            // Wrap but takes V = Length/8 so the texture does not jump back.
            int rows = track.SegmentCount + 1;
            int cols = 13;
            Vector3[] verts = new Vector3[rows * cols];
            Vector2[] uv = new Vector2[verts.Length];
            for (int j = 0; j < rows; j++)
            {
                TrackFrame f = track[j];
                int spline = track.Wrap(j);
                float v = (track.Loop && j == rows - 1 ? track.Length : f.Distance) / 8f;
                for (int i = 0; i < cols; i++)
                {
                    // u runs from -1 to 1 in 12 steps; column 6 gives 0, the centreline.
                    float u = i / (float)(cols - 1) * 2f - 1f;
                    float lift = grid[spline * cols + i];
                    verts[j * cols + i] = f.Lateral(u * f.HalfWidth) + f.Up * lift;
                    // UVs repeat every 8 m both across and along the course.
                    uv[j * cols + i] = new Vector2(u * f.HalfWidth / 8f, v);
                }
            }

            // Group cells by the material of their zone.
            List<Material> materials = new List<Material>();
            List<List<int>> triangles = new List<List<int>>();
            for (int j = 0; j < rows - 1; j++)
            {
                // Each row of cells takes its material from its near frame's zone; IndexOf makes
                // one submesh per distinct material, in order of first appearance.
                Material m = TrackSurface.MaterialFor(track[j].Zone, mats);
                int sub = materials.IndexOf(m);
                if (sub < 0)
                {
                    sub = materials.Count;
                    materials.Add(m);
                    triangles.Add(new List<int>());
                }
                List<int> tris = triangles[sub];
                for (int i = 0; i < cols - 1; i++)
                {
                    int a = j * cols + i;
                    int b = a + 1;
                    int c = a + cols;
                    int d = c + 1;
                    // Two triangles per cell, a-c-d and a-d-b, where c and d lie one row further
                    // along.
                    tris.Add(a); tris.Add(c); tris.Add(d);
                    tris.Add(a); tris.Add(d); tris.Add(b);
                }
            }

            // 32-bit indices, since rows × 13 vertices can pass the 65535 limit of 16-bit indices.
            Mesh mesh = new Mesh { name = "Course", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.vertices = verts;
            mesh.uv = uv;
            mesh.subMeshCount = triangles.Count;
            for (int m = 0; m < triangles.Count; m++) mesh.SetTriangles(triangles[m], m);
            // All submeshes share vertices, so recalculated normals are smooth across zone
            // borders.
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();

            GameObject go = new GameObject("Course");
            go.transform.SetParent(root, false);
            go.layer = trackLayer;
            go.isStatic = true;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterials = materials.ToArray();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // The collider uses the same lifted mesh as the renderer.
            go.AddComponent<MeshCollider>().sharedMesh = mesh;
        }

        /// <summary>Marker posts with caps and a rope along a course's edges; buoys on river courses.</summary>
        private static void BuildMarkers(TrackSpline track, TrackDef def, WorldMaterials mats, Transform root)
        {
            bool river = def.Theme == TrackTheme.River;
            bool snow = def.Theme == TrackTheme.Snow;
            bool ridge = def.Theme == TrackTheme.Ridge;
            // Posts are 16 m apart on river courses, 8 m on ridges and 12 m elsewhere.
            float interval = river ? 16f : ridge ? 8f : RoadUvMeters;
            float height = river ? 0.7f : snow ? 1.7f : 1.2f;
            MeshBuilder posts = new MeshBuilder();
            MeshBuilder caps = new MeshBuilder();
            MeshBuilder card = new MeshBuilder();
            MeshBuilder rope = new MeshBuilder();
            // Frames between posts, at least 1: 12 m at 2 m spacing gives 6.
            int step = Mathf.Max(1, Mathf.RoundToInt(interval / track.Spacing));
            // On a loop the walk may go one index further, to Count.
            int last = track.Loop ? track.Count : track.Count - 1;
            for (int side = -1; side <= 1; side += 2)
            {
                Vector3? prev = null;   // rope runs post to post along the fence
                for (int i = 0; i <= last; i += step)
                {
                    TrackFrame f = track[Mathf.Min(i, last)];
                    // Deck, tube and loop frames get no post, and clearing prev keeps the rope
                    // from spanning the deck.
                    if (IsDeck(f.Zone)) { prev = null; continue; }   // the deck rails replace the fence
                    Vector3 baseP = f.Lateral(side * (f.HalfWidth + 0.35f));
                    Vector3 topP = baseP + f.Up * height;
                    Quaternion rot = Quaternion.LookRotation(f.Forward, f.Up);
                    if (river)   // floating buoys instead of posts
                    {
                        // A river buoy is a float box plus a top box that alternates between the
                        // two cap colours by post number.
                        posts.AddBox(baseP + f.Up * 0.15f, rot, new Vector3(0.7f, 0.5f, 0.7f));
                        (i / step % 2 == 0 ? caps : card).AddBox(topP - f.Up * 0.2f, rot, new Vector3(0.45f, 0.4f, 0.45f));
                    }
                    else
                    {
                        // The post is sunk 0.6 m below its base and runs up to its top, thinner on
                        // snow.
                        posts.AddBeam(baseP - f.Up * 0.6f, topP, snow ? 0.07f : 0.1f, f.Forward);
                        // On snow the caps alternate colour.
                        (snow && i / step % 2 == 1 ? card : caps).AddBox(topP, rot,
                            ridge ? new Vector3(0.34f, 0.34f, 0.34f) : new Vector3(0.24f, snow ? 0.5f : 0.24f, 0.24f));
                    }
                    // The rope hangs 0.12 m below each post top and joins it to the previous post
                    // on the same side.
                    if (prev != null) rope.AddBeam(prev.Value, topP - f.Up * 0.12f, 0.05f, f.Up);
                    prev = topP - f.Up * 0.12f;
                }
            }
            posts.Emit(root, "MarkerPosts", mats.Metal, shadows: true);
            caps.Emit(root, "MarkerCaps", mats.RailMagenta);           // band A
            card.Emit(root, "MarkerCapsAlt", mats.RailCyan);           // band B
            rope.Emit(root, "CourseRope", mats.RailCyan);
        }

        /// <summary>
        /// Deck, tube and loop zones count as deck: they get kerbs and rails instead of marker
        /// posts, and single-faced walls with backing boxes.
        /// </summary>
        private static bool IsDeck(TrackZone z) => z == TrackZone.Deck || z == TrackZone.Tube || z == TrackZone.Loop;

        /// <summary>Structure along the decks: wheel kerbs and guard rails either side, and a solid skin
        /// beneath the deck unless the course uses spin gravity.</summary>
        private static void BuildDecks(TrackSpline track, TrackDef def, WorldMaterials mats, Transform root)
        {
            MeshBuilder kerbs = new MeshBuilder();
            MeshBuilder rails = new MeshBuilder();
            MeshBuilder skin = new MeshBuilder();
            // Spin-gravity courses get no skin, leaving the underside open.
            bool cover = !def.SpinGravity;
            for (int i = 0; i < track.SegmentCount; i++)
            {
                TrackFrame a = track[i];
                TrackFrame b = track[i + 1];
                // Only segments with both ends on deck get kerbs, rails and skin.
                if (!IsDeck(a.Zone) || !IsDeck(b.Zone)) continue;   // open road keeps the guard rails
                for (int side = -1; side <= 1; side += 2)
                {
                    // Kerb and rail sit 0.2 m outside the edge: the kerb is 0.4 m thick at 0.2 m
                    // up, the rail 0.16 m thick at 0.5 m up.
                    Vector3 pa = a.Lateral(side * (a.HalfWidth + 0.2f));
                    Vector3 pb = b.Lateral(side * (b.HalfWidth + 0.2f));
                    kerbs.AddBeam(pa + a.Up * 0.2f, pb + b.Up * 0.2f, 0.4f, a.Up);   // wheel kerb
                    rails.AddBeam(pa + a.Up * 0.5f, pb + b.Up * 0.5f, 0.16f, a.Up);   // magenta guard rail
                }
                if (cover)
                {
                    // Solid skin under the deck.
                    Vector3 o = a.Lateral(-a.HalfWidth - 0.4f), q = a.Lateral(a.HalfWidth + 0.4f);
                    // The skin reaches 0.4 m beyond each edge and 1.6 m down along each frame's
                    // up.
                    Vector3 p = b.Lateral(-b.HalfWidth - 0.4f), r = b.Lateral(b.HalfWidth + 0.4f);
                    Vector3 d0 = -a.Up * 1.6f, d1 = -b.Up * 1.6f;   // just under the deck profile
                    skin.AddQuad(q + d0, r + d1, p + d1, o + d0, Rect.zero);   // bottom
                    skin.AddQuad(o + d0, p + d1, p, o, Rect.zero);             // one side
                    skin.AddQuad(q, r, r + d1, q + d0, Rect.zero);             // other
                }
            }
            // Kerbs and skin cast shadows; the magenta rails do not.
            kerbs.Emit(root, "DeckKerbs", mats.Metal, shadows: true);
            rails.Emit(root, "DeckRails", mats.RailMagenta);
            skin.Emit(root, "DeckSkin", mats.Concrete, shadows: true);
        }

        /// <summary>Centre and radius of the tube hoop at a frame.</summary>
        public static (Vector3 centre, float r) TubeHoop(TrackFrame f)
            => (f.Position + f.Up * (f.HalfWidth * 0.83f), f.HalfWidth * 1.3f);

        /// <summary>
        /// Wireframe hoops over the tube segments: magenta rings, joined by cyan lines along their upper half.
        /// </summary>
        private static void BuildTubes(TrackSpline track, WorldMaterials mats, Transform root)
        {
            MeshBuilder rings = new MeshBuilder();
            MeshBuilder cyan = new MeshBuilder();
            const int sides = 20;
            // One hoop about every 8 m of track, at least one frame apart.
            int step = Mathf.Max(1, Mathf.RoundToInt(8f / track.Spacing));
            // The previous hoop's vertices, so lines are only drawn between hoops on consecutive
            // tube samples.
            Vector3[] previous = null;
            for (int i = 0; i < track.Count; i += step)
            {
                TrackFrame f = track[i];
                if (f.Zone != TrackZone.Tube)
                {
                    previous = null;   // lines restart at the next tube
                    continue;
                }
                (Vector3 c, float r) = TubeHoop(f);
                Vector3[] ring = new Vector3[sides];
                for (int k = 0; k < sides; k++)
                {
                    // The ring lies in the plane of Right and Up; k = 5 gives angle π/2, the top.
                    // With the centre 0.83 half-widths up and radius 1.3, the bottom dips 0.47
                    // half-widths below the road.
                    float a = k * Mathf.PI * 2f / sides;
                    ring[k] = c + (f.Right * Mathf.Cos(a) + f.Up * Mathf.Sin(a)) * r;
                }
                for (int k = 0; k < sides; k++)
                {
                    // Segments lying wholly below the road are left out.
                    Vector3 point = ring[k], next = ring[(k + 1) % sides];
                    // A segment is dropped only when both ends are more than 0.1 m below the road.
                    if (Vector3.Dot(point - f.Position, f.Up) < -0.1f && Vector3.Dot(next - f.Position, f.Up) < -0.1f) continue;
                    rings.AddBeam(point, next, 0.22f, f.Forward);       // magenta ring
                }
                if (previous != null)                                   // lines joining consecutive hoops
                {
                    // Every other vertex gets a line, and only those more than 0.5 m above the
                    // road position.
                    for (int k = 0; k < sides; k += 2)
                    {
                        if (Vector3.Dot(ring[k] - f.Position, f.Up) <= 0.5f) continue;
                        cyan.AddBeam(previous[k], ring[k], 0.06f, f.Forward);
                    }
                }
                previous = ring;
            }
            rings.Emit(root, "TubeHoops", mats.RailMagenta);
            cyan.Emit(root, "TubeLines", mats.RailCyan);
        }

        /// <summary>Invisible mesh collider for one side wall.</summary>
        private static void AddWallCollider(Transform root, string name, MeshBuilder mb)
        {
            // Static and without a renderer, so the wall only collides and is never seen.
            GameObject go = new GameObject(name);
            go.transform.SetParent(root, false);
            go.isStatic = true;
            MeshCollider col = go.AddComponent<MeshCollider>();
            col.sharedMesh = mb.ToMesh(name);
            // Wall meshes share the low-friction wall material.
            col.sharedMaterial = WallMaterial;
        }

        /// <summary>
        /// Dashed lane markings down the road: three lines on highway stretches, a centre line elsewhere.
        /// Emissive, so they read without dynamic lights.
        /// </summary>
        private static void BuildLaneLights(TrackSpline track, WorldMaterials mats, Transform root)
        {
            MeshBuilder mb = new MeshBuilder();
            // step is about 4 m of dash; len, the distance from dash to dash, is about 9 m and
            // always at least step + 1 so dashes never touch.
            int step = Mathf.Max(1, Mathf.RoundToInt(4f / track.Spacing));
            int len = Mathf.Max(step + 1, Mathf.RoundToInt(9f / track.Spacing));
            for (int i = 0; i < track.Count; i += len)
            {
                TrackFrame a = track[i];
                TrackFrame b = track[i + step];
                if (a.Gap || b.Gap) continue;
                // Lane fractions are of the full width: a 20 m highway puts lines at -6.6, 0 and
                // 6.6 m.
                float[] lanes = a.Zone == TrackZone.Highway ? new[] { -0.33f, 0f, 0.33f } : new[] { 0f };
                foreach (float fr in lanes)
                {
                    float oa = fr * a.Width;
                    float ob = fr * b.Width;
                    // Each dash is 0.36 m wide and raised 3 cm above the road to stay on top of
                    // it.
                    const float hw = 0.18f;
                    mb.AddQuad(a.Lateral(oa - hw, 0.03f), b.Lateral(ob - hw, 0.03f),
                        b.Lateral(ob + hw, 0.03f), a.Lateral(oa + hw, 0.03f), GlyphAtlas.Solid);
                }
            }
            mb.Emit(root, "LaneLights", mats.LaneLight);
        }

        /// <summary>
        /// Columns carrying the elevated city deck (pillar and cross beam).
        /// </summary>
        private static void BuildSupports(TrackSpline track, WorldMaterials mats, Transform root)
        {
            MeshBuilder mb = new MeshBuilder();
            // One support position every 32 m of track.
            int stride = Mathf.RoundToInt(32f / track.Spacing);
            for (int i = 0; i < track.Count; i += stride)
            {
                TrackFrame f = track[i];
                float topY = f.Position.y - SlabThickness;
                // Where the slab underside is under 3 m, no pillar is built.
                if (topY < 3f) continue;
                // Forward is flattened onto the ground plane so pillars stay upright on slopes and
                // banks.
                Vector3 twist = Vector3.ProjectOnPlane(f.Forward, Vector3.up).normalized;
                Quaternion rot = Quaternion.LookRotation(twist, Vector3.up);
                Vector3 pos = new Vector3(f.Position.x, 0f, f.Position.z);
                // The pillar runs from y 0 to the slab underside: at y 12, topY is 10.6 and the
                // box is centred at 5.3. The 1.8 m cross beam is centred 0.9 m lower, so its top
                // is flush with the slab.
                mb.AddBox(pos + Vector3.up * (topY * 0.5f), rot, new Vector3(3f, topY, 3f), 4f, false);
                // Cross beam reaching across the full road width.
                mb.AddBox(pos + Vector3.up * (topY - RailHeight), rot,
                    new Vector3(f.Width + 2f, 1.8f, 2.4f), 4f, false);
            }
            mb.Emit(root, "SkywaySupports", mats.Concrete, shadows: true);
        }

        /// <summary>
        /// A gantry overhead: two uprights either side of the road and a cross beam.
        /// </summary>
        private static void BuildGantry(TrackSpline track, WorldMaterials mats, Transform root, float distance, string name)
        {
            TrackFrame f = track.FrameAt(distance);
            MeshBuilder girder = new MeshBuilder();
            MeshBuilder lights = new MeshBuilder();
            Quaternion rot = Quaternion.LookRotation(f.Forward, f.Up);
            const float gantryH = 9f;
            // The span is 3 m wider than the road, and the uprights stand at ±span/2.
            float span = f.Width + 3f;

            for (int side = -1; side <= 1; side += 2)
                girder.AddBox(f.Lateral(side * span * 0.5f, gantryH * 0.5f), rot,
                    new Vector3(1.2f, gantryH, 1.2f), uvScale: 2f);
            // The beam is 1.2 m longer than the span so it covers both uprights' outer faces.
            girder.AddBox(f.Lateral(0f, gantryH), rot, new Vector3(span + 1.2f, 1.6f, SlabThickness), uvScale: 2f);

            // Chequered light strips on both faces of the beam, and a chequered line on the road beneath it.
            // Emissive, so they read without a real light.
            const int slots = 24;
            // 24 slots across the span, each slot one light cell wide.
            float w = span / slots;
            for (int i = 0; i < slots; i++)
            {
                for (int fascia = 0; fascia < 2; fascia++)
                {
                    // Fascia 0 lights even slots and fascia 1 odd ones, forming a two-row chequer.
                    if ((i + fascia) % 2 == 1) continue;
                    // Rows centred at 8.6 and 9.4 m, each 0.8 m tall, together cover the 1.6 m
                    // beam face from 8.2 to 9.8 m.
                    Vector3 p = f.Lateral(-span * 0.5f + w * (i + 0.5f), gantryH - 0.4f + fascia * 0.8f);
                    // Half the beam depth plus 1 cm puts each strip just in front of its face,
                    // front and back.
                    lights.AddFacingQuad(p - f.Forward * (SlabThickness * 0.5f + 0.01f), -f.Forward, f.Up, w, 0.8f, GlyphAtlas.Solid);
                    lights.AddFacingQuad(p + f.Forward * (SlabThickness * 0.5f + 0.01f), f.Forward, f.Up, w, 0.8f, GlyphAtlas.Solid);
                }
            }
            for (int slot = 0; slot < slots; slot++)
            {
                if (slot % 2 == 1) continue;
                // The road line spans the road width, not the span, with only even slots lit.
                Vector3 p = f.Lateral(-f.HalfWidth + f.Width / slots * (slot + 0.5f), 0.04f);
                lights.AddFacingQuad(p, f.Up, f.Forward, f.Width / slots, 1.2f, GlyphAtlas.Solid);
            }

            // Only the start gantry carries signal lights, added into the same girder builder
            // before it is emitted.
            if (name == "Start")
                BuildStartLights(f, mats, root, girder, gantryH);

            // Girder and lights are separate objects: metal with shadows, emissive strips without.
            girder.Emit(root, name + "Gantry", mats.Metal, shadows: true);
            lights.Emit(root, name + "GantryLights", mats.LaneLight);
        }

        /// <summary>
        /// Start signal: a bar hung below the gantry beam carrying three lamp discs, each with a red point
        /// light in front of it, all handed to StartLights.
        /// </summary>
        private static void BuildStartLights(TrackFrame f, WorldMaterials mats, Transform root, MeshBuilder metal, float h)
        {
            Quaternion rot = Quaternion.LookRotation(f.Forward, f.Up);
            const float barH = 2.7f;
            // The bar is centred 2.7 m below the beam and is 2.7 m tall: with h = 9 it spans 4.95
            // to 7.65 m.
            Vector3 barC = f.Lateral(0f, h - 2.7f);
            metal.AddBox(barC, rot, new Vector3(8.4f, barH, 0.5f), uvScale: 2f);
            const float spacing = 2.6f;
            const float lampR = 0.95f;
            // Hangers run from 0.8 m below the beam top to 1.75 m below it, ending inside the bar.
            foreach (float side in new[] { -2.6f, 2.6f })   // hangers from the beam down to the bar
            {
                metal.AddBeam(
                    f.Lateral(side, h - 0.8f),
                    f.Lateral(side, (h - 2.7f) + 0.95f),
                    0.2f, f.Forward);
            }

            Transform lamps = new GameObject("StartLights").transform;
            lamps.SetParent(root, false);
            // Per lamp a disc facing down the road plus a point light in front of it.
            Renderer[] discs = new Renderer[3];
            Light[] sockets = new Light[3];
            for (int i = 0; i < 3; i++)
            {
                // Lamps sit at -2.6, 0 and 2.6 m along Right, 0.27 m toward -Forward, just off the
                // 0.5 m deep bar's face.
                Vector3 p = barC + f.Right * ((i - 1) * spacing) - f.Forward * 0.27f;
                MeshBuilder mb = new MeshBuilder();
                const int sides = 24;
                for (int k = 0; k < sides; k++)
                {
                    // 24 segments approximate the filled circle.
                    float a0 = k * Mathf.PI * 2f / sides;
                    float a1 = (k + 1) * Mathf.PI * 2f / sides;
                    Vector3 lip0 = p + (f.Right * Mathf.Cos(a0) + f.Up * Mathf.Sin(a0)) * lampR;
                    Vector3 lip1 = p + (f.Right * Mathf.Cos(a1) + f.Up * Mathf.Sin(a1)) * lampR;
                    // Each segment is a quad with its last corner repeated, so it draws as a
                    // triangle; both windings make the disc visible from either side.
                    mb.AddQuad(p, lip0, lip1, lip1, GlyphAtlas.Solid);   // forward face
                    mb.AddQuad(p, lip1, lip0, lip0, GlyphAtlas.Solid);   // back face
                }
                // Each lamp is its own object, so StartLights can reach each disc's renderer
                // separately.
                discs[i] = mb.Emit(lamps, $"Lamp{i}", mats.LaneLight).GetComponent<Renderer>();
                // A red point light 2 m further toward -Forward than its disc.
                sockets[i] = CityBuilder.CreatePointLight(lamps, p - f.Forward * 2f, Color.red, 26000f, 30f, true);
            }

            // StartLights gets the discs, lights and the emissive material together on the lamps'
            // parent object.
            lamps.gameObject.AddComponent<StartLights>().Init(discs, sockets, mats.LaneLight);
        }

        /// <summary>
        /// A barrier across the road at a start or finish end: a solid block with two light strips on its
        /// face, plus a tall collider that stops the cars.
        /// </summary>
        private static void BuildEndBarrier(TrackSpline track, WorldMaterials mats, Transform root, float distance, float outward)
        {
            TrackFrame f = track.FrameAt(distance);
            Quaternion rot = Quaternion.LookRotation(f.Forward, f.Up);
            Vector3 size = new Vector3(f.Width + 2f, 3f, 1.2f);
            // The block is 3 m tall and centred 1.5 m up, so it stands on the deck.
            Vector3 c = f.Lateral(0f, 1.5f) + f.Forward * (outward * 0.6f);   // 60 cm beyond the given distance

            MeshBuilder glow = new MeshBuilder();
            MeshBuilder post = new MeshBuilder();
            post.AddBox(c, rot, size, uvScale: 2f);
            for (int t = 0; t < 2; t++)   // two light strips on the inner face
                glow.AddFacingQuad(c - f.Forward * (outward * 0.61f) + f.Up * (t * RailHeight - 0.45f), -f.Forward * outward, f.Up, f.Width, 0.25f, GlyphAtlas.Solid);
            post.Emit(root, "EndBarrier", mats.Metal, shadows: true);
            glow.Emit(root, "EndBarrierLights", mats.RailMagenta);

            // Tall collider around the barrier.
            BoxCollider trigger = new GameObject("EndBarrierCollider").AddComponent<BoxCollider>();
            trigger.transform.SetParent(root, false);
            trigger.transform.SetPositionAndRotation(c, rot);
            // The collider is 10 m tall, centred on the block, and twice its depth.
            trigger.size = new Vector3(size.x, 10f, size.z * 2f);
        }

        /// <summary>Boost pads painted on the deck; the car script detects overlap.</summary>
        private static List<BoostPadInfo> BuildBoostPads(TrackSpline track, (float distance, float lateral)[] layout, WorldMaterials mats, Transform root)
        {
            List<BoostPadInfo> pads = new List<BoostPadInfo>();
            MeshBuilder mb = new MeshBuilder();
            const float padW = 3.2f;
            const float padL = 10f;
            foreach ((float d, float lat) in layout)
            {
                // Pads at or beyond the track's length are dropped with no entry in the result.
                if (d >= track.Length) continue;
                TrackFrame f = track.FrameAt(d);
                // lat is a fraction of the half width: 0.5 on a 10 m half width gives 5 m.
                // HalfWidth is stored as padW, and the drawn quads are padW·2 wide.
                BoostPadInfo pad = new BoostPadInfo { Distance = d, Lateral = lat * f.HalfWidth, HalfWidth = padW, Length = padL };
                pads.Add(pad);

                // Chevrons pointing forward.
                for (int c = 0; c < 3; c++)
                {
                    // Three chevrons at d - 3.4, d and d + 3.4 m, each 3.2 m long, sampled on
                    // their own frames so they follow curves.
                    TrackFrame cf = track.FrameAt(d + c * 3.4f - 3.4f);
                    Vector3 p = cf.Lateral(pad.Lateral, 0.05f);
                    mb.AddFacingQuad(p, cf.Up, cf.Forward, padW * 2f, 3.2f, new Rect(0f, 0f, 1f, 1f));
                }
            }
            mb.Emit(root, "BoostPads", mats.BoostPad);
            return pads;
        }
    }
}
