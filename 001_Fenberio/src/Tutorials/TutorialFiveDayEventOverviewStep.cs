/*
 * Runs a tutorial step that shows the five-day event overview dialogue and succeeds once the
 * dialogue's minimum display time has passed. Run fills in a FiveDayCalendarView when none is
 * assigned, then opens the dialogue list (skippable according to allowSkip), waits frame by frame
 * while the minimum is pending, and marks success unless the context asked for cancellation. The
 * public properties expose the calendar target and the two minimum durations, which OnValidate
 * keeps non-negative.
 */
using System.Collections;
using Fenberio.Gameplay;
using Fenberio.UI;
using UnityEngine;

namespace Fenberio.Tutorials
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Tutorial/Steps/Five Day Event Overview")]
    public sealed class TutorialFiveDayEventOverviewStep : TutorialStepBehaviour
    {
        [SerializeField]
        private FiveDayCalendarView calendarTarget;
        [SerializeField]
        private MultiPlatformText title = new MultiPlatformText("未来五天的事件");
        [SerializeField]
        private MultiPlatformText body = new MultiPlatformText("左上角会显示包括今天在内的五天事件安排，方便你提前做好准备。游戏里还有许多事件等待你探索。");
        [SerializeField]
        private MultiPlatformText objective = new MultiPlatformText("查看左上角的五日事件预览");
        [SerializeField]
        private float minimumDisplayDuration = 5f;

        [SerializeField]
        private MultiPlatformText repaymentTitle = new MultiPlatformText("还款与提前还款");
        [SerializeField]
        private MultiPlatformText repaymentBody = new MultiPlatformText("小日历中的还款事件会标出还款日期和所需金币。到期时会自动还款，金币不足则本局失败；金币足够时，也可以展开还款事件并点击【提前还款】，不必等到到期。新手教学到这里就结束啦——接下来，正式开始游玩吧！");
        [SerializeField]
        private MultiPlatformText repaymentObjective = new MultiPlatformText("查看小日历中的还款事件；金币足够时可点击【提前还款】");
        [SerializeField]
        private float repaymentMinimumDisplayDuration = 5f;

        [SerializeField]
        private bool allowSkip = true;
        [SerializeField]
        private GameplayAction allowedActions =
            GameplayAction.Camera;

        public FiveDayCalendarView CalendarTarget => calendarTarget;
        public float MinimumDisplayDuration => minimumDisplayDuration;
        public float RepaymentMinimumDisplayDuration => repaymentMinimumDisplayDuration;

        protected override IEnumerator Run(TutorialStepContext context)
        {
            // A null context ends the coroutine at once, so the step is never marked as succeeded.
            if (context == null)
                yield break;

            // The true argument includes inactive objects, so a calendar that is hidden when the
            // step starts is still found; an inspector assignment is never overwritten.
            if (calendarTarget == null)
                calendarTarget =
                    FindObjectOfType<FiveDayCalendarView>(true);

            ShowDialogueList(context, allowSkip);
            // Yields one frame per check, keeping the step open until the current dialogue may
            // close.
            while (IsCurrentDialogueMinimumPending(context))
                yield return null;

            // A cancelled run falls out without MarkSucceeded.
            if (!context.IsCancellationRequested)
                MarkSucceeded();
        }

        public override void Cleanup()
        {
            base.Cleanup();
        }

        private void OnValidate()
        {
            // Negative inspector values are raised to 0, so -2 becomes 0 while 3.5 stays 3.5.
            minimumDisplayDuration = Mathf.Max(0f, minimumDisplayDuration);
            repaymentMinimumDisplayDuration =
                Mathf.Max(0f, repaymentMinimumDisplayDuration);
        }
    }
}
