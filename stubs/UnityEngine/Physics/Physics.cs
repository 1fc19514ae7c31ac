// Stand-in for Unity's Physics: the fixed step for rigidbodies (their contacts in Contacts.cs) and the queries over the colliders
// (a bounding-volume tree over the colliders' world boxes, plus a list of the ones moved since it was built).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        internal static readonly List<Rigidbody> bodies = new List<Rigidbody>();
        internal static bool dirty;
        static readonly List<Collider> colliders = new List<Collider>();
        static readonly List<Collider> looseList = new List<Collider>();
        static readonly List<Collider> cand = new List<Collider>();
        static readonly HashSet<(Collider, Collider)> ignored = new HashSet<(Collider, Collider)>();
        static Collider[] tree = new Collider[0];
        static int treeCount;
        static Vector3[] nMin = new Vector3[0], nMax = new Vector3[0];
        static int[] nFirst = new int[0], nCount = new int[0];
        static float[] keys = new float[0];
        static readonly int[] stack = new int[256];

        /// <summary>Called by the player loop after each round of FixedUpdate.</summary>
        internal static void StandInStep(float dt)
        {
            Refresh();
            for (int i = bodies.Count - 1; i >= 0; i--)
            {
                var b = bodies[i];
                if (b == null) { bodies.RemoveAt(i); continue; }
                if (b.gameObject.activeInHierarchy) b.Step(dt);
            }
            Refresh();
            DeliverContacts();
        }

        /// <summary>Brings the colliders up to their transforms, as the step does.</summary>
        public static void SyncTransforms() => Refresh();

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) { ignored.Add((collider1, collider2)); ignored.Add((collider2, collider1)); }
            else { ignored.Remove((collider1, collider2)); ignored.Remove((collider2, collider1)); }
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            if (!Prepare(ref direction, maxDistance)) return false;
            GatherRay(origin, direction, maxDistance, 0f);
            bool any = false;
            float best = maxDistance;
            var h = default(RaycastHit);
            foreach (var c in cand)
                if (Accept(c, layerMask, queryTriggerInteraction) && c.RayHit(origin, direction, best, ref h))
                {
                    hitInfo = h;
                    best = h.distance;
                    any = true;
                }
            return any;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var all = new List<RaycastHit>();
            if (Prepare(ref direction, maxDistance))
            {
                GatherRay(origin, direction, maxDistance, 0f);
                var h = default(RaycastHit);
                foreach (var c in cand)
                    if (Accept(c, layerMask, queryTriggerInteraction) && c.RayHit(origin, direction, maxDistance, ref h)) all.Add(h);
            }
            return all.ToArray();
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int n = 0;
            if (!Prepare(ref direction, maxDistance)) return 0;
            GatherRay(origin, direction, maxDistance, 0f);
            var h = default(RaycastHit);
            foreach (var c in cand)
            {
                if (n >= results.Length) break;
                if (Accept(c, layerMask, queryTriggerInteraction) && c.RayHit(origin, direction, maxDistance, ref h)) results[n++] = h;
            }
            return n;
        }

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int n = 0;
            if (!Prepare(ref direction, maxDistance)) return 0;
            radius = MathF.Max(0f, radius);
            GatherRay(origin, direction, maxDistance, radius);
            var h = default(RaycastHit);
            foreach (var c in cand)
            {
                if (n >= results.Length) break;
                if (Accept(c, layerMask, queryTriggerInteraction) && c.SweepHit(origin, direction, radius, maxDistance, ref h)) results[n++] = h;
            }
            return n;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var all = new List<Collider>();
            Vector3 g = new Vector3(radius, radius, radius);
            GatherBox(position - g, position + g);
            foreach (var c in cand)
                if (Accept(c, layerMask, queryTriggerInteraction) && c.OverlapSphere(position, radius)) all.Add(c);
            return all.ToArray();
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int n = 0;
            Vector3 g = new Vector3(radius, radius, radius);
            GatherBox(position - g, position + g);
            foreach (var c in cand)
            {
                if (n >= results.Length) break;
                if (Accept(c, layerMask, queryTriggerInteraction) && c.OverlapSphere(position, radius)) results[n++] = c;
            }
            return n;
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation,
            int mask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int n = 0;
            Vector3 a0 = orientation * Vector3.right, a1 = orientation * Vector3.up, a2 = orientation * Vector3.forward;
            Vector3 h = new Vector3(MathF.Abs(halfExtents.x), MathF.Abs(halfExtents.y), MathF.Abs(halfExtents.z));
            Vector3 e = Geo.ObbExtent(a0, a1, a2, h);
            GatherBox(center - e, center + e);
            foreach (var c in cand)
            {
                if (n >= results.Length) break;
                if (Accept(c, mask, queryTriggerInteraction) && c.OverlapBox(center, a0, a1, a2, h)) results[n++] = c;
            }
            return n;
        }

        static bool Prepare(ref Vector3 direction, float maxDistance)
        {
            float m = direction.magnitude;
            if (m < 1e-12f || !(maxDistance > 0f) || float.IsNaN(m)) return false;
            direction /= m;
            return true;
        }

        static bool Accept(Collider c, int mask, QueryTriggerInteraction q)
        {
            if (!c.registered || !c.enabled || (c.isTrigger && q == QueryTriggerInteraction.Ignore)) return false;
            var go = c.gameObject;
            return (mask & (1 << go.layer)) != 0 && go.activeInHierarchy;
        }

        internal static void Add(Collider c)
        {
            if (c.registered) return;
            c.registered = true;
            c.regIndex = colliders.Count;
            colliders.Add(c);
            dirty = true;
        }

        internal static void Remove(Collider c)
        {
            if (!c.registered) return;
            c.registered = false;
            int last = colliders.Count - 1;
            var moved = colliders[last];
            colliders[c.regIndex] = moved;
            moved.regIndex = c.regIndex;
            colliders.RemoveAt(last);
        }

        /// <summary>A collider whose world box changed leaves the tree for the loose list.</summary>
        internal static void Moved(Collider c)
        {
            c.inTree = false;
            if (c.loose) return;
            c.loose = true;
            looseList.Add(c);
        }

        static void Refresh()
        {
            for (int i = colliders.Count - 1; i >= 0; i--)
            {
                var c = colliders[i];
                if (c == null) Remove(c);
                else c.Sync();
            }
            for (int i = looseList.Count - 1; i >= 0; i--)
                if (!looseList[i].registered) { looseList[i].loose = false; looseList[i] = looseList[^1]; looseList.RemoveAt(looseList.Count - 1); }
            if (looseList.Count > 16 + treeCount / 8) Build();
            dirty = false;
        }

        /// <summary>Rebuilds the tree over every registered collider, splitting at the median of the longest axis.</summary>
        static void Build()
        {
            treeCount = colliders.Count;
            if (tree.Length < treeCount) { tree = new Collider[treeCount]; keys = new float[treeCount]; }
            colliders.CopyTo(tree);
            int nodes = Math.Max(1, 2 * treeCount);
            if (nMin.Length < nodes) { nMin = new Vector3[nodes]; nMax = new Vector3[nodes]; nFirst = new int[nodes]; nCount = new int[nodes]; }
            foreach (var c in looseList) c.loose = false;
            looseList.Clear();
            for (int i = 0; i < treeCount; i++) tree[i].inTree = true;
            int used = 1;
            if (treeCount > 0) BuildNode(0, 0, treeCount, ref used);
            else { nFirst[0] = 0; nCount[0] = 0; nMin[0] = nMax[0] = Vector3.zero; }
        }

        static void BuildNode(int node, int start, int end, ref int used)
        {
            Vector3 lo = tree[start].bmin, hi = tree[start].bmax;
            Vector3 clo = (lo + hi) * 0.5f, chi = clo;
            for (int i = start + 1; i < end; i++)
            {
                var c = tree[i];
                lo = Vector3.Min(lo, c.bmin); hi = Vector3.Max(hi, c.bmax);
                Vector3 m = (c.bmin + c.bmax) * 0.5f;
                clo = Vector3.Min(clo, m); chi = Vector3.Max(chi, m);
            }
            nMin[node] = lo; nMax[node] = hi;
            Vector3 ext = chi - clo;
            if (end - start <= 4 || ext.x + ext.y + ext.z <= 0f)
            {
                nFirst[node] = start;
                nCount[node] = end - start;
                return;
            }
            int axis = ext.x >= ext.y && ext.x >= ext.z ? 0 : ext.y >= ext.z ? 1 : 2;
            for (int i = start; i < end; i++)
            {
                var c = tree[i];
                keys[i] = axis == 0 ? c.bmin.x + c.bmax.x : axis == 1 ? c.bmin.y + c.bmax.y : c.bmin.z + c.bmax.z;
            }
            Array.Sort(keys, tree, start, end - start);
            int left = used;
            used += 2;
            nFirst[node] = left;
            nCount[node] = 0;
            int mid = (start + end) / 2;
            BuildNode(left, start, mid, ref used);
            BuildNode(left + 1, mid, end, ref used);
        }

        /// <summary>Colliders whose world box, grown by r, the ray meets within maxT.</summary>
        static void GatherRay(Vector3 o, Vector3 d, float maxT, float r)
        {
            if (dirty) Refresh();
            cand.Clear();
            Vector3 g = new Vector3(r, r, r);
            if (treeCount > 0)
            {
                int sp = 0;
                stack[sp++] = 0;
                while (sp > 0)
                {
                    int n = stack[--sp];
                    if (!Geo.ClipBox(o, d, nMin[n] - g, nMax[n] + g, maxT, out _, out _)) continue;
                    if (nCount[n] > 0)
                    {
                        for (int i = nFirst[n], e = i + nCount[n]; i < e; i++)
                        {
                            var c = tree[i];
                            if (c.inTree && c.registered && Geo.ClipBox(o, d, c.bmin - g, c.bmax + g, maxT, out _, out _)) cand.Add(c);
                        }
                    }
                    else if (nCount[n] == 0 && nFirst[n] > 0)
                    {
                        stack[sp++] = nFirst[n];
                        stack[sp++] = nFirst[n] + 1;
                    }
                }
            }
            foreach (var c in looseList)
                if (c.registered && Geo.ClipBox(o, d, c.bmin - g, c.bmax + g, maxT, out _, out _)) cand.Add(c);
        }

        /// <summary>Colliders whose world box meets the box lo..hi.</summary>
        static void GatherBox(Vector3 lo, Vector3 hi)
        {
            if (dirty) Refresh();
            cand.Clear();
            if (treeCount > 0)
            {
                int sp = 0;
                stack[sp++] = 0;
                while (sp > 0)
                {
                    int n = stack[--sp];
                    if (!Geo.BoxBox(lo, hi, nMin[n], nMax[n])) continue;
                    if (nCount[n] > 0)
                    {
                        for (int i = nFirst[n], e = i + nCount[n]; i < e; i++)
                        {
                            var c = tree[i];
                            if (c.inTree && c.registered && Geo.BoxBox(lo, hi, c.bmin, c.bmax)) cand.Add(c);
                        }
                    }
                    else if (nCount[n] == 0 && nFirst[n] > 0)
                    {
                        stack[sp++] = nFirst[n];
                        stack[sp++] = nFirst[n] + 1;
                    }
                }
            }
            foreach (var c in looseList)
                if (c.registered && Geo.BoxBox(lo, hi, c.bmin, c.bmax)) cand.Add(c);
        }
    }

    /// <summary>Geometry for the queries: rays, swept spheres, closest points and separating axes.</summary>
    internal static class Geo
    {
        internal static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

        internal static Vector3 Cross(Vector3 a, Vector3 b)
            => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

        internal static bool BoxBox(Vector3 alo, Vector3 ahi, Vector3 blo, Vector3 bhi)
            => alo.x <= bhi.x && ahi.x >= blo.x && alo.y <= bhi.y && ahi.y >= blo.y && alo.z <= bhi.z && ahi.z >= blo.z;

        /// <summary>The part [t0, t1] of the ray within 0..maxT that lies in the box.</summary>
        internal static bool ClipBox(Vector3 o, Vector3 d, Vector3 lo, Vector3 hi, float maxT, out float t0, out float t1)
        {
            t0 = 0f;
            t1 = maxT;
            return Slab(o.x, d.x, lo.x, hi.x, ref t0, ref t1) && Slab(o.y, d.y, lo.y, hi.y, ref t0, ref t1)
                && Slab(o.z, d.z, lo.z, hi.z, ref t0, ref t1);
        }

        static bool Slab(float o, float d, float lo, float hi, ref float t0, ref float t1)
        {
            if (d == 0f) return o >= lo && o <= hi;
            float a = (lo - o) / d, b = (hi - o) / d;
            if (a > b) (a, b) = (b, a);
            if (a > t0) t0 = a;
            if (b < t1) t1 = b;
            return t0 <= t1;
        }

        internal static Vector3 ObbExtent(Vector3 a0, Vector3 a1, Vector3 a2, Vector3 h) => new Vector3(
            MathF.Abs(a0.x) * h.x + MathF.Abs(a1.x) * h.y + MathF.Abs(a2.x) * h.z,
            MathF.Abs(a0.y) * h.x + MathF.Abs(a1.y) * h.y + MathF.Abs(a2.y) * h.z,
            MathF.Abs(a0.z) * h.x + MathF.Abs(a1.z) * h.y + MathF.Abs(a2.z) * h.z);

        /// <summary>Where a ray from outside enters an oriented box, and the face's normal.</summary>
        internal static bool RayObb(Vector3 o, Vector3 d, Vector3 c, Vector3 a0, Vector3 a1, Vector3 a2, Vector3 h, out float t, out Vector3 n)
        {
            t = float.NegativeInfinity;
            n = Vector3.zero;
            float tExit = float.PositiveInfinity;
            Vector3 rel = c - o;
            for (int i = 0; i < 3; i++)
            {
                Vector3 a = i == 0 ? a0 : i == 1 ? a1 : a2;
                float hi = i == 0 ? h.x : i == 1 ? h.y : h.z;
                float e = Dot(a, rel), f = Dot(a, d);
                if (MathF.Abs(f) < 1e-12f)
                {
                    if (-e - hi > 0f || -e + hi < 0f) return false;
                    continue;
                }
                float t1 = (e - hi) / f, t2 = (e + hi) / f;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > t) { t = t1; n = f > 0f ? -a : a; }
                if (t2 < tExit) tExit = t2;
                if (t > tExit) return false;
            }
            return t >= 0f && t <= tExit;
        }

        /// <summary>Where a ray from outside enters a sphere.</summary>
        internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            Vector3 oc = o - c;
            float b = Dot(oc, d), h = b * b - (Dot(oc, oc) - r * r);
            t = h >= 0f ? -b - MathF.Sqrt(h) : -1f;
            return t >= 0f;
        }

        /// <summary>Where a ray from outside first enters a capsule (the side or either end sphere).</summary>
        internal static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float t)
        {
            t = float.PositiveInfinity;
            Vector3 ba = b - a, oa = o - a;
            float baba = Dot(ba, ba);
            if (baba > 1e-12f)
            {
                float bard = Dot(ba, d), baoa = Dot(ba, oa);
                float A = baba - bard * bard;
                if (A > 1e-9f * baba)
                {
                    float B = baba * Dot(d, oa) - baoa * bard;
                    float C = baba * Dot(oa, oa) - baoa * baoa - r * r * baba;
                    float h = B * B - A * C;
                    if (h >= 0f)
                    {
                        float tc = (-B - MathF.Sqrt(h)) / A, y = baoa + tc * bard;
                        if (tc >= 0f && y > 0f && y < baba) t = tc;
                    }
                }
            }
            if (RaySphere(o, d, a, r, out float ts) && ts < t) t = ts;
            if (RaySphere(o, d, b, r, out ts) && ts < t) t = ts;
            return t < float.PositiveInfinity;
        }

        /// <summary>Ray against the front face of a triangle (clockwise seen from the front, as Unity winds them).</summary>
        internal static bool RayTriangle(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c, out float t)
        {
            t = 0f;
            Vector3 e1 = b - a, e2 = c - a, p = Cross(d, e2);
            float det = Dot(e1, p);
            if (!(det > 0f)) return false;
            float inv = 1f / det;
            Vector3 s = o - a;
            float u = Dot(s, p) * inv;
            if (u < -1e-5f || u > 1f + 1e-5f) return false;   // a little slack: a ray through a shared edge or corner hits
            Vector3 q = Cross(s, e1);
            float v = Dot(d, q) * inv;
            if (v < -1e-5f || u + v > 1f + 1e-5f) return false;
            t = Dot(e2, q) * inv;
            return t >= 0f;
        }

        /// <summary>First touch of a sphere moving along the ray with a triangle's front face, edges or corners.</summary>
        internal static bool SweepTriangle(Vector3 o, Vector3 d, float r, Vector3 a, Vector3 b, Vector3 c, out float t)
        {
            t = float.PositiveInfinity;
            Vector3 n = Cross(b - a, c - a);
            float len = n.magnitude;
            if (len < 1e-20f) return false;
            n /= len;
            float denom = Dot(d, n), dist = Dot(o - a, n);
            if (denom >= 0f || dist < -r) return false;
            if (dist >= r)
            {
                float tf = (dist - r) / -denom;
                Vector3 p = o + d * tf - n * r;
                if (Dot(Cross(b - a, p - a), n) >= 0f && Dot(Cross(c - b, p - b), n) >= 0f && Dot(Cross(a - c, p - c), n) >= 0f)
                {
                    t = tf;
                    return true;
                }
            }
            if (RayCapsule(o, d, a, b, r, out float te) && te < t) t = te;
            if (RayCapsule(o, d, b, c, r, out te) && te < t) t = te;
            if (RayCapsule(o, d, c, a, r, out te) && te < t) t = te;
            return t < float.PositiveInfinity;
        }

        internal static Vector3 ClosestSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float l = Dot(ab, ab);
            if (l < 1e-20f) return a;
            float s = Math.Clamp(Dot(p - a, ab) / l, 0f, 1f);
            return a + ab * s;
        }

        internal static Vector3 ClosestTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Dot(ab, ap), d2 = Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            Vector3 bp = p - b;
            float d3 = Dot(ab, bp), d4 = Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c;
            float d5 = Dot(ab, cp), d6 = Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            float sum = va + vb + vc;
            if (!(MathF.Abs(sum) > 1e-30f)) return a;
            return a + ab * (vb / sum) + ac * (vc / sum);
        }

        internal static Vector3 ClosestObb(Vector3 p, Vector3 c, Vector3 a0, Vector3 a1, Vector3 a2, Vector3 h)
        {
            Vector3 rel = p - c;
            return c + a0 * Math.Clamp(Dot(rel, a0), -h.x, h.x) + a1 * Math.Clamp(Dot(rel, a1), -h.y, h.y)
                + a2 * Math.Clamp(Dot(rel, a2), -h.z, h.z);
        }

        /// <summary>Squared distance between a segment and an oriented box.</summary>
        internal static float SegmentObbDistSq(Vector3 p0, Vector3 p1, Vector3 c, Vector3 a0, Vector3 a1, Vector3 a2, Vector3 h)
        {
            Vector3 p = SegmentObbNearest(p0, p1, c, a0, a1, a2, h);
            return (ClosestObb(p, c, a0, a1, a2, h) - p).sqrMagnitude;
        }

        /// <summary>The point of a segment nearest an oriented box (the distance is convex along the segment).</summary>
        internal static Vector3 SegmentObbNearest(Vector3 p0, Vector3 p1, Vector3 c, Vector3 a0, Vector3 a1, Vector3 a2, Vector3 h)
        {
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 40; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (DistSq(p0 + (p1 - p0) * m1) <= DistSq(p0 + (p1 - p0) * m2)) hi = m2;
                else lo = m1;
            }
            return p0 + (p1 - p0) * ((lo + hi) * 0.5f);

            float DistSq(Vector3 p) => (ClosestObb(p, c, a0, a1, a2, h) - p).sqrMagnitude;
        }

        /// <summary>The closest points of two segments.</summary>
        internal static void ClosestSegments(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Dot(d1, d1), e = Dot(d2, d2), f = Dot(d2, r), s, t;
            if (a <= 1e-12f && e <= 1e-12f) { c1 = p1; c2 = p2; return; }
            if (a <= 1e-12f) { s = 0f; t = Math.Clamp(f / e, 0f, 1f); }
            else
            {
                float c = Dot(d1, r);
                if (e <= 1e-12f) { t = 0f; s = Math.Clamp(-c / a, 0f, 1f); }
                else
                {
                    float b = Dot(d1, d2), den = a * e - b * b;
                    s = den > 1e-12f ? Math.Clamp((b * f - c * e) / den, 0f, 1f) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f) { t = 0f; s = Math.Clamp(-c / a, 0f, 1f); }
                    else if (t > 1f) { t = 1f; s = Math.Clamp((b - c) / a, 0f, 1f); }
                }
            }
            c1 = p1 + d1 * s;
            c2 = p2 + d2 * t;
        }

        /// <summary>The distance between a segment and a triangle, and the closest points on each.</summary>
        internal static float SegmentTriangle(Vector3 p, Vector3 q, Vector3 a, Vector3 b, Vector3 c, out Vector3 onSegment, out Vector3 onTriangle)
        {
            Vector3 n = Cross(b - a, c - a);
            float dp = Dot(p - a, n), dq = Dot(q - a, n);
            if ((dp <= 0f) != (dq <= 0f))
            {
                Vector3 x = p + (q - p) * (dp / (dp - dq));
                if (Dot(Cross(b - a, x - a), n) >= 0f && Dot(Cross(c - b, x - b), n) >= 0f && Dot(Cross(a - c, x - c), n) >= 0f)
                {
                    onSegment = onTriangle = x;
                    return 0f;
                }
            }
            // Apart, the closest pair has an end of the segment or an edge of the triangle in it.
            float best = float.PositiveInfinity;
            onSegment = onTriangle = p;
            Keep(p, ClosestTriangle(p, a, b, c), ref best, ref onSegment, ref onTriangle);
            Keep(q, ClosestTriangle(q, a, b, c), ref best, ref onSegment, ref onTriangle);
            ClosestSegments(p, q, a, b, out var s, out var t);
            Keep(s, t, ref best, ref onSegment, ref onTriangle);
            ClosestSegments(p, q, b, c, out s, out t);
            Keep(s, t, ref best, ref onSegment, ref onTriangle);
            ClosestSegments(p, q, c, a, out s, out t);
            Keep(s, t, ref best, ref onSegment, ref onTriangle);
            return MathF.Sqrt(best);
        }

        static void Keep(Vector3 s, Vector3 t, ref float best, ref Vector3 onSegment, ref Vector3 onTriangle)
        {
            float d = (s - t).sqrMagnitude;
            if (d < best) { best = d; onSegment = s; onTriangle = t; }
        }

        static float Radius(Vector3 axis, Vector3 a0, Vector3 a1, Vector3 a2, Vector3 h)
            => h.x * MathF.Abs(Dot(a0, axis)) + h.y * MathF.Abs(Dot(a1, axis)) + h.z * MathF.Abs(Dot(a2, axis));

        /// <summary>Whether two oriented boxes overlap, by the fifteen separating axes.</summary>
        internal static bool ObbObb(Vector3 c, Vector3 a0, Vector3 a1, Vector3 a2, Vector3 h,
            Vector3 qc, Vector3 q0, Vector3 q1, Vector3 q2, Vector3 qh)
        {
            Vector3 t = qc - c;
            for (int i = 0; i < 15; i++)
            {
                Vector3 L;
                if (i < 3) L = i == 0 ? a0 : i == 1 ? a1 : a2;
                else if (i < 6) L = i == 3 ? q0 : i == 4 ? q1 : q2;
                else
                {
                    int j = i - 6;
                    L = Cross(j / 3 == 0 ? a0 : j / 3 == 1 ? a1 : a2, j % 3 == 0 ? q0 : j % 3 == 1 ? q1 : q2);
                    if (L.sqrMagnitude < 1e-10f) continue;
                }
                if (MathF.Abs(Dot(t, L)) > Radius(L, a0, a1, a2, h) + Radius(L, q0, q1, q2, qh)) return false;
            }
            return true;
        }

        /// <summary>Whether a triangle overlaps an oriented box, by the thirteen separating axes.</summary>
        internal static bool TriangleObb(Vector3 a, Vector3 b, Vector3 c, Vector3 qc, Vector3 q0, Vector3 q1, Vector3 q2, Vector3 qh)
        {
            a -= qc; b -= qc; c -= qc;
            Vector3 e0 = b - a, e1 = c - b, e2 = a - c;
            for (int i = 0; i < 13; i++)
            {
                Vector3 L;
                if (i < 3) L = i == 0 ? q0 : i == 1 ? q1 : q2;
                else if (i == 3) L = Cross(e0, e1);
                else
                {
                    int j = i - 4;
                    L = Cross(j / 3 == 0 ? q0 : j / 3 == 1 ? q1 : q2, j % 3 == 0 ? e0 : j % 3 == 1 ? e1 : e2);
                }
                if (L.sqrMagnitude < 1e-12f) continue;
                float pa = Dot(a, L), pb = Dot(b, L), pc = Dot(c, L), r = Radius(L, q0, q1, q2, qh);
                if (MathF.Min(pa, MathF.Min(pb, pc)) > r || MathF.Max(pa, MathF.Max(pb, pc)) < -r) return false;
            }
            return true;
        }
    }
}
