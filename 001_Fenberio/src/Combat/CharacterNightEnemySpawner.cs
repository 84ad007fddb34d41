/*
 * Runs a night-time enemy spawner anchored at this transform, in one of two modes chosen each
 * frame by whether a RunDirector instance exists. Without one, it reacts to TimeController night
 * changes itself and spawns the fixed prefab on a timer, bounded by an alive cap and an optional
 * per-night cap. With one, it waits for BeginWave, which splits each wave group's count across
 * spawn points, and UpdateWaveSpawning then releases groups by elapsed time and interval until
 * each reaches its share. Every spawned enemy goes into one list that is pruned of destroyed
 * objects on read, and an empty list after spawning completes raises WaveDefeated.
 * CaptureWaveState, RestoreWaveState and RestoreEnemy rebuild wave progress and live enemies once
 * BeginWave has recreated the same group list.
 */
using System;
using System.Collections.Generic;
using Fenberio.Audio;
using Fenberio.Core;
using Fenberio.Economy;
using Fenberio.Exploration;
using Fenberio.Gameplay;
using Fenberio.Managers;
using Fenberio.World;
using UnityEngine;
using UnityEngine.Serialization;

namespace Fenberio.Combat
{
    /// <summary>
    /// Spawns enemies at the night after dusk. Drag enemy prefabs into the
    /// Enemy Prefab slot. The component builds a CharacterNightEnemyAI at runtime.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Character/Character Night Enemy Spawner")]
    public sealed class CharacterNightEnemySpawner : MonoBehaviour
    {
        /// <summary>
        /// Per-wave progress for one EnemySpawnGroup that gives this spawner a share greater than
        /// zero. Groups sit in BeginWave order, and the saved count arrays are indexed by that
        /// order.
        /// </summary>
        private sealed class WaveGroupRuntime
        {
            public EnemySpawnGroup Group;
            /// <summary>
            /// How many enemies of this group this spawner has produced so far. RestoreWaveState
            /// clamps it to 0..TargetCount.
            /// </summary>
            public int Spawned;
            /// <summary>
            /// This spawner's share of the group's Count, as returned by CalculateAssignedCount, so
            /// it is always at least 1.
            /// </summary>
            public int TargetCount;
            /// <summary>
            /// Countdown to the group's next spawn. It only runs after Triggered, and each spawn
            /// adds the group's interval to it.
            /// </summary>
            public float Timer;
            /// <summary>
            /// Set once the wave's elapsed time reaches the group's SpawnTimeSeconds. It starts
            /// true for groups whose start time is zero or less.
            /// </summary>
            public bool Triggered;
        }

        [Header("Spawn Point")]
        [SerializeField, Tooltip("供波次条目指定出生点。留空时使用当前 GameObject 名称作为 ID。")]
        private string spawnPointId;

        [SerializeField]
        private CharacterNightEnemyAI enemyPrefab;

        /// <summary>
        /// Seconds between default-prefab spawns in standalone mode. Update clamps it to 0.05
        /// again, so a value written from script cannot make it spawn every frame.
        /// </summary>
        [SerializeField, Min(0.05f)]
        private float spawnInterval = 2f;

        [SerializeField, Min(1)]
        private int maxAlive = 6;

        /// <summary>
        /// Zero means no per-night limit. Only standalone default spawns are checked against it.
        /// </summary>
        [SerializeField, Min(0)]
        private int maxSpawnsPerNight = 0;

        /// <summary>
        /// Delay before the first standalone spawn of a night. It is applied by BeginNight, and by
        /// OnEnable when the component is enabled during a night.
        /// </summary>
        [SerializeField, Min(0f)]
        private float firstSpawnDelay = 0.5f;

        [Header("Spawn Area")]
        [SerializeField, Min(0f), FormerlySerializedAs("spawnRadius"), Tooltip("Enemies spawn at a random point inside this radius on the active movement plane.")]
        private float spawnAreaRadius = 3f;

        [SerializeField]
        private Transform spawnedParent;

        [Header("Definition-driven Drops")]
        [SerializeField]
        private LootTable defaultLootTable;

        [SerializeField]
        private WorldPickup itemPickupPrefab;

        [SerializeField]
        private WorldPickup coinPickupPrefab;

        [SerializeField]
        private Transform dropParent;

        [Header("Audio")]
        [SerializeField]
        private SoundCue spawnSound = new SoundCue();
        [SerializeField]
        private SoundCue nightStartedSound = new SoundCue();

