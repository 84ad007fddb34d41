/*
 * Moves a character across a 2D movement plane set inside the world. WorldXY moves through a
 * Rigidbody2D, or the transform when no simulated body exists; WorldXZ moves through an enabled
 * CharacterController, or the transform. Each Update turns move input, or failing that an active
 * destination, into a desired direction, eases planarVelocity toward it and applies one step.
 * LateUpdate then pins the off-plane coordinate to the locked value plus any transient offset.
 * Speed is scaled by a base multiplier times per-owner modifiers, any registered lock owner
 * freezes motion, and footsteps fire on a timer while moving.
 */
using System;
using System.Collections.Generic;
using Fenberio.Audio;
using Fenberio.Core;
using Fenberio.Managers;
using UnityEngine;

namespace Fenberio.Exploration
{
    [DisallowMultipleComponent]
    public sealed class CharacterMotor2D : MonoBehaviour, ICharacterControl
    {
        [Header("Movement")]
        [SerializeField, Min(0.1f)] private float moveSpeed = 3.25f;
        [SerializeField, Min(0.1f)] private float acceleration = 24f;
        [SerializeField, Min(0.1f)] private float deceleration = 32f;
        [SerializeField, Min(0.01f)] private float destinationTolerance = 0.08f;
        [SerializeField] private ExplorationMovementPlane movementPlane = ExplorationMovementPlane.WorldXY;
        [SerializeField] private bool lockToSpawnHeight = true;
        [SerializeField, Tooltip("在 XZ 模式下启用 CharacterController 3D 碰撞；未配置组件时回退为直接位移。")]
        private bool use3DCollisionInXZ = true;
        [SerializeField, Tooltip("XZ 模式使用的 3D 角色碰撞体。配置后移动会通过 CharacterController.Move 完成。")]
        private CharacterController collisionController3D;
        [SerializeField] private CharacterFacing2D facing;
        [SerializeField] private Vector2 initialFacingDirection = Vector2.down;
        [HideInInspector, SerializeField] private bool spriteFacesRight = true;
        [HideInInspector, SerializeField] private float horizontalFlipThreshold = 0.02f;
        [HideInInspector, SerializeField] private bool cameraRelativeMovement;
        [HideInInspector, SerializeField] private Camera movementCamera;

        [Header("Audio")]
        [SerializeField] private SoundCue footstepSound = new SoundCue();
        [SerializeField, Min(0.05f)] private float footstepInterval = 0.35f;

        [Header("Debug")]
        [SerializeField] private FeatureDebugSettings debug = new FeatureDebugSettings();

        [HideInInspector, SerializeField] private SpriteRenderer facingRenderer;
        /// <summary>
        /// Looked up in Awake and again by ApplyPhysicsMode. Its simulated flag follows the plane
        /// and is on only for WorldXY.
        /// </summary>
        private Rigidbody2D body;
        /// <summary>
        /// Velocity in plane units per second. It is eased toward the target each Update and zeroed
        /// on arrival, lock or stop. IsMoving compares its squared length with 0.001, which is
        /// about 0.032 units per second.
        /// </summary>
        private Vector2 planarVelocity;
        private float runtimeSpeedMultiplier = 1f;
        /// <summary>
        /// Keyed by the object that requested the change, so each owner holds at most one modifier.
        /// Replacing or removing it leaves the other owners' modifiers intact.
        /// </summary>
        private readonly Dictionary<object, float> runtimeSpeedModifiers = new Dictionary<object, float>();
        /// <summary>
        /// Because this is a set, locking twice with the same owner counts once, and a single
        /// unlock from that owner releases it. Movement stays locked while any owner remains.
        /// </summary>
        private readonly HashSet<object> movementLockOwners = new HashSet<object>();
        private Vector2 moveInput;
        private float horizontalMovementInput;
        private Vector2 desiredDirection;
        private Vector2 destination;
        /// <summary>
        /// The off-plane world coordinate (y for WorldXZ, z otherwise), captured in Awake. Adding
        /// transientPlaneOffset gives EffectivePlaneCoordinate.
        /// </summary>
        private float lockedPlaneCoordinate;
        private float transientPlaneOffset;
        private bool hasDestination;
        private float footstepTimer;
        private Vector2 facingDirection;
        /// <summary>
        /// Holds the target handed to Rigidbody2D.MovePosition and the Time.fixedTime it was issued
        /// at. The initial -1 never matches fixedTime, so the cache is unused until the first move.
        /// </summary>
        private Vector2 pendingBodyPosition;
        private float pendingBodyFixedTime = -1f;

