/*
 * Draws one inventory or key-numbered slot: icon, name, amount, key hint, selection highlight,
 * native or hybrid seed badges, a role-tinted background, seed part icons and an optional water
 * gauge. It works in one of two modes. Bind wires the Toggle so turning it on reports the slot
 * index through a callback. BindInventorySlot detaches the Toggle and draws and accepts items for
 * a slot of an InventoryContainer, filtered by a predicate. Pointer and drag events go to the
 * static InventoryDragDropCoordinator, WorldHoverDetailsView and the tutorial gate. Child
 * references left empty in the inspector are looked up by child name in ResolveReferences, and a
 * DOTween sequence slides the hover mask and the seed badges in opposite directions while hovered.
 */
using System;
using DG.Tweening;
using Fenberio.Farming;
using Fenberio.Farming.Hybridization;
using Fenberio.Inventory;
using Fenberio.Tutorials;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Fenberio.UI
{
    /// <summary>
    /// Implements every drag, drop, down, click, enter and exit handler so the EventSystem routes
    /// all slot input here. The required Toggle is why the GetComponent&lt;Toggle&gt; fallbacks
    /// normally find one.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Toggle))]
    [AddComponentMenu("Fenberio/UI/Hotbar Slot View")]
    public sealed class HotbarSlotView : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IDropHandler, IPointerDownHandler, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField] private Toggle toggle;
        [SerializeField] private Image icon;
        [SerializeField] private TMPro.TMP_Text itemNameLabel;
        [SerializeField] private TMPro.TMP_Text amountLabel;
        [SerializeField] private TMPro.TMP_Text keyHintLabel;
        [SerializeField] private Graphic selectedHighlight;
        [SerializeField] private Image plantRoleBackground;
        [SerializeField] private Graphic nativePlantSeedIcon;
        [SerializeField] private Graphic hybridPlantSeedIcon;
        /// <summary>
        /// Slid by hoverMaskOffset while hovered. If unassigned, it is looked up as the child
        /// "Mask".
        /// </summary>
        [SerializeField] private RectTransform hoverMask;
        /// <summary>
        /// Added to the mask position and subtracted from the badge positions. With the mask
        /// resting at (0,0) and the native badge at (20,-4), hovering moves them to (8,8) and
        /// (12,-12).
        /// </summary>
        [SerializeField] private Vector2 hoverMaskOffset = new Vector2(8f, 8f);
        /// <summary>
        /// Clamped to at least 0.01 again when the tween is built, so a zero set from code still
        /// yields a valid tween.
        /// </summary>
        [SerializeField, Min(0.01f)] private float hoverMaskMoveDuration = 0.16f;
        [SerializeField] private Ease hoverMaskMoveEase = Ease.OutCubic;
        /// <summary>
        /// Kept only while it is a direct child of this slot. Otherwise ResolveReferences swaps it
        /// for the child "Empty", or null.
        /// </summary>
        [SerializeField] private GameObject emptyPlaceholder;
        [SerializeField] private PlantDetailPartIconGroup seedPartIcons;
        [SerializeField] private GameObject waterLevelRoot;
        /// <summary>
        /// Its top anchor is set to the normalized water level in SetWaterLevel.
        /// </summary>
        [SerializeField] private Image waterLevelFill;

        /// <summary>
        /// Both bind methods clamp this to zero or more. It is the index passed to the container
        /// and to every callback.
        /// </summary>
        private int slotIndex;
        /// <summary>
        /// Called with slotIndex when the Toggle turns on. BindInventorySlot sets it to null, so
        /// inventory slots never report selection.
        /// </summary>
        private Action<int> selected;
        private InventoryContainer container;
        /// <summary>
        /// Handed to the coordinator on drops, which decides whether the dragged item fits here.
        /// Bind sets it to null.
        /// </summary>
        private Predicate<ItemDefinition> dropFilter;
        private Action<InventoryDragCommit, int> dropped;
        /// <summary>
        /// Each bind method sets at most one of quickDeposit and quickWithdraw and clears the
        /// other. OnPointerDown prefers quickDeposit when both are set.
        /// </summary>
        private Action<int> quickDeposit;
        private Action<int> quickWithdraw;
        /// <summary>
        /// Item whose details and badges show while the bound slot is empty. It is cleared by both
        /// bind methods, BindInventory, SetContent and ClearContent.
        /// </summary>
        private ItemDefinition hoverItemOverride;
        /// <summary>
        /// Tracks whether the pointer is over the slot, so content changes and drag ends can
        /// refresh the hover details in place.
        /// </summary>
        private bool pointerInside;
        /// <summary>
        /// Set the first time a background image is resolved. authoredPlantRoleBackgroundSprite
        /// keeps that first sprite as the fallback when a role style has no sprite of its own.
        /// </summary>
        private bool plantRoleBackgroundDefaultsCaptured;
        private Sprite authoredPlantRoleBackgroundSprite;
        /// <summary>
        /// Rest positions are captured once. Hover targets are always rest plus or minus the
        /// offset, so repeated enter and exit cannot drift.
        /// </summary>
        private bool hoverRestPositionsCaptured;
        private Vector2 hoverMaskRestPosition;
        private Vector2 nativePlantSeedIconRestPosition;
        private Vector2 hybridPlantSeedIconRestPosition;
        /// <summary>
        /// The running hover sequence, or null. It is cleared when the sequence completes or is
        /// stopped.
        /// </summary>
        private Tween hoverMaskTween;

        public Toggle Toggle => toggle;

        public int SlotIndex => slotIndex;

        public InventoryContainer BoundContainer => container;

        /// <summary>
        /// Null if this object has no RectTransform, since it uses an `as` cast.
        /// </summary>
        public RectTransform RectTransform => transform as RectTransform;

        /// <summary>
        /// These getters run ResolveReferences first, so callers get child lookups even before
        /// Awake has run.
        /// </summary>
        public PlantDetailPartIconGroup SeedPartIcons
        {
            get
            {
                ResolveReferences();
                return seedPartIcons;
            }
        }

        public Image PlantRoleBackground
        {
            get
            {
                ResolveReferences();
                return plantRoleBackground;
            }
        }

        public Graphic NativePlantSeedIcon
        {
            get
            {
                ResolveReferences();
                return nativePlantSeedIcon;
            }
        }

        public Graphic HybridPlantSeedIcon
        {
            get
            {
                ResolveReferences();
                return hybridPlantSeedIcon;
            }
        }

        public GameObject EmptyPlaceholder => emptyPlaceholder;

        /// <summary>
        /// True only when the six core references are set. The plant, mask, water and placeholder
        /// parts are not checked.
        /// </summary>
        public bool IsAuthored =>
            toggle != null
            && icon != null
            && itemNameLabel != null
            && amountLabel != null
            && keyHintLabel != null
            && selectedHighlight != null;

        /// <summary>
        /// References must be resolved before rest positions are captured, because capture reads
        /// the mask and badge transforms. ClearContent then starts the slot empty with its
        /// placeholder shown.
        /// </summary>
        private void Awake()
        {
            ResolveReferences();
            CaptureHoverRestPositions();
            ClearContent();
        }

        private void OnValidate()
        {
            ResolveReferences();
        }

        /// <summary>
        /// Kills the tween without completing it, so nothing snaps on teardown, and removes the
        /// listener that Bind added.
        /// </summary>
        private void OnDestroy()
        {
            StopHoverMaskTween(complete: false);
            HideHoverDetails();
            if (toggle != null)
            {
                toggle.onValueChanged.RemoveListener(HandleValueChanged);
            }
        }

        /// <summary>
        /// Tweens are not started while inactive, so the mask snaps straight to rest. pointerInside
        /// is reset so a later content change does not reopen details for this slot.
        /// </summary>
        private void OnDisable()
        {
            pointerInside = false;
            RestoreHoverMaskImmediate();
            HideHoverDetails();
        }

        /// <summary>
        /// Selection mode: clears the drop, withdraw and override state left by an earlier
        /// inventory bind. With no Toggle it returns early and skips the group, the listener and
        /// the key hint.
        /// </summary>
        public void Bind(int index, ToggleGroup group, Action<int> selectionChanged, Action<int> quickDeposit = null)
        {
            slotIndex = Mathf.Max(0, index);
            selected = selectionChanged;
            hoverItemOverride = null;
            dropFilter = null;
            dropped = null;
            this.quickDeposit = quickDeposit;
            quickWithdraw = null;
            if (toggle == null)
            {
                toggle = GetComponent<Toggle>();
            }

            if (toggle == null)
            {
                return;
            }

            // Removing before adding keeps a rebind from registering HandleValueChanged twice.
            toggle.onValueChanged.RemoveListener(HandleValueChanged);
            toggle.group = group;
            toggle.onValueChanged.AddListener(HandleValueChanged);

            if (keyHintLabel != null)
            {
                keyHintLabel.gameObject.SetActive(true);
                // Index 0 shows "1", index 8 shows "9" and index 9 shows "0", matching a number
                // row. Index 10 would show "11".
                keyHintLabel.text = slotIndex == 9 ? "0" : (slotIndex + 1).ToString();
            }
        }

        /// <summary>
        /// Swaps the container only. It neither redraws the slot nor changes mode or callbacks.
        /// </summary>
        public void BindInventory(InventoryContainer value)
        {
            container = value;
            hoverItemOverride = null;
        }

        /// <summary>
        /// Inventory mode: no selection callback, no key hint and no highlight. Drops are checked
        /// with acceptedItem and reported through onDropped.
        /// </summary>
        public void BindInventorySlot(
            int index,
            InventoryContainer value,
            Predicate<ItemDefinition> acceptedItem,
            Action<InventoryDragCommit, int> onDropped = null,
            Action<int> quickWithdraw = null)
        {
            slotIndex = Mathf.Max(0, index);
            container = value;
            hoverItemOverride = null;
            selected = null;
            dropFilter = acceptedItem;
            dropped = onDropped;
            quickDeposit = null;
            this.quickWithdraw = quickWithdraw;
            if (toggle == null)
            {
                toggle = GetComponent<Toggle>();
            }

            if (toggle != null)
            {
                // Without the listener, SetIsOnWithoutNotify and later Toggle changes no longer
                // reach HandleValueChanged.
                toggle.onValueChanged.RemoveListener(HandleValueChanged);
                toggle.group = null;
                toggle.SetIsOnWithoutNotify(false);
            }

            if (selectedHighlight != null)
            {
                selectedHighlight.gameObject.SetActive(false);
            }

            if (keyHintLabel != null)
            {
                keyHintLabel.text = string.Empty;
                keyHintLabel.gameObject.SetActive(false);
            }

            // A null container yields a null stack, which SetContent draws as empty.
            SetContent(container?.GetSlot(slotIndex));
        }

        /// <summary>
        /// Draws a stack, or the empty state when the stack is null or empty.
        /// </summary>
        public void SetContent(ItemStack stack)
        {
            hoverItemOverride = null;
            SetWaterLevel(0f, false);
            bool hasStack = stack != null && !stack.IsEmpty;
            // SetDisplay hides the badges, the role background and the part icons, so the three
            // calls after it must stay after it or they would be undone.
            SetDisplay(
                hasStack ? stack.Item.Icon : null,
                hasStack ? stack.Item.DisplayName : string.Empty,
                hasStack ? InventorySlotAmountFormatter.Format(stack.Item, stack.Amount) : string.Empty);
            SetPlantSeedTypeIcons(hasStack ? stack.Item : null);
            SetPlantRoleBackground(hasStack ? stack.Item : null);
            SetSeedPartIcons(hasStack ? stack.Item : null);

            if (!hasStack)
            {
                HideHoverDetails();
                return;
            }

            // Refreshes an open hover panel only if the pointer is over the slot and details
            // follow hover rather than clicks.
            if (pointerInside && WorldHoverDetailsView.UsesHoverInteraction)
            {
                RefreshHoverDetails();
            }
        }

        /// <summary>
        /// Low-level draw used by SetContent and RepairBoundContentVisual. It always clears plant
        /// decorations, so callers that want them must set them afterwards.
        /// </summary>
        public void SetDisplay(Sprite sprite, string itemName, string amount)
        {
            ResolveReferences();
            HidePlantSeedTypeIcons();
            HidePlantRoleBackground();
            ClearSeedPartIcons();
            // Any sprite, name or amount counts as content and hides the empty placeholder. All
            // three null or empty shows it.
            bool hasContent =
                sprite != null
                || !string.IsNullOrEmpty(itemName)
                || !string.IsNullOrEmpty(amount);
            if (icon != null)
            {
                if (!icon.gameObject.activeSelf)
                {
                    icon.gameObject.SetActive(true);
                }

                icon.sprite = sprite;
                // Sets overrideSprite as well as sprite, so an override left from earlier cannot
                // hide the new sprite.
                icon.overrideSprite = sprite;
                icon.enabled = sprite != null;
                if (sprite != null)
                {
                    Color color = icon.color;
                    // Raises a fully transparent color and renderer alpha back to opaque, so an
                    // icon faded out earlier shows again. SetAllDirty forces the graphic to
                    // rebuild.
                    if (color.a <= 0f)
                    {
                        color.a = 1f;
                    }

                    icon.color = color;
                    icon.canvasRenderer.SetAlpha(1f);
                    icon.SetAllDirty();
                }
            }

            if (itemNameLabel != null)
            {
                itemNameLabel.text = itemName ?? string.Empty;
            }

            if (amountLabel != null)
            {
                amountLabel.text = amount ?? string.Empty;
            }

            SetEmptyPlaceholderVisible(!hasContent);
        }

        /// <summary>
        /// Like an empty SetDisplay, but it also hides the water gauge and the hover details. The
        /// icon object stays active with only the Image disabled.
        /// </summary>
        public void ClearContent()
        {
            hoverItemOverride = null;
            SetWaterLevel(0f, false);
            HidePlantSeedTypeIcons();
            HidePlantRoleBackground();
            ClearSeedPartIcons();
            if (icon != null)
            {
                icon.sprite = null;
                icon.overrideSprite = null;
                icon.enabled = false;
                if (!icon.gameObject.activeSelf)
                {
                    icon.gameObject.SetActive(true);
                }
            }

            if (itemNameLabel != null)
            {
                itemNameLabel.text = string.Empty;
            }

            if (amountLabel != null)
            {
                amountLabel.text = string.Empty;
            }

            SetEmptyPlaceholderVisible(true);
            HideHoverDetails();
        }

        /// <summary>
        /// Passing visible creates the gauge if it is missing. Hiding never creates one. With
        /// normalized 0.4 the fill's top anchor is 0.4, so it covers the bottom 40% of the strip,
        /// inset 1 px on each side. Values outside 0..1 are clamped.
        /// </summary>
        public void SetWaterLevel(float normalized, bool visible)
        {
            if (visible)
            {
                EnsureWaterLevelVisual();
            }

            if (waterLevelRoot == null)
            {
                return;
            }

            waterLevelRoot.SetActive(visible);
            if (!visible || waterLevelFill == null)
            {
                return;
            }

            RectTransform fillRect = waterLevelFill.rectTransform;
            fillRect.anchorMin = Vector2.zero;
            fillRect.anchorMax = new Vector2(1f, Mathf.Clamp01(normalized));
            fillRect.offsetMin = new Vector2(1f, 1f);
            fillRect.offsetMax = new Vector2(-1f, -1f);
        }

        /// <summary>
        /// Changes the badges, background and part icons, but not the icon or labels. If the bound
        /// slot holds an item, the next details refresh restores the decorations from that item.
        /// </summary>
        public void SetHoverItem(ItemDefinition item)
        {
            hoverItemOverride = item;
            SetPlantSeedTypeIcons(item);
            SetPlantRoleBackground(item);
            SetSeedPartIcons(item);
            if (pointerInside && WorldHoverDetailsView.UsesHoverInteraction)
            {
                RefreshHoverDetails();
            }
        }

        /// <summary>
        /// Shows part icons for a preview and hides the badges and background. All three parts are
        /// required; if any is missing the group is cleared.
        /// </summary>
        public void SetPreviewSeedPartIcons(
            PlantHybridPartAsset head,
            PlantHybridPartAsset body,
            PlantHybridPartAsset root,
            PlantAbilityRangeConfiguration range)
        {
            ResolveReferences();
            HidePlantSeedTypeIcons();
            HidePlantRoleBackground();
            if (seedPartIcons == null)
            {
                return;
            }

            if (head == null || body == null || root == null)
            {
                seedPartIcons.Clear();
                return;
            }

            seedPartIcons.Show(head, body, root, range);
        }

        /// <summary>
        /// Sets the Toggle without notifying, so the selection callback does not fire. The
        /// highlight is synced here by hand.
        /// </summary>
        public void SetSelected(bool value)
        {
            if (toggle != null)
            {
                toggle.SetIsOnWithoutNotify(value);
            }

            if (selectedHighlight != null)
            {
                selectedHighlight.gameObject.SetActive(value);
            }
        }

        /// <summary>
        /// The callback fires only on turning on. A ToggleGroup turning this slot off only hides
        /// the highlight.
        /// </summary>
        private void HandleValueChanged(bool value)
        {
            if (selectedHighlight != null)
            {
                selectedHighlight.gameObject.SetActive(value);
            }

            if (!value)
            {
                return;
            }

            selected?.Invoke(slotIndex);
        }

        /// <summary>
        /// Starts a drag only for an interactable slot, the left button and a non-empty stack.
        /// Details are hidden before the coordinator's availability check, so they are hidden even
        /// if the drag cannot start.
        /// </summary>
        public void OnBeginDrag(PointerEventData eventData)
        {
            if (toggle != null && !toggle.interactable)
            {
                return;
            }

            ItemStack stack = container?.GetSlot(slotIndex);
            if (eventData.button != PointerEventData.InputButton.Left || stack == null || stack.IsEmpty)
            {
                return;
            }

            HideHoverDetails();
            if (!InventoryDragDropCoordinator.EnsureAvailable(RectTransform))
            {
                return;
            }

            InventoryDragDropCoordinator.Begin(container, slotIndex, eventData);
        }

        /// <summary>
        /// Forwarded unconditionally. The coordinator ignores this when it has no drag in progress.
        /// </summary>
        public void OnDrag(PointerEventData eventData)
        {
            InventoryDragDropCoordinator.UpdateDrag(eventData);
        }

        /// <summary>
        /// A drop into the world takes priority. Otherwise the drag is ended as a plain drag end.
        /// Details hidden at drag start are restored if the pointer is still here.
        /// </summary>
        public void OnEndDrag(PointerEventData eventData)
        {
            if (!InventoryDragDropCoordinator.TryDropToWorld(eventData))
            {
                InventoryDragDropCoordinator.EndDrag();
            }

            if (pointerInside && WorldHoverDetailsView.UsesHoverInteraction)
            {
                RefreshHoverDetails();
            }
        }

        /// <summary>
        /// Runs on the receiving slot. dropped fires only when the coordinator commits, and it gets
        /// this slot's index, not the source slot's.
        /// </summary>
        public void OnDrop(PointerEventData eventData)
        {
            if (toggle != null && !toggle.interactable)
            {
                return;
            }

            if (InventoryDragDropCoordinator.TryDrop(container, slotIndex, dropFilter, out InventoryDragCommit dropCommit))
            {
                dropped?.Invoke(dropCommit, slotIndex);
            }
        }

        /// <summary>
        /// Right press during a drag drops a single item here, and the event is consumed only when
        /// that succeeds. Left press with shift, or a double tap on mobile, quick-transfers. The
        /// tutorial gate can block both.
        /// </summary>
        public void OnPointerDown(PointerEventData eventData)
        {
            if (eventData == null)
            {
                return;
            }

            if (toggle != null && !toggle.interactable)
            {
                return;
            }

            if (eventData.button == PointerEventData.InputButton.Right && InventoryDragDropCoordinator.IsDragging)
            {
                if (!TutorialSecondaryInteractionGate.AllowsSecondaryInteraction)
                {
                    return;
                }

                if (InventoryDragDropCoordinator.TryDropOne(container, slotIndex, dropFilter, out InventoryDragCommit dropCommit))
                {
                    dropped?.Invoke(dropCommit, slotIndex);
                    eventData.Use();
                }

                return;
            }

            if (eventData.button == PointerEventData.InputButton.Left && ShouldQuickTransfer(eventData))
            {
                if (!TutorialSecondaryInteractionGate.AllowsSecondaryInteraction)
                {
                    return;
                }

                if (quickDeposit != null)
                {
                    quickDeposit(slotIndex);
                }
                else
                {
                    quickWithdraw?.Invoke(slotIndex);
                }
            }
        }

        /// <summary>
        /// Click-to-open details path. It acts only on an interactable slot, the right button, no
        /// drag in progress, tutorial permission, and only when details do not follow hover.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData == null
                || eventData.button != PointerEventData.InputButton.Right
                || WorldHoverDetailsView.UsesHoverInteraction
                || InventoryDragDropCoordinator.IsDragging
                || !TutorialSecondaryInteractionGate.AllowsSecondaryInteraction
                || (toggle != null && !toggle.interactable))
            {
                return;
            }

            ItemDefinition item = ResolveDetailsItem();
            if (item == null)
            {
                HideHoverDetails();
                return;
            }

            WorldHoverDetailsView.ToggleInventoryItem(item, RectTransform);
            eventData.Use();
        }

        /// <summary>
        /// Reads shift through the legacy Input class. On mobile a clickCount of two or more also
        /// counts.
        /// </summary>
        private bool ShouldQuickTransfer(PointerEventData eventData)
        {
            if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
            {
                return true;
            }

            if (Application.isMobilePlatform && eventData.clickCount >= 2)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// A pointer claimed by TouchUIBlocker does not set the hover state, start the mask tween
        /// or show details.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData)
        {
            if (eventData != null && TouchUIBlocker.IsClaimed(eventData.pointerId))
            {
                return;
            }
            pointerInside = true;
            SetMaskHoverState(true, immediate: false);
            if (WorldHoverDetailsView.UsesHoverInteraction)
            {
                RefreshHoverDetails();
            }
        }

        /// <summary>
        /// Has no claim check, so exit always resets the hover state even if the enter was ignored.
        /// </summary>
        public void OnPointerExit(PointerEventData eventData)
        {
            pointerInside = false;
            SetMaskHoverState(false, immediate: false);
            if (WorldHoverDetailsView.UsesHoverInteraction)
            {
                HideHoverDetails();
            }
        }

        /// <summary>
        /// Shows details for the resolved item, or hides them when there is none.
        /// </summary>
        private void RefreshHoverDetails()
        {
            ItemDefinition item = ResolveDetailsItem();
            if (item != null)
            {
                WorldHoverDetailsView.ShowInventoryItem(item, RectTransform);
                return;
            }

            HideHoverDetails();
        }

        /// <summary>
        /// The stack item wins over hoverItemOverride. As a side effect, it repairs the slot
        /// visuals from the stack first.
        /// </summary>
        private ItemDefinition ResolveDetailsItem()
        {
            ItemStack stack = container?.GetSlot(slotIndex);
            RepairBoundContentVisual(stack);
            if (stack == null || stack.IsEmpty)
            {
                return hoverItemOverride;
            }

            return stack.Item;
        }

        /// <summary>
        /// Compares the icon and amount text with what SetContent would draw and redraws through
        /// SetDisplay when they differ. The name label is not checked.
        /// </summary>
        private void RepairBoundContentVisual(ItemStack stack)
        {
            if (stack == null || stack.IsEmpty || stack.Item == null)
            {
                return;
            }

            Sprite expectedSprite = stack.Item.Icon;
            string expectedAmount = InventorySlotAmountFormatter.Format(stack.Item, stack.Amount);
            bool iconNeedsRepair = icon == null
                || icon.sprite != expectedSprite
                || icon.overrideSprite != expectedSprite
                || icon.enabled != (expectedSprite != null)
                || (expectedSprite != null && !icon.gameObject.activeInHierarchy);
            bool amountNeedsRepair = amountLabel == null || amountLabel.text != expectedAmount;
            if (iconNeedsRepair || amountNeedsRepair)
            {
                SetDisplay(expectedSprite, stack.Item.DisplayName, expectedAmount);
            }

            // Reapplied even when nothing was redrawn, since a redraw through SetDisplay would
            // have cleared them.
            SetPlantSeedTypeIcons(stack.Item);
            SetPlantRoleBackground(stack.Item);
            SetSeedPartIcons(stack.Item);
        }

        private void HideHoverDetails()
        {
            WorldHoverDetailsView.HideInventoryItem(transform as RectTransform);
        }

        /// <summary>
        /// Fills unassigned references from fixed child names. It runs often, from getters and
        /// setters, so each lookup is skipped once its field is set. The placeholder is the
        /// exception and is rechecked on every call.
        /// </summary>
        private void ResolveReferences()
        {
            if (toggle == null)
            {
                toggle = GetComponent<Toggle>();
            }

            if (icon == null)
            {
                icon = FindImage("Icon");
            }

            if (itemNameLabel == null)
            {
                itemNameLabel = FindText("Name");
            }

            if (amountLabel == null)
            {
                amountLabel = FindText("Amount");
            }

            if (keyHintLabel == null)
            {
                keyHintLabel = FindText("KeyHint");
            }

            if (selectedHighlight == null)
            {
                Transform highlight = transform.Find("SelectedHighlight");
                if (highlight != null)
                {
                    selectedHighlight = highlight.GetComponent<Graphic>();
                }
            }

            if (plantRoleBackground == null)
            {
                Transform background = transform.Find("Back");
                if (background != null)
                {
                    plantRoleBackground = background.GetComponent<Image>();
                }
            }

            // Captured only once, so later role sprites written into the image never replace the
            // authored fallback.
            if (!plantRoleBackgroundDefaultsCaptured && plantRoleBackground != null)
            {
                authoredPlantRoleBackgroundSprite = plantRoleBackground.sprite;
                plantRoleBackgroundDefaultsCaptured = true;
            }

            if (hoverMask == null)
            {
                Transform mask = transform.Find("Mask");
                if (mask != null)
                {
                    hoverMask = mask as RectTransform;
                }
            }

            if (nativePlantSeedIcon == null)
            {
                // Badges are searched under the mask first, then directly under the slot.
                Transform nativeTypeIcon = hoverMask != null
                    ? hoverMask.Find("Icon_Native")
                    : transform.Find("Mask/Icon_Native");
                if (nativeTypeIcon == null)
                {
                    nativeTypeIcon = transform.Find("Icon_Native");
                }

                if (nativeTypeIcon != null)
                {
                    nativePlantSeedIcon = nativeTypeIcon.GetComponent<Graphic>();
                }
            }

            if (hybridPlantSeedIcon == null)
            {
                Transform hybridTypeIcon = hoverMask != null
                    ? hoverMask.Find("Icon_Hybridization")
                    : transform.Find("Mask/Icon_Hybridization");
                if (hybridTypeIcon == null)
                {
                    hybridTypeIcon = transform.Find("Icon_Hybridization");
                }

                if (hybridTypeIcon != null)
                {
                    hybridPlantSeedIcon = hybridTypeIcon.GetComponent<Graphic>();
                }
            }

            if (seedPartIcons == null)
            {
                Transform partIcons = transform.Find("SeedParts");
                if (partIcons != null)
                {
                    seedPartIcons = partIcons.GetComponent<PlantDetailPartIconGroup>();
                }
            }

            if (waterLevelRoot == null)
            {
                Transform water = transform.Find("WaterLevel");
                if (water != null)
                {
                    waterLevelRoot = water.gameObject;
                }
            }

            if (waterLevelFill == null && waterLevelRoot != null)
            {
                Transform fill = waterLevelRoot.transform.Find("Fill");
                if (fill != null)
                {
                    waterLevelFill = fill.GetComponent<Image>();
                }
            }

            // A placeholder that is not a direct child is dropped for the child "Empty", or null
            // when there is none.
            if (!IsOwnedEmptyPlaceholder(emptyPlaceholder))
            {
                Transform placeholder = transform.Find("Empty");
                if (placeholder != null)
                {
                    emptyPlaceholder = placeholder.gameObject;
                }
                else
                {
                    emptyPlaceholder = null;
                }
            }
        }

        /// <summary>
        /// A value that is not a direct child is discarded, and ResolveReferences may then adopt
        /// the child "Empty" instead.
        /// </summary>
        public void ConfigureEmptyPlaceholder(GameObject value)
        {
            emptyPlaceholder = IsOwnedEmptyPlaceholder(value) ? value : null;
            ResolveReferences();
        }

        private bool IsOwnedEmptyPlaceholder(GameObject value)
        {
            return value != null && value.transform.parent == transform;
        }

        private void SetEmptyPlaceholderVisible(bool value)
        {
            if (emptyPlaceholder == null)
            {
                return;
            }

            if (emptyPlaceholder.activeSelf != value)
            {
                emptyPlaceholder.SetActive(value);
            }

            if (value)
            {
                // Moving it to last sibling draws it above the slot's other children.
                emptyPlaceholder.transform.SetAsLastSibling();
            }
        }

        private Image FindImage(string childName)
        {
            Transform child = transform.Find(childName);
            return child != null ? child.GetComponent<Image>() : null;
        }

        private TMPro.TMP_Text FindText(string childName)
        {
            Transform child = transform.Find(childName);
            return child != null ? child.GetComponent<TMPro.TMP_Text>() : null;
        }

        /// <summary>
        /// A registered plant supplies its part assets and range. Otherwise a hybrid genome
        /// supplies its parts and the primary root part's range, or a null range. Non-seeds and
        /// unmatched seeds clear the icons.
        /// </summary>
        private void SetSeedPartIcons(ItemDefinition item)
        {
            ResolveReferences();
            if (seedPartIcons == null)
            {
                return;
            }

            if (item == null || item.Kind != ItemKind.Seed)
            {
                seedPartIcons.Clear();
                return;
            }

            PlantDefinition plant = PlantRegistry.FindBySeed(item);
            if (plant != null)
            {
                seedPartIcons.Show(
                    plant.HeadPartAssets,
                    plant.BodyPartAssets,
                    plant.RootPartAssets,
                    plant.Range);
                return;
            }

            PlantHybridGenome genome = item.HybridGenome;
            if (genome != null)
            {
                PlantAbilityRangeConfiguration range = genome.PrimaryRootPart != null
                    ? genome.PrimaryRootPart.Range
                    : null;
                seedPartIcons.Show(
                    genome.HeadParts,
                    genome.BodyParts,
                    genome.RootParts,
                    range);
                return;
            }

            seedPartIcons.Clear();
        }

        /// <summary>
        /// Hidden unless a role and settings resolve. raycastTarget is turned off so the background
        /// does not take raycasts meant for the slot.
        /// </summary>
        private void SetPlantRoleBackground(ItemDefinition item)
        {
            ResolveReferences();
            if (plantRoleBackground == null)
            {
                return;
            }

            if (!TryResolvePlantRoleBackground(item, out PlantRole role, out PlantHybridizationSettings settings))
            {
                HidePlantRoleBackground();
                return;
            }

            PlantRoleSlotBackgroundStyle style = settings.GetPlantRoleSlotBackground(role);
            // A style without a sprite falls back to the sprite the background had when it was
            // first resolved.
            Sprite sprite = style.Sprite != null
                ? style.Sprite
                : authoredPlantRoleBackgroundSprite;
            plantRoleBackground.sprite = sprite;
            plantRoleBackground.overrideSprite = sprite;
            plantRoleBackground.color = style.Color;
            plantRoleBackground.raycastTarget = false;
            plantRoleBackground.enabled = true;
            if (!plantRoleBackground.gameObject.activeSelf)
            {
                plantRoleBackground.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// A seed is hybrid if the item or its registered plant has a genome. It is native only if
        /// it is registered and not hybrid. An unregistered seed without a genome shows neither
        /// badge, and at most one ever shows.
        /// </summary>
        private void SetPlantSeedTypeIcons(ItemDefinition item)
        {
            ResolveReferences();
            bool isSeed = item != null && item.Kind == ItemKind.Seed;
            PlantDefinition plant = isSeed ? PlantRegistry.FindBySeed(item) : null;
            bool hybrid = isSeed && (item.HybridGenome != null || plant?.HybridGenome != null);
            bool native = isSeed && plant != null && !hybrid;

            SetGraphicVisible(nativePlantSeedIcon, native);
            SetGraphicVisible(hybridPlantSeedIcon, hybrid);
        }

        /// <summary>
        /// Marks capture done only when the mask exists, so a missing mask is retried on later
        /// calls. A missing badge's rest position stays at zero.
        /// </summary>
        private void CaptureHoverRestPositions()
        {
            if (hoverRestPositionsCaptured)
            {
                return;
            }

            ResolveReferences();
            if (hoverMask == null)
            {
                return;
            }

            hoverMaskRestPosition = hoverMask.anchoredPosition;
            if (nativePlantSeedIcon != null)
            {
                nativePlantSeedIconRestPosition = nativePlantSeedIcon.rectTransform.anchoredPosition;
            }

            if (hybridPlantSeedIcon != null)
            {
                hybridPlantSeedIconRestPosition = hybridPlantSeedIcon.rectTransform.anchoredPosition;
            }

            hoverRestPositionsCaptured = true;
        }

        /// <summary>
        /// Stops the running tween without completing it, so the new one starts from the current
        /// position. The sequence uses unscaled time, so it still plays while the game is paused,
        /// and it is linked to kill on destroy.
        /// </summary>
        private void SetMaskHoverState(bool hovered, bool immediate)
        {
            CaptureHoverRestPositions();
            if (!hoverRestPositionsCaptured || hoverMask == null)
            {
                return;
            }

            StopHoverMaskTween(complete: false);
            Vector2 offset = hovered ? hoverMaskOffset : Vector2.zero;
            Vector2 maskPosition = hoverMaskRestPosition + offset;
            Vector2 nativeIconPosition = nativePlantSeedIconRestPosition - offset;
            Vector2 hybridIconPosition = hybridPlantSeedIconRestPosition - offset;

            // Snaps instead of tweening when asked to, or when the object is inactive or disabled.
            if (immediate || !isActiveAndEnabled || !gameObject.activeInHierarchy)
            {
                ApplyHoverPositions(maskPosition, nativeIconPosition, hybridIconPosition);
                return;
            }

            float duration = Mathf.Max(0.01f, hoverMaskMoveDuration);
            Sequence sequence = DOTween.Sequence().SetUpdate(true);
            sequence.Join(hoverMask.DOAnchorPos(maskPosition, duration).SetEase(hoverMaskMoveEase));
            if (nativePlantSeedIcon != null)
            {
                sequence.Join(nativePlantSeedIcon.rectTransform.DOAnchorPos(nativeIconPosition, duration).SetEase(hoverMaskMoveEase));
            }

            if (hybridPlantSeedIcon != null)
            {
                sequence.Join(hybridPlantSeedIcon.rectTransform.DOAnchorPos(hybridIconPosition, duration).SetEase(hoverMaskMoveEase));
            }

            hoverMaskTween = sequence.SetLink(gameObject, LinkBehaviour.KillOnDestroy).OnComplete(delegate
            {
                hoverMaskTween = null;
            });
        }

        /// <summary>
        /// Assumes hoverMask is set; both callers check it first.
        /// </summary>
        private void ApplyHoverPositions(Vector2 maskPosition, Vector2 nativeIconPosition, Vector2 hybridIconPosition)
        {
            hoverMask.anchoredPosition = maskPosition;
            if (nativePlantSeedIcon != null)
            {
                nativePlantSeedIcon.rectTransform.anchoredPosition = nativeIconPosition;
            }

            if (hybridPlantSeedIcon != null)
            {
                hybridPlantSeedIcon.rectTransform.anchoredPosition = hybridIconPosition;
            }
        }

        private void RestoreHoverMaskImmediate()
        {
            CaptureHoverRestPositions();
            if (!hoverRestPositionsCaptured || hoverMask == null)
            {
                return;
            }

            StopHoverMaskTween(complete: false);
            ApplyHoverPositions(hoverMaskRestPosition, nativePlantSeedIconRestPosition, hybridPlantSeedIconRestPosition);
        }

        /// <summary>
        /// Kill(false) leaves the targets where they are, while Kill(true) would jump them to the
        /// end values.
        /// </summary>
        private void StopHoverMaskTween(bool complete)
        {
            Tween tween = hoverMaskTween;
            if (tween == null)
            {
                return;
            }

            tween.Kill(complete);
            hoverMaskTween = null;
        }

        /// <summary>
        /// A registered plant gives its own settings and role. A hybrid takes the first non-null
        /// settings from its head, body and root sources, and derives its role from the primary
        /// head effect and the primary root range. It returns false for non-seeds, unregistered
        /// seeds without a genome, or missing settings.
        /// </summary>
        private static bool TryResolvePlantRoleBackground(
            ItemDefinition item,
            out PlantRole role,
            out PlantHybridizationSettings settings)
        {
            role = PlantRole.Support;
            settings = null;
            if (item == null || item.Kind != ItemKind.Seed)
            {
                return false;
            }

            PlantDefinition plant = PlantRegistry.FindBySeed(item);
            if (plant != null)
            {
                settings = plant.RarityBalanceSettings;
                role = plant.Role;
                return settings != null;
            }

            PlantHybridGenome genome = item.HybridGenome;
            if (genome == null)
            {
                return false;
            }

            settings = genome.HeadSource?.RarityBalanceSettings
                ?? genome.BodySource?.RarityBalanceSettings
                ?? genome.RootSource?.RarityBalanceSettings;
            if (settings == null)
            {
                return false;
            }

            PlantAbilityEffectConfiguration effect = genome.PrimaryHeadPart != null
                ? genome.PrimaryHeadPart.Effect
                : null;
            PlantAbilityRangeConfiguration range = genome.PrimaryRootPart != null
                ? genome.PrimaryRootPart.Range
                : null;
            role = PlantRoleResolver.Resolve(effect, range);
            return true;
        }

        private void HidePlantRoleBackground()
        {
            if (plantRoleBackground != null && plantRoleBackground.gameObject.activeSelf)
            {
                plantRoleBackground.gameObject.SetActive(false);
            }
        }

        private void HidePlantSeedTypeIcons()
        {
            SetGraphicVisible(nativePlantSeedIcon, false);
            SetGraphicVisible(hybridPlantSeedIcon, false);
        }

        /// <summary>
        /// Calls SetActive only when the state actually changes.
        /// </summary>
        private static void SetGraphicVisible(Graphic graphic, bool visible)
        {
            if (graphic != null && graphic.gameObject.activeSelf != visible)
            {
                graphic.gameObject.SetActive(visible);
            }
        }

        private void ClearSeedPartIcons()
        {
            if (seedPartIcons != null)
            {
                seedPartIcons.Clear();
            }
        }

        /// <summary>
        /// Builds a gauge at runtime when either part is missing. It is an 8 px strip anchored to
        /// the right edge, spanning 12% to 88% of the height and 5 px in from the edge, with a fill
        /// child that SetWaterLevel stretches.
        /// </summary>
        private void EnsureWaterLevelVisual()
        {
            ResolveReferences();
            if (waterLevelRoot != null && waterLevelFill != null)
            {
                return;
            }

            var root = new GameObject(
                "WaterLevel",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image));
            // Uses the slot's layer so the new objects render and raycast like their parent.
            root.layer = gameObject.layer;
            RectTransform rootRect = root.GetComponent<RectTransform>();
            rootRect.SetParent(transform, false);
            rootRect.anchorMin = new Vector2(1f, 0.12f);
            rootRect.anchorMax = new Vector2(1f, 0.88f);
            rootRect.pivot = new Vector2(1f, 0.5f);
            rootRect.anchoredPosition = new Vector2(-5f, 0f);
            rootRect.sizeDelta = new Vector2(8f, 0f);

            Image rootImage = root.GetComponent<Image>();
            rootImage.color = new Color(0.04f, 0.08f, 0.1f, 0.72f);
            rootImage.raycastTarget = false;

            var fill = new GameObject(
                "Fill",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image))
            {
                layer = gameObject.layer
            };
            RectTransform fillRect = fill.GetComponent<RectTransform>();
            fillRect.SetParent(rootRect, false);
            Image fillImage = fill.GetComponent<Image>();
            fillImage.color = new Color(0.2f, 0.72f, 1f, 0.95f);
            fillImage.raycastTarget = false;

            waterLevelRoot = root;
            waterLevelFill = fillImage;
            // Created hidden. SetWaterLevel, the only caller, activates it right after.
            waterLevelRoot.SetActive(false);
        }
    }
}
