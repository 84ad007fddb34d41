/*
 * Keeps every enabled body in one shared static list and pushes overlapping circles and boxes
 * apart on each body's movement plane once per frame. The first body to reach LateUpdate in a
 * frame runs the solver for all bodies. The solver first offers the list to a burst solver and
 * uses the managed path only when that returns a negative count. The managed path caches each
 * body's planar origin, registers it in the spatial grid, then tests only pairs in nearby cells.
 * Displacement goes through the body's motor when one is active, otherwise straight to the
 * transform.
 */
using System.Collections.Generic;
using Fenberio.Core;
using Fenberio.Managers;
using UnityEngine;

namespace Fenberio.Exploration
{
    /// <summary>
    /// Reusable circle or box body solved on the active exploration movement plane.
    /// </summary>
    [DefaultExecutionOrder(200)]
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/World/Planar Collision Body")]
    public sealed class PlanarCollisionBody : MonoBehaviour
    {
        /// <summary>
        /// Lower bound for radius, box sides and separation speed, so a shape never collapses to
        /// zero size.
        /// </summary>
        const float MinimumRadius = 0.01f;
        /// <summary>
        /// Squared-length tolerance for treating a vector as zero. ResolveSign also uses it as a
        /// plain value tolerance.
        /// </summary>
        const float MinimumDirectionSqrMagnitude = 0.000001f;

        /// <summary>
        /// Registry shared by all instances. OnEnable adds to it, OnDisable removes from it, and
        /// RemoveInvalidEntries prunes it before each solve.
        /// </summary>
        static readonly List<PlanarCollisionBody> ActiveBodies = new List<PlanarCollisionBody>();
        /// <summary>
        /// Frame of the last solve. Because it is static, only the first body's LateUpdate in a
        /// frame runs the solver.
        /// </summary>
        static int lastResolvedFrame = -1;

        [Header("Collision"), SerializeField, Tooltip("Movable bodies are displaced; static bodies only displace movable bodies.")]
        PlanarCollisionMobility mobility;
        [SerializeField, Tooltip("Collision shape used on the active movement plane.")]
        PlanarCollisionShape shape;
        [SerializeField, Min(MinimumRadius), Tooltip("Circle radius used by the planar collision solver.")]
        float radius = 0.22f;
        [SerializeField, Tooltip("Box width and height on the active movement plane.")]
        Vector2 boxSize = new Vector2(0.44f, 0.44f);
        [SerializeField, Tooltip("Optional motor used for movement-plane displacement.")]
        CharacterMotor2D motor;
        [SerializeField, Tooltip("Local center offset on the active movement plane.")]
        Vector2 centerOffset;
        [SerializeField, Min(MinimumRadius), Tooltip("Maximum separation displacement per second.")]
        float separationSpeed = 3f;
        [SerializeField, Range(1, 8), Tooltip("Solver passes per frame.")]
        int solverIterations = 1;
        [Header("Debug"), SerializeField]
        FeatureDebugSettings debug = new FeatureDebugSettings();

        public PlanarCollisionMobility Mobility => mobility;

        public PlanarCollisionShape Shape => shape;

        public bool IsMovable => mobility == PlanarCollisionMobility.Movable;

        public Vector2 CenterOffset => centerOffset;

        /// <summary>
        /// Frame for which the plane and axis caches below were last filled. Starts at -1 so the
        /// first read always refreshes.
        /// </summary>
        int _cachedFrame = -1;

        public float Radius => Mathf.Max(MinimumRadius, radius);

        public Vector2 BoxSize => new Vector2(Mathf.Max(MinimumRadius, boxSize.x), Mathf.Max(MinimumRadius, boxSize.y));

        public float SeparationSpeed => Mathf.Max(MinimumRadius, separationSpeed);

        public int SolverIterations => Mathf.Clamp(solverIterations, 1, 8);

        /// <summary>
        /// Reading this refreshes the per-frame cache, so it also brings the cached axes up to
        /// date.
        /// </summary>
        public ExplorationMovementPlane MovementPlane
        {
            get { RefreshFrameCache(); return _cachedMovementPlane; }
        }

