/*
 * Each frame this projects a point a fixed distance ahead of the character along its facing
 * direction and snaps it to the farm grid. The kind of the selected inventory item then picks one
 * preview: obstacle or decoration placement, tilling, pond digging, or seed planting. Validity
 * comes from the matching character component and is shown by tinting the preview with the valid
 * or invalid color. The mode, target cell, world position, plot and validity are kept in fields
 * and exposed as public read-only properties. External callers can drive the preview from a
 * sampled point or show a planting forecast, and either one suspends the per-frame refresh until
 * it is hidden.
 */
using Fenberio.Exploration;
using Fenberio.Inventory;
using UnityEngine;

namespace Fenberio.Farming
{
    /// <summary>
    /// Shows a non-interactive preview of the selected tool/item placement immediately in front of the player.
    /// </summary>
    [DefaultExecutionOrder(50)]
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Character/Character Placement Preview")]
    public sealed class CharacterPlacementPreview : MonoBehaviour, ICharacterControl
    {
        /// <summary>
        /// Any reference left empty is filled by ResolveReferences from this GameObject, except the
        /// four preview renderers; landGrid falls back to LandGrid.Instance only in play mode.
        /// </summary>
        [Header("References")]
        [SerializeField] private CharacterInventory inventory;
        [SerializeField] private CharacterMotor2D motor;
        [SerializeField] private CharacterInteraction interaction;
        [SerializeField] private CharacterPlanting planting;
        /// <summary>
        /// When this is null, ActiveGrid reads LandGrid.Instance on every access; when both are
        /// null, snapping and cell lookup use the tilling component's own grid parameters.
        /// </summary>
        [SerializeField] private LandGrid landGrid;
        [SerializeField] private CharacterTilling tilling;
        [SerializeField] private CharacterPondDigging pondDigging;
        [SerializeField] private CharacterObstaclePlacement obstaclePlacement;
        /// <summary>
        /// Positioned and tinted in tilling mode; its sprite is never replaced because
        /// UpdateRenderer is always given a null sprite for it.
        /// </summary>
        [SerializeField] private SpriteRenderer fieldPreview;
        /// <summary>
        /// Shows the mature-stage sprite of the selected seed's plant, and is also the template
        /// copied by CreateDetachedPlantPreview.
        /// </summary>
        [SerializeField] private SpriteRenderer plantPreview;
        [SerializeField] private PlantPlacementPreviewPresentation plantPreviewPresentation;
        /// <summary>
        /// Receives the planting forecast; SetMode clears it when leaving Planting mode unless an
        /// external forecast is active.
        /// </summary>
        [SerializeField] private Fenberio.UI.PlayerInteractionSpeechBubble plantingSpeechBubble;
        /// <summary>
        /// Tinted with a fixed blue at the valid color's alpha, or with the invalid color; it also
        /// hosts the pond shape visual.
        /// </summary>
        [SerializeField] private SpriteRenderer pondPreview;
        /// <summary>
        /// Not serialized: found on, or added at runtime to, pondPreview's GameObject.
        /// </summary>
        private Fenberio.World.WaterPondShapeVisual pondShapePreview;
        [HideInInspector]
        [SerializeField] private SpriteRenderer obstaclePreview;
        [SerializeField] private ObstaclePlacementPreview obstacleVisualPreview;

        [Header("Target")]
        [Tooltip("World-space offset from the character pivot used as the origin of the facing preview calculation.")]
        [SerializeField] private Vector2 previewCenterOffset = default;
        [Tooltip("角色前方的放置取样距离。放置预览与实际放置有效性共同使用该值，不影响拾取、对话等普通交互距离。")]
        [SerializeField, Min(0.1f)] private float previewDistance = 0.85f;

        [Header("Planting Forecast")]
        [Tooltip("夜晚开始后，怪物预计抵达家园所需的游戏小时。用于种植预览气泡的成熟时机判断。")]
        [SerializeField, Min(0f)] private float enemyHomeArrivalGameHoursAfterNightStart = 1.5f;

