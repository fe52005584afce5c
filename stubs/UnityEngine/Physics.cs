// Stand-in for Unity's physics queries (UnityEngine.Physics, Collider and its box, sphere and
// capsule kinds, CharacterController, Rigidbody, Ray, RaycastHit): rays, casts and overlaps are
// answered against the colliders that exist in the scene, each taken as its world-space bounding
// box; spheres and capsules keep their round ends against it. There is no simulation: CharacterController.Move slides the object, stopping at colliders.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Queries read each collider's transform at the moment they run, so a moved object is found
    /// where it now is without a SyncTransforms step, which here does nothing.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    [Flags] public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4, CollidedSides = 1, CollidedAbove = 2, CollidedBelow = 4 }
    [Flags] public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezePosition = 14, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezeRotation = 112, FreezeAll = 126 }

    public struct Ray
    {
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
        public Vector3 origin { get; set; }
        /// <summary>
        /// The setter stores the vector as given, while the constructor normalizes it; Unity's
        /// setter normalizes too, so here a direction set later keeps its length and GetPoint
        /// scales with it.
        /// </summary>
        public Vector3 direction { get; set; }
        public Vector3 GetPoint(float distance) => origin + direction * distance;
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        /// <summary>
        /// Gives the collider's own transform even when a Rigidbody sits higher up, unlike Unity,
        /// which gives the Rigidbody's transform then.
        /// </summary>
        public Transform transform => collider ? collider.transform : null;
        public Rigidbody rigidbody => collider ? collider.attachedRigidbody : null;
    }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
        // The game's layers by name; an unknown name is -1 and adds no bit to a mask.
        private static readonly Dictionary<string, int> layers = new Dictionary<string, int>
        {
            ["Default"] = 0, ["Player"] = 3, ["Props"] = 6, ["Room"] = 8, ["InteractableObject"] = 9, ["Colliders"] = 11,
            ["Enemies"] = 19, ["PlayerRagdoll"] = 20, ["MapHazards"] = 21, ["MiscLevelGeometry"] = 24, ["Terrain"] = 25, ["Vehicle"] = 30,
        };
        public static int GetMask(params string[] names) => names.Select(NameToLayer).Where(layer => layer >= 0).Aggregate(0, (mask, layer) => mask | 1 << layer);
        public static int NameToLayer(string name) => name != null && layers.TryGetValue(name, out int layer) ? layer : -1;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        // The collider's extent in its own space, before the transform's scale.
        protected virtual Vector3 LocalSize => Vector3.one;
        protected virtual Vector3 LocalCenter => Vector3.zero;
        public Bounds bounds
        {
            get
            {
                Vector3 half = Vector3.Scale(LocalSize, transform.lossyScale) * 0.5f;
                Vector3 centre = transform.TransformPoint(LocalCenter);
                Bounds box = new Bounds(centre, Vector3.zero);
                for (int corner = 0; corner < 8; corner++)
                    box.Encapsulate(centre + transform.rotation * new Vector3((corner & 1) == 0 ? -half.x : half.x, (corner & 2) == 0 ? -half.y : half.y, (corner & 4) == 0 ? -half.z : half.z));
                return box;
            }
        }
        public Vector3 ClosestPoint(Vector3 position) { Bounds b = bounds; return Vector3.Max(b.min, Vector3.Min(b.max, position)); }
        public bool Raycast(Ray ray, out RaycastHit hit, float maxDistance) => Physics.Intersect(this, ray.origin, ray.direction, maxDistance, 0f, out hit);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        protected override Vector3 LocalSize => size;
        protected override Vector3 LocalCenter => center;
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        protected override Vector3 LocalSize => Vector3.one * (radius * 2f);
        protected override Vector3 LocalCenter => center;
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        protected override Vector3 LocalSize { get { Vector3 s = Vector3.one * (radius * 2f); s[direction] = Mathf.Max(height, radius * 2f); return s; } }
        protected override Vector3 LocalCenter => center;
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        protected override Vector3 LocalSize => sharedMesh ? sharedMesh.bounds.size : Vector3.one;
        protected override Vector3 LocalCenter => sharedMesh ? sharedMesh.bounds.center : Vector3.zero;
    }

    public class CharacterController : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public Vector3 center { get; set; }
        public float skinWidth { get; set; } = 0.08f;
        public float stepOffset { get; set; } = 0.3f;
        public bool isGrounded { get; private set; }
        public Vector3 velocity { get; private set; }
        public CollisionFlags collisionFlags { get; private set; }
        protected override Vector3 LocalSize => new Vector3(radius * 2f, height, radius * 2f);
        protected override Vector3 LocalCenter => center;

        // Moves as far as the colliders allow, axis by axis, and reports what it touched. A collider
        // it already overlaps does not hold it, so it can move out.
        public CollisionFlags Move(Vector3 motion)
        {
            // skinWidth, stepOffset and slope limits play no part: a blocked axis just keeps its
            // old position, so a step of any height stops sideways motion, unlike Unity, which
            // climbs steps up to stepOffset.
            CollisionFlags flags = CollisionFlags.None;
            Vector3 start = transform.position;
            HashSet<Collider> already = Physics.Overlapping(this).ToHashSet();
            for (int axis = 0; axis < 3; axis++)
            {
                if (motion[axis] == 0) continue;
                Vector3 step = Vector3.zero;
                step[axis] = motion[axis];
                Vector3 before = transform.position;
                transform.position = before + step;
                if (Physics.Overlapping(this).Any(c => !already.Contains(c)))
                {
                    transform.position = before;
                    flags |= axis == 1 ? (motion.y < 0 ? CollisionFlags.Below : CollisionFlags.Above) : CollisionFlags.Sides;
                }
            }
            isGrounded = (flags & CollisionFlags.Below) != 0;
            collisionFlags = flags;
            velocity = Time.deltaTime > 0 ? (transform.position - start) / Time.deltaTime : Vector3.zero;
            return flags;
        }
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public RigidbodyConstraints constraints { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// The whole force divided by mass is added to velocity at once, as Unity's
        /// ForceMode.Impulse would do; Unity's default mode also scales by the step time.
        /// Constraints are not applied, and nothing moves the body by its velocity.
        /// </summary>
        public void AddForce(Vector3 force) { if (!isKinematic) velocity += force / mass; }
        /// <summary>
        /// Sets the position at once; Unity moves the Rigidbody there during the next physics step.
        /// </summary>
        public void MovePosition(Vector3 target) => transform.position = target;
        public void MoveRotation(Quaternion target) => transform.rotation = target;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public const int AllLayers = ~0;
        private static readonly HashSet<(int, int)> ignored = new HashSet<(int, int)>();

        private static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction triggers) =>
            Object.Live.OfType<Collider>().Where(c => c && c.enabled && c.gameObject.activeInHierarchy
                && (mask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore));

        // A ray (thickened by radius) against one collider's box: the slab test.
        internal static bool Intersect(Collider collider, Vector3 origin, Vector3 direction, float maxDistance, float radius, out RaycastHit hit)
        {
            hit = default;
            direction = direction.normalized;
            Bounds box = collider.bounds;
            Vector3 min = box.min - Vector3.one * radius, max = box.max + Vector3.one * radius;
            // near starts at 0, so a ray that begins inside a box hits it at distance 0, with the
            // normal pointing back along the ray; Unity's raycasts do not report a collider they
            // start inside.
            float near = 0f, far = maxDistance;
            int nearAxis = -1;
            for (int axis = 0; axis < 3; axis++)
            {
                if (Mathf.Abs(direction[axis]) < 1e-8f)
                {
                    if (origin[axis] < min[axis] || origin[axis] > max[axis]) return false;
                    continue;
                }
                float t1 = (min[axis] - origin[axis]) / direction[axis], t2 = (max[axis] - origin[axis]) / direction[axis];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near) { near = t1; nearAxis = axis; }
                far = Mathf.Min(far, t2);
                if (near > far) return false;
            }
            Vector3 normal = Vector3.zero;
            if (nearAxis >= 0) normal[nearAxis] = -Mathf.Sign(direction[nearAxis]);
            else normal = -direction;
            hit = new RaycastHit { point = origin + direction * near, normal = normal, distance = near, collider = collider };
            return true;
        }

        // Where a convex function of one value is least between low and high: a ternary search.
        private static float Least(Func<float, float> value, float low, float high)
        {
            for (int step = 0; step < 30; step++)
            {
                float first = low + (high - low) / 3f, second = high - (high - low) / 3f;
                if (value(first) <= value(second)) high = second; else low = first;
            }
            return (low + high) * 0.5f;
        }

        // The point of segment a-b nearest a box: the distance is convex along the segment.
        private static Vector3 NearestOnSegment(Bounds box, Vector3 a, Vector3 b) =>
            Vector3.Lerp(a, b, Least(t => box.SqrDistance(Vector3.Lerp(a, b, t)), 0f, 1f));
        private static float SegmentDistance(Bounds box, Vector3 a, Vector3 b) => Mathf.Sqrt(box.SqrDistance(NearestOnSegment(box, a, b)));

        // A capsule (segment a-b thickened by radius; a sphere when a equals b) swept along direction
        // against one collider's box: the first distance at which the segment comes within radius.
        private static bool Sweep(Collider collider, Vector3 a, Vector3 b, float radius, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            direction = direction.normalized;
            Vector3 middle = (a + b) * 0.5f;
            float reach = (b - a).magnitude * 0.5f + radius;
            if (!Intersect(collider, middle, direction, maxDistance, reach, out _)) return false;
            Bounds box = collider.bounds;
            float Gap(float distance) => SegmentDistance(box, a + direction * distance, b + direction * distance) - radius;
            // Past this distance no point of the segment comes within radius of the box.
            float closest = Least(Gap, 0f, Mathf.Min(maxDistance, (box.center - middle).magnitude + box.extents.magnitude + reach));
            if (Gap(closest) > 1e-4f) return false;
            float outside = 0f, touching = closest;
            // A sphere or capsule that already overlaps the box at the start is reported at
            // distance 0, unlike Unity's SphereCast and CapsuleCast, which skip such colliders.
            if (Gap(0f) <= 0f) touching = 0f;
            else for (int step = 0; step < 30; step++)
            {
                float half = (outside + touching) * 0.5f;
                if (Gap(half) <= 0f) touching = half; else outside = half;
            }
            Vector3 centre = NearestOnSegment(box, a + direction * touching, b + direction * touching);
            Vector3 point = box.ClosestPoint(centre);
            Vector3 normal = (centre - point).sqrMagnitude > 1e-10f ? (centre - point).normalized : -direction;
            hit = new RaycastHit { point = point, normal = normal, distance = touching, collider = collider };
            return true;
        }

        private static bool Hits(Collider collider, Vector3 a, Vector3 b, Vector3 direction, float radius, float maxDistance, out RaycastHit hit) =>
            radius > 0f ? Sweep(collider, a, b, radius, direction, maxDistance, out hit) : Intersect(collider, a, direction, maxDistance, 0f, out hit);

        private static bool Cast(Vector3 origin, Vector3 direction, float radius, out RaycastHit hit, float maxDistance, int mask, QueryTriggerInteraction triggers) =>
            Cast(origin, origin, direction, radius, out hit, maxDistance, mask, triggers);

        private static bool Cast(Vector3 a, Vector3 b, Vector3 direction, float radius, out RaycastHit hit, float maxDistance, int mask, QueryTriggerInteraction triggers)
        {
            hit = default;
            bool found = false;
            foreach (Collider collider in Candidates(mask, triggers))
                if (Hits(collider, a, b, direction, radius, maxDistance, out RaycastHit candidate) && (!found || candidate.distance < hit.distance)) { hit = candidate; found = true; }
            return found;
        }

        private static RaycastHit[] CastAll(Vector3 origin, Vector3 direction, float radius, float maxDistance, int mask, QueryTriggerInteraction triggers)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            foreach (Collider collider in Candidates(mask, triggers))
                if (Hits(collider, origin, origin, direction, radius, maxDistance, out RaycastHit candidate)) hits.Add(candidate);
            return hits.ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Cast(origin, direction, 0f, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Cast(origin, direction, 0f, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Cast(ray.origin, ray.direction, 0f, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Cast(start, end - start, 0f, out _, (end - start).magnitude, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Cast(start, end - start, 0f, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Cast(origin, direction, radius, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Cast(ray.origin, ray.direction, radius, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => CastAll(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => CastAll(ray.origin, ray.direction, radius, maxDistance, layerMask, queryTriggerInteraction);
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => CapsuleCast(point1, point2, radius, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(point1, point2, direction, radius, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        private static bool BoxOverlaps(Bounds a, Bounds b) => a.min.x <= b.max.x && a.max.x >= b.min.x && a.min.y <= b.max.y && a.max.y >= b.min.y && a.min.z <= b.max.z && a.max.z >= b.min.z;
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Candidates(layerMask, queryTriggerInteraction).Any(c => (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius);
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Candidates(layerMask, queryTriggerInteraction).Any(c => SegmentDistance(c.bounds, start, end) <= radius);
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => OverlapBox(center, halfExtents, orientation, layerMask, queryTriggerInteraction).Length > 0;
        /// <summary>
        /// orientation is ignored, so the query box is always axis-aligned, unlike Unity, which
        /// rotates it.
        /// </summary>
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Candidates(layerMask, queryTriggerInteraction).Where(c => BoxOverlaps(c.bounds, new Bounds(center, halfExtents * 2f))).ToArray();
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Candidates(layerMask, queryTriggerInteraction).Where(c => (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();

        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true) { var key = Pair(a, b); if (ignore) ignored.Add(key); else ignored.Remove(key); }
        public static bool GetIgnoreCollision(Collider a, Collider b) => ignored.Contains(Pair(a, b));
        private static (int, int) Pair(Collider a, Collider b) { int x = a.GetInstanceID(), y = b.GetInstanceID(); return x < y ? (x, y) : (y, x); }
        public static void SyncTransforms() { }

        // Each enabled trigger with each player's collider (a CharacterController) that overlaps it.
        internal static List<(Collider trigger, Collider other)> TriggerContacts()
        {
            List<Collider> live = Candidates(AllLayers, QueryTriggerInteraction.Collide).ToList();
            return live.Where(c => c.isTrigger).SelectMany(trigger => live.OfType<CharacterController>()
                .Where(other => !other.transform.IsChildOf(trigger.transform) && BoxOverlaps(trigger.bounds, other.bounds))
                .Select(other => (trigger, (Collider)other))).ToList();
        }

        internal static IEnumerable<Collider> Overlapping(Collider mover) =>
            Candidates(AllLayers, QueryTriggerInteraction.Ignore).Where(c => c != mover && !c.transform.IsChildOf(mover.transform) && !GetIgnoreCollision(c, mover) && BoxOverlaps(Shrunk(mover.bounds), c.bounds));
        private static Bounds Shrunk(Bounds b) { b.extents = Vector3.Max(Vector3.zero, b.extents - Vector3.one * 0.001f); return b; }
    }
}
