/*
 * A single seed entry in the hybrid seed picker, filled by Configure with an item, an amount and a
 * click callback. A left click hands the item to that callback; a right click toggles the item's
 * details panel when hover mode is off, and entering or leaving the entry shows or hides it when
 * hover mode is on. Dragging publishes the item through the static PlantHybridSeedDragPayload.Item
 * and stops this entry's canvas group from blocking raycasts during the drag. Until Configure has
 * supplied an item, clicks and hovers do nothing.
 */
using System;
using Fenberio.Inventory;
using Fenberio.Tutorials;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Fenberio.UI
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Plant Hybrid Seed Option")]
    public sealed class PlantHybridSeedOptionView : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler,
        IPointerExitHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        [SerializeField] private Image icon;
        [SerializeField] private TMPro.TMP_Text nameLabel;
        [SerializeField] private TMPro.TMP_Text amountLabel;
        [SerializeField] private CanvasGroup canvasGroup;

        private ItemDefinition item;
        private Action<ItemDefinition> clicked;

        public void Configure(ItemDefinition value, int amount, Action<ItemDefinition> onClicked)
        {
            item = value;
            clicked = onClicked;
            if (icon != null)
            {
                icon.sprite = item != null ? item.Icon : null;
                // Hidden when there is no sprite, so the Image does not draw as a plain box.
                icon.enabled = icon.sprite != null;
            }

            if (nameLabel != null)
            {
                nameLabel.text = item != null ? item.DisplayName : "空";
            }

            if (amountLabel != null)
            {
                amountLabel.text = InventorySlotAmountFormatter.Format(item, amount);
            }
        }

        /// <summary>
        /// Only swaps references for views built in code; it does not refresh what they show, so
        /// call Configure afterwards.
        /// </summary>
        public void ConfigureReferences(Image valueIcon, TMPro.TMP_Text valueName, TMPro.TMP_Text valueAmount,
            CanvasGroup valueCanvasGroup)
        {
            icon = valueIcon;
            nameLabel = valueName;
            amountLabel = valueAmount;
            canvasGroup = valueCanvasGroup;
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // Nothing happens for an unconfigured entry or while the tutorial gate blocks
            // secondary interaction.
            if (eventData == null || item == null || !TutorialSecondaryInteractionGate.AllowsSecondaryInteraction)
            {
                return;
            }

            if (eventData.button == PointerEventData.InputButton.Left)
            {
                clicked?.Invoke(item);
                return;
            }

            // In hover mode the panel follows the pointer instead, so right clicks are ignored
            // there; Use marks the event as consumed.
            if (eventData.button == PointerEventData.InputButton.Right && !WorldHoverDetailsView.UsesHoverInteraction)
            {
                WorldHoverDetailsView.ToggleInventoryItem(item, transform as RectTransform);
                eventData.Use();
            }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            // A null eventData still shows the panel; otherwise a pointer id claimed by
            // TouchUIBlocker suppresses it.
            if (WorldHoverDetailsView.UsesHoverInteraction && item != null
                && (eventData == null || !TouchUIBlocker.IsClaimed(eventData.pointerId)))
            {
                WorldHoverDetailsView.ShowInventoryItem(item, transform as RectTransform);
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (WorldHoverDetailsView.UsesHoverInteraction)
            {
                WorldHoverDetailsView.HideInventoryItem(transform as RectTransform);
            }
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            if (!TutorialSecondaryInteractionGate.AllowsSecondaryInteraction)
            {
                return;
            }

            // The payload is shared static state: only one dragged seed exists at a time, and a
            // drop target reads it from there.
            PlantHybridSeedDragPayload.Item = item;
            if (canvasGroup != null)
            {
                canvasGroup.blocksRaycasts = false;
            }
        }

        /// <summary>
        /// Left empty on purpose: Unity's EventSystem only sends begin and end drag to an object
        /// that implements IDragHandler.
        /// </summary>
        public void OnDrag(PointerEventData eventData)
        {
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            // Clears the payload only while it still holds this entry's item, so a payload set by
            // another source survives.
            if (PlantHybridSeedDragPayload.Item == item)
            {
                PlantHybridSeedDragPayload.Item = null;
            }

            if (canvasGroup != null)
            {
                canvasGroup.blocksRaycasts = true;
            }
        }

        /// <summary>
        /// Keeps a details panel from staying anchored to an entry that is no longer shown.
        /// </summary>
        private void OnDisable()
        {
            WorldHoverDetailsView.HideInventoryItem(transform as RectTransform);
        }
    }
}
