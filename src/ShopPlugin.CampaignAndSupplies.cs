/*
 * Runs the server side of the company-building shop and the local effects of the abilities bought
 * there. Scene load events place or remove the shop view. Basket requests are checked against the
 * current visit, the next cycle, shelf or register reach and the two-product limit, and checkout
 * is tried on a copy of the campaign before the wallet is charged. The campaign state (wallets,
 * purchases, save flag) is shared by every handler and written to the save slot only while the
 * ship is parked. Healing, stamina, battery, hot dog and jump reservations act on the local player
 * and are then relayed through named messages or charge tickets.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using GameNetcodeStuff;
using LethalCompanyInputUtils.Api;
using LethalCompanyInputUtils.BindingPathEnums;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Saltanis.Economy;
using Unity.Collections;
using Unity.Netcode;

namespace ZabkowySklep
{
    public sealed partial class ShopPlugin : BaseUnityPlugin
    {
        internal void EndWorkDay(StartOfRound current)
        {
            // Only the round that set workLanding ends the day, and the flag is cleared first so a
            // repeated call for the same landing does nothing.
            if (current != round || !workLanding || !EnsureCampaign()) return;
            workLanding = false;
            campaign.EndWorkDay();
            needsSave = true;
        }
        internal void OnPlayerDeath(PlayerControllerB player)
        {
            if (!player || !player.isPlayerDead || !EnsureCampaign()) return;
            // The basket is dropped even when no wallet key can be found, so a dead player never
            // keeps pending items.
            baskets.Remove(player.actualClientId);
            var key = PlayerKey(player);
            if (key == null) return;
            campaign.OnDeath(key);
            needsSave = true;
        }
        internal void SaveCampaign()
        {
            // Saving waits for ship phase and stops once the ship is leaving, and needsSave stays
            // true until a save succeeds so later calls retry.
            if (!needsSave || !EnsureCampaign() || !round.inShipPhase || round.shipIsLeaving) return;
            // The cycle is synced before serializing so the stored campaign matches the current
            // round.
            SyncCycle();
            try { ES3.Save(SaveKey, JsonUtility.ToJson(campaign), slot); needsSave = false; }
            catch (Exception e) { Logger.LogError("Could not save player wallets. " + e); }
        }
        internal void ResetCampaign()
        {
            // Only the server resets, and challenge files are left untouched.
            if (!network || !network.IsServer || !GameNetworkManager.Instance || !round || round.isChallengeFile) return;
            var target = GameNetworkManager.Instance.currentSaveFileName;
            if (string.IsNullOrWhiteSpace(target)) return;
            try
            {
                if (ES3.KeyExists(SaveKey, target)) ES3.DeleteKey(SaveKey, target);
                // Clearing slot and campaign forces the next EnsureCampaign to start from the now
                // deleted key.
                slot = null; campaign = null; stockReady = false; workLanding = false; roofScrap = null;
                baskets.Clear(); needsSave = false; lastStatus.Clear();
            }
            catch (Exception e)
            {
                // On failure the campaign is unloaded and loadFailed is set with the slot kept, so
                // this file is not treated as fresh.
                campaign = null;
                loadFailed = true;
                slot = target;
                Logger.LogError("Could not reset player wallets. " + e);
            }
        }
        static PlayerControllerB PlayerFromClient(ulong client)
        {
            var players = StartOfRound.Instance?.allPlayerScripts;
            if (players == null) return null;
            foreach (var player in players)
                if (player && player.actualClientId == client && (player.isPlayerControlled || player.isPlayerDead)) return player;
            return null;
        }
        string PlayerKey(PlayerControllerB player)
        {
            return CrewWallet.Key(player);
        }
        bool OpenForOrders
        {
            get
            {
                // Orders are open only after the quota for the current period has been met in
                // full, and never while profitQuota is zero.
                return shopPosition.HasValue &&
                       stockReady &&
                       HasLanded &&
                       TimeOfDay.Instance &&
                       TimeOfDay.Instance.profitQuota > 0 &&
                       TimeOfDay.Instance.quotaFulfilled >= TimeOfDay.Instance.profitQuota &&
                       campaign != null;
            }
        }
        /// <summary>
        /// Server-side handler for one basket request that returns a PurchaseResult for the client
        /// to show. Add works at a shelf display, while Remove and Checkout need the player within
        /// 3 units of the register (range squared 9).
        /// </summary>
        PurchaseResult UpdateBasket(ulong client, uint visit, int target, BasketAction action, ProductId id, byte level)
        {
            // The visit number and target cycle must match the live shop, so requests from an
            // earlier visit or for any cycle other than the next one are reported as Closed.
            if (!shopPosition.HasValue || !HasLanded || !IsCompany(round) || !EnsureCampaign() || !stockReady || visit != shopVisit || target != campaign.Cycle + 1) return PurchaseResult.Closed;
            var player = PlayerFromClient(client);
            var key = PlayerKey(player);
            if (key == null || player.isPlayerDead || !player.isPlayerControlled) return PurchaseResult.TooFar;
            // A client with no stored basket gets the default value.
            baskets.TryGetValue(client, out var basket);
            var product = Product.Find(id);
            if (action == BasketAction.Add)
            {
                if (product == null || !product.ValidLevel(level)) return PurchaseResult.Unavailable;
                if (campaign.IsSoldOut(id)) return PurchaseResult.SoldOut;
                // The level must match a display the player can reach within shelf range without
                // geometry in the way.
                if (!Array.Exists(ShopView.Displays, display => display.Item == id && display.Level == level && CanReach(player, shopPosition.Value + display.TouchPoint, ShelfRangeSquared)))
                    return PurchaseResult.TooFar;
                // Products are held as bits in a ulong, and LevelIn reads the chosen level of this
                // product, with 0 meaning absent.
                var previous = product.LevelIn(basket.Items);
                if (previous == level) return PurchaseResult.AlreadyInBasket;
                var purchased = campaign.Find(key)?.OrdersFor(target) ?? 0UL;
                // A product already bought for the target cycle cannot be added again at any
                // level.
                if (product.LevelIn(purchased) != 0) return PurchaseResult.AlreadyBought;
                basket.Put(product, level);
                // The limit counts purchased and basketed products together: one bought plus two
                // in the basket gives 3 > 2, so Limit is returned. The updated basket is stored
                // back only once this check passes.
                if (Product.Count(purchased | basket.Items) > Campaign.Limit) return PurchaseResult.Limit;
                baskets[client] = basket;
                return previous == 0 ? PurchaseResult.Added : PurchaseResult.LevelChanged;
            }
            if (!CanReach(player, ShopView.RegisterAt(shopPosition.Value), RegisterRangeSquared))
                return PurchaseResult.TooFar;
            if (action == BasketAction.Remove)
            {
                if (product == null || !product.ValidLevel(level) || product.LevelIn(basket.Items) != level)
                    return PurchaseResult.Unavailable;
                basket.Remove(product);
                baskets[client] = basket;
                return PurchaseResult.Removed;
            }
            // Checkout must carry no product and level 0.
            if (action != BasketAction.Checkout || id != ProductId.None || level != 0) return PurchaseResult.Unavailable;
            if (!OpenForOrders) return PurchaseResult.Closed;
            // The campaign is deep copied through a JSON round trip, so a failed purchase or
            // wallet charge leaves the live campaign unchanged.
            var updated = JsonUtility.FromJson<Campaign>(JsonUtility.ToJson(campaign));
            // The copy takes the wallet balance read from the player before the basket is priced.
            updated.GetOrCreate(key).Balance = CrewWallet.Balance(player);
            var result = updated.BuyBasket(key, basket.Items, basket.FirstAbility);
            if (result != PurchaseResult.Bought) return result;
            long paidTotal = Product.Total(basket.Items);
            // The wallet charge is given the serialized updated campaign. Only when it succeeds
            // does the copy replace the live campaign and the basket get cleared.
            if (!CrewWallet.TryPurchase(player, paidTotal, SaveKey, JsonUtility.ToJson(updated))) return PurchaseResult.InsufficientFunds;
            campaign = updated; baskets.Remove(client); needsSave = true; RefreshCrewPerks();
            return result;
        }
        bool CanReach(PlayerControllerB player, Vector3 point, float rangeSquared)
        {
            // The cheap squared distance test runs before the linecast.
            if ((player.transform.position - point).sqrMagnitude > rangeSquared) return false;
            // The line of sight starts 0.9 above the feet when crouching, otherwise 1.5
            // above. Trigger colliders are ignored.
            var origin = player.transform.position + Vector3.up * (player.isCrouching ? 0.9f : 1.5f);
            return !Physics.Linecast(origin, point, round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
        }
        Vector3? FindShopPosition(Scene scene)
        {
            // A fixed point beside the scrap desk is probed straight down for up to 6 units.
            var origin = new Vector3(-11.5f, 0f, -45.56f);
            var mask = LayerMask.GetMask("Default", "Room", "Colliders", "Terrain", "MiscLevelGeometry");
            // The floor must belong to the company scene and be nearly flat: normal.y of at least
            // 0.8, a tilt of about 37 degrees at most.
            if (!Physics.Raycast(origin, Vector3.down, out var floor, 6f, mask, QueryTriggerInteraction.Ignore) ||
                floor.collider.gameObject.scene != scene || floor.normal.y < 0.8f)
            {
                Logger.LogWarning("Shop skipped because there is no safe ground near the scrap desk.");
                return null;
            }
            var center = floor.point + Vector3.up * 0.05f;
            // The box has half extents 6.98 by 2.05 by 4.48 and is centred 2.3 above the floor, so
            // it checks from 0.25 to 4.35 above it. Any scene collider other than the floor,
            // vehicles included, blocks placement.
            var occupied = Array.Exists(Physics.OverlapBox(
                center + Vector3.up * 2.3f, new Vector3(6.98f, 2.05f, 4.48f), Quaternion.identity,
                mask | LayerMask.GetMask("Vehicle"), QueryTriggerInteraction.Ignore),
                collider => collider.gameObject.scene == scene && collider != floor.collider);
            if (occupied)
            {
                Logger.LogWarning("Shop skipped because the spot near the scrap desk is occupied.");
                return null;
            }
            return center;
        }
        void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Only one shop exists at a time, and other scenes are ignored.
            if (scene.name != CompanyScene || shop != null) return;
            // Transforms are synced so the probes see objects placed by the freshly loaded scene.
            Physics.SyncTransforms();
            var position = FindShopPosition(scene);
            if (!position.HasValue) return;
            shop = new ShopView(this, scene, position.Value);
            shopScene = scene;
            Logger.LogInfo("Bummer Mart ready on Gordion at " + position.Value.ToString("F2"));
        }
        void OnSceneUnloaded(Scene scene)
        {
            if (shop == null || scene != shopScene) return;
            // Unloading clears the position and stock flag so OpenForOrders and UpdateBasket
            // report the shop as closed until it is placed again.
            shop.Dispose(); shop = null; shopPosition = null; stockReady = false; ResetDumpster(true); ResetCashierCues();
        }
        void LateUpdate()
        {
            UpdateGravityPoses();
            UpdateUseGesture();
            // The wallet HUD stays hidden until the first status snapshot arrives.
            if (receivedStatus) walletHud.Update(LocalPlayer, status.Balance);
            UpdateAbilityHud();
            shop?.UpdateCashierPose();
        }
        /// <summary>
        /// Heals on a fixed interval of 15 s while the Water perk is active. The amount
        /// healed on each tick is the perk strength.
        /// </summary>
        void UpdateWaterRegeneration(PlayerControllerB player, float elapsed)
        {
            var rate = PerkStrength(player, ProductId.Water);
            // A change in strength restarts the interval, so switching levels never triggers an
            // immediate tick.
            if (waterHealing != rate)
            {
                waterHealing = rate;
                waterRegenRemaining = 15f;
            }
            if (rate == 0 || !CanUseShopAbilities) return;
            waterRegenRemaining -= elapsed;
            if (waterRegenRemaining > 0f) return;
            // The interval is added rather than reset, so leftover time carries over. With an
            // interval of 2 and frames totalling 2.3, the next tick comes after 1.7 more.
            waterRegenRemaining += 15f;
            RecoverHealth(player, rate);
        }
        void ApplyStatus(ShopStatus snapshot)
        {
            // The snapshot replaces the whole local status, and bag ownership is taken from it
            // before the bag slots are refreshed.
            status = snapshot; bagOwners = snapshot.BagOwners;
            bagInventory.Update(round, bagOwners, receivedStatus);
            // Sold-out stock is shown only when the snapshot reports a shop, while the basket view
            // is refreshed on every snapshot.
            if (snapshot.HasShop) shop?.ShowStock(snapshot.SoldOut);
            shop?.ShowBasket(snapshot);
        }
        internal int PerkStrength(PlayerControllerB player, ProductId perk, bool secondary = false)
        {
            // The status holds only the local player's active perks, so any other or dead player
            // gets 0.
            if (!player || player != LocalPlayer || player.isPlayerDead) return 0;
            return Product.Find(perk).StrengthIn(status.Active, secondary);
        }
        internal void EnsureBagSlot(PlayerControllerB player) { bagInventory.EnsureSlot(player); }
        internal bool IsRetiringBagSlot(PlayerControllerB player, int index) { return bagInventory.IsRetiringSlot(player, index); }
        void OnGUI() { DrawDumpster(); DrawToolMarkers(); shop?.Draw(); }
        internal bool CloseRegister() { return shop != null && shop.Close(); }
        internal bool ShowsProductCard(PlayerControllerB player)
        {
            return player == LocalPlayer && shop != null && shop.TryGetFocusedOffer(player, out _);
        }
        internal void DebugMessage(string message) { Logger.LogWarning(message); }
        bool TryMarkCreature(Vector3 origin, Vector3 direction, float range, out ulong target)
        {
            target = 0;
            // SphereCastAll results are not ordered, so they are sorted to test the nearest hit
            // first.
            var hits = Physics.SphereCastAll(origin, 0.24f, direction, range, -5, QueryTriggerInteraction.Collide);
            Array.Sort(hits, (left, right) => left.distance.CompareTo(right.distance));
            foreach (var hit in hits)
            {
                var enemy = hit.collider.GetComponentInParent<EnemyAICollisionDetect>()?.mainScript ??
                    hit.collider.GetComponentInParent<EnemyAI>();
                // Hits at near-zero distance are skipped, since a sphere that starts inside a
                // collider reports distance 0.
                if (!enemy || !enemy.IsSpawned || enemy.isEnemyDead || hit.distance < 0.01f) continue;
                // A creature counts as hidden when the first blocker on the line is not part of
                // that creature.
                if (Physics.Linecast(origin, hit.point, out var blocker, ToolGeometry, QueryTriggerInteraction.Ignore) &&
                    !blocker.transform.IsChildOf(enemy.transform)) continue;
                target = enemy.NetworkObjectId;
                return true;
            }
            return false;
        }
        void MarkCreature(ulong target, double until)
        {
            var current = toolMarkers.FindIndex(marker => marker.Enemy == target);
            var updated = new ToolMarker { Enemy = target, Until = until };
            // Each creature keeps one marker, and a new mark only extends its expiry and never
            // shortens it.
            if (current < 0) toolMarkers.Add(updated);
            else if (toolMarkers[current].Until < until) toolMarkers[current] = updated;
        }
        void UpdateToolMarkers(double now)
        {
            toolMarkers.RemoveAll(marker => now >= marker.Until);
        }
        void DrawToolMarkers()
        {
            // Labels are drawn only in the Repaint pass, and only while the local player is alive,
            // looking through their own camera, with the quick menu closed.
            if (toolMarkers.Count == 0 || Event.current.type != EventType.Repaint) return;
            var player = LocalPlayer;
            if (!player || player.isPlayerDead || !player.gameplayCamera || round.activeCamera != player.gameplayCamera ||
                (player.quickMenuManager && player.quickMenuManager.isMenuOpen)) return;
            if (toolMarkerStyle == null)
                toolMarkerStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            // Font size scales with screen height: at 1080 pixels, 1080 / 55 gives 19, clamped to
            // 16 to 26.
            toolMarkerStyle.fontSize = Mathf.Clamp(Screen.height / 55, 16, 26);
            foreach (var marker in toolMarkers)
            {
                if (!network.SpawnManager.SpawnedObjects.TryGetValue(marker.Enemy, out var spawned) ||
                    !spawned.TryGetComponent<EnemyAI>(out var enemy) || enemy.isEnemyDead) continue;
                // The anchor sits 1.4 above the creature's origin.
                var screen = player.gameplayCamera.WorldToScreenPoint(enemy.transform.position + Vector3.up * 1.4f);
                // A z of 0 or less means the point is behind the camera.
                if (screen.z <= 0f || screen.x < 0f || screen.x > Screen.width || screen.y < 0f || screen.y > Screen.height) continue;
                var text = ShopLanguage.T("MARKED CREATURE");
                toolMarkerStyle.normal.textColor = new Color(0.54f, 1f, 0.56f);
                // GUI space has its origin at the top left while screen points start at the bottom
                // left, so y is flipped.
                GUI.Label(new Rect(screen.x - 100f, Screen.height - screen.y - 28f, 200f, 28f), text, toolMarkerStyle);
            }
        }
        void ReserveCookieJump(ulong client, AbilityCharges charges, double now)
        {
            // A reservation has 5 seconds to report a start before it expires.
            pendingCookieJumps[client] = new PendingCookieJump { Charges = charges, Ticket = now, Deadline = now + 5d };
        }
        void UpdateCookieReservation(ulong client, CookieJumpPhase phase, double now)
        {
            if (!pendingCookieJumps.TryGetValue(client, out var pending)) return;
            if (phase == CookieJumpPhase.Started)
            {
                if (pending.Started) return;
                pending.Started = true;
                // Once the jump has started, the deadline extends to 60 seconds from the start so
                // the landing can be reported.
                pending.Deadline = now + 60d;
                return;
            }
            // A cancel after the start and a landing before the start are ignored. Only a landing
            // after the start or a cancel before it resolves the ticket.
            if (phase == CookieJumpPhase.Cancelled && pending.Started || phase == CookieJumpPhase.Landed && !pending.Started) return;
            pending.Charges.Resolve(pending.Ticket, now, phase == CookieJumpPhase.Cancelled);
            pendingCookieJumps.Remove(client);
        }
        void UpdateCookieReservations(double now)
        {
            if (!network.IsServer) return;
            // Expired keys are collected first because resolving removes entries from the
            // dictionary being enumerated.
            foreach (var item in pendingCookieJumps)
                if (now >= item.Value.Deadline) expiredCookieJumps.Add(item.Key);
            foreach (var client in expiredCookieJumps)
                UpdateCookieReservation(client, pendingCookieJumps[client].Started ? CookieJumpPhase.Landed : CookieJumpPhase.Cancelled, now);
            expiredCookieJumps.Clear();
        }
        void CancelCookieJump(PlayerControllerB player)
        {
            ResetCookieJump();
            if (!player || !player.IsOwner || !network || messenger == null) return;
            // The server resolves its own reservation directly, while a client sends the cancel
            // phase to the server as client 0.
            if (network.IsServer) UpdateCookieReservation(player.actualClientId, CookieJumpPhase.Cancelled, network.ServerTime.Time);
            else SendJumpVisual(0, player, CookieJumpPhase.Cancelled);
        }
        /// <summary>
        /// Checks a supply before use and shows the reason as a HUD tip when it cannot be used.
        /// Products without a case pass.
        /// </summary>
        bool CanUseLocalSupply(PlayerControllerB player, ProductId product)
        {
            string problem = null;
            switch (product)
            {
                case ProductId.Batteries:
                    var held = player.currentlyHeldObjectServer;
                    // The held item must need a battery, have one inserted and be owned locally.
                    if (!CanRecharge(held) || !held.IsOwner) problem = ShopLanguage.T("Hold a battery-powered item.");
                    else if (held.insertedBattery.charge >= 1f) problem = ShopLanguage.T("That item is already fully charged.");
                    break;
                case ProductId.Energy:
                    if (player.sprintMeter >= 0.99f) problem = ShopLanguage.T("Your stamina is already full.");
                    break;
                case ProductId.Insoles:
                    if (!CanStartCookieJump(player)) problem = ShopLanguage.T("Stand on solid ground to jump.");
                    break;
            }
            if (problem == null) return true;
            if (HUDManager.Instance) HUDManager.Instance.DisplayTip(Product.Find(product).Name, problem);
            return false;
        }
        static bool CanRecharge(GrabbableObject item)
        {
            return item && item.IsSpawned && item.itemProperties && item.itemProperties.requiresBattery && item.insertedBattery != null;
        }
        bool RechargeItem(ulong target, int percent)
        {
            var player = LocalPlayer;
            if (!player || player.isPlayerDead || !network.SpawnManager.SpawnedObjects.TryGetValue(target, out var spawned) ||
                !spawned.TryGetComponent<GrabbableObject>(out var item) || player.currentlyHeldObjectServer != item ||
                !CanRecharge(item) || !item.IsOwner || item.insertedBattery.charge >= 1f) return false;
            // The charge is rounded to whole percent before adding: 0.734 gives 73, plus 25 gives
            // 98, stored as 0.98. The result is clamped to 0 to 100.
            var updated = Mathf.Clamp(Mathf.RoundToInt(item.insertedBattery.charge * 100f) + percent, 0, 100);
            // The battery is flagged empty only when the result is 0, and the server is then told
            // the new percent.
            item.insertedBattery = new Battery(updated == 0, updated * .01f);
            item.SyncBatteryServerRpc(updated);
            return true;
        }
        static void RefillStamina(int percent)
        {
            var player = LocalPlayer;
            if (!player || player.isPlayerDead) return;
            player.sprintMeter = Mathf.Clamp01(player.sprintMeter + percent * .01f);
            // Exhaustion is cleared only once the meter rises above 0.4.
            if (player.sprintMeter > .4f) player.isExhausted = false;
        }
        void RecoverHealth(PlayerControllerB player, int amount)
        {
            if (!player || player.isPlayerDead || player.health <= 0) return;
            var maximum = GymCompatibility.NormalHealth(player);
            // Healing never exceeds the player's normal maximum health.
            if (player.health < maximum) SetHealth(player, Mathf.Min(maximum, player.health + amount));
        }
        /// <summary>
        /// Picks whom a hot dog heals: the nearest living player along the aim ray who can still be
        /// healed, or the eater when no one qualifies.
        /// </summary>
        PlayerControllerB HotDogTarget(PlayerControllerB eater, Vector3 origin, Vector3 direction, int healing)
        {
            var target = eater; var bestDistance = HotDogReach;
            foreach (var candidate in round.allPlayerScripts)
            {
                // Players at or above their cap are skipped, so the hint falls back to the eater
                // rather than feeding someone who would gain nothing.
                if (!candidate || candidate == eater || !candidate.IsSpawned || !candidate.isPlayerControlled || candidate.isPlayerDead ||
                    candidate.health <= 0 || candidate.health >= HotDogCap(candidate, healing)) continue;
                var chest = candidate.thisController ? candidate.thisController.bounds.center : candidate.transform.position + Vector3.up;
                var offset = chest - origin;
                var ahead = Vector3.Dot(offset, direction);
                // A candidate must be ahead of the origin and closer along the ray than the best
                // so far, starting from HotDogReach. Their chest must lie within about 0.65 of the
                // ray (squared 0.42), and they must stand within shelf range of the eater.
                if (ahead < 0f || ahead >= bestDistance || (offset - direction * ahead).sqrMagnitude > 0.42f ||
                    (candidate.transform.position - eater.transform.position).sqrMagnitude > ShelfRangeSquared) continue;
                if (Physics.Linecast(origin, chest, ToolGeometry, QueryTriggerInteraction.Ignore)) continue;
                target = candidate; bestDistance = ahead;
            }
            return target;
        }
        static int HotDogCap(PlayerControllerB player, int healing)
        {
            // The cap rises to HotDogHealth only for the full-strength hot dog, otherwise it is
            // normal health.
            return Mathf.Max(GymCompatibility.NormalHealth(player), healing == HotDogHealth ? HotDogHealth : 0);
        }
        bool PrepareHotDog(PlayerControllerB eater, Vector3 origin, Vector3 direction, int healing, ref ToolCast cast)
        {
            var target = HotDogTarget(eater, origin, direction, healing);
            // Returns false when even the chosen target cannot gain health, so no cast is
            // prepared.
            if (target.health <= 0 || target.health >= HotDogCap(target, healing)) return false;
            cast.Target = target.NetworkObjectId;
            if (healing == HotDogHealth && GymCompatibility.NormalHealth(target) < HotDogHealth)
            {
                // A live boost keeps its end time, and a missing or expired one gets 60 seconds
                // from the cast time.
                if (!hotDogBoosts.TryGetValue(cast.Target, out var endsAt) || endsAt <= cast.Time)
                    hotDogBoosts[cast.Target] = endsAt = cast.Time + HotDogDuration;
                cast.EndsAt = endsAt;
            }
            return true;
        }
        string HotDogHint(PlayerControllerB player, AbilitySlots slots)
        {
            if (!player.gameplayCamera || (slots.First != ProductId.HotDog && slots.Second != ProductId.HotDog)) return null;
            var camera = player.gameplayCamera.transform;
            // Uses the same targeting as the cast, so the hint names the player the hot dog would
            // actually feed.
            var target = HotDogTarget(player, camera.position, camera.forward, PerkStrength(player, ProductId.HotDog));
            return target != player
                ? string.Format(ShopLanguage.Culture, ShopLanguage.T("Feed {0}"), target.playerUsername)
                : ShopLanguage.T("Eat");
        }
        void EatHotDog(int amount, double endsAt)
        {
            var player = LocalPlayer;
            if (!player || player.isPlayerDead || player.health <= 0) return;
            var maximum = HotDogCap(player, amount);
            // The boost end is kept only when it is still in the future on the server clock.
            if (amount == HotDogHealth && endsAt > network.ServerTime.Time) hotDogUntil = endsAt;
            if (player.health < maximum) SetHealth(player, Mathf.Min(maximum, player.health + amount));
        }
        void SetHealth(PlayerControllerB player, int health)
        {
            player.health = health;
            // The critical injury state is lifted once health reaches 20.
            if (player.criticallyInjured && player.health >= 20) player.MakeCriticallyInjured(false);
            if (HUDManager.Instance)
            {
                HUDManager.Instance.SetCracksOnVisor(health);
                HUDManager.Instance.UpdateHealthUI(health, false);
            }
            if (messenger == null || !network || !player.IsSpawned || !player.IsOwner) return;
            // The owner syncs the new value: the server relays it to the others, while a client
            // sends it to the server, addressed as client 0.
            if (network.IsServer) RelayShopHealth(player, health); else SendShopHealth(0, player, health);
        }
        void SendShopHealth(ulong to, PlayerControllerB player, int health)
        {
            using var writer = new FastBufferWriter(ShopHealthSize, Allocator.Temp);
            var target = player.NetworkObjectId;
            writer.WriteValueSafe(in target);
            writer.WriteValueSafe(in health);
            // ReliableSequenced keeps health updates for a player in send order.
            messenger.SendNamedMessage(ShopHealthMessage, to, writer, NetworkDelivery.ReliableSequenced);
        }
        void RelayShopHealth(PlayerControllerB player, int health)
        {
            foreach (var client in network.ConnectedClientsIds)
                if (client != player.OwnerClientId && client != network.LocalClientId) SendShopHealth(client, player, health);
        }
        void ReceiveShopHealth(ulong sender, FastBufferReader reader)
        {
            // Messages whose payload is not exactly ShopHealthSize bytes are ignored.
            if (reader.Length - reader.Position != ShopHealthSize) return;
            reader.ReadValueSafe(out ulong target);
            reader.ReadValueSafe(out int health);
            // Values below 1 or above the largest allowed cap are rejected, as are updates for a
            // player this client owns. On the server the sender must own the player, and on
            // clients it must be the server.
            if (health < 1 || !network.SpawnManager.SpawnedObjects.TryGetValue(target, out var spawned) ||
                !spawned.TryGetComponent<PlayerControllerB>(out var player) || player.IsOwner ||
                !player.isPlayerControlled || player.isPlayerDead || health > Mathf.Max(HotDogHealth, GymCompatibility.NormalHealth(player)) ||
                (network.IsServer ? sender != player.OwnerClientId : sender != 0)) return;
            player.health = health;
            if (network.IsServer) RelayShopHealth(player, health);
        }
        void UpdateHotDog(PlayerControllerB player)
        {
            // The boost is cleared once it expires, the player dies, or abilities become unusable.
            // It is kept only while all of these still hold.
            if (hotDogUntil <= 0 || network.ServerTime.Time < hotDogUntil &&
                player && !player.isPlayerDead && CanUseShopAbilities) return;
            ClearHotDog(player);
        }
        void ClearHotDog(PlayerControllerB player)
        {
            if (hotDogUntil <= 0) return;
            hotDogUntil = 0;
            if (!player || player.isPlayerDead) return;
            var maximum = GymCompatibility.NormalHealth(player);
            // Health above the normal maximum is lowered to it when the boost ends.
            if (player.health > maximum) SetHealth(player, maximum);
        }
        internal int HotDogDamageCap(PlayerControllerB player, int currentCap)
        {
            // While the local boost lasts, the damage cap is raised to at least HotDogHealth so
            // the extra health is not clipped.
            return player == LocalPlayer && network && hotDogUntil > network.ServerTime.Time ? Mathf.Max(currentCap, HotDogHealth) : currentCap;
        }
        bool CanStartCookieJump(PlayerControllerB player)
        {
            // A jump needs free movement: not in a dumpster, vehicle animation, gravity
            // attachment, ladder or jetpack. Movement may be hindered only underwater. The player
            // must not be crouching, exhausted or already jumping, and must be grounded or near
            // the ground.
            return CanReceiveAbilityInput(player) && !IsLocalDumpsterOccupant(player) && !player.inVehicleAnimation && !IsGravityAttached(player) &&
                !player.isClimbingLadder && !player.jetpackControls && !player.disablingJetpackControls && (player.isMovementHindered <= 0 ||
                player.isUnderwater) && !player.isCrouching && !player.isExhausted && !Jumping(player) && player.thisController &&
                (player.thisController.isGrounded || NearGround(player));
        }
    }
}
