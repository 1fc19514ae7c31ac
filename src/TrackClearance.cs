using System.Collections.Generic;
using UnityEngine;

namespace ZalveZo
{
    /// <summary>
    /// Ground-plan clearance for scenery: whether a footprint keeps clear of the road (every
    /// frame's drivable width) and of the buildings placed so far. Works on the ground plane.
    /// </summary>
    public class TrackClearance
    {
        struct Footprint
        {
            public Vector2 Center, Along;
            public float Radius, HalfAlong, HalfAcross;
            public bool Box;
        }

        readonly Vector2[] road;
        readonly float[] halfWidth;
        readonly List<Footprint> placed = new List<Footprint>();
        // The last box found clear: a building added at its centre takes its exact footprint.
        Footprint lastBox;
        bool haveLastBox;

        public TrackClearance(TrackSpline track)
        {
            road = new Vector2[track.Count];
            halfWidth = new float[track.Count];
            for (int i = 0; i < track.Count; i++)
            {
                TrackFrame f = track[i];
                road[i] = new Vector2(f.Position.x, f.Position.z);
                halfWidth[i] = f.HalfWidth;
            }
        }

        /// <summary>
        /// Whether a circle keeps at least margin off the road and, when buildings is set,
        /// doesn't overlap a building placed so far.
        /// </summary>
        public bool IsClear(Vector3 pos, float radius, float margin, bool buildings)
        {
            var p = new Vector2(pos.x, pos.z);
            for (int i = 0; i < road.Length; i++)
            {
                float min = radius + margin + halfWidth[i];
                if ((road[i] - p).sqrMagnitude < min * min) return false;
            }
            if (!buildings) return true;
            foreach (var b in placed)
                if (Distance(b, p) < radius) return false;
            return true;
        }

        /// <summary>
        /// Whether a ground box, halfAlong either way along forward and halfAcross either way
        /// across it, keeps at least margin off the road and overlaps no building placed so far.
        /// </summary>
        public bool IsBoxClear(Vector3 center, Vector3 forward, float halfAlong, float halfAcross, float margin)
        {
            var box = new Footprint
            {
                Center = new Vector2(center.x, center.z),
                Along = new Vector2(forward.x, forward.z).normalized,
                HalfAlong = halfAlong, HalfAcross = halfAcross, Box = true,
            };
            box.Radius = Mathf.Sqrt(halfAlong * halfAlong + halfAcross * halfAcross);
            for (int i = 0; i < road.Length; i++)
            {
                // cheap reject first: the frame is out of reach of the box's circle
                float reach = box.Radius + margin + halfWidth[i];
                if ((road[i] - box.Center).sqrMagnitude >= reach * reach) continue;
                if (Distance(box, road[i]) < halfWidth[i] + margin) return false;
            }
            foreach (var b in placed)
                if (Overlap(b, box)) return false;
            lastBox = box;
            haveLastBox = true;
            return true;
        }

        /// <summary>Records a building standing at pos within radius of it.</summary>
        public void AddBuilding(Vector3 pos, float radius)
        {
            var p = new Vector2(pos.x, pos.z);
            if (haveLastBox && (lastBox.Center - p).sqrMagnitude < 1e-4f)
                placed.Add(lastBox);
            else
                placed.Add(new Footprint { Center = p, Radius = radius });
            haveLastBox = false;
        }

        // Distance from a point to a footprint's edge, zero inside it.
        static float Distance(Footprint f, Vector2 p)
        {
            Vector2 d = p - f.Center;
            if (!f.Box) return Mathf.Max(0f, d.magnitude - f.Radius);
            Vector2 across = new Vector2(-f.Along.y, f.Along.x);
            float a = Mathf.Max(0f, Mathf.Abs(Vector2.Dot(d, f.Along)) - f.HalfAlong);
            float c = Mathf.Max(0f, Mathf.Abs(Vector2.Dot(d, across)) - f.HalfAcross);
            return Mathf.Sqrt(a * a + c * c);
        }

        // Whether a footprint overlaps a box: circles by their distance, boxes by separating axes.
        static bool Overlap(Footprint f, Footprint box)
        {
            if (!f.Box) return Distance(box, f.Center) < f.Radius;
            Vector2 d = box.Center - f.Center;
            foreach (var axis in new[] { f.Along, new Vector2(-f.Along.y, f.Along.x), box.Along, new Vector2(-box.Along.y, box.Along.x) })
            {
                float gap = Mathf.Abs(Vector2.Dot(d, axis));
                if (gap >= Extent(f, axis) + Extent(box, axis)) return false;
            }
            return true;
        }

        // Half the box's width measured along an axis.
        static float Extent(Footprint b, Vector2 axis)
        {
            Vector2 across = new Vector2(-b.Along.y, b.Along.x);
            return Mathf.Abs(Vector2.Dot(b.Along, axis)) * b.HalfAlong + Mathf.Abs(Vector2.Dot(across, axis)) * b.HalfAcross;
        }
    }
}
