/*
 * Runs the in-game pause menu. Escape opens it only while gameplay is ready. Opening saves the
 * current game speed, sets time to zero and pushes a modal block and hover suppression on
 * GameplayInputGate. Closing pops both and restores the saved speed. The main, settings and help
 * pages are shown one at a time through SetPage, and a restart confirmation overlay sits on top of
 * them. If no confirmation panel is assigned, Awake builds one by cloning the restart and continue
 * buttons. Return to title, restart and quit all first go through PrepareToLeave, which hides the
 * menu at once and resets time to normal speed.
 */
using Fenberio.Appearance;
using Fenberio.Gameplay;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace Fenberio.UI
{
	[DisallowMultipleComponent]
	[DefaultExecutionOrder(-10000)]
	[AddComponentMenu("Fenberio/UI/Pause Menu View")]
	public sealed class PauseMenuView : MonoBehaviour
	{
		[Header("入口与页面")]
		[SerializeField]
		private GameObject modalRoot;
		[SerializeField]
		private GameObject mainPage;
		[SerializeField]
		private GameObject settingsPage;
		[SerializeField]
		private GameObject helpPage;
		/// <summary>
		/// Keeps references that were serialized under the old field name when the scene or prefab
		/// loads.
		/// </summary>
		[FormerlySerializedAs("restartConfirmationPage")]
		[SerializeField]
		private GameObject restartConfirmationPanel;
		[Header("场景")]
		[SerializeField]
		[Tooltip("已加入 Build Settings 时返回该标题场景；找不到时重新加载当前场景并回到选角。")]
		string titleSceneName = "Title";
		[SerializeField]
		string gameplaySceneName = "MainScene";

		[Header("主菜单按钮")]
		[SerializeField]
		private Button continueButton;
		[SerializeField]
		private Button restartButton;
		[SerializeField]
		private Button settingsButton;
		[SerializeField]
		private Button helpButton;
		[SerializeField]
		private Button returnToTitleButton;
		[SerializeField]
		private Button exitButton;
		[Header("子页面按钮")]
		[SerializeField]
		private Button settingsBackButton;
		[SerializeField]
		private Button helpBackButton;
		[SerializeField]
		private Button restartConfirmButton;
		[SerializeField]
		private Button restartCancelButton;

		/// <summary>
		/// Logical open state; SetOpen changes it at once, before any slide animation has finished.
		/// </summary>
		private bool isOpen;
		/// <summary>
		/// Speed restored on close. It is only overwritten by a value above 0.0001, so opening
		/// while time is already stopped keeps the earlier speed (1 by default).
		/// </summary>
		private float speedBeforePause = 1f;
		private UIPanelSlideTransition panelTransition;
		/// <summary>
		/// Snapshot taken by SuspendForHybridizationShortcut and consumed by
		/// ResumeAfterHybridizationShortcut to put back the page and the confirmation overlay.
		/// </summary>
		private bool suspendedForHybridizationShortcut;
		private GameObject pageBeforeHybridizationShortcut;
		private bool restartConfirmationBeforeHybridizationShortcut;

		public bool IsOpen => isOpen;
		public Button RestartButton => restartButton;
		public Button RestartConfirmButton => restartConfirmButton;
		public Button RestartCancelButton => restartCancelButton;
		public bool IsMainPageVisible => mainPage != null && mainPage.activeSelf;
		public bool IsRestartConfirmationVisible => restartConfirmationPanel != null && restartConfirmationPanel.activeSelf;
		public bool IsSuspendedForHybridizationShortcut => suspendedForHybridizationShortcut;

		private void Awake()
		{
			// Must run before the listener wiring below, because it may create
			// restartConfirmButton and restartCancelButton, which then get their listeners here.
			EnsureRestartConfirmationPage();
			continueButton?.onClick.AddListener(Close);
			restartButton?.onClick.AddListener(ShowRestartConfirmation);
			settingsButton?.onClick.AddListener(ShowSettings);
			helpButton?.onClick.AddListener(ShowHelp);
			returnToTitleButton?.onClick.AddListener(ReturnToTitle);
			exitButton?.onClick.AddListener(ExitGame);
			settingsBackButton?.onClick.AddListener(ShowMain);
			helpBackButton?.onClick.AddListener(ShowMain);
			restartConfirmButton?.onClick.AddListener(RestartGame);
			restartCancelButton?.onClick.AddListener(HideRestartConfirmation);
			panelTransition = UIPanelSlideTransition.GetMounted(modalRoot);
			// Starts hidden without touching time. Since isOpen is already false, no modal block
			// or hover suppression is popped.
			SetOpen(false, false);
		}

		private void OnEnable()
		{
			GameplayInputGate.GameplayReadyChanged += HandleGameplayReadyChanged;
		}

		private void OnDisable()
		{
			GameplayInputGate.GameplayReadyChanged -= HandleGameplayReadyChanged;
		}

		private void OnDestroy()
		{
			continueButton?.onClick.RemoveListener(Close);
			restartButton?.onClick.RemoveListener(ShowRestartConfirmation);
			settingsButton?.onClick.RemoveListener(ShowSettings);
			helpButton?.onClick.RemoveListener(ShowHelp);
			returnToTitleButton?.onClick.RemoveListener(ReturnToTitle);
			exitButton?.onClick.RemoveListener(ExitGame);
			settingsBackButton?.onClick.RemoveListener(ShowMain);
			helpBackButton?.onClick.RemoveListener(ShowMain);
			restartConfirmButton?.onClick.RemoveListener(RestartGame);
			restartCancelButton?.onClick.RemoveListener(HideRestartConfirmation);
		}
		private void Update()
		{
			if (!GameplayInputGate.IsGameplayReady || !Input.GetKeyDown(KeyCode.Escape))
			{
				return;
			}
			HandleEscapePressed();
		}

		/// <summary>
		/// Each Escape peels one layer off the open menu: the confirmation overlay first, then a
		/// sub-page back to main, then the menu itself. When the menu is closed, Escape first lets
		/// the topmost sub-interface close. It does not open the menu while another modal block or
		/// visible slide panel exists.
		/// </summary>
		public void HandleEscapePressed()
		{
			// Marked handled on every path, including the ones that end up doing nothing.
			EscapeSubInterfaceStack.MarkHandled();
			if (isOpen)
			{
				if (IsRestartConfirmationVisible)
				{
					HideRestartConfirmation();
					return;
				}
				if (!IsMainPageVisible)
				{
					ShowMain();
					return;
				}
				Close();
				return;
			}
			if (EscapeSubInterfaceStack.TryCloseTopmost() || GameplayInputGate.HasModalBlock || UIPanelSlideTransition.HasVisiblePanel)
			{
				return;
			}
			Open();
		}

		public void Open()
		{
			if (!GameplayInputGate.IsGameplayReady || isOpen)
			{
				return;
			}
			suspendedForHybridizationShortcut = false;
			// Moves the menu to the end of its siblings so it draws above them.
			transform.SetAsLastSibling();
			// Reads the speed from TimeController when present, otherwise from Time.timeScale. For
			// example, speed 2 is stored and restored on close, while speed 0 leaves the previous
			// value in place.
			float currentSpeed = TimeController.Instance != null ? TimeController.Instance.timeSpeedMultiplier : Time.timeScale;
			if (currentSpeed > 0.0001f)
			{
				speedBeforePause = currentSpeed;
			}
			SetOpen(true, updateTime: true);
		}

		public void Close()
		{
			if (!isOpen)
			{
				return;
			}
			suspendedForHybridizationShortcut = false;
			SetOpen(false, updateTime: true);
		}

		public void SuspendForHybridizationShortcut()
		{
			if (!isOpen)
			{
				return;
			}
			pageBeforeHybridizationShortcut = ResolveVisiblePage();
			restartConfirmationBeforeHybridizationShortcut = IsRestartConfirmationVisible;
			suspendedForHybridizationShortcut = true;
			// Closing with updateTime resumes time and starts the animated hide, and
			// HideImmediately is then called on the transition as well.
			SetOpen(false, updateTime: true);
			panelTransition?.HideImmediately();
		}

		public void ResumeAfterHybridizationShortcut()
		{
			if (!suspendedForHybridizationShortcut)
			{
				return;
			}
			// Copies are taken and the flag cleared before calling Open. Open's SetOpen calls
			// ShowMain, which resets the page and hides the confirmation, so the restore must come
			// after it.
			GameObject restoredPage = pageBeforeHybridizationShortcut;
			bool restoredRestartConfirmation = restartConfirmationBeforeHybridizationShortcut;
			suspendedForHybridizationShortcut = false;
			Open();
			if (restoredPage != null)
			{
				SetPage(restoredPage);
			}
			if (restoredRestartConfirmation)
			{
				ShowRestartConfirmation();
			}
			pageBeforeHybridizationShortcut = null;
			restartConfirmationBeforeHybridizationShortcut = false;
		}

		/// <summary>
		/// Falls back to mainPage when neither settings nor help is active.
		/// </summary>
		private GameObject ResolveVisiblePage()
		{
			if (settingsPage != null && settingsPage.activeSelf)
			{
				return settingsPage;
			}
			if (helpPage != null && helpPage.activeSelf)
			{
				return helpPage;
			}
			return mainPage;
		}

		public void ShowMain()
		{
			// Only ShowMain clears the confirmation overlay; ShowSettings and ShowHelp leave it as
			// it is.
			HideRestartConfirmation();
			SetPage(mainPage);
		}

		public void ShowSettings()
		{
			SetPage(settingsPage);
		}

		public void ShowHelp()
		{
			SetPage(helpPage);
		}

		public void ShowRestartConfirmation()
		{
			EnsureRestartConfirmationPage();
			if (restartConfirmationPanel == null)
			{
				return;
			}
			// Placed last among its siblings so the overlay draws over the pages.
			restartConfirmationPanel.transform.SetAsLastSibling();
			restartConfirmationPanel.SetActive(true);
		}

		public void HideRestartConfirmation()
		{
			if (restartConfirmationPanel != null)
			{
				restartConfirmationPanel.SetActive(false);
			}
		}

		public void ReturnToTitle()
		{
			PrepareToLeave();
			CharacterAppearanceSelection.ResetForNewRun();
			// CanStreamedLevelBeLoaded is true only for scenes included in Build Settings.
			// Otherwise the active scene is reloaded by build index; a scene with index -1 (not in
			// the build) falls back to index 0.
			if (!string.IsNullOrWhiteSpace(titleSceneName) && Application.CanStreamedLevelBeLoaded(titleSceneName))
			{
				SceneTransitionLoader.LoadTitleScene(titleSceneName);
				return;
			}
			Scene activeScene = SceneManager.GetActiveScene();
			SceneTransitionLoader.LoadScene(activeScene.buildIndex >= 0 ? activeScene.buildIndex : 0);
		}

		public void RestartGame()
		{
			PrepareToLeave();
			if (!string.IsNullOrWhiteSpace(gameplaySceneName) && Application.CanStreamedLevelBeLoaded(gameplaySceneName))
			{
				SceneTransitionLoader.LoadScene(gameplaySceneName);
				return;
			}
			Scene activeScene = SceneManager.GetActiveScene();
			SceneTransitionLoader.LoadScene(activeScene.buildIndex >= 0 ? activeScene.buildIndex : 0);
		}

		public void ExitGame()
		{
			PrepareToLeave();
			Application.Quit();
		}

		/// <summary>
		/// Central open/close step. Hiding is animated when updateTime is true and immediate
		/// otherwise. Without a slide transition, modalRoot is toggled directly.
		/// </summary>
		private void SetOpen(bool open, bool updateTime)
		{
			bool wasOpen = isOpen;
			isOpen = open;
			if (panelTransition == null)
			{
				panelTransition = UIPanelSlideTransition.GetMounted(modalRoot);
			}
			if (panelTransition != null)
			{
				if (open)
				{
					panelTransition.Show();
				}
				else if (updateTime)
				{
					panelTransition.Hide(null);
				}
				else
				{
					panelTransition.HideImmediately();
				}
			}
			else if (modalRoot != null && modalRoot.activeSelf != open)
			{
				modalRoot.SetActive(open);
			}
			if (open)
			{
				ShowMain();
			}
			else
			{
				HideRestartConfirmation();
			}
			// The push or pop happens only when the state actually changes, so repeated calls with
			// the same value keep GameplayInputGate's counts balanced.
			if (open != wasOpen)
			{
				if (open)
				{
					GameplayInputGate.PushModalBlock();
					GameplayInputGate.PushHoverSuppression();
				}
				else
				{
					GameplayInputGate.PopModalBlock();
					GameplayInputGate.PopHoverSuppression();
				}
			}
			if (!updateTime)
			{
				return;
			}
			// Opening sets speed 0. Closing restores speedBeforePause with a floor of 0.01, so a
			// stored 0 would resume at 0.01 instead of staying frozen.
			float targetSpeed = open ? 0f : Mathf.Max(0.01f, speedBeforePause);
			if (TimeController.Instance != null)
			{
				TimeController.Instance.SetSpeed(targetSpeed);
			}
			else
			{
				Time.timeScale = targetSpeed;
			}
		}

		/// <summary>
		/// Activates exactly the matching page among the three. Passing null or any other object
		/// hides all of them.
		/// </summary>
		private void SetPage(GameObject page)
		{
			if (mainPage != null)
			{
				mainPage.SetActive(page == mainPage);
			}
			if (settingsPage != null)
			{
				settingsPage.SetActive(page == settingsPage);
			}
			if (helpPage != null)
			{
				helpPage.SetActive(page == helpPage);
			}
		}

		/// <summary>
		/// Builds a confirmation panel at runtime unless the panel and both of its buttons are
		/// already assigned. It needs mainPage, restartButton and continueButton as style and
		/// button templates. The panel is parented to modalRoot, or else to the grandparent of
		/// mainPage.
		/// </summary>
		private void EnsureRestartConfirmationPage()
		{
			if (restartConfirmationPanel != null && restartConfirmButton != null && restartCancelButton != null)
			{
				return;
			}
			if (mainPage == null || restartButton == null || continueButton == null)
			{
				return;
			}
			Transform mainPageParent = mainPage.transform.parent;
			Transform modalContentParent = modalRoot != null ? modalRoot.transform : mainPageParent?.parent;
			if (modalContentParent == null || mainPageParent == null)
			{
				return;
			}
			restartConfirmationPanel = new GameObject(
				"RestartConfirmationPanel",
				typeof(RectTransform),
				typeof(Image));
			restartConfirmationPanel.layer = mainPage.layer;
			restartConfirmationPanel.transform.SetParent(modalContentParent, false);
			Stretch(restartConfirmationPanel.GetComponent<RectTransform>());
			Image overlay = restartConfirmationPanel.GetComponent<Image>();
			// A semi-transparent black overlay that is a raycast target, so it catches clicks
			// meant for the pages beneath while the confirmation is shown.
			overlay.color = new Color(0f, 0f, 0f, 0.68f);
			overlay.raycastTarget = true;
			GameObject window = new GameObject(
				"Window",
				typeof(RectTransform),
				typeof(Image));
			window.layer = mainPage.layer;
			window.transform.SetParent(restartConfirmationPanel.transform, false);
			RectTransform windowRect = window.GetComponent<RectTransform>();
			windowRect.pivot = new Vector2(0.5f, 0.5f);
			windowRect.anchorMin = windowRect.anchorMax = new Vector2(0.5f, 0.5f);
			windowRect.anchoredPosition = Vector2.zero;
			windowRect.sizeDelta = new Vector2(480f, 380f);
			// The window copies the Image style of mainPage's parent, or uses a dark default when
			// that parent has no Image.
			CopyImageStyle(mainPageParent.GetComponent<Image>(), window.GetComponent<Image>());
			// Looks for a "Title" text under mainPage first, then under its parent, to borrow its
			// font and colour.
			var titleStyle = mainPage.transform.Find("Title")?.GetComponent<TMPro.TMP_Text>();
			if (titleStyle == null)
			{
				titleStyle = mainPageParent.Find("Title")?.GetComponent<TMPro.TMP_Text>();
			}
			// Positions are measured down from the top of the 380-high window. The title sits at
			// 40, the message spans 105 to 225, the confirm button starts at 230 and the cancel
			// button at 300.
			CreateRuntimeText(
				window.transform,
				"Title",
				"确认重新开始？",
				new Vector2(0f, -40f),
				new Vector2(440f, 54f),
				32f,
				titleStyle);
			CreateRuntimeText(
				window.transform,
				"Message",
				"当前游戏进度将丢失。\n确定要重新开始吗？",
				new Vector2(0f, -105f),
				new Vector2(440f, 120f),
				22f,
				titleStyle);
			restartConfirmButton = CloneButton(restartButton, window.transform, "Confirm", "确认重新开始", -230f);
			restartCancelButton = CloneButton(continueButton, window.transform, "Cancel", "取消", -300f);
			// Built hidden; ShowRestartConfirmation reveals it.
			restartConfirmationPanel.SetActive(false);
		}

		private static void CopyImageStyle(Image source, Image target)
		{
			if (target == null)
			{
				return;
			}
			if (source == null)
			{
				target.color = new Color(0.075f, 0.065f, 0.055f, 0.98f);
				target.raycastTarget = true;
				return;
			}
			target.sprite = source.sprite;
			target.overrideSprite = source.overrideSprite;
			target.type = source.type;
			target.preserveAspect = source.preserveAspect;
			target.fillCenter = source.fillCenter;
			target.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
			target.material = source.material;
			target.color = source.color;
			target.raycastTarget = true;
		}

		private static Button CloneButton(Button source, Transform parent, string objectName, string label, float anchoredY)
		{
			GameObject clone = Instantiate(source.gameObject, parent);
			clone.name = objectName;
			Button button = clone.GetComponent<Button>();
			// Replacing the event drops the persistent listeners copied from the source button.
			// Only the listeners added in Awake then apply to the clone.
			button.onClick = new Button.ButtonClickedEvent();
			RectTransform rect = clone.GetComponent<RectTransform>();
			// Anchored to the top centre of the parent, so anchoredY is a downward offset from its
			// top edge.
			rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 1f);
			rect.pivot = new Vector2(0.5f, 1f);
			rect.anchoredPosition = new Vector2(0f, anchoredY);
			SetText(clone, label);
			return button;
		}

		private static void SetText(GameObject root, string value)
		{
			// Uses the first TMP_Text found, including inactive ones. If there is none, the cloned
			// label stays unchanged.
			TMPro.TMP_Text text = root.GetComponentInChildren<TMPro.TMP_Text>(true);
			if (text != null)
			{
				text.text = value;
			}
		}

		private static TMPro.TMP_Text CreateRuntimeText(
			Transform parent,
			string objectName,
			string value,
			Vector2 anchoredPosition,
			Vector2 size,
			float fontSize,
			TMPro.TMP_Text styleSource)
		{
			GameObject textObject = new GameObject(
				objectName,
				typeof(RectTransform),
				typeof(TMPro.TextMeshProUGUI))
			{
				layer = parent.gameObject.layer
			};
			textObject.transform.SetParent(parent, false);
			RectTransform rect = textObject.GetComponent<RectTransform>();
			rect.pivot = new Vector2(0.5f, 1f);
			rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 1f);
			rect.anchoredPosition = anchoredPosition;
			rect.sizeDelta = size;
			TMPro.TMP_Text text = textObject.GetComponent<TMPro.TMP_Text>();
			// Without a style source, the text uses TMP's default font asset and white.
			text.font = styleSource != null ? styleSource.font : TMPro.TMP_Settings.defaultFontAsset;
			text.color = styleSource != null ? styleSource.color : Color.white;
			text.text = value;
			text.fontSize = fontSize;
			text.alignment = TMPro.TextAlignmentOptions.Center;
			text.enableWordWrapping = true;
			text.raycastTarget = false;
			return text;
		}

		private static void Stretch(RectTransform rect)
		{
			rect.anchorMin = Vector2.zero;
			rect.anchorMax = Vector2.one;
			rect.pivot = new Vector2(0.5f, 0.5f);
			rect.offsetMin = Vector2.zero;
			rect.offsetMax = Vector2.zero;
			rect.localScale = Vector3.one;
		}

		/// <summary>
		/// Unlike SetOpen, this always hides without animation and resets speed to exactly 1
		/// instead of speedBeforePause, ready for a scene change or quit. Blocks are popped only if
		/// the menu was open, so the counts stay balanced.
		/// </summary>
		private void PrepareToLeave()
		{
			bool wasOpen = isOpen;
			isOpen = false;
			if (panelTransition == null)
			{
				panelTransition = UIPanelSlideTransition.GetMounted(modalRoot);
			}
			if (panelTransition != null)
			{
				panelTransition.HideImmediately();
			}
			else if (modalRoot != null)
			{
				modalRoot.SetActive(false);
			}
			if (wasOpen)
			{
				GameplayInputGate.PopModalBlock();
				GameplayInputGate.PopHoverSuppression();
			}
			if (TimeController.Instance != null)
			{
				TimeController.Instance.SetSpeed(1f);
			}
			else
			{
				Time.timeScale = 1f;
			}
		}

		private void HandleGameplayReadyChanged(bool ready)
		{
			// If gameplay stops being ready while the menu is open, the menu closes and restores
			// time so it does not stay paused.
			if (!ready && isOpen)
			{
				SetOpen(false, updateTime: true);
			}
		}
	}
}
