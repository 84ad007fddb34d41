/*
 * Moves a reward object, a WorldPickup with an optional WorldPickupAutoCollect, from its position
 * to a resting point on the y = 0 plane. Launch disables pickup and auto-collect, then either
 * places the object at once when not in play mode or starts the Fly coroutine. Fly follows a
 * parabola and sphere-casts each frame's movement against blocking colliders. A ground hit lands
 * at once; any other hit passes control to SlideToGround, which applies gravity and slides along
 * surfaces through MoveWithSurfaceSliding, with stuck recovery and a clear-ground search as
 * fallbacks. In play mode a flight that lands or hands off to a preferred collector re-enables the
 * pickup and destroys this component.
 */
using System.Collections;
using Fenberio.Inventory;
using Fenberio.World;
using Fenberio.Exploration;
using UnityEngine;

namespace Fenberio.Events
{
    /// <summary>
    /// Moves a treasure reward along a parabolic arc and slides it along gameplay colliders to its
    /// final resting place. Outside play mode the reward is placed at the landing point directly.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Events/Treasure Reward Scatter")]
    public sealed class TreasureRewardScatter : MonoBehaviour
    {
        /// <summary>
        /// collisionRadius is the sphere used by every sweep and overlap query. collisionSkin is
        /// the gap kept from surfaces on contact, and also the extra sweep length.
        /// </summary>
        [Header("World Collision")]
        [SerializeField, Min(0.01f)] private float collisionRadius = 0.12f;
        [SerializeField, Min(0.0f)] private float collisionSkin = 0.01f;
        [SerializeField, Min(0.1f)] private float slideGravity = 9.81f;
        /// <summary>
        /// Minimum horizontal speed pushed along the outward direction when the reward rests on a
        /// flat surface above ground or sinks below y = 0. It also lengthens the clear-ground
        /// search range.
        /// </summary>
        [SerializeField, Min(0.1f)] private float roofSlideSpeed = 1.8f;
        [SerializeField, Min(0.1f)] private float slideAcceleration = 7.0f;
        [SerializeField, Min(0.1f)] private float maximumSlideDuration = 4.0f;
        /// <summary>
        /// Seconds of near-zero movement during a slide before recovery steers the reward toward
        /// clear ground.
        /// </summary>
        [SerializeField, Min(0.05f)] private float stuckRecoveryDelay = 0.35f;
        [SerializeField, Min(1.0f)] private float fallbackSearchRadius = 12.0f;
        [SerializeField] private LayerMask collisionMask = ~0;

        /// <summary>
        /// The NonAlloc queries return at most this many results; any further hits are not
        /// reported.
        /// </summary>
        private const int MaximumCollisionHits = 64;
        private const int FallbackDirectionCount = 16;
        private const int MaximumSurfaceIterations = 8;

        private readonly RaycastHit[] sweepHits = new RaycastHit[MaximumCollisionHits];
        private readonly Collider[] overlapHits = new Collider[MaximumCollisionHits];
        private WorldPickup pickup;
        private WorldPickupAutoCollect autoCollect;
        /// <summary>
        /// Non-null while a flight coroutine is running or was cut short. OnEnable relies on this
        /// to detect an interrupted flight.
        /// </summary>
        private Coroutine flightRoutine;

        public bool IsFlying { get; private set; }

        private void Awake()
        {
            pickup = GetComponent<WorldPickup>();
            autoCollect = GetComponent<WorldPickupAutoCollect>();
        }

