/*
 * A ScriptableObject holding one enemy's design data: identity, UI text, prefab, stats, attack and
 * movement settings, and loot. Inspector edits are clamped in OnValidate, and the public getters
 * clamp again, so readers get in-range values even from assets that were never revalidated.
 * ApplyTo pushes the data onto a spawned enemy's components and scales health and damage by a wave
 * multiplier. The Configure methods set the same fields from code with the same floors. Loot is
 * read from a hidden legacy table while one is still assigned, otherwise from this asset's own
 * coin range and item list.
 */
using System;
using System.Collections.Generic;
using Fenberio.Economy;
using UnityEngine;
using UnityEngine.Serialization;

namespace Fenberio.Combat
{
    /// <summary>
    /// Stores the design data that describes one enemy's identity, presentation, prefab, stats, behavior, and loot.
    /// </summary>
    [CreateAssetMenu(fileName = "Enemy", menuName = "Fenberio/战斗/怪物配置")]
    public sealed class EnemyDefinition : ScriptableObject
    {
        /// <summary>
        /// EnemyCatalog.Validate requires this to be non-blank and unique ignoring case; OnValidate
        /// trims it.
        /// </summary>
        [SerializeField, Tooltip("怪物的唯一标识，供波次、掉落、任务和 GM 指令引用。")]
        private string enemyId = "enemy";
        /// <summary>
        /// Left blank, DisplayName falls back to the asset's own name.
        /// </summary>
        [SerializeField, Tooltip("在 UI、任务和调试信息中显示的怪物名称。")]
        private string displayName = "Enemy";
        [SerializeField, Tooltip("怪物在图鉴、任务提示和其他 UI 中使用的图标；不会影响怪物 Prefab 的实际外观。")]
        private Sprite icon;
        [SerializeField, Tooltip("普通、精英或首领等级；用于流程里程碑和表现区分。")]
        private EnemyRank rank;
        /// <summary>
        /// Required by IsConfigured; an enemy without a prefab fails catalog validation.
        /// </summary>
        [SerializeField, Tooltip("生成该怪物时实例化的预制件。")]
        private CharacterNightEnemyAI prefab;
        [SerializeField, Tooltip("怪物图鉴中的生态、背景和辨识特征说明。")]
        [TextArea(4, 8)]
        private string description;
        [SerializeField, Tooltip("面对该怪物时的行为特征、威胁点和应对建议。")]
        [TextArea(3, 7)]
        private string combatDescription;
        [SerializeField, Tooltip("决定攻击前摇结束后如何结算：近战、强化打击、投射物、范围脉冲或 AOE 蓄力下砸。")]
        private EnemyAttackMode attackMode;
        /// <summary>
        /// Checked only when the mode is Projectile or ProjectileVolley; those modes need it
        /// assigned and reporting IsConfigured.
        /// </summary>
        [SerializeField, Tooltip("远程投射物模式实际发射的子弹配置。")]
        private ProjectileDefinition attackProjectile;
        /// <summary>
        /// ApplyTo multiplies this by the stat multiplier, so 8 at a 1.5 multiplier yields 12
        /// health.
        /// </summary>
        [SerializeField, Tooltip("怪物未受波次倍率影响时的基础最大生命值。")]
        [Min(1f)]
        private float maximumHealth = 8f;
        [SerializeField, Tooltip("怪物在移动平面上的基础移动速度。")]
        [Min(0.1f)]
        private float moveSpeed = 1.4f;
        [SerializeField, Tooltip("怪物从静止加速到目标速度的响应速度。")]
        [Min(0.1f)]
        private float acceleration = 18f;
        [SerializeField, Tooltip("停止或改变方向时，怪物降低当前速度的响应速度。")]
        [Min(0.1f)]
        private float deceleration = 24f;
        [SerializeField, Tooltip("怪物每次攻击造成的基础伤害。")]
        [Min(0f)]
        private float attackDamage = 1f;
        [SerializeField, Tooltip("目标进入该距离后，怪物可以发起攻击。")]
        [Min(0.05f)]
        private float attackRange = 0.55f;
        [SerializeField, Tooltip("相邻两次攻击之间的最短等待时间。")]
        [Min(0.05f)]
        private float attackInterval = 1f;
        [SerializeField, Tooltip("怪物进入攻击范围并准备攻击后，先完全停住并等待这段时间，再播放攻击表现。")]
        [Min(0f)]
        private float attackWindupDuration = 0.25f;
        [SerializeField, Tooltip("Bend 攻击动画结束结算伤害时，在原攻击范围外额外允许的命中距离。")]
        [Min(0f)]
        private float attackImpactRangePadding = 0.55f;
        [SerializeField, Tooltip("怪物发动攻击瞬间在自身播放的特效；留空则不播放。")]
        private GameObject attackCastEffectPrefab;
        [SerializeField] private Vector3 attackCastEffectOffset;
        [SerializeField, Min(0.01f)] private float attackCastEffectScale = 1f;
        /// <summary>
        /// Passed to the attack pattern component; ApplyTo does not fold it into the base damage it
        /// gives CharacterAttack.
        /// </summary>
        [SerializeField, Tooltip("强化打击、投射物和范围脉冲相对基础攻击伤害的倍率。")]
        [Min(0.01f)]
        private float attackDamageMultiplier = 1f;
        [SerializeField, Tooltip("范围脉冲或下砸结算时，以怪物攻击中心为圆心影响目标的半径。")]
        [Min(0.05f)]
        private float attackAreaRadius = 1f;
        [SerializeField, Tooltip("AOE 下砸在伤害结算帧生成的特效。")]
        private GameObject slamImpactEffectPrefab;
        [SerializeField, Tooltip("命中特效相对攻击中心的本地偏移。")]
        private Vector3 slamImpactEffectOffset;
        [SerializeField, Tooltip("下砸命中时的震屏持续时间。")]
        [Min(0f)]
        private float slamShakeDuration = 0.22f;
        [SerializeField, Tooltip("下砸命中时相机抖动的最大位移。")]
        [Min(0f)]
        private float slamShakeStrength = 0.16f;
        [SerializeField, Tooltip("下砸震屏每秒采样的抖动频率。")]
        [Min(0.1f)]
        private float slamShakeFrequency = 28f;
        [SerializeField, Tooltip("没有单独发射点时，投射物相对怪物根节点的本地出生位置。")]
        private Vector3 projectileSpawnOffset = new(0f, 0.35f, 0f);
        /// <summary>
        /// At least two, so a volley always fans out more than one shot.
        /// </summary>
        [SerializeField, Tooltip("扇形齐射一次发出的投射物数量。")]
        [Min(2)]
        private int volleyProjectileCount = 3;
        [SerializeField, Tooltip("扇形齐射中相邻两枚投射物之间的角度。")]
        [Min(0f)]
        private float volleyAdjacentAngle = 12f;
        [SerializeField, Tooltip("选择直接追击、保持距离、环绕目标或蓄力冲锋。")]
        private EnemyMovementBehavior movementBehavior;
        [SerializeField, Tooltip("保持距离或环绕行为希望与目标维持的距离。")]
        [Min(0.1f)]
        private float preferredDistance = 1.5f;
        [SerializeField, Tooltip("冲锋期间相对基础移动速度的倍率。")]
        [Min(0.1f)]
        private float chargeSpeedMultiplier = 1.8f;
        [SerializeField, Tooltip("每次冲锋保持高速移动的时间。")]
        [Min(0.05f)]
        private float chargeDuration = 0.65f;
        [SerializeField, Tooltip("两次冲锋之间必须等待的时间。")]
        [Min(0.05f)]
        private float chargeCooldown = 2.5f;
        /// <summary>
        /// Both coin bounds are inclusive when rolled; the maximum is raised to the minimum if set
        /// lower.
        /// </summary>
        [SerializeField, Tooltip("该怪物死亡时掉落金币数量的下限。")]
        [Min(0)]
        private int minimumDropCoins;
        [SerializeField, Tooltip("该怪物死亡时掉落金币数量的上限。")]
        [Min(0)]
        private int maximumDropCoins = 1;
        [SerializeField, Tooltip("每一项独立判定，可同时掉落多种物品。")]
        private List<LootItemEntry> itemDrops = new();
        /// <summary>
        /// Hidden field that keeps data stored under the old "lootTable" name. While it is
        /// non-null, it overrides the coin range and item drops below.
        /// </summary>
        [SerializeField, HideInInspector, FormerlySerializedAs("lootTable")] private LootTable legacyLootTable;