        [Header("Colors")]
        [SerializeField] private Color validPreviewColor = new Color(1f, 1f, 1f, 0.50f);
        [SerializeField] private Color invalidPreviewColor = new Color(1f, 0.30f, 0.25f, 0.50f);
        [Header("Preview Performance")]
        [Tooltip("同一格内挖塘预览的刷新间隔（秒）。移动到新格时仍会立即刷新；仅限制相邻池塘扫描和轮廓重算频率。")]
        [SerializeField, Min(0.02f)] private float pondPreviewRefreshInterval = 0.08f;
        /// <summary>
        /// Reused list of cell offsets relative to the target cell for the pond outline; it holds a
        /// single zero offset when the target is invalid.
        /// </summary>
        private readonly System.Collections.Generic.List<Vector2Int> pondPreviewCellOffsets =
            new System.Collections.Generic.List<Vector2Int>(16);
        /// <summary>
        /// Cell size that goes with pondPreviewCellOffsets when the shape visual is configured.
        /// </summary>
        private float cachedPondPreviewCellSize = 1f;

        /// <summary>
        /// Chooses which preview renderer is visible; changed through SetMode, except in OnDisable.
        /// </summary>
        private PlacementMode mode;
        private Vector2Int targetCoordinate;
        private Vector3 targetWorldPosition;
        private FarmPlot targetPlot;
        private bool targetIsValid;
        /// <summary>
        /// True once a target has been computed in the current pass; cleared at the start of
        /// Refresh and whenever the mode becomes None.
        /// </summary>
        private bool hasResolvedPlacementTarget;
        /// <summary>
        /// The pond cache is keyed on coordinate, item and grid, and also expires at
        /// nextPondPreviewRefreshTime.
        /// </summary>
        private bool hasPondPreviewCache;
        private Vector2Int cachedPondPreviewCoordinate;
        private ItemDefinition cachedPondPreviewItem;
        private LandGrid cachedPondPreviewGrid;
        private bool cachedPondPreviewIsValid;
        private float nextPondPreviewRefreshTime;
        /// <summary>
        /// While true, Refresh returns early, so the externally set target and mode stay in place.
        /// </summary>
        private bool externalPreviewActive;
        /// <summary>
        /// Also blocks Refresh, and stops SetMode from clearing the speech bubble.
        /// </summary>
        private bool externalPlantingForecastActive;

        public enum PlacementMode
        {
            None = 0,
            Tilling = 1,
            Planting = 2,
            Pond = 3,
            Obstacle = 4
        }

        public PlacementMode Mode { get { return mode; } }
        public Vector2Int TargetCoordinate { get { return targetCoordinate; } }
        public Vector3 TargetWorldPosition { get { return targetWorldPosition; } }
        public FarmPlot TargetPlot { get { return targetPlot; } }
        public bool TargetIsValid { get { return targetIsValid; } }
        public bool HasResolvedPlacementTarget { get { return hasResolvedPlacementTarget; } }
        public Vector2 PreviewCenterOffset { get { return previewCenterOffset; } }
        /// <summary>
        /// Clamped again here so a serialized value below 0.1 still yields a usable distance.
        /// </summary>
        public float PreviewDistance { get { return Mathf.Max(0.1f, previewDistance); } }
        /// <summary>
        /// Pivot plus the planar offset; this is the origin both for the target ray and for the
        /// gizmo sphere.
        /// </summary>
        public Vector3 PreviewOriginWorldPosition { get { return transform.position + PlanarDirectionToWorld(previewCenterOffset); } }

        private void Awake()
        {
            ResolveReferences();
            // Starts with every preview hidden, so nothing shows before the first Refresh picks a
            // mode.
            HideAll();
        }

        private void Update() => Refresh();

        /// <summary>
        /// Sets mode directly instead of calling SetMode, so the pond cache, the bubble (cleared
        /// immediately) and every renderer are reset here explicitly.
        /// </summary>
        private void OnDisable()
        {
            externalPreviewActive = false;
            externalPlantingForecastActive = false;
            mode = PlacementMode.None;
            targetPlot = null;
            targetIsValid = false;
            hasResolvedPlacementTarget = false;
            InvalidatePondPreviewCache();
            plantingSpeechBubble?.ClearPlantingPreview(true);
            HideAll();
        }

