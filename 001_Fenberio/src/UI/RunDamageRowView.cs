/*
 * Draws one bar in a damage breakdown. Show fills in the icon, name and colour, and stores the
 * bar's target fraction of the largest damage. PlayAnimation then grows the fill from empty to
 * that fraction at a fixed pixel speed, so Show must run first. Progress is drawn by moving the
 * fill's right anchor, and the value label counts up in step with the bar.
 */
using System.Collections;
using Fenberio.Gameplay;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Fenberio.UI
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Run Damage Row View")]
    public sealed class RunDamageRowView : MonoBehaviour
    {
        [SerializeField] private Image sourceIcon;
        [SerializeField] private TMP_Text sourceLabel;
        [SerializeField] private RectTransform barFill;
        [SerializeField] private Image barImage;
        [SerializeField] private TMP_Text valueLabel;

        /// <summary>
        /// Handle of the running growth coroutine, or null. Show, PlayAnimation and Hide use it to
        /// stop any running growth before they start over.
        /// </summary>
        private Coroutine animationRoutine;
        private float targetDamage;
        private float targetNormalized;
        private float pixelsPerSecond;

        public Image SourceIcon => sourceIcon;
        public TMP_Text SourceLabel => sourceLabel;
        public RectTransform BarFill => barFill;
        public Image BarImage => barImage;
        public TMP_Text ValueLabel => valueLabel;

        public void Show(RunDamageBreakdown row, float maximumDamage)
        {
            // Passes a speed of zero, so a later PlayAnimation jumps straight to the final length.
            Show(row, maximumDamage, Color.white, 0f);
        }

        public void Show(
            RunDamageBreakdown row,
            float maximumDamage,
            Color barColor,
            float growthPixelsPerSecond)
        {
            if (row == null)
            {
                Hide();
                return;
            }

            gameObject.SetActive(true);
            StopAnimation();
            // Resolving runs before the icon and colour are written, so a row with unassigned icon
            // or bar image fields still picks them up from its children.
            ResolveReferences();
            if (sourceIcon != null)
            {
                sourceIcon.sprite = row.Icon;
                sourceIcon.enabled = row.Icon != null;
            }
            if (sourceLabel != null)
            {
                sourceLabel.text = row.DisplayName;
            }
            if (barImage != null)
            {
                barImage.color = barColor;
            }
            targetDamage = Mathf.Max(0f, row.Damage);
            // Example: damage 50 against a maximum of 200 gives 0.25. A maximum of zero or less
            // gives an empty bar instead of dividing by zero.
            targetNormalized = maximumDamage > 0f ? Mathf.Clamp01(targetDamage / maximumDamage) : 0f;
            pixelsPerSecond = Mathf.Max(0f, growthPixelsPerSecond);
            // Play 期间保持空条；Edit 模式没有增长协程，直接显示最终值方便调整布局。
            SetProgress(Application.isPlaying ? 0f : targetNormalized);
        }

        public void PlayAnimation()
        {
            StopAnimation();
            // Edit mode, a zero speed or an empty target all skip the coroutine and draw the final
            // state at once.
            if (!Application.isPlaying || pixelsPerSecond <= 0f || targetNormalized <= 0f)
            {
                SetProgress(targetNormalized);
                return;
            }
            animationRoutine = StartCoroutine(AnimateDamage());
        }

        public void Hide()
        {
            StopAnimation();
            gameObject.SetActive(false);
        }

        public void ConfigureReferences(
            Image valueSourceIcon,
            TMP_Text valueSourceLabel,
            RectTransform valueBarFill,
            Image valueBarImage,
            TMP_Text valueValueLabel)
        {
            sourceIcon = valueSourceIcon;
            sourceLabel = valueSourceLabel;
            barFill = valueBarFill;
            barImage = valueBarImage;
            valueLabel = valueValueLabel;
        }

        private IEnumerator AnimateDamage()
        {
            // The fill's parent counts as the full-length track. Its width turns the pixel speed
            // into a fraction per second.
            RectTransform track = barFill != null ? barFill.parent as RectTransform : null;
            float trackWidth = track != null ? track.rect.width : 0f;
            if (trackWidth <= 0.01f && track != null)
            {
                // The rect width can still be zero before layout has run, so sizeDelta is tried as
                // a fallback.
                trackWidth = track.sizeDelta.x;
            }
            // Example: 360 pixels per second on a 300-pixel track gives 1.2 per second, so a 0.6
            // bar fills in 0.5 s. With no usable width, the bar fills the whole track in one
            // second.
            float normalizedSpeed = trackWidth > 0.01f
                ? pixelsPerSecond / trackWidth
                : 1f;

            float progress = 0f;
            while (progress < targetNormalized)
            {
                progress = Mathf.MoveTowards(
                    progress,
                    targetNormalized,
                    normalizedSpeed * Time.unscaledDeltaTime);
                SetProgress(progress);
                yield return null;
            }

            SetProgress(targetNormalized);
            animationRoutine = null;
        }

        private void SetProgress(float normalized)
        {
            // Clamping to the target keeps the bar from going past its own length, whatever
            // fraction is passed in.
            float clampedNormalized = Mathf.Clamp(normalized, 0f, targetNormalized);
            if (barFill != null)
            {
                // 条形动画只推进左右锚点，避免重建布局组件或触发额外布局计算。
                barFill.anchorMin = Vector2.zero;
                barFill.anchorMax = new Vector2(clampedNormalized, 1f);
                barFill.offsetMin = Vector2.zero;
                barFill.offsetMax = Vector2.zero;
            }
            if (valueLabel != null)
            {
                // The label scales with the bar: damage 50 at target 0.5 and current 0.25 shows
                // 25. A near-zero target shows the full damage, which avoids dividing by almost
                // zero.
                float displayedDamage = targetNormalized > 0.0001f
                    ? targetDamage * clampedNormalized / targetNormalized
                    : targetDamage;
                valueLabel.text = Mathf.Max(0f, displayedDamage).ToString("0.#");
            }
        }

        private void StopAnimation()
        {
            if (animationRoutine == null)
            {
                return;
            }
            StopCoroutine(animationRoutine);
            animationRoutine = null;
        }

        private void ResolveReferences()
        {
            if (sourceIcon == null)
            {
                // Falls back to a direct child named Icon when no icon was assigned.
                Transform icon = transform.Find("Icon");
                if (icon != null)
                {
                    sourceIcon = icon.GetComponent<Image>();
                }
            }
            if (barImage == null && barFill != null)
            {
                barImage = barFill.GetComponent<Image>();
            }
        }
    }
}
