/*
 * Defines the serializable settings objects that CampaignDefinition stores. They cover initial
 * hotbar items, enemy entries and the curve, weights and bounds for difficulty-based wave
 * generation, repayment-pressure inputs with per-period expected income, and the endless repayment
 * schedule. Each type clamps values in its getters and has a Normalize method that writes clamped
 * values back when its owner validates. Configure and Replace methods let tools overwrite them
 * wholesale. CampaignEndlessRepaymentSettings turns a completed night's day number into a
 * repayment cycle index and a coin target, extrapolating linearly past the curve's last key.
 */
using System;
using System.Collections.Generic;
using Fenberio.Combat;
using Fenberio.Inventory;
using UnityEngine;

namespace Fenberio.Gameplay
{
    /// <summary>
    /// One entry for the hotbar. The constructor, getter and Normalize each keep the quantity at 1
    /// or more. Item itself may be null, which CampaignDefinition.Validate reports.
    /// </summary>
    [Serializable]
    public sealed class CampaignInitialItem
    {
        [SerializeField, Tooltip("玩家进入该模式时放入快捷栏的物品。")]
        private ItemDefinition item;

        [SerializeField, Min(1)]
        private int quantity = 1;

        public ItemDefinition Item => item;
        public int Quantity => Mathf.Max(1, quantity);

        public CampaignInitialItem()
        {
        }

        public CampaignInitialItem(ItemDefinition definition, int amount)
        {
            item = definition;
            quantity = Mathf.Max(1, amount);
        }

        internal void Normalize()
        {
            quantity = Mathf.Max(1, quantity);
        }
    }

    /// <summary>
    /// Every path keeps the type difficulty and unlock progress within 0 to 1 and the weight at
    /// 0.001 or more, so a weight is never zero or negative.
    /// </summary>
    [Serializable]
    public sealed class CampaignDifficultyEnemyEntry
    {
        [SerializeField, Tooltip("曲线生成波次时可以使用的怪物类型。")]
        private EnemyDefinition enemy;

        [SerializeField, Range(0f, 1f), Tooltip("该怪物类型对“怪物类型”难度因子的贡献。0 为最低威胁，1 为最高威胁。")]
        private float typeDifficulty;

        [SerializeField, Range(0f, 1f), Tooltip("从基准日到生成结束日的进度达到该值后，这种怪物才会加入自动生成。")]
        private float unlockProgress;

        [SerializeField, Min(0.001f), Tooltip("同一难度下该怪物相对其他已解锁怪物的出现权重。精英与首领建议使用较小权重。")]
        private float generationWeight = 1f;

        public EnemyDefinition Enemy => enemy;
        public float TypeDifficulty => Mathf.Clamp01(typeDifficulty);
        public float UnlockProgress => Mathf.Clamp01(unlockProgress);
        public float GenerationWeight => Mathf.Max(0.001f, generationWeight);

        public CampaignDifficultyEnemyEntry()
        {
        }

        public CampaignDifficultyEnemyEntry(
            EnemyDefinition definition,
            float difficulty,
            float unlock,
            float weight)
        {
            enemy = definition;
            typeDifficulty = Mathf.Clamp01(difficulty);
            unlockProgress = Mathf.Clamp01(unlock);
            generationWeight = Mathf.Max(0.001f, weight);
        }

        internal void Normalize()
        {
            typeDifficulty = Mathf.Clamp01(typeDifficulty);
            unlockProgress = Mathf.Clamp01(unlockProgress);
            generationWeight = Mathf.Max(0.001f, generationWeight);
        }
    }

    /// <summary>
    /// Inside CampaignDefinition only MaximumEnemyCount is read, as the endless baseline fallback
    /// when no finite wave exists. The day fields form the chain reference start ≤ baseline &lt;
    /// generation start ≤ generation end. The getters, ConfigureRange and Normalize all enforce
    /// that chain.
    /// </summary>
    [Serializable]
    public sealed class CampaignDifficultyGenerationSettings
    {
        [SerializeField, Min(1), Tooltip("拟合基准参数时读取的第一天。")]
        private int referenceStartDay;

        [SerializeField, Min(1), Tooltip("拟合基准参数时读取的最后一天；自动生成会从该日的真实难度继续增长。")]
        private int baselineDay;

