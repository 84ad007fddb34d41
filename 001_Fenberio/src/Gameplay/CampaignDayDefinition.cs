/*
 * Holds serializable settings for one campaign day and for the endless mode that follows the
 * campaign. CampaignEndlessDifficultySettings turns an endless day index into enemy count, spawn
 * density, health, elite, boss and loot figures. An index of 0 or less means the day is not past
 * the campaign. Count and density grow linearly from per-day rates, while the other figures come
 * from editable curves, several of which keep growing past their last key along a linear tail.
 * Getters clamp the raw serialized values, and Normalize writes those clamps back and restores
 * missing curves. CampaignDayDefinition pairs a day number with its encounter rank, night wave,
 * reward and loan payment.
 */
using System;
using Fenberio.Combat;
using UnityEngine;

namespace Fenberio.Gameplay
{
    [Serializable]
    public sealed class CampaignEndlessDifficultySettings
    {
        [SerializeField]
        [Tooltip("超过战役总天数后，根据经过的无尽天数提高夜袭怪物总数、刷新密度与怪物生命。")]
        private bool enabled = true;

        [SerializeField, Min(0f)]
        [Tooltip("采用线性增长。例如 0.02 表示第一个无尽日比战役终点多 2%，第十个无尽日多 20%。")]
        private float enemyCountGrowthPerDay = 0.02f;

        [SerializeField, Min(0f)]
        [Tooltip("采用线性增长，并等比缩短各生成组的开始延迟与组内生成间隔；不会修改怪物 SO 的生命、伤害等属性。")]
        private float spawnDensityGrowthPerDay = 0.01f;

        [SerializeField, Min(0)]
        [Tooltip("0 表示不限制；大于 0 时，无尽模式每夜的怪物总数最多增长到该值。")]
        private int maximumEnemyCount = 90;

        [SerializeField]
        [Tooltip("横轴为进入无尽模式后的天数（1 代表第一个无尽日），纵轴为怪物生命倍率。只修改最大生命与出生时的当前生命，不修改攻击、移速或其它属性。")]
        private AnimationCurve enemyHealthMultiplierCurve = CreateDefaultHealthMultiplierCurve();

        [SerializeField]
        [Tooltip("横轴为进入无尽模式后的天数，纵轴为当晚精英怪总数。每个无尽夜至少生成 1 只精英怪，精英数量包含在每夜怪物总数内，并受每夜怪物数量上限约束。曲线末端后按最后两个节点的增量继续增长。")]
        private AnimationCurve eliteEnemyCountCurve = CreateDefaultEliteEnemyCountCurve();

        [SerializeField, Min(1f)]
        [Tooltip("无尽模式中，每逢精英遭遇日，将每日精英怪数量曲线的结果乘以该系数并向上取整。普通日和 Boss 日仍直接使用曲线值。")]
        private float eliteEncounterCountMultiplier = 1.5f;

        [SerializeField]
        [Tooltip("横轴为进入无尽模式后的天数，纵轴为 Boss 日生成的 Boss 总数。Boss 不再按照整夜怪物总数同比放大；曲线末端后按最后两个节点的增量继续增长。")]
        private AnimationCurve bossEnemyCountCurve = CreateDefaultBossEnemyCountCurve();

        [SerializeField]
        [Tooltip("横轴为进入无尽模式后的天数，纵轴为怪物金币与物品掉落数量倍率。非整数数量使用概率取整，使长期平均掉落符合倍率；曲线末端后按最后两个节点的增量继续增长。")]
        private AnimationCurve enemyLootMultiplierCurve = CreateDefaultLootMultiplierCurve();

        /// <summary>
        /// Getters re-clamp the raw fields so out-of-range inspector or script data never reaches
        /// callers; the curve getters recreate a default only when the field is null, not when it
        /// has no keys.
        /// </summary>
        public bool Enabled => enabled;
        public float EnemyCountGrowthPerDay => Mathf.Max(0f, enemyCountGrowthPerDay);
        public float SpawnDensityGrowthPerDay => Mathf.Max(0f, spawnDensityGrowthPerDay);
        public int MaximumEnemyCount => Mathf.Max(0, maximumEnemyCount);
        public AnimationCurve EnemyHealthMultiplierCurve => enemyHealthMultiplierCurve ??= CreateDefaultHealthMultiplierCurve();
        public AnimationCurve EliteEnemyCountCurve => eliteEnemyCountCurve ??= CreateDefaultEliteEnemyCountCurve();
        public float EliteEncounterCountMultiplier => Mathf.Max(1f, eliteEncounterCountMultiplier);
        public AnimationCurve BossEnemyCountCurve => bossEnemyCountCurve ??= CreateDefaultBossEnemyCountCurve();
        public AnimationCurve EnemyLootMultiplierCurve => enemyLootMultiplierCurve ??= CreateDefaultLootMultiplierCurve();