        public bool HasDestination => hasDestination;
        public bool IsMoving => planarVelocity.sqrMagnitude > 0.001f;
        public bool IsMovementLocked => movementLockOwners.Count > 0;
        public ExplorationMovementPlane MovementPlane => movementPlane;
        public CharacterController CollisionController3D => collisionController3D;
        public bool Uses3DCollision =>
            movementPlane == ExplorationMovementPlane.WorldXZ &&
            use3DCollisionInXZ &&
            collisionController3D != null &&
            collisionController3D.enabled;
        public Vector2 Velocity => planarVelocity;
        public float EffectiveMoveSpeed => IsMovementLocked ? 0f : moveSpeed * ResolveRuntimeSpeedMultiplier();
        public Vector2 MoveInput => moveInput;
        public float HorizontalMovementInput => horizontalMovementInput;
        /// <summary>
        /// In WorldXY with a simulated body this reads the body position, which can differ from the
        /// transform.
        /// </summary>
        public Vector2 PlanarPosition =>
            movementPlane == ExplorationMovementPlane.WorldXY &&
            body != null && body.simulated
                ? body.position
                : WorldToMovementPlane(transform.position);
        /// <summary>
        /// Falls back to down when facingDirection is near zero, for example before Awake has set
        /// it.
        /// </summary>
        public Vector2 FacingDirection => facingDirection.sqrMagnitude > 0.001f ? facingDirection : Vector2.down;
        public float LockedPlaneCoordinate => lockedPlaneCoordinate;
        public float EffectivePlaneCoordinate => lockedPlaneCoordinate + transientPlaneOffset;
        public event Action<CharacterMotor2D> Footstep;

        private void Awake()
        {
            body = GetComponent<Rigidbody2D>();
            if (collisionController3D == null)
            {
                collisionController3D = GetComponent<CharacterController>();
            }
            if (body != null)
            {
                // Gravity off and frozen rotation stop the body from falling or spinning while
                // MovePosition drives it.
                body.gravityScale = 0f;
                body.freezeRotation = true;
                body.interpolation = RigidbodyInterpolation2D.Interpolate;
                body.collisionDetectionMode = CollisionDetectionMode2D.Continuous;
            }

            // The spawn position sets the locked plane coordinate before ApplyPhysicsMode chooses
            // Rigidbody2D or CharacterController for the current plane.
            lockedPlaneCoordinate = GetPlaneCoordinate(transform.position);
            ApplyPhysicsMode();
            facingDirection = NormalizeFacing(initialFacingDirection);
            if (facing == null)
            {
                facing = GetComponent<CharacterFacing2D>();
            }
        }

