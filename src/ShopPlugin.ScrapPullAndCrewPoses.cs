/*
 * Pulls loose scrap toward a player, animates other crew members eating, drinking, dodging and
 * power-jumping, and wires up the shop's named network messages. The host decides where a pulled
 * item lands and sends that spot to clients, which otherwise glide the item along the same path on
 * their own. Jump visuals go from the jumping owner to the host, which relays them to the other
 * clients. Per-player CrewPose entries in crewPoses are created on demand, updated every frame by
 * UpdateCrewPose and removed once no animation is left.
 */
using BepInEx;
using BepInEx.Bootstrap;
using Unity.Netcode;
using Unity.Collections;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.UI;
using LethalCompanyInputUtils.Api;
using LethalCompanyInputUtils.BindingPathEnums;
using System;
using System.Collections.Generic;
using System.IO;
using DunGen;
using Object = UnityEngine.Object;
namespace ZabkowySklep
{
    public sealed partial class ShopPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Builds a one-second mono clip at 22050 Hz once and caches it in sodaFizzle. The fixed seed
        /// gives the same noise on every run. Each sample is the new noise minus a smoothed running value,
        /// which thins out the low end. The envelope is a 0.28 base plus three sine-squared swells, faded
        /// in and out over about 1/42 s. At t=1/6 the swell peaks: 0.28+0.48 = 0.76.
        /// </summary>
        AudioClip SodaFizz()
        {
            if (sodaFizzle) return sodaFizzle;
            float[] samples = new float[22050];
            var random = new System.Random(3853);
            float last = 0f;
            for (int i = 0; i < samples.Length; i++)
            {
                float t = i / 22050f, envelope = (0.28f + 0.48f * Mathf.Pow(Mathf.Sin(t * 3f * Mathf.PI), 2f)) * Mathf.Clamp01(Mathf.Min(t, 1f - t) * 42f);
                float noise = (float)random.NextDouble() * 2f - 1f;
                samples[i] = (noise - last) * envelope * .43f;
                last = noise * .72f + last * .28f;
            }
            sodaFizzle = AudioClip.Create("Slop-Cola fizz", samples.Length, 1, 22050, false);
            sodaFizzle.SetData(samples, 0);
            return sodaFizzle;
        }
        /// <summary>
        /// Finds the nearest loose scrap within range, comparing squared distances. With range 5 the limit
        /// starts at 25; an item 3 m away scores 9 and becomes the new limit. Equal distances keep the
        /// lower NetworkObjectId, so every peer picks the same item.
        /// </summary>
        bool TryFindScrapToPull(PlayerControllerB player, float range, ref ToolCast cast)
        {
            Vector3 origin = player.transform.position;
            float bestDistance = range * range;
            GrabbableObject match = null;
            // Items already targeted by a running Bandages effect are skipped, so two pulls never fight over
            // one item.
            foreach (NetworkObject networked in network.SpawnManager.SpawnedObjects.Values)
            {
                GrabbableObject item;
                if (!networked.TryGetComponent(out item) || !LooseScrap(item)) continue;
                float distance = (item.transform.position - origin).sqrMagnitude;
                if (!float.IsFinite(distance) || distance > bestDistance || distance == bestDistance && match && item.NetworkObjectId > match.NetworkObjectId)
                    continue;
                bool claimed = false;
                foreach (var effect in toolEffects)
                    if (effect.Cast.Product == ProductId.Bandages && effect.Cast.Target == item.NetworkObjectId)
                    {
                        claimed = true;
                        break;
                    }
                if (claimed) continue;
                match = item;
                bestDistance = distance;
            }
            // On failure the cast is left unchanged; on success it holds the target id, its current position
            // and the caster's anchor.
            if (!match) return false;
            cast.Target = match.NetworkObjectId;
            cast.Start = match.transform.position;
            cast.End = PullAnchor(player);
            return true;
        }
        /// <summary>
        /// Returns the point 0.24 units along the player's up direction. For remote players with a
        /// received tilt, their transform's up is replaced by the up of the received gravity pose.
        /// </summary>
        Vector3 PullAnchor(PlayerControllerB player)
        {
            Vector3 tilt = player.transform.up;
            if (player != LocalPlayer && TryGetGravity(player.actualClientId, out var gravity) && gravity.RemoteTilt)
                tilt = gravity.Pose * Vector3.up;
            return player.transform.position + tilt * .24f;
        }
        /// <summary>
        /// Accepts only spawned, grabbable scrap that nobody holds or pockets and that is not nested under
        /// another grabbable object.
        /// </summary>
        static bool LooseScrap(GrabbableObject item) => item && item.IsSpawned && item.grabbable && item.itemProperties && item.itemProperties.isScrap && !item.isHeld && !item.heldByPlayerOnServer && !item.isHeldByEnemy && !item.isPocketed && !item.playerHeldBy && !item.deactivated && !item.parentObject && !item.transform.parent?.GetComponentInParent<GrabbableObject>();
        /// <summary>
        /// Returns true while the effect should keep running. The item is looked up lazily. If it is
        /// missing, the host ends the effect at once, while clients wait up to 1.8 s for it to spawn. A
        /// landing from the host snaps the item and ends the effect. Otherwise the end point follows the
        /// living caster, with a smoothstep ease and a 0.1-unit arc. At half of PullDuration the item is
        /// halfway and 0.1 up. Only the host lands it: bit 1 means inside the ship's inner room, bit 2
        /// inside the ship's bounds.
        /// </summary>
        bool UpdateScrapPull(ToolEffect effect, float age)
        {
            if (!effect.MovedScrap && network.SpawnManager.SpawnedObjects.TryGetValue(effect.Cast.Target, out var networked))
                effect.MovedScrap = networked.GetComponent<GrabbableObject>();
            if (!effect.MovedScrap) return !network.IsServer && age < 1.8f;
            if (!LooseScrap(effect.MovedScrap)) return false;
            PlayerControllerB caster = PlayerFromClient(effect.Cast.Caster);
            if (effect.PullLanding.HasValue)
            {
                PlacePulledScrap(caster, effect.MovedScrap, effect.PullLanding.Value, effect.PullLocation);
                return false;
            }
            if (caster && !caster.isPlayerDead) effect.Cast.End = PullAnchor(caster);
            float elapsed = Mathf.Clamp01(age / PullDuration);
            Vector3 point = Vector3.Lerp(effect.Cast.Start, effect.Cast.End, Mathf.SmoothStep(0f, 1f, elapsed));
            point.y += Mathf.Sin(elapsed * Mathf.PI) * .1f;
            if (elapsed >= 1f && network.IsServer)
            {
                byte location = 0;
                if (round.shipInnerRoomBounds && round.shipInnerRoomBounds.bounds.Contains(point))
                    location |= 1;
                if (round.shipBounds && round.shipBounds.bounds.Contains(point)) location |= 2;
                PlacePulledScrap(caster, effect.MovedScrap, point, location);
                BroadcastPullLanding(effect.Cast, point, location);
                return false;
            }
            MovePulledScrap(effect.MovedScrap, point);
            return age < 1.8f;
        }
        /// <summary>
        /// Sets the falling fields as if the item had already landed here, so its own fall logic leaves it
        /// in place. The floor target uses the local position because it is held in the parent's space.
        /// </summary>
        static void MovePulledScrap(GrabbableObject item, Vector3 point)
        {
            item.transform.position = point;
            item.targetFloorPosition = item.transform.localPosition;
            item.startFallingPosition = item.targetFloorPosition;
            item.fallTime = 1f;
            item.hasHitGround = true;
        }
        /// <summary>
        /// Bit 2 chooses the elevator or the props container as parent, keeping the world position; both
        /// bits then go to SetItemInElevator.
        /// </summary>
        void PlacePulledScrap(PlayerControllerB player, GrabbableObject item, Vector3 point, byte location)
        {
            bool playerInShip = (location & 1) != 0, inside = (location & 2) != 0;
            Transform parent = inside ? round.elevatorTransform : round.propsContainer;
            if (parent && item.transform.parent != parent) item.transform.SetParent(parent, true);
            MovePulledScrap(item, point);
            if (player) player.SetItemInElevator(playerInShip, inside, item);
        }
        /// <summary>
        /// The field order (seed, target, cast time, point, location) must match ReceivePullLanding. The
        /// host skips itself because it already placed the item.
        /// </summary>
        void BroadcastPullLanding(ToolCast cast, Vector3 point, byte location)
        {
            using FastBufferWriter writer = new FastBufferWriter(PullLandingSize, Allocator.Temp);
            int seed = toolSeed.Value;
            writer.WriteValueSafe(seed);
            writer.WriteValueSafe(cast.Target);
            writer.WriteValueSafe(cast.Time);
            writer.WriteValueSafe(point);
            writer.WriteValueSafe(location);
            foreach (ulong client in network.ConnectedClientsIds)
                if (client != network.LocalClientId)
                    messenger.SendNamedMessage(PullLandingMessage, client, writer);
        }
        /// <summary>
        /// The message is taken only from the server, with the exact size and the current tool seed. The
        /// cast time tells apart repeat pulls on one item. The stored landing is applied on the next
        /// UpdateScrapPull.
        /// </summary>
        void ReceivePullLanding(ulong sender, FastBufferReader reader)
        {
            if (sender != NetworkManager.ServerClientId || !CanUseShopAbilities || reader.Length - reader.Position != PullLandingSize)
                return;
            reader.ReadValueSafe(out int seed);
            if (seed != toolSeed) return;
            reader.ReadValueSafe(out ulong target);
            reader.ReadValueSafe(out double time);
            reader.ReadValueSafe(out Vector3 point);
            reader.ReadValueSafe(out byte location);
            foreach (var effect in toolEffects)
            {
                if (effect.Cast.Product != ProductId.Bandages || effect.Cast.Target != target || effect.Cast.Time != time)
                    continue;
                effect.PullLanding = point;
                effect.PullLocation = location;
                break;
            }
        }
        /// <summary>
        /// Scrap still loose when the effect ends is dropped, so it is not left hanging in mid-air.
        /// </summary>
        static void FinishTool(ToolEffect effect)
        {
            if (effect.Foam) Object.Destroy(effect.Foam);
            if (effect.Visual) Object.Destroy(effect.Visual);
            if (LooseScrap(effect.MovedScrap)) effect.MovedScrap.FallToGround();
        }
        /// <summary>
        /// Destroys the generated assets. A destroyed sodaFizzle tests false, so SodaFizz rebuilds it on
        /// the next call.
        /// </summary>
        void DisposeShopTools()
        {
            StopScannerVision();
            if (sodaMetal) Object.Destroy(sodaMetal);
            if (sodaFoamMaterial) Object.Destroy(sodaFoamMaterial);
            foreach (var label in sodaLabels)
                if (label) Object.Destroy(label);
            foreach (var texture in sodaTextures)
                if (texture) Object.Destroy(texture);
            if (sodaFizzle) Object.Destroy(sodaFizzle);
            if (sodaImpact) Object.Destroy(sodaImpact);
        }
        CrewPose CrewPoseFor(PlayerControllerB player)
        {
            if (!crewPoses.TryGetValue(player, out CrewPose pose))
                crewPoses.Add(player, pose = new CrewPose());
            return pose;
        }
        /// <summary>
        /// Consumption is skipped while the player holds a two-handed item or is in a special animation.
        /// The prop starts hidden and is shown by AnimateCrewConsumption only after it has been placed in
        /// the hand.
        /// </summary>
        void BeginCrewConsumption(PlayerControllerB player, ProductId product, byte level)
        {
            if (player.twoHanded || player.inSpecialInteractAnimation) return;
            CrewPose pose = CrewPoseFor(player);
            if (pose.Prop) Object.Destroy(pose.Prop);
            pose.Prop = product == ProductId.Energy ? MakeProductCan(level, true) : MakeEatingHotDog();
            if (!pose.Prop) return;
            pose.Prop.name += " (crew)";
            pose.Food = product;
            pose.UseStart = Time.time;
            pose.Prop.transform.SetParent(player.transform, true);
            pose.Prop.SetActive(false);
        }
        /// <summary>
        /// The start is backdated by the network delay, clamped to 0 through DodgeDuration, so a late
        /// message joins the dodge partway. DodgeSide is positive for a dash to the player's right and
        /// negative for one to the left.
        /// </summary>
        void BeginDodgePose(PlayerControllerB player, ToolCast cast)
        {
            CrewPose pose = CrewPoseFor(player);
            pose.DodgeStart = Time.time - Mathf.Clamp((float)(network.ServerTime.Time - cast.Time), 0f, DodgeDuration);
            pose.DodgeSide = Vector3.Dot((cast.End - cast.Start).normalized, player.transform.right);
            pose.PlayedDodgeLanding = false;
        }
        /// <summary>
        /// Every caller updates the local pose, but only the owner reports it. The host records the
        /// reservation and relays it; a client sends it to the host instead.
        /// </summary>
        void NotifyPoweredJump(PlayerControllerB player, bool started)
        {
            SetJumpPose(player, started);
            if (!CanUseShopAbilities || messenger == null || !player.IsOwner) return;
            CookieJumpPhase phase = started ? CookieJumpPhase.Started : CookieJumpPhase.Landed;
            if (network.IsServer)
            {
                UpdateCookieReservation(player.actualClientId, phase, network.ServerTime.Time);
                RelayJumpVisual(player, phase);
            }
            else
                SendJumpVisual(NetworkManager.ServerClientId, player, phase);
        }
        void SetJumpPose(PlayerControllerB player, bool started)
        {
            CrewPose pose = CrewPoseFor(player);
            pose.Jumping = started;
            if (started)
            {
                pose.JumpStart = Time.time;
                pose.JumpLand = float.NegativeInfinity;
                PlayUseSound(ProductId.Insoles, player.transform.position + player.transform.up * .18f);
            }
            else
            {
                pose.JumpLand = Time.time;
                PlayLanding(player);
            }
        }
        /// <summary>
        /// Skips the jumper's own client, which already animated locally, and the host.
        /// </summary>
        void RelayJumpVisual(PlayerControllerB source, CookieJumpPhase phase)
        {
            foreach (ulong client in network.ConnectedClientsIds)
                if (client != source.OwnerClientId && client != network.LocalClientId)
                    SendJumpVisual(client, source, phase);
        }
        /// <summary>
        /// Thirteen bytes: an int seed, a ulong client id and a one-byte phase.
        /// </summary>
        void SendJumpVisual(ulong to, PlayerControllerB player, CookieJumpPhase phase)
        {
            using FastBufferWriter writer = new FastBufferWriter(JumpVisualSize, Allocator.Temp);
            writer.WriteValueSafe(round.randomMapSeed);
            writer.WriteValueSafe(player.actualClientId);
            byte value = (byte)phase;
            writer.WriteValueSafe(value);
            messenger.SendNamedMessage(JumpVisualMessage, to, writer);
        }
        /// <summary>
        /// Rejects wrong sizes, other rounds, echoes of the local player and out-of-range phases. The host
        /// accepts a jump only from the jumper's own client, a client only from the host. The host records
        /// every phase, including Cancelled.
        /// </summary>
        void ReceiveJumpVisual(ulong sender, FastBufferReader reader)
        {
            if (!CanUseShopAbilities || reader.Length - reader.Position != JumpVisualSize) return;
            reader.ReadValueSafe(out int seed);
            reader.ReadValueSafe(out ulong clientId);
            reader.ReadValueSafe(out byte rawPhase);
            if (seed != round.randomMapSeed || clientId == network.LocalClientId || (network.IsServer ? sender != clientId : sender != NetworkManager.ServerClientId) || rawPhase > (byte)CookieJumpPhase.Cancelled)
                return;
            PlayerControllerB player = PlayerFromClient(clientId);
            if (!player) return;
            CookieJumpPhase phase = (CookieJumpPhase)rawPhase;
            if (network.IsServer) UpdateCookieReservation(clientId, phase, network.ServerTime.Time);
            if (phase == CookieJumpPhase.Cancelled) return;
            bool started = phase == CookieJumpPhase.Started;
            if (player.isPlayerDead || (crewPoses.TryGetValue(player, out CrewPose pose) && pose.Jumping) == started)
                return;
            // Dead players and duplicate phases that match the current Jumping flag were dropped above, so a
            // relay happens once per change.
            SetJumpPose(player, started);
            if (network.IsServer) RelayJumpVisual(player, phase);
        }
        internal void RestoreCrewPose(PlayerControllerB player)
        {
            if (crewPoses.TryGetValue(player, out CrewPose pose)) pose.Restore();
        }
        /// <summary>
        /// Runs every frame for players that have a pose. Poses are dropped when shop abilities are off or
        /// the player is dead or uncontrolled. Bones are driven only for a plain standing body. A prop
        /// lives for TossDuration.
        /// </summary>
        internal void UpdateCrewPose(PlayerControllerB player)
        {
            if (!crewPoses.TryGetValue(player, out CrewPose pose)) return;
            if (!CanUseShopAbilities || !player.isPlayerControlled || player.isPlayerDead)
            {
                RemoveCrewPose(player, pose);
                return;
            }
            Animator animator = player.playerBodyAnimator;
            bool bipedBody = animator && (animator.isHuman || player.thisPlayerModel) && !player.inSpecialInteractAnimation && !player.inVehicleAnimation && !player.isClimbingLadder && !player.jetpackControls && !IsFrozen(player);
            if (pose.Prop)
            {
                float progress = (Time.time - pose.UseStart) / TossDuration;
                if (progress >= 1f || player.twoHanded || !bipedBody)
                {
                    Object.Destroy(pose.Prop);
                    pose.Prop = null;
                }
                else
                    AnimateCrewConsumption(player, pose, progress);
            }
            // A dodge is posed for 0.5 s: a sine lunge over DodgeDuration, then a 0.24 s recovery pulse. At
            // half of DodgeDuration the lunge is 1, giving a bend of 25 and a side offset of 17·DodgeSide. A
            // jump bends on takeoff and for 0.31 s after landing. A pose stuck jumping for over 8 s is
            // removed.
            float dodge = Time.time - pose.DodgeStart, jump = Time.time - pose.JumpLand;
            if (bipedBody)
            {
                if (dodge < .5f)
                {
                    float landing = Mathf.Clamp01(dodge / DodgeDuration);
                    float recovery = Pulse(dodge - DodgeDuration, .24f);
                    float lunge = Mathf.Sin(landing * Mathf.PI);
                    AnimateLegs(player, pose, lunge * 25f + recovery * 20f, lunge * 17f * pose.DodgeSide);
                    if (dodge >= DodgeDuration && !pose.PlayedDodgeLanding)
                    {
                        pose.PlayedDodgeLanding = true;
                        PlayLanding(player);
                    }
                }
                else if (pose.Jumping || jump < .31f)
                {
                    float takeoff = pose.Jumping ? Pulse(Time.time - pose.JumpStart, TossDuration) : 0f;
                    AnimateLegs(player, pose, takeoff * 31f + Pulse(jump, .31f) * 27f, takeoff * 8f);
                }
            }
            if (!pose.Prop && dodge >= .5f && jump >= .31f && (!pose.Jumping || Time.time - pose.JumpStart > 8f))
                RemoveCrewPose(player, pose);
        }
        /// <summary>
        /// Half-sine from 0 to 1 and back to 0 over the duration, and 0 outside it; at half the duration
        /// it is 1.
        /// </summary>
        static float Pulse(float elapsed, float duration) => Mathf.Sin(Mathf.Clamp01(elapsed / duration) * Mathf.PI);
        /// <summary>
        /// The left arm is used when the player is holding something. A two-bone reach brings the hand to
        /// a point in front of the face, blended in and out by raise.
        /// </summary>
        static void AnimateCrewConsumption(PlayerControllerB player, CrewPose pose, float progress)
        {
            bool left = player.currentlyHeldObjectServer;
            Transform upper = pose.Bone(player, left ? HumanBodyBones.LeftUpperArm : HumanBodyBones.RightUpperArm, left ? "arm.L_upper" : "arm.R_upper"), lower = pose.Bone(player, left ? HumanBodyBones.LeftLowerArm : HumanBodyBones.RightLowerArm, left ? "arm.L_lower" : "arm.R_lower"), hand = pose.Bone(player, left ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand, left ? "hand.L" : "hand.R"), head = player.playerGlobalHead ? player.playerGlobalHead : pose.Bone(player, HumanBodyBones.Head, "spine.004");
            if (!upper || !lower || !hand || !head) return;
            Transform body = player.transform;
            float raise = Mathf.SmoothStep(0f, 1f, Mathf.Sin(progress * Mathf.PI));
            float side = left ? -1f : 1f;
            // Law of cosines: with both bones 0.3 long and a reach of 0.4, alongArm = (0.09+0.16−0.09)/0.8 =
            // 0.2, and the elbow sits √(0.09−0.04) ≈ 0.22 off the reach line, bent outward and down. Reach is
            // clamped so the triangle always exists.
            Vector3 mouth = head.position + body.forward * .24f - body.up * .12f + body.right * (.09f * side), start = upper.position;
            float upperLength = Vector3.Distance(start, lower.position), lowerLength = Vector3.Distance(lower.position, hand.position);
            Vector3 toward = (mouth - start).normalized;
            if (upperLength > .03f && lowerLength > .03f && toward.sqrMagnitude > .5f)
            {
                float reach = Mathf.Clamp(Vector3.Distance(start, mouth), Mathf.Abs(upperLength - lowerLength) + .01f, upperLength + lowerLength - .01f);
                float alongArm = (upperLength * upperLength + reach * reach - lowerLength * lowerLength) / (2f * reach);
                Vector3 elbowSide = Vector3.ProjectOnPlane(body.right * side - body.up * .42f, toward).normalized;
                Vector3 elbow = start + toward * alongArm + elbowSide * Mathf.Sqrt(Mathf.Max(0f, upperLength * upperLength - alongArm * alongArm));
                pose.Rotate(upper, Quaternion.FromToRotation(lower.position - start, elbow - start) * upper.rotation, raise);
                pose.Rotate(lower, Quaternion.FromToRotation(hand.position - lower.position, start + toward * reach - lower.position) * lower.rotation, raise);
            }
            Quaternion grip = body.rotation * (pose.Food == ProductId.Energy ? Quaternion.Euler(-8f - raise * 59f, 0f, 13f * side) : Quaternion.Euler(raise * 20f, -44f * side, 9f));
            pose.Prop.transform.SetPositionAndRotation(hand.position + grip * new Vector3(0f, .027f, .055f), grip);
            pose.Prop.transform.localScale = Vector3.one * .81f;
            if (!pose.Prop.activeSelf) pose.Prop.SetActive(true);
        }
        static void AnimateLegs(PlayerControllerB player, CrewPose pose, float bend, float asymmetry)
        {
            Vector3 side = player.transform.right;
            RotateLeg(pose, pose.Bone(player, HumanBodyBones.LeftUpperLeg, "thigh.L"), pose.Bone(player, HumanBodyBones.LeftLowerLeg, "shin.L"), side, bend + asymmetry);
            RotateLeg(pose, pose.Bone(player, HumanBodyBones.RightUpperLeg, "thigh.R"), pose.Bone(player, HumanBodyBones.RightLowerLeg, "shin.R"), side, bend - asymmetry);
        }
        /// <summary>
        /// The thigh bends backward about the player's right axis, and the shin bends 1.45 times as far
        /// the other way. Bends under 0.15° are skipped.
        /// </summary>
        static void RotateLeg(CrewPose pose, Transform upper, Transform lower, Vector3 axis, float bend)
        {
            if (!upper || !lower || Mathf.Abs(bend) < .15f) return;
            pose.Rotate(upper, Quaternion.AngleAxis(-bend, axis) * upper.rotation, 1f);
            pose.Rotate(lower, Quaternion.AngleAxis(bend * 1.45f, axis) * lower.rotation, 1f);
        }
        static void PlayLanding(PlayerControllerB player)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round && player.movementAudio && round.playerHitGroundSoft)
                player.movementAudio.PlayOneShot(round.playerHitGroundSoft, .27f);
        }
        /// <summary>
        /// Bones are restored before the entry is dropped, so the player is not left in a bent pose.
        /// </summary>
        void RemoveCrewPose(PlayerControllerB player, CrewPose pose)
        {
            pose.Restore();
            if (pose.Prop) Object.Destroy(pose.Prop);
            crewPoses.Remove(player);
        }
        void ClearCrewPoses()
        {
            foreach (var pose in crewPoses.Values)
            {
                pose.Restore();
                if (pose.Prop) Object.Destroy(pose.Prop);
            }
            crewPoses.Clear();
        }
        internal ShopStatus Status => status;
        internal bool WaitingForOrder => pendingOrder != 0;
        internal string Feedback => feedback;
        /// <summary>
        /// Binding runs only once; a set messenger marks it done. The host handles requests from clients,
        /// and clients handle what the host broadcasts. Gravity, health and jump messages are bound on
        /// both sides. The host also clears per-client data when a client leaves.
        /// </summary>
        void BindMessages()
        {
            var manager = network.CustomMessagingManager;
            if (messenger != null || manager == null) return;
            messenger = manager;
            if (network.IsServer)
            {
                manager.RegisterNamedMessageHandler(RequestMessage, ReceiveRequest);
                manager.RegisterNamedMessageHandler(OrderMessage, ReceiveOrder);
                manager.RegisterNamedMessageHandler(DumpsterMessage, ReceiveDumpster);
                manager.RegisterNamedMessageHandler(ChalkRequest, ReceiveChalkRequest);
                manager.RegisterNamedMessageHandler(FrostRequest, ReceiveFrostRequest);
                manager.RegisterNamedMessageHandler(ToolRequest, ReceiveToolRequest);
                manager.RegisterNamedMessageHandler(BatteryResultMessage, ReceiveBatteryResult);
                network.OnClientDisconnectCallback += ForgetClient;
            }
            else
            {
                manager.RegisterNamedMessageHandler(StatusMessage, ReceiveStatus);
                manager.RegisterNamedMessageHandler(CashierMessage, ReceiveCashierCue);
                manager.RegisterNamedMessageHandler(ChalkDrawn, ReceiveChalkMark);
                manager.RegisterNamedMessageHandler(FrostTargetMessage, ReceiveFrostTarget);
                manager.RegisterNamedMessageHandler(FrostCastMessage, ReceiveFrostCast);
                manager.RegisterNamedMessageHandler(ToolCastMessage, ReceiveShopTool);
                manager.RegisterNamedMessageHandler(PullLandingMessage, ReceivePullLanding);
            }
            manager.RegisterNamedMessageHandler(GravityPoseMessage, ReceiveGravityPose);
            manager.RegisterNamedMessageHandler(ShopHealthMessage, ReceiveShopHealth);
            manager.RegisterNamedMessageHandler(JumpVisualMessage, ReceiveJumpVisual);
        }
        /// <summary>
        /// Unregisters every name whatever the role, which covers both host and client registrations.
        /// </summary>
        void UnbindMessages()
        {
            var manager = messenger;
            if (manager == null) return;
            manager.UnregisterNamedMessageHandler(RequestMessage);
            manager.UnregisterNamedMessageHandler(OrderMessage);
            manager.UnregisterNamedMessageHandler(StatusMessage);
            manager.UnregisterNamedMessageHandler(CashierMessage);
            manager.UnregisterNamedMessageHandler(DumpsterMessage);
            manager.UnregisterNamedMessageHandler(ChalkRequest);
            manager.UnregisterNamedMessageHandler(ChalkDrawn);
            manager.UnregisterNamedMessageHandler(FrostRequest);
            manager.UnregisterNamedMessageHandler(FrostTargetMessage);
            manager.UnregisterNamedMessageHandler(FrostCastMessage);
            manager.UnregisterNamedMessageHandler(ToolRequest);
            manager.UnregisterNamedMessageHandler(BatteryResultMessage);
            manager.UnregisterNamedMessageHandler(ToolCastMessage);
            manager.UnregisterNamedMessageHandler(PullLandingMessage);
            manager.UnregisterNamedMessageHandler(GravityPoseMessage);
            manager.UnregisterNamedMessageHandler(ShopHealthMessage);
            manager.UnregisterNamedMessageHandler(JumpVisualMessage);
            if (network) network.OnClientDisconnectCallback -= ForgetClient;
            messenger = null;
        }
        /// <summary>
        /// Returns the shop state to its empty default and clears reply tracking, so the next session
        /// starts fresh.
        /// </summary>
        void ResetMessages()
        {
            ApplyStatus(default);
            lastStatus.Clear();
            orderReplies.Clear();
            receivedStatus = false;
            nextRequest = 0f;
            nextOrder = 0;
            pendingOrder = 0;
            feedback = null;
        }
        /// <summary>
        /// Drops the departed client's status, replies, basket and visit record.
        /// </summary>
        void ForgetClient(ulong client)
        {
            lastStatus.Remove(client);
            orderReplies.Remove(client);
            baskets.Remove(client);
            shopVisitors.Remove(client);
        }
    }
}