        /// <summary>
        /// The end point is start plus the normalized direction times distance, with y forced to 0.
        /// Example: start (1, 2, 0), direction (0, 0, 3) and distance 4 give end (1, 0, 4). Calling
        /// Launch again during a flight restarts it from the current position.
        /// </summary>
        public void Launch(
            Vector3 outwardDirection,
            float distance,
            float height,
            float duration,
            float spins)
        {
            // Fetched again here because Unity may not have run Awake yet, for example in edit
            // mode.
            if (pickup == null) pickup = GetComponent<WorldPickup>();
            if (autoCollect == null) autoCollect = GetComponent<WorldPickupAutoCollect>();

            Vector3 outward = outwardDirection.normalized;
            if (outward.sqrMagnitude <= 0.0001f) outward = Vector3.right;

            Vector3 start = transform.position;
            Vector3 end = start + outward * Mathf.Max(0.0f, distance);
            end.y = 0.0f;
            float arcHeight = Mathf.Max(0.0f, height);
            float flightDuration = Mathf.Max(0.01f, duration);

            // Disabled before either branch so nothing collects the reward while it moves.
            SetPickupEnabled(false);
            // Coroutines do not run outside play mode, so the reward is placed directly and the
            // component is kept.
            if (!Application.isPlaying)
            {
                transform.position = end;
                SetPickupEnabled(true);
                return;
            }

            if (flightRoutine != null) StopCoroutine(flightRoutine);
            flightRoutine = StartCoroutine(
                Fly(start, end, outward, arcHeight, flightDuration, spins));
        }

        private IEnumerator Fly(
            Vector3 start,
            Vector3 end,
            Vector3 outwardDirection,
            float height,
            float duration,
            float spins)
        {
            IsFlying = true;
            Quaternion startRotation = transform.rotation;
            // A fixed tilted axis for the tumble, mostly around x.
            Vector3 spinAxis = (Vector3.right + Vector3.forward * 0.45f).normalized;
            Vector3 currentPosition = start;
            Vector3 previousDesiredPosition = start;
            float elapsed = 0.0f;

            while (elapsed < duration)
            {
                // Unscaled time keeps the flight running when time scale is zero. The clamp to
                // 0.05 caps each step so a frame hitch cannot sweep a huge stretch of the arc at
                // once.
                float deltaTime = GetFrameDeltaTime();
                elapsed = Mathf.Min(duration, elapsed + deltaTime);
                float progress = Mathf.Clamp01(elapsed / duration);
                // A straight lerp from start to end plus a hump of 4·h·p·(1−p), which peaks at h
                // when p = 0.5. Example: h = 2 and p = 0.25 give an extra height of 1.5.
                Vector3 desiredPosition = Vector3.LerpUnclamped(start, end, progress)
                                          + Vector3.up * (4.0f * height * progress * (1.0f - progress));
                // The arc's velocity this frame, handed to SlideToGround so the slide keeps the
                // flight's momentum. On the first frame it is measured from start.
                Vector3 launchVelocity = (desiredPosition - previousDesiredPosition) / deltaTime;
                Vector3 displacement = desiredPosition - currentPosition;

                if (TrySweep(currentPosition, displacement, out RaycastHit hit))
                {
                    currentPosition = MoveToContact(currentPosition, displacement, hit);
                    transform.position = currentPosition;
                    // A ground hit ends the flight at once, snapped down to y = 0.
                    if (IsGroundContact(hit, currentPosition))
                    {
                        CompleteLanding(new Vector3(currentPosition.x, 0.0f, currentPosition.z), startRotation);
                        yield break;
                    }

                    // Runs the slide as a nested coroutine. Flight progress is passed on so the
                    // spin continues without a jump.
                    yield return SlideToGround(
                        currentPosition,
                        launchVelocity,
                        outwardDirection,
                        startRotation,
                        spinAxis,
                        spins,
                        progress);
                    yield break;
                }

                currentPosition = desiredPosition;
                transform.position = currentPosition;
                // spins full turns over the whole flight. Example: spins = 2 at p = 0.5 gives
                // 360°.
                transform.rotation = Quaternion.AngleAxis(360.0f * spins * progress, spinAxis) * startRotation;
                // Checked only after a frame without a hit, once the reward has moved.
                if (ShouldBeginPreferredCollectorAttraction(progress))
                {
                    HandOffToPreferredCollector();
                    yield break;
                }

                previousDesiredPosition = desiredPosition;
                yield return null;
            }

            // The whole arc was clear, so the reward lands exactly on end.
            CompleteLanding(end, startRotation);
        }