        private void Update()
        {
            // While locked, velocity is zeroed every frame but moveInput and any destination are
            // kept, so motion resumes once the last lock owner is released. UpdateFootsteps still
            // runs so its timer resets.
            if (IsMovementLocked)
            {
                StopCurrentMotion();
                facing?.SetHorizontalDirection(0f);
                UpdateFootsteps();
                return;
            }

            // Input takes priority. Any non-trivial input cancels a pending destination; otherwise
            // the destination supplies a unit direction until the character is within
            // destinationTolerance.
            desiredDirection = moveInput;

            if (desiredDirection.sqrMagnitude > 0.001f)
            {
                hasDestination = false;
            }
            else if (hasDestination)
            {
                var offset = destination - WorldToMovementPlane(transform.position);
                var distance = offset.magnitude;
                // Arrival clears the destination and stops instantly, with no deceleration.
                if (distance <= destinationTolerance)
                {
                    hasDestination = false;
                    planarVelocity = Vector2.zero;
                }
                else
                {
                    desiredDirection = offset / distance;
                }
            }

            // Facing changes only while steering, so after stopping the character keeps looking
            // the way it last moved.
            if (desiredDirection.sqrMagnitude > 0.001f)
            {
                facingDirection = desiredDirection.normalized;
            }

            // Passes desiredDirection.x, not horizontalMovementInput, and passes 0 while idle.
            facing?.SetHorizontalDirection(desiredDirection.x);
            UpdateFootsteps();

            // Accelerates toward speed while steering and decelerates to zero otherwise. Example:
            // moveSpeed 3.25, multiplier 1 and acceleration 24 at 60 fps allow 0.4 per frame, so
            // full speed from rest takes 9 frames, about 0.15 s.
            var targetVelocity = desiredDirection * moveSpeed * ResolveRuntimeSpeedMultiplier();
            var rate = desiredDirection.sqrMagnitude > 0.001f ? acceleration : deceleration;
            planarVelocity = Vector2.MoveTowards(planarVelocity, targetVelocity, rate * Time.deltaTime);

            var worldPosition = transform.position;
            // MovePosition lands only on the next physics step, so body.position is stale for any
            // further Update before then. While Time.fixedTime is unchanged, the last issued
            // target is reused so that consecutive frames accumulate instead of restarting from
            // the old position.
            var currentPlanePosition = movementPlane == ExplorationMovementPlane.WorldXY &&
                body != null && body.simulated
                    ? (pendingBodyFixedTime == Time.fixedTime ? pendingBodyPosition : body.position)
                    : WorldToMovementPlane(worldPosition);
            var nextPlanePosition = currentPlanePosition + planarVelocity * Time.deltaTime;

            // Prevents overshoot by clamping the step to stop destinationTolerance short of the
            // destination. Example: 0.5 away with tolerance 0.08 allows 0.42, so a 0.5 step is cut
            // to 0.42, velocity is zeroed and the destination cleared.
            if (hasDestination)
            {
                var toDestination = destination - currentPlanePosition;
                var allowedDistance = Mathf.Max(0f, toDestination.magnitude - destinationTolerance);
                if ((nextPlanePosition - currentPlanePosition).sqrMagnitude >= allowedDistance * allowedDistance)
                {
                    nextPlanePosition = currentPlanePosition + toDestination.normalized * allowedDistance;
                    planarVelocity = Vector2.zero;
                    hasDestination = false;
                }
            }

            if (movementPlane == ExplorationMovementPlane.WorldXY)
            {
                if (body != null && body.simulated)
                {
                    // Records the target before MovePosition so the next Update in the same fixed
                    // step continues from it.
                    pendingBodyPosition = nextPlanePosition;
                    pendingBodyFixedTime = Time.fixedTime;
                    body.MovePosition(nextPlanePosition);
                }
                else
                {
                    transform.position = MovementPlaneToWorld(nextPlanePosition, EffectivePlaneCoordinate);
                }
            }
            else
            {
                // The off-plane coordinate comes from EffectivePlaneCoordinate, so this step also
                // snaps height to the locked value plus the transient offset.
                var nextWorldPosition = MovementPlaneToWorld(nextPlanePosition, EffectivePlaneCoordinate);
                if (Uses3DCollision)
                {
                    // CharacterController.Move takes a displacement and may slide along or stop at
                    // colliders. ClampToLockedPlane then restores the plane coordinate if
                    // lockToSpawnHeight is on.
                    collisionController3D.Move(nextWorldPosition - worldPosition);
                    ClampToLockedPlane();
                }
                else
                {
                    transform.position = nextWorldPosition;
                }
            }
        }

        /// <summary>
        /// Drops the transient offset, every speed modifier and every lock owner, and Stop then
        /// resets the base multiplier, so the motor re-enables in a neutral state.
        /// </summary>
        private void OnDisable()
        {
            transientPlaneOffset = 0f;
            runtimeSpeedModifiers.Clear();
            movementLockOwners.Clear();
            Stop();
        }

        /// <summary>
        /// Applies the same floors as at runtime and reruns ApplyPhysicsMode, so an inspector
        /// change of plane immediately toggles body simulation and the controller.
        /// </summary>
        private void OnValidate()
        {
            moveSpeed = Mathf.Max(0.1f, moveSpeed);
            acceleration = Mathf.Max(0.1f, acceleration);
            deceleration = Mathf.Max(0.1f, deceleration);
            destinationTolerance = Mathf.Max(0.01f, destinationTolerance);
            initialFacingDirection = NormalizeFacing(initialFacingDirection);

            if (facing == null)
            {
                facing = GetComponent<CharacterFacing2D>();
            }
            if (collisionController3D == null)
            {
                collisionController3D = GetComponent<CharacterController>();
            }

            ApplyPhysicsMode();
        }

