// Stand-in for the Unity engine's render pipeline: UnityEngine.Rendering (Volume, VolumeProfile,
// VolumeComponent, VolumeParameter) and UnityEngine.Rendering.HighDefinition (HDAdditionalLightData,
// HDAdditionalCameraData, HDMaterial, Fog, LightUnit). Data holders only; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public class VolumeParameter<T>
    {
        internal T value;

        public VolumeParameter(T value = default)
        {
            this.value = value;
        }

        /// <summary>
        /// Only the value is stored; Unity's Override also sets overrideState to true, which this
        /// stub does not track.
        /// </summary>
        public void Override(T x)
        {
            value = x;
        }
    }

    public class VolumeComponent : ScriptableObject
    {
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        internal readonly List<VolumeComponent> components = new List<VolumeComponent>();

        /// <summary>
        /// The overrides argument is ignored here, and a second component of the same type is
        /// simply added. Unity throws for a duplicate type, and with overrides it marks every
        /// parameter as overridden.
        /// </summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            T component = CreateInstance<T>();
            components.Add(component);
            return component;
        }
    }

    public class Volume : Behaviour
    {
        public bool isGlobal { get; set; } = true;
        public float priority { get; set; }
        public float weight { get; set; } = 1f;
        public VolumeProfile sharedProfile { get; set; }
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum LightUnit
    {
        Lumen = 0
    }

    public enum FogColorMode
    {
        ConstantColor = 0
    }

    public sealed class Fog : VolumeComponent
    {
        public VolumeParameter<bool> enabled = new VolumeParameter<bool>();
        public VolumeParameter<FogColorMode> colorMode = new VolumeParameter<FogColorMode>();
        public VolumeParameter<Color> color = new VolumeParameter<Color>(Color.gray);
        public VolumeParameter<Color> tint = new VolumeParameter<Color>(Color.white);
        public VolumeParameter<float> meanFreePath = new VolumeParameter<float>(400f);
        public VolumeParameter<float> baseHeight = new VolumeParameter<float>(0f);
        public VolumeParameter<float> maximumHeight = new VolumeParameter<float>(50f);
        public VolumeParameter<float> maxFogDistance = new VolumeParameter<float>(5000f);
        public VolumeParameter<bool> enableVolumetricFog = new VolumeParameter<bool>();
        public VolumeParameter<Color> albedo = new VolumeParameter<Color>(Color.white);
    }

    // Sits beside a Light; its range is the light's range.
    public class HDAdditionalLightData : Behaviour
    {
        private float m_Intensity;

        public float intensity
        {
            get => m_Intensity;
            set => SetIntensity(value, lightUnit);
        }

        internal LightUnit lightUnit = LightUnit.Lumen;
        public float shapeRadius { get; set; }
        public float shadowNearPlane { get; set; } = 0.1f;
        internal int shadowResolution;
        internal bool shadowsEnabled;

        public float range
        {
            get => GetComponent<Light>() is Light light ? light.range : 10f;
            set
            {
                if (GetComponent<Light>() is Light light) light.range = value;
            }
        }

        public void SetIntensity(float intensity, LightUnit unit)
        {
            m_Intensity = intensity;
            lightUnit = unit;
        }

        internal float innerSpotPercent;

        public void SetSpotAngle(float angle, float innerSpotPercent = 0f)
        {
            this.innerSpotPercent = innerSpotPercent;
            if (GetComponent<Light>() is Light light) light.spotAngle = angle;
        }

        public void SetShadowResolution(int resolution) => shadowResolution = resolution;

        public void EnableShadows(bool enabled) => shadowsEnabled = enabled;
    }

    public class HDAdditionalCameraData : Behaviour
    {
        /// <summary>
        /// Copies nothing here; in HDRP it copies this camera data's settings onto data.
        /// </summary>
        public void CopyTo(HDAdditionalCameraData data)
        {
        }
    }

    public static class HDMaterial
    {
        // HDRP sets a material's keywords and queue from its properties; here only the surface
        // type and alpha clipping count.
        public static void ValidateMaterial(Material material)
        {
            bool transparent = material.GetFloat("_SurfaceType") > 0.5f;
            if (transparent) material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            else material.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
            material.renderQueue = transparent ? 3000 : material.GetFloat("_AlphaCutoffEnable") > 0.5f ? 2450 : 2000;
        }

        public static void SetSurfaceType(Material material, bool transparent)
        {
            material.SetFloat("_SurfaceType", transparent ? 1f : 0f);
            ValidateMaterial(material);
        }
    }
}
