/*
 * Turns the currently selected inventory item into a placed world object, and rebuilds placed
 * objects from saved data. An item counts only if its kind is ObstacleTool or DecorationTool. Its
 * PlaceablePrefab supplies hold duration, label, rotation step, grid snapping and cell occupancy;
 * when it has none, the serialized obstaclePrefab and fallback fields are used instead. TryPlace
 * rechecks everything through CanPlace and hands the spawn to CharacterItemPlacement. It then
 * names the object, applies the movement plane, adds grid occupancy, refreshes navigation and
 * clears terrain details. Preview rotation is kept per selected prefab and reset when the
 * selection changes.
 */
using UnityEngine;
using Fenberio.Audio;
using Fenberio.Core;
using Fenberio.Farming;
using Fenberio.Inventory;
using Fenberio.Managers;
using Fenberio.Rendering;
using Fenberio.World;

namespace Fenberio.Exploration
{
    /// <summary>
    /// 角色放置障碍与装饰物的入口；LandGrid 只提供世界映射/占用数据。
    /// 玩家放置确认（TryPlace）与自动放置（TryPlaceFromAutoAction）都经由这里。
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Character/Character World Object Placement")]
    public sealed class CharacterObstaclePlacement : MonoBehaviour, ICharacterControl
    {
        [SerializeField]
        private CharacterInventory inventory;

        [SerializeField]
        private CharacterInteraction interaction;

        [SerializeField]
        private CharacterItemPlacement placement;

        [SerializeField]
        private LandGrid landGrid;

        /// <summary>
        /// Used when the selected item has no PlaceablePrefab, and as the last name match when
        /// restoring saves.
        /// </summary>
        [SerializeField]
        [Tooltip("旧版障碍 Prefab 回退。新物品请直接在 ItemDefinition 的放置 Prefab 中配置。")]
        private CharacterObstacle obstaclePrefab;

        [SerializeField]
        private Transform placedObstacleParent;

        /// <summary>
        /// The fallback values below apply only when the resolved PlaceablePrefab is null;
        /// OnValidate clamps the duration, replaces a near-zero rotation step with 90 and trims the
        /// label.
        /// </summary>
        [Header("旧版默认放置参数")]
        [SerializeField]
        [Min(0f)]
        [Tooltip("Prefab 未挂 PlaceableWorldObject 时使用的读条时长。")]
        private float placementHoldDuration = 0.65f;

        [SerializeField]
        [Tooltip("Prefab 未挂 PlaceableWorldObject 时使用的旋转步长。")]
        private float rotationStepDegrees = 90f;

        [SerializeField]
        [Tooltip("Prefab 未挂 PlaceableWorldObject 时使用的初始旋转。")]
        private float defaultRotationDegrees;

        [SerializeField]
        [Tooltip("Prefab 未挂 PlaceableWorldObject 时使用的读条名称。")]
        private string placementActionLabel = "放置障碍";

        [SerializeField]
        private SoundCue placedSound = new SoundCue();

        [SerializeField]
        private FeatureDebugSettings debug = new FeatureDebugSettings();

        /// <summary>
        /// rotationInitialized and rotationSource record which prefab the current preview angle
        /// belongs to, so EnsureRotationInitialized can reset the angle when the selected prefab
        /// differs.
        /// </summary>
        private bool rotationInitialized;
        private float previewRotationDegrees;
        private PlaceableWorldObject rotationSource;
        /// <summary>
        /// Supplies the resolved preview target that IsWithinPlacementDistance compares against.
        /// </summary>
        private CharacterPlacementPreview placementPreview;

        // 自动放置执行期间跳过放置距离校验。
        private bool automaticPlacementExecution;

        /// <summary> 当前是否拿着工具或专用放置物。 </summary>
        public bool IsHoldingObstacleTool => IsHoldingPlaceableItem;

        /// <summary> 当前选中物品是否能进入主线放置预览。 </summary>
        public bool IsHoldingPlaceableItem => TryGetSelectedTool(out _);

        /// <summary> 当前物品对应的放置 Prefab；返回 null 表示正使用旧版兼容路径。 </summary>
        public PlaceableWorldObject PlaceablePrefab => ResolveSelectedPlaceablePrefab();

        /// <summary> 兼容旧的障碍管理工具读取；新 Prefab 不强制挂 CharacterObstacle。 </summary>
        public CharacterObstacle ObstaclePrefab =>
            PlaceablePrefab != null ? PlaceablePrefab.GetComponent<CharacterObstacle>() : obstaclePrefab;

