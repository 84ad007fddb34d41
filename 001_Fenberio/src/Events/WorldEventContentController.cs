/*
 * Turns world event start and end notifications into scene content: one hidden effect object per
 * event definition, spawned prefab instances placed by sampling helpers, proximity speech bubbles,
 * and screen-space target markers. Effects are created inactive ahead of time from the catalog,
 * the spawn entries and the event schedule, then switched on and off as events start and end.
 * Spawning and despawning both go through RefreshSpawnAvailability, which also reruns on day/night
 * changes. The spawned map is the shared record that despawning and the half-second marker refresh
 * in Update both read. Markers are keyed by target object, and removed instances may play a
 * departure before they are destroyed.
 */
using System;
using System.Collections.Generic;
using Fenberio.Core;
using Fenberio.Farming;
using Fenberio.Inventory;
using Fenberio.Exploration;
using Fenberio.Economy;
using Fenberio.UI;
using Fenberio.World;
using Fenberio.World.ResourcePlacement;
using TMPro;
using UnityEngine;

namespace Fenberio.Events
{
    /// <summary>
    /// Keeps per-definition instance and effect maps plus a per-target marker map, and subscribes
    /// to static event sources while enabled.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Events/World Event Content Controller")]
    public sealed class WorldEventContentController : MonoBehaviour
    {
        /// <summary>
        /// Measured in unscaled time, so markers keep refreshing while Time.timeScale is zero.
        /// </summary>
        private const float NpcIndicatorRefreshInterval = 0.5f;

        /// <summary>
        /// Several entries may name the same definition; SpawnFor handles each one separately. Null
        /// entries are skipped everywhere.
        /// </summary>
        [SerializeField] private List<WorldEventSpawnEntry> entries = new List<WorldEventSpawnEntry>();
        /// <summary>
        /// Prepared effects fall back to this component's transform when this is null. Spawned
        /// instances are passed this value as is, so a null value puts them at the scene root.
        /// </summary>
        [SerializeField] private Transform spawnedParent;
        [SerializeField, Tooltip("事件 NPC 世界气泡使用的中文 TMP 字体。")] private TMP_FontAsset npcSpeechBubbleFont;
        [SerializeField, Tooltip("事件 NPC 的世界空间气泡框 Prefab。")] private NpcSpeechBubbleView npcSpeechBubblePrefab;
        [Header("World Event Target Indicator"), SerializeField, Tooltip("事件 NPC、任务和事件生成宝箱使用的屏内头顶／屏外方向标记。")]
        private TutorialPlantTargetIndicatorView npcTargetIndicatorPrefab;
        /// <summary>
        /// Both paddings are passed unchanged to every marker's Bind call and are clamped at zero
        /// in OnValidate.
        /// </summary>
        [SerializeField, Min(0f)] private float npcTargetIndicatorEdgePadding = 24f;
        [SerializeField, Min(0f)] private float npcTargetIndicatorHeadPadding = 18f;
        [SerializeField] private FeatureDebugSettings debug = new FeatureDebugSettings();

        [Header("Treasure Spawn"), SerializeField, Min(1), Tooltip("每次宝箱事件寻找合法落点时允许的最大采样次数。")]
        private int treasureSpawnSamplingAttempts = 96;
        [SerializeField, Min(0.05f), Tooltip("宝箱落点对齐并检查的寻路单元格尺寸，应与局内寻路网格一致。")]
        private float treasureNavigationCellSize = 1f;
        [SerializeField, Min(0f), Tooltip("宝箱落点查询障碍时使用的角色安全边距，应与角色寻路一致。")]
        private float treasureNavigationAgentPadding = 0.12f;
        [Header("Merchant Spawn"), SerializeField, Min(0f), Tooltip("商人生成点与家的最小平面距离。")]
        private float merchantMinimumHomeDistance = 3f;
        /// <summary>
        /// At use time a maximum below the minimum is raised to the minimum. For example, min 3 and
        /// max 2 search at exactly 3 m.
        /// </summary>
        [SerializeField, Min(0f), Tooltip("商人生成点与家的最大平面距离。")]
        private float merchantMaximumHomeDistance = 20f;
        [SerializeField, Min(1), Tooltip("商人寻找合法落点时允许的最大采样次数。")]
        private int merchantSpawnSamplingAttempts = 96;
        [SerializeField, Min(0.05f), Tooltip("商人生成点对齐并检查的寻路单元格尺寸。")]
        private float merchantNavigationCellSize = 1f;
        [SerializeField, Min(0f), Tooltip("商人生成点查询障碍时使用的角色安全边距。")]
        private float merchantNavigationAgentPadding = 0.12f;

