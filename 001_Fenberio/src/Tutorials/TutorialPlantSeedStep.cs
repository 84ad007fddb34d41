/*
 * Runs the tutorial step that has the player plant a seed they hold into a farm plot, and records
 * the result in the shared tutorial run state. Run picks a plantable seed and the nearest plot
 * that accepts it, subscribes to CharacterPlanting.Planted, shows the dialogue list, and polls the
 * active page's target each frame until the dialogue minimum is no longer pending.
 * OnDialoguePagePreparing can swap the seed and plot per page, and HandlePlanted only accepts a
 * planting that matches the active PlantSeed page. Cleanup unsubscribes and clears every cached
 * reference, so a run can end either way.
 */
using System.Collections;
using System.Collections.Generic;
using Fenberio.Audio;
using Fenberio.Exploration;
using Fenberio.Farming;
using Fenberio.Gameplay;
using Fenberio.Inventory;
using Fenberio.Managers;
using Fenberio.UI;
using UnityEngine;

namespace Fenberio.Tutorials
{
    /// <summary>
    /// Only one copy can sit on a GameObject; the public helpers below are also usable from outside
    /// the step to find seeds, plots and hotbar slot views.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Tutorial/Steps/Plant Collected Seed")]
    public sealed class TutorialPlantSeedStep : TutorialStepBehaviour
    {
        [SerializeField] private float focusDuration = 1.8f;
        [SerializeField] private float cameraTransitionDuration = 0.65f;
        [SerializeField] private MultiPlatformText title = new MultiPlatformText("把种子种进田里", null);
        [SerializeField] private MultiPlatformText body = new MultiPlatformText(
            "镜头会定位最近的可用田地。先点击背包快捷栏中刚收集的种子格子，将种子选中，再靠近田地交互种植。",
            null);
        /// <summary>
        /// The objective texts that mention {seed} are passed through ResolveSeedText, which
        /// replaces each {seed} with the display name of the current target seed.
        /// </summary>
        [SerializeField, Tooltip("可使用 {seed} 代入本次种植的种子名称。")]
        private MultiPlatformText locatingObjective = new MultiPlatformText("定位最近田地：准备种植 {seed}", null);
        [SerializeField] private float locatingMinimumDisplayDuration = 2.0f;
        [SerializeField, Tooltip("可使用 {seed} 代入本次种植的种子名称。")]
        private MultiPlatformText plantingObjective = new MultiPlatformText("点击背包快捷栏中的 {seed} 格子，再到刚才定位的田地种植", null);
        [SerializeField, HideInInspector] private bool focusSeedHotbarSlot = true;
        [SerializeField] private float hotbarFocusMinimumDuration = 2.0f;
        [SerializeField] private MultiPlatformText recoveryTitle = new MultiPlatformText("种子已准备好", null);
        [SerializeField] private MultiPlatformText recoveryBody = new MultiPlatformText(
            "上一步没有留下可用种子，已把一颗可种植的种子补发到背包快捷栏。",
            null);
        [SerializeField] private MultiPlatformText recoveryWaitingBody = new MultiPlatformText(
            "上一步没有留下可用种子。请先空出一个背包快捷栏格子，教程会补发一颗可种植的种子。",
            null);
        [SerializeField, Tooltip("可使用 {seed} 代入补发的种子名称。")]
        private MultiPlatformText recoveryGrantedObjective = new MultiPlatformText("背包快捷栏已获得 {seed}", null);
        [SerializeField]
        private MultiPlatformText recoveryWaitingObjective = new MultiPlatformText("空出一个背包快捷栏格子", null);
        [SerializeField] private float recoveryMinimumDisplayDuration = 2.0f;
        [SerializeField] private MultiPlatformText completionTitle = new MultiPlatformText("种植完成", null);
        [SerializeField] private MultiPlatformText completionBody = new MultiPlatformText(
            "记住这块田，稍后会回到这里浇水。",
            null);
        [SerializeField, Tooltip("可使用 {seed} 代入种下的种子名称。")]
        private MultiPlatformText completionObjective = new MultiPlatformText("已在目标田地种下 {seed}", null);
        [SerializeField] private float plantingMinimumDisplayDuration = 2.0f;
        [SerializeField] private float completionHoldDuration = 0.8f;
        [SerializeField] private bool allowSkip = true;
        /// <summary>
        /// Exposed through AllowedActions; by default the player may move, turn the camera, use the
        /// inventory and interact while this step runs.
        /// </summary>
        [SerializeField] private GameplayAction allowedActions =
            GameplayAction.Movement | GameplayAction.Camera | GameplayAction.Inventory | GameplayAction.Interaction;
        [SerializeField] private SoundCue startedSound = new SoundCue();
        [SerializeField] private SoundCue completedSound = new SoundCue();

