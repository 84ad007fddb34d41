using Fenberio.Platform;
using UnityEngine;

namespace Fenberio.UI
{
    /// <summary>
    /// Deactivates its GameObject on mobile so desktop-only UI is never shown there.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Desktop Only Ui")]
    public sealed class DesktopOnlyUi : MonoBehaviour
    {
        /// <summary>
        /// Runs when the object first becomes active. On mobile it is switched off immediately
        /// after.
        /// </summary>
        private void Awake()
        {
            if (PlatformBootstrap.IsMobile)
            {
                gameObject.SetActive(false);
            }
        }
    }
}
