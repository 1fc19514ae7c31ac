using System.Collections.Generic;
using UnityEngine;

namespace ZalveZo
{
    // One authored point along the centerline. Position only; the spline computes distance,
    // tangent, roll, and width itself.
    public struct TrackNode
    {
        public Vector3 Position;
        public float Width;        // drivable surface width
        public TrackZone Zone;
        public float Roll;         // extra roll in degrees, added on top of the automatic bank
                                   // in freeform mode (loops, corkscrews, rolled-over sections)

        public TrackNode(float x, float y, float z, float width, TrackZone zone, float roll = 0)
        {
            Position = new Vector3(x, y, z);
            Width = width; Zone = zone; Roll = roll;
        }
    }

    // A sample along the centerline in world space.
    public struct TrackFrame
    {
        public Vector3 Position;
        public Vector3 Forward;     // tangent, unit length
        public Vector3 Right;       // lateral, rolled banking included
        public Vector3 Up;          // banked surface normal
        public float Width;         // full drivable width
        public float Distance;      // arc length from start line
        public float Bank;          // roll in degrees
        public float Curvature;     // signed yaw rate, 1/m
        public TrackZone Zone;
        public bool Loose;          // gravel/sand: tires contribute no traction
        public bool Gap;            // broken edge: no surface (tarmac runoff, broken bridge)

        public float HalfWidth => Width * 0.5f;
        public Vector3 Lateral(float meters, float height = 0) => Position + Right * meters + Up * height;
    }

    // Optional per-distance shaping of which points become air. For authored circuits the callbacks
    // can stay null: the track is loaded as-is and every sample is solid.
    public class AirShape
    {
        // Height above the raw centreline, as a function of distance from the start line.
        public System.Func<float, float> Lift;
        // Spans of `distance` where the surface is loose (gravel, sand).
        public (float from, float to)[] Loose;
        // Spans of `distance` where the surface is gone entirely: tarmac runoff, cut chicane
        // corners, a broken bridge.
        public (float from, float to)[] Gaps;

        public static bool In((float from, float to)[] spans, float distance)
        {
            if (spans != null)
                foreach (var (from, to) in spans)
                    if (distance >= from && distance <= to) return true;
            return false;
        }
    }

    // Closed or open 3D spline through authored nodes. Catmull-Rom interpolation, arc-length
    // resampled at a fixed spacing, with banking derived from the turn rate: position, frame,
    // width and curvature all fall out of it.
    public class TrackSpline
    {
        // If true, frames follow a rotation-minimising frame instead of staying upright against
        // world up, so the track may pitch and roll over (loops, corkscrews).
        public bool Freeform { get; }

        // Angle in degrees by which the rotation-minimising frame fails to close at the seam of a
        // looped freeform track; it is spread evenly along the track.
        public float Twist { get; private set; }

        public readonly List<TrackFrame> Frames = new List<TrackFrame>();
        public bool Loop { get; }
        public float Length { get; private set; }
        public float Spacing { get; private set; }
        public int Count => Frames.Count;
        public int SegmentCount => Loop ? Count : Count - 1;

        readonly List<float> rolls = new List<float>();

        // origin: distance of the start line from the first sample; rawLength: full sampled length
        float origin, rawLength;
        bool sideOn;

        public float FirstDistance => -origin;
        public float LastDistance => rawLength - origin;

        public TrackSpline(IReadOnlyList<TrackNode> nodes, float spacing = 2f,
            float bankPerCurvature = 700f, float maxBank = 16)
            : this(nodes, true, 0, 0, spacing, bankPerCurvature, maxBank) { }

