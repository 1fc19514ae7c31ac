// Stand-in for Unity's renderers (Renderer, MeshRenderer, TrailRenderer, ParticleSystemRenderer): they keep what is set on them; nothing is drawn.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }
}

namespace UnityEngine
{
    public partial class Renderer : Component
    {
        Material[] mats = new Material[0];
        bool ownMaterials;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => mats.Length > 0 ? mats[0] : null;
            set { if (mats.Length == 0) mats = new Material[1]; mats[0] = value; ownMaterials = false; }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])mats.Clone();
            set { mats = value == null ? new Material[0] : (Material[])value.Clone(); ownMaterials = false; }
        }

        /// <summary>The world-space box around what this renderer shows.</summary>
        public virtual Bounds bounds
        {
            get => new Bounds(transform.position, Vector3.zero);
            set { }
        }

        /// <summary>True while an enabled camera's view holds this renderer's bounds.</summary>
        public bool isVisible
        {
            get
            {
                if (!enabled || !gameObject.activeInHierarchy) return false;
                var b = bounds;
                foreach (var cam in Camera.allCameras)
                    if (cam.StandInSees(b.center, b.extents.magnitude)) return true;
                return false;
            }
        }

        internal static Bounds StandInWorldBounds(Transform t, Bounds local)
        {
            Vector3 c = local.center, e = local.extents;
            Vector3 lo = Vector3.zero, hi = Vector3.zero;
            for (int i = 0; i < 8; i++)
            {
                var p = t.TransformPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z));
                if (i == 0) lo = hi = p;
                lo = Vector3.Min(lo, p); hi = Vector3.Max(hi, p);
            }
            return new Bounds((lo + hi) * 0.5f, hi - lo);
        }
    }

    public partial class MeshRenderer : Renderer
    {
        public override Bounds bounds
        {
            get
            {
                var mf = GetComponent<MeshFilter>();
                var mesh = mf != null ? mf.sharedMesh : null;
                return mesh == null ? base.bounds : StandInWorldBounds(transform, mesh.bounds);
            }
            set { }
        }
    }

    public partial class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float minVertexDistance { get; set; } = 0.1f;
        public bool emitting { get; set; } = true;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve();
        public Gradient colorGradient { get; set; } = new Gradient();

        public void Clear() { }
    }

    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2 }
    public enum ParticleSystemSortMode { None = 0, Distance = 1 }

    public partial class ParticleSystemRenderer : Renderer
    {
        internal bool StandInAuto;   // added by its ParticleSystem; a copied renderer (Instantiate) takes its place

        internal override void StandInAdded()
        {
            base.StandInAdded();
            foreach (var other in GetComponents<ParticleSystemRenderer>())
                if (other != this && other.StandInAuto) DestroyImmediate(other);
        }

        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
    }
}
