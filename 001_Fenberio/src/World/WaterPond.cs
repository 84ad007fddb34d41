/*
 * Runs a grid-shaped drinking pond whose list of occupied cell offsets drives storage capacity,
 * child collider markers, the planar navigation obstacle and the layout of rain surface effects.
 * Water is held in a sibling WaterContainer. Gathering, direct transfers into an inventory or
 * watering can, natural game-time refill and rain filling all change that container. Its change
 * event is re-raised here together with a fractional visible level that includes progress through
 * the current refill cycle. Expansion and save restoration change the offset list first, then
 * rebuild capacity, markers, the shape visual, the navigation collider and the rain effects. While
 * enabled, each instance sits in a static active list and listens to static time and rain events,
 * and OnDisable undoes both.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using Fenberio.Audio;
using Fenberio.Core;
using Fenberio.Events;
using Fenberio.Exploration;
using Fenberio.Farming;
using Fenberio.Gameplay;
using Fenberio.Inventory;
using Fenberio.Managers;
using UnityEngine;
using UnityEngine.Serialization;

namespace Fenberio.World
{
    /// <summary>
    /// A bounded drinking-water source already integrated with the player interaction registry,
    /// GatherableObject hotbar drop, global SoundManager, and the lightweight GM debug overlay.
    ///
    /// The authorable pond is represented by a compact grid mask. Its root component is
    /// always cell zero, so the single-cell vault, water-container, and scene-reference code can continue
    /// to resolve the same root object while expansion adds adjacent child cell markers and increases capacity by
    /// the per-cell capacity for every added cell. Game-time return reaches the same cap with a global per-cell interval.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Collider2D))]
    [RequireComponent(typeof(GatherableObject))]
    [RequireComponent(typeof(WaterContainer))]
    [RequireComponent(typeof(ProjectedPlanarCollider))]
    [AddComponentMenu("Fenberio/World/Water Pond")]
    public sealed class WaterPond :
        MonoBehaviour,
        IContinuousWorldInteractable,
        IGMDebugInfoProvider
    {
        /// <summary>Maximum water units a single occupied cell can hold.</summary>
        public const int MaxWaterPerCell = 5;
        /// <summary>
        /// Name of the child object that groups the per-cell markers. EnsureExpandedCellMarker
        /// finds or creates it by this name and ConfigureOccupiedCells removes it, so both depend
        /// on the same string.
        /// </summary>
        private const string ExpandedCellRootName = "Expanded Pond Cells";
        /// <summary>
        /// Edge length of a marker's box collider, in cells. It is multiplied by OccupiedCellSize,
        /// so a cell size of 1.5 gives boxes 1.5 units on every side.
        /// </summary>
        private const float DefaultCellColliderSize = 1f;

        [Header("Gatherable")]
        [SerializeField] private GatherableObject gatherable;

        /// <summary>
        /// Old serialized value kept under its former name. It is used as the interaction duration
        /// only when no GatherableObject is found.
        /// </summary>
        [FormerlySerializedAs("interactionDuration")]
        [HideInInspector]
        [SerializeField] private float legacyInteractionDuration = 0.55f;

        [Header("Water Container")]
        [SerializeField] private WaterContainer waterContainer;

        /// <summary>
        /// Per-cell capacity read once by MigrateWaterContainer. The default of 6 is clamped to
        /// MaxWaterPerCell, which gives 5 per cell.
        /// </summary>
        [FormerlySerializedAs("capacity")]
        [HideInInspector]
        [SerializeField] private int legacyCapacity = 6;

        /// <summary>
        /// Legacy stored water. Migration moves it into the container, clamped to the new capacity.
        /// CurrentWater also falls back to it when no container exists.
        /// </summary>
        [FormerlySerializedAs("currentWater")]
        [HideInInspector]
        [SerializeField] private int legacyCurrentWater = 6;

        /// <summary>
        /// Set once the legacy values have been copied, or by Configure. This stops a later Awake
        /// or OnEnable from overwriting container water with the legacy amounts.
        /// </summary>
        [HideInInspector]
        [SerializeField] private bool waterContainerMigrated;

        /// <summary>
        /// Upper bound per Interact call. The actual request is also limited by the stored water.
        /// </summary>
        [SerializeField]
        [Min(1)] private int gatherAmount = 1;
        [SerializeField] private ItemDefinition waterItem;

        [Header("Expanded Pond")]
        [SerializeField, HideInInspector] private List<Vector2Int> occupiedCellOffsets = new List<Vector2Int> { Vector2Int.zero };
        [SerializeField, HideInInspector, Range(1, MaxWaterPerCell)] private int capacityPerCell = MaxWaterPerCell;
        [SerializeField, HideInInspector, Min(0.1f)] private float occupiedCellSize = 1f;
        /// <summary>
        /// Selects which local axes the grid offsets map onto: X and Z for WorldXZ, X and Y
        /// otherwise.
        /// </summary>
        [SerializeField, HideInInspector] private ExplorationMovementPlane occupiedPlane = ExplorationMovementPlane.WorldXZ;
        /// <summary>
        /// Cached collider that RefreshNavigationObstacle re-fetches, or adds when it is missing.
        /// </summary>
        [SerializeField, HideInInspector] private ProjectedPlanarCollider navigationCollider;

        [Header("Natural Refill")]
        [SerializeField]
        [Min(0.01f)]
        [InspectorName("每格自然补水间隔（游戏小时）")]
        [Tooltip("每经过该游戏时长，每个池塘占用格增加 1 份水。默认 24 游戏小时。")]
        private float naturalRefillIntervalGameHours = 24f;

        [Header("Visual")]
        [SerializeField] private SpriteRenderer visual;
        [SerializeField] private Color emptyColor = new Color(0.38f, 0.38f, 0.33f, 1f);
        [SerializeField] private Color fullColor = new Color(0.28f, 0.68f, 0.9f, 1f);

        [Header("Rain Surface Effect")]
        [SerializeField]
        [Tooltip("雨天时在池塘水面播放的圆形特效；该 Prefab 的原始半径按 1 米计算。")]
        private GameObject rainCircleEffectPrefab;

        [SerializeField]
        [Range(0.025f, 0.25f)]
        [Tooltip("计算池塘内圆时的采样精度。数值越小越精确，但只会在下雨开始或池塘扩建时计算。")]
        private float rainEffectLayoutSampleStep = 0.05f;

        [SerializeField]
        [Range(0.05f, 0.5f)]
        [Tooltip("小于该半径的剩余区域不再生成雨天圆形特效。")]
        private float minimumRainEffectRadius = 0.16f;

        [SerializeField]
        [Range(16, 128)]
        [Tooltip("内圆边界精修的方向采样数。")]
        private int rainEffectBoundarySamples = 16;

        [SerializeField]
        [Range(0f, 0.1f)]
        [Tooltip("特效相对动态水面的法线偏移，避免与水面重合闪烁。")]
        private float rainEffectSurfaceOffset = 0.015f;

        /// <summary>
        /// One budget governs both the time-sliced layout calculation and the instance placement
        /// loop in RunRainEffectRefreshRoutine.
        /// </summary>
        [SerializeField]
        [Min(0f)]
        [Tooltip("每帧用于计算雨天圆形特效的最大时间（毫秒），超出则让出帧分帧计算。")]
        private float rainEffectFrameBudgetMilliseconds = 0.5f;

        [Header("Audio")]
        [SerializeField] private SoundCue gatheredSound = new SoundCue();
        [SerializeField] private SoundCue rainFilledSound = new SoundCue();

        [Header("Debug")]
        [SerializeField] private FeatureDebugSettings debug = new FeatureDebugSettings();

        /// <summary>
        /// Counts whole refill intervals in absolute game hours. HandleAbsoluteTimeChanged takes
        /// the number of intervals passed since its last call from ConsumeElapsed.
        /// </summary>
        private GameTimeIntervalClock naturalRefillClock;
        /// <summary>
        /// Latest absolute game time seen. Together with hasObservedAbsoluteHours, it lets
        /// NaturalRefillCycleProgress and the debug overlay compute the remaining time without
        /// querying TimeController.
        /// </summary>
        private double lastObservedAbsoluteHours;
        private bool hasObservedAbsoluteHours;
        /// <summary>
        /// Shared by every enabled pond. OnEnable adds to it with a duplicate check, OnDisable
        /// removes from it, and AllActive exposes it read-only.
        /// </summary>
        private static readonly List<WaterPond> ActivePonds = new List<WaterPond>();
        /// <summary>
        /// Reused buffers for the rain effect. The cell centres are input to the layout
        /// calculation, the layout list holds the computed circles, and instances are matched to
        /// circles by index.
        /// </summary>
        private readonly List<Vector2> rainEffectCellCenters = new List<Vector2>();
        private readonly List<PondRainEffectCircle> rainEffectLayout = new List<PondRainEffectCircle>();
        private readonly List<GameObject> rainCircleEffectInstances = new List<GameObject>();
        /// <summary>
        /// Handle of the running layout coroutine, so that a new refresh or a clear can stop it
        /// before another one starts.
        /// </summary>
        private Coroutine rainEffectRefreshRoutine;

        public static IReadOnlyList<WaterPond> AllActive => ActivePonds;
        /// <summary>Fires with current storage and total storage after the container changes.</summary>
        public event Action<int, int> WaterChanged;
        /// <summary>Fires with the full-resolution visible fill, including progress inside the next game-time cycle.</summary>
        public event Action<float, int> VisualWaterLevelChanged;
        /// <summary>Fires after the player successfully gathers water; stacking is handled by the gatherable item.</summary>
        public event Action<GameObject, int> WaterGathered;

        public WaterContainer Container => waterContainer;
        public IReadOnlyList<Vector2Int> OccupiedCellOffsets => occupiedCellOffsets;
        /// <summary>
        /// A null or empty list counts as one cell, so capacity never becomes zero. With 3 offsets
        /// and 5 per cell, Capacity without a container is 15.
        /// </summary>
        public int CellCount => occupiedCellOffsets == null || occupiedCellOffsets.Count <= 0 ? 1 : occupiedCellOffsets.Count;
        public int CellCapacity => Mathf.Clamp(capacityPerCell, 1, MaxWaterPerCell);
        public float OccupiedCellSize => Mathf.Max(0.1f, occupiedCellSize);
        public ExplorationMovementPlane OccupiedPlane => occupiedPlane;
        public int Capacity => waterContainer != null ? waterContainer.Capacity : CellCount * CellCapacity;
        /// <summary>
        /// Without a container, the legacy water field stands in, clamped to the computed capacity.
        /// </summary>
        public int CurrentWater => waterContainer != null ? waterContainer.CurrentWater : Mathf.Clamp(legacyCurrentWater, 0, Capacity);
        public bool IsEmpty => CurrentWater <= 0;
        public bool IsFull => CurrentWater >= Capacity;
        public float NaturalRefillIntervalGameHours => Mathf.Max(0.01f, naturalRefillIntervalGameHours);
        /// <summary>
        /// Fraction of the current refill interval already elapsed, or 0 before any time has been
        /// observed. Example: an interval of 24 with 6 hours remaining gives 1 - 6/24 = 0.75.
        /// </summary>
        public float NaturalRefillCycleProgress =>
            hasObservedAbsoluteHours && naturalRefillClock.IsInitialized
                ? 1f - Mathf.Clamp01((float)(naturalRefillClock.GetRemainingHours(
                    lastObservedAbsoluteHours,
                    NaturalRefillIntervalGameHours) / NaturalRefillIntervalGameHours))
                : 0f;
        /// <summary>
        /// Adds the partial cycle once for every cell, capped at capacity. Example: 3 water, 2
        /// cells and progress 0.75 give 3 + 1.5 = 4.5. With a capacity of 10 that stays 4.5; with
        /// capacity 4 it would be capped at 4.
        /// </summary>
        public float VisibleWaterAmount => Mathf.Min(
            Capacity,
            CurrentWater + CellCount * NaturalRefillCycleProgress);
        public int GatherAmount => Mathf.Max(1, gatherAmount);
        public ItemDefinition WaterItem => waterItem;
        public GatherableObject Gatherable => gatherable;
        public GameObject RainCircleEffectPrefab => rainCircleEffectPrefab;
        public IReadOnlyList<PondRainEffectCircle> RainEffectLayout => rainEffectLayout;
        /// <summary>
        /// Uses the fractional visible amount, so the colour shifts gradually between refills. For
        /// example, 4.5 of 10 blends 45% of the way from emptyColor to fullColor. Zero capacity
        /// shows emptyColor.
        /// </summary>
        public Color CurrentVisualColor =>
            Color.Lerp(emptyColor, fullColor, Capacity > 0 ? VisibleWaterAmount / Capacity : 0f);
        /// <summary>Natural player approach point; defaults to the authoring root when no gatherable is present.</summary>
        public Transform InteractionTransform => gatherable != null ? gatherable.InteractionTransform : transform;
        public int GMDebugPriority => 250;
        public string GMDebugTitle => name + " (Water Pond)";

        /// <summary>
        /// Builds the physical state before the first enable, in order: references, cell cleanup
        /// and migration, the root collider, then the child markers. The navigation obstacle must
        /// come after the markers because it collects their ProjectedPlanarShape components. The
        /// colour is set last.
        /// </summary>
        private void Awake()
        {
            ResolveReferences();
            EnsureCellData();
            MigrateWaterContainer();
            EnsureRootCellCollider();
            EnsureExpandedCellMarkers();
            RefreshNavigationObstacle();
            RefreshVisual();
        }

        private void OnEnable()
        {
            // Registration comes first. References, cell data and migration repeat here because
            // OnEnable also runs on re-enable, after fields may have changed.
            WorldInteractionRegistry.Register(this);
            ResolveReferences();
            EnsureCellData();
            MigrateWaterContainer();

            if (waterContainer != null)
            {
                // Subscribing after ResolveReferences ensures that the container found by
                // GetComponent is the one being listened to.
                waterContainer.WaterChanged += HandleWaterChanged;
            }

            // These static events hold a reference to this instance, so each subscription has a
            // matching removal in OnDisable.
            TimeController.OnAbsoluteTimeChanged += HandleAbsoluteTimeChanged;
            RainWeatherController.RainStateChanged += HandleRainStateChanged;

            if (!ActivePonds.Contains(this))
            {
                ActivePonds.Add(this);
            }

            // The cycle restarts only when the clock has not been set up, so disabling and
            // re-enabling keeps progress toward the next refill.
            if (!naturalRefillClock.IsInitialized)
            {
                ResetNaturalRefillClock();
            }

            // Pushes the current state to listeners and rebuilds the rain effects, which only
            // start if it is raining.
            RefreshVisual();
            RaiseVisualWaterLevelChanged();
            RefreshRainCircleEffects();
        }

        private void OnDisable()
        {
            // Undoes every registration and subscription made in OnEnable, so a disabled pond
            // receives no time, rain or container events.
            WorldInteractionRegistry.Unregister(this);

            if (waterContainer != null)
            {
                waterContainer.WaterChanged -= HandleWaterChanged;
            }

            TimeController.OnAbsoluteTimeChanged -= HandleAbsoluteTimeChanged;
            RainWeatherController.RainStateChanged -= HandleRainStateChanged;
            ActivePonds.Remove(this);
            // Clearing stops any layout coroutine and destroys the effect instances, so none
            // remain while the pond is disabled.
            ClearRainCircleEffects();
        }

        private void OnValidate()
        {
            // Runs in the editor when values change. The clamps mirror the Range and Min
            // attributes, so values typed past the limits are corrected. EnsureStorageCapacity is
            // called without filling, so changing the cell capacity here resizes the container and
            // keeps water up to the new cap.
            gatherAmount = Mathf.Max(1, gatherAmount);
            legacyInteractionDuration = Mathf.Max(0f, legacyInteractionDuration);
            capacityPerCell = Mathf.Clamp(capacityPerCell, 1, MaxWaterPerCell);
            occupiedCellSize = Mathf.Max(0.1f, occupiedCellSize);
            naturalRefillIntervalGameHours = Mathf.Max(0.01f, naturalRefillIntervalGameHours);
            rainEffectLayoutSampleStep = Mathf.Clamp(rainEffectLayoutSampleStep, 0.025f, 0.25f);
            minimumRainEffectRadius = Mathf.Clamp(minimumRainEffectRadius, 0.05f, 0.5f);
            rainEffectBoundarySamples = Mathf.Clamp(rainEffectBoundarySamples, 16, 128);
            rainEffectSurfaceOffset = Mathf.Clamp(rainEffectSurfaceOffset, 0f, 0.1f);
            rainEffectFrameBudgetMilliseconds = Mathf.Max(0f, rainEffectFrameBudgetMilliseconds);
            EnsureCellData();
            ResolveReferences();
            EnsureStorageCapacity(false);
            RefreshVisual();
        }

        /// <summary>Shows current/capacity instead of an unbounded amount inside the interaction prompt.</summary>
        public string GetInteractionLabel(GameObject actor)
        {
            return IsEmpty ? "水塘已干涸" : $"采集水 ({CurrentWater}/{Capacity})";
        }

        public float GetInteractionDuration(GameObject actor)
        {
            // Uses the GatherableObject's duration when one exists, otherwise the legacy
            // serialized duration.
            return gatherable != null ? gatherable.InteractionDuration : legacyInteractionDuration;
        }

        /// <summary>Requires stored water, a water item, an actor inventory and a gatherable drop prefab.</summary>
        public bool CanInteract(GameObject actor)
        {
            // Each condition is needed by Interact. The spawn uses waterItem and DropPrefab, and
            // the actor must have an inventory. With 0 water the minimum is 0, so the pond cannot
            // be used.
            CharacterInventory inventory = actor != null ? actor.GetComponent<CharacterInventory>() : null;

            return Mathf.Min(gatherAmount, CurrentWater) > 0
                   && waterItem != null
                   && inventory != null
                   && gatherable != null
                   && gatherable.DropPrefab != null;
        }

        public bool Interact(GameObject actor)
        {
            if (!CanInteract(actor))
            {
                return false;
            }

            // Never asks for more than is stored. For example, gatherAmount 2 with 1 water left
            // requests 1.
            int requestedAmount = Mathf.Min(gatherAmount, CurrentWater);
            // The drop is spawned before any water is removed, so a failed spawn leaves the pond
            // unchanged.
            WorldPickup pickup = gatherable.SpawnGatherDrop(waterItem, requestedAmount, actor, this);
            if (pickup == null)
            {
                return false;
            }

            // Deduct the water only after the drop has been spawned.
            if (waterContainer == null || !waterContainer.TryTake(requestedAmount, out int withdrawnAmount))
            {
                // If the container is missing or refuses the take, the pickup already spawned is
                // destroyed, so no item appears without water leaving the pond. Destroy is
                // deferred and used in play mode; DestroyImmediate is used in the editor.
                if (Application.isPlaying)
                {
                    Destroy(pickup.gameObject);
                }
                else
                {
                    DestroyImmediate(pickup.gameObject);
                }

                return false;
            }

            // Falls back to the generic water sound when the configured cue does not play.
            if (!SoundManager.TryPlaySfx(gatheredSound))
            {
                GameplayAudioRouter.TryPlayWater();
            }

            // Reports the amount the container actually released, which can differ from the
            // request.
            WaterGathered?.Invoke(actor, withdrawnAmount);
            debug.Log(this, nameof(WaterPond), $"Collected {withdrawnAmount} water; {CurrentWater}/{Capacity} remains.");
            return true;
        }

        /// <summary>
        /// Directly transfers stored water into the player's inventory without constructing a world pickup.
        /// Any units the inventory does not accept are returned to the pond.
        /// </summary>
        public int TransferWaterTo(CharacterInventory inventory, int requestedAmount)
        {
            // Negative requests become 0. A zero request, a missing inventory, item or container,
            // or an empty pond all return 0 without touching the pond.
            int normalizedRequest = Mathf.Max(0, requestedAmount);
            if (inventory == null || waterItem == null || waterContainer == null ||
                normalizedRequest <= 0 || CurrentWater <= 0)
            {
                return 0;
            }

            // Limits the take to what the hotbar says it can accept, so the normal path withdraws
            // exactly what will be stored. Example: request 3, pond 5 and hotbar room 2 give 2.
            int addCapacity = inventory.Hotbar.GetAddCapacity(waterItem);
            int transferableAmount = Mathf.Min(normalizedRequest,
                Mathf.Min(CurrentWater, addCapacity));
            if (transferableAmount <= 0 ||
                !waterContainer.TryTake(transferableAmount, out int withdrawnAmount) ||
                withdrawnAmount <= 0)
            {
                return 0;
            }

            // Add returns the amount it did not store. Those units are written back to the pond,
            // so no water is lost when the inventory takes less than its capacity estimate.
            int unaccepted = inventory.Add(waterItem, withdrawnAmount);
            int transferred = withdrawnAmount - unaccepted;
            if (unaccepted > 0)
            {
                waterContainer.SetWater(CurrentWater + unaccepted);
            }

            // Sound, colour and the change event only follow a non-zero transfer.
            if (transferred > 0)
            {
                if (!SoundManager.TryPlaySfx(gatheredSound))
                {
                    GameplayAudioRouter.TryPlayWater();
                }

                RefreshVisual();
                RaiseWaterChanged();
            }

            return transferred;
        }

        /// <summary>
        /// Directly transfers complete water units into the watering can's tank.
        /// The pond loses only what the can actually accepted.
        /// </summary>
        public int TransferWaterTo(CharacterToolEquipment equipment, int requestedAmount)
        {
            // Uses the same take-then-return scheme as the inventory overload, bounded by the
            // whole units the watering can reports room for. A missing can or container returns 0.
            int normalizedRequest = Mathf.Max(0, requestedAmount);
            if (equipment == null || !equipment.HasWateringCan || waterContainer == null ||
                normalizedRequest <= 0 || CurrentWater <= 0)
            {
                return 0;
            }

            int transferableAmount = Mathf.Min(
                normalizedRequest,
                Mathf.Min(CurrentWater, equipment.WholeWaterUnitsAvailable));
            if (transferableAmount <= 0 ||
                !waterContainer.TryTake(transferableAmount, out int withdrawnAmount) ||
                withdrawnAmount <= 0)
            {
                return 0;
            }

            // StoreWholeWaterUnits returns what it stored, and the rest is added back to the pond.
            // Example: withdrawing 3 and storing 2 returns 1 unit to the pond.
            int transferredAmount = equipment.StoreWholeWaterUnits(withdrawnAmount);
            int rejectedAmount = withdrawnAmount - transferredAmount;
            if (rejectedAmount > 0)
            {
                waterContainer.SetWater(CurrentWater + rejectedAmount);
            }

            if (transferredAmount > 0)
            {
                if (!SoundManager.TryPlaySfx(gatheredSound))
                {
                    GameplayAudioRouter.TryPlayWater();
                }

                RefreshVisual();
                RaiseWaterChanged();
            }

            return transferredAmount;
        }

        /// <summary>Reconfigures a runtime/prefab pond and clamps the current water instead of deleting it.</summary>
        public void Configure(int newCapacity, int startingWater, ItemDefinition item, int amountPerGather = 1)
        {
            // The newCapacity argument sets the per-cell capacity, clamped to 1..5, and the total
            // is that times the cell count. Example: newCapacity 8 on a 3-cell pond gives 5 per
            // cell and 15 in total, and a startingWater of 20 is clamped to 15.
            ResolveReferences();
            EnsureCellData();

            waterItem = item;
            gatherAmount = Mathf.Max(1, amountPerGather);
            capacityPerCell = Mathf.Clamp(newCapacity, 1, MaxWaterPerCell);
            if (waterContainer != null)
            {
                int configuredCapacity = CellCount * CellCapacity;
                waterContainer.Configure(configuredCapacity, Mathf.Clamp(startingWater, 0, configuredCapacity));
            }
            // Marking the pond as migrated stops MigrateWaterContainer from later replacing these
            // values with the legacy fields.
            waterContainerMigrated = true;
            RefreshVisual();
            RaiseWaterChanged();
        }

        /// <summary>Applies the grid cell size and plane, then rebuilds cell markers, visuals and navigation.</summary>
        public void ConfigureGrid(
            float cellSize,
            ExplorationMovementPlane plane = ExplorationMovementPlane.WorldXZ)
        {
            // Sizes below 0.1 are raised to 0.1. Markers are repositioned before the navigation
            // collider is rebuilt, because the collider reads their baked shapes.
            occupiedCellSize = Mathf.Max(0.1f, cellSize);
            occupiedPlane = plane;
            EnsureCellData();
            EnsureExpandedCellMarkers();
            GetComponent<WaterPondShapeVisual>()?.RefreshNow();
            RefreshNavigationObstacle();
            RefreshRainCircleEffects();
        }

        /// <summary>Forces a clamped absolute water value for debug/admin tooling.</summary>
        public void SetWater(int amount)
        {
            // The container does the clamping. Without a container, only the colour refreshes.
            ResolveReferences();
            waterContainer?.SetWater(amount);
            RefreshVisual();
        }

        /// <summary>Assigns the effect shown on the pond surface while it rains.</summary>
        public void ConfigureRainCircleEffect(GameObject effectPrefab)
        {
            // Changing the prefab rebuilds the effects at once, so existing instances of the old
            // prefab are replaced while it rains.
            rainCircleEffectPrefab = effectPrefab;
            RefreshRainCircleEffects();
        }

        /// <summary>
        /// Recomputes the rain circle layout over the pond surface and presents it while it rains;
        /// otherwise clears any existing effects.
        /// </summary>
        public void RefreshRainCircleEffects()
        {
            // Any running layout is stopped first, so two coroutines never write the shared layout
            // and instance lists at the same time.
            StopRainEffectRefresh();

            // Coroutines need play mode and an active component. Outside those conditions, when it
            // is not raining, or without a prefab, existing effects are removed instead.
            if (!Application.isPlaying ||
                !isActiveAndEnabled ||
                !RainWeatherController.IsRaining ||
                rainCircleEffectPrefab == null)
            {
                ClearRainCircleEffects();
                return;
            }

            rainEffectRefreshRoutine = StartCoroutine(RunRainEffectRefreshRoutine());
        }

        private void StopRainEffectRefresh()
        {
            if (rainEffectRefreshRoutine == null)
            {
                return;
            }

            StopCoroutine(rainEffectRefreshRoutine);
            rainEffectRefreshRoutine = null;
        }

        /// <summary>
        /// Computes the circle layout over several frames, then places one prefab instance per
        /// circle. Earlier instances are reused by index, and any left over are destroyed. Without
        /// a WaterPondShapeVisual no effects are shown, because the layout needs its half extent
        /// and its point-in-shape test.
        /// </summary>
        private IEnumerator RunRainEffectRefreshRoutine()
        {
            WaterPondShapeVisual shapeVisual = GetComponent<WaterPondShapeVisual>();
            if (shapeVisual == null)
            {
                ClearRainCircleEffects();
                yield break;
            }

            // Shape data is refreshed before sampling, so the containment test matches the current
            // cells.
            shapeVisual.RefreshShapeDataOnly();
            rainEffectCellCenters.Clear();
            // Centres are in the pond's local grid space, one per cell, in the same order as the
            // offset list.
            for (int index = 0; index < CellCount; index++)
            {
                rainEffectCellCenters.Add(GetShapeCellCenter(index));
            }

            // Yielding on the nested enumerator makes Unity run the time-sliced calculation to
            // completion before placement continues. The calculation fills rainEffectLayout.
            yield return PondRainEffectLayout.CalculateTimeSliced(
                rainEffectCellCenters,
                shapeVisual.HalfExtent,
                shapeVisual.ContainsLocalPoint,
                rainEffectLayoutSampleStep,
                minimumRainEffectRadius,
                rainEffectBoundarySamples,
                CellCount,
                rainEffectLayout,
                rainEffectFrameBudgetMilliseconds);

            // Instances go under the child named Visual when it exists, otherwise under the pond
            // root.
            Transform rainEffectParent = ResolveRainEffectParent();
            Stopwatch presentationStopwatch = new Stopwatch();
            presentationStopwatch.Start();

            for (int index = 0; index < rainEffectLayout.Count; index++)
            {
                GameObject instance;
                // A slot whose object was destroyed compares equal to null in Unity, so it gets a
                // new instance at the same index instead of a new entry at the end.
                if (index < rainCircleEffectInstances.Count && rainCircleEffectInstances[index] != null)
                {
                    instance = rainCircleEffectInstances[index];
                    if (instance.transform.parent != rainEffectParent)
                    {
                        instance.transform.SetParent(rainEffectParent, false);
                    }
                }
                else
                {
                    instance = Instantiate(rainCircleEffectPrefab, rainEffectParent, false);
                    instance.name = $"{rainCircleEffectPrefab.name} (Pond Rain {index + 1})";
                    if (index < rainCircleEffectInstances.Count)
                    {
                        rainCircleEffectInstances[index] = instance;
                    }
                    else
                    {
                        rainCircleEffectInstances.Add(instance);
                    }
                }

                PondRainEffectCircle circle = rainEffectLayout[index];
                ApplyRainEffectTransform(instance.transform, circle);
                if (!instance.activeSelf)
                {
                    instance.SetActive(true);
                }

                // Spreads placement over frames once the per-frame budget is used up. With a
                // budget of 0 the check passes after every instance, so one instance is placed per
                // frame.
                if (presentationStopwatch.Elapsed.TotalMilliseconds >= rainEffectFrameBudgetMilliseconds)
                {
                    yield return null;
                    presentationStopwatch.Restart();
                }
            }

            // Walking backwards lets RemoveAt drop extra instances without shifting indices still
            // to be visited. Example: 5 instances and 3 circles destroy indices 4 and 3.
            for (int index = rainCircleEffectInstances.Count - 1; index >= rainEffectLayout.Count; index--)
            {
                DestroyRainEffectInstance(rainCircleEffectInstances[index]);
                rainCircleEffectInstances.RemoveAt(index);
            }
            // Cleared at the end so that StopRainEffectRefresh does not try to stop a finished
            // coroutine.
            rainEffectRefreshRoutine = null;
        }

        /// <summary>
        /// Fills the pond to capacity; when filled by rain the rain sound is played.
        /// </summary>
        public bool FillToCapacity(bool fromRain = false)
        {
            // Returns false when no container exists or when the container reports no fill. The
            // rain sound and the log follow only a successful fill.
            ResolveReferences();

            if (waterContainer == null || !waterContainer.FillToCapacity())
            {
                return false;
            }

            if (fromRain)
            {
                SoundManager.TryPlaySfx(rainFilledSound);
            }

            debug.Log(
                this,
                nameof(WaterPond),
                fromRain
                    ? $"Rain filled pond to {CurrentWater}/{Capacity}."
                    : $"Pond filled to {CurrentWater}/{Capacity}.");
            return true;
        }

        /// <summary>
        /// Moves legacy pond-only water data into the WaterContainer once, then keeps the container's
        /// capacity in line with the occupied cells.
        /// </summary>
        public void MigrateWaterContainer()
        {
            ResolveReferences();
            EnsureCellData();

            if (waterContainer == null)
            {
                return;
            }

            // Runs once per serialized pond. Example: a legacy capacity of 6 and water of 6 on one
            // cell become 5 per cell, capacity 5 and water 5.
            if (!waterContainerMigrated)
            {
                capacityPerCell = Mathf.Clamp(legacyCapacity, 1, MaxWaterPerCell);
                int configuredCapacity = CellCount * CellCapacity;
                waterContainer.Configure(configuredCapacity, Mathf.Clamp(legacyCurrentWater, 0, configuredCapacity));
                waterContainerMigrated = true;
            }

            // Runs on every call, so a capacity that no longer equals CellCount × CellCapacity is
            // corrected without filling.
            EnsureStorageCapacity(false);
        }

        /// <summary>Returns whether one game-play grid cell belongs to this pond.</summary>
        public bool ContainsCell(Vector2Int coordinate, Vector2 origin, float cellSize, ExplorationMovementPlane plane)
        {
            EnsureCellData();
            // The root's world position is converted to a grid coordinate using the caller's
            // origin, size and plane, so the answer is only meaningful when they match the grid
            // the pond sits on.
            Vector2Int root = LandGridCell.WorldToGrid(transform.position, origin, cellSize, plane);
            return occupiedCellOffsets.Contains(coordinate - root);
        }

        /// <summary>Returns true only for one-cell-away cells outside the current mask.</summary>
        public bool IsAdjacentToCell(Vector2Int coordinate, Vector2 origin, float cellSize, ExplorationMovementPlane plane)
        {
            EnsureCellData();
            Vector2Int root = LandGridCell.WorldToGrid(transform.position, origin, cellSize, plane);
            Vector2Int offset = coordinate - root;
            // Cells already in the mask are not adjacent. Any of the eight neighbours of an
            // occupied cell counts, diagonals included. Example: with cells (0,0) and (1,0),
            // offset (2,1) touches (1,0) and returns true, while (3,0) returns false.
            if (occupiedCellOffsets.Contains(offset))
            {
                return false;
            }

            for (int index = 0; index < occupiedCellOffsets.Count; index++)
            {
                Vector2Int delta = offset - occupiedCellOffsets[index];
                if (Mathf.Abs(delta.x) <= 1 && Mathf.Abs(delta.y) <= 1)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Clears results, then adds the world centres of the pond's cells among the eight
        /// neighbours of coordinate, excluding coordinate itself. The axis outside the plane (Y for
        /// XZ, Z otherwise) keeps the root's value, so the centres sit at the pond's height.
        /// </summary>
        public void GetAdjacentCellWorldCenters(
            Vector2Int coordinate,
            Vector2 origin,
            float cellSize,
            ExplorationMovementPlane plane,
            List<Vector3> results)
        {
            if (results == null)
            {
                return;
            }
            results.Clear();
            EnsureCellData();

            Vector2Int root = LandGridCell.WorldToGrid(transform.position, origin, cellSize, plane);
            float fixedCoordinate = plane == ExplorationMovementPlane.WorldXZ
                ? transform.position.y : transform.position.z;
            for (int index = 0; index < occupiedCellOffsets.Count; index++)
            {
                Vector2Int candidate = root + occupiedCellOffsets[index];
                Vector2Int delta = candidate - coordinate;
                // Because && binds tighter than ||, this skips the coordinate itself and any cell
                // more than one step away on either axis.
                if (delta.x == 0 && delta.y == 0 ||
                    Mathf.Abs(delta.x) > 1 || Mathf.Abs(delta.y) > 1)
                {
                    continue;
                }

                Vector3 center = LandGridCell.GridToWorld(candidate, origin, cellSize, fixedCoordinate, plane);
                results.Add(center);
            }
        }

        /// <summary>
        /// Uses the same root conversion and fixed axis as the adjacency query, but adds every
        /// occupied cell in offset-list order. A null list is ignored.
        /// </summary>
        public void GetAllCellWorldCenters(
            Vector2 origin,
            float cellSize,
            ExplorationMovementPlane plane,
            List<Vector3> results)
        {
            if (results == null)
            {
                return;
            }

            results.Clear();
            EnsureCellData();
            Vector2Int root = LandGridCell.WorldToGrid(transform.position, origin, cellSize, plane);
            float fixedCoordinate = plane == ExplorationMovementPlane.WorldXZ
                ? transform.position.y
                : transform.position.z;
            for (int index = 0; index < occupiedCellOffsets.Count; index++)
            {
                results.Add(LandGridCell.GridToWorld(
                    root + occupiedCellOffsets[index],
                    origin,
                    cellSize,
                    fixedCoordinate,
                    plane));
            }
        }

        /// <summary>
        /// Returns the absolute grid coordinates of all occupied cells in offset-list order,
        /// converting the root with the caller's grid parameters.
        /// </summary>
        public void GetAllCellCoordinates(
            Vector2 origin,
            float cellSize,
            ExplorationMovementPlane plane,
            List<Vector2Int> results)
        {
            if (results == null)
            {
                return;
            }

            results.Clear();
            EnsureCellData();
            Vector2Int root = LandGridCell.WorldToGrid(transform.position, origin, cellSize, plane);
            for (int index = 0; index < occupiedCellOffsets.Count; index++)
            {
                results.Add(root + occupiedCellOffsets[index]);
            }
        }

        /// <summary>
        /// Rebinds an already-expanded pond to absolute grid cells. The lowest coordinate (by x, then y)
        /// becomes root cell zero, so this can restore an older save whose root remained at a
        /// pre-expansion world position.
        /// </summary>
        public bool ConfigureOccupiedCells(
            IReadOnlyList<Vector2Int> absoluteCoordinates,
            Vector2 origin,
            float cellSize,
            ExplorationMovementPlane plane,
            int water)
        {
            if (absoluteCoordinates == null || absoluteCoordinates.Count == 0)
            {
                return false;
            }

            // Duplicates are dropped before sorting, keeping the first-seen order.
            List<Vector2Int> uniqueCoordinates = new List<Vector2Int>(absoluteCoordinates.Count);
            for (int index = 0; index < absoluteCoordinates.Count; index++)
            {
                Vector2Int coordinate = absoluteCoordinates[index];
                if (!uniqueCoordinates.Contains(coordinate))
                {
                    uniqueCoordinates.Add(coordinate);
                }
            }

            if (uniqueCoordinates.Count == 0)
            {
                return false;
            }

            // Example: {(3,2),(2,5),(2,4)} sorts to (2,4),(2,5),(3,2). The root becomes (2,4), and
            // the offsets become (0,0),(0,1),(1,-2).
            uniqueCoordinates.Sort((left, right) =>
            {
                int comparison = left.x.CompareTo(right.x);
                return comparison != 0 ? comparison : left.y.CompareTo(right.y);
            });
            Vector2Int newRootCoordinate = uniqueCoordinates[0];
            // The root moves to the centre of the new root cell but keeps its coordinate on the
            // axis outside the plane.
            float fixedCoordinate = plane == ExplorationMovementPlane.WorldXZ
                ? transform.position.y
                : transform.position.z;
            transform.position = LandGridCell.GridToWorld(
                newRootCoordinate, origin, cellSize, fixedCoordinate, plane);

            // Markers from the previous mask are removed so only the restored cells keep
            // colliders and planar shapes. The container is detached first because Destroy is
            // deferred and the navigation refresh below reads the children.
            Transform staleCellRoot = transform.Find(ExpandedCellRootName);
            if (staleCellRoot != null)
            {
                staleCellRoot.gameObject.SetActive(false);
                staleCellRoot.SetParent(null, false);
                if (Application.isPlaying)
                {
                    Destroy(staleCellRoot.gameObject);
                }
                else
                {
                    DestroyImmediate(staleCellRoot.gameObject);
                }
            }

            // Offsets are rebuilt from the sorted list, so (0,0) is the first entry.
            occupiedCellOffsets.Clear();
            for (int index = 0; index < uniqueCoordinates.Count; index++)
            {
                occupiedCellOffsets.Add(uniqueCoordinates[index] - newRootCoordinate);
            }

            occupiedCellSize = Mathf.Max(0.1f, cellSize);
            occupiedPlane = plane;
            // Capacity is resized without filling, then water is set to the saved amount, clamped
            // to the new capacity. Example: 4 cells at 5 each with saved water 25 gives 20.
            EnsureStorageCapacity(false);
            if (waterContainer != null)
            {
                waterContainer.SetWater(Mathf.Clamp(water, 0, Capacity));
            }
            // Markers, the visual, navigation and rain effects are rebuilt only after the offsets
            // and storage are final, since they all read the new mask.
            EnsureExpandedCellMarkers();
            GetComponent<WaterPondShapeVisual>()?.RefreshNow();
            RefreshNavigationObstacle();
            RefreshRainCircleEffects();
            RaiseWaterChanged();
            return true;
        }

        /// <summary>Recreates all child cell markers and validates the existing visual/collider parent after loading.</summary>
        public void RefreshExpandedCellMarkers()
        {
            // Only adds or updates markers for the current offsets. Markers whose offsets are no
            // longer in the list are not removed here.
            EnsureExpandedCellMarkers();
            GetComponent<WaterPondShapeVisual>()?.RefreshNow();
            RefreshNavigationObstacle();
            RefreshRainCircleEffects();
        }

        /// <summary>
        /// Adds one adjacent marker. Capacity grows by the per-cell capacity and the pond is filled to the
        /// new capacity, while the root transform stays unchanged.
        /// </summary>
        public bool TryExpandToCell(
            Vector2Int coordinate,
            Vector2 origin,
            float cellSize,
            ExplorationMovementPlane plane)
        {
            EnsureCellData();
            // The adjacency check also rejects cells already in the mask, so an expansion never
            // adds a duplicate offset.
            if (!IsAdjacentToCell(coordinate, origin, cellSize, plane))
            {
                return false;
            }

            WaterPondLevelVisual levelVisual = GetComponent<WaterPondLevelVisual>();
            // Calls to the level visual bracket the storage, marker and mesh changes. The finally
            // block makes the end call run even if one of them throws.
            levelVisual?.BeginTopologyChange();

            Vector2Int root = LandGridCell.WorldToGrid(transform.position, origin, cellSize, plane);
            Vector2Int offset = coordinate - root;
            // The new offset is relative to the unchanged root and may be negative. For example,
            // root (4,4) and target (3,4) give (-1,0).
            occupiedCellOffsets.Add(offset);
            occupiedCellSize = Mathf.Max(0.1f, cellSize);
            occupiedPlane = plane;
            Stopwatch sw = Stopwatch.StartNew();
            long prev = 0;
            try
            {
                // Filling on a capacity increase makes a newly dug cell full at once: 2 cells at 5
                // each holding 3 water become 15 of 15 after a third cell is added. The Debug.Log
                // lines record elapsed milliseconds per step.
                EnsureStorageCapacity(true);
                long t = sw.ElapsedMilliseconds;
                UnityEngine.Debug.Log($"[DigProfile2] EnsureStorageCapacity: {t - prev}ms");
                prev = t;
                EnsureExpandedCellMarker(offset);
                t = sw.ElapsedMilliseconds;
                UnityEngine.Debug.Log($"[DigProfile2] EnsureExpandedCellMarker: {t - prev}ms");
                prev = t;
                GetComponent<WaterPondShapeVisual>()?.RefreshNow();
                t = sw.ElapsedMilliseconds;
                UnityEngine.Debug.Log($"[DigProfile2] RefreshNow(BuildMesh): {t - prev}ms");
                prev = t;
            }
            finally
            {
                levelVisual?.EndTopologyChange();
            }
            // The navigation refresh comes after the new marker exists, so the marker's shape is
            // included.
            RefreshNavigationObstacle();
            long t2 = sw.ElapsedMilliseconds;
            UnityEngine.Debug.Log($"[DigProfile2] RefreshNavigationObstacle(SyncTransforms): {t2 - prev}ms");
            prev = t2;
            RefreshRainCircleEffects();
            t2 = sw.ElapsedMilliseconds;
            UnityEngine.Debug.Log($"[DigProfile2] RefreshRainCircleEffects: {t2 - prev}ms");
            debug.Log(this, nameof(WaterPond), $"Expanded pond to {CellCount} cells; water {CurrentWater}/{Capacity}.");
            return true;
        }

        /// <summary>
        /// Player vaulting hook for navigation. The approached collider is resolved to its occupied cell,
        /// and the travel direction must point from that cell to a cell that is not occupied.
        /// </summary>
        public bool CanBeVaultedFrom(Collider hitCollider, Vector2 planarDirection)
        {
            EnsureCellData();
            // Near-zero directions are refused, and so are colliders that cannot be matched to an
            // occupied cell.
            if (hitCollider == null || planarDirection.sqrMagnitude <= 0.0001f || !TryResolveCellOffset(hitCollider, out Vector2Int offset))
            {
                return false;
            }

            Vector3 worldDirection = MovementPlaneUtility.PlanarDirectionToWorld(planarDirection.normalized, occupiedPlane);
            // Converting to local space makes the grid step follow the pond's rotation before the
            // direction is quantised to one of eight steps.
            Vector3 localDirection = transform.InverseTransformDirection(worldDirection);
            Vector2Int gridDirection = QuantizeGridDirection(
                occupiedPlane == ExplorationMovementPlane.WorldXZ
                    ? new Vector2(localDirection.x, localDirection.z)
                    : new Vector2(localDirection.x, localDirection.y));
            if (gridDirection == Vector2Int.zero)
            {
                return false;
            }

            // Vaulting is allowed only when the next cell along the travel step is outside the
            // mask. Example: with cells (0,0) and (1,0) and a hit at (0,0), moving +x reaches
            // (1,0) and is refused, while moving -x reaches (-1,0) and is allowed. A one-cell pond
            // has no occupied neighbour, so any non-zero direction passes.
            return !occupiedCellOffsets.Contains(offset + gridDirection);
        }

        /// <summary>Local 2D center of one grid cell, used by the procedural expanded-pond mesh/visual.</summary>
        public Vector2 GetShapeCellCenter(int index)
        {
            EnsureCellData();
            // Indices out of range return the origin instead of throwing.
            if (index < 0 || index >= occupiedCellOffsets.Count)
            {
                return Vector2.zero;
            }

            Vector2Int offset = occupiedCellOffsets[index];
            float cellSize = OccupiedCellSize;
            // Example: offset (2,-1) at a cell size of 1.5 gives (3, -1.5).
            return new Vector2(offset.x * cellSize, offset.y * cellSize);
        }

        /// <summary>Writes gameplay/debug details into the centralized overlay instead of duplicating its layout.</summary>
        public void AppendGMDebugInfo(StringBuilder builder)
        {
            builder.AppendLine("[Water Pond]");
            builder.Append("Water: ").Append(CurrentWater).Append(" / ").AppendLine(Capacity.ToString());
            builder.Append("Occupied cells: ").AppendLine(CellCount.ToString());
            builder.Append("Player vault: ")
                .AppendLine(CellCount == 1
                    ? "enabled from every direction"
                    : "directional (one occupied cell along travel)");
            builder.Append("Capacity per cell: ").AppendLine(CellCapacity.ToString());
            builder.Append("Natural refill: +").Append(CellCount)
                .Append(" every ").Append(NaturalRefillIntervalGameHours.ToString("F2"))
                .AppendLine(" game hours");
            // Progress lines appear only after a game time has been observed and the clock is set
            // up, matching the guard in NaturalRefillCycleProgress.
            if (hasObservedAbsoluteHours && naturalRefillClock.IsInitialized)
            {
                builder.Append("Natural refill progress: ")
                    .Append((NaturalRefillCycleProgress * 100f).ToString("F1")).AppendLine("%");
                builder.Append("Next natural refill: ")
                    .Append(naturalRefillClock.GetRemainingHours(
                        lastObservedAbsoluteHours,
                        NaturalRefillIntervalGameHours).ToString("F2"))
                    .AppendLine(" game hours");
            }
            builder.Append("Gather amount: ").AppendLine(gatherAmount.ToString());
            builder.Append("Water item: ").AppendLine(waterItem != null ? $"{waterItem.DisplayName} ({waterItem.ItemId})" : "none");
            builder.Append("Rain: ").AppendLine(RainWeatherController.IsRaining ? "active (locked full)" : "inactive");
        }

        /// <summary>
        /// Fills in only missing references, so references assigned in the Inspector are kept. The
        /// sprite search includes inactive children.
        /// </summary>
        private void ResolveReferences()
        {
            if (gatherable == null)
            {
                gatherable = GetComponent<GatherableObject>();
            }

            if (waterContainer == null)
            {
                waterContainer = GetComponent<WaterContainer>();
            }

            if (visual == null)
            {
                visual = GetComponentInChildren<SpriteRenderer>(true);
            }
        }

        /// <summary>
        /// Restores the rules the rest of the class depends on: the list exists, contains (0,0) and
        /// has no duplicates, and the cell capacity and size stay within their limits.
        /// </summary>
        private void EnsureCellData()
        {
            if (occupiedCellOffsets == null)
            {
                occupiedCellOffsets = new List<Vector2Int>();
            }

            // When (0,0) is missing it is inserted first. When it is present elsewhere, it stays
            // where it is.
            if (!occupiedCellOffsets.Contains(Vector2Int.zero))
            {
                occupiedCellOffsets.Insert(0, Vector2Int.zero);
            }

            // Remove any duplicated marker left in a scene by an editor variant or manual hierarchy edit.
            for (int index = occupiedCellOffsets.Count - 1; index >= 0; index--)
            {
                // Keeps the first occurrence of each offset. Example: [(0,0),(1,0),(0,0)] loses
                // index 2 because it matches index 0.
                for (int previous = 0; previous < index; previous++)
                {
                    if (occupiedCellOffsets[previous] == occupiedCellOffsets[index])
                    {
                        occupiedCellOffsets.RemoveAt(index);
                        break;
                    }
                }
            }

            capacityPerCell = Mathf.Clamp(capacityPerCell, 1, MaxWaterPerCell);
            occupiedCellSize = Mathf.Max(0.1f, occupiedCellSize);
        }

        /// <summary>
        /// Maps a hit collider to an occupied offset using its bounds centre in pond-local grid
        /// space. It tries the rounded cell first, then the nearest occupied cell.
        /// </summary>
        private bool TryResolveCellOffset(Collider hitCollider, out Vector2Int offset)
        {
            offset = Vector2Int.zero;
            Vector3 localPoint = transform.InverseTransformPoint(hitCollider.bounds.center);
            Vector2 localGridPoint = occupiedPlane == ExplorationMovementPlane.WorldXZ
                ? new Vector2(localPoint.x, localPoint.z)
                : new Vector2(localPoint.x, localPoint.y);
            float cellSize = OccupiedCellSize;
            // Example: at a cell size of 1, a centre at local (0.6, 0.1) rounds to (1,0).
            Vector2Int candidate = new Vector2Int(
                Mathf.RoundToInt(localGridPoint.x / cellSize),
                Mathf.RoundToInt(localGridPoint.y / cellSize));
            if (occupiedCellOffsets.Contains(candidate))
            {
                offset = candidate;
                return true;
            }

            float closestDistance = float.PositiveInfinity;
            for (int index = 0; index < occupiedCellOffsets.Count; index++)
            {
                Vector2Int marker = occupiedCellOffsets[index];
                Vector2 markerCenter = new Vector2(marker.x * cellSize, marker.y * cellSize);
                float distance = (markerCenter - localGridPoint).sqrMagnitude;
                if (distance < closestDistance)
                {
                    closestDistance = distance;
                    offset = marker;
                }
            }

            // Accepts the nearest cell only within half a cell size, since the squared distance
            // must be at most cellSize² × 0.25. At a cell size of 1, a nearest centre 0.5 away is
            // accepted and one 0.6 away is refused.
            return closestDistance <= cellSize * cellSize * 0.25f;
        }

        private static Vector2Int QuantizeGridDirection(Vector2 direction)
        {
            if (direction.sqrMagnitude <= 0.0001f)
            {
                return Vector2Int.zero;
            }
            direction.Normalize();
            // A component at or above sin(22.5 degrees) counts as a step along that axis.
            const float axisThreshold = 0.38268343f;
            // Example: (0.95, 0.31) has a y below the threshold and gives (1,0). (1,1) normalises
            // to (0.707, 0.707) and gives the diagonal (1,1).
            int x = Mathf.Abs(direction.x) >= axisThreshold ? (direction.x > 0f ? 1 : -1) : 0;
            int y = Mathf.Abs(direction.y) >= axisThreshold ? (direction.y > 0f ? 1 : -1) : 0;
            return new Vector2Int(x, y);
        }

        /// <summary>
        /// Resizes the container only when its capacity differs from CellCount × CellCapacity.
        /// </summary>
        private void EnsureStorageCapacity(bool fillExpandedCapacity)
        {
            ResolveReferences();
            if (waterContainer == null)
            {
                return;
            }

            int configuredCapacity = CellCount * CellCapacity;
            if (waterContainer.Capacity != configuredCapacity)
            {
                // With filling on, a growing pond is filled to the new capacity; otherwise water
                // is kept up to the new cap. Example: shrinking from 10 to 5 with 8 water ends at
                // 5. Growing from 5 to 10 with 3 water ends at 10 when filling and at 3 when not.
                bool capacityIncreased = configuredCapacity > waterContainer.Capacity;
                int amountAfterResize = fillExpandedCapacity && capacityIncreased
                    ? configuredCapacity
                    : Mathf.Min(waterContainer.CurrentWater, configuredCapacity);
                waterContainer.Configure(configuredCapacity, amountAfterResize);
            }

            // The change event is raised whenever filling was requested, even if the capacity
            // already matched.
            if (fillExpandedCapacity)
            {
                RaiseWaterChanged();
            }
        }

        private void EnsureExpandedCellMarkers()
        {
            EnsureCellData();
            for (int index = 0; index < occupiedCellOffsets.Count; index++)
            {
                Vector2Int offset = occupiedCellOffsets[index];
                // The root cell (0,0) gets no marker. It uses the root's own Collider child, which
                // EnsureRootCellCollider handles.
                if (offset != Vector2Int.zero)
                {
                    EnsureExpandedCellMarker(offset);
                }
            }
        }


        /// <summary>
        /// Creates or updates the marker for one offset. Lookups by name make repeated calls reuse
        /// the existing objects.
        /// </summary>
        private void EnsureExpandedCellMarker(Vector2Int offset)
        {
            Transform existingRoot = transform.Find(ExpandedCellRootName);
            if (existingRoot == null)
            {
                GameObject rootObject = new GameObject(ExpandedCellRootName);
                rootObject.transform.SetParent(transform, false);
                existingRoot = rootObject.transform;
            }

            // Example: offset (-1,2) gives a marker named "Cell [-1,2]".
            string markerName = $"Cell [{offset.x},{offset.y}]";
            Transform marker = existingRoot.Find(markerName);
            if (marker == null)
            {
                GameObject markerObject = new GameObject(markerName);
                markerObject.transform.SetParent(existingRoot, false);
                marker = markerObject.transform;
            }

            // Grid y maps to local Z on the XZ plane and to local Y otherwise. Example: offset
            // (2,1) at a cell size of 1.5 on XZ gives (3, 0, 1.5).
            marker.localPosition = occupiedPlane == ExplorationMovementPlane.WorldXZ
                ? new Vector3(offset.x * OccupiedCellSize, 0f, offset.y * OccupiedCellSize)
                : new Vector3(offset.x * OccupiedCellSize, offset.y * OccupiedCellSize, 0f);
            marker.localRotation = Quaternion.identity;
            marker.localScale = Vector3.one;

            // Each component contributes only its own cell; the root Collider no longer owns the whole pond.
            if (marker.GetComponent<LandGridCell>() == null)
            {
                marker.gameObject.AddComponent<LandGridCell>();
            }
            // The box is sized before baking, since the planar shape is baked from the 3D
            // collider.
            ReplaceSphereWithBoxCollider(marker.gameObject, DefaultCellColliderSize * OccupiedCellSize);
            ProjectedPlanarShape shape = marker.GetComponent<ProjectedPlanarShape>();
            if (shape == null)
            {
                shape = marker.gameObject.AddComponent<ProjectedPlanarShape>();
            }
            shape.Configure(occupiedPlane, marker, false);
            shape.BakeFromCollider3D();
        }

        /// <summary>
        /// Acts only when a child named Collider exists. It bakes a shape only if that child
        /// already has one and adds nothing when the shape is absent.
        /// </summary>
        private void EnsureRootCellCollider()
        {
            Transform rootCollider = transform.Find("Collider");
            if (rootCollider == null)
            {
                return;
            }

            ReplaceSphereWithBoxCollider(rootCollider.gameObject, DefaultCellColliderSize * OccupiedCellSize);
            ProjectedPlanarShape shape = rootCollider.GetComponent<ProjectedPlanarShape>();
            if (shape == null)
            {
                return;
            }
            shape.Configure(occupiedPlane, rootCollider, false);
            shape.BakeFromCollider3D();
        }

        /// <summary>
        /// Collects shapes from all children, inactive ones included, so the root collider and
        /// every marker feed one ProjectedPlanarCollider. SyncTransforms applies moved transforms
        /// to physics at once, and the navigation world is invalidated so it rebuilds with the new
        /// obstacle.
        /// </summary>
        public void RefreshNavigationObstacle()
        {
            EnsureCellData();
            EnsureRootCellCollider();
            EnsureExpandedCellMarkers();
            ProjectedPlanarShape[] shapes = GetComponentsInChildren<ProjectedPlanarShape>(true);
            navigationCollider = GetComponent<ProjectedPlanarCollider>();
            if (navigationCollider == null)
            {
                navigationCollider = gameObject.AddComponent<ProjectedPlanarCollider>();
            }
            navigationCollider.Configure(shapes, occupiedPlane);
            Physics.SyncTransforms();
            PlanarNavigationWorld.Invalidate();
        }

        private static void ReplaceSphereWithBoxCollider(GameObject target, float size)
        {
            if (target == null)
            {
                return;
            }

            // NameToLayer returns -1 for an unknown layer, in which case the layer is left
            // unchanged.
            int fenceLayer = LayerMask.NameToLayer("Fence");
            if (fenceLayer >= 0)
            {
                target.layer = fenceLayer;
            }

            SphereCollider sphere = target.GetComponent<SphereCollider>();
            if (sphere != null)
            {
                // The sphere is disabled before Destroy because Destroy only takes effect at the
                // end of the frame. Until then it would still collide.
                sphere.enabled = false;
                if (Application.isPlaying)
                {
                    Destroy(sphere);
                }
                else
                {
                    DestroyImmediate(sphere);
                }
            }

            BoxCollider box = target.GetComponent<BoxCollider>();
            if (box == null)
            {
                box = target.AddComponent<BoxCollider>();
            }
            box.enabled = true;
            box.center = Vector3.zero;
            // Each box side is at least 0.1.
            box.size = Vector3.one * Mathf.Max(0.1f, size);
        }

        private void RefreshVisual()
        {
            if (visual != null)
            {
                visual.color = CurrentVisualColor;
            }
        }

        /// <summary>
        /// Records the time, then turns the whole intervals elapsed into water: one unit per cell
        /// per interval, capped at capacity. Example: 2 cycles on a 3-cell pond holding 4 of 15 add
        /// 6, giving 10. The visual and the fractional level refresh on every tick, even without a
        /// whole cycle, so partial progress is shown.
        /// </summary>
        private void HandleAbsoluteTimeChanged(double absoluteHours)
        {
            lastObservedAbsoluteHours = absoluteHours;
            hasObservedAbsoluteHours = true;
            int elapsedCycles = naturalRefillClock.ConsumeElapsed(
                absoluteHours,
                NaturalRefillIntervalGameHours);

            if (elapsedCycles > 0 && waterContainer != null && !IsFull)
            {
                // Long multiplication keeps a very large cycle count from overflowing int before
                // the cap is applied.
                long addedWater = (long)elapsedCycles * CellCount; // one unit per pond cell
                int newWater = (int)System.Math.Min(Capacity, CurrentWater + addedWater);
                waterContainer.SetWater(newWater);
                debug.Log(
                    this,
                    nameof(WaterPond),
                    $"Natural refill added {addedWater} water across {CellCount} cells; " +
                    $"storage {CurrentWater}/{Capacity}.");
            }

            RefreshVisual();
            RaiseVisualWaterLevelChanged();
        }

        /// <summary>Starts the natural refill cycle from the current absolute game time.</summary>
        private void ResetNaturalRefillClock()
        {
            // Without a TimeController the clock is not started here, and the progress reads 0
            // while hasObservedAbsoluteHours stays false.
            if (TimeController.Instance == null)
            {
                return;
            }

            lastObservedAbsoluteHours = TimeController.Instance.AbsoluteHours;
            hasObservedAbsoluteHours = true;
            naturalRefillClock.Reset(lastObservedAbsoluteHours, NaturalRefillIntervalGameHours);
        }

        /// <summary>
        /// Relays the container's event with its own values, then raises the fractional level.
        /// </summary>
        private void HandleWaterChanged(int current, int maximum)
        {
            RefreshVisual();
            WaterChanged?.Invoke(current, maximum);
            RaiseVisualWaterLevelChanged();
        }

        /// <summary>
        /// When rain starts the layout is rebuilt; when it stops all effects are removed.
        /// </summary>
        private void HandleRainStateChanged(bool raining)
        {
            if (raining)
            {
                RefreshRainCircleEffects();
            }
            else
            {
                ClearRainCircleEffects();
            }
        }

        private Transform ResolveRainEffectParent()
        {
            Transform visualRoot = transform.Find("Visual");
            return visualRoot != null ? visualRoot : transform;
        }

        private void ApplyRainEffectTransform(Transform effectTransform, PondRainEffectCircle circle)
        {
            if (effectTransform == null)
            {
                return;
            }

            // On XZ the offset raises the effect along local Y and the effect keeps the prefab's
            // rotation. On XY it moves along negative local Z with no rotation.
            if (occupiedPlane == ExplorationMovementPlane.WorldXZ)
            {
                effectTransform.localPosition = new Vector3(circle.Center.x, rainEffectSurfaceOffset, circle.Center.y);
                effectTransform.localRotation = rainCircleEffectPrefab.transform.localRotation;
            }
            else
            {
                effectTransform.localPosition = new Vector3(circle.Center.x, circle.Center.y, -rainEffectSurfaceOffset);
                effectTransform.localRotation = Quaternion.identity;
            }

            // The prefab is authored at radius one, so its scale is multiplied by the circle radius.
            effectTransform.localScale = rainCircleEffectPrefab.transform.localScale * circle.Radius;
        }

        /// <summary>
        /// The coroutine is stopped first so it cannot add instances after the list has been
        /// emptied.
        /// </summary>
        private void ClearRainCircleEffects()
        {
            StopRainEffectRefresh();
            for (int index = rainCircleEffectInstances.Count - 1; index >= 0; index--)
            {
                DestroyRainEffectInstance(rainCircleEffectInstances[index]);
            }

            rainCircleEffectInstances.Clear();
            rainEffectLayout.Clear();
        }

        private static void DestroyRainEffectInstance(GameObject instance)
        {
            if (instance == null)
            {
                return;
            }

            // Stop and clear particles before destroying the instance.
            var particleSystems = instance.GetComponentsInChildren<ParticleSystem>(true);
            for (int index = 0; index < particleSystems.Length; index++)
            {
                particleSystems[index].Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }

            if (Application.isPlaying)
            {
                Destroy(instance);
            }
            else
            {
                DestroyImmediate(instance);
            }
        }

        /// <summary>
        /// Reads the current values instead of event arguments. Transfers, Configure, expansion and
        /// restoration use it to notify listeners after changing the water or capacity themselves.
        /// </summary>
        private void RaiseWaterChanged()
        {
            RefreshVisual();
            WaterChanged?.Invoke(CurrentWater, Capacity);
            RaiseVisualWaterLevelChanged();
        }

        /// <summary>
        /// Passes the fractional VisibleWaterAmount, so listeners can show progress between whole
        /// units.
        /// </summary>
        private void RaiseVisualWaterLevelChanged()
        {
            VisualWaterLevelChanged?.Invoke(VisibleWaterAmount, Capacity);
        }
    }
}
