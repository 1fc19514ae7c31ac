using UnityEngine;

namespace ZalveZo
{
    // Dirt, mountain and arctic tracks. The ground is a grid MESH whose
    // vertices follow HeightAt(), so collisions land on top of the drawn
    // surface.
    // Terrain is generated in chunks, and each chunk looks up only the
    // frames that could be near it, instead of testing every terrain vertex
    // against every frame of the track.
    public abstract class OffRoadBuilder : TracksideBuilder
    {
        protected readonly TrackDef def;
        protected const float Shoulder = 0.6f;
        private const float ChunkSize = 256f;
        // Every 20th frame is scanned first to narrow nearest-frame searches.
        private const int CoarseStep = 20;
        private const float LowLoop = 40f;

        protected readonly Vector2[] centers;
        protected readonly Vector2[] rights;
        // Signed heading change at each frame, summed from the start.
        private readonly float[] turned;
        // Course surface grid, so markings can be set onto the banked surface.
        private readonly float[] course;
        private readonly int[] coarse;
        // Bounding box around the low loop frames, so points outside it skip
        // UnderLoop's scan.
        private Rect lowLoopBox;
        private readonly System.Collections.Generic.List<int> lowLoop = new System.Collections.Generic.List<int>();
        private readonly System.Collections.Generic.List<(Vector2 Center, float Radius)> taken = new System.Collections.Generic.List<(Vector2, float)>();
        private Material bonfireFlame;

        // Height of the ground at a course station past this cross-section's
        // edge. The builder supplies it.
        protected abstract float Shape(int i, int side, float a, float x, float z);

        // Materials of the ground kinds; the last one also carries the skirts.
        protected abstract Material[] Grounds { get; }

        protected OffRoadBuilder(TrackSpline track, WorldMaterials mats, Transform parent, TrackDef def, string name)
            : base(track, mats, parent, def.Seed, name)
        {
            this.def = def;
            int count = track.Count;
            centers = new Vector2[count];
            rights = new Vector2[count];
            for (int i = 0; i < count; i++)
            {
                TrackFrame f = track[i];
                centers[i] = new Vector2(f.Position.x, f.Position.z);
                rights[i] = new Vector2(f.Right.x, f.Right.z).normalized;
                // Loop frames never claim the ground; low ones lower the
                // terrain beneath them instead.
                if (f.Zone == TrackZone.Loop) centers[i] = new Vector2(1e7f, 1e7f);
                // Loop frames lower than LowLoop in height are the ones that push the terrain
                // down.
                if (f.Zone == TrackZone.Loop && f.Position.y < LowLoop) lowLoop.Add(i);
            }
            if (lowLoop.Count > 0)
            {
                float minX = float.MaxValue, minZ = float.MaxValue, maxX = float.MinValue, maxZ = float.MinValue;
                foreach (int l in lowLoop)
                {
                    Vector3 p = track[l].Position;
                    // Each frame's half width is padded by 6 m, more than the 3 m side margin
                    // UnderLoop tests across, so points it can lower fall inside the box.
                    float r = track[l].HalfWidth + 6f;
                    minX = Mathf.Min(minX, p.x - r); maxX = Mathf.Max(maxX, p.x + r);
                    minZ = Mathf.Min(minZ, p.z - r); maxZ = Mathf.Max(maxZ, p.z + r);
                }
                lowLoopBox = Rect.MinMaxRect(minX, minZ, maxX, maxZ);
            }

            turned = new float[count];
            for (int i = 1; i < count; i++)
            {
                Vector3 a = Flat(track[i - 1].Forward), b = Flat(track[i].Forward);
                // Atan2 of the new forward's component along the previous right (sine) and its dot
                // with the previous forward (cosine) gives the signed turn between the two frames.
                // A turn towards the previous right counts as positive.
                turned[i] = turned[i - 1] + Mathf.Atan2(b.x * rights[i - 1].x + b.z * rights[i - 1].y, Vector3.Dot(a, b));
            }

            course = TrackSurface.CourseGrid(track, def);
            var coarseList = new System.Collections.Generic.List<int>();
            for (int i = 0; i < count; i += CoarseStep) coarseList.Add(i);
            // The last frame is always added so the coarse set covers the end of the course. This
            // indexing needs at least one frame.
            if (coarseList[coarseList.Count - 1] != count - 1) coarseList.Add(count - 1);
            coarse = coarseList.ToArray();
        }

