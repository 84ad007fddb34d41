/*
 * Tutorial steps implement this so they can be checked against a context and preempt the running
 * step.
 */
namespace Fenberio.Tutorials
{
    /// <summary>
    /// 可按优先级中断当前教程步骤的步骤。
    /// </summary>
    public interface ITutorialPriorityInterruptStep
    {
        int InterruptPriority { get; }
        bool ShouldInterrupt(TutorialStepContext context);
    }
}
