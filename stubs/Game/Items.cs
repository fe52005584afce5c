// Stand-ins for the game's items, enemies and triggers (Item, Battery, GrabbableObject, EnemyAI,
// EnemyAICollisionDetect, InteractTrigger): plain components that hold state. An InteractTrigger
// really calls the listeners of its onInteract event. On the server an enemy thinks every 0.2 s
// (DoAIInterval); CrawlerAI, a plain stand-in for one of the game's enemies, chases the player it
// sees, mauls the player it touches and dies when its hit points run out.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

public class Item : ScriptableObject
{
    public string itemName;
    public GameObject spawnPrefab;
    public bool isScrap;
    public int minValue, maxValue;
    public float verticalOffset;
    public Vector3 restingRotation;
    public bool itemSpawnsOnGround = true;
    public bool twoHanded;
    public bool requiresBattery;
}

public class Battery
{
    public bool empty;
    public float charge = 1f;
    public Battery(bool isEmpty, float newCharge) { empty = isEmpty; charge = newCharge; }
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public Battery insertedBattery = new Battery(false, 1f);
    public bool grabbable = true;
    public bool isHeld;
    public bool isPocketed;
    public bool isHeldByEnemy;
    public bool deactivated;
    public bool heldByPlayerOnServer;
    public bool hasHitGround;
    public bool isInShipRoom, isInElevator;
    public PlayerControllerB playerHeldBy;
    public Transform parentObject;
    public Vector3 startFallingPosition;
    public Vector3 targetFloorPosition;
    public float fallTime = 1f;
    public int scrapValue;
    public bool isBeingUsed;
    public string itemName => itemProperties ? itemProperties.itemName : name;

    public void SetScrapValue(int setValueTo) => scrapValue = setValueTo;
    public void SyncBatteryServerRpc(int charge) { if (!Relay(nameof(SyncBatteryServerRpc), charge)) SyncBatteryClientRpc(charge); }
    public void SyncBatteryClientRpc(int charge)
    {
        Relay(nameof(SyncBatteryClientRpc), charge);
        insertedBattery.charge = charge / 100f;
        insertedBattery.empty = charge <= 0;
    }
    public void UseItemOnClient(bool buttonDown = true) => isBeingUsed = buttonDown;
    /// <summary>
    /// Only the start of the fall is reset. randomizePosition is ignored and targetFloorPosition is
    /// left as it was, whereas the game computes the floor point below the item.
    /// </summary>
    public void FallToGround(bool randomizePosition = false) { startFallingPosition = transform.position; fallTime = 0f; hasHitGround = false; }
}

public class EnemyAI : NetworkBehaviour
{
    public bool isEnemyDead;
    public Transform eye;
    public NavMeshAgent agent;
    public Animator creatureAnimator;
    public Vector3 lastHeardNoise;
    public int enemyHP = 3;
    public PlayerControllerB targetPlayer;
    public float AIIntervalTime = 0.2f;
    private float untilInterval;

