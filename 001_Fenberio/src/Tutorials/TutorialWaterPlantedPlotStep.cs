/*
 * A tutorial step run as a coroutine. It plays a start sound, shows the step's dialogue list, then
 * polls once per frame while the current dialogue is still pending. When the active page targets
 * watering a plot, it resolves that plot once per page, listens to its Watered event and shows an
 * interaction indicator. It reports the page's target as completed once the plot was watered or no
 * longer accepts water. After the dialogue ends it plays a completion sound and succeeds, unless
 * the step was cancelled. Cleanup removes the indicator and the event subscription.
 */
using System.Collections;

using Fenberio.Audio;
using Fenberio.Farming;
using Fenberio.Gameplay;
using Fenberio.Managers;
using UnityEngine;

namespace Fenberio.Tutorials
{
    /// <summary>
    /// Shows the step's dialogue list and, while a page targets a plot to water,
    /// marks that page's target as completed once the plot has been watered or
    /// no longer needs water. Succeeds when the dialogue has finished.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Tutorial/Steps/Water Planted Plot")]
    public sealed class TutorialWaterPlantedPlotStep : TutorialStepBehaviour
    {
        [SerializeField] private float focusDuration = 1.8f;
        [SerializeField] private float cameraTransitionDuration = 0.65f;
        [SerializeField] private MultiPlatformText title = new MultiPlatformText("给刚种下的植物浇水");

        [SerializeField]
        private MultiPlatformText body = new MultiPlatformText(
            "镜头会回到刚才种植的那块田。先点击背包快捷栏中的水格子，将水选中，再靠近这块田交互灌溉。");

        [SerializeField]
        private MultiPlatformText locatingObjective = new MultiPlatformText(
            "返回刚才种植的田地");

        [SerializeField]
        private float locatingMinimumDisplayDuration = 2.0f;

        [SerializeField]
        private MultiPlatformText wateringObjective = new MultiPlatformText(
            "点击背包快捷栏中的水格子，再到刚才种植的田地交互灌溉");

        [SerializeField]
        private float wateringMinimumDisplayDuration = 2.0f;

        [SerializeField] private MultiPlatformText completionTitle = new MultiPlatformText("第一次种植完成");

        [SerializeField] private MultiPlatformText completionBody = new MultiPlatformText(
            "已经完成查看、采种、种植、取水和浇水的完整流程。");

        [SerializeField] private MultiPlatformText completionObjective = new MultiPlatformText(
            "第一次种植流程已完成");

        [SerializeField] private MultiPlatformText naturallyWateredBody = new MultiPlatformText(
            "这块田已经被雨水浇满，不需要再消耗背包里的水。");

        [SerializeField] private MultiPlatformText naturallyWateredObjective = new MultiPlatformText(
            "田地已经被雨水浇灌");

        [SerializeField] private float completionHoldDuration = 1.0f;
        [SerializeField] private bool allowSkip = true;
        [SerializeField]
        private GameplayAction allowedActions = GameplayAction.Movement |
            GameplayAction.Camera | GameplayAction.Inventory |
            GameplayAction.Interaction;

        [SerializeField] private SoundCue startedSound = new SoundCue();
        [SerializeField] private SoundCue completedSound = new SoundCue();
        private readonly TutorialInteractionTargetIndicatorSet
            interactionTargetIndicators =
                new TutorialInteractionTargetIndicatorSet();

        /// <summary>
        /// The plot whose Watered event is subscribed. Any replacement must unsubscribe the old
        /// plot first.
        /// </summary>
        private FarmPlot targetPlot;
        /// <summary>
        /// Set by HandleWatered and reset whenever the target changes, so a watering of an earlier
        /// plot does not complete a new page.
        /// </summary>
        private bool wateredByPlayer;

        /// <summary>配置中指定的当前田地；未配置时回退使用本教程实际种植的田地。</summary>
        public FarmPlot TargetPlot => targetPlot;

        /// <summary>此步骤允许的玩家操作。</summary>
        public GameplayAction AllowedActions => allowedActions;

