/*
 * Handles the local player's keys for shop-bought abilities, counts each player's remaining daily
 * uses, and drives the ability HUD and the host's cashier voice cues, which are sent to the other
 * clients. It also runs the chalk ("Trail Mix") arrows. Locally, the first key press starts a live
 * preview, the scroll wheel rotates it and a second press sends a request. The server checks
 * reach, charges and duplicates, draws the mark and sends it to every other client. Chalk state
 * and use counts are tied to round.randomMapSeed, so they reset on each new landing. UpdateChalk
 * runs before any other ability is dispatched, and while chalk is being aimed it swallows every
 * other ability press.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using LethalCompanyInputUtils.Api;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ZabkowySklep;

[BepInPlugin(Id, "Bummer Mart", Version)]
[BepInDependency("local.lethalcompany.polskiterminal", DependencyFlags.SoftDependency)]
[BepInDependency("com.rune580.LethalCompanyInputUtils", "0.7.14")]
[BepInDependency("com.malco.lethalcompany.moreshipupgrades", DependencyFlags.SoftDependency)]
[BepInDependency("FlipMods.TooManyEmotes", DependencyFlags.SoftDependency)]
public sealed partial class ShopPlugin : BaseUnityPlugin
{
    internal const string Id = "galtavo.zabkowysklep";
    internal const string Version = "0.21.0";
    private const float DefaultMusicVolume = .68F;
    private const string SaveKey = Id + ".campaign.v1";
    private const string CompanyScene = "CompanyBuilding";
    /// <summary>
    /// Squared distance, so the comparison needs no square root: 9 is a reach of 3 units.
    /// </summary>
    internal const float RegisterRangeSquared = 9F;
    /// <summary>
    /// Squared shelf reach: 6.25 is 2.5 units.
    /// </summary>
    private const float ShelfRangeSquared = 6.25F;

    internal static ShopPlugin Instance = null!;

    private Harmony? harmony;
    private NetworkManager? network;
    private StartOfRound? round;
    private Unity.Netcode.CustomMessagingManager? messenger;
    private AbilityInput? abilityInput;
    private const string CashierMessage = Id + "/1/cashier";
    /// <summary>
    /// Payload is the visit number (uint, 4 bytes) plus the cue (1 byte).
    /// </summary>
    private const int CashierMessageSize = 5;
    /// <summary>
    /// Cue cooldown deadlines, measured in Time.unscaledTime.
    /// </summary>
    private float nextWelcome, nextIdleCue, nextPurchaseCue;
    private string? slot;
    private Campaign? campaign;
    private bool loadFailed, workLanding, needsSave;
    private float nextTick;
    private ShopStatus status;
    private bool receivedStatus;
    private Vector3? shopPosition;
    private uint shopVisit;
    private bool stockReady;
    private float nextRequest;
    private ulong nextOrder;
    private ulong pendingOrder;
    private uint pendingVisit;
    private int pendingTarget;
    private BasketAction pendingAction;
    private ProductId pendingProduct;
    private byte pendingLevel;
    private float pendingSince;
    private string? feedback;
    private ShopView? shop;
    private ulong bagOwners;
    private Scene shopScene;
    private int waterHealing;
    private float waterRegenRemaining;
    private ConfigEntry<float> musicVolume = null!;
    private GUIStyle? toolMarkerStyle;
    private float hotDogUntil;
    private const int HotDogHealth = 150;
    private const float HotDogDuration = 60F;
    private const string ShopHealthMessage = Id + "/1/health";
    private const int ShopHealthSize = 12;
    private GameObject? useGesture;
    private PlayerControllerB? gesturePlayer;
    private ProductId gestureProduct;
    private float gestureStart;
    private const string ChalkRequest = Id + "/10/chalk-request";
    private const string ChalkDrawn = Id + "/10/chalk-drawn";
    /// <summary>
    /// Drawn mark: seed (4), mark id (4) and position, normal and up vectors (3 × 12) make 44
    /// bytes.
    /// </summary>
    private const int MarkSize = 44;
    /// <summary>
    /// Chalk request without orientation: seed (4 bytes) plus start and direction vectors (12 bytes
    /// each) makes 28 bytes; OrientedRequestSize adds a third vector to make 40.
    /// ReceiveChalkRequest tells the two apart only by length.
    /// </summary>
    private const int BasicRequestSize = 28;
    private const int OrientedRequestSize = 40;
    /// <summary>
    /// Raycast length for chalk, used the same way by the client preview and the server check.
    /// </summary>
    private const float MarkRange = 3.7F;
    /// <summary>
    /// Degrees added for each scroll-wheel notch while aiming chalk.
    /// </summary>
    private const float ScrollStepAngle = 15F;
    /// <summary>
    /// Named layers that chalk may land on; TryChalkSurface ORs them with the round's own collider
    /// mask.
    /// </summary>
    private static readonly int ChalkSurfaceLayers = LayerMask.GetMask("Default", "Props", "Props2", "Props3", "Props4", "Room", "Vehicle");
    private Mesh? chalkMesh;
    private Material? chalkMaterial;
    private Texture2D? chalkTexture;
    private GameObject? chalkPreview;
    private Material? chalkPreviewMaterial;
    private bool aimingChalk;
    /// <summary>
    /// Extra rotation in degrees around the surface normal, kept in the range 0–360 and reset to 0
    /// whenever the preview is cancelled.
    /// </summary>
    private float chalkAngle;
    /// <summary>
    /// The mouse control whose press was swallowed, so that its release can be swallowed too.
    /// </summary>
    private InputControl? consumedChalkPress;
    /// <summary>
    /// Map seed the chalk state belongs to; when it differs from round.randomMapSeed, the marks and
    /// counts are stale.
    /// </summary>
    private int chalkSeed;
    private CrewGrades glowGrades;
    private const string DumpsterMessage = Id + "/10/dumpster";
    private const float HideDuration = 3F;
    private PlayerControllerB? binPending;
    private PlayerControllerB? binOccupant;
    private float binReadyAt, binEntryGrace;
    private PlayerControllerB? hiddenLocal;
    private Vector3 hiddenAt, hiddenExit;
    private bool previousMoveInput, previousCrouch;
    private const string FrostRequest = Id + "/4/frost-request";
    private const string FrostTargetMessage = Id + "/1/frost-target";
    private const string FrostCastMessage = Id + "/4/frost-cast";
    private const int FrostRequestSize = 4;
    private const int FrostCastSize = 41;
    private const int FrostTargetSize = 20;
    private const float FrostRange = 5F;
    private const float FrostEndRadius = 1.5F;
    private int? frostSeed;
    private Material? frostCoatingMaterial;
    private Texture2D? frostCoatingTexture;
    private Mesh? frostHitMesh, frostCrystal;
    private Material? frostMaterial, frostMistMaterial;
    private Texture2D? frostMistTexture;
    private const string GravityPoseMessage = Id + "/1/gravity-pose";
    private const int GravityPoseSize = 29;
    private static readonly int NonGripLayers = LayerMask.GetMask("Default", "Props", "Props2", "Props3", "Props4", "Room", "Vehicle", "InteractableObject", "DecalStickableSurface");
    private Transform? compensatedCamera;
    private Quaternion cameraBaseRotation, cameraAppliedRotation;
    private static readonly HashSet<string> BaseRoofScrap = ["Airhorn", "Bell", "Big bolt", "Bottle", "Clown horn", "Dentures", "Easter egg", "Egg beater", "Flask", "Golden cup", "Painting", "Homemade Flashbang", "Jar of Pickles", "Magic 7 ball", "Honk / Physical Media", "Pro-flashlight", "Stop Sign", "Snow globe", "Tattered Metal Sheet", "Teeth", "Tragedy / Comedy", "Toy cube", "Toy robot", "V-type engine", "Whoopie Cushion"];
    private GrabbableObject? roofScrap;
    private ulong? syncedRoofScrap;
    private const FrameSettingsField CameraFog = FrameSettingsField.AtmosphericScattering;
    private const FrameSettingsField CameraVolumes = FrameSettingsField.Volumetrics;
    private double scanVisionUntil;
    private float nextSmokeScan;
    private Camera? scannerCamera;
    private HDAdditionalCameraData? scannerCameraSettings;
    private Light? scannerLamp;
    private bool usedCustomSettings, usedFogOverride, renderedFog, usedVolumeOverride, renderedVolumes;
    private const string ToolRequest = Id + "/2/tool-request";
    private const string ToolCastMessage = Id + "/4/tool-cast";
    private const int ToolRequestSize = 30;
    private const int ToolCastSize = 85;
    private const byte NoCharges = 255;
    private int? toolSeed;
    private const float DodgeDuration = .26F;
    private const float DodgeRecovery = 1F;
    private const float PullDuration = .55F;
    private const string PullLandingMessage = Id + "/1/pull-landing";
    private const int PullLandingSize = 33;
    private const float TossDuration = .62F;
    private const float SodaSettleTime = .22F;
    private const float SodaBallRadius = .144F;
    private static readonly int[] SodaSeconds = [3, 4, 5, 7];
    private static readonly int PropsLayer = LayerMask.NameToLayer("Props");
    private Material? sodaMetal;
    private AudioClip? sodaFizzle;
    private AudioClip? sodaImpact;
    private const string JumpVisualMessage = Id + "/1/jump-visual";
    private const int JumpVisualSize = 13;
    private const string RequestMessage = Id + "/14/request";
    private const string OrderMessage = Id + "/14/basket";
    private const string StatusMessage = Id + "/14/status";
    private const int OrderSize = 20;
    private const int StatusSize = 127;

    /// <summary>
    /// The messenger must exist because every ability request after this point is a named message.
    /// </summary>
    private bool CanReceiveAbilityInput(PlayerControllerB player) =>
        CanDrawOnMoon && CanCastShopAbility(player) && !player.isTypingChat &&
        player.gameplayCamera != null && round!.activeCamera == player.gameplayCamera &&
        (player.quickMenuManager == null || !player.quickMenuManager.isMenuOpen) &&
        messenger != null;

    /// <summary>
    /// Runs every frame. The first slot is checked before the second, so at most one ability fires
    /// per frame, and a slot with no uses left ignores its key entirely.
    /// </summary>
    private void UpdateAbilityInput()
    {
        PlayerControllerB player = LocalPlayer!;
        ProductId pressed = ProductId.None;
        if (status.Active != 0 && CanReceiveAbilityInput(player))
        {
            AbilitySlots slots = new(status.Active, status.FirstActiveAbility);
            if (status.FirstUsesLeft > 0 && abilityInput!.First.WasPressedThisFrame())
            {
                pressed = slots.First;
            }
            else if (status.SecondUsesLeft > 0 && abilityInput!.Second.WasPressedThisFrame())
            {
                pressed = slots.Second;
            }
        }

        // Captured before UpdateChalk, because that call may end aiming. A press made while aiming
        // was only meant for the chalk, so it must not also fire another ability.
        bool chalkWasAiming = aimingChalk;
        UpdateChalk(pressed == ProductId.Chalk);
        if (pressed == ProductId.None || pressed == ProductId.Chalk || chalkWasAiming)
        {
            return;
        }

        if (pressed == ProductId.IceCream)
        {
            UseFrost();
        }
        else
        {
            UseShopTool(player, pressed);
        }
    }

    /// <summary>
    /// Predicts which binding a product's ability would use. Returns an empty string for products
    /// without an ability, and a generic phrase when the product would get neither slot.
    /// </summary>
    internal string ProductKeyName(Product product)
    {
        if (!product.HasAbility)
        {
            return "";
        }

        // Ordered and basket items are merged so the prediction covers both bought and pending
        // items.
        ulong selection = status.Ordered | status.Basket;
        ProductId first = status.FirstOrderedAbility != ProductId.None ? status.FirstOrderedAbility
            : status.FirstBasketAbility;
        // A product not yet chosen is added at level 1 while fewer than two products are selected,
        // so that AbilitySlots places it where it would land. For example, with one other ability
        // in the basket, this product is added as the second entry; if AbilitySlots then puts it
        // in Second, the second binding is shown.
        if (product.LevelIn(selection) == 0 && Product.Count(selection) < 2)
        {
            selection = product.WithLevel(selection, 1);
        }

        AbilitySlots slots = new(selection, first);
        if (slots.First == product.Id)
        {
            return abilityInput!.BindingName(true);
        }

        if (slots.Second == product.Id)
        {
            return abilityInput!.BindingName(false);
        }

        return ShopLanguage.T("the assigned ability key");
    }

    /// <summary>
    /// Daily limit for the player's level of the item, minus the uses counted for the current
    /// landing. A counter belongs to the current landing only while its seed matches
    /// round.randomMapSeed; otherwise it is ignored and the full limit is returned. Off a moon,
    /// nothing is subtracted.
    /// </summary>
    private byte RemainingUses(string? player, ulong active, ProductId item)
    {
        if (item == ProductId.None || player == null)
        {
            return 0;
        }

        Product product = Product.Find(item);
        int limit = product.DailyUses(product.LevelIn(active));
        int used = 0;
        if (CanDrawOnMoon)
        {
            int seed = round!.randomMapSeed;
            if (item == ProductId.Chalk)
            {
                if (chalkSeed == seed)
                {
                    chalkUses.TryGetValue(player, out used);
                }
            }
            else if (item == ProductId.IceCream)
            {
                if (frostSeed == seed)
                {
                    frostUses.TryGetValue(player, out used);
                }
            }
            else if (toolSeed == seed)
            {
                toolUses.TryGetValue((player, item), out used);
            }
        }

        // Clamped at zero so overspent counters read as 0: limit 2 with 3 used gives 0, not -1.
        return (byte)Mathf.Max(0, limit - used);
    }

    /// <summary>
    /// Hidden until a status has arrived and while the player is dead, not in control, in the
    /// terminal or in the quick menu. The HUD is placed relative to the vanilla utility-slot key
    /// text, so it also hides when that text is missing.
    /// </summary>
    private void UpdateAbilityHud()
    {
        HUDManager? hud = HUDManager.Instance;
        PlayerControllerB? player = LocalPlayer;
        if (!receivedStatus || !CanDrawOnMoon || player == null || !player.isPlayerControlled ||
            player.isPlayerDead || player.inTerminalMenu || (player.quickMenuManager != null &&
            player.quickMenuManager.isMenuOpen) || hud == null || hud.utilitySlotKeyText == null)
        {
            abilityHud.Hide();
            return;
        }

        AbilitySlots slots = new(status.Active, status.FirstActiveAbility);
        // With no first slot there is no ability at all, so nothing is shown.
        if (slots.First == ProductId.None)
        {
            abilityHud.Hide();
        }
        else
        {
            abilityHud.Update(hud.utilitySlotKeyText, status, slots, abilityInput!);
        }
    }

    private void ResetCashierCues()
    {
        shopVisitors.Clear();
        nextWelcome = nextIdleCue = nextPurchaseCue = 0F;
    }

    /// <summary>
    /// Tracks which connected clients are standing inside the shop. HashSet.Add returns true only
    /// for ids that were not yet present, so `arrived` flags new arrivals only. Players who are
    /// dead, climbing a ladder or in a special animation count as having left.
    /// </summary>
    private void PollCashierCues()
    {
        if (shopPosition == null)
        {
            ResetCashierCues();
            return;
        }

        bool hadVisitors = shopVisitors.Count != 0;
        bool arrived = false;
        foreach (ulong id in network!.ConnectedClientsIds)
        {
            PlayerControllerB? player = PlayerFromClient(id);
            if (player != null && player.isPlayerControlled && !player.isPlayerDead &&
                !player.isClimbingLadder && !player.inSpecialInteractAnimation &&
                ShopView.Inside(player.transform.position, shopPosition.Value))
            {
                arrived |= shopVisitors.Add(id);
            }
            else
            {
                shopVisitors.Remove(id);
            }
        }

        float now = Time.unscaledTime;
        // A welcome takes priority over an idle cue. If the shop was empty when this poll began,
        // the idle timer is pushed 42 seconds ahead, so idle chatter starts only after visitors
        // have stayed that long.
        if (arrived && now >= nextWelcome)
        {
            CueCashier(CashierCue.Welcome);
        }
        else if (!hadVisitors)
        {
            nextIdleCue = now + 42F;
        }
        else if (shopVisitors.Count != 0 && now >= nextIdleCue)
        {
            CueCashier(CashierCue.Idle);
        }
    }

    /// <summary>
    /// Plays a cue locally and sends it to the other clients. Purchase cues have their own
    /// 2.9-second throttle, and any cue that plays delays the next welcome by 7 seconds and the
    /// next idle cue by 42 seconds.
    /// </summary>
    private void CueCashier(CashierCue cue)
    {
        float now = Time.unscaledTime;
        if (cue == CashierCue.Purchase)
        {
            if (now < nextPurchaseCue)
            {
                return;
            }
            nextPurchaseCue = now + 2.9F;
        }

        nextWelcome = now + 7F;
        nextIdleCue = now + 42F;
        shop?.PlayCashierCue(cue);
        // Sending is skipped when no other client is connected.
        if (messenger == null || network!.ConnectedClientsIds.Count <= 1)
        {
            return;
        }

        using FastBufferWriter writer = new(CashierMessageSize, Allocator.Temp);
        // The visit number travels with the cue so that receivers can drop cues meant for a
        // different shop visit.
        writer.WriteValueSafe(shopVisit);
        byte value = (byte)cue;
        writer.WriteValueSafe(value);
        foreach (ulong id in network.ConnectedClientsIds)
        {
            if (id != network.LocalClientId)
            {
                messenger.SendNamedMessage(CashierMessage, id, writer);
            }
        }
    }

    /// <summary>
    /// Accepts cues only from the server and only with the exact 5-byte payload. Only values 1–3
    /// are played, and only when the local status shows the same shop visit.
    /// </summary>
    private void ReceiveCashierCue(ulong sender, FastBufferReader reader)
    {
        if (sender != NetworkManager.ServerClientId || reader.Length - reader.Position != CashierMessageSize)
        {
            return;
        }

        reader.ReadValueSafe(out uint visit);
        reader.ReadValueSafe(out byte value);
        if (status.HasShop && status.Visit == visit && value is >= 1 and <= 3)
        {
            shop?.PlayCashierCue((CashierCue)value);
        }
    }

    /// <summary>
    /// True only after landing on a level with a day clock that is not the company moon.
    /// </summary>
    private bool CanDrawOnMoon =>
        HasLanded && round!.currentLevel != null && round.currentLevel.planetHasTime && !IsCompany(round);

    /// <summary>
    /// Local chalk state machine, called every frame. Leaving the moon clears everything, and a new
    /// map seed clears the previous landing's marks. The first key press starts aiming and shows
    /// the preview, a second press confirms, and a left click or losing the ability cancels.
    /// </summary>
    private void UpdateChalk(bool keyPressed)
    {
        if (!CanDrawOnMoon)
        {
            if (aimingChalk || chalkObjects.Count != 0 || chalkHistory.Count != 0 || chalkUses.Count != 0)
            {
                ClearChalk();
            }
            return;
        }
        if (chalkSeed != round!.randomMapSeed)
        {
            ClearChalk();
            chalkSeed = round.randomMapSeed;
        }

        PlayerControllerB player = LocalPlayer!;
        if (!aimingChalk && !keyPressed)
        {
            return;
        }
        if (!CanAimChalk(player))
        {
            CancelChalkPreview();
            return;
        }
        Mouse? mouse = Mouse.current;
        if (mouse != null && mouse.leftButton.wasPressedThisFrame)
        {
            CancelChalkPreview();
            return;
        }

        // Computed before aimingChalk is set, so the press that starts aiming never confirms in
        // the same frame.
        bool confirmPress = aimingChalk && keyPressed;
        aimingChalk = true;
        float wheel = mouse?.scroll.y.ReadValue() ?? 0;
        if (wheel != 0)
        {
            // Wheel deltas are divided by 120 and clamped to 1–6 notches, so even a small delta
            // turns the arrow 15 degrees. A delta of 240 gives 2 notches, or +30 degrees, and 350
            // + 15 wraps around to 5 degrees.
            int notches = Mathf.Clamp(Mathf.RoundToInt(Mathf.Abs(wheel) / 120F), 1, 6);
            chalkAngle = Mathf.Repeat(chalkAngle + Mathf.Sign(wheel) * notches * ScrollStepAngle, 360F);
        }

        Transform camera = player.gameplayCamera!.transform;
        // Missing a surface only hides the preview; aiming stays active, so looking back at a wall
        // shows it again.
        if (!TryChalkSurface(camera.position, camera.forward, out RaycastHit hit))
        {
            if (chalkPreview != null && chalkPreview.activeSelf)
            {
                chalkPreview.SetActive(false);
            }
            return;
        }

        Vector3 up = DefaultChalkUp(hit.normal, camera.forward, player.transform.forward);
        if (up.sqrMagnitude < .08F)
        {
            if (chalkPreview != null && chalkPreview.activeSelf)
            {
                chalkPreview.SetActive(false);
            }
            return;
        }
        // The default up direction is first made unit length, then turned by the player's scroll
        // angle around the surface normal.
        up = Quaternion.AngleAxis(chalkAngle, hit.normal) * up.normalized;
        if (confirmPress)
        {
            // On confirm, the camera ray is sent rather than the hit point, because the server
            // repeats the raycast itself.
            CancelChalkPreview();
            RequestChalkMark(camera.position, camera.forward, up);
        }
        else
        {
            ShowChalkPreview(hit.point, hit.normal, up);
        }
    }

    private bool CanAimChalk(PlayerControllerB player) =>
        CanReceiveAbilityInput(player) && PerkStrength(player, ProductId.Chalk, false) != 0;

    internal bool ChalkConsumesScroll(PlayerControllerB player) =>
        aimingChalk && player == LocalPlayer && CanDrawOnMoon && CanAimChalk(player);

    /// <summary>
    /// Lets the caller swallow a left-click on the mouse while chalk is being aimed: the press
    /// cancels the preview and is remembered. Its later release is swallowed once as well, even
    /// though aiming has already ended. Clicks from other devices or other players return false.
    /// </summary>
    internal bool ConsumeChalkClick(PlayerControllerB player, InputAction.CallbackContext context)
    {
        if (player != LocalPlayer || !(context.control?.device is Mouse mouse) ||
            context.control != mouse.leftButton)
        {
            return false;
        }
        if (context.canceled && consumedChalkPress == context.control)
        {
            consumedChalkPress = null;
            return true;
        }
        if (!context.performed || !ChalkConsumesScroll(player))
        {
            return false;
        }
        consumedChalkPress = context.control;
        CancelChalkPreview();
        return true;
    }

    /// <summary>
    /// The host places the mark directly. Clients send their seed so that the server can reject
    /// requests from an earlier landing, and the orientation vector is written only when present,
    /// which changes the message size.
    /// </summary>
    private void RequestChalkMark(Vector3 start, Vector3 direction, Vector3? orientation)
    {
        if (network!.IsServer)
        {
            TryPlaceChalk(network.LocalClientId, chalkSeed, start, direction, orientation);
            return;
        }

        using FastBufferWriter writer = new(orientation.HasValue ? OrientedRequestSize : BasicRequestSize, Allocator.Temp);
        writer.WriteValueSafe(chalkSeed);
        writer.WriteValueSafe(start);
        writer.WriteValueSafe(direction);
        if (orientation.HasValue)
        {
            Vector3 value = orientation.Value;
            writer.WriteValueSafe(value);
        }
        messenger!.SendNamedMessage(ChalkRequest, NetworkManager.ServerClientId, writer);
    }

    private void ReceiveChalkRequest(ulong client, FastBufferReader reader)
    {
        int length = reader.Length - reader.Position;
        if (length is not (BasicRequestSize or OrientedRequestSize))
        {
            return;
        }
        reader.ReadValueSafe(out int seed);
        reader.ReadValueSafe(out Vector3 start);
        reader.ReadValueSafe(out Vector3 direction);
        Vector3? orientation = null;
        if (length == OrientedRequestSize)
        {
            reader.ReadValueSafe(out Vector3 value);
            orientation = value;
        }
        TryPlaceChalk(client, seed, start, direction, orientation);
    }

    /// <summary>
    /// Authoritative placement on the server. The request is rejected if it comes from another
    /// landing or from an unknown or incapacitated client. It is also rejected if the start lies
    /// inside the ship room, or if the eye position is more than 1.5 units away horizontally or 2.8
    /// vertically.
    /// </summary>
    private void TryPlaceChalk(ulong client, int seed, Vector3 start, Vector3 direction, Vector3? orientation)
    {
        if (!network!.IsServer || !network.ConnectedClients.ContainsKey(client) || !CanDrawOnMoon ||
            seed != round!.randomMapSeed || !EnsureCampaign())
        {
            Logger.LogDebug("Trail Mix request outside the current landing.");
            return;
        }

        PlayerControllerB? player = PlayerFromClient(client);
        if (player == null || !player.isPlayerControlled || player.isPlayerDead ||
            player.inSpecialInteractAnimation || player.inTerminalMenu ||
            (round.shipInnerRoomBounds != null && round.shipInnerRoomBounds.bounds.Contains(start)))
        {
            return;
        }
        Vector3 offset = start - player.transform.position;
        // Written as negated comparisons so that NaN offsets fail too. The direction must be near
        // unit length: a squared magnitude between .94 and 1.06.
        if (!(Vector3.ProjectOnPlane(offset, Vector3.up).sqrMagnitude < 2.25F) ||
            !(Mathf.Abs(offset.y) < 2.8F) || direction.sqrMagnitude is not (> .94F and < 1.06F))
        {
            Logger.LogDebug("Trail Mix target outside reach. Eye offset " + offset);
            return;
        }
        string? key = PlayerKey(player);
        if (key == null)
        {
            return;
        }
        Product chalk = Product.Find(ProductId.Chalk);
        // A player with no campaign record has level 0 of the chalk, which gives the limit for
        // that level.
        int limit = chalk.DailyUses(chalk.LevelIn(campaign!.Find(key)?.Active ?? 0));
        chalkUses.TryGetValue(key, out int used);
        if (used >= limit)
        {
            Logger.LogDebug("Trail Mix charges exhausted. Used " + used + ", limit " + limit + ".");
            return;
        }

        if (!TryChalkSurface(start, direction, out RaycastHit hit))
        {
            Logger.LogDebug("Trail Mix could not find a nearby surface.");
            return;
        }
        // A supplied orientation must also be near unit length. It is then projected onto the
        // surface, and a result shorter than about .28 (squared .08) lies too close to the normal
        // to define a direction.
        if (orientation is { sqrMagnitude: not (> .94F and < 1.06F) })
        {
            return;
        }
        Vector3 up = orientation == null
            ? DefaultChalkUp(hit.normal, direction, player.transform.forward)
            : Vector3.ProjectOnPlane(orientation.Value, hit.normal);
        if (up.sqrMagnitude < .08F)
        {
            return;
        }
        // Refuses a mark within about .19 units (squared .035) of an existing one, so a double
        // press doesn't stack arrows or spend two charges.
        if (chalkHistory.Exists(mark => (mark.Position - hit.point).sqrMagnitude < .035F))
        {
            return;
        }

        chalkUses[key] = used + 1;
        // Ids are sequential from 1, which lets receivers ignore a mark they have already drawn.
        ChalkMark mark = new() { Id = chalkHistory.Count + 1, Position = hit.point, Normal = hit.normal, Up = up.normalized };
        chalkHistory.Add(mark);
        DrawChalkMark(mark);
        foreach (ulong target in network.ConnectedClientsIds)
        {
            if (target != network.LocalClientId)
            {
                SendChalkMark(target, mark);
            }
        }
    }

    private bool TryChalkSurface(Vector3 start, Vector3 direction, out RaycastHit hit)
    {
        int mask = round!.collidersAndRoomMaskAndDefault | ChalkSurfaceLayers;
        return Physics.Raycast(start, direction, out hit, MarkRange, mask, QueryTriggerInteraction.Ignore);
    }

    /// <summary>
    /// On walls (|normal.y| &lt; .6), the arrow points toward world up; on floors and ceilings it
    /// follows the view direction projected onto the surface. Looking straight down at a floor
    /// projects to nearly zero, so the player's body forward is used instead.
    /// </summary>
    private static Vector3 DefaultChalkUp(Vector3 normal, Vector3 direction, Vector3 playerForward)
    {
        Vector3 up = Vector3.ProjectOnPlane(Mathf.Abs(normal.y) < .6F ? Vector3.up : direction, normal);
        return up.sqrMagnitude >= .08F ? up : Vector3.ProjectOnPlane(playerForward, normal);
    }

    /// <summary>
    /// Field order must match the read order in ReceiveChalkMark: seed, id, position, normal, up.
    /// </summary>
    private void SendChalkMark(ulong client, ChalkMark mark)
    {
        using FastBufferWriter writer = new(MarkSize, Allocator.Temp);
        writer.WriteValueSafe(chalkSeed);
        writer.WriteValueSafe(mark.Id);
        writer.WriteValueSafe(mark.Position);
        writer.WriteValueSafe(mark.Normal);
        writer.WriteValueSafe(mark.Up);
        messenger!.SendNamedMessage(ChalkDrawn, client, writer);
    }

    /// <summary>
    /// Drops marks that are not from the server, that have the wrong length or that belong to
    /// another map seed. A mark for a new seed clears the previous landing's marks before it is
    /// drawn.
    /// </summary>
    private void ReceiveChalkMark(ulong sender, FastBufferReader reader)
    {
        if (sender != NetworkManager.ServerClientId || !CanDrawOnMoon || reader.Length - reader.Position != MarkSize)
        {
            return;
        }
        reader.ReadValueSafe(out int seed);
        if (seed != round!.randomMapSeed)
        {
            return;
        }
        if (seed != chalkSeed)
        {
            ClearChalk();
            chalkSeed = seed;
        }
        ChalkMark mark = default;
        reader.ReadValueSafe(out mark.Id);
        reader.ReadValueSafe(out mark.Position);
        reader.ReadValueSafe(out mark.Normal);
        reader.ReadValueSafe(out mark.Up);
        DrawChalkMark(mark);
    }

    /// <summary>
    /// Id lookup makes repeated delivery of the same mark harmless. The mesh and material are built
    /// on first use.
    /// </summary>
    private void DrawChalkMark(ChalkMark mark)
    {
        if (chalkObjects.ContainsKey(mark.Id))
        {
            return;
        }
        if (chalkMesh == null)
        {
            CreateChalkAppearance();
        }
        GameObject arrow = CreateChalkArrow("Trail Mix arrow", chalkMaterial!);
        PositionChalkArrow(arrow, mark.Position, mark.Normal, mark.Up);
        chalkObjects[mark.Id] = arrow;
    }

    /// <summary>
    /// The preview material is cloned once from the chalk material at alpha .56, if it has an unlit
    /// color. The preview object is kept and moved each frame rather than being recreated.
    /// </summary>
    private void ShowChalkPreview(Vector3 position, Vector3 normal, Vector3 up)
    {
        if (chalkMesh == null)
        {
            CreateChalkAppearance();
        }
        if (chalkPreviewMaterial == null)
        {
            chalkPreviewMaterial = new Material(chalkMaterial) { name = "Trail Mix preview material" };
            if (chalkPreviewMaterial.HasProperty("_UnlitColor"))
            {
                Color color = chalkPreviewMaterial.GetColor("_UnlitColor");
                color.a = .56F;
                chalkPreviewMaterial.SetColor("_UnlitColor", color);
            }
        }
        if (chalkPreview == null)
        {
            chalkPreview = CreateChalkArrow("Trail Mix preview", chalkPreviewMaterial);
        }
        PositionChalkArrow(chalkPreview, position, normal, up);
        if (!chalkPreview.activeSelf)
        {
            chalkPreview.SetActive(true);
        }
    }

    /// <summary>
    /// Resets the rotation so the next aim starts from the default direction.
    /// </summary>
    private void CancelChalkPreview()
    {
        aimingChalk = false;
        chalkAngle = 0;
        if (chalkPreview != null && chalkPreview.activeSelf)
        {
            chalkPreview.SetActive(false);
        }
    }

    private static void PositionChalkArrow(GameObject arrow, Vector3 position, Vector3 normal, Vector3 up)
    {
        // Lifted 1.5 cm off the surface so that the arrow does not flicker with it.
        // LookRotation(-normal, up) faces the mesh into the surface, with its up axis along the
        // arrow's direction.
        arrow.transform.SetPositionAndRotation(position + normal * .015F, Quaternion.LookRotation(-normal, up));
    }

    /// <summary>
    /// Uses the shared mesh and the given material without copying them, with shadows off both
    /// ways.
    /// </summary>
    private GameObject CreateChalkArrow(string name, Material material)
    {
        GameObject arrow = new(name);
        arrow.AddComponent<MeshFilter>().sharedMesh = chalkMesh;
        MeshRenderer renderer = arrow.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        return arrow;
    }
}
