/*
 * A drop target on the merchant screen that prices and sells items dragged out of the inventory,
 * passing all quoting and selling to the MerchantShopView given in Configure. On desktop, dropping
 * sells the whole dragged stack, and a right click during the drag sells one unit. On mobile, a
 * drop only locks the stack with the owner, and the sell button then completes the sale.
 * RefreshDragPreview and ResetDisplay switch the icon, labels, button and colors between a quote
 * state and an idle state. The locked flag keeps a mobile quote on screen after the pointer
 * leaves. Configure must run first, because without an owner no quote, lock or sale can succeed.
 */
using Fenberio.Inventory;
using Fenberio.Platform;
using Fenberio.Tutorials;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Fenberio.UI
{
    /// <summary>
    /// Only one instance is allowed per GameObject; the pointer interfaces let the EventSystem
    /// deliver hover, press and drop events to it.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Merchant Sell Drop Zone")]
    public sealed class MerchantSellDropZone : MonoBehaviour,
        IPointerEnterHandler,
        IPointerExitHandler,
        IPointerDownHandler,
        IDropHandler
    {
        /// <summary>
        /// Fill colors that ApplyColor uses for the idle, quotable and unquotable states; as static
        /// readonly fields they are shared by every instance and set only here.
        /// </summary>
        [SerializeField] private static readonly Color IdleColor = new Color(1f, 1f, 1f, 1f);
        [SerializeField] private static readonly Color ValidColor = new Color(1f, 1f, 1f, 1f);
        [SerializeField] private static readonly Color InvalidColor = new Color(1f, 1f, 1f, 1f);

        [SerializeField] private Image background;
        [SerializeField] private Outline outline;
        [SerializeField] private Image itemIcon;
        [SerializeField] private TMP_Text itemLabel;
        [SerializeField] private TMP_Text priceLabel;
        [SerializeField] private TMP_Text hintLabel;
        [SerializeField] private Button sellButton;

        /// <summary>
        /// Set by Configure; every quote and sale call goes through it, and a null owner makes them
        /// all fail.
        /// </summary>
        private MerchantShopView owner;
        /// <summary>
        /// True from a successful mobile lock in OnDrop until the sale button completes it or
        /// OnDisable cancels it; while true, resets that would hide the locked quote are skipped.
        /// </summary>
        private bool locked;

        public TMP_Text PriceLabel => priceLabel;

        public Image ItemIcon => itemIcon;

        /// <summary>
        /// The owner is stored before BuildVisuals runs, and the visuals are built before
        /// ResetDisplay, so the labels it writes already exist.
        /// </summary>
        public void Configure(MerchantShopView view, TMP_FontAsset font)
        {
            owner = view;
            BuildVisuals(font);
            ResetDisplay();
        }

        private void OnEnable()
        {
            if (sellButton != null)
            {
                // Paired with RemoveListener in OnDisable so repeated enable cycles never stack
                // duplicate click handlers; the button stays hidden until a mobile quote shows it.
                sellButton.onClick.AddListener(HandleSellButtonClick);
                sellButton.gameObject.SetActive(false);
            }

            ResetDisplay();
        }

        private void OnDisable()
        {
            if (sellButton != null)
            {
                sellButton.onClick.RemoveListener(HandleSellButtonClick);
                sellButton.gameObject.SetActive(false);
            }

            // A sale still locked when the zone is disabled is cancelled with the owner, so the
            // held stack is not left pending with no button to finish it.
            if (locked)
            {
                owner?.CancelLockedMobileSale();
                locked = false;
            }

            // Any drag still in progress is ended along with the zone.
            InventoryDragDropCoordinator.EndDrag();
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            // Shows a quote when a drag or a mobile lock is active; otherwise RefreshDragPreview
            // falls back to the idle display.
            RefreshDragPreview();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            // A locked mobile quote stays visible after the finger leaves, so the sell button can
            // still be pressed.
            if (locked && PlatformBootstrap.IsMobile)
            {
                return;
            }

            ResetDisplay();
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            // A single-unit sale needs a desktop right click, the tutorial gate's permission for
            // secondary interaction, and an active drag.
            if (PlatformBootstrap.IsMobile ||
                eventData == null ||
                eventData.button != PointerEventData.InputButton.Right ||
                !TutorialSecondaryInteractionGate.AllowsSecondaryInteraction ||
                !InventoryDragDropCoordinator.IsDragging)
            {
                return;
            }

            string feedback = string.Empty;
            // With no owner the call is skipped, so sold is false, feedback stays empty and the
            // fallback message below is shown with a warning tone.
            bool sold = owner != null && owner.TrySellOneDragged(out feedback);
            if (string.IsNullOrEmpty(feedback))
            {
                feedback = "没有可出售的拖拽物品。";
            }

            HudFeedback.Show(feedback, sold ? HudFeedbackTone.Success : HudFeedbackTone.Warning);
            // If the coordinator still reports a drag after the sale, the quote is recomputed for
            // what is left; otherwise the zone returns to idle.
            if (InventoryDragDropCoordinator.IsDragging)
            {
                RefreshDragPreview();
            }
            else
            {
                ResetDisplay();
            }
            // Marks the right click as consumed by this zone.
            eventData.Use();
        }

        public void OnDrop(PointerEventData eventData)
        {
            // On mobile a drop only reserves the stack; nothing is sold until
            // HandleSellButtonClick.
            if (PlatformBootstrap.IsMobile)
            {
                string lockFeedback = string.Empty;
                if (owner != null && owner.TryLockDraggedForMobileSale(out lockFeedback))
                {
                    locked = true;
                    RefreshDragPreview();
                    return;
                }

                // An error is shown only when the owner gave a reason, so a failed lock with no
                // owner stays silent.
                if (!string.IsNullOrEmpty(lockFeedback))
                {
                    HudFeedback.Show(lockFeedback, HudFeedbackTone.Error);
                }

                // If a drop fails while an earlier lock is still held, that earlier quote stays on
                // screen.
                if (!locked)
                {
                    ResetDisplay();
                }

                return;
            }

            string feedback = string.Empty;
            // The whole dragged stack is sold, and the zone resets whether or not the sale
            // succeeded.
            bool sold = owner != null && owner.TrySellDragged(out feedback);
            if (string.IsNullOrEmpty(feedback))
            {
                feedback = "没有可出售的拖拽物品。";
            }

            HudFeedback.Show(feedback, sold ? HudFeedbackTone.Success : HudFeedbackTone.Warning);
            ResetDisplay();
        }

        public void RefreshDragPreview()
        {
            if (owner == null)
            {
                if (!locked)
                {
                    ResetDisplay();
                }
                return;
            }

            bool hasQuote;
            ItemDefinition definition;
            int quotedAmount;
            float quotedUnitPrice;
            int quotedTotalPrice;
            string quoteError;

            // The quote comes from the owner's locked sale when one exists on mobile; otherwise it
            // comes from the drag currently active.
            if (locked && PlatformBootstrap.IsMobile)
            {
                hasQuote = owner.TryGetLockedMobileSaleQuote(out definition, out quotedAmount, out quotedUnitPrice, out quotedTotalPrice);
                // The locked quote gives no error text, so the fallback message is used.
                quoteError = hasQuote ? string.Empty : "没有可出售的拖拽物品。";
            }
            else
            {
                // The payload is used only to check that a drag is active; the owner reads the
                // dragged item itself.
                if (!InventoryDragDropCoordinator.TryGetActivePayload(out InventorySlotDragPayload payload))
                {
                    if (!locked)
                    {
                        ResetDisplay();
                    }
                    return;
                }

                hasQuote = owner.TryGetDraggedSaleQuote(
                    out definition,
                    out quotedAmount,
                    out quotedUnitPrice,
                    out quotedTotalPrice,
                    out quoteError);
            }

            if (itemIcon != null)
            {
                itemIcon.sprite = definition != null ? definition.Icon : null;
                itemIcon.enabled = itemIcon.sprite != null;
            }

            if (itemLabel != null)
            {
                // The count shown is at least 1, so a quoted amount of 0 displays as ×1.
                itemLabel.text = definition != null
                    ? $"{definition.DisplayName}  ×{Mathf.Max(1, quotedAmount)}"
                    : "无效物品";
            }

            if (priceLabel != null)
            {
                priceLabel.text = hasQuote
                    ? $"售价  {quotedTotalPrice} 金币"
                    : "不可出售";
            }

            if (hintLabel != null)
            {
                // The hint text tells mobile players to use the button and desktop players to
                // right click or release.
                if (PlatformBootstrap.IsMobile)
                {
                    hintLabel.text = hasQuote
                        ? $"整组售价 {quotedTotalPrice} 金币\n点击下方按钮售出整组"
                        : quoteError;
                }
                else
                {
                    hintLabel.text = hasQuote
                        ? $"整组售价 {quotedTotalPrice} 金币\n右键售出1个；松开售出整组"
                        : quoteError;
                }
            }

            // The outline turns green only when there is a quote.
            ApplyColor(hasQuote ? ValidColor : InvalidColor, hasQuote);
            if (sellButton != null && PlatformBootstrap.IsMobile)
            {
                // The button appears whenever a mobile quote exists, including a hover without a
                // lock; HandleSellButtonClick then only resets.
                sellButton.gameObject.SetActive(hasQuote);
            }
        }

        /// <summary>
        /// Restores the idle text, hides the icon and button, and leaves the locked flag unchanged,
        /// which is why callers check it before calling.
        /// </summary>
        public void ResetDisplay()
        {
            if (itemIcon != null)
            {
                itemIcon.sprite = null;
                itemIcon.enabled = false;
            }

            if (itemLabel != null)
            {
                itemLabel.text = PlatformBootstrap.IsMobile ? "拖物品到这里" : "拖拽物品到这里";
            }

            if (priceLabel != null)
            {
                priceLabel.text = "显示预计售价";
            }

            if (hintLabel != null)
            {
                hintLabel.text = PlatformBootstrap.IsMobile
                    ? "将物品拖到此处后点击按钮售出"
                    : "拖拽中右键售出1个；松开售出整组";
            }

            if (sellButton != null && PlatformBootstrap.IsMobile)
            {
                sellButton.gameObject.SetActive(false);
            }

            ApplyColor(IdleColor, false);
        }

        private void HandleSellButtonClick()
        {
            // Without a lock there is nothing to complete, so the tap only clears the display.
            if (!locked || owner == null)
            {
                ResetDisplay();
                return;
            }

            bool sold = owner.CompleteLockedMobileSale(out string feedback);
            if (string.IsNullOrEmpty(feedback))
            {
                feedback = "没有可出售的拖拽物品。";
            }

            HudFeedback.Show(feedback, sold ? HudFeedbackTone.Success : HudFeedbackTone.Warning);
            // The lock is released whether or not the sale succeeded, so a failed sale needs a new
            // drop.
            locked = false;
            ResetDisplay();
        }

        private void BuildVisuals(TMP_FontAsset font)
        {
            if (background == null)
            {
                background = GetComponent<Image>();
            }
            if (background == null)
            {
                background = gameObject.AddComponent<Image>();
            }
            // The background Image is the raycast target that gives the zone its pointer and drop
            // events.
            background.raycastTarget = true;

            if (outline == null)
            {
                outline = GetComponent<Outline>();
            }
            if (outline == null)
            {
                outline = gameObject.AddComponent<Outline>();
            }
            outline.effectDistance = new Vector2(2f, -2f);

            // The child layout is built only when a label is missing; if any of the three is
            // unassigned, all of them and the icon are created again and replace the assigned
            // fields.
            if (itemLabel != null && priceLabel != null && hintLabel != null)
            {
                return;
            }

            // Each element is anchored to the top center and placed further down the panel as its
            // offset grows.
            TMP_Text header = CreateText("Header", font, 24f, FontStyles.Bold, TextAlignmentOptions.Center,
                new Vector2(0f, -26f), new Vector2(220f, 34f));
            header.text = "售卖区";
            header.color = new Color(1f, 0.87f, 0.55f, 1f);

            GameObject iconBackground = CreateRect("ItemIconBackground", transform);
            SetAnchoredRect(iconBackground.GetComponent<RectTransform>(), new Vector2(0.5f, 1f),
                new Vector2(0f, -100f), new Vector2(104f, 104f));
            Image iconBg = iconBackground.AddComponent<Image>();
            iconBg.color = new Color(0.07f, 0.065f, 0.05f, 0.92f);
            iconBg.raycastTarget = false;

            // The icon stretches inside its 104×104 backing with 10 units of padding on each side,
            // leaving an 84×84 area.
            GameObject iconObject = CreateRect("ItemIcon", iconBackground.transform);
            RectTransform iconRect = iconObject.GetComponent<RectTransform>();
            iconRect.anchorMin = Vector2.zero;
            iconRect.anchorMax = Vector2.one;
            iconRect.offsetMin = new Vector2(10f, 10f);
            iconRect.offsetMax = new Vector2(-10f, -10f);
            itemIcon = iconObject.AddComponent<Image>();
            itemIcon.preserveAspect = true;
            itemIcon.raycastTarget = false;

            itemLabel = CreateText("ItemName", font, 18f, FontStyles.Bold, TextAlignmentOptions.Center,
                new Vector2(0f, -169f), new Vector2(220f, 32f));
            priceLabel = CreateText("SalePrice", font, 24f, FontStyles.Bold, TextAlignmentOptions.Center,
                new Vector2(0f, -211f), new Vector2(220f, 42f));
            priceLabel.color = new Color(1f, 0.82f, 0.3f, 1f);

            hintLabel = CreateText("Hint", font, 15f, FontStyles.Normal, TextAlignmentOptions.Center,
                new Vector2(0f, -276f), new Vector2(220f, 58f));
            hintLabel.color = new Color(0.84f, 0.8f, 0.7f, 1f);
        }

        /// <summary>
        /// The generated text takes no raycasts, so the background Image is the hit target for the
        /// zone.
        /// </summary>
        private TMP_Text CreateText(string objectName, TMP_FontAsset font, float fontSize, FontStyles fontStyle,
            TextAlignmentOptions alignment, Vector2 position, Vector2 size)
        {
            GameObject textObject = CreateRect(objectName, transform);
            SetAnchoredRect(textObject.GetComponent<RectTransform>(), new Vector2(0.5f, 1f), position, size);
            TextMeshProUGUI text = textObject.AddComponent<TextMeshProUGUI>();
            if (font != null)
            {
                text.font = font;
            }
            text.fontSize = fontSize;
            text.fontStyle = fontStyle;
            text.alignment = alignment;
            text.enableWordWrapping = true;
            text.raycastTarget = false;
            return text;
        }

        private void ApplyColor(Color fill, bool valid)
        {
            if (background != null)
            {
                background.color = fill;
            }
            if (outline != null)
            {
                // The outline is green for a valid quote and a muted brown for the idle and
                // invalid states.
                outline.effectColor = valid
                    ? new Color(0.42f, 0.94f, 0.48f, 0.95f)
                    : new Color(0.63f, 0.51f, 0.28f, 0.85f);
            }
        }

        private static GameObject CreateRect(string objectName, Transform parent)
        {
            GameObject gameObject = new(objectName, typeof(RectTransform));
            // Passing false keeps the new object's local position, rotation and scale rather than
            // its world placement.
            gameObject.transform.SetParent(parent, false);
            return gameObject;
        }

        private static void SetAnchoredRect(RectTransform rect, Vector2 anchor, Vector2 position, Vector2 size)
        {
            // Collapsing both anchors to one point makes sizeDelta the absolute size; with anchor
            // (0.5, 1) and position (0, -26), the element's center sits 26 units below the top
            // edge.
            rect.anchorMin = anchor;
            rect.anchorMax = anchor;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
        }
    }
}