        /// <summary>
        /// Unlike the getters, this also replaces curves that exist but hold no keys, and it
        /// persists the clamped values into the fields.
        /// </summary>
        internal void Normalize()
        {
            enemyCountGrowthPerDay = Mathf.Max(0f, enemyCountGrowthPerDay);
            spawnDensityGrowthPerDay = Mathf.Max(0f, spawnDensityGrowthPerDay);
            maximumEnemyCount = Mathf.Max(0, maximumEnemyCount);
            eliteEncounterCountMultiplier = Mathf.Max(1f, eliteEncounterCountMultiplier);
            if (enemyHealthMultiplierCurve == null || enemyHealthMultiplierCurve.length == 0)
            {
                enemyHealthMultiplierCurve = CreateDefaultHealthMultiplierCurve();
            }

            if (eliteEnemyCountCurve == null || eliteEnemyCountCurve.length == 0)
            {
                eliteEnemyCountCurve = CreateDefaultEliteEnemyCountCurve();
            }

            if (bossEnemyCountCurve == null || bossEnemyCountCurve.length == 0)
            {
                bossEnemyCountCurve = CreateDefaultBossEnemyCountCurve();
            }

            if (enemyLootMultiplierCurve == null || enemyLootMultiplierCurve.length == 0)
            {
                enemyLootMultiplierCurve = CreateDefaultLootMultiplierCurve();
            }
        }

        /// <summary>
        /// Ignores Enabled and uses plain linear growth: with the default 0.02, day 10 gives 1 + 10
        /// × 0.02 = 1.2, and a negative index counts as 0, giving 1.
        /// </summary>
        public float GetEnemyCountMultiplier(int endlessDayIndex)
        {
            return 1f + (Mathf.Max(0, endlessDayIndex) * EnemyCountGrowthPerDay);
        }

        /// <summary>
        /// With the default 0.01, day 10 gives 1.1; Enabled is not checked here either.
        /// </summary>
        public float GetSpawnDensityMultiplier(int endlessDayIndex)
        {
            return 1f + (Mathf.Max(0, endlessDayIndex) * SpawnDensityGrowthPerDay);
        }

        /// <summary>
        /// Evaluates the curve directly without the linear tail, so past the last key the value
        /// follows the curve's own wrap behaviour; the result is floored at 0.01.
        /// </summary>
        public float GetEnemyHealthMultiplier(int endlessDayIndex)
        {
            if (!Enabled || endlessDayIndex <= 0)
            {
                return 1f;
            }

            return Mathf.Max(0.01f, EnemyHealthMultiplierCurve.Evaluate(endlessDayIndex));
        }

        /// <summary>
        /// Rounds the tailed curve and never returns fewer than 1 while enabled; with the default
        /// curve, day 5 gives 3 and day 45 gives 8 + 0.2 × 15 = 11.
        /// </summary>
        public int GetTargetEliteEnemyCount(int endlessDayIndex)
        {
            if (!Enabled || endlessDayIndex <= 0)
            {
                return 0;
            }

            return Mathf.Max(1, Mathf.RoundToInt(EvaluateCurveWithLinearTail(EliteEnemyCountCurve, endlessDayIndex)));
        }

        /// <summary>
        /// A disabled or non-endless day yields 0 and stays 0. On an elite day, base 3 with
        /// multiplier 1.5 becomes ceil(4.5) = 5.
        /// </summary>
        public int GetTargetEliteEnemyCount(int endlessDayIndex, EncounterRank encounterRank)
        {
            int baseCount = GetTargetEliteEnemyCount(endlessDayIndex);
            if (baseCount <= 0 || encounterRank != EncounterRank.Elite)
            {
                return baseCount;
            }

            return Mathf.Max(1, Mathf.CeilToInt(baseCount * EliteEncounterCountMultiplier));
        }

        /// <summary>
        /// With the default curve, day 45 extends the slope 1/15 from the last key at 3 by 15 days,
        /// giving 4 bosses.
        /// </summary>
        public int GetTargetBossEnemyCount(int endlessDayIndex)
        {
            if (!Enabled || endlessDayIndex <= 0)
            {
                return 0;
            }

            return Mathf.Max(1, Mathf.RoundToInt(EvaluateCurveWithLinearTail(BossEnemyCountCurve, endlessDayIndex)));
        }