        protected virtual bool TerrainShadows { get { return false; } }

        protected virtual Vector2 GroundUV(int ground, Vector3 p, int i)
        {
            return new Vector2(p.x, p.z) / 16f;
        }

        // Walls and cliffs are textured by distance along the course against
        // height, so the pattern follows the track's bends.
        protected Vector2 WallUV(Vector3 p, int i)
        {
            Vector2 d = new Vector2(p.x, p.z) - centers[i];
            Vector2 f = new Vector2(track[i].Forward.x, track[i].Forward.z).normalized;
            float along = Vector2.Dot(d, rights[i]), up = Vector2.Dot(d, f);
            // The horizontal coordinate adds the course distance to the frame, the forward offset,
            // and the lateral offset scaled by the total heading change. The texture repeats every
            // 24 m along the course and every 48 m up.
            return new Vector2((i * track.Spacing - along * turned[i] + up) / 24f, p.y / 48f);
        }

        // Ground kind of a terrain cell from its normal, mean height and mean
        // distance past the nearest frame's edge.
        protected abstract int Ground(Vector3 normal, float y, float a);

        protected virtual float TerrainMargin { get { return 1100f; } }
        protected virtual float TerrainCutoff { get { return 1300f; } }
        // Chunks at least this far from the track use the coarsest cell.
        protected virtual float CoarseBeyond { get { return float.MaxValue; } }
        // Whether Shape() may be sampled from several threads at once.
        protected virtual bool ThreadSafeShape { get { return false; } }
        // Ground cells lying wholly below this height are dropped.
        protected virtual float? HiddenBelow { get { return null; } }

        // Cell size of the chunks closest to the course.
        protected virtual float NearCell { get { return 6f; } }

        // Nearest frame to a point: the closest candidate, then refined over
        // the frames around it.
        protected int Nearest(float x, float z, System.Collections.Generic.List<int> candidates)
        {
            var p = new Vector2(x, z);
            int best = 0;
            float bestSq = float.MaxValue;
            foreach (int i in candidates)
            {
                float d = (centers[i] - p).sqrMagnitude;
                if (d < bestSq) { bestSq = d; best = i; }
            }
            // Refines over CoarseStep frames either side of the best candidate. Indices wrap on a
            // looped track and are clamped otherwise; repeated clamped indices do no harm. With no
            // candidates, the search centres on frame 0.
            int from = best - CoarseStep, to = best + CoarseStep;
            for (int j = from; j <= to; j++)
            {
                int k = track.Loop ? track.Wrap(j) : Mathf.Clamp(j, 0, track.Count - 1);
                float d = (centers[k] - p).sqrMagnitude;
                if (d < bestSq) { bestSq = d; best = k; }
            }
            return best;
        }

        // Frames whose bound could put them within `radius` of `center`.
        protected System.Collections.Generic.List<int> CandidatesNear(Vector2 center, float radius)
        {
            float best = float.MaxValue;
            // Loop frames sit at 1e7 and so never come closest.
            foreach (int i in coarse) best = Mathf.Min(best, (centers[i] - center).magnitude);
            var list = new System.Collections.Generic.List<int>();
            // The search reach grows by twice the radius plus two coarse steps of frames. For
            // example, with best 100, radius 192 and a Spacing of 2, reach is 100 + 384 + 80 =
            // 564.
            float reach = best + radius * 2f + CoarseStep * track.Spacing * 2f;
            foreach (int i in coarse) if ((centers[i] - center).magnitude <= reach) list.Add(i);
            return list;
        }

        // Distance from a point to the nearest of the coarse frames.
        protected float MinTrackDistance(Vector2 p)
        {
            float best = float.MaxValue;
            foreach (int i in coarse)
                best = Mathf.Min(best, (centers[i] - p).magnitude);
            return best;
        }
        protected int NearestFrame(Vector3 p)
        {
            return Nearest(p.x, p.z, CandidatesNear(new Vector2(p.x, p.z), 0f));
        }