        /// <summary>
        /// Runs when play mode starts and clears static state, so no entries or frame marker
        /// survive from an earlier session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetRegistry()
        {
            ActiveBodies.Clear();
            lastResolvedFrame = -1;
        }

        void Awake()
        {
            ResolveReferences();
        }

        void OnEnable()
        {
            ResolveReferences();

            // The Contains check prevents duplicates when ResolveAllImmediately has already added
            // this body.
            if (!ActiveBodies.Contains(this))
                ActiveBodies.Add(this);
        }

        void OnDisable()
        {
            ActiveBodies.Remove(this);
        }

        void OnValidate()
        {
            // Clamps inspector edits with the same bounds that the properties and the Configure
            // methods apply.
            radius = Mathf.Max(MinimumRadius, radius);
            boxSize.x = Mathf.Max(MinimumRadius, boxSize.x);
            boxSize.y = Mathf.Max(MinimumRadius, boxSize.y);
            separationSpeed = Mathf.Max(MinimumRadius, separationSpeed);
            solverIterations = Mathf.Clamp(solverIterations, 1, 8);
            ResolveReferences();
        }

        void LateUpdate()
        {
            // Makes sure that, with many bodies, only one LateUpdate per frame runs the solver for
            // all of them.
            if (lastResolvedFrame == Time.frameCount)
                return;

            lastResolvedFrame = Time.frameCount;
            // Passes the frame's delta time with resolveFully false, so each move is capped by
            // separation speed.
            ResolveAll(Time.deltaTime, false);
        }

        public void Configure(
            PlanarCollisionMobility bodyMobility,
            CharacterMotor2D targetMotor,
            Vector2 collisionCenterOffset,
            float collisionRadius,
            float maxSeparationSpeed,
            int iterations = 1)
        {
            // Shorthand for ConfigureCircle with the same arguments.
            ConfigureCircle(bodyMobility, targetMotor, collisionCenterOffset, collisionRadius, maxSeparationSpeed, iterations);
        }

        public void ConfigureCircle(
            PlanarCollisionMobility bodyMobility,
            CharacterMotor2D targetMotor,
            Vector2 collisionCenterOffset,
            float collisionRadius,
            float maxSeparationSpeed,
            int iterations = 1)
        {
            mobility = bodyMobility;
            shape = PlanarCollisionShape.Circle;
            motor = targetMotor;
            centerOffset = collisionCenterOffset;
            radius = Mathf.Max(MinimumRadius, collisionRadius);
            separationSpeed = Mathf.Max(MinimumRadius, maxSeparationSpeed);
            solverIterations = Mathf.Clamp(iterations, 1, 8);
            // Runs after the motor assignment, so a null targetMotor falls back to a motor on the
            // same GameObject.
            ResolveReferences();
        }

        public void ConfigureBox(
            PlanarCollisionMobility bodyMobility,
            CharacterMotor2D targetMotor,
            Vector2 collisionCenterOffset,
            Vector2 collisionSize,
            float maxSeparationSpeed,
            int iterations = 1)
        {
            mobility = bodyMobility;
            shape = PlanarCollisionShape.Box;
            motor = targetMotor;
            centerOffset = collisionCenterOffset;
            boxSize = new Vector2(Mathf.Max(MinimumRadius, collisionSize.x), Mathf.Max(MinimumRadius, collisionSize.y));
            separationSpeed = Mathf.Max(MinimumRadius, maxSeparationSpeed);
            solverIterations = Mathf.Clamp(iterations, 1, 8);
            ResolveReferences();
        }

        /// <summary>
        /// Changes only the shape, offset and size. Mobility, motor, speed and iterations stay as
        /// they are.
        /// </summary>
        public void SetBoxGeometry(Vector2 collisionCenterOffset, Vector2 collisionSize)
        {
            shape = PlanarCollisionShape.Box;
            centerOffset = collisionCenterOffset;
            boxSize = new Vector2(Mathf.Max(MinimumRadius, collisionSize.x), Mathf.Max(MinimumRadius, collisionSize.y));
        }

