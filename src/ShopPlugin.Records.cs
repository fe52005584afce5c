/*
 * Declares small data holders nested in the plugin class: per-player pose timing and changed
 * bones, bone rotation records, cookie jump bookkeeping, chalk marks, purchase replies, and the
 * record of a tool use with its outcome. They hold data and have no behaviour of their own.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using LethalCompanyInputUtils.Api;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

namespace ZabkowySklep;

public sealed partial class ShopPlugin : BaseUnityPlugin {
    private sealed partial class CrewPose {
        /// <summary>
        /// Starts with room for eight entries and grows if more are added.
        /// </summary>
        internal readonly List<BoneRotation> ChangedBones = new(8);
        internal readonly Dictionary<HumanBodyBones, Transform> Bones = new();
        /// <summary>
        /// Negative infinity marks a pose event that has not happened yet, so the time elapsed
        /// since it (now minus this value) comes out as positive infinity until the field is set.
        /// </summary>
        internal float DodgeStart = float.NegativeInfinity;
        internal float JumpStart = float.NegativeInfinity;
        internal float JumpLand = float.NegativeInfinity;
    }

    /// <summary>
    /// Pairs a bone with both the rotation it had before and the rotation written to it.
    /// </summary>
    private struct BoneRotation {
        internal Transform Bone;
        internal Quaternion Previous;
        internal Quaternion Applied;
    }

    /// <summary>
    /// Byte-backed, so a phase takes one byte.
    /// </summary>
    private enum CookieJumpPhase : byte {
        Landed,
        Started,
        Cancelled
    }

    private sealed class PendingCookieJump {
        internal AbilityCharges Charges;
        internal double Ticket;
        internal double Deadline;
        internal bool Started;
    }

    private struct ChalkMark {
        internal int Id;
        internal Vector3 Position;
        internal Vector3 Normal;
        internal Vector3 Up;
    }

    private struct OrderReply {
        internal ulong Sequence;
        internal PurchaseResult Result;
    }

    /// <summary>
    /// None is the zero value, so a default ToolCast reports None until Outcome is set.
    /// </summary>
    private enum ToolOutcome : byte {
        None,
        NoLooseScrap,
        InvalidBattery,
        NoCreature,
        AlreadyGripping,
        BlockedDodge,
        NoSodaLanding,
        FullHealth,
        FullBattery
    }

    /// <summary>
    /// Grade and UsesLeft are bytes, so they range from 0 to 255.
    /// </summary>
    private struct ToolCast {
        internal ProductId Product;
        internal ulong Caster;
        internal ulong Target;
        internal Vector3 Start;
        internal Vector3 End;
        internal Vector3 Impact;
        internal Vector3 Rest;
        internal float ImpactAt;
        internal double Time;
        internal double EndsAt;
        internal byte Grade;
        internal byte UsesLeft;
        internal ToolOutcome Outcome;
    }

    private struct ToolMarker {
        internal ulong Enemy;
        internal double Until;
    }
}