        [Header("Debug")]
        [SerializeField]
        private FeatureDebugSettings debug = new FeatureDebugSettings();

        /// <summary>
        /// Standalone countdown to the next default spawn. Update decrements it only while more
        /// spawns are allowed.
        /// </summary>
        private float spawnTimer;
        private int spawnedThisNight;
        /// <summary>
        /// Night state seen on the previous frame. Update compares it with the current state to
        /// find the start of a night.
        /// </summary>
        private bool wasNight;
        /// <summary>
        /// True from BeginWave with a non-null wave until the wave is defeated or the night ends.
        /// While it is set, Update hands the frame to UpdateWaveSpawning.
        /// </summary>
        private bool waveActive;
        /// <summary>
        /// Latched by CompleteWaveSpawning once every group has reached its target. Only BeginWave
        /// clears it.
        /// </summary>
        private bool waveSpawnCompleted;
        /// <summary>
        /// Seconds since BeginWave, added up in UpdateWaveSpawning and compared with each group's
        /// SpawnTimeSeconds.
        /// </summary>
        private float waveElapsedSeconds;
        /// <summary>
        /// Wave multipliers are stored by BeginWave and passed to each wave spawn. RestoreEnemy
        /// falls back to the health and loot values.
        /// </summary>
        private float waveStatMultiplier = 1f;
        private float waveHealthMultiplier = 1f;
        private float waveLootMultiplier = 1f;
        /// <summary>
        /// When set, the wave's global alive rule replaces maxAlive in HasConfiguredSpawnCapacity.
        /// </summary>
        private NightWaveDefinition activeWave;
        /// <summary>
        /// Enemies spawned or restored here, in registration order. Entries for destroyed objects
        /// compare equal to null and are pruned lazily.
        /// </summary>
        private readonly List<CharacterNightEnemyAI> spawnedEnemies = new List<CharacterNightEnemyAI>();
        private readonly List<WaveGroupRuntime> waveGroups = new List<WaveGroupRuntime>();

        /// <summary>The configured enemy prefab; exposed for runtime verification and validation.</summary>
        public CharacterNightEnemyAI EnemyPrefab => enemyPrefab;

        public WorldPickup ItemPickupPrefab => itemPickupPrefab;

        public WorldPickup CoinPickupPrefab => coinPickupPrefab;

        /// <summary>Stable identifier used by night-wave group assignments.</summary>
        public string SpawnPointId => string.IsNullOrWhiteSpace(spawnPointId)
            ? name
            : spawnPointId.Trim();

        /// <summary>Maximum distance from this anchor where spawned enemies may appear.</summary>
        public float SpawnAreaRadius => spawnAreaRadius;

        public bool IsWaveActive => waveActive;
        public bool HasFinishedSpawning => waveSpawnCompleted;
        public int SpawnedThisNightCount => spawnedThisNight;

        public event Action<CharacterNightEnemyAI, EnemyDefinition> EnemySpawned;
        public event Action WaveSpawnCompleted;
        public event Action WaveDefeated;

        /// <summary>
        /// The earliest-registered enemy still alive, or null when none remain.
        /// </summary>
        public CharacterNightEnemyAI FirstAliveEnemy
        {
            get
            {
                RemoveMissingEnemies();
                return spawnedEnemies.Count > 0 ? spawnedEnemies[0] : null;
            }
        }

        public int AliveCount
        {
            get
            {
                RemoveMissingEnemies();
                return spawnedEnemies.Count;
            }
        }

        /// <summary>
        /// Subscribes to static TimeController events. Reading the current night state here means
        /// being enabled in the middle of a night is not treated as a new night in Update.
        /// </summary>
        private void OnEnable()
        {
            TimeController.OnNightStarted += HandleNightStarted;
            TimeController.OnNightEnded += HandleNightEnded;
            wasNight = TimeController.Instance != null && TimeController.Instance.IsNight;
            // Enabled during the night: the first spawn waits firstSpawnDelay. Enabled by day: the
            // timer is reset by BeginNight when night comes.
            spawnTimer = wasNight ? firstSpawnDelay : 0f;
        }

        /// <summary>
        /// Unsubscribing matters because the TimeController events are static and would otherwise
        /// keep calling this component. Tracked enemies stay in the list.
        /// </summary>
        private void OnDisable()
        {
            TimeController.OnNightStarted -= HandleNightStarted;
            TimeController.OnNightEnded -= HandleNightEnded;

            for (int i = 0; i < spawnedEnemies.Count; i++)
            {
                if (spawnedEnemies[i] != null)
                {
                    spawnedEnemies[i].Died -= HandleEnemyDied;
                }
            }
        }