        /// <summary>
        /// Resolves active bodies immediately.
        /// </summary>
        public static int ResolveAllImmediately()
        {
            // The true argument includes inactive objects, so bodies that never ran OnEnable are
            // found too. RemoveInvalidEntries inside ResolveAll then drops any that are not active
            // and enabled.
            PlanarCollisionBody[] sceneBodies = FindObjectsOfType<PlanarCollisionBody>(true);
            for (int i = 0; i < sceneBodies.Length; i++)
            {
                PlanarCollisionBody body = sceneBodies[i];
                if (body != null && !ActiveBodies.Contains(body))
                    ActiveBodies.Add(body);
            }

            // With zero delta time and resolveFully true, the speed cap is skipped and each
            // overlapping pair is pushed apart by its whole penetration. The result is the number
            // of pair resolutions.
            return ResolveAll(0f, true);
        }

        static int ResolveAll(float deltaTime, bool resolveFully)
        {
            // Pruning comes first so the count check and the loops see only live, enabled bodies.
            RemoveInvalidEntries();
            if (ActiveBodies.Count < 2)
                return 0;

            // The burst solver receives the whole list. A result of zero or more is taken as the
            // answer, and only a negative result falls through to the managed solver below.
            int burstResolved = PlanarCollisionBurstSolver.ResolveAllCircleBurst(
                ActiveBodies,
                deltaTime,
                resolveFully);
            if (burstResolved >= 0)
                return burstResolved;

            for (int i = 0; i < ActiveBodies.Count; i++)
            {
                PlanarCollisionBody body = ActiveBodies[i];
                if (body == null) continue;
                // Caches the origin and refreshes the plane and axes before any pair test reads
                // them.
                body.CachePlanarPosition();
                // Register into grid so neighbor lookups replace the outer i/j loop
                SpatialGridManager.Register(body, SpatialEntityType.PlanarCollisionBody, body._cachedPlanarPosition);
            }

            // The pass count is the largest SolverIterations across bodies. The grid reach uses
            // the largest bounding radius.
            int maxIterations = 1;
            float maxBoundingRadius = 0f;
            for (int i = 0; i < ActiveBodies.Count; i++)
            {
                maxIterations = Mathf.Max(maxIterations, ActiveBodies[i].SolverIterations);
                maxBoundingRadius = Mathf.Max(maxBoundingRadius, ActiveBodies[i].GetBoundingRadius());
            }

            int resolved = 0;
            for (int iteration = 0; iteration < maxIterations; iteration++)
            {
                for (int i = 0; i < ActiveBodies.Count; i++)
                {
                    PlanarCollisionBody first = ActiveBodies[i];
                    // Bodies whose iteration count is already used up sit out this pass, both as
                    // first and as second.
                    if (!first.CanResolve(iteration)) continue;

                    Vector2 pos = first._cachedPlanarPosition;
                    // Cells are indexed by flooring the cached planar position, so one unit of
                    // planar distance is one cell.
                    int cellX = Mathf.FloorToInt(pos.x);
                    int cellY = Mathf.FloorToInt(pos.y);
                    int firstId = first.GetInstanceID();
                    // Covers the distance at which this body could touch the largest body. For
                    // example, bounding radii of 0.22 and 0.5 give ceil(0.72) = 1, which scans a 3
                    // by 3 block of cells.
                    int cellReach = Mathf.Max(1, Mathf.CeilToInt(first.GetBoundingRadius() + maxBoundingRadius));

                    // Query the neighborhood that the largest bodies can reach instead of scanning ALL active bodies
                    for (int dx = -cellReach; dx <= cellReach; dx++)
                    {
                        for (int dy = -cellReach; dy <= cellReach; dy++)
                        {
                            if (!SpatialGridManager.TryGetCellByKey(SpatialGridManager.ToCellKey(cellX + dx, cellY + dy), out SpatialCell cell))
                                continue;
                            List<Component> bucket = cell.GetBucket(SpatialEntityType.PlanarCollisionBody);
                            for (int k = 0; k < bucket.Count; k++)
                            {
                                PlanarCollisionBody second = bucket[k] as PlanarCollisionBody;
                                if (second == null) continue;
                                if (!second.CanResolve(iteration)) continue;
                                // Avoid double-resolving pairs (only process when firstId < secondId)
                                if (second.GetInstanceID() <= firstId) continue;
                                // Bodies on different movement planes never collide with each
                                // other.
                                if (first.MovementPlane != second.MovementPlane) continue;
                                // Uses the origins cached before the first pass. Pairs whose
                                // origins are farther apart than their combined bounding radii,
                                // center offsets included, are never tested.
                                if (IsCheapFar(first, second)) continue;

                                // Each successful pair adds one to the result, so one pair
                                // resolved in several passes counts several times.
                                if (ResolvePair(first, second, deltaTime, maxIterations, resolveFully))
                                    resolved++;
                            }
                        }
                    }
                }
            }

            return resolved;
        }