        /// loop=false for point-to-point stages: [runUp] before the start line, [runOut] after the
        /// finish, and distances run from the stage start. freeform builds a rotation-minimising
        /// frame so the track can pitch and roll over; air adds a lift profile, loose stretches
        /// and gaps.
        public TrackSpline(IReadOnlyList<TrackNode> nodes, bool loop, float runUp, float runOut,
            float spacing = 2f, float bankPerCurvature = 700f, float maxBank = 16,
            bool freeform = false, AirShape air = null, float lampEnds = 0f)
        {
            Loop = loop;
            Freeform = freeform;
            var dense = Densify(nodes, loop);
            Resample(dense, spacing);
            origin = loop ? 0 : runUp;
            Length = loop ? rawLength : rawLength - runUp - runOut;
            for (int i = 0; i < Count; i++)
            {
                var f = Frames[i];
                f.Distance -= origin;
                if (air != null)
                {
                    if (air.Lift != null) f.Position.y += air.Lift(f.Distance);
                    f.Loose = AirShape.In(air.Loose, f.Distance);
                    f.Gap = AirShape.In(air.Gaps, f.Distance);
                }
                Frames[i] = f;
            }
            BuildFrames(bankPerCurvature, maxBank);

            // overall footprint decides the mini-map's projection plane; measured after
            // shaping so fly-through loops count
            float minX = float.MaxValue, maxX = float.MinValue;
            float minY = float.MaxValue, maxY = float.MinValue;
            float minZ = float.MaxValue, maxZ = float.MinValue;
            foreach (var f in Frames)
            {
                var p = f.Position;
                minX = Mathf.Min(minX, p.x); maxX = Mathf.Max(maxX, p.x);
                minY = Mathf.Min(minY, p.y); maxY = Mathf.Max(maxY, p.y);
                minZ = Mathf.Min(minZ, p.z); maxZ = Mathf.Max(maxZ, p.z);
            }
            sideOn = (maxY - minY) > 0.6f * Mathf.Max(maxX - minX, maxZ - minZ);
        }

        /// Overview-map plane: side-on courses project onto the ZY plane like a side view,
        /// everything else projects top-down.
        public Vector2 MapPoint(Vector3 p) => sideOn ? new Vector2(p.z, p.y) : new Vector2(p.x, p.z);

        public int Wrap(int i) => Loop ? ((i % Count) + Count) % Count : Mathf.Clamp(i, 0, Count - 1);
        public float WrapDistance(float d) => Loop ? ((d % Length) + Length) % Length : d;

        public TrackFrame this[int i] => Frames[Wrap(i)];

        /// Continuous sample at arc-length distance, interpolated between frames.
        public TrackFrame FrameAt(float distance)
        {
            distance = Loop ? WrapDistance(distance) : Mathf.Clamp(distance + origin, 0f, rawLength);
            float scaled = distance / Spacing;
            int i = Mathf.FloorToInt(scaled);
            float t = scaled - i;
            var a = this[i]; var b = this[i + 1];
            var r = a;
            r.Position = Vector3.Lerp(a.Position, b.Position, t);
            r.Forward = Vector3.Slerp(a.Forward, b.Forward, t).normalized;
            r.Right = Vector3.Slerp(a.Right, b.Right, t).normalized;
            r.Up = Vector3.Slerp(a.Up, b.Up, t).normalized;
            r.Width = Mathf.Lerp(a.Width, b.Width, t);
            // distance measured from the start line
            r.Distance = Loop ? distance : distance - origin;
            return r;
        }

        /// Nearest frame index to a world position, searched near a previous hint when given.
        public int ClosestIndex(Vector3 pos, int hint = -1, int window = 50)
        {
            int best = 0;
            float bestSqr = float.MaxValue;
            if (hint >= 0)
            {
                for (int i = -window; i <= window; i++)
                {
                    int idx = Wrap(hint + i);
                    float d = (Frames[idx].Position - pos).sqrMagnitude;
                    if (d < bestSqr) { bestSqr = d; best = idx; }
                }
                if (bestSqr < 40f * 40f) return best;
            }
            for (int i = 0; i < Count; i++)
            {
                float d = (Frames[i].Position - pos).sqrMagnitude;
                if (d < bestSqr) { bestSqr = d; best = i; }
            }
            return best;
        }

        /// Signed shortest index delta b - a, respecting seam wrap for looped tracks.
        public int IndexDelta(int a, int b)
        {
            int d = b - a;
            if (!Loop) return d;
            if (d > Count / 2) d -= Count;
            if (d < -Count / 2) d += Count;
            return d;
        }

        // Dense evaluation followed by uniform arc-length resampling keeps spacing even
        // regardless of node placement, which matters for banking smoothness and the map.
        struct DensePoint { public Vector3 P; public float W; public TrackZone Z; public float D; public float R; }

