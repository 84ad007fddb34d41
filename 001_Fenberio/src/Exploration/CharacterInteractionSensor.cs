/*
 * Picks which world interactable a character may use, measuring distances from this object's
 * transform on a chosen movement plane. During play, FindNearest walks the interaction registry;
 * outside play mode it scans every MonoBehaviour in the scene. It filters by layer mask, the
 * manual-interaction rule, CanInteract and range, then keeps the winner of IsBetterCandidate.
 * Range is tested against the nearest point on the candidate's enabled colliders from
 * ResolveClosestPoint, while ties are broken by the distance to its InteractionTransform.
 * FindAlongRay is a separate picker that chooses the candidate whose renderer bounds the ray
 * enters first.
 */
using System.Collections.Generic;
using Fenberio.World;
using UnityEngine;

namespace Fenberio.Exploration
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Character/Character Interaction Sensor")]
    public sealed class CharacterInteractionSensor : MonoBehaviour
    {
        /// <summary>
        /// InteractionRange applies the 0.1 floor again on every read, so a serialized value below
        /// it is never used.
        /// </summary>
        [SerializeField, Min(0.1f)] private float interactionRange = 1.55f;
        /// <summary>
        /// If left empty, Awake fills this from Camera.main, and WorldCamera falls back to
        /// Camera.main again while it is still null.
        /// </summary>
        [SerializeField] private Camera worldCamera;
        /// <summary>
        /// ~0 sets every bit, so by default objects on any layer pass the (1 &lt;&lt; layer) &amp;
        /// mask test.
        /// </summary>
        [SerializeField] private LayerMask targetLayers = ~0;

        /// <summary>
        /// These lists are reused by ResolveClosestPoint for each collider query, so no new list is
        /// allocated per candidate. They are cleared before every use.
        /// </summary>
        private readonly List<Collider> collider3DBuffer = new List<Collider>(4);
        private readonly List<Collider2D> collider2DBuffer = new List<Collider2D>(4);

        public float InteractionRange => Mathf.Max(0.1f, interactionRange);

        public Camera WorldCamera => worldCamera != null ? worldCamera : Camera.main;

        public LayerMask TargetLayers => targetLayers;

        private void Awake()
        {
            if (worldCamera == null)
            {
                worldCamera = Camera.main;
            }
        }

        private void OnValidate()
        {
            interactionRange = Mathf.Max(0.1f, interactionRange);
        }

        /// <summary>
        /// A runtime alternative to the inspector. The range gets the same 0.1 floor, and a null
        /// camera is accepted because WorldCamera falls back to Camera.main.
        /// </summary>
        public void Configure(float range, Camera camera, LayerMask layers)
        {
            interactionRange = Mathf.Max(0.1f, range);
            worldCamera = camera;
            targetLayers = layers;
        }

        /// <summary>
        /// Returns null for a null actor or when nothing passes. A candidate must be active and
        /// enabled, on a layer in targetLayers, offered for manual interaction, accepted by
        /// CanInteract, and have a boundary distance within InteractionRange. The survivor that
        /// wins IsBetterCandidate is returned.
        /// </summary>
        public IWorldInteractable FindNearest(GameObject actor, ExplorationMovementPlane plane)
        {
            if (actor == null)
            {
                return null;
            }

            if (!Application.isPlaying)
            {
                return FindNearestInEditor(actor, plane);
            }

            // Starting at int.MinValue and float.MaxValue means the first candidate that passes
            // every filter always wins IsBetterCandidate.
            IWorldInteractable best = null;
            var bestPriority = int.MinValue;
            var bestAnchorDistance = float.MaxValue;
            var bestBoundaryDistance = float.MaxValue;
            var candidates = WorldInteractionRegistry.AllActive;
            for (var index = 0; index < candidates.Count; index++)
            {
                var behaviour = candidates[index];
                if (behaviour == null || !behaviour.isActiveAndEnabled)
                {
                    continue;
                }

                // For layer 8, 1 << 8 is 256, and the candidate is skipped unless bit 256 is set
                // in targetLayers.
                if (((1 << behaviour.gameObject.layer) & targetLayers) == 0)
                {
                    continue;
                }

                if (!(behaviour is IWorldInteractable interactable))
                {
                    continue;
                }

                if (!ShouldOfferManualInteraction(interactable))
                {
                    continue;
                }

                if (!interactable.CanInteract(actor))
                {
                    continue;
                }

                // A candidate with no InteractionTransform gets float.MaxValue here and is dropped
                // by the range test, so the anchor distance below is never MaxValue.
                var boundaryDistance = DistanceTo(interactable, plane);
                if (boundaryDistance > InteractionRange)
                {
                    continue;
                }

                // Range is checked against the collider boundary, but ranking uses the anchor. At
                // equal priority, a large object whose edge is close does not beat one whose
                // anchor is nearer.
                var anchorDistance = DistanceToInteractionAnchor(interactable, plane);
                var priority = ResolveInteractionPriority(interactable);
                if (!IsBetterCandidate(
                        priority,
                        anchorDistance,
                        boundaryDistance,
                        bestPriority,
                        bestAnchorDistance,
                        bestBoundaryDistance))
                {
                    continue;
                }

                best = interactable;
                bestPriority = priority;
                bestAnchorDistance = anchorDistance;
                bestBoundaryDistance = boundaryDistance;
            }

            return best;
        }

        /// <summary>
        /// Makes the same selection as FindNearest, but over
        /// FindObjectsOfType&lt;MonoBehaviour&gt;(). It tests the layer after the interface cast
        /// and rejects a null InteractionTransform explicitly.
        /// </summary>
        private IWorldInteractable FindNearestInEditor(GameObject actor, ExplorationMovementPlane plane)
        {
            IWorldInteractable best = null;
            var bestPriority = int.MinValue;
            var bestAnchorDistance = float.MaxValue;
            var bestBoundaryDistance = float.MaxValue;
            var behaviours = FindObjectsOfType<MonoBehaviour>();
            for (var index = 0; index < behaviours.Length; index++)
            {
                var behaviour = behaviours[index];
                if (!(behaviour is IWorldInteractable interactable))
                {
                    continue;
                }

                if (((1 << behaviour.gameObject.layer) & targetLayers) == 0)
                {
                    continue;
                }

                if (!ShouldOfferManualInteraction(interactable))
                {
                    continue;
                }

                if (!interactable.CanInteract(actor) || interactable.InteractionTransform == null)
                {
                    continue;
                }

                var boundaryDistance = DistanceTo(interactable, plane);
                if (boundaryDistance > InteractionRange)
                {
                    continue;
                }

                var anchorDistance = DistanceToInteractionAnchor(interactable, plane);
                var priority = ResolveInteractionPriority(interactable);
                if (!IsBetterCandidate(
                        priority,
                        anchorDistance,
                        boundaryDistance,
                        bestPriority,
                        bestAnchorDistance,
                        bestBoundaryDistance))
                {
                    continue;
                }

                best = interactable;
                bestPriority = priority;
                bestAnchorDistance = anchorDistance;
                bestBoundaryDistance = boundaryDistance;
            }

            return best;
        }

        /// <summary>
        /// Takes no actor or plane, so CanInteract and the range check are skipped; only the
        /// activity, layer and manual-interaction filters apply. Returns the candidate whose
        /// renderer bounds the ray enters at the smallest distance, or null if none is hit.
        /// </summary>
        public IWorldInteractable FindAlongRay(Ray ray)
        {
            IWorldInteractable best = null;
            var bestDistance = float.MaxValue;
            var candidates = WorldInteractionRegistry.AllActive;
            for (var index = 0; index < candidates.Count; index++)
            {
                var behaviour = candidates[index];
                if (behaviour == null || !behaviour.isActiveAndEnabled)
                {
                    continue;
                }

                if (((1 << behaviour.gameObject.layer) & targetLayers) == 0)
                {
                    continue;
                }

                if (!(behaviour is IWorldInteractable interactable))
                {
                    continue;
                }

                if (!ShouldOfferManualInteraction(interactable))
                {
                    continue;
                }

                // Only the first Renderer found on the object or its children is tested, using its
                // world-space axis-aligned bounds.
                var renderer = behaviour.GetComponentInChildren<Renderer>();
                if (renderer == null)
                {
                    continue;
                }

                // A candidate at exactly the current best distance does not replace it, so earlier
                // registry entries win ties.
                if (!renderer.bounds.IntersectRay(ray, out var distance) || distance >= bestDistance)
                {
                    continue;
                }

                bestDistance = distance;
                best = interactable;
            }

            return best;
        }

        /// <summary>
        /// A candidate that is not a Component is offered whenever it is non-null. A Component is
        /// withheld only when it carries a WorldPickupAutoCollect whose IsPickupEligible is true.
        /// </summary>
        public static bool ShouldOfferManualInteraction(IWorldInteractable candidate)
        {
            if (!(candidate is Component component))
            {
                return candidate != null;
            }

            var autoCollect = component.GetComponent<WorldPickupAutoCollect>();
            return autoCollect == null || !autoCollect.IsPickupEligible;
        }

        public bool IsWithinRange(Vector3 worldPosition, ExplorationMovementPlane plane)
        {
            return MovementPlaneUtility.Distance(transform.position, worldPosition, plane) <= InteractionRange;
        }

        public bool IsWithinRange(IWorldInteractable candidate, ExplorationMovementPlane plane)
        {
            return candidate != null && DistanceTo(candidate, plane) <= InteractionRange;
        }

        /// <summary>
        /// Returns float.MaxValue when the candidate or its InteractionTransform is null, which
        /// puts it outside any range.
        /// </summary>
        public float DistanceTo(IWorldInteractable candidate, ExplorationMovementPlane plane)
        {
            if (candidate == null || candidate.InteractionTransform == null)
            {
                return float.MaxValue;
            }

            var closestPoint = ResolveClosestPoint(candidate, plane);
            return MovementPlaneUtility.Distance(transform.position, closestPoint, plane);
        }

        public float DistanceToInteractionAnchor(IWorldInteractable candidate, ExplorationMovementPlane plane)
        {
            if (candidate == null || candidate.InteractionTransform == null)
            {
                return float.MaxValue;
            }

            return MovementPlaneUtility.Distance(transform.position, candidate.InteractionTransform.position, plane);
        }

        /// <summary>
        /// Starts from the InteractionTransform position and replaces it with any collider's
        /// closest point that is strictly nearer on the plane. WorldXZ reads 3D Colliders; every
        /// other plane reads Collider2D. Only enabled colliders in the active hierarchy count. With
        /// none, or for a non-Component candidate, the anchor itself is returned; a null candidate
        /// yields this object's own position.
        /// </summary>
        public Vector3 ResolveClosestPoint(IWorldInteractable candidate, ExplorationMovementPlane plane)
        {
            if (candidate == null || candidate.InteractionTransform == null)
            {
                return transform.position;
            }

            var anchor = candidate.InteractionTransform.position;
            var closestPoint = anchor;
            var closestDistance = MovementPlaneUtility.Distance(transform.position, anchor, plane);

            if (!(candidate is Component component))
            {
                return closestPoint;
            }

            if (plane == ExplorationMovementPlane.WorldXZ)
            {
                collider3DBuffer.Clear();
                component.GetComponentsInChildren(false, collider3DBuffer);
                for (var index = 0; index < collider3DBuffer.Count; index++)
                {
                    var collider = collider3DBuffer[index];
                    if (collider == null || !collider.enabled)
                    {
                        continue;
                    }

                    var point = collider.ClosestPoint(transform.position);
                    UseIfCloser(point, plane, ref closestPoint, ref closestDistance);
                }
            }
            else
            {
                collider2DBuffer.Clear();
                component.GetComponentsInChildren(false, collider2DBuffer);
                for (var index = 0; index < collider2DBuffer.Count; index++)
                {
                    var collider = collider2DBuffer[index];
                    if (collider == null || !collider.enabled)
                    {
                        continue;
                    }

                    // Collider2D.ClosestPoint takes a Vector2, so transform.position loses its z.
                    // The returned Vector2 widens to a Vector3 with z = 0 before UseIfCloser
                    // measures it.
                    var point2D = collider.ClosestPoint(transform.position);
                    UseIfCloser(point2D, plane, ref closestPoint, ref closestDistance);
                }
            }

            return closestPoint;
        }

        private void UseIfCloser(
            Vector3 candidatePoint,
            ExplorationMovementPlane plane,
            ref Vector3 bestPoint,
            ref float bestDistance)
        {
            var distance = MovementPlaneUtility.Distance(transform.position, candidatePoint, plane);
            // Uses a strict comparison, so a point at exactly the current best distance keeps the
            // earlier one and the anchor wins ties against colliders.
            if (distance >= bestDistance)
            {
                return;
            }

            bestDistance = distance;
            bestPoint = candidatePoint;
        }

        /// <summary>
        /// Higher priority always wins. At equal priority, an anchor more than 0.0001 closer wins
        /// and one more than 0.0001 farther loses; within that band the smaller boundary distance
        /// decides. Example: anchors 1.00005 against a best of 1.0 fall in the band, so boundaries
        /// 0.3 against 0.5 make the new candidate better.
        /// </summary>
        private static bool IsBetterCandidate(
            int priority,
            float anchorDistance,
            float boundaryDistance,
            int bestPriority,
            float bestAnchorDistance,
            float bestBoundaryDistance)
        {
            if (priority != bestPriority)
            {
                return priority > bestPriority;
            }

            const float anchorTieTolerance = 0.0001f;
            if (anchorDistance < bestAnchorDistance - anchorTieTolerance)
            {
                return true;
            }

            if (Mathf.Abs(anchorDistance - bestAnchorDistance) > anchorTieTolerance)
            {
                return false;
            }

            return boundaryDistance < bestBoundaryDistance;
        }

        /// <summary>
        /// Interactables without IWorldInteractionPriority rank as 0, so any positive priority
        /// beats them and any negative one loses.
        /// </summary>
        private static int ResolveInteractionPriority(IWorldInteractable candidate)
        {
            return candidate is IWorldInteractionPriority priority ? priority.InteractionPriority : 0;
        }
    }
}
