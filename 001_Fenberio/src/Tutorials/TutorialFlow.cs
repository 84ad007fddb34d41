/*
 * Runs scripted tutorial steps in Unity. A per-run context turns a step's intent (allowed actions,
 * temporary interruption, dialogue targets, world pause) into calls on the shared action,
 * secondary-interaction, progression and simulation gates, keyed by two owner strings. The
 * abstract step behaviour forwards its derived Run coroutine and holds on success. It plays the
 * configured dialogue pages one at a time, moving camera or UI focus and waiting on a minimum
 * timer, text animation, target events or a left-click request. Execute calls BeginStep before
 * Run, ShowDialogueList starts the page coroutine, and StopDialogueSequence or Cleanup undoes
 * subscriptions, HUD state and owned focus.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Fenberio.Exploration;
using Fenberio.Gameplay;
using Fenberio.Inventory;
using Fenberio.UI;
using UnityEngine;

namespace Fenberio.Tutorials
{
    /// <summary>
    /// 步骤脚本运行时暴露的安全 API。它只表达意图，具体每步业务仍由各自脚本编排。
    /// </summary>
    public sealed class TutorialStepContext
    {
        /// <summary>
        /// With a null director, IsCancellationRequested is always true and
        /// GrantDialogueFocusRewards returns 0.
        /// </summary>
        private readonly TutorialDirector director;
        /// <summary>
        /// Last mask given to SetAllowedActions. It decides simulation pause (None pauses) and,
        /// when the flow switch is off, world progression. It is not reset between steps, so
        /// BeginStep carries it into the next step.
        /// </summary>
        private GameplayAction currentAllowedActions;
        /// <summary>
        /// Reset to false by BeginStep and EndTutorial. When the director pauses game time for the
        /// whole tutorial, true lets the world run again.
        /// </summary>
        private bool tutorialTemporarilyInterrupted;

        /// <summary>
        /// Each context starts with a fresh TutorialRunState, so run state lasts only as long as
        /// this context.
        /// </summary>
        internal TutorialStepContext(
            TutorialDirector owner,
            GameObject player,
            TutorialHudView hud,
            string actionGateOwner,
            string progressionGateOwner)
        {
            director = owner;
            Player = player;
            Hud = hud;
            ActionGateOwner = actionGateOwner;
            ProgressionGateOwner = progressionGateOwner;
            State = new TutorialRunState();
        }

        public GameObject Player { get; }
        public TutorialHudView Hud { get; }
        public string ActionGateOwner { get; }
        public string ProgressionGateOwner { get; }
        public TutorialRunState State { get; }

        /// <summary>
        /// A skip request for the current step also counts as cancellation, so every dialogue wait
        /// loop and the completion hold end on a skip as well.
        /// </summary>
        public bool IsCancellationRequested =>
            director == null || director.IsCancellationRequested || director.IsCurrentStepSkipRequested;

        /// <summary>
        /// Uses the plane resolved from the player's transform, falling back to the globally active
        /// plane when there is no player.
        /// </summary>
        public ExplorationMovementPlane MovementPlane => Player != null
            ? MovementPlaneUtility.Resolve(Player.transform)
            : MovementPlaneUtility.ActivePlane;

        public TutorialTimeMode EffectiveTimeMode => ShouldPauseWorldProgression
            ? TutorialTimeMode.PauseWorldProgression
            : TutorialTimeMode.Continue;

        public GameplayAction CurrentAllowedActions => currentAllowedActions;

        public bool IsTutorialTemporarilyInterrupted => tutorialTemporarilyInterrupted;

        /// <summary>
        /// Stores the mask first, because ApplyProgressionState reads currentAllowedActions to
        /// decide both pauses. Then it pushes the mask to the gates and shows the resulting time
        /// mode on the HUD.
        /// </summary>
        public void SetAllowedActions(GameplayAction actions)
        {
            currentAllowedActions = actions;
            if (Application.isPlaying)
                TutorialSecondaryInteractionGate.SetAllowedActions(ActionGateOwner, actions);
            // Any non-empty mask also gets Inventory; for example, Movement becomes
            // Movement|Inventory. None stays None, so a fully locked page also blocks the
            // inventory.
            GameplayActionGate.SetMask(
                ActionGateOwner,
                actions == GameplayAction.None ? GameplayAction.None : actions | GameplayAction.Inventory);
            ApplyProgressionState(presentOnHud: true);
        }

        /// <summary>
        /// Unlike SetSimulationPaused, this is not limited to play mode.
        /// </summary>
        public void SetWorldProgressionPaused(bool paused)
        {
            GameplayProgressionGate.SetBlocked(ProgressionGateOwner, paused);
        }

        /// <summary>
        /// Even with no change, the free-activity flag is re-sent to the secondary gate. Pause
        /// state is recomputed only on a real change, and the HUD is not told.
        /// </summary>
        public void SetTutorialTemporarilyInterrupted(bool interrupted)
        {
            if (tutorialTemporarilyInterrupted == interrupted)
            {
                if (Application.isPlaying)
                    TutorialSecondaryInteractionGate.SetFreeActivity(ActionGateOwner, interrupted);
                return;
            }

            tutorialTemporarilyInterrupted = interrupted;
            if (Application.isPlaying)
                TutorialSecondaryInteractionGate.SetFreeActivity(ActionGateOwner, interrupted);
            ApplyProgressionState(presentOnHud: false);
        }

        /// <summary>
        /// Does nothing outside play mode, so edit-time calls leave the secondary gate untouched.
        /// </summary>
        internal void SetDialogueTargetActive(
            bool hasTarget,
            TutorialDialogueTargetType targetType = TutorialDialogueTargetType.None)
        {
            if (!Application.isPlaying) return;
            TutorialSecondaryInteractionGate.SetDialogueTarget(
                ActionGateOwner,
                hasTarget,
                targetType);
        }

        internal int GrantDialogueFocusRewards(TutorialDialogueFocusType focusType)
        {
            return director == null ? 0 : director.GrantDialogueFocusRewards(Player, focusType);
        }

        /// <summary>
        /// Resets interruption and clears any dialogue target in the secondary gate. It keeps the
        /// previous allowed actions and recomputes pauses without presenting the time mode on the
        /// HUD.
        /// </summary>
        internal void BeginStep()
        {
            tutorialTemporarilyInterrupted = false;
            if (Application.isPlaying)
                TutorialSecondaryInteractionGate.SetState(
                    ActionGateOwner,
                    hasDialogueTarget: false,
                    freeActivity: false,
                    currentAllowedActions,
                    TutorialDialogueTargetType.None);
            ApplyProgressionState(presentOnHud: false);
        }

        /// <summary>
        /// Releases every gate this context's owners hold: secondary interaction, simulation and
        /// world progression.
        /// </summary>
        internal void EndTutorial()
        {
            tutorialTemporarilyInterrupted = false;
            TutorialSecondaryInteractionGate.Clear(ActionGateOwner);
            SetSimulationPaused(false);
            SetWorldProgressionPaused(false);
        }

        /// <summary>只有“完全暂停游戏”保留暂停模拟；各文本均不会修改 Time.timeScale。</summary>
        public static bool ShouldPauseSimulation(GameplayAction actions)
        {
            return actions == GameplayAction.None;
        }

        /// <summary>
        /// Reads the director's pause-while-active switch each time, so toggling it takes effect at
        /// the next ApplyProgressionState.
        /// </summary>
        private bool ShouldPauseWorldProgression => ResolveShouldPauseWorldProgression(
            director != null && director.PauseGameTimeWhileTutorialActive,
            tutorialTemporarilyInterrupted,
            currentAllowedActions);

        /// <summary>
        /// 流程开关开启时由教程运行状态全局统一计时；关闭时仍保留按 Text 的允许操作覆盖。
        /// </summary>
        public static bool ResolveShouldPauseWorldProgression(
            bool pauseWhileTutorialActive,
            bool temporarilyInterrupted,
            GameplayAction allowedActions)
        {
            // Switch on: paused unless interrupted. Switch off: paused only when Movement is
            // missing. For example, a Movement|Inventory mask keeps the world running, while
            // Inventory alone pauses it.
            return pauseWhileTutorialActive
                ? !temporarilyInterrupted
                : (allowedActions & GameplayAction.Movement) == GameplayAction.None;
        }

        /// <summary>
        /// Simulation is decided only by the None mask. World progression follows
        /// EffectiveTimeMode, so a None mask with the switch on pauses both.
        /// </summary>
        private void ApplyProgressionState(bool presentOnHud)
        {
            SetSimulationPaused(ShouldPauseSimulation(currentAllowedActions));
            TutorialTimeMode effective = EffectiveTimeMode;
            SetWorldProgressionPaused(effective == TutorialTimeMode.PauseWorldProgression);
            if (presentOnHud)
                Hud?.PresentTimeMode(effective);
        }

        /// <summary>
        /// Outside play mode the simulation gate is never touched, including by EndTutorial.
        /// </summary>
        private void SetSimulationPaused(bool paused)
        {
            if (!Application.isPlaying) return;
            GameplaySimulationGate.SetBlocked(ProgressionGateOwner, paused);
        }
    }

    /// <summary>
    /// Value type kept as a field and mutated in place. Copying it would split the timer state.
    /// </summary>
    public struct TutorialDialogueMinimumTimer
    {
        private float shownAt;
        private float minimumDuration;
        private bool active;

        /// <summary>
        /// Negative durations clamp to 0. A page shown with no HUD (isVisible false) is never
        /// pending.
        /// </summary>
        public void Begin(float currentTime, float duration, bool isVisible)
        {
            shownAt = currentTime;
            minimumDuration = Mathf.Max(0f, duration);
            active = isVisible;
        }

        /// <summary>
        /// Clears itself once the time has passed. For example, Begin(10, 1.5) is pending at 11.0
        /// and not at 11.5, and it stays inactive after that.
        /// </summary>
        public bool IsPending(float currentTime)
        {
            if (!active) return false;
            if (currentTime - shownAt < minimumDuration) return true;
            active = false;
            return false;
        }

        public void Clear()
        {
            active = false;
        }
    }

    /// <summary>
    /// 每个“步骤 GO”都挂一个该类的派生脚本。新增教程步骤时只需要新增派生类，
    /// 然后在对应步骤 GO 上配置集合 Text，并在场景 DataLibrary 的 Tutorial Director
    /// 中把该步骤的 Behaviour 列表顺序排好即可。
    /// </summary>
    public abstract class TutorialStepBehaviour : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("当流程未开启“教程进行时暂停游戏时间”时，运行时按当前 Text 是否允许 Movement 决定日期、昼夜和波次是否推进；流程开关开启时由教程运行／暂时中断状态统一控制。逐 Text 选择 None 仍会冻结玩家输入及植物／怪物 Tick，且不会修改 Time.timeScale。")]
        private TutorialTimeMode timeMode;
        [SerializeField]
        [Tooltip("左键下一条：可在画面任意位置点击；逐字播放时第一次左键只补全当前文本，再次左键请求翻页，最后一条也需要确认。自动下一条：文本播完且达到最小显示时间后自动翻页。")]
        private TutorialDialogueAdvanceMode dialogueAdvanceMode = TutorialDialogueAdvanceMode.LeftClick;
        /// <summary>
        /// Minimum-display timer for the page on screen, restarted by ShowDialogue and read by both
        /// the page loop and IsCurrentDialogueMinimumPending.
        /// </summary>
        private TutorialDialogueMinimumTimer currentDialogueTimer;
        /// <summary>
        /// Handle of the running PlayDialogueSequence, so StopDialogueSequence can stop it before a
        /// new batch or on cleanup.
        /// </summary>
        private Coroutine dialogueSequenceRoutine;
        private Coroutine dialogueFocusRetryRoutine;
        /// <summary>
        /// True from ShowDialogueList until the sequence finishes or is stopped, so derived steps
        /// see the whole sequence as pending, not just one page.
        /// </summary>
        private bool dialoguePresentationPending;
        private TutorialDialoguePage activeDialoguePage;
        /// <summary>
        /// Page whose target event is awaited. Only this page's MatchesTargetEvent can set
        /// activeDialogueTargetCompleted.
        /// </summary>
        private TutorialDialoguePage activeDialogueTargetPage;
        private bool activeDialogueTargetCompleted;
        private TutorialHudView dialogueHud;
        /// <summary>
        /// The focus context, camera and ownership flag record who received focus, so
        /// ClearOwnedDialogueFocus can undo exactly that.
        /// </summary>
        private TutorialStepContext dialogueFocusContext;
        private TutorialStepContext dialogueInteractionContext;
        private CameraFollow3D dialogueFocusCamera;
        private bool ownsDialogueFocus;
        /// <summary>
        /// Guards against adding the handler to the event bus twice when batches start back to
        /// back.
        /// </summary>
        private bool dialogueTargetEventsSubscribed;

        /// <summary>
        /// Derived steps must call MarkSucceeded to get the completion hold; otherwise Execute ends
        /// right after Run.
        /// </summary>
        protected abstract IEnumerator Run(TutorialStepContext context);

        public bool LastRunSucceeded { get; private set; }

        public TutorialTimeMode TimeMode => timeMode;

        /// <summary>步骤真正完成后保留完成反馈的时间；0 表示立即结束。</summary>
        [SerializeField]
        [Tooltip("步骤目标真正完成后，继续保留当前完成反馈的时间。跳过、取消或失败不会等待。")]
        private float objectiveCompletionHoldDuration = 2f;

        /// <summary>
        /// Negative inspector values act as 0, meaning no hold.
        /// </summary>
        public float ObjectiveCompletionHoldDuration => Mathf.Max(0f, objectiveCompletionHoldDuration);

        public TutorialDialogueAdvanceMode DialogueAdvanceMode => dialogueAdvanceMode;

        [SerializeField]
        [Tooltip("该步骤开始执行、显示第一条 Text 之前，按场景 GO 路径解锁挂有 TutorialHudUnlockable 的节点。例如 ExplorationHUD/GameplaySpeedControls。")]
        private List<string> stepStartHudUnlockPaths = new List<string>();
        /// <summary>
        /// Direct references kept hidden in the inspector and filled through
        /// ConfigureStepStartHudUnlocks; they unlock after the path list.
        /// </summary>
        [SerializeField, HideInInspector]
        private List<TutorialHudUnlockable> stepStartHudUnlocks = new List<TutorialHudUnlockable>();

        /// <summary>
        /// The null-coalescing assignment recreates the list if deserialization left it null, so
        /// callers never get null.
        /// </summary>
        public IReadOnlyList<string> StepStartHudUnlockPaths =>
            stepStartHudUnlockPaths ?? (stepStartHudUnlockPaths = new List<string>());

        public IReadOnlyList<TutorialHudUnlockable> StepStartHudUnlocks =>
            stepStartHudUnlocks ?? (stepStartHudUnlocks = new List<TutorialHudUnlockable>());

        public TutorialDialogueCollection DialogueCollection => dialogueCollection;

        [SerializeField] private TutorialDialogueCollection dialogueCollection = new TutorialDialogueCollection();

        protected TutorialDialoguePage ActiveDialogueTargetPage => activeDialogueTargetPage;
        protected TutorialDialoguePage ActiveDialoguePage => activeDialoguePage;

        private void SynchronizeDialogueInspectorState()
        {
            dialogueCollection?.PrepareInspector(dialogueAdvanceMode, null);
        }

        /// <summary>
        /// Order: reset success, stop any old dialogue and focus, unlock HUD before the first text,
        /// reset the context, let the HUD prepare, run the step, then hold if it succeeded.
        /// </summary>
        internal IEnumerator Execute(TutorialStepContext context)
        {
            LastRunSucceeded = false;
            StopDialogueSequence(clearFocus: true);
            currentDialogueTimer.Clear();
            UnlockConfiguredStepStartHudElements(true);
            context?.BeginStep();
            
            if (context?.Hud != null)
            {
                yield return context.Hud.PrepareForStep(context.EffectiveTimeMode);
            }

            // Run is stepped by hand and every yielded value is passed through, so nested waits in
            // the step still work. A null Run finishes at once.
            IEnumerator routine = Run(context);
            while (routine != null && routine.MoveNext())
                yield return routine.Current;

            // Skipped, cancelled or failed runs end without the completion hold.
            if (!LastRunSucceeded || context == null || context.IsCancellationRequested) yield break;

            float elapsed = 0f;
            float holdDuration = ObjectiveCompletionHoldDuration;
            // Uses unscaled time, so a changed Time.timeScale does not stretch the hold. A
            // 2-second hold ends on the first frame where the summed deltas reach 2, or earlier on
            // cancellation.
            while (elapsed < holdDuration && !context.IsCancellationRequested)
            {
                elapsed += Time.unscaledDeltaTime;
                yield return null;
            }
        }

        /// <summary>
        /// Copies the sequence into a new list; null gives an empty list.
        /// </summary>
        public void ConfigureStepStartHudUnlocks(IEnumerable<TutorialHudUnlockable> configuredUnlocks)
        {
            stepStartHudUnlocks = configuredUnlocks != null
                ? new List<TutorialHudUnlockable>(configuredUnlocks)
                : new List<TutorialHudUnlockable>();
        }

        public void ConfigureStepStartHudUnlockPaths(IEnumerable<string> configuredPaths)
        {
            stepStartHudUnlockPaths = configuredPaths != null
                ? new List<string>(configuredPaths)
                : new List<string>();
        }

        /// <summary>
        /// Unlocks by path first, then by direct reference.
        /// </summary>
        public void UnlockConfiguredStepStartHudElements(bool animate = true)
        {
            IReadOnlyList<string> paths = StepStartHudUnlockPaths;
            for (int i = 0; i < paths.Count; i++)
                TutorialHudUnlockable.UnlockByGameObjectPath(paths[i], animate);
            IReadOnlyList<TutorialHudUnlockable> configured = StepStartHudUnlocks;
            for (int i = 0; i < configured.Count; i++)
                TutorialHudUnlockable.UnlockConfiguredReference(configured[i], animate);
        }

        /// <summary>
        /// Clicking is enabled only in LeftClick mode. The timer starts only when a HUD exists, so
        /// without one no minimum time is enforced.
        /// </summary>
        protected void ShowDialogue(
            TutorialStepContext context,
            string title,
            string body,
            string objective,
            bool allowSkip,
            float minimumDisplayDuration,
            float promptScale,
            Vector2 promptOffset)
        {
            dialogueHud = context?.Hud;
            dialogueHud?.SetDialogueClickEnabled(
                dialogueAdvanceMode == TutorialDialogueAdvanceMode.LeftClick);
            dialogueHud?.Show(title, body, objective, allowSkip, promptScale, promptOffset);
            currentDialogueTimer.Begin(Time.unscaledTime, minimumDisplayDuration, dialogueHud != null);
        }

        /// <summary>
        /// Plays every page of the dialogue collection in order as one flat group, replacing any
        /// batch still running.
        /// </summary>
        protected void ShowDialogueList(
            TutorialStepContext context,
            bool allowSkip,
            Func<string, string> formatter = null)
        {
            // 新的一批对话开始前先恢复操作，确保“左键翻页”始终可用；
            // 当前页的允许操作会在播放协程中再立即应用。
            context?.SetTutorialTemporarilyInterrupted(false);
            // Focus is kept so the camera or UI highlight is not reset between consecutive
            // batches.
            StopDialogueSequence(clearFocus: false);
            dialogueInteractionContext = context;
            context?.SetDialogueTargetActive(false, TutorialDialogueTargetType.None);
            SubscribeDialogueTargetEvents();
            var flatPages = dialogueCollection?.Pages;
            // With no pages, it undoes the setup above and starts no coroutine.
            if (flatPages == null || flatPages.Count == 0)
            {
                currentDialogueTimer.Clear();
                context?.Hud?.SetDialogueAdvanceAvailable(false);
                context?.Hud?.SetDialogueClickEnabled(false);
                UnsubscribeDialogueTargetEvents();
                dialogueInteractionContext = null;
                return;
            }
            // Wraps the flat page list in a group so the page hooks always get a group argument.
            var compatibilityGroup = new TutorialDialogueGroup(
                "__flat_list__",
                "按配置顺序",
                null);
            compatibilityGroup.ReplacePages(flatPages);
            dialoguePresentationPending = true;
            activeDialogueTargetPage = null;
            activeDialogueTargetCompleted = false;
            dialogueSequenceRoutine = StartCoroutine(PlayDialogueSequence(context, compatibilityGroup, allowSkip, formatter));
        }

        /// <summary>
        /// Each page goes through up to three waits: presentation (timer, text animation, subclass
        /// hook), then its target event if it has one, then a click request in LeftClick mode. It
        /// stops early on cancellation.
        /// </summary>
        private IEnumerator PlayDialogueSequence(
            TutorialStepContext context,
            TutorialDialogueGroup group,
            bool allowSkip,
            Func<string, string> formatter)
        {
            for (int pageIndex = 0; pageIndex < group.Pages.Count; pageIndex++)
            {
                if (context == null || context.IsCancellationRequested) break;
                var page = group.Pages[pageIndex];
                // Null entries are skipped without touching HUD or gates.
                if (page == null) continue;

                activeDialoguePage = page;
                bool hasTargetPage = page.HasTarget;
                context.SetDialogueTargetActive(hasTargetPage, hasTargetPage ? page.TargetType : TutorialDialogueTargetType.None);
                activeDialogueTargetPage = hasTargetPage ? page : null;
                // A page that asks to open hybridization is already complete if that panel is
                // open.
                activeDialogueTargetCompleted = IsDialogueTargetAlreadyCompleted(page);
                dialoguePresentationPending = true;
                OnDialoguePagePreparing(context, group, page, pageIndex);
                DismissWorldDetailsAtDialogueStart(page);
                // The page's mask is applied before its text shows, so input matches the page from
                // its first frame.
                ApplyDialoguePageAllowedActions(context, page);
                ShowDialogue(
                    context,
                    Format(page.Title.GetText(), formatter),
                    Format(page.Body.GetText(), formatter),
                    Format(page.ResolveObjectiveText(), formatter),
                    allowSkip,
                    ResolvePageMinimumDisplayDuration(page.MinimumDisplayDuration),
                    page.PromptScale,
                    page.PromptOffset);
                page.UnlockConfiguredHudElements(true);
                // 文本框显现时发放奖励。
                context.GrantDialogueFocusRewards(page.Focus.FocusType);
                // A focus retry left from the previous page is cancelled before this page's focus
                // is applied.
                CancelDialogueFocusRetry();
                ApplyDialoguePageFocus(context, page);
                OnDialoguePageShown(context, group, page, pageIndex);

                // Click-to-advance applies only to pages without a target in LeftClick mode with a
                // HUD. Target pages advance on the event, and Automatic pages advance after the
                // presentation wait.
                bool advanceWhenComplete = !hasTargetPage
                    && dialogueAdvanceMode == TutorialDialogueAdvanceMode.LeftClick
                    && context.Hud != null;
                while ((currentDialogueTimer.IsPending(Time.unscaledTime)
                    || (context.Hud != null && context.Hud.IsTextAnimating)
                    || IsDialoguePagePresentationPending(context, group, page, pageIndex))
                    && !context.IsCancellationRequested)
                {
                    // Re-applied every frame, so if other code changed the context's mask during
                    // the wait, the page's mask is restored. Equal masks are skipped.
                    ApplyDialoguePageAllowedActions(context, page);
                    yield return null;
                }

                if (advanceWhenComplete && !context.IsCancellationRequested)
                    context.Hud.SetDialogueAdvanceAvailable(true);

                // The advance prompt is turned off while waiting for the target, which
                // ReportDialogueTargetCompleted sets through the event bus or a derived step.
                if (hasTargetPage && !context.IsCancellationRequested)
                {
                    context.Hud?.SetDialogueAdvanceAvailable(false);
                    while (!activeDialogueTargetCompleted && !context.IsCancellationRequested)
                    {
                        ApplyDialoguePageAllowedActions(context, page);
                        yield return null;
                    }
                }

                if (advanceWhenComplete && !context.IsCancellationRequested)
                {
                    // Waits until the HUD hands over a queued advance request, then hides the
                    // prompt before the next page.
                    while (!context.Hud.ConsumeDialogueAdvanceRequest()
                        && !context.IsCancellationRequested)
                    {
                        ApplyDialoguePageAllowedActions(context, page);
                        yield return null;
                    }
                    context.Hud.SetDialogueAdvanceAvailable(false);
                }
            }

            // Normal-end teardown mirrors StopDialogueSequence but does not unsubscribe from
            // events or clear focus, so the last page's focus stays until cleanup.
            context?.Hud?.SetDialogueAdvanceAvailable(false);
            context?.Hud?.SetDialogueClickEnabled(false);
            dialoguePresentationPending = false;
            dialogueSequenceRoutine = null;
            CancelDialogueFocusRetry();
            dialogueHud = null;
            activeDialoguePage = null;
            activeDialogueTargetPage = null;
            activeDialogueTargetCompleted = false;
            context?.SetDialogueTargetActive(false, TutorialDialogueTargetType.None);
            dialogueInteractionContext = null;
        }

        /// <summary>
        /// Null text becomes empty before it reaches the formatter, so formatters never receive
        /// null.
        /// </summary>
        private static string Format(string text, Func<string, string> formatter)
        {
            return formatter == null ? text ?? string.Empty : formatter(text ?? string.Empty);
        }

        private static void ApplyDialoguePageAllowedActions(TutorialStepContext context, TutorialDialoguePage page)
        {
            // Skipped when the mask is unchanged, so the gates and HUD time-mode display are not
            // re-sent every frame.
            if (context == null || page == null || context.CurrentAllowedActions == page.AllowedActions)
                return;
            context.SetAllowedActions(page.AllowedActions);
        }

        private static void DismissWorldDetailsAtDialogueStart(TutorialDialoguePage page)
        {
            if (page == null || !page.DismissWorldDetailsAtDialogueStart)
                return;

            // 图块／作物／交互建筑可能正在显示鼠标悬浮 tooltip。脚本化教程文本应成为
            // 当前唯一的世界对象信息，避免两张彼此独立的文字卡同时竞争画面。
            UnityEngine.Object.FindObjectOfType<WorldHoverDetailsView>(true)?.ClearCurrentWorldDetails();
        }

        /// <summary>
        /// Minimum time applies only in Automatic mode; for example, a configured 3 seconds in
        /// LeftClick mode gives 0.
        /// </summary>
        private float ResolvePageMinimumDisplayDuration(float configuredDuration)
        {
            if (dialogueAdvanceMode != TutorialDialogueAdvanceMode.Automatic)
                return 0f;
            return Mathf.Max(0f, configuredDuration);
        }

        private static bool IsDialogueTargetAlreadyCompleted(TutorialDialoguePage page)
        {
            return page != null
                && page.TargetType == TutorialDialogueTargetType.OpenHybridization
                && HomeManagementPanel.IsOpen;
        }

        /// <summary>
        /// Stops the coroutine before resetting fields, so it cannot write state after the reset.
        /// Focus is cleared only when asked.
        /// </summary>
        private void StopDialogueSequence(bool clearFocus)
        {
            if (dialogueSequenceRoutine != null)
                StopCoroutine(dialogueSequenceRoutine);
            dialogueHud?.SetDialogueAdvanceAvailable(false);
            dialogueHud?.SetDialogueClickEnabled(false);
            dialogueHud = null;
            dialogueSequenceRoutine = null;
            CancelDialogueFocusRetry();
            dialoguePresentationPending = false;
            activeDialoguePage = null;
            activeDialogueTargetPage = null;
            activeDialogueTargetCompleted = false;
            dialogueInteractionContext?.SetDialogueTargetActive(false, TutorialDialogueTargetType.None);
            dialogueInteractionContext = null;
            UnsubscribeDialogueTargetEvents();
            if (clearFocus) ClearOwnedDialogueFocus();
        }

        private void SubscribeDialogueTargetEvents()
        {
            if (dialogueTargetEventsSubscribed) return;
            TutorialDialogueTargetEventBus.TargetCompleted += HandleDialogueTargetEvent;
            dialogueTargetEventsSubscribed = true;
        }

        private void UnsubscribeDialogueTargetEvents()
        {
            if (!dialogueTargetEventsSubscribed) return;
            TutorialDialogueTargetEventBus.TargetCompleted -= HandleDialogueTargetEvent;
            dialogueTargetEventsSubscribed = false;
        }

        private void HandleDialogueTargetEvent(
            TutorialDialogueTargetType targetType,
            Transform targetObject,
            ItemDefinition targetItem)
        {
            ReportDialogueTargetCompleted(targetType, targetObject, targetItem);
        }

        /// <summary>
        /// Events for other targets, or arriving when no target page is active, are ignored.
        /// Derived steps can call this directly for targets the event bus does not raise.
        /// </summary>
        protected void ReportDialogueTargetCompleted(
            TutorialDialogueTargetType targetType,
            Transform targetObject = null,
            ItemDefinition targetItem = null)
        {
            if (activeDialogueTargetPage == null
                || !activeDialogueTargetPage.MatchesTargetEvent(targetType, targetObject, targetItem))
            {
                return;
            }
            activeDialogueTargetCompleted = true;
        }

        /// <summary>
        /// Reset clears UI and camera focus and drops ownership. UI types (static or dynamic)
        /// highlight RectTransforms. Any other type moves the camera to a world target. The 0.8
        /// passed to the camera is the same for setting and clearing.
        /// </summary>
        private void ApplyDialoguePageFocus(TutorialStepContext context, TutorialDialoguePage page)
        {
            TutorialDialogueFocusConfiguration focus = page?.Focus;
            if (focus == null || focus.FocusType == TutorialDialogueFocusType.None)
                return;

            CameraFollow3D cameraFollow = UnityEngine.Object.FindObjectOfType<CameraFollow3D>(true);
            if (focus.FocusType == TutorialDialogueFocusType.Reset)
            {
                context?.Hud?.ClearUiFocus();
                cameraFollow?.ClearFocusTarget(0.8f);
                dialogueFocusContext = null;
                dialogueFocusCamera = null;
                ownsDialogueFocus = false;
                return;
            }

            bool dynamicUi = TutorialDialogueDynamicFocusResolver.HandlesUi(focus.FocusType);
            if (focus.FocusType == TutorialDialogueFocusType.Ui || dynamicUi)
            {
                IReadOnlyList<RectTransform> uiTargets = dynamicUi
                    ? TutorialDialogueDynamicFocusResolver.Resolve(focus.FocusType, context, this, page)
                    : focus.ResolveUiTargets();
                // An empty dynamic result retries for the page still on screen. An empty static
                // one only logs, leaving earlier focus in place.
                if (uiTargets.Count == 0)
                {
                    if (dynamicUi && activeDialoguePage == page)
                    {
                        dialogueFocusRetryRoutine = StartCoroutine(
                            RetryDynamicDialoguePageFocus(context, page, focus.FocusType));
                    }
                    else
                    {
                        Debug.LogWarning(dynamicUi
                            ? $"[Tutorial] 动态 UI 聚焦目标未找到：类型={focus.FocusType}."
                            : $"[Tutorial] UI 对话聚焦目标均未找到："
                                + $"GO='{focus.TargetName}'，附加目标={focus.AdditionalUiTargets.Count}.", this);
                    }
                    return;
                }
                // Records ownership so a later stop with clearFocus can undo this highlight.
                dialogueFocusContext = context;
                dialogueFocusCamera = cameraFollow;
                ownsDialogueFocus = true;
                context?.Hud?.ShowUiFocus(
                    uiTargets,
                    dynamicUi
                        ? TutorialDialogueDynamicFocusResolver.ResolveHighContrastTextTargets(focus.FocusType)
                        : null);
                return;
            }

            bool dynamicWorld = TutorialDialogueDynamicFocusResolver.HandlesWorld(focus.FocusType);
            Transform worldTarget = dynamicWorld
                ? TutorialDialogueDynamicFocusResolver.ResolveWorld(focus.FocusType, this)
                : focus.ResolveTarget();
            if (worldTarget == null)
            {
                Debug.LogWarning(dynamicWorld
                    ? $"[Tutorial] 动态世界聚焦目标未找到：类型={focus.FocusType}."
                    : $"[Tutorial] 对话聚焦目标未找到：类型={focus.FocusType}，GO='{focus.TargetName}'.", this);
                return;
            }

            dialogueFocusContext = context;
            dialogueFocusCamera = cameraFollow;
            ownsDialogueFocus = true;
            // UI focus is cleared before the camera moves, so the two kinds of focus never show
            // together.
            context?.Hud?.ClearUiFocus();
            cameraFollow?.SetFocusTarget(worldTarget, 0.8f);
        }

        /// <summary>
        /// Polls the dynamic resolver once per frame for up to 2 real-time seconds. It gives up
        /// early if the page changes or cancellation is requested.
        /// </summary>
        private IEnumerator RetryDynamicDialoguePageFocus(
            TutorialStepContext context,
            TutorialDialoguePage page,
            TutorialDialogueFocusType focusType)
        {
            float deadline = Time.realtimeSinceStartup + 2f;
            while (activeDialoguePage == page
                && context != null
                && !context.IsCancellationRequested
                && Time.realtimeSinceStartup < deadline)
            {
                // Yields first, so the first new lookup happens on the next frame, after the
                // failed attempt in ApplyDialoguePageFocus.
                yield return null;
                IReadOnlyList<RectTransform> uiTargets =
                    TutorialDialogueDynamicFocusResolver.Resolve(focusType, context, this, page);
                if (uiTargets.Count == 0) continue;

                dialogueFocusContext = context;
                dialogueFocusCamera = UnityEngine.Object.FindObjectOfType<CameraFollow3D>(true);
                ownsDialogueFocus = true;
                context.Hud?.ShowUiFocus(
                    uiTargets,
                    TutorialDialogueDynamicFocusResolver.ResolveHighContrastTextTargets(focusType));
                dialogueFocusRetryRoutine = null;
                yield break;
            }

            // Warns only if the timeout ran out while the same page was still active.
            dialogueFocusRetryRoutine = null;
            if (activeDialoguePage == page
                && context != null
                && !context.IsCancellationRequested)
            {
                Debug.LogWarning($"[Tutorial] 动态 UI 聚焦目标在等待 {2f:0.#} 秒后仍未找到：类型={focusType}.", this);
            }
        }

        private void CancelDialogueFocusRetry()
        {
            if (dialogueFocusRetryRoutine == null) return;
            StopCoroutine(dialogueFocusRetryRoutine);
            dialogueFocusRetryRoutine = null;
        }

        /// <summary>
        /// Does nothing unless this behaviour set the focus, so a Reset page or a failed lookup
        /// leaves others' focus alone.
        /// </summary>
        private void ClearOwnedDialogueFocus()
        {
            if (!ownsDialogueFocus) return;
            dialogueFocusContext?.Hud?.ClearUiFocus();
            dialogueFocusCamera?.ClearFocusTarget(0.8f);
            dialogueFocusContext = null;
            dialogueFocusCamera = null;
            ownsDialogueFocus = false;
        }

        /// <summary>
        /// Lets derived steps wait on the dialogue. On cancellation it clears the timer and reports
        /// not pending, so their loops stop.
        /// </summary>
        protected bool IsCurrentDialogueMinimumPending(TutorialStepContext context)
        {
            if (context == null || context.IsCancellationRequested)
            {
                currentDialogueTimer.Clear();
                return false;
            }
            bool timerPending = currentDialogueTimer.IsPending(Time.unscaledTime);
            bool textAnimating = context.Hud != null && context.Hud.IsTextAnimating;
            return dialoguePresentationPending || timerPending || textAnimating;
        }

        protected void MarkSucceeded()
        {
            LastRunSucceeded = true;
        }

        /// <summary>
        /// Hook called before a page's gates and text are applied; the base does nothing.
        /// </summary>
        protected virtual void OnDialoguePagePreparing(
            TutorialStepContext context,
            TutorialDialogueGroup group,
            TutorialDialoguePage page,
            int pageIndex)
        {
        }

        protected virtual void OnDialoguePageShown(
            TutorialStepContext context,
            TutorialDialogueGroup group,
            TutorialDialoguePage page,
            int pageIndex)
        {
        }

        /// <summary>
        /// Return true to hold the page in its presentation wait past the timer and text animation.
        /// </summary>
        protected virtual bool IsDialoguePagePresentationPending(
            TutorialStepContext context,
            TutorialDialogueGroup group,
            TutorialDialoguePage page,
            int pageIndex)
        {
            return false;
        }

        /// <summary>
        /// Stops dialogue and clears owned focus. Derived overrides should call the base to keep
        /// that teardown.
        /// </summary>
        public virtual void Cleanup()
        {
            StopDialogueSequence(clearFocus: true);
        }

        protected TutorialStepBehaviour()
        {
        }

    }

    /// <summary>
    /// Immutable pair: whether a hybrid slider selection comes from parent A, and which plant part
    /// kind it picks.
    /// </summary>
    public readonly struct TutorialConfiguredHybridSliderSelection
    {
        public TutorialConfiguredHybridSliderSelection(bool fromParentA, Fenberio.Farming.Hybridization.PlantHybridPartKind kind)
        {
            FromParentA = fromParentA;
            Kind = kind;
        }

        public bool FromParentA { get; }
        public Fenberio.Farming.Hybridization.PlantHybridPartKind Kind { get; }
    }
}
