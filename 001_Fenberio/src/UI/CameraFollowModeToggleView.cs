/*
 * Button that switches the camera between locked follow and free look. The shown state is read
 * from the static CameraFollow3D.IsFreeLook and refreshed from FreeLookChanged while the component
 * is enabled. Clicks are ignored when gameplay shortcuts are unavailable.
 */
using Fenberio.Exploration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Fenberio.UI
{
    /// <summary>
    /// 相机模式切换按钮：在锁定跟随与自由环绕之间切换。
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Camera Follow Mode Toggle View")]
    public sealed class CameraFollowModeToggleView : MonoBehaviour
    {
        [SerializeField] private Button toggleButton;
        [SerializeField] private Image background;
        [SerializeField] private TMP_Text label;
        [SerializeField] private Color lockedColor = new Color(0.18f, 0.16f, 0.12f, 0.94f);
        [SerializeField] private Color freeLookColor = new Color(0.95f, 0.78f, 0.2f, 1f);
        [SerializeField] private Color lockedLabelColor = new Color(0.97f, 0.94f, 0.84f, 1f);
        [SerializeField] private Color freeLookLabelColor = new Color(0.1f, 0.08f, 0.04f, 1f);

        public Button ToggleButton => toggleButton;

        public void Configure(Button button, Image buttonBackground, TMP_Text buttonLabel)
        {
            // Swaps the listener only while enabled; otherwise OnEnable and OnDisable manage it,
            // which avoids a double registration.
            if (isActiveAndEnabled) toggleButton?.onClick.RemoveListener(ToggleCameraMode);
            toggleButton = button;
            if (isActiveAndEnabled) toggleButton?.onClick.AddListener(ToggleCameraMode);
            background = buttonBackground;
            label = buttonLabel;
            Refresh();
        }

        private void OnEnable()
        {
            // The listener is wired here, and by Configure when it runs while the component is
            // enabled.
            toggleButton?.onClick.AddListener(ToggleCameraMode);
            // Paired with the unsubscribe in OnDisable.
            CameraFollow3D.FreeLookChanged += Refresh;
            Refresh();
        }

        private void OnDisable()
        {
            toggleButton?.onClick.RemoveListener(ToggleCameraMode);
            CameraFollow3D.FreeLookChanged -= Refresh;
        }

        /// <summary>
        /// Static and stateless. The label changes only through the FreeLookChanged event raised
        /// after the toggle, not here.
        /// </summary>
        private static void ToggleCameraMode()
        {
            if (!HudShortcutInput.CanUseGameplayShortcut) return;
            CameraFollow3D.ToggleFreeLook();
        }

        private void Refresh()
        {
            // Reads the shared static state, so every view of this kind shows the same mode.
            var freeLook = CameraFollow3D.IsFreeLook;
            if (background != null) background.color = freeLook ? freeLookColor : lockedColor;
            if (label != null)
            {
                label.text = freeLook ? "自由" : "锁定";
                label.color = freeLook ? freeLookLabelColor : lockedLabelColor;
            }
        }
    }
}
