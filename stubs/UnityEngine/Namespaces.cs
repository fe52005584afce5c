// Stand-ins for Unity packages whose namespaces the plug-in opens (UnityEngine.AI,
// UnityEngine.InputSystem.UI, UnityEngine.Rendering, UnityEngine.Rendering.HighDefinition):
// plain components and values that hold their settings; no navigation or rendering is done.
namespace UnityEngine.AI
{
    public class NavMeshAgent : Behaviour
    {
        public bool isStopped { get; set; }
        public float speed { get; set; } = 3.5f;
        public Vector3 velocity { get; set; }
    }
}

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : MonoBehaviour { }
}

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext { }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum FrameSettingsField { AtmosphericScattering = 7, Volumetrics = 28 }

    public class HDAdditionalCameraData : MonoBehaviour { }
}