        /// <summary>
        /// Lists may hold references to destroyed instances until HasLivingInstance prunes them.
        /// DestroySpawned empties a list but keeps its key.
        /// </summary>
        private readonly Dictionary<WorldEventDefinition, List<GameObject>> spawned = new Dictionary<WorldEventDefinition, List<GameObject>>();
        /// <summary>
        /// At most one inactive effect per definition. It is created lazily and recreated if the
        /// stored object has been destroyed.
        /// </summary>
        private readonly Dictionary<WorldEventDefinition, GameObject> preparedEffects = new Dictionary<WorldEventDefinition, GameObject>();
        /// <summary>
        /// Instances whose departure has begun, so a second DestroySpawned call before the
        /// departure callback does not start another departure or destroy.
        /// </summary>
        private readonly HashSet<GameObject> departing = new HashSet<GameObject>();
        /// <summary>
        /// Targets are spawned instances and quest board objects. A target whose marker already
        /// exists never gets a second one.
        /// </summary>
        private readonly Dictionary<GameObject, TutorialPlantTargetIndicatorView> npcTargetIndicators = new Dictionary<GameObject, TutorialPlantTargetIndicatorView>();
        /// <summary>
        /// Scratch list reused on each refresh so the marker map is never changed while it is being
        /// enumerated.
        /// </summary>
        private readonly List<GameObject> staleNpcIndicatorTargets = new List<GameObject>();
        /// <summary>
        /// Buffer refilled on every treasure search.
        /// </summary>
        private readonly List<ResourcePlacementPolygon> treasurePlacementPolygons = new List<ResourcePlacementPolygon>();
        /// <summary>
        /// Shared by treasure, river-god and merchant placement and by chest yaw. It is seeded
        /// once, lazily, in ResolveContentPlacementRandom.
        /// </summary>
        private System.Random treasurePlacementRandom;
        private float nextNpcIndicatorRefreshTime;

        /// <summary>
        /// Replaces the entries without spawning anything. Effects for new entries are still
        /// created lazily when their event starts. A null parent is stored as is.
        /// </summary>
        public void Configure(IEnumerable<WorldEventSpawnEntry> spawnEntries, Transform contentParent = null)
        {
            entries.Clear();
            if (spawnEntries != null)
                entries.AddRange(spawnEntries);
            spawnedParent = contentParent;
        }

        /// <summary>
        /// The subscriptions are to static events, so OnDisable removes each one to avoid callbacks
        /// on a disabled or destroyed component. Views whose names carry the wild-plant prefix are
        /// cleared first.
        /// </summary>
        private void OnEnable()
        {
            DestroyLegacyWildPlantTargetIndicators();
            WorldEventSystem.EventStarted += HandleEventStarted;
            WorldEventSystem.EventEnded += HandleEventEnded;
            TimeController.OnNightStarted += HandleDayNightPhaseChanged;
            TimeController.OnNightEnded += HandleDayNightPhaseChanged;
            QuestBoard.AvailabilityChanged += RefreshQuestBoardTargetIndicators;
        }

        /// <summary>
        /// Events already active before this point never raised EventStarted here, so their effects
        /// and spawns are applied now. Effects and scene bubbles are set up even when no event
        /// system exists.
        /// </summary>
        private void Start()
        {
            PrepareCatalogEffects();
            PrepareEntryEffects();
            AttachSceneEntitySpeechBubbles();
            WorldEventSystem system = WorldEventSystem.Instance;
            if (system == null)
                return;

            PrepareScheduledEffects(system);
            for (int index = 0; index < system.ActiveEvents.Count; index++)
            {
                SetEffectActive(system.ActiveEvents[index], true);
                RefreshSpawnAvailability(system.ActiveEvents[index]);
            }
        }

        /// <summary>
        /// Throttles the marker refresh to once per interval instead of every frame. With no marker
        /// prefab, nothing is refreshed.
        /// </summary>
        private void Update()
        {
            if (npcTargetIndicatorPrefab == null || Time.unscaledTime < nextNpcIndicatorRefreshTime)
                return;
            nextNpcIndicatorRefreshTime = Time.unscaledTime + NpcIndicatorRefreshInterval;
            RefreshNpcTargetIndicators();
            RefreshQuestBoardTargetIndicators();
        }

        /// <summary>
        /// Only markers are destroyed; spawned instances and prepared effects stay in the scene.
        /// </summary>
        private void OnDisable()
        {
            WorldEventSystem.EventStarted -= HandleEventStarted;
            WorldEventSystem.EventEnded -= HandleEventEnded;
            TimeController.OnNightStarted -= HandleDayNightPhaseChanged;
            TimeController.OnNightEnded -= HandleDayNightPhaseChanged;
            QuestBoard.AvailabilityChanged -= RefreshQuestBoardTargetIndicators;
            DestroyAllNpcTargetIndicators();
        }

        private void HandleEventStarted(WorldEventDefinition definition, GameDate date)
        {
            SetEffectActive(definition, true);
            RefreshSpawnAvailability(definition);
        }

