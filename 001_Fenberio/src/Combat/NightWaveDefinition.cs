/*
 * Asset listing the spawn groups of one night wave, together with an optional map-wide cap on
 * living enemies that AllowsSpawnAtGlobalAliveCount tests. Group order is kept as configured, and
 * ReplaceGroups swaps the whole list at once.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Fenberio.Combat
{
    /// <summary>
    /// 通过资源创建菜单生成的夜间波次顺序配置。
    /// </summary>
    [CreateAssetMenu(
        fileName = "NightWave",
        menuName = "Fenberio/战斗/夜间波次配置")]
    public sealed class NightWaveDefinition : ScriptableObject
    {
        /// <summary>关卡中不提供通用波次数值修改；统一保持原始 1.0x 数值。</summary>
        public const float NeutralStatMultiplier = 1f;

        [SerializeField, Tooltip("波次的唯一标识，供 GM 指令和其他系统引用。")]
        private string waveId = "wave";

        [SerializeField, Tooltip("开启后，所有怪物出生点共享同一个全图存活上限；关闭时本波刷怪不受存活数量限制。")]
        private bool useGlobalMaximumAlive;

        [SerializeField, Min(1), Tooltip("启用上限后，全图所有仍存活的怪物总数不能达到或超过该值。")]
        private int maximumAlive = 8;

        [SerializeField, HideInInspector]
        private float statMultiplier = NeutralStatMultiplier;

        [SerializeField, Tooltip("按组配置怪物种类、数量、开始延迟和生成间隔。")]
        private List<EnemySpawnGroup> groups = new List<EnemySpawnGroup>();

        /// <summary>曾用于配置生成节奏的旧曲线，现已不再写入也不参与生成。</summary>
        [SerializeField, HideInInspector] private AnimationCurve spawnRateOverNight;

        public string WaveId => waveId;
        public bool UseGlobalMaximumAlive => useGlobalMaximumAlive;
        public int MaximumAlive => Mathf.Max(1, maximumAlive);
        public float StatMultiplier => NeutralStatMultiplier;
        public IReadOnlyList<EnemySpawnGroup> Groups => groups;

        /// <summary>
        /// Counts only groups that exist and have an enemy assigned, using each group's clamped
        /// Count.
        /// </summary>
        public int TotalSpawnCount => groups.Sum(group => group != null && group.Enemy != null
            ? group.Count
            : 0);

        public void InitializeNew(string id)
        {
            waveId = string.IsNullOrWhiteSpace(id)
                ? "wave"
                : id.Trim();
        }

        /// <summary>
        /// This overload always switches the alive limit off.
        /// </summary>
        public void Configure(int maxAlive, float multiplier)
        {
            Configure(false, maxAlive, multiplier);
        }

        /// <summary>
        /// The multiplier argument is ignored.
        /// </summary>
        public void Configure(bool useAliveLimit, int maxAlive, float multiplier)
        {
            useGlobalMaximumAlive = useAliveLimit;
            maximumAlive = Mathf.Max(1, maxAlive);
            statMultiplier = NeutralStatMultiplier;
        }

        /// <summary>
        /// Spawning is allowed while the count is strictly below the cap: with a cap of 8, 7 alive
        /// passes and 8 does not. Negative counts act as 0, and with the limit off every count
        /// passes.
        /// </summary>
        public bool AllowsSpawnAtGlobalAliveCount(int globalAliveCount)
        {
            return !useGlobalMaximumAlive ||
                   Mathf.Max(0, globalAliveCount) < MaximumAlive;
        }

        public void ReplaceGroups(IEnumerable<EnemySpawnGroup> spawnGroups)
        {
            // Copying first keeps the input readable after Clear when it is this asset's own list
            // or a lazy query over it; null just empties the groups.
            if (spawnGroups != null) spawnGroups = new List<EnemySpawnGroup>(spawnGroups);
            groups.Clear();
            if (spawnGroups != null)
            {
                groups.AddRange(spawnGroups);
            }
        }

        private void OnValidate()
        {
            // A null or blank ID becomes empty here, whereas InitializeNew turns a blank ID into
            // "wave".
            waveId = waveId?.Trim() ?? string.Empty;
            maximumAlive = Mathf.Max(1, maximumAlive);
            statMultiplier = NeutralStatMultiplier;
        }
    }
}
