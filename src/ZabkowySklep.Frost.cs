/*
 * Freezes one networked enemy or player both visibly and physically. FrostTarget.Apply records the
 * object's state and stops it: it disables the AI, locks rigidbodies, sets animator speed to 0,
 * and adds ice materials through FrostCoating or a shell for players. Tick is called repeatedly,
 * halts the agent and pins the position until it returns true. Release then restores only what was
 * changed and still holds its frozen value. FrostArea is an oriented box in front of a body, used
 * to test whether points or bounds fall inside it.
 */
using HarmonyLib;
using BepInEx;
using System;
using System.Collections.Generic;
using System.Linq;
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
internal sealed class FrostCoating
{
    private readonly Material ice;
    /// <summary>
    /// Original material arrays for each swapped renderer, kept so Release can put them back.
    /// </summary>
    private readonly List<(Renderer Renderer, Material[] Materials)> coated = new List<(Renderer, Material[])>();
    internal FrostCoating(EnemyAI enemy, Material ice)
    {
        this.ice = ice;
        foreach (var renderer in enemy.GetComponentsInChildren<Renderer>(true))
        {
            // Skips non-mesh renderers and any renderer whose nearest EnemyAI is a different
            // enemy, so an enemy nested inside this one is not coated.
            if (!IsModelRenderer(renderer) || renderer.GetComponentInParent<EnemyAI>(true) != enemy) continue;
            var materials = renderer.sharedMaterials;
            if (materials.Length == 0) continue;
            var icy = new Material[materials.Length];
            // Null slots stay null; every other slot gets the one shared ice material.
            for (int i = 0; i < materials.Length; i++) if (materials[i]) icy[i] = ice;
            coated.Add((renderer, materials));
            renderer.sharedMaterials = icy;
        }
    }

    /// <summary>
    /// True for a skinned renderer with a mesh, or for a mesh renderer whose MeshFilter has a mesh;
    /// other renderer kinds are never coated.
    /// </summary>
    internal static bool IsModelRenderer(Renderer renderer)
        => renderer is SkinnedMeshRenderer skinned && skinned.sharedMesh
        || renderer is MeshRenderer && renderer.TryGetComponent<MeshFilter>(out var filter) && filter.sharedMesh;

    internal void Release()
    {
        foreach (var record in coated)
        {
            if (!record.Renderer) continue;
            var materials = record.Renderer.sharedMaterials;
            bool changed = false;
            for (int i = 0; i < Mathf.Min(materials.Length, record.Materials.Length); i++)
                if (materials[i] == ice) { materials[i] = record.Materials[i]; changed = true; }
            if (changed) record.Renderer.sharedMaterials = materials;
        }
        coated.Clear();
    }
}

/// <summary>
/// Box that starts at the body and reaches range ahead of it. For range 6 and half width 1, the
/// center sits 3 forward and 1.25 up, and the box spans x ±1, y -0.75 to 3.25 and z 0 to 6 relative
/// to the body.
/// </summary>
internal readonly struct FrostArea
{
    internal readonly Vector3 Center, HalfSize;
    internal readonly Quaternion Rotation;
    private readonly Quaternion inverse;
    internal FrostArea(Transform body, float range, float halfWidth) : this(body.position, body.rotation, range, halfWidth) { }
    internal FrostArea(Vector3 position, Quaternion rotation, float range, float halfWidth)
    {
        Rotation = rotation;
        inverse = Quaternion.Inverse(Rotation);
        Center = position + rotation * new Vector3(0f, 1.25f, range * 0.5f);
        HalfSize = new Vector3(halfWidth, 2f, range * 0.5f);
    }
    internal bool Contains(Vector3 point)
    {
        // Moves the point into the box's local frame, so an axis-aligned test works for any
        // rotation.
        var local = inverse * (point - Center);
        return Mathf.Abs(local.x) <= HalfSize.x && Mathf.Abs(local.y) <= HalfSize.y && Mathf.Abs(local.z) <= HalfSize.z;
    }
    internal Vector3 ClosestPoint(Vector3 point)
    {
        var local = inverse * (point - Center);
        local.x = Mathf.Clamp(local.x, -HalfSize.x, HalfSize.x);
        local.y = Mathf.Clamp(local.y, -HalfSize.y, HalfSize.y);
        local.z = Mathf.Clamp(local.z, -HalfSize.z, HalfSize.z);
        return Center + Rotation * local;
    }
    /// <summary>
    /// Sphere test around the box: any bounds touching the box lies within the half-diagonal of the
    /// center. False therefore rules out overlap, while true may still be a miss.
    /// </summary>
    internal bool MayOverlap(Bounds bounds) => bounds.SqrDistance(Center) <= HalfSize.sqrMagnitude;
}

