/*
 * Adds one extra inventory slot, the bag, to each player whose client-id bit is set in the
 * entitled mask passed to Update: EnsureSlot widens that player's ItemSlots array, and for the
 * local player EnsureHud first clones the last HUD slot frame. When a player loses the bit while a
 * roster is known, the slot is retired over several calls: the local owner drops the bag's item or
 * steps off it, and once the slot is empty, unselected and last, the array shrinks and the HUD
 * frame goes. The slots dictionary and owners mask are shared with the Harmony patches below,
 * which widen inventories before a held-item sync and stop slot selection from landing on a
 * retiring bag slot.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace ZabkowySklep
{
    internal sealed class BagInventory
    {
        /// <summary>
        /// Open-instance delegates: the player is the first argument, so one delegate serves every
        /// player. The true argument requests a virtual call.
        /// </summary>
        private static readonly System.Action<PlayerControllerB, int, GrabbableObject> SwitchSlot =
            AccessTools.MethodDelegate<System.Action<PlayerControllerB, int, GrabbableObject>>(
                AccessTools.Method(typeof(PlayerControllerB), nameof(PlayerControllerB.SwitchToItemSlot)), null, true);
        /// <summary>
        /// Called right after SwitchSlot with the same index, so the server also learns the new
        /// selection.
        /// </summary>
        private static readonly System.Action<PlayerControllerB, int> SwitchExplicitly =
            AccessTools.MethodDelegate<System.Action<PlayerControllerB, int>>(
                AccessTools.Method(typeof(PlayerControllerB), "SwitchToSlotServerRpc"), null, true);
        /// <summary>
        /// Reads the player's private throwingObject flag so RetireLocalSlot waits while a throw is
        /// in progress.
        /// </summary>
        private static readonly AccessTools.FieldRef<PlayerControllerB, bool> Throwing =
            AccessTools.FieldRefAccess<PlayerControllerB, bool>("throwingObject");

        /// <summary>
        /// Bag slot index per player. An entry exists from EnsureSlot until the slot is removed or
        /// Reset runs.
        /// </summary>
        private readonly Dictionary<PlayerControllerB, int> slots = new Dictionary<PlayerControllerB, int>();
        /// <summary>
        /// HUDManager whose arrays were extended, kept so RemoveHud shrinks those same arrays.
        /// </summary>
        private HUDManager hud;
        private Image bagFrame;
        /// <summary>
        /// Unscaled time before which RetireLocalSlot does nothing, spacing its actions at least
        /// 0.14 s apart.
        /// </summary>
        private float nextRetirementAction;
        private ulong owners;

        /// <summary>
        /// Maps client ids 0 to 63 to one bit, e.g. id 3 gives 8. A missing player or an id of 64
        /// or more gives 0 and so is never entitled.
        /// </summary>
        internal static ulong Bit(PlayerControllerB player) =>
            player && player.playerClientId < 64 ? 1UL << (int)player.playerClientId : 0;

        /// <summary>
        /// Entitled players always get a slot. Any other player with a recorded slot is handled
        /// only when hasRoster is true, so a missing roster never removes anyone's bag.
        /// </summary>
        internal void Update(StartOfRound round, ulong entitled, bool hasRoster)
        {
            owners = entitled;
            if (!round || round.allPlayerScripts == null)
                return;

            PlayerControllerB local = ShopPlugin.LocalPlayer;
            foreach (PlayerControllerB player in round.allPlayerScripts)
            {
                if (!player || player.ItemSlots == null)
                    continue;

                if ((owners & Bit(player)) != 0)
                {
                    EnsureSlot(player);
                    continue;
                }

                if (!hasRoster || !slots.TryGetValue(player, out int bagIndex))
                    continue;

                GrabbableObject[] inventory = player.ItemSlots;
                // The array is already shorter than the recorded index, so there is nothing left
                // to shrink; only the record and local HUD go.
                if (bagIndex >= inventory.Length)
                {
                    slots.Remove(player);
                    if (player == local)
                        RemoveHud();
                }
                else if (!inventory[bagIndex] && player.currentItemSlot != bagIndex)
                {
                    // The bag is empty and unselected. Only a last slot can be cut off: 5 slots
                    // with the bag at 4 shrink to 4. A bag in the middle stays, because shrinking
                    // would drop the slots after it.
                    if (bagIndex == inventory.Length - 1)
                    {
                        System.Array.Resize(ref player.ItemSlots, bagIndex);
                        slots.Remove(player);
                        if (player == local)
                            RemoveHud();
                    }
                    else if (player == local && bagFrame && bagFrame.gameObject.activeSelf)
                        // Keep internal structure, but hide the cosmetic icon.
                        bagFrame.gameObject.SetActive(false);
                }
                else if (player == local && player.IsOwner)
                {
                    // The bag still holds an item or is selected. Only the local owning client
                    // acts, one step per call, until the earlier branch can remove the slot.
                    RetireLocalSlot(player, bagIndex, inventory[bagIndex]);
                }
            }
        }

        /// <summary>
        /// Reuses a recorded index that still fits; otherwise it appends at the end. With 4 slots
        /// and no record, index 4 is chosen and the array grows to 5. For the local player the HUD
        /// must be extended first; if that fails nothing changes, and the next Update call retries.
        /// </summary>
        internal void EnsureSlot(PlayerControllerB player)
        {
            GrabbableObject[] inventory = player.ItemSlots;
            if (inventory == null || inventory.Length == 0)
                return;

            int index = slots.TryGetValue(player, out int known) && known <= inventory.Length
                ? known : inventory.Length;
            if (player == ShopPlugin.LocalPlayer && !EnsureHud(index))
                return;
            // If the index is below the length, the slot already exists and no resize is needed.
            if (inventory.Length == index)
                System.Array.Resize(ref player.ItemSlots, index + 1);
            slots[player] = index;
        }

        /// <summary>
        /// True only for a player's recorded bag index after their bit is gone from owners. The
        /// patches below use this to keep the game away from that slot.
        /// </summary>
        internal bool IsRetiringSlot(PlayerControllerB player, int index) =>
            slots.TryGetValue(player, out int bagIndex) && bagIndex == index && (owners & Bit(player)) == 0;

        /// <summary>
        /// Performs at most one action per throttle window. A selected bag holding the item is
        /// dropped. An occupied but unselected bag is selected, so a later call drops it. A
        /// selected empty bag is left for the next slot, wrapping: with 5 slots and the bag at 4
        /// the fallback is 0.
        /// </summary>
        private void RetireLocalSlot(PlayerControllerB player, int index, GrabbableObject item)
        {
            // Waits while the player cannot act, is busy or is throwing.
            if (!player.isPlayerControlled || player.isPlayerDead ||
                player.inSpecialInteractAnimation || player.isGrabbingObjectAnimation ||
                player.inTerminalMenu || Throwing(player) || Time.unscaledTime < nextRetirementAction)
                return;
            nextRetirementAction = Time.unscaledTime + .14f;

            if (item && player.currentItemSlot == index)
            {
                // If the held object is not the bag's item, nothing is dropped and a later call
                // tries again.
                if (player.currentlyHeldObjectServer == item)
                    player.DiscardHeldObject();
                return;
            }
            if (item)
            {
                // BlockDirectSelection lets this switch through, because a null fill item aimed at
                // an occupied slot is allowed even on a retiring bag.
                SwitchSlot(player, index, null);
                SwitchExplicitly(player, index);
                return;
            }

            int fallback = (index + 1) % player.ItemSlots.Length;
            SwitchSlot(player, fallback, null);
            SwitchExplicitly(player, fallback);
        }

        /// <summary>
        /// Returns true when the HUD already has an entry at index, and shows the bag frame again
        /// if it was hidden. Returns false when the HUD is missing or its arrays are not exactly
        /// index long, since a frame can only be appended directly after the last one. Otherwise it
        /// clones the last frame one step to the right.
        /// </summary>
        private bool EnsureHud(int index)
        {
            HUDManager manager = HUDManager.Instance;
            if (!manager || manager.itemSlotIcons == null || manager.itemSlotIconFrames == null)
                return false;
            if (manager.itemSlotIcons.Length > index && manager.itemSlotIconFrames.Length > index)
            {
                if (bagFrame && manager.itemSlotIconFrames[index] == bagFrame && !bagFrame.gameObject.activeSelf)
                    bagFrame.gameObject.SetActive(true);
                return true;
            }
            if (manager.itemSlotIcons.Length != index || manager.itemSlotIconFrames.Length != index)
                return false;

            // The clone is made from the last slot. Its icon must be a child of the frame so the
            // copy's icon can be found by sibling index.
            Image frame = manager.itemSlotIconFrames[index - 1];
            Image icon = manager.itemSlotIcons[index - 1];
            if (!frame || !icon || icon.transform.parent != frame.transform)
                return false;

            hud = manager;
            bagFrame = Object.Instantiate(frame, frame.transform.parent, false);
            bagFrame.name = "Bag slot";
            Vector2 first = frame.rectTransform.anchoredPosition;
            // Spacing is the gap between the last two frames, e.g. x 100 and 49 give 51. With only
            // one slot the fixed 51 is used.
            float spacing = index > 1
                ? first.x - manager.itemSlotIconFrames[index - 2].rectTransform.anchoredPosition.x
                : 51f;
            bagFrame.rectTransform.anchoredPosition = first + Vector2.right * spacing;

            Transform bagIconTemplate = bagFrame.transform.GetChild(icon.transform.GetSiblingIndex());
            Image bagIcon = bagIconTemplate.GetComponent<Image>();
            // Clears the sprite and the selected state that the clone copied from the template
            // slot.
            bagIcon.sprite = null;
            bagIcon.enabled = false;
            bagFrame.GetComponent<Animator>()?.SetBool("selectedSlot", false);
            var caption = new GameObject("Bag slot caption", typeof(RectTransform))
                .AddComponent<TMPro.TextMeshProUGUI>();
            caption.transform.SetParent(bagFrame.transform, false);
            if (manager.utilitySlotKeyText)
                caption.font = manager.utilitySlotKeyText.font;
            caption.text = ShopLanguage.T("TOTE");
            caption.fontSize = 8f;
            caption.alignment = TMPro.TextAlignmentOptions.Center;
            caption.raycastTarget = false;
            caption.rectTransform.sizeDelta = new Vector2(42f, 9f);
            caption.rectTransform.anchoredPosition = new Vector2(0f, -24f);

            // Both arrays grow together so HUD code indexing them by slot number reaches the bag
            // frame at index.
            System.Array.Resize(ref manager.itemSlotIconFrames, index + 1);
            System.Array.Resize(ref manager.itemSlotIcons, index + 1);
            manager.itemSlotIconFrames[index] = bagFrame;
            manager.itemSlotIcons[index] = bagIcon;
            return true;
        }

        /// <summary>
        /// If the bag frame is the last entry of two equal-length arrays, both shrink and the frame
        /// is destroyed; a frame not in the arrays is destroyed too. A frame in the middle is only
        /// hidden, so the array entry keeps pointing at a live object.
        /// </summary>
        private void RemoveHud()
        {
            if (!bagFrame)
                return;
            int index = hud && hud.itemSlotIconFrames != null
                ? System.Array.IndexOf(hud.itemSlotIconFrames, bagFrame) : -1;
            if (index >= 0 && hud.itemSlotIconFrames.Length == hud.itemSlotIcons.Length &&
                index == hud.itemSlotIconFrames.Length - 1)
            {
                System.Array.Resize(ref hud.itemSlotIconFrames, hud.itemSlotIconFrames.Length - 1);
                System.Array.Resize(ref hud.itemSlotIcons, hud.itemSlotIcons.Length - 1);
                index = -1;
            }
            if (index < 0)
                Object.Destroy(bagFrame.gameObject);
            else
                bagFrame.gameObject.SetActive(false);
            bagFrame = null;
            hud = null;
        }

        /// <summary>
        /// Drops the HUD frame and every record, leaving no one entitled and no throttle pending.
        /// </summary>
        internal void Reset()
        {
            RemoveHud();
            slots.Clear();
            owners = 0;
            nextRetirementAction = 0;
        }
    }

    [HarmonyPatch]
    internal static class BagInventoryPatches
    {
        /// <summary>
        /// Runs before the held-object sync only on the client being synced. An entry whose slot
        /// number equals the player's current slot count, and is not 50, points one past the end,
        /// so the bag slot is created first for the item to land in.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.SyncAlreadyHeldObjectsClientRpc))]
        [HarmonyPrefix]
        private static void PrepareExistingInventory(
            StartOfRound __instance, int[] playersHeldBy, int[] itemSlotNumbers, int syncWithClient)
        {
            NetworkManager network = NetworkManager.Singleton;
            ShopPlugin plugin = ShopPlugin.Instance;
            if (!plugin || !network || !network.IsClient || (int)network.LocalClientId != syncWithClient ||
                playersHeldBy == null || itemSlotNumbers == null || __instance.allPlayerScripts == null)
                return;

            for (int index = 0; index < playersHeldBy.Length && index < itemSlotNumbers.Length; index++)
            {
                int playerId = playersHeldBy[index];
                if (playerId < 0 || playerId >= __instance.allPlayerScripts.Length)
                    continue;
                PlayerControllerB player = __instance.allPlayerScripts[playerId];
                if (player && player.ItemSlots != null && itemSlotNumbers[index] != 50 &&
                    itemSlotNumbers[index] == player.ItemSlots.Length)
                    plugin.EnsureBagSlot(player);
            }
        }

        /// <summary>
        /// Runs after other postfixes. If the chosen empty slot is a retiring bag, the first other
        /// empty slot is used, or -1 if there is none; e.g. slots 0 to 2 full and bag 3 empty gives
        /// -1.
        /// </summary>
        [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.FirstEmptyItemSlot))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void BlockRefillDuringRetirement(PlayerControllerB __instance, ref int __result)
        {
            if (ShopPlugin.Instance?.IsRetiringBagSlot(__instance, __result) != true)
                return;
            int blocked = __result, replacement = -1;
            for (int index = 0; index < __instance.ItemSlots.Length; index++)
            {
                if (index == blocked || __instance.ItemSlots[index])
                    continue;
                replacement = index;
                break;
            }
            __result = replacement;
        }

        /// <summary>
        /// Steps one more slot in the same direction; adding Length minus 1 modulo Length steps
        /// back. With 5 slots and result 4, forward gives 0 and backward gives 3.
        /// </summary>
        [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.NextItemSlot))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void SkipRetiredSlot(PlayerControllerB __instance, bool forward, ref int __result)
        {
            if (__instance.ItemSlots.Length > 1 && ShopPlugin.Instance?.IsRetiringBagSlot(__instance, __result) == true)
                __result = (__result + (forward ? 1 : __instance.ItemSlots.Length - 1)) % __instance.ItemSlots.Length;
        }

        /// <summary>
        /// Returning false skips the game's method. It passes non-owners, slots that are not
        /// retiring, and a plain switch onto an occupied retiring bag; it blocks filling that bag
        /// or selecting it while empty.
        /// </summary>
        [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.SwitchToItemSlot))]
        [HarmonyPrefix]
        private static bool BlockDirectSelection(PlayerControllerB __instance, int slot, GrabbableObject fillSlotWithItem)
        {
            return !__instance.IsOwner || ShopPlugin.Instance?.IsRetiringBagSlot(__instance, slot) != true ||
                (!fillSlotWithItem && __instance.ItemSlots[slot]);
        }
    }
}
