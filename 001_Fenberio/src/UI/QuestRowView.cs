/*
 * Shows one quest entry on a board. Bind fills in the title, the description, the progress count
 * and an action caption that depends on the quest state. A button click sends the bound definition
 * back to the board view given to Bind. Clicks do nothing until Bind has run, because the owner
 * starts out null.
 */
using Fenberio.Events;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Fenberio.UI
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Quest Row View")]
    public sealed class QuestRowView : MonoBehaviour
    {
        [SerializeField] private TMP_Text titleLabel;
        [SerializeField] private TMP_Text descriptionLabel;
        [SerializeField] private TMP_Text progressLabel;
        [SerializeField] private Button actionButton;
        [SerializeField] private TMP_Text actionLabel;

        private QuestBoardView owner;
        private QuestDefinition definition;

        private void Awake()
        {
            // The listener is added once for the component's lifetime. Bind only swaps the owner
            // and definition that the listener forwards, so rebinding never stacks handlers.
            actionButton?.onClick.AddListener(HandleAction);
        }

        public void Bind(QuestBoardView view, QuestProgress progress)
        {
            owner = view;
            definition = progress?.Definition;
            // A null progress also gives a null definition, so the row hides and every later use
            // of progress is skipped.
            gameObject.SetActive(definition != null);
            if (definition == null) return;

            if (titleLabel != null) titleLabel.text = definition.DisplayName;
            if (descriptionLabel != null) descriptionLabel.text = definition.Description;
            if (progressLabel != null) progressLabel.text = $"{progress.Progress}/{definition.RequiredAmount}";

            string text = progress.State switch
            {
                QuestState.Available => "接受",
                QuestState.ReadyToClaim => "领取",
                QuestState.Completed => "已完成",
                QuestState.Expired => "已过期",
                _ => "进行中"
            };
            if (actionLabel != null) actionLabel.text = text;
            if (actionButton != null)
            {
                // Only Available and ReadyToClaim rows are clickable. Every other state shows its
                // caption with the button disabled.
                actionButton.interactable = progress.State == QuestState.Available ||
                                            progress.State == QuestState.ReadyToClaim;
            }
        }

        private void HandleAction()
        {
            owner?.PerformAction(definition);
        }
    }
}
