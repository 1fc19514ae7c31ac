/*
 * Builds a coastal scene around a track spline: a chunked height-field terrain, a sea, bridge
 * arches, sea stacks, pines and bushes, lamps, signs, two roadside towns, a lighthouse, surf,
 * drifting boats, a moving ship and whale spouts. The constructor flattens the track samples into
 * XZ centers and right vectors, precomputes per-sample bridge and town weights, and picks a sparse
 * index list. HeightAt turns these into an analytic ground height, and GroundAt chains
 * CandidatesNear, Nearest and HeightAt so every placement step can query the ground without
 * reading the built meshes. Build runs the steps in a fixed order, and they all draw from the
 * shared rng, so reordering or adding steps changes every later random choice.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace ZalveZo
{
    // Terrain is built in 256 m chunks whose cell size follows the distance to the road:
    // 8 m near it, 16 m further out, 32 m far away. Only the near chunks get colliders.
    public class CoastBuilder : TracksideBuilder
    {
        /// <summary>
        /// Extra lateral margin past the road's half width before the terrain leaves the road
        /// profile. Bridge arches, tree offsets and building setbacks also use it.
        /// </summary>
        private const float Shoulder = 2.5f;
        /// <summary>
        /// Lowest seaward ground level; HeightAt floors the sea side at SeaFloor plus up to 4 m of
        /// broad noise.
        /// </summary>
        private const float SeaFloor = -14f;
        /// <summary>
        /// Height threshold for culling. A chunk is skipped when all its samples lie below it, and
        /// so is any grid cell or skirt edge whose corners all lie below it.
        /// </summary>
        private const float Underwater = -3f;
        /// <summary>
        /// Chunk edge in meters. BuildTerrain snaps the grid origin to a multiple of this, so chunk
        /// corners land on the same world lattice whatever the track bounds are.
        /// </summary>
        private const float ChunkSize = 256f;
        /// <summary>
        /// Cell size for chunks within 350 m of the road: 256 / 8 gives 32 cells per side.
        /// </summary>
        private const float NearCell = 8f;
        private const float LampSpacing = 45f;
        /// <summary>
        /// Passed to Finish at the end of Build together with all lights requested earlier.
        /// </summary>
        private const int MaxLights = 260;
        /// <summary>
        /// Sampling stride of the coarse index list. Nearest also uses it as the half-width of the
        /// fine search window around the coarse winner.
        /// </summary>
        private const int CoarseStep = 20;

        /// <summary>
        /// The materials are built once in the constructor and reused by every chunk, batch and
        /// prop.
        /// </summary>
        private readonly Material rock;
        private readonly Material scrub;
        private readonly Material foliage;
        private readonly Material sea;
        private readonly Material whitewash;
        private readonly Material glowSurf;
        private readonly Material seaLion;
        private readonly Material bush;

        /// <summary>
        /// XZ position of each track sample; the Vector2's y holds world z.
        /// </summary>
        private readonly Vector2[] centers;
        /// <summary>
        /// Horizontal unit right vector of each sample. HeightAt projects onto it to get the signed
        /// lateral offset in meters.
        /// </summary>
        private readonly Vector2[] rights;
        /// <summary>
        /// Per-sample 0..1: 0 outside bridge zones, rising to 1 once a sample is 50 m inside one.
        /// </summary>
        private readonly float[] bridgeWeight;
        /// <summary>
        /// Per-sample 0..1: 1 in town zones, falling to 0 over the 100 m outside them.
        /// </summary>
        private readonly float[] townWeight;
        /// <summary>
        /// Every CoarseStep-th sample index, plus the last one, used for cheap first-pass distance
        /// searches.
        /// </summary>
        private readonly int[] coarse;

        /// <summary>
        /// All per-sample caches are filled here, and HeightAt and the searches read them, so the
        /// object must be constructed before anything is built.
        /// </summary>
        public CoastBuilder(TrackSpline track, WorldMaterials mats, Transform parent, int seed)
            : base(track, mats, parent, seed, "Coast")
        {
            // Rock and scrub are new copies of the track surface materials, so the colour and
            // smoothness changes below stay on these copies.
            rock = new Material(TrackSurface.MaterialFor(TrackZone.Crest, mats)) { name = "Rock" };
            rock.SetColor("_BaseColor", new Color(0.075f, 0.068f, 0.06f));
            rock.SetFloat("_Smoothness", 0.25f);
            rock.SetFloat("_CoatMask", 0f);

            scrub = new Material(TrackSurface.MaterialFor(TrackZone.Scree, mats)) { name = "Scrub" };
            scrub.SetColor("_BaseColor", new Color(0.05f, 0.11f, 0.035f));
            scrub.SetFloat("_Smoothness", 0.15f);
            scrub.SetFloat("_CoatMask", 0f);

            bush = WorldMaterials.Plain(mats.Metal, new Color(0.03f, 0.075f, 0.025f), 0.25f, "CoastalSage", 0f, 0f);
            foliage = WorldMaterials.Plain(mats.Metal, new Color(0.012f, 0.025f, 0.018f), 0.3f, "Pine", 0f, 0f);
            sea = WorldMaterials.Plain(mats.Metal, new Color(0.004f, 0.008f, 0.016f), 0.94f, "Sea", 0f, 1f);
            sea.SetColor("_EmissiveColor", new Color(0.02f, 0.05f, 0.12f));
            whitewash = WorldMaterials.Plain(mats.Metal, new Color(0.5f, 0.52f, 0.55f), 0.5f, "Whitewash", 0f, 0f);
            seaLion = WorldMaterials.Plain(mats.Metal, new Color(0.08f, 0.06f, 0.045f), 0.8f, "SeaLion", 0f, 0.8f);

            // Tinted copy of the spray material; it is used for the glowing breakers around sea
            // stacks and along the shore.
            glowSurf = new Material(mats.Spray) { name = "Bioluminescence" };
            glowSurf.SetColor("_Tint", new Color(0.25f, 0.7f, 1f, 1f));
            glowSurf.SetFloat("_Intensity", 16f);

            int count = track.Count;
            centers = new Vector2[count];
            rights = new Vector2[count];
            for (int i = 0; i < count; i++)
            {
                TrackFrame frame = track[i];
                centers[i] = new Vector2(frame.Position.x, frame.Position.z);
                // The right vector is flattened before normalizing, because its y part is the road
                // bank that HeightAt reads separately. Without normalizing, lateral offsets would
                // be shortened on banked samples.
                rights[i] = new Vector2(frame.Right.x, frame.Right.z).normalized;
            }

            // Bridges fade in over 50 m inside the zone, so terrain is only carved deep within a
            // bridge span. Towns fade out over 100 m outside the zone, so the town profile blends
            // into the cliffs.
            bridgeWeight = ZoneWeight(TrackZone.Bridge, true, 50f);
            townWeight = ZoneWeight(TrackZone.Town, false, 100f);

            // Example with 105 samples: 0, 20, 40, 60, 80, 100 are added, then 104 is appended
            // below so the track end is always represented. The track must have at least one
            // sample, because the last list element is read.
            var coarseList = new List<int>();
            for (int i = 0; i < count; i += CoarseStep)
            {
                coarseList.Add(i);
            }
            if (coarseList[coarseList.Count - 1] != count - 1)
            {
                coarseList.Add(count - 1);
            }
            coarse = coarseList.ToArray();
        }

        /// <summary>
        /// Terrain comes first, but later steps take heights from GroundAt and not from the built
        /// meshes. The order matters for the random sequence and for Finish being called last with
        /// the light limit.
        /// </summary>
        public void Build()
        {
            BuildTerrain();
            BuildSea();
            BuildBridges();
            BuildSeaStacks();
            BuildTrees();
            BuildLamps();
            BuildRoadSigns();
            // One town spans 10 m after the track start to 470 m along it; the other runs from 150
            // m before Length to 10 m before the last distance.
            BuildTown(track.FirstDistance + 10f, 470f);
            BuildTown(track.Length - 150f, track.LastDistance - 10f);
            BuildLighthouse();
            BuildSurf();
            BuildBoats();
            BuildShip();
            BuildWhales();
            Finish(MaxLights);
        }

        // Per track sample: a 0..1 weight that fades over `meters` at the zone's edges.
        private float[] ZoneWeight(TrackZone zone, bool inside, float meters)
        {
            int count = track.Count;
            float[] run = new float[count];
            const float far = 1e6f;

            float steps = far;
            for (int i = 0; i < count; i++)
            {
                // The condition flips with inside: with inside false, the run counts samples
                // outside the zone, so run becomes the distance to the nearest zone sample.
                steps = (track[i].Zone == zone) == inside ? steps + 1f : 0f;
                run[i] = steps;
            }
            steps = far;
            for (int i = count - 1; i >= 0; i--)
            {
                steps = (track[i].Zone == zone) == inside ? steps + 1f : 0f;
                run[i] = Mathf.Min(run[i], steps);
            }

            float[] weight = new float[count];
            for (int i = 0; i < count; i++)
            {
                bool inZone = track[i].Zone == zone;
                // Converts the sample count to meters through the track's sample spacing.
                float distance = run[i] * track.Spacing;
                if (inside)
                {
                    // Example: a bridge over samples 10..19 with 5 m spacing. Sample 10 has
                    // forward run 1 and backward run 10, so distance is 5 m, and SmoothStep(0, 1,
                    // 0.1) gives about 0.028. The weight reaches 1 only 50 m from both ends.
                    weight[i] = inZone ? Mathf.SmoothStep(0f, 1f, distance / meters) : 0f;
                }
                else
                {
                    // Example: two samples outside a town at 5 m spacing gives 10 m; 10 / 100 =
                    // 0.1, and SmoothStep(1, 0, 0.1) gives about 0.972.
                    weight[i] = inZone ? 1f : Mathf.SmoothStep(1f, 0f, distance / meters);
                }
            }
            return weight;
        }

        /// <summary>
        /// Two-stage search: it takes the closest of the candidate samples (normally coarse
        /// indices), then rescans every sample within CoarseStep of that winner. The result is the
        /// closest sample in that window, not necessarily across the whole track. With an empty
        /// candidate list best stays 0 and only samples 0..CoarseStep are scanned.
        /// </summary>
        private int Nearest(float x, float z, List<int> candidates)
        {
            var p = new Vector2(x, z);
            int best = 0;
            float bestSq = float.MaxValue;
            foreach (int i in candidates)
            {
                float sq = (centers[i] - p).sqrMagnitude;
                if (sq < bestSq)
                {
                    bestSq = sq;
                    best = i;
                }
            }

            int lo = Mathf.Max(0, best - CoarseStep);
            int hi = Mathf.Min(track.Count - 1, best + CoarseStep);
            for (int i = lo; i <= hi; i++)
            {
                float sq = (centers[i] - p).sqrMagnitude;
                if (sq < bestSq)
                {
                    bestSq = sq;
                    best = i;
                }
            }
            return best;
        }

        /// <summary>
        /// Keeps the coarse samples within nearest + 2 × radius + two coarse spans of center. For
        /// any point up to radius from center, each distance shifts by at most radius, so that
        /// point's coarse winner stays in the list. That lets BuildChunk reuse one list for every
        /// sample in a chunk. Example: radius 192, spacing 2 m, nearest 300 m gives a limit of 300
        /// + 384 + 80 = 764 m.
        /// </summary>
        private List<int> CandidatesNear(Vector2 center, float radius)
        {
            float nearest = float.MaxValue;
            foreach (int i in coarse)
            {
                nearest = Mathf.Min(nearest, (centers[i] - center).magnitude);
            }

            var result = new List<int>();
            float limit = nearest + radius * 2f + CoarseStep * track.Spacing * 2f;
            foreach (int i in coarse)
            {
                if ((centers[i] - center).magnitude <= limit)
                {
                    result.Add(i);
                }
            }
            return result;
        }

        /// <summary>
        /// Uses only coarse samples, so the result can be larger than the true road distance;
        /// BuildTerrain uses it only to pick chunk resolution and to skip distant chunks.
        /// </summary>
        private float MinRoadDistance(Vector2 p)
        {
            float nearest = float.MaxValue;
            foreach (int i in coarse)
            {
                nearest = Mathf.Min(nearest, (centers[i] - p).magnitude);
            }
            return nearest;
        }

        // Left of the road rises inland, right of it falls to the sea.
        private float HeightAt(float x, float z, int i)
        {
            TrackFrame frame = track[i];
            Vector2 center = centers[i];
            Vector2 right = rights[i];
            float lateral = (x - center.x) * right.x + (z - center.y) * right.y;
            float halfWidth = frame.HalfWidth;
            float beyond = Mathf.Abs(lateral) - halfWidth - Shoulder;
            float broad = Mathf.PerlinNoise(x * 0.0035f + 17f, z * 0.0035f + 5f);
            float fine = Mathf.PerlinNoise(x * 0.03f + 3f, z * 0.03f + 9f) - 0.5f;
            // The y of the unnormalized right vector acts as bank: height change per meter of
            // lateral offset across the road.
            float bank = frame.Right.y;
            float height;

            if (beyond <= 0f)
            {
                // Within the road band the ground follows the banked road plane 0.6 m below it,
                // with the offset clamped to the half width.
                height = frame.Position.y + bank * Mathf.Clamp(lateral, -halfWidth, halfWidth) - 0.6f;
            }
            else if (lateral < 0f)
            {
                // Inland side: a cut rises at slope 1.5 up to cutHeight (3 to 12 m), then a hill
                // approaches 110 to 280 m with a 180 m e-folding distance. Example with broad 0.5
                // and beyond 20: cutHeight 7.5, cut 7.5, slopeRun 15, hill 195 × (1 − e^(−15/180))
                // ≈ 15.6, so about 23 m above the edge before noise.
                float edge = frame.Position.y - bank * halfWidth - 0.6f;
                float cutHeight = 3f + 9f * broad;
                float cut = Mathf.Min(beyond * 1.5f, cutHeight);
                float slopeRun = Mathf.Max(0f, beyond - cutHeight / 1.5f);
                float hill = (110f + 170f * broad) * (1f - Mathf.Exp(-slopeRun / 180f));
                // Town profile: a 4% grade for the first 140 m, then a rise toward 80 to 180 m.
                // townWeight blends from the cut-and-hill profile to this.
                float town = Mathf.Min(beyond, 140f) * 0.04f
                    + (80f + 100f * broad) * (1f - Mathf.Exp(-Mathf.Max(0f, beyond - 140f) / 200f));
                height = edge + Mathf.Lerp(cut + hill, town, townWeight[i]) + fine * Mathf.Min(beyond * 0.3f, 6f);
            }
            else
            {
                // Seaward side: a gentle verge falls at 0.25 for 1.5 to 6.5 m, then a cliff drops
                // at 1.8 to 3.3 per meter. Example with broad 0.5 and beyond 10: verge 4, cliff =
                // 1 + 6 × 2.55 ≈ 16.3 m below the edge.
                float edge = frame.Position.y + bank * halfWidth - 0.6f;
                float verge = 1.5f + 5f * broad;
                float cliff = beyond < verge
                    ? beyond * 0.25f
                    : verge * 0.25f + (beyond - verge) * (1.8f + 1.5f * broad);
                float town = beyond * 0.1f;
                height = edge - Mathf.Lerp(cliff, town, townWeight[i]) + fine * Mathf.Min(beyond * 0.3f, 4f);
                // Floors the seaward drop so the seabed stays between SeaFloor and SeaFloor + 4.
                height = Mathf.Max(height, SeaFloor + 4f * broad);
            }

            float bridge = bridgeWeight[i];
            if (bridge > 0f)
            {
                // In bridge zones a canyon profile is blended in: inland it rises 0.22 per meter
                // from 1.5 m, seaward it falls 0.15 per meter from 0.5 m down to SeaFloor. Taking
                // the minimum means the bridge only lowers ground.
                float off = Mathf.Max(0f, Mathf.Abs(lateral) - halfWidth);
                float canyon = lateral < 0f
                    ? 1.5f + off * 0.22f + fine * 3f
                    : Mathf.Max(SeaFloor, 0.5f - off * 0.15f);
                height = Mathf.Lerp(height, Mathf.Min(height, canyon), bridge);
            }

            float outside = Mathf.Max(0f, Mathf.Abs(lateral) - halfWidth);
            // Within 12 m of the edge, the height is capped at road level − 0.6 plus 0.6 × outside
            // / (12 − outside). At the edge the cap sits 0.6 m below the road, at 6 m out it is
            // level with the road, and it grows without bound toward 12 m, where the cap stops
            // applying.
            if (outside < 12f)
            {
                height = Mathf.Min(height,
                    frame.Position.y + bank * Mathf.Clamp(lateral, -halfWidth, halfWidth) - 0.6f + 0.6f * outside / (12f - outside));
            }
            return height;
        }

        /// <summary>
        /// Height of the analytic ground under p's XZ; p.y is ignored. A radius of 0 is enough
        /// because only this one point is queried.
        /// </summary>
        private float GroundAt(Vector3 p)
        {
            List<int> candidates = CandidatesNear(new Vector2(p.x, p.z), 0f);
            return HeightAt(p.x, p.z, Nearest(p.x, p.z, candidates));
        }

        /// <summary>
        /// Covers the track's bounding box padded by 1100 m. The minimum corner is snapped down to
        /// a multiple of ChunkSize, while the loops stop past max + pad. Chunks whose center is
        /// more than 1300 m from the road are skipped. Resolution steps from 8 m cells (under 350
        /// m) to 16 m (under 750 m) to 32 m; for example a chunk center 500 m out gets 16 cells per
        /// side. Only the 8 m chunks receive colliders.
        /// </summary>
        private void BuildTerrain()
        {
            const float pad = 1100f;
            float minX = float.MaxValue;
            float maxX = float.MinValue;
            float minZ = float.MaxValue;
            float maxZ = float.MinValue;
            foreach (Vector2 c in centers)
            {
                minX = Mathf.Min(minX, c.x);
                maxX = Mathf.Max(maxX, c.x);
                minZ = Mathf.Min(minZ, c.y);
                maxZ = Mathf.Max(maxZ, c.y);
            }
            minX = Mathf.Floor((minX - pad) / ChunkSize) * ChunkSize;
            minZ = Mathf.Floor((minZ - pad) / ChunkSize) * ChunkSize;

            int chunks = 0;
            int vertices = 0;
            for (float x = minX; x < maxX + pad; x += ChunkSize)
            {
                for (float z = minZ; z < maxZ + pad; z += ChunkSize)
                {
                    var mid = new Vector2(x + ChunkSize * 0.5f, z + ChunkSize * 0.5f);
                    float distance = MinRoadDistance(mid);
                    if (distance > 1300f)
                    {
                        continue;
                    }
                    float cell = distance < 350f ? NearCell : distance < 750f ? 16f : 32f;
                    // 192 m is the search radius for CandidatesNear, which shares one candidate
                    // list across all samples of the chunk.
                    vertices += BuildChunk(x, z, cell, CandidatesNear(mid, 192f), distance < 350f);
                    chunks++;
                }
            }
            Debug.Log(string.Format("[ZalveZo] Coast terrain: {0} chunks, {1} vertices.", chunks, vertices));
        }

        /// <summary>
        /// Samples heights on an (n+3)² grid: the n+1 vertex rows plus a one-sample border on every
        /// side. That lets the central-difference normals at chunk edges use real neighbouring
        /// heights, so shading matches across chunks. Example: cell 8 gives n = 32, stride 35 and
        /// 1225 height samples. Returns the vertex count of the emitted meshes, or 0 when nothing
        /// rises above Underwater.
        /// </summary>
        private int BuildChunk(float x0, float z0, float cell, List<int> candidates, bool collide)
        {
            int n = Mathf.RoundToInt(ChunkSize / cell);
            int stride = n + 3;
            float[] h = new float[stride * stride];

            // Shifts indices by one so vertex coordinates run from 0 to n, with −1 and n+1
            // reaching the border.
            float H(int i, int j) => h[(j + 1) * stride + (i + 1)];

            Vector3 P(int i, int j) => new Vector3(x0 + i * cell, H(i, j), z0 + j * cell);

            // Central-difference normal: the height differences across two cells against a 2 ×
            // cell run, normalized.
            Vector3 N(int i, int j) =>
                new Vector3(H(i - 1, j) - H(i + 1, j), 2f * cell, H(i, j - 1) - H(i, j + 1)).normalized;

            // Creates each grid vertex at most once per mesh, caching its index in map. Rock and
            // scrub keep separate maps because a shared corner needs a vertex in each mesh. UVs
            // are world XZ / 16, so the texture runs on across chunk borders.
            int Vert(MeshBuilder mb, int[] map, int i, int j)
            {
                int key = j * (n + 1) + i;
                if (map[key] >= 0)
                {
                    return map[key];
                }
                map[key] = mb.Vertices.Count;
                Vector3 p = P(i, j);
                mb.Vertices.Add(p);
                mb.Normals.Add(N(i, j));
                mb.UVs.Add(new Vector2(p.x, p.z) / 16f);
                return map[key];
            }

            bool aboveWater = false;
            for (int row = 0; row < stride; row++)
            {
                for (int col = 0; col < stride; col++)
                {
                    float x = x0 + (col - 1) * cell;
                    float z = z0 + (row - 1) * cell;
                    // Each sample gets its own nearest track sample, so the profile follows the
                    // road as it curves through the chunk.
                    float y = HeightAt(x, z, Nearest(x, z, candidates));
                    h[row * stride + col] = y;
                    if (y > Underwater)
                    {
                        aboveWater = true;
                    }
                }
            }
            if (!aboveWater)
            {
                return 0;
            }

            var rockMesh = new MeshBuilder();
            var scrubMesh = new MeshBuilder();
            int[] rockMap = new int[(n + 1) * (n + 1)];
            int[] scrubMap = new int[(n + 1) * (n + 1)];
            for (int k = 0; k < rockMap.Length; k++)
            {
                rockMap[k] = scrubMap[k] = -1;
            }

            for (int j = 0; j < n; j++)
            {
                for (int i = 0; i < n; i++)
                {
                    float a = H(i, j);
                    float b = H(i + 1, j);
                    float c = H(i + 1, j + 1);
                    float d = H(i, j + 1);
                    // Cells with all four corners under Underwater are dropped, which leaves holes
                    // over deep water.
                    if (a < Underwater && b < Underwater && c < Underwater && d < Underwater)
                    {
                        continue;
                    }

                    // Steep or low cells are rock, the rest is scrub.
                    bool rocky = (N(i, j) + N(i + 1, j) + N(i + 1, j + 1) + N(i, j + 1)).normalized.y < 0.42f
                        || Mathf.Min(Mathf.Min(a, b), Mathf.Min(c, d)) < 2.5f;
                    MeshBuilder mb = rocky ? rockMesh : scrubMesh;
                    int[] map = rocky ? rockMap : scrubMap;
                    int v00 = Vert(mb, map, i, j);
                    int v10 = Vert(mb, map, i + 1, j);
                    int v11 = Vert(mb, map, i + 1, j + 1);
                    int v01 = Vert(mb, map, i, j + 1);
                    // Both triangles are wound v00 → v01 → v11 and v00 → v11 → v10, clockwise seen
                    // from above, so the terrain faces upward.
                    mb.Triangles.Add(v00);
                    mb.Triangles.Add(v01);
                    mb.Triangles.Add(v11);
                    mb.Triangles.Add(v00);
                    mb.Triangles.Add(v11);
                    mb.Triangles.Add(v10);
                }
            }

            // Skirts hide the cracks between chunks of different resolution.
            for (int k = 0; k < n; k++)
            {
                // Each border edge gets a 12 m downward skirt, always in the rock mesh. Edges are
                // ordered so the skirts run consistently around the chunk.
                AddSkirt(rockMesh, P(k, 0), P(k + 1, 0));
                AddSkirt(rockMesh, P(k + 1, n), P(k, n));
                AddSkirt(rockMesh, P(0, k + 1), P(0, k));
                AddSkirt(rockMesh, P(n, k), P(n, k + 1));
            }

            // Counted before emission and including skirt vertices; this is the figure
            // BuildTerrain logs.
            int vertexCount = rockMesh.VertexCount + scrubMesh.VertexCount;
            var parts = new (MeshBuilder mesh, Material material, string name)[]
            {
                (rockMesh, rock, "Rock"),
                (scrubMesh, scrub, "Scrub")
            };
            foreach (var part in parts)
            {
                // A material with no triangles in this chunk creates no object.
                if (part.mesh.Triangles.Count == 0)
                {
                    continue;
                }
                GameObject go = part.mesh.Emit(root, string.Format("Terrain_{0}_{1:0}_{2:0}", part.name, x0, z0), part.material, false);
                go.isStatic = true;
                if (collide)
                {
                    // The collider reuses the mesh already on the emitted object's MeshFilter.
                    go.AddComponent<MeshCollider>().sharedMesh = go.GetComponent<MeshFilter>().sharedMesh;
                }
            }
            return vertexCount;
        }

        /// <summary>
        /// Adds two quads with opposite winding so the skirt shows from both sides of the chunk
        /// border. Edges with both ends under Underwater are skipped, like the cells.
        /// </summary>
        private static void AddSkirt(MeshBuilder mb, Vector3 a, Vector3 b)
        {
            if (a.y < Underwater && b.y < Underwater)
            {
                return;
            }
            Vector3 down = Vector3.down * 12f;
            mb.AddQuad(a, a + down, b + down, b, Rect.zero);
            mb.AddQuad(b, b + down, a + down, a, Rect.zero);
        }

        private void BuildSea()
        {
            // The sea uses fixed numbers here and not the track bounds that BuildTerrain uses.
            BuildSea(sea, -9000f, 3000f, -15000f, 6000f);
        }

        private void BuildBridges()
        {
            int start = -1;
            // Runs one index past the end with onBridge false, so a bridge zone reaching the last
            // sample still closes and gets built.
            for (int i = 0; i <= track.Count; i++)
            {
                bool onBridge = i < track.Count && track[i].Zone == TrackZone.Bridge;
                if (onBridge && start < 0)
                {
                    start = i;
                }
                else if (!onBridge && start >= 0)
                {
                    // Passes the inclusive first and last sample of the bridge run.
                    BuildBridge(start, i - 1);
                    start = -1;
                }
            }
        }

        /// <summary>
        /// Builds one arch under each road edge, placed Shoulder inside the edge, from a point
        /// every third sample. Beams link consecutive points, and a cyan trim beam runs 1.15 m
        /// outward and 0.6 m lower. Piers and a cross beam go at every fifth point, and one light
        /// is placed under the middle of the span.
        /// </summary>
        private void BuildBridge(int i0, int i1)
        {
            MeshBuilder concrete = batches.For(mats.Concrete);
            MeshBuilder trim = unlitBatches.For(mats.RailCyan);
            const int step = 3;
            const float footY = -2f;
            Vector3 middle = Vector3.zero;

            for (int side = -1; side <= 1; side += 2)
            {
                Vector3? previous = null;
                // The bound i1 + step − 1 together with the Min clamp makes the last point land
                // exactly on i1. Example with i0 = 10 and i1 = 20: k is 10, 13, 16, 19, 22, and
                // idx is 10, 13, 16, 19, 20.
                for (int k = i0; k <= i1 + step - 1; k += step)
                {
                    int idx = Mathf.Min(k, i1);
                    TrackFrame frame = track[idx];
                    float t = (float)(idx - i0) / Mathf.Max(1, i1 - i0);
                    float deck = frame.Position.y - 1.6f;
                    float u = 2f * t - 1f;
                    // u runs from −1 to 1 over the span. The arch (1 − u²)^0.6 lifts y from footY
                    // (−2 m) at both ends to 3 m below the deck at the middle; the deck is 1.6 m
                    // under the road.
                    float arch = Mathf.Pow(Mathf.Max(0f, 1f - u * u), 0.6f);
                    float y = footY + (deck - 3f - footY) * arch;
                    Vector3 lateral = frame.Lateral(side * (frame.HalfWidth - Shoulder), 0f);
                    Vector3 point = new Vector3(lateral.x, y, lateral.z);

                    if (previous.HasValue)
                    {
                        concrete.AddBeam(previous.Value, point, 2.2f, Vector3.up);
                        Vector3 offset = frame.Right * (side * 1.15f);
                        trim.AddBeam(previous.Value + offset - Vector3.up * 0.6f, point + offset - Vector3.up * 0.6f, 0.22f, Vector3.up);
                    }
                    previous = point;

                    // Keeps the last point with t between 0.45 and 0.55, so the right-side pass
                    // overwrites the left. When no point falls in that window, as with a
                    // two-sample span (t is only 0 and 1), middle stays zero and no light is
                    // requested.
                    if (t > 0.45f && t < 0.55f)
                    {
                        middle = point;
                    }

                    // idx − i0 is always a multiple of 3, so this hits every fifth point, plus the
                    // clamped end point when it matches. Piers need more than 1.5 m between arch
                    // and deck.
                    if ((idx - i0) % (step * 5) == 0 && deck - y > 1.5f)
                    {
                        Quaternion rotation = Quaternion.LookRotation(Flat(frame.Forward), Vector3.up);
                        concrete.AddBox(new Vector3(point.x, (y + deck) * 0.5f, point.z), rotation, new Vector3(1.6f, deck - y, 1.6f), 4f, false, default(Vector2));
                        if (side < 0)
                        {
                            // Only the left pass adds the cross beam, 0.5 m above the arch,
                            // reaching to the right arch at the same sample; both arches share the
                            // same y there.
                            Vector3 across = frame.Lateral(frame.HalfWidth - Shoulder, 0f);
                            concrete.AddBeam(new Vector3(point.x, y + 0.5f, point.z), new Vector3(across.x, y + 0.5f, across.z), 1.2f, Vector3.up);
                        }
                    }
                }
            }

            if (middle != Vector3.zero)
            {
                RequestLight(middle - Vector3.up * 4f, WorldMaterials.BluePalette[2], 30000f, 60f, true, true);
            }
        }

        /// <summary>
        /// Makes 70 attempts. Each picks a random spot 50 to 380 m seaward of the road edge and
        /// keeps it only where the ground is below −4 m. A kept stack is 2 to 4 tiers (Next's upper
        /// bound is exclusive) of equal height, stacked from −10 m to its height, each narrower by
        /// 15 to 40%. A glowing breaker rings the base.
        /// </summary>
        private void BuildSeaStacks()
        {
            for (int n = 0; n < 70; n++)
            {
                TrackFrame frame = track.FrameAt(Range(0f, track.Length));
                Vector3 right = Flat(frame.Right);
                Vector3 foot = frame.Position + right * (frame.HalfWidth + Range(50f, 380f));
                foot.y = 0f;
                if (GroundAt(foot) > -4f)
                {
                    continue;
                }

                float y = -10f;
                float height = Range(10f, 45f);
                float width = Range(9f, 22f);
                float baseWidth = width;
                Quaternion rotation = Quaternion.Euler(0f, Range(0f, 90f), 0f);
                int tiers = rng.Next(2, 5);
                for (int k = 0; k < tiers; k++)
                {
                    // The same tier height applies on every iteration: the total span of height +
                    // 10 divided by the tier count.
                    float tier = (height + 10f) / tiers;
                    Vector3 center = foot + new Vector3(Range(-1.5f, 1.5f), y + tier * 0.5f, Range(-1.5f, 1.5f));
                    batches.For(rock).AddBox(center,
                        rotation * Quaternion.Euler(Range(-6f, 6f), Range(-20f, 20f), Range(-6f, 6f)),
                        new Vector3(width, tier, width * Range(0.7f, 1.2f)), 6f, true, default(Vector2));
                    y += tier;
                    width *= Range(0.6f, 0.85f);
                }

                CreateBreaker(foot + Vector3.up * 0.3f, Range(0.9f, 1.3f), baseWidth * 1.5f,
                    Quaternion.Euler(0f, Range(0f, 360f), 0f) * Vector3.forward, glowSurf, false, 1f);

                // In 40% of stacks, 2 to 5 sea lions go 0.3 m above the top of the first tier,
                // each a body box plus a smaller head box offset along its pose.
                if (Chance(0.4))
                {
                    MeshBuilder lions = batches.For(seaLion);
                    float ledge = -10f + (height + 10f) / tiers;
                    int count = rng.Next(2, 6);
                    for (int k = 0; k < count; k++)
                    {
                        float angle = Range(0f, Mathf.PI * 2f);
                        Vector3 body = foot + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (width * 0.9f) + Vector3.up * (ledge + 0.3f);
                        Quaternion pose = Quaternion.Euler(Range(-10f, 25f), Range(0f, 360f), 0f);
                        lions.AddBox(body, pose, new Vector3(0.7f, 0.5f, 1.9f), 1f, true, default(Vector2));
                        lions.AddBox(body + pose * new Vector3(0f, 0.35f, 0.95f), pose, new Vector3(0.35f, 0.35f, 0.45f), 1f, true, default(Vector2));
                    }
                }
            }
        }

        /// <summary>
        /// Every 35 to 60 m, steps seaward in 4 m increments from 4 to 220 m past the road edge. At
        /// the first point where the ground is at or below 0.3 m it places a breaker parallel to
        /// the road, so each station has at most one shoreline breaker.
        /// </summary>
        private void BuildSurf()
        {
            var distances = new List<float>();
            for (float s = track.FirstDistance + 40f; s < track.LastDistance; s += Range(35f, 60f))
            {
                TrackFrame frame = track.FrameAt(s);
                Vector3 right = Flat(frame.Right);
                for (float off = frame.HalfWidth + 4f; off < frame.HalfWidth + 220f; off += 4f)
                {
                    Vector3 p = frame.Position + right * off;
                    if (GroundAt(p) > 0.3f)
                    {
                        continue;
                    }
                    p.y = 0.3f;
                    // The breaker is taller (1.4 against 1.2) where the road runs under 15 m.
                    CreateBreaker(p, frame.Position.y < 15f ? 1.4f : 1.2f, 24f, Flat(frame.Forward), glowSurf, false, 1f);
                    distances.Add(Vector3.Distance(frame.Position, p));
                    break;
                }

                // Where the road runs under 10 m, there is a 70% chance of a spray breaker on the
                // road surface itself, 0.2 to 0.9 of the half width toward the right side.
                if (frame.Position.y < 10f && Chance(0.7))
                {
                    CreateBreaker(frame.Lateral(frame.HalfWidth * Range(0.2f, 0.9f), 0.2f), 0.8f, 6f, Flat(frame.Forward), mats.Spray, true, 1f);
                }
            }

            distances.Sort();
            if (distances.Count > 0)
            {
                // The distance list is sorted, so index 0 is the nearest breaker, the last is the
                // farthest, and Count / 2 is the median (the upper middle for an even count).
                Debug.Log(string.Format("[ZalveZo] Coast: {0} breakers, {1:F0} to {2:F0} m from the road (median {3:F0}).",
                    distances.Count, distances[0], distances[distances.Count - 1], distances[distances.Count / 2]));
            }
        }

        /// <summary>
        /// Both loops scatter inland (opposite the right vector), reject ground under 3 m and steep
        /// spots, and log a count. The random offset is raised to a power above 1, which crowds
        /// samples toward the road. Example: a draw of 0.5 gives 0.5^1.6 ≈ 0.33, so about 138 m out
        /// of 420.
        /// </summary>
        private void BuildTrees()
        {
            MeshBuilder pines = batches.For(foliage);
            int pineCount = 0;
            for (float s = track.FirstDistance; s < track.LastDistance; s += Range(4f, 9f))
            {
                TrackFrame frame = track.FrameAt(s);
                Vector3 inland = -Flat(frame.Right);
                float off = frame.HalfWidth + Shoulder + 6f + Mathf.Pow((float)rng.NextDouble(), 1.6f) * 420f;
                Vector3 p = frame.Position + inland * off + Flat(frame.Forward) * Range(-3f, 3f);
                float ground = GroundAt(p);
                // Slope is measured over a further 4 m inland; pines need a rise of at most 0.75
                // per meter.
                if (ground < 3f || Mathf.Abs(GroundAt(p + inland * 4f) - ground) / 4f > 0.75f)
                {
                    continue;
                }
                AddPine(pines, new Vector3(p.x, ground - 0.3f, p.z), Range(9f, 24f));
                pineCount++;
            }
            Debug.Log(string.Format("[ZalveZo] Coast: {0} pines.", pineCount));

            MeshBuilder bushes = batches.For(bush);
            int bushCount = 0;
            // Bushes are sampled far more densely, every 0.8 to 1.6 m. They use a squared offset
            // over 260 m and a looser 2.5-per-meter slope limit over 3 m.
            for (float s = track.FirstDistance; s < track.LastDistance; s += Range(0.8f, 1.6f))
            {
                TrackFrame frame = track.FrameAt(s);
                Vector3 inland = -Flat(frame.Right);
                float off = frame.HalfWidth + Shoulder + 1f + Mathf.Pow((float)rng.NextDouble(), 2f) * 260f;
                Vector3 p = frame.Position + inland * off + Flat(frame.Forward) * Range(-1f, 1f);
                float ground = GroundAt(p);
                if (ground < 3f || Mathf.Abs(GroundAt(p + inland * 3f) - ground) / 3f > 2.5f)
                {
                    continue;
                }

                float radius = Range(0.8f, 2.4f);
                int first = bushes.Vertices.Count;
                // The sphere is built at the origin. Every vertex appended after first is then
                // moved into place, stretched 1 to 1.4 in X and Z with a fresh random factor per
                // vertex, squashed to 0.55 in height and lifted radius × 0.25 above the ground.
                SpaceSky.AddSphere(bushes, Vector3.zero, radius, 7, 4);
                Vector3 center = new Vector3(p.x, ground + radius * 0.25f, p.z);
                for (int v = first; v < bushes.Vertices.Count; v++)
                {
                    Vector3 local = bushes.Vertices[v];
                    bushes.Vertices[v] = center + new Vector3(local.x * Range(1f, 1.4f), local.y * 0.55f, local.z * Range(1f, 1.4f));
                }
                bushCount++;
            }
            Debug.Log(string.Format("[ZalveZo] Coast: {0} bushes.", bushCount));
        }

        /// <summary>
        /// Trunk beam in the shared metal batch up to 30% of the height; two cones into mb, the
        /// upper at half height and 0.65 of the lower radius.
        /// </summary>
        private void AddPine(MeshBuilder mb, Vector3 foot, float height)
        {
            float radius = height * Range(0.28f, 0.4f);
            batches.For(mats.Metal).AddBeam(foot, foot + Vector3.up * (height * 0.3f), height * 0.03f, Vector3.forward);
            AddCone(mb, foot + Vector3.up * (height * 0.2f), height * 0.55f, radius, Range(0f, 60f), 6);
            AddCone(mb, foot + Vector3.up * (height * 0.5f), height * 0.5f, radius * 0.65f, Range(0f, 60f), 6);
        }

        private void BuildLamps()
        {
            // side flips before its first use, so lamps alternate sides starting with −1.
            int side = 1;
            for (float s = track.FirstDistance + 20f; s < track.LastDistance - 10f; s += LampSpacing)
            {
                side = -side;
                AddLampPost(track.FrameAt(s), side, mats.RailCyan, WorldMaterials.BluePalette[2], 8f, 9000f, true);
            }
        }

        private void BuildRoadSigns()
        {
            // Distances are along the track; any sign beyond Length is skipped.
            foreach (var (distance, text) in RoadSigns)
            {
                if (distance > track.Length)
                {
                    continue;
                }
                TrackFrame frame = track.FrameAt(distance);
                // The panel faces back against the direction of travel, turned 0.35 toward the
                // right, so it reads to oncoming traffic. It stands 2 m past the left edge and 4.2
                // m above the road.
                Vector3 facing = (-Flat(frame.Forward) + Flat(frame.Right) * 0.35f).normalized;
                const float capHeight = 1.1f;
                Vector3 edge = frame.Lateral(-(frame.HalfWidth + 2f), 0f);
                Vector3 panel = new Vector3(edge.x, frame.Position.y + 4.2f, edge.z);
                float width = AddSignPanel(panel, facing, text, capHeight, rng.Next(mats.Neon.Length));
                Vector3 across = Vector3.Cross(Vector3.up, facing).normalized;
                // Two posts at ±35% of the returned panel width run from 1 m below road level up
                // to the panel center.
                foreach (float f in new[] { -0.35f, 0.35f })
                {
                    Vector3 top = panel + across * (f * width);
                    batches.For(mats.Metal).AddBeam(new Vector3(top.x, frame.Position.y - 1f, top.z), top, 0.14f, Vector3.forward);
                }
            }
        }

        /// <summary>
        /// Walks each side of the road from a random start, advancing by each lot's frontage plus a
        /// gap. On the right side, 45% of lots are left empty with a wider gap. The random sizes
        /// are drawn before that choice, so the draw count per lot is the same either way.
        /// </summary>
        private void BuildTown(float from, float to)
        {
            for (int side = -1; side <= 1; side += 2)
            {
                float s = from + Range(0f, 8f);
                while (s < to)
                {
                    TrackFrame frame = track.FrameAt(s);
                    float frontage = Range(10f, 20f);
                    float depth = Range(10f, 16f);
                    float height = Range(6f, 13f);
                    if (side > 0 && Chance(0.45))
                    {
                        s += frontage + Range(6f, 20f);
                    }
                    else
                    {
                        PlaceTownBuilding(frame, side, frontage, depth, height);
                        s += frontage + Range(1f, 5f);
                    }
                }
            }
        }

        /// <summary>
        /// Places a box building set back from the road edge, facing the road, with a metal roof
        /// slab, an optional neon word sign and a light in front.
        /// </summary>
        private void PlaceTownBuilding(TrackFrame f, int side, float frontage, float depth, float height)
        {
            Vector3 outward = Flat(f.Right) * side;
            float setback = Range(4f, 9f);
            Vector3 edge = f.Position + f.Right * (side * f.HalfWidth);
            Vector3 center = new Vector3(edge.x, 0f, edge.z) + outward * (Shoulder + setback + depth * 0.5f);
            // Skips a lot when another stretch of road (for example the inside of a bend) comes
            // closer than the building's half depth plus edge margin.
            if (MinRoadDistanceExact(center) < f.HalfWidth + Shoulder + depth * 0.5f + 1f)
            {
                return;
            }

            // Takes the lower of the ground at the front face and at the center, and the base sits
            // 1.5 m below that, so the box does not float on a slope.
            float ground = Mathf.Min(GroundAt(center - outward * (depth * 0.5f)), GroundAt(center));
            float baseY = ground - 1.5f;
            Quaternion rotation = Quaternion.LookRotation(-outward, Vector3.up);
            Material facade = mats.Facades[rng.Next(mats.Facades.Length)];
            Vector3 size = new Vector3(frontage, height + 1.5f, depth);
            batches.For(facade).AddBox(new Vector3(center.x, baseY + size.y * 0.5f, center.z), rotation, size, 32f, false,
                new Vector2(rng.Next(8) / 8f, rng.Next(8) / 8f));
            batches.For(mats.Metal).AddBox(new Vector3(center.x, baseY + size.y + 0.4f, center.z), rotation,
                new Vector3(frontage + 0.8f, 0.8f, depth + 0.8f), 2f, true, default(Vector2));

            Vector3 front = new Vector3(center.x, ground, center.z) - outward * (depth * 0.5f);
            float capHeight = Range(0.9f, 1.4f);
            // Letter limit from the frontage. Example: frontage 15 and capHeight 1.2 give (12.75 −
            // 1.44) / 1.02 ≈ 11.1, floored to 11, plus 1 gives 12 letters. Fronts allowing fewer
            // than 3 get no sign; otherwise there is an 85% chance.
            int maxLetters = Mathf.FloorToInt((frontage * 0.85f - capHeight * 1.2f) / (capHeight * 0.85f)) + 1;
            if (maxLetters >= 3 && Chance(0.85))
            {
                string word = GlyphAtlas.Pick(TownWords, maxLetters, rng);
                AddSignPanel(front - outward * 0.25f + Vector3.up * Range(3.6f, Mathf.Max(3.8f, height - 1.5f)), -outward, word, capHeight, rng.Next(mats.Neon.Length));
            }
            RequestLight(front - outward * 2f + Vector3.up * 3f, WorldMaterials.BluePalette[3], 1500f, 10f, false, true);
        }

        /// <summary>
        /// Uses the refined Nearest search, so unlike MinRoadDistance the result is measured to an
        /// actual nearby sample and not only the coarse ones.
        /// </summary>
        private float MinRoadDistanceExact(Vector3 p)
        {
            var flat = new Vector2(p.x, p.z);
            int nearest = Nearest(p.x, p.z, CandidatesNear(flat, 0f));
            return (centers[nearest] - flat).magnitude;
        }

        /// <summary>
        /// Makes up to 6 random tries at sea level on the right side, between from and to meters
        /// past the road edge. It returns the first with ground under −4 m, or null when none
        /// qualifies.
        /// </summary>
        private Vector3? OnSea(TrackFrame f, float from, float to)
        {
            for (int attempt = 0; attempt < 6; attempt++)
            {
                Vector3 p = f.Position + Flat(f.Right) * (f.HalfWidth + Range(from, to));
                p.y = 0f;
                if (GroundAt(p) < -4f)
                {
                    return p;
                }
            }
            return null;
        }

        /// <summary>
        /// Up to 80 attempts place at most 14 boats in water 50 to 180 m off the right side,
        /// staying 200 m clear of both track ends. The two emissive materials are created once per
        /// call and shared by all boats. Every boat is built in local space under its own object
        /// and kept non-static, because a Drift component is attached with random heading, period,
        /// phase and facing.
        /// </summary>
        private void BuildBoats()
        {
            var deckLights = new Material(mats.LaneLight) { name = "DeckLights" };
            deckLights.SetColor("_EmissiveColor", new Color(0.85f, 0.92f, 1f) * 30f);
            var mastLight = new Material(mats.LaneLight) { name = "MastLight" };
            mastLight.SetColor("_EmissiveColor", new Color(0.7f, 0.85f, 1f) * 120f);

            int boats = 0;
            for (int attempt = 0; attempt < 80 && boats < 14; attempt++)
            {
                TrackFrame frame = track.FrameAt(Range(track.FirstDistance + 200f, track.LastDistance - 200f));
                Vector3? spot = OnSea(frame, 50f, 180f);
                if (!spot.HasValue)
                {
                    continue;
                }

                var boat = new GameObject("FishingBoat");
                boat.transform.SetParent(root, false);
                float length = Range(12f, 20f);

                var hull = new MeshBuilder();
                hull.AddBox(new Vector3(0f, 0.5f, 0f), Quaternion.identity, new Vector3(length * 0.32f, 2f, length), 2f, true, default(Vector2));
                hull.AddBox(new Vector3(0f, 2.3f, length * 0.22f), Quaternion.identity, new Vector3(length * 0.24f, 1.8f, length * 0.26f), 2f, true, default(Vector2));
                // Mast from 1.5 to 9 m, plus a thinner line from 7 m high down toward the stern.
                hull.AddBeam(new Vector3(0f, 1.5f, -length * 0.1f), new Vector3(0f, 9f, -length * 0.1f), 0.15f, Vector3.forward);
                hull.AddBeam(new Vector3(0f, 7f, -length * 0.1f), new Vector3(0f, 2f, -length * 0.45f), 0.08f, Vector3.right);
                hull.Emit(boat.transform, "BoatHull", whitewash, true).isStatic = false;

                var lights = new MeshBuilder();
                // The cabin is 0.26 × length deep, centered at 0.22 × length, so an offset of
                // 0.131 × length places the window strip just in front of its face.
                lights.AddBox(new Vector3(0f, 2.4f, length * 0.22f + length * 0.131f), Quaternion.identity, new Vector3(length * 0.18f, 0.5f, 0.05f), 1f, true, default(Vector2));
                for (float z = -length * 0.4f; z < length * 0.1f; z += 1.5f)
                {
                    lights.AddBox(new Vector3(0f, 3.5f, z), Quaternion.identity, new Vector3(0.25f, 0.25f, 0.25f), 1f, true, default(Vector2));
                }
                lights.Emit(boat.transform, "BoatLights", deckLights, false).isStatic = false;

                var mast = new MeshBuilder();
                mast.AddBox(new Vector3(0f, 9.2f, -length * 0.1f), Quaternion.identity, new Vector3(0.4f, 0.4f, 0.4f), 1f, true, default(Vector2));
                mast.Emit(boat.transform, "BoatMastLight", mastLight, false).isStatic = false;

                Drift drift = boat.AddComponent<Drift>();
                drift.Origin = spot.Value + Vector3.up * 0.2f;
                drift.Heading = Quaternion.Euler(0f, Range(0f, 360f), 0f) * Vector3.forward * Range(2f, 6f);
                drift.Period = Range(60f, 120f);
                drift.Phase = Range(0f, 6.3f);
                drift.Bob = 0.4f;
                drift.Roll = 5f;
                drift.Facing = Quaternion.Euler(0f, Range(0f, 360f), 0f);

                CityBuilder.CreatePointLight(boat.transform, Vector3.up * 5f, new Color(0.75f, 0.88f, 1f), 9000f, 25f, true);
                boats++;
            }
            Debug.Log(string.Format("[ZalveZo] Coast: {0} fishing boats.", boats));
        }

        private void BuildShip()
        {
            // One ship, 45% along the track and 520 m to the right, at sea level. The Hauler is
            // given endpoints 3000 m either side of it along the road direction.
            TrackFrame frame = track.FrameAt(track.Length * 0.45f);
            Vector3 forward = Flat(frame.Forward);
            Vector3 center = frame.Position + Flat(frame.Right) * 520f;
            center.y = 0f;

            var ship = new GameObject("ContainerShip");
            ship.transform.SetParent(root, false);

            var hull = new MeshBuilder();
            hull.AddBox(new Vector3(0f, 6f, 0f), Quaternion.identity, new Vector3(36f, 14f, 260f), 8f, true, default(Vector2));
            // Container stacks every 13 m from −109.2 up to 72.8 (15 stacks), each 4 to 10 m tall,
            // resting on the hull top at 13 m.
            for (float z = -109.2f; z < 78f; z += 13f)
            {
                float stack = Range(4f, 10f);
                hull.AddBox(new Vector3(0f, 13f + stack * 0.5f, z), Quaternion.identity, new Vector3(34f, stack, 12f), 4f, true, default(Vector2));
            }
            // The superstructure is 14 m deep centered at 98.8, so its front face is at 91.8; the
            // two light strips at 91.75 sit just in front of it.
            hull.AddBox(new Vector3(0f, 26f, 98.799995f), Quaternion.identity, new Vector3(32f, 26f, 14f), 4f, true, default(Vector2));
            hull.Emit(ship.transform, "ShipHull", rock, true).isStatic = false;

            var lights = new MeshBuilder();
            foreach (float y in new[] { 30f, 34f })
            {
                lights.AddBox(new Vector3(0f, y, 91.74999f), Quaternion.identity, new Vector3(30f, 1.2f, 0.1f), 1f, true, default(Vector2));
            }
            // 27 lights from −130 to 130 m, sagging 0.08 m per meter from the center: 32 m at
            // midships, 21.6 m at the ends.
            for (float z = -130f; z <= 130f; z += 10f)
            {
                lights.AddBox(new Vector3(0f, 32f - Mathf.Abs(z) * 0.08f, z), Quaternion.identity, new Vector3(0.6f, 0.6f, 0.6f), 1f, true, default(Vector2));
            }
            var shipLights = new Material(mats.LaneLight) { name = "ShipLights" };
            shipLights.SetColor("_EmissiveColor", new Color(0.85f, 0.92f, 1f) * 80f);
            lights.Emit(ship.transform, "ShipLights", shipLights, false).isStatic = false;

            Hauler hauler = ship.AddComponent<Hauler>();
            hauler.From = center - forward * 3000f;
            hauler.To = center + forward * 3000f;
            hauler.Speed = 9f;
            hauler.Phase = 0.45f;
        }

        /// <summary>
        /// Six attempts, each adding one spout where OnSea finds water 120 to 300 m off the right
        /// side, so there are zero to six spouts.
        /// </summary>
        private void BuildWhales()
        {
            for (int attempt = 0; attempt < 6; attempt++)
            {
                TrackFrame frame = track.FrameAt(Range(track.FirstDistance + 300f, track.LastDistance - 300f));
                Vector3? spot = OnSea(frame, 120f, 300f);
                if (!spot.HasValue)
                {
                    continue;
                }

                var go = new GameObject("WhaleSpout");
                go.transform.SetParent(root, false);
                go.transform.position = spot.Value + Vector3.up * 0.5f;

                ParticleSystem ps = go.AddComponent<ParticleSystem>();
                // The system is stopped and cleared first, because main.duration can only be set
                // while a particle system is not playing; Play at the end restarts it.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

                ParticleSystem.MainModule main = ps.main;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.startLifetime = new ParticleSystem.MinMaxCurve(2.5f, 4f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(8f, 12f);
                main.startSize = new ParticleSystem.MinMaxCurve(1.5f, 3f);
                main.startColor = new Color(0.85f, 0.92f, 1f, 0.8f);
                main.gravityModifier = 0.25f;
                main.maxParticles = 120;
                // AlwaysSimulate keeps the bursts running while the spout is off screen.
                main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;

                ParticleSystem.ShapeModule shape = ps.shape;
                shape.shapeType = ParticleSystemShapeType.Cone;
                shape.angle = 8f;
                shape.radius = 0.4f;
                // Rotating the cone −90° about X turns its emission axis upward.
                shape.rotation = new Vector3(-90f, 0f, 0f);

                ParticleSystem.EmissionModule emission = ps.emission;
                emission.rateOverTime = 0f;
                float interval = Range(14f, 26f);
                main.duration = interval;
                // One burst of 90 particles at a random offset inside the cycle, with the cycle
                // length equal to the interval, so each spout blows once every 14 to 26 s, out of
                // step with the others.
                emission.SetBursts(new[] { new ParticleSystem.Burst(Range(0f, interval), 90, 90, 1, interval) });

                ParticleSystem.SizeOverLifetimeModule sizeOverLifetime = ps.sizeOverLifetime;
                sizeOverLifetime.enabled = true;
                sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.5f), new Keyframe(1f, 3f)));

                ParticleSystem.ColorOverLifetimeModule colorOverLifetime = ps.colorOverLifetime;
                colorOverLifetime.enabled = true;
                var fade = new Gradient
                {
                    colorKeys = new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    alphaKeys = new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) }
                };
                colorOverLifetime.color = fade;

                ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
                renderer.sharedMaterial = mats.Spray;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;

                ps.Play();
            }
        }

        /// <summary>
        /// Starts 60 m before the track's Length and searches seaward in 10 m steps (40 to 190 m
        /// past the edge, 40 m ahead) for the first site with ground under 1 m. If none qualifies,
        /// the last site tried is used.
        /// </summary>
        private void BuildLighthouse()
        {
            TrackFrame frame = track.FrameAt(track.Length - 60f);
            Vector3 right = Flat(frame.Right);
            Vector3 site = Vector3.zero;
            for (float off = frame.HalfWidth + 40f; off < frame.HalfWidth + 200f; off += 10f)
            {
                site = frame.Position + right * off + Flat(frame.Forward) * 40f;
                if (GroundAt(site) < 1f)
                {
                    break;
                }
            }
            site.y = 0f;

            const float rockTop = 9f;
            Quaternion rotation = Quaternion.Euler(0f, 20f, 0f);
            // The main rock spans from −12 m up to exactly rockTop (center −1.5, height 21); the
            // second block spans −11 to 6 m.
            batches.For(rock).AddBox(site + Vector3.up * ((rockTop - 12f) * 0.5f), rotation, new Vector3(30f, rockTop + 12f, 26f), 6f, true, default(Vector2));
            batches.For(rock).AddBox(site + new Vector3(10f, (rockTop - 14f) * 0.5f, -8f), rotation * Quaternion.Euler(0f, 30f, 0f), new Vector3(18f, rockTop + 8f, 16f), 6f, true, default(Vector2));
            CreateBreaker(site + new Vector3(-14f, 0.3f, 4f), 1.5f, 20f, Quaternion.Euler(0f, 20f, 0f) * Vector3.right, mats.Spray, false, 1f);

            // The stack from the rock top: a 26 m whitewash tower, a gallery slab at 26.2 m, a
            // cyan lantern from 26.4 to 29.6 m and a metal cap above. A small keeper's house with
            // a roof slab sits 7 m to the side.
            Vector3 towerFoot = site + Vector3.up * rockTop;
            AddPrism(batches.For(whitewash), towerFoot, 26f, 3.4f, 2.5f, 8);
            batches.For(mats.Metal).AddBox(towerFoot + Vector3.up * 26.2f, Quaternion.identity, new Vector3(7f, 0.4f, 7f), 1f, true, default(Vector2));
            AddPrism(unlitBatches.For(mats.RailCyan), towerFoot + Vector3.up * 26.4f, 3.2f, 2f, 2f, 8);
            AddPrism(batches.For(mats.Metal), towerFoot + Vector3.up * 29.6f, 2.2f, 2.4f, 0.2f, 8);
            batches.For(whitewash).AddBox(towerFoot + new Vector3(7f, 2.5f, 0f), rotation, new Vector3(8f, 5f, 6f), 2f, false, default(Vector2));
            batches.For(mats.Metal).AddBox(towerFoot + new Vector3(7f, 5.3f, 0f), rotation, new Vector3(9f, 0.6f, 7f), 2f, true, default(Vector2));

            // The light sits at 28 m, inside the lantern band, and the beam object with its
            // LighthouseBeam component is placed at the same point.
            Vector3 lamp = towerFoot + Vector3.up * 28f;
            CityBuilder.CreatePointLight(root, lamp, WorldMaterials.BluePalette[3], 40000f, 40f, true);
            var beam = new GameObject("LighthouseBeam");
            beam.transform.SetParent(root, false);
            beam.transform.position = lamp;
            beam.AddComponent<LighthouseBeam>();
        }

        /// <summary>
        /// GlyphAtlas.Pick chooses from these, given the letter limit worked out from the building
        /// frontage.
        /// </summary>
        private static readonly string[] TownWords =
        {
            "MOTEL", "VACANCY", "CAFE", "GAS", "BAIT & TACKLE", "CHOWDER", "OPEN", "SURF SHOP", "OYSTERS",
            "DINER", "BAR", "SEAFOOD", "ICE", "EAT", "NO VACANCY", "TACOS", "COFFEE", "GIFTS"
        };

        /// <summary>
        /// Pairs of distance along the track in meters and panel text; BuildRoadSigns resolves each
        /// distance with FrameAt.
        /// </summary>
        private static readonly (float, string)[] RoadSigns =
        {
            (380f, "101 SOUTH"),
            (950f, "SHARP CURVES"),
            (1470f, "CANYON BRIDGE"),
            (2300f, "SLIDE AREA"),
            (2470f, "SURF ON ROAD"),
            (3020f, "NARROW ROAD"),
            (3560f, "VISTA POINT"),
            (4020f, "BRIDGE"),
            (4700f, "FALLING ROCKS"),
            (5400f, "SHARP CURVES"),
            (6250f, "LIGHTHOUSE 1 MI"),
            (6520f, "ROLLING HILLS"),
            (6900f, "SLOW")
        };
    }
}
