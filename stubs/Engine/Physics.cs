// Stand-in for the engine's physics (UnityEngine.Physics): ray, sphere and line casts against
// enabled box colliders and character controllers, and a character controller that moves and
// stands on the first collider below it. Nothing else is simulated.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public float distance { get; internal set; }
        public Vector3 point { get; internal set; }
    }

    public abstract class Collider : Component
    {
        [field: SerializeField] public bool enabled { get; set; } = true;
        [field: SerializeField] public bool isTrigger { get; set; }

        /// <summary>The collider as a box in its transform's space: centre and size.</summary>
        internal abstract (Vector3 center, Vector3 size, bool upright) Box { get; }

        internal bool Raycast(Vector3 origin, Vector3 direction, out float distance)
        {
            distance = 0;
            var (center, size, upright) = Box;
            var t = transform;
            var rotation = upright ? Quaternion.identity : t.rotation;
            var scale = upright ? Vector3.one : t.lossyScale;
            var inverse = Quaternion.Inverse(rotation);
            var localOrigin = inverse * (origin - t.position);
            var localDirection = inverse * direction;
            localOrigin = new Vector3(localOrigin.x / scale.x, localOrigin.y / scale.y, localOrigin.z / scale.z);
            localDirection = new Vector3(localDirection.x / scale.x, localDirection.y / scale.y, localDirection.z / scale.z);
            var extents = size / 2;
            return Bounds.Slab(localOrigin, localDirection, center - extents, center + extents, out distance, out var inside) && !inside;
        }
    }

    public sealed class BoxCollider : Collider
    {
        [field: SerializeField] public Vector3 center { get; set; }
        [field: SerializeField] public Vector3 size { get; set; } = Vector3.one;
        internal override (Vector3, Vector3, bool) Box => (center, size, false);
    }

    /// <summary>An upright box of its radius and height.</summary>
    public sealed class CharacterController : Collider
    {
        [field: SerializeField] public Vector3 center { get; set; }
        [field: SerializeField] public float radius { get; set; } = .5f;
        [field: SerializeField] public float height { get; set; } = 2f;
        public bool isGrounded { get; private set; }
        internal override (Vector3, Vector3, bool) Box => (center, new Vector3(radius * 2, height, radius * 2), true);

        public void Move(Vector3 motion)
        {
            var position = transform.position;
            var bottom = position.y + center.y - height / 2;
            var target = position + motion;
            isGrounded = false;
            if (motion.y <= 0)
            {
                var from = new Vector3(target.x, bottom + .3f, target.z);
                var floor = Physics.RaycastAll(from, Vector3.down, .3f - motion.y + .001f, ~0, QueryTriggerInteraction.Ignore)
                    .Where(hit => !hit.collider.transform.IsChildOf(transform.root)).OrderBy(hit => hit.distance).ToArray();
                if (floor.Length > 0 && floor[0].point.y >= target.y + center.y - height / 2)
                {
                    target.y = floor[0].point.y - center.y + height / 2;
                    isGrounded = true;
                }
            }
            transform.position = target;
        }
    }

    public static class Physics
    {
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction query) =>
            RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, query);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            direction = direction.normalized;
            if (direction == Vector3.zero) return Array.Empty<RaycastHit>();
            return Object.FindObjectsByType<Collider>(FindObjectsSortMode.None)
                .Where(c => c.enabled && !(c.isTrigger && query == QueryTriggerInteraction.Ignore))
                .Select(c => c.Raycast(origin, direction, out var distance) && distance <= maxDistance
                    ? new RaycastHit { collider = c, distance = distance, point = origin + direction * distance } : (RaycastHit?)null)
                .Where(hit => hit.HasValue).Select(hit => hit.Value).ToArray();
        }

        static bool Nearest(RaycastHit[] hits, out RaycastHit hit)
        {
            hit = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Length > 0;
        }

        /// <summary>Cast as a ray.</summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction query) =>
            Nearest(RaycastAll(origin, direction, maxDistance, layerMask, query), out hit);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hit, int layerMask, QueryTriggerInteraction query) =>
            Nearest(RaycastAll(start, end - start, (end - start).magnitude, layerMask, query), out hit);
    }
}
