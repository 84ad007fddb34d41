/*
 * Lets a player plant, water, fertilize, graft and harvest on a single field, and keeps that
 * field's stored water and wet look up to date. Each request from the interaction system goes
 * through TryResolveAction. That method picks one action from the actor's selected item and the
 * first tracked plant, and Interact then hands the action off. Water is held as a float. It is
 * forced to full while it rains and there is no drought, and it drops one unit per configured span
 * of game hours through a shared interval clock. Weather and time events keep the clock, the
 * stored value and the sprite or colour in step. At runtime the plot also clears terrain details
 * and paints a tilled layer under itself once.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Fenberio.Audio;
using Fenberio.Core;
using Fenberio.Events;
using Fenberio.Exploration;
using Fenberio.Farming.Grafting;
using Fenberio.Gameplay;
using Fenberio.Inventory;
using Fenberio.Managers;
using Fenberio.Tutorials;
using Fenberio.World;
using UnityEngine;
using UnityEngine.Serialization;

namespace Fenberio.Farming
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Collider2D))]
    public sealed class FarmPlot : MonoBehaviour, IWorldInteractable, IWaterStorage, IGMDebugInfoProvider, IGameTimeCountdownSource, IWorldInteractionPivotIndicator
    {
        /// <summary>
        /// Selects how RefreshWaterVisual shows a wet plot: by tinting the renderer or by swapping
        /// its sprite.
        /// </summary>
        public enum WaterVisualMode
        {
            Color,
            Sprite
        }

        [SerializeField] private Transform plantContainer;
        [SerializeField] private Collider2D plantingArea;
        /// <summary>
        /// Most plants the plot tracks at once. Register and RebuildContents enforce it, and the
        /// Capacity getter still floors it at 1.
        /// </summary>
        [SerializeField, Min(1)] private int capacity = 1;
        /// <summary>
        /// Snapping step in world units that ResolvePlantPosition uses when a plot holds more than
        /// one plant.
        /// </summary>
        [SerializeField, Min(0.05f)] private float gridSize = 0.25f;

        [Header("Terrain Surface")]
        [SerializeField, Tooltip("开垦后绘制到 Terrain 的泥土地表层。")] private TerrainLayer tilledTerrainLayer;
        [SerializeField, Min(0f), Tooltip("有机泥土核心外侧的随机过渡宽度。")] private float terrainTransitionWidth = 0.5f;
        [SerializeField, Min(0.01f), Tooltip("过渡边缘的连续噪声密度。")] private float terrainTransitionNoiseScale = 6f;
        [SerializeField, Range(0f, 1f), Tooltip("0 为规则渐变，1 为最不规则的边缘。")] private float terrainTransitionRandomness = 0.7f;
        [FormerlySerializedAs("enablesNightCombat")]
        [SerializeField, Tooltip("启用后，种在该田地上的植物可以在白天和夜晚持续攻击敌人。")] private bool enablesPlantCombat = true;
        [HideInInspector]
        [SerializeField] private Color wateredColor = new Color(0.55f, 0.72f, 0.82f, 1f);
        [Header("Watering Visual")]
        [SerializeField] private SpriteRenderer plotVisual;
        [SerializeField] private WaterVisualMode waterVisualMode;
        [SerializeField] private Color[] waterLevelColors =
        {
            new Color(0.76f, 0.82f, 0.78f, 1f),
            new Color(0.65f, 0.77f, 0.80f, 1f),
            new Color(0.55f, 0.72f, 0.82f, 1f)
        };
        [SerializeField] private Sprite[] waterLevelSprites = new Sprite[3];
        /// <summary>
        /// Upper bound on stored water. AddWater, SetWaterAmount and the rain rule all clamp or
        /// fill to it.
        /// </summary>
        [SerializeField, Min(1)] private int maxStoredWater = 3;
        /// <summary>
        /// Raw stored amount. During rain without drought, CurrentWater reports the maximum
        /// whatever this holds.
        /// </summary>
        [SerializeField, Min(0f)] private float storedWater;
        [SerializeField, Min(0.01f), InspectorName("每份水流失所需游戏小时"), Tooltip("每经过该游戏时长，田地流失 1 份水。")] private float waterLossHoursPerUnit = 12f;

        [Header("Interaction Durations")]
        [SerializeField, Min(0f)] private float plantingDuration = 1.2f;
        [SerializeField, Min(0f)] private float wateringDuration = 0.8f;
        [SerializeField, Min(0f)] private float fertilizingDuration = 0.9f;
        [SerializeField, Min(0f), Tooltip("打开嫁接界面前的交互时间；实际嫁接在界面确认后完成。")] private float graftingDuration = 0.65f;
        [SerializeField, Min(0f)] private float harvestingDuration = 1f;

        [Header("Audio")]
        [SerializeField] private SoundCue wateredSound = new SoundCue();
        [SerializeField] private SoundCue waterConsumedSound = new SoundCue();

        [Header("Debug")]
        [SerializeField] private FeatureDebugSettings debug = new FeatureDebugSettings();

        /// <summary>
        /// Tracked plants in registration order; index 0 is the one all plot actions target. It can
        /// briefly hold destroyed entries until RemoveMissingPlants purges them.
        /// </summary>
        private readonly List<PlantInstance> plants = new List<PlantInstance>();

        /// <summary>
        /// Dry baseline colour and sprite, read once from the renderer as it was authored, so that
        /// wet visuals can always be reverted.
        /// </summary>
        private Color dryColor = Color.white;
        private Sprite drySprite;
        private bool visualBaselineCaptured;
        /// <summary>
        /// Tracks game time toward the next unit of water loss. It is reset whenever water rises or
        /// the weather changes.
        /// </summary>
        private GameTimeIntervalClock waterLossClock;
        /// <summary>
        /// These two flags make each terrain step, clearing details and painting, succeed at most
        /// once per plot instance.
        /// </summary>
        private bool terrainDetailsCleared;
        private bool terrainSurfacePainted;
        /// <summary>
        /// Watered fires only from AddWater when feedback is requested. WaterStorageIncreased fires
        /// on any accepted increase through AddWater. SetWater and FillToCapacity raise neither.
        /// </summary>
        public event Action<FarmPlot> Watered;
        public event Action<FarmPlot> WaterStorageIncreased;

        public Transform PlantContainer => plantContainer != null ? plantContainer : transform;
        public int Capacity => Mathf.Max(1, capacity);
        public int PlantCount
        {
            get
            {
                RemoveMissingPlants();
                return plants.Count;
            }
        }
        /// <summary>
        /// PlantCount purges destroyed plants first, so a slot freed by a destroyed plant counts as
        /// space again.
        /// </summary>
        public bool HasSpace => PlantCount < Capacity;
        public bool EnablesPlantCombat => enablesPlantCombat;
        public TerrainLayer TilledTerrainLayer => tilledTerrainLayer;
        public float TerrainTransitionWidth => Mathf.Max(0f, terrainTransitionWidth);
        public float TerrainTransitionNoiseScale => Mathf.Max(0.01f, terrainTransitionNoiseScale);
        public float TerrainTransitionRandomness => Mathf.Clamp01(terrainTransitionRandomness);
        public float StoredWater => CurrentWater;
        public int MaxStoredWater => Mathf.Max(1, maxStoredWater);
        public int WaterCapacity => MaxStoredWater;
        public float PlantingDuration => Mathf.Max(0f, plantingDuration);
        public float WateringDuration => Mathf.Max(0f, wateringDuration);
        /// <summary>
        /// Rain without drought reports a full plot no matter what storedWater holds. Otherwise the
        /// raw value is clamped. Example: max 3, storedWater 2.5, dry weather gives 2.5.
        /// </summary>
        public float CurrentWater => RainWeatherController.IsRaining && !DroughtWeatherController.IsDroughtActive
            ? MaxStoredWater
            : Mathf.Clamp(storedWater, 0f, MaxStoredWater);
        /// <summary>
        /// The integer view rounds up, so 2.5 stored is reported as 3 and any nonzero trace counts
        /// as one unit.
        /// </summary>
        int IWaterStorage.CurrentWater => Mathf.CeilToInt(CurrentWater);
        /// <summary>
        /// Epsilon keeps float drift from blocking refills. With max 3, a value of 2.99995 already
        /// counts as full.
        /// </summary>
        public bool CanReceiveWater => CurrentWater < MaxStoredWater - 0.0001f;
        public Transform InteractionTransform => transform;

        public int GMDebugPriority => 150;
        public string GMDebugTitle => name + " (Field)";
        /// <summary>
        /// Returns the live internal list after purging destroyed entries, not a copy.
        /// </summary>
        public IReadOnlyList<PlantInstance> Plants
        {
            get
            {
                RemoveMissingPlants();
                return plants;
            }
        }

        /// <summary>
        /// Both helpers return an empty label or zero duration when no action currently applies to
        /// the actor.
        /// </summary>
        public string GetInteractionLabel(GameObject actor)
        {
            return TryResolveAction(actor, out PlotAction _, out string label, out _) ? label : string.Empty;
        }

        public float GetInteractionDuration(GameObject actor)
        {
            return TryResolveAction(actor, out PlotAction _, out _, out float duration) ? duration : 0f;
        }

        public bool CanInteract(GameObject actor)
        {
            return actor != null && TryResolveAction(actor, out _, out _, out _);
        }

        /// <summary>
        /// The plant is returned even when the result is false. True only when harvest is the
        /// action TryResolveAction would pick for this actor right now.
        /// </summary>
        public bool TryGetHarvestInteractionPlant(GameObject actor, out PlantInstance plant)
        {
            plant = GetPrimaryPlant();
            return actor != null
                && plant != null
                && TryResolveAction(actor, out PlotAction action, out _, out _)
                && action == PlotAction.Harvest;
        }

        /// <summary>
        /// Resolves the action again so the dispatch matches what the label showed. Each branch
        /// then delegates to the actor's components or to the primary plant, and returns false if
        /// the needed component is missing.
        /// </summary>
        public bool Interact(GameObject actor)
        {
            if (!CanInteract(actor) || !TryResolveAction(actor, out PlotAction action, out _, out _))
            {
                return false;
            }

            CharacterInventory inventory = actor.GetComponent<CharacterInventory>();
            CharacterPlanting planting = actor.GetComponent<CharacterPlanting>();
            PlantInstance plant = GetPrimaryPlant();
            switch (action)
            {
                case PlotAction.Plant:
                    return planting != null && planting.TryPlant(this);
                case PlotAction.Water:
                    return TryWater(inventory);
                case PlotAction.Fertilize:
                    return plant != null && plant.TryFertilizeFromHeldItem(inventory);
                case PlotAction.Graft:
                    // This only starts the grafting flow; its result is whatever Begin returns.
                    return plant != null && PlantGraftingService.Begin(plant, actor);
                case PlotAction.Harvest:
                    return plant != null && plant.Harvest(inventory);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Order matters here. References must resolve before the baseline can be read from
        /// plotVisual, and the baseline must be captured before the first refresh overwrites the
        /// renderer. RebuildContents relies on PlantContainer resolving.
        /// </summary>
        private void Awake()
        {
            ResolveReferences();
            CaptureVisualBaseline();
            RebuildContents();
            EnsureRainState();
            RefreshWaterVisual();
        }

        /// <summary>
        /// First attempt at terrain work, made after every object's Awake has run. Later calls to
        /// PrepareTerrainSurface retry any step that has not yet succeeded.
        /// </summary>
        private void Start()
        {
            PrepareTerrainSurface();
        }

        /// <summary>
        /// Subscriptions here are matched one-for-one in OnDisable. EnsureRainState fills the plot
        /// if rain began while it was disabled. The clock is reset only when uninitialized, so
        /// re-enabling keeps a countdown already under way.
        /// </summary>
        private void OnEnable()
        {
            WorldInteractionRegistry.Register(this);
            TimeController.OnAbsoluteTimeChanged += HandleAbsoluteTimeChanged;
            RainWeatherController.RainStateChanged += HandleRainStateChanged;
            DroughtWeatherController.DroughtStateChanged += HandleWeatherStateChanged;
            EnsureRainState();
            // ResetWaterLossClock does nothing while TimeController.Instance is null, so the clock
            // can stay uninitialized until a later reset.
            if (!waterLossClock.IsInitialized)
            {
                ResetWaterLossClock();
            }
        }

        private void OnDisable()
        {
            WorldInteractionRegistry.Unregister(this);
            TimeController.OnAbsoluteTimeChanged -= HandleAbsoluteTimeChanged;
            RainWeatherController.RainStateChanged -= HandleRainStateChanged;
            DroughtWeatherController.DroughtStateChanged -= HandleWeatherStateChanged;
        }

        /// <summary>
        /// Applies in the editor the same floors and clamps the getters apply, so serialized values
        /// stay in range. The visual refresh runs only in play mode once a dry baseline exists.
        /// </summary>
        private void OnValidate()
        {
            ResolveReferences();
            capacity = Mathf.Max(1, capacity);
            gridSize = Mathf.Max(0.05f, gridSize);
            terrainTransitionWidth = Mathf.Max(0f, terrainTransitionWidth);
            terrainTransitionNoiseScale = Mathf.Max(0.01f, terrainTransitionNoiseScale);
            terrainTransitionRandomness = Mathf.Clamp01(terrainTransitionRandomness);
            maxStoredWater = Mathf.Max(1, maxStoredWater);
            storedWater = Mathf.Clamp(storedWater, 0f, maxStoredWater);
            waterLossHoursPerUnit = Mathf.Max(0.01f, waterLossHoursPerUnit);
            if (Application.isPlaying && visualBaselineCaptured)
            {
                RefreshWaterVisual();
            }
        }

        /// <summary>
        /// Paints this tile's surface on the original terrain.
        /// </summary>
        public bool PaintTerrainSurface()
        {
            // Runs only in play mode and only until one paint has changed at least one tile.
            if (!Application.isPlaying || terrainSurfacePainted)
            {
                return false;
            }

            // Uses the configured tilled layer when there is one. Otherwise it looks up, at the
            // plot's position, the layer with the given fixed name. The painted footprint is one
            // unit square, widened by the transition settings.
            int changedTiles = TerrainFieldTexturePainter.Paint(
                tilledTerrainLayer != null
                    ? tilledTerrainLayer
                    : TerrainFieldTexturePainter.FindLayerAt(
                        transform.position,
                        "layer_MudMud_Normal2e716cd1dfbd9e5a"),
                transform.position,
                Vector2.one,
                terrainTransitionWidth,
                terrainTransitionNoiseScale,
                terrainTransitionRandomness);
            // The flag is set only if tiles actually changed, so a paint that touched nothing is
            // retried on the next call.
            terrainSurfacePainted = changedTiles > 0;
            return terrainSurfacePainted;
        }

        /// <summary>
        /// Runtime-only terrain detail cleanup and painting step.
        /// </summary>
        public bool PrepareTerrainSurface()
        {
            // Convenience overload that discards both the cleared-layer count and the paint
            // result.
            return PrepareTerrainSurface(out _, out _);
        }

        public bool PrepareTerrainSurface(out int clearedDetailLayerCount, out bool paintedTerrainSurface)
        {
            clearedDetailLayerCount = 0;
            paintedTerrainSurface = false;

            if (!Application.isPlaying)
            {
                return false;
            }

            // Details are cleared within a radius of 1 around the plot. When nothing was cleared
            // the flag stays false, and the next call tries again.
            if (!terrainDetailsCleared)
            {
                clearedDetailLayerCount = CharacterTilling.ClearTerrainDetails(transform.position, 1f);
                terrainDetailsCleared = clearedDetailLayerCount > 0;
            }

            paintedTerrainSurface = PaintTerrainSurface();

            // True when either step changed something during this call; false when both had
            // already succeeded before.
            return clearedDetailLayerCount > 0 || paintedTerrainSurface;
        }

        public bool TryWater(CharacterInventory inventory)
        {
            // Default path: the selected slot's water item, with the passive watering effect
            // applied.
            return TryWater(inventory, applyPassiveWatering: true);
        }

        /// <summary>
        /// Consumes one selected-slot water item. Passive watering is applied only when requested.
        /// </summary>
        public bool TryWater(CharacterInventory inventory, bool applyPassiveWatering)
        {
            // Checks the selected slot only. A water item held in any other slot is ignored on
            // this path.
            if (!CanReceiveWater || inventory == null)
            {
                return false;
            }

            ItemStack selectedStack = inventory.SelectedStack;
            if (selectedStack == null || selectedStack.IsEmpty || selectedStack.Item.Kind != ItemKind.Water)
            {
                return false;
            }

            return TryWater(inventory, selectedStack.Item, applyPassiveWatering);
        }

        /// <summary>
        /// Consumes the supplied water item without changing or checking the selected hotbar slot.
        /// </summary>
        public bool TryWater(CharacterInventory inventory, ItemDefinition waterItem, bool applyPassiveWatering)
        {
            // The Count check rejects items the inventory does not hold before TryRemove is
            // attempted.
            if (!CanReceiveWater || inventory == null || waterItem == null || waterItem.Kind != ItemKind.Water || inventory.Count(waterItem) <= 0)
            {
                return false;
            }

            // One item is removed before water is added. A failed removal leaves the plot
            // unchanged.
            if (!inventory.TryRemove(waterItem, 1))
            {
                return false;
            }

            // AddWaterDrop asks for a full fill, so one item tops the plot up from any level.
            bool watered = AddWaterDrop(true, true) > 0.0001f;

            if (watered)
            {
                CharacterToolEquipment toolEquipment = inventory.GetComponent<CharacterToolEquipment>();
                toolEquipment?.NotifyPlotWatered(this);
                // The passive effect runs only after this plot actually took water, and only when
                // the caller asks for it.
                if (applyPassiveWatering)
                {
                    PassiveWateringEffect.ApplyFromInventory(inventory, this, waterItem, toolEquipment);
                }
            }

            return watered;
        }

        /// <summary>
        /// Requests MaxStoredWater, which AddWater clamps. Example: max 3, stored 1, the request of
        /// 3 leaves 3, and 2 is returned.
        /// </summary>
        public float AddWaterDrop(bool emitFeedback = true, bool playSound = true)
        {
            return AddWater(MaxStoredWater, emitFeedback, playSound);
        }

        /// <summary>
        /// Integer entry point; true when any water was accepted.
        /// </summary>
        public bool TryAddWater(int amount)
        {
            return AddWater(amount, true, true) > 0.0001f;
        }

        /// <summary>
        /// Adds water and returns the accepted amount.
        /// </summary>
        public float AddWater(float amount, bool emitFeedback = true, bool playSound = true)
        {
            // Negative requests become 0, and a full plot accepts nothing, so neither changes
            // state nor raises events.
            float requested = Mathf.Max(0f, amount);
            if (requested <= 0.0001f || !CanReceiveWater)
            {
                return 0f;
            }

            // The accepted amount is measured after SetWaterAmount clamps. Example: stored 2.5,
            // max 3, request 1 gives 0.5.
            float before = CurrentWater;
            SetWaterAmount(CurrentWater + requested);
            float restored = Mathf.Max(0f, CurrentWater - before);
            if (restored <= 0.0001f)
            {
                return 0f;
            }

            WaterStorageIncreased?.Invoke(this);

            if (emitFeedback)
            {
                // When the configured cue does not play, the general water sound is used instead.
                if (playSound && !SoundManager.TryPlaySfx(wateredSound))
                {
                    GameplayAudioRouter.TryPlayWater();
                }
                debug.Log(this, "FarmPlot", $"Water added {restored:0.###}; storage {storedWater:0.###}/{MaxStoredWater}.");
                Watered?.Invoke(this);
                TutorialDialogueTargetEventBus.Report(TutorialDialogueTargetType.WaterPlot, transform, null);
            }

            return restored;
        }

        /// <summary>
        /// A single-plant plot always puts its plant at the container. Otherwise the point is
        /// snapped to the grid and clamped to the plot's bounds in the active plane. Example: grid
        /// 0.25, x 1.37 gives 1.37 / 0.25 = 5.48, which rounds to 5, so x becomes 1.25 before
        /// clamping.
        /// </summary>
        public Vector3 ResolvePlantPosition(Vector3 worldPoint)
        {
            ResolveReferences();
            if (Capacity == 1)
            {
                return PlantContainer.position;
            }

            ExplorationMovementPlane plane = ResolveMovementPlane();
            // On the XZ plane the sprite bounds define the area. Otherwise the planting collider
            // does, and failing that a unit box at the plot.
            Bounds bounds = plane == ExplorationMovementPlane.WorldXZ && plotVisual != null
                ? plotVisual.bounds
                : plantingArea != null ? plantingArea.bounds : new Bounds(transform.position, Vector3.one);
            float resolvedGridSize = Mathf.Max(0.05f, gridSize);
            float x = Mathf.Clamp(Mathf.Round(worldPoint.x / resolvedGridSize) * resolvedGridSize, bounds.min.x, bounds.max.x);
            float depth = plane == ExplorationMovementPlane.WorldXZ ? worldPoint.z : worldPoint.y;
            float minimumDepth = plane == ExplorationMovementPlane.WorldXZ ? bounds.min.z : bounds.min.y;
            float maximumDepth = plane == ExplorationMovementPlane.WorldXZ ? bounds.max.z : bounds.max.y;
            depth = Mathf.Clamp(Mathf.Round(depth / resolvedGridSize) * resolvedGridSize, minimumDepth, maximumDepth);
            // The height off the plane is taken from the plant container, so snapped points sit on
            // the same level as the container.
            return MovementPlaneUtility.PlanarToWorld(new Vector2(x, depth), MovementPlaneUtility.GetPlaneCoordinate(PlantContainer.position, plane), plane);
        }

        public bool CanPlantAt(Vector3 worldPoint)
        {
            return HasSpace && ContainsWorldPoint(worldPoint);
        }

        /// <summary>
        /// On the XZ plane the test uses the sprite bounds in x and z. Otherwise it uses the
        /// collider. With neither present, every point is accepted.
        /// </summary>
        public bool ContainsWorldPoint(Vector3 worldPoint)
        {
            ResolveReferences();
            if (ResolveMovementPlane() == ExplorationMovementPlane.WorldXZ && plotVisual != null)
            {
                Bounds bounds = plotVisual.bounds;
                return worldPoint.x >= bounds.min.x && worldPoint.x <= bounds.max.x
                    && worldPoint.z >= bounds.min.z && worldPoint.z <= bounds.max.z;
            }
            return plantingArea == null || plantingArea.OverlapPoint(worldPoint);
        }

        /// <summary>
        /// A MovementPlaneSurface on this object overrides the globally active plane.
        /// </summary>
        private ExplorationMovementPlane ResolveMovementPlane()
        {
            MovementPlaneSurface surface = GetComponent<MovementPlaneSurface>();
            return surface != null ? surface.ConfiguredPlane : MovementPlaneUtility.ActivePlane;
        }

        /// <summary>
        /// Re-registering a tracked plant only re-attaches it and returns true, skipping the
        /// capacity check and the visual refresh. A new plant is rejected when the plot is at
        /// capacity.
        /// </summary>
        public bool Register(PlantInstance plant)
        {
            if (plant == null)
            {
                return false;
            }

            RemoveMissingPlants();
            if (plants.Contains(plant))
            {
                plant.AttachToPlot(this);
                return true;
            }
            if (plants.Count >= Capacity)
            {
                return false;
            }

            plants.Add(plant);
            plant.AttachToPlot(this);
            RefreshWaterVisual();
            debug.Log(this, "FarmPlot", $"Registered {plant.name}; capacity {plants.Count}/{Capacity}.");
            return true;
        }

        /// <summary>
        /// Spawns under the container at the snapped container position, so multi-plant plots place
        /// it at the container's nearest grid point. A spawn that cannot be registered is
        /// destroyed, Destroy in play mode and DestroyImmediate in the editor, and plant is reset
        /// to null.
        /// </summary>
        public bool TryCreatePlant(PlantDefinition definition, PlantStage initialStage, out PlantInstance plant)
        {
            plant = null;
            if (definition == null || definition.PlantPrefab == null || !HasSpace)
            {
                return false;
            }

            Vector3 position = ResolvePlantPosition(PlantContainer.position);
            plant = Instantiate(definition.PlantPrefab, position, Quaternion.identity, PlantContainer);
            plant.name = definition.DisplayName;
            plant.Initialize(definition, inventory: null, material: null, owningPlot: this, initialStage: initialStage);
            if (Register(plant))
            {
                return true;
            }

            if (Application.isPlaying)
            {
                Destroy(plant.gameObject);
            }
            else
            {
                DestroyImmediate(plant.gameObject);
            }
            plant = null;
            return false;
        }

        /// <summary>
        /// The plant is detached only if it still points at this plot, so a plant already moved to
        /// another plot keeps that link.
        /// </summary>
        public void Unregister(PlantInstance plant)
        {
            if (plant != null)
            {
                plants.Remove(plant);
            }
            if (plant != null && plant.FarmPlot == this)
            {
                plant.AttachToPlot(null);
            }
            RefreshWaterVisual();
            if (plant != null)
            {
                debug.Log(this, "FarmPlot", $"Unregistered {plant.name}.");
            }
        }

        /// <summary>
        /// The look is binary: any water above the epsilon uses the last configured wet level, and
        /// none uses the dry baseline. Each mode also resets the other property to its dry value,
        /// so switching modes leaves no stale tint or sprite.
        /// </summary>
        public void RefreshWaterVisual()
        {
            ResolveReferences();
            if (plotVisual == null)
            {
                return;
            }

            CaptureVisualBaseline();

            bool wet = CurrentWater > 0.0001f;
            if (waterVisualMode == WaterVisualMode.Sprite)
            {
                plotVisual.color = dryColor;
                plotVisual.sprite = wet ? GetWetSprite() : drySprite;
            }
            else
            {
                plotVisual.sprite = drySprite;
                plotVisual.color = wet ? GetWetColor() : dryColor;
            }
        }

        /// <summary>
        /// Runs once. Capturing after a wet refresh would store the wet look as the dry baseline.
        /// </summary>
        private void CaptureVisualBaseline()
        {
            if (visualBaselineCaptured || plotVisual == null)
            {
                return;
            }

            dryColor = plotVisual.color;
            drySprite = plotVisual.sprite;
            visualBaselineCaptured = true;
        }

        /// <summary>
        /// Uses the last entry of waterLevelColors, the wettest level, and falls back to the hidden
        /// wateredColor.
        /// </summary>
        private Color GetWetColor()
        {
            if (waterLevelColors != null && waterLevelColors.Length > 0)
            {
                return waterLevelColors[waterLevelColors.Length - 1];
            }
            return wateredColor;
        }

        /// <summary>
        /// Walks backward to the last assigned sprite, so unassigned top levels are skipped. With
        /// none assigned, the dry sprite is used.
        /// </summary>
        private Sprite GetWetSprite()
        {
            if (waterLevelSprites == null || waterLevelSprites.Length == 0)
            {
                return drySprite;
            }

            for (var spriteIndex = waterLevelSprites.Length - 1; spriteIndex >= 0; spriteIndex--)
            {
                var sprite = waterLevelSprites[spriteIndex];
                if (sprite != null)
                {
                    return sprite;
                }
            }
            return drySprite;
        }

        /// <summary>
        /// Runs on each absolute time change and consumes whole loss intervals. Example: 2 units
        /// elapse with 1.5 stored, so 1.5 is lost and storage ends at 0.
        /// </summary>
        private void HandleAbsoluteTimeChanged(double absoluteHours)
        {
            int elapsedUnits = waterLossClock.ConsumeElapsed(absoluteHours, waterLossHoursPerUnit);
            if (elapsedUnits <= 0)
            {
                return;
            }

            // Elapsed intervals are consumed even while rain keeps the plot full, so no loss piles
            // up and applies once the rain stops.
            if (RainWeatherController.IsRaining && !DroughtWeatherController.IsDroughtActive)
            {
                EnsureRainState();
                return;
            }

            if (storedWater <= 0f)
            {
                return;
            }

            // Raw storedWater is reduced directly. SetWaterAmount is bypassed, so the clock keeps
            // its current timing rather than restarting.
            float lostWater = Mathf.Min(elapsedUnits, storedWater);
            storedWater -= lostWater;
            _ = SoundManager.TryPlaySfx(waterConsumedSound);
            debug.Log(this, "FarmPlot", $"Game time consumed {lostWater} water; storage {storedWater}/{MaxStoredWater}.");
            RefreshWaterVisual();
        }

        public void SetWater(float amount)
        {
            SetWaterAmount(amount);
        }

        /// <summary>
        /// The integer interface setter forwards to the float version.
        /// </summary>
        void IWaterStorage.SetWater(int amount)
        {
            SetWater(amount);
        }

        /// <summary>
        /// While it rains without drought, any requested amount, even zero, stores the maximum. A
        /// rise restarts the loss countdown, while a fall keeps it. The visual refreshes only on a
        /// real change.
        /// </summary>
        private void SetWaterAmount(float amount)
        {
            float before = CurrentWater;
            storedWater = RainWeatherController.IsRaining && !DroughtWeatherController.IsDroughtActive
                ? MaxStoredWater
                : Mathf.Clamp(amount, 0f, MaxStoredWater);
            if (CurrentWater > before)
            {
                ResetWaterLossClock();
            }

            if (Mathf.Abs(before - CurrentWater) > 0.0001f)
            {
                RefreshWaterVisual();
            }
        }

        /// <summary>
        /// Ignores weather and writes storedWater directly. The clock resets and the visual
        /// refreshes only when the stored value was below the maximum.
        /// </summary>
        public bool FillToCapacity()
        {
            bool changed = storedWater < MaxStoredWater;
            storedWater = MaxStoredWater;
            if (changed)
            {
                ResetWaterLossClock();
            }
            if (changed)
            {
                RefreshWaterVisual();
            }
            return changed;
        }

        /// <summary>
        /// The taken amount is capped by the current water, and the reported integer rounds up.
        /// Example: request 2 with 1.5 stored takes 1.5 and reports 2. During rain without drought
        /// the plot stays full, so taking water costs nothing.
        /// </summary>
        public bool TryTake(int requestedAmount, out int takenAmount)
        {
            float taken = Mathf.Min(Mathf.Max(0, requestedAmount), CurrentWater);
            takenAmount = Mathf.CeilToInt(taken);
            if (taken <= 0.0001f)
            {
                return false;
            }

            if (!RainWeatherController.IsRaining || DroughtWeatherController.IsDroughtActive)
            {
                SetWaterAmount(CurrentWater - taken);
            }
            else
            {
                EnsureRainState();
            }
            return true;
        }

        /// <summary>
        /// Any rain change restarts the loss countdown. Because rain filled storedWater, a plot
        /// starts losing water from full once rain stops.
        /// </summary>
        private void HandleRainStateChanged(bool raining)
        {
            if (raining)
            {
                EnsureRainState();
            }
            ResetWaterLossClock();
            RefreshWaterVisual();
        }

        /// <summary>
        /// A drought change can switch the rain override on or off, so fill, clock and visual are
        /// refreshed together.
        /// </summary>
        private void HandleWeatherStateChanged(bool active)
        {
            EnsureRainState();
            ResetWaterLossClock();
            RefreshWaterVisual();
        }

        /// <summary>
        /// Skipped when no time controller exists yet. The clock then keeps its previous state.
        /// </summary>
        private void ResetWaterLossClock()
        {
            if (TimeController.Instance == null)
            {
                return;
            }

            waterLossClock.Reset(TimeController.Instance.AbsoluteHours, waterLossHoursPerUnit);
        }

        /// <summary>
        /// Adds one entry. Rain, an empty plot or a missing time controller each give a status text
        /// with -1 hours. Otherwise the entry carries the hours left until the next unit is lost.
        /// </summary>
        public void CollectGameTimeCountdowns(List<GameTimeCountdownInfo> results)
        {
            if (results == null)
            {
                return;
            }

            if (RainWeatherController.IsRaining && !DroughtWeatherController.IsDroughtActive)
            {
                results.Add(new GameTimeCountdownInfo("水分", -1d, "下雨中，水量保持满"));
                return;
            }

            if (CurrentWater <= 0f)
            {
                results.Add(new GameTimeCountdownInfo("水分", -1d, "水量已空"));
                return;
            }

            TimeController timeController = TimeController.Instance;
            if (timeController == null)
            {
                results.Add(new GameTimeCountdownInfo("水分", -1d, "时间系统未就绪"));
                return;
            }

            results.Add(new GameTimeCountdownInfo(
                "水分 -1",
                waterLossClock.GetRemainingHours(timeController.AbsoluteHours, waterLossHoursPerUnit),
                null));
        }

        /// <summary>
        /// Fills storedWater only when it rains, there is no drought and the plot is below full, so
        /// repeated calls cost nothing.
        /// </summary>
        private void EnsureRainState()
        {
            if (!RainWeatherController.IsRaining
                || DroughtWeatherController.IsDroughtActive
                || storedWater >= MaxStoredWater)
            {
                return;
            }

            storedWater = MaxStoredWater;
            RefreshWaterVisual();
            debug?.Log(this, "FarmPlot", $"Rain keeps field storage full at {storedWater}/{MaxStoredWater}.");
        }

        /// <summary>
        /// Fills only references left unassigned. The container falls back to a child named Plants,
        /// and then to the plot itself.
        /// </summary>
        private void ResolveReferences()
        {
            if (plantingArea == null)
            {
                plantingArea = GetComponent<Collider2D>();
            }
            if (plotVisual == null)
            {
                plotVisual = GetComponent<SpriteRenderer>();
            }
            if (plantContainer == null)
            {
                Transform existing = transform.Find("Plants");
                plantContainer = existing != null ? existing : transform;
            }
        }

        /// <summary>
        /// Writes plant count, water, the time to the next loss when there is water and a clock
        /// source, grid size and combat flag.
        /// </summary>
        public void AppendGMDebugInfo(StringBuilder builder)
        {
            builder.AppendLine("[Field]");
            builder.Append("Plants: ").Append(PlantCount).Append(" / ").AppendLine(Capacity.ToString());
            builder.Append("Water: ").Append(StoredWater.ToString("0.##")).Append(" / ").AppendLine(MaxStoredWater.ToString());
            if (CurrentWater > 0f && TimeController.Instance != null)
            {
                builder.Append("Next water loss: ")
                    .Append(waterLossClock.GetRemainingHours(TimeController.Instance.AbsoluteHours, waterLossHoursPerUnit).ToString("F2"))
                    .AppendLine(" game hours");
            }
            builder.Append("Grid size: ").AppendLine(gridSize.ToString("F2"));
            builder.Append("Plant combat: ").AppendLine(enablesPlantCombat ? "enabled" : "disabled");
        }

        /// <summary>
        /// Awake-time scan of the container, including inactive children. It stops at capacity, so
        /// extra child plants are not tracked. It does not call AttachToPlot.
        /// </summary>
        private void RebuildContents()
        {
            plants.Clear();
            var existingPlants = PlantContainer.GetComponentsInChildren<PlantInstance>(true);
            for (int plantIndex = 0; plantIndex < existingPlants.Length && plants.Count < Capacity; plantIndex++)
            {
                var plant = existingPlants[plantIndex];
                if (plant != null && !plants.Contains(plant))
                {
                    plants.Add(plant);
                }
            }
        }

        /// <summary>
        /// Unity's null check also catches destroyed objects. Iterating backward keeps RemoveAt
        /// from skipping entries.
        /// </summary>
        private void RemoveMissingPlants()
        {
            for (int index = plants.Count - 1; index >= 0; index--)
            {
                if (plants[index] == null)
                {
                    plants.RemoveAt(index);
                }
            }
        }

        /// <summary>
        /// Held-item actions take precedence in this order of cases: seed, water, fertilizer,
        /// grafting tool. Resource and tool items, and any item whose action is not possible, fall
        /// through to harvesting a mature primary plant. Example: holding water over a full plot
        /// with a mature plant resolves to Harvest.
        /// </summary>
        private bool TryResolveAction(GameObject actor, out PlotAction action, out string label, out float duration)
        {
            action = PlotAction.None;
            label = string.Empty;
            duration = 0f;
            CharacterInventory inventory = actor != null ? actor.GetComponent<CharacterInventory>() : null;
            CharacterPlanting planting = actor != null ? actor.GetComponent<CharacterPlanting>() : null;
            var selectedStack = inventory != null ? inventory.SelectedStack : null;
            var plant = GetPrimaryPlant();

            if (selectedStack != null && !selectedStack.IsEmpty)
            {
                switch (selectedStack.Item.Kind)
                {
                    case ItemKind.Resource:
                        break;
                    case ItemKind.Tool:
                        break;
                    case ItemKind.Seed:
                        if (HasSpace && planting != null && planting.CanPlant(this, selectedStack.Item))
                        {
                            action = PlotAction.Plant;
                            label = $"种植 {selectedStack.Item.DisplayName}";
                            duration = plantingDuration;
                            return true;
                        }
                        break;
                    case ItemKind.Water:
                        if (CanReceiveWater)
                        {
                            action = PlotAction.Water;
                            label = "给田地浇水";
                            duration = wateringDuration;
                            return true;
                        }
                        break;
                    case ItemKind.Fertilizer:
                        if (plant != null && plant.CanReceiveFertilizer)
                        {
                            action = PlotAction.Fertilize;
                            label = $"给 {plant.Definition.DisplayName} 施肥";
                            duration = fertilizingDuration;
                            return true;
                        }
                        break;
                    case ItemKind.GraftingTool:
                        if (plant != null && PlantGraftingService.CanBegin(plant, actor, out _))
                        {
                            action = PlotAction.Graft;
                            label = $"嫁接 {plant.Definition.DisplayName}";
                            duration = graftingDuration;
                            return true;
                        }
                        break;
                }
            }

            // With no mature primary plant and no applicable held-item action, nothing is offered.
            if (plant == null || !plant.IsMature)
            {
                return false;
            }

            action = PlotAction.Harvest;
            label = $"收获 {plant.Definition.DisplayName}";
            duration = harvestingDuration;
            return true;
        }

        /// <summary>
        /// Every plot action targets only the first tracked plant, even on plots that hold several.
        /// </summary>
        private PlantInstance GetPrimaryPlant()
        {
            RemoveMissingPlants();
            return plants.Count > 0 ? plants[0] : null;
        }

        /// <summary>
        /// The unselected gizmo draws only when the debug settings allow it. The selected gizmo
        /// also draws when no debug settings exist.
        /// </summary>
        private void OnDrawGizmos()
        {
            if (debug != null && debug.ShouldDraw(false))
            {
                DrawDebugGizmos();
            }
        }

        private void OnDrawGizmosSelected()
        {
            if (debug == null || debug.ShouldDraw(true))
            {
                DrawDebugGizmos();
            }
        }

        /// <summary>
        /// Uses the same bounds choice as ResolvePlantPosition, and flattens the box along the axis
        /// normal to the movement plane.
        /// </summary>
        private void DrawDebugGizmos()
        {
            Gizmos.color = new Color(0.4f, 0.85f, 0.25f, 0.75f);
            ExplorationMovementPlane plane = ResolveMovementPlane();
            Bounds bounds = plane == ExplorationMovementPlane.WorldXZ && plotVisual != null
                ? plotVisual.bounds
                : plantingArea != null ? plantingArea.bounds : new Bounds(transform.position, Vector3.one);
            Vector3 size = bounds.size;
            if (plane == ExplorationMovementPlane.WorldXZ)
            {
                size.y = 0.02f;
            }
            else
            {
                size.z = 0.02f;
            }
            Gizmos.DrawWireCube(bounds.center, size);
        }

        /// <summary>
        /// Result of TryResolveAction; None means no interaction is offered.
        /// </summary>
        private enum PlotAction
        {
            None,
            Plant,
            Water,
            Fertilize,
            Graft,
            Harvest
        }
    }
}