        /// <summary>
        /// Per-run state: the target fields hold what the step is guiding toward, and the planted
        /// fields are written only by HandlePlanted once a matching planting happens.
        /// </summary>
        private FarmPlot targetPlot;
        private FarmPlot plantedPlot;
        private CharacterPlanting planting;
        private ItemDefinition targetSeed;
        private ItemDefinition plantedSeed;
        private PlantInstance plantedPlant;
        private bool planted;

        public FarmPlot TargetPlot => targetPlot;
        public GameplayAction AllowedActions => allowedActions;

        protected override IEnumerator Run(TutorialStepContext context)
        {
            // Reset first so that a reused component does not report a planting from an earlier
            // run.
            planted = false;
            plantedPlant = null;
            plantedPlot = null;
            plantedSeed = null;
            if (context == null || context.Player == null)
            {
                Debug.LogError("[Tutorial] Plant seed step is missing Player.", this);
                yield break;
            }

            // If the player has no CharacterPlanting, no Planted event is subscribed and a
            // PlantSeed page can never be completed by planting.
            planting = context.Player.GetComponent<CharacterPlanting>();
            CharacterInventory inventory = context.Player.GetComponent<CharacterInventory>();
            ItemDefinition preferredSeed = context.State.SelectedSeed;
            // A seed chosen by an earlier step is kept only if it is still in the hotbar and some
            // plot accepts it; otherwise another held seed is picked, and the choice is written
            // back for later steps.
            targetSeed = ResolveSeedForPlayer(context.Player, preferredSeed);
            if (targetSeed != null)
            {
                context.State.SelectedSeed = targetSeed;
            }
            // Null when no seed was found or no active plot accepts it.
            targetPlot = ResolvePlotForPlayer(context.Player, targetSeed);
            if (planting != null)
            {
                // Subscribed before the dialogue is shown, so a planting on the first page is not
                // missed.
                planting.Planted += HandlePlanted;
            }

            SoundManager.TryPlaySfx(startedSound);
            // The lambda reads the targetSeed field each time it runs, so a seed changed later by
            // OnDialoguePagePreparing or HandlePlanted shows up in text resolved after that
            // change.
            ShowDialogueList(context, allowSkip, text => ResolveSeedText(text, targetSeed));
            // Page targets are checked once per frame while the dialogue's minimum is still
            // pending.
            while (IsCurrentDialogueMinimumPending(context))
            {
                UpdateConfiguredTarget(inventory);
                yield return null;
            }

            // On cancellation no result is recorded and no sound plays; the Planted handler stays
            // subscribed until Cleanup removes it.
            if (context.IsCancellationRequested)
            {
                yield break;
            }

            // The shared state only changes when a matching planting was seen, so a skipped step
            // leaves the earlier plot and plant untouched.
            if (planted && plantedPlot != null)
            {
                context.State.PlantedPlot = plantedPlot;
                context.State.PlantedPlant = plantedPlant;
                if (plantedSeed != null)
                {
                    context.State.SelectedSeed = plantedSeed;
                }
            }
            if (planting != null)
            {
                planting.Planted -= HandlePlanted;
            }
            SoundManager.TryPlaySfx(completedSound);
            // Marked succeeded whether or not a planting happened, for example after the dialogue
            // was skipped.
            MarkSucceeded();
        }

