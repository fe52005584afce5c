/*
 * Runs the shop's host–client protocol and the plugin's lifecycle. A client asks the host for its
 * state and sends one basket order at a time. The host runs each order once per sequence number,
 * builds a status snapshot for each client and sends it only when it has changed. The host's own
 * client skips the network and is handled directly. Update drives a session tied to one
 * NetworkManager and one StartOfRound. On the host, the wallet campaign is loaded from the current
 * save slot and advanced as quotas are met.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Saltanis.Economy;
using UnityEngine.SceneManagement;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace ZabkowySklep;

public sealed partial class ShopPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Runs on clients every 0.2 s from Update. A pending order with no reply after 2 s is sent
    /// again with the same sequence. Otherwise a one-byte request goes out every 2 s until the
    /// first status arrives.
    /// </summary>
    private void RequestInitialState()
    {
        if (messenger == null || !network.IsConnectedClient) return;
        // Resending with the same sequence is harmless, because EvaluateOrder sends back the
        // stored reply for a repeated sequence and does not apply the action a second time.
        if (pendingOrder != 0UL && Time.unscaledTime - pendingSince >= 2f)
        {
            pendingSince = Time.unscaledTime;
            SendOrder();
            return;
        }

        if (receivedStatus || Time.unscaledTime < nextRequest) return;
        nextRequest = Time.unscaledTime + 2f;
        using var writer = new FastBufferWriter(1, Allocator.Temp, -1);
        byte marker = 1;
        writer.WriteValueSafe(in marker);
        messenger.SendNamedMessage(RequestMessage, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
    }

    /// <summary>
    /// Host only. The payload must be exactly the one marker byte that RequestInitialState writes.
    /// Along with the status, the stored chalk marks and the active frost are replayed so a player
    /// who joins late sees them.
    /// </summary>
    private void ReceiveRequest(ulong client, FastBufferReader reader)
    {
        if (!network.IsServer || !network.ConnectedClients.ContainsKey(client) || reader.Length - reader.Position != 1) return;
        SendStatus(client, StatusFor(client));
        if (CanUseShopAbilities)
        {
            foreach (var chalk in chalkHistory) SendChalkMark(client, chalk);
            SendActiveFrost(client);
        }
    }

    /// <summary>
    /// 20 bytes is the SendOrder layout: ulong 8 + uint 4 + int 4 + byte 1 + ushort 1×2 + byte 1.
    /// Sequence 0 is the client's "no order pending" value, so it is ignored.
    /// </summary>
    private void ReceiveOrder(ulong client, FastBufferReader reader)
    {
        if (!network.IsServer || !network.ConnectedClients.ContainsKey(client) || reader.Length - reader.Position != OrderSize) return;
        reader.ReadValueSafe(out ulong sequence);
        reader.ReadValueSafe(out uint visit);
        reader.ReadValueSafe(out int cycle);
        reader.ReadValueSafe(out byte rawAction);
        reader.ReadValueSafe(out ushort rawProduct);
        reader.ReadValueSafe(out byte level);
        if (sequence != 0UL) EvaluateOrder(client, sequence, visit, cycle, (BasketAction)rawAction, (ProductId)rawProduct, level);
    }

    /// <summary>
    /// Keeps the last sequence and result per client. With no entry, reply is default and its
    /// Sequence is 0. A lower sequence is dropped. A new sequence runs UpdateBasket and stores the
    /// result. A repeat skips the work and only resends. Example: the reply to order 5 is lost and
    /// 5 arrives again, so the stored result is sent again without a second charge.
    /// </summary>
    private void EvaluateOrder(ulong client, ulong sequence, uint visit, int cycle, BasketAction action, ProductId item, byte level)
    {
        if (orderReplies.TryGetValue(client, out var reply) && sequence < reply.Sequence) return;
        if (sequence != reply.Sequence)
        {
            reply.Sequence = sequence;
            reply.Result = UpdateBasket(client, visit, cycle, action, item, level);
            orderReplies[client] = reply;
            if (reply.Result == PurchaseResult.Bought) CueCashier(CashierCue.Purchase);
        }
        SendStatus(client, StatusFor(client), reply);
    }

    /// <summary>
    /// Only one order may be in flight; later calls return until a reply clears pendingOrder. The
    /// visit and target cycle the client last saw travel with the order. On the host the order is
    /// evaluated at once, and because SendStatus short-circuits for the local client, pendingOrder
    /// is cleared and feedback replaced before this returns.
    /// </summary>
    internal void SendBasketAction(BasketAction action, ProductId item = ProductId.None, byte level = 0)
    {
        if (pendingOrder != 0UL || !status.HasShop || !network || messenger == null) return;
        pendingOrder = ++nextOrder;
        pendingVisit = status.Visit;
        pendingTarget = status.Target;
        pendingAction = action;
        pendingProduct = item;
        pendingLevel = level;
        pendingSince = Time.unscaledTime;
        feedback = action == BasketAction.Checkout ? ShopLanguage.T("Checking your order…") : null;
        if (network.IsServer) EvaluateOrder(network.LocalClientId, pendingOrder, pendingVisit, pendingTarget, action, item, level);
        else SendOrder();
    }

    /// <summary>
    /// Field order and sizes must match the reads in ReceiveOrder, which rejects any payload that
    /// is not 20 bytes.
    /// </summary>
    private void SendOrder()
    {
        using var writer = new FastBufferWriter(OrderSize, Allocator.Temp, -1);
        writer.WriteValueSafe(in pendingOrder);
        writer.WriteValueSafe(in pendingVisit);
        writer.WriteValueSafe(in pendingTarget);
        byte action = (byte)pendingAction;
        writer.WriteValueSafe(in action);
        ushort item = (ushort)pendingProduct;
        writer.WriteValueSafe(in item);
        writer.WriteValueSafe(in pendingLevel);
        messenger.SendNamedMessage(OrderMessage, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
    }

    /// <summary>
    /// Builds one client's snapshot on the host. With no player key or no campaign, the wallet is
    /// null, so active perks, orders and ability data fall back to zero or None. Target is the next
    /// quota cycle: for example, Cycle 3 gives 4. A client with no basket gets the default basket.
    /// </summary>
    private ShopStatus StatusFor(ulong client)
    {
        PlayerControllerB customer = PlayerFromClient(client);
        string key = PlayerKey(customer);
        Wallet wallet = key != null ? campaign?.Find(key) : null;
        int target = campaign != null ? campaign.Cycle + 1 : 0;
        ShopBasket basket;
        baskets.TryGetValue(client, out basket);
        ulong active = wallet?.Available ?? 0UL;
        AbilitySlots abilities = new AbilitySlots(active, wallet?.FirstAvailableAbility ?? ProductId.None);
        byte firstUses = RemainingUses(key, active, abilities.First, out double firstReady);
        byte secondUses = RemainingUses(key, active, abilities.Second, out double secondReady);
        return new ShopStatus {
            HasShop = shopPosition.HasValue, Position = shopPosition ?? default,
            Open = OpenForOrders, Visit = shopVisit, Target = target,
            Basket = basket.Items, Balance = CrewWallet.Balance(customer),
            Ordered = (ulong)(wallet != null ? (long)wallet.OrdersFor(target) : 0L),
            Active = active, FirstActiveAbility = abilities.First,
            FirstOrderedAbility = wallet != null && wallet.OrderCycle == target ? wallet.FirstPendingAbility : ProductId.None,
            FirstBasketAbility = basket.FirstAbility, FirstUsesLeft = firstUses, SecondUsesLeft = secondUses,
            FirstReadyAt = firstReady, SecondReadyAt = secondReady,
            SoldOut = stockReady && campaign != null ? campaign.SoldOut : ProductId.None,
            Glow = glowGrades, BinPending = PlayerNumber(binPending),
            BinOccupant = PlayerNumber(binOccupant),
            BagOwners = bagOwners,
            RoofScrap = roofScrap != null && roofScrap.IsSpawned ? roofScrap.NetworkObjectId : 0,
            RoofScrapValue = roofScrap != null && roofScrap.IsSpawned ? roofScrap.scrapValue : 0
        };
    }

    /// <summary>
    /// Called on every host poll. It compares against the last snapshot sent to each client and
    /// sends only when Equals reports a change, to keep traffic down.
    /// </summary>
    private void SendChangedStatus()
    {
        if (messenger == null) return;
        foreach (ulong client in network.ConnectedClientsIds)
        {
            ShopStatus current = StatusFor(client);
            if (!lastStatus.TryGetValue(client, out ShopStatus sent) || !sent.Equals(current)) SendStatus(client, current);
        }
    }

    /// <summary>
    /// lastStatus is updated before sending, so the next SendChangedStatus will not repeat an
    /// identical snapshot. Writes must stay in exactly the order ReceiveStatus reads them, and the
    /// total must equal StatusSize, because the receiver drops a message of any other length. Enum
    /// values travel as ushort or byte.
    /// </summary>
    private void SendStatus(ulong client, ShopStatus current, OrderReply reply = default, long payout = 0L)
    {
        lastStatus[client] = current;
        if (client == network.LocalClientId) { HandleStatus(current, reply, payout); return; }
        using var writer = new FastBufferWriter(StatusSize, Allocator.Temp, -1);
        writer.WriteValueSafe(in current.HasShop);
        writer.WriteValueSafe(in current.Position);
        writer.WriteValueSafe(in current.Open);
        writer.WriteValueSafe(in current.Visit);
        writer.WriteValueSafe(in current.Balance);
        writer.WriteValueSafe(in current.Target);
        writer.WriteValueSafe(in current.Basket);
        writer.WriteValueSafe(in current.Ordered);
        writer.WriteValueSafe(in current.Active);
        ushort activeFirst = (ushort)current.FirstActiveAbility;
        writer.WriteValueSafe(in activeFirst);
        ushort orderedFirst = (ushort)current.FirstOrderedAbility;
        writer.WriteValueSafe(in orderedFirst);
        ushort basketFirst = (ushort)current.FirstBasketAbility;
        writer.WriteValueSafe(in basketFirst);
        writer.WriteValueSafe(in current.FirstUsesLeft);
        writer.WriteValueSafe(in current.SecondUsesLeft);
        writer.WriteValueSafe(in current.FirstReadyAt);
        writer.WriteValueSafe(in current.SecondReadyAt);
        ushort currentSoldOut = (ushort)current.SoldOut;
        writer.WriteValueSafe(in currentSoldOut);
        writer.WriteValueSafe(in current.Glow.Present);
        writer.WriteValueSafe(in current.Glow.Low);
        writer.WriteValueSafe(in current.Glow.High);
        writer.WriteValueSafe(in current.BinPending);
        writer.WriteValueSafe(in current.BinOccupant);
        writer.WriteValueSafe(in current.BagOwners);
        writer.WriteValueSafe(in current.RoofScrap);
        writer.WriteValueSafe(in current.RoofScrapValue);
        writer.WriteValueSafe(in reply.Sequence);
        byte result = (byte)reply.Result;
        writer.WriteValueSafe(in result);
        writer.WriteValueSafe(in payout);
        messenger.SendNamedMessage(StatusMessage, client, writer, NetworkDelivery.ReliableSequenced);
    }

    /// <summary>
    /// Only messages from the server with exactly StatusSize bytes are accepted. Reads mirror
    /// SendStatus field by field.
    /// </summary>
    private void ReceiveStatus(ulong client, FastBufferReader reader)
    {
        if (client != NetworkManager.ServerClientId || reader.Length - reader.Position != StatusSize) return;
        ShopStatus current = default;
        OrderReply reply = default;
        reader.ReadValueSafe(out current.HasShop);
        reader.ReadValueSafe(out current.Position);
        reader.ReadValueSafe(out current.Open);
        reader.ReadValueSafe(out current.Visit);
        reader.ReadValueSafe(out current.Balance);
        reader.ReadValueSafe(out current.Target);
        reader.ReadValueSafe(out current.Basket);
        reader.ReadValueSafe(out current.Ordered);
        reader.ReadValueSafe(out current.Active);
        reader.ReadValueSafe(out ushort activeFirst);
        reader.ReadValueSafe(out ushort orderedFirst);
        reader.ReadValueSafe(out ushort basketFirst);
        reader.ReadValueSafe(out current.FirstUsesLeft);
        reader.ReadValueSafe(out current.SecondUsesLeft);
        reader.ReadValueSafe(out current.FirstReadyAt);
        reader.ReadValueSafe(out current.SecondReadyAt);
        current.FirstActiveAbility = (ProductId)activeFirst;
        current.FirstOrderedAbility = (ProductId)orderedFirst;
        current.FirstBasketAbility = (ProductId)basketFirst;
        reader.ReadValueSafe(out ushort soldOut);
        current.SoldOut = (ProductId)soldOut;
        reader.ReadValueSafe(out current.Glow.Present);
        reader.ReadValueSafe(out current.Glow.Low);
        reader.ReadValueSafe(out current.Glow.High);
        reader.ReadValueSafe(out current.BinPending);
        reader.ReadValueSafe(out current.BinOccupant);
        reader.ReadValueSafe(out current.BagOwners);
        reader.ReadValueSafe(out current.RoofScrap);
        reader.ReadValueSafe(out current.RoofScrapValue);
        reader.ReadValueSafe(out reply.Sequence);
        reader.ReadValueSafe(out byte result);
        reader.ReadValueSafe(out long payout);
        reply.Result = (PurchaseResult)result;
        HandleStatus(current, reply, payout);
    }

    /// <summary>
    /// Shared by network and local delivery. receivedStatus stops RequestInitialState from polling.
    /// </summary>
    private void HandleStatus(ShopStatus current, OrderReply reply, long payout)
    {
        receivedStatus = true;
        // This runs before ApplyStatus, so status.Visit is still the visit the client knew. A
        // vanished shop or a new visit drops the pending order and its feedback.
        if (!current.HasShop || current.Visit != status.Visit) { pendingOrder = 0UL; feedback = null; }
        ApplyStatus(current);
        if (payout > 0L) walletHud.RecordPayout(payout);
        // Plain change broadcasts carry a default reply with sequence 0, which never matches a
        // nonzero pendingOrder, so only the answer to the order in flight produces feedback.
        if (pendingOrder == 0UL || reply.Sequence != pendingOrder) return;
        pendingOrder = 0UL;
        // Any result not listed, including values not defined in the enum, falls through to the
        // generic "unavailable" message.
        feedback = reply.Result switch {
            PurchaseResult.Bought => ShopLanguage.T("Purchase complete. Your perks are ready to use."),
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

    /// <summary>
    /// Null when no GameNetworkManager exists.
    /// </summary>
    internal static PlayerControllerB LocalPlayer => GameNetworkManager.Instance
        ? GameNetworkManager.Instance.localPlayerController : null;

    /// <summary>
    /// True only when the loaded level's scene name is CompanyScene.
    /// </summary>
    internal static bool IsCompany(StartOfRound current) =>
        current && current.currentLevel && current.currentLevel.sceneName == CompanyScene;

    private bool HasLanded => round && round.shipHasLanded && !round.shipIsLeaving && !round.inShipPhase;
    private bool CanUseShopAbilities => round && round.currentLevel && !round.shipIsLeaving;
    /// <summary>
    /// Uses are spent only after landing on a level other than the company one.
    /// </summary>
    private bool SpendShopUses => HasLanded && !IsCompany(round);

    /// <summary>
    /// CrewWallet is attached and its Paid event subscribed before anything else; OnDestroy undoes
    /// both. Polish strings are loaded only when the Polish terminal plugin is installed, from its
    /// Resources folder. IO, argument and table format errors are logged as warnings, so loading
    /// continues.
    /// Harmony patches are applied last, after settings and input exist.
    /// </summary>
    private void Awake()
    {
        CrewWallet.Attach(gameObject);
        CrewWallet.Paid += WalletPaid;
        Instance = this;
        if (Chainloader.PluginInfos.TryGetValue("local.lethalcompany.polskiterminal", out var terminal))
            try { ShopLanguage.LoadPolish(System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(terminal.Location), "Resources", "Zalka.pl")); }
            catch (System.IO.IOException exception) { Logger.LogWarning("Could not load the Polish shop resources. " + exception.Message); }
            catch (ArgumentException exception) { Logger.LogWarning("Could not load the Polish shop resources. " + exception.Message); }
            catch (System.IO.InvalidDataException exception) { Logger.LogWarning("Could not load the Polish shop resources. " + exception.Message); }
        BindSettings();
        abilityInput = new AbilityInput(Info.Metadata);
        SceneManager.sceneLoaded += OnSceneLoaded;
        SceneManager.sceneUnloaded += OnSceneUnloaded;
        harmony = new Harmony(Id);
        harmony.PatchAll();
        Logger.LogInfo("Bummer Mart loaded 0.25.3");
    }

    /// <summary>
    /// The raw config text is read before any Bind so that legacy sections can be detected.
    /// Auto-save is turned off during migration so each Bind or Remove does not write the file. It
    /// is restored in finally, and the file is saved once at the end if auto-save was on or a
    /// migration happened.
    /// </summary>
    private void BindSettings()
    {
        string previousFile = System.IO.File.Exists(Config.ConfigFilePath) ? System.IO.File.ReadAllText(Config.ConfigFilePath) : string.Empty;
        bool save = Config.SaveOnConfigSet;
        bool migrated = false;
        Config.SaveOnConfigSet = false;
        try {
            musicVolume = Config.Bind("Audio", "MusicVolume", DefaultMusicVolume,
                new ConfigDescription(ShopLanguage.T("Music volume inside the shop. Set to 0 to mute."),
                    new AcceptableValueRange<float>(0f, 1f)));
            // A legacy audio section is present: copy its volume into the new setting, then remove
            // the old entry.
            if (previousFile.Contains("[D\u017awi\u0119k]")) {
                var old = Config.Bind("D\u017awi\u0119k", "GlosnoscMuzyki", DefaultMusicVolume);
                // The old value is not carried over when it is 0.52 and the file has the v0.4.0
                // marker, when it is 0.16 and the file has the v0.3.2 marker, or when an [Audio]
                // section already exists. Clamp01 keeps a copied value inside the 0–1 range of the
                // new setting.
                bool default040 = previousFile.Contains("\u017balka v0.4.0") &&
                    Mathf.Approximately(old.Value, 0.52f);
                bool default032 = previousFile.Contains("\u017babkowy Sklep v0.3.2") && Mathf.Approximately(old.Value, 0.16f);
                if (!default040 && !default032 && !previousFile.Contains("[Audio]"))
                    musicVolume.Value = Mathf.Clamp01(old.Value);
                Config.Remove(old.Definition);
                migrated = true;
            }
            // The obsolete test key is bound only so that its definition can be removed.
            if (previousFile.Contains("ZlomNaStart")) { Config.Remove(Config.Bind("Testy", "ZlomNaStart", false).Definition); migrated = true; }
        } finally {
            Config.SaveOnConfigSet = save;
        }
        if (save || migrated) Config.Save();
    }

    /// <summary>
    /// Unsubscribes static events first, so callbacks cannot reach a destroyed plugin. It then
    /// frees shop resources and the session and removes the Harmony patches.
    /// </summary>
    private void OnDestroy()
    {
        CrewWallet.Paid -= WalletPaid;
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
    /// A session exists only while the NetworkManager is listening and StartOfRound is spawned.
    /// Leaving that state tears the session down once, and only when one was bound.
    /// </summary>
    private void Update()
    {
        NetworkManager manager = NetworkManager.Singleton;
        StartOfRound current = StartOfRound.Instance;
        if (!manager || !manager.IsListening || !current || !current.IsSpawned)
        {
            if (network != null || round != null) ResetSession();
            return;
        }
        // A different manager or round instance means a new session. Old state is cleared before
        // the new references are stored.
        if (manager != network || current != round) { ResetSession(); network = manager; round = current; }
        BindMessages();
        if (Time.unscaledTime >= nextTick)
        {
            nextTick = Time.unscaledTime + 0.2f;
            // Every 0.2 s the host polls game state and pushes status. Clients ask for state and
            // sync the roof scrap.
            if (network.IsServer) PollHost(); else { RequestInitialState(); SyncRoofScrap(); }
        }
        shop?.HandleInput();
        shop?.UpdateAtmosphere(LocalPlayer, musicVolume.Value);
        // Bag ownership counts as known on the host, or on a client once a status has arrived.
        bagInventory.Update(round, bagOwners, network.IsServer || receivedStatus);
        UpdateWaterRegeneration(LocalPlayer, Time.deltaTime);
        UpdateDumpsterLocal(); UpdateCandyLights(); UpdateFrost(); UpdateShopTools(); UpdateAbilityInput();
    }

    /// <summary>
    /// Clears all per-session state, including slot and campaign, so that EnsureCampaign reloads
    /// the save in the next host session.
    /// </summary>
    private void ResetSession()
    {
        UnbindMessages(); shop?.Close(); shopPosition = null; shopVisit = 0; stockReady = false;
        ResetCashierCues();
        ResetDumpster(false); ClearCrewPerks(); ClearChalk(); ClearFrost(); ClearShopTools(); ClearGravityCamera();
        ClearUseGesture(); consumedChalkPress = null; bagInventory.Reset(); bagOwners = 0UL;
        waterHealing = 0; waterRegenRemaining = 0f; baskets.Clear(); roofScrap = null; syncedRoofScrap = null;
        walletHud.Clear();
        workLanding = false;
        network = null; round = null; slot = null; campaign = null; loadFailed = false; needsSave = false;
        nextTick = 0f; ResetMessages();
    }

    /// <summary>
    /// Host only, and skipped for challenge files and saves without a file name. The save is loaded
    /// once per slot name. A failure sets loadFailed, which keeps returning false until the slot
    /// changes or the session resets, so a bad save is not parsed again on every poll.
    /// </summary>
    private bool EnsureCampaign()
    {
        GameNetworkManager manager = GameNetworkManager.Instance;
        TimeOfDay day = TimeOfDay.Instance;
        if (!network || !network.IsServer || !manager || !day || !round || !round.IsSpawned || round.isChallengeFile || string.IsNullOrWhiteSpace(manager.currentSaveFileName))
            return false;
        string fileName = manager.currentSaveFileName;
        if (slot != fileName)
        {
            slot = fileName; stockReady = false; baskets.Clear(); roofScrap = null; loadFailed = false; needsSave = false;
            try
            {
                string json = ES3.Load(SaveKey, slot, string.Empty);
                // With no saved data, a new campaign starts at the game's current fulfilled-quota
                // count with catalog version 1.
                campaign = string.IsNullOrEmpty(json)
                    ? new Campaign { Cycle = day.timesFulfilledQuota, CatalogVersion = 1 }
                    : JsonUtility.FromJson<Campaign>(json);
                // A stored cycle ahead of the game's quota count means the data belongs to another
                // save. For example, Cycle 5 with 3 quotas fulfilled is rejected.
                if (campaign == null || campaign.Wallets == null || campaign.Cycle > day.timesFulfilledQuota)
                    throw new InvalidOperationException("The wallet data does not match the campaign save.");
                if (campaign.CatalogVersion > 1)
                    throw new InvalidOperationException("The save uses a newer product catalog.");
                // UpgradeCatalog reports whether it changed anything; if so, the campaign is
                // marked for saving.
                needsSave = campaign.UpgradeCatalog();
            }
            catch (Exception exception)
            {
                loadFailed = true;
                campaign = null;
                Logger.LogError("Could not load player wallets. " + exception);
            }
        }
        return !loadFailed && campaign != null;
    }

    private void PollHost()
    {
        // The shop is active only at the company while the ship is not leaving. shopVisit rises
        // each time shopPosition goes from null to set, so each new visit gets its own number.
        if (shop == null || !IsCompany(round) || round.shipIsLeaving) { shopPosition = null; stockReady = false; baskets.Clear(); }
        else if (shopPosition == null) { shopPosition = shop.Position; shopVisit++; }
        if (EnsureCampaign())
        {
            SyncCycle();
            // Stock is refreshed once per visit, and only after the ship phase ends.
            if (shopPosition != null && !round.inShipPhase && !stockReady)
            { if (campaign.RefreshStock()) needsSave = true; stockReady = true; }
            TrySpawnRoofScrap();
            // Landing on a timed level other than the company marks a work landing. StartWork runs
            // only once per campaign.
            if (HasLanded && !IsCompany(round) && round.currentLevel && round.currentLevel.planetHasTime)
            {
                workLanding = true;
                if (!campaign.StartedWork) { campaign.StartWork(); needsSave = true; }
            }
        }
        RefreshCrewPerks(); PollDumpster(); SendChangedStatus(); PollCashierCues();
    }

    /// <summary>
    /// Rebuilds the bag bitmask and glow grades from scratch on each poll. Dead players and players
    /// without a wallet add nothing.
    /// </summary>
    private void RefreshCrewPerks()
    {
        bagOwners = 0UL; glowGrades = default;
        if (campaign == null) return;
        foreach (ulong client in network.ConnectedClientsIds)
        {
            PlayerControllerB player = PlayerFromClient(client);
            if (!player || player.isPlayerDead) continue;
            Wallet wallet = campaign.Find(PlayerKey(player));
            if (wallet == null) continue;
            if (campaign.HasBag(wallet)) bagOwners |= BagInventory.Bit(player);
            glowGrades.Add(player, Product.Find(ProductId.Candy).LevelIn(wallet.Available));
        }
    }

    /// <summary>
    /// Only moves the campaign forward; a lower or equal quota count leaves it unchanged.
    /// </summary>
    private void SyncCycle()
    {
        int target = TimeOfDay.Instance.timesFulfilledQuota;
        if (target <= campaign.Cycle) return;
        campaign.AdvanceTo(target);
        needsSave = true;
    }

    /// <summary>
    /// Forwards straight to CrewWallet's static hook, so the value is shared, not held per
    /// instance.
    /// </summary>
    public Func<DepositItemsDesk, int> SupplementalCrewSaleValue {
        get => CrewWallet.SupplementalSaleValue;
        set => CrewWallet.SupplementalSaleValue = value;
    }

    /// <summary>
    /// Host only. The payout goes with a fresh status to every connected client whose player key
    /// matches. HandleStatus then records it on the wallet HUD because it is positive.
    /// </summary>
    private void WalletPaid(string key, long amount)
    {
        if (!network || !network.IsServer || messenger == null) return;
        foreach (ulong client in network.ConnectedClientsIds)
            if (PlayerKey(PlayerFromClient(client)) == key)
                SendStatus(client, StatusFor(client), payout: amount);
    }
}