        [SerializeField, Min(1), Tooltip("点击生成按钮后被改写的第一天。参考日期不会被修改。")]
        private int generationStartDay;

        [SerializeField, Min(1), Tooltip("点击生成按钮后被改写的最后一天。")]
        private int generationEndDay;

        [SerializeField, Tooltip("横轴为绝对天数，纵轴为 0-1 的目标难度。编辑曲线后点击生成，才会改写波次资产。")]
        private AnimationCurve difficultyCurve;

        [SerializeField, Min(0f)]
        private float countWeight;

        [SerializeField, Min(0f)]
        private float densityWeight;

        [SerializeField, Min(0f)]
        private float typeWeight;

        [SerializeField, HideInInspector]
        private float statMultiplierWeight;

        [SerializeField, Min(1)]
        private int minimumEnemyCount;

        [SerializeField, Min(1)]
        private int baselineEnemyCount;

        [SerializeField, Min(1)]
        private int maximumEnemyCount;

        [SerializeField, Min(0.01f), Tooltip("低难度边界下整张地图每秒生成的怪物数量。")]
        private float minimumSpawnDensity;

        [SerializeField, Min(0.01f)]
        private float baselineSpawnDensity;

        [SerializeField, Min(0.01f)]
        private float maximumSpawnDensity;

        [SerializeField, HideInInspector]
        private float minimumStatMultiplier;

        [SerializeField, HideInInspector]
        private float baselineStatMultiplier;

        [SerializeField, HideInInspector]
        private float maximumStatMultiplier;

        [SerializeField, Tooltip("自动生成时按这里的顺序把怪物均匀分配到出生点。")]
        private List<string> spawnPointIds;

        [SerializeField, Tooltip("控制怪物类型威胁度、解锁阶段和生成占比。")]
        private List<CampaignDifficultyEnemyEntry> enemies;

        /// <summary>
        /// Each getter builds on the previous one. Stored values 0, 3, 2, 1 read as 1, 3, 4, 4.
        /// </summary>
        public int ReferenceStartDay => Mathf.Max(1, referenceStartDay);
        public int BaselineDay => Mathf.Max(ReferenceStartDay, baselineDay);
        public int GenerationStartDay => Mathf.Max(BaselineDay + 1, generationStartDay);
        public int GenerationEndDay => Mathf.Max(GenerationStartDay, generationEndDay);
        public AnimationCurve DifficultyCurve => difficultyCurve ??= CreateDefaultCurve();
        public float CountWeight => Mathf.Max(0f, countWeight);
        public float DensityWeight => Mathf.Max(0f, densityWeight);
        public float TypeWeight => Mathf.Max(0f, typeWeight);
        public float StatMultiplierWeight => 0f;
        /// <summary>
        /// The floor keeps a divide by this sum finite even when every weight is zero.
        /// </summary>
        public float WeightSum => Mathf.Max(0.0001f, CountWeight + DensityWeight + TypeWeight);
        public int MinimumEnemyCount => Mathf.Max(1, minimumEnemyCount);
        /// <summary>
        /// Clamped to the min/max bounds: min 15, max 75 and stored baseline 100 read as 75. If the
        /// stored maximum is below the minimum, the maximum reads as the minimum.
        /// </summary>
        public int BaselineEnemyCount => Mathf.Clamp(baselineEnemyCount, MinimumEnemyCount, MaximumEnemyCount);
        public int MaximumEnemyCount => Mathf.Max(MinimumEnemyCount, maximumEnemyCount);
        public float MinimumSpawnDensity => Mathf.Max(0.01f, minimumSpawnDensity);
        public float BaselineSpawnDensity => Mathf.Clamp(
            baselineSpawnDensity,
            MinimumSpawnDensity,
            MaximumSpawnDensity);
        public float MaximumSpawnDensity => Mathf.Max(MinimumSpawnDensity, maximumSpawnDensity);
        public float MinimumStatMultiplier => 1f;
        public float BaselineStatMultiplier => 1f;
        public float MaximumStatMultiplier => 1f;
        public IReadOnlyList<string> SpawnPointIds => spawnPointIds;
        public IReadOnlyList<CampaignDifficultyEnemyEntry> Enemies => enemies;