        private IEnumerator SlideToGround(
            Vector3 start,
            Vector3 initialVelocity,
            Vector3 outwardDirection,
            Quaternion startRotation,
            Vector3 spinAxis,
            float spins,
            float initialSpinProgress)
        {
            Vector3 position = start;
            Vector3 outward = Vector3.ProjectOnPlane(outwardDirection, Vector3.up).normalized;
            if (outward.sqrMagnitude <= 0.0001f) outward = Vector3.right;
            Vector3 velocity = initialVelocity;
            Vector3 horizontalVelocity = Vector3.ProjectOnPlane(velocity, Vector3.up);
            // Adds only the shortfall along outward. Example: a horizontal speed of 0.8 with
            // roofSlideSpeed 1.8 adds 1.0 along outward.
            if (horizontalVelocity.sqrMagnitude < roofSlideSpeed * roofSlideSpeed)
            {
                velocity += outward * (roofSlideSpeed - horizontalVelocity.magnitude);
            }

            float elapsed = 0.0f;
            float stagnantDuration = 0.0f;
            Vector3 previousPosition = position;

            // Bounded by maximumSlideDuration; on timeout the reward lands on the nearest clear
            // ground.
            while (elapsed < maximumSlideDuration)
            {
                float deltaTime = GetFrameDeltaTime();
                elapsed += deltaTime;
                // Gravity is added before the displacement is computed, so this frame's move
                // already includes it.
                velocity += Vector3.down * (slideGravity * deltaTime);
                Vector3 displacement = velocity * deltaTime;

                if (MoveWithSurfaceSliding(
                        ref position,
                        ref velocity,
                        displacement,
                        outward,
                        deltaTime,
                        out Vector3 groundPosition))
                {
                    CompleteLanding(groundPosition, startRotation);
                    yield break;
                }

                // The reward crossed y = 0 without touching a ground collider. It lands if that
                // spot overlaps no blocking non-terrain collider. Otherwise it is lifted to just
                // above the plane, loses its vertical speed and is pushed outward to roll off the
                // obstacle's footprint.
                if (position.y <= 0.0f)
                {
                    Vector3 groundCandidate = new Vector3(position.x, 0.0f, position.z);
                    if (!OverlapsBlockingWorld(groundCandidate))
                    {
                        CompleteLanding(groundCandidate, startRotation);
                        yield break;
                    }

                    position.y = collisionRadius + collisionSkin;
                    velocity.y = 0.0f;
                    if (Vector3.Dot(Vector3.ProjectOnPlane(velocity, Vector3.up), outward) < roofSlideSpeed)
                    {
                        velocity = outward * roofSlideSpeed;
                    }
                }

                // With the default skin of 0.01 the threshold is 0.0025. Squared lengths are
                // compared to avoid a square root.
                float minimumMovement = Mathf.Max(0.001f, collisionSkin * 0.25f);
                if ((position - previousPosition).sqrMagnitude <= minimumMovement * minimumMovement)
                {
                    stagnantDuration += deltaTime;
                }
                else
                {
                    stagnantDuration = 0.0f;
                }

                // Recovery turns outward toward the nearest clear ground, lifts the reward by the
                // skin, and sets its velocity to at least roofSlideSpeed horizontally plus at
                // least 0.1 downward. If clear ground lies straight below, only the timer resets.
                if (stagnantDuration >= stuckRecoveryDelay)
                {
                    Vector3 recoveryTarget = FindClearGroundPosition(position, outward);
                    Vector3 recovery = Vector3.ProjectOnPlane(recoveryTarget - position, Vector3.up);
                    if (recovery.sqrMagnitude > 0.0001f)
                    {
                        outward = recovery.normalized;
                        position += Vector3.up * Mathf.Max(collisionSkin, 0.001f);
                        velocity = outward * Mathf.Max(
                                       roofSlideSpeed,
                                       Vector3.ProjectOnPlane(velocity, Vector3.up).magnitude)
                                   + Vector3.down * Mathf.Max(0.1f, Mathf.Abs(velocity.y));
                    }
                    stagnantDuration = 0.0f;
                }

                transform.position = position;
                // After the flight part, spin advances by spins turns per second, with a floor of
                // 0.1. Example: start 0.6, spins 2 and elapsed 0.5 give 1.6 turns.
                float spinProgress = initialSpinProgress
                                     + elapsed * Mathf.Max(0.1f, spins);
                transform.rotation = Quaternion.AngleAxis(360.0f * spinProgress, spinAxis) * startRotation;
                previousPosition = position;
                yield return null;
            }

            CompleteLanding(FindClearGroundPosition(position, outward), startRotation);
        }

