/*
 * Holds the shop plugin's per-round state and implements powered jumps, fall protection, use
 * sounds and gestures, and a foam cloud that blocks sight lines. A powered jump needs a fixed
 * order of calls: StartCookieJump sets startingJumpMultiplier only for the length of its
 * NativeJump call, and TryTakePoweredJump, if called during that jump, consumes it. SetPoweredJump
 * then records activeJumpMultiplier, which PoweredJumpLimit and ProtectsFromImpact read.
 * PlayProductUse sends each cast to a synthesized sound, cached per product, and to a first-person
 * gesture or a crew pose. FoamBlocksSight tests a segment against each live soda cloud, and
 * MakeSodaFoam draws that cloud around the same FoamCenter point.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using Saltanis.Economy;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ZabkowySklep
{
    public sealed partial class ShopPlugin : BaseUnityPlugin
    {
        private readonly Dictionary<(string, ProductId), AbilityCharges> abilityCharges = new Dictionary<(string, ProductId), AbilityCharges>();
        private readonly AbilityHud abilityHud = new AbilityHud();
        private readonly Dictionary<ulong, (AbilityCharges Stock, double Ticket)> pendingBatteries = new Dictionary<ulong, (AbilityCharges, double)>();
        private readonly List<ulong> expiredBatteries = new List<ulong>();

        private readonly HashSet<ulong> shopVisitors = new HashSet<ulong>();

        private readonly Dictionary<string, int> chalkUses = new Dictionary<string, int>();
        private readonly List<ChalkMark> chalkHistory = new List<ChalkMark>();
        private readonly Dictionary<int, GameObject> chalkObjects = new Dictionary<int, GameObject>();

        private readonly Dictionary<GameNetcodeStuff.PlayerControllerB, Light> candyLights
            = new Dictionary<GameNetcodeStuff.PlayerControllerB, Light>();
        private readonly List<Collider> ignoredBinColliders = new List<Collider>();
        private float localHidingSince = -1f;
        private int dumpsterRequestFrame = -1;

        private readonly Dictionary<ulong, (NetworkObject Object, double Expires)> frostImmunity
            = new Dictionary<ulong, (NetworkObject Object, double Expires)>();
        private readonly Dictionary<ulong, FrostTarget> frostTargets = new Dictionary<ulong, FrostTarget>();
        private readonly List<ulong> thawedTargets = new List<ulong>();
        private readonly List<Vector3> frostVertices = new List<Vector3>();
        private readonly List<GameObject> frostBreaths = new List<GameObject>();
        /// <summary>
        /// A timed ledge move that takes Duration seconds: a straight move from Start, an arc of
        /// radius Gap around Pivot while the body turns by Turn, then a straight move to Landing.
        /// </summary>
        private sealed class GravityLedge
        {
            internal Vector3 Start, Pivot, WallUp, RoofUp, Landing;
            internal Quaternion StartRotation, Turn;
            internal float Gap, Elapsed;
            internal int LastFrame = -1;
            internal const float Duration = 0.36f, TurnStart = 0.20f, TurnEnd = 0.80f;
            internal void PoseAt(float progress, out Vector3 position, out Quaternion rotation)
            {
                // progress runs from 0 to 1. turnProgress stays 0 until 0.20, reaches 1 at 0.80
                // and is linear in between, so at progress 0.5 the slerp is halfway. The turn
                // multiplies from the left, so it rotates StartRotation in world space.
                float turnProgress = Mathf.InverseLerp(TurnStart, TurnEnd, progress);
                Quaternion turn = Quaternion.Slerp(Quaternion.identity, Turn, turnProgress);
                rotation = turn * StartRotation;
                // The arc point sits Gap along the turned WallUp direction from Pivot. At
                // turnProgress 0 it is Pivot + WallUp * Gap, which is where the opening straight
                // segment ends.
                Vector3 arc = Pivot + turn * WallUp * Gap;
                // Progress 0.1 gives a point halfway from Start to the unturned arc point.
                // Progress 0.9 gives InverseLerp(0.8, 1, 0.9) = 0.5, halfway from the fully turned
                // arc point to Landing. Because the two ends meet the arc at 0.20 and 0.80, the
                // path has no jumps.
                if (progress < TurnStart) position = Vector3.Lerp(Start, arc, progress / TurnStart);
                else if (progress > TurnEnd)
                    position = Vector3.Lerp(arc, Landing, Mathf.InverseLerp(TurnEnd, 1f, progress));
                else position = arc;
            }
        }
        /// <summary>
        /// Gravity state kept per client id in gravityRuns. Up starts as world up, and LastSentPose
        /// starts as identity.
        /// </summary>
        private sealed class GravityRun
        {
            internal double Until;
            internal Vector3 Up = Vector3.up;
            internal GameNetcodeStuff.PlayerControllerB Player;
            internal bool Attached;
            internal Quaternion Pose, VisiblePose, LastSentPose = Quaternion.identity;
            internal bool SentTilt, RemoteTilt;
            internal float NextPose, ReattachAt;
            internal Vector3 LastUprightPosition;
            internal bool HasUprightPosition;
            internal GravityLedge Ledge;
        }
        private readonly Dictionary<ulong, GravityRun> gravityRuns = new Dictionary<ulong, GravityRun>();
        private readonly List<ulong> expiredGravityRuns = new List<ulong>();
        private Quaternion cameraTurn = Quaternion.identity;
        private readonly System.Random roofScrapRandom = new System.Random();

        private readonly List<ParticleSystemRenderer> smokeRenderers = new List<ParticleSystemRenderer>();
        private readonly List<ParticleSystemRenderer> maskedSmoke = new List<ParticleSystemRenderer>();

        private readonly List<ToolEffect> toolEffects = new List<ToolEffect>();
        private readonly Material[] sodaLabels = new Material[6];
        private readonly Texture2D[] sodaTextures = new Texture2D[6];
        /// <summary>
        /// One running product cast with its visuals. FoamBlocksSight reads only Cast from each
        /// entry in toolEffects.
        /// </summary>
        private sealed class ToolEffect
        {
            internal ToolCast Cast;
            internal GameObject Visual, Foam;
            internal int NoisePulses;
            internal float Progress;
            internal bool ImpactPlayed;
            internal GrabbableObject MovedScrap;
            internal Vector3? PullLanding;
            internal byte PullLocation;
        }
        private readonly Dictionary<GameNetcodeStuff.PlayerControllerB, CrewPose> crewPoses
            = new Dictionary<GameNetcodeStuff.PlayerControllerB, CrewPose>();
        private sealed partial class CrewPose
        {
            internal SkinnedMeshRenderer Mesh;
            internal Animator Animator;
            internal GameObject Prop;
            internal ProductId Food = ProductId.Energy;
            internal float UseStart;
            internal float DodgeSide = 1f;
            internal bool Jumping, PlayedDodgeLanding;
            /// <summary>
            /// Returns the transform for a body bone and caches it by id. The cache is emptied
            /// whenever the player's model or body animator changes, so transforms from an old rig
            /// are never returned. A humanoid animator is asked first, then the mesh's bones are
            /// searched for nativeName. A null result is not cached, so a missing bone is looked up
            /// again on each call.
            /// </summary>
            internal Transform Bone(GameNetcodeStuff.PlayerControllerB player, HumanBodyBones id, string nativeName)
            {
                if (Mesh != player.thisPlayerModel || Animator != player.playerBodyAnimator)
                {
                    Mesh = player.thisPlayerModel;
                    Animator = player.playerBodyAnimator;
                    Bones.Clear();
                }
                if (Bones.TryGetValue(id, out Transform found)) return found;
                Transform bone = Animator && Animator.isHuman ? Animator.GetBoneTransform(id) : null;
                if (!bone && Mesh)
                    foreach (Transform candidate in Mesh.bones)
                        if (candidate && candidate.name == nativeName) { bone = candidate; break; }
                if (bone) Bones[id] = bone;
                return bone;
            }
            internal void Restore()
            {
                // Undoes the changes newest first, so a bone rotated twice ends at the Previous
                // value from its first change. A bone is put back only if its local rotation is
                // still within 0.2 degrees of what Rotate applied. A bone the animator has since
                // rewritten is left as it is.
                for (int reading = ChangedBones.Count - 1; reading >= 0; reading--)
                {
                    BoneRotation change = ChangedBones[reading];
                    if (change.Bone && Quaternion.Angle(change.Bone.localRotation, change.Applied) < 0.2f)
                        change.Bone.localRotation = change.Previous;
                }
                ChangedBones.Clear();
            }
            internal void Rotate(Transform bone, Quaternion rotation, float weight)
            {
                Quaternion previous = bone.localRotation;
                bone.rotation = Quaternion.Slerp(bone.rotation, rotation, weight);
                ChangedBones.Add(new BoneRotation { Bone = bone, Previous = previous, Applied = bone.localRotation });
            }
        }
        private readonly Dictionary<ulong, ShopStatus> lastStatus = new Dictionary<ulong, ShopStatus>();
        private readonly Dictionary<ulong, OrderReply> orderReplies = new Dictionary<ulong, OrderReply>();
        private readonly Dictionary<ulong, ShopBasket> baskets = new Dictionary<ulong, ShopBasket>();
        private readonly BagInventory bagInventory = new BagInventory();
        private readonly WalletHud walletHud = new WalletHud(cents => ShopLanguage.Amount(cents, false),
            () => ShopLanguage.T("+{0} from scrap"));
        private readonly List<ToolMarker> toolMarkers = new List<ToolMarker>();
        /// <summary>
        /// A value of 1 means none. ready is a bought jump not yet used, starting is non-1 only
        /// while StartCookieJump runs NativeJump, and active is the multiplier of the jump in
        /// progress.
        /// </summary>
        private float readyJumpMultiplier = 1f;
        private float startingJumpMultiplier = 1f;
        private float activeJumpMultiplier = 1f;
        private readonly Dictionary<ulong, double> hotDogBoosts = new Dictionary<ulong, double>();
        private readonly Dictionary<ulong, PendingCookieJump> pendingCookieJumps
            = new Dictionary<ulong, PendingCookieJump>();
        private readonly List<ulong> expiredCookieJumps = new List<ulong>();
        private readonly Dictionary<ProductId, AudioClip> useClips = new Dictionary<ProductId, AudioClip>();
        private readonly Dictionary<Color, Material> gestureMaterials = new Dictionary<Color, Material>();
        /// <summary>
        /// Returns true only if the native jump used up the ready multiplier, meaning
        /// TryTakePoweredJump ran and reset readyJumpMultiplier to 1. If the jump did not happen,
        /// the ready multiplier stays for a later try. The finally block clears starting even if
        /// NativeJump throws, so a later ordinary jump cannot pick it up.
        /// </summary>
        private bool StartCookieJump(GameNetcodeStuff.PlayerControllerB player)
        {
            if (!player || readyJumpMultiplier <= 1f || !CanStartCookieJump(player)) return false;
            startingJumpMultiplier = readyJumpMultiplier;
            try { NativeJump(player, default); } finally { startingJumpMultiplier = 1f; }
            return readyJumpMultiplier <= 1f;
        }

        /// <summary>
        /// Also clears awaitingJumpApprovalUntil, so no wait for jump approval carries over after a
        /// reset.
        /// </summary>
        void ResetCookieJump()
        {
            readyJumpMultiplier = 1f;
            startingJumpMultiplier = 1f;
            awaitingJumpApprovalUntil = 0f;
        }

        /// <summary>
        /// Outside StartCookieJump, starting is 1, so ordinary jumps get false and a multiplier of
        /// 1. On success both fields drop to 1, so one bought jump powers exactly one jump.
        /// </summary>
        internal bool TryTakePoweredJump(GameNetcodeStuff.PlayerControllerB player, out float multiplier)
        {
            multiplier = startingJumpMultiplier;
            if (player != LocalPlayer || multiplier <= 1f) return false;
            readyJumpMultiplier = 1f;
            startingJumpMultiplier = 1f;
            return true;
        }

        /// <summary>
        /// Notices are sent only when the value crosses 1. An end notice also requires the player
        /// to be alive and grounded. If the multiplier falls while the player is airborne or dead,
        /// activeJumpMultiplier still changes but no end notice is sent.
        /// </summary>
        internal void SetPoweredJump(GameNetcodeStuff.PlayerControllerB player, float multiplier)
        {
            if (player != LocalPlayer) return;
            if (activeJumpMultiplier <= 1f && multiplier > 1f)
                NotifyPoweredJump(player, true);
            else if (activeJumpMultiplier > 1f && multiplier <= 1f && !player.isPlayerDead
                     && player.thisController && player.thisController.isGrounded)
                NotifyPoweredJump(player, false);
            activeJumpMultiplier = multiplier;
        }

        /// <summary>
        /// Insole strength is read as a percentage and put under a square root. For example, a
        /// strength of 44 gives sqrt(1.44) = 1.2. A dead player, a non-local player or disabled
        /// abilities give 1.
        /// </summary>
        internal float OrdinaryJumpMultiplier(GameNetcodeStuff.PlayerControllerB player)
        {
            return player == LocalPlayer && CanUseShopAbilities && !player.isPlayerDead
                ? Mathf.Sqrt(1f + PerkStrength(player, ProductId.Insoles, true) * 0.01f) : 1f;
        }

        /// <summary>
        /// Takes the larger of the powered and insole multipliers. If that is above 1, the limit
        /// becomes jumpForce times the multiplier but never less than normalLimit. For example,
        /// jumpForce 13 and multiplier 2 allow up to 26.
        /// </summary>
        internal float PoweredJumpLimit(GameNetcodeStuff.PlayerControllerB player, float normalLimit)
        {
            if (player != LocalPlayer) return normalLimit;
            float multiplier = Mathf.Max(activeJumpMultiplier, OrdinaryJumpMultiplier(player));
            return multiplier > 1f ? Mathf.Max(normalLimit, player.jumpForce * multiplier) : normalLimit;
        }

        /// <summary>
        /// Only the local player is covered, and only while a powered jump is active. It covers
        /// fall damage and deaths by gravity or inertia, and no other cause.
        /// </summary>
        internal bool ProtectsFromImpact(GameNetcodeStuff.PlayerControllerB player, CauseOfDeath cause,
            bool fallDamage = false)
        {
            return player == LocalPlayer && activeJumpMultiplier > 1f
                && (fallDamage || cause == CauseOfDeath.Gravity || cause == CauseOfDeath.Inertia);
        }

        /// <summary>
        /// Products not listed here make no sound or gesture. Gloves play at waist height (0.28)
        /// and start a dodge pose. The other listed products play near head height. Hot dog and
        /// energy also show an eating or drinking motion: a first-person gesture for the local
        /// player, a crew pose for everyone else.
        /// </summary>
        private void PlayProductUse(ToolCast cast)
        {
            GameNetcodeStuff.PlayerControllerB player = PlayerFromClient(cast.Caster);
            if (!player || player.isPlayerDead) return;
            switch (cast.Product)
            {
                case ProductId.Gloves:
                    PlayUseSound(cast.Product, player.transform.position + player.transform.up * 0.28f);
                    BeginDodgePose(player, cast);
                    break;
                case ProductId.Chips:
                case ProductId.Gum:
                case ProductId.Batteries:
                case ProductId.Sparkling:
                    PlayUseSound(cast.Product, player.transform.position + player.transform.up * 1.4f);
                    break;
                case ProductId.HotDog:
                case ProductId.Energy:
                    PlayUseSound(cast.Product, player.transform.position + player.transform.up * 1.45f);
                    if (player == LocalPlayer) BeginUseGesture(player, cast.Product, cast.Grade);
                    else BeginCrewConsumption(player, cast.Product, cast.Grade);
                    break;
            }
        }

        /// <summary>
        /// Runs only when the player's own gameplay camera is active and the player is not holding
        /// a two-handed item. Any earlier gesture is cleared first, so at most one exists.
        /// </summary>
        private void BeginUseGesture(GameNetcodeStuff.PlayerControllerB player, ProductId product, byte grade)
        {
            if (!player.gameplayCamera || round.activeCamera != player.gameplayCamera || player.twoHanded) return;
            ClearUseGesture();
            useGesture = product == ProductId.Energy
                ? MakeProductCan(grade, true) : MakeEatingHotDog();
            if (!useGesture) return;
            // With false, the object keeps its local values, so the positions UpdateUseGesture
            // sets are relative to the camera. Calling UpdateUseGesture right away places the
            // object before its first frame is drawn.
            useGesture.transform.SetParent(player.gameplayCamera.transform, false);
            gesturePlayer = player;
            gestureProduct = product;
            gestureStart = Time.time;
            UpdateUseGesture();
        }

        private void UpdateUseGesture()
        {
            if (!useGesture) return;
            // The gesture lasts 0.44 seconds. It is removed early if the player dies or the active
            // camera changes.
            float progress = (Time.time - gestureStart) / 0.44f;
            if (progress >= 1f || !gesturePlayer || !round || gesturePlayer.isPlayerDead
                || !gesturePlayer.gameplayCamera || round.activeCamera != gesturePlayer.gameplayCamera)
            { ClearUseGesture(); return; }
            // sin(progress * pi) rises to 1 at the midpoint and falls back, and SmoothStep eases
            // it. At progress 0.5, lift is 1 and the item is fully raised. At 0.25, sin is about
            // 0.707 and SmoothStep gives about 0.79.
            float lift = Mathf.SmoothStep(0f, 1f, Mathf.Sin(progress * Mathf.PI));
            Vector3 low = new Vector3(0.43f, -0.50f, 0.52f);
            Vector3 raised = gestureProduct == ProductId.Energy
                ? new Vector3(0.15f, -0.24f, 0.39f) : new Vector3(0.13f, -0.23f, 0.37f);
            useGesture.transform.localPosition = Vector3.Lerp(low, raised, lift);
            useGesture.transform.localRotation = gestureProduct == ProductId.Energy
                ? Quaternion.Euler(-29f * lift, 12f, -21f * lift)
                : Quaternion.Euler(-13f * lift, -58f + lift * 21f, -11f);
            useGesture.transform.localScale = Vector3.one * 0.68f;
        }

        /// <summary>
        /// Builds two bun halves on either side of x = 0 with a slightly raised, longer sausage
        /// between them, all stretched along z. Returns null if the HDRP/Lit shader is not found,
        /// and BeginUseGesture then shows nothing.
        /// </summary>
        private GameObject MakeEatingHotDog()
        {
            Shader shader = Shader.Find("HDRP/Lit");
            if (!shader) return null;
            GameObject root = new GameObject("Hot Dog use");
            Color bread = new Color(0.83f, 0.49f, 0.21f), sausage = new Color(0.53f, 0.18f, 0.10f);
            GestureEllipsoid(root.transform, shader, bread, new Vector3(-0.038f, -0.018f, 0f),
                new Vector3(0.090f, 0.104f, 0.260f));
            GestureEllipsoid(root.transform, shader, bread, new Vector3(0.038f, -0.018f, 0f),
                new Vector3(0.090f, 0.104f, 0.260f));
            GestureEllipsoid(root.transform, shader, sausage, Vector3.up * 0.027f,
                new Vector3(0.065f, 0.068f, 0.285f));
            return root;
        }

        private void GestureEllipsoid(Transform parent, Shader shader, Color color, Vector3 offset, Vector3 scale)
        {
            // Materials are cached by color and shared by every gesture. DisposeUseCues destroys
            // them.
            if (!gestureMaterials.TryGetValue(color, out Material material))
            {
                material = new Material(shader);
                material.SetColor("_BaseColor", color);
                material.SetFloat("_Smoothness", 0.34f);
                gestureMaterials.Add(color, material);
            }
            GameObject sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Collider collider = sphere.GetComponent<Collider>();
            // Destroy takes effect only at the end of the frame, so the collider is disabled first
            // to keep it out of physics until then.
            collider.enabled = false;
            Destroy(collider);
            sphere.transform.SetParent(parent, false);
            sphere.transform.localPosition = offset;
            sphere.transform.localScale = scale;
            sphere.GetComponent<MeshRenderer>().sharedMaterial = material;
        }

        internal void PlayUseSound(ProductId product, Vector3 position)
        {
            // Each product's clip is made once and cached. The seed 6203 plus the product value
            // makes a product sound the same each time the cache is rebuilt.
            if (!useClips.TryGetValue(product, out AudioClip clip))
            {
                bool gentle = product == ProductId.Gloves || product == ProductId.IceCream
                    || product == ProductId.Insoles;
                bool dry = product == ProductId.HotDog || product == ProductId.Chips;
                bool effervescent = product == ProductId.Energy || product == ProductId.Sparkling;
                // At 22050 Hz, 5512 samples last 0.25 s and 3675 samples about 0.167 s. Gentle and
                // effervescent products get the longer clip.
                int samples = gentle || effervescent ? 5512 : 3675;
                float[] data = new float[samples];
                System.Random random = new System.Random(6203 + (ushort)product);
                float filtered = 0f;
                for (int sample = 0; sample < samples; sample++)
                {
                    float time = sample / 22050f;
                    float noise = (float)random.NextDouble() * 2f - 1f;
                    // A one-pole low-pass filter on white noise. Gentle products use the smaller
                    // 0.19 factor, which gives a duller hiss.
                    filtered = Mathf.Lerp(filtered, noise, gentle ? 0.19f : 0.48f);
                    // A linear attack multiplied by an exponential decay. The attack reaches full
                    // level at 1/63 s (about 16 ms) for gentle products and 1/400 s (2.5 ms) for
                    // the rest. For a dry product at t = 0.01 s, the envelope is 1 * exp(-0.4),
                    // about 0.67.
                    float envelope = Mathf.Min(1f, time * (gentle ? 63f : 400f))
                        * Mathf.Exp(-time * (gentle || effervescent ? 21f : 40f));
                    // Dry products get their noise amplitude pulsed by sin(315 t). Effervescent
                    // products add a falling chirp. Products that are not gentle, dry or
                    // effervescent add a steady sin(6260 t) tone.
                    float body = dry ? filtered * (0.55f + 0.45f * Mathf.Sin(time * 315f)) : filtered;
                    float tone = effervescent
                        ? Mathf.Sin(time * (2010f - time * 2900f)) * 0.32f
                        : gentle || dry ? 0f : Mathf.Sin(time * 6260f) * 0.2f;
                    data[sample] = (body + tone) * envelope * 0.43f;
                }
                clip = AudioClip.Create(product + " use foley", samples, 1, 22050, false);
                clip.SetData(data, 0);
                useClips.Add(product, clip);
            }
            AudioSource.PlayClipAtPoint(clip, position, 0.49f);
        }

        private void ClearUseGesture()
        {
            if (useGesture) Destroy(useGesture);
            useGesture = null;
            gesturePlayer = null;
        }

        /// <summary>
        /// Destroys the cached clips and materials as well as the live gesture and poses. The next
        /// use rebuilds the clips and materials.
        /// </summary>
        private void DisposeUseCues()
        {
            ClearUseGesture();
            ClearCrewPoses();
            foreach (AudioClip clip in useClips.Values) Destroy(clip);
            foreach (Material material in gestureMaterials.Values) Destroy(material);
            useClips.Clear();
            gestureMaterials.Clear();
        }

        /// <summary>
        /// The test is off without a network manager or when shop abilities are disabled.
        /// </summary>
        internal bool FoamBlocksSight(Vector3 from, Vector3 to)
        {
            if (!network || !CanUseShopAbilities) return false;
            double now = network.ServerTime.Time;
            foreach (ToolEffect effect in toolEffects)
            {
                ToolCast cast = effect.Cast;
                if (cast.Product != ProductId.Soda) continue;
                // A cloud counts from 0.22 s after the toss impact (cast.Time + ImpactAt *
                // TossDuration) until EndsAt.
                if (now < cast.Time + cast.ImpactAt * TossDuration + SodaSettleTime || now >= cast.EndsAt) continue;
                // The cloud is an ellipsoid with the foam radius across and 1.35 up. Scaling by
                // the inverse sizes turns it into a unit sphere, so the test becomes a segment
                // against a unit sphere.
                float radius = Product.FoamRadius(cast.Grade), height = FoamHalfHeight;
                Vector3 scale = new Vector3(1f / radius, 1f / height, 1f / radius);
                Vector3 center = FoamCenter(cast);
                Vector3 start = Vector3.Scale(from - center, scale);
                Vector3 path = Vector3.Scale(to - from, scale);
                float length = path.sqrMagnitude;
                // A zero-length segment is skipped to avoid dividing by zero.
                if (length < 0.0001f) continue;
                // Projects the center onto the segment and clamps to its ends, so the closest
                // point is used. For example, with radius 3 and a segment from (-5,0,0) to (5,0,0)
                // through the center, along is 0.5 and the distance is 0, so sight is blocked. At
                // height 1.5, the scaled y is about 1.11, its square exceeds 1, and sight is not
                // blocked.
                float along = Mathf.Clamp01(-Vector3.Dot(start, path) / length);
                if ((start + path * along).sqrMagnitude < 1f) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns null if the frost visuals cannot be built. The tinted copy of the frost mist
        /// material is made once and reused.
        /// </summary>
        private GameObject MakeSodaFoam(ToolCast cast)
        {
            if (!BuildFrostVisuals()) return null;
            if (!sodaFoamMaterial)
            {
                sodaFoamMaterial = new Material(frostMistMaterial) { name = "Srola soda foam" };
                sodaFoamMaterial.SetColor("_UnlitColor", new Color(0.88f, 0.69f, 0.55f, 0.8f));
            }
            GameObject root = new GameObject("Slop-Cola foam");
            root.transform.position = FoamCenter(cast);
            ParticleSystem form = root.AddComponent<ParticleSystem>();
            // An added ParticleSystem starts playing by default, and Unity does not allow
            // main.duration to be set while a system plays. The system is therefore stopped and
            // cleared before it is set up.
            form.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = form.main;
            // Emission lasts as long as the soda's strength for this grade.
            main.duration = Product.Find(ProductId.Soda).Strength(cast.Grade, true);
            main.loop = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.10f, 1.80f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.13f, 0.38f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.55f, 1.18f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.maxParticles = 290;
            ParticleSystem.ShapeModule shape = form.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 1f;
            float radius = Product.FoamRadius(cast.Grade);
            // Particles come from a unit sphere scaled to 0.67 of the foam radius across and 0.837
            // up.
            shape.scale = new Vector3(radius * 0.67f, 0.837f, radius * 0.67f);
            ParticleSystem.EmissionModule emission = form.emission;
            emission.rateOverTime = 100f;
            // An opening burst of 145 particles, then 100 per second, with at most 290 alive.
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)145) });
            ParticleSystem.ColorOverLifetimeModule fade = form.colorOverLifetime;
            fade.enabled = true;
            Gradient gradient = new Gradient();
            gradient.colorKeys = new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
            // Each particle fades in from 0.55 to full opacity by 14% of its life, then fades out
            // to 0.
            gradient.alphaKeys = new[]
            {
                new GradientAlphaKey(0.55f, 0f), new GradientAlphaKey(1f, 0.14f), new GradientAlphaKey(0f, 1f)
            };
            fade.color = new ParticleSystem.MinMaxGradient(gradient);
            ParticleSystemRenderer renderer = root.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = sodaFoamMaterial;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            form.Play();
            return root;
        }

        /// <summary>
        /// Used by both MakeSodaFoam and FoamBlocksSight, so the visible cloud and the sight test
        /// share one center, 1.06 above the cast's resting point.
        /// </summary>
        private static Vector3 FoamCenter(ToolCast cast) { return cast.Rest + Vector3.up * 1.06f; }
    }
}