        public string EnemyId => enemyId;
        /// <summary>
        /// Whitespace-only names count as blank, so the asset name is shown instead.
        /// </summary>
        public string DisplayName => string.IsNullOrWhiteSpace(displayName) ? name : displayName;
        public Sprite Icon => icon;
        public EnemyRank Rank => rank;
        public CharacterNightEnemyAI Prefab => prefab;
        public string Description => description;
        public string CombatDescription => combatDescription;
        /// <summary>
        /// Getters repeat the OnValidate floors, so a serialized -3 health still reads as 1.
        /// </summary>
        public float MaximumHealth => Mathf.Max(1f, maximumHealth);
        public float MoveSpeed => Mathf.Max(0.1f, moveSpeed);
        public float Acceleration => Mathf.Max(0.1f, acceleration);
        public float Deceleration => Mathf.Max(0.1f, deceleration);
        public float AttackDamage => Mathf.Max(0f, attackDamage);
        public float AttackRange => Mathf.Max(0.05f, attackRange);
        public float AttackInterval => Mathf.Max(0.05f, attackInterval);
        public float AttackWindupDuration => Mathf.Max(0f, attackWindupDuration);
        public float AttackImpactRangePadding => Mathf.Max(0f, attackImpactRangePadding);
        public EnemyAttackMode AttackMode => attackMode;
        public ProjectileDefinition AttackProjectile => attackProjectile;
        public float AttackDamageMultiplier => Mathf.Max(0.01f, attackDamageMultiplier);
        public float AttackAreaRadius => Mathf.Max(0.05f, attackAreaRadius);
        public Vector3 ProjectileSpawnOffset => projectileSpawnOffset;
        public int VolleyProjectileCount => Mathf.Max(2, volleyProjectileCount);
        public float VolleyAdjacentAngle => Mathf.Max(0f, volleyAdjacentAngle);
        public GameObject SlamImpactEffectPrefab => slamImpactEffectPrefab;
        public Vector3 SlamImpactEffectOffset => slamImpactEffectOffset;
        public float SlamShakeDuration => Mathf.Max(0f, slamShakeDuration);
        public float SlamShakeStrength => Mathf.Max(0f, slamShakeStrength);
        public float SlamShakeFrequency => Mathf.Max(0.1f, slamShakeFrequency);
        public GameObject AttackCastEffectPrefab => attackCastEffectPrefab;
        public Vector3 AttackCastEffectOffset => attackCastEffectOffset;
        public float AttackCastEffectScale => Mathf.Max(0.01f, attackCastEffectScale);
        public EnemyMovementBehavior MovementBehavior => movementBehavior;
        public float PreferredDistance => Mathf.Max(0.1f, preferredDistance);
        public float ChargeSpeedMultiplier => Mathf.Max(0.1f, chargeSpeedMultiplier);
        public float ChargeDuration => Mathf.Max(0.05f, chargeDuration);
        public float ChargeCooldown => Mathf.Max(0.05f, chargeCooldown);
        /// <summary>
        /// Legacy table values are returned as they are, without the clamping applied to this
        /// asset's own fields.
        /// </summary>
        public int MinimumDropCoins => legacyLootTable == null ? Mathf.Max(0, minimumDropCoins) : legacyLootTable.MinimumCoins;
        /// <summary>
        /// Example: minimum 2 and maximum 1 read as a maximum of 2, so RollDropCoins never gets an
        /// inverted range.
        /// </summary>
        public int MaximumDropCoins => legacyLootTable == null ? Mathf.Max(MinimumDropCoins, maximumDropCoins) : legacyLootTable.MaximumCoins;
        /// <summary>
        /// The cast lets ?? combine the list with the array; a null list reads as empty.
        /// </summary>
        public IReadOnlyList<LootItemEntry> ItemDrops => legacyLootTable == null ? (IReadOnlyList<LootItemEntry>)itemDrops ?? Array.Empty<LootItemEntry>() : legacyLootTable.Items;
        /// <summary>
        /// Tests the raw ID, so an ID made only of spaces fails.
        /// </summary>
        public bool IsConfigured => !string.IsNullOrWhiteSpace(enemyId) && prefab != null;
        /// <summary>
        /// Modes other than the two projectile ones always pass this check.
        /// </summary>
        public bool HasValidAttackPattern => !UsesProjectileAttack || (attackProjectile != null && attackProjectile.IsConfigured);
        private bool UsesMeleeAttack => attackMode == EnemyAttackMode.Melee;
        private bool HasAttackCastEffect => attackCastEffectPrefab != null;
        /// <summary>
        /// A volley counts as a projectile attack, so it also needs a configured projectile.
        /// </summary>
        private bool UsesProjectileAttack => attackMode == EnemyAttackMode.Projectile || UsesProjectileVolleyAttack;
        private bool UsesProjectileVolleyAttack => attackMode == EnemyAttackMode.ProjectileVolley;
        private bool UsesAreaAttack => attackMode == EnemyAttackMode.AreaPulse || UsesAoeSlamAttack;
        private bool UsesAoeSlamAttack => attackMode == EnemyAttackMode.AoeSlam;

