/*
 * Runs plant seed hybridization as a Unity panel. Two input slots hold the parent seed stacks,
 * each parent's seeds are split across head, body and root parts, and a three-slot output
 * container receives the results. Changes to the bound storage, inventory or inputs all flow into
 * Refresh, which clamps allocations, rebinds the input views, updates recommendations and rebuilds
 * the preview that gates the hybridize button. Hybridize runs a batch through
 * PlantHybridizationService, can play a slot-machine spin and inheritance flashes, then locks the
 * panel in a pending-pickup state until the results are moved out. Bind has to come before
 * hybridizing, and Unbind or FlushPendingItems send seeds back to their containers.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using Fenberio.Audio;
using Fenberio.Farming;
using Fenberio.Farming.Hybridization;
using Fenberio.Inventory;
using Fenberio.Tutorials;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Fenberio.UI
{
    /// <summary>
    /// 杂交操作面板。
    /// 左右两个输入槽分别投入亲代植物种子，结果输出槽展示生成的种子。
    /// 可以通过 <see cref="Unbind"/> 解绑后重新绑定到其他仓库或背包。
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Plant Hybridization Panel")]
    public sealed class PlantHybridizationPanel : MonoBehaviour
    {
        /// <summary>
        /// Used to evaluate probabilities, previews and recommendations. When it is null,
        /// allocation increases skip the chance check, the preview shows a setup message and
        /// hybridization stays disabled.
        /// </summary>
        [Header("参数")]
        [SerializeField] private PlantHybridizationSettings settings;

        /// <summary>
        /// The left view is always bound to input slot 0 and the right view to slot 1. Both share
        /// the same inputs container and the same callbacks, which differ only in the parent flag
        /// they pass.
        /// </summary>
        [Header("投入")]
        [SerializeField] private PlantHybridSeedInputView leftInput;
        [SerializeField] private PlantHybridSeedInputView rightInput;

        [Header("结果")]
        [SerializeField] private PlantHybridResultView resultView;
        [SerializeField] private Button hybridizeButton;
        [SerializeField] private Button clearButton;
        [SerializeField] private Button returnResultsButton;
        [SerializeField] private TMP_Text statusLabel;
        [SerializeField] private TMP_Text totalSeedCountLabel;

        /// <summary>
        /// A missing toggle reads as disabled through MutualExclusionEnabled, so without it both
        /// parents may put seeds into the same part.
        /// </summary>
        [Header("分配规则")]
        [Tooltip("开启后，同一个部件只能由左侧或右侧其中一名亲本投入种子。默认开启。")]
        [SerializeField] private Toggle mutualExclusionToggle;

        /// <summary>
        /// Setting slotMachineView makes EnsureProbabilityRings build rings from the input detail
        /// views, and it makes a successful hybridize play a spin before results are shown. When it
        /// is absent, only the flash feedback path runs.
        /// </summary>
        [Header("老虎机表现（经典界面可不配置）")]
        [SerializeField] private PlantHybridSlotMachineView slotMachineView;
        [SerializeField] private PlantHybridProbabilityRingSetView probabilityRings;

        [Header("植物推荐（老虎机界面）")]
        [SerializeField] private PlantHybridRecommendationGridView recommendationGrid;

        /// <summary>
        /// These five values are passed unchanged to each input view's PlayInheritanceFeedback.
        /// OnValidate clamps them to the same ranges that the attributes declare.
        /// </summary>
        [Header("Success Inheritance Feedback")]
        [Tooltip("被孩子继承的词条闪烁时的最大缩放倍率。1 表示不放大。")]
        [SerializeField, Range(1f, 1.3f)] private float inheritedPulseScale = 1.08f;
        [Tooltip("被孩子继承的词条完整闪烁的次数。一次包含变暗放大和恢复两个阶段。")]
        [SerializeField, Range(1, 4)] private int inheritedFlashCount = 2;
        [Tooltip("继承词条单个闪烁阶段的持续时间（秒）。一次完整闪烁包含两个阶段，因此总时长为该值的两倍。")]
        [SerializeField, Min(0.01f)] private float inheritedFlashPhaseDuration = 0.1f;
        [Tooltip("继承词条完成闪烁后，保持结果状态的时间（秒）。")]
        [SerializeField, Min(0f)] private float inheritanceHoldDuration = 0.12f;
        [Tooltip("词条从继承结果状态恢复到正常透明度和缩放所需的时间（秒）。恢复完成后才继续显示杂交结果。")]
        [SerializeField, Min(0.01f)] private float inheritanceRestoreDuration = 0.18f;

        /// <summary>
        /// ConfigureReferences sets both of these to null.
        /// </summary>
        [SerializeField, HideInInspector] private RectTransform seedListRoot;
        [SerializeField, HideInInspector] private PlantHybridSeedOptionView seedOptionTemplate;

        /// <summary>
        /// Index of each parent in the inputs and origins arrays. The left parent always uses slot
        /// 0.
        /// </summary>
        private const int LeftSeedSlot = 0;
        private const int RightSeedSlot = 1;
        /// <summary>
        /// Capacity of the resultOutput container. The pending result count shown by the slot
        /// machine comes from the batch's result list.
        /// </summary>
        private const int HybridResultCount = 3;
        /// <summary>
        /// Part indices. Head is 0 and body is 1, and GetAllocation and SetAllocation treat any
        /// other index as root, so loops run over 0..PartCount-1.
        /// </summary>
        private const int PartCount = 3;
        private const int HeadPartIndex = 0;
        private const int BodyPartIndex = 1;
        /// <summary>
        /// Per-parent ceiling on allocated seeds. It applies even when the stack holds more: a
        /// stack of 14 seeds still allows only 9 to be allocated.
        /// </summary>
        private const int MaximumSeedCount = 9;

        public bool IsInheritanceFeedbackPlaying { get => inheritanceFeedbackPlaying; }
        public bool HasPendingResult { get => pendingResultPickup; }
        public InventoryContainer ResultOutput { get => resultOutput; }
        public Button ReturnResultsButton { get => returnResultsButton; }

        /// <summary>
        /// Raised only when a slider or a recommendation actually changed either parent's counts.
        /// The bool names the parent that was edited, and ApplyRecommendation raises it once for
        /// each parent.
        /// </summary>
        public event Action AllocationSliderDragged;
        public event Action<bool> ParentAllocationSliderDragged;

        /// <summary>
        /// Holds the two parent seed stacks. Seeds stay in this container until hybridization
        /// consumes them or ReturnInput moves them back out.
        /// </summary>
        private readonly InventoryContainer inputs = new(2);
        /// <summary>
        /// Receives the results of a batch. A change to it reaches HandleResultOutputChanged, which
        /// only reacts while a pickup is pending.
        /// </summary>
        private readonly InventoryContainer resultOutput = new(HybridResultCount);
        /// <summary>
        /// For each input slot, the container its stack came from. ReturnInput tries this container
        /// first, and the entry is set to null once the slot is empty.
        /// </summary>
        private readonly InventoryContainer[] origins = new InventoryContainer[2];
        /// <summary>
        /// Per-part seed counts for each parent. Each Refresh clamps them to that slot's allocation
        /// limit, and they are reset to default when seeds are dropped, cleared or returned.
        /// </summary>
        private PlantHybridPartSeedCounts leftAllocations;
        private PlantHybridPartSeedCounts rightAllocations;

        private HomeStorage storage;
        private CharacterInventory inventory;
        /// <summary>
        /// Reset to default by DestroyPreview. Its IsValid drives whether the hybridize button and
        /// the slot machine are interactable, and its Left plant is used to derive inheritance when
        /// a result carries none.
        /// </summary>
        private PlantHybridPreview preview;
        /// <summary>
        /// The last result seed shown. RefreshPreview keeps showing it while the inputs are not
        /// ready, and any edit to the inputs or allocations sets it back to null.
        /// </summary>
        private ItemDefinition completedResult;
        /// <summary>
        /// While true, Refresh returns at once, so the Changed events raised during bulk moves do
        /// not rebuild the UI halfway through.
        /// </summary>
        private bool suppressRefresh;
        private bool inheritanceFeedbackPlaying;
        /// <summary>
        /// True from a successful hybridize until the output container has been emptied. While it
        /// is set, drops, allocation edits, clearing and further hybridizing are all refused.
        /// </summary>
        private bool pendingResultPickup;
        private int pendingResultCount;
        /// <summary>
        /// Set when the output was seen empty. Update then confirms it, once no drag is active,
        /// before ending the pickup.
        /// </summary>
        private bool resultTransferCheckPending;
        private bool resultOutputSubscribed;
        /// <summary>
        /// The running flash sequence, kept so that CancelInheritanceFeedback can kill it.
        /// </summary>
        private Sequence inheritanceSequence;
        /// <summary>
        /// The views that currently hold the hover handlers, kept so the handlers can be moved when
        /// leftInput or rightInput is swapped.
        /// </summary>
        private PlantHybridSeedInputView rangeHoverBoundLeftInput;
        private PlantHybridSeedInputView rangeHoverBoundRightInput;
        private bool leftRangeHovered;
        private bool rightRangeHovered;
        /// <summary>
        /// Decides which parent's range is shown when both range areas report hover at the same
        /// time.
        /// </summary>
        private bool lastHoveredRangeWasLeft;
        /// <summary>
        /// A forced result for one specific pair of parent seeds, registered by an owner object.
        /// Only that owner can clear it, and it is cleared after the first success that uses it.
        /// </summary>
        private UnityEngine.Object guaranteedResultOwner;
        private ItemDefinition guaranteedLeftParentSeed;
        private ItemDefinition guaranteedRightParentSeed;
        private ItemDefinition guaranteedResultSeed;
        /// <summary>
        /// Key of the recommendation cache. The -1 capacities and the NaN bonus are values that no
        /// real key matches, so after invalidation the next lookup rebuilds.
        /// </summary>
        private PlantHybridizationSettings recommendationCacheSettings;
        private PlantDefinition recommendationCacheLeft;
        private PlantDefinition recommendationCacheRight;
        private int recommendationCacheLeftCapacity = -1;
        private int recommendationCacheRightCapacity = -1;
        private bool recommendationCacheMutualExclusion;
        private float recommendationCacheSeedBonus = float.NaN;
        private IReadOnlyList<PlantHybridRecommendation> cachedRecommendations;

        public HomeStorage BoundStorage { get => storage; }

        public CharacterInventory BoundInventory { get => inventory; }
        public ItemDefinition LeftParentSeed { get => GetParentSeed(LeftSeedSlot); }
        public ItemDefinition RightParentSeed { get => GetParentSeed(RightSeedSlot); }
        public PlantHybridSeedInputView LeftInput { get => leftInput; }
        public PlantHybridSeedInputView RightInput { get => rightInput; }
        public PlantHybridProbabilityRingSetView ProbabilityRings { get => probabilityRings; }
        public Toggle MutualExclusionToggle { get => mutualExclusionToggle; }
        public PlantHybridRecommendationGridView RecommendationGrid { get => recommendationGrid; }

        /// <summary>
        /// False when no toggle is assigned.
        /// </summary>
        public bool MutualExclusionEnabled =>
            mutualExclusionToggle != null && mutualExclusionToggle.isOn;

        public bool LeftParentHasAllocation => leftAllocations.HasAny;
        public bool RightParentHasAllocation => rightAllocations.HasAny;
        public int LeftParentAllocationTotal => leftAllocations.Total;
        public int RightParentAllocationTotal => rightAllocations.Total;
        public int ParentAllocationTotal => LeftParentAllocationTotal + RightParentAllocationTotal;

        /// <summary>辅助装备在当前背包上提供的杂交种子影响加成。</summary>
        public float HybridizationSeedInfluenceBonus =>
            AuxiliaryEquipmentEffects.Resolve(inventory).HybridizationSeedInfluenceBonus;

        /// <summary>
        /// Registers or replaces the forced result. It returns false, and leaves any earlier
        /// override in place, when an argument is null or both parents are the same reference.
        /// </summary>
        public bool SetGuaranteedResultOverride(
            UnityEngine.Object owner,
            ItemDefinition leftParent,
            ItemDefinition rightParent,
            ItemDefinition resultSeed)
        {
            if (owner == null
                || leftParent == null
                || rightParent == null
                || resultSeed == null
                || leftParent == rightParent)
            {
                return false;
            }
            // A different owner simply takes over, after which the earlier owner can no longer
            // clear the override.
            guaranteedResultOwner = owner;
            guaranteedLeftParentSeed = leftParent;
            guaranteedRightParentSeed = rightParent;
            guaranteedResultSeed = resultSeed;
            return true;
        }

        /// <summary>
        /// Ignored unless the caller is the owner that registered the override, so one system
        /// cannot drop another's override.
        /// </summary>
        public void ClearGuaranteedResultOverride(UnityEngine.Object owner)
        {
            if (owner == null || guaranteedResultOwner != owner)
            {
                return;
            }
            guaranteedResultOwner = null;
            guaranteedLeftParentSeed = null;
            guaranteedRightParentSeed = null;
            guaranteedResultSeed = null;
        }

        /// <summary>
        /// Returns the forced seed when the given parents match the registered pair in either
        /// order, and returns null otherwise. For a pair registered as (A, B), the input pairs (A,
        /// B) and (B, A) both return the forced seed, while (A, C) returns null.
        /// </summary>
        public ItemDefinition GetGuaranteedResultForParents(
            ItemDefinition leftParent,
            ItemDefinition rightParent)
        {
            if (guaranteedResultOwner == null || guaranteedResultSeed == null)
            {
                return null;
            }
            // Identity is compared through PlantHybridizationService.MatchesSeedIdentity rather
            // than by reference.
            bool sameOrder =
                PlantHybridizationService.MatchesSeedIdentity(leftParent, guaranteedLeftParentSeed)
                && PlantHybridizationService.MatchesSeedIdentity(rightParent, guaranteedRightParentSeed);
            bool swappedOrder =
                PlantHybridizationService.MatchesSeedIdentity(leftParent, guaranteedRightParentSeed)
                && PlantHybridizationService.MatchesSeedIdentity(rightParent, guaranteedLeftParentSeed);
            if (!sameOrder && !swappedOrder)
            {
                return null;
            }
            return guaranteedResultSeed;
        }

        /// <summary>
        /// Wires the buttons, the toggle and the lever once. The full Refresh waits for OnEnable,
        /// which runs after Awake on an active object.
        /// </summary>
        private void Awake()
        {
            ResolveTotalSeedCountLabel();
            ResolveRecommendationGrid();
            BindRangeHoverFeedback();
            EnsureProbabilityRings();
            EnsureResultOutputSubscription();
            hybridizeButton?.onClick.AddListener(Hybridize);
            clearButton?.onClick.AddListener(ClearSelection);
            returnResultsButton?.onClick.AddListener(ReturnAllResults);
            mutualExclusionToggle?.onValueChanged.AddListener(HandleMutualExclusionChanged);
            if (slotMachineView != null)
            {
                slotMachineView.LeverPulled += Hybridize;
            }

            // Initial placeholder shown until the first Refresh replaces it.
            resultView?.ShowQuestion("请放入两种种子");
            SetStatus(string.Empty, false);
            RefreshReturnResultsButton();
        }

        /// <summary>
        /// Removes every handler that Awake added. It then returns both the inputs and any pending
        /// results while storage and inventory are still bound, and only after that unbinds and
        /// releases the preview's runtime assets.
        /// </summary>
        private void OnDestroy()
        {
            UnbindRangeHoverFeedback();
            CancelInheritanceFeedback();
            if (resultOutputSubscribed)
            {
                resultOutput.Changed -= HandleResultOutputChanged;
                resultOutputSubscribed = false;
            }
            hybridizeButton?.onClick.RemoveListener(Hybridize);
            clearButton?.onClick.RemoveListener(ClearSelection);
            returnResultsButton?.onClick.RemoveListener(ReturnAllResults);
            mutualExclusionToggle?.onValueChanged.RemoveListener(HandleMutualExclusionChanged);
            if (slotMachineView != null)
            {
                slotMachineView.LeverPulled -= Hybridize;
            }
            // Must come before Unbind, because FlushPendingItems does nothing once both containers
            // are null, and Unbind alone does not return the results.
            FlushPendingItems();
            Unbind();
            DestroyPreview();
        }

        /// <summary>
        /// Rebinds the hover handlers and rings in case references changed while the panel was
        /// disabled, then rebuilds everything.
        /// </summary>
        private void OnEnable()
        {
            BindRangeHoverFeedback();
            EnsureProbabilityRings();
            SetStatus(string.Empty, false);
            Refresh();
        }

        /// <summary>
        /// Drops hover state and stops any feedback in progress. The killed tween does not reach
        /// its completion callback, so CancelInheritanceFeedback resets the flags directly.
        /// </summary>
        private void OnDisable()
        {
            ClearRangeHoverFeedback();
            CancelInheritanceFeedback();
            DestroyPreview();
        }

        /// <summary>
        /// Repeats the inspector Range and Min limits so that values set from scripts or serialized
        /// data stay in range.
        /// </summary>
        private void OnValidate()
        {
            inheritedPulseScale = Mathf.Clamp(inheritedPulseScale, 1f, 1.3f);
            inheritedFlashCount = Mathf.Clamp(inheritedFlashCount, 1, 4);
            inheritedFlashPhaseDuration = Mathf.Max(0.01f, inheritedFlashPhaseDuration);
            inheritanceHoldDuration = Mathf.Max(0f, inheritanceHoldDuration);
            inheritanceRestoreDuration = Mathf.Max(0.01f, inheritanceRestoreDuration);
        }

        /// <summary>
        /// Finishes a pickup only after the output was seen empty and no drag is in progress. If a
        /// result is present again by then, the result view is shown again; otherwise the pending
        /// state ends.
        /// </summary>
        private void Update()
        {
            if (!pendingResultPickup || !resultTransferCheckPending
                || InventoryDragDropCoordinator.IsDragging)
            {
                return;
            }
            // Cleared first so that each empty-output event causes at most one check.
            resultTransferCheckPending = false;
            if (HasAnyPendingResult())
            {
                resultView?.ShowHybridized(resultOutput, 0, QuickTransferResult);
            }
            else
            {
                CompletePendingResultPickup();
            }
        }

        /// <summary>配置经典界面或复杂界面的引用。</summary>
        public void ConfigureReferences(
            PlantHybridizationSettings valueSettings,
            PlantHybridSeedInputView left,
            PlantHybridSeedInputView right,
            PlantHybridResultView result,
            Button confirm,
            Button clear,
            TMP_Text status)
        {
            // Swaps the core view references. Hover handlers and probability rings are rebound at
            // once, because both depend on the new input views.
            settings = valueSettings;
            leftInput = left;
            rightInput = right;
            BindRangeHoverFeedback();
            EnsureProbabilityRings();
            resultView = result;
            hybridizeButton = confirm;
            clearButton = clear;
            statusLabel = status;
            seedListRoot = null;
            seedOptionTemplate = null;
        }

        /// <summary>
        /// While playing, the click handler moves from the old button to the new one. Outside play
        /// mode only the reference is stored, and Awake adds the listener later.
        /// </summary>
        public void ConfigureReturnResultsButton(Button value)
        {
            if (returnResultsButton != null && Application.isPlaying)
            {
                returnResultsButton.onClick.RemoveListener(ReturnAllResults);
            }
            returnResultsButton = value;
            if (returnResultsButton != null && Application.isPlaying)
            {
                returnResultsButton.onClick.AddListener(ReturnAllResults);
            }
            RefreshReturnResultsButton();
        }

        public void ConfigureMutualExclusionToggle(Toggle value)
        {
            if (mutualExclusionToggle != null && Application.isPlaying)
            {
                mutualExclusionToggle.onValueChanged.RemoveListener(HandleMutualExclusionChanged);
            }
            mutualExclusionToggle = value;
            if (mutualExclusionToggle != null && Application.isPlaying)
            {
                mutualExclusionToggle.onValueChanged.AddListener(HandleMutualExclusionChanged);
            }
        }
        /// <summary>
        /// Moves the LeverPulled subscription to the new view while playing, then recreates the
        /// probability rings, which exist only alongside a slot machine.
        /// </summary>
        public void ConfigureSlotMachineView(
            PlantHybridSlotMachineView value)
        {
            if (slotMachineView != null && Application.isPlaying)
            {
                slotMachineView.LeverPulled -= Hybridize;
            }
            slotMachineView = value;
            if (slotMachineView != null && Application.isPlaying)
            {
                slotMachineView.LeverPulled += Hybridize;
            }
            EnsureProbabilityRings();
        }

        /// <summary>
        /// The grid reference changed, so the cached recommendations are dropped and rebuilt on the
        /// next refresh.
        /// </summary>
        public void ConfigureRecommendationGrid(
            PlantHybridRecommendationGridView value)
        {
            recommendationGrid = value;
            InvalidateRecommendationCache();
        }

        /// <summary>
        /// Creates or fetches the ring set only when a slot machine view exists. Otherwise
        /// probabilityRings keeps whatever reference it already had.
        /// </summary>
        private void EnsureProbabilityRings()
        {
            if (slotMachineView == null)
            {
                return;
            }
            probabilityRings = PlantHybridProbabilityRingSetView.Ensure(
                this,
                leftInput != null ? leftInput.DetailsView : null,
                rightInput != null ? rightInput.DetailsView : null);
        }
        /// <summary>将面板绑定到具体仓库与背包。</summary>
        public void Bind(HomeStorage valueStorage, CharacterInventory valueInventory)
        {
            // Unbind runs first so that seeds still in the input slots return to the old storage
            // and inventory before the references are replaced.
            EnsureResultOutputSubscription();
            Unbind();
            // A completed result survives rebinding while its pickup is pending, so the result
            // view can keep showing it.
            if (!pendingResultPickup)
            {
                completedResult = null;
            }

            storage = valueStorage;
            inventory = valueInventory;
            SetStatus(string.Empty, false);

            if (storage != null)
            {
                storage.Seeds.Changed += Refresh;
            }
            if (inventory != null)
            {
                inventory.Changed += Refresh;
            }
            // Any change to the seed storage, the inventory or the input slots triggers a full
            // Refresh.
            inputs.Changed += Refresh;
            Refresh();
        }

        /// <summary>把仍在投入槽中的种子退回，并解除当前绑定。</summary>
        public void Unbind()
        {
            // The completed result is cleared even when nothing is bound. After that, inputs are
            // returned with refresh suppressed, the allocations are reset, and the event handlers
            // are removed from the same containers they were added to.
            if (!pendingResultPickup)
            {
                completedResult = null;
            }
            if (storage == null && inventory == null)
            {
                return;
            }

            // Returning inputs raises Changed on the containers involved, and suppressRefresh
            // keeps each of those events from rebuilding the panel midway.
            suppressRefresh = true;
            ReturnAllInputs();
            leftAllocations = default;
            rightAllocations = default;
            suppressRefresh = false;

            if (storage != null)
            {
                storage.Seeds.Changed -= Refresh;
            }
            if (inventory != null)
            {
                inventory.Changed -= Refresh;
            }
            inputs.Changed -= Refresh;

            storage = null;
            inventory = null;
            DestroyPreview();
        }

        /// <summary>仓库或背包即将被销毁时调用，避免杂交槽中的种子丢失。</summary>
        public void FlushPendingItems()
        {
            // Does nothing when nothing is bound, because there would be nowhere to return the
            // items. Unlike Unbind, it also returns pending results and keeps the bindings in
            // place.
            if (storage == null && inventory == null)
            {
                return;
            }

            // The try/finally guarantees that refresh suppression is lifted even if a move throws.
            suppressRefresh = true;
            try
            {
                ReturnAllInputs();
                ReturnAllPendingResults();
                leftAllocations = default;
                rightAllocations = default;
            }
            finally
            {
                suppressRefresh = false;
            }
            RefreshReturnResultsButton();
        }

        /// <summary>
        /// 将场景中所有杂交面板（包括未激活的）的投入种子与结果退回，
        /// 供外部系统在销毁共享容器之前调用。
        /// </summary>
        public static void FlushAllPanels()
        {
            // Passing true includes inactive objects, so panels that are disabled still return
            // their seeds.
            foreach (PlantHybridizationPanel panel in
                FindObjectsOfType<PlantHybridizationPanel>(true))
            {
                panel?.FlushPendingItems();
            }
        }

        /// <summary>
        /// For each filled result slot, tries the hotbar, then storage seeds, then spilling into
        /// the world, and logs any amount that is left. The pickup ends only if every slot ended up
        /// empty.
        /// </summary>
        private void ReturnAllPendingResults()
        {
            for (int i = 0; i < resultOutput.SlotCount; i++)
            {
                ItemStack result = resultOutput.GetSlot(i);
                if (result is null || result.IsEmpty)
                {
                    continue;
                }
                ItemDefinition item = result.Item;
                int remaining = result.Amount;
                // MoveTo returns the amount it actually moved, so remaining counts down through
                // each destination in turn.
                if (inventory != null)
                {
                    remaining -= resultOutput.MoveTo(
                        i, inventory.Hotbar, remaining);
                }
                if (remaining > 0 && storage != null)
                {
                    remaining -= resultOutput.MoveTo(
                        i, storage.Seeds, remaining);
                }
                // The world spill is the last fallback, reached only when both containers are
                // missing or full.
                if (remaining > 0)
                {
                    remaining -= InventoryDragDropCoordinator.TrySpillToWorld(
                        item, remaining);
                }
                if (remaining > 0)
                {
                    Debug.LogError(
                        "[PlantHybridizationPanel] Failed to return " +
                        $"{item.DisplayName} x{remaining} hybridization results; " +
                        "items were lost.",
                        this);
                }
            }
            // If items are still stuck in the output, the panel stays in pending pickup rather
            // than losing track of them.
            if (pendingResultPickup && !HasAnyPendingResult())
            {
                pendingResultPickup = false;
                pendingResultCount = 0;
                resultTransferCheckPending = false;
                completedResult = null;
            }
        }

        /// <summary>
        /// Rebuilds the panel's state in order: allocations are clamped first, so the input views,
        /// the total label, the recommendations and the preview all see counts that fit the current
        /// stacks.
        /// </summary>
        public void Refresh()
        {
            // Skipped while suppressed, while feedback is animating, and while the panel is
            // inactive. OnEnable calls Refresh again when the panel is shown.
            if (suppressRefresh
                || inheritanceFeedbackPlaying
                || !isActiveAndEnabled)
            {
                return;
            }
            // During pickup, recommendations and hover highlights are hidden and only the result
            // display is updated. The inputs and the preview stay as they were.
            if (pendingResultPickup)
            {
                recommendationGrid?.Clear();
                ApplyRangeHoverFeedback(
                    PlantAbilitySupportedRelations.None);
                RefreshPendingResult();
                return;
            }
            ClampAllocationsToAvailableSeeds();
            RefreshInputs();
            RefreshTotalSeedCountLabel();
            RefreshRecommendations();
            RefreshPreview();
            RefreshRangeHoverFeedback();
        }

        /// <summary>
        /// Handlers are moved only when the bound view differs from the current reference, so
        /// calling this repeatedly never adds a handler twice.
        /// </summary>
        private void BindRangeHoverFeedback()
        {
            if (rangeHoverBoundLeftInput != leftInput)
            {
                if (rangeHoverBoundLeftInput != null)
                {
                    rangeHoverBoundLeftInput.RootRangeHoverChanged
                        -= HandleLeftRangeHoverChanged;
                }
                rangeHoverBoundLeftInput = leftInput;
                if (rangeHoverBoundLeftInput != null)
                {
                    rangeHoverBoundLeftInput.RootRangeHoverChanged
                        += HandleLeftRangeHoverChanged;
                }
            }

            if (rangeHoverBoundRightInput != rightInput)
            {
                if (rangeHoverBoundRightInput != null)
                {
                    rangeHoverBoundRightInput.RootRangeHoverChanged
                        -= HandleRightRangeHoverChanged;
                }
                rangeHoverBoundRightInput = rightInput;
                if (rangeHoverBoundRightInput != null)
                {
                    rangeHoverBoundRightInput.RootRangeHoverChanged
                        += HandleRightRangeHoverChanged;
                }
            }
        }

        private void UnbindRangeHoverFeedback()
        {
            if (rangeHoverBoundLeftInput != null)
            {
                rangeHoverBoundLeftInput.RootRangeHoverChanged
                    -= HandleLeftRangeHoverChanged;
            }
            if (rangeHoverBoundRightInput != null)
            {
                rangeHoverBoundRightInput.RootRangeHoverChanged
                    -= HandleRightRangeHoverChanged;
            }
            rangeHoverBoundLeftInput = null;
            rangeHoverBoundRightInput = null;
        }

        /// <summary>
        /// Tracks hover for the left range area. When the left area loses hover while the right is
        /// still hovered, the right one becomes the active choice.
        /// </summary>
        private void HandleLeftRangeHoverChanged(bool hovering)
        {
            leftRangeHovered = hovering;
            if (hovering)
            {
                lastHoveredRangeWasLeft = true;
            }
            else if (rightRangeHovered)
            {
                lastHoveredRangeWasLeft = false;
            }
            RefreshRangeHoverFeedback();
        }

        /// <summary>
        /// Mirror of the left handler, for the right range area.
        /// </summary>
        private void HandleRightRangeHoverChanged(bool hovering)
        {
            rightRangeHovered = hovering;
            if (hovering)
            {
                lastHoveredRangeWasLeft = false;
            }
            else if (leftRangeHovered)
            {
                lastHoveredRangeWasLeft = true;
            }
            RefreshRangeHoverFeedback();
        }

        /// <summary>
        /// Clears the highlight whenever the panel is inactive, animating, in pickup, or not
        /// hovered at all. Otherwise it highlights the relations supported by the hovered parent
        /// plant's range.
        /// </summary>
        private void RefreshRangeHoverFeedback()
        {
            if (!isActiveAndEnabled
                || inheritanceFeedbackPlaying
                || pendingResultPickup
                || (!leftRangeHovered && !rightRangeHovered))
            {
                ApplyRangeHoverFeedback(
                    PlantAbilitySupportedRelations.None);
                return;
            }

            // When both areas are hovered, the most recently entered one wins. For example,
            // hovering right and then left shows the left parent.
            bool useLeftParent = leftRangeHovered
                && (!rightRangeHovered || lastHoveredRangeWasLeft);
            PlantDefinition parent = PlantRegistry.FindBySeed(
                GetParentSeed(useLeftParent
                    ? LeftSeedSlot
                    : RightSeedSlot));
            // An empty slot, or a seed with no registered plant, gives None.
            PlantAbilitySupportedRelations relations =
                parent != null
                    ? (PlantAbilitySupportedRelations)
                      PlantPartDescriptionFormatter
                          .GetSupportedRelations(parent.Range)
                    : PlantAbilitySupportedRelations.None;
            ApplyRangeHoverFeedback(relations);
        }

        private void ApplyRangeHoverFeedback(
            PlantAbilitySupportedRelations relations)
        {
            leftInput?.DetailsView?.SetEffectRelationHoverFeedback(
                relations);
            rightInput?.DetailsView?.SetEffectRelationHoverFeedback(
                relations);
        }

        private void ClearRangeHoverFeedback()
        {
            leftRangeHovered = false;
            rightRangeHovered = false;
            ApplyRangeHoverFeedback(
                PlantAbilitySupportedRelations.None);
        }

        /// <summary>
        /// Rebinds both views on every refresh with the current counts and limits. The lambdas fix
        /// the parent flag, so each view's edits reach the right allocation set.
        /// </summary>
        private void RefreshInputs()
        {
            leftInput?.SetPullDirection(true);
            leftInput?.Bind(
                inputs,
                LeftSeedSlot,
                leftAllocations,
                GetAllocationLimit(LeftSeedSlot),
                AcceptsParentSeed,
                HandleInputDrop,
                (part, delta) => ChangeAllocation(true, part, delta),
                part => ClearAllocation(true, part),
                part => CanIncreaseAllocation(true, part),
                (part, requested) => SetPullAllocation(true, part, requested),
                value => SetDistributionAllocation(true, value));

            rightInput?.SetPullDirection(false);
            rightInput?.Bind(
                inputs,
                RightSeedSlot,
                rightAllocations,
                GetAllocationLimit(RightSeedSlot),
                AcceptsParentSeed,
                HandleInputDrop,
                (part, delta) => ChangeAllocation(false, part, delta),
                part => ClearAllocation(false, part),
                part => CanIncreaseAllocation(false, part),
                (part, requested) => SetPullAllocation(false, part, requested),
                value => SetDistributionAllocation(false, value));
        }

        /// <summary>
        /// Every seed-kind item is accepted unless a result is waiting to be picked up.
        /// </summary>
        private bool AcceptsParentSeed(ItemDefinition item)
        {
            if (pendingResultPickup)
            {
                return false;
            }
            return item != null && item.Kind == ItemKind.Seed;
        }

        /// <summary>
        /// The allocation limit is the smaller of the stack size and MaximumSeedCount. An empty
        /// slot gives 0, a stack of 5 gives 5, and a stack of 20 gives 9.
        /// </summary>
        private int GetAllocationLimit(int inputSlot)
        {
            ItemStack stack = inputs.GetSlot(inputSlot);
            if (stack is null || stack.IsEmpty)
            {
                return 0;
            }
            return Mathf.Min(MaximumSeedCount, stack.Amount);
        }

        /// <summary>
        /// Handles a seed dropped onto an input slot. It records where the stack came from, clears
        /// the completed result and status, and resets the allocation of the slot that received the
        /// drop and, for a move between slots, of the source slot as well.
        /// </summary>
        private void HandleInputDrop(InventoryDragCommit commit, int inputIndex)
        {
            if (inheritanceFeedbackPlaying || pendingResultPickup)
            {
                return;
            }
            if (commit.Item is null || commit.Item.Kind != ItemKind.Seed)
            {
                return;
            }

            // Any new drop invalidates the result that was last shown.
            completedResult = null;
            int sourceIndex = -1;
            // A drag from one input slot to the other moves the origin records along with the
            // stacks, so later returns still go to the right containers.
            if (ReferenceEquals(commit.Source, inputs))
            {
                // 在两个投入槽之间拖动时直接交换来源记录。
                int clampedSourceIndex = Mathf.Clamp(
                    commit.SourceIndex,
                    0,
                    inputs.SlotCount - 1);
                sourceIndex = clampedSourceIndex;
                InventoryContainer sourceOrigin = origins[clampedSourceIndex];
                InventoryContainer targetOrigin = origins[inputIndex];
                origins[inputIndex] = sourceOrigin;
                // If the source slot is not empty after the drop, it now holds the stack that was
                // displaced, so it takes the target's old origin. An empty source slot gets null
                // instead.
                if (clampedSourceIndex != inputIndex)
                {
                    ItemStack sourceStack =
                        inputs.GetSlot(clampedSourceIndex);
                    origins[clampedSourceIndex] =
                        sourceStack == null || sourceStack.IsEmpty
                            ? null
                            : targetOrigin;
                }
            }
            else
            {
                origins[inputIndex] = commit.Source;
            }
            SetStatus(string.Empty, false);
            ClampAllocationsToAvailableSeeds();
            // The counts referred to the seed that used to be in the slot, so they are reset
            // rather than carried over to a different seed.
            ResetDistributionForInput(inputIndex);
            if (sourceIndex >= 0 && sourceIndex != inputIndex)
            {
                ResetDistributionForInput(sourceIndex);
            }
            Refresh();
        }

        private void ResetDistributionForInput(int inputIndex)
        {
            if (inputIndex == LeftSeedSlot)
            {
                leftAllocations = default;
            }
            else
            {
                rightAllocations = default;
            }
        }

        /// <summary>
        /// Replaces one parent's whole distribution, clamped to its limit. Under mutual exclusion,
        /// the other parent loses each part this parent increased. Nothing happens when the slot is
        /// empty.
        /// </summary>
        private void SetDistributionAllocation(
            bool leftParent,
            PlantHybridPartSeedCounts requested,
            bool refresh = true)
        {
            if (inheritanceFeedbackPlaying || pendingResultPickup)
            {
                return;
            }
            int inputIndex = leftParent ? LeftSeedSlot : RightSeedSlot;
            int limit = GetAllocationLimit(inputIndex);
            if (limit <= 0)
            {
                return;
            }

            // The clamp keeps the requested total within the seed capacity of the slot.
            requested = PlantHybridPartDistributionBarView
                .ClampToSeedCapacity(requested, limit);
            PlantHybridPartSeedCounts previousLeft = leftAllocations;
            PlantHybridPartSeedCounts previousRight = rightAllocations;
            PlantHybridPartSeedCounts primary = leftParent
                ? leftAllocations
                : rightAllocations;
            PlantHybridPartSeedCounts opposite = leftParent
                ? rightAllocations
                : leftAllocations;
            // Only parts that grew take priority. For example, with left head going from 1 to 2
            // while right head is 3, right head becomes 0, but a part this parent reduces leaves
            // the other parent unchanged.
            if (MutualExclusionEnabled)
            {
                for (int part = 0;
                     part < PartCount;
                     part++)
                {
                    if (GetAllocation(requested, part)
                            > GetAllocation(primary, part)
                        && GetAllocation(opposite, part) > 0)
                    {
                        opposite = SetAllocation(opposite, part, 0);
                    }
                }
            }
            if (leftParent)
            {
                leftAllocations = requested;
                rightAllocations = opposite;
            }
            else
            {
                rightAllocations = requested;
                leftAllocations = opposite;
            }

            completedResult = null;
            SetStatus(string.Empty, false);
            if (refresh)
            {
                Refresh();
            }
            // The previous values are compared only after the refresh, so listeners are notified
            // only when something really changed.
            if (!HaveSameAllocations(previousLeft, leftAllocations)
                || !HaveSameAllocations(previousRight, rightAllocations))
            {
                AllocationSliderDragged?.Invoke();
                ParentAllocationSliderDragged?.Invoke(leftParent);
            }
        }

        /// <summary>
        /// Steps one part by delta. Increases must pass CanIncreaseAllocation, and decreases are
        /// always allowed down to zero.
        /// </summary>
        private void ChangeAllocation(bool leftParent, int partIndex, int delta)
        {
            if (inheritanceFeedbackPlaying || pendingResultPickup)
            {
                return;
            }
            if (delta == 0)
            {
                return;
            }
            // Because of this check, a +1 is refused both when the other parent holds the part
            // under mutual exclusion and when it would not raise the part's chance.
            if (delta > 0 && !CanIncreaseAllocation(leftParent, partIndex))
            {
                return;
            }

            completedResult = null;
            SetStatus(string.Empty, false);
            int inputIndex = leftParent ? LeftSeedSlot : RightSeedSlot;
            int limit = GetAllocationLimit(inputIndex);
            PlantHybridPartSeedCounts source = leftParent
                ? leftAllocations
                : rightAllocations;
            // AdjustAllocation keeps the parent's total within its limit.
            PlantHybridPartSeedCounts adjusted = AdjustAllocation(
                source,
                partIndex,
                delta,
                limit);

            if (leftParent)
            {
                leftAllocations = adjusted;
            }
            else
            {
                rightAllocations = adjusted;
            }
            Refresh();
        }

        /// <summary>
        /// Sets one part to the value dragged on a slider. Other parts of the same parent give up
        /// seeds so the total stays within the limit, and under mutual exclusion the other parent
        /// may lose the part.
        /// </summary>
        private void SetPullAllocation(
            bool leftParent,
            int partIndex,
            int requested)
        {
            if (inheritanceFeedbackPlaying || pendingResultPickup)
            {
                return;
            }
            completedResult = null;
            SetStatus(string.Empty, false);

            PlantHybridPartSeedCounts previousLeft = leftAllocations;
            PlantHybridPartSeedCounts previousRight = rightAllocations;
            PlantHybridPartSeedCounts primary = leftParent
                ? leftAllocations
                : rightAllocations;
            PlantHybridPartSeedCounts opposite = leftParent ? rightAllocations : leftAllocations;
            int limit = GetAllocationLimit(
                leftParent ? LeftSeedSlot : RightSeedSlot);
            // The opposite counts are passed in and written back through out, so both parents'
            // counts come from one consistent calculation.
            ResolvePullAllocationPair(
                primary,
                opposite,
                partIndex,
                requested,
                limit,
                MutualExclusionEnabled,
                out PlantHybridPartSeedCounts adjustedPrimary,
                out opposite);
            if (leftParent)
            {
                leftAllocations = adjustedPrimary;
                rightAllocations = opposite;
            }
            else
            {
                rightAllocations = adjustedPrimary;
                leftAllocations = opposite;
            }
            Refresh();
            // Change notifications and the tutorial report fire only when the drag altered the
            // counts.
            if (!HaveSameAllocations(previousLeft, leftAllocations)
                || !HaveSameAllocations(previousRight, rightAllocations))
            {
                AllocationSliderDragged?.Invoke();
                ParentAllocationSliderDragged?.Invoke(leftParent);
                ReportRightEffectSliderTargetIfCompleted(
                    leftParent,
                    partIndex);
            }
        }

        /// <summary>
        /// Reports the tutorial target only when the right parent's head slider has just been
        /// dragged to exactly 3. If the slider view cannot be found, the panel's own transform is
        /// used as the target.
        /// </summary>
        private void ReportRightEffectSliderTargetIfCompleted(
            bool leftParent,
            int partIndex)
        {
            if (leftParent
                || partIndex != HeadPartIndex
                || rightAllocations.GetCount(PlantHybridPartKind.Head) != 3)
            {
                return;
            }
            PlantHybridPartAllocationControlView target =
                rightInput?.GetAllocationSlider(PlantHybridPartKind.Head);
            TutorialDialogueTargetEventBus.Report(
                TutorialDialogueTargetType
                    .DragRightHybridEffectSliderToThree,
                target != null ? target.transform : transform,
                null);
        }

        /// <summary>
        /// Field-by-field equality over the three part counts.
        /// </summary>
        private static bool HaveSameAllocations(
            PlantHybridPartSeedCounts left,
            PlantHybridPartSeedCounts right)
        {
            return left.Head == right.Head
                && left.Body == right.Body
                && left.Root == right.Root;
        }

        /// <summary>
        /// Allows a +1 only when it fits the limit, is not blocked by mutual exclusion, and
        /// strictly raises this parent's chance for the part. Missing settings, unknown plants or
        /// an invalid evaluation skip the chance test and allow the increase.
        /// </summary>
        private bool CanIncreaseAllocation(bool leftParent, int partIndex)
        {
            PlantHybridPartSeedCounts source = leftParent
                ? leftAllocations
                : rightAllocations;
            PlantHybridPartSeedCounts opposite = leftParent
                ? rightAllocations
                : leftAllocations;
            // Under mutual exclusion, a part the other parent already holds cannot be raised one
            // step at a time.
            if (MutualExclusionEnabled && GetAllocation(opposite, partIndex) > 0)
            {
                return false;
            }

            int inputIndex = leftParent ? LeftSeedSlot : RightSeedSlot;
            PlantHybridPartSeedCounts adjusted = AdjustAllocation(
                source,
                partIndex,
                1,
                GetAllocationLimit(inputIndex));
            // AdjustAllocation returned the same value, which means the limit is already reached.
            if (GetAllocation(adjusted, partIndex) == GetAllocation(source, partIndex))
            {
                return false;
            }
            if (settings == null)
            {
                return true;
            }

            ItemDefinition leftSeed = GetParentSeed(LeftSeedSlot);
            ItemDefinition rightSeed = GetParentSeed(RightSeedSlot);
            PlantDefinition leftPlant = PlantRegistry.FindBySeed(leftSeed);
            PlantDefinition rightPlant = PlantRegistry.FindBySeed(rightSeed);
            if (leftPlant == null || rightPlant == null)
            {
                return true;
            }

            PlantHybridPartSeedCounts currentLeft = leftParent
                ? source
                : leftAllocations;
            PlantHybridPartSeedCounts currentRight = leftParent
                ? rightAllocations
                : source;
            PlantHybridPartSeedCounts candidateLeft = leftParent
                ? adjusted
                : leftAllocations;
            PlantHybridPartSeedCounts candidateRight = leftParent
                ? rightAllocations
                : adjusted;
            // Both the current and the candidate pair are padded the same way, so an empty parent
            // does not make one of the evaluations invalid.
            EnsureEvaluationCounts(
                ref currentLeft,
                ref currentRight,
                partIndex);
            EnsureEvaluationCounts(
                ref candidateLeft,
                ref candidateRight,
                partIndex);
            PlantHybridProbability current = settings.Evaluate(
                leftPlant,
                currentLeft,
                rightPlant,
                currentRight,
                HybridizationSeedInfluenceBonus);
            PlantHybridProbability candidate = settings.Evaluate(
                leftPlant,
                candidateLeft,
                rightPlant,
                candidateRight,
                HybridizationSeedInfluenceBonus);
            // If either evaluation is unusable, the increase is not blocked.
            if (!current.IsValid || !candidate.IsValid)
            {
                return true;
            }
            float currentChance = GetPartChance(current, leftParent, partIndex);
            // The small epsilon treats float noise as no gain. A chance going from 0.40 to 0.40 is
            // refused, while 0.40 to 0.45 is allowed.
            return GetPartChance(candidate, leftParent, partIndex) > currentChance + 0.000001f;
        }

        /// <summary>
        /// Gives an empty side one seed in a part other than the one being evaluated, so Evaluate
        /// sees seeds on both parents. Evaluating head uses body as the filler part; evaluating
        /// body or root uses head.
        /// </summary>
        private static void EnsureEvaluationCounts(ref PlantHybridPartSeedCounts left, ref PlantHybridPartSeedCounts right, int evaluatedPartIndex)
        {
            int otherPartIndex = evaluatedPartIndex == HeadPartIndex ? BodyPartIndex : HeadPartIndex;
            if (!left.HasAny)
            {
                left = SetAllocation(left, otherPartIndex, 1);
            }
            if (!right.HasAny)
            {
                right = SetAllocation(right, otherPartIndex, 1);
            }
        }

        /// <summary>
        /// Picks this parent's chance for the part. As in GetAllocation, any index other than head
        /// or body maps to root.
        /// </summary>
        private static float GetPartChance(PlantHybridProbability probability, bool leftParent, int partIndex)
        {
            if (partIndex == HeadPartIndex)
                return leftParent ? probability.LeftHeadChance : probability.RightHeadChance;
            if (partIndex == BodyPartIndex)
                return leftParent ? probability.LeftBodyChance : probability.RightBodyChance;

            return leftParent ? probability.LeftRootChance : probability.RightRootChance;
        }

        /// <summary>
        /// Sets one part of one parent to zero, leaving every other count as it was.
        /// </summary>
        private void ClearAllocation(bool leftParent, int partIndex)
        {
            if (inheritanceFeedbackPlaying || pendingResultPickup)
            {
                return;
            }
            completedResult = null;
            SetStatus(string.Empty, false);
            PlantHybridPartSeedCounts source = leftParent
                ? leftAllocations
                : rightAllocations;
            PlantHybridPartSeedCounts adjusted = SetAllocation(
                source,
                partIndex,
                0);
            if (leftParent)
            {
                leftAllocations = adjusted;
            }
            else
            {
                rightAllocations = adjusted;
            }
            Refresh();
        }

        /// <summary>
        /// Resets both allocations and sends both stacks back to their origins. It is refused
        /// during feedback and pickup.
        /// </summary>
        private void ClearSelection()
        {
            if (inheritanceFeedbackPlaying || pendingResultPickup)
            {
                return;
            }
            completedResult = null;
            SetStatus(string.Empty, false);
            leftAllocations = default;
            rightAllocations = default;
            ReturnAllInputs();
            Refresh();
        }

        /// <summary>
        /// Passing int.MaxValue returns whole stacks, because ReturnInput caps the amount at the
        /// stack size.
        /// </summary>
        private void ReturnAllInputs()
        {
            for (int i = 0; i < inputs.SlotCount; i++)
            {
                ReturnInput(i, int.MaxValue);
            }
        }

        /// <summary>
        /// Moves up to amount seeds out of an input slot. It tries the recorded origin first, then
        /// storage seeds, then the hotbar, skipping a container already tried as the origin, and
        /// spills anything left into the world before logging what was lost.
        /// </summary>
        private void ReturnInput(int inputIndex, int amount)
        {
            ItemStack source = inputs.GetSlot(inputIndex);
            if (source is null || source.IsEmpty)
            {
                origins[inputIndex] = null;
                return;
            }

            ItemDefinition itemDefinition = source.Item;
            // Example: an amount of int.MaxValue with 6 seeds in the slot gives a remaining count
            // of 6.
            int remaining = Mathf.Min(amount, source.Amount);
            InventoryContainer preferred = origins[inputIndex];
            remaining -= MoveBack(inputIndex, preferred, remaining);
            // ReferenceEquals keeps the same container from being tried twice when it was also the
            // origin.
            if (remaining > 0 && storage != null
                && !ReferenceEquals(storage.Seeds, preferred))
            {
                remaining -= MoveBack(inputIndex, storage.Seeds, remaining);
            }
            if (remaining > 0 && inventory != null
                && !ReferenceEquals(inventory.Hotbar, preferred))
            {
                remaining -= MoveBack(inputIndex, inventory.Hotbar, remaining);
            }
            if (remaining > 0)
            {
                remaining -= InventoryDragDropCoordinator.TrySpillToWorld(
                    itemDefinition, remaining);
            }
            if (remaining > 0)
            {
                Debug.LogError(
                    "[PlantHybridizationPanel] Failed to return " +
                    $"{itemDefinition.DisplayName} x{remaining} from hybridization inputs; " +
                    "items were lost.",
                    this);
            }
            // The origin is kept only while seeds remain in the slot. Once the slot is empty, the
            // next drop records a new origin.
            ItemStack current = inputs.GetSlot(inputIndex);
            if (current is null || current.IsEmpty)
            {
                origins[inputIndex] = null;
            }
        }

        /// <summary>
        /// Returns how many seeds were moved. A null destination or a non-positive amount moves
        /// nothing and returns 0.
        /// </summary>
        private int MoveBack(
            int inputIndex,
            InventoryContainer destination,
            int amount)
        {
            if (destination is null || amount <= 0)
            {
                return 0;
            }
            return inputs.MoveTo(inputIndex, destination, amount);
        }

        /// <summary>
        /// Rebuilds the preview. First it resets probabilities and releases the old preview. Then
        /// it shows chances even for incomplete inputs, decides whether both parents are ready for
        /// a batch, and either explains what is missing or builds a new preview that enables
        /// hybridizing.
        /// </summary>
        private void RefreshPreview()
        {
            // The old preview's runtime assets are released before a new preview is created, so
            // only one set exists at a time.
            DestroyPreview();
            RefreshReturnResultsButton();
            leftInput?.ClearPartProbabilities();
            rightInput?.ClearPartProbabilities();
            EnsureProbabilityRings();
            probabilityRings?.SetProbabilities(0f, 0f, 0f);

            ItemDefinition leftSeed = GetParentSeed(LeftSeedSlot);
            ItemDefinition rightSeed = GetParentSeed(RightSeedSlot);
            PlantHybridPartSeedCounts leftCounts = leftAllocations;
            PlantHybridPartSeedCounts rightCounts = rightAllocations;
            PlantDefinition leftPlant = PlantRegistry.FindBySeed(leftSeed);
            PlantDefinition rightPlant = PlantRegistry.FindBySeed(rightSeed);
            // A probability-only evaluation, so the part chances appear while the user is still
            // adjusting seeds, before a full preview exists.
            PlantHybridProbability probability = settings != null
                ? settings.EvaluateForPreview(
                    leftPlant,
                    leftCounts,
                    rightPlant,
                    rightCounts,
                    HybridizationSeedInfluenceBonus)
                : PlantHybridProbability.Invalid;
            ShowPartProbabilities(probability);

            // Ready means settings exist, both seeds are present, each parent's total is between 1
            // and its limit, and the service accepts the totals as a full batch.
            bool baseReady = settings != null
                && leftSeed != null
                && rightSeed != null
                && IsParentReady(LeftSeedSlot, leftCounts)
                && IsParentReady(RightSeedSlot, rightCounts)
                && PlantHybridizationService.HasEnoughSeedsForBatch(
                    leftCounts,
                    rightCounts);
            if (!baseReady)
            {
                // The message depends on what is missing: a setup message when settings are
                // absent, a request for seeds on both parents when a seed or an allocation is
                // missing, and otherwise the service's minimum-batch message for the two totals.
                string message = settings == null
                    ? "未配置杂交参数"
                    : leftSeed == null || rightSeed == null
                        || !leftCounts.HasAny || !rightCounts.HasAny
                        ? "请为两株亲本都投入并分配至少 1 粒种子"
                        : PlantHybridizationService
                            .BuildMinimumBatchSeedMessage(
                            leftCounts.Total, rightCounts.Total);
                // A finished result stays on screen after the inputs are used up, instead of
                // falling back to the prompt.
                if (completedResult != null)
                {
                    resultView?.ShowHybridized(completedResult);
                }
                else
                {
                    resultView?.ShowQuestion(message);
                }
                if (hybridizeButton != null)
                {
                    hybridizeButton.interactable = false;
                }
                slotMachineView?.ShowUnavailable(message);
                return;
            }

            // From here on the inputs are ready, so the preview's own probability replaces the
            // preview evaluation shown above.
            preview = PlantHybridizationService.CreatePreview(
                settings,
                leftSeed,
                leftCounts,
                rightSeed,
                rightCounts,
                HybridizationSeedInfluenceBonus);
            if (preview.IsValid)
            {
                ShowPartProbabilities(preview.Probability);
                resultView?.Configure(preview, settings);
                // The batch count is computed from both allocations and shown by the slot machine.
                int batchCount = PlantHybridizationService
                    .CalculateBatchResultCount(
                        leftCounts, rightCounts);
                slotMachineView?.ShowPreview(
                    preview, settings, batchCount);
            }
            else
            {
                resultView?.ShowQuestion("当前组合无法杂交");
                slotMachineView?.ShowUnavailable("当前组合无法杂交");
            }

            if (hybridizeButton != null)
            {
                hybridizeButton.interactable = preview.IsValid;
            }
        }

        /// <summary>
        /// Nothing is shown for an invalid probability, so the cleared values stay in place. The
        /// rings show only the left parent's three chances.
        /// </summary>
        private void ShowPartProbabilities(PlantHybridProbability probability)
        {
            if (!probability.IsValid)
            {
                return;
            }
            leftInput?.SetPartProbabilities(
                probability.LeftHeadChance,
                probability.LeftBodyChance,
                probability.LeftRootChance);
            rightInput?.SetPartProbabilities(
                probability.RightHeadChance,
                probability.RightBodyChance,
                probability.RightRootChance);
            probabilityRings?.SetProbabilities(
                probability.LeftHeadChance,
                probability.LeftBodyChance,
                probability.LeftRootChance);
        }

        /// <summary>
        /// Checks readiness again, then runs the batch with refresh suppressed. On success the
        /// panel enters pickup and feedback plays through the slot machine, or through inheritance
        /// flashes, or not at all. Every path ends in CompleteHybridizationFlow.
        /// </summary>
        private void Hybridize()
        {
            if (storage == null || inheritanceFeedbackPlaying
                || pendingResultPickup)
            {
                return;
            }
            ClearRangeHoverFeedback();

            ItemDefinition leftSeed = GetParentSeed(LeftSeedSlot);
            ItemDefinition rightSeed = GetParentSeed(RightSeedSlot);
            PlantHybridPartSeedCounts leftCounts = leftAllocations;
            PlantHybridPartSeedCounts rightCounts = rightAllocations;
            // Looked up before validation, so a registered override for these two parents is
            // passed to the service.
            ItemDefinition guaranteedResult =
                GetGuaranteedResultForParents(leftSeed, rightSeed);
            if (leftSeed == null || rightSeed == null
                || !IsParentReady(LeftSeedSlot, leftCounts)
                || !IsParentReady(RightSeedSlot, rightCounts)
                || !PlantHybridizationService.HasEnoughSeedsForBatch(
                    leftCounts,
                    rightCounts))
            {
                // The batch-size message appears only when both parents have allocations. Missing
                // seeds fail without a status message.
                if (leftCounts.HasAny && rightCounts.HasAny)
                {
                    SetStatus(PlantHybridizationService
                        .BuildMinimumBatchSeedMessage(
                            leftCounts.Total, rightCounts.Total), true);
                }
                return;
            }

            completedResult = null;
            GameplayAudioRouter.TryPlayHybridizationProcess();
            // The service moves items between inputs and resultOutput. With refresh suppressed,
            // those Changed events cannot rebuild the panel, and pendingResultPickup is still
            // false, so the output handler ignores them as well.
            suppressRefresh = true;
            PlantHybridizationBatchResult batch = default;
            PlantHybridizationResult result = default;
            try
            {
                batch = PlantHybridizationService.TryHybridizeBatch(
                    settings,
                    inputs,
                    resultOutput,
                    leftSeed,
                    leftCounts,
                    rightSeed,
                    rightCounts,
                    HybridizationSeedInfluenceBonus,
                    guaranteedResult);
                // The first result of the batch is used for the message, the shown seed and the
                // inheritance feedback.
                result = batch.Succeeded
                    ? PlantHybridizationResult.Success(
                        batch.PrimaryResult.ResultSeed,
                        batch.Message,
                        batch.PrimaryResult.Inheritance)
                    : PlantHybridizationResult.Invalid(batch.Message);
                // After an attempt, origins of emptied slots are dropped. A failed attempt also
                // resets both allocations.
                if (result.Attempted)
                {
                    ClearEmptyOrigins();
                    if (!result.Succeeded)
                    {
                        leftAllocations = default;
                        rightAllocations = default;
                    }
                }
                // The override is cleared through its current owner, because
                // ClearGuaranteedResultOverride only accepts the owner that registered it.
                if (result.Succeeded)
                {
                    if (guaranteedResult != null)
                    {
                        ClearGuaranteedResultOverride(
                            guaranteedResultOwner);
                    }
                    completedResult = result.ResultSeed;
                    pendingResultPickup = true;
                    pendingResultCount = batch.Results.Count;
                    resultTransferCheckPending = false;
                }
            }
            finally
            {
                suppressRefresh = false;
            }
            if (result.Attempted)
            {
                GameplayAudioRouter.TryPlayHybridizationResult(
                    result.Succeeded);
            }

            // The slot machine takes over. ContinueAfterSlotSpin runs when it finishes, and it may
            // call the flash feedback in between. If PlaySpin returns false, the flow completes
            // immediately.
            if (result.Succeeded && slotMachineView != null)
            {
                inheritanceFeedbackPlaying = true;
                SetInteractionEnabled(false);
                // Both callbacks receive the same result, so the spin and the flashes agree on
                // which parts were inherited.
                if (slotMachineView.PlaySpin(
                    batch,
                    settings,
                    () => ContinueAfterSlotSpin(result),
                    PlaySlotResultInheritanceFeedback))
                {
                    return;
                }
                inheritanceFeedbackPlaying = false;
                CompleteHybridizationFlow(result);
                return;
            }

            // Without a slot machine, the flashes play when there is at least one tween. Otherwise
            // the flow completes at once.
            if (result.Succeeded && PlaySuccessfulInheritanceFeedback(result))
            {
                return;
            }

            CompleteHybridizationFlow(result);
        }

        /// <summary>
        /// Completion callback of the spin. It clears the feedback flag before finishing so that
        /// Refresh is no longer blocked.
        /// </summary>
        private void ContinueAfterSlotSpin(PlantHybridizationResult result)
        {
            inheritanceFeedbackPlaying = false;
            CompleteHybridizationFlow(result);
        }

        /// <summary>
        /// Runs both input views' flash tweens in parallel, blocks interaction meanwhile, and calls
        /// FinishInheritanceFeedback when the sequence completes.
        /// </summary>
        private bool PlaySuccessfulInheritanceFeedback(PlantHybridizationResult result)
        {
            if (!TryCreateInheritanceFeedback(
                result,
                out Tween leftTween,
                out Tween rightTween))
            {
                return false;
            }

            inheritanceFeedbackPlaying = true;
            SetInteractionEnabled(false);
            SetStatus(string.Empty, false);

            // SetUpdate(true) runs the sequence on unscaled time, so the flashes still play when
            // the time scale is zero.
            inheritanceSequence = DOTween.Sequence().SetUpdate(true);
            if (leftTween != null)
            {
                inheritanceSequence.Join(leftTween);
            }
            if (rightTween != null)
            {
                inheritanceSequence.Join(rightTween);
            }
            // KillOnDisable stops the sequence if the panel's object is disabled. OnDisable then
            // resets the state through CancelInheritanceFeedback, because the completion callback
            // does not run.
            inheritanceSequence
                .SetLink(gameObject, LinkBehaviour.KillOnDisable)
                .OnComplete(() => FinishInheritanceFeedback(result));
            return true;
        }

        /// <summary>
        /// The slot-machine version of the flashes. It leaves the interaction and flag handling to
        /// the spin flow and only calls onCompleted at the end.
        /// </summary>
        private bool PlaySlotResultInheritanceFeedback(
            PlantHybridizationResult result,
            Action onCompleted)
        {
            if (!TryCreateInheritanceFeedback(
                result,
                out Tween leftTween,
                out Tween rightTween))
            {
                return false;
            }
            SetStatus(string.Empty, false);
            Sequence sequence = DOTween.Sequence().SetUpdate(true);
            inheritanceSequence = sequence;
            if (leftTween != null)
            {
                sequence.Join(leftTween);
            }
            if (rightTween != null)
            {
                sequence.Join(rightTween);
            }
            sequence
                .SetLink(gameObject, LinkBehaviour.KillOnDisable)
                .OnComplete(() =>
                {
                    // The stored reference is cleared only if it still points to this sequence, so
                    // a newer sequence started meanwhile is not forgotten.
                    if (ReferenceEquals(
                        inheritanceSequence,
                        sequence))
                    {
                        inheritanceSequence = null;
                    }
                    onCompleted?.Invoke();
                });
            return true;
        }

        /// <summary>
        /// Builds the flash tweens for each input view from the parts the child inherited. It
        /// returns false when nothing can be animated, so callers can skip straight to completion.
        /// </summary>
        private bool TryCreateInheritanceFeedback(
            PlantHybridizationResult result,
            out Tween leftTween,
            out Tween rightTween)
        {
            leftTween = null;
            rightTween = null;
            PlantHybridInheritance inheritance = result.Inheritance;
            // When the result carries no resolved inheritance, the child's genome sources are
            // compared by reference with the preview's left plant. This relies on the preview from
            // the last refresh before the batch, since no refresh ran in between.
            if (!inheritance.IsResolved)
            {
                PlantHybridGenome genome = result.ResultSeed != null
                    ? result.ResultSeed.HybridGenome
                    : null;
                if (genome == null || preview.Left == null)
                {
                    return false;
                }
                inheritance = new PlantHybridInheritance(
                    ReferenceEquals(genome.HeadSource, preview.Left),
                    ReferenceEquals(genome.BodySource, preview.Left),
                    ReferenceEquals(genome.RootSource, preview.Left));
            }

            leftTween = leftInput?.PlayInheritanceFeedback(
                inheritance.HeadFromLeft,
                inheritance.BodyFromLeft,
                inheritance.RootFromLeft,
                inheritedPulseScale,
                inheritedFlashCount,
                inheritedFlashPhaseDuration,
                inheritanceHoldDuration,
                inheritanceRestoreDuration);
            rightTween = rightInput?.PlayInheritanceFeedback(
                inheritance.HeadFromRight,
                inheritance.BodyFromRight,
                inheritance.RootFromRight,
                inheritedPulseScale,
                inheritedFlashCount,
                inheritedFlashPhaseDuration,
                inheritanceHoldDuration,
                inheritanceRestoreDuration);
            // A single view returning a tween is enough for the feedback to count as played.
            return leftTween != null || rightTween != null;
        }

        /// <summary>
        /// Completion handler for the non-slot-machine flashes. Interaction is re-enabled only if
        /// no pickup is pending, which after a success leaves the panel locked.
        /// </summary>
        private void FinishInheritanceFeedback(PlantHybridizationResult result)
        {
            inheritanceSequence = null;
            inheritanceFeedbackPlaying = false;
            SetInteractionEnabled(!pendingResultPickup);
            CompleteHybridizationFlow(result);
        }

        /// <summary>
        /// Stops the flash sequence and any spin, resets the flash visuals on both views, and
        /// restores interaction unless a pickup is pending. It can be called at any time.
        /// </summary>
        private void CancelInheritanceFeedback()
        {
            Sequence sequence = inheritanceSequence;
            inheritanceSequence = null;
            sequence?.Kill();
            slotMachineView?.CancelSpin();
            inheritanceFeedbackPlaying = false;
            leftInput?.ResetInheritanceFeedback();
            rightInput?.ResetInheritanceFeedback();
            SetInteractionEnabled(!pendingResultPickup);
        }

        /// <summary>
        /// Locks or unlocks every control. The hybridize button and the slot machine additionally
        /// need a valid preview, while the return button follows its own rules.
        /// </summary>
        private void SetInteractionEnabled(bool value)
        {
            leftInput?.SetInteractionEnabled(value);
            rightInput?.SetInteractionEnabled(value);
            if (hybridizeButton != null)
            {
                hybridizeButton.interactable = value && preview.IsValid;
            }
            if (clearButton != null)
            {
                clearButton.interactable = value;
            }
            slotMachineView?.SetInteractionEnabled(value && preview.IsValid);
            RefreshReturnResultsButton();
        }

        /// <summary>
        /// Shows an error status only for an attempt that failed. A success with a pending pickup
        /// goes to the result display; everything else gets a normal Refresh.
        /// </summary>
        private void CompleteHybridizationFlow(
            PlantHybridizationResult result)
        {
            SetStatus(result.Message, result.Attempted && !result.Succeeded);
            if (result.Succeeded && pendingResultPickup)
            {
                RefreshPendingResult();
                return;
            }
            Refresh();
        }

        /// <summary>
        /// Keeps the panel locked and shows the first filled output slot, or refreshes slot 0 when
        /// the output is empty.
        /// </summary>
        private void RefreshPendingResult()
        {
            SetInteractionEnabled(false);
            ItemStack result = GetFirstPendingResult();
            if (result != null && !result.IsEmpty)
            {
                completedResult = result.Item;
                resultView?.ShowHybridized(
                    resultOutput,
                    0,
                    QuickTransferResult);
                slotMachineView?.ShowCompleted(
                    resultOutput,
                    settings,
                    pendingResultCount,
                    QuickTransferResult);
            }
            else
            {
                resultView?.RefreshSeedSlot(
                    resultOutput,
                    0,
                    QuickTransferResult);
            }
            RefreshReturnResultsButton();
        }

        /// <summary>
        /// Updates the result views after each change to the output during pickup. When the output
        /// is empty it only marks a check for Update, rather than ending the pickup immediately.
        /// </summary>
        private void HandleResultOutputChanged()
        {
            if (!pendingResultPickup)
            {
                return;
            }
            bool hasPendingResult = HasAnyPendingResult();
            slotMachineView?.ShowCompleted(
                resultOutput,
                settings,
                pendingResultCount,
                QuickTransferResult);
            if (hasPendingResult)
            {
                resultView?.ShowHybridized(
                    resultOutput,
                    0,
                    QuickTransferResult);
            }
            else
            {
                resultView?.RefreshSeedSlot(
                    resultOutput,
                    0,
                    QuickTransferResult);
            }
            // The pickup does not end here. Update confirms it in a later frame once no drag is
            // active.
            resultTransferCheckPending = !hasPendingResult;

            RefreshReturnResultsButton();
        }

        /// <summary>
        /// Moves one result slot to the hotbar first and then to storage seeds, reporting an error
        /// for whatever does not fit. The pickup itself ends later through
        /// HandleResultOutputChanged and Update.
        /// </summary>
        public void QuickTransferResult(int resultSlotIndex)
        {
            if (!pendingResultPickup || inheritanceFeedbackPlaying
                || InventoryDragDropCoordinator.IsDragging
                || resultSlotIndex < 0
                || resultSlotIndex >= resultOutput.SlotCount)
            {
                return;
            }
            ItemStack resultStack = resultOutput.GetSlot(resultSlotIndex);
            if (resultStack is null || resultStack.IsEmpty)
            {
                return;
            }

            int remaining = resultStack.Amount;
            if (inventory != null)
            {
                remaining -= resultOutput.MoveTo(
                    resultSlotIndex,
                    inventory.Hotbar,
                    remaining);
            }
            if (remaining > 0 && storage != null)
            {
                remaining -= resultOutput.MoveTo(
                    resultSlotIndex,
                    storage.Seeds,
                    remaining);
            }
            // Leftover seeds stay in the output slot, so the pickup stays pending and the player
            // can try again.
            if (remaining > 0)
            {
                SetStatus(
                    $"背包和仓库空间不足，仍有 {remaining} 粒结果种子未转移。",
                    true);
            }
        }

        /// <summary>
        /// Moves every result to the hotbar and then to storage. Unlike FlushPendingItems it never
        /// spills into the world, so results that do not fit stay in the output and the panel stays
        /// in pickup.
        /// </summary>
        public void ReturnAllResults()
        {
            if (!pendingResultPickup || inheritanceFeedbackPlaying
                || InventoryDragDropCoordinator.IsDragging)
            {
                return;
            }

            int unreturnedAmount = 0;
            suppressRefresh = true;
            try
            {
                for (int i = 0; i < resultOutput.SlotCount; i++)
                {
                    ItemStack result = resultOutput.GetSlot(i);
                    if (result is null || result.IsEmpty)
                    {
                        continue;
                    }
                    int remaining = result.Amount;
                    int movedToInventory = inventory != null
                        ? resultOutput.MoveTo(i, inventory.Hotbar, remaining)
                        : 0;
                    remaining -= movedToInventory;
                    if (remaining > 0 && storage != null)
                    {
                        remaining -= resultOutput.MoveTo(
                            i,
                            storage.Seeds,
                            remaining);
                    }
                    // Adds up what could not be moved from all slots for the status message.
                    unreturnedAmount += Mathf.Max(0, remaining);
                }
            }
            finally
            {
                suppressRefresh = false;
            }

            // When everything moved, the pickup ends here directly instead of waiting for Update.
            if (!HasAnyPendingResult())
            {
                CompletePendingResultPickup();
                return;
            }
            SetStatus(
                $"背包和仓库空间不足，仍有 {unreturnedAmount} 粒结果种子未放回。",
                true);
            RefreshPendingResult();
        }

        /// <summary>
        /// Enabled only during an idle pickup, with a bound container to move into and at least one
        /// filled result slot.
        /// </summary>
        private void RefreshReturnResultsButton()
        {
            if (returnResultsButton == null)
            {
                return;
            }
            returnResultsButton.interactable = pendingResultPickup
                && !inheritanceFeedbackPlaying
                && (storage != null || inventory != null)
                && HasAnyPendingResult();
        }

        private bool HasAnyPendingResult()
        {
            return GetFirstPendingResult() != null;
        }

        /// <summary>
        /// Returns the lowest-index filled output slot, or null when all are empty.
        /// </summary>
        private ItemStack GetFirstPendingResult()
        {
            for (int i = 0; i < resultOutput.SlotCount; i++)
            {
                ItemStack result = resultOutput.GetSlot(i);
                if (result != null && !result.IsEmpty)
                {
                    return result;
                }
            }
            return null;
        }

        /// <summary>
        /// The flag keeps the handler from being added twice, since both Awake and Bind call this.
        /// OnDestroy removes it.
        /// </summary>
        private void EnsureResultOutputSubscription()
        {
            if (resultOutputSubscribed)
            {
                return;
            }
            resultOutput.Changed += HandleResultOutputChanged;
            resultOutputSubscribed = true;
        }

        /// <summary>
        /// Leaves pickup state: clears the allocations, flash visuals and status, unlocks the
        /// controls, and refreshes so a new pair can be prepared. Calling it outside pickup does
        /// nothing.
        /// </summary>
        private void CompletePendingResultPickup()
        {
            if (!pendingResultPickup)
            {
                return;
            }

            pendingResultPickup = false;
            pendingResultCount = 0;
            resultTransferCheckPending = false;
            completedResult = null;
            leftAllocations = default;
            rightAllocations = default;
            leftInput?.ResetInheritanceFeedback();
            rightInput?.ResetInheritanceFeedback();
            SetStatus(string.Empty, false);
            SetInteractionEnabled(true);
            RefreshReturnResultsButton();
            Refresh();
        }

        /// <summary>
        /// Returns the seed item in an input slot, or null when the slot is empty.
        /// </summary>
        private ItemDefinition GetParentSeed(int firstSlot)
        {
            ItemStack stack = inputs.GetSlot(firstSlot);
            return stack is null || stack.IsEmpty ? null : stack.Item;
        }

        /// <summary>
        /// A parent is ready when its slot has seeds and its allocated total is between 1 and the
        /// smaller of 9 and the stack amount.
        /// </summary>
        private bool IsParentReady(int inputSlot, PlantHybridPartSeedCounts counts)
        {
            ItemStack stack = inputs.GetSlot(inputSlot);
            return stack is not null
                && !stack.IsEmpty
                && counts.Total > 0
                && counts.Total <= MaximumSeedCount
                && counts.Total <= stack.Amount
                && counts.Total > 0;
        }

        /// <summary>
        /// Trims each parent's counts to the seeds now present in its slot. For example, if a slot
        /// drops to 4 seeds, counts of (3,2,1) become (3,1,0).
        /// </summary>
        private void ClampAllocationsToAvailableSeeds()
        {
            leftAllocations = ClampAllocationTotal(
                leftAllocations,
                GetAllocationLimit(LeftSeedSlot));
            rightAllocations = ClampAllocationTotal(
                rightAllocations,
                GetAllocationLimit(RightSeedSlot));
        }

        /// <summary>
        /// Drops the origin of each slot the batch emptied, so the next stack's origin is recorded
        /// fresh.
        /// </summary>
        private void ClearEmptyOrigins()
        {
            for (int i = 0; i < origins.Length; i++)
            {
                ItemStack stack = inputs.GetSlot(i);
                if (stack is null || stack.IsEmpty)
                {
                    origins[i] = null;
                }
            }
        }

        /// <summary>
        /// Adds delta to one part, capped so the parent's total stays within maximumTotal. With
        /// counts (2,3,1), head, +5 and a maximum of 7: the other parts total 4, so head can reach
        /// at most 3, giving (3,3,1).
        /// </summary>
        internal static PlantHybridPartSeedCounts AdjustAllocation(
            PlantHybridPartSeedCounts current,
            int partIndex,
            int delta,
            int maximumTotal)
        {
            maximumTotal = Mathf.Clamp(
                maximumTotal,
                0,
                MaximumSeedCount);
            int currentValue = GetAllocation(current, partIndex);
            int otherTotal = current.Total - currentValue;
            int maximumForPart = Mathf.Max(0, maximumTotal - otherTotal);
            int nextValue = Mathf.Clamp(
                currentValue + delta,
                0,
                Mathf.Min(MaximumSeedCount, maximumForPart));
            return SetAllocation(current, partIndex, nextValue);
        }

        /// <summary>
        /// Sets one part to the requested value, then takes the overflow from the other parts,
        /// smallest first. With (1,4,2), head, a request of 6 and a maximum of 7: (6,4,2) overflows
        /// by 5, root gives 2, then body gives 3, giving (6,1,0).
        /// </summary>
        internal static PlantHybridPartSeedCounts ResolvePullAllocation(
            PlantHybridPartSeedCounts current,
            int partIndex,
            int requested,
            int maximumTotal)
        {
            maximumTotal = Mathf.Clamp(
                maximumTotal,
                0,
                MaximumSeedCount);
            int previous = GetAllocation(current, partIndex);
            requested = Mathf.Clamp(requested, 0, maximumTotal);
            // A lower or equal value cannot exceed the total, so it is applied as is.
            if (requested <= previous)
            {
                return SetAllocation(current, partIndex, requested);
            }

            PlantHybridPartSeedCounts adjusted = SetAllocation(
                current,
                partIndex,
                requested);
            int overflow = Mathf.Max(0, adjusted.Total - maximumTotal);
            while (overflow > 0)
            {
                int donor = FindSmallestPositiveOtherPart(
                    adjusted,
                    partIndex);
                // The loop stops when no other part has seeds left to give.
                if (donor < 0)
                {
                    break;
                }

                int donorValue = GetAllocation(adjusted, donor);
                int reduction = Mathf.Min(donorValue, overflow);
                adjusted = SetAllocation(
                    adjusted,
                    donor,
                    donorValue - reduction);
                overflow -= reduction;
            }
            return adjusted;
        }

        /// <summary>
        /// Applies a pull to one parent and, under mutual exclusion, clears the same part on the
        /// other parent only if the pull actually raised it there. Lowering a part never changes
        /// the other parent.
        /// </summary>
        internal static void ResolvePullAllocationPair(
            PlantHybridPartSeedCounts current,
            PlantHybridPartSeedCounts opposite,
            int partIndex,
            int requested,
            int maximumTotal,
            bool mutualExclusionEnabled,
            out PlantHybridPartSeedCounts adjustedCurrent,
            out PlantHybridPartSeedCounts adjustedOpposite)
        {
            int previous = GetAllocation(current, partIndex);
            adjustedCurrent = ResolvePullAllocation(
                current,
                partIndex,
                requested,
                maximumTotal);
            adjustedOpposite = opposite;
            if (mutualExclusionEnabled
                && GetAllocation(adjustedCurrent, partIndex) > previous
                && GetAllocation(opposite, partIndex) > 0)
            {
                adjustedOpposite = SetAllocation(
                    opposite,
                    partIndex,
                    0);
            }
        }

        /// <summary>
        /// Turning exclusion on settles existing conflicts at once. Turning it off keeps the counts
        /// as they are. Either way the recommendations are rebuilt.
        /// </summary>
        private void HandleMutualExclusionChanged(bool enabled)
        {
            if (enabled)
            {
                ResolveExistingMutualExclusion(
                    ref leftAllocations,
                    ref rightAllocations);
            }
            InvalidateRecommendationCache();
            Refresh();
        }

        /// <summary>
        /// When no grid is assigned, the first one found among the children, including inactive
        /// ones, is used.
        /// </summary>
        private void ResolveRecommendationGrid()
        {
            if (recommendationGrid != null)
            {
                return;
            }
            recommendationGrid = GetComponentInChildren<
                PlantHybridRecommendationGridView>(true);
        }

        /// <summary>
        /// Shows recommendations for the current pair. The solver runs only when the key (settings,
        /// both plants, both capacities, exclusion mode, seed bonus) differs from the cached key;
        /// otherwise the cached list is rebound.
        /// </summary>
        private void RefreshRecommendations()
        {
            ResolveRecommendationGrid();
            if (recommendationGrid == null)
            {
                return;
            }

            ItemDefinition leftSeed = GetParentSeed(LeftSeedSlot);
            ItemDefinition rightSeed = GetParentSeed(RightSeedSlot);
            PlantDefinition leftPlant = PlantRegistry.FindBySeed(leftSeed);
            PlantDefinition rightPlant = PlantRegistry.FindBySeed(rightSeed);
            int leftCapacity = GetAllocationLimit(LeftSeedSlot);
            int rightCapacity = GetAllocationLimit(RightSeedSlot);
            float seedBonus = HybridizationSeedInfluenceBonus;
            bool mutualExclusion = MutualExclusionEnabled;
            // Without both plants and seeds in both slots there is nothing to recommend, and the
            // cache is dropped.
            if (settings == null
                || leftPlant == null
                || rightPlant == null
                || leftCapacity <= 0
                || rightCapacity <= 0)
            {
                recommendationGrid.Clear();
                InvalidateRecommendationCache();
                return;
            }

            // The seed bonus is a float, so it is compared with Mathf.Approximately rather than
            // exact equality.
            bool cacheKeyMatches =
                cachedRecommendations != null
                && recommendationCacheSettings == settings
                && recommendationCacheLeft == leftPlant
                && recommendationCacheRight == rightPlant
                && recommendationCacheLeftCapacity == leftCapacity
                && recommendationCacheRightCapacity == rightCapacity
                && recommendationCacheMutualExclusion == mutualExclusion
                && Mathf.Approximately(
                    recommendationCacheSeedBonus, seedBonus);
            if (!cacheKeyMatches)
            {
                cachedRecommendations =
                    PlantHybridRecommendationSolver.Build(
                        settings,
                        leftPlant,
                        rightPlant,
                        leftCapacity,
                        rightCapacity,
                        mutualExclusion,
                        seedBonus);
                recommendationCacheSettings = settings;
                recommendationCacheLeft = leftPlant;
                recommendationCacheRight = rightPlant;
                recommendationCacheLeftCapacity = leftCapacity;
                recommendationCacheRightCapacity = rightCapacity;
                recommendationCacheMutualExclusion = mutualExclusion;
                recommendationCacheSeedBonus = seedBonus;
            }
            recommendationGrid.Bind(
                cachedRecommendations,
                ApplyRecommendation);
        }

        /// <summary>
        /// Applies a recommended allocation only if it fits both current limits and forms a valid
        /// batch, then settles exclusion conflicts and notifies listeners for both parents.
        /// </summary>
        private void ApplyRecommendation(
            PlantHybridRecommendation recommendation)
        {
            if (!recommendation.IsValid || inheritanceFeedbackPlaying
                || pendingResultPickup
                || recommendation.LeftCounts.Total > GetAllocationLimit(LeftSeedSlot)
                || recommendation.RightCounts.Total > GetAllocationLimit(RightSeedSlot)
                || !PlantHybridizationService.HasEnoughSeedsForBatch(
                    recommendation.LeftCounts,
                    recommendation.RightCounts))
            {
                return;
            }

            leftAllocations = recommendation.LeftCounts;
            rightAllocations = recommendation.RightCounts;
            if (MutualExclusionEnabled)
            {
                ResolveExistingMutualExclusion(
                    ref leftAllocations,
                    ref rightAllocations);
            }
            completedResult = null;
            SetStatus(string.Empty, false);
            Refresh();
            AllocationSliderDragged?.Invoke();
            ParentAllocationSliderDragged?.Invoke(true);
            ParentAllocationSliderDragged?.Invoke(false);
        }

        /// <summary>
        /// Resets the key to values that cannot match, so the next RefreshRecommendations runs the
        /// solver again.
        /// </summary>
        private void InvalidateRecommendationCache()
        {
            recommendationCacheSettings = null;
            recommendationCacheLeft = null;
            recommendationCacheRight = null;
            recommendationCacheLeftCapacity = -1;
            recommendationCacheRightCapacity = -1;
            recommendationCacheSeedBonus = float.NaN;
            cachedRecommendations = null;
        }

        /// <summary>
        /// For each part both parents hold, the smaller holder loses the part, and ties go to left.
        /// With left (3,0,2) and right (1,0,2): right head is cleared because 1 &lt; 3, and right
        /// root is cleared because of the tie, leaving right at (0,0,0).
        /// </summary>
        internal static void ResolveExistingMutualExclusion(
            ref PlantHybridPartSeedCounts left,
            ref PlantHybridPartSeedCounts right)
        {
            for (int part = 0;
                 part < PartCount;
                 part++)
            {
                int leftCount = GetAllocation(left, part);
                int rightCount = GetAllocation(right, part);
                if (leftCount <= 0 || rightCount <= 0)
                {
                    continue;
                }
                if (rightCount > leftCount)
                {
                    left = SetAllocation(left, part, 0);
                }
                else
                {
                    right = SetAllocation(right, part, 0);
                }
            }
        }

        /// <summary>
        /// Returns the index of the smallest positive count among the other parts, or -1 when none
        /// has seeds. Ties go to the lower index: (5,2,2) with head excluded picks body.
        /// </summary>
        private static int FindSmallestPositiveOtherPart(
            PlantHybridPartSeedCounts counts,
            int excludedPart)
        {
            int selected = -1;
            int smallest = int.MaxValue;
            for (int part = 0; part < PartCount; part++)
            {
                if (part == excludedPart)
                {
                    continue;
                }
                int value = GetAllocation(counts, part);
                if (value <= 0 || value >= smallest)
                {
                    continue;
                }
                selected = part;
                smallest = value;
            }
            return selected;
        }

        /// <summary>
        /// Fills the maximum in head, body, root order. (4,3,2) with a maximum of 5 gives head 4,
        /// body 1 and root 0.
        /// </summary>
        private static PlantHybridPartSeedCounts ClampAllocationTotal(PlantHybridPartSeedCounts current, int maximumTotal)
        {
            maximumTotal = Mathf.Clamp(
                maximumTotal,
                0,
                MaximumSeedCount);
            int head = Mathf.Min(current.Head, maximumTotal);
            int remaining = maximumTotal - head;
            int body = Mathf.Min(current.Body, remaining);
            remaining -= body;
            int root = Mathf.Min(current.Root, remaining);
            return new PlantHybridPartSeedCounts(head, body, root);
        }

        /// <summary>
        /// Maps a part index to its count, with every index other than head or body treated as
        /// root.
        /// </summary>
        private static int GetAllocation(PlantHybridPartSeedCounts current, int partIndex)
        {
            if (partIndex == HeadPartIndex) return current.Head;
            if (partIndex == BodyPartIndex) return current.Body;

            return current.Root;
        }

        /// <summary>
        /// Returns a copy with one part replaced by the value clamped to 0..MaximumSeedCount. The
        /// other two counts are kept.
        /// </summary>
        private static PlantHybridPartSeedCounts SetAllocation(PlantHybridPartSeedCounts current, int partIndex, int value)
        {
            value = Mathf.Clamp(
                value,
                0,
                MaximumSeedCount);
            if (partIndex == HeadPartIndex)
                return new PlantHybridPartSeedCounts(value, current.Body, current.Root);
            if (partIndex == BodyPartIndex)
                return new PlantHybridPartSeedCounts(current.Head, value, current.Root);

            return new PlantHybridPartSeedCounts(current.Head, current.Body, value);
        }

        /// <summary>
        /// Releases the preview's runtime assets and resets it to default, which makes
        /// preview.IsValid false until the next RefreshPreview.
        /// </summary>
        private void DestroyPreview()
        {
            preview.DestroyRuntimeAssets();
            preview = default;
        }

        /// <summary>
        /// Only errors are displayed. A non-error call clears and hides the label, so success
        /// messages passed in never appear, and an empty error message falls back to a default
        /// text.
        /// </summary>
        private void SetStatus(string message, bool error)
        {
            if (statusLabel == null)
            {
                return;
            }
            statusLabel.text = error
                ? (string.IsNullOrEmpty(message) ? "失败" : message)
                : string.Empty;
            statusLabel.color = new Color(1f, 0.42f, 0.35f, 1f);
            statusLabel.gameObject.SetActive(error);
        }

        /// <summary>绑定总种子数量标签。</summary>
        public void ConfigureTotalSeedCountLabel(TMP_Text value)
        {
            totalSeedCountLabel = value;
            RefreshTotalSeedCountLabel();
        }

        /// <summary>
        /// When no label is assigned, a child text object named SeedRequirementHint is looked up,
        /// including inactive children.
        /// </summary>
        private void ResolveTotalSeedCountLabel()
        {
            if (totalSeedCountLabel != null)
            {
                return;
            }
            foreach (TMP_Text text in GetComponentsInChildren<TMP_Text>(true))
            {
                if (text != null && text.name == "SeedRequirementHint")
                {
                    totalSeedCountLabel = text;
                    return;
                }
            }
        }

        /// <summary>
        /// Shows the combined allocation of both parents and always activates the label, even when
        /// the total is 0.
        /// </summary>
        private void RefreshTotalSeedCountLabel()
        {
            ResolveTotalSeedCountLabel();
            if (totalSeedCountLabel == null)
            {
                return;
            }
            totalSeedCountLabel.text = ParentAllocationTotal.ToString();
            totalSeedCountLabel.gameObject.SetActive(true);
        }
    }
}
