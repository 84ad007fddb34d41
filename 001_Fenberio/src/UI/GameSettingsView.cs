/*
 * Binds a settings panel's controls to the game's audio, display, free-look camera, details
 * display, attack mode and performance mode settings. Awake first finds or clones any unassigned
 * rows under the panel's scroll content, then wires each control's callback and builds the
 * resolution list. OnEnable subscribes to the static preference and volume events and pushes
 * current state into every control; OnDisable unsubscribes, and OnDestroy removes the control
 * listeners. Refreshes write through SetIsOnWithoutNotify and SetValueWithoutNotify so that
 * syncing a control does not fire its own setter back. Fullscreen and resolution are stored in
 * PlayerPrefs, and a static hook reapplies them after the first scene load.
 */
using System.Collections.Generic;
using Fenberio.Combat;
using Fenberio.Core;
using Fenberio.Exploration;
using Fenberio.Managers;
using Fenberio.Platform;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Fenberio.UI
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Game Settings View")]
    public sealed class GameSettingsView : MonoBehaviour
    {
        /// <summary>
        /// These keys are shared by the setters and ApplySavedDisplaySettings, so renaming one
        /// orphans values already saved on players' machines.
        /// </summary>
        private const string FullscreenKey = "Fenberio.Video.Fullscreen";
        private const string ResolutionWidthKey = "Fenberio.Video.Width";
        private const string ResolutionHeightKey = "Fenberio.Video.Height";

        [Header("音频")]
        [SerializeField] private Slider masterVolume;
        [SerializeField] private Slider musicVolume;
        [SerializeField] private Slider sfxVolume;
        [SerializeField] private Toggle muteToggle;

        [Header("显示")]
        [SerializeField] private Toggle fullscreenToggle;
        [SerializeField] private TMP_Dropdown resolutionDropdown;

        [Header("操控")]
        [SerializeField] private Slider freeLookSensitivitySlider;
        [SerializeField] private Toggle freeLookInvertXToggle;
        [SerializeField] private Toggle freeLookInvertYToggle;

        [Header("详情显示")]
        [SerializeField] private Toggle detailsDisplayModeToggle;
        [SerializeField] private TMP_Text detailsDisplayModeLabel;
        [SerializeField] private Toggle pauseOnWorldDetailsToggle;
        [SerializeField] private TMP_Text pauseOnWorldDetailsLabel;
        [SerializeField] private Slider worldDetailsTimeScaleSlider;
        [SerializeField] private TMP_Text worldDetailsTimeScaleLabel;

        [Header("攻击方式")]
        [SerializeField] private Toggle automaticAttackToggle;
        [SerializeField] private TMP_Text attackModeLabel;

        [Header("性能")]
        [SerializeField] private Toggle performanceModeToggle;
        [SerializeField] private TMP_Text performanceModeLabel;

        /// <summary>
        /// Unique width and height pairs whose indices match the dropdown's options one to one;
        /// SetResolution and SelectCurrentResolution both depend on that alignment.
        /// </summary>
        private readonly List<Vector2Int> resolutions = new List<Vector2Int>();

        /// <summary>
        /// The SoundManager whose values were last pushed into the audio controls; Update compares
        /// it with the live instance to notice a replacement.
        /// </summary>
        private SoundManager observedSoundManager;

        private void Awake()
        {
            // The Resolve calls run before any AddListener so that controls found or cloned here
            // get their callbacks too. Their order also matters, because later calls use rows
            // named by earlier ones as templates: Item_DetailsDisplayMode for the pause and attack
            // rows, and Item_AttackMode for the performance row.
            ResolveDetailsDisplayModeControl();
            ResolvePauseOnWorldDetailsControl();
            ResolveWorldDetailsTimeScaleControl();
            ResolveAttackModeControl();
            ResolvePerformanceModeControl();
            // Each null-conditional skips a control that is unassigned and could not be resolved,
            // so partial panels still work.
            masterVolume?.onValueChanged.AddListener(SetMasterVolume);
            musicVolume?.onValueChanged.AddListener(SetMusicVolume);
            sfxVolume?.onValueChanged.AddListener(SetSfxVolume);
            muteToggle?.onValueChanged.AddListener(SetMuted);
            fullscreenToggle?.onValueChanged.AddListener(SetFullscreen);
            resolutionDropdown?.onValueChanged.AddListener(SetResolution);
            freeLookSensitivitySlider?.onValueChanged.AddListener(SetFreeLookSensitivity);
            freeLookInvertXToggle?.onValueChanged.AddListener(SetFreeLookInvertX);
            freeLookInvertYToggle?.onValueChanged.AddListener(SetFreeLookInvertY);
            detailsDisplayModeToggle?.onValueChanged.AddListener(SetHoverDetailsEnabled);
            pauseOnWorldDetailsToggle?.onValueChanged.AddListener(SetPauseOnWorldDetailsEnabled);
            worldDetailsTimeScaleSlider?.onValueChanged.AddListener(SetWorldDetailsTimeScale);
            automaticAttackToggle?.onValueChanged.AddListener(SetAutomaticAttackEnabled);
            performanceModeToggle?.onValueChanged.AddListener(SetPerformanceModeEnabled);
            // Runs after the dropdown listener is attached, but it selects the current size
            // without notifying, so building the list does not call SetResolution.
            BuildResolutionOptions();
        }

        private void OnEnable()
        {
            // These are static events, so the matching removals in OnDisable keep a hidden or
            // destroyed view from being called. RefreshAll catches any change that happened while
            // the panel was disabled.
            SoundManager.VolumeChanged += RefreshAudio;
            DetailsDisplayPreferences.ModeChanged += HandleDetailsDisplayModeChanged;
            DetailsDisplayPreferences.PauseOnWorldDetailsChanged += HandlePauseOnWorldDetailsChanged;
            DetailsDisplayPreferences.WorldDetailsTimeScaleChanged += HandleWorldDetailsTimeScaleChanged;
            PlayerAttackPreferences.ModeChanged += HandleAttackModeChanged;
            PerformanceModePreferences.ModeChanged += HandlePerformanceModeChanged;
            RefreshAll();
        }

        private void OnDisable()
        {
            SoundManager.VolumeChanged -= RefreshAudio;
            DetailsDisplayPreferences.ModeChanged -= HandleDetailsDisplayModeChanged;
            DetailsDisplayPreferences.PauseOnWorldDetailsChanged -= HandlePauseOnWorldDetailsChanged;
            DetailsDisplayPreferences.WorldDetailsTimeScaleChanged -= HandleWorldDetailsTimeScaleChanged;
            PlayerAttackPreferences.ModeChanged -= HandleAttackModeChanged;
            PerformanceModePreferences.ModeChanged -= HandlePerformanceModeChanged;
        }

        private void OnDestroy()
        {
            // Mirrors the AddListener calls in Awake, control for control.
            masterVolume?.onValueChanged.RemoveListener(SetMasterVolume);
            musicVolume?.onValueChanged.RemoveListener(SetMusicVolume);
            sfxVolume?.onValueChanged.RemoveListener(SetSfxVolume);
            muteToggle?.onValueChanged.RemoveListener(SetMuted);
            fullscreenToggle?.onValueChanged.RemoveListener(SetFullscreen);
            resolutionDropdown?.onValueChanged.RemoveListener(SetResolution);
            freeLookSensitivitySlider?.onValueChanged.RemoveListener(SetFreeLookSensitivity);
            freeLookInvertXToggle?.onValueChanged.RemoveListener(SetFreeLookInvertX);
            freeLookInvertYToggle?.onValueChanged.RemoveListener(SetFreeLookInvertY);
            detailsDisplayModeToggle?.onValueChanged.RemoveListener(SetHoverDetailsEnabled);
            pauseOnWorldDetailsToggle?.onValueChanged.RemoveListener(SetPauseOnWorldDetailsEnabled);
            worldDetailsTimeScaleSlider?.onValueChanged.RemoveListener(SetWorldDetailsTimeScale);
            automaticAttackToggle?.onValueChanged.RemoveListener(SetAutomaticAttackEnabled);
            performanceModeToggle?.onValueChanged.RemoveListener(SetPerformanceModeEnabled);
        }

        private void Update()
        {
            // Polls every frame so the audio controls resync when a SoundManager appears or is
            // replaced. If the instance becomes null, RefreshAudio returns early and the controls
            // keep their last values.
            if (observedSoundManager == SoundManager.Instance)
            {
                return;
            }

            observedSoundManager = SoundManager.Instance;
            RefreshAudio();
        }

        public void RefreshAll()
        {
            // Recording the instance here stops Update from repeating the same audio refresh on
            // the next frame.
            observedSoundManager = SoundManager.Instance;
            RefreshAudio();
            if (fullscreenToggle != null)
            {
                // Reflects the live window state rather than the saved PlayerPrefs value.
                fullscreenToggle.SetIsOnWithoutNotify(Screen.fullScreen);
            }

            SelectCurrentResolution();
            RefreshFreeLookSensitivity();
            RefreshFreeLookInvert();
            RefreshDetailsDisplayMode();
            RefreshPauseOnWorldDetails();
            RefreshWorldDetailsTimeScale();
            RefreshAttackMode();
            RefreshPerformanceMode();
        }

        /// <summary>
        /// Returns early when both fields are assigned in the inspector. Otherwise it looks under
        /// the fixed Scroll View/Viewport/Content path, reuses a row with the expected name, or
        /// clones the fullscreen row and inserts the clone right after it. If any step finds
        /// nothing, the fields stay null and every later use is skipped.
        /// </summary>
        private void ResolveDetailsDisplayModeControl()
        {
            if (detailsDisplayModeToggle != null && detailsDisplayModeLabel != null)
            {
                return;
            }

            Transform content = transform.Find("Scroll View/Viewport/Content");
            if (content == null)
            {
                return;
            }

            Transform item = content.Find("Item_DetailsDisplayMode");
            if (item == null)
            {
                Transform source = content.Find("Item_Fullscreen");
                if (source == null)
                {
                    return;
                }

                item = Instantiate(source.gameObject, content, false).transform;
                item.name = "Item_DetailsDisplayMode";
                // The cloned row is already a child here, so childCount - 1 is the last valid
                // index. For example, with the source at index 2 of 5 children, the clone makes 6
                // and moves from index 5 to 3.
                item.SetSiblingIndex(Mathf.Min(source.GetSiblingIndex() + 1, content.childCount - 1));
            }

            if (detailsDisplayModeToggle == null)
            {
                // Takes the first Toggle in the row's hierarchy, including inactive ones. The
                // rename gives the cloned control a name of its own instead of the template's.
                detailsDisplayModeToggle = item.GetComponentInChildren<Toggle>(true);
                if (detailsDisplayModeToggle != null)
                {
                    detailsDisplayModeToggle.gameObject.name = "DetailsDisplayMode";
                }
            }

            if (detailsDisplayModeLabel == null)
            {
                detailsDisplayModeLabel = item.GetComponentInChildren<TMP_Text>(true);
                if (detailsDisplayModeLabel != null)
                {
                    detailsDisplayModeLabel.gameObject.name = "DetailsDisplayModeLabel";
                }
            }
        }

        /// <summary>
        /// The toggle mirrors DetailsDisplayPreferences.UsesHover but is always made
        /// non-interactable, and the label gets fixed text whatever the mode is.
        /// </summary>
        private void RefreshDetailsDisplayMode()
        {
            bool hover = DetailsDisplayPreferences.UsesHover;
            detailsDisplayModeToggle?.SetIsOnWithoutNotify(hover);
            if (detailsDisplayModeToggle != null)
            {
                detailsDisplayModeToggle.interactable = false;
            }

            if (detailsDisplayModeLabel != null)
            {
                detailsDisplayModeLabel.text = "暂停时悬浮，运行时右键";
            }
        }

        private void ResolvePauseOnWorldDetailsControl()
        {
            if (pauseOnWorldDetailsToggle != null && pauseOnWorldDetailsLabel != null)
            {
                return;
            }

            Transform content = transform.Find("Scroll View/Viewport/Content");
            if (content == null)
            {
                return;
            }

            Transform item = content.Find("Item_PauseOnWorldDetails");
            if (item == null)
            {
                // Prefers the details row as the template so the new row lands after it, and falls
                // back to the fullscreen row if it is missing.
                Transform source = content.Find("Item_DetailsDisplayMode") ?? content.Find("Item_Fullscreen");
                if (source == null)
                {
                    return;
                }

                item = Instantiate(source.gameObject, content, false).transform;
                item.name = "Item_PauseOnWorldDetails";
                item.SetSiblingIndex(Mathf.Min(source.GetSiblingIndex() + 1, content.childCount - 1));
            }

            if (pauseOnWorldDetailsToggle == null)
            {
                pauseOnWorldDetailsToggle = item.GetComponentInChildren<Toggle>(true);
                if (pauseOnWorldDetailsToggle != null)
                {
                    pauseOnWorldDetailsToggle.gameObject.name = "PauseOnWorldDetails";
                }
            }

            if (pauseOnWorldDetailsLabel == null)
            {
                pauseOnWorldDetailsLabel = item.GetComponentInChildren<TMP_Text>(true);
                if (pauseOnWorldDetailsLabel != null)
                {
                    pauseOnWorldDetailsLabel.gameObject.name = "PauseOnWorldDetailsLabel";
                }
            }
        }

        private void RefreshPauseOnWorldDetails()
        {
            // Shows on and locked no matter what value the preference or its event carries.
            pauseOnWorldDetailsToggle?.SetIsOnWithoutNotify(true);
            if (pauseOnWorldDetailsToggle != null)
            {
                pauseOnWorldDetailsToggle.interactable = false;
            }

            if (pauseOnWorldDetailsLabel != null)
            {
                pauseOnWorldDetailsLabel.text = "右键详情自动暂停";
            }

            // 世界详情时间倍率滑杆锁死，避免误操作。
            if (worldDetailsTimeScaleSlider != null)
            {
                // Also locks the time scale slider here, so it stays locked even when only this
                // refresh runs.
                worldDetailsTimeScaleSlider.interactable = false;
            }
        }

        private void ResolveWorldDetailsTimeScaleControl()
        {
            // Even when both fields come from the inspector, the slider's range is still forced.
            if (worldDetailsTimeScaleSlider != null && worldDetailsTimeScaleLabel != null)
            {
                ConfigureWorldDetailsTimeScaleSlider();
                return;
            }

            Transform content = transform.Find("Scroll View/Viewport/Content");
            if (content == null)
            {
                return;
            }

            Transform item = content.Find("Item_WorldDetailsTimeScale");
            if (item == null)
            {
                // The sensitivity row is the template because this row needs a Slider rather than
                // a Toggle. The clone goes after the pause row if one exists, otherwise after the
                // sensitivity row.
                Transform source = content.Find("Item_FreeLookSensitivity");
                if (source == null)
                {
                    return;
                }

                item = Instantiate(source.gameObject, content, false).transform;
                item.name = "Item_WorldDetailsTimeScale";
                Transform pauseItem = content.Find("Item_PauseOnWorldDetails");
                int insertIndex = pauseItem != null
                    ? pauseItem.GetSiblingIndex() + 1
                    : source.GetSiblingIndex() + 1;
                item.SetSiblingIndex(Mathf.Min(insertIndex, content.childCount - 1));
            }

            if (worldDetailsTimeScaleSlider == null)
            {
                worldDetailsTimeScaleSlider = item.GetComponentInChildren<Slider>(true);
                if (worldDetailsTimeScaleSlider != null)
                {
                    worldDetailsTimeScaleSlider.gameObject.name = "WorldDetailsTimeScale";
                }
            }

            if (worldDetailsTimeScaleLabel == null)
            {
                // The first TMP_Text in hierarchy order becomes the label; any other text in the
                // cloned row is left untouched.
                TMP_Text[] labels = item.GetComponentsInChildren<TMP_Text>(true);
                if (labels.Length > 0)
                {
                    worldDetailsTimeScaleLabel = labels[0];
                    worldDetailsTimeScaleLabel.gameObject.name = "WorldDetailsTimeScaleLabel";
                }
            }

            ConfigureWorldDetailsTimeScaleSlider();
        }

        /// <summary>
        /// Sets a continuous 0 to 1 range, so the 0 written by RefreshWorldDetailsTimeScale sits at
        /// the left end.
        /// </summary>
        private void ConfigureWorldDetailsTimeScaleSlider()
        {
            if (worldDetailsTimeScaleSlider == null)
            {
                return;
            }

            worldDetailsTimeScaleSlider.minValue = 0f;
            worldDetailsTimeScaleSlider.maxValue = 1f;
            worldDetailsTimeScaleSlider.wholeNumbers = false;
        }

        /// <summary>
        /// Ignores the stored preference and always shows 0 with a fixed label.
        /// </summary>
        private void RefreshWorldDetailsTimeScale()
        {
            // 强制显示 0x（暂停）并锁死交互。
            worldDetailsTimeScaleSlider?.SetValueWithoutNotify(0f);
            if (worldDetailsTimeScaleSlider != null)
            {
                worldDetailsTimeScaleSlider.interactable = false;
            }

            if (worldDetailsTimeScaleLabel != null)
            {
                worldDetailsTimeScaleLabel.text = "详情时间倍率 0x（暂停）";
            }
        }

        private void ResolveAttackModeControl()
        {
            if (automaticAttackToggle != null && attackModeLabel != null)
            {
                return;
            }

            Transform content = transform.Find("Scroll View/Viewport/Content");
            if (content == null)
            {
                return;
            }

            Transform item = content.Find("Item_AttackMode");
            if (item == null)
            {
                // Because the pause row was already inserted at details + 1, this clone goes to
                // the same index when both are created in one Awake and pushes the pause row down.
                // For example, with details at 4, the pause row goes to 5, then the attack row
                // takes 5 and the pause row moves to 6.
                Transform source = content.Find("Item_DetailsDisplayMode") ?? content.Find("Item_Fullscreen");
                if (source == null)
                {
                    return;
                }

                item = Instantiate(source.gameObject, content, false).transform;
                item.name = "Item_AttackMode";
                item.SetSiblingIndex(Mathf.Min(source.GetSiblingIndex() + 1, content.childCount - 1));
            }

            if (automaticAttackToggle == null)
            {
                automaticAttackToggle = item.GetComponentInChildren<Toggle>(true);
                if (automaticAttackToggle != null)
                {
                    automaticAttackToggle.gameObject.name = "AttackMode";
                }
            }

            if (attackModeLabel == null)
            {
                attackModeLabel = item.GetComponentInChildren<TMP_Text>(true);
                if (attackModeLabel != null)
                {
                    attackModeLabel.gameObject.name = "AttackModeLabel";
                }
            }
        }

        private void RefreshAttackMode()
        {
            // The toggle is on for automatic attack; the label text differs by platform only for
            // the manual mode.
            var automaticAttack = PlayerAttackPreferences.UsesAutomaticAttack;
            automaticAttackToggle?.SetIsOnWithoutNotify(automaticAttack);
            if (attackModeLabel != null)
            {
                if (PlatformBootstrap.IsMobile)
                {
                    attackModeLabel.text = automaticAttack ? "自动攻击" : "手动攻击";
                }
                else
                {
                    attackModeLabel.text = automaticAttack ? "自动攻击" : "左键攻击";
                }
            }
        }

        private void SetAutomaticAttackEnabled(bool value)
        {
            // On maps to Automatic and off to LeftClick. The direct refresh updates the label
            // right away instead of waiting on the ModeChanged event.
            PlayerAttackPreferences.Mode = value
                ? PlayerAttackMode.Automatic
                : PlayerAttackMode.LeftClick;
            RefreshAttackMode();
        }

        private void HandleAttackModeChanged(PlayerAttackMode mode)
        {
            RefreshAttackMode();
        }

        private void ResolvePerformanceModeControl()
        {
            if (performanceModeToggle != null && performanceModeLabel != null)
            {
                return;
            }

            Transform content = transform.Find("Scroll View/Viewport/Content");
            if (content == null)
            {
                return;
            }

            Transform item = content.Find("Item_PerformanceMode");
            if (item == null)
            {
                // Uses the attack row as the template so performance mode follows it, and falls
                // back to the fullscreen row.
                Transform source = content.Find("Item_AttackMode") ?? content.Find("Item_Fullscreen");
                if (source == null)
                {
                    return;
                }

                item = Instantiate(source.gameObject, content, false).transform;
                item.name = "Item_PerformanceMode";
                item.SetSiblingIndex(Mathf.Min(source.GetSiblingIndex() + 1, content.childCount - 1));
            }

            // Activates the row even when the template or the existing row was inactive.
            item.gameObject.SetActive(true);

            if (performanceModeToggle == null)
            {
                // Same lookup rule as the other rows: the first Toggle and the first TMP_Text
                // found in the row, inactive ones included.
                performanceModeToggle = item.GetComponentInChildren<Toggle>(true);
                if (performanceModeToggle != null)
                {
                    performanceModeToggle.gameObject.name = "PerformanceMode";
                }
            }

            if (performanceModeLabel == null)
            {
                performanceModeLabel = item.GetComponentInChildren<TMP_Text>(true);
                if (performanceModeLabel != null)
                {
                    performanceModeLabel.gameObject.name = "PerformanceModeLabel";
                }
            }
        }

        private void RefreshPerformanceMode()
        {
            var enabled = PerformanceModePreferences.IsEnabled;
            performanceModeToggle?.SetIsOnWithoutNotify(enabled);
            if (performanceModeLabel != null)
            {
                performanceModeLabel.text = enabled ? "性能模式：开" : "性能模式：关";
            }
        }

        /// <summary>
        /// Writes the preference, then redraws at once so the label matches the new value.
        /// </summary>
        private void SetPerformanceModeEnabled(bool value)
        {
            PerformanceModePreferences.IsEnabled = value;
            RefreshPerformanceMode();
        }

        private void HandlePerformanceModeChanged(bool value)
        {
            RefreshPerformanceMode();
        }

        /// <summary>
        /// The value is ignored: the view is redrawn from DetailsDisplayPreferences, so any change
        /// made through the locked toggle snaps back to the preference.
        /// </summary>
        private void SetHoverDetailsEnabled(bool value)
        {
            RefreshDetailsDisplayMode();
        }

        private void HandleDetailsDisplayModeChanged(DetailsDisplayMode mode)
        {
            RefreshDetailsDisplayMode();
        }

        /// <summary>
        /// Like the details handler, this ignores the value and restores the fixed on state.
        /// </summary>
        private void SetPauseOnWorldDetailsEnabled(bool value)
        {
            RefreshPauseOnWorldDetails();
        }

        private void HandlePauseOnWorldDetailsChanged(bool value)
        {
            RefreshPauseOnWorldDetails();
        }

        /// <summary>
        /// Ignores the slider value and restores the fixed 0 display.
        /// </summary>
        private void SetWorldDetailsTimeScale(float value)
        {
            RefreshWorldDetailsTimeScale();
        }

        private void HandleWorldDetailsTimeScaleChanged(float value)
        {
            RefreshWorldDetailsTimeScale();
        }

        private void RefreshFreeLookSensitivity()
        {
            if (freeLookSensitivitySlider == null)
            {
                return;
            }

            // Reads from the CameraFollow3D on the active camera. With no active camera, or none
            // of that component on it, the slider keeps whatever value it had.
            var target = CameraFollow3D.ActiveCamera != null
                ? CameraFollow3D.ActiveCamera.GetComponent<CameraFollow3D>()
                : null;
            if (target != null)
            {
                freeLookSensitivitySlider.SetValueWithoutNotify(target.FreeLookSensitivity);
            }
        }

        private void RefreshFreeLookInvert()
        {
            // Both invert toggles are left unchanged when no camera target is found.
            var target = CameraFollow3D.ActiveCamera != null
                ? CameraFollow3D.ActiveCamera.GetComponent<CameraFollow3D>()
                : null;
            if (target == null)
            {
                return;
            }

            if (freeLookInvertXToggle != null)
            {
                freeLookInvertXToggle.SetIsOnWithoutNotify(target.FreeLookInvertX);
            }
            if (freeLookInvertYToggle != null)
            {
                freeLookInvertYToggle.SetIsOnWithoutNotify(target.FreeLookInvertY);
            }
        }

        /// <summary>
        /// These setters are static and look the camera up on each call. With no active camera the
        /// change is dropped, and nothing is saved from this view.
        /// </summary>
        private static void SetFreeLookSensitivity(float value)
        {
            var target = CameraFollow3D.ActiveCamera != null
                ? CameraFollow3D.ActiveCamera.GetComponent<CameraFollow3D>()
                : null;
            target?.SetFreeLookSensitivity(value);
        }

        private static void SetFreeLookInvertX(bool value)
        {
            var target = CameraFollow3D.ActiveCamera != null
                ? CameraFollow3D.ActiveCamera.GetComponent<CameraFollow3D>()
                : null;
            target?.SetFreeLookInvertX(value);
        }

        private static void SetFreeLookInvertY(bool value)
        {
            var target = CameraFollow3D.ActiveCamera != null
                ? CameraFollow3D.ActiveCamera.GetComponent<CameraFollow3D>()
                : null;
            target?.SetFreeLookInvertY(value);
        }

        /// <summary>
        /// Only values that exist on the current SoundManager are pushed; each missing control is
        /// skipped on its own.
        /// </summary>
        private void RefreshAudio()
        {
            var soundManager = SoundManager.Instance;
            if (soundManager == null)
            {
                return;
            }

            if (masterVolume != null)
            {
                masterVolume.SetValueWithoutNotify(soundManager.MasterVolume);
            }
            if (musicVolume != null)
            {
                musicVolume.SetValueWithoutNotify(soundManager.MusicVolume);
            }
            if (sfxVolume != null)
            {
                sfxVolume.SetValueWithoutNotify(soundManager.SfxVolume);
            }
            if (muteToggle != null)
            {
                muteToggle.SetIsOnWithoutNotify(soundManager.IsMuted);
            }
        }

        /// <summary>
        /// Screen.resolutions can list the same size more than once, for example at different
        /// refresh rates. Contains keeps only the first of each size in the order reported, so 1920
        /// x 1080 at 60 Hz and at 144 Hz become a single entry.
        /// </summary>
        private void BuildResolutionOptions()
        {
            if (resolutionDropdown == null)
            {
                return;
            }

            resolutions.Clear();
            var labels = new List<string>();
            foreach (var resolution in Screen.resolutions)
            {
                var size = new Vector2Int(resolution.width, resolution.height);
                if (resolutions.Contains(size))
                {
                    continue;
                }

                resolutions.Add(size);
                labels.Add($"{size.x} x {size.y}");
            }

            // If the platform reports no modes, the current window size becomes the only option,
            // so the list is never empty afterwards.
            if (resolutions.Count == 0)
            {
                resolutions.Add(new Vector2Int(Screen.width, Screen.height));
                labels.Add($"{Screen.width} x {Screen.height}");
            }

            resolutionDropdown.ClearOptions();
            resolutionDropdown.AddOptions(labels);
            SelectCurrentResolution();
        }

        private void SelectCurrentResolution()
        {
            if (resolutionDropdown == null || resolutions.Count == 0)
            {
                return;
            }

            // FindIndex returns -1 when the current size is not in the list, and Max turns that
            // into 0, so the first entry is shown instead of an invalid index.
            var index = resolutions.FindIndex(size => size.x == Screen.width && size.y == Screen.height);
            resolutionDropdown.SetValueWithoutNotify(Mathf.Max(0, index));
            resolutionDropdown.RefreshShownValue();
        }

        /// <summary>
        /// These static handlers forward to whichever SoundManager is current; with no instance the
        /// change is dropped.
        /// </summary>
        private static void SetMasterVolume(float value)
        {
            SoundManager.Instance?.SetMasterVolume(value);
        }

        private static void SetMusicVolume(float value)
        {
            SoundManager.Instance?.SetMusicVolume(value);
        }

        private static void SetSfxVolume(float value)
        {
            SoundManager.Instance?.SetSfxVolume(value);
        }

        private static void SetMuted(bool value)
        {
            SoundManager.Instance?.SetMuted(value);
        }

        /// <summary>
        /// Public and static so it can be called without a view instance. Save flushes to storage
        /// immediately instead of waiting for the application to quit.
        /// </summary>
        public static void SetFullscreen(bool value)
        {
            Screen.fullScreen = value;
            PlayerPrefs.SetInt(FullscreenKey, value ? 1 : 0);
            PlayerPrefs.Save();
        }

        private void SetResolution(int index)
        {
            // Rejects an index outside the list, for example one left over after the list was
            // rebuilt.
            if (index < 0 || index >= resolutions.Count)
            {
                return;
            }

            var size = resolutions[index];
            // Keeps the current fullscreen state and changes only the size.
            Screen.SetResolution(size.x, size.y, Screen.fullScreen);
            PlayerPrefs.SetInt(ResolutionWidthKey, size.x);
            PlayerPrefs.SetInt(ResolutionHeightKey, size.y);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Runs once, after the first scene loads, whether or not any settings view exists.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void ApplySavedDisplaySettings()
        {
            // Skips only when neither the fullscreen key nor the width key was ever saved; a saved
            // height alone does not trigger a reapply.
            if (!PlayerPrefs.HasKey(FullscreenKey) && !PlayerPrefs.HasKey(ResolutionWidthKey))
            {
                return;
            }

            // Any key that is missing falls back to the live screen value. For example, if only
            // fullscreen was saved, the width and height come from the current window.
            var fullscreen = PlayerPrefs.GetInt(FullscreenKey, Screen.fullScreen ? 1 : 0) != 0;
            var width = PlayerPrefs.GetInt(ResolutionWidthKey, Screen.width);
            var height = PlayerPrefs.GetInt(ResolutionHeightKey, Screen.height);
            // Clamps to at least 320 x 180, so a stored width of 0 is applied as 320.
            Screen.SetResolution(Mathf.Max(320, width), Mathf.Max(180, height), fullscreen);
        }
    }
}
