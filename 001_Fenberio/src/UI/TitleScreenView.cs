/*
 * Drives the title menu. It switches between a main page, a settings page and a credits page,
 * opens the compendium and leaderboard views as full-screen modals over a black backdrop with one
 * shared close button, and loads scenes for a new or continued run. Awake finds or builds the
 * backdrop and close button, wires the button listeners, resets time scale and shows the main
 * page, and OnDestroy removes the same listeners. Compendium and leaderboard entry buttons are
 * rebound on each enable. The continue button and its label track whether RunSaveService currently
 * returns a save.
 */
using Fenberio.Appearance;
using Fenberio.Gameplay;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Fenberio.UI
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Title Screen View")]
    public sealed class TitleScreenView : MonoBehaviour
    {
        [Header("主页面")]
        [SerializeField] private GameObject mainPage;
        [SerializeField] private Button continueButton;
        [SerializeField] private Button startButton;
        [SerializeField] private Button compendiumButton;
        [SerializeField] private Button leaderboardButton;
        [SerializeField] private Button settingsButton;
        [SerializeField] private Button creditsButton;
        [SerializeField] private Button exitButton;
        [SerializeField] private TMP_Text continueStatusLabel;

        [Header("子页面")]
        [SerializeField] private GameObject settingsPage;
        [SerializeField] private GameSettingsView settingsView;
        [SerializeField] private Button settingsBackButton;
        [SerializeField] private GameObject creditsPage;
        [SerializeField] private Button creditsBackButton;
        [SerializeField] private CompendiumView compendiumView;
        [SerializeField] private TitleLeaderboardView leaderboardView;
        /// <summary>
        /// Not serialized: EnsureExclusiveModalUi finds or creates it in Awake, and it is null if
        /// the found object has no Image.
        /// </summary>
        private Image exclusiveModalBackdrop;
        /// <summary>
        /// Also set in EnsureExclusiveModalUi, from an existing child of that name or from
        /// CreateExclusiveModalCloseButton.
        /// </summary>
        private Button exclusiveModalCloseButton;

        public Button ContinueButton => continueButton;
        public Button StartButton => startButton;
        public Button CompendiumButton => compendiumButton;
        public Button LeaderboardButton => leaderboardButton;
        public Button SettingsButton => settingsButton;
        public Button CreditsButton => creditsButton;
        public Button ExitButton => exitButton;
        public System.Collections.Generic.IReadOnlyList<Button> CompendiumEntryButtons => boundCompendiumEntryButtons;
        public System.Collections.Generic.IReadOnlyList<Button> LeaderboardEntryButtons => boundLeaderboardEntryButtons;
        public TMP_Text ContinueStatusLabel => continueStatusLabel;
        public GameObject MainPage => mainPage;
        public GameObject SettingsPage => settingsPage;
        public GameObject CreditsPage => creditsPage;
        public CompendiumView CompendiumView => compendiumView;
        public TitleLeaderboardView LeaderboardView => leaderboardView;
        public Image ExclusiveModalBackdrop => exclusiveModalBackdrop;
        public Button ExclusiveModalCloseButton => exclusiveModalCloseButton;
        public string BackgroundIntroductionSceneName => backgroundIntroductionSceneName;
        public string CharacterSelectionSceneName => characterSelectionSceneName;
        public string GameplaySceneName => gameplaySceneName;
        /// <summary>
        /// Buttons that currently carry the OpenCompendium listener, so
        /// UnbindNavigationEntryButtons removes exactly those before a rebind.
        /// </summary>
        private readonly System.Collections.Generic.List<Button> boundCompendiumEntryButtons = new System.Collections.Generic.List<Button>();
        private readonly System.Collections.Generic.List<Button> boundLeaderboardEntryButtons = new System.Collections.Generic.List<Button>();
        [Header("流程")]
        [SerializeField] private string backgroundIntroductionSceneName = "BackgroundIntroduction";
        [SerializeField] private string characterSelectionSceneName = "CharacterSelection";
        [SerializeField] private string gameplaySceneName = "MainScene";

        private void Awake()
        {
            // Runs first so that exclusiveModalCloseButton exists before its listener is added
            // below.
            EnsureExclusiveModalUi();
            continueButton?.onClick.AddListener(ContinueGame);
            startButton?.onClick.AddListener(StartGame);
            RefreshNavigationEntryBindings();
            settingsButton?.onClick.AddListener(OpenSettings);
            creditsButton?.onClick.AddListener(OpenCredits);
            exitButton?.onClick.AddListener(ExitGame);
            settingsBackButton?.onClick.AddListener(ShowMainPage);
            creditsBackButton?.onClick.AddListener(ShowMainPage);
            exclusiveModalCloseButton?.onClick.AddListener(CloseExclusiveModal);
            compendiumView?.CloseButton?.onClick.AddListener(HandleEmbeddedModalClosed);
            leaderboardView?.CloseButton?.onClick.AddListener(HandleEmbeddedModalClosed);

            // Time.timeScale carries across scene loads, so it is set back to normal speed on
            // arrival.
            Time.timeScale = 1f;
            ShowMainPage();
            RefreshContinueState();
        }

        /// <summary>
        /// On the first enable this runs right after Awake and repeats its binding and refresh,
        /// which is harmless because the rebind unbinds first.
        /// </summary>
        private void OnEnable()
        {
            RefreshNavigationEntryBindings();
            RefreshContinueState();
        }

        /// <summary>
        /// Mirrors Awake; navigation entries are removed through the tracked lists because they can
        /// include buttons found by name.
        /// </summary>
        private void OnDestroy()
        {
            continueButton?.onClick.RemoveListener(ContinueGame);
            startButton?.onClick.RemoveListener(StartGame);
            UnbindNavigationEntryButtons();
            settingsButton?.onClick.RemoveListener(OpenSettings);
            creditsButton?.onClick.RemoveListener(OpenCredits);
            exitButton?.onClick.RemoveListener(ExitGame);
            settingsBackButton?.onClick.RemoveListener(ShowMainPage);
            creditsBackButton?.onClick.RemoveListener(ShowMainPage);
            exclusiveModalCloseButton?.onClick.RemoveListener(CloseExclusiveModal);
            compendiumView?.CloseButton?.onClick.RemoveListener(HandleEmbeddedModalClosed);
            leaderboardView?.CloseButton?.onClick.RemoveListener(HandleEmbeddedModalClosed);
        }

        /// <summary>
        /// Escape backs out one layer in this order: an open compendium, an open leaderboard, then
        /// the settings or credits page. On the main page it does nothing.
        /// </summary>
        private void Update()
        {
            if (!Input.GetKeyDown(KeyCode.Escape)) return;
            if (compendiumView != null && compendiumView.IsOpen) { CloseExclusiveModal(); return; }
            if (leaderboardView != null && leaderboardView.IsOpen) { CloseExclusiveModal(); return; }
            if (settingsPage != null && settingsPage.activeSelf) { ShowMainPage(); return; }
            if (creditsPage != null && creditsPage.activeSelf) ShowMainPage();
        }

        /// <summary>
        /// Replaces the serialized references when the screen is set up from code. Awake adds the
        /// button listeners, so these need to be assigned before Awake runs to be wired. The
        /// leaderboard button and view are set separately.
        /// </summary>
        public void ConfigureReferences(
            GameObject valueMainPage,
            Button valueContinueButton,
            Button valueStartButton,
            Button valueCompendiumButton,
            Button valueSettingsButton,
            Button valueCreditsButton,
            Button valueExitButton,
            TMP_Text valueContinueStatusLabel,
            GameObject valueSettingsPage,
            GameSettingsView valueSettingsView,
            Button valueSettingsBackButton,
            GameObject valueCreditsPage,
            Button valueCreditsBackButton,
            CompendiumView valueCompendiumView,
            string valueGameplaySceneName = "MainScene",
            string valueCharacterSelectionSceneName = "CharacterSelection",
            string valueBackgroundIntroductionSceneName = "BackgroundIntroduction")
        {
            mainPage = valueMainPage;
            continueButton = valueContinueButton;
            startButton = valueStartButton;
            compendiumButton = valueCompendiumButton;
            settingsButton = valueSettingsButton;
            creditsButton = valueCreditsButton;
            exitButton = valueExitButton;
            continueStatusLabel = valueContinueStatusLabel;
            settingsPage = valueSettingsPage;
            settingsView = valueSettingsView;
            settingsBackButton = valueSettingsBackButton;
            creditsPage = valueCreditsPage;
            creditsBackButton = valueCreditsBackButton;
            compendiumView = valueCompendiumView;
            // Blank or whitespace names fall back to the field defaults; for example, passing " "
            // stores "MainScene".
            gameplaySceneName = string.IsNullOrWhiteSpace(valueGameplaySceneName) ? "MainScene" : valueGameplaySceneName;
            characterSelectionSceneName = string.IsNullOrWhiteSpace(valueCharacterSelectionSceneName) ? "CharacterSelection" : valueCharacterSelectionSceneName;
            backgroundIntroductionSceneName = string.IsNullOrWhiteSpace(valueBackgroundIntroductionSceneName) ? "BackgroundIntroduction" : valueBackgroundIntroductionSceneName;
        }

        /// <summary>
        /// Reads the save file on every call. With no save, both the button and the label are
        /// hidden and the label text is cleared.
        /// </summary>
        public void RefreshContinueState()
        {
            RunSaveData save = RunSaveService.LoadFromFile();
            bool hasSave = save != null;
            if (continueButton != null)
            {
                continueButton.gameObject.SetActive(hasSave);
                continueButton.interactable = hasSave;
            }

            if (continueStatusLabel != null)
            {
                continueStatusLabel.gameObject.SetActive(hasSave);
                continueStatusLabel.text = hasSave ? FormatContinueSaveInfo(save) : string.Empty;
            }
        }

        /// <summary>
        /// Uses the save's sanitized player name, or the name LocalLeaderboardService.GetPlayerName
        /// gives for null when the save has none, then the day clamped to at least 1. For example,
        /// dayIndex 0 shows as day 1. A null save gives an empty string.
        /// </summary>
        public static string FormatContinueSaveInfo(RunSaveData save)
        {
            if (save == null) return string.Empty;
            string playerName = string.IsNullOrWhiteSpace(save.playerName)
                ? LocalLeaderboardService.GetPlayerName(null)
                : LocalLeaderboardService.SanitizePlayerName(save.playerName);
            return $"{playerName} · 第 {Mathf.Max(1, save.dayIndex)} 天";
        }

        /// <summary>
        /// Takes effect on the next RefreshNavigationEntryBindings, which Awake and OnEnable call.
        /// </summary>
        public void ConfigureLeaderboardReferences(Button valueLeaderboardButton, TitleLeaderboardView valueLeaderboardView)
        {
            leaderboardButton = valueLeaderboardButton;
            leaderboardView = valueLeaderboardView;
        }

        /// <summary>
        /// Rebinds from scratch. It binds the assigned compendium and leaderboard buttons first,
        /// then any main-page button, active or not, that is named Compendium or Leaderboard,
        /// optionally followed by a numbered suffix such as "Compendium (2)". A button reached
        /// twice is bound only once.
        /// </summary>
        public void RefreshNavigationEntryBindings()
        {
            UnbindNavigationEntryButtons();
            AddNavigationEntry(boundCompendiumEntryButtons, compendiumButton, OpenCompendium);
            AddNavigationEntry(boundLeaderboardEntryButtons, leaderboardButton, OpenLeaderboard);
            if (mainPage == null) return;
            foreach (Button button in mainPage.GetComponentsInChildren<Button>(true))
            {
                // A name that matches Compendium is not also tested against Leaderboard.
                if (MatchesNavigationEntryName(button.gameObject.name, "Compendium")) AddNavigationEntry(boundCompendiumEntryButtons, button, OpenCompendium);
                else if (MatchesNavigationEntryName(button.gameObject.name, "Leaderboard")) AddNavigationEntry(boundLeaderboardEntryButtons, button, OpenLeaderboard);
            }
        }

        /// <summary>
        /// Re-reads the file instead of relying on the button state, so a save removed since the
        /// last refresh only refreshes the menu. The save's appearance is confirmed and the save is
        /// handed to RunSaveService as pending before the gameplay scene loads.
        /// </summary>
        public void ContinueGame()
        {
            RunSaveData save = RunSaveService.LoadFromFile();
            if (save == null) { RefreshContinueState(); return; }
            CharacterAppearanceSelection.Confirm(save.skinId, save.hatId, save.clothingId);
            RunSaveService.SetPendingRestore(save);
            LoadScene(gameplaySceneName);
        }

        /// <summary>
        /// The saved run is cleared and appearance reset before LoadScene checks the scene, so this
        /// happens even if the introduction scene turns out to be unavailable.
        /// </summary>
        public void StartGame()
        {
            RunSaveService.Clear();
            CharacterAppearanceSelection.ResetForNewRun();
            LoadScene(backgroundIntroductionSceneName);
        }

        /// <summary>
        /// An unassigned view is searched for among the children, inactive ones included, and the
        /// result is kept. Its modal root and the view itself are activated before Open, then
        /// ShowExclusiveModal hides the pages and sets the layering.
        /// </summary>
        public void OpenCompendium()
        {
            if (compendiumView == null) compendiumView = GetComponentInChildren<CompendiumView>(true);
            if (compendiumView == null) { Debug.LogError("[TitleScreenView] The title screen has no compendium view to open.", this); return; }
            Transform modalRoot = ResolveExclusiveModalRoot(compendiumView.transform);
            if (modalRoot != null && !modalRoot.gameObject.activeSelf) modalRoot.gameObject.SetActive(true);
            if (!compendiumView.gameObject.activeSelf) compendiumView.gameObject.SetActive(true);
            compendiumView.Open();
            ShowExclusiveModal(modalRoot ?? compendiumView.transform);
        }

        /// <summary>
        /// Same steps as OpenCompendium, applied to the leaderboard view.
        /// </summary>
        public void OpenLeaderboard()
        {
            if (leaderboardView == null) leaderboardView = GetComponentInChildren<TitleLeaderboardView>(true);
            if (leaderboardView == null) { Debug.LogError("[TitleScreenView] The title screen has no leaderboard view to open.", this); return; }
            Transform modalRoot = ResolveExclusiveModalRoot(leaderboardView.transform);
            if (modalRoot != null && !modalRoot.gameObject.activeSelf) modalRoot.gameObject.SetActive(true);
            if (!leaderboardView.gameObject.activeSelf) leaderboardView.gameObject.SetActive(true);
            leaderboardView.Open();
            ShowExclusiveModal(modalRoot ?? leaderboardView.transform);
        }

        /// <summary>
        /// The settings page is made active before RefreshAll runs on its view.
        /// </summary>
        public void OpenSettings()
        {
            SetPage(settingsPage);
            settingsView?.RefreshAll();
        }

        public void OpenCredits() => SetPage(creditsPage);

        /// <summary>
        /// Hides the modal backdrop and close button as well as showing the page, so it also serves
        /// as a full reset to the main menu.
        /// </summary>
        public void ShowMainPage()
        {
            HideExclusiveModalUi();
            SetPage(mainPage);
            RefreshContinueState();
        }

        public void ExitGame() => Application.Quit();

        /// <summary>
        /// Activates only the given page among the three; passing null or any other object hides
        /// all three. Unassigned pages are skipped.
        /// </summary>
        private void SetPage(GameObject visiblePage)
        {
            if (mainPage != null) mainPage.SetActive(visiblePage == mainPage);
            if (settingsPage != null) settingsPage.SetActive(visiblePage == settingsPage);
            if (creditsPage != null) creditsPage.SetActive(visiblePage == creditsPage);
        }

        /// <summary>
        /// Hides all three pages, then reorders siblings: the backdrop goes first so it draws
        /// behind, and the modal root and then the close button go last so they draw on top.
        /// Sibling order only layers them against each other when they share a parent.
        /// </summary>
        private void ShowExclusiveModal(Transform modalRoot)
        {
            if (mainPage != null) mainPage.SetActive(false);
            if (settingsPage != null) settingsPage.SetActive(false);
            if (creditsPage != null) creditsPage.SetActive(false);
            if (exclusiveModalBackdrop != null)
            {
                exclusiveModalBackdrop.color = Color.black;
                exclusiveModalBackdrop.gameObject.SetActive(true);
                exclusiveModalBackdrop.transform.SetAsFirstSibling();
            }
            modalRoot?.SetAsLastSibling();
            if (exclusiveModalCloseButton != null)
            {
                exclusiveModalCloseButton.gameObject.SetActive(true);
                exclusiveModalCloseButton.transform.SetAsLastSibling();
            }
        }

        /// <summary>
        /// Returns the direct child of ModalLayer that contains the view, so a container around the
        /// view is shown with it. For example, a view at ModalLayer/Panel/Compendium yields Panel.
        /// Without a ModalLayer, or for a view outside it, the view itself is returned.
        /// </summary>
        private Transform ResolveExclusiveModalRoot(Transform viewTransform)
        {
            if (viewTransform == null) return null;
            Transform modalLayer = transform.Find("ModalLayer");
            if (modalLayer == null || !viewTransform.IsChildOf(modalLayer)) return viewTransform;
            Transform root = viewTransform;
            while (root.parent != null && root.parent != modalLayer) root = root.parent;
            return root;
        }

        /// <summary>
        /// Accepts the exact name, or the name, a space and a parenthesised integer. For
        /// "Leaderboard (3)": numberStart is 11 + 2 = 13, numberLength is 15 - 13 - 1 = 1, and "3"
        /// parses, so the result is true. "Leaderboard ()" gives a length of 0 and returns false.
        /// </summary>
        private static bool MatchesNavigationEntryName(string objectName, string destinationName)
        {
            if (string.Equals(objectName, destinationName, System.StringComparison.Ordinal)) return true;
            if (string.IsNullOrEmpty(objectName) || !objectName.StartsWith(destinationName + " (", System.StringComparison.Ordinal) || !objectName.EndsWith(")", System.StringComparison.Ordinal)) return false;
            int numberStart = destinationName.Length + 2;
            int numberLength = objectName.Length - numberStart - 1;
            return numberLength > 0 && int.TryParse(objectName.Substring(numberStart, numberLength), out _);
        }

        /// <summary>
        /// The Contains check skips buttons already tracked. Removing before adding keeps a single
        /// copy of the action even if the button already had it added at runtime but untracked.
        /// </summary>
        private static void AddNavigationEntry(System.Collections.Generic.List<Button> entries, Button button, UnityEngine.Events.UnityAction action)
        {
            if (button == null || entries.Contains(button)) return;
            button.onClick.RemoveListener(action);
            button.onClick.AddListener(action);
            entries.Add(button);
        }

        /// <summary>
        /// Only tracked buttons lose these actions, and both lists are emptied.
        /// </summary>
        private void UnbindNavigationEntryButtons()
        {
            for (int i = 0; i < boundCompendiumEntryButtons.Count; i++) boundCompendiumEntryButtons[i]?.onClick.RemoveListener(OpenCompendium);
            boundCompendiumEntryButtons.Clear();
            for (int i = 0; i < boundLeaderboardEntryButtons.Count; i++) boundLeaderboardEntryButtons[i]?.onClick.RemoveListener(OpenLeaderboard);
            boundLeaderboardEntryButtons.Clear();
        }

        /// <summary>
        /// Closes whichever view is active. The compendium object is also deactivated, but the
        /// leaderboard object stays active after Close. The backdrop and close button are then
        /// hidden, and the main page comes back with a fresh continue state.
        /// </summary>
        private void CloseExclusiveModal()
        {
            if (compendiumView != null && compendiumView.gameObject.activeSelf)
            {
                compendiumView.Close();
                compendiumView.gameObject.SetActive(false);
            }
            if (leaderboardView != null && leaderboardView.gameObject.activeSelf) leaderboardView.Close();
            HideExclusiveModalUi();
            SetPage(mainPage);
            RefreshContinueState();
        }

        /// <summary>
        /// Wired to each view's own close button. It does not call Close on either view; it only
        /// deactivates the compendium object and restores the main page.
        /// </summary>
        private void HandleEmbeddedModalClosed()
        {
            if (compendiumView != null) compendiumView.gameObject.SetActive(false);
            HideExclusiveModalUi();
            SetPage(mainPage);
            RefreshContinueState();
        }

        private void HideExclusiveModalUi()
        {
            if (exclusiveModalBackdrop != null) exclusiveModalBackdrop.gameObject.SetActive(false);
            if (exclusiveModalCloseButton != null) exclusiveModalCloseButton.gameObject.SetActive(false);
        }

        /// <summary>
        /// Looks under ModalLayer if there is one, otherwise under this object, and reuses existing
        /// children by name so repeated runs do not duplicate them. A new backdrop stretches over
        /// its parent and is a raycast target, so clicks stop at it rather than reaching what lies
        /// behind.
        /// </summary>
        private void EnsureExclusiveModalUi()
        {
            Transform parent = transform.Find("ModalLayer") ?? transform;
            Transform existingBackdrop = parent.Find("TitleExclusiveModalBackdrop");
            if (existingBackdrop == null)
            {
                var backdrop = new GameObject("TitleExclusiveModalBackdrop", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                backdrop.layer = parent.gameObject.layer;
                backdrop.transform.SetParent(parent, false);
                Stretch(backdrop.GetComponent<RectTransform>());
                exclusiveModalBackdrop = backdrop.GetComponent<Image>();
                exclusiveModalBackdrop.color = Color.black;
                exclusiveModalBackdrop.raycastTarget = true;
            }
            else exclusiveModalBackdrop = existingBackdrop.GetComponent<Image>();

            Transform existingClose = parent.Find("TitleExclusiveModalClose");
            if (existingClose == null) existingClose = CreateExclusiveModalCloseButton(parent).transform;
            exclusiveModalCloseButton = existingClose.GetComponent<Button>();
            // Both stay hidden until a modal is shown.
            HideExclusiveModalUi();
        }

        /// <summary>
        /// Clones the compendium's close button when there is one, otherwise builds an Image button
        /// with a white × label. Listeners added to the result at runtime are removed. It is then
        /// pinned by its top-right corner 28 units in from the parent's top-right corner, at 64 by
        /// 64.
        /// </summary>
        private GameObject CreateExclusiveModalCloseButton(Transform parent)
        {
            GameObject close;
            if (compendiumView != null && compendiumView.CloseButton != null)
            {
                close = Instantiate(compendiumView.CloseButton.gameObject, parent, false);
                close.name = "TitleExclusiveModalClose";
            }
            else
            {
                close = new GameObject("TitleExclusiveModalClose", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
                close.layer = parent.gameObject.layer;
                close.transform.SetParent(parent, false);
                close.GetComponent<Image>().color = new Color(0.36f, 0.48f, 0.22f, 1f);
                var label = new GameObject("Label", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI)) { layer = close.layer };
                label.transform.SetParent(close.transform, false);
                Stretch(label.GetComponent<RectTransform>());
                TextMeshProUGUI text = label.GetComponent<TextMeshProUGUI>();
                text.text = "×";
                text.fontSize = 48;
                text.alignment = TextAlignmentOptions.Center;
                text.color = Color.white;
                text.raycastTarget = false;
            }
            close.GetComponent<Button>()?.onClick.RemoveAllListeners();
            RectTransform rect = close.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.one;
            rect.anchoredPosition = new Vector2(-28f, -28f);
            rect.sizeDelta = new Vector2(64f, 64f);
            return close;
        }

        /// <summary>
        /// Fills the parent exactly: anchors at opposite corners with zero offset and size delta.
        /// </summary>
        private static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = Vector2.zero;
        }

        /// <summary>
        /// Time scale is reset before the check. A blank name, or one that cannot be loaded from
        /// the build, is logged and leaves the title screen in place.
        /// </summary>
        private void LoadScene(string sceneName)
        {
            Time.timeScale = 1f;
            if (string.IsNullOrWhiteSpace(sceneName) || !Application.CanStreamedLevelBeLoaded(sceneName))
            {
                Debug.LogError($"[TitleScreenView] Scene '{sceneName}' is not available in Build Settings.", this);
                return;
            }
            SceneTransitionLoader.LoadScene(sceneName);
        }
    }
}
