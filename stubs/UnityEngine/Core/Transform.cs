// Stand-in for Unity: Transform (hierarchy, local/world pose, conversions).
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space { World = 0, Self = 1 }

    public partial class Transform : Component, IEnumerable
    {
        static int s_Stamp;
        internal Transform m_Parent;
        internal List<Transform> m_Children;
        Vector3 m_LocalPosition, m_LocalScale = Vector3.one;
        Quaternion m_LocalRotation = Quaternion.identity;
        int m_Stamp = ++s_Stamp;
        int m_CacheVersion = -1;
        bool m_InverseValid;
        Matrix4x4 m_L2W, m_W2L;
        Quaternion m_Rot;
        Vector3 m_Lossy;

        internal Transform() { }

        /// <summary>Changes whenever this transform or an ancestor moves, turns, scales or is re-parented.</summary>
        internal int StandInVersion
        {
            get
            {
                int v = m_Stamp;
                for (var p = m_Parent; p != null; p = p.m_Parent) if (p.m_Stamp > v) v = p.m_Stamp;
                return v;
            }
        }

        void Touch() => m_Stamp = ++s_Stamp;

        void Ensure()
        {
            int v = StandInVersion;
            if (v == m_CacheVersion) return;
            var local = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
            if (m_Parent == null) { m_L2W = local; m_Rot = m_LocalRotation; m_Lossy = m_LocalScale; }
            else
            {
                m_Parent.Ensure();
                m_L2W = m_Parent.m_L2W * local;
                m_Rot = m_Parent.m_Rot * m_LocalRotation;
                m_Lossy = Vector3.Scale(m_Parent.m_Lossy, m_LocalScale);
            }
            m_InverseValid = false;
            m_CacheVersion = v;
        }

        Matrix4x4 W2L
        {
            get
            {
                Ensure();
                if (!m_InverseValid) { m_W2L = m_L2W.inverse; m_InverseValid = true; }
                return m_W2L;
            }
        }

        // ---- pose ----
        public Vector3 localPosition { get => m_LocalPosition; set { m_LocalPosition = value; Touch(); } }
        public Quaternion localRotation { get => m_LocalRotation; set { m_LocalRotation = value; Touch(); } }
        public Vector3 localScale { get => m_LocalScale; set { m_LocalScale = value; Touch(); } }

        public Vector3 position
        {
            get { Ensure(); return new Vector3(m_L2W.m03, m_L2W.m13, m_L2W.m23); }
            set => localPosition = m_Parent == null ? value : m_Parent.W2L.MultiplyPoint3x4(value);
        }
        public Quaternion rotation
        {
            get { Ensure(); return m_Rot; }
            set => localRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }
        public Vector3 lossyScale { get { Ensure(); return m_Lossy; } }

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public Matrix4x4 localToWorldMatrix { get { Ensure(); return m_L2W; } }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.rotation = rotation; this.position = position; }
        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation)
        {
            m_LocalPosition = localPosition; m_LocalRotation = localRotation; Touch();
        }

        internal void SetLocalRaw(Vector3 p, Quaternion r, Vector3 s) { m_LocalPosition = p; m_LocalRotation = r; m_LocalScale = s; Touch(); }

        // ---- conversions ----
        public Vector3 TransformPoint(Vector3 position) { Ensure(); return m_L2W.MultiplyPoint3x4(position); }
        public Vector3 InverseTransformPoint(Vector3 position) => W2L.MultiplyPoint3x4(position);

        // ---- motion ----
        public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self)
        {
            var q = Quaternion.AngleAxis(angle, axis);
            if (relativeTo == Space.Self) localRotation = m_LocalRotation * q;
            else rotation = q * rotation;
        }
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            var d = worldPosition - position;
            if (d != Vector3.zero) rotation = Quaternion.LookRotation(d, worldUp);
        }

        // ---- hierarchy ----
        public Transform parent { get => m_Parent; set => SetParent(value, true); }
        public int childCount => m_Children == null ? 0 : m_Children.Count;
        public Transform GetChild(int index) => m_Children[index];
        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t != null; t = t.m_Parent) if (t == parent) return true;
            return false;
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, m_Parent)) return;
            if (p != null && p.IsChildOf(this)) { Debug.LogError("Cannot make '" + name + "' a child of its own descendant."); return; }
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            SetParentRaw(p);
            if (worldPositionStays)
            {
                if (p == null) { m_LocalPosition = wp; m_LocalRotation = wr; m_LocalScale = ws; }
                else
                {
                    m_LocalPosition = p.W2L.MultiplyPoint3x4(wp);
                    m_LocalRotation = Quaternion.Inverse(p.rotation) * wr;
                    var ps = p.lossyScale;
                    m_LocalScale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
                }
                Touch();
            }
            if (p != null) gameObject.SetScene(p.gameObject.m_Ddol);
            Engine.RefreshActive(gameObject);
        }
        static float Div(float a, float b) => b == 0f ? a : a / b;

        internal void SetParentRaw(Transform p)
        {
            m_Parent?.m_Children.Remove(this);
            m_Parent = p;
            if (p != null) (p.m_Children ??= new List<Transform>()).Add(this);
            Touch();
        }

        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform hit = null;
                for (int i = 0; i < t.childCount && hit == null; i++)
                    if (t.m_Children[i].gameObject.m_Name == part) hit = t.m_Children[i];
                if (hit == null) return null;
                t = hit;
            }
            return t;
        }

        public IEnumerator GetEnumerator()
        {
            for (int i = 0; i < childCount; i++) yield return m_Children[i];
        }
    }
}
