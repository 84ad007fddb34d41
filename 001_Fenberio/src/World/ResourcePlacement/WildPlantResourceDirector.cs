/*
 * Places native wild plants inside scene placement polygons when a run opens, and adds more as
 * game time passes. Initialize scans the polygons into colony, global and blank lists and loads
 * native species from the plant catalog. It then builds one AreaState per colony and global
 * polygon, holding that area's species pool and its merged guaranteed spawns.
 * PopulateInitialPlants fills the guaranteed spawns, then mature-species coverage, then per-area
 * density, and HandleAbsoluteTimeChanged turns elapsed hours into regrowth pulses capped by each
 * area's living limit. New spawns go through TrySpawnOne, which samples a point and checks region
 * priority, density, navigation clearance and spacing; CaptureTo and RestoreFrom write and rebuild
 * the plants and regrowth timers.
 */
using System;
using System.Collections.Generic;
using Fenberio.Appearance;
using Fenberio.Exploration;
using Fenberio.Farming;
using Fenberio.Farming.Hybridization;
using Fenberio.Gameplay;
using Fenberio.Tutorials;
using UnityEngine;

namespace Fenberio.World.ResourcePlacement
{
    /// <summary>
    /// 控制原生植物资源场景的投放与重生。原生植物标识统一使用
    /// <see cref="PlantDefinition.PlantId"/>。
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/World/野生植物资源投放控制器")]
    public sealed class WildPlantResourceDirector : MonoBehaviour
    {
        /// <summary>
        /// Fraction of opening plants that start mature. It serves as the inspector default and is
        /// clamped to 0..1 by InitialMaturePlantRatio and OnValidate.
        /// </summary>
        public const float DefaultInitialMaturePlantRatio = 0.2f;
        /// <summary>
        /// Default number of native species that may lack a mature wild individual after the
        /// opening; with 12 species this gives a floor of 10.
        /// </summary>
        public const int DefaultMaximumOpeningSpeciesWithoutMaturePlant = 2;

        /// <summary>
        /// Stage given to every plant spawned by a regrowth pulse, so regrown plants always start
        /// from the seed stage.
        /// </summary>
        public static PlantStage RegrowthPopulationStage => PlantStage.Seed;

        /// <summary>
        /// Runtime record for one colony or global polygon; blank polygons never get one. Its index
        /// in spawnStates is also the index of its saved regrowth hours in RunSaveData.
        /// </summary>
        private sealed class AreaState
        {
            public ResourcePlacementPolygon Area;
            /// <summary>
            /// Species this area draws from when no definition is forced: a colony's chosen main
            /// species, or the shared pool for a global area.
            /// </summary>
            public readonly List<PlantDefinition> Species = new List<PlantDefinition>();
            /// <summary>
            /// Hours carried toward the next regrowth pulse; the part below one interval is kept
            /// between time updates.
            /// </summary>
            public double AccumulatedRegrowthHours;
            /// <summary>
            /// Guaranteed opening spawns resolved from the polygon, with one entry per definition
            /// after duplicate entries are summed.
            /// </summary>
            public readonly List<OpeningSpawnRequirement> OpeningRequirements = new List<OpeningSpawnRequirement>();
        }

        /// <summary>
        /// One resolved guaranteed opening spawn: a definition and how many living individuals of
        /// it the area must hold.
        /// </summary>
        private sealed class OpeningSpawnRequirement
        {
            public PlantDefinition Definition;
            public int Amount;
        }

        /// <summary>
        /// Used both to load native species and to resolve saved plant IDs in RestoreFrom.
        /// </summary>
        [Header("植物来源")]
        [SerializeField]
        [Tooltip("留空时自动加载 Resources/Catalogs/PlantCatalog。")]
        private PlantCatalog plantCatalog;
        /// <summary>
        /// Parent for spawned plants. When unset, ResolvePlantRoot reuses or creates a child named
        /// "Wild Plants" under this object.
        /// </summary>
        [SerializeField]
        [Tooltip("运行时生成的野生植物父节点。留空时由控制器自动创建。")]
        private Transform spawnedPlantRoot;
        /// <summary>
        /// Seeds the single System.Random shared by shuffles, species picks, stage rolls, point
        /// sampling and density rolls, so the whole distribution depends on the order of those
        /// calls.
        /// </summary>
        [SerializeField]
        [Tooltip("0 表示每局使用随机种子；非 0 时可复现同一套分布。")]
        private int randomSeed;

        /// <summary>
        /// Has no effect while a TutorialDirector exists in the scene; the opening then waits for
        /// ReleaseOpeningPopulation.
        /// </summary>
        [Header("启动")]
        [SerializeField]
        [Tooltip("启用后在场景开始时立即按照各多边形的开局数量生成。")]
        private bool populateOnStart = true;
        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("开局投放的野生植物中，直接处于成熟阶段的概率；其余植物统一处于第一个生长状态。")]
        [InspectorName("初始成熟植物比例")]
        private float initialMaturePlantRatio = DefaultInitialMaturePlantRatio;
        /// <summary>
        /// Read through MaximumOpeningSpeciesWithoutMaturePlant, which floors it at zero.
        /// </summary>
        [SerializeField]
        [Min(0)]
        [Tooltip("开局投放完成后，允许没有成熟野生个体的原生植物种类上限。默认 2；例如共有 12 种原生植物时，会优先保证至少 10 种各有一株成熟野生植物。其余个体仍按“初始成熟植物比例”决定阶段。")]
        [InspectorName("开局最多缺少成熟植物种类数")]
        private int maximumOpeningSpeciesWithoutMaturePlant = DefaultMaximumOpeningSpeciesWithoutMaturePlant;

        /// <summary>
        /// Clearance passed to IsNavigationSpawnPointAllowed for every candidate point. It is also
        /// the agent padding of the fallback snapshot when no baked grid is found.
        /// </summary>
        [Header("合法位置")]
        [SerializeField]
        [Min(0f)]
        [Tooltip("导航阻挡查询的半径，同时为植物留出障碍安全距离。")]
        private float navigationClearanceRadius = 0.25f;
        /// <summary>
        /// Also the reference size when ResolveBakedNavigationGrid picks among several baked grids:
        /// the grid with the closest cell size wins.
        /// </summary>
        [SerializeField]
        [Min(0.05f)]
        [Tooltip("场景没有有效烘焙网格时，获取导航快照使用的备用格子尺寸。")]
        private float navigationGridCellSize = 1f;

        /// <summary>
        /// When set, LogSummary runs after Initialize, after an opening fill, and after a restore.
        /// </summary>
        [Header("调试")]
        [SerializeField]
        private bool logPopulationSummary;

        /// <summary>
        /// Valid polygons sorted into three roles by ScanAreas. Blank polygons only exclude points,
        /// and colony polygons outrank global ones where they overlap.
        /// </summary>
        private readonly List<ResourcePlacementPolygon> globalAreas = new List<ResourcePlacementPolygon>();
        private readonly List<ResourcePlacementPolygon> colonyAreas = new List<ResourcePlacementPolygon>();
        private readonly List<ResourcePlacementPolygon> blankAreas = new List<ResourcePlacementPolygon>();
        /// <summary>
        /// Colony states come first, in colonyAreas order, followed by global states in globalAreas
        /// order; saved regrowth hours follow this order.
        /// </summary>
        private readonly List<AreaState> spawnStates = new List<AreaState>();
        /// <summary>
        /// Catalog plants that are not hybrids and have a seed item, rebuilt by LoadNativePlants.
        /// </summary>
        private readonly List<PlantDefinition> nativePlants = new List<PlantDefinition>();
        /// <summary>
        /// Species claimed as a main species by any colony. AddSelectedSpecies uses it to prefer
        /// unclaimed species, and global areas get the natives not in it.
        /// </summary>
        private readonly HashSet<PlantDefinition> mainSpecies = new HashSet<PlantDefinition>();

        /// <summary>
        /// Created in Initialize. Methods that use it without a null check assume Initialize has
        /// already run.
        /// </summary>
        private System.Random random;
        /// <summary>
        /// Last game hour seen, used to compute the regrowth delta. It is reset whenever a run
        /// starts or a save is restored, so no backlog of hours is counted.
        /// </summary>
        private double lastAbsoluteHours;
        /// <summary>
        /// Set at the start of Initialize, before any work, so a nested call made during
        /// initialization returns at once.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// False while the opening is deferred. While false, regrowth hours do not accumulate and
        /// EnsureOpeningPopulationForNewRun does not spawn.
        /// </summary>
        private bool openingPopulationReleased;

        public float InitialMaturePlantRatio => Mathf.Clamp01(initialMaturePlantRatio);
        public bool OpeningPopulationReleased => openingPopulationReleased;
        public int MaximumOpeningSpeciesWithoutMaturePlant => Mathf.Max(0, maximumOpeningSpeciesWithoutMaturePlant);
        /// <summary>
        /// Recomputed on every read from the current native list, so it follows any rescan.
        /// </summary>
        public int MinimumOpeningMatureSpeciesCount => ResolveMinimumOpeningMatureSpeciesCount(
            BuildValidSpeciesPool(nativePlants).Count,
            MaximumOpeningSpeciesWithoutMaturePlant);