        protected override IEnumerator Run(TutorialStepContext context)
        {
            // Reset at the start so a re-run of the step does not carry over an old flag.
            wateredByPlayer = false;
            if (context == null || context.Player == null)
            {
                Debug.LogError("[Tutorial] Water planted plot step is missing Player.", this);
                yield break;
            }

            SoundManager.TryPlaySfx(startedSound);
            ShowDialogueList(context, allowSkip);
            // The page already resolved, compared by reference, so resolving and subscribing
            // happen only once per page.
            TutorialDialoguePage observedTargetPage = null;
            bool indicatorVisible = false;
            while (IsCurrentDialogueMinimumPending(context))
            {
                TutorialDialoguePage activePage = ActiveDialogueTargetPage;
                bool waterPlotPage = activePage != null &&
                    activePage.TargetType == TutorialDialogueTargetType.WaterPlot;
                if (waterPlotPage && !ReferenceEquals(activePage, observedTargetPage))
                {
                    observedTargetPage = activePage;
                    // Cleared so the indicator Show below points at the newly resolved plot.
                    interactionTargetIndicators.Clear();
                    indicatorVisible = false;
                    if (targetPlot != null)
                    {
                        targetPlot.Watered -= HandleWatered;
                    }

                    targetPlot = ResolvePlotForPage(activePage, context);
                    wateredByPlayer = false;
                    if (targetPlot != null)
                    {
                        targetPlot.Watered += HandleWatered;
                        // Stored in shared state. ResolvePlotForPage falls back to this value for
                        // later pages that have no target of their own.
                        context.State.PlantedPlot = targetPlot;
                    }
                    else
                    {
                        Debug.LogError(
                            "[Tutorial] 当前 Text 配置了“浇灌田地”目标，但无法解析对应田地。",
                            this);
                    }
                }

                if (waterPlotPage && !indicatorVisible)
                {
                    // Show returns whether the indicator appeared, so it is retried every frame
                    // until it succeeds, for example while targetPlot is null.
                    indicatorVisible = interactionTargetIndicators.Show(
                        context.Hud,
                        targetPlot);
                }
                else if (!waterPlotPage
                    && indicatorVisible)
                {
                    interactionTargetIndicators.Clear();
                    indicatorVisible = false;
                }

                if (waterPlotPage && targetPlot != null)
                {
                    bool normalWateringReceived = wateredByPlayer;
                    // Also completes the page when the plot was filled without raising Watered
                    // during this page.
                    bool plotNoLongerRequiresWatering = !targetPlot.CanReceiveWater;
                    if (normalWateringReceived || plotNoLongerRequiresWatering)
                    {
                        // Reported again on every frame while the condition holds and the page
                        // stays active.
                        ReportDialogueTargetCompleted(
                            TutorialDialogueTargetType.WaterPlot,
                            targetPlot.transform);
                    }
                }

                yield return null;
            }

            // Cleared before the cancellation check, so the indicator is removed on both paths.
            interactionTargetIndicators.Clear();

            // On cancellation there is no success and no sound. The Watered subscription is left
            // for Cleanup to remove.
            if (context.IsCancellationRequested)
            {
                yield break;
            }

            if (targetPlot != null)
            {
                targetPlot.Watered -= HandleWatered;
            }

            SoundManager.TryPlaySfx(completedSound);
            MarkSucceeded();
        }

        /// <summary>
        /// A page with a configured object or name uses only that target. If the target cannot be
        /// found, the method returns null and does not fall back. Only a page with no target
        /// configured uses the shared planted plot. The plot is looked for on the target and its
        /// parents first, then in its children including inactive ones.
        /// </summary>
        private static FarmPlot ResolvePlotForPage(TutorialDialoguePage page, TutorialStepContext context)
        {
            if (page != null)
            {
                Transform target = page.TargetObject;
                bool hasConfiguredTarget = target != null ||
                    !string.IsNullOrWhiteSpace(page.TargetObjectName);
                if (hasConfiguredTarget)
                {
                    // A serialized reference that is not in a valid scene, such as a prefab asset,
                    // is replaced by a lookup by name in the loaded scenes.
                    if (target == null || !target.gameObject.scene.IsValid())
                    {
                        target = TutorialDialogueFocusConfiguration.FindLoadedSceneTarget(
                            page.TargetObjectName,
                            false);
                    }

                    if (target == null)
                    {
                        return null;
                    }

                    FarmPlot plot = target.GetComponentInParent<FarmPlot>();
                    return plot != null ? plot : target.GetComponentInChildren<FarmPlot>(true);
                }
            }

            return context?.State.PlantedPlot;
        }

