// Stand-in for Unity's rendering objects (Camera, Light, RenderTexture, ParticleSystemRenderer,
// RenderPipelineManager): plain objects that hold their settings. No renderer is rebuilt.
using System;

namespace UnityEngine
{
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Settable and null until something assigns it. In Unity, main is read-only and finds the
        /// enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main { get; set; }
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = ~0;
        public RenderTexture targetTexture { get; set; }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float aspect { get; set; } = 16f / 9f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public bool useOcclusionCulling { get; set; } = true;
        public bool allowDynamicResolution { get; set; }
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            // This stub always projects onto a 1920 by 1080 perspective screen and ignores
            // orthographic, aspect and targetTexture. Unity uses the camera's own pixel size and
            // projection. For example, with fieldOfView 60 and local.z 1, tan 30° ≈ 0.577, so
            // scale ≈ 935 pixels per unit.
            float scale = 540f / Mathf.Max(1e-4f, local.z * (float)Math.Tan(fieldOfView * Mathf.Deg2Rad / 2f));
            return new Vector3(960f + local.x * scale, 540f + local.y * scale, local.z);
        }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public LightShadows shadows { get; set; }
    }

    public class RenderTexture : Texture
    {
        private bool created;
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.width = width; this.height = height; this.format = format; }
        public RenderTextureFormat format { get; }
        public bool IsCreated() => created;
        public bool Create() => created = true;
        public void Release() => created = false;
    }

    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;
        // The frame loop calls this for each camera it "renders".
        public static void RenderCamera(Camera camera)
        {
            beginCameraRendering?.Invoke(default, camera);
            endCameraRendering?.Invoke(default, camera);
        }
    }
}