        // Distance past the asphalt edge, measured from the nearest frame's
        // centre; negative on the asphalt.
        protected float Clearance(Vector3 p)
        {
            int i = NearestFrame(p);
            // Measured as straight-line distance to the frame centre, not across the frame as in
            // HeightAt.
            return (centers[i] - new Vector2(p.x, p.z)).magnitude - track[i].HalfWidth;
        }

        // Ground height at a world point whose nearest frame is i. `beyond`
        // is how far the point lies past that frame's edge and shoulder,
        // signed: past it the ground takes its height from Shape().
        protected float HeightAt(float x, float z, int i, out float beyond)
        {
            TrackFrame f = track[i];
            Vector2 c = centers[i], r = rights[i];
            float across = (x - c.x) * r.x + (z - c.y) * r.y;
            float half = f.HalfWidth;
            beyond = Mathf.Abs(across) - half - Shoulder;
            // On the asphalt and shoulder the ground follows the banked cross-section 0.7 m below
            // the road. Clamping across keeps the shoulder at the edge height.
            if (beyond <= 0f) return UnderLoop(x, z, f.Position.y + f.Right.y * Mathf.Clamp(across, -half, half) - 0.7f);
            int side = across > 0f ? 1 : -1;
            // Past the edge, Shape() adds onto the height of the banked edge on that side.
            float edge = f.Position.y + f.Right.y * half * side;
            return UnderLoop(x, z, edge + Shape(i, side, beyond, x, z));
        }

        protected float HeightAt(float x, float z, int i)
        {
            float b;
            return HeightAt(x, z, i, out b);
        }

        // Drops the ground clear of any low loop frame the point lies under.
        private float UnderLoop(float x, float z, float height)
        {
            if (lowLoop.Count == 0 || !lowLoopBox.Contains(new Vector2(x, z))) return height;
            foreach (int l in lowLoop)
            {
                TrackFrame f = track[l];
                float dx = x - f.Position.x, dz = z - f.Position.z;
                Vector2 fw = new Vector2(f.Forward.x, f.Forward.z), r = new Vector2(f.Right.x, f.Right.z).normalized;
                // A point counts as under a frame when it is within half width + 3 m across and
                // two spacings along. Frames whose flat forward is near zero are tested across
                // only, which also keeps the division away from a near-zero magnitude.
                if (Mathf.Abs(dx * r.x + dz * r.y) <= f.HalfWidth + 3f && (fw.sqrMagnitude <= 0.01f || Mathf.Abs((dx * fw.x + dz * fw.y) / fw.magnitude) <= track.Spacing * 2f))
                    height = Mathf.Min(height, f.Position.y - 2.5f);
            }
            return height;
        }
        protected float GroundAt(Vector3 p)
        {
            return HeightAt(p.x, p.z, NearestFrame(p));
        }

        // A point on the course surface at the station given, offset across
        // the frame, following the banked surface.
        protected Vector3 CourseAt(TrackFrame f, float lateral)
        {
            int s = track.ClosestIndex(f.Position, -1, 50);
            // Lateral is normalised to -1..1 across the half width; points past the edge take the
            // edge height.
            float edge = Mathf.Clamp(lateral / f.HalfWidth, -1f, 1f);
            return f.Lateral(lateral, 0f) + f.Up * TrackSurface.GridHeight(course, s, edge);
        }

        // Checks against everything already placed on this section, so
        // scenery never lands on top of a rock or a building.
        protected bool Free(Vector3 c, float r)
        {
            var p = new Vector2(c.x, c.z);
            foreach ((Vector2 Center, float Radius) t in taken)
            {
                Vector2 d = t.Center - p;
                float min = r + t.Radius;
                // The comparison is strict, so circles that only touch count as free.
                if (d.sqrMagnitude < min * min) return false;
            }
            return true;
        }

        protected void Take(Vector3 c, float r)
        {
            taken.Add((new Vector2(c.x, c.z), r));
        }

