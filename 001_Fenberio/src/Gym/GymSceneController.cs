/*
 * Builds an in-game test bench and drives it from an IMGUI panel. When a plot prefab is set, each
 * native plant with a prefab gets two filled farm plots, one holding a seed-stage plant and one a
 * mature plant. Each enemy definition with a prefab gets one enemy on a grid, and one extra plant
 * and one extra enemy are placed at fixed test spots beside a player and a set-up camera.
 * Everything is parented under one generated root, so BuildGym can destroy and rebuild it. The
 * panel's buttons act only on the two test subjects and report through the shared status text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Fenberio.Combat;
using Fenberio.Exploration;
using Fenberio.Farming;
using Fenberio.Farming.Hybridization;
using Fenberio.Gameplay;
using UnityEngine;

namespace Fenberio.Gym
{
    [DisallowMultipleComponent]
    public sealed class GymSceneController : MonoBehaviour
    {
        [Header("Gym Content")]
        [SerializeField] private PlantDefinition[] nativePlants = Array.Empty<PlantDefinition>();
        [SerializeField] private EnemyDefinition[] enemies = Array.Empty<EnemyDefinition>();
        [SerializeField] private FarmPlot farmPlotPrefab;
        [SerializeField] private GameObject playerPrefab;
        [Header("World Layout")]
        [SerializeField] private Vector2 plantOrigin = new Vector2(-9.6f, 2.7f);
        [SerializeField] private Vector2 plantSpacing = new Vector2(1.72f, 1.58f);
        [SerializeField] private Vector2 enemyOrigin = new Vector2(-7.7f, -3.25f);
        [SerializeField] private Vector2 enemySpacing = new Vector2(2.45f, 1.65f);
        /// <summary>
        /// The Min attribute only limits Inspector edits. BuildEnemies clamps the value to at least
        /// 1 again before using it as a divisor.
        /// </summary>
        [SerializeField, Min(1)] private int enemyColumns = 6;
        /// <summary>
        /// Amount passed to TakeDamage by both the plant and the enemy "hit" buttons, and shown in
        /// the status text with one optional decimal.
        /// </summary>
        [SerializeField, Min(0.1f)] private float manualDamage = 1f;
        [SerializeField] private Vector3 playerSpawnPosition = new Vector3(0f, 0f, -6.2f);
        [Header("Selected Test Subjects")]
        [SerializeField] private Vector3 selectedPlantSpawnPosition = new Vector3(-2.15f, 0f, 5.15f);
        [SerializeField] private Vector3 selectedEnemySpawnPosition = new Vector3(2.15f, 0f, 5.15f);
        [Header("Plant Generation Preview")]
        [SerializeField, Min(0f)] private float plantGenerationStepDelay = 0.3f;
        [SerializeField, Min(0f)] private float plantGenerationHoldDuration = 2.5f;
        [Header("Main Scene Camera Match")]
        [SerializeField] private Vector3 cameraOffset = new Vector3(0f, 9f, -15f);
        [SerializeField] private Vector3 cameraEulerAngles = new Vector3(30f, 0f, 0f);
        [SerializeField, Range(1f, 178f)] private float cameraFieldOfView = 30f;
        /// <summary>
        /// Hidden from the Inspector and written only through Configure. It is read back through
        /// AuthoringVersion.
        /// </summary>
        [SerializeField, HideInInspector] private int authoringVersion;

        /// <summary>
        /// One entry per built plant column and one per built enemy. Every selection index, grid
        /// button and world label indexes into these lists, and they are emptied on each rebuild.
        /// </summary>
        private readonly List<PlantSet> plantSets = new List<PlantSet>();
        private readonly List<EnemySet> enemySets = new List<EnemySet>();
        /// <summary>
        /// Indices of matrix entries being rebuilt. RespawnPlant and RespawnEnemy remove entries
        /// from them, and ClearGenerated empties them.
        /// </summary>
        private readonly HashSet<int> respawningPlants = new HashSet<int>();
        private readonly HashSet<int> respawningEnemies = new HashSet<int>();
        /// <summary>
        /// Single message line shown in the panel's scroll view. Each action overwrites it, so only
        /// the latest outcome is visible.
        /// </summary>
        private string status = "选择成熟植物或怪物，再使用右侧按钮测试。";
        /// <summary>
        /// A value of -1 means no matrix column is currently replaced by a growth preview.
        /// RestorePlantGenerationPreview checks it before touching plantSets.
        /// </summary>
        private int previewedPlantIndex = -1;
        public int AuthoringVersion => authoringVersion;

        public void Configure(FarmPlot plotPrefab, PlantDefinition[] plants, EnemyDefinition[] enemyDefinitions,
            GameObject configuredPlayerPrefab, int configuredAuthoringVersion)
        {
            // Only stores the inputs and builds nothing. New content appears on the next BuildGym,
            // either from Start or from the rebuild button or context menu.
            farmPlotPrefab = plotPrefab;
            // Null arrays become empty arrays, so the build loops can read Length without a null
            // check.
            nativePlants = plants ?? Array.Empty<PlantDefinition>();
            enemies = enemyDefinitions ?? Array.Empty<EnemyDefinition>();
            playerPrefab = configuredPlayerPrefab;
            authoringVersion = configuredAuthoringVersion;
        }
        /// <summary>
        /// Parent of every object the gym creates. Destroying it in ClearGenerated removes plots,
        /// plants, enemies, markers, the player and the test subjects in one call.
        /// </summary>
        private Transform generatedRoot;
        private LineRenderer plantMarker;
        private LineRenderer enemyMarker;
        private Camera gymCamera;
        private GameObject gymPlayer;
        private TimeController gymTime;
        private PlantInstance selectedPlantSubject;
        private CharacterNightEnemyAI selectedEnemySubject;
        private int selectedPlantIndex;
        private int selectedEnemyIndex;
        private Vector2 statusScroll;
        private GUIStyle titleStyle;
        private GUIStyle statusStyle;
        private GUIStyle selectedButtonStyle;
        private GUIStyle worldLabelStyle;
        /// <summary>
        /// Handle of the running growth preview, kept so that a new preview or a plant selection
        /// can stop the old one.
        /// </summary>
        private Coroutine plantGenerationPreview;
        /// <summary>
        /// Stays false until the first BuildGym, which keeps OnGUI from drawing the panel over an
        /// empty scene.
        /// </summary>
        private bool built;

        private void Start()
        {
            // Building in Start means the gym appears in play mode without anyone calling
            // BuildGym.
            BuildGym();
        }

        [ContextMenu("Rebuild Gym")]
        public void BuildGym()
        {
            // Stops the preview and respawn coroutines before their objects are destroyed. Without
            // this, a pending respawn could spawn into the new gym using stale data.
            StopAllCoroutines();
            ClearGenerated();
            built = true;
            // Passing true also finds an inactive context. A component is added only when the
            // scene has none, so the explore settings below always have a target.
            ExplorationWorldContext worldContext = FindObjectOfType<ExplorationWorldContext>(true);
            if (worldContext == null)
            {
                worldContext = gameObject.AddComponent<ExplorationWorldContext>();
            }

            worldContext.Configure(ExplorationViewMode.TwoPointFiveD, ExplorationMovementPlane.WorldXZ);
            // Prefers the singleton and falls back to a scene search that includes inactive
            // objects. If both are null, DrawTimeControls shows a warning instead of buttons.
            gymTime = TimeController.Instance != null ? TimeController.Instance : FindObjectOfType<TimeController>(true);
            // The root is created new on each build and attached with local coordinates kept, so
            // children sit at their world positions only while this object has an identity
            // transform.
            generatedRoot = new GameObject("Generated Gym Content").transform;
            generatedRoot.SetParent(transform, false);
            // Order matters here. Plants and enemies must exist before BuildSelectedTestSubjects
            // picks from them, and the markers must exist before RefreshSelectionMarkers moves
            // them.
            BuildPlants();
            BuildEnemies();
            BuildSelectedTestSubjects();
            BuildSelectionMarkers();
            // The player is spawned before ResolveCamera because the camera is placed relative to
            // the player and follows it. ConfigurePlayerForGym comes last because it needs
            // gymCamera for input.
            BuildPlayer();
            ResolveCamera();
            ConfigurePlayerForGym();
            RefreshSelectionMarkers();
            status = $"Gym 已生成：{plantSets.Count} 种原生植物 x 2 阶段，{enemySets.Count} 种怪物。上方左右两个实例为当前测试主体，后续按钮只作用于它们。";
        }

        private void BuildPlayer()
        {
            // Runs before the prefab check, so input is switched to gameplay even when no player
            // can be spawned.
            GameplayInputGate.EnterGameplay();
            if (playerPrefab == null)
            {
                status = "Gym 缺少 Player Prefab，无法生成可移动角色。";
                return;
            }
            gymPlayer = Instantiate(playerPrefab, playerSpawnPosition, Quaternion.identity, generatedRoot);
            gymPlayer.name = "Gym Player";
            // Both the auto-attack flag and the component itself are turned off on every child,
            // including inactive ones, so the player never attacks the test subjects on its own.
            CharacterAutoAttack[] autoAttacks = gymPlayer.GetComponentsInChildren<CharacterAutoAttack>(true);
            for (int i = 0; i < autoAttacks.Length; i++)
            {
                autoAttacks[i].SetAutoAttackEnabled(false);
                autoAttacks[i].enabled = false;
            }
        }

        private void ConfigurePlayerForGym()
        {
            if (gymPlayer == null)
            {
                return;
            }
            CharacterMotor2D motor = gymPlayer.GetComponent<CharacterMotor2D>();
            if (motor != null)
            {
                motor.SetMovementPlane(ExplorationMovementPlane.WorldXZ, false);
                // Pins the player's movement plane to the spawn height, which is 0 with the
                // default spawn position, so movement stays on the XZ ground plane.
                motor.SetMovementPlaneCoordinate(playerSpawnPosition.y, true);
            }
            CharacterMovementInput input = gymPlayer.GetComponent<CharacterMovementInput>();
            if (input != null && motor != null)
            {
                input.Configure(motor, true, gymCamera);
            }
        }

        private void BuildPlants()
        {
            if (farmPlotPrefab == null)
            {
                status = "缺少田地 Prefab，无法生成植物矩阵。";
                return;
            }
            for (int plantIndex = 0; plantIndex < nativePlants.Length; plantIndex++)
            {
                PlantDefinition definition = nativePlants[plantIndex];
                // A skipped definition adds no PlantSet, so the following plants shift one column
                // to the left in both the world and the grid.
                if (definition == null || definition.PlantPrefab == null)
                {
                    continue;
                }
                // Row 0 holds the seed plot and row 1 holds the mature plot, both in this plant's
                // column.
                FarmPlot seedPlot = CreatePlantPlot(plantIndex, 0, PlantStage.Seed);
                FarmPlot maturePlot = CreatePlantPlot(plantIndex, 1, PlantStage.Mature);
                PlantInstance seed = CreatePlantOnPlot(definition, PlantStage.Seed, seedPlot);
                PlantInstance mature = CreatePlantOnPlot(definition, PlantStage.Mature, maturePlot);
                if (mature != null)
                {
                    // Only the mature plant has its triggers turned off here. The seed plant is
                    // left as created.
                    SuspendAutomaticPlantTriggers(mature);
                }
                plantSets.Add(new PlantSet(definition, seed, null, mature, seedPlot, null, maturePlot));
            }
        }

        private FarmPlot CreatePlantPlot(int column, int row, PlantStage stage)
        {
            // The column moves right along X and the row moves toward the camera along -Z. For
            // column 2 and row 1 with the defaults, x = -9.6 + 2 * 1.72 = -6.16 and z = 2.7 - 1.58
            // = 1.12.
            Vector3 position = new Vector3(plantOrigin.x + column * plantSpacing.x, 0f, plantOrigin.y - row * plantSpacing.y);
            FarmPlot plot = Instantiate(farmPlotPrefab, position, Quaternion.identity, generatedRoot);
            // The column is shown 1-based and zero-padded, so column 2 at the mature stage is
            // named "Plot_03_Mature".
            plot.name = $"Plot_{column + 1:00}_{stage}";
            // The plot is filled before any plant is placed, which is the state TryCreatePlant is
            // given for every gym plot.
            plot.FillToCapacity();
            return plot;
        }

        private static PlantInstance CreatePlantOnPlot(PlantDefinition definition, PlantStage stage, FarmPlot plot)
        {
            if (definition == null || plot == null)
            {
                return null;
            }
            // On failure a warning is logged against the plot and null is returned. The PlantSet
            // still records the plot, so that stage's slot stays empty.
            if (plot.TryCreatePlant(definition, stage, out PlantInstance plant))
            {
                plant.name = $"{definition.DisplayName}_{stage}";
                return plant;
            }
            Debug.LogWarning($"[Gym] Failed to create {definition.DisplayName} at {stage}.", plot);
            return null;
        }

        private void PreviewSelectedPlantGeneration()
        {
            PlantSet? selected = SelectedPlantSet;
            if (!selected.HasValue)
            {
                return;
            }
            // Only one preview runs at a time. Starting a new one stops the old one first, so two
            // coroutines never respawn the subject at the same time.
            if (plantGenerationPreview != null)
            {
                StopCoroutine(plantGenerationPreview);
            }
            plantGenerationPreview = StartCoroutine(PreviewSelectedPlantSubjectGeneration(selected.Value.Definition));
        }

        private IEnumerator PreviewSelectedPlantSubjectGeneration(PlantDefinition definition)
        {
            // The preview always restarts from a fresh seed-stage subject at the left test spot,
            // replacing the subject that was there.
            SpawnSelectedPlantSubject(PlantStage.Seed);
            RefreshSelectionMarkers();
            // Captured so that, after each wait, the coroutine can tell whether the subject was
            // replaced in the meantime.
            PlantInstance subject = selectedPlantSubject;
            status = $"正在预览 {definition.DisplayName}：左侧测试主体从种子开始生长。";
            yield return WaitForPreviewDelay(plantGenerationStepDelay);
            // Ends quietly if the subject was respawned or another plant was selected during the
            // delay, so the preview never acts on a subject it did not create.
            if (selectedPlantSubject != subject || !IsSelectedPlantDefinition(definition))
            {
                yield break;
            }
            // The result decides only which status message is shown. The hold delay and the final
            // respawn run whether or not the stage advanced.
            bool advanced = subject != null && subject.TryAdvanceGrowthStageForPreview();
            // Disables the triggers again after the advance, so the grown subject ends up as quiet
            // as any other test plant.
            SuspendAutomaticPlantTriggers(subject);
            status = advanced
                ? $"{definition.DisplayName} 已在左侧测试位完成第一状态 / 成熟两阶段预览。"
                : $"{definition.DisplayName} 生长预览未触发，请检查阶段配置。";
            yield return WaitForPreviewDelay(plantGenerationHoldDuration);
            // After the hold, the subject is replaced by a fresh mature one, which returns the
            // left test spot to its normal state, but only if nothing changed it during the wait.
            if (selectedPlantSubject == subject && IsSelectedPlantDefinition(definition))
            {
                SpawnSelectedPlantSubject(PlantStage.Mature);
                RefreshSelectionMarkers();
            }
            plantGenerationPreview = null;
        }

        private void PreviewSelectedPlantGenerationLegacy()
        {
            if (plantSets.Count == 0)
            {
                return;
            }
            if (plantGenerationPreview != null)
            {
                StopCoroutine(plantGenerationPreview);
            }
            // Puts back any column an earlier matrix preview altered before a new column is
            // changed.
            RestorePlantGenerationPreview();
            // Clamping keeps the index inside plantSets. For example, an index of 9 with 4 columns
            // becomes 3.
            int index = Mathf.Clamp(selectedPlantIndex, 0, plantSets.Count - 1);
            plantGenerationPreview = StartCoroutine(PreviewPlantGeneration(index));
        }

        private IEnumerator PreviewPlantGeneration(int index)
        {
            if (index < 0 || index >= plantSets.Count)
            {
                yield break;
            }
            previewedPlantIndex = index;
            PlantSet slots = plantSets[index];
            status = $"正在预览 {slots.Definition.DisplayName}：第一状态将真实生长到成熟状态。";
            // This advances the seed instance that sits in the matrix itself.
            // RestorePlantGenerationPreview later rebuilds that column.
            bool seedAdvanced = slots.Seed != null && slots.Seed.TryAdvanceGrowthStageForPreview();
            yield return WaitForPreviewDelay(plantGenerationStepDelay);
            RefreshSelectionMarkers();
            status = seedAdvanced
                ? $"{slots.Definition.DisplayName} 的成熟跨阶段生长已触发，正在展示生长特效。"
                : $"{slots.Definition.DisplayName} 的生长预览未触发，请检查阶段或生长配置。";
            yield return WaitForPreviewDelay(plantGenerationHoldDuration);
            // Destroys and recreates both plants of the previewed column, so the matrix shows its
            // seed / mature pair again after the hold.
            RestorePlantGenerationPreview();
            status = $"{slots.Definition.DisplayName} 生长预览已结束，该列已恢复为第一状态 / 成熟两阶段。";
            plantGenerationPreview = null;
        }

        private static IEnumerator WaitForPreviewDelay(float duration)
        {
            // A zero or negative duration adds no wait at all, instead of a wait of zero seconds.
            if (duration <= 0f)
            {
                yield break;
            }
            // Realtime waiting keeps the preview running even when Time.timeScale is 0.
            yield return new WaitForSecondsRealtime(duration);
        }

        private void RestorePlantGenerationPreview()
        {
            // Exits when no preview is recorded, and also when the recorded index is past the end
            // of a list that has since shrunk.
            if (previewedPlantIndex < 0 || previewedPlantIndex >= plantSets.Count)
            {
                return;
            }
            int index = previewedPlantIndex;
            PlantSet previous = plantSets[index];
            // Both old plants are removed before new ones are created on the same plots. The
            // plot's own record of its plants is released through Unregister.
            DestroyPreviewPlant(previous.SeedPlot, previous.Seed);
            DestroyPreviewPlant(previous.MaturePlot, previous.Mature);
            PlantInstance seed = CreatePlantOnPlot(previous.Definition, PlantStage.Seed, previous.SeedPlot);
            PlantInstance mature = CreatePlantOnPlot(previous.Definition, PlantStage.Mature, previous.MaturePlot);
            if (mature != null)
            {
                SuspendAutomaticPlantTriggers(mature);
            }
            plantSets[index] = new PlantSet(previous.Definition, seed, null, mature, previous.SeedPlot, null, previous.MaturePlot);
            previewedPlantIndex = -1;
            RefreshSelectionMarkers();
        }

        private static void DestroyPreviewPlant(FarmPlot plot, PlantInstance plant)
        {
            if (plant == null)
            {
                return;
            }
            // The plant is removed from the plot's records first, so the plot does not keep a
            // reference to an object that is about to be destroyed.
            if (plot != null)
            {
                plot.Unregister(plant);
            }
            // Destroy is deferred and is for play mode. DestroyImmediate is the edit-mode path,
            // which matters because BuildGym can be run from the context menu outside play mode.
            if (Application.isPlaying)
            {
                Destroy(plant.gameObject);
            }
            else
            {
                DestroyImmediate(plant.gameObject);
            }
        }

        private void BuildEnemies()
        {
            // The columns value is clamped again here because the Min attribute does not stop code
            // from setting 0, and 0 would cause a division by zero below.
            int columns = Mathf.Max(1, enemyColumns);
            for (int enemyIndex = 0; enemyIndex < enemies.Length; enemyIndex++)
            {
                EnemyDefinition definition = enemies[enemyIndex];
                if (definition == null || definition.Prefab == null)
                {
                    continue;
                }
                // Enemies fill rows left to right and wrap downward. With 6 columns, index 7 goes
                // to column 1 and row 1, at x = -7.7 + 2.45 = -5.25 and z = -3.25 - 1.65 = -4.9.
                int column = enemyIndex % columns;
                int row = enemyIndex / columns;
                Vector3 position = new Vector3(enemyOrigin.x + column * enemySpacing.x, 0f, enemyOrigin.y - row * enemySpacing.y);
                CharacterNightEnemyAI enemy = SpawnEnemy(definition, position);
                // The spawn position is stored with the enemy so that a replacement can be placed
                // in the same grid cell.
                enemySets.Add(new EnemySet(definition, enemy, position));
            }
        }

        private void BuildSelectedTestSubjects()
        {
            if (plantSets.Count > 0)
            {
                // Clamping keeps the previous selection across a rebuild when it is still in
                // range, and otherwise moves it to the last entry.
                selectedPlantIndex = Mathf.Clamp(selectedPlantIndex, 0, plantSets.Count - 1);
                SpawnSelectedPlantSubject();
            }
            if (enemySets.Count > 0)
            {
                selectedEnemyIndex = Mathf.Clamp(selectedEnemyIndex, 0, enemySets.Count - 1);
                SpawnSelectedEnemySubject();
            }
        }

        private void SpawnSelectedPlantSubject(PlantStage stage = PlantStage.Mature)
        {
            // The old subject is always removed first, so a failed spawn below leaves no subject
            // rather than a stale one.
            DestroySelectedPlantSubject();
            PlantSet? selected = SelectedPlantSet;
            PlantDefinition definition = selected?.Definition;
            // There is no subject when nothing is selected, when the definition has no prefab, or
            // when the gym has not been built.
            if (definition == null || definition.PlantPrefab == null || generatedRoot == null)
            {
                return;
            }
            selectedPlantSubject = Instantiate(definition.PlantPrefab, selectedPlantSpawnPosition, Quaternion.identity, generatedRoot);
            selectedPlantSubject.name = "Gym_TestPlant_" + definition.DisplayName;
            // Initialized without plot or other links, at the requested stage, which is mature by
            // default. The subject therefore stands on its own outside any farm plot.
            selectedPlantSubject.Initialize(definition, null, null, null, stage);
            SuspendAutomaticPlantTriggers(selectedPlantSubject);
        }

        private void SpawnSelectedEnemySubject()
        {
            DestroySelectedEnemySubject();
            EnemySet? selected = SelectedEnemySet;
            EnemyDefinition definition = selected?.Definition;
            // A null definition makes SpawnEnemy return null, which leaves the right test spot
            // empty.
            selectedEnemySubject = SpawnEnemy(definition, selectedEnemySpawnPosition, "Gym_TestEnemy");
        }

        private void DestroySelectedPlantSubject()
        {
            if (selectedPlantSubject == null)
            {
                return;
            }
            GameObject subject = selectedPlantSubject.gameObject;
            // The field is cleared before destruction because Destroy in play mode only takes
            // effect at the end of the frame. Later code in the same frame then already sees no
            // subject.
            selectedPlantSubject = null;
            if (Application.isPlaying)
            {
                Destroy(subject);
            }
            else
            {
                DestroyImmediate(subject);
            }
        }

        private void DestroySelectedEnemySubject()
        {
            if (selectedEnemySubject == null)
            {
                return;
            }
            GameObject subject = selectedEnemySubject.gameObject;
            selectedEnemySubject = null;
            if (Application.isPlaying)
            {
                Destroy(subject);
            }
            else
            {
                DestroyImmediate(subject);
            }
        }

        private CharacterNightEnemyAI SpawnEnemy(EnemyDefinition definition, Vector3 position, string namePrefix = "Gym")
        {
            if (definition == null || definition.Prefab == null)
            {
                return null;
            }
            // The enemy is named with the prefix and the display name. The matrix uses "Gym", and
            // the right test spot uses "Gym_TestEnemy".
            CharacterNightEnemyAI enemy = Instantiate(definition.Prefab, position, Quaternion.identity, generatedRoot);
            enemy.name = namePrefix + "_" + definition.DisplayName;
            definition.ApplyTo(enemy, 1f);
            // A dedicated gym drives attacks explicitly; disabling the autonomous brain keeps state changes clean.
            enemy.enabled = false;
            return enemy;
        }

        private static void SuspendAutomaticPlantTriggers(PlantInstance plant)
        {
            // Plants without a PlantHybridRuntime have no triggers to turn off and are left
            // unchanged.
            PlantHybridRuntime runtime = plant != null ? plant.GetComponent<PlantHybridRuntime>() : null;
            if (runtime == null)
            {
                return;
            }
            // Abilities are refreshed first so that TriggerComponents lists the current trigger
            // components before they are disabled.
            runtime.RefreshAbilities();
            IReadOnlyList<PlantAbilityTriggerComponent> triggers = runtime.TriggerComponents;
            for (int i = 0; i < triggers.Count; i++)
            {
                if (triggers[i] != null)
                {
                    triggers[i].enabled = false;
                }
            }
        }

        /// <summary>
        /// Briefly turns on every trigger of the plant, runs the action, then turns them off again.
        /// The return value is false when there is no runtime or no action, and the action is not
        /// run in that case.
        /// </summary>
        private static bool RunPlantActionWithTriggers(PlantInstance plant, Func<PlantHybridRuntime, bool> action)
        {
            PlantHybridRuntime runtime = plant != null ? plant.GetComponent<PlantHybridRuntime>() : null;
            if (runtime == null || action == null)
            {
                return false;
            }
            runtime.RefreshAbilities();
            IReadOnlyList<PlantAbilityTriggerComponent> triggers = runtime.TriggerComponents;
            for (int i = 0; i < triggers.Count; i++)
            {
                if (triggers[i] != null)
                {
                    triggers[i].enabled = true;
                }
            }
            // The finally block disables the triggers again even if the action throws, so a failed
            // test cannot leave a plant with live triggers.
            try
            {
                return action(runtime);
            }
            finally
            {
                for (int i = 0; i < triggers.Count; i++)
                {
                    if (triggers[i] != null)
                    {
                        triggers[i].enabled = false;
                    }
                }
            }
        }

        private void BuildSelectionMarkers()
        {
            // Green marks the plant subject and red marks the enemy subject. Both start at the
            // root's origin until RefreshSelectionMarkers moves them.
            plantMarker = CreateMarker("Selected Mature Plant", new Color(0.25f, 1f, 0.45f, 1f));
            enemyMarker = CreateMarker("Selected Enemy", new Color(1f, 0.32f, 0.22f, 1f));
        }

        private LineRenderer CreateMarker(string markerName, Color color)
        {
            GameObject marker = new GameObject(markerName);
            marker.transform.SetParent(generatedRoot, false);
            LineRenderer line = marker.AddComponent<LineRenderer>();
            // Local-space points make the square follow the marker's transform, so moving the
            // marker object is enough to move the outline.
            line.useWorldSpace = false;
            line.loop = true;
            line.positionCount = 4;
            line.startWidth = 0.045f;
            line.endWidth = 0.045f;
            line.startColor = color;
            line.endColor = color;
            // When the shader is not found, no material is assigned and the line keeps its default
            // material.
            Shader shader = Shader.Find("Sprites/Default");
            if (shader != null)
            {
                line.material = new Material(shader);
            }
            line.sortingOrder = 1000;
            // Draws a closed square 1.64 units wide, raised 0.02 above the ground under the
            // selected object. The loop setting connects the last corner back to the first.
            line.SetPositions(new[]
            {
                new Vector3(-0.82f, 0.02f, -0.82f), new Vector3(-0.82f, 0.02f, 0.82f),
                new Vector3(0.82f, 0.02f, 0.82f), new Vector3(0.82f, 0.02f, -0.82f),
            });
            return line;
        }

        private void ResolveCamera()
        {
            // A camera found through Camera.main is reused as it is. A new one is made only when
            // none exists.
            gymCamera = Camera.main;
            if (gymCamera == null)
            {
                GameObject cameraObject = new GameObject("Gym Camera");
                // The new camera is tagged so that later Camera.main lookups find it, and it gets
                // an AudioListener of its own.
                cameraObject.tag = "MainCamera";
                gymCamera = cameraObject.AddComponent<Camera>();
                cameraObject.AddComponent<AudioListener>();
            }
            Vector3 target = gymPlayer != null ? gymPlayer.transform.position : playerSpawnPosition;
            gymCamera.orthographic = false;
            gymCamera.fieldOfView = cameraFieldOfView;
            // Placed at the player, or at the spawn point if there is no player, plus the offset.
            // With the defaults this is (0, 0, -6.2) + (0, 9, -15) = (0, 9, -21.2), tilted down
            // 30°.
            gymCamera.transform.SetPositionAndRotation(target + cameraOffset, Quaternion.Euler(cameraEulerAngles));
            gymCamera.clearFlags = CameraClearFlags.SolidColor;
            gymCamera.backgroundColor = new Color(0.08f, 0.1f, 0.11f, 1f);
            // Adds the URP camera data component if it is missing, so post-processing can be
            // switched on for cameras that lack it.
            var cameraData = gymCamera.GetComponent<UnityEngine.Rendering.Universal.UniversalAdditionalCameraData>();
            if (cameraData == null)
            {
                cameraData = gymCamera.gameObject.AddComponent<UnityEngine.Rendering.Universal.UniversalAdditionalCameraData>();
            }
            cameraData.renderPostProcessing = true;
            WorldSpriteDepthSorting depthSorting = gymCamera.GetComponent<WorldSpriteDepthSorting>();
            if (depthSorting == null)
            {
                depthSorting = gymCamera.gameObject.AddComponent<WorldSpriteDepthSorting>();
            }
            // Sprites are depth-sorted along the camera's final facing direction, so this must run
            // after the rotation has been set above.
            depthSorting.SetSortingAxis(gymCamera.transform.forward);
            CameraFollow3D follow = gymCamera.GetComponent<CameraFollow3D>();
            if (follow == null)
            {
                follow = gymCamera.gameObject.AddComponent<CameraFollow3D>();
            }
            follow.ZoomMode = CameraZoomMode.FieldOfView;
            if (gymPlayer != null)
            {
                follow.SetTarget(gymPlayer.transform, true);
            }
        }

        private void ClearGenerated()
        {
            // Only the handle is cleared here. Stopping the coroutines themselves is done by
            // StopAllCoroutines in BuildGym.
            plantGenerationPreview = null;
            previewedPlantIndex = -1;
            plantSets.Clear();
            enemySets.Clear();
            respawningPlants.Clear();
            respawningEnemies.Clear();
            gymPlayer = null;
            selectedPlantSubject = null;
            selectedEnemySubject = null;
            if (generatedRoot == null)
            {
                return;
            }
            // The same play-mode versus edit-mode split as the other destroy helpers. The root is
            // nulled afterwards so that a second clear does nothing.
            if (Application.isPlaying)
            {
                Destroy(generatedRoot.gameObject);
            }
            else
            {
                DestroyImmediate(generatedRoot.gameObject);
            }
            generatedRoot = null;
        }

        /// <summary>
        /// Returns null when there are no plants. Otherwise the stored index is clamped, so an
        /// out-of-range index still resolves to the first or last entry.
        /// </summary>
        private PlantSet? SelectedPlantSet => plantSets.Count == 0
            ? null : plantSets[Mathf.Clamp(selectedPlantIndex, 0, plantSets.Count - 1)];

        private EnemySet? SelectedEnemySet => enemySets.Count == 0
            ? null : enemySets[Mathf.Clamp(selectedEnemyIndex, 0, enemySets.Count - 1)];

        private bool IsSelectedPlantDefinition(PlantDefinition definition)
        {
            PlantSet? selected = SelectedPlantSet;
            // Compares by object identity, so the check matches only the exact definition asset
            // that was captured when a coroutine started.
            return selected.HasValue && ReferenceEquals(selected.Value.Definition, definition);
        }

        private bool IsSelectedEnemyDefinition(EnemyDefinition definition)
        {
            EnemySet? selected = SelectedEnemySet;
            return selected.HasValue && ReferenceEquals(selected.Value.Definition, definition);
        }

        private void SelectPlant(int index)
        {
            if (plantSets.Count == 0)
            {
                return;
            }
            // Stops a running preview first, so its later steps cannot replace the subject that is
            // spawned for the new selection.
            if (plantGenerationPreview != null)
            {
                StopCoroutine(plantGenerationPreview);
                plantGenerationPreview = null;
            }
            // The index is clamped before it is stored, so the grid highlight and SelectedPlantSet
            // agree on the same entry.
            selectedPlantIndex = Mathf.Clamp(index, 0, plantSets.Count - 1);
            SpawnSelectedPlantSubject(PlantStage.Mature);
            RefreshSelectionMarkers();
            status = "已在左侧测试位生成植物：" + plantSets[selectedPlantIndex].Definition.DisplayName;
        }

        private void SelectEnemy(int index)
        {
            if (enemySets.Count == 0)
            {
                return;
            }
            selectedEnemyIndex = Mathf.Clamp(index, 0, enemySets.Count - 1);
            SpawnSelectedEnemySubject();
            RefreshSelectionMarkers();
            EnemySet selected = enemySets[selectedEnemyIndex];
            status = $"已在右侧测试位生成怪物：{selected.Definition.DisplayName} ({selected.Definition.AttackMode})";
        }

        private void RefreshSelectionMarkers()
        {
            PlantInstance plant = selectedPlantSubject;
            if (plantMarker != null)
            {
                // Each marker is hidden while its subject is missing, for example between a death
                // and its respawn, and is moved onto the subject otherwise.
                plantMarker.gameObject.SetActive(plant != null);
                if (plant != null)
                {
                    plantMarker.transform.position = plant.transform.position;
                }
            }
            CharacterNightEnemyAI enemy = selectedEnemySubject;
            if (enemyMarker != null)
            {
                enemyMarker.gameObject.SetActive(enemy != null);
                if (enemy != null)
                {
                    enemyMarker.transform.position = enemy.transform.position;
                }
            }
        }

        private void PreviewSelectedPlantAbilityAnimation()
        {
            PlantSet? selected = SelectedPlantSet;
            PlantInstance plant = selectedPlantSubject;
            // The target is the right test enemy's health. Without an enemy subject, the action
            // does nothing.
            CharacterHealth target = selectedEnemySubject != null ? selectedEnemySubject.CharacterHealth : null;
            if (!selected.HasValue || plant == null || target == null)
            {
                return;
            }

            // The status message depends first on whether any effect ran, and only then on whether
            // a projectile was used.
            int executedEffects = ExecutePlantEffectsAgainstTarget(plant, target, out bool usesProjectile);
            status = executedEffects > 0
                ? usesProjectile
                    ? selected.Value.Definition.DisplayName + " 已向右侧怪物执行效果器，并生成真实投射物。"
                    : selected.Value.Definition.DisplayName + " 已对右侧怪物执行能力效果。"
                : selected.Value.Definition.DisplayName + " 能力未执行：请检查效果器、投射物和目标关系配置。";
        }

        private static int ExecutePlantEffectsAgainstTarget(PlantInstance plant, CharacterHealth target, out bool usesProjectile)
        {
            // Defaults to false, so the early returns below report that no projectile was used.
            usesProjectile = false;
            if (plant == null || target == null)
            {
                return 0;
            }
            PlantHybridRuntime runtime = plant.GetComponent<PlantHybridRuntime>();
            int executedEffects = 0;
            if (runtime != null)
            {
                // Triggers are disabled before the effects are applied, so only the effects chosen
                // here run and the triggers do not fire on their own.
                runtime.RefreshAbilities();
                IReadOnlyList<PlantAbilityTriggerComponent> triggers = runtime.TriggerComponents;
                for (int i = 0; triggers != null && i < triggers.Count; i++)
                {
                    if (triggers[i] != null)
                    {
                        triggers[i].enabled = false;
                    }
                }
                // The context carries the runtime and the single target. The fixed target array
                // makes every effect aim at that one enemy.
                var context = new PlantAbilityContext(runtime, null, null, 0f, target);
                CharacterHealth[] targets = { target };
                IReadOnlyList<PlantAbilityEffectComponent> effects = runtime.EffectComponents;
                for (int i = 0; effects != null && i < effects.Count; i++)
                {
                    PlantAbilityEffectComponent effect = effects[i];
                    // Effects that are null, inactive or disabled are skipped. Every other effect
                    // adds whatever count its Apply call returns.
                    if (effect == null || !effect.isActiveAndEnabled)
                    {
                        continue;
                    }
                    // The projectile flag is set from the configuration alone, before Apply runs,
                    // so it can be true even when that effect applies nothing.
                    if (effect.Configuration is PlantAbilityEffectConfiguration config && config.UsesProjectileAnimation)
                    {
                        usesProjectile = true;
                    }
                    executedEffects += effect.Apply(context, targets);
                }
            }

            // A positive count from the effects ends the method here, so the stage projectile
            // fallback runs only when no effect executed.
            if (executedEffects > 0)
            {
                return executedEffects;
            }

            // Stage-only projectile plants can still be tested without an Ability Hybrid Asset.
            PlantStageDefinition stage = plant.Definition != null ? plant.Definition.GetStage(plant.Stage) : null;
            // The fallback fires the projectile set in the current stage's definition, with that
            // stage's damage and offset, and counts one effect if the shot was prepared.
            CharacterProjectileAttack attack = plant.ProjectileAttack;
            if (stage == null || !stage.CanAttack || attack == null)
            {
                return 0;
            }
            usesProjectile = true;
            return attack.TryFirePrepared(stage.Projectile, stage.AttackEffectPrefab, stage.ProjectileSpawnOffset,
                target, stage.AttackDamage) ? 1 : 0;
        }

        private void PreviewSelectedPlantAbilityAnimationLegacy()
        {
            PlantSet? selected = SelectedPlantSet;
            if (!selected.HasValue || selected.Value.Mature == null)
            {
                return;
            }
            PlantInstance plant = selected.Value.Mature;
            ProjectileDefinition projectileToPreview = ResolveConfiguredAbilityProjectile(plant);
            PlantHybridRuntime runtime = plant.GetComponent<PlantHybridRuntime>();
            PlantAbilityEffectConfiguration auxiliaryEffect = plant.Definition != null ? plant.Definition.Effect : null;
            // The auxiliary animation is chosen only when no ability projectile was found. The
            // plant's runtime decides the choice when it exists, and the definition's legacy
            // effect decides otherwise.
            bool usesAuxiliaryAnimation = projectileToPreview == null && (runtime != null
                ? runtime.UsesAuxiliaryAbilityAnimation
                : auxiliaryEffect != null && auxiliaryEffect.UsesAuxiliaryAnimation);
            // Falls back to the stage's projectile, so a plant with only stage data still previews
            // a launch.
            if (projectileToPreview == null && !usesAuxiliaryAnimation)
            {
                projectileToPreview = ResolveStageProjectile(plant);
            }
            EnemySet? enemy = SelectedEnemySet;
            CharacterHealth target = enemy.HasValue && enemy.Value.Instance != null ? enemy.Value.Instance.CharacterHealth : null;
            ProjectileLaunchAnimation animation = plant.ProjectileLaunchAnimation;
            bool played = animation != null && (usesAuxiliaryAnimation
                ? animation.TryPlayAuxiliaryPreview()
                : animation.TryPlayPreview(projectileToPreview, target));
            string style = usesAuxiliaryAnimation
                ? "横向压缩 → 纵向拉伸"
                : DescribePlantAbilityAnimation(projectileToPreview != null
                    ? ProjectileLaunchAnimation.ResolveStyle(projectileToPreview.MovementMode)
                    : ProjectileLaunchAnimationStyle.DefaultBend);
            status = played
                ? $"{selected.Value.Definition.DisplayName} 已播放能力动画（{style}）；未执行效果器、未生成子弹。"
                : $"{selected.Value.Definition.DisplayName} 能力动画暂时无法播放：请检查 Visual/Bend 绑定，或等待当前动画结束。";
        }

        private void TriggerSelectedPlantCastEffect()
        {
            PlantSet? selected = SelectedPlantSet;
            if (!selected.HasValue || selectedPlantSubject == null)
            {
                return;
            }
            PlantHybridRuntime runtime = selectedPlantSubject.GetComponent<PlantHybridRuntime>();
            IReadOnlyList<PlantAbilityEffectComponent> effects = runtime != null ? runtime.EffectComponents : null;
            bool played = false;
            for (int i = 0; effects != null && i < effects.Count; i++)
            {
                PlantAbilityEffectComponent effect = effects[i];
                // Every active effect is asked to play its cast effect, not only the first. A
                // single success is enough to report the effect as played.
                if (effect != null && effect.isActiveAndEnabled && effect.PlayCastEffect())
                {
                    played = true;
                }
            }
            status = played
                ? selected.Value.Definition.DisplayName + " 已播放释放特效。"
                : selected.Value.Definition.DisplayName + " 未配置释放特效，请在效果器配置中设置。";
        }

        private static ProjectileDefinition ResolveConfiguredAbilityProjectile(PlantInstance plant)
        {
            PlantDefinition definition = plant != null ? plant.Definition : null;
            if (definition == null)
            {
                return null;
            }
            // Head part assets are searched in order, and the first one whose effect uses a
            // projectile animation gives the projectile.
            IReadOnlyList<PlantHybridPartAsset> headAssets = definition.HeadPartAssets;
            for (int i = 0; headAssets != null && i < headAssets.Count; i++)
            {
                PlantAbilityEffectConfiguration effect = headAssets[i]?.Effect;
                if (effect != null && effect.UsesProjectileAnimation)
                {
                    return effect.Projectile;
                }
            }
            // The definition's own effect is used only if no head part has a projectile effect.
            PlantAbilityEffectConfiguration legacyEffect = definition.Effect;
            return legacyEffect != null && legacyEffect.UsesProjectileAnimation ? legacyEffect.Projectile : null;
        }

        private static ProjectileDefinition ResolveStageProjectile(PlantInstance plant)
        {
            PlantDefinition definition = plant != null ? plant.Definition : null;
            if (definition == null)
            {
                return null;
            }
            PlantStageDefinition stage = definition.GetStage(plant.Stage);
            return stage != null ? stage.Projectile : null;
        }

        private static string DescribePlantAbilityAnimation(ProjectileLaunchAnimationStyle style)
        {
            switch (style)
            {
                // Turns a launch style into the status text. Any style not named here falls
                // through to the default description.
                case ProjectileLaunchAnimationStyle.SquashStretch:
                    return "横向压缩 → 纵向拉伸";
                case ProjectileLaunchAnimationStyle.Squash:
                    return "横向压缩";
                default:
                    return "默认 Bend";
            }
        }

        private void DamageSelectedPlant()
        {
            PlantSet? selected = SelectedPlantSet;
            if (!selected.HasValue || selectedPlantSubject == null)
            {
                return;
            }
            PlantInstance plant = selectedPlantSubject;
            // A dead subject is revived to full health first, so the hit always lands on a living
            // plant.
            if (!plant.IsAlive)
            {
                plant.Health?.ReviveFull();
            }
            // The test enemy's attack is passed as the damage source, so the hit is credited to
            // that enemy when one exists.
            CharacterAttack source = selectedEnemySubject != null ? selectedEnemySubject.Attack : null;
            // Route the manual damage through the real health component, ensuring trigger/death events fire naturally.
            if (!RunPlantActionWithTriggers(plant, _ =>
            {
                plant.Health?.TakeDamage(manualDamage, source);
                return true;
            }))
            {
                // This fallback runs only when RunPlantActionWithTriggers returns false, which
                // happens when the plant has no hybrid runtime. The damage is still applied once
                // in that case.
                plant.Health?.TakeDamage(manualDamage, source);
            }
            status = $"{selected.Value.Definition.DisplayName} 受到 {manualDamage:0.#} 点伤害，受击触发器同时参与测试。";
        }

        private void HealSelectedPlant()
        {
            PlantSet? selected = SelectedPlantSet;
            CharacterHealth health = selected.HasValue && selectedPlantSubject != null ? selectedPlantSubject.Health : null;
            if (health == null)
            {
                return;
            }
            // A living plant is healed by its full maximum, while a dead one goes through
            // ReviveFull.
            if (health.IsAlive)
            {
                health.Heal(health.MaxHealth);
            }
            else
            {
                health.ReviveFull();
            }
            status = selected.Value.Definition.DisplayName + " 已恢复至满生命。";
        }

        private void KillSelectedPlant()
        {
            PlantSet? selected = SelectedPlantSet;
            PlantInstance plant = selectedPlantSubject;
            CharacterHealth health = plant != null ? plant.Health : null;
            if (!selected.HasValue || plant == null || health == null || !health.IsAlive)
            {
                return;
            }
            status = $"{selected.Value.Definition.DisplayName} 正在执行真实死亡流程，将在左侧测试位复位。";
            // The damage is more than the current health. For example, with health 3 and a maximum
            // of 5, the damage is 3 + 5 + 1 = 9.
            health.TakeDamage(health.Health + health.MaxHealth + 1f, null);
            // The subject and definition are captured now, so the respawn can tell whether the
            // selection changed during the death flow.
            StartCoroutine(RespawnSelectedPlantSubject(plant, selected.Value.Definition));
        }

        private IEnumerator RespawnSelectedPlantSubject(PlantInstance previous, PlantDefinition definition)
        {
            // Waits two frames, which gives the death flow started by TakeDamage time to run
            // before the subject is replaced.
            yield return null;
            yield return null;
            // Respawns only if the dead subject is still the current subject and the same plant is
            // still selected. A selection change in the meantime has already spawned a new
            // subject.
            if (selectedPlantSubject != previous || !IsSelectedPlantDefinition(definition))
            {
                yield break;
            }
            SpawnSelectedPlantSubject();
            RefreshSelectionMarkers();
            status = selectedPlantSubject != null
                ? $"{definition.DisplayName} 已在左侧测试位恢复初始状态。"
                : $"{definition.DisplayName} 死亡完成，但测试主体重建失败。";
        }

        private IEnumerator RespawnPlant(int index, PlantSet previous)
        {
            yield return null;
            yield return null;
            // Gives up if the list shrank or the column's mature plant has changed, and releases
            // the index either way.
            if (index >= plantSets.Count || plantSets[index].Mature != previous.Mature)
            {
                respawningPlants.Remove(index);
                yield break;
            }
            PlantInstance replacement = null;
            FarmPlot maturePlot = previous.MaturePlot;
            if (maturePlot != null && maturePlot.TryCreatePlant(previous.Definition, PlantStage.Mature, out replacement))
            {
                replacement.name = $"{previous.Definition.DisplayName}_{PlantStage.Mature}";
                SuspendAutomaticPlantTriggers(replacement);
            }
            if (index < plantSets.Count)
            {
                // Only the mature slot is replaced. The seed plant and all the plots carry over
                // unchanged.
                plantSets[index] = new PlantSet(previous.Definition, previous.Seed, previous.Seedling,
                    replacement, previous.SeedPlot, previous.SeedlingPlot, maturePlot);
            }
            respawningPlants.Remove(index);
            RefreshSelectionMarkers();
            status = replacement != null
                ? previous.Definition.DisplayName + " 已在原田地恢复初始成熟状态。"
                : previous.Definition.DisplayName + " 死亡完成，但原田地重建失败。";
        }

        private void TriggerSelectedEnemyAttack()
        {
            EnemySet? enemy = SelectedEnemySet;
            PlantSet? plant = SelectedPlantSet;
            if (!enemy.HasValue || !plant.HasValue || selectedEnemySubject == null || selectedPlantSubject == null)
            {
                return;
            }
            CharacterNightEnemyAI attacker = selectedEnemySubject;
            PlantInstance target = selectedPlantSubject;
            // Both sides are revived first, so a dead attacker or a dead target never stops the
            // test.
            if (!attacker.IsAlive)
            {
                attacker.CharacterHealth?.ReviveFull();
            }
            if (!target.IsAlive)
            {
                target.Health?.ReviveFull();
            }
            float distance = Vector3.Distance(attacker.transform.position, target.transform.position);
            // The validation range is at least the distance plus 0.25. With the default test spots
            // 4.3 apart this gives 4.55, or the enemy's padding if that is larger.
            float validationRange = Mathf.Max(attacker.AttackImpactRangePadding, distance + 0.25f);
            // Uses the enemy's attack pattern when it has one, and its plain attack otherwise. The
            // target is locked for each attack, and the disabled AI never chooses targets on its
            // own.
            bool started = attacker.AttackPattern != null
                ? attacker.AttackPattern.TryAttackLockedTarget(target.Health, attacker.AttackImpactDelay, validationRange)
                : attacker.Attack != null && attacker.Attack.TryAttackLockedTarget(target.Health,
                    attacker.AttackImpactDelay, validationRange);
            // Expose why a mode does not start, especially long/ranged cooldowns, without modifying state.
            float cooldownRemaining = attacker.Attack != null ? attacker.Attack.CooldownRemaining : 0f;
            status = started
                ? $"{enemy.Value.Definition.DisplayName} 开始执行 {enemy.Value.Definition.AttackMode}，目标为 {plant.Value.Definition.DisplayName}。"
                : $"怪物攻击未启动，攻击冷却剩余 {cooldownRemaining:0.00}s。";
        }

        private void TriggerSelectedEnemyCastEffect()
        {
            EnemySet? selected = SelectedEnemySet;
            if (!selected.HasValue || selectedEnemySubject == null)
            {
                return;
            }
            CharacterNightEnemyAI enemy = selectedEnemySubject;
            // Cast effects are played only through the attack pattern. An enemy with only a plain
            // attack always reports that no effect is configured.
            bool played = enemy.AttackPattern != null && enemy.AttackPattern.SpawnAttackCastEffect();
            status = played
                ? selected.Value.Definition.DisplayName + " 已播放攻击特效。"
                : selected.Value.Definition.DisplayName + " 未配置攻击特效，请在敌人定义的“出手特效”中设置。";
        }

        private void DamageSelectedEnemy()
        {
            EnemySet? selected = SelectedEnemySet;
            if (!selected.HasValue || selectedEnemySubject == null)
            {
                return;
            }
            CharacterNightEnemyAI enemy = selectedEnemySubject;
            if (!enemy.IsAlive)
            {
                enemy.CharacterHealth?.ReviveFull();
            }
            // The plant subject's attack is the damage source. Unlike plant damage, no triggers
            // are switched on for this hit.
            CharacterAttack source = selectedPlantSubject != null ? selectedPlantSubject.Attack : null;
            enemy.CharacterHealth?.TakeDamage(manualDamage, source);
            status = $"{selected.Value.Definition.DisplayName} 受到 {manualDamage:0.#} 点伤害。";
        }

        private void HealSelectedEnemy()
        {
            EnemySet? selected = SelectedEnemySet;
            CharacterHealth health = selected.HasValue && selectedEnemySubject != null ? selectedEnemySubject.CharacterHealth : null;
            if (health == null)
            {
                return;
            }
            if (health.IsAlive)
            {
                health.Heal(health.MaxHealth);
            }
            else
            {
                health.ReviveFull();
            }
            status = selected.Value.Definition.DisplayName + " 已恢复至满生命。";
        }

        private void KillSelectedEnemy()
        {
            EnemySet? selected = SelectedEnemySet;
            CharacterNightEnemyAI enemy = selectedEnemySubject;
            CharacterHealth health = enemy != null ? enemy.CharacterHealth : null;
            if (!selected.HasValue || enemy == null || health == null || !health.IsAlive)
            {
                return;
            }
            status = $"{selected.Value.Definition.DisplayName} 正在执行真实死亡流程，将在右侧测试位复位。";
            // Use current + max to guarantee death even if a future definition raises the max health.
            health.TakeDamage(health.Health + health.MaxHealth + 1f, null);
            StartCoroutine(RespawnSelectedEnemySubject(enemy, selected.Value.Definition));
        }

        private IEnumerator RespawnSelectedEnemySubject(CharacterNightEnemyAI previous, EnemyDefinition definition)
        {
            yield return null;
            yield return null;
            // Respawns only if the dead enemy is still the subject and its definition is still
            // selected.
            if (selectedEnemySubject != previous || !IsSelectedEnemyDefinition(definition))
            {
                yield break;
            }
            SpawnSelectedEnemySubject();
            RefreshSelectionMarkers();
            status = selectedEnemySubject != null
                ? $"{definition.DisplayName} 已在右侧测试位恢复初始状态。"
                : $"{definition.DisplayName} 死亡完成，但测试主体重建失败。";
        }

        private IEnumerator RespawnEnemy(int index, EnemySet previous)
        {
            yield return null;
            yield return null;
            // The replacement is spawned at the stored grid cell with the default "Gym" name
            // prefix.
            CharacterNightEnemyAI replacement = SpawnEnemy(previous.Definition, previous.SpawnPosition);
            if (index < enemySets.Count)
            {
                enemySets[index] = new EnemySet(previous.Definition, replacement, previous.SpawnPosition);
            }
            respawningEnemies.Remove(index);
            RefreshSelectionMarkers();
            status = replacement != null
                ? previous.Definition.DisplayName + " 已在原出生点恢复初始状态。"
                : previous.Definition.DisplayName + " 死亡完成，但重建失败。";
        }

        private void RestoreAll()
        {
            // Restores only the two test subjects. The plants and enemies in the matrix are left
            // as they are.
            RestoreHealth(selectedPlantSubject != null ? selectedPlantSubject.Health : null);
            RestoreHealth(selectedEnemySubject != null ? selectedEnemySubject.CharacterHealth : null);
            status = "左右两个测试主体已恢复。";
        }

        private static void RestoreHealth(CharacterHealth health)
        {
            if (health == null)
            {
                return;
            }
            if (health.IsAlive)
            {
                health.Heal(health.MaxHealth);
            }
            else
            {
                health.ReviveFull();
            }
        }

        private void EnsureStyles()
        {
            // GUI.skin can only be read inside OnGUI, so the styles are built on the first OnGUI
            // call. titleStyle serves as the marker that all four styles exist.
            if (titleStyle != null)
            {
                return;
            }
            titleStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 19, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter,
            };
            statusStyle = new GUIStyle(GUI.skin.label)
            {
                wordWrap = true, fontSize = 13,
            };
            selectedButtonStyle = new GUIStyle(GUI.skin.button) { fontStyle = FontStyle.Bold };
            selectedButtonStyle.normal.textColor = new Color(0.3f, 1f, 0.5f);
            worldLabelStyle = new GUIStyle(GUI.skin.box)
            {
                fontSize = 11, alignment = TextAnchor.MiddleCenter,
            };
        }

        private void OnGUI()
        {
            EnsureStyles();
            // Styles are prepared before this check, so the first call after a build already has
            // them.
            if (!built)
            {
                return;
            }

            // The panel is docked 12 px from the right, top and bottom. On a 1920×1080 screen it
            // spans x 1540 to 1908 and is 1056 tall.
            GUILayout.BeginArea(new Rect(Screen.width - 380f, 12f, 368f, Screen.height - 24f), GUI.skin.box);
            GUILayout.Label("FENBERIO GYM", titleStyle, GUILayout.Height(30f));
            DrawTimeControls();
            GUILayout.Space(6f);
            GUILayout.Label("成熟植物选择");
            DrawPlantSelectionGrid();
            DrawSelectedPlantActions();
            GUILayout.Space(8f);
            GUILayout.Label("怪物选择");
            DrawEnemySelectionGrid();
            DrawSelectedEnemyActions();
            GUILayout.Space(8f);
            if (GUILayout.Button("全部恢复", GUILayout.Height(28f))) { RestoreAll(); }
            if (GUILayout.Button("重新生成 Gym", GUILayout.Height(24f))) { BuildGym(); }
            GUILayout.Space(8f);
            GUILayout.Label("状态", GUI.skin.box);
            statusScroll = GUILayout.BeginScrollView(statusScroll, GUILayout.ExpandHeight(true));
            GUILayout.Label(status, statusStyle);
            GUILayout.EndScrollView();
            GUILayout.EndArea();

            DrawWorldLabels();
        }

        private void DrawTimeControls()
        {
            if (gymTime == null)
            {
                GUILayout.Label("未找到 TimeController：无法驱动灯光与后处理。", statusStyle);
                return;
            }
            // Shows the hour and the speed multiplier. The buttons below set the time in hours (0,
            // 6, 12 and 18), and speed 0 pauses.
            GUILayout.Label($"环境时间  {gymTime.timeOfDay:00.00}h  x{gymTime.timeSpeedMultiplier:0.##}");
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("06:00")) { gymTime.SetTime(6f); }
            if (GUILayout.Button("12:00")) { gymTime.SetTime(12f); }
            if (GUILayout.Button("18:00")) { gymTime.SetTime(18f); }
            if (GUILayout.Button("00:00")) { gymTime.SetTime(0f); }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("暂停")) { gymTime.SetSpeed(0f); }
            if (GUILayout.Button("1x")) { gymTime.SetSpeed(1f); }
            if (GUILayout.Button("2x")) { gymTime.SetSpeed(2f); }
            GUILayout.EndHorizontal();
        }

        private void DrawPlantSelectionGrid()
        {
            // Draws three buttons per row. With 7 plants the last row has one button followed by
            // two flexible spaces.
            for (int start = 0; start < plantSets.Count; start += 3)
            {
                GUILayout.BeginHorizontal();
                for (int offset = 0; offset < 3; offset++)
                {
                    int index = start + offset;
                    if (index >= plantSets.Count)
                    {
                        GUILayout.FlexibleSpace();
                        continue;
                    }
                    // The stored index is compared directly, so the highlighted button is the same
                    // entry that SelectedPlantSet resolves to.
                    GUIStyle style = index == selectedPlantIndex ? selectedButtonStyle : GUI.skin.button;
                    if (GUILayout.Button(plantSets[index].Definition.DisplayName, style, GUILayout.Height(25f)))
                    {
                        SelectPlant(index);
                    }
                }
                GUILayout.EndHorizontal();
            }
        }

        private void DrawSelectedPlantActions()
        {
            PlantSet? selected = SelectedPlantSet;
            if (!selected.HasValue)
            {
                return;
            }
            PlantInstance plant = selectedPlantSubject;
            if (GUILayout.Button("查看生成", GUILayout.Height(30f))) { PreviewSelectedPlantGeneration(); }
            GUILayout.Label(plant != null ? $"生命 {plant.VitalityValue:0.#}/{plant.MaxVitality}"
                : "成熟植物正在重置。");
            // The caller's GUI.enabled state is saved and restored below, so the disabled state
            // does not spread to later controls. The preview button is drawn before this and stays
            // usable without a subject.
            bool canAct = GUI.enabled;
            GUI.enabled = canAct && plant != null;
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("执行攻击/能力", GUILayout.Height(30f))) { PreviewSelectedPlantAbilityAnimation(); }
            if (GUILayout.Button("释放特效", GUILayout.Height(30f))) { TriggerSelectedPlantCastEffect(); }
            if (GUILayout.Button("受击", GUILayout.Height(30f))) { DamageSelectedPlant(); }
            if (GUILayout.Button("恢复", GUILayout.Height(30f))) { HealSelectedPlant(); }
            GUILayout.EndHorizontal();
            if (GUILayout.Button("死亡并复位", GUILayout.Height(27f))) { KillSelectedPlant(); }
            GUI.enabled = canAct;
        }

        private void DrawEnemySelectionGrid()
        {
            for (int start = 0; start < enemySets.Count; start += 2)
            {
                GUILayout.BeginHorizontal();
                for (int offset = 0; offset < 2; offset++)
                {
                    int index = start + offset;
                    if (index >= enemySets.Count)
                    {
                        GUILayout.FlexibleSpace();
                        continue;
                    }
                    GUIStyle style = index == selectedEnemyIndex ? selectedButtonStyle : GUI.skin.button;
                    if (GUILayout.Button(enemySets[index].Definition.DisplayName, style, GUILayout.Height(25f)))
                    {
                        SelectEnemy(index);
                    }
                }
                GUILayout.EndHorizontal();
            }
        }

        private void DrawSelectedEnemyActions()
        {
            EnemySet? selected = SelectedEnemySet;
            if (!selected.HasValue)
            {
                return;
            }
            CharacterNightEnemyAI enemy = selectedEnemySubject;
            bool canAct = GUI.enabled;
            // Unlike the plant panel, the label is also drawn after disabling, so it is greyed out
            // along with the buttons when the enemy is missing.
            GUI.enabled = canAct && enemy != null;
            GUILayout.Label(enemy != null
                ? $"模式 {selected.Value.Definition.AttackMode}  生命 {enemy.Health:0.#}/{enemy.MaxHealth:0.#}"
                : "怪物实例缺失");
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("触发攻击/能力", GUILayout.Height(30f))) { TriggerSelectedEnemyAttack(); }
            if (GUILayout.Button("攻击特效", GUILayout.Height(30f))) { TriggerSelectedEnemyCastEffect(); }
            if (GUILayout.Button("受击", GUILayout.Height(30f))) { DamageSelectedEnemy(); }
            if (GUILayout.Button("恢复", GUILayout.Height(30f))) { HealSelectedEnemy(); }
            GUILayout.EndHorizontal();
            if (GUILayout.Button("死亡并复位", GUILayout.Height(27f))) { KillSelectedEnemy(); }
            GUI.enabled = canAct;
        }

        private void DrawWorldLabels()
        {
            if (gymCamera == null)
            {
                return;
            }
            string[] growthLabels = { "种子", "中间状态", "成熟" };
            for (int row = 0; row < growthLabels.Length; row++)
            {
                Vector3 world = new Vector3(plantOrigin.x - 1.15f, 0.4f, plantOrigin.y - row * plantSpacing.y);
                DrawWorldLabel(world, growthLabels[row], 82f);
            }
            for (int column = 0; column < plantSets.Count; column++)
            {
                // Each column's name sits 0.88 behind the first row and 0.8 up. Column 0 with the
                // defaults is at (-9.6, 0.8, 3.58).
                Vector3 world = new Vector3(plantOrigin.x + column * plantSpacing.x, 0.8f, plantOrigin.y + 0.88f);
                DrawWorldLabel(world, plantSets[column].Definition.DisplayName, 76f);
            }
            PlantSet? selected = SelectedPlantSet;
            if (selected.HasValue && selectedPlantSubject != null)
            {
                DrawWorldLabel(selectedPlantSubject.transform.position + Vector3.up * 0.9f,
                    "测试植物：" + selected.Value.Definition.DisplayName, 140f);
            }
            EnemySet? selectedEnemy = SelectedEnemySet;
            if (selectedEnemy.HasValue && selectedEnemySubject != null)
            {
                DrawWorldLabel(selectedEnemySubject.transform.position + Vector3.up * 0.9f,
                    "测试怪物：" + selectedEnemy.Value.Definition.DisplayName, 140f);
            }
        }

        private void DrawWorldLabel(Vector3 world, string text, float width)
        {
            // A z value of 0 or less means the point is behind the camera, so no label is drawn
            // there.
            Vector3 point = gymCamera.WorldToScreenPoint(world);
            if (point.z <= 0f)
            {
                return;
            }
            // Screen Y is flipped because screen points start at the bottom left while GUI rects
            // start at the top left. The box is centered on X and is 20 px tall.
            GUI.Box(new Rect(point.x - width * 0.5f, Screen.height - point.y - 10f, width, 20f), text, worldLabelStyle);
        }

        /// <summary>
        /// A value type that is read-only once made. Changing one slot means building a new
        /// PlantSet and writing it back into plantSets, as the restore and respawn code does.
        /// </summary>
        private readonly struct PlantSet
        {
            public PlantSet(PlantDefinition definition, PlantInstance seed, PlantInstance seedling, PlantInstance mature,
                FarmPlot seedPlot, FarmPlot seedlingPlot, FarmPlot maturePlot)
            {
                Definition = definition;
                Seed = seed;
                Seedling = seedling;
                Mature = mature;
                SeedPlot = seedPlot;
                SeedlingPlot = seedlingPlot;
                MaturePlot = maturePlot;
            }

            public PlantDefinition Definition { get; }
            public PlantInstance Seed { get; }
            public PlantInstance Seedling { get; }
            public PlantInstance Mature { get; }
            public FarmPlot SeedPlot { get; }
            public FarmPlot SeedlingPlot { get; }
            public FarmPlot MaturePlot { get; }
        }

        /// <summary>
        /// Keeps the spawn position alongside the instance, so a replacement enemy can be rebuilt
        /// in the same grid cell.
        /// </summary>
        private readonly struct EnemySet
        {
            public EnemySet(EnemyDefinition definition, CharacterNightEnemyAI instance, Vector3 spawnPosition)
            {
                Definition = definition;
                Instance = instance;
                SpawnPosition = spawnPosition;
            }

            public EnemyDefinition Definition { get; }
            public CharacterNightEnemyAI Instance { get; }
            public Vector3 SpawnPosition { get; }
        }
    }
}