        /// <summary>
        /// Splits the penetration between the two bodies and moves them apart along the separation
        /// direction, which points from first to second.
        /// </summary>
        static bool ResolvePair(
            PlanarCollisionBody first,
            PlanarCollisionBody second,
            float deltaTime,
            int totalIterations,
            bool resolveFully)
        {
            if (!first.IsMovable && !second.IsMovable)
                return false;

            if (!TryGetSeparation(first, second, out Vector2 direction, out float penetration))
                return false;

            float firstShare;
            float secondShare;
            // When both are movable, the lower instance ID takes a quarter and the other three
            // quarters. A penetration of 0.2 gives moves of 0.05 and 0.15.
            if (first.IsMovable && second.IsMovable)
            {
                firstShare = first.GetInstanceID() < second.GetInstanceID() ? 0.25f : 0.75f;
                secondShare = 1f - firstShare;
            }
            else
            {
                // Against a static body, the movable one takes the whole penetration.
                firstShare = first.IsMovable ? 1f : 0f;
                secondShare = second.IsMovable ? 1f : 0f;
            }

            float firstDistance = first.IsMovable ? penetration * firstShare : 0f;
            float secondDistance = second.IsMovable ? penetration * secondShare : 0f;

            if (!resolveFully)
            {
                // Spreads the frame's allowed movement over the passes. Speed 3, delta 0.016 and 2
                // passes cap each move at 0.024.
                float iterationDeltaTime = Mathf.Max(0f, deltaTime) / Mathf.Max(1, totalIterations);
                firstDistance = Mathf.Min(firstDistance, first.SeparationSpeed * iterationDeltaTime);
                secondDistance = Mathf.Min(secondDistance, second.SeparationSpeed * iterationDeltaTime);
            }

            if (firstDistance <= 0f && secondDistance <= 0f)
                return false;

            // The first body moves against the direction and the second along it, which pushes
            // them apart.
            first.ApplyDisplacement(-direction * firstDistance);
            second.ApplyDisplacement(direction * secondDistance);
            return true;
        }

        /// <summary>
        /// Picks the test by shape pair. The direction it returns always points from first toward
        /// second.
        /// </summary>
        static bool TryGetSeparation(
            PlanarCollisionBody first,
            PlanarCollisionBody second,
            out Vector2 direction,
            out float penetration)
        {
            if (first.Shape == PlanarCollisionShape.Circle && second.Shape == PlanarCollisionShape.Circle)
                return TryCircleCircle(first, second, out direction, out penetration);

            if (first.Shape == PlanarCollisionShape.Circle)
                return TryCircleBox(first, second, out direction, out penetration);

            if (second.Shape == PlanarCollisionShape.Circle)
            {
                // Circle-box needs the circle first, so the arguments are swapped and the
                // direction is flipped back to point from first to second.
                bool result = TryCircleBox(second, first, out direction, out penetration);
                direction = -direction;
                return result;
            }

            return TryBoxBox(first, second, out direction, out penetration);
        }

