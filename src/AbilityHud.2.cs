/*
 * Draws a small UI panel beside a TextMeshPro HUD label, with one row per ability slot showing a
 * generated 8x8 icon, the bound key, the product name and the uses left out of the daily
 * allowance. Update runs each time the panel should show. It builds the panel and both rows under
 * the label's parent when needed, repositions the panel and refreshes each row through SetRow.
 * Hide only deactivates the panel, while Dispose destroys it and every cached icon texture. Icons
 * are built once per product and kept in a dictionary.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZabkowySklep;

/// <summary>Plain display, right of a HUD text, for the two active abilities and their daily uses.</summary>
internal sealed class AbilityHud {
    readonly Dictionary<ProductId, Texture2D> icons = new();
    RectTransform root;
    TextMeshProUGUI attachedKey;
    Row first;
    Row second;

    internal void Update(TextMeshProUGUI style, ShopStatus status, AbilitySlots slots, AbilityInput input) {
        RectTransform keyRect = style.rectTransform;
        // The panel is rebuilt when it was destroyed, when a different label is passed, or when
        // the label moved to another parent. The old panel is destroyed first so rows never pile
        // up.
        if (!root || attachedKey != style || root.parent != keyRect.parent) {
            if (root) Object.Destroy(root.gameObject);
            attachedKey = style;
            root = CreatePanel("Shop abilities", keyRect.parent, Vector2.zero);
            root.localRotation = keyRect.localRotation;
            root.localScale = keyRect.localScale;
            // Row offsets scale with font size, so with fontSize 20 the rows sit 51 and 79 units
            // below the panel's anchor point.
            first = CreateRow("Shop ability 1", style, -style.fontSize * 2.55f);
            second = CreateRow("Shop ability 2", style, -style.fontSize * 3.95f);
        }
        // Empty text has zero-width bounds, so the label rect's right edge and center are used
        // instead. Either way the panel starts 1.2 font sizes further right.
        Bounds text = style.textBounds;
        bool hasText = text.size.x > 0;
        float right = hasText ? text.max.x : keyRect.rect.xMax;
        float centerY = hasText ? text.center.y : keyRect.rect.center.y;
        root.position = keyRect.TransformPoint(new Vector3(right + style.fontSize * 1.2f, centerY));
        root.gameObject.SetActive(true);
        SetRow(first, slots.First, status.Active, status.FirstUsesLeft, input.BindingName(true), style.color);
        SetRow(second, slots.Second, status.Active, status.SecondUsesLeft, input.BindingName(false), style.color);
    }

    internal void Hide() {
        if (root) root.gameObject.SetActive(false);
    }

    internal void Dispose() {
        if (root) Object.Destroy(root.gameObject);
        foreach (Texture2D icon in icons.Values)
            if (icon) Object.Destroy(icon);
        icons.Clear();
    }

    Row CreateRow(string name, TextMeshProUGUI style, float y) {
        float size = style.fontSize;
        RectTransform panel = CreatePanel(name, root, new Vector2(0, y));
        RawImage icon = new GameObject("Product icon", typeof(RectTransform), typeof(RawImage)).GetComponent<RawImage>();
        Position(icon.rectTransform, panel, Vector2.zero, new Vector2(size * 1.3f, size * 1.3f));
        icon.raycastTarget = false;
        TextMeshProUGUI text = new GameObject("Ability and daily uses", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        Position(text.rectTransform, panel, new Vector2(size * 1.65f, 0), new Vector2(size * 24, size * 1.35f));
        text.font = style.font;
        text.fontSharedMaterial = style.fontSharedMaterial;
        text.fontStyle = style.fontStyle;
        text.fontSize = size * 0.85f;
        text.alignment = TextAlignmentOptions.Left;
        text.raycastTarget = false;
        return new Row { Root = panel, Icon = icon, Text = text };
    }

    void SetRow(Row row, ProductId item, ulong active, byte remaining, string key, Color hudColor) {
        // An empty slot hides its row and skips the product lookup.
        row.Root.gameObject.SetActive(item != ProductId.None);
        if (item == ProductId.None) return;
        Product product = Product.Find(item);
        int daily = product.DailyUses(product.LevelIn(active));
        // The daily allowance comes from the product level read out of status.Active. With key F1,
        // 2 uses left and an allowance of 3, the label reads "[F1] Name 2/3".
        string label = "[" + key + "] " + product.Name + " " + remaining + "/" + daily;
        // Text is assigned only when it changes, so the text mesh is not rebuilt every frame.
        if (row.Text.text != label) row.Text.text = label;
        row.Icon.texture = Icon(item);
        Color dim = new(0.53f, 0.53f, 0.53f, hudColor.a);
        // Icon and text turn mid grey once no uses remain, keeping the HUD color's alpha.
        row.Text.color = row.Icon.color = remaining == 0 ? dim : hudColor;
    }

    static RectTransform CreatePanel(string name, Transform parent, Vector2 position) {
        RectTransform rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        Position(rect, parent, position, Vector2.zero);
        return rect;
    }

    static void Position(RectTransform target, Transform parent, Vector2 position, Vector2 size) {
        target.SetParent(parent, false);
        // Anchoring to the parent's center with a left-middle pivot makes position the offset of
        // the element's left edge from that center.
        target.anchorMin = target.anchorMax = new Vector2(0.5f, 0.5f);
        target.pivot = new Vector2(0, 0.5f);
        target.anchoredPosition = position;
        target.sizeDelta = size;
    }

    Texture2D Icon(ProductId item) {
        if (icons.TryGetValue(item, out Texture2D cached)) return cached;
        ulong pattern = item switch {
            ProductId.Batteries => 6821525632859136UL,
            ProductId.Energy => 16945863128267776UL,
            ProductId.HotDog => 6795241283354112UL,
            ProductId.Soda => 6821525766552576UL,
            ProductId.IceCream => 1746409836154460160UL,
            ProductId.Gum => 3959536024645632UL,
            ProductId.Bandages => 1764986901153873432UL,
            ProductId.Gloves => 13564058562100736UL,
            ProductId.Insoles => 17027477276605440UL,
            ProductId.Sparkling => 6781891808869376UL,
            ProductId.Chips => 35538734041169408UL,
            ProductId.Chalk => 292182107517640704UL,
            _ => 0,
        };
        // Each set bit turns one pixel white, and unset pixels keep the default transparent
        // Color32. Unity fills texture pixels from the bottom row up, so bits 0 to 7 form the
        // bottom row.
        Color32[] pixels = new Color32[64];
        for (int bit = 0; bit < pixels.Length; bit++)
            if (((pattern >> bit) & 1UL) != 0) pixels[bit] = Color.white;
        Texture2D texture = new Texture2D(8, 8, TextureFormat.RGBA32, false) {
            name = "Shop ability " + item,
            filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Clamp,
        };
        texture.SetPixels32(pixels);
        // Uploads without mipmaps and marks the texture non-readable, dropping its CPU-side copy.
        texture.Apply(false, true);
        icons[item] = texture;
        return texture;
    }

    sealed class Row {
        internal RectTransform Root;
        internal RawImage Icon;
        internal TextMeshProUGUI Text;
    }
}
