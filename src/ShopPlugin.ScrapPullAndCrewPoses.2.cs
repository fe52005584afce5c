/*
 * Animates crew poses and carries the shop's client–server messages. Each pose in crewPoses drives
 * a two-bone arm reach that brings a food prop to the head, plus dodge and jump leg bends, all
 * timed from stored timestamps; the pose is undone and removed once nothing is left to play. For
 * the shop, a client polls the server for its status, and SendBasketAction sends one numbered
 * order at a time, resending it until answered. The server ignores stale order numbers, applies
 * each new one once and answers with a status that carries the order's result. The host skips
 * messaging and calls its own handlers directly; BindMessages must run before any of these sends
 * work.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using LethalCompanyInputUtils;
using LethalCompanyInputUtils.Api;
using Saltanis.Economy;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using Unity.Netcode;

namespace ZabkowySklep;

public sealed partial class ShopPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Works from the timestamps stored in the player's pose. When the pose's state no longer
    /// permits animation, it is skipped for that call but not dropped; the pose is dropped only
    /// when the player leaves control, dies or the moon can't be drawn on, or when every timed
    /// effect has run out.
    /// </summary>
    internal void UpdateCrewPose(PlayerControllerB player)
    {
        if (!crewPoses.TryGetValue(player, out var pose)) return;
        // Restores the bones before dropping the pose, so no bent limb is left behind.
        if (!CanDrawOnMoon || !player.isPlayerControlled || player.isPlayerDead)
        {
            RemoveCrewPose(player, pose);
            return;
        }
        var animator = player.playerBodyAnimator;
        // Any other animation that owns the body, such as ladders, vehicles, jetpacks, special
        // interactions or freezing, makes the pose invalid. Invalid poses still let their timers
        // run out.
        var valid = animator && (animator.isHuman || player.thisPlayerModel) &&
            !player.inSpecialInteractAnimation && !player.inVehicleAnimation &&
            !player.isClimbingLadder && !player.jetpackControls && !IsFrozen(player);
        if (pose.Prop)
        {
            // Progress is the fraction of TossDuration elapsed since UseStart; once it reaches 1
            // the prop is destroyed.
            var progress = (Time.time - pose.UseStart) / TossDuration;
            if (progress >= 1f || player.twoHanded || !valid)
            {
                UnityEngine.Object.Destroy(pose.Prop);
                pose.Prop = null;
            }
            else
                AnimateCrewConsumption(player, pose, progress);
        }
        var dodge = Time.time - pose.DodgeStart;
        var land = Time.time - pose.JumpLand;
        if (valid)
        {
            // The dodge window is a fixed 0.5 s, whatever DodgeDuration is. After it ends, the
            // jump/landing branch can run instead.
            if (dodge < .5f)
            {
                var progress = Mathf.Clamp01(dodge / DodgeDuration);
                // Before DodgeDuration this elapsed value is negative and Pulse returns 0. For
                // example, at DodgeDuration + .12 s the pulse peaks at 1 and adds 20 degrees of
                // landing crouch.
                var ground = Pulse(dodge - DodgeDuration, .24f);
                var bend = Mathf.Sin(progress * Mathf.PI);
                // DodgeSide signs the asymmetry, so one leg bends by bend plus 17 × sin and the
                // other by bend minus it.
                AnimateLegs(player, pose, bend * 25f + ground * 20f, bend * 17f * pose.DodgeSide);
                // PlayedDodgeLanding makes the landing sound play once per dodge instead of on
                // every call after DodgeDuration.
                if (dodge >= DodgeDuration && !pose.PlayedDodgeLanding)
                {
                    pose.PlayedDodgeLanding = true;
                    PlayLanding(player);
                }
            }
            else if (pose.Jumping || land < .31f)
            {
                // The jump bend rises and falls over TossDuration from JumpStart. The landing
                // crouch rises and falls over 0.31 s from JumpLand, so both can overlap.
                var jump = pose.Jumping ? Pulse(Time.time - pose.JumpStart, TossDuration) : 0f;
                AnimateLegs(player, pose, jump * 31f + Pulse(land, .31f) * 27f, jump * 8f);
            }
        }
        // The pose is removed once the prop is gone and the dodge and landing windows are over. A
        // Jumping flag older than 8 s no longer keeps it alive.
        if (!pose.Prop && dodge >= .5f && land >= .31f && (!pose.Jumping || Time.time - pose.JumpStart > 8f))
            RemoveCrewPose(player, pose);
    }
    /// <summary>
    /// Returns 0 at the start and 1 at the midpoint, then 0 again at the end and afterwards;
    /// negative elapsed time clamps to 0. For example, elapsed .155 over .31 gives sin(0.5π) = 1.
    /// </summary>
    private static float Pulse(float elapsed, float duration) =>
        Mathf.Sin(Mathf.Clamp01(elapsed / duration) * Mathf.PI);
    private static void AnimateCrewConsumption(PlayerControllerB player, CrewPose pose, float progress)
    {
        // Uses Unity's object-to-bool test: with an object held server-side the left arm reaches,
        // otherwise the right.
        var left = (bool)player.currentlyHeldObjectServer;
        var upper = pose.Bone(player, left ? HumanBodyBones.LeftUpperArm : HumanBodyBones.RightUpperArm,
            left ? "arm.L_upper" : "arm.R_upper");
        var lower = pose.Bone(player, left ? HumanBodyBones.LeftLowerArm : HumanBodyBones.RightLowerArm,
            left ? "arm.L_lower" : "arm.R_lower");
        var hand = pose.Bone(player, left ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand,
            left ? "hand.L" : "hand.R");
        var mouth = player.playerGlobalHead
            ? player.playerGlobalHead
            : pose.Bone(player, HumanBodyBones.Head, "spine.004");
        // Any missing bone or head reference skips the whole frame, including the prop placement.
        if (!upper || !lower || !hand || !mouth) return;
        var body = player.transform;
        // Sin makes the blend go 0→1→0 across the use, and SmoothStep softens its ends. At
        // progress 0.5 the arm is fully on target.
        var eased = Mathf.SmoothStep(0f, 1f, Mathf.Sin(progress * Mathf.PI));
        var side = left ? -1f : 1f;
        // The target sits 0.24 forward and 0.12 below the head, shifted 0.09 toward the reaching
        // arm's side.
        var target = mouth.position + body.forward * .24f - body.up * .12f + body.right * (.09f * side);
        var shoulder = upper.position;
        var upperLength = Vector3.Distance(shoulder, lower.position);
        var lowerLength = Vector3.Distance(lower.position, hand.position);
        var shoulderToTarget = (target - shoulder).normalized;
        // The reach is solved only for non-degenerate segments. A zero shoulder-to-target vector
        // normalizes to zero and fails the sqrMagnitude test, so the arm keeps its animation and
        // only the prop is moved.
        if (upperLength > .03f && lowerLength > .03f && shoulderToTarget.sqrMagnitude > .5f)
        {
            // The distance is clamped so a triangle with the two segment lengths always exists.
            // For example, segments of .3 and .25 allow distances from .06 to .54.
            var distance = Mathf.Clamp(Vector3.Distance(shoulder, target),
                Mathf.Abs(upperLength - lowerLength) + .01f,
                upperLength + lowerLength - .01f);
            // By the law of cosines this is how far along the reach line the elbow lies. For .3,
            // .25 and distance .4: (.09 + .16 − .0625) / .8 ≈ .234, with elbow offset √(.09 −
            // .055) ≈ .187.
            var along = (upperLength * upperLength + distance * distance - lowerLength * lowerLength)
                / (2f * distance);
            // The elbow is pushed out to the arm's side and slightly down, perpendicular to the
            // reach line.
            var outward = Vector3.ProjectOnPlane(body.right * side - body.up * .42f, shoulderToTarget).normalized;
            var elbow = shoulder + shoulderToTarget * along +
                outward * Mathf.Sqrt(Mathf.Max(0f, upperLength * upperLength - along * along));
            // Each rotation turns the current bone direction onto the solved one, blended by
            // eased.
            pose.Rotate(upper, Quaternion.FromToRotation(lower.position - shoulder, elbow - shoulder) * upper.rotation, eased);
            pose.Rotate(lower, Quaternion.FromToRotation(hand.position - lower.position, shoulder + shoulderToTarget * distance - lower.position) * lower.rotation, eased);
        }
        // Energy products tilt back by up to 67 degrees as the blend peaks; other foods turn 44
        // degrees toward the body's centre line and pitch by up to 20 degrees.
        var grip = body.rotation * (pose.Food == ProductId.Energy
            ? Quaternion.Euler(-8f - eased * 59f, 0f, 13f * side)
            : Quaternion.Euler(eased * 20f, -44f * side, 9f));
        pose.Prop.transform.SetPositionAndRotation(
            hand.position + grip * new Vector3(0f, .027f, .055f),
            grip);
        pose.Prop.transform.localScale = Vector3.one * .81f;
        // The prop is shown only once the first pose has been applied to it.
        if (!pose.Prop.activeSelf) pose.Prop.SetActive(true);
    }
    private static void AnimateLegs(PlayerControllerB player, CrewPose pose, float bend, float asymmetry)
    {
        // Both legs bend about the body's right axis, so the bend is a forward/back fold.
        var axis = player.transform.right;
        RotateLeg(pose, pose.Bone(player, HumanBodyBones.LeftUpperLeg, "thigh.L"),
            pose.Bone(player, HumanBodyBones.LeftLowerLeg, "shin.L"), axis, bend + asymmetry);
        RotateLeg(pose, pose.Bone(player, HumanBodyBones.RightUpperLeg, "thigh.R"),
            pose.Bone(player, HumanBodyBones.RightLowerLeg, "shin.R"), axis, bend - asymmetry);
    }
    private static void RotateLeg(CrewPose pose, Transform upper, Transform lower,
        Vector3 axis, float bend)
    {
        // Bends under 0.15 degrees are skipped and the leg bones are not touched.
        if (!upper || !lower || Mathf.Abs(bend) < .15f) return;
        // The shin turns 1.45 times the thigh's angle in the opposite direction. For example, a
        // 20-degree bend gives −20 at the thigh and 29 at the shin.
        pose.Rotate(upper, Quaternion.AngleAxis(-bend, axis) * upper.rotation, 1f);
        pose.Rotate(lower, Quaternion.AngleAxis(bend * 1.45f, axis) * lower.rotation, 1f);
    }
    private static void PlayLanding(PlayerControllerB player)
    {
        var round = StartOfRound.Instance;
        // Plays the game's soft ground-hit clip at volume 0.27, but only when the round, the
        // player's audio source and the clip all exist.
        if (round && player.movementAudio && round.playerHitGroundSoft)
            player.movementAudio.PlayOneShot(round.playerHitGroundSoft, .27f);
    }
    private void RemoveCrewPose(PlayerControllerB player, CrewPose pose)
    {
        pose.Restore();
        if (pose.Prop) UnityEngine.Object.Destroy(pose.Prop);
        crewPoses.Remove(player);
    }
    private void ClearCrewPoses()
    {
        // Restores and destroys every pose before clearing, the same as RemoveCrewPose does for a
        // single player.
        foreach (var pose in crewPoses.Values)
        {
            pose.Restore();
            if (pose.Prop) UnityEngine.Object.Destroy(pose.Prop);
        }
        crewPoses.Clear();
    }
    internal ShopStatus Status => status;
    /// <summary>
    /// True from SendBasketAction until pendingOrder is reset to 0.
    /// </summary>
    internal bool WaitingForOrder => pendingOrder != 0;
    internal string Feedback => feedback;
    private void BindMessages()
    {
        // Returns at once when already bound. When the messaging manager doesn't exist yet, it
        // returns without setting messenger, so a later call can still bind.
        if (messenger != null || network.CustomMessagingManager == null) return;
        messenger = network.CustomMessagingManager;
        // The server listens for client requests; clients listen for server pushes. The last three
        // handlers are registered in both roles.
        if (network.IsServer)
        {
            messenger.RegisterNamedMessageHandler(RequestMessage, ReceiveRequest);
            messenger.RegisterNamedMessageHandler(OrderMessage, ReceiveOrder);
            messenger.RegisterNamedMessageHandler(DumpsterMessage, ReceiveDumpster);
            messenger.RegisterNamedMessageHandler(ChalkRequest, ReceiveChalkRequest);
            messenger.RegisterNamedMessageHandler(FrostRequest, ReceiveFrostRequest);
            messenger.RegisterNamedMessageHandler(ToolRequest, ReceiveToolRequest);
            // Per-client server state is dropped when a client disconnects.
            network.OnClientDisconnectCallback += ForgetClient;
        }
        else
        {
            messenger.RegisterNamedMessageHandler(StatusMessage, ReceiveStatus);
            messenger.RegisterNamedMessageHandler(CashierMessage, ReceiveCashierCue);
            messenger.RegisterNamedMessageHandler(ChalkDrawn, ReceiveChalkMark);
            messenger.RegisterNamedMessageHandler(FrostTargetMessage, ReceiveFrostTarget);
            messenger.RegisterNamedMessageHandler(FrostCastMessage, ReceiveFrostCast);
            messenger.RegisterNamedMessageHandler(ToolCastMessage, ReceiveShopTool);
            messenger.RegisterNamedMessageHandler(PullLandingMessage, ReceivePullLanding);
        }
        messenger.RegisterNamedMessageHandler(GravityPoseMessage, ReceiveGravityPose);
        messenger.RegisterNamedMessageHandler(ShopHealthMessage, ReceiveShopHealth);
        messenger.RegisterNamedMessageHandler(JumpVisualMessage, ReceiveJumpVisual);
    }
    private void UnbindMessages()
    {
        if (messenger == null) return;
        messenger.UnregisterNamedMessageHandler(RequestMessage);
        messenger.UnregisterNamedMessageHandler(OrderMessage);
        messenger.UnregisterNamedMessageHandler(StatusMessage);
        messenger.UnregisterNamedMessageHandler(CashierMessage);
        messenger.UnregisterNamedMessageHandler(DumpsterMessage);
        messenger.UnregisterNamedMessageHandler(ChalkRequest);
        messenger.UnregisterNamedMessageHandler(ChalkDrawn);
        messenger.UnregisterNamedMessageHandler(FrostRequest);
        messenger.UnregisterNamedMessageHandler(FrostTargetMessage);
        messenger.UnregisterNamedMessageHandler(FrostCastMessage);
        messenger.UnregisterNamedMessageHandler(ToolRequest);
        messenger.UnregisterNamedMessageHandler(ToolCastMessage);
        messenger.UnregisterNamedMessageHandler(PullLandingMessage);
        messenger.UnregisterNamedMessageHandler(GravityPoseMessage);
        messenger.UnregisterNamedMessageHandler(ShopHealthMessage);
        messenger.UnregisterNamedMessageHandler(JumpVisualMessage);
        // Unity's bool test skips the unhook when the network manager is already destroyed.
        if (network) network.OnClientDisconnectCallback -= ForgetClient;
        // Clearing messenger lets BindMessages register again later.
        messenger = null;
    }
    private void ResetMessages()
    {
        // Resetting nextRequest and receivedStatus lets the next RequestInitialState ask for a
        // status at once.
        ApplyStatus(default);
        lastStatus.Clear();
        orderReplies.Clear();
        receivedStatus = false;
        nextRequest = 0;
        nextOrder = 0;
        pendingOrder = 0;
        feedback = null;
    }
    private void ForgetClient(ulong client)
    {
        lastStatus.Remove(client);
        orderReplies.Remove(client);
        baskets.Remove(client);
        shopVisitors.Remove(client);
    }
    private void RequestInitialState()
    {
        if (messenger == null || !network.IsConnectedClient) return;
        // An unanswered order is resent with the same sequence every 2 s; the server's sequence
        // check keeps a repeat from being applied twice.
        if (pendingOrder != 0 && Time.unscaledTime - pendingSince >= 2f)
        {
            pendingSince = Time.unscaledTime;
            SendOrder();
            return;
        }
        // Status requests repeat at most every 2 s and stop once a status has been received.
        if (receivedStatus || Time.unscaledTime < nextRequest) return;
        nextRequest = Time.unscaledTime + 2f;
        using FastBufferWriter writer = new FastBufferWriter(1, Unity.Collections.Allocator.Temp);
        // The payload is a single byte, which ReceiveRequest checks by exact length.
        byte request = 1;
        writer.WriteValueSafe(in request);
        messenger.SendNamedMessage(RequestMessage, NetworkManager.ServerClientId, writer);
    }
    private void ReceiveRequest(ulong client, FastBufferReader reader)
    {
        // Drops unknown senders and any payload that isn't exactly one byte.
        if (!network.IsServer || !network.ConnectedClients.ContainsKey(client) ||
            reader.Length - reader.Position != sizeof(byte)) return;
        SendStatus(client, StatusFor(client));
        // Chalk marks and frost are replayed only when the moon can be drawn on.
        if (!CanDrawOnMoon) return;
        foreach (var mark in chalkHistory) SendChalkMark(client, mark);
        SendActiveFrost(client);
    }
    private void ReceiveOrder(ulong client, FastBufferReader reader)
    {
        // The expected size is 8 + 4 + 4 + 1 + 2 + 1 = 20 bytes, the same layout SendOrder writes.
        if (!network.IsServer || !network.ConnectedClients.ContainsKey(client) ||
            reader.Length - reader.Position != sizeof(ulong) + sizeof(uint) +
                sizeof(int) + sizeof(byte) + sizeof(ushort) + sizeof(byte)) return;
        reader.ReadValueSafe(out ulong sequence);
        reader.ReadValueSafe(out uint visit);
        reader.ReadValueSafe(out int cycle);
        reader.ReadValueSafe(out byte action);
        reader.ReadValueSafe(out ushort item);
        reader.ReadValueSafe(out byte level);
        // Sequence 0 means "no order". Real sequences start at 1 because nextOrder is
        // pre-incremented.
        if (sequence != 0)
            EvaluateOrder(client, sequence, visit, cycle, (BasketAction)action, (ProductId)item, level);
    }
    private void EvaluateOrder(ulong client, ulong sequence, uint visit, int cycle,
        BasketAction action, ProductId item, byte level)
    {
        // An older sequence is dropped with no reply. With no stored entry, previous is default,
        // so its Sequence 0 differs from any real order.
        if (orderReplies.TryGetValue(client, out var previous) && sequence < previous.Sequence) return;
        // An equal sequence is a resend: the basket isn't touched again, and the stored result is
        // sent back.
        if (sequence != previous.Sequence)
        {
            previous.Sequence = sequence;
            previous.Result = UpdateBasket(client, visit, cycle, action, item, level);
            orderReplies[client] = previous;
            // The cashier cue plays once per bought order, not on resends.
            if (previous.Result == PurchaseResult.Bought)
                CueCashier(CashierCue.Purchase);
        }
        SendStatus(client, StatusFor(client), previous);
    }
    internal void SendBasketAction(BasketAction action, ProductId item = ProductId.None, byte level = 0)
    {
        // Only one order may be in flight; extra calls while waiting are ignored.
        if (pendingOrder != 0 || !status.HasShop || !network || messenger == null) return;
        pendingOrder = ++nextOrder;
        // Visit, target and the other fields are captured once, so every resend carries the same
        // values.
        pendingVisit = status.Visit;
        pendingTarget = status.Target;
        pendingAction = action;
        pendingProduct = item;
        pendingLevel = level;
        pendingSince = Time.unscaledTime;
        feedback = action == BasketAction.Checkout ? ShopLanguage.T("Checking your order…") : null;
        // The host evaluates its own order directly with its local client id instead of messaging
        // itself.
        if (network.IsServer)
            EvaluateOrder(network.LocalClientId, pendingOrder, pendingVisit, pendingTarget,
                action, item, level);
        else
            SendOrder();
    }
    private void SendOrder()
    {
        using FastBufferWriter writer = new FastBufferWriter(8 + 4 + 4 + 1 + 2 + 1,
            Unity.Collections.Allocator.Temp);
        writer.WriteValueSafe(in pendingOrder);
        writer.WriteValueSafe(in pendingVisit);
        writer.WriteValueSafe(in pendingTarget);
        var action = (byte)pendingAction;
        writer.WriteValueSafe(in action);
        var item = (ushort)pendingProduct;
        writer.WriteValueSafe(in item);
        writer.WriteValueSafe(in pendingLevel);
        messenger.SendNamedMessage(OrderMessage, NetworkManager.ServerClientId, writer);
    }
    private ShopStatus StatusFor(ulong client)
    {
        // Without a player key or campaign, the wallet is null and every wallet-derived value
        // falls back to zero or None.
        var key = PlayerKey(PlayerFromClient(client));
        var wallet = key != null ? campaign?.Find(key) : null;
        // Orders target the next cycle; for example, campaign cycle 3 gives target 4.
        int target = campaign != null ? campaign.Cycle + 1 : 0;
        // A client without a basket gets the default basket value.
        baskets.TryGetValue(client, out var basket);
        var active = wallet != null ? wallet.Active : 0UL;
        var ordered = wallet != null ? wallet.OrdersFor(target) : 0UL;
        var slots = new AbilitySlots(active,
            wallet != null ? wallet.FirstActiveAbility : ProductId.None);
        return new ShopStatus
        {
            HasShop = shopPosition.HasValue,
            Position = shopPosition ?? default,
            Open = OpenForOrders,
            Visit = shopVisit,
            Target = target,
            Basket = basket.Items,
            Balance = CrewWallet.Balance(PlayerFromClient(client)),
            Ordered = ordered,
            Active = active,
            FirstActiveAbility = slots.First,
            FirstOrderedAbility = wallet != null && wallet.OrderCycle == target
                ? wallet.FirstPendingAbility : ProductId.None,
            FirstBasketAbility = basket.FirstAbility,
            FirstUsesLeft = RemainingUses(key, active, slots.First),
            SecondUsesLeft = RemainingUses(key, active, slots.Second),
            SoldOut = stockReady && campaign != null ? campaign.SoldOut : ProductId.None,
            Glow = glowGrades,
            BinPending = PlayerNumber(binPending),
            BinOccupant = PlayerNumber(binOccupant),
            BagOwners = bagOwners,
            RoofScrap = roofScrap && roofScrap.IsSpawned
                ? roofScrap.NetworkObjectId : 0UL,
            RoofScrapValue = roofScrap && roofScrap.IsSpawned ? roofScrap.scrapValue : 0
        };
    }
    /// <summary>
    /// Sends only to clients whose status differs from the last one sent, using lastStatus as the
    /// cache.
    /// </summary>
    private void SendChangedStatus()
    {
        if (messenger == null) return;
        foreach (var client in network.ConnectedClientsIds)
        {
            var current = StatusFor(client);
            if (!lastStatus.TryGetValue(client, out var previous) || !previous.Equals(current))
                SendStatus(client, current);
        }
    }
    private void SendStatus(ulong client, ShopStatus current, OrderReply reply = default,
        long payout = 0)
    {
        // The cache is updated before the local shortcut, so the host's own status is also
        // compared on later changes.
        lastStatus[client] = current;
        if (client == network.LocalClientId)
        {
            HandleStatus(current, reply, payout);
            return;
        }
        using FastBufferWriter writer = new FastBufferWriter(StatusSize, Unity.Collections.Allocator.Temp);
        // This field order is the wire format. ReceiveStatus must read the same fields in the same
        // order, and their sizes must add up to StatusSize.
        writer.WriteValueSafe(in current.HasShop);
        writer.WriteValueSafe(in current.Position);
        writer.WriteValueSafe(in current.Open);
        writer.WriteValueSafe(in current.Visit);
        writer.WriteValueSafe(in current.Balance);
        writer.WriteValueSafe(in current.Target);
        writer.WriteValueSafe(in current.Basket);
        writer.WriteValueSafe(in current.Ordered);
        writer.WriteValueSafe(in current.Active);
        var firstActive = (ushort)current.FirstActiveAbility;
        var firstOrdered = (ushort)current.FirstOrderedAbility;
        var primary = (ushort)current.FirstBasketAbility;
        writer.WriteValueSafe(in firstActive);
        writer.WriteValueSafe(in firstOrdered);
        writer.WriteValueSafe(in primary);
        writer.WriteValueSafe(in current.FirstUsesLeft);
        writer.WriteValueSafe(in current.SecondUsesLeft);
        var sold = (ushort)current.SoldOut;
        writer.WriteValueSafe(in sold);
        writer.WriteValueSafe(in current.Glow.Present);
        writer.WriteValueSafe(in current.Glow.Low);
        writer.WriteValueSafe(in current.Glow.High);
        writer.WriteValueSafe(in current.BinPending);
        writer.WriteValueSafe(in current.BinOccupant);
        writer.WriteValueSafe(in current.BagOwners);
        writer.WriteValueSafe(in current.RoofScrap);
        writer.WriteValueSafe(in current.RoofScrapValue);
        // Plain status pushes carry the default reply, so their sequence is 0 and their payout is
        // 0.
        writer.WriteValueSafe(in reply.Sequence);
        var result = (byte)reply.Result;
        writer.WriteValueSafe(in result);
        writer.WriteValueSafe(in payout);
        messenger.SendNamedMessage(StatusMessage, client, writer);
    }
    private void ReceiveStatus(ulong client, FastBufferReader reader)
    {
        // Accepts only messages from the server that are exactly StatusSize bytes.
        if (client != NetworkManager.ServerClientId || reader.Length - reader.Position != StatusSize) return;
        ShopStatus value = default;
        OrderReply reply = default;
        reader.ReadValueSafe(out value.HasShop);
        reader.ReadValueSafe(out value.Position);
        reader.ReadValueSafe(out value.Open);
        reader.ReadValueSafe(out value.Visit);
        reader.ReadValueSafe(out value.Balance);
        reader.ReadValueSafe(out value.Target);
        reader.ReadValueSafe(out value.Basket);
        reader.ReadValueSafe(out value.Ordered);
        reader.ReadValueSafe(out value.Active);
        reader.ReadValueSafe(out ushort firstActive);
        reader.ReadValueSafe(out ushort firstOrdered);
        reader.ReadValueSafe(out ushort firstBasket);
        reader.ReadValueSafe(out value.FirstUsesLeft);
        reader.ReadValueSafe(out value.SecondUsesLeft);
        // The enums travel as ushort and are cast back after the reads, which keeps the read order
        // intact.
        value.FirstActiveAbility = (ProductId)firstActive;
        value.FirstOrderedAbility = (ProductId)firstOrdered;
        value.FirstBasketAbility = (ProductId)firstBasket;
        reader.ReadValueSafe(out ushort sold);
        value.SoldOut = (ProductId)sold;
        reader.ReadValueSafe(out value.Glow.Present);
        reader.ReadValueSafe(out value.Glow.Low);
        reader.ReadValueSafe(out value.Glow.High);
        reader.ReadValueSafe(out value.BinPending);
        reader.ReadValueSafe(out value.BinOccupant);
        reader.ReadValueSafe(out value.BagOwners);
        reader.ReadValueSafe(out value.RoofScrap);
        reader.ReadValueSafe(out value.RoofScrapValue);
        reader.ReadValueSafe(out reply.Sequence);
        reader.ReadValueSafe(out byte result);
        reader.ReadValueSafe(out long payout);
        // The result byte is cast back to PurchaseResult, and HandleStatus gets the same three
        // values the host passes in directly.
        reply.Result = (PurchaseResult)result;
        HandleStatus(value, reply, payout);
    }
}