        /// <summary> 当前预览/生成要实例化的 Prefab。 </summary>
        public GameObject PlacementPrefabObject =>
            PlaceablePrefab != null
                ? PlaceablePrefab.gameObject
                : obstaclePrefab != null ? obstaclePrefab.gameObject : null;

        /// <summary> 是否吸附到土地网格。 </summary>
        public bool SnapsToGrid => PlaceablePrefab == null || PlaceablePrefab.SnapToGrid;

        /// <summary> 放置前的读条时长。由 LandGrid 放置预览使用。 </summary>
        public float PlacementHoldDuration =>
            PlaceablePrefab != null ? PlaceablePrefab.HoldDuration : Mathf.Max(0f, placementHoldDuration);

        /// <summary> 放置读条文案。由 LandGrid 放置预览使用。 </summary>
        public string PlacementActionLabel =>
            PlaceablePrefab != null
                ? PlaceablePrefab.ActionLabel
                : string.IsNullOrWhiteSpace(placementActionLabel) ? "放置障碍" : placementActionLabel.Trim();

        /// <summary> 当前旋转预览角度。 </summary>
        public float PreviewRotationDegrees
        {
            get
            {
                // Lazy initialization means that after switching items, the first read applies the
                // new prefab's default angle.
                EnsureRotationInitialized();
                return previewRotationDegrees;
            }
        }

        /// <summary> 用于 UI 预览的障碍图标。 </summary>
        public Sprite PreviewSprite
        {
            get
            {
                var prefab = PlacementPrefabObject;
                // Takes the first SpriteRenderer in the prefab, inactive children included, and
                // gives null for prefabs that only have meshes.
                var spriteRenderer = prefab != null ? prefab.GetComponentInChildren<SpriteRenderer>(true) : null;
                return spriteRenderer != null ? spriteRenderer.sprite : null;
            }
        }

        private void Awake()
        {
            ResolveReferences();
        }

        private void OnValidate()
        {
            placementHoldDuration = Mathf.Max(0f, placementHoldDuration);
            // A step under 0.01 degrees would make rotating do nothing visible, so it is reset to
            // 90.
            if (Mathf.Abs(rotationStepDegrees) < 0.01f)
            {
                rotationStepDegrees = 90f;
            }

            placementActionLabel = string.IsNullOrWhiteSpace(placementActionLabel)
                ? "放置障碍"
                : placementActionLabel.Trim();
            ResolveReferences();
        }

        /// <summary> 旋转当前物品放置预览。 </summary>
        public void RotatePreview()
        {
            // Initializing first ensures the step is added to the current prefab's angle rather
            // than one left over from the previous item.
            EnsureRotationInitialized();
            var worldObject = PlaceablePrefab;
            var step = worldObject != null ? worldObject.RotationStepDegrees : rotationStepDegrees;
            // Example: 270 plus a 90 step gives 360, which wraps to 0.
            previewRotationDegrees = NormalizeDegrees(previewRotationDegrees + step);
            debug.Log(this, nameof(CharacterObstaclePlacement), $"Placement preview rotated to {previewRotationDegrees:F0} degrees.");
        }

        /// <summary> 直接设置预览旋转角度。 </summary>
        public void SetPreviewRotation(float degrees)
        {
            // Binding rotationSource to the current prefab stops EnsureRotationInitialized from
            // overwriting this angle until the selection changes.
            rotationInitialized = true;
            rotationSource = PlaceablePrefab;
            previewRotationDegrees = NormalizeDegrees(degrees);
        }

        /// <summary> 获取当前障碍旋转 Quaternion。 </summary>
        public Quaternion GetPlacementRotation(ExplorationMovementPlane plane)
        {
            return ObstacleGridVisual.RotationForPlane(PreviewRotationDegrees, plane);
        }

        /// <summary> 把角色附近的采样位置解析成放置坐标和世界坐标。 </summary>
        public void ResolvePlacementTarget(
            Vector3 samplePosition,
            out Vector2Int coordinate,
            out Vector3 worldPosition)
        {
            ResolveReferences();

            // Falls back to the singleton when no grid is assigned or resolved.
            var grid = landGrid != null ? landGrid : LandGrid.Instance;
            if (SnapsToGrid && grid != null)
            {
                coordinate = grid.WorldToGrid(samplePosition);
                worldPosition = grid.GridToWorld(coordinate);
                return;
            }

            // Free placement keeps the exact sample position; the coordinate is still derived from
            // the grid, or is (0,0) when there is no grid.
            coordinate = grid != null ? grid.WorldToGrid(samplePosition) : Vector2Int.zero;
            worldPosition = samplePosition;
        }