        // A point `beyondEdge` metres past one asphalt edge, on the ground.
        // side is -1 (left) or +1 (right).
        protected Vector3 Beside(TrackFrame f, int side, float beyondEdge)
        {
            Vector3 p = f.Position + Flat(f.Right) * (side * (f.HalfWidth + beyondEdge));
            p.y = GroundAt(p);
            return p;
        }

        protected void BuildTerrain()
        {
            float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
            foreach (Vector2 c in centers)
            {
                // Skips the loop frames parked at 1e7 so they do not stretch the bounds.
                if (c.x > 1e6f) continue;
                minX = Mathf.Min(minX, c.x); maxX = Mathf.Max(maxX, c.x);
                minZ = Mathf.Min(minZ, c.y); maxZ = Mathf.Max(maxZ, c.y);
            }
            float margin = TerrainMargin;
            // Origins snap to multiples of ChunkSize, so chunks sit on a fixed grid. The upper
            // bounds are only tested against by the loops.
            minX = Mathf.Floor((minX - margin) / ChunkSize) * ChunkSize;
            minZ = Mathf.Floor((minZ - margin) / ChunkSize) * ChunkSize;
            int chunks = 0, verts = 0;

            // Finer cells near the course, coarser ones further out.
            for (float cx = minX; cx < maxX + margin; cx += ChunkSize)
            for (float cz = minZ; cz < maxZ + margin; cz += ChunkSize)
            {
                Vector2 center = new Vector2(cx + ChunkSize * 0.5f, cz + ChunkSize * 0.5f);
                float reach = MinTrackDistance(center);
                if (reach > TerrainCutoff) continue;
                // Cell size by distance of the chunk centre from the coarse frames: NearCell under
                // 300 m, 16 m under 650 m, 32 m up to CoarseBeyond, 64 m past it.
                float cell = reach < 300f ? NearCell : reach < 650f ? 16f : reach < CoarseBeyond ? 32f : 64f;
                // Only the closest band of chunks gets colliders.
                verts += BuildChunk(cx, cz, cell, CandidatesNear(center, 192f), reach < 300f);
                chunks++;
            }
            Debug.Log(string.Format("[ZalveZo] {0} terrain: {1} chunks, {2} vertices.", root.name, chunks, verts));
        }

