/*
 * Draws the item icon that follows the pointer while an inventory slot is dragged. References come
 * from the inspector or from ConfigureReferences. Call Show when the drag starts,
 * SetScreenPosition as the pointer moves, SetContextText if a caption is wanted, and Hide when the
 * drag ends. Show turns off raycast blocking on the CanvasGroup, so the ghost under the pointer
 * does not stop pointer events from reaching the slots beneath it.
 */
using Fenberio.Inventory;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Fenberio.UI
{
    /// <summary>
    /// 物品栏拖拽幻影：只绘制拖拽图标，不携带库存交易逻辑。
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Inventory Drag Ghost")]
    public sealed class InventoryDragGhost : MonoBehaviour
    {
        [SerializeField]
        private RectTransform rectTransform;

        [SerializeField]
        private Image icon;

        [SerializeField]
        private TMP_Text amountLabel;

        [SerializeField]
        private TMP_Text nameLabel;

        [SerializeField]
        private CanvasGroup canvasGroup;

        /// <summary>
        /// Lets code that builds the ghost at runtime supply the references the inspector would
        /// otherwise hold. Any of them may be null, because each method skips the parts whose
        /// reference is missing.
        /// </summary>
        public void ConfigureReferences(
            RectTransform rect,
            Image valueIcon,
            TMP_Text valueAmount,
            TMP_Text valueName,
            CanvasGroup group)
        {
            rectTransform = rect;
            icon = valueIcon;
            amountLabel = valueAmount;
            nameLabel = valueName;
            canvasGroup = group;
        }

        public void Show(ItemDefinition item, int amount)
        {
            // The root's own Image is disabled unless it is the icon itself, so that only the item
            // sprite is drawn.
            Image root = GetComponent<Image>();
            if (root != null && root != icon)
            {
                root.enabled = false;
            }

            if (icon != null)
            {
                icon.sprite = item != null ? item.Icon : null;
                // A null item, or an item with no icon, leaves the Image disabled instead of
                // drawing an empty white rectangle.
                icon.enabled = icon.sprite != null;
            }

            if (amountLabel != null)
            {
                // Both labels start empty and hidden on every Show, and SetContextText is the only
                // method here that shows the name label again.
                amountLabel.text = string.Empty;
                amountLabel.gameObject.SetActive(false);
            }

            if (nameLabel != null)
            {
                nameLabel.text = string.Empty;
                nameLabel.gameObject.SetActive(false);
            }

            if (canvasGroup != null)
            {
                canvasGroup.blocksRaycasts = false;
                canvasGroup.interactable = false;
                // An alpha of 0.92 leaves the ghost slightly see-through.
                canvasGroup.alpha = 0.92f;
            }

            gameObject.SetActive(true);
            // Moving it to the last sibling makes it draw above the other children of the same
            // parent.
            transform.SetAsLastSibling();
        }

        public void SetScreenPosition(RectTransform dragLayer, Vector2 screenPosition, Camera eventCamera)
        {
            if (rectTransform == null || dragLayer == null)
            {
                return;
            }

            // Converts the screen point into dragLayer's local space, and eventCamera may be null
            // for a screen-space overlay canvas. If the point cannot be mapped onto the layer, the
            // ghost keeps its previous position.
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    dragLayer,
                    screenPosition,
                    eventCamera,
                    out Vector2 localPoint))
            {
                rectTransform.anchoredPosition = localPoint;
            }
        }

        public void SetContextText(string text)
        {
            if (nameLabel == null)
            {
                return;
            }

            // Null is treated as empty. Whitespace-only text is still written, but the label stays
            // hidden.
            string resolved = text ?? string.Empty;
            nameLabel.text = resolved;
            nameLabel.gameObject.SetActive(!string.IsNullOrWhiteSpace(resolved));
        }

        public void Hide()
        {
            gameObject.SetActive(false);
        }
    }
}