        /// <summary>
        /// 将本帧可判定的页面目标动作上报为已完成，在等待中逐帧轮询。
        /// </summary>
        private void UpdateConfiguredTarget(CharacterInventory inventory)
        {
            TutorialDialoguePage page = ActiveDialogueTargetPage;
            if (page == null)
            {
                return;
            }

            // Target types other than the three below are never reported here.
            switch (page.TargetType)
            {
                case TutorialDialogueTargetType.FreeHotbarSlot:
                    // Counts as done when there is nothing to check, when the seed is already in
                    // the hotbar, or when the hotbar has room for it; for example, a hotbar with a
                    // free slot gives a capacity above 0 and completes at once.
                    if (inventory == null || targetSeed == null
                        || inventory.Hotbar.Count(targetSeed) > 0
                        || inventory.Hotbar.GetAddCapacity(targetSeed) > 0)
                    {
                        ReportDialogueTargetCompleted(page.TargetType, null, targetSeed);
                    }
                    break;
                case TutorialDialogueTargetType.SelectHotbarItem:
                    // Done only when the selected hotbar stack holds the target seed itself.
                    ItemStack selected = inventory != null ? inventory.SelectedStack : null;
                    if (selected != null && !selected.IsEmpty && selected.Item == targetSeed)
                    {
                        ReportDialogueTargetCompleted(page.TargetType, null, targetSeed);
                    }
                    break;
                case TutorialDialogueTargetType.PlantSeed:
                    // Set by HandlePlanted; the planted plot's transform and seed are passed with
                    // the report.
                    if (planted && plantedPlot != null)
                    {
                        ReportDialogueTargetCompleted(page.TargetType, plantedPlot.transform, plantedSeed);
                    }
                    break;
            }
        }


        /// <summary>
        /// 页面可配置目标物品与目标物体；未配置时回退到当前持有的可种植种子与玩家附近的田地。
        /// </summary>
        protected override void OnDialoguePagePreparing(
            TutorialStepContext context,
            TutorialDialogueGroup group,
            TutorialDialoguePage page,
            int pageIndex)
        {
            // The base class runs first, then this step adjusts its seed and plot for hotbar and
            // planting pages.
            base.OnDialoguePagePreparing(context, group, page, pageIndex);
            if (page == null)
            {
                return;
            }

            if (page.TargetType == TutorialDialogueTargetType.SelectHotbarItem
                || page.TargetType == TutorialDialogueTargetType.FreeHotbarSlot
                || page.TargetType == TutorialDialogueTargetType.PlantSeed)
            {
                // A seed set on the page wins; otherwise a seed already chosen is kept, and only a
                // missing one is looked up again from the player's hotbar.
                if (page.TargetItem != null)
                {
                    targetSeed = page.TargetItem;
                }
                else if (targetSeed == null)
                {
                    targetSeed = ResolveSeedForPlayer(context?.Player, context?.State.SelectedSeed);
                }
                if (context != null && targetSeed != null)
                {
                    context.State.SelectedSeed = targetSeed;
                }
                // Only a PlantSeed page re-resolves the plot, using the seed settled just above.
                if (page.TargetType == TutorialDialogueTargetType.PlantSeed)
                {
                    targetPlot = ResolvePlotForPage(context?.Player, targetSeed, page);
                }
            }
        }

        /// <summary>
        /// Resolves the page's configured target to a FarmPlot, falling back to the nearest
        /// accepting plot only when the page configures no target at all.
        /// </summary>
        private FarmPlot ResolvePlotForPage(GameObject player, ItemDefinition seed, TutorialDialoguePage page)
        {
            // 显式配置了目标却已经失效时，不用玩家附近的另一块田继续硬推进。
            bool hasConfiguredTarget = page != null
                && (page.TargetObject != null || !string.IsNullOrWhiteSpace(page.TargetObjectName));
            Transform resolvedTarget = page?.TargetObject;
            if (resolvedTarget == null && hasConfiguredTarget)
            {
                resolvedTarget = TutorialDialogueFocusConfiguration.FindLoadedSceneTarget(page.TargetObjectName, false);
            }

            if (resolvedTarget != null)
            {
                // Looks for the FarmPlot on the target itself, then on its parents, then on its
                // children including inactive ones; null if none of these has one.
                FarmPlot resolvedPlot = resolvedTarget.GetComponent<FarmPlot>();
                if (resolvedPlot == null)
                {
                    resolvedPlot = resolvedTarget.GetComponentInParent<FarmPlot>();
                }
                if (resolvedPlot == null)
                {
                    resolvedPlot = resolvedTarget.GetComponentInChildren<FarmPlot>(true);
                }
                return resolvedPlot;
            }

            // With a configured target that could not be found, the result is null rather than a
            // nearby plot.
            return hasConfiguredTarget ? null : ResolvePlotForPlayer(player, seed);
        }

