/*
 * Flies one projectile along a movement plane and applies its damage when it lands. Initialize
 * captures the definition, the source attack, the target, the factions and the callbacks, and
 * fixes the start point, the plane coordinate and the end point. Update, or an owning queue
 * calling Simulate, advances age and picks one of five motion modes. Linear and homing shots sweep
 * a planar segment each step against CharacterHealth.AllActive, while parabolic, sky-drop and
 * ground-spike shots follow timed curves and resolve a payload at their end point. hitTargets and
 * hitCount are shared by piercing, homing and payload code, so no character is hit twice through
 * those paths.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Fenberio.Core;
using Fenberio.Exploration;
using Fenberio.Gameplay;
using Fenberio.Managers;
using UnityEngine;

namespace Fenberio.Combat
{
    /// <summary>
    /// Moves an authored projectile towards an intended target.
    ///
    /// The Attack owns targeting and reserve timing. The Projectile owns motion,
    /// plane correctness, impact detection, player presentation, and damage
    /// application, so linear shots, artillery, airstrikes, and homing
    /// bullets share one lifecycle.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Combat/Combat Projectile")]
    public sealed class CombatProjectile : MonoBehaviour, IGMDebugInfoProvider
    {
        [Header("Presentation")]
        [Tooltip("Optional projectile sprites. A non-null entry is selected at random whenever the projectile is enabled.")]
        [SerializeField] private Sprite[] visualVariants = Array.Empty<Sprite>();
        /// <summary>
        /// Resolved from children by ResolveReferences when unassigned. Visibility toggles and
        /// variant rolls all act on this single renderer.
        /// </summary>
        [SerializeField] private SpriteRenderer visual;

        [Header("Debug")]
        [SerializeField] private bool showPathGizmo = true;
        /// <summary>
        /// Receives the impact, expiry, pierce and ground-spike log lines.
        /// </summary>
        [SerializeField] private FeatureDebugSettings debug = new FeatureDebugSettings();

        /// <summary>
        /// Characters already damaged during this flight. Segment collection, homing retargeting
        /// and the single-target payload skip them. Initialize clears the set. The area payload
        /// does not check it.
        /// </summary>
        private readonly HashSet<CharacterHealth> hitTargets = new HashSet<CharacterHealth>();
        /// <summary>
        /// Reused buffer that CollectSegmentHits clears on every step, so sweeping a segment
        /// allocates no new list.
        /// </summary>
        private readonly List<SegmentHit> segmentHits = new List<SegmentHit>();

        private ProjectileDefinition definition;
        private CharacterAttack sourceAttack;
        private CharacterHealth target;
        private CombatFactionMask targetFactions;
        private ExplorationMovementPlane movementPlane;
        private Vector3 startPosition;
        /// <summary>
        /// Lock-on end point, including TargetHeightOffset. For rotated parabolic and sky-drop
        /// shots it is re-projected along the rotated heading.
        /// </summary>
        private Vector3 targetPosition;
        /// <summary>
        /// Ground reference for spikes. It is the target's transform position without the height
        /// offset, or targetPosition moved back down by the offset along the flight-up axis.
        /// </summary>
        private Vector3 groundSpikeSurfacePosition;
        /// <summary>
        /// Normalized heading in plane coordinates. Homing rotates it, and it falls back to
        /// Vector2.right when start and target coincide.
        /// </summary>
        private Vector2 planarDirection;
        /// <summary>
        /// Off-plane coordinate taken at launch. Linear and homing motion and the ground shadow are
        /// projected back onto it.
        /// </summary>
        private float planeCoordinate;
        private float age;
        /// <summary>
        /// Parabolic flight time, equal to distance divided by speed with both floored at 0.05. For
        /// example, distance 10 at speed 20 gives 0.5 s, and distance 0 gives 0.05 s.
        /// </summary>
        private float travelDuration;
        private int hitCount;
        /// <summary>
        /// A negative value means ApplyHit uses sourceAttack.Damage instead.
        /// </summary>
        private float baseDamageOverride = -1f;
        private float hitKnockbackStrength = 1f;
        private Func<CharacterHealth, bool> customTargetFilter;
        private Func<CharacterHealth, float, bool> customHitResolver;
        private Func<CharacterHealth, bool> customPayloadTargetFilter;
        /// <summary>
        /// True only when Initialize received a definition. Simulate does nothing while it is
        /// false.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// Set once by Complete or FinishGroundSpike, so completion and destruction run at most
        /// once.
        /// </summary>
        private bool completed;
        /// <summary>
        /// Renderer enabled state captured in Initialize (true when there is no renderer). It is
        /// written back when the projectile completes.
        /// </summary>
        private bool initialVisualEnabled;
        /// <summary>
        /// Makes the ground-spike payload run once, even though the hold phase calls
        /// ApplyGroundSpikeImpact every frame.
        /// </summary>
        private bool groundSpikeImpactApplied;
        /// <summary>
        /// Created with Instantiate and no parent, so it is destroyed explicitly here and in
        /// OnDestroy.
        /// </summary>
        private GameObject groundShadow;
        private SpriteRenderer[] shadowRenderers;
        /// <summary>
        /// Authored renderer colours cached at creation. Each fade multiplies these instead of
        /// compounding on the previous frame's alpha.
        /// </summary>
        private Color[] shadowBaseColors;
        private Vector3 shadowBaseScale = Vector3.one;
        private int selectedVisualVariantIndex = -1;

        public ProjectileDefinition Definition => definition;
        public CharacterAttack SourceAttack => sourceAttack;
        public CharacterHealth Target => target;
        public float Age => age;
        public int HitCount => hitCount;
        public bool IsInitialized => initialized;

        /// <summary>
        /// Sprites currently assigned to this projectile's visual pool.
        /// </summary>
        public IReadOnlyList<Sprite> VisualVariants => visualVariants;

        /// <summary>
        /// Index selected by the most recent random visual roll, or -1 when no
        /// variant is currently applied.
        /// </summary>
        public int SelectedVisualVariantIndex => selectedVisualVariantIndex;

        public int GMDebugPriority => 120;

        /// <summary>
        /// Falls back to the GameObject name before a definition is assigned.
        /// </summary>
        public string GMDebugTitle => definition != null
            ? definition.DisplayName + " (Projectile)"
            : name + " (Projectile)";

        private void Awake()
        {
            ResolveReferences();
        }

        /// <summary>
        /// The renderer is resolved before the roll so the roll has a target. Every re-enable rolls
        /// a new variant.
        /// </summary>
        private void OnEnable()
        {
            ResolveReferences();
            SelectRandomVisualVariant();
        }

        private void OnValidate()
        {
            ResolveReferences();
        }

        /// <summary>
        /// Projectiles with no owning health always simulate. Otherwise the simulation gate can
        /// freeze them by the owner's faction.
        /// </summary>
        private void Update()
        {
            CharacterHealth owner = sourceAttack != null ? sourceAttack.OwnerHealth : null;
            if (owner != null
                && GameplaySimulationGate.IsBlockedFor(owner.Faction)) return;
            Simulate(Time.deltaTime);
        }

        /// <summary>
        /// The shadow is a separate root object and would outlive the projectile without this call.
        /// </summary>
        private void OnDestroy()
        {
            DestroyGroundShadow();
        }

        /// <summary>
        /// Explicit scene wiring for a projectile moved or duplicated outside
        /// the normal prefab-reset path.
        /// </summary>
        public void ConfigureVisual(SpriteRenderer renderer)
        {
            // Only replaces the renderer. No variant roll happens until the next OnEnable or an
            // explicit call.
            visual = renderer;
        }

        /// <summary>
        /// Configures a two-variant-or-more projectile pool.
        ///
        /// This deliberately uses one explicit renderer and a plain sprite
        /// array instead of Unity Animator or Addressables. A projectile has
        /// one short life and often many simultaneous instances; Addressable
        /// handles and animation-controller state are therefore unnecessary
        /// overhead. OnEnable performs the one-shot random roll, while the
        /// stable renderer remains attached through object pooling.</summary>
        public void ConfigureVisualVariants(SpriteRenderer renderer, Sprite[] variants)
        {
            visual = renderer;
            // A null array becomes empty, so later length checks never meet null from this path.
            visualVariants = variants ?? Array.Empty<Sprite>();
        }

        /// <summary>
        /// Selects one non-null sprite uniformly from the configured pool.
        /// If the pool is empty, the renderer's existing sprite remains intact.
        /// </summary>
        public Sprite SelectRandomVisualVariant()
        {
            // With no renderer or no pool, the index is reset and the current sprite, if any, is
            // returned unchanged.
            if (visual == null || visualVariants == null || visualVariants.Length == 0)
            {
                selectedVisualVariantIndex = -1;
                return visual != null ? visual.sprite : null;
            }

            // The roll covers non-null entries only, so null slots never shift the odds.
            int validCount = 0;
            for (int i = 0; i < visualVariants.Length; i++)
            {
                if (visualVariants[i] != null) validCount++;
            }

            if (validCount == 0)
            {
                selectedVisualVariantIndex = -1;
                return visual.sprite;
            }

            // The integer Random.Range excludes its upper bound, giving k in [0, validCount).
            int selectedIndex = UnityEngine.Random.Range(0, validCount);
            for (int i = 0; i < visualVariants.Length; i++)
            {
                Sprite candidate = visualVariants[i];
                if (candidate == null) continue;
                // The postfix decrement skips k non-null entries. With [A, null, B, C] and k = 1,
                // A is skipped, null is passed over, and B is applied with index 2.
                if (selectedIndex-- > 0) continue;

                visual.sprite = candidate;
                selectedVisualVariantIndex = i;
                return candidate;
            }

            // Reached only if the loop finds no candidate. The sprite stays as it was.
            selectedVisualVariantIndex = -1;
            return visual.sprite;
        }

        /// <summary>
        /// Applies one configured pool entry by index, primarily for debug tools
        /// or deterministic previews. Empty and null indices are reported as
        /// false so callers cannot replace the sprite with null accidentally.
        /// </summary>
        public bool ApplyVisualVariant(int index)
        {
            // Rejects a missing renderer, an out-of-range index or a null slot before touching the
            // sprite.
            if (visual == null || visualVariants == null
                || index < 0 || index >= visualVariants.Length
                || visualVariants[index] == null)
                return false;

            visual.sprite = visualVariants[index];
            selectedVisualVariantIndex = index;
            return true;
        }

        /// <summary>
        /// Starts a projectile using values already captured by CharacterAttack.
        /// damageOverride is intentionally separate from the definition, so an
        /// Attack can give one reusable projectile asset different weapon stats.
        ///
        /// The optional callbacks let a weapon originate from a non-character
        /// collider without pretending that collider is an attack payload. A
        /// stooge can own a queue of these projectiles and apply its own combat
        /// interface when the payload reaches the monster.
        /// </summary>
        public void Initialize(
            ProjectileDefinition projectileDefinition,
            CharacterAttack source,
            CharacterHealth intendedTarget,
            CombatFactionMask factions,
            ExplorationMovementPlane plane,
            float damageOverride = -1f,
            float launchAngleOffsetDegrees = 0f,
            float knockbackStrength = 1f,
            Func<CharacterHealth, bool> targetFilter = null,
            Func<CharacterHealth, float, bool> hitResolver = null,
            Func<CharacterHealth, bool> payloadTargetFilter = null)
        {
            definition = projectileDefinition;
            sourceAttack = source;
            target = intendedTarget;
            targetFactions = factions;
            movementPlane = plane;
            baseDamageOverride = damageOverride;
            // Negative knockback is clamped to zero.
            hitKnockbackStrength = Mathf.Max(0f, knockbackStrength);
            customTargetFilter = targetFilter;
            customHitResolver = hitResolver;
            customPayloadTargetFilter = payloadTargetFilter;

            // The launch point is the transform's current position, so the caller must place the
            // projectile before calling.
            startPosition = transform.position;
            planeCoordinate = MovementPlaneUtility.GetPlaneCoordinate(startPosition, movementPlane);
            targetPosition = GetTargetPosition(intendedTarget);
            // The spike surface point omits TargetHeightOffset, so a spike rises from the
            // character's feet, not from the aim point.
            groundSpikeSurfacePosition = intendedTarget != null
                ? intendedTarget.TargetTransform.position
                : targetPosition - GetFlightUpDirection() * (projectileDefinition != null ? projectileDefinition.TargetHeightOffset : 0f);
            planarDirection = MovementPlaneUtility.Direction(startPosition, targetPosition, movementPlane);
            // Keeps a usable heading when the target shares the start point in the plane.
            if (planarDirection.sqrMagnitude <= 0.000001f) planarDirection = Vector2.right;

            float distance = MovementPlaneUtility.Distance(startPosition, targetPosition, movementPlane);
            // Offsets of 0.001 degrees or less are ignored. Ground spikes never rotate, because
            // they rise in place.
            if (Mathf.Abs(launchAngleOffsetDegrees) > 0.001f
                && projectileDefinition != null
                && projectileDefinition.MovementMode != ProjectileMovementMode.GroundSpike)
            {
                // Standard counter-clockwise 2D rotation: an offset of 90 degrees turns (1, 0)
                // into (0, 1).
                float offsetRadians = launchAngleOffsetDegrees * Mathf.Deg2Rad;
                float cos = Mathf.Cos(offsetRadians);
                float sin = Mathf.Sin(offsetRadians);
                planarDirection = new Vector2(
                    planarDirection.x * cos - planarDirection.y * sin,
                    planarDirection.x * sin + planarDirection.y * cos).normalized;

                // Re-project the fixed lock-on endpoint along the new ballistic
                // direction. This keeps delayed volleys parallel and preserves
                // their configured gap instead of converging on a moving actor.
                if (projectileDefinition.MovementMode == ProjectileMovementMode.Parabolic
                    || projectileDefinition.MovementMode == ProjectileMovementMode.SkyDrop)
                {
                    // The new end point is the planar start plus the rotated heading times the
                    // original distance, at the target's plane coordinate. A start of (0, 0), a
                    // target of (10, 0) and a 90 degree offset land at (0, 10).
                    Vector2 planarStart = MovementPlaneUtility.WorldToPlanar(startPosition, movementPlane);
                    float endPlaneCoordinate = MovementPlaneUtility.GetPlaneCoordinate(targetPosition, movementPlane);
                    targetPosition = MovementPlaneUtility.PlanarToWorld(
                        planarStart + planarDirection * distance,
                        endPlaneCoordinate,
                        movementPlane);

                    // Each alternate shot explicitly chooses the ground impact
                    // point instead of recycling an enemy-tracking endpoint.
                    target = null;
                }
            }

            // Uses the pre-rotation distance. Only the parabolic mode reads this value.
            travelDuration = Mathf.Max(0.05f, distance / Mathf.Max(0.05f, definition != null ? definition.Speed : 1f));
            age = 0f;

            hitCount = 0;
            hitTargets.Clear();
            completed = false;
            groundSpikeImpactApplied = false;
            // A null definition leaves the projectile uninitialized. The branch below logs it and
            // destroys it without any impact.
            initialized = definition != null;

            ResolveReferences();
            // The renderer is resolved first, so the captured state reflects the real renderer.
            initialVisualEnabled = visual == null || visual.enabled;

            if (!initialized)
            {
                Debug.LogError("[CombatProjectile] " + name + " requires a Projectile Definition.", this);
                Complete(false, transform.position);
                return;
            }

            // A spike starts UndergroundDepth below its surface point along flight-up, so
            // emergence begins out of sight below the ground.
            if (definition.MovementMode == ProjectileMovementMode.GroundSpike)
            {
                Vector3 ascentUp = GetFlightUpDirection();
                startPosition = groundSpikeSurfacePosition - ascentUp * definition.UndergroundDepth;
                transform.position = startPosition;
            }

            // Created last so the shadow starts at the final startPosition, which has just changed
            // for spikes.
            CreateGroundShadow();
        }

        /// <summary>
        /// Advances the projectile outside MonoBehaviour.Update when owned by a
        /// unit-level projectile queue.
        /// </summary>
        public void Simulate(float deltaTime)
        {
            // A zero or negative delta is ignored, so a paused caller passing 0 does not age the
            // shot.
            if (!initialized || completed || definition == null || deltaTime <= 0f) return;

            // Age advances before motion, so the first step already has progress above zero.
            age += deltaTime;
            switch (definition.MovementMode)
            {
                case ProjectileMovementMode.Parabolic:
                    SimulateParabolic();
                    break;
                case ProjectileMovementMode.Homing:
                    SimulateHoming(deltaTime);
                    break;
                case ProjectileMovementMode.SkyDrop:
                    SimulateSkyDrop();
                    break;
                case ProjectileMovementMode.GroundSpike:
                    SimulateGroundSpike();
                    break;
                default:
                    SimulateLinear(deltaTime);
                    break;
            }

            // Every mode except ground spike expires at Lifetime with no impact and no payload. A
            // parabolic shot whose travelDuration exceeds Lifetime therefore never lands.
            if (!completed && definition.MovementMode != ProjectileMovementMode.GroundSpike && age >= definition.Lifetime)
                Complete(false, transform.position);
        }

        private void SimulateLinear(float deltaTime)
        {
            MoveAlongPlanarDirection(deltaTime);
        }

        /// <summary>
        /// The heading turns by at most HomingTurnSpeed degrees per second. At 180 deg/s and a 0.02
        /// s frame, that is 3.6 degrees. With no eligible target, the shot flies straight.
        /// </summary>
        private void SimulateHoming(float deltaTime)
        {
            CharacterHealth homingTarget = ResolveHomingTarget();
            if (homingTarget != null)
            {
                Vector2 desired = MovementPlaneUtility.Direction(transform.position, GetTargetPosition(homingTarget), movementPlane);
                if (desired.sqrMagnitude > 0.000001f)
                {
                    // Lifted to 3D so Vector3.RotateTowards can cap the angle. A magnitude delta
                    // of 0 keeps the heading's length.
                    Vector3 current = new Vector3(planarDirection.x, planarDirection.y, 0f);
                    Vector3 wanted = new Vector3(desired.x, desired.y, 0f);
                    float maxStep = definition.HomingTurnSpeed * Mathf.Deg2Rad * deltaTime;
                    Vector3 turned = Vector3.RotateTowards(current, wanted, maxStep, 0f);
                    planarDirection = new Vector2(turned.x, turned.y).normalized;
                }
            }

            MoveAlongPlanarDirection(deltaTime);
        }

        /// <summary>
        /// Hits on the swept segment are resolved before the move. When they complete the
        /// projectile, it is not moved. When piercing continues, it moves to the full step end.
        /// </summary>
        private void MoveAlongPlanarDirection(float deltaTime)
        {
            Vector2 start = MovementPlaneUtility.WorldToPlanar(transform.position, movementPlane);
            Vector2 end = start + planarDirection * (definition.Speed * deltaTime);

            if (ProcessSegmentHits(start, end)) return;
            // Projected back at the launch plane coordinate, so linear and homing shots stay on
            // one depth.
            transform.position = MovementPlaneUtility.PlanarToWorld(end, planeCoordinate, movementPlane);
        }

        private void SimulateParabolic()
        {
            // Progress runs from 0 to 1 over travelDuration. For example, age 0.25 of a 0.5 s
            // flight gives 0.5.
            float progress = Mathf.Clamp01(age / travelDuration);
            // The end point follows a live eligible target, otherwise the fixed lock-on point.
            // Because the lerp starts at startPosition every frame, the arc bends toward a moving
            // target.
            Vector3 impactPoint = IsEligibleTarget(target) ? GetTargetPosition(target) : targetPosition;
            Vector3 horizontal = Vector3.Lerp(startPosition, impactPoint, progress);

            // sin(pi * time) gives a deterministic rise and a deterministic
            // descent whose apex is exactly definition.ArcHeight above the
            // straight-line path. The arc is intentionally independent of the
            // project's gravity.
            float verticalCurve = Mathf.Sin(progress * Mathf.PI);
            // At progress 0.5 the sine is 1 and the shell sits a full ArcHeight up. At progress
            // 0.25 it sits about 0.71 of that height.
            transform.position = horizontal
                + GetFlightUpDirection() * (verticalCurve * definition.ArcHeight);
            // The shadow tracks the ground point under the arc. The curve value doubles as the
            // height ratio, so the shadow is smallest at the apex.
            UpdateGroundShadow(horizontal, verticalCurve);

            // Lands only once age reaches travelDuration, which clamps progress to 1.
            if (progress < 1f) return;

            CharacterHealth directHit = FindTargetAtPoint(impactPoint);
            Complete(true, impactPoint, directHit);
        }

        private void SimulateSkyDrop()
        {
            float ascentEnd = definition.SkyAscentDuration;
            float holdEnd = ascentEnd + definition.SkyHoldDuration;
            // Phase boundaries accumulate. Durations of 0.3, 0.5 and 0.4 give an ascent until 0.3
            // s, a hold until 0.8 s and a fall until 1.2 s. Lifetime still applies, so a total
            // above Lifetime expires before impact.
            float descentEnd = holdEnd + definition.SkyFallDuration;
            Vector3 up = GetFlightUpDirection();
            Vector3 impactPoint = IsEligibleTarget(target)
                ? GetTargetPosition(target)
                : targetPosition;

            if (age < ascentEnd)
            {
                // One deterministic ascent after launch, then a hidden hold
                // above the impact point before descent begins.
                float ascentProgress = Mathf.Clamp01(age / ascentEnd);
                // Quadratic ease-out: ascent progress 0.5 yields 0.75 of SkyHeight.
                float easedAscent = 1f - (1f - ascentProgress)
                    * (1f - ascentProgress);
                transform.position = Vector3.Lerp(
                    startPosition,
                    startPosition + up * definition.SkyHeight,
                    easedAscent);
                SetVisualVisible(true);
                UpdateGroundShadow(startPosition, ascentProgress);
                return;
            }

            // Hidden during the hold, with the shadow parked at the impact point at its minimum
            // scale and alpha.
            if (age < holdEnd)
            {
                SetVisualVisible(false);
                UpdateGroundShadow(impactPoint, 1f);
                return;
            }

            float descentProgress = Mathf.Clamp01((age - holdEnd) / definition.SkyFallDuration);
            // Quadratic ease-in, so the drop accelerates. At half the fall time it has covered a
            // quarter of the height.
            float easedDescent = descentProgress * descentProgress;
            transform.position = Vector3.Lerp(
                impactPoint + up * definition.SkyHeight,
                impactPoint,
                easedDescent);
            SetVisualVisible(true);
            // The shadow grows back toward full size and alpha as the shot nears the ground.
            UpdateGroundShadow(impactPoint, 1f - easedDescent);

            // Impact happens on the first frame at or past descentEnd, with a direct-hit search at
            // the impact point.
            if (age < descentEnd) return;

            CharacterHealth directHit = FindTargetAtPoint(impactPoint);
            Complete(true, impactPoint, directHit);
        }

        private void SimulateGroundSpike()
        {
            // Three timed phases: an eased rise from underground to the apex, a hold, then an
            // eased retraction. Spikes are not limited by Lifetime.
            float emergenceEnd = definition.SpikeEmergenceDuration;
            float holdEnd = emergenceEnd + definition.SpikeHoldDuration;
            float retractionEnd = holdEnd + definition.SpikeRetractionDuration;
            Vector3 up = GetFlightUpDirection();
            Vector3 undergroundPosition = groundSpikeSurfacePosition - up * definition.UndergroundDepth;
            Vector3 apexPosition = groundSpikeSurfacePosition + up * definition.SpikeHeight;

            if (age < emergenceEnd)
            {
                float t = Mathf.Clamp01(age / emergenceEnd);
                float eased = 1f - (1f - t) * (1f - t);
                // Quadratic ease-out toward SpikeHeight above the surface point.
                transform.position = Vector3.Lerp(undergroundPosition, apexPosition, eased);
                return;
            }

            transform.position = apexPosition;
            // Runs on every frame from the end of emergence through the hold. The flag inside
            // limits the payload to the first of those frames.
            ApplyGroundSpikeImpact();

            if (age < holdEnd) return;

            if (age < retractionEnd)
            {
                float t = Mathf.Clamp01((age - holdEnd) / definition.SpikeRetractionDuration);
                float eased = t * t;
                // Quadratic ease-in back down to the underground point.
                transform.position = Vector3.Lerp(apexPosition, undergroundPosition, eased);
                return;
            }

            transform.position = undergroundPosition;
            // Bypasses Complete, so the payload already applied at the apex is not applied again.
            FinishGroundSpike();
        }

        private void ApplyGroundSpikeImpact()
        {
            if (groundSpikeImpactApplied) return;

            groundSpikeImpactApplied = true;
            CharacterHealth directHit = FindTargetAtPoint(groundSpikeSurfacePosition);
            SpawnImpactPresentation(groundSpikeSurfacePosition);
            ApplyPayload(groundSpikeSurfacePosition, directHit);

            debug.Log(this, "CombatProjectile", name + " ground spike reached its apex at " + groundSpikeSurfacePosition + "; "
                + "target " + (directHit != null ? directHit.name : "none") + ".");
        }

        private void FinishGroundSpike()
        {
            if (completed) return;

            completed = true;
            SetVisualVisible(initialVisualEnabled);
            debug.Log(this, "CombatProjectile", name + " ground spike retracted.");
            DestroyProjectile();
        }

        /// <summary>
        /// Returns true only when the projectile completed during this step, which tells the caller
        /// not to move it.
        /// </summary>
        private bool ProcessSegmentHits(Vector2 start, Vector2 end)
        {
            CollectSegmentHits(start, end);
            if (segmentHits.Count == 0) return false;

            // Sorting by movement parameter is what makes penetration
            // deterministic even when a frame-step crosses several targets.
            segmentHits.Sort((left, right) => left.Parameter.CompareTo(right.Parameter));

            for (int i = 0; i < segmentHits.Count; i++)
            {
                SegmentHit hit = segmentHits[i];
                Vector3 worldHit = MovementPlaneUtility.PlanarToWorld(hit.Point, planeCoordinate, movementPlane);

                // Non-piercing or area shots complete on the nearest hit along the path and carry
                // the full payload there.
                if (!definition.CanPierce || definition.DamageMode == ProjectileDamageMode.Area)
                {
                    Complete(true, worldHit, hit.Target);
                    return true;
                }

                ApplyPiercingHit(hit.Target, worldHit);
                // Completion skips payload and presentation because ApplyPiercingHit already
                // delivered both. With MaxPenetrations 2, the third hit makes hitCount 3, which
                // ends the flight after MaxPenetrations + 1 hits.
                if (hitCount > definition.MaxPenetrations)
                {
                    Complete(true, worldHit, null, false, false);
                    return true;
                }
            }

            // Every hit was pierced without reaching the limit.
            return false;
        }

        /// <summary>
        /// A candidate counts when the closest point of the step segment lies within
        /// CollisionRadius of its aimed planar position. Already-hit characters are skipped.
        /// </summary>
        private void CollectSegmentHits(Vector2 start, Vector2 end)
        {
            segmentHits.Clear();
            float radiusSqr = definition.CollisionRadius * definition.CollisionRadius;

            IReadOnlyList<CharacterHealth> activeCharacters = CharacterHealth.AllActive;
            for (int i = 0; i < activeCharacters.Count; i++)
            {
                CharacterHealth candidate = activeCharacters[i];
                if (!IsEligibleTarget(candidate) || hitTargets.Contains(candidate)) continue;

                Vector2 point = MovementPlaneUtility.WorldToPlanar(GetTargetPosition(candidate), movementPlane);
                float parameter = ClosestSegmentParameter(start, end, point);
                Vector2 closest = Vector2.Lerp(start, end, parameter);

                if ((point - closest).sqrMagnitude <= radiusSqr)
                    segmentHits.Add(new SegmentHit(candidate, parameter, closest));
            }
        }

        private void ApplyPiercingHit(CharacterHealth hit, Vector3 worldPoint)
        {
            if (hit == null || hitTargets.Contains(hit)) return;

            // Computed before hitCount increments, so the first hit uses power 0. A multiplier of
            // 0.7 yields 1, 0.7, then 0.49.
            float multiplier = Mathf.Pow(definition.PenetrationDamageMultiplier, hitCount);
            hitTargets.Add(hit);
            hitCount++;

            SpawnImpactPresentation(worldPoint);
            ApplyHit(hit, multiplier);
            debug.Log(this, "CombatProjectile", $"{name} pierced {hit.name}; hit {hitCount}/{definition.MaxPenetrations + 1}, damage x{multiplier:F2}.");
        }

        /// <summary>
        /// Keeps the current target while it is eligible and unhit. Otherwise it picks the nearest
        /// eligible unhit character by planar distance to TargetTransform and stores the result,
        /// possibly null, as the new target.
        /// </summary>
        private CharacterHealth ResolveHomingTarget()
        {
            if (IsEligibleTarget(target) && !hitTargets.Contains(target)) return target;

            CharacterHealth nearest = null;
            float nearestDistance = float.PositiveInfinity;
            IReadOnlyList<CharacterHealth> activeCharacters = CharacterHealth.AllActive;

            for (int i = 0; i < activeCharacters.Count; i++)
            {
                CharacterHealth candidate = activeCharacters[i];
                if (!IsEligibleTarget(candidate) || hitTargets.Contains(candidate)) continue;

                float distance = MovementPlaneUtility.Distance(transform.position, candidate.TargetTransform.position, movementPlane);
                if (distance >= nearestDistance) continue;

                nearestDistance = distance;
                nearest = candidate;
            }

            target = nearest;
            return nearest;
        }

        /// <summary>
        /// The radius squared starts as the acceptance limit and shrinks to each closer match. A
        /// later candidate at exactly the same distance replaces the earlier one. Payload
        /// eligibility is used here, not flight eligibility.
        /// </summary>
        private CharacterHealth FindTargetAtPoint(Vector3 worldPoint)
        {
            CharacterHealth nearest = null;
            float nearestSqr = definition.CollisionRadius * definition.CollisionRadius;
            Vector2 point = MovementPlaneUtility.WorldToPlanar(worldPoint, movementPlane);

            IReadOnlyList<CharacterHealth> activeCharacters = CharacterHealth.AllActive;
            for (int i = 0; i < activeCharacters.Count; i++)
            {
                CharacterHealth candidate = activeCharacters[i];
                if (!IsEligiblePayloadTarget(candidate)) continue;

                Vector2 candidatePoint = MovementPlaneUtility.WorldToPlanar(GetTargetPosition(candidate), movementPlane);
                float distanceSqr = (candidatePoint - point).sqrMagnitude;
                if (distanceSqr > nearestSqr) continue;

                nearestSqr = distanceSqr;
                nearest = candidate;
            }

            return nearest;
        }

        /// <summary>
        /// Guarded by completed, so repeated calls are ignored. The visual state is restored before
        /// effects, then payload, logging and destruction follow in that order.
        /// </summary>
        private void Complete(
            bool impacted,
            Vector3 worldPoint,
            CharacterHealth directHit = null,
            bool applyPayload = true,
            bool spawnPresentation = true)
        {
            if (completed) return;
            completed = true;

            SetVisualVisible(initialVisualEnabled);

            if (impacted)
            {
                if (spawnPresentation) SpawnImpactPresentation(worldPoint);
                if (applyPayload) ApplyPayload(worldPoint, directHit);
                debug.Log(this, "CombatProjectile", $"{name} impacted at {worldPoint}; target {(directHit != null ? directHit.name : "none")}.");
            }
            else
            {
                debug.Log(this, "CombatProjectile", $"{name} expired after {age:F2}s.");
            }

            DestroyProjectile();
        }

        /// <summary>
        /// The shadow and renderer are cleared first. In play mode Destroy is deferred to the end
        /// of the frame. In the editor the object is destroyed immediately.
        /// </summary>
        private void DestroyProjectile()
        {
            DestroyGroundShadow();
            SetVisualVisible(false);

            if (Application.isPlaying) Destroy(gameObject);
            else DestroyImmediate(gameObject);
        }

        /// <summary>
        /// Needs either a source attack or a custom resolver, because ApplyHit has nothing else to
        /// deliver damage through.
        /// </summary>
        private void ApplyPayload(Vector3 worldPoint, CharacterHealth directHit)
        {
            if (definition == null || (sourceAttack == null && customHitResolver == null)) return;

            if (definition.DamageMode == ProjectileDamageMode.SingleTarget)
            {
                // Single-target shots damage only the direct hit, and only if it was not already
                // struck.
                if (directHit != null && !hitTargets.Contains(directHit))
                {
                    hitTargets.Add(directHit);
                    hitCount++;
                    ApplyHit(directHit);
                }
                return;
            }

            IReadOnlyList<CharacterHealth> activeCharacters = CharacterHealth.AllActive;
            // Targets are gathered first, so damage callbacks run only after the scan over
            // CharacterHealth.AllActive ends.
            List<CharacterHealth> payloadTargets = new List<CharacterHealth>();
            for (int i = 0; i < activeCharacters.Count; i++)
            {
                CharacterHealth candidate = activeCharacters[i];
                if (!IsEligiblePayloadTarget(candidate)) continue;
                // Area reach is measured from the impact point to TargetTransform, without the
                // height offset.
                if (MovementPlaneUtility.Distance(worldPoint, candidate.TargetTransform.position, movementPlane) > definition.AreaRadius) continue;

                payloadTargets.Add(candidate);
            }

            for (int i = 0; i < payloadTargets.Count; i++)
                ApplyHit(payloadTargets[i]);
        }

        /// <summary>
        /// A custom resolver takes priority and receives the multiplier unchanged. Otherwise the
        /// source attack applies either the override or its own Damage.
        /// </summary>
        private bool ApplyHit(CharacterHealth hit, float multiplier = 1f)
        {
            if (customHitResolver != null) return customHitResolver(hit, multiplier);
            if (sourceAttack == null) return false;
            return baseDamageOverride >= 0f
                ? sourceAttack.ApplyProjectileHit(hit, multiplier, baseDamageOverride, hitKnockbackStrength)
                : sourceAttack.ApplyProjectileHit(hit, multiplier, sourceAttack.Damage, hitKnockbackStrength);
        }

        private void SpawnImpactPresentation(Vector3 worldPoint)
        {
            SpawnEffect(definition != null ? definition.ImpactEffectPrefab : null, worldPoint);
            SoundManager.TryPlaySfx(definition != null ? definition.ImpactSound : null);
        }

        /// <summary>
        /// Precedence is: dead or null rejected, then the custom filter, then the attack's
        /// CanTarget, and finally the faction mask.
        /// </summary>
        private bool IsEligibleTarget(CharacterHealth candidate)
        {
            if (candidate == null || !candidate.IsAlive) return false;
            if (customTargetFilter != null) return customTargetFilter(candidate);
            if (sourceAttack != null) return sourceAttack.CanTarget(candidate);
            return (targetFactions & Fenberio.Combat.CombatFactionExtensions.ToMask(candidate.Faction)) != CombatFactionMask.None;
        }

        /// <summary>
        /// Liveness is always checked. A payload filter replaces the flight filter only for impact
        /// and area selection.
        /// </summary>
        private bool IsEligiblePayloadTarget(CharacterHealth candidate)
        {
            if (candidate == null || !candidate.IsAlive) return false;
            return customPayloadTargetFilter == null
                ? IsEligibleTarget(candidate)
                : customPayloadTargetFilter(candidate);
        }

        private Vector3 GetTargetPosition(CharacterHealth candidate)
        {
            // The height offset is added along world up, not along GetFlightUpDirection.
            return (candidate != null ? candidate.TargetTransform.position : targetPosition) + Vector3.up * (definition != null ? definition.TargetHeightOffset : 0f);
        }

        private Vector3 GetFlightUpDirection()
        {
            // The planar movement axes remain 2D, but a ballistic projectile
            // also needs a display-space vertical axis. In the side-scroller
            // path that is world up; in the horizon-lock orthographic camera
            // it is the camera's screen-up axis. Reusing the existing camera
            // basis enables the same projectile to work in both plane modes
            // without introducing a third projection-space API.
            if (movementPlane == ExplorationMovementPlane.WorldXY) return Vector3.up;

            Camera mainCamera = Camera.main;
            return mainCamera != null ? mainCamera.transform.up.normalized : Vector3.up;
        }

        /// <summary>
        /// Any previous shadow is removed first, so re-initializing never leaves an orphan. Base
        /// scale and colours are cached for the fades that follow.
        /// </summary>
        private void CreateGroundShadow()
        {
            DestroyGroundShadow();
            if (definition == null || !definition.GroundShadowEnabled) return;

            groundShadow = Instantiate(definition.GroundShadowPrefab, startPosition, Quaternion.identity);
            groundShadow.name = name + "_GroundShadow";
            shadowBaseScale = groundShadow.transform.localScale;
            shadowRenderers = groundShadow.GetComponentsInChildren<SpriteRenderer>(true);
            shadowBaseColors = new Color[shadowRenderers.Length];
            for (int i = 0; i < shadowRenderers.Length; i++)
                shadowBaseColors[i] = shadowRenderers[i].color;

            UpdateGroundShadow(startPosition, 0f);
        }

        /// <summary>
        /// A height ratio of 0 gives full size and alpha, and 1 gives the minimums. A
        /// ShadowMinimumScale of 0.4 at ratio 0.5 gives scale 0.7.
        /// </summary>
        private void UpdateGroundShadow(Vector3 basePosition, float heightRatio)
        {
            if (groundShadow == null || definition == null) return;

            // The shell's visible height can arc above the designated impact
            // point. Its ground reference must remain that exact point, or the
            // authored shadow offset loses its meaning on up-stage attacks.
            Vector2 planar = MovementPlaneUtility.WorldToPlanar(basePosition, movementPlane);
            groundShadow.transform.position = MovementPlaneUtility.PlanarToWorld(planar, planeCoordinate, movementPlane);

            float scale = Mathf.Lerp(1f, definition.ShadowMinimumScale, Mathf.Clamp01(heightRatio));
            groundShadow.transform.localScale = Vector3.Scale(shadowBaseScale, Vector3.one * scale);

            float alpha = Mathf.Lerp(1f, definition.ShadowMinimumAlpha, Mathf.Clamp01(heightRatio));
            for (int i = 0; i < shadowRenderers.Length; i++)
            {
                Color color = shadowBaseColors[i];
                color.a *= alpha;
                shadowRenderers[i].color = color;
            }
        }

        /// <summary>
        /// Clears the cached arrays with the object, so UpdateGroundShadow stops at its null check.
        /// </summary>
        private void DestroyGroundShadow()
        {
            if (groundShadow == null) return;
            if (Application.isPlaying) Destroy(groundShadow);
            else DestroyImmediate(groundShadow);
            groundShadow = null;
            shadowRenderers = null;
            shadowBaseColors = null;
        }

        private void SetVisualVisible(bool visible)
        {
            if (visual != null) visual.enabled = visible;
        }

        /// <summary>
        /// Projects the point onto the segment and clamps to [0, 1]. From (0, 0) to (4, 0), point
        /// (1, 3) gives 0.25. A degenerate segment returns 0.
        /// </summary>
        private static float ClosestSegmentParameter(Vector2 start, Vector2 end, Vector2 point)
        {
            Vector2 segment = end - start;
            float lengthSqr = segment.sqrMagnitude;
            if (lengthSqr <= 0.000001f) return 0f;
            return Mathf.Clamp01(Vector2.Dot(point - start, segment) / lengthSqr);
        }

        /// <summary>
        /// Each effect instance gets an auto-destroy component, so the projectile does not track or
        /// clean it up.
        /// </summary>
        private static void SpawnEffect(GameObject prefab, Vector3 position)
        {
            if (prefab == null) return;
            GameObject instance = Instantiate(prefab, position, Quaternion.identity);
            instance.AddComponent<ParticleEffectAutoDestroy>();
        }

        private void ResolveReferences()
        {
            // Includes inactive children, so a disabled renderer is still found.
            if (visual == null) visual = GetComponentInChildren<SpriteRenderer>(true);
        }

        public void AppendGMDebugInfo(StringBuilder builder)
        {
            builder.AppendLine("[Projectile]");
            builder.Append("Definition: ").AppendLine(definition != null ? definition.name : "none");
            builder.Append("Movement: ").AppendLine(definition != null ? definition.MovementMode.ToString() : "none");
            builder.Append("Damage area: ").AppendLine(definition != null ? definition.DamageMode.ToString() : "none");
            builder.Append("Hits: ").AppendLine(hitCount.ToString());
            // Shows current age against the definition's Lifetime, or 0 without one.
            builder.Append("Age: ").Append(age.ToString("F2")).Append(" / ")
                .AppendLine(definition != null ? definition.Lifetime.ToString("F2") : "0");
            builder.Append("Target: ").AppendLine(target != null ? target.name : "none");
        }

        private void OnDrawGizmosSelected()
        {
            if (!showPathGizmo || definition == null) return;

            Gizmos.color = new Color(0.45f, 1f, 0.25f, 0.85f);
            Gizmos.DrawWireSphere(transform.position, definition.CollisionRadius);
            // The launch-to-target line is drawn only after Initialize sets both points.
            if (initialized) Gizmos.DrawLine(startPosition, targetPosition);
            if (definition.DamageMode == ProjectileDamageMode.Area)
                MovementPlaneUtility.DrawWireCircle(targetPosition, definition.AreaRadius, movementPlane);
        }

        /// <summary>
        /// Parameter is the 0-to-1 position along the step, used to order hits. Point is the planar
        /// closest point where the impact happens.
        /// </summary>
        private readonly struct SegmentHit
        {
            public SegmentHit(CharacterHealth target, float parameter, Vector2 point)
            {
                Target = target;
                Parameter = parameter;
                Point = point;
            }

            public CharacterHealth Target { get; }
            public float Parameter { get; }
            public Vector2 Point { get; }
        }
    }
}
