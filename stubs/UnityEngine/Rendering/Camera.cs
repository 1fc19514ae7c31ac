// Stand-in for Unity's Camera: keeps its settings and projects between world, viewport and screen from its transform and field of view; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1 }

    public partial class Camera : Behaviour
    {
        static readonly List<Camera> cameras = new List<Camera>();

        float? fixedAspect;
        Rect viewRect = new Rect(0f, 0f, 1f, 1f);
        Matrix4x4? fixedProjection;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public RenderTexture targetTexture { get; set; }

        internal override void StandInAdded() { base.StandInAdded(); cameras.Add(this); }
        internal override void StandInDestroyed() { base.StandInDestroyed(); cameras.Remove(this); }

        bool Live => this != null && enabled && gameObject.activeInHierarchy;

        /// <summary>The first enabled camera tagged MainCamera.</summary>
        public static Camera main
        {
            get
            {
                foreach (var c in cameras)
                    if (c.Live && c.gameObject.tag == "MainCamera") return c;
                return null;
            }
        }

        /// <summary>The enabled cameras.</summary>
        public static Camera[] allCameras => cameras.FindAll(c => c.Live).ToArray();

        /// <summary>The normalised part of the screen (or target) this camera covers, clamped to 0..1 as Unity does.</summary>
        public Rect rect
        {
            get => viewRect;
            set
            {
                float x0 = Mathf.Clamp01(value.x), y0 = Mathf.Clamp01(value.y);
                float x1 = Mathf.Clamp01(value.x + value.width), y1 = Mathf.Clamp01(value.y + value.height);
                viewRect = new Rect(x0, y0, Mathf.Max(0f, x1 - x0), Mathf.Max(0f, y1 - y0));
            }
        }

        int TargetWidth => targetTexture != null ? targetTexture.width : Screen.width;
        int TargetHeight => targetTexture != null ? targetTexture.height : Screen.height;

        public Rect pixelRect
        {
            get => new Rect(viewRect.x * TargetWidth, viewRect.y * TargetHeight, viewRect.width * TargetWidth, viewRect.height * TargetHeight);
            set => rect = new Rect(value.x / TargetWidth, value.y / TargetHeight, value.width / TargetWidth, value.height / TargetHeight);
        }

        public int pixelWidth => (int)Math.Round(viewRect.width * TargetWidth);
        public int pixelHeight => (int)Math.Round(viewRect.height * TargetHeight);

        /// <summary>Width over height: of the pixel rect unless set.</summary>
        public float aspect
        {
            get => fixedAspect ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f);
            set => fixedAspect = value;
        }

        /// <summary>Takes the other camera's settings, place and layer.</summary>
        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            orthographic = other.orthographic; orthographicSize = other.orthographicSize; depth = other.depth;
            cullingMask = other.cullingMask; clearFlags = other.clearFlags; backgroundColor = other.backgroundColor;
            targetTexture = other.targetTexture; viewRect = other.viewRect; fixedAspect = other.fixedAspect;
            fixedProjection = other.fixedProjection;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
            gameObject.layer = other.gameObject.layer;
        }

        // Camera space here: x right, y up, z forward (distance in front of the camera).
        Vector3 ToLocal(Vector3 world) => Quaternion.Inverse(transform.rotation) * (world - transform.position);
        float HalfHeight => orthographic ? orthographicSize : Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var p = ToLocal(position);
            float hh = HalfHeight, hw = hh * aspect;
            float div = orthographic ? 1f : p.z;
            return new Vector3(0.5f + 0.5f * p.x / (hw * div), 0.5f + 0.5f * p.y / (hh * div), p.z);
        }

        public Vector3 ViewportToScreenPoint(Vector3 position)
        {
            var r = pixelRect;
            return new Vector3(r.x + position.x * r.width, r.y + position.y * r.height, position.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position) => ViewportToScreenPoint(WorldToViewportPoint(position));


        /// <summary>Whether a sphere lies (partly) inside this camera's view frustum.</summary>
        internal bool StandInSees(Vector3 center, float radius)
        {
            var p = ToLocal(center);
            if (p.z + radius < nearClipPlane || p.z - radius > farClipPlane) return false;
            float hh = HalfHeight, hw = hh * aspect;
            if (orthographic) return Mathf.Abs(p.x) - radius <= hw && Mathf.Abs(p.y) - radius <= hh;
            return (Mathf.Abs(p.x) - hw * p.z) / Mathf.Sqrt(1f + hw * hw) <= radius
                && (Mathf.Abs(p.y) - hh * p.z) / Mathf.Sqrt(1f + hh * hh) <= radius;
        }
    }
}
