/*
 * Builds the ice visuals procedurally: a grain texture, a faceted crystal mesh, translucent unlit
 * HDRP materials, ice shells around players and a short breath particle blast. It tests whether a
 * frost area reaches a player or an enemy through colliders, mesh vertices or a fallback point,
 * each passed through ClearFrostPath. It also runs a wall-crawling gravity mode in which the local
 * player moves along tilted surfaces, turns onto surfaces ahead and is stood back upright on
 * release. BuildFrostVisuals lazily fills the shared frost fields, gravityRuns holds per-client
 * runs keyed by client id, and body turns are folded into cameraTurn.
 */
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using Saltanis.Wallet;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UInput = UnityEngine.InputSystem.UI.InputSystemUIInputModule;
using InputField = TMPro.TMP_InputField;

namespace ZabkowySklep;

public sealed partial class ShopPlugin : BaseUnityPlugin
{
	/// <summary>
	/// Fills a 64×64 repeating texture from two Perlin layers plus a ridge term, then uploads it
	/// with mipmaps. Because size is 64, scale is 1, so broad noise has about 0.11 cycles per pixel
	/// and fine noise 0.54.
	/// </summary>
	private static Texture2D BuildFrostCoatingTexture()
	{
		const int size = 64;
		var pixels = new Color32[size * size];
		for (var y = 0; y < size; y++)
			for (var x = 0; x < size; x++)
			{
				// Large interlocking grains under finer sparkle keep the ice readable without noisy tiling.
				const float scale = size / 64f;
				var broad = Mathf.PerlinNoise(x * 0.11f * scale + 13.7f, y * 0.11f * scale + 18.2f);
				var fine = Mathf.PerlinNoise(x * 0.54f * scale + 31.1f, y * 0.54f * scale + 9.3f);
				// The ridge term peaks where broad is exactly .5. For example, broad .5 and fine
				// .5 give .29 + .115 + .5 = .905, which is nearly the light tint. Broad .2 gives
				// (1 - .6)^12 ≈ 0, so the sum is about .23 and the pixel stays dark blue.
				var seams = Mathf.Clamp01(broad * 0.58f + fine * 0.23f + Mathf.Pow(1f - Mathf.Abs(broad - .5f) * 2f, 12f) * .5f);
				pixels[y * size + x] = Color.Lerp(new Color(.14f, .43f, .65f), new Color(.84f, .97f, 1f), seams);
			}
		var texture = new Texture2D(size, size, TextureFormat.RGBA32, true)
		{
			name = "FrostBites ice grains",
			filterMode = FilterMode.Bilinear,
			wrapMode = TextureWrapMode.Repeat
		};
		texture.SetPixels32(pixels);
		// The second true releases the CPU copy, so these pixels cannot be read back from the
		// texture afterwards.
		texture.Apply(true, true);
		return texture;
	}
	/// <summary>
	/// The overlaps set is prepared by the caller. Without an enabled CharacterController, only a
	/// point 0.8 above the player's origin is tested. Otherwise the controller must be in overlaps
	/// and also pass the collider test.
	/// </summary>
	private bool FrostAreaHitsPlayer(FrostArea area, Vector3 source, HashSet<Collider> overlaps, PlayerControllerB player)
	{
		if (!player.thisController || !player.thisController.enabled)
			return ClearFrostPath(area, source, player.transform.position + Vector3.up * .8f, player.transform);
		return overlaps.Contains(player.thisController) && FrostColliderHit(area, source, player.thisController, player.transform);
	}
	/// <summary>
	/// Tries up to three points in order and stops at the first one ClearFrostPath accepts: the
	/// bounds center, then the collider point nearest to the area's closest point to that center,
	/// then the area's closest point to that contact.
	/// </summary>
	private bool FrostColliderHit(FrostArea area, Vector3 source, Collider collider, Transform target)
	{
		var fallback = collider.bounds.center;
		if (ClearFrostPath(area, source, fallback, target)) return true;
		var requested = area.ClosestPoint(fallback);
		// Collider.ClosestPoint only supports convex mesh colliders; concave meshes fall back to their bounds.
		var contact = collider is MeshCollider { convex: false } ? collider.bounds.ClosestPoint(requested) : collider.ClosestPoint(requested);
		return ClearFrostPath(area, source, contact, target) || ClearFrostPath(area, source, area.ClosestPoint(contact), target);
	}
	/// <summary>
	/// Only colliders and renderers whose nearest EnemyAI parent is this enemy count as its body.
	/// An enemy made of several parts is therefore checked part by part, and parts belonging to a
	/// nested enemy are skipped.
	/// </summary>
	private bool EnemyInFrostArea(FrostArea area, Vector3 source, HashSet<Collider> overlaps, EnemyAI enemy)
	{
		var body = enemy.transform;
		var foundBody = false;
		foreach (var collider in body.GetComponentsInChildren<Collider>())
		{
			// Trigger colliders count only when they carry this enemy's collision detector.
			if (!collider.enabled || collider.GetComponentInParent<EnemyAI>() != enemy || (collider.isTrigger && !(collider.TryGetComponent(out EnemyAICollisionDetect detector) && detector.mainScript == enemy)))
				continue;
			// Marks that the enemy has a usable body, so the point fallback at the end is skipped
			// even when no part hits.
			foundBody = true;
			if (overlaps.Contains(collider) && FrostColliderHit(area, source, collider, body))
				return true;
		}
		// Model renderers belonging to this enemy are checked against the area as well.
		foreach (var renderer in body.GetComponentsInChildren<Renderer>())
		{
			if (!renderer.enabled || !FrostCoating.IsModelRenderer(renderer) || renderer.GetComponentInParent<EnemyAI>() != enemy)
				continue;
			foundBody = true;
			// The cheap bounds test runs first, so only renderers that may overlap pay for a
			// per-vertex check.
			if (area.MayOverlap(renderer.bounds) && FrostMeshHit(area, source, renderer, body))
				return true;
		}
		// Returns false when body parts existed but none was reached. Only an enemy with no usable
		// collider or renderer is tested at its eye, or 0.8 above its root.
		return foundBody ? false : ClearFrostPath(area, source, enemy.eye ? enemy.eye.position : body.position + Vector3.up * .8f, body);
	}
	/// <summary>
	/// Checks every vertex of the renderer's mesh in world space and stops at the first one with a
	/// clear path. Skinned meshes are baked into the single shared frostHitMesh, so each call
	/// overwrites the previous pose.
	/// </summary>
	private bool FrostMeshHit(FrostArea area, Vector3 source, Renderer renderer, Transform target)
	{
		Mesh mesh;
		if (renderer is SkinnedMeshRenderer skinned)
		{
			if (!frostHitMesh) frostHitMesh = new Mesh { name = "FrostBites posed hit surface" };
			skinned.BakeMesh(frostHitMesh);
			mesh = frostHitMesh;
		}
		else mesh = renderer.GetComponent<MeshFilter>().sharedMesh;
		// Unreadable meshes fall back to their renderer bounds.
		if (!mesh.isReadable)
		{
			var bounds = renderer.bounds;
			var contact = bounds.ClosestPoint(area.ClosestPoint(bounds.center));
			return ClearFrostPath(area, source, contact, target);
		}
		// Refills the reused frostVertices list, which avoids allocating a new array per renderer.
		mesh.GetVertices(frostVertices);
		var matrix = renderer.localToWorldMatrix;
		foreach (var vertex in frostVertices)
			if (ClearFrostPath(area, source, matrix.MultiplyPoint3x4(vertex), target)) return true;
		return false;
	}
	/// <summary>
	/// Returns null when no HDRP Unlit shader exists. The shell is parented without keeping world
	/// position, so every offset below is local to target.
	/// </summary>
	internal GameObject CreateFrostShell(Transform target, PlayerControllerB player)
	{
		if (!BuildFrostVisuals()) return null;
		var shell = new GameObject("FrostBites ice shell");
		shell.transform.SetParent(target, false);
		// The local player gets only the ring of shards and no body block.
		var local = player && player == LocalPlayer;
		// Standing, height is 1.85, which puts the body center at 0.888.
		var height = player.isCrouching ? 1.18f : 1.85f;
		var body = Vector3.up * (height * .48f);
		if (!local) AddIce(shell.transform, "Frosted body", body,
			new Vector3(.44f, height * .56f, .44f), Quaternion.Euler(0, 22.5f, 0));
		for (var i = 0; i < 7; i++)
		{
			var heading = i * 360f / 7f;
			var rotation = Quaternion.Euler(0, heading, 0);
			// Shard lengths cycle through .17, .225 and .28 of height. For standing i = 0, the
			// length is .3145 and the center lies .888 - .851 + .173 ≈ .21 above the origin.
			var shard = height * (.17f + (i % 3) * .055f);
			var outward = rotation * Vector3.forward * .3652f;
			var position = body + outward + Vector3.up * (-height * .46f + shard * .55f);
			// The 19° pitch about local X leans each shard's top outward along its heading.
			AddIce(shell.transform, "Ice shard", position, new Vector3(.1232f, shard, .1232f), rotation * Quaternion.Euler(19, 0, 0));
		}
		return shell;
	}
	private void AddIce(Transform parent, string name, Vector3 position, Vector3 size, Quaternion rotation)
	{
		var shard = new GameObject(name);
		shard.transform.SetParent(parent, false);
		shard.transform.SetLocalPositionAndRotation(position, rotation);
		shard.transform.localScale = size;
		// All shards share frostCrystal and frostMaterial, so destroying them in
		// DisposeFrostVisuals affects every existing shell.
		shard.AddComponent<MeshFilter>().sharedMesh = frostCrystal;
		var renderer = shard.AddComponent<MeshRenderer>();
		renderer.sharedMaterial = frostMaterial;
		renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
	}
	private void ShowFrostBreath(Transform anchor, Vector3 position, Quaternion rotation)
	{
		if (!BuildFrostVisuals()) return;
		var breath = new GameObject("FrostBites breath");
		// Prunes already-destroyed breaths first, so the list only holds live emitters.
		frostBreaths.RemoveAll(previous => !previous);
		frostBreaths.Add(breath);
		// Parent to the anchor, when one is given, so the emitter follows it.
		breath.transform.SetPositionAndRotation(position, rotation * Quaternion.Euler(9f, 0, 0));
		if (anchor) breath.transform.SetParent(anchor, true);
		var effect = breath.AddComponent<ParticleSystem>();
		// A new particle system starts playing; stop it so its settings can be changed.
		effect.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
		var main = effect.main;
		main.loop = false; main.duration = .2f; main.startLifetime = new(.27f, .42f);
		main.startSpeed = new(8f, 11.5f); main.startSize = new(.13f, .4f);
		main.startRotation = new(0, Mathf.PI * 2);
		// World simulation keeps emitted particles where they were released even if the anchor
		// moves.
		main.simulationSpace = ParticleSystemSimulationSpace.World;
		var shape = effect.shape;
		shape.shapeType = ParticleSystemShapeType.Cone;
		// A cone half-angle of atan(.3), about 16.7°, spreads .3 units sideways per unit of
		// travel.
		shape.angle = Mathf.Atan(.3f) * Mathf.Rad2Deg;
		shape.radius = .025f;
		// Two bursts form the blast; particles hitting map geometry die on contact.
		var emission = effect.emission;
		emission.rateOverTime = 0;
		// The bursts release 32 particles at once and 28 more at .06 s, 60 in total.
		emission.SetBursts(new[] { new ParticleSystem.Burst(0, 32), new ParticleSystem.Burst(.06f, 28) });
		var size = effect.sizeOverLifetime; size.enabled = true;
		// Each particle grows from .36 to 1.75 times its start size over its lifetime.
		size.size = new(1f, AnimationCurve.Linear(0, .36f, 1, 1.75f));
		var fade = effect.colorOverLifetime; fade.enabled = true;
		fade.color = new(new Gradient
		{ colorKeys = new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
			alphaKeys = new[] { new GradientAlphaKey(.65f, 0), new GradientAlphaKey(1, .25f), new GradientAlphaKey(0, 1) } });
		var collision = effect.collision;
		collision.enabled = true; collision.type = ParticleSystemCollisionType.World;
		collision.collidesWith = ToolGeometry; collision.enableDynamicColliders = false;
		// A lifetimeLoss of 1 ends a particle on its first collision.
		collision.lifetimeLoss = 1; collision.radiusScale = .45f;
		var renderer = effect.GetComponent<ParticleSystemRenderer>();
		renderer.renderMode = ParticleSystemRenderMode.Billboard;
		renderer.sharedMaterial = frostMistMaterial;
		renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
		effect.Play();
		PlayUseSound(ProductId.IceCream, position);
		// Keep the last particles visible briefly but let overlapping breaths free their nodes quickly.
		Destroy(breath, .85f);
	}
	/// <summary>
	/// Built once. frostCrystal is assigned last and acts as the built flag. If the shader is
	/// missing, false is returned on every call and nothing is created.
	/// </summary>
	private bool BuildFrostVisuals()
	{
		if (frostCrystal) return true;
		// Unlit HDRP keeps the ice independent of scene lighting.
		var shader = Shader.Find("HDRP/Unlit");
		if (!shader) return false;
		frostMaterial = IceMaterial(shader, "FrostBites translucent ice", new Color(.39f, .82f, 1f, .35f));
		frostMistMaterial = IceMaterial(shader, "FrostBites cold mist", new Color(.69f, .88f, .95f, .44f));
		// A black emissive keeps the mist from glowing with the ice tint.
		frostMistMaterial.SetColor("_EmissiveColor", Color.black);
		frostMistTexture = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = "FrostBites soft mist", wrapMode = TextureWrapMode.Clamp };
		var cloud = new Color32[32 * 32];
		for (var y = 0; y < 32; y++)
			for (var x = 0; x < 32; x++)
			{
				var p = new Vector2((x + 0.5f) / 32 * 2 - 1, (y + 0.5f) / 32 * 2 - 1);
				var radial = Mathf.Clamp01(1 - p.sqrMagnitude);
				// Squared radial falloff with noise-varied strength. At the center alpha is .57–1,
				// and a corner pixel with p ≈ (-.97, -.97) has sqrMagnitude 1.88, so it is clamped
				// fully transparent.
				var alpha = radial * radial * Mathf.Lerp(.57f, 1f, Mathf.PerlinNoise(x * .17f, y * .17f));
				cloud[y * 32 + x] = new(255, 255, 255, (byte)(alpha * 255));
			}
		frostMistTexture.SetPixels32(cloud); frostMistTexture.Apply(false, true);
		frostMistMaterial.SetTexture("_UnlitColorMap", frostMistTexture);
		// Sixteen vertices: 0 is the bottom tip, 1–7 the lower ring, 8–14 the narrower upper ring,
		// and 15 the top tip.
		var vertices = new Vector3[16];
		var faces = new List<int>(84);
		vertices[0] = Vector3.down;
		vertices[^1] = Vector3.up;
		for (var i = 0; i < 7; i++)
		{
			var angle = i * Mathf.PI * 2 / 7;
			var around = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
			var lower = 1 + i;
			var upper = 1 + (i + 1) % 7;
			vertices[lower] = around + Vector3.down * .67f;
			vertices[lower + 7] = around * .79f + Vector3.up * .63f;
			// Each of the 7 sides adds four triangles (bottom cap, two side faces, top cap),
			// giving 84 indices, which matches the list capacity.
			faces.AddRange(new[] { 0, lower, upper, lower, lower + 7, upper, upper, lower + 7, upper + 7, vertices.Length - 1, upper + 7, lower + 7 });
		}
		frostCrystal = new Mesh { name = "Faceted frost crystal", vertices = vertices, triangles = faces.ToArray() };
		// Normals are computed from the shared vertices.
		frostCrystal.RecalculateNormals();
		return true;
	}
	private static Material IceMaterial(Shader shader, string name, Color color)
	{
		var material = new Material(shader) { name = name };
		material.SetColor("_UnlitColor", color);
		material.SetColor("_EmissiveColor", new(.1f, .38f, .55f));
		// Keep the emissive tint independent of camera exposure.
		material.SetFloat("_EmissiveExposureWeight", 0);
		// Switches the material to a transparent surface. ValidateMaterial then updates its
		// keywords and passes to match the properties set.
		UnityEngine.Rendering.HighDefinition.HDMaterial.SetSurfaceType(material, transparent: true);
		UnityEngine.Rendering.HighDefinition.HDMaterial.ValidateMaterial(material);
		return material;
	}
	private void ClearFrostBreaths()
	{
		foreach (var breath in frostBreaths) if (breath) Destroy(breath);
		frostBreaths.Clear();
	}
	/// <summary>
	/// Every shared frost asset is destroyed here, including the coating material and texture,
	/// which are not built in BuildFrostVisuals.
	/// </summary>
	private void DisposeFrostVisuals()
	{
		// Stop remaining breath effects before their shared meshes and materials disappear.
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
	/// Replaces any existing run for the client, so Attached, Up and cooldowns start fresh. until
	/// is compared against network server time.
	/// </summary>
	private void BeginGravity(ulong client, double until) { gravityRuns[client] = new GravityRun { Player = PlayerFromClient(client), Until = until }; }
	private bool TryGetGravity(ulong client, out GravityRun run)
	{
		// Fails when the run, the network or the moon drawing state is missing, or when the player
		// is gone, not controlled or dead. Otherwise the run lasts while server time is below
		// Until, and run is still returned.
		if (!gravityRuns.TryGetValue(client, out run) || !network || !CanDrawOnMoon || !run.Player || !run.Player.isPlayerControlled || run.Player.isPlayerDead) return false;
		return network.ServerTime.Time < run.Until;
	}
	// About 18 degrees of tilt.
	private static bool HasTilt(Vector3 up) => up.y < .95f;
	private static bool CanGrip(PlayerControllerB player) => !player.inSpecialInteractAnimation && !player.inVehicleAnimation && !player.isClimbingLadder && !player.jetpackControls && !player.disablingJetpackControls && !player.inTerminalMenu;
	/// <summary>
	/// Clears the NonGripLayers bits from ToolGeometry.
	/// </summary>
	private int GripGeometry => ToolGeometry & ~NonGripLayers;
	/// <summary>
	/// Stands in for controller.Move. Any player other than the local one, or one without an active
	/// run, moves normally.
	/// </summary>
	internal CollisionFlags MoveWithGravity(CharacterController controller, Vector3 motion, PlayerControllerB player)
	{
		if (player != LocalPlayer || !TryGetGravity(player.actualClientId, out var run)) return controller.Move(motion);
		// A leap or vertical movement is the player explicitly taking off. Land normally until re-gripping.
		if (!CanGrip(player) || Time.time < run.ReattachAt || !run.Attached && (player.fallValue > 1f || activeJumpMultiplier > 1f)) { ReleaseGravity(run); return controller.Move(motion); }
		var root = player.transform; var old = run.Up; var position = root.position;
		// Subtracts fallValue × deltaTime along world up from the motion, then flattens it onto
		// the current surface plane.
		var desired = Vector3.ProjectOnPlane(motion - Vector3.up * player.fallValue * Time.deltaTime, old);
		var push = Vector3.ProjectOnPlane(root.right * player.moveInputVector.x + root.forward * player.moveInputVector.y, old);
		var pushUnit = push.normalized; var mask = GripGeometry;
		var cornerOrigin = position + old * .38f;
		// With radius .4 and a step of .05, the reach is .61; it is always kept within .42–1.15.
		var cornerDistance = Mathf.Clamp(controller.radius + desired.magnitude + .16f, .42f, 1.15f);
		var originalRotation = root.rotation;
		// Pushing into a surface ahead turns onto it; otherwise the player stays on the current surface.
		if (push.sqrMagnitude > .04f &&
			Physics.Raycast(cornerOrigin, pushUnit, out var corner, cornerDistance, mask, QueryTriggerInteraction.Ignore) &&
			Vector3.Dot(old, corner.normal) < .55f && Vector3.Dot(pushUnit, corner.normal) < -.55f && TryTurnCorner(controller, root, old, corner, mask))
		{
			// Rotates the remaining motion into the new surface plane, so the step continues on
			// the wall just turned onto.
			desired = Quaternion.FromToRotation(old, corner.normal) * desired; run.Up = corner.normal; run.Attached = true;
			BlendGravityTurn(originalRotation, root.rotation);
		}
		else if (Physics.Raycast(cornerOrigin, -old, out var now, .64f, mask, QueryTriggerInteraction.Ignore) && Vector3.Dot(old, now.normal) > .55f)
			run.Attached = HasTilt(old);
		else { ReleaseGravity(run); return controller.Move(motion); }
		if (!run.Attached) return controller.Move(motion);
		// Resets the game's fall gravity so it does not build up while attached.
		player.ResetFallGravity(); return MoveAlongSurface(controller, root, run.Up, desired, mask);
	}
	/// <summary>
	/// Places the foot on the hit point, lifted by the surface gap and moved .18 along the old up
	/// projected into the new plane. If the rotated capsule would overlap geometry, it returns
	/// false and leaves the transform unchanged.
	/// </summary>
	private static bool TryTurnCorner(CharacterController controller, Transform root, Vector3 oldUp, RaycastHit corner, int mask)
	{
		var up = corner.normal;
		var attachedForward = Vector3.ProjectOnPlane(oldUp, up).normalized;
		var foot = corner.point + up * SurfaceGap(controller) + attachedForward * .18f;
		var rotation = Quaternion.FromToRotation(oldUp, up) * root.rotation;
		var radius = Capsule(controller, foot, rotation, out var heel, out var head);
		if (Physics.CheckCapsule(heel, head, radius, mask, QueryTriggerInteraction.Ignore)) return false;
		root.SetPositionAndRotation(foot, rotation); return true;
	}
	private static float SurfaceGap(CharacterController controller) => Mathf.Max(controller.skinWidth, .045f);
	/// <summary>
	/// Returns the radius, and heel and head as the two sphere centers of the controller capsule at
	/// a given foot pose. For height 2, radius .5 and skin .08: radius .42, with the centers .5
	/// either side of the rotated center.
	/// </summary>
	private static float Capsule(CharacterController controller, Vector3 foot, Quaternion rotation, out Vector3 heel, out Vector3 head)
	{
		var radius = Mathf.Max(controller.radius - controller.skinWidth, .12f);
		var halfCylinder = Mathf.Max(0, controller.height * .5f - controller.radius);
		var center = foot + rotation * controller.center;
		var lift = rotation * Vector3.up * halfCylinder; heel = center - lift; head = center + lift;
		return radius;
	}
	/// <summary>
	/// Moves by up to two capsule casts, allowing one slide, and writes root.position directly, so
	/// the controller's own collision is bypassed. Below is always reported, and Sides is added
	/// whenever a cast hits.
	/// </summary>
	private static CollisionFlags MoveAlongSurface(CharacterController controller, Transform root, Vector3 up, Vector3 motion, int mask)
	{
		var position = root.position; var remaining = Vector3.ProjectOnPlane(motion, up);
		var flags = CollisionFlags.Below;
		for (var pass = 0; pass < 2 && remaining.sqrMagnitude > 1e-6f; pass++)
		{
			var radius = Capsule(controller, position, root.rotation, out var heel, out var head);
			var distance = remaining.magnitude; var direction = remaining / distance;
			if (!Physics.CapsuleCast(heel, head, radius, direction, out var hit, distance + .025f, mask, QueryTriggerInteraction.Ignore)) { position += remaining; break; }
			// Stops .025 short of the hit so the next cast does not start inside the surface.
			var travel = Mathf.Clamp(hit.distance - .025f, 0, distance);
			// The leftover motion is flattened against the hit normal and then the surface plane,
			// turning it into a slide along the obstacle.
			position += direction * travel; remaining = Vector3.ProjectOnPlane(Vector3.ProjectOnPlane(remaining - direction * travel, hit.normal), up);
			flags |= CollisionFlags.Sides;
		}
		// Snap onto the attached surface when it lies close below.
		if (Physics.Raycast(position + up * .38f, -up, out var floor, .64f, mask, QueryTriggerInteraction.Ignore) && Vector3.Dot(up, floor.normal) > .55f)
			position = floor.point + up * SurfaceGap(controller);
		root.position = position; return flags;
	}
	/// <summary>
	/// Does nothing unless the run is attached or remotely tilted. Otherwise it turns the player
	/// upright while keeping the horizontal facing, and clears the run's grip state.
	/// </summary>
	private void ReleaseGravity(GravityRun run)
	{
		if (!run.Attached && !run.RemoteTilt) return;
		if (run.Player)
		{
			var root = run.Player.transform;
			var forward = Vector3.ProjectOnPlane(root.forward, Vector3.up);
			// A ceiling normal is degenerate as a forward projection. Its lateral direction still keeps
			// an inverted wall-crawler from becoming an upside-down landed player.
			if (forward.sqrMagnitude < .01f) forward = Vector3.Cross(root.right, Vector3.up);
			var upright = Quaternion.LookRotation(forward.normalized, Vector3.up);
			if (run.Player == LocalPlayer)
			{
				BlendGravityTurn(root.rotation, upright);
				// Keep the body's center in place when standing up, landing on ground found below it.
				if (!run.Player.isPlayerDead && run.Player.isPlayerControlled && run.Player.thisController &&
					Vector3.Dot(root.up, run.Up) > .9f)
				{
					var center = run.Player.thisController.center;
					var centerWorld = root.TransformPoint(center);
					// This is the root position at which the upright-rotated capsule center stays
					// at centerWorld. The linecast then lets the player land .06 above a
					// floor-like surface found before that point.
					var uprightSpace = centerWorld - upright * center;
					if (Physics.Linecast(centerWorld, uprightSpace + Vector3.down * .1f, out var landing, GripGeometry, QueryTriggerInteraction.Ignore) && landing.normal.y > .55f)
						uprightSpace.y = landing.point.y + .06f;
					root.position = uprightSpace;
				}
				run.Player.ResetFallGravity();
			}
			root.rotation = upright;
		}
		run.Up = Vector3.up; run.Attached = false; run.RemoteTilt = false;
	}
	internal bool IsGravityAttached(PlayerControllerB player) => player && player == LocalPlayer && TryGetGravity(player.actualClientId, out var run) && run.Attached && CanGrip(player);
	internal bool TryReleaseGravity(PlayerControllerB player)
	{
		// Refuses while the quick menu is open or chat is being typed, so those keys do not drop
		// the player.
		if (!IsGravityAttached(player) || player.quickMenuManager && player.quickMenuManager.isMenuOpen || player.isTypingChat) return false;
		// The .75 s ReattachAt is checked in MoveWithGravity and blocks regripping right after
		// release.
		var run = gravityRuns[player.actualClientId]; ReleaseGravity(run); run.ReattachAt = Time.time + .75f; return true;
	}
	/// <summary>
	/// Expired runs are released and collected first, then removed after the loop, because the
	/// dictionary cannot change while it is enumerated.
	/// </summary>
	private void UpdateGravityPoses()
	{
		if (gravityRuns.Count == 0) return;
		expiredGravityRuns.Clear();
		foreach (var pair in gravityRuns)
		{
			var run = pair.Value;
			if (!TryGetGravity(pair.Key, out _))
			{
				ReleaseGravity(run); expiredGravityRuns.Add(pair.Key); continue;
			}
			if (run.Player == LocalPlayer)
			{
				if (!CanGrip(run.Player)) ReleaseGravity(run);
				// The local pose is sent every frame, including right after a release.
				SendLocalGravityPose(pair.Key, run);
			}
			// Remote players turn smoothly toward their last received pose.
			else if (run.RemoteTilt && CanGrip(run.Player))
			{
				// Turns at most 590° per second of unscaled time, about 9.8° per frame at 60 fps.
				run.VisiblePose = Quaternion.RotateTowards(run.VisiblePose, run.Pose, 590f * Time.unscaledDeltaTime);
				run.Player.transform.rotation = run.VisiblePose;
			}
		}
		foreach (var expired in expiredGravityRuns) gravityRuns.Remove(expired);
	}
	private void ClearGravity()
	{
		foreach (var run in gravityRuns.Values) ReleaseGravity(run);
		gravityRuns.Clear();
	}
	/// <summary>
	/// Accumulates the body's rotation change into cameraTurn, normalized to limit numeric drift.
	/// </summary>
	private void BlendGravityTurn(Quaternion previous, Quaternion next) => cameraTurn = (cameraTurn * previous * Quaternion.Inverse(next)).normalized;
	internal void RestoreGravityCamera(PlayerControllerB player)
	{
		// Acts only for the local player whose gameplay camera is the one currently compensated.
		if (!compensatedCamera || player != LocalPlayer || !player.gameplayCamera || compensatedCamera != player.gameplayCamera.transform) return;
		ResetGravityCameraPose();
	}
	private void ResetGravityCameraPose()
	{
		// Restore the base rotation only if the camera still holds the rotation applied here.
		if (compensatedCamera && Quaternion.Angle(compensatedCamera.localRotation, cameraAppliedRotation) < .1f) compensatedCamera.localRotation = cameraBaseRotation;
		compensatedCamera = null;
	}
 }
