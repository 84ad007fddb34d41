/*
 * Button and keyboard shortcut for the shared AutomaticWateringMode flag. Clicks and the shortcut
 * both end in RequestToggle. Turning the mode off always succeeds. Turning it on is refused when
 * the inventory holds no water and every hotbar slot is filled, and a speech bubble is shown
 * instead. The colours and label follow the static Changed event while the component is enabled.
 */
using Fenberio.Exploration;
using Fenberio.Inventory;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Fenberio.UI
{
    /// <summary>
    /// 手动／自动浇灌模式切换按钮。
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Automatic Watering Mode Toggle View")]
    public sealed class AutomaticWateringModeToggleView : MonoBehaviour
    {
        /// <summary>
        /// KeyCode.None turns the shortcut off.
        /// </summary>
        [SerializeField, Tooltip("切换手动／自动浇灌模式的快捷键。")] private KeyCode shortcutKey = KeyCode.Tab;
        [SerializeField] private Button toggleButton;
        [SerializeField] private Image background;
        [SerializeField] private TMP_Text label;
        [SerializeField] private Color manualColor = new Color(0.18f, 0.16f, 0.12f, 0.94f);
        [SerializeField] private Color automaticColor = new Color(0.95f, 0.78f, 0.2f, 1f);
        [SerializeField] private Color manualLabelColor = new Color(0.97f, 0.94f, 0.84f, 1f);
        [SerializeField] private Color automaticLabelColor = new Color(0.1f, 0.08f, 0.04f, 1f);

        public Button ToggleButton => toggleButton;
        public KeyCode ShortcutKey => shortcutKey;

        public void Configure(Button button, Image buttonBackground, TMP_Text buttonLabel)
        {
            // The listener is swapped here only while enabled; otherwise OnEnable and OnDisable
            // own it, which keeps it from being added twice.
            if (isActiveAndEnabled) toggleButton?.onClick.RemoveListener(RequestToggle);
            toggleButton = button;
            if (isActiveAndEnabled) toggleButton?.onClick.AddListener(RequestToggle);
            background = buttonBackground;
            label = buttonLabel;
            // Refreshes even while disabled, so the new visuals are correct before the first
            // enable.
            Refresh(AutomaticWateringMode.IsAutomatic);
        }

        private void OnEnable()
        {
            // The listener is wired here, and by Configure when it runs while the component is
            // enabled.
            toggleButton?.onClick.AddListener(RequestToggle);
            // Paired with the unsubscribe in OnDisable so a disabled view ignores mode changes.
            AutomaticWateringMode.Changed += Refresh;
            Refresh(AutomaticWateringMode.IsAutomatic);
        }

        private void OnDisable()
        {
            toggleButton?.onClick.RemoveListener(RequestToggle);
            AutomaticWateringMode.Changed -= Refresh;
        }

        private void Update()
        {
            // The shortcut passes through the gameplay-shortcut gate, the tutorial gate and the
            // button's interactability. It then invokes onClick, which runs the same path as a
            // real click, including any other listeners.
            if (shortcutKey == KeyCode.None || !Input.GetKeyDown(shortcutKey)) return;
            if (!HudShortcutInput.CanUseGameplayShortcut) return;
            if (!Tutorials.TutorialHudUnlockable.AllowsShortcutFor(this)) return;
            if (toggleButton == null || !toggleButton.IsInteractable()) return;
            toggleButton.onClick.Invoke();
        }

        /// <summary>开启自动浇灌前先确认玩家能立刻补水。</summary>
        public void RequestToggle()
        {
            // Switching back to manual needs no checks.
            if (AutomaticWateringMode.IsAutomatic)
            {
                AutomaticWateringMode.SetAutomatic(false);
                return;
            }

            // Uses the first inventory found in the scene. If none exists, the check below returns
            // false and automatic mode is enabled.
            var inventory = FindObjectOfType<CharacterInventory>();
            if (IsInventoryFullWithoutWater(inventory))
            {
                var bubble = inventory != null ? inventory.GetComponent<PlayerInteractionSpeechBubble>() : null;
                // Falls back to any speech bubble in the scene when the inventory object has none.
                // If no bubble exists, the refusal is silent.
                if (bubble == null) bubble = FindObjectOfType<PlayerInteractionSpeechBubble>();
                bubble?.ShowAutomaticWateringInventoryFullMessage();
                return;
            }

            AutomaticWateringMode.SetAutomatic(true);
        }

        /// <summary>
        /// True only when the inventory and hotbar exist, no water is held, and every slot holds a
        /// non-empty stack. A hotbar with zero slots and no water also yields true, because the
        /// loop never runs.
        /// </summary>
        public static bool IsInventoryFullWithoutWater(CharacterInventory inventory)
        {
            if (inventory == null || inventory.CountByKind(ItemKind.Water) > 0) return false;
            var hotbar = inventory.Hotbar;
            if (hotbar == null) return false;
            for (var i = 0; i < hotbar.SlotCount; i++)
            {
                var stack = hotbar.GetSlot(i);
                if (stack == null || stack.IsEmpty) return false;
            }

            return true;
        }

        private void Refresh(bool automatic)
        {
            if (background != null) background.color = automatic ? automaticColor : manualColor;
            if (label != null)
            {
                // The label and colours come only from the flag passed in, which is the state
                // broadcast by Changed.
                label.text = automatic ? "自动" : "手动";
                label.color = automatic ? automaticLabelColor : manualLabelColor;
            }
        }
    }
}
