/*
 * Moves a character's hand targets around a circle on the movement plane while it interacts, and
 * also plays a short one-hand pickup. When the linked CharacterInteraction starts an interaction,
 * each hand puts its weapon down. After that delay the hands blend onto a circle around the
 * interaction point and orbit at one shared angle until the interaction ends. Then the blend
 * tweens back to zero and StopAndRestore resets everything. External callers can drive the same
 * orbit with their own world center, and a direction test runs it against a virtual point. One
 * blendTween slot holds the current orbit phase, and pickupTween holds the pickup phase; each
 * completion and kill callback clears its slot only if it still holds that tween.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using Fenberio.World;
using UnityEngine;

namespace Fenberio.Exploration
{
    /// <summary>
    /// 交互期间让角色双手沿平面圆形公转。
    /// 左右手从交互前的自然相位出发，全程保持相同角速度和 180° 相位差。
    /// </summary>
    [DefaultExecutionOrder(230)]
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Character/Character Interaction Hand Motion")]
    public sealed class CharacterInteractionHandMotion : MonoBehaviour
    {
        /// <summary>
        /// Hand targets driven by this component. Null and disabled entries are skipped each frame,
        /// and the pickup uses one usable entry from this list.
        /// </summary>
        [SerializeField]
        private List<CharacterInteractionHandMotionTarget> hands = new();

        /// <summary>
        /// If unassigned, Awake and OnEnable look for one on the same GameObject. While it stays
        /// null no events are heard, and the plane comes from MovementPlaneUtility.Resolve.
        /// </summary>
        [SerializeField]
        [Tooltip("监听统一交互流程的开始与结束事件。")]
        private CharacterInteraction interaction;

        /// <summary>
        /// Read through OrbitRadius, which turns any negative value into zero before it reaches the
        /// hands.
        /// </summary>
        [SerializeField]
        [Min(0f)]
        private float orbitRadius = 0.35f;

        /// <summary>
        /// The angle advances 360 / orbitDuration degrees per second: 0.8 gives 450°/s, about 9° in
        /// a 0.02 s frame.
        /// </summary>
        [SerializeField]
        [Min(0.01f)]
        [Tooltip("完成一整圈公转所需的秒数。")]
        private float orbitDuration = 0.8f;

        /// <summary>
        /// Also serves as the wait before hands start moving to the orbit; zero or less skips that
        /// wait.
        /// </summary>
        [SerializeField]
        [Min(0f)]
        [Tooltip("当前手持物移动并旋转到地面姿态所需的时间。该过渡完成后，双手才会移入并开始公转。")]
        private float weaponPutDownDuration = 0.18f;

        [SerializeField]
        [Min(0f)]
        [Tooltip("交互结束且双手回位后，手持物从地面过渡回原手部节点所需的时间。")]
        private float weaponPickUpDuration = 0.18f;

        /// <summary>
        /// Added to every orbit center through ResolveCenterWorld. In the direction test it is
        /// added to the planar offset before conversion to world space.
        /// </summary>
        [SerializeField]
        [Tooltip("相对交互目标的移动平面偏移。XZ 模式下对应 X/Z，XY 模式下对应 X/Y。")]
        private Vector2 centerOffset;

        /// <summary>
        /// Flips the sign of the per-frame angle step, so the angle counts down from 0 through 360
        /// downward.
        /// </summary>
        [SerializeField]
        private bool clockwise;

        [SerializeField]
        [Min(0f)]
        [Tooltip("手从当前自然位置移动到交互目标圆周的时间。")]
        private float moveToOrbitDuration = 0.12f;

        [SerializeField]
        [Min(0f)]
        private float returnDuration = 0.16f;

        /// <summary>
        /// Clamped into the list's range by ResolvePickupHand; if that hand is unusable, the first
        /// usable hand is taken instead.
        /// </summary>
        [SerializeField]
        [Min(0f)]
        [Tooltip("使用手部配置列表中的哪一只手执行短交互拿取。默认 0 为右手。")]
        private int pickupHandIndex;

        [SerializeField]
        [Min(0f)]
        private float pickupReachDuration = 0.12f;

        [SerializeField]
        [Min(0f)]
        private float pickupReturnDuration = 0.16f;

        [SerializeField]
        private Ease pickupReachEase = Ease.OutSine;

        [SerializeField]
        private Ease pickupReturnEase = Ease.InOutSine;

        [SerializeField]
        private Ease weaponPutDownEase = Ease.OutSine;

        [SerializeField]
        private Ease weaponPickUpEase = Ease.OutSine;

        /// <summary>
        /// Added once to the pickup object's position when the pickup starts; the hand reaches
        /// toward that fixed world point.
        /// </summary>
        [SerializeField]
        [Tooltip("相对交互目标的移动平面偏移。")]
        private Vector2 pickupTargetOffset;

        [SerializeField]
        private Ease moveToOrbitEase = Ease.OutSine;

        [SerializeField]
        private Ease returnEase = Ease.OutSine;

        [SerializeField]
        private bool showOrbitGizmos = true;

        /// <summary>
        /// Chooses unscaled delta time in LateUpdate and is passed to SetUpdate on every tween, so
        /// both clocks stay in step.
        /// </summary>
        [SerializeField]
        [Tooltip("暂停时是否仍播放手部交互动作。")]
        private bool ignoreTimeScale;

        /// <summary>
        /// Clamped to at least 0.1 again when used, so a serialized value below the attribute
        /// minimum still gives a real offset.
        /// </summary>
        [SerializeField]
        [Min(0.1f)]
        [Tooltip("虚拟交互目标距离角色中心的平面距离。")]
        private float directionTestDistance = 1f;

        /// <summary>
        /// Time spent orbiting at full blend; PlayTestInteraction adds the put-down and move-in
        /// durations on top.
        /// </summary>
        [SerializeField]
        [Min(0.05f)]
        [Tooltip("双手到达虚拟目标后继续公转的时间，结束后自动回位。")]
        private float directionTestDuration = 1.5f;

        /// <summary>
        /// Only slot for the put-down delay, the move-to-orbit tween and the return tween. Each new
        /// phase kills the old one first, so two phases never write orbitBlend at once.
        /// </summary>
        private Tween blendTween;
        /// <summary>
        /// Null for external and test orbits; the center then stays at lastCenterWorld unless a
        /// caller updates it.
        /// </summary>
        private Transform interactionTarget;
        private Transform interactionAnchorTarget;
        /// <summary>
        /// Anchor point stored in the anchor transform's local space, so the center follows that
        /// transform if it moves, rotates or scales.
        /// </summary>
        private Vector3 interactionAnchorLocal;
        private bool hasInteractionAnchor;
        /// <summary>
        /// World center passed to every hand each frame. It keeps its last value when tracking
        /// stops, so a returning hand blends out from where it was.
        /// </summary>
        private Vector3 lastCenterWorld;
        /// <summary>
        /// Weight from 0 (hand at its own pose) to 1 (hand on the circle), tweened by the move-in
        /// and return phases.
        /// </summary>
        private float orbitBlend;
        private float orbitAngle;
        /// <summary>
        /// Only true once the move-in has finished; the angle advances only while this is set.
        /// </summary>
        private bool orbiting;
        private bool active;
        private bool returning;
        private bool directionTestActive;
        private float directionTestRemaining;
        /// <summary>
        /// Set when a completed interaction hands off to a continuation on the same target, so the
        /// automatic return in LateUpdate does not fire between the two.
        /// </summary>
        private bool continuationPending;
        private bool externalInteractionActive;
        /// <summary>
        /// Stays set during a return started by EndExternalInteraction, so BeginExternalInteraction
        /// can pick the orbit back up instead of refusing.
        /// </summary>
        private bool returningFromExternalInteraction;

        private Tween pickupTween;
        private CharacterInteractionHandMotionTarget pickupHand;
        private Transform pickupTarget;
        /// <summary>
        /// Parent, sibling index and world pose captured at the start, so a cancelled pickup can
        /// put the object back exactly.
        /// </summary>
        private Transform pickupOriginalParent;
        private int pickupOriginalSiblingIndex;
        private Vector3 pickupOriginalWorldPosition;
        private Quaternion pickupOriginalWorldRotation;
        private Vector3 pickupTargetWorldPosition;
        private float pickupBlend;
        private bool pickupActive;
        private bool pickupCarrying;
        private WorldPickupAutoCollect pickupAutoCollect;
        /// <summary>
        /// Remembers the auto-collect component's prior state, since the pickup disables it for the
        /// whole motion.
        /// </summary>
        private bool pickupAutoCollectWasEnabled;
        /// <summary>
        /// Called once with true or false by CompletePickup after all pickup state is cleared.
        /// </summary>
        private Action<bool> pickupCompletion;

        public CharacterInteraction Interaction => interaction;
        public IReadOnlyList<CharacterInteractionHandMotionTarget> Hands => hands;

        /// <summary>
        /// True during an orbit (including its return) or a pickup; TryPlayPickup and
        /// BeginExternalInteraction refuse in overlapping cases.
        /// </summary>
        public bool IsPlaying => active || pickupActive;

        public float OrbitRadius => Mathf.Max(0f, orbitRadius);

        /// <summary>
        /// The direction test only runs in play mode on an active, enabled component.
        /// </summary>
        private bool CanRunDirectionTest => Application.isPlaying && isActiveAndEnabled;

        private void Awake()
        {
            ResolveReferences();
        }

        private void OnEnable()
        {
            // Resolved again because OnEnable can run without Awake after a disable.
            ResolveReferences();
            // Subscribe removes the handlers before adding them, so repeated enables never
            // register twice.
            Subscribe();

            // Catches up with an interaction that began while this component was disabled.
            if (interaction != null && interaction.IsInteracting)
            {
                BeginInteraction(interaction.ActiveInteractable);
            }
        }

        private void LateUpdate()
        {
            // A pickup takes over the frame; orbit logic is skipped entirely until it finishes.
            if (pickupActive)
            {
                // If the carried object or the hand was destroyed mid-pickup, the pickup ends as a
                // failure.
                if (pickupTarget == null || pickupHand?.HandTransform == null)
                {
                    CompletePickup(false);
                    return;
                }

                pickupHand.ApplyToPoint(pickupTargetWorldPosition, pickupBlend);
                return;
            }

            // The continuation only keeps the orbit alive while CharacterInteraction still reports
            // one pending.
            bool continuationKeepsMotionActive = continuationPending &&
                                                 interaction != null &&
                                                 interaction.HasPendingContinuation;
            // Backup for a missed end event: an interaction-driven orbit whose interaction is no
            // longer running starts returning. Test, external and continuation orbits are left
            // alone.
            if (active && !directionTestActive && !returning &&
                (interaction == null || !interaction.IsInteracting))
            {
                if (!continuationKeepsMotionActive && !externalInteractionActive)
                {
                    BeginReturn();
                }
            }

            if (!active || hands == null)
            {
                return;
            }

            // The test counts down on the same clock as the orbit and starts the return when time
            // runs out.
            if (directionTestActive)
            {
                float directionTestDeltaTime = ignoreTimeScale
                    ? Time.unscaledDeltaTime
                    : Time.deltaTime;
                directionTestRemaining = Mathf.Max(0f,
                    directionTestRemaining - directionTestDeltaTime);
                if (directionTestRemaining <= 0f)
                {
                    BeginReturn();
                }
            }

            // Re-reads the target each frame so the hands follow a moving interactable.
            if (interactionTarget != null)
            {
                lastCenterWorld = ResolveTrackedCenterWorld();
            }

            if (orbiting && orbitDuration > 0f)
            {
                float deltaTime = ignoreTimeScale
                    ? Time.unscaledDeltaTime
                    : Time.deltaTime;
                float direction = clockwise ? -1f : 1f;
                // Repeat keeps the angle in [0, 360): clockwise with a 9° step from 3° gives -6°,
                // which wraps to 354°.
                orbitAngle = Mathf.Repeat(orbitAngle + direction * 360f * deltaTime / orbitDuration, 360f);
            }

            // Resolved once per frame and shared by all hands.
            ExplorationMovementPlane plane = ResolveMovementPlane();
            for (int i = 0; i < hands.Count; i++)
            {
                CharacterInteractionHandMotionTarget hand = hands[i];
                if (hand == null || !hand.Enabled)
                {
                    continue;
                }

                // Every hand gets the same center, angle, radius and blend.
                hand.Apply(lastCenterWorld, orbitAngle, OrbitRadius, orbitBlend, plane);
            }
        }

        private void OnDisable()
        {
            Unsubscribe();
            // Passes true so weapons return without a tween while the component is going inactive.
            StopAndRestore(true);
        }

        private void OnDestroy()
        {
            Unsubscribe();
            StopAndRestore(true);
        }

        private void HandleInteractionStarted(CharacterInteraction _, IWorldInteractable interactable)
        {
            Transform nextTarget = interactable != null ? interactable.InteractionTransform : null;
            // A continuation on the same target keeps the running orbit; only the center is
            // refreshed, so the hands do not restart.
            if (continuationPending && active && nextTarget != null && nextTarget == interactionTarget)
            {
                continuationPending = false;
                lastCenterWorld = ResolveTrackedCenterWorld();
                return;
            }

            continuationPending = false;
            BeginInteraction(interactable);
        }

        private void HandleInteractionEnded(CharacterInteraction source, IWorldInteractable interactable, bool completed)
        {
            // A completed interaction with a pending continuation on the current target keeps the
            // orbit running and marks it pending. Anything else starts the return.
            if (completed && source != null && source.IsContinuationPending(interactable) && active)
            {
                Transform candidate = interactable != null ? interactable.InteractionTransform : null;
                if (candidate == interactionTarget)
                {
                    continuationPending = true;
                    return;
                }
            }

            continuationPending = false;
            BeginReturn();
        }

        private void BeginInteraction(IWorldInteractable interactable)
        {
            Transform target = interactable != null ? interactable.InteractionTransform : null;
            // Without a target or any hands there is nothing to orbit, and the current state is
            // left as is.
            if (target == null || hands == null || hands.Count == 0)
            {
                return;
            }

            // Prefers a sprite transform as anchor; if one is found its position is used.
            // Otherwise it uses the interaction point from CharacterInteraction, or the target's
            // position.
            Transform anchorTarget = ResolveSpritePivot(interactable) ?? target;
            Vector3 anchorPosition = anchorTarget != target
                ? anchorTarget.position
                : interaction != null ? interaction.ResolveInteractionPoint(interactable) : target.position;
            // BeginOrbitInteraction clears the anchor fields, so they must be set after it.
            BeginOrbitInteraction(target, ResolveCenterWorld(anchorPosition), false);
            interactionAnchorTarget = anchorTarget;
            interactionAnchorLocal = anchorTarget.InverseTransformPoint(anchorPosition);
            hasInteractionAnchor = true;
        }

        /// <summary>
        /// 让同一组手部换手保持与角色交互相同的动作和设置。
        /// </summary>
        public bool BeginExternalInteraction(Vector3 worldCenter)
        {
            // External orbits cannot start during a pickup or without hands.
            if (!isActiveAndEnabled || pickupActive || hands == null || hands.Count == 0)
            {
                return false;
            }

            // While already active, an external orbit only refreshes its center. A return from an
            // external orbit is resumed. An interaction or test orbit is never taken over.
            if (active)
            {
                if (externalInteractionActive)
                {
                    lastCenterWorld = ResolveCenterWorld(worldCenter);
                    return true;
                }

                if (returning && returningFromExternalInteraction)
                {
                    ResumeExternalInteraction(worldCenter);
                    return true;
                }

                return false;
            }

            // Returns active, which BeginOrbitInteraction has just set to true.
            BeginOrbitInteraction(null, ResolveCenterWorld(worldCenter), true);
            return active;
        }

        /// <summary>
        /// Ignored unless an external orbit is running, so late updates after
        /// EndExternalInteraction do nothing.
        /// </summary>
        public void UpdateExternalInteraction(Vector3 worldCenter)
        {
            if (!active || !externalInteractionActive)
            {
                return;
            }

            lastCenterWorld = ResolveCenterWorld(worldCenter);
        }

        public void EndExternalInteraction()
        {
            if (!externalInteractionActive)
            {
                return;
            }

            // Set before BeginReturn, which clears externalInteractionActive but leaves this flag
            // for BeginExternalInteraction to check.
            returningFromExternalInteraction = true;
            externalInteractionActive = false;
            BeginReturn();
        }

        /// <summary>
        /// Resumes without putting weapons down again, since they are only picked up in
        /// StopAndRestore. BeginMoveToOrbit tweens from the current partial blend back to 1.
        /// </summary>
        private void ResumeExternalInteraction(Vector3 worldCenter)
        {
            blendTween?.Kill();
            blendTween = null;
            interactionTarget = null;
            interactionAnchorTarget = null;
            hasInteractionAnchor = false;
            lastCenterWorld = ResolveCenterWorld(worldCenter);
            continuationPending = false;
            directionTestActive = false;
            directionTestRemaining = 0f;
            orbiting = false;
            returning = false;
            returningFromExternalInteraction = false;
            externalInteractionActive = true;
            BeginMoveToOrbit();
        }

        public bool TryPlayPickup(IHandPickupInteractable interactable, Action<bool> completion)
        {
            Transform target = interactable != null ? interactable.PickupTransform : null;
            CharacterInteractionHandMotionTarget hand = ResolvePickupHand();
            // Refused while an orbit is active or already picking up. It is also refused when both
            // pickup durations are zero or less, since there would be no motion.
            if (!isActiveAndEnabled || active || pickupActive || target == null || hand?.HandTransform == null ||
                pickupReachDuration <= 0f && pickupReturnDuration <= 0f)
            {
                return false;
            }

            pickupHand = hand;
            pickupTarget = target;
            pickupOriginalParent = target.parent;
            pickupOriginalSiblingIndex = target.GetSiblingIndex();
            pickupOriginalWorldPosition = target.position;
            pickupOriginalWorldRotation = target.rotation;
            // Computed once, so the hand reaches to a fixed point even if the object moves
            // afterwards.
            pickupTargetWorldPosition = target.position +
                                        MovementPlaneUtility.PlanarDirectionToWorld(
                                            pickupTargetOffset,
                                            ResolveMovementPlane());
            pickupBlend = 0f;
            pickupActive = true;
            pickupCarrying = false;
            pickupCompletion = completion;
            // Auto-collect is switched off so it cannot act on the object mid-motion;
            // CompletePickup restores its prior state.
            pickupAutoCollect = target.GetComponent<WorldPickupAutoCollect>();
            pickupAutoCollectWasEnabled = pickupAutoCollect != null && pickupAutoCollect.enabled;
            if (pickupAutoCollect != null)
            {
                pickupAutoCollect.enabled = false;
            }

            // With no reach time the hand snaps to the object and the carry starts at once.
            if (pickupReachDuration <= 0f)
            {
                BeginPickupReturn();
                return true;
            }

            Tween reachTween = DOVirtual.Float(0f, 1f, pickupReachDuration, value => pickupBlend = value)
                .SetEase(pickupReachEase)
                .SetUpdate(ignoreTimeScale)
                .SetLink(gameObject);
            pickupTween = reachTween;
            // The identity check keeps a stale callback from clearing a newer tween stored in the
            // slot.
            reachTween.OnComplete(() =>
            {
                if (pickupTween == reachTween)
                {
                    pickupTween = null;
                }

                BeginPickupReturn();
            });
            reachTween.OnKill(() =>
            {
                if (pickupTween == reachTween)
                {
                    pickupTween = null;
                }
            });
            return true;
        }

        public void CancelPickup()
        {
            if (pickupActive)
            {
                CompletePickup(false);
            }
        }

        private void BeginOrbitInteraction(Transform target, Vector3 centerWorld, bool external)
        {
            CancelPickup();
            continuationPending = false;
            directionTestActive = false;
            blendTween?.Kill();
            blendTween = null;
            interactionTarget = target;
            interactionAnchorTarget = null;
            hasInteractionAnchor = false;
            lastCenterWorld = centerWorld;
            // 从交互发生时的自然相位开始，两只手此后共用同一角度并保持固定半圆相差。
            orbitAngle = 0f;
            orbitBlend = 0f;
            orbiting = false;
            active = true;
            returning = false;
            returningFromExternalInteraction = false;
            externalInteractionActive = external;

            PutDownWeapons();
            BeginOrbitAfterWeaponPutDown();
        }

        /// <summary>
        /// The hand must be non-null, enabled and have a transform; returns null if none qualifies.
        /// </summary>
        private CharacterInteractionHandMotionTarget ResolvePickupHand()
        {
            if (hands == null || hands.Count == 0)
            {
                return null;
            }

            int preferredIndex = Mathf.Clamp(pickupHandIndex, 0, hands.Count - 1);
            CharacterInteractionHandMotionTarget preferred = hands[preferredIndex];
            if (preferred != null && preferred.Enabled && preferred.HandTransform != null)
            {
                return preferred;
            }

            for (int i = 0; i < hands.Count; i++)
            {
                CharacterInteractionHandMotionTarget candidate = hands[i];
                if (candidate != null && candidate.Enabled && candidate.HandTransform != null)
                {
                    return candidate;
                }
            }

            return null;
        }

        private void BeginPickupReturn()
        {
            // The object or hand may have been destroyed during the reach.
            if (!pickupActive || pickupTarget == null || pickupHand?.HandTransform == null)
            {
                CompletePickup(false);
                return;
            }

            pickupTween = null;
            pickupBlend = 1f;
            // Puts the hand exactly on the reach point before attaching, so the object starts from
            // the hand's full-reach pose.
            pickupHand.ApplyToPoint(pickupTargetWorldPosition, 1f);
            // Keeps world position when reparenting, then snaps the object onto the hand so it
            // rides back with it.
            pickupTarget.SetParent(pickupHand.HandTransform, true);
            pickupTarget.position = pickupHand.HandTransform.position;
            pickupCarrying = true;
            // With no return time the pickup completes right after attaching.
            if (pickupReturnDuration <= 0f)
            {
                CompletePickup(true);
                return;
            }

            Tween returnTween = DOVirtual.Float(1f, 0f, pickupReturnDuration, value => pickupBlend = value)
                .SetEase(pickupReturnEase)
                .SetUpdate(ignoreTimeScale)
                .SetLink(gameObject);
            pickupTween = returnTween;
            returnTween.OnComplete(() =>
            {
                if (pickupTween == returnTween)
                {
                    pickupTween = null;
                }

                CompletePickup(true);
            });
            returnTween.OnKill(() =>
            {
                if (pickupTween == returnTween)
                {
                    pickupTween = null;
                }
            });
        }

        /// <summary>
        /// Does nothing if no pickup is running, so CancelPickup and repeated calls are harmless.
        /// </summary>
        private void CompletePickup(bool completed)
        {
            if (!pickupActive)
            {
                return;
            }

            Tween tween = pickupTween;
            // The slot is cleared before Kill so the OnKill identity check finds nothing to clear.
            pickupTween = null;
            tween?.Kill();

            pickupHand?.Restore();
            // Detaching only matters once the object was parented to the hand. On success it stays
            // where the hand carried it, under its old parent.
            if (pickupTarget != null && pickupCarrying)
            {
                pickupTarget.SetParent(pickupOriginalParent, true);
                if (pickupOriginalParent != null)
                {
                    // The index is clamped because the parent's child count may have changed:
                    // index 5 with 3 children becomes 2.
                    pickupTarget.SetSiblingIndex(Mathf.Clamp(
                        pickupOriginalSiblingIndex,
                        0,
                        Mathf.Max(0, pickupOriginalParent.childCount - 1)));
                }

                if (!completed)
                {
                    pickupTarget.SetPositionAndRotation(pickupOriginalWorldPosition,
                        pickupOriginalWorldRotation);
                }
            }

            if (pickupAutoCollect != null)
            {
                pickupAutoCollect.enabled = pickupAutoCollectWasEnabled;
            }

            // The callback is invoked last, after all state is cleared, so it may start a new
            // pickup.
            Action<bool> completion = pickupCompletion;
            pickupHand = null;
            pickupTarget = null;
            pickupOriginalParent = null;
            pickupAutoCollect = null;
            pickupBlend = 0f;
            pickupActive = false;
            pickupCarrying = false;
            pickupCompletion = null;
            completion?.Invoke(completed);
        }

        public void PlayTestInteraction(Vector2 direction)
        {
            if (!CanRunDirectionTest || hands == null || hands.Count == 0)
            {
                return;
            }

            // Any running orbit or pickup is reset first, and weapons are picked up through
            // tweens.
            StopAndRestore(false);
            // A near-zero input falls back to right; (1, 1) normalizes to about (0.707, 0.707)
            // and, at distance 1, puts the center that far from the character.
            Vector2 planarDirection = direction.sqrMagnitude > 0.0001f
                ? direction.normalized
                : Vector2.right;
            ExplorationMovementPlane plane = ResolveMovementPlane();
            interactionTarget = null;
            lastCenterWorld = transform.position + MovementPlaneUtility.PlanarDirectionToWorld(
                planarDirection * Mathf.Max(0.1f, directionTestDistance) + centerOffset,
                plane);
            orbitAngle = 0f;
            orbiting = false;
            orbitBlend = 0f;
            // Default values give 1.5 + 0.18 + 0.12 = 1.8 s, leaving about 1.5 s at full orbit
            // after put-down and move-in.
            directionTestRemaining = Mathf.Max(0.05f, directionTestDuration) +
                                     Mathf.Max(0f, weaponPutDownDuration) +
                                     Mathf.Max(0f, moveToOrbitDuration);
            directionTestActive = true;
            active = true;
            returning = false;

            PutDownWeapons();
            BeginOrbitAfterWeaponPutDown();
        }

        /// <summary>
        /// Bails out if the orbit was stopped before this ran. A zero put-down time moves in at
        /// once; otherwise the move waits for the put-down.
        /// </summary>
        private void BeginOrbitAfterWeaponPutDown()
        {
            if (!active)
            {
                return;
            }

            if (weaponPutDownDuration <= 0f)
            {
                BeginMoveToOrbit();
                return;
            }

            Tween delayTween = null;
            // The closure compares against the captured tween so it clears the slot only if no
            // later phase replaced it.
            delayTween = DOVirtual.DelayedCall(weaponPutDownDuration, () =>
            {
                if (blendTween == delayTween)
                {
                    blendTween = null;
                }

                BeginMoveToOrbit();
            }, ignoreTimeScale).SetLink(gameObject);
            delayTween.OnKill(() =>
            {
                if (blendTween == delayTween)
                {
                    blendTween = null;
                }
            });
            blendTween = delayTween;
        }

        /// <summary>
        /// Tweens from the current orbitBlend, so a resumed orbit continues from a partial blend
        /// rather than from zero.
        /// </summary>
        private void BeginMoveToOrbit()
        {
            if (!active)
            {
                return;
            }

            // Zero duration jumps straight to full blend and starts advancing the angle next
            // frame.
            if (moveToOrbitDuration <= 0f)
            {
                orbitBlend = 1f;
                orbiting = true;
                return;
            }

            Tween moveTween = null;
            moveTween = DOVirtual.Float(orbitBlend, 1f, moveToOrbitDuration, value => orbitBlend = value)
                .SetEase(moveToOrbitEase)
                .SetUpdate(ignoreTimeScale)
                .SetLink(gameObject);
            moveTween.OnComplete(() =>
            {
                orbitBlend = 1f;
                orbiting = true;

                if (blendTween == moveTween)
                {
                    blendTween = null;
                }
            });
            moveTween.OnKill(() =>
            {
                if (blendTween == moveTween)
                {
                    blendTween = null;
                }
            });
            blendTween = moveTween;
        }

        /// <summary>
        /// Parameterless wrappers for the direction test; diagonal inputs are normalized by
        /// PlayTestInteraction.
        /// </summary>
        private void TestInteractionUpperLeft() => PlayTestInteraction(new Vector2(-1f, 1f));
        private void TestInteractionUp() => PlayTestInteraction(Vector2.up);
        private void TestInteractionUpperRight() => PlayTestInteraction(new Vector2(1f, 1f));
        private void TestInteractionLeft() => PlayTestInteraction(Vector2.left);
        private void StopInteractionTest() => BeginReturn();
        private void TestInteractionRight() => PlayTestInteraction(Vector2.right);
        private void TestInteractionLowerLeft() => PlayTestInteraction(new Vector2(-1f, -1f));
        private void TestInteractionDown() => PlayTestInteraction(Vector2.down);
        private void TestInteractionLowerRight() => PlayTestInteraction(new Vector2(1f, -1f));

        /// <summary>
        /// Ignored when idle or already returning, so repeated end signals start only one return.
        /// </summary>
        private void BeginReturn()
        {
            if (!active || returning)
            {
                return;
            }

            returning = true;
            externalInteractionActive = false;
            continuationPending = false;
            directionTestActive = false;
            directionTestRemaining = 0f;
            // Tracking stops and the angle freezes, so hands blend out from the last center and
            // angle.
            interactionTarget = null;
            interactionAnchorTarget = null;
            hasInteractionAnchor = false;
            orbiting = false;
            blendTween?.Kill();
            blendTween = null;

            // With no return time, or hands never blended in, everything is restored at once.
            if (returnDuration <= 0f || orbitBlend <= 0f)
            {
                StopAndRestore(false);
                return;
            }

            blendTween = DOVirtual
                .Float(orbitBlend, 0f, returnDuration, value => orbitBlend = value)
                .SetEase(returnEase)
                .SetUpdate(ignoreTimeScale)
                .SetLink(gameObject)
                .OnComplete(() =>
                {
                    blendTween = null;
                    StopAndRestore(false);
                })
                .OnKill(() => blendTween = null);
        }

        /// <summary>
        /// Without a target the stored center is returned unchanged. Otherwise the anchor point is
        /// recomputed from the anchor transform and offset by centerOffset.
        /// </summary>
        private Vector3 ResolveTrackedCenterWorld()
        {
            if (interactionTarget == null)
            {
                return lastCenterWorld;
            }

            Transform anchorTarget = interactionAnchorTarget != null
                ? interactionAnchorTarget
                : interactionTarget;
            Vector3 worldPosition = hasInteractionAnchor
                ? anchorTarget.TransformPoint(interactionAnchorLocal)
                : anchorTarget.position;
            return ResolveCenterWorld(worldPosition);
        }

        /// <summary>
        /// Search order: a SpriteRenderer on the interaction transform, then on the owning
        /// component, then the first enabled one among active children. As a last resort it takes
        /// the first child renderer found. Interactables that are not Components give null.
        /// </summary>
        private static Transform ResolveSpritePivot(IWorldInteractable interactable)
        {
            Component owner = interactable as Component;
            if (owner == null)
            {
                return null;
            }

            Transform interactionTransform = interactable.InteractionTransform;
            SpriteRenderer renderer = interactionTransform != null
                ? interactionTransform.GetComponent<SpriteRenderer>()
                : null;
            if (renderer != null)
            {
                return renderer.transform;
            }

            renderer = owner.GetComponent<SpriteRenderer>();
            if (renderer != null)
            {
                return renderer.transform;
            }

            SpriteRenderer[] renderers = owner.GetComponentsInChildren<SpriteRenderer>(false);
            for (int i = 0; i < renderers.Length; i++)
            {
                renderer = renderers[i];
                if (renderer != null && renderer.enabled)
                {
                    return renderer.transform;
                }
            }

            // Reached only when every child renderer found is disabled.
            return renderers.Length > 0 && renderers[0] != null ? renderers[0].transform : null;
        }

        private Vector3 ResolveCenterWorld(Vector3 worldPosition)
        {
            return worldPosition + MovementPlaneUtility.PlanarDirectionToWorld(
                centerOffset,
                ResolveMovementPlane());
        }

        /// <summary>
        /// The CharacterInteraction's plane is preferred so hands move on the same plane the
        /// character interacts on.
        /// </summary>
        private ExplorationMovementPlane ResolveMovementPlane()
        {
            return interaction != null
                ? interaction.MovementPlane
                : MovementPlaneUtility.Resolve(this);
        }

        private void ResolveReferences()
        {
            if (interaction == null)
            {
                interaction = GetComponent<CharacterInteraction>();
            }
        }

        private void Subscribe()
        {
            if (interaction == null)
            {
                return;
            }

            interaction.InteractionStarted -= HandleInteractionStarted;
            interaction.InteractionEnded -= HandleInteractionEnded;
            interaction.InteractionStarted += HandleInteractionStarted;
            interaction.InteractionEnded += HandleInteractionEnded;
        }

        private void Unsubscribe()
        {
            if (interaction == null)
            {
                return;
            }

            interaction.InteractionStarted -= HandleInteractionStarted;
            interaction.InteractionEnded -= HandleInteractionEnded;
        }

        private void RestoreHands()
        {
            if (hands == null)
            {
                return;
            }

            for (int i = 0; i < hands.Count; i++)
            {
                hands[i]?.Restore();
            }
        }

        /// <summary>
        /// Each hand gets the character's coordinate on the plane along with the plane, duration,
        /// ease and clock.
        /// </summary>
        private void PutDownWeapons()
        {
            if (hands == null)
            {
                return;
            }

            ExplorationMovementPlane plane = ResolveMovementPlane();
            float plane2D = MovementPlaneUtility.GetPlaneCoordinate(transform.position, plane);
            for (int i = 0; i < hands.Count; i++)
            {
                hands[i]?.PutDownWeapon(
                    plane,
                    plane2D,
                    weaponPutDownDuration,
                    weaponPutDownEase,
                    ignoreTimeScale);
            }
        }

        /// <summary>
        /// True skips the tween and restores weapons at once.
        /// </summary>
        private void PickUpWeapons(bool immediately)
        {
            if (hands == null)
            {
                return;
            }

            for (int i = 0; i < hands.Count; i++)
            {
                if (immediately)
                {
                    hands[i]?.PickUpWeaponImmediately();
                }
                else
                {
                    hands[i]?.PickUpWeapon(
                        weaponPickUpDuration,
                        weaponPickUpEase,
                        ignoreTimeScale);
                }
            }
        }

        /// <summary>
        /// Full reset. The pickup is cancelled and the blend tween killed before hands and weapons
        /// are restored, then every orbit flag returns to idle.
        /// </summary>
        private void StopAndRestore(bool pickUpImmediately = false)
        {
            CancelPickup();
            blendTween?.Kill();
            blendTween = null;
            RestoreHands();
            PickUpWeapons(pickUpImmediately);
            interactionTarget = null;
            interactionAnchorTarget = null;
            hasInteractionAnchor = false;
            orbitBlend = 0f;
            orbitAngle = 0f;
            orbiting = false;
            active = false;
            returning = false;
            returningFromExternalInteraction = false;
            continuationPending = false;
            directionTestActive = false;
            directionTestRemaining = 0f;
            externalInteractionActive = false;
        }
    }
}
