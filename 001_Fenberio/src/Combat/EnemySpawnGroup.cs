/*
 * Describes one entry of a wave: which enemy to spawn, how many, how long after the wave begins
 * the entry fires, the spacing between its spawns and an optional spawn point ID. The numeric
 * values and the ID are normalized both in the constructor and again in their getters, so
 * serialized data edited below the limits still reads back as valid.
 */
using System;
using System.Collections.Generic;
using Sirenix.OdinInspector;
using UnityEngine;

namespace Fenberio.Combat
{
    /// <summary>
    /// 按清单中的顺序配置的一组敌人生成项目。
    /// </summary>
    [Serializable]
    public sealed class EnemySpawnGroup
    {
        [SerializeField, Tooltip("本组生成的怪物配置。")]
        private EnemyDefinition enemy;

        [SerializeField, Min(1), Tooltip("本组总共生成的怪物数量。")]
        private int count = 1;

        [SerializeField, Min(0f), Tooltip("同一条配置包含多只怪物时，相邻两只的生成间隔。设为 0 会在触发时批量生成。")]
        private float spawnInterval = 1f;

        [SerializeField, Min(0f), Tooltip("波次开始后第多少秒触发本条生成配置。")]
        private float startDelay;

        [SerializeField, Tooltip("只在 ID 相同的怪物出生点生成。留空表示由所有可用出生点自动平均分配。")]
        private string spawnPointId;

        public EnemySpawnGroup()
        {
        }

        public EnemySpawnGroup(
            EnemyDefinition definition,
            int spawnCount,
            float interval,
            float triggerTime = 0f,
            string targetSpawnPointId = "")
        {
            enemy = definition;
            count = Mathf.Max(1, spawnCount);
            spawnInterval = Mathf.Max(0f, interval);
            startDelay = Mathf.Max(0f, triggerTime);
            // Null becomes an empty string, meaning no specific spawn point.
            spawnPointId = targetSpawnPointId?.Trim() ?? string.Empty;
        }

        public EnemyDefinition Enemy => enemy;
        public int Count => Mathf.Max(1, count);
        public float SpawnTimeSeconds => Mathf.Max(0f, startDelay);
        /// <summary>
        /// Returns the same clamped value as SpawnTimeSeconds.
        /// </summary>
        public float StartDelay => Mathf.Max(0f, startDelay);
        public float SpawnInterval => Mathf.Max(0f, spawnInterval);
        public string SpawnPointId => spawnPointId?.Trim() ?? string.Empty;

        public bool UsesSpecificSpawnPoint => !string.IsNullOrWhiteSpace(SpawnPointId);

        /// <summary>
        /// An empty ID matches every spawner; otherwise IDs compare trimmed and case-insensitively,
        /// so "North" matches " north ", and a null id never matches a specific point.
        /// </summary>
        public bool TargetsSpawnPoint(string id)
        {
            return !UsesSpecificSpawnPoint ||
                   string.Equals(
                       SpawnPointId,
                       id?.Trim(),
                       StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Yields an empty-value automatic entry first, then one entry per distinct spawn point ID
        /// on scene spawners, inactive ones included. IDs differing only in case count once,
        /// labelled by the first spawner found.
        /// </summary>
        private static IEnumerable<ValueDropdownItem<string>> GetSpawnPointOptions()
        {
            yield return new ValueDropdownItem<string>("自动平均分配", string.Empty);

            var spawnPoints = UnityEngine.Object.FindObjectsOfType<CharacterNightEnemySpawner>(true);
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (var index = 0; index < spawnPoints.Length; index++)
            {
                var spawner = spawnPoints[index];
                if (spawner == null ||
                    string.IsNullOrWhiteSpace(spawner.SpawnPointId) ||
                    !used.Add(spawner.SpawnPointId))
                {
                    continue;
                }

                yield return new ValueDropdownItem<string>(
                    spawner.name + " (" + spawner.SpawnPointId + ")",
                    spawner.SpawnPointId);
            }
        }
    }
}