        private int BuildChunk(float x0, float z0, float cell, System.Collections.Generic.List<int> candidates, bool collide)
        {
            // Every corner is sampled once up front, with a one-cell ring
            // around the chunk for the normals, in parallel where the shape
            // allows it.
            int n = Mathf.RoundToInt(ChunkSize / cell), stride = n + 3;
            float[] h = new float[stride * stride], beyond = new float[stride * stride];
            int[] near = new int[stride * stride];
            float hide = HiddenBelow ?? float.MinValue;
            // Each task writes only row j of h, beyond and near, so the tasks never write the same
            // slot.
            if (ThreadSafeShape && stride > 16)
                System.Threading.Tasks.Parallel.For(0, stride, j =>
                {
                    for (int i = 0; i < stride; i++)
                    {
                        float x = x0 + (i - 1) * cell, z = z0 + (j - 1) * cell;
                        int g = Nearest(x, z, candidates);
                        h[j * stride + i] = HeightAt(x, z, g, out beyond[j * stride + i]);
                        near[j * stride + i] = g;
                    }
                });
            else
                for (int j = 0; j < stride; j++) for (int i = 0; i < stride; i++)
                {
                    float x = x0 + (i - 1) * cell, z = z0 + (j - 1) * cell;
                    int g = Nearest(x, z, candidates);
                    h[j * stride + i] = HeightAt(x, z, g, out beyond[j * stride + i]);
                    near[j * stride + i] = g;
                }
            // The ring shifts indices by one, so hv(-1, -1) is the ring's corner and hv(0, 0) is
            // the chunk's first corner.
            float hv(int i, int j) { return h[(j + 1) * stride + (i + 1)]; }
            float bv(int i, int j) { return beyond[(j + 1) * stride + (i + 1)]; }
            Vector3 at(int i, int j) { return new Vector3(x0 + i * cell, hv(i, j), z0 + j * cell); }
            Vector3 nm(int i, int j)
            {
                // This is a central difference over two cells, so the y term is 2 * cell to keep
                // the slope scale right.
                return new Vector3(hv(i - 1, j) - hv(i + 1, j), 2f * cell, hv(i, j - 1) - hv(i, j + 1)).normalized;
            }
            bool built = false;
            // The whole chunk is dropped when no sample rises above hide. With no HiddenBelow,
            // hide is float.MinValue and every finite height passes.
            foreach (float hv2 in h) if (hv2 > hide) { built = true; break; }
            if (!built) return 0;
            Material[] grounds = Grounds;
            MeshBuilder[] mbs = new MeshBuilder[grounds.Length];
            int[][] maps = new int[grounds.Length][];
            for (int g = 0; g < grounds.Length; g++)
            {
                mbs[g] = new MeshBuilder();
                maps[g] = new int[(n + 1) * (n + 1)];
                for (int k = 0; k < maps[g].Length; k++) maps[g][k] = -1;
            }

            for (int j = 0; j < n; j++)
            for (int i = 0; i < n; i++)
            {
                float h00 = hv(i, j), h10 = hv(i + 1, j), h11 = hv(i + 1, j + 1), h01 = hv(i, j + 1);
                // A cell is dropped only when all four corners lie below hide.
                if (h00 < hide && h10 < hide && h11 < hide && h01 < hide) continue;
                Vector3 normal = (nm(i, j) + nm(i + 1, j) + nm(i + 1, j + 1) + nm(i, j + 1)).normalized;
                float ec = (bv(i, j) + bv(i + 1, j) + bv(i + 1, j + 1) + bv(i, j + 1)) * 0.25f;
                // The chosen kind is clamped to a valid material index.
                int v = Mathf.Clamp(Ground(normal, (h00 + h10 + h11 + h01) * 0.25f, ec), 0, grounds.Length - 1);
                MeshBuilder mb = mbs[v];
                int[] map = maps[v];
                // Each material has its own vertex map, so a corner shared by two ground kinds is
                // added once to each mesh, and every mesh stands on its own. A -1 entry means that
                // corner is not in this builder yet.
                int C(int x, int y)
                {
                    int k = y * (n + 1) + x;
                    if (map[k] >= 0) return map[k];
                    map[k] = mb.Vertices.Count;
                    Vector3 p = at(x, y);
                    mb.Vertices.Add(p);
                    mb.Normals.Add(nm(x, y));
                    mb.UVs.Add(GroundUV(v, p, near[(y + 1) * stride + (x + 1)]));
                    return map[k];
                }
                int A = C(i, j), B = C(i + 1, j), D = C(i + 1, j + 1), F = C(i, j + 1);
                // A, F, D and A, D, B run clockwise when seen from above, which is Unity's
                // front-face order, so the cells face up.
                mb.Triangles.Add(A); mb.Triangles.Add(F); mb.Triangles.Add(D);
                mb.Triangles.Add(A); mb.Triangles.Add(D); mb.Triangles.Add(B);
            }
            // Skirts go into the last ground kind's builder, so that mesh can be emitted even when
            // it has no cells of its own.
            MeshBuilder skirt = mbs[grounds.Length - 1];
            for (int i = 0; i < n; i++)
            {
                AddSkirt(skirt, at(i, 0), at(i + 1, 0), hide);
                AddSkirt(skirt, at(i + 1, n), at(i, n), hide);
                AddSkirt(skirt, at(0, i + 1), at(0, i), hide);
                AddSkirt(skirt, at(n, i), at(n, i + 1), hide);
            }

            int made = 0;
            for (int g = 0; g < grounds.Length; g++)
            {
                MeshBuilder mb = mbs[g];
                // The count includes vertices of builders that emit nothing.
                made += mb.VertexCount;
                if (mb.Triangles.Count == 0) continue;
                // Shadows are only cast by collider chunks, and then only when TerrainShadows is
                // set.
                GameObject go = mb.Emit(root, string.Format("Terrain_{0}_{1:0}_{2:0}", grounds[g].name, x0, z0), grounds[g], TerrainShadows && collide);
                go.isStatic = true;
                if (collide) go.AddComponent<MeshCollider>().sharedMesh = go.GetComponent<MeshFilter>().sharedMesh;
            }
            return made;
        }

