using UnityEngine;
namespace Fenberio.World
{
    /// <summary>
    /// 玩家可在世界中交互的对象。
    /// </summary>
    public interface IWorldInteractable
    {
        /// <summary>
        /// Every query below takes the actor, so label, duration and permission may differ by who
        /// interacts.
        /// </summary>
        Transform InteractionTransform { get; }
        string GetInteractionLabel(GameObject actor);
        float GetInteractionDuration(GameObject actor);
        bool CanInteract(GameObject actor);
        /// <summary>
        /// Returns whether the interaction took place, separately from the CanInteract check.
        /// </summary>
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
}
