/*
 * Runs a tutorial step as a coroutine that shows its dialogue and, while a dialogue page targets
 * water collection, picks a pond for that page, shows HUD indicators on it and reports the target
 * completed once the player gathers water. Completion is detected in two ways: the pond's
 * WaterGathered event raised for the same character, or the inventory count of the water item
 * rising above the count taken when the page became active. Run, the event handler and Cleanup
 * share the chosen pond, the expected collector and the gathered flag. Each new page unsubscribes
 * from the previous pond before subscribing to the next, and the loop's end and Cleanup both
 * unsubscribe again. The step succeeds once the dialogue's minimum-display wait ends, unless
 * cancellation was requested.
 */
using System;
using System.Collections;
using Fenberio.Audio;
using Fenberio.Inventory;
using Fenberio.Managers;
using Fenberio.Gameplay;
using Fenberio.World;
using UnityEngine;

namespace Fenberio.Tutorials
{
    /// <summary>
    /// Tutorial step that waits until the player collects water from the pond
    /// targeted by the active dialogue page.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Tutorial/Steps/Collect Water From Pond")]
    public sealed class TutorialCollectWaterStep : TutorialStepBehaviour
    {
        [SerializeField] private float focusDuration = 1.8f;
        [SerializeField] private float cameraTransitionDuration = 0.65f;
        [SerializeField] private MultiPlatformText title = new MultiPlatformText("去池塘采集水", null);

        [SerializeField] private MultiPlatformText body = new MultiPlatformText(
            "镜头会定位最近的池塘。靠近池塘并交互，采集到的水会自动装进洒水壶。",
            null);

        [SerializeField] private MultiPlatformText locatingObjective =
            new MultiPlatformText("定位最近的池塘", null);
        [SerializeField] private float locatingMinimumDisplayDuration = 2f;

        [SerializeField] private MultiPlatformText collectingObjective = new MultiPlatformText(
            "前往刚才定位的池塘并采集 1 份水",
            null);
        [SerializeField] private float collectingMinimumDisplayDuration = 2f;

        [SerializeField] private MultiPlatformText completionTitle =
            new MultiPlatformText("水已采集", null);
        [SerializeField] private MultiPlatformText completionBody = new MultiPlatformText(
            "接下来选中洒水壶，朝刚才种植的田地洒水。",
            null);
        [SerializeField] private MultiPlatformText completionObjective =
            new MultiPlatformText("水已装入洒水壶，准备返回田地", null);
        [SerializeField] private float completionHoldDuration = 0.8f;
        [SerializeField] private bool allowSkip = true;
        [SerializeField] private GameplayAction allowedActions =
            GameplayAction.Movement |
            GameplayAction.Camera |
            GameplayAction.Inventory |
            GameplayAction.Interaction;

        [SerializeField] private SoundCue startedSound = new SoundCue();
        [SerializeField] private SoundCue completedSound = new SoundCue();

        private readonly TutorialInteractionTargetIndicatorSet
            interactionTargetIndicators = new TutorialInteractionTargetIndicatorSet();

        /// <summary>
        /// Pond chosen for the current CollectWater page. The WaterGathered handler is attached to
        /// this instance, so it must be unsubscribed before the field is replaced or cleared.
        /// </summary>
        private WaterPond targetPond;
        private GameObject expectedCollector;
        /// <summary>
        /// Set by HandleTargetPondWaterGathered and reset for each newly observed target page, so a
        /// gather made while an earlier page was active cannot complete a later page.
        /// </summary>
        private bool waterGatheredFromPond;
        public WaterPond TargetPond => targetPond;
        public GameplayAction AllowedActions => allowedActions;

