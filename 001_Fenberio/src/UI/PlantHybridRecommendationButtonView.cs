/*
 * Drives one recommendation button. Bind stores a recommendation and a callback, fills the icon,
 * category, name and maximum-probability labels, and hides the object when the recommendation is
 * invalid. A click passes the stored recommendation to the callback and, for the Attack kind,
 * reports a tutorial target event. Hover shows world hover details unless the touch blocker has
 * claimed the pointer. The details are hidden on exit, disable, destroy and Clear. ShowPreview
 * writes raw display values and leaves the stored recommendation and callback as they were.
 */
using System;
using TMPro;
using Fenberio.Farming.Hybridization;
using Fenberio.Tutorials;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Fenberio.UI
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Plant Hybrid Recommendation Button View")]
    public sealed class PlantHybridRecommendationButtonView
        : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField]
        private Button button;

        [SerializeField]
        private Image plantIcon;

        [SerializeField]
        private TMP_Text categoryLabel;

        [SerializeField]
        private TMP_Text plantNameLabel;

        [SerializeField]
        private TMP_Text probabilityLabel;

        private PlantHybridRecommendation recommendation;
        private Action<PlantHybridRecommendation> onClicked;
        /// <summary>
        /// Lets Bind reopen the hover details when the content changes while the pointer is still
        /// over the button.
        /// </summary>
        private bool pointerInside;

        private void Awake()
        {
            button?.onClick.AddListener(HandleClick);
        }

        private void OnDestroy()
        {
            HideHoverDetails();
            button?.onClick.RemoveListener(HandleClick);
        }

        private void OnDisable()
        {
            pointerInside = false;
            HideHoverDetails();
        }

        /// <summary>
        /// In play mode, the HandleClick listener is moved from the old button to the new one, so
        /// the old button stops triggering it.
        /// </summary>
        public void ConfigureReferences(
            Button valueButton,
            Image valuePlantIcon,
            TMP_Text valueCategoryLabel,
            TMP_Text valuePlantNameLabel,
            TMP_Text valueProbabilityLabel)
        {
            if (
                button != null
                && Application.isPlaying
            )
            {
                button.onClick.RemoveListener(HandleClick);
            }

            button = valueButton;
            plantIcon = valuePlantIcon;
            categoryLabel = valueCategoryLabel;
            plantNameLabel = valuePlantNameLabel;
            probabilityLabel = valueProbabilityLabel;

            if (
                button != null
                && Application.isPlaying
            )
            {
                button.onClick.AddListener(HandleClick);
            }
        }

        public void Bind(
            PlantHybridRecommendation value,
            Action<PlantHybridRecommendation> clickHandler)
        {
            recommendation = value;
            onClicked = clickHandler;
            // The object's active state follows validity. An invalid value hides the button and
            // returns before any field is updated, so the old labels stay in place.
            gameObject.SetActive(value.IsValid);

            if (!value.IsValid)
            {
                return;
            }

            if (plantIcon != null)
            {
                plantIcon.sprite = value.Appearance.Sprite;
                plantIcon.enabled = plantIcon.sprite != null;
            }

            if (categoryLabel != null)
            {
                categoryLabel.text = GetCategoryLabel(value.Kind);
            }

            if (plantNameLabel != null)
            {
                plantNameLabel.text = value.Appearance.DisplayName;
            }

            if (probabilityLabel != null)
            {
                // P0 formats as a whole percent, so 0.375 shows as about 38%; the symbol and
                // spacing follow the current culture.
                probabilityLabel.text =
                    $"{value.MaximumProbability:P0}";
            }

            if (button != null)
            {
                button.interactable = true;
            }

            if (pointerInside)
            {
                ShowHoverDetails();
            }
        }

        public void ShowPreview(
            Sprite icon,
            string category,
            string plantName,
            string probability)
        {
            if (plantIcon != null)
            {
                plantIcon.sprite = icon;
                plantIcon.enabled = icon != null;
            }

            if (categoryLabel != null)
            {
                categoryLabel.text = category;
            }

            if (plantNameLabel != null)
            {
                plantNameLabel.text = plantName;
            }

            if (probabilityLabel != null)
            {
                probabilityLabel.text = probability;
            }

            gameObject.SetActive(true);
        }

        public void Clear()
        {
            HideHoverDetails();
            recommendation = default;
            onClicked = null;
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Copies the fields to locals before calling back, because the callback may rebind or
        /// clear this button; the tutorial check then uses the kind that was actually clicked.
        /// </summary>
        private void HandleClick()
        {
            PlantHybridRecommendation currentValue = recommendation;
            Action<PlantHybridRecommendation> callback = onClicked;
            if (!currentValue.IsValid || callback == null)
            {
                return;
            }

            callback(currentValue);
            if (currentValue.Kind == PlantHybridRecommendationKind.Attack)
            {
                TutorialDialogueTargetEventBus.Report(
                    TutorialDialogueTargetType.ClickHybridAttackRecommendation,
                    transform);
            }
        }

        /// <summary>
        /// Any kind other than Attack, Defense or Support falls through to the last label.
        /// </summary>
        private static string GetCategoryLabel(PlantHybridRecommendationKind kind)
        {
            switch (kind)
            {
                case PlantHybridRecommendationKind.Attack:
                    return "攻击推荐";
                case PlantHybridRecommendationKind.Defense:
                    return "防御推荐";
                case PlantHybridRecommendationKind.Support:
                    return "辅助推荐";
                default:
                    return "经济推荐";
            }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            // A pointer already claimed by the touch blocker neither shows details nor sets
            // pointerInside.
            if (eventData != null && TouchUIBlocker.IsClaimed(eventData.pointerId))
            {
                return;
            }

            pointerInside = true;
            ShowHoverDetails();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            pointerInside = false;
            HideHoverDetails();
        }

        /// <summary>
        /// Nothing is shown after Clear or for an invalid recommendation.
        /// </summary>
        private void ShowHoverDetails()
        {
            if (!recommendation.IsValid)
            {
                return;
            }

            WorldHoverDetailsView.ShowHybridAppearanceDetails(
                recommendation.Appearance,
                recommendation.Settings,
                transform as RectTransform);
        }

        private void HideHoverDetails()
        {
            WorldHoverDetailsView.HideHybridAppearanceDetails(transform as RectTransform);
        }
    }
}
