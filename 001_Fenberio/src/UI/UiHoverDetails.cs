/*
 * Shows this element's title and description in the shared details view. In hover mode they appear
 * on pointer enter and hide on pointer exit. Otherwise a right-click toggles them, when the
 * tutorial gate allows it.
 */
using Fenberio.Tutorials;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Fenberio.UI
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    [AddComponentMenu("Fenberio/UI/UI Hover Details")]
    public sealed class UiHoverDetails : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        [SerializeField] private string title;
        [SerializeField, TextArea(3, 10)] private string description;

        private RectTransform Anchor => transform as RectTransform;

        public string Title => title;
        public string Description => description;

        /// <summary>
        /// Null inputs are stored as empty strings.
        /// </summary>
        public void Configure(string valueTitle, string valueDescription)
        {
            title = valueTitle ?? string.Empty;
            description = valueDescription ?? string.Empty;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (!WorldHoverDetailsView.UsesHoverInteraction) return;
            // Pointers claimed by TouchUIBlocker don't open details.
            if (eventData != null && TouchUIBlocker.IsClaimed(eventData.pointerId)) return;
            WorldHoverDetailsView.ShowUiDetails(title, description, Anchor);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            // Exit hides the details only in hover mode; in click mode they stay open until
            // toggled or the element is disabled.
            if (WorldHoverDetailsView.UsesHoverInteraction) WorldHoverDetailsView.HideUiDetails(Anchor);
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // Only right-clicks toggle, and only when hover mode is off and the tutorial gate
            // allows it. Use() marks the event as consumed.
            if (eventData == null ||
                eventData.button != PointerEventData.InputButton.Right ||
                WorldHoverDetailsView.UsesHoverInteraction ||
                !TutorialSecondaryInteractionGate.AllowsSecondaryInteraction) return;
            WorldHoverDetailsView.ToggleUiDetails(title, description, Anchor);
            eventData.Use();
        }

        /// <summary>
        /// Hides regardless of mode, so a disabled element doesn't leave its details showing.
        /// </summary>
        private void OnDisable()
        {
            WorldHoverDetailsView.HideUiDetails(Anchor);
        }
    }
}