        /// <summary>
        /// Returns the nearest active, enabled plot that the player's CharacterPlanting says can
        /// take this seed, or null if there is none.
        /// </summary>
        public FarmPlot ResolvePlotForPlayer(GameObject player, ItemDefinition seed)
        {
            if (player == null || seed == null)
            {
                return null;
            }

            CharacterPlanting playerPlanting = player.GetComponent<CharacterPlanting>();
            if (playerPlanting == null)
            {
                return null;
            }

            FarmPlot bestPlot = null;
            float bestDistance = float.PositiveInfinity;
            // Distances are measured with the player's movement plane, from the player's position
            // to each plot's interaction point.
            ExplorationMovementPlane movementPlane = MovementPlaneUtility.Resolve(player.transform);
            // Scans every FarmPlot in the loaded scenes on each call, so callers such as
            // IsPlantableSeed pay for a full search each time.
            FarmPlot[] plots = Object.FindObjectsOfType<FarmPlot>();
            foreach (FarmPlot plot in plots)
            {
                if (plot == null
                    || !plot.isActiveAndEnabled
                    || !plot.gameObject.activeInHierarchy
                    || !playerPlanting.CanPlant(plot, seed))
                {
                    continue;
                }

                float distance = MovementPlaneUtility.Distance(
                    player.transform.position,
                    plot.InteractionTransform.position,
                    movementPlane);
                // The comparison is strict, so with distances 3, 5 and 3 the first plot at 3 is
                // kept.
                if (distance >= bestDistance)
                {
                    continue;
                }

                bestPlot = plot;
                bestDistance = distance;
            }

            return bestPlot;
        }