        /// <summary>
        /// Each component on the spawned enemy is configured in turn. Health and damage are scaled
        /// by the multiplier, floored at 0.01 so zero or negative values cannot wipe out stats.
        /// Range, timing and movement stay unscaled. Bosses are set to ignore barricades.
        /// </summary>
        public void ApplyTo(CharacterNightEnemyAI enemy, float statMultiplier = 1f)
        {
            if (enemy == null)
            {
                return;
            }

            float multiplier = Mathf.Max(0.01f, statMultiplier);
            enemy.ConfigureIgnoreBarricades(rank == EnemyRank.Boss);
            // Health and damage are set from the clamped getters times the multiplier, e.g. damage
            // 1 at multiplier 2 gives 2.
            enemy.GetComponent<CharacterHealth>()?.Configure(CombatFaction.Enemy, MaximumHealth * multiplier);
            CharacterAttack attack = enemy.GetComponent<CharacterAttack>();
            // Enemies may target players, plants, home and barricades.
            const CombatFactionMask hostileTargets = CombatFactionMask.Player | CombatFactionMask.Plant | CombatFactionMask.Home | CombatFactionMask.Barricade;
            // The attack component keeps its own centre offset; only damage, range, interval and
            // targets are replaced.
            attack?.Configure(AttackDamage * multiplier, AttackRange, AttackInterval, hostileTargets, attack != null ? attack.CenterOffset : Vector2.zero);
            enemy.GetComponent<Exploration.CharacterMotor2D>()?.ConfigureMovement(MoveSpeed, Acceleration, Deceleration);
            enemy.ConfigureAttackTiming(AttackWindupDuration, AttackImpactRangePadding);
            CharacterEnemyAttackPattern attackPattern = enemy.GetComponent<CharacterEnemyAttackPattern>();
            // The attack pattern component is added when the prefab lacks one, so the next two
            // steps always have an instance to work with.
            if (attackPattern == null) attackPattern = enemy.gameObject.AddComponent<CharacterEnemyAttackPattern>();
            // Projectile, offsets and effect prefabs are passed as stored, and the numeric values
            // through the clamped getters.
            attackPattern.Configure(attackMode, attackProjectile, AttackDamageMultiplier, AttackAreaRadius, projectileSpawnOffset, slamImpactEffectPrefab, slamImpactEffectOffset, SlamShakeDuration, SlamShakeStrength, SlamShakeFrequency, attackCastEffectPrefab, attackCastEffectOffset, AttackCastEffectScale, VolleyProjectileCount, VolleyAdjacentAngle);
            // The pattern is fully configured before the enemy receives it.
            enemy.ConfigureAttackPattern(attackPattern);
            enemy.GetComponent<CharacterEnemyMovementBehavior>()?.Configure(movementBehavior, PreferredDistance, ChargeSpeedMultiplier, ChargeDuration, ChargeCooldown);
        }

