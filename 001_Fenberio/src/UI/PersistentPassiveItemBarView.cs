/*
 * Shows a row of icons for the persistent passive items of a bound CharacterInventory, and
 * animates a newly acquired item flying from a screen point into its icon. Bind subscribes Refresh
 * to the inventory's PersistentPassiveItemsChanged event. Refresh fills a pool of icons, made of
 * authored children plus template clones, so that pool index i shows entry i, and hides the rest.
 * The static TryPlayAcquisition entry points search a shared registry of enabled views for the one
 * bound to the given owner, refresh it, then fly a temporary image across the root canvas and
 * punch the target icon on arrival. A companion component on each icon toggles item details on
 * right click.
 */
using System.Collections.Generic;
using DG.Tweening;
using Fenberio.Inventory;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Fenberio.UI
{
    /// <summary>
    /// 与背包 Attributes 同列的常驻被动道具条。
    /// 场景仍使用命名清晰的示例被动图标；没有物品时由脚本隐藏。
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Persistent Passive Item Bar View")]
    public sealed class PersistentPassiveItemBarView : MonoBehaviour
    {
        /// <summary>
        /// Parent of the icons. When unassigned, ResolveReferences falls back to this object's own
        /// RectTransform.
        /// </summary>
        [SerializeField]
        private RectTransform contentRoot;

        /// <summary>
        /// Cloned by EnsurePool. When unassigned it is looked up as a child named "IconTemplate".
        /// It is kept inactive and left out of the pool.
        /// </summary>
        [SerializeField]
        private Image iconTemplate;

        [Header("获取表现")]
        [SerializeField, Min(0f)]
        private float flightDuration = 0.55f;
        [SerializeField, Min(8f)]
        private float flightIconSize = 52f;
        [SerializeField, Min(0f)]
        private float arrivalPunchScale = 0.24f;
        [SerializeField, Min(0f)]
        private float arrivalPunchDuration = 0.32f;

        /// <summary>
        /// Shared by every instance. Views join it in OnEnable and leave in OnDisable or OnDestroy,
        /// and destroyed entries are also pruned lazily during the search.
        /// </summary>
        private static readonly List<PersistentPassiveItemBarView> ActiveViews =
            new List<PersistentPassiveItemBarView>();
        /// <summary>
        /// Index-aligned with the inventory entries. The pool only grows, and slots beyond the
        /// current entry count are hidden rather than removed.
        /// </summary>
        private readonly List<Image> iconPool = new List<Image>();
        /// <summary>
        /// Resting scale of each icon, recorded the first time it is shown. A punch restarted
        /// mid-tween then resets to this scale instead of compounding an inflated one.
        /// </summary>
        private readonly Dictionary<RectTransform, Vector3> iconBaseScales =
            new Dictionary<RectTransform, Vector3>();

        private CharacterInventory inventory;

        public RectTransform ContentRoot => contentRoot;
        public Image IconTemplate => iconTemplate;
        public float FlightDuration => flightDuration;
        public float FlightIconSize => flightIconSize;
        public float ArrivalPunchScale => arrivalPunchScale;
        public float ArrivalPunchDuration => arrivalPunchDuration;

        private void OnEnable()
        {
            // The Contains check keeps the view from being registered twice.
            if (!ActiveViews.Contains(this))
            {
                ActiveViews.Add(this);
            }
        }

        private void OnDisable()
        {
            ActiveViews.Remove(this);
        }

        private void Awake()
        {
            // References are resolved first so CollectAuthoredIcons has a content root and knows
            // which child is the template to exclude.
            ResolveReferences();
            CollectAuthoredIcons();
            if (iconTemplate != null)
            {
                iconTemplate.gameObject.SetActive(false);
            }
            // Authored sample icons stay hidden until Refresh finds entries for them.
            for (int i = 0; i < iconPool.Count; i++)
            {
                if (iconPool[i] != null)
                {
                    iconPool[i].gameObject.SetActive(false);
                }
            }
        }

        private void OnDestroy()
        {
            ActiveViews.Remove(this);
            // Binding to null unsubscribes Refresh from the inventory event, so the inventory no
            // longer calls into a destroyed view.
            Bind(null);
        }

        private void OnValidate()
        {
            ResolveReferences();
        }

        /// <summary>
        /// Assigns references at runtime and hides the template. It neither collects authored icons
        /// nor refreshes, so Bind or Refresh must follow.
        /// </summary>
        public void Configure(RectTransform root, Image template)
        {
            contentRoot = root;
            iconTemplate = template;
            if (iconTemplate != null)
            {
                iconTemplate.gameObject.SetActive(false);
            }
        }

        public void Bind(CharacterInventory value)
        {
            // Rebinding the same inventory only refreshes, which avoids adding a second event
            // subscription.
            if (inventory == value)
            {
                Refresh();
                return;
            }

            if (inventory != null)
            {
                // The old inventory must be unsubscribed before the field is replaced, or it would
                // keep refreshing this view.
                inventory.PersistentPassiveItemsChanged -= Refresh;
            }

            inventory = value;
            if (inventory != null)
            {
                inventory.PersistentPassiveItemsChanged += Refresh;
            }

            Refresh();
        }

        public void Refresh()
        {
            ResolveReferences();
            IReadOnlyList<ItemStack> entries = inventory != null
                ? inventory.PersistentPassiveItems.Entries
                : null;
            int activeCount = entries != null ? entries.Count : 0;
            // EnsurePool does nothing without a content root and template, so entries beyond the
            // existing pool are then not shown.
            EnsurePool(activeCount);

            for (int i = 0; i < iconPool.Count; i++)
            {
                Image icon = iconPool[i];
                // An icon is shown only for an in-range, non-empty entry whose item has an icon
                // sprite. Every other pool slot is deactivated.
                bool active = i < activeCount
                    && entries[i] != null
                    && !entries[i].IsEmpty
                    && entries[i].Item != null
                    && entries[i].Item.Icon != null;
                icon.gameObject.SetActive(active);
                if (!active)
                {
                    continue;
                }

                ItemDefinition item = entries[i].Item;
                icon.name = "Icon_" + item.ItemId;
                icon.sprite = item.Icon;
                icon.overrideSprite = item.Icon;
                icon.enabled = true;
                icon.preserveAspect = true;
                icon.raycastTarget = true;
                // The details component is added on first use, so both authored icons and clones
                // gain it.
                PersistentPassiveItemIconDetailsView detailsView =
                    icon.GetComponent<PersistentPassiveItemIconDetailsView>();
                if (detailsView == null)
                {
                    detailsView = icon.gameObject.AddComponent<PersistentPassiveItemIconDetailsView>();
                }
                detailsView.Configure(item);
                RectTransform iconRect = icon.rectTransform;
                // Only the first observed scale is stored. Later refreshes keep it even if a punch
                // is in progress.
                if (!iconBaseScales.ContainsKey(iconRect))
                {
                    iconBaseScales.Add(iconRect, iconRect.localScale);
                }

                TMP_Text amountLabel = ResolveAmountLabel(icon);
                if (amountLabel != null)
                {
                    // The amount is clamped to at least 1, and the badge shows only above 1. For
                    // example, 3 shows "3", while 0 or 1 writes "1" and hides the badge.
                    int visibleAmount = Mathf.Max(1, entries[i].Amount);
                    amountLabel.text = visibleAmount.ToString();
                    SetAmountBadgeVisible(
                        icon,
                        amountLabel,
                        visibleAmount > 1);
                }
            }
        }

        /// <summary>
        /// Finds the first entry matching the item by reference or id, with the index bounded by
        /// both the entries and the pool. If that entry's icon is missing or inactive it returns
        /// false rather than searching later entries.
        /// </summary>
        public bool TryGetItemSlot(ItemDefinition item, out RectTransform slot)
        {
            slot = null;
            if (item == null || inventory == null)
            {
                return false;
            }

            IReadOnlyList<ItemStack> entries = inventory.PersistentPassiveItems.Entries;
            for (int i = 0; i < entries.Count && i < iconPool.Count; i++)
            {
                ItemStack stack = entries[i];
                if (stack == null || stack.IsEmpty || stack.Item == null || !IsSameItem(stack.Item, item))
                {
                    continue;
                }

                Image icon = iconPool[i];
                if (icon == null || !icon.gameObject.activeInHierarchy)
                {
                    return false;
                }

                slot = icon.rectTransform;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Converts a UI element's centre to a screen point, then runs the screen-point version.
        /// </summary>
        public static bool TryPlayAcquisitionFromUi(
            CharacterInventory owner,
            ItemDefinition item,
            RectTransform source)
        {
            return TryGetUiSourceScreenPoint(source, out Vector2 screenPoint)
                   && TryPlayAcquisitionFromScreen(owner, item, screenPoint);
        }

        public static bool TryGetUiSourceScreenPoint(RectTransform source, out Vector2 screenPoint)
        {
            // The point is the world position of the rect's centre projected through the owning
            // canvas's camera, which is null for overlay canvases.
            screenPoint = default;
            if (source == null)
            {
                return false;
            }

            Camera sourceCamera = ResolveCanvasCamera(source.GetComponentInParent<Canvas>());
            screenPoint = RectTransformUtility.WorldToScreenPoint(
                sourceCamera,
                source.TransformPoint(source.rect.center));
            return true;
        }

        public static bool TryPlayAcquisitionFromWorld(
            CharacterInventory owner,
            ItemDefinition item,
            Vector3 worldPosition,
            Camera worldCamera = null)
        {
            // Camera fallback order: the explicit camera, then Camera.main, then any camera found
            // in the scene.
            Camera camera = worldCamera != null ? worldCamera : Camera.main;
            if (camera == null)
            {
                camera = FindObjectOfType<Camera>();
            }
            if (camera == null)
            {
                return false;
            }

            Vector3 screenPoint = camera.WorldToScreenPoint(worldPosition);
            // A negative depth means the position is behind the camera, so no flight is played.
            return screenPoint.z >= 0f && TryPlayAcquisitionFromScreen(owner, item, screenPoint);
        }

        public static bool TryPlayAcquisitionFromScreen(
            CharacterInventory owner,
            ItemDefinition item,
            Vector2 sourceScreenPoint)
        {
            // Items without an icon are rejected because the flying image needs a sprite.
            if (owner == null || item == null || item.Icon == null)
            {
                return false;
            }

            // Iterating backwards keeps RemoveAt from skipping entries. Only views bound to the
            // same owner are tried, and the first one that starts a flight ends the search.
            for (int i = ActiveViews.Count - 1; i >= 0; i--)
            {
                PersistentPassiveItemBarView view = ActiveViews[i];
                if (view == null)
                {
                    ActiveViews.RemoveAt(i);
                    continue;
                }
                if (!view.isActiveAndEnabled || view.inventory != owner)
                {
                    continue;
                }

                // Refreshing first gives a just-added item an active icon for TryGetItemSlot to
                // find.
                view.Refresh();
                if (view.PlayAcquisition(item, sourceScreenPoint))
                {
                    return true;
                }
            }

            return false;
        }

        private bool PlayAcquisition(ItemDefinition item, Vector2 sourceScreenPoint)
        {
            if (!TryGetItemSlot(item, out RectTransform target))
            {
                return false;
            }

            Canvas hostCanvas = GetComponentInParent<Canvas>();
            if (hostCanvas == null)
            {
                return false;
            }
            // The flight is parented to the root canvas, so it can cross nested canvases, and it
            // is placed last so it draws over its siblings.
            hostCanvas = hostCanvas.rootCanvas;
            if (!(hostCanvas.transform is RectTransform feedbackParent))
            {
                return false;
            }

            // Canvases and the content layout are rebuilt immediately so the target icon's
            // position reflects the refresh that just happened.
            Canvas.ForceUpdateCanvases();
            if (contentRoot != null)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(contentRoot);
            }

            // Both the source and the target are converted into the root canvas's local space, so
            // one tween moves between them.
            Camera canvasCamera = ResolveCanvasCamera(hostCanvas);
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    feedbackParent,
                    sourceScreenPoint,
                    canvasCamera,
                    out Vector2 sourceLocal))
            {
                return false;
            }

            Vector2 targetScreen = RectTransformUtility.WorldToScreenPoint(
                canvasCamera,
                target.TransformPoint(target.rect.center));
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    feedbackParent,
                    targetScreen,
                    canvasCamera,
                    out Vector2 targetLocal))
            {
                return false;
            }

            GameObject feedback = new GameObject(
                "PassiveItemFlight_" + item.ItemId,
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image));
            RectTransform feedbackRect = feedback.GetComponent<RectTransform>();
            feedbackRect.SetParent(feedbackParent, false);
            feedbackRect.SetAsLastSibling();
            feedbackRect.anchorMin = Vector2.one * 0.5f;
            feedbackRect.anchorMax = Vector2.one * 0.5f;
            feedbackRect.pivot = Vector2.one * 0.5f;
            // Anchors and pivot are centred so anchoredPosition places the image's centre at the
            // converted points.
            feedbackRect.sizeDelta = Vector2.one * Mathf.Max(8f, flightIconSize);
            feedbackRect.anchoredPosition = sourceLocal;

            Image feedbackImage = feedback.GetComponent<Image>();
            feedbackImage.sprite = item.Icon;
            feedbackImage.preserveAspect = true;
            feedbackImage.raycastTarget = false;

            float duration = Mathf.Max(0f, flightDuration);
            Sequence sequence = DOTween.Sequence();
            // Running on unscaled time lets the flight play while Time.timeScale is zero.
            sequence.SetUpdate(true);
            sequence.Append(feedbackRect.DOAnchorPos(targetLocal, duration).SetEase(Ease.InOutCubic));
            // The image shrinks to 0.72 of its scale while it moves, both over the same duration.
            sequence.Join(feedbackRect.DOScale(0.72f, duration).SetEase(Ease.InQuad));
            // When the flight ends, the temporary object is destroyed. The punch runs only if this
            // view and the target still exist under Unity's destroyed-object check.
            sequence.OnComplete(() =>
            {
                if (feedback != null)
                {
                    Destroy(feedback);
                }
                if (this != null && target != null)
                {
                    PunchSlot(target);
                }
            });
            return true;
        }

        private void PunchSlot(RectTransform slot)
        {
            if (slot == null)
            {
                return;
            }

            if (!iconBaseScales.TryGetValue(slot, out Vector3 baseScale))
            {
                baseScale = slot.localScale;
                iconBaseScales[slot] = baseScale;
            }

            // Killing running tweens and restoring the base scale first keeps back-to-back
            // acquisitions from stacking punches.
            slot.DOKill();
            slot.localScale = baseScale;
            float punchScale = Mathf.Max(0f, arrivalPunchScale);
            float punchDuration = Mathf.Max(0f, arrivalPunchDuration);
            if (punchScale <= 0f || punchDuration <= 0f)
            {
                return;
            }

            // The punch uses vibrato 6 and elasticity 0.55. On completion it resets the slot to
            // the base scale in case the tween left a residual offset.
            slot.DOPunchScale(Vector3.one * punchScale, punchDuration, 6, 0.55f)
                .SetUpdate(true)
                .OnComplete(() =>
                {
                    if (slot != null)
                    {
                        slot.localScale = baseScale;
                    }
                });
        }

        private void EnsurePool(int count)
        {
            // Without both a content root and a template, no clones can be made.
            if (contentRoot == null || iconTemplate == null)
            {
                return;
            }

            while (iconPool.Count < count)
            {
                // Clones start inactive. Refresh activates them only when an entry fills their
                // slot.
                Image instance = Instantiate(iconTemplate, contentRoot, false);
                instance.name = "PassiveItemIcon";
                instance.gameObject.SetActive(false);
                iconPool.Add(instance);
            }
        }

        private void CollectAuthoredIcons()
        {
            // Runs only while the pool is empty, so authored icons are collected once. Only direct
            // children with an Image are taken.
            if (contentRoot == null || iconPool.Count > 0)
            {
                return;
            }

            for (int i = 0; i < contentRoot.childCount; i++)
            {
                Image icon = contentRoot.GetChild(i).GetComponent<Image>();
                if (icon != null && icon != iconTemplate)
                {
                    iconPool.Add(icon);
                }
            }
        }

        private void ResolveReferences()
        {
            if (contentRoot == null)
            {
                contentRoot = transform as RectTransform;
            }
            if (iconTemplate == null && contentRoot != null)
            {
                // Find only checks direct children of contentRoot by exact name.
                Transform child = contentRoot.Find("IconTemplate");
                if (child != null)
                {
                    iconTemplate = child.GetComponent<Image>();
                }
            }
        }

        private static TMP_Text ResolveAmountLabel(Image icon)
        {
            if (icon == null)
            {
                return null;
            }

            // Inactive children are included because a hidden badge's label must still be found to
            // be shown again.
            TMP_Text[] labels = icon.GetComponentsInChildren<TMP_Text>(true);
            for (int i = 0; i < labels.Length; i++)
            {
                if (labels[i] != null && labels[i].name == "Amount")
                {
                    return labels[i];
                }
            }
            return null;
        }

        private static void SetAmountBadgeVisible(Image icon, TMP_Text amountLabel, bool visible)
        {
            if (amountLabel == null)
            {
                return;
            }

            Transform parent = amountLabel.transform.parent;
            // When the label sits inside a separate badge container rather than directly under the
            // icon, the container is toggled with it.
            if (parent != null && parent != icon.transform)
            {
                parent.gameObject.SetActive(visible);
                amountLabel.gameObject.SetActive(visible);
                return;
            }
            amountLabel.gameObject.SetActive(visible);
        }

        private static bool IsSameItem(ItemDefinition left, ItemDefinition right)
        {
            if (ReferenceEquals(left, right))
            {
                return true;
            }
            // Distinct references match only by a shared, non-empty ItemId. Two items with empty
            // ids never match unless they are the same object.
            return left != null
                   && right != null
                   && !string.IsNullOrEmpty(left.ItemId)
                   && left.ItemId == right.ItemId;
        }

        private static Camera ResolveCanvasCamera(Canvas canvas)
        {
            // Overlay canvases, and a missing canvas, give null, which is the camera
            // RectTransformUtility expects for overlay space. Other modes fall back to Camera.main
            // when the canvas has no camera.
            return canvas == null
                   || canvas.renderMode == RenderMode.ScreenSpaceOverlay
                ? null
                : canvas.worldCamera != null ? canvas.worldCamera : Camera.main;
        }
    }

    /// <summary>
    /// 与装备栏完全共用 HoverPreviewRoot/WorldHoverDetailsView；右键消耗事件，避免点击也被视为 outside click。
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("")]
    public sealed class PersistentPassiveItemIconDetailsView : MonoBehaviour, IPointerClickHandler
    {
        /// <summary>
        /// Item set by the bar's Refresh. Right clicks toggle the details for it.
        /// </summary>
        private ItemDefinition item;

        public ItemDefinition Item => item;

        public void Configure(ItemDefinition value)
        {
            // Details shown for this icon are hidden when its item changes, so a stale panel is
            // not left for the old item.
            if (item != value)
            {
                WorldHoverDetailsView.HideInventoryItem(transform as RectTransform);
            }
            item = value;
        }

        private void OnDisable()
        {
            // A deactivated icon closes any details it opened.
            WorldHoverDetailsView.HideInventoryItem(transform as RectTransform);
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // Only a right click acts, and only when hover interaction is off, no inventory drag
            // is in progress, the tutorial gate allows secondary interaction and an item is set.
            if (eventData == null
                || eventData.button != PointerEventData.InputButton.Right
                || WorldHoverDetailsView.UsesHoverInteraction
                || InventoryDragDropCoordinator.IsDragging
                || !Tutorials.TutorialSecondaryInteractionGate.AllowsSecondaryInteraction
                || item == null)
            {
                return;
            }

            WorldHoverDetailsView.ToggleInventoryItem(item, transform as RectTransform);
            // The event is marked used after toggling.
            eventData.Use();
        }
    }
}
