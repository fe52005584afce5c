/*
 * Handles frost-breath packets from the server, builds procedural ice visuals, tests whether a
 * frost area reaches players and creatures, and moves the local player along walls and over
 * ledges. A valid packet turns into a timed mist burst with sound, a "no charge" tip, or both,
 * depending on its result byte. Materials, textures and meshes are built lazily on first use and
 * cached in fields. DisposeFrostVisuals destroys them, and Unity's destroyed-object check then
 * lets the builders run again. Ledge climbs are found and swept in full before they start, then
 * advanced once per frame by MoveOverLedge.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using LethalCompanyInputUtils.Api;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Unity.Collections;
using Unity.Netcode;

namespace ZabkowySklep;

public sealed partial class ShopPlugin : BaseUnityPlugin
{
    private void ReceiveFrostCast(ulong client, FastBufferReader reader)
    {
        // The packet is dropped unless the server sent it, shop abilities are usable and exactly
        // FrostCastSize bytes remain. Because the size is checked before any read, a short or
        // padded payload never gets partly read.
        if (client != NetworkManager.ServerClientId || !CanUseShopAbilities ||
            reader.Length - reader.Position != FrostCastSize) return;
        // Fields are read in a fixed order: int seed, ulong source, byte result, Vector3,
        // Quaternion. A seed from another round returns before anything is shown.
        reader.ReadValueSafe(out int seed);
        if (seed != round.randomMapSeed) return;
        reader.ReadValueSafe(out ulong source);
        reader.ReadValueSafe(out byte result);
        reader.ReadValueSafe(out Vector3 position);
        reader.ReadValueSafe(out Quaternion rotation);
        // How the result byte is handled: 0 shows only the "No charge ready" tip, 255 shows only
        // the breath, and any other value shows the breath and then calls ShowFrostResult, which
        // does nothing for nonzero values.
        if (result != 0)
        {
            PlayerControllerB player = PlayerFromClient(source);
            if (player)
            {
                // FrostPose supplies the transform the mist is parented to. ShowFrostBreath still
                // spawns at the sent world pose if that transform is missing.
                FrostPose(player, out Transform anchor);
                ShowFrostBreath(anchor, position, rotation);
            }
        }
        if (result != 255) ShowFrostResult(result);
    }

    /// <summary>
    /// Only result 0 produces a tip. Nothing is shown while the HUD instance is absent.
    /// </summary>
    private static void ShowFrostResult(int result)
    {
        if (HUDManager.Instance && result == 0)
            HUDManager.Instance.DisplayTip(ShopLanguage.T("Frost breath"), ShopLanguage.T("No charge ready."));
    }

    /// <summary>
    /// Calling this again with the current seed changes nothing. A different seed first wipes every
    /// frost record from the previous landing.
    /// </summary>
    private void SetFrostLanding(int seed)
    {
        if (frostSeed == seed) return;
        ClearFrost();
        frostSeed = seed;
    }

    /// <summary>
    /// Resets all frost state. Setting frostSeed to null makes the next SetFrostLanding call go
    /// through whatever seed it gets.
    /// </summary>
    private void ClearFrost()
    {
        // Release runs on every target before the dictionary is emptied, so no target is dropped
        // while still holding its effect.
        foreach (FrostTarget target in frostTargets.Values) target.Release();
        frostTargets.Clear();
        thawedTargets.Clear();
        frostImmunity.Clear();
        ClearFrostBreaths();
        frostSeed = null;
    }

    /// <summary>
    /// Returns null when the HDRP/Lit shader can't be found, so callers must handle a missing
    /// coating.
    /// </summary>
    internal FrostCoating CoatFrozenEnemy(EnemyAI enemy)
    {
        // The material and its texture are built once and shared by every coating created
        // afterwards.
        if (!frostCoatingMaterial)
        {
            Shader lit = Shader.Find("HDRP/Lit");
            if (!lit) return null;
            frostCoatingTexture = BuildFrostCoatingTexture();
            frostCoatingMaterial = new Material(lit) { name = "FrostBites frozen creature" };
            frostCoatingMaterial.SetColor("_BaseColor", new Color(0.66f, 0.87f, 1f));
            frostCoatingMaterial.SetTexture("_BaseColorMap", frostCoatingTexture);
            frostCoatingMaterial.SetFloat("_Smoothness", 0.76f);
            frostCoatingMaterial.SetFloat("_Metallic", 0.12f);
            frostCoatingMaterial.SetColor("_EmissiveColor", new Color(0.035f, 0.15f, 0.22f));
            frostCoatingMaterial.SetFloat("_EmissiveExposureWeight", 0f);
            // Makes HDRP recompute the material's keywords and passes after its properties are set
            // directly.
            HDMaterial.ValidateMaterial(frostCoatingMaterial);
        }
        return new FrostCoating(enemy, frostCoatingMaterial);
    }

    /// <summary>
    /// Builds a 64×64 tiling ice texture from two Perlin layers: broad bands at frequency 0.11 and
    /// fine grain at 0.54.
    /// </summary>
    private static Texture2D BuildFrostCoatingTexture()
    {
        const int size = 64;
        Color32[] pixels = new Color32[size * size];
        for (int y = 0; y < size; y++) for (int x = 0; x < size; x++)
        {
            float band = Mathf.PerlinNoise(x * 0.11f + 13.7f, y * 0.11f + 18.2f);
            float grain = Mathf.PerlinNoise(x * 0.54f + 31.1f, y * 0.54f + 9.3f);
            // Bright veins appear where band is near 0.5. At band 0.5 the term is 1^12 = 1, but at
            // band 0.4 it is 0.8^12 ≈ 0.07, so the veins stay thin.
            float crack = Mathf.Pow(1f - Mathf.Abs(band - 0.5f) * 2f, 12f);
            // Example: band 0.5 and grain 0.5 give 0.29 + 0.115 + 0.5 = 0.905, close to the pale
            // end of the colour blend.
            float light = Mathf.Clamp01(band * 0.58f + grain * 0.23f + crack * 0.5f);
            pixels[y * size + x] = Color.Lerp(new Color(0.14f, 0.43f, 0.65f), new Color(0.84f, 0.97f, 1f), light);
        }
        // Mipmaps are requested and Repeat wrap is set because the texture tiles across large
        // creature models.
        Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, true)
        {
            name = "FrostBites ice grains",
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Repeat,
        };
        texture.SetPixels32(pixels);
        // Generates the mip chain and marks the texture non-readable, which frees the CPU copy of
        // the pixels.
        texture.Apply(true, true);
        return texture;
    }

    /// <summary>
    /// A missing or disabled CharacterController can't show up in the overlap set. In that case the
    /// test falls back to a clear path to a point 0.8 above the player's root.
    /// </summary>
    private bool FrostAreaHitsPlayer(FrostArea area, Vector3 source, HashSet<Collider> overlaps, PlayerControllerB player)
    {
        if (!player.thisController || !player.thisController.enabled)
            return ClearFrostPath(area, source, player.transform.position + Vector3.up * 0.8f, player.transform);
        return overlaps.Contains(player.thisController) &&
            FrostColliderHit(area, source, player.thisController, player.transform);
    }

    /// <summary>
    /// Tries up to three target points in order and stops at the first one with a clear frost path:
    /// the collider's bounds centre, the collider surface point nearest the area, then the area
    /// point nearest that surface point.
    /// </summary>
    private bool FrostColliderHit(FrostArea area, Vector3 source, Collider collider, Transform target)
    {
        Vector3 targetPoint = collider.bounds.center;
        if (ClearFrostPath(area, source, targetPoint, target)) return true;
        Vector3 areaPoint = area.ClosestPoint(targetPoint);
        // Collider.ClosestPoint only supports convex mesh colliders, so a concave MeshCollider
        // uses its axis-aligned bounds box instead.
        Vector3 surface = collider is MeshCollider mesh && !mesh.convex ? collider.bounds.ClosestPoint(areaPoint) :
            collider.ClosestPoint(areaPoint);
        return ClearFrostPath(area, source, surface, target) ||
            ClearFrostPath(area, source, area.ClosestPoint(surface), target);
    }

    /// <summary>
    /// Tests the enemy's own colliders first, then its model renderers. The solid flag records
    /// whether any usable geometry was found at all.
    /// </summary>
    private bool EnemyInFrostArea(FrostArea area, Vector3 source, HashSet<Collider> overlaps, EnemyAI enemy)
    {
        Transform root = enemy.transform;
        bool solid = false;
        foreach (Collider collider in root.GetComponentsInChildren<Collider>())
        {
            // Skips colliders that belong to a nested EnemyAI. Trigger colliders count only when
            // they are this enemy's EnemyAICollisionDetect hitbox.
            if (!collider.enabled || collider.GetComponentInParent<EnemyAI>() != enemy) continue;
            if (collider.isTrigger && (!collider.TryGetComponent(out EnemyAICollisionDetect body) || body.mainScript != enemy))
                continue;
            solid = true;
            if (overlaps.Contains(collider) && FrostColliderHit(area, source, collider, root)) return true;
        }
        foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>())
        {
            if (!renderer.enabled || !FrostCoating.IsModelRenderer(renderer) ||
                renderer.GetComponentInParent<EnemyAI>() != enemy) continue;
            solid = true;
            // MayOverlap is a cheap bounds check that runs before the per-vertex path tests in
            // FrostMeshHit.
            if (area.MayOverlap(renderer.bounds) && FrostMeshHit(area, source, renderer, root)) return true;
        }
        // If the enemy has usable geometry but none of it was hit, the result is false. Only an
        // enemy with no usable geometry falls back to a path test at its eye, or 0.8 above its
        // root.
        return solid ? false :
            ClearFrostPath(area, source,
                enemy.eye ? enemy.eye.position : root.position + Vector3.up * 0.8f,
                root);
    }

    /// <summary>
    /// Returns true at the first mesh vertex with a clear frost path, so the cost grows with vertex
    /// count when nothing is hit.
    /// </summary>
    private bool FrostMeshHit(FrostArea area, Vector3 source, Renderer renderer, Transform target)
    {
        Mesh mesh;
        // A skinned mesh is baked into the single shared frostHitMesh, so the current animated
        // pose is tested. Each call overwrites the previous bake.
        if (renderer is SkinnedMeshRenderer skinned)
        {
            if (!frostHitMesh)
            {
                frostHitMesh = new Mesh { name = "FrostBites posed hit surface" };
            }
            skinned.BakeMesh(frostHitMesh);
            mesh = frostHitMesh;
        }
        else mesh = renderer.GetComponent<MeshFilter>().sharedMesh;
        // A mesh whose vertices aren't readable on the CPU is tested through one point: the bounds
        // point nearest the area.
        if (!mesh.isReadable)
        {
            Bounds bounds = renderer.bounds;
            return ClearFrostPath(area, source, bounds.ClosestPoint(area.ClosestPoint(bounds.center)), target);
        }
        // frostVertices is a reused list, so repeated tests don't allocate new vertex arrays.
        mesh.GetVertices(frostVertices);
        Matrix4x4 localToWorld = renderer.localToWorldMatrix;
        foreach (Vector3 vertex in frostVertices)
            if (ClearFrostPath(area, source, localToWorld.MultiplyPoint3x4(vertex), target)) return true;
        return false;
    }

    /// <summary>
    /// Returns null if the ice visuals can't be built. The shell root is parented to the target in
    /// local space, so it follows the target.
    /// </summary>
    internal GameObject CreateFrostShell(Transform target, PlayerControllerB player)
    {
        if (!BuildFrostVisuals()) return null;
        GameObject root = new GameObject("FrostBites ice shell");
        root.transform.SetParent(target, false);
        // Never shell the player seen in first person.
        bool localHead = player && player == LocalPlayer;
        // Example standing height 1.85: the centre sits at 0.888 and the body block is 1.036 tall.
        float height = player.isCrouching ? 1.18f : 1.85f;
        Vector3 center = Vector3.up * (height * 0.48f);
        if (!localHead)
            AddIce(root.transform, "Frosted body", center,
                new Vector3(0.44f, height * 0.56f, 0.44f), Quaternion.Euler(0f, 22.5f, 0f));
        // Seven shards are spaced about 51.4° apart on a ring of radius 0.3652 around the centre.
        for (int i = 0; i < 7; i++)
        {
            float angle = i * 360f / 7;
            Quaternion rotation = Quaternion.Euler(0f, angle, 0f);
            // Shard length cycles with i % 3 through 0.17, 0.225 and 0.28 of the height. At 1.85
            // that gives about 0.31, 0.42 and 0.52.
            float scale = height * (0.17f + i % 3 * 0.055f);
            Vector3 radius = rotation * (Vector3.forward * 0.3652f);
            // Lowers each shard toward the feet. For i = 0 standing, y = 0.888 − 0.851 + 0.173 ≈
            // 0.21.
            Vector3 visual = center + radius + Vector3.up * (-height * 0.46f + scale * 0.55f);
            AddIce(root.transform, "Ice shard", visual, new Vector3(0.1232f, scale, 0.1232f),
                rotation * Quaternion.Euler(19f, 0f, 0f));
        }
        return root;
    }

    /// <summary>
    /// Every ice piece shares the frostCrystal mesh and frostMaterial, which is why
    /// BuildFrostVisuals must succeed before this is called.
    /// </summary>
    private void AddIce(Transform parent, string name, Vector3 position, Vector3 size, Quaternion rotation)
    {
        GameObject child = new GameObject(name);
        child.transform.SetParent(parent, false);
        child.transform.SetLocalPositionAndRotation(position, rotation);
        child.transform.localScale = size;
        child.AddComponent<MeshFilter>().sharedMesh = frostCrystal;
        MeshRenderer renderer = child.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = frostMaterial;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
    }

    /// <summary>
    /// The breath is registered in frostBreaths so ClearFrostBreaths can remove it early. Otherwise
    /// it destroys itself after 0.85 s.
    /// </summary>
    private void ShowFrostBreath(Transform anchor, Vector3 position, Quaternion rotation)
    {
        if (!BuildFrostVisuals()) return;
        GameObject breath = new GameObject("FrostBites breath");
        // Prunes entries whose timed destroy has already run, so the list doesn't grow with every
        // cast.
        frostBreaths.RemoveAll(previous => !previous);
        frostBreaths.Add(breath);
        breath.transform.SetPositionAndRotation(position, rotation * Quaternion.Euler(9f, 0f, 0f));
        // The world pose is set first and worldPositionStays keeps it when parenting. Because
        // particles simulate in world space, only the emitter follows the anchor, not particles
        // already emitted.
        if (anchor) breath.transform.SetParent(anchor, true);
        ParticleSystem cloud = breath.AddComponent<ParticleSystem>();
        // A newly added system may start playing, and duration can't be changed while it plays, so
        // it is stopped and cleared before setup.
        cloud.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        ParticleSystem.MainModule main = cloud.main;
        main.loop = false;
        main.duration = 0.2f;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.27f, 0.42f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(8f, 11.5f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.13f, 0.4f);
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        ParticleSystem.ShapeModule shape = cloud.shape;
        shape.shapeType = ParticleSystemShapeType.Cone;
        // A cone half-angle of atan(0.3) ≈ 16.7° spreads the mist 0.3 units sideways per unit
        // forward.
        shape.angle = Mathf.Atan(0.3f) * Mathf.Rad2Deg;
        shape.radius = 0.025f;
        ParticleSystem.EmissionModule emission = cloud.emission;
        emission.rateOverTime = 0f;
        // The two bursts emit 60 particles in all. The last particle dies within 0.06 + 0.42 s,
        // well before the object is destroyed at 0.85 s.
        emission.SetBursts(new[]
        {
            new ParticleSystem.Burst(0f, (short)32),
            new ParticleSystem.Burst(0.06f, (short)28)
        });
        ParticleSystem.SizeOverLifetimeModule over = cloud.sizeOverLifetime;
        over.enabled = true;
        // Each particle grows from 0.36 to 1.75 times its start size. At the same time, alpha
        // rises from 0.65 to full at a quarter of its life and then fades to 0.
        over.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.36f, 1f, 1.75f));
        ParticleSystem.ColorOverLifetimeModule colorOverLifetime = cloud.colorOverLifetime;
        colorOverLifetime.enabled = true;
        Gradient gradient = new Gradient
        {
            colorKeys = new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            alphaKeys = new[] { new GradientAlphaKey(0.65f, 0f), new GradientAlphaKey(1f, 0.25f), new GradientAlphaKey(0f, 1f) }
        };
        colorOverLifetime.color = gradient;
        ParticleSystem.CollisionModule collision = cloud.collision;
        collision.enabled = true;
        collision.type = ParticleSystemCollisionType.World;
        collision.collidesWith = ToolGeometry;
        collision.enableDynamicColliders = false;
        // Losing all lifetime on contact makes each particle vanish at the first ToolGeometry
        // surface it hits instead of passing through walls.
        collision.lifetimeLoss = 1f;
        collision.radiusScale = 0.45f;
        ParticleSystemRenderer renderer = breath.GetComponent<ParticleSystemRenderer>();
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        renderer.sharedMaterial = frostMistMaterial;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        cloud.Play();
        PlayUseSound(ProductId.IceCream, position);
        Destroy(breath, 0.85f);
    }

    /// <summary>
    /// frostCrystal is assigned last and acts as the built flag. If the Unlit shader is missing,
    /// nothing is cached and the next call tries again.
    /// </summary>
    private bool BuildFrostVisuals()
    {
        if (frostCrystal) return true;
        Shader unlit = Shader.Find("HDRP/Unlit");
        if (!unlit) return false;
        frostMaterial = IceMaterial(unlit, "FrostBites translucent ice", new Color(0.39f, 0.82f, 1f, 0.35f));
        frostMistMaterial = IceMaterial(unlit, "FrostBites cold mist", new Color(0.69f, 0.88f, 0.95f, 0.44f));
        frostMistMaterial.SetColor("_EmissiveColor", Color.black);
        const int mistSize = 32;
        frostMistTexture = new Texture2D(mistSize, mistSize, TextureFormat.RGBA32, false)
        {
            name = "FrostBites soft mist",
            wrapMode = TextureWrapMode.Clamp
        };
        Color32[] mist = new Color32[mistSize * mistSize];
        for (int y = 0; y < mistSize; y++)
            for (int x = 0; x < mistSize; x++)
            {
                // Maps pixel centres to −1..1 on both axes so the puff is centred in the texture.
                Vector2 radius = new Vector2((x + 0.5f) / mistSize * 2f - 1f,
                    (y + 0.5f) / mistSize * 2f - 1f);
                float edge = Mathf.Clamp01(1f - radius.sqrMagnitude);
                // Alpha falls off as (1 − r²)². Near the centre it is 0.57–1 of full depending on
                // noise, and beyond radius 1, including the corners, it is 0.
                float puff = edge * edge *
                    Mathf.Lerp(0.57f, 1f, Mathf.PerlinNoise(x * 0.17f, y * 0.17f));
                mist[y * mistSize + x] = new Color32(255, 255, 255, (byte)(puff * 255));
            }
        frostMistTexture.SetPixels32(mist);
        // No mipmaps are built, and the CPU copy is dropped once the texture is uploaded.
        frostMistTexture.Apply(false, true);
        frostMistMaterial.SetTexture("_UnlitColorMap", frostMistTexture);

        // North and south poles are vertices; adjacent equatorial faces meet there.
        Vector3[] points = new Vector3[16];
        // The crystal has 16 points: index 0 is the bottom pole, 1–7 the lower ring, 8–14 the
        // narrower upper ring and 15 the top pole. Each of the 7 segments adds 4 triangles, giving
        // 84 indices.
        var triangles = new List<int>(12 * 7);
        points[0] = Vector3.down;
        points[points.Length - 1] = Vector3.up;
        for (int i = 0; i < 7; i++)
        {
            float angle = i * 360f / 7 * Mathf.Deg2Rad;
            var radius = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            // next wraps around, so segment 6 joins back to point 1 and the ring closes.
            int equator = 1 + i, next = 1 + (i + 1) % 7;
            // Different radii make the surface planes read as faceted.
            points[equator] = radius + Vector3.down * 0.67f;
            points[equator + 7] = radius * 0.79f + Vector3.up * 0.63f;
            triangles.AddRange(new[] { 0, equator, next,  equator, equator + 7, next,
                next, equator + 7, next + 7,  points.Length - 1, next + 7, equator + 7 });
        }
        // Normals are recalculated from the triangles after they are assigned, because the mesh is
        // built with none.
        frostCrystal = new Mesh { name = "Faceted frost crystal", vertices = points, triangles = triangles.ToArray() };
        frostCrystal.RecalculateNormals();
        return true;
    }

    /// <summary>
    /// Builds an HDRP Unlit material. SetSurfaceType with true makes it transparent, so the alpha
    /// in the colour takes effect.
    /// </summary>
    private static Material IceMaterial(Shader shader, string name, Color color)
    {
        Material material = new Material(shader) { name = name };
        material.SetColor("_UnlitColor", color);
        material.SetColor("_EmissiveColor", new Color(0.1f, 0.38f, 0.55f));
        material.SetFloat("_EmissiveExposureWeight", 0f);
        HDMaterial.SetSurfaceType(material, true);
        HDMaterial.ValidateMaterial(material);
        return material;
    }

    private void ClearFrostBreaths()
    {
        foreach (GameObject breath in frostBreaths) if (breath) Destroy(breath);
        frostBreaths.Clear();
    }

    /// <summary>
    /// Destroyed Unity objects test as false, so after this runs the lazy builders create fresh
    /// assets on their next call.
    /// </summary>
    private void DisposeFrostVisuals()
    {
        ClearFrostBreaths();
        if (frostCrystal) Destroy(frostCrystal);
        if (frostMaterial) Destroy(frostMaterial);
        if (frostMistMaterial) Destroy(frostMistMaterial);
        if (frostMistTexture) Destroy(frostMistTexture);
        if (frostHitMesh) Destroy(frostHitMesh);
        if (frostCoatingMaterial) Destroy(frostCoatingMaterial);
        if (frostCoatingTexture) Destroy(frostCoatingTexture);
    }

    /// <summary>
    /// Looks for a ledge top that the player, standing on a wall with normal up, would climb onto
    /// this frame. It succeeds only if a 14-step sweep of the whole turn is free.
    /// </summary>
    private static bool TryFindGravityLedge(CharacterController controller, Transform root, Vector3 up,
        Vector3 movement, int mask, out GravityLedge ledge)
    {
        ledge = null;
        // Works only on steep surfaces. |up.y| above 0.55 means the player is on a floor or
        // ceiling rather than a wall.
        if (Mathf.Abs(up.y) > 0.55f) return false;
        Vector3 horizontal = Vector3.ProjectOnPlane(Vector3.up, up).normalized;
        float advance = Vector3.Dot(movement, horizontal);
        // horizontal is the "up the wall" direction. The move must advance at least 0.004 along
        // it, and at least 48% of the move must point that way.
        if (advance < 0.004f || advance < movement.magnitude * 0.48f)
            return false;
        float gap = SurfaceGap(controller);
        // The wall point starts one SurfaceGap below the root along the normal. A nearby step
        // facing within about 48° of up replaces it with the step's actual depth.
        Vector3 wall = root.position - up * gap;
        if (Physics.Raycast(root.position + up * 0.32f, -up, out RaycastHit lowStep,
                0.57f, mask, QueryTriggerInteraction.Ignore) &&
            Vector3.Dot(lowStep.normal, up) > 0.67f)
            wall = root.position - up * Vector3.Dot(root.position - lowStep.point, up);
        // The horizontal direction into the wall. The probe starts past the wall face and 0.54
        // higher, then casts down 0.68 looking for a top that faces mostly upward (normal.y ≥
        // 0.79).
        Vector3 outward = Vector3.ProjectOnPlane(-up, Vector3.up).normalized;
        Vector3 probe = wall + outward * (controller.radius + 0.18f) +
            Vector3.up * 0.54f;
        if (!Physics.Raycast(probe, Vector3.down, out RaycastHit top, 0.68f,
                mask, QueryTriggerInteraction.Ignore) ||
            top.normal.y < 0.79f) return false;
        // Intersects the top's plane with the line running up the wall to find how far the edge
        // is. It must lie between −0.11 and min(advance + 0.045, 0.28); for example, an advance of
        // 0.1 allows up to 0.145.
        float across = Vector3.Dot(top.point - wall, top.normal) / Vector3.Dot(horizontal, top.normal);
        if (across < -0.11f ||
            across > Mathf.Min(advance + 0.045f, 0.28f)) return false;
        Vector3 pivot = wall + horizontal * across;
        // Checks the landing just past the edge: a downward cast of 0.41 along the top normal must
        // hit a surface within about 33° of the top's orientation (dot ≥ 0.84).
        Vector3 cornerAway = Vector3.ProjectOnPlane(-up, top.normal).normalized;
        Vector3 side = pivot + cornerAway * (controller.radius + 0.09f) +
            top.normal * 0.24f;
        if (!Physics.Raycast(side, -top.normal, out RaycastHit corner, 0.41f,
                mask, QueryTriggerInteraction.Ignore) || Vector3.Dot(corner.normal, top.normal) < 0.84f)
            return false;
        // Landing keeps the same SurfaceGap above the new surface that the player had on the wall.
        GravityLedge candidate = new GravityLedge
        {
            Start = root.position, StartRotation = root.rotation, Pivot = pivot,
            WallUp = up, RoofUp = top.normal, Landing = corner.point + top.normal * gap,
            Turn = Quaternion.FromToRotation(up, top.normal), Gap = gap
        };
        Vector3 previousPosition = root.position;
        Quaternion previousRotation = root.rotation;
        // Sweeps from pose to pose in 14 steps so the climb is rejected if any part of the arc
        // would pass through geometry.
        for (int step = 1; step <= 14; step++)
        {
            candidate.PoseAt((float)step / 14, out Vector3 position, out Quaternion rotation);
            if (!CanSweepPose(controller, previousPosition, previousRotation, position, rotation, mask)) return false;
            previousPosition = position;
            previousRotation = rotation;
        }
        ledge = candidate;
        return true;
    }

    /// <summary>
    /// Advances an active ledge climb by one frame. The climb always finishes in 0.36 s of
    /// accumulated frame time.
    /// </summary>
    private CollisionFlags MoveOverLedge(CharacterController controller, GravityRun run)
    {
        GravityLedge ledge = run.Ledge;
        // A second call in the same frame returns without moving, so an extra Move call can't
        // speed up the climb.
        if (ledge.LastFrame == Time.frameCount) return CollisionFlags.CollidedBelow;
        ledge.LastFrame = Time.frameCount;
        ledge.Elapsed += Time.deltaTime;
        // Example: after 0.18 s, progress is 0.5 and the pose is halfway along the arc.
        float progress = Mathf.Clamp01(ledge.Elapsed / GravityLedge.Duration);
        ledge.PoseAt(progress, out Vector3 position, out Quaternion rotation);
        Transform root = run.Player.transform;
        if (!CanSweepPose(controller, root.position, root.rotation, position, rotation, GripGeometry))
        {
            ReleaseGravity(run);
            return CollisionFlags.Sides;
        }
        root.SetPositionAndRotation(position, rotation);
        run.Up = root.up;
        run.Player.ResetFallGravity();
        // The player stays in the climb and reports ground contact until progress reaches 1.
        if (progress < 1f) return CollisionFlags.CollidedBelow;
        run.Ledge = null;
        run.Up = ledge.RoofUp;
        // The new up is the top's normal. A top that is nearly flat detaches the player and is
        // remembered as the last upright spot.
        run.Attached = HasTilt(run.Up);
        if (!run.Attached)
        {
            run.LastUprightPosition = position;
            run.HasUprightPosition = true;
        }
        // Uses unscaled time, so the 0.6 s window isn't affected by time scale.
        gravityLookDownUntil = Time.unscaledTime + 0.6f;
        return CollisionFlags.CollidedBelow;
    }

    /// <summary>
    /// Replaces any earlier run for the client. Until is compared against the network's server
    /// time.
    /// </summary>
    private void BeginGravity(ulong client, double until)
    {
        gravityRuns[client] = new GravityRun { Player = PlayerFromClient(client), Until = until };
    }

    /// <summary>
    /// A run counts only while it exists, the player is alive and player-controlled, abilities are
    /// usable and server time is before Until. run is still set when the stored entry exists but
    /// has expired.
    /// </summary>
    private bool TryGetGravity(ulong client, out GravityRun run)
    {
        return gravityRuns.TryGetValue(client, out run) && network && CanUseShopAbilities &&
               run.Player && run.Player.isPlayerControlled && !run.Player.isPlayerDead && network.ServerTime.Time < run.Until;
    }

    /// <summary>
    /// A y component below 0.95 means more than about 18° from vertical.
    /// </summary>
    private static bool HasTilt(Vector3 up)
    {
        return up.y < 0.95f;
    }

    private static bool CanGrip(PlayerControllerB player)
    {
        return !player.inSpecialInteractAnimation && !player.inVehicleAnimation &&
            !player.isClimbingLadder && !player.jetpackControls && !player.disablingJetpackControls &&
            !player.inTerminalMenu;
    }

    /// <summary>
    /// Grip surfaces are the tool geometry layers minus NonGripLayers.
    /// </summary>
    private int GripGeometry => ToolGeometry & ~NonGripLayers;

    /// <summary>
    /// Replaces a plain CharacterController.Move call. Remote players and players with no valid run
    /// always move normally.
    /// </summary>
    internal CollisionFlags MoveWithGravity(CharacterController controller, Vector3 motion, PlayerControllerB player)
    {
        if (player != LocalPlayer || !TryGetGravity(player.actualClientId, out GravityRun run))
            return controller.Move(motion);
        // The grip is released while the player can't grip, before ReattachAt, or when not
        // attached and either falling fast or using a jump multiplier above 1.
        if (!CanGrip(player) || Time.time < run.ReattachAt ||
            (!run.Attached && (player.fallValue > 1f || activeJumpMultiplier > 1f)))
        {
            ReleaseGravity(run);
            return controller.Move(motion);
        }
        // An active ledge climb takes over movement completely until it ends.
        if (run.Ledge != null) return MoveOverLedge(controller, run);
        Transform root = player.transform;
        Vector3 up = run.Up;
        Vector3 start = root.position;
        // Takes the fall velocity's share out of this frame's motion, then flattens what is left
        // onto the surface plane.
        Vector3 delta = Vector3.ProjectOnPlane(motion - Vector3.up * player.fallValue * Time.deltaTime, up);
        Vector3 input = Vector3.ProjectOnPlane(root.right * player.moveInputVector.x +
            root.forward * player.moveInputVector.y, up);
        Vector3 inputDirection = input.normalized;
        int mask = GripGeometry;
        Vector3 center = start + up * 0.38f;
        // Example: radius 0.4 and a 0.05 move give a 0.61 forward probe, kept within 0.42–1.15.
        float distance = Mathf.Clamp(controller.radius + delta.magnitude + 0.16f,
            0.42f, 1.15f);
        Quaternion previousRotation = root.rotation;
        // While standing upright and free, the position is kept as the last upright spot, but only
        // if the capsule has room there.
        if (!run.Attached && !HasTilt(root.up) && HasCapsuleClearance(controller, start, previousRotation, mask))
        {
            run.LastUprightPosition = start;
            run.HasUprightPosition = true;
        }
        // The ledge check runs before the wall check, so a reachable top is climbed rather than
        // treated as another wall.
        if (run.Attached && input.sqrMagnitude > 0.04f &&
            TryFindGravityLedge(controller, root, up, delta, mask, out GravityLedge ledge))
        {
            run.Ledge = ledge;
            return MoveOverLedge(controller, run);
        }
        // A new surface is turned onto only if it is steep relative to the current up (dot <
        // 0.55), faces against the input (dot < −0.55) and TryTurnCorner succeeds.
        if (input.sqrMagnitude > 0.04f &&
            Physics.Raycast(center, inputDirection, out RaycastHit probe, distance, mask, QueryTriggerInteraction.Ignore) &&
            Vector3.Dot(up, probe.normal) < 0.55f &&
            Vector3.Dot(inputDirection, probe.normal) < -0.55f &&
            TryTurnCorner(controller, root, up, probe, mask))
        {
            // Rotates this frame's motion into the new surface plane so the step continues along
            // it.
            delta = Quaternion.FromToRotation(up, probe.normal) * delta;
            run.Up = probe.normal;
            run.Attached = true;
            BlendGravityTurn(previousRotation, root.rotation);
        }
        else if (!Physics.Raycast(center, -up, out RaycastHit support, 0.64f, mask, QueryTriggerInteraction.Ignore) ||
                 Vector3.Dot(up, support.normal) <= 0.55f)
        {
            // No supporting surface within 0.64, or support tilted too far from up, ends the grip
            // and falls back to normal movement.
            ReleaseGravity(run);
            return controller.Move(motion);
        }
        else
            run.Attached = HasTilt(up);
        // On flat ground the player uses the normal controller move even while the run lasts.
        if (!run.Attached) return controller.Move(motion);
        // Fall speed is reset each attached frame so gravity doesn't build up while moving along
        // the surface.
        player.ResetFallGravity();
        return MoveAlongSurface(controller, root, run.Up, delta, mask);
    }
}