        // A two-sided skirt hanging down a chunk edge, so no gap shows
        // between neighbouring chunks.
        private static void AddSkirt(MeshBuilder mb, Vector3 a, Vector3 b, float hide)
        {
            // A skirt is skipped only when both ends lie below hide.
            if (a.y < hide && b.y < hide) return;
            Vector3 down = Vector3.down * 12f;
            // Both windings are added so the skirt shows from either side.
            mb.AddQuad(a, a + down, b + down, b, Rect.zero);
            mb.AddQuad(b, b + down, a + down, a, Rect.zero);
        }

        // ------------------------------------------------------------------
        // Scenery shared by all off-road arenas.

        // A conifer of stacked cones on a trunk, optionally snow-capped.
        protected void AddPine(Material needles, Vector3 foot, float height, Material snowCap = null)
        {
            float girth = height * Range(0.26f, 0.38f);
            // The trunk starts 0.5 m below the foot so no gap shows on a slope.
            batches.For(mats.Metal).AddBeam(foot - Vector3.up * 0.5f, foot + Vector3.up * (height * 0.3f), height * 0.03f, Vector3.forward);
            float twist = Range(0f, 60f);
            MeshBuilder b = batches.For(needles);
            AddCone(b, foot + Vector3.up * (height * 0.18f), height * 0.55f, girth, twist, 10);
            AddCone(b, foot + Vector3.up * (height * 0.5f), height * 0.5f, girth * 0.65f, twist + 30f, 10);
            if (snowCap == null) return;
            MeshBuilder s = batches.For(snowCap);
            AddCone(s, foot + Vector3.up * (height * 0.56f), height * 0.17f, girth * 0.32f, twist, 6);
            AddCone(s, foot + Vector3.up * (height * 0.84f), height * 0.16f, girth * 0.2f, twist + 30f, 6);
        }

        // A small cluster of tumbled boulders.
        protected void AddBoulder(Material rock, Vector3 at, float size)
        {
            MeshBuilder mb = batches.For(rock);
            int count = rng.Next(2, 4);
            for (int i = 0; i < count; i++)
            {
                Vector3 at2 = at + new Vector3(Range(-0.3f, 0.3f), Range(0f, 0.35f), Range(-0.3f, 0.3f)) * size;
                mb.AddBox(at2, Quaternion.Euler(Range(-25f, 25f), Range(0f, 90f), Range(-25f, 25f)), new Vector3(size * Range(0.6f, 1f), size * Range(0.5f, 0.8f), size * Range(0.6f, 1f)), 4f, true);
            }
        }

        // A sign standing just past the asphalt at a course distance, turned
        // towards the oncoming rider, on posts either side.
        protected void AddTrailSign(float distance, int side, string text, float letter = 1.1f, float raise = 3.2f)
        {
            // Distances past the last frame place nothing.
            if (distance > track.LastDistance) return;
            TrackFrame f = track.FrameAt(distance);
            // The panel faces back down the course, angled towards the track centre.
            Vector3 face = (-Flat(f.Forward) - Flat(f.Right) * (side * 0.35f)).normalized;
            Vector3 foot = Beside(f, side, 3f);
            Vector3 o = foot + Vector3.up * raise;
            float width = AddSignPanel(o, face, text, letter, rng.Next(mats.Neon.Length));
            Vector3 across = Vector3.Cross(Vector3.up, face).normalized;
            foreach (float s in new[] { -0.35f, 0.35f })
            {
                Vector3 e = o + across * (s * width);
                // Posts run from 1 m under the foot up to the panel's centre height.
                batches.For(mats.Metal).AddBeam(new Vector3(e.x, foot.y - 1f, e.z), e, 0.14f, Vector3.forward);
            }
            Take(foot, width * 0.6f);
        }