        private void Update()
        {
            // While the gate is blocked, no timer, wave clock or night-edge check moves for this
            // frame.
            if (GameplaySimulationGate.IsBlocked)
            {
                return;
            }

            bool isNight = TimeController.Instance != null && TimeController.Instance.IsNight;
            bool runDirectorPresent = RunDirector.Instance != null;

            // Standalone mode: this spawner owns the night lifecycle.
            if (isNight && !wasNight && !runDirectorPresent)
            {
                BeginNight();
            }

            // Stored before the early returns below so that the transition to night is seen
            // exactly once.
            wasNight = isNight;

            if (!isNight)
            {
                return;
            }

            // A running wave takes over the frame. This happens in both modes, since BeginWave may
            // also be called without a RunDirector.
            if (waveActive)
            {
                UpdateWaveSpawning();
                return;
            }

            // When RunDirector owns the night, it will call BeginWave.
            if (runDirectorPresent)
            {
                return;
            }

            if (!CanSpawnMore())
            {
                return;
            }

            // The timer only counts down while a spawn is allowed, so time spent at a cap is not
            // banked toward later spawns.
            spawnTimer -= Time.deltaTime;

            if (spawnTimer > 0f)
            {
                return;
            }

            SpawnOne();
            spawnTimer = Mathf.Max(0.05f, spawnInterval);
        }

        public CharacterNightEnemyAI SpawnOne()
        {
            return SpawnDefaultEnemy(false);
        }

        public CharacterNightEnemyAI ForceSpawnOne()
        {
            return SpawnDefaultEnemy(true);
        }

        /// <summary>
        /// Spawns the inspector prefab. When ignoreSpawnLimits is set, the alive and per-night caps
        /// are skipped and the spawn is not counted in spawnedThisNight. Unlike the definition
        /// path, it raises no EnemySpawned event.
        /// </summary>
        private CharacterNightEnemyAI SpawnDefaultEnemy(bool ignoreSpawnLimits)
        {
            if (enemyPrefab == null)
            {
                UnityEngine.Debug.LogError("[CharacterNightEnemySpawner] " + name + " has no Enemy Prefab configured.", this);
                return null;
            }

            if (!ignoreSpawnLimits && !CanSpawnMore())
            {
                return null;
            }

            ExplorationMovementPlane plane = MovementPlaneUtility.ActivePlane;
            Vector3 spawnPos = SampleSpawnPosition(plane);

            CharacterNightEnemyAI enemy =
                Instantiate(enemyPrefab, spawnPos, transform.rotation, spawnedParent);

            // Replaces the "(Clone)" suffix Unity adds to instantiated objects.
            enemy.name = enemyPrefab.name;

            CharacterLootDrop dropBehavior = enemy.GetComponent<CharacterLootDrop>();

            if (dropBehavior != null)
            {
                // A loot table already set on the prefab takes precedence, and defaultLootTable is
                // only the fallback.
                LootTable selectedTable = dropBehavior.LootTable != null
                    ? dropBehavior.LootTable
                    : defaultLootTable;
                dropBehavior.Configure(selectedTable, itemPickupPrefab, coinPickupPrefab, dropParent);
            }

            RegisterEnemy(enemy);

            if (!ignoreSpawnLimits)
            {
                spawnedThisNight++;
            }
            SoundManager.TryPlaySfx(spawnSound);

            // AliveCount prunes destroyed entries first, so the logged number includes the enemy
            // just registered.
            debug.Log(this, nameof(CharacterNightEnemySpawner), ignoreSpawnLimits
                ? "Force spawned " + enemy.name + " at " + spawnPos + "; alive " + AliveCount + "."
                : "Spawned " + enemy.name + " at " + spawnPos + "; alive " + AliveCount + "/" + maxAlive + ".");
            return enemy;
        }

        public CharacterNightEnemyAI SpawnOne(EnemyDefinition definition,
            float statMultiplier = 1f,
            float healthMultiplier = 1f,
            float lootMultiplier = 1f)
        {
            return SpawnConfiguredEnemy(definition, statMultiplier, healthMultiplier, lootMultiplier, false);
        }

        public CharacterNightEnemyAI ForceSpawnOne(EnemyDefinition definition,
            float statMultiplier = 1f,
            float healthMultiplier = 1f,
            float lootMultiplier = 1f)
        {
            return SpawnConfiguredEnemy(definition, statMultiplier, healthMultiplier, lootMultiplier, true);
        }

