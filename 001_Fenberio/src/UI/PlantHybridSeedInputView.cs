/*
 * Lets the player put one parent seed stack from an inventory slot into a hybridization column and
 * split a seed count across head, body and root parts. Bind stores the container, the slot index,
 * the current per-part counts, a total limit clamped to 0..9 and the caller's callbacks, then
 * Refresh redraws the panel. Refresh reads the slot, shows the mature plant sprite, name and
 * details, writes each part's count, and rebinds the buttons, pull sliders and distribution bar.
 * Buttons, sliders, the bar and drops never change the counts here; they only invoke callbacks, so
 * the caller must update its state and bind again. Hover over the root slider and over the details
 * view's range description is merged into one RootRangeHoverChanged event.
 */
using System;
using DG.Tweening;
using Fenberio.Farming;
using Fenberio.Farming.Hybridization;
using Fenberio.Inventory;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Fenberio.UI
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Plant Hybrid Seed Input")]
    public sealed class PlantHybridSeedInputView : MonoBehaviour
    {
        [SerializeField] private TMP_Text titleLabel;
        [SerializeField] private Image maturePreview;
        [SerializeField] private TMP_Text matureNameLabel;
        [Header("亲本种子投入")]
        [SerializeField] private HotbarSlotView seedSlot;
        /// <summary>
        /// Kept only so Bind and Refresh can clear, disable and hide it; the properties below still
        /// expose it.
        /// </summary>
        [SerializeField, HideInInspector] private HotbarSlotView bodySeedSlot;
        [SerializeField, HideInInspector] private HotbarSlotView rootSeedSlot;
        [SerializeField] private PlantHybridColumnDetailsView detailsView;
        [Header("三部件纵向分配")]
        [SerializeField] private PlantHybridPartDistributionBarView distributionBar;
        [Header("头部种子分配")]
        [SerializeField] private TMP_Text headAllocationLabel;
        [SerializeField] private Button decreaseButton;
        [SerializeField] private Button increaseButton;
        [SerializeField] private Button clearButton;
        [Header("身体种子分配")]
        [SerializeField] private TMP_Text bodyAllocationLabel;
        [SerializeField] private Button bodyDecreaseButton;
        [SerializeField] private Button bodyIncreaseButton;
        [SerializeField] private Button bodyClearButton;
        [Header("根部种子分配")]
        [SerializeField] private TMP_Text rootAllocationLabel;
        [SerializeField] private Button rootDecreaseButton;
        [SerializeField] private Button rootIncreaseButton;
        [SerializeField] private Button rootClearButton;
        /// <summary>
        /// Together with seedSlotIndex this names the one slot that holds the parent seed stack; an
        /// index of -1 means unbound, so GetStack returns null.
        /// </summary>
        private InventoryContainer container;
        /// <summary>
        /// Cap on the total across all three parts, not on each part; Bind clamps it to
        /// 0..MaximumAllocationPerParent.
        /// </summary>
        private int allocationLimit;
        /// <summary>
        /// Snapshot handed in by Bind and only read afterwards, so the display changes only when
        /// the caller binds again.
        /// </summary>
        private PlantHybridPartSeedCounts allocations;
        private Action<InventoryDragCommit, int> dropped;
        private Action<int, int> allocationChanged;
        private Action<int, int> allocationValueChanged;
        private Action<PlantHybridPartSeedCounts> distributionChanged;
        private Action<int> allocationCleared;
        /// <summary>
        /// Extra filter applied after the seed-kind check in AcceptsSeed; null accepts every seed.
        /// </summary>
        private Predicate<ItemDefinition> acceptedSeed;
        /// <summary>
        /// Per-part veto on the increase button, called with 0, 1 or 2; null allows all parts.
        /// </summary>
        private Predicate<int> canIncreaseAllocation;
        private int seedSlotIndex = -1;
        private bool interactionEnabled = true;
        /// <summary>
        /// Passed to every pull slider, and to a bar created at runtime as its default parent
        /// position.
        /// </summary>
        private bool pullTowardLeft;
        /// <summary>
        /// The three sliders are found lazily from the allocation labels by ResolvePullSliders and
        /// stay cached once found.
        /// </summary>
        private PlantHybridPartAllocationControlView headPullSlider;
        private PlantHybridPartAllocationControlView bodyPullSlider;
        private PlantHybridPartAllocationControlView rootPullSlider;
        /// <summary>
        /// The root slider this view is currently subscribed to, kept so the handler can be removed
        /// before switching controls.
        /// </summary>
        private PlantHybridPartAllocationControlView subscribedRootPullSlider;
        private PlantHybridColumnDetailsView subscribedDetailsView;
        /// <summary>
        /// The two hover sources are combined into rootRangeHovering, which holds the last value
        /// reported through RootRangeHoverChanged.
        /// </summary>
        private bool rootPullSliderHovering;
        private bool rootDescriptionHovering;
        private bool rootRangeHovering;

        /// <summary>
        /// Raised only when the combined root hover state actually flips, never on repeated equal
        /// reports.
        /// </summary>
        public event Action<bool> RootRangeHoverChanged;

        /// <summary>
        /// Upper bound for allocationLimit; RefreshControls and SetAllocationText also use 9 as the
        /// per-part ceiling.
        /// </summary>
        public const int MaximumAllocationPerParent = 9;
        public Image MaturePreview { get { return maturePreview; } }
        public HotbarSlotView SeedSlot { get { return seedSlot; } }
        /// <summary>
        /// Returns the same slot as SeedSlot, because the head slot is the single parent-seed
        /// input.
        /// </summary>
        public HotbarSlotView HeadSeedSlot { get { return seedSlot; } }
        public HotbarSlotView BodySeedSlot { get { return bodySeedSlot; } }
        public HotbarSlotView RootSeedSlot { get { return rootSeedSlot; } }
        public PlantHybridColumnDetailsView DetailsView { get { return detailsView; } }
        public PlantHybridPartDistributionBarView DistributionBar { get { return distributionBar; } }
        public TMP_Text HeadAllocationLabel { get { return headAllocationLabel; } }
        public TMP_Text BodyAllocationLabel { get { return bodyAllocationLabel; } }
        public TMP_Text RootAllocationLabel { get { return rootAllocationLabel; } }
        public PlantHybridPartSeedCounts Allocations { get { return allocations; } }
        public int AllocationLimit { get { return allocationLimit; } }
        /// <summary>
        /// Resolves the sliders first, so calling this before any refresh still works. Any kind
        /// other than Head or Body returns the root slider. The result is null when the label has
        /// no control view among its ancestors.
        /// </summary>
        public PlantHybridPartAllocationControlView GetAllocationSlider(PlantHybridPartKind kind)
        {
            ResolvePullSliders();
            if (kind == PlantHybridPartKind.Head)
            {
                return headPullSlider;
            }
            return kind == PlantHybridPartKind.Body ? bodyPullSlider : rootPullSlider;
        }

        /// <summary>
        /// Part indices 0, 1 and 2 stand for head, body and root in every callback this class
        /// raises. Labels are resolved before anything uses them.
        /// </summary>
        private void Awake()
        {
            ResolveAllocationLabels();
            SubscribeDetailsView(detailsView);
            AddControlListeners(decreaseButton, increaseButton, clearButton, 0);
            AddControlListeners(bodyDecreaseButton, bodyIncreaseButton, bodyClearButton, 1);
            AddControlListeners(rootDecreaseButton, rootIncreaseButton, rootClearButton, 2);
            // Body and root parent seeds are carried by the split's head/body/root
            // distribution bar. The old inventory slots must not remain clickable
            // alongside that single parent-seed input.
            DisableLegacySlot(bodySeedSlot);
            DisableLegacySlot(rootSeedSlot);
        }

        /// <summary>
        /// Drops both event subscriptions so destroyed views no longer receive hover callbacks.
        /// RemoveAllListeners clears every runtime listener on these buttons, not only the ones
        /// Awake added.
        /// </summary>
        private void OnDestroy()
        {
            SubscribeRootPullSlider(null);
            SubscribeDetailsView(null);
            RemoveControlListeners(decreaseButton, increaseButton, clearButton);
            RemoveControlListeners(bodyDecreaseButton, bodyIncreaseButton, bodyClearButton);
            RemoveControlListeners(rootDecreaseButton, rootIncreaseButton, rootClearButton);
        }

        /// <summary>
        /// Main entry point, which must run before the panel is usable. It replaces every callback
        /// on each call and clamps the limit: 12 becomes 9 and -3 becomes 0. Only the head slot is
        /// bound to the inventory. Legacy slots are disabled again because ConfigureReferences may
        /// have assigned them after Awake. It ends with a full Refresh.
        /// </summary>
        public void Bind(
            InventoryContainer valueContainer,
            int index,
            PlantHybridPartSeedCounts valueAllocations,
            int maximumAllocatedSeeds,
            Predicate<ItemDefinition> acceptsSeed,
            Action<InventoryDragCommit, int> onDropped,
            Action<int, int> onAllocationChanged,
            Action<int> onAllocationCleared,
            Predicate<int> canIncrease = null,
            Action<int, int> onAllocationValueChanged = null,
            Action<PlantHybridPartSeedCounts> onDistributionChanged = null)
        {
            container = valueContainer;
            seedSlotIndex = index;
            allocations = valueAllocations;
            allocationLimit = Mathf.Clamp(
                maximumAllocatedSeeds,
                0,
                MaximumAllocationPerParent);
            acceptedSeed = acceptsSeed;
            dropped = onDropped;
            allocationChanged = onAllocationChanged;
            allocationValueChanged = onAllocationValueChanged;
            distributionChanged = onDistributionChanged;
            allocationCleared = onAllocationCleared;
            canIncreaseAllocation = canIncrease;
            BindSlot(seedSlot, index);
            DisableLegacySlot(bodySeedSlot);
            DisableLegacySlot(rootSeedSlot);
            Refresh();
        }

        /// <summary>
        /// Binds with default counts and no seed filter. No increase veto, slider-value or
        /// distribution callback is set, so slider requests fall back to allocationChanged with a
        /// delta. The maximum is clamped to 0..9 before forwarding.
        /// </summary>
        public void Bind(
            InventoryContainer valueContainer,
            int index,
            int maxAmount,
            Action<InventoryDragCommit, int> onDropped,
            Action<int, int> onAmountChanged,
            Action<int> onCleared)
        {
            Bind(
                valueContainer,
                index,
                default,
                Mathf.Min(MaximumAllocationPerParent, Mathf.Max(0, maxAmount)),
                null,
                onDropped,
                onAmountChanged,
                onCleared);
        }

        /// <summary>
        /// Reads the amounts already in three slots as the existing counts, but only headIndex
        /// becomes the seed slot. The limit is the sum of the three maxima, clamped: 4 + 3 + 5 = 12
        /// gives 9. A null container or an out-of-range index contributes 0.
        /// </summary>
        public void Bind(
            InventoryContainer valueContainer,
            int headIndex,
            int bodyIndex,
            int rootIndex,
            int headMaximum,
            int bodyMaximum,
            int rootMaximum,
            Predicate<ItemDefinition> acceptsSeed,
            Action<InventoryDragCommit, int> onDropped,
            Action<int, int> onAmountChanged,
            Action<int> onCleared)
        {
            PlantHybridPartSeedCounts existing = new PlantHybridPartSeedCounts(
                GetAmount(valueContainer, headIndex),
                GetAmount(valueContainer, bodyIndex),
                GetAmount(valueContainer, rootIndex));
            Bind(
                valueContainer,
                headIndex,
                existing,
                Mathf.Min(
                    MaximumAllocationPerParent,
                    Mathf.Max(
                        0,
                        headMaximum + bodyMaximum + rootMaximum)),
                acceptsSeed,
                onDropped,
                onAmountChanged,
                onCleared);
        }

        /// <summary>
        /// A null title is shown as an empty string; nothing happens without a label.
        /// </summary>
        public void SetTitle(string value)
        {
            if (titleLabel != null)
            {
                titleLabel.text = value ?? string.Empty;
            }
        }

        /// <summary>
        /// The bar is resolved first so that a bar created now takes its default position from the
        /// new direction. After that only the sliders are rebound.
        /// </summary>
        public void SetPullDirection(bool towardLeft)
        {
            pullTowardLeft = towardLeft;
            ResolveDistributionBar();
            RefreshPullSliders();
        }

        /// <summary>
        /// Forwards to the details view and does nothing when it is absent.
        /// </summary>
        public void SetPartProbabilities(float chance)
        {
            detailsView?.SetPartProbabilities(chance);
        }

        public void SetPartProbabilities(
            float headChance,
            float bodyChance,
            float rootChance)
        {
            detailsView?.SetPartProbabilities(headChance, bodyChance, rootChance);
        }

        public void ClearPartProbabilities()
        {
            detailsView?.ClearProbabilities();
        }

        /// <summary>
        /// Returns null when there is no details view, so callers must accept a null tween.
        /// </summary>
        public Tween PlayInheritanceFeedback(
            bool headInherited,
            bool bodyInherited,
            bool rootInherited,
            float pulseScale,
            int flashCount,
            float flashPhaseDuration,
            float holdDuration,
            float restoreDuration)
        {
            return detailsView?.PlayInheritanceFeedback(
                headInherited,
                bodyInherited,
                rootInherited,
                pulseScale,
                flashCount,
                flashPhaseDuration,
                holdDuration,
                restoreDuration);
        }

        public void ResetInheritanceFeedback()
        {
            detailsView?.ResetInheritanceFeedback();
        }

        /// <summary>
        /// Only the head slot's toggle is switched, since the legacy slots stay disabled. Every
        /// callback path also checks interactionEnabled, so input is ignored even if a control
        /// still reacts.
        /// </summary>
        public void SetInteractionEnabled(bool value)
        {
            interactionEnabled = value;
            SetSlotInteraction(seedSlot, value);
            RefreshControls();
            RefreshPullSliders();
            RefreshDistributionBar();
        }

        /// <summary>
        /// Labels are resolved first because the allocation text and the pull sliders both depend
        /// on them. An empty slot shows the seed tips, the empty details layout and the waiting
        /// text. The plant found here is passed to the bar to avoid a second registry lookup.
        /// </summary>
        public void Refresh()
        {
            ResolveAllocationLabels();
            ItemStack stack = GetStack();
            seedSlot?.SetContent(stack);
            RefreshSeedTips(stack == null);
            DisableLegacySlot(bodySeedSlot);
            DisableLegacySlot(rootSeedSlot);
            // A seed with no registered plant is shown like an empty slot, but the slot still
            // counts as occupied, so the allocation controls stay enabled.
            PlantDefinition plant = stack != null ? PlantRegistry.FindBySeed(stack.Item) : null;
            Sprite matureIcon = plant != null
                ? plant.GetStageSprite(PlantStage.Mature)
                : null;
            if (maturePreview != null)
            {
                maturePreview.sprite = matureIcon;
                maturePreview.enabled = matureIcon != null;
                maturePreview.preserveAspect = true;
                // The preview object stays active either way; when there is no sprite, only the
                // Image component is disabled.
                maturePreview.gameObject.SetActive(true);
            }
            if (matureNameLabel != null)
            {
                matureNameLabel.text = plant != null
                    ? plant.DisplayName + " · 成熟形态"
                    : "等待投入种子";
            }
            if (plant != null)
            {
                detailsView?.Show(plant);
            }
            else
            {
                detailsView?.ShowEmptyLayout();
            }
            // Each label shows its part's count clamped to 0..9.
            SetAllocationText(headAllocationLabel, allocations.Head);
            SetAllocationText(bodyAllocationLabel, allocations.Body);
            SetAllocationText(rootAllocationLabel, allocations.Root);
            RefreshControls();
            RefreshPullSliders();
            RefreshDistributionBar(plant);
        }

        /// <summary>
        /// Transform.Find with a plain name searches only the slot's direct children for "Tips".
        /// </summary>
        private void RefreshSeedTips(bool visible)
        {
            Transform seedTips = seedSlot != null ? seedSlot.transform.Find("Tips") : null;
            if (seedTips != null)
            {
                seedTips.gameObject.SetActive(visible);
            }
        }

        /// <summary>
        /// Assigns the references and subscribes to the new details view. Click listeners are added
        /// only in Awake, so buttons assigned after Awake get no handlers from this class.
        /// </summary>
        public void ConfigureReferences(
            TMP_Text valueTitle,
            Image valueMaturePreview,
            TMP_Text valueMatureName,
            HotbarSlotView valueSeedSlot,
            PlantHybridColumnDetailsView valueDetailsView,
            TMP_Text valueEmpty,
            Button decrease,
            Button increase,
            Button clear)
        {
            titleLabel = valueTitle;
            maturePreview = valueMaturePreview;
            matureNameLabel = valueMatureName;
            seedSlot = valueSeedSlot;
            detailsView = valueDetailsView;
            SubscribeDetailsView(detailsView);
            decreaseButton = decrease;
            increaseButton = increase;
            clearButton = clear;
        }

        /// <summary>
        /// The head slot becomes the seed slot. The body and root slots are stored only as legacy
        /// slots, which Bind and Refresh then clear and hide.
        /// </summary>
        public void ConfigureReferences(
            TMP_Text valueTitle,
            Image valueMaturePreview,
            TMP_Text valueMatureName,
            HotbarSlotView headSlot,
            HotbarSlotView bodySlot,
            HotbarSlotView rootSlot,
            PlantHybridColumnDetailsView valueDetailsView,
            TMP_Text valueEmpty,
            Button headDecrease,
            Button headIncrease,
            Button headClear,
            Button bodyDecrease,
            Button bodyIncrease,
            Button bodyClear,
            Button rootDecrease,
            Button rootIncrease,
            Button rootClear)
        {
            titleLabel = valueTitle;
            maturePreview = valueMaturePreview;
            matureNameLabel = valueMatureName;
            seedSlot = headSlot;
            bodySeedSlot = bodySlot;
            rootSeedSlot = rootSlot;
            detailsView = valueDetailsView;
            SubscribeDetailsView(detailsView);
            decreaseButton = headDecrease;
            increaseButton = headIncrease;
            clearButton = headClear;
            bodyDecreaseButton = bodyDecrease;
            bodyIncreaseButton = bodyIncrease;
            bodyClearButton = bodyClear;
            rootDecreaseButton = rootDecrease;
            rootIncreaseButton = rootIncrease;
            rootClearButton = rootClear;
        }

        /// <summary>
        /// ResolvePullSliders fills only null slider fields, so sliders already found through
        /// earlier labels are kept.
        /// </summary>
        public void ConfigureAllocationLabels(TMP_Text head, TMP_Text body, TMP_Text root)
        {
            headAllocationLabel = head;
            bodyAllocationLabel = body;
            rootAllocationLabel = root;
        }

        /// <summary>
        /// A non-null bar set here prevents ResolveDistributionBar from searching for or creating
        /// one.
        /// </summary>
        public void ConfigureDistributionBar(PlantHybridPartDistributionBarView value)
        {
            distributionBar = value;
        }

        /// <summary>
        /// After this, DisableLegacySlot skips these slots, and their objects keep whatever state
        /// they had.
        /// </summary>
        public void ClearLegacyPartSeedSlots()
        {
            bodySeedSlot = null;
            rootSeedSlot = null;
        }

        /// <summary>
        /// An out-of-range index clears the slot's content but does not hide it. A valid index
        /// binds it with the seed filter and routes drops through HandleDrop.
        /// </summary>
        private void BindSlot(HotbarSlotView slot, int index)
        {
            if (slot == null)
            {
                return;
            }
            if (container == null || index < 0 || index >= container.SlotCount)
            {
                slot.ClearContent();
                return;
            }
            slot.gameObject.SetActive(true);
            slot.BindInventorySlot(index, container, AcceptsSeed, HandleDrop, null);
        }

        /// <summary>
        /// Example: a non-seed item is rejected before acceptedSeed is consulted, and a seed passes
        /// only if acceptedSeed is null or returns true.
        /// </summary>
        private bool AcceptsSeed(ItemDefinition item)
        {
            return item != null
                && item.Kind == ItemKind.Seed
                && (acceptedSeed == null || acceptedSeed(item));
        }

        /// <summary>
        /// An empty stack is normalized to null, so every occupied check in this class is a simple
        /// null test.
        /// </summary>
        private ItemStack GetStack()
        {
            ItemStack stack = container != null && seedSlotIndex >= 0
                ? container.GetSlot(seedSlotIndex)
                : null;
            return stack == null || stack.IsEmpty ? null : stack;
        }

        /// <summary>
        /// Each lambda captures its part index, so head, body and root buttons report 0, 1 or 2,
        /// with a delta of -1 or +1.
        /// </summary>
        private void AddControlListeners(
            Button decrease,
            Button increase,
            Button clear,
            int partIndex)
        {
            decrease?.onClick.AddListener(() => ChangeAllocation(partIndex, -1));
            increase?.onClick.AddListener(() => ChangeAllocation(partIndex, 1));
            clear?.onClick.AddListener(() => ClearAllocation(partIndex));
        }

        private static void RemoveControlListeners(Button decrease, Button increase, Button clear)
        {
            decrease?.onClick.RemoveAllListeners();
            increase?.onClick.RemoveAllListeners();
            clear?.onClick.RemoveAllListeners();
        }

        /// <summary>
        /// A zero delta is ignored; RequestAllocationValue can produce one when the requested value
        /// equals the current value.
        /// </summary>
        private void ChangeAllocation(int partIndex, int delta)
        {
            if (!interactionEnabled || delta == 0)
            {
                return;
            }
            allocationChanged?.Invoke(partIndex, delta);
        }

        private void ClearAllocation(int partIndex)
        {
            if (!interactionEnabled)
            {
                return;
            }
            allocationCleared?.Invoke(partIndex);
        }

        /// <summary>
        /// All three parts share the same total, so reaching the limit disables increase on every
        /// part at once.
        /// </summary>
        private void RefreshControls()
        {
            bool occupied = GetStack() != null;
            int total = allocations.Total;
            RefreshControls(allocations.Head, occupied, total, decreaseButton, increaseButton, clearButton, 0);
            RefreshControls(allocations.Body, occupied, total, bodyDecreaseButton, bodyIncreaseButton, bodyClearButton, 1);
            RefreshControls(allocations.Root, occupied, total, rootDecreaseButton, rootIncreaseButton, rootClearButton, 2);
        }

        /// <summary>
        /// Sliders are only interactive with a seed present. Each slider gets its own part's value
        /// and the shared limit, and its callback reports the requested absolute value for its part
        /// index.
        /// </summary>
        private void RefreshPullSliders()
        {
            ResolvePullSliders();
            bool occupied = GetStack() != null;
            bool interactive = interactionEnabled && occupied;
            headPullSlider?.BindPullSlider(
                allocations.Head,
                allocationLimit,
                interactive,
                pullTowardLeft,
                requested => RequestAllocationValue(0, requested));
            bodyPullSlider?.BindPullSlider(
                allocations.Body,
                allocationLimit,
                interactive,
                pullTowardLeft,
                requested => RequestAllocationValue(1, requested));
            rootPullSlider?.BindPullSlider(
                allocations.Root,
                allocationLimit,
                interactive,
                pullTowardLeft,
                requested => RequestAllocationValue(2, requested));
        }

        /// <summary>
        /// The bar's icon comes from the seed item's icon, or else from the plant's mature sprite,
        /// so it may be null.
        /// </summary>
        private void RefreshDistributionBar(PlantDefinition plant = null)
        {
            ResolveDistributionBar();
            ItemStack stack = GetStack();
            if (plant == null)
            {
                plant = stack != null
                    ? PlantRegistry.FindBySeed(stack.Item)
                    : null;
            }
            Sprite icon = stack?.Item?.Icon;
            if (icon == null && plant != null)
            {
                icon = plant.GetStageSprite(PlantStage.Mature);
            }
            distributionBar?.Bind(
                allocations,
                allocationLimit,
                interactionEnabled && stack != null,
                icon,
                RequestDistribution);
        }

        /// <summary>
        /// Uses the assigned bar, else a child found even when inactive, else creates one, but only
        /// in play mode so edit-time refreshes never add objects. The created bar ignores layout so
        /// a parent layout group does not move it.
        /// </summary>
        private void ResolveDistributionBar()
        {
            if (distributionBar != null)
            {
                return;
            }
            distributionBar = GetComponentInChildren<PlantHybridPartDistributionBarView>(true);
            if (distributionBar != null || !Application.isPlaying)
            {
                return;
            }
            GameObject barObject = new GameObject(
                "PartDistributionBar",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image),
                typeof(CanvasGroup),
                typeof(LayoutElement),
                typeof(PlantHybridPartDistributionBarView));
            barObject.transform.SetParent(transform, false);
            barObject.layer = gameObject.layer;
            barObject.GetComponent<LayoutElement>().ignoreLayout = true;
            distributionBar = barObject.GetComponent<PlantHybridPartDistributionBarView>();
            distributionBar.SetDefaultParentPosition(pullTowardLeft);
            distributionBar.EnsureAuthoredVisuals();
        }

        /// <summary>
        /// The bar proposes a whole new split; the caller decides whether to apply it.
        /// </summary>
        private void RequestDistribution(PlantHybridPartSeedCounts value)
        {
            if (!interactionEnabled)
            {
                return;
            }
            distributionChanged?.Invoke(value);
        }

        /// <summary>
        /// Re-subscribes the details view in case the field was replaced.
        /// GetComponentInParent(true) also finds inactive control views above each label.
        /// </summary>
        private void ResolvePullSliders()
        {
            SubscribeDetailsView(detailsView);
            if (headPullSlider == null && headAllocationLabel != null)
            {
                headPullSlider = headAllocationLabel
                    .GetComponentInParent<PlantHybridPartAllocationControlView>(true);
            }
            if (bodyPullSlider == null && bodyAllocationLabel != null)
            {
                bodyPullSlider = bodyAllocationLabel
                    .GetComponentInParent<PlantHybridPartAllocationControlView>(true);
            }
            if (rootPullSlider == null && rootAllocationLabel != null)
            {
                rootPullSlider = rootAllocationLabel
                    .GetComponentInParent<PlantHybridPartAllocationControlView>(true);
            }
            SubscribeRootPullSlider(rootPullSlider);
        }

        /// <summary>
        /// Passing the current control does nothing, which prevents a double subscription; null
        /// just unsubscribes.
        /// </summary>
        private void SubscribeRootPullSlider(
            PlantHybridPartAllocationControlView control)
        {
            if (subscribedRootPullSlider == control)
            {
                return;
            }
            if (subscribedRootPullSlider != null)
            {
                subscribedRootPullSlider.HoverChanged -=
                    HandleRootPullSliderHoverChanged;
            }
            subscribedRootPullSlider = control;
            if (subscribedRootPullSlider != null)
            {
                subscribedRootPullSlider.HoverChanged +=
                    HandleRootPullSliderHoverChanged;
            }
        }

        /// <summary>
        /// The slider's own hover flag is combined with the description flag before anything is
        /// raised.
        /// </summary>
        private void HandleRootPullSliderHoverChanged(bool hovering)
        {
            rootPullSliderHovering = hovering;
            RefreshRootRangeHoverState();
        }

        /// <summary>
        /// The description flag is reset because the new view has not reported yet; the recompute
        /// can then raise a false hover event.
        /// </summary>
        private void SubscribeDetailsView(PlantHybridColumnDetailsView view)
        {
            if (subscribedDetailsView == view)
            {
                return;
            }
            if (subscribedDetailsView != null)
            {
                subscribedDetailsView.RangeDescriptionHoverChanged -=
                    HandleRangeDescriptionHoverChanged;
            }
            subscribedDetailsView = view;
            rootDescriptionHovering = false;
            if (subscribedDetailsView != null)
            {
                subscribedDetailsView.RangeDescriptionHoverChanged +=
                    HandleRangeDescriptionHoverChanged;
            }
            RefreshRootRangeHoverState();
        }

        private void HandleRangeDescriptionHoverChanged(bool hovering)
        {
            rootDescriptionHovering = hovering;
            RefreshRootRangeHoverState();
        }

        /// <summary>
        /// Example: the slider hovers, so true is raised; the description also hovers, so nothing
        /// is raised; the slider leaves, so the state stays true; the description leaves, so false
        /// is raised.
        /// </summary>
        private void RefreshRootRangeHoverState()
        {
            bool hovering = rootPullSliderHovering || rootDescriptionHovering;
            if (rootRangeHovering == hovering)
            {
                return;
            }
            rootRangeHovering = hovering;
            RootRangeHoverChanged?.Invoke(hovering);
        }

        /// <summary>
        /// Prefers the absolute-value callback; otherwise it converts the request to a delta. Body
        /// at 2 with a request of 5 calls allocationChanged(1, 3).
        /// </summary>
        private void RequestAllocationValue(int partIndex, int requested)
        {
            if (!interactionEnabled)
            {
                return;
            }
            if (allocationValueChanged != null)
            {
                allocationValueChanged(partIndex, requested);
                return;
            }

            int current = partIndex == 0
                ? allocations.Head
                : partIndex == 1
                    ? allocations.Body
                    : allocations.Root;
            allocationChanged?.Invoke(partIndex, requested - current);
        }

        /// <summary>
        /// Increase needs value &lt; 9, total &lt; limit and no veto. With limit 6 and counts
        /// 2/3/1, total is 6, so increase is off for all parts while decrease and clear stay on for
        /// every nonzero part.
        /// </summary>
        private void RefreshControls(
            int value,
            bool occupied,
            int total,
            Button decrease,
            Button increase,
            Button clear,
            int partIndex)
        {
            if (decrease != null)
            {
                decrease.interactable = interactionEnabled && occupied && value > 0;
            }
            if (increase != null)
            {
                increase.interactable =
                    interactionEnabled && occupied && value < 9 && total < allocationLimit
                    && (canIncreaseAllocation == null || canIncreaseAllocation(partIndex));
            }
            if (clear != null)
            {
                clear.interactable = interactionEnabled && occupied && value > 0;
            }
        }

        /// <summary>
        /// Skips a missing slot or a slot without a toggle.
        /// </summary>
        private static void SetSlotInteraction(HotbarSlotView slot, bool value)
        {
            if (slot?.Toggle != null)
            {
                slot.Toggle.interactable = value;
            }
        }

        /// <summary>
        /// Clears the content, blocks the toggle and hides the object, so the legacy slot can
        /// neither show nor accept a seed.
        /// </summary>
        private static void DisableLegacySlot(HotbarSlotView slot)
        {
            if (slot == null)
            {
                return;
            }
            slot.ClearContent();
            SetSlotInteraction(slot, false);
            slot.gameObject.SetActive(false);
        }

        /// <summary>
        /// Passes the slot's own index through, so the caller knows which inventory slot received
        /// the drop.
        /// </summary>
        private void HandleDrop(InventoryDragCommit commit, int index)
        {
            dropped?.Invoke(commit, index);
        }

        /// <summary>
        /// Fallback for labels not wired in the inspector, found by these exact object names.
        /// </summary>
        private void ResolveAllocationLabels()
        {
            if (headAllocationLabel == null)
            {
                headAllocationLabel = FindText("HeadAllocationValue");
            }
            if (bodyAllocationLabel == null)
            {
                bodyAllocationLabel = FindText("BodyAllocationValue");
            }
            if (rootAllocationLabel == null)
            {
                rootAllocationLabel = FindText("RootAllocationValue");
            }
        }

        /// <summary>
        /// Includes inactive children and this object itself, and returns the first exact name
        /// match in hierarchy order, or null.
        /// </summary>
        private TMP_Text FindText(string objectName)
        {
            TMP_Text[] labels = GetComponentsInChildren<TMP_Text>(true);
            for (int index = 0; index < labels.Length; index++)
            {
                if (labels[index] != null && labels[index].name == objectName)
                {
                    return labels[index];
                }
            }
            return null;
        }

        /// <summary>
        /// Clamping affects only the displayed text, never the stored counts.
        /// </summary>
        private static void SetAllocationText(TMP_Text label, int value)
        {
            if (label == null)
            {
                return;
            }
            label.text = Mathf.Clamp(value, 0, 9).ToString();
        }

        /// <summary>
        /// A null container, an out-of-range index or an empty stack all count as 0.
        /// </summary>
        private static int GetAmount(InventoryContainer valueContainer, int index)
        {
            if (valueContainer == null || index < 0 || index >= valueContainer.SlotCount)
            {
                return 0;
            }
            ItemStack stack = valueContainer.GetSlot(index);
            return stack == null || stack.IsEmpty ? 0 : stack.Amount;
        }
    }

    /// <summary>
    /// A static holder for one item definition shared across the whole process; nothing in this
    /// file sets or reads it.
    /// </summary>
    internal static class PlantHybridSeedDragPayload
    {
        public static ItemDefinition Item { get; set; }
    }
}
