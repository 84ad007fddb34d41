/*
 * Runs a coroutine tutorial step that keeps each dialogue page's objective in step with the game:
 * gathering distinct seeds, opening the home, depositing into storage, setting hybrid parents,
 * dragging an allocation slider, starting a hybridization and taking back its results. Run resets
 * leftover state, finds the player's inventory, blocks manual closing of the home panel, binds
 * home storage, stocks it with configured parent seeds and installs a guaranteed hybrid result. It
 * then calls UpdateConfiguredTarget every frame while the dialogue's minimum is pending. Each page
 * change goes through BeginConfiguredTarget, which clears old guidance and records baselines that
 * the per-frame checks compare against. Cleanup and ResetRuntimeState undo the overrides, event
 * subscriptions, indicators and close block, and static helpers turn configured plant IDs into
 * seeds and hybrid slider choices.
 */
using System.Collections;
using System.Collections.Generic;
using Fenberio.Exploration;
using Fenberio.Farming;
using Fenberio.Farming.Hybridization;
using Fenberio.Gameplay;
using Fenberio.Inventory;
using Fenberio.UI;
using Fenberio.World;
using UnityEngine;

namespace Fenberio.Tutorials
{
    /// <summary>
    /// Guides the player through collecting distinct seeds, storing them at home and completing a
    /// hybridization. Each objective follows the target of the active dialogue page.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Tutorial/Steps/Storage And Hybridization")]
    public sealed class TutorialStorageHybridizationStep : TutorialStepBehaviour
    {
        /// <summary>
        /// Compared with == in IsParentAllocationDragTargetComplete, so a panel total of 5 or 7
        /// never completes the slider objective; only exactly 6 does.
        /// </summary>
        public const int RequiredParentAllocationTotal = 6;

        /// <summary>
        /// Read through RequiredDistinctSeedTypes, which clamps it to at least 2, and OnValidate
        /// clamps the serialized value the same way, so an authored 1 behaves as 2.
        /// </summary>
        [SerializeField]
        private int requiredDistinctSeedTypes = 2;

        [SerializeField]
        private MultiPlatformText collectTitle = new MultiPlatformText("先准备两种不同植物的种子");

        [SerializeField]
        private MultiPlatformText collectBody = new MultiPlatformText("杂交需要两种不同植物作为亲本。跟随标记采集还没有的植物，并拾取掉落的种子。");

        [SerializeField]
        [Tooltip("支持 {current}、{required} 占位符。")]
        private MultiPlatformText collectObjective = new MultiPlatformText("收集不同植物的种子（{current}/{required}）");

        [SerializeField]
        private float collectMinimumDisplayDuration = 3.0f;

        [SerializeField]
        private float targetIndicatorEdgePadding = 24.0f;

        [SerializeField]
        private float targetIndicatorHeadPadding = 18.0f;

        [SerializeField]
        private float homeFocusDuration = 1.8f;

        [SerializeField]
        private float cameraTransitionDuration = 0.65f;

        [SerializeField]
        private MultiPlatformText homeTitle = new MultiPlatformText("回家管理种子");

        [SerializeField]
        private MultiPlatformText homeBody = new MultiPlatformText("靠近家并交互【F】，打开仓库与杂交界面。");

        [SerializeField]
        private MultiPlatformText homeObjective = new MultiPlatformText("靠近家并交互【F】");

        [SerializeField]
        private float homeMinimumDisplayDuration = 3.0f;

        [SerializeField]
        private bool requireStorageDepositWhenPossible = true;

        [SerializeField]
        private MultiPlatformText storageTitle = new MultiPlatformText("多余种子可以存进仓库");

        [SerializeField]
        private MultiPlatformText storageBody = new MultiPlatformText("从底部快捷栏把暂时不用的种子拖到左侧仓库格子。仓库里的种子不会占用快捷栏，也可以直接拖去杂交；如果关闭界面，再次与家交互即可打开。");

        [SerializeField]
        private MultiPlatformText storageDepositObjective = new MultiPlatformText("从底部快捷栏拖至少一颗种子到左侧仓库");

        [SerializeField]
        private MultiPlatformText storageReviewObjective = new MultiPlatformText("查看左侧仓库；仓库种子也能直接用于杂交");

        [SerializeField]
        private float storageMinimumDisplayDuration = 4.0f;

        [SerializeField]
        private MultiPlatformText hybridInputTitle = new MultiPlatformText("放入两个不同亲本");

        [SerializeField]
        private MultiPlatformText hybridInputBody = new MultiPlatformText("把两种不同植物的种子分别拖到亲本 A 和亲本 B。再在头部、身体或根部一栏点击【+】，让两边分配相同数量的种子。");

        [SerializeField]
        private MultiPlatformText hybridInputObjective = new MultiPlatformText("把两种不同种子拖到亲本 A/B，并给两边分配相同数量");

        [SerializeField]
        private MultiPlatformText hybridizeTitle = new MultiPlatformText("开始杂交");

        [SerializeField]
        private MultiPlatformText hybridizeBody = new MultiPlatformText("两边投入数量相同时，杂交概率会显示出来。按住右侧拉杆向下拉，生成三颗杂交种子。");

        [SerializeField]
        private MultiPlatformText hybridizeObjective = new MultiPlatformText("按住拉杆向下拉，完成一次杂交");

        [SerializeField]
        private MultiPlatformText collectResultTitle = new MultiPlatformText("领取杂交种子");

        [SerializeField]
        private MultiPlatformText collectResultBody = new MultiPlatformText("杂交完成后，点击【全部收回】或把三颗结果种子拖回仓库/快捷栏。");

        [SerializeField]
        private MultiPlatformText collectResultObjective = new MultiPlatformText("点击【全部收回】，或取走全部三颗结果种子");

        [SerializeField]
        private float hybridMinimumDisplayDuration = 4.0f;

        [SerializeField]
        private MultiPlatformText completionTitle = new MultiPlatformText("仓库与杂交教学完成");

        [SerializeField]
        private MultiPlatformText completionBody = new MultiPlatformText("多余种子可以长期放在仓库；以后用任意两种植物作为亲本，就能尝试组合新的杂交植物。");

        [SerializeField]
        private MultiPlatformText completionObjective = new MultiPlatformText("仓库与杂交教学已完成");

        [SerializeField]
        private float completionMinimumDisplayDuration = 3.0f;

        [SerializeField]
        private bool allowSkip = true;

        [SerializeField]
        private GameplayAction allowedActions =
            GameplayAction.Movement
            | GameplayAction.Camera
            | GameplayAction.Inventory
            | GameplayAction.Interaction;

        /// <summary>
        /// Rebuilt by every ResolveCollectionTargets call: it holds the nearest interactable
        /// gatherables, one per seed type the player still lacks, and is cleared at the start of
        /// each call.
        /// </summary>
        private readonly List<WildPlantGatherable> collectionTargets = new List<WildPlantGatherable>();
        /// <summary>
        /// One HUD indicator per collection target; these instances belong to this step and are
        /// destroyed by DestroyTargetIndicators on every page change, completion or cleanup.
        /// </summary>
        private readonly List<TutorialPlantTargetIndicatorView> targetIndicators =
            new List<TutorialPlantTargetIndicatorView>();
        /// <summary>
        /// Marks the home storage while an InteractWithObject page is active; cleared together with
        /// the rest of the per-page guidance.
        /// </summary>
        private readonly TutorialInteractionTargetIndicatorSet interactionTargetIndicators =
            new TutorialInteractionTargetIndicatorSet();