        /// <summary>
        /// Up to eight sweep-and-slide passes per frame. Each hit moves the reward to contact and
        /// lifts it off the surface along the normal. It then redirects the velocity and spends the
        /// remaining share of the frame along the new velocity. Returns true with a y = 0 position
        /// on a ground hit. Any displacement left after the last pass is dropped.
        /// </summary>
        private bool MoveWithSurfaceSliding(
            ref Vector3 position,
            ref Vector3 velocity,
            Vector3 displacement,
            Vector3 outward,
            float deltaTime,
            out Vector3 groundPosition)
        {
            groundPosition = default;
            Vector3 remainingDisplacement = displacement;
            for (int iteration = 0; iteration < MaximumSurfaceIterations; iteration++)
            {
                float remainingDistance = remainingDisplacement.magnitude;
                if (remainingDistance <= 0.00001f) return false;

                if (!TrySweep(position, remainingDisplacement, out RaycastHit hit))
                {
                    position += remainingDisplacement;
                    return false;
                }

                position = MoveToContact(position, remainingDisplacement, hit);
                if (IsGroundContact(hit, position))
                {
                    groundPosition = new Vector3(position.x, 0.0f, position.z);
                    return true;
                }

                position += hit.normal * Mathf.Max(collisionSkin, 0.001f);
                velocity = CalculateSurfaceVelocity(velocity, hit.normal, outward, deltaTime);
                // Despite its name, this is the fraction of the move not yet used. Example: a hit
                // at 0.3 on a 1.0 move leaves 0.7 of deltaTime for the new velocity.
                float traveledRatio = 1.0f - Mathf.Clamp01(hit.distance / remainingDistance);
                remainingDisplacement = velocity * (deltaTime * traveledRatio);
            }

            return false;
        }

        /// <summary>
        /// Removes the velocity component into the surface. On any tilted surface, including walls,
        /// it adds slideAcceleration·dt down the slope. On a level surface the downhill projection
        /// is zero, so the reward is pushed along outward up to roofSlideSpeed and rolls off raised
        /// flat tops that are not ground.
        /// </summary>
        private Vector3 CalculateSurfaceVelocity(
            Vector3 velocity,
            Vector3 surfaceNormal,
            Vector3 outward,
            float deltaTime)
        {
            Vector3 slidVelocity = Vector3.ProjectOnPlane(velocity, surfaceNormal);
            Vector3 downhill = Vector3.ProjectOnPlane(Vector3.down, surfaceNormal);
            if (downhill.sqrMagnitude > 0.0001f)
            {
                slidVelocity += downhill.normalized * (slideAcceleration * deltaTime);
                return slidVelocity;
            }

            Vector3 roofDirection = Vector3.ProjectOnPlane(outward, surfaceNormal).normalized;
            // Guards the degenerate case where outward is parallel to the normal.
            if (roofDirection.sqrMagnitude <= 0.0001f) roofDirection = outward;
            float alongRoof = Vector3.Dot(slidVelocity, roofDirection);
            if (alongRoof < roofSlideSpeed)
            {
                slidVelocity += roofDirection * (roofSlideSpeed - alongRoof);
            }

            return slidVelocity;
        }

