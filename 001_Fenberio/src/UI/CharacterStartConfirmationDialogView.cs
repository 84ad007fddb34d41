/*
 * Yes/no prompt shown before starting a game with a character name. Show puts the sanitized name
 * into the message, stores the confirm and cancel actions and activates the visual root. The
 * buttons call Confirm or Cancel, which hide the dialog and then run the matching action. Hide
 * also drops both stored actions, so a closed dialog never fires a stale callback.
 */
using System;
using Fenberio.Gameplay;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Fenberio.UI
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Character Start Confirmation Dialog View")]
    public sealed class CharacterStartConfirmationDialogView : MonoBehaviour
    {
        [Header("Authored UI")]
        [SerializeField]
        [Tooltip("二次确认界面的可见根节点。")]
        private GameObject visualRoot;

        [SerializeField]
        [Tooltip("显示“是否以角色名开始游戏”的文本。")]
        private TMP_Text messageLabel;

        [SerializeField]
        [Tooltip("确认并真正进入游戏的按钮。")]
        private Button confirmButton;

        [SerializeField]
        [Tooltip("取消二次确认并返回选角界面的按钮。")]
        private Button cancelButton;

        [Header("Text")]
        [SerializeField]
        [Tooltip("{0} 会替换为玩家输入的角色名。")]
        private string messageFormat = "是否以{0}开始游戏？";

        /// <summary>
        /// Actions for the current Show; Hide clears them.
        /// </summary>
        private Action confirmed;
        private Action cancelled;
        /// <summary>
        /// Prevents adding the button listeners twice, since both Awake and Show call
        /// BindListeners.
        /// </summary>
        private bool listenersBound;

        public bool IsOpen =>
            visualRoot != null &&
            visualRoot.activeSelf;

        public TMP_Text MessageLabel => messageLabel;

        public Button ConfirmButton => confirmButton;

        public Button CancelButton => cancelButton;

        private void Awake()
        {
            BindListeners();
            if (visualRoot != null)
            {
                visualRoot.SetActive(false);
            }
            ClearCallbacks();
        }

        private void OnDestroy()
        {
            // Removes the listeners this component added to the buttons.
            UnbindListeners();
            ClearCallbacks();
        }

        public void Show(
            string characterName,
            Action onConfirmed,
            Action onCancelled = null)
        {
            // Binding here as well lets the buttons work if Show runs before Awake; the guard
            // keeps each listener added once.
            BindListeners();
            confirmed = onConfirmed;
            // A later Show replaces the actions of an earlier one; the cancel action may be null,
            // in which case Cancel only hides.
            cancelled = onCancelled;

            // The name passes through LocalLeaderboardService.SanitizePlayerName before it is
            // displayed.
            string safeCharacterName =
                LocalLeaderboardService.SanitizePlayerName(characterName);
            if (messageLabel != null)
            {
                string format = string.IsNullOrWhiteSpace(messageFormat)
                    ? "是否以{0}开始游戏？"
                    : messageFormat;
                // messageFormat must be a valid composite format string: {0} receives the
                // sanitized name, and a blank format falls back to the built-in text.
                messageLabel.text = string.Format(format, safeCharacterName);
            }

            if (visualRoot != null)
            {
                visualRoot.SetActive(true);
            }
        }

        public void Hide()
        {
            if (visualRoot != null)
            {
                visualRoot.SetActive(false);
            }
            ClearCallbacks();
        }

        private void Confirm()
        {
            // The action is copied before Hide clears the field. It runs after the dialog has
            // closed, so it can call Show again without its new actions being wiped.
            Action callback = confirmed;
            Hide();
            callback?.Invoke();
        }

        private void Cancel()
        {
            Action callback = cancelled;
            Hide();
            callback?.Invoke();
        }

        private void BindListeners()
        {
            if (listenersBound)
            {
                return;
            }

            confirmButton?.onClick.AddListener(Confirm);
            cancelButton?.onClick.AddListener(Cancel);
            listenersBound = true;
        }

        private void UnbindListeners()
        {
            if (!listenersBound)
            {
                return;
            }

            confirmButton?.onClick.RemoveListener(Confirm);
            cancelButton?.onClick.RemoveListener(Cancel);
            listenersBound = false;
        }

        private void ClearCallbacks()
        {
            confirmed = null;
            cancelled = null;
        }
    }
}
