/*
 * A world-space text popup that animates once with a DOTween sequence and then destroys itself.
 * Play sets text, color and rotation, scales up past the authored size while fading in, settles,
 * holds, then rises and fades out. Finish raises Completed just before destruction, and
 * TotalDuration matches the sequence length.
 */
using System;
using DG.Tweening;
using TMPro;
using UnityEngine;

namespace Fenberio.UI
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/World Effect Popup")]
    public sealed class WorldEffectPopup : MonoBehaviour
    {
        [Header("References")]
        [SerializeField]
        private TMP_Text label;

        [SerializeField]
        private CanvasGroup canvasGroup;

        [Header("Animation")]
        [SerializeField]
        [Min(0.01f)]
        private float popDuration = 0.16f;

        [SerializeField]
        [Min(0f)]
        private float holdDuration = 0.28f;

        [SerializeField]
        [Min(0.01f)]
        private float fadeDuration = 0.48f;

        [SerializeField]
        [Min(0f)]
        private float riseDistance = 0.55f;

        [SerializeField]
        [Min(0.01f)]
        private float startScale = 0.72f;

        [SerializeField]
        [Min(0.01f)]
        private float overshootScale = 1.12f;

        /// <summary>
        /// Kept so a repeated Play or destruction can kill the running sequence.
        /// </summary>
        private Sequence sequence;
        /// <summary>
        /// The prefab's own scale, used as the base that the pop animation scales from and returns
        /// to.
        /// </summary>
        private Vector3 authoredScale;

        public event Action<WorldEffectPopup> Completed;

        public TMP_Text Label => label;

        /// <summary>
        /// With the defaults, 0.16 + 0.28 + 0.48 = 0.92 s.
        /// </summary>
        public float TotalDuration => popDuration + holdDuration + fadeDuration;

        private void Awake()
        {
            ResolveReferences();
            authoredScale = transform.localScale;
        }

        private void OnValidate()
        {
            popDuration = Mathf.Max(0.01f, popDuration);
            holdDuration = Mathf.Max(0f, holdDuration);
            fadeDuration = Mathf.Max(0.01f, fadeDuration);
            riseDistance = Mathf.Max(0f, riseDistance);
            startScale = Mathf.Max(0.01f, startScale);
            overshootScale = Mathf.Max(0.01f, overshootScale);
            ResolveReferences();
        }

        private void OnDestroy()
        {
            // Stops the tween when the object is destroyed early.
            sequence?.Kill();
        }

        public void Play(string message, Color color, float localRotation = 0f)
        {
            ResolveReferences();
            if (label == null || canvasGroup == null)
            {
                return;
            }

            // Stops any earlier sequence so two tweens do not drive scale and alpha at once.
            sequence?.Kill();
            label.text = message ?? string.Empty;
            label.color = color;
            label.rectTransform.localRotation = Quaternion.Euler(0f, 0f, localRotation);

            canvasGroup.alpha = 0f;
            // A zero scale captured in Awake would leave every scaled step at zero, so the scale
            // is read again here.
            if (authoredScale == Vector3.zero)
            {
                authoredScale = transform.localScale;
            }

            Vector3 baseScale = authoredScale;
            transform.localScale = baseScale * startScale;
            // Fixed at start in world space, so the popup rises riseDistance straight up from
            // where Play was called.
            Vector3 endPosition = transform.position + Vector3.up * riseDistance;

            // The pop splits 65/35. With popDuration 0.16, it spends 0.104 s growing to overshoot
            // while fading in, then 0.056 s settling. SetLink kills the sequence if the GameObject
            // is destroyed.
            sequence = DOTween.Sequence()
                .Append(transform.DOScale(baseScale * overshootScale, popDuration * 0.65f).SetEase(Ease.OutBack))
                .Join(canvasGroup.DOFade(1f, popDuration * 0.65f))
                .Append(transform.DOScale(baseScale, popDuration * 0.35f).SetEase(Ease.OutQuad))
                .AppendInterval(holdDuration)
                .Append(transform.DOMove(endPosition, fadeDuration).SetEase(Ease.OutSine))
                .Join(canvasGroup.DOFade(0f, fadeDuration).SetEase(Ease.InQuad))
                .SetLink(gameObject)
                .OnComplete(Finish);
        }

        /// <summary>
        /// Completed fires before Destroy, so listeners still receive a live popup; Unity destroys
        /// it later in the frame.
        /// </summary>
        private void Finish()
        {
            sequence = null;
            Completed?.Invoke(this);
            Destroy(gameObject);
        }

        private void ResolveReferences()
        {
            if (label == null)
            {
                // Also searches inactive children, so a label that starts disabled is still found.
                label = GetComponentInChildren<TMP_Text>(true);
            }

            if (canvasGroup == null)
            {
                canvasGroup = GetComponent<CanvasGroup>();
            }
        }
    }
}
