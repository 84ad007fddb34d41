/*
 * A ScriptableObject of global tuning values for UIShadowMovementController, loaded by Resources
 * path at runtime. Each property clamps its field again, so values that never passed through
 * OnValidate still stay in range. In the editor, OnValidate writes the same limits back into the
 * asset.
 */
using UnityEngine;

namespace Fenberio.UI
{
    /// <summary>
    /// Unity UI Shadow 的全局表现参数。
    /// 不绑定任何场景，通过 Resources/UI/UIShadowMovementSettings 运行时自动读取。
    /// </summary>
    [CreateAssetMenu(
        fileName = "UIShadowMovementSettings",
        menuName = "Fenberio/UI/UI Shadow Movement Settings")]
    public sealed class UIShadowMovementSettings : ScriptableObject
    {
        /// <summary>
        /// Relative to a Resources folder, without the file extension.
        /// </summary>
        public const string ResourcesPath = "UI/UIShadowMovementSettings";

        [Header("全局开关")]
        [SerializeField]
        [Tooltip("批量开启或关闭所有 Unity UI Shadow 的玩家移动反向偏移。关闭后会恢复各 Shadow 当前的基础偏移。")]
        private bool enablePlayerMovementOffset = true;

        [Header("移动响应")]
        [SerializeField]
        [Range(0f, 2f)]
        [Tooltip("动态偏移相对于 Shadow 基础 Effect Distance 长度的比例。0.5 表示偏移量为原偏移长度的一半。")]
        private float movementOffsetRatio = 0.5f;

        [SerializeField]
        [Min(0f)]
        [Tooltip("阴影方向跟随玩家移动、以及停下后回到基础位置的平滑速度。0 表示立即响应。")]
        private float directionResponse = 12f;

        [SerializeField]
        [Min(0f)]
        [Tooltip("玩家实际速度低于该值时视为停止移动。")]
        private float movementThreshold = 0.02f;

        [Header("动态查找")]
        [SerializeField]
        [Min(0.05f)]
        [Tooltip("重新查找运行时新增 UI Shadow 的时间间隔（秒）。")]
        private float shadowRefreshInterval = 0.5f;

        [SerializeField]
        [Min(0.05f)]
        [Tooltip("玩家尚未生成或重生后，重新查找玩家移动组件的时间间隔（秒）。")]
        private float playerRefreshInterval = 0.5f;

        public bool EnablePlayerMovementOffset => enablePlayerMovementOffset;
        /// <summary>
        /// Scales offset length relative to each shadow's base distance magnitude. For example, a
        /// ratio of 2 moves a shadow twice its base length.
        /// </summary>
        public float MovementOffsetRatio => Mathf.Max(0f, movementOffsetRatio);
        /// <summary>
        /// Rate used in the controller's 1 − e^(−rate·dt) blend. Zero snaps immediately.
        /// </summary>
        public float DirectionResponse => Mathf.Max(0f, directionResponse);
        public float MovementThreshold => Mathf.Max(0f, movementThreshold);
        /// <summary>
        /// The 0.05 s floor stops shadow rescans from running every frame.
        /// </summary>
        public float ShadowRefreshInterval => Mathf.Max(0.05f, shadowRefreshInterval);
        public float PlayerRefreshInterval => Mathf.Max(0.05f, playerRefreshInterval);

        /// <summary>供管理器使用的统一加载入口。资产应放入 Assets/Resources/UI/。</summary>
        public static UIShadowMovementSettings LoadDefault()
        {
            // Returns null if no asset exists at the path. The controller then keeps shadows at
            // their base distance and retries each frame.
            return Resources.Load<UIShadowMovementSettings>(ResourcesPath);
        }

        private void OnValidate()
        {
            movementOffsetRatio = Mathf.Max(0f, movementOffsetRatio);
            directionResponse = Mathf.Max(0f, directionResponse);
            movementThreshold = Mathf.Max(0f, movementThreshold);
            shadowRefreshInterval = Mathf.Max(0.05f, shadowRefreshInterval);
            playerRefreshInterval = Mathf.Max(0.05f, playerRefreshInterval);
        }
    }
}