        /// <summary>
        /// Sweeps the sphere slightly past the move, by the skin, and keeps the nearest blocking
        /// hit. SphereCastNonAlloc does not sort its results, so the loop compares distances
        /// itself. Triggers are excluded by the query and again by the filter.
        /// </summary>
        private bool TrySweep(Vector3 origin, Vector3 displacement, out RaycastHit closestHit)
        {
            closestHit = default;
            float distance = displacement.magnitude;
            if (distance <= 0.00001f) return false;

            Vector3 direction = displacement / distance;
            int hitCount = Physics.SphereCastNonAlloc(
                origin,
                collisionRadius,
                direction,
                sweepHits,
                distance + collisionSkin,
                collisionMask,
                QueryTriggerInteraction.Ignore);
            float closestDistance = float.PositiveInfinity;
            bool foundBlockingHit = false;
            for (int index = 0; index < hitCount; index++)
            {
                RaycastHit candidate = sweepHits[index];
                if (!IsBlockingWorldCollider(candidate.collider)) continue;
                if (candidate.distance >= closestDistance) continue;
                closestDistance = candidate.distance;
                closestHit = candidate;
                foundBlockingHit = true;
            }

            return foundBlockingHit;
        }

        /// <summary>
        /// Advances along the move to the hit distance minus the skin, clamped to the move length.
        /// Example: a move of 1.0 with a hit at 0.4 and a skin of 0.01 travels 0.39.
        /// </summary>
        private Vector3 MoveToContact(
            Vector3 origin,
            Vector3 displacement,
            RaycastHit hit)
        {
            float distance = displacement.magnitude;
            if (distance <= 0.00001f) return origin;
            float travelDistance = Mathf.Clamp(hit.distance - collisionSkin, 0.0f, distance);
            return origin + (displacement / distance) * travelDistance;
        }

        /// <summary>
        /// Any terrain hit counts as ground. Otherwise the surface must face mostly up (normal.y of
        /// at least 0.55, about 57° of slope at most), and the sphere centre must sit near the
        /// plane: 0.18 with the defaults. Higher flat tops are treated as roofs.
        /// </summary>
        private bool IsGroundContact(RaycastHit hit, Vector3 pickupPosition)
        {
            if (hit.collider is TerrainCollider) return true;
            if (hit.normal.y < 0.55f) return false;
            return pickupPosition.y <= collisionRadius + collisionSkin + 0.05f;
        }

        private bool OverlapsBlockingWorld(Vector3 position)
        {
            int overlapCount = Physics.OverlapSphereNonAlloc(
                position,
                collisionRadius,
                overlapHits,
                collisionMask,
                QueryTriggerInteraction.Ignore);
            for (int index = 0; index < overlapCount; index++)
            {
                Collider candidate = overlapHits[index];
                // Terrain is ignored here because a spot at y = 0 would otherwise always overlap
                // it.
                if (!IsBlockingWorldCollider(candidate) || candidate is TerrainCollider) continue;
                return true;
            }

            return false;
        }

        private bool IsBlockingWorldCollider(Collider candidate)
        {
            if (candidate == null || !candidate.enabled || candidate.isTrigger) return false;
            // The reward's own colliders, other pickups, chests and character motors are never
            // treated as obstacles.
            if (candidate.transform == transform || candidate.transform.IsChildOf(transform)) return false;
            if (candidate.GetComponentInParent<WorldPickup>() != null) return false;
            if (candidate.GetComponentInParent<TreasureChest>() != null) return false;
            if (candidate.GetComponentInParent<CharacterMotor2D>() != null) return false;
            return true;
        }

