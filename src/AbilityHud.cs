/*
 * Draws a two-row ability panel beside a HUD text element and refreshes it on each Update call.
 * Update rebuilds the panel only when it is gone or the reference text changes or moves, then
 * places it at the right end of the measured text. SetRow builds each row's label from the key,
 * product name, charges and cooldown, and greys the row when no charge is left. Icons are built
 * once per product from a 64-bit pixel mask and cached until Dispose destroys them with the panel.
 * Hide only deactivates the panel, so it can be shown again without rebuilding.
 */
using System.Collections.Generic;
using LethalCompanyInputUtils.Api;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace ZabkowySklep;

sealed class AbilityHud {
    /// <summary>
    /// Icon textures owned by this panel. Dispose is the only place they are destroyed.
    /// </summary>
    Dictionary<ProductId, Texture2D> icons = new();
    RectTransform root;
    /// <summary>
    /// The text element the panel was built against. When a different one is passed in, the panel
    /// is rebuilt.
    /// </summary>
    TextMeshProUGUI attachedKey;
    Row first;
    Row second;

    internal void Update(TextMeshProUGUI style, ShopStatus status, AbilitySlots slots, AbilityInput input, bool unlimited, bool jumpReady, double now, string hotDogHint) {
        RectTransform hudText = style.rectTransform;
        // The panel is rebuilt when Unity has destroyed it, when the styling text is a different
        // object, or when that text now sits under another parent. The old panel is destroyed
        // first, so only one panel ever exists.
        if (!root || attachedKey != style || root.parent != hudText.parent) {
            if (root) UnityEngine.Object.Destroy(root.gameObject);
            attachedKey = style;
            root = CreatePanel("Shop abilities", hudText.parent, Vector2.zero);
            root.localRotation = hudText.localRotation;
            root.localScale = hudText.localScale;
            // Rows sit below the panel origin at multiples of the font size: with fontSize 20 they
            // are at -51 and -79.
            first = CreateRow("Shop ability 1", style, -style.fontSize * 2.55f);
            second = CreateRow("Shop ability 2", style, -style.fontSize * 3.95f);
        }
        Bounds bounds = style.textBounds;
        // Empty or unlaid text has zero-width bounds. In that case the text's own rect is used.
        bool measured = bounds.size.x > 0f;
        float x = measured ? bounds.max.x : hudText.rect.xMax;
        float y = measured ? bounds.center.y : hudText.rect.center.y;
        // The panel is placed 1.2 font sizes to the right of the text's end, computed in the
        // text's local space and converted to a world position.
        root.position = hudText.TransformPoint(new Vector3(x + style.fontSize * 1.2f, y));
        root.gameObject.SetActive(true);
        // The remaining time is ReadyAt minus now. It can be negative once ready, or infinite
        // while an effect is active.
        SetRow(first, slots.First, status.Active, status.FirstUsesLeft, input.BindingName(true), style.color, unlimited, jumpReady, status.FirstReadyAt - now, hotDogHint);
        SetRow(second, slots.Second, status.Active, status.SecondUsesLeft, input.BindingName(false), style.color, unlimited, jumpReady, status.SecondReadyAt - now, hotDogHint);
    }

    internal void Hide() { if (root) root.gameObject.SetActive(false); }

    internal void Dispose() {
        if (root) UnityEngine.Object.Destroy(root.gameObject);
        foreach (Texture2D icon in icons.Values) if (icon) UnityEngine.Object.Destroy(icon);
        icons.Clear();
    }