        /// <summary>
        /// Returns how many native species must end the opening with a mature individual: the
        /// species count minus the allowed gap, with the gap clamped to 0..count. For 12 species
        /// and a gap of 2 it returns 10. For 1 species and a gap of 2, the gap clamps to 1 and the
        /// result is 0. A negative gap counts as 0, so every species is required.
        /// </summary>
        public static int ResolveMinimumOpeningMatureSpeciesCount(int nativeSpeciesCount, int maximumMissingSpecies)
        {
            int safeSpeciesCount = Mathf.Max(0, nativeSpeciesCount);
            return Mathf.Max(0, safeSpeciesCount - Mathf.Clamp(maximumMissingSpecies, 0, safeSpeciesCount));
        }

        /// <summary>
        /// Picks Mature when the maturity roll, clamped to 0..1, is below the clamped ratio, and
        /// Seed otherwise. A ratio of 1 or 0 decides without looking at the roll. With ratio 0.2, a
        /// roll of 0.15 gives Mature and a roll of 0.5 gives Seed.
        /// </summary>
        public static PlantStage ResolveInitialPlantStage(
            float matureRatio,
            double maturityRoll,
            double immatureStageRoll)
        {
            float clampedRatio = Mathf.Clamp01(matureRatio);
            if (clampedRatio >= 1f) return PlantStage.Mature;
            if (clampedRatio <= 0f) return PlantStage.Seed;
            return Math.Max(0d, Math.Min(1d, maturityRoll)) < clampedRatio
                ? PlantStage.Mature
                : PlantStage.Seed;
        }

        /// <summary>
        /// Makes sure the first selectedSpeciesCount entries of an already shuffled list hold at
        /// least one attack-capable species. It returns true at once if they already do. Otherwise
        /// it swaps a random attack species from the rest of the list into a random slot of that
        /// prefix. Example: five entries, a prefix of two without attack species, and attack
        /// species at indexes 3 and 4; one of those two is swapped into index 0 or 1. It returns
        /// false for an empty list, a zero count, or no attack species at all.
        /// </summary>
        public static bool EnsureAttackSpeciesInOpeningSelection(
            IList<PlantDefinition> shuffledNativePlants,
            int selectedSpeciesCount,
            System.Random selectionRandom)
        {
            if (shuffledNativePlants == null || shuffledNativePlants.Count == 0 || selectedSpeciesCount <= 0)
            {
                return false;
            }

            // The prefix can't be longer than the list.
            int selectedCount = Mathf.Min(selectedSpeciesCount, shuffledNativePlants.Count);
            for (int index = 0; index < selectedCount; index++)
            {
                PlantDefinition definition = shuffledNativePlants[index];
                if (definition != null && definition.IsAttackCapable)
                {
                    return true;
                }
            }

            var replacementIndices = new List<int>();
            for (int index = selectedCount; index < shuffledNativePlants.Count; index++)
            {
                PlantDefinition definition = shuffledNativePlants[index];
                if (definition != null && definition.IsAttackCapable)
                {
                    replacementIndices.Add(index);
                }
            }

            if (replacementIndices.Count == 0)
            {
                return false;
            }

            // Without a generator, the first candidate and the first slot are used, so the result
            // is deterministic.
            int replacementListIndex = selectionRandom != null
                ? selectionRandom.Next(replacementIndices.Count)
                : 0;
            int destinationIndex = selectionRandom != null
                ? selectionRandom.Next(selectedCount)
                : 0;
            int replacementIndex = replacementIndices[replacementListIndex];

            (shuffledNativePlants[destinationIndex], shuffledNativePlants[replacementIndex]) =
                (shuffledNativePlants[replacementIndex], shuffledNativePlants[destinationIndex]);
            return true;
        }

        /// <summary>
        /// Chooses the species of a new plant. Non-colony areas first collect native species that
        /// have no living individual anywhere and return one of them at random, so global areas
        /// bring back absent species. Colonies skip this step and use only their own species.
        /// Returns null when the area's own list is empty and nothing is missing.
        /// </summary>
        public static PlantDefinition SelectSpawnDefinition(
            ResourcePlacementPolygonType polygonType,
            IReadOnlyList<PlantDefinition> areaSpecies,
            IReadOnlyList<PlantDefinition> allNativePlants,
            ISet<PlantDefinition> livingDefinitions,
            System.Random selectionRandom)
        {
            if (polygonType != ResourcePlacementPolygonType.Colony
                && allNativePlants != null)
            {
                // Duplicates in the native list are collapsed, so each missing species has the
                // same chance.
                var missingSpecies = new List<PlantDefinition>();
                for (int index = 0; index < allNativePlants.Count; index++)
                {
                    PlantDefinition species = allNativePlants[index];
                    if (species == null) continue;
                    if (livingDefinitions != null && livingDefinitions.Contains(species)) continue;
                    if (!missingSpecies.Contains(species)) missingSpecies.Add(species);
                }
                if (missingSpecies.Count > 0)
                {
                    int missingIndex = selectionRandom != null
                        ? selectionRandom.Next(missingSpecies.Count)
                        : 0;
                    return missingSpecies[missingIndex];
                }
            }

            // With an empty area list, a colony gets null and spawns nothing. A non-colony area
            // may still have returned a missing species above.
            if (areaSpecies == null || areaSpecies.Count == 0)
            {
                return null;
            }
            int speciesIndex = selectionRandom != null
                ? selectionRandom.Next(areaSpecies.Count)
                : 0;
            return areaSpecies[speciesIndex];
        }

        /// <summary>
        /// 首次加载场景时，若场景含有投放多边形但没有控制器，则补上全局唯一的野生植物投放控制器；
        /// 场景没有投放多边形或已有控制器时保持现有行为。
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void EnsureDirectorForConfiguredScene()
        {
            // Unity calls this once after the first scene loads, and
            // ReleaseOpeningPopulationForActiveScene also calls it when no director is found. A
            // director created here has no inspector setup, so it uses field defaults and the
            // default catalog.
            if (FindObjectOfType<WildPlantResourceDirector>() != null)
            {
                return;
            }
            if (FindObjectOfType<ResourcePlacementPolygon>() == null)
            {
                return;
            }

            new GameObject("Wild Plant Resource Director")
                .AddComponent<WildPlantResourceDirector>();
        }

        private void Start()
        {
            // Initialize is idempotent, so if an earlier time event, restore or release call
            // already ran it, this call does nothing.
            Initialize();
        }

        private void OnEnable()
        {
            // Subscribed here and removed in OnDisable, so a disabled director neither regrows
            // plants nor reacts to a new run.
            TimeController.OnAbsoluteTimeChanged += HandleAbsoluteTimeChanged;
            CharacterAppearanceSelection.Confirmed += HandleNewRunConfirmed;
        }

        private void OnDisable()
        {
            TimeController.OnAbsoluteTimeChanged -= HandleAbsoluteTimeChanged;
            CharacterAppearanceSelection.Confirmed -= HandleNewRunConfirmed;
        }

        [ContextMenu("重新扫描并投放野生植物")]
        public void RebuildAndPopulate()
        {
            // Clearing the flag makes Initialize reseed the generator, rescan areas, reload
            // species, rebuild states and populate, regardless of populateOnStart or a tutorial.
            // Existing plants stay in place and count toward each area's targets.
            initialized = false;
            Initialize(forcePopulate: true);
        }

        /// <summary>
        /// 开放新局开场的野生植物投放。
        /// 若场景此前被暂缓，补做开场缺口，不重新生成已有个体。
        /// </summary>
        public static void ReleaseOpeningPopulationForActiveScene()
        {
            // Inactive directors are included, so a director disabled in the scene is still
            // released.
            WildPlantResourceDirector[] directors = FindObjectsOfType<WildPlantResourceDirector>(true);
            if (directors.Length == 0)
            {
                EnsureDirectorForConfiguredScene();
                directors = FindObjectsOfType<WildPlantResourceDirector>(true);
            }

            for (int index = 0; index < directors.Length; index++)
            {
                directors[index]?.ReleaseOpeningPopulation();
            }
        }

        public void ReleaseOpeningPopulation()
        {
            if (!initialized)
            {
                Initialize();
            }

            // The flag is set before EnsureOpeningPopulationForNewRun runs, so that call fills any
            // opening gaps. Plants already present are kept, and only shortfalls are spawned.
            openingPopulationReleased = true;
            EnsureOpeningPopulationForNewRun();
        }

