/*
 * Shows the quests of a QuestSystem in a panel that can be opened, closed by button or Escape, and
 * hidden temporarily while a hybridization shortcut is in use. Open binds the board to the
 * system's Changed event and registers it with EscapeSubInterfaceStack; Close undoes both. Suspend
 * keeps the binding so Resume can reopen the same board. Rows are filled by index from Progresses,
 * and PerformAction accepts or claims a quest based on its state, then redraws.
 */
using Fenberio.Events;
using Fenberio.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Fenberio.UI
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Quest Board View")]
    public sealed class QuestBoardView : MonoBehaviour, IHybridizationShortcutSuspendable, IEscapeClosableSubInterface
    {
        [SerializeField] private GameObject panel;
        [SerializeField] private QuestRowView[] rows;
        [SerializeField] private Button closeButton;
        private QuestSystem questSystem;
        private UIPanelSlideTransition panelTransition;
        private bool suspendedForHybridizationShortcut;
        /// <summary>
        /// Requires both a bound system and an active panel, so a suspended board does not count as
        /// open.
        /// </summary>
        public bool IsOpenForEscape => questSystem != null && panel != null && panel.activeInHierarchy;
        public bool IsSuspendedForHybridizationShortcut => suspendedForHybridizationShortcut;
        
        /// <summary>
        /// Uses the slide transition when the panel has one, otherwise plain SetActive, and starts
        /// hidden with no animation.
        /// </summary>
        private void Awake() { closeButton?.onClick.AddListener(Close); panelTransition = UIPanelSlideTransition.GetMounted(panel); if (panelTransition != null) { panelTransition.HideImmediately(); } else if (panel != null) { panel.SetActive(false); } }

        /// <summary>
        /// Unregisters and unsubscribes so the destroyed board is not left on the Escape stack or
        /// the Changed event.
        /// </summary>
        private void OnDestroy()
        {
            EscapeSubInterfaceStack.Unregister(this);
            Bind(null);
        }

        public void Open(QuestSystem system)
        {
            suspendedForHybridizationShortcut = false;
            Bind(system);
            // The transition is looked up again if Awake found none; ReferenceEquals avoids
            // Unity's overloaded null check.
            if (ReferenceEquals(panelTransition, null)) panelTransition = UIPanelSlideTransition.GetMounted(panel);
            if (panelTransition != null) panelTransition.Show(); else if (panel != null) panel.SetActive(true);
            EscapeSubInterfaceStack.Register(this);
            // Collect progress is updated before the rows are drawn so counts are current.
            questSystem?.RefreshCollectProgresses(); Refresh();
        }

        public void Close()
        {
            suspendedForHybridizationShortcut = false;
            EscapeSubInterfaceStack.Unregister(this);
            if (ReferenceEquals(panelTransition, null)) panelTransition = UIPanelSlideTransition.GetMounted(panel);
            if (panelTransition != null) panelTransition.Hide(); else if (panel != null) panel.SetActive(false);
            Bind(null);
        }

        public void CloseFromEscape()
        {
            Close();
        }

        /// <summary>
        /// Unregisters from Escape while hidden so Escape does not target an invisible board; the
        /// questSystem binding stays.
        /// </summary>
        public void SuspendForHybridizationShortcut()
        {
            if (!IsOpenForEscape)
            {
                return;
            }

            suspendedForHybridizationShortcut = true;
            EscapeSubInterfaceStack.Unregister(this);
            if (ReferenceEquals(panelTransition, null))
            {
                panelTransition = UIPanelSlideTransition.GetMounted(panel);
            }
            if (panelTransition != null)
            {
                panelTransition.HideImmediately();
            }
            else if (panel != null)
            {
                panel.SetActive(false);
            }
        }

        public void ResumeAfterHybridizationShortcut()
        {
            if (!suspendedForHybridizationShortcut)
            {
                return;
            }

            suspendedForHybridizationShortcut = false;
            // A board closed while suspended has no system, so it stays closed.
            if (questSystem == null)
            {
                return;
            }

            if (ReferenceEquals(panelTransition, null))
            {
                panelTransition = UIPanelSlideTransition.GetMounted(panel);
            }
            if (panelTransition != null)
            {
                panelTransition.Show();
            }
            else if (panel != null)
            {
                panel.SetActive(true);
            }

            EscapeSubInterfaceStack.Register(this);
            questSystem.RefreshCollectProgresses();
            Refresh();
        }
        /// <summary>
        /// Available quests are accepted and ReadyToClaim ones claimed; other states change nothing
        /// but still redraw.
        /// </summary>
        public void PerformAction(QuestDefinition definition)
        {
            if (questSystem == null || definition == null) return;
            QuestProgress progress = questSystem.GetProgress(definition);
            if (progress == null) return;
            if (progress.State == QuestState.Available) questSystem.Accept(definition);
            else if (progress.State == QuestState.ReadyToClaim) questSystem.Claim(definition);
            Refresh();
        }

        private void Refresh()
        {
            // Rows beyond the quest count get null progress; quests beyond the row count are not
            // shown.
            for (int i = 0; i < rows.Length; i++) { var progress = questSystem != null && i < questSystem.Progresses.Count ? questSystem.Progresses[i] : null; rows[i]?.Bind(this, progress); }
        }

        /// <summary>
        /// Returns early on the same system so Refresh is never subscribed twice.
        /// </summary>
        private void Bind(QuestSystem value) { if (questSystem == value) return; if (questSystem != null) questSystem.Changed -= Refresh; questSystem = value; if (questSystem != null) questSystem.Changed += Refresh; }
    }
}