        /// <summary>
        /// Initializes a newly created enemy definition.
        /// </summary>
        public void InitializeNew(string id, string enemyName)
        {
            // Blank inputs fall back: ("  slime ", "") gives ID "slime" and display name "slime";
            // (null, null) gives "enemy" twice.
            enemyId = string.IsNullOrWhiteSpace(id) ? "enemy" : id.Trim();
            displayName = string.IsNullOrWhiteSpace(enemyName) ? enemyId : enemyName.Trim();
        }

        public void SetIcon(Sprite value) => icon = value;

        /// <summary>
        /// Sets only rank, prefab, core stats, movement behaviour and loot; acceleration,
        /// deceleration, attack mode and timing keep their current values.
        /// </summary>
        public void Configure(EnemyRank enemyRank, CharacterNightEnemyAI enemyPrefab, float health, float speed, float damage, float range, float interval, EnemyMovementBehavior behavior, float distance, int minimumCoins, int maximumCoins, IEnumerable<LootItemEntry> drops = null)
        {
            rank = enemyRank;
            prefab = enemyPrefab;
            maximumHealth = Mathf.Max(1f, health);
            moveSpeed = Mathf.Max(0.1f, speed);
            attackDamage = Mathf.Max(0f, damage);
            attackRange = Mathf.Max(0.05f, range);
            attackInterval = Mathf.Max(0.05f, interval);
            movementBehavior = behavior;
            preferredDistance = Mathf.Max(0.1f, distance);
            // Loot goes through ConfigureLoot, which also replaces the item list and drops any
            // legacy table.
            ConfigureLoot(minimumCoins, maximumCoins, drops);
        }

