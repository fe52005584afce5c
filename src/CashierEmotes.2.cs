/*
 * Plays three gestures from another BepInEx plugin on the shop cashier. TryCreate reads that
 * plugin's humanoid skeleton prefab, avatar and emote catalog through reflection, and returns null
 * unless at least one gesture clip loads. The constructor pairs upper-body bones of the skinned
 * suit with same-named skeleton bones, records their rest rotations and builds a manually
 * evaluated playable graph on the skeleton. Play starts a gesture; UpdatePose, called repeatedly,
 * samples the clip, blends the bone rotations in and out and swaps which renderer is visible;
 * Dispose destroys the graph and skeleton.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace ZabkowySklep
{
    /// <summary>Optional TooManyEmotes library integration for the cashier only.</summary>
    internal sealed class CashierEmotes : IDisposable
    {
        /// <summary>
        /// Plugin id looked up in the BepInEx chainloader. If it is absent or has no live instance,
        /// TryCreate returns null.
        /// </summary>
        internal const string ModId = "FlipMods.TooManyEmotes";
        private const BindingFlags StaticFields = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
        /// <summary>
        /// Seconds spent blending into the gesture at its start and back to rest at its end.
        /// </summary>
        private const float BlendTime = .2f;

        private readonly MeshRenderer idleSuit;
        private readonly SkinnedMeshRenderer movingSuit;
        private readonly GameObject sourceRig;
        private readonly Transform cashier;
        private readonly Bone[] bones;
        private readonly Dictionary<CashierCue, Gesture> gestures;
        private readonly PlayableGraph graph;
        private readonly AnimationPlayableOutput output;
        /// <summary>
        /// Holds the clip now driving the skeleton; SwitchClip replaces and frees it.
        /// </summary>
        private AnimationClipPlayable playable;
        private Gesture current;
        private CashierCue cue;
        /// <summary>
        /// Unscaled time of the last Play; UpdatePose measures the gesture's age from it.
        /// </summary>
        private float started;
        /// <summary>
        /// Whether the playable holds the Loop clip rather than Start.
        /// </summary>
        private bool playingLoop;

        /// <summary>
        /// Any missing field, an empty gesture set or an exception gives null. The catch also
        /// covers the constructor throwing when no bones match, and destroys the skeleton already
        /// instantiated.
        /// </summary>
        internal static CashierEmotes TryCreate(ShopPlugin plugin, MeshRenderer idle, SkinnedMeshRenderer moving)
        {
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(ModId, out PluginInfo info) || !info.Instance)
                return null;

            GameObject clone = null;
            try
            {
                Type type = info.Instance.GetType();
                // Static fields, so GetValue is called with a null instance.
                GameObject rigPrefab = type.GetField("humanoidSkeletonPrefab", StaticFields)?.GetValue(null) as GameObject;
                Avatar avatar = type.GetField("humanoidAvatar", StaticFields)?.GetValue(null) as Avatar;
                var emotes = type.Assembly.GetType("TooManyEmotes.EmotesManager")
                    ?.GetField("allUnlockableEmotesDict", StaticFields)?.GetValue(null) as System.Collections.IDictionary;
                if (!rigPrefab || !avatar || emotes == null)
                    return null;

                var gestures = new Dictionary<CashierCue, Gesture>();
                LoadGesture(gestures, emotes, CashierCue.Welcome, "hello_friend");
                LoadGesture(gestures, emotes, CashierCue.Purchase, "cheer");
                LoadGesture(gestures, emotes, CashierCue.Idle, "dust_off_hands");
                if (gestures.Count == 0)
                    return null;

                // The skeleton is parented to the idle model with zero local offset, so it follows
                // the cashier.
                clone = UnityEngine.Object.Instantiate(rigPrefab, idle.transform, false);
                clone.name = "TooManyEmotes animation rig";
                clone.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
                clone.SetActive(true);
                return new CashierEmotes(idle, moving, clone, avatar, gestures);
            }
            catch (Exception error)
            {
                if (clone)
                    UnityEngine.Object.Destroy(clone);
                plugin.DebugMessage("Could not prepare cashier emotes. " + error.Message);
                return null;
            }
        }

        /// <summary>
        /// A missing or null catalog entry adds nothing. Start must exist with a positive length;
        /// Loop is optional.
        /// </summary>
        private static void LoadGesture(Dictionary<CashierCue, Gesture> gestures, System.Collections.IDictionary catalog,
            CashierCue cue, string name)
        {
            object data = catalog[name];
            if (data == null)
                return;
            Type dataType = data.GetType();
            AnimationClip start = dataType.GetField("animationClip")?.GetValue(data) as AnimationClip;
            AnimationClip loop = dataType.GetField("transitionsToClip")?.GetValue(data) as AnimationClip;
            if (start && start.length > 0f)
                gestures.Add(cue, new Gesture { Start = start, Loop = loop });
        }

        private CashierEmotes(MeshRenderer idle, SkinnedMeshRenderer moving, GameObject rig, Avatar avatar,
            Dictionary<CashierCue, Gesture> gestures)
        {
            idleSuit = idle;
            movingSuit = moving;
            sourceRig = rig;
            cashier = idle.transform;
            this.gestures = gestures;

            // Skeleton bones by exact name; if two bones share a name, the last one wins.
            Dictionary<string, Transform> source = new Dictionary<string, Transform>(StringComparer.Ordinal);
            foreach (Transform bone in rig.GetComponentsInChildren<Transform>(true))
                source[bone.name] = bone;

            var mapped = new List<Bone>();
            foreach (Transform target in moving.GetComponentsInChildren<Transform>(true))
            {
                // Only bones named with these prefixes are driven; all other suit bones keep their
                // own pose.
                if (!(target.name.StartsWith("spine.", StringComparison.Ordinal)
                    || target.name.StartsWith("shoulder.", StringComparison.Ordinal)
                    || target.name.StartsWith("arm.", StringComparison.Ordinal)
                    || target.name.StartsWith("hand.", StringComparison.Ordinal)
                    || target.name.StartsWith("finger", StringComparison.Ordinal)))
                    continue;
                if (!source.TryGetValue(target.name, out Transform sourced))
                    continue;
                mapped.Add(new Bone
                {
                    Source = sourced,
                    Target = target,
                    Idle = Quaternion.Inverse(cashier.rotation) * target.rotation
                });
            }
            // Caught in TryCreate, which destroys the skeleton.
            if (mapped.Count == 0)
                throw new InvalidOperationException("No matching suit bones.");
            bones = mapped.ToArray();

            Animator animator = rig.GetComponent<Animator>();
            if (!animator)
                animator = rig.AddComponent<Animator>();
            // No controller: the playable output alone drives the skeleton, without root motion or
            // events.
            animator.runtimeAnimatorController = null;
            animator.avatar = avatar;
            animator.applyRootMotion = false;
            animator.fireEvents = false;
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;

            graph = PlayableGraph.Create("Cashier emotes");
            // Manual mode: the graph advances only through SetTime and Evaluate in UpdatePose.
            graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
            output = AnimationPlayableOutput.Create(graph, "Cashier", animator);
            graph.Play();
        }

        /// <summary>
        /// Ignored when the cue has no gesture, the suit is gone or the graph is invalid. A running
        /// Purchase gesture blocks other cues but a new Purchase restarts it. The current pose
        /// becomes the starting point for the blend.
        /// </summary>
        internal void Play(CashierCue next)
        {
            if (!gestures.TryGetValue(next, out Gesture gesture) || !movingSuit || !graph.IsValid())
                return;
            if (current != null && cue == CashierCue.Purchase && next != CashierCue.Purchase)
                return;

            // Written through the array index because Bone is a struct; a foreach variable would
            // be a copy.
            for (int index = 0; index < bones.Length; index++)
                bones[index].BeforeGesture = Quaternion.Inverse(cashier.rotation) * bones[index].Target.rotation;
            current = gesture;
            cue = next;
            started = Time.unscaledTime;
            playingLoop = false;
            SwitchClip(gesture.Start);
        }

        /// <summary>
        /// Example: Start 1 s, Loop 2 s, so Duration is 3 s. At age 0.1 the enter weight is
        /// SmoothStep at 0.5, i.e. 0.5. At 1.5 the loop plays at 0.5 s. At 2.9 the exit weight is
        /// 0.5, and from 3.0 the rest pose returns.
        /// </summary>
        internal void UpdatePose()
        {
            if (current == null || !movingSuit)
                return;
            float age = Time.unscaledTime - started;
            // Restores each bone's rest rotation, shows the idle model again and clears cue so a
            // finished Purchase no longer blocks other cues.
            if (age >= current.Duration)
            {
                foreach (Bone bone in bones)
                    bone.Target.rotation = cashier.rotation * bone.Idle;
                idleSuit.enabled = true;
                movingSuit.enabled = false;
                current = null;
                cue = 0;
                return;
            }

            bool loop = current.Loop && age >= current.Start.length;
            if (loop != playingLoop)
            {
                playingLoop = loop;
                SwitchClip(loop ? current.Loop : current.Start);
            }
            // Loop time counts from the end of the Start clip.
            playable.SetTime(loop ? age - current.Start.length : age);
            graph.Evaluate();

            float enter = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / BlendTime));
            float exit = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(1f - (current.Duration - age) / BlendTime));
            foreach (Bone bone in bones)
            {
                Quaternion before = cashier.rotation * bone.BeforeGesture;
                Quaternion after = cashier.rotation * bone.Idle;
                // Blends from the pre-gesture pose toward the animated skeleton, then toward rest
                // as the exit weight rises.
                Quaternion value = Quaternion.Slerp(before, bone.Source.rotation, enter);
                bone.Target.rotation = Quaternion.Slerp(value, after, exit);
            }
            movingSuit.enabled = true;
            idleSuit.enabled = false;
        }

        /// <summary>
        /// The new playable is connected before the old one is destroyed. On the first call the
        /// default playable is invalid and is skipped.
        /// </summary>
        private void SwitchClip(AnimationClip clip)
        {
            AnimationClipPlayable old = playable;
            playable = AnimationClipPlayable.Create(graph, clip);
            playable.SetApplyFootIK(false);
            output.SetSourcePlayable(playable);
            if (old.IsValid())
                graph.DestroyPlayable(old);
        }

        /// <summary>
        /// Destroys the graph and skeleton; the suit renderers are left as they are.
        /// </summary>
        public void Dispose()
        {
            if (graph.IsValid())
                graph.Destroy();
            if (sourceRig)
                UnityEngine.Object.Destroy(sourceRig);
        }

        private struct Bone
        {
            internal Transform Source;
            internal Transform Target;
            internal Quaternion Idle;
            internal Quaternion BeforeGesture;
        }

        private sealed class Gesture
        {
            internal AnimationClip Start;
            internal AnimationClip Loop;
            /// <summary>
            /// Length of Start plus Loop, or just Start when there is no Loop.
            /// </summary>
            internal float Duration => Start.length + (Loop ? Loop.length : 0f);
        }
    }
}