        private void OnValidate()
        {
            previewDistance = Mathf.Max(0.1f, previewDistance);
            enemyHomeArrivalGameHoursAfterNightStart = Mathf.Max(0f, enemyHomeArrivalGameHoursAfterNightStart);
            pondPreviewRefreshInterval = Mathf.Max(0.02f, pondPreviewRefreshInterval);
            // In edit mode this fills only component references; landGrid and the added
            // presentation component wait for play mode.
            ResolveReferences();
        }

        /// <summary>
        /// Public, so callers can force a recompute in addition to the per-frame call from Update.
        /// </summary>
        public void Refresh()
        {
            ResolveReferences();
            // An external preview or forecast owns the preview state, so the automatic target is
            // not recomputed.
            if (externalPreviewActive || externalPlantingForecastActive) return;
            hasResolvedPlacementTarget = false;
            ItemStack stack = inventory != null ? inventory.SelectedStack : null;
            ItemDefinition item = stack != null && !stack.IsEmpty ? stack.Item : null;
            bool isObstacleTool = item != null &&
                (item.Kind == ItemKind.ObstacleTool || item.Kind == ItemKind.DecorationTool);
            // Obstacle tools skip the grid requirement because obstaclePlacement resolves its own
            // target; any other item needs a grid or the tilling component to snap to.
            if (item == null || (!isObstacleTool && ActiveGrid == null && tilling == null))
            {
                SetMode(PlacementMode.None);
                return;
            }

            // Defaults to facing down without a motor; a zero facing normalizes to zero and puts
            // the target at the origin.
            Vector2 facing = motor != null ? motor.FacingDirection : Vector2.down;
            Vector3 rawTarget = PreviewOriginWorldPosition + PlanarDirectionToWorld(facing.normalized) * PreviewDistance;

            // If an obstacle tool is selected with no obstaclePlacement component, the grid path
            // below runs, no later branch matches those kinds, and the mode ends as None.
            if (isObstacleTool && obstaclePlacement != null)
            {
                obstaclePlacement.ResolvePlacementTarget(rawTarget, out targetCoordinate, out targetWorldPosition);
                hasResolvedPlacementTarget = true;
                targetPlot = null;
                targetIsValid = obstaclePlacement.CanPlace(targetCoordinate, targetWorldPosition);
                SetMode(PlacementMode.Obstacle);
                // Prefers the prefab-based obstacle preview, passing the rotation and both colors;
                // otherwise only the flat sprite renderer is moved and tinted.
                if (obstacleVisualPreview != null)
                {
                    obstacleVisualPreview.Show(
                        obstaclePlacement.PlacementPrefabObject,
                        obstaclePlacement.ObstaclePrefab,
                        ActiveGrid,
                        targetCoordinate,
                        targetWorldPosition,
                        targetIsValid,
                        validPreviewColor,
                        invalidPreviewColor,
                        obstaclePlacement.PreviewRotationDegrees);
                }
                else UpdateRenderer(obstaclePreview, obstaclePlacement.PreviewSprite, targetWorldPosition, targetIsValid);
                return;
            }

            targetCoordinate = SnapToGrid(rawTarget);
            targetWorldPosition = GridToWorld(targetCoordinate);
            // On planes other than WorldXY the height is forced to a fixed 0.001, whatever the
            // sampled point's height was.
            if (GridPlane != ExplorationMovementPlane.WorldXY) targetWorldPosition.y = 0.001f;
            // May be null when the cell has no FarmPlot; only the seed branch reads it.
            targetPlot = ResolveTargetPlot(targetCoordinate);
            hasResolvedPlacementTarget = true;

            if (item.Kind == ItemKind.TillingTool && tilling != null)
            {
                targetIsValid = tilling.CanTill(targetCoordinate, targetWorldPosition);
                SetMode(PlacementMode.Tilling);
                UpdateRenderer(fieldPreview, null, targetWorldPosition, targetIsValid);
                // Lays the field sprite flat on the XZ plane; on other planes its rotation is
                // reset.
                OrientSurfacePreview(fieldPreview);
                return;
            }

            if (item.Kind == ItemKind.PondTool && pondDigging != null)
            {
                // Also sets targetIsValid, either from the cache or from a fresh CanPreviewDig
                // check.
                bool recalculated = RefreshPondPreviewCache(item);
                SetMode(PlacementMode.Pond);
                UpdateRenderer(pondPreview, null, targetWorldPosition, targetIsValid);
                if (pondPreview != null)
                {
                    Color tint = targetIsValid
                        ? new Color(0.28f, 0.68f, 0.9f, validPreviewColor.a)
                        : invalidPreviewColor;
                    pondPreview.color = tint;
                    // The outline is rebuilt only after a recalculation or when no shape visual
                    // exists yet, so cached frames only move and recolor the renderer.
                    if (recalculated || pondShapePreview == null)
                    {
                        UpdatePondShapePreview(tint);
                    }
                }
                return;
            }

            if (item.Kind == ItemKind.Seed && planting != null)
            {
                PlantDefinition definition;
                // The return value is ignored; a missing definition gives a null mature sprite,
                // and the branch then falls through to None.
                planting.TryGetPlantDefinition(item, out definition);
                Sprite mature = definition != null ? definition.GetStageSprite(PlantStage.Mature) : null;

                // The plot under the ray counts only if it is within interaction range, or if
                // there is no interaction component to ask.
                bool canShowDirectTarget =
                    targetPlot != null &&
                    (interaction == null || interaction.IsWithinInteractionRange(targetPlot));

                // The direct target also needs free space on the plot; validity then comes from
                // CanPlant, so a full or invalid plot can still show red.
                if (mature != null && targetPlot != null && targetPlot.HasSpace && canShowDirectTarget)
                {
                    // The preview is moved from the snapped cell center to the plot's own plant
                    // position.
                    targetWorldPosition = targetPlot.ResolvePlantPosition(targetPlot.PlantContainer.position);
                    targetIsValid = planting.CanPlant(targetPlot, item);
                    SetMode(PlacementMode.Planting);
                    UpdatePlantPreview(mature, definition, targetWorldPosition, targetPlot, targetIsValid);
                    return;
                }

                if (mature != null)
                {
                    // Falls back to the nearest interactable, which need not be the plot in front
                    // of the character.
                    FarmPlot nearestPlot = FindNearestPlantablePlot(item);
                    if (nearestPlot != null)
                    {
                        targetPlot = nearestPlot;
                        targetWorldPosition = nearestPlot.ResolvePlantPosition(nearestPlot.PlantContainer.position);
                        // Always true here, because FindNearestPlantablePlot returns only plots
                        // that pass CanPlant.
                        targetIsValid = true;
                        SetMode(PlacementMode.Planting);
                        UpdatePlantPreview(mature, definition, targetWorldPosition, targetPlot, true);
                        return;
                    }
                }
            }

            // Reached for item kinds without a branch, for a missing component, or for a seed with
            // no valid plot.
            SetMode(PlacementMode.None);
        }