        private void Initialize(bool forcePopulate = false)
        {
            if (initialized) return;
            initialized = true;

            // A seed of 0 mixes the tick count with the instance ID, so each run and each director
            // differs. Any other seed repeats the same sequence.
            random = randomSeed == 0
                ? new System.Random(Environment.TickCount ^ GetInstanceID())
                : new System.Random(randomSeed);

            // The order matters: areas must be scanned and natives loaded before BuildAreaStates
            // assigns species and guaranteed spawns.
            ResolvePlantRoot();
            ScanAreas();
            LoadNativePlants();
            BuildAreaStates();
            // Starting the regrowth clock at the current time keeps hours that passed before
            // initialization from producing pulses.
            lastAbsoluteHours = TimeController.Instance != null ? TimeController.Instance.AbsoluteHours : 0d;

            // A forced rebuild always populates. Otherwise the opening waits when populateOnStart
            // is off or a tutorial is present, and openingPopulationReleased stays false.
            if (forcePopulate || (populateOnStart && !ShouldDeferOpeningPopulation()))
            {
                openingPopulationReleased = true;
                PopulateInitialPlants();
            }
            if (logPopulationSummary) LogSummary();
        }

        private void HandleNewRunConfirmed()
        {
            // A new run recomputes whether the opening may spawn now. With a tutorial in the scene
            // it stays deferred, and the call below only resets the regrowth timers.
            openingPopulationReleased = populateOnStart && !ShouldDeferOpeningPopulation();
            EnsureOpeningPopulationForNewRun();
        }

        public void EnsureOpeningPopulationForNewRun()
        {
            if (!initialized)
            {
                Initialize();
            }

            // Resets the regrowth clock and every area's accumulated hours, so the new run starts
            // with no pending pulses.
            lastAbsoluteHours = TimeController.Instance != null ? TimeController.Instance.AbsoluteHours : 0d;
            for (int index = 0; index < spawnStates.Count; index++)
            {
                spawnStates[index].AccumulatedRegrowthHours = 0d;
            }

            // Stops when spawning is not released, or when every area already meets its target and
            // guaranteed counts and enough native species are mature.
            if (!openingPopulationReleased || HasCompleteOpeningPopulation())
            {
                return;
            }

            // Areas and species are rebuilt before filling, so species assignment and guaranteed
            // spawns are drawn again. PopulateInitialPlants counts living plants and spawns only
            // what is missing.
            ResolvePlantRoot();
            ScanAreas();
            LoadNativePlants();
            BuildAreaStates();
            PopulateInitialPlants();
            if (logPopulationSummary) LogSummary();
        }

        public void CaptureTo(RunSaveData data)
        {
            if (data == null) return;
            if (!initialized) Initialize();

            // Replaces the saved list. Only plants with a definition are saved, keyed by plant ID
            // together with their XZ position.
            data.wildPlants.Clear();
            IReadOnlyList<WildPlantGatherable> plants = WildPlantGatherable.All;
            for (int i = 0; i < plants.Count; i++)
            {
                WildPlantGatherable plant = plants[i];
                if (plant == null || plant.Definition == null) continue;
                GatherableObject gatherable = plant.GetComponent<GatherableObject>();
                // Stage is stored as its integer value. remainingGathers is -1 when the plant has
                // no GatherableObject, and RestoreFrom treats that as nothing to restore.
                data.wildPlants.Add(new RunSaveWildPlant
                {
                    plantId = plant.Definition.PlantId,
                    posX = plant.transform.position.x,
                    posZ = plant.transform.position.z,
                    stage = (int)plant.Stage,
                    growth = plant.Growth,
                    hasGrowthGameHoursPerPoint = true,
                    growthGameHoursPerPoint = plant.GrowthGameHoursPerPoint,
                    remainingGathers = gatherable != null ? gatherable.RemainingGatherCount : -1
                });
            }

            // One value per spawn state, in spawnStates order; RestoreFrom matches them back by
            // index.
            data.wildAreaRegrowthHours.Clear();
            for (int i = 0; i < spawnStates.Count; i++)
            {
                data.wildAreaRegrowthHours.Add(spawnStates[i] != null ? spawnStates[i].AccumulatedRegrowthHours : 0d);
            }
        }

        public void RestoreFrom(RunSaveData data)
        {
            if (data == null) return;
            if (!initialized) Initialize();
            // A loaded run counts as released, so regrowth resumes even if a tutorial is in the
            // scene.
            openingPopulationReleased = true;
            ResolvePlantRoot();

            // Walks a copy of the registry, so the loop doesn't depend on whether destruction
            // changes the registry. Each plant is deactivated first because Destroy in play mode
            // only takes effect at the end of the frame.
            var existing = new List<WildPlantGatherable>(WildPlantGatherable.All);
            for (int i = 0; i < existing.Count; i++)
            {
                WildPlantGatherable plant = existing[i];
                if (plant == null) continue;
                plant.gameObject.SetActive(false);
                if (Application.isPlaying) Destroy(plant.gameObject);
                else DestroyImmediate(plant.gameObject);
            }

            PlantCatalog catalog = plantCatalog != null ? plantCatalog : PlantCatalog.LoadDefault();
            // By this point the old plants are already gone, so without a catalog the scene is
            // left with no wild plants and the regrowth hours are not restored.
            if (catalog == null)
            {
                Debug.LogWarning("[WildPlantResourceDirector] 找不到 PlantCatalog，野生植物未恢复。", this);
                return;
            }

            // One navigation snapshot is shared by every plant restored in this pass.
            PlanarNavigationSnapshot navigation = CreateSpawnNavigationSnapshot();
            int restoredPlacements = 0;
            int skippedPlacements = 0;
            for (int i = 0; i < data.wildPlants.Count; i++)
            {
                RunSaveWildPlant saved = data.wildPlants[i];
                // Null entries and unknown IDs are logged and skipped, and the rest of the save
                // still loads.
                if (saved == null || !catalog.TryFind(saved.plantId, out PlantDefinition definition))
                {
                    Debug.LogWarning($"[WildPlantResourceDirector] 存档引用未知野生植物 '{saved?.plantId}'，已跳过。", this);
                    continue;
                }

                Vector2 savedPoint = new Vector2(saved.posX, saved.posZ);
                // A saved point that no longer fits the current polygons, blockers or spacing is
                // moved to a new valid point. If no point is found, the plant is dropped.
                if (!TryResolveRestoredSpawnPoint(savedPoint, definition, navigation, out Vector2 restoredPoint))
                {
                    skippedPlacements++;
                    Debug.LogWarning($"[WildPlantResourceDirector] 无法为存档野生植物 '{definition.DisplayName}' 找到可通行位置，已跳过。", this);
                    continue;
                }
                // A point that moved by more than 0.01 units (squared distance above 0.0001)
                // counts as relocated for the summary log.
                if ((restoredPoint - savedPoint).sqrMagnitude > 0.0001f)
                {
                    restoredPlacements++;
                }

                var spawnPosition = new Vector3(restoredPoint.x, 0f, restoredPoint.y);
                // Plants are rebuilt at height 0 with their saved growth rate and stage, and
                // RestoreGrowthState then applies the saved stage and growth.
                WildPlantGatherable plant = WildPlantGatherable.CreateRuntime(
                    definition,
                    spawnPosition,
                    spawnedPlantRoot,
                    saved.ResolveGrowthGameHoursPerPoint(),
                    (PlantStage)saved.stage,
                    false);
                if (plant == null) continue;

                plant.RestoreGrowthState((PlantStage)saved.stage, saved.growth);
                // A negative count means no count was saved, so the component keeps its default.
                if (saved.remainingGathers >= 0)
                {
                    plant.GetComponent<GatherableObject>()?.RestoreRemainingGatherCount(saved.remainingGathers);
                }
            }

            if (restoredPlacements > 0 || skippedPlacements > 0)
            {
                Debug.Log("[WildPlantResourceDirector] 读档位置校验完成："
                    + $"迁移 {restoredPlacements} 株，跳过 {skippedPlacements} 株。", this);
            }

            // Only as many values as both lists share are applied, and negative saved hours are
            // floored at zero. Any extra states keep their current hours.
            int restoredStates = Mathf.Min(data.wildAreaRegrowthHours.Count, spawnStates.Count);
            for (int i = 0; i < restoredStates; i++)
            {
                spawnStates[i].AccumulatedRegrowthHours = Math.Max(0d, data.wildAreaRegrowthHours[i]);
            }
            // The clock restarts at the current time, so time that passed before loading produces
            // no regrowth.
            lastAbsoluteHours = TimeController.Instance != null ? TimeController.Instance.AbsoluteHours : 0d;

            if (logPopulationSummary) LogSummary();
        }

        private bool HasCompleteOpeningPopulation()
        {
            // With no spawn states, the opening counts as incomplete, so
            // EnsureOpeningPopulationForNewRun takes its rebuild path.
            if (spawnStates.Count == 0)
            {
                return false;
            }

            for (int stateIndex = 0; stateIndex < spawnStates.Count; stateIndex++)
            {
                AreaState state = spawnStates[stateIndex];
                // Each area must hold at least its opening target, counted with region priority,
                // and the required count of every guaranteed species.
                if (state == null || state.Area == null
                    || CountLivingPlants(state) < GetOpeningPlantTarget(state))
                {
                    return false;
                }

                for (int requirementIndex = 0; requirementIndex < state.OpeningRequirements.Count; requirementIndex++)
                {
                    OpeningSpawnRequirement requirement = state.OpeningRequirements[requirementIndex];
                    if (requirement == null || requirement.Definition == null)
                    {
                        continue;
                    }

                    if (CountLivingPlants(state, requirement.Definition) < requirement.Amount)
                    {
                        return false;
                    }
                }
            }

            // Finally, the number of native species with a mature individual anywhere must reach
            // the minimum.
            return CollectLivingMatureNativeDefinitions().Count >= MinimumOpeningMatureSpeciesCount;
        }

