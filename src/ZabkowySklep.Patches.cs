/*
 * Harmony hooks that connect the game to the shop plugin. A prefix that returns false skips the
 * game method. Frozen players therefore skip updates and input handlers, frozen enemies skip AI
 * intervals, contacts, hits and kills, and protected players skip damage and kill calls. Every
 * hook lets the game method run unchanged when ShopPlugin.Instance is null. Postfixes forward day
 * passing, confirmed deaths, saves and resets to the plugin, and a LateUpdate prefix and postfix
 * pair wraps camera and crew-pose handling around the game's own frame.
 */
using HarmonyLib;
using BepInEx;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using Unity.Netcode;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;
using TMPro;
using Saltanis.Economy;
using PluginInfo = ZabkowySklep.Info;

namespace ZabkowySklep {
[HarmonyPatch(typeof(EnemyAICollisionDetect), "OnTriggerStay")]
internal static class FrozenEnemyContact
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    static bool BeforeContact(EnemyAICollisionDetect __instance) => ShopPlugin.Instance?.IsFrozen(__instance.mainScript) != true;
}

[HarmonyPatch]
internal static class FrozenPlayers
{
    [HarmonyTargetMethods]
    static IEnumerable<MethodBase> TargetMethods()
    {
        foreach (var name in new[] {
            "Update", "LateUpdate", "Jump_performed", "Crouch_performed", "Look_performed",
            "Interact_performed", "ActivateItem_performed", "ItemSecondaryUse_performed",
            "ItemTertiaryUse_performed", "UseUtilitySlot_performed", "ScrollMouse_performed",
            "Discard_performed", "Emote1_performed", "Emote2_performed"
        })
            if (AccessTools.DeclaredMethod(typeof(PlayerControllerB), name) != null) yield return AccessTools.DeclaredMethod(typeof(PlayerControllerB), name);
    }

    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    static bool BeforeAction(PlayerControllerB __instance) => ShopPlugin.Instance?.IsFrozen(__instance) != true;
}

[HarmonyPatch]
internal static class ProtectedPlayers
{
    [HarmonyTargetMethods]
    static IEnumerable<MethodBase> TargetMethods()
    {
        foreach (var name in new[] {
            "DamagePlayer", "DamagePlayerServerRpc", "DamagePlayerClientRpc",
            "DamagePlayerFromOtherClientServerRpc", "DamagePlayerFromOtherClientClientRpc",
            "KillPlayer", "KillPlayerServerRpc", "KillPlayerClientRpc"
        }) yield return AccessTools.DeclaredMethod(typeof(PlayerControllerB), name);
    }

    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    static bool BeforeDamage(PlayerControllerB __instance) => ShopPlugin.Instance?.IsProtected(__instance) != true;
}

[HarmonyPatch(typeof(PlayerControllerB), "AllowPlayerDeath")]
internal static class FrozenPlayerDeath
{
    [HarmonyPostfix]
    static void AfterDeathCheck(PlayerControllerB __instance, ref bool __result)
    {
        // Overrides the game's answer so a protected player cannot be allowed to die.
        if (ShopPlugin.Instance?.IsProtected(__instance) == true) __result = false;
    }
}

[HarmonyPatch]
internal static class FrozenEnemies
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    static bool BeforeAction(EnemyAI __instance) => ShopPlugin.Instance?.IsFrozen(__instance) != true;

    [HarmonyTargetMethods]
    static IEnumerable<MethodBase> TargetMethods()
    {
        var names = new HashSet<string> { "OnCollideWithPlayer", "HitEnemy", "KillEnemy", "DoAIInterval" };
        // Scans every EnemyAI subtype in the game assembly, so overrides of these methods are
        // blocked as well as the base versions.
        foreach (var type in typeof(EnemyAI).Assembly.GetTypes().Where(typeof(EnemyAI).IsAssignableFrom))
            foreach (var method in AccessTools.GetDeclaredMethods(type))
                if (names.Contains(method.Name) && !method.IsAbstract && !method.IsStatic) yield return method;
        // The base class's local and networked hit and kill entry points are added separately.
        foreach (var name in new[] { "HitEnemyOnLocalClient", "HitEnemyServerRpc", "HitEnemyClientRpc", "KillEnemyOnOwnerClient", "KillEnemyServerRpc", "KillEnemyClientRpc" })
            yield return AccessTools.DeclaredMethod(typeof(EnemyAI), name);
    }
}

[HarmonyPatch]
internal static class GamePatches
{
    [HarmonyPatch(typeof(StartOfRound), "PassTimeToNextDay"), HarmonyPostfix]
    static void EndWorkDay(StartOfRound __instance) => ShopPlugin.Instance?.EndWorkDay(__instance);

    [HarmonyPatch(typeof(PlayerControllerB), "KillPlayerClientRpc"), HarmonyPostfix]
    static void ConfirmDeath(int __0)
    {
        var players = StartOfRound.Instance?.allPlayerScripts;
        // __0 is the first argument, used as an index into allPlayerScripts; out-of-range values
        // are ignored.
        if (players != null && __0 >= 0 && __0 < players.Length) ShopPlugin.Instance?.OnPlayerDeath(players[__0]);
    }

    [HarmonyPatch(typeof(GameNetworkManager), "SaveGame"), HarmonyPostfix]
    static void SaveCampaign() => ShopPlugin.Instance?.SaveCampaign();

    [HarmonyPatch(typeof(GameNetworkManager), "ResetSavedGameValues"), HarmonyPostfix]
    static void ResetCampaign() => ShopPlugin.Instance?.ResetCampaign();

    [HarmonyPatch(typeof(QuickMenuManager), "OpenQuickMenu"), HarmonyPrefix]
    static bool CloseRegister() => ShopPlugin.Instance == null || !ShopPlugin.Instance.CloseRegister();

    /// <summary>
    /// Priority.Last makes this run after other postfixes, so the icon stays hidden even if they
    /// set it.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB), "SetHoverTipAndCurrentInteractTrigger"), HarmonyPostfix, HarmonyPriority(Priority.Last)]
    static void HideVanillaOfferIcon(PlayerControllerB __instance)
    {
        if (ShopPlugin.Instance?.ShowsProductCard(__instance) == true && __instance.cursorIcon) __instance.cursorIcon.enabled = false;
    }
}

[HarmonyPatch(typeof(PlayerControllerB), "LateUpdate")]
internal static class GravityCameraPatch
{
    /// <summary>
    /// Restores run before the game's LateUpdate and the blend and pose updates run after it, in
    /// that order every frame.
    /// </summary>
    static void Prefix(PlayerControllerB __instance)
    {
        ShopPlugin.Instance?.RestoreGravityCamera(__instance);
        ShopPlugin.Instance?.RestoreCrewPose(__instance);
    }

    static void Postfix(PlayerControllerB __instance)
    {
        ShopPlugin.Instance?.BlendGravityCamera(__instance);
        ShopPlugin.Instance?.UpdateCrewPose(__instance);
    }
}
}
