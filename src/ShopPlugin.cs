/*
 * Runs the shop's usable abilities for one client or host, along with the message names, wire
 * sizes and tuning constants shared by the rest of the plugin. Each frame, UpdateAbilityInput
 * reads the two slots from the last received ShopStatus and sends a key press to the chalk, frost
 * or tool path. Chalk marks are requested by clients, re-validated and raycast again on the
 * server, and then broadcast to every other client. Battery charges are reserved per client and
 * settled by a result that echoes the reservation time, or by a five-second expiry. Cashier voice
 * cues play locally and are forwarded with the current visit number so that receivers can drop
 * stale ones.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering.HighDefinition;
namespace ZabkowySklep
{
[BepInPlugin(Id, "Bummer Mart", Version)]
[BepInDependency("local.lethalcompany.polskiterminal", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("com.rune580.LethalCompanyInputUtils", "0.7.14")]
[BepInDependency("com.malco.lethalcompany.moreshipupgrades", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("FlipMods.TooManyEmotes", BepInDependency.DependencyFlags.SoftDependency)]
public sealed partial class ShopPlugin : BaseUnityPlugin
{
    AbilityInput abilityInput;
    internal const string Id = "storekeeper.zabkowysklep";
    internal const string Version = "0.25.3";
    const float DefaultMusicVolume = 0.68f;
    const string SaveKey = Id + ".campaign.v1";
    const string CompanyScene = "CompanyBuilding";
    /// <summary>
    /// Squared distance, so 9 corresponds to a 3-unit radius when compared against a squared
    /// magnitude.
    /// </summary>
    internal const float RegisterRangeSquared = 9f;
    /// <summary>
    /// Squared distance: 6.25 is 2.5 squared.
    /// </summary>
    const float ShelfRangeSquared = 6.25f;
    internal static ShopPlugin Instance;
    Harmony harmony;
    NetworkManager network;
    StartOfRound round;
    string slot;
    Campaign campaign;
    bool loadFailed, workLanding, needsSave;
    float nextTick, nextWelcome, nextIdleCue, nextPurchaseCue;
    Vector3? shopPosition;
    uint shopVisit;
    bool stockReady;
    ShopView shop;
    ulong bagOwners;
    Scene shopScene;
    int waterHealing;
    float waterRegenRemaining;
    ConfigEntry<float> musicVolume;
    GUIStyle toolMarkerStyle;
    /// <summary>
    /// Resolved once by reflection so the private isJumping field of PlayerControllerB can be read
    /// and written without a per-call lookup.
    /// </summary>
    static readonly AccessTools.FieldRef<PlayerControllerB, bool> Jumping =
        AccessTools.FieldRefAccess<PlayerControllerB, bool>("isJumping");
    /// <summary>
    /// Delegate bound to the private IsPlayerNearGround method, so it can be called on any player
    /// instance passed as the first argument.
    /// </summary>
    static readonly Func<PlayerControllerB, bool> NearGround =
        AccessTools.MethodDelegate<Func<PlayerControllerB, bool>>(
            AccessTools.Method(typeof(PlayerControllerB), "IsPlayerNearGround"));
    /// <summary>
    /// Delegate bound to the private Jump_performed method, taking a player and an
    /// input callback context.
    /// </summary>
    static readonly Action<PlayerControllerB, InputAction.CallbackContext> NativeJump =
        AccessTools.MethodDelegate<Action<PlayerControllerB, InputAction.CallbackContext>>(
            AccessTools.Method(typeof(PlayerControllerB), "Jump_performed"));
    float awaitingJumpApprovalUntil;
    double hotDogUntil;
    const int HotDogHealth = 150;
    const float HotDogDuration = 60f;
    const float HotDogReach = 2.5f;
    const string ShopHealthMessage = Id + "/1/health";
    const int ShopHealthSize = 12;

    GameObject useGesture;
    PlayerControllerB gesturePlayer;
    ProductId gestureProduct;
    float gestureStart;
    Material sodaFoamMaterial;
    const float FoamHalfHeight = 1.35f;
    /// <summary>
    /// Pools are created lazily, one per (player key, product id) pair. Capacity and recharge time
    /// come from the grade at first creation only, so a later call with a different grade returns
    /// the existing pool unchanged.
    /// </summary>
    AbilityCharges ChargePool(string player, Product product, byte grade)
    {
        var key = (player, product.Id);
        if (!abilityCharges.TryGetValue(key, out var charges))
            abilityCharges.Add(key, charges = new AbilityCharges(
                product.ChargeCapacity(grade), product.RechargeSeconds(grade)));
        return charges;
    }
    /// <summary>
    /// pendingBatteries holds references to pools in abilityCharges, so both are emptied together
    /// along with the other per-ability bookkeeping.
    /// </summary>
    void ClearAbilityCharges()
    {
        abilityCharges.Clear();
        pendingCookieJumps.Clear();
        pendingBatteries.Clear();
        hotDogBoosts.Clear();
    }
    /// <summary>
    /// Input is accepted only while chat is closed, the player's gameplay camera is the active
    /// view, the quick menu is shut and the messenger exists for sending requests.
    /// </summary>
    bool CanReceiveAbilityInput(PlayerControllerB player) =>
        CanUseShopAbilities && CanCastShopAbility(player) && !player.isTypingChat &&
        player.gameplayCamera && round.activeCamera == player.gameplayCamera &&
        (!player.quickMenuManager || !player.quickMenuManager.isMenuOpen) && messenger != null;
    const byte NoCharges = 255, UnlimitedUses = 254;
    /// <summary>
    /// The first slot is tested before the second, so if both keys go down in the same frame only
    /// the first slot's ability fires. Chalk is updated every frame, even with no press, because
    /// its aiming state carries over between frames.
    /// </summary>
    void UpdateAbilityInput()
    {
        var player = LocalPlayer;
        var product = ProductId.None;
        if (status.Active != 0UL && CanReceiveAbilityInput(player))
        {
            var slots = new AbilitySlots(status.Active, status.FirstActiveAbility);
            if (CanActivateSlot(slots.First, status.FirstUsesLeft) &&
                abilityInput.First.WasPressedThisFrame()) product = slots.First;
            else if (CanActivateSlot(slots.Second, status.SecondUsesLeft) &&
                abilityInput.Second.WasPressedThisFrame()) product = slots.Second;
        }
        // Captured before UpdateChalk runs, so that a press of another slot made while a chalk
        // preview was open at the start of the frame is swallowed instead of also firing that
        // ability.
        var wasAiming = aimingChalk;
        UpdateChalk(product == ProductId.Chalk);
        if (product == ProductId.None || product == ProductId.Chalk || wasAiming) return;
        // Ice cream goes to the frost cast; every other non-chalk product goes through the shared
        // tool path.
        if (product == ProductId.IceCream) UseFrost();
        else UseShopTool(player, product);
    }
    /// <summary>
    /// When uses are not spent, any filled slot can fire. Otherwise the slot needs a remaining use,
    /// except Insoles, which still fire at zero uses while a jump multiplier above 1 is ready.
    /// </summary>
    bool CanActivateSlot(ProductId item, byte remaining) =>
        item != ProductId.None && (!SpendShopUses || remaining > 0 ||
        (item == ProductId.Insoles && readyJumpMultiplier > 1f));
    /// <summary>
    /// Predicts which key a product will use by merging ordered and basket products. A product not
    /// yet held is added at level 1 only when fewer than two products are present, so a would-be
    /// third product gets the generic translated phrase.
    /// </summary>
    internal string ProductKeyName(Product product)
    {
        if (!product.HasAbility) return string.Empty;
        var active = status.Ordered | status.Basket;
        var first = status.FirstOrderedAbility != ProductId.None
            ? status.FirstOrderedAbility : status.FirstBasketAbility;
        if (product.LevelIn(active) == 0 && Product.Count(active) < Campaign.Limit)
            active = product.WithLevel(active, 1);
        var slots = new AbilitySlots(active, first);
        if (slots.First == product.Id) return abilityInput.BindingName(true);
        if (slots.Second == product.Id) return abilityInput.BindingName(false);
        return ShopLanguage.T("the assigned ability key");
    }
    /// <summary>
    /// Chalk is counted per landing: daily uses minus this player's count, with the count ignored
    /// if chalkSeed belongs to an earlier map seed. For example, 3 daily uses with 5 recorded gives
    /// Max(0, -2) = 0. Other products report full capacity and readyAt 0 when uses are not spent or
    /// no pool exists yet.
    /// </summary>
    byte RemainingUses(string player, ulong active, ProductId item, out double readyAt)
    {
        readyAt = 0;
        if (item == ProductId.None || player == null) return 0;
        var product = Product.Find(item);
        var grade = product.LevelIn(active);
        if (item == ProductId.Chalk)
        {
            var used = 0;
            if (SpendShopUses && chalkSeed == round.randomMapSeed) chalkUses.TryGetValue(player, out used);
            return (byte)Mathf.Max(0, product.DailyUses(grade) - used);
        }
        if (!SpendShopUses || !abilityCharges.TryGetValue((player, item), out var charges))
            return (byte)product.ChargeCapacity(grade);
        var remaining = charges.Available(network.ServerTime.Time);
        readyAt = charges.NextReady;
        return remaining;
    }
    /// <summary>
    /// The HUD hides until a status has arrived, whenever the player is dead, in the terminal or in
    /// the quick menu, when the HUD's utility key text is missing, and when the first slot is
    /// empty.
    /// </summary>
    void UpdateAbilityHud()
    {
        var screen = HUDManager.Instance;
        var player = LocalPlayer;
        if (!receivedStatus || !CanUseShopAbilities || !player || !player.isPlayerControlled ||
            player.isPlayerDead || player.inTerminalMenu ||
            (player.quickMenuManager && player.quickMenuManager.isMenuOpen) ||
            !screen || !screen.utilitySlotKeyText)
        {
            abilityHud.Hide();
            return;
        }
        var active = new AbilitySlots(status.Active, status.FirstActiveAbility);
        if (active.First == ProductId.None) { abilityHud.Hide(); return; }
        abilityHud.Update(screen.utilitySlotKeyText, status, active, abilityInput,
            !SpendShopUses, readyJumpMultiplier > 1f, network.ServerTime.Time,
            HotDogHint(player, active));
    }
    /// <summary>
    /// One reservation per client, keyed by the time it was made. A new reservation replaces the
    /// old one, so a late result carrying the old time no longer matches in ResolveBattery.
    /// </summary>
    void ReserveBattery(ulong client, AbilityCharges charges, double now) =>
        pendingBatteries[client] = (charges, now);
    /// <summary>
    /// Server only. A reservation with no result after 5 seconds is resolved as not applied; one
    /// made at time 100.0 expires at 105.0. Expired keys are gathered first because ResolveBattery
    /// removes entries from the dictionary being enumerated.
    /// </summary>
    void UpdateBatteryReservations(double now)
    {
        if (!network.IsServer) return;
        foreach (var pending in pendingBatteries)
            if (now >= pending.Value.Ticket + 5.0)
                expiredBatteries.Add(pending.Key);
        foreach (var client in expiredBatteries) ResolveBattery(client, pendingBatteries[client].Ticket, false);
        expiredBatteries.Clear();
    }
    /// <summary>
    /// The ticket is the reservation time. The host resolves directly, while a client sends seed,
    /// ticket and flag to the server (client id 0).
    /// </summary>
    void FinishBatteryCast(double ticket, bool applied)
    {
        if (network.IsServer) ResolveBattery(network.LocalClientId, ticket, applied);
        else using (var message = new FastBufferWriter(BatteryResultSize, Allocator.Temp))
        {
            message.WriteValueSafe(round.randomMapSeed);
            message.WriteValueSafe(ticket);
            message.WriteValueSafe(applied);
            messenger.SendNamedMessage(BatteryResultMessage, 0UL, message);
        }
    }
    /// <summary>
    /// The payload must be exactly 13 bytes (4 + 8 + 1). A result whose seed differs from the
    /// current map seed comes from an earlier landing and is dropped.
    /// </summary>
    void ReceiveBatteryResult(ulong client, FastBufferReader reader)
    {
        if (!CanUseShopAbilities || reader.Length - reader.Position != BatteryResultSize) return;
        reader.ReadValueSafe(out int seed);
        reader.ReadValueSafe(out double ticket);
        reader.ReadValueSafe(out bool applied);
        if (seed == round.randomMapSeed) ResolveBattery(client, ticket, applied);
    }
    /// <summary>
    /// Resolves only when the ticket equals the stored time exactly. Because the same double is
    /// echoed back, equality holds, and a superseded or already-settled ticket does nothing.
    /// </summary>
    void ResolveBattery(ulong client, double ticket, bool applied)
    {
        if (!pendingBatteries.TryGetValue(client, out var pending) || pending.Ticket != ticket) return;
        pendingBatteries.Remove(client);
        pending.Stock.Resolve(ticket, network.ServerTime.Time, !applied);
    }

    const string RequestMessage = Id + "/17/request";
    const string OrderMessage = Id + "/17/basket";
    const string StatusMessage = Id + "/17/status";
    const int OrderSize = 20;
    const int StatusSize = 143;
    const string BatteryResultMessage = Id + "/1/battery-result";
    /// <summary>
    /// 4 + 8 + 1 = 13 bytes: map seed, ticket, applied flag.
    /// </summary>
    const int BatteryResultSize = sizeof(int) + sizeof(double) + sizeof(bool);
    const string CashierMessage = Id + "/1/cashier";
    /// <summary>
    /// 4 + 1 = 5 bytes: visit number and cue value.
    /// </summary>
    const int CashierMessageSize = sizeof(uint) + sizeof(byte);
    CustomMessagingManager messenger;
    ShopStatus status;
    bool receivedStatus;
    float nextRequest;
    ulong nextOrder, pendingOrder;
    uint pendingVisit;
    int pendingTarget;
    BasketAction pendingAction;
    ProductId pendingProduct;
    byte pendingLevel;
    float pendingSince;
    string feedback;
    /// <summary>
    /// Zeroing the timers lets the next visitor be welcomed immediately.
    /// </summary>
    void ResetCashierCues()
    {
        shopVisitors.Clear();
        nextWelcome = nextIdleCue = nextPurchaseCue = 0;
    }
    /// <summary>
    /// Reads ConnectedClientsIds, which Netcode exposes on the server. HashSet.Add returns true
    /// only for a newly eligible player, so a welcome is due only on a fresh entry. Players who
    /// leave, die, climb a ladder or enter a special animation are removed.
    /// </summary>
    void PollCashierCues()
    {
        if (!shopPosition.HasValue) { ResetCashierCues(); return; }
        var shopperPresent = shopVisitors.Count > 0;
        var welcomeReady = false;
        foreach (var id in network.ConnectedClientsIds)
        {
            var player = PlayerFromClient(id);
            if (player && player.isPlayerControlled && !player.isPlayerDead &&
                !player.isClimbingLadder && !player.inSpecialInteractAnimation &&
                ShopView.Inside(player.transform.position, shopPosition.Value))
                welcomeReady |= shopVisitors.Add(id);
            else shopVisitors.Remove(id);
        }
        // Welcome takes priority. If nobody was inside before this poll, the idle timer is pushed
        // 42 s ahead instead. For example, a first arrival at t=10 gets a welcome, and CueCashier
        // then sets nextWelcome to 17 and nextIdleCue to 52.
        var now = Time.unscaledTime;
        if (welcomeReady && now >= nextWelcome) CueCashier(CashierCue.Welcome);
        else if (!shopperPresent) nextIdleCue = now + 42f;
        else if (shopVisitors.Count > 0 && now >= nextIdleCue) CueCashier(CashierCue.Idle);
    }
    /// <summary>
    /// Purchase cues are throttled to one per 2.9 s. Any cue that plays pushes the welcome back 7 s
    /// and the idle chatter back 42 s. Forwarding is skipped when the host is the only connection.
    /// </summary>
    void CueCashier(CashierCue cue)
    {
        var now = Time.unscaledTime;
        if (cue == CashierCue.Purchase)
        {
            if (now < nextPurchaseCue) return;
            nextPurchaseCue = now + 2.9f;
        }
        nextWelcome = now + 7f;
        nextIdleCue = now + 42f;
        shop?.PlayCashierCue(cue);
        if (messenger == null || network.ConnectedClientsIds.Count <= 1) return;
        using (var message = new FastBufferWriter(CashierMessageSize, Allocator.Temp))
        {
            // The visit number lets receivers ignore cues meant for a different shop visit.
            message.WriteValueSafe(shopVisit);
            var value = (byte)cue;
            message.WriteValueSafe(value);
            foreach (var id in network.ConnectedClientsIds)
                if (id != network.LocalClientId) messenger.SendNamedMessage(CashierMessage, id, message);
        }
    }
    /// <summary>
    /// Accepted only from the server, at exactly 5 bytes, for the visit shown in the current
    /// status, and only for cue values 1 to 3.
    /// </summary>
    void ReceiveCashierCue(ulong sender, FastBufferReader reader)
    {
        if (sender != NetworkManager.ServerClientId || reader.Length - reader.Position != CashierMessageSize) return;
        reader.ReadValueSafe(out uint visit);
        reader.ReadValueSafe(out byte cue);
        if (status.HasShop && status.Visit == visit && cue >= 1 && cue <= 3)
            shop?.PlayCashierCue((CashierCue)cue);
    }

    const string ChalkRequest = Id + "/11/chalk-request";
    const string ChalkDrawn = Id + "/10/chalk-drawn";
    /// <summary>
    /// 4 + 4 + 36 = 44 bytes: seed, mark id, then position, normal and up as three floats each.
    /// </summary>
    const int MarkSize = sizeof(int) + sizeof(int) + sizeof(float) * 9;
    /// <summary>
    /// 28 bytes: seed, eye position and look direction. The oriented form adds 12 bytes for the up
    /// vector, making 40, and the receiver tells them apart by length alone.
    /// </summary>
    const int BasicRequestSize = sizeof(int) + sizeof(float) * 6;
    const int OrientedRequestSize = sizeof(int) + sizeof(float) * 9;
    /// <summary>
    /// Raycast reach in units, and degrees turned per scroll-wheel step.
    /// </summary>
    const float MarkRange = 3.7f, ScrollStepAngle = 15f;
    /// <summary>
    /// The server keeps at most this many marks; the oldest is dropped first.
    /// </summary>
    const int MaxVisibleMarks = 512;
    /// <summary>
    /// Extra layer bits OR-ed onto the round's collider mask when raycasting for a surface.
    /// </summary>
    static readonly int ChalkSurfaceLayers = 1 << 0 | 1 << 9 | 1 << 15 | 1 << 31;
    Mesh chalkMesh;
    Material chalkMaterial;
    Texture2D chalkTexture;
    GameObject chalkPreview;
    Material chalkPreviewMaterial;
    bool aimingChalk;
    float chalkAngle;
    InputControl consumedChalkPress;
    int chalkSeed, nextChalkMark;
    CrewGrades glowGrades;
    const string DumpsterMessage = Id + "/10/dumpster";
    const float HideDuration = 3f;
    PlayerControllerB binPending, binOccupant;
    float binReadyAt, binEntryGrace;
    PlayerControllerB hiddenLocal;
    Vector3 hiddenAt, hiddenExit;
    bool previousMoveInput, previousCrouch;
    const string FrostRequest = Id + "/6/frost-request";
    const string FrostTargetMessage = Id + "/1/frost-target";
    const string FrostCastMessage = Id + "/6/frost-cast";
    const int FrostRequestSize = 4, FrostCastSize = 41, FrostTargetSize = 20;
    const float FrostRange = 5f, FrostEndRadius = 1.5f;
    const double FrostRecovery = 12.0;
    int? frostSeed;
    Material frostCoatingMaterial;
    Texture2D frostCoatingTexture;
    Mesh frostHitMesh, frostCrystal;
    Material frostMaterial, frostMistMaterial;
    Texture2D frostMistTexture;

    /// <summary>
    /// When abilities are unavailable, all chalk state is wiped. Otherwise the first key press
    /// opens a preview, a second press while aiming places the mark, and a left click cancels.
    /// </summary>
    void UpdateChalk(bool keyPressed)
    {
        if (!CanUseShopAbilities)
        {
            if (aimingChalk || chalkObjects.Count > 0 || chalkHistory.Count > 0 || chalkUses.Count > 0) ClearChalk();
            return;
        }
        SetChalkLanding(round.randomMapSeed);
        var player = LocalPlayer;
        if (!aimingChalk && !keyPressed) return;
        if (!CanAimChalk(player)) { CancelChalkPreview(); return; }
        var mouse = Mouse.current;
        if (mouse?.leftButton.wasPressedThisFrame == true) { CancelChalkPreview(); return; }
        // Evaluated before aimingChalk is set, so it is true only for a press made while a preview
        // was already open.
        var startedAiming = aimingChalk && keyPressed;
        aimingChalk = true;
        var scroll = mouse?.scroll.y.ReadValue() ?? 0f;
        if (scroll != 0)
        {
            // Raw scroll is divided by 120 per notch, rounded and clamped to 1–6 steps. A value of
            // 240 gives 2 steps (30°), and a small value such as 10 rounds to 0 but is clamped up
            // to 1 step.
            var wheelSteps = Mathf.Clamp(Mathf.RoundToInt(Mathf.Abs(scroll) / 120f), 1, 6);
            chalkAngle = Mathf.Repeat(chalkAngle + Mathf.Sign(scroll) * wheelSteps * ScrollStepAngle, 360f);
        }
        var look = player.gameplayCamera.transform;
        if (!TryChalkSurface(look.position, look.forward, out var hit))
        { if (chalkPreview && chalkPreview.activeSelf) chalkPreview.SetActive(false); return; }
        var up = DefaultChalkUp(hit.normal, look.forward, player.transform.forward);
        // An up vector shorter than about 0.28 (squared 0.08) cannot orient the mark, so the
        // preview is hidden.
        if (up.sqrMagnitude < 0.08f)
        { if (chalkPreview && chalkPreview.activeSelf) chalkPreview.SetActive(false); return; }
        up = (Quaternion.AngleAxis(chalkAngle, hit.normal) * up.normalized);
        // Only the eye position and look direction are sent, and the server repeats the raycast
        // itself; the rotated up vector travels as the orientation.
        if (startedAiming) { CancelChalkPreview(); RequestChalkMark(look.position, look.forward, up); }
        else ShowChalkPreview(hit.point, hit.normal, up);
    }
    bool CanAimChalk(PlayerControllerB player) =>
        CanReceiveAbilityInput(player) && PerkStrength(player, ProductId.Chalk, false) != 0;
    internal bool ChalkConsumesScroll(PlayerControllerB player) =>
        aimingChalk && player == LocalPlayer && CanAimChalk(player);
    /// <summary>
    /// Handles only the local player's left mouse button. A performed press while aiming is
    /// recorded and cancels the preview; the matching canceled event for that same control is then
    /// also claimed and clears the record.
    /// </summary>
    internal bool ConsumeChalkClick(PlayerControllerB player, InputAction.CallbackContext context)
    {
        if (player != LocalPlayer || !(context.control?.device is Mouse mouse) || context.control != mouse.leftButton)
            return false;
        if (context.canceled && consumedChalkPress == context.control)
        { consumedChalkPress = null; return true; }
        if (!context.performed || !ChalkConsumesScroll(player)) return false;
        consumedChalkPress = context.control;
        CancelChalkPreview();
        return true;
    }
    /// <summary>
    /// The map seed is included so the server can reject requests made during a different landing.
    /// </summary>
    void RequestChalkMark(Vector3 start, Vector3 direction, Vector3? orientation)
    {
        if (network.IsServer) TryPlaceChalk(network.LocalClientId, chalkSeed, start, direction, orientation);
        else using (var message = new FastBufferWriter(orientation.HasValue ? OrientedRequestSize : BasicRequestSize, Allocator.Temp))
        {
            message.WriteValueSafe(chalkSeed);
            message.WriteValueSafe(start);
            message.WriteValueSafe(direction);
            if (orientation.HasValue) message.WriteValueSafe(orientation.Value);
            messenger.SendNamedMessage(ChalkRequest, 0, message);
        }
    }
    void ReceiveChalkRequest(ulong client, FastBufferReader reader)
    {
        var remaining = reader.Length - reader.Position;
        if (remaining != BasicRequestSize && remaining != OrientedRequestSize) return;
        reader.ReadValueSafe(out int seed);
        reader.ReadValueSafe(out Vector3 start);
        reader.ReadValueSafe(out Vector3 direction);
        Vector3? orientation = null;
        if (remaining == OrientedRequestSize) { reader.ReadValueSafe(out Vector3 value); orientation = value; }
        TryPlaceChalk(client, seed, start, direction, orientation);
    }
    /// <summary>
    /// Server-side placement. It checks reach, direction, daily limit, surface, orientation and
    /// duplicates, and counts a use only after all of them pass.
    /// </summary>
    void TryPlaceChalk(ulong client, int seed, Vector3 start, Vector3 direction, Vector3? orientation)
    {
        if (!network.IsServer || !network.ConnectedClients.ContainsKey(client) || !CanUseShopAbilities ||
            seed != round.randomMapSeed || !EnsureCampaign())
        { Logger.LogDebug("Trail Mix request outside the current landing."); return; }
        SetChalkLanding(seed);
        var player = PlayerFromClient(client);
        if (!CanCastShopAbility(player)) return;
        var eye = start - player.transform.position;
        // With gravity data, the eye must be within 2.8 units in full 3D. Without it, the limits
        // are 1.5 units horizontally and 2.8 vertically; for example, 1.0 sideways and 1.6 up is
        // accepted.
        var reachesFooting = TryGetGravity(client, out var gravity)
            ? eye.sqrMagnitude < 2.8f * 2.8f
            : (Vector3.ProjectOnPlane(eye, Vector3.up).sqrMagnitude < 1.5f * 1.5f &&
                Mathf.Abs(eye.y) < 2.8f);
        // Written as negated comparisons so that a NaN direction, which fails every comparison, is
        // rejected too.
        if (!reachesFooting || !(direction.sqrMagnitude > 0.94f) || !(direction.sqrMagnitude < 1.06f))
        { Logger.LogDebug("Trail Mix target outside reach. Eye offset " + eye); return; }
        var key = PlayerKey(player);
        if (key == null) return;
        var product = Product.Find(ProductId.Chalk);
        var limit = product.DailyUses(product.LevelIn(campaign.Find(key)?.Available ?? 0));
        // A limit of 0 means the player holds no chalk grade in the campaign, so nothing is
        // placed.
        if (limit == 0) return;
        chalkUses.TryGetValue(key, out var used);
        var charges = SpendShopUses;
        if (charges && used >= limit)
        { Logger.LogDebug("Trail Mix charges exhausted. Used " + used + ", limit " + limit + "."); return; }
        if (!TryChalkSurface(start, direction, out var hit)) { Logger.LogDebug("Trail Mix could not find a nearby surface."); return; }
        if (orientation.HasValue && !(orientation.Value.sqrMagnitude > 0.94f && orientation.Value.sqrMagnitude < 1.06f)) return;
        // A client-supplied up vector is flattened onto the server's own hit surface.
        var up = orientation.HasValue ? Vector3.ProjectOnPlane(orientation.Value, hit.normal)
            : DefaultChalkUp(hit.normal, direction, player.transform.forward);
        if (up.sqrMagnitude < 0.08f) return;
        // A hit within about 0.19 units (squared 0.035) of an existing mark is ignored without
        // spending a use.
        if (chalkHistory.Exists(existing => (existing.Position - hit.point).sqrMagnitude < 0.035f)) return;
        if (charges) chalkUses[key] = used + 1;
        if (chalkHistory.Count == MaxVisibleMarks) chalkHistory.RemoveAt(0);
        var mark = new ChalkMark { Id = ++nextChalkMark, Position = hit.point, Normal = hit.normal, Up = up.normalized };
        chalkHistory.Add(mark);
        DrawChalkMark(mark);
        foreach (var id in network.ConnectedClientsIds)
            if (id != network.LocalClientId) SendChalkMark(id, mark);
    }
    bool TryChalkSurface(Vector3 start, Vector3 direction, out RaycastHit hit)
    {
        var layers = round.collidersAndRoomMaskAndDefault | ChalkSurfaceLayers;
        return Physics.Raycast(start, direction, out hit, MarkRange, layers, QueryTriggerInteraction.Ignore);
    }
    /// <summary>
    /// On steep surfaces, where the normal's vertical part is under 0.6, world up is projected onto
    /// the surface. On floors and ceilings the view direction is used instead; for example, floor
    /// normal (0,1,0) and view (0,-0.7,0.7) give (0,0,0.7). When that collapses, the player's
    /// forward is used.
    /// </summary>
    static Vector3 DefaultChalkUp(Vector3 normal, Vector3 direction, Vector3 playerForward)
    {
        var up = Vector3.ProjectOnPlane(
            Mathf.Abs(normal.y) < 0.6f ? Vector3.up : direction, normal);
        if (up.sqrMagnitude >= 0.08f) return up;
        return Vector3.ProjectOnPlane(playerForward, normal);
    }
    void SendChalkMark(ulong client, ChalkMark mark)
    {
        using (var message = new FastBufferWriter(MarkSize, Allocator.Temp))
        {
            message.WriteValueSafe(chalkSeed);
            message.WriteValueSafe(mark.Id);
            message.WriteValueSafe(mark.Position);
            message.WriteValueSafe(mark.Normal);
            message.WriteValueSafe(mark.Up);
            messenger.SendNamedMessage(ChalkDrawn, client, message);
        }
    }
    /// <summary>
    /// Marks are accepted only from the server, at exactly 44 bytes, and for the current map seed.
    /// </summary>
    void ReceiveChalkMark(ulong sender, FastBufferReader reader)
    {
        if (sender != NetworkManager.ServerClientId || !CanUseShopAbilities || reader.Length - reader.Position != MarkSize) return;
        reader.ReadValueSafe(out int seed);
        if (seed != round.randomMapSeed) return;
        SetChalkLanding(seed);
        ChalkMark mark = default;
        reader.ReadValueSafe(out mark.Id);
        reader.ReadValueSafe(out mark.Position);
        reader.ReadValueSafe(out mark.Normal);
        reader.ReadValueSafe(out mark.Up);
        DrawChalkMark(mark);
    }

    static readonly int NonGripLayers = (1 << 0) | (1 << 8) | (1 << 15) | (1 << 16) |
        (1 << 21) | (1 << 24) | (1 << 31);
    Transform compensatedCamera;
    Quaternion cameraBaseRotation, cameraAppliedRotation;
    Transform compensatedVisor;
    Vector3 visorBasePosition, visorAppliedPosition;
    Quaternion visorBaseRotation, visorAppliedRotation;
    float gravityLookDown, gravityLookDownUntil;

    const string GravityPoseMessage = Id + "/1/gravity-pose";
    const int GravityPoseSize = 29;

    /// <summary>
    /// Compared with OrdinalIgnoreCase, so item names match regardless of letter case.
    /// </summary>
    static readonly HashSet<string> BaseRoofScrap = new HashSet<string>(new[] {
        "Boombox", "Airhorn", "Lucky golden dollar", "Ring", "Flashlight", "Gold bar",
        "Eggs", "Brush", "Big red button", "Yield sign", "Clownfish"
    }, StringComparer.OrdinalIgnoreCase);
    GrabbableObject roofScrap;
    ulong? syncedRoofScrap;
    const FrameSettingsField CameraFog = FrameSettingsField.AtmosphericScattering;
    const FrameSettingsField CameraVolumes = FrameSettingsField.Volumetrics;
    double scanVisionUntil;
    float nextSmokeScan;
    Camera scannerCamera;
    HDAdditionalCameraData scannerCameraSettings;
    Light scannerLamp;
    bool usedCustomSettings, usedFogOverride, renderedFog, usedVolumeOverride, renderedVolumes;

    const string ToolRequest = Id + "/4/tool-request";
    const string ToolCastMessage = Id + "/7/tool-cast";
    const int ToolRequestSize = 30;
    const int ToolCastSize = 93;
    int? toolSeed;

    const float DodgeDuration = 0.26f;
    const float DodgeRecovery = 1f;
    const float PullDuration = 0.55f;
    const string PullLandingMessage = Id + "/1/pull-landing";
    const int PullLandingSize = 33;

    const float TossDuration = 0.62f, SodaSettleTime = 0.22f;
    const float SodaBallRadius = 0.144f;
    /// <summary>
    /// NameToLayer returns -1 when no layer with that name exists.
    /// </summary>
    static readonly int PropsLayer = LayerMask.NameToLayer("MapHazards");
    Material sodaMetal;
    AudioClip sodaFizzle, sodaImpact;

    const string JumpVisualMessage = Id + "/2/jump-visual";
    const int JumpVisualSize = 13;
}

}
