/*
 * Runs one tutorial step in which the player inspects a few nearby wild plants, dismisses each
 * plant's details, gathers one plant and picks up its seed, which is then stored in the shared
 * tutorial state. Run clears old state, may spawn a configured mature plant, and switches details
 * to click mode. It then polls ResolveTargets every frame until enough plants with distinct
 * definitions are found. Next it builds HUD indicators and subscribes to the details view's click
 * and blank-click events and to each target's seed-drop event. While the dialogue plays,
 * UpdateConfiguredTarget checks the state those handlers record against the active page's target
 * type, and Cleanup undoes the subscriptions, indicators and details-mode change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Fenberio.Audio;
using Fenberio.Exploration;
using Fenberio.Farming;
using Fenberio.Farming.Hybridization;
using Fenberio.Gameplay;
using Fenberio.Inventory;
using Fenberio.Managers;
using Fenberio.UI;
using Fenberio.World;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Fenberio.Tutorials
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Tutorial/Steps/Inspect Plants And Collect Seed")]
    public sealed class TutorialPlantChoiceStep : TutorialStepBehaviour
    {
        /// <summary>
        /// Runtime code reads RequiredDistinctPlants instead of this field; OnValidate writes that
        /// computed sum back here so the serialized value stays equal to it.
        /// </summary>
        [SerializeField, HideInInspector] private int requiredDistinctPlants = 3;
        [Tooltip("至少为 1；第一株固定选择距离玩家最近的攻击植物，随后继续补足其他攻击植物。")]
        [SerializeField] private int requiredAttackPlants = 1;
        [Tooltip("选完必需的攻击植物后，再按距离选择尚未重复的植物；其中仍可能包含攻击植物。")]
        [SerializeField] private int requiredOtherPlants = 2;
        [Tooltip("留空时不额外生成。支持植物内部 ID、显示名称，以及六位三部件外观 ID。")]
        [SerializeField] private string configuredWildPlantId;
        [Tooltip("进入本步骤时，在该世界坐标的地面位置生成一株成熟野生植物。")]
        [SerializeField] private Vector3 configuredWildPlantPosition;
        [SerializeField] private bool explainFirstPlantComposition = true;
        [SerializeField] private MultiPlatformText rangeTitle = new MultiPlatformText("一、范围器：决定目标", null);
        [SerializeField] private MultiPlatformText rangeBody = new MultiPlatformText("植物由范围器、触发器和效果器组成。范围器决定能力会选中哪些目标，并决定效果器最终使用对敌还是对友分支。", null);
        [SerializeField] private MultiPlatformText rangeObjective = new MultiPlatformText("查看高亮的范围器", null);
        /// <summary>
        /// This and the other minimum display durations are clamped to zero or more by OnValidate.
        /// </summary>
        [SerializeField] private float rangeMinimumDisplayDuration = 2f;
        [SerializeField] private MultiPlatformText triggerTitle = new MultiPlatformText("二、触发器：决定时机", null);
        [SerializeField] private MultiPlatformText triggerBody = new MultiPlatformText("触发器决定植物能力在什么时候发动。所有效果器都包含对敌方效果和对友方效果，具体使用哪个效果由范围器选中的目标决定。", null);
        [SerializeField] private MultiPlatformText triggerObjective = new MultiPlatformText("查看高亮的触发器", null);
        [SerializeField] private float triggerMinimumDisplayDuration = 2f;
        [SerializeField] private MultiPlatformText effectTitle = new MultiPlatformText("三、效果器：决定结果", null);
        [SerializeField] private MultiPlatformText effectBody = new MultiPlatformText("效果器决定能力作用到目标后会发生什么；每个效果器都同时配置对敌和对友两种结果。", null);
        [SerializeField] private MultiPlatformText effectObjective = new MultiPlatformText("查看高亮的效果器", null);
        [SerializeField] private float effectMinimumDisplayDuration = 2f;
        [SerializeField] private MultiPlatformText enemyEffectTitle = new MultiPlatformText("效果器的对敌效果", null);
        [SerializeField] private MultiPlatformText enemyEffectBody = new MultiPlatformText("当范围器选中敌方目标时，植物会使用这里显示的对敌效果。", null);
        [SerializeField] private MultiPlatformText enemyEffectObjective = new MultiPlatformText("查看高亮的对敌效果", null);
        [SerializeField] private float enemyEffectMinimumDisplayDuration = 2f;
        [SerializeField] private MultiPlatformText friendlyEffectTitle = new MultiPlatformText("效果器的对友效果", null);
        [SerializeField] private MultiPlatformText friendlyEffectBody = new MultiPlatformText("当范围器选中友方目标时，植物会使用这里显示的对友效果。", null);
        [SerializeField] private MultiPlatformText friendlyEffectObjective = new MultiPlatformText("查看高亮的对友效果", null);
        [SerializeField] private float friendlyEffectMinimumDisplayDuration = 2f;
        [SerializeField] private MultiPlatformText healthTitle = new MultiPlatformText("生命值：植物能承受的伤害", null);
        [SerializeField] private MultiPlatformText healthBody = new MultiPlatformText("生命值代表植物还能承受多少伤害。生命值归零时植物会被摧毁，后续可以结合详情和植物表情判断它是否需要照顾。", null);
        [SerializeField] private MultiPlatformText healthObjective = new MultiPlatformText("查看高亮的植物生命值", null);
        [SerializeField] private float healthMinimumDisplayDuration = 2f;
        [SerializeField] private MultiPlatformText growthTitle = new MultiPlatformText("成长值：决定植物成长阶段", null);
        [SerializeField] private MultiPlatformText growthBody = new MultiPlatformText("成长值表示植物进入下一阶段需要积累的成长点数。成长达到要求后植物会进入下一阶段，成熟后才能完整发挥战斗或辅助能力。", null);
        [SerializeField] private MultiPlatformText growthObjective = new MultiPlatformText("查看高亮的植物成长值", null);
        [SerializeField] private float growthMinimumDisplayDuration = 2f;
        /// <summary>
        /// When this is null, or no parent canvas is found for the HUD, CreateTargetIndicators
        /// builds nothing and the step still runs.
        /// </summary>
        [SerializeField] private TutorialPlantTargetIndicatorView targetIndicatorPrefab;
        /// <summary>
        /// Both paddings are passed unchanged to each indicator's Bind call and are clamped to zero
        /// or more by OnValidate.
        /// </summary>
        [SerializeField] private float targetIndicatorEdgePadding = 24f;
        [SerializeField] private float targetIndicatorHeadPadding = 18f;
        /// <summary>
        /// OnValidate keeps this at 0.01 or more.
        /// </summary>
        [SerializeField] private float cameraTransitionDuration = 0.65f;
        [SerializeField] private MultiPlatformText detailsIntroductionTitle = new MultiPlatformText("右键点击世界物品查看详情", null);
        [SerializeField] private MultiPlatformText detailsIntroductionBody = new MultiPlatformText("右键点击世界中的物品会显示详细信息。查看详情时，游戏时间默认减速到 0.5 倍速；你可以在设置中的【详情时间倍率】调整这个数值。", null);
        [SerializeField] private MultiPlatformText detailsIntroductionObjective = new MultiPlatformText("接下来依次查看三种野生植物", null);
        [SerializeField] private float detailsIntroductionMinimumDisplayDuration = 3f;
        [SerializeField] private MultiPlatformText inspectTitle = new MultiPlatformText("先看看能种什么", null);
        [SerializeField] private MultiPlatformText inspectBody = new MultiPlatformText("右键点击镜头定位的植物会显示详情。依次看看附近三种不同植物，再决定要种哪一种。", null);
        [Tooltip("支持 {plant}、{current}、{total} 占位符。")]
        [SerializeField] private MultiPlatformText inspectObjective = new MultiPlatformText("点击查看 {plant}（{current}/{total}）", null);
        [SerializeField] private float inspectMinimumDisplayDuration = 2f;
        [SerializeField] private MultiPlatformText dismissDetailsTitle = new MultiPlatformText("退出当前详情", null);
        [SerializeField] private MultiPlatformText dismissDetailsBody = new MultiPlatformText("查看完成后，右键点击画面空白处退出当前详情。退出后教程才会定位下一株植物。", null);
        [SerializeField] private MultiPlatformText dismissDetailsObjective = new MultiPlatformText("右键点击空白处退出详情", null);
        [SerializeField] private float dismissDetailsMinimumDisplayDuration = 2f;
        [SerializeField] private MultiPlatformText gatherTitle = new MultiPlatformText("采集想种的植物", null);
        [SerializeField] private MultiPlatformText gatherBody = new MultiPlatformText("从刚才查看的植物中选择一种，靠近后交互采集，再拾取掉落的种子。", null);
        [SerializeField] private MultiPlatformText gatherObjective = new MultiPlatformText("从刚才查看的三种植物中选择一种并采集", null);
        [SerializeField] private float gatherMinimumDisplayDuration = 2f;
        [Tooltip("可使用 {seed} 代入掉落的种子名称。")]
        [SerializeField] private MultiPlatformText seedPickupObjective = new MultiPlatformText("拾取 {seed}", null);
        [SerializeField] private float seedPickupMinimumDisplayDuration = 2f;
        [SerializeField] private MultiPlatformText completionTitle = new MultiPlatformText("种子已收集", null);
        [SerializeField] private MultiPlatformText completionBody = new MultiPlatformText("这颗种子会用于下一步种植。", null);
        [Tooltip("可使用 {seed} 代入已获得的种子名称。")]
        [SerializeField] private MultiPlatformText completionObjective = new MultiPlatformText("已获得 {seed}，准备进行下一步", null);
        [SerializeField] private float completionHoldDuration = 0.8f;
        [SerializeField] private bool allowSkip = true;
        [SerializeField] private GameplayAction inspectAllowedActions = GameplayAction.Camera;
        [SerializeField] private GameplayAction gatherAllowedActions = GameplayAction.Movement | GameplayAction.Camera | GameplayAction.Interaction;
        [SerializeField] private SoundCue startedSound = new SoundCue();
        [SerializeField] private SoundCue completedSound = new SoundCue();

        /// <summary>
        /// The three properties clamp bad serialized values: attack 0 and other -1 give 1, 0 and a
        /// total of 1.
        /// </summary>
        public int RequiredAttackPlants => Mathf.Max(1, requiredAttackPlants);
        public int RequiredOtherPlants => Mathf.Max(0, requiredOtherPlants);
        public int RequiredDistinctPlants => Mathf.Max(1, RequiredAttackPlants + RequiredOtherPlants);
        public GameplayAction InspectAllowedActions => inspectAllowedActions;
        public GameplayAction GatherAllowedActions => gatherAllowedActions;
        public IReadOnlyList<WildPlantGatherable> Targets => targets;
        public TutorialPlantTargetIndicatorView TargetIndicatorPrefab => targetIndicatorPrefab;
        public bool ExplainFirstPlantComposition => explainFirstPlantComposition;
        public string ConfiguredWildPlantId => configuredWildPlantId;
        public Vector3 ConfiguredWildPlantPosition => configuredWildPlantPosition;
        public WildPlantGatherable ConfiguredWildPlant => configuredWildPlant;
        /// <summary>
        /// Null whenever no inspection target is active, for example before the first details page
        /// is prepared or after ResolveRuntimeState clears it.
        /// </summary>
        public Transform CurrentWildPlantFocusTarget =>
            activeInspectionTarget != null ? activeInspectionTarget.InteractionTransform : null;

        /// <summary>
        /// Attack plants come first, then the others, each group in order of distance; this order
        /// sets the {current} number and the order in which targets are chosen for inspection.
        /// </summary>
        private readonly List<WildPlantGatherable> targets = new List<WildPlantGatherable>();
        /// <summary>
        /// Filled only by HandleWorldTargetClicked, and only for the plant that is the active
        /// inspection target at the moment of the click.
        /// </summary>
        private readonly HashSet<WildPlantGatherable> inspected = new HashSet<WildPlantGatherable>();
        /// <summary>
        /// A plant is added here only if it is already in inspected, so for any plant this set is a
        /// subset of inspected.
        /// </summary>
        private readonly HashSet<WildPlantGatherable> dismissedDetails = new HashSet<WildPlantGatherable>();
        private readonly List<TutorialPlantTargetIndicatorView> targetIndicators = new List<TutorialPlantTargetIndicatorView>();
        private readonly TutorialInteractionTargetIndicatorSet interactionTargetIndicators = new TutorialInteractionTargetIndicatorSet();
        private CharacterInventory inventory;
        private ItemDefinition gatheredSeed;
        private WildPlantGatherable gatheredSource;
        /// <summary>
        /// Inventory count of the gathered seed taken when the drop spawned; CollectDroppedItem
        /// completes only once the count rises above it.
        /// </summary>
        private int seedCountBeforeGather;
        private RectTransform targetIndicatorParent;
        /// <summary>
        /// True only when EnsureTargetIndicatorLayer created the layer, so DestroyTargetIndicators
        /// never deletes a layer that already existed on the canvas.
        /// </summary>
        private bool ownsTargetIndicatorParent;
        private WildPlantGatherable activeInspectionTarget;
        private DetailsDisplayMode detailsModeBeforeTutorial;
        /// <summary>
        /// Set only when the player's mode differed from Click, so RestoreDetailsMode writes back
        /// only a value that this step actually changed.
        /// </summary>
        private bool detailsModeOverridden;
        private bool explainingFirstPlantComposition;
        private TutorialHudView tutorialHud;
        /// <summary>
        /// The page seen on the previous poll; BeginConfiguredTarget runs only when the active
        /// target page differs from it.
        /// </summary>
        private TutorialDialoguePage observedDialogueTargetPage;
        private WildPlantGatherable configuredWildPlant;

        /// <summary>
        /// True only after the plant has been clicked while it was the active target and then
        /// dismissed with a blank click.
        /// </summary>
        public bool HasCompletedInspectionCycle(WildPlantGatherable target) =>
            target != null && inspected.Contains(target) && dismissedDetails.Contains(target);

        protected override IEnumerator Run(TutorialStepContext context)
        {
            // Clearing first drops subscriptions, indicators and targets left by an earlier run,
            // so stale handlers cannot fire into this run.
            ResetRuntimeState();
            if (context == null || context.Player == null)
            {
                Debug.LogError("[Tutorial] Plant choice step is missing Player.", this);
                yield break;
            }

            // The inventory is looked up before spawning so SpawnConfiguredWildPlant can prepare a
            // reused plant against the player's GameObject.
            inventory = context.Player.GetComponent<CharacterInventory>();
            if (inventory == null)
            {
                Debug.LogError("[Tutorial] Plant choice step requires CharacterInventory.", context.Player);
                yield break;
            }

            // Spawning happens before target resolution so the new plant is in
            // WildPlantGatherable.All and can be chosen as a target.
            SpawnConfiguredWildPlant();

            // The inspection flow counts clicks reported by WorldTargetClicked, so details are
            // forced into click mode until Cleanup restores the player's setting.
            EnsureClickDetailsMode();
            tutorialHud = context.Hud;
            while (!context.IsCancellationRequested && !ResolveTargets(context.Player))
            {
                // 语言选择后的引导世界创建具有动画和对象池初始化时序。本步骤持有明确的
                // 教程状态，1秒限制会让活动对话在目标生成前强制超时；等待按取消令牌结束。
                yield return null;
            }

            // Cancellation can end the wait loop before any targets exist; returning here skips
            // indicators, subscriptions and success.
            if (context.IsCancellationRequested)
            {
                yield break;
            }

            // Indicators and seed-drop subscriptions depend on the resolved targets list, so they
            // are created only after ResolveTargets succeeds.
            CreateTargetIndicators(context.Hud);
            SubscribeToTargets();
            WorldHoverDetailsView.WorldTargetClicked += HandleWorldTargetClicked;
            WorldHoverDetailsView.WorldDetailsDismissedByBlankClick += HandleWorldDetailsDismissedByBlankClick;
            SoundManager.TryPlaySfx(startedSound);

            // Clearing the observed page makes the first poll treat the opening page as new and
            // call BeginConfiguredTarget for it.
            observedDialogueTargetPage = null;
            ShowDialogueList(context, allowSkip, ResolveRuntimeText);
            while (IsCurrentDialogueMinimumPending(context))
            {
                UpdateConfiguredTarget(context);
                yield return null;
            }

            // SelectedSeed is written only if a seed drop was recorded, so a skipped or cancelled
            // step leaves the previous selection in place.
            if (gatheredSeed != null)
            {
                context.State.SelectedSeed = gatheredSeed;
            }

            interactionTargetIndicators.Clear();
            // The completed sound plays even after cancellation; only MarkSucceeded depends on the
            // step not being cancelled.
            SoundManager.TryPlaySfx(completedSound);
            if (!context.IsCancellationRequested)
            {
                MarkSucceeded();
            }
        }

        /// <summary>
        /// Picks the active inspection target as soon as a details page is prepared, so
        /// ResolveRuntimeText and CurrentWildPlantFocusTarget already refer to that page's plant
        /// instead of waiting for the next UpdateConfiguredTarget poll.
        /// </summary>
        protected override void OnDialoguePagePreparing(
            TutorialStepContext context,
            TutorialDialogueGroup group,
            TutorialDialoguePage page,
            int pageIndex)
        {
            base.OnDialoguePagePreparing(context, group, page, pageIndex);
            if (page == null)
            {
                return;
            }

            if (page.TargetType == TutorialDialogueTargetType.ViewObjectDetails)
            {
                activeInspectionTarget = ResolveInspectionTarget(page);
            }
        }

        /// <summary>
        /// Called every frame while the dialogue runs; it reacts to a page change once and then
        /// checks the completion condition of the current page's target type.
        /// </summary>
        private void UpdateConfiguredTarget(TutorialStepContext context)
        {
            TutorialDialoguePage page = ActiveDialogueTargetPage;
            if (page != observedDialogueTargetPage)
            {
                observedDialogueTargetPage = page;
                BeginConfiguredTarget(page);
            }

            if (page == null)
            {
                return;
            }

            switch (page.TargetType)
            {
                // Viewing completes only when the plant chosen for this page was clicked; clicks
                // on other targets are not counted.
                case TutorialDialogueTargetType.ViewObjectDetails:
                    if (activeInspectionTarget != null && inspected.Contains(activeInspectionTarget))
                    {
                        ReportDialogueTargetCompleted(
                            page.TargetType,
                            activeInspectionTarget.transform);
                    }
                    break;
                case TutorialDialogueTargetType.DismissObjectDetails:
                    if (activeInspectionTarget != null && dismissedDetails.Contains(activeInspectionTarget))
                    {
                        ReportDialogueTargetCompleted(
                            page.TargetType,
                            activeInspectionTarget.transform);
                    }
                    break;
                case TutorialDialogueTargetType.GatherObject:
                    if (gatheredSeed != null && gatheredSource != null)
                    {
                        ReportDialogueTargetCompleted(
                            page.TargetType,
                            gatheredSource.transform,
                            gatheredSeed);
                    }
                    break;
                // A page-set item takes precedence over the gathered seed; if no drop was recorded
                // the baseline is 0, so one held copy already satisfies the check.
                case TutorialDialogueTargetType.CollectDroppedItem:
                    ItemDefinition expectedItem =
                        page.TargetItem != null ? page.TargetItem : gatheredSeed;
                    if (expectedItem != null &&
                        inventory != null &&
                        inventory.Count(expectedItem) > seedCountBeforeGather)
                    {
                        ReportDialogueTargetCompleted(page.TargetType, null, expectedItem);
                    }
                    break;
            }
        }

        /// <summary>
        /// Clears any pickup indicator from the previous page, then sets up the state the new
        /// page's target type depends on.
        /// </summary>
        private void BeginConfiguredTarget(TutorialDialoguePage page)
        {
            interactionTargetIndicators.Clear();
            if (page == null)
            {
                return;
            }

            if (page.TargetType == TutorialDialogueTargetType.ViewObjectDetails)
            {
                activeInspectionTarget = ResolveInspectionTarget(page);
                return;
            }

            // A dismiss page keeps the plant chosen by the preceding view page; it resolves its
            // own target only when none is active.
            if (page.TargetType == TutorialDialogueTargetType.DismissObjectDetails &&
                activeInspectionTarget == null)
            {
                activeInspectionTarget = ResolveInspectionTarget(page);
                return;
            }

            // Resetting the gather state means only a drop that happens during this gather page
            // can complete it or set the collect baseline.
            if (page.TargetType == TutorialDialogueTargetType.GatherObject)
            {
                gatheredSeed = null;
                gatheredSource = null;
                seedCountBeforeGather = 0;
            }
        }

        /// <summary>
        /// Returns the plant a details page refers to: an explicit object or scene name wins,
        /// otherwise the first target in list order that has not been inspected yet.
        /// </summary>
        private WildPlantGatherable ResolveInspectionTarget(TutorialDialoguePage page)
        {
            bool explicitTarget = page != null &&
                (page.TargetObject != null || !string.IsNullOrWhiteSpace(page.TargetObjectName));
            Transform configuredTarget = page?.TargetObject;
            if (configuredTarget == null && explicitTarget)
            {
                // The object is named but not assigned, so it is looked up among loaded scene
                // objects by that name.
                configuredTarget = TutorialDialogueFocusConfiguration.FindLoadedSceneTarget(
                    page.TargetObjectName);
            }

            // The plant component is searched for on the object, then on its parents, then on its
            // children including inactive ones, so a page may point at any part of the plant's
            // hierarchy.
            if (configuredTarget != null)
            {
                WildPlantGatherable plant = configuredTarget.GetComponent<WildPlantGatherable>();
                if (plant == null)
                {
                    plant = configuredTarget.GetComponentInParent<WildPlantGatherable>();
                }

                return plant != null ? plant :
                    configuredTarget.GetComponentInChildren<WildPlantGatherable>(true);
            }

            // A named target that cannot be found gives null rather than falling back to the
            // targets list.
            if (explicitTarget)
            {
                return null;
            }

            for (int index = 0; index < targets.Count; index++)
            {
                WildPlantGatherable target = targets[index];
                if (target != null && !inspected.Contains(target))
                {
                    return target;
                }
            }

            // When every target has been inspected, the current target is kept, or the first
            // target is used if there is none; an empty list gives null.
            return activeInspectionTarget != null ? activeInspectionTarget :
                targets.Count > 0 ? targets[0] : null;
        }

        private string ResolveRuntimeText(string configuredText)
        {
            // With an active target, the number is its position in targets plus one, and a plant
            // outside the list (IndexOf -1) still gives 1. Without one, it is inspected count plus
            // one capped at the target count; with 3 targets all inspected, min(4, 3) gives 3.
            int currentNumber = activeInspectionTarget != null
                ? Mathf.Max(1, targets.IndexOf(activeInspectionTarget) + 1)
                : Mathf.Min(inspected.Count + 1, Mathf.Max(1, targets.Count));
            string plantName = activeInspectionTarget?.Definition != null
                ? activeInspectionTarget.Definition.DisplayName
                : activeInspectionTarget != null ? activeInspectionTarget.name : string.Empty;
            // Inspection placeholders are filled first, then {seed}, so a single page text may
            // contain both kinds.
            string resolved = ResolveInspectionText(
                configuredText,
                plantName,
                currentNumber,
                Mathf.Max(1, targets.Count));
            return ResolveSeedText(resolved, gatheredSeed);
        }

        public bool ResolveTargets(GameObject player)
        {
            return ResolveTargets(player, WildPlantGatherable.All);
        }

        /// <summary>
        /// Returns false while too few plants qualify, and the Run loop simply calls again on the
        /// next frame.
        /// </summary>
        public bool ResolveTargets(GameObject player, IReadOnlyList<WildPlantGatherable> active)
        {
            // 普通野生植物可能仍处于幼苗阶段。遇到该状态时继续接受候选目标，再把它
            // 预成熟为教程专用对象，而不是放宽正常野生植物的成熟采集规则。
            if (TryResolveTargets(player, active, allowImmature: false))
            {
                return true;
            }

            if (!TryResolveTargets(player, active, allowImmature: true))
            {
                return false;
            }

            // In the relaxed pass every chosen plant must be prepared; a single failure clears the
            // whole list so a partial set is never used.
            int preparedImmatureTargets = 0;
            for (int index = 0; index < targets.Count; index++)
            {
                WildPlantGatherable target = targets[index];
                // Maturity is read before preparation so only plants that were actually immature
                // are counted in the log message.
                bool wasMature = target != null && target.IsMature;
                if (target == null || !target.TryPrepareAsTutorialTarget(player))
                {
                    targets.Clear();
                    return false;
                }

                if (!wasMature)
                {
                    preparedImmatureTargets++;
                }
            }

            if (preparedImmatureTargets > 0)
            {
                Debug.Log(
                    "[Tutorial] Prepared " + preparedImmatureTargets +
                    " immature wild plant(s) so the configured plant-choice flow can start.",
                    this);
            }

            return true;
        }

        /// <summary>
        /// 若已配置教学植物 ID，则在配置位置复用或生成一株成熟野生植物。
        /// </summary>
        public WildPlantGatherable SpawnConfiguredWildPlant()
        {
            if (string.IsNullOrWhiteSpace(configuredWildPlantId))
            {
                return null;
            }

            PlantDefinition definition = ResolveConfiguredPlantDefinition(configuredWildPlantId);
            if (definition == null)
            {
                Debug.LogError(
                    "[Tutorial] 无法根据植物 ID '" + configuredWildPlantId +
                    "' 生成 03 教程的指定野生植物。",
                    this);
                return null;
            }

            // Only horizontal position counts, so an existing plant at a different height but the
            // same x and z is treated as a match.
            Vector3 targetPosition = new Vector3(
                configuredWildPlantPosition.x,
                0f,
                configuredWildPlantPosition.z);
            IReadOnlyList<WildPlantGatherable> activeTargets = WildPlantGatherable.All;
            for (int index = 0; index < activeTargets.Count; index++)
            {
                WildPlantGatherable candidate = activeTargets[index];
                if (candidate == null || candidate.Definition != definition)
                {
                    continue;
                }

                Vector3 candidatePosition = candidate.transform.position;
                candidatePosition.y = 0f;
                // A squared distance of 0.0001 corresponds to 0.01 world units on the flattened
                // plane.
                if ((candidatePosition - targetPosition).sqrMagnitude > 0.0001f)
                {
                    continue;
                }

                // With no inventory the matching plant is taken as it is; otherwise a plant that
                // fails preparation is skipped and the search continues, ending in a new spawn if
                // nothing else matches.
                if (inventory == null ||
                    candidate.TryPrepareAsTutorialTarget(inventory.gameObject))
                {
                    configuredWildPlant = candidate;
                    return configuredWildPlant;
                }
            }

            // The new plant is created in the Mature stage, so the inspection and gather flow does
            // not depend on growth time.
            configuredWildPlant = WildPlantGatherable.CreateRuntime(
                definition,
                targetPosition,
                parent: null,
                gameHoursPerGrowthPoint: 0f,
                PlantStage.Mature,
                playGrowthEffectOnSpawn: true);
            if (configuredWildPlant == null)
            {
                Debug.LogError(
                    "[Tutorial] 植物 '" + configuredWildPlantId +
                    "' 的成熟野生植物生成失败。",
                    this);
                return null;
            }

            // The name is also used in indicator names built by CreateTargetIndicators.
            configuredWildPlant.name = "Tutorial Wild " +
                definition.DisplayName;
            return configuredWildPlant;
        }

        /// <summary>
        /// The appearance-ID fallback builds a seed only to read the plant definition that the seed
        /// comes from; a failed result or a null seed gives null.
        /// </summary>
        public static PlantDefinition ResolveConfiguredPlantDefinition(string plantId)
        {
            if (string.IsNullOrWhiteSpace(plantId))
            {
                return null;
            }

            string requestedId = plantId.Trim();
            PlantCatalog catalog = PlantCatalog.LoadDefault();
            if (catalog != null && catalog.TryFind(requestedId, out PlantDefinition definition))
            {
                return definition;
            }

            PlantHybridizationResult appearanceResult =
                PlantHybridizationService.CreateSeedByAppearanceId(requestedId);
            return appearanceResult.Succeeded && appearanceResult.ResultSeed != null
                ? appearanceResult.ResultSeed.SeedSourcePlant
                : null;
        }

        /// <summary>
        /// Fills targets and reports whether at least RequiredDistinctPlants plants with different
        /// definitions were found. With 1 attack and 2 others, an attack-capable configured plant
        /// goes first, the attack loop then adds nothing more, and the two nearest plants with new
        /// definitions fill the remaining slots.
        /// </summary>
        private bool TryResolveTargets(
            GameObject player,
            IReadOnlyList<WildPlantGatherable> active,
            bool allowImmature)
        {
            targets.Clear();
            if (player == null || active == null)
            {
                return false;
            }

            var candidates = new List<WildPlantGatherable>();
            for (int index = 0; index < active.Count; index++)
            {
                WildPlantGatherable candidate = active[index];
                // Candidates must be enabled, active in the hierarchy and able to drop a seed; the
                // strict pass also requires that they can be interacted with now, while the
                // relaxed pass only requires that they can be prepared.
                if (candidate == null ||
                    !candidate.isActiveAndEnabled ||
                    !candidate.gameObject.activeInHierarchy ||
                    candidate.Definition == null ||
                    candidate.Definition.SeedItem == null ||
                    (allowImmature
                        ? !candidate.CanPrepareAsTutorialTarget(player)
                        : !candidate.CanInteract(player)))
                {
                    continue;
                }

                candidates.Add(candidate);
            }

            ExplorationMovementPlane plane = MovementPlaneUtility.Resolve(player.transform);
            Vector3 origin = player.transform.position;
            // Distances are measured on the player's movement plane to each plant's interaction
            // point, so nearest means nearest in the plane the player moves in.
            candidates.Sort((left, right) => MovementPlaneUtility
                .Distance(origin, left.InteractionTransform.position, plane)
                .CompareTo(MovementPlaneUtility.Distance(
                    origin, right.InteractionTransform.position, plane)));
            // Each definition is accepted once, so two plants of the same kind never both become
            // targets and the nearer one wins.
            var distinctDefinitions = new HashSet<PlantDefinition>();
            if (configuredWildPlant != null &&
                candidates.Contains(configuredWildPlant) &&
                IsAttackPlantDefinition(configuredWildPlant.Definition))
            {
                distinctDefinitions.Add(configuredWildPlant.Definition);
                targets.Add(configuredWildPlant);
            }

            for (int index = 0; index < candidates.Count &&
                targets.Count < RequiredAttackPlants; index++)
            {
                WildPlantGatherable candidate = candidates[index];
                if (IsAttackPlantDefinition(candidate.Definition) &&
                    distinctDefinitions.Add(candidate.Definition))
                {
                    targets.Add(candidate);
                }
            }

            // Without enough attack-capable definitions the attempt fails at once, even if many
            // other plants are nearby.
            if (targets.Count < RequiredAttackPlants)
            {
                return false;
            }

            // At this point targets holds exactly RequiredAttackPlants entries, so this total
            // equals RequiredDistinctPlants.
            int requiredTotal = targets.Count + RequiredOtherPlants;
            // A configured plant that was not taken as an attack plant is placed ahead of nearer
            // plants; if it was already added, its definition is in the set and Add returns false.
            if (configuredWildPlant != null && targets.Count < requiredTotal &&
                candidates.Contains(configuredWildPlant) &&
                distinctDefinitions.Add(configuredWildPlant.Definition))
            {
                targets.Add(configuredWildPlant);
            }

            for (int index = 0; index < candidates.Count && targets.Count < requiredTotal; index++)
            {
                WildPlantGatherable candidate = candidates[index];
                if (distinctDefinitions.Add(candidate.Definition))
                {
                    targets.Add(candidate);
                }
            }

            return targets.Count >= RequiredDistinctPlants;
        }

        public static bool IsAttackPlantDefinition(PlantDefinition definition) =>
            definition != null && definition.IsAttackCapable;

        private string ResolveInspectionObjective(string plantName, int current, int total)
        {
            string configured = inspectObjective.GetText();

            return ResolveInspectionText(configured, plantName, current, total);
        }

        private static string ResolveInspectionText(
            string configuredText,
            string plantName,
            int current,
            int total)
        {
            // A null text becomes empty, and every occurrence of each placeholder is replaced.
            return (configuredText ?? string.Empty)
                .Replace("{plant}", plantName ?? string.Empty)
                .Replace("{current}", current.ToString())
                .Replace("{total}", total.ToString());
        }

        private static string ResolveSeedText(MultiPlatformText configuredText, ItemDefinition seed)
        {
            string configured = configuredText.GetText();

            return ResolveSeedText(configured, seed);
        }

        private static string ResolveSeedText(string configuredText, ItemDefinition seed)
        {
            string seedName = seed != null ? seed.DisplayName : string.Empty;
            return (configuredText ?? string.Empty).Replace("{seed}", seedName);
        }

        /// <summary>
        /// Finds or creates a full-screen layer named TutorialTargetIndicators under the canvas and
        /// places it directly after the EnemyOffscreenIndicators sibling, or first if that sibling
        /// is absent. The out flag tells the caller whether the layer was created here.
        /// </summary>
        public static RectTransform EnsureTargetIndicatorLayer(
            RectTransform canvasRect,
            out bool created)
        {
            created = false;
            if (canvasRect == null)
            {
                return null;
            }

            RectTransform existing = null;
            int enemyIndicatorSibling = 0;
            for (int index = 0; index < canvasRect.childCount; index++)
            {
                Transform child = canvasRect.GetChild(index);
                if (child.name == "EnemyOffscreenIndicators")
                {
                    // For example, with the enemy layer at sibling index 2, the tutorial layer is
                    // moved to index 3 so it draws after it.
                    enemyIndicatorSibling = child.GetSiblingIndex() + 1;
                }
                if (child.name == "TutorialTargetIndicators")
                {
                    existing = child as RectTransform;
                }
            }

            if (existing == null)
            {
                GameObject layer = new GameObject(
                    "TutorialTargetIndicators",
                    typeof(RectTransform));
                layer.layer = canvasRect.gameObject.layer;
                existing = layer.GetComponent<RectTransform>();
                existing.SetParent(canvasRect, false);
                created = true;
            }

            // The anchors and offsets are reset even on a layer that already existed, so it always
            // stretches over the whole canvas.
            existing.anchorMin = Vector2.zero;
            existing.anchorMax = Vector2.one;
            existing.pivot = new Vector2(0.5f, 0.5f);
            existing.offsetMin = Vector2.zero;
            existing.offsetMax = Vector2.zero;

            if (existing.GetComponent<TutorialTargetIndicatorDepthSorter>() == null)
            {
                existing.gameObject.AddComponent<TutorialTargetIndicatorDepthSorter>();
            }

            if (existing.parent == canvasRect)
            {
                // The clamp keeps the index valid when the enemy layer is the last child.
                existing.SetSiblingIndex(Mathf.Clamp(
                    enemyIndicatorSibling,
                    0,
                    Mathf.Max(0, canvasRect.childCount - 1)));
            }

            return existing;
        }

        /// <summary>
        /// Global event handlers are removed and the details mode is restored before the runtime
        /// state is wiped; ResetRuntimeState does not restore the mode itself.
        /// </summary>
        public override void Cleanup()
        {
            base.Cleanup();
            WorldHoverDetailsView.WorldTargetClicked -= HandleWorldTargetClicked;
            WorldHoverDetailsView.WorldDetailsDismissedByBlankClick -=
                HandleWorldDetailsDismissedByBlankClick;
            UnsubscribeFromTargets();
            RestoreDetailsMode();
            ResetRuntimeState();
        }

        /// <summary>
        /// The same targets list must still be filled when UnsubscribeFromTargets runs, or handlers
        /// stay attached to plants.
        /// </summary>
        private void SubscribeToTargets()
        {
            for (int index = 0; index < targets.Count; index++)
            {
                if (targets[index] != null)
                {
                    targets[index].SeedDropSpawned += HandleSeedDropSpawned;
                }
            }
        }

        private void UnsubscribeFromTargets()
        {
            for (int index = 0; index < targets.Count; index++)
            {
                if (targets[index] != null)
                {
                    targets[index].SeedDropSpawned -= HandleSeedDropSpawned;
                }
            }
        }

        /// <summary>
        /// A parent lookup lets a click on any child of a plant count; clicks on plants other than
        /// the active target are ignored.
        /// </summary>
        private void HandleWorldTargetClicked(GameObject targetObject)
        {
            if (targetObject == null)
            {
                return;
            }

            WildPlantGatherable clicked = targetObject.GetComponentInParent<WildPlantGatherable>();
            if (clicked != null && clicked == activeInspectionTarget)
            {
                inspected.Add(clicked);
            }
        }

        /// <summary>
        /// During a page whose focus handles plant details, a blank click on the active plant
        /// re-shows its details instead of recording a dismissal. Otherwise the dismissal is
        /// recorded only for the active plant after it has been inspected.
        /// </summary>
        private void HandleWorldDetailsDismissedByBlankClick(GameObject targetObject)
        {
            if (targetObject == null || activeInspectionTarget == null)
            {
                return;
            }

            WildPlantGatherable clicked =
                targetObject.GetComponentInParent<WildPlantGatherable>();
            if (IsPlantDetailsFocus(ActiveDialoguePage) && clicked == activeInspectionTarget)
            {
                WorldHoverDetailsView.TryShowWorldTargetFromUi(activeInspectionTarget.gameObject);
            }
            else if (clicked == activeInspectionTarget && inspected.Contains(clicked))
            {
                dismissedDetails.Add(clicked);
            }
        }

        /// <summary>
        /// Records only the first drop from an accepted source while a gather page is active; later
        /// drops are ignored because gatheredSeed is already set.
        /// </summary>
        private void HandleSeedDropSpawned(WildPlantGatherable source, WorldPickup pickup)
        {
            TutorialDialoguePage page = ActiveDialogueTargetPage;
            if (page == null ||
                page.TargetType != TutorialDialogueTargetType.GatherObject ||
                gatheredSeed != null ||
                source == null ||
                !IsConfiguredGatherSource(page, source))
            {
                return;
            }

            // The definition's seed item is preferred, and the pickup's item is used only when the
            // definition has none.
            ItemDefinition seed = source.Definition != null ? source.Definition.SeedItem : null;
            if (seed == null && pickup != null)
            {
                seed = pickup.Item;
            }

            if (seed == null)
            {
                return;
            }

            gatheredSeed = seed;
            gatheredSource = source;
            // The count is taken when the drop spawns, before pickup, so the collect page waits
            // for the inventory count to rise.
            seedCountBeforeGather = inventory != null ? inventory.Count(seed) : 0;
            ReportDialogueTargetCompleted(page.TargetType, source.transform, seed);
            if (pickup != null)
            {
                interactionTargetIndicators.Show(tutorialHud, pickup);
            }
        }

        /// <summary>
        /// An explicit page target matches when it is the source, an ancestor of the source, or a
        /// child of the source.
        /// </summary>
        private bool IsConfiguredGatherSource(
            TutorialDialoguePage page,
            WildPlantGatherable source)
        {
            if (page == null || source == null)
            {
                return false;
            }

            bool explicitTarget = page.TargetObject != null ||
                !string.IsNullOrWhiteSpace(page.TargetObjectName);
            if (!explicitTarget)
            {
                // Compatibility fallback only: promoted configless pages still
                // cannot complete from before-entry state or unrelated plants.
                return targets.Contains(source);
            }

            Transform target = page.TargetObject != null ? page.TargetObject :
                TutorialDialogueFocusConfiguration.FindLoadedSceneTarget(
                    page.TargetObjectName);
            return target != null &&
                (source.transform == target ||
                source.transform.IsChildOf(target) ||
                target.IsChildOf(source.transform));
        }

        /// <summary>
        /// A null page or focus falls back to the enum's default value.
        /// </summary>
        private static bool IsPlantDetailsFocus(TutorialDialoguePage page)
        {
            return TutorialDialogueDynamicFocusResolver.HandlesPlantDetails(
                page?.Focus?.FocusType ?? default(TutorialDialogueFocusType));
        }

        private void CreateTargetIndicators(TutorialHudView hud)
        {
            DestroyTargetIndicators();
            if (targetIndicatorPrefab == null || hud == null)
            {
                return;
            }

            // Indicators go under the root canvas, so they are placed in whole-screen space even
            // if the HUD sits inside a nested canvas.
            Canvas sourceCanvas = hud.GetComponentInParent<Canvas>();
            if (sourceCanvas == null)
            {
                return;
            }

            Canvas canvas = sourceCanvas.rootCanvas;
            targetIndicatorParent = EnsureTargetIndicatorLayer(
                canvas.transform as RectTransform,
                out ownsTargetIndicatorParent);
            if (targetIndicatorParent == null)
            {
                return;
            }

            // One indicator is made per non-null target, bound to that plant with its resolved
            // icon.
            for (int index = 0; index < targets.Count; index++)
            {
                WildPlantGatherable target = targets[index];
                if (target == null)
                {
                    continue;
                }

                TutorialPlantTargetIndicatorView indicator = Instantiate(
                    targetIndicatorPrefab,
                    targetIndicatorParent,
                    false);
                indicator.name = "TutorialPlantTargetIndicator_" + target.name;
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
        /// The icon is chosen in this order: the definition's mature, daytime world sprite, then
        /// any child SpriteRenderer sprite (including inactive ones), then the seed icon. If none
        /// exists the result is null.
        /// </summary>
        private static Sprite ResolveTargetIcon(WildPlantGatherable target)
        {
            if (target == null)
            {
                return null;
            }

            PlantDefinition definition = target.Definition;
            if (definition != null)
            {
                Sprite worldSprite = definition.GetWorldVisualSprite(
                    PlantStage.Mature,
                    isNight: false);
                if (worldSprite != null)
                {
                    return worldSprite;
                }
            }

            SpriteRenderer renderer = target
                .GetComponentInChildren<SpriteRenderer>(true);
            if (renderer != null && renderer.sprite != null)
            {
                return renderer.sprite;
            }

            return definition != null && definition.SeedItem != null
                ? definition.SeedItem.Icon
                : null;
        }

        /// <summary>
        /// Destroy is used in play mode and DestroyImmediate in edit mode, because Unity defers
        /// Destroy and does not allow it outside play mode.
        /// </summary>
        private void DestroyTargetIndicators()
        {
            for (int index = 0; index < targetIndicators.Count; index++)
            {
                TutorialPlantTargetIndicatorView indicator = targetIndicators[index];
                if (indicator == null)
                {
                    continue;
                }

                if (Application.isPlaying)
                {
                    Destroy(indicator.gameObject);
                }
                else
                {
                    DestroyImmediate(indicator.gameObject);
                }
            }

            targetIndicators.Clear();

            if (ownsTargetIndicatorParent && targetIndicatorParent != null)
            {
                if (Application.isPlaying)
                {
                    Destroy(targetIndicatorParent.gameObject);
                }
                else
                {
                    DestroyImmediate(targetIndicatorParent.gameObject);
                }
            }

            targetIndicatorParent = null;
            ownsTargetIndicatorParent = false;
        }

        /// <summary>
        /// Runs at the start of Run and from Cleanup; handlers are removed before targets is
        /// cleared so each plant's seed-drop subscription is undone.
        /// </summary>
        private void ResetRuntimeState()
        {
            WorldHoverDetailsView.WorldTargetClicked -= HandleWorldTargetClicked;
            WorldHoverDetailsView.WorldDetailsDismissedByBlankClick -=
                HandleWorldDetailsDismissedByBlankClick;
            UnsubscribeFromTargets();
            DestroyTargetIndicators();
            interactionTargetIndicators.Clear();
            targets.Clear();
            inspected.Clear();
            dismissedDetails.Clear();
            activeInspectionTarget = null;
            explainingFirstPlantComposition = false;
            inventory = null;
            gatheredSeed = null;
            gatheredSource = null;
            seedCountBeforeGather = 0;
            tutorialHud = null;
            observedDialogueTargetPage = null;
            configuredWildPlant = null;
        }

        /// <summary>
        /// The previous mode is stored before it is changed, and the override flag is set only when
        /// the mode was not already Click.
        /// </summary>
        private void EnsureClickDetailsMode()
        {
            detailsModeBeforeTutorial = DetailsDisplayPreferences.Mode;
            detailsModeOverridden =
                detailsModeBeforeTutorial != DetailsDisplayMode.Click;
            if (detailsModeOverridden)
            {
                DetailsDisplayPreferences.Mode = DetailsDisplayMode.Click;
            }
        }

        private void RestoreDetailsMode()
        {
            if (!detailsModeOverridden)
            {
                return;
            }

            // Clearing the flag first makes repeated Cleanup calls restore the mode only once.
            detailsModeOverridden = false;
            DetailsDisplayPreferences.Mode = detailsModeBeforeTutorial;
        }

        /// <summary>
        /// Clamps serialized values when they are edited and copies the computed distinct-plant
        /// total into the hidden field.
        /// </summary>
        private void OnValidate()
        {
            requiredAttackPlants = Mathf.Max(1, requiredAttackPlants);
            requiredOtherPlants = Mathf.Max(0, requiredOtherPlants);
            if (requiredAttackPlants + requiredOtherPlants <= 0)
            {
                requiredOtherPlants = 1;
            }
            requiredDistinctPlants = RequiredDistinctPlants;
            targetIndicatorEdgePadding = Mathf.Max(0f, targetIndicatorEdgePadding);
            targetIndicatorHeadPadding = Mathf.Max(0f, targetIndicatorHeadPadding);
            cameraTransitionDuration = Mathf.Max(0.01f, cameraTransitionDuration);
            detailsIntroductionMinimumDisplayDuration = Mathf.Max(
                0f,
                detailsIntroductionMinimumDisplayDuration);
            inspectMinimumDisplayDuration = Mathf.Max(0f, inspectMinimumDisplayDuration);
            rangeMinimumDisplayDuration = Mathf.Max(0f, rangeMinimumDisplayDuration);
            triggerMinimumDisplayDuration = Mathf.Max(0f, triggerMinimumDisplayDuration);
            effectMinimumDisplayDuration = Mathf.Max(0f, effectMinimumDisplayDuration);
            enemyEffectMinimumDisplayDuration = Mathf.Max(
                0f,
                enemyEffectMinimumDisplayDuration);
            friendlyEffectMinimumDisplayDuration = Mathf.Max(
                0f,
                friendlyEffectMinimumDisplayDuration);
            healthMinimumDisplayDuration = Mathf.Max(0f, healthMinimumDisplayDuration);
            growthMinimumDisplayDuration = Mathf.Max(0f, growthMinimumDisplayDuration);
            dismissDetailsMinimumDisplayDuration = Mathf.Max(
                0f,
                dismissDetailsMinimumDisplayDuration);
            gatherMinimumDisplayDuration = Mathf.Max(0f, gatherMinimumDisplayDuration);
            seedPickupMinimumDisplayDuration = Mathf.Max(
                0f,
                seedPickupMinimumDisplayDuration);
            completionHoldDuration = Mathf.Max(0f, completionHoldDuration);
        }
    }
}
