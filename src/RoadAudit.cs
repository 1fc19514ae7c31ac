using System.Collections.Generic;

using UnityEngine;

namespace ZalveZo
{
    /// <summary>
    /// Boot-time survey of the road.  Every 4 m all the way round, at five
    /// points across the track, cast a ray up and a ray down and log every
    /// collider that is not on a rigidbody.  Whatever it lists that nothing
    /// in the code knows about is something hanging over the road.
    /// </summary>
    public static class RoadAudit
    {
        public static void Run(Transform world, TrackSpline track)
        {
            // raycasts skip renderers, so give every world mesh a collider for the survey
            var added = new List<MeshCollider>();
            // Meshes that have no mesh or already have a collider are skipped, so the survey only
            // ever adds colliders it can remove again.
            foreach (var mf in world.GetComponentsInChildren<MeshFilter>())
            {
                if (mf.sharedMesh == null || mf.GetComponent<Collider>() != null) continue;
                var mc = mf.gameObject.AddComponent<MeshCollider>();
                mc.sharedMesh = mf.sharedMesh;
                added.Add(mc);
            }
            // Without this sync, raycasts in this same frame would not see the newly added
            // colliders.
            Physics.SyncTransforms();

            var found = new Dictionary<string, List<(Vector3 point, float lateral, float along)>>();
            for (float z = track.FirstDistance; z < track.LastDistance; z += 4f)
            {
                var frame = track.FrameAt(z);
                // This gives five samples at t = −0.85, −0.425, 0, 0.425 and 0.85. The 0.86 bound
                // keeps the last one even after float drift in the repeated adds.
                for (float t = -0.85f; t <= 0.86f; t += 0.425f)
                {
                    Vector3 start = frame.Lateral(t * frame.HalfWidth) + frame.Up * 0.6f;
                    // The up ray catches undersides. The down ray starts 30 m up and stops back at
                    // the start point, 0.6 m above the road, so the road surface itself is never
                    // listed.
                    var hits = new List<RaycastHit>(Physics.RaycastAll(
                        start, frame.Up, 30f, Physics.AllLayers, QueryTriggerInteraction.Collide));
                    hits.AddRange(Physics.RaycastAll(
                        start + frame.Up * 30f, -frame.Up, 30f, Physics.AllLayers, QueryTriggerInteraction.Collide));
                    foreach (var hit in hits)
                    {
                        if (hit.collider.attachedRigidbody != null) continue;   // a craft or a pickup
                        string key = hit.collider.name;
                        if (!found.TryGetValue(key, out var list)) found[key] = list = new List<(Vector3, float, float)>();
                        // This is the distance in from the nearer edge, e.g. HalfWidth 10 at t =
                        // 0.425 → 10 − 4.25 = 5.75 m in; the centre gives the full 10 m.
                        float ours = frame.HalfWidth - Mathf.Abs(t * frame.HalfWidth);
                        // Hits on the same collider name within 15 m of a recorded spot count as
                        // one spot.
                        int near = list.FindIndex(e => (e.point - hit.point).sqrMagnitude < 15f * 15f);
                        // Each spot keeps its first point and distance along, but the deepest
                        // lateral reach seen; the sign records the side (t = 0 counts as R).
                        if (near < 0) list.Add((hit.point, t < 0 ? -ours : ours, z));
                        else if (ours > Mathf.Abs(list[near].lateral))
                            list[near] = (list[near].point, t < 0 ? -ours : ours, list[near].along);
                    }
                }
            }

            // The survey's colliders are removed and physics synced again, so play sees the world
            // exactly as it was.
            foreach (var mc in added) Object.DestroyImmediate(mc);
            Physics.SyncTransforms();

            int total = 0;
            foreach (var kv in found) total += kv.Value.Count;
            Debug.Log($"[ZalveZo] Road audit: {total} spots over the road, {found.Count} kinds of thing");
            foreach (var kv in found)
            {
                var parts = new List<string>();
                foreach (var e in kv.Value)
                    parts.Add($"{e.along:F0} m {(e.lateral < 0 ? "L" : "R")} " +
                              $"({e.point.x:F0},{e.point.y:F0},{e.point.z:F0}) {(Mathf.Abs(e.lateral)):F1} m in");
                // At most 12 spots per kind are printed, while the count gives the full total.
                Debug.Log($"[ZalveZo] Road audit: {kv.Key} x{kv.Value.Count}: " +
                          string.Join("; ", parts.GetRange(0, Mathf.Min(parts.Count, 12))));
            }
        }
    }
}
