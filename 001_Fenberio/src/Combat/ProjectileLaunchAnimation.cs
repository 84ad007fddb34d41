/*
 * Plays a squash, and optionally a stretch, on a sprite transform before it fires queued
 * projectile launches or ability activations. TrySchedule and TryScheduleAuxiliaryAbility add a
 * callback to a shared queue and start the PlayPendingLaunches coroutine if none is running. Each
 * cycle squashes, stretches for the SquashStretch style, invokes the leading run of entries with
 * the same style, recovers to the rest scale, and repeats while entries remain. The rest scale is
 * captured at the start of each cycle and restored by OnDisable, or by Configure when it swaps the
 * visual mid-animation. Projectiles whose mode maps to DefaultBend are never queued; their
 * previews go to the bend component.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Fenberio.Exploration;
using UnityEngine;

namespace Fenberio.Combat
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Character/Projectile Launch Animation")]
    public sealed class ProjectileLaunchAnimation : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private Transform visual;
        /// <summary>
        /// Found on this object or its children when unset; its TargetRenderer is the first choice
        /// for the visual.
        /// </summary>
        [SerializeField] private CharacterDirectionalBend bend;

        [Header("Scale Animation")]
        [SerializeField] private Vector2 squashMultiplier = new Vector2(1.18f, 0.82f);
        [SerializeField] private Vector2 stretchMultiplier = new Vector2(0.82f, 1.18f);
        /// <summary>
        /// Durations are floored at 0.01 here, in the getters and in TweenScale, so the tween never
        /// divides by zero.
        /// </summary>
        [SerializeField, Min(0.01f)] private float squashDuration = 0.1f;
        [SerializeField, Min(0.01f)] private float stretchDuration = 0.1f;
        [SerializeField, Min(0.01f)] private float recoveryDuration = 0.12f;
        /// <summary>
        /// Maps normalized time to the lerp factor; because the lerp is unclamped, curve values
        /// outside 0..1 overshoot the target scale.
        /// </summary>
        [SerializeField] private AnimationCurve scaleCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

        private Coroutine animationRoutine;
        /// <summary>
        /// Valid only while hasRestScale is true; RestoreScale writes it back only in that case.
        /// </summary>
        private Vector3 restScale;
        private bool hasRestScale;
        /// <summary>
        /// First-in, first-out queue; entries leave it only after their callback has run in
        /// LaunchCurrentBatch.
        /// </summary>
        private readonly List<PendingLaunch> pendingLaunches = new List<PendingLaunch>();

        public Transform Visual => visual;
        public CharacterDirectionalBend Bend => bend;
        public Vector2 SquashMultiplier => squashMultiplier;
        public Vector2 StretchMultiplier => stretchMultiplier;
        public float SquashDuration => Mathf.Max(0.01f, squashDuration);
        public float StretchDuration => Mathf.Max(0.01f, stretchDuration);
        public float RecoveryDuration => Mathf.Max(0.01f, recoveryDuration);
        /// <summary>
        /// With the defaults this is 0.1 + 0.1 + 0.12 = 0.32 s. The Squash style skips the stretch,
        /// so it actually takes squash plus recovery.
        /// </summary>
        public float SquashStretchDuration => SquashDuration + StretchDuration + RecoveryDuration;
        public bool IsAnimating => animationRoutine != null;

        private sealed class PendingLaunch
        {
            public readonly ProjectileLaunchAnimationStyle Style;
            /// <summary>
            /// The bool result is ignored when the batch is launched.
            /// </summary>
            public readonly Func<bool> Launch;

            public PendingLaunch(ProjectileLaunchAnimationStyle style, Func<bool> launch)
            {
                Style = style;
                Launch = launch;
            }
        }

        private void Awake()
        {
            ResolveReferences();
        }

        private void OnValidate()
        {
            // Multipliers are floored at 0.01 so the squashed or stretched scale never reaches
            // zero or flips sign.
            squashMultiplier.x = Mathf.Max(0.01f, squashMultiplier.x);
            squashMultiplier.y = Mathf.Max(0.01f, squashMultiplier.y);
            stretchMultiplier.x = Mathf.Max(0.01f, stretchMultiplier.x);
            stretchMultiplier.y = Mathf.Max(0.01f, stretchMultiplier.y);
            squashDuration = Mathf.Max(0.01f, squashDuration);
            stretchDuration = Mathf.Max(0.01f, stretchDuration);
            recoveryDuration = Mathf.Max(0.01f, recoveryDuration);

            if (scaleCurve == null || scaleCurve.length == 0)
            {
                scaleCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
            }

            ResolveReferences();
        }

        private void OnDisable()
        {
            // Stopping the coroutine drops any queued launches without invoking them, then returns
            // the visual to its rest scale.
            if (animationRoutine != null)
            {
                StopCoroutine(animationRoutine);
            }

            animationRoutine = null;
            pendingLaunches.Clear();
            RestoreScale();
        }

        public void Configure(
            Transform targetVisual,
            CharacterDirectionalBend targetBend = null)
        {
            // Resets the old visual before the swap. The running coroutine keeps going, and its
            // later tweens act on the new visual.
            if (animationRoutine != null && visual != targetVisual)
            {
                RestoreScale();
            }

            visual = targetVisual;
            bend = targetBend;
            // Null arguments fall back to automatic lookup, so passing null does not leave the
            // component without references.
            ResolveReferences();
        }

        public static ProjectileLaunchAnimationStyle ResolveStyle(ProjectileMovementMode movementMode)
        {
            // SkyDrop gets squash and stretch, GroundSpike gets squash only, and every other mode
            // uses the bend pulse with no pre-launch delay.
            switch (movementMode)
            {
                case ProjectileMovementMode.SkyDrop:
                    return ProjectileLaunchAnimationStyle.SquashStretch;
                case ProjectileMovementMode.GroundSpike:
                    return ProjectileLaunchAnimationStyle.Squash;
                default:
                    return ProjectileLaunchAnimationStyle.DefaultBend;
            }
        }

        public bool RequiresPrelaunchAnimation(ProjectileDefinition projectile)
        {
            // False in edit mode, while disabled, without a visual, or for modes that map to
            // DefaultBend.
            return Application.isPlaying && isActiveAndEnabled && visual != null
                && projectile != null && ResolveStyle(projectile.MovementMode) != ProjectileLaunchAnimationStyle.DefaultBend;
        }

        public bool TrySchedule(
            ProjectileDefinition projectile,
            Func<bool> launch,
            bool queueWhileAnimating)
        {
            // References are resolved first so a visual that can only be found now still counts.
            ResolveReferences();

            if (visual == null || launch == null || !RequiresPrelaunchAnimation(projectile))
            {
                return false;
            }

            // With queueWhileAnimating off, a busy animator rejects the request; on false the
            // caller has to launch by other means.
            if (!queueWhileAnimating && IsAnimating)
            {
                return false;
            }

            // An entry added while a cycle runs fires in that cycle if it matches the current
            // style and is part of the leading run when the launch point is reached; otherwise it
            // gets its own later cycle.
            pendingLaunches.Add(new PendingLaunch(ResolveStyle(projectile.MovementMode), launch));
            if (animationRoutine == null)
            {
                animationRoutine = StartCoroutine(PlayPendingLaunches());
            }

            return true;
        }

        public bool TryPlayPreview(ProjectileDefinition projectile, CharacterHealth bendTarget = null)
        {
            ResolveReferences();

            // A null projectile or a default-bend mode falls back to the bend component's
            // attack-pulse preview.
            if (projectile == null || ResolveStyle(projectile.MovementMode) == ProjectileLaunchAnimationStyle.DefaultBend)
            {
                return bend != null && bend.PlayAttackPulsePreview(bendTarget);
            }

            // A no-op launch plays only the animation, and it is rejected while another animation
            // is running.
            return TrySchedule(projectile, () => true, false);
        }

        public bool TryScheduleAuxiliaryAbility(Func<bool> activateAbility, bool queueWhileAnimating = false)
        {
            ResolveReferences();

            // Auxiliary abilities skip the projectile style check and always use squash plus
            // stretch.
            if (!Application.isPlaying || !isActiveAndEnabled || visual == null || activateAbility == null
                || (!queueWhileAnimating && IsAnimating))
            {
                return false;
            }

            pendingLaunches.Add(new PendingLaunch(ProjectileLaunchAnimationStyle.SquashStretch, activateAbility));
            if (animationRoutine == null)
            {
                animationRoutine = StartCoroutine(PlayPendingLaunches());
            }

            return true;
        }

        public bool TryPlayAuxiliaryPreview()
        {
            // Uses the default of not queueing, so a preview never waits behind a running
            // animation.
            return TryScheduleAuxiliaryAbility(() => true);
        }

        public void SuppressNextBendPulse()
        {
            bend?.SuppressNextAttackPulse();
        }

        public void CancelSuppressedBendPulse()
        {
            bend?.CancelSuppressedAttackPulse();
        }

        private IEnumerator PlayPendingLaunches()
        {
            while (pendingLaunches.Count > 0)
            {
                // The head entry's style decides whether this cycle includes the stretch phase.
                ProjectileLaunchAnimationStyle style = pendingLaunches[0].Style;
                // Recaptured each cycle. The previous cycle ended by tweening back to rest, so
                // this changes only if something else moved the scale in between.
                restScale = visual != null ? visual.localScale : Vector3.one;
                hasRestScale = visual != null;

                // Scales x and y relative to rest and keeps z. A rest of (1,1,1) with the default
                // multiplier gives (1.18,0.82,1).
                Vector3 squashScale = MultiplyPlanar(restScale, squashMultiplier);
                yield return TweenScale(restScale, squashScale, SquashDuration);

                if (style == ProjectileLaunchAnimationStyle.SquashStretch)
                {
                    Vector3 stretchScale = MultiplyPlanar(restScale, stretchMultiplier);
                    yield return TweenScale(squashScale, stretchScale, StretchDuration);
                }

                // Launches fire at peak deformation, before recovery begins.
                LaunchCurrentBatch(style);
                // Recovery starts from the actual current scale rather than the computed target.
                Vector3 fromScale = visual != null ? visual.localScale : restScale;
                yield return TweenScale(fromScale, restScale, RecoveryDuration);
                hasRestScale = false;
            }

            // Cleared so that the next schedule call starts a fresh coroutine; entries added
            // during recovery are caught by the loop check before this point.
            animationRoutine = null;
        }

        private void LaunchCurrentBatch(ProjectileLaunchAnimationStyle style)
        {
            int count = 0;
            // Counts the leading run of matching styles. For a queue of Squash, Squash,
            // SquashStretch, two entries fire now and the third waits for its own cycle.
            while (count < pendingLaunches.Count && pendingLaunches[count].Style == style)
            {
                count++;
            }

            for (int i = 0; i < count; i++)
            {
                // The count is fixed before invoking, so a callback that schedules again appends
                // after this batch and is not fired or removed here.
                pendingLaunches[i].Launch?.Invoke();
            }

            pendingLaunches.RemoveRange(0, count);
        }

        private IEnumerator TweenScale(Vector3 from, Vector3 to, float duration)
        {
            // Without a visual the tween ends immediately, so a cycle passes with no delay.
            if (visual == null)
            {
                yield break;
            }

            float resolvedDuration = Mathf.Max(0.01f, duration);
            float elapsed = 0f;
            while (elapsed < resolvedDuration)
            {
                if (visual == null)
                {
                    yield break;
                }

                // Elapsed time is capped at the duration, so the last frame evaluates the curve at
                // exactly 1.
                elapsed = Mathf.Min(elapsed + Mathf.Max(0f, Time.deltaTime), resolvedDuration);
                float normalized = elapsed / resolvedDuration;
                float curved = scaleCurve != null ? scaleCurve.Evaluate(normalized) : normalized;
                visual.localScale = Vector3.LerpUnclamped(from, to, curved);
                yield return null;
            }

            if (visual != null)
            {
                // Snaps to the exact target to remove any curve or rounding residue.
                visual.localScale = to;
            }
        }

        private void ResolveReferences()
        {
            // Looks for the bend on this object first, then on children including inactive ones.
            if (bend == null)
            {
                bend = GetComponent<CharacterDirectionalBend>();
                if (bend == null) bend = GetComponentInChildren<CharacterDirectionalBend>(true);
            }

            if (visual != null)
            {
                return;
            }

            // The visual is taken from the bend's renderer first, then from a child named
            // "Visual", then from any child SpriteRenderer.
            SpriteRenderer renderer = bend != null ? bend.TargetRenderer : null;
            if (renderer == null)
            {
                Transform fallback = transform.Find("Visual");
                if (fallback != null)
                {
                    renderer = fallback.GetComponent<SpriteRenderer>();
                }
            }

            if (renderer == null)
            {
                renderer = GetComponentInChildren<SpriteRenderer>(true);
            }

            if (renderer != null)
            {
                visual = renderer.transform;
            }
        }

        private void RestoreScale()
        {
            // Skipped when no cycle has captured a rest scale, so a visual that was never animated
            // keeps its scale.
            if (hasRestScale && visual != null)
            {
                visual.localScale = restScale;
            }

            hasRestScale = false;
        }

        private static Vector3 MultiplyPlanar(Vector3 value, Vector2 multiplier)
        {
            return new Vector3(value.x * multiplier.x, value.y * multiplier.y, value.z);
        }
    }
}
