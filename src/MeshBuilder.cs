using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace ZalveZo
{
    /// <summary>
    /// A mesh under construction: flat-shaded boxes, beams and quads, or raw vertices and
    /// triangles added by hand. Faces wind clockwise seen from the front, as Unity draws them.
    /// </summary>
    public class MeshBuilder
    {
        public readonly List<Vector3> Vertices  = new List<Vector3>();
        public readonly List<Vector3> Normals   = new List<Vector3>();
        public readonly List<Vector2> UVs       = new List<Vector2>();
        public readonly List<int>     Triangles = new List<int>();

        public int VertexCount => Vertices.Count;

        /// <summary>
        /// A box around a centre, turned by rotation. UVs run one tile per uvScale metres on
        /// every face, shifted by uvOffset; without bottom the face under the box is left out.
        /// </summary>
        public void AddBox(Vector3 center, Quaternion rotation, Vector3 size, float uvScale = 1f,
            bool bottom = true, Vector2 uvOffset = default)
        {
            Vector3 r = rotation * Vector3.right, u = rotation * Vector3.up, f = rotation * Vector3.forward;
            Vector3 h = size * 0.5f;
            Face(center + r * h.x,  r, u, h.z, h.y, uvScale, uvOffset);
            Face(center - r * h.x, -r, u, h.z, h.y, uvScale, uvOffset);
            Face(center + f * h.z,  f, u, h.x, h.y, uvScale, uvOffset);
            Face(center - f * h.z, -f, u, h.x, h.y, uvScale, uvOffset);
            Face(center + u * h.y,  u, f, h.x, h.z, uvScale, uvOffset);
            if (bottom) Face(center - u * h.y, -u, -f, h.x, h.z, uvScale, uvOffset);
        }

        /// <summary>A square beam of the given width from a to b; up turns its cross-section.</summary>
        public void AddBeam(Vector3 a, Vector3 b, float width, Vector3 up = default)
        {
            Vector3 axis = b - a;
            float length = axis.magnitude;
            if (length < 1e-5f) return;
            Vector3 dir = axis / length;
            Vector3 side = Vector3.Cross(up, dir);
            if (side.sqrMagnitude < 1e-6f)
                side = Vector3.Cross(Mathf.Abs(dir.y) < 0.9f ? Vector3.up : Vector3.forward, dir);
            Vector3 beamUp = Vector3.Cross(dir, side.normalized);
            AddBox((a + b) * 0.5f, Quaternion.LookRotation(dir, beamUp), new Vector3(width, width, length));
        }

        /// <summary>
        /// A quad a-b-c-d (clockwise seen from its front), UVs from a rectangle: a at its
        /// bottom-left, b top-left, c top-right, d bottom-right.
        /// </summary>
        public void AddQuad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Rect uv)
        {
            Quad(a, b, c, d, new Vector2(uv.xMin, uv.yMin), new Vector2(uv.xMin, uv.yMax),
                new Vector2(uv.xMax, uv.yMax), new Vector2(uv.xMax, uv.yMin), FaceNormal(a, b, c, d));
        }

        /// <summary>A quad a-b-c-d with a UV per corner; the normal is the face's own unless given.</summary>
        public void AddQuad(Vector3 a, Vector3 b, Vector3 c, Vector3 d,
            Vector2 uvA, Vector2 uvB, Vector2 uvC, Vector2 uvD, Vector3? normal = null)
        {
            Quad(a, b, c, d, uvA, uvB, uvC, uvD, normal ?? FaceNormal(a, b, c, d));
        }

        /// <summary>A width x height quad centred on a point, facing along normal, with up as its top.</summary>
        public void AddFacingQuad(Vector3 center, Vector3 normal, Vector3 up, float width, float height, Rect uv)
        {
            Vector3 n = normal.normalized;
            Vector3 top = up - n * Vector3.Dot(up, n);
            if (top.sqrMagnitude < 1e-8f) top = Vector3.Cross(n, Mathf.Abs(n.y) < 0.9f ? Vector3.up : Vector3.forward);
            top = top.normalized;
            Vector3 right = Vector3.Cross(n, top) * (width * 0.5f);
            top *= height * 0.5f;
            Quad(center - right - top, center - right + top, center + right + top, center + right - top,
                new Vector2(uv.xMin, uv.yMin), new Vector2(uv.xMin, uv.yMax),
                new Vector2(uv.xMax, uv.yMax), new Vector2(uv.xMax, uv.yMin), n);
        }

        /// <summary>
        /// Makes a GameObject under parent drawing this mesh with the material, static, casting
        /// shadows unless told not to.
        /// </summary>
        public GameObject Emit(Transform parent, string name, Material material, bool shadows = true)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = ToMesh(name);
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = material;
            mr.shadowCastingMode = shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
            go.isStatic = true;
            return go;
        }

        /// <summary>The collected geometry as a Mesh, with 32-bit indices past 65535 vertices.</summary>
        public Mesh ToMesh(string name)
        {
            var mesh = new Mesh { name = name };
            if (Vertices.Count > 65535) mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(Vertices);
            mesh.SetNormals(Normals);
            mesh.SetUVs(0, UVs);
            mesh.SetTriangles(Triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        // One box face: its centre, outward normal, the face's up, and half its extent across
        // (right as seen from outside) and up.
        private void Face(Vector3 center, Vector3 normal, Vector3 up, float halfAcross, float halfUp,
            float uvScale, Vector2 uvOffset)
        {
            Vector3 right = Vector3.Cross(normal, up) * halfAcross, top = up * halfUp;
            float us = halfAcross * 2f / uvScale, vs = halfUp * 2f / uvScale;
            Quad(center - right - top, center - right + top, center + right + top, center + right - top,
                uvOffset, uvOffset + new Vector2(0f, vs), uvOffset + new Vector2(us, vs), uvOffset + new Vector2(us, 0f),
                normal);
        }

        private void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d,
            Vector2 uvA, Vector2 uvB, Vector2 uvC, Vector2 uvD, Vector3 normal)
        {
            int s = Vertices.Count;
            Vertices.Add(a); Vertices.Add(b); Vertices.Add(c); Vertices.Add(d);
            Normals.Add(normal); Normals.Add(normal); Normals.Add(normal); Normals.Add(normal);
            UVs.Add(uvA); UVs.Add(uvB); UVs.Add(uvC); UVs.Add(uvD);
            Triangles.Add(s); Triangles.Add(s + 1); Triangles.Add(s + 2);
            Triangles.Add(s); Triangles.Add(s + 2); Triangles.Add(s + 3);
        }

        // The normal of a clockwise quad, from its diagonals so a collapsed corner still works.
        private static Vector3 FaceNormal(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            Vector3 n = Vector3.Cross(c - a, d - b);
            return n.sqrMagnitude > 1e-12f ? n.normalized : Vector3.up;
        }
    }
}