        // A one-storey outbuilding at a ground point, facing face.
        protected void AddCabin(Vector3 foot, Vector3 facing, Vector3 size, Material walls, Material roof, string sign = null)
        {
            Quaternion rot = Quaternion.LookRotation(facing, Vector3.up);
            // The box is 1 m taller and centred 0.5 m lower, so 1 m is buried below the foot while
            // the top stays at size.y.
            batches.For(walls).AddBox(foot + Vector3.up * (size.y * 0.5f - 0.5f), rot, new Vector3(size.x, size.y + 1f, size.z), 4f, false);

            // Twin pitches either side of a ridge.
            Vector3 across = Vector3.Cross(Vector3.up, facing).normalized;
            // The eaves overhang the walls by 0.6 m, and the ridge rises 0.35 of the width.
            float span = size.x * 0.5f + 0.6f, rise = size.x * 0.35f;
            Vector3 ridge = foot + Vector3.up * (size.y + rise);
            foreach (int s in new[] { -1, 1 })
            {
                Vector3 eave = foot + Vector3.up * size.y + across * (s * span);
                Vector3 foot2 = (ridge + eave) * 0.5f;
                Vector3 normal = (ridge - eave).normalized;
                Quaternion slope = Quaternion.LookRotation(facing, Vector3.Cross(facing, normal) * -s);
                batches.For(roof).AddBox(foot2, slope, new Vector3((ridge - eave).magnitude + 0.3f, 0.35f, size.z + 1.2f), 2f, true);
            }

            Vector3 front = foot + facing * (size.z * 0.5f + 0.03f);
            MeshBuilder lit = unlitBatches.For(mats.LaneLight);
            foreach (float s in new[] { -0.28f, 0.28f })
                if (Chance(0.7))
                    lit.AddFacingQuad(front + across * (s * size.x) + Vector3.up * (size.y * 0.5f), facing, Vector3.up, 1.1f, 1.2f, GlyphAtlas.Solid);
            // One light in front of the door.
            RequestLight(front + facing * 2f + Vector3.up * 2.6f, mats.NeonColors[3], 1800f, 12f, false, true);
            if (sign != null)
            {
                // The letter height is capped at 1.1 and shrunk so the text fits 80% of the width.
                // Max(1, …) keeps a short or empty sign from dividing by zero.
                float letter = Mathf.Min(1.1f, size.x * 0.8f / Mathf.Max(1f, sign.Length * 0.85f));
                AddSignPanel(front + facing * 0.2f + Vector3.up * (size.y + rise * 0.4f), facing, sign, letter, rng.Next(mats.Neon.Length));
            }
            Take(foot, Mathf.Max(size.x, size.z) * 0.7f);
        }

