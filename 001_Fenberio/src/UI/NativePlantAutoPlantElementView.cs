/*
 * One cell of the native plant auto-plant grid: it shows a plant definition's mature-stage sprite
 * and an available count, dims itself when none are available, and opens plant details through
 * WorldHoverDetailsView. The grid calls Bind and SetAvailableCount, and Awake and OnValidate also
 * refresh the icon so it shows in the editor. Child references left empty in the inspector are
 * looked up by child name. Details open on right click in click mode or on pointer enter in hover
 * mode, and are hidden on exit and when the cell is disabled.
 */
using Fenberio.Farming;
using Fenberio.Tutorials;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Fenberio.UI
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Native Plant Auto Plant Element View")]
    public sealed class NativePlantAutoPlantElementView : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField] private PlantDefinition definition;
        [SerializeField] private Image plantIcon;
        [SerializeField] private TMP_Text availableCountLabel;

        private CanvasGroup canvasGroup;
        private int availableCount;

        public PlantDefinition Definition => definition;

        public void Bind()
        {
            ResolveReferences();
            RefreshIcon();
        }

        public void SetAvailableCount(int count, float unavailableAlpha)
        {
            ResolveReferences();
            // Negative counts clamp to 0, which the label shows as ×0.
            availableCount = Mathf.Max(0, count);
            if (availableCountLabel != null)
            {
                availableCountLabel.text = $"×{availableCount}";
            }
            if (canvasGroup != null)
            {
                // Example: a count of 0 with unavailableAlpha 0.42 gives alpha 0.42, while a count
                // of 3 gives 1. Raycasts and interaction stay on, so a dimmed cell still takes
                // clicks and hover.
                canvasGroup.alpha = availableCount > 0 ? 1f : Mathf.Clamp01(unavailableAlpha);
                canvasGroup.blocksRaycasts = true;
                canvasGroup.interactable = true;
            }
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // Details toggle only on right click, only in click mode, and only when the tutorial
            // allows secondary interaction.
            if (eventData == null ||
                eventData.button != PointerEventData.InputButton.Right ||
                WorldHoverDetailsView.UsesHoverInteraction ||
                !TutorialSecondaryInteractionGate.AllowsSecondaryInteraction ||
                definition == null)
            {
                return;
            }

            WorldHoverDetailsView.TogglePlantDefinition(definition, transform as RectTransform);
            eventData.Use();
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            // Hover is ignored for pointer ids claimed through TouchUIBlocker.
            if (!WorldHoverDetailsView.UsesHoverInteraction ||
                definition == null ||
                (eventData != null && TouchUIBlocker.IsClaimed(eventData.pointerId)))
            {
                return;
            }

            WorldHoverDetailsView.ShowPlantDefinitionDetails(definition, transform as RectTransform);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (WorldHoverDetailsView.UsesHoverInteraction)
            {
                WorldHoverDetailsView.HidePlantDefinitionDetails(transform as RectTransform);
            }
        }

        private void Awake()
        {
            ResolveReferences();
            RefreshIcon();
        }

        private void OnValidate()
        {
            ResolveReferences();
            RefreshIcon();
        }

        private void ResolveReferences()
        {
            if (plantIcon == null)
            {
                // The fallback looks up a child named PlantIcon; if that child is missing, the
                // field stays null.
                plantIcon = transform.Find("PlantIcon")?.GetComponent<Image>();
            }
            if (availableCountLabel == null)
            {
                availableCountLabel = transform.Find("AvailableCount")?.GetComponent<TMP_Text>();
            }
            if (canvasGroup == null)
            {
                canvasGroup = GetComponent<CanvasGroup>();
            }
        }

        private void RefreshIcon()
        {
            if (plantIcon == null)
            {
                return;
            }

            plantIcon.sprite = definition != null ? definition.GetStageSprite(PlantStage.Mature) : null;
            // The icon is hidden when there is no definition or no mature sprite.
            plantIcon.enabled = plantIcon.sprite != null;
        }

        private void OnDisable()
        {
            // Hides details on disable even outside hover mode, so a panel anchored to this cell
            // does not outlive it.
            WorldHoverDetailsView.HidePlantDefinitionDetails(transform as RectTransform);
        }
    }
}
