// Stand-in for the TooManyEmotes mod (FlipMods.TooManyEmotes), presented by the example for
// `emotes`: on loading it holds, as the mod does from its asset bundle, a humanoid skeleton with
// the suit rig's bone names, its avatar, and the emotes the shop's cashier plays, each with its
// clip and the clip it goes on to (none here for hello_friend and dust_off_hands).
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace TooManyEmotes
{
    [BepInPlugin("FlipMods.TooManyEmotes", "TooManyEmotes", "2.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public static GameObject humanoidSkeletonPrefab;
        public static Avatar humanoidAvatar;

        void Awake()
        {
            var skeleton = new GameObject("HumanoidSkeleton", typeof(Animator));
            SuitRig.Build(skeleton.transform);
            humanoidSkeletonPrefab = GameObject.Prefab(skeleton);
            humanoidAvatar = SuitRig.Humanoid;
            EmotesManager.allUnlockableEmotesDict.Clear();
            EmotesManager.Add("hello_friend", 2f, null);
            EmotesManager.Add("cheer", 1.5f, new AnimationClip { name = "cheer_loop", length = 1f });
            EmotesManager.Add("dust_off_hands", 1.2f, null);
        }
    }

    public static class EmotesManager
    {
        public static Dictionary<string, UnlockableEmote> allUnlockableEmotesDict = new Dictionary<string, UnlockableEmote>();

        internal static void Add(string name, float length, AnimationClip next) =>
            allUnlockableEmotesDict[name] = new UnlockableEmote { emoteName = name, animationClip = new AnimationClip { name = name, length = length }, transitionsToClip = next };
    }

    public class UnlockableEmote
    {
        public string emoteName;
        public AnimationClip animationClip, transitionsToClip;
    }
}