        /// <summary>
        /// The effect is always hidden. Instances are removed if any entry for this definition asks
        /// for it, and then every instance of the definition goes, whichever entry spawned it.
        /// </summary>
        private void HandleEventEnded(WorldEventDefinition definition, GameDate date)
        {
            SetEffectActive(definition, false);
            for (int index = 0; index < entries.Count; index++)
            {
                WorldEventSpawnEntry entry = entries[index];
                if (entry != null && entry.Definition == definition && entry.DestroyWhenEventEnds)
                {
                    DestroySpawned(definition);
                    return;
                }
            }
        }

        /// <summary>
        /// The day argument is not used. Only active NPC events with a restricted appearance period
        /// are rechecked, because all-day NPCs do not change with the phase.
        /// </summary>
        private void HandleDayNightPhaseChanged(int day)
        {
            WorldEventSystem system = WorldEventSystem.Instance;
            if (system == null)
                return;
            for (int index = 0; index < system.ActiveEvents.Count; index++)
            {
                WorldEventDefinition definition = system.ActiveEvents[index];
                if (definition != null && definition.IsNpcEvent && definition.NpcAppearance != NpcAppearancePeriod.AllDay)
                    RefreshSpawnAvailability(definition);
            }
        }

        /// <summary>
        /// Spawns while the definition reports availability for the current phase; otherwise it
        /// starts removing the instances it has.
        /// </summary>
        private void RefreshSpawnAvailability(WorldEventDefinition definition)
        {
            if (definition == null)
                return;
            bool available = definition.IsNpcAvailableAt(IsNightNow());
            if (available)
                SpawnFor(definition);
            else
                DestroySpawned(definition);
        }

        /// <summary>
        /// Without a TimeController this counts as daytime.
        /// </summary>
        private static bool IsNightNow()
        {
            return TimeController.Instance != null && TimeController.Instance.IsNight;
        }

        /// <summary>
        /// Definitions repeated across the schedule, catalog and entries are harmless because
        /// PrepareEffect returns an existing effect.
        /// </summary>
        private void PrepareScheduledEffects(WorldEventSystem system)
        {
            if (system == null)
                return;

            for (int index = 0; index < system.Schedule.Count; index++)
            {
                WorldEventScheduleEntry entry = system.Schedule[index];
                if (entry != null)
                    PrepareEffect(entry.Definition);
            }
        }

        private void PrepareCatalogEffects()
        {
            WorldEventCatalog catalog = WorldEventCatalog.LoadDefault();
            if (catalog == null)
                return;

            for (int index = 0; index < catalog.Events.Count; index++)
                PrepareEffect(catalog.Events[index]);
        }

        private void PrepareEntryEffects()
        {
            for (int index = 0; index < entries.Count; index++)
            {
                WorldEventSpawnEntry entry = entries[index];
                if (entry != null)
                    PrepareEffect(entry.Definition);
            }
        }

        /// <summary>
        /// Returns null for definitions without an effect prefab. Otherwise it builds the effect at
        /// the parent's pose as a child and deactivates it before anything can show it.
        /// </summary>
        private GameObject PrepareEffect(WorldEventDefinition definition)
        {
            if (definition == null || definition.EffectPrefab == null)
                return null;

            GameObject existing;
            if (preparedEffects.TryGetValue(definition, out existing) && existing != null)
                return existing;

            Transform parent = spawnedParent != null ? spawnedParent : transform;
            GameObject effect = Instantiate(definition.EffectPrefab, parent.position, parent.rotation, parent);
            effect.name = definition.EffectPrefab.name + " (" + definition.DisplayName + ")";
            effect.SetActive(false);
            preparedEffects[definition] = effect;
            debug.Log(this, nameof(WorldEventContentController), "Prepared effect " + definition.EffectPrefab.name + " for event " + definition.EventId + ".");
            return effect;
        }

        /// <summary>
        /// Returns early when the effect is already in the requested state, so repeated start or
        /// end calls do not log twice.
        /// </summary>
        private void SetEffectActive(WorldEventDefinition definition, bool active)
        {
            GameObject effect = PrepareEffect(definition);
            if (effect == null || effect.activeSelf == active)
                return;

            effect.SetActive(active);
            debug.Log(this, nameof(WorldEventContentController), "Event effect " + definition.EventId + " active=" + active + ".");
        }

