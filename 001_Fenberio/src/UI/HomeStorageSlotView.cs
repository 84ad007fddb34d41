/*
 * Displays one container slot with icon, name and amount, and routes pointer input on it to the
 * shared drag-and-drop coordinator and the hover details view. Bind stores the container, index
 * and drop callback that later events read, while Configure only redraws from a stack. Left drags
 * start a move; a drop, or a right-press during a drag, asks the coordinator to place items here
 * and reports the commit through the callback; hover or right-click shows the item's details.
 */
using System;
using Fenberio.Inventory;
using Fenberio.Tutorials;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Fenberio.UI
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Home Storage Slot View")]
    public sealed class HomeStorageSlotView : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IDropHandler, IPointerDownHandler, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField] private Button button;
        [SerializeField] private Image icon;
        [SerializeField] private TMP_Text nameLabel;
        [SerializeField] private TMP_Text amountLabel;
        [SerializeField] private CanvasGroup canvasGroup;

        private InventoryContainer container;
        private int slotIndex;
        /// <summary>
        /// Called with the commit, the container and this slot's index after the coordinator
        /// accepts a drop here.
        /// </summary>
        private Action<InventoryDragCommit, InventoryContainer, int> dropped;
        /// <summary>
        /// Tracks whether the pointer is over the slot, so redraws and drag ends refresh hover
        /// details only then.
        /// </summary>
        private bool pointerInside;

        private void Awake()
        {
            // A CanvasGroup is added if missing because dragging toggles its blocksRaycasts.
            if (canvasGroup == null) canvasGroup = GetComponent<CanvasGroup>();
            if (canvasGroup == null) canvasGroup = gameObject.AddComponent<CanvasGroup>();
        }

        private void OnDisable()
        {
            // Clears hover state so details do not stay open for a hidden slot.
            pointerInside = false;
            HideHoverDetails();
        }

        public void Configure(int slotIndex, ItemStack stack, Action<int> clicked)
        {
            bool has = stack != null && !stack.IsEmpty;
            // The icon is disabled when there is no sprite, so an empty slot shows no blank image.
            if (icon != null) { icon.sprite = has ? stack.Item.Icon : null; icon.enabled = icon.sprite != null; }
            if (nameLabel != null) nameLabel.text = has ? stack.Item.DisplayName : "空";
            if (amountLabel != null) amountLabel.text = has ? InventorySlotAmountFormatter.Format(stack.Item, stack.Amount) : string.Empty;
            if (button != null)
            {
                button.interactable = has;
                // Old listeners are removed first so repeated Configure calls do not stack
                // handlers; an empty slot gets none.
                button.onClick.RemoveAllListeners();
                if (has) button.onClick.AddListener(() => clicked?.Invoke(slotIndex));
            }
            if (!has)
            {
                HideHoverDetails();
                return;
            }

            if (pointerInside && WorldHoverDetailsView.UsesHoverInteraction)
            {
                RefreshHoverDetails();
            }
        }

        public void Bind(InventoryContainer valueContainer, int index, Action<InventoryDragCommit, InventoryContainer, int> onDropped)
        {
            container = valueContainer;
            slotIndex = index;
            dropped = onDropped;
            // Passes no click callback, then forces the button interactable even for an empty
            // slot, overriding Configure.
            Configure(index, container?.GetSlot(index), null);
            if (button != null) button.interactable = true;
        }

        public void ConfigureReferences(Button valueButton, Image valueIcon, TMP_Text valueName, TMP_Text valueAmount)
        {
            button = valueButton;
            icon = valueIcon;
            nameLabel = valueName;
            amountLabel = valueAmount;
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            var source = container?.GetSlot(slotIndex);
            // Only a left-button drag from a non-empty slot starts; the coordinator may still
            // refuse.
            if (eventData.button != PointerEventData.InputButton.Left || source == null || source.IsEmpty) return;
            HideHoverDetails();
            if (!InventoryDragDropCoordinator.EnsureAvailable(transform as RectTransform)
                || !InventoryDragDropCoordinator.Begin(container, slotIndex, eventData)) return;
            // Turning off raycasts lets the pointer reach the slot underneath, which then receives
            // OnDrop.
            if (canvasGroup != null) canvasGroup.blocksRaycasts = false;
        }

        public void OnDrag(PointerEventData eventData)
        {
            InventoryDragDropCoordinator.UpdateDrag(eventData);
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            // A drop into the world takes priority; otherwise EndDrag closes the drag. Raycasts
            // are restored either way.
            if (!InventoryDragDropCoordinator.TryDropToWorld(eventData))
            {
                InventoryDragDropCoordinator.EndDrag();
            }
            if (canvasGroup != null) canvasGroup.blocksRaycasts = true;

            if (pointerInside && WorldHoverDetailsView.UsesHoverInteraction)
            {
                RefreshHoverDetails();
            }
        }

        public void OnDrop(PointerEventData eventData)
        {
            // The filter accepts any non-null item.
            if (InventoryDragDropCoordinator.TryDrop(container, slotIndex, item => item != null, out var commit))
                dropped?.Invoke(commit, container, slotIndex);
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            // A right-press during an active drag drops a single item here, if the tutorial allows
            // secondary interaction.
            if (eventData == null
                || eventData.button != PointerEventData.InputButton.Right
                || !TutorialSecondaryInteractionGate.AllowsSecondaryInteraction
                || !InventoryDragDropCoordinator.IsDragging)
            {
                return;
            }

            if (InventoryDragDropCoordinator.TryDropOne(container, slotIndex, item => item != null, out var commit))
            {
                dropped?.Invoke(commit, container, slotIndex);
                eventData.Use();
            }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            // A pointer claimed by TouchUIBlocker is ignored, leaving pointerInside false.
            if (eventData != null && TouchUIBlocker.IsClaimed(eventData.pointerId))
            {
                return;
            }

            pointerInside = true;
            if (WorldHoverDetailsView.UsesHoverInteraction)
            {
                RefreshHoverDetails();
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            pointerInside = false;
            if (WorldHoverDetailsView.UsesHoverInteraction)
            {
                HideHoverDetails();
            }
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // Right-click toggles the details panel only when hover interaction is off and no drag
            // is active.
            if (eventData == null
                || eventData.button != PointerEventData.InputButton.Right
                || WorldHoverDetailsView.UsesHoverInteraction
                || InventoryDragDropCoordinator.IsDragging
                || !TutorialSecondaryInteractionGate.AllowsSecondaryInteraction)
            {
                return;
            }

            var source = container?.GetSlot(slotIndex);
            if (source == null || source.IsEmpty)
            {
                return;
            }

            WorldHoverDetailsView.ToggleInventoryItem(source.Item, transform as RectTransform);
            eventData.Use();
        }

        private void RefreshHoverDetails()
        {
            var source = container?.GetSlot(slotIndex);
            if (source != null && !source.IsEmpty)
            {
                WorldHoverDetailsView.ShowInventoryItem(source.Item, transform as RectTransform);
            }
            else
            {
                HideHoverDetails();
            }
        }

        private void HideHoverDetails()
        {
            WorldHoverDetailsView.HideInventoryItem(transform as RectTransform);
        }
    }
}