        /// <summary>
        /// 虚拟手柄右摇杆激活时，把放置预览锚到摇杆采样点。
        /// </summary>
        public bool ShowExternalItemPreview(ItemDefinition item, Vector3 sample)
        {
            ResolveReferences();
            if (item == null) return false;
            // Set before any work so that Refresh leaves this preview alone from now on; it is
            // cleared by HideExternalItemPreview or OnDisable.
            externalPreviewActive = true;
            // Any item with a PlaceablePrefab takes this path whatever its kind. Validity is
            // forced to true with no CanPlace check, and without an obstacleVisualPreview no
            // sprite fallback is drawn.
            if (item.Kind == ItemKind.ObstacleTool || item.Kind == ItemKind.DecorationTool || item.PlaceablePrefab != null)
            {
                obstaclePlacement.ResolvePlacementTarget(sample, out targetCoordinate, out targetWorldPosition);
                hasResolvedPlacementTarget = true;
                targetIsValid = true;
                SetMode(PlacementMode.Obstacle);
                if (obstacleVisualPreview != null)
                {
                    obstacleVisualPreview.Show(
                        item.PlaceablePrefab != null ? item.PlaceablePrefab.gameObject : null,
                        null,
                        ActiveGrid,
                        targetCoordinate,
                        targetWorldPosition,
                        true,
                        validPreviewColor,
                        invalidPreviewColor,
                        obstaclePlacement.PreviewRotationDegrees);
                }
                return true;
            }

            targetCoordinate = SnapToGrid(sample);
            targetWorldPosition = GridToWorld(targetCoordinate);
            if (GridPlane != ExplorationMovementPlane.WorldXY) targetWorldPosition.y = 0.001f;
            hasResolvedPlacementTarget = true;
            if (item.Kind == ItemKind.TillingTool)
            {
                // Validity here only checks that the cell is unoccupied in the tilling grid;
                // CanTill is not called.
                targetIsValid = !LandGridCell.IsOccupied(targetCoordinate, tilling.GridOrigin, tilling.CellSize, tilling.GridPlane);
                SetMode(PlacementMode.Tilling);
                UpdateRenderer(fieldPreview, null, targetWorldPosition, targetIsValid);
                OrientSurfacePreview(fieldPreview);
                return true;
            }
            if (item.Kind == ItemKind.PondTool)
            {
                // Unlike Refresh, there is no cache and no outline rebuild, only the single
                // renderer and its tint.
                targetIsValid = pondDigging != null && pondDigging.CanPreviewDig(targetCoordinate, targetWorldPosition);
                SetMode(PlacementMode.Pond);
                UpdateRenderer(pondPreview, null, targetWorldPosition, targetIsValid);
                Color tint = targetIsValid ? new Color(0.28f, 0.68f, 0.9f, validPreviewColor.a) : invalidPreviewColor;
                if (pondPreview != null)
                {
                    pondPreview.color = tint;
                }
                return true;
            }

            // Unsupported kinds such as seeds clear the flag set above, reset the mode to None and
            // report false.
            HideExternalItemPreview();
            return false;
        }

