// Stand-in for Unity's SRP core volumes and HDRP types: plain holders of what is set on them; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }

    public enum BlendMode
    {
        Zero = 0,
        OneMinusSrcAlpha = 10
    }

    public partial class Volume : MonoBehaviour
    {
        VolumeProfile own;

        public bool isGlobal { get; set; } = true;
        public float weight { get; set; } = 1f;
        public VolumeProfile sharedProfile { get; set; }

        /// <summary>This volume's own profile: made on first use from the shared one (a copy), as Unity does.</summary>
        public VolumeProfile profile
        {
            get => own ??= sharedProfile != null ? sharedProfile.StandInCopy() : ScriptableObject.CreateInstance<VolumeProfile>();
            set => own = value;
        }

        public bool HasInstantiatedProfile() => own != null;
    }

    public partial class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        public T Add<T>(bool overrides = false) where T : VolumeComponent => (T)Add(typeof(T), overrides);

        public VolumeComponent Add(Type type, bool overrides = false)
        {
            if (Has(type)) throw new InvalidOperationException("Component already exists in the volume");
            var c = (VolumeComponent)ScriptableObject.CreateInstance(type);
            c.SetAllOverridesTo(overrides);
            components.Add(c);
            return c;
        }

        public bool Has(Type type) => components.Exists(c => c.GetType() == type);

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            component = (T)components.Find(c => c.GetType() == typeof(T));
            return component != null;
        }

        internal VolumeProfile StandInCopy()
        {
            var p = ScriptableObject.CreateInstance<VolumeProfile>();
            p.name = name + "(Clone)";
            foreach (var c in components) p.components.Add(c.StandInCopy());
            return p;
        }
    }

    public partial class VolumeComponent : ScriptableObject
    {
        List<VolumeParameter> found;

        public bool active { get; set; } = true;

        /// <summary>The component's parameter fields, in declaration order.</summary>
        public ReadOnlyCollection<VolumeParameter> parameters => (found ??= Collect()).AsReadOnly();

        List<VolumeParameter> Collect()
        {
            var list = new List<VolumeParameter>();
            foreach (var f in Fields(GetType()))
                if (f.GetValue(this) is VolumeParameter p) list.Add(p);
            return list;
        }

        static IEnumerable<FieldInfo> Fields(Type t)
        {
            foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                if (typeof(VolumeParameter).IsAssignableFrom(f.FieldType)) yield return f;
        }

        public void SetAllOverridesTo(bool state)
        {
            foreach (var p in parameters) p.overrideState = state;
        }

        internal VolumeComponent StandInCopy()
        {
            var c = (VolumeComponent)ScriptableObject.CreateInstance(GetType());
            c.name = name;
            c.active = active;
            foreach (var f in Fields(GetType()))
                if (f.GetValue(this) is VolumeParameter p) f.SetValue(c, p.StandInCopy());
            c.found = null;
            return c;
        }
    }

    public abstract partial class VolumeParameter
    {
        public bool overrideState { get; set; }
        internal VolumeParameter StandInCopy() => (VolumeParameter)MemberwiseClone();
    }

    public partial class VolumeParameter<T> : VolumeParameter
    {
        protected T m_Value;

        public VolumeParameter(T value = default, bool overrideState = false) { m_Value = value; this.overrideState = overrideState; }

        public virtual T value { get => m_Value; set => m_Value = value; }
    }

    public partial class BoolParameter : VolumeParameter<bool>
    {
        public BoolParameter(bool value, bool overrideState = false) : base(value, overrideState) { }
    }

    public partial class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { }
    }

    public partial class MinFloatParameter : FloatParameter
    {
        public float min;
        public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState) { this.min = min; }
        public override float value { get => m_Value; set => m_Value = Mathf.Max(value, min); }
    }

    public partial class ClampedFloatParameter : FloatParameter
    {
        public float min, max;
        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState) { this.min = min; this.max = max; }
        public override float value { get => m_Value; set => m_Value = Mathf.Clamp(value, min, max); }
    }

    public partial class ColorParameter : VolumeParameter<Color>
    {
        public ColorParameter(Color value, bool overrideState = false) : base(value, overrideState) { }
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public sealed partial class Bloom : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
        public ColorParameter tint = new ColorParameter(Color.white);
    }

    public sealed partial class ChromaticAberration : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
    }

    public sealed partial class MotionBlur : VolumeComponent
    {
        public MinFloatParameter intensity = new MinFloatParameter(0f, 0f);
    }

    public sealed partial class WhiteBalance : VolumeComponent
    {
        public ClampedFloatParameter temperature = new ClampedFloatParameter(0f, -100f, 100f);
        public ClampedFloatParameter tint = new ClampedFloatParameter(0f, -100f, 100f);
    }

    public sealed partial class Fog : VolumeComponent
    {
        public BoolParameter enabled = new BoolParameter(false);
        public MinFloatParameter meanFreePath = new MinFloatParameter(400f, 1f);
        public FloatParameter baseHeight = new FloatParameter(0f);
        public FloatParameter maximumHeight = new FloatParameter(50f);
        public ColorParameter albedo = new ColorParameter(Color.white);
        public ColorParameter tint = new ColorParameter(Color.white);
        public MinFloatParameter depthExtent = new MinFloatParameter(64f, 0.1f);
    }

    public sealed partial class GradientSky : VolumeComponent
    {
        public ColorParameter top = new ColorParameter(Color.blue);
        public ColorParameter middle = new ColorParameter(new Color(0.3f, 0.7f, 1f));
        public ColorParameter bottom = new ColorParameter(Color.white);
        public FloatParameter exposure = new FloatParameter(0f);
    }

    public sealed partial class ContactShadows : VolumeComponent
    {
        public BoolParameter enable = new BoolParameter(false);
        public ClampedFloatParameter length = new ClampedFloatParameter(0.15f, 0f, 1f);
    }

    public enum FrameSettingsField
    {
        SSR = 23, SSAO = 24, ContactShadows = 30, Volumetrics = 28, SSGI = 95
    }

    /// <summary>128 flags.</summary>
    public partial struct BitArray128
    {
        ulong lo, hi;

        public bool this[uint index]
        {
            get => ((index < 64 ? lo >> (int)index : hi >> (int)(index - 64)) & 1UL) != 0;
            set
            {
                ulong bit = 1UL << (int)(index % 64);
                if (index < 64) lo = value ? lo | bit : lo & ~bit;
                else hi = value ? hi | bit : hi & ~bit;
            }
        }
    }

    public partial struct FrameSettingsOverrideMask
    {
        public BitArray128 mask;
    }

    public partial struct FrameSettings
    {
        BitArray128 bitDatas;

        public void SetEnabled(FrameSettingsField field, bool value) => bitDatas[(uint)field] = value;
    }

    public partial class HDAdditionalCameraData : MonoBehaviour
    {
        public enum ClearColorMode { Sky = 0, Color = 1 }

        public ClearColorMode clearColorMode = ClearColorMode.Sky;
        public Color backgroundColorHDR = new Color(0.025f, 0.07f, 0.19f, 0f);
        public bool customRenderingSettings;
        public bool allowDeepLearningSuperSampling = true;
        public FrameSettings renderingPathCustomFrameSettings;
        public FrameSettingsOverrideMask renderingPathCustomFrameSettingsOverrideMask;

        public void CopyTo(HDAdditionalCameraData data)
        {
            data.clearColorMode = clearColorMode;
            data.backgroundColorHDR = backgroundColorHDR;
            data.customRenderingSettings = customRenderingSettings;
            data.allowDeepLearningSuperSampling = allowDeepLearningSuperSampling;
            data.renderingPathCustomFrameSettings = renderingPathCustomFrameSettings;
            data.renderingPathCustomFrameSettingsOverrideMask = renderingPathCustomFrameSettingsOverrideMask;
        }
    }

    public partial class HDAdditionalLightData : MonoBehaviour
    {
        public bool affectsVolumetric { get; set; } = true;
        public float volumetricDimmer { get; set; } = 1f;
    }

    public partial class DecalProjector : MonoBehaviour
    {
        public Material material { get; set; }
        public Vector3 size { get; set; } = new Vector3(1f, 1f, 1f);
        public Vector3 pivot { get; set; } = new Vector3(0f, 0f, 0.5f);
        public Vector2 uvScale { get; set; } = new Vector2(1f, 1f);
        public Vector2 uvBias { get; set; }
        public float drawDistance { get; set; } = 1000f;
        public float fadeScale { get; set; } = 0.9f;
    }

    public enum LocalVolumetricFogBlendingMode { Overwrite = 0, Additive = 1 }
    public enum LocalVolumetricFogFalloffMode { Linear = 0, Exponential = 1 }
    public enum LocalVolumetricFogMaskMode { Texture = 0 }

    public partial struct LocalVolumetricFogArtistParameters
    {
        public Color albedo;
        public float meanFreePath;
        public Vector3 size;
        public Texture volumeMask;
        public LocalVolumetricFogMaskMode maskMode;
        public Vector3 textureTiling, textureScrollingSpeed, textureOffset;
        public Vector3 positiveFade, negativeFade;
        public LocalVolumetricFogFalloffMode falloffMode;
        public LocalVolumetricFogBlendingMode blendingMode;
        public float distanceFadeStart, distanceFadeEnd;
    }

    public partial class LocalVolumetricFog : MonoBehaviour
    {
        public LocalVolumetricFogArtistParameters parameters = new LocalVolumetricFogArtistParameters
        {
            albedo = Color.white, meanFreePath = 20f, size = Vector3.one, textureTiling = Vector3.one,
            distanceFadeStart = 10000f, distanceFadeEnd = 10000f,
        };
    }

    public static partial class HDDynamicResolutionPlatformCapabilities
    {
        /// <summary>No NVIDIA DLSS here: nothing is drawn.</summary>
        public static bool DLSSDetected => false;
    }
}
