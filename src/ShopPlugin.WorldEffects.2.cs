/*
 * Runs several in-world shop effects: a textured chalk arrow quad, glow lights on players from
 * their candy grade, hiding in the dumpster, and a frost breath that freezes players and enemies.
 * Dumpster and frost are server-authoritative. Clients send small named messages (the visit
 * number, or the map seed), and the server checks them and updates binPending/binOccupant or
 * frostTargets and frostUses. It then sends status, frost target or frost cast messages back out.
 * Frost state is tied to one map seed through SetFrostLanding, and a new seed discards all of it.
 * Local players are pinned in the dumpster from the player numbers carried in status.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.HighDefinition;

namespace ZabkowySklep
{
    public sealed partial class ShopPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Builds the shared chalk quad, 0.86 units on a side and centred on the origin in the XY
        /// plane, plus its material; DisposeChalk is what destroys these shared assets.
        /// </summary>
        private void CreateChalkAppearance()
        {
            chalkMesh = new Mesh { name = "Trail Mix arrow" };
            chalkMesh.vertices = new[]
            {
                new Vector3(-.43f, -.43f, 0), new Vector3(.43f, -.43f, 0),
                new Vector3(-.43f, .43f, 0), new Vector3(.43f, .43f, 0)
            };
            chalkMesh.uv = new[] { Vector2.zero, Vector2.right, Vector2.up, Vector2.one };
            // Both triangles wind clockwise when seen looking along +Z, which Unity renders as the
            // front face; reversing the order would flip which side is visible.
            chalkMesh.triangles = new[] { 0, 2, 1, 1, 2, 3 };
            chalkMesh.RecalculateNormals();

            chalkTexture = ShopView.LoadGraphicTexture("strzalka_kredkowa");
            var shader = Shader.Find("HDRP/Unlit");
            // When the HDRP unlit shader is absent, a plain transparent material with only the
            // main texture is used, and every HDRP-specific setting below is skipped by the early
            // return.
            if (!shader)
            {
                chalkMaterial = new Material(Shader.Find("Unlit/Transparent")) { mainTexture = chalkTexture };
                return;
            }
            chalkMaterial = new Material(shader) { name = "Luminous crayon wax" };
            chalkMaterial.SetTexture("_UnlitColorMap", chalkTexture);
            chalkMaterial.SetTexture("_EmissiveColorMap", chalkTexture);
            chalkMaterial.SetColor("_UnlitColor", new Color(.58f, .58f, .58f, 1));
            chalkMaterial.SetColor("_EmissiveColor", new Color(.26f, .22f, .14f, 1));
            chalkMaterial.SetFloat("_EmissiveExposureWeight", 0);
            chalkMaterial.SetFloat("_EnableFogOnTransparent", 0);
            // Surface type true makes the material transparent. Alpha clipping at 0.12 discards
            // nearly empty texels. ValidateMaterial must come last so HDRP rebuilds keywords from
            // all the properties set above.
            HDMaterial.SetSurfaceType(chalkMaterial, true);
            HDMaterial.SetAlphaClipping(chalkMaterial, true);
            HDMaterial.SetAlphaCutoff(chalkMaterial, .12f);
            HDMaterial.ValidateMaterial(chalkMaterial);
        }

        /// <summary>
        /// Removes placed chalk and resets its history and per-user use counts, but keeps the
        /// shared mesh, material and texture so chalk can still be placed afterwards.
        /// </summary>
        private void ClearChalk()
        {
            CancelChalkPreview();
            foreach (var chalk in chalkObjects.Values)
            {
                // The Unity null check skips chalk objects that were already destroyed, for
                // example along with their scene.
                if (chalk) Destroy(chalk);
            }
            chalkObjects.Clear();
            chalkHistory.Clear();
            chalkUses.Clear();
        }

        /// <summary>
        /// Full teardown: the same clearing as ClearChalk, then the preview and the shared
        /// rendering assets built by CreateChalkAppearance.
        /// </summary>
        private void DisposeChalk()
        {
            ClearChalk();
            if (chalkPreview) Destroy(chalkPreview);
            if (chalkPreviewMaterial) Destroy(chalkPreviewMaterial);
            if (chalkMesh) Destroy(chalkMesh);
            if (chalkMaterial) Destroy(chalkMaterial);
            if (chalkTexture) Destroy(chalkTexture);
        }

        /// <summary>
        /// Gives each player a point light sized by their glow grade. A grade of 0 only disables an
        /// existing light, which stays in candyLights and is reused when the grade returns.
        /// </summary>
        private void UpdateCandyLights()
        {
            if (round.allPlayerScripts == null) return;
            var candy = Product.Find(ProductId.Candy);
            foreach (var player in round.allPlayerScripts)
            {
                if (!player) continue;
                byte grade = status.Glow.GradeFor(player);
                // The grade is forced to 0 for dead or uncontrolled players, for the player hiding
                // in the dumpster, without a level or on a level without time, and during ship
                // phase or departure.
                if (player.isPlayerDead || !player.isPlayerControlled || PlayerNumber(player) == status.BinOccupant
                    || !round.currentLevel || !round.currentLevel.planetHasTime
                    || round.inShipPhase || round.shipIsLeaving) grade = 0;
                candyLights.TryGetValue(player, out Light existing);
                if (grade == 0)
                {
                    if (existing) existing.enabled = false;
                    continue;
                }
                // The light is created lazily, parented to the player 1.05 units up, with no
                // shadows and no volumetric contribution.
                if (!existing)
                {
                    var lightObject = new GameObject("Glow Drops light");
                    lightObject.transform.SetParent(player.transform, false);
                    lightObject.transform.localPosition = new Vector3(0, 1.05f, 0);
                    existing = lightObject.AddComponent<Light>();
                    existing.type = LightType.Point;
                    existing.color = new Color(.78f, .98f, .68f);
                    existing.shadows = LightShadows.None;
                    var data = lightObject.AddComponent<HDAdditionalLightData>();
                    data.volumetricDimmer = 0;
                    candyLights[player] = existing;
                }
                var hd = existing.GetComponent<HDAdditionalLightData>();
                float range = candy.Strength(grade, false);
                // Range and intensity go through the HDRP setters only when they differ from the
                // current values; intensity is also reset when the unit is not lumens.
                if (!Mathf.Approximately(existing.range, range)) hd.SetRange(range);
                float intensity = candy.Strength(grade, true);
                if (hd.lightUnit != LightUnit.Lumen || !Mathf.Approximately(hd.intensity, intensity))
                    hd.SetIntensity(intensity, LightUnit.Lumen);
                existing.enabled = true;
            }
        }

        /// <summary>
        /// Resets glow grades and destroys each light's whole GameObject, so the HDRP light data
        /// goes with it.
        /// </summary>
        private void ClearCrewPerks()
        {
            glowGrades = default;
            foreach (var light in candyLights.Values) if (light) Destroy(light.gameObject);
            candyLights.Clear();
        }

        /// <summary>
        /// Maps client ids 0 to 63 onto numbers 1 to 64, with 0 meaning no valid player; client id
        /// 5 gives 6. These are the numbers compared with status.BinPending and status.BinOccupant.
        /// </summary>
        private static byte PlayerNumber(PlayerControllerB player)
        {
            return player && player.playerClientId < 64ul ? (byte)(player.playerClientId + 1) : (byte)0;
        }

        /// <summary>
        /// Sends at most one toggle per frame. A second call in the same frame would toggle
        /// straight back, so it is dropped. The host applies the toggle directly, while a client
        /// sends its visit number to the server.
        /// </summary>
        internal void RequestDumpster()
        {
            if (messenger == null || !status.HasShop || shop == null || !network || dumpsterRequestFrame == Time.frameCount) return;
            dumpsterRequestFrame = Time.frameCount;
            if (network.IsServer)
            {
                ToggleDumpster(network.LocalClientId, status.Visit);
                return;
            }
            using (var writer = new Unity.Netcode.FastBufferWriter(sizeof(uint), Unity.Collections.Allocator.Temp))
            {
                writer.WriteValueSafe(status.Visit);
                messenger.SendNamedMessage(DumpsterMessage, NetworkManager.ServerClientId, writer);
            }
        }

        /// <summary>
        /// The payload must be exactly one uint; anything else is ignored.
        /// </summary>
        private void ReceiveDumpster(ulong client, Unity.Netcode.FastBufferReader reader)
        {
            if (reader.Length - reader.Position != sizeof(uint)) return;
            reader.ReadValueSafe(out uint visit);
            ToggleDumpster(client, visit);
        }

        /// <summary>
        /// A player can hide only with a valid number, when alive, controlled, not busy, outside
        /// the ship room and within about 2.28 units (sqrt 5.2) of the dumpster's inside point.
        /// </summary>
        private bool CanHide(PlayerControllerB player)
        {
            return player && PlayerNumber(player) != 0 && player.isPlayerControlled && !player.isPlayerDead
                && !player.inSpecialInteractAnimation && !player.inTerminalMenu && !player.isInHangarShipRoom
                && (player.transform.position - shop.DumpsterInside).sqrMagnitude <= 5.2f;
        }

        /// <summary>
        /// Server-side toggle. A visit number that is not the current shopVisit marks a stale
        /// request, which is dropped. An occupant leaves and a pending player cancels; otherwise a
        /// player may start hiding only when the bin is free and nobody is pending. Entry completes
        /// 3 seconds later in PollDumpster.
        /// </summary>
        private void ToggleDumpster(ulong client, uint visit)
        {
            if (!network.IsServer || visit != shopVisit || !HasLanded || !IsCompany(round) || shop == null || !network.ConnectedClients.ContainsKey(client)) return;
            var player = PlayerFromClient(client);
            if (!player) return;
            if (binOccupant == player) binOccupant = null;
            else if (binPending == player) binPending = null;
            else if (!binOccupant && !binPending && CanHide(player))
            {
                binPending = player;
                binReadyAt = Time.unscaledTime + 3f;
            }
            // Status is sent on every accepted request, even one that changed nothing.
            SendChangedStatus();
        }

        /// <summary>
        /// Moves the bin state forward on the server. A request at t=10 is ready at 13 and is
        /// promoted on the first poll at or after 13, with a grace period until 14.4.
        /// </summary>
        private void PollDumpster()
        {
            if (shop == null || !HasLanded || !IsCompany(round))
            {
                binPending = null;
                binOccupant = null;
                return;
            }
            if (binOccupant)
            {
                // The distance check waits for the entry grace period, so the teleport into the
                // bin can land before the occupant is judged to have walked away.
                if (!binOccupant.isPlayerControlled || binOccupant.isPlayerDead
                    || !network.ConnectedClients.ContainsKey(binOccupant.actualClientId)
                    || (Time.unscaledTime > binEntryGrace && (binOccupant.transform.position - shop.DumpsterInside).sqrMagnitude > 5.2f))
                    binOccupant = null;
            }
            if (!binPending) return;
            if (!CanHide(binPending) || !network.ConnectedClients.ContainsKey(binPending.actualClientId))
            {
                binPending = null;
                return;
            }
            // Promotion also clears pending, so the bin holds at most one pending or occupying
            // player.
            if (Time.unscaledTime >= binReadyAt)
            {
                binOccupant = binPending;
                binEntryGrace = Time.unscaledTime + 1.4f;
                binPending = null;
            }
        }

        /// <summary>
        /// Client-side view of the bin state held in status. It draws the dumpster's appearance,
        /// handles the E key, times the climb-in bar and pins the local player while they occupy
        /// the bin.
        /// </summary>
        private void UpdateDumpsterLocal()
        {
            shop?.UpdateDumpsterAppearance(status);
            var player = LocalPlayer;
            byte number = PlayerNumber(player);
            if (number != 0 && Keyboard.current != null && Keyboard.current.eKey.wasPressedThisFrame)
                HandleDumpsterInteract(player);

            // localHidingSince is -1 whenever the local player is not pending, and is set once
            // when pending starts, so the progress bar measures from that moment.
            if (number != 0 && status.BinPending == number)
            {
                if (localHidingSince < 0) localHidingSince = Time.unscaledTime;
            }
            else localHidingSince = -1;

            if (shop != null && number != 0 && status.BinOccupant == number && player.IsOwner && !player.isPlayerDead)
            {
                // On later frames the player is pulled back to hiddenAt horizontally once drift
                // exceeds about 0.089 units (squared 0.008). The height is left free.
                if (hiddenLocal == player)
                {
                    player.disableMoveInput = true;
                    var held = player.transform.position;
                    if (new Vector2(held.x - hiddenAt.x, held.z - hiddenAt.z).sqrMagnitude > .004f * 2)
                        player.transform.position = new Vector3(hiddenAt.x, held.y, hiddenAt.z);
                }
                else
                {
                    // First frame as occupant: any earlier hidden state is released, exit data and
                    // the prior move and crouch state are saved, and the player is crouched and
                    // teleported inside.
                    ReleaseDumpsterLocal(true);
                    hiddenLocal = player;
                    hiddenAt = shop.DumpsterInside;
                    hiddenExit = shop.DumpsterExit;
                    previousMoveInput = player.disableMoveInput;
                    previousCrouch = player.isCrouching;
                    foreach (var collider in shop.DumpsterModel.GetComponentsInChildren<BoxCollider>())
                    {
                        // The floor stays solid so the player can stand on it. Pairs that are
                        // already ignored are skipped, so release only re-enables collisions this
                        // code disabled.
                        if (collider.gameObject.name == "Dumpster floor" || Physics.GetIgnoreCollision(player.thisController, collider)) continue;
                        Physics.IgnoreCollision(player.thisController, collider);
                        ignoredBinColliders.Add(collider);
                    }
                    player.Crouch(true);
                    player.TeleportPlayer(hiddenAt, true, 90f, false, true);
                    player.disableMoveInput = true;
                }
                return;
            }
            ReleaseDumpsterLocal(true);
        }

        /// <summary>
        /// Undoes local hiding. It runs every frame while not hidden, and does nothing more than
        /// clear an empty list when hiddenLocal is null.
        /// </summary>
        private void ReleaseDumpsterLocal(bool moveOut)
        {
            var player = hiddenLocal;
            hiddenLocal = null;
            if (player && player.thisController)
                foreach (var collider in ignoredBinColliders)
                    if (collider) Physics.IgnoreCollision(player.thisController, collider, false);
            ignoredBinColliders.Clear();
            if (!player) return;
            player.disableMoveInput = previousMoveInput;
            // Without moveOut, or for a dead or non-owned player, only collisions and move input
            // are restored; position and crouch stay as they are.
            if (!moveOut || player.isPlayerDead || !player.IsOwner) return;
            // The player is moved to the exit only while still within about 1.48 units (sqrt 2.2)
            // of the inside point, so someone already outside is not pulled back.
            if ((player.transform.position - hiddenAt).sqrMagnitude < 2.2f)
                player.TeleportPlayer(hiddenExit, true, 90f, false, true);
            player.Crouch(previousCrouch);
        }

        /// <summary>
        /// Clears both server and local bin state. Setting the request frame to -1 lets the next
        /// request through regardless of the current frame.
        /// </summary>
        private void ResetDumpster(bool moveOut)
        {
            binPending = null;
            binOccupant = null;
            localHidingSince = -1;
            dumpsterRequestFrame = -1;
            ReleaseDumpsterLocal(moveOut);
        }

        internal bool IsLocalDumpsterOccupant(PlayerControllerB player) => player && player == hiddenLocal;

        /// <summary>
        /// Handles E only for the local player who is currently pending or occupying, so it can
        /// cancel or exit but never starts a hide. It returns true when the press was used.
        /// </summary>
        internal bool HandleDumpsterInteract(PlayerControllerB player)
        {
            byte number = PlayerNumber(player);
            if (player != LocalPlayer || number == 0 || player.isTypingChat
                || (player.quickMenuManager && player.quickMenuManager.isMenuOpen)
                || (number != status.BinPending && number != status.BinOccupant)) return false;
            RequestDumpster();
            return true;
        }

        /// <summary>
        /// Centred 310 by 42 box at 64% of screen height. While pending, a bar fills over the same
        /// 3 seconds used for binReadyAt; 1.5 seconds in it is (310-18)*0.5 = 146 pixels wide.
        /// </summary>
        private void DrawDumpster()
        {
            if (localHidingSince < 0 && !hiddenLocal) return;
            var at = new Rect((Screen.width - 310) / 2f, Screen.height * .64f, 310, 42);
            GUI.Box(at, hiddenLocal ? ShopLanguage.T("Inside the dumpster   [E] Exit") : ShopLanguage.T("Climbing in   [E] Cancel"));
            if (localHidingSince < 0) return;
            float progress = Mathf.Clamp01((Time.unscaledTime - localHidingSince) / 3f);
            var color = GUI.color;
            GUI.color = new Color(.53f, .83f, .37f);
            GUI.DrawTexture(new Rect(at.x + 9, at.yMax - 11, (at.width - 18) * progress, 5), Texture2D.whiteTexture);
            GUI.color = color;
        }

        /// <summary>
        /// When drawing on the moon is not possible, frost state is cleared once, with a non-null
        /// frostSeed serving as the flag.
        /// </summary>
        private void UpdateFrost()
        {
            if (!CanDrawOnMoon)
            {
                if (frostSeed != null) ClearFrost();
                return;
            }
            SetFrostLanding(round.randomMapSeed);
            double now = network.ServerTime.Time;
            // Expired targets, and those whose Tick returns true, are only collected here and
            // removed afterwards, because removing entries while enumerating the dictionary would
            // throw.
            foreach (var item in frostTargets)
                if (now >= item.Value.Until || item.Value.Tick(network, item.Key)) thawedTargets.Add(item.Key);
            foreach (var id in thawedTargets) { frostTargets[id].Release(); frostTargets.Remove(id); }
            thawedTargets.Clear();
        }

        /// <summary>
        /// Needs frostSeed to be set by SetFrostLanding. The host runs the cast directly, while a
        /// client sends its seed for the server to check against the current map.
        /// </summary>
        private void UseFrost()
        {
            if (network.IsServer) { TryBreatheIce(network.LocalClientId, frostSeed.Value); return; }
            using (var writer = new Unity.Netcode.FastBufferWriter(sizeof(int), Unity.Collections.Allocator.Temp))
            {
                int local = frostSeed.Value;
                writer.WriteValueSafe(local);
                messenger.SendNamedMessage(FrostRequest, NetworkManager.ServerClientId, writer);
            }
        }

        /// <summary>
        /// Aims from the head, or from a body point 1.9 units up (1.15 crouching) when no head
        /// exists. The origin is shifted 0.09 down and 0.18 forward in body space, and the ray
        /// follows the body's forward direction.
        /// </summary>
        private static Ray FrostPose(PlayerControllerB caster, out Transform anchor)
        {
            Transform body = caster.thisPlayerBody ? caster.thisPlayerBody : caster.transform;
            Transform head = caster.playerGlobalHead ? caster.playerGlobalHead : caster.headCostumeContainer;
            anchor = head ? head : body;
            var origin = (head
                ? head.position
                : body.TransformPoint(Vector3.up * (caster.isCrouching ? 1.15f : 1.9f)))
                + body.TransformVector(new Vector3(0, -0.09f, 0.18f));
            return new Ray(origin, body.forward);
        }

        /// <summary>
        /// Also rejects frozen players, so a frozen player cannot cast.
        /// </summary>
        private bool CanCastShopAbility(PlayerControllerB player)
        {
            return player && player.isPlayerControlled && !player.isPlayerDead && !player.inTerminalMenu
                && !player.inSpecialInteractAnimation && !player.isInHangarShipRoom && !IsFrozen(player);
        }

        private void ReceiveFrostRequest(ulong client, Unity.Netcode.FastBufferReader reader)
        {
            if (reader.Length - reader.Position != sizeof(int)) return;
            reader.ReadValueSafe(out int seed);
            TryBreatheIce(client, seed);
        }

        /// <summary>
        /// Server-side cast. The seed must match the current map and the client must be connected.
        /// A limit of 0 means no uses at this product level, and the request is dropped without
        /// reply; at the limit the caster alone gets result 0.
        /// </summary>
        private void TryBreatheIce(ulong client, int seed)
        {
            if (!network.IsServer || !CanDrawOnMoon || seed != round.randomMapSeed || !network.ConnectedClients.ContainsKey(client) || !EnsureCampaign()) return;
            SetFrostLanding(seed);
            var caster = PlayerFromClient(client);
            if (!CanCastShopAbility(caster)) return;
            string key = PlayerKey(caster);
            if (key == null) return;
            var product = Product.Find(ProductId.IceCream);
            ulong active = campaign.Find(key)?.Active ?? 0;
            int limit = product.DailyUses(product.LevelIn(active));
            if (limit == 0) return;
            frostUses.TryGetValue(key, out int used);
            if (used >= limit)
            {
                SendFrostCast(client, client, 0, default, Quaternion.identity);
                return;
            }
            var pose = FrostPose(caster, out Transform anchor);
            var start = pose.origin;
            var body = caster.thisPlayerBody ? caster.thisPlayerBody : caster.transform;
            var rotation = body.rotation;
            // For a remote caster with a tilted gravity pose, the mouth offset is taken into body
            // space through the inverse body rotation, then rotated by the pose.
            if (caster != LocalPlayer && TryGetGravity(client, out var run) && run.RemoteTilt)
            {
                rotation = run.Pose;
                start = body.position + rotation * (Quaternion.Inverse(body.rotation) * (start - body.position));
            }
            var area = new FrostArea(body.position, rotation, 5f, FrostEndRadius);
            // Colliders found in the area box, triggers included, are handed to the player and
            // enemy hit tests.
            var ground = new HashSet<Collider>(Physics.OverlapBox(area.Center, area.HalfSize, area.Rotation, Physics.AllLayers, QueryTriggerInteraction.Collide));
            // The use is counted before anything is frozen. The freeze ends StrengthIn seconds
            // after the current server time.
            frostUses[key] = ++used;
            double until = network.ServerTime.Time + product.StrengthIn(active, false);
            foreach (var player in round.allPlayerScripts)
            {
                if (!player || player == caster || !player.isPlayerControlled || player.isPlayerDead
                    || !player.IsSpawned || !FrostAreaHitsPlayer(area, start, ground, player)) continue;
                Freeze(player, until);
            }
            foreach (var enemy in FindObjectsByType<EnemyAI>(FindObjectsSortMode.None))
            {
                if (!enemy.IsSpawned || enemy.isEnemyDead || !EnemyInFrostArea(area, start, ground, enemy)) continue;
                Freeze(enemy, until);
            }
            ShowFrostBreath(anchor, start, area.Rotation);
            // The server's own client is skipped unless it is the caster, since it already showed
            // the breath above. The caster gets remaining+1 and the others get 255: limit 3 with
            // used 1 sends 3, displayed as 2 left.
            foreach (ulong player in network.ConnectedClientsIds)
                if (player != network.LocalClientId || player == client)
                    SendFrostCast(player, client, player == client ? limit - used + 1 : 255, start, area.Rotation);
        }

        /// <summary>
        /// A point counts as reached when it lies inside the area and the line from the start is
        /// either clear or first hits the target or one of its children.
        /// </summary>
        private bool ClearFrostPath(FrostArea area, Vector3 start, Vector3 end, Transform target)
        {
            return area.Contains(end) && (!Physics.Linecast(start, end, out var hit,
                round.collidersAndRoomMaskAndDefault | ChalkSurfaceLayers, QueryTriggerInteraction.Ignore)
                || hit.transform == target || hit.transform.IsChildOf(target));
        }

        /// <summary>
        /// The freeze is forwarded to the other clients only when ApplyFrost actually extended it.
        /// </summary>
        private void Freeze(NetworkBehaviour target, double until)
        {
            ulong id = target.NetworkObjectId;
            if (!ApplyFrost(id, until)) return;
            foreach (ulong player in network.ConnectedClientsIds)
                if (player != network.LocalClientId) SendFrostTarget(player, id, until);
        }

        /// <summary>
        /// Freezes only ever extend. A time already past, or one no later than the current end, is
        /// ignored, and an accepted end is applied at once with Tick.
        /// </summary>
        private bool ApplyFrost(ulong id, double until)
        {
            if (until <= network.ServerTime.Time) return false;
            if (!frostTargets.TryGetValue(id, out var state)) frostTargets.Add(id, state = new FrostTarget(this));
            if (until <= state.Until) return false;
            state.Until = until;
            state.Tick(network, id);
            return true;
        }

        /// <summary>
        /// Counts a target as frozen only while it is spawned, drawing on the moon is possible and
        /// its recorded end is still ahead of server time.
        /// </summary>
        internal bool IsFrozen(NetworkBehaviour target)
        {
            return target && target.IsSpawned && CanDrawOnMoon && network
                && frostTargets.TryGetValue(target.NetworkObjectId, out var state) && state.Until > network.ServerTime.Time;
        }

        /// <summary>
        /// Sends every still-active freeze to one client, but only while frost state belongs to the
        /// current map seed.
        /// </summary>
        private void SendActiveFrost(ulong client)
        {
            if (frostSeed != round.randomMapSeed) return;
            foreach (var item in frostTargets)
                if (item.Value.Until > network.ServerTime.Time) SendFrostTarget(client, item.Key, item.Value.Until);
        }

        /// <summary>
        /// Layout is seed, object id and end time, 20 bytes in all; receivers require exactly this
        /// length.
        /// </summary>
        private void SendFrostTarget(ulong client, ulong id, double until)
        {
            using (var writer = new Unity.Netcode.FastBufferWriter(sizeof(int) + sizeof(ulong) + sizeof(double), Unity.Collections.Allocator.Temp))
            {
                int value = frostSeed.Value;
                writer.WriteValueSafe(value);
                writer.WriteValueSafe(id);
                writer.WriteValueSafe(until);
                messenger.SendNamedMessage(FrostTargetMessage, client, writer);
            }
        }

        private void ReceiveFrostTarget(ulong client, Unity.Netcode.FastBufferReader reader)
        {
            // Only messages from the server with the exact size are accepted. A different seed is
            // dropped, and SetFrostLanding discards state left from an earlier landing.
            if (client != NetworkManager.ServerClientId || !CanDrawOnMoon || reader.Length - reader.Position != sizeof(int) + sizeof(ulong) + sizeof(double)) return;
            reader.ReadValueSafe(out int seed);
            reader.ReadValueSafe(out ulong id);
            reader.ReadValueSafe(out double until);
            if (seed != round.randomMapSeed) return;
            SetFrostLanding(seed);
            ApplyFrost(id, until);
        }

        /// <summary>
        /// Result byte: 0 means no uses left, n means n-1 uses left, 255 means show the breath
        /// only. The local shortcut shows only the result, because the breath is shown by
        /// TryBreatheIce.
        /// </summary>
        private void SendFrostCast(ulong client, ulong caster, int result, Vector3 start, Quaternion rotation)
        {
            if (client == network.LocalClientId) { ShowFrostResult(result); return; }
            using (var writer = new Unity.Netcode.FastBufferWriter(FrostCastSize, Unity.Collections.Allocator.Temp))
            {
                int seed = frostSeed.Value;
                writer.WriteValueSafe(seed);
                writer.WriteValueSafe(caster);
                byte visual = (byte)result;
                writer.WriteValueSafe(visual);
                writer.WriteValueSafe(start);
                writer.WriteValueSafe(rotation);
                messenger.SendNamedMessage(FrostCastMessage, client, writer);
            }
        }

        private void ReceiveFrostCast(ulong client, Unity.Netcode.FastBufferReader reader)
        {
            if (client != NetworkManager.ServerClientId || !CanDrawOnMoon || reader.Length - reader.Position != FrostCastSize) return;
            reader.ReadValueSafe(out int seed);
            reader.ReadValueSafe(out ulong caster);
            reader.ReadValueSafe(out byte visual);
            reader.ReadValueSafe(out Vector3 start);
            reader.ReadValueSafe(out Quaternion rotation);
            if (seed != round.randomMapSeed) return;
            // Start and rotation come from the server; only the anchor is taken from the local
            // copy of the caster.
            if (visual != 0)
            {
                var player = PlayerFromClient(caster);
                if (player != null && player) { FrostPose(player, out var anchor); ShowFrostBreath(anchor, start, rotation); }
            }
            if (visual != 255) ShowFrostResult(visual);
        }

        /// <summary>
        /// Result 0 shows the no-breaths tip; any other value shows result-1 uses left.
        /// </summary>
        private static void ShowFrostResult(int result)
        {
            if (HUDManager.Instance)
                HUDManager.Instance.DisplayTip(ShopLanguage.T("Frost breath"), result == 0
                    ? ShopLanguage.T("You have no frost breaths left today.")
                    : string.Format(ShopLanguage.Culture, ShopLanguage.T("Uses left today: {0}."), result - 1));
        }

        /// <summary>
        /// Any change of seed releases all frost targets, resets use counts and breaths, and then
        /// records the new seed.
        /// </summary>
        private void SetFrostLanding(int seed)
        {
            if (frostSeed == seed) return;
            ClearFrost();
            frostSeed = seed;
        }

        private void ClearFrost()
        {
            foreach (var state in frostTargets.Values) state.Release();
            frostTargets.Clear();
            thawedTargets.Clear();
            frostUses.Clear();
            ClearFrostBreaths();
            frostSeed = null;
        }

        /// <summary>
        /// The HDRP Lit material and its texture are built once, on first use, and shared by every
        /// coating. Null is returned when that shader is unavailable.
        /// </summary>
        internal FrostCoating CoatFrozenEnemy(EnemyAI enemy)
        {
            if (!frostCoatingMaterial)
            {
                var shader = Shader.Find("HDRP/Lit");
                if (!shader) return null;
                frostCoatingTexture = BuildFrostCoatingTexture();
                frostCoatingMaterial = new Material(shader) { name = "FrostBites frozen creature" };
                frostCoatingMaterial.SetColor("_BaseColor", new Color(.66f, .87f, 1));
                frostCoatingMaterial.SetTexture("_BaseColorMap", frostCoatingTexture);
                frostCoatingMaterial.SetFloat("_Smoothness", .76f);
                frostCoatingMaterial.SetFloat("_Metallic", .12f);
                frostCoatingMaterial.SetColor("_EmissiveColor", new Color(.035f, .15f, .22f));
                frostCoatingMaterial.SetFloat("_EmissiveExposureWeight", 0);
                HDMaterial.ValidateMaterial(frostCoatingMaterial);
            }
            return new FrostCoating(enemy, frostCoatingMaterial);
        }
    }
}
