// Stand-in for Unity's physics value types: RaycastHit, Collision, ContactPoint, PhysicsMaterial and the enums.
namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public enum CollisionDetectionMode { Discrete = 0, ContinuousDynamic = 2 }

    public enum RigidbodyInterpolation { None = 0, Interpolate = 1 }

    public enum PhysicsMaterialCombine { Average = 0, Minimum = 2, Maximum = 3 }

    public partial struct RaycastHit
    {
        internal Collider m_Collider;
        internal int m_Triangle;

        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
        /// <summary>The mesh triangle hit (MeshCollider only), else -1.</summary>
        public int triangleIndex => m_Collider is MeshCollider ? m_Triangle : -1;
    }

    public partial struct ContactPoint
    {
        internal Vector3 m_Point, m_Normal;
        internal float m_Separation;
        public Vector3 point => m_Point;
        public Vector3 normal => m_Normal;
    }

    /// <summary>What OnCollisionEnter/Stay/Exit are given: the other collider, the velocity relative to it
    /// and the contacts of the last substep that touched, each normal pointing away from the other collider.</summary>
    public partial class Collision
    {
        internal Collider m_Collider;
        internal Vector3 m_RelativeVelocity;
        internal readonly System.Collections.Generic.List<ContactPoint> m_Contacts = new System.Collections.Generic.List<ContactPoint>();
        internal int m_Substep;

        public Collider collider => m_Collider;
        public Vector3 relativeVelocity => m_RelativeVelocity;
        public int contactCount => m_Contacts.Count;
        public ContactPoint GetContact(int index) => m_Contacts[index];
    }

    public partial class PhysicsMaterial : Object
    {
        public PhysicsMaterial() { }
        public PhysicsMaterial(string name) { this.name = name; }

        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public float bounciness { get; set; }
        public PhysicsMaterialCombine frictionCombine { get; set; }
        public PhysicsMaterialCombine bounceCombine { get; set; }
    }
}