    public virtual void Update()
    {
        if (isEnemyDead || !IsServer) return;
        untilInterval -= Time.deltaTime;
        if (untilInterval > 0f) return;
        untilInterval = AIIntervalTime;
        DoAIInterval();
    }
    public void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0) => lastHeardNoise = noisePosition;

    // Sight: a clear line from the eye, within range, to a living player.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckLineOfSightForPosition(Vector3 objectPosition, float width = 45f, int range = 60, float proximityAwareness = -1f, Transform overrideEye = null)
    {
        Vector3 from = (overrideEye ?? eye ?? transform).position;
        // The width and proximityAwareness arguments are ignored, so the enemy sees in every
        // direction. The game also requires the target to lie within width degrees of the eye's
        // forward direction.
        return Vector3.Distance(from, objectPosition) < range && !Physics.Linecast(from, objectPosition, StartOfRound.Instance ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public PlayerControllerB CheckLineOfSightForPlayer(float width = 45f, int range = 60, int proximityAwareness = -1)
    {
        if (!StartOfRound.Instance) return null;
        // As with the position check, width and proximityAwareness are ignored, so any visible
        // player in range counts wherever the eye faces.
        Vector3 from = (eye ?? transform).position;
        foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            if (player && player.isPlayerControlled && !player.isPlayerDead && Vector3.Distance(from, player.transform.position) < range
                && !Physics.Linecast(from, player.transform.position + Vector3.up, out RaycastHit _, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                return player;
        return null;
    }

    // Hits and deaths pass from the local client through the server to every client.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void DoAIInterval() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnCollideWithPlayer(Collider other) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HitEnemyOnLocalClient(int force = 1, Vector3 hitDirection = default, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        => HitEnemyServerRpc(force, playerWhoHit ? (int)playerWhoHit.playerClientId : -1, playHitSFX, hitID);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HitEnemyServerRpc(int force, int playerWhoHit, bool playHitSFX, int hitID = -1) => HitEnemyClientRpc(force, playerWhoHit, playHitSFX, hitID);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HitEnemyClientRpc(int force, int playerWhoHit, bool playHitSFX, int hitID = -1)
        => HitEnemy(force, playerWhoHit >= 0 && StartOfRound.Instance ? StartOfRound.Instance.allPlayerScripts[playerWhoHit] : null, playHitSFX, hitID);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void KillEnemyOnOwnerClient(bool overrideDestroy = false) => KillEnemyServerRpc(overrideDestroy);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void KillEnemyServerRpc(bool destroy) => KillEnemyClientRpc(destroy);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void KillEnemyClientRpc(bool destroy) => KillEnemy(destroy);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void KillEnemy(bool destroy = false)
    {
        isEnemyDead = true;
        if (destroy) Object.Destroy(gameObject);
    }
}

public class EnemyAICollisionDetect : MonoBehaviour
{
    public EnemyAI mainScript;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerStay(Collider other)
    {
        if (mainScript && !mainScript.isEnemyDead) mainScript.OnCollideWithPlayer(other);
    }
}

public class CrawlerAI : EnemyAI
{
    public float timeSinceHittingPlayer = 1f;

    public override void Update()
    {
        timeSinceHittingPlayer += Time.deltaTime;
        base.Update();
    }

    // Keeps the player it sees as its target and walks there.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void DoAIInterval()
    {
        targetPlayer = CheckLineOfSightForPlayer(45f, 12);
        if (targetPlayer && agent) agent.SetDestination(targetPlayer.transform.position);
    }

    // Mauls the player it touches, once a second.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnCollideWithPlayer(Collider other)
    {
        PlayerControllerB player = other.GetComponent<PlayerControllerB>();
        if (!player || timeSinceHittingPlayer < 1f) return;
        timeSinceHittingPlayer = 0f;
        player.DamagePlayer(20, true, true, CauseOfDeath.Mauling);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (isEnemyDead) return;
        enemyHP -= force;
        if (enemyHP <= 0 && IsOwner) KillEnemyOnOwnerClient();
    }
}

public class InteractTrigger : MonoBehaviour
{
    public string hoverTip = "Interact";
    public bool interactable = true;
    public bool interactCooldown = true;
    public float animationWaitTime = 2f;
    public bool isLadder;
    public Transform topOfLadderPosition, bottomOfLadderPosition, ladderHorizontalPosition, ladderPlayerPositionNode;
    public InteractEvent onInteractEarly = new InteractEvent();
    public InteractEvent onCancelAnimation = new InteractEvent();
    public bool twoHandedItemAllowed;
    public InteractEvent onInteract = new InteractEvent();
    public void Interact(Transform playerTransform)
    {
        if (!interactable) return;
        onInteract.Invoke(playerTransform ? playerTransform.GetComponent<PlayerControllerB>() : null);
    }
}

public class InteractEvent : UnityEvent<PlayerControllerB> { }