        /// <summary>
        /// Runs after every Update this frame and corrects any off-plane drift left by that frame's
        /// movement.
        /// </summary>
        private void LateUpdate()
        {
            if (!lockToSpawnHeight)
            {
                return;
            }

            ClampToLockedPlane();
        }

        /// <summary>
        /// Clears move input first, because leftover input would cancel the destination in the next
        /// Update.
        /// </summary>
        public void SetDestination(Vector3 worldPosition)
        {
            moveInput = Vector2.zero;
            horizontalMovementInput = 0f;
            destination = WorldToMovementPlane(worldPosition);
            hasDestination = true;
            debug.Log(this, nameof(CharacterMotor2D), $"Destination set to {destination}.");
        }

        public void SetMoveInput(Vector2 direction)
        {
            SetMoveInput(direction, direction.x);
        }

        /// <summary>
        /// Magnitude is capped at 1, so (1, 1) becomes about (0.707, 0.707) and diagonals are no
        /// faster than straight moves. Only non-trivial input cancels a destination, so sending
        /// zero keeps it.
        /// </summary>
        public void SetMoveInput(Vector2 direction, float horizontalInput)
        {
            moveInput = Vector2.ClampMagnitude(direction, 1f);
            horizontalMovementInput = Mathf.Clamp(horizontalInput, -1f, 1f);
            if (moveInput.sqrMagnitude > 0.001f)
            {
                hasDestination = false;
            }
        }

        public void ConfigureMovement(float speed, float accelerationRate, float decelerationRate)
        {
            moveSpeed = Mathf.Max(0.1f, speed);
            acceleration = Mathf.Max(0.1f, accelerationRate);
            deceleration = Mathf.Max(0.1f, decelerationRate);
        }

        /// <summary>
        /// The base multiplier is floored at 0 with no upper limit here.
        /// ResolveRuntimeSpeedMultiplier clamps the product to 20, and Stop resets this value to 1.
        /// </summary>
        public void SetRuntimeSpeedMultiplier(float multiplier)
        {
            runtimeSpeedMultiplier = Mathf.Max(0f, multiplier);
        }

        public void SetRuntimeSpeedMultiplier(object owner, float multiplier)
        {
            if (owner == null)
            {
                return;
            }

            // A value within 0.0001 of 1 counts as neutral and removes the owner's entry. Other
            // values are clamped to 0.05 to 20, so an owner cannot bring speed to zero this way.
            if (Mathf.Abs(multiplier - 1f) <= 0.0001f)
            {
                runtimeSpeedModifiers.Remove(owner);
            }
            else
            {
                runtimeSpeedModifiers[owner] = Mathf.Clamp(multiplier, 0.05f, 20f);
            }
        }

        public void SetMovementLock(object owner, bool locked)
        {
            if (owner == null)
            {
                return;
            }

            // Locking also zeroes velocity at once rather than waiting for the next Update.
            if (locked)
            {
                movementLockOwners.Add(owner);
                StopCurrentMotion();
            }
            else
            {
                movementLockOwners.Remove(owner);
            }
        }

        public void SetMovementPlaneHeight(float worldHeight, bool moveImmediately = true)
        {
            SetMovementPlaneCoordinate(worldHeight, moveImmediately);
        }

        /// <summary>
        /// Updates the locked coordinate. With moveImmediately, the transform is written directly,
        /// bypassing the Rigidbody2D and CharacterController; XZ changes y and any other plane
        /// changes z.
        /// </summary>
        public void SetMovementPlaneCoordinate(float worldCoordinate, bool moveImmediately = true)
        {
            lockedPlaneCoordinate = worldCoordinate;
            if (!moveImmediately)
            {
                return;
            }

            var position = transform.position;
            if (movementPlane == ExplorationMovementPlane.WorldXZ)
            {
                position.y = EffectivePlaneCoordinate;
            }
            else
            {
                position.z = EffectivePlaneCoordinate;
            }

            SetWorldPosition(position);
        }

