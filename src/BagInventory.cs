/*
 * Adds an extra inventory slot for each player whose client-id bit is set in an ownership mask,
 * and retires that slot when the bit clears. Update runs each pass: owners get the slot, and for
 * the local player a cloned HUD frame labelled as a tote. Retirement goes step by step at 0.14 s
 * intervals: the local owner first switches to the slot and drops what it holds. The array shrinks
 * only once the slot is empty, unselected and last. The Harmony patches stop the game from
 * refilling or reselecting a retiring slot, and they create the slot for items synced on join.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace ZabkowySklep;

sealed class BagInventory {
    /// <summary>
    /// Delegates to the player's non-public members, resolved once by reflection when the type is
    /// initialised.
    /// </summary>
    static readonly Action<PlayerControllerB, int, GrabbableObject> SwitchSlot = AccessTools.MethodDelegate<Action<PlayerControllerB, int, GrabbableObject>>(AccessTools.Method(typeof(PlayerControllerB), "SwitchToItemSlot"));
    static readonly Action<PlayerControllerB, int> SwitchExplicitly = AccessTools.MethodDelegate<Action<PlayerControllerB, int>>(AccessTools.Method(typeof(PlayerControllerB), "SwitchToSlotServerRpc"));
    static readonly AccessTools.FieldRef<PlayerControllerB, bool> Throwing = AccessTools.FieldRefAccess<PlayerControllerB, bool>("throwingObject");
    /// <summary>
    /// Bag slot index for each player. The entry is kept after ownership ends so retirement knows
    /// which slot to clear.
    /// </summary>
    readonly Dictionary<PlayerControllerB, int> slots = [];
    HUDManager hud;
    Image bagFrame;
    float nextRetirementAction;
    ulong owners;

    /// <summary>
    /// Client id 5 gives 1&lt;&lt;5 = 32. A null player or an id of 64 or more gives 0, so that
    /// player is never an owner.
    /// </summary>
    internal static ulong Bit(PlayerControllerB player) => player && player.playerClientId < 64UL ? 1UL << (int)player.playerClientId : 0UL;

    internal void Update(StartOfRound round, ulong entitled, bool hasRoster) {
        // The mask is stored before the round checks, so IsRetiringSlot always sees the latest
        // owners.
        owners = entitled;
        if (!round || round.allPlayerScripts == null) return;
        PlayerControllerB local = ShopPlugin.LocalPlayer;
        foreach (PlayerControllerB player in round.allPlayerScripts) {
            if (!player || player.ItemSlots == null) continue;
            if ((owners & Bit(player)) != 0UL) {
                EnsureSlot(player);
                continue;
            }
            // Retirement of a non-owner's slot waits for hasRoster. Until then the slot is left as
            // it is.
            if (!hasRoster || !slots.TryGetValue(player, out int index)) continue;
            GrabbableObject[] itemSlots = player.ItemSlots;
            // A slot index past the end of the array means the slot is already gone, so only the
            // record and the HUD frame are removed.
            if (index >= itemSlots.Length) {
                slots.Remove(player);
                if (player == local) RemoveHud();
                continue;
            }
            // Only the last slot is cut off, because Array.Resize drops elements from the end. An
            // empty slot in the middle keeps its record and only has its local frame hidden.
            if (!itemSlots[index] && player.currentItemSlot != index) {
                if (index == itemSlots.Length - 1) {
                    Array.Resize(ref player.ItemSlots, index);
                    slots.Remove(player);
                    if (player == local) RemoveHud();
                } else if (player == local && bagFrame && bagFrame.gameObject.activeSelf) bagFrame.gameObject.SetActive(false);
            } else if (player == local && player.IsOwner) RetireLocalSlot(player, index, itemSlots[index]);
        }
    }

    /// <summary>
    /// A recorded index that still fits is reused; otherwise the slot is appended. With 4 slots and
    /// no record, index 4 is used and the array grows to 5. For the local player the HUD must
    /// extend first, or nothing changes until the next Update.
    /// </summary>
    internal void EnsureSlot(PlayerControllerB player) {
        GrabbableObject[] items = player.ItemSlots;
        if (items == null || items.Length == 0) return;
        int index = slots.TryGetValue(player, out int value) && value <= items.Length ? value : items.Length;
        if (player == ShopPlugin.LocalPlayer && !EnsureHud(index)) return;
        if (items.Length == index) Array.Resize(ref player.ItemSlots, index + 1);
        slots[player] = index;
    }

    /// <summary>
    /// True only for the recorded slot of a player who is no longer an owner.
    /// </summary>
    internal bool IsRetiringSlot(PlayerControllerB player, int index) {
        return slots.TryGetValue(player, out int value) && value == index && (owners & Bit(player)) == 0UL;
    }

    /// <summary>
    /// Each call takes at most one step and waits 0.14 s before the next. If the slot holds the
    /// item in hand, the item is dropped. If it holds an item in another slot, that slot is
    /// selected so a later call can drop it. If the slot is selected but empty, selection moves
    /// forward with wrapping: slot 4 of 5 moves to 0.
    /// </summary>
    void RetireLocalSlot(PlayerControllerB player, int index, GrabbableObject item) {
        if (!player.isPlayerControlled || player.isPlayerDead || player.inSpecialInteractAnimation || player.isGrabbingObjectAnimation || player.inTerminalMenu || Throwing(player) || Time.unscaledTime < nextRetirementAction) return;
        nextRetirementAction = Time.unscaledTime + 0.14f;
        if (item && player.currentItemSlot == index) {
            if (player.currentlyHeldObjectServer == item) player.DiscardHeldObject();
            return;
        }
        if (item) {
            SwitchSlot(player, index, null);
            SwitchExplicitly(player, index);
        } else {
            int next = (index + 1) % player.ItemSlots.Length;
            SwitchSlot(player, next, null);
            SwitchExplicitly(player, next);
        }
    }

    /// <summary>
    /// The HUD is extended only when it has exactly index frames and icons. If it already has
    /// enough, a hidden bag frame is shown again. Any other count refuses.
    /// </summary>
    bool EnsureHud(int index) {
        HUDManager current = HUDManager.Instance;
        if (!current || current.itemSlotIcons == null || current.itemSlotIconFrames == null) return false;
        if (current.itemSlotIcons.Length > index && current.itemSlotIconFrames.Length > index) {
            if (bagFrame && current.itemSlotIconFrames[index] == bagFrame && !bagFrame.gameObject.activeSelf) bagFrame.gameObject.SetActive(true);
            return true;
        }
        if (current.itemSlotIcons.Length != index || current.itemSlotIconFrames.Length != index) return false;
        Image utilityFrame = current.itemSlotIconFrames[index - 1], utilityIcon = current.itemSlotIcons[index - 1];
        if (!utilityFrame || !utilityIcon || utilityIcon.transform.parent != utilityFrame.transform) return false;
        hud = current;
        bagFrame = UnityEngine.Object.Instantiate(utilityFrame, utilityFrame.transform.parent, false);
        bagFrame.name = "Bag slot";
        Vector2 position = utilityFrame.rectTransform.anchoredPosition;
        // The spacing copies the gap between the last two frames: frames at x -100 and -49 put the
        // bag at 2. With a single frame it falls back to 51.
        float spacing = index > 1 ? position.x - current.itemSlotIconFrames[index - 2].rectTransform.anchoredPosition.x : 51f;
        bagFrame.rectTransform.anchoredPosition = position + Vector2.right * spacing;
        // The icon child is found at the same sibling index as the original icon under its frame.
        Image icon = bagFrame.transform.GetChild(utilityIcon.transform.GetSiblingIndex()).GetComponent<Image>();
        icon.sprite = null;
        icon.enabled = false;
        bagFrame.GetComponent<Animator>()?.SetBool("selectedSlot", false);
        TMPro.TextMeshProUGUI caption = new GameObject("Bag slot caption", typeof(RectTransform)).AddComponent<TMPro.TextMeshProUGUI>();
        caption.transform.SetParent(bagFrame.transform, false);
        if (hud.utilitySlotKeyText) caption.font = hud.utilitySlotKeyText.font;
        caption.text = ShopLanguage.T("TOTE");
        caption.fontSize = 8f;
        caption.alignment = TMPro.TextAlignmentOptions.Bottom;
        caption.raycastTarget = false;
        caption.rectTransform.sizeDelta = new Vector2(42f, 9f);
        caption.rectTransform.anchoredPosition = new Vector2(0f, -24f);
        // The HUD arrays grow by one, and the bag frame and icon fill the new last entries.
        Array.Resize(ref hud.itemSlotIconFrames, index + 1);
        Array.Resize(ref hud.itemSlotIcons, index + 1);
        hud.itemSlotIconFrames[index] = bagFrame;
        hud.itemSlotIcons[index] = icon;
        return true;
    }

    /// <summary>
    /// The HUD arrays shrink only when the bag frame is their last entry and both arrays have equal
    /// length, and the frame is then destroyed. A frame still sitting inside the arrays is hidden
    /// instead, so the arrays never point at a destroyed object.
    /// </summary>
    void RemoveHud() {
        if (!bagFrame) return;
        int index = hud && hud.itemSlotIconFrames != null ? Array.IndexOf(hud.itemSlotIconFrames, bagFrame) : -1;
        if (index >= 0 && hud.itemSlotIconFrames.Length == hud.itemSlotIcons.Length && index == hud.itemSlotIconFrames.Length - 1) {
            Array.Resize(ref hud.itemSlotIconFrames, hud.itemSlotIconFrames.Length - 1);
            Array.Resize(ref hud.itemSlotIcons, hud.itemSlotIcons.Length - 1);
            index = -1;
        }
        if (index < 0) UnityEngine.Object.Destroy(bagFrame.gameObject);
        else bagFrame.gameObject.SetActive(false);
        bagFrame = null;
        hud = null;
    }

    /// <summary>
    /// Clears the HUD frame, records, mask and pacing.
    /// </summary>
    internal void Reset() {
        RemoveHud();
        slots.Clear();
        owners = 0UL;
        nextRetirementAction = 0f;
    }
}

[HarmonyPatch]
static class BagInventoryPatches {
    /// <summary>
    /// This runs only on the client being synced. An item whose slot number equals the player's
    /// current slot count sits one past the end, so the bag slot is created before that item is
    /// placed.
    /// </summary>
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.SyncAlreadyHeldObjectsClientRpc))]
    [HarmonyPrefix]
    static void PrepareExistingInventory(StartOfRound __instance, int[] playersHeldBy, int[] itemSlotNumbers, int syncWithClient) {
        var network = NetworkManager.Singleton;
        ShopPlugin plugin = ShopPlugin.Instance;
        if (plugin == null || !network || !network.IsClient || (int)network.LocalClientId != syncWithClient || playersHeldBy == null || itemSlotNumbers == null || __instance.allPlayerScripts == null) return;
        for (int index = 0; index < playersHeldBy.Length && index < itemSlotNumbers.Length; index++) {
            int owner = playersHeldBy[index];
            if (owner < 0 || owner >= __instance.allPlayerScripts.Length) continue;
            PlayerControllerB player = __instance.allPlayerScripts[owner];
            if (player && player.ItemSlots != null && !Equals(itemSlotNumbers[index], 50) && itemSlotNumbers[index] == player.ItemSlots.Length) plugin.EnsureBagSlot(player);
        }
    }

    /// <summary>
    /// Runs last. If the slot found is the retiring one, the next other empty slot is returned
    /// instead, or -1 if none exists.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.FirstEmptyItemSlot))]
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    static void BlockRefillDuringRetirement(PlayerControllerB __instance, ref int __result) {
        if (ShopPlugin.Instance?.IsRetiringBagSlot(__instance, __result) != true) return;
        int blocked = __result;
        __result = -1;
        for (int index = 0; index < __instance.ItemSlots.Length; index++) if (index != blocked && !__instance.ItemSlots[index]) {
            __result = index;
            return;
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.NextItemSlot))]
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    static void SkipRetiredSlot(PlayerControllerB __instance, bool forward, ref int __result) {
        if (__instance.ItemSlots.Length < 2 || ShopPlugin.Instance?.IsRetiringBagSlot(__instance, __result) != true) return;
        // Steps one more slot in the same direction, with wrapping. With 5 slots, moving backward
        // from 4 gives (4+4)%5 = 3.
        __result = (__result + (forward ? 1 : __instance.ItemSlots.Length - 1)) % __instance.ItemSlots.Length;
    }

    /// <summary>
    /// Returning false skips the game's method. A retiring slot can still be selected by the owner
    /// when nothing is being put into it and it holds an item, so RetireLocalSlot can drop that
    /// item.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.SwitchToItemSlot))]
    [HarmonyPrefix]
    static bool BlockDirectSelection(PlayerControllerB __instance, int slot, GrabbableObject fillSlotWithItem) => !__instance.IsOwner || ShopPlugin.Instance?.IsRetiringBagSlot(__instance, slot) != true || !fillSlotWithItem && __instance.ItemSlots[slot];
}
