using UnityEngine;

namespace Fenberio.UI
{
    /// <summary>
    /// Lightweight component-level controls for a prefab occurrence's world hover. This
    /// toggle only suppresses the optional Status paragraph and leaves its title, values
    /// and plant specification in place. The formatter prefers this component before
    /// reading the bound item asset.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/World Hover Details Options")]
    public sealed class WorldHoverDetailsOptions : MonoBehaviour
    {
        /// <summary>
        /// Defaults to false, so adding this component hides Status even when the bound item opts
        /// in.
        /// </summary>
        [SerializeField]
        [Tooltip("控制这个地图对象的悬浮详情是否显示 Status 正文；标题、数值和植物词条不受影响。")]
        private bool showStatus;

        public bool ShowStatus => showStatus;
    }
}