        /// <summary>
        /// Penetration is the sum of the radii minus the distance between centers. Touching exactly
        /// counts as no contact.
        /// </summary>
        static bool TryCircleCircle(
            PlanarCollisionBody first,
            PlanarCollisionBody second,
            out Vector2 direction,
            out float penetration)
        {
            Vector2 delta = second.GetPlanarCenter() - first.GetPlanarCenter();
            float radiusSum = first.Radius + second.Radius;
            float sqrDistance = delta.sqrMagnitude;

            if (sqrDistance >= radiusSum * radiusSum)
            {
                direction = Vector2.zero;
                penetration = 0f;
                return false;
            }

            float distance = Mathf.Sqrt(sqrDistance);
            // Centers that coincide have no usable direction, so a hashed direction is used. It
            // stays the same for the same pair order.
            direction = sqrDistance > MinimumDirectionSqrMagnitude
                ? delta / distance
                : GetDeterministicDirection(first, second);
            penetration = radiusSum - distance;
            return penetration > 0f;
        }

        /// <summary>
        /// Works in the box's local frame by projecting the circle center onto the box's cached
        /// axes.
        /// </summary>
        static bool TryCircleBox(
            PlanarCollisionBody circle,
            PlanarCollisionBody box,
            out Vector2 directionFromCircleToBox,
            out float penetration)
        {
            Vector2 circleCenter = circle.GetPlanarCenter();
            Vector2 boxCenter = box.GetPlanarCenter();
            box.GetPlanarAxes(out Vector2 axisX, out Vector2 axisY);
            Vector2 extents = box.BoxSize * 0.5f;
            Vector2 localDelta = circleCenter - boxCenter;
            float localX = Vector2.Dot(localDelta, axisX);
            float localY = Vector2.Dot(localDelta, axisY);

            // The circle center lies inside the box. It is pushed out through the nearest edge.
            if (Mathf.Abs(localX) <= extents.x && Mathf.Abs(localY) <= extents.y)
            {
                float distanceToXEdge = extents.x - Mathf.Abs(localX);
                float distanceToYEdge = extents.y - Mathf.Abs(localY);
                Vector2 fallback = GetDeterministicDirection(circle, box);

                Vector2 pushAxis;
                float boxPenetration;
                if (distanceToXEdge <= distanceToYEdge)
                {
                    // The push follows the side the center is on. When the center sits on the
                    // axis, the sign of the hashed fallback along that axis decides.
                    float sign = ResolveSign(localX, Vector2.Dot(fallback, axisX));
                    pushAxis = axisX * sign;
                    boxPenetration = distanceToXEdge;
                }
                else
                {
                    float sign = ResolveSign(localY, Vector2.Dot(fallback, axisY));
                    pushAxis = axisY * sign;
                    boxPenetration = distanceToYEdge;
                }

                directionFromCircleToBox = -pushAxis;
                // The circle must clear its full radius beyond the edge. For example, extents 0.22
                // and localX 0.1 give an edge distance of 0.12, and with radius 0.22 the
                // penetration is 0.34.
                penetration = circle.Radius + boxPenetration;
                return penetration > 0f;
            }

            // Clamping the local coordinates to the extents gives the point on the box closest to
            // the circle center.
            float closestX = Mathf.Clamp(localX, -extents.x, extents.x);
            float closestY = Mathf.Clamp(localY, -extents.y, extents.y);
            Vector2 closestPoint = boxCenter + axisX * closestX + axisY * closestY;
            Vector2 circleToBox = closestPoint - circleCenter;
            float sqrDistance = circleToBox.sqrMagnitude;
            float radius = circle.Radius;
            if (sqrDistance >= radius * radius)
            {
                directionFromCircleToBox = Vector2.zero;
                penetration = 0f;
                return false;
            }

            float distance = Mathf.Sqrt(sqrDistance);
            // When the closest point coincides with the circle center, the direction from center
            // to center is used instead. If that is also degenerate, the hashed direction is used.
            directionFromCircleToBox = sqrDistance > MinimumDirectionSqrMagnitude
                ? circleToBox / distance
                : (boxCenter - circleCenter).normalized;
            if (directionFromCircleToBox.sqrMagnitude <= MinimumDirectionSqrMagnitude)
                directionFromCircleToBox = GetDeterministicDirection(circle, box);

            penetration = radius - distance;
            return penetration > 0f;
        }

