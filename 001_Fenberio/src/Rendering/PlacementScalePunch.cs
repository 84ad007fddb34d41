/*
 * Gives a placed object a short elastic scale punch with DOTween. Play works on visualRoot, which
 * defaults to this transform. It first stops any running punch and restores the base scale, so
 * repeated placements do not compound. The static PlayOrDefault plays the first component found
 * under a placed root, or runs a tween with the default constants if there is none. CreateTween
 * derives the punch from the target's current scale and links the tween to the target GameObject
 * so it is killed when that object is destroyed.
 */
using DG.Tweening;
using UnityEngine;

namespace Fenberio.Rendering
{
    [AddComponentMenu("Fenberio/Rendering/Placement Scale Punch")]
    [DisallowMultipleComponent]
    public sealed class PlacementScalePunch : MonoBehaviour
    {
        /// <summary>
        /// These defaults seed the inspector fields and also drive the untracked PlayOrDefault
        /// fallback.
        /// </summary>
        private const float DefaultRelativeStrength = 0.14f;
        private const float DefaultDuration = 0.28f;
        private const int DefaultVibrato = 6;
        private const float DefaultElasticity = 0.7f;

        [SerializeField]
        [Tooltip("实际执行缩放弹跳的节点。留空时使用当前节点。")]
        private Transform visualRoot;
        [SerializeField]
        [Range(0f, 0.5f)]
        [Tooltip("相对于当前缩放的弹跳幅度。")]
        private float relativeStrength = DefaultRelativeStrength;
        [SerializeField]
        [Min(0.01f)]
        [Tooltip("缩放弹跳的持续时间。")]
        private float duration = DefaultDuration;
        [SerializeField]
        [Range(1, 20)]
        [Tooltip("缩放弹跳期间的振动次数。")]
        private int vibrato = DefaultVibrato;
        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("缩放弹跳的弹性。")]
        private float elasticity = DefaultElasticity;
        [SerializeField]
        [Tooltip("暂停游戏时是否仍然播放该效果。")]
        private bool ignoreTimeScale;

        private Tween tween;
        private Vector3 baseScale;
        /// <summary>
        /// The flag stops a restore from writing the zero vector before any scale has been
        /// captured.
        /// </summary>
        private bool hasBaseScale;

        private void Awake()
        {
            ResolveReferences();
            // Captured on Awake so a base scale exists before any Play.
            CaptureBaseScale();
        }

        private void OnDisable()
        {
            // Snaps back so a disabled object is not left at an intermediate punch scale.
            StopAndRestore();
        }

        private void OnDestroy()
        {
            // On destroy the tween is killed without restoring scale.
            tween?.Kill(complete: false);
            tween = null;
        }

        private void OnValidate()
        {
            // Re-applies the attribute ranges to values that arrive outside them.
            relativeStrength = Mathf.Clamp(relativeStrength, 0f, 0.5f);
            duration = Mathf.Max(0.01f, duration);
            vibrato = Mathf.Clamp(vibrato, 1, 20);
            elasticity = Mathf.Clamp01(elasticity);
            ResolveReferences();
        }

        public void Play()
        {
            ResolveReferences();
            if (visualRoot == null)
            {
                return;
            }

            // Restoring first makes the baseScale read next the resting scale, not a mid-punch
            // one.
            StopAndRestore();
            baseScale = visualRoot.localScale;
            hasBaseScale = true;
            tween = CreateTween(
                visualRoot,
                relativeStrength,
                duration,
                vibrato,
                elasticity,
                ignoreTimeScale)
                .SetTarget(this)
                .OnKill(() => tween = null);
        }

        /// <summary>
        /// Plays the first punch component found under the placed root. If none is
        /// present, a tween with the default settings provides the effect.
        /// </summary>
        public static void PlayOrDefault(Transform placedRoot)
        {
            if (placedRoot == null)
            {
                return;
            }

            // Passing true lets the search find components on inactive children too.
            var punch = placedRoot.GetComponentInChildren<PlacementScalePunch>(true);
            if (punch != null)
            {
                punch.Play();
                return;
            }

            // The fallback tween is not stored by any component. It uses scaled time and ends on
            // completion or when the root is destroyed.
            CreateTween(placedRoot, DefaultRelativeStrength, DefaultDuration, DefaultVibrato, DefaultElasticity, false);
        }

        private static Tween CreateTween(
            Transform target,
            float strength,
            float tweenDuration,
            int tweenVibrato,
            float tweenElasticity,
            bool useUnscaledTime)
        {
            // Example: scale (2,2,2) with strength 0.14 gives a punch of (0.28,0.28,0.28).
            // DOPunchScale oscillates around the start scale by up to that much and returns to it.
            var punch = target.localScale * Mathf.Max(0f, strength);
            return target
                .DOPunchScale(punch, Mathf.Max(0.01f, tweenDuration), Mathf.Max(1, tweenVibrato), Mathf.Clamp01(tweenElasticity))
                .SetUpdate(useUnscaledTime)
                .SetLink(target.gameObject, LinkBehaviour.KillOnDestroy);
        }

        private void ResolveReferences()
        {
            if (visualRoot == null)
            {
                visualRoot = transform;
            }
        }

        private void CaptureBaseScale()
        {
            if (visualRoot == null)
            {
                return;
            }

            baseScale = visualRoot.localScale;
            hasBaseScale = true;
        }

        private void StopAndRestore()
        {
            // Scale is restored only if a tween was active, so disabling a resting object keeps
            // any scale other code set since capture.
            var wasPlaying = tween != null && tween.IsActive();
            tween?.Kill(complete: false);
            tween = null;
            if (wasPlaying && hasBaseScale && visualRoot != null)
            {
                visualRoot.localScale = baseScale;
            }
        }
    }
}