        protected override IEnumerator Run(TutorialStepContext context)
        {
            // Without a player there is no inventory and no position to find a pond from, so the
            // step ends here without calling MarkSucceeded.
            if (context == null || context.Player == null)
            {
                Debug.LogError("[Tutorial] Collect water step is missing Player.", this);
                yield break;
            }

            // May be null. In that case only the pond event can complete the target, because
            // HasCollectedWater returns false for a null inventory.
            CharacterInventory inventory = context.Player.GetComponent<CharacterInventory>();
            SoundManager.TryPlaySfx(startedSound);

            ShowDialogueList(context, allowSkip: allowSkip);

            // Remembers which page the pond was resolved for, so the pond lookup, the subscription
            // and the baseline count run once per page rather than every frame.
            TutorialDialoguePage observedTargetPage = null;
            ItemDefinition waterItem = null;
            int startingWaterCount = 0;
            bool indicatorVisible = false;

            // Polls once per frame for as long as IsCurrentDialogueMinimumPending holds.
            while (IsCurrentDialogueMinimumPending(context))
            {
                var activePage = ActiveDialogueTargetPage;
                var waitingForPondTarget = activePage
                    is
                    {
                        TargetType: TutorialDialogueTargetType.CollectWater
                    };

                // Re-resolves only when a different CollectWater page becomes active. Old
                // indicators and the old subscription are dropped first, so a pond from a previous
                // page cannot complete the new one.
                if (waitingForPondTarget && activePage != observedTargetPage)
                {
                    observedTargetPage = activePage;
                    interactionTargetIndicators.Clear();
                    indicatorVisible = false;
                    UnsubscribeFromTargetPond();
                    targetPond = ResolvePondForPage(activePage, context.Player);
                    expectedCollector = context.Player;
                    waterGatheredFromPond = false;
                    if (targetPond != null)
                    {
                        targetPond.WaterGathered += HandleTargetPondWaterGathered;
                    }
                    // The page's TargetItem takes priority over the pond's own item. A page with
                    // no TargetItem uses the resolved pond's WaterItem, and with no pond the item
                    // is null.
                    waterItem = activePage.TargetItem != null
                        ? activePage.TargetItem
                        : (targetPond != null ? targetPond.WaterItem : null);
                    // Baseline for HasCollectedWater. Water already held when the page began does
                    // not count: with a starting count of 2, the target completes only once Count
                    // returns 3.
                    startingWaterCount = inventory != null && waterItem != null
                        ? inventory.Count(waterItem)
                        : 0;
                    context.State.SelectedPond = targetPond;

                    // The page is still treated as a CollectWater target, but it cannot complete
                    // through this loop without a pond, because the completion check below
                    // requires one. Only the error is logged.
                    if (targetPond == null || waterItem == null)
                    {
                        Debug.LogError(
                            "[Tutorial] 当前 Text 配置了“从水源取水”目标，但无法解析对应池塘或水物品。",
                            this);
                    }
                }

                // Show reports whether indicators were placed. While it returns false,
                // indicatorVisible stays false and the call is retried on the next frame.
                if (waitingForPondTarget && !indicatorVisible)
                {
                    indicatorVisible = interactionTargetIndicators.Show(context.Hud, targetPond);
                }
                else if (!waitingForPondTarget && indicatorVisible)
                {
                    interactionTargetIndicators.Clear();
                    indicatorVisible = false;
                }

                // Either signal is enough: the pond event for the same character, or an inventory
                // increase of the resolved water item since the page began.
                if (waitingForPondTarget && targetPond != null &&
                    (waterGatheredFromPond ||
                         (waterItem != null &&
                             HasCollectedWater(inventory, waterItem, startingWaterCount))))
                {
                    ReportDialogueTargetCompleted(
                        TutorialDialogueTargetType.CollectWater,
                        targetPond != null ? targetPond.transform : null,
                        waterItem);
                }

                yield return null;
            }

            // Runs after the loop whether or not the step was cancelled, so the indicators and the
            // pond subscription never outlive the run.
            interactionTargetIndicators.Clear();
            UnsubscribeFromTargetPond();

            // A cancelled run skips the completion sound and MarkSucceeded.
            if (context.IsCancellationRequested)
            {
                yield break;
            }

            SoundManager.TryPlaySfx(completedSound);
            MarkSucceeded();
        }

        /// <summary>
        /// An explicitly configured target object or name takes priority, and only pages with
        /// neither fall back to the nearest suitable pond. A configured target that cannot be found
        /// returns null; it does not fall back to the nearest pond.
        /// </summary>
        private WaterPond ResolvePondForPage(
            TutorialDialoguePage page,
            GameObject player)
        {
            if (page != null &&
                (page.TargetObject != null ||
                    !string.IsNullOrWhiteSpace(page.TargetObjectName)))
            {
                var target = page.TargetObject;
                // A TargetObject that is not in a valid scene, such as a reference to an asset, is
                // replaced by a lookup of TargetObjectName among the loaded scenes.
                if (target == null || !target.gameObject.scene.IsValid())
                {
                    target = TutorialDialogueFocusConfiguration.FindLoadedSceneTarget(
                        page.TargetObjectName,
                        requireRectTransform: false);
                }

                if (target == null)
                {
                    return null;
                }

                // Searches upward first, so an object below the pond resolves to it. It then
                // searches downward, including inactive children, so a container above the pond
                // also works.
                var targetPond = target.GetComponentInParent<WaterPond>();
                return targetPond != null
                    ? targetPond
                    : target.GetComponentInChildren<WaterPond>(true);
            }

            return ResolvePondForPlayer(player, page?.TargetItem);
        }

        public WaterPond ResolvePondForPlayer(GameObject player)
        {
            return ResolvePondForPlayer(player, null);
        }

