/*
 * Runs a free-flying photo mode on the camera this component sits on. Update polls the toggle key
 * or the static button flags. Entering copies the main camera into a temporary camera at the same
 * pose, disables the original camera and listener, and freezes the three gameplay gates under one
 * owner key. It also locks the cursor on desktop and hides HUD and mobile widgets, recording each
 * hidden object in a list. While active, each frame applies look, then movement with sphere-cast
 * collision, then may start a screenshot coroutine that hides UI, captures a PNG, saves it and
 * shows a toast on a separate overlay canvas. Exiting reverses these steps, re-enabling only the
 * objects recorded in the lists.
 */
using System.Collections;
using System.Collections.Generic;
using Fenberio.Farming;
using Fenberio.Gameplay;
using Fenberio.Platform;
using Fenberio.Rendering;
using Fenberio.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace Fenberio.Exploration
{
    /// <summary>
    /// 拍照模式：按 C（PC）或移动端"拍照模式"按钮切换。
    /// 进入时冻结 GameplayActionGate / GameplayProgressionGate / GameplaySimulationGate，
    /// 把主相机切换到一台可自由移动的拍照相机，截图保存到图片文件夹/相册，
    /// 退出后恢复原相机、光标和界面。
    /// PC 端 C键/Esc 退出；移动端通过按钮退出。
    /// </summary>
    [DefaultExecutionOrder(95)]
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Camera))]
    [AddComponentMenu("Fenberio/Exploration/Camera Photo Mode Controller")]
    public sealed class CameraPhotoModeController : MonoBehaviour, IEscapeClosableSubInterface
    {
        /// <summary>
        /// Static copy of the instance isActive flag, set and cleared together with it, so other
        /// code can test photo mode without a reference; ResetStaticState also clears it when the
        /// runtime subsystems register.
        /// </summary>
        public static bool IsActive { get; private set; }

        // ---- GM面板开关状态 ----
        public bool ShowPhotoModeButtons => showPhotoModeButtons;
        public bool ShowPhotoModeKeyHint => showPhotoModeKeyHint;

        // IEscapeClosableSubInterface：拍照模式接入 ESC 子界面栈，按 ESC 时退出。
        public bool IsOpenForEscape => isActive;
        /// <summary>
        /// The escape stack holds this component from EnterPhotoMode until ExitPhotoMode
        /// unregisters it, so this path is taken only while photo mode is open.
        /// </summary>
        public void CloseFromEscape()
        {
            ExitPhotoMode();
        }

        // ---- 切换 ----
        [Header("切换")]
        [SerializeField] private KeyCode toggleKey = KeyCode.C;

        // ---- 飞行移动 ----
        [Header("飞行移动")]
        [SerializeField, Min(0.1f)] private float moveSpeed = 8f;
        /// <summary>
        /// Multiplies moveSpeed while boostKey is held: with the defaults, 8 × 2.5 = 20 units per
        /// second.
        /// </summary>
        [SerializeField, Min(1f)] private float boostMultiplier = 2.5f;
        [SerializeField] private KeyCode boostKey = KeyCode.LeftShift;
        [SerializeField] private KeyCode ascendKey = KeyCode.E;
        [SerializeField] private KeyCode descendKey = KeyCode.Q;
        /// <summary>
        /// Applied in UpdateMovement after the collision check, so the camera's Y never ends a
        /// frame below this value.
        /// </summary>
        [SerializeField, Tooltip("拍照相机允许下降到的最低世界高度（地面约在 Y=0），避免飞到地下。")]
        private float minimumWorldHeight = 0.5f;

        // ---- 碰撞 ----
        [Header("碰撞")]
        [SerializeField, Tooltip("开启后拍照相机会像有实体一样被墙体、栅栏等场景碰撞体挡住，不能直接穿模飞过去。")]
        private bool enableCollision = true;
        /// <summary>
        /// Radius of the sphere cast in ResolveCollisionDistance.
        /// </summary>
        [SerializeField, Min(0.05f), Tooltip("拍照相机的碰撞检测半径（球形），越大越不容易穿过窄缝但也更容易被小物件卡住。")]
        private float collisionRadius = 0.3f;
        /// <summary>
        /// All layer bits set except the six cleared by the shifts; only colliders on the remaining
        /// layers can stop the camera.
        /// </summary>
        [SerializeField, Tooltip("拍照相机会与这些层的碰撞体发生碰撞（触发器碰撞体始终被忽略）。默认排除 UI/Player/Enemy/Projectile/Ignore Raycast。")]
        private LayerMask collisionLayers = ~(1 << 1 | 1 << 2 | 1 << 5 | 1 << 7 | 1 << 9 | 1 << 10);

        // ---- 鼠标视角 ----
        [Header("鼠标视角")]
        [SerializeField, Min(0.01f)] private float lookSensitivity = 2.2f;
        /// <summary>
        /// CreatePhotoCamera and ApplyLookDelta both clamp pitch to this range, which keeps the
        /// view from tipping past vertical.
        /// </summary>
        [SerializeField, Range(-89f, 0f)] private float minimumPitch = -85f;
        [SerializeField, Range(0f, 89f)] private float maximumPitch = 85f;

        // ---- 截图 ----
        [Header("截图")]
        [SerializeField] private KeyCode screenshotKey = KeyCode.Space;
        /// <summary>
        /// Passed through Mathf.Max(1, …) as the capture's super-size factor; 2 produces an image
        /// twice the screen resolution in each dimension.
        /// </summary>
        [SerializeField, Min(1f)] private int screenshotSuperSize = 1;
        [SerializeField, Tooltip("进入拍照模式期间隐藏局内 HUD（血条、快捷栏等），退出时自动恢复。")]
        private bool hideHudDuringPhotoMode = true;
        /// <summary>
        /// Clamped to at least 1 where it is used, so the hint can only grow: a 400-wide toast
        /// becomes 520 with 1.3.
        /// </summary>
        [SerializeField, Min(1f), Tooltip("常驻操作提示框相对默认提示宽度的拉长倍数（左上角，整个拍照模式期间一直显示）。")]
        private float enterHintWidthMultiplier = 1.3f;
        /// <summary>
        /// BuildEnterHintText replaces an empty or whitespace-only value with its built-in text.
        /// </summary>
        [SerializeField, TextArea(2, 3), Tooltip("左上角常驻操作提示文本（PC/键鼠操作）。留空则使用内置默认文案。")]
        private string enterHintTextDesktop = "拍照模式：WASD+鼠标飞行，QE 升降，空格截图，C/Esc 退出";
        [SerializeField, TextArea(2, 3), Tooltip("左上角常驻操作提示文本（移动端摇杆+按钮操作）。留空则使用内置默认文案。")]
        private string enterHintTextMobile = "拍照模式：摇杆+拖拽飞行，升降/拍照按钮操作，再点“退出拍照”离开";
        /// <summary>
        /// Time before the fade starts, measured in real time; zero or negative skips the wait and
        /// starts fading at once.
        /// </summary>
        [SerializeField, Min(0.1f), Tooltip("截图完成后“截图已保存”提示的显示时长。")]
        private float screenshotToastVisibleDuration = 2f;

        // ---- 移动端（按钮与摇杆由移动端控件根节点提供，进入/退出拍照模式时切换显隐）----
        [Header("移动端")]
        [SerializeField, Tooltip("移动端下用虚拟摇杆（拖拽飞行）+ MobileWidget 里手动搭建的拍照按钮代替键盘鼠标操作。")]
        private bool enableMobileControls = true;
        /// <summary>
        /// The finger's pixel delta is divided by Screen.height before this gain. A 108-pixel drag
        /// on a 1080-high screen gives 0.1 × 180 = 18 degrees.
        /// </summary>
        [SerializeField, Min(1f), Tooltip("单指拖拽视角的灵敏度（按屏幕高度归一化后的角度增益）。")]
        private float touchLookSensitivity = 180f;

        // ---- 内部状态 ----
        private const string ActionGateOwner = "PhotoMode";
        private const string PhotoCameraObjectName = "Photo Mode Camera";
        private const string ToastCanvasObjectName = "Photo Mode Toast Canvas";
        /// <summary>
        /// Key used both to register and to unregister the GM drawer; the two calls must match.
        /// </summary>
        private const string GmKey = "Photo Mode UI";
        /// <summary>
        /// Added to the sphere-cast length and subtracted from the hit distance, so the camera
        /// stops a small gap short of a surface.
        /// </summary>
        private const float CollisionSkinWidth = 0.05f;
        private const float ToastFadeDuration = 0.35f;

        private Camera mainCamera;
        private AudioListener mainAudioListener;
        private GameObject photoCameraObject;
        private Camera photoCamera;
        private WorldSpriteDepthSorting photoDepthSorting;
        /// <summary>
        /// CameraFollow3D's active camera as it was before entry, handed back to
        /// SetActiveCameraOverride on exit.
        /// </summary>
        private Camera previousActiveCamera;
        private bool isActive;
        /// <summary>
        /// True while a capture coroutine runs; Update will not start a second one until it clears.
        /// </summary>
        private bool capturingScreenshot;
        /// <summary>
        /// Accumulated angles in degrees; each look update rebuilds the rotation from them with
        /// zero roll.
        /// </summary>
        private float yaw;
        private float pitch;
        /// <summary>
        /// Captured on every platform at entry and written back on exit, even on mobile where entry
        /// does not change the cursor.
        /// </summary>
        private CursorLockMode previousLockState;
        private bool previousCursorVisible;
        /// <summary>
        /// -1 means no finger is currently steering the view.
        /// </summary>
        private int touchLookFingerId = -1;
        private GameObject toastCanvasObject;
        private GameObject activeToastClone;
        private Coroutine toastRoutine;
        // 常驻快捷键提示框节点（进入拍照模式时生成、退出时销毁，截图时临时隐藏）
        private GameObject persistentHintClone;
        /// <summary>
        /// Only children this class deactivated are listed, so exit re-enables these and never
        /// objects that were hidden beforehand.
        /// </summary>
        private readonly List<GameObject> hiddenMobileWidgetChildren = new List<GameObject>();
        private readonly List<GameObject> hiddenHudPanels = new List<GameObject>();
        // 截图时临时隐藏的移动端控件与保留按钮，截完立即恢复
        private readonly List<GameObject> hiddenForCapture = new List<GameObject>();
        // GM面板手动隐藏时被关掉的常驻拍照操作按钮，退出拍照模式时恢复
        private readonly List<GameObject> hiddenPhotoModeButtonsByGm = new List<GameObject>();
        // GM面板开关状态（默认都显示，关闭后整个拍照模式期间不再显示）
        private bool showPhotoModeButtons = true;
        private bool showPhotoModeKeyHint = true;

        // 移动端按钮写入的输入标志：切换/截图为单次触发，升降为按住
        public static bool ToggleButtonPressed;
        /// <summary>
        /// Written by mobile buttons. Toggle and screenshot are one-shot flags cleared by
        /// ConsumeFlag; ascend and descend are read every frame while held and are reset on exit.
        /// </summary>
        public static bool ScreenshotButtonPressed;
        public static bool AscendButtonHeld;
        public static bool DescendButtonHeld;

        /// <summary>
        /// Found lazily on first joystick read and then cached.
        /// </summary>
        private Joystick movementJoystick;

        private void Awake()
        {
            mainCamera = GetComponent<Camera>();
        }

        private void OnEnable()
        {
            // Adds DrawGmControls to the GM panel's "Rendering" section for as long as the
            // component is enabled.
            GMPanel.RegisterCustomDrawer("Rendering", GmKey, DrawGmControls);
        }

        private void OnDisable()
        {
            GMPanel.UnregisterCustomDrawer(GmKey);
            // Leaving photo mode here keeps a disabled component from leaving gameplay frozen, the
            // cursor locked and the main camera off.
            if (isActive)
                ExitPhotoMode();
        }

        /// <summary>
        /// The order of checks matters: GM panel first, then the inactive entry path, then the
        /// input gate and exit keys, and only then look, movement and capture.
        /// </summary>
        private void Update()
        {
            // GM 面板打开时退出拍照模式并跳过本帧的按键处理，
            // 避免 GM 面板里的输入被拍照模式吃掉。
            if (GMPanel.IsOpen)
            {
                if (isActive)
                    ExitPhotoMode();
                return;
            }

            if (!isActive)
            {
                // Entry is refused unless the action gate allows camera actions. The active branch
                // below checks GameplayInputGate instead, because photo mode sets its own action
                // mask while it is open.
                if (!GameplayActionGate.AllowsIgnoringTimePause(GameplayAction.Camera))
                    return;
                if (Input.GetKeyDown(toggleKey) || ConsumeFlag(ref ToggleButtonPressed))
                    EnterPhotoMode();
                return;
            }

            // 游戏输入总开关关闭时退出拍照模式。
            if (!GameplayInputGate.AllowsGameplayInputIgnoringTimePause)
            {
                ExitPhotoMode();
                return;
            }

            // Escape is ignored when the escape stack already handled it this frame, so one press
            // does not close photo mode twice.
            if (Input.GetKeyDown(toggleKey) || (!EscapeSubInterfaceStack.WasHandledThisFrame
                                                && Input.GetKeyDown(KeyCode.Escape))
                                            || ConsumeFlag(ref ToggleButtonPressed))
            {
                ExitPhotoMode();
                return;
            }

            // Look runs before movement, so this frame's forward and right vectors already reflect
            // the new rotation.
            UpdateLook();
            UpdateMovement();

            if (!capturingScreenshot && (Input.GetKeyDown(screenshotKey) || ConsumeFlag(ref ScreenshotButtonPressed)))
                StartCoroutine(CaptureScreenshotRoutine());
        }

        /// <summary>
        /// Turns a flag that stays set into a single trigger: it returns true once and resets the
        /// flag in the same call.
        /// </summary>
        private static bool ConsumeFlag(ref bool flag)
        {
            if (!flag)
                return false;
            flag = false;
            return true;
        }

        /// <summary>
        /// isActive must be set before ApplyPhotoModeButtonVisibility, which returns early while
        /// inactive. The previous camera, cursor state and HUD visibility are recorded before being
        /// changed so exit can restore them.
        /// </summary>
        private void EnterPhotoMode()
        {
            if (mainCamera == null)
                mainCamera = GetComponent<Camera>();
            // A photo camera that still exists means photo mode is already on, so this guard
            // prevents a second entry.
            if (mainCamera == null || photoCameraObject != null)
                return;

            // Created from the main camera's pose before that camera is disabled, so the first
            // photo frame matches the last gameplay frame.
            CreatePhotoCamera(mainCamera.transform.position, mainCamera.transform.rotation);
            mainAudioListener = GetComponent<AudioListener>();
            mainCamera.enabled = false;
            if (mainAudioListener != null)
                mainAudioListener.enabled = false;

            previousActiveCamera = CameraFollow3D.ActiveCamera;
            CameraFollow3D.SetActiveCameraOverride(photoCamera);

            // 拍照期间挂起 CharacterOcclusionReveal，退出时恢复
            CharacterOcclusionReveal.Suspended = true;

            previousLockState = Cursor.lockState;
            previousCursorVisible = Cursor.visible;
            // Only desktop locks and hides the cursor; on mobile the recorded values are written
            // back unchanged on exit.
            if (!PlatformBootstrap.IsMobile)
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }

            SetGameplayFrozen(true);

            if (hideHudDuringPhotoMode)
                HideHudPanelsExceptMobileWidget();

            if (HudFeedbackView.Active != null)
                HudFeedbackView.Active.SetPersistentSuppressed(true);

            if (enableMobileControls)
            {
                SetPhotoOnlyButtonsActive(true);
                SetMobileWidgetPhotoVisibility(true);
            }

            // The static and instance flags are set together and cleared together in
            // ExitPhotoMode.
            isActive = true;
            IsActive = true;
            EscapeSubInterfaceStack.Register(this);
            PlantEffectRangePreview.HideAllActivePreviews();
            ApplyPhotoModeButtonVisibility();

            // ShowPersistentHint honours the GM hint switch, so this may show nothing.
            ShowPersistentHint(BuildEnterHintText());
        }

        private string BuildEnterHintText()
        {
            // The mobile text is used only when mobile controls are both enabled here and
            // currently visible; otherwise the desktop text is chosen.
            bool mobile = enableMobileControls && PlatformBootstrap.MobileControlsVisible;
            string configured = mobile ? enterHintTextMobile : enterHintTextDesktop;
            string fallback = mobile
                ? "拍照模式：摇杆+拖拽飞行，升降/拍照按钮操作，再点“退出拍照”离开"
                : "拍照模式：WASD+鼠标飞行，QE 升降，空格截图，C/Esc 退出";
            return string.IsNullOrWhiteSpace(configured) ? fallback : configured;
        }

        /// <summary>
        /// Runs the entry steps in reverse. Flags and escape registration go first so Update stops
        /// treating the mode as active, and held ascend/descend flags are cleared so they do not
        /// carry into the next session.
        /// </summary>
        private void ExitPhotoMode()
        {
            EscapeSubInterfaceStack.Unregister(this);
            isActive = false;
            IsActive = false;
            AscendButtonHeld = false;
            DescendButtonHeld = false;

            HidePersistentHint();
            DestroyStandaloneToast();

            // Re-shows anything still listed as hidden for a capture, so UI hidden by a capture
            // that is still running does not stay hidden after exit.
            SetInteractiveUiVisibleForCapture(true);

            Cursor.lockState = previousLockState;
            Cursor.visible = previousCursorVisible;
            // Hands CameraFollow3D back the camera recorded at entry.
            CameraFollow3D.SetActiveCameraOverride(previousActiveCamera);
            CharacterOcclusionReveal.Suspended = false;

            if (mainCamera != null)
                mainCamera.enabled = true;
            if (mainAudioListener != null)
                mainAudioListener.enabled = true;

            // Clearing these references lets the next EnterPhotoMode pass its guard and stops the
            // update paths from touching a destroyed camera.
            if (photoCameraObject != null)
            {
                Destroy(photoCameraObject);
                photoCameraObject = null;
                photoCamera = null;
                photoDepthSorting = null;
            }

            SetGameplayFrozen(false);

            if (hideHudDuringPhotoMode)
                RestoreHudPanels();

            if (HudFeedbackView.Active != null)
                HudFeedbackView.Active.SetPersistentSuppressed(false);

            if (enableMobileControls)
            {
                SetMobileWidgetPhotoVisibility(false);
                SetPhotoOnlyButtonsActive(false);
            }

            // Passing false keeps photo-only buttons off, so they are not re-shown outside photo
            // mode.
            RestorePhotoModeButtonsHiddenByGm(false);

            HudFeedback.Show("已退出拍照模式", HudFeedbackTone.Info, -1f);
        }

        /// <summary>
        /// GM面板手动开关：关闭后整个拍照模式期间拍照相关按钮（打了
        /// KeepVisibleDuringPhotoMode 标记的部分）都不显示，拍照模式退出时自动恢复。
        /// </summary>
        public void SetPhotoModeButtonsVisible(bool visible)
        {
            // Repeated calls with the same value do nothing. When photo mode is off, the value is
            // only stored and used at the next entry.
            if (showPhotoModeButtons == visible)
                return;
            showPhotoModeButtons = visible;
            if (isActive)
                ApplyPhotoModeButtonVisibility();
        }

        /// <summary>
        /// GM面板手动开关：关闭后整个拍照模式期间左上角常驻操作提示框
        /// 也一起隐藏，跟"拍照模式操作按钮"开关分开独立控制。
        /// </summary>
        public void SetPhotoModeKeyHintVisible(bool visible)
        {
            if (showPhotoModeKeyHint == visible)
                return;
            showPhotoModeKeyHint = visible;
            // Outside photo mode there is no hint object, so only the flag changes.
            if (!isActive)
                return;
            if (visible)
                ShowPersistentHint(BuildEnterHintText());
            else
                HidePersistentHint();
        }

        /// <summary>
        /// While the GM panel is open, Update has already left photo mode, so these buttons only
        /// store flags that take effect at the next entry.
        /// </summary>
        private void DrawGmControls()
        {
            GUILayout.Label("拍照模式操作按钮：" + (showPhotoModeButtons ? "显示" : "隐藏"));
            if (GUILayout.Button(showPhotoModeButtons ? "关闭拍照模式操作按钮" : "打开拍照模式操作按钮"))
                SetPhotoModeButtonsVisible(!showPhotoModeButtons);

            GUILayout.Label("拍照模式按键提示：" + (showPhotoModeKeyHint ? "显示" : "隐藏"));
            if (GUILayout.Button(showPhotoModeKeyHint ? "关闭拍照模式按键提示" : "打开拍照模式按键提示"))
                SetPhotoModeKeyHintVisible(!showPhotoModeKeyHint);

            GUILayout.Label("说明：GM 面板会退出拍照模式，设置会在下次进入时生效。");
        }

        /// <summary>
        /// Freezing masks the action gate to no actions and blocks progression and simulation;
        /// unfreezing clears the mask and unblocks both under the same owner.
        /// </summary>
        private static void SetGameplayFrozen(bool frozen)
        {
            if (frozen)
                GameplayActionGate.SetMask(ActionGateOwner, GameplayAction.None);
            else
                GameplayActionGate.ClearMask(ActionGateOwner);
            GameplayProgressionGate.SetBlocked(ActionGateOwner, frozen);
            // 同时冻结游戏模拟推进
            GameplaySimulationGate.SetBlocked(ActionGateOwner, frozen);
        }

        // 隐藏移动端控件根节点下的子物体（摇杆与拍照模式保留按钮除外）
        private void SetMobileWidgetPhotoVisibility(bool photoModeActive)
        {
            // With no mobile root, nothing is hidden and the recorded list is left untouched.
            var root = PlatformBootstrap.MobileControlsRoot;
            if (root == null)
                return;

            if (photoModeActive)
            {
                // Only direct children of the root that are active at entry are hidden and
                // recorded; joysticks and buttons marked to stay visible are left on.
                hiddenMobileWidgetChildren.Clear();
                var t = root.transform;
                for (int i = 0; i < t.childCount; i++)
                {
                    var child = t.GetChild(i);
                    if (child.gameObject.activeSelf && !IsExemptFromPhotoModeHiding(child))
                    {
                        child.gameObject.SetActive(false);
                        hiddenMobileWidgetChildren.Add(child.gameObject);
                    }
                }
            }
            else
            {
                // Destroyed entries are skipped, and the list is cleared so a later entry starts
                // fresh.
                for (int i = 0; i < hiddenMobileWidgetChildren.Count; i++)
                {
                    if (hiddenMobileWidgetChildren[i] != null)
                        hiddenMobileWidgetChildren[i].SetActive(true);
                }
                hiddenMobileWidgetChildren.Clear();
            }
        }

        /// <summary>
        /// Only components on the child itself are checked, so a joystick nested deeper does not
        /// exempt its parent.
        /// </summary>
        private static bool IsExemptFromPhotoModeHiding(Transform child)
        {
            if (child.GetComponent<Joystick>() != null)
                return true;
            var input = child.GetComponent<MobileButtonInput>();
            return input != null && input.KeepVisibleDuringPhotoMode;
        }

        // 切换被打上 VisibleOnlyDuringPhotoMode 标记的拍照按钮的显隐
        private static void SetPhotoOnlyButtonsActive(bool active)
        {
            // Static, and limited to direct children of the mobile root; it sets the active state
            // regardless of the state before.
            var root = PlatformBootstrap.MobileControlsRoot;
            if (root == null)
                return;
            Transform t = root.transform;
            for (int i = 0; i < t.childCount; i++)
            {
                Transform child = t.GetChild(i);
                var input = child.GetComponent<MobileButtonInput>();
                if (input != null && input.VisibleOnlyDuringPhotoMode)
                    child.gameObject.SetActive(active);
            }
        }

        // GM面板手动开关的拍照操作按钮：已处于拍照模式时立刻生效
        private void ApplyPhotoModeButtonVisibility()
        {
            if (!isActive)
                return;

            // Turning buttons back on restores what the GM switch hid and re-enables the
            // photo-only buttons.
            if (showPhotoModeButtons)
            {
                RestorePhotoModeButtonsHiddenByGm(true);
                if (enableMobileControls)
                    SetPhotoOnlyButtonsActive(true);
            }
            else
            {
                // 只关 KeepVisibleDuringPhotoMode 的按钮，
                // 摇杆等拍照模式本身必需的元素始终保留。
                hiddenPhotoModeButtonsByGm.Clear();
                // The search includes inactive objects and covers the whole scene, not just the
                // mobile root. Inactive buttons are skipped below, so only buttons this pass
                // turned off are recorded and later restored.
                MobileButtonInput[] allButtons = FindObjectsOfType<MobileButtonInput>(true);
                for (int i = 0; i < allButtons.Length; i++)
                {
                    if (!allButtons[i].KeepVisibleDuringPhotoMode)
                        continue;
                    GameObject go = allButtons[i].gameObject;
                    if (!go.activeSelf)
                        continue;
                    go.SetActive(false);
                    hiddenPhotoModeButtonsByGm.Add(go);
                }
            }
        }

        // 恢复GM面板手动隐藏的按钮；已退出拍照模式时专用拍照按钮保持关闭
        private void RestorePhotoModeButtonsHiddenByGm(bool photoModeActive)
        {
            // Destroyed objects and objects without a MobileButtonInput are skipped.
            for (int i = 0; i < hiddenPhotoModeButtonsByGm.Count; i++)
            {
                GameObject go = hiddenPhotoModeButtonsByGm[i];
                if (go == null)
                    continue;
                var input = go.GetComponent<MobileButtonInput>();
                if (input == null)
                    continue;
                // 专用拍照按钮（VisibleOnlyDuringPhotoMode）若已退出拍照模式就保持关闭，
                // 避免被"恢复"成常驻显示，覆盖掉 SetPhotoOnlyButtonsActive(false) 的结果。
                if (photoModeActive || !input.VisibleOnlyDuringPhotoMode)
                    go.SetActive(true);
            }
            hiddenPhotoModeButtonsByGm.Clear();
        }

        // 隐藏 HUD Canvas 下的子物体；豁免对象（移动端控件、HudFeedback 通知、保留按钮）
        // 及其祖先不隐藏，而是递归处理它们的子物体。
        private void HideHudPanelsExceptMobileWidget()
        {
            var hudCanvas = ExplorationGameplayHud.RootCanvas;
            if (hudCanvas == null)
                return;

            hiddenHudPanels.Clear();
            // Exempt objects are the mobile root (only when mobile controls are enabled), the
            // active feedback view and every button marked to stay visible.
            var exempts = new List<GameObject>(4);
            if (enableMobileControls && PlatformBootstrap.MobileControlsRoot != null)
                exempts.Add(PlatformBootstrap.MobileControlsRoot);
            if (HudFeedbackView.Active != null)
                exempts.Add(HudFeedbackView.Active.gameObject);
            // 拍照模式用到的常驻按钮（打了 KeepVisibleDuringPhotoMode 标记的）也一起保留。
            CollectKeepVisibleButtonRoots(exempts);

            // Walks the HUD canvas, hiding whole branches that contain no exempt object and
            // descending into branches that do.
            HideChildrenExceptAncestorsOf(hudCanvas.transform, exempts, hiddenHudPanels);
        }

        private static void CollectKeepVisibleButtonRoots(List<GameObject> exempts)
        {
            // Inactive buttons are collected too; that is harmless, because the hiding walk skips
            // inactive children.
            MobileButtonInput[] allButtons = FindObjectsOfType<MobileButtonInput>(true);
            for (int i = 0; i < allButtons.Length; i++)
            {
                if (allButtons[i].KeepVisibleDuringPhotoMode)
                    exempts.Add(allButtons[i].gameObject);
            }
        }

        private void RestoreHudPanels()
        {
            for (int i = 0; i < hiddenHudPanels.Count; i++)
            {
                if (hiddenHudPanels[i] != null)
                    hiddenHudPanels[i].SetActive(true);
            }
            hiddenHudPanels.Clear();
        }

        /// <summary>
        /// Example: Canvas contains Panel A and Panel B, and Panel A contains the mobile root.
        /// Panel B is hidden. Panel A is an ancestor of an exempt, so it stays on and its other
        /// children are hidden. The mobile root itself and its subtree are left alone. Children
        /// that are already inactive are neither touched nor recorded.
        /// </summary>
        private static void HideChildrenExceptAncestorsOf(Transform parent, List<GameObject> exempts, List<GameObject> hiddenList)
        {
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);
                if (!child.gameObject.activeSelf)
                    continue;

                GameObject exempt = FindExemptOnPath(child.gameObject, exempts);
                if (exempt != null)
                {
                    if (child.gameObject != exempt)
                        HideChildrenExceptAncestorsOf(child, exempts, hiddenList);
                    continue;
                }

                child.gameObject.SetActive(false);
                hiddenList.Add(child.gameObject);
            }
        }

        /// <summary>
        /// Returns the first exempt that is the candidate itself or lies beneath it, or null when
        /// the candidate contains none.
        /// </summary>
        private static GameObject FindExemptOnPath(GameObject candidate, List<GameObject> exempts)
        {
            for (int i = 0; i < exempts.Count; i++)
            {
                if (exempts[i] != null && IsSameOrAncestorOf(candidate, exempts[i]))
                    return exempts[i];
            }
            return null;
        }

        /// <summary>
        /// Walks up the parent chain from target; true when candidate is target or any of its
        /// ancestors.
        /// </summary>
        private static bool IsSameOrAncestorOf(GameObject candidate, GameObject target)
        {
            if (target == null)
                return false;

            Transform t = target.transform;
            while (t != null)
            {
                if (t.gameObject == candidate)
                    return true;
                t = t.parent;
            }
            return false;
        }

        // ---- 拍照相机 ----

        private void CreatePhotoCamera(Vector3 position, Quaternion rotation)
        {
            photoCameraObject = new GameObject(PhotoCameraObjectName);
            // The MainCamera tag lets tag-based lookups such as Camera.main find this camera while
            // the original is disabled.
            photoCameraObject.tag = "MainCamera";
            photoCameraObject.transform.SetPositionAndRotation(position, rotation);
            photoCamera = photoCameraObject.AddComponent<Camera>();
            CopyCameraSettings(mainCamera, photoCamera);

            // URP camera data is added only when the main camera has it, so the photo view keeps
            // the same shadows, post-processing and camera stack.
            var mainUrpCamera = mainCamera.GetComponent<UniversalAdditionalCameraData>();
            if (mainUrpCamera != null)
            {
                var photoUrpCamera = photoCameraObject.AddComponent<UniversalAdditionalCameraData>();
                CopyUrpCameraData(mainUrpCamera, photoUrpCamera, photoCameraObject.transform);
            }

            // Sprite depth sorting is added and its axis set right away, so sprites sort correctly
            // from the first photo frame.
            photoDepthSorting = photoCameraObject.AddComponent<WorldSpriteDepthSorting>();
            UpdatePhotoDepthSortingAxis();
            // Supplies the audio listener the scene lost when the main listener was disabled.
            photoCameraObject.AddComponent<AudioListener>();

            Vector3 startEuler = rotation.eulerAngles;
            yaw = startEuler.y;
            // Euler X comes back in 0–360: 350 becomes -10 and is then clamped into the pitch
            // range.
            pitch = Mathf.Clamp(NormalizePitch(startEuler.x), minimumPitch, maximumPitch);
        }

        private static void CopyCameraSettings(Camera source, Camera destination)
        {
            destination.clearFlags = source.clearFlags;
            destination.backgroundColor = source.backgroundColor;
            destination.cullingMask = source.cullingMask;
            destination.orthographic = source.orthographic;
            destination.orthographicSize = source.orthographicSize;
            destination.fieldOfView = source.fieldOfView;
            destination.nearClipPlane = source.nearClipPlane;
            destination.farClipPlane = source.farClipPlane;
            destination.depth = source.depth;
            destination.allowHDR = source.allowHDR;
            destination.allowMSAA = source.allowMSAA;
            destination.useOcclusionCulling = source.useOcclusionCulling;
        }

        private static void CopyUrpCameraData(UniversalAdditionalCameraData source, UniversalAdditionalCameraData destination, Transform photoTransform)
        {
            destination.renderShadows = source.renderShadows;
            destination.renderPostProcessing = source.renderPostProcessing;
            destination.antialiasing = source.antialiasing;
            destination.antialiasingQuality = source.antialiasingQuality;
            destination.dithering = source.dithering;
            destination.stopNaN = source.stopNaN;
            destination.volumeLayerMask = source.volumeLayerMask;
            // Without a trigger of its own on the main camera, volume blending follows the photo
            // camera's position.
            destination.volumeTrigger = source.volumeTrigger != null ? source.volumeTrigger : photoTransform;

            // Overlay cameras from the main stack are appended, skipping nulls and any already
            // present.
            for (int i = 0; i < source.cameraStack.Count; i++)
            {
                var stacked = source.cameraStack[i];
                if (stacked != null && !destination.cameraStack.Contains(stacked))
                    destination.cameraStack.Add(stacked);
            }
        }

        // ---- 视角与移动 ----

        private void UpdateLook()
        {
            // Mouse look runs only off mobile, while touch look runs whenever mobile controls are
            // enabled; with no touches it just resets the tracked finger.
            if (!PlatformBootstrap.IsMobile)
            {
                float dx = Input.GetAxis("Mouse X") * lookSensitivity;
                float dy = Input.GetAxis("Mouse Y") * lookSensitivity;
                ApplyLookDelta(dx, dy);
            }

            if (enableMobileControls)
                UpdateTouchLook();
        }

        // 单指拖拽（未被其他移动端UI占用）改变视角，与摇杆/按钮互不干扰
        private void UpdateTouchLook()
        {
            // Keeps following the tracked finger until it ends, is cancelled or disappears.
            // Otherwise it adopts the first newly began touch that TouchUIBlocker has not claimed
            // and that is not over UI. A finger that starts on the joystick and slides off
            // therefore never steers the view.
            if (Input.touchCount == 0)
            {
                touchLookFingerId = -1;
                return;
            }

            Touch touch = default;
            bool found = false;

            if (touchLookFingerId != -1)
            {
                for (int i = 0; i < Input.touchCount; i++)
                {
                    Touch t = Input.GetTouch(i);
                    if (t.fingerId == touchLookFingerId)
                    {
                        if (t.phase == TouchPhase.Ended || t.phase == TouchPhase.Canceled)
                            break;
                        touch = t;
                        found = true;
                        break;
                    }
                }

                if (!found)
                    touchLookFingerId = -1;
            }

            if (!found)
            {
                for (int i = 0; i < Input.touchCount; i++)
                {
                    Touch t = Input.GetTouch(i);
                    if (t.phase != TouchPhase.Began)
                        continue;
                    if (TouchUIBlocker.IsClaimed(t.fingerId))
                        continue;
                    if (EventSystem.current != null && EventSystem.current.IsPointerOverGameObject(t.fingerId))
                        continue;

                    touchLookFingerId = t.fingerId;
                    touch = t;
                    found = true;
                    break;
                }
            }

            // Rotation changes only on Moved frames; a stationary or just-began touch moves
            // nothing.
            if (!found || touch.phase != TouchPhase.Moved)
                return;

            float dx = touch.deltaPosition.x / Screen.height * touchLookSensitivity;
            float dy = touch.deltaPosition.y / Screen.height * touchLookSensitivity;
            ApplyLookDelta(dx, dy);
        }

        private void ApplyLookDelta(float dx, float dy)
        {
            // Tiny deltas skip the rotation write and the sorting update.
            if (Mathf.Abs(dx) < 0.0001f && Mathf.Abs(dy) < 0.0001f)
                return;

            yaw += dx;
            // Subtracting dy makes upward mouse or finger motion reduce the X angle, which tilts
            // the view up.
            pitch = Mathf.Clamp(pitch - dy, minimumPitch, maximumPitch);
            photoCameraObject.transform.rotation = Quaternion.Euler(pitch, yaw, 0f);
            UpdatePhotoDepthSortingAxis();
        }

        /// <summary>
        /// Uses unscaled time so flight speed does not depend on Time.timeScale. Forward includes
        /// pitch, so pressing W while looking down also descends.
        /// </summary>
        private void UpdateMovement()
        {
            Transform t = photoCameraObject.transform;
            float dt = Time.unscaledDeltaTime;
            float speed = moveSpeed * (Input.GetKey(boostKey) ? boostMultiplier : 1f);

            Vector3 move = Vector3.zero;
            if (Input.GetKey(KeyCode.W)) move += t.forward;
            if (Input.GetKey(KeyCode.S)) move -= t.forward;
            if (Input.GetKey(KeyCode.D)) move += t.right;
            if (Input.GetKey(KeyCode.A)) move -= t.right;
            if (Input.GetKey(ascendKey) || AscendButtonHeld) move += Vector3.up;
            if (Input.GetKey(descendKey) || DescendButtonHeld) move -= Vector3.up;

            if (enableMobileControls)
            {
                Vector2 input = ReadJoystickInput();
                if (input.sqrMagnitude > 0.0001f)
                {
                    move += t.forward * input.y;
                    move += t.right * input.x;
                }
            }

            if (move.sqrMagnitude <= 0.0001f)
                return;

            // Normalizing makes speed independent of how many inputs combine or how far the
            // joystick is pushed.
            Vector3 direction = move.normalized;
            float distance = speed * dt;

            if (enableCollision)
                distance = ResolveCollisionDistance(t.position, direction, distance);

            // The height clamp runs after the collision check, so lifting the camera to the
            // minimum height is not itself tested against colliders.
            Vector3 target = t.position + direction * distance;
            target.y = Mathf.Max(target.y, minimumWorldHeight);
            t.position = target;
        }

        private Vector2 ReadJoystickInput()
        {
            // FindObjectOfType with true includes inactive objects. When no joystick exists, the
            // result is zero and the search repeats on the next read.
            if (movementJoystick == null)
                movementJoystick = FindObjectOfType<Joystick>(true);
            if (movementJoystick == null)
                return Vector2.zero;
            return movementJoystick.Direction;
        }

        private float ResolveCollisionDistance(Vector3 origin, Vector3 direction, float distance)
        {
            // A zero or negative distance skips the cast.
            if (distance <= 0f)
                return distance;

            // Example: distance 0.16 gives a cast length of 0.21. A hit at 0.10 moves the camera
            // 0.05; a hit at 0.03 gives 0, and the camera stays put.
            if (Physics.SphereCast(origin, collisionRadius, direction, out RaycastHit hit, distance + CollisionSkinWidth, collisionLayers, QueryTriggerInteraction.Ignore))
                return Mathf.Max(0f, hit.distance - CollisionSkinWidth);

            return distance;
        }

        private void UpdatePhotoDepthSortingAxis()
        {
            if (photoDepthSorting == null || photoCameraObject == null)
                return;

            // Uses the view direction projected onto the ground plane. If the view were vertical,
            // the projection would be near zero and the previous axis would be kept.
            Vector3 axis = photoCameraObject.transform.forward;
            axis.y = 0f;
            if (axis.sqrMagnitude > 0.0001f)
                photoDepthSorting.SetSortingAxis(axis.normalized);
        }

        // ---- 截图 ----

        private IEnumerator CaptureScreenshotRoutine()
        {
            // The flag is set before the first yield, so Update cannot start an overlapping
            // capture during the waits.
            capturingScreenshot = true;
            SetPersistentHintVisible(false);
            SetInteractiveUiVisibleForCapture(false);

            // 等待 3 帧，确保隐藏界面后的画面已渲染完成再截图。
            for (int i = 0; i < 3; i++)
                yield return new WaitForEndOfFrame();

            // Local time down to milliseconds, so two captures in the same second get different
            // names.
            string fileName = $"Fenberio_{System.DateTime.Now:yyyyMMdd_HHmmss_fff}.png";
            bool succeeded = false;
            string failureReason = null;

            Texture2D shot = null;
            byte[] png = null;
            try
            {
                // Runs after WaitForEndOfFrame, when the frame's rendering is complete; finally
                // destroys the texture whether or not encoding succeeded.
                shot = ScreenCapture.CaptureScreenshotAsTexture(Mathf.Max(1, screenshotSuperSize));
                png = shot.EncodeToPNG();
            }
            catch (System.Exception e)
            {
                failureReason = e.ToString();
            }
            finally
            {
                if (shot != null)
                    Destroy(shot);
            }

            // UI comes back before saving, so the mobile wait of up to 30 seconds does not keep
            // controls hidden.
            SetPersistentHintVisible(true);

            SetInteractiveUiVisibleForCapture(true);

            if (png != null)
            {
                if (PlatformBootstrap.IsMobile)
                {
                    // The callback writes locals shared with this coroutine, which polls once per
                    // frame until the callback fires or the timeout passes.
                    bool callbackReceived = false;
                    GalleryScreenshotSaver.SaveToGallery(
                        png,
                        Application.productName,
                        fileName,
                        (ok, error) =>
                        {
                            succeeded = ok;
                            failureReason = error;
                            callbackReceived = true;
                        });
                    // 等待原生层回调，30 秒内没有回调则视为超时失败。
                    const float timeout = 30f;
                    // Counts unscaled frame time; if no callback arrives within 30 seconds, the
                    // save is reported as a failure.
                    for (float waited = 0f; !callbackReceived && waited < timeout; waited += Time.unscaledDeltaTime)
                        yield return null;
                    if (!callbackReceived)
                        failureReason = "等待系统响应超时";
                }
                else
                {
                    // Saves under the user's Pictures folder in a subfolder named after the
                    // product; CreateDirectory does nothing when the folder already exists.
                    string folder = System.IO.Path.Combine(
                        System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyPictures),
                        Application.productName);
                    string path = System.IO.Path.Combine(folder, fileName);
                    try
                    {
                        System.IO.Directory.CreateDirectory(folder);
                        System.IO.File.WriteAllBytes(path, png);
                        // Success requires the file to exist after writing, not just a write that
                        // did not throw.
                        succeeded = System.IO.File.Exists(path);
                        if (succeeded)
                            Debug.Log($"[CameraPhotoModeController] 截图已保存：{path}");
                    }
                    catch (System.Exception e)
                    {
                        failureReason = e.ToString();
                    }
                }
            }

            if (!succeeded && !string.IsNullOrEmpty(failureReason))
                Debug.LogError($"[CameraPhotoModeController] 截图保存失败：{failureReason}");

            // A toast is shown for both outcomes; only a success names the file.
            ShowStandaloneToast(
                succeeded ? "截图已保存：" + fileName : "截图保存失败，详情见日志",
                succeeded ? HudFeedbackTone.Success : HudFeedbackTone.Warning,
                screenshotToastVisibleDuration);

            capturingScreenshot = false;
        }

        // 在独立的提示 Canvas 上生成左上角常驻操作提示框。
        private void ShowPersistentHint(string text)
        {
            // Any earlier hint is destroyed first, so at most one exists. The active feedback view
            // serves as the template, so without one no hint appears.
            HidePersistentHint();
            if (!showPhotoModeKeyHint)
                return;
            var source = HudFeedbackView.Active;
            if (source == null)
                return;

            EnsureToastCanvas();
            persistentHintClone = source.SpawnStandaloneToast(toastCanvasObject.transform, text, HudFeedbackTone.Info);
            if (persistentHintClone == null)
                return;

            // 拍照模式开启期间左上角常驻显示：按配置的宽度倍数拉长一点
            var rect = persistentHintClone.GetComponent<RectTransform>();
            if (rect == null)
                return;
            // Pins the hint's top-left corner 24 canvas units in from the top-left of the screen.
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(24f, -24f);
            Vector2 size = rect.sizeDelta;
            size.x *= Mathf.Max(1f, enterHintWidthMultiplier);
            rect.sizeDelta = size;
        }

        private void SetPersistentHintVisible(bool visible)
        {
            if (persistentHintClone != null)
                persistentHintClone.SetActive(visible && showPhotoModeKeyHint);
        }

        private void HidePersistentHint()
        {
            if (persistentHintClone != null)
            {
                Destroy(persistentHintClone);
                persistentHintClone = null;
            }
        }

        // 截图时临时隐藏移动端控件根节点和拍照模式保留按钮，截完恢复原状；
        // 移动端隐藏期间还会暂停自动同步。
        private void SetInteractiveUiVisibleForCapture(bool visible)
        {
            // Restoring re-enables everything recorded, skips destroyed entries and turns
            // automatic sync back on.
            if (visible)
            {
                for (int i = 0; i < hiddenForCapture.Count; i++)
                {
                    if (hiddenForCapture[i] != null)
                        hiddenForCapture[i].SetActive(true);
                }
                hiddenForCapture.Clear();

                PlatformBootstrap.SuppressAutoSync = false;
            }
            else
            {
                hiddenForCapture.Clear();

                // Auto-sync is suppressed while the controls are hidden, which keeps the platform
                // code from switching the mobile controls back on before the capture.
                if (enableMobileControls)
                    PlatformBootstrap.SuppressAutoSync = true;

                // The whole mobile root is hidden in one step and recorded only if it was active.
                GameObject mobileRoot = enableMobileControls ? PlatformBootstrap.MobileControlsRoot : null;
                if (mobileRoot != null && mobileRoot.activeSelf)
                {
                    mobileRoot.SetActive(false);
                    hiddenForCapture.Add(mobileRoot);
                }

                // 不在移动端控件根节点之下的保留按钮单独隐藏，
                // 根节点之下的随根节点一起隐藏和恢复。
                MobileButtonInput[] photoButtons = FindObjectsOfType<MobileButtonInput>(true);
                for (int i = 0; i < photoButtons.Length; i++)
                {
                    if (!photoButtons[i].KeepVisibleDuringPhotoMode)
                        continue;
                    GameObject go = photoButtons[i].gameObject;
                    if (!go.activeSelf)
                        continue;
                    // Buttons under the mobile root are skipped because they hide and return
                    // together with the root.
                    if (mobileRoot != null && IsSameOrAncestorOf(mobileRoot, go))
                        continue;
                    go.SetActive(false);
                    hiddenForCapture.Add(go);
                }
            }
        }

        /// <summary>
        /// 截图完成后在独立的提示 Canvas 上单独显示一条"截图已保存：xxx"提示
        /// （不走 HudFeedbackView 的主队列），
        /// 按 visibleDuration 维持显示时间，结束后做一次短淡出再销毁。
        /// </summary>
        private void ShowStandaloneToast(string text, HudFeedbackTone tone, float visibleDuration)
        {
            // Stopping the old routine and destroying its clone lets a new result replace a toast
            // that is still showing.
            if (toastRoutine != null)
            {
                StopCoroutine(toastRoutine);
                toastRoutine = null;
            }
            if (activeToastClone != null)
            {
                Destroy(activeToastClone);
                activeToastClone = null;
            }

            var source = HudFeedbackView.Active;
            if (source == null)
                return;

            EnsureToastCanvas();
            activeToastClone = source.SpawnStandaloneToast(toastCanvasObject.transform, text, tone);
            if (activeToastClone == null)
                return;

            toastRoutine = StartCoroutine(FadeOutAndDestroyToast(activeToastClone, visibleDuration));
        }

        private IEnumerator FadeOutAndDestroyToast(GameObject clone, float visibleDuration)
        {
            // Real-time wait, so the toast duration does not depend on Time.timeScale.
            if (visibleDuration > 0f)
                yield return new WaitForSecondsRealtime(visibleDuration);

            // The CanvasGroup may sit on the clone or on a child; without one, the toast vanishes
            // after the wait with no fade.
            var group = clone.GetComponent<CanvasGroup>();
            if (group == null)
                group = clone.GetComponentInChildren<CanvasGroup>(true);

            if (group != null)
            {
                float elapsed = 0f;
                while (elapsed < ToastFadeDuration)
                {
                    elapsed += Time.unscaledDeltaTime;
                    // Linear fade over 0.35 seconds: at 0.175 seconds, alpha is 0.5.
                    group.alpha = 1f - Mathf.Clamp01(elapsed / ToastFadeDuration);
                    yield return null;
                }
            }

            // Destroys the clone only if no newer toast has replaced it since this coroutine
            // started.
            if (activeToastClone == clone)
            {
                Destroy(clone);
                activeToastClone = null;
            }
            toastRoutine = null;
        }

        // 镜像主界面 HUD 的 CanvasScaler 配置，使复制出来的通知大小一致
        private void EnsureToastCanvas()
        {
            // The canvas is built once and reused until DestroyStandaloneToast removes it on exit.
            if (toastCanvasObject != null)
                return;

            toastCanvasObject = new GameObject(ToastCanvasObjectName);
            var canvas = toastCanvasObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // 32767 is the highest Canvas sorting order, so hints and toasts draw above other
            // overlay canvases.
            canvas.sortingOrder = 32767;

            var scaler = toastCanvasObject.AddComponent<CanvasScaler>();
            var mainCanvas = ExplorationGameplayHud.RootCanvas;
            var mainScaler = mainCanvas != null ? mainCanvas.GetComponent<CanvasScaler>() : null;
            if (mainScaler != null)
            {
                scaler.uiScaleMode = mainScaler.uiScaleMode;
                scaler.referenceResolution = mainScaler.referenceResolution;
                scaler.screenMatchMode = mainScaler.screenMatchMode;
                scaler.matchWidthOrHeight = mainScaler.matchWidthOrHeight;
                scaler.referencePixelsPerUnit = mainScaler.referencePixelsPerUnit;
            }
            else
            {
                // With no HUD scaler to copy, the canvas scales with screen size against a
                // 1920×1080 reference.
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1920f, 1080f);
            }
        }

        /// <summary>
        /// Also destroys the shared canvas; the next hint or toast recreates it through
        /// EnsureToastCanvas.
        /// </summary>
        private void DestroyStandaloneToast()
        {
            if (toastRoutine != null)
            {
                StopCoroutine(toastRoutine);
                toastRoutine = null;
            }
            if (activeToastClone != null)
            {
                Destroy(activeToastClone);
                activeToastClone = null;
            }
            if (toastCanvasObject != null)
            {
                Destroy(toastCanvasObject);
                toastCanvasObject = null;
            }
        }

        /// <summary>
        /// Maps angles above 180 to negatives: 350 becomes -10, while 30 stays 30.
        /// </summary>
        private static float NormalizePitch(float rawPitch)
        {
            return rawPitch > 180f ? rawPitch - 360f : rawPitch;
        }

        /// <summary>
        /// Runs before the first scene loads, so static flags left over from an earlier play
        /// session in the editor, including the suspended occlusion reveal, start cleared.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStaticState()
        {
            IsActive = false;
            CharacterOcclusionReveal.Suspended = false;
            ToggleButtonPressed = false;
            ScreenshotButtonPressed = false;
            AscendButtonHeld = false;
            DescendButtonHeld = false;
        }
    }
}
