/*
 * Runs the timed effects of three shop tools and the crew animations tied to shop use. A thrown
 * decoy can follows an arc, settles, fizzes and, on the server, keeps making noise. A scrap pull
 * drags the nearest loose scrap toward its caster, and the server reports where it lands. A dodge
 * moves the local player sideways along a small hop and shields them from harm. Each effect is
 * advanced by UpdateToolEffect from its cast time on the shared server clock, and FinishTool
 * cleans it up. Jump and landing visuals travel by named messages: the owner sends to the server,
 * and the server relays to the other clients.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using Debug = UnityEngine.Debug;
using Random = System.Random;

namespace ZabkowySklep
{
    public sealed partial class ShopPlugin : BaseUnityPlugin
    {
        internal bool IsProtected(PlayerControllerB player)
        {
            // A frozen player counts as protected even when there is no network, no drawing, or no
            // active effect.
            if (IsFrozen(player))
            {
                return true;
            }

            if (!player || !network || !CanDrawOnMoon || toolEffects.Count == 0)
            {
                return false;
            }

            // A glove cast protects its caster until one second after the dodge motion ends,
            // measured on the server clock, so every peer reaches the same answer for the same
            // cast.
            var now = network.ServerTime.Time;
            foreach (var effect in toolEffects)
            {
                if (effect.Cast.Product == ProductId.Gloves && effect.Cast.Caster == player.actualClientId &&
                    now < effect.Cast.Time + DodgeDuration + 1.0)
                {
                    return true;
                }
            }

            return false;
        }

        private bool UpdateToolEffect(ToolEffect effect, double now)
        {
            // Age is clamped at zero because a cast stamped slightly ahead of this peer's server
            // time would otherwise start with negative progress.
            var age = Mathf.Max(0f, (float)(now - effect.Cast.Time));
            switch (effect.Cast.Product)
            {
                case ProductId.Soda:
                    return UpdateDecoy(effect, age);
                case ProductId.Bandages:
                    return UpdateScrapPull(effect, age);
                case ProductId.Gloves:
                    return UpdateDodge(effect, age);
                default:
                    // Products without a timed effect return false at once, which ends the effect.
                    return false;
            }
        }

        private bool UpdateDodge(ToolEffect effect, float age)
        {
            var player = PlayerFromClient(effect.Cast.Caster);
            if (!player || player.isPlayerDead)
            {
                return false;
            }

            // Only the caster's own peer drives the controller; other peers just keep the effect
            // alive for the protection window.
            if (player == LocalPlayer && player.thisController && player.thisController.enabled &&
                effect.Progress < 1f && !IsFrozen(player))
            {
                // Movement is incremental: each frame applies only the change since the stored
                // Progress. Going from 0.25 to 0.5 moves a quarter of End minus Start and lifts
                // (sin 90° − sin 45°) × 0.32 ≈ 0.094. The hop sums back to zero height because sin
                // 0 and sin 180° are both 0.
                var progress = Mathf.Clamp01(age / DodgeDuration);
                var height = (Mathf.Sin(progress * Mathf.PI) - Mathf.Sin(effect.Progress * Mathf.PI)) * 0.32f;
                var step = (effect.Cast.End - effect.Cast.Start) * (progress - effect.Progress);
                player.thisController.Move(step + Vector3.up * height);
                effect.Progress = progress;
            }

            // The effect outlives the motion by one second, matching the window that IsProtected
            // checks.
            return age < DodgeDuration + 1f;
        }

        /// <summary>
        /// Returns how far the controller's capsule can travel along direction before touching
        /// level geometry, never more than distance. A disabled controller gets 0.
        /// </summary>
        private float AvailableDodgeDistance(PlayerControllerB player, Vector3 direction, float distance)
        {
            var controller = player.thisController;
            if (!controller || !controller.enabled)
            {
                return 0f;
            }

            var radius = Capsule(controller, player.transform.position, player.transform.rotation, out var bottom, out var top);

            // Keep a small controller skin from the first blocking collider.
            return Physics.CapsuleCast(bottom, top, radius, direction, out var hit, distance + 0.06f, ToolGeometry,
                QueryTriggerInteraction.Ignore)
                ? Mathf.Clamp(hit.distance - 0.06f, 0f, distance)
                : distance;
        }

        /// <summary>
        /// Fills in the can's path: a hand-offset start, an aimed landing, the first contact along
        /// the arc, and a resting point below it. Returns false, leaving cast partly changed, when
        /// no ground is found under either the target or the impact.
        /// </summary>
        private bool TryPlaceDecoy(PlayerControllerB player, Vector3 direction, ref ToolCast cast)
        {
            var origin = cast.Start;
            var right = player.transform.right;
            var throwHand = origin + right * 0.24f - player.transform.up * 0.22f + direction * 0.18f;
            // The side-and-below hand offset is used only if a ball fits there and nothing lies
            // between the eye and the hand. Otherwise the throw starts at cast.Start.
            if (!Physics.CheckSphere(throwHand, SodaBallRadius, ToolGeometry, QueryTriggerInteraction.Ignore) &&
                !Physics.Linecast(origin, throwHand, ToolGeometry, QueryTriggerInteraction.Ignore))
            {
                origin = throwHand;
            }

            // The throw aims 6 m ahead, or stops 0.2 m short of the first wall in that direction.
            var horizontalTarget = origin + direction * 6f;
            if (Physics.Raycast(origin, direction, out var front, 6f, ToolGeometry, QueryTriggerInteraction.Ignore))
            {
                horizontalTarget = front.point - direction * 0.2f;
            }

            // The ground probe starts 0.55 m above the target so a target resting on a low step
            // still finds the floor beneath it.
            if (!Physics.Raycast(horizontalTarget + Vector3.up * 0.55f, Vector3.down, out var ground, 9f, ToolGeometry,
                QueryTriggerInteraction.Ignore))
            {
                return false;
            }

            cast.Start = origin;
            // End is raised one ball radius so the sphere rests on the surface instead of sinking
            // into it. Impact and ImpactAt default to a clean landing at End.
            cast.End = ground.point + Vector3.up * SodaBallRadius;
            cast.Impact = cast.End;
            cast.ImpactAt = 1f;

            // Cast a moving sphere between the sampled arc positions.
            var previous = origin;
            // Each arc segment is swept with the ball's sphere. If BasicRequestSize were 10, a hit
            // halfway through step 4 gives ImpactAt = (3 + 0.5) / 10 = 0.35.
            for (var step = 1; step <= BasicRequestSize; step++)
            {
                var progress = step / (float)BasicRequestSize;
                var point = SodaArc(origin, cast.End, progress);
                var delta = point - previous;
                var length = delta.magnitude;
                if (length > 0.0001f &&
                    Physics.SphereCast(previous, SodaBallRadius, delta / length, out var hit, length, ToolGeometry,
                        QueryTriggerInteraction.Ignore))
                {
                    // Backing off 0.008 keeps the impact point just outside the surface that was
                    // hit.
                    var travelled = Mathf.Max(0f, hit.distance - 0.008f);
                    cast.Impact = previous + delta * (travelled / length);
                    cast.ImpactAt = (step - 1 + travelled / length) / BasicRequestSize;
                    break;
                }
                previous = point;
            }

            if (!Physics.Raycast(cast.Impact, Vector3.down, out var rest, 10f, ToolGeometry,
                QueryTriggerInteraction.Ignore))
            {
                return false;
            }

            // The resting point sits 0.084 m above the floor under the impact.
            cast.Rest = rest.point + Vector3.up * 0.084f;
            return true;
        }

        private static Vector3 SodaArc(Vector3 start, Vector3 end, float progress)
        {
            // A straight lerp plus a sine bump that peaks 0.66 m higher at the halfway point and
            // is zero at both ends.
            return Vector3.Lerp(start, end, progress) + Vector3.up * (Mathf.Sin(Mathf.PI * progress) * 0.66f);
        }

        private bool UpdateDecoy(ToolEffect effect, float age)
        {
            var cast = effect.Cast;
            // The timeline runs along the arc until impactAge, eases from Impact to Rest over
            // SodaSettleTime, then lingers for the grade's SodaSeconds entry. Grade must be at
            // least 1 to index that table.
            var impactAge = cast.ImpactAt * TossDuration;
            var settleAge = impactAge + SodaSettleTime;
            if (age >= settleAge + SodaSeconds[effect.Cast.Grade - 1])
            {
                return false;
            }

            // The can is built lazily. If the shader is missing, MakeSodaCan returns null and the
            // effect still runs its noise without a visual.
            if (!effect.Visual)
            {
                effect.Visual = MakeSodaCan(cast.Grade);
            }
            var grenade = Mathf.Clamp01(age / TossDuration);
            var landing = Mathf.Clamp01((age - impactAge) / SodaSettleTime);
            // After impact the quadratic landing² starts slowly and speeds into the rest point.
            var position = age < impactAge
                ? SodaArc(cast.Start, cast.End, grenade)
                : Vector3.Lerp(cast.Impact, cast.Rest, landing * landing);
            // The can tumbles through 540° of pitch over the toss, then turns toward lying on its
            // side as landing reaches 1.
            var spin = Quaternion.Euler(grenade * 540f, 25f, grenade * 65f);
            var rotation = Quaternion.Slerp(spin, Quaternion.Euler(0f, 25f, 90f), landing);
            if (effect.Visual)
            {
                effect.Visual.transform.SetPositionAndRotation(position, rotation);
                var source = effect.Visual.GetComponent<AudioSource>();
                if (age >= impactAge && !effect.ImpactPlayed && source)
                {
                    // A peer that reaches this point more than 0.35 s past impact, such as one
                    // catching up late, skips the clink. The flag is still set so the check is not
                    // repeated.
                    if (age - impactAge < 0.35f)
                    {
                        source.PlayOneShot(SodaClink(), 0.72f);
                    }
                    effect.ImpactPlayed = true;
                }
                // The looping fizz starts once the can has settled and is restarted if it ever
                // stops.
                if (age >= settleAge && source && !source.isPlaying)
                {
                    source.Play();
                }
            }

            // Only the server emits game noise. A pulse falls due every 0.75 s after settling,
            // because NoisePulses is post-incremented. With settleAge 2, pulses come at 2, 2.75,
            // 3.5 and so on.
            if (network.IsServer && age >= settleAge + effect.NoisePulses * 0.75f && RoundManager.Instance)
            {
                var level = Product.Find(ProductId.Soda).Strength(effect.Cast.Grade, false);
                RoundManager.Instance.PlayAudibleNoise(cast.Rest, level, 0.85f, effect.NoisePulses++, false, 5);
            }

            return true;
        }

        private GameObject MakeSodaCan(byte level)
        {
            return MakeProductCan(level, false);
        }

        /// <summary>
        /// Builds an unparented can of three colliderless cylinders. Materials and textures are
        /// cached per level and kind and freed in DisposeShopTools. Returns null if the HDRP Lit
        /// shader cannot be found.
        /// </summary>
        private GameObject MakeProductCan(byte level, bool energy)
        {
            var shader = Shader.Find("HDRP/Lit");
            if (!shader)
            {
                return null;
            }

            if (!sodaMetal)
            {
                sodaMetal = new Material(shader) { name = "Slop-Cola aluminum" };
                sodaMetal.SetColor("_BaseColor", new Color(0.64f, 0.66f, 0.65f));
                sodaMetal.SetFloat("_Metallic", 0.7f);
            }
            // Levels 1 to 4 map to slots 0 to 3 for soda and 4 to 7 for energy cans, so level must
            // stay between 1 and 4.
            var index = level - 1 + (energy ? 4 : 0);
            if (!sodaLabels[index])
            {
                sodaLabels[index] = new Material(shader)
                {
                    name = energy ? "Bubster printed can" : "Slop-Cola printed can",
                };
                sodaLabels[index].SetColor("_BaseColor",
                    energy ? new Color(0.09f, 0.44f, 0.23f) : new Color(0.67f, 0.027f, 0.044f));
                // The graphic stream is copied into memory because ImageConversion.LoadImage needs
                // a byte array. The 2×2 texture is only a placeholder that LoadImage resizes.
                using var source = ShopLanguage.OpenGraphic((energy ? "puszka_bubster_" : "puszka_srola_") + level);
                if (source is not null)
                {
                    using var copy = new MemoryStream();
                    source.CopyTo(copy);
                    sodaTextures[index] = new Texture2D(2, 2)
                    {
                        wrapMode = TextureWrapMode.Repeat,
                    };
                    if (ImageConversion.LoadImage(sodaTextures[index], copy.ToArray(), true))
                    {
                        // On a successful load the base color becomes white so it does not tint
                        // the printed texture. If the load fails, the plain colored material
                        // stays.
                        sodaLabels[index].SetColor("_BaseColor", Color.white);
                        sodaLabels[index].SetTexture("_BaseColorMap", sodaTextures[index]);
                        HDMaterial.ValidateMaterial(sodaLabels[index]);
                    }
                }
            }

            var can = new GameObject(energy ? "Bubster use" : "Slop-Cola decoy");
            // Unity's cylinder primitive is 1 wide and 2 tall, so the body spans ±height. The
            // rims, scaled to 0.006 (0.012 thick), are centered 0.003 beyond each end.
            var diameter = energy ? 0.129f : 0.156f;
            var height = energy ? 0.158f : 0.111f;
            SodaCylinder(can.transform, sodaLabels[index], Vector3.zero,
                new Vector3(diameter, height, diameter));
            var rim = new Vector3(diameter * 0.95f, 0.006f, diameter * 0.95f);
            SodaCylinder(can.transform, sodaMetal, Vector3.up * (height + 0.003f), rim);
            SodaCylinder(can.transform, sodaMetal, Vector3.down * (height + 0.003f), rim);

            // Energy cans are handheld props and get no fizz source.
            if (energy)
            {
                return can;
            }

            var fizz = can.AddComponent<AudioSource>();
            fizz.clip = SodaFizz();
            fizz.loop = true;
            fizz.playOnAwake = false;
            fizz.volume = 0.52f;
            // The fizz is fully 3D positional and fades out by 24 m.
            fizz.spatialBlend = 1f;
            fizz.minDistance = 1f;
            fizz.maxDistance = 24f;
            return can;
        }

        private AudioClip SodaClink()
        {
            if (sodaImpact)
            {
                return sodaImpact;
            }
            // The clip is generated once and cached. It has 22050 / 7 = 3150 samples, about 0.14
            // s. sin(t·1540·π) is a 770 Hz tone, and the second partial is 1705 Hz.
            const int rate = 22050;
            const int count = rate / 7;
            var sample = new float[count];
            for (var index = 0; index < sample.Length; index++)
            {
                var seconds = index / (float)rate;
                var metal = Mathf.Sin(seconds * 1540f * Mathf.PI) + 0.58f * Mathf.Sin(seconds * 3410f * Mathf.PI);
                // The attack ramps to full in 1/1600 s, about 14 samples, to avoid a click. By the
                // clip's end exp(−48t) has fallen to about 0.001.
                sample[index] = metal * Mathf.Min(seconds * 1600f, 1f) * Mathf.Exp(-seconds * 48f) * 0.21f;
            }
            sodaImpact = AudioClip.Create("Slop-Cola can contact", sample.Length, 1, rate, false);
            sodaImpact.SetData(sample, 0);
            return sodaImpact;
        }

        private static void SodaCylinder(Transform parent, Material material, Vector3 position, Vector3 scale)
        {
            var cylinder = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            var collider = cylinder.GetComponent<Collider>();
            collider.enabled = false;
            // The collider is disabled first because Destroy only takes effect at the end of the
            // frame. Until then it could still block physics queries, including this code's own
            // casts.
            Destroy(collider);
            cylinder.GetComponent<MeshRenderer>().sharedMaterial = material;
            cylinder.transform.SetParent(parent, false);
            cylinder.transform.localPosition = position;
            cylinder.transform.localScale = scale;
        }

        private AudioClip SodaFizz()
        {
            if (sodaFizzle)
            {
                return sodaFizzle;
            }
            // Makes one second of noise. A fixed seed gives the same clip on every run and every
            // peer.
            const int rate = 22050;
            var sample = new float[rate];
            var random = new Random(3853);
            var filtered = 0f;
            for (var index = 0; index < sample.Length; index++)
            {
                var seconds = index / (float)rate;
                // sin² of 3πt swells three times per second. The edge factor fades in and out over
                // 1/42 s, about 24 ms, so the clip loops without a click.
                var shape = (0.28f + 0.48f * Mathf.Pow(Mathf.Sin(seconds * 3f * Mathf.PI), 2f)) *
                            Mathf.Clamp01(Mathf.Min(seconds, 1f - seconds) * 42f);
                var raw = (float)random.NextDouble() * 2f - 1f;
                // Subtracting the previous smoothed value removes the low, rumbly part of the
                // noise and leaves a hiss. filtered is updated only after use, so it always lags
                // by one sample.
                sample[index] = (raw - filtered) * shape * 0.43f;
                filtered = raw * 0.72f + filtered * 0.28f;
            }
            sodaFizzle = AudioClip.Create("Slop-Cola fizz", sample.Length, 1, rate, false);
            sodaFizzle.SetData(sample, 0);
            return sodaFizzle;
        }

        private bool TryFindScrapToPull(PlayerControllerB player, float range, ref ToolCast cast)
        {
            var anchor = player.transform.position;
            // Distances are compared squared. limit starts at range² and shrinks to the best
            // distance found so far, so each accepted item is at least as close as every one
            // before it.
            var limit = range * range;
            GrabbableObject chosen = null;

            foreach (var networkObject in network.SpawnManager.SpawnedObjects.Values)
            {
                if (!networkObject.TryGetComponent(out GrabbableObject item) || !LooseScrap(item))
                {
                    continue;
                }

                var distance = (item.transform.position - anchor).sqrMagnitude;
                // At an exact tie the lower NetworkObjectId wins, because only a higher id is
                // skipped. Scrap already targeted by another pull is skipped so two pulls never
                // fight over one item.
                if (!float.IsFinite(distance) || distance > limit ||
                    // Stable NetworkObject-id tie break when two pieces are equally close.
                    distance == limit && chosen && item.NetworkObjectId > chosen.NetworkObjectId ||
                    toolEffects.Exists(effect =>
                        effect.Cast.Product == ProductId.Bandages && effect.Cast.Target == item.NetworkObjectId))
                {
                    continue;
                }

                chosen = item;
                limit = distance;
            }

            if (!chosen)
            {
                return false;
            }

            cast.Target = chosen.NetworkObjectId;
            cast.Start = chosen.transform.position;
            cast.End = PullAnchor(player);
            return true;
        }

        private Vector3 PullAnchor(PlayerControllerB player)
        {
            var up = player.transform.up;
            // For another player whose view is tilted by remote gravity, the networked pose gives
            // their up direction, since their transform's up does not.
            if (player != LocalPlayer && TryGetGravity(player.actualClientId, out var motion) && motion.RemoteTilt)
            {
                up = motion.Pose * Vector3.up;
            }
            return player.transform.position + up * 0.24f;
        }

        private static bool LooseScrap(GrabbableObject item)
        {
            // Loose means spawned, grabbable scrap that no player or enemy holds or pockets, that
            // is not deactivated, and that has no parentObject.
            if (!item || !item.IsSpawned || !item.grabbable || !item.itemProperties || !item.itemProperties.isScrap ||
                item.isHeld || item.heldByPlayerOnServer || item.isHeldByEnemy || item.isPocketed || item.playerHeldBy ||
                item.deactivated || item.parentObject)
            {
                return false;
            }
            var parent = item.transform.parent;
            // Scrap nested anywhere under another grabbable item is not loose either.
            return !parent || !parent.GetComponentInParent<GrabbableObject>();
        }

        private bool UpdateScrapPull(ToolEffect effect, float age)
        {
            // The target is resolved by network id until it appears, because a client may receive
            // the cast before the object spawns.
            if (!effect.MovedScrap && network.SpawnManager.SpawnedObjects.TryGetValue(effect.Cast.Target, out var target))
            {
                effect.MovedScrap = target.GetComponent<GrabbableObject>();
            }
            if (!effect.MovedScrap)
            {
                // Clients wait briefly for a late spawn; the server gives up at once.
                return !network.IsServer && age < 1.8f;
            }
            // If anyone picks the item up mid-pull, the pull ends at once.
            if (!LooseScrap(effect.MovedScrap))
            {
                return false;
            }

            var owner = PlayerFromClient(effect.Cast.Caster);

            // Apply the landing reported by the server.
            if (effect.PullLanding.HasValue)
            {
                PlacePulledScrap(owner, effect.MovedScrap, effect.PullLanding.Value, effect.PullLocation);
                return false;
            }

            if (owner && !owner.isPlayerDead)
            {
                // The destination follows the living caster as they move. A dead or missing caster
                // leaves the last anchor in place.
                effect.Cast.End = PullAnchor(owner);
            }
            var progress = Mathf.Clamp01(age / PullDuration);
            var eased = Mathf.SmoothStep(0f, 1f, progress);
            var point = Vector3.Lerp(effect.Cast.Start, effect.Cast.End, eased);
            // SmoothStep eases both ends, and the sine adds a 0.1 m hop at mid-pull.
            point.y += Mathf.Sin(progress * Mathf.PI) * 0.1f;

            if (progress >= 1f && network.IsServer)
            {
                // Bit 1 marks the ship's inner room and bit 2 the ship bounds. PlacePulledScrap
                // reads them in the same way.
                byte location = 0;
                if (round.shipInnerRoomBounds && round.shipInnerRoomBounds.bounds.Contains(point))
                    location |= 1;
                if (round.shipBounds && round.shipBounds.bounds.Contains(point))
                    location |= 2;
                PlacePulledScrap(owner, effect.MovedScrap, point, location);
                BroadcastPullLanding(effect.Cast, point, location);
                return false;
            }
            MovePulledScrap(effect.MovedScrap, point);
            // Clients keep following until the server's landing arrives. Every peer drops the
            // effect at 1.8 s if nothing finishes it sooner.
            return age < 1.8f;
        }

        private static void MovePulledScrap(GrabbableObject item, Vector3 point)
        {
            item.transform.position = point;
            // targetFloorPosition is local, relative to the current parent, so it must be read
            // after any reparenting. Setting fallTime to 1 and hasHitGround to true marks the item
            // as already landed at this point.
            item.targetFloorPosition = item.transform.localPosition;
            item.startFallingPosition = item.targetFloorPosition;
            item.fallTime = 1f;
            item.hasHitGround = true;
        }

        private void PlacePulledScrap(PlayerControllerB player, GrabbableObject item, Vector3 point, byte location)
        {
            var inShip = (location & 1) != 0;
            var onDepartedShip = (location & 2) != 0;
            // SetParent keeps the world position, and MovePulledScrap then recomputes the local
            // floor position under the new parent.
            var parent = onDepartedShip ? round.elevatorTransform : round.propsContainer;
            if (parent && item.transform.parent != parent)
            {
                item.transform.SetParent(parent, true);
            }
            MovePulledScrap(item, point);

            // Ship counts update only when the caster's player object is known.
            if (player)
            {
                player.SetItemInElevator(inShip, onDepartedShip, item);
            }
        }

        private void BroadcastPullLanding(ToolCast cast, Vector3 point, byte location)
        {
            // The fields take 4 + 8 + 8 + 12 + 1 = 33 bytes, written in the order that
            // ReceivePullLanding reads them.
            using var writer = new FastBufferWriter(PullLandingSize, Allocator.Temp);
            int seed = toolSeed.Value;
            writer.WriteValueSafe(seed);
            writer.WriteValueSafe(cast.Target);
            writer.WriteValueSafe(cast.Time);
            writer.WriteValueSafe(point);
            writer.WriteValueSafe(location);
            // The server sends to every connected client except itself, since it has already
            // placed the item.
            foreach (var remote in network.ConnectedClientsIds)
            {
                if (remote != network.LocalClientId)
                {
                    messenger.SendNamedMessage(PullLandingMessage, remote, writer);
                }
            }
        }

        private void ReceivePullLanding(ulong sender, FastBufferReader reader)
        {
            // Only the server's message with the exact payload length is accepted. A seed mismatch
            // drops messages left over from another tool session.
            if (sender != NetworkManager.ServerClientId || !CanDrawOnMoon ||
                reader.Length - reader.Position != PullLandingSize)
            {
                return;
            }
            reader.ReadValueSafe(out int seed);
            if (seed != toolSeed)
            {
                return;
            }
            reader.ReadValueSafe(out ulong target);
            reader.ReadValueSafe(out double time);
            reader.ReadValueSafe(out Vector3 point);
            reader.ReadValueSafe(out byte location);
            foreach (var effect in toolEffects)
            {
                // Target and cast time together identify the pull. The same double value is sent
                // back, so exact equality matches. Only the first matching effect is updated.
                if (effect.Cast.Product == ProductId.Bandages && effect.Cast.Target == target && effect.Cast.Time == time)
                {
                    effect.PullLanding = point;
                    effect.PullLocation = location;
                    break;
                }
            }
        }

        private static void FinishTool(ToolEffect effect)
        {
            if (effect.Visual)
            {
                Destroy(effect.Visual);
            }
            // Scrap still loose when its effect ends is dropped so it settles normally instead of
            // hanging mid-air.
            if (LooseScrap(effect.MovedScrap))
            {
                effect.MovedScrap.FallToGround();
            }
        }

        private void DisposeShopTools()
        {
            // Releases the shared, lazily created can materials, textures and generated clips. The
            // next use of each one creates it again.
            StopScannerVision();
            if (sodaMetal) Destroy(sodaMetal);
            foreach (var label in sodaLabels) if (label) Destroy(label);
            foreach (var texture in sodaTextures) if (texture) Destroy(texture);
            if (sodaFizzle) Destroy(sodaFizzle);
            if (sodaImpact) Destroy(sodaImpact);
        }

        private CrewPose CrewPoseFor(PlayerControllerB player)
        {
            // A pose record is created on first use and kept for the player.
            if (!crewPoses.TryGetValue(player, out var pose))
            {
                crewPoses.Add(player, pose = new CrewPose());
            }
            return pose;
        }

        // Visual-only prop; two-handed items or special animations skip it.
        private void BeginCrewConsumption(PlayerControllerB player, ProductId product, byte level)
        {
            if (player.twoHanded || player.inSpecialInteractAnimation)
            {
                return;
            }

            var pose = CrewPoseFor(player);
            // A new use replaces any prop still showing from the previous one.
            if (pose.Prop)
            {
                Destroy(pose.Prop);
            }
            pose.Prop = product == ProductId.Energy
                ? MakeProductCan(level, true)
                : MakeEatingHotDog();
            if (!pose.Prop)
            {
                return;
            }
            pose.Prop.name += " (crew)";
            pose.Food = product;
            pose.UseStart = Time.time;
            // The prop is attached to the player with its world placement kept and starts hidden.
            pose.Prop.transform.SetParent(player.transform, true);
            pose.Prop.SetActive(false);
        }

        // The pose starts as far along as the cast's elapsed server time, up to the dodge length.
        private void BeginDodgePose(PlayerControllerB player, ToolCast cast)
        {
            var pose = CrewPoseFor(player);
            // Example: a cast 0.1 s old on the server clock starts the pose as if it began 0.1 s
            // ago. A clock running ahead clamps to 0.
            pose.DodgeStart = Time.time - Mathf.Clamp((float)(network.ServerTime.Time - cast.Time), 0f, DodgeDuration);
            // DodgeSide is +1 for a dodge straight to the player's right, −1 to the left, and in
            // between for diagonals.
            pose.DodgeSide = Vector3.Dot((cast.End - cast.Start).normalized, player.transform.right);
            pose.PlayedDodgeLanding = false;
        }

        // Only the start and end of a jump are sent; the server relays them to the other clients.
        private void NotifyPoweredJump(PlayerControllerB player, bool started)
        {
            // The local pose always changes, but only the owning peer tells others. The server
            // relays directly, while a client sends to the server, which relays.
            SetJumpPose(player, started);
            if (!CanDrawOnMoon || messenger == null || !player.IsOwner)
            {
                return;
            }
            if (network.IsServer)
            {
                RelayJumpVisual(player, started);
            }
            else
            {
                SendJumpVisual(NetworkManager.ServerClientId, player, started);
            }
        }

        private void SetJumpPose(PlayerControllerB player, bool started)
        {
            var pose = CrewPoseFor(player);
            pose.Jumping = started;
            if (started)
            {
                pose.JumpStart = Time.time;
                // While airborne, JumpLand is negative infinity so no landing time is measured
                // until the jump ends.
                pose.JumpLand = float.NegativeInfinity;
                PlayUseSound(ProductId.Insoles, player.transform.position + player.transform.up * 0.18f);
            }
            else
            {
                pose.JumpLand = Time.time;
                PlayLanding(player);
            }
        }

        private void RelayJumpVisual(PlayerControllerB source, bool started)
        {
            foreach (var remote in network.ConnectedClientsIds)
            {
                // The relay skips the jumper's own peer, which already shows it, and the server
                // itself.
                if (remote != source.OwnerClientId && remote != network.LocalClientId)
                {
                    SendJumpVisual(remote, source, started);
                }
            }
        }

        private void SendJumpVisual(ulong to, PlayerControllerB player, bool started)
        {
            using var writer = new FastBufferWriter(JumpVisualSize, Allocator.Temp);
            // The map seed is included so receivers can reject messages from another round. The
            // payload is 4 + 8 + 1 = 13 bytes.
            writer.WriteValueSafe(round.randomMapSeed);
            writer.WriteValueSafe(player.actualClientId);
            writer.WriteValueSafe(started);
            messenger.SendNamedMessage(JumpVisualMessage, to, writer);
        }

        private void ReceiveJumpVisual(ulong sender, FastBufferReader reader)
        {
            if (!CanDrawOnMoon || reader.Length - reader.Position != JumpVisualSize)
            {
                return;
            }
            reader.ReadValueSafe(out int seed);
            reader.ReadValueSafe(out ulong owner);
            reader.ReadValueSafe(out bool started);
            // The server accepts a jump only from the jumping player's own peer. Clients accept it
            // only from the server. Echoes of this peer's own jumps are ignored.
            if (seed != round.randomMapSeed || owner == network.LocalClientId ||
                (network.IsServer ? sender != owner : sender != NetworkManager.ServerClientId))
            {
                return;
            }
            var player = PlayerFromClient(owner);
            // Messages that would not change the state are dropped, so duplicate relays cannot
            // loop. A player with no pose record counts as not jumping, so a lone stop message is
            // ignored and a start is accepted.
            if (!player || player.isPlayerDead ||
                (crewPoses.TryGetValue(player, out var pose) && pose.Jumping) == started)
            {
                return;
            }
            SetJumpPose(player, started);
            if (network.IsServer)
            {
                RelayJumpVisual(player, started);
            }
        }

        internal void RestoreCrewPose(PlayerControllerB player)
        {
            // Players who never got a pose record are left untouched.
            if (crewPoses.TryGetValue(player, out var pose))
            {
                pose.Restore();
            }
        }
    }
}