        /// <summary>
        /// Availability is checked again because Start and event handlers call this directly.
        /// </summary>
        private void SpawnFor(WorldEventDefinition definition)
        {
            if (definition == null || !definition.IsNpcAvailableAt(IsNightNow()))
                return;

            for (int entryIndex = 0; entryIndex < entries.Count; entryIndex++)
            {
                WorldEventSpawnEntry entry = entries[entryIndex];
                if (entry == null || entry.Definition != definition || entry.Prefab == null)
                    continue;
                List<GameObject> instances;
                // For single-instance entries, any living instance of the definition, including
                // one from another entry, blocks a new spawn.
                if (!entry.AllowMultipleInstances && spawned.TryGetValue(definition, out instances) && HasLivingInstance(instances))
                    continue;

                // The spawn point's position is the default; the chest, river-god and merchant
                // checks below each replace it with a sampled position or skip the entry.
                Transform spawnPoint = entry.SpawnPoint != null ? entry.SpawnPoint : transform;
                Vector3 spawnPosition = spawnPoint.position;
                TreasureChest chestTemplate = entry.Prefab.GetComponent<TreasureChest>();
                RiverGodExchange riverGodTemplate = entry.Prefab.GetComponent<RiverGodExchange>();
                MerchantShop merchantTemplate = entry.Prefab.GetComponent<MerchantShop>();
                // Filled by the treasure or merchant search and reported in the logs.
                int placementAttempts = 0;
                if (chestTemplate != null && !TryFindTreasureLandingPosition(out spawnPosition, out placementAttempts))
                {
                    Debug.LogWarning("[WorldEventContentController] Skipped treasure event '" + definition.EventId +
                        "': no free navigation cell was found inside an active Global Resource Polygon and outside every Blank Resource Polygon " +
                        "after " + placementAttempts + " attempt(s).", this);
                    continue;
                }
                if (riverGodTemplate != null && !riverGodTemplate.TryChoosePondSpawnPosition(WaterPond.AllActive, ResolveContentPlacementRandom(), out spawnPosition))
                {
                    Debug.LogWarning("[WorldEventContentController] Skipped river-god event '" + definition.EventId + "': no active pond cell was available.", this);
                    continue;
                }
                if (merchantTemplate != null && !TryFindMerchantSpawnPosition(out spawnPosition, out placementAttempts))
                {
                    Debug.LogWarning("[WorldEventContentController] Skipped merchant event '" + definition.EventId +
                        "': no free navigation cell outside farm plots " +
                        "was found between " +
                        merchantMinimumHomeDistance.ToString("0.##") + "m and " +
                        merchantMaximumHomeDistance.ToString("0.##") + "m from home after " +
                        placementAttempts + " attempt(s).", this);
                    continue;
                }

                // Chests get a random yaw from the shared generator, which the treasure search
                // above has already created. Other prefabs use the spawn point's rotation.
                GameObject instance = Instantiate(entry.Prefab, spawnPosition, chestTemplate != null
                    ? Quaternion.Euler(0f, TreasureChestSpawnPlacement.SampleYawDegrees(treasurePlacementRandom), 0f)
                    : spawnPoint.rotation, spawnedParent);
                if (chestTemplate != null)
                {
                    TreasureChest chest = instance.GetComponent<TreasureChest>();
                    if (chest != null)
                    {
                        chest.ConfigureEvent(definition);
                        chest.ConfigureContent(definition.TreasureChestContent);
                        // The chest is told its landing position after it is configured with this
                        // definition and its content.
                        chest.BeginSkyArrival(spawnPosition);
                    }
                }
                RiverGodExchange riverGod = instance.GetComponent<RiverGodExchange>();
                if (riverGod != null)
                    riverGod.ConfigureEvent(definition);
                // Adds a bubble only when the definition has speech text.
                AttachNpcSpeechBubble(instance, definition);
                List<GameObject> bucket;
                if (!spawned.TryGetValue(definition, out bucket))
                {
                    bucket = new List<GameObject>();
                    spawned.Add(definition, bucket);
                }
                // The instance is recorded before its marker is attached, so later refreshes and
                // DestroySpawned can both find it.
                bucket.Add(instance);
                AttachNpcTargetIndicator(instance, definition);
                debug.Log(this, nameof(WorldEventContentController), chestTemplate != null
                    ? "Spawned " + entry.Prefab.name + " for event " + definition.EventId + " at " +
                        spawnPosition + " after " + placementAttempts + " placement attempt(s)."
                    : merchantTemplate != null
                        ? "Spawned " + entry.Prefab.name + " for event " + definition.EventId + " at " +
                            spawnPosition + ", " + Vector3.Distance(spawnPosition, ResolveHomePosition()).ToString("0.##") +
                            "m from home after " + placementAttempts + " placement attempt(s)."
                        : "Spawned " + entry.Prefab.name + " for event " + definition.EventId + ".");
            }
        }