        /// <summary>
        /// Spawns an enemy from a definition with the given multipliers. With an active wave,
        /// capacity follows the wave's global rule; otherwise it follows maxAlive. It does not
        /// touch spawnedThisNight, so UpdateWaveSpawning counts wave spawns itself.
        /// </summary>
        private CharacterNightEnemyAI SpawnConfiguredEnemy(EnemyDefinition definition,
            float statMultiplier,
            float healthMultiplier,
            float lootMultiplier,
            bool ignoreAliveLimit)
        {
            if (definition == null || definition.Prefab == null)
            {
                UnityEngine.Debug.LogError("[CharacterNightEnemySpawner] Cannot spawn an empty enemy definition.", this);
                return null;
            }

            if (!ignoreAliveLimit && !HasConfiguredSpawnCapacity())
            {
                return null;
            }

            ExplorationMovementPlane plane = MovementPlaneUtility.ActivePlane;
            Vector3 spawnPos = SampleSpawnPosition(plane);
            CharacterNightEnemyAI enemy = Instantiate(
                definition.Prefab,
                spawnPos,
                transform.rotation,
                spawnedParent);

            enemy.name = definition.DisplayName;

            // Prefabs without a movement or identity component get one added, so every
            // definition-driven enemy ends up with both.
            CharacterEnemyMovementBehavior moveBehavior = enemy.GetComponent<CharacterEnemyMovementBehavior>();

            if (moveBehavior == null)
            {
                enemy.gameObject.AddComponent<CharacterEnemyMovementBehavior>();
            }

            EnemyRuntimeIdentity identity = enemy.GetComponent<EnemyRuntimeIdentity>();

            if (identity == null)
            {
                identity = enemy.gameObject.AddComponent<EnemyRuntimeIdentity>();
            }
            // The identity receives the definition and the stat and health multipliers. The loot
            // multiplier goes to the drop component below.
            identity.Configure(definition, statMultiplier, healthMultiplier);

            CharacterLootDrop lootDrop = enemy.GetComponent<CharacterLootDrop>();
            if (lootDrop != null)
            {
                lootDrop.Configure(definition, itemPickupPrefab, coinPickupPrefab, dropParent);
                lootDrop.SetDropAmountMultiplier(lootMultiplier);
            }

            RegisterEnemy(enemy);
            SoundManager.TryPlaySfx(spawnSound);
            // Listeners receive both the instance and its definition. This runs only after
            // registration, so the new enemy is already counted as alive.
            EnemySpawned?.Invoke(enemy, definition);

            debug.Log(
                this,
                nameof(CharacterNightEnemySpawner),
                ignoreAliveLimit
                    ? "Force spawned " + definition.DisplayName + " [" + definition.Rank + "] at " + spawnPos
                      + "; alive " + AliveCount + "."
                    : "Spawned " + definition.DisplayName + " [" + definition.Rank + "] at " + spawnPos
                      + "; alive " + AliveCount + ".");

            return enemy;
        }

        /// <summary>Begin spawning from a data-driven night wave instead of the default prefab.</summary>
        public void BeginWave(NightWaveDefinition wave,
            float statMultiplier = 1f,
            int spawnPointIndex = 0,
            int spawnPointCount = 1,
            float healthMultiplier = 1f,
            float lootMultiplier = 1f)
        {
            // Resets all wave progress, including the night's spawn count, so calling this
            // mid-night starts the wave over.
            waveGroups.Clear();
            waveActive = wave != null;
            waveSpawnCompleted = false;
            activeWave = wave;
            waveStatMultiplier = statMultiplier;
            // Health and loot multipliers are floored at 0.01. The stat multiplier is stored as
            // given.
            waveHealthMultiplier = Mathf.Max(0.01f, healthMultiplier);
            waveLootMultiplier = Mathf.Max(0.01f, lootMultiplier);
            waveElapsedSeconds = 0f;
            spawnedThisNight = 0;

            // A null wave still completes at once. With nothing alive, that raises
            // WaveSpawnCompleted and then WaveDefeated in the same call.
            if (wave == null)
            {
                debug.Log(this, nameof(CharacterNightEnemySpawner), "Wave is empty; no enemies will spawn.");
                CompleteWaveSpawning();
                return;
            }

            for (int i = 0; i < wave.Groups.Count; i++)
            {
                EnemySpawnGroup group = wave.Groups[i];

                // Groups with no enemy and groups that give this spawner no share are dropped.
                // That removal shifts the indexes used by Capture/RestoreWaveState.
                if (group == null || group.Enemy == null)
                {
                    continue;
                }

                int assignedCount = CalculateAssignedCount(
                    group,
                    SpawnPointId,
                    spawnPointIndex,
                    spawnPointCount);

                if (assignedCount <= 0)
                {
                    continue;
                }

                waveGroups.Add(new WaveGroupRuntime
                {
                    Group = group,
                    TargetCount = assignedCount,
                    Timer = 0f,
                    Triggered = group.SpawnTimeSeconds <= 0f
                });
            }

            // The logged total is the whole wave's TotalSpawnCount, not this spawner's share.
            debug.Log(
                this,
                nameof(CharacterNightEnemySpawner),
                "Wave '" + ResolveWaveDebugName(wave) + "' began with " + wave.TotalSpawnCount + " scheduled spawn(s).");

            // Every group was skipped, so the wave is finished for this spawner right away.
            if (waveGroups.Count == 0)
            {
                CompleteWaveSpawning();
            }
        }

