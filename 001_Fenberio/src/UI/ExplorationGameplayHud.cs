/*
 * Runs the exploration HUD: the hotbar, the player and home health bars, the interaction prompt,
 * the inventory-organize shortcut, off-screen enemy markers and a punch effect when the home takes
 * damage. Awake stops here unless a root canvas and hotbar panel are assigned; otherwise it
 * records this instance in a static field that the static SetVisible, RootCanvas and
 * IsPointerOverHud members read. The player inventory is bound through Configure or found by a
 * scene search in Start or Update. Its Changed event, the watering can's WaterChanged event and
 * the two health events then push refreshes into the widgets. Enemies are tracked from static
 * spawn and defeat events plus a scene scan on enable, and Update refreshes their edge markers
 * every frame, or every 0.1 s in performance mode.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using Fenberio.Combat;
using Fenberio.Core;
using Fenberio.Exploration;
using Fenberio.Gameplay;
using Fenberio.Inventory;
using Fenberio.World;
using Sirenix.OdinInspector;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Fenberio.Tutorials;
using TMPro;

namespace Fenberio.UI
{
    [DisallowMultipleComponent]
    public sealed class ExplorationGameplayHud : MonoBehaviour
    {
        /// <summary>
        /// Key of the GMPanel debug section; it is written while debugging is on and cleared by the
        /// same key.
        /// </summary>
        private const string EnemyOffscreenDebugSection = "Enemy Offscreen Indicators";
        /// <summary>
        /// Child name searched for, or given to a new object, when no indicator parent is assigned.
        /// </summary>
        private const string EnemyOffscreenIndicatorLayerName = "EnemyOffscreenIndicators";
        /// <summary>
        /// Longest Shift hold, in seconds, that still counts as an organize tap;
        /// PlayHomeAttackPunch also uses it as the fraction of the text punch spent shrinking.
        /// </summary>
        private const float OrganizeShiftTapMaximumDuration = 0.35f;

        /// <summary>
        /// Set in Awake only when the authored UI is present and cleared in OnDestroy only if it
        /// still points here, so the static members read the most recently awakened HUD.
        /// </summary>
        private static ExplorationGameplayHud activeHud;

        [Header("Authored UI")]
        [SerializeField] private Canvas rootCanvas;
        [SerializeField] private RectTransform resourcesPanel;
        [SerializeField] private RectTransform hotbarPanel;
        [SerializeField] private RectTransform storagePanel;

        [Header("Status")]
        [SerializeField] private TMP_Text interactionLabel;
        [Header("Health")] 
        [SerializeField] private RectTransform healthPanel;
        [SerializeField] private Slider playerHealthSlider;
        [SerializeField] private TMP_Text playerHealthLabel;
        [SerializeField] private Slider homeHealthSlider;
        [SerializeField] private TMP_Text homeHealthLabel;
        [SerializeField, Tooltip("家园受击时同时播放缩放与旋转 Punch 的房屋图标。")]
        private RectTransform homeHealthIcon;
        [Header("Home Attack Feedback")]
        [SerializeField, TextArea, Tooltip("家园实际受到伤害时显示的 HUD 提示；留空则不显示。")]
        private string homeAttackedFeedbackText = "咪的小窝正遭受到攻击！！！";
        [SerializeField, Min(0f), Tooltip("家园受击时图标额外放大的强度。")]
        private float homeIconPunchScale = 0.22f;
        [SerializeField, Min(0f), Tooltip("家园受击时图标绕 Z 轴摆动的角度。")]
        private float homeIconPunchRotation = 12f;
        [SerializeField, Min(0.01f), Tooltip("家园受击 Punch 的持续时间。")]
        private float homeIconPunchDuration = 0.32f;
        [SerializeField, Range(0f, 0.9f), Tooltip("家园受击时血量文字先向下缩小的比例。")]
        private float homeHealthTextPunchScaleDown = 0.18f;
        [SerializeField, Min(0.01f), Tooltip("家园血量文字缩小并恢复的总时长。")]
        private float homeHealthTextPunchDuration = 0.24f;

        [Header("Enemy Offscreen Indicators")]
        [SerializeField] private EnemyOffscreenIndicatorView enemyOffscreenIndicatorPrefab;
        [SerializeField, Tooltip("留空时自动查找或创建 HUD 根节点下的 EnemyOffscreenIndicators。")]
        private RectTransform enemyOffscreenIndicatorParent;
        [SerializeField, Min(0f), Tooltip("指示器外沿与屏幕安全边缘的额外间距。")]
        private float enemyOffscreenEdgePadding = 24f;
        [SerializeField, Tooltip("在 GMPanel/Combat 中显示追踪数、屏外显示数和相机状态。")]
        private bool enemyOffscreenDebug;

        [Header("Hotbar")] 
        [SerializeField] private HotbarSlotView[] hotbarSlots;
        [SerializeField] private ToggleGroup hotbarToggleGroup;
        [SerializeField, Tooltip("单独点按一次触发一键整理；按住 Shift 再左键物品时优先执行快捷回仓。")]
        private KeyCode organizeInventoryShortcutKey = KeyCode.LeftShift;
        [SerializeField, Tooltip("将背包内相同物品自动合并，并保持原有顺序向前收拢。")]
        private Button organizeInventoryButton;
        /// <summary>
        /// Fallback hotbar widgets, used only when hotbarSlots is null or empty.
        /// </summary>
        [HideInInspector, SerializeField] private Button[] hotbarButtons;
        [HideInInspector, SerializeField] private Image[] hotbarIcons;
        [HideInInspector, SerializeField] private TMP_Text[] hotbarLabels;
        [Header("Persistent Passive Items")]
        [SerializeField] private PersistentPassiveItemBarView persistentPassiveItemBar;
        [Header("Inventory Dragging")]
        [SerializeField] private InventoryDragGhost inventoryDragGhostPrefab;
        [SerializeField] private WorldPickup worldItemDropPrefab;
        [SerializeField, Tooltip("XZ 地图对应世界 Y，XY 地图对应世界 Z。")]
        private float worldDropPlaneCoordinate;
        [SerializeField, Min(0.1f), Tooltip("物品丢弃在玩家当前朝向前方的距离。")]
        private float worldDropForwardDistance = 1f;
        [SerializeField, Min(0f), Tooltip("每次丢弃时在移动平面内随机散开的最大距离，避免多个掉落物完全重叠。")]
        private float worldDropRandomOffsetRadius = 0.25f;

        [Header("Legacy Backpack UI")]
        [HideInInspector, SerializeField] private RectTransform backpackPanel;
        [HideInInspector, SerializeField] private Button[] backpackButtons;
        [HideInInspector, SerializeField] private Image[] backpackIcons;
        [HideInInspector, SerializeField] private TMP_Text[] backpackLabels;

        [Header("Home Storage")]
        [SerializeField] private Button depositButton;
        [SerializeField] private Button[] storageButtons;
        [SerializeField] private TMP_Text[] storageLabels;

        /// <summary>
        /// Bound only through BindInventory, which moves the Changed subscription to RefreshAll
        /// from the old inventory to the new one.
        /// </summary>
        private CharacterInventory inventory;
        private CharacterToolEquipment toolEquipment;
        private HomeStorage storage;
        private CharacterInteraction interaction;
        private CharacterHealth playerHealth;
        private CharacterHealth homeHealth;
        /// <summary>
        /// Gates Awake, RefreshAll, RefreshContextPanels and IsPointerOverHud; both the canvas and
        /// the hotbar panel must be assigned.
        /// </summary>
        private bool UsesAuthoredUi => rootCanvas != null && hotbarPanel != null;
        /// <summary>
        /// Null when the label is missing or its parent is not a RectTransform.
        /// </summary>
        public RectTransform HomeHealthFrame =>
            homeHealthLabel == null ? null : homeHealthLabel.rectTransform.parent as RectTransform;
        /// <summary>
        /// A set, so a duplicate spawn event or a repeat of the OnEnable scan adds nothing twice.
        /// </summary>
        private readonly HashSet<EnemyRuntimeIdentity> trackedEnemies = new();
        /// <summary>
        /// At most one marker per enemy, created lazily once an icon for that enemy can be found.
        /// </summary>
        private readonly Dictionary<EnemyRuntimeIdentity, EnemyOffscreenIndicatorView> enemyIndicators = new();
        /// <summary>
        /// Collects enemies to drop during the foreach over trackedEnemies, because the set cannot
        /// be changed while it is being enumerated.
        /// </summary>
        private readonly List<EnemyRuntimeIdentity> enemyCleanupBuffer = new();
        /// <summary>
        /// Reused for every refresh so that computing the six camera planes allocates nothing.
        /// </summary>
        private readonly Plane[] enemyFrustumPlanes = new Plane[6];
        /// <summary>
        /// Recomputed on every refresh and read only by the debug section.
        /// </summary>
        private int visibleEnemyIndicatorCount;
        /// <summary>
        /// Compared against unscaled time, so pausing or slowing time scale does not stall the
        /// throttle.
        /// </summary>
        private float nextEnemyIndicatorRefreshTime;
        /// <summary>
        /// Records whether the debug section was written, so it is cleared once rather than every
        /// frame.
        /// </summary>
        private bool enemyOffscreenDebugSectionActive;
        /// <summary>
        /// Shift-tap state: whether the current press may still organize, and when the press began.
        /// </summary>
        private bool organizeShiftTapPending;
        private float organizeShiftPressedAt;
        /// <summary>
        /// Null whenever no punch is playing; OnComplete and StopHomeAttackPunch both reset it.
        /// </summary>
        private Sequence homeAttackPunchSequence;
        /// <summary>
        /// The icon and text rest poses are captured once and restored after each punch, so
        /// overlapping hits never drift the pose.
        /// </summary>
        private Vector3 homeIconRestScale;
        private Quaternion homeIconRestRotation;
        private bool homeIconRestPoseCaptured;
        private Vector3 homeHealthTextRestScale;
        private bool homeHealthTextRestPoseCaptured;

        public KeyCode OrganizeInventoryShortcutKey => organizeInventoryShortcutKey;

        private void Awake()
        {
            // Disabling here stops Start and Update from running for a HUD that has no authored
            // UI.
            if (!UsesAuthoredUi)
            {
                enabled = false;
                return;
            }

            activeHud = this;
            ResolveHomeHealthIcon();
            CaptureHomeAttackFeedbackRestPose();
            ResolveEnemyOffscreenIndicatorParent();
            if (persistentPassiveItemBar == null) persistentPassiveItemBar = GetComponentInChildren<PersistentPassiveItemBarView>(true);
            RegisterButtons();
            // Called with no inventory yet; Start and BindInventory call it again so the
            // world-drop origin follows the bound inventory.
            EnsureInventoryDragService();
            if (backpackPanel != null) backpackPanel.gameObject.SetActive(false);
            if (storagePanel != null) storagePanel.gameObject.SetActive(false);
        }

        private void Start()
        {
            // Runs after every Awake, so scene objects found here are already initialized.
            ResolveRuntimeReferences();
            EnsureInventoryDragService();
            RefreshAll();
        }

        private void OnEnable()
        {
            // Guards edit-mode enables; the indicator code also refuses to run outside play mode.
            if (!Application.isPlaying)
            {
                return;
            }

            // Subscribes before scanning, so an enemy spawned around the scan is still caught; the
            // set absorbs any overlap.
            EnemyRuntimeIdentity.EnemySpawned += HandleEnemySpawned;
            EnemyRuntimeIdentity.EnemyDefeated += HandleEnemyDefeated;
            TrackExistingEnemies();
        }

        private void OnDisable()
        {
            EnemyRuntimeIdentity.EnemySpawned -= HandleEnemySpawned;
            EnemyRuntimeIdentity.EnemyDefeated -= HandleEnemyDefeated;
            // Empties the tracked set as well as the markers, and the next OnEnable rebuilds it
            // from a fresh scan.
            ClearEnemyIndicators();
            StopHomeAttackPunch();
            GMPanel.ClearSection(EnemyOffscreenDebugSection);
            enemyOffscreenDebugSectionActive = false;
        }

        private void OnDestroy()
        {
            StopHomeAttackPunch();
            organizeInventoryButton?.onClick.RemoveListener(OrganizeInventory);
            if (inventory != null) inventory.Changed -= RefreshAll;
            if (toolEquipment != null) toolEquipment.WaterChanged -= HandleWateringCanWaterChanged;
            persistentPassiveItemBar?.Bind(null);
            // Passing null unsubscribes from the old health component before this object goes
            // away.
            BindPlayerHealth(null);
            BindHomeHealth(null);
            if (activeHud == this) activeHud = null;
        }

        private void Update()
        {
            // With performance mode on, a refresh at t=5.00 sets the next one to 5.10 and frames
            // in between skip; with it off the next time is now, so every frame refreshes.
            if (!PerformanceModePreferences.IsEnabled || Time.unscaledTime >= nextEnemyIndicatorRefreshTime)
            {
                RefreshEnemyOffscreenIndicators();
                nextEnemyIndicatorRefreshTime = Time.unscaledTime + (PerformanceModePreferences.IsEnabled ? 0.1f : 0f);
            }
            RefreshEnemyOffscreenDebug();
            // Indicators, debug output and shortcuts run before the readiness gate; only the
            // context panels wait for gameplay to be ready.
            HandleInventoryShortcuts();
            if (!GameplayInputGate.IsGameplayReady)
            {
                return;
            }

            if (inventory == null)
            {
                // Retries the scene search on each frame until a CharacterInventory exists.
                ResolveRuntimeReferences();
            }

            if (inventory == null)
            {
                return;
            }

            RefreshContextPanels();
        }

        /// <summary>
        /// Handles the organize shortcut. A non-Shift key organizes on key down. A Shift key
        /// organizes only on a short tap, so that Shift plus left click can be used for quick
        /// deposit without also organizing.
        /// </summary>
        private void HandleInventoryShortcuts()
        {
            // KeyCode.None turns the shortcut off, and the tutorial gate keyed on the hotbar panel
            // can block it.
            if (organizeInventoryShortcutKey == KeyCode.None ||
                !TutorialHudUnlockable.AllowsShortcutFor(hotbarPanel))
            {
                return;
            }
            if (!IsShiftOrganizeShortcut())
            {
                // The button's interactable state is checked only when a button exists, so a
                // missing button never blocks the key.
                if (GMPanel.IsOpen || IsTextEntryFocused() ||
                    !Input.GetKeyDown(organizeInventoryShortcutKey) ||
                    (organizeInventoryButton != null && !organizeInventoryButton.IsInteractable()))
                    return;
                OrganizeInventory();
                return;
            }
            // Either Shift key starts a tap, whichever of the two is configured.
            if (Input.GetKeyDown(KeyCode.LeftShift) || Input.GetKeyDown(KeyCode.RightShift))
            {
                // Eligibility is fixed at press time; on release only the GM panel and text focus
                // are checked again.
                organizeShiftTapPending = !GMPanel.IsOpen && !IsTextEntryFocused() &&
                    (organizeInventoryButton == null || organizeInventoryButton.IsInteractable());
                organizeShiftPressedAt = Time.unscaledTime;
            }
            // A left click during the hold cancels the tap, leaving Shift plus click to the slot's
            // quick deposit.
            if (organizeShiftTapPending && Input.GetMouseButtonDown(0)) organizeShiftTapPending = false;
            if (!Input.GetKeyUp(KeyCode.LeftShift) && !Input.GetKeyUp(KeyCode.RightShift)) return;
            // A press at 10.00 released at 10.30 is within 0.35 s and organizes; a release at
            // 10.40 does not.
            bool organize = organizeShiftTapPending &&
                Time.unscaledTime - organizeShiftPressedAt <= OrganizeShiftTapMaximumDuration &&
                !GMPanel.IsOpen && !IsTextEntryFocused();
            organizeShiftTapPending = false;
            if (organize) OrganizeInventory();
        }

        private bool IsShiftOrganizeShortcut() =>
            organizeInventoryShortcutKey == KeyCode.LeftShift ||
            organizeInventoryShortcutKey == KeyCode.RightShift;

        /// <summary>
        /// True when the selected UI object, or one of its parents, holds a TextMeshPro or legacy
        /// input field, so typing never triggers the shortcut.
        /// </summary>
        private static bool IsTextEntryFocused()
        {
            GameObject selected = EventSystem.current != null
                ? EventSystem.current.currentSelectedGameObject : null;
            return selected != null &&
                (selected.GetComponentInParent<TMP_InputField>() != null ||
                 selected.GetComponentInParent<InputField>() != null);
        }

        private void HandleEnemySpawned(EnemyRuntimeIdentity enemy)
        {
            if (enemy != null) trackedEnemies.Add(enemy);
        }

        private void HandleEnemyDefeated(EnemyRuntimeIdentity enemy)
        {
            if (enemy == null) return;
            trackedEnemies.Remove(enemy);
            // Removes the marker at once instead of waiting for the next refresh to prune it.
            ReleaseEnemyIndicator(enemy);
        }

        private void TrackExistingEnemies()
        {
            // Catches enemies that already exist, whose spawn events fired before this HUD
            // subscribed; only active objects are returned.
            EnemyRuntimeIdentity[] enemies = FindObjectsOfType<EnemyRuntimeIdentity>();
            for (int index = 0; index < enemies.Length; index++)
                if (enemies[index] != null) trackedEnemies.Add(enemies[index]);
        }

        /// <summary>
        /// Updates every edge marker. The frustum planes are computed once and shared by all
        /// markers. Markers for new enemies are created here. Destroyed or inactive enemies are
        /// dropped after the loop, so an enemy that was only deactivated returns only through a new
        /// spawn event or the OnEnable scan.
        /// </summary>
        private void RefreshEnemyOffscreenIndicators()
        {
            // Reset before the early returns, so the debug section shows zero whenever the refresh
            // cannot run.
            visibleEnemyIndicatorCount = 0;
            if (!Application.isPlaying || enemyOffscreenIndicatorPrefab == null || rootCanvas == null) return;
            Camera worldCamera = ResolveEnemyOffscreenWorldCamera();
            RectTransform canvasRect = rootCanvas.transform as RectTransform;
            RectTransform parent = ResolveEnemyOffscreenIndicatorParent();
            if (worldCamera == null || canvasRect == null || parent == null) return;
            GeometryUtility.CalculateFrustumPlanes(worldCamera, enemyFrustumPlanes);
            enemyCleanupBuffer.Clear();
            foreach (EnemyRuntimeIdentity enemy in trackedEnemies)
            {
                // A destroyed enemy still sits in the set but compares equal to null, so it is
                // queued for removal.
                if (enemy == null || !enemy.isActiveAndEnabled)
                {
                    enemyCleanupBuffer.Add(enemy);
                    continue;
                }
                if (!enemyIndicators.TryGetValue(enemy, out EnemyOffscreenIndicatorView indicator) || indicator == null)
                {
                    Sprite icon = ResolveEnemyIcon(enemy);
                    // With no icon, no marker is made this time; the enemy stays tracked and is
                    // retried on the next refresh.
                    if (icon == null) continue;
                    indicator = Instantiate(enemyOffscreenIndicatorPrefab, parent, false);
                    indicator.name = $"EnemyOffscreenIndicator_{enemy.name}";
                    indicator.Bind(enemy, icon);
                    // Placing the marker last inside the layer draws it above the markers created
                    // earlier.
                    indicator.transform.SetAsLastSibling();
                    enemyIndicators[enemy] = indicator;
                }
                else if (enemy.Definition != null && enemy.Definition.Icon != null && indicator.MonsterIcon != null && indicator.MonsterIcon.sprite != enemy.Definition.Icon)
                    indicator.SetIcon(enemy.Definition.Icon);
                // The marker positions itself and reports whether it is shown; only shown markers
                // add to the debug count.
                if (indicator.RefreshIndicator(worldCamera, parent, enemyFrustumPlanes, enemyOffscreenEdgePadding))
                    visibleEnemyIndicatorCount++;
            }
            for (int index = 0; index < enemyCleanupBuffer.Count; index++)
            {
                EnemyRuntimeIdentity enemy = enemyCleanupBuffer[index];
                trackedEnemies.Remove(enemy);
                ReleaseEnemyIndicator(enemy);
            }
        }

        private void RefreshEnemyOffscreenDebug()
        {
            // Writes the section only while the debug flag is set and the GM panel is open, and
            // clears it once when either stops being true.
            if (!enemyOffscreenDebug || !GMPanel.IsOpen)
            {
                if (enemyOffscreenDebugSectionActive)
                {
                    GMPanel.ClearSection(EnemyOffscreenDebugSection);
                    enemyOffscreenDebugSectionActive = false;
                }
                return;
            }
            Camera worldCamera = ResolveEnemyOffscreenWorldCamera();
            Camera canvasCamera = rootCanvas != null ? rootCanvas.worldCamera : null;
            GMPanel.SetSection("Combat", EnemyOffscreenDebugSection,
                $"HUD: {name}\n" +
                $"Tracked enemies: {trackedEnemies.Count}\n" +
                $"Visible edge indicators: {visibleEnemyIndicatorCount}\n" +
                $"World camera: {(worldCamera != null ? worldCamera.name : "missing")}\n" +
                $"Canvas camera: {(canvasCamera != null ? canvasCamera.name : "missing")}\n" +
                $"Indicator layer: {(enemyOffscreenIndicatorParent != null ? enemyOffscreenIndicatorParent.name : "missing")}\n" +
                $"Prefab: {(enemyOffscreenIndicatorPrefab != null ? enemyOffscreenIndicatorPrefab.name : "missing")}");
            enemyOffscreenDebugSectionActive = true;
        }

        private RectTransform ResolveEnemyOffscreenIndicatorParent()
        {
            RectTransform canvasRect = rootCanvas != null ? rootCanvas.transform as RectTransform : null;
            // Writes the result back into the serialized field, so a layer that was found or
            // created is reused on later calls.
            enemyOffscreenIndicatorParent = EnsureEnemyOffscreenIndicatorLayer(canvasRect, enemyOffscreenIndicatorParent);
            return enemyOffscreenIndicatorParent;
        }

        /// <summary>
        /// Chooses the marker layer in this order: the configured parent, then the first direct
        /// canvas child with the layer name that is a RectTransform, then a newly created object.
        /// Returns null without a canvas.
        /// </summary>
        public static RectTransform EnsureEnemyOffscreenIndicatorLayer(
            RectTransform canvasRect, RectTransform configuredParent = null)
        {
            if (canvasRect == null) return null;
            RectTransform layer = configuredParent;
            bool created = false;
            if (layer == null)
            {
                for (int index = 0; index < canvasRect.childCount; index++)
                {
                    Transform child = canvasRect.GetChild(index);
                    if (child.name != EnemyOffscreenIndicatorLayerName) continue;
                    layer = child as RectTransform;
                    if (layer != null) break;
                }
            }
            if (layer == null)
            {
                // The initializer sets the new GameObject's Unity layer to the canvas's layer; it
                // does not touch the local variable named layer.
                var owner = new GameObject(EnemyOffscreenIndicatorLayerName, typeof(RectTransform))
                { layer = canvasRect.gameObject.layer };
                layer = owner.GetComponent<RectTransform>();
                layer.SetParent(canvasRect, false);
                created = true;
            }
            // Only a layer created here is stretched over the whole canvas and moved to the first
            // sibling, which draws it behind the other HUD children; found or configured layers
            // keep their authored layout.
            if (created && layer.parent == canvasRect)
            {
                layer.SetAsFirstSibling();
                layer.anchorMin = Vector2.zero;
                layer.anchorMax = Vector2.one;
                layer.pivot = new Vector2(0.5f, 0.5f);
                layer.offsetMin = Vector2.zero;
                layer.offsetMax = Vector2.zero;
            }
            return layer;
        }

        private Camera ResolveEnemyOffscreenWorldCamera()
        {
            Camera canvasCamera = rootCanvas != null ? rootCanvas.worldCamera : null;
            return SelectEnemyOffscreenWorldCamera(
                CameraFollow3D.ActiveCamera,
                Camera.main,
                canvasCamera);
        }

        /// <summary>
        /// Prefers the gameplay follow camera, then Camera.main. The canvas camera is used only if
        /// it also carries CameraFollow3D. Null makes the indicator refresh skip.
        /// </summary>
        public static Camera SelectEnemyOffscreenWorldCamera(
            Camera gameplayCamera, Camera mainCamera, Camera canvasCamera)
        {
            if (IsUsableProjectionCamera(gameplayCamera)) return gameplayCamera;
            if (IsUsableProjectionCamera(mainCamera)) return mainCamera;
            return IsUsableProjectionCamera(canvasCamera) &&
                canvasCamera.GetComponent<CameraFollow3D>() != null
                ? canvasCamera : null;
        }

        /// <summary>
        /// A camera counts only when it is non-null, enabled and active in the hierarchy.
        /// </summary>
        private static bool IsUsableProjectionCamera(Camera camera) =>
            camera != null && camera.isActiveAndEnabled && camera.gameObject.activeInHierarchy;

        /// <summary>
        /// Uses the definition's icon first, then the sprite of the first SpriteRenderer in the
        /// children, inactive ones included.
        /// </summary>
        private static Sprite ResolveEnemyIcon(EnemyRuntimeIdentity enemy)
        {
            if (enemy == null) return null;
            if (enemy.Definition != null && enemy.Definition.Icon != null)
                return enemy.Definition.Icon;
            SpriteRenderer renderer = enemy.GetComponentInChildren<SpriteRenderer>(true);
            return renderer == null ? null : renderer.sprite;
        }

        private void ReleaseEnemyIndicator(EnemyRuntimeIdentity enemy)
        {
            // ReferenceEquals lets an enemy that is destroyed, and so compares equal to null,
            // still have its marker removed.
            if (ReferenceEquals(enemy, null) || !enemyIndicators.TryGetValue(enemy, out EnemyOffscreenIndicatorView indicator)) return;
            enemyIndicators.Remove(enemy);
            if (indicator == null) return;
            // Destroy is deferred and used in play mode; DestroyImmediate is the edit-mode path.
            if (Application.isPlaying) Destroy(indicator.gameObject);
            else DestroyImmediate(indicator.gameObject);
        }

        private void ClearEnemyIndicators()
        {
            foreach (KeyValuePair<EnemyRuntimeIdentity, EnemyOffscreenIndicatorView> entry in enemyIndicators)
                if (entry.Value != null)
                {
                    if (Application.isPlaying) Destroy(entry.Value.gameObject);
                    else DestroyImmediate(entry.Value.gameObject);
                }
            enemyIndicators.Clear();
            trackedEnemies.Clear();
            enemyCleanupBuffer.Clear();
        }

        /// <summary>
        /// Binds an inventory and storage supplied from outside. Storage is assigned before the
        /// health lookup so that the home health comes from the new storage.
        /// </summary>
        public void Configure(CharacterInventory playerInventory, HomeStorage homeStorage)
        {
            BindInventory(playerInventory);
            storage = homeStorage;
            ResolveHealthReferences();
            RefreshAll();
        }

        /// <summary>
        /// Toggles only the canvas component, so this HUD keeps updating while it is hidden.
        /// </summary>
        public static void SetVisible(bool visible)
        {
            if (activeHud == null || activeHud.rootCanvas == null) return;
            activeHud.rootCanvas.enabled = visible;
        }

        public static Canvas RootCanvas => activeHud != null ? activeHud.rootCanvas : null;
        /// <summary>
        /// Returns true when the pointer is over any EventSystem UI object, or inside the
        /// resources, hotbar or health panel, or inside the storage panel while it is active.
        /// </summary>
        public static bool IsPointerOverHud(Vector2 screenPosition)
        {
            if (EventSystem.current != null && EventSystem.current.IsPointerOverGameObject()) return true;
            if (activeHud == null || !activeHud.UsesAuthoredUi) return false;
            // A screen-space overlay canvas needs a null camera for the rectangle test; other
            // render modes use the canvas's world camera.
            Camera camera = activeHud.rootCanvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : activeHud.rootCanvas.worldCamera;
            return Contains(activeHud.resourcesPanel, screenPosition, camera)
                || Contains(activeHud.hotbarPanel, screenPosition, camera)
                || Contains(activeHud.healthPanel, screenPosition, camera)
                || ContainsActive(activeHud.storagePanel, screenPosition, camera);
        }

        private void ResolveRuntimeReferences()
        {
            // True only when this call bound a newly found inventory, which then needs a full
            // refresh.
            var createdInventory = false;
            if (inventory == null)
            {
                var foundInventory = FindObjectOfType<CharacterInventory>();
                createdInventory = foundInventory != null;
                BindInventory(foundInventory);
            }

            if (storage == null)
            {
                // The true argument also finds storage on inactive objects.
                storage = FindObjectOfType<HomeStorage>(true);
            }

            if (inventory == null)
            {
                return;
            }

            interaction = inventory.GetComponent<CharacterInteraction>();
            // Runs on every call that has an inventory; the health bind methods return early when
            // nothing has changed.
            ResolveHealthReferences();
            if (createdInventory)
            {
                RefreshAll();
            }
        }

        /// <summary>
        /// Moves the event subscriptions from the old inventory and watering-can equipment to the
        /// new ones. The equality check prevents double subscription when the same inventory is
        /// bound again.
        /// </summary>
        private void BindInventory(CharacterInventory value)
        {
            if (inventory == value)
            {
                return;
            }

            if (inventory != null)
            {
                inventory.Changed -= RefreshAll;
            }
            if (toolEquipment != null) toolEquipment.WaterChanged -= HandleWateringCanWaterChanged;

            inventory = value;
            if (inventory != null)
            {
                inventory.Changed += RefreshAll;
            }
            // The passive-item bar follows the inventory, and null unbinds it.
            persistentPassiveItemBar?.Bind(inventory);
            toolEquipment = inventory != null ? inventory.GetComponent<CharacterToolEquipment>() : null;
            if (toolEquipment != null) toolEquipment.WaterChanged += HandleWateringCanWaterChanged;
            EnsureInventoryDragService();
        }

        /// <summary>
        /// A change in water level only affects the watering-can slot's gauge in the hotbar.
        /// </summary>
        private void HandleWateringCanWaterChanged(float current, float maximum) => RefreshHotbar();
        /// <summary>
        /// Called once from Awake, so every listener is added once. The organize button is looked
        /// up from the serialized field, then from a direct hotbar child named OrganizeButton, then
        /// from any descendant button with that name, inactive ones included.
        /// </summary>
        private void RegisterButtons()
        {
            if (organizeInventoryButton == null && hotbarPanel != null)
            {
                Transform organizeTransform = hotbarPanel.Find("OrganizeButton");
                if (organizeTransform != null)
                {
                    organizeInventoryButton = organizeTransform.GetComponent<Button>();
                }
            }
            if (organizeInventoryButton == null)
            {
                Button[] buttons = GetComponentsInChildren<Button>(true);
                for (var index = 0; index < buttons.Length; index++)
                {
                    if (buttons[index] != null && buttons[index].name == "OrganizeButton")
                    {
                        organizeInventoryButton = buttons[index];
                        break;
                    }
                }
            }
            organizeInventoryButton?.onClick.AddListener(OrganizeInventory);

            if (hotbarSlots != null && hotbarSlots.Length > 0)
            {
                for (var index = 0; index < hotbarSlots.Length; index++)
                {
                    if (hotbarSlots[index] == null) continue;
                    // The lambdas read the inventory field when clicked, so an inventory bound
                    // later is used without binding the slots again.
                    hotbarSlots[index].Bind(index, hotbarToggleGroup,
                        value => inventory?.SelectSlot(value), QuickDeposit);
                    // Slot 0 shows as selected until the first RefreshHotbar applies the
                    // inventory's real selection.
                    hotbarSlots[index].SetSelected(index == 0);
                }
            }
            else
            {
                RegisterSlotButtons(hotbarButtons, index => inventory?.SelectSlot(index));
            }
            // Each storage button withdraws the slot at its own index into the current inventory.
            RegisterSlotButtons(storageButtons, index => storage?.Withdraw(inventory, index));
        }

        /// <summary>
        /// Swaps the button's organize listener in play mode only; in edit mode it just assigns the
        /// field.
        /// </summary>
        public void ConfigureOrganizeInventoryButton(Button value)
        {
            if (Application.isPlaying && organizeInventoryButton != null)
            {
                organizeInventoryButton.onClick.RemoveListener(OrganizeInventory);
            }
            organizeInventoryButton = value;
            if (Application.isPlaying && organizeInventoryButton != null)
            {
                organizeInventoryButton.onClick.AddListener(OrganizeInventory);
            }
        }
        private void OrganizeInventory()
        {
            inventory?.Organize();
            if (storage != null && HomeManagementPanel.IsOpen)
            {
                // The home storage's Seeds container is organized only while the home management
                // panel is open.
                storage.Seeds.Organize();
            }
        }

        private void QuickDeposit(int slotIndex)
        {
            // Looks up storage lazily here as well, because a deposit can come before any other
            // lookup has succeeded.
            if (storage == null)
                storage = FindObjectOfType<HomeStorage>(true);
            if (storage == null || inventory == null) return;
            storage.DepositStack(inventory, slotIndex, false);
        }

        private static void RegisterSlotButtons(Button[] buttons, Action<int> callback)
        {
            if (buttons == null) return;
            for (var index = 0; index < buttons.Length; index++)
            {
                // The for loop shares one variable across iterations, so each listener needs its
                // own copy to keep its own index.
                int captured = index;
                if (buttons[index] != null) buttons[index].onClick.AddListener(() => callback(captured));
            }
        }

        private void RefreshAll()
        {
            // Every refresh below requires an inventory, and RefreshHotbar reads it without
            // checking for null.
            if (!UsesAuthoredUi || inventory == null)
            {
                return;
            }

            RefreshHotbar();
            RefreshHealth();
            RefreshContextPanels();
        }

        private void ResolveHealthReferences()
        {
            // Player health is taken from the inventory's object, and home health from the
            // storage's object.
            BindPlayerHealth(inventory != null ? inventory.GetComponent<CharacterHealth>() : null);
            BindHomeHealth(storage != null ? storage.GetComponent<CharacterHealth>() : null);
        }

        private void BindPlayerHealth(CharacterHealth value)
        {
            if (playerHealth == value) return;
            if (playerHealth != null) playerHealth.HealthChanged -= HandlePlayerHealthChanged;
            playerHealth = value;
            if (playerHealth != null) playerHealth.HealthChanged += HandlePlayerHealthChanged;
            // Refreshes even when unbinding, so the bar falls back to 0/1.
            RefreshHealth();
        }

        private void BindHomeHealth(CharacterHealth value)
        {
            if (homeHealth == value) return;
            if (homeHealth != null)
            {
                homeHealth.HealthChanged -= HandleHomeHealthChanged;
                homeHealth.Damaged -= HandleHomeDamaged;
            }
            homeHealth = value;
            if (homeHealth != null)
            {
                homeHealth.HealthChanged += HandleHomeHealthChanged;
                homeHealth.Damaged += HandleHomeDamaged;
            }
            RefreshHealth();
        }

        private void HandlePlayerHealthChanged(float current, float maximum) => RefreshHealth();
        private void HandleHomeHealthChanged(float current, float maximum) => RefreshHealth();

        private void HandleHomeDamaged(CharacterHealth receiver, CharacterAttack sourceAttack)
        {
            // Ignores damage reports for any health other than the bound home.
            if (receiver != homeHealth) return;
            PlayHomeAttackPunch();
            if (!string.IsNullOrWhiteSpace(homeAttackedFeedbackText))
                HudFeedback.Show(homeAttackedFeedbackText, HudFeedbackTone.Error, -1f);
        }

        private void ResolveHomeHealthIcon()
        {
            // Falls back to a sibling named Icon under the health label's parent.
            if (homeHealthIcon != null || homeHealthLabel == null) return;
            Transform icon = homeHealthLabel.transform.parent != null
                ? homeHealthLabel.transform.parent.Find("Icon") : null;
            homeHealthIcon = icon as RectTransform;
        }

        /// <summary>
        /// Captures each rest pose only once, before any punch changes it. It is called again at
        /// punch time in case the icon or label was resolved later.
        /// </summary>
        private void CaptureHomeAttackFeedbackRestPose()
        {
            if (homeHealthIcon != null && !homeIconRestPoseCaptured)
            {
                homeIconRestScale = homeHealthIcon.localScale;
                homeIconRestRotation = homeHealthIcon.localRotation;
                homeIconRestPoseCaptured = true;
            }
            if (homeHealthLabel != null && !homeHealthTextRestPoseCaptured)
            {
                homeHealthTextRestScale = homeHealthLabel.transform.localScale;
                homeHealthTextRestPoseCaptured = true;
            }
        }

        /// <summary>
        /// Plays the hit effect on unscaled time, so it runs while the game is paused. The icon
        /// punches its scale and Z rotation together; the text shrinks and then springs back.
        /// Stopping the previous sequence first returns both to rest, so every hit starts from the
        /// authored pose.
        /// </summary>
        private void PlayHomeAttackPunch()
        {
            ResolveHomeHealthIcon();
            CaptureHomeAttackFeedbackRestPose();
            bool iconActive = homeHealthIcon != null && homeHealthIcon.gameObject.activeInHierarchy;
            bool textActive = homeHealthLabel != null && homeHealthLabel.gameObject.activeInHierarchy;
            // Does nothing when neither target is active in the hierarchy.
            if (!iconActive && !textActive) return;
            StopHomeAttackPunch();
            float iconDuration = Mathf.Max(0.01f, homeIconPunchDuration);
            homeAttackPunchSequence = DOTween.Sequence().SetUpdate(true);
            if (iconActive)
            {
                homeAttackPunchSequence.Join(homeHealthIcon
                    .DOPunchScale(Vector3.one * Mathf.Max(0f, homeIconPunchScale), iconDuration, 7, 0.65f)
                    .SetEase(Ease.OutQuad));
                homeAttackPunchSequence.Join(homeHealthIcon
                    .DOPunchRotation(Vector3.forward * Mathf.Max(0f, homeIconPunchRotation),
                        iconDuration, 7, 0.65f).SetEase(Ease.OutQuad));
            }
            if (textActive)
            {
                float textDuration = Mathf.Max(0.01f, homeHealthTextPunchDuration);
                // With the default 0.24 s, the shrink takes 0.24 × 0.35 = 0.084 s and the return
                // the remaining 0.156 s.
                float downDuration = textDuration * OrganizeShiftTapMaximumDuration;
                // A scale-down of 0.18 shrinks the text to 0.82 of its rest scale; the clamp keeps
                // it at 0.1 or more.
                Vector3 downScale = homeHealthTextRestScale *
                    (1f - Mathf.Clamp(homeHealthTextPunchScaleDown, 0f, 0.9f));
                homeAttackPunchSequence.Join(homeHealthLabel.transform
                    .DOScale(downScale, downDuration).SetEase(Ease.OutQuad));
                // Insert starts the return when the shrink ends, whereas Join would start it at
                // time zero.
                homeAttackPunchSequence.Insert(downDuration, homeHealthLabel.transform
                    .DOScale(homeHealthTextRestScale, textDuration - downDuration)
                    .SetEase(Ease.OutBack));
            }
            // The sequence restores the exact rest pose at the end, because a punch tween can
            // settle slightly away from it.
            homeAttackPunchSequence.OnComplete(() =>
            {
                RestoreHomeAttackFeedbackRestPose();
                homeAttackPunchSequence = null;
            });
        }

        private void StopHomeAttackPunch()
        {
            // Killing without completing skips OnComplete, so the rest pose is restored on the
            // next line instead.
            homeAttackPunchSequence?.Kill(false);
            homeAttackPunchSequence = null;
            RestoreHomeAttackFeedbackRestPose();
        }

        private void RestoreHomeAttackFeedbackRestPose()
        {
            if (homeIconRestPoseCaptured && homeHealthIcon != null)
            {
                homeHealthIcon.localScale = homeIconRestScale;
                homeHealthIcon.localRotation = homeIconRestRotation;
            }
            if (homeHealthTextRestPoseCaptured && homeHealthLabel != null)
                homeHealthLabel.transform.localScale = homeHealthTextRestScale;
        }

        private void RefreshHealth()
        {
            RefreshHealthEntry(playerHealthSlider, playerHealthLabel, "主角", playerHealth);
            // The home label gets no name prefix and shows only current/maximum.
            RefreshHealthEntry(homeHealthSlider, homeHealthLabel, string.Empty, homeHealth);
        }

        private static void RefreshHealthEntry(
            Slider slider,
            TMP_Text label,
            string displayName,
            CharacterHealth health)
        {
            // With no health component bound, the entry shows 0 out of 1.
            float maximum = health != null ? health.MaxHealth : 1f;
            float current = health != null ? health.Health : 0f;
            if (slider != null)
            {
                slider.minValue = 0f;
                slider.maxValue = maximum;
                // Sets the value without raising onValueChanged, so refreshes do not trigger
                // listeners.
                slider.SetValueWithoutNotify(current);
            }
            if (label == null) return;
            // Both values round up: 12.2 of 50 shows as 13/50, so a sliver of health never shows
            // as 0.
            string text = $"{Mathf.CeilToInt(current)}/{Mathf.CeilToInt(maximum)}";
            label.text = string.IsNullOrWhiteSpace(displayName) ? text : $"{displayName}  {text}";
        }

        private void RefreshContextPanels()
        {
            if (!UsesAuthoredUi || inventory == null)
            {
                return;
            }

            if (interactionLabel != null)
            {
                // The prompt is cleared whenever there is no interaction component or its prompt
                // is empty.
                interactionLabel.text = interaction != null && !string.IsNullOrEmpty(interaction.CurrentPrompt)
                    ? interaction.CurrentPrompt
                    : string.Empty;
            }

            if (storagePanel != null)
            {
                // The storage panel is hidden on every refresh.
                storagePanel.gameObject.SetActive(false);
            }
        }

        private void RefreshStorage()
        {
            for (var index = 0; index < storageLabels.Length; index++)
            {
                ItemStack stack = storage.Seeds.GetSlot(index);
                bool present = stack != null && !stack.IsEmpty;
                if (storageButtons != null && index < storageButtons.Length && storageButtons[index] != null)
                {
                    storageButtons[index].interactable = present;
                }

                if (storageLabels[index] != null)
                {
                    string amountText = present ? InventorySlotAmountFormatter.Format(stack.Item, stack.Amount) : string.Empty;
                    storageLabels[index].text = present
                        ? stack.Item.DisplayName + (string.IsNullOrEmpty(amountText) ? string.Empty : "  " + amountText)
                        : "空";
                }
            }
        }

        /// <summary>
        /// Text-only slot rendering, used by RefreshHotbar when no slot views exist. The slot count
        /// is capped by the label array, so null labels mean nothing is drawn. With numbering, slot
        /// 0 reads "1", a newline, the name and the amount on its own line, and an empty slot reads
        /// "1", a newline and "+".
        /// </summary>
        private void RefreshSlots(InventoryContainer container, Image[] icons, TMP_Text[] labels, bool showNumber)
        {
            var count = Mathf.Min(container.SlotCount, labels != null ? labels.Length : 0);
            for (var index = 0; index < count; index++)
            {
                ItemStack stack = container.GetSlot(index);
                var present = stack != null && !stack.IsEmpty;
                if (icons != null && index < icons.Length && icons[index] != null)
                {
                    icons[index].sprite = present ? stack.Item.Icon : null;
                    // The icon is turned off for an empty slot and for an item without a sprite.
                    icons[index].enabled = present && stack.Item.Icon != null;
                }

                string numberText = showNumber ? (index + 1) + "\n" : string.Empty;
                string amountText = present ? InventorySlotAmountFormatter.Format(stack.Item, stack.Amount) : string.Empty;
                labels[index].text = present
                    ? numberText + stack.Item.DisplayName + (string.IsNullOrEmpty(amountText) ? string.Empty : "\n" + amountText)
                    : numberText + "+";
            }
        }

        /// <summary>
        /// Requires a bound inventory. It draws min(hotbar slots, slot views) entries and skips
        /// unassigned views.
        /// </summary>
        private void RefreshHotbar()
        {
            if (hotbarSlots != null && hotbarSlots.Length > 0)
            {
                var count = Mathf.Min(inventory.Hotbar.SlotCount, hotbarSlots.Length);
                for (var index = 0; index < count; index++)
                {
                    if (hotbarSlots[index] == null)
                    {
                        continue;
                    }

                    // Bound on every refresh, so each view always points at the current hotbar
                    // container.
                    hotbarSlots[index].BindInventory(inventory.Hotbar);
                    ItemStack stack = inventory.Hotbar.GetSlot(index);
                    hotbarSlots[index].SetContent(stack);
                    // Only the slot that holds the equipment's watering-can item shows a water
                    // gauge; the others get 0 with the gauge off.
                    bool wateringCan = toolEquipment != null && stack != null && !stack.IsEmpty &&
                        stack.Item == toolEquipment.WateringCanItem;
                    hotbarSlots[index].SetWaterLevel(wateringCan ? toolEquipment.WaterNormalized : 0f, wateringCan);
                    // Applies the inventory's real selection, replacing the slot-0 default set in
                    // RegisterButtons.
                    hotbarSlots[index].SetSelected(index == inventory.SelectedSlot);
                }

                return;
            }
            RefreshSlots(inventory.Hotbar, hotbarIcons, hotbarLabels, true);
        }

        private void EnsureInventoryDragService()
        {
            // The hotbar panel is required for drag and drop; the inventory's transform, or null,
            // is passed as the origin for world drops.
            if (hotbarPanel == null) return;
            InventoryDragDropCoordinator.ConfigureWorldDrop(hotbarPanel, worldItemDropPrefab,
                inventory != null ? inventory.transform : null,
                worldDropPlaneCoordinate, worldDropForwardDistance,
                worldDropRandomOffsetRadius,
                inventoryDragGhostPrefab);
        }

        private static bool Contains(RectTransform rect, Vector2 point, Camera camera)
        {
            return rect != null && RectTransformUtility.RectangleContainsScreenPoint(rect, point, camera);
        }

        private static bool ContainsActive(RectTransform rect, Vector2 point, Camera camera)
        {
            // Unlike Contains, this also requires the panel to be active in the hierarchy.
            return rect != null && rect.gameObject.activeInHierarchy && Contains(rect, point, camera);
        }
    }
}
