/*
 * Shows a small card with a damage source's name and damage next to a UI element, kept inside its
 * parent. Show writes the text, brings the card to the front, refreshes layout and then positions
 * the card over the anchor. Hide clears the anchor the card belongs to. Any change of the details
 * display mode closes the card.
 */
using System.Globalization;
using Fenberio.Gameplay;
using TMPro;
using UnityEngine;

namespace Fenberio.UI
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Run Damage Tooltip View")]
    public sealed class RunDamageTooltipView : MonoBehaviour
    {
        [SerializeField] private RectTransform tooltipRect;
        [SerializeField] private TMP_Text label;
        [SerializeField] private Vector2 offset = new Vector2(0f, 18f);
        [SerializeField] private float edgePadding = 8f;

        private RectTransform currentAnchor;

        public RectTransform TooltipRect => tooltipRect;
        public TMP_Text Label => label;
        public bool IsVisible => tooltipRect != null && tooltipRect.gameObject.activeSelf;

        public bool IsShowing(RectTransform anchor)
        {
            // True only while the card is visible and was opened for this exact anchor. Hide
            // clears the anchor, so this is false after any hide.
            return IsVisible && anchor != null && currentAnchor == anchor;
        }

        public void ConfigureReferences(RectTransform valueTooltipRect, TMP_Text valueLabel)
        {
            tooltipRect = valueTooltipRect;
            label = valueLabel;
            // Newly assigned references start hidden, with no anchor.
            Hide();
        }

        public void Show(
            RectTransform anchor,
            LocalLeaderboardDamageSource source,
            string displayNameOverride = null)
        {
            // If any of these is missing, Show does nothing and leaves the current card and anchor
            // as they were.
            if (tooltipRect == null || label == null || anchor == null || source == null)
            {
                return;
            }
            // A blank override falls back to the source's own name, and a non-blank one is
            // trimmed.
            string displayName = string.IsNullOrWhiteSpace(displayNameOverride)
                ? source.DisplayName
                : displayNameOverride.Trim();
            // Invariant culture keeps the decimal separator the same whatever the device locale.
            label.text = $"{displayName}\n伤害 {source.Damage.ToString("0.#", CultureInfo.InvariantCulture)}";
            currentAnchor = anchor;
            tooltipRect.gameObject.SetActive(true);
            tooltipRect.SetAsLastSibling();
            // Layout is refreshed after the new text so that the card's size is current before
            // PositionAt clamps with it.
            Canvas.ForceUpdateCanvases();
            PositionAt(anchor);
        }

        public void Hide()
        {
            currentAnchor = null;
            if (tooltipRect != null)
            {
                tooltipRect.gameObject.SetActive(false);
            }
        }

        private void PositionAt(RectTransform anchor)
        {
            RectTransform parent = tooltipRect.parent as RectTransform;
            if (parent == null)
            {
                return;
            }
            Vector3 worldCenter = anchor.TransformPoint(anchor.rect.center);
            Vector3 localCenter = parent.InverseTransformPoint(worldCenter);
            Vector2 position = new Vector2(localCenter.x, localCenter.y) + offset;
            Rect parentRect = parent.rect;
            Vector2 tooltipSize = tooltipRect.rect.size;
            Vector2 pivot = tooltipRect.pivot;
            // The bounds allow for the pivot. With the parent spanning -400 to 400, padding 8, a
            // 200-wide card and pivot 0.5, x is held between -292 and 292.
            float minX = parentRect.xMin + edgePadding + tooltipSize.x * pivot.x;
            float maxX = parentRect.xMax - edgePadding - tooltipSize.x * (1f - pivot.x);
            float minY = parentRect.yMin + edgePadding + tooltipSize.y * pivot.y;
            float maxY = parentRect.yMax - edgePadding - tooltipSize.y * (1f - pivot.y);
            // 卡片比父容器更宽/更高时保持原位置，避免 Clamp 因上界小于下界报错。
            if (maxX >= minX)
            {
                position.x = Mathf.Clamp(position.x, minX, maxX);
            }
            if (maxY >= minY)
            {
                position.y = Mathf.Clamp(position.y, minY, maxY);
            }
            tooltipRect.anchoredPosition = position;
        }

        private void OnEnable()
        {
            // The event is static, so each enable subscribes and OnDisable must unsubscribe to
            // stop the event holding on to this component.
            DetailsDisplayPreferences.ModeChanged += HandleDisplayModeChanged;
        }

        private void OnDisable()
        {
            DetailsDisplayPreferences.ModeChanged -= HandleDisplayModeChanged;
            Hide();
        }

        private void HandleDisplayModeChanged(DetailsDisplayMode mode)
        {
            Hide();
        }
    }
}