        [SerializeField]
        private TutorialPlantTargetIndicatorView targetIndicatorPrefab;

        /// <summary>
        /// If left empty, Run binds the first HomeStorage found in the scene, including inactive
        /// ones. At runtime the field is only replaced through BindHomeStorage, so the Opened
        /// subscription always follows it.
        /// </summary>
        [SerializeField]
        [Tooltip("可不配置，运行时寻找 HomeStorage。")]
        private HomeStorage homeStorage;

        /// <summary>
        /// Accepted either as a catalog PlantId or as a six-digit appearance code by
        /// ResolveConfiguredPlantSeed; the slider-selection helpers only work with the six-digit
        /// form.
        /// </summary>
        [SerializeField]
        private string initialParentAPlantId;

        [SerializeField]
        private string initialParentBPlantId;

        /// <summary>
        /// The plant the tutorial's hybridization is forced to produce; it must resolve together
        /// with both parent IDs, or PrepareConfiguredTutorialSeeds drops all three.
        /// </summary>
        [SerializeField]
        private string guaranteedResultPlantId;

        /// <summary>
        /// Taken from the player in Run; its Hotbar is one of the two containers counted for owned
        /// seed types.
        /// </summary>
        private CharacterInventory inventory;
        /// <summary>
        /// May stay null until the home is opened; it is searched again on page change, on
        /// HandleHomeOpened and each frame while the home is open but no panel has been found.
        /// </summary>
        private PlantHybridizationPanel hybridizationPanel;
        private RectTransform targetIndicatorParent;
        /// <summary>
        /// True only when this step created the indicator layer, so DestroyTargetIndicators removes
        /// a layer it owns and leaves a shared one in place.
        /// </summary>
        private bool ownsTargetIndicatorParent;
        /// <summary>
        /// Set only by HandleHomeOpened for the bound storage and inventory, and reset whenever a
        /// different storage is bound.
        /// </summary>
        private bool homeOpened;
        /// <summary>
        /// Compared by reference each frame; a different page instance restarts the per-page
        /// baselines in BeginConfiguredTarget.
        /// </summary>
        private TutorialDialoguePage observedTargetPage;
        /// <summary>
        /// Total seed units in storage when the current page began; the DepositToStorage objective
        /// needs the live total to rise above it.
        /// </summary>
        private int seedAmountAtTargetStart;
        /// <summary>
        /// Latches once a pending hybrid result has been seen on the current page, so the
        /// collect-results objective completes only after a result appeared and then left.
        /// </summary>
        private bool sawPendingHybridResult;
        /// <summary>
        /// The single panel whose slider event this step is subscribed to; null means there is no
        /// subscription.
        /// </summary>
        private PlantHybridizationPanel allocationSliderEventPanel;
        private bool leftAllocationSliderDragged;
        private bool rightAllocationSliderDragged;
        /// <summary>
        /// Keeps Acquire and Release paired so SetManualCloseBlocked is called once for each change
        /// of state, not on every repeated call.
        /// </summary>
        private bool manualCloseBlockActive;
        /// <summary>
        /// Set by PrepareConfiguredTutorialSeeds and cleared to null when any of the three IDs
        /// fails to resolve or both parents resolve to the same seed.
        /// </summary>
        private ItemDefinition configuredParentASeed;
        private ItemDefinition configuredParentBSeed;
        private ItemDefinition configuredGuaranteedResultSeed;

        public int RequiredDistinctSeedTypes
        {
            // Clamped at read time as well, so code that reads the property never sees fewer than
            // two required types.
            get { return Mathf.Max(2, requiredDistinctSeedTypes); }
        }

        public HomeStorage HomeStorage
        {
            get { return homeStorage; }
        }

        public PlantHybridizationPanel HybridizationPanel
        {
            get { return hybridizationPanel; }
        }

        public IReadOnlyList<WildPlantGatherable> CollectionTargets
        {
            get { return collectionTargets; }
        }

        public TutorialPlantTargetIndicatorView TargetIndicatorPrefab
        {
            get { return targetIndicatorPrefab; }
        }

        public string InitialParentAPlantId
        {
            get { return initialParentAPlantId; }
        }

        public string InitialParentBPlantId
        {
            get { return initialParentBPlantId; }
        }

        public string GuaranteedResultPlantId
        {
            get { return guaranteedResultPlantId; }
        }

        /// <summary>
        /// Resolves the authored tutorial parent seeds, falling back to the configured plant IDs
        /// when the seeds have not been prepared yet.
        /// </summary>
        public bool TryGetConfiguredHybridParentSeeds(
            out ItemDefinition parentASeed,
            out ItemDefinition parentBSeed)
        {
            // Prepared seeds take priority; otherwise the ID is resolved again on every call,
            // which goes through the plant catalog or the appearance-code generator.
            parentASeed = configuredParentASeed != null
                ? configuredParentASeed
                : ResolveConfiguredPlantSeed(initialParentAPlantId);
            parentBSeed = configuredParentBSeed != null
                ? configuredParentBSeed
                : ResolveConfiguredPlantSeed(initialParentBPlantId);
            // Returns false when either seed is missing or both IDs lead to the same seed, because
            // a hybrid needs two different parents.
            return parentASeed != null
                   && parentBSeed != null
                   && parentASeed != parentBSeed;
        }

        /// <summary>
        /// Does not resolve the ID into a seed; it passes the prepared seed, which may be null,
        /// together with the raw ID, so a match by plant ID or appearance code still works before
        /// preparation has run.
        /// </summary>
        public bool MatchesConfiguredHybridParent(ItemDefinition candidate, bool parentA)
        {
            ItemDefinition configured = parentA ? configuredParentASeed : configuredParentBSeed;
            string configuredId = parentA ? initialParentAPlantId : initialParentBPlantId;
            return MatchesConfiguredPlantSeed(candidate, configured, configuredId);
        }

        /// <summary>
        /// Determines whether the panel contains the authored pair. The returned flag tells a
        /// caller which configured seed belongs to the visible left parent slot without guessing
        /// from a reference swap.
        /// </summary>
        public bool TryResolveConfiguredParentOrder(
            PlantHybridizationPanel panel,
            out bool parentAIsLeft)
        {
            parentAIsLeft = false;
            // A null panel yields false with parentAIsLeft left false.
            if (panel == null)
            {
                return false;
            }
            // The A-left, B-right order is checked first, so a pair that would match in both
            // orders reports parentAIsLeft as true.
            if (MatchesConfiguredHybridParent(panel.LeftParentSeed, true)
                && MatchesConfiguredHybridParent(panel.RightParentSeed, false))
            {
                parentAIsLeft = true;
                return true;
            }
            // A swapped match returns true but leaves parentAIsLeft false, so callers must read
            // the return value and not the flag alone to tell success from failure.
            return MatchesConfiguredHybridParent(panel.LeftParentSeed, false)
                   && MatchesConfiguredHybridParent(panel.RightParentSeed, true);
        }