        /// <summary>
        /// Fails with zero attempts when there is no HomeStorage. The sampled point must fall in
        /// the ring between the clamped minimum and maximum distance from home, pass the blocking
        /// predicate and lie outside every farm plot. A point is blocked when the baked grid blocks
        /// it or the snapshot blocks the cell within half a cell of it. A null snapshot blocks
        /// nothing.
        /// </summary>
        private bool TryFindMerchantSpawnPosition(out Vector3 spawnPosition, out int attemptsUsed)
        {
            HomeStorage home = FindObjectOfType<HomeStorage>();
            if (home == null)
            {
                spawnPosition = default;
                attemptsUsed = 0;
                return false;
            }

            float cellSize = Mathf.Max(0.05f, merchantNavigationCellSize);
            int riverGenerationId;
            PlanarNavigationSnapshot navigation = PlanarNavigationWorld.GetSnapshot(ExplorationMovementPlane.WorldXZ,
                Mathf.Max(0f, merchantNavigationAgentPadding), cellSize, out riverGenerationId);
            FarmPlot[] plots = FindObjectsOfType<FarmPlot>();

            return MerchantSpawnPlacement.TryFindSpawnPosition(home.transform.position,
                Mathf.Max(0f, merchantMinimumHomeDistance), Mathf.Max(merchantMinimumHomeDistance, merchantMaximumHomeDistance),
                cellSize, Mathf.Max(1, merchantSpawnSamplingAttempts), ResolveContentPlacementRandom(),
                point => navigation != null && (navigation.UsesBakedGrid && navigation.BakedGrid.BlocksPoint(point) ||
                    navigation.BlocksCell(point, cellSize * 0.5f)),
                point => IsInsideAnyFarmPlot(plots, point), out spawnPosition, out attemptsUsed);
        }

