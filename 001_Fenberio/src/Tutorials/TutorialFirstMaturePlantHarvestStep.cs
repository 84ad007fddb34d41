/*
 * Runs one tutorial step that waits for the player to harvest a mature planted plant. Run shows
 * the step's dialogue pages and, on each frame while a page's minimum display is pending, picks a
 * target plant for pages whose target type is HarvestPlant and marks it with an interaction
 * indicator. The target comes from the page's configured object or name, or else from the state's
 * planted plant or the nearest eligible one. BindTargetPlant moves the Harvested subscription to
 * the current target, and HandleHarvested records the harvest and reports the page target
 * complete. Run's opening lines and Cleanup reset the same per-run fields.
 */
using System.Collections;
using System.Collections.Generic;
using Fenberio.Audio;
using Fenberio.Exploration;
using Fenberio.Farming;
using Fenberio.Gameplay;
using Fenberio.Inventory;
using Fenberio.Managers;
using UnityEngine;

namespace Fenberio.Tutorials
{
    /// <summary>
    /// 引导玩家收获第一株成熟植物，并讲解植物表情与战斗形态。
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Tutorial/Steps/First Mature Plant Harvest")]
    public sealed class TutorialFirstMaturePlantHarvestStep : TutorialStepBehaviour
    {
        [SerializeField] private float focusDuration = 1.8f;
        [SerializeField] private float cameraTransitionDuration = 0.65f;

        [SerializeField]
        private MultiPlatformText harvestTitle = new MultiPlatformText("植物成熟了，可以收获啦");

        [SerializeField]
        private MultiPlatformText harvestBody =
            new MultiPlatformText("成熟植物可以交互收获。每次收获都会获得一定数量的种子，并获得与植物当前剩余生命值相同数量的金币；生命越完整，收获的金币越多。");

        [SerializeField]
        private MultiPlatformText harvestObjective =
            new MultiPlatformText("切换到空快捷栏格子，靠近成熟植物并交互【F】收获");

        [SerializeField] private float harvestMinimumDisplayDuration = 4f;

        [SerializeField]
        private MultiPlatformText expressionTitle = new MultiPlatformText("留意植物的表情");

        [SerializeField]
        private MultiPlatformText expressionBody =
            new MultiPlatformText("植物会用表情告诉你当前状态：生命值较低时会变得难过；进入战斗时会立刻切换成战斗脸。观察它们的脸，就能快速判断植物的状态。");

        [SerializeField]
        private MultiPlatformText expressionObjective =
            new MultiPlatformText("观察成熟植物的表情和状态");

        [SerializeField] private float expressionMinimumDisplayDuration = 4f;

        [SerializeField]
        private MultiPlatformText completionTitle = new MultiPlatformText("第一次收获完成");

        [SerializeField]
        private MultiPlatformText completionBody =
            new MultiPlatformText("种子可以继续种植；植物剩余生命越多，收获时获得的金币也越多。");

        [SerializeField]
        private MultiPlatformText completionObjective =
            new MultiPlatformText("第一次收获已完成");

        [SerializeField] private float completionMinimumDisplayDuration = 3f;

        /// <summary>
        /// Passed to ShowDialogueList as its skip flag.
        /// </summary>
        [SerializeField] private bool allowSkip = true;
        /// <summary>
        /// Flag set built with bitwise OR; here it is only exposed through AllowedActions.
        /// </summary>
        [SerializeField] private GameplayAction allowedActions =
            GameplayAction.Movement | GameplayAction.Camera | GameplayAction.Inventory | GameplayAction.Interaction;

        /// <summary>
        /// Played once per run, the first time a target plant is bound.
        /// </summary>
        [SerializeField] private SoundCue maturedSound = new SoundCue();
        [SerializeField] private SoundCue completedSound = new SoundCue();

        /// <summary>
        /// Drawn on the HUD over the current target; Run tracks with a local flag whether it is
        /// showing, so Show is not repeated every frame.
        /// </summary>
        private readonly TutorialInteractionTargetIndicatorSet interactionTargetIndicators =
            new TutorialInteractionTargetIndicatorSet();
        private PlantInstance targetPlant;
        /// <summary>
        /// Set by HandleHarvested for the bound target only, then read on each frame by
        /// TryReportHarvestTargetCompleted.
        /// </summary>
        private bool harvested;
        private int harvestedSeeds;
        private int harvestedCoins;
        /// <summary>
        /// Guards maturedSound; reset in Run and Cleanup so each run can play it once.
        /// </summary>
        private bool maturityAnnounced;

