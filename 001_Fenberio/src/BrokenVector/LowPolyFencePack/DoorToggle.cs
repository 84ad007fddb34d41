/*
 * Forwards each mouse click on this object's collider to the sibling DoorController's ToggleDoor,
 * caching that component once in Awake.
 */
using UnityEngine;
using BrokenVector.LowPolyFencePack;
/// <summary>
/// 绑定在门 GameObject 上，监听鼠标点击事件。
/// 点击时直接调用 DoorController 的 ToggleDoor()。
/// 需要门对象上有碰撞体（Collider）才能接收点击。
/// </summary>
namespace BrokenVector.LowPolyFencePack {
    [RequireComponent(typeof(DoorController))]
    public class DoorToggle : MonoBehaviour
    {
        private DoorController doorController;

        void Awake()
        {
            // RequireComponent makes sure this lookup finds a controller on the same object.
            doorController = GetComponent<DoorController>();
        }

        void OnMouseDown()
        {
            doorController.ToggleDoor();
        }
    }
}