        public void HideExternalItemPreview()
        {
            // No-op when no external preview is active; once cleared, the next Update resumes the
            // normal preview unless a forecast is active.
            if (!externalPreviewActive) return;
            externalPreviewActive = false;
            SetMode(PlacementMode.None);
        }

        /// <summary>
        /// 手柄非交互预览作物时，由独立玩法状态显式提供可报告的种植预设。
        /// 预览组件自身不保存该临时选择，也不参与交互语义。
        /// </summary>
        public void ShowExternalPlantingForecast(PlantDefinition definition)
        {
            ResolveReferences();
            if (definition == null) { HideExternalPlantingForecast(false); return; }
            // On first activation the flag is still false, so SetMode(None) hides placement
            // previews and clears the old bubble before the forecast is set.
            if (!externalPlantingForecastActive) SetMode(PlacementMode.None);
            externalPlantingForecastActive = true;
            UpdatePlantingForecast(definition);
        }

        public void HideExternalPlantingForecast(bool immediate = false)
        {
            // Clearing the flag lets Refresh run again and lets SetMode manage the bubble.
            if (!externalPlantingForecastActive) return;
            externalPlantingForecastActive = false;
            plantingSpeechBubble?.ClearPlantingPreview(immediate);
        }

        /// <summary>
        /// 从非交互预览派生一个未挂载的可见临时对象，供任务目标等独立系统短期使用。
        /// 取得后调用方负责销毁返回对象；该方法不接收输入，也不改变当前放置预览。
        /// </summary>
        public GameObject CreateDetachedPlantPreview(Vector3 worldPosition, Sprite sprite, string objectName)
        {
            ResolveReferences();
            if (plantPreview == null || sprite == null) return null;
            // The copy is independent of this component: it is not tracked or destroyed here.
            GameObject copy = Instantiate(plantPreview.gameObject);
            copy.name = string.IsNullOrWhiteSpace(objectName) ? "Detached Plant Preview" : objectName;
            // Keeping world position while unparenting means the copy no longer follows the
            // character.
            copy.transform.SetParent(null, true);
            // Lifted 0.03 along world up above the requested position.
            copy.transform.position = worldPosition + Vector3.up * 0.03f;
            SpriteRenderer renderer = copy.GetComponent<SpriteRenderer>();
            if (renderer == null) renderer = copy.GetComponentInChildren<SpriteRenderer>(true);
            // A copy with no sprite renderer is destroyed at once and null is returned.
            if (renderer == null) { Destroy(copy); return null; }
            renderer.sprite = sprite;
            renderer.color = validPreviewColor;
            renderer.enabled = true;
            // The copied presentation is hidden, so only the plain tinted sprite remains.
            copy.GetComponent<PlantPlacementPreviewPresentation>()?.Hide();
            // Activated explicitly because the template is inactive whenever the mode is not
            // Planting.
            copy.SetActive(true);
            return copy;
        }

