/*
 * Runs the host and client sides of an in-game shop and its per-player wallet campaign. Update
 * restarts session state whenever the network manager or round object changes, then every 0.2
 * seconds the host polls (PollHost) and clients request state. The host loads the campaign once
 * per save file through EnsureCampaign, tracks work days and deaths, and validates basket actions
 * in UpdateBasket against a JSON copy of the campaign. Clients apply host snapshots in
 * HandleStatus and ApplyStatus. Scene callbacks create and dispose the shop view, which every
 * per-frame step reaches through null-conditional calls.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using HarmonyLib;
using LethalCompanyInputUtils.Api;
using Unity.Netcode;
using UnityEngine.SceneManagement;
using GameNetcodeStuff;
using System.Collections.Generic;
using System.IO;
using System;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using TMPro;

namespace ZabkowySklep;

public sealed partial class ShopPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Applies a host snapshot on a client. A reply changes the feedback only when it carries the
    /// sequence number of the order still pending here. For example, with pendingOrder 7, a reply
    /// with sequence 7 clears it and shows the message, while a reply with sequence 6 only updates
    /// the status.
    /// </summary>
    void HandleStatus(ShopStatus current, OrderReply reply, long payout)
    {
        receivedStatus = true;
        // A snapshot with no shop, or with a new shop visit, drops the pending order, because the
        // host rejects orders tagged with an older visit number anyway.
        if (!current.HasShop || current.Visit != status.Visit)
        {
            pendingOrder = 0;
            feedback = null;
        }
        ApplyStatus(current);
        if (payout > 0) walletHud.RecordPayout(payout);
        // Runs after ApplyStatus so the basket and stock are already redrawn before the message
        // changes.
        if (pendingOrder == 0 || reply.Sequence != pendingOrder) return;
        pendingOrder = 0;
        feedback = reply.Result switch
        {
            PurchaseResult.Bought => ShopLanguage.T("Purchase complete. Your perk kicks in on the next work moon."),
            PurchaseResult.Added => ShopLanguage.T("Added to your basket."),
            PurchaseResult.LevelChanged => ShopLanguage.T("Changed the tier in your basket."),
            PurchaseResult.Removed => ShopLanguage.T("Removed from your basket."),
            PurchaseResult.AlreadyInBasket => ShopLanguage.T("That one's already in your basket."),
            PurchaseResult.EmptyBasket => ShopLanguage.T("Your basket is empty."),
            PurchaseResult.Closed => ShopLanguage.T("Checkout is locked. Meet your quota first."),
            PurchaseResult.TooFar => ShopLanguage.T("Move closer to the item or the checkout."),
            PurchaseResult.AlreadyBought => ShopLanguage.T("You already bought this perk for the next quota."),
            PurchaseResult.Limit => ShopLanguage.T("Two products per customer, per quota. Yes, even for you."),
            PurchaseResult.InsufficientFunds => ShopLanguage.T("You're short on Bummer Money."),
            PurchaseResult.SoldOut => ShopLanguage.T("That item's sold out."),
            _ => ShopLanguage.T("That item is unavailable.")
        };
    }

    internal static PlayerControllerB LocalPlayer => GameNetworkManager.Instance ? GameNetworkManager.Instance.localPlayerController : null;
    internal static bool IsCompany(StartOfRound current) => current && current.currentLevel && current.currentLevel.sceneName == CompanyScene;
    /// <summary>
    /// True only while the ship is down and neither leaving nor in orbit. UpdateBasket and
    /// OpenForOrders both use it to gate orders.
    /// </summary>
    bool HasLanded => round && round.shipHasLanded && !round.shipIsLeaving && !round.inShipPhase;

    void Awake()
    {
        // The wallet subscription here is undone first in OnDestroy, so paid events stop before
        // the session state is torn down.
        Saltanis.Economy.CrewWallet.Attach(gameObject);
        Saltanis.Economy.CrewWallet.Paid += WalletPaid;
        Instance = this;
        // Polish strings load only when that terminal plugin is installed, from a path beside its
        // assembly. Only IO and argument errors are logged; any other exception escapes Awake.
        if (Chainloader.PluginInfos.TryGetValue("local.lethalcompany.polskiterminal", out var terminal))
            try { ShopLanguage.LoadPolish(Path.Combine(Path.GetDirectoryName(terminal.Location), "Resources", "Zalka.pl")); }
            catch (Exception error) when (error is IOException or ArgumentException) { Logger.LogWarning("Could not load the Polish shop resources. " + error.Message); }
        BindSettings();
        abilityInput = new AbilityInput(Info.Metadata);
        SceneManager.sceneLoaded += OnSceneLoaded;
        SceneManager.sceneUnloaded += OnSceneUnloaded;
        harmony = new Harmony(Id);
        harmony.PatchAll();
        Logger.LogInfo("Bummer Mart loaded 0.21.0");
    }

    void BindSettings()
    {
        // The raw file text is read before any Bind call so the old section names can still be
        // detected once binding has rewritten the in-memory config.
        string oldConfig = File.Exists(Config.ConfigFilePath) ? File.ReadAllText(Config.ConfigFilePath) : string.Empty;
        bool oldSave = Config.SaveOnConfigSet, updatedConfig = false;
        // Automatic saving is paused so the new binding and the removal of old keys produce at
        // most one write. The finally block restores the caller's setting even if a bind throws.
        Config.SaveOnConfigSet = false;
        try
        {
            musicVolume = Config.Bind("Audio", "MusicVolume", DefaultMusicVolume,
                new ConfigDescription(ShopLanguage.T("Music volume inside the shop. Set to 0 to mute."),
                    new AcceptableValueRange<float>(0f, 1f)));
            if (oldConfig.Contains("[Dźwięk]"))
            {
                var old = Config.Bind("Dźwięk", "GlosnoscMuzyki", DefaultMusicVolume);
                // The old volume is carried over unless it equals the default of one of the two
                // old releases named in the file header, or the new Audio section already exists.
                // Carried values are clamped into the accepted 0–1 range.
                if (!((oldConfig.Contains("Żalka v0.4.0") && Mathf.Approximately(old.Value, 0.52f)) ||
                    (oldConfig.Contains("Żabkowy Sklep v0.3.2") && Mathf.Approximately(old.Value, 0.16f))) &&
                    !oldConfig.Contains("[Audio]")) musicVolume.Value = Mathf.Clamp01(old.Value);
                Config.Remove(old.Definition);
                updatedConfig = true;
            }
            if (oldConfig.Contains("ZlomNaStart"))
            {
                var oldTest = Config.Bind("Testy", "ZlomNaStart", false);
                Config.Remove(oldTest.Definition);
                updatedConfig = true;
            }
        }
        finally
        {
            Config.SaveOnConfigSet = oldSave;
        }
        // Saves when autosave was on originally, or when a migration removed keys and the file
        // must drop them.
        if (oldSave || updatedConfig) Config.Save();
    }

    void OnDestroy()
    {
        Saltanis.Economy.CrewWallet.Paid -= WalletPaid;
        SceneManager.sceneLoaded -= OnSceneLoaded;
        SceneManager.sceneUnloaded -= OnSceneUnloaded;
        shop?.Dispose();
        shop = null;
        ShopMusic.ReleaseClip();
        ResetSession();
        DisposeChalk();
        DisposeFrostVisuals();
        DisposeShopTools();
        DisposeUseCues();
        abilityInput?.Disable();
        abilityHud.Dispose();
        walletHud.Dispose();
        harmony?.UnpatchSelf();
        Instance = null;
    }

    /// <summary>
    /// Any missing or non-listening network, or an unspawned round, ends the session. A different
    /// manager or round instance also triggers ResetSession before the new references are stored,
    /// so no state from a previous lobby survives.
    /// </summary>
    void Update()
    {
        NetworkManager manager = NetworkManager.Singleton;
        StartOfRound current = StartOfRound.Instance;
        if (!manager || !manager.IsListening || !current || !current.IsSpawned) {
            if (network || round) ResetSession();
            return;
        }
        if (manager != network || current != round) { ResetSession(); network = manager; round = current; }
        BindMessages();
        // The tick uses unscaled time so polling continues while the game's time scale is altered.
        if (Time.unscaledTime >= nextTick)
        {
            nextTick = Time.unscaledTime + 0.2f;
            // Only the host owns the campaign. Clients just ask for the initial state and sync
            // roof scrap.
            if (network.IsServer) PollHost(); else { RequestInitialState(); SyncRoofScrap(); }
        }
        shop?.HandleInput();
        shop?.UpdateAtmosphere(LocalPlayer, musicVolume.Value);
        // Clients pass receivedStatus so the bag inventory is not acted on before the first host
        // snapshot arrives. The host always knows the bag owners.
        bagInventory.Update(round, bagOwners, network.IsServer || receivedStatus);
        UpdateWaterRegeneration(LocalPlayer, Time.deltaTime);
        UpdateDumpsterLocal();
        UpdateCandyLights();
        UpdateFrost();
        UpdateShopTools();
        UpdateAbilityInput();
    }

    /// <summary>
    /// Clears every per-session field back to its starting value. slot and campaign become null, so
    /// the next EnsureCampaign reloads from the save file.
    /// </summary>
    void ResetSession()
    {
        UnbindMessages();
        shop?.Close();
        shopPosition = null;
        shopVisit = 0;
        stockReady = false;
        ResetCashierCues();
        ResetDumpster(false);
        ClearCrewPerks();
        ClearChalk();
        ClearFrost();
        ClearShopTools();
        ClearGravityCamera();
        ClearUseGesture();
        consumedChalkPress = null;
        bagInventory.Reset();
        bagOwners = 0;
        waterHealing = 0;
        waterRegenRemaining = 0;
        baskets.Clear();
        roofScrap = null;
        syncedRoofScrap = null;
        walletHud.Clear();
        workLanding = false;
        network = null;
        round = null;
        slot = null;
        campaign = null;
        loadFailed = false;
        needsSave = false;
        nextTick = 0;
        ResetMessages();
    }

    /// <summary>
    /// Host-only loader that caches the campaign per save file name. A failed load sets loadFailed
    /// and keeps slot, so it is not retried until the save file name changes or the session resets.
    /// </summary>
    bool EnsureCampaign()
    {
        GameNetworkManager game = GameNetworkManager.Instance;
        TimeOfDay time = TimeOfDay.Instance;
        if (!network || !network.IsServer || !game || !time || !round || !round.IsSpawned || round.isChallengeFile || string.IsNullOrWhiteSpace(game.currentSaveFileName))
            return false;
        string file = game.currentSaveFileName;
        if (slot != file)
        {
            slot = file;
            stockReady = false;
            baskets.Clear();
            roofScrap = null;
            loadFailed = false;
            needsSave = false;
            try {
                string json = ES3.Load(SaveKey, slot, string.Empty);
                // A save with no stored data starts a fresh campaign at the current quota count.
                campaign = string.IsNullOrEmpty(json) ?
                    new Campaign { Cycle = time.timesFulfilledQuota } :
                    JsonUtility.FromJson<Campaign>(json);
                // A stored cycle ahead of the game's fulfilled quota count is rejected. For
                // example, saved Cycle 5 with timesFulfilledQuota 4 fails the load instead of
                // rewinding.
                if (campaign == null || campaign.Wallets == null || campaign.Cycle > time.timesFulfilledQuota)
                    throw new InvalidOperationException("The wallet data does not match the campaign save.");
            }
            catch (Exception error) {
                loadFailed = true;
                campaign = null;
                Logger.LogError("Could not load player wallets. " + error);
            }
        }
        return !loadFailed && campaign != null;
    }

    void PollHost()
    {
        // The shop is treated as absent off the company moon or while the ship leaves. Dropping
        // shopPosition lets the next arrival count as a new visit.
        if (shop == null || !IsCompany(round) || round.shipIsLeaving)
        {
            shopPosition = null;
            stockReady = false;
            baskets.Clear();
        }
        else if (shopPosition == null)
        {
            shopPosition = shop.Position;
            // shopVisit rises once per appearance of the shop. UpdateBasket rejects requests
            // tagged with any other visit number, and clients reset pending orders when it
            // changes.
            shopVisit++;
        }

        if (EnsureCampaign())
        {
            SyncCycle();
            // Stock is refreshed once per visit and only after landing, because stockReady stays
            // true until the shop disappears.
            if (shopPosition != null && !round.inShipPhase && !stockReady)
            {
                if (campaign.RefreshStock()) needsSave = true;
                stockReady = true;
            }
            TrySpawnRoofScrap();
            // A work landing is a landed moon that has a day clock and is not the company.
            // workLanding lets EndWorkDay act only after such a landing.
            if (HasLanded && !IsCompany(round) && round.currentLevel && round.currentLevel.planetHasTime)
            {
                workLanding = true;
                if (!campaign.StartedWork)
                {
                    campaign.StartWork();
                    needsSave = true;
                }
                foreach (ulong client in network.ConnectedClientsIds)
                {
                    PlayerControllerB player = PlayerFromClient(client);
                    string key = PlayerKey(player);
                    // Each connected player is registered at most once per cycle: a missing wallet
                    // yields -1, which never equals a cycle number.
                    if (key != null && (campaign.Find(key)?.LastParticipation ?? -1) != campaign.Cycle)
                    {
                        campaign.RegisterWorker(key);
                        needsSave = true;
                    }
                }
            }
        }
        // Bag owners and glow grades are rebuilt from scratch on every poll, so dead or
        // disconnected players drop out within one tick.
        bagOwners = 0;
        glowGrades = new CrewGrades();
        if (campaign != null)
        {
            foreach (ulong client in network.ConnectedClientsIds)
            {
                PlayerControllerB player = PlayerFromClient(client);
                if (player && !player.isPlayerDead)
                {
                    Wallet wallet = campaign.Find(PlayerKey(player));
                    if (wallet != null)
                    {
                        // Players whose active perk mask has this bit set are added to the bag
                        // owner bits.
                        if ((wallet.Active & 134217728UL) != 0)
                            bagOwners |= BagInventory.Bit(player);
                        glowGrades.Add(player, Product.Find(ProductId.Candy).LevelIn(wallet.Active));
                    }
                }
            }
        }
        PollDumpster();
        SendChangedStatus();
        PollCashierCues();
    }

    /// <summary>
    /// Moves the campaign forward only. A displayed quota count at or below the stored cycle is
    /// ignored.
    /// </summary>
    void SyncCycle()
    {
        int displayed = TimeOfDay.Instance.timesFulfilledQuota;
        if (displayed <= campaign.Cycle) return;
        campaign.AdvanceTo(displayed);
        needsSave = true;
    }
    public Func<DepositItemsDesk, int> SupplementalCrewSaleValue { get => Saltanis.Economy.CrewWallet.SupplementalSaleValue; set => Saltanis.Economy.CrewWallet.SupplementalSaleValue = value; }
    /// <summary>
    /// Host reaction to a wallet payment. It sends a fresh status, carrying the paid amount, to the
    /// connected client whose player key matches, so the client's HUD can show the payout.
    /// </summary>
    void WalletPaid(string key, long amount)
    {
        if (!network || !network.IsServer || messenger == null) return;
        foreach (ulong client in network.ConnectedClientsIds)
            if (PlayerKey(PlayerFromClient(client)) == key)
                SendStatus(client, StatusFor(client), default, amount);
    }

    /// <summary>
    /// Ignores end-of-day calls from a stale round object, or when no work landing was recorded.
    /// Clearing workLanding first makes a repeated call a no-op.
    /// </summary>
    internal void EndWorkDay(StartOfRound current)
    {
        if (current != round || !workLanding || !EnsureCampaign()) return;
        workLanding = false;
        campaign.EndWorkDay();
        needsSave = true;
    }

    internal void OnPlayerDeath(PlayerControllerB player)
    {
        if (!player || !player.isPlayerDead || !EnsureCampaign()) return;
        // The dead player's basket is dropped even when no player key can be built.
        baskets.Remove(player.actualClientId);
        string key = PlayerKey(player);
        if (key == null) return;
        campaign.OnDeath(key);
        needsSave = true;
    }

    internal void SaveCampaign()
    {
        // Writes only in orbit with a pending change, so the saved cycle is synced just before it
        // is written.
        if (!needsSave || !EnsureCampaign() || !round.inShipPhase || round.shipIsLeaving) return;
        SyncCycle();
        try
        {
            ES3.Save(SaveKey, JsonUtility.ToJson(campaign), slot);
            // needsSave stays true when saving throws, so the next call tries again.
            needsSave = false;
        }
        catch (Exception error)
        {
            Logger.LogError("Could not save player wallets. " + error);
        }
    }

    internal void ResetCampaign()
    {
        if (!network || !network.IsServer || !GameNetworkManager.Instance || !round || round.isChallengeFile) return;
        string file = GameNetworkManager.Instance.currentSaveFileName;
        if (string.IsNullOrWhiteSpace(file)) return;
        try
        {
            // On success every cached field is cleared, so the next EnsureCampaign creates a new
            // campaign for this file.
            if (ES3.KeyExists(SaveKey, file)) ES3.DeleteKey(SaveKey, file);
            slot = null;
            campaign = null;
            stockReady = false;
            workLanding = false;
            roofScrap = null;
            baskets.Clear();
            needsSave = false;
            lastStatus.Clear();
        }
        catch (Exception error)
        {
            // On failure slot is pinned to the file with loadFailed set, which makes
            // EnsureCampaign return false without reloading.
            campaign = null;
            loadFailed = true;
            slot = file;
            Logger.LogError("Could not reset player wallets. " + error);
        }
    }

    static PlayerControllerB PlayerFromClient(ulong client)
    {
        PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
        if (players == null) return null;
        foreach (PlayerControllerB player in players)
            if (player && player.actualClientId == client && (player.isPlayerControlled || player.isPlayerDead)) return player;
        return null;
    }

    string PlayerKey(PlayerControllerB player) => Saltanis.Economy.CrewWallet.Key(player);

    /// <summary>
    /// Checkout opens only once the quota is met and is nonzero, with stock prepared at the landed
    /// shop and a campaign loaded.
    /// </summary>
    bool OpenForOrders => shopPosition != null && stockReady && HasLanded && TimeOfDay.Instance &&
        TimeOfDay.Instance.profitQuota > 0 && TimeOfDay.Instance.quotaFulfilled >= TimeOfDay.Instance.profitQuota && campaign != null;

    /// <summary>
    /// Host-side validation of one basket request. The checks run in order of cost, and each
    /// failure returns a result the client turns into a message. Baskets are stored per client id
    /// and written back only when an action succeeds.
    /// </summary>
    PurchaseResult UpdateBasket(ulong client, uint visit, int target, BasketAction action, ProductId id, byte level)
    {
        if (shopPosition == null || !HasLanded || !IsCompany(round) || !EnsureCampaign() ||
            !stockReady || visit != shopVisit || target != campaign.Cycle + 1) return PurchaseResult.Closed;
        PlayerControllerB player = PlayerFromClient(client);
        string key = PlayerKey(player);
        if (key == null || player.isPlayerDead || !player.isPlayerControlled) return PurchaseResult.TooFar;
        baskets.TryGetValue(client, out ShopBasket basket);

        var product = Product.Find(id);
        if (action == BasketAction.Put)
        {
            if (product == null || !product.ValidLevel(level)) return PurchaseResult.Unavailable;
            if (campaign.IsSoldOut(id)) return PurchaseResult.SoldOut;
            // A product can be put in the basket only while the player is within shelf range of a
            // display showing that exact item and tier, with a clear line of sight to its touch
            // point.
            if (!Array.Exists(ShopView.Displays, display => display.Item == id && display.Level == level &&
                CanReach(player, shopPosition.Value + display.TouchPoint, ShelfRangeSquared))) return PurchaseResult.TooFar;
            byte old = product.LevelIn(basket.Items);
            if (old == level) return PurchaseResult.AlreadyInBasket;
            ulong owned = campaign.Find(key)?.OrdersFor(target) ?? 0;
            if (product.LevelIn(owned) != 0) return PurchaseResult.AlreadyBought;
            basket.Put(product, level);
            // The limit counts products already owned for the target quota together with the
            // updated basket. For example, one owned and two in the basket gives 3, so the request
            // fails and the basket is not stored.
            if (Product.Count(owned | basket.Items) > 2) return PurchaseResult.Limit;
            baskets[client] = basket;
            return old == 0 ? PurchaseResult.Added : PurchaseResult.LevelChanged;
        }

        Vector3 register = ShopView.RegisterAt(shopPosition.Value);
        // Remove and checkout both require standing within 3 units of the register, which gives a
        // squared range of 9.
        if (!CanReach(player, register, 9)) return PurchaseResult.TooFar;
        if (action == BasketAction.Remove)
        {
            if (product == null || !product.ValidLevel(level) || product.LevelIn(basket.Items) != level) return PurchaseResult.Unavailable;
            basket.Remove(product);
            baskets[client] = basket;
            return PurchaseResult.Removed;
        }
        if (action != BasketAction.Checkout || id != ProductId.None || level != 0) return PurchaseResult.Unavailable;
        if (!OpenForOrders) return PurchaseResult.Closed;
        // The JSON round trip gives a separate Campaign object. If the purchase or the wallet
        // charge fails, the live campaign is left unchanged.
        Campaign pending = JsonUtility.FromJson<Campaign>(JsonUtility.ToJson(campaign));
        // The copy's balance is refreshed from the live wallet, so BuyBasket checks funds against
        // the current amount.
        pending.GetOrCreate(key).Balance = Saltanis.Economy.CrewWallet.Balance(player);
        PurchaseResult result = pending.BuyBasket(key, basket.Items, basket.FirstAbility);
        // The wallet charge is handed the serialized copy along with the basket total. Only a
        // successful charge lets the copy replace the live campaign.
        if (result == PurchaseResult.Bought && !Saltanis.Economy.CrewWallet.TryPurchase(player, (long)Product.Total(basket.Items), SaveKey, JsonUtility.ToJson(pending))) return PurchaseResult.InsufficientFunds;
        if (result == PurchaseResult.Bought) campaign = pending;
        if (result == PurchaseResult.Bought)
        {
            baskets.Remove(client);
            needsSave = true;
        }
        return result;
    }

    bool CanReach(PlayerControllerB player, Vector3 point, float rangeSquared)
    {
        if ((player.transform.position - point).sqrMagnitude > rangeSquared) return false;
        // Line of sight is cast from eye height (0.9 when crouching, 1.5 standing), ignoring
        // triggers, so geometry between the player and the point blocks the reach.
        return !Physics.Linecast(player.transform.position + Vector3.up * (player.isCrouching ? 0.9f : 1.5f), point, round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
    }

    /// <summary>
    /// Finds ground by casting down up to 6 units from a fixed point beside the scrap desk. It
    /// rejects hits from another scene and slopes steeper than a normal y of 0.8, about 37 degrees.
    /// </summary>
    Vector3? FindShopPosition(Scene scene)
    {
        Vector3 searchOrigin = new Vector3(-11.5f, 0, -45.56f);
        int ground = LayerMask.GetMask("Default", "Room", "Colliders", "Terrain", "MiscLevelGeometry");
        if (!Physics.Raycast(searchOrigin, Vector3.down, out RaycastHit floor, 6f, ground, QueryTriggerInteraction.Ignore) ||
            floor.collider.gameObject.scene != scene || floor.normal.y < 0.8f)
        {
            Logger.LogWarning("Shop skipped because there is no safe ground near the scrap desk.");
            return null;
        }
        Vector3 origin = floor.point + Vector3.up * 0.05f;
        int blockers = ground | LayerMask.GetMask("Vehicle");
        // The box spans about 14 by 4.1 by 9 units above the floor point. Any collider from this
        // scene other than the floor itself, vehicles included, cancels the shop.
        var overlaps = Physics.OverlapBox(origin + Vector3.up * 2.3f, new Vector3(6.98f, 2.05f, 4.48f), Quaternion.identity, blockers, QueryTriggerInteraction.Ignore);
        if (Array.Exists(overlaps, collider => collider.gameObject.scene == scene && collider != floor.collider))
        {
            Logger.LogWarning("Shop skipped because the spot near the scrap desk is occupied.");
            return null;
        }
        return origin;
    }

    void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (scene.name != CompanyScene || shop != null) return;
        // Transforms are synced first so the physics queries see the freshly loaded scene layout.
        Physics.SyncTransforms();
        Vector3? origin = FindShopPosition(scene);
        if (origin == null) return;
        shop = new ShopView(this, scene, origin.Value);
        shopScene = scene;
        Logger.LogInfo("Bummer Mart ready on Gordion at " + origin.Value.ToString("F2"));
    }

    void OnSceneUnloaded(Scene scene)
    {
        // Only the scene that created the shop disposes it. Other scene unloads leave it alone.
        if (shop == null || scene != shopScene) return;
        shop.Dispose();
        shop = null;
        shopPosition = null;
        stockReady = false;
        ResetDumpster(true);
        ResetCashierCues();
    }

    void LateUpdate()
    {
        UpdateGravityPoses();
        UpdateUseGesture();
        if (receivedStatus) walletHud.Update(LocalPlayer, status.Balance);
        UpdateAbilityHud();
        shop?.UpdateCashierPose();
    }

    /// <summary>
    /// Heals once every 15 seconds at the current water strength. Any change in strength restarts
    /// the countdown at 15.
    /// </summary>
    void UpdateWaterRegeneration(PlayerControllerB player, float elapsed)
    {
        int healing = PerkStrength(player, ProductId.Water);
        if (waterHealing != healing)
        {
            waterHealing = healing;
            waterRegenRemaining = 15f;
        }
        if (healing == 0 || !CanDrawOnMoon) return;
        waterRegenRemaining -= elapsed;
        if (waterRegenRemaining > 0) return;
        // Adding 15 keeps the overshoot: a frame that leaves -0.1 starts the next wait at 14.9.
        waterRegenRemaining += 15f;
        RecoverHealth(player, healing);
    }

    void ApplyStatus(ShopStatus snapshot)
    {
        status = snapshot;
        bagOwners = snapshot.BagOwners;
        // Refreshes the bag inventory immediately from the snapshot's owners instead of waiting
        // for the next Update.
        bagInventory.Update(round, bagOwners, receivedStatus);
        if (snapshot.HasShop) shop?.ShowStock(snapshot.SoldOut);
        shop?.ShowBasket(snapshot.Basket);
    }

    internal int PerkStrength(PlayerControllerB player, ProductId perk, bool secondary = false)
    {
        // Perks apply only to the local living player, because status holds only this client's
        // active mask.
        if (!player || player != LocalPlayer || player.isPlayerDead) return 0;
        return Product.Find(perk).StrengthIn(status.Active, secondary);
    }

    internal void EnsureBagSlot(PlayerControllerB player) => bagInventory.EnsureSlot(player);
    internal bool IsRetiringBagSlot(PlayerControllerB player, int index) => bagInventory.IsRetiringSlot(player, index);

    void OnGUI()
    {
        DrawDumpster();
        DrawToolMarkers();
        shop?.Draw();
    }

    internal bool CloseRegister() => shop != null && shop.Close();
    internal bool ShowsProductCard(PlayerControllerB player) => player == LocalPlayer && shop != null && shop.TryGetFocusedOffer(player, out _);
    internal void DebugMessage(string message) => Logger.LogWarning(message);

    /// <summary>
    /// Picks the nearest live, spawned enemy along a 10-unit sphere cast. Hits are sorted by
    /// distance because SphereCastAll returns them unordered.
    /// </summary>
    bool TryMarkCreature(Vector3 origin, Vector3 direction, out ulong target)
    {
        target = 0;
        RaycastHit[] hits = Physics.SphereCastAll(origin, 0.24f, direction, 10f, -5,
            QueryTriggerInteraction.Collide);
        Array.Sort(hits, (left, right) => left.distance.CompareTo(right.distance));
        foreach (RaycastHit hit in hits)
        {
            EnemyAI enemy = hit.collider.GetComponentInParent<EnemyAICollisionDetect>()?.mainScript ??
                hit.collider.GetComponentInParent<EnemyAI>();
            // Hits at near-zero distance are skipped; an enemy overlapping the cast's start point
            // reports a distance of zero.
            if (!enemy || !enemy.IsSpawned || enemy.isEnemyDead || hit.distance < 0.01f) continue;
            // A line cast hit on the enemy's own child colliders does not count as blocking.
            if (Physics.Linecast(origin, hit.point, out RaycastHit blocker, ToolGeometry, QueryTriggerInteraction.Ignore) &&
                !blocker.transform.IsChildOf(enemy.transform)) continue;
            target = enemy.NetworkObjectId;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Keeps one marker per enemy. A repeated mark only extends the expiry, never shortens it.
    /// </summary>
    void MarkCreature(ulong target, double until)
    {
        int i = toolMarkers.FindIndex(marker => marker.Enemy == target);
        var marker = new ToolMarker { Enemy = target, Until = until };
        if (i < 0) toolMarkers.Add(marker);
        else if (toolMarkers[i].Until < until) toolMarkers[i] = marker;
    }

    /// <summary>
    /// Removes every marker whose expiry has been reached.
    /// </summary>
    void UpdateToolMarkers(double now) => toolMarkers.RemoveAll(marker => now >= marker.Until);
}
