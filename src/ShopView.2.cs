/*
 * Builds a small walk-in shop in a given scene and runs its interaction and overlay logic. The
 * constructor assembles the building from cubes, spheres, cylinders, textured quads and lathed
 * meshes under one root object. It also places interact triggers for the till, the counter basket,
 * every shelf tier, the roof ladder and the dumpster, and routes presses to the plugin's basket
 * and dumpster requests. Per-frame callers drive HandleInput, Draw, UpdateAtmosphere,
 * UpdateDumpsterAppearance and UpdateCashierPose, while ShowBasket and ShowStock mirror plugin
 * status into the models. Meshes, materials and textures are cached by name or colour and released
 * in Dispose. The static Displays table and the shelf builders share the same row-height and tier
 * helpers, so trigger boxes line up with the models built beside them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ZabkowySklep;

/// <summary>
/// Owns every object it creates. Destroying the root removes the building, but the runtime meshes,
/// materials and textures are not GameObjects and are only released by Dispose.
/// </summary>
internal sealed class ShopView : IDisposable
{
    /// <summary>
    /// Counter basket position in root-local space; the basket trigger sits 0.1 further along x and
    /// 0.185 higher, above the basket's rim.
    /// </summary>
    private static readonly Vector3 BasketCenter = new(-5.62f, 1.071f, 0.43f);
    /// <summary>
    /// Lathe profile for the single can mesh. The first component climbs from 0 to 1 and the mesh
    /// is later scaled per product by (radius, height, radius), so energy and soda cans share one
    /// mesh.
    /// </summary>
    private static readonly Vector2[] CanProfile =
    {
        new(0f, 0.421f), new(0.021f, 0.46f), new(0.066f, 0.5f), new(0.88f, 0.5f),
        new(0.94f, 0.482f), new(1f, 0.456f)
    };
    /// <summary>
    /// Lathe profile for the still-water bottle. It is passed to ProductGeometry.Lathe once under
    /// the mesh name "woda" and reused for every tier.
    /// </summary>
    private static readonly Vector2[] WaterProfile =
    {
        new(0.006f, 0.36f), new(0.035f, 0.48f), new(0.075f, 0.5f), new(0.1f, 0.46f),
        new(0.13f, 0.5f), new(0.17f, 0.46f), new(0.2f, 0.5f), new(0.24f, 0.46f),
        new(0.27f, 0.5f), new(0.62f, 0.5f), new(0.7f, 0.48f), new(0.8f, 0.37f),
        new(0.87f, 0.21f), new(1f, 0.18f)
    };
    /// <summary>
    /// Lathe profile for the sparkling bottle, cached under the mesh name "mocnygaz".
    /// </summary>
    private static readonly Vector2[] SodaBottleProfile =
    {
        new(0f, 0.4f), new(0.035f, 0.49f), new(0.11f, 0.5f), new(0.26f, 0.47f),
        new(0.31f, 0.45f), new(0.51f, 0.45f), new(0.62f, 0.5f), new(0.73f, 0.49f),
        new(0.82f, 0.36f), new(0.94f, 0.19f), new(1f, 0.18f)
    };
    /// <summary>
    /// Shared palette. Paint caches one material per Color value, so every part using the same
    /// constant shares a material.
    /// </summary>
    private static readonly Color Lime = new(0.62f, 0.8f, 0.38f);
    private static readonly Color Aubergine = new(0.28f, 0.12f, 0.33f);
    private static readonly Color Copper = new(0.84f, 0.46f, 0.23f);
    private static readonly Color Aluminium = new(0.73f, 0.78f, 0.75f);
    private static readonly Color CanBlack = new(0.09f, 0.14f, 0.12f);
    private static readonly Color Wafer = new(0.8f, 0.53f, 0.3f);
    private static readonly Color Cocoa = new(0.37f, 0.18f, 0.14f);
    /// <summary>
    /// Scoop colours indexed by level minus one, so only levels 1 to 4 are valid; level 0 would
    /// index -1 and throw.
    /// </summary>
    private static readonly Color[] Scoops =
    {
        new(0.94f, 0.81f, 0.54f), new(0.52f, 0.78f, 0.83f),
        new(0.87f, 0.58f, 0.69f), new(0.64f, 0.44f, 0.84f)
    };
    /// <summary>
    /// Tier accent colours read through GradeColor (level minus one) and, in ChalkPack, cycled with
    /// a modulo so any index stays in range.
    /// </summary>
    private static readonly Color[] GradeColors =
    {
        new(0.51f, 0.78f, 0.38f), new(0.37f, 0.67f, 0.96f),
        new(0.96f, 0.69f, 0.27f), new(0.89f, 0.34f, 0.64f)
    };

    /// <summary>
    /// Source of status, feedback text, key names and the outgoing basket and dumpster requests.
    /// </summary>
    private readonly ShopPlugin plugin;
    /// <summary>
    /// Parent of nearly every built object; Block, RoundPack, MeshPart and Surface fall back to it
    /// when no parent is given.
    /// </summary>
    private readonly GameObject root;
    /// <summary>
    /// Counter-basket models cached per product and tier. ShowBasket hides them instead of
    /// destroying them, so switching back to an earlier basket reuses the model.
    /// </summary>
    private readonly Dictionary<ulong, Transform> basketModels = new();
    /// <summary>
    /// Generated meshes keyed by name. Each one is built once and also listed in signAssets so
    /// Dispose frees it.
    /// </summary>
    private readonly Dictionary<string, Mesh> productMeshes = new();
    /// <summary>
    /// Every goods/notice pair made by Stocked; ShowStock flips each pair so exactly one side is
    /// active.
    /// </summary>
    private readonly List<ShelfStock> stockedDisplays = new();
    /// <summary>
    /// Links one product to the group holding its models and the hidden sold-out sign shown in
    /// their place.
    /// </summary>
    private sealed class ShelfStock
    {
        internal ProductId Item;
        internal Transform Goods;
        internal Transform Notice;
    }
    /// <summary>
    /// Created lazily by MakeStyles on the first card or checkout draw, because GUI.skin is only
    /// usable inside OnGUI.
    /// </summary>
    private GUIStyle title;
    private GUIStyle copy;
    private GUIStyle heading;
    /// <summary>
    /// The till and the counter basket both call Open and always show the same hover text.
    /// </summary>
    private InteractTrigger register;
    private InteractTrigger basketTrigger;
    /// <summary>
    /// True while the checkout overlay is up. A second E press then confirms instead of reopening,
    /// and Draw shows the register instead of the product card.
    /// </summary>
    private bool opened;
    /// <summary>
    /// Starts at ulong.MaxValue so the first DrawBasketSummary formats text even for an empty
    /// basket (0).
    /// </summary>
    private ulong summaryBasket = ulong.MaxValue;
    private string basketSummary;
    /// <summary>
    /// Solid-colour materials keyed by Color value, built by Paint.
    /// </summary>
    private readonly Dictionary<Color, Material> materials = new();
    /// <summary>
    /// Textured materials keyed by asset name. The lit flag and smoothness of the first request for
    /// a name stay with it.
    /// </summary>
    private readonly Dictionary<string, Material> graphics = new();
    /// <summary>
    /// Textured materials, their textures and generated meshes, all destroyed in Dispose.
    /// </summary>
    private readonly List<UnityEngine.Object> signAssets = new();
    private readonly ShopMusic music;
    /// <summary>
    /// Static snapshot of the posed suit baked in BuildCashier; destroyed separately in Dispose.
    /// </summary>
    private Mesh cashierMesh;
    private CashierEmotes cashierEmotes;
    /// <summary>
    /// Parent for basket models; stays null if BuildCheckoutBasket has not run, and ShowBasket then
    /// does nothing.
    /// </summary>
    private Transform basketContents;
    /// <summary>
    /// Basket value currently on the counter. It starts at 0, so ShowBasket(0) right after
    /// construction exits early with nothing shown.
    /// </summary>
    private ulong visibleBasket;
    /// <summary>
    /// Root-local position of the dumpster chosen by FindDumpsterSpace; the dumpster properties add
    /// it to Position.
    /// </summary>
    private Vector3 dumpsterOffset;
    private Transform binLid;
    private InteractTrigger binTrigger;
    /// <summary>
    /// Sold-out mask last applied. It starts at the default value, so ShowStock with that value
    /// exits early and leaves the built state (goods shown, notices hidden) untouched.
    /// </summary>
    private ProductId visibleSoldOut;
    /// <summary>
    /// Root-local till position used for the register trigger, RegisterAt and the 3 m range check
    /// in HandleInput.
    /// </summary>
    private static readonly Vector3 Till = new(-5.08f, 1.21f, 1.07f);
    private static readonly Color Bright = new(0.62f, 0.91f, 0.6f);
    private static readonly Color Steel = new(0.40f, 0.51f, 0.51f);
    private static readonly Color Chilled = new(0.26f, 0.58f, 0.71f);
    private static readonly Color Blue = new(0.14f, 0.33f, 0.54f);
    private static readonly Color Green = new(0.16f, 0.52f, 0.29f);
    private static readonly Color Cream = new(0.82f, 0.84f, 0.69f);
    private static readonly Color Dark = new(0.10f, 0.16f, 0.15f);
    /// <summary>
    /// Vertical span of the window glass. WindowTop also serves as the z coordinate of the hot dog
    /// warmer and its lanes.
    /// </summary>
    private const float WindowBottom = 1.08f, WindowTop = 3.15f;
    /// <summary>
    /// Span along x of the single side window, cut only into the positive-z wall.
    /// </summary>
    private const float SideWindowStart = 1.08f, SideWindowEnd = 3.78f;
    /// <summary>
    /// Shop extents: x runs from -HalfDepth to +HalfDepth (14 units, front at +x) and z from
    /// -HalfWidth to +HalfWidth (9 units). Height is the roof top and DoorHeight the doorway top.
    /// </summary>
    internal const float HalfDepth = 7f, HalfWidth = 4.5f, Height = 4.35f, DoorHeight = 3.5f;

    /// <summary>
    /// Order matters here. BuildLayout must run first because it creates basketContents and the
    /// Stocked groups used by ShowBasket and ShowStock. Every product trigger must be in
    /// productsByTrigger before ShowStock, so sold-out triggers get hidden.
    /// </summary>
    internal ShopView(ShopPlugin plugin, Scene scene, Vector3 position)
    {
        this.plugin = plugin;
        root = new GameObject("ZabkowySklep");
        // Moving the root into the given scene ties the shop's lifetime to that scene instead of
        // the active one.
        SceneManager.MoveGameObjectToScene(root, scene);
        root.transform.position = position;
        music = new ShopMusic(root);
        BuildLayout();
        register = Interaction("Checkout", Till,
            new Vector3(0.42f, 0.68f, 0.86f), ShopLanguage.T("Check basket : [E]"), Open);
        basketTrigger = Interaction("Basket interaction", BasketCenter + new Vector3(0.1f, 0.185f, 0f),
            new Vector3(0.8f, 0.34f, 0.61f), ShopLanguage.T("Check basket : [E]"), Open);
        // Without a shop state in the status there is no basket to mirror, so the counter basket
        // stays empty.
        if (plugin.Status.HasShop)
        {
            ShowBasket(plugin.Status.Basket);
        }
        // One invisible trigger per display entry. The hover tip is empty because the product card
        // drawn by Draw carries the text.
        foreach (var display in Displays)
        {
            var product = Product.Find(display.Item);
            var trigger = Interaction(product.ModelName(display.Level), display.TouchPoint, display.HitSize,
                string.Empty, player =>
                {
                    // The trigger can fire for any player, so only the living local player sends a
                    // request.
                    if (player != ShopPlugin.LocalPlayer || player.isPlayerDead)
                    {
                        return;
                    }
                    // Closing first drops an open checkout overlay, so it never lists a basket
                    // that is about to change.
                    Close();
                    plugin.SendBasketAction(BasketAction.Add, product.Id, display.Level);
                });
            // This map serves TryGetFocusedOffer, which turns the hovered trigger into a product
            // card, and ShowStock, which hides sold-out triggers.
            productsByTrigger.Add(trigger, display);
        }
        if (plugin.Status.HasShop)
        {
            ShowStock(plugin.Status.SoldOut);
        }
    }

    /// <summary>
    /// World position of the root, which the constructor places but never rotates.
    /// </summary>
    internal Vector3 Position => root.transform.position;

    /// <summary>
    /// Adds Till with no rotation, which matches the root because it is only ever positioned, never
    /// rotated.
    /// </summary>
    internal static Vector3 RegisterAt(Vector3 position)
    {
        return position + Till;
    }

    /// <summary>
    /// Creates a child trigger box on the layer and tag the game's interact triggers use.
    /// onInteract is replaced with a fresh event, so the listener added here is the only one. A
    /// null callback gives a hover-only trigger that callers configure further, as BuildRoofLadder
    /// does.
    /// </summary>
    private InteractTrigger Interaction(string name, Vector3 point, Vector3 size,
        string hint, Action<PlayerControllerB> interact = null)
    {
        var zone = new GameObject(name)
        {
            layer = LayerMask.NameToLayer("InteractableObject"),
            tag = "InteractTrigger"
        };
        zone.transform.SetParent(root.transform, false);
        zone.transform.localPosition = point;
        var collider = zone.AddComponent<BoxCollider>();
        collider.size = size;
        collider.isTrigger = true;
        var trigger = zone.AddComponent<InteractTrigger>();
        trigger.interactable = true;
        trigger.interactCooldown = false;
        trigger.twoHandedItemAllowed = true;
        trigger.hoverTip = hint;
        trigger.onInteract = new InteractEvent();
        if (interact != null)
        {
            // Wrapping the Action adapts it to the event's listener delegate type.
            trigger.onInteract.AddListener(player => interact(player));
        }
        return trigger;
    }

    /// <summary>
    /// First press by the living local player opens the overlay and switches both hover tips to the
    /// confirm text; a press while already open goes to Confirm.
    /// </summary>
    private void Open(PlayerControllerB player)
    {
        if (player != ShopPlugin.LocalPlayer || player.isPlayerDead)
        {
            return;
        }
        if (opened)
        {
            Confirm();
            return;
        }
        opened = true;
        register.hoverTip = ShopLanguage.T("Confirm purchase : [E]");
        basketTrigger.hoverTip = register.hoverTip;
    }

    /// <summary>
    /// Sends a checkout only while the status says checkout is open and the basket is non-zero;
    /// otherwise nothing is sent and the overlay text explains why.
    /// </summary>
    private void Confirm()
    {
        if (plugin.Status.Open && plugin.Status.Basket != 0)
        {
            plugin.SendBasketAction(BasketAction.Checkout, ProductId.None, 0);
        }
    }

    /// <summary>
    /// Returns whether the overlay was actually open. The trigger checks use Unity's
    /// destroyed-object test, because Close can run while the scene is being torn down.
    /// </summary>
    internal bool Close()
    {
        if (!opened)
        {
            return false;
        }
        opened = false;
        if (register)
        {
            register.hoverTip = ShopLanguage.T("Check basket : [E]");
        }
        if (basketTrigger)
        {
            basketTrigger.hoverTip = ShopLanguage.T("Check basket : [E]");
        }
        return true;
    }

    /// <summary>
    /// Runs every frame. It closes the overlay when the player is missing, dead, typing, in the
    /// terminal, or more than 3 m from the till, comparing squared distance with 9. A player 2.9 m
    /// away (8.41) stays, one 3.1 m away (9.61) is closed.
    /// </summary>
    internal void HandleInput()
    {
        if (!opened)
        {
            return;
        }
        var player = ShopPlugin.LocalPlayer;
        if (!player || player.isPlayerDead || player.isTypingChat ||
            player.inTerminalMenu || (player.transform.position - RegisterAt(root.transform.position)).sqrMagnitude > 9f)
        {
            Close();
            return;
        }
        var keyboard = Keyboard.current;
        if (keyboard == null)
        {
            return;
        }
        // Escape is checked before WaitingForOrder, so the overlay can always be dismissed even
        // while an order reply is pending.
        if (keyboard.escapeKey.wasPressedThisFrame)
        {
            Close();
            return;
        }
        // While a reply is pending, Enter and the digit keys are ignored, so no second checkout or
        // remove is sent.
        if (plugin.WaitingForOrder)
        {
            return;
        }
        // Both Enter keys pay, matching the "[E / Enter] Pay" prompt; E itself arrives through the
        // triggers and Open.
        if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame)
        {
            Confirm();
        }
        else if (keyboard.digit1Key.wasPressedThisFrame)
        {
            // Digits 1 and 2 remove the first and second listed basket rows, the same numbers
            // DrawRegister prints beside each row.
            Remove(0);
        }
        else if (keyboard.digit2Key.wasPressedThisFrame)
        {
            Remove(1);
        }
    }

    /// <summary>
    /// Walks BasketProducts in the order the overlay draws them. The post-decrement only counts
    /// products actually in the basket: with index 1, the first match compares 1 with 0 and fails,
    /// and the second match removes. An index past the last row sends nothing.
    /// </summary>
    private void Remove(int index)
    {
        foreach (var product in BasketProducts(plugin.Status))
        {
            var level = product.LevelIn(plugin.Status.Basket);
            if (level != 0 && index-- == 0)
            {
                plugin.SendBasketAction(BasketAction.Remove, product.Id, level);
                return;
            }
        }
    }

    /// <summary>
    /// Yields basket products in display order: the status's first-added product first (when it is
    /// still in the basket), then the rest in catalog order. ReferenceEquals skips that first
    /// product so it is never listed twice.
    /// </summary>
    private static IEnumerable<Product> BasketProducts(ShopStatus status)
    {
        var first = Product.Find(status.FirstBasketAbility);
        if (first != null && first.LevelIn(status.Basket) != 0)
        {
            yield return first;
        }
        foreach (var product in Product.Catalog)
        {
            if (!ReferenceEquals(product, first) && product.LevelIn(status.Basket) != 0)
            {
                yield return product;
            }
        }
    }

    /// <summary>
    /// Draws only while the living local player stands inside the shop. GUI is scaled by screen
    /// height over 1080, clamped to 0.68 to 2.5: 1440p gives 1.333 and 720p would give 0.667 but is
    /// raised to 0.68. Screen sizes are divided by the scale because layout happens in scaled
    /// space.
    /// </summary>
    internal void Draw()
    {
        var player = ShopPlugin.LocalPlayer;
        if (!player || player.isPlayerDead || !Inside(player.transform.position, root.transform.position))
        {
            return;
        }
        var scale = Mathf.Clamp(Screen.height / 1080f, 0.68f, 2.5f);
        var oldMatrix = GUI.matrix;
        GUI.matrix = oldMatrix * Matrix4x4.Scale(new Vector3(scale, scale, 1f));
        try
        {
            // The register overlay replaces the summary and product card, so only one panel shows
            // at a time.
            if (opened)
            {
                DrawRegister(Screen.width / scale);
                return;
            }
            DrawBasketSummary(Screen.width / scale);
            if (TryGetFocusedOffer(player, out var display))
            {
                DrawProductCard(Product.Find(display.Item), display.Level,
                    Screen.width / scale, Screen.height / scale);
            }
        }
        finally
        {
            // Restoring in finally resets the matrix on the early return too; otherwise every
            // later OnGUI drawer would inherit the scale.
            GUI.matrix = oldMatrix;
        }
    }

    /// <summary>
    /// Fails while checkout is open, the player cannot act, a chat, terminal or quick menu is open,
    /// or the player is outside. Otherwise the hovered trigger is looked up in productsByTrigger,
    /// so non-product triggers such as the till give false.
    /// </summary>
    internal bool TryGetFocusedOffer(PlayerControllerB player, out ShopView.ProductDisplay display)
    {
        display = default;
        return !opened && player && player.isPlayerControlled && !player.isPlayerDead && !player.isTypingChat &&
            !player.inTerminalMenu && (!player.quickMenuManager || !player.quickMenuManager.isMenuOpen) &&
            Inside(player.transform.position, root.transform.position) && player.hoveringOverTrigger &&
            productsByTrigger.TryGetValue(player.hoveringOverTrigger, out display);
    }

    /// <summary>
    /// The camera is null for a dead or uncontrolled player, which stops the music. Both the body
    /// and the camera must be inside, so a spectating or detached camera outside also silences it.
    /// </summary>
    internal void UpdateAtmosphere(PlayerControllerB player, float volume)
    {
        var camera = player && !player.isPlayerDead && player.isPlayerControlled ? player.gameplayCamera : null;
        var origin = root.transform.position;
        music.Update(camera && Inside(player.transform.position, origin) &&
            Inside(camera.transform.position, origin), volume);
    }

    /// <summary>
    /// Axis-aligned test in unrotated root space. 6.91 is the inner face of the back wall and the
    /// front line, and 4.32 is the inner face of the 0.18-thick side walls at 4.41. The y range
    /// ends at Height - 0.16 = 4.19, the underside of the roof slab.
    /// </summary>
    internal static bool Inside(Vector3 point, Vector3 shopPosition)
    {
        var local = point - shopPosition;
        return Mathf.Abs(local.x) < 6.91f && Mathf.Abs(local.z) < 4.32f &&
            local.y >= -0.2f && local.y < Height - 0.16f;
    }

    /// <summary>
    /// Reformats the line only when the basket value changes, avoiding a string build every GUI
    /// event. The constant 2 is the item limit shown after the slash.
    /// </summary>
    private void DrawBasketSummary(float screenWidth)
    {
        var basket = plugin.Status.Basket;
        if (basket != summaryBasket)
        {
            summaryBasket = basket;
            basketSummary = string.Format(ShopLanguage.T("Basket {0}/{1}  •  {2}"), Product.Count(basket),
                2, ShopLanguage.Amount(Product.Total(basket), false));
        }
        // A 350-wide box centred horizontally, 26 units from the top of the scaled screen;
        // feedback text goes in its lower half.
        var rect = new Rect((screenWidth - 350f) * 0.5f, 26f, 350f, 48f);
        GUI.Box(rect, basketSummary);
        if (plugin.Feedback != null)
        {
            GUI.Label(new Rect(rect.x + 12f, rect.y + 22f, rect.width - 24f, 22f), plugin.Feedback);
        }
    }

    /// <summary>
    /// Places the card 42 units right of centre but keeps it 12 from the right edge. At a scaled
    /// width of 1920, x = min(1002, 1920 - 346 - 12 = 1562) = 1002. The description gets at least
    /// 66 units, and 99 more cover the title, price, action line and padding.
    /// </summary>
    private void DrawProductCard(Product product, byte level, float screenWidth, float screenHeight)
    {
        if (title == null)
        {
            MakeStyles();
        }
        const float cardWidth = 346f;
        var width = Mathf.Min(cardWidth, screenWidth - 24f);
        var x = Mathf.Min(screenWidth * 0.5f + 42f, screenWidth - width - 12f);
        var y = screenHeight * 0.5f - 70f;
        var contentWidth = width - 27f;
        var description = new GUIContent(product.Description(level, plugin.ProductKeyName(product)));
        var bodyHeight = Mathf.Max(66f, copy.CalcHeight(description, contentWidth));
        var rect = new Rect(x, y, width, bodyHeight + 99f);
        var oldColor = GUI.color;
        GUI.color = new Color(0.035f, 0.070f, 0.055f, 0.96f);
        // The card background and the 4-wide accent stripe are drawn as tinted white textures;
        // GUI.color is restored before the labels use the skin colours.
        GUI.DrawTexture(rect, Texture2D.whiteTexture);
        GUI.color = new Color(0.55f, 0.83f, 0.49f);
        GUI.DrawTexture(new Rect(x, y, 4f, rect.height), Texture2D.whiteTexture);
        GUI.color = oldColor;
        GUI.BeginGroup(new Rect(x + 16f, y + 10f, width - 27f, rect.height - 14f));
        GUI.Label(new Rect(0f, 0f, contentWidth, 31f), product.Title(level), title);
        GUI.Label(new Rect(0f, 34f, contentWidth, 23f), ShopLanguage.Amount(product.Price(level), true), heading);
        GUI.Label(new Rect(0f, 59f, contentWidth, bodyHeight), description, copy);
        var inBasket = product.LevelIn(plugin.Status.Basket);
        // Shows whether this exact tier is already in the basket, nothing of the product is, or
        // another tier is, in which case pressing E changes the tier.
        var action = inBasket == level ? ShopLanguage.T("In your basket") :
            inBasket == 0 ? ShopLanguage.T("[E] Add to basket") : ShopLanguage.T("[E] Change tier in basket");
        GUI.Label(new Rect(0f, bodyHeight + 63f, contentWidth, 22f), action, copy);
        GUI.EndGroup();
    }

    /// <summary>
    /// Uses two passes over BasketProducts. The first adds up how far each description exceeds 40
    /// units (a 58-unit text adds 18). The second draws rows, and the total, feedback and prompt
    /// lines are pushed down by that sum from the base 355-unit panel.
    /// </summary>
    private void DrawRegister(float screenWidth)
    {
        var status = plugin.Status;
        var width = Mathf.Min(screenWidth - 32f, 580f);
        if (title == null)
        {
            MakeStyles();
        }
        var textWidth = width - 44f;
        var extra = 0f;
        foreach (var product in BasketProducts(status))
        {
            var level = product.LevelIn(status.Basket);
            if (level != 0)
            {
                var detail = new GUIContent(product.Description(level, plugin.ProductKeyName(product)));
                extra += Mathf.Max(0f, copy.CalcHeight(detail, textWidth) - 40f);
            }
        }
        var rect = new Rect((screenWidth - width) * 0.5f, 30f, width, 355f + extra);
        GUI.Box(rect, GUIContent.none);
        GUI.BeginGroup(new Rect(rect.x + 22f, rect.y + 15f, rect.width - 44f, rect.height - 30f));
        GUI.Label(new Rect(0f, 0f, textWidth, 30f), ShopLanguage.T("Checkout basket"), title);
        // Shows the balance and how many products are ordered for the next quota, against the
        // fixed limit of 2.
        GUI.Label(new Rect(0f, 32f, textWidth, 23f), string.Format(ShopLanguage.T("Balance {0}   •   Next quota purchases {1}/{2}"),
            ShopLanguage.Amount(status.Balance, false), Product.Count(status.Ordered), 2), copy);
        GUI.Label(new Rect(0f, 58f, textWidth, 38f), status.Open
            ? ShopLanguage.T("Perks start on your next work moon and last up to three workdays or until you die.")
            : ShopLanguage.T("Meet your quota at the scrap counter to unlock checkout."), copy);
        // Rows start at y 102. Each takes 22 for the heading plus at least 40 for the description,
        // so two short rows end at 226, just above the total line at 230.
        var row = 0;
        var y = 102f;
        foreach (var product in BasketProducts(status))
        {
            var level = product.LevelIn(status.Basket);
            if (level != 0)
            {
                // ++row numbers rows from 1, the keys HandleInput maps to Remove(0) and Remove(1).
                GUI.Label(new Rect(0f, y, textWidth, 23f), string.Format(ShopLanguage.T("{0}  /  {1}   ·   [{2}] Remove"),
                    product.Title(level), ShopLanguage.Amount(product.Price(level), true), ++row), heading);
                var detail = new GUIContent(product.Description(level, plugin.ProductKeyName(product)));
                float height = Mathf.Max(40f, copy.CalcHeight(detail, textWidth));
                GUI.Label(new Rect(0f, y + 22f, textWidth, height), detail, copy);
                y += 22f + height;
            }
        }
        if (row == 0)
        {
            GUI.Label(new Rect(0f, 102f, textWidth, 28f), ShopLanguage.T("Your basket is empty. Pick something from the shelves."), heading);
        }
        GUI.Label(new Rect(0f, 230f + extra, textWidth, 23f), string.Format(ShopLanguage.T("Total {0}"), ShopLanguage.Amount(Product.Total(status.Basket), false)), heading);
        GUI.Label(new Rect(0f, 254f + extra, textWidth, 38f), plugin.Feedback ?? "", copy);
        // The pay hint is shown only when Confirm would actually send, the same two conditions
        // Confirm checks.
        var prompt = status.Open && status.Basket != 0
            ? ShopLanguage.T("[E / Enter] Pay     [Esc] Close")
            : ShopLanguage.T("[Esc] Close");
        GUI.Label(new Rect(0f, 297f + extra, textWidth, 23f), prompt, copy);
        GUI.EndGroup();
    }

    /// <summary>
    /// heading copies copy, so it inherits the 16-point size and word wrap and only adds bold.
    /// </summary>
    private void MakeStyles()
    {
        title = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, fontSize = 23 };
        copy = new GUIStyle(GUI.skin.label) { fontSize = 16, wordWrap = true };
        heading = new GUIStyle(copy) { fontStyle = FontStyle.Bold };
    }
    /// <summary>
    /// Each entry gives product, x centre, shelf z, usable width and facing: 0 stocks both faces, 1
    /// only the +z face, -1 only the -z face. z ±1.32 are the two middle shelves and ±3.96 the wall
    /// shelves, whose single faces point toward the aisle. One product appears twice, so it is
    /// stocked on two units.
    /// </summary>
    private static readonly ShelfOffer[] ShelfOffers =
    {
        new(ProductId.Chips, 1.61f, -1.32f, 2.86f), new(ProductId.Candy, -1.49f, -1.32f, 2.86f), new(ProductId.Chalk, 1.61f, 1.32f, 2.86f),
        new(ProductId.Insoles, -1.49f, 1.32f, 2.86f), new(ProductId.Gum, 0.57f, -3.96f, 2.15f, 1),
        new(ProductId.Bandages, -1.69f, -3.96f, 2.15f, 1), new(ProductId.Gloves, 0.57f, 3.96f, 2.15f, -1),
        new(ProductId.Insoles, -1.69f, 3.96f, 2.15f, -1)
    };
    /// <summary>
    /// One pickable spot: product, tier, trigger centre in root space and trigger box size.
    /// </summary>
    internal readonly struct ProductDisplay
    {
        internal readonly ProductId Item;
        internal readonly byte Level;
        internal readonly Vector3 TouchPoint, HitSize;
        internal ProductDisplay(ProductId item, byte level, Vector3 point, Vector3 size)
        {
            Item = item;
            Level = level;
            TouchPoint = point;
            HitSize = size;
        }
    }

    /// <summary>
    /// Placement of one product on a regular shelf unit, expanded per face and row by Display.
    /// </summary>
    private struct ShelfOffer
    {
        internal readonly ProductId Product;
        internal readonly float X, Z, Width;
        private readonly int facing;
        internal ShelfOffer(ProductId product, float x, float z, float width, int facing = 0)
        {
            Product = product;
            X = x;
            Z = z;
            Width = width;
            this.facing = facing;
        }

        /// <summary>
        /// Facing 0 matches both sides; otherwise only the listed side.
        /// </summary>
        internal bool Faces(int side) => facing == 0 || facing == side;

        /// <summary>
        /// Distance from the shelf centre line to its front face: 0.41 and 0.34 are half of the
        /// 0.82 and 0.68 widths BuildLayout gives the middle and wall shelves.
        /// </summary>
        internal float Edge => facing != 0 ? 0.34f : 0.41f;

        /// <summary>
        /// Places the trigger 0.09 beyond the shelf front and 0.185 above the row's shelf. Its
        /// 0.365 height nearly fills the 0.37 row spacing, so adjacent tiers don't overlap.
        /// </summary>
        internal ProductDisplay Display(int side, int row)
        {
            return new ProductDisplay(Product, LevelAtRow(row),
                new Vector3(X, RegularRowY(row) + 0.185f, Z + side * (Edge + 0.09f)),
                new Vector3(Width, 0.365f, 0.15f));
        }
    }

    /// <summary>
    /// Built once when the type initialises; the constructor makes one trigger per entry, so order
    /// only affects trigger creation order.
    /// </summary>
    internal static readonly ProductDisplay[] Displays = BuildDisplays();
    private readonly Dictionary<InteractTrigger, ProductDisplay> productsByTrigger = new();

    /// <summary>
    /// The bottom row holds the top tier: row 0 is level 4 and row 3 is level 1. It is only
    /// meaningful for rows 0 to 3.
    /// </summary>
    private static byte LevelAtRow(int row) => (byte)(4 - row);
    /// <summary>
    /// Cooler shelves sit at 0.53, 1.02, 1.51 and 2.00.
    /// </summary>
    private static float CoolerRowY(int row) => 0.53f + row * 0.49f;
    /// <summary>
    /// Endcap shelves sit at 0.18, 0.565, 0.95 and 1.335.
    /// </summary>
    private static float EndcapRowY(int row) => 0.18f + row * 0.385f;
    /// <summary>
    /// Regular shelves sit at 0.20, 0.57, 0.94 and 1.31; Shelf builds its boards at these heights
    /// and the displays use them too.
    /// </summary>
    private static float RegularRowY(int row) => 0.20f + row * 0.370f;
    /// <summary>
    /// Spreads the four tiers 0.30 apart, centred on WindowTop (3.15): levels 1 to 4 land at z
    /// 2.70, 3.00, 3.30 and 3.60.
    /// </summary>
    private static float HotDogZ(byte level) => WindowTop + (level - 2.5f) * 0.30f;
    private const float EnergyCoolerZ = -2.66f, SodaCoolerZ = -0.93f;
    private const float FreezerX = 4.48f, FreezerZ = -3.66f;
    /// <summary>
    /// Freezer lanes 0.57 apart around FreezerX (4.48): levels 1 to 4 sit at x 5.335, 4.765, 4.195
    /// and 3.625.
    /// </summary>
    private static float FreezerLaneX(byte level) => FreezerX - (level - 2.5f) * 0.57f;
    /// <summary>
    /// Shared by the bag trigger and the stand, so both sit at the same x.
    /// </summary>
    private static Vector3 BagDisplay => new(5.04f, 1.25f, 3.41f);
    /// <summary>
    /// Adds the bag entry, then for each of four rows: two cooler tiers, one entrance drink,
    /// batteries, one hot dog lane and one freezer lane, plus every shelf face. Hot dogs and ice
    /// cream are keyed by level, so the four passes add one of each tier. The shelf offers give 12
    /// faces, so the table holds 1 + 4 × 18 = 73 entries.
    /// </summary>
    private static ProductDisplay[] BuildDisplays()
    {
        var displays = new List<ProductDisplay>();
        displays.Add(new ProductDisplay(ProductId.Bag, 1, BagDisplay, new Vector3(1.34f, 0.75f, 0.68f)));
        for (int row = 0; row < 4; row++)
        {
            var level = LevelAtRow(row);
            var size = new Vector3(0.30f, 0.48f, 1.51f);
            var drinkSize = new Vector3(0.32f, 0.38f, 1.03f);
            // The offsets are about half of each box's height (0.48 and 0.38), so the trigger
            // boxes rest on their shelves.
            float coolerY = CoolerRowY(row) + 0.245f, shelfY = EndcapRowY(row) + 0.1925f;
            displays.Add(new ProductDisplay(ProductId.Energy, level, new Vector3(-5.84f, coolerY, EnergyCoolerZ), size));
            displays.Add(new ProductDisplay(ProductId.Soda, level, new Vector3(-5.84f, coolerY, SodaCoolerZ), size));
            // The entrance drinks use their own product and tier per row instead of LevelAtRow,
            // matching the bottles StockedEndcap places.
            displays.Add(new ProductDisplay(EntranceDrink(row), EntranceDrinkLevel(row),
                new Vector3(3.79f, shelfY, -1.32f), drinkSize));
            displays.Add(new ProductDisplay(ProductId.Batteries, level, new Vector3(3.79f, shelfY, 1.32f), drinkSize));
            displays.Add(new ProductDisplay(ProductId.HotDog, level, new Vector3(-5.31f, 1.34f, HotDogZ(level)),
                new Vector3(0.94f, 0.43f, 0.293f)));
            displays.Add(new ProductDisplay(ProductId.IceCream, level, new Vector3(FreezerLaneX(level), 1.22f, FreezerZ),
                new Vector3(0.56f, 0.42f, 1.1f)));
            foreach (var offer in ShelfOffers)
            {
                for (int side = -1; side <= 1; side += 2)
                {
                    if (offer.Faces(side))
                    {
                        displays.Add(offer.Display(side, row));
                    }
                }
            }
        }
        return displays.ToArray();
    }

    /// <summary>
    /// For each offer and each face it stocks, this adds a shelf label, a Stocked group with its
    /// sold-out sign, and per row a tier sign and three packages. The +z face is turned 180 degrees
    /// so prints and signs face the aisle. Packages are rotated by -90 × face so their printed side
    /// looks outward either way.
    /// </summary>
    private void StockRegularShelves()
    {
        foreach (var offer in ShelfOffers)
        {
            var info = Product.Find(offer.Product);
            for (int face = -1; face <= 1; face += 2)
            {
                if (!offer.Faces(face))
                {
                    continue;
                }
                // The front of the face being stocked; signs sit slightly in front of it and
                // packages 0.13 behind it.
                float frontZ = offer.Z + face * offer.Edge;
                float yaw = face > 0 ? 180f : 0f;
                string label = ShelfLabel(offer.Product);
                Sign("Shelf label " + info.Id, label, new Vector3(offer.X, 1.91f, frontZ + face * 0.027f),
                    offer.Width - 0.18f, 0.19f, yaw);
                var goods = Stocked(offer.Product, new Vector3(offer.X, 1.08f, frontZ + face * 0.064f), 1.30f, yaw);
                for (int rankIndex = 0; rankIndex < 4; rankIndex++)
                {
                    float rowY = RegularRowY(rankIndex);
                    var rowLevel = LevelAtRow(rankIndex);
                    LevelSign(rowLevel, new Vector3(offer.X, rowY + 0.020f, frontZ + face * 0.016f), yaw, goods);
                    for (int slot = -1; slot <= 1; slot++)
                    {
                        // Slots sit at -30%, 0 and +30% of the shelf width: a 2.86 shelf puts
                        // packages at x ± 0.858 around its centre.
                        var origin = new Vector3(offer.X + slot * offer.Width * 0.30f, rowY + 0.034f, frontZ - face * 0.130f);
                        var model = new GameObject(info.ModelName(rowLevel) + " package").transform;
                        model.SetParent(goods, false);
                        model.SetLocalPositionAndRotation(origin, Quaternion.Euler(0f, -90f * face, 0f));
                        BuildProductModel(info.Id, rowLevel, model);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Tier tags use the per-level texture "poziom_" + level and default to facing -x like most
    /// interior signs.
    /// </summary>
    private void LevelSign(byte level, Vector3 position, float yaw = -90f, Transform parent = null)
    {
        Surface("Tier " + Product.LevelLabel(level), "poziom_" + level,
            position, new Vector2(0.180f, 0.068f), Quaternion.Euler(0f, yaw, 0f), parent: parent);
    }

    /// <summary>
    /// Only products stocked through ShelfOffers have a label; any other id throws, which cannot
    /// happen from StockRegularShelves since every offer's product is listed.
    /// </summary>
    private static string ShelfLabel(ProductId item) => item switch
    {
        ProductId.Gum => "polka_guma",
        ProductId.Bandages => "polka_plastry",
        ProductId.Gloves => "polka_rekawice",
        ProductId.Insoles => "polka_wkladki",
        ProductId.Chips => "polka_chipsy",
        ProductId.Candy => "polka_cukierki",
        ProductId.Chalk => "polka_kredki",
        _ => throw new ArgumentOutOfRangeException(nameof(item))
    };

    /// <summary>
    /// Dispatches to the model builder for a product id; an id with no case builds nothing. The
    /// vertical offsets lift models whose pivot is at their middle so they rest on the parent's
    /// origin.
    /// </summary>
    private void BuildProductModel(ProductId item, byte level, Transform parent)
    {
        switch (item)
        {
            case ProductId.Batteries: BatteryPack(Vector3.up * 0.168f, level, parent); break;
            case ProductId.Energy: DrinkCan(Vector3.up * 0.160f, true, level, parent); break;
            case ProductId.HotDog: HotDog(Vector3.up * 0.092f, level, parent); break;
            case ProductId.Soda: DrinkCan(Vector3.up * 0.160f, false, level, parent); break;
            case ProductId.IceCream: IceCreamCone(Vector3.up * 0.121f, level, parent); break;
            case ProductId.Gum: ScanadolCarton(level, parent); break;
            case ProductId.Bandages: LiftagraCarton(level, parent); break;
            case ProductId.Gloves: Slippers(level, parent); break;
            case ProductId.Insoles: Cookies(level, parent); break;
            case ProductId.Bag: ToteBag(parent); break;
            case ProductId.Water: DrinkBottle(Vector3.zero, false, level, parent); break;
            case ProductId.Sparkling: DrinkBottle(Vector3.zero, true, level, parent); break;
            case ProductId.Chips: SnackPack(level, false, parent); break;
            case ProductId.Candy: SnackPack(level, true, parent); break;
            case ProductId.Chalk: ChalkPack(level, parent); break;
        }
    }

    /// <summary>
    /// Rows 0 and 1 hold the sparkling drink, rows 2 and 3 the still water.
    /// </summary>
    private static ProductId EntranceDrink(int row) => row >= 2 ? ProductId.Water : ProductId.Sparkling;
    /// <summary>
    /// row % 2 gives tiers 2, 1, 2, 1 for rows 0 to 3, so each entrance drink comes in two tiers
    /// only.
    /// </summary>
    private static byte EntranceDrinkLevel(int row) => (byte)(2 - row % 2);

    private void ScanadolCarton(byte level, Transform parent)
    {
        MedicineCarton("Scanadol", "etykieta_guma", new Vector3(0.082f, 0.137f, 0.249f),
            new Color(0.87f, 0.92f, 0.81f), level, parent);
    }

    private void LiftagraCarton(byte level, Transform parent)
    {
        MedicineCarton("Liftagra", "etykieta_plastry", new Vector3(0.066f, 0.179f, 0.218f),
            new Color(0.15f, 0.31f, 0.57f), level, parent);
    }

    /// <summary>
    /// The carton is lifted by half its height so its base sits at y 0. The print sits 0.001
    /// outside the +x face to avoid depth fighting. The edge band grows 0.004 taller per tier, and
    /// the flap uses 80% of the tier colour.
    /// </summary>
    private void MedicineCarton(string name, string asset, Vector3 size, Color paper, byte level, Transform parent)
    {
        Block("Carton " + name, Vector3.up * (size.y / 2f), size, paper, false, parent);
        PackLabel("Pill carton print " + name, asset,
            size.x * 0.5f + 0.001f, size.y * 0.53f, size.z * 0.98f, size.y * 0.81f, parent);
        var edition = GradeColor(level);
        Block("Carton flap", new Vector3(0f, size.y * 0.5f, size.z * 0.48f),
            new Vector3(size.x + 0.004f, size.y, 0.012f), edition * 0.8f, false, parent);
        Block("Carton edition band", new Vector3(size.x * 0.5f, 0.012f, 0f),
            new Vector3(0.004f, 0.014f + level * 0.004f, size.z - 0.013f), edition, false, parent);
        Surface("Carton top edition", "poziom_" + level,
            new Vector3(0f, size.y + 0.001f, 0.052f), new Vector2(0.068f, 0.040f),
            Quaternion.Euler(90f, -90f, 0f), parent: parent);
    }

    /// <summary>
    /// Builds a pair at z ±0.067 behind a swing tag; the toe and the tag height grow slightly with
    /// tier, and the insole and opening colours are blends of the tier accent.
    /// </summary>
    private void Slippers(byte level, Transform parent)
    {
        var accent = GradeColor(level);
        Block("Skedaddles swing tag", new Vector3(-0.096f, 0.092f, 0f), new Vector3(0.017f, 0.184f, 0.251f),
            Aubergine, false, parent);
        PackLabel("Skedaddles print", "etykieta_rekawice", -0.086f, 0.146f, 0.240f, 0.048f, parent);
        for (int side = -1; side <= 1; side += 2)
        {
            float z = side * 0.067f;
            RoundPack("Slipper rubber sole", new Vector3(0.025f, 0.017f, z), new Vector3(0.237f, 0.033f, 0.117f),
                Dark, true, parent);
            RoundPack("Sole rim", new Vector3(0.025f, 0.030f, z), new Vector3(0.230f, 0.023f, 0.112f),
                Wafer, true, parent);
            RoundPack("Open heel and felt insole", new Vector3(0.079f, 0.042f, z),
                new Vector3(0.133f, 0.017f, 0.088f), Color.Lerp(accent, Cream, 0.58f), true, parent);
            RoundPack("Fabric toe", new Vector3(-0.022f, 0.056f, z),
                new Vector3(0.158f, 0.074f + level * 0.004f, 0.112f), accent, true, parent);
            RoundPack("Slipper opening", new Vector3(0.052f, 0.062f, z),
                new Vector3(0.043f, 0.031f, 0.081f), Color.Lerp(accent, Dark, 0.78f), true, parent);
            RoundPack("Stitched slipper tag", new Vector3(-0.025f, 0.100f + level * 0.002f, z),
                new Vector3(0.034f, 0.008f, 0.030f), Cream, true, parent);
        }
    }

    /// <summary>
    /// The wrapper mesh is built once under "Cookie roll". The 90-degree x rotation lays the lathe
    /// axis along z, and starting at -length/2 centres the roll, with seams at both ends widening
    /// by 0.005 per tier.
    /// </summary>
    private void Cookies(byte level, Transform parent)
    {
        var accent = GradeColor(level);
        const float radius = 0.126f, length = 0.247f;
        var wrapper = ProductMesh("Cookie roll", () => ProductGeometry.Lathe("Cookie wrapper mesh", new[]
        {
            new Vector2(0f, 0.09f), new Vector2(0.05f, 0.20f), new Vector2(0.13f, 0.49f),
            new Vector2(0.87f, 0.49f), new Vector2(0.95f, 0.20f), new Vector2(1f, 0.09f)
        }, 16));
        PrintedPart("Hopscotch cookie wrapper", wrapper, "rolka_skoczusie",
            new Vector3(0f, 0.063f, -length * 0.5f), new Vector3(radius, length, radius), parent,
            0.4f, Quaternion.Euler(90f, 0f, 0f));
        foreach (var side in new[] { -1, 1 })
        {
            Block("Cookie roll seam", new Vector3(0f, 0.059f, side * length * 0.49f),
                new Vector3(0.091f + level * 0.005f, 0.015f, 0.021f), accent, false, parent);
        }
    }

    /// <summary>
    /// Adds five crayons staggered in height by i % 3. Their colours start at a tier-dependent
    /// index, so at level 2 crayon 0 takes GradeColors[1] and crayon 3 wraps to GradeColors[0].
    /// </summary>
    private void ChalkPack(byte level, Transform parent)
    {
        var accent = GradeColor(level);
        Block("Crayon box", new Vector3(0f, 0.13f, 0f), new Vector3(0.068f, 0.26f, 0.185f),
            Color.Lerp(Blue, accent, 0.47f), false, parent);
        Block("Carton window", new Vector3(0.035f, 0.187f, 0f), new Vector3(0.005f, 0.082f, 0.136f),
            CanBlack, false, parent);
        for (int i = 0; i < 5; i++)
        {
            float y = 0.211f + (i % 3) * 0.005f;
            float z = -0.054f + i * 0.027f;
            var color = GradeColors[(i + level - 1) % GradeColors.Length];
            RoundPack("Crayon body", new Vector3(0.045f, y - 0.028f, z), new Vector3(0.024f, 0.065f, 0.024f),
                color, false, parent);
            RoundPack("Crayon tip", new Vector3(0.045f, y + 0.005f, z), new Vector3(0.018f, 0.013f, 0.018f),
                color, true, parent);
        }
        PackLabel("Trail Mix box print", "etykieta_kredki", 0.038f, 0.075f, 0.181f, 0.142f, parent);
        Surface("Crayon edition marker", "poziom_" + level, new Vector3(0.036f, 0.243f, 0f),
            new Vector2(0.067f, 0.025f), Quaternion.Euler(0f, -90f, 0f), parent: parent);
    }

    /// <summary>
    /// Product prints face -x, which is the front once the parent is turned toward the customer,
    /// and are always lit.
    /// </summary>
    private void PackLabel(string title, string asset, float x, float y, float width, float height, Transform parent)
    {
        Surface(title, asset, new Vector3(x, y, 0f), new Vector2(width, height),
            Quaternion.Euler(0f, -90f, 0f), true, parent);
    }

    /// <summary>
    /// Builds a counter with a sign, a sold-out group and three bags at x offsets of -0.42, 0 and
    /// +0.42, each scaled 1.45 and turned to face the aisle.
    /// </summary>
    private void BuildBagStand()
    {
        Block("Bagzilla stand", new Vector3(BagDisplay.x, 0.51f, 3.75f), new Vector3(1.34f, 0.84f, 0.65f), Green);
        Block("Bagzilla stand worktop", new Vector3(BagDisplay.x, 0.95f, 3.75f),
            new Vector3(1.4f, 0.05f, 0.69f), Cream, false);
        Sign("Bagzilla sign", "polka_torbex", new Vector3(BagDisplay.x, 0.72f, 3.419f), 1.14f, 0.23f, 0f);
        var goods = Stocked(ProductId.Bag, new Vector3(BagDisplay.x, 1.19f, 3.48f), 1.09f, 0f);
        for (int slot = -1; slot <= 1; slot++)
        {
            var model = new GameObject("Bagzilla model").transform;
            model.SetParent(goods, false);
            model.SetLocalPositionAndRotation(new Vector3(BagDisplay.x + slot * 0.42f, 0.98f, 3.59f),
                Quaternion.Euler(0f, 90f, 0f));
            model.localScale = Vector3.one * 1.45f;
            ToteBag(model);
        }
    }

    private void ToteBag(Transform parent)
    {
        var cloth = new Color(0.84f, 0.72f, 0.5f);
        var showing = new Color(0.54f, 0.43f, 0.28f);
        const float width = 0.13f, depth = 0.213f;
        Block("Tote base", new Vector3(0f, 0.012f, 0f), new Vector3(width, 0.025f, depth), showing, false, parent);
        PackLabel("Bagzilla print", "etykieta_torbex", 0.068f, 0.085f, 0.193f, 0.093f, parent);
        // The handle arc rises to 0.104 at its middle and returns to 0 at both ends, spanning 0.13
        // along z. It is cached by name, so all bags share one handle mesh.
        var handle = ProductMesh("Canvas handle", () => ProductGeometry.Ribbon("Canvas handle", 16,
            t => new Vector3(0f, 0.104f * Mathf.Sin(t * Mathf.PI), (t - 0.5f) * 0.13f),
            new Vector3(0f, 0.009f, 0f)));
        foreach (var side in new[] { -1, 1 })
        {
            float x = side * 0.058f;
            Block("Canvas side", new Vector3(x, 0.095f, 0f), new Vector3(0.018f, 0.154f, 0.219f),
                cloth, false, parent);
            Block("Tote side seam", new Vector3(0f, 0.095f, side * 0.104f),
                new Vector3(0.122f, 0.154f, 0.017f), Color.Lerp(cloth, showing, 0.35f), false, parent);
            Block("Tote folded rim", new Vector3(x, 0.173f, 0f), new Vector3(0.022f, 0.014f, 0.22f),
                showing, false, parent);
            Paint(MeshPart("Tote handle loop", handle, new Vector3(x, 0.166f, 0f),
                Vector3.one, Quaternion.identity, parent), new Color(0.26f, 0.42f, 0.28f));
            foreach (var end in new[] { -1, 1 })
            {
                Block("Stitched handle end", new Vector3(x + side * 0.011f, 0.151f, end * 0.065f),
                    new Vector3(0.007f, 0.039f, 0.023f), showing, false, parent);
            }
        }
    }

    /// <summary>
    /// The build delegate runs only for the first request of a name. Later calls return the cached
    /// mesh even if they pass a different delegate, so each distinct shape needs its own name.
    /// </summary>
    private Mesh ProductMesh(string name, Func<Mesh> build)
    {
        if (productMeshes.TryGetValue(name, out var mesh))
        {
            return mesh;
        }
        mesh = build();
        productMeshes.Add(name, mesh);
        signAssets.Add(mesh);
        return mesh;
    }

    /// <summary>
    /// Renders a shared mesh with no collider, parented to the given transform or the root.
    /// </summary>
    private GameObject MeshPart(string name, Mesh mesh, Vector3 position, Vector3 size,
        Quaternion rotation, Transform parent)
    {
        var piece = new GameObject(name);
        piece.transform.SetParent(parent ? parent : root.transform, false);
        piece.transform.SetLocalPositionAndRotation(position, rotation);
        piece.transform.localScale = size;
        piece.AddComponent<MeshFilter>().sharedMesh = mesh;
        piece.AddComponent<MeshRenderer>();
        return piece;
    }

    /// <summary>
    /// Builds the textured, lit material on the first use of an asset and caches it. The smoothness
    /// applies only then and only if the shader has that property, so later calls with another
    /// value keep the first.
    /// </summary>
    private void PrintedPart(string name, Mesh mesh, string asset, Vector3 position, Vector3 size,
        Transform parent, float smoothness, Quaternion rotation)
    {
        if (!graphics.TryGetValue(asset, out var material))
        {
            material = ReadGraphic(asset, true);
            if (material.HasProperty("_Smoothness"))
            {
                material.SetFloat("_Smoothness", smoothness);
            }
            graphics.Add(asset, material);
        }
        var piece = MeshPart(name, mesh, position, size, rotation, parent);
        piece.GetComponent<MeshRenderer>().sharedMaterial = material;
    }

    /// <summary>
    /// One pouch mesh per kind, but one texture per kind and tier ("folia_" + kind + "_" + level),
    /// so each tier shows its own print on the same shape.
    /// </summary>
    private void SnackPack(byte level, bool candy, Transform parent)
    {
        var kind = candy ? "cukierki" : "chipsy";
        var pouch = ProductMesh(kind, () => ProductGeometry.Pouch(kind, candy));
        var size = candy ? new Vector3(0.046f, 0.218f, 0.108f) : new Vector3(0.057f, 0.305f, 0.121f);
        PrintedPart(candy ? "Glow Drops pouch" : "Gravi-Chips pouch", pouch, "folia_" + kind + "_" + level,
            Vector3.zero, size, parent, 0.49f, Quaternion.identity);
    }

    /// <summary>
    /// The can's base sits 0.15 below the given centre and its lid one can height above the base.
    /// With the 0.160 lift from BuildProductModel, the base is at 0.01 and a soda lid at 0.245. The
    /// lid parts are stacked just above the lid height.
    /// </summary>
    private void DrinkCan(Vector3 center, bool energy, byte level, Transform parent)
    {
        float height = energy ? 0.327f : 0.235f;
        float radius = energy ? 0.129f : 0.156f;
        var bottom = center - Vector3.up * 0.15f;
        var can = ProductMesh("Can", () => ProductGeometry.Lathe("Stamped can", CanProfile, 20));
        PrintedPart(energy ? "Bubster can" : "Slop-Cola can", can,
            (energy ? "puszka_bubster_" : "puszka_srola_") + level,
            bottom, new Vector3(radius, height, radius), parent, energy ? 0.32f : 0.51f, Quaternion.identity);
        RoundPack("Bottom rim", bottom + Vector3.up * 0.008f,
            new Vector3(radius * 0.89f, 0.014f, radius * 0.89f), Aluminium, false, parent);
        float lidY = bottom.y + height;
        var lid = new Vector3(center.x, lidY, center.z);
        RoundPack("Silver lid", lid, new Vector3(radius * 0.94f, 0.012f, radius * 0.94f), Aluminium, false, parent);
        RoundPack("Embossed lid", lid + new Vector3(0.026f, 0.007f, 0f), new Vector3(0.036f, 0.003f, 0.043f),
            Steel, true, parent);
        RoundPack("Zawleczka", lid + new Vector3(-0.014f, 0.011f, 0f),
            new Vector3(0.059f, 0.007f, 0.036f), Aluminium, true, parent);
        RoundPack("Pull tab opening", lid + new Vector3(-0.029f, 0.015f, 0f),
            new Vector3(0.022f, 0.003f, 0.021f), Steel, true, parent);
    }

    /// <summary>
    /// Takes the bottle's foot rather than its centre. The cap colour depends only on the drink and
    /// whether the level is 1, matching the two tiers the entrance drinks use.
    /// </summary>
    private void DrinkBottle(Vector3 foot, bool sparkling, byte level, Transform parent = null)
    {
        var kind = sparkling ? "mocnygaz" : "woda";
        var profile = sparkling ? SodaBottleProfile : WaterProfile;
        var bottle = ProductMesh(kind, () => ProductGeometry.Lathe(kind, profile, 20));
        float radius = sparkling ? 0.162f : 0.128f, height = sparkling ? 0.264f : 0.285f;
        PrintedPart(sparkling ? "Violent Fizz bottle" : "Barely Water bottle", bottle, "butelka_" + kind + "_" + level,
            foot, new Vector3(radius, height, radius), parent, 0.56f, Quaternion.identity);
        Color cap = sparkling
            ? (level == 1 ? new Color(0.27f, 0.62f, 0.28f) : new Color(0.76f, 0.79f, 0.21f))
            : (level == 1 ? new Color(0.23f, 0.55f, 0.83f) : new Color(0.71f, 0.75f, 0.96f));
        RoundPack("Tamper ring", foot + Vector3.up * (height - 0.006f),
            new Vector3(0.063f, 0.010f, 0.063f), cap * 0.76f, false, parent);
        RoundPack("Bottle cap", foot + Vector3.up * (height + 0.010f),
            new Vector3(0.068f, 0.026f, 0.068f), cap, false, parent);
    }

    /// <summary>
    /// Creates an empty goods group for the caller to fill and a hidden sold-out group holding one
    /// sign, width × 0.31 tall. Both sit under the root and are registered for ShowStock.
    /// </summary>
    private Transform Stocked(ProductId id, Vector3 noticePosition, float width, float yaw = -90f)
    {
        string name = id.ToString();
        var goods = new GameObject("Stock - " + name).transform;
        goods.SetParent(root.transform, false);
        var notice = new GameObject("Sold out - " + name).transform;
        notice.SetParent(root.transform, false);
        notice.gameObject.SetActive(false);
        Surface("Sold-out sign", "wyprzedane", noticePosition, new Vector2(width, width * 0.31f),
            Quaternion.Euler(0f, yaw, 0f), false, notice);
        stockedDisplays.Add(new ShelfStock { Item = id, Goods = goods, Notice = notice });
        return goods;
    }

    /// <summary>
    /// soldOut is used as a bit mask, with each stocked group and trigger tested against its
    /// product's bits. Marking the energy drink and soda sold out swaps both coolers for their
    /// signs and deactivates their eight triggers, so those tiers can no longer be focused or
    /// added.
    /// </summary>
    internal void ShowStock(ProductId soldOut)
    {
        if (visibleSoldOut == soldOut)
        {
            return;
        }
        visibleSoldOut = soldOut;
        foreach (var stock in stockedDisplays)
        {
            bool available = (soldOut & stock.Item) == 0;
            stock.Goods.gameObject.SetActive(available);
            stock.Notice.gameObject.SetActive(!available);
        }
        foreach (var trigger in productsByTrigger)
        {
            trigger.Key.gameObject.SetActive((soldOut & trigger.Value.Item) == 0);
        }
    }

    /// <summary>
    /// Valid for levels 1 to 4; level 0 indexes -1 and throws.
    /// </summary>
    private static Color GradeColor(byte level) => GradeColors[level - 1];

    /// <summary>
    /// Adds wall posters and stickers, an entrance clock with a housing and display, and two
    /// ceiling vents at z ±3.15, each with five louvres 0.112 apart.
    /// </summary>
    private void BuildShopDecorations()
    {
        Sign("Delivery notice", "plakat_dostawa", new Vector3(-3.65f, 2.84f, -4.252f), 1.27f, 1.10f, 180f);
        Sign("Loyalty notice", "plakat_punkty", new Vector3(-0.94f, 2.80f, 4.252f), 1.58f, 1.28f, 0f);
        Sign("Customer notice", "naklejka_kolejka", new Vector3(-5.305f, 0.36f, 1.13f), 1.30f, 0.20f, -90f);
        Sign("Opening hours", "godziny", new Vector3(7.022f, 0.73f, -3.2f), 1.08f, 0.24f, -90f);
        var clock = new GameObject("Entrance clock").transform;
        clock.SetParent(root.transform, false);
        clock.SetLocalPositionAndRotation(new Vector3(6.775f, 3.91f, 0f), Quaternion.Euler(0f, 90f, 0f));
        Block("Clock housing", Vector3.zero, new Vector3(0.54f, 0.46f, 0.085f), Dark, false, clock);
        Surface("Clock display", "zegar", new Vector3(0f, 0f, -0.044f), new Vector2(0.47f, 0.32f),
            Quaternion.identity, false, clock);
        foreach (var side in new[] { -1, 1 })
        {
            float z = side * 3.15f;
            Block("Vent housing", new Vector3(2.15f, 4.15f, z), new Vector3(0.73f, 0.12f, 0.49f), Dark, false);
            for (int slat = -2; slat <= 2; slat++)
            {
                Block("Vent louvre", new Vector3(2.15f + slat * 0.112f, 4.076f, z),
                    new Vector3(0.047f, 0.038f, 0.36f), Steel, false);
            }
        }
    }

    /// <summary>
    /// Dresses the walls: cladding and corner trims on both sides of the entrance, tiled lower and
    /// panelled upper wall quads along both sides, interior bumper rails, baseboards, and the back
    /// wall, awning and sign backing.
    /// </summary>
    private void BuildWallDetails()
    {
        const float facadeX = 7.015f, facadeWidth = 2.43f;
        foreach (var side in new[] { -1, 1 })
        {
            float z = side * 3.28f;
            Surface("Storefront cladding", "blacha", new Vector3(facadeX, WindowBottom * 0.5f, z),
                new Vector2(facadeWidth, WindowBottom - 0.02f), Quaternion.Euler(0f, -90f, 0f), true);
            Block("Facade post", new Vector3(facadeX, 1.75f, side * 4.4f), new Vector3(0.13f, 3.48f, 0.13f), Steel, false);
            Block("Entrance corner", new Vector3(facadeX + 0.03f, 1.76f, side * 2.13f),
                new Vector3(0.18f, 3.48f, 0.13f), Lime, false);
            Block("Steel wainscot", new Vector3(facadeX + 0.018f, 0.24f, z), new Vector3(0.05f, 0.45f, 2.44f),
                Aubergine, false);
            // The wall quads sit 0.19 inside the side wall line and are turned to face inward.
            float outsideX = side * (HalfWidth - 0.19f);
            var outside = Quaternion.Euler(0f, side < 0 ? 180f : 0f, 0f);
            // Seven 2-unit panels centred from -6 to 6 cover the full 14-unit length; SidePanel
            // trims the ones that cross the side window.
            for (int i = 0; i < 7; i++)
            {
                float centerZ = -6f + 2f * i;
                SidePanel("Wall tiles", "kafle", centerZ, 1.11f, outsideX, 2.04f, outside, side);
                SidePanel("Wall panels", "lamela", centerZ, 3.18f, outsideX, 2.03f, outside, side);
            }
            // The rail runs the full length on the solid side but is split around the window
            // opening on the other.
            if (side < 0)
            {
                SideBumper(-HalfDepth + 0.225f, HalfDepth - 0.225f, outsideX);
            }
            else
            {
                SideBumper(-HalfDepth + 0.225f, SideWindowStart, outsideX);
                SideBumper(SideWindowEnd, HalfDepth - 0.225f, outsideX);
            }
            Block("Wall baseboard", new Vector3(0f, 0.16f, outsideX), new Vector3(HalfDepth * 2f - 0.2f, 0.16f, 0.07f),
                Dark, false);
        }
        // Five 1.78-wide columns centred from -3.56 to 3.56 cover the 8.9-unit back wall.
        for (int row = -2; row <= 2; row++)
        {
            float z = row * 1.78f;
            Surface("Back wall tiles", "kafle", new Vector3(-6.81f, 1.11f, z),
                new Vector2(1.78f, 2.04f), Quaternion.Euler(0f, -90f, 0f), true);
            Surface("Back wall panels", "lamela", new Vector3(-6.81f, 3.18f, z),
                new Vector2(1.78f, 2.03f), Quaternion.Euler(0f, -90f, 0f), true);
        }
        Block("Checkout wall trim", new Vector3(-6.805f, 2.15f, 0f), new Vector3(0.07f, 0.11f, 8.55f), Aubergine, false);
        Block("Left container trim", new Vector3(-1.55f, 2.15f, -4.84f), new Vector3(10.9f, 4.1f, 0.68f), Steel);
        Block("Upper frame", new Vector3(facadeX + 0.014f, 4.27f, 0f), new Vector3(0.17f, 0.15f, HalfWidth * 2f), Dark, false);
        Block("Entrance awning", new Vector3(facadeX + 0.25f, 3.57f, 0f), new Vector3(0.62f, 0.19f, HalfWidth * 2f - 0.04f), Aubergine, false);
        Block("Awning trim", new Vector3(facadeX + 0.57f, 3.58f, 0f), new Vector3(0.055f, 0.07f, HalfWidth * 2f - 0.23f), Lime, false);
        Block("Sign backing", new Vector3(7.574f, 3.98f, 0f), new Vector3(0.152f, 0.72f, 4.57f), Dark, false);
        Surface("Bummer Mart doormat", "wycieraczka", new Vector3(5.68f, 0.096f, 0f),
            new Vector2(3.10f, 1.68f), Quaternion.Euler(90f, -90f, 0f), true);
    }

    private void BatteryPack(Vector3 pack, byte level, Transform parent = null)
    {
        var edition = GradeColor(level);
        Block("Dimacell blister card", pack - Vector3.right * 0.049f,
            new Vector3(0.014f, 0.33f, 0.247f), new Color(0.24f, 0.16f, 0.29f), false, parent);
        RoundPack("Hanging slot", pack + new Vector3(-0.04f, 0.148f, 0f),
            new Vector3(0.007f, 0.011f, 0.057f), CanBlack, true, parent);
        Surface("Blister label", "etykieta_durnacela", pack + new Vector3(-0.041f, 0.094f, 0f),
            new Vector2(0.232f, 0.076f), Quaternion.Euler(0f, -90f, 0f), true, parent);
        Block("Blister seam", pack + new Vector3(-0.039f, -0.052f, 0f), new Vector3(0.010f, 0.200f, 0.200f),
            Color.Lerp(edition, Aluminium, 0.48f), false, parent);
        foreach (var low in new[] { -1, 1 })
        {
            var battery = pack + new Vector3(0.038f, -0.045f, low * 0.054f);
            RoundPack("Black battery casing", battery, new Vector3(0.082f, 0.156f, 0.082f), CanBlack, false, parent);
            RoundPack("Copper cap", battery + Vector3.up * 0.093f, new Vector3(0.082f, 0.044f, 0.082f), Copper, false, parent);
            RoundPack("Edition ring", battery + Vector3.up * 0.057f, new Vector3(0.084f, 0.024f, 0.084f), edition, false, parent);
            RoundPack("Positive battery terminal", battery + Vector3.up * 0.123f,
                new Vector3(0.034f, 0.022f, 0.034f), Aluminium, false, parent);
            RoundPack("Negative battery terminal", battery - Vector3.up * 0.077f,
                new Vector3(0.080f, 0.012f, 0.080f), Aluminium, false, parent);
            Block("Vertical plus stroke", battery + new Vector3(0.041f, 0.026f, 0f), new Vector3(0.0025f, 0.026f, 0.004f), Cream, false, parent);
            Block("Horizontal plus stroke", battery + new Vector3(0.040f, 0.026f, 0f), new Vector3(0.0025f, 0.004f, 0.025f), Cream, false, parent);
        }
    }

    private void FillIceCreamFreezer(float x, float z, Transform stock)
    {
        Block("Freezer rim", new Vector3(x, 1.105f, z + 0.45f), new Vector3(2.4f, 0.100f, 0.090f), Aluminium, false);
        for (byte level = 1; level <= 4; level++)
        {
            float laneX = FreezerLaneX(level);
            if (level < 4)
            {
                Block("Freezer divider", new Vector3(laneX - 0.285f, 1.10f, z), new Vector3(0.032f, 0.089f, 0.860f), Aluminium, false);
            }
            LevelSign(level, new Vector3(laneX, 1.105f, z + 0.499f), 180f, stock);
            var bar = new Vector3(laneX + 0.105f, 1.17f, z - 0.060f);
            IceCreamCone(bar, level, stock);
            var scoop = new Vector3(laneX - 0.105f, 1.13f, z - 0.070f);
            var flavor = Color.Lerp(Cocoa, Scoops[level - 1], 0.21f * level);
            Block("Flat glaze", scoop, new Vector3(0.148f, 0.084f, 0.193f), flavor, false, stock);
            RoundPack("Rounded ice cream end", scoop + Vector3.back * 0.085f,
                new Vector3(0.150f, 0.086f, 0.143f), flavor, true, stock);
            RoundPack("Glaze highlight", scoop + new Vector3(-0.037f, 0.046f, -0.038f),
                new Vector3(0.019f, 0.008f, 0.139f), Color.Lerp(flavor, Cream, 0.37f), true, stock);
            Block("Ice cream stick", scoop + new Vector3(0f, -0.02f, 0.177f), new Vector3(0.052f, 0.024f, 0.16f), Wafer, false, stock);
        }
    }

    /// <summary>
    /// Two halves of the bun at x ±0.053 around a sausage, then a sauce stripe and level - 1
    /// toppings. The if chain sets the sauce colour for levels 1 to 4, replacing the GradeColor
    /// value.
    /// </summary>
    private void HotDog(Vector3 offset, byte level, Transform parent = null)
    {
        var crust = new Color(0.79f, 0.42f, 0.16f);
        var bun = new Color(0.98f, 0.75f, 0.43f);
        for (int side = -1; side <= 1; side += 2)
        {
            var half = offset + new Vector3(side * 0.053f, -0.012f, 0f);
            RoundPack("Toasted crust", half, new Vector3(0.111f, 0.147f, 0.388f), crust, true, parent);
            RoundPack("Soft bun", half + Vector3.up * 0.020f, new Vector3(0.094f, 0.123f, 0.372f), bun, true, parent);
        }
        RoundPack("Grilled sausage", offset + Vector3.up * 0.052f, new Vector3(0.084f, 0.089f, 0.420f),
            new Color(0.64f, 0.25f, 0.16f), true, parent);
        var extra = GradeColor(level);
        if (level == 1)
        {
            extra = new Color(0.97f, 0.74f, 0.19f);
        }
        if (level == 2)
        {
            extra = new Color(0.79f, 0.12f, 0.08f);
        }
        if (level == 3)
        {
            extra = new Color(0.97f, 0.56f, 0.18f);
        }
        if (level == 4)
        {
            extra = new Color(0.90f, 0.86f, 0.56f);
        }
        // Sine over t × 8π gives four full side-to-side swings along the 0.294 length, arching
        // 0.017 upward in the middle.
        var zigzag = ProductMesh("Sauce zigzag", () => ProductGeometry.Ribbon("Sauce zigzag", 32,
            t => new Vector3(Mathf.Sin(t * 8f * Mathf.PI) * 0.028f, Mathf.Sin(t * Mathf.PI) * 0.017f, (t - 0.5f) * 0.294f),
            new Vector3(0.006f, 0f, 0f)));
        Paint(MeshPart("Sauce stripe", zigzag, offset + Vector3.up * 0.085f, Vector3.one, Quaternion.identity, parent), extra);
        // Toppings are centred along z: at level 3 the two slices sit at (i - 0.5) × 0.074, so at
        // ±0.037. Level 4 uses cream onion rings and lower levels lime pickles.
        for (int i = 0; i < level - 1; i++)
        {
            RoundPack(level == 4 ? "Onion ring" : "Pickle slice",
                offset + new Vector3(-0.032f, 0.075f, (i - (level - 2) * 0.5f) * 0.074f),
                new Vector3(0.047f, 0.017f, 0.052f), level == 4 ? Cream : Lime, true, parent);
        }
    }

    /// <summary>
    /// The waffle cone mesh is built once from ProductGeometry.WaffleCone. Two sphere layers form
    /// the scoop, and level + 1 crumbs are placed 2.38 radians apart on a 0.061 ring, alternating
    /// height, so they scatter rather than line up.
    /// </summary>
    private void IceCreamCone(Vector3 offset, byte level, Transform parent = null)
    {
        var cone = ProductMesh("FrostBites cone", ProductGeometry.WaffleCone);
        PrintedPart("FrostBites waffle cone", cone, "wafel_zmarzlaki", offset - Vector3.up * 0.12f,
            new Vector3(0.176f, 0.218f, 0.176f), parent, 0.15f, Quaternion.identity);
        var scoop = Scoops[level - 1];
        RoundPack("Scoop edge", offset + Vector3.up * 0.107f, new Vector3(0.204f, 0.061f, 0.198f),
            Color.Lerp(scoop, Cream, 0.3f), true, parent);
        RoundPack("FrostBites scoop", offset + Vector3.up * 0.148f, new Vector3(0.198f, 0.145f, 0.188f),
            scoop, true, parent);
        for (int i = 0; i < level + 1; i++)
        {
            float angle = i * 2.38f;
            RoundPack("FrostBites crumbs", offset + new Vector3(Mathf.Cos(angle) * 0.061f, 0.198f + (i % 2) * 0.012f, Mathf.Sin(angle) * 0.061f),
                new Vector3(0.024f, 0.015f, 0.018f), level == 4 ? Cream : Cocoa, true, parent);
        }
    }

    /// <summary>
    /// Adds a sill below WindowBottom, a header from WindowTop to the wall top, and two posts of
    /// sash width, leaving the pane width minus 0.4. The 2.45-wide entrance panels get 2.05-wide
    /// panes.
    /// </summary>
    private void BuildFacadeWindow(float front, float wallHeight, float center, float width)
    {
        const float sashWidth = 0.20f;
        float paneWidth = width - sashWidth * 2f;
        float glassY = (WindowBottom + WindowTop) * 0.5f;
        Block("Storefront sill", new Vector3(front, WindowBottom * 0.5f, center),
            new Vector3(0.18f, WindowBottom, width), Green);
        Block("Storefront header", new Vector3(front, (WindowTop + wallHeight) * 0.5f, center),
            new Vector3(0.18f, wallHeight - WindowTop, width), Green);
        foreach (var side in new[] { -1, 1 })
        {
            Block("Storefront post", new Vector3(front, glassY, center + side * (width - sashWidth) * 0.5f),
                new Vector3(0.18f, WindowTop - WindowBottom, sashWidth), Green);
        }
        BuildWindow("Witryna", new Vector3(front, glassY, center), paneWidth, true);
    }

    /// <summary>
    /// The -z wall is one solid block. The +z wall is four blocks around the opening from x 1.08 to
    /// 3.78: behind it from -7 (8.08 long), ahead of it to 7 (3.22 long), plus below and above a
    /// 2.70-wide gap centred at 2.43.
    /// </summary>
    private void BuildSideWall(float wallHeight, int side)
    {
        float z = side * 4.41f;
        if (side < 0)
        {
            Block("Side wall", new Vector3(0f, wallHeight * 0.5f, z), new Vector3(HalfDepth * 2f, wallHeight, 0.18f), Green);
            return;
        }
        const float openingWidth = SideWindowEnd - SideWindowStart;
        float center = (SideWindowStart + SideWindowEnd) * 0.5f;
        float glassY = (WindowBottom + WindowTop) * 0.5f;
        Block("Wall behind side window", new Vector3((-HalfDepth + SideWindowStart) * 0.5f, wallHeight * 0.5f, z),
            new Vector3(SideWindowStart + HalfDepth, wallHeight, 0.18f), Green);
        Block("Wall forward of side window", new Vector3((SideWindowEnd + HalfDepth) * 0.5f, wallHeight * 0.5f, z),
            new Vector3(HalfDepth - SideWindowEnd, wallHeight, 0.18f), Green);
        Block("Wall below side window", new Vector3(center, WindowBottom * 0.5f, z),
            new Vector3(openingWidth, WindowBottom, 0.18f), Green);
        Block("Wall above side window", new Vector3(center, (WindowTop + wallHeight) * 0.5f, z),
            new Vector3(openingWidth, wallHeight - WindowTop, 0.18f), Green);
        BuildWindow("Side window", new Vector3(center, glassY, z), openingWidth, false);
    }

    /// <summary>
    /// The facade window is turned 90 degrees so its local x runs along z. The pane has only a
    /// Room-layer box collider and no renderer, so it blocks movement while showing no glass
    /// surface, and two tilted thin strips suggest a reflection.
    /// </summary>
    private void BuildWindow(string name, Vector3 position, float width, bool facade)
    {
        var window = new GameObject(name).transform;
        window.SetParent(root.transform, false);
        window.SetLocalPositionAndRotation(position,
            Quaternion.Euler(0f, facade ? 90f : 0f, 0f));
        foreach (var side in new[] { -1, 1 })
        {
            Block("Window frame", Vector3.right * (side * width * 0.5f), new Vector3(0.11f, 2.19f, 0.25f), Dark, false, window);
            Block("Window frame", Vector3.up * (side * (WindowTop - WindowBottom) * 0.5f),
                new Vector3(width, 0.11f, 0.26f), Dark, false, window);
        }
        Block("Window post", Vector3.zero, new Vector3(0.073f, WindowTop - WindowBottom, 0.15f), Steel, false, window);
        var pane = new GameObject("Window pane") { layer = LayerMask.NameToLayer("Room") };
        pane.transform.SetParent(window, false);
        pane.AddComponent<BoxCollider>().size = new Vector3(width, WindowTop - WindowBottom, 0.038f);
        foreach (var side in new[] { -1, 1 })
        {
            var reflection = new GameObject("Glass reflection").transform;
            reflection.SetParent(window, false);
            reflection.SetLocalPositionAndRotation(new Vector3(side * (width * 0.5f - 0.21f), 0.815f, 0f),
                Quaternion.Euler(0f, 0f, -32f));
            var reflectionColor = Color.Lerp(Steel, Chilled, 0.42f);
            Block("Glass highlight", Vector3.zero, new Vector3(0.013f, 0.230f, 0.026f), reflectionColor, false, reflection);
            Block("Short glass highlight", new Vector3(0.046f, 0.008f, 0f), new Vector3(0.009f, 0.12f, 0.025f), reflectionColor, false, reflection);
        }
    }

    /// <summary>
    /// Splits a 1.99-wide wall quad around the side window. Quads on the -z side, or ones clear of
    /// x 1.08 to 3.78, are drawn whole. For a tile at centre 2 (1.005 to 2.995, y 0.09 to 2.13), a
    /// 0.075-wide strip is drawn left of the window and a piece from y 0.09 to 1.08 below it, with
    /// no right or top piece.
    /// </summary>
    private void SidePanel(string title, string asset, float x, float y, float z, float height, Quaternion rotation, int side)
    {
        float left = x - 0.995f, right = x + 0.995f;
        if (side < 0 || right <= SideWindowStart || left >= SideWindowEnd)
        {
            Surface(title, asset, new Vector3(x, y, z), new Vector2(1.99f, height), rotation, true);
            return;
        }
        if (left < SideWindowStart)
        {
            PanelSection(title, asset, left, SideWindowStart, y, z, height, rotation);
        }
        if (right > SideWindowEnd)
        {
            PanelSection(title, asset, SideWindowEnd, right, y, z, height, rotation);
        }
        float bottom = y - height * 0.5f, top = y + height * 0.5f;
        float overlapStart = Mathf.Max(left, SideWindowStart), overlapEnd = Mathf.Min(right, SideWindowEnd);
        if (bottom < WindowBottom)
        {
            PanelSection(title, asset, overlapStart, overlapEnd, (WindowBottom + bottom) * 0.5f,
                z, WindowBottom - bottom, rotation);
        }
        if (top > WindowTop)
        {
            PanelSection(title, asset, overlapStart, overlapEnd, (WindowTop + top) * 0.5f,
                z, top - WindowTop, rotation);
        }
    }

    /// <summary>
    /// Draws the quad spanning start to end along the wall at the given height.
    /// </summary>
    private void PanelSection(string title, string asset, float start, float end, float y, float z, float height, Quaternion rotation)
    {
        Surface(title, asset, new Vector3((start + end) * 0.5f, y, z),
            new Vector2(end - start, height), rotation, true);
    }

    /// <summary>
    /// A rail at y 2.15 from start to end along x, at the given wall offset.
    /// </summary>
    private void SideBumper(float start, float end, float z)
    {
        Block("Interior bumper", new Vector3((start + end) * 0.5f, 2.15f, z), new Vector3(end - start, 0.115f, 0.075f), Aubergine, false);
    }

    /// <summary>
    /// Builds rails at x 5.40 and 6.14 and fourteen rungs 0.31 apart from 0.43 up to 4.46, then a
    /// hover-only trigger set up as a ladder. The extra events are created empty so the ladder code
    /// has non-null events, and the listener resets the hover text after each use. The four ladder
    /// nodes give the top and bottom dismount points and the climbing line.
    /// </summary>
    private void BuildRoofLadder()
    {
        foreach (var side in new[] { -1, 1 })
        {
            float z = 5.77f + side * 0.37f;
            Block("Ladder rail", new Vector3(z, 2.66f, 4.65f), new Vector3(0.079f, 4.89f, 0.079f), Aluminium, false);
            foreach (float y in new[] { 0.68f, 2.21f, 3.83f })
            {
                Block("Ladder bracket", new Vector3(z, y, 4.558f), new Vector3(0.120f, 0.110f, 0.24f), Steel, false);
            }
        }
        for (int rung = 0; rung < 14; rung++)
        {
            Block("Ladder rung", new Vector3(5.77f, 0.43f + rung * 0.31f, 4.65f), new Vector3(0.74f, 0.048f, 0.079f), Steel, false);
        }
        Sign("Ladder sign", "drabina", new Vector3(5.77f, 3.41f, 4.51f), 0.91f, 0.22f, 180f);
        var ladder = Interaction("Roof ladder", new Vector3(5.77f, 2.55f, 4.78f),
            new Vector3(0.91f, 5.04f, 0.49f), ShopLanguage.T("Roof ladder : [E]"));
        ladder.isLadder = true;
        ladder.twoHandedItemAllowed = false;
        ladder.animationWaitTime = 0.53f;
        ladder.onInteractEarly = new InteractEvent();
        ladder.onCancelAnimation = new InteractEvent();
        ladder.onInteract.AddListener(_ => ladder.hoverTip = ShopLanguage.T("Roof ladder : [E]"));
        ladder.topOfLadderPosition = LadderPoint(ladder.transform, "Roof dismount", new Vector3(5.77f, 4.47f, 3.75f));
        ladder.bottomOfLadderPosition = LadderPoint(ladder.transform, "Ground dismount", new Vector3(5.77f, 0.16f, 5.20f));
        ladder.ladderHorizontalPosition = LadderPoint(ladder.transform, "Ladder axis", new Vector3(5.77f, 0f, 5.07f));
        ladder.ladderPlayerPositionNode = LadderPoint(ladder.transform, "Ladder player anchor", new Vector3(5.77f, 0f, 5.07f));
    }

    /// <summary>
    /// Parents the node under the ladder trigger but sets its world position from the root-local
    /// point, so the placement does not depend on the trigger's own offset. Every node is turned
    /// 180 degrees in world yaw.
    /// </summary>
    private Transform LadderPoint(Transform ladder, string name, Vector3 point)
    {
        var node = new GameObject(name).transform;
        node.SetParent(ladder, false);
        node.SetPositionAndRotation(root.transform.TransformPoint(point), Quaternion.Euler(0f, 180f, 0f));
        return node;
    }

    /// <summary>
    /// Builds in this order: shell, walls and facade, shelf frames, wall details, signs, checkout
    /// with cashier, coolers, freezer, endcaps, shelf stock, bag stand, ladder, decorations,
    /// dumpster and lights. The dumpster comes late so FindDumpsterSpace tests against the shop's
    /// Room-layer colliders already built.
    /// </summary>
    private void BuildLayout()
    {
        const float wallHeight = 4.2f, wallX = -6.91f, frontX = 6.91f;
        Block("Floor", new Vector3(0f, 0.045f, 0f), new Vector3(HalfDepth * 2f, 0.09f, HalfWidth * 2f), Dark);
        Block("Roof", new Vector3(0f, Height - 0.08f, 0f), new Vector3(HalfDepth * 2f, 0.16f, HalfWidth * 2f), Cream);
        Block("Back wall", new Vector3(wallX, wallHeight * 0.5f, 0f), new Vector3(0.18f, wallHeight, HalfWidth * 2f), Green);
        // Each glass panel spans z 2.05 to 4.5 around a centre of 3.275, leaving a 4.1-wide
        // doorway between them, framed at ±2.115.
        const float entrance = 2.45f;
        const float entrancePanelCenter = 2.05f + entrance * 0.5f;
        foreach (var side in new[] { -1, 1 })
        {
            BuildSideWall(wallHeight, side);
            BuildFacadeWindow(frontX, wallHeight, side * entrancePanelCenter, entrance);
            Block("Door frame", new Vector3(frontX, 1.75f, side * 2.115f), new Vector3(0.2f, DoorHeight, 0.13f), Dark, false);
            Block("Facade trim", new Vector3(frontX + 0.09f, 0.53f, side * entrancePanelCenter),
                new Vector3(0.02f, 0.16f, entrance - 0.02f), Bright, false);
            // The middle shelves are 6.3 long and 0.82 deep at z ±1.32, and the wall shelves 4.9
            // long and 0.68 deep at z ±3.96, matching the ShelfOffers z values and Edge depths.
            Shelf(new Vector3(0.05f, 0f, side * 1.32f), 6.3f, 0.82f);
            Shelf(new Vector3(-0.55f, 0f, side * 3.96f), 4.9f, 0.68f);
        }
        // Fills from the door top (3.5) to the roof (4.35): 0.85 tall, centred at 3.925.
        Block("Lintel", new Vector3(frontX, 3.925f, 0f), new Vector3(0.18f, Height - DoorHeight, 4.1f), Green);
        BuildWallDetails();
        Sign("BUMMER MART", "fasada", new Vector3(7.655f, 3.98f, 0f), 4.46f, 0.67f);
        Sign("Hot dog advert", "plakat_hotdog", new Vector3(-6.805f, 3.24f, 3.33f), 1.35f, 1.68f, -90f);
        Sign("Ice cream advert", "plakat_lody", new Vector3(4.65f, 2.91f, -4.252f), 1.35f, 1.70f, 180f);
        Sign("Energy drink advert", "plakat_energetyk", new Vector3(-6.805f, 3.22f, -2.65f), 1.56f, 1.25f, -90f);
        Sign("Slop-Cola advert", "plakat_srola", new Vector3(-6.805f, 3.33f, SodaCoolerZ), 1.44f, 1.120f, -90f);
        BuildCheckout();
        UprightCooler(EnergyCoolerZ, true);
        UprightCooler(SodaCoolerZ, false);
        ChestFreezer();
        StockedEndcap(1.32f, true);
        StockedEndcap(-1.32f, false);
        StockRegularShelves();
        BuildBagStand();
        BuildRoofLadder();
        BuildShopDecorations();
        BuildDumpster();
        CeilingLight(-3.8f, -2.2f);
        CeilingLight(-3.8f, 2.2f, true);
        CeilingLight(2.9f, -2.2f);
        CeilingLight(2.9f, 2.2f);
    }

    /// <summary>
    /// Builds the counter, terminal and belt, the counter basket, signs and the cashier, then the
    /// snack counter with a hot dog warmer. The warmer's Stocked group holds one hot dog and one
    /// tier tag per level at the z values from HotDogZ.
    /// </summary>
    private void BuildCheckout()
    {
        Block("Checkout counter", new Vector3(-5.76f, 0.53f, 1.13f), new Vector3(0.86f, 0.88f, 2.22f), Green);
        Block("Checkout worktop", new Vector3(-5.76f, 1f, 1.13f), new Vector3(0.93f, 0.090f, 2.28f), Cream);
        Block("Terminal", new Vector3(-5.59f, 1.21f, 1.080f), new Vector3(0.24f, 0.32f, 0.53f), Dark);
        Block("Register screen", new Vector3(-5.455f, 1.25f, 1.080f), new Vector3(0.015f, 0.17f, 0.38f), Bright, false);
        Block("Checkout belt", new Vector3(-5.66f, 1.052f, 0.43f), new Vector3(0.58f, 0.019f, 0.49f), Dark, false);
        BuildCheckoutBasket();
        Sign("CHECKOUT", "kasa", new Vector3(-5.325f, 0.57f, 1.13f), 1.58f, 0.34f, -90f);
        Sign("Purchase limit poster", "plakat_kryzys", new Vector3(-6.797f, 3.24f, 1.39f), 2.55f, 1.64f, -90f);
        BuildCashier();
        Block("Snack counter", new Vector3(-5.78f, 0.53f, 3.26f), new Vector3(0.86f, 0.88f, 1.80f), Green);
        Block("Snack worktop", new Vector3(-5.78f, 1f, 3.26f), new Vector3(0.93f, 0.090f, 1.86f), Cream);
        Block("Hot dog warmer", new Vector3(-5.7f, 1.13f, WindowTop), new Vector3(0.55f, 0.18f, 1.22f), Steel, false);
        for (int i = 0; i < 5; i++)
        {
            Block("Warmer roller", new Vector3(-5.9f + i * 0.1f, 1.24f, WindowTop),
                new Vector3(0.055f, 0.045f, 1.16f), Dark, false);
        }
        var warm = Stocked(ProductId.HotDog, new Vector3(-5.405f, 1.47f, WindowTop), 1.06f, -90f);
        for (byte level = 1; level <= 4; level++)
        {
            float z = HotDogZ(level);
            var model = new GameObject("Hot dog model " + Product.LevelLabel(level)).transform;
            model.SetParent(warm, false);
            model.SetLocalPositionAndRotation(new Vector3(-5.69f, 1.25f, z), Quaternion.Euler(0f, 90f, 0f));
            BuildProductModel(ProductId.HotDog, level, model);
            LevelSign(level, new Vector3(-5.414f, 1.145f, z), -90f, warm);
        }
        Sign("Hot dogs", "polka_hotdog", new Vector3(-5.305f, 0.77f, WindowTop),
            1.19f, 0.28f, -90f);
    }

    /// <summary>
    /// The whole cooler gets one Room-layer box collider, while its visible parts are non-solid.
    /// Each of the four shelves holds a tier tag and six cans 0.225 apart, from z - 0.57 to z +
    /// 0.555, under one Stocked group.
    /// </summary>
    private void UprightCooler(float z, bool energy)
    {
        const float x = -6.47f, width = 0.92f, depth = 1.60f, height = 2.55f;
        var cooler = new GameObject(energy ? "Energy drink cooler" : "Soda cooler") { layer = LayerMask.NameToLayer("Room") };
        cooler.transform.SetParent(root.transform, false);
        cooler.transform.localPosition = new Vector3(x, 1.43f, z);
        cooler.AddComponent<BoxCollider>().size = new Vector3(width, height + 0.11f, depth);
        Block("Cooler back", new Vector3(-6.85f, 1.42f, z), new Vector3(0.15f, height, depth), Blue, false);
        foreach (var side in new[] { -1, 1 })
        {
            Block("Cooler side", new Vector3(x, 1.42f, z + side * 0.77f), new Vector3(width, height, 0.08f), Steel, false);
            Block("Cooler trim", new Vector3(-6.04f, 1.49f, z + side * 0.7f), new Vector3(0.040f, height - 0.53f, 0.050f), Chilled, false);
        }
        Block("Cooler canopy", new Vector3(x, 2.62f, z), new Vector3(width, 0.28f, depth), Dark, false);
        Block("Cooler base", new Vector3(x, 0.27f, z), new Vector3(width, 0.36f, depth), Dark, false);
        var chilled = Stocked(energy ? ProductId.Energy : ProductId.Soda, new Vector3(-5.98f, 1.49f, z), 1.23f, -90f);
        for (int row = 0; row < 4; row++)
        {
            float shelfY = CoolerRowY(row);
            Block("Cooler shelf", new Vector3(x + 0.02f, shelfY, z),
                new Vector3(width - 0.16f, 0.06f, depth - 0.18f), Cream, false);
            var level = LevelAtRow(row);
            LevelSign(level, new Vector3(-5.998f - 0.016f, shelfY + 0.015f, z - 0.58f),
                -90f, chilled);
            for (int slot = 0; slot < 6; slot++)
            {
                var position = new Vector3(-6.24f, shelfY + 0.18f, z - 0.57f + slot * 0.225f);
                DrinkCan(position, energy, level, chilled);
            }
        }
        Sign(energy ? "Energy drink sign" : "Soda sign", energy ? "polka_energetyk" : "napoje",
            new Vector3(-5.994f, 2.61f, z), 1.53f, 0.27f, -90f);
    }

    /// <summary>
    /// Builds the freezer body, collar and recess, then a Stocked group that FillIceCreamFreezer
    /// fills with four tier lanes.
    /// </summary>
    private void ChestFreezer()
    {
        const float x = FreezerX, z = FreezerZ;
        Block("Chest freezer", new Vector3(x, 0.54f, z), new Vector3(2.45f, 0.89f, 1.05f), Chilled);
        Block("Freezer collar", new Vector3(x, 1f, z), new Vector3(2.55f, 0.090f, 1.12f), Cream, false);
        Block("Freezer recess", new Vector3(x, 1.052f, z), new Vector3(2.34f, 0.018f, 0.90f), Blue, false);
        var freezer = Stocked(ProductId.IceCream, new Vector3(x, 1.26f, -3.17f), 1.30f, 180f);
        FillIceCreamFreezer(x, z, freezer);
        Sign("Ice cream", "lody", new Vector3(x, 0.65f, -3.128f), 1.96f, 0.36f, 180f);
    }

    /// <summary>
    /// Only the battery endcap gets a Stocked group; the drinks endcap passes null, so its tier
    /// tags and bottles are parented to the root. Battery rows use LevelAtRow, while drink rows use
    /// EntranceDrinkLevel and a per-row trim sign whose row &lt; 2 split matches EntranceDrink.
    /// </summary>
    private void StockedEndcap(float z, bool batteries)
    {
        Block("Endcap", new Vector3(3.47f, 0.86f, z), new Vector3(0.30f, 1.54f, 1.01f), Green);
        var stock = batteries ? Stocked(ProductId.Batteries, new Vector3(3.755f, 1.080f, z), 0.94f, -90f) : null;
        for (int row = 0; row < 4; row++)
        {
            float shelfY = EndcapRowY(row);
            Block("Endcap shelf", new Vector3(3.6f, shelfY, z), new Vector3(0.190f, 0.048f, 1.04f), Cream, false);
            var level = batteries ? LevelAtRow(row) : EntranceDrinkLevel(row);
            LevelSign(level, new Vector3(3.700f, shelfY + 0.006f, z - 0.38f),
                -90f, stock);
            for (int slot = -1; slot <= 1; slot++)
            {
                var origin = new Vector3(3.65f, shelfY + 0.18f, z + 0.30f * slot);
                if (batteries)
                {
                    BatteryPack(origin, level, stock);
                }
                else
                {
                    // DrinkBottle takes the bottle's foot, so the slot height is lowered by 0.154
                    // to stand the bottle on the shelf.
                    DrinkBottle(origin - Vector3.up * 0.154f, EntranceDrink(row) == ProductId.Sparkling, level);
                }
            }
            if (!batteries)
            {
                Sign("Entrance drinks trim", row < 2 ? "polka_mocnygaz" : "polka_woda",
                    new Vector3(3.702f, shelfY + 0.004f, z), 0.49f, 0.068f, -90f);
            }
        }
        Sign("Endcap sign", batteries ? "polka_baterie" : "polka_butelki",
            new Vector3(3.632f, 1.82f, z), 1.04f, 0.19f, -90f);
    }

    /// <summary>
    /// One Room-layer collider spans the whole unit, 1.63 tall, while its visible boards and sides
    /// are non-solid. The four boards sit at the RegularRowY heights the displays use.
    /// </summary>
    private void Shelf(Vector3 center, float length, float width)
    {
        var unit = new GameObject("Shelf unit") { layer = LayerMask.NameToLayer("Room") };
        unit.transform.SetParent(root.transform, false);
        unit.transform.localPosition = center + Vector3.up * 0.815f;
        unit.AddComponent<BoxCollider>().size = new Vector3(length, 1.63f, width);
        foreach (var side in new[] { -1, 1 })
        {
            Block("Shelf side", center + new Vector3(side * (length * 0.5f - 0.035f), 0.815f, 0f),
                new Vector3(0.070f, 1.63f, width), Dark, false);
        }
        for (int rank = 0; rank < 4; rank++)
        {
            float height = RegularRowY(rank);
            Block("Shelf", center + new Vector3(0f, height, 0f), new Vector3(length, 0.060f, width), Cream, false);
            Block("Shelf edge", center + new Vector3(0f, height + 0.024f, 0f),
                new Vector3(length - 0.080f, 0.028f, width + 0.014f), Steel, false);
        }
    }

    /// <summary>
    /// Regular lamps point straight down. The register lamp is aimed down and toward -x and -z, at
    /// the checkout counter, and is brighter (4.5 against 1.85); all use a 5.1 range.
    /// </summary>
    private void CeilingLight(float x, float z, bool lightRegister = false)
    {
        var lamp = new Vector3(x, Height - 0.38f, z);
        Block("Light fixture", lamp + Vector3.up * 0.100f, new Vector3(2.30f, 0.12f, 0.32f), Steel, false);
        Block("Fluorescent tube", lamp + Vector3.up * 0.036f,
            new Vector3(2.08f, 0.025f, 0.21f), Cream, false);
        var lightObject = new GameObject("Shop lighting");
        lightObject.transform.SetParent(root.transform, false);
        lightObject.transform.localPosition = lamp;
        lightObject.transform.localRotation = lightRegister
            ? Quaternion.LookRotation(new Vector3(-1.1f, -2.45f, -0.55f))
            : Quaternion.Euler(90f, 0f, 0f);
        var light = lightObject.AddComponent<Light>();
        light.type = LightType.Spot;
        light.spotAngle = 108f;
        light.innerSpotAngle = 62f;
        light.color = new Color(0.96f, 0.99f, 1f);
        light.range = 5.1f;
        light.intensity = lightRegister ? 4.5f : 1.85f;
    }

    /// <summary>
    /// The first call creates a primitive cube only to capture its shared mesh, dropping the
    /// built-in collider when the block should not be solid. Destroy is deferred until the end of
    /// the frame, so the collider is disabled first to take it out of physics at once. Later calls
    /// assemble the same mesh by hand and add a BoxCollider only when solid. Every block goes on
    /// the Room layer.
    /// </summary>
    private void Block(string name, Vector3 offset, Vector3 size, Color color, bool solid = true, Transform parent = null)
    {
        GameObject block;
        if (!cubeMesh)
        {
            block = GameObject.CreatePrimitive(PrimitiveType.Cube);
            cubeMesh = block.GetComponent<MeshFilter>().sharedMesh;
            if (!solid)
            {
                var extra = block.GetComponent<Collider>();
                extra.enabled = false;
                UnityEngine.Object.Destroy(extra);
            }
        }
        else
        {
            block = new GameObject();
            block.AddComponent<MeshFilter>().sharedMesh = cubeMesh;
            block.AddComponent<MeshRenderer>();
            if (solid)
            {
                block.AddComponent<BoxCollider>();
            }
        }
        block.name = name;
        block.layer = LayerMask.NameToLayer("Room");
        block.transform.SetParent(parent ? parent : root.transform, false);
        block.transform.localPosition = offset;
        block.transform.localScale = size;
        Paint(block, color);
    }

    /// <summary>
    /// Primitive meshes captured from the first CreatePrimitive of each kind and shared by all
    /// later parts.
    /// </summary>
    private Mesh cubeMesh, sphereMesh, cylinderMesh, quadMesh;
    /// <summary>
    /// Spheres when elliptical, cylinders otherwise, never with colliders. The cylinder y scale is
    /// halved because Unity's cylinder primitive is two units tall, so size.y is always the final
    /// height.
    /// </summary>
    private void RoundPack(string name, Vector3 position, Vector3 size, Color color, bool elliptical, Transform parent = null)
    {
        var shared = elliptical ? sphereMesh : cylinderMesh;
        GameObject block;
        if (!shared)
        {
            block = GameObject.CreatePrimitive(elliptical ? PrimitiveType.Sphere : PrimitiveType.Cylinder);
            shared = block.GetComponent<MeshFilter>().sharedMesh;
            if (elliptical)
            {
                sphereMesh = shared;
            }
            else
            {
                cylinderMesh = shared;
            }
            var collider = block.GetComponent<Collider>();
            collider.enabled = false;
            UnityEngine.Object.Destroy(collider);
        }
        else
        {
            block = new GameObject();
            block.AddComponent<MeshFilter>().sharedMesh = shared;
            block.AddComponent<MeshRenderer>();
        }
        block.name = name;
        block.transform.SetParent(parent ? parent : root.transform, false);
        block.transform.localPosition = position;
        block.transform.localScale = elliptical ? size : new Vector3(size.x, size.y * 0.5f, size.z);
        Paint(block, color);
    }

    /// <summary>
    /// Reuses one material per colour value, preferring the HDRP lit shader and falling back to
    /// Standard when it is not found.
    /// </summary>
    private void Paint(GameObject piece, Color color)
    {
        if (!materials.TryGetValue(color, out var material))
        {
            var shader = Shader.Find("HDRP/Lit");
            if (!shader)
            {
                shader = Shader.Find("Standard");
            }
            material = new Material(shader) { color = color, enableInstancing = true };
            materials.Add(color, material);
        }
        piece.GetComponent<MeshRenderer>().sharedMaterial = material;
    }

    /// <summary>
    /// Signs are upright unlit quads; yaw -90 turns them to face the +x side.
    /// </summary>
    private void Sign(string title, string asset, Vector3 position, float width, float height, float yaw = -90f)
    {
        Surface(title, asset, position, new Vector2(width, height), Quaternion.Euler(0f, yaw, 0f));
    }

    /// <summary>
    /// Uses a unit quad scaled to the requested size, with its collider removed the first time the
    /// mesh is captured. The material is cached per asset, so the lit flag only matters on the
    /// first request for that asset.
    /// </summary>
    private void Surface(string title, string asset, Vector3 position, Vector2 size,
        Quaternion rotation, bool lit = false, Transform parent = null)
    {
        GameObject quad;
        if (!quadMesh)
        {
            quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            quadMesh = quad.GetComponent<MeshFilter>().sharedMesh;
            var collider = quad.GetComponent<Collider>();
            collider.enabled = false;
            UnityEngine.Object.Destroy(collider);
        }
        else
        {
            quad = new GameObject();
            quad.AddComponent<MeshFilter>().sharedMesh = quadMesh;
            quad.AddComponent<MeshRenderer>();
        }
        quad.name = title;
        quad.transform.SetParent(parent ? parent : root.transform, false);
        quad.transform.localPosition = position;
        quad.transform.localRotation = rotation;
        quad.transform.localScale = new Vector3(size.x, size.y, 1f);
        if (!graphics.TryGetValue(asset, out var material))
        {
            graphics.Add(asset, material = ReadGraphic(asset, lit));
        }
        quad.GetComponent<MeshRenderer>().sharedMaterial = material;
    }

    /// <summary>
    /// Picks an HDRP shader, falling back to the built-in ones, and binds the texture to whichever
    /// colour-map property the shader exposes. Lit packaging prints (by asset prefix) get
    /// albedo-driven emission at 0.28 white, so they glow faintly. The material and texture are
    /// both listed for Dispose.
    /// </summary>
    private Material ReadGraphic(string asset, bool lit)
    {
        var shader = Shader.Find(lit ? "HDRP/Lit" : "HDRP/Unlit");
        if (!shader)
        {
            shader = Shader.Find(lit ? "Standard" : "Unlit/Texture");
        }
        var material = new Material(shader) { name = asset };
        var image = LoadGraphicTexture(asset);
        if (material.HasProperty("_UnlitColorMap"))
        {
            material.SetTexture("_UnlitColorMap", image);
        }
        else if (material.HasProperty("_BaseColorMap"))
        {
            material.SetTexture("_BaseColorMap", image);
        }
        else
        {
            material.mainTexture = image;
        }
        if (lit && material.HasProperty("_AlbedoAffectEmissive") &&
            (asset.StartsWith("folia_") || asset.StartsWith("etykieta_") ||
            asset.StartsWith("puszka_") || asset.StartsWith("butelka_") || asset.StartsWith("rolka_")))
        {
            material.SetFloat("_AlbedoAffectEmissive", 1f);
            material.SetColor("_EmissiveColor", Color.white * 0.28f);
        }
        signAssets.Add(material);
        signAssets.Add(image);
        return material;
    }

    /// <summary>
    /// The 2×2 texture is only a placeholder: LoadImage resizes it to the decoded image, and its
    /// final argument frees the CPU-side copy. Mipmaps are enabled and clamping avoids edge bleed
    /// on signs. Both streams are disposed by the using blocks.
    /// </summary>
    internal static Texture2D LoadGraphicTexture(string asset)
    {
        var image = new Texture2D(2, 2, TextureFormat.RGBA32, true)
        {
            name = asset,
            wrapMode = TextureWrapMode.Clamp
        };
        using (var stream = ShopLanguage.OpenGraphic(asset))
        using (var buffer = new MemoryStream())
        {
            stream.CopyTo(buffer);
            ImageConversion.LoadImage(image, buffer.ToArray(), true);
        }
        return image;
    }

    /// <summary>
    /// A point 0.17 above the dumpster's local origin, inside the bin.
    /// </summary>
    internal Vector3 DumpsterInside => Position + dumpsterOffset + Vector3.up * 0.17f;
    /// <summary>
    /// The same exit offset whose standing capsule FindDumpsterSpace checks, so the spot returned
    /// was clear when the dumpster was placed.
    /// </summary>
    internal Vector3 DumpsterExit => Position + dumpsterOffset + new Vector3(1.23f, 0.16f, 0.17f);
    /// <summary>
    /// World-space point in front of the dumpster, assigned when FindDumpsterSpace accepts a
    /// candidate.
    /// </summary>
    internal Vector3 DumpsterPass { get; private set; }
    internal Transform DumpsterModel { get; private set; }

    /// <summary>
    /// Builds the bin at the offset FindDumpsterSpace picks. The lid is parented to a hinge at the
    /// back edge, so rotating the hinge about x swings the lid up. The trigger forwards every press
    /// to RequestDumpster.
    /// </summary>
    private void BuildDumpster()
    {
        dumpsterOffset = FindDumpsterSpace();
        var model = new GameObject("Bummer Mart dumpster").transform;
        DumpsterModel = model;
        model.SetParent(root.transform, false);
        model.localPosition = dumpsterOffset;
        var green = new Color(0.24f, 0.32f, 0.19f);
        Block("Dumpster floor", new Vector3(0f, 0.08f, 0f), new Vector3(1.6f, 0.14f, 0.92f), Dark, true, model);
        foreach (var side in new[] { -1, 1 })
        {
            Block("Dumpster side", new Vector3(side * 0.769f, 0.790f, 0f), new Vector3(0.08f, 1.41f, 0.89f), green, true, model);
            Block("Dumpster wall", new Vector3(0f, 0.790f, side * 0.421f), new Vector3(1.49f, 1.41f, 0.075f), green, true, model);
            Block("Dumpster brace", new Vector3(0f, 1.43f, side * 0.458f), new Vector3(1.64f, 0.12f, 0.05f), Dark, false, model);
            foreach (var wheelSide in new[] { -1, 1 })
            {
                RoundPack("Dumpster wheel", new Vector3(side * 0.63f, 0.095f, wheelSide * 0.36f),
                    new Vector3(0.15f, 0.18f, 0.15f), CanBlack, true, model);
            }
        }
        for (int i = -2; i <= 2; i++)
        {
            Block("Dumpster ribbing", new Vector3(i * 0.23f, 0.680f, 0.462f), new Vector3(0.066f, 0.85f, 0.043f), Dark, false, model);
        }
        Surface("Waste label", "odpady", new Vector3(0f, 1.08f, 0.492f), new Vector2(0.65f, 0.21f),
            Quaternion.Euler(0f, 180f, 0f), false, model);
        binLid = new GameObject("Lid hinge").transform;
        binLid.SetParent(model, false);
        binLid.localPosition = new Vector3(0f, 1.52f, -0.477f);
        Block("Dumpster lid", new Vector3(0f, 0f, 0.483f), new Vector3(1.65f, 0.073f, 0.99f), Dark, true, binLid);
        Block("Lid handle", new Vector3(0f, 0.083f, 0.86f), new Vector3(0.29f, 0.093f, 0.083f), Steel, false, binLid);
        binTrigger = Interaction("Dumpster interaction", dumpsterOffset + new Vector3(0f, 1.18f, 0.45f),
            new Vector3(1.57f, 1.13f, 0.32f), ShopLanguage.T("Hide : [E]"),
            _ => plugin.RequestDumpster());
    }

    /// <summary>
    /// Syncs transforms so colliders built this frame are seen by the queries. Candidates lie just
    /// outside the +z wall (z 4.99) and are tried in the listed x order. Each needs ground found by
    /// a 1.55-long ray from 0.75 above, with normal y at least 0.85 (about 32 degrees of slope at
    /// most). The bin box and the exit capsule must be free, and then a clear pass spot is
    /// searched. If no candidate passes, a fixed x of 8.65 is returned at height 0.
    /// </summary>
    private Vector3 FindDumpsterSpace()
    {
        Physics.SyncTransforms();
        var obstacles = LayerMask.GetMask("Room", "Default", "Colliders", "Terrain", "MiscLevelGeometry");
        // Uses the local player's controller size when there is one, otherwise a 0.36 radius and 2
        // height, with at least 1.85 height either way.
        float radius = ShopPlugin.LocalPlayer && ShopPlugin.LocalPlayer.thisController
            ? ShopPlugin.LocalPlayer.thisController.radius : 0.36f;
        float height = ShopPlugin.LocalPlayer && ShopPlugin.LocalPlayer.thisController
            ? Mathf.Max(1.85f, ShopPlugin.LocalPlayer.thisController.height) : 2f;
        foreach (float localZ in new[] { -5.13f, -6.05f, -4.12f, -3.15f, -2.16f, -1.17f, -0.18f,
            0.81f, 1.80f, 2.79f, 3.78f, 4.40f, -7.24f, 7.70f, 8.65f })
        {
            var local = new Vector3(localZ, 0f, 4.99f);
            var worldFront = Position + local;
            if (!Physics.Raycast(worldFront + Vector3.up * 0.75f, Vector3.down, out var ground,
                1.55f, obstacles, QueryTriggerInteraction.Ignore) || ground.normal.y < 0.85f)
            {
                continue;
            }
            local.y = ground.point.y - Position.y + 0.015f;
            worldFront.y = ground.point.y + 0.015f;
            if (Physics.CheckBox(worldFront + Vector3.up * 0.83f, new Vector3(0.83f, 0.73f, 0.465f), Quaternion.identity,
                obstacles, QueryTriggerInteraction.Ignore) || !OpenCapsule(worldFront + new Vector3(1.23f, 0.16f, 0.17f),
                    radius, height, obstacles))
            {
                continue;
            }
            // Steps outward from the bin front in 0.17 steps up to 1.85. With radius 0.36 it
            // starts at 0.93 and tries six offsets ending at 1.78. A spot is accepted only if it
            // and the points 0.86 to either side all fit a standing player.
            for (float offsetZ = 0.49f + radius + 0.08f; offsetZ <= 1.85f; offsetZ += 0.17f)
            {
                var pass = worldFront + new Vector3(0f, 0.13f, offsetZ);
                if (OpenCapsule(pass, radius, height, obstacles) &&
                    OpenCapsule(pass + Vector3.left * 0.86f, radius, height, obstacles) &&
                    OpenCapsule(pass + Vector3.right * 0.86f, radius, height, obstacles))
                {
                    DumpsterPass = pass;
                    return local;
                }
            }
        }
        return new Vector3(8.650f, 0f, 4.99f);
    }

    /// <summary>
    /// The capsule's sphere centres sit radius above the feet and radius below feet + height, so
    /// the tested shape spans exactly from the feet to the full height. Trigger colliders are
    /// ignored.
    /// </summary>
    private static bool OpenCapsule(Vector3 feet, float radius, float height, int mask)
    {
        return !Physics.CheckCapsule(feet + Vector3.up * radius,
            feet + Vector3.up * (height - radius), radius, mask, QueryTriggerInteraction.Ignore);
    }

    /// <summary>
    /// Runs per frame. The lid turns toward -59 degrees while someone is climbing in and back to 0
    /// otherwise, at 210 degrees per unscaled second, so a full swing takes about 0.28 s even when
    /// game time is paused. The hover text puts the occupied state ahead of the pending one.
    /// </summary>
    internal void UpdateDumpsterAppearance(ShopStatus status)
    {
        if (!binLid || !binTrigger)
        {
            return;
        }
        var target = Quaternion.Euler(status.BinPending != 0 ? -59f : 0f, 0f, 0f);
        binLid.localRotation = Quaternion.RotateTowards(binLid.localRotation, target, 210f * Time.unscaledDeltaTime);
        binTrigger.hoverTip = status.BinOccupant != 0 ? ShopLanguage.T("The dumpster is occupied")
            : status.BinPending != 0 ? ShopLanguage.T("Someone's climbing in") : ShopLanguage.T("Hide : [E]");
    }

    /// <summary>
    /// Copies the bone hierarchy of the ragdoll prefab's skinned mesh into a fresh skeleton, lowers
    /// both arms, and bakes the pose into a static mesh shown through a MeshRenderer. The skinned
    /// renderer is kept disabled for CashierEmotes. If no emote controller results, even through an
    /// exception, the skeleton is removed and the baked mesh stays as a still figure.
    /// </summary>
    private void BuildCashier()
    {
        var prefab = StartOfRound.Instance?.playerRagdolls?.Find(candidate =>
            candidate && candidate.name == "PlayerRagdoll");
        if (!prefab || !prefab.TryGetComponent<SkinnedMeshRenderer>(out var source) || !source.sharedMesh)
        {
            Debug.LogWarning("Bummer Mart could not find the stock suit.");
            return;
        }
        var suit = new GameObject("Cashier");
        suit.transform.SetParent(root.transform, false);
        const float facing = 90f;
        suit.transform.localRotation = Quaternion.Euler(0f, facing, 0f);
        var skeleton = new GameObject("Suit skeleton");
        skeleton.transform.SetParent(suit.transform, false);
        try
        {
            // Seeding the map with the source renderer's transform makes CopyBone stop there and
            // hang copied bones under the new skeleton.
            var copies = new Dictionary<Transform, Transform> { [source.transform] = skeleton.transform };
            var bones = source.bones;
            for (int i = 0; i < bones.Length; i++)
            {
                bones[i] = CopyBone(bones[i], copies);
            }
            LowerCashierArm(suit.transform, bones, "L", -1);
            LowerCashierArm(suit.transform, bones, "R", 1);
            var rigged = skeleton.AddComponent<SkinnedMeshRenderer>();
            rigged.sharedMesh = source.sharedMesh;
            rigged.sharedMaterials = source.sharedMaterials;
            rigged.bones = bones;
            rigged.rootBone = CopyBone(source.rootBone, copies);
            cashierMesh = new Mesh { name = "Cashier suit" };
            rigged.BakeMesh(cashierMesh);
            // Lifts the suit so the baked mesh's lowest point rests at y 0.09, the top of the
            // floor slab.
            suit.transform.localPosition = new Vector3(-6.36f, 0.09f - cashierMesh.bounds.min.y, 0.92f);
            suit.AddComponent<MeshFilter>().sharedMesh = cashierMesh;
            var material = suit.AddComponent<MeshRenderer>();
            material.sharedMaterials = source.sharedMaterials;
            rigged.enabled = false;
            // Bounds from the baked mesh let the skinned renderer cull correctly when
            // CashierEmotes enables it.
            rigged.localBounds = cashierMesh.bounds;
            cashierEmotes = CashierEmotes.TryCreate(plugin, material, rigged);
        }
        finally
        {
            if (cashierEmotes == null)
            {
                skeleton.SetActive(false);
                UnityEngine.Object.Destroy(skeleton);
            }
        }
    }

    /// <summary>
    /// Does nothing when BuildCashier produced no emote controller.
    /// </summary>
    internal void PlayCashierCue(CashierCue cue)
    {
        cashierEmotes?.Play(cue);
    }

    /// <summary>
    /// Does nothing when BuildCashier produced no emote controller.
    /// </summary>
    internal void UpdateCashierPose()
    {
        cashierEmotes?.UpdatePose();
    }

    /// <summary>
    /// Recursively copies a bone and any uncopied ancestors, reusing entries already in the map, so
    /// each source transform is copied once and keeps its local position, rotation and scale. A
    /// null source returns null.
    /// </summary>
    private static Transform CopyBone(Transform source, Dictionary<Transform, Transform> copies)
    {
        if (!source)
        {
            return null;
        }
        if (copies.TryGetValue(source, out var copy))
        {
            return copy;
        }
        var parent = CopyBone(source.parent, copies);
        copy = new GameObject(source.name).transform;
        copy.SetParent(parent, false);
        copy.localPosition = source.localPosition;
        copy.localRotation = source.localRotation;
        copy.localScale = source.localScale;
        copies.Add(source, copy);
        return copy;
    }

    /// <summary>
    /// Finds the upper arm, lower arm and hand by name and skips the side if any is missing. The
    /// upper arm turns first so its child direction points along a mostly downward vector in
    /// cashier space. The lower arm's direction is then measured from the updated positions, which
    /// is why the order matters.
    /// </summary>
    private static void LowerCashierArm(Transform cashier, Transform[] bones, string side, int direction)
    {
        var upper = Array.Find(bones, bone => bone && bone.name == "arm." + side + "_upper");
        var lower = Array.Find(bones, bone => bone && bone.name == "arm." + side + "_lower");
        var hand = Array.Find(bones, bone => bone && bone.name == "hand." + side);
        if (!upper || !lower || !hand)
        {
            return;
        }
        upper.rotation = Quaternion.FromToRotation(lower.position - upper.position,
            cashier.TransformDirection(new Vector3(0.18f * direction, -0.97f, 0.12f))) * upper.rotation;
        lower.rotation = Quaternion.FromToRotation(hand.position - lower.position,
            cashier.TransformDirection(new Vector3(-0.06f * direction, -0.87f, 0.48f))) * lower.rotation;
    }

    /// <summary>
    /// A wire basket built from thin blocks, with a contents group raised 0.019 so the models rest
    /// on top of the 0.018-thick base.
    /// </summary>
    private void BuildCheckoutBasket()
    {
        var basket = new GameObject("Basket on counter").transform;
        basket.SetParent(root.transform, false);
        basket.localPosition = BasketCenter;
        var wire = new Color(0.39f, 0.59f, 0.37f);
        const float width = 0.58f, depth = 0.59f;
        Block("Basket base", new Vector3(0f, 0.009f, 0f), new Vector3(width, 0.018f, depth), Dark, false, basket);
        foreach (var side in new[] { -1, 1 })
        {
            Block("Basket rim", new Vector3(side * 0.291f, 0.156f, 0f),
                new Vector3(0.025f, 0.025f, 0.6f), wire, false, basket);
            Block("Basket rim", new Vector3(0f, 0.156f, side * 0.293f),
                new Vector3(width, 0.025f, 0.025f), wire, false, basket);
            Block("Basket handle", new Vector3(0f, 0.176f, side * 0.293f),
                new Vector3(0.19f, 0.017f, 0.048f), Lime, false, basket);
            for (int i = -3; i <= 3; i++)
            {
                Block("Side rail", new Vector3(side * 0.289f, 0.081f, i * 0.092f),
                    new Vector3(0.013f, 0.148f, 0.016f), wire, false, basket);
                Block("Cross rail", new Vector3(i * 0.088f, 0.081f, side * 0.291f),
                    new Vector3(0.016f, 0.148f, 0.013f), wire, false, basket);
            }
        }
        basketContents = new GameObject("Basket contents").transform;
        basketContents.SetParent(basket, false);
        basketContents.localPosition = Vector3.up * 0.019f;
    }

    /// <summary>
    /// Exits when the basket is unchanged or was never built. Otherwise it hides every cached model
    /// and shows one per product in the basket, building it on first need. A single product sits
    /// centred; with two, the first in catalog order goes to z -0.143 and the next to +0.143. Only
    /// tiered products get a tier tag on their model.
    /// </summary>
    internal void ShowBasket(ulong items)
    {
        if (!basketContents || visibleBasket == items)
        {
            return;
        }
        visibleBasket = items;
        foreach (var model in basketModels.Values)
        {
            model.gameObject.SetActive(false);
        }
        int visible = Product.Count(items);
        int shown = 0;
        foreach (var product in Product.Catalog)
        {
            byte level = product.LevelIn(items);
            if (level == 0)
            {
                continue;
            }
            // WithLevel on a zero basket yields a ulong that differs per product and tier, so each
            // product-and-tier pair gets its own cached model.
            var key = product.WithLevel(0, level);
            if (!basketModels.TryGetValue(key, out var model))
            {
                model = new GameObject(product.ModelName(level)).transform;
                model.SetParent(basketContents, false);
                var display = new GameObject("Package").transform;
                display.SetParent(model, false);
                if (product.Id == ProductId.HotDog)
                {
                    display.localRotation = Quaternion.Euler(0f, 90f, 0f);
                }
                BuildProductModel(product.Id, level, display);
                if (product.HasLevels)
                {
                    Surface("Basket tier", "poziom_" + level,
                        new Vector3(0.307f, 0.102f, 0f), new Vector2(0.098f, 0.048f),
                        Quaternion.Euler(0f, -90f, 0f), parent: model);
                }
                basketModels.Add(key, model);
            }
            var slot = visible < 2 ? 0f : (shown == 0 ? -0.143f : 0.143f);
            model.localPosition = new Vector3(0f, 0f, slot);
            model.gameObject.SetActive(true);
            shown++;
        }
    }

    /// <summary>
    /// Frees what destroying the root does not: the music, the emote controller, the baked cashier
    /// mesh, per-colour materials and the listed textured materials, textures and generated meshes.
    /// Destroy is deferred until the end of the frame.
    /// </summary>
    public void Dispose()
    {
        music.Dispose();
        cashierEmotes?.Dispose();
        if (root)
        {
            UnityEngine.Object.Destroy(root);
        }
        if (cashierMesh)
        {
            UnityEngine.Object.Destroy(cashierMesh);
        }
        foreach (var material in materials.Values)
        {
            UnityEngine.Object.Destroy(material);
        }
        foreach (var asset in signAssets)
        {
            UnityEngine.Object.Destroy(asset);
        }
    }
}