        private void ResolvePlantRoot()
        {
            // A child named "Wild Plants" is reused, so repeated calls and rebuilds never create a
            // second root.
            if (spawnedPlantRoot != null) return;
            Transform existing = transform.Find("Wild Plants");
            if (existing != null)
            {
                spawnedPlantRoot = existing;
                return;
            }

            var root = new GameObject("Wild Plants");
            root.transform.SetParent(transform, false);
            spawnedPlantRoot = root.transform;
        }

        private void ScanAreas()
        {
            globalAreas.Clear();
            colonyAreas.Clear();
            blankAreas.Clear();

            // Only active polygons are found. Sorting by instance ID fixes the order of areas
            // while these objects exist, and that order fixes spawnStates and the index-based
            // matching of saved regrowth hours.
            ResourcePlacementPolygon[] polygons = FindObjectsOfType<ResourcePlacementPolygon>();
            Array.Sort(polygons, (left, right) => left.GetInstanceID().CompareTo(right.GetInstanceID()));
            for (int i = 0; i < polygons.Length; i++)
            {
                ResourcePlacementPolygon polygon = polygons[i];
                // Polygons with fewer than three vertices or an area of about zero are ignored.
                if (polygon == null || polygon.Vertices.Count < 3 || polygon.Area <= 0.0001f) continue;
                // Colony and blank polygons go to their own lists. Every other type, Global
                // included, is treated as global.
                switch (polygon.PolygonType)
                {
                    case ResourcePlacementPolygonType.Colony:
                        colonyAreas.Add(polygon);
                        break;
                    case ResourcePlacementPolygonType.Blank:
                        blankAreas.Add(polygon);
                        // Blank polygons never spawn plants, so any guaranteed spawns configured
                        // on them only produce a warning.
                        if (polygon.GuaranteedOpeningPlantCount > 0)
                        {
                            Debug.LogWarning($"[WildPlantResourceDirector] 空白多边形 " +
                                             $"{polygon.name} 配置了开局必刷新列表，但空白区域禁止生成野生植物，" +
                                             "因此该列表会被忽略。", polygon);
                        }
                        break;
                    default:
                        globalAreas.Add(polygon);
                        break;
                }
            }
        }

        private void LoadNativePlants()
        {
            nativePlants.Clear();
            PlantCatalog catalog = plantCatalog != null ? plantCatalog : PlantCatalog.LoadDefault();
            if (catalog == null)
            {
                Debug.LogError("[WildPlantResourceDirector] 找不到 PlantCatalog，无法投放野生植物。", this);
                return;
            }

            IReadOnlyList<PlantDefinition> plants = catalog.Plants;
            for (int i = 0; i < plants.Count; i++)
            {
                PlantDefinition plant = plants[i];
                // Hybrids and plants without a seed item are not native. BuildValidSpeciesPool
                // repeats the same rule.
                if (plant == null || plant.HybridGenome != null || plant.SeedItem == null) continue;
                nativePlants.Add(plant);
            }
        }

        private void BuildAreaStates()
        {
            spawnStates.Clear();
            mainSpecies.Clear();

            // Colonies with their own candidate lists can still be served when the catalog yields
            // no natives, so states are skipped only when both sources are empty.
            bool hasColonyPlantPool = false;
            for (int areaIndex = 0; areaIndex < colonyAreas.Count; areaIndex++)
            {
                if (colonyAreas[areaIndex].HasColonyPlantCandidates)
                {
                    hasColonyPlantPool = true;
                    break;
                }
            }

            if (nativePlants.Count == 0 && !hasColonyPlantPool)
            {
                return;
            }

            // Colony states are created up front, so each one's index matches colonyAreas while
            // species are assigned in two passes.
            var colonyStates = new List<AreaState>(colonyAreas.Count);
            for (int i = 0; i < colonyAreas.Count; i++)
            {
                colonyStates.Add(new AreaState { Area = colonyAreas[i] });
            }

            // 优先为每个群落独立分配主植物种类。随机候选池会先去重并过滤无效条目，避免把
            // 不可生成的引用算作可用物种；若候选池规模不同，再按实际可用数量进行有限复用。
            for (int areaIndex = 0; areaIndex < colonyAreas.Count; areaIndex++)
            {
                ResourcePlacementPolygon area = colonyAreas[areaIndex];
                if (!area.HasColonyPlantCandidates)
                {
                    continue;
                }

                // The filtered, shuffled list lets AddSelectedSpecies take up to
                // MaximumMainPlantSpecies species, preferring ones no earlier colony has claimed.
                var validCandidates = BuildValidSpeciesPool(area.ColonyPlantCandidates);
                Shuffle(validCandidates);
                AddSelectedSpecies(
                    validCandidates,
                    area.MaximumMainPlantSpecies,
                    colonyStates[areaIndex].Species,
                    mainSpecies);

                // An empty valid list leaves this colony with no species, so TrySpawnOne returns
                // false for it unless a definition is forced.
                if (validCandidates.Count == 0)
                {
                    Debug.LogWarning(
                        $"[WildPlantResourceDirector] 群落 {area.name} 配置了随机原生植物列表，但其中没有可生成的原生植物；该群落本局不会投放植物。",
                        area);
                }
            }

            // Natives not yet claimed are shuffled and then dealt out in order to the colonies
            // that have no candidate list of their own.
            var remaining = new List<PlantDefinition>();
            for (int i = 0; i < nativePlants.Count; i++)
            {
                if (!mainSpecies.Contains(nativePlants[i])) remaining.Add(nativePlants[i]);
            }
            Shuffle(remaining);

            // Sums the slots those colonies will draw from remaining. Example: two such colonies
            // with 3 slots each reserve 6; with only 4 unclaimed species, the attack check looks
            // at the first 4.
            int reservedColonyCount = 0;
            for (int i = 0; i < colonyAreas.Count; i++)
            {
                if (!colonyAreas[i].HasColonyPlantCandidates)
                {
                    reservedColonyCount += colonyAreas[i].MaximumMainPlantSpecies;
                }
            }

            int reservedSpeciesCount = Mathf.Min(reservedColonyCount, remaining.Count);
            // When no claimed species can attack, an attack-capable species is swapped into the
            // part of remaining that will be dealt out. The warning fires only when remaining
            // holds no attack species at all.
            if (!ContainsAttackSpecies(mainSpecies)
                && reservedSpeciesCount > 0
                && !EnsureAttackSpeciesInOpeningSelection(remaining, reservedSpeciesCount, random))
            {
                Debug.LogWarning("[WildPlantResourceDirector] 原生植物目录中没有可用于初始群落的攻击类植物。", this);
            }

            int nextRemaining = 0;
            for (int areaIndex = 0; areaIndex < colonyAreas.Count; areaIndex++)
            {
                ResourcePlacementPolygon area = colonyAreas[areaIndex];
                if (area.HasColonyPlantCandidates)
                {
                    continue;
                }

                AreaState state = colonyStates[areaIndex];
                // A colony's target is capped by the number of natives. Entries that are null or
                // already held by this colony are skipped.
                int target = Mathf.Min(area.MaximumMainPlantSpecies, nativePlants.Count);
                while (state.Species.Count < target && nextRemaining < remaining.Count)
                {
                    PlantDefinition species = remaining[nextRemaining++];
                    if (species == null || state.Species.Contains(species)) continue;
                    state.Species.Add(species);
                    mainSpecies.Add(species);
                }

                // 剩余物种不足时，从完整原生植物池重复抽取，并避免同一群落混入重复物种。
                if (state.Species.Count < target)
                {
                    var fallback = new List<PlantDefinition>(nativePlants);
                    Shuffle(fallback);
                    // The second pass of AddSelectedSpecies can reuse species that another colony
                    // holds, since the unclaimed ones run out first.
                    AddSelectedSpecies(fallback, target, state.Species, mainSpecies);
                }
            }

            // Colony states are placed before global states in spawnStates.
            spawnStates.AddRange(colonyStates);

            // Global areas share one pool: every native not claimed by a colony.
            var globalSpeciesPool = new List<PlantDefinition>();
            for (int i = 0; i < nativePlants.Count; i++)
            {
                if (!mainSpecies.Contains(nativePlants[i]))
                {
                    globalSpeciesPool.Add(nativePlants[i]);
                }
            }

            // 群落已占用全部原生植物时，全局多边形统一使用完整原生植物池。
            if (globalSpeciesPool.Count == 0)
            {
                globalSpeciesPool.AddRange(nativePlants);
            }

            for (int i = 0; i < globalAreas.Count; i++)
            {
                var state = new AreaState { Area = globalAreas[i] };
                // Each global state gets its own copy of the shared pool.
                state.Species.AddRange(globalSpeciesPool);
                spawnStates.Add(state);
            }

            // Guaranteed spawns are resolved only after all states exist, for colony and global
            // areas alike.
            for (int stateIndex = 0; stateIndex < spawnStates.Count; stateIndex++)
            {
                ResolveOpeningRequirements(spawnStates[stateIndex]);
            }
        }

