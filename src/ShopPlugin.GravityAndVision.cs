/*
 * Implements wall-walking, a one-time roof scrap drop, a night-vision effect and shop tool use.
 * Surface movement sweeps a rotated copy of the player's CharacterController capsule through each
 * move, turn or release, and commits a pose only when the sweep is clear. Each player's state
 * lives in a GravityRun in gravityRuns. The local player's tilt is sent through the server as
 * unreliable named messages, and other machines ease toward it. Camera pitch and visor offsets are
 * applied per frame and put back only if nothing else has changed them since. Scanner vision
 * overrides HDRP fog settings and hides smoke particles only while the local gameplay camera
 * renders.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;
using TMPro;
using GameNetcodeStuff;
using Saltanis.Economy;

namespace ZabkowySklep;

public sealed partial class ShopPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Turns the body so its up matches the new surface normal. The feet are placed one SurfaceGap
    /// off the hit point and 0.18 units along the old up, flattened onto the new surface. Returns
    /// false without moving anything when the swept path from the current pose is blocked.
    /// </summary>
    private static bool TryTurnCorner(
        CharacterController controller, Transform root, Vector3 oldUp,
        RaycastHit corner, int mask)
    {
        Vector3 normal = corner.normal;
        Vector3 forward =
            Vector3.ProjectOnPlane(oldUp, normal).normalized;
        Vector3 position = corner.point +
            normal * SurfaceGap(controller) + forward * 0.18f;
        Quaternion rotation = Quaternion.FromToRotation(oldUp, normal) *
            root.rotation;

        if (!CanSweepPose(controller, root.position, root.rotation,
            position, rotation, mask))
            return false;

        root.SetPositionAndRotation(position, rotation);
        return true;
    }

    /// <summary>
    /// Clearance kept between the feet and the surface: the controller's skin width, but never less
    /// than 0.045.
    /// </summary>
    private static float SurfaceGap(CharacterController controller) =>
        Mathf.Max(controller.skinWidth, 0.045f);

    /// <summary>
    /// Overlap test at a single pose, with triggers ignored; it does not check the path to that
    /// pose.
    /// </summary>
    private static bool HasCapsuleClearance(
        CharacterController controller, Vector3 foot,
        Quaternion rotation, int mask)
    {
        float radius;
        Vector3 heel;
        Vector3 head;
        radius = Capsule(controller, foot, rotation, out heel, out head);
        return !Physics.CheckCapsule(
            heel, head, radius, mask, QueryTriggerInteraction.Ignore);
    }

    /// <summary>
    /// Splits the move into sub-steps: one per 0.1 units of travel or per 8 degrees of turn,
    /// whichever gives more, and at least one. For example, 0.35 units and 20 degrees give 4 and 3,
    /// so 4 sub-steps. A pose fails when a capsule cast between sub-steps hits something or the
    /// capsule overlaps geometry at a sub-step.
    /// </summary>
    private static bool CanSweepPose(
        CharacterController controller, Vector3 from, Quaternion before,
        Vector3 to, Quaternion after, int mask)
    {
        int steps = Mathf.CeilToInt(Vector3.Distance(from, to) / 0.1f);
        int turns = Mathf.CeilToInt(Quaternion.Angle(before, after) / 8f);
        int count = Mathf.Max(1, Mathf.Max(steps, turns));
        float radius;
        Vector3 previousHeel;
        Vector3 previousHead;

        radius = Capsule(controller, from, before,
            out previousHeel, out previousHead);
        for (int step = 1; step <= count; step++)
        {
            float amount = (float)step / count;
            Vector3 position = Vector3.Lerp(from, to, amount);
            Quaternion rotation = Quaternion.Slerp(before, after, amount);
            Vector3 heel;
            Vector3 head;
            Vector3 motion;

            Capsule(controller, position, rotation, out heel, out head);
            // This is the shift of the capsule's middle. A capsule cast can only translate, so the
            // rotation between sub-steps is covered only by the overlap test below. A pure spin
            // about the middle gives near-zero motion and skips the cast.
            motion = (heel + head - previousHeel - previousHead) * 0.5f;
            if (motion.sqrMagnitude > 1e-6f &&
                Physics.CapsuleCast(
                    previousHeel, previousHead, radius, motion.normalized,
                    motion.magnitude, mask, QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            if (Physics.CheckCapsule(
                heel, head, radius, mask, QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            previousHeel = heel;
            previousHead = head;
        }
        return true;
    }

    /// <summary>
    /// Rebuilds the controller's capsule at any foot position and rotation. The radius is shrunk by
    /// the skin width but kept at 0.12 or more. The end spheres sit half the height minus the
    /// radius from the middle, or at the middle when the height is no more than twice the radius.
    /// Example: height 2.5, radius 0.4, skin 0.08 give radius 0.32 and ends 0.85 from the middle.
    /// </summary>
    private static float Capsule(
        CharacterController controller, Vector3 foot,
        Quaternion rotation, out Vector3 heel, out Vector3 head)
    {
        float radius = Mathf.Max(
            controller.radius - controller.skinWidth, 0.12f);
        float half = Mathf.Max(
            0f, controller.height * 0.5f - controller.radius);
        Vector3 middle = foot + rotation * controller.center;
        Vector3 axis = rotation * Vector3.up * half;
        heel = middle - axis;
        head = middle + axis;
        return radius;
    }

    /// <summary>
    /// Moves the feet in the plane perpendicular to up, then snaps them to the floor and commits
    /// only if the final pose is clear. The result always includes Below. Sides is added when an
    /// obstacle was hit or the final spot overlapped.
    /// </summary>
    private static CollisionFlags MoveAlongSurface(
        CharacterController controller, Transform root, Vector3 up,
        Vector3 motion, int mask)
    {
        Vector3 position = root.position;
        Vector3 remaining = Vector3.ProjectOnPlane(motion, up);
        CollisionFlags flags = CollisionFlags.Below;

        // The first hit slides the leftover motion along the obstacle and the second pass handles
        // a second wall, as in a corner. Whatever remains after two passes is dropped.
        for (int pass = 0; pass < 2 && remaining.sqrMagnitude > 1e-6f; pass++)
        {
            float radius;
            Vector3 heel;
            Vector3 head;
            radius = Capsule(
                controller, position, root.rotation, out heel, out head);

            float distance = remaining.magnitude;
            Vector3 direction = remaining / distance;
            RaycastHit hit;
            // Casting 0.025 beyond the step lets the player stop 0.025 short of an obstacle
            // instead of touching it.
            if (!Physics.CapsuleCast(
                heel, head, radius, direction, out hit,
                distance + 0.025f,
                mask, QueryTriggerInteraction.Ignore))
            {
                position += remaining;
                break;
            }

            // Example: a 0.5 move that hits at 0.3 travels 0.275. The remaining 0.225 is turned
            // along the obstacle's face.
            float travel = Mathf.Clamp(
                hit.distance - 0.025f, 0f, distance);
            position += direction * travel;
            // The inner projection keeps the slide along the obstacle. The outer one keeps it in
            // the walking plane so the slide never lifts off the surface.
            remaining = Vector3.ProjectOnPlane(
                Vector3.ProjectOnPlane(
                    remaining - direction * travel, hit.normal), up);
            flags |= CollisionFlags.Sides;
        }

        // Probes from 0.38 above to 0.26 below the feet. It accepts only surfaces whose normal's
        // dot with up exceeds 0.55, and snaps to them only along a clear sweep.
        RaycastHit floor;
        if (Physics.Raycast(
            position + up * 0.38f, -up, out floor,
            0.64f, mask, QueryTriggerInteraction.Ignore) &&
            Vector3.Dot(up, floor.normal) > 0.55f)
        {
            Vector3 grounded = floor.point + up * SurfaceGap(controller);
            if (CanSweepPose(
                controller, position, root.rotation, grounded,
                root.rotation, mask))
                position = grounded;
        }

        // On overlap the root is not moved at all, so the whole step is discarded.
        if (HasCapsuleClearance(controller, position, root.rotation, mask))
            root.position = position;
        else
            flags |= CollisionFlags.Sides;
        return flags;
    }

    /// <summary>
    /// Returns a run to world-up. It does nothing unless the run is attached locally or a remote
    /// tilt is being shown. The new rotation keeps the horizontal heading, and falls back to a
    /// direction built from the right axis when forward is nearly vertical. Only the local player
    /// is repositioned, gets the camera blend and has fall gravity reset. Every player is rotated
    /// upright, and the run's state is cleared even when its player is gone.
    /// </summary>
    private void ReleaseGravity(GravityRun run)
    {
        if (!run.Attached && !run.RemoteTilt)
            return;
        if (run.Player)
        {
            Transform transform = run.Player.transform;
            Vector3 forward = Vector3.ProjectOnPlane(
                transform.forward, Vector3.up);
            if (forward.sqrMagnitude < 0.01f)
                forward = Vector3.Cross(transform.right, Vector3.up);
            Quaternion rotation = Quaternion.LookRotation(
                forward.normalized, Vector3.up);
            if (run.Player == LocalPlayer)
            {
                BlendGravityTurn(transform.rotation, rotation);
                // Repositioning happens only while the body's up is within about 26 degrees of
                // run.Up (dot above 0.9), so the saved surface up still describes the current
                // pose.
                if (!run.Player.isPlayerDead &&
                    run.Player.isPlayerControlled &&
                    run.Player.thisController &&
                    Vector3.Dot(transform.up, run.Up) > 0.9f)
                {
                    Vector3 localCenter = run.Player.thisController.center;
                    Vector3 center = transform.TransformPoint(localCenter);
                    // Finds feet that keep the capsule middle at the same world point after the
                    // turn. With localCenter (0,1,0) on a wall whose up is +x, the middle is 1
                    // unit out from the wall, and the new feet end up 1 unit below that point.
                    Vector3 position = center - rotation * localCenter;
                    RaycastHit hit;
                    // The line runs from the middle to 0.1 below the new feet. Ground whose
                    // normal.y exceeds 0.55 puts the feet 0.06 above the hit.
                    if (Physics.Linecast(
                        center, position + Vector3.down * 0.1f,
                        out hit, GripGeometry, QueryTriggerInteraction.Ignore) &&
                        hit.normal.y > 0.55f)
                    {
                        position.y = hit.point.y + 0.06f;
                    }
                    CharacterController controller = run.Player.thisController;
                    int mask = GripGeometry;
                    // Fallbacks in order: the pivot spot, then the last upright position if clear,
                    // then, only if the current spot is blocked upright, a sideways push. If all
                    // fail, the player stays in place but is still rotated.
                    if (CanSweepPose(
                        controller, transform.position, transform.rotation,
                        position, rotation, mask))
                    {
                        transform.position = position;
                    }
                    else if (run.HasUprightPosition && HasCapsuleClearance(
                        controller, run.LastUprightPosition, rotation, mask))
                    {
                        transform.position = run.LastUprightPosition;
                    }
                    else if (!HasCapsuleClearance(
                        controller, transform.position, rotation, mask))
                    {
                        // Pushes along the horizontal part of the old surface up, away from a
                        // wall, at 0.24, 0.48, 0.72 and 0.96 units. On floors and ceilings that
                        // part is vertical, so forward is used.
                        Vector3 side = Vector3.ProjectOnPlane(
                            run.Up, Vector3.up).normalized;
                        if (side.sqrMagnitude < 0.01f)
                            side = forward.normalized;
                        for (int step = 1; step <= 4; step++)
                        {
                            Vector3 unstuck = position + side * (0.24f * step);
                            if (CanSweepPose(
                                controller, transform.position,
                                transform.rotation, unstuck, rotation, mask))
                            {
                                transform.position = unstuck;
                                break;
                            }
                        }
                    }
                }
                run.Player.ResetFallGravity();
            }
            transform.rotation = rotation;
        }
        run.Up = Vector3.up;
        run.Attached = false;
        run.RemoteTilt = false;
        run.Ledge = null;
    }

    /// <summary>
    /// True only for the local player with a run that is attached and passes CanGrip; it is always
    /// false for remote players.
    /// </summary>
    internal bool IsGravityAttached(PlayerControllerB player)
    {
        GravityRun run;
        return player && player == LocalPlayer &&
            TryGetGravity(player.actualClientId, out run) &&
            run.Attached && CanGrip(player);
    }

    /// <summary>
    /// Refuses while the quick menu is open or chat is being typed. After a release, ReattachAt is
    /// set 0.75 s ahead.
    /// </summary>
    internal bool TryReleaseGravity(PlayerControllerB player)
    {
        if (!IsGravityAttached(player) ||
            (player.quickMenuManager && player.quickMenuManager.isMenuOpen) ||
            player.isTypingChat)
            return false;

        GravityRun run = gravityRuns[player.actualClientId];
        ReleaseGravity(run);
        run.ReattachAt = Time.time + 0.75f;
        return true;
    }

    /// <summary>
    /// Runs every frame. Runs that fail TryGetGravity are released and removed after the loop,
    /// because the dictionary cannot change while it is being enumerated.
    /// </summary>
    private void UpdateGravityPoses()
    {
        if (gravityRuns.Count == 0)
            return;

        expiredGravityRuns.Clear();
        foreach (KeyValuePair<ulong, GravityRun> entry in gravityRuns)
        {
            GravityRun run = entry.Value;
            if (!TryGetGravity(entry.Key, out _))
            {
                ReleaseGravity(run);
                expiredGravityRuns.Add(entry.Key);
            }
            else if (run.Player == LocalPlayer)
            {
                // Sending after a release matters: Attached is now false but SentTilt is still
                // true, so one untilted pose goes out and other machines release this player too.
                if (!CanGrip(run.Player))
                    ReleaseGravity(run);
                SendLocalGravityPose(entry.Key, run);
            }
            else if (run.RemoteTilt && CanGrip(run.Player))
            {
                // Eases at 590 degrees per unscaled second, about 9.8 degrees per frame at 60 fps,
                // toward the last received pose.
                run.VisiblePose = Quaternion.RotateTowards(
                    run.VisiblePose, run.Pose,
                    590f * Time.unscaledDeltaTime);
                run.Player.transform.rotation = run.VisiblePose;
            }
        }
        foreach (ulong client in expiredGravityRuns)
            gravityRuns.Remove(client);
    }

    /// <summary>
    /// Each run is released before the map is cleared, so no player is left tilted.
    /// </summary>
    private void ClearGravity()
    {
        foreach (GravityRun run in gravityRuns.Values)
            ReleaseGravity(run);
        gravityRuns.Clear();
    }

    /// <summary>
    /// Folds the body's turn into cameraTurn so the view starts where the old orientation had it.
    /// BlendGravityCamera then eases it back. The turn builds on any turn still pending and is
    /// capped at 28 degrees.
    /// </summary>
    private void BlendGravityTurn(Quaternion previous, Quaternion next)
    {
        Quaternion offset = (cameraTurn * previous *
            Quaternion.Inverse(next)).normalized;
        cameraTurn = Quaternion.RotateTowards(
            Quaternion.identity, offset,
            28f);
    }

    /// <summary>
    /// Acts only for the local player, and only when the tracked camera is that player's own
    /// gameplay camera.
    /// </summary>
    internal void RestoreGravityCamera(PlayerControllerB player)
    {
        if (!compensatedCamera)
            return;
        if (player != LocalPlayer || !player.gameplayCamera ||
            compensatedCamera != player.gameplayCamera.transform)
            return;
        ResetGravityCameraPose();
    }

    /// <summary>
    /// Restores the base local rotation only if the camera still holds the rotation applied here,
    /// within 0.1 degrees. If something else has changed it since, that change is kept. The visor
    /// is handled the same way, with a position tolerance of 0.00001 squared. Tracking ends either
    /// way.
    /// </summary>
    private void ResetGravityCameraPose()
    {
        if (compensatedCamera &&
            Quaternion.Angle(
                compensatedCamera.localRotation, cameraAppliedRotation) < 0.1f)
            compensatedCamera.localRotation = cameraBaseRotation;
        compensatedCamera = null;
        if (compensatedVisor &&
            (compensatedVisor.localPosition - visorAppliedPosition)
                .sqrMagnitude < 0.00001f &&
            Quaternion.Angle(
                compensatedVisor.localRotation, visorAppliedRotation) < 0.1f)
        {
            compensatedVisor.SetLocalPositionAndRotation(
                visorBasePosition, visorBaseRotation);
        }
        compensatedVisor = null;
    }

    /// <summary>
    /// Meant to run every frame for the local player. Anything other than a live player viewing
    /// through their own camera clears all camera state.
    /// </summary>
    internal void BlendGravityCamera(PlayerControllerB player)
    {
        if (player != LocalPlayer)
            return;
        if (!round || player.isPlayerDead || !player.gameplayCamera ||
            round.activeCamera != player.gameplayCamera)
        {
            ClearGravityCamera();
            return;
        }

        // The extra pitch is 25 degrees while attached, 18 until gravityLookDownUntil, and
        // otherwise 0. It moves at 100 degrees per second, so falling from 25 to 0 takes 0.25 s.
        float target = IsGravityAttached(player)
            ? 25f
            : Time.unscaledTime < gravityLookDownUntil
                ? 18f
                : 0f;
        float delta = Time.unscaledDeltaTime;
        gravityLookDown = Mathf.MoveTowards(
            gravityLookDown, target, 100f * delta);
        cameraTurn = Quaternion.RotateTowards(
            cameraTurn, Quaternion.identity,
            220f * delta);
        // Returns without touching the camera once both the pitch and the pending turn have faded
        // out.
        if (gravityLookDown < 0.1f &&
            Quaternion.Angle(cameraTurn, Quaternion.identity) < 0.1f)
            return;

        Transform camera = player.gameplayCamera.transform;
        compensatedCamera = camera;
        // The local rotation is recorded before it is changed, so ResetGravityCameraPose can
        // restore it.
        cameraBaseRotation = camera.localRotation;
        Quaternion before = camera.rotation;
        Vector3 intended = player.transform.up;
        Quaternion aligned = cameraTurn * before;
        // look is the sine of the view's elevation above the surface plane, so down is how far the
        // view can still pitch before it sits 78 degrees below that plane. Looking along the
        // surface gives 78, clamped to gravityLookDown, for example 25. Looking 70 degrees toward
        // the surface gives 8. Looking 78 degrees or more gives 0.
        float look = Vector3.Dot(aligned * Vector3.forward, intended);
        float down = Mathf.Asin(Mathf.Clamp(look, -1f, 1f)) *
            Mathf.Rad2Deg + 78f;
        float downward = Mathf.Clamp(down, 0f, gravityLookDown);
        // A positive angle about the local right axis pitches the view downward.
        camera.rotation = aligned * Quaternion.AngleAxis(
            downward, Vector3.right);
        cameraAppliedRotation = camera.localRotation;
        // The visor gets the same world rotation the camera just received.
        AlignGravityVisor(
            player.localVisor, camera, camera.rotation * Quaternion.Inverse(before));
    }

    /// <summary>
    /// Skips a visor that is the camera or shares its hierarchy, where moving one would also move
    /// the other. Otherwise it turns the visor rigidly about the camera position and stores the
    /// base and applied local values so ResetGravityCameraPose can check and undo them.
    /// </summary>
    private void AlignGravityVisor(
        Transform visor, Transform camera, Quaternion delta)
    {
        if (!visor || visor == camera ||
            visor.IsChildOf(camera) || camera.IsChildOf(visor))
            return;
        compensatedVisor = visor;
        visorBasePosition = visor.localPosition;
        visorBaseRotation = visor.localRotation;
        visor.SetPositionAndRotation(
            camera.position + delta * (visor.position - camera.position),
            delta * visor.rotation);
        visorAppliedPosition = visor.localPosition;
        visorAppliedRotation = visor.localRotation;
    }

    /// <summary>
    /// Resets the camera and visor, then drops the pending turn, the pitch and any scheduled
    /// look-down.
    /// </summary>
    private void ClearGravityCamera()
    {
        ResetGravityCameraPose();
        cameraTurn = Quaternion.identity;
        gravityLookDown = 0f;
        gravityLookDownUntil = 0f;
    }

    /// <summary>
    /// Sends at once when the tilt state has changed since the last send. Otherwise it sends at
    /// most every 0.05 s, and only after at least 0.75 degrees of turn. Nothing is sent while the
    /// player is unattached and the last state sent was untilted.
    /// </summary>
    private void SendLocalGravityPose(ulong client, GravityRun run)
    {
        if (!run.Attached && !run.SentTilt)
            return;
        Quaternion pose = run.Player.transform.rotation;
        if (run.SentTilt == run.Attached &&
            (Time.time < run.NextPose ||
            Quaternion.Angle(run.LastSentPose, pose) < 0.75f))
            return;

        run.NextPose = Time.time + 0.05f;
        run.SentTilt = run.Attached;
        run.LastSentPose = pose;
        // The server has no hop to make, so it fans the pose out directly; a client sends it to
        // the server to relay.
        if (network.IsServer)
            RelayGravityPose(client, run.Attached, pose);
        else
            SendGravityPose(NetworkManager.ServerClientId, client,
                run.Attached, pose);
    }

    /// <summary>
    /// Layout: map seed, player id, tilt flag, rotation. GravityPoseSize must equal the size of
    /// these fields, because ReceiveGravityPose drops any other length.
    /// </summary>
    private void SendGravityPose(
        ulong to, ulong player, bool tilted, Quaternion pose)
    {
        if (messenger == null)
            return;
        using FastBufferWriter writer = new(
            GravityPoseSize, Allocator.Temp);
        writer.WriteValueSafe(round.randomMapSeed);
        writer.WriteValueSafe(player);
        writer.WriteValueSafe(tilted);
        writer.WriteValueSafe(pose);
        messenger.SendNamedMessage(
            GravityPoseMessage, to, writer, NetworkDelivery.Unreliable);
    }

    /// <summary>
    /// Skips the player the pose is about and the server itself.
    /// </summary>
    private void RelayGravityPose(ulong source, bool tilted, Quaternion pose)
    {
        foreach (ulong destination in network.ConnectedClientsIds)
            if (destination != source && destination != network.LocalClientId)
                SendGravityPose(destination, source, tilted, pose);
    }

    /// <summary>
    /// Drops a message unless: its length is exact; its seed matches this round; on the server, the
    /// sender is the player it describes; on a client, it came from the server. It also drops poses
    /// about this machine's own player and poses for players with no run.
    /// </summary>
    private void ReceiveGravityPose(ulong sender, FastBufferReader reader)
    {
        if (!CanUseShopAbilities ||
            reader.Length - reader.Position != GravityPoseSize)
            return;
        reader.ReadValueSafe(out int seed);
        reader.ReadValueSafe(out ulong player);
        if (seed != round.randomMapSeed ||
            (network.IsServer
                ? sender != player
                : sender != NetworkManager.ServerClientId) ||
            player == network.LocalClientId ||
            !TryGetGravity(player, out GravityRun run))
            return;
        reader.ReadValueSafe(out bool tilted);
        reader.ReadValueSafe(out Quaternion pose);
        float length = Quaternion.Dot(pose, pose);
        // Keeps only near-unit rotations: a squared length from 0.98 to 1.02. The negated
        // comparisons also reject NaN, since any comparison with NaN is false.
        if (!(length > 0.98f) || !(length < 1.02f))
            return;
        run.Pose = pose.normalized;
        if (tilted)
        {
            // Smoothing starts from the player's current rotation only when a tilt begins, so
            // later poses keep easing without jumps.
            if (!run.RemoteTilt)
                run.VisiblePose = run.Player.transform.rotation;
            run.RemoteTilt = true;
        }
        else
        {
            // The release sets an upright rotation for the remote player, which is then replaced
            // by the exact received pose.
            ReleaseGravity(run);
            run.Player.transform.rotation = run.Pose;
        }
        if (network.IsServer)
            RelayGravityPose(player, tilted, run.Pose);
    }

    /// <summary>
    /// Keeps trying until it succeeds once per campaign. RoofScrapIssued is saved through
    /// needsSave. Candidates must be listed in BaseRoofScrap, be scrap, have a positive max value
    /// no lower than the min, and have a prefab with a NetworkObject whose GrabbableObject points
    /// back at the same Item.
    /// </summary>
    private void TrySpawnRoofScrap()
    {
        RoundManager spawner = RoundManager.Instance;
        if (campaign.RoofScrapIssued || !shopPosition.HasValue ||
            !HasLanded || !spawner || !round.allItemsList)
            return;
        List<Item> scrap = round.allItemsList.itemsList.FindAll(item =>
            item && BaseRoofScrap.Contains(item.name) && item.isScrap &&
            item.maxValue > 0 && item.maxValue >= item.minValue &&
            item.spawnPrefab && item.spawnPrefab.TryGetComponent(out NetworkObject _) &&
            item.spawnPrefab.TryGetComponent(out GrabbableObject grabbable) &&
            grabbable.itemProperties == item);
        if (scrap.Count == 0)
            return;

        Item item = scrap[roofScrapRandom.Next(scrap.Count)];
        // Random.Next excludes the upper bound, so min 30 and max 80 give 30 to 79; equal bounds
        // return the min. Example: 50 with a multiplier of 0.4 truncates to 20, and the result
        // never drops below 1.
        int value = roofScrapRandom.Next(item.minValue, item.maxValue);
        int globalValue = Mathf.Max(
            1, (int)(value * spawner.scrapValueMultiplier));
        // Items that spawn on the ground are raised at least 0.4 above the roof height, and others
        // at least 0.02.
        float verticalOffset = item.itemSpawnsOnGround
            ? Mathf.Max(0.4f, item.verticalOffset + 0.1f)
            : Mathf.Max(0.02f, item.verticalOffset);
        Vector3 spot = shopPosition.Value +
            new Vector3(4.3f, 4.35f + verticalOffset, 2.6f);
        GrabbableObject spawnedScrap = UnityEngine.Object.Instantiate(
            item.spawnPrefab, spot, Quaternion.Euler(item.restingRotation))
            .GetComponent<GrabbableObject>();
        spawnedScrap.SetScrapValue(globalValue);
        spawnedScrap.NetworkObject.Spawn();
        roofScrap = spawnedScrap;
        campaign.RoofScrapIssued = true;
        needsSave = true;
        Logger.LogInfo($"Scrap spawned on the Bummer Mart roof: {item.itemName} ({globalValue} credits).");
    }

    /// <summary>
    /// Applies the shared value once per object id. It waits until the object has spawned on this
    /// machine and skips values of 0 or less.
    /// </summary>
    private void SyncRoofScrap()
    {
        ulong scrapId = status.RoofScrap;
        if (status.RoofScrapValue <= 0 || syncedRoofScrap == scrapId ||
            !network.SpawnManager.SpawnedObjects.TryGetValue(
                scrapId, out NetworkObject scrapObject) ||
            !scrapObject.TryGetComponent(out GrabbableObject scrap))
            return;

        scrap.SetScrapValue(status.RoofScrapValue);
        syncedRoofScrap = scrapId;
    }

    /// <summary>
    /// Scanner vision lasts while server time is before scanVisionUntil and the living player views
    /// through their own camera; otherwise it is torn down. Every 0.5 unscaled seconds the smoke
    /// list is rebuilt. A visible particle renderer counts as smoke when it, or any ancestor, has a
    /// name containing one of the listed words, ignoring case.
    /// </summary>
    private void UpdateScannerVision(
        PlayerControllerB player, double now)
    {
        if (now >= scanVisionUntil || !player || player.isPlayerDead ||
            !player.gameplayCamera ||
            round.activeCamera != player.gameplayCamera)
        {
            if (scannerCamera)
                StopScannerVision();
            return;
        }

        if (scannerCamera != player.gameplayCamera)
            StartScannerVision(player.gameplayCamera);
        if (Time.unscaledTime < nextSmokeScan)
            return;

        nextSmokeScan = Time.unscaledTime + 0.5f;
        smokeRenderers.Clear();
        ParticleSystemRenderer[] particles =
            UnityEngine.Object.FindObjectsByType<ParticleSystemRenderer>(
                FindObjectsSortMode.None);
        foreach (ParticleSystemRenderer particle in particles)
        {
            if (!particle || !particle.enabled ||
                !particle.gameObject.activeInHierarchy)
                continue;
            for (Transform ancestor = particle.transform;
                 ancestor;
                 ancestor = ancestor.parent)
            {
                string name = ancestor.name;
                if (name.IndexOf(
                        "smoke", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf(
                        "steam", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf(
                        "fog", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf(
                        "smog", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf(
                        "dust cloud", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf(
                        "spore cloud", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    smokeRenderers.Add(particle);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Saves the camera's custom-settings flag plus the override bit and value for atmospheric
    /// scattering and volumetrics, then forces both off. It adds a child point light that stays
    /// disabled except during this camera's render. Its volumetric dimmer is 0, so it does not
    /// light fog.
    /// </summary>
    private void StartScannerVision(Camera camera)
    {
        StopScannerVision();
        scannerCamera = camera;
        scannerCameraSettings = camera.GetComponent<HDAdditionalCameraData>();
        if (scannerCameraSettings)
        {
            usedCustomSettings = scannerCameraSettings.customRenderingSettings;
            usedFogOverride = scannerCameraSettings
                .renderingPathCustomFrameSettingsOverrideMask
                .mask[(uint)CameraFog];
            renderedFog = scannerCameraSettings.renderingPathCustomFrameSettings
                .IsEnabled(CameraFog);
            usedVolumeOverride = scannerCameraSettings
                .renderingPathCustomFrameSettingsOverrideMask
                .mask[(uint)CameraVolumes];
            renderedVolumes = scannerCameraSettings.renderingPathCustomFrameSettings
                .IsEnabled(CameraVolumes);
            scannerCameraSettings.customRenderingSettings = true;
            SetFogFrameSetting(CameraFog, true, false);
            SetFogFrameSetting(
                CameraVolumes, true, false);
        }

        GameObject lamp = new("Scanadol night vision");
        lamp.transform.SetParent(camera.transform, false);
        scannerLamp = lamp.AddComponent<Light>();
        scannerLamp.enabled = false;
        scannerLamp.type = LightType.Point;
        scannerLamp.shadows = LightShadows.None;
        scannerLamp.color = new Color(0.71f, 0.90f, 0.84f);
        HDAdditionalLightData data = lamp.AddComponent<HDAdditionalLightData>();
        data.volumetricDimmer = 0f;
        data.SetRange(16f);
        data.SetIntensity(7900f, LightUnit.Lumen);
        RenderPipelineManager.beginCameraRendering += MaskScannerSmoke;
        RenderPipelineManager.endCameraRendering += RestoreScannerSmoke;
    }

    /// <summary>
    /// Acts only for the scanner camera, so other cameras still see smoke and no lamp. Renderers
    /// already forced off are skipped and not recorded, so restoring never turns on one that
    /// something else hid.
    /// </summary>
    private void MaskScannerSmoke(
        ScriptableRenderContext context, Camera camera)
    {
        if (camera != scannerCamera)
            return;
        if (scannerLamp)
            scannerLamp.enabled = true;
        foreach (ParticleSystemRenderer renderer in smokeRenderers)
        {
            if (!renderer || renderer.forceRenderingOff)
                continue;
            renderer.forceRenderingOff = true;
            maskedSmoke.Add(renderer);
        }
    }

    private void RestoreScannerSmoke(
        ScriptableRenderContext context, Camera camera)
    {
        if (camera == scannerCamera)
            UnmaskSmoke();
    }

    /// <summary>
    /// Turns the lamp off and shows again only the renderers this code hid.
    /// </summary>
    private void UnmaskSmoke()
    {
        if (scannerLamp)
            scannerLamp.enabled = false;
        foreach (ParticleSystemRenderer renderer in maskedSmoke)
            if (renderer)
                renderer.forceRenderingOff = false;
        maskedSmoke.Clear();
    }

    /// <summary>
    /// Removing a handler that was never added leaves a C# event unchanged, so this can also run
    /// before any start. The saved HDRP values are written back before the references are dropped.
    /// </summary>
    private void StopScannerVision()
    {
        RenderPipelineManager.beginCameraRendering -= MaskScannerSmoke;
        RenderPipelineManager.endCameraRendering -= RestoreScannerSmoke;
        UnmaskSmoke();
        if (scannerLamp)
            UnityEngine.Object.Destroy(scannerLamp.gameObject);
        if (scannerCameraSettings)
        {
            scannerCameraSettings.customRenderingSettings = usedCustomSettings;
            SetFogFrameSetting(
                CameraFog, usedFogOverride, renderedFog);
            SetFogFrameSetting(
                CameraVolumes,
                usedVolumeOverride, renderedVolumes);
        }
        scannerCamera = null;
        scannerCameraSettings = null;
        scannerLamp = null;
        smokeRenderers.Clear();
        nextSmokeScan = 0f;
    }

    /// <summary>
    /// The mask bit decides whether the camera's own value replaces the default; enabled is that
    /// value.
    /// </summary>
    private void SetFogFrameSetting(
        FrameSettingsField field, bool overridesDefault, bool enabled)
    {
        scannerCameraSettings
            .renderingPathCustomFrameSettingsOverrideMask.mask[(uint)field] =
            overridesDefault;
        scannerCameraSettings.renderingPathCustomFrameSettings.SetEnabled(
            field, enabled);
    }

    /// <summary>
    /// Runs every frame. When abilities become unavailable, tool state is cleared once, while
    /// toolSeed is set. The effect list is walked backwards so RemoveAt does not skip entries.
    /// Effects whose update returns false are finished and then removed. A dead local player loses
    /// scanner vision and any jump boost.
    /// </summary>
    private void UpdateShopTools()
    {
        if (!CanUseShopAbilities)
        {
            if (toolSeed.HasValue)
                ClearShopTools();
            return;
        }
        SetToolLanding(round.randomMapSeed);
        double now = network.ServerTime.Time;
        UpdateCookieReservations(now);
        UpdateBatteryReservations(now);
        for (int index = toolEffects.Count - 1; index >= 0; index--)
        {
            if (UpdateToolEffect(toolEffects[index], now))
                continue;
            FinishTool(toolEffects[index]);
            toolEffects.RemoveAt(index);
        }
        PlayerControllerB player = LocalPlayer;
        UpdateHotDog(player);
        if (player && player.isPlayerDead)
        {
            scanVisionUntil = 0;
            ResetCookieJump();
            activeJumpMultiplier = 1f;
        }
        UpdateScannerVision(player, now);
        UpdateToolMarkers(now);
    }

    /// <summary>
    /// When a boost is already granted, Insoles starts the jump. Otherwise it submits a request,
    /// with at most one new request every 2 s.
    /// </summary>
    private void UseShopTool(PlayerControllerB player, ProductId product)
    {
        if (!CanUseLocalSupply(player, product))
            return;
        if (product == ProductId.Insoles)
        {
            if (readyJumpMultiplier > 1f)
            {
                StartCookieJump(player);
                return;
            }
            if (Time.unscaledTime < awaitingJumpApprovalUntil)
                return;
            awaitingJumpApprovalUntil = Time.unscaledTime + 2f;
        }

        Transform camera = player.gameplayCamera.transform;
        Vector3 forward = camera.forward;
        // Gloves push sideways when strafe input exceeds 0.2, for example x -0.6 gives the
        // camera's left; otherwise they push backward. The direction is flattened to horizontal
        // and falls back to the body's back when the camera looks nearly straight up or down.
        if (product == ProductId.Gloves)
        {
            float side = player.moveInputVector.x;
            forward = Mathf.Abs(side) > 0.2f
                ? camera.right * Mathf.Sign(side)
                : -camera.forward;
            forward = Vector3.ProjectOnPlane(forward, Vector3.up);
            if (forward.sqrMagnitude < 0.01f)
                forward = -player.transform.forward;
            forward.Normalize();
        }
        SubmitTool(product, camera.position, forward);
    }
}
