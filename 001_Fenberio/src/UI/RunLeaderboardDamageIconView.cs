/*
 * Shows one damage source's icon on a leaderboard row and opens the page's shared damage tooltip
 * for it. Show stores the page, source and optional display name that later pointer events use,
 * and Hide clears them. In hover mode the tooltip follows the pointer entering and leaving;
 * otherwise a right click toggles it. If the icon is hidden or disabled while the tooltip is
 * anchored on it, the tooltip closes.
 */
using Fenberio.Gameplay;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Fenberio.UI
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Run Leaderboard Damage Icon View")]
    public sealed class RunLeaderboardDamageIconView :
        MonoBehaviour,
        IPointerEnterHandler,
        IPointerExitHandler,
        IPointerClickHandler
    {
        #region Fields

        [SerializeField]
        private Image iconImage;

        [SerializeField]
        private TMP_Text fallbackLabel;

        private RunLeaderboardPageView page;
        private LocalLeaderboardDamageSource source;
        private string displayNameOverride;

        #endregion

        #region Properties

        public Image IconImage => iconImage;

        public TMP_Text FallbackLabel => fallbackLabel;

        public LocalLeaderboardDamageSource Source => source;

        #endregion

        #region Public Methods

        public void Show(RunLeaderboardPageView valuePage,
            LocalLeaderboardDamageSource valueSource,
            string valueDisplayNameOverride = null)
        {
            page = valuePage;
            source = valueSource;
            displayNameOverride = valueDisplayNameOverride;
            if (source == null)
            {
                Hide();
                return;
            }

            gameObject.SetActive(true);
            Sprite icon = source.ResolveIcon();
            if (iconImage != null)
            {
                iconImage.sprite = icon;
                iconImage.enabled = true;
                // With no sprite, the image stays enabled but fully transparent and still takes
                // raycasts, so the pointer events keep working. The fallback label is shown only
                // in that case.
                iconImage.color = icon != null ? Color.white : new Color(1f, 1f, 1f, 0f);
                iconImage.raycastTarget = true;
            }

            if (fallbackLabel != null)
            {
                fallbackLabel.gameObject.SetActive(icon == null);
            }
        }

        public void Hide()
        {
            RectTransform rect = transform as RectTransform;
            // The tooltip check runs before page is cleared. SetActive(false) triggers OnDisable,
            // which could no longer reach the tooltip once page is null.
            if (page?.Tooltip != null && page.Tooltip.IsShowing(rect))
            {
                page.HideTooltip();
            }

            page = null;
            source = null;
            displayNameOverride = null;
            gameObject.SetActive(false);
        }

        public void ConfigureReferences(Image valueIconImage,
            TMP_Text valueFallbackLabel)
        {
            iconImage = valueIconImage;
            fallbackLabel = valueFallbackLabel;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Ignored when the pointer is claimed through TouchUIBlocker or when hover mode is off.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData)
        {
            if (eventData != null && TouchUIBlocker.IsClaimed(eventData.pointerId))
            {
                return;
            }
            if (!DetailsDisplayPreferences.UsesHover)
            {
                return;
            }

            page?.ShowTooltip(transform as RectTransform, source, displayNameOverride);
        }

        /// <summary>
        /// In hover mode, leaving closes the tooltip even if it is anchored elsewhere.
        /// </summary>
        public void OnPointerExit(PointerEventData eventData)
        {
            if (DetailsDisplayPreferences.UsesHover)
            {
                page?.HideTooltip();
            }
        }

        /// <summary>
        /// Only a right click in non-hover mode, with the tutorial gate allowing secondary
        /// interaction and Show already called with a source, toggles the tooltip on this icon.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            if (DetailsDisplayPreferences.UsesHover ||
                eventData == null ||
                eventData.button != PointerEventData.InputButton.Right ||
                !Fenberio.Tutorials.TutorialSecondaryInteractionGate
                    .AllowsSecondaryInteraction ||
                page == null ||
                source == null)
            {
                return;
            }

            RectTransform rect = transform as RectTransform;
            if (page.Tooltip != null && page.Tooltip.IsShowing(rect))
            {
                page.HideTooltip();
                return;
            }

            page.ShowTooltip(rect, source, displayNameOverride);
        }

        private void OnDisable()
        {
            RectTransform rect = transform as RectTransform;
            if (page?.Tooltip != null && page.Tooltip.IsShowing(rect))
            {
                page.HideTooltip();
            }
        }

        #endregion
    }
}