        /// <summary>
        /// Returns the FarmPlot on the cell's object, or null when the cell does not exist or
        /// carries no plot.
        /// </summary>
        private FarmPlot ResolveTargetPlot(Vector2Int coordinate)
        {
            LandGrid grid = ActiveGrid;
            if (grid != null)
            {
                LandGridCell cell;
                return grid.TryGetCell(coordinate, out cell) ? cell.GetComponent<FarmPlot>() : null;
            }

            LandGridCell fallback;
            return LandGridCell.TryGetCell(
                coordinate,
                tilling.GridOrigin,
                tilling.CellSize,
                tilling.GridPlane,
                out fallback)
                ? fallback.GetComponent<FarmPlot>()
                : null;
        }

        /// <summary>
        /// Only a plot that accepts this seed is returned; any other nearest interactable yields
        /// null.
        /// </summary>
        private FarmPlot FindNearestPlantablePlot(ItemDefinition seed)
        {
            if (interaction == null || planting == null || seed == null) return null;
            object target = interaction.FindNearestInteractable();
            FarmPlot plot = target as FarmPlot;
            return (object)plot != null && planting.CanPlant(plot, seed) ? plot : null;
        }

        private Vector2Int SnapToGrid(Vector3 worldPosition)
        {
            // The same source chain is used for GridToWorld, so a coordinate always round-trips
            // through one grid.
            return ActiveGrid != null ? ActiveGrid.WorldToGrid(worldPosition) : tilling.SnapToGrid(worldPosition);
        }

        private Vector3 GridToWorld(Vector2Int coordinate)
        {
            return ActiveGrid != null ? ActiveGrid.GridToWorld(coordinate) : tilling.GridToWorld(coordinate);
        }

        /// <summary>
        /// Resolution order: the active grid, then the tilling component, then the plane resolved
        /// for this component.
        /// </summary>
        private ExplorationMovementPlane GridPlane
        {
            get
            {
                return ActiveGrid != null
                    ? ActiveGrid.MovementPlane
                    : tilling != null
                        ? tilling.GridPlane
                        : MovementPlaneUtility.Resolve(this);
            }
        }

        /// <summary>
        /// Falls back to 1 when neither grid source exists; it is used by the invalid pond outline
        /// and by gizmos.
        /// </summary>
        private float GridCellSize
        {
            get
            {
                return ActiveGrid != null
                    ? ActiveGrid.CellSize
                    : tilling != null
                        ? tilling.CellSize
                        : 1f;
            }
        }

        public bool IsResolvedPlacementTarget(Vector3 worldPosition)
        {
            // Planar distance within 0.001 units, using the plane resolved for this component, not
            // GridPlane.
            return hasResolvedPlacementTarget && MovementPlaneUtility.Distance(targetWorldPosition, worldPosition, MovementPlaneUtility.Resolve(this)) <= 0.001f;
        }

        private void SetMode(PlacementMode value)
        {
            // Leaving Pond mode drops the cache, so returning to it rescans at once instead of
            // reusing stale offsets.
            if (mode == PlacementMode.Pond && value != PlacementMode.Pond)
            {
                InvalidatePondPreviewCache();
            }
            // Runs on every non-Planting call, including the per-frame ones, so the bubble is
            // cleared repeatedly, never immediately.
            if (value != PlacementMode.Planting)
            {
                plantPreviewPresentation?.Hide();
                if (!externalPlantingForecastActive)
                {
                    plantingSpeechBubble?.ClearPlantingPreview(false);
                }
            }
            mode = value;
            // Each renderer's visibility follows the new mode, so exactly one preview shows, or
            // none.
            SetVisible(fieldPreview, mode == PlacementMode.Tilling);
            SetVisible(plantPreview, mode == PlacementMode.Planting);
            SetVisible(pondPreview, mode == PlacementMode.Pond);
            if (obstacleVisualPreview != null) obstacleVisualPreview.SetVisible(mode == PlacementMode.Obstacle);
            else SetVisible(obstaclePreview, mode == PlacementMode.Obstacle);
            // None means no target, so the public state is reset along with the visuals.
            if (mode == PlacementMode.None)
            {
                targetPlot = null;
                targetIsValid = false;
                hasResolvedPlacementTarget = false;
            }
        }

