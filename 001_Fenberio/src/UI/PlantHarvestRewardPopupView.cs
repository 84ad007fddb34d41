/*
 * Drives a one-shot pop-in, hold, rise and fade animation for a harvest reward display, then
 * destroys its own GameObject. Missing references are filled from its own components and children,
 * on Awake, on Inspector edits and at the start of each Play. Play writes the icon, source text
 * and amount, then builds a single DOTween sequence that owns the transform scale, position and
 * canvas alpha until it finishes. Configure can set the references first, and ResolveReferences
 * then keeps any that are not null.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Fenberio.UI
{
    /// <summary>
    /// Bouncy DOTween lifecycle for one harvest reward pill.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Plant Harvest Reward Popup View")]
    public sealed class PlantHarvestRewardPopupView : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private Image sourceIcon;
        [SerializeField] private TMP_Text sourceLabel;
        [SerializeField] private TMP_Text amountLabel;
        [SerializeField] private CanvasGroup canvasGroup;

        [Header("Animation")]
        [SerializeField, Min(0.01f)] private float popDuration = 0.18f;
        [SerializeField, Min(0f)] private float holdDuration = 0.42f;
        [SerializeField, Min(0.01f)] private float fadeDuration = 0.52f;
        [SerializeField, Min(0f)] private float riseDistance = 0.45f;
        [SerializeField, Min(0.01f)] private float startScale = 0.72f;
        [SerializeField, Min(0.01f)] private float overshootScale = 1.12f;

        private Sequence sequence;
        private Vector3 authoredScale;

        public Image SourceIcon => sourceIcon;
        public TMP_Text SourceLabel => sourceLabel;
        public TMP_Text AmountLabel => amountLabel;
        public CanvasGroup CanvasGroup => canvasGroup;
        /// <summary>
        /// Length of the sequence without the start delay; the defaults give 0.18 + 0.42 + 0.52 =
        /// 1.12 seconds.
        /// </summary>
        public float TotalDuration => popDuration + holdDuration + fadeDuration;

        private void Awake()
        {
            ResolveReferences();
            // The scale at Awake is the base that Play pops from and settles back to.
            authoredScale = transform.localScale;
        }

        private void OnValidate()
        {
            // Applies the same floors as the Min attributes, so edits that bypass the attributes
            // cannot make a tween zero-length or a scale zero.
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
            sequence?.Kill();
        }

        /// <summary>
        /// Only assigns the references and does not validate them; a null here is searched for
        /// again on the next Play.
        /// </summary>
        public void Configure(
            Image authoredSourceIcon,
            TMP_Text authoredSourceLabel,
            TMP_Text authoredAmountLabel,
            CanvasGroup authoredCanvasGroup)
        {
            sourceIcon = authoredSourceIcon;
            sourceLabel = authoredSourceLabel;
            amountLabel = authoredAmountLabel;
            canvasGroup = authoredCanvasGroup;
        }

        public void Play(Sprite icon, string source, int amount, Color color, float delay = 0f)
        {
            ResolveReferences();
            // Without a fade target or an amount text the display cannot show, so it is removed at
            // once instead.
            if (canvasGroup == null || amountLabel == null)
            {
                Destroy(gameObject);
                return;
            }

            // Replaying restarts the animation rather than stacking a second sequence on the same
            // transform.
            sequence?.Kill();

            if (sourceIcon != null)
            {
                sourceIcon.sprite = icon;
                sourceIcon.enabled = icon != null;
            }

            if (sourceLabel != null)
            {
                sourceLabel.text = string.IsNullOrWhiteSpace(source) ? string.Empty : source.Trim();
                sourceLabel.color = color;
            }

            // Negative amounts are clamped, so -5 shows as "+0".
            amountLabel.text = $"+{Mathf.Max(0, amount)}";
            amountLabel.color = color;
            canvasGroup.alpha = 0f;

            // A zero scale here means Awake has not captured one yet, so the current scale becomes
            // the base.
            if (authoredScale == Vector3.zero)
            {
                authoredScale = transform.localScale;
            }

            Vector3 baseScale = authoredScale;
            // The rise target is fixed in world space from where the display sits now, before any
            // delay runs.
            Vector3 riseTarget = transform.position + Vector3.up * riseDistance;
            transform.localScale = baseScale * startScale;

            // With the default 0.18 s pop, 65% (about 0.117 s) overshoots to 1.12x while fading
            // in, and the remaining 0.063 s settles to the base scale. SetLink ties the sequence
            // to this GameObject, and completion destroys it.
            sequence = DOTween.Sequence()
                .SetDelay(Mathf.Max(0f, delay))
                .Append(transform.DOScale(baseScale * overshootScale, popDuration * 0.65f).SetEase(Ease.OutBack))
                .Join(canvasGroup.DOFade(1f, popDuration * 0.65f))
                .Append(transform.DOScale(baseScale, popDuration * 0.35f).SetEase(Ease.OutQuad))
                .AppendInterval(holdDuration)
                .Append(transform.DOMove(riseTarget, fadeDuration).SetEase(Ease.OutSine))
                .Join(canvasGroup.DOFade(0f, fadeDuration).SetEase(Ease.InQuad))
                .SetLink(gameObject)
                .OnComplete(() => Destroy(gameObject));
        }

        private void ResolveReferences()
        {
            if (canvasGroup == null)
            {
                canvasGroup = GetComponent<CanvasGroup>();
            }

            if (sourceIcon == null)
            {
                // Takes the first Image found, which can be one on this GameObject itself,
                // inactive ones included.
                sourceIcon = GetComponentInChildren<Image>(true);
            }

            if (amountLabel == null || sourceLabel == null)
            {
                TMP_Text[] labels = GetComponentsInChildren<TMP_Text>(true);
                for (int i = 0; i < labels.Length; i++)
                {
                    TMP_Text label = labels[i];
                    if (label == null)
                    {
                        continue;
                    }

                    // Labels match by exact GameObject name, and the first match wins; the else
                    // keeps one label from filling both fields.
                    if (amountLabel == null && label.name == "Amount")
                    {
                        amountLabel = label;
                    }
                    else if (sourceLabel == null && label.name == "Source")
                    {
                        sourceLabel = label;
                    }
                }
            }
        }
    }
}