        /// <summary>
        /// With the default curve, day 45 gives 2 + (0.5 / 15) × 15 = 2.5, and the result never
        /// drops below 0.01.
        /// </summary>
        public float GetEnemyLootMultiplier(int endlessDayIndex)
        {
            if (!Enabled || endlessDayIndex <= 0)
            {
                return 1f;
            }

            return Mathf.Max(0.01f, EvaluateCurveWithLinearTail(EnemyLootMultiplierCurve, endlessDayIndex));
        }

        /// <summary>
        /// The baseline is floored at 1, and the scaled count never falls below it. The cap also
        /// never pulls the count below the baseline. With baseline 50 and the default settings, day
        /// 10 gives 60, day 40 gives 90, and day 50 gives min(100, 90) = 90. A baseline of 100
        /// stays at 100. Enabled is not consulted.
        /// </summary>
        public int GetTargetEnemyCount(int baselineCount, int endlessDayIndex)
        {
            int scaledCount = Mathf.Max(
                Mathf.Max(1, baselineCount),
                Mathf.CeilToInt(Mathf.Max(1, baselineCount) * GetEnemyCountMultiplier(endlessDayIndex)));
            if (MaximumEnemyCount <= 0)
            {
                return scaledCount;
            }

            return Mathf.Min(scaledCount, Mathf.Max(Mathf.Max(1, baselineCount), MaximumEnemyCount));
        }

        /// <summary>
        /// Sets only the four scalar settings; curves and the elite encounter multiplier keep their
        /// current values.
        /// </summary>
        public void Configure(bool valueEnabled, float countGrowthPerDay, float densityGrowthPerDay, int maximumCount = 0)
        {
            enabled = valueEnabled;
            enemyCountGrowthPerDay = Mathf.Max(0f, countGrowthPerDay);
            spawnDensityGrowthPerDay = Mathf.Max(0f, densityGrowthPerDay);
            maximumEnemyCount = Mathf.Max(0, maximumCount);
        }

        /// <summary>
        /// Stores a new curve built from the given keys, so later edits to the caller's curve
        /// object do not reach this one; null or keyless input installs the default.
        /// </summary>
        public void SetEnemyHealthMultiplierCurve(AnimationCurve curve)
        {
            enemyHealthMultiplierCurve = CreateDefaultOrCopy(curve, CreateDefaultHealthMultiplierCurve);
        }

        public void SetEliteEnemyCountCurve(AnimationCurve curve)
        {
            eliteEnemyCountCurve = CreateDefaultOrCopy(curve, CreateDefaultEliteEnemyCountCurve);
        }

        /// <summary>
        /// Clamped to at least 1, so elite days never get fewer elites than the curve value.
        /// </summary>
        public void SetEliteEncounterCountMultiplier(float multiplier)
        {
            eliteEncounterCountMultiplier = Mathf.Max(1f, multiplier);
        }

        public void SetBossEnemyCountCurve(AnimationCurve curve)
        {
            bossEnemyCountCurve = CreateDefaultOrCopy(curve, CreateDefaultBossEnemyCountCurve);
        }

        public void SetEnemyLootMultiplierCurve(AnimationCurve curve)
        {
            enemyLootMultiplierCurve = CreateDefaultOrCopy(curve, CreateDefaultLootMultiplierCurve);
        }

        /// <summary>
        /// Null or empty curves yield 1. Inputs up to the last key, or a curve with a single key,
        /// use the curve as is. Beyond the last key, the value continues along the slope of the
        /// last two keys. A negative slope, or two keys sharing a time, flattens the tail, so the
        /// tail never decreases.
        /// </summary>
        private static float EvaluateCurveWithLinearTail(AnimationCurve curve, float input)
        {
            if (curve == null || curve.length == 0)
            {
                return 1f;
            }

            Keyframe[] keyframes = curve.keys;
            Keyframe lastKeyframe = keyframes[keyframes.Length - 1];
            if (input <= lastKeyframe.time || keyframes.Length == 1)
            {
                return curve.Evaluate(input);
            }

            Keyframe previousKeyframe = keyframes[keyframes.Length - 2];
            float timeSpan = lastKeyframe.time - previousKeyframe.time;
            float slope = timeSpan > Mathf.Epsilon
                ? (lastKeyframe.value - previousKeyframe.value) / timeSpan
                : 0f;
            return lastKeyframe.value + (Mathf.Max(0f, slope) * (input - lastKeyframe.time));
        }