        /// <summary>
        /// Example: (5, 3) stores 5 and 5. Clearing the legacy table makes these values the ones
        /// the getters return.
        /// </summary>
        public void ConfigureLoot(int minimumCoins, int maximumCoins, IEnumerable<LootItemEntry> drops = null)
        {
            minimumDropCoins = Mathf.Max(0, minimumCoins);
            maximumDropCoins = Mathf.Max(minimumDropCoins, maximumCoins);
            itemDrops ??= new List<LootItemEntry>();
            itemDrops.Clear();
            if (drops != null) itemDrops.AddRange(drops);
            legacyLootTable = null;
        }

        /// <summary>
        /// The integer Random.Range excludes its upper bound, hence +1: a range of 0 to 1 yields 0
        /// or 1.
        /// </summary>
        public int RollDropCoins() => UnityEngine.Random.Range(MinimumDropCoins, MaximumDropCoins + 1);

        /// <summary>
        /// The caller's list is cleared and refilled, so it can be reused between rolls. Each entry
        /// rolls on its own, so several items can drop at once.
        /// </summary>
        public void RollDropItems(List<LootItemRoll> results)
        {
            if (results == null) throw new ArgumentNullException(nameof(results));
            results.Clear();
            IReadOnlyList<LootItemEntry> drops = ItemDrops;
            for (int i = 0; i < drops.Count; i++)
            {
                LootItemEntry entry = drops[i];
                // Random.value lies in [0, 1], so a chance of 1 always drops and 0 drops only on
                // an exact zero roll.
                if (entry == null || entry.Item == null || UnityEngine.Random.value > entry.Chance) continue;
                // Amount bounds are inclusive for the same reason as the coin roll.
                results.Add(new LootItemRoll(entry.Item, UnityEngine.Random.Range(entry.MinimumAmount, entry.MaximumAmount + 1)));
            }
        }