        /// <summary>
        /// Tries three tests in order: the same ItemDefinition reference, then the seed's plant
        /// PlantId, then the appearance ID of its hybrid genome. Both ID comparisons ignore case.
        /// </summary>
        private static bool MatchesConfiguredPlantSeed(
            ItemDefinition candidate,
            ItemDefinition configured,
            string configuredId)
        {
            if (candidate == null)
            {
                return false;
            }
            if (candidate == configured)
            {
                return true;
            }

            // A null or whitespace ID becomes the empty string so the string comparisons below
            // never receive null.
            string normalizedConfiguredId = string.IsNullOrWhiteSpace(configuredId)
                ? string.Empty
                : configuredId.Trim();
            PlantDefinition candidatePlant = ResolveSeedPlant(candidate);
            if (candidatePlant != null
                && string.Equals(candidatePlant.PlantId, normalizedConfiguredId, System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // The seed's own genome wins over its plant's genome, so a generated hybrid seed is
            // matched by its own appearance code.
            PlantHybridGenome genome = candidate.HybridGenome ?? candidatePlant?.HybridGenome;
            string appearanceId =
                PlantHybridizationService.ResolveAppearanceId(genome);
            // An empty appearance ID never counts as a match, even against an empty configured ID.
            return !string.IsNullOrEmpty(appearanceId)
                   && string.Equals(
                       appearanceId,
                       normalizedConfiguredId,
                       System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Finds the two offspring parts that inherit from the authored parents and names the
        /// drag target containing each.
        ///
        /// The mapping is data-driven: it compares the six-digit appearance codes part by part
        /// rather than assuming a layout. This method never writes the parent order.
        /// </summary>
        public bool TryResolveConfiguredHybridSliderSelections(
            out TutorialConfiguredHybridSliderSelection crossover,
            out TutorialConfiguredHybridSliderSelection rarityChoice)
        {
            // Outputs are defaulted first so each failure path returns them in a known state.
            crossover = default(TutorialConfiguredHybridSliderSelection);
            rarityChoice = default(TutorialConfiguredHybridSliderSelection);
            ItemDefinition parentA;
            ItemDefinition parentB;
            if (!TryGetConfiguredHybridParentSeeds(out parentA, out parentB))
            {
                return false;
            }
            // The raw IDs are passed on, and that overload needs six-digit codes, so parents set
            // up by catalog PlantId resolve as seeds here but still make this call return false.
            return TryResolveConfiguredHybridSliderSelections(
                initialParentAPlantId,
                initialParentBPlantId,
                guaranteedResultPlantId,
                ResolveSeedPlant(parentA),
                ResolveSeedPlant(parentB),
                out crossover,
                out rarityChoice);
        }

        /// <summary>
        /// Uses the seed's direct source plant when set and otherwise looks the seed up in
        /// PlantRegistry; a null seed gives null.
        /// </summary>
        private static PlantDefinition ResolveSeedPlant(ItemDefinition seed)
        {
            return seed == null
                ? null
                : seed.SeedSourcePlant != null
                    ? seed.SeedSourcePlant
                    : PlantRegistry.FindBySeed(seed);
        }

        /// <summary>
        /// Each ID is six digits, two per part in head, body, root order. A part counts for a
        /// parent when the result's code equals only that parent's code. Exactly one part must come
        /// from one parent and two from the other. For parent A "010203", parent B "040506" and
        /// result "010506", the head comes from A and the body and root from B, so crossover is (A
        /// left, Head). rarityChoice is (B, whichever of Body or Root has the higher part rarity on
        /// B's plant).
        /// </summary>
        public static bool TryResolveConfiguredHybridSliderSelections(
            string parentAId,
            string parentBId,
            string resultId,
            PlantDefinition parentAPlant,
            PlantDefinition parentBPlant,
            out TutorialConfiguredHybridSliderSelection crossover,
            out TutorialConfiguredHybridSliderSelection rarityChoice)
        {
            crossover = default(TutorialConfiguredHybridSliderSelection);
            rarityChoice = default(TutorialConfiguredHybridSliderSelection);

            string normalizedParentA;
            string normalizedParentB;
            string normalizedResult;
            // Any ID that is not six digits, or a missing parent plant, fails before any part is
            // compared.
            if (!TryNormalizeAppearanceId(parentAId, out normalizedParentA)
                || !TryNormalizeAppearanceId(parentBId, out normalizedParentB)
                || !TryNormalizeAppearanceId(resultId, out normalizedResult)
                || parentAPlant == null
                || parentBPlant == null)
            {
                return false;
            }

            // 0 = no authored change, 1 = parent A, 2 = parent B.
            int[] selections = new int[3];
            int changedFromA = 0;
            int changedFromB = 0;
            int firstChangedFromA = -1;
            int firstChangedFromB = -1;
            for (int partIndex = 0;
                 partIndex < 3;
                 partIndex++)
            {
                // Part 0 reads characters 0 and 1, part 1 reads 2 and 3, and part 2 reads 4 and 5.
                int offset = partIndex * 2;
                string parentACode = normalizedParentA.Substring(offset, 2);
                string parentBCode = normalizedParentB.Substring(offset, 2);
                string resultCode = normalizedResult.Substring(offset, 2);
                bool matchesA = resultCode == parentACode;
                bool matchesB = resultCode == parentBCode;

                // Same-part inheritance is no-difference, while a third-code part has no valid choice.
                if (!matchesA && !matchesB)
                {
                    return false;
                }
                // Both flags are true here, which means the parents share this part's code; the
                // part stays 0 and counts for neither parent.
                if (matchesA == matchesB)
                {
                    continue;
                }

                // When its count ends at 1, the firstChanged index for that parent is the single
                // part it supplied, which the branch below uses as the crossover part.
                if (matchesA)
                {
                    selections[partIndex] = 1;
                    changedFromA++;
                    firstChangedFromA = partIndex;
                }
                else
                {
                    selections[partIndex] = 2;
                    changedFromB++;
                    firstChangedFromB = partIndex;
                }
            }

            bool aIsLeftParent;
            int crossoverPart;
            int crossoverSource;
            PlantDefinition crossoverParentPlant;
            // Only a 1 and 2 split is accepted, which needs all three parts to be attributed, so
            // parents that share any part code can never reach this point.
            if (changedFromA == 1 && changedFromB == 2)
            {
                // The parent that supplied one part is reported as the left-side crossover; its
                // single part is the crossover part, and the other parent's parts become
                // candidates for the rarity choice.
                aIsLeftParent = true;
                crossoverPart = firstChangedFromA;
                crossoverSource = 2;
                crossoverParentPlant = parentBPlant;
            }
            else if (changedFromB == 1 && changedFromA == 2)
            {
                aIsLeftParent = false;
                crossoverPart = firstChangedFromB;
                crossoverSource = 1;
                crossoverParentPlant = parentAPlant;
            }
            else
            {
                return false;
            }

            int raritySuperiorPart = -1;
            // Only a starting value: the first candidate part is always taken because
            // raritySuperiorPart begins at -1.
            PlantRarity bestCandidateRarity = PlantRarity.Uncommon;
            for (int partIndex = 0;
                 partIndex < selections.Length;
                 partIndex++)
            {
                if (selections[partIndex] != crossoverSource)
                {
                    continue;
                }
                // Only parts inherited from the crossover source parent are rated, using that
                // parent's own part assets.
                PlantRarity candidateRarity = ResolvePartRarity(
                    crossoverParentPlant,
                    ToPartKind(partIndex));
                // A strict comparison keeps the earlier part on ties, so Head beats Body and Body
                // beats Root at equal rarity.
                if (raritySuperiorPart < 0 || candidateRarity > bestCandidateRarity)
                {
                    raritySuperiorPart = partIndex;
                    bestCandidateRarity = candidateRarity;
                }
            }
            if (crossoverPart < 0 || raritySuperiorPart < 0)
            {
                return false;
            }

            crossover = new TutorialConfiguredHybridSliderSelection(
                aIsLeftParent,
                ToPartKind(crossoverPart));
            // The rarity choice always names the opposite side from the crossover, using the
            // negated left flag.
            rarityChoice = new TutorialConfiguredHybridSliderSelection(
                !aIsLeftParent,
                ToPartKind(raritySuperiorPart));
            return true;
        }

        /// <summary>
        /// Returns the highest rarity among the plant's non-null variants for the part. With no
        /// usable variant it returns the plant's overall rarity, and a null plant gives Uncommon.
        /// </summary>
        private static PlantRarity ResolvePartRarity(
            PlantDefinition plant,
            PlantHybridPartKind kind)
        {
            if (plant == null)
            {
                return PlantRarity.Uncommon;
            }
            IReadOnlyList<Fenberio.Farming.Hybridization.PlantHybridPartAsset> variants =
                plant.GetHybridPartAssets(kind);
            PlantRarity highest = PlantRarity.Uncommon;
            bool foundVariant = false;
            for (int index = 0; variants != null && index < variants.Count; index++)
            {
                Fenberio.Farming.Hybridization.PlantHybridPartAsset variant = variants[index];
                if (variant == null)
                {
                    continue;
                }
                // The first non-null variant is always taken, even when it ranks below the
                // Uncommon starting value, so that starting value never leaks into the result.
                if (!foundVariant || variant.Rarity > highest)
                {
                    highest = variant.Rarity;
                }
                foundVariant = true;
            }
            return foundVariant ? highest : plant.Rarity;
        }

        /// <summary>
        /// Maps 0 to Head and 1 to Body; any other index, including negatives, maps to Root.
        /// </summary>
        private static PlantHybridPartKind ToPartKind(int partIndex)
        {
            switch (partIndex)
            {
                case 0:
                    return PlantHybridPartKind.Head;
                case 1:
                    return PlantHybridPartKind.Body;
                default:
                    return PlantHybridPartKind.Root;
            }
        }

        /// <summary>
        /// Trims the value and accepts exactly six characters that char.IsDigit accepts; IsDigit
        /// also accepts non-ASCII decimal digits. On failure, normalized still holds the trimmed
        /// text.
        /// </summary>
        private static bool TryNormalizeAppearanceId(string value, out string normalized)
        {
            normalized = string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
            if (normalized.Length != 6)
            {
                return false;
            }
            for (int index = 0; index < normalized.Length; index++)
            {
                if (!char.IsDigit(normalized[index]))
                {
                    return false;
                }
            }
            return true;
        }

        protected override IEnumerator Run(TutorialStepContext context)
        {
            // Runs before the null checks so that overrides, subscriptions and indicators from an
            // earlier run are undone even when this run ends early.
            ResetRuntimeState();
            // Ending here skips MarkSucceeded; the step leaves with only the reset already done.
            if (context == null || context.Player == null)
            {
                Debug.LogError(
                    "[Tutorial] Storage and hybridization step is missing Player.",
                    this);
                yield break;
            }

            inventory = context.Player.GetComponent<CharacterInventory>();
            if (inventory == null)
            {
                Debug.LogError(
                    "[Tutorial] Storage and hybridization step requires CharacterInventory.",
                    context.Player);
                yield break;
            }

            // Manual closing of the home panel stays blocked for the whole step; the block is
            // released on success, in Cleanup or by the next reset.
            AcquireManualCloseBlock();
            homeOpened = false;
            // Passing the existing field again still runs BindHomeStorage, which re-subscribes
            // Opened after ResetRuntimeState removed the handler.
            BindHomeStorage(homeStorage != null
                ? homeStorage
                : Object.FindObjectOfType<HomeStorage>(true));
            // Must follow binding, because it stocks the configured parents into homeStorage.Seeds
            // and only logs an error when no storage is bound.
            PrepareConfiguredTutorialSeeds();
            hybridizationPanel = FindBoundHybridizationPanel(homeStorage, inventory);
            // Comes after preparation because it does nothing unless all three configured seeds
            // resolved; the panel may still be null here, and HandleHomeOpened applies it again
            // later.
            ApplyGuaranteedResultOverride();

            // The text builder receives a live count of distinct seed types in the hotbar and
            // storage each time it is called.
            ShowDialogueList(context, allowSkip, text =>
                BuildCollectText(text, CountDistinctSeedTypes(inventory, homeStorage)));
            // Polls once per frame for as long as the current dialogue's minimum is still pending.
            while (IsCurrentDialogueMinimumPending(context))
            {
                UpdateConfiguredTarget(context);
                yield return null;
            }
            // Guidance is cleared on both the normal and the cancelled path, so no indicator or
            // slider subscription outlives the loop.
            ClearConfiguredTargetGuidance();

            // On cancellation the close block and the open panel are left for Cleanup to undo.
            if (!context.IsCancellationRequested)
            {
                ReleaseManualCloseBlock();
                CloseHomeManagementPanel();
                homeOpened = false;
                MarkSucceeded();
            }
        }

        private void UpdateConfiguredTarget(TutorialStepContext context)
        {
            TutorialDialoguePage page = ActiveDialogueTargetPage;
            // A new page instance, or a change to no page, restarts baselines and guidance before
            // any objective is checked this frame.
            if (!ReferenceEquals(page, observedTargetPage))
            {
                BeginConfiguredTarget(context, page);
            }
            if (page == null)
            {
                return;
            }
            // Picks up the panel once the home has opened, and subscribes to its slider event if
            // the current page needs slider drags.
            if (hybridizationPanel == null && homeOpened)
            {
                hybridizationPanel = FindBoundHybridizationPanel(homeStorage, inventory);
                if (page.TargetType == TutorialDialogueTargetType.DragHybridAllocationSlider)
                {
                    SubscribeAllocationSliderEvent(hybridizationPanel);
                }
            }

            switch (page.TargetType)
            {
                case TutorialDialogueTargetType.CollectDistinctSeeds:
                {
                    int distinctSeedTypes = CountDistinctSeedTypes(inventory, homeStorage);
                    // Counts the hotbar and storage together, so seeds the player has moved into
                    // storage still count toward the goal.
                    if (distinctSeedTypes >= RequiredDistinctSeedTypes)
                    {
                        ReportDialogueTargetCompleted(page.TargetType, null);
                        DestroyTargetIndicators();
                    }
                    else if (targetIndicators.Count == 0
                             && ResolveCollectionTargets(
                                 context.Player,
                                 WildPlantGatherable.All,
                                 GetOwnedSeedTypes(inventory, homeStorage)))
                    {
                        CreateTargetIndicators(context.Hud);
                    }
                    break;
                }

                case TutorialDialogueTargetType.InteractWithObject:
                    // Needs both the Opened event for the bound storage and a fully open panel, so
                    // a panel that is still opening does not complete the objective.
                    if (homeStorage != null
                        && homeOpened
                        && HomeManagementPanel.IsFullyOpen)
                    {
                        ReportDialogueTargetCompleted(page.TargetType, homeStorage.transform);
                    }
                    break;

                case TutorialDialogueTargetType.DepositToStorage:
                    // Uses the net total of seed units against the page-start baseline: with a
                    // baseline of 6, dragging one seed in gives 7 and completes, while moving one
                    // out and one in does not.
                    if (homeStorage != null
                        && CountSeedAmount(homeStorage.Seeds) > seedAmountAtTargetStart)
                    {
                        ReportDialogueTargetCompleted(page.TargetType, homeStorage.transform);
                    }
                    break;

                case TutorialDialogueTargetType.ConfigureHybridParents:
                    // When both parent IDs are configured, only the configured pair counts, in
                    // either order; otherwise any two different seeds do.
                    if (IsHybridParentTargetComplete(hybridizationPanel))
                    {
                        ReportDialogueTargetCompleted(page.TargetType, null);
                    }
                    break;

                case TutorialDialogueTargetType.DragHybridAllocationSlider:
                    // The drag flags are set only by the panel's slider event, so an allocation of
                    // 6 reached without dragging does not complete the objective.
                    if (IsParentAllocationDragTargetComplete(
                        leftAllocationSliderDragged,
                        rightAllocationSliderDragged,
                        hybridizationPanel))
                    {
                        ReportDialogueTargetCompleted(page.TargetType, null);
                    }
                    break;

                case TutorialDialogueTargetType.StartHybridization:
                    if (hybridizationPanel != null && hybridizationPanel.HasPendingResult)
                    {
                        ReportDialogueTargetCompleted(page.TargetType, null);
                    }
                    break;

                case TutorialDialogueTargetType.CollectHybridResults:
                    if (hybridizationPanel != null)
                    {
                        // The |= latch records that a result appeared; the objective then
                        // completes on a later frame when the panel no longer has a pending
                        // result.
                        sawPendingHybridResult |= hybridizationPanel.HasPendingResult;
                        if (sawPendingHybridResult && !hybridizationPanel.HasPendingResult)
                        {
                            ReportDialogueTargetCompleted(page.TargetType, null);
                        }
                    }
                    break;
            }
        }

        private void BeginConfiguredTarget(TutorialStepContext context, TutorialDialoguePage page)
        {
            // Clearing sets observedTargetPage to null, so the new page must be stored after it or
            // every frame would count as a page change.
            ClearConfiguredTargetGuidance();
            observedTargetPage = page;
            if (page == null)
            {
                return;
            }

            if (page.TargetType == TutorialDialogueTargetType.InteractWithObject
                || page.TargetType == TutorialDialogueTargetType.DepositToStorage)
            {
                // Rebinds to the page's own storage target; a named target that does not resolve
                // binds null, which drops the Opened subscription and resets homeOpened.
                BindHomeStorage(ResolveHomeStorageForPage(page));
            }
            // Baseline for the DepositToStorage check, taken from whichever storage is bound after
            // any rebinding.
            seedAmountAtTargetStart = CountSeedAmount(homeStorage != null ? homeStorage.Seeds : null);
            hybridizationPanel = FindBoundHybridizationPanel(homeStorage, inventory);
            // A result already pending when the page starts counts as seen, so taking it back
            // during this page still completes the objective.
            sawPendingHybridResult = hybridizationPanel != null && hybridizationPanel.HasPendingResult;
            leftAllocationSliderDragged = false;
            rightAllocationSliderDragged = false;
            if (page.TargetType == TutorialDialogueTargetType.DragHybridAllocationSlider)
            {
                SubscribeAllocationSliderEvent(hybridizationPanel);
            }

            switch (page.TargetType)
            {
                case TutorialDialogueTargetType.InteractWithObject:
                    if (homeStorage != null)
                    {
                        interactionTargetIndicators.Show(context.Hud, homeStorage);
                    }
                    break;
                case TutorialDialogueTargetType.CollectDistinctSeeds:
                    if (ResolveCollectionTargets(
                        context.Player,
                        WildPlantGatherable.All,
                        GetOwnedSeedTypes(inventory, homeStorage)))
                    {
                        CreateTargetIndicators(context.Hud);
                    }
                    break;
            }
        }

        /// <summary>
        /// Resets every per-page value and visual; it runs on page change, after the dialogue loop
        /// and in Cleanup.
        /// </summary>
        private void ClearConfiguredTargetGuidance()
        {
            UnsubscribeAllocationSliderEvent();
            DestroyTargetIndicators();
            interactionTargetIndicators.Clear();
            observedTargetPage = null;
            seedAmountAtTargetStart = 0;
            sawPendingHybridResult = false;
            leftAllocationSliderDragged = false;
            rightAllocationSliderDragged = false;
        }

        /// <summary>
        /// Calling again with the same panel does nothing; a different panel first drops the old
        /// subscription, so at most one handler is ever attached. A null panel leaves no
        /// subscription.
        /// </summary>
        private void SubscribeAllocationSliderEvent(PlantHybridizationPanel panel)
        {
            if (allocationSliderEventPanel == panel)
            {
                return;
            }

            UnsubscribeAllocationSliderEvent();
            allocationSliderEventPanel = panel;
            if (allocationSliderEventPanel != null)
            {
                allocationSliderEventPanel.ParentAllocationSliderDragged += HandleParentAllocationSliderDragged;
            }
        }

        private void UnsubscribeAllocationSliderEvent()
        {
            if (allocationSliderEventPanel != null)
            {
                allocationSliderEventPanel.ParentAllocationSliderDragged -= HandleParentAllocationSliderDragged;
            }
            allocationSliderEventPanel = null;
        }

        /// <summary>
        /// Only sets flags; they are reset when a page begins or guidance is cleared, never within
        /// a page.
        /// </summary>
        private void HandleParentAllocationSliderDragged(bool leftParent)
        {
            if (leftParent)
            {
                leftAllocationSliderDragged = true;
            }
            else
            {
                rightAllocationSliderDragged = true;
            }
        }

        /// <summary>
        /// Either slider drag completes the target once the panel's parent allocation total
        /// reaches the required total.
        /// </summary>
        public static bool IsParentAllocationDragTargetComplete(
            bool leftDragged,
            bool rightDragged,
            PlantHybridizationPanel panel)
        {
            // Either flag is enough; the allocation must equal RequiredParentAllocationTotal
            // exactly, and a null panel always fails.
            return (leftDragged || rightDragged)
                   && panel != null
                   && panel.ParentAllocationTotal == RequiredParentAllocationTotal;
        }

        /// <summary>
        /// Lists the nearest interactable plants whose seeds the player lacks, one per seed type,
        /// up to the missing count. With 2 required and one type owned, 1 is missing; candidates
        /// sorted as Y at 3, Y at 5 and Z at 8 give [Y at 3] and true. Returns true with an empty
        /// list when nothing is missing, and false when too few distinct types are reachable.
        /// </summary>
        public bool ResolveCollectionTargets(
            GameObject player,
            IReadOnlyList<WildPlantGatherable> candidates,
            ISet<ItemDefinition> ownedSeeds)
        {
            collectionTargets.Clear();
            if (player == null || candidates == null)
            {
                return false;
            }

            // Clamped at zero so owning more types than required still counts as nothing missing.
            int requiredMissingSeeds = Mathf.Max(0, RequiredDistinctSeedTypes - (ownedSeeds != null ? ownedSeeds.Count : 0));
            if (requiredMissingSeeds == 0)
            {
                return true;
            }

            List<WildPlantGatherable> gatherableCandidates = new List<WildPlantGatherable>();
            for (int index = 0; index < candidates.Count; index++)
            {
                WildPlantGatherable candidate = candidates[index];
                ItemDefinition seedItem = candidate != null && candidate.Definition != null
                    ? candidate.Definition.SeedItem
                    : null;
                // Skips plants without a seed item, plants that are inactive or disabled, and
                // plants the player cannot interact with now.
                if (candidate == null
                    || seedItem == null
                    || !candidate.isActiveAndEnabled
                    || !candidate.gameObject.activeInHierarchy
                    || !candidate.CanInteract(player))
                {
                    continue;
                }
                if (ownedSeeds != null && ownedSeeds.Contains(seedItem))
                {
                    continue;
                }
                gatherableCandidates.Add(candidate);
            }

            // Distance is measured in the player's movement plane, so the nearest plant is chosen
            // the way the player moves.
            ExplorationMovementPlane plane = MovementPlaneUtility.Resolve(player.transform);
            Vector3 origin = player.transform.position;
            // List.Sort is not stable, so plants at equal distance can come out in either order.
            gatherableCandidates.Sort((left, right) =>
                MovementPlaneUtility.Distance(origin, left.InteractionTransform.position, plane)
                    .CompareTo(MovementPlaneUtility.Distance(origin, right.InteractionTransform.position, plane)));

            // Stops two targets from yielding the same seed type; the nearest plant of each type
            // wins.
            HashSet<ItemDefinition> collectedTypes = new HashSet<ItemDefinition>();
            for (int index = 0; index < gatherableCandidates.Count && collectionTargets.Count < requiredMissingSeeds; index++)
            {
                ItemDefinition seedItem = gatherableCandidates[index].Definition.SeedItem;
                if (collectedTypes.Add(seedItem))
                {
                    collectionTargets.Add(gatherableCandidates[index]);
                }
            }
            return collectionTargets.Count >= requiredMissingSeeds;
        }

        public static int CountDistinctSeedTypes(CharacterInventory characterInventory, HomeStorage storage)
        {
            return GetOwnedSeedTypes(characterInventory, storage).Count;
        }

        /// <summary>
        /// Builds a set of seed ItemDefinitions from the inventory's hotbar and the storage's seed
        /// container only; a null source is skipped, and duplicates across the two collapse.
        /// </summary>
        public static HashSet<ItemDefinition> GetOwnedSeedTypes(CharacterInventory characterInventory, HomeStorage storage)
        {
            HashSet<ItemDefinition> ownedSeeds = new HashSet<ItemDefinition>();
            AddSeedTypes(characterInventory != null ? characterInventory.Hotbar : null, ownedSeeds);
            AddSeedTypes(storage != null ? storage.Seeds : null, ownedSeeds);
            return ownedSeeds;
        }

        public override void Cleanup()
        {
            // The guaranteed-result override is cleared before hybridizationPanel is set to null,
            // because clearing it also reaches the panel through that field.
            base.Cleanup();
            ClearGuaranteedResultOverride();
            // Binding null removes the Opened handler from the current storage.
            BindHomeStorage(null);
            ReleaseManualCloseBlock();
            // Also closes a panel left open by someone else, as long as HomeManagementPanel
            // reports it open.
            if (homeOpened || HomeManagementPanel.IsOpen)
            {
                CloseHomeManagementPanel();
            }
            ClearConfiguredTargetGuidance();
            collectionTargets.Clear();
            inventory = null;
            hybridizationPanel = null;
            homeOpened = false;
        }

        private void CloseHomeManagementPanel()
        {
            // Prefers the home panel that contains the bound hybridization panel, and falls back
            // to any in the scene, including inactive ones.
            HomeManagementPanel panel = hybridizationPanel != null
                ? hybridizationPanel.GetComponentInParent<HomeManagementPanel>(true)
                : null;
            if (panel == null)
            {
                panel = Object.FindObjectOfType<HomeManagementPanel>(true);
            }
            panel?.ForceClose();
        }

        private void AcquireManualCloseBlock()
        {
            if (manualCloseBlockActive)
            {
                return;
            }
            manualCloseBlockActive = true;
            HomeManagementPanel.SetManualCloseBlocked(this, true);
        }

        private void ReleaseManualCloseBlock()
        {
            if (!manualCloseBlockActive)
            {
                return;
            }
            manualCloseBlockActive = false;
            HomeManagementPanel.SetManualCloseBlocked(this, false);
        }

        private string BuildCollectObjective(int current)
        {
            return BuildCollectText(collectObjective.GetText(), current);
        }

        /// <summary>
        /// Fills {current} and {required}, with current clamped to 0 through required, so 3 owned
        /// with 2 required shows 2 and 2. Null text becomes empty.
        /// </summary>
        private string BuildCollectText(string configuredText, int current)
        {
            return (configuredText ?? string.Empty)
                .Replace("{current}", Mathf.Clamp(current, 0, RequiredDistinctSeedTypes).ToString())
                .Replace("{required}", RequiredDistinctSeedTypes.ToString());
        }

        private void HandleHomeOpened(HomeStorage openedStorage, CharacterInventory openedInventory)
        {
            // Ignores Opened events for any other storage or inventory pairing.
            if (openedStorage != homeStorage || openedInventory != inventory)
            {
                return;
            }

            homeOpened = true;
            hybridizationPanel = FindBoundHybridizationPanel(homeStorage, inventory);
            // Applied again because the panel may only have been found now, and the override must
            // also reach the panel.
            ApplyGuaranteedResultOverride();
            TutorialDialoguePage page = ActiveDialogueTargetPage;
            if (page != null && page.TargetType == TutorialDialogueTargetType.DragHybridAllocationSlider)
            {
                SubscribeAllocationSliderEvent(hybridizationPanel);
            }
        }

        /// <summary>
        /// The same storage is still removed and re-added, so exactly one handler is attached even
        /// after ResetRuntimeState removed it while keeping the field. Only a real change of
        /// storage resets homeOpened.
        /// </summary>
        private void BindHomeStorage(HomeStorage value)
        {
            if (homeStorage == value)
            {
                if (homeStorage != null)
                {
                    homeStorage.Opened -= HandleHomeOpened;
                    homeStorage.Opened += HandleHomeOpened;
                }
                return;
            }
            if (homeStorage != null)
            {
                homeStorage.Opened -= HandleHomeOpened;
            }
            homeStorage = value;
            homeOpened = false;
            if (homeStorage != null)
            {
                homeStorage.Opened += HandleHomeOpened;
            }
        }

        /// <summary>
        /// Looks on the target itself, then its parents, then its children, including inactive
        /// ones; a target without a HomeStorage anywhere returns null.
        /// </summary>
        private HomeStorage ResolveHomeStorageForPage(TutorialDialoguePage page)
        {
            bool hasConfiguredTarget = page != null
                                       && (page.TargetObject != null
                                           || !string.IsNullOrWhiteSpace(page.TargetObjectName));
            Transform configuredTarget = page?.TargetObject;
            if (configuredTarget == null && hasConfiguredTarget)
            {
                configuredTarget = TutorialDialogueFocusConfiguration.FindLoadedSceneTarget(
                    page.TargetObjectName,
                    false);
            }
            if (configuredTarget != null)
            {
                HomeStorage targetStorage = configuredTarget.GetComponent<HomeStorage>();
                if (targetStorage == null)
                {
                    targetStorage = configuredTarget.GetComponentInParent<HomeStorage>();
                }
                if (targetStorage == null)
                {
                    targetStorage = configuredTarget.GetComponentInChildren<HomeStorage>(true);
                }
                return targetStorage;
            }
            // An explicit name that has not resolved is a deliberate configuration and must not be
            // replaced by an unrelated scene-wide search.
            if (hasConfiguredTarget)
            {
                return null;
            }
            // With no page target at all, the current storage is kept, or the scene is searched
            // including inactive objects.
            return homeStorage != null ? homeStorage : Object.FindObjectOfType<HomeStorage>(true);
        }

        /// <summary>
        /// Returns the first panel in the scene, including inactive ones, bound to both this
        /// storage and this inventory; each call searches the whole scene.
        /// </summary>
        private static PlantHybridizationPanel FindBoundHybridizationPanel(HomeStorage storage, CharacterInventory characterInventory)
        {
            PlantHybridizationPanel[] panels = Object.FindObjectsOfType<PlantHybridizationPanel>(true);
            for (int index = 0; index < panels.Length; index++)
            {
                PlantHybridizationPanel panel = panels[index];
                if (panel != null
                    && panel.BoundStorage == storage
                    && panel.BoundInventory == characterInventory)
                {
                    return panel;
                }
            }
            return null;
        }

        private static bool HasDifferentParents(PlantHybridizationPanel panel)
        {
            return panel != null
                   && panel.LeftParentSeed != null
                   && panel.RightParentSeed != null
                   && panel.LeftParentSeed != panel.RightParentSeed;
        }

        /// <summary>
        /// Authored parent IDs are part of this mission's acceptance condition even though normal
        /// hybridization accepts any two different seeds.
        /// </summary>
        private bool IsHybridParentTargetComplete(PlantHybridizationPanel panel)
        {
            // The configured pair is enforced only when both parent IDs are set; with just one
            // set, any two different seeds pass.
            bool assignsParentOrder =
                !string.IsNullOrWhiteSpace(initialParentAPlantId)
                && !string.IsNullOrWhiteSpace(initialParentBPlantId);
            if (!assignsParentOrder)
            {
                return HasDifferentParents(panel);
            }
            // The parent order result is discarded, so either arrangement of the configured pair
            // completes the objective.
            return TryResolveConfiguredParentOrder(panel, out _);
        }

        /// <summary>
        /// Sums units across every non-empty slot holding a Seed item; a null container counts as
        /// 0.
        /// </summary>
        private static int CountSeedAmount(InventoryContainer container)
        {
            int amount = 0;
            if (container == null)
            {
                return amount;
            }
            for (int index = 0; index < container.SlotCount; index++)
            {
                ItemStack stack = container.GetSlot(index);
                if (stack != null && !stack.IsEmpty && stack.Item.Kind == ItemKind.Seed)
                {
                    amount += stack.Amount;
                }
            }
            return amount;
        }

        /// <summary>
        /// Adds each Seed item found in non-empty slots; a null container or null destination
        /// leaves the set unchanged.
        /// </summary>
        private static void AddSeedTypes(InventoryContainer container, ISet<ItemDefinition> destination)
        {
            if (container == null || destination == null)
            {
                return;
            }
            for (int index = 0; index < container.SlotCount; index++)
            {
                ItemStack stack = container.GetSlot(index);
                if (stack != null && !stack.IsEmpty && stack.Item.Kind == ItemKind.Seed)
                {
                    destination.Add(stack.Item);
                }
            }
        }

        private void CreateTargetIndicators(TutorialHudView hud)
        {
            // Existing indicators are always destroyed first, so calling again rebuilds the set
            // from the current collectionTargets.
            DestroyTargetIndicators();
            if (targetIndicatorPrefab == null || hud == null)
            {
                return;
            }

            Canvas canvas = hud.GetComponentInParent<Canvas>();
            if (canvas == null)
            {
                return;
            }
            // The root canvas is used so the indicator layer sits at the top of the canvas
            // hierarchy that holds the HUD.
            canvas = canvas.rootCanvas;

            // The shared helper may return an existing layer; the ownership flag it reports
            // decides whether this step destroys the layer later.
            targetIndicatorParent = TutorialPlantChoiceStep.EnsureTargetIndicatorLayer(
                canvas.transform as RectTransform,
                out ownsTargetIndicatorParent);
            if (targetIndicatorParent == null)
            {
                return;
            }

            for (int index = 0; index < collectionTargets.Count; index++)
            {
                WildPlantGatherable target = collectionTargets[index];
                if (target == null)
                {
                    continue;
                }
                TutorialPlantTargetIndicatorView indicator = Object.Instantiate(
                    targetIndicatorPrefab,
                    targetIndicatorParent,
                    false);
                // The target's name goes into the indicator's name, so each indicator can be told
                // apart in the hierarchy.
                indicator.name = "TutorialMissingSeedIndicator_" + target.name;
                indicator.Bind(
                    target,
                    ResolveTargetIcon(target),
                    canvas,
                    targetIndicatorEdgePadding,
                    targetIndicatorHeadPadding);
                targetIndicators.Add(indicator);
            }
        }

        /// <summary>
        /// A null target has no icon; otherwise the fallbacks below run in order until one yields a
        /// sprite.
        /// </summary>
        private static Sprite ResolveTargetIcon(WildPlantGatherable target)
        {
            if (target == null)
            {
                return null;
            }

            PlantDefinition definition = target.Definition;
            // Prefer the world art itself, then the scene renderer, then the seed icon.
            Sprite matureVisual = definition != null
                ? definition.GetWorldVisualSprite(PlantStage.Mature, false)
                : null;
            if (matureVisual != null)
            {
                return matureVisual;
            }

            SpriteRenderer renderer = target.GetComponentInChildren<SpriteRenderer>(true);
            if (renderer != null && renderer.sprite != null)
            {
                return renderer.sprite;
            }
            return definition != null && definition.SeedItem != null
                ? definition.SeedItem.Icon
                : null;
        }

        private void DestroyTargetIndicators()
        {
            for (int index = 0; index < targetIndicators.Count; index++)
            {
                TutorialPlantTargetIndicatorView indicator = targetIndicators[index];
                if (indicator == null)
                {
                    continue;
                }
                // Destroy is deferred to the end of the frame in play mode, and DestroyImmediate
                // is used outside play mode, where Destroy cannot be used.
                if (Application.isPlaying)
                {
                    Object.Destroy(indicator.gameObject);
                }
                else
                {
                    Object.DestroyImmediate(indicator.gameObject);
                }
            }

            targetIndicators.Clear();
            // The layer is destroyed only when this step created it; a layer supplied by the
            // helper stays in place.
            if (ownsTargetIndicatorParent && targetIndicatorParent != null)
            {
                if (Application.isPlaying)
                {
                    Object.Destroy(targetIndicatorParent.gameObject);
                }
                else
                {
                    Object.DestroyImmediate(targetIndicatorParent.gameObject);
                }
            }
            targetIndicatorParent = null;
            ownsTargetIndicatorParent = false;
        }

        private void ResetRuntimeState()
        {
            // The override is cleared before the panel reference is dropped, so the current panel
            // also loses it.
            ClearGuaranteedResultOverride();
            ReleaseManualCloseBlock();
            // Only the handler is removed; the serialized storage stays assigned, and Run's
            // BindHomeStorage adds the handler back.
            if (homeStorage != null)
            {
                homeStorage.Opened -= HandleHomeOpened;
            }
            UnsubscribeAllocationSliderEvent();
            DestroyTargetIndicators();
            collectionTargets.Clear();
            inventory = null;
            hybridizationPanel = null;
            homeOpened = false;
            observedTargetPage = null;
            seedAmountAtTargetStart = 0;
            sawPendingHybridResult = false;
            leftAllocationSliderDragged = false;
            rightAllocationSliderDragged = false;
            configuredParentASeed = null;
            configuredParentBSeed = null;
            configuredGuaranteedResultSeed = null;
        }

        /// <summary>
        /// Does nothing when no ID is set. Once any ID is set, all three must resolve and the
        /// parents must differ; otherwise all three are cleared and no override is applied. Valid
        /// parents are topped up to three of each in storage.
        /// </summary>
        private void PrepareConfiguredTutorialSeeds()
        {
            bool hasConfiguredOutcome = !string.IsNullOrWhiteSpace(initialParentAPlantId)
                                        || !string.IsNullOrWhiteSpace(initialParentBPlantId)
                                        || !string.IsNullOrWhiteSpace(guaranteedResultPlantId);
            if (!hasConfiguredOutcome)
            {
                return;
            }

            configuredParentASeed = ResolveConfiguredPlantSeed(initialParentAPlantId);
            configuredParentBSeed = ResolveConfiguredPlantSeed(initialParentBPlantId);
            configuredGuaranteedResultSeed = ResolveConfiguredPlantSeed(guaranteedResultPlantId);
            if (configuredParentASeed == null
                || configuredParentBSeed == null
                || configuredGuaranteedResultSeed == null)
            {
                Debug.LogError(
                    "[Tutorial] 仓库与杂交教程的亲本 A、亲本 B 与必出植物 ID 必须全部有效。",
                    this);
                ClearResolvedTutorialSeeds();
                return;
            }
            if (configuredParentASeed == configuredParentBSeed)
            {
                Debug.LogError(
                    "[Tutorial] 仓库与杂交教程必须配置两种不同的亲本植物。",
                    this);
                ClearResolvedTutorialSeeds();
                return;
            }
            // Resolved seeds are kept when no storage is found, so the override still applies;
            // only the stocking is skipped.
            if (homeStorage == null)
            {
                Debug.LogError(
                    "[Tutorial] 仓库与杂交教程找不到仓库，无法放入配置的亲本种子。",
                    this);
                return;
            }

            const int overridePoolSize = 3;
            // Max keeps at least one seed required; with a pool size of 3, each parent is stocked
            // to 3.
            int requiredAmount = Mathf.Max(1, overridePoolSize);
            bool parentAAvailable = EnsureSeedAmount(
                homeStorage.Seeds,
                configuredParentASeed,
                requiredAmount);
            bool parentBAvailable = EnsureSeedAmount(
                homeStorage.Seeds,
                configuredParentBSeed,
                requiredAmount);
            // A partial stock only logs an error; the resolved seeds stay set and the override
            // still goes on.
            if (!parentAAvailable || !parentBAvailable)
            {
                Debug.LogError(
                    "[Tutorial] 仓库与杂交教程仓库空间不足，无法补齐配置的亲本种子。",
                    this);
            }
        }

        /// <summary>
        /// Needs all three seeds. It passes this step as the owner both to the service and to the
        /// current panel, and the clear calls pass the same owner.
        /// </summary>
        private void ApplyGuaranteedResultOverride()
        {
            if (configuredParentASeed == null
                || configuredParentBSeed == null
                || configuredGuaranteedResultSeed == null)
            {
                return;
            }

            PlantHybridizationService.SetGuaranteedResultOverride(
                this,
                configuredParentASeed,
                configuredParentBSeed,
                configuredGuaranteedResultSeed);
            // When the panel is still null it gets the override later in HandleHomeOpened.
            hybridizationPanel?.SetGuaranteedResultOverride(
                this,
                configuredParentASeed,
                configuredParentBSeed,
                configuredGuaranteedResultSeed);
        }

        private void ClearGuaranteedResultOverride()
        {
            PlantHybridizationService.ClearGuaranteedResultOverride(this);
            hybridizationPanel?.ClearGuaranteedResultOverride(this);
        }

        private void ClearResolvedTutorialSeeds()
        {
            configuredParentASeed = null;
            configuredParentBSeed = null;
            configuredGuaranteedResultSeed = null;
        }

        /// <summary>
        /// A catalog PlantId match, ignoring case, returns that plant's SeedItem straight away,
        /// even if that is null. With no match, the trimmed ID is used as an appearance code to
        /// generate a seed, and a failed generation gives null.
        /// </summary>
        public static ItemDefinition ResolveConfiguredPlantSeed(string plantId)
        {
            if (string.IsNullOrWhiteSpace(plantId))
            {
                return null;
            }

            string normalizedPlantId = plantId.Trim();
            PlantCatalog catalog = PlantCatalog.LoadDefault();
            if (catalog != null)
            {
                for (int index = 0; index < catalog.Plants.Count; index++)
                {
                    PlantDefinition plant = catalog.Plants[index];
                    if (plant != null
                        && string.Equals(plant.PlantId, normalizedPlantId, System.StringComparison.OrdinalIgnoreCase))
                    {
                        return plant.SeedItem;
                    }
                }
            }

            Fenberio.Farming.Hybridization.PlantHybridizationResult generatedSeed =
                PlantHybridizationService.CreateSeedByAppearanceId(normalizedPlantId);
            return generatedSeed.Succeeded ? generatedSeed.ResultSeed : null;
        }

        /// <summary>
        /// Tops the container up to requiredAmount of this seed. With 1 held and 3 required, 2 are
        /// added. A zero return from Add counts as full success; any other return gives false.
        /// </summary>
        public static bool EnsureSeedAmount(
            InventoryContainer container,
            ItemDefinition seed,
            int requiredAmount)
        {
            if (container == null || seed == null)
            {
                return false;
            }

            int missingAmount = Mathf.Max(0, requiredAmount - container.Count(seed));
            return missingAmount == 0 || container.Add(seed, missingAmount) == 0;
        }

        /// <summary>
        /// Keeps values entered in the editor in range: at least two seed types, non-negative
        /// paddings and durations, and a camera transition of at least 0.01 seconds.
        /// </summary>
        private void OnValidate()
        {
            requiredDistinctSeedTypes = Mathf.Max(2, requiredDistinctSeedTypes);
            targetIndicatorEdgePadding = Mathf.Max(0.0f, targetIndicatorEdgePadding);
            targetIndicatorHeadPadding = Mathf.Max(0.0f, targetIndicatorHeadPadding);
            homeFocusDuration = Mathf.Max(0.0f, homeFocusDuration);
            cameraTransitionDuration = Mathf.Max(0.01f, cameraTransitionDuration);
            collectMinimumDisplayDuration = Mathf.Max(0.0f, collectMinimumDisplayDuration);
            homeMinimumDisplayDuration = Mathf.Max(0.0f, homeMinimumDisplayDuration);
            storageMinimumDisplayDuration = Mathf.Max(0.0f, storageMinimumDisplayDuration);
            hybridMinimumDisplayDuration = Mathf.Max(0.0f, hybridMinimumDisplayDuration);
            completionMinimumDisplayDuration = Mathf.Max(0.0f, completionMinimumDisplayDuration);
        }
    }
}