        /// <summary>
        /// Uses the campaign's display name for the current day when a campaign is available. Day 1
        /// is assumed without a TimeController, and the wave's own id is used without a campaign.
        /// </summary>
        private static string ResolveWaveDebugName(NightWaveDefinition wave)
        {
            CampaignDefinition campaign = RunDirector.Instance != null ? RunDirector.Instance.Campaign : null;
            int dayIndex = TimeController.Instance != null ? TimeController.Instance.DayIndex : 1;

            if (campaign != null)
            {
                return campaign.GetNightWaveDisplayName(dayIndex);
            }

            return wave != null ? wave.WaveId : "none";
        }

        /// <summary>
        /// Splits a group between spawners. A group aimed at specific spawn points gives its full
        /// Count to a matching spawner and 0 to others. Otherwise the count is divided evenly and
        /// the lowest indexes take the remainder.
        /// </summary>
        public static int CalculateAssignedCount(EnemySpawnGroup group,
            string currentSpawnPointId,
            int automaticSpawnPointIndex,
            int automaticSpawnPointCount)
        {
            if (group == null)
            {
                return 0;
            }

            if (group.UsesSpecificSpawnPoint)
            {
                return group.TargetsSpawnPoint(currentSpawnPointId) ? group.Count : 0;
            }

            // The count is raised to at least 1 and the index is clamped into range, so bad
            // arguments cannot divide by zero or leave an enemy unassigned.
            int spawnerCount = Mathf.Max(1, automaticSpawnPointCount);
            int spawnerIndex = Mathf.Clamp(automaticSpawnPointIndex, 0, spawnerCount - 1);
            int divisibleBase = group.Count / spawnerCount;
            int remainder = group.Count % spawnerCount;

            // Example: Count 7 over 3 spawners gives base 2 and remainder 1, so index 0 gets 3 and
            // indexes 1 and 2 get 2 each, which adds back up to 7.
            return divisibleBase + (spawnerIndex < remainder ? 1 : 0);
        }

        public Vector3 SampleSpawnPosition()
        {
            return SampleSpawnPosition(MovementPlaneUtility.ActivePlane);
        }

        /// <summary>
        /// Returns the internal list itself after pruning, not a copy. It changes as enemies spawn
        /// or die.
        /// </summary>
        public IReadOnlyList<CharacterNightEnemyAI> AliveEnemies
        {
            get
            {
                RemoveMissingEnemies();
                return spawnedEnemies;
            }
        }

        /// <summary>
        /// Saves wave progress. The group array follows waveGroups order, so it is only meaningful
        /// for the same wave and the same BeginWave arguments.
        /// </summary>
        public void CaptureWaveState(out float elapsedSeconds, out int spawnedThisNightCount, out int[] groupSpawnedCounts)
        {
            elapsedSeconds = waveElapsedSeconds;
            spawnedThisNightCount = spawnedThisNight;
            groupSpawnedCounts = new int[waveGroups.Count];

            for (int i = 0; i < waveGroups.Count; i++)
            {
                groupSpawnedCounts[i] = waveGroups[i] != null ? waveGroups[i].Spawned : 0;
            }
        }