        private void UpdateRenderer(SpriteRenderer renderer, Sprite sprite, Vector3 position, bool isValid)
        {
            if (renderer == null) return;
            // A null sprite keeps whatever sprite the renderer already has.
            if (sprite != null) renderer.sprite = sprite;
            renderer.transform.position = position;
            renderer.color = isValid ? validPreviewColor : invalidPreviewColor;
        }

        private void UpdatePlantPreview(Sprite sprite, PlantDefinition definition, Vector3 position, FarmPlot plot, bool isValid)
        {
            UpdateRenderer(plantPreview, sprite, position, isValid);
            plantPreviewPresentation?.Show(definition, plot, isValid);
            // Planting previews always refresh the forecast bubble along with the sprite.
            UpdatePlantingForecast(definition);
        }

        private void UpdatePlantingForecast(PlantDefinition definition)
        {
            plantingSpeechBubble?.SetPlantingPreview(
                definition,
                TimeController.Instance,
                enemyHomeArrivalGameHoursAfterNightStart);
        }

        /// <summary>
        /// Returns true only when the check was recomputed. Example: with interval 0.08 and a
        /// refresh at 10.00, frames at the same cell reuse the result until 10.08, while moving to
        /// a new cell recalculates immediately.
        /// </summary>
        private bool RefreshPondPreviewCache(ItemDefinition item)
        {
            LandGrid grid = ActiveGrid;
            float now = Time.unscaledTime;
            bool cacheUsable = hasPondPreviewCache &&
                cachedPondPreviewCoordinate == targetCoordinate &&
                cachedPondPreviewItem == item &&
                cachedPondPreviewGrid == grid &&
                now < nextPondPreviewRefreshTime;
            if (cacheUsable)
            {
                targetIsValid = cachedPondPreviewIsValid;
                return false;
            }

            cachedPondPreviewCoordinate = targetCoordinate;
            cachedPondPreviewItem = item;
            cachedPondPreviewGrid = grid;
            cachedPondPreviewIsValid = pondDigging.CanPreviewDig(targetCoordinate, targetWorldPosition);
            pondPreviewCellOffsets.Clear();
            if (cachedPondPreviewIsValid)
            {
                pondDigging.GetPlacementPreviewCellOffsets(targetCoordinate, pondPreviewCellOffsets, out cachedPondPreviewCellSize);
            }
            else
            {
                // An invalid target draws a single cell at the grid's cell size, so the red
                // outline covers only the target.
                pondPreviewCellOffsets.Add(Vector2Int.zero);
                cachedPondPreviewCellSize = GridCellSize;
            }
            hasPondPreviewCache = true;
            nextPondPreviewRefreshTime = now + Mathf.Max(0.02f, pondPreviewRefreshInterval);
            targetIsValid = cachedPondPreviewIsValid;
            return true;
        }

        private void InvalidatePondPreviewCache()
        {
            // Clearing the flag is enough to force the next recalculation; the stale coordinate is
            // never read without it.
            hasPondPreviewCache = false;
            cachedPondPreviewItem = null;
            cachedPondPreviewGrid = null;
            nextPondPreviewRefreshTime = 0f;
            pondPreviewCellOffsets.Clear();
        }

        private void UpdatePondShapePreview(Color tint)
        {
            if (pondPreview == null || pondDigging == null) return;
            if (pondShapePreview == null)
            {
                pondShapePreview = pondPreview.GetComponent<Fenberio.World.WaterPondShapeVisual>();
                if (pondShapePreview == null) pondShapePreview = pondPreview.gameObject.AddComponent<Fenberio.World.WaterPondShapeVisual>();
            }
            // Shares the renderer's material and the cached offsets, so the outline matches the
            // last recalculated state.
            pondShapePreview.ConfigurePreview(pondPreviewCellOffsets, cachedPondPreviewCellSize, tint, pondPreview.sharedMaterial);
        }

