// Stand-in for UnityEngine.Physics and Physics2D: the queries the game makes, answered from the active, enabled colliders of the loaded scenes (their shapes, through ClosestPoint and bounds).
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Physics
    {
        public const int AllLayers = ~0;

        /// <summary>Colliders move with their transforms at once; there is nothing to sync.</summary>
        public static void SyncTransforms() { }

        /// <summary>The pair no longer collides (CharacterController.Move passes through); queries still see both.</summary>
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) { collider1.ignored.Add(collider2); collider2.ignored.Add(collider1); }
            else { collider1.ignored.Remove(collider2); collider2.ignored.Remove(collider1); }
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Sweep(ray.origin, 0f, ray.direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Fill(Sweep(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction), results);

        /// <summary>The nearest hit; a collider the sphere already overlaps where it starts is not reported.</summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            foreach (RaycastHit hit in Sweep(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction))
                if (hitInfo.collider == null || hit.distance < hitInfo.distance) hitInfo = hit;
            return hitInfo.collider != null;
        }

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Fill(Sweep(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction), results);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Overlap(position, position, radius, layerMask, queryTriggerInteraction).ToArray();

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Fill(Overlap(position, position, radius, layerMask, queryTriggerInteraction), results);

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Overlap(point0, point1, radius, layerMask, queryTriggerInteraction).ToArray();

        /// <summary>The colliders a query sees: enabled and active in a loaded scene (prefab assets are not), on the mask, triggers unless told to ignore them.</summary>
        internal static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            foreach (Collider collider in Object.FindObjectsOfType<Collider>())
                if (collider.enabled && (layerMask & (1 << collider.gameObject.layer)) != 0 &&
                    !(collider.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore))
                    yield return collider;
        }

        private static IEnumerable<RaycastHit> Sweep(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            direction = direction.normalized;
            foreach (Collider collider in Colliders(layerMask, queryTriggerInteraction))
                if (collider.Sweep(origin, origin, radius, direction, maxDistance, out RaycastHit hit)) yield return hit;
        }

        private static IEnumerable<Collider> Overlap(Vector3 point0, Vector3 point1, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Colliders(layerMask, queryTriggerInteraction).Where(collider => collider.Overlaps(point0, point1, radius));

        private static int Fill<T>(IEnumerable<T> found, T[] results)
        {
            int count = 0;
            foreach (T item in found)
            {
                if (count == results.Length) break;
                results[count++] = item;
            }
            return count;
        }
    }

    public static class Physics2D
    {
        internal const int DefaultRaycastLayers = ~(1 << 2);

        /// <summary>The 2D colliders (triggers too) whose flat box the ray crosses within distance.</summary>
        public static RaycastHit2D[] GetRayIntersectionAll(Ray ray, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            var hits = new List<RaycastHit2D>();
            // Each 2D collider is tested only by its axis-aligned bounds box, so a ray through an
            // empty corner of a round or sloped collider still counts as a hit. Unity tests the
            // collider's own shape.
            foreach (Collider2D collider in Object.FindObjectsOfType<Collider2D>())
                if (collider.enabled && (layerMask & (1 << collider.gameObject.layer)) != 0 &&
                    collider.bounds.IntersectRay(ray, out float d) && d <= distance)
                    hits.Add(new RaycastHit2D { collider = collider, point = ray.GetPoint(d), distance = d });
            return hits.ToArray();
        }
    }
}
