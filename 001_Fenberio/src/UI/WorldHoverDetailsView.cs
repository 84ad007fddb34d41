/*
 * Shows one shared details panel and keeps a small state record of what it holds: the kind of
 * source, a key and an optional anchor. The static Show, Toggle and Hide calls write that record
 * through ShowContent, IsShowing and HideIfShowing, and HideContent clears it. Each frame, Update
 * closes details whose anchor or world target has gone, follows the pointer in hover mode, handles
 * the details and primary clicks, and rebuilds world text on a timer. World details opened by a
 * click may scale Time.timeScale; the value before and the value applied are kept so the close can
 * put it back. Every text change ends in LayoutPanel, which stacks the title, body, plant rows and
 * status and sizes the panel from line counts.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Fenberio.Events;
using Fenberio.Exploration;
using Fenberio.Farming;
using Fenberio.Farming.Hybridization;
using Fenberio.Inventory;
using Fenberio.Tutorials;
using Fenberio.World;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Fenberio.UI
{
    /// <summary>
    /// 详情弹窗：地图对象、背包物品、UI 元素、日历事件与植物共用的一个面板。
    /// - 地图对象由 <see cref="WorldHoverTargetResolver"/> 在指针下解析，文本由
    ///   <see cref="WorldHoverDetailsFormatter"/> 生成。
    /// - 按 <see cref="DetailsDisplayPreferences"/> 在悬浮或右键点击时打开；右键打开地图详情时按设置
    ///   暂停或减慢时间，关闭时恢复。
    /// - 无需在场景中预置物体：进入 Play 模式时由 <see cref="AutoBootstrap"/> 自动创建常驻实例，
    ///   静态调用也会在需要时创建它。面板在代码中搭建。
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/World Hover Details View")]
    public sealed class WorldHoverDetailsView : MonoBehaviour
    {
        /// <summary>
        /// World is handled apart from the other kinds: it has no anchor, is refreshed on a timer
        /// and can change time. The other kinds close when their anchor goes away or on an outside
        /// click.
        /// </summary>
        private enum DetailsSource
        {
            /// <summary>
            /// The panel is hidden; HideContent sets this.
            /// </summary>
            None,
            World,
            InventoryItem,
            UiElement,
            WorldEvent,
            PlantDefinition,
            HybridAppearance
        }

        /// <summary>
        /// The rows of the plant section, in display order. The first three are the parts, each with
        /// its own health and growth contribution.
        /// </summary>
        private enum PlantRow
        {
            /// <summary>
            /// The values double as indexes into plantRows, plantRowLabels and the part stat
            /// arrays, and BuildPanel names each row object after its value, so reordering changes
            /// which row every tutorial property and loop addresses.
            /// </summary>
            Range,
            Trigger,
            Effect,
            EnemyEffect,
            FriendlyEffect,
            /// <summary>
            /// Health and Growth are the plant's totals, shown on their own rows, unlike the
            /// per-part stats of the first three rows.
            /// </summary>
            Health,
            Growth
        }

        /// <summary>
        /// Must equal the number of part rows at the start of PlantRow, because the loops cast 0 to
        /// 2 straight to PlantRow and index the part stat arrays with them.
        /// </summary>
        private const int PartRowCount = 3;
        /// <summary>
        /// Must equal the number of PlantRow values, since every row array is sized by it and
        /// BuildPanel creates exactly this many rows.
        /// </summary>
        private const int PlantRowCount = 7;

        /// <summary>
        /// The view the static API acts on. Awake sets it; OnDestroy and ResetStaticState clear it.
        /// </summary>
        private static WorldHoverDetailsView instance;

        /// <summary>
        /// Raised with the resolved root when a world target's details are opened by the details
        /// click or from UI.
        /// </summary>
        public static event Action<GameObject> WorldTargetClicked;

        /// <summary>
        /// Raised with the target whose world details were closed by a click on empty ground.
        /// </summary>
        public static event Action<GameObject> WorldDetailsDismissedByBlankClick;

        /// <summary>
        /// Reads the stored mode directly. DetailsDisplayPreferences.UsesHover forwards here, so it
        /// must not be read back.
        /// </summary>
        public static bool UsesHoverInteraction => DetailsDisplayPreferences.Mode == DetailsDisplayMode.Hover;

        /// <summary>
        /// Passed to the resolver as the farthest distance a world target can be hit.
        /// </summary>
        [SerializeField, Tooltip("指针射线的最远距离。")] private float raycastDistance = 500f;
        /// <summary>
        /// ~0 sets every bit, so by default every layer takes part.
        /// </summary>
        [SerializeField, Tooltip("参与地图目标解析的层。")] private LayerMask raycastMask = ~0;
        /// <summary>
        /// Compared with Time.unscaledTime, so refreshes go on while world details have paused
        /// time.
        /// </summary>
        [SerializeField, Tooltip("打开期间刷新地图目标文本的间隔（不受时间缩放影响的秒数）。")] private float refreshInterval = 0.25f;
        /// <summary>
        /// In reference pixels of the 1920×1080 CanvasScaler; LayoutPanel applies it as the width
        /// on every layout.
        /// </summary>
        [SerializeField, Tooltip("面板宽度（像素，1080p 基准）。")] private float panelWidth = 440f;
        /// <summary>
        /// Screen y grows upward, so the default moves the panel right of and below the pointer.
        /// </summary>
        [SerializeField, Tooltip("地图详情相对指针的偏移。")] private Vector2 pointerOffset = new Vector2(18f, -18f);
        /// <summary>
        /// The other fonts are derived from this: title +6, plant rows and status −2, part stats
        /// −3, so the minimum 12 gives stats of 9.
        /// </summary>
        [SerializeField, Range(12, 32)] private int bodyFontSize = 18;
        /// <summary>
        /// Read only in BuildPanel, so a change after Awake does not reach the panel already built.
        /// </summary>
        [SerializeField] private Color panelColor = new Color(0.09f, 0.075f, 0.06f, 0.92f);
        /// <summary>
        /// Read only in BuildPanel, when the full-screen tint image is created.
        /// </summary>
        [SerializeField] private Color slowTimeTint = new Color(0.35f, 0.45f, 0.7f, 0.18f);

        /// <summary>
        /// Inset on the left, right, top and bottom of the panel content.
        /// </summary>
        private const float Padding = 14f;
        /// <summary>
        /// The title always takes this fixed height, whatever its line count.
        /// </summary>
        private const float TitleHeight = 34f;
        /// <summary>
        /// Added after every block; LayoutPanel subtracts the last one from the panel height.
        /// </summary>
        private const float RowSpacing = 4f;
        /// <summary>
        /// Width of one part stat column; part row labels leave two of these free on the right.
        /// </summary>
        private const float StatWidth = 86f;

        private readonly WorldHoverTargetResolver resolver = new WorldHoverTargetResolver();
        /// <summary>
        /// Objects asking for the slow-time tint. SetExternalSlowTimeVisual adds each owner at most
        /// once, and Update drops destroyed ones.
        /// </summary>
        private readonly List<UnityEngine.Object> externalSlowTimeOwners = new List<UnityEngine.Object>();
        /// <summary>
        /// This and the arrays below are filled once by BuildPanel and indexed by PlantRow; the
        /// part arrays cover only the first PartRowCount rows.
        /// </summary>
        private readonly RectTransform[] plantRows = new RectTransform[PlantRowCount];
        private readonly TMP_Text[] plantRowLabels = new TMP_Text[PlantRowCount];
        private readonly RectTransform[] partHealthStats = new RectTransform[PartRowCount];
        private readonly RectTransform[] partGrowthStats = new RectTransform[PartRowCount];
        private readonly TMP_Text[] partHealthLabels = new TMP_Text[PartRowCount];
        private readonly TMP_Text[] partGrowthLabels = new TMP_Text[PartRowCount];

        private Canvas canvas;
        private RectTransform panelRoot;
        private TMP_Text titleLabel;
        private TMP_Text bodyLabel;
        private TMP_Text statusLabel;
        private Image slowTimeOverlay;

        /// <summary>
        /// Kind of content currently held; None exactly while the panel is hidden through
        /// HideContent.
        /// </summary>
        private DetailsSource source;
        /// <summary>
        /// Compared with Equals in IsShowing, so a toggle closes only when the same item, event,
        /// definition or UI title is shown again.
        /// </summary>
        private object sourceKey;
        /// <summary>
        /// Paired with sourceAnchored below: a destroyed anchor compares equal to null under
        /// Unity's null check, so the flag alone tells details opened without an anchor from
        /// details whose anchor was destroyed.
        /// </summary>
        private RectTransform sourceAnchor;
        private bool sourceAnchored;
        /// <summary>
        /// The world target shown; also what UpdateHover compares against, so nulling it lets the
        /// same object open again.
        /// </summary>
        private GameObject currentTarget;
        /// <summary>
        /// Frame of the last ShowContent call, −1 before any; click handling skips a close in that
        /// frame so the opening click does not close the details.
        /// </summary>
        private int shownFrame = -1;
        /// <summary>
        /// Unscaled time at which RefreshWorldText next runs.
        /// </summary>
        private float nextRefreshTime;
        /// <summary>
        /// True while this view has changed Time.timeScale and owes a restore.
        /// </summary>
        private bool worldTimeApplied;
        /// <summary>
        /// Set for world details opened by a click or from UI; hover then neither replaces nor
        /// clears them.
        /// </summary>
        private bool worldDetailsPinned;
        /// <summary>
        /// Time.timeScale just before the details changed it, put back on restore.
        /// </summary>
        private float timeScaleBeforeDetails = 1f;
        /// <summary>
        /// The scale this view set; restore compares the live scale with it before putting the old
        /// one back.
        /// </summary>
        private float appliedTimeScale = 1f;

        public GameObject CurrentTarget => currentTarget;
        public RectTransform PanelRoot => panelRoot;
        /// <summary>
        /// These return null while the row is hidden, and also while the whole panel is hidden,
        /// since VisibleRow checks activeInHierarchy.
        /// </summary>
        public RectTransform TutorialRangeFocusTarget => VisibleRow(PlantRow.Range);
        public RectTransform TutorialTriggerFocusTarget => VisibleRow(PlantRow.Trigger);
        public RectTransform TutorialEffectFocusTarget => VisibleRow(PlantRow.Effect);
        public RectTransform TutorialEnemyEffectFocusTarget => VisibleRow(PlantRow.EnemyEffect);
        public RectTransform TutorialFriendlyEffectFocusTarget => VisibleRow(PlantRow.FriendlyEffect);
        public RectTransform TutorialHealthFocusTarget => VisibleRow(PlantRow.Health);
        public RectTransform TutorialGrowthFocusTarget => VisibleRow(PlantRow.Growth);

        // Drops the previous run's static handler references and instance.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStaticState()
        {
            instance = null;
            WorldTargetClicked = null;
            WorldDetailsDismissedByBlankClick = null;
        }

        /// <summary>
        /// SubsystemRegistration runs before AfterSceneLoad, so ResetStaticState has cleared any
        /// stale instance first; AfterSceneLoad runs after the first scene's Awake calls, so a view
        /// placed in that scene is already the instance.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void AutoBootstrap()
        {
            EnsureInstance();
        }

        private static WorldHoverDetailsView EnsureInstance()
        {
            // Skips creation when a view from the loaded scene has already set instance in its
            // Awake.
            if (instance != null) return instance;
            // AddComponent on an active object runs Awake at once, so the returned view has set
            // instance and built its panel.
            GameObject host = new GameObject("[WorldHoverDetailsView]");
            // Keeps the view and its canvas through later scene loads.
            DontDestroyOnLoad(host);
            return host.AddComponent<WorldHoverDetailsView>();
        }

        #region Static API

        /// <summary>
        /// A null item hides instead of showing an empty panel.
        /// </summary>
        public static void ShowInventoryItem(ItemDefinition item, RectTransform anchor)
        {
            if (item == null)
            {
                HideInventoryItem(anchor);
                return;
            }

            WorldHoverDetailsView view = EnsureInstance();
            // ShowContent hides the plant section, so the rows are filled after it; in the other
            // order the seed plant's rows would be wiped. A null SeedSourcePlant leaves the
            // section hidden.
            view.ShowContent(DetailsSource.InventoryItem, item, anchor, item.DisplayName, BuildItemBody(item));
            view.ShowPlantSection(item.SeedSourcePlant);
        }

        /// <summary>
        /// The instance check avoids creating a view only to test it; the same item and anchor
        /// close the details, anything else opens or replaces them.
        /// </summary>
        public static void ToggleInventoryItem(ItemDefinition item, RectTransform anchor)
        {
            if (instance != null && instance.IsShowing(DetailsSource.InventoryItem, item, anchor))
            {
                instance.HideContent();
                return;
            }

            ShowInventoryItem(item, anchor);
        }

        /// <summary>
        /// Closes only item details opened from this anchor; a null anchor closes item details from
        /// any element.
        /// </summary>
        public static void HideInventoryItem(RectTransform anchor)
        {
            if (instance != null) instance.HideIfShowing(DetailsSource.InventoryItem, anchor);
        }

        /// <summary>
        /// Hides item details whichever element opened them.
        /// </summary>
        public static void HideInventoryItem()
        {
            if (instance != null) instance.HideIfShowing(DetailsSource.InventoryItem, null);
        }

        public static void ShowUiDetails(string title, string description, RectTransform anchor)
        {
            // Nothing to show for an element without text; any details it opened before are closed.
            if (string.IsNullOrWhiteSpace(title) && string.IsNullOrWhiteSpace(description))
            {
                HideUiDetails(anchor);
                return;
            }

            // The title is the key, so a toggle with the same title and anchor closes the details
            // even when the description has changed.
            EnsureInstance().ShowContent(DetailsSource.UiElement, title ?? string.Empty, anchor,
                title ?? string.Empty, description?.Trim() ?? string.Empty);
        }

        public static void ToggleUiDetails(string title, string description, RectTransform anchor)
        {
            if (instance != null && instance.IsShowing(DetailsSource.UiElement, title ?? string.Empty, anchor))
            {
                instance.HideContent();
                return;
            }

            ShowUiDetails(title, description, anchor);
        }

        public static void HideUiDetails(RectTransform anchor)
        {
            if (instance != null) instance.HideIfShowing(DetailsSource.UiElement, anchor);
        }

        /// <summary>
        /// A null event hides instead; a null description becomes an empty body.
        /// </summary>
        public static void ShowWorldEvent(WorldEventDefinition worldEvent, RectTransform anchor)
        {
            if (worldEvent == null)
            {
                HideWorldEvent(anchor);
                return;
            }

            EnsureInstance().ShowContent(DetailsSource.WorldEvent, worldEvent, anchor,
                worldEvent.DisplayName, worldEvent.Description?.Trim() ?? string.Empty);
        }

        public static void ToggleWorldEvent(WorldEventDefinition worldEvent, RectTransform anchor)
        {
            if (instance != null && instance.IsShowing(DetailsSource.WorldEvent, worldEvent, anchor))
            {
                instance.HideContent();
                return;
            }

            ShowWorldEvent(worldEvent, anchor);
        }

        public static void HideWorldEvent(RectTransform anchor)
        {
            if (instance != null) instance.HideIfShowing(DetailsSource.WorldEvent, anchor);
        }

        /// <summary>
        /// Same order as items: ShowContent first, then the rows from the definition's own parts,
        /// configurations and totals.
        /// </summary>
        public static void ShowPlantDefinitionDetails(PlantDefinition definition, RectTransform anchor)
        {
            if (definition == null)
            {
                HidePlantDefinitionDetails(anchor);
                return;
            }

            WorldHoverDetailsView view = EnsureInstance();
            view.ShowContent(DetailsSource.PlantDefinition, definition, anchor,
                definition.DisplayName, BuildPlantDefinitionBody(definition));
            view.ShowPlantSection(definition);
        }

        public static void TogglePlantDefinition(PlantDefinition definition, RectTransform anchor)
        {
            if (instance != null && instance.IsShowing(DetailsSource.PlantDefinition, definition, anchor))
            {
                instance.HideContent();
                return;
            }

            ShowPlantDefinitionDetails(definition, anchor);
        }

        public static void HidePlantDefinitionDetails(RectTransform anchor)
        {
            if (instance != null) instance.HideIfShowing(DetailsSource.PlantDefinition, anchor);
        }

        /// <summary>
        /// Mappings that are null or report themselves unconfigured hide any hybrid details from
        /// this anchor instead.
        /// </summary>
        public static void ShowHybridAppearanceDetails(
            PlantHybridAppearanceMapping appearance,
            PlantHybridizationSettings settings,
            RectTransform anchor)
        {
            if (appearance == null || !appearance.IsConfigured)
            {
                HideHybridAppearanceDetails(anchor);
                return;
            }

            // Only a null or empty DisplayName takes the fallback; a name of only spaces is kept
            // as it is.
            string title = appearance.DisplayName;
            // An unnamed mapping falls back to the settings' combination name, then to its id.
            if (string.IsNullOrEmpty(title) && (settings == null ||
                !settings.TryGetCombinationDisplayName(appearance.Head, appearance.Body, appearance.Root, out title) ||
                string.IsNullOrWhiteSpace(title)))
            {
                title = appearance.Id;
            }

            WorldHoverDetailsView view = EnsureInstance();
            // The body is a fixed label; the plant rows carry the detail.
            view.ShowContent(DetailsSource.HybridAppearance, appearance, anchor, title, "杂交外观");
            // Null configurations and −1 totals make the rows use the parts' own range, trigger
            // and effect and sum health and growth from the parts.
            view.ShowPlantSection(appearance.Root, appearance.Body, appearance.Head,
                null, null, null, -1, -1);
        }

        public static void HideHybridAppearanceDetails(RectTransform anchor)
        {
            if (instance != null) instance.HideIfShowing(DetailsSource.HybridAppearance, anchor);
        }

        /// <summary>
        /// Opens a world target's details as a details click would, for UI that stands in for the
        /// target (tutorial indicators). Returns false when nothing can be described.
        /// </summary>
        public static bool TryShowWorldTargetFromUi(GameObject target)
        {
            // When no root is resolved the target itself is tried; ShowWorldTarget then decides
            // whether the formatter can describe it.
            if (target == null) return false;
            if (!WorldHoverDetailsFormatter.TryResolveRoot(target, out GameObject root, out _))
            {
                root = target;
            }

            WorldHoverDetailsView view = EnsureInstance();
            // Opened as a click, so it is pinned and may change time, and placed at the root's
            // projection instead of the pointer.
            if (!view.ShowWorldTarget(root, true, ProjectToScreen(root))) return false;
            // Raised only after the details were shown.
            WorldTargetClicked?.Invoke(root);
            return true;
        }

        /// <summary>
        /// Lets another owner that slows time show the same slow-time tint. Returns true when the
        /// request is accepted.
        /// </summary>
        public static bool SetExternalSlowTimeVisual(UnityEngine.Object owner, bool visible)
        {
            // Hiding never creates a view and returns whether the owner was registered; showing is
            // repeatable per owner and always returns true. Only the tint changes here, never
            // Time.timeScale.
            if (owner == null) return false;
            if (!visible)
            {
                if (instance == null) return false;
                bool removed = instance.externalSlowTimeOwners.Remove(owner);
                instance.RefreshSlowTimeVisual();
                return removed;
            }

            WorldHoverDetailsView view = EnsureInstance();
            if (!view.externalSlowTimeOwners.Contains(owner)) view.externalSlowTimeOwners.Add(owner);
            view.RefreshSlowTimeVisual();
            return true;
        }

        #endregion

        #region Instance API

        /// <summary>
        /// Closes details opened for a world target and restores time. Other details stay open.
        /// </summary>
        public void ClearCurrentWorldDetails()
        {
            // Non-world details are left alone, while currentTarget is cleared in every case so
            // the next hover over the same object opens again.
            if (source == DetailsSource.World)
            {
                HideContent();
            }

            currentTarget = null;
        }

        /// <summary>
        /// The health or growth stat of every visible part row (range, trigger, effect).
        /// </summary>
        public List<RectTransform> ResolveTutorialPartStatFocusTargets(bool health)
        {
            // Each index is both a part slot and a PlantRow; a stat counts only when its row is
            // visible and the stat itself is active, so the list is empty while the panel is
            // hidden.
            List<RectTransform> targets = new List<RectTransform>(PartRowCount);
            RectTransform[] stats = health ? partHealthStats : partGrowthStats;
            for (int index = 0; index < PartRowCount; index++)
            {
                if (VisibleRow((PlantRow)index) != null && stats[index] != null && stats[index].gameObject.activeSelf)
                {
                    targets.Add(stats[index]);
                }
            }

            return targets;
        }

        #endregion

        private void Awake()
        {
            // The last view to wake becomes the one the static calls act on.
            instance = this;
            // Built before HideContent, which then deactivates the new panel and tint and resets
            // the state so the view starts hidden.
            BuildPanel();
            HideContent();
        }

        private void OnEnable()
        {
            DetailsDisplayPreferences.ModeChanged += HandleModeChanged;
        }

        private void OnDisable()
        {
            DetailsDisplayPreferences.ModeChanged -= HandleModeChanged;
            // A view disabled while its world details have time slowed puts the scale back here
            // instead of leaving the game paused.
            RestoreWorldDetailsTime();
        }

        private void OnDestroy()
        {
            // Destroying an older view leaves the current instance in place.
            if (instance == this) instance = null;
        }

        private void HandleModeChanged(DetailsDisplayMode mode)
        {
            // Details opened under the other mode would never get the matching close gesture.
            HideContent();
        }

        private void Update()
        {
            // Runs first so the tint matches the owners still alive before anything else this
            // frame.
            PruneExternalOwners();

            // Details anchored to an element that was destroyed or hidden close with it. Details
            // opened without an anchor stay until they are hidden.
            if (source != DetailsSource.None && source != DetailsSource.World && sourceAnchored &&
                (sourceAnchor == null || !sourceAnchor.gameObject.activeInHierarchy))
            {
                HideContent();
            }

            // A world target destroyed or deactivated closes its details and gives time back.
            if (source == DetailsSource.World && (currentTarget == null || !currentTarget.activeInHierarchy))
            {
                ClearCurrentWorldDetails();
            }

            if (UsesHoverInteraction)
            {
                UpdateHover();
            }

            // Runs in both modes: even in hover mode a click on UI or on blank ground can close
            // details.
            UpdateClick();

            // A world target just shown set nextRefreshTime itself, so it is not rebuilt in the
            // same frame.
            if (source == DetailsSource.World && Time.unscaledTime >= nextRefreshTime)
            {
                RefreshWorldText();
            }
        }

        private void UpdateHover()
        {
            // Details opened by UI elements, and world details opened from UI, win over the world
            // under the pointer.
            if (source != DetailsSource.None && (source != DetailsSource.World || worldDetailsPinned)) return;

            GameObject target = null;
            // Over UI the target stays null, so moving the pointer onto the HUD closes hover
            // details.
            if (!IsPointerOverUi()) TryResolveUnderPointer(out target);
            if (target == null)
            {
                ClearCurrentWorldDetails();
                return;
            }

            // The same target is not rebuilt here; RefreshWorldText keeps its text current.
            if (target != currentTarget)
            {
                ShowWorldTarget(target, false, Input.mousePosition);
            }
        }

        private void UpdateClick()
        {
            // The details button comes from the preferences; the primary button is always 0.
            bool detailsPressed = Input.GetMouseButtonDown(DetailsDisplayPreferences.ClickDetailsMouseButton);
            bool primaryPressed = Input.GetMouseButtonDown(0);
            if (!detailsPressed && !primaryPressed) return;

            // A click on UI never reaches the world targets.
            if (IsPointerOverUi())
            {
                // A click outside the element that opened UI details closes them. The frame check
                // keeps the click that opened them from closing them at once.
                if (source != DetailsSource.None && source != DetailsSource.World && shownFrame != Time.frameCount &&
                    sourceAnchor != null && !RectTransformUtility.RectangleContainsScreenPoint(sourceAnchor, Input.mousePosition, null))
                {
                    HideContent();
                }
                return;
            }

            // Resolved once and used by both the open and the close branches below.
            TryResolveUnderPointer(out GameObject target);
            // In hover mode the world details follow the pointer; the details click opens nothing.
            if (detailsPressed && target != null && !UsesHoverInteraction &&
                TutorialSecondaryInteractionGate.AllowsSecondaryInteraction)
            {
                // A second details click on the same target closes it.
                if (source == DetailsSource.World && target == currentTarget)
                {
                    ClearCurrentWorldDetails();
                    return;
                }

                if (ShowWorldTarget(target, true, Input.mousePosition))
                {
                    WorldTargetClicked?.Invoke(target);
                }
                return;
            }

            // A click on a target that opened nothing (primary button, hover mode or the tutorial
            // gate) changes nothing else.
            if (target != null) return;
            // Hover details close when the pointer leaves; only pinned ones wait for a blank click.
            if (source == DetailsSource.World && (worldDetailsPinned || !UsesHoverInteraction))
            {
                // Kept before the clear, which nulls currentTarget, so the event gets the
                // dismissed target.
                GameObject dismissed = currentTarget;
                ClearCurrentWorldDetails();
                WorldDetailsDismissedByBlankClick?.Invoke(dismissed);
            }
            else if (source != DetailsSource.None && source != DetailsSource.World && !UsesHoverInteraction &&
                shownFrame != Time.frameCount)
            {
                HideContent();
            }
        }

        private bool TryResolveUnderPointer(out GameObject target)
        {
            target = null;
            // Photo mode and pointers claimed by touch controls never open details.
            if (CameraPhotoModeController.IsActive || TouchUIBlocker.AnyClaimed) return false;
            // With no camera nothing can be hit, so this returns false.
            Camera worldCamera = ResolveWorldCamera();
            return worldCamera != null &&
                resolver.TryResolve(worldCamera, Input.mousePosition, raycastMask, raycastDistance, out target);
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so the EventSystem check runs only when one exists and
        /// the HUD check does not already hold.
        /// </summary>
        private static bool IsPointerOverUi()
        {
            return ExplorationGameplayHud.IsPointerOverHud(Input.mousePosition) ||
                EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();
        }

        private static Camera ResolveWorldCamera()
        {
            // The gameplay camera wins; scenes without one fall back to the main camera.
            return CameraFollow3D.ActiveCamera != null ? CameraFollow3D.ActiveCamera : Camera.main;
        }

        private static Vector2 ProjectToScreen(GameObject target)
        {
            Camera worldCamera = ResolveWorldCamera();
            // Without a camera or target the pointer position is used.
            if (worldCamera == null || target == null) return Input.mousePosition;
            Vector3 screen = worldCamera.WorldToScreenPoint(target.transform.position);
            // A target behind the camera has no useful projection; the pointer is used instead.
            return screen.z > 0f ? new Vector2(screen.x, screen.y) : (Vector2)Input.mousePosition;
        }

        private bool ShowWorldTarget(GameObject target, bool openedByClick, Vector2 screenPoint)
        {
            // When the formatter cannot describe the target nothing changes and false is returned.
            if (target == null || !WorldHoverDetailsFormatter.TryBuild(target, out string title, out string details))
            {
                return false;
            }

            // ShowContent does not place World details; placement waits until the status and plant
            // rows have set the final height.
            ShowContent(DetailsSource.World, target, null, title, details);
            currentTarget = target;
            worldDetailsPinned = openedByClick;
            SetStatus(ResolveStatusText(target, details));
            ShowPlantSection(ResolveTargetPlant(target));
            // Placed after the layout because PlaceAtScreenPoint clamps by the panel's current
            // size.
            PlaceAtScreenPoint(screenPoint + pointerOffset);
            nextRefreshTime = Time.unscaledTime + refreshInterval;
            // Only the details click changes time; hover never pauses the game.
            if (openedByClick) ApplyWorldDetailsTime();
            return true;
        }

        private void RefreshWorldText()
        {
            // Scheduled before the build so the next attempt keeps the interval.
            nextRefreshTime = Time.unscaledTime + refreshInterval;
            if (!WorldHoverDetailsFormatter.TryBuild(currentTarget, out string title, out string details))
            {
                ClearCurrentWorldDetails();
                return;
            }

            // Only the text, status and rows change; position, pinning and the time change stay as
            // they were when the details opened.
            SetLabel(titleLabel, title);
            SetLabel(bodyLabel, details);
            SetStatus(ResolveStatusText(currentTarget, details));
            ShowPlantSection(ResolveTargetPlant(currentTarget));
        }

        private void ShowContent(DetailsSource valueSource, object key, RectTransform anchor, string title, string body)
        {
            // Details from another source replace world details, which then give time back.
            if (source == DetailsSource.World && valueSource != DetailsSource.World)
            {
                RestoreWorldDetailsTime();
                currentTarget = null;
            }

            source = valueSource;
            sourceKey = key;
            sourceAnchor = anchor;
            sourceAnchored = anchor != null;
            // Recorded so the click that opened these details does not close them in the same
            // frame.
            shownFrame = Time.frameCount;
            SetLabel(titleLabel, title);
            SetLabel(bodyLabel, body);
            // Cleared for every source; the world path sets the status afterward.
            SetStatus(string.Empty);
            // Callers that have a plant fill the rows after this call.
            HidePlantSection();
            // Anchored details sit beside the anchor, other non-world details at the pointer, and
            // world details are placed by their caller.
            if (anchor != null)
            {
                PlaceBesideAnchor(anchor);
            }
            else if (valueSource != DetailsSource.World)
            {
                PlaceAtScreenPoint((Vector2)Input.mousePosition + pointerOffset);
            }
            // Shown only after the text, layout and position are set.
            panelRoot.gameObject.SetActive(true);
        }

        private bool IsShowing(DetailsSource valueSource, object key, RectTransform anchor)
        {
            // object.Equals handles null keys; UI keys are title strings, so they match by value.
            return source == valueSource && Equals(sourceKey, key) && sourceAnchor == anchor &&
                panelRoot != null && panelRoot.gameObject.activeSelf;
        }

        private void HideIfShowing(DetailsSource valueSource, RectTransform anchor)
        {
            // Another element's details are left alone; a null anchor hides any of this kind.
            if (source != valueSource) return;
            if (anchor != null && sourceAnchor != anchor) return;
            HideContent();
        }

        /// <summary>
        /// Time is restored first, while worldTimeApplied still says whether this view changed it.
        /// </summary>
        private void HideContent()
        {
            RestoreWorldDetailsTime();
            source = DetailsSource.None;
            sourceKey = null;
            sourceAnchor = null;
            sourceAnchored = false;
            currentTarget = null;
            worldDetailsPinned = false;
            if (panelRoot != null) panelRoot.gameObject.SetActive(false);
            // Runs even when no time was restored, so the tint also drops when only the world
            // state is cleared.
            RefreshSlowTimeVisual();
        }

        #region Time

        private void ApplyWorldDetailsTime()
        {
            // An active change is never multiplied twice: a second click while time is slowed
            // keeps the first saved scale.
            if (worldTimeApplied || !DetailsDisplayPreferences.PauseOnWorldDetails)
            {
                RefreshSlowTimeVisual();
                return;
            }

            float scale = DetailsDisplayPreferences.WorldDetailsTimeScale;
            // A scale at or above the maximum leaves time untouched and applies no tint.
            if (scale >= DetailsDisplayPreferences.MaximumWorldDetailsTimeScale)
            {
                RefreshSlowTimeVisual();
                return;
            }

            // The detail scale multiplies the current speed: 0 pauses, 0.5 halves it.
            timeScaleBeforeDetails = Time.timeScale;
            // Example: a current scale of 2 and a detail scale of 0.5 give 1; with 0 the game
            // pauses.
            appliedTimeScale = timeScaleBeforeDetails * scale;
            Time.timeScale = appliedTimeScale;
            worldTimeApplied = true;
            RefreshSlowTimeVisual();
        }

        private void RestoreWorldDetailsTime()
        {
            // Only a change this view made is undone, and only once.
            if (!worldTimeApplied) return;
            worldTimeApplied = false;
            // A scale changed by someone else meanwhile (a pause menu, a scene load) is left as it
            // is.
            if (Mathf.Approximately(Time.timeScale, appliedTimeScale))
            {
                // Example: the details set 0.5 from 1; if the scale is still 0.5 it goes back to
                // 1, if something set 1.2 meanwhile it stays 1.2.
                Time.timeScale = timeScaleBeforeDetails;
            }

            RefreshSlowTimeVisual();
        }

        private void PruneExternalOwners()
        {
            // Unity's null check drops owners destroyed without hiding their request.
            bool removed = externalSlowTimeOwners.RemoveAll(owner => owner == null) > 0;
            // The tint is refreshed only when an owner was actually dropped.
            if (removed) RefreshSlowTimeVisual();
        }

        private void RefreshSlowTimeVisual()
        {
            if (slowTimeOverlay == null) return;
            // Example: with pausing turned off in the preferences no time change applies, so only
            // external owners can show the tint.
            bool visible = externalSlowTimeOwners.Count > 0 ||
                (worldTimeApplied && DetailsDisplayPreferences.UsesWorldDetailsVisualEffects);
            if (slowTimeOverlay.gameObject.activeSelf != visible) slowTimeOverlay.gameObject.SetActive(visible);
        }

        #endregion

        #region Text

        /// <summary>
        /// Lines are joined with newlines only between present parts; a description "Seed", no
        /// usage text and a base value of 5 give "Seed" then the value line. A base value of 0 or
        /// less is left out.
        /// </summary>
        private static string BuildItemBody(ItemDefinition item)
        {
            StringBuilder builder = new StringBuilder(128);
            if (!string.IsNullOrWhiteSpace(item.Description)) builder.Append(item.Description.Trim());
            if (!string.IsNullOrWhiteSpace(item.UsageDescription))
            {
                if (builder.Length > 0) builder.Append('\n');
                builder.Append(item.UsageDescription.Trim());
            }

            if (item.BaseValue > 0)
            {
                if (builder.Length > 0) builder.Append('\n');
                builder.Append("价值 ").Append(item.BaseValue);
            }

            return builder.ToString();
        }

        private static string BuildPlantDefinitionBody(PlantDefinition definition)
        {
            string description = definition.Description;
            // An empty or blank description falls back to a fixed label.
            return string.IsNullOrWhiteSpace(description) ? "植物" : description.Trim();
        }

        /// <summary>
        /// The Status paragraph is the description of the item the target stands for, shown only
        /// when the formatter allows it and the details do not already hold it. An event's status is
        /// its description, which the details already are.
        /// </summary>
        private static string ResolveStatusText(GameObject target, string details)
        {
            if (target == null || !WorldHoverDetailsFormatter.ShouldShowStatus(target)) return string.Empty;
            ItemDefinition item = ResolveTargetItem(target);
            string status = item != null ? item.Description?.Trim() : null;
            // Example: when the details text already contains the item's description, the status
            // stays empty and hidden.
            if (string.IsNullOrEmpty(status) || (details != null && details.Contains(status))) return string.Empty;
            return status;
        }

        private static ItemDefinition ResolveTargetItem(GameObject target)
        {
            // The first source that yields an item wins: pickup, then resource yield, then
            // gatherable item, then the plant's seed.
            WorldPickup pickup = target.GetComponent<WorldPickup>();
            if (pickup != null && pickup.Item != null) return pickup.Item;
            HarvestableResource resource = target.GetComponent<HarvestableResource>();
            if (resource != null && resource.YieldItem != null) return resource.YieldItem;
            GatherableObject gatherable = target.GetComponent<GatherableObject>();
            if (gatherable != null && gatherable.GatherItem != null) return gatherable.GatherItem;
            PlantDefinition plant = ResolveTargetPlant(target);
            return plant != null ? plant.SeedItem : null;
        }

        private static PlantDefinition ResolveTargetPlant(GameObject target)
        {
            // A planted instance is checked before a wild plant.
            if (target == null) return null;
            PlantInstance plant = target.GetComponent<PlantInstance>();
            if (plant != null) return plant.Definition;
            WildPlantGatherable wildPlant = target.GetComponent<WildPlantGatherable>();
            return wildPlant != null ? wildPlant.Definition : null;
        }

        private void ShowPlantSection(PlantDefinition definition)
        {
            if (definition == null)
            {
                HidePlantSection();
                return;
            }

            // The definition's own configurations and totals are passed, so they win over the
            // parts' values.
            ShowPlantSection(definition.RootPartAsset, definition.BodyPartAsset, definition.HeadPartAsset,
                definition.Range, definition.Trigger, definition.Effect,
                definition.MaxVitality, definition.TotalGrowthRequired);
        }

        /// <summary>
        /// Fills the plant rows from the three parts: the root gives the range, the body the
        /// trigger and the head the effect. Configurations passed in win over the parts' own;
        /// negative totals are summed from the parts' contributions.
        /// </summary>
        private void ShowPlantSection(
            PlantHybridPartAsset root,
            PlantHybridPartAsset body,
            PlantHybridPartAsset head,
            PlantAbilityRangeConfiguration range,
            PlantAbilityTriggerConfiguration trigger,
            PlantAbilityEffectConfiguration effect,
            int vitality,
            int growth)
        {
            // ??= fills only what the caller left null, so passed configurations always win over
            // the parts'.
            range ??= root != null ? root.Range : null;
            trigger ??= body != null ? body.Trigger : null;
            effect ??= head != null ? head.Effect : null;
            // With nothing to show from either source the section is hidden.
            if (range == null && trigger == null && effect == null && root == null && body == null && head == null)
            {
                HidePlantSection();
                return;
            }

            PlantHybridPartAsset[] parts = { root, body, head };
            SetPlantRow(PlantRow.Range, PartLine("范围", root, range?.BuildSummary()));
            SetPlantRow(PlantRow.Trigger, PartLine("触发", body, trigger?.BuildSummary()));
            SetPlantRow(PlantRow.Effect, PartLine("效果", head, effect?.BuildSummary()));
            // RelationLine never returns empty, so the enemy and friendly rows show whenever there
            // is a head, even at power 0.
            SetPlantRow(PlantRow.EnemyEffect, head != null
                ? RelationLine("对敌", head.EnemyAbilityPower, head.EnemyDetailDescription)
                : string.Empty);
            SetPlantRow(PlantRow.FriendlyEffect, head != null
                ? RelationLine("对友", head.FriendlyAbilityPower, head.FriendlyDetailDescription)
                : string.Empty);

            int summedVitality = 0;
            int summedGrowth = 0;
            for (int index = 0; index < PartRowCount; index++)
            {
                PlantHybridPartAsset part = parts[index];
                // Reads the row's own active flag, so the rows above must be set first; a visible
                // row without a part shows no stats.
                bool hasStats = part != null && plantRows[index].gameObject.activeSelf;
                partHealthStats[index].gameObject.SetActive(hasStats);
                partGrowthStats[index].gameObject.SetActive(hasStats);
                if (!hasStats) continue;
                summedVitality += part.VitalityContribution;
                summedGrowth += part.GrowthContribution;
                SetLabel(partHealthLabels[index], "生命 +" + part.VitalityContribution);
                SetLabel(partGrowthLabels[index], "成长 " + part.GrowthContribution);
            }

            // Example: parts giving 3, 2 and 1 with vitality −1 show 6; a vitality of 0 or more is
            // shown as passed.
            SetPlantRow(PlantRow.Health, "生命 " + (vitality >= 0 ? vitality : summedVitality));
            SetPlantRow(PlantRow.Growth, "成长 " + (growth >= 0 ? growth : summedGrowth));
            // Laid out after every row so the height follows the new text.
            LayoutPanel();
        }

        private static string PartLine(string label, PlantHybridPartAsset part, string summary)
        {
            // Empty output hides the row through SetPlantRow.
            if (part == null && string.IsNullOrWhiteSpace(summary)) return string.Empty;
            StringBuilder builder = new StringBuilder(64).Append(label);
            if (part != null) builder.Append(' ').Append(part.DisplayName);
            // Example: a label, a part named "Moss" and summary " 3 tiles " give the label, a
            // space, "Moss", the full-width colon and "3 tiles".
            if (!string.IsNullOrWhiteSpace(summary)) builder.Append("：").Append(summary.Trim());
            return builder.ToString();
        }

        private static string RelationLine(string label, float power, string description)
        {
            // "0.##" drops trailing zeros and keeps at most two decimals: 2 prints "2", 1.456
            // prints "1.46".
            StringBuilder builder = new StringBuilder(64).Append(label).Append(' ').Append(power.ToString("0.##"));
            if (!string.IsNullOrWhiteSpace(description)) builder.Append("  ").Append(description.Trim());
            return builder.ToString();
        }

        private void SetPlantRow(PlantRow row, string text)
        {
            int index = (int)row;
            // A hidden row keeps its old label text; LayoutPanel skips hidden rows, so it is never
            // measured.
            bool visible = !string.IsNullOrEmpty(text);
            plantRows[index].gameObject.SetActive(visible);
            if (visible) SetLabel(plantRowLabels[index], text);
        }

        private void HidePlantSection()
        {
            for (int index = 0; index < PlantRowCount; index++)
            {
                // Part stats are children of the first three rows, so they hide with them.
                if (plantRows[index] != null) plantRows[index].gameObject.SetActive(false);
            }

            LayoutPanel();
        }

        private void SetStatus(string status)
        {
            if (statusLabel == null) return;
            bool visible = !string.IsNullOrEmpty(status);
            statusLabel.gameObject.SetActive(visible);
            SetLabel(statusLabel, visible ? status : string.Empty);
            // Laid out again because the status block comes and goes.
            LayoutPanel();
        }

        private static void SetLabel(TMP_Text label, string text)
        {
            // Unchanged text is not reassigned, so TextMeshPro does not regenerate the mesh.
            if (label != null && label.text != text) label.text = text ?? string.Empty;
        }

        private RectTransform VisibleRow(PlantRow row)
        {
            RectTransform rect = plantRows[(int)row];
            // activeInHierarchy makes this null whenever the panel itself is inactive, even if the
            // row's own flag is on.
            return rect != null && rect.gameObject.activeInHierarchy ? rect : null;
        }

        #endregion

        #region Layout

        private void BuildPanel()
        {
            // Every object built below goes on this layer.
            int uiLayer = LayerMask.NameToLayer("UI");
            GameObject canvasObject = new GameObject(
                "DetailsCanvas",
                typeof(RectTransform),
                typeof(Canvas),
                typeof(CanvasScaler));
            canvasObject.layer = uiLayer;
            canvasObject.transform.SetParent(transform, false);
            canvas = canvasObject.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.overrideSorting = true;
            // Above the HUD and panels, below the scene transition curtain (short.MaxValue).
            canvas.sortingOrder = short.MaxValue - 10;
            CanvasScaler scaler = canvasObject.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // 0.5 weighs the width and height ratios equally when scaling from the 1920×1080
            // reference.
            scaler.matchWidthOrHeight = 0.5f;

            // Created before the panel, so it is the earlier sibling and draws beneath it.
            GameObject overlayObject = CreateUiImage("SlowTimeOverlay", canvasObject.transform);
            overlayObject.layer = uiLayer;
            RectTransform overlayRect = overlayObject.GetComponent<RectTransform>();
            overlayRect.anchorMin = Vector2.zero;
            overlayRect.anchorMax = Vector2.one;
            overlayRect.offsetMin = Vector2.zero;
            overlayRect.offsetMax = Vector2.zero;
            slowTimeOverlay = overlayObject.GetComponent<Image>();
            slowTimeOverlay.color = slowTimeTint;
            // The tint must never take clicks meant for the world or the HUD.
            slowTimeOverlay.raycastTarget = false;
            // Starts hidden; RefreshSlowTimeVisual shows it.
            overlayObject.SetActive(false);

            GameObject panelObject = CreateUiImage("DetailsPanel", canvasObject.transform);
            panelObject.layer = uiLayer;
            panelRoot = panelObject.GetComponent<RectTransform>();
            // Pivot top-left: the panel opens down and right of its anchor point.
            panelRoot.anchorMin = Vector2.zero;
            panelRoot.anchorMax = Vector2.zero;
            panelRoot.pivot = new Vector2(0f, 1f);
            // The 120 height is only a start; LayoutPanel at the end sets the real one.
            panelRoot.sizeDelta = new Vector2(panelWidth, 120f);
            Image background = panelObject.GetComponent<Image>();
            background.color = panelColor;
            // The panel takes no raycasts, so the pointer over it does not count as over UI.
            background.raycastTarget = false;

            titleLabel = CreateLabel("Title", panelRoot, bodyFontSize + 6, FontStyles.Bold, Color.white);
            bodyLabel = CreateLabel("Body", panelRoot, bodyFontSize, FontStyles.Normal, new Color(0.92f, 0.9f, 0.84f, 1f));
            for (int index = 0; index < PlantRowCount; index++)
            {
                GameObject rowObject = new GameObject(((PlantRow)index).ToString(), typeof(RectTransform));
                rowObject.layer = uiLayer;
                RectTransform rowRect = rowObject.GetComponent<RectTransform>();
                rowRect.SetParent(panelRoot, false);
                plantRows[index] = rowRect;
                plantRowLabels[index] = CreateLabel("Label", rowRect, bodyFontSize - 2, FontStyles.Normal,
                    new Color(0.84f, 0.93f, 0.78f, 1f));
                // Part rows leave two stat columns free on the right; other rows use the full
                // width.
                StretchLabel(plantRowLabels[index].rectTransform, 0f, index < PartRowCount ? StatWidth * 2f : 0f);
                if (index >= PartRowCount) continue;

                partHealthLabels[index] = CreateLabel("Health", rowRect, bodyFontSize - 3, FontStyles.Normal,
                    new Color(1f, 0.72f, 0.7f, 1f));
                partHealthStats[index] = partHealthLabels[index].rectTransform;
                // With pivot x 0 and StatWidth 86, health spans 172 to 86 from the right edge and
                // growth 86 to 0.
                PlaceStat(partHealthStats[index], StatWidth * 2f);
                partGrowthLabels[index] = CreateLabel("Growth", rowRect, bodyFontSize - 3, FontStyles.Normal,
                    new Color(0.72f, 1f, 0.7f, 1f));
                partGrowthStats[index] = partGrowthLabels[index].rectTransform;
                PlaceStat(partGrowthStats[index], StatWidth);
            }

            // Created last and, when shown, placed below every plant row.
            statusLabel = CreateLabel("Status", panelRoot, bodyFontSize - 2, FontStyles.Italic, new Color(0.8f, 0.8f, 0.8f, 1f));
            LayoutPanel();
        }

        private TMP_Text CreateLabel(string objectName, RectTransform parent, int fontSize, FontStyles style, Color color)
        {
            GameObject labelObject = new GameObject(
                objectName,
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(TextMeshProUGUI));
            // The label takes its parent's layer, which BuildPanel has set to UI.
            labelObject.layer = parent.gameObject.layer;
            RectTransform rect = labelObject.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            TextMeshProUGUI label = labelObject.GetComponent<TextMeshProUGUI>();
            // Every label uses the TextMeshPro default font asset; no font is configured on this
            // component.
            label.font = TMP_Settings.defaultFontAsset;
            label.fontSize = fontSize;
            label.fontStyle = style;
            label.color = color;
            label.alignment = TextAlignmentOptions.TopLeft;
            label.enableWordWrapping = true;
            label.raycastTarget = false;
            label.text = string.Empty;
            return label;
        }

        private static void StretchLabel(RectTransform rect, float left, float right)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(left, 0f);
            // offsetMax is measured from the top-right corner, so a positive right inset is stored
            // negated.
            rect.offsetMax = new Vector2(-right, 0f);
        }

        private static void PlaceStat(RectTransform rect, float rightInset)
        {
            // Stats sit at the row's right edge, growth rightmost, health to its left.
            rect.anchorMin = new Vector2(1f, 0f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0f, 0.5f);
            // The left edge sits rightInset before the row's right edge; the width is one stat
            // column.
            rect.anchoredPosition = new Vector2(-rightInset, 0f);
            rect.sizeDelta = new Vector2(StatWidth, 0f);
        }

        private static GameObject CreateUiImage(string objectName, Transform parent)
        {
            var imageObject = new GameObject(
                objectName,
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image));
            // Callers set the layer after creation.
            imageObject.GetComponent<RectTransform>().SetParent(parent, false);
            return imageObject;
        }

        /// <summary>
        /// Stacks the visible blocks from the top. Heights come from line counts, so the panel
        /// needs no layout pass: each line takes 1.35 times the font size.
        /// </summary>
        private void LayoutPanel()
        {
            if (panelRoot == null) return;
            float y = Padding;
            // The title always takes TitleHeight, even when empty.
            y = PlaceBlock(titleLabel != null ? titleLabel.rectTransform : null, y, TitleHeight);
            // An empty body takes no space.
            if (bodyLabel != null && !string.IsNullOrEmpty(bodyLabel.text))
            {
                y = PlaceBlock(bodyLabel.rectTransform, y, LinesHeight(bodyLabel.text, bodyFontSize));
            }

            for (int index = 0; index < PlantRowCount; index++)
            {
                RectTransform row = plantRows[index];
                if (row == null || !row.gameObject.activeSelf) continue;
                y = PlaceBlock(row, y, LinesHeight(plantRowLabels[index].text, bodyFontSize - 2));
            }

            if (statusLabel != null && statusLabel.gameObject.activeSelf)
            {
                y = PlaceBlock(statusLabel.rectTransform, y, LinesHeight(statusLabel.text, bodyFontSize - 2));
            }

            // Example: title and a two-line body at 18 give 14 + 34 + 4 + 48.6 + 4 = 104.6, and
            // the panel height is 104.6 + 14 − 4 = 114.6.
            panelRoot.sizeDelta = new Vector2(panelWidth, y + Padding - RowSpacing);
        }

        private float PlaceBlock(RectTransform rect, float top, float height)
        {
            // A missing block takes no space and the next block starts where it would have.
            if (rect == null) return top;
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.offsetMin = new Vector2(Padding, -top - height);
            // top is measured downward from the panel's top edge; the return value is where the
            // next block starts.
            rect.offsetMax = new Vector2(-Padding, -top);
            return top + height + RowSpacing;
        }

        private static float LinesHeight(string text, int fontSize)
        {
            // Counts explicit newlines only, so word wrapping inside the panel width adds no
            // height here.
            int lines = 1;
            if (!string.IsNullOrEmpty(text))
            {
                for (int index = 0; index < text.Length; index++)
                {
                    if (text[index] == '\n') lines++;
                }
            }

            // Example: "a\nb" at font size 16 gives 2 × 16 × 1.35 = 43.2.
            return lines * fontSize * 1.35f;
        }

        private void PlaceBesideAnchor(RectTransform anchor)
        {
            // Overlay canvases share screen space, so the anchor's right edge in world units is a
            // screen position. Example: a 100-wide anchor centred at x 500 puts the panel at 562.
            Vector3 position = anchor.position;
            float width = anchor.rect.width * anchor.lossyScale.x;
            position.x += width * (1f - anchor.pivot.x) + 12f;
            // The y value becomes the anchor's top edge, so the panel's top-left pivot lines up
            // with it.
            position.y += anchor.rect.height * anchor.lossyScale.y * (1f - anchor.pivot.y);
            PlaceAtScreenPoint(position);
        }

        private void PlaceAtScreenPoint(Vector2 screenPoint)
        {
            if (panelRoot == null) return;
            // sizeDelta is in canvas units; the scale factor turns it into screen pixels for the
            // clamp.
            float scale = canvas != null && canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f;
            Vector2 size = panelRoot.sizeDelta * scale;
            // Kept inside the screen: a panel that would leave the right or bottom edge is moved
            // back in.
            float x = Mathf.Clamp(screenPoint.x, 0f, Mathf.Max(0f, Screen.width - size.x));
            // The pivot is top-left, so y is the panel top: it stays at least the panel height for
            // the bottom to stay on screen. Example: on a 1920×1080 screen at scale 1, a 440×200
            // panel asked for at (1700, 100) lands at (1480, 200); a panel taller than the screen
            // pins to the top.
            float y = Mathf.Clamp(screenPoint.y, Mathf.Min(size.y, Screen.height), Screen.height);
            panelRoot.position = new Vector3(x, y, 0f);
        }

        #endregion
    }
}