        /// <summary>
        /// Only keys are copied into the new curve, so the source curve's wrap modes are not
        /// carried over.
        /// </summary>
        private static AnimationCurve CreateDefaultOrCopy(AnimationCurve curve, Func<AnimationCurve> createDefault)
        {
            if (curve == null || curve.length == 0)
            {
                return createDefault();
            }

            return new AnimationCurve(curve.keys);
        }

        /// <summary>
        /// Starts at day 0 with multiplier 1, so the curve meets the campaign's unmodified health
        /// before the first endless day.
        /// </summary>
        private static AnimationCurve CreateDefaultHealthMultiplierCurve()
        {
            return new AnimationCurve(
                new Keyframe(0f, 1f),
                new Keyframe(5f, 1.25f),
                new Keyframe(15f, 1.75f),
                new Keyframe(30f, 2.5f));
        }

        /// <summary>
        /// Starts at day 1, where the rounded value is 2 elites.
        /// </summary>
        private static AnimationCurve CreateDefaultEliteEnemyCountCurve()
        {
            return new AnimationCurve(
                new Keyframe(1f, 2f),
                new Keyframe(5f, 3f),
                new Keyframe(15f, 5f),
                new Keyframe(30f, 8f));
        }

        /// <summary>
        /// Rises by one boss roughly every 15 days, and the tail keeps that pace after day 30.
        /// </summary>
        private static AnimationCurve CreateDefaultBossEnemyCountCurve()
        {
            return new AnimationCurve(
                new Keyframe(1f, 1f),
                new Keyframe(15f, 2f),
                new Keyframe(30f, 3f));
        }

        /// <summary>
        /// Reaches double loot at day 30 and keeps climbing after that by about 0.033 per day.
        /// </summary>
        private static AnimationCurve CreateDefaultLootMultiplierCurve()
        {
            return new AnimationCurve(
                new Keyframe(1f, 1f),
                new Keyframe(5f, 1.15f),
                new Keyframe(15f, 1.5f),
                new Keyframe(30f, 2f));
        }
    }

    /// <summary>
    /// Describes the configuration for one numbered game day.
    /// </summary>
    [Serializable]
    public sealed class CampaignDayDefinition
    {
        [SerializeField, Min(1)]
        [Tooltip("该条配置生效的游戏天数，从第 1 天开始。")]
        private int day = 1;

        [SerializeField]
        [Tooltip("决定当天是普通、精英还是首领遭遇。")]
        private EncounterRank encounterRank;

        [SerializeField]
        [Tooltip("当天夜晚使用的刷怪波次配置。")]
        private NightWaveDefinition wave;

        [SerializeField, Min(0)]
        [Tooltip("成功度过当天夜晚后发放的金币数量。")]
        private int nightRewardCoins = 2;

        [SerializeField, Min(0)]
        [Tooltip("成功完成当天守夜后收取的贷款金额；先发放守夜奖励，再收款。0 表示本次守夜无需还款。")]
        private int loanPayment;

        /// <summary>
        /// Clamped so that a serialized day below 1, or a negative reward or payment, is never
        /// exposed.
        /// </summary>
        public int Day => Mathf.Max(1, day);
        public EncounterRank EncounterRank => encounterRank;
        public NightWaveDefinition Wave => wave;
        public int NightRewardCoins => Mathf.Max(0, nightRewardCoins);
        public int LoanPayment => Mathf.Max(0, loanPayment);

        /// <summary>
        /// Keeps the field initializer defaults: day 1, a reward of 2 coins, no loan payment and no
        /// wave.
        /// </summary>
        public CampaignDayDefinition()
        {
        }

        /// <summary>
        /// Applies the same clamps as the getters at construction; the wave reference is stored as
        /// given.
        /// </summary>
        public CampaignDayDefinition(int absoluteDay, EncounterRank rank, NightWaveDefinition nightWave, int reward, int payment)
        {
            day = Mathf.Max(1, absoluteDay);
            encounterRank = rank;
            wave = nightWave;
            nightRewardCoins = Mathf.Max(0, reward);
            loanPayment = Mathf.Max(0, payment);
        }

        /// <summary>
        /// The encounter rank is the only setting that can be changed after construction.
        /// </summary>
        public void ConfigureEncounterRank(EncounterRank rank)
        {
            encounterRank = rank;
        }
    }
}