        static List<DensePoint> Densify(IReadOnlyList<TrackNode> nodes, bool loop)
        {
            int n = nodes.Count;
            const int sub = 96; // samples per segment; track spacing is ~2m so this is ample
            var dense = new List<DensePoint>(n * sub + 1);
            float length = 0;
            var prev = nodes[0].Position;
            int segs = loop ? n : n - 1;
            for (int s = 0; s < segs; s++)
            {
                var p1 = nodes[s];
                var p2 = nodes[(s + 1) % n];
                var p0 = (loop || s > 0) ? nodes[(s - 1 + n) % n].Position : 2 * p1.Position - p2.Position;
                var p3 = (loop || s + 2 < n) ? nodes[(s + 2) % n].Position : 2 * p2.Position - p1.Position;
                for (int j = 0; j < sub; j++)
                {
                    float t = j / (float)sub;
                    var pos = CatmullRom(p0, p1.Position, p2.Position, p3, t);
                    length += Vector3.Distance(prev, pos);
                    prev = pos;
                    dense.Add(new DensePoint
                    {
                        P = pos,
                        W = Mathf.Lerp(p1.Width, p2.Width, Mathf.SmoothStep(0f, 1f, t)),
                        Z = t < 0.5f ? p1.Zone : p2.Zone,
                        D = length,
                        R = Mathf.LerpAngle(p1.Roll, p2.Roll, t)
                    });
                }
            }
            // close or terminate the chain at the final node
            var last = nodes[loop ? 0 : n - 1];
            length += Vector3.Distance(prev, last.Position);
            dense.Add(new DensePoint { P = last.Position, W = last.Width, Z = last.Zone, D = length, R = last.Roll });
            return dense;
        }

        void Resample(List<DensePoint> dense, float spacing)
        {
            rawLength = dense[dense.Count - 1].D;
            int cells = Mathf.Max(8, Mathf.RoundToInt(rawLength / spacing));
            Spacing = rawLength / cells;
            int c = 0;
            int count = Loop ? cells : cells + 1;
            for (int i = 0; i < count; i++)
            {
                float d = i * Spacing;
                while (c < dense.Count - 2 && dense[c + 1].D < d) c++;
                var a = dense[c]; var b = dense[c + 1];
                float t = Mathf.InverseLerp(a.D, b.D, d);
                Frames.Add(new TrackFrame
                {
                    Position = Vector3.Lerp(a.P, b.P, t),
                    Width = Mathf.Lerp(a.W, b.W, t),
                    Zone = t < 0.5f ? a.Z : b.Z,
                    Distance = d
                });
                rolls.Add(Mathf.LerpAngle(a.R, b.R, t));
            }
        }

        /// Forward/up/right/bank/curvature from the resampled spline. Curvature is the yaw rate
        /// around world up, taken across six samples for noise resistance; the bank follows it,
        /// clamped to maxBank and smoothed. Freeform tracks use BuildFreeformFrames instead.
        void BuildFrames(float bankPerCurvature, float maxBank)
        {
            int n = Count;
            var fwd = new Vector3[n];
            for (int i = 0; i < n; i++)
                fwd[i] = (Frames[Wrap(i + 1)].Position - Frames[Wrap(i - 1)].Position).normalized;

            if (Freeform) { BuildFreeformFrames(fwd, bankPerCurvature, maxBank); return; }

            var bank = new float[n];
            var curv = new float[n];
            var up = Vector3.up;
            for (int i = 0; i < n; i++)
            {
                // yaw rate across six samples: a gentle corner is almost invisible to its
                // immediate neighbours
                var a = fwd[Wrap(i - 3)];
                var b = fwd[Wrap(i + 3)];
                float yawRate = Vector3.Cross(a, b).y / (6f * Spacing);
                curv[i] = yawRate;
                bank[i] = Mathf.Clamp(-yawRate * bankPerCurvature, -maxBank, maxBank);
            }

            // two smoothing passes turn bank changes into gentle ramps; curvature is smoothed lightly
            bank = Smooth(Smooth(bank, 12), 12);
            curv = Smooth(curv, 6);

            for (int i = 0; i < n; i++)
            {
                var f = Frames[i];
                f.Forward = fwd[i];
                var right0 = Vector3.Cross(up, f.Forward).normalized;
                var up0 = Vector3.Cross(f.Forward, right0);
                var q = Quaternion.AngleAxis(bank[i], f.Forward);
                f.Right = q * right0;
                f.Up = q * up0;
                f.Bank = bank[i];
                f.Curvature = curv[i];
                Frames[i] = f;
            }
        }

