/*
 * Builds and animates flags. FlagBuilder gathers hoist points from trackside masts, a larger pair
 * at the start and the supplied facade mounts, and emits all poles as one mesh. It then creates
 * one FlagCloth per hoist, each with its own random phase. Each FlagCloth owns a grid mesh whose
 * origin is the hoist and rewrites its vertices every visible frame with travelling sine waves
 * that grow toward the free edge.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZalveZo
{
    /// <summary>
    /// Adds its own MeshFilter and MeshRenderer in Init, and Init must run before the first Update
    /// because Update reads rend and rest.
    /// </summary>
    public class FlagCloth : MonoBehaviour
    {
        /// <summary>
        /// Quads per side, giving a 19×11 vertex grid and 360 triangles.
        /// </summary>
        const int Nx = 18, Ny = 10;

        Mesh mesh;
        Vector3[] rest, verts;
        Renderer rend;
        float width, phase;

        public void Init(float width, float height, Material material, float phase)
        {
            this.width = width; this.phase = phase;
            rest = new Vector3[(Nx + 1) * (Ny + 1)];
            verts = new Vector3[rest.Length];
            var uv = new Vector2[rest.Length];
            for (int j = 0; j <= Ny; j++)
                for (int i = 0; i <= Nx; i++)
                {
                    int k = j * (Nx + 1) + i;
                    // The origin is the top hoist corner: the cloth runs along +x and hangs down
                    // along -y, and uv v is 1 at the top.
                    rest[k] = new Vector3(i / (float)Nx * width, -j / (float)Ny * height, 0);
                    uv[k] = new Vector2(i / (float)Nx, 1 - j / (float)Ny);
                }
            var tris = new List<int>();
            for (int j = 0; j < Ny; j++)
                for (int i = 0; i < Nx; i++)
                {
                    // a and b are on row j, and c and d are directly below them.
                    int a = j * (Nx + 1) + i, b = a + 1, c = a + Nx + 1, d = c + 1;
                    tris.Add(a); tris.Add(b); tris.Add(c);
                    tris.Add(b); tris.Add(d); tris.Add(c);
                }
            mesh = new Mesh { name = "Flag" };
            mesh.MarkDynamic();
            mesh.SetVertices(rest); mesh.SetUVs(0, uv); mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            // Bounds are set by hand and padded, because the vertices move every frame and Update
            // never recalculates them; isVisible culling depends on them.
            mesh.bounds = new Bounds(new Vector3(width * 0.5f, -height * 0.5f, 0), new Vector3(width * 1.2f, height * 1.4f, width));

            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            rend = gameObject.AddComponent<MeshRenderer>();
            rend.sharedMaterial = material;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        void Update()
        {
            // Animation stops whenever no camera renders the flag.
            if (!rend.isVisible) return;
            float t = Time.time;
            for (int k = 0; k < rest.Length; k++)
            {
                var p = rest[k];
                // 0 at the hoist and 1 at the free edge, so every offset scaled by u leaves the
                // hoist edge fixed.
                float u = p.x / width;
                float wave = Mathf.Sin(p.x * 2.3f - t * 7 + phase) * 0.16f
                           + Mathf.Sin(p.x * 5.3f + p.y * 1.7f - t * 11 + phase * 1.7f) * 0.05f;
                // The u² terms pull the free edge back and down; at u = 1 it moves 0.06·width
                // toward the hoist and drops 0.05·width, while wave depth scales linearly with u.
                verts[k] = new Vector3(
                    p.x - u * u * 0.06f * width,
                    p.y - u * u * 0.05f * width,
                    wave * u * width * 0.35f);
            }
            mesh.SetVertices(verts);
            // Normals are recomputed each frame so lighting follows the folds.
            mesh.RecalculateNormals();
        }
    }

    /// <summary>Flags: cloth banners on trackside masts, at the start and on facade mounts.</summary>
    public static class FlagBuilder
    {
        const float FlagWidth = 3f, FlagHeight = 1.5789474f;
        static readonly Vector3 Wind = new Vector3(0.8f, 0, 0.6f).normalized;

        /// <param name="trackside">Also place masts along the track; otherwise only the start pair and facade mounts.</param>
        public static void Build(TrackSpline track, WorldMaterials mats, Transform parent, List<FlagMount> facadeMounts, bool trackside = true)
        {
            var root = new GameObject("Flags").transform;
            root.SetParent(parent, false);
            var poles = new MeshBuilder();
            // Copies the list so the caller's facade mounts are not changed.
            var mounts = new List<FlagMount>(facadeMounts);

            // Trackside masts on alternating sides; none in alleys, on the highway or on the bridge.
            int side = 1;
            // A mast candidate sits every 75 units along the track, starting 60 units in.
            for (float d = 60; trackside && d < track.Length; d += 75)
            {
                var f = track.FrameAt(d);
                // Skipped zones do not flip side, so consecutive placed masts always alternate
                // sides.
                if (f.Zone == TrackZone.Alley || f.Zone == TrackZone.Highway) continue;
                if (f.Zone != TrackZone.Bridge)
                {
                    side = -side;
                    float mast = f.Zone == TrackZone.Skyway ? 6.5f : 9.5f;
                    // Each mast stands 1.8 units beyond the road edge and is sunk 0.1 below the
                    // surface.
                    var baseP = f.Lateral(side * (f.HalfWidth + 1.8f), 0) - Vector3.up * 0.1f;
                    var top = baseP + Vector3.up * mast;
                    poles.AddBeam(baseP, top, 0.14f, Vector3.forward);
                    poles.AddBox(top + Vector3.up * 0.15f, Quaternion.identity, Vector3.one * 0.3f, 1, true);
                    mounts.Add(new FlagMount { Hoist = top - Vector3.up * 0.25f, Scale = 1f });
                }
            }

            // A pair of raised, larger flags either side of the start.
            var g0 = track.FrameAt(0);
            // The start pair stands 1.5 units beyond each side of the road, raised 9.8 up, and
            // carries 1.5× flags.
            float wide = g0.Width + 3f;
            foreach (int s in new[] { -1, 1 })
            {
                var baseP = g0.Lateral(s * wide * 0.5f, 9.8f);
                var top = baseP + Vector3.up * 5.0f;
                poles.AddBeam(baseP, top, 0.16f, Vector3.forward);
                mounts.Add(new FlagMount { Hoist = top - Vector3.up * 0.2f, Scale = 1.5f });
            }

            poles.Emit(root, "FlagPoles", mats.Metal, true);

            // Every flag hangs across the wind, each with its own wave phase.
            var rot = Quaternion.LookRotation(Vector3.Cross(Wind, Vector3.up), Vector3.up);
            // A fixed seed gives the same set of wave phases on every build.
            var rng = new System.Random(76);
            foreach (var fm in mounts)
            {
                var go = new GameObject("Flag");
                go.transform.SetParent(root, false);
                go.transform.SetPositionAndRotation(fm.Hoist, rot);
                // Phase is drawn from [0, 6.28), about one full wave cycle.
                go.AddComponent<FlagCloth>().Init(FlagWidth * fm.Scale, FlagHeight * fm.Scale, mats.Flag,
                    (float)rng.NextDouble() * 6.28f);
            }
            Debug.Log($"[ZalveZo] Flags: {mounts.Count}");
        }
    }
}
