/*
 * A UI drop target that offers a dragged inventory stack to the wishing well. References come from
 * Configure or, when missing, from lookups by type. On hover and drop, the icon, label and
 * background show whether the active drag comes from the hotbar, backpack or home-storage seeds
 * and whether the well accepts its item. A drop offers items one at a time until the well or the
 * drag stops it, then shows HUD feedback and, on success, reports a tutorial event.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Fenberio.Events;
using Fenberio.Inventory;
using Fenberio.Tutorials;

namespace Fenberio.UI
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Wishing Well Quick Drop Zone")]
    public sealed class WishingWellQuickDropZone : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IDropHandler
    {
        [SerializeField]
        private Image background;

        [SerializeField]
        private Image itemIcon;

        [SerializeField]
        private TMP_Text label;

        [SerializeField]
        private Color idleColor = Color.white;

        /// <summary>
        /// Background tint while hovering with a drag the well accepts.
        /// </summary>
        [SerializeField]
        private Color validColor = new Color(0.72f, 1f, 0.58f, 1f);

        /// <summary>
        /// Background tint while hovering with a drag the well refuses.
        /// </summary>
        [SerializeField]
        private Color invalidColor = new Color(1f, 0.55f, 0.45f, 1f);

        private CharacterInventory inventory;
        private HomeStorage homeStorage;
        private WishingWellOffering wishingWell;

        /// <summary>
        /// The well and storage may be omitted. Any reference still null is looked up by type on
        /// the next ResolveReferences.
        /// </summary>
        public void Configure(CharacterInventory playerInventory, WishingWellOffering well = null, HomeStorage storage = null)
        {
            inventory = playerInventory;
            wishingWell = well;
            homeStorage = storage;
            RefreshVisual(false);
        }

        private void OnEnable()
        {
            ResolveReferences();
            RefreshVisual(false);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            ResolveReferences();
            RefreshVisual(true);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            RefreshVisual(false);
        }

        public void OnDrop(PointerEventData eventData)
        {
            // The count of items accepted decides between the success and warning messages.
            int offered = OfferDraggedStack();
            if (offered > 0)
            {
                HudFeedback.Show($"已向祈愿井投入 {offered} 件物品", HudFeedbackTone.Success);
                // The tutorial target falls back to this zone's transform when no well is known.
                TutorialDialogueTargetEventBus.Report(
                    TutorialDialogueTargetType.AutoOfferToWellFromDrag,
                    wishingWell != null ? wishingWell.transform : transform);
            }
            else
            {
                HudFeedback.Show("当前拖拽物品无法投入祈愿井", HudFeedbackTone.Warning);
            }
            RefreshVisual(false);
            // Marks the pointer event as used once the drop has been handled here.
            eventData?.Use();
        }

        /// <summary>将当前活动拖拽堆叠一次性投入祈愿井。</summary>
        public int OfferDraggedStack()
        {
            ResolveReferences();
            if (inventory == null || wishingWell == null)
            {
                return 0;
            }

            int consumed = 0;
            // Each pass re-reads the active payload and checks the source and item again, then
            // passes TryOffer a callback that consumes one item from the drag. The loop ends at
            // the first failed check or offer.
            while (InventoryDragDropCoordinator.TryGetActivePayload(out InventorySlotDragPayload payload)
                   && IsSupportedSource(payload)
                   && wishingWell.CanOffer(payload.Item)
                   && wishingWell.TryOffer(payload.Item, () => InventoryDragDropCoordinator.TryConsumeOneActive(payload)))
            {
                consumed++;
            }

            return consumed;
        }

        private void ResolveReferences()
        {
            if (inventory == null)
            {
                inventory = FindObjectOfType<CharacterInventory>();
            }

            if (homeStorage == null)
            {
                // Passing true also finds a HomeStorage on an inactive object; the other two
                // lookups find only active ones.
                homeStorage = FindObjectOfType<HomeStorage>(true);
            }

            if (wishingWell == null)
            {
                wishingWell = FindObjectOfType<WishingWellOffering>();
            }
        }

        private bool CanAcceptCurrentDrag(out InventorySlotDragPayload payload)
        {
            // Assigned first because the && chain can return before TryGetActivePayload sets the
            // out value.
            payload = default;
            return inventory != null
                   && wishingWell != null
                   && InventoryDragDropCoordinator.TryGetActivePayload(out payload)
                   && IsSupportedSource(payload)
                   && wishingWell.CanOffer(payload.Item);
        }

        private bool IsSupportedSource(InventorySlotDragPayload payload)
        {
            if (payload.Source == null)
            {
                return false;
            }

            // Compares container identity, so only the player's own hotbar and backpack count,
            // plus the home storage seeds below.
            if (inventory != null && (ReferenceEquals(payload.Source, inventory.Hotbar) || ReferenceEquals(payload.Source, inventory.Backpack)))
            {
                return true;
            }

            return homeStorage != null && ReferenceEquals(payload.Source, homeStorage.Seeds);
        }

        private void RefreshVisual(bool pointerInside)
        {
            bool canDrop = CanAcceptCurrentDrag(out InventorySlotDragPayload payload);
            bool draggingSomething = InventoryDragDropCoordinator.IsDragging;

            if (itemIcon != null)
            {
                // An icon appears only while hovering with an acceptable drag; otherwise the image
                // is hidden.
                itemIcon.sprite = pointerInside && canDrop ? payload.Item.Icon : null;
                itemIcon.enabled = itemIcon.sprite != null;
            }

            if (label != null)
            {
                // Outside the zone the label is always the idle text. Inside, it shows release,
                // refuse or drag-here text, depending on whether a drag is active and acceptable.
                label.text = pointerInside
                    ? (canDrop ? "松开投入" : (draggingSomething ? "无法投入" : "拖到井里"))
                    : "垃圾井";
            }

            if (background != null)
            {
                background.color = pointerInside
                    ? (canDrop ? validColor : (draggingSomething ? invalidColor : idleColor))
                    : idleColor;
            }
        }
    }
}