        private void ResolveOpeningRequirements(AreaState state)
        {
            if (state == null || state.Area == null)
            {
                return;
            }

            // Cleared first, so a rebuild doesn't stack requirements from an earlier scan.
            state.OpeningRequirements.Clear();
            IReadOnlyList<OpeningGuaranteedPlantSpawn> guaranteedPlants = state.Area.OpeningGuaranteedPlants;
            for (int index = 0; guaranteedPlants != null && index < guaranteedPlants.Count; index++)
            {
                OpeningGuaranteedPlantSpawn guaranteedPlant = guaranteedPlants[index];
                if (guaranteedPlant == null || !guaranteedPlant.IsValid)
                {
                    continue;
                }

                // An ID may name a native plant, or an appearance ID that the hybridization
                // service maps to a source plant. Unresolved IDs are skipped with a warning.
                PlantDefinition definition = FindOpeningPlantById(guaranteedPlant.PlantId);
                if (definition == null)
                {
                    Debug.LogWarning(
                        $"[WildPlantResourceDirector] 多边形 {state.Area.name} 的开局必刷新植物 ID '{guaranteedPlant.PlantId}' 无法解析为植物内部 ID 或六位三部件映射 ID，已跳过。",
                        state.Area);
                    continue;
                }

                OpeningSpawnRequirement existing = null;
                for (int requirementIndex = 0; requirementIndex < state.OpeningRequirements.Count; requirementIndex++)
                {
                    if (state.OpeningRequirements[requirementIndex].Definition == definition)
                    {
                        existing = state.OpeningRequirements[requirementIndex];
                        break;
                    }
                }

                // Repeated entries for the same definition are merged, with the sum capped at
                // int.MaxValue. Example: entries of 3 and 2 become one requirement of 5.
                if (existing != null)
                {
                    existing.Amount = existing.Amount > int.MaxValue - guaranteedPlant.Amount
                        ? int.MaxValue
                        : existing.Amount + guaranteedPlant.Amount;
                }
                else
                {
                    state.OpeningRequirements.Add(new OpeningSpawnRequirement
                    {
                        Definition = definition,
                        Amount = guaranteedPlant.Amount
                    });
                }
            }
        }

        private PlantDefinition FindNativePlantById(string plantId)
        {
            if (string.IsNullOrWhiteSpace(plantId))
            {
                return null;
            }

            // Surrounding whitespace and letter case don't affect the match.
            string normalized = plantId.Trim();
            for (int index = 0; index < nativePlants.Count; index++)
            {
                PlantDefinition definition = nativePlants[index];
                if (definition != null && string.Equals(definition.PlantId, normalized, StringComparison.OrdinalIgnoreCase))
                {
                    return definition;
                }
            }

            return null;
        }

        private PlantDefinition FindOpeningPlantById(string plantId)
        {
            if (string.IsNullOrWhiteSpace(plantId))
            {
                return null;
            }

            string normalized = plantId.Trim();
            // A native ID match wins; only when none is found is the ID passed to the
            // hybridization service.
            PlantDefinition nativeDefinition = FindNativePlantById(normalized);
            if (nativeDefinition != null)
            {
                return nativeDefinition;
            }

            // 六位三部件映射 ID 按成品种子外观 ID 解析，这里只取其源植物定义。
            PlantHybridizationResult mappedResult =
                PlantHybridizationService.CreateSeedByAppearanceId(normalized);
            // The returned source plant need not be in nativePlants. Mature tracking during the
            // opening only counts it when it is.
            return mappedResult.Succeeded && mappedResult.ResultSeed != null
                ? mappedResult.ResultSeed.SeedSourcePlant
                : null;
        }

        /// <summary>
        /// Keeps the first occurrence of each non-null, non-hybrid plant that has a seed item, in
        /// input order. A null input gives an empty list.
        /// </summary>
        private static List<PlantDefinition> BuildValidSpeciesPool(IReadOnlyList<PlantDefinition> candidates)
        {
            var validSpecies = new List<PlantDefinition>();
            if (candidates == null)
            {
                return validSpecies;
            }

            for (int index = 0; index < candidates.Count; index++)
            {
                PlantDefinition candidate = candidates[index];
                if (candidate == null || candidate.HybridGenome != null
                    || candidate.SeedItem == null || validSpecies.Contains(candidate))
                {
                    continue;
                }
                validSpecies.Add(candidate);
            }
            return validSpecies;
        }

        private static void AddSelectedSpecies(
            IReadOnlyList<PlantDefinition> source,
            int maximumCount,
            IList<PlantDefinition> destination,
            ISet<PlantDefinition> selectedSpecies)
        {
            if (source == null || destination == null)
            {
                return;
            }

            // At least one species is taken even when maximumCount is zero or negative, and never
            // more than the source holds. Pass 0 takes species not yet in selectedSpecies, and
            // pass 1 fills any remaining slots with already claimed ones. Example: maximum 3 and
            // source [A, B, C, D] with A claimed; pass 0 adds B, C and D, and pass 1 is not
            // needed.
            int target = Mathf.Min(Mathf.Max(1, maximumCount), source.Count);
            for (int pass = 0; pass < 2 && destination.Count < target; pass++)
            {
                for (int index = 0; index < source.Count && destination.Count < target; index++)
                {
                    PlantDefinition candidate = source[index];
                    if (candidate == null || destination.Contains(candidate))
                    {
                        continue;
                    }

                    bool isExclusiveBySelection = selectedSpecies != null
                        && selectedSpecies.Contains(candidate);
                    if (pass == 0 && isExclusiveBySelection)
                    {
                        continue;
                    }
                    if (pass == 1 && !isExclusiveBySelection)
                    {
                        continue;
                    }

                    destination.Add(candidate);
                    // Every added species is recorded as claimed, so later areas prefer others.
                    selectedSpecies?.Add(candidate);
                }
            }
        }

        /// <summary>
        /// Null entries are skipped, and a null sequence counts as having no attack species.
        /// </summary>
        private static bool ContainsAttackSpecies(IEnumerable<PlantDefinition> species)
        {
            if (species == null)
            {
                return false;
            }

            foreach (PlantDefinition definition in species)
            {
                if (definition != null && definition.IsAttackCapable)
                {
                    return true;
                }
            }

            return false;
        }

        private void PopulateInitialPlants()
        {
            // Existing plants count: an attack plant or mature native that is already alive
            // reduces what must be spawned. The three passes below run in order: guaranteed
            // spawns, mature-species coverage, then density fill.
            bool hasAttackPlant = HasLivingAttackPlant();
            HashSet<PlantDefinition> matureDefinitions = CollectLivingMatureNativeDefinitions();
            // Picks which species must end up mature: those already mature, plus random hostable
            // species up to the minimum.
            HashSet<PlantDefinition> requiredMatureDefinitions =
                SelectOpeningMatureDefinitions(matureDefinitions);

            // 开局必刷新先占有配置数量，随后补足群落密度。
            for (int index = 0; index < spawnStates.Count; index++)
            {
                AreaState state = spawnStates[index];
                PopulateOpeningRequirements(state, requiredMatureDefinitions, matureDefinitions, ref hasAttackPlant);
            }

            // Runs after the guaranteed spawns, so species those spawns already made mature are
            // not spawned again.
            PopulateOpeningMatureSpecies(
                requiredMatureDefinitions,
                matureDefinitions,
                ref hasAttackPlant);

            for (int index = 0; index < spawnStates.Count; index++)
            {
                AreaState state = spawnStates[index];
                // Only the shortfall to the opening target is spawned; guaranteed and
                // mature-coverage plants inside the area count toward it.
                int target = Mathf.Max(0, GetOpeningPlantTarget(state) - CountLivingPlants(state));
                // While no attack plant exists, the first plant of an area with a shortfall is
                // forced to the first attack species in that area's list, until one such spawn
                // succeeds.
                PlantDefinition attackSpecies = !hasAttackPlant && target > 0
                    ? FindAttackSpecies(state.Species)
                    : null;
                for (int i = 0; i < target; i++)
                {
                    // Each density plant rolls its stage on its own against
                    // InitialMaturePlantRatio.
                    PlantStage stage = ResolveInitialPlantStage(
                        InitialMaturePlantRatio,
                        random.NextDouble(),
                        random.NextDouble());
                    PlantDefinition forcedDefinition = i == 0 ? attackSpecies : null;
                    // A failed spawn means there is no valid point or no species, so the rest of
                    // this area's target is abandoned.
                    if (!TrySpawnOne(state, stage, forcedDefinition))
                    {
                        break;
                    }
                    if (forcedDefinition != null)
                    {
                        hasAttackPlant = true;
                    }
                    // 此集合在本次循环中同样需要及时追踪成熟物种。
                    if (stage == PlantStage.Mature
                        && forcedDefinition != null
                        && nativePlants.Contains(forcedDefinition))
                    {
                        matureDefinitions.Add(forcedDefinition);
                    }
                }
            }

            // Coverage is checked against all living mature natives. Shortfalls caused by full
            // areas or blocked points only produce a warning.
            int requiredSpeciesCount = MinimumOpeningMatureSpeciesCount;
            int livingMatureSpeciesCount = CollectLivingMatureNativeDefinitions().Count;
            if (livingMatureSpeciesCount < requiredSpeciesCount)
            {
                Debug.LogWarning("[WildPlantResourceDirector] 开局成熟野生植物种类覆盖不足："
                                 + $"目标至少 {requiredSpeciesCount} 种，实际 {livingMatureSpeciesCount} 种。"
                                 + "请检查投放多边形容量、合法位置与植物候选配置。", this);
            }
        }

