/*
 * Harmony patches that ask the shop plugin whether a player or enemy is frozen or protected, and
 * then skip or override the game's own methods. A prefix that returns false stops the original
 * method. The `!= true` tests let the original run when no plugin instance exists. GamePatches
 * forwards day changes, confirmed deaths, saves, resets, quick-menu opening and hover updates to
 * the plugin.
 */
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace ZabkowySklep;

[HarmonyPatch(typeof(EnemyAICollisionDetect), nameof(EnemyAICollisionDetect.OnTriggerStay))]
static class FrozenEnemyContact
{
    /// <summary>
    /// Skips the enemy's trigger-stay contact handling whenever its main script is frozen.
    /// </summary>
    [HarmonyPrefix, HarmonyPriority(Priority.VeryHigh)]
    static bool BeforeContact(EnemyAICollisionDetect __instance)
    {
        return ShopPlugin.Instance?.IsFrozen(__instance.mainScript) != true;
    }
}

[HarmonyPatch]
static class FrozenPlayers
{
    /// <summary>
    /// Each name is resolved on PlayerControllerB itself, and a name the game does not declare is
    /// skipped instead of failing the patch.
    /// </summary>
    [HarmonyTargetMethods]
    static IEnumerable<MethodBase> TargetMethods()
    {
        foreach (var name in new[]
        {
            nameof(PlayerControllerB.Update), nameof(PlayerControllerB.LateUpdate), "Jump_performed", "Crouch_performed",
            "Look_performed", "Interact_performed", "ActivateItem_performed", "ItemSecondaryUse_performed",
            "ItemTertiaryUse_performed", "UseUtilitySlot_performed", "ScrollMouse_performed", "Discard_performed",
            "Emote1_performed", "Emote2_performed"
        })
        {
            var method = AccessTools.DeclaredMethod(typeof(PlayerControllerB), name);
            if (method != null) yield return method;
        }
    }

    [HarmonyPrefix, HarmonyPriority(Priority.VeryHigh)]
    static bool BeforeAction(PlayerControllerB __instance)
    {
        return ShopPlugin.Instance?.IsFrozen(__instance) != true;
    }
}

[HarmonyPatch]
static class ProtectedPlayers
{
    [HarmonyTargetMethods]
    static IEnumerable<MethodBase> TargetMethods()
    {
        foreach (var name in new[]
        {
            nameof(PlayerControllerB.DamagePlayer), nameof(PlayerControllerB.DamagePlayerServerRpc),
            nameof(PlayerControllerB.DamagePlayerClientRpc), nameof(PlayerControllerB.DamagePlayerFromOtherClientServerRpc),
            nameof(PlayerControllerB.DamagePlayerFromOtherClientClientRpc), nameof(PlayerControllerB.KillPlayer),
            nameof(PlayerControllerB.KillPlayerServerRpc), nameof(PlayerControllerB.KillPlayerClientRpc)
        }) yield return AccessTools.DeclaredMethod(typeof(PlayerControllerB), name);
    }

    /// <summary>
    /// Covers the local damage and kill methods and each of their server and client RPCs, so a
    /// protected player is spared on whichever path the call arrives.
    /// </summary>
    [HarmonyPrefix, HarmonyPriority(Priority.VeryHigh)]
    static bool BeforeDamage(PlayerControllerB __instance)
    {
        return ShopPlugin.Instance?.IsProtected(__instance) != true;
    }
}

[HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.AllowPlayerDeath))]
static class FrozenPlayerDeath
{
    /// <summary>
    /// Forces the death check to answer false for protected players, after the game has computed
    /// its own result.
    /// </summary>
    [HarmonyPostfix]
    static void AfterDeathCheck(PlayerControllerB __instance, ref bool __result)
    {
        if (ShopPlugin.Instance?.IsProtected(__instance) == true) __result = false;
    }
}

[HarmonyPatch]
static class FrozenEnemies
{
    [HarmonyPrefix, HarmonyPriority(Priority.VeryHigh)]
    static bool BeforeAction(EnemyAI __instance)
    {
        return ShopPlugin.Instance?.IsFrozen(__instance) != true;
    }

    /// <summary>
    /// Gathers Update and LateUpdate as declared by EnemyAI and by every EnemyAI subclass in the
    /// same assembly. This is needed because an override is a separate method and would not pass
    /// through a prefix placed on the base method. When some types fail to load, the exception's
    /// partial list is used and its null entries are skipped. Abstract and open generic methods are
    /// left out.
    /// </summary>
    [HarmonyTargetMethods]
    static IEnumerable<MethodBase> TargetMethods()
    {
        var names = new HashSet<string>(new[] { "Update", "LateUpdate" });
        IEnumerable<System.Type> types = new[] { typeof(EnemyAI) };
        try { types = AccessTools.GetTypesFromAssembly(typeof(EnemyAI).Assembly); }
        catch (ReflectionTypeLoadException exception) { types = exception.Types; }
        foreach (var type in types)
        {
            if (type == null || !typeof(EnemyAI).IsAssignableFrom(type)) continue;
            foreach (var method in AccessTools.GetDeclaredMethods(type))
            {
                if (names.Contains(method.Name) && !method.IsAbstract && !method.ContainsGenericParameters) yield return method;
            }
        }
    }
}

[HarmonyPatch]
static class GamePatches
{
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.PassTimeToNextDay))]
    [HarmonyPostfix]
    static void EndWorkDay(StartOfRound __instance) => ShopPlugin.Instance?.EndWorkDay(__instance);

    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.KillPlayerClientRpc))]
    [HarmonyPostfix]
    static void ConfirmDeath(int __0)
    {
        var players = StartOfRound.Instance?.allPlayerScripts;
        if (players != null && __0 >= 0 && __0 < players.Length) ShopPlugin.Instance?.OnPlayerDeath(players[__0]);
    }

    [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.SaveGame))]
    [HarmonyPostfix]
    static void SaveCampaign() => ShopPlugin.Instance?.SaveCampaign();

    [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.ResetSavedGameValues))]
    [HarmonyPostfix]
    static void ResetCampaign() => ShopPlugin.Instance?.ResetCampaign();

    /// <summary>
    /// When the plugin reports that it closed its register, OpenQuickMenu is skipped, so that call
    /// only closes the register.
    /// </summary>
    [HarmonyPatch(typeof(QuickMenuManager), nameof(QuickMenuManager.OpenQuickMenu))]
    [HarmonyPrefix]
    static bool CloseRegister() => ShopPlugin.Instance == null || !ShopPlugin.Instance!.CloseRegister();

    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.SetHoverTipAndCurrentInteractTrigger))]
    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    static void HideVanillaOfferIcon(PlayerControllerB __instance)
    {
        if (ShopPlugin.Instance?.ShowsProductCard(__instance) == true && (bool)__instance.cursorIcon)
            __instance.cursorIcon.enabled = false;
    }
}