        /// <summary> 根据当前选中物品实例化其放置 Prefab。 </summary>
        public bool TryPlace(Vector2Int coordinate, Vector3 worldPosition)
        {
            // CanPlace repeats the selection, prefab, inventory, occupancy and distance checks, so
            // TryPlace can be called without a prior CanPlace.
            if (!TryGetSelectedTool(out var activeTool) || !CanPlace(coordinate, worldPosition))
            {
                return false;
            }

            // Adds a CharacterItemPlacement to this GameObject if none exists; the null check that
            // follows still guards the call below.
            EnsurePlacement();
            if (placement == null)
            {
                return false;
            }

            // Without an assigned grid, the plane is resolved from this object.
            var plane0 = landGrid != null ? landGrid.MovementPlane : MovementPlaneUtility.Resolve(this);
            var rotation = GetPlacementRotation(plane0);
            var placedPrefab = activeTool.PlaceablePrefab;
            PlaceableWorldObject placedWorldObject = null;
            CharacterObstacle instance = null;
            ItemDefinition definition;
            // There are two spawn paths. One uses the item's own prefab, where CharacterObstacle
            // is optional. The other uses the legacy obstaclePrefab, where PlaceableWorldObject is
            // optional. Code after this point picks whichever of the two components exists.
            if (placedPrefab != null)
            {
                if (!placement.TryPlace(
                    activeTool.Kind,
                    placedPrefab,
                    worldPosition,
                    rotation,
                    placedObstacleParent,
                    out placedWorldObject,
                    out definition))
                {
                    return false;
                }

                instance = placedWorldObject.GetComponent<CharacterObstacle>();
            }
            else
            {
                // 兼容未迁移的工具：使用旧版障碍 Prefab。
                if (obstaclePrefab == null || !placement.TryPlace(
                    activeTool.Kind,
                    obstaclePrefab,
                    worldPosition,
                    rotation,
                    placedObstacleParent,
                    out instance,
                    out definition))
                {
                    return false;
                }

                placedWorldObject = instance.GetComponent<PlaceableWorldObject>();
            }

            var placedObject = placedWorldObject != null ? placedWorldObject.gameObject : instance.gameObject;
            // A missing PlaceableWorldObject means the legacy defaults: snap to the grid, occupy
            // the cell and use the name "Obstacle".
            var snapsToGrid = placedWorldObject == null || placedWorldObject.SnapToGrid;
            var occupiesGridCell = placedWorldObject == null || placedWorldObject.OccupiesGridCell;
            var displayName = placedWorldObject != null ? placedWorldObject.DisplayName : "Obstacle";
            // Example: a snapped item whose display name is Fence, placed at coordinate (3,-1), is
            // named "Fence [3,-1]".
            placedObject.name = snapsToGrid
                ? $"{displayName} [{coordinate.x},{coordinate.y}]"
                : displayName;
            var planeSurface = placedObject.GetComponent<MovementPlaneSurface>();
            if (planeSurface != null && landGrid != null)
            {
                // Only the grid's plane is applied; without an assigned grid the object keeps its
                // own.
                planeSurface.ApplyPlane(landGrid.MovementPlane, false);
            }
            // Occupying objects get a LandGridCell unless the prefab already carries one, so it is
            // never added twice.
            if (occupiesGridCell && placedObject.GetComponent<LandGridCell>() == null)
            {
                placedObject.AddComponent<LandGridCell>();
            }
            placedObject.GetComponent<ObstacleGridVisual>()?.RefreshNow();

            // Only objects with CharacterObstacle affect navigation, so only they bump the
            // revision and refresh all grid visuals.
            if (instance != null)
            {
                instance.NotifyNavigationChanged();
                ObstacleGridVisual.RefreshAll();
            }

            // Terrain details are cleared only for obstacle tools that occupy a cell; decorations
            // and free-standing items leave them in place.
            var clearedDetailLayers = ClearObstacleTerrainDetails(
                placedObject.transform.position,
                activeTool.Kind == ItemKind.ObstacleTool && occupiesGridCell);
            PlacementScalePunch.PlayOrDefault(placedObject.transform);
            SoundManager.TryPlaySfx(placedSound);
            debug.Log(
                this,
                nameof(CharacterObstaclePlacement),
                $"Used {definition.DisplayName} to place {displayName} at {worldPosition}; " +
                $"cleared {clearedDetailLayers} Terrain detail layer(s).");
            return true;
        }

