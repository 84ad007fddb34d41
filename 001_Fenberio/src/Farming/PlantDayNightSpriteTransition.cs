/*
 * Plays a card-flip transition on a plant sprite: it turns edge-on, the caller's callback swaps
 * the sprite at that moment, and it turns back, optionally with a squash punch of the scale.
 * Ensure adds or reuses one component per renderer and records the transform's rest scale and
 * rotation. Play builds a DOTween sequence, and completion, kill, cancel and disable all return
 * the transform to that rest pose. The yaw goes through a BillboardSprite when the renderer has
 * one, otherwise into the local rotation. When the animation is off or cannot run, the callback
 * runs at once.
 */
using System;
using DG.Tweening;
using Fenberio.Farming.Hybridization;
using Fenberio.World;
using UnityEngine;

namespace Fenberio.Farming
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Farming/Plant Day Night Sprite Transition")]
    public sealed class PlantDayNightSpriteTransition : MonoBehaviour
    {
        private SpriteRenderer targetRenderer;
        private BillboardSprite billboard;
        private Sequence sequence;
        /// <summary>
        /// Rest scale and rotation restored after each flip; captured again at the start of every
        /// Play after any earlier flip has been undone.
        /// </summary>
        private Vector3 restScale = Vector3.one;
        private Quaternion restLocalRotation = Quaternion.identity;
        private bool hasRestPose;
        /// <summary>
        /// Yaw offset in degrees driven by the tween: 0 to 90, jump to -90 at the swap, then back
        /// to 0.
        /// </summary>
        private float presentationYaw;

        public bool IsPlaying => sequence != null && sequence.IsActive() && sequence.IsPlaying();

        /// <summary>
        /// Repeated calls reuse the existing component and only point it at the renderer again.
        /// </summary>
        public static PlantDayNightSpriteTransition Ensure(SpriteRenderer renderer)
        {
            if (renderer == null)
            {
                return null;
            }

            PlantDayNightSpriteTransition controller =
                renderer.GetComponent<PlantDayNightSpriteTransition>();
            if (controller == null)
            {
                controller = renderer.gameObject.AddComponent<PlantDayNightSpriteTransition>();
            }

            controller.Initialize(renderer);
            return controller;
        }

        public void Initialize(SpriteRenderer renderer)
        {
            if (renderer == null)
            {
                return;
            }

            targetRenderer = renderer;
            billboard = renderer.GetComponent<BillboardSprite>();

            // The rest pose is captured only once here, so calling Initialize mid-flip does not
            // store a rotated or punched transform as the rest state.
            if (!hasRestPose)
            {
                CaptureRestPose();
            }
        }

        public void Play(
            PlantHybridizationSettings settings,
            Action switchSpriteAtEdge)
        {
            // With no callback there is nothing to swap, so even a running flip is left alone.
            if (switchSpriteAtEdge == null)
            {
                return;
            }

            if (settings == null ||
                !settings.UseAnimatedDayNightSpriteTransition ||
                !isActiveAndEnabled ||
                targetRenderer == null)
            {
                // Instant fallback; SetImmediate still cancels any flip in progress.
                SetImmediate(switchSpriteAtEdge);
                return;
            }

            // The old flip is killed and the pose restored first, so the captured rest pose is
            // never a mid-animation one.
            CancelAndRestore();
            CaptureRestPose();

            // Each half gets half the duration, e.g. 0.4 s gives 0.2 s to reach 90° and 0.2 s to
            // return.
            float half = settings.DayNightFlipDuration * 0.5f;
            Sequence nextSequence = DOTween.Sequence();
            sequence = nextSequence;
            // Destroying the GameObject kills the sequence with it.
            nextSequence.SetLink(gameObject, LinkBehaviour.KillOnDestroy);

            nextSequence.Append(DOTween.To(
                    () => presentationYaw,
                    ApplyPresentationYaw,
                    90f,
                    half)
                .SetEase(Ease.InSine));

            // At 90° the sprite is edge-on, which hides the swap; jumping to -90 makes the second
            // half open from the other edge instead of rewinding.
            nextSequence.AppendCallback(() =>
            {
                switchSpriteAtEdge();
                ApplyPresentationYaw(-90f);
            });

            nextSequence.Append(DOTween.To(
                    () => presentationYaw,
                    ApplyPresentationYaw,
                    0f,
                    half)
                .SetEase(Ease.OutSine));

            // The punch widens x and shrinks y by the same fraction of rest scale, e.g. rest
            // (1,1,1) with 0.2 gives (0.2,-0.2,0). Abs keeps the direction for mirrored sprites.
            // Inserted at time 0 it runs alongside the flip.
            if (settings.DayNightPunchScale > 0f)
            {
                float scale = settings.DayNightPunchScale;
                Vector3 punch = new Vector3(
                    Mathf.Abs(restScale.x) * scale,
                    -Mathf.Abs(restScale.y) * scale,
                    0f);
                nextSequence.Insert(
                    0f,
                    transform.DOPunchScale(
                        punch,
                        settings.DayNightPunchDuration,
                        settings.DayNightPunchVibrato,
                        settings.DayNightPunchElasticity));
            }

            // Both callbacks clear the field only if it still holds this sequence, so an older
            // sequence ending cannot null a newer one.
            nextSequence.OnComplete(() =>
            {
                if (sequence == nextSequence)
                {
                    sequence = null;
                }

                RestorePresentation();
            });
            nextSequence.OnKill(() =>
            {
                if (sequence == nextSequence)
                {
                    sequence = null;
                }

                RestorePresentation();
            });
        }

        public void SetImmediate(Action switchSprite)
        {
            CancelAndRestore();
            if (switchSprite != null)
            {
                switchSprite();
            }
        }

        public void CancelAndRestore()
        {
            // The field is cleared before Kill, so this sequence's OnKill finds it no longer owns
            // the field.
            Sequence activeSequence = sequence;
            sequence = null;
            if (activeSequence != null && activeSequence.IsActive())
            {
                activeSequence.Kill(false);
            }

            RestorePresentation();
        }

        private void CaptureRestPose()
        {
            restScale = transform.localScale;
            restLocalRotation = transform.localRotation;
            presentationYaw = 0f;
            hasRestPose = true;
        }

        /// <summary>
        /// Without a billboard the angle is applied over the stored rest rotation, not added to the
        /// current one.
        /// </summary>
        private void ApplyPresentationYaw(float angle)
        {
            presentationYaw = angle;
            if (billboard != null)
            {
                billboard.SetPresentationYaw(angle);
            }
            else if (hasRestPose)
            {
                transform.localRotation = restLocalRotation * Quaternion.Euler(0f, angle, 0f);
            }
        }

        /// <summary>
        /// Before a rest pose exists only the billboard yaw is reset; the transform is untouched.
        /// </summary>
        private void RestorePresentation()
        {
            presentationYaw = 0f;
            if (billboard != null)
            {
                billboard.SetPresentationYaw(0f);
            }
            else if (hasRestPose)
            {
                transform.localRotation = restLocalRotation;
            }

            if (hasRestPose)
            {
                transform.localScale = restScale;
            }
        }

        private void OnDisable()
        {
            CancelAndRestore();
        }

        /// <summary>
        /// Kill still fires the sequence's OnKill callback, which restores the pose.
        /// </summary>
        private void OnDestroy()
        {
            Sequence activeSequence = sequence;
            sequence = null;
            if (activeSequence != null && activeSequence.IsActive())
            {
                activeSequence.Kill(false);
            }
        }
    }
}
