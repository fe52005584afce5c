// Stand-in for Unity's animation and renderer components (Animator, Avatar, AnimationClip,
// HumanBodyBones, Renderer, MeshRenderer, SkinnedMeshRenderer, MeshFilter) and the Playables API
// (UnityEngine.Playables, UnityEngine.Animations): they hold their settings and the clip time; no
// pose is sampled and nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum HumanBodyBones { Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head, LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public class Avatar : Object
    {
        public bool isHuman { get; set; }
        // Which transform of a rig stands for each humanoid bone.
        public Dictionary<HumanBodyBones, string> humanBones { get; } = new Dictionary<HumanBodyBones, string>();
    }

    public class AnimationClip : Object
    {
        public float length { get; set; } = 1f;
        public bool isLooping { get; set; }
    }

    public class RuntimeAnimatorController : Object { }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, object> parameters = new Dictionary<string, object>();
        public Avatar avatar { get; set; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public bool applyRootMotion { get; set; }
        public bool fireEvents { get; set; } = true;
        public float speed { get; set; } = 1f;
        public AnimatorCullingMode cullingMode { get; set; }
        public bool isHuman => avatar && avatar.isHuman;
        public Transform GetBoneTransform(HumanBodyBones bone)
        {
            if (!isHuman || !avatar.humanBones.TryGetValue(bone, out string name)) return null;
            foreach (Transform t in GetComponentsInChildren<Transform>(true)) if (t.name == name) return t;
            return null;
        }
        public void SetBool(string name, bool value) => parameters[name] = value;
        public bool GetBool(string name) => parameters.TryGetValue(name, out object v) && v is bool b && b;
        public void SetFloat(string name, float value) => parameters[name] = value;
        public float GetFloat(string name) => parameters.TryGetValue(name, out object v) && v is float f ? f : 0f;
        /// <summary>
        /// The trigger is stored as a true bool and stays set, since no state machine runs here to
        /// consume it as Unity's transitions would.
        /// </summary>
        public void SetTrigger(string name) => parameters[name] = true;
        public void SetInteger(string name, int value) => parameters[name] = value;
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null; set => sharedMaterials = new[] { value }; }
        public Material[] sharedMaterials { get; set; } = new Material[0];
        /// <summary>
        /// Unlike Unity, where reading material or materials makes a copy for this renderer, these
        /// return and set the shared ones.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        public bool forceRenderingOff { get; set; }
        // The world box around the mesh beside it (a unit box without one).
        public Bounds bounds
        {
            get
            {
                Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh ?? (this as SkinnedMeshRenderer)?.sharedMesh;
                Bounds local = mesh ? mesh.bounds : new Bounds(Vector3.zero, Vector3.one);
                Bounds box = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
                for (int corner = 0; corner < 8; corner++)
                    box.Encapsulate(transform.TransformPoint(local.center + Vector3.Scale(local.extents, new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1))));
                return box;
            }
        }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(transform.position, transform.rotation, transform.lossyScale);
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        // Unity's property gets and sets copies of the array.
        private Transform[] boneArray = new Transform[0];
        public Transform[] bones { get => (Transform[])boneArray.Clone(); set => boneArray = (Transform[])value.Clone(); }
        public Transform rootBone { get; set; }
        public Bounds localBounds { get; set; }
        /// <summary>
        /// Copies the shared mesh's vertices and triangles unchanged, and leaves mesh as it is when
        /// sharedMesh is null; Unity bakes the current skinned pose.
        /// </summary>
        public void BakeMesh(Mesh mesh)
        {
            if (sharedMesh == null) return;
            mesh.vertices = sharedMesh.vertices;
            mesh.triangles = sharedMesh.triangles;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }
}

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock, GameTime, UnscaledGameTime, Manual }

    public struct PlayableGraph
    {
        internal sealed class State { internal bool Valid = true, Playing; internal DirectorUpdateMode Mode; internal string Name; }
        internal State state;
        public static PlayableGraph Create(string name = null) => new PlayableGraph { state = new State { Name = name } };
        public bool IsValid() => state != null && state.Valid;
        public bool IsPlaying() => IsValid() && state.Playing;
        public void SetTimeUpdateMode(DirectorUpdateMode mode) => state.Mode = mode;
        public void Play() => state.Playing = true;
        public void Stop() => state.Playing = false;
        /// <summary>
        /// Does nothing in this stub; Unity's Evaluate advances playable time and writes the pose
        /// to the outputs' Animators.
        /// </summary>
        public void Evaluate(float deltaTime = 0f) { }
        public void Destroy() => state.Valid = false;
        public void DestroyPlayable<T>(T playable) where T : struct, IPlayable => playable.Invalidate();
    }

    public interface IPlayable
    {
        bool IsValid();
        void Invalidate();
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    public struct AnimationClipPlayable : IPlayable
    {
        internal sealed class State { internal bool Valid = true; internal double Time; internal bool FootIK = true; internal AnimationClip Clip; internal PlayableGraph Graph; }
        private State state;
        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip) => new AnimationClipPlayable { state = new State { Clip = clip, Graph = graph } };
        public bool IsValid() => state != null && state.Valid && state.Graph.IsValid();
        public void Invalidate() { if (state != null) state.Valid = false; }
        public AnimationClip GetAnimationClip() => state?.Clip;
        public void SetTime(double time) => state.Time = time;
        public double GetTime() => state.Time;
        public void SetApplyFootIK(bool value) => state.FootIK = value;
    }

    public struct AnimationPlayableOutput
    {
        private sealed class State { internal Animator Target; internal AnimationClipPlayable Source; }
        private State state;
        /// <summary>
        /// The graph and name are ignored here; Unity adds the output to the graph so that it
        /// drives the target Animator.
        /// </summary>
        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target) => new AnimationPlayableOutput { state = new State { Target = target } };
        public void SetSourcePlayable(AnimationClipPlayable playable) => state.Source = playable;
        public Animator GetTarget() => state.Target;
    }
}
