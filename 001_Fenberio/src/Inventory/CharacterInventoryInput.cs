/*
 * Polls the keyboard each frame to select hotbar slots on the linked CharacterInventory: number
 * keys pick slots and a separate key jumps to the first weapon. Input is ignored until the hotbar
 * HUD's tutorial unlock allows shortcuts and either the gameplay gate or the active tutorial's
 * permitted action allows inventory selection.
 */
using UnityEngine;
using Fenberio.Exploration;
using Fenberio.Gameplay;
using Fenberio.UI;
using Fenberio.Tutorials;

namespace Fenberio.Inventory
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Character/Character Inventory Input")]
    public sealed class CharacterInventoryInput : MonoBehaviour,ICharacterControl
    {
        [SerializeField]
        private KeyCode firstSlotKey = KeyCode.Alpha1;

        [SerializeField]
        [Range(1,10)]
        private int slotKeyCount = 10;

        [SerializeField]
        private KeyCode selectFirstWeaponKey = KeyCode.Space;

        [SerializeField]
        [Tooltip("对应快捷栏 TutorialHudUnlockable 的场景 GO 路径；未找到该 HUD 的场景不阻止输入。")]
        private string requiredHudUnlockPath = "ExplorationHUD/Hotbar";

        [SerializeField]
        private CharacterInventory inventory;

        /// <summary>Configured quick-select key for the first armed hotbar slot; None disables it.</summary>
        public KeyCode SelectFirstWeaponKey => selectFirstWeaponKey;

        private void Awake()
        {
            ResolveReferences();
        }

        private void Update()
        {
            // Both gates are checked before any key is read, so a locked HUD blocks every key
            // handled here.
            if(inventory == null || !TutorialHudUnlockable.AllowsShortcutByGameObjectPath(requiredHudUnlockPath))
            {
                return;
            }

            if(!AllowsHotbarSelection())
            {
                return;
            }

            // The weapon key is skipped when the HUD or the camera lock shortcut already claimed
            // it this frame; the slot keys below run after it, so a slot key pressed in the same
            // frame decides the final selection.
            if(selectFirstWeaponKey != KeyCode.None && Input.GetKeyDown(selectFirstWeaponKey)
                && !HudShortcutInput.WasConsumedThisFrame(selectFirstWeaponKey)
                && !CameraFollow3D.ShouldConsumePlayerLockShortcut(selectFirstWeaponKey))
            {
                inventory.TrySelectFirstWeapon();
            }

            for(int slot = 0;slot < slotKeyCount;slot++)
            {
                KeyCode key = ResolveSlotKey(slot);
                if(key != KeyCode.None && Input.GetKeyDown(key))
                {
                    inventory.SelectSlot(slot);
                }
            }
        }

        /// <summary>Keyboard slot selection is field-only, except for an active tutorial's exact permitted action.</summary>
        private static bool AllowsHotbarSelection()
        {
            bool normallyAllowed = GameplayActionGate.Allows(GameplayAction.Inventory);
            if(normallyAllowed)
            {
                return true;
            }

            // Only reached when the normal gate refused, so the tutorial state decides alone.
            return ResolveHotbarSelectionPermission(
                normallyAllowed,
                TutorialSecondaryInteractionGate.IsTutorialActive,
                TutorialSecondaryInteractionGate.AllowsConfiguredHotbarSelection);
        }

        public static bool ResolveHotbarSelectionPermission(
            bool normallyAllowed,
            bool tutorialActive,
            bool tutorialConfiguredActionAllowed)
        {
            // Pure rule: a tutorial grants selection only when it is active and its configured
            // action allows it.
            return normallyAllowed || (tutorialActive && tutorialConfiguredActionAllowed);
        }

        private void OnValidate()
        {
            slotKeyCount = Mathf.Clamp(slotKeyCount,1,10);
            ResolveReferences();
        }

        public KeyCode ResolveSlotKey(int slotIndex)
        {
            if(slotIndex < 0 || slotIndex >= 10)
            {
                return KeyCode.None;
            }
            // The tenth slot maps to Alpha0; the others offset from firstSlotKey, so with the
            // default Alpha1 slot 2 gives Alpha3. Indexes outside 0..9 give None, which Update
            // skips.
            return slotIndex == 9 ? KeyCode.Alpha0 : firstSlotKey + slotIndex;
        }

        public void Configure(CharacterInventory target)
        {
            inventory = target;
        }

        private void ResolveReferences()
        {
            if(inventory == null)
            {
                // Falls back to a CharacterInventory on the same GameObject only when none is
                // assigned, so a reference set by Configure or the inspector is kept.
                inventory = GetComponent<CharacterInventory>();
            }
        }
    }
}
