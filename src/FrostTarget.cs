/*
 * Freezes one networked enemy or player and later undoes it. Tick is polled with the object's id
 * and calls Apply the first time the object is spawned. Apply records every value it changes, and
 * Release puts back only those values.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace ZabkowySklep;

sealed class FrostTarget(ShopPlugin plugin)
{
    NetworkObject? target;
    EnemyAI? enemy;
    PlayerControllerB? player;
    NavMeshAgent? agent;
    Animator? animator;
    GameObject? shell;
    FrostCoating? coating;
    bool stoppedAgent;
    bool pausedEnemy;
    float animationSpeed;
    Vector3 position;
    readonly List<(Rigidbody Body, RigidbodyConstraints Constraints)> frozenBodies = [];

    internal double Until;

    /// <summary>
    /// Returns true when the freeze should end. That happens when the id despawns after being seen,
    /// when a different object takes the id, or when the object is gone. It also ends when the
    /// enemy is dead or the player is dead or uncontrolled. While the id has not spawned yet, it
    /// returns false so the freeze keeps waiting. Otherwise only the owner re-stops the agent and
    /// snaps the local position back to the value saved in Apply.
    /// </summary>
    internal bool Tick(NetworkManager network, ulong id)
    {
        if (!network.SpawnManager.SpawnedObjects.TryGetValue(id, out var spawned)) return target is not null;
        if (target != spawned)
        {
            if (target is not null) return true;
            Apply(spawned);
        }
        if (!target || enemy && enemy!.isEnemyDead || player && (player!.isPlayerDead || !player.isPlayerControlled)) return true;
        if (enemy && enemy.IsOwner && agent && agent.enabled && agent.isOnNavMesh && !agent.isStopped)
        {
            agent.isStopped = true;
            stoppedAgent = true;
        }
        if (target!.IsOwner && target.transform.localPosition != position) target.transform.localPosition = position;
        return false;
    }

    void Apply(NetworkObject spawned)
    {
        target = spawned;
        position = target.transform.localPosition;
        enemy = target.GetComponent<EnemyAI>();
        // Falls back to a child EnemyAI whose NetworkObject is this same object, so a nested enemy
        // with its own network object is not picked.
        enemy = enemy ? enemy : target.GetComponentsInChildren<EnemyAI>(true).FirstOrDefault(candidate => candidate.NetworkObject == target);
        player = target.GetComponent<PlayerControllerB>();
        if (enemy)
        {
            agent = enemy.agent;
            pausedEnemy = enemy.enabled;
            if (pausedEnemy) enemy.enabled = false;
            foreach (var body in enemy.GetComponentsInChildren<Rigidbody>())
            {
                // Skips bodies that are kinematic, already fully frozen or owned by a nested
                // enemy, so Release only loosens constraints that were set here.
                if (!body.isKinematic && body.constraints != RigidbodyConstraints.FreezeAll && body.GetComponentInParent<EnemyAI>() == enemy)
                {
                    frozenBodies.Add((body, body.constraints));
                    body.constraints = RigidbodyConstraints.FreezeAll;
                }
            }
            coating = plugin.CoatFrozenEnemy(enemy);
        }
        if (player)
        {
            player.isSprinting = false;
            player.externalForceAutoFade = Vector3.zero;
            player.fallValue = 0;
            player.fallValueUncapped = 0;
        }
        animator = enemy ? enemy.creatureAnimator : player ? player.playerBodyAnimator : null;
        if (animator)
        {
            animationSpeed = animator.speed;
            animator.speed = 0;
        }
        if (player) shell = plugin.CreateFrostShell(target.transform, player);
    }

    internal void Release()
    {
        // Each restore first checks that the value is still the frozen one, so a change made by
        // other code in the meantime is kept.
        if (animator && Mathf.Approximately(animator.speed, 0)) animator.speed = animationSpeed;
        if (stoppedAgent && agent && agent.enabled && agent.isOnNavMesh) agent.isStopped = false;
        foreach (var (body, constraints) in frozenBodies)
        {
            if (body && body.constraints == RigidbodyConstraints.FreezeAll) body.constraints = constraints;
        }
        frozenBodies.Clear();
        if (pausedEnemy && enemy && !enemy!.isEnemyDead) enemy.enabled = true;
        coating?.Release();
        if (shell) Object.Destroy(shell);
    }
}