        // A stack of logs with flame cones, sparks, a flickering light and a
        // fire sound at a ground point.
        protected void AddBonfire(Vector3 at, Material logs)
        {
            // One flame material is made per builder and shared by all its bonfires.
            if (bonfireFlame == null)
            {
                bonfireFlame = new Material(mats.WarmLamp) { name = "Bonfire" };
                bonfireFlame.SetColor("_EmissiveColor", new Color(1f, 0.45f, 0.12f) * 30f);
            }

            MeshBuilder b = batches.For(logs);
            for (int i = 0; i < 6; i++)
            {
                // Six logs at 30° steps cross the centre, giving twelve ends around it. Every
                // other log has one end raised 0.35 m.
                float a = i * 30f * Mathf.Deg2Rad;
                Vector3 end = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 1.3f;
                b.AddBeam(at - end + Vector3.up * 0.2f, at + end + Vector3.up * (0.2f + (i % 2) * 0.35f), 0.2f, Vector3.up);
            }

            MeshBuilder flame = unlitBatches.For(bonfireFlame);
            for (int i = 0; i < 7; i++)
                AddCone(flame, at + new Vector3(Range(-0.6f, 0.6f), 0.3f, Range(-0.6f, 0.6f)), Range(1.2f, 2.6f), Range(0.3f, 0.55f), Range(0f, 60f), 6);

            var emitter = new GameObject("BonfireSparks");
            emitter.transform.SetParent(root, false);
            emitter.transform.position = at + Vector3.up * 1.5f;
            ParticleSystem ps = emitter.AddComponent<ParticleSystem>();
            // Emission is stopped and cleared while the modules are set, then started at the end.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var mainModule = ps.main;
            mainModule.simulationSpace = ParticleSystemSimulationSpace.World;
            mainModule.startLifetime = new ParticleSystem.MinMaxCurve(1.5f, 3f);
            mainModule.startSpeed = new ParticleSystem.MinMaxCurve(2f, 5f);
            mainModule.startSize = new ParticleSystem.MinMaxCurve(0.06f, 0.14f);
            mainModule.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.8f, 0.4f), new Color(1f, 0.4f, 0.1f));
            mainModule.maxParticles = 120;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 15f;
            shape.radius = 0.8f;
            // The cone is turned -90° about x so sparks rise.
            shape.rotation = new Vector3(-90f, 0f, 0f);
            var noise = ps.noise;
            noise.enabled = true;
            noise.strength = 1f;
            var emission = ps.emission;
            emission.rateOverTime = 30f;
            var colorOver = ps.colorOverLifetime;
            colorOver.enabled = true;
            colorOver.color = new Gradient
            {
                colorKeys = new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(1f, 0.3f, 0.05f), 1f) },
                alphaKeys = new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) },
            };
            ParticleSystemRenderer pr = emitter.GetComponent<ParticleSystemRenderer>();
            // Each bonfire gets its own sparks material.
            var spray = new Material(mats.Spray) { name = "Sparks" };
            spray.SetColor("_Tint", Color.white);
            spray.SetFloat("_Intensity", 10f);
            pr.sharedMaterial = spray;
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            pr.receiveShadows = false;
            ps.Play();

            var light = CityBuilder.CreatePointLight(root, at + Vector3.up * 2f, new Color(1f, 0.5f, 0.2f), 30000f, 30f, true);
            light.gameObject.AddComponent<Firelight>();
            AddSound(at, ProceduralAudio.FireLoop(), 0.8f, 6f, 60f);
        }

        // Ground markings for jump faces: a magenta tape line across the run
        // and a sign standing back before the takeoff.
        protected void BuildKickerMarks()
        {
            if (def.Jumps == null) return;
            foreach (float a in def.Jumps)
            {
                // Tape goes half a metre before the jump distance, across 95% of the width, raised
                // 0.08 m off the course surface.
                TrackFrame top = track.FrameAt(a - 0.5f);
                Vector3 u = CourseAt(top, -top.HalfWidth * 0.95f) + top.Up * 0.08f;
                Vector3 v = CourseAt(top, top.HalfWidth * 0.95f) + top.Up * 0.08f;
                unlitBatches.For(mats.RailMagenta).AddBeam(u, v, 0.3f, top.Up);

                // The sign stands 60 m back along the course from the jump.
                TrackFrame back = track.FrameAt(a - 60f);
                Vector3 away = -Flat(back.Forward);
                foreach (int s in new[] { -1, 1 })
                {
                    Vector3 post = back.Lateral(s * (back.HalfWidth + 1.5f), 0f);
                    batches.For(mats.Metal).AddBeam(post - Vector3.up, post + Vector3.up * 7f, 0.15f, away);
                }
                AddSignPanel(back.Lateral(0f, 7.2f), away, "JUMP", 1.6f, 0);
            }
        }

        // Lamp posts on alternating sides along the course, skipping loops
        // and tubes.
        protected void BuildCourseLights(float spacing, float height, Color light, float lumens)
        {
            // The side flips before each use, so the first lamp goes on side -1. It also flips on
            // skipped loop and tube frames, so the spacing of the alternation holds.
            int side = 1;
            // Lamps stop 10 m before the last distance and start 20 m after the first.
            float end = track.LastDistance - 10f;
            for (float d = track.FirstDistance + 20f; d < end; d += spacing)
            {
                side = -side;
                TrackFrame f = track.FrameAt(d);
                if (f.Zone == TrackZone.Loop || f.Zone == TrackZone.Tube) continue;
                AddLampPost(f, side, mats.RailCyan, light, height, lumens, true);
            }
        }
    }
}
