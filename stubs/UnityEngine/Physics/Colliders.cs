// Stand-in for Unity's colliders: world-space shapes for the physics queries and the contacts, a triangle grid per MeshCollider.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Collider : Component
    {
        internal bool registered, inTree, loose;
        internal int regIndex;
        internal Vector3 bmin, bmax;
        int shapeVersion, seenTf = int.MinValue, seenMesh = int.MinValue, seenShape = -1;

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        /// <summary>The world-space box around the collider.</summary>
        public Bounds bounds
        {
            get { Sync(); return new Bounds((bmin + bmax) * 0.5f, bmax - bmin); }
        }

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            Sync();
            Vector3 d = ray.direction;
            float m = d.magnitude;
            if (m < 1e-12f || !(maxDistance > 0f)) return false;
            return RayHit(ray.origin, d / m, maxDistance, ref hitInfo);
        }

        internal override void StandInAdded()
        {
            base.StandInAdded();
            Physics.Add(this);
        }

        internal override void StandInDestroyed()
        {
            base.StandInDestroyed();
            Physics.Remove(this);
        }

        internal void Changed()
        {
            shapeVersion++;
            Physics.dirty = true;
        }

        /// <summary>Recomputes the world shape if the transform, the mesh or a setting changed.</summary>
        internal void Sync()
        {
            var t = transform;
            int tv = t.StandInVersion, mv = MeshVersion();
            if (tv == seenTf && mv == seenMesh && shapeVersion == seenShape) return;
            seenTf = tv; seenMesh = mv; seenShape = shapeVersion;
            Rebuild(t.localToWorldMatrix);
            Physics.Moved(this);
        }

        internal bool Fill(ref RaycastHit hit, float t, Vector3 point, Vector3 normal, int tri)
        {
            hit = new RaycastHit { point = point, normal = normal, distance = t, m_Collider = this, m_Triangle = tri };
            return true;
        }

        /// <summary>A sweep that starts overlapping reports distance 0, point zero and the normal against the sweep, as Unity does.</summary>
        internal bool Overlapping(ref RaycastHit hit, Vector3 d) => Fill(ref hit, 0f, Vector3.zero, -d, -1);

        internal virtual int MeshVersion() => 0;
        internal virtual void Rebuild(Matrix4x4 m) { bmin = bmax = m.MultiplyPoint3x4(Vector3.zero); }
        internal virtual bool RayHit(Vector3 o, Vector3 d, float maxT, ref RaycastHit hit) => false;
        internal virtual bool SweepHit(Vector3 o, Vector3 d, float r, float maxT, ref RaycastHit hit) => false;
        internal virtual Vector3 Closest(Vector3 p) => p;
        internal virtual bool OverlapSphere(Vector3 p, float r) => (Closest(p) - p).sqrMagnitude <= r * r;
        internal virtual bool OverlapBox(Vector3 c, Vector3 a0, Vector3 a1, Vector3 a2, Vector3 h) => false;

        /// <summary>The separation between the segment s0..s1 and the collider (below zero inside a box), if less than
        /// reach: the nearest point on the collider and the normal from it towards the segment (against the move when they cross).</summary>
        internal virtual float Nearest(Vector3 s0, Vector3 s1, float reach, Vector3 move, out Vector3 point, out Vector3 normal)
        {
            point = normal = Vector3.zero;
            return float.PositiveInfinity;
        }

        /// <summary>The separation of two points and the unit normal from the second to the first.</summary>
        internal static float Apart(Vector3 from, Vector3 onShape, Vector3 move, out Vector3 normal)
        {
            normal = Unit(from - onShape, Unit(-move, Vector3.up, out _), out float d);
            return d;
        }

        /// <summary>The origin and the three scaled axes of a world matrix.</summary>
        internal static void Axes(Matrix4x4 m, out Vector3 o, out Vector3 x, out Vector3 y, out Vector3 z)
        {
            o = m.MultiplyPoint3x4(Vector3.zero);
            x = m.MultiplyPoint3x4(Vector3.right) - o;
            y = m.MultiplyPoint3x4(Vector3.up) - o;
            z = m.MultiplyPoint3x4(Vector3.forward) - o;
        }

        internal static Vector3 Unit(Vector3 v, Vector3 fallback, out float length)
        {
            length = v.magnitude;
            return length > 1e-12f ? v / length : fallback;
        }
    }

    public partial class BoxCollider : Collider
    {
        Vector3 center_, size_ = Vector3.one;
        Vector3 c, a0, a1, a2, h;

        public Vector3 size { get => size_; set { size_ = value; Changed(); } }

        internal override void Rebuild(Matrix4x4 m)
        {
            Axes(m, out _, out var x, out var y, out var z);
            c = m.MultiplyPoint3x4(center_);
            a0 = Unit(x, Vector3.right, out float sx);
            a1 = Unit(y, Vector3.up, out float sy);
            a2 = Unit(z, Vector3.forward, out float sz);
            h = new Vector3(MathF.Abs(size_.x) * 0.5f * sx, MathF.Abs(size_.y) * 0.5f * sy, MathF.Abs(size_.z) * 0.5f * sz);
            Vector3 e = Geo.ObbExtent(a0, a1, a2, h);
            bmin = c - e;
            bmax = c + e;
        }

        internal override bool RayHit(Vector3 o, Vector3 d, float maxT, ref RaycastHit hit)
        {
            if (!Geo.RayObb(o, d, c, a0, a1, a2, h, out float t, out Vector3 n) || t > maxT) return false;
            return Fill(ref hit, t, o + d * t, n, -1);
        }

        internal override bool SweepHit(Vector3 o, Vector3 d, float r, float maxT, ref RaycastHit hit)
        {
            if ((Closest(o) - o).sqrMagnitude <= r * r) return Overlapping(ref hit, d);
            // The box grown by the sphere: three slabs grown along one axis each, and twelve edge capsules.
            float best = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                Vector3 g = new Vector3(h.x + (i == 0 ? r : 0f), h.y + (i == 1 ? r : 0f), h.z + (i == 2 ? r : 0f));
                if (Geo.RayObb(o, d, c, a0, a1, a2, g, out float t, out _) && t < best) best = t;
            }
            Vector3 ex = a0 * h.x, ey = a1 * h.y, ez = a2 * h.z;
            for (int s = 0; s < 4; s++)
            {
                float u = (s & 1) == 0 ? -1f : 1f, v = (s & 2) == 0 ? -1f : 1f;
                Edge(o, d, r, c + ey * u + ez * v, ex, ref best);
                Edge(o, d, r, c + ex * u + ez * v, ey, ref best);
                Edge(o, d, r, c + ex * u + ey * v, ez, ref best);
            }
            if (best > maxT) return false;
            Vector3 at = o + d * best, p = Closest(at);
            return Fill(ref hit, best, p, Unit(at - p, -d, out _), -1);
        }

        static void Edge(Vector3 o, Vector3 d, float r, Vector3 mid, Vector3 half, ref float best)
        {
            if (Geo.RayCapsule(o, d, mid - half, mid + half, r, out float t) && t < best) best = t;
        }

        internal override Vector3 Closest(Vector3 p) => Geo.ClosestObb(p, c, a0, a1, a2, h);

        internal override float Nearest(Vector3 s0, Vector3 s1, float reach, Vector3 move, out Vector3 point, out Vector3 normal)
        {
            Vector3 s = Geo.SegmentObbNearest(s0, s1, c, a0, a1, a2, h);
            point = Closest(s);
            if ((s - point).sqrMagnitude > 1e-12f) return Apart(s, point, move, out normal);
            // Inside: out through the nearest face.
            Vector3 rel = s - c;
            float best = float.PositiveInfinity;
            normal = Vector3.up;
            for (int i = 0; i < 3; i++)
            {
                Vector3 a = i == 0 ? a0 : i == 1 ? a1 : a2;
                float e = Geo.Dot(rel, a), pen = (i == 0 ? h.x : i == 1 ? h.y : h.z) - MathF.Abs(e);
                if (pen < best) { best = pen; normal = e >= 0f ? a : -a; }
            }
            point = s + normal * best;
            return -best;
        }

        internal override bool OverlapBox(Vector3 qc, Vector3 q0, Vector3 q1, Vector3 q2, Vector3 qh)
            => Geo.ObbObb(c, a0, a1, a2, h, qc, q0, q1, q2, qh);
    }

    public partial class SphereCollider : Collider
    {
        Vector3 center_;
        float radius_ = 0.5f;
        Vector3 c;
        float R;

        internal override void Rebuild(Matrix4x4 m)
        {
            Axes(m, out _, out var x, out var y, out var z);
            c = m.MultiplyPoint3x4(center_);
            R = MathF.Abs(radius_) * MathF.Max(x.magnitude, MathF.Max(y.magnitude, z.magnitude));
            Vector3 e = new Vector3(R, R, R);
            bmin = c - e;
            bmax = c + e;
        }

        internal override bool RayHit(Vector3 o, Vector3 d, float maxT, ref RaycastHit hit)
        {
            if (!Geo.RaySphere(o, d, c, R, out float t) || t > maxT) return false;
            Vector3 p = o + d * t;
            return Fill(ref hit, t, p, Unit(p - c, -d, out _), -1);
        }

        internal override bool SweepHit(Vector3 o, Vector3 d, float r, float maxT, ref RaycastHit hit)
        {
            if ((o - c).sqrMagnitude <= (R + r) * (R + r)) return Overlapping(ref hit, d);
            if (!Geo.RaySphere(o, d, c, R + r, out float t) || t > maxT) return false;
            Vector3 n = Unit(o + d * t - c, -d, out _);
            return Fill(ref hit, t, c + n * R, n, -1);
        }

        internal override Vector3 Closest(Vector3 p)
        {
            Vector3 v = p - c;
            float l = v.magnitude;
            return l <= R ? p : c + v * (R / l);
        }

        internal override bool OverlapBox(Vector3 qc, Vector3 q0, Vector3 q1, Vector3 q2, Vector3 qh)
            => (Geo.ClosestObb(c, qc, q0, q1, q2, qh) - c).sqrMagnitude <= R * R;

        internal override float Nearest(Vector3 s0, Vector3 s1, float reach, Vector3 move, out Vector3 point, out Vector3 normal)
        {
            float d = Apart(Geo.ClosestSegment(c, s0, s1), c, move, out normal);
            point = c + normal * R;
            return d - R;
        }
    }

    public partial class CapsuleCollider : Collider
    {
        Vector3 center_;
        float radius_ = 0.5f, height_ = 2f;
        int direction_ = 1;
        internal Vector3 p0, p1;
        internal float R;

        public Vector3 center { get => center_; set { center_ = value; Changed(); } }
        public float radius { get => radius_; set { radius_ = value; Changed(); } }
        public float height { get => height_; set { height_ = value; Changed(); } }
        /// <summary>The axis the capsule lies along: 0 X, 1 Y, 2 Z.</summary>
        public int direction { get => direction_; set { direction_ = value; Changed(); } }

        internal override void Rebuild(Matrix4x4 m)
        {
            Axes(m, out _, out var x, out var y, out var z);
            Vector3 c = m.MultiplyPoint3x4(center_);
            Vector3 axis = direction_ == 0 ? x : direction_ == 2 ? z : y;
            float o1 = (direction_ == 0 ? y : x).magnitude, o2 = (direction_ == 2 ? y : z).magnitude;
            Vector3 u = Unit(axis, Vector3.up, out float la);
            R = MathF.Abs(radius_) * MathF.Max(o1, o2);
            float half = MathF.Max(0f, MathF.Abs(height_) * 0.5f * la - R);
            p0 = c - u * half;
            p1 = c + u * half;
            Vector3 e = new Vector3(R, R, R);
            bmin = Vector3.Min(p0, p1) - e;
            bmax = Vector3.Max(p0, p1) + e;
        }

        internal override bool RayHit(Vector3 o, Vector3 d, float maxT, ref RaycastHit hit)
        {
            if ((Geo.ClosestSegment(o, p0, p1) - o).sqrMagnitude <= R * R) return false;
            if (!Geo.RayCapsule(o, d, p0, p1, R, out float t) || t > maxT) return false;
            Vector3 p = o + d * t;
            return Fill(ref hit, t, p, Unit(p - Geo.ClosestSegment(p, p0, p1), -d, out _), -1);
        }

        internal override bool SweepHit(Vector3 o, Vector3 d, float r, float maxT, ref RaycastHit hit)
        {
            float g = R + r;
            if ((Geo.ClosestSegment(o, p0, p1) - o).sqrMagnitude <= g * g) return Overlapping(ref hit, d);
            if (!Geo.RayCapsule(o, d, p0, p1, g, out float t) || t > maxT) return false;
            Vector3 at = o + d * t, q = Geo.ClosestSegment(at, p0, p1);
            Vector3 n = Unit(at - q, -d, out _);
            return Fill(ref hit, t, q + n * R, n, -1);
        }

        internal override Vector3 Closest(Vector3 p)
        {
            Vector3 q = Geo.ClosestSegment(p, p0, p1), v = p - q;
            float l = v.magnitude;
            return l <= R ? p : q + v * (R / l);
        }

        internal override bool OverlapBox(Vector3 qc, Vector3 q0, Vector3 q1, Vector3 q2, Vector3 qh)
            => Geo.SegmentObbDistSq(p0, p1, qc, q0, q1, q2, qh) <= R * R;

        internal override float Nearest(Vector3 s0, Vector3 s1, float reach, Vector3 move, out Vector3 point, out Vector3 normal)
        {
            Geo.ClosestSegments(s0, s1, p0, p1, out Vector3 s, out Vector3 q);
            float d = Apart(s, q, move, out normal);
            point = q + normal * R;
            return d - R;
        }
    }

    /// <summary>A mesh's triangles in world space (rebuilt when the mesh or the transform changes),
    /// bucketed in a uniform grid so a query only tests the triangles near it.</summary>
    public partial class MeshCollider : Collider
    {
        Mesh mesh_;
        Matrix4x4 world;
        bool ready;
        Vector3[] wv;
        int[] tris;
        int triCount;
        Vector3 gmin, gmax, cs, inv;
        int nx, ny, nz;
        int[] cellStart, items, stamp;
        int stampId;
        Mesh lbMesh;
        int lbVersion;
        bool lbEmpty;
        Vector3 lbMin, lbMax;

        public Mesh sharedMesh { get => mesh_; set { mesh_ = value; Changed(); } }

        internal override void StandInAdded()
        {
            // As in Unity, a MeshCollider added beside a MeshFilter takes its mesh.
            if (mesh_ == null)
            {
                var mf = GetComponent<MeshFilter>();
                if (mf != null) mesh_ = mf.sharedMesh;
            }
            base.StandInAdded();
        }

        internal override int MeshVersion() => mesh_ != null ? mesh_.StandInVersion : int.MinValue + 1;

        internal override void Rebuild(Matrix4x4 m)
        {
            world = m;
            ready = false;
            Mesh mesh = mesh_ != null ? mesh_ : null;
            if (!ReferenceEquals(mesh, lbMesh) || (mesh is not null && mesh.StandInVersion != lbVersion))
            {
                lbMesh = mesh;
                lbVersion = mesh != null ? mesh.StandInVersion : 0;
                var v = mesh?.StandInVertices;
                lbEmpty = v == null || v.Length == 0;
                if (!lbEmpty)
                {
                    lbMin = lbMax = v[0];
                    for (int i = 1; i < v.Length; i++) { lbMin = Vector3.Min(lbMin, v[i]); lbMax = Vector3.Max(lbMax, v[i]); }
                }
            }
            if (lbEmpty)
            {
                bmin = bmax = m.MultiplyPoint3x4(Vector3.zero);
                return;
            }
            for (int i = 0; i < 8; i++)
            {
                Vector3 p = m.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? lbMin.x : lbMax.x,
                    (i & 2) == 0 ? lbMin.y : lbMax.y, (i & 4) == 0 ? lbMin.z : lbMax.z));
                if (i == 0) bmin = bmax = p;
                else { bmin = Vector3.Min(bmin, p); bmax = Vector3.Max(bmax, p); }
            }
        }

        /// <summary>Builds the world-space vertices and the triangle grid on first use after a change.</summary>
        void Ensure()
        {
            if (ready) return;
            ready = true;
            triCount = 0;
            var v = lbMesh?.StandInVertices;
            tris = lbMesh?.StandInTriangles;
            if (lbEmpty || v == null || v.Length == 0 || tris == null || tris.Length < 3) return;
            if (wv == null || wv.Length != v.Length) wv = new Vector3[v.Length];
            for (int i = 0; i < v.Length; i++) wv[i] = world.MultiplyPoint3x4(v[i]);
            triCount = tris.Length / 3;
            gmin = gmax = wv[tris[0]];
            for (int i = 0; i < triCount * 3; i++) { gmin = Vector3.Min(gmin, wv[tris[i]]); gmax = Vector3.Max(gmax, wv[tris[i]]); }
            Vector3 ext = gmax - gmin;
            float pad = 1e-3f + 1e-5f * MathF.Max(ext.x, MathF.Max(ext.y, ext.z));
            gmin -= new Vector3(pad, pad, pad);
            gmax += new Vector3(pad, pad, pad);
            ext = gmax - gmin;

            // About two cells a triangle, cubic where the extent allows.
            long target = Math.Clamp(triCount * 2L, 1L, 1L << 21);
            float s = MathF.Max(ext.x, MathF.Max(ext.y, ext.z));
            for (int k = 0; k < 80; k++)
            {
                long n = Cells(ext.x, s) * Cells(ext.y, s) * Cells(ext.z, s);
                if (n >= target) break;
                s *= 0.85f;
            }
            nx = (int)Cells(ext.x, s); ny = (int)Cells(ext.y, s); nz = (int)Cells(ext.z, s);
            cs = new Vector3(ext.x / nx, ext.y / ny, ext.z / nz);
            inv = new Vector3(1f / cs.x, 1f / cs.y, 1f / cs.z);

            int cells = nx * ny * nz;
            cellStart = new int[cells + 1];
            for (int pass = 0; pass < 2; pass++)
            {
                for (int t = 0; t < triCount; t++)
                {
                    Vector3 a = wv[tris[t * 3]], b = wv[tris[t * 3 + 1]], c = wv[tris[t * 3 + 2]];
                    Range(Vector3.Min(a, Vector3.Min(b, c)), Vector3.Max(a, Vector3.Max(b, c)),
                        out int x0, out int x1, out int y0, out int y1, out int z0, out int z1);
                    for (int z = z0; z <= z1; z++)
                        for (int y = y0; y <= y1; y++)
                            for (int x = x0; x <= x1; x++)
                            {
                                int ci = (z * ny + y) * nx + x;
                                if (pass == 0) cellStart[ci + 1]++;
                                else items[--cellStart[ci + 1]] = t;
                            }
                }
                if (pass == 0)
                {
                    for (int i = 0; i < cells; i++) cellStart[i + 1] += cellStart[i];
                    items = new int[cellStart[cells]];
                }
            }
            // The fill pass left cell i's first item in cellStart[i + 1]; shift so cell i spans [start[i], start[i+1]).
            for (int i = 0; i < cells; i++) cellStart[i] = cellStart[i + 1];
            cellStart[cells] = items.Length;
            stamp = new int[triCount];
            stampId = 0;
        }

        static long Cells(float e, float s) => Math.Clamp((long)MathF.Ceiling(e / s), 1L, 1024L);

        void Range(Vector3 lo, Vector3 hi, out int x0, out int x1, out int y0, out int y1, out int z0, out int z1)
        {
            x0 = Cell(lo.x, gmin.x, inv.x, nx); x1 = Cell(hi.x, gmin.x, inv.x, nx);
            y0 = Cell(lo.y, gmin.y, inv.y, ny); y1 = Cell(hi.y, gmin.y, inv.y, ny);
            z0 = Cell(lo.z, gmin.z, inv.z, nz); z1 = Cell(hi.z, gmin.z, inv.z, nz);
        }

        static int Cell(float v, float min, float inv, int n)
        {
            float f = (v - min) * inv;
            return f <= 0f ? 0 : f >= n ? n - 1 : (int)f;
        }

        bool Overlaps(Vector3 lo, Vector3 hi)
            => lo.x <= gmax.x && hi.x >= gmin.x && lo.y <= gmax.y && hi.y >= gmin.y && lo.z <= gmax.z && hi.z >= gmin.z;

        /// <summary>Each triangle in the grid cells that the box lo..hi meets, once.</summary>
        IEnumerable<int> TrianglesIn(Vector3 lo, Vector3 hi)
        {
            Range(lo, hi, out int x0, out int x1, out int y0, out int y1, out int z0, out int z1);
            int id = NextStamp();
            for (int z = z0; z <= z1; z++)
                for (int y = y0; y <= y1; y++)
                    for (int x = x0; x <= x1; x++)
                    {
                        int ci = (z * ny + y) * nx + x;
                        for (int k = cellStart[ci], e = cellStart[ci + 1]; k < e; k++)
                        {
                            int t = items[k];
                            if (stamp[t] == id) continue;
                            stamp[t] = id;
                            yield return t;
                        }
                    }
        }

        int NextStamp()
        {
            if (++stampId == int.MaxValue) { Array.Clear(stamp); stampId = 1; }
            return stampId;
        }

        void Tri(int t, out Vector3 a, out Vector3 b, out Vector3 c)
        {
            a = wv[tris[t * 3]]; b = wv[tris[t * 3 + 1]]; c = wv[tris[t * 3 + 2]];
        }

        internal override bool RayHit(Vector3 o, Vector3 d, float maxT, ref RaycastHit hit)
        {
            Ensure();
            if (triCount == 0 || !Geo.ClipBox(o, d, gmin, gmax, maxT, out float t0, out float t1)) return false;
            int id = NextStamp();
            Vector3 p = o + d * t0;
            int ix = Cell(p.x, gmin.x, inv.x, nx), iy = Cell(p.y, gmin.y, inv.y, ny), iz = Cell(p.z, gmin.z, inv.z, nz);
            int sx = d.x > 0f ? 1 : -1, sy = d.y > 0f ? 1 : -1, sz = d.z > 0f ? 1 : -1;
            float tx = Next(o.x, d.x, gmin.x, cs.x, ix), ty = Next(o.y, d.y, gmin.y, cs.y, iy), tz = Next(o.z, d.z, gmin.z, cs.z, iz);
            float dx = d.x != 0f ? cs.x / MathF.Abs(d.x) : float.PositiveInfinity;
            float dy = d.y != 0f ? cs.y / MathF.Abs(d.y) : float.PositiveInfinity;
            float dz = d.z != 0f ? cs.z / MathF.Abs(d.z) : float.PositiveInfinity;
            float best = maxT;
            int bestTri = -1;
            while (true)
            {
                int ci = (iz * ny + iy) * nx + ix;
                for (int k = cellStart[ci], e = cellStart[ci + 1]; k < e; k++)
                {
                    int t = items[k];
                    if (stamp[t] == id) continue;
                    stamp[t] = id;
                    Tri(t, out var a, out var b, out var c);
                    if (Geo.RayTriangle(o, d, a, b, c, out float th) && th <= best) { best = th; bestTri = t; }
                }
                float next = MathF.Min(tx, MathF.Min(ty, tz));
                if ((bestTri >= 0 && best <= next) || next > t1) break;
                if (tx <= ty && tx <= tz) { ix += sx; if (ix < 0 || ix >= nx) break; tx += dx; }
                else if (ty <= tz) { iy += sy; if (iy < 0 || iy >= ny) break; ty += dy; }
                else { iz += sz; if (iz < 0 || iz >= nz) break; tz += dz; }
            }
            if (bestTri < 0) return false;
            Tri(bestTri, out var va, out var vb, out var vc);
            return Fill(ref hit, best, o + d * best, Unit(Geo.Cross(vb - va, vc - va), -d, out _), bestTri);
        }

        static float Next(float o, float d, float min, float size, int i)
        {
            if (d > 0f) return (min + (i + 1) * size - o) / d;
            if (d < 0f) return (min + i * size - o) / d;
            return float.PositiveInfinity;
        }

        internal override bool SweepHit(Vector3 o, Vector3 d, float r, float maxT, ref RaycastHit hit)
        {
            Ensure();
            Vector3 g = new Vector3(r, r, r);
            if (triCount == 0 || !Geo.ClipBox(o, d, gmin - g, gmax + g, maxT, out float t0, out float t1)) return false;
            Vector3 s0 = o + d * t0, s1 = o + d * t1;
            float best = float.PositiveInfinity;
            int bestTri = -1;
            foreach (int t in TrianglesIn(Vector3.Min(s0, s1) - g, Vector3.Max(s0, s1) + g))
            {
                Tri(t, out var a, out var b, out var c);
                if ((Geo.ClosestTriangle(o, a, b, c) - o).sqrMagnitude <= r * r) return Overlapping(ref hit, d);
                if (Geo.SweepTriangle(o, d, r, a, b, c, out float th) && th < best) { best = th; bestTri = t; }
            }
            if (bestTri < 0 || best > maxT) return false;
            Tri(bestTri, out var va, out var vb, out var vc);
            Vector3 at = o + d * best, p = Geo.ClosestTriangle(at, va, vb, vc);
            return Fill(ref hit, best, p, Unit(at - p, -d, out _), bestTri);
        }

        internal override Vector3 Closest(Vector3 p)
        {
            Ensure();
            Vector3 best = p;
            float bd = float.PositiveInfinity;
            for (int t = 0; t < triCount; t++)
            {
                Tri(t, out var a, out var b, out var c);
                Vector3 q = Geo.ClosestTriangle(p, a, b, c);
                float dd = (q - p).sqrMagnitude;
                if (dd < bd) { bd = dd; best = q; }
            }
            return best;
        }

        internal override bool OverlapSphere(Vector3 p, float r)
        {
            Ensure();
            Vector3 g = new Vector3(r, r, r);
            if (triCount == 0 || !Overlaps(p - g, p + g)) return false;
            foreach (int t in TrianglesIn(p - g, p + g))
            {
                Tri(t, out var a, out var b, out var c);
                if ((Geo.ClosestTriangle(p, a, b, c) - p).sqrMagnitude <= r * r) return true;
            }
            return false;
        }

        internal override float Nearest(Vector3 s0, Vector3 s1, float reach, Vector3 move, out Vector3 point, out Vector3 normal)
        {
            Ensure();
            point = normal = Vector3.zero;
            float best = float.PositiveInfinity;
            Vector3 g = new Vector3(reach, reach, reach), lo = Vector3.Min(s0, s1) - g, hi = Vector3.Max(s0, s1) + g;
            if (triCount == 0 || !Overlaps(lo, hi)) return best;
            foreach (int t in TrianglesIn(lo, hi))
            {
                Tri(t, out var a, out var b, out var c);
                Vector3 n = Unit(Geo.Cross(b - a, c - a), Vector3.zero, out _);
                float d0 = Geo.Dot(s0 - a, n), d1 = Geo.Dot(s1 - a, n);
                if ((d0 > reach && d1 > reach) || (d0 < -reach && d1 < -reach)) continue;
                float d = Geo.SegmentTriangle(s0, s1, a, b, c, out Vector3 s, out Vector3 q);
                if (d >= best) continue;
                best = d;
                point = q;
                if (d > 1e-6f) normal = (s - q) / d;
                else normal = Geo.Dot(n, move) > 0f ? -n : n;
            }
            return best;
        }

        internal override bool OverlapBox(Vector3 qc, Vector3 q0, Vector3 q1, Vector3 q2, Vector3 qh)
        {
            Ensure();
            Vector3 e = Geo.ObbExtent(q0, q1, q2, qh);
            if (triCount == 0 || !Overlaps(qc - e, qc + e)) return false;
            foreach (int t in TrianglesIn(qc - e, qc + e))
            {
                Tri(t, out var a, out var b, out var c);
                if (Geo.TriangleObb(a, b, c, qc, q0, q1, q2, qh)) return true;
            }
            return false;
        }
    }
}