        private void HideAll()
        {
            SetVisible(fieldPreview, false);
            SetVisible(plantPreview, false);
            SetVisible(pondPreview, false);
            if (obstacleVisualPreview != null) obstacleVisualPreview.SetVisible(false);
            else SetVisible(obstaclePreview, false);
        }

        private Vector3 PlanarDirectionToWorld(Vector2 planarDirection)
        {
            // Without a motor, the planar x and y map straight to world X and Y.
            return motor != null ? motor.MovementDirectionToWorld(planarDirection) : new Vector3(planarDirection.x, planarDirection.y, 0f);
        }

        private void OrientSurfacePreview(SpriteRenderer renderer)
        {
            if (renderer == null) return;
            // A 90 degree turn about X lays the sprite flat on the XZ plane; other planes keep the
            // identity rotation.
            renderer.transform.rotation = Quaternion.Euler(GridPlane == ExplorationMovementPlane.WorldXZ ? new Vector3(90f, 0f, 0f) : Vector3.zero);
        }

        private static void SetVisible(SpriteRenderer renderer, bool visible)
        {
            // The object is toggled only on change, which avoids repeated SetActive calls from the
            // per-frame SetMode.
            if (renderer != null && renderer.gameObject.activeSelf != visible) renderer.gameObject.SetActive(visible);
        }

        /// <summary>
        /// Runs on every Refresh but only fills references that are still null, so Inspector
        /// assignments always win.
        /// </summary>
        private void ResolveReferences()
        {
            if (inventory == null) inventory = GetComponent<CharacterInventory>();
            if (motor == null) motor = GetComponent<CharacterMotor2D>();
            if (interaction == null) interaction = GetComponent<CharacterInteraction>();
            if (planting == null) planting = GetComponent<CharacterPlanting>();
            if (plantingSpeechBubble == null) plantingSpeechBubble = GetComponent<Fenberio.UI.PlayerInteractionSpeechBubble>();
            if (landGrid == null && Application.isPlaying) landGrid = LandGrid.Instance;
            if (tilling == null) tilling = GetComponent<CharacterTilling>();
            if (pondDigging == null) pondDigging = GetComponent<CharacterPondDigging>();
            if (pondShapePreview == null && pondPreview != null) pondShapePreview = pondPreview.GetComponent<Fenberio.World.WaterPondShapeVisual>();
            if (plantPreviewPresentation == null && plantPreview != null)
            {
                plantPreviewPresentation = plantPreview.GetComponent<PlantPlacementPreviewPresentation>();
                // The presentation component is added only in play mode, so validation never
                // changes the scene.
                if (plantPreviewPresentation == null && Application.isPlaying)
                    plantPreviewPresentation = plantPreview.gameObject.AddComponent<PlantPlacementPreviewPresentation>();
            }
            if (obstaclePlacement == null) obstaclePlacement = GetComponent<CharacterObstaclePlacement>();
            if (obstacleVisualPreview == null && obstaclePreview != null) obstacleVisualPreview = obstaclePreview.GetComponent<ObstaclePlacementPreview>();
        }

        private LandGrid ActiveGrid
        {
            // Read on every access, so a LandGrid.Instance that appears later is picked up without
            // caching.
            get { return landGrid != null ? landGrid : LandGrid.Instance; }
        }

        private void OnDrawGizmosSelected()
        {
            Vector3 origin = PreviewOriginWorldPosition;
            Gizmos.color = new Color(0.30f, 0.80f, 1f, 0.85f);
            Gizmos.DrawWireSphere(origin, 0.08f);

            // The sphere always marks the origin; the target cell box and line are drawn only
            // while a mode is active.
            if (mode == PlacementMode.None) return;
            Gizmos.color = targetIsValid ? new Color(0.25f, 1f, 0.45f, 0.9f) : new Color(1f, 0.3f, 0.2f, 0.9f);
            float cell = GridCellSize;
            Vector3 size = GridPlane == ExplorationMovementPlane.WorldXZ ? new Vector3(cell, 0f, cell) : new Vector3(cell, cell, 0f);
            Gizmos.DrawWireCube(targetWorldPosition, size);
            Gizmos.DrawLine(origin, targetWorldPosition);
        }
    }
}
