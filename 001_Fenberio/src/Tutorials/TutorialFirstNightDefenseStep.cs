/*
 * Runs a tutorial step for the configured first night: it interrupts once every guided spawn point
 * has spawned, shows dialogue pages whose goals are checked each frame, then waits until every
 * first-night enemy is gone. ShouldInterrupt and Run both match the scene's spawners to the guide
 * list and store the result in resolvedSpawners, which the trigger check, the camera tour and the
 * defeat check all read. Run waits for the trigger, releases the fertilizer gate, chooses a plant
 * to fertilize, shows the dialogue, then hides the HUD and polls for victory. While Run is active,
 * mature planted plants get a minimum-health floor owned by this component; ResetRuntimeState and
 * Cleanup remove it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Fenberio.Combat;
using Fenberio.Exploration;
using Fenberio.Farming;
using Fenberio.Gameplay;
using Fenberio.Inventory;
using UnityEngine;

namespace Fenberio.Tutorials
{
    // Interrupts the tutorial once the first-night wave has started at every
    // authored spawn point, shows the configured dialogue pages and completes
    // when all first-night enemies have been defeated.
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Tutorial/Steps/First Night Defense")]
    public sealed class TutorialFirstNightDefenseStep : TutorialStepBehaviour, ITutorialPriorityInterruptStep
    {
        /// <summary>
        /// Compared with TimeController.DayIndex by both the interrupt check and Run. OnValidate
        /// keeps it at 1 or more.
        /// </summary>
        [SerializeField]
        private int firstNightDay = 1;

        /// <summary>
        /// Guides are kept in order. Their count is how many spawners must resolve before the step
        /// runs, their order sets the camera tour order, and the first guide's display name fills
        /// {direction} in the opening dialogue.
        /// </summary>
        [SerializeField]
        private List<TutorialNightSpawnPointGuide> spawnPointGuides = new List<TutorialNightSpawnPointGuide>
        {
            new TutorialNightSpawnPointGuide("east", "东侧"),
            new TutorialNightSpawnPointGuide("north", "北侧"),
            new TutorialNightSpawnPointGuide("south", "南侧")
        };

        /// <summary>
        /// Seconds of unscaled time the camera tour stays on each spawner.
        /// </summary>
        [SerializeField]
        private float spawnFocusDuration = 2.2f;

        [SerializeField]
        private float playerFocusDuration = 1.8f;

        /// <summary>
        /// Blend time used when the camera focuses on a target and when it clears focus. OnValidate
        /// keeps it at 0.01 or more.
        /// </summary>
        [SerializeField]
        private float cameraTransitionDuration = 0.65f;

        /// <summary>
        /// Spawners matched to guides, in guide order. ResolveSpawnPoints refills it on every call,
        /// so ShouldInterrupt also overwrites it.
        /// </summary>
        private readonly List<CharacterNightEnemySpawner> resolvedSpawners = new List<CharacterNightEnemySpawner>();
        /// <summary>
        /// Markers shown over the fertilizer target plant. They are cleared whenever the target
        /// page changes.
        /// </summary>
        private readonly TutorialInteractionTargetIndicatorSet interactionTargetIndicators =
            new TutorialInteractionTargetIndicatorSet();
        /// <summary>
        /// Health components that this step has given a floor. The list stops the floor from being
        /// set twice on the same plant and records which floors to clear later.
        /// </summary>
        private readonly List<CharacterHealth> protectedMaturePlantHealth = new List<CharacterHealth>();
        private CameraFollow3D cameraFollow;
        private CharacterInventory inventory;
        /// <summary>
        /// Plant the player is guided to fertilize. It is re-picked whenever it stops qualifying as
        /// a candidate.
        /// </summary>
        private PlantInstance fertilizerTarget;
        /// <summary>
        /// Item the HUD highlights in the hotbar. It is set per page, and weapon pages replace it
        /// with the weapon the player owns.
        /// </summary>
        private ItemDefinition currentHotbarFocusItem;
        /// <summary>
        /// Spawner the camera is currently showing. CurrentSpawnFocusTarget reads it.
        /// </summary>
        private CharacterNightEnemySpawner currentSpawnPoint;
        /// <summary>
        /// Last target page seen by UpdateConfiguredTarget. It is compared by reference, so showing
        /// a different page object restarts the guidance.
        /// </summary>
        private TutorialDialoguePage observedTargetPage;
        /// <summary>
        /// Tour coroutine handle. It is kept so that a page change or Cleanup can stop the tour.
        /// </summary>
        private Coroutine spawnPointTourRoutine;
        /// <summary>
        /// Holds the tour page open while this is true. It is cleared when the tour ends or is
        /// stopped.
        /// </summary>
        private bool spawnPointTourPending;
        /// <summary>
        /// Owner key from context.ProgressionGateOwner, used to unblock GameplayFertilizerGate. It
        /// is set to null after the release, so the unblock happens only once.
        /// </summary>
        private string fertilizerGateOwner;

        [SerializeField]
        private MultiPlatformText spawnTitle = new MultiPlatformText("夜晚的敌人来了");

        [SerializeField]
        private MultiPlatformText spawnBody = new MultiPlatformText("到了晚上，敌人会从家园周围的这些出生点出现。记住三个方向，及时拦住它们。");

        [SerializeField]
        [Tooltip("支持 {direction}、{current}、{total} 占位符。")]
        private MultiPlatformText spawnObjective = new MultiPlatformText("观察{direction}出生点（{current}/{total}）");

        /// <summary>
        /// Clamped to zero or more by OnValidate.
        /// </summary>
        [SerializeField]
        private float spawnMinimumDisplayDuration = 2.2f;

        [SerializeField]
        private MultiPlatformText defenseTitle = new MultiPlatformText("第一晚由猫猫保护植物");

        [SerializeField]
        private MultiPlatformText defenseBody = new MultiPlatformText("第一晚，我们的植物还很弱。猫猫需要亲自参加战斗，保护尚未成熟的植物。靠近敌人后，猫猫会自动攻击距离最近的敌人。");

        [SerializeField]
        private MultiPlatformText defenseObjective = new MultiPlatformText("靠近来袭的敌人，让猫猫自动攻击最近的目标");

        [SerializeField]
        private float defenseMinimumDisplayDuration = 4f;

        /// <summary>
        /// Default item for select-hotbar and fertilize pages that name no item of their own.
        /// </summary>
        [SerializeField]
        private ItemDefinition fertilizerItem;

        /// <summary>
        /// When true, a nearby attack-capable plant is chosen ahead of the preferred or closest
        /// growing plant.
        /// </summary>
        [SerializeField]
        private bool preferAttackPlant = true;

        [SerializeField]
        private float fertilizerFocusDuration = 1.8f;

        [SerializeField]
        private string fertilizerTitle = "用化肥快速形成植物战力";

        [SerializeField]
        private string fertilizerBody = "现在还没有成熟植物参战。化肥可以直接增加种植植物的成长值，帮助它更快成熟并加入防守。";

        [SerializeField]
        private string fertilizerObjective = "点击背包快捷栏中的【化肥】格子，再靠近镜头定位的未成熟植物交互【F】施肥";

        [SerializeField]
        private float fertilizerMinimumDisplayDuration = 3f;

        [SerializeField]
        private string fertilizerInventoryFullTitle = "先给化肥腾出快捷栏格子";

        [SerializeField]
        private string fertilizerInventoryFullBody = "本次教学需要的化肥无法放入快捷栏。请先整理或丢弃一个快捷栏物品，教程会自动补足化肥。";

        [SerializeField]
        private string fertilizerInventoryFullObjective = "腾出至少一个背包快捷栏格子";

        [SerializeField]
        private float fertilizerInventoryFullMinimumDisplayDuration = 2f;

        [SerializeField]
        private string fertilizerCompletionTitle = "植物战力已经形成";

        [SerializeField]
        private string fertilizerCompletionBody = "成熟植物会自动发挥能力，和猫猫一起防守来袭的敌人。";

        [SerializeField]
        private string fertilizerCompletionObjective = "至少一株种植植物已经成熟并形成战力";

        [SerializeField]
        private float fertilizerCompletionMinimumDisplayDuration = 2f;

        /// <summary>
        /// A flag set combined with bitwise OR. It is exposed through FertilizerAllowedActions.
        /// </summary>
        [SerializeField]
        private GameplayAction fertilizerAllowedActions =
            GameplayAction.Movement |
            GameplayAction.Camera |
            GameplayAction.Inventory |
            GameplayAction.Interaction;

        /// <summary>
        /// Serialized but hidden in the Inspector. Other code reads it through
        /// FocusFertilizerHotbarSlot.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        private bool focusFertilizerHotbarSlot = true;

        [SerializeField]
        private MultiPlatformText fertilizerHotbarTitle = new MultiPlatformText("用化肥催熟植物");

        [SerializeField]
        private MultiPlatformText fertilizerHotbarBody = new MultiPlatformText("背包里的化肥可以为未成熟的种植植物增加成长值，快速催熟植物并形成战力。先选中高亮的化肥格子。");

        [SerializeField]
        private MultiPlatformText fertilizerHotbarObjective = new MultiPlatformText("点击背包快捷栏中高亮的【化肥】格子");

        [SerializeField]
        private float fertilizerHotbarMinimumDisplayDuration = 3f;

        /// <summary>
        /// Fallback weapon, used only when the player has no weapon in the selected slot or
        /// anywhere in the hotbar.
        /// </summary>
        [SerializeField]
        private ItemDefinition weaponItem;

        [SerializeField]
        [HideInInspector]
        private bool focusWeaponHotbarSlot = true;

        [SerializeField]
        private MultiPlatformText weaponTitle = new MultiPlatformText("装备武器保护幼苗");

        [SerializeField]
        private MultiPlatformText weaponBody = new MultiPlatformText("植物尚未成熟时，猫猫也要亲自参加战斗。选中背包里的武器完成装备，靠近敌人后猫猫会自动攻击最近的目标，保护还不能战斗的幼苗。");

        [SerializeField]
        private MultiPlatformText weaponObjective = new MultiPlatformText("点击背包快捷栏中高亮的武器格子完成装备");

        [SerializeField]
        private float weaponMinimumDisplayDuration = 3f;

        [SerializeField]
        private MultiPlatformText weaponInventoryFullTitle = new MultiPlatformText("先给武器腾出快捷栏格子");

        [SerializeField]
        private MultiPlatformText weaponInventoryFullBody = new MultiPlatformText("初始武器已经不在快捷栏，且当前没有空位。请先整理或丢弃一个快捷栏物品，教程会补发一件武器。");

        [SerializeField]
        private MultiPlatformText weaponInventoryFullObjective = new MultiPlatformText("腾出至少一个背包快捷栏格子");

        /// <summary>
        /// Passed to ShowDialogueList when Run opens the first-night dialogue.
        /// </summary>
        [SerializeField]
        private bool allowSkip = true;

        public int FirstNightDay => firstNightDay;

        public IReadOnlyList<TutorialNightSpawnPointGuide> SpawnPointGuides => spawnPointGuides;

        public ItemDefinition FertilizerItem => fertilizerItem;

        public GameplayAction FertilizerAllowedActions => fertilizerAllowedActions;

        public bool PreferAttackPlant => preferAttackPlant;

        public ItemDefinition WeaponItem => weaponItem;

        public ItemDefinition CurrentHotbarFocusItem => currentHotbarFocusItem;

        // 当前讲解的出生点：优先返回该出生点第一个存活的敌人，否则返回出生点本身。
        public Transform CurrentSpawnFocusTarget => currentSpawnPoint != null
            ? currentSpawnPoint.FirstAliveEnemy != null
                ? currentSpawnPoint.FirstAliveEnemy.transform
                : currentSpawnPoint.transform
            : null;

        public bool FocusFertilizerHotbarSlot => focusFertilizerHotbarSlot;

        public bool FocusWeaponHotbarSlot => focusWeaponHotbarSlot;

        /// <summary>
        /// Fixed priority reported to the interrupt system.
        /// </summary>
        public int InterruptPriority => 100;

        public bool ShouldInterrupt(TutorialStepContext context)
        {
            // Returns false with no context, after cancellation, with no TimeController, or
            // outside the configured night, all before the scene is scanned.
            TimeController time = TimeController.Instance;
            if (context == null ||
                context.IsCancellationRequested ||
                time == null ||
                time.DayIndex != firstNightDay ||
                !time.IsNight)
                return false;

            // The true argument includes inactive spawners, so a disabled spawner can still
            // resolve.
            CharacterNightEnemySpawner[] spawners =
                FindObjectsOfType<CharacterNightEnemySpawner>(true);
            ResolveSpawnPoints(spawners, resolvedSpawners);
            // A null guide list counts as zero, which means the step never interrupts. Example:
            // three guides but only the east and north ids present gives 2 ≠ 3, so the result is
            // false.
            int expectedCount = spawnPointGuides != null ? spawnPointGuides.Count : 0;
            return expectedCount > 0 &&
                   resolvedSpawners.Count == expectedCount &&
                   IsTriggerReady(time.DayIndex, time.IsNight, firstNightDay, resolvedSpawners);
        }

        protected override IEnumerator Run(TutorialStepContext context)
        {
            // Clearing state first removes floors, the tour and guidance left by an earlier run.
            // It also releases the earlier gate owner before the new one is stored.
            ResetRuntimeState();
            fertilizerGateOwner = context?.ProgressionGateOwner;
            if (context == null || context.Player == null)
            {
                Debug.LogError("[Tutorial] First-night defense step is missing Player.", this);
                yield break;
            }

            // May be null. Every later use goes through a null-conditional call.
            cameraFollow = FindObjectOfType<CameraFollow3D>(true);
            // All actions are allowed and the tutorial is marked interrupted, so the player plays
            // freely while the wave has not yet begun at every spawner.
            context.SetAllowedActions(GameplayAction.All);
            context.SetTutorialTemporarilyInterrupted(true);
            context.Hud?.Hide(immediate: false);

            CharacterNightEnemySpawner[] allSpawners =
                FindObjectsOfType<CharacterNightEnemySpawner>(true);
            ResolveSpawnPoints(allSpawners, resolvedSpawners);
            int expectedCount = spawnPointGuides != null ? spawnPointGuides.Count : 0;
            // If the guides and the scene disagree, the step marks itself succeeded rather than
            // waiting forever.
            if (expectedCount == 0 || resolvedSpawners.Count != expectedCount)
            {
                Debug.LogWarning(
                    $"[Tutorial] First-night defense expected {expectedCount} spawn points " +
                    $"but resolved {resolvedSpawners.Count}. The step will be skipped to avoid blocking the tutorial.",
                    this);
                MarkSucceeded();
                yield break;
            }

            while (!context.IsCancellationRequested)
            {
                // The first night is already over: nothing left to teach.
                TimeController activeTime = TimeController.Instance;
                if (activeTime != null && activeTime.DayIndex > firstNightDay)
                {
                    MarkSucceeded();
                    yield break;
                }

                if (activeTime != null &&
                    IsTriggerReady(activeTime.DayIndex, activeTime.IsNight, firstNightDay, resolvedSpawners))
                    break;

                // Wait until every spawn point has started its first-night wave.
                yield return null;
            }
            // On cancellation the step exits without marking success.
            if (context.IsCancellationRequested)
                yield break;
            // Both the interruption flag and the fertilizer gate are released before the dialogue,
            // so the fertilizing pages can be completed.
            context.SetTutorialTemporarilyInterrupted(false);
            ReleaseTutorialFertilizerGate();

            // A missing inventory ends the step here. UpdateConfiguredTarget reads inventory
            // without a null check, so this must happen before any dialogue page is handled.
            inventory = context.Player.GetComponent<CharacterInventory>();
            if (inventory == null)
            {
                Debug.LogError("[Tutorial] First-night defense step requires CharacterInventory.", context.Player);
                yield break;
            }

            // Index 0 exists because the count check above passed. The spawner is the default
            // focus until a tour moves it.
            currentSpawnPoint = resolvedSpawners[0];
            // The plant recorded in the tutorial state is preferred, and the other plants compete
            // by distance.
            fertilizerTarget = ResolveFertilizerTarget(
                context.Player,
                context.State.PlantedPlant,
                PlantInstance.All);
            // Protection starts before the dialogue and is refreshed every frame, so plants that
            // mature later also get the floor.
            RefreshMaturePlantProtection();

            TutorialNightSpawnPointGuide firstGuide = spawnPointGuides[0];
            // Every text gets the first guide's name, current 1 and total resolvedSpawners.Count.
            // Example: "{current}/{total}" with three spawners becomes "1/3".
            ShowDialogueList(
                context,
                allowSkip,
                text => ResolveSpawnText(text, firstGuide.DisplayName, 1, resolvedSpawners.Count));

            // Page goals are checked once per frame for as long as the dialogue's minimum display
            // is still pending.
            while (IsCurrentDialogueMinimumPending(context))
            {
                RefreshMaturePlantProtection();
                UpdateConfiguredTarget(context);
                yield return null;
            }

            // Guidance is cleared and actions are opened again, and the tutorial is marked
            // interrupted so the fight plays out without tutorial limits.
            ClearConfiguredTargetGuidance();
            context.Hud?.Hide(immediate: false);
            context.SetAllowedActions(GameplayAction.All);
            context.SetTutorialTemporarilyInterrupted(true);

            // Polled every frame. Protection keeps refreshing, because plants can mature during
            // the fight.
            while (!context.IsCancellationRequested &&
                   !AreAllFirstNightEnemiesDefeated(resolvedSpawners))
            {
                RefreshMaturePlantProtection();
                yield return null;
            }

            // Cancellation during the fight ends the step without success.
            if (!context.IsCancellationRequested)
                MarkSucceeded();
        }

        /// <summary>
        /// Runs once per frame. A page change restarts guidance through BeginConfiguredTarget, then
        /// the page's goal is checked and, when met, reported through
        /// ReportDialogueTargetCompleted. A null page only clears guidance.
        /// </summary>
        private void UpdateConfiguredTarget(TutorialStepContext context)
        {
            TutorialDialoguePage page = ActiveDialogueTargetPage;
            if (!ReferenceEquals(page, observedTargetPage))
                BeginConfiguredTarget(context, page);
            if (page == null)
                return;

            switch (page.TargetType)
            {
                // Completes when there is no item to place, the hotbar already holds it, or the
                // hotbar can take at least one more. Example: a full hotbar with no fertilizer has
                // capacity 0, so the page waits until a slot is freed.
                case TutorialDialogueTargetType.FreeHotbarSlot:
                    ItemDefinition freeTargetItem = ResolvePageItem(page);
                    if (freeTargetItem == null ||
                        inventory.Hotbar.Count(freeTargetItem) > 0 ||
                        inventory.Hotbar.GetAddCapacity(freeTargetItem) > 0)
                    {
                        ReportDialogueTargetCompleted(
                            page.TargetType,
                            null,
                            freeTargetItem);
                    }
                    break;

                // Needs the selected slot to be the slot found for the item and to hold that item.
                // Selecting a copy in another slot does not count.
                case TutorialDialogueTargetType.SelectHotbarItem:
                    ItemDefinition requestedItem = ResolvePageItem(page);
                    int requestedSlot = TutorialPlantSeedStep.FindHotbarSlotIndex(
                        inventory,
                        requestedItem);
                    if (IsHotbarItemSelected(
                        inventory,
                        requestedItem,
                        requestedSlot))
                    {
                        ReportDialogueTargetCompleted(
                            page.TargetType,
                            null,
                            requestedItem);
                    }
                    break;

                // Maturity is checked before target health. See UpdateFertilizerTarget.
                case TutorialDialogueTargetType.FertilizePlant:
                    UpdateFertilizerTarget(context, page);
                    break;

                // The weapon the player owns replaces the page item for both the highlight and the
                // check, so a different starting weapon still completes the page.
                case TutorialDialogueTargetType.EquipWeapon:
                    ItemDefinition expectedWeapon = ResolvePageItem(page);
                    // Prefer the weapon the player actually owns over the
                    // configured one before focusing it.
                    expectedWeapon = ResolveOwnedWeapon(inventory) ?? expectedWeapon;
                    currentHotbarFocusItem = expectedWeapon;
                    if (IsWeaponEquipped(inventory, expectedWeapon))
                    {
                        ReportDialogueTargetCompleted(
                            page.TargetType,
                            null,
                            expectedWeapon);
                    }
                    break;
            }
        }

        /// <summary>
        /// Old guidance is cleared before the new page is stored. A null page is stored too, so it
        /// is not begun again every frame. Only fertilize pages pick a plant and show the marker.
        /// </summary>
        private void BeginConfiguredTarget(
            TutorialStepContext context,
            TutorialDialoguePage page)
        {
            ClearConfiguredTargetGuidance();
            observedTargetPage = page;
            if (page == null)
                return;

            currentHotbarFocusItem = ResolvePageItem(page);
            // Only logs an error. The page continues even when the item is missing.
            ValidateConfiguredInventoryRequirement(page, currentHotbarFocusItem);
            if (page.TargetType != TutorialDialogueTargetType.FertilizePlant)
                return;

            fertilizerTarget = ResolveConfiguredFertilizerTarget(context, page);
            ShowFertilizerTargetGuidance(context);
        }

        /// <summary>
        /// Completion is checked first. If the target no longer qualifies (for example, it was
        /// destroyed or deactivated), a new plant is picked and the marker moves to it.
        /// </summary>
        private void UpdateFertilizerTarget(
            TutorialStepContext context,
            TutorialDialoguePage page)
        {
            ItemDefinition expectedItem = ResolvePageItem(page);
            if (IsConfiguredFertilizerTargetMature(page))
            {
                ReportDialogueTargetCompleted(
                    page.TargetType,
                    fertilizerTarget != null ? fertilizerTarget.transform : null,
                    expectedItem);
                return;
            }

            if (IsFertilizerCandidate(fertilizerTarget))
                return;

            fertilizerTarget = ResolveConfiguredFertilizerTarget(context, page);
            ShowFertilizerTargetGuidance(context);
        }

        /// <summary>
        /// Logs an error when a select, fertilize or equip page finds its item missing from the
        /// hotbar. Free-slot pages and other page types are not checked.
        /// </summary>
        private void ValidateConfiguredInventoryRequirement(
            TutorialDialoguePage page,
            ItemDefinition item)
        {
            if (inventory == null || page == null)
                return;

            switch (page.TargetType)
            {
                case TutorialDialogueTargetType.SelectHotbarItem:
                case TutorialDialogueTargetType.FertilizePlant:
                case TutorialDialogueTargetType.EquipWeapon:
                    if (item != null && inventory.Hotbar.Count(item) > 0)
                        return;
                    Debug.LogError(
                        $"[Tutorial] Dialogue target {page.TargetType} requires an owned configured item. " +
                        "Tutorial steps no longer grant missing inventory items.",
                        this);
                    return;
            }
        }

        /// <summary>
        /// A direct TargetObject reference takes priority over TargetObjectName. The plant is
        /// looked for on the target's parents first, then on its children, including inactive ones.
        /// </summary>
        private PlantInstance ResolveConfiguredFertilizerTarget(
            TutorialStepContext context,
            TutorialDialoguePage page)
        {
            Transform configuredTarget = page?.TargetObject;
            if (configuredTarget == null &&
                !string.IsNullOrWhiteSpace(page?.TargetObjectName))
            {
                // Without a direct reference, look the configured target up by
                // name in the loaded scenes.
                configuredTarget = TutorialDialogueFocusConfiguration.FindLoadedSceneTarget(
                    page.TargetObjectName,
                    false);
            }
            PlantInstance configuredPlant = configuredTarget != null
                ? configuredTarget.GetComponentInParent<PlantInstance>() ??
                  configuredTarget.GetComponentInChildren<PlantInstance>(true)
                : null;
            if (IsFertilizerCandidate(configuredPlant))
                return configuredPlant;

            // 配置目标不可用时，回退到最近的可施肥种植植物。
            return ResolveFertilizerTarget(
                context.Player,
                context.State.PlantedPlant,
                PlantInstance.All);
        }

        /// <summary>
        /// With no configured target, any mature planted plant completes the page. With a
        /// configured target, only the current fertilizerTarget counts. Example: on a page without
        /// a target, some other planted plant maturing is enough.
        /// </summary>
        private bool IsConfiguredFertilizerTargetMature(TutorialDialoguePage page)
        {
            if (page?.TargetObject == null && string.IsNullOrWhiteSpace(page?.TargetObjectName))
                return HasMaturePlantedPlant(PlantInstance.All);

            return fertilizerTarget != null && fertilizerTarget.IsAlive && fertilizerTarget.IsMature;
        }

        private void ShowFertilizerTargetGuidance(TutorialStepContext context)
        {
            // Clearing first means only one plant is ever marked.
            interactionTargetIndicators.Clear();
            if (fertilizerTarget == null)
                return;

            interactionTargetIndicators.Show(context.Hud, fertilizerTarget);
        }

        /// <summary>
        /// An item set on the page always wins. Otherwise the item depends on the target type, and
        /// a free-slot page uses the weapon only when its focus is the weapon hotbar slot. A null
        /// page falls to the default case and returns null.
        /// </summary>
        private ItemDefinition ResolvePageItem(TutorialDialoguePage page)
        {
            if (page?.TargetItem != null)
                return page.TargetItem;

            switch (page?.TargetType)
            {
                case TutorialDialogueTargetType.SelectHotbarItem:
                case TutorialDialogueTargetType.FertilizePlant:
                    return fertilizerItem;
                case TutorialDialogueTargetType.EquipWeapon:
                    return ResolveOwnedWeapon(inventory) ?? weaponItem;
                case TutorialDialogueTargetType.FreeHotbarSlot:
                    return page.Focus.FocusType == TutorialDialogueFocusType.WeaponHotbarSlot
                        ? ResolveOwnedWeapon(inventory) ?? weaponItem
                        : fertilizerItem;
                default:
                    return null;
            }
        }

        private void ClearConfiguredTargetGuidance()
        {
            // Resetting observedTargetPage makes the next frame treat the active page as new and
            // begin its guidance again.
            interactionTargetIndicators.Clear();
            observedTargetPage = null;
            currentHotbarFocusItem = null;
        }

        /// <summary>
        /// Called at the start of Run. It undoes the gate, the health floors, the tour and the
        /// guidance before the per-run references are dropped.
        /// </summary>
        private void ResetRuntimeState()
        {
            ReleaseTutorialFertilizerGate();
            ReleaseMaturePlantProtection();
            StopSpawnPointTour();
            ClearConfiguredTargetGuidance();
            inventory = null;
            fertilizerTarget = null;
            currentSpawnPoint = null;
            resolvedSpawners.Clear();
        }

        private void ReleaseTutorialFertilizerGate()
        {
            // A blank owner means nothing is blocked, or the gate was already released. Run,
            // ResetRuntimeState and Cleanup can each call this without a double unblock.
            if (string.IsNullOrWhiteSpace(fertilizerGateOwner))
                return;
            GameplayFertilizerGate.SetBlocked(fertilizerGateOwner, false);
            fertilizerGateOwner = null;
        }

        /// <summary>
        /// Gives each living, mature, planted plant a floor of 1 health, with this component as
        /// owner. Plants already listed, wild plants and immature plants are skipped. The floor
        /// stays until ReleaseMaturePlantProtection runs.
        /// </summary>
        private void RefreshMaturePlantProtection()
        {
            IReadOnlyList<PlantInstance> plants = PlantInstance.All;
            for (int i = 0; i < plants.Count; i++)
            {
                PlantInstance plant = plants[i];
                if (plant == null ||
                    !plant.IsAlive ||
                    !plant.IsMature ||
                    plant.Origin != PlantOrigin.Planted ||
                    plant.Health == null ||
                    protectedMaturePlantHealth.Contains(plant.Health))
                    continue;

                plant.Health.SetMinimumHealth(this, 1f);
                protectedMaturePlantHealth.Add(plant.Health);
            }
        }

        /// <summary>
        /// Clears only floors owned by this component. Health components destroyed since then are
        /// skipped, and the list is emptied.
        /// </summary>
        private void ReleaseMaturePlantProtection()
        {
            for (int i = 0; i < protectedMaturePlantHealth.Count; i++)
            {
                CharacterHealth health = protectedMaturePlantHealth[i];
                if (health != null)
                    health.ClearMinimumHealth(this);
            }
            protectedMaturePlantHealth.Clear();
        }

        private static bool IsHotbarItemSelected(
            CharacterInventory inventory,
            ItemDefinition item,
            int slotIndex)
        {
            // A missing inventory or item never counts as selected.
            if (inventory == null || item == null)
                return false;

            ItemStack selectedStack = inventory.SelectedStack;
            return inventory.SelectedSlot == slotIndex &&
                   selectedStack != null &&
                   !selectedStack.IsEmpty &&
                   selectedStack.Item == item;
        }

        /// <summary>
        /// With no expected weapon, any selected weapon-kind item counts. Otherwise the selected
        /// item must be exactly that weapon.
        /// </summary>
        public static bool IsWeaponEquipped(
            CharacterInventory inventory,
            ItemDefinition expectedWeapon = null)
        {
            if (inventory == null)
                return false;

            ItemStack selectedStack = inventory.SelectedStack;
            ItemDefinition selectedItem = selectedStack != null && !selectedStack.IsEmpty
                ? selectedStack.Item
                : null;
            return selectedItem != null &&
                   selectedItem.Kind == ItemKind.Weapon &&
                   (expectedWeapon == null || selectedItem == expectedWeapon);
        }

        private static string ResolveSpawnText(string configuredText, string direction, int current, int total)
        {
            // Null text and a null direction become empty strings. Counts are inserted with
            // ToString.
            return (configuredText ?? string.Empty)
                .Replace("{direction}", direction ?? string.Empty)
                .Replace("{current}", current.ToString())
                .Replace("{total}", total.ToString());
        }

        /// <summary>
        /// The selected stack is checked first, then the hotbar slots from index 0 upward. The
        /// first weapon-kind item found is returned.
        /// </summary>
        public ItemDefinition ResolveOwnedWeapon(CharacterInventory inventory)
        {
            if (inventory == null)
                return null;

            ItemStack selected = inventory.SelectedStack;
            if (selected != null &&
                !selected.IsEmpty &&
                selected.Item != null &&
                selected.Item.Kind == ItemKind.Weapon)
                return selected.Item;

            for (int slot = 0; slot < inventory.Hotbar.SlotCount; slot++)
            {
                ItemStack stack = inventory.Hotbar.GetSlot(slot);
                if (stack != null &&
                    !stack.IsEmpty &&
                    stack.Item != null &&
                    stack.Item.Kind == ItemKind.Weapon)
                    return stack.Item;
            }
            return null;
        }

        // Picks the closest attack-capable sown plant when preferred; otherwise
        // the preferred plant if it can still take fertilizer, else the nearest
        // eligible sown plant.
        public PlantInstance ResolveFertilizerTarget(
            GameObject player,
            PlantInstance preferred,
            IEnumerable<PlantInstance> candidates)
        {
            // Without a player there is no position to measure from, so no target is chosen.
            if (player == null)
                return null;

            PlantInstance closestAttacking = null;
            PlantInstance closestGrowing = null;
            float closestAttackingDistance = float.PositiveInfinity;
            float closestGrowingDistance = float.PositiveInfinity;
            // The movement plane is resolved once and used for every distance in this search.
            ExplorationMovementPlane plane =
                MovementPlaneUtility.Resolve(player.transform);
            // The preferred plant is considered first and skipped in the loop, so it is never
            // counted twice. Because comparisons are strict, it wins ties on distance.
            ConsiderFertilizerTarget(
                player,
                preferred,
                plane,
                ref closestAttacking,
                ref closestAttackingDistance,
                ref closestGrowing,
                ref closestGrowingDistance);

            if (candidates != null)
            {
                foreach (PlantInstance candidate in candidates)
                {
                    if (candidate == preferred)
                        continue;
                    ConsiderFertilizerTarget(
                        player,
                        candidate,
                        plane,
                        ref closestAttacking,
                        ref closestAttackingDistance,
                        ref closestGrowing,
                        ref closestGrowingDistance);
                }
            }

            // Example: with preferAttackPlant set, an attack-capable plant at distance 5 beats a
            // growing plant at distance 2. Without an attack plant, the preferred plant is
            // returned if it can still take fertilizer, otherwise the closest candidate.
            if (preferAttackPlant && closestAttacking != null)
                return closestAttacking;
            return IsFertilizerCandidate(preferred) ? preferred : closestGrowing;
        }

        public static bool HasMaturePlantedPlant(IEnumerable<PlantInstance> candidates)
        {
            // A null sequence means no mature plant.
            if (candidates == null)
                return false;

            foreach (PlantInstance candidate in candidates)
            {
                if (candidate != null &&
                    candidate.isActiveAndEnabled &&
                    candidate.gameObject.activeInHierarchy &&
                    candidate.IsAlive &&
                    candidate.Origin == PlantOrigin.Planted &&
                    candidate.IsMature)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Example: growth needed 10, growth so far 3, fertilizer growth 4. The remainder is 7,
        /// ceil(7/4) gives 2. The result is at least 1 even when the remainder is 0. Plants that
        /// are not candidates, and items that are not fertilizer, return 0.
        /// </summary>
        public static int CalculateFertilizerNeeded(
            PlantInstance plant,
            ItemDefinition fertilizer)
        {
            if (!IsFertilizerCandidate(plant) ||
                fertilizer == null ||
                fertilizer.Kind != ItemKind.Fertilizer)
                return 0;

            float remaining = Mathf.Max(
                0f,
                plant.Definition.ActiveGrowthRequired - plant.Growth);
            return Mathf.Max(1, Mathf.CeilToInt(remaining / fertilizer.FertilizerGrowth));
        }

        /// <summary>
        /// All of these must hold: the plant exists, is active in the hierarchy and enabled, is
        /// alive, was planted (not wild), and can still receive fertilizer.
        /// </summary>
        private static bool IsFertilizerCandidate(PlantInstance plant)
        {
            return plant != null &&
                   plant.isActiveAndEnabled &&
                   plant.gameObject.activeInHierarchy &&
                   plant.IsAlive &&
                   plant.Origin == PlantOrigin.Planted &&
                   plant.CanReceiveFertilizer;
        }

        /// <summary>
        /// Every candidate competes for closestAny. Only candidates with an attack-capable
        /// definition also compete for closestAttacking. Distance is measured on the movement plane
        /// to the plant's interaction point.
        /// </summary>
        private static void ConsiderFertilizerTarget(
            GameObject player,
            PlantInstance candidate,
            ExplorationMovementPlane plane,
            ref PlantInstance closestAttacking,
            ref float closestAttackingDistance,
            ref PlantInstance closestAny,
            ref float closestAnyDistance)
        {
            if (!IsFertilizerCandidate(candidate))
                return;

            float distance = MovementPlaneUtility.Distance(
                player.transform.position,
                candidate.InteractionTransform.position,
                plane);
            if (distance < closestAnyDistance)
            {
                closestAny = candidate;
                closestAnyDistance = distance;
            }

            if (candidate.Definition == null ||
                !candidate.Definition.IsAttackCapable ||
                distance >= closestAttackingDistance)
                return;

            closestAttacking = candidate;
            closestAttackingDistance = distance;
        }

        /// <summary>
        /// Matches the available spawners to the authored guides by spawn point
        /// id (case-insensitive), in guide order. For duplicate ids the first
        /// spawner found wins.
        /// </summary>
        public void ResolveSpawnPoints(
            IEnumerable<CharacterNightEnemySpawner> available,
            List<CharacterNightEnemySpawner> results)
        {
            // A null results list is a caller error. The list is cleared first, so any guide that
            // does not match leaves it shorter than the guide list, and callers check for that.
            if (results == null)
                throw new ArgumentNullException(nameof(results));
            results.Clear();
            if (available == null || spawnPointGuides == null)
                return;

            Dictionary<string, CharacterNightEnemySpawner> byId =
                new Dictionary<string, CharacterNightEnemySpawner>(StringComparer.OrdinalIgnoreCase);
            foreach (CharacterNightEnemySpawner spawner in available)
            {
                // Spawners with a blank id cannot be matched and are ignored.
                if (spawner == null || string.IsNullOrWhiteSpace(spawner.SpawnPointId))
                    continue;
                if (!byId.ContainsKey(spawner.SpawnPointId))
                    byId.Add(spawner.SpawnPointId, spawner);
            }

            for (int i = 0; i < spawnPointGuides.Count; i++)
            {
                TutorialNightSpawnPointGuide guide = spawnPointGuides[i];
                if (guide != null && byId.TryGetValue(guide.SpawnPointId, out CharacterNightEnemySpawner spawner))
                    results.Add(spawner);
            }
        }

        /// <summary>
        /// True only when the list is non-empty and every spawner has spawned at least one enemy
        /// this night. A null entry fails the check.
        /// </summary>
        public static bool HaveAllSpawnPointsStarted(
            IReadOnlyList<CharacterNightEnemySpawner> spawners)
        {
            if (spawners == null || spawners.Count == 0)
                return false;

            for (int i = 0; i < spawners.Count; i++)
            {
                if (spawners[i] == null || spawners[i].SpawnedThisNightCount <= 0)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// True when every spawner has no living enemies and has either finished
        /// spawning or ended its wave after spawning at least one enemy.
        /// </summary>
        public static bool AreAllFirstNightEnemiesDefeated(
            IReadOnlyList<CharacterNightEnemySpawner> spawners)
        {
            // An empty list returns false, so a missing spawner never counts as cleared. Example:
            // no living enemies and not finished, but the wave is inactive with 0 spawned, returns
            // false because that wave never began.
            if (spawners == null || spawners.Count == 0)
                return false;

            for (int i = 0; i < spawners.Count; i++)
            {
                CharacterNightEnemySpawner spawner = spawners[i];
                if (spawner == null || spawner.AliveCount > 0)
                    return false;
                if (!spawner.HasFinishedSpawning &&
                    !(!spawner.IsWaveActive && spawner.SpawnedThisNightCount > 0))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// A pure function of its arguments. Both ShouldInterrupt and Run's wait loop use it.
        /// </summary>
        public static bool IsTriggerReady(
            int currentDay,
            bool isNight,
            int targetDay,
            IReadOnlyList<CharacterNightEnemySpawner> spawners)
        {
            return currentDay == targetDay && isNight && HaveAllSpawnPointsStarted(spawners);
        }

        protected override void OnDialoguePageShown(
            TutorialStepContext context,
            TutorialDialogueGroup group,
            TutorialDialoguePage page,
            int pageIndex)
        {
            // Any tour from the previous page is stopped before deciding whether this page starts
            // a new one.
            base.OnDialoguePageShown(context, group, page, pageIndex);
            StopSpawnPointTour();
            if (page?.Focus.FocusType != TutorialDialogueFocusType.FirstNightSpawnPointTour)
                return;

            // The flag is set before StartCoroutine because the coroutine runs up to its first
            // yield at once. With no spawners it clears the flag right away, and setting the flag
            // afterwards would keep the page pending for good.
            spawnPointTourPending = true;
            spawnPointTourRoutine = StartCoroutine(RunSpawnPointTour(context));
        }

        protected override bool IsDialoguePagePresentationPending(
            TutorialStepContext context,
            TutorialDialogueGroup group,
            TutorialDialoguePage page,
            int pageIndex)
        {
            // Only the tour page is held, and only while its tour is running.
            return page?.Focus.FocusType == TutorialDialogueFocusType.FirstNightSpawnPointTour &&
                   spawnPointTourPending;
        }

        // Focuses the camera on each resolved spawn point in turn for
        // spawnFocusDuration seconds of unscaled time.
        private IEnumerator RunSpawnPointTour(TutorialStepContext context)
        {
            for (int i = 0; i < resolvedSpawners.Count; i++)
            {
                // On cancellation the loop breaks, but the code after it still clears the pending
                // flag.
                if (context == null || context.IsCancellationRequested)
                    break;

                currentSpawnPoint = resolvedSpawners[i];
                // Prefers the first living enemy at the spawner, so the camera shows the threat
                // rather than an empty point.
                Transform target = CurrentSpawnFocusTarget;
                if (target != null)
                    cameraFollow?.SetFocusTarget(target, cameraTransitionDuration);

                float elapsed = 0f;
                while (elapsed < spawnFocusDuration && !context.IsCancellationRequested)
                {
                    // Unscaled time keeps the tour's timing the same when the game's time scale is
                    // paused or slowed.
                    elapsed += Time.unscaledDeltaTime;
                    yield return null;
                }
            }

            spawnPointTourPending = false;
            spawnPointTourRoutine = null;
        }

        /// <summary>
        /// Stopping also clears the pending flag, so a stopped tour never leaves its page held.
        /// </summary>
        private void StopSpawnPointTour()
        {
            if (spawnPointTourRoutine != null)
                StopCoroutine(spawnPointTourRoutine);
            spawnPointTourRoutine = null;
            spawnPointTourPending = false;
        }

        /// <summary>
        /// Undoes the gate, the health floors and the tour before the base cleanup. The HUD focus
        /// and the camera focus are then cleared, and every runtime reference is dropped so nothing
        /// carries into a later run.
        /// </summary>
        public override void Cleanup()
        {
            ReleaseTutorialFertilizerGate();
            ReleaseMaturePlantProtection();
            StopSpawnPointTour();
            base.Cleanup();
            FindObjectOfType<TutorialHudView>(true)?.ClearUiFocus();
            cameraFollow?.ClearFocusTarget(cameraTransitionDuration);
            interactionTargetIndicators.Clear();
            inventory = null;
            fertilizerTarget = null;
            currentHotbarFocusItem = null;
            currentSpawnPoint = null;
            observedTargetPage = null;
            resolvedSpawners.Clear();
        }

        private void OnValidate()
        {
            // Runs in the editor and clamps authored values: the day to at least 1, durations to
            // zero or more, and the camera blend to at least 0.01.
            firstNightDay = Mathf.Max(1, firstNightDay);
            spawnFocusDuration = Mathf.Max(0f, spawnFocusDuration);
            playerFocusDuration = Mathf.Max(0f, playerFocusDuration);
            cameraTransitionDuration = Mathf.Max(0.01f, cameraTransitionDuration);
            spawnMinimumDisplayDuration = Mathf.Max(0f, spawnMinimumDisplayDuration);
            defenseMinimumDisplayDuration = Mathf.Max(0f, defenseMinimumDisplayDuration);
            fertilizerFocusDuration = Mathf.Max(0f, fertilizerFocusDuration);
            fertilizerMinimumDisplayDuration = Mathf.Max(0f, fertilizerMinimumDisplayDuration);
            fertilizerInventoryFullMinimumDisplayDuration = Mathf.Max(
                0f,
                fertilizerInventoryFullMinimumDisplayDuration);
            fertilizerCompletionMinimumDisplayDuration = Mathf.Max(
                0f,
                fertilizerCompletionMinimumDisplayDuration);
            fertilizerHotbarMinimumDisplayDuration = Mathf.Max(0f, fertilizerHotbarMinimumDisplayDuration);
            weaponMinimumDisplayDuration = Mathf.Max(0f, weaponMinimumDisplayDuration);
        }
    }
}