        /// <summary>
        /// Separating-axis test over both boxes' local axes. The axis with the least overlap gives
        /// the direction and the penetration.
        /// </summary>
        static bool TryBoxBox(
            PlanarCollisionBody first,
            PlanarCollisionBody second,
            out Vector2 direction,
            out float penetration)
        {
            Vector2 firstCenter = first.GetPlanarCenter();
            Vector2 centerDelta = second.GetPlanarCenter() - firstCenter;
            first.GetPlanarAxes(out Vector2 firstAxisX, out Vector2 firstAxisY);
            second.GetPlanarAxes(out Vector2 secondAxisX, out Vector2 secondAxisY);
            Vector2 firstExtents = first.BoxSize * 0.5f;
            Vector2 secondExtents = second.BoxSize * 0.5f;
            Vector2 fallback = GetDeterministicDirection(first, second);

            direction = Vector2.zero;
            // Starts at infinity so the first overlapping axis always replaces it.
            penetration = float.PositiveInfinity;

            // Any axis with no overlap proves the boxes are apart and ends the test at once.
            if (!TryAxis(firstAxisX, centerDelta, firstAxisX, firstAxisY, firstExtents, secondAxisX, secondAxisY, secondExtents, fallback, ref direction, ref penetration)) return false;
            if (!TryAxis(firstAxisY, centerDelta, firstAxisX, firstAxisY, firstExtents, secondAxisX, secondAxisY, secondExtents, fallback, ref direction, ref penetration)) return false;
            if (!TryAxis(secondAxisX, centerDelta, firstAxisX, firstAxisY, firstExtents, secondAxisX, secondAxisY, secondExtents, fallback, ref direction, ref penetration)) return false;
            if (!TryAxis(secondAxisY, centerDelta, firstAxisX, firstAxisY, firstExtents, secondAxisX, secondAxisY, secondExtents, fallback, ref direction, ref penetration)) return false;

            // Rejects a result where no axis set a direction or the penetration never became
            // finite.
            return direction.sqrMagnitude > MinimumDirectionSqrMagnitude &&
                   penetration > 0f &&
                   !float.IsInfinity(penetration);
        }

        static bool TryAxis(
            Vector2 axis,
            Vector2 centerDelta,
            Vector2 firstAxisX,
            Vector2 firstAxisY,
            Vector2 firstExtents,
            Vector2 secondAxisX,
            Vector2 secondAxisY,
            Vector2 secondExtents,
            Vector2 fallback,
            ref Vector2 bestDirection,
            ref float minimumOverlap)
        {
            // Normalizing keeps the projected radii and the overlap in world units.
            axis.Normalize();
            // The half-width of each box along this axis is the sum of its extents weighted by how
            // much each box axis lines up with it.
            float firstRadius =
                Mathf.Abs(Vector2.Dot(axis, firstAxisX)) * firstExtents.x +
                Mathf.Abs(Vector2.Dot(axis, firstAxisY)) * firstExtents.y;
            float secondRadius =
                Mathf.Abs(Vector2.Dot(axis, secondAxisX)) * secondExtents.x +
                Mathf.Abs(Vector2.Dot(axis, secondAxisY)) * secondExtents.y;
            float centerProjection = Vector2.Dot(centerDelta, axis);
            float overlap = firstRadius + secondRadius - Mathf.Abs(centerProjection);

            if (overlap <= 0f)
                return false;

            // Ties keep the axis already chosen, so earlier axes win.
            if (overlap >= minimumOverlap)
                return true;

            // Points the axis from first toward second. When the centers project to nearly the
            // same point, the hashed fallback picks the side.
            float sign = ResolveSign(centerProjection, Vector2.Dot(fallback, axis));
            bestDirection = axis * sign;
            minimumOverlap = overlap;
            return true;
        }

        static float ResolveSign(float value, float fallback)
        {
            // Values within the tolerance of zero are treated as zero and take the fallback's
            // sign.
            if (value > MinimumDirectionSqrMagnitude) return 1f;
            if (value < -MinimumDirectionSqrMagnitude) return -1f;
            return fallback >= 0f ? 1f : -1f;
        }

        bool CanResolve(int iteration)
        {
            // A body in the list can be destroyed or disabled during a solve, so each pass checks
            // again.
            return this != null && isActiveAndEnabled && iteration < SolverIterations;
        }