        /// <summary>
        /// Days below 1 are sampled at 1, and the result is clamped into 0 to 1. The default curve
        /// gives 0.08 on day 1 and 1 on day 15.
        /// </summary>
        public float EvaluateTargetDifficulty(int day)
        {
            return Mathf.Clamp01(DifficultyCurve.Evaluate(Mathf.Max(1, day)));
        }

        /// <summary>
        /// Applies the chain in order, so each bound sees the already-clamped one before it.
        /// </summary>
        public void ConfigureRange(
            int referenceStart,
            int baseline,
            int generationStart,
            int generationEnd)
        {
            referenceStartDay = Mathf.Max(1, referenceStart);
            baselineDay = Mathf.Max(referenceStartDay, baseline);
            generationStartDay = Mathf.Max(baselineDay + 1, generationStart);
            generationEndDay = Mathf.Max(generationStartDay, generationEnd);
        }

        /// <summary>
        /// The minimum is set first, then a maximum no smaller than it, then the baseline clamped
        /// between them. Densities follow the same order with a 0.01 floor.
        /// </summary>
        public void ConfigureBounds(
            int minimumCount,
            int baselineCount,
            int maximumCount,
            float minimumDensity,
            float baselineDensity,
            float maximumDensity,
            float minimumMultiplier,
            float baselineMultiplier,
            float maximumMultiplier)
        {
            minimumEnemyCount = Mathf.Max(1, minimumCount);
            maximumEnemyCount = Mathf.Max(minimumEnemyCount, maximumCount);
            baselineEnemyCount = Mathf.Clamp(
                baselineCount,
                minimumEnemyCount,
                maximumEnemyCount);

            minimumSpawnDensity = Mathf.Max(0.01f, minimumDensity);
            maximumSpawnDensity = Mathf.Max(minimumSpawnDensity, maximumDensity);
            baselineSpawnDensity = Mathf.Clamp(
                baselineDensity,
                minimumSpawnDensity,
                maximumSpawnDensity);

            minimumStatMultiplier = 1f;
            baselineStatMultiplier = 1f;
            maximumStatMultiplier = 1f;
        }

        public void SetDifficultyCurve(AnimationCurve curve)
        {
            difficultyCurve = curve ?? CreateDefaultCurve();
        }

        /// <summary>
        /// Trims each id, drops blanks and nulls, and removes duplicates case-insensitively while
        /// keeping the first spelling and the original order. For example " East", "east", "north"
        /// and "" become "East" and "north". A null input leaves an empty list.
        /// </summary>
        public void ReplaceSpawnPointIds(IEnumerable<string> ids)
        {
            spawnPointIds = new List<string>();
            if (ids == null)
            {
                return;
            }

            var unique = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in ids)
            {
                string trimmed = raw?.Trim() ?? string.Empty;
                if (trimmed.Length > 0 && unique.Add(trimmed))
                {
                    spawnPointIds.Add(trimmed);
                }
            }
        }

        public void ReplaceEnemies(IEnumerable<CampaignDifficultyEnemyEntry> entries)
        {
            enemies = entries == null
                ? new List<CampaignDifficultyEnemyEntry>()
                : new List<CampaignDifficultyEnemyEntry>(entries);

            for (int index = 0; index < enemies.Count; index++)
            {
                enemies[index]?.Normalize();
            }
        }

        /// <summary>
        /// Besides the chain, generation end is capped at totalDays but never below generation
        /// start. With totalDays 30, start 11 and end 40, the end becomes 30. With totalDays 8 and
        /// start 11, the end becomes 11.
        /// </summary>
        internal void Normalize(int totalDays)
        {
            referenceStartDay = Mathf.Max(1, referenceStartDay);
            baselineDay = Mathf.Max(referenceStartDay, baselineDay);
            generationStartDay = Mathf.Max(baselineDay + 1, generationStartDay);
            generationEndDay = Mathf.Clamp(
                Mathf.Max(generationStartDay, generationEndDay),
                generationStartDay,
                Mathf.Max(generationStartDay, totalDays));

            if (difficultyCurve == null || difficultyCurve.length == 0)
            {
                difficultyCurve = CreateDefaultCurve();
            }

            countWeight = Mathf.Max(0f, countWeight);
            densityWeight = Mathf.Max(0f, densityWeight);
            typeWeight = Mathf.Max(0f, typeWeight);
            statMultiplierWeight = 0f;
            // When every weight is zero, count alone becomes the weight, so WeightSum stays
            // meaningful.
            if (countWeight + densityWeight + typeWeight <= 0f)
            {
                countWeight = 1f;
            }

            // Feeds the stored values back through ConfigureBounds to restore the min ≤ baseline ≤
            // max ordering in the fields themselves.
            ConfigureBounds(
                minimumEnemyCount,
                baselineEnemyCount,
                maximumEnemyCount,
                minimumSpawnDensity,
                baselineSpawnDensity,
                maximumSpawnDensity,
                minimumStatMultiplier,
                baselineStatMultiplier,
                maximumStatMultiplier);

            if (spawnPointIds == null)
            {
                spawnPointIds = new List<string>();
            }
            // Passing the field itself works because ReplaceSpawnPointIds assigns a new list
            // before enumerating, so the old list is read intact.
            ReplaceSpawnPointIds(spawnPointIds);

            if (enemies == null)
            {
                enemies = new List<CampaignDifficultyEnemyEntry>();
            }
            for (int index = 0; index < enemies.Count; index++)
            {
                enemies[index]?.Normalize();
            }
        }