        /// <summary>
        /// 选择当前仍真实持有且能通过 CharacterPlanting 验证的种子。
        /// </summary>
        public ItemDefinition ResolveSeedForPlayer(GameObject player, ItemDefinition preferred)
        {
            // Returns null when there is no player or no CharacterInventory.
            if (player == null)
            {
                return null;
            }

            CharacterInventory inventory = player.GetComponent<CharacterInventory>();
            if (inventory == null)
            {
                return null;
            }

            // Checks in order: the preferred seed, the selected stack's item, then each hotbar
            // slot from index 0; the first one held in the hotbar and accepted by some plot wins.
            if (IsOwnedPlantableSeed(player, inventory, preferred))
            {
                return preferred;
            }

            ItemStack selectedStack = inventory.SelectedStack;
            if (selectedStack != null && !selectedStack.IsEmpty
                && IsOwnedPlantableSeed(player, inventory, selectedStack.Item))
            {
                return selectedStack.Item;
            }

            // Stops an item that fills several slots from being checked again, since each check
            // scans all plots.
            HashSet<ItemDefinition> checkedItems = new HashSet<ItemDefinition>();
            for (int i = 0; i < inventory.Hotbar.SlotCount; i++)
            {
                ItemStack stack = inventory.Hotbar.GetSlot(i);
                ItemDefinition item = stack != null && !stack.IsEmpty ? stack.Item : null;
                if (item == null || !checkedItems.Add(item))
                {
                    continue;
                }

                if (IsOwnedPlantableSeed(player, inventory, item))
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// Unsubscribes from the planting component cached by Run and drops all per-run references,
        /// so a cancelled run does not keep reacting to plantings.
        /// </summary>
        public override void Cleanup()
        {
            base.Cleanup();
            if (planting != null)
            {
                planting.Planted -= HandlePlanted;
            }
            planting = null;
            targetPlot = null;
            plantedPlot = null;
            targetSeed = null;
            plantedSeed = null;
            plantedPlant = null;
            planted = false;
        }

        /// <summary>
        /// Resolves a MultiPlatformText to its current text, then substitutes the seed name.
        /// </summary>
        private static string ResolveSeedText(MultiPlatformText configuredText, ItemDefinition seed)
        {
            return ResolveSeedText(configuredText.GetText(), seed);
        }

        private static string ResolveSeedText(string configuredText, ItemDefinition seed)
        {
            // With no seed the placeholder becomes empty; a null text gives an empty string.
            string seedName = seed != null ? seed.DisplayName : string.Empty;
            return (configuredText ?? string.Empty).Replace("{seed}", seedName);
        }

        /// <summary>
        /// Returns the index of the first hotbar slot holding the item, or -1 when there is none or
        /// an argument is null.
        /// </summary>
        public static int FindHotbarSlotIndex(CharacterInventory inventory, ItemDefinition item)
        {
            if (inventory == null || item == null)
            {
                return -1;
            }

            for (int i = 0; i < inventory.Hotbar.SlotCount; i++)
            {
                ItemStack stack = inventory.Hotbar.GetSlot(i);
                if (stack != null && !stack.IsEmpty && stack.Item == item)
                {
                    return i;
                }
            }
            return -1;
        }

        public static HotbarSlotView ResolveHotbarSlotView(CharacterInventory inventory, int slotIndex)
        {
            if (inventory == null || slotIndex < 0)
            {
                return null;
            }

            // The search includes inactive objects, but a view only matches if it is active in the
            // hierarchy, is bound to this inventory's hotbar by reference, and shows the same slot
            // index.
            HotbarSlotView[] views = Object.FindObjectsOfType<HotbarSlotView>(true);
            foreach (HotbarSlotView view in views)
            {
                if (view != null
                    && view.gameObject.activeInHierarchy
                    && ReferenceEquals(view.BoundContainer, inventory.Hotbar)
                    && view.SlotIndex == slotIndex)
                {
                    return view;
                }
            }
            return null;
        }

        /// <summary>
        /// Planting events count only while the active page is a PlantSeed page and the plot, plant
        /// and seed are all present.
        /// </summary>
        private void HandlePlanted(FarmPlot plot, PlantInstance plant, ItemDefinition seed)
        {
            TutorialDialoguePage currentPage = ActiveDialoguePage;
            if (plot == null || plant == null || seed == null
                || currentPage == null || currentPage.TargetType != TutorialDialogueTargetType.PlantSeed)
            {
                return;
            }

            // A page that names a seed rejects other seeds, and a page that configures a target
            // plot rejects plantings on any plot other than the one resolved for it; with such a
            // target unresolved, targetPlot is null and no planting matches.
            if ((currentPage.TargetItem != null && currentPage.TargetItem != seed)
                || ((currentPage.TargetObject != null || !string.IsNullOrWhiteSpace(currentPage.TargetObjectName))
                    && targetPlot != plot))
            {
                return;
            }

            // The seed and plot actually used replace the targets, so later text and the result
            // follow what was planted.
            targetSeed = seed;
            targetPlot = plot;
            plantedPlot = plot;
            plantedSeed = seed;
            plantedPlant = plant;
            planted = true;
        }

        /// <summary>
        /// Ownership is judged by the hotbar alone, not by other inventory storage.
        /// </summary>
        private bool IsOwnedPlantableSeed(GameObject player, CharacterInventory inventory, ItemDefinition seed)
        {
            return seed != null
                && seed.Kind == ItemKind.Seed
                && inventory.Hotbar.Count(seed) > 0
                && IsPlantableSeed(player, seed);
        }

        /// <summary>
        /// True only for seed items that at least one plot in the scene currently accepts.
        /// </summary>
        private bool IsPlantableSeed(GameObject player, ItemDefinition seed)
        {
            return seed != null
                && seed.Kind == ItemKind.Seed
                && ResolvePlotForPlayer(player, seed) != null;
        }

        /// <summary>
        /// Keeps the inspector durations non-negative; the camera transition keeps a minimum of
        /// 0.01 seconds.
        /// </summary>
        private void OnValidate()
        {
            focusDuration = Mathf.Max(0f, focusDuration);
            cameraTransitionDuration = Mathf.Max(0.01f, cameraTransitionDuration);
            locatingMinimumDisplayDuration = Mathf.Max(0f, locatingMinimumDisplayDuration);
            plantingMinimumDisplayDuration = Mathf.Max(0f, plantingMinimumDisplayDuration);
            recoveryMinimumDisplayDuration = Mathf.Max(0f, recoveryMinimumDisplayDuration);
            completionHoldDuration = Mathf.Max(0f, completionHoldDuration);
            hotbarFocusMinimumDuration = Mathf.Max(0f, hotbarFocusMinimumDuration);
        }
    }
}