        /// <summary>
        /// Must follow BeginWave with the same wave and spawn-point arguments, so that saved
        /// indexes match the rebuilt group list. Values are clamped, and extra or missing array
        /// entries are ignored.
        /// </summary>
        public void RestoreWaveState(float elapsedSeconds, int spawnedThisNightCount, int[] groupSpawnedCounts, bool waveFinished = false)
        {
            waveElapsedSeconds = Mathf.Max(0f, elapsedSeconds);
            spawnedThisNight = Mathf.Max(0, spawnedThisNightCount);

            // A finished wave marks every group as fully spawned. The next UpdateWaveSpawning then
            // finds everything queued and completes the wave without spawning.
            if (waveFinished)
            {
                for (int i = 0; i < waveGroups.Count; i++)
                {
                    WaveGroupRuntime group = waveGroups[i];
                    if (group != null)
                    {
                        group.Triggered = true;
                        group.Timer = 0f;
                        group.Spawned = group.TargetCount;
                    }
                }
                return;
            }

            if (groupSpawnedCounts == null)
            {
                return;
            }

            int count = Mathf.Min(groupSpawnedCounts.Length, waveGroups.Count);
            for (int i = 0; i < count; i++)
            {
                WaveGroupRuntime group = waveGroups[i];
                if (group != null)
                {
                    group.Spawned = Mathf.Clamp(groupSpawnedCounts[i], 0, group.TargetCount);
                    // Groups whose start time has already passed are triggered with a zero timer,
                    // so their next enemy appears on the next wave update.
                    if (!group.Triggered && waveElapsedSeconds >= group.Group.SpawnTimeSeconds)
                    {
                        group.Triggered = true;
                        group.Timer = 0f;
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds a saved enemy at an exact position. It skips every capacity check, plays no
        /// sound and leaves spawnedThisNight unchanged, but it still registers the enemy and raises
        /// EnemySpawned.
        /// </summary>
        public CharacterNightEnemyAI RestoreEnemy(EnemyDefinition definition,
            Vector3 worldPosition,
            float statMultiplier,
            float health,
            bool facingRight = true,
            float healthMultiplier = 0f)
        {
            if (definition == null || definition.Prefab == null)
            {
                return null;
            }

            CharacterNightEnemyAI enemy = Instantiate(
                definition.Prefab,
                worldPosition,
                transform.rotation,
                spawnedParent);

            enemy.name = definition.DisplayName;

            CharacterEnemyMovementBehavior moveBehavior = enemy.GetComponent<CharacterEnemyMovementBehavior>();
            if (moveBehavior == null)
            {
                enemy.gameObject.AddComponent<CharacterEnemyMovementBehavior>();
            }

            EnemyRuntimeIdentity identity = enemy.GetComponent<EnemyRuntimeIdentity>();
            if (identity == null)
            {
                identity = enemy.gameObject.AddComponent<EnemyRuntimeIdentity>();
            }
            // A health multiplier of zero or less, including the default 0, means the current
            // wave's multiplier is used.
            float resolvedHealthMultiplier = healthMultiplier > 0f ? healthMultiplier : waveHealthMultiplier;
            identity.Configure(definition, 1f, resolvedHealthMultiplier);

            CharacterLootDrop lootDrop = enemy.GetComponent<CharacterLootDrop>();
            if (lootDrop != null)
            {
                lootDrop.Configure(definition, itemPickupPrefab, coinPickupPrefab, dropParent);
                lootDrop.SetDropAmountMultiplier(waveLootMultiplier);
            }

            enemy.GetComponent<CharacterFacing2D>()?.SetHorizontalDirection(facingRight ? 1f : -1f);

            // A negative health value keeps whatever health the prefab starts with.
            if (health >= 0f)
            {
                CharacterHealth characterHealth = enemy.GetComponent<CharacterHealth>();
                if (characterHealth != null)
                {
                    characterHealth.Restore(health);
                }
            }

            RegisterEnemy(enemy);
            EnemySpawned?.Invoke(enemy, definition);

            debug.Log(
                this,
                nameof(CharacterNightEnemySpawner),
                "Restored " + definition.DisplayName + " at " + worldPosition + "; alive " + AliveCount + ".");

            return enemy;
        }

        /// <summary>
        /// Picks a uniformly random point inside a disc of spawnAreaRadius around this transform,
        /// mapped onto the given movement plane. Example: radius 3 gives offsets up to 3 units from
        /// the anchor, and radius 0 gives the anchor itself.
        /// </summary>
        public Vector3 SampleSpawnPosition(ExplorationMovementPlane plane)
        {
            float radius = Mathf.Max(0f, spawnAreaRadius);
            Vector2 planarOffset = radius > 0f
                ? UnityEngine.Random.insideUnitCircle * radius
                : Vector2.zero;

            return transform.position + MovementPlaneUtility.PlanarDirectionToWorld(planarOffset, plane);
        }

        /// <summary>
        /// The standalone spawn rule. The prefab must exist, alive enemies must be below maxAlive
        /// (at least 1), and the per-night count must be below maxSpawnsPerNight unless that is 0.
        /// </summary>
        private bool CanSpawnMore()
        {
            if (enemyPrefab == null || AliveCount >= Mathf.Max(1, maxAlive))
            {
                return false;
            }

            return maxSpawnsPerNight <= 0 || spawnedThisNight < maxSpawnsPerNight;
        }

        /// <summary>
        /// Setting wasNight first stops Update from running BeginNight a second time for the same
        /// transition. A RunDirector, if present, takes over the night instead.
        /// </summary>
        private void HandleNightStarted(int day)
        {
            wasNight = true;

            if (RunDirector.Instance != null)
            {
                return;
            }

            BeginNight();
            SoundManager.TryPlaySfx(nightStartedSound);

            debug.Log(this, nameof(CharacterNightEnemySpawner), "Night " + day + " started.");
        }

        /// <summary>
        /// Stops any wave and standalone timing. Enemies still alive are neither destroyed nor
        /// untracked, and waveSpawnCompleted keeps its value until the next BeginWave.
        /// </summary>
        private void HandleNightEnded(int day)
        {
            wasNight = false;
            spawnTimer = 0f;
            waveActive = false;
            activeWave = null;
            waveGroups.Clear();
            RemoveMissingEnemies();

            debug.Log(
                this,
                nameof(CharacterNightEnemySpawner),
                "Night " + day + " ended after " + spawnedThisNight + " spawns; " + AliveCount + " remain.");
        }

        /// <summary>
        /// Starts a standalone night. Any wave state is dropped and the first default spawn waits
        /// firstSpawnDelay.
        /// </summary>
        private void BeginNight()
        {
            waveActive = false;
            activeWave = null;
            waveGroups.Clear();
            spawnedThisNight = 0;
            waveElapsedSeconds = 0f;
            spawnTimer = Mathf.Max(0f, firstSpawnDelay);
        }

        private void RemoveMissingEnemies()
        {
            // Iterates backwards so that RemoveAt does not shift entries still to be checked. The
            // null test also catches destroyed Unity objects.
            for (int i = spawnedEnemies.Count - 1; i >= 0; i--)
            {
                if (spawnedEnemies[i] == null)
                {
                    spawnedEnemies.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Runs one frame of a wave. It checks for defeat after completion, advances group timers,
        /// spawns every group that is due, and then checks whether all targets are met.
        /// </summary>
        private void UpdateWaveSpawning()
        {
            RemoveMissingEnemies();

            // Checking here covers enemies that were destroyed without raising Died.
            if (waveSpawnCompleted)
            {
                if (AliveCount == 0)
                {
                    waveActive = false;
                    WaveDefeated?.Invoke();
                }
                return;
            }

            float dt = Time.deltaTime;
            waveElapsedSeconds += dt;

            for (int i = 0; i < waveGroups.Count; i++)
            {
                WaveGroupRuntime group = waveGroups[i];
                // A group triggers in the frame its start time is reached, with the timer at 0. It
                // skips the decrement, so the spawn pass below releases it in that same frame.
                if (!group.Triggered)
                {
                    if (waveElapsedSeconds >= group.Group.SpawnTimeSeconds)
                    {
                        group.Triggered = true;
                        group.Timer = 0f;
                    }
                    continue;
                }

                group.Timer -= dt;
            }

            // Capacity is checked before and during the pass, so groups left waiting keep their
            // timers running down and catch up later.
            if (HasConfiguredSpawnCapacity())
            {
            for (int i = 0; i < waveGroups.Count; i++)
            {
                WaveGroupRuntime group = waveGroups[i];
                if (!group.Triggered || group.Spawned >= group.TargetCount || group.Timer > 0f)
                {
                    continue;
                }

                // Adding the interval instead of resetting keeps the cadence without drift.
                // Example: interval 1.5 and timer -0.02 give 1.48. A timer left well below zero
                // after waiting for capacity yields one spawn per frame until it turns positive
                // again.
                while (group.Spawned < group.TargetCount && HasConfiguredSpawnCapacity())
                {
                    CharacterNightEnemyAI spawned = SpawnOne(
                        group.Group.Enemy,
                        waveStatMultiplier,
                        waveHealthMultiplier,
                        waveLootMultiplier);
                    // A null result means the spawn was refused for capacity or a bad definition.
                    // The group keeps its place and retries on a later frame.
                    if (spawned == null)
                    {
                        break;
                    }

                    group.Spawned++;
                    spawnedThisNight++;
                    group.Timer += group.Group.SpawnInterval;

                    // Interval <= 0 means spawn entire group in one tick; otherwise respect cadence.
                    if (group.Group.SpawnInterval > 0f)
                    {
                        break;
                    }
                }

                if (!HasConfiguredSpawnCapacity())
                {
                    break;
                }
            }
            }

            // Groups blocked by capacity keep this false, so the wave stays open until every share
            // is spawned.
            bool allQueued = true;

            for (int i = 0; i < waveGroups.Count; i++)
            {
                if (waveGroups[i].Spawned < waveGroups[i].TargetCount)
                {
                    allQueued = false;
                    break;
                }
            }

            if (allQueued)
            {
                CompleteWaveSpawning();
            }
        }

        /// <summary>
        /// With a wave active, the wave decides using the static GlobalAliveCount on the enemy
        /// type. Without one, this spawner's own alive count is compared with maxAlive.
        /// </summary>
        private bool HasConfiguredSpawnCapacity()
        {
            return activeWave != null
                ? activeWave.AllowsSpawnAtGlobalAliveCount(CharacterNightEnemyAI.GlobalAliveCount)
                : AliveCount < Mathf.Max(1, maxAlive);
        }

        private void CompleteWaveSpawning()
        {
            // Guarded so that WaveSpawnCompleted is raised only once per BeginWave.
            if (waveSpawnCompleted)
            {
                return;
            }

            waveSpawnCompleted = true;
            WaveSpawnCompleted?.Invoke();

            if (AliveCount == 0)
            {
                waveActive = false;
                WaveDefeated?.Invoke();
            }
        }

        /// <summary>
        /// Ignores duplicates so that Died is never subscribed twice for the same enemy.
        /// </summary>
        private void RegisterEnemy(CharacterNightEnemyAI enemy)
        {
            if (enemy == null || spawnedEnemies.Contains(enemy))
            {
                return;
            }

            spawnedEnemies.Add(enemy);
            enemy.Died += HandleEnemyDied;
        }

        /// <summary>
        /// Unsubscribes the dying enemy and forgets it. WaveDefeated fires only for the last death
        /// after spawning has completed, and clearing waveActive keeps it from firing again.
        /// </summary>
        private void HandleEnemyDied(CharacterNightEnemyAI enemy)
        {
            if (enemy != null)
            {
                enemy.Died -= HandleEnemyDied;
            }

            spawnedEnemies.Remove(enemy);

            if (waveActive && waveSpawnCompleted && AliveCount == 0)
            {
                waveActive = false;
                WaveDefeated?.Invoke();
            }
        }

        private void OnDrawGizmos()
        {
            if (debug != null && !debug.ShouldDraw(false))
            {
                return;
            }

            DrawDebugGizmos();
        }

        private void OnDrawGizmosSelected()
        {
            if (debug != null && !debug.ShouldDraw(true))
            {
                return;
            }

            DrawDebugGizmos();
        }

        /// <summary>
        /// The circle radius is floored at 0.05 so that a zero radius is still visible. The cross
        /// arms reach 0.25 units each way along the plane's axes.
        /// </summary>
        private void DrawDebugGizmos()
        {
            // Preview the night-spawn anchor radius on the same plane used to sample spawn positions.
            Gizmos.color = new Color(0.9f, 0.15f, 0.2f, 0.85f);
            ExplorationMovementPlane plane = MovementPlaneUtility.ActivePlane;
            MovementPlaneUtility.DrawWireCircle(
                transform.position,
                Mathf.Max(0.05f, spawnAreaRadius),
                plane,
                64);

            Vector3 xAxis = MovementPlaneUtility.PlanarDirectionToWorld(Vector2.right * 0.25f, plane);
            Vector3 yAxis = MovementPlaneUtility.PlanarDirectionToWorld(Vector2.up * 0.25f, plane);
            Gizmos.DrawLine(transform.position - xAxis, transform.position + xAxis);
            Gizmos.DrawLine(transform.position - yAxis, transform.position + yAxis);
        }

        /// <summary>
        /// Null becomes empty and surrounding whitespace is removed, which keeps the stored id
        /// consistent with SpawnPointId.
        /// </summary>
        private void OnValidate()
        {
            spawnPointId = spawnPointId?.Trim() ?? string.Empty;
        }
    }
}