        private static AnimationCurve CreateDefaultCurve()
        {
            return new AnimationCurve(
                new Keyframe(1f, 0.08f),
                new Keyframe(5f, 0.42f),
                new Keyframe(10f, 0.72f),
                new Keyframe(15f, 1f));
        }

        /// <summary>
        /// The defaults satisfy the day chain 1 ≤ 5 &lt; 11 ≤ 15 and the count bounds 15 ≤ 35 ≤ 75.
        /// </summary>
        public CampaignDifficultyGenerationSettings()
        {
            referenceStartDay = 1;
            baselineDay = 5;
            generationStartDay = 11;
            generationEndDay = 15;
            difficultyCurve = CreateDefaultCurve();
            countWeight = 0.30f;
            densityWeight = 0.25f;
            typeWeight = 0.20f;
            statMultiplierWeight = 0.25f;
            minimumEnemyCount = 15;
            baselineEnemyCount = 35;
            maximumEnemyCount = 75;
            minimumSpawnDensity = 1f;
            baselineSpawnDensity = 5f;
            maximumSpawnDensity = 8.7f;
            minimumStatMultiplier = 1f;
            baselineStatMultiplier = 1.22f;
            maximumStatMultiplier = 1.77f;
            spawnPointIds = new List<string> { "east", "north", "south" };
            enemies = new List<CampaignDifficultyEnemyEntry>();
        }
    }

    /// <summary>
    /// Designer-entered expected income for the repayment period that ends on DueDay. Values are
    /// kept non-negative, and Normalize caps DueDay at the campaign length.
    /// </summary>
    [Serializable]
    public sealed class CampaignRepaymentPeriodIncome
    {
        [SerializeField, Min(1)]
        private int dueDay = 3;

        [SerializeField, Min(0f), Tooltip("从上一个还款日之后到本还款日（含）之间，任务、宝箱、商人等事件预计带来的金币。事件不是确定收益，因此由策划按周期填写。")]
        private float expectedEventCoins;

        [SerializeField, Min(0f), Tooltip("不属于怪物、植物和事件的周期收入，例如教程、固定补偿或特殊玩法奖励。")]
        private float expectedOtherCoins;

        public int DueDay => Mathf.Max(1, dueDay);
        public float ExpectedEventCoins => Mathf.Max(0f, expectedEventCoins);
        public float ExpectedOtherCoins => Mathf.Max(0f, expectedOtherCoins);

        public CampaignRepaymentPeriodIncome()
        {
        }

        public CampaignRepaymentPeriodIncome(int day, float eventCoins = 0f, float otherCoins = 0f)
        {
            dueDay = Mathf.Max(1, day);
            expectedEventCoins = Mathf.Max(0f, eventCoins);
            expectedOtherCoins = Mathf.Max(0f, otherCoins);
        }

        internal void Normalize(int totalDays)
        {
            dueDay = Mathf.Clamp(dueDay, 1, Mathf.Max(1, totalDays));
            expectedEventCoins = Mathf.Max(0f, expectedEventCoins);
            expectedOtherCoins = Mathf.Max(0f, expectedOtherCoins);
        }
    }

    /// <summary>
    /// 记录战役试用版还款压力资产。绝对天数曲线描述整体可消耗收入应该逐步提高多少，
    /// 每个还款日的预期事件/其他收入决定分摊强度，植物收益按理论空窗估算。
    /// </summary>
    [Serializable]
    public sealed class CampaignRepaymentPressureSettings
    {
        [SerializeField, Tooltip("横轴为绝对天数，纵轴 0-1 表示除怪物掉落硬下限外，还要吸收多少比例的植物、事件和其他收入。只有点击编辑器中的生成按钮才会改写每日还款金额。")]
        private AnimationCurve pressureCurve = CreateDefaultCurve();

        [SerializeField, Min(0), Tooltip("用于理论收获估算的田地格数量；当前默认家园为 3×3，共 9 格。")]
        private int plantPlotCount = 9;

        [SerializeField, Range(0f, 1f), Tooltip("考虑浇水、换种、操作空窗和种子供应后的有效利用率。1 表示所有田地始终连续种植。")]
        private float plantPlotUtilization = 0.7f;

        [SerializeField, Range(0f, 1f), Tooltip("理论收获时植物剩余生命比例；会直接影响实际收获价值。")]
        private float harvestVitalityRatio = 1f;

        [SerializeField, Min(0f), Tooltip("为 0 时自动读取全部原生植物，按生长速度与满生命收获价值计算平均值；大于 0 时使用这里的手动值。")]
        private float plantIncomePerPlotPerDayOverride;

        [SerializeField, Min(1), Tooltip("生成的还款金额至少比本还款周期内所有怪物的最大可能金币掉落多这些金币。")]
        private int minimumMonsterSurplusCoins = 1;

        [SerializeField, Min(1), Tooltip("建议还款额向上取整到该步长，便于得到整洁的 5、10 等金额。")]
        private int roundingStep = 5;

        [SerializeField, Tooltip("按还款周期填写事件和其他预期金币。怪物掉落、守夜固定奖励和理论植物收获由工具自动读取。")]
        private List<CampaignRepaymentPeriodIncome> periodIncomes = CreateDefaultPeriodIncomes();

        public AnimationCurve PressureCurve => pressureCurve ??= CreateDefaultCurve();
        public int PlantPlotCount => Mathf.Max(0, plantPlotCount);
        public float PlantPlotUtilization => Mathf.Clamp01(plantPlotUtilization);
        public float HarvestVitalityRatio => Mathf.Clamp01(harvestVitalityRatio);
        public float PlantIncomePerPlotPerDayOverride => Mathf.Max(0f, plantIncomePerPlotPerDayOverride);
        public int MinimumMonsterSurplusCoins => Mathf.Max(1, minimumMonsterSurplusCoins);
        public int RoundingStep => Mathf.Max(1, roundingStep);
        public IReadOnlyList<CampaignRepaymentPeriodIncome> PeriodIncomes => periodIncomes ??= CreateDefaultPeriodIncomes();

        /// <summary>
        /// Days below 1 are sampled at 1, and the result is clamped into 0 to 1. The default curve
        /// gives 0.20 on day 3 and 0.78 on day 15.
        /// </summary>
        public float EvaluatePressure(int day)
        {
            return Mathf.Clamp01(PressureCurve.Evaluate(Mathf.Max(1, day)));
        }

        /// <summary>
        /// Needs an exact DueDay match and returns the first one in list order. Null entries are
        /// skipped, and the result is null when nothing matches.
        /// </summary>
        public CampaignRepaymentPeriodIncome GetPeriodIncome(int dueDay)
        {
            IReadOnlyList<CampaignRepaymentPeriodIncome> incomes = PeriodIncomes;
            for (int index = 0; index < incomes.Count; index++)
            {
                CampaignRepaymentPeriodIncome income = incomes[index];
                if (income != null && income.DueDay == dueDay)
                {
                    return income;
                }
            }
            return null;
        }

        public void SetPressureCurve(AnimationCurve curve)
        {
            pressureCurve = curve ?? CreateDefaultCurve();
        }

        public void ConfigurePlantIncome(
            int plotCount,
            float utilization,
            float vitalityRatio,
            float perPlotPerDayOverride = 0f)
        {
            plantPlotCount = Mathf.Max(0, plotCount);
            plantPlotUtilization = Mathf.Clamp01(utilization);
            harvestVitalityRatio = Mathf.Clamp01(vitalityRatio);
            plantIncomePerPlotPerDayOverride = Mathf.Max(0f, perPlotPerDayOverride);
        }

        public void ConfigureGeneration(int surplusCoins, int step)
        {
            minimumMonsterSurplusCoins = Mathf.Max(1, surplusCoins);
            roundingStep = Mathf.Max(1, step);
        }

        /// <summary>
        /// Stores a copy of the entries without clamping or sorting. Normalize does both later.
        /// </summary>
        public void ReplacePeriodIncomes(IEnumerable<CampaignRepaymentPeriodIncome> entries)
        {
            periodIncomes = entries == null
                ? new List<CampaignRepaymentPeriodIncome>()
                : new List<CampaignRepaymentPeriodIncome>(entries);
        }

        /// <summary>
        /// An empty or null period list is replaced by the defaults. Each entry is then clamped
        /// against totalDays and the list is sorted by due day with nulls last. Duplicate due days
        /// remain, and GetPeriodIncome returns the earlier one.
        /// </summary>
        public void Normalize(int totalDays)
        {
            if (pressureCurve == null || pressureCurve.length == 0)
            {
                pressureCurve = CreateDefaultCurve();
            }

            plantPlotCount = Mathf.Max(0, plantPlotCount);
            plantPlotUtilization = Mathf.Clamp01(plantPlotUtilization);
            harvestVitalityRatio = Mathf.Clamp01(harvestVitalityRatio);
            plantIncomePerPlotPerDayOverride = Mathf.Max(0f, plantIncomePerPlotPerDayOverride);
            minimumMonsterSurplusCoins = Mathf.Max(1, minimumMonsterSurplusCoins);
            roundingStep = Mathf.Max(1, roundingStep);

            if (periodIncomes == null || periodIncomes.Count == 0)
            {
                periodIncomes = CreateDefaultPeriodIncomes();
            }
            for (int index = 0; index < periodIncomes.Count; index++)
            {
                periodIncomes[index]?.Normalize(totalDays);
            }
            periodIncomes.Sort((left, right) =>
            {
                if (left == null)
                {
                    return 1;
                }
                if (right == null)
                {
                    return -1;
                }
                return left.DueDay.CompareTo(right.DueDay);
            });
        }

        private static AnimationCurve CreateDefaultCurve()
        {
            return new AnimationCurve(
                new Keyframe(3f, 0.20f),
                new Keyframe(6f, 0.32f),
                new Keyframe(9f, 0.48f),
                new Keyframe(12f, 0.62f),
                new Keyframe(15f, 0.78f));
        }

        /// <summary>
        /// One period every three days, matching the default pressure curve's keys at days 3 to 15.
        /// </summary>
        private static List<CampaignRepaymentPeriodIncome> CreateDefaultPeriodIncomes()
        {
            return new List<CampaignRepaymentPeriodIncome>
            {
                new CampaignRepaymentPeriodIncome(3),
                new CampaignRepaymentPeriodIncome(6),
                new CampaignRepaymentPeriodIncome(9),
                new CampaignRepaymentPeriodIncome(12),
                new CampaignRepaymentPeriodIncome(15)
            };
        }
    }

    /// <summary>
    /// 战役试用版所有关卡共享的无尽续局目标资产。目标用完成夜晚的绝对天数求值，
    /// 进入无尽后才按小周期生成还款计划。
    /// </summary>
    [Serializable]
    public sealed class CampaignEndlessRepaymentSettings
    {
        private const int DefaultPostCurveGrowthPerCycle = 160;

        [SerializeField, Tooltip("进入无尽模式后，是否继续按小周期生成还款事件。")]
        private bool enabled = true;

        [SerializeField, Min(1), Tooltip("无尽模式中每隔多少个完成夜晚生成一次还款目标。第一个小周期从战役总天数结束后开始计算。")]
        private int cycleDays = 3;

        [SerializeField, Tooltip("横轴为进入无尽后的第几个小周期（从 1 开始），纵轴为该轮需要偿还的金币。超过最后一个节点后，改用下方配置的固定递增金额。")]
        private AnimationCurve targetByCycle = CreateDefaultCurve();

        [SerializeField, Min(0), Tooltip("超过还款目标曲线的最后一个节点后，每经过一个小周期额外增加的金币。0 表示后续保持最后一个节点的金额。")]
        private int postCurveGrowthPerCycle = DefaultPostCurveGrowthPerCycle;

        public bool Enabled => enabled;
        public int CycleDays => Mathf.Max(1, cycleDays);
        public AnimationCurve TargetByCycle => targetByCycle ??= CreateDefaultCurve();
        public int PostCurveGrowthPerCycle => Mathf.Max(0, postCurveGrowthPerCycle);

        /// <summary>
        /// Returns 0 when disabled and at least 1 otherwise, and cycles below 1 count as 1. Up to
        /// the last key's time it samples the curve. Beyond that it grows linearly from the last
        /// key. With the default curve and growth 160, cycle 5 gives 1400 and cycle 12 gives 2200 +
        /// 160 × 2 = 2520. Reading the last key needs at least one key, and Normalize restores the
        /// default curve when the curve is empty.
        /// </summary>
        public int EvaluateTarget(int cycleIndex)
        {
            if (!Enabled)
            {
                return 0;
            }

            float requestedCycle = Mathf.Max(1, cycleIndex);
            AnimationCurve curve = TargetByCycle;
            Keyframe lastKey = curve.keys[curve.length - 1];
            float target = requestedCycle <= lastKey.time
                ? curve.Evaluate(requestedCycle)
                : EvaluateAfterLastKey(
                    lastKey,
                    requestedCycle,
                    PostCurveGrowthPerCycle);
            return Mathf.Max(1, Mathf.RoundToInt(target));
        }

        private static float EvaluateAfterLastKey(
            Keyframe lastKey,
            float requestedCycle,
            int growthPerCycle)
        {
            return lastKey.value + growthPerCycle * (requestedCycle - lastKey.time);
        }

        /// <summary>
        /// Only days after the campaign that fall on a multiple of CycleDays are due. With
        /// TotalDays 30 and CycleDays 3, day 33 is cycle 1, day 36 is cycle 2, and day 34 returns
        /// false. Both outputs are 0 whenever the result is false.
        /// </summary>
        public bool TryGetPayment(int campaignTotalDays, int completedNightDay, out int cycleIndex, out int amount)
        {
            cycleIndex = 0;
            amount = 0;
            if (!Enabled)
            {
                return false;
            }

            int endlessDay = completedNightDay - Mathf.Max(1, campaignTotalDays);
            if (endlessDay <= 0 || endlessDay % CycleDays != 0)
            {
                return false;
            }

            cycleIndex = endlessDay / CycleDays;
            amount = EvaluateTarget(cycleIndex);
            return amount > 0;
        }

        /// <summary>
        /// The inverse of the cycle test in TryGetPayment: TotalDays 30, cycle 2 and CycleDays 3
        /// give due day 36.
        /// </summary>
        public int GetDueDay(int campaignTotalDays, int cycleIndex)
        {
            return Mathf.Max(1, campaignTotalDays) + Mathf.Max(1, cycleIndex) * CycleDays;
        }

        /// <summary>
        /// Replaces every setting at once. A null curve becomes the default curve, and the cycle
        /// length and growth are clamped.
        /// </summary>
        public void Configure(
            bool valueEnabled,
            int valueCycleDays,
            AnimationCurve curve,
            int valuePostCurveGrowthPerCycle = DefaultPostCurveGrowthPerCycle)
        {
            enabled = valueEnabled;
            cycleDays = Mathf.Max(1, valueCycleDays);
            targetByCycle = curve ?? CreateDefaultCurve();
            postCurveGrowthPerCycle = Mathf.Max(0, valuePostCurveGrowthPerCycle);
        }

        /// <summary>
        /// Restores the invariants that EvaluateTarget relies on: a cycle length of at least 1, a
        /// curve with keys, and non-negative growth.
        /// </summary>
        public void Normalize()
        {
            cycleDays = Mathf.Max(1, cycleDays);
            if (targetByCycle == null || targetByCycle.length == 0)
            {
                targetByCycle = CreateDefaultCurve();
            }
            postCurveGrowthPerCycle = Mathf.Max(0, postCurveGrowthPerCycle);
        }

        private static AnimationCurve CreateDefaultCurve()
        {
            return new AnimationCurve(
                new Keyframe(1f, 900f),
                new Keyframe(5f, 1400f),
                new Keyframe(10f, 2200f));
        }
    }
}
