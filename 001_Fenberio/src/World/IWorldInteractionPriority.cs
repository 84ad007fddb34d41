/*
 * Interactables expose an integer interaction priority through this.
 */
namespace Fenberio.World
{
    /// <summary>
    /// 世界交互对象的优先级。
    /// </summary>
    public interface IWorldInteractionPriority
    {
        int InteractionPriority { get; }
    }
}
