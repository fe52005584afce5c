/*
 * Runs several networked shop abilities for the local player: a camera tilt that fades out after
 * gravity changes, gravity-tilt pose sync between clients through the host, a one-time roof scrap
 * spawn, a scanner night vision that hides smoke-like particles only while one camera renders, and
 * the request, validate and deliver path for shop tools. A tool use goes from UseShopTool to
 * SubmitTool, then to the host's TryUseTool, either directly or through a ToolRequest message. The
 * host checks seed, range, grade and daily uses, then sends a ToolCast to the caster alone or to
 * every client, and ApplyTool runs the effect there. Every message carries the round's map seed,
 * so packets from another round are dropped, and SetToolLanding wipes all tool state when that
 * seed changes.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using LethalCompanyInputUtils.Api;
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using SaltanisWallet;

namespace ZabkowySklep
{
    public sealed partial class ShopPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Acts only for the local player while cameraTurn is more than 0.1 degrees from identity.
        /// The offset is turned toward identity at 460 degrees per unscaled second, so a 90 degree
        /// offset fades in about 0.2 s (90 / 460). The remaining offset is then applied to the
        /// camera, and the local rotation from before and after the change is recorded.
        /// </summary>
        internal void BlendGravityCamera(PlayerControllerB player)
        {
            if (player != LocalPlayer || Quaternion.Angle(cameraTurn, Quaternion.identity) < 0.1f) return;
            // If there is no round, the player is dead, or the gameplay camera is not the active
            // one, the leftover offset is dropped rather than saved for later.
            if (!round || player.isPlayerDead || !player.gameplayCamera || round.activeCamera != player.gameplayCamera)
            { cameraTurn = Quaternion.identity; return; }
            Transform camera = player.gameplayCamera.transform;
            cameraTurn = Quaternion.RotateTowards(cameraTurn, Quaternion.identity, 460f * Time.unscaledDeltaTime);
            compensatedCamera = camera; cameraBaseRotation = camera.localRotation;
            // Multiplying on the left applies the turn in world space on top of the camera's
            // current rotation.
            camera.rotation = cameraTurn * camera.rotation;
            cameraAppliedRotation = camera.localRotation;
        }

        /// <summary>
        /// Undoes the applied camera pose first, then drops the remaining offset, so nothing fades
        /// back in.
        /// </summary>
        private void ClearGravityCamera()
        { ResetGravityCameraPose(); cameraTurn = Quaternion.identity; }

        /// <summary>
        /// Sends nothing while detached unless a tilted state was the last one sent, which gives
        /// exactly one closing "untilted" message. While the state is unchanged, sends are limited
        /// to one every 0.05 s, and only after at least 0.75 degrees of rotation. A change of
        /// attached state is sent at once. The host relays straight to the other clients, and a
        /// client goes through the server.
        /// </summary>
        private void SendLocalGravityPose(ulong client, GravityRun run)
        {
            if (!run.Attached && !run.SentTilt) return;
            Quaternion pose = run.Player.transform.rotation;
            if (run.SentTilt == run.Attached && (Time.time < run.NextPose ||
                Quaternion.Angle(run.LastSentPose, pose) < 0.75f)) return;
            run.NextPose = Time.time + 0.05f;
            run.SentTilt = run.Attached; run.LastSentPose = pose;
            if (network.IsServer)
            { RelayGravityPose(client, run.Attached, pose); return; }
            SendGravityPose(NetworkManager.ServerClientId, client, run.Attached, pose);
        }

        /// <summary>
        /// Payload order is seed, player id, tilted flag, pose. ReceiveGravityPose requires the
        /// remaining length to equal GravityPoseSize exactly, so that constant must match these
        /// writes. Unreliable sequenced delivery lets a lost pose be replaced by the next one.
        /// </summary>
        private void SendGravityPose(ulong to, ulong player, bool tilted, Quaternion pose)
        {
            if (messenger == null) return;
            using (FastBufferWriter writer = new FastBufferWriter(
                GravityPoseSize, Allocator.Temp, -1))
            {
                writer.WriteValueSafe(ref round.randomMapSeed);
                writer.WriteValueSafe(ref player); writer.WriteValueSafe(ref tilted);
                writer.WriteValueSafe(ref pose);
                messenger.SendNamedMessage(GravityPoseMessage, to, writer,
                    NetworkDelivery.UnreliableSequenced);
            }
        }

        /// <summary>
        /// Forwards to every connected client except the player the pose describes and the host
        /// itself, which has already applied it.
        /// </summary>
        private void RelayGravityPose(ulong source, bool tilted, Quaternion pose)
        {
            foreach (ulong to in network.ConnectedClientsIds)
                if (to != source && to != network.LocalClientId)
                    SendGravityPose(to, source, tilted, pose);
        }

        /// <summary>
        /// A host accepts a pose only from the player it describes, and a client only from the
        /// server. The receiver's own pose and players without a GravityRun are ignored, and so is
        /// a seed from another round.
        /// </summary>
        private void ReceiveGravityPose(ulong sender, FastBufferReader reader)
        {
            if (!CanDrawOnMoon || reader.Length - reader.Position != GravityPoseSize) return;
            reader.ReadValueSafe(out int seed); reader.ReadValueSafe(out ulong player);
            if (seed != round.randomMapSeed ||
                (network.IsServer ? sender != player : sender != NetworkManager.ServerClientId) ||
                player == network.LocalClientId || !TryGetGravity(player, out GravityRun run)) return;
            reader.ReadValueSafe(out bool tilted); reader.ReadValueSafe(out Quaternion pose);
            // Dot(q, q) is the squared length. The negated comparisons reject NaN as well as
            // anything outside (0.98, 1.02), because comparisons with NaN are false.
            float length = Quaternion.Dot(pose, pose);
            if (!(length > 0.98f) || !(length < 1.02f)) return;
            run.Pose = pose.normalized;
            if (tilted)
            {
                // VisiblePose is taken from the current rotation only on the first tilted message,
                // so later messages do not reset it.
                if (!run.RemoteTilt) run.VisiblePose = run.Player.transform.rotation;
                run.RemoteTilt = true;
            }
            else { ReleaseGravity(run); run.Player.transform.rotation = run.Pose; }
            // The host forwards the normalized pose, not the raw one it received.
            if (network.IsServer) RelayGravityPose(player, tilted, run.Pose);
        }

        /// <summary>
        /// Spawns one scrap item per campaign, since RoofScrapIssued blocks repeats. It needs a
        /// known shop position, a landed ship, a RoundManager and the item list. Candidates must be
        /// listed in BaseRoofScrap, count as scrap, and have a valid value range and a prefab with
        /// a NetworkObject whose GrabbableObject points back at the same Item.
        /// </summary>
        private void TrySpawnRoofScrap()
        {
            RoundManager manager = RoundManager.Instance;
            if (campaign.RoofScrapIssued || !shopPosition.HasValue || !HasLanded ||
                !manager || !round.allItemsList) return;
            List<Item> choices = round.allItemsList.itemsList.FindAll(item => item && BaseRoofScrap.Contains(item.name) &&
                item.isScrap && item.maxValue > 0 && item.maxValue >= item.minValue && item.spawnPrefab &&
                item.spawnPrefab.TryGetComponent(out NetworkObject _) && item.spawnPrefab.TryGetComponent(out GrabbableObject itemScrap) &&
                itemScrap.itemProperties == item);
            if (choices.Count == 0) return;
            Item item = choices[roofScrapRandom.Next(choices.Count)];
            // System.Random.Next excludes the upper bound: min 30 and max 60 give 30 to 59. When
            // min equals max, the result is min.
            int value = roofScrapRandom.Next(item.minValue, item.maxValue);
            // The cast truncates and the result is at least 1. For example 45 × 0.4 gives 18,
            // while 2 × 0.3 = 0.6 truncates to 0 and is raised to 1.
            int scaledValue = Mathf.Max(1, (int)(value * manager.scrapValueMultiplier));
            // Items that spawn on the ground are lifted at least 0.4 m, and others at least 0.02
            // m, above the 4.35 m roof offset.
            float height = item.itemSpawnsOnGround ? Mathf.Max(0.4f, item.verticalOffset + 0.1f) :
                Mathf.Max(0.02f, item.verticalOffset);
            Vector3 point = shopPosition.Value + new Vector3(4.3f, 4.35f + height, 2.6f);
            GrabbableObject scrap = UnityEngine.Object.Instantiate(item.spawnPrefab, point, Quaternion.Euler(item.restingRotation)).GetComponent<GrabbableObject>();
            scrap.SetScrapValue(scaledValue); scrap.NetworkObject.Spawn();
            // needsSave marks the campaign flag for saving, so the scrap is not issued again after
            // a reload.
            roofScrap = scrap; campaign.RoofScrapIssued = true; needsSave = true;
            Logger.LogInfo($"Scrap spawned on the Bummer Mart roof: {item.itemName} ({scaledValue} credits).");
        }

        /// <summary>
        /// Applies the status value to the spawned object once per network id. Until that object
        /// exists locally, the lookup fails and the next call tries again. syncedRoofScrap records
        /// the id that was handled.
        /// </summary>
        private void SyncRoofScrap()
        {
            ulong netId = status.RoofScrap;
            if (status.RoofScrapValue <= 0 || (syncedRoofScrap == netId) ||
                !network.SpawnManager.SpawnedObjects.TryGetValue(netId, out NetworkObject netObject) ||
                !netObject.TryGetComponent(out GrabbableObject scrap)) return;
            scrap.SetScrapValue(status.RoofScrapValue); syncedRoofScrap = netId;
        }

        /// <summary>
        /// Scanner vision ends when its time runs out or when the player or active camera is no
        /// longer valid. A new gameplay camera restarts it on that camera. The smoke list is
        /// rebuilt from scratch at most every 0.5 s of unscaled time.
        /// </summary>
        private void UpdateScannerVision(PlayerControllerB player, double now)
        {
            if (now >= scanVisionUntil || !player || player.isPlayerDead || !player.gameplayCamera ||
                round.activeCamera != player.gameplayCamera)
            { if (scannerCamera) StopScannerVision(); return; }
            if (scannerCamera != player.gameplayCamera) StartScannerVision(player.gameplayCamera);
            if (Time.unscaledTime < nextSmokeScan) return;
            nextSmokeScan = Time.unscaledTime + 0.5f;
            smokeRenderers.Clear();
            foreach (ParticleSystemRenderer renderer in UnityEngine.Object.FindObjectsByType<ParticleSystemRenderer>(FindObjectsSortMode.None))
            {
                if (!renderer || !renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
                // Walks from the renderer up through its parents, so a particle system under an
                // object named, say, "Smoke" also matches. The break after the first match keeps
                // each renderer in the list only once.
                for (Transform current = renderer.transform; current; current = current.parent)
                {
                    string name = current.name;
                    if (name.IndexOf("smoke", StringComparison.OrdinalIgnoreCase) < 0 &&
                        name.IndexOf("steam", StringComparison.OrdinalIgnoreCase) < 0 &&
                        name.IndexOf("fog", StringComparison.OrdinalIgnoreCase) < 0 &&
                        name.IndexOf("smog", StringComparison.OrdinalIgnoreCase) < 0 &&
                        name.IndexOf("dust cloud", StringComparison.OrdinalIgnoreCase) < 0 &&
                        name.IndexOf("spore cloud", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    smokeRenderers.Add(renderer); break;
                }
            }
        }

        /// <summary>
        /// Saves the camera's HDRP custom-settings flag and the override bit and value for
        /// atmospheric scattering and volumetrics. It then forces both to be overridden and
        /// disabled. Calling StopScannerVision first restores any earlier camera and keeps the
        /// render callbacks from being added twice.
        /// </summary>
        private void StartScannerVision(Camera camera)
        {
            StopScannerVision(); scannerCamera = camera;
            scannerCameraSettings = camera.GetComponent<HDAdditionalCameraData>();
            if (scannerCameraSettings)
            {
                usedCustomSettings = scannerCameraSettings.customRenderingSettings;
                usedFogOverride = scannerCameraSettings.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)FrameSettingsField.AtmosphericScattering];
                renderedFog = scannerCameraSettings.renderingPathCustomFrameSettings.IsEnabled(FrameSettingsField.AtmosphericScattering);
                usedVolumeOverride = scannerCameraSettings.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)FrameSettingsField.Volumetrics];
                renderedVolumes = scannerCameraSettings.renderingPathCustomFrameSettings.IsEnabled(FrameSettingsField.Volumetrics);
                scannerCameraSettings.customRenderingSettings = true;
                SetFogFrameSetting(FrameSettingsField.AtmosphericScattering, true, false);
                SetFogFrameSetting(FrameSettingsField.Volumetrics, true, false);
            }
            // Parenting with worldPositionStays false puts the lamp at the camera's origin. It
            // starts disabled and is lit only during the scanner camera's render.
            GameObject lamp = new GameObject("Scanadol night vision");
            lamp.transform.SetParent(camera.transform, false);
            scannerLamp = lamp.AddComponent<Light>(); scannerLamp.enabled = false;
            scannerLamp.type = LightType.Point; scannerLamp.shadows = LightShadows.None;
            scannerLamp.color = new Color(0.71f, 0.9f, 0.84f);
            HDAdditionalLightData data = lamp.AddComponent<HDAdditionalLightData>();
            // A volumetric dimmer of 0 keeps the lamp out of volumetric fog. Its range is 16 m at
            // 7900 lumens.
            data.volumetricDimmer = 0f; data.SetRange(16f);
            data.SetIntensity(7900f, LightUnit.Lumen);
            // These are static pipeline events, so StopScannerVision must remove both handlers.
            RenderPipelineManager.beginCameraRendering += MaskScannerSmoke;
            RenderPipelineManager.endCameraRendering += RestoreScannerSmoke;
        }

        /// <summary>
        /// Runs before every camera renders but acts only for the scanner camera. Renderers that
        /// are already hidden are skipped and not recorded, so only renderers hidden here are shown
        /// again afterwards.
        /// </summary>
        private void MaskScannerSmoke(ScriptableRenderContext context, Camera camera)
        {
            if (camera != scannerCamera) return;
            if (scannerLamp) scannerLamp.enabled = true;
            foreach (ParticleSystemRenderer renderer in smokeRenderers)
            {
                if (!renderer || renderer.forceRenderingOff) continue;
                renderer.forceRenderingOff = true; maskedSmoke.Add(renderer);
            }
        }

        /// <summary>
        /// Other cameras render the smoke normally, without the lamp.
        /// </summary>
        private void RestoreScannerSmoke(ScriptableRenderContext context, Camera camera)
        {
            if (camera == scannerCamera) UnmaskSmoke();
        }

        /// <summary>
        /// Also called from StopScannerVision, so no renderer stays hidden if vision stops between
        /// the begin and end events.
        /// </summary>
        private void UnmaskSmoke()
        {
            if (scannerLamp) scannerLamp.enabled = false;
            foreach (ParticleSystemRenderer renderer in maskedSmoke) if (renderer) renderer.forceRenderingOff = false;
            maskedSmoke.Clear();
        }

        /// <summary>
        /// With nothing active it changes nothing: the handlers are simply absent and every
        /// reference is checked first. Setting nextSmokeScan to 0 makes the next start scan right
        /// away.
        /// </summary>
        private void StopScannerVision()
        {
            RenderPipelineManager.beginCameraRendering -= MaskScannerSmoke;
            RenderPipelineManager.endCameraRendering -= RestoreScannerSmoke;
            UnmaskSmoke();
            if (scannerLamp) UnityEngine.Object.Destroy(scannerLamp.gameObject);
            if (scannerCameraSettings)
            {
                scannerCameraSettings.customRenderingSettings = usedCustomSettings;
                SetFogFrameSetting(FrameSettingsField.AtmosphericScattering, usedFogOverride, renderedFog);
                SetFogFrameSetting(FrameSettingsField.Volumetrics, usedVolumeOverride, renderedVolumes);
            }
            scannerCamera = null; scannerCameraSettings = null; scannerLamp = null;
            smokeRenderers.Clear(); nextSmokeScan = 0f;
        }

        /// <summary>
        /// Needs scannerCameraSettings to be non-null. It writes both the override-mask bit and the
        /// setting's value for the field.
        /// </summary>
        private void SetFogFrameSetting(FrameSettingsField field, bool overridesDefault, bool enabled)
        {
            scannerCameraSettings.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)field] = overridesDefault;
            scannerCameraSettings.renderingPathCustomFrameSettings.SetEnabled(field, enabled);
        }

        /// <summary>
        /// Runs every frame. Off the moon it clears once, then does nothing while toolSeed is
        /// empty. The effect list is walked backwards so RemoveAt does not skip entries, and an
        /// effect whose update returns false is finished and removed. A dead local player loses
        /// scan vision and queued jumps, and the jump multiplier is reset.
        /// </summary>
        private void UpdateShopTools()
        {
            if (!CanDrawOnMoon) { if (toolSeed.HasValue) ClearShopTools(); return; }
            SetToolLanding(round.randomMapSeed);
            double now = network.ServerTime.Time;
            for (int index = toolEffects.Count - 1; index >= 0; index--)
            {
                if (UpdateToolEffect(toolEffects[index], now)) continue;
                FinishTool(toolEffects[index]); toolEffects.RemoveAt(index);
            }
            PlayerControllerB player = LocalPlayer; UpdateHotDog(player);
            if (player && player.isPlayerDead)
            { scanVisionUntil = 0d; poweredJumps.Clear(); activeJumpMultiplier = 1f; }
            UpdateScannerVision(player, now);
            UpdateToolMarkers(now);
        }

        /// <summary>
        /// Aims along the camera by default. Gloves dodge sideways when the horizontal input is
        /// above 0.2, for example x = -0.5 gives -camera.right, and otherwise dodge backward. The
        /// result is flattened, and a near-vertical view falls back to behind the body.
        /// </summary>
        private void UseShopTool(PlayerControllerB player, ProductId product)
        {
            if (!CanUseLocalSupply(player, product)) return;
            Transform camera = player.gameplayCamera.transform;
            Vector3 direction = camera.forward;
            if (product == ProductId.Gloves)
            {
                float side = player.moveInputVector.x;
                direction = Mathf.Abs(side) > 0.2f ? camera.right * Mathf.Sign(side) :
                    -camera.forward;
                direction = Vector3.ProjectOnPlane(direction, Vector3.up);
                if (direction.sqrMagnitude < 0.01f) direction = -player.transform.forward;
                direction.Normalize();
            }
            SubmitTool(product, camera.position, direction);
        }

        /// <summary>
        /// Chalk and ice cream have abilities but are not handled by this tool path.
        /// </summary>
        private static bool IsShopTool(Product item)
        { return item != null && item.HasAbility && item.Id != ProductId.Chalk && item.Id != ProductId.IceCream; }

        /// <summary>
        /// toolSeed must already be set, which UpdateShopTools ensures while on a moon. The host
        /// validates locally; a client sends seed, product id, origin and direction.
        /// </summary>
        private void SubmitTool(ProductId product, Vector3 origin, Vector3 direction)
        {
            if (network.IsServer)
            { TryUseTool(network.LocalClientId, toolSeed.Value, product, origin, direction); return; }
            using (FastBufferWriter writer = new FastBufferWriter(ToolRequestSize, Allocator.Temp, -1))
            {
                int seed = toolSeed.Value; writer.WriteValueSafe(ref seed);
                ushort value = (ushort)product; writer.WriteValueSafe(ref value);
                writer.WriteValueSafe(ref origin); writer.WriteValueSafe(ref direction);
                messenger.SendNamedMessage(ToolRequest, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableFragmentedSequenced);
            }
        }

        /// <summary>
        /// Only the exact payload length is checked here. All other checks happen in TryUseTool.
        /// </summary>
        private void ReceiveToolRequest(ulong client, FastBufferReader reader)
        {
            if (reader.Length - reader.Position != ToolRequestSize) return;
            reader.ReadValueSafe(out int seed); reader.ReadValueSafe(out ushort value);
            reader.ReadValueSafe(out Vector3 origin); reader.ReadValueSafe(out Vector3 direction);
            TryUseTool(client, seed, (ProductId)value, origin, direction);
        }

        /// <summary>
        /// Host only. It checks the round seed, product, connected client, caster ability, origin
        /// distance and direction length before anything is counted. The client's daily allowance
        /// is counted per player key and product.
        /// </summary>
        private void TryUseTool(ulong client, int seed, ProductId product, Vector3 origin, Vector3 direction)
        {
            Product item = Product.Find(product);
            if (!network.IsServer || !CanDrawOnMoon || round.randomMapSeed != seed ||
                !IsShopTool(item) || !network.ConnectedClients.ContainsKey(client) || !EnsureCampaign()) return;
            SetToolLanding(seed); PlayerControllerB player = PlayerFromClient(client);
            if (!CanCastShopAbility(player)) return;
            Vector3 offset = origin - player.transform.position;
            // With gravity active the origin must be within 2.8 m in any direction (2.8² = 7.84).
            // Otherwise it must be within 1.5 m horizontally (1.5² = 2.25) and 2.8 m vertically.
            bool startedNearPlayer = TryGetGravity(client, out _) ? offset.sqrMagnitude < 7.84f :
                Vector3.ProjectOnPlane(offset, Vector3.up).sqrMagnitude < 2.25f && Mathf.Abs(offset.y) < 2.8f;
            if (!startedNearPlayer || !(direction.sqrMagnitude > 0.94f) ||
                !(direction.sqrMagnitude < 1.06f)) return;
            string key = PlayerKey(player); if (key == null) return;
            // Grade 0 means the product's level for this campaign entry is not unlocked, so the
            // request is ignored.
            byte grade = item.LevelIn(campaign.Find(key)?.Active ?? 0);
            if (grade == 0) return;
            (string, ProductId) limit = (key, product);
            toolUses.TryGetValue(limit, out int used); int allowance = item.DailyUses(grade);
            // UsesLeft counts after this use: allowance 3 with 1 used gives 1. 255 marks that none
            // are left.
            ToolCast cast = new ToolCast { Product = product, Caster = client, Grade = grade,
                Time = network.ServerTime.Time, Start = origin,
                UsesLeft = used >= allowance ? (byte)255 : (byte)(allowance - used - 1) };
            if (cast.UsesLeft == 255) { SendTool(client, cast); return; }
            int strength = item.Strength(grade);
            direction.Normalize();
            if (product == ProductId.Soda && !TryPlaceDecoy(player, direction, ref cast))
                cast.Outcome = ToolOutcome.NoSodaLanding;
            if (product == ProductId.Bandages && !TryFindScrapToPull(player, strength, ref cast))
                cast.Outcome = ToolOutcome.NoLooseScrap;
            if (product == ProductId.Gloves)
            {
                direction = Vector3.ProjectOnPlane(direction, Vector3.up);
                // A near-vertical dodge is dropped silently. So is a second Gloves cast within
                // 0.26 s of an existing one by the same caster.
                if (direction.sqrMagnitude < 0.8f ||
                    toolEffects.Exists(effect => effect.Cast.Product == ProductId.Gloves &&
                    effect.Cast.Caster == client && cast.Time < effect.Cast.Time + 0.26f))
                    return;
                cast.Start = player.transform.position;
                float allowedDistance = AvailableDodgeDistance(player, direction.normalized, strength);
                if (allowedDistance < 0.65f) cast.Outcome = ToolOutcome.BlockedDodge;
                cast.End = cast.Start + direction.normalized * allowedDistance;
            }
            if (product == ProductId.Batteries)
            {
                GrabbableObject held = player.currentlyHeldObjectServer;
                if (CanRecharge(held) && held.OwnerClientId == client)
                    cast.Target = held.NetworkObjectId;
                else cast.Outcome = ToolOutcome.InvalidBattery;
            }
            if (product == ProductId.Sparkling &&
                !TryMarkCreature(origin, direction, out cast.Target)) cast.Outcome = ToolOutcome.NoCreature;
            if (product == ProductId.Chips && TryGetGravity(client, out _))
                cast.Outcome = ToolOutcome.AlreadyGripping;
            // A failed outcome is reported only to the caster and returns before toolUses is
            // incremented, so it uses no charge.
            if (cast.Outcome != ToolOutcome.None) { SendTool(client, cast); return; }
            toolUses[limit] = used + 1;
            // These casts affect only the caster's client and are sent to the caster alone; all
            // others go to every client.
            if (product == ProductId.Gum || product == ProductId.Batteries ||
                product == ProductId.Insoles || (product == ProductId.Sparkling && grade == 1))
            { SendTool(client, cast); return; }
            BroadcastTool(cast);
        }

        private void BroadcastTool(ToolCast cast)
        {
            // The host's own id is in the list, so SendTool applies the cast locally for it.
            foreach (ulong client in network.ConnectedClientsIds) SendTool(client, cast);
        }

        /// <summary>
        /// The local client applies the cast directly. The write order must match ReceiveShopTool's
        /// reads and ToolCastSize.
        /// </summary>
        private void SendTool(ulong client, ToolCast cast)
        {
            if (client == network.LocalClientId) { ApplyTool(cast); return; }
            using (FastBufferWriter writer = new FastBufferWriter(ToolCastSize, Allocator.Temp, -1))
            {
                int seed = toolSeed.Value; writer.WriteValueSafe(ref seed);
                ushort product = (ushort)cast.Product; writer.WriteValueSafe(ref product);
                writer.WriteValueSafe(ref cast.Start); writer.WriteValueSafe(ref cast.End);
                writer.WriteValueSafe(ref cast.Impact); writer.WriteValueSafe(ref cast.Rest);
                writer.WriteValueSafe(ref cast.ImpactAt); writer.WriteValueSafe(ref cast.Caster);
                writer.WriteValueSafe(ref cast.Target); writer.WriteValueSafe(ref cast.Time);
                writer.WriteValueSafe(ref cast.Grade); writer.WriteValueSafe(ref cast.UsesLeft);
                byte outcome = (byte)cast.Outcome; writer.WriteValueSafe(ref outcome);
                messenger.SendNamedMessage(ToolCastMessage, client, writer, NetworkDelivery.ReliableFragmentedSequenced);
            }
        }

        private void ReceiveShopTool(ulong client, FastBufferReader reader)
        {
            // Accepted only from the server, on a moon, and at the exact size. The product must
            // also be a shop tool, the seed must match this round, and the grade must be valid for
            // the item.
            if (client != NetworkManager.ServerClientId || !CanDrawOnMoon || reader.Length - reader.Position != ToolCastSize) return;
            reader.ReadValueSafe(out int seed); reader.ReadValueSafe(out ushort value);
            Product item = Product.Find((ProductId)value); if (seed != round.randomMapSeed || !IsShopTool(item)) return;
            SetToolLanding(seed); ToolCast cast = new ToolCast { Product = (ProductId)value };
            reader.ReadValueSafe(out cast.Start); reader.ReadValueSafe(out cast.End);
            reader.ReadValueSafe(out cast.Impact); reader.ReadValueSafe(out cast.Rest);
            reader.ReadValueSafe(out cast.ImpactAt); reader.ReadValueSafe(out cast.Caster);
            reader.ReadValueSafe(out cast.Target); reader.ReadValueSafe(out cast.Time);
            reader.ReadValueSafe(out cast.Grade); reader.ReadValueSafe(out cast.UsesLeft);
            reader.ReadValueSafe(out byte outcome); cast.Outcome = (ToolOutcome)outcome;
            if (item.ValidLevel(cast.Grade)) ApplyTool(cast);
        }

        /// <summary>
        /// The caster gets a tip showing either the failure reason or the uses left. Failed or
        /// exhausted casts stop before any effect. Gum, Chips and Sparkling add strength as seconds
        /// to the cast's server time. Insoles queue √strength, so 4 queues 2. Energy and HotDog act
        /// only on the caster's own client. Products without a case become ToolEffects updated by
        /// UpdateShopTools.
        /// </summary>
        private void ApplyTool(ToolCast cast)
        {
            Product item = Product.Find(cast.Product);
            if (cast.Caster == network.LocalClientId && HUDManager.Instance)
            {
                HUDManager manager = HUDManager.Instance;
                string heading = item.Name;
                string text = cast.Outcome == ToolOutcome.NoLooseScrap ?
                    ShopLanguage.T("There is no loose scrap nearby.") :
                    cast.Outcome == ToolOutcome.InvalidBattery ?
                    ShopLanguage.T("Hold a battery-powered item.") :
                    cast.Outcome == ToolOutcome.NoCreature ?
                    ShopLanguage.T("Aim at a creature within 10 m with a clear path.") :
                    cast.Outcome == ToolOutcome.AlreadyGripping ?
                    ShopLanguage.T("Gravi-Chips are still active.") :
                    cast.Outcome == ToolOutcome.BlockedDodge ?
                    ShopLanguage.T("There is no room to dodge that way.") :
                    cast.Outcome == ToolOutcome.NoSodaLanding ?
                    ShopLanguage.T("There is nowhere for the can to land.") :
                    cast.UsesLeft == 255 ? ShopLanguage.T("You have no uses left today.") :
                    string.Format(ShopLanguage.Culture, ShopLanguage.T("Uses left today: {0}."), cast.UsesLeft);
                manager.DisplayTip(heading, text, false, false, "LC_Tip1");
            }
            if (cast.Outcome != ToolOutcome.None || cast.UsesLeft == 255) return;
            int strength = item.Strength(cast.Grade);
            switch (cast.Product)
            {
            case ProductId.Gum: scanVisionUntil = cast.Time + strength; break;
            case ProductId.Batteries: RechargeItem(cast.Target, strength); break;
            case ProductId.Energy: if (cast.Caster == network.LocalClientId) RefillStamina(strength); break;
            case ProductId.HotDog: if (cast.Caster == network.LocalClientId) EatHotDog(strength); break;
            case ProductId.Insoles: poweredJumps.Enqueue(Mathf.Sqrt(strength)); break;
            case ProductId.Chips: BeginGravity(cast.Caster, cast.Time + strength); break;
            case ProductId.Sparkling: MarkCreature(cast.Target, cast.Time + strength); break;
            default: toolEffects.Add(new ToolEffect { Cast = cast }); break;
            }
            PlayProductUse(cast);
        }

        /// <summary>
        /// An empty toolSeed never equals an int, so the first call always clears and sets it.
        /// </summary>
        private void SetToolLanding(int seed)
        {
            if (toolSeed == seed) return;
            ClearShopTools(); toolSeed = seed;
        }

        /// <summary>
        /// Each active effect is finished before the list is cleared. Use counts, jumps, gravity,
        /// markers and scan vision are also reset, so allowances start fresh with each new seed.
        /// </summary>
        private void ClearShopTools()
        {
            foreach (ToolEffect effect in toolEffects) FinishTool(effect);
            toolEffects.Clear(); ClearCrewPoses(); toolUses.Clear(); poweredJumps.Clear();
            activeJumpMultiplier = 1f; ClearHotDog(LocalPlayer); ClearGravity(); toolMarkers.Clear();
            toolSeed = null; scanVisionUntil = 0d; StopScannerVision();
        }

        /// <summary>
        /// Room, collider and default layers plus the chalk surface layers, with the props layer
        /// removed.
        /// </summary>
        private int ToolGeometry => (round.collidersAndRoomMaskAndDefault | ChalkSurfaceLayers) &
            ~PropsLayer;
    }
}
