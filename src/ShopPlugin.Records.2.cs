/*
 * Private record types held by the shop plugin: saved bone rotations, per-crew pose timings, chalk
 * marks, order replies, tool casts with their outcome, and timed enemy markers.
 */
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace ZabkowySklep
{
    public sealed partial class ShopPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Pairs a bone with its rotation before a change and the rotation written to it.
        /// </summary>
        private struct BoneRotation
        {
            internal Transform Bone;
            internal Quaternion Previous;
            internal Quaternion Applied;
        }

        private sealed partial class CrewPose
        {
            /// <summary>
            /// Starts with room for 8 entries.
            /// </summary>
            internal readonly List<BoneRotation> ChangedBones = new List<BoneRotation>(8);
            internal readonly Dictionary<HumanBodyBones, Transform> Bones = new Dictionary<HumanBodyBones, Transform>();
            /// <summary>
            /// Negative infinity rather than 0, so the time since these starts is infinite until a
            /// real start is recorded.
            /// </summary>
            internal float DodgeStart = float.NegativeInfinity;
            internal float JumpStart = float.NegativeInfinity;
            internal float JumpLand = float.NegativeInfinity;
        }

        private struct ChalkMark
        {
            internal int Id;
            internal Vector3 Position;
            internal Vector3 Normal;
            internal Vector3 Up;
        }

        private struct OrderReply
        {
            internal ulong Sequence;
            internal PurchaseResult Result;
        }

        private struct ToolCast
        {
            internal ProductId Product;
            internal ulong Caster;
            internal ulong Target;
            internal Vector3 Start;
            internal Vector3 End;
            internal Vector3 Impact;
            internal Vector3 Rest;
            internal float ImpactAt;
            internal double Time;
            internal byte Grade;
            internal byte UsesLeft;
            internal ToolOutcome Outcome;
        }

        /// <summary>
        /// Stored as a byte to match the byte fields beside it in ToolCast.
        /// </summary>
        private enum ToolOutcome : byte
        {
            Used,
            NoLooseScrap,
            InvalidBattery,
            NoCreature,
            AlreadyGripping,
            BlockedDodge,
            NoSodaLanding
        }

        /// <summary>
        /// Enemy id paired with the time until which the marker applies.
        /// </summary>
        private struct ToolMarker
        {
            internal ulong Enemy;
            internal double Until;
        }
    }
}
