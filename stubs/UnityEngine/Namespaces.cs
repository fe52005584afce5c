// Stand-ins for Unity packages whose namespaces the plug-in opens (UnityEngine.AI,
// UnityEngine.InputSystem.UI, UnityEngine.Rendering, UnityEngine.Rendering.HighDefinition):
// plain components and values that hold their settings; no rendering is done, and a NavMeshAgent
// walks straight toward its destination, with no navigation mesh.
namespace UnityEngine.AI
{
    public class NavMeshAgent : Behaviour
    {
        public bool isStopped { get; set; }
        public float speed { get; set; } = 3.5f;
        public Vector3 velocity { get; set; }
        public bool isOnNavMesh { get; set; } = true;
        public Vector3 destination { get; set; }
        public bool SetDestination(Vector3 target) { destination = target; return true; }

        // The frame loop moves the agent toward its destination at its speed, unless it is stopped.
        private void Update()
        {
            Vector3 way = destination - transform.position;
            way.y = 0f;
            if (isStopped || way.sqrMagnitude < 1e-6f) { velocity = Vector3.zero; return; }
            Vector3 step = Vector3.ClampMagnitude(way, speed * Time.deltaTime);
            transform.position += step;
            velocity = Time.deltaTime > 0f ? step / Time.deltaTime : Vector3.zero;
        }
    }
}

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : MonoBehaviour { }
}

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext { }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

    // 128 flags, one per frame setting.
    public struct BitArray128
    {
        private ulong low, high;
        public bool this[uint index]
        {
            get => ((index < 64 ? low >> (int)index : high >> (int)(index - 64)) & 1UL) != 0;
            set
            {
                ulong bit = 1UL << (int)(index % 64);
                if (index < 64) low = value ? low | bit : low & ~bit; else high = value ? high | bit : high & ~bit;
            }
        }
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum FrameSettingsField { AtmosphericScattering = 7, Volumetrics = 28 }
    public enum LightUnit { Lumen, Candela, Lux, Nits, Ev100 }

    public struct FrameSettings
    {
        private BitArray128 bits;
        public bool IsEnabled(FrameSettingsField field) => bits[(uint)field];
        public void SetEnabled(FrameSettingsField field, bool value) => bits[(uint)field] = value;
    }

    public struct FrameSettingsOverrideMask
    {
        public BitArray128 mask;
    }

    public class HDAdditionalCameraData : MonoBehaviour
    {
        public enum ClearColorMode { Sky, Color, None }
        public enum AntialiasingMode { None, FastApproximateAntialiasing, TemporalAntialiasing, SubpixelMorphologicalAntiAliasing }
        public ClearColorMode clearColorMode = ClearColorMode.Sky;
        public Color backgroundColorHDR;
        public LayerMask volumeLayerMask = -1;
        public bool allowDynamicResolution;
        public bool allowDeepLearningSuperSampling = true;
        public AntialiasingMode antialiasing;
        public bool customRenderingSettings;
        public FrameSettings renderingPathCustomFrameSettings;
        public FrameSettingsOverrideMask renderingPathCustomFrameSettingsOverrideMask;
    }

    // HDRP's light settings, written through to the Light beside it.
    public class HDAdditionalLightData : MonoBehaviour
    {
        public float volumetricDimmer { get; set; } = 1f;
        public float innerSpotPercent { get; set; }
        public LightUnit lightUnit { get; private set; } = LightUnit.Lumen;
        public float intensity { get; private set; }
        public void SetRange(float range) { Light light = GetComponent<Light>(); if (light) light.range = range; }
        public void SetIntensity(float value, LightUnit unit)
        {
            intensity = value; lightUnit = unit;
            Light light = GetComponent<Light>();
            if (light) light.intensity = value;
        }
    }

    // HDRP material helpers: each stores the setting as the material property HDRP uses.
    public static class HDMaterial
    {
        public static void SetSurfaceType(Material material, bool transparent) => material.SetFloat("_SurfaceType", transparent ? 1f : 0f);
        public static void SetAlphaClipping(Material material, bool value) => material.SetFloat("_AlphaCutoffEnable", value ? 1f : 0f);
        public static void SetAlphaCutoff(Material material, float cutoff) => material.SetFloat("_AlphaCutoff", cutoff);
        public static void ValidateMaterial(Material material) { }
    }
}

// UnityEngine.EventSystems and UnityEngine.Serialization are opened by the plug-in, which uses
// no member of them; each holds one type of its namespace so that the using directives resolve.
namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour { }
}

namespace UnityEngine.Serialization
{
    [System.AttributeUsage(System.AttributeTargets.Field, AllowMultiple = true)]
    public class FormerlySerializedAsAttribute : System.Attribute
    {
        public FormerlySerializedAsAttribute(string oldName) { this.oldName = oldName; }
        public string oldName { get; }
    }
}