        public PlantInstance TargetPlant => targetPlant;
        public GameplayAction AllowedActions => allowedActions;

        protected override IEnumerator Run(TutorialStepContext context)
        {
            // Cleared on entry so values left from an earlier run of the same component are not
            // carried over.
            harvested = false;
            harvestedSeeds = 0;
            harvestedCoins = 0;
            maturityAnnounced = false;

            if (context == null || context.Player == null)
            {
                Debug.LogError("[Tutorial] First mature plant harvest step is missing Player.", this);
                yield break;
            }

            // The HUD is hidden before the dialogue shows, but indicators are still drawn through
            // context.Hud afterwards.
            context.Hud?.Hide();

            ShowDialogueList(context, allowSkip);

            bool indicatorVisible = false;

            // Runs once per frame; everything below happens only while the base class reports the
            // current dialogue's minimum as pending.
            while (IsCurrentDialogueMinimumPending(context))
            {
                if (ActiveDialogueTargetPage != null &&
                    ActiveDialogueTargetPage.TargetType == TutorialDialogueTargetType.HarvestPlant)
                {
                    PlantInstance previous = targetPlant;
                    RefreshTargetPlant(context, ActiveDialogueTargetPage);
                    // When the resolved target changes, the old marker is cleared so the next
                    // block redraws it; for example, if plant A stops being eligible and B is
                    // resolved, A's marker goes and B's appears in the same frame.
                    if (previous != targetPlant && indicatorVisible)
                    {
                        interactionTargetIndicators.Clear();
                        indicatorVisible = false;
                    }

                    if (targetPlant != null && !indicatorVisible)
                    {
                        interactionTargetIndicators.Show(context.Hud, targetPlant);
                        indicatorVisible = true;
                    }
                }
                else if (indicatorVisible)
                {
                    // Pages aimed at anything other than a harvest get no plant marker.
                    interactionTargetIndicators.Clear();
                    indicatorVisible = false;
                }

                // Runs on every frame, so once harvested is true the completion is reported again
                // on each later pass, not only from the event.
                TryReportHarvestTargetCompleted();
                yield return null;
            }

            // On cancellation the indicator and the subscription stay in place here; Cleanup is
            // what clears them.
            if (context.IsCancellationRequested)
            {
                yield break;
            }

            interactionTargetIndicators.Clear();
            // Unsubscribes from the target's Harvested event before the step reports success.
            BindTargetPlant(null);

            if (!context.IsCancellationRequested)
            {
                MarkSucceeded();
            }
        }

        /// <summary>
        /// The preferred plant wins whenever it is eligible, even if it is farther away; otherwise
        /// the closest eligible candidate on the player's movement plane is returned, or null if
        /// there is none.
        /// </summary>
        public PlantInstance ResolveFirstMaturePlant(
            GameObject player,
            PlantInstance preferred,
            IEnumerable<PlantInstance> candidates)
        {
            if (IsEligible(preferred))
            {
                return preferred;
            }

            if (player == null || candidates == null)
            {
                return null;
            }

            PlantInstance nearest = null;
            float bestDistance = float.PositiveInfinity;
            ExplorationMovementPlane movementPlane = MovementPlaneUtility.Resolve(player.transform);

            foreach (PlantInstance candidate in candidates)
            {
                if (!IsEligible(candidate))
                {
                    continue;
                }

                float distance = MovementPlaneUtility.Distance(
                    player.transform.position,
                    candidate.InteractionTransform.position,
                    movementPlane);

                // The strict comparison keeps the earlier candidate when two distances are equal.
                if (distance < bestDistance)
                {
                    nearest = candidate;
                    bestDistance = distance;
                }
            }

            return nearest;
        }

        public override void Cleanup()
        {
            base.Cleanup();
            interactionTargetIndicators.Clear();
            BindTargetPlant(null);
            harvested = false;
            harvestedSeeds = 0;
            harvestedCoins = 0;
            maturityAnnounced = false;
        }

        /// <summary>
        /// Counts only plants of Planted origin that are mature, alive, enabled and active in the
        /// hierarchy.
        /// </summary>
        private static bool IsEligible(PlantInstance plant)
        {
            return plant != null &&
                   plant.isActiveAndEnabled &&
                   plant.gameObject.activeInHierarchy &&
                   plant.Origin == PlantOrigin.Planted &&
                   plant.IsMature &&
                   plant.IsAlive;
        }

