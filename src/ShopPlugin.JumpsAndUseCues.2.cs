/*
 * Holds the plugin's per-session state and carries out what the consumable products do locally:
 * battery recharge, stamina refill, hot-dog healing and overheal, queued powered jumps, and the
 * sights and sounds of using a product. Health changes go through SetHealth, which updates the
 * HUD. On the owning client it also sends a named message: the server applies it directly and
 * relays it, and a client sends it to the server, which checks it in ReceiveShopHealth and passes
 * it on to the other clients. Powered jumps are queued multipliers: TryTakePoweredJump takes one,
 * SetPoweredJump makes it active, and then PoweredJumpLimit and ProtectsFromImpact read it. Use
 * cues start in PlayProductUse. BeginUseGesture and UpdateUseGesture animate the first-person
 * item, PlayUseSound builds and caches procedural foley, and DisposeUseCues destroys the cached
 * clips and materials.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using GameNetcodeStuff;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ZabkowySklep;

public sealed partial class ShopPlugin : BaseUnityPlugin {
    private readonly AbilityHud abilityHud = new();
    private readonly HashSet<ulong> shopVisitors = new();
    private readonly Dictionary<string, int> chalkUses = new();
    private readonly List<ChalkMark> chalkHistory = new();
    private readonly Dictionary<int, GameObject> chalkObjects = new();
    private readonly Dictionary<PlayerControllerB, Light> candyLights = new();
    private readonly List<Collider> ignoredBinColliders = new();
    private float localHidingSince = -1f;
    private int dumpsterRequestFrame = -1;
    private readonly Dictionary<string, int> frostUses = new();
    private readonly Dictionary<ulong, FrostTarget> frostTargets = new();
    private readonly List<ulong> thawedTargets = new();
    private readonly List<Vector3> frostVertices = new();
    private readonly List<GameObject> frostBreaths = new();
    private readonly Dictionary<ulong, GravityRun> gravityRuns = new();
    private readonly List<ulong> expiredGravityRuns = new();
    private Quaternion cameraTurn = Quaternion.identity;
    private readonly System.Random roofScrapRandom = new();
    private readonly List<ParticleSystemRenderer> smokeRenderers = new();
    private readonly List<ParticleSystemRenderer> maskedSmoke = new();
    private readonly Dictionary<(string Player, ProductId Product), int> toolUses = new();
    private readonly List<ToolEffect> toolEffects = new();
    private readonly Material[] sodaLabels = new Material[8];
    private readonly Texture2D[] sodaTextures = new Texture2D[8];
    private readonly Dictionary<PlayerControllerB, CrewPose> crewPoses = new();
    private readonly Dictionary<ulong, ShopStatus> lastStatus = new();
    private readonly Dictionary<ulong, OrderReply> orderReplies = new();
    private readonly Dictionary<ulong, ShopBasket> baskets = new();
    private readonly BagInventory bagInventory = new();
    private readonly Saltanis.Economy.WalletHud walletHud = new(
        cents => ShopLanguage.Amount(cents),
        () => ShopLanguage.T("+{0} from scrap"));
    private readonly List<ToolMarker> toolMarkers = new();
    /// <summary>
    /// Each entry is one jump's multiplier, consumed first-in first-out by TryTakePoweredJump.
    /// </summary>
    private readonly Queue<float> poweredJumps = new();
    /// <summary>
    /// A value of 1 means no powered jump is active; above 1 it scales the jump limit and turns on
    /// impact protection.
    /// </summary>
    private float activeJumpMultiplier = 1f;
    /// <summary>
    /// Filled lazily by PlayUseSound with one generated clip per product; DisposeUseCues destroys
    /// the clips.
    /// </summary>
    private readonly Dictionary<ProductId, AudioClip> useClips = new();
    /// <summary>
    /// Keyed by colour so parts sharing a colour share one material; the two hot-dog bun halves use
    /// the same entry.
    /// </summary>
    private readonly Dictionary<Color, Material> gestureMaterials = new();

    /// <summary>
    /// Runs only on the Repaint event, because IMGUI calls OnGUI several times per frame. It draws
    /// nothing while the local player is dead, looks through another camera, or has the quick menu
    /// open.
    /// </summary>
    private void DrawToolMarkers() {
        if (toolMarkers.Count == 0 || Event.current.type != EventType.Repaint) return;
        var local = LocalPlayer;
        if (!local || local.isPlayerDead || !local.gameplayCamera ||
            round.activeCamera != local.gameplayCamera ||
            (local.quickMenuManager && local.quickMenuManager.isMenuOpen)) return;
        toolMarkerStyle ??= new GUIStyle(GUI.skin.label) {
            alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold
        };
        // The font follows the screen height: 1080 / 55 = 19, while 720 / 55 = 13 is raised to the
        // minimum of 16.
        toolMarkerStyle.fontSize = Mathf.Clamp(Screen.height / 55, 16, 26);
        foreach (var mark in toolMarkers) {
            // Markers whose enemy is no longer spawned, has no EnemyAI or is dead are skipped, but
            // they stay in the list.
            if (!network.SpawnManager.SpawnedObjects.TryGetValue(mark.Enemy, out var target) ||
                !target.TryGetComponent<EnemyAI>(out var enemy) || enemy.isEnemyDead) continue;
            var screen = local.gameplayCamera.WorldToScreenPoint(
                enemy.transform.position + Vector3.up * 1.4f);
            // A z of zero or less means the point is behind the camera, so its x and y would be
            // mirrored and meaningless.
            if (screen.z <= 0 || screen.x < 0 || screen.x > Screen.width ||
                screen.y < 0 || screen.y > Screen.height) continue;
            string tag = ShopLanguage.T("MARKED CREATURE");
            toolMarkerStyle.normal.textColor = new Color(0.54f, 1f, 0.56f);
            // Screen points count y from the bottom while GUI rects count from the top, so y is
            // flipped. The 200-pixel label is centred on x with its bottom edge at the point.
            GUI.Label(new Rect(screen.x - 100f, Screen.height - screen.y - 28f, 200f, 28f),
                tag, toolMarkerStyle);
        }
    }

    /// <summary>
    /// Returns false and shows a tip when using the product would be wasted. Products other than
    /// these three are always allowed.
    /// </summary>
    private bool CanUseLocalSupply(PlayerControllerB player, ProductId product) {
        string refusal = null;
        switch (product) {
            case ProductId.Batteries:
                var held = player.currentlyHeldObjectServer;
                if (!CanRecharge(held) || !held.IsOwner) refusal = "Hold a battery-powered item.";
                else if (held.insertedBattery.charge >= 1f) refusal = "That item is already fully charged.";
                break;
            case ProductId.Energy:
                if (player.sprintMeter >= 0.99f) refusal = "Your stamina is already full.";
                break;
            case ProductId.HotDog:
                int cap = PerkStrength(player, ProductId.HotDog, false);
                // If the perk strength equals HotDogHealth, the overheal variant is refused only
                // at HotDogHealth; otherwise the limit is 100. For example, health 100 is refused
                // for the plain hot dog but allowed for the overheal one.
                if (player.health >= (cap == HotDogHealth ? HotDogHealth : 100)) refusal = "Your health is already full.";
                break;
        }
        if (refusal == null) return true;
        if (HUDManager.Instance) {
            // The refusal strings are English keys passed through ShopLanguage.T for translation.
            HUDManager.Instance.DisplayTip(Product.Find(product).Name, ShopLanguage.T(refusal), false, false, "LC_Tip1");
        }
        return false;
    }

    private static bool CanRecharge(GrabbableObject item) {
        return item && item.IsSpawned && item.itemProperties &&
            item.itemProperties.requiresBattery && item.insertedBattery != null;
    }

    /// <summary>
    /// Only the item's owner applies the recharge. The charge is rounded to whole percent before
    /// adding: 0.734 becomes 73, plus 25 gives 98, stored as 0.98. The result is clamped to 0..100
    /// and sent as a percent through SyncBatteryServerRpc.
    /// </summary>
    private void RechargeItem(ulong target, int percent) {
        var local = LocalPlayer;
        if (!local || local.isPlayerDead || !network.SpawnManager.SpawnedObjects.TryGetValue(
                target, out var obj) || !obj.TryGetComponent<GrabbableObject>(out var item) ||
            !CanRecharge(item) || !item.IsOwner) return;
        int charge = Mathf.Clamp(Mathf.RoundToInt(item.insertedBattery.charge * 100f) + percent, 0, 100);
        // The first Battery argument is true only when the result is exactly 0.
        item.insertedBattery = new Battery(charge == 0, charge * 0.01f);
        item.SyncBatteryServerRpc(charge);
    }

    private static void RefillStamina(int percent) {
        var local = LocalPlayer;
        if (!local || local.isPlayerDead) return;
        // sprintMeter runs from 0 to 1, so percent is scaled by 0.01 and clamped; 90% plus 25
        // stops at 1.
        local.sprintMeter = Mathf.Clamp01(local.sprintMeter + percent * 0.01f);
        // Exhaustion is cleared only once the meter is above 0.4.
        if (local.sprintMeter > 0.4f) local.isExhausted = false;
    }

    private void RecoverHealth(PlayerControllerB player, int amount) {
        // Never adds overheal, and does nothing at 100 or more, so it also never lowers an
        // existing overheal.
        if (!player || player.isPlayerDead || player.health <= 0 || player.health >= 100) return;
        SetHealth(player, Mathf.Min(100, player.health + amount));
    }

    private void EatHotDog(int amount) {
        var local = LocalPlayer;
        if (!local || local.isPlayerDead || local.health <= 0) return;
        // An amount equal to HotDogHealth marks the overheal variant; any other amount is ordinary
        // healing capped at 100.
        if (amount != HotDogHealth) { RecoverHealth(local, amount); return; }
        if (local.health >= HotDogHealth) return;
        // The timer is read by UpdateHotDog and HotDogDamageCap; health is set straight to
        // HotDogHealth rather than added.
        hotDogUntil = Time.time + HotDogDuration; SetHealth(local, HotDogHealth);
    }

    private void SetHealth(PlayerControllerB player, int health) {
        player.health = health;
        // Critical injury is lifted once health reaches 20 or more.
        if (player.criticallyInjured && player.health >= 20) player.MakeCriticallyInjured(false);
        if (HUDManager.Instance) {
            HUDManager.Instance.SetCracksOnVisor(health);
            HUDManager.Instance.UpdateHealthUI(health, false);
        }
        // Only the owner broadcasts its own health. The server relays directly, and a client sends
        // to the server, which relays on receipt.
        if (messenger == null || !network || !player.IsSpawned || !player.IsOwner) return;
        if (network.IsServer) RelayShopHealth(player, health); else SendShopHealth(NetworkManager.ServerClientId, player, health);
    }

    private void SendShopHealth(ulong to, PlayerControllerB player, int health) {
        // ShopHealthSize must fit the 8-byte object id and the 4-byte health written here, because
        // ReceiveShopHealth requires exactly that many bytes to remain.
        using var writer = new FastBufferWriter(ShopHealthSize, Allocator.Temp);
        var id = player.NetworkObjectId;
        writer.WriteValueSafe(ref id); writer.WriteValueSafe(ref health);
        messenger.SendNamedMessage(ShopHealthMessage, to, writer, NetworkDelivery.Reliable);
    }

    /// <summary>
    /// Skips the owner, who already set the value, and the server itself.
    /// </summary>
    private void RelayShopHealth(PlayerControllerB player, int health) {
        foreach (var client in network.ConnectedClientsIds) {
            if (client != player.OwnerClientId && client != network.LocalClientId)
                SendShopHealth(client, player, health);
        }
    }

    /// <summary>
    /// The message is dropped unless health is 1..HotDogHealth and the object is a living,
    /// controlled player this client does not own. The server accepts it only from that player's
    /// owner, and a client accepts it only from the server. Only the health field changes here; the
    /// HUD is not touched.
    /// </summary>
    private void ReceiveShopHealth(ulong sender, FastBufferReader reader) {
        if (reader.Length - reader.Position != ShopHealthSize) return;
        reader.ReadValueSafe(out ulong id); reader.ReadValueSafe(out int health);
        if (health < 1 || health > HotDogHealth ||
            !network.SpawnManager.SpawnedObjects.TryGetValue(id, out var obj) ||
            !obj.TryGetComponent<PlayerControllerB>(out var player) || player.IsOwner ||
            !player.isPlayerControlled || player.isPlayerDead ||
            (network.IsServer ? sender != player.OwnerClientId : sender != NetworkManager.ServerClientId)) return;
        player.health = health;
        if (network.IsServer) RelayShopHealth(player, health);
    }

    private void UpdateHotDog(PlayerControllerB player) {
        // Overheal ends when the timer expires, the player dies, health falls back to 100 or below
        // or leaves the overheal range, or CanDrawOnMoon is false.
        if (hotDogUntil > 0f && (Time.time >= hotDogUntil || !player || player.isPlayerDead ||
            player.health <= 100 || player.health > HotDogHealth || !CanDrawOnMoon)) ClearHotDog(player);
    }

    /// <summary>
    /// Resets the timer. Health drops to 100 only if it is still in the overheal range, so damage
    /// taken meanwhile is kept.
    /// </summary>
    private void ClearHotDog(PlayerControllerB player) {
        if (hotDogUntil <= 0f) return;
        hotDogUntil = 0f;
        if (player && !player.isPlayerDead && player.health > 100 && player.health <= HotDogHealth)
            SetHealth(player, 100);
    }

    /// <summary>
    /// While overheal is active for the local player, returns the larger of the given cap and
    /// current health: health 140 with cap 100 gives 140.
    /// </summary>
    internal int HotDogDamageCap(PlayerControllerB player, int currentCap) =>
        player == LocalPlayer && hotDogUntil > Time.time ? Mathf.Max(currentCap, player.health) : currentCap;

    /// <summary>
    /// Takes at most one queued multiplier per call; when it returns false, multiplier stays 1.
    /// </summary>
    internal bool TryTakePoweredJump(PlayerControllerB player, out float multiplier) {
        multiplier = 1f;
        if (player != LocalPlayer || !CanDrawOnMoon || player.isPlayerDead || poweredJumps.Count == 0)
            return false;
        multiplier = poweredJumps.Dequeue();
        return true;
    }

    internal void SetPoweredJump(PlayerControllerB player, float multiplier) {
        if (player != LocalPlayer) return;
        // Notifies on the crossing from 1 or less to above 1. The ending notice is sent only when
        // the player is alive and grounded, but the new multiplier is stored in every case.
        if (activeJumpMultiplier <= 1f && multiplier > 1f) NotifyPoweredJump(player, true);
        else if (activeJumpMultiplier > 1f && multiplier <= 1f && !player.isPlayerDead &&
                 player.thisController && player.thisController.isGrounded)
            NotifyPoweredJump(player, false);
        activeJumpMultiplier = multiplier;
    }

    /// <summary>
    /// Scales only the local player's limit: a normal limit of 5 with a multiplier of 1.5 gives
    /// 7.5.
    /// </summary>
    internal float PoweredJumpLimit(PlayerControllerB player, float normalLimit) =>
        player == LocalPlayer ? normalLimit * activeJumpMultiplier : normalLimit;

    /// <summary>
    /// While a powered jump is active, the local player is protected from fall damage and from the
    /// Gravity and Inertia causes of death.
    /// </summary>
    internal bool ProtectsFromImpact(PlayerControllerB player, CauseOfDeath cause,
            bool fallDamage = false) => player == LocalPlayer && activeJumpMultiplier > 1f &&
        (fallDamage || cause == CauseOfDeath.Gravity || cause == CauseOfDeath.Inertia);

    private sealed class GravityRun {
        internal double Until; internal PlayerControllerB Player; internal bool Attached;
        internal Quaternion Pose, VisiblePose; internal bool SentTilt, RemoteTilt;
        internal float NextPose, ReattachAt;
        internal Vector3 Up = Vector3.up; internal Quaternion LastSentPose = Quaternion.identity;
    }

    private sealed class ToolEffect {
        internal ToolCast Cast; internal GameObject Visual; internal int NoisePulses;
        internal float Progress; internal bool ImpactPlayed; internal GrabbableObject MovedScrap;
        internal Vector3? PullLanding; internal byte PullLocation;
    }

    private sealed partial class CrewPose {
        internal SkinnedMeshRenderer Mesh; internal Animator Animator; internal GameObject Prop;
        internal ProductId Food; internal float UseStart, DodgeSide;
        internal bool Jumping, PlayedDodgeLanding;

        /// <summary>
        /// The cache is cleared when the player's mesh or animator changes. Humanoid lookup is
        /// tried first, then a search of the skinned bones by name. A bone that is not found is not
        /// cached, so the search repeats on the next call.
        /// </summary>
        internal Transform Bone(PlayerControllerB player, HumanBodyBones id, string nativeName) {
            if (Mesh != player.thisPlayerModel || Animator != player.playerBodyAnimator) {
                Mesh = player.thisPlayerModel; Animator = player.playerBodyAnimator; Bones.Clear();
            }
            if (Bones.TryGetValue(id, out var cached)) return cached;
            var bone = Animator && Animator.isHuman ? Animator.GetBoneTransform(id) : null;
            if (!bone && Mesh) {
                foreach (var candidate in Mesh.bones) {
                    if (candidate && candidate.name == nativeName) { bone = candidate; break; }
                }
            }
            if (bone) Bones[id] = bone;
            return bone;
        }

        internal void Restore() {
            // Undoing in reverse order means a bone rotated several times ends at its earliest
            // saved rotation.
            for (int i = ChangedBones.Count - 1; i >= 0; i--) {
                var change = ChangedBones[i];
                // A bone that moved more than 0.2 degrees since it was rotated is left alone, so a
                // newer pose is not overwritten with a stale one.
                if (change.Bone && Quaternion.Angle(change.Bone.localRotation, change.Applied) < 0.2f)
                    change.Bone.localRotation = change.Previous;
            }
            ChangedBones.Clear();
        }

        /// <summary>
        /// Blends the world rotation toward the target by weight and records the local rotation
        /// before and after, for Restore.
        /// </summary>
        internal void Rotate(Transform bone, Quaternion rotation, float weight) {
            var previous = bone.localRotation;
            bone.rotation = Quaternion.Slerp(bone.rotation, rotation, weight);
            ChangedBones.Add(new BoneRotation { Bone = bone, Previous = previous, Applied = bone.localRotation });
        }
    }

    /// <summary>
    /// The sound height depends on the product. Energy and HotDog show the first-person gesture for
    /// the local player and crew consumption for others, and Gloves start a dodge pose. Other
    /// products get no cue.
    /// </summary>
    private void PlayProductUse(ToolCast cast) {
        var player = PlayerFromClient(cast.Caster);
        if (!player || player.isPlayerDead) return;
        switch (cast.Product) {
            case ProductId.Batteries: case ProductId.Gum: case ProductId.Sparkling: case ProductId.Chips:
                PlayUseSound(cast.Product, player.transform.position + player.transform.up * 1.4f); break;
            case ProductId.Energy: case ProductId.HotDog:
                PlayUseSound(cast.Product, player.transform.position + player.transform.up * 1.45f);
                if (player == LocalPlayer) BeginUseGesture(player, cast.Product, cast.Grade);
                else BeginCrewConsumption(player, cast.Product, cast.Grade); break;
            case ProductId.Gloves:
                PlayUseSound(cast.Product, player.transform.position + player.transform.up * 0.28f);
                BeginDodgePose(player, cast); break;
        }
    }

    /// <summary>
    /// Shown only while the player looks through their own gameplay camera and is not holding a
    /// two-handed item. Any earlier gesture is replaced, and the object is parented in camera-local
    /// space.
    /// </summary>
    private void BeginUseGesture(PlayerControllerB player, ProductId product, byte grade) {
        if (!player.gameplayCamera || round.activeCamera != player.gameplayCamera ||
            player.twoHanded) return;
        ClearUseGesture();
        useGesture = product == ProductId.Energy
            ? MakeProductCan(grade, true) : MakeEatingHotDog();
        if (!useGesture) return;
        useGesture.transform.SetParent(player.gameplayCamera.transform, false);
        gesturePlayer = player; gestureProduct = product; gestureStart = Time.time;
        UpdateUseGesture();
    }

    private void UpdateUseGesture() {
        if (!useGesture) return;
        // The whole gesture lasts 0.44 seconds; after that, or when the camera or player is no
        // longer valid, it is cleared.
        float progress = (Time.time - gestureStart) / 0.44f;
        if (progress >= 1f || !gesturePlayer || !round || gesturePlayer.isPlayerDead ||
            !gesturePlayer.gameplayCamera || round.activeCamera != gesturePlayer.gameplayCamera) {
            ClearUseGesture(); return;
        }
        // Sine of progress times pi goes 0 to 1 and back to 0, so the item rises to the mouth and
        // returns. At progress 0.25, sine is 0.707 and smoothstep gives about 0.79.
        float lift = Mathf.SmoothStep(0f, 1f, Mathf.Sin(progress * Mathf.PI));
        var start = new Vector3(0.43f, -0.5f, 0.52f);
        var mouth = gestureProduct == ProductId.Energy
            ? new Vector3(0.15f, -0.24f, 0.39f) : new Vector3(0.13f, -0.23f, 0.37f);
        useGesture.transform.localPosition = Vector3.Lerp(start, mouth, lift);
        useGesture.transform.localRotation = gestureProduct == ProductId.Energy
            ? Quaternion.Euler(-29f * lift, 12f, -21f * lift)
            : Quaternion.Euler(-13f * lift, -58f + lift * 21f, -11f);
        useGesture.transform.localScale = Vector3.one * 0.68f;
    }

    /// <summary>
    /// Two bun halves offset by 0.038 on x, with a darker sausage raised between them. Returns null
    /// when the HDRP/Lit shader is not found, and BeginUseGesture then shows nothing.
    /// </summary>
    private GameObject MakeEatingHotDog() {
        var shader = Shader.Find("HDRP/Lit");
        if (!shader) return null;
        var gesture = new GameObject("Hot Dog use");
        var bunColor = new Color(0.83f, 0.49f, 0.21f);
        GestureEllipsoid(gesture.transform, shader, bunColor,
            new Vector3(-0.038f, -0.018f, 0f), new Vector3(0.09f, 0.104f, 0.26f));
        GestureEllipsoid(gesture.transform, shader, bunColor,
            new Vector3(0.038f, -0.018f, 0f), new Vector3(0.09f, 0.104f, 0.26f));
        GestureEllipsoid(gesture.transform, shader, new Color(0.53f, 0.18f, 0.1f),
            Vector3.up * 0.027f, new Vector3(0.065f, 0.068f, 0.285f));
        return gesture;
    }

    private void GestureEllipsoid(Transform parent, Shader shader, Color color, Vector3 offset, Vector3 scale) {
        if (!gestureMaterials.TryGetValue(color, out var material)) {
            material = new Material(shader); material.SetColor("_BaseColor", color);
            material.SetFloat("_Smoothness", 0.34f); gestureMaterials.Add(color, material);
        }
        var part = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        // The collider is disabled first because Destroy only takes effect at the end of the
        // frame.
        var collider = part.GetComponent<Collider>(); collider.enabled = false; Destroy(collider);
        part.transform.SetParent(parent, false);
        part.transform.localPosition = offset; part.transform.localScale = scale;
        part.GetComponent<MeshRenderer>().sharedMaterial = material;
    }

    internal void PlayUseSound(ProductId product, Vector3 position) {
        if (!useClips.TryGetValue(product, out var clip)) {
            bool soft = product is ProductId.Gloves or ProductId.IceCream or ProductId.Insoles;
            bool crunch = product is ProductId.HotDog or ProductId.Chips;
            bool fizz = product is ProductId.Energy or ProductId.Sparkling;
            // At 22050 Hz, 5512 samples last about 0.25 s for soft and fizzy products, and 3675
            // samples about 0.17 s for the rest.
            int samples = soft || fizz ? 5512 : 3675;
            // The seed depends only on the product, so each product always gets the same waveform.
            var data = new float[samples]; var random = new System.Random(6203 + (ushort)product);
            float softened = 0f;
            for (int s = 0; s < samples; s++) {
                float t = s / 22050f, noise = (float)random.NextDouble() * 2f - 1f;
                // A one-pole low-pass filter: the smaller factor used for soft products gives a
                // duller sound.
                softened = Mathf.Lerp(softened, noise, soft ? 0.19f : 0.48f);
                // A linear attack followed by exponential decay. Soft sounds reach full level at
                // about 0.016 s, the others at about 0.0025 s.
                float amp = Mathf.Min(1f, t * (soft ? 63f : 400f)) * Mathf.Exp(-t * (soft || fizz ? 21f : 40f));
                float value = crunch ? softened * (0.55f + 0.45f * Mathf.Sin(t * 315f)) : softened;
                // Fizz gets a downward-sweeping tone, products that are neither soft nor crunchy a
                // steady tone, and soft or crunchy products no tone.
                float tone = fizz ? Mathf.Sin(t * (2010f - t * 2900f)) * 0.32f
                    : !soft && !crunch ? Mathf.Sin(t * 6260f) * 0.2f : 0f;
                data[s] = (value + tone) * amp * 0.43f;
            }
            // A mono clip that is not streamed, so SetData can fill it at once.
            clip = AudioClip.Create(product + " use foley", samples, 1, 22050, false);
            clip.SetData(data, 0); useClips.Add(product, clip);
        }
        AudioSource.PlayClipAtPoint(clip, position, 0.49f);
    }

    private void ClearUseGesture() {
        if (useGesture) Destroy(useGesture);
        useGesture = null; gesturePlayer = null;
    }

    /// <summary>
    /// Because the caches are cleared, a later use generates its clips and materials again.
    /// </summary>
    private void DisposeUseCues() {
        ClearUseGesture(); ClearCrewPoses();
        foreach (var clip in useClips.Values) Destroy(clip);
        foreach (var material in gestureMaterials.Values) Destroy(material);
        useClips.Clear(); gestureMaterials.Clear();
    }

}
