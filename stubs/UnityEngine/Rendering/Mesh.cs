// Stand-in for Unity's Mesh, MeshFilter and GameObject.CreatePrimitive: meshes keep their arrays and compute normals, tangents and bounds; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    public enum MeshTopology { Triangles = 0 }

    public sealed partial class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        Vector3[] norms = new Vector3[0];
        Vector4[] tans = new Vector4[0];
        Color[] cols = new Color[0];
        readonly Vector2[][] uvSets = { new Vector2[0], new Vector2[0], new Vector2[0], new Vector2[0] };
        readonly List<int[]> subs = new List<int[]> { new int[0] };
        int[] allIndices;
        Bounds box;

        internal int StandInVersion;
        internal Vector3[] StandInVertices => verts;
        internal int[] StandInTriangles => allIndices ??= Concat();

        void Changed() { allIndices = null; StandInVersion++; }

        int[] Concat()
        {
            if (subs.Count == 1) return subs[0];
            var all = new List<int>();
            foreach (var s in subs) all.AddRange(s);
            return all.ToArray();
        }

        static T[] Copy<T>(T[] a) => (T[])a.Clone();
        static T[] Copy<T>(List<T> a) => a == null ? new T[0] : a.ToArray();

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Bounds bounds { get => box; set { box = value; StandInVersion++; } }

        public Vector3[] vertices { get => Copy(verts); set { verts = value == null ? new Vector3[0] : Copy(value); Changed(); } }
        public Vector3[] normals { get => Copy(norms); set { norms = value == null ? new Vector3[0] : Copy(value); Changed(); } }
        public Color[] colors { get => Copy(cols); set { cols = value == null ? new Color[0] : Copy(value); Changed(); } }
        public Vector2[] uv { get => Copy(uvSets[0]); set => SetUVs(0, value); }

        public int[] triangles
        {
            get => Copy(StandInTriangles);
            set { subs.Clear(); subs.Add(value == null ? new int[0] : Copy(value)); Changed(); RecalculateBounds(); }
        }

        public int subMeshCount
        {
            get => subs.Count;
            set
            {
                value = Math.Max(1, value);
                while (subs.Count > value) subs.RemoveAt(subs.Count - 1);
                while (subs.Count < value) subs.Add(new int[0]);
                Changed();
            }
        }

        public void SetVertices(Vector3[] v) => vertices = v;
        public void SetVertices(List<Vector3> v) { verts = Copy(v); Changed(); }
        public void SetNormals(List<Vector3> v) { norms = Copy(v); Changed(); }
        public void SetColors(Color[] c) => colors = c;
        public void SetColors(List<Color> c) { cols = Copy(c); Changed(); }
        public void SetUVs(int channel, Vector2[] uvs) { uvSets[channel] = uvs == null ? new Vector2[0] : Copy(uvs); Changed(); }
        public void SetUVs(int channel, List<Vector2> uvs) { uvSets[channel] = Copy(uvs); Changed(); }

        public void SetTriangles(int[] tris, int submesh, bool calculateBounds = true, int baseVertex = 0)
            => SetIndices(tris, MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
        public void SetTriangles(List<int> tris, int submesh, bool calculateBounds = true, int baseVertex = 0)
            => SetIndices(Copy(tris), MeshTopology.Triangles, submesh, calculateBounds, baseVertex);

        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            if (submesh < 0 || submesh >= subs.Count) throw new IndexOutOfRangeException("Mesh.SetIndices: submesh " + submesh + " out of range");
            var a = indices == null ? new int[0] : Copy(indices);
            if (baseVertex != 0) for (int i = 0; i < a.Length; i++) a[i] += baseVertex;
            subs[submesh] = a;
            Changed();
            if (calculateBounds) RecalculateBounds();
        }

        public void Clear(bool keepVertexLayout = true)
        {
            verts = new Vector3[0]; norms = new Vector3[0]; tans = new Vector4[0]; cols = new Color[0];
            for (int i = 0; i < uvSets.Length; i++) uvSets[i] = new Vector2[0];
            for (int i = 0; i < subs.Count; i++) subs[i] = new int[0];
            box = default;
            Changed();
        }

        public void MarkDynamic() { }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { box = default; StandInVersion++; return; }
            Vector3 lo = verts[0], hi = verts[0];
            foreach (var v in verts)
            {
                lo = Vector3.Min(lo, v);
                hi = Vector3.Max(hi, v);
            }
            box = new Bounds((lo + hi) * 0.5f, hi - lo);
            StandInVersion++;
        }

        /// <summary>Smooth normals per vertex index, each triangle weighted by its area.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            var t = StandInTriangles;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                Vector3 a = verts[t[i]], b = verts[t[i + 1]], c = verts[t[i + 2]];
                var face = Vector3.Cross(b - a, c - a);
                n[t[i]] += face; n[t[i + 1]] += face; n[t[i + 2]] += face;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
            Changed();
        }

        public void RecalculateTangents()
        {
            var uv0 = uvSets[0];
            var t = StandInTriangles;
            var sdir = new Vector3[verts.Length];
            var tdir = new Vector3[verts.Length];
            if (uv0.Length == verts.Length)
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    int i0 = t[i], i1 = t[i + 1], i2 = t[i + 2];
                    Vector3 e1 = verts[i1] - verts[i0], e2 = verts[i2] - verts[i0];
                    Vector2 d1 = uv0[i1] - uv0[i0], d2 = uv0[i2] - uv0[i0];
                    float det = d1.x * d2.y - d2.x * d1.y;
                    float r = Mathf.Abs(det) < 1e-12f ? 0f : 1f / det;
                    var s = (e1 * d2.y - e2 * d1.y) * r;
                    var u = (e2 * d1.x - e1 * d2.x) * r;
                    sdir[i0] += s; sdir[i1] += s; sdir[i2] += s;
                    tdir[i0] += u; tdir[i1] += u; tdir[i2] += u;
                }
            tans = new Vector4[verts.Length];
            for (int i = 0; i < tans.Length; i++)
            {
                var nrm = i < norms.Length ? norms[i] : Vector3.up;
                var tg = (sdir[i] - nrm * Vector3.Dot(nrm, sdir[i])).normalized;
                if (tg == Vector3.zero) tg = Vector3.Cross(nrm, Mathf.Abs(nrm.y) < 0.99f ? Vector3.up : Vector3.right).normalized;
                float w = Vector3.Dot(Vector3.Cross(nrm, tg), tdir[i]) < 0f ? -1f : 1f;
                tans[i] = new Vector4(tg.x, tg.y, tg.z, w);
            }
            Changed();
        }
    }

    public sealed partial class MeshFilter : Component
    {
        Mesh shared;
        bool owned;

        public Mesh sharedMesh { get => shared; set { shared = value; owned = false; } }
    }

    public partial class GameObject
    {
        static readonly Dictionary<PrimitiveType, Mesh> primitiveMeshes = new Dictionary<PrimitiveType, Mesh>();

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            if (!primitiveMeshes.TryGetValue(type, out var mesh)) primitiveMeshes[type] = mesh = PrimitiveMesh(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = Material.StandInDefault;
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = mesh; break;
            }
            return go;
        }

        static Mesh PrimitiveMesh(PrimitiveType type)
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            void Quad(Vector3 c, Vector3 right, Vector3 up)
            {
                int b = v.Count;
                var nrm = Vector3.Cross(up, right).normalized;
                v.Add(c - right - up); v.Add(c - right + up); v.Add(c + right + up); v.Add(c + right - up);
                uv.Add(new Vector2(0, 0)); uv.Add(new Vector2(0, 1)); uv.Add(new Vector2(1, 1)); uv.Add(new Vector2(1, 0));
                for (int i = 0; i < 4; i++) n.Add(nrm);
                t.AddRange(new[] { b, b + 1, b + 2, b, b + 2, b + 3 });
            }
            // rings of a surface of revolution around Y: (radius, y) per ring; its normals come from the profile
            void Lathe(List<Vector2> profile, List<Vector2> normals, int seg)
            {
                int b = v.Count;
                for (int r = 0; r < profile.Count; r++)
                    for (int s = 0; s <= seg; s++)
                    {
                        float a = s * 2f * Mathf.PI / seg;
                        var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                        v.Add(dir * profile[r].x + Vector3.up * profile[r].y);
                        n.Add((dir * normals[r].x + Vector3.up * normals[r].y).normalized);
                        uv.Add(new Vector2((float)s / seg, (float)r / (profile.Count - 1)));
                    }
                for (int r = 0; r + 1 < profile.Count; r++)
                    for (int s = 0; s < seg; s++)
                    {
                        int i0 = b + r * (seg + 1) + s, i1 = i0 + seg + 1;
                        t.AddRange(new[] { i0, i1, i0 + 1, i0 + 1, i1, i1 + 1 });
                    }
            }
            var prof = new List<Vector2>(); var pn = new List<Vector2>();
            switch (type)
            {
                case PrimitiveType.Cube:
                    Quad(new Vector3(0, 0, -.5f), new Vector3(.5f, 0, 0), new Vector3(0, .5f, 0));
                    Quad(new Vector3(0, 0, .5f), new Vector3(-.5f, 0, 0), new Vector3(0, .5f, 0));
                    Quad(new Vector3(.5f, 0, 0), new Vector3(0, 0, .5f), new Vector3(0, .5f, 0));
                    Quad(new Vector3(-.5f, 0, 0), new Vector3(0, 0, -.5f), new Vector3(0, .5f, 0));
                    Quad(new Vector3(0, .5f, 0), new Vector3(.5f, 0, 0), new Vector3(0, 0, .5f));
                    Quad(new Vector3(0, -.5f, 0), new Vector3(.5f, 0, 0), new Vector3(0, 0, -.5f));
                    break;
                case PrimitiveType.Quad:
                    Quad(Vector3.zero, new Vector3(.5f, 0, 0), new Vector3(0, .5f, 0));
                    break;
                case PrimitiveType.Plane:
                    for (int z = 0; z <= 10; z++)
                        for (int x = 0; x <= 10; x++)
                        {
                            v.Add(new Vector3(5f - x, 0f, 5f - z)); n.Add(Vector3.up); uv.Add(new Vector2(x / 10f, z / 10f));
                            if (x < 10 && z < 10)
                            {
                                int i = z * 11 + x;
                                t.AddRange(new[] { i, i + 11, i + 1, i + 1, i + 11, i + 12 });
                            }
                        }
                    break;
                case PrimitiveType.Sphere:
                case PrimitiveType.Capsule:
                    float half = type == PrimitiveType.Capsule ? .5f : 0f;
                    for (int r = 0; r <= 16; r++)
                    {
                        float a = -Mathf.PI / 2f + r * Mathf.PI / 16f;
                        var d = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                        prof.Add(d * .5f + new Vector2(0f, r < 8 ? -half : r > 8 ? half : 0f));
                        pn.Add(d);
                        if (r == 8 && half > 0f) { prof[8] = new Vector2(.5f, -half); prof.Add(new Vector2(.5f, half)); pn.Add(d); }
                    }
                    Lathe(prof, pn, 24);
                    break;
                case PrimitiveType.Cylinder:
                    prof.Add(new Vector2(.5f, -1f)); prof.Add(new Vector2(.5f, 1f));
                    pn.Add(Vector2.right); pn.Add(Vector2.right);
                    Lathe(prof, pn, 20);
                    foreach (float y in new[] { 1f, -1f })
                    {
                        prof.Clear(); pn.Clear();
                        prof.Add(new Vector2(0f, y)); prof.Add(new Vector2(.5f, y));
                        pn.Add(new Vector2(0f, y)); pn.Add(new Vector2(0f, y));
                        int b = t.Count;
                        Lathe(prof, pn, 20);
                        if (y > 0f) for (int i = b; i < t.Count; i += 3) (t[i + 1], t[i + 2]) = (t[i + 2], t[i + 1]);
                    }
                    break;
            }
            var m = new Mesh { name = type.ToString() };
            m.SetVertices(v); m.SetNormals(n); m.SetUVs(0, uv); m.SetTriangles(t, 0);
            m.RecalculateTangents();
            return m;
        }
    }
}
