/*
 * Plays a looping squash-and-stretch on a visual transform while the motor's velocity is above a
 * threshold, and eases it back to its resting scale when movement stops. LateUpdate only reacts to
 * changes between moving and still, starting the loop or the settle tween. The resting scale is
 * captured once and reused for both directions and for the disable reset. At most one loop
 * sequence and one settle tween exist at a time. Each kill nulls its field through OnKill.
 */
using DG.Tweening;
using UnityEngine;

namespace Fenberio.Exploration
{
    /// <summary>
    /// Applies a looping squash/stretch to the visual transform while the character moves.
    /// DOTween sequences are stopped and the scale settles back to its base value on stillness.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Character/Character Movement Squash Stretch")]
    public sealed class CharacterMovementSquashStretch : MonoBehaviour
    {
        [Header("Driver")]
        [SerializeField] private CharacterMotor2D motor;
        [SerializeField] private Transform visualRoot;
        /// <summary>
        /// Compared as a squared speed, so the default 0.02 means a velocity sqrMagnitude above
        /// 0.0004.
        /// </summary>
        [SerializeField, Min(0f)] private float movementThreshold = 0.02f;
        [SerializeField] private bool ignoreTimeScale;

        [Header("Squash / Stretch")]
        [SerializeField, Range(0f, 0.5f)] private float deformation = 0.08f;
        [SerializeField, Min(0.05f)] private float phaseDuration = 0.16f;
        [SerializeField, Min(0f)] private float settleDuration = 0.12f;
        [SerializeField, Range(0f, 3f)] private float overshoot = 0.8f;

        private Sequence movementSequence;
        private Tween settleTween;
        private Vector3 baseScale;
        private bool hasBaseScale;
        private bool wasMoving;

        public CharacterMotor2D Motor => motor;
        public Transform VisualRoot => visualRoot;
        public bool IsAnimating => movementSequence != null && movementSequence.IsActive();

        private void Awake()
        {
            ResolveReferences();
            CaptureBaseScale();
        }

        private void OnEnable()
        {
            ResolveReferences();
            CaptureBaseScale();
            wasMoving = false;
        }

        private void LateUpdate()
        {
            // Without a motor the character counts as still, so any running loop settles.
            bool isMoving = motor != null && motor.Velocity.sqrMagnitude > movementThreshold * movementThreshold;
            // Work happens only on transitions; a steady state leaves the running tween alone.
            if (isMoving == wasMoving) return;

            wasMoving = isMoving;
            if (isMoving) PlayMovementLoop();
            else SettleToBaseScale();
        }

        private void OnDisable()
        {
            KillTweens();
            // Snaps back so a disable mid-squash does not leave the visual deformed.
            if (hasBaseScale && visualRoot != null) visualRoot.localScale = baseScale;
            wasMoving = false;
        }

        private void OnDestroy() => KillTweens();

        public void Configure(CharacterMotor2D targetMotor, Transform targetVisual, float amount = 0.08f, float duration = 0.16f, float settle = 0.12f)
        {
            // Old tweens are killed before the visual changes so none keeps scaling the previous
            // transform. Clearing hasBaseScale makes the new visual's current scale the resting
            // one.
            KillTweens();
            motor = targetMotor;
            visualRoot = targetVisual;
            deformation = Mathf.Clamp(amount, 0f, 0.5f);
            phaseDuration = Mathf.Max(0.05f, duration);
            settleDuration = Mathf.Max(0f, settle);
            hasBaseScale = false;
            CaptureBaseScale();
        }

        private void PlayMovementLoop()
        {
            // Re-resolves in case references were empty at enable time; a missing visual skips the
            // effect.
            ResolveReferences();
            CaptureBaseScale();
            if (visualRoot == null) return;

            settleTween?.Kill();
            settleTween = null;
            movementSequence?.Kill();

            float amount = Mathf.Clamp(deformation, 0f, 0.5f);
            float duration = Mathf.Max(0.05f, phaseDuration);
            // With deformation 0.08 and base (1, 1, 1), stretched is (1.08, 0.92, 1) and squashed
            // (0.92, 1.08, 1). Z is never deformed.
            Vector3 stretched = Vector3.Scale(baseScale, new Vector3(1f + amount, 1f - amount, 1f));
            Vector3 squashed = Vector3.Scale(baseScale, new Vector3(1f - amount, 1f + amount, 1f));

            // Loops forever in yoyo mode, stretching with an overshooting ease, squashing
            // smoothly, then playing back. SetUpdate chooses unscaled time when ignoreTimeScale is
            // set.
            movementSequence = DOTween.Sequence()
                .Append(visualRoot.DOScale(stretched, duration).SetEase(Ease.OutBack, overshoot))
                .Append(visualRoot.DOScale(squashed, duration).SetEase(Ease.InOutSine))
                .SetLoops(-1, LoopType.Yoyo)
                .SetUpdate(ignoreTimeScale)
                .SetTarget(this)
                .OnKill(() => movementSequence = null);
        }

        private void SettleToBaseScale()
        {
            movementSequence?.Kill();
            movementSequence = null;
            settleTween?.Kill();
            settleTween = null;

            // Without a captured base scale there is no target to return to.
            if (!hasBaseScale || visualRoot == null) return;
            // A zero settle duration snaps instantly instead of tweening.
            if (settleDuration <= 0f)
            {
                visualRoot.localScale = baseScale;
                return;
            }

            settleTween = visualRoot.DOScale(baseScale, settleDuration)
                .SetEase(Ease.OutBack, overshoot)
                .SetUpdate(ignoreTimeScale)
                .SetTarget(this)
                .OnKill(() => settleTween = null);
        }

        private void ResolveReferences()
        {
            if (motor == null) motor = GetComponent<CharacterMotor2D>();
            if (visualRoot != null) return;

            // Falls back to a child named "Visual", then to this object's own transform.
            Transform visual = transform.Find("Visual");
            visualRoot = visual != null ? visual : transform;
        }

        private void CaptureBaseScale()
        {
            // Capturing only once matters because later calls happen while a tween is running;
            // recapturing then would store a deformed scale as the rest pose.
            if (hasBaseScale || visualRoot == null) return;
            baseScale = visualRoot.localScale;
            hasBaseScale = true;
        }

        private void KillTweens()
        {
            movementSequence?.Kill();
            settleTween?.Kill();
            movementSequence = null;
            settleTween = null;
        }
    }
}