        /// <summary>
        /// Searches outward in rings around the point. With the defaults, the step is max(0.25,
        /// 0.15) = 0.25 and the range is max(12, 1.8·4 + 1.0) = 12. That gives 48 rings of 16
        /// directions 22.5° apart, starting from forward. If every spot overlaps a blocker, the
        /// point searchDistance ahead is returned without checking it.
        /// </summary>
        private Vector3 FindClearGroundPosition(Vector3 origin, Vector3 outward)
        {
            Vector3 basePosition = new Vector3(origin.x, 0.0f, origin.z);
            Vector3 candidatePosition = basePosition;
            if (!OverlapsBlockingWorld(candidatePosition)) return candidatePosition;

            Vector3 forward = Vector3.ProjectOnPlane(outward, Vector3.up).normalized;
            if (forward.sqrMagnitude <= 0.0001f) forward = Vector3.right;
            float stepDistance = Mathf.Max(collisionRadius * 2.0f + collisionSkin, 0.15f);
            float searchDistance = Mathf.Max(
                fallbackSearchRadius,
                roofSlideSpeed * maximumSlideDuration + stepDistance * 4.0f);
            int stepCount = Mathf.Max(1, Mathf.CeilToInt(searchDistance / stepDistance));
            for (int step = 1; step <= stepCount; step++)
            {
                float distance = stepDistance * step;
                for (int directionIndex = 0; directionIndex < FallbackDirectionCount; directionIndex++)
                {
                    Vector3 direction = Quaternion.AngleAxis(
                        360.0f * directionIndex / FallbackDirectionCount,
                        Vector3.up) * forward;
                    candidatePosition = basePosition + direction * distance;
                    if (!OverlapsBlockingWorld(candidatePosition)) return candidatePosition;
                }
            }

            return basePosition + forward * searchDistance;
        }

        /// <summary>
        /// Forces y = 0, clears the flight state and returns the pickup to service. Destroy removes
        /// only this component, so the reward object stays.
        /// </summary>
        private void CompleteLanding(Vector3 position, Quaternion rotation)
        {
            position.y = 0.0f;
            transform.SetPositionAndRotation(position, rotation);
            IsFlying = false;
            flightRoutine = null;
            SetPickupEnabled(true);
            Destroy(this);
        }

        /// <summary>
        /// Hand-off is only possible from halfway through the flight onward, and only toward a
        /// preferred collector that CanAttractTo accepts.
        /// </summary>
        private bool ShouldBeginPreferredCollectorAttraction(float flightProgress)
        {
            if (flightProgress < 0.5f) return false;
            if (autoCollect == null) autoCollect = GetComponent<WorldPickupAutoCollect>();
            CharacterInventory collector =
                autoCollect != null ? autoCollect.PreferredCollector : null;
            return collector != null && autoCollect.CanAttractTo(collector);
        }

        /// <summary>
        /// Leaves the reward where it is in mid-air and re-enables auto-collect so it can take
        /// over, without landing first.
        /// </summary>
        private void HandOffToPreferredCollector()
        {
            IsFlying = false;
            flightRoutine = null;
            SetPickupEnabled(true);
            Destroy(this);
        }

        private static float GetFrameDeltaTime() =>
            Mathf.Clamp(Time.unscaledDeltaTime, 0.001f, 0.05f);

        private void OnEnable()
        {
            // A flight cut short by deactivation lands on the nearest clear ground.
            if (flightRoutine == null) return;
            // Stopping also covers the case where only this component was disabled and its
            // coroutine kept running. The original direction is not stored, so +x is used as the
            // search's forward direction.
            StopCoroutine(flightRoutine);
            CompleteLanding(FindClearGroundPosition(transform.position, Vector3.right), transform.rotation);
        }

        private void OnDisable()
        {
            // flightRoutine is left as it is so OnEnable can still detect the interrupted flight.
            IsFlying = false;
        }

        /// <summary>
        /// Either component may be absent, so each one is checked separately.
        /// </summary>
        private void SetPickupEnabled(bool value)
        {
            if (pickup != null) pickup.enabled = value;
            if (autoCollect != null) autoCollect.enabled = value;
        }
    }
}
