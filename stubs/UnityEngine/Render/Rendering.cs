// Stand-in for the Unity engine: the render pipeline types of UnityEngine.Rendering (core render
// pipeline) and UnityEngine.Rendering.Universal (URP) that the game sets. They hold values only;
// the current pipeline is a URP asset, as in the game's project.
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// VolumeProfile.Add builds components and can mark their public parameter fields overridden.
    /// Volume.profile derives a per-volume profile from sharedProfile on first read.
    /// </summary>
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvider = 4 }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum IndexFormat { UInt16, UInt32 }

    public class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        static RenderPipelineAsset s_Pipeline;

        public static RenderPipelineAsset currentRenderPipeline =>
            s_Pipeline != null ? s_Pipeline : s_Pipeline = ScriptableObject.CreateInstance<Universal.UniversalRenderPipelineAsset>();
    }

    public abstract class VolumeParameter
    {
        public bool overrideState { get; set; }
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        protected T m_Value;

        public VolumeParameter(T value) { m_Value = value; }

        public virtual T value { get => m_Value; set => m_Value = value; }
    }

    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value) : base(value) { }
    }

    public class ClampedFloatParameter : FloatParameter
    {
        public readonly float min, max;

        public ClampedFloatParameter(float value, float min, float max) : base(value)
        {
            this.min = min;
            this.max = max;
        }

        public override float value { get => m_Value; set => m_Value = Mathf.Clamp(value, min, max); }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active { get; set; } = true;
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        /// <summary>Adds a component of type T; with overrides every one of its parameters is marked overridden.</summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            // There is no check for a component of type T already in the profile, so a second call
            // adds a duplicate, unlike URP, which throws InvalidOperationException.
            var c = CreateInstance<T>();
            if (overrides)
                foreach (FieldInfo f in typeof(T).GetFields(BindingFlags.Public | BindingFlags.Instance))
                    if (f.GetValue(c) is VolumeParameter p) p.overrideState = true;
            components.Add(c);
            return c;
        }
    }

    public class Volume : MonoBehaviour
    {
        VolumeProfile _profile;

        public bool isGlobal { get; set; } = true;
        public float priority { get; set; }
        public VolumeProfile sharedProfile { get; set; }

        /// <summary>The volume's own profile, made on first use from the shared one as URP does.</summary>
        public VolumeProfile profile
        {
            get
            {
                if (_profile == null)
                {
                    _profile = ScriptableObject.CreateInstance<VolumeProfile>();
                    // The shared profile's component objects themselves are added, so a change
                    // made through profile also shows in sharedProfile; URP instead instantiates a
                    // copy of each component.
                    if (sharedProfile != null) _profile.components.AddRange(sharedProfile.components);
                }
                return _profile;
            }
            set => _profile = value;
        }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum AntialiasingMode { None, FastApproximateAntialiasing, SubpixelMorphologicalAntiAliasing, TemporalAntiAliasing }
    public enum AntialiasingQuality { Low, Medium, High }
    public enum CameraOverrideOption { Off, On, UsePipelineSettings }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f);
        public ClampedFloatParameter contrast = new ClampedFloatParameter(0f, -100f, 100f);
    }

    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public int msaaSampleCount { get; set; } = 1;
        public int shadowCascadeCount { get; set; } = 1;
        public float shadowDistance { get; set; } = 50f;
        public bool supportsCameraDepthTexture { get; set; }
        public bool supportsCameraOpaqueTexture { get; set; }
    }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing { get; set; }
        public bool renderShadows { get; set; } = true;
        public AntialiasingMode antialiasing { get; set; }
        public AntialiasingQuality antialiasingQuality { get; set; } = AntialiasingQuality.High;
        public CameraOverrideOption requiresColorOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
        public CameraOverrideOption requiresDepthOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
        public bool requiresColorTexture { get; set; }
        public bool requiresDepthTexture { get; set; }
    }

    public static class CameraExtensions
    {
        /// <summary>The camera's URP data, added to its object when it has none, as URP does.</summary>
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            var data = camera.GetComponent<UniversalAdditionalCameraData>();
            return data != null ? data : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        }
    }
}
