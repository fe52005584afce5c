/*
 * Drives a cashier figure's gestures with animation clips and a skeleton read by reflection from
 * another loaded plugin, and adds Harmony prefixes on the player controller. TryCreate builds
 * CashierEmotes once. Play starts a cue, and UpdatePose must then run every frame to advance the
 * clip, blend the suit bones and restore the idle suit when the gesture ends. Dispose releases the
 * graph and the rig. The prefixes ask the shop plugin whether chalk or the hiding bin should take
 * scroll, click, interact, crouch or jump input, and CrewGrades packs a small grade per player
 * into three bitmasks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace ZabkowySklep
{
    // Plays TooManyEmotes gestures on a separate skeleton and copies the resulting rotations onto
    // the cashier suit's matching upper-body bones by name. The moving suit is shown while a
    // gesture plays; the idle suit returns afterwards.
    internal sealed class CashierEmotes : IDisposable
    {
        internal const string ModId = "FlipMods.TooManyEmotes";
        private const BindingFlags StaticFields = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
        /// <summary>
        /// Seconds used both for blending into a gesture at its start and for blending back to idle
        /// at its end.
        /// </summary>
        private const float BlendTime = 0.2f;

        private readonly MeshRenderer idleSuit;
        private readonly SkinnedMeshRenderer movingSuit;
        private readonly GameObject sourceRig;
        private readonly Transform cashier;
        private readonly Bone[] bones;
        private readonly Dictionary<CashierCue, Gesture> gestures;
        private readonly PlayableGraph graph;
        private readonly AnimationPlayableOutput output;
        private AnimationClipPlayable playable;
        private Gesture current;
        private CashierCue cue;
        private float started;
        private bool playingLoop;

        /// <summary>
        /// Returns null without logging when the emotes plugin is absent or its fields are missing.
        /// On any exception, including the constructor's no-matching-bones error, it logs and
        /// returns null.
        /// </summary>
        internal static CashierEmotes TryCreate(ShopPlugin plugin, MeshRenderer idle, SkinnedMeshRenderer moving)
        {
            // Unity's implicit bool treats a destroyed plugin instance as false, so that case also
            // returns null.
            if (!Chainloader.PluginInfos.TryGetValue(ModId, out var info) || !info.Instance) return null;
            GameObject instance = null;
            try
            {
                Type emotes = info.Instance.GetType();
                var rigPrefab = emotes.GetField("humanoidSkeletonPrefab", StaticFields)?.GetValue(null) as GameObject;
                var avatar = emotes.GetField("humanoidAvatar", StaticFields)?.GetValue(null) as Avatar;
                var catalog = emotes.Assembly.GetType("TooManyEmotes.EmotesManager")?.GetField("allUnlockableEmotesDict", StaticFields)?.GetValue(null) as IDictionary;
                if (!rigPrefab || !avatar || catalog == null) return null;
                var gestures = new Dictionary<CashierCue, Gesture>();
                LoadGesture(gestures, catalog, CashierCue.Welcome, "hello_friend");
                LoadGesture(gestures, catalog, CashierCue.Purchase, "cheer");
                LoadGesture(gestures, catalog, CashierCue.Idle, "dust_off_hands");
                if (gestures.Count == 0) return null;
                // The rig is parented to the idle suit with a reset local pose, so it follows the
                // cashier and its world bone rotations can be copied straight onto the suit.
                instance = UnityEngine.Object.Instantiate(rigPrefab, idle.transform, false);
                instance.name = "TooManyEmotes animation rig";
                instance.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
                instance.SetActive(true);
                return new CashierEmotes(idle, moving, instance, avatar, gestures);
            }
            catch (Exception exception)
            {
                if (instance) UnityEngine.Object.Destroy(instance);
                plugin.DebugMessage("Could not prepare cashier emotes. " + exception.Message);
                return null;
            }
        }

        /// <summary>
        /// Adds a gesture only when the entry has a start clip with a positive length; the loop
        /// clip is optional and may stay null.
        /// </summary>
        private static void LoadGesture(Dictionary<CashierCue, Gesture> gestures, IDictionary catalog, CashierCue cue, string name)
        {
            var emote = catalog[name];
            if (emote == null) return;
            var type = emote.GetType();
            var start = type.GetField("animationClip")?.GetValue(emote) as AnimationClip;
            var loop = type.GetField("transitionsToClip")?.GetValue(emote) as AnimationClip;
            if (start && start.length > 0f) gestures.Add(cue, new Gesture { Start = start, Loop = loop });
        }

        private CashierEmotes(MeshRenderer idle, SkinnedMeshRenderer moving, GameObject rig, Avatar avatar, Dictionary<CashierCue, Gesture> gestures)
        {
            idleSuit = idle;
            movingSuit = moving;
            sourceRig = rig;
            cashier = idle.transform;
            this.gestures = gestures;

            var rigBones = new Dictionary<string, Transform>(StringComparer.Ordinal);
            foreach (var transform in rig.GetComponentsInChildren<Transform>(true))
                rigBones[transform.name] = transform;
            var matched = new List<Bone>();
            // Only suit bones with these upper-body prefixes are driven; this class never writes
            // any other suit bone.
            foreach (var suitBone in moving.GetComponentsInChildren<Transform>(true))
            {
                if (!(suitBone.name.StartsWith("spine.", StringComparison.Ordinal)
                    || suitBone.name.StartsWith("shoulder.", StringComparison.Ordinal)
                    || suitBone.name.StartsWith("arm.", StringComparison.Ordinal)
                    || suitBone.name.StartsWith("hand.", StringComparison.Ordinal)
                    || suitBone.name.StartsWith("finger", StringComparison.Ordinal))) continue;
                // Idle is stored relative to the cashier's rotation, so the rest pose stays
                // correct after the cashier turns; UpdatePose multiplies it back by the current
                // rotation.
                if (rigBones.TryGetValue(suitBone.name, out var source))
                    matched.Add(new Bone { Source = source, Target = suitBone, Idle = Quaternion.Inverse(cashier.rotation) * suitBone.rotation });
            }
            if (matched.Count == 0) throw new InvalidOperationException("No matching suit bones.");
            bones = matched.ToArray();

            var animator = rig.GetComponent<Animator>();
            if (!animator) animator = rig.AddComponent<Animator>();
            animator.runtimeAnimatorController = null;
            animator.avatar = avatar;
            animator.applyRootMotion = false;
            animator.fireEvents = false;
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            graph = PlayableGraph.Create("Cashier emotes");
            // In manual mode the graph never advances on its own; UpdatePose sets the clip time
            // and calls Evaluate each frame.
            graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
            output = AnimationPlayableOutput.Create(graph, "Cashier", animator);
            graph.Play();
        }

        /// <summary>
        /// Starts or restarts the gesture for a cue and blends in from the bones' current pose,
        /// even when that pose comes from an unfinished gesture.
        /// </summary>
        internal void Play(CashierCue next)
        {
            // Does nothing for a cue without a loaded gesture, after the moving suit is destroyed,
            // or once Dispose has destroyed the graph.
            if (!gestures.TryGetValue(next, out var gesture) || !movingSuit || !graph.IsValid()) return;
            // A running purchase gesture is not interrupted by other cues.
            if (current != null && cue == CashierCue.Purchase && next != CashierCue.Purchase) return;
            // Captures each bone's current rotation in cashier space as the start of the blend;
            // Bone is a struct, so the write must go through the array index.
            for (int i = 0; i < bones.Length; i++)
                bones[i].BeforeGesture = Quaternion.Inverse(cashier.rotation) * bones[i].Target.rotation;
            current = gesture;
            cue = next;
            started = Time.unscaledTime;
            playingLoop = false;
            SwitchClip(gesture.Start);
        }

        /// <summary>
        /// Example: with a 1.5 s start clip and a 2 s loop clip, Duration is 3.5 s. At 2.0 s the
        /// loop clip plays at time 0.5, and at 3.5 s the bones snap to idle. The loop clip plays
        /// once, not repeatedly.
        /// </summary>
        internal void UpdatePose()
        {
            if (current == null || !movingSuit) return;
            float elapsed = Time.unscaledTime - started;
            if (elapsed >= current.Duration)
            {
                for (int i = 0; i < bones.Length; i++)
                    bones[i].Target.rotation = cashier.rotation * bones[i].Idle;
                idleSuit.enabled = true;
                movingSuit.enabled = false;
                current = null;
                cue = default;
                return;
            }
            bool loop = current.Loop && elapsed >= current.Start.length;
            if (loop != playingLoop)
            {
                playingLoop = loop;
                SwitchClip(loop ? current.Loop : current.Start);
            }
            playable.SetTime(loop ? elapsed - current.Start.length : elapsed);
            graph.Evaluate();
            // Both weights ramp with SmoothStep over BlendTime. With Duration 3 s, enter is 0.5 at
            // 0.1 s, and leave is 0.5 at 2.9 s, since 1 - 0.1 / 0.2 = 0.5.
            float enter = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / BlendTime));
            float leave = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(1f - (current.Duration - elapsed) / BlendTime));
            for (int i = 0; i < bones.Length; i++)
            {
                var bone = bones[i];
                var before = cashier.rotation * bone.BeforeGesture;
                var gesture = bone.Source.rotation;
                var inIdle = cashier.rotation * bone.Idle;
                // Blends from the pre-gesture pose toward the rig's animated rotation, then blends
                // that result toward idle.
                var posed = Quaternion.Slerp(before, gesture, enter);
                bone.Target.rotation = Quaternion.Slerp(posed, inIdle, leave);
            }
            movingSuit.enabled = true;
            idleSuit.enabled = false;
        }

        /// <summary>
        /// Connects the new clip to the output before destroying the previous playable, so the
        /// output never points at a destroyed one.
        /// </summary>
        private void SwitchClip(AnimationClip clip)
        {
            var previous = playable;
            playable = AnimationClipPlayable.Create(graph, clip);
            playable.SetApplyFootIK(false);
            output.SetSourcePlayable(playable);
            if (previous.IsValid()) graph.DestroyPlayable(previous);
        }

        public void Dispose()
        {
            if (graph.IsValid()) graph.Destroy();
            if (sourceRig) UnityEngine.Object.Destroy(sourceRig);
        }

        private sealed class Gesture
        {
            internal AnimationClip Start;
            internal AnimationClip Loop;
            internal float Duration => Start.length + (Loop ? Loop.length : 0f);
        }

        private struct Bone
        {
            internal Transform Source, Target;
            internal Quaternion Idle, BeforeGesture;
        }
    }

    // Lets an active chalk hold consume mouse scrolling and item activation input.
    [HarmonyPatch]
    internal static class ChalkInputPatches
    {
        /// <summary>
        /// A Harmony prefix that returns false skips the game's handler. Each prefix here returns
        /// false only when the shop plugin reports true; with no plugin instance the original runs.
        /// </summary>
        [HarmonyPatch(typeof(PlayerControllerB), "ScrollMouse_performed")]
        [HarmonyPrefix]
        private static bool Scroll(PlayerControllerB __instance, UnityEngine.InputSystem.InputAction.CallbackContext __0)
        {
            return !(__0.control?.device is UnityEngine.InputSystem.Mouse) || ShopPlugin.Instance?.ChalkConsumesScroll(__instance) != true;
        }

        [HarmonyPatch(typeof(PlayerControllerB), "ActivateItem_performed")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.VeryHigh)]
        private static bool Click(PlayerControllerB __instance, UnityEngine.InputSystem.InputAction.CallbackContext __0)
        {
            return ShopPlugin.Instance?.ConsumeChalkClick(__instance, __0) != true;
        }

        [HarmonyPatch(typeof(PlayerControllerB), "ActivateItem_canceled")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.VeryHigh)]
        private static bool Release(PlayerControllerB __instance, UnityEngine.InputSystem.InputAction.CallbackContext __0)
        {
            // The release handler reuses the click handler, so ConsumeChalkClick receives both the
            // performed and the canceled context.
            return Click(__instance, __0);
        }
    }

    /// <summary>
    /// Stores a grade from 0 to 4 per player. Present marks the player, and Low and High hold grade
    /// minus one in two bits. Example: grade 3 stores 2, so only High is set, and GradeFor returns
    /// 1 + 0 + 2 = 3.
    /// </summary>
    internal struct CrewGrades
    {
        internal ulong Present, Low, High;

        internal void Add(PlayerControllerB player, byte grade)
        {
            if (grade == 0) return;
            var bit = BagInventory.Bit(player);
            // Bits are only ever set, so a player should be added once: adding grades 2 and 3 for
            // the same player reads back 4. Grade 5 wraps and reads back as 1.
            Present |= bit;
            if ((grade - 1 & 1) != 0) Low |= bit;
            if ((grade - 1 & 2) != 0) High |= bit;
        }

        internal byte GradeFor(PlayerControllerB player)
        {
            var bit = BagInventory.Bit(player);
            return (Present & bit) == 0 ? (byte)0 : (byte)(1 + ((Low & bit) == 0 ? 0 : 1) + ((High & bit) == 0 ? 0 : 2));
        }
    }

    [HarmonyPatch]
    internal static class DumpsterPatches
    {
        [HarmonyPatch(typeof(PlayerControllerB), "Interact_performed")]
        [HarmonyPrefix]
        private static bool HandleExit(PlayerControllerB __instance)
        {
            return ShopPlugin.Instance?.HandleDumpsterInteract(__instance) != true;
        }

        [HarmonyPatch(typeof(PlayerControllerB), "Crouch")]
        [HarmonyPrefix]
        private static bool StayCrouched(PlayerControllerB __instance, bool __0)
        {
            // A call with a true argument always runs; a false call is skipped for the local bin
            // occupant, so they stay crouched.
            return __0 || ShopPlugin.Instance?.IsLocalDumpsterOccupant(__instance) != true;
        }

        [HarmonyPatch(typeof(PlayerControllerB), "Jump_performed")]
        [HarmonyPrefix]
        private static bool StayInBin(PlayerControllerB __instance)
        {
            return ShopPlugin.Instance?.IsLocalDumpsterOccupant(__instance) != true;
        }
    }
}
