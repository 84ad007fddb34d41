/*
 * Wires a HUD button or toggle to open the compendium, the pause menu or the hybridization (home
 * management) panel. The control can be hidden until gameplay is ready, and each target's keyboard
 * shortcut is handled here. The hybridization shortcut can be pressed over another open interface:
 * that interface is suspended, hybridization opens once it has closed, and when hybridization
 * closes by any route the suspended interface is resumed. The hybridizationSwapInProgress flag and
 * two coroutines keep these steps from overlapping. HudShortcutInput holds the shared blocking
 * checks and a per-frame record of handled keys that other shortcut code can query.
 */
using Fenberio.Gameplay;
using Fenberio.Inventory;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Fenberio.UI
{
    /// <summary>
    /// Small canvas-local adapter for HUD buttons that must wait for gameplay loading.
    /// </summary>
    [DefaultExecutionOrder(-500)]
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/HUD Panel Entry Button")]
    public sealed class HudPanelEntryButton : MonoBehaviour
    {
        [SerializeField, Tooltip("打开／关闭图鉴的快捷键。")] KeyCode compendiumShortcutKey = KeyCode.P;
        [SerializeField, Tooltip("打开／关闭杂交界面的快捷键。")] KeyCode hybridizationShortcutKey = KeyCode.Space;
        /// <summary>
        /// target decides both the shortcut and the action. requiresGameplayReady gates both the
        /// control and OpenTarget.
        /// </summary>
        [SerializeField] PanelTarget target;
        [SerializeField] bool requiresGameplayReady;

        Button button;
        Toggle toggle;
        Selectable selectable;
        CanvasGroup availabilityGroup;
        /// <summary>
        /// What the hybridization shortcut suspended: a sub-interface from the escape stack or the
        /// pause menu, and at most one of them is resumed. Both null means nothing is suspended.
        /// </summary>
        IHybridizationShortcutSuspendable suspendedInterface;
        PauseMenuView suspendedPauseMenu;
        Coroutine hybridizationRestoreRoutine;
        Coroutine hybridizationOpenRoutine;
        /// <summary>
        /// True while waiting for a suspended interface to close or for hybridization to finish
        /// closing; the shortcut is ignored meanwhile.
        /// </summary>
        bool hybridizationSwapInProgress;

        public PanelTarget Target => target;
        public bool RequiresGameplayReady => requiresGameplayReady;
        /// <summary>
        /// The pause menu target has no shortcut, so its Update returns immediately.
        /// </summary>
        public KeyCode ShortcutKey => target switch
        {
            PanelTarget.Compendium => compendiumShortcutKey,
            PanelTarget.Hybridization => hybridizationShortcutKey,
            _ => KeyCode.None
        };

        /// <summary>
        /// BindControl runs first so that RefreshAvailability finds the bound control.
        /// </summary>
        void Awake()
        {
            BindControl();
            RefreshAvailability();
        }

        void OnEnable()
        {
            GameplayInputGate.GameplayReadyChanged += HandleGameplayReadyChanged;
            HomeManagementPanel.OpenStateChanged += HandleHomeManagementPanelOpenChanged;
            RefreshAvailability();
            // The panel may have opened or closed while this object was disabled and unsubscribed,
            // so the toggle is resynced.
            SyncHybridizationToggle(HomeManagementPanel.IsOpen);
        }

        /// <summary>
        /// Stopping the coroutines drops any pending open or restore. The suspended references are
        /// kept, so a later close event or shortcut can still resume them.
        /// </summary>
        void OnDisable()
        {
            GameplayInputGate.GameplayReadyChanged -= HandleGameplayReadyChanged;
            HomeManagementPanel.OpenStateChanged -= HandleHomeManagementPanelOpenChanged;
            if (hybridizationRestoreRoutine != null)
            {
                StopCoroutine(hybridizationRestoreRoutine);
                hybridizationRestoreRoutine = null;
            }

            if (hybridizationOpenRoutine != null)
            {
                StopCoroutine(hybridizationOpenRoutine);
                hybridizationOpenRoutine = null;
            }

            hybridizationSwapInProgress = false;
        }

        /// <summary>
        /// Execution order -500 runs this before components at the default order, so a key consumed
        /// here is recorded before their Update runs in the same frame. Closing an open compendium
        /// needs only the common checks; opening it also needs CanUseGameplayShortcut.
        /// </summary>
        void Update()
        {
            var shortcut = ShortcutKey;
            if (shortcut == KeyCode.None || !Input.GetKeyDown(shortcut) ||
                HudShortcutInput.IsCommonInputBlocked ||
                !Fenberio.Tutorials.TutorialHudUnlockable.AllowsShortcutFor(this))
                return;

            if (target == PanelTarget.Compendium)
            {
                var compendiumView = FindObjectOfType<CompendiumView>(true);
                if (compendiumView != null && compendiumView.IsOpen)
                {
                    HudShortcutInput.Consume(shortcut);
                    compendiumView.Close();
                    return;
                }

                if (!HudShortcutInput.CanUseGameplayShortcut)
                    return;

                HudShortcutInput.Consume(shortcut);
                OpenTarget();
                return;
            }

            if (target == PanelTarget.Hybridization)
                HandleHybridizationShortcut(shortcut);
        }

        void OnDestroy()
        {
            if (button != null)
                button.onClick.RemoveListener(OpenTarget);

            if (toggle != null)
                toggle.onValueChanged.RemoveListener(HandleToggleValueChanged);
        }

        /// <summary>
        /// Lets code set up a button at runtime. Calling it again is harmless because BindControl
        /// removes its listener before adding it.
        /// </summary>
        public void Configure(PanelTarget panelTarget, bool waitForGameplayReady)
        {
            target = panelTarget;
            requiresGameplayReady = waitForGameplayReady;
            BindControl();
            RefreshAvailability();
        }

        /// <summary>
        /// Does nothing when gated and gameplay is not ready, or when the target view is absent.
        /// Inactive views are also found and are activated first. For hybridization, this flips the
        /// panel's current state.
        /// </summary>
        public void OpenTarget()
        {
            if (requiresGameplayReady && !GameplayInputGate.IsGameplayReady)
                return;

            switch (target)
            {
                case PanelTarget.Compendium:
                    var compendiumView = FindObjectOfType<CompendiumView>(true);
                    if (compendiumView == null)
                        return;
                    if (!compendiumView.gameObject.activeSelf)
                        compendiumView.gameObject.SetActive(true);
                    compendiumView.Open();
                    break;
                case PanelTarget.PauseMenu:
                    var pauseMenuView = FindObjectOfType<PauseMenuView>(true);
                    if (pauseMenuView == null)
                        return;
                    if (!pauseMenuView.gameObject.activeSelf)
                        pauseMenuView.gameObject.SetActive(true);
                    pauseMenuView.Open();
                    break;
                case PanelTarget.Hybridization:
                    SetHybridizationOpen(!HomeManagementPanel.IsOpen);
                    break;
            }
        }

        /// <summary>
        /// A hybridization toggle drives the panel through its value. Any other control, including
        /// a hybridization button without a toggle, calls OpenTarget on click. The selectable used
        /// for availability prefers the toggle.
        /// </summary>
        void BindControl()
        {
            button = GetComponent<Button>();
            toggle = GetComponent<Toggle>();
            selectable = toggle != null ? toggle : button;

            if (target == PanelTarget.Hybridization && toggle != null)
            {
                toggle.onValueChanged.RemoveListener(HandleToggleValueChanged);
                toggle.onValueChanged.AddListener(HandleToggleValueChanged);
                return;
            }

            if (button == null)
                return;

            button.onClick.RemoveListener(OpenTarget);
            button.onClick.AddListener(OpenTarget);
        }

        void HandleToggleValueChanged(bool isOn)
        {
            SetHybridizationOpen(isOn);
        }

        /// <summary>
        /// Every failure path resyncs the toggle to the panel's real state, so a toggle clicked on
        /// stays on only if the panel actually opened. Example: clicking the toggle on before
        /// gameplay is ready turns it straight back off. The tutorial bus is told only after a
        /// successful open.
        /// </summary>
        void SetHybridizationOpen(bool shouldOpen)
        {
            if (shouldOpen == HomeManagementPanel.IsOpen)
            {
                SyncHybridizationToggle(shouldOpen);
                return;
            }

            if (!shouldOpen)
            {
                if (!HomeManagementPanel.TryCloseOpenPanel())
                    SyncHybridizationToggle(HomeManagementPanel.IsOpen);
                return;
            }

            if (requiresGameplayReady && !GameplayInputGate.IsGameplayReady)
            {
                SyncHybridizationToggle(false);
                return;
            }

            var characterInventory = FindObjectOfType<CharacterInventory>();
            var homeStorage = FindObjectOfType<HomeStorage>(true);
            if (characterInventory == null || homeStorage == null ||
                !HomeManagementPanel.TryOpen(homeStorage, characterInventory, true))
            {
                SyncHybridizationToggle(false);
                return;
            }

            Fenberio.Tutorials.TutorialDialogueTargetEventBus.Report(
                Fenberio.Tutorials.TutorialDialogueTargetType.OpenHybridizationFromHud,
                transform);
        }

        /// <summary>
        /// Consumes the key only when it acts, so a rejected press stays visible to other handlers.
        /// If an interface was suspended but is still open, opening waits in a coroutine. Otherwise
        /// the panel opens now, and if that fails the suspended interface is resumed.
        /// </summary>
        void HandleHybridizationShortcut(KeyCode shortcut)
        {
            if (hybridizationSwapInProgress)
                return;

            if (HomeManagementPanel.IsOpen)
            {
                HudShortcutInput.Consume(shortcut);
                BeginCloseHybridizationAndRestoreSuspendedInterface();
                return;
            }

            if (!GameplayInputGate.IsGameplayReady)
                return;

            var suspendedCurrentInterface = TrySuspendCurrentInterface();
            // With nothing suspended, a modal block stops the shortcut; a successful suspension
            // counts as clearing the way.
            if (!suspendedCurrentInterface && GameplayInputGate.HasModalBlock)
                return;

            HudShortcutInput.Consume(shortcut);
            if (suspendedCurrentInterface && suspendedInterface != null && suspendedInterface.IsOpenForEscape)
            {
                hybridizationSwapInProgress = true;
                hybridizationOpenRoutine = StartCoroutine(OpenHybridizationAfterSuspendedInterfaceCloses());
                return;
            }

            OpenHybridizationOrRestoreSuspendedInterface();
        }

        /// <summary>
        /// Polls each frame until the suspended interface is gone, destroyed (Unity's overloaded
        /// null check on the cast object) or no longer open. It then clears the swap flag before
        /// opening, so SetHybridizationOpen and later events behave normally.
        /// </summary>
        System.Collections.IEnumerator OpenHybridizationAfterSuspendedInterfaceCloses()
        {
            while (suspendedInterface != null)
            {
                if (suspendedInterface is UnityEngine.Object unityObject && unityObject == null)
                    break;

                if (!suspendedInterface.IsOpenForEscape)
                    break;

                yield return null;
            }

            hybridizationOpenRoutine = null;
            hybridizationSwapInProgress = false;
            OpenHybridizationOrRestoreSuspendedInterface();
        }

        /// <summary>
        /// If the panel did not open, the suspended interface is resumed so it is not left hidden,
        /// and the toggle is turned off.
        /// </summary>
        void OpenHybridizationOrRestoreSuspendedInterface()
        {
            SetHybridizationOpen(true);
            if (HomeManagementPanel.IsOpen)
                return;

            ResumeSuspendedInterface();
            SyncHybridizationToggle(false);
        }

        /// <summary>
        /// Returns true without suspending again when something is already suspended.
        /// Sub-interfaces on the escape stack are tried before the pause menu. For the pause menu,
        /// the result is whatever the menu reports after being asked to suspend.
        /// </summary>
        bool TrySuspendCurrentInterface()
        {
            if (suspendedInterface != null || suspendedPauseMenu != null)
                return true;

            if (EscapeSubInterfaceStack.TrySuspendTopmostForHybridization(out var suspendedSubInterface))
            {
                suspendedInterface = suspendedSubInterface;
                return true;
            }

            var pauseMenu = FindObjectOfType<PauseMenuView>(true);
            if (pauseMenu == null || !pauseMenu.IsOpen)
                return false;

            suspendedPauseMenu = pauseMenu;
            pauseMenu.SuspendForHybridizationShortcut();
            return pauseMenu.IsSuspendedForHybridizationShortcut;
        }

        /// <summary>
        /// If the panel refuses to close, the toggle is resynced and nothing is resumed.
        /// </summary>
        void BeginCloseHybridizationAndRestoreSuspendedInterface()
        {
            if (!HomeManagementPanel.TryCloseOpenPanel())
            {
                SyncHybridizationToggle(HomeManagementPanel.IsOpen);
                return;
            }

            BeginRestoreWhenHybridizationFullyClosed();
        }

        /// <summary>
        /// Does nothing when nothing is suspended or a restore is already running, so the close
        /// event and the shortcut path cannot start two restores.
        /// </summary>
        void BeginRestoreWhenHybridizationFullyClosed()
        {
            if (suspendedInterface == null && suspendedPauseMenu == null)
                return;

            if (hybridizationRestoreRoutine != null)
                return;

            hybridizationSwapInProgress = true;
            hybridizationRestoreRoutine = StartCoroutine(RestoreWhenHybridizationFullyClosed());
        }

        /// <summary>
        /// IsOpen may still be true after a close request, so this waits frame by frame until the
        /// panel reports closed before resuming.
        /// </summary>
        System.Collections.IEnumerator RestoreWhenHybridizationFullyClosed()
        {
            while (HomeManagementPanel.IsOpen)
                yield return null;

            ResumeSuspendedInterface();
            hybridizationRestoreRoutine = null;
            hybridizationSwapInProgress = false;
        }

        /// <summary>
        /// Fields are cleared before resuming, so any callback during the resume sees nothing
        /// suspended. A live sub-interface takes precedence; the pause menu is resumed only when no
        /// usable sub-interface was stored.
        /// </summary>
        void ResumeSuspendedInterface()
        {
            var suspendedSubInterface = suspendedInterface;
            var pauseMenu = suspendedPauseMenu;
            suspendedInterface = null;
            suspendedPauseMenu = null;

            if (suspendedSubInterface != null &&
                (!(suspendedSubInterface is UnityEngine.Object unityObject) || unityObject != null))
            {
                suspendedSubInterface.ResumeAfterHybridizationShortcut();
                return;
            }

            if (pauseMenu != null)
                pauseMenu.ResumeAfterHybridizationShortcut();
        }

        /// <summary>
        /// Covers hybridization being closed by some other route. During a swap, the coroutines
        /// handle the resume instead.
        /// </summary>
        void HandleHomeManagementPanelOpenChanged(bool isOpen)
        {
            SyncHybridizationToggle(isOpen);
            if (!isOpen && !hybridizationSwapInProgress)
                BeginRestoreWhenHybridizationFullyClosed();
        }

        /// <summary>
        /// Sets the value without notifying, so syncing never re-enters HandleToggleValueChanged
        /// and SetHybridizationOpen.
        /// </summary>
        void SyncHybridizationToggle(bool isOn)
        {
            if (target != PanelTarget.Hybridization || toggle == null || toggle.isOn == isOn)
                return;

            toggle.SetIsOnWithoutNotify(isOn);
        }

        void HandleGameplayReadyChanged(bool isReady)
        {
            RefreshAvailability();
        }

        /// <summary>
        /// The control is looked up again if binding has not happened yet. Ungated controls are
        /// always interactable and their CanvasGroup is left alone. Gated controls get a
        /// CanvasGroup, added if missing, that makes them invisible and click-through until
        /// gameplay is ready.
        /// </summary>
        void RefreshAvailability()
        {
            if (selectable == null)
            {
                toggle ??= GetComponent<Toggle>();
                button ??= GetComponent<Button>();
                selectable = toggle != null ? toggle : button;
            }

            var interactable = !requiresGameplayReady || GameplayInputGate.IsGameplayReady;

            if (selectable != null)
                selectable.interactable = interactable;

            if (!requiresGameplayReady)
                return;

            availabilityGroup ??= GetComponent<CanvasGroup>();

            if (availabilityGroup == null)
                availabilityGroup = gameObject.AddComponent<CanvasGroup>();

            availabilityGroup.alpha = interactable ? 1f : 0f;
            availabilityGroup.interactable = interactable;
            availabilityGroup.blocksRaycasts = interactable;
        }

        public enum PanelTarget
        {
            Compendium,
            PauseMenu,
            Hybridization
        }
    }

    internal static class HudShortcutInput
    {
        static readonly System.Collections.Generic.HashSet<KeyCode> ConsumedKeys = new System.Collections.Generic.HashSet<KeyCode>();
        static int consumedFrame = -1;

        /// <summary>
        /// True while GMPanel is open, photo mode is active, or a text field has focus, so typed
        /// characters do not trigger shortcuts.
        /// </summary>
        public static bool IsCommonInputBlocked =>
            GMPanel.IsOpen ||
            Fenberio.Exploration.CameraPhotoModeController.IsActive ||
            IsTextEditingActive;

        public static bool CanUseGameplayShortcut =>
            !IsCommonInputBlocked &&
            GameplayInputGate.IsGameplayReady &&
            !GameplayInputGate.HasModalBlock;

        /// <summary>
        /// Records the key as handled this frame. The set is cleared lazily on the first Consume of
        /// a new frame.
        /// </summary>
        public static void Consume(KeyCode key)
        {
            if (key == KeyCode.None)
                return;

            ResetConsumedKeysForCurrentFrame();
            ConsumedKeys.Add(key);
        }

        /// <summary>
        /// Compares frame numbers rather than relying on the set being cleared. Example: P consumed
        /// on frame 100 reports true for the rest of frame 100 and false on frame 101, even though
        /// the set still holds P until the next Consume.
        /// </summary>
        public static bool WasConsumedThisFrame(KeyCode key)
        {
            if (key == KeyCode.None || consumedFrame != Time.frameCount)
                return false;

            return ConsumedKeys.Contains(key);
        }

        /// <summary>
        /// Checks the selected object and its parents for either a TextMeshPro or a legacy UI input
        /// field.
        /// </summary>
        static bool IsTextEditingActive
        {
            get
            {
                var selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
                return selected != null &&
                       (selected.GetComponentInParent<TMPro.TMP_InputField>() != null ||
                        selected.GetComponentInParent<InputField>() != null);
            }
        }

        static void ResetConsumedKeysForCurrentFrame()
        {
            if (consumedFrame == Time.frameCount)
                return;

            consumedFrame = Time.frameCount;
            ConsumedKeys.Clear();
        }
    }
}