        /// <summary>
        /// Chooses the closest pond measured on the player's movement plane, optionally limited to
        /// ponds offering a given water item. Returns null when no pond qualifies.
        /// </summary>
        private WaterPond ResolvePondForPlayer(
            GameObject player,
            ItemDefinition requiredWaterItem)
        {
            if (player == null)
            {
                return null;
            }

            WaterPond nearest = null;
            var shortest = float.PositiveInfinity;
            var plane =
                Exploration.MovementPlaneUtility.Resolve(player.transform);
            var ponds = WaterPond.AllActive;
            for (var index = 0; index < ponds.Count; index++)
            {
                var candidate = ponds[index];
                // Skips destroyed, disabled, inactive and empty ponds, ponds with no water item,
                // and, when an item is required, ponds offering a different item.
                if (candidate == null ||
                    !candidate.isActiveAndEnabled ||
                    !candidate.gameObject.activeInHierarchy ||
                    candidate.IsEmpty ||
                    candidate.WaterItem == null ||
                    (requiredWaterItem != null &&
                        candidate.WaterItem != requiredWaterItem))
                {
                    continue;
                }

                var distance = Exploration.MovementPlaneUtility.Distance(
                    player.transform.position,
                    candidate.InteractionTransform.position,
                    plane);
                // The strict comparison keeps the earliest pond in AllActive order when two ponds
                // are the same distance away.
                if (distance >= shortest)
                {
                    continue;
                }

                shortest = distance;
                nearest = candidate;
            }

            return nearest;
        }

        /// <summary>
        /// Defensive cleanup keeps tutorial-owned HUD indicators and the pond
        /// subscription from leaking out if the step is disabled externally.
        /// </summary>
        public override void Cleanup()
        {
            base.Cleanup();
            interactionTargetIndicators.Clear();
            UnsubscribeFromTargetPond();
            // Cleared only after unsubscribing, because UnsubscribeFromTargetPond needs this
            // reference to detach the handler.
            targetPond = null;
            expectedCollector = null;
        }

        private void HandleTargetPondWaterGathered(GameObject collector, int amount)
        {
            // Ignores gathers by other characters, amounts of zero or less, and events arriving
            // after the target pond was cleared.
            if (targetPond != null &&
                IsSameCharacter(collector, expectedCollector) &&
                amount > 0)
            {
                waterGatheredFromPond = true;
            }
        }

        /// <summary>
        /// Treats two objects as the same character when they are identical, when one lies in the
        /// other's hierarchy, or when both resolve to the same CharacterInventory (searched upward
        /// first, then in children). A null on either side never matches, and two objects that have
        /// no inventory do not match.
        /// </summary>
        private static bool IsSameCharacter(GameObject collector, GameObject expected)
        {
            if (collector == null || expected == null)
            {
                return false;
            }

            if (collector == expected)
            {
                return true;
            }

            var collectorTransform = collector.transform;
            var expectedTransform = expected.transform;
            if (collectorTransform.IsChildOf(expectedTransform) ||
                expectedTransform.IsChildOf(collectorTransform))
            {
                return true;
            }

            var collectorInventory = collector.GetComponentInParent<CharacterInventory>() ??
                collector.GetComponentInChildren<CharacterInventory>(true);
            var expectedInventory = expected.GetComponentInParent<CharacterInventory>() ??
                expected.GetComponentInChildren<CharacterInventory>(true);
            return collectorInventory != null && collectorInventory == expectedInventory;
        }

        private void UnsubscribeFromTargetPond()
        {
            if (targetPond != null)
            {
                targetPond.WaterGathered -= HandleTargetPondWaterGathered;
            }
        }

        private static bool HasCollectedWater(
            CharacterInventory inventory,
            ItemDefinition waterItem,
            int startingWaterCount)
        {
            // Strictly greater than the baseline, so a count equal to the starting count, or lower
            // after the player uses water, does not complete the target.
            return inventory != null && inventory.Count(waterItem) > startingWaterCount;
        }

        /// <summary>
        /// Clamps the inspector values as they are edited. The camera transition is kept at 0.01 or
        /// more, while the other durations are only kept non-negative.
        /// </summary>
        private void OnValidate()
        {
            focusDuration = Mathf.Max(0f, focusDuration);
            cameraTransitionDuration = Mathf.Max(0.01f, cameraTransitionDuration);
            locatingMinimumDisplayDuration =
                Mathf.Max(0f, locatingMinimumDisplayDuration);
            collectingMinimumDisplayDuration =
                Mathf.Max(0f, collectingMinimumDisplayDuration);
            completionHoldDuration = Mathf.Max(0f, completionHoldDuration);
        }
    }
}