        private void HandleHarvested(
            PlantInstance plant,
            CharacterInventory inventory,
            int seedAmount,
            int coinAmount)
        {
            // A harvest from any plant other than the current target is ignored.
            if (plant != targetPlant)
            {
                return;
            }

            // Negative amounts are stored as zero; for example, a coinAmount of -2 becomes 0.
            harvestedSeeds = Mathf.Max(0, seedAmount);
            harvestedCoins = Mathf.Max(0, coinAmount);
            harvested = true;
            SoundManager.TryPlaySfx(completedSound);
            ReportDialogueTargetCompleted(
                TutorialDialogueTargetType.HarvestPlant,
                plant != null ? plant.transform : null);
        }

        private void TryReportHarvestTargetCompleted()
        {
            if (!harvested)
            {
                return;
            }

            ReportDialogueTargetCompleted(
                TutorialDialogueTargetType.HarvestPlant,
                targetPlant != null ? targetPlant.transform : null);
        }

        private void RefreshTargetPlant(TutorialStepContext context, TutorialDialoguePage page)
        {
            // A target that stays eligible is kept, so the marker does not jump to a nearer plant
            // partway through the step.
            if (IsEligible(targetPlant))
            {
                return;
            }

            // A page counts as explicit if it has an object reference or a non-blank name; a name
            // that finds nothing gives no target rather than the nearest plant.
            bool hasExplicitTarget = page != null &&
                                     (page.TargetObject != null ||
                                      !string.IsNullOrWhiteSpace(page.TargetObjectName));
            Transform configuredTarget = page?.TargetObject;

            if (configuredTarget == null && hasExplicitTarget)
            {
                configuredTarget = TutorialDialogueFocusConfiguration.FindLoadedSceneTarget(
                    page.TargetObjectName,
                    requireRectTransform: false);
            }

            // Order of choice: the configured transform, else an automatic search when the page
            // named nothing, else no target.
            PlantInstance resolved = configuredTarget != null
                ? FindPlantOnConfiguredTarget(configuredTarget)
                : !hasExplicitTarget
                    ? ResolveFirstMaturePlant(
                        context?.Player,
                        context?.State.PlantedPlant,
                        PlantInstance.All)
                    : null;

            BindTargetPlant(resolved);
        }

        /// <summary>
        /// Checks the transform itself, then its parents, then its children including inactive
        /// ones.
        /// </summary>
        private static PlantInstance FindPlantOnConfiguredTarget(Transform target)
        {
            PlantInstance plant = target.GetComponent<PlantInstance>();
            if (plant == null)
            {
                plant = target.GetComponentInParent<PlantInstance>();
            }

            if (plant == null)
            {
                plant = target.GetComponentInChildren<PlantInstance>(includeInactive: true);
            }

            return plant;
        }

        private void BindTargetPlant(PlantInstance value)
        {
            // Binding the same plant again does nothing, so Run can call this every frame without
            // subscribing twice.
            if (targetPlant == value)
            {
                return;
            }

            // The old target is unsubscribed first so its harvest can no longer reach
            // HandleHarvested.
            if (targetPlant != null)
            {
                targetPlant.Harvested -= HandleHarvested;
            }

            targetPlant = value;

            if (targetPlant == null)
            {
                return;
            }

            targetPlant.Harvested += HandleHarvested;

            if (maturityAnnounced)
            {
                return;
            }

            // 场景中可能存在多个植物；只在首次绑定到教学目标植物时播放一次成熟提示音。
            maturityAnnounced = true;
            SoundManager.TryPlaySfx(maturedSound);
        }

        private void OnValidate()
        {
            focusDuration = Mathf.Max(0f, focusDuration);
            // Keeps inspector values non-negative, and cameraTransitionDuration at least 0.01 so
            // it is never zero.
            cameraTransitionDuration = Mathf.Max(0.01f, cameraTransitionDuration);
            harvestMinimumDisplayDuration = Mathf.Max(0f, harvestMinimumDisplayDuration);
            expressionMinimumDisplayDuration = Mathf.Max(0f, expressionMinimumDisplayDuration);
            completionMinimumDisplayDuration = Mathf.Max(0f, completionMinimumDisplayDuration);
        }
    }
}