        /// Rotation-minimising frame: the normal is carried from sample to sample along the
        /// tangent, and on looped tracks the mismatch at the seam (Twist) is spread evenly.
        /// Curvature is measured around that normal; the resulting bank plus the authored node
        /// roll rotates the normal about the tangent.
        void BuildFreeformFrames(Vector3[] fwd, float bankPerCurvature, float maxBank)
        {
            int n = Count;
            var nrm = new Vector3[n];
            {
                var proj = Vector3.ProjectOnPlane(Vector3.up, fwd[0]);
                nrm[0] = proj.sqrMagnitude > 1e-4f
                    ? proj.normalized
                    : Vector3.ProjectOnPlane(Vector3.forward, fwd[0]).normalized;
            }
            for (int i = 1; i < n; i++)
            {
                var carried = Quaternion.FromToRotation(fwd[i - 1], fwd[i]) * nrm[i - 1];
                nrm[i] = Vector3.ProjectOnPlane(carried, fwd[i]).normalized;
            }
            if (Loop)
            {
                float twist = Vector3.SignedAngle(
                    Vector3.ProjectOnPlane(Quaternion.FromToRotation(fwd[n - 1], fwd[0]) * nrm[n - 1], fwd[0]).normalized,
                    nrm[0], fwd[0]);
                Twist = twist;
                for (int i = 0; i < n; i++)
                    nrm[i] = Quaternion.AngleAxis(twist * i / n, fwd[i]) * nrm[i];
            }
            var bank = new float[n];
            var curv = new float[n];
            for (int i = 0; i < n; i++)
            {
                var a = fwd[Wrap(i - 3)];
                var b = fwd[Wrap(i + 3)];
                float yawRate = Vector3.Dot(Vector3.Cross(a, b), nrm[i]) / (6f * Spacing);
                curv[i] = yawRate;
                bank[i] = Mathf.Clamp(-yawRate * bankPerCurvature, -maxBank, maxBank);
            }
            bank = Smooth(Smooth(bank, 12), 12);
            curv = Smooth(curv, 6);
            for (int i = 0; i < n; i++)
            {
                var f = Frames[i];
                f.Forward = fwd[i];
                float b = bank[i] + rolls[i];
                f.Up = Quaternion.AngleAxis(b, fwd[i]) * nrm[i];
                f.Right = Vector3.Cross(f.Up, fwd[i]).normalized;
                f.Bank = b;
                f.Curvature = curv[i];
                Frames[i] = f;
            }
        }

        float[] Smooth(float[] src, int radius)
        {
            int n = src.Length;
            var dst = new float[n];
            for (int i = 0; i < n; i++)
            {
                float sum = 0;
                for (int k = -radius; k <= radius; k++) sum += src[Wrap(i + k)];
                dst[i] = sum / (radius * 2 + 1);
            }
            return dst;
        }

        static Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
        {
            // centripetal Catmull-Rom, avoids overshoot on unevenly placed nodes
            float t0 = 0f;
            float t1 = t0 + Mathf.Sqrt(Mathf.Max(Vector3.Distance(p0, p1), 0.01f));
            float t2 = t1 + Mathf.Sqrt(Mathf.Max(Vector3.Distance(p1, p2), 0.01f));
            float t3 = t2 + Mathf.Sqrt(Mathf.Max(Vector3.Distance(p2, p3), 0.01f));
            float tt = Mathf.Lerp(t1, t2, t);
            var a1 = (t1 - tt) / (t1 - t0) * p0 + (tt - t0) / (t1 - t0) * p1;
            var a2 = (t2 - tt) / (t2 - t1) * p1 + (tt - t1) / (t2 - t1) * p2;
            var a3 = (t3 - tt) / (t3 - t2) * p2 + (tt - t2) / (t3 - t2) * p3;
            var b1 = (t2 - tt) / (t2 - t0) * a1 + (tt - t0) / (t2 - t0) * a2;
            var b2 = (t3 - tt) / (t3 - t1) * a2 + (tt - t1) / (t3 - t1) * a3;
            return (t2 - tt) / (t2 - t1) * b1 + (tt - t1) / (t2 - t1) * b2;
        }
    }
}
