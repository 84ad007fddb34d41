/*
 * Contracts for world objects the player interacts with. The core interface passes the acting
 * GameObject to each call for the label, the duration, the availability check and the interaction
 * itself. Derived interfaces add hand pickup and continuous repeated use. Separate interfaces add
 * selection feedback and, through empty marker interfaces, unscaled timing and pivot-based
 * indicators. A marker changes behaviour only by being implemented.
 */
using UnityEngine;
namespace Fenberio.World
{
    /// <summary>
    /// 玩家可在世界中交互的对象。
    /// </summary>
    public interface IWorldInteractable
    {
        Transform InteractionTransform { get; }
        string GetInteractionLabel(GameObject actor);
        float GetInteractionDuration(GameObject actor);
        bool CanInteract(GameObject actor);
        bool Interact(GameObject actor);
    }
    /// <summary>
    /// 可徒手拾取的交互对象。
    /// </summary>
    public interface IHandPickupInteractable : IWorldInteractable
    {
        Transform PickupTransform { get; }
    }
    /// <summary>
    /// 交互选中状态变化时的反馈。
    /// </summary>
    public interface IWorldInteractionSelectionFeedback
    {
        void SetInteractionSelected(bool selected);
    }
    /// <summary>
    /// 按住交互键可持续重复交互的对象（如取水）。
    /// </summary>
    public interface IContinuousWorldInteractable : IWorldInteractable
    {
    }
    /// <summary>
    /// Time.timeScale 为 0 或减速时交互进度仍按真实时间推进的对象。
    /// </summary>
    public interface IUnscaledWorldInteraction
    {
    }
    /// <summary>
    /// 交互指示点取对象轴心（而非最近交互点）的对象。
    /// </summary>
    public interface IWorldInteractionPivotIndicator
    {
    }
}