        /// <summary>
        /// The offset stacks on the locked coordinate without replacing it, and OnDisable resets it
        /// to 0.
        /// </summary>
        public void SetTransientPlaneOffset(float offset, bool moveImmediately = true)
        {
            transientPlaneOffset = offset;
            if (!moveImmediately)
            {
                return;
            }

            var position = transform.position;
            if (movementPlane == ExplorationMovementPlane.WorldXZ)
            {
                position.y = EffectivePlaneCoordinate;
            }
            else
            {
                position.z = EffectivePlaneCoordinate;
            }

            SetWorldPosition(position);
        }

        /// <summary>
        /// Both points are projected onto the current plane first, so the off-plane axis is
        /// ignored.
        /// </summary>
        public float DistanceOnMovementPlane(Vector3 a, Vector3 b)
        {
            return Vector2.Distance(WorldToMovementPlane(a), WorldToMovementPlane(b));
        }

        /// <summary>
        /// With preserveCurrentPlaneCoordinate the locked coordinate is re-read under the new
        /// plane. Switching from XY to XZ therefore takes the current y instead of keeping the old
        /// z.
        /// </summary>
        public void SetMovementPlane(ExplorationMovementPlane plane, bool preserveCurrentPlaneCoordinate = true)
        {
            movementPlane = plane;
            if (preserveCurrentPlaneCoordinate)
            {
                lockedPlaneCoordinate = GetPlaneCoordinate(transform.position);
            }

            ApplyPhysicsMode();
        }

        public Vector2 WorldToMovementPlane(Vector3 worldPosition)
        {
            return MovementPlaneUtility.WorldToPlanar(worldPosition, movementPlane);
        }

        public Vector3 MovementPlaneToWorld(Vector2 planarPosition, float planeCoordinate)
        {
            return MovementPlaneUtility.PlanarToWorld(planarPosition, planeCoordinate, movementPlane);
        }

        public Vector3 MovementDirectionToWorld(Vector2 planarDirection)
        {
            return MovementPlaneUtility.PlanarDirectionToWorld(planarDirection, movementPlane);
        }

        /// <summary>
        /// Shifts the character by a planar offset outside the normal Update step. Offsets with
        /// squared length up to 1e-7 are ignored.
        /// </summary>
        public void ApplyPlanarDisplacement(Vector2 displacement)
        {
            if (displacement.sqrMagnitude <= 0.0000001f)
            {
                return;
            }

            if (movementPlane == ExplorationMovementPlane.WorldXY &&
                body != null && body.simulated)
            {
                // Setting body.position moves the body at once. Shifting pendingBodyPosition by
                // the same amount stops a target issued earlier in this fixed step from pulling
                // the character back.
                body.position += displacement;
                pendingBodyPosition += displacement;
                return;
            }

            var nextPlanePosition = WorldToMovementPlane(transform.position) + displacement;
            var nextWorldPosition = MovementPlaneToWorld(nextPlanePosition, EffectivePlaneCoordinate);
            if (Uses3DCollision)
            {
                collisionController3D.Move(nextWorldPosition - transform.position);
                ClampToLockedPlane();
            }
            else
            {
                transform.position = nextWorldPosition;
            }
        }

        /// <summary>
        /// Leaves owner speed modifiers and lock owners in place; only OnDisable clears those.
        /// </summary>
        public void Stop()
        {
            hasDestination = false;
            moveInput = Vector2.zero;
            horizontalMovementInput = 0f;
            StopCurrentMotion();
            runtimeSpeedMultiplier = 1f;
            debug.Log(this, nameof(CharacterMotor2D), "Stopped.");
        }

        /// <summary>
        /// Multiplies the base value by every owner modifier, each clamped again to 0.05 to 20,
        /// then clamps the product to 0 to 20. Example: base 1 with modifiers 0.5 and 3 gives 1.5,
        /// while base 0 gives 0 regardless.
        /// </summary>
        private float ResolveRuntimeSpeedMultiplier()
        {
            var multiplier = Mathf.Max(0f, runtimeSpeedMultiplier);
            foreach (var modifier in runtimeSpeedModifiers)
            {
                multiplier *= Mathf.Clamp(modifier.Value, 0.05f, 20f);
            }

            return Mathf.Clamp(multiplier, 0f, 20f);
        }