        private void PopulateOpeningRequirements(
            AreaState state,
            ISet<PlantDefinition> requiredMatureDefinitions,
            ISet<PlantDefinition> matureNativeDefinitions,
            ref bool hasAttackPlant)
        {
            if (state == null || state.Area == null)
            {
                return;
            }

            for (int requirementIndex = 0; requirementIndex < state.OpeningRequirements.Count; requirementIndex++)
            {
                OpeningSpawnRequirement requirement = state.OpeningRequirements[requirementIndex];
                if (requirement == null || requirement.Definition == null || requirement.Amount <= 0)
                {
                    continue;
                }

                // Existing individuals of this species inside the area count, so a later pass only
                // tops up. Example: an amount of 4 with 1 already present spawns 3.
                int missingAmount = Mathf.Max(
                    0,
                    requirement.Amount - CountLivingPlants(state, requirement.Definition));
                int spawnedAmount = 0;
                for (int individualIndex = 0; individualIndex < missingAmount; individualIndex++)
                {
                    // The stage is forced to Mature only while the species is selected for mature
                    // coverage and has no mature individual yet. Once a mature plant is recorded
                    // below, later individuals roll normally.
                    PlantStage stage = requiredMatureDefinitions != null
                        && requiredMatureDefinitions.Contains(requirement.Definition)
                        && (matureNativeDefinitions == null || !matureNativeDefinitions.Contains(requirement.Definition))
                        ? PlantStage.Mature
                        : ResolveInitialPlantStage(InitialMaturePlantRatio, random.NextDouble(), random.NextDouble());
                    if (!TrySpawnOne(state, stage, requirement.Definition))
                    {
                        break;
                    }

                    spawnedAmount++;
                    if (requirement.Definition.IsAttackCapable)
                    {
                        hasAttackPlant = true;
                    }
                    // Only native species feed the mature set, matching what
                    // CollectLivingMatureNativeDefinitions counts.
                    if (stage == PlantStage.Mature
                        && nativePlants.Contains(requirement.Definition)
                        && matureNativeDefinitions != null)
                    {
                        matureNativeDefinitions.Add(requirement.Definition);
                    }
                }

                // Running out of valid points is logged with the needed and spawned counts.
                if (spawnedAmount < missingAmount)
                {
                    Debug.LogWarning(
                        $"[WildPlantResourceDirector] 多边形 {state.Area.name} 无法为开局必刷新植物 " +
                        $"'{requirement.Definition.PlantId}' 找到足够合法位置：" +
                        $"需要补 {missingAmount} 株，实际补 {spawnedAmount} 株。",
                        state.Area);
                }
            }
        }

        private HashSet<PlantDefinition> SelectOpeningMatureDefinitions(ISet<PlantDefinition> alreadyMature)
        {
            // Uses the same valid pool as MinimumOpeningMatureSpeciesCount, so the two agree on
            // the species count.
            List<PlantDefinition> validSpecies = BuildValidSpeciesPool(nativePlants);
            int required = ResolveMinimumOpeningMatureSpeciesCount(
                validSpecies.Count,
                MaximumOpeningSpeciesWithoutMaturePlant);
            var selected = new HashSet<PlantDefinition>();
            // Species that are already mature are always kept, even if that makes the set larger
            // than required.
            for (int i = 0; i < validSpecies.Count; i++)
            {
                PlantDefinition species = validSpecies[i];
                if (alreadyMature != null && alreadyMature.Contains(species))
                {
                    selected.Add(species);
                }
            }

            var candidates = new List<PlantDefinition>();
            for (int i = 0; i < validSpecies.Count; i++)
            {
                PlantDefinition species = validSpecies[i];
                // Only species that some area accepts through StateCanOpenWithDefinition are
                // drawn, so any global area makes every species eligible.
                if (!selected.Contains(species) && HasOpeningStateForDefinition(species))
                {
                    candidates.Add(species);
                }
            }

            // Shuffled so that the choice of species left without a mature individual is random.
            // Example: 12 candidates, none already mature and a minimum of 10; ten are taken and
            // two stay unselected.
            Shuffle(candidates);
            for (int i = 0; i < candidates.Count && selected.Count < required; i++)
            {
                selected.Add(candidates[i]);
            }
            return selected;
        }

        private void PopulateOpeningMatureSpecies(
            ISet<PlantDefinition> requiredDefinitions,
            ISet<PlantDefinition> matureDefinitions,
            ref bool hasAttackPlant)
        {
            int requiredSpeciesCount = MinimumOpeningMatureSpeciesCount;
            // Nothing to do when the mature count already meets the minimum.
            if (requiredDefinitions == null || matureDefinitions == null
                || matureDefinitions.Count >= requiredSpeciesCount)
            {
                return;
            }

            var missingDefinitions = new List<PlantDefinition>();
            foreach (PlantDefinition definition in requiredDefinitions)
            {
                if (definition != null && !matureDefinitions.Contains(definition))
                {
                    missingDefinitions.Add(definition);
                }
            }
            Shuffle(missingDefinitions);

            for (int i = 0; i < missingDefinitions.Count && matureDefinitions.Count < requiredSpeciesCount; i++)
            {
                PlantDefinition definition = missingDefinitions[i];
                // An existing immature plant of the species is promoted first, and a new mature
                // plant is spawned only if none can be promoted. Species for which both fail are
                // skipped and left to the final warning.
                if (!TryPromoteOpeningPlant(definition) && !TrySpawnOpeningMaturePlant(definition))
                    continue;

                matureDefinitions.Add(definition);
                if (definition.IsAttackCapable)
                {
                    hasAttackPlant = true;
                }
            }
        }

        private bool TryPromoteOpeningPlant(PlantDefinition definition)
        {
            if (definition == null)
            {
                return false;
            }

            var candidates = new List<WildPlantGatherable>();
            IReadOnlyList<WildPlantGatherable> plants = WildPlantGatherable.All;
            for (int i = 0; i < plants.Count; i++)
            {
                WildPlantGatherable plant = plants[i];
                // Candidates come from every wild plant in the scene, not only from those inside
                // an area.
                if (plant != null && plant.Definition == definition && !plant.IsMature)
                {
                    candidates.Add(plant);
                }
            }
            if (candidates.Count == 0)
            {
                return false;
            }

            // Without a generator, the first candidate is used.
            int selectedIndex = random != null ? random.Next(candidates.Count) : 0;
            // TryPrepareAsOpeningMaturePlant decides the promotion, and a false result falls
            // through to spawning a new plant.
            return candidates[selectedIndex].TryPrepareAsOpeningMaturePlant();
        }

        private bool TrySpawnOpeningMaturePlant(PlantDefinition definition)
        {
            var candidateStates = new List<AreaState>();
            for (int stateIndex = 0; stateIndex < spawnStates.Count; stateIndex++)
            {
                AreaState state = spawnStates[stateIndex];
                // Only areas that accept the species and are still below their opening target are
                // tried, in random order, so the mature plant takes one of the area's density
                // slots.
                if (!StateCanOpenWithDefinition(state, definition)
                    || CountLivingPlants(state) >= GetOpeningPlantTarget(state))
                {
                    continue;
                }
                candidateStates.Add(state);
            }

            Shuffle(candidateStates);
            for (int stateIndex = 0; stateIndex < candidateStates.Count; stateIndex++)
            {
                if (TrySpawnOne(candidateStates[stateIndex], PlantStage.Mature, definition))
                {
                    return true;
                }
            }
            return false;
        }