    /// <summary>
    /// The icon is a square 1.3 font sizes wide at the row origin. The label starts 1.65 font sizes
    /// to the right, at 0.85 of the font size, and copies the style's font, material and style.
    /// </summary>
    Row CreateRow(string name, TextMeshProUGUI style, float y) {
        float size = style.fontSize;
        RectTransform row = CreatePanel(name, root, new Vector2(0f, y));
        RawImage icon = new GameObject("Product icon", typeof(RectTransform), typeof(RawImage)).GetComponent<RawImage>();
        Position(icon.rectTransform, row, Vector2.zero, new Vector2(size * 1.3f, size * 1.3f));
        icon.raycastTarget = false;
        TextMeshProUGUI text = new GameObject("Ability and daily uses", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        Position(text.rectTransform, row, new Vector2(size * 1.65f, 0f), new Vector2(size * 24f, size * 1.35f));
        text.font = style.font;
        text.fontSharedMaterial = style.fontSharedMaterial;
        text.fontStyle = style.fontStyle;
        text.fontSize = size * 0.85f;
        text.alignment = TextAlignmentOptions.MidlineLeft;
        text.raycastTarget = false;
        return new Row { Root = row, Icon = icon, Text = text };
    }

    void SetRow(Row row, ProductId item, ulong active, byte remaining, string key, Color hudColor, bool unlimited, bool jumpReady, double remainingTime, string hotDogHint) {
        // Empty slots hide their row and skip the rest.
        row.Root.gameObject.SetActive(item != ProductId.None);
        if (item == ProductId.None) return;
        Product product = Product.Find(item);
        byte grade = product.LevelIn(active);
        // Chalk counts daily uses. Every other product counts charge capacity at the grade that is
        // active.
        int capacity = item == ProductId.Chalk ? product.DailyUses(grade) : product.ChargeCapacity(grade);
        bool jumpCharge = jumpReady && item == ProductId.Insoles;
        // A ready jump adds one to the Insoles count, capped at capacity. With capacity 3 and 1
        // left it shows 2/3; with 3 left it still shows 3/3.
        string suffix = unlimited ? ShopLanguage.T("Unlimited") : Mathf.Min(capacity, remaining + (jumpCharge ? 1 : 0)) + "/" + capacity;
        // The cooldown is shown only for limited, non-full, non-Chalk rows without a jump charge.
        // Infinity shows as Active, and other times round up, so 2.1 shows as "3 s".
        if (!unlimited && !jumpCharge && remainingTime > 0d && remaining < capacity && item != ProductId.Chalk) suffix += " · " + (double.IsPositiveInfinity(remainingTime) ? ShopLanguage.T("Active") : Mathf.CeilToInt((float)remainingTime) + " s");
        string text = "[" + key + "] " + product.Name + " " + suffix;
        // The hot dog hint appears only when a use is available and the hint is not empty.
        if (item == ProductId.HotDog && ((unlimited || remaining > 0) && !string.IsNullOrEmpty(hotDogHint))) text += " · " + hotDogHint;
        // Identical text is not reassigned, because assigning it would mark the TextMeshPro text
        // for rebuild every frame.
        if (row.Text.text != text) row.Text.text = text;
        row.Icon.texture = Icon(item);
        Color inactive = new(0.53f, 0.53f, 0.53f, hudColor.a);
        // With no usable charge, both the text and the icon turn grey but keep the HUD's alpha.
        row.Text.color = row.Icon.color = remaining == 0 && !unlimited && !jumpCharge ? inactive : hudColor;
    }

    static RectTransform CreatePanel(string name, Transform parent, Vector2 position) {
        RectTransform owner = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        Position(owner, parent, position, Vector2.zero);
        return owner;
    }

    /// <summary>
    /// Anchors are centred and the pivot is at the left middle, so anchoredPosition sets the
    /// element's left edge relative to the parent's centre. SetParent with false keeps these local
    /// values.
    /// </summary>
    static void Position(RectTransform target, Transform parent, Vector2 position, Vector2 size) {
        target.SetParent(parent, false);
        target.anchorMax = target.anchorMin = new Vector2(0.5f, 0.5f);
        target.pivot = new Vector2(0f, 0.5f);
        target.anchoredPosition = position;
        target.sizeDelta = size;
    }

    /// <summary>
    /// Bit i of the mask colours pixel i white. Texture pixels run left to right and bottom to top,
    /// so bit 0 is the bottom-left pixel. An unmatched product gets mask 0, which gives a fully
    /// transparent icon.
    /// </summary>
    Texture2D Icon(ProductId item) {
        if (icons.TryGetValue(item, out Texture2D cached)) return cached;
        ulong bits = item switch {
            ProductId.Batteries => 6821525632859136u,
            ProductId.Energy => 16945863128267776u,
            ProductId.HotDog => 6795241283354112u,
            ProductId.Soda => 6821525766552576u,
            ProductId.IceCream => 1746409836154460160u,
            ProductId.Gum => 3959536024645632u,
            ProductId.Bandages => 1764986901153873432u,
            ProductId.Gloves => 13564058562100736u,
            ProductId.Insoles => 17027477276605440u,
            ProductId.Sparkling => 6781891808869376u,
            ProductId.Chips => 35538734041169408u,
            ProductId.Chalk => 292182107517640704u,
            _ => 0
        };
        Color32[] pixels = new Color32[64];
        for (int i = 0; i < pixels.Length; i++) if ((bits >> i & 1UL) != 0UL) pixels[i] = Color.white;
        // Point filtering keeps the 8×8 pixels sharp when scaled, and clamping stops the edges
        // from bleeding.
        Texture2D icon = new(8, 8, TextureFormat.RGBA32, false) { name = "Shop ability " + item, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
        icon.SetPixels32(pixels);
        // The texture is uploaded without mipmaps and made non-readable, which frees its CPU-side
        // copy. It is built once and never edited.
        icon.Apply(false, true);
        icons.Add(item, icon);
        return icon;
    }

    sealed class Row {
        internal RectTransform Root;
        internal RawImage Icon;
        internal TextMeshProUGUI Text;
    }
}