        private void StopCurrentMotion()
        {
            desiredDirection = Vector2.zero;
            planarVelocity = Vector2.zero;
            if (body != null)
            {
                // The body's own velocity is cleared too, so physics does not keep carrying it
                // after a stop.
                body.velocity = Vector2.zero;
            }
        }

        /// <summary>
        /// The timer is held at 0 while idle or outside play mode, so the first step after starting
        /// to move plays immediately. Later steps follow every footstepInterval seconds, never
        /// sooner than 0.05.
        /// </summary>
        private void UpdateFootsteps()
        {
            if (!Application.isPlaying || !IsMoving)
            {
                footstepTimer = 0f;
                return;
            }

            footstepTimer -= Time.deltaTime;
            if (footstepTimer > 0f)
            {
                return;
            }

            SoundManager.TryPlaySfx(footstepSound);
            Footstep?.Invoke(this);
            footstepTimer = Mathf.Max(0.05f, footstepInterval);
        }

        private void OnDrawGizmos()
        {
            if (debug != null && debug.ShouldDraw(false))
            {
                DrawDebugGizmos();
            }
        }

        /// <summary>
        /// Selected drawing happens when debug is null or allows it, while unselected drawing needs
        /// a non-null debug that allows it.
        /// </summary>
        private void OnDrawGizmosSelected()
        {
            if (debug == null || debug.ShouldDraw(true))
            {
                DrawDebugGizmos();
            }
        }

        /// <summary>
        /// Shows the destination and its tolerance sphere while one is active, plus a half-unit
        /// line along the desired direction.
        /// </summary>
        private void DrawDebugGizmos()
        {
            Gizmos.color = new Color(0.25f, 0.75f, 1f, 0.8f);
            if (hasDestination)
            {
                var worldDestination = MovementPlaneToWorld(destination, EffectivePlaneCoordinate);
                Gizmos.DrawLine(transform.position, worldDestination);
                Gizmos.DrawWireSphere(worldDestination, destinationTolerance);
            }

            Gizmos.DrawLine(transform.position, transform.position + MovementDirectionToWorld(desiredDirection) * 0.5f);
        }

        /// <summary>
        /// XZ movement treats y as the off-plane axis; every other plane uses z.
        /// </summary>
        private float GetPlaneCoordinate(Vector3 worldPosition)
        {
            return movementPlane == ExplorationMovementPlane.WorldXZ
                ? worldPosition.y
                : worldPosition.z;
        }

        /// <summary>
        /// The Rigidbody2D simulates only in WorldXY, and the CharacterController is enabled only
        /// in WorldXZ with use3DCollisionInXZ set. Components missing at Awake are looked up again
        /// here.
        /// </summary>
        private void ApplyPhysicsMode()
        {
            if (body == null)
            {
                body = GetComponent<Rigidbody2D>();
            }

            if (body != null)
            {
                body.simulated = movementPlane == ExplorationMovementPlane.WorldXY;
            }

            if (collisionController3D == null)
            {
                collisionController3D = GetComponent<CharacterController>();
            }

            if (collisionController3D != null)
            {
                collisionController3D.enabled = movementPlane == ExplorationMovementPlane.WorldXZ && use3DCollisionInXZ;
            }
        }

        private void SetWorldPosition(Vector3 position)
        {
            transform.position = position;
        }

        /// <summary>
        /// Does nothing when lockToSpawnHeight is off or the coordinate is already within 0.00001
        /// of EffectivePlaneCoordinate, which avoids rewriting the transform every frame.
        /// </summary>
        private void ClampToLockedPlane()
        {
            if (!lockToSpawnHeight)
            {
                return;
            }

            var position = transform.position;
            var current = GetPlaneCoordinate(position);
            var target = EffectivePlaneCoordinate;
            if (Mathf.Abs(current - target) <= 0.00001f)
            {
                return;
            }

            if (movementPlane == ExplorationMovementPlane.WorldXZ)
            {
                position.y = target;
            }
            else
            {
                position.z = target;
            }

            SetWorldPosition(position);
        }

        /// <summary>
        /// Near-zero vectors, with squared length up to 0.001, fall back to Vector2.down; all
        /// others become unit length.
        /// </summary>
        private static Vector2 NormalizeFacing(Vector2 direction)
        {
            return direction.sqrMagnitude > 0.001f ? direction.normalized : Vector2.down;
        }
    }
}
