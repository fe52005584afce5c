/*
 * Manages the shop's in-world effects: chalk arrows, glow candy lights, dumpster hiding and the
 * freezing breath. Chalk marks are kept by Id in chalkObjects, and ClearChalk or SetChalkLanding
 * wipe them when the landing seed changes. Dumpster hiding runs as a request and response. A
 * client sends its visit snapshot, ToggleDumpster on the server sets a pending player, and
 * PollDumpster promotes that player to occupant after three seconds. Each machine then reads the
 * status bytes in UpdateDumpsterLocal to hide or release its own player. The frost breath takes a
 * similar route: a seed-stamped request reaches TryBreatheIce on the server, which freezes targets
 * and sends the target and cast messages back out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ZabkowySklep;

public sealed partial class ShopPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Draws each Id once and removes the arrow whose Id is exactly MaxVisibleMarks lower. When Ids
    /// arrive one after another, this caps the number of arrows shown. For example, if
    /// MaxVisibleMarks were 20, drawing Id 25 would remove Id 5.
    /// </summary>
    void DrawChalkMark(ChalkMark mark)
    {
        if (chalkObjects.ContainsKey(mark.Id)) return;
        // The entry is removed even if its GameObject is already destroyed; the `&& oldMark` only
        // guards the Destroy call.
        if (chalkObjects.Remove(mark.Id - MaxVisibleMarks, out GameObject oldMark) && oldMark)
            Destroy(oldMark);
        // The mesh and material are built on first use and shared by every arrow.
        if (!chalkMesh) CreateChalkAppearance();
        var arrow = CreateChalkArrow("Trail Mix arrow", chalkMaterial);
        PositionChalkArrow(arrow, mark.Position, mark.Normal, mark.Up);
        chalkObjects.Add(mark.Id, arrow);
    }

    void ShowChalkPreview(Vector3 position, Vector3 normal, Vector3 up)
    {
        if (!chalkMesh) CreateChalkAppearance();
        if (!chalkPreviewMaterial)
        {
            // The preview copies chalkMaterial, so the check above must run first. The copy is
            // made once and kept until DisposeChalk.
            chalkPreviewMaterial = new Material(chalkMaterial)
                { name = "Trail Mix preview material" };
            // The fallback Unlit/Transparent material has no such property, so there the preview
            // is as opaque as a placed mark.
            if (chalkPreviewMaterial.HasProperty("_UnlitColor"))
            {
                Color previewColor = chalkPreviewMaterial.GetColor("_UnlitColor");
                previewColor.a = 0.56f;
                chalkPreviewMaterial.SetColor("_UnlitColor", previewColor);
            }
        }

        // A single preview object is reused and only moved and re-shown on later calls.
        if (!chalkPreview) chalkPreview =
            CreateChalkArrow("Trail Mix preview", chalkPreviewMaterial);
        PositionChalkArrow(chalkPreview, position, normal, up);
        if (!chalkPreview.activeSelf) chalkPreview.SetActive(true);
    }

    void CancelChalkPreview()
    {
        aimingChalk = false;
        chalkAngle = 0f;
        // The preview is hidden rather than destroyed, so ShowChalkPreview can reuse it.
        if (chalkPreview && chalkPreview.activeSelf) chalkPreview.SetActive(false);
    }

    static void PositionChalkArrow(
        GameObject arrow,
        Vector3 position,
        Vector3 normal,
        Vector3 up)
    {
        // The arrow is lifted 0.015 units along the normal so it doesn't z-fight with the surface.
        // LookRotation(-normal, up) lays the quad flat, with its face turned out of the surface,
        // and `up` sets the way the arrow points.
        arrow.transform.SetPositionAndRotation(
            position + normal * 0.015f,
            Quaternion.LookRotation(-normal, up));
    }

    GameObject CreateChalkArrow(string name, Material material)
    {
        var arrow = new GameObject(name);
        // The mesh and material are shared, so destroying one arrow leaves them in place for the
        // others.
        arrow.AddComponent<MeshFilter>().sharedMesh = chalkMesh;
        var renderer = arrow.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        // No shadows, so the mark doesn't darken the floor it lies on.
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        return arrow;
    }

    void CreateChalkAppearance()
    {
        chalkMesh = new Mesh { name = "Trail Mix arrow" };
        // A 0.86-unit square centred on the origin in the XY plane. With winding 0,2,1 and 1,2,3,
        // its face normal points along -Z, which PositionChalkArrow turns to face outward.
        chalkMesh.vertices = new[] {
            new Vector3(-0.43f, -0.43f, 0f),
            new Vector3(0.43f, -0.43f, 0f),
            new Vector3(-0.43f, 0.43f, 0f),
            new Vector3(0.43f, 0.43f, 0f)
        };
        chalkMesh.uv = new[] { Vector2.zero, Vector2.right, Vector2.up, Vector2.one };
        chalkMesh.triangles = new[] { 0, 2, 1, 1, 2, 3 };
        chalkMesh.RecalculateNormals();
        // One texture feeds every arrow and is destroyed only in DisposeChalk.
        chalkTexture = ShopView.LoadGraphicTexture("strzalka_kredkowa");
        Shader unlit = Shader.Find("HDRP/Unlit");
        // Fallback only if the HDRP shader is absent.
        if (!unlit)
        {
            // The early return keeps the HDMaterial calls below from running on a material that
            // doesn't use an HDRP shader.
            chalkMaterial = new Material(Shader.Find("Unlit/Transparent"))
                { mainTexture = chalkTexture };
            return;
        }

        // The grey unlit colour dims the texture. Using the texture as the emissive map too makes
        // the glow follow the arrow's shape.
        chalkMaterial = new Material(unlit) { name = "Luminous crayon wax" };
        chalkMaterial.SetTexture("_UnlitColorMap", chalkTexture);
        chalkMaterial.SetTexture("_EmissiveColorMap", chalkTexture);
        chalkMaterial.SetColor(
            "_UnlitColor",
            new Color(0.58f, 0.58f, 0.58f, 1f));
        // Cues and trails are sustained markings. Pulsing or flickering them
        // makes navigation read like a warning light or terminal fault instead
        // of chalk left on the floor.
        chalkMaterial.SetColor(
            "_EmissiveColor",
            new Color(0.26f, 0.22f, 0.14f, 1f));
        // These textures are sRGB. Keep their authored brightness; exposure
        // compensation otherwise leaves HDRP reading darkened source pixels.
        chalkMaterial.SetFloat("_EmissiveExposureWeight", 0f);
        // Keeps fog from tinting the transparent mark.
        chalkMaterial.SetFloat("_EnableFogOnTransparent", 0f);
        // Transparent surface with a hard alpha clip, so the quad's corners stay hidden.
        HDMaterial.SetSurfaceType(chalkMaterial, true);
        HDMaterial.SetAlphaClipping(chalkMaterial, true);
        // Pixels with alpha below 0.12 are discarded.
        HDMaterial.SetAlphaCutoff(chalkMaterial, 0.12f);
        // HDRP must revalidate after the surface type and clipping change so its keywords and
        // passes match the new settings.
        HDMaterial.ValidateMaterial(chalkMaterial);
    }

    /// <summary>
    /// Removes placed marks and this landing's bookkeeping but keeps the mesh, materials and
    /// preview. Since nextChalkMark restarts at 0, chalkObjects must be emptied first, or
    /// DrawChalkMark would skip the reused Ids as duplicates.
    /// </summary>
    void ClearChalk()
    {
        CancelChalkPreview();
        foreach (var arrow in chalkObjects.Values) if (arrow) Destroy(arrow);
        chalkObjects.Clear();
        chalkHistory.Clear();
        chalkUses.Clear();
        nextChalkMark = 0;
    }

    void SetChalkLanding(int seed)
    {
        // Repeated calls with the same seed do nothing; a new seed wipes the previous landing's
        // marks.
        if (chalkSeed == seed) return;
        ClearChalk();
        chalkSeed = seed;
    }

    void DisposeChalk()
    {
        // Afterwards the fields hold destroyed objects, which test false, so the next draw or
        // preview rebuilds them.
        ClearChalk();
        if (chalkPreview) Destroy(chalkPreview);
        if (chalkPreviewMaterial) Destroy(chalkPreviewMaterial);
        if (chalkMesh) Destroy(chalkMesh);
        if (chalkMaterial) Destroy(chalkMaterial);
        if (chalkTexture) Destroy(chalkTexture);
    }

    /// <summary>
    /// Runs over every player each call. Lights are made lazily and switched off rather than
    /// destroyed at grade 0, so each player's light is reused.
    /// </summary>
    void UpdateCandyLights()
    {
        if (round.allPlayerScripts == null) return;
        Product candy = Product.Find(ProductId.Candy);
        foreach (PlayerControllerB player in round.allPlayerScripts)
        {
            if (!player) continue;
            byte level = status.Glow.GradeFor(player);
            // No light for dead, uncontrolled or hidden players.
            if (player.isPlayerDead || !player.isPlayerControlled
                || PlayerNumber(player) == status.BinOccupant || !CanUseShopAbilities)
                level = 0;
            // A player with no entry gets a null light, which is handled the same as a destroyed
            // one below.
            candyLights.TryGetValue(player, out Light light);
            if (level == 0)
            {
                if (light) light.enabled = false;
                continue;
            }

            if (!light)
            {
                var parent = new GameObject("Glow Drops light");
                // The light sits 1.05 units above the player's root and moves with them.
                parent.transform.SetParent(player.transform, false);
                parent.transform.localPosition = new Vector3(0f, 1.05f, 0f);
                light = parent.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = new Color(0.78f, 0.98f, 0.68f);
                light.shadows = LightShadows.None;
                // A volumetric dimmer of 0 keeps the light out of volumetric fog.
                parent.AddComponent<HDAdditionalLightData>().volumetricDimmer = 0f;
                candyLights[player] = light;
            }

            HDAdditionalLightData data = light.GetComponent<HDAdditionalLightData>();
            // The candy product's strength for this grade gives the range (false) and the lumen
            // intensity (true). Each is set only when it differs, so HDRP isn't pushed every
            // frame.
            float range = candy.Strength(level, false);
            if (!Mathf.Approximately(light.range, range)) data.SetRange(range);
            float intensity = candy.Strength(level, true);
            if (data.lightUnit != LightUnit.Lumen
                || !Mathf.Approximately(data.intensity, intensity))
                data.SetIntensity(intensity, LightUnit.Lumen);
            light.enabled = true;
        }
    }
    void ClearCrewPerks()
    {
        glowGrades = new CrewGrades();
        // Destroys the parent GameObject, not just the Light component.
        foreach (Light light in candyLights.Values) if (light) Destroy(light.gameObject);
        candyLights.Clear();
    }

    static byte PlayerNumber(PlayerControllerB player)
    {
        // Shifts the client id by one so that 0 can mean "no player": id 0 becomes 1 and id 63
        // becomes 64. Ids of 64 or more give 0 and count as no player.
        return player && player.playerClientId < 64
            ? (byte)(player.playerClientId + 1UL) : (byte)0;
    }

    internal void RequestDumpster()
    {
        // Allows one request per frame, since a second toggle in the same frame would undo the
        // first.
        if (messenger == null || !status.HasShop || shop == null || !network
            || dumpsterRequestFrame == Time.frameCount) return;
        dumpsterRequestFrame = Time.frameCount;
        if (network.IsServer)
        {
            ToggleDumpster(network.LocalClientId, status.Visit);
            return;
        }
        using var writer = new FastBufferWriter(4, Unity.Collections.Allocator.Temp);
        // The visit snapshot lets the server drop requests made during an earlier shop visit.
        uint snapshot = status.Visit;
        writer.WriteValueSafe(in snapshot);
        messenger.SendNamedMessage(DumpsterMessage, NetworkManager.ServerClientId,
            writer);
    }

    void ReceiveDumpster(ulong client, FastBufferReader reader)
    {
        // Any payload that isn't exactly four bytes is dropped.
        if (reader.Length - reader.Position != sizeof(uint)) return;
        reader.ReadValueSafe(out uint visit);
        ToggleDumpster(client, visit);
    }

    bool CanHide(PlayerControllerB player)
    {
        // The distance limit is the square root of 5.2, about 2.28 units. A player 2 units away (4
        // ≤ 5.2) may hide; one 2.5 units away (6.25) may not.
        return player && PlayerNumber(player) != 0 && player.isPlayerControlled
            && !player.isPlayerDead && !player.inSpecialInteractAnimation
            && !player.inTerminalMenu && !player.isInHangarShipRoom
            && (player.transform.position - shop.DumpsterInside).sqrMagnitude <= 5.2f;
    }

    void ToggleDumpster(ulong client, uint visit)
    {
        if (!network.IsServer || visit != shopVisit || !HasLanded
            || !IsCompany(round) || shop == null
            || !network.ConnectedClients.ContainsKey(client)) return;
        PlayerControllerB player = PlayerFromClient(client);
        if (!player) return;
        // A three-way switch: the occupant leaves, a pending player cancels, or, if both slots are
        // free, the caller starts climbing in. Only one player is ever pending or inside.
        if (binOccupant == player) binOccupant = null;
        else if (binPending == player) binPending = null;
        else if (!binOccupant && !binPending && CanHide(player))
        {
            binPending = player;
            // Unscaled time keeps the three-second delay independent of timeScale.
            binReadyAt = Time.unscaledTime + HideDuration;
        }
        SendChangedStatus();
    }

    void PollDumpster()
    {
        // Leaving the company or losing the shop drops both slots.
        if (shop == null || !HasLanded || !IsCompany(round))
        {
            binPending = null;
            binOccupant = null;
            return;
        }
        // The distance check waits for binEntryGrace, so the occupant has time to teleport inside
        // before its position is judged.
        if (binOccupant && (!binOccupant.isPlayerControlled || binOccupant.isPlayerDead
                || !network.ConnectedClients.ContainsKey(binOccupant.actualClientId)
                || (Time.unscaledTime > binEntryGrace
                    && (binOccupant.transform.position - shop.DumpsterInside).sqrMagnitude
                        > 5.2f)))
            binOccupant = null;
        if (!binPending) return;
        // CanHide includes the distance test, so walking away during the three seconds cancels the
        // climb.
        if (!CanHide(binPending) || !network.ConnectedClients.ContainsKey(binPending.actualClientId))
        {
            binPending = null;
            return;
        }
        if (Time.unscaledTime < binReadyAt) return;
        // Promotion happens on the first poll after binReadyAt.
        binOccupant = binPending;
        binEntryGrace = Time.unscaledTime + 1.4f;
        binPending = null;
    }

    void UpdateDumpsterLocal()
    {
        // Runs every frame on each machine and is driven by the synced status bytes, not the
        // server-side fields.
        shop?.UpdateDumpsterAppearance(status);
        PlayerControllerB player = LocalPlayer;
        byte number = PlayerNumber(player);
        if (number != 0 && Keyboard.current != null
            && Keyboard.current.eKey.wasPressedThisFrame)
            HandleDumpsterInteract(player);
        if (number != 0 && status.BinPending == number)
        {
            // The first frame of pending starts the progress bar in DrawDumpster; any other state
            // resets it to -1.
            if (localHidingSince < 0f) localHidingSince = Time.unscaledTime;
        }
        else localHidingSince = -1f;
        if (shop != null && number != 0 && status.BinOccupant == number
            && player.IsOwner && !player.isPlayerDead)
        {
            // While hidden, x and z snap back if they drift more than about 0.09 units (the square
            // root of 0.008). The y position is left free.
            if (hiddenLocal == player)
            {
                player.disableMoveInput = true;
                Vector3 p = player.transform.position;
                if (new Vector2(p.x - hiddenAt.x, p.z - hiddenAt.z).sqrMagnitude > 0.008f)
                    player.transform.position = new Vector3(hiddenAt.x, p.y, hiddenAt.z);
                return;
            }
            // Clears any leftover hiding state before the new one is recorded.
            ReleaseDumpsterLocal(true);
            hiddenLocal = player;
            hiddenAt = shop.DumpsterInside;
            hiddenExit = shop.DumpsterExit;
            // These values are restored by ReleaseDumpsterLocal.
            previousMoveInput = player.disableMoveInput;
            previousCrouch = player.isCrouching;
            // Let the hiding player pass through the dumpster's walls, but not its floor.
            foreach (BoxCollider item in shop.DumpsterModel
                         .GetComponentsInChildren<BoxCollider>())
            {
                // Colliders that were already ignored are skipped and never listed, so a release
                // doesn't turn their collision back on.
                if (item.gameObject.name == "Dumpster floor"
                    || Physics.GetIgnoreCollision(player.thisController, item)) continue;
                Physics.IgnoreCollision(player.thisController, item);
                ignoredBinColliders.Add(item);
            }
            player.Crouch(true);
            player.TeleportPlayer(hiddenAt, true, 90f, false, true);
            player.disableMoveInput = true;
        }
        else ReleaseDumpsterLocal(true);
    }

    /// <summary>
    /// Restores collisions even for a dead player, then restores move input. The player is moved to
    /// hiddenExit only if still within about 1.48 units (the square root of 2.2) of the inside
    /// point, so a player who has already left isn't pulled back.
    /// </summary>
    void ReleaseDumpsterLocal(bool moveOut)
    {
        PlayerControllerB player = hiddenLocal;
        hiddenLocal = null;
        if (player && player.thisController)
            foreach (Collider collider in ignoredBinColliders)
                if (collider) Physics.IgnoreCollision(player.thisController, collider, false);
        ignoredBinColliders.Clear();
        if (!player) return;
        player.disableMoveInput = previousMoveInput;
        if (!moveOut || player.isPlayerDead || !player.IsOwner) return;
        if ((player.transform.position - hiddenAt).sqrMagnitude < 2.2f)
            player.TeleportPlayer(hiddenExit, true, 90f, false, true);
        player.Crouch(previousCrouch);
    }

    /// <summary>
    /// Clears both server slots and local state. A request frame of -1 lets the next request
    /// through in any frame.
    /// </summary>
    void ResetDumpster(bool moveOut)
    {
        binPending = null;
        binOccupant = null;
        localHidingSince = -1f;
        dumpsterRequestFrame = -1;
        ReleaseDumpsterLocal(moveOut);
    }
    internal bool IsLocalDumpsterOccupant(PlayerControllerB player)
    {
        return player && player == hiddenLocal;
    }

    internal bool HandleDumpsterInteract(PlayerControllerB player)
    {
        // Returns true only when a request went out. This path only cancels or exits, because the
        // player must already be pending or the occupant.
        byte number = PlayerNumber(player);
        if (player != LocalPlayer || number == 0 || player.isTypingChat
            || player.quickMenuManager && player.quickMenuManager.isMenuOpen
            || number != status.BinPending && number != status.BinOccupant) return false;
        RequestDumpster();
        return true;
    }

    void DrawDumpster()
    {
        if (localHidingSince < 0f && !hiddenLocal) return;
        // A 310×42 box, centred horizontally at 64% of the screen height.
        Rect rect = new Rect((Screen.width - 310f) * 0.5f, Screen.height * 0.64f, 310f, 42f);
        GUI.Box(rect, hiddenLocal
            ? ShopLanguage.T("Inside the dumpster   [E] Exit")
            : ShopLanguage.T("Climbing in   [E] Cancel"));
        if (localHidingSince < 0f) return;
        // Fills over the same three seconds as binReadyAt. At 1.5 s the bar is (310 − 18) × 0.5 =
        // 146 pixels wide.
        float progress = Mathf.Clamp01((Time.unscaledTime - localHidingSince) / 3f);
        Color old = GUI.color;
        GUI.color = new Color(0.53f, 0.83f, 0.37f);
        GUI.DrawTexture(new Rect(rect.x + 9f, rect.yMax - 11f,
            (rect.width - 18f) * progress, 5f), Texture2D.whiteTexture);
        GUI.color = old;
    }

    void UpdateFrost()
    {
        if (!CanUseShopAbilities)
        {
            if (frostSeed.HasValue) ClearFrost();
            return;
        }
        SetFrostLanding(round.randomMapSeed);
        // Server time is shared by host and clients, so the expiry times in messages compare
        // directly.
        double now = network.ServerTime.Time;
        foreach (var item in frostTargets)
            if (now >= item.Value.Until || item.Value.Tick(network, item.Key))
                thawedTargets.Add(item.Key);
        foreach (ulong id in thawedTargets)
        {
            frostTargets[id].Release();
            frostTargets.Remove(id);
        }
        thawedTargets.Clear();
    }

    void UseFrost()
    {
        // Needs frostSeed to be set, which UpdateFrost does through SetFrostLanding.
        if (network.IsServer)
        {
            TryBreatheIce(network.LocalClientId, frostSeed.Value);
            return;
        }
        using var writer = new FastBufferWriter(FrostRequestSize, Unity.Collections.Allocator.Temp);
        int seed = frostSeed.Value;
        writer.WriteValueSafe(in seed);
        messenger.SendNamedMessage(FrostRequest, NetworkManager.ServerClientId, writer);
    }

    // The head when present; otherwise a crouch-aware height above the body.
    static Ray FrostPose(PlayerControllerB caster, out Transform anchor)
    {
        // The origin sits 0.09 units below and 0.18 in front of the head in body space; without a
        // head it uses 1.9 (or 1.15 crouched). The anchor carries the breath effect.
        Transform body = caster.thisPlayerBody ? caster.thisPlayerBody : caster.transform;
        Transform head = caster.playerGlobalHead ? caster.playerGlobalHead : caster.headCostumeContainer;
        anchor = head ? head : body;
        return new Ray((head ? head.position : body.TransformPoint(
                            Vector3.up * (caster.isCrouching ? 1.15f : 1.9f)))
                        + body.TransformVector(new Vector3(0f, -0.090f, 0.18f)),
                       body.forward);
    }

    bool CanCastShopAbility(PlayerControllerB player)
    {
        // A frozen player can't cast.
        return player && player.isPlayerControlled && !player.isPlayerDead
            && !player.inTerminalMenu && !player.inSpecialInteractAnimation
            && !IsFrozen(player);
    }

    void ReceiveFrostRequest(ulong client, FastBufferReader reader)
    {
        // Any payload that isn't exactly four bytes is dropped.
        if (reader.Length - reader.Position != sizeof(int)) return;
        reader.ReadValueSafe(out int seed);
        TryBreatheIce(client, seed);
    }

    void TryBreatheIce(ulong client, int seed)
    {
        // A seed that doesn't match the current map drops requests from an earlier landing.
        if (!network.IsServer || !CanUseShopAbilities || seed != round.randomMapSeed
            || !network.ConnectedClients.ContainsKey(client) || !EnsureCampaign()) return;
        SetFrostLanding(seed);
        SetToolLanding(seed);
        PlayerControllerB caster = PlayerFromClient(client);
        if (!CanCastShopAbility(caster)) return;
        string player = PlayerKey(caster);
        if (player == null) return;

        Product ice = Product.Find(ProductId.IceCream);
        ulong mask = campaign.Find(player)?.Available ?? 0;
        // The ability level comes from the caster's available-product mask; level 0 means the
        // caster has no breath.
        byte level = ice.LevelIn(mask);
        if (level == 0) return;
        // The freeze lasts the ice product's strength at this level, measured from now.
        double now = network.ServerTime.Time, until = now + ice.Strength(level, false);
        // With SpendShopUses off, charges stays null and casting is free.
        AbilityCharges charges = SpendShopUses ? ChargePool(player, ice, level) : null;
        if (charges != null && !charges.TrySpend(now, until, now))
        {
            // Result 0 tells only the caster that the cast was refused.
            SendFrostCast(client, client, 0, default, Quaternion.identity);
            return;
        }

        var pose = FrostPose(caster, out Transform headAnchor);
        Vector3 start = pose.origin;
        Transform localBody = caster.thisPlayerBody ? caster.thisPlayerBody : caster.transform;
        Quaternion tilt = localBody.rotation;
        // A remote caster uses its synced gravity tilt, not this host's
        // out-of-date Gravity Fins state.
        if (caster != LocalPlayer && TryGetGravity(client, out GravityRun state)
                && state.RemoteTilt)
        {
            tilt = state.Pose;
            // Converts the start's offset from the body into body space, then reapplies it with
            // the synced tilt.
            start = localBody.position
                + tilt * (Quaternion.Inverse(localBody.rotation) * (start - localBody.position));
        }
        // A 5-unit area from the body. The overlap collects candidates on every layer, triggers
        // included, into a set the hit tests below check against.
        var area = new FrostArea(localBody.position, tilt, FrostRange, FrostEndRadius);
        var cone = new HashSet<Collider>(Physics.OverlapBox(area.Center, area.HalfSize,
            area.Rotation, ~0, QueryTriggerInteraction.Collide));
        foreach (PlayerControllerB target in round.allPlayerScripts)
            if (target && target != caster && target.isPlayerControlled
                && !target.isPlayerDead && target.IsSpawned
                && FrostAreaHitsPlayer(area, start, cone, target))
                Freeze(target, until);
        foreach (EnemyAI enemy in FindObjectsByType<EnemyAI>(FindObjectsSortMode.None))
            if (enemy.IsSpawned && !enemy.isEnemyDead
                && EnemyInFrostArea(area, start, cone, enemy))
                Freeze(enemy, until);

        ShowFrostBreath(headAnchor, start, area.Rotation);
        // The host skips itself unless it cast, since it already showed the effect above. A
        // charged caster gets its available charges plus one, so 2 left sends 3 and 0 stays the
        // refusal.
        foreach (ulong recipient in network.ConnectedClientsIds)
            if (recipient != network.LocalClientId || recipient == client)
            {
                // 255 marks an onlooker, 254 a cast that spends no charge.
                int cooldown = recipient != client ? 255
                    : charges == null ? 254 : charges.Available(now) + 1;
                SendFrostCast(recipient, client, cooldown, start, area.Rotation);
            }
    }

    // No wall or floor may sit between the start and the target.
    bool ClearFrostPath(FrostArea area, Vector3 start, Vector3 end, Transform target)
    {
        // The end must lie inside the area, and a line ignoring triggers must reach it or hit the
        // target or one of its children.
        return area.Contains(end)
               && (!Physics.Linecast(start, end, out RaycastHit hit,
                       round.collidersAndRoomMaskAndDefault | ChalkSurfaceLayers,
                       QueryTriggerInteraction.Ignore)
                   || hit.transform == target || hit.transform.IsChildOf(target));
    }
    void Freeze(NetworkBehaviour target, double until)
    {
        ulong id = target.NetworkObjectId;
        // An enemy stays immune until its freeze plus FrostRecovery, but only while the same
        // NetworkObject still holds that id.
        if (IsFrozen(target)
            || target is EnemyAI && frostImmunity.TryGetValue(id, out var same)
                && same.Object == target.NetworkObject && same.Expires > network.ServerTime.Time)
            return;
        // Nothing is sent unless the freeze was applied or extended.
        if (!ApplyFrost(id, until)) return;
        if (target is EnemyAI) frostImmunity[id] = (target.NetworkObject,
            until + FrostRecovery);
        foreach (ulong client in network.ConnectedClientsIds)
            if (client != network.LocalClientId) SendFrostTarget(client, id, until);
    }

    bool ApplyFrost(ulong id, double until)
    {
        // Only an expiry later than the current one is applied, so a shorter freeze never cuts a
        // longer one short. Tick runs at once so the effect starts this frame.
        if (until <= network.ServerTime.Time) return false;
        if (!frostTargets.TryGetValue(id, out FrostTarget state))
            frostTargets.Add(id, state = new FrostTarget(this));
        if (until <= state.Until) return false;
        state.Until = until;
        state.Tick(network, id);
        return true;
    }

    internal bool IsFrozen(NetworkBehaviour target)
    {
        // Ids not in frostTargets, or with an expiry already past by server time, count as not
        // frozen.
        return target && target.IsSpawned && CanUseShopAbilities
            && network && frostTargets.TryGetValue(target.NetworkObjectId, out FrostTarget state)
            && state.Until > network.ServerTime.Time;
    }
    void SendActiveFrost(ulong client)
    {
        // Lets a client catch up on every freeze still running for this landing.
        if (frostSeed != round.randomMapSeed) return;
        foreach (var item in frostTargets)
            if (item.Value.Until > network.ServerTime.Time)
                SendFrostTarget(client, item.Key, item.Value.Until);
    }
    void SendFrostTarget(ulong client, ulong id, double until)
    {
        // The 20 bytes are a 4-byte seed, an 8-byte id and an 8-byte expiry.
        using var writer = new FastBufferWriter(FrostTargetSize, Unity.Collections.Allocator.Temp);
        int seed = frostSeed.Value;
        writer.WriteValueSafe(in seed);
        writer.WriteValueSafe(in id);
        writer.WriteValueSafe(in until);
        messenger.SendNamedMessage(FrostTargetMessage, client, writer);
    }
    void ReceiveFrostTarget(ulong client, FastBufferReader reader)
    {
        // Accepted only from the server and only at exactly 20 bytes.
        if (client != NetworkManager.ServerClientId || !CanUseShopAbilities
            || reader.Length - reader.Position != FrostTargetSize) return;
        reader.ReadValueSafe(out int seed);
        if (seed != round.randomMapSeed) return;
        // Resets frost state left from another landing before the freeze is applied.
        SetFrostLanding(seed);
        reader.ReadValueSafe(out ulong id);
        reader.ReadValueSafe(out double until);
        ApplyFrost(id, until);
    }

    void SendFrostCast(ulong client, ulong caster, int result,
                       Vector3 start, Quaternion rotation)
    {
        // A local recipient is handled directly, with no message sent.
        if (client == network.LocalClientId)
        {
            ShowFrostResult(result);
            return;
        }
        using var writer = new FastBufferWriter(FrostCastSize, Unity.Collections.Allocator.Temp);
        int seed = frostSeed.Value;
        writer.WriteValueSafe(in seed);
        writer.WriteValueSafe(in caster);
        // The result fits a byte; 255 and 254 are the markers noted above.
        byte state = (byte)result;
        writer.WriteValueSafe(in state);
        writer.WriteValueSafe(in start);
        writer.WriteValueSafe(in rotation);
        messenger.SendNamedMessage(FrostCastMessage, client, writer);
    }
}