        /// <summary>
        /// Every attack-pattern field is overwritten, so optional arguments left out reset to their
        /// defaults, which match the serialized field initial values.
        /// </summary>
        public void ConfigureAttackPattern(EnemyAttackMode mode, ProjectileDefinition projectile = null, float damageMultiplier = 1f, float areaRadius = 1f, Vector3? spawnOffset = null, GameObject slamEffectPrefab = null, Vector3? slamEffectOffset = null, float shakeDuration = 0.22f, float shakeStrength = 0.16f, float shakeFrequency = 28f, GameObject castEffectPrefab = null, Vector3? castEffectOffset = null, float castEffectScale = 1f, int volleyCount = 3, float volleyAngle = 12f)
        {
            attackMode = mode;
            attackProjectile = projectile;
            attackDamageMultiplier = Mathf.Max(0.01f, damageMultiplier);
            attackAreaRadius = Mathf.Max(0.05f, areaRadius);
            projectileSpawnOffset = spawnOffset ?? new Vector3(0f, 0.35f, 0f);
            slamImpactEffectPrefab = slamEffectPrefab;
            slamImpactEffectOffset = slamEffectOffset ?? Vector3.zero;
            slamShakeDuration = Mathf.Max(0f, shakeDuration);
            slamShakeStrength = Mathf.Max(0f, shakeStrength);
            slamShakeFrequency = Mathf.Max(0.1f, shakeFrequency);
            attackCastEffectPrefab = castEffectPrefab;
            attackCastEffectOffset = castEffectOffset ?? Vector3.zero;
            attackCastEffectScale = Mathf.Max(0.01f, castEffectScale);
            volleyProjectileCount = Mathf.Max(2, volleyCount);
            volleyAdjacentAngle = Mathf.Max(0f, volleyAngle);
        }

        /// <summary>
        /// Negative values become 0 so the windup and hit padding never go below zero.
        /// </summary>
        public void ConfigureAttackTiming(float windupDuration, float impactRangePadding)
        {
            attackWindupDuration = Mathf.Max(0f, windupDuration);
            attackImpactRangePadding = Mathf.Max(0f, impactRangePadding);
        }

        /// <summary>
        /// Unity calls this in the editor when the asset loads or is edited. Null strings become
        /// empty, values are floored, and a null drop list is recreated so later reads and Clear
        /// calls find a list.
        /// </summary>
        private void OnValidate()
        {
            enemyId = enemyId?.Trim() ?? string.Empty;
            displayName = displayName?.Trim() ?? string.Empty;
            maximumHealth = Mathf.Max(1f, maximumHealth);
            moveSpeed = Mathf.Max(0.1f, moveSpeed);
            acceleration = Mathf.Max(0.1f, acceleration);
            deceleration = Mathf.Max(0.1f, deceleration);
            attackDamage = Mathf.Max(0f, attackDamage);
            attackRange = Mathf.Max(0.05f, attackRange);
            attackInterval = Mathf.Max(0.05f, attackInterval);
            attackWindupDuration = Mathf.Max(0f, attackWindupDuration);
            attackImpactRangePadding = Mathf.Max(0f, attackImpactRangePadding);
            attackDamageMultiplier = Mathf.Max(0.01f, attackDamageMultiplier);
            attackAreaRadius = Mathf.Max(0.05f, attackAreaRadius);
            volleyProjectileCount = Mathf.Max(2, volleyProjectileCount);
            volleyAdjacentAngle = Mathf.Max(0f, volleyAdjacentAngle);
            slamShakeDuration = Mathf.Max(0f, slamShakeDuration);
            slamShakeStrength = Mathf.Max(0f, slamShakeStrength);
            slamShakeFrequency = Mathf.Max(0.1f, slamShakeFrequency);
            minimumDropCoins = Mathf.Max(0, minimumDropCoins);
            maximumDropCoins = Mathf.Max(minimumDropCoins, maximumDropCoins);
            itemDrops ??= new List<LootItemEntry>();
        }
    }
}
