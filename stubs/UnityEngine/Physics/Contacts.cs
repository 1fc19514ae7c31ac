// Stand-in for Unity's contacts: a moving body's capsules meet the other enabled, solid colliders. The step's move
// is made in substeps no longer than half the thinnest capsule's radius; a capsule that ends one inside something is
// pushed out, and the velocity into the contact at the contact point is removed (no bounce, shared by mass with another
// body), which turns the body too, by the inertia of the box around its capsules.
// OnCollisionEnter/Stay/Exit then reach the scripts on both objects, as Unity sends them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Physics
    {
        /// <summary>Shapes this close count as touching, Unity's default contact offset.</summary>
        const float ContactOffset = 0.01f;

        static Dictionary<(GameObject, Collider), Collision> touching = new Dictionary<(GameObject, Collider), Collision>();
        static Dictionary<(GameObject, Collider), Collision> touched = new Dictionary<(GameObject, Collider), Collision>();
        static readonly List<CapsuleCollider> shapes = new List<CapsuleCollider>();
        static readonly List<Collider> others = new List<Collider>();
        static Vector3[] ends = new Vector3[0];
        static int substep;

        /// <summary>Moves a body from where it began the step to where the step took it, meeting what is in the way.</summary>
        internal static void Collide(Rigidbody body, Vector3 from, ref Vector3 pos, ref Quaternion rot, ref Vector3 vel, ref Vector3 spin, float dt)
        {
            shapes.Clear();
            foreach (var c in body.GetComponentsInChildren<CapsuleCollider>())
                if (c.enabled && !c.isTrigger && c.attachedRigidbody == body) { c.Sync(); shapes.Add(c); }
            if (shapes.Count == 0) return;

            // Each capsule's ends relative to the body, and the box the whole move sweeps.
            var t = body.transform;
            Quaternion inv = Quaternion.Inverse(t.rotation);
            if (ends.Length < shapes.Count * 2) ends = new Vector3[shapes.Count * 2];
            float thinnest = float.PositiveInfinity, reach = 0f;
            Vector3 lo = pos, hi = pos, llo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), lhi = -llo;
            for (int i = 0; i < shapes.Count; i++)
            {
                var c = shapes[i];
                ends[i * 2] = inv * (c.p0 - t.position);
                ends[i * 2 + 1] = inv * (c.p1 - t.position);
                llo = Vector3.Min(llo, Vector3.Min(ends[i * 2], ends[i * 2 + 1]) - new Vector3(c.R, c.R, c.R));
                lhi = Vector3.Max(lhi, Vector3.Max(ends[i * 2], ends[i * 2 + 1]) + new Vector3(c.R, c.R, c.R));
                thinnest = MathF.Min(thinnest, c.R);
                reach = MathF.Max(reach, c.R + ContactOffset);
                Vector3 e0 = rot * ends[i * 2], e1 = rot * ends[i * 2 + 1], near = Vector3.Min(e0, e1), far = Vector3.Max(e0, e1);
                lo = Vector3.Min(lo, Vector3.Min(from, pos) + near);
                hi = Vector3.Max(hi, Vector3.Max(from, pos) + far);
            }
            Vector3 g = new Vector3(reach, reach, reach);
            GatherBox(lo - g, hi + g);
            others.Clear();
            foreach (var c in cand)
                if (c.enabled && !c.isTrigger && c.attachedRigidbody != body && c.gameObject.activeInHierarchy) others.Add(c);
            if (others.Count == 0) return;

            // The centre of mass and the inertia of the box around the capsules, in the body's axes.
            Vector3 centre = (llo + lhi) * 0.5f, size = lhi - llo, sq = Vector3.Scale(size, size);
            Vector3 inertia = new Vector3(sq.y + sq.z, sq.x + sq.z, sq.x + sq.y) * (body.mass / 12f);
            Vector3 rest = pos - from, at = from, spun = spin;
            int steps = Math.Clamp((int)MathF.Ceiling(rest.magnitude / (0.5f * MathF.Max(thinnest, 0.01f))), 1, 512);
            for (int k = steps; k > 0; k--)
            {
                Vector3 move = rest / k;
                at += move;
                rest -= move;
                // The step has already turned the body by its own spin; what the contacts add turns it from here.
                Vector3 added = spin - spun;
                float w = added.magnitude;
                if (w > 1e-6f) rot = Quaternion.AngleAxis(w * (dt / steps) * Mathf.Rad2Deg, added / w) * rot;
                substep++;
                // Out of the deepest contact first, a few times over for corners.
                for (int pass = 0; pass < 4; pass++)
                {
                    float deepest = 0f;
                    Vector3 outward = Vector3.zero, contact = Vector3.zero;
                    Collider against = null;
                    for (int i = 0; i < shapes.Count; i++)
                    {
                        var shape = shapes[i];
                        Vector3 s0 = at + rot * ends[i * 2], s1 = at + rot * ends[i * 2 + 1];
                        foreach (var o in others)
                        {
                            if (ignored.Contains((shape, o))) continue;
                            float sep = o.Nearest(s0, s1, shape.R + ContactOffset, move, out Vector3 point, out Vector3 normal);
                            if (sep >= shape.R + ContactOffset) continue;
                            Touch(body, shape, o, point, normal, sep - shape.R, vel);
                            if (shape.R - sep > deepest) { deepest = shape.R - sep; outward = normal; against = o; contact = point; }
                        }
                    }
                    if (against == null) break;
                    at += outward * deepest;
                    float into = Geo.Dot(rest, outward);
                    if (into < 0f) rest -= outward * into;
                    Stop(body, ref vel, ref spin, contact - (at + rot * centre), rot, inertia, outward, against.attachedRigidbody);
                }
            }
            pos = at;
        }

        /// <summary>The impulse that stops the contact point (arm from the centre of mass) closing along the normal;
        /// another moving body takes its share as a point mass.</summary>
        static void Stop(Rigidbody body, ref Vector3 vel, ref Vector3 spin, Vector3 arm, Quaternion rot, Vector3 inertia, Vector3 normal, Rigidbody other)
        {
            bool moving = other != null && !other.isKinematic;
            Vector3 ov = other != null ? other.linearVelocity : Vector3.zero;
            float closing = Geo.Dot(vel + Geo.Cross(spin, arm) - ov, normal);
            if (closing >= 0f) return;
            Vector3 turn = Turn(Geo.Cross(arm, normal), rot, inertia);
            float j = -closing / (1f / body.mass + (moving ? 1f / other.mass : 0f) + Geo.Dot(Geo.Cross(turn, arm), normal));
            vel += normal * (j / body.mass);
            spin += turn * j;
            if (moving) other.linearVelocity = ov - normal * (j / other.mass);
        }

        /// <summary>The spin a unit angular impulse gives, through the inverse of the inertia in the body's axes.</summary>
        static Vector3 Turn(Vector3 impulse, Quaternion rot, Vector3 inertia)
        {
            Vector3 l = Quaternion.Inverse(rot) * impulse;
            return rot * new Vector3(l.x / MathF.Max(inertia.x, 1e-4f), l.y / MathF.Max(inertia.y, 1e-4f), l.z / MathF.Max(inertia.z, 1e-4f));
        }

        /// <summary>Notes a contact for both objects: the body's against the other collider and the other's against the capsule.</summary>
        static void Touch(Rigidbody body, CapsuleCollider shape, Collider other, Vector3 point, Vector3 normal, float separation, Vector3 vel)
        {
            var ob = other.attachedRigidbody;
            Vector3 ov = ob != null ? ob.linearVelocity : Vector3.zero;
            Note(body.gameObject, other, vel - ov, new ContactPoint { m_Point = point, m_Normal = normal, m_Separation = separation });
            Note(ob != null ? ob.gameObject : other.gameObject, shape, ov - vel,
                new ContactPoint { m_Point = point, m_Normal = -normal, m_Separation = separation });
        }

        /// <summary>The relative velocity is kept from the first touch in the step; the contacts from the latest substep.</summary>
        static void Note(GameObject self, Collider other, Vector3 relative, ContactPoint contact)
        {
            if (!touched.TryGetValue((self, other), out var c))
                touched[(self, other)] = c = new Collision { m_Collider = other, m_RelativeVelocity = relative };
            if (c.m_Substep != substep) { c.m_Contacts.Clear(); c.m_Substep = substep; }
            c.m_Contacts.Add(contact);
        }

        /// <summary>Brings the colliders of the body just stepped up to its new pose.</summary>
        internal static void SyncShapes()
        {
            foreach (var c in shapes) c.Sync();
        }

        /// <summary>After the step: Enter for the pairs that began touching, Stay for those still touching, Exit for those that stopped.</summary>
        static void DeliverContacts()
        {
            foreach (var kv in touched)
                Send(kv.Key.Item1, kv.Value, touching.ContainsKey(kv.Key) ? 1 : 0);
            foreach (var kv in touching)
                if (!touched.ContainsKey(kv.Key)) Send(kv.Key.Item1, new Collision { m_Collider = kv.Key.Item2 }, 2);
            (touching, touched) = (touched, touching);
            touched.Clear();
        }

        /// <summary>The message to every script on the object, enabled or not, as Unity sends collision messages.</summary>
        static void Send(GameObject go, Collision collision, int kind)
        {
            if (go == null || !go.activeInHierarchy || collision.m_Collider == null) return;
            for (int i = 0; i < go.m_Components.Count; i++)
            {
                if (go.m_Components[i] is not MonoBehaviour mb || !mb.m_Awoken || mb.m_Destroyed) continue;
                var call = kind == 0 ? mb.m_Info.onCollisionEnter : kind == 1 ? mb.m_Info.onCollisionStay : mb.m_Info.onCollisionExit;
                if (call == null) continue;
                try { call(mb, collision); }
                catch (Exception e) { Debug.LogException(e, mb); }
            }
        }
    }
}