        /// <summary>
        /// Only active, enabled plots count; a null list means no point is inside.
        /// </summary>
        private static bool IsInsideAnyFarmPlot(IReadOnlyList<FarmPlot> plots, Vector3 point)
        {
            for (int index = 0; plots != null && index < plots.Count; index++)
            {
                FarmPlot plot = plots[index];
                if (plot != null && plot.isActiveAndEnabled && plot.ContainsWorldPoint(point))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Falls back to this controller's position; it is used only for the distance in the spawn
        /// log.
        /// </summary>
        private Vector3 ResolveHomePosition()
        {
            HomeStorage home = FindObjectOfType<HomeStorage>();
            return home != null ? home.transform.position : transform.position;
        }

        /// <summary>
        /// Re-reads every placement polygon on each call, so polygons added or removed since the
        /// last search are counted. Blocking here uses only the cell check, with no baked-grid
        /// test.
        /// </summary>
        private bool TryFindTreasureLandingPosition(out Vector3 landingPosition, out int attemptsUsed)
        {
            treasurePlacementPolygons.Clear();
            ResourcePlacementPolygon[] placementPolygons = FindObjectsOfType<ResourcePlacementPolygon>();
            treasurePlacementPolygons.AddRange(placementPolygons);
            float cellSize = Mathf.Max(0.05f, treasureNavigationCellSize);
            int riverGenerationId;
            PlanarNavigationSnapshot navigation = PlanarNavigationWorld.GetSnapshot(
                ExplorationMovementPlane.WorldXZ,
                Mathf.Max(0f, treasureNavigationAgentPadding),
                cellSize,
                out riverGenerationId);
            // The helper receives the field itself, so the generator must exist before the call.
            if (treasurePlacementRandom == null)
                ResolveContentPlacementRandom();
            return TreasureChestSpawnPlacement.TryFindSpawnPosition(
                treasurePlacementPolygons,
                cellSize,
                Mathf.Max(1, treasureSpawnSamplingAttempts),
                treasurePlacementRandom,
                point => navigation != null && navigation.BlocksCell(point, cellSize * 0.5f),
                out landingPosition,
                out attemptsUsed);
        }

        /// <summary>
        /// Seeds from tick count, instance ID and frame count, once for this component's lifetime;
        /// every later call returns the same generator.
        /// </summary>
        private System.Random ResolveContentPlacementRandom()
        {
            if (treasurePlacementRandom == null)
            {
                int seed = Environment.TickCount ^ GetInstanceID() ^ Time.frameCount;
                treasurePlacementRandom = new System.Random(seed);
            }
            return treasurePlacementRandom;
        }

        /// <summary>
        /// Markers go at once, but instances with a departure handler are destroyed only when the
        /// handler calls back. The list is cleared right away, so a respawn can happen while an old
        /// instance is still leaving.
        /// </summary>
        private void DestroySpawned(WorldEventDefinition definition)
        {
            List<GameObject> instances;
            if (!spawned.TryGetValue(definition, out instances))
                return;

            for (int index = 0; index < instances.Count; index++)
            {
                GameObject instance = instances[index];
                // Add returns false for an instance that is already departing, which skips it.
                if (instance == null || !departing.Add(instance))
                    continue;
                DestroyNpcTargetIndicator(instance);

                IWorldEventDepartureHandler departureHandler = FindDepartureHandler(instance);
                if (departureHandler != null)
                {
                    // The callback may run frames later. The Unity null check skips Destroy if
                    // something else has already destroyed the object.
                    departureHandler.BeginDeparture(() =>
                    {
                        departing.Remove(instance);
                        if (instance != null)
                            Destroy(instance);
                    });
                }
                else
                {
                    // The instance is taken out of the departing set before being destroyed, so
                    // the set only holds pending departures.
                    departing.Remove(instance);
                    Destroy(instance);
                }
            }
            instances.Clear();
        }

        /// <summary>
        /// Reuses an existing bubble component on the instance, or adds one, then reconfigures it
        /// from the definition each time.
        /// </summary>
        private NpcProximitySpeechBubble AttachNpcSpeechBubble(GameObject instance, WorldEventDefinition definition)
        {
            if (instance == null || definition == null || string.IsNullOrWhiteSpace(definition.NpcSpeechBubbleText))
                return null;
            NpcProximitySpeechBubble bubble = instance.GetComponent<NpcProximitySpeechBubble>();
            if (bubble == null)
                bubble = instance.AddComponent<NpcProximitySpeechBubble>();
            bubble.Configure(definition.NpcSpeechBubbleText, definition.NpcSpeechBubbleRadius, definition.NpcSpeechBubbleOffset,
                npcSpeechBubbleFont, npcSpeechBubblePrefab);
            return bubble;
        }

        /// <summary>
        /// Scans every MonoBehaviour, inactive ones included, and keeps those in a valid scene that
        /// implement the scene-entity interface and name an event the catalog knows.
        /// </summary>
        private void AttachSceneEntitySpeechBubbles()
        {
            WorldEventCatalog catalog = WorldEventCatalog.LoadDefault();
            if (catalog == null)
                return;
            MonoBehaviour[] behaviours = FindObjectsOfType<MonoBehaviour>(true);
            for (int index = 0; index < behaviours.Length; index++)
            {
                MonoBehaviour behaviour = behaviours[index];
                if (behaviour == null || !behaviour.gameObject.scene.IsValid())
                    continue;
                IWorldEventSceneEntity sceneEntity = behaviour as IWorldEventSceneEntity;
                WorldEventDefinition definition;
                if (sceneEntity == null || string.IsNullOrWhiteSpace(sceneEntity.WorldEventId) ||
                    !catalog.TryFind(sceneEntity.WorldEventId, out definition))
                    continue;
                ApplySceneEntityConfiguration(behaviour.gameObject, definition);
                if (!string.IsNullOrWhiteSpace(definition.NpcSpeechBubbleText))
                    AttachNpcSpeechBubble(behaviour.gameObject, definition);
            }
        }

        /// <summary>
        /// Only wishing wells are configured from the definition; other components are left as they
        /// are.
        /// </summary>
        private static void ApplySceneEntityConfiguration(GameObject instance, WorldEventDefinition definition)
        {
            if (instance == null || definition == null)
                return;
            WishingWellOffering wishingWell = instance.GetComponent<WishingWellOffering>();
            if (wishingWell != null)
                wishingWell.ConfigureEvent(definition);
        }

        /// <summary>
        /// Returns null when the target should not be shown, there is no prefab, or no canvas or
        /// layer can be found. An existing live marker for the target is returned instead of a new
        /// one.
        /// </summary>
        private TutorialPlantTargetIndicatorView AttachNpcTargetIndicator(GameObject instance, WorldEventDefinition definition)
        {
            if (!ShouldShowWorldEventTargetIndicator(instance, definition) || npcTargetIndicatorPrefab == null)
                return null;
            Canvas canvas = FindNpcTargetIndicatorCanvas();
            if (canvas == null)
                return null;
            RectTransform layer = EnsureNpcTargetIndicatorLayer(canvas.transform as RectTransform);
            if (layer == null)
                return null;
            TutorialPlantTargetIndicatorView indicator;
            if (npcTargetIndicators.TryGetValue(instance, out indicator) && indicator != null)
                return indicator;
            indicator = Instantiate(npcTargetIndicatorPrefab, layer, false);
            indicator.name = "NpcTargetIndicator_" + instance.name;
            indicator.Bind(instance, ResolveNpcTargetIcon(instance, definition), canvas, npcTargetIndicatorEdgePadding, npcTargetIndicatorHeadPadding);
            npcTargetIndicators[instance] = indicator;
            return indicator;
        }

        /// <summary>
        /// A treasure target is shown only while its chest is bound to this same definition and
        /// unopened; a treasure definition on an object without a chest is never shown.
        /// </summary>
        public static bool ShouldShowWorldEventTargetIndicator(GameObject instance, WorldEventDefinition definition)
        {
            if (instance == null || definition == null)
                return false;
            if (definition.Category == WorldEventCategory.Treasure)
            {
                TreasureChest chest = instance.GetComponent<TreasureChest>();
                return chest != null && chest.ActiveEvent == definition && !chest.IsOpened;
            }

            // Only NPC and quest events get a marker.
            return definition.IsNpcEvent || definition.Category == WorldEventCategory.Quest;
        }

        /// <summary>
        /// Prefers the definition's calendar icon, then the sprite of the first SpriteRenderer
        /// under the instance, inactive ones included; otherwise null.
        /// </summary>
        private static Sprite ResolveNpcTargetIcon(GameObject instance, WorldEventDefinition definition)
        {
            if (definition != null && definition.CalendarIcon != null)
                return definition.CalendarIcon;
            SpriteRenderer renderer = instance != null ? instance.GetComponentInChildren<SpriteRenderer>(true) : null;
            return renderer != null ? renderer.sprite : null;
        }

        /// <summary>
        /// Considers only active root canvases. One named ExplorationHUD wins at once; otherwise
        /// the first non-world-space canvas found is used, or null if there is none.
        /// </summary>
        private static Canvas FindNpcTargetIndicatorCanvas()
        {
            Canvas[] canvases = FindObjectsOfType<Canvas>(true);
            Canvas fallback = null;
            for (int index = 0; index < canvases.Length; index++)
            {
                Canvas candidate = canvases[index];
                if (candidate == null || !candidate.isRootCanvas || !candidate.gameObject.activeInHierarchy)
                    continue;
                if (candidate.name == "ExplorationHUD")
                    return candidate;
                if (fallback == null && candidate.renderMode != RenderMode.WorldSpace)
                    fallback = candidate;
            }
            return fallback;
        }

        /// <summary>
        /// Finds or creates the layer, stretches it over the whole canvas, and moves it to just
        /// after the last child named EnemyOffscreenIndicators, or to index 0 without one. For
        /// children [NpcTargetIndicators, X, EnemyOffscreenIndicators], the insertion index is 3,
        /// clamped to 2, so the layer moves to the end.
        /// </summary>
        public static RectTransform EnsureNpcTargetIndicatorLayer(RectTransform canvasRect)
        {
            if (canvasRect == null)
                return null;
            RectTransform layer = null;
            int insertionIndex = 0;
            for (int index = 0; index < canvasRect.childCount; index++)
            {
                Transform child = canvasRect.GetChild(index);
                if (child.name == "EnemyOffscreenIndicators")
                    insertionIndex = child.GetSiblingIndex() + 1;
                if (child.name == "NpcTargetIndicators")
                    layer = child as RectTransform;
            }

            if (layer == null)
            {
                GameObject layerObject = new GameObject("NpcTargetIndicators", typeof(RectTransform));
                layerObject.layer = canvasRect.gameObject.layer;
                layer = layerObject.GetComponent<RectTransform>();
                layer.SetParent(canvasRect, false);
            }
            layer.anchorMin = Vector2.zero;
            layer.anchorMax = Vector2.one;
            layer.pivot = new Vector2(0.5f, 0.5f);
            layer.offsetMin = Vector2.zero;
            layer.offsetMax = Vector2.zero;
            // Draw event markers directly above the enemy off-screen indicators.
            if (layer.parent == canvasRect)
                layer.SetSiblingIndex(Mathf.Clamp(insertionIndex, 0, Mathf.Max(0, canvasRect.childCount - 1)));
            return layer;
        }

        /// <summary>
        /// The entry is removed before the view is destroyed, so the map never points at a view
        /// scheduled for destruction.
        /// </summary>
        private void DestroyNpcTargetIndicator(GameObject instance)
        {
            TutorialPlantTargetIndicatorView indicator;
            if (instance == null || !npcTargetIndicators.TryGetValue(instance, out indicator))
                return;

            npcTargetIndicators.Remove(instance);
            if (indicator != null)
                Destroy(indicator.gameObject);
        }

        /// <summary>
        /// First drops entries whose target or view is gone, or whose chest should no longer be
        /// shown, such as an opened chest. Then it reattaches markers for living NPC and treasure
        /// instances; AttachNpcTargetIndicator leaves existing ones alone, so only missing markers
        /// are created.
        /// </summary>
        private void RefreshNpcTargetIndicators()
        {
            staleNpcIndicatorTargets.Clear();
            foreach (KeyValuePair<GameObject, TutorialPlantTargetIndicatorView> pair in npcTargetIndicators)
            {
                TreasureChest chest = pair.Key != null ? pair.Key.GetComponent<TreasureChest>() : null;
                if (pair.Key == null || pair.Value == null ||
                    (chest != null && !ShouldShowWorldEventTargetIndicator(pair.Key, chest.ActiveEvent)))
                {
                    staleNpcIndicatorTargets.Add(pair.Key);
                }
            }

            for (int index = 0; index < staleNpcIndicatorTargets.Count; index++)
            {
                GameObject target = staleNpcIndicatorTargets[index];
                if (target != null)
                    DestroyNpcTargetIndicator(target);
                else
                    npcTargetIndicators.Remove(target);
            }

            foreach (KeyValuePair<WorldEventDefinition, List<GameObject>> pair in spawned)
            {
                if (pair.Key == null || pair.Value == null ||
                    (!pair.Key.IsNpcEvent && pair.Key.Category != WorldEventCategory.Treasure)) continue;
                for (int index = 0; index < pair.Value.Count; index++)
                {
                    GameObject instance = pair.Value[index];
                    if (instance != null)
                        AttachNpcTargetIndicator(instance, pair.Key);
                }
            }
        }

        /// <summary>
        /// Also runs when quest board availability changes. Boards with a pending offer and an
        /// active event get a marker; all other boards lose theirs.
        /// </summary>
        private void RefreshQuestBoardTargetIndicators()
        {
            QuestBoard[] boards = FindObjectsOfType<QuestBoard>(true);
            for (int index = 0; index < boards.Length; index++)
            {
                QuestBoard board = boards[index];
                if (board == null)
                    continue;
                if (board.HasPendingOffer && board.ActiveEvent != null)
                    AttachNpcTargetIndicator(board.gameObject, board.ActiveEvent);
                else
                    DestroyNpcTargetIndicator(board.gameObject);
            }
        }

        private void DestroyAllNpcTargetIndicators()
        {
            foreach (KeyValuePair<GameObject, TutorialPlantTargetIndicatorView> pair in npcTargetIndicators)
            {
                if (pair.Value != null)
                    Destroy(pair.Value.gameObject);
            }
            npcTargetIndicators.Clear();
            staleNpcIndicatorTargets.Clear();
        }

        /// <summary>
        /// Destroys every indicator view, inactive ones included, whose name starts with the
        /// wild-plant prefix.
        /// </summary>
        private static void DestroyLegacyWildPlantTargetIndicators()
        {
            TutorialPlantTargetIndicatorView[] legacyIndicators = FindObjectsOfType<TutorialPlantTargetIndicatorView>(true);
            for (int index = 0; index < legacyIndicators.Length; index++)
            {
                TutorialPlantTargetIndicatorView indicator = legacyIndicators[index];
                if (indicator != null && indicator.name.StartsWith("WildPlantTargetIndicator_", StringComparison.Ordinal))
                    Destroy(indicator.gameObject);
            }
        }

        /// <summary>
        /// Returns the first component on the instance or its children, inactive ones included,
        /// that implements the departure handler, or null.
        /// </summary>
        private static IWorldEventDepartureHandler FindDepartureHandler(GameObject instance)
        {
            if (instance == null)
                return null;
            MonoBehaviour[] behaviours = instance.GetComponentsInChildren<MonoBehaviour>(true);
            for (int index = 0; index < behaviours.Length; index++)
            {
                IWorldEventDepartureHandler handler = behaviours[index] as IWorldEventDepartureHandler;
                if (handler != null)
                    return handler;
            }
            return null;
        }

        /// <summary>
        /// Walks from the end so removals do not shift entries still to be checked, and stops at
        /// the first living entry. For [dead, live, dead], index 2 is removed and true is returned
        /// while index 0 stays.
        /// </summary>
        private static bool HasLivingInstance(List<GameObject> list)
        {
            for (int index = list.Count - 1; index >= 0; index--)
            {
                if (list[index] != null) return true;
                list.RemoveAt(index);
            }
            return false;
        }

        /// <summary>
        /// Applies the same floors as the inspector attributes. The maximum home distance is raised
        /// only after the minimum has been clamped.
        /// </summary>
        private void OnValidate()
        {
            treasureSpawnSamplingAttempts = Mathf.Max(1, treasureSpawnSamplingAttempts);
            treasureNavigationCellSize = Mathf.Max(0.05f, treasureNavigationCellSize);
            treasureNavigationAgentPadding = Mathf.Max(0f, treasureNavigationAgentPadding);
            merchantMinimumHomeDistance = Mathf.Max(0f, merchantMinimumHomeDistance);
            merchantMaximumHomeDistance = Mathf.Max(merchantMinimumHomeDistance, merchantMaximumHomeDistance);
            merchantSpawnSamplingAttempts = Mathf.Max(1, merchantSpawnSamplingAttempts);
            merchantNavigationCellSize = Mathf.Max(0.05f, merchantNavigationCellSize);
            merchantNavigationAgentPadding = Mathf.Max(0f, merchantNavigationAgentPadding);
            npcTargetIndicatorEdgePadding = Mathf.Max(0f, npcTargetIndicatorEdgePadding);
            npcTargetIndicatorHeadPadding = Mathf.Max(0f, npcTargetIndicatorHeadPadding);
        }
    }
}