        static bool IsCheapFar(PlanarCollisionBody first, PlanarCollisionBody second)
        {
            // Compares the cached origins, not the offset centers. Adding the offset lengths into
            // the bounding radii keeps the bound large enough.
            float reach = first.GetBoundingRadius() + second.GetBoundingRadius();
            return (first._cachedPlanarPosition - second._cachedPlanarPosition).sqrMagnitude > reach * reach;
        }

        float GetBoundingRadius()
        {
            // Offset length plus the circle radius, or plus half the box diagonal. A 0.44 by 0.44
            // box gives about 0.311 before the offset.
            return centerOffset.magnitude + (shape == PlanarCollisionShape.Circle ? Radius : BoxSize.magnitude * 0.5f);
        }

        /// <summary>
        /// Returns the planar position of the body from the motor if available,
        /// otherwise falls back to <see cref="MovementPlaneUtility.WorldToPlanar"/>.
        /// </summary>
        Vector2 GetCheapPlanarPosition()
        {
            if (motor != null)
                return motor.PlanarPosition;

            return MovementPlaneUtility.WorldToPlanar(transform.position, MovementPlane);
        }

        internal void CachePlanarPosition()
        {
            // Refreshes first, because the fallback conversion reads the plane through
            // MovementPlane.
            RefreshFrameCache();
            _cachedPlanarPosition = GetCheapPlanarPosition();
        }

        void RefreshFrameCache()
        {
            if (_cachedFrame == Time.frameCount) return;
            _cachedFrame = Time.frameCount;
            // The plane has to be stored before the axes are computed, because
            // GetPlanarAxesUncached reads it.
            _cachedMovementPlane = motor != null ? motor.MovementPlane : MovementPlaneUtility.Resolve(this);
            GetPlanarAxesUncached(out _cachedAxisX, out _cachedAxisY);
        }

        /// <summary>
        /// Origin captured once per solve. Only the grid and the far test use it. Shape tests read
        /// live positions.
        /// </summary>
        internal Vector2 _cachedPlanarPosition;
        ExplorationMovementPlane _cachedMovementPlane;
        Vector2 _cachedAxisX;
        Vector2 _cachedAxisY;

        internal Vector2 CachedPlanarPosition => _cachedPlanarPosition;

        Vector2 GetPlanarCenter()
        {
            // Reads the live position so moves made earlier in the pass are seen. The plane and
            // axes come from the cache, which must already be filled this frame.
            Vector2 planarOrigin = motor != null
                ? motor.PlanarPosition
                : MovementPlaneUtility.WorldToPlanar(transform.position, _cachedMovementPlane);
            return planarOrigin +
                   _cachedAxisX * centerOffset.x +
                   _cachedAxisY * centerOffset.y;
        }

        void GetPlanarAxes(out Vector2 axisX, out Vector2 axisY)
        {
            axisX = _cachedAxisX;
            axisY = _cachedAxisY;
        }

        void GetPlanarAxesUncached(out Vector2 axisX, out Vector2 axisY)
        {
            ExplorationMovementPlane plane = _cachedMovementPlane;
            // On the XZ plane the facing hint comes from the forward vector, otherwise from the up
            // vector.
            Vector3 facingWorld = plane == ExplorationMovementPlane.WorldXZ
                ? transform.forward
                : transform.up;
            axisX = MovementPlaneUtility.WorldToPlanar(transform.right, plane);
            Vector2 facing = MovementPlaneUtility.WorldToPlanar(facingWorld, plane);

            // If the right vector projects to almost nothing on the plane, world right is used
            // instead.
            if (axisX.sqrMagnitude <= MinimumDirectionSqrMagnitude)
            {
                axisX = Vector2.right;
            }
            else
            {
                axisX.Normalize();
            }

            // The Y axis is the X axis rotated a quarter turn, so (1,0) gives (0,1). It is then
            // flipped, if needed, to agree with the facing hint.
            axisY = new Vector2(-axisX.y, axisX.x);
            if (facing.sqrMagnitude > MinimumDirectionSqrMagnitude && Vector2.Dot(axisY, facing) < 0f)
                axisY = -axisY;
        }

