/*
 * HUD button that switches the world dashed grid on or off, and colours itself to match the grid's
 * visibility. Clicks and the optional shortcut key both call the static ToggleVisible. The grid's
 * static VisibilityChanged event drives restyling, so the button stays correct however the grid
 * was toggled.
 */
using Fenberio.Exploration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Fenberio.UI
{
    /// <summary>
    /// 全局显示／隐藏世界网格的 HUD 控制。这里仅负责按钮交互和状态样式。
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/World Grid Toggle View")]
    public sealed class WorldGridToggleView : MonoBehaviour
    {
        /// <summary>
        /// Active colours apply while the grid is visible, and inactive colours while it is hidden.
        /// </summary>
        [SerializeField] private Button toggleButton;
        [SerializeField] private Image background;
        [SerializeField] private TMP_Text label;
        [SerializeField] private Color inactiveColor = new Color(0.18f, 0.16f, 0.12f, 0.94f);
        [SerializeField] private Color activeColor = new Color(0.95f, 0.78f, 0.2f, 1f);
        [SerializeField] private Color inactiveLabelColor = new Color(0.97f, 0.94f, 0.84f, 1f);
        [SerializeField] private Color activeLabelColor = new Color(0.10f, 0.08f, 0.04f, 1f);
        [SerializeField, Tooltip("显示／隐藏世界虚线网格的快捷键；None 表示关闭快捷键。")]
        private KeyCode shortcutKey = KeyCode.None;

        public Button ToggleButton => toggleButton;
        public KeyCode ShortcutKey => shortcutKey;

        /// <summary>供运行时接线。</summary>
        public void Configure(Button button, Image buttonBackground, TMP_Text buttonLabel)
        {
            // Listeners are attached in OnEnable. A button passed here while enabled gets its
            // click listener here, moved from the previous button.
            if (isActiveAndEnabled)
                toggleButton?.onClick.RemoveListener(ToggleGrid);
            toggleButton = button;
            background = buttonBackground;
            label = buttonLabel;
            if (isActiveAndEnabled)
                toggleButton?.onClick.AddListener(ToggleGrid);
            // Restyles at once, so newly assigned visuals match the current grid state.
            Refresh(WorldDashedGridOverlay.IsVisible);
        }

        private void OnEnable()
        {
            toggleButton?.onClick.AddListener(ToggleGrid);
            // Subscribed while enabled and removed in OnDisable. Keeping these paired stops the
            // static event from calling a disabled or destroyed view.
            WorldDashedGridOverlay.VisibilityChanged += Refresh;
            Refresh(WorldDashedGridOverlay.IsVisible);
        }

        private void OnDisable()
        {
            toggleButton?.onClick.RemoveListener(ToggleGrid);
            WorldDashedGridOverlay.VisibilityChanged -= Refresh;
        }

        private void Update()
        {
            // The shortcut fires only if a key is set and pressed this frame, gameplay shortcuts
            // are allowed, the tutorial permits it, and the button exists and is interactable.
            if (shortcutKey == KeyCode.None ||
                !Input.GetKeyDown(shortcutKey) ||
                !HudShortcutInput.CanUseGameplayShortcut ||
                !Fenberio.Tutorials.TutorialHudUnlockable.AllowsShortcutFor(this) ||
                toggleButton == null ||
                !toggleButton.IsInteractable())
                return;

            // Invokes the button's click event, so every click listener runs just as for a real
            // click.
            toggleButton.onClick.Invoke();
        }

        /// <summary>
        /// A static method group, so the listener added and the one removed resolve to the same
        /// target.
        /// </summary>
        private static void ToggleGrid() => WorldDashedGridOverlay.ToggleVisible();

        private void Refresh(bool isVisible)
        {
            if (background != null)
                background.color = isVisible ? activeColor : inactiveColor;

            if (label != null)
            {
                // The text is reset on every refresh, and only the colours depend on visibility.
                label.text = "格";
                label.color = isVisible ? activeLabelColor : inactiveLabelColor;
            }
        }
    }
}