        /// <summary> 自动放置流程的固定收口点。 </summary>
        public bool TryPlaceFromAutoAction(Vector2Int coordinate, Vector3 worldPosition)
        {
            // The flag makes IsWithinPlacementDistance pass. The finally block resets it even if
            // TryPlace throws, so later manual placements are range-checked again.
            automaticPlacementExecution = true;
            try
            {
                return TryPlace(coordinate, worldPosition);
            }
            finally
            {
                automaticPlacementExecution = false;
            }
        }

        /// <summary> 检查当前槽位是否还能放置新障碍。 </summary>
        public bool CanPlace(Vector2Int coordinate, Vector3 worldPosition)
        {
            ResolveReferences();

            // 只有占格的物件才检查土地网格占用。
            if (!TryGetSelectedTool(out var activeTool))
            {
                return false;
            }

            var worldObject = activeTool.PlaceablePrefab;
            var hasPrefab = worldObject != null || obstaclePrefab != null;
            // Legacy placements without a PlaceableWorldObject always count as occupying a cell.
            var occupiesGridCell = worldObject == null || worldObject.OccupiesGridCell;
            if (!hasPrefab || inventory == null)
            {
                return false;
            }

            // An occupying placement needs an assigned or resolved grid; with no grid it is
            // refused rather than allowed.
            if (occupiesGridCell && (landGrid == null || landGrid.IsOccupied(coordinate)))
            {
                return false;
            }

            return IsWithinPlacementDistance(worldPosition);
        }

        /// <summary>
        /// 读档时按显示名重建可放置物，放在正确的父节点和旋转下。
        /// Prefab 优先按显示名从当前可放置物目录查找，找不到时回落到 ObstaclePrefab。
        /// </summary>
        public CharacterObstacle PlaceObstacleForRestore(
            string prefabDisplayName,
            Vector3 worldPosition,
            Quaternion rotation,
            float health)
        {
            ResolveReferences();

            var restorePrefab = ResolveRestorePrefab(prefabDisplayName);
            if (restorePrefab == null)
            {
                Debug.LogWarning(
                    $"[{nameof(CharacterObstaclePlacement)}] No prefab matches '{prefabDisplayName}', obstacle restore skipped.",
                    this);
                return null;
            }

            // Spawns with Instantiate directly, without consulting CanPlace, the distance check or
            // CharacterItemPlacement.
            var instance = Instantiate(restorePrefab.gameObject, worldPosition, rotation, placedObstacleParent);
            var placedWorldObject = instance.GetComponent<PlaceableWorldObject>();
            var obstacle = instance.GetComponent<CharacterObstacle>();
            var occupiesGridCell = placedWorldObject == null || placedWorldObject.OccupiesGridCell;
            var snapsToGrid = placedWorldObject == null || placedWorldObject.SnapToGrid;
            var displayName = placedWorldObject != null ? placedWorldObject.DisplayName : "Obstacle";

            // The coordinate for the name is recomputed from the saved world position, and it is
            // left out when no grid is set.
            if (snapsToGrid && landGrid != null)
            {
                var coordinate = landGrid.WorldToGrid(worldPosition);
                instance.name = $"{displayName} [{coordinate.x},{coordinate.y}]";
            }
            else
            {
                instance.name = displayName;
            }

            var planeSurface = instance.GetComponent<MovementPlaneSurface>();
            if (planeSurface != null && landGrid != null)
            {
                planeSurface.ApplyPlane(landGrid.MovementPlane, false);
            }
            if (occupiesGridCell && instance.GetComponent<LandGridCell>() == null)
            {
                instance.AddComponent<LandGridCell>();
            }
            instance.GetComponent<ObstacleGridVisual>()?.RefreshNow();

            if (obstacle != null)
            {
                obstacle.NotifyNavigationChanged();
                ObstacleGridVisual.RefreshAll();
            }

            // Negative health skips the restore and leaves the spawned value in place.
            if (health >= 0f)
            {
                var instanceHealth = instance.GetComponent<Fenberio.Combat.CharacterHealth>();
                if (instanceHealth != null)
                {
                    instanceHealth.Restore(health);
                }
            }

            // 只有占格的障碍类物件会清除地表细节。
            var clearsTerrainOnPlacement = occupiesGridCell
                && restorePrefab.Kind == PlaceableWorldObjectKind.Obstacle;
            ClearObstacleTerrainDetails(instance.transform.position, clearsTerrainOnPlacement);
            return obstacle;
        }

        private int ClearObstacleTerrainDetails(
            Vector3 worldPosition,
            bool shouldClear)
        {
            if (!shouldClear)
            {
                return 0;
            }

            // Without a grid, a cell size of 1 is used for the clearing area.
            var cellSize = landGrid != null ? landGrid.CellSize : 1f;
            return CharacterTilling.ClearTerrainDetails(worldPosition, cellSize);
        }

