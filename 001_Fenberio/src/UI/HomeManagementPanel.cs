/*
 * Runs a single home panel that shows storage and a hybridization view together, blocks gameplay
 * input while open, and either pauses time or holds the game at a speed the caller picks. The
 * static TryOpen and TryOpenAtSpeed find the scene instance and pass to Open or OpenAtSpeed. Those
 * bind storage (a standalone storage panel if one accepts, else the embedded one), pick the
 * classic or slot-machine hybridization panel, take the modal block, register with the Escape
 * stack and play the slide transition. Closing hides through the transition, whose callback
 * FinishClose unbinds everything and restores time. While a speed override is held, Update
 * reasserts the requested speed each frame, and a restore that a real pause delays is finished
 * later by Update or by a coroutine on TimeController.
 */
using Fenberio.Farming.Hybridization;
using Fenberio.Inventory;
using Fenberio.Gameplay;
using Fenberio.Tutorials;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Fenberio.UI
{
    /// <summary>
    /// Only one panel per object; the static instance points to the last one that ran Awake, or to
    /// the one TryOpen found.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Home Management Panel")]
    public sealed class HomeManagementPanel : MonoBehaviour, IEscapeClosableSubInterface
    {
        /// <summary>
        /// Set in Awake and found lazily by TryOpen, including inactive objects; OnDestroy clears
        /// it only when it still points to this panel.
        /// </summary>
        private static HomeManagementPanel instance;
        /// <summary>
        /// While this set has any owner, Close and TryCloseOpenPanel do nothing and the close
        /// button is not interactable; ForceClose ignores it. A HashSet counts an owner once, so
        /// one unblock call always removes it.
        /// </summary>
        private static readonly HashSet<object> ManualCloseBlockers = new HashSet<object>();

        [Header("根节点")]
        [SerializeField] private GameObject panelRoot;
        [SerializeField] private Button closeButton;

        [Header("单页模块")]
        [SerializeField, HideInInspector] private Button storageTabButton;
        [SerializeField, HideInInspector] private Button hybridizationTabButton;
        [SerializeField] private HomeStoragePanel storagePanel;
        [SerializeField] private PlantHybridizationPanel hybridizationPanel;
        /// <summary>
        /// Chosen over the classic panel when no settings are assigned or the settings ask for the
        /// slot-machine mode.
        /// </summary>
        [SerializeField] private PlantHybridizationPanel slotMachineHybridizationPanel;
        [SerializeField] private PlantHybridizationSettings hybridizationSettings;
        /// <summary>
        /// Panel chosen at open time; FinishClose unbinds it and sets it back to null.
        /// </summary>
        private PlantHybridizationPanel activeHybridizationPanel;
        private UIPanelSlideTransition panelTransition;
        private Button boundCloseButton;
        /// <summary>
        /// The button's own interactable state, captured when it is bound, so the close-block state
        /// can be combined with it rather than overwrite it.
        /// </summary>
        private bool closeButtonDefaultInteractable = true;
        private bool initialized;
        /// <summary>
        /// Main open flag, true from the acquire call to ReleaseModalBlock; IsOpen and the Escape
        /// stack read it, so it stays true while the hide animation plays.
        /// </summary>
        private bool modalBlockActive;
        /// <summary>
        /// A pausing Open sets both flags true; OpenAtSpeed sets only the override flag; a
        /// non-pausing Open sets both false and leaves time alone.
        /// </summary>
        private bool currentOpenPausesTime;
        private bool currentOpenOverridesSpeed;
        /// <summary>
        /// Mirrors whether WorldHoverDetailsView accepted the slow-time visual from this panel.
        /// </summary>
        private bool slowTimeVisualActive;
        /// <summary>
        /// True only when this panel changed the speed itself, so release restores previousSpeed
        /// only in that case.
        /// </summary>
        private bool speedOverrideApplied;
        /// <summary>
        /// Stops MaintainSpeedOverridePriority from running again inside its own SetSpeed call.
        /// </summary>
        private bool applyingSpeedOverride;
        /// <summary>
        /// Set when release happened during a higher pause; the speed restore then waits until the
        /// pause ends.
        /// </summary>
        private bool speedRestorePending;
        /// <summary>
        /// Makes sure at most one waiting coroutine runs on TimeController.
        /// </summary>
        private bool pendingSpeedRestoreRoutineActive;
        /// <summary>
        /// Values restored on release, taken from TimeController or from Time.timeScale, whichever
        /// one drove the change.
        /// </summary>
        private float previousSpeed = 1f;
        private float previousTimeScale = 1f;
        /// <summary>
        /// Target speed of the current speed-override open, never below 0.
        /// </summary>
        private float requestedSpeed = 1f;
        /// <summary>
        /// True when a standalone storage panel took this panel as owner; the embedded storagePanel
        /// is then unbound and hidden.
        /// </summary>
        private bool usingStandaloneStorage;

        public static event System.Action<bool> OpenStateChanged;

        public static bool IsOpen => instance != null && instance.modalBlockActive;
        public static bool IsManualCloseBlocked => ManualCloseBlockers.Count > 0;
        /// <summary>
        /// Stricter than IsOpen: the root must also be active in the hierarchy and the slide must
        /// be done, so during the show animation IsOpen is true while this is false.
        /// </summary>
        public static bool IsFullyOpen => instance != null &&
            instance.modalBlockActive &&
            instance.panelRoot != null &&
            instance.panelRoot.activeInHierarchy &&
            (instance.panelTransition == null || !instance.panelTransition.IsAnimating);
        public bool IsOpenForEscape => modalBlockActive;
        public HomeStoragePanel StoragePanel => storagePanel;
        public bool IsUsingStandaloneStorage => usingStandaloneStorage;

        /// <summary>
        /// Null storage or inventory returns false before any search; FindObjectOfType(true)
        /// includes inactive objects, so a panel whose object is disabled can still be found.
        /// </summary>
        public static bool TryOpen(HomeStorage storage, CharacterInventory inventory, bool pauseGameplay = true)
        {
            if (storage == null || inventory == null)
            {
                return false;
            }

            if (instance == null)
            {
                instance = FindObjectOfType<HomeManagementPanel>(true);
            }

            if (instance == null)
            {
                return false;
            }

            instance.Open(storage, inventory, pauseGameplay);
            return true;
        }

        /// <summary>
        /// Same lookup as TryOpen; a negative speed is clamped to 0 in OpenAtSpeed, so -0.5 opens
        /// fully paused.
        /// </summary>
        public static bool TryOpenAtSpeed(HomeStorage storage, CharacterInventory inventory, float gameplaySpeed)
        {
            if (storage == null || inventory == null)
            {
                return false;
            }

            if (instance == null)
            {
                instance = FindObjectOfType<HomeManagementPanel>(true);
            }

            if (instance == null)
            {
                return false;
            }

            instance.OpenAtSpeed(storage, inventory, gameplaySpeed);
            return true;
        }

        /// <summary>
        /// Returns false when closed or blocked; on true the hide has only started, and IsOpen
        /// stays true until FinishClose runs.
        /// </summary>
        public static bool TryCloseOpenPanel()
        {
            if (!IsOpen || instance == null)
            {
                return false;
            }

            if (IsManualCloseBlocked)
            {
                return false;
            }

            instance.Close();
            return true;
        }

        /// <summary>
        /// Null owners are ignored; the close button is refreshed right away so its interactable
        /// state follows the set.
        /// </summary>
        public static void SetManualCloseBlocked(object owner, bool blocked)
        {
            if (owner == null)
            {
                return;
            }

            if (blocked)
            {
                ManualCloseBlockers.Add(owner);
            }
            else
            {
                ManualCloseBlockers.Remove(owner);
            }

            instance?.RefreshCloseButtonState();
        }

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads, so static state from an earlier
        /// play session is cleared even when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStaticState()
        {
            instance = null;
            ManualCloseBlockers.Clear();
            OpenStateChanged = null;
        }

        void Awake()
        {
            instance = this;
            EnsureInitialized();
        }

        /// <summary>
        /// The speed event is subscribed here and removed in OnDisable and OnDestroy, so only an
        /// enabled panel reacts to it.
        /// </summary>
        void OnEnable()
        {
            TimeController.OnSpeedChanged += HandleTimeSpeedChanged;
        }

        /// <summary>
        /// Runs once and is called from Awake, WarmUp and both open paths. The panel starts hidden,
        /// through the transition when one is mounted, else by deactivating the root.
        /// </summary>
        void EnsureInitialized()
        {
            if (initialized)
            {
                return;
            }

            initialized = true;
            BindCloseButton();
            if (storageTabButton != null)
            {
                storageTabButton.gameObject.SetActive(false);
            }
            if (hybridizationTabButton != null)
            {
                hybridizationTabButton.gameObject.SetActive(false);
            }
            panelTransition = UIPanelSlideTransition.GetMounted(panelRoot);
            if (panelTransition != null)
            {
                panelTransition.HideImmediately();
            }
            else if (panelRoot != null)
            {
                panelRoot.SetActive(false);
            }
        }

        /// <summary>
        /// 以不可见、不可交互的方式激活面板和仓储面板并预热，
        /// 避免首次打开时突发开销。
        /// </summary>
        public System.Collections.IEnumerator WarmUp()
        {
            EnsureInitialized();
            var warmupStorage = storagePanel != null ? storagePanel : HomeStoragePanel.FindStandalonePanel();
            if (panelRoot == null || warmupStorage == null)
            {
                yield break;
            }

            // Recorded so only objects that this coroutine turned on are turned off again.
            bool panelWasActive = panelRoot.activeSelf;
            bool storageWasActive = warmupStorage.gameObject.activeSelf;
            bool transitionWasEnabled = panelTransition != null && panelTransition.enabled;

            var invisibility = panelRoot.GetComponent<CanvasGroup>();
            if (invisibility == null)
            {
                invisibility = panelRoot.AddComponent<CanvasGroup>();
            }
            float previousAlpha = invisibility.alpha;
            bool previousBlocksRaycasts = invisibility.blocksRaycasts;
            bool previousInteractable = invisibility.interactable;

            invisibility.alpha = 0f;
            invisibility.blocksRaycasts = false;
            invisibility.interactable = false;
            if (panelTransition != null)
            {
                panelTransition.enabled = false;
            }
            if (!panelWasActive)
            {
                panelRoot.SetActive(true);
            }
            if (!storageWasActive)
            {
                warmupStorage.gameObject.SetActive(true);
            }

            // With no HomeStorage in the scene the panel is still activated for a frame, but the
            // storage WarmUp is skipped.
            var warmupStorehouse = FindObjectOfType<HomeStorage>(true);
            if (warmupStorehouse != null)
            {
                warmupStorage.WarmUp(warmupStorehouse.Seeds.SlotCount);
            }

            // Waiting to the end of the frame lets the activated hierarchy lay out and render once
            // while invisible.
            yield return new WaitForEndOfFrame();

            if (!storageWasActive)
            {
                warmupStorage.gameObject.SetActive(false);
            }
            if (!panelWasActive)
            {
                panelRoot.SetActive(false);
            }
            if (panelTransition != null)
            {
                panelTransition.enabled = transitionWasEnabled;
            }
            invisibility.alpha = previousAlpha;
            invisibility.blocksRaycasts = previousBlocksRaycasts;
            invisibility.interactable = previousInteractable;
        }

        /// <summary>
        /// Gives up the storage and the modal block so input and time are not left blocked. The
        /// closed event fires even if the panel was not open.
        /// </summary>
        void OnDestroy()
        {
            TimeController.OnSpeedChanged -= HandleTimeSpeedChanged;
            if (instance == this)
            {
                instance = null;
            }
            if (boundCloseButton != null)
            {
                boundCloseButton.onClick.RemoveListener(Close);
            }
            ReleaseStoragePanel();
            ReleaseModalBlock();
            OpenStateChanged?.Invoke(false);
        }

        /// <summary>
        /// Disabling while open releases input and restores time in the same way; the closed event
        /// fires here too.
        /// </summary>
        void OnDisable()
        {
            TimeController.OnSpeedChanged -= HandleTimeSpeedChanged;
            ReleaseStoragePanel();
            ReleaseModalBlock();
            OpenStateChanged?.Invoke(false);
        }

        void Update()
        {
            // The pending restore is checked first. It acts only while the panel is closed, and
            // Maintain acts only while it is open, so at most one of them changes speed in a
            // frame.
            TryCompletePendingSpeedRestore();
            MaintainSpeedOverridePriority();
        }

        /// <summary>
        /// 原生按钮绑定后，用当前大厅界面结构替换旧默认面板引用。
        /// </summary>
        public void ConfigureReferences(GameObject root, Button close, HomeStoragePanel storageView, PlantHybridizationPanel hybridizationView)
        {
            // Rebinds to a new hierarchy: the transition is looked up again on the new root, and
            // BindCloseButton moves the Close listener to the new button.
            panelRoot = root;
            closeButton = close;
            storageTabButton = null;
            hybridizationTabButton = null;
            storagePanel = storageView;
            hybridizationPanel = hybridizationView;
            panelTransition = UIPanelSlideTransition.GetMounted(panelRoot);
            BindCloseButton();
        }

        public void ConfigureHybridizationModes(
            PlantHybridizationSettings settings,
            PlantHybridizationPanel classicPanel,
            PlantHybridizationPanel slotMachinePanel)
        {
            // Only stores the references; ResolveHybridizationPanel uses them at the next open.
            hybridizationSettings = settings;
            hybridizationPanel = classicPanel;
            slotMachineHybridizationPanel = slotMachinePanel;
        }

        /// <summary>
        /// 打开大厅管理面板；pauseGameplay 默认为 true 以支持显式暂停场景。
        /// </summary>
        public void Open(HomeStorage storage, CharacterInventory inventory, bool pauseGameplay = true)
        {
            // Read before acquiring, so the tutorial report fires only when going from closed to
            // open. Opening again while open rebinds storage and panels, but AcquireModalBlock
            // returns early and the first open's time mode stays.
            bool wasOpen = modalBlockActive;
            EnsureInitialized();
            BindStoragePanel(storage, inventory);
            // Only the resolved panel stays active; the other one is deactivated before binding.
            activeHybridizationPanel = ResolveHybridizationPanel();
            if (hybridizationPanel != null)
            {
                hybridizationPanel.gameObject.SetActive(activeHybridizationPanel == hybridizationPanel);
            }
            if (slotMachineHybridizationPanel != null)
            {
                slotMachineHybridizationPanel.gameObject.SetActive(activeHybridizationPanel == slotMachineHybridizationPanel);
            }
            activeHybridizationPanel?.Bind(storage, inventory);
            // Acquired before registering and raising the event, so listeners already see IsOpen
            // as true.
            AcquireModalBlock(pauseGameplay);
            EscapeSubInterfaceStack.Register(this);
            OpenStateChanged?.Invoke(true);
            if (panelTransition == null)
            {
                panelTransition = UIPanelSlideTransition.GetMounted(panelRoot);
            }
            if (panelTransition != null)
            {
                panelTransition.Show();
            }
            else if (panelRoot != null)
            {
                panelRoot.SetActive(true);
            }
            // Runs after the transition starts, so the chosen hybridization panel is active and
            // refreshed while it slides in.
            ShowAll();
            ReportHybridizationOpened(wasOpen);
        }

        /// <summary>
        /// 以调用方提供的游戏内时间倍速打开面板；0 完全暂停，1 保持正常时间。
        /// </summary>
        void OpenAtSpeed(HomeStorage storage, CharacterInventory inventory, float gameplaySpeed)
        {
            // Same as Open, except that time is held at gameplaySpeed; if the panel is already
            // open, AcquireSpeedOverride returns early and the earlier mode stays.
            bool wasOpen = modalBlockActive;
            EnsureInitialized();
            BindStoragePanel(storage, inventory);
            activeHybridizationPanel = ResolveHybridizationPanel();
            if (hybridizationPanel != null)
            {
                hybridizationPanel.gameObject.SetActive(activeHybridizationPanel == hybridizationPanel);
            }
            if (slotMachineHybridizationPanel != null)
            {
                slotMachineHybridizationPanel.gameObject.SetActive(activeHybridizationPanel == slotMachineHybridizationPanel);
            }
            activeHybridizationPanel?.Bind(storage, inventory);
            // Example: -0.5 becomes 0, a full stop driven by the override path and not the pause
            // path.
            AcquireSpeedOverride(Mathf.Max(0f, gameplaySpeed));
            EscapeSubInterfaceStack.Register(this);
            OpenStateChanged?.Invoke(true);
            if (panelTransition == null)
            {
                panelTransition = UIPanelSlideTransition.GetMounted(panelRoot);
            }
            if (panelTransition != null)
            {
                panelTransition.Show();
            }
            else if (panelRoot != null)
            {
                panelRoot.SetActive(true);
            }
            ShowAll();
            ReportHybridizationOpened(wasOpen);
        }

        void ReportHybridizationOpened(bool wasOpen)
        {
            // Skips the report when the panel was already open or the acquire did not happen; it
            // targets the active hybridization panel, else this panel's transform.
            if (wasOpen || !modalBlockActive)
            {
                return;
            }

            TutorialDialogueTargetEventBus.Report(
                TutorialDialogueTargetType.OpenHybridization,
                activeHybridizationPanel != null ? activeHybridizationPanel.transform : transform,
                null);
        }

        public void Close()
        {
            // The close button and Escape both go through here, so any blocker stops them.
            if (IsManualCloseBlocked)
            {
                return;
            }

            CloseInternal();
        }

        public void CloseFromEscape()
        {
            Close();
        }

        /// <summary>
        /// 供场景加载等生命周期操作调用，不能被玩家按钮或 Escape 堆栈绕过。
        /// </summary>
        public void ForceClose()
        {
            CloseInternal();
        }

        /// <summary>
        /// The closed event fires at once, and a standalone storage panel is released at once. The
        /// embedded storage, the hybridization panel and the modal block are released only in
        /// FinishClose, after Hide's callback or at once when no transition is mounted.
        /// </summary>
        void CloseInternal()
        {
            OpenStateChanged?.Invoke(false);
            if (usingStandaloneStorage)
            {
                ReleaseStoragePanel();
            }
            if (panelTransition == null)
            {
                panelTransition = UIPanelSlideTransition.GetMounted(panelRoot);
            }
            if (panelTransition != null)
            {
                panelTransition.Hide(FinishClose);
            }
            else
            {
                if (panelRoot != null)
                {
                    panelRoot.SetActive(false);
                }
                FinishClose();
            }
        }

        private void BindCloseButton()
        {
            // Binding the same button again only refreshes it. A new button takes the listener
            // from the old one, and its current interactable value becomes the default.
            if (boundCloseButton == closeButton)
            {
                RefreshCloseButtonState();
                return;
            }
            if (boundCloseButton != null)
            {
                boundCloseButton.onClick.RemoveListener(Close);
            }
            boundCloseButton = closeButton;
            if (boundCloseButton == null)
            {
                return;
            }
            closeButtonDefaultInteractable = boundCloseButton.interactable;
            boundCloseButton.onClick.AddListener(Close);
            RefreshCloseButtonState();
        }

        private void RefreshCloseButtonState()
        {
            if (boundCloseButton != null)
            {
                // Example: default true and one blocker gives false; once the blocker is removed,
                // true again.
                boundCloseButton.interactable = closeButtonDefaultInteractable && !IsManualCloseBlocked;
            }
        }

        void FinishClose()
        {
            // Releases the standalone panel or unbinds the embedded one, then clears the
            // hybridization binding and gives back input and time.
            ReleaseStoragePanel();
            activeHybridizationPanel?.Unbind();
            activeHybridizationPanel = null;
            ReleaseModalBlock();
        }

        void ShowAll()
        {
            // The embedded storage is shown only when no standalone panel took over; the panel is
            // resolved again if none is active.
            if (storagePanel != null)
            {
                storagePanel.gameObject.SetActive(!usingStandaloneStorage);
            }
            var panel = activeHybridizationPanel ?? ResolveHybridizationPanel();
            if (hybridizationPanel != null)
            {
                hybridizationPanel.gameObject.SetActive(panel == hybridizationPanel);
            }
            if (slotMachineHybridizationPanel != null)
            {
                slotMachineHybridizationPanel.gameObject.SetActive(panel == slotMachineHybridizationPanel);
            }
            if (panel != null)
            {
                panel.gameObject.SetActive(true);
                panel.Refresh();
            }
        }

        void BindStoragePanel(HomeStorage storage, CharacterInventory inventory)
        {
            // Any earlier binding is released first, so reopening with other storage does not
            // leave the old one bound. The standalone panel is tried first, with this panel as
            // owner.
            ReleaseStoragePanel();
            usingStandaloneStorage = HomeStoragePanel.TryShowStandalone(this, storage, inventory, null);
            if (usingStandaloneStorage)
            {
                storagePanel?.Unbind();
                if (storagePanel != null)
                {
                    storagePanel.gameObject.SetActive(false);
                }
                return;
            }
            if (storagePanel == null)
            {
                return;
            }
            storagePanel.gameObject.SetActive(true);
            storagePanel.Bind(storage, inventory);
        }

        void ReleaseStoragePanel()
        {
            if (usingStandaloneStorage)
            {
                // The standalone panel is hidden with this panel as owner; the flag is reset in
                // both branches.
                HomeStoragePanel.HideStandalone(this, null);
            }
            else
            {
                storagePanel?.Unbind();
            }
            usingStandaloneStorage = false;
        }

        PlantHybridizationPanel ResolveHybridizationPanel()
        {
            // No settings or SlotMachine mode prefers the slot machine when it is assigned;
            // otherwise classic if assigned, else the slot machine, which may be null. Example:
            // classic mode with no classic panel gives the slot machine.
            bool useSlotMachine = hybridizationSettings == null ||
                hybridizationSettings.InterfaceMode == PlantHybridizationInterfaceMode.SlotMachine;
            if (useSlotMachine && slotMachineHybridizationPanel != null)
            {
                return slotMachineHybridizationPanel;
            }
            return hybridizationPanel != null ? hybridizationPanel : slotMachineHybridizationPanel;
        }

        void AcquireModalBlock(bool pauseGameplay)
        {
            // Only the first acquire counts, so one input block is pushed to match the single pop
            // in ReleaseModalBlock.
            if (modalBlockActive)
            {
                return;
            }

            modalBlockActive = true;
            currentOpenPausesTime = pauseGameplay;
            currentOpenOverridesSpeed = pauseGameplay;
            GameplayInputGate.PushModalBlock();
            if (!pauseGameplay)
            {
                return;
            }

            // Pauses through TimeController when there is one, else through Time.timeScale, and
            // saves the matching previous value.
            if (TimeController.Instance != null)
            {
                previousSpeed = TimeController.Instance.timeSpeedMultiplier;
                TimeController.Instance.SetSpeed(0f);
            }
            else
            {
                previousTimeScale = Time.timeScale;
                Time.timeScale = 0f;
            }
        }

        void AcquireSpeedOverride(float speed)
        {
            if (modalBlockActive)
            {
                return;
            }

            modalBlockActive = true;
            currentOpenPausesTime = false;
            currentOpenOverridesSpeed = true;
            requestedSpeed = Mathf.Max(0f, speed);
            // If an earlier restore is still waiting, this open takes it over: it counts as
            // applied, so release restores the saved previousSpeed, and clearing the pending flag
            // stops Update from restoring during the open.
            speedOverrideApplied = speedRestorePending;
            speedRestorePending = false;
            GameplayInputGate.PushModalBlock();
            // Applies the speed at once instead of waiting for the next Update.
            MaintainSpeedOverridePriority();
        }

        void ReleaseModalBlock()
        {
            // Unregistering and hiding the slow-time visual also run when the panel is not open,
            // since OnDisable and OnDestroy call this too.
            EscapeSubInterfaceStack.Unregister(this);
            SetSlowTimeVisual(false);
            if (!modalBlockActive)
            {
                return;
            }

            modalBlockActive = false;
            GameplayInputGate.PopModalBlock();
            if (currentOpenPausesTime)
            {
                if (TimeController.Instance != null)
                {
                    TimeController.Instance.SetSpeed(previousSpeed);
                }
                else
                {
                    Time.timeScale = previousTimeScale;
                }
            }
            else if (currentOpenOverridesSpeed)
            {
                // Speed is restored only if this panel changed it, no higher pause holds time, and
                // the speed still equals requestedSpeed, so another system's later change is not
                // undone. Example: requested 0.5, previous 1; at 0.5 it goes back to 1, but at 2
                // it stays at 2.
                bool timeStillOwnedByHigherPause = IsHigherPriorityPauseActive();
                bool managedBySpeedController = speedOverrideApplied &&
                    TimeController.Instance != null &&
                    !timeStillOwnedByHigherPause &&
                    Mathf.Approximately(TimeController.Instance.timeSpeedMultiplier, requestedSpeed);
                bool managedByUnityScale = speedOverrideApplied &&
                    TimeController.Instance == null &&
                    !timeStillOwnedByHigherPause &&
                    Mathf.Approximately(Time.timeScale, requestedSpeed);
                // If a pause holds time at release, the restore waits. TimeController hosts the
                // coroutine so the wait goes on even if this panel's object turns inactive, which
                // would stop its own Update and coroutines.
                speedRestorePending = speedOverrideApplied && timeStillOwnedByHigherPause;
                if (speedRestorePending && Application.isPlaying && TimeController.Instance != null && !pendingSpeedRestoreRoutineActive)
                {
                    pendingSpeedRestoreRoutineActive = true;
                    TimeController.Instance.StartCoroutine(CompletePendingSpeedRestoreWhenPauseEnds(this));
                }

                currentOpenOverridesSpeed = false;
                speedOverrideApplied = false;
                if (managedBySpeedController)
                {
                    TimeController.Instance.SetSpeed(previousSpeed);
                }
                else if (managedByUnityScale)
                {
                    Time.timeScale = previousTimeScale;
                }
            }
            // Both mode flags and the applied flag end cleared, whichever branch ran.
            currentOpenPausesTime = false;
            currentOpenOverridesSpeed = false;
            speedOverrideApplied = false;
        }

        private void HandleTimeSpeedChanged(float speed)
        {
            // Reacts only during a speed-override open. Near 0 hides the slow-time visual, a speed
            // equal to the target shows it when below 1, and any other speed is left for Maintain
            // to correct next frame.
            if (!modalBlockActive || currentOpenPausesTime || !currentOpenOverridesSpeed)
            {
                return;
            }
            if (speed <= 0.0001f)
            {
                SetSlowTimeVisual(false);
                return;
            }
            if (Mathf.Approximately(speed, requestedSpeed))
            {
                SetSlowTimeVisual(requestedSpeed < 0.9999f);
            }
        }

        /// <summary>
        /// 面板打开后，其他正在倒数的增加倍速可能稍后才取消；面板仍然拥有控制权。
        /// </summary>
        private void MaintainSpeedOverridePriority()
        {
            // Does not fight a real pause: it only hides the visual and waits. Otherwise a
            // different speed is stored as previousSpeed and replaced. Example: open at 0.5 while
            // at 3 stores 3; if something then sets 1, the next frame stores 1 and sets 0.5 again,
            // so closing restores 1.
            if (!modalBlockActive || currentOpenPausesTime || !currentOpenOverridesSpeed || applyingSpeedOverride)
            {
                return;
            }

            if (TimeController.Instance != null)
            {
                if (IsHigherPriorityPauseActive())
                {
                    SetSlowTimeVisual(false);
                    return;
                }

                float current = TimeController.Instance.timeSpeedMultiplier;
                if (!Mathf.Approximately(current, requestedSpeed))
                {
                    previousSpeed = current;
                    speedOverrideApplied = true;
                    applyingSpeedOverride = true;
                    TimeController.Instance.SetSpeed(requestedSpeed);
                    applyingSpeedOverride = false;
                }
                SetSlowTimeVisual(requestedSpeed < 0.9999f);
            }
            else
            {
                // With no TimeController, a timeScale near 0 is treated as a pause and is left
                // untouched.
                if (Time.timeScale <= 0.0001f)
                {
                    SetSlowTimeVisual(false);
                    return;
                }
                if (!Mathf.Approximately(Time.timeScale, requestedSpeed))
                {
                    previousTimeScale = Time.timeScale;
                    speedOverrideApplied = true;
                    Time.timeScale = requestedSpeed;
                }
                SetSlowTimeVisual(requestedSpeed < 0.9999f);
            }
        }

        private void TryCompletePendingSpeedRestore()
        {
            // Acts only when a restore is waiting, the panel is closed and no pause is active. The
            // flag is cleared before the check, so a speed that has moved away from requestedSpeed
            // is left as it is and not tried again.
            if (!speedRestorePending || modalBlockActive || IsHigherPriorityPauseActive())
            {
                return;
            }

            speedRestorePending = false;
            if (TimeController.Instance != null)
            {
                if (Mathf.Approximately(TimeController.Instance.timeSpeedMultiplier, requestedSpeed))
                {
                    TimeController.Instance.SetSpeed(previousSpeed);
                }
            }
            else if (Mathf.Approximately(Time.timeScale, requestedSpeed))
            {
                Time.timeScale = previousTimeScale;
            }
        }

        private static IEnumerator CompletePendingSpeedRestoreWhenPauseEnds(HomeManagementPanel owner)
        {
            // Checks once per frame and stops waiting when the owner is destroyed, the flag is
            // cleared or the pause ends; a destroyed owner ends the routine without restoring.
            while (owner != null && owner.speedRestorePending && IsHigherPriorityPauseActive())
            {
                yield return null;
            }

            if (owner == null)
            {
                yield break;
            }
            owner.pendingSpeedRestoreRoutineActive = false;
            owner.TryCompletePendingSpeedRestore();
        }

        private static bool IsHigherPriorityPauseActive()
        {
            // A timeScale near 0 counts as a pause whatever set it, as does TimeController
            // reporting IsPaused.
            return (TimeController.Instance != null && TimeController.Instance.IsPaused) ||
                Time.timeScale <= 0.0001f;
        }

        private void SetSlowTimeVisual(bool visible)
        {
            // Acts only on change. The stored flag takes the call's return value, so a refused
            // show leaves it false and a later call tries again.
            if (slowTimeVisualActive == visible)
            {
                return;
            }

            if (visible)
            {
                slowTimeVisualActive = WorldHoverDetailsView.SetExternalSlowTimeVisual(this, true);
            }
            else
            {
                WorldHoverDetailsView.SetExternalSlowTimeVisual(this, false);
                slowTimeVisualActive = false;
            }
        }
    }
}
