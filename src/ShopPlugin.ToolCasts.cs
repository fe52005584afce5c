/*
 * Runs shop ability casts with the host in charge of every result. A caster sends the round seed,
 * product, origin and aim, either to itself when it is the host or to the host as a named message.
 * The host checks the round, the product, the caster's position and grade, and any remaining
 * charge, then works out the geometry and outcome into a ToolCast and spends a charge. It sends
 * that cast back to the caster alone or to every client. Each receiver shows failure tips, starts
 * the effect, and keeps soda, scrap-pull and dodge casts as ToolEffects that UpdateToolEffect
 * advances each frame. When the round seed changes, SetToolLanding throws away all tool state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Linq;
using System.Reflection.Emit;
using Unity.Collections;
using Unity.Netcode;
using Object = UnityEngine.Object;
using UnityEngine;
using HarmonyLib;
using BepInEx;
using GameNetcodeStuff;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;
using TMPro;
using LethalCompanyInputUtils.Api;

namespace ZabkowySklep;

public sealed partial class ShopPlugin : BaseUnityPlugin {
    /// <summary>
    /// A null item fails the property pattern, so an unknown product id counts as not a tool, the
    /// same as Chalk or IceCream.
    /// </summary>
    static bool IsShopTool(Product item) => item is { HasAbility: true } and not { Id: ProductId.Chalk } and not { Id: ProductId.IceCream };

    /// <summary>
    /// The host resolves its own request at once under its local client id. The client write order
    /// here must match the read order in ReceiveToolRequest.
    /// </summary>
    void SubmitTool(ProductId product, Vector3 origin, Vector3 direction) {
        if (network.IsServer) TryUseTool(network.LocalClientId, toolSeed.Value, product, origin, direction);
        else {
            using var request = new FastBufferWriter(ToolRequestSize, Allocator.Temp);
            var seed = toolSeed.Value;
            request.WriteValueSafe(in seed);
            var wireProduct = (ushort)product;
            request.WriteValueSafe(in wireProduct);
            request.WriteValueSafe(in origin);
            request.WriteValueSafe(in direction);
            messenger.SendNamedMessage(ToolRequest, NetworkManager.ServerClientId, request);
        }
    }

    /// <summary>
    /// The caster id comes from the messaging layer, not the payload, so a request can only act for
    /// its sender. Any payload that is not exactly ToolRequestSize is dropped before reading.
    /// </summary>
    void ReceiveToolRequest(ulong client, FastBufferReader reader) {
        if (reader.Length - reader.Position != ToolRequestSize) return;
        reader.ReadValueSafe(out int seed);
        reader.ReadValueSafe(out ushort product);
        reader.ReadValueSafe(out Vector3 origin);
        reader.ReadValueSafe(out Vector3 direction);
        TryUseTool(client, seed, (ProductId)product, origin, direction);
    }

    // The host is the sole authority on ability charges. Clients own the item
    // and animation so gesture input can never stall on the network.
    void TryUseTool(ulong client, int seed, ProductId product, Vector3 origin, Vector3 direction) {
        var item = Product.Find(product);
        // Any failed check drops the request with no reply. A stale seed from an earlier round
        // fails first, before any state is touched.
        if (!network.IsServer || !CanUseShopAbilities || round.randomMapSeed != seed ||
            !IsShopTool(item) || !network.ConnectedClients.ContainsKey(client) || !EnsureCampaign()) return;
        // The seed already equals the round's seed here, so this only clears leftover tool state
        // when the stored seed is from another round.
        SetToolLanding(seed);
        var player = PlayerFromClient(client);
        if (!CanCastShopAbility(player)) return;
        // Checks that the claimed origin is near the player's position as the host sees it. With
        // gravity grip this is a 2.8 m sphere. Otherwise it is under 1.5 m across and under 2.8 m
        // vertically. Example: delta (1, 2, 1) without grip gives planar 2 < 2.25 and |y| 2 < 2.8,
        // so it passes.
        var delta = origin - player.transform.position;
        var gravity = TryGetGravity(client, out _);
        var planar = Vector3.ProjectOnPlane(delta, Vector3.up);
        if (gravity ? delta.sqrMagnitude >= 2.8f * 2.8f :
            planar.sqrMagnitude >= 1.5f * 1.5f || Mathf.Abs(delta.y) >= 1.4f * 2f) return;
        // The aim must be close to unit length, with squared length strictly between .94 and 1.06.
        // A NaN fails both comparisons and is rejected too. The vector is normalised later, before
        // use.
        if (!(direction.sqrMagnitude is > .94f and < 1.06f)) return;
        var playerName = PlayerKey(player);
        if (playerName == null) return;
        // The grade comes from this player's campaign record, or 0 when there is no record. Grade
        // 0 means the player does not own the product, so nothing is sent.
        var grade = item.LevelIn(campaign.Find(playerName)?.Available ?? 0);
        if (grade == 0) return;
        // With spending off there is no pool, and UsesLeft is 254. ApplyTool reads 254 as
        // unlimited and skips the battery bookkeeping.
        var unlimited = !SpendShopUses;
        var time = network.ServerTime;
        var now = time.Time;
        var pool = unlimited ? null : ChargePool(playerName, item, grade);
        var uses = pool == null ? (byte)254 : pool.Available(now);
        // EndsAt starts at now, so a product that sets no duration spends its charge with that
        // value.
        var cast = new ToolCast { Product = product, Caster = client, Grade = grade,
            Time = network.ServerTime.Time, EndsAt = now, Start = origin, UsesLeft = uses };
        // With no charge ready, only the caster gets the reply. UsesLeft is marked 255, which
        // ApplyTool turns into the "No charge ready" tip and nothing else.
        if (uses == 0) {
            cast.UsesLeft = byte.MaxValue;
            SendTool(client, cast);
            return;
        }
        var strength = item.Strength(grade, false);
        direction.Normalize();
        switch (product) {
        case ProductId.Soda:
            // Each caster may have one live decoy at a time, and a second request is dropped
            // silently. EndsAt adds the part of the toss actually flown, the settle time, and the
            // grade's second strength value.
            if (toolEffects.Exists(effect => effect.Cast is { Product: ProductId.Soda } active && active.Caster == client && active.EndsAt > now)) return;
            if (!TryPlaceDecoy(player, direction, ref cast)) cast.Outcome = ToolOutcome.NoSodaLanding;
            else cast.EndsAt = now + cast.ImpactAt * TossDuration + SodaSettleTime + item.Strength(grade, true);
            break;
        case ProductId.Bandages:
            if (!TryFindScrapToPull(player, strength, ref cast)) cast.Outcome = ToolOutcome.NoLooseScrap;
            else cast.EndsAt = now + PullDuration;
            break;
        case ProductId.Gloves:
            // The dodge is horizontal only. A steep aim leaves a planar length under about .89 and
            // is dropped, as is a new dodge while this caster's last one is still running. The
            // start is the host's player position, not the reported origin. A free distance under
            // .65 m is reported as BlockedDodge. EndsAt matches the DodgeDuration + DodgeRecovery
            // window used by IsProtected.
            direction = Vector3.ProjectOnPlane(direction, Vector3.up);
            if (direction.sqrMagnitude < .8f || toolEffects.Exists(effect => effect.Cast is { Product: ProductId.Gloves } active && active.Caster == client && cast.Time < active.EndsAt)) return;
            cast.Start = player.transform.position;
            var dodge = AvailableDodgeDistance(player, direction.normalized, strength);
            if (dodge < .65f) cast.Outcome = ToolOutcome.BlockedDodge;
            cast.End = cast.Start + direction.normalized * dodge; cast.EndsAt = now + DodgeDuration + DodgeRecovery; break;
        case ProductId.Batteries:
            // Only one pending recharge per client is allowed. The held item must be rechargeable
            // and owned by the caster. With a pool, EndsAt becomes infinite before TrySpend, and
            // ReserveBattery records the spent charge afterwards.
            if (pendingBatteries.ContainsKey(client)) return;
            var held = player.currentlyHeldObjectServer;
            if (CanRecharge(held) && held.OwnerClientId == client) {
                cast.Target = held.NetworkObjectId;
                if (held.insertedBattery.charge >= 1) cast.Outcome = ToolOutcome.FullBattery;
                else if (pool != null) cast.EndsAt = double.PositiveInfinity;
            } else cast.Outcome = ToolOutcome.InvalidBattery;
            break;
        case ProductId.HotDog:
            // PrepareHotDog fills in the cast, and a false result is reported to the caster as
            // FullHealth.
            if (!PrepareHotDog(player, origin, direction, strength, ref cast)) cast.Outcome = ToolOutcome.FullHealth;
            break;
        case ProductId.Insoles:
            // A second cast would replace the pending server jump and leak its charge.
            if (pendingCookieJumps.ContainsKey(client)) return;
            // As with batteries, a pooled cast spends with an infinite EndsAt and is recorded by
            // ReserveCookieJump after spending.
            if (pool != null) cast.EndsAt = double.PositiveInfinity;
            break;
        case ProductId.Sparkling:
            // The search range is the grade's second strength value, which is also the range shown
            // in the NoCreature tip. The first strength value sets how long the mark lasts.
            if (!TryMarkCreature(origin, direction, item.Strength(grade, true), out cast.Target)) cast.Outcome = ToolOutcome.NoCreature;
            cast.EndsAt = now + strength; break;
        case ProductId.Chips:
            // A caster who is already gripping gets AlreadyGripping instead of a second grip.
            if (TryGetGravity(client, out _)) cast.Outcome = ToolOutcome.AlreadyGripping;
            cast.EndsAt = now + strength; break;
        case ProductId.Gum:
            cast.EndsAt = now + strength; break;
        }
        // Every failure outcome goes back to the caster before any spending, so a miss never costs
        // a charge.
        if (cast.Outcome != ToolOutcome.None) { SendTool(client, cast); return; }
        if (pool != null) {
            // If the pool refuses to spend, nobody gets a reply. On success UsesLeft is lowered so
            // it shows the charges left after this cast.
            if (!pool.TrySpend(now, cast.EndsAt, now)) return;
            cast.UsesLeft--;
            // Held items can sleep before their delayed reaction. Record the
            // paid charge now so an official recharge cannot destroy it later.
            if (product == ProductId.Insoles) ReserveCookieJump(client, pool, now);
            if (product == ProductId.Batteries) ReserveBattery(client, pool, now);
        }
        // Gum, Batteries and Insoles only change the caster's own state, so only the caster gets
        // them. Every other cast is broadcast so every client plays it.
        if (product is ProductId.Gum or ProductId.Batteries or ProductId.Insoles) SendTool(client, cast);
        else BroadcastTool(cast);
    }

    void BroadcastTool(ToolCast cast) {
        // The host's own id is in this list, so SendTool applies the cast locally for the host.
        foreach (var clientId in network.ConnectedClientsIds) SendTool(clientId, cast);
    }

    /// <summary>
    /// A local recipient applies the cast directly. Otherwise the fields are written in a fixed
    /// order that ReceiveShopTool reads back exactly, in ToolCastSize bytes.
    /// </summary>
    void SendTool(ulong client, ToolCast cast) {
        if (client == network.LocalClientId) ApplyTool(cast);
        else {
            using var message = new FastBufferWriter(ToolCastSize, Allocator.Temp);
            var seed = toolSeed.Value;
            message.WriteValueSafe(in seed);
            var product = (ushort)cast.Product;
            message.WriteValueSafe(in product);
            message.WriteValueSafe(in cast.Start);
            message.WriteValueSafe(in cast.End);
            message.WriteValueSafe(in cast.Impact);
            message.WriteValueSafe(in cast.Rest);
            message.WriteValueSafe(in cast.ImpactAt);
            message.WriteValueSafe(in cast.Caster);
            message.WriteValueSafe(in cast.Target);
            message.WriteValueSafe(in cast.Time);
            message.WriteValueSafe(in cast.EndsAt);
            message.WriteValueSafe(in cast.Grade);
            message.WriteValueSafe(in cast.UsesLeft);
            var outcome = (byte)cast.Outcome;
            message.WriteValueSafe(in outcome);
            messenger.SendNamedMessage(ToolCastMessage, client, message);
        }
    }

    void ReceiveShopTool(ulong client, FastBufferReader reader) {
        // Only messages from the server with the exact ToolCastSize length are accepted.
        if (client != NetworkManager.ServerClientId || !CanUseShopAbilities || reader.Length - reader.Position != ToolCastSize) return;
        reader.ReadValueSafe(out int seed);
        reader.ReadValueSafe(out ushort product);
        var item = Product.Find((ProductId)product);
        // A cast from another round or for a product that is not a tool is ignored. A new round's
        // seed first clears the old state through SetToolLanding.
        if (seed != round.randomMapSeed || !IsShopTool(item)) return;
        SetToolLanding(seed);
        var cast = new ToolCast { Product = (ProductId)product };
        reader.ReadValueSafe(out cast.Start);
        reader.ReadValueSafe(out cast.End);
        reader.ReadValueSafe(out cast.Impact);
        reader.ReadValueSafe(out cast.Rest);
        reader.ReadValueSafe(out cast.ImpactAt);
        reader.ReadValueSafe(out cast.Caster);
        reader.ReadValueSafe(out cast.Target);
        reader.ReadValueSafe(out cast.Time);
        reader.ReadValueSafe(out cast.EndsAt);
        reader.ReadValueSafe(out cast.Grade);
        reader.ReadValueSafe(out cast.UsesLeft);
        reader.ReadValueSafe(out byte outcome);
        cast.Outcome = (ToolOutcome)outcome;
        // The grade must be valid for the product before the cast is applied.
        if (item.ValidLevel(cast.Grade)) ApplyTool(cast);
    }

    void ApplyTool(ToolCast cast) {
        var item = Product.Find(cast.Product);
        // Runs on every recipient, host included. The local flag marks the client that owns the
        // caster.
        var local = cast.Caster == network.LocalClientId;
        // A replacement cast supersedes the optimistic request even when the
        // grade or cooldown prevents the replacement from casting.
        if (local && cast.Product == ProductId.Insoles) awaitingJumpApprovalUntil = 0;
        // Only the caster sees a tip. A failure outcome picks its message. A cast with outcome
        // None and UsesLeft 255 falls to the default "No charge ready" text.
        if (local && HUDManager.Instance && (cast.UsesLeft == byte.MaxValue || cast.Outcome != ToolOutcome.None)) {
            var hud = HUDManager.Instance;
            hud.DisplayTip(item.Name, cast.Outcome switch {
                ToolOutcome.NoLooseScrap => ShopLanguage.T("There is no loose scrap nearby."),
                ToolOutcome.InvalidBattery => ShopLanguage.T("Hold a battery-powered item."),
                ToolOutcome.NoCreature => string.Format(ShopLanguage.T("Aim at a creature within {0} m with a clear path."), item.Strength(cast.Grade, true)),
                ToolOutcome.AlreadyGripping => ShopLanguage.T("Gravi-Chips are still active."),
                ToolOutcome.BlockedDodge => ShopLanguage.T("There is no room to dodge that way."),
                ToolOutcome.NoSodaLanding => ShopLanguage.T("There is nowhere for the can to land."),
                ToolOutcome.FullHealth => ShopLanguage.T("Your health is already full."),
                ToolOutcome.FullBattery => ShopLanguage.T("That item is already fully charged."),
                _ => ShopLanguage.T("No charge ready."),
            }, false);
        }
        // Failures and no-charge replies end here and start no effect.
        if (cast.Outcome != ToolOutcome.None || cast.UsesLeft == byte.MaxValue) return;
        var strength = item.Strength(cast.Grade, false);
        switch (cast.Product) {
        case ProductId.Gum:
            scanVisionUntil = cast.EndsAt;
            break;
        case ProductId.Batteries:
            // Only the caster recharges. With UsesLeft at 254 (unlimited) no charge was reserved,
            // so FinishBatteryCast is skipped. A failed recharge returns before PlayProductUse, so
            // no use effect plays.
            if (local && !RechargeItem(cast.Target, strength)) {
                if (cast.UsesLeft != 254) FinishBatteryCast(cast.Time, false);
                return;
            }
            if (local && cast.UsesLeft != 254) FinishBatteryCast(cast.Time, true);
            break;
        case ProductId.Energy:
            // Only the caster's stamina is refilled, by the grade's first strength value.
            if (cast.Caster == network.LocalClientId) RefillStamina(strength);
            break;
        case ProductId.HotDog:
            // The target is a player object id, so only the client whose local player matches eats
            // the hot dog.
            if (LocalPlayer && LocalPlayer.NetworkObjectId == cast.Target) EatHotDog(strength, cast.EndsAt);
            break;
        case ProductId.Insoles:
            if (local) {
                // The jump multiplier is the square root of strength as a fraction. Example:
                // strength 150 gives sqrt(1.5), about 1.22. If the jump cannot start, it is
                // cancelled again.
                readyJumpMultiplier = Mathf.Sqrt(strength * .01f);
                if (!StartCookieJump(LocalPlayer)) CancelCookieJump(LocalPlayer);
            }
            break;
        case ProductId.Chips:
            BeginGravity(cast.Caster, cast.EndsAt);
            break;
        case ProductId.Sparkling:
            MarkCreature(cast.Target, cast.EndsAt);
            break;
        // Casts not handled above, such as Soda, Bandages and Gloves, are kept as ToolEffects for
        // UpdateToolEffect.
        default: toolEffects.Add(new ToolEffect { Cast = cast }); break;
        }
        PlayProductUse(cast);
    }

    /// <summary>
    /// Any change of round seed wipes the previous round's effects and charges before the new seed
    /// is stored.
    /// </summary>
    void SetToolLanding(int seed) {
        if (toolSeed == seed) return;
        ClearShopTools();
        toolSeed = seed;
    }

    /// <summary>
    /// Each effect is finished before the list is cleared, so its objects are cleaned up. The seed
    /// is nulled, so the next SetToolLanding call always counts as a change.
    /// </summary>
    void ClearShopTools() {
        foreach (var effect in toolEffects) FinishTool(effect);
        toolEffects.Clear();
        ClearCrewPoses();
        ClearAbilityCharges();
        ResetCookieJump();
        activeJumpMultiplier = 1;
        ClearHotDog(LocalPlayer);
        ClearGravity();
        toolMarkers.Clear();
        toolSeed = null; scanVisionUntil = 0; StopScannerVision();
    }

    /// <summary>
    /// The layer mask used by every tool physics query in this class.
    /// </summary>
    int ToolGeometry => (round.collidersAndRoomMaskAndDefault
        // Snapped chalk blocks aren't owned by `room`.
        | ChalkSurfaceLayers)
        // Prop is usually a trigger and its collider span can wildly overestimate.
        & ~(1 << PropsLayer);

    internal bool IsProtected(PlayerControllerB player) {
        if (IsFrozen(player)) return true;
        // Frozen players are protected no matter what, even when abilities are off.
        if (!player || !network || !CanUseShopAbilities || toolEffects.Count == 0) return false;
        var now = network.ServerTime.Time;
        // A dodge protects its caster from cast time until DodgeDuration + DodgeRecovery seconds
        // later, the same span that UpdateDodge keeps the effect alive.
        foreach (var effect in toolEffects)
            if (effect.Cast is { Product: ProductId.Gloves } active &&
                active.Caster == player.actualClientId && now < active.Time + DodgeDuration + DodgeRecovery) return true;
        return false;
    }

    bool UpdateToolEffect(ToolEffect effect, double now) {
        // Age is clamped at 0, so a cast stamped slightly in this client's future starts from the
        // beginning. A false result removes the effect, and any product not listed is removed
        // straight away.
        var age = Mathf.Max(0, (float)(now - effect.Cast.Time));
        switch (effect.Cast.Product) {
        case ProductId.Soda: return UpdateDecoy(effect, age);
        case ProductId.Bandages: return UpdateScrapPull(effect, age);
        case ProductId.Gloves: return UpdateDodge(effect, age);
        }
        return false;
    }

    bool UpdateDodge(ToolEffect effect, float age) {
        // Only the caster's own client moves the controller. Other clients just keep the effect
        // alive until it times out.
        var player = PlayerFromClient(effect.Cast.Caster);
        if (!player || player.isPlayerDead) return false;
        if (player == LocalPlayer && player.thisController && player.thisController.enabled &&
            effect.Progress < 1 && !IsFrozen(player)) {
            // Movement is incremental. Each frame moves by the change in progress since the last
            // frame, so the steps add up to exactly End minus Start at any frame rate. The
            // vertical lift follows a sine arc that peaks at .32 m halfway and returns to 0.
            // Example: progress .25 to .5 moves a quarter of the path and lifts about .094 m.
            var progress = Mathf.Clamp01(age / DodgeDuration);
            var lift = (Mathf.Sin(progress * Mathf.PI) - Mathf.Sin(effect.Progress * Mathf.PI)) * .32f;
            var step = (effect.Cast.End - effect.Cast.Start) * (progress - effect.Progress);
            player.thisController.Move(step + Vector3.up * lift);
            effect.Progress = progress;
        }
        return age < DodgeDuration + DodgeRecovery;
    }

    // Test the character volume, not a one-unit ray. Room colliders are thin
    // generated meshes; rays pass straight through where the capsule grazes.
    float AvailableDodgeDistance(PlayerControllerB player, Vector3 direction, float distance) {
        var controller = player.thisController;
        if (!controller || !controller.enabled) return 0;
        var radius = Capsule(controller, player.transform.position,
            player.transform.rotation, out var pointA, out var pointB);
        // The cast goes .06 m past the wanted distance, then backs off .06 m from any hit, clamped
        // between 0 and the distance. Example: distance 3 with a hit at 2.0 gives 1.94. A missing
        // or disabled controller gives 0, which the caller reports as BlockedDodge.
        return Physics.CapsuleCast(pointA, pointB, radius, direction, out var hit,
            distance + .06f, ToolGeometry, QueryTriggerInteraction.Ignore) ?
            Mathf.Clamp(hit.distance - .06f, 0, distance) : distance;
    }

    bool TryPlaceDecoy(PlayerControllerB player, Vector3 direction, ref ToolCast cast) {
        // Start on the crewmate's right, but never in a wall. Cast the
        // crosshair through the chosen start so obstacles move the target over.
        var start = cast.Start;
        // The offset start is .24 m right, .22 m down and .18 m forward of the origin. It is used
        // only if the ball fits there and the line from the origin to it is clear.
        var clear = start + player.transform.right * .24f - player.transform.up * .22f + direction * .18f;
        var physics = ToolGeometry;
        if (!Physics.CheckSphere(clear, SodaBallRadius, physics, QueryTriggerInteraction.Ignore) &&
            !Physics.Linecast(start, clear, physics, QueryTriggerInteraction.Ignore)) start = clear;
        // The aim point is 6 m out, or .2 m in front of the first surface the aim hits.
        var aimed = start + direction * 6;
        if (Physics.Raycast(start, direction, out var window, 6, physics, QueryTriggerInteraction.Ignore))
            aimed = window.point - direction * .2f;
        // The ball's bottom lands on the floor below the aim.
        if (!Physics.Raycast(aimed + Vector3.up * .55f, Vector3.down,
            out var hit, 9, physics, QueryTriggerInteraction.Ignore)) return false;
        // If no floor is found below the aim, false is returned and the cast is left unchanged.
        // End is the ball's centre resting on that floor, and Impact and ImpactAt default to the
        // full arc.
        cast.Start = start;
        cast.End = hit.point + Vector3.up * SodaBallRadius;
        cast.Impact = cast.End;
        cast.ImpactAt = 1;
        // Sweep the actual ball sphere rather than its centre line; otherwise
        // the visual center stops just shy while half of the can penetrates.
        const int samples = 28;
        var previous = start;
        // Sweeps the arc in 28 segments. The first barrier sets Impact .008 m short of it, and
        // ImpactAt to that point as a fraction of the whole arc. Example: a hit halfway along
        // segment 7 gives (6 + .5) / 28, about .232.
        for (var sample = 1; sample <= samples; sample++) {
            var point = SodaArc(start, cast.End, sample / (float)samples);
            var segment = point - previous; var length = segment.magnitude;
            if (length > .0001f && Physics.SphereCast(previous, SodaBallRadius, segment / length, out var barrier,
                    length, physics, QueryTriggerInteraction.Ignore)) {
                var travelled = Mathf.Max(0, barrier.distance - .008f);
                cast.Impact = previous + segment * (travelled / length);
                cast.ImpactAt = (sample - 1 + travelled / length) / samples;
                break;
            }
            previous = point;
        }
        // Rest sits .084 m above the floor under the impact point. If there is no floor within 10
        // m the toss fails.
        if (!Physics.Raycast(cast.Impact, Vector3.down, out var floor, 10, physics, QueryTriggerInteraction.Ignore)) return false;
        cast.Rest = floor.point + Vector3.up * .084f;
        return true;
    }

    /// <summary>
    /// A straight line from start to end plus a sine lift, which is 0 at both ends and .66 m at the
    /// midpoint.
    /// </summary>
    static Vector3 SodaArc(Vector3 start, Vector3 end, float progress) =>
        Vector3.Lerp(start, end, progress) + Vector3.up * (Mathf.Sin(Mathf.PI * progress) * .66f);

    bool UpdateDecoy(ToolEffect effect, float age) {
        var productCast = effect.Cast;
        // The toss runs until ImpactAt × TossDuration. Then the can eases from Impact to Rest over
        // SodaSettleTime, slow at first and faster as it goes, and after that it stays still until
        // EndsAt removes the effect. The toss uses age / TossDuration, so a shortened arc stops at
        // the fraction where the sweep hit.
        var tossAge = productCast.ImpactAt * TossDuration;
        var settleAge = tossAge + SodaSettleTime;
        if (network.ServerTime.Time >= productCast.EndsAt) return false;
        if (age >= settleAge && !effect.Foam) effect.Foam = MakeSodaFoam(productCast);
        // The can is made on first update. It stays null when the HDRP/Lit shader is missing, and
        // the noise below still runs.
        if (!effect.Visual) effect.Visual = MakeSodaCan(productCast.Grade);
        var toss = Mathf.Clamp01(age / TossDuration);
        var landed = Mathf.Clamp01((age - tossAge) / SodaSettleTime);
        var position = age < tossAge ? SodaArc(productCast.Start, productCast.End, toss) :
            Vector3.Lerp(productCast.Impact, productCast.Rest, landed * landed);
        var rotation = Quaternion.Slerp(Quaternion.Euler(toss * 540, 25, toss * 65),
            Quaternion.Euler(0, 25, 90), landed);
        if (effect.Visual) {
            effect.Visual.transform.SetPositionAndRotation(position, rotation);
            var sound = effect.Visual.GetComponent<AudioSource>();
            // The clink plays only if an update comes within .35 s of impact. Later updates just
            // mark it as played.
            if (age >= tossAge && !effect.ImpactPlayed && sound) {
                if (age - tossAge < .35f) sound.PlayOneShot(SodaClink(), .72f);
                effect.ImpactPlayed = true;
            }
            if (age >= settleAge && sound && !sound.isPlaying) sound.Play();
        }
        // The can sits still, so the authority supplies the repeated sound.
        if (network.IsServer && age >= settleAge + effect.NoisePulses * .75f && RoundManager.Instance) {
            var strength = Product.Find(ProductId.Soda).Strength(effect.Cast.Grade, false);
            RoundManager.Instance.PlayAudibleNoise(productCast.Rest, strength, .85f, effect.NoisePulses++, false, 5);
        }
        return true;
    }

    GameObject MakeSodaCan(byte level) => MakeProductCan(level, false);

    /// <summary>
    /// Materials are made once and cached. The metal is shared by all cans. Label slots are level −
    /// 1, plus 3 for energy cans, so an energy can at level 2 uses slot 4.
    /// </summary>
    GameObject MakeProductCan(byte level, bool energy) {
        var shader = Shader.Find("HDRP/Lit");
        if (!shader) return null;
        if (!sodaMetal) {
            sodaMetal = new Material(shader) { name = "Slop-Cola aluminum" };
            sodaMetal.SetColor("_BaseColor", new Color(.64f, .66f, .65f));
            sodaMetal.SetFloat("_Metallic", .7f);
        }
        var labelIndex = level - 1 + (energy ? 3 : 0);
        if (!sodaLabels[labelIndex]) {
            sodaLabels[labelIndex] = new Material(shader) { name = energy ? "Bubster printed can" : "Slop-Cola printed can" };
            var material = sodaLabels[labelIndex];
            // A plain label colour, kept when there is no graphic resource.
            material.SetColor("_BaseColor", energy ? new Color(.09f, .44f, .23f) : new Color(.67f, .027f, .044f));
            using var stream = ShopLanguage.OpenGraphic((energy ? "puszka_bubster_" : "puszka_srola_") + level);
            if (stream is not null) {
                using var bytes = new MemoryStream();
                stream.CopyTo(bytes);
                sodaTextures[labelIndex] = new Texture2D(2, 2) { wrapMode = TextureWrapMode.Repeat };
                // If the graphic is missing or fails to decode, the plain label colour set above
                // stays.
                if (ImageConversion.LoadImage(sodaTextures[labelIndex], bytes.ToArray(), true)) {
                    material.SetColor("_BaseColor", Color.white);
                    material.SetTexture("_BaseColorMap", sodaTextures[labelIndex]);
                    // HDLit's inspector validates these ids before drawing. A
                    // direct runtime texture assignment otherwise omits the
                    // per-channel mask state on the first Use before validation.
                    HDMaterial.ValidateMaterial(material);
                }
            }
        }
        // Unity's cylinder primitive is two units tall, so the body spans ±height around the root
        // and the lids sit just beyond each end.
        var root = new GameObject(energy ? "Bubster use" : "Slop-Cola decoy");
        var diameter = energy ? .129f : .156f;
        var height = energy ? .158f : .111f;
        SodaCylinder(root.transform, sodaLabels[labelIndex], Vector3.zero, new Vector3(diameter, height, diameter));
        var lidSize = new Vector3(diameter * .95f, .006f, diameter * .95f);
        SodaCylinder(root.transform, sodaMetal, Vector3.up * (height + .003f), lidSize);
        SodaCylinder(root.transform, sodaMetal, Vector3.down * (height + .003f), lidSize);
        // Energy cans get no sound. Decoys get a looping 3D fizz, which UpdateDecoy starts once
        // the can has settled.
        if (energy) return root;
        var source = root.AddComponent<AudioSource>();
        source.clip = SodaFizz(); source.loop = true; source.playOnAwake = false;
        source.volume = .52f; source.spatialBlend = 1; source.minDistance = 1; source.maxDistance = 24;
        return root;
    }

    AudioClip SodaClink() {
        // The clip is made once and cached. It has 3150 samples at 22050 Hz, about .14 s, mixing
        // 770 Hz and 1705 Hz sines. It rises over 1/1600 s, then decays at e^(−48t), scaled by
        // .21.
        if (sodaImpact) return sodaImpact;
        var samples = new float[3150];
        for (var sample = 0; sample < samples.Length; sample++) {
            var t = sample / 22050f;
            var tone = Mathf.Sin(t * 1540 * Mathf.PI) + .58f * Mathf.Sin(t * 3410 * Mathf.PI);
            samples[sample] = tone * Mathf.Min(t * 1600, 1) * Mathf.Exp(-t * 48) * .21f;
        }
        sodaImpact = AudioClip.Create("Slop-Cola can contact", samples.Length, 1, 22050, false);
        sodaImpact.SetData(samples, 0);
        return sodaImpact;
    }

    static void SodaCylinder(Transform parent, Material material, Vector3 position, Vector3 scale) {
        var part = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        // The collider is disabled first, because Destroy is deferred to the end of the frame.
        // This keeps the can out of tool physics queries, including the decoy's own sweeps.
        var collider = part.GetComponent<Collider>(); collider.enabled = false; Destroy(collider);
        part.GetComponent<MeshRenderer>().sharedMaterial = material;
        part.transform.SetParent(parent, false);
        part.transform.localPosition = position; part.transform.localScale = scale;
    }
}
