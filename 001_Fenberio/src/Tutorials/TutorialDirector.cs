/*
 * Runs one tutorial as a coroutine. It first waits for character confirmation, gameplay readiness
 * and any pending save restore, and checks the trigger day. It then shows an entry prompt and
 * executes the step behaviours in array order, letting a ready priority-interrupt step pre-empt
 * the current one. While a run is active it holds the action, progression, simulation and
 * fertilizer gates under two per-instance owner strings, plus a HUD lock; FinishRun releases all
 * of them together. Confirming the prompt swaps the initial treasure chest's content for tutorial
 * content, while skipping hands the chest to an open-and-collect routine. Dialogue focus rewards
 * are topped up per run to their configured amounts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Fenberio.Appearance;
using Fenberio.Core;
using Fenberio.Events;
using Fenberio.World.ResourcePlacement;
using Fenberio.Exploration;
using Fenberio.Gameplay;
using Fenberio.Inventory;
using UnityEngine;
using UnityEngine.Serialization;

namespace Fenberio.Tutorials
{
    /// <summary>
    /// Orchestrates one complete tutorial sequence.
    /// </summary>
    [DefaultExecutionOrder(-20)]
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Tutorial/Tutorial Director")]
    public sealed class TutorialDirector : MonoBehaviour
    {
        /// <summary>
        /// Key under which DrawGmControls is registered in the GM panel's "Other" group on enable;
        /// the same key removes it on disable.
        /// </summary>
        private const string GmKey = "新手教程";

        /// <summary>
        /// Key for the completion record in TutorialProgressService. OnValidate trims it and
        /// restores this default when it is blank.
        /// </summary>
        [SerializeField] private string tutorialId = "first_home_introduction";
        /// <summary>
        /// Only matters when promptOnEveryEntry is false: a completed tutorial then ends before any
        /// prompt. With playOnce false, the completion record is never consulted.
        /// </summary>
        [SerializeField] private bool playOnce = true;
        [Tooltip("开启后，无论教程是否完成过，选角进入局内时都会先询问。")]
        [SerializeField] private bool promptOnEveryEntry = true;
        [Tooltip("1 表示仅在第一天触发；0 表示不限制日期。")]
        [SerializeField] private int triggerDay = 1;
        [Tooltip("只在是否跳过教学的询问界面显示期间，冻结日期与波次推进。")]
        [FormerlySerializedAs("blockWorldProgression")]
        [SerializeField] private bool pauseDuringEntryPrompt = true;

        [Tooltip("开启后，只要教程正在执行且没有进入显式的暂时中断阶段，就冻结日期、昼夜和波次推进；不会修改 Time.timeScale。关闭后沿用每条文本允许操作中的 Movement 规则。")]
        [SerializeField] private bool pauseGameTimeWhileTutorialActive = true;
        /// <summary>
        /// Counted with unscaled delta time, so the wait still elapses when Time.timeScale is 0.
        /// </summary>
        [SerializeField] private float startDelay = 0.15f;

        [Tooltip("仅在玩家确认开始本教程后覆盖场景中的初始宝箱。未进入教程或在入场询问中直接跳过时，仍使用 Campaign 配置的普通初始宝箱。")]
        [SerializeField] private TreasureChestContentDefinition tutorialInitialTreasureChestContent;

        [Tooltip("进入匹配聚焦类型的 Text 时发放；同一条配置在每次教程运行中最多发放设定总量，不依赖步骤编号或 Text 顺序。")]
        [SerializeField] private List<TutorialDialogueFocusReward> dialogueFocusRewards = new List<TutorialDialogueFocusReward>();
        [SerializeField] private CharacterSpawnPoint spawnPoint;
        [SerializeField] private TutorialHudView hud;
        [SerializeField] private TutorialEntryPromptView entryPrompt;
        [SerializeField] private FeatureDebugSettings debug = new FeatureDebugSettings();

        /// <summary>
        /// Array order is both the execution order and the tie-break order for interrupt priority.
        /// When the array is empty it is filled from child components, including inactive ones.
        /// </summary>
        [SerializeField] private TutorialStepBehaviour[] steps;

        /// <summary>
        /// Tracks how much of each reward has been delivered in the current run, keyed by reward
        /// instance. It is cleared at run start and in FinishRun, so each reward's cap applies once
        /// per run.
        /// </summary>
        private readonly Dictionary<TutorialDialogueFocusReward, int> grantedDialogueFocusRewardAmounts =
            new Dictionary<TutorialDialogueFocusReward, int>();
        private Coroutine runRoutine;
        private TutorialStepContext activeContext;
        private TutorialStepBehaviour activeStep;
        /// <summary>
        /// Set by SkipTutorial and StopTutorial. During the entry prompt it ends the wait and is
        /// treated as a skip at entry.
        /// </summary>
        private bool cancellationRequested;
        /// <summary>
        /// Whole-tutorial skip. The step loop stops once the current step's enumerator returns, and
        /// the skipped-run chest grant follows.
        /// </summary>
        private bool skipRequested;
        /// <summary>
        /// Read by steps through IsCurrentStepSkipRequested and reset before each step runs. While
        /// it is set, priority interrupts are not searched for.
        /// </summary>
        private bool currentStepSkipRequested;
        /// <summary>
        /// Null until the entry prompt is answered: true starts the steps, false skips the
        /// tutorial.
        /// </summary>
        private bool? entryChoice;
        private bool running;
        /// <summary>
        /// Both owner strings are built in Awake from the instance ID, which keeps this director's
        /// gate entries separate from any other owner's.
        /// </summary>
        private string actionGateOwner;
        private string progressionGateOwner;

        public bool IsCancellationRequested => cancellationRequested;
        public bool IsCurrentStepSkipRequested => currentStepSkipRequested;
        public bool IsRunning => running;
        /// <summary>
        /// True only while a step is executing, including a priority step that has interrupted
        /// another.
        /// </summary>
        public bool CanSkipCurrentStep => running && activeStep != null;
        public string ActiveStepName => activeStep != null ? activeStep.name : string.Empty;
        public string TutorialId => tutorialId;
        public TutorialStepBehaviour[] Steps => steps;
        public int TriggerDay => triggerDay;
        public bool PauseDuringEntryPrompt => pauseDuringEntryPrompt;
        public bool PauseGameTimeWhileTutorialActive => pauseGameTimeWhileTutorialActive;

        public TreasureChestContentDefinition TutorialInitialTreasureChestContent => tutorialInitialTreasureChestContent;
        /// <summary>
        /// Recreates the list if serialization left it null, so callers never receive null.
        /// </summary>
        public IReadOnlyList<TutorialDialogueFocusReward> DialogueFocusRewards =>
            dialogueFocusRewards ?? (dialogueFocusRewards = new List<TutorialDialogueFocusReward>());

        /// <summary>
        /// Returns the total amount delivered by this call. Every valid reward whose focus type
        /// matches is granted, only up to whatever is still missing from its per-run cap. Example:
        /// Amount 3 with 1 already delivered gives a missing amount of 2; if the inventory
        /// overflows 1, then 1 is delivered, the record becomes 2, and a warning is logged. The
        /// next matching Text tries for the remaining 1.
        /// </summary>
        public int GrantDialogueFocusRewards(GameObject player, TutorialDialogueFocusType focusType)
        {
            // Returns 0 when there is no player, no focus type or no reward list.
            if (player == null || focusType == TutorialDialogueFocusType.None || dialogueFocusRewards == null)
            {
                return 0;
            }

            CharacterInventory inventory = player.GetComponent<CharacterInventory>();
            if (inventory == null)
            {
                return 0;
            }

            int grantedAmount = 0;
            for (int index = 0; index < dialogueFocusRewards.Count; index++)
            {
                TutorialDialogueFocusReward reward = dialogueFocusRewards[index];
                if (reward == null || !reward.IsValid || reward.FocusType != focusType)
                {
                    continue;
                }

                // TryGetValue leaves previouslyGranted at 0 for a reward not granted yet this run.
                grantedDialogueFocusRewardAmounts.TryGetValue(reward, out int previouslyGranted);
                int missingAmount = reward.Amount - previouslyGranted;
                if (missingAmount <= 0)
                {
                    continue;
                }

                // Tries to free the last hotbar slot before Acquire, whose return value is used
                // here as the amount that did not fit.
                EnsureDialogueRewardHotbarSpace(inventory, reward.Item, missingAmount);
                int overflow = inventory.Acquire(reward.Item, missingAmount);
                int deliveredAmount = missingAmount - overflow;
                if (deliveredAmount > 0)
                {
                    grantedDialogueFocusRewardAmounts[reward] = previouslyGranted + deliveredAmount;
                    grantedAmount += deliveredAmount;
                }

                if (overflow > 0)
                {
                    Debug.LogWarning(
                        $"[Tutorial] 聚焦类型 {focusType} 的触发奖励 " +
                        $"{reward.Item.DisplayName} 仍有 {overflow} 个未能放入快捷栏；" +
                        $"后续再次进入同类聚焦 Text 时只会补发缺少的数量。",
                        this);
                }
            }

            return grantedAmount;
        }

        /// <summary>
        /// 教程奖励必须先进入玩家背包；在一整组仍能被仓库容纳时，
        /// 只把快捷栏的最后一格搬到最近仓库的种子区，用来腾出奖励所需的一个空格。
        /// </summary>
        private void EnsureDialogueRewardHotbarSpace(
            CharacterInventory inventory,
            ItemDefinition rewardItem,
            int rewardAmount)
        {
            // Nothing is moved when the inventory can already take the full amount, or when the
            // item goes to the persistent passive bar instead of the hotbar.
            if (inventory == null || rewardItem == null || rewardAmount <= 0 ||
                inventory.CanAcquire(rewardItem, rewardAmount) ||
                rewardItem.EntersPersistentPassiveBar)
            {
                return;
            }

            InventoryContainer hotbar = inventory.Hotbar;
            // A null hotbar gives index -1 and a null stack, which leads to the early return
            // below.
            int lastHotbarSlot = hotbar != null ? hotbar.SlotCount - 1 : -1;
            ItemStack lastHotbarStack = hotbar?.GetSlot(lastHotbarSlot);
            if (lastHotbarStack == null || lastHotbarStack.IsEmpty)
            {
                return;
            }

            HomeStorage homeStorage = FindNearestHomeStorage(inventory.transform);
            // The whole stack must fit in the storage's seed section; a partial move is never
            // attempted.
            if (homeStorage == null || !homeStorage.Seeds.CanAdd(lastHotbarStack.Item, lastHotbarStack.Amount))
            {
                Debug.LogWarning(
                    "[Tutorial] 发放 " + rewardItem.DisplayName +
                    " 前快捷栏空间不足，但未找到可容纳最后一格整组物品的仓库。", this);
                return;
            }

            ItemDefinition movedItem = lastHotbarStack.Item;
            int movedAmount = lastHotbarStack.Amount;
            int movedOverflow = homeStorage.DepositStack(inventory, lastHotbarSlot, false);

            if (movedOverflow == movedAmount)
            {
                debug.Log(this, "TutorialDirector",
                    "Moved final hotbar stack " + movedItem.DisplayName + " " +
                    $"x{movedOverflow} to home storage before granting " +
                    rewardItem.DisplayName + ".");
            }
        }

        /// <summary>
        /// Searches every HomeStorage, including inactive ones. Because the comparison is strict,
        /// the earliest one found wins a tie. With a null origin every distance is 0, so the first
        /// non-null storage is returned.
        /// </summary>
        private static HomeStorage FindNearestHomeStorage(Transform origin)
        {
            HomeStorage[] storages = UnityEngine.Object.FindObjectsOfType<HomeStorage>(true);
            HomeStorage nearest = null;
            float nearestDistanceSqr = float.PositiveInfinity;
            for (int index = 0; index < storages.Length; index++)
            {
                HomeStorage candidate = storages[index];
                if (candidate == null)
                {
                    continue;
                }

                float distanceSqr = origin != null
                    ? (candidate.transform.position - origin.position).sqrMagnitude
                    : 0f;
                if (nearest == null || distanceSqr < nearestDistanceSqr)
                {
                    nearest = candidate;
                    nearestDistanceSqr = distanceSqr;
                }
            }
            return nearest;
        }

        /// <summary>
        /// References are resolved here and again before the player lookup in WaitAndRun, because
        /// the spawned player, HUD or prompt may appear later.
        /// </summary>
        private void Awake()
        {
            ResolveReferences();
            actionGateOwner = $"Tutorial.Action.{GetInstanceID()}";
            progressionGateOwner = $"Tutorial.Progression.{GetInstanceID()}";
        }

        private void OnEnable()
        {
            // The GM drawer is registered on every enable. The tutorial itself is only scheduled
            // in play mode.
            GMPanel.RegisterCustomDrawer("Other", GmKey, DrawGmControls);
            if (Application.isPlaying)
            {
                ScheduleStart();
            }
        }

        private void OnDisable()
        {
            GMPanel.UnregisterCustomDrawer(GmKey);
            // Disabling abandons the run without marking it complete and without animating HUD
            // unlocks.
            StopTutorial(false, false);
        }

        /// <summary>
        /// The completion record is cleared first so the playOnce check in WaitAndRun passes.
        /// StopTutorial nulls runRoutine, which lets ScheduleStart begin a fresh coroutine.
        /// </summary>
        public void RestartTutorial()
        {
            TutorialProgressService.SetCompleted(tutorialId, false);
            StopTutorial(false, false);
            ScheduleStart();
        }

        /// <summary>
        /// Only acts while a run is active. Setting both flags covers both phases: cancellation
        /// ends the entry-prompt wait, and skipRequested stops the step loop.
        /// </summary>
        public void SkipTutorial()
        {
            if (!running)
            {
                return;
            }

            ReleaseWildPlantOpeningPopulation();
            skipRequested = true;
            cancellationRequested = true;
        }

        public void SkipCurrentStep()
        {
            TrySkipCurrentStep();
        }

        /// <summary>
        /// Returns false when no step is executing. The flag only takes effect once the running
        /// step's enumerator ends; the loop then treats that step as skipped rather than failed.
        /// </summary>
        public bool TrySkipCurrentStep()
        {
            if (!CanSkipCurrentStep)
            {
                return false;
            }

            currentStepSkipRequested = true;
            return true;
        }

        /// <summary>
        /// Refuses to start a second coroutine. The HUD lock taken here is released on every exit
        /// path of WaitAndRun, either by EndTutorialLock or by FinishRun, and also by StopTutorial.
        /// </summary>
        private void ScheduleStart()
        {
            if (!isActiveAndEnabled || runRoutine != null)
            {
                return;
            }

            TutorialHudUnlockable.BeginTutorialLock(this);
            runRoutine = StartCoroutine(WaitAndRun());
        }

        private IEnumerator WaitAndRun()
        {
            // Example: with playOnce true, the tutorial completed and promptOnEveryEntry false, no
            // prompt is shown. The opening plant population is released and the HUD lock ends
            // without a run. With promptOnEveryEntry true, the prompt appears even after
            // completion.
            bool alreadyCompleted = playOnce && TutorialProgressService.IsCompleted(tutorialId);
            bool showEntryPrompt = promptOnEveryEntry || !alreadyCompleted;
            if (!showEntryPrompt)
            {
                ReleaseWildPlantOpeningPopulation();
                TutorialHudUnlockable.EndTutorialLock(this, false);
                runRoutine = null;
                yield break;
            }

            // Both gates are held from before character confirmation, but only when
            // pauseDuringEntryPrompt is set.
            GameplayProgressionGate.SetBlocked(progressionGateOwner, pauseDuringEntryPrompt);
            GameplaySimulationGate.SetBlocked(progressionGateOwner, pauseDuringEntryPrompt);

            while (!CharacterAppearanceSelection.IsConfirmed || !GameplayInputGate.IsGameplayReady)
            {
                yield return null;
            }

            while (RunSaveService.HasPendingRestore)
            {
                yield return null;
            }

            // A session that restored a save, or a day other than triggerDay, ends here. The gates
            // and lock are reopened and nothing is marked complete, so the check repeats on the
            // next start.
            if (RunSaveService.RestoredThisSession)
            {
                GameplayProgressionGate.SetBlocked(progressionGateOwner, false);
                GameplaySimulationGate.SetBlocked(progressionGateOwner, false);
                TutorialHudUnlockable.EndTutorialLock(this, false);
                runRoutine = null;
                yield break;
            }

            if (!CanRunToday())
            {
                GameplayProgressionGate.SetBlocked(progressionGateOwner, false);
                GameplaySimulationGate.SetBlocked(progressionGateOwner, false);
                TutorialHudUnlockable.EndTutorialLock(this, false);
                runRoutine = null;
                yield break;
            }

            float delay = 0f;
            while (delay < startDelay)
            {
                delay += Time.unscaledDeltaTime;
                yield return null;
            }

            // Polls every frame until a player exists, re-resolving references on each attempt.
            ResolveReferences();
            GameObject player = ResolvePlayer();
            while (player == null)
            {
                yield return null;
                ResolveReferences();
                player = ResolvePlayer();
            }

            // Per-run state is reset before running becomes true, so the public skip members see
            // clean flags.
            cancellationRequested = false;
            skipRequested = false;
            currentStepSkipRequested = false;
            entryChoice = null;
            grantedDialogueFocusRewardAmounts.Clear();
            running = true;
            // This owner's action mask stays set until FinishRun clears it. Steps receive the
            // owner string through the context.
            GameplayActionGate.SetMask(actionGateOwner, GameplayAction.None);

            if (showEntryPrompt)
            {
                if (entryPrompt != null)
                {
                    entryPrompt.StartRequested += HandleStartTutorialRequested;
                    entryPrompt.SkipRequested += HandleSkipTutorialRequested;
                    entryPrompt.Show();

                    // The wait ends on a choice, on cancellation, or when the prompt is disabled.
                    // In that last case the tutorial starts, so the gates do not stay locked.
                    while (!entryChoice.HasValue && !cancellationRequested)
                    {
                        if (!entryPrompt.isActiveAndEnabled)
                        {
                            Debug.LogWarning(
                                "[Tutorial] Entry prompt became inactive before a choice was made. Starting the tutorial directly so gameplay cannot remain locked.",
                                entryPrompt);
                            entryChoice = true;
                            break;
                        }

                        yield return null;
                    }

                    // Handlers are detached before hiding. FinishRun detaches them again in case
                    // the coroutine was stopped during this wait.
                    entryPrompt.StartRequested -= HandleStartTutorialRequested;
                    entryPrompt.SkipRequested -= HandleSkipTutorialRequested;
                    entryPrompt.Hide(false);
                }
                else
                {
                    Debug.LogWarning(
                        "[Tutorial] Entry prompt is missing. Starting the tutorial directly.",
                        this);
                    entryChoice = true;
                }

                // A skip at entry re-applies the campaign's normal chest content, collects the
                // chest for the player and marks the tutorial complete.
                if (cancellationRequested || entryChoice == false)
                {
                    yield return GrantInitialChestRewardsForSkippedTutorial(player, true);
                    TutorialProgressService.SetCompleted(tutorialId, true);
                    debug.Log(this, "TutorialDirector", "Tutorial skipped at entry prompt.");
                    FinishRun();
                    yield break;
                }
            }

            // Only a confirmed run replaces the chest content with the tutorial's; a failure is
            // logged and the run continues.
            if (!ApplyTutorialInitialTreasureChestContent(player))
            {
                Debug.LogWarning("[Tutorial] 未能把新手教程宝箱配置应用到场景初始宝箱；本次将保留宝箱当前内容。", this);
            }

            // From here on, progression follows pauseGameTimeWhileTutorialActive, simulation is
            // released and fertilizer stays blocked for the whole run.
            GameplayProgressionGate.SetBlocked(progressionGateOwner, pauseGameTimeWhileTutorialActive);
            GameplaySimulationGate.SetBlocked(progressionGateOwner, false);
            GameplayFertilizerGate.SetBlocked(progressionGateOwner, true);
            if (hud != null)
            {
                // The HUD skip button routes to SkipCurrentStep; FinishRun removes this
                // subscription.
                hud.SkipRequested += SkipCurrentStep;
            }
            TutorialStepContext context = new TutorialStepContext(this, player, hud, actionGateOwner, progressionGateOwner);
            activeContext = context;
            bool succeeded = true;
            bool stopSequence = false;
            // Priority steps already run in this pass. They are neither chosen as interrupts again
            // nor executed when their own turn in the array arrives.
            HashSet<TutorialStepBehaviour> completedPrioritySteps = new HashSet<TutorialStepBehaviour>();

            for (int i = 0; steps != null && i < steps.Length; i++)
            {
                TutorialStepBehaviour scheduledStep = steps[i];
                if (scheduledStep == null || !scheduledStep.isActiveAndEnabled || completedPrioritySteps.Contains(scheduledStep))
                {
                    continue;
                }

                // An interrupted step that had not yet succeeded is executed again from a fresh
                // enumerator after the priority step finishes.
                bool retryInterruptedStep;
                do
                {
                    retryInterruptedStep = false;
                    activeStep = scheduledStep;
                    currentStepSkipRequested = false;
                    IEnumerator execution = activeStep.Execute(context);
                    bool interrupted = false;
                    TutorialStepBehaviour interruptingStep = null;
                    // The step's enumerator is pumped by hand so that, before every MoveNext, a
                    // ready priority step can pre-empt it. Yielding execution.Current passes the
                    // step's yield values on to Unity.
                    while (execution != null)
                    {
                        interruptingStep = skipRequested || currentStepSkipRequested
                            ? null
                            : FindReadyPriorityInterruptStep(context, activeStep, completedPrioritySteps);
                        if (interruptingStep != null)
                        {
                            interrupted = true;
                            break;
                        }

                        if (!execution.MoveNext())
                        {
                            break;
                        }
                        yield return execution.Current;
                    }

                    // Read before disposal: a step can already have succeeded when an interrupt is
                    // detected, and such a step is not retried.
                    bool completedBeforeInterrupt = activeStep.LastRunSucceeded;
                    (execution as IDisposable)?.Dispose();

                    if (interrupted)
                    {
                        debug.Log(this, "TutorialDirector",
                            "Priority step " + interruptingStep.name +
                            " interrupted " + scheduledStep.name + ".");

                        // The interrupted step is cleaned up before the priority step starts.
                        activeStep.Cleanup();
                        activeStep = null;
                        currentStepSkipRequested = false;

                        activeStep = interruptingStep;
                        // The priority step runs as a nested coroutine with no interrupt checks;
                        // its skip flag is sampled only after it returns.
                        yield return activeStep.Execute(context);
                        bool prioritySkipRequested = currentStepSkipRequested;
                        currentStepSkipRequested = false;

                        // A whole-tutorial skip stops the sequence. A priority step that failed
                        // without being skipped stops it and marks the run unsuccessful.
                        if (skipRequested)
                        {
                            stopSequence = true;
                        }
                        else if (!prioritySkipRequested && !activeStep.LastRunSucceeded)
                        {
                            succeeded = false;
                            stopSequence = true;
                        }

                        activeStep.Cleanup();
                        activeStep = null;
                        completedPrioritySteps.Add(interruptingStep);
                        // If the interrupted step is itself a priority step and had already
                        // succeeded, it counts as done too.
                        if (completedBeforeInterrupt && scheduledStep is ITutorialPriorityInterruptStep)
                        {
                            completedPrioritySteps.Add(scheduledStep);
                        }
                        // Example: step A is interrupted by priority step P before A succeeds. P
                        // runs and is recorded, then A restarts from its beginning. If A had
                        // already succeeded, the loop moves on to the next array entry.
                        retryInterruptedStep = !stopSequence && !completedBeforeInterrupt;
                    }
                    else
                    {
                        // On a whole skip or a failure, activeStep is left set so that FinishRun
                        // performs its Cleanup.
                        bool currentStepSkipped = currentStepSkipRequested;
                        currentStepSkipRequested = false;
                        if (skipRequested)
                        {
                            stopSequence = true;
                        }
                        else if (currentStepSkipped)
                        {
                            activeStep.Cleanup();
                            activeStep = null;
                            if (scheduledStep is ITutorialPriorityInterruptStep)
                            {
                                completedPrioritySteps.Add(scheduledStep);
                            }
                        }
                        else if (!activeStep.LastRunSucceeded)
                        {
                            succeeded = false;
                            stopSequence = true;
                        }
                        else
                        {
                            activeStep.Cleanup();
                            activeStep = null;
                            if (scheduledStep is ITutorialPriorityInterruptStep)
                            {
                                completedPrioritySteps.Add(scheduledStep);
                            }
                        }

                        // The watering step is the point where the opening plant population is
                        // released, whether it succeeded or was skipped.
                        if ((currentStepSkipped || completedBeforeInterrupt) &&
                            IsWildPlantOpeningReleaseStep(scheduledStep))
                        {
                            ReleaseWildPlantOpeningPopulation();
                        }
                        interruptingStep = null;
                    }
                }
                while (retryInterruptedStep);

                if (stopSequence) break;
            }

            // A failed run is not marked complete, so with playOnce the tutorial is offered again
            // on a later entry. A mid-run skip collects the chest as it is (tutorial content
            // already applied) rather than re-applying campaign content.
            if (succeeded || skipRequested)
            {
                if (skipRequested)
                {
                    yield return GrantInitialChestRewardsForSkippedTutorial(player, false);
                }

                TutorialProgressService.SetCompleted(tutorialId, true);
                ReleaseWildPlantOpeningPopulation();
                debug.Log(this, "TutorialDirector", skipRequested ? "Tutorial skipped." : "Tutorial completed.");
            }

            FinishRun();
        }

        private void HandleStartTutorialRequested()
        {
            entryChoice = true;
        }

        /// <summary>
        /// A trigger day of 0, or a missing TimeController, allows any day. Example: with
        /// triggerDay 1 and DayIndex 2 the result is false.
        /// </summary>
        private bool CanRunToday()
        {
            if (triggerDay <= 0 || TimeController.Instance == null)
            {
                return true;
            }

            return TimeController.Instance.DayIndex == triggerDay;
        }

        /// <summary>
        /// A skip from the prompt also sets skipRequested, which makes the entry-skip branch run.
        /// </summary>
        private void HandleSkipTutorialRequested()
        {
            ReleaseWildPlantOpeningPopulation();
            entryChoice = false;
            skipRequested = true;
        }

        private static bool IsWildPlantOpeningReleaseStep(TutorialStepBehaviour step)
        {
            return step is TutorialWaterPlantedPlotStep;
        }

        private static void ReleaseWildPlantOpeningPopulation()
        {
            WildPlantResourceDirector.ReleaseOpeningPopulationForActiveScene();
        }

        /// <summary>
        /// Returns false for a missing or already opened chest, or for missing or invalid tutorial
        /// content. When a RunDirector exists, the override goes through it and its result is
        /// returned; otherwise the chest is configured directly.
        /// </summary>
        public bool ApplyTutorialInitialTreasureChestContent(TreasureChest chest)
        {
            if (chest == null || chest.IsOpened || tutorialInitialTreasureChestContent == null ||
                !tutorialInitialTreasureChestContent.HasValidReward)
            {
                return false;
            }

            RunDirector runDirector = RunDirector.Instance;
            if (runDirector != null)
            {
                return runDirector.OverrideInitialTreasureChestContent(chest, tutorialInitialTreasureChestContent);
            }

            chest.ConfigureContent(tutorialInitialTreasureChestContent);
            return true;
        }

        private bool ApplyTutorialInitialTreasureChestContent(GameObject player)
        {
            TreasureChest chest = ResolveInitialTreasureChest(player);
            return ApplyTutorialInitialTreasureChestContent(chest);
        }

        /// <summary>
        /// Optionally re-applies campaign content, then waits for the nested open-and-collect
        /// routine. Its callback reports whether every reward reached the player.
        /// </summary>
        private IEnumerator GrantInitialChestRewardsForSkippedTutorial(GameObject player, bool useCampaignInitialContent)
        {
            TreasureChest chest = ResolveInitialTreasureChest(player);
            if (chest == null)
            {
                yield break;
            }

            if (useCampaignInitialContent && RunDirector.Instance != null &&
                !RunDirector.Instance.ApplyInitialTreasureChestContent(chest))
            {
                Debug.LogWarning(
                    "[Tutorial] 入场跳过时未能应用 Campaign 的普通初始宝箱配置；将打开宝箱当前内容。",
                    chest);
            }

            bool allRewardsGranted = false;
            yield return TutorialSkipInitialChestRewardGrant.OpenAndCollect(
                chest,
                player,
                result => allRewardsGranted = result);
            if (!allRewardsGranted)
            {
                Debug.LogWarning(
                    "[Tutorial] 初始宝箱已开启，但部分奖励未能直接放入玩家背包；未拾取内容保留在世界中。",
                    chest);
            }
        }

        /// <summary>
        /// The chest is found through the first TutorialTreasureChestInteractionStep in the steps
        /// array. Null is returned, with a warning, when either the step or the chest is absent.
        /// </summary>
        private TreasureChest ResolveInitialTreasureChest(GameObject player)
        {
            TutorialTreasureChestInteractionStep treasureChestStep = null;
            for (int i = 0; steps != null && i < steps.Length; i++)
            {
                if (steps[i] is TutorialTreasureChestInteractionStep candidate)
                {
                    treasureChestStep = candidate;
                    break;
                }
            }
            if (treasureChestStep == null)
            {
                Debug.LogWarning("[Tutorial] 未找到初始宝箱步骤。", this);
                return null;
            }

            TreasureChest chest = treasureChestStep.ResolveChestForPlayer(player);
            if (chest == null)
            {
                Debug.LogWarning("[Tutorial] 未找到场景中的初始宝箱。", this);
                return null;
            }
            return chest;
        }

        /// <summary>
        /// Stopping the coroutine abandons any step enumerator mid-run; FinishRun then cleans up
        /// the active step and context.
        /// </summary>
        private void StopTutorial(bool complete, bool animateHudUnlocks = true)
        {
            cancellationRequested = true;

            if (runRoutine != null)
            {
                StopCoroutine(runRoutine);
            }

            runRoutine = null;
            if (complete)
            {
                TutorialProgressService.SetCompleted(tutorialId, true);
            }

            FinishRun(animateHudUnlocks);
        }


        /// <summary>
        /// Resets every per-run field and releases all gates under both owners along with the HUD
        /// lock. It also runs when no step or context is active, since each of those is
        /// null-checked.
        /// </summary>
        private void FinishRun(bool animateHudUnlocks = true)
        {
            activeStep?.Cleanup();
            activeStep = null;
            activeContext?.EndTutorial();
            activeContext = null;

            if (entryPrompt != null)
            {
                entryPrompt.StartRequested -= HandleStartTutorialRequested;
                entryPrompt.SkipRequested -= HandleSkipTutorialRequested;
                entryPrompt.Hide(true);
            }

            if (hud != null)
            {
                hud.SkipRequested -= SkipCurrentStep;
                hud.Hide(false);
            }

            GameplayActionGate.ClearMask(actionGateOwner);
            GameplayProgressionGate.SetBlocked(progressionGateOwner, false);
            GameplaySimulationGate.SetBlocked(progressionGateOwner, false);
            GameplayFertilizerGate.SetBlocked(progressionGateOwner, false);
            TutorialHudUnlockable.EndTutorialLock(this, animateHudUnlocks);
            running = false;
            cancellationRequested = false;
            skipRequested = false;
            currentStepSkipRequested = false;
            entryChoice = null;
            grantedDialogueFocusRewardAmounts.Clear();
            runRoutine = null;
        }

        /// <summary>
        /// Prefers the spawn point's character, then falls back to any active
        /// CharacterMovementInput in the scene.
        /// </summary>
        private GameObject ResolvePlayer()
        {
            if (spawnPoint != null && spawnPoint.SpawnedCharacter != null)
            {
                return spawnPoint.SpawnedCharacter;
            }

            CharacterMovementInput movement = FindObjectOfType<CharacterMovementInput>();
            return movement != null ? movement.gameObject : null;
        }

        /// <summary>
        /// Fills only references that are still missing, searching inactive objects as well.
        /// </summary>
        private void ResolveReferences()
        {
            if (spawnPoint == null)
                spawnPoint = FindObjectOfType<CharacterSpawnPoint>(true);

            if (hud == null)
                hud = FindObjectOfType<TutorialHudView>(true);

            if (entryPrompt == null)
                entryPrompt = FindObjectOfType<TutorialEntryPromptView>(true);

            if (steps == null || steps.Length == 0)
                steps = GetComponentsInChildren<TutorialStepBehaviour>(true);
        }

        /// <summary>
        /// Among the steps that are ready to interrupt, picks the highest InterruptPriority,
        /// excluding the current step and completed priority steps. Because the comparison is
        /// strict, ties go to the earlier array entry. Example: ready priorities 3, 7, 7 select the
        /// first 7.
        /// </summary>
        private TutorialStepBehaviour FindReadyPriorityInterruptStep(
            TutorialStepContext context,
            TutorialStepBehaviour currentStep,
            ISet<TutorialStepBehaviour> completedPrioritySteps)
        {
            if (steps == null)
            {
                return null;
            }

            TutorialStepBehaviour selected = null;
            int selectedPriority = int.MinValue;
            for (int i = 0; i < steps.Length; i++)
            {
                TutorialStepBehaviour candidate = steps[i];
                if (candidate == null ||
                    candidate == currentStep ||
                    !candidate.isActiveAndEnabled ||
                    completedPrioritySteps != null && completedPrioritySteps.Contains(candidate) ||
                    candidate is not ITutorialPriorityInterruptStep prioritized ||
                    !prioritized.ShouldInterrupt(context))
                {
                    continue;
                }

                if (selected == null || prioritized.InterruptPriority > selectedPriority)
                {
                    selected = candidate;
                    selectedPriority = prioritized.InterruptPriority;
                }
            }
            return selected;
        }

        private void DrawGmControls()
        {
            GUILayout.Label("ID: " + tutorialId);
            GUILayout.Label("触发日期: " + (triggerDay <= 0 ? "不限" : $"第 {triggerDay} 天"));
            if (activeStep != null)
            {
                GUILayout.Label("当前步骤: " + activeStep.name);
                GUILayout.Label($"当前步骤时间: {activeStep.TimeMode}");
            }
            GUILayout.Label("状态: " + (running ? "进行中" : (TutorialProgressService.IsCompleted(tutorialId) ? "已完成" : "未开始")));

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("重置并重播")) RestartTutorial();
            // GUI.enabled greys out the skip buttons when they cannot act, and is reset to true so
            // that later GM drawers stay interactive.
            GUI.enabled = CanSkipCurrentStep;
            if (GUILayout.Button("跳过当前步骤")) SkipCurrentStep();
            GUI.enabled = running;
            if (GUILayout.Button("跳过整套教程")) SkipTutorial();
            GUI.enabled = true;
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Keeps the inspector values in range and fills the steps array from child components when
        /// it is empty, just as ResolveReferences does at runtime.
        /// </summary>
        private void OnValidate()
        {
            tutorialId = string.IsNullOrWhiteSpace(tutorialId) ? "first_home_introduction" : tutorialId.Trim();
            triggerDay = Mathf.Max(0, triggerDay);
            startDelay = Mathf.Max(0f, startDelay);
            if (dialogueFocusRewards == null)
            {
                dialogueFocusRewards = new List<TutorialDialogueFocusReward>();
            }
            if (steps == null || steps.Length == 0)
                steps = GetComponentsInChildren<TutorialStepBehaviour>(true);
        }
    }
}