        private bool HasOpeningStateForDefinition(PlantDefinition definition)
        {
            for (int index = 0; index < spawnStates.Count; index++)
            {
                if (StateCanOpenWithDefinition(spawnStates[index], definition))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool StateCanOpenWithDefinition(AreaState state, PlantDefinition definition)
        {
            if (state == null || state.Area == null || definition == null)
            {
                return false;
            }

            // Global areas accept any species. Colonies accept only their own species or a species
            // they must spawn at the opening.
            if (state.Area.PolygonType == ResourcePlacementPolygonType.Global)
            {
                return true;
            }

            if (state.Species.Contains(definition))
            {
                return true;
            }

            for (int requirementIndex = 0; requirementIndex < state.OpeningRequirements.Count; requirementIndex++)
            {
                OpeningSpawnRequirement requirement = state.OpeningRequirements[requirementIndex];
                if (requirement != null && requirement.Definition == definition)
                {
                    return true;
                }
            }
            return false;
        }

        private HashSet<PlantDefinition> CollectLivingMatureNativeDefinitions()
        {
            // Counts plants anywhere in the scene whose definition is a valid native species,
            // whatever their area.
            var validNativeDefinitions = new HashSet<PlantDefinition>(BuildValidSpeciesPool(nativePlants));
            var matureDefinitions = new HashSet<PlantDefinition>();
            IReadOnlyList<WildPlantGatherable> plants = WildPlantGatherable.All;
            for (int i = 0; i < plants.Count; i++)
            {
                WildPlantGatherable plant = plants[i];
                if (plant != null && plant.IsMature && plant.Definition != null
                    && validNativeDefinitions.Contains(plant.Definition))
                {
                    matureDefinitions.Add(plant.Definition);
                }
            }
            return matureDefinitions;
        }
        private static int GetOpeningPlantTarget(AreaState state)
        {
            if (state == null || state.Area == null)
            {
                return 0;
            }

            // Example: InitialPlantCount 8 with guaranteed amounts of 3 and 6 gives a target of 9,
            // while amounts of 2 and 3 leave it at 8. The total saturates at int.MaxValue.
            int requirementTotal = 0;
            for (int index = 0; index < state.OpeningRequirements.Count; index++)
            {
                OpeningSpawnRequirement requirement = state.OpeningRequirements[index];
                if (requirement == null || requirement.Definition == null || requirement.Amount <= 0)
                {
                    continue;
                }

                requirementTotal = requirementTotal > int.MaxValue - requirement.Amount
                    ? int.MaxValue
                    : requirementTotal + requirement.Amount;
            }

            // 开局目标取初始植物数量与开局必刷新总数中的较大者。
            return Mathf.Max(state.Area.InitialPlantCount, requirementTotal);
        }

        private void HandleAbsoluteTimeChanged(double absoluteHours)
        {
            if (!initialized) Initialize();
            // Before the opening is released, the clock just follows time, so the deferral period
            // never turns into regrowth pulses.
            if (!openingPopulationReleased)
            {
                lastAbsoluteHours = absoluteHours;
                return;
            }
            // Time moving backwards restarts the clock and clears all pending hours.
            if (absoluteHours < lastAbsoluteHours)
            {
                lastAbsoluteHours = absoluteHours;
                for (int i = 0; i < spawnStates.Count; i++)
                {
                    spawnStates[i].AccumulatedRegrowthHours = 0d;
                }
                return;
            }

            double deltaHours = absoluteHours - lastAbsoluteHours;
            lastAbsoluteHours = absoluteHours;
            // Equal times add nothing.
            if (deltaHours <= 0d) return;

            for (int i = 0; i < spawnStates.Count; i++)
            {
                AreaState state = spawnStates[i];
                state.AccumulatedRegrowthHours += deltaHours;
                double interval = state.Area.RegrowthIntervalGameHours;
                // Pulses are whole intervals in the accumulated hours, and the tiny epsilon lets a
                // value a hair under a full interval count. Example: interval 6, 4 pending hours
                // plus a 9-hour delta gives 13, so two pulses fire and 1 hour is carried over.
                double pulses = Math.Floor((state.AccumulatedRegrowthHours + 0.000001d) / interval);
                if (pulses < 1d) continue;
                state.AccumulatedRegrowthHours = Math.Max(0d, state.AccumulatedRegrowthHours - pulses * interval);

                // Spawns are capped by the free room under MaximumLivingPlantCount, and surplus
                // pulses are dropped rather than kept. Example: a limit of 10 with 9 living allows
                // one plant even for two pulses.
                int availableCapacity = Mathf.Max(0, state.Area.MaximumLivingPlantCount - CountLivingPlants(state));
                int spawnCount = (int)Math.Min(pulses, availableCapacity);
                for (int spawnIndex = 0; spawnIndex < spawnCount; spawnIndex++)
                {
                    // This area's pulses stop at the first failed spawn.
                    if (!TrySpawnOne(state, RegrowthPopulationStage)) break;
                }
            }
        }

        /// <summary>
        /// 场景中存在教程导演（含未激活）时，暂缓开局野生植物投放。
        /// </summary>
        private static bool ShouldDeferOpeningPopulation()
        {
            // Inactive tutorial directors also count, because the search includes inactive
            // objects.
            return UnityEngine.Object.FindObjectOfType<TutorialDirector>(true) != null;
        }

        private bool TrySpawnOne(
            AreaState state,
            PlantStage initialStage,
            PlantDefinition forcedDefinition = null)
        {
            if (state == null || state.Area == null) return false;
            // A forced definition wins. Otherwise the area's species are used, and non-colony
            // areas also pass the set of all living definitions so that missing species come
            // first.
            PlantDefinition definition = forcedDefinition != null
                ? forcedDefinition
                : state.Species.Count > 0
                    ? SelectSpawnDefinition(
                        state.Area.PolygonType,
                        state.Species,
                        nativePlants,
                        state.Area.PolygonType != ResourcePlacementPolygonType.Colony
                            ? CollectLivingDefinitions()
                            : null,
                        random)
                    : null;
            if (definition == null) return false;

            // A fresh navigation snapshot is taken for each spawn.
            PlanarNavigationSnapshot navigation = CreateSpawnNavigationSnapshot();
            // Opening and regrowth spawns apply global density thinning, unlike restored plants.
            if (!TrySampleValidSpawnPoint(state, navigation, enforceGlobalDensity: true, out Vector2 pointXZ))
                return false;

            var position = new Vector3(pointXZ.x, 0f, pointXZ.y);
            // Plants are placed at height 0 under the spawn root and grow at the area's wild
            // growth rate.
            WildPlantGatherable.CreateRuntime(
                definition,
                position,
                spawnedPlantRoot,
                state.Area.WildGrowthGameHoursPerPoint,
                initialStage);
            return true;
        }

        private PlanarNavigationSnapshot CreateSpawnNavigationSnapshot()
        {
            // A matching baked grid supplies the padding and cell size; otherwise the inspector
            // clearance and fallback cell size are used.
            BakedPlanarNavigationGrid bakedGrid = ResolveBakedNavigationGrid();
            return PlanarNavigationWorld.GetSnapshot(
                ExplorationMovementPlane.WorldXZ,
                bakedGrid != null ? bakedGrid.AgentPadding : navigationClearanceRadius,
                bakedGrid != null ? bakedGrid.CellSize : navigationGridCellSize,
                out _);
        }

        private bool TryResolveRestoredSpawnPoint(
            Vector2 savedPoint,
            PlantDefinition definition,
            PlanarNavigationSnapshot navigation,
            out Vector2 restoredPoint)
        {
            // The saved point is kept if any area containing it, and not excluded by blank or
            // colony priority, accepts it without density thinning.
            restoredPoint = default;

            var candidateStates = new List<AreaState>();
            for (int stateIndex = 0; stateIndex < spawnStates.Count; stateIndex++)
            {
                AreaState state = spawnStates[stateIndex];
                if (state == null || state.Area == null
                    || !state.Area.ContainsWorldPoint(savedPoint)
                    || !IsAllowedByRegionPriority(state.Area, savedPoint))
                {
                    continue;
                }

                if (IsSpawnPointAllowed(state, savedPoint, navigation, enforceGlobalDensity: false))
                {
                    restoredPoint = savedPoint;
                    return true;
                }

                // Areas that contained the point but rejected it are tried first when looking for
                // a new point.
                AddRestoreCandidate(candidateStates, state);
            }

            // 优先使用包含原物种的区域，这些区域全部无效时再尝试其余区域。
            for (int stateIndex = 0; stateIndex < spawnStates.Count; stateIndex++)
            {
                AreaState state = spawnStates[stateIndex];
                if (state != null && definition != null && state.Species.Contains(definition))
                {
                    AddRestoreCandidate(candidateStates, state);
                }
            }
            for (int stateIndex = 0; stateIndex < spawnStates.Count; stateIndex++)
            {
                AddRestoreCandidate(candidateStates, spawnStates[stateIndex]);
            }

            // Candidate areas are sampled in that order until one yields a valid point; density
            // thinning is off for restores.
            for (int stateIndex = 0; stateIndex < candidateStates.Count; stateIndex++)
            {
                if (TrySampleValidSpawnPoint(candidateStates[stateIndex], navigation, false, out restoredPoint))
                {
                    return true;
                }
            }

            return false;
        }

        private static void AddRestoreCandidate(ICollection<AreaState> candidates, AreaState state)
        {
            // Each area is added once, so the priority order built above is preserved.
            if (candidates == null || state == null || state.Area == null
                || candidates.Contains(state))
            {
                return;
            }
            candidates.Add(state);
        }

        private bool TrySampleValidSpawnPoint(
            AreaState state,
            PlanarNavigationSnapshot navigation,
            bool enforceGlobalDensity,
            out Vector2 pointXZ)
        {
            pointXZ = default;
            if (state == null || state.Area == null)
            {
                return false;
            }

            // Checks up to MaximumSamplingAttempts random points. If the polygon can't sample a
            // point at all, the search stops at once.
            for (int attempt = 0; attempt < state.Area.MaximumSamplingAttempts; attempt++)
            {
                if (!state.Area.TrySampleWorldPoint(random, out Vector3 candidate))
                {
                    return false;
                }

                var candidatePoint = new Vector2(candidate.x, candidate.z);
                if (IsSpawnPointAllowed(state, candidatePoint, navigation, enforceGlobalDensity))
                {
                    pointXZ = candidatePoint;
                    return true;
                }
            }

            return false;
        }

        private bool IsSpawnPointAllowed(
            AreaState state,
            Vector2 pointXZ,
            PlanarNavigationSnapshot navigation,
            bool enforceGlobalDensity)
        {
            // The checks short-circuit in order. The density roll, which uses a random draw, only
            // happens for points already inside the area and outside higher-priority regions, and
            // the navigation and spacing checks run last.
            return state != null
                && state.Area != null
                && state.Area.ContainsWorldPoint(pointXZ)
                && IsAllowedByRegionPriority(state.Area, pointXZ)
                && (!enforceGlobalDensity || PassesGlobalDensity(state.Area, pointXZ))
                && IsNavigationSpawnPointAllowed(pointXZ, navigationClearanceRadius, navigation)
                && HasPlantSpacing(pointXZ, state.Area.MinimumPlantSpacing);
        }

        private static HashSet<PlantDefinition> CollectLivingDefinitions()
        {
            var result = new HashSet<PlantDefinition>();
            IReadOnlyList<WildPlantGatherable> plants = WildPlantGatherable.All;
            for (int index = 0; index < plants.Count; index++)
            {
                WildPlantGatherable plant = plants[index];
                if (plant != null && plant.Definition != null)
                {
                    result.Add(plant.Definition);
                }
            }
            return result;
        }

        private BakedPlanarNavigationGrid ResolveBakedNavigationGrid()
        {
            // Among active, valid grids on the XZ plane, picks the one whose cell size is closest
            // to navigationGridCellSize. On a tie, the first grid listed is kept.
            IReadOnlyList<BakedPlanarNavigationGrid> grids = BakedPlanarNavigationGrid.AllActive;
            BakedPlanarNavigationGrid best = null;
            float bestCellSizeDelta = float.PositiveInfinity;
            for (int index = 0; index < grids.Count; index++)
            {
                BakedPlanarNavigationGrid grid = grids[index];
                if (grid == null || !grid.isActiveAndEnabled || !grid.IsValid
                    || grid.MovementPlane != ExplorationMovementPlane.WorldXZ)
                {
                    continue;
                }
                float cellSizeDelta = Mathf.Abs(grid.CellSize - navigationGridCellSize);
                if (cellSizeDelta < bestCellSizeDelta)
                {
                    best = grid;
                    bestCellSizeDelta = cellSizeDelta;
                }
            }
            return best;
        }

        public static bool IsNavigationSpawnPointAllowed(
            Vector2 pointXZ,
            float clearanceRadius,
            PlanarNavigationSnapshot navigation)
        {
            // No snapshot means no blocking data, so every point is allowed.
            if (navigation == null)
            {
                return true;
            }
            // A baked grid can reject the point directly, and the snapshot's own cell check with
            // the clearance radius also applies.
            if (navigation.UsesBakedGrid && navigation.BakedGrid.BlocksPoint(pointXZ))
            {
                return false;
            }
            return !navigation.BlocksCell(pointXZ, Mathf.Max(0f, clearanceRadius));
        }


        private static PlantDefinition FindAttackSpecies(IReadOnlyList<PlantDefinition> species)
        {
            // Returns the first attack-capable species in list order, so the choice is not random.
            for (int i = 0; species != null && i < species.Count; i++)
            {
                PlantDefinition definition = species[i];
                if (definition != null && definition.IsAttackCapable) return definition;
            }
            return null;
        }

        private static bool HasLivingAttackPlant()
        {
            // Any living wild plant counts, whatever its area or stage.
            IReadOnlyList<WildPlantGatherable> plants = WildPlantGatherable.All;
            for (int i = 0; i < plants.Count; i++)
            {
                WildPlantGatherable plant = plants[i];
                if (plant != null && plant.Definition != null && plant.Definition.IsAttackCapable)
                    return true;
            }
            return false;
        }

        private bool IsAllowedByRegionPriority(ResourcePlacementPolygon source, Vector2 point)
        {
            // Blank polygons exclude points for every area. Colonies then outrank global areas, so
            // a point inside any colony is refused to a global area, while overlapping colonies
            // can each use it.
            for (int i = 0; i < blankAreas.Count; i++)
            {
                if (blankAreas[i].ContainsWorldPoint(point)) return false;
            }

            if (source.PolygonType != ResourcePlacementPolygonType.Global) return true;
            for (int i = 0; i < colonyAreas.Count; i++)
            {
                if (colonyAreas[i].ContainsWorldPoint(point)) return false;
            }
            return true;
        }

        private bool PassesGlobalDensity(ResourcePlacementPolygon source, Vector2 point)
        {
            // Only global areas are thinned, and only when colonies exist.
            if (source.PolygonType != ResourcePlacementPolygonType.Global || colonyAreas.Count == 0) return true;

            float nearest = float.PositiveInfinity;
            for (int i = 0; i < colonyAreas.Count; i++)
            {
                nearest = Mathf.Min(nearest, Vector2.Distance(point, colonyAreas[i].WorldCenter));
            }

            // Acceptance rises linearly from NearColonyDensityMultiplier at a colony center to 1
            // at ColonyInfluenceDistance. Example: nearest center 5, influence 10 and multiplier
            // 0.2 give a normalized distance of 0.5 and an acceptance of 0.6, so about 60% of such
            // points pass.
            float normalizedDistance = Mathf.Clamp01(nearest / source.ColonyInfluenceDistance);
            float acceptance = Mathf.Lerp(source.NearColonyDensityMultiplier, 1f, normalizedDistance);
            return random.NextDouble() <= acceptance;
        }

        private bool HasPlantSpacing(Vector2 point, float spacing)
        {
            // A spacing of zero or less turns the check off. Otherwise any plant closer than
            // spacing in XZ rejects the point.
            if (spacing <= 0f) return true;
            float squaredSpacing = spacing * spacing;
            IReadOnlyList<WildPlantGatherable> plants = WildPlantGatherable.All;
            for (int i = 0; i < plants.Count; i++)
            {
                WildPlantGatherable plant = plants[i];
                if (plant == null) continue;
                Vector3 position = plant.transform.position;
                if ((point - new Vector2(position.x, position.z)).sqrMagnitude < squaredSpacing)
                    return false;
            }
            return true;
        }

        private int CountLivingPlants(AreaState state)
        {
            return CountLivingPlants(state, null);
        }

        private int CountLivingPlants(AreaState state, PlantDefinition requiredDefinition)
        {
            // Counts plants by XZ position: inside the area and not claimed by a blank polygon or,
            // for a global area, by a colony. Passing a definition limits the count to that
            // species; null counts every plant.
            int count = 0;
            IReadOnlyList<WildPlantGatherable> plants = WildPlantGatherable.All;
            for (int i = 0; i < plants.Count; i++)
            {
                WildPlantGatherable plant = plants[i];
                if (plant == null || (requiredDefinition != null && plant.Definition != requiredDefinition))
                    continue;
                Vector3 position = plant.transform.position;
                var point = new Vector2(position.x, position.z);
                if (state.Area.ContainsWorldPoint(point) && IsAllowedByRegionPriority(state.Area, point))
                    count++;
            }
            return count;
        }

        private void Shuffle<T>(IList<T> values)
        {
            // Fisher–Yates shuffle driven by the shared generator, so every shuffle advances the
            // same random sequence.
            for (int i = values.Count - 1; i > 0; i--)
            {
                int swapIndex = random.Next(i + 1);
                (values[i], values[swapIndex]) = (values[swapIndex], values[i]);
            }
        }

        private void LogSummary()
        {
            Debug.Log($"[WildPlantResourceDirector] 已加载 {colonyAreas.Count} 个群落、" +
                      $"{globalAreas.Count} 个全局、{blankAreas.Count} 个空白多边形；" +
                      $"可用原生植物 {nativePlants.Count} 种。", this);
        }

        private void OnValidate()
        {
            // Keeps serialized values in the same ranges that the attributes and properties
            // enforce.
            initialMaturePlantRatio = Mathf.Clamp01(initialMaturePlantRatio);
            maximumOpeningSpeciesWithoutMaturePlant = Mathf.Max(0, maximumOpeningSpeciesWithoutMaturePlant);
            navigationClearanceRadius = Mathf.Max(0f, navigationClearanceRadius);
            navigationGridCellSize = Mathf.Max(0.05f, navigationGridCellSize);
        }
    }
}
