/*
 * Loops a DOTween sequence that scales the transform from a captured base scale to a tall shape
 * and then a wide shape, yoyoing forever as an idle bob. Play reads the current local scale as the
 * base. It first stops and restores any running sequence, so it never captures an already deformed
 * scale. Stop kills the sequence and can put the base scale back. Disabling and destroying both go
 * through Stop.
 */
using DG.Tweening;
using UnityEngine;

namespace Fenberio.Rendering
{
    [AddComponentMenu("Fenberio/Animation/Idle Squash Stretch")]
    [DisallowMultipleComponent]
    public sealed class IdleSquashStretch : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Start the idle animation whenever this component becomes enabled.")]
        private bool playOnEnable = true;
        [SerializeField]
        [Range(0f, 0.5f)]
        [Tooltip("Relative X/Y deformation. Tall uses X smaller and Y larger; wide does the opposite.")]
        private float deformation = 0.08f;
        [SerializeField]
        [Min(0.05f)]
        [Tooltip("Seconds spent moving from one squash/stretch state to the next.")]
        private float phaseDuration = 0.45f;
        [SerializeField]
        [Range(0f, 3f)]
        [Tooltip("Back-ease overshoot. Higher values make the idle motion feel more elastic.")]
        private float overshoot = 1.1f;
        [SerializeField]
        [Tooltip("Continue animating while Time.timeScale is zero.")]
        private bool ignoreTimeScale;
        [SerializeField]
        [Tooltip("Restore the scale captured when playback started after this component is disabled.")]
        private bool restoreScaleOnDisable = true;

        private Sequence sequence;
        private Vector3 baseScale;
        private bool hasBaseScale;

        public bool IsPlaying => sequence != null && sequence.IsActive() && sequence.IsPlaying();

        private void OnEnable()
        {
            if (playOnEnable)
            {
                Play();
            }
        }

        private void OnDisable()
        {
            Stop(restoreScaleOnDisable);
        }

        private void OnDestroy()
        {
            // On destroy the scale is left as it is rather than restored.
            Stop(restoreScale: false);
        }

        public void Play()
        {
            // Restoring before reading localScale makes the base the resting scale, not a
            // mid-animation one.
            Stop(restoreScale: true);

            baseScale = transform.localScale;
            hasBaseScale = true;
            // Example: deformation 0.08 on base (1,1,1) gives tall (0.92,1.08,1) and wide
            // (1.08,0.92,1). Z is never changed.
            var clampedDeformation = Mathf.Clamp(deformation, 0f, 0.5f);
            var duration = Mathf.Max(0.05f, phaseDuration);
            var tallScale = Vector3.Scale(baseScale, new Vector3(1f - clampedDeformation, 1f + clampedDeformation, 1f));
            var wideScale = Vector3.Scale(baseScale, new Vector3(1f + clampedDeformation, 1f - clampedDeformation, 1f));

            // Yoyo with -1 loops plays tall then wide, then back again, without end. OnKill clears
            // the field, so IsPlaying reads false after the sequence is killed elsewhere.
            sequence = DOTween.Sequence()
                .Append(transform.DOScale(tallScale, duration).SetEase(Ease.OutBack, overshoot))
                .Append(transform.DOScale(wideScale, duration).SetEase(Ease.InOutBack, overshoot))
                .SetLoops(-1, LoopType.Yoyo)
                .SetUpdate(ignoreTimeScale)
                .SetTarget(this)
                .OnKill(() => sequence = null);
        }

        public void Stop(bool restoreScale = true)
        {
            // Killing without completing leaves the transform at its mid-tween scale, which is why
            // the optional restore follows.
            sequence?.Kill(complete: false);
            sequence = null;
            if (restoreScale && hasBaseScale)
            {
                transform.localScale = baseScale;
            }
        }
    }
}