internal sealed class FrostTarget
{
    private readonly ShopPlugin plugin;
    private NetworkObject target;
    private EnemyAI enemy;
    private PlayerControllerB player;
    private NavMeshAgent agent;
    private Animator animator;
    private GameObject shell;
    private FrostCoating coating;
    /// <summary>
    /// Record whether this instance stopped the agent or disabled the AI, so Release undoes only
    /// its own changes.
    /// </summary>
    private bool stoppedAgent, pausedEnemy;
    private float animationSpeed;
    private Vector3 position;
    private readonly List<(Rigidbody Body, RigidbodyConstraints Original)> frozenBodies = new List<(Rigidbody, RigidbodyConstraints)>();
    internal double Until;

    internal FrostTarget(ShopPlugin plugin) { this.plugin = plugin; }

    /// <summary>
    /// Returns true when the freeze should end.
    /// </summary>
    internal bool Tick(NetworkManager network, ulong id)
    {
        // If the id is not spawned, the freeze ends when a target was already applied (it
        // despawned); otherwise Tick keeps waiting for the spawn.
        if (!network.SpawnManager.SpawnedObjects.TryGetValue(id, out var spawned)) return target is not null;
        if (target != spawned)
        {
            // A different object under the same id ends the freeze instead of freezing the new
            // object.
            if (target is not null) return true;
            Apply(spawned);
        }
        if (!target || (enemy && enemy.isEnemyDead) || (player && (player.isPlayerDead || !player.isPlayerControlled))) return true;
        // Only the owning client halts the agent, and it halts it again on any tick where
        // something restarted it.
        if (enemy && enemy.IsOwner && agent && agent.enabled && agent.isOnNavMesh && !agent.isStopped)
        {
            agent.isStopped = true;
            stoppedAgent = true;
        }
        // The owner snaps the object back to the local position captured in Apply.
        if (target.IsOwner && target.transform.localPosition != position) target.transform.localPosition = position;
        return false;
    }

    private void Apply(NetworkObject spawned)
    {
        target = spawned;
        position = target.transform.localPosition;
        enemy = target.GetComponent<EnemyAI>();
        // Falls back to a child EnemyAI that belongs to this same NetworkObject.
        if (!enemy) enemy = target.GetComponentsInChildren<EnemyAI>(true).FirstOrDefault(candidate => candidate.NetworkObject == target);
        player = target.GetComponent<PlayerControllerB>();
        if (enemy)
        {
            agent = enemy.agent;
            pausedEnemy = enemy.enabled;
            if (pausedEnemy) enemy.enabled = false;
            foreach (var body in enemy.GetComponentsInChildren<Rigidbody>())
                if (!body.isKinematic && body.constraints != RigidbodyConstraints.FreezeAll && body.GetComponentInParent<EnemyAI>() == enemy)
                {
                    frozenBodies.Add((body, body.constraints));
                    body.constraints = RigidbodyConstraints.FreezeAll;
                }
            coating = plugin.CoatFrozenEnemy(enemy);
        }
        if (player)
        {
            // Clears sprinting, external push and accumulated fall for a frozen player.
            player.isSprinting = false;
            player.externalForceAutoFade = Vector3.zero;
            player.fallValue = player.fallValueUncapped = 0f;
        }
        animator = enemy ? enemy.creatureAnimator : player ? player.playerBodyAnimator : null;
        if (animator)
        {
            animationSpeed = animator.speed;
            animator.speed = 0f;
        }
        if (player) shell = plugin.CreateFrostShell(target.transform, player);
    }

    internal void Release()
    {
        // Each restore first checks that the frozen value is still in place, so changes made by
        // other code during the freeze are not overwritten.
        if (animator && Mathf.Approximately(animator.speed, 0f)) animator.speed = animationSpeed;
        if (stoppedAgent && agent && agent.enabled && agent.isOnNavMesh) agent.isStopped = false;
        foreach (var body in frozenBodies)
            if (body.Body && body.Body.constraints == RigidbodyConstraints.FreezeAll) body.Body.constraints = body.Original;
        frozenBodies.Clear();
        // A dead enemy stays disabled.
        if (pausedEnemy && enemy && !enemy.isEnemyDead) enemy.enabled = true;
        coating?.Release();
        if (shell) UnityEngine.Object.Destroy(shell);
    }
}
}