        internal void ApplyDisplacement(Vector2 displacement)
        {
            // Static bodies and moves smaller than the tolerance are ignored.
            if (!IsMovable || displacement.sqrMagnitude <= MinimumDirectionSqrMagnitude)
                return;

            // An active motor takes the move itself. Otherwise the transform is moved directly.
            if (motor != null && motor.isActiveAndEnabled)
            {
                motor.ApplyPlanarDisplacement(displacement);
                return;
            }

            ExplorationMovementPlane plane = MovementPlane;
            Vector2 planarPosition = MovementPlaneUtility.WorldToPlanar(transform.position, plane);
            // Keeps the coordinate off the plane, so only the in-plane position changes.
            float planeCoordinate = MovementPlaneUtility.GetPlaneCoordinate(transform.position, plane);
            transform.position = MovementPlaneUtility.PlanarToWorld(
                planarPosition + displacement,
                planeCoordinate,
                plane);
        }

        void ResolveReferences()
        {
            if (motor == null)
                TryGetComponent(out motor);
        }

        static void RemoveInvalidEntries()
        {
            // Walks backwards so RemoveAt does not skip the next entry.
            for (int i = ActiveBodies.Count - 1; i >= 0; i--)
            {
                PlanarCollisionBody body = ActiveBodies[i];
                if (body == null || !body.isActiveAndEnabled)
                    ActiveBodies.RemoveAt(i);
            }
        }

        static Vector2 GetDeterministicDirection(PlanarCollisionBody first, PlanarCollisionBody second)
        {
            // Mixes both instance IDs into a hash. Its low 16 bits become an angle from 0 to 2π,
            // which gives a unit direction for this pair order.
            uint hash = (uint)((first.GetInstanceID() * 73856093) ^ (second.GetInstanceID() * 19349663));
            float angle = (hash & 0xFFFF) / 65535f * Mathf.PI * 2f;
            return new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
        }

        void OnDrawGizmos()
        {
            // Unselected bodies draw only when the debug settings allow it. With no debug settings
            // nothing is drawn.
            if (debug != null && debug.ShouldDraw(false))
                DrawCollisionGizmo();
        }

        void OnDrawGizmosSelected()
        {
            // Selected bodies draw when there are no debug settings or when the settings allow it.
            if (debug == null || debug.ShouldDraw(true))
                DrawCollisionGizmo();
        }

        void DrawCollisionGizmo()
        {
            ResolveReferences();
            // Reading MovementPlane refreshes the cached axes before GetPlanarCenter and
            // GetPlanarAxes use them.
            ExplorationMovementPlane plane = MovementPlane;
            Vector2 planarCenter = GetPlanarCenter();
            float planeCoordinate = MovementPlaneUtility.GetPlaneCoordinate(transform.position, plane);
            Vector3 center = MovementPlaneUtility.PlanarToWorld(planarCenter, planeCoordinate, plane);
            // Movable bodies are drawn in teal, static bodies in orange.
            Gizmos.color = IsMovable
                ? new Color(0.2f, 0.95f, 0.85f, 0.85f)
                : new Color(1f, 0.45f, 0.12f, 0.85f);

            if (Shape == PlanarCollisionShape.Circle)
            {
                MovementPlaneUtility.DrawWireCircle(center, Radius, plane, 40);
                return;
            }

            GetPlanarAxes(out Vector2 axisX, out Vector2 axisY);
            Vector2 extents = BoxSize * 0.5f;
            // Converts half-extent vectors along the box axes to world space. The four corners are
            // the center plus or minus these vectors.
            Vector3 worldX = MovementPlaneUtility.PlanarDirectionToWorld(axisX * extents.x, plane);
            Vector3 worldY = MovementPlaneUtility.PlanarDirectionToWorld(axisY * extents.y, plane);
            Vector3 corner0 = center - worldX - worldY;
            Vector3 corner1 = center + worldX - worldY;
            Vector3 corner2 = center + worldX + worldY;
            Vector3 corner3 = center - worldX + worldY;
            Gizmos.DrawLine(corner0, corner1);
            Gizmos.DrawLine(corner1, corner2);
            Gizmos.DrawLine(corner2, corner3);
            Gizmos.DrawLine(corner3, corner0);
        }
    }
}