        // 旧存档按当前可放置物目录查找；目录里找不到时再回落到旧 ObstaclePrefab。
        private PlaceableWorldObject ResolveRestorePrefab(string displayName)
        {
            // Blank names return null, which makes PlaceObstacleForRestore log a warning and skip.
            if (string.IsNullOrWhiteSpace(displayName))
            {
                return null;
            }

            var catalog = ItemCatalog.LoadDefault();
            var items = catalog != null ? catalog.Items : null;
            // The first catalog item whose prefab display name matches exactly (ordinal,
            // case-sensitive) wins; items without prefabs are skipped.
            for (var i = 0; items != null && i < items.Count; i++)
            {
                var item = items[i];
                var prefab = item != null ? item.PlaceablePrefab : null;
                if (prefab != null && string.Equals(prefab.DisplayName, displayName, System.StringComparison.Ordinal))
                {
                    return prefab;
                }
            }

            // The legacy prefab is accepted only if it carries a PlaceableWorldObject with the
            // same display name.
            var prefabWorldObject = obstaclePrefab != null
                ? obstaclePrefab.GetComponent<PlaceableWorldObject>()
                : null;
            return prefabWorldObject != null
                && string.Equals(prefabWorldObject.DisplayName, displayName, System.StringComparison.Ordinal)
                    ? prefabWorldObject
                    : null;
        }

        private bool TryGetSelectedTool(out ItemDefinition item)
        {
            var stack = inventory != null ? inventory.SelectedStack : null;
            // An empty stack counts as no selection.
            item = stack != null && !stack.IsEmpty ? stack.Item : null;
            return item != null
                && (item.Kind == ItemKind.ObstacleTool || item.Kind == ItemKind.DecorationTool);
        }

        private PlaceableWorldObject ResolveSelectedPlaceablePrefab()
        {
            if (TryGetSelectedTool(out var item) && item.PlaceablePrefab != null)
            {
                return item.PlaceablePrefab;
            }

            // Without a usable selection this returns the legacy prefab's PlaceableWorldObject, so
            // the preview properties still read prefab values while nothing placeable is held.
            return obstaclePrefab != null ? obstaclePrefab.GetComponent<PlaceableWorldObject>() : null;
        }

        private void EnsurePlacement()
        {
            if (placement == null)
            {
                placement = GetComponent<CharacterItemPlacement>();
            }

            if (placement == null)
            {
                placement = gameObject.AddComponent<CharacterItemPlacement>();
            }
        }

        private void ResolveReferences()
        {
            if (inventory == null)
            {
                inventory = GetComponent<CharacterInventory>();
            }

            if (interaction == null)
            {
                interaction = GetComponent<CharacterInteraction>();
            }

            if (placement == null)
            {
                placement = GetComponent<CharacterItemPlacement>();
            }

            if (placementPreview == null)
            {
                placementPreview = GetComponent<CharacterPlacementPreview>();
            }

            // The singleton is looked up only in play mode, so OnValidate in the editor leaves an
            // unassigned landGrid empty.
            if (landGrid == null && Application.isPlaying)
            {
                landGrid = LandGrid.Instance;
            }
        }

        private bool IsWithinPlacementDistance(Vector3 worldPosition)
        {
            // Checks run in order: automatic placement always passes, then a resolved preview
            // target must match, then interaction range applies. If neither component is present,
            // the position is accepted.
            if (automaticPlacementExecution)
            {
                return true;
            }

            if (placementPreview != null && placementPreview.HasResolvedPlacementTarget)
            {
                // 键鼠和手柄都先由预览解析落点；实际生成必须消费同一个世界位置。
                return placementPreview.IsResolvedPlacementTarget(worldPosition);
            }

            if (interaction == null)
            {
                return true;
            }

            return interaction.IsWithinInteractionRangeAt(worldPosition);
        }

        private void EnsureRotationInitialized()
        {
            var worldObject = PlaceablePrefab;
            // The comparison is by reference, so switching to a different prefab, or between a
            // prefab and the legacy fallback, reinitializes the angle.
            if (rotationInitialized && rotationSource == worldObject)
            {
                return;
            }

            rotationInitialized = true;
            rotationSource = worldObject;
            previewRotationDegrees = NormalizeDegrees(
                worldObject != null ? worldObject.DefaultRotationDegrees : defaultRotationDegrees);
        }

        private static float NormalizeDegrees(float degrees)
        {
            // Mathf.Repeat wraps into [0, 360); for example, -90 becomes 270 and 450 becomes 90.
            return Mathf.Repeat(degrees, 360f);
        }
    }
}