        public override void Cleanup()
        {
            base.Cleanup();
            interactionTargetIndicators.Clear();
            if (targetPlot != null)
            {
                targetPlot.Watered -= HandleWatered;
            }

            targetPlot = null;
            wateredByPlayer = false;
        }

        /// <summary>
        /// Events from any plot other than the current target are ignored.
        /// </summary>
        private void HandleWatered(FarmPlot plot)
        {
            if (plot == targetPlot)
            {
                wateredByPlayer = true;
            }
        }

        /// <summary>
        /// Keeps the durations from going negative. The camera transition is kept at 0.01 or more.
        /// </summary>
        private void OnValidate()
        {
            focusDuration = Mathf.Max(0f, focusDuration);
            cameraTransitionDuration = Mathf.Max(0.01f, cameraTransitionDuration);
            locatingMinimumDisplayDuration = Mathf.Max(
                0f,
                locatingMinimumDisplayDuration);
            wateringMinimumDisplayDuration = Mathf.Max(
                0f,
                wateringMinimumDisplayDuration);
            wetRecoveryMinimumDisplayDuration = Mathf.Max(
                0f,
                wetRecoveryMinimumDisplayDuration);
            evaporationMinimumDisplayDuration = Mathf.Max(
                0f,
                evaporationMinimumDisplayDuration);
            wetGrowthMinimumDisplayDuration = Mathf.Max(
                0f,
                wetGrowthMinimumDisplayDuration);
            daylightGrowthMinimumDisplayDuration = Mathf.Max(
                0f,
                daylightGrowthMinimumDisplayDuration);
            completionHoldDuration = Mathf.Max(0f, completionHoldDuration);
        }

        [SerializeField]
        private MultiPlatformText wetRecoveryTitle = new MultiPlatformText(
            "湿润的田地会照顾植物");

        [SerializeField]
        private MultiPlatformText wetRecoveryBody = new MultiPlatformText(
            "田地保持湿润时，植物会缓慢恢复生命值。战斗后记得及时补水，让受伤的植物逐渐恢复。");

        [SerializeField]
        private MultiPlatformText wetRecoveryObjective = new MultiPlatformText(
            "让田地保持湿润，帮助植物恢复生命值");

        [SerializeField]
        private float wetRecoveryMinimumDisplayDuration = 3.0f;

        [SerializeField]
        private MultiPlatformText evaporationTitle = new MultiPlatformText(
            "田地的水分会慢慢蒸发");

        [SerializeField]
        private MultiPlatformText evaporationBody = new MultiPlatformText(
            "田地里的水会随着游戏时间逐渐减少。留意田地的湿润状态，在水量耗尽前及时补水；下雨时田地会保持湿润。");

        [SerializeField]
        private MultiPlatformText evaporationObjective = new MultiPlatformText(
            "记得定期检查并补充田地水分");

        [SerializeField]
        private float evaporationMinimumDisplayDuration = 3.0f;

        [SerializeField]
        private MultiPlatformText wetGrowthTitle = new MultiPlatformText(
            "湿润时植物才能自然生长");

        [SerializeField]
        private MultiPlatformText wetGrowthBody = new MultiPlatformText(
            "种下的植物只有在田地保持湿润时，才会随着时间自然积累成长值。田地干涸后成长会暂停，重新浇水即可继续。");

        [SerializeField]
        private MultiPlatformText wetGrowthObjective = new MultiPlatformText(
            "保持田地湿润，让植物持续成长");

        [SerializeField]
        private float wetGrowthMinimumDisplayDuration = 3.0f;

        [SerializeField]
        private MultiPlatformText daylightGrowthTitle = new MultiPlatformText(
            "植物在白天长得更快");

        [SerializeField]
        private MultiPlatformText daylightGrowthBody = new MultiPlatformText(
            "植物在白天积累成长值的速度比夜晚更快。尽量在白天保持田地湿润，可以更快让幼苗成长成熟。");

        [SerializeField]
        private MultiPlatformText daylightGrowthObjective = new MultiPlatformText(
            "利用白天的快速成长时间照顾植物");

        [SerializeField]
        private float daylightGrowthMinimumDisplayDuration = 3.0f;
    }
}
