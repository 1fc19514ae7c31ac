// Stand-in for Unity's Rigidbody: integrates velocity and pose in fixed steps; its capsules meet the other colliders (Contacts.cs).
namespace UnityEngine
{
    public partial class Rigidbody : Component
    {
        Vector3 pos, tPos, vel, angVel, accel, deltaV, movePos;
        Quaternion rot = Quaternion.identity, tRot, moveRot;
        bool hasMovePos, hasMoveRot;
        int seenVersion = int.MinValue;
        float mass_ = 1f;

        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public float maxLinearVelocity { get; set; } = 1e16f;
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }

        public float mass
        {
            get => mass_;
            set { if (value > 0f) mass_ = value; }
        }

        public Vector3 linearVelocity { get => vel; set => vel = value; }
        public Vector3 angularVelocity { get => angVel; set => angVel = value; }

        /// <summary>The body's pose; a change to the transform since the last step moves the body.</summary>
        public Vector3 position
        {
            get { Pull(); return pos; }
            set { Pull(); pos = value; }
        }

        public Quaternion rotation
        {
            get { Pull(); return rot; }
            set { Pull(); rot = Norm(value); }
        }

        public void MoveRotation(Quaternion rot) { moveRot = Norm(rot); hasMoveRot = true; }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Force: accel += force / mass_; break;
                case ForceMode.Acceleration: accel += force; break;
                case ForceMode.Impulse: deltaV += force / mass_; break;
                case ForceMode.VelocityChange: deltaV += force; break;
            }
        }

        internal override void StandInAdded()
        {
            base.StandInAdded();
            Physics.bodies.Add(this);
        }

        internal override void StandInDestroyed()
        {
            base.StandInDestroyed();
            Physics.bodies.Remove(this);
        }

        void Pull()
        {
            var t = transform;
            if (t.StandInVersion == seenVersion) return;
            pos = tPos = t.position;
            rot = tRot = t.rotation;
            seenVersion = t.StandInVersion;
        }

        /// <summary>One fixed step: forces, gravity, damping, then the pose, written to the transform.</summary>
        internal void Step(float dt)
        {
            Pull();
            Vector3 from = pos;
            if (!isKinematic)
            {
                Vector3 a = accel;
                if (useGravity) a += Physics.gravity;
                vel += deltaV + a * dt;
                vel *= System.MathF.Max(0f, 1f - linearDamping * dt);
                angVel *= System.MathF.Max(0f, 1f - angularDamping * dt);
                float speed = vel.magnitude;
                if (speed > maxLinearVelocity) vel *= maxLinearVelocity / speed;
                if (!hasMovePos) pos += vel * dt;
                float w = angVel.magnitude;
                if (!hasMoveRot && w > 1e-9f)
                    rot = Norm(Quaternion.AngleAxis(w * dt * (180f / System.MathF.PI), angVel / w) * rot);
            }
            if (hasMovePos) pos = movePos;
            if (hasMoveRot) rot = moveRot;
            hasMovePos = hasMoveRot = false;
            accel = deltaV = Vector3.zero;
            if (!isKinematic) Physics.Collide(this, from, ref pos, ref rot, ref vel, ref angVel, dt);
            if (pos.x == tPos.x && pos.y == tPos.y && pos.z == tPos.z && rot.x == tRot.x && rot.y == tRot.y && rot.z == tRot.z && rot.w == tRot.w) return;
            var t = transform;
            t.SetPositionAndRotation(pos, rot);
            seenVersion = t.StandInVersion;
            tPos = pos;
            tRot = rot;
            Physics.SyncShapes();
        }

        static Quaternion Norm(Quaternion q)
        {
            float m = System.MathF.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return m > 1e-12f ? new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m) : Quaternion.identity;
        }
    }
}
