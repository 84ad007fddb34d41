/*
 * Holds one campaign's authored setup as a Unity asset: the day list with its encounters and
 * waves, the initial items, the day/night timing and the settlement text. It also answers per-day
 * questions at runtime. Day lookups scan the days list by Day number and fall back to the latest
 * earlier entry. Encounter lookups follow a fixed boss-every-15th, elite-every-5th rhythm. Past
 * TotalDays, when endless scaling is on, a scaled runtime NightWaveDefinition is built from the
 * finite waves and cached per day. That non-serialized cache owns those waves, and it is cleared
 * whenever settings that shape them change or the asset is disabled. Loan payments come from
 * authored days first and then from the endless repayment cycle. OnValidate writes back the same
 * clamped ranges that the getters enforce.
 */
using System;
using System.Collections.Generic;
using Fenberio.Combat;
using Fenberio.Events;
using Fenberio.UI;
using UnityEngine;

namespace Fenberio.Gameplay
{
    /// <summary>
    /// Adds an entry to the editor's Create menu, so campaign assets are made as ScriptableObject
    /// files.
    /// </summary>
    [CreateAssetMenu(fileName = "Campaign", menuName = "Fenberio/游戏流程/战役配置")]
    public sealed class CampaignDefinition : ScriptableObject
    {
        [SerializeField, Tooltip("战役配置的稳定唯一标识；为空时使用资产文件名。同步资产名时会使用这个值。")]
        private string campaignId;

        [SerializeField, Tooltip("在局内流程配置工具中显示的战役名称；为空时使用资产文件名。")]
        private string displayName;

        [SerializeField, Tooltip("所有夜袭共用的显示名称格式；{day} 会替换为对应天数。")]
        private string nightWaveDisplayNameFormat = "第{day}天夜袭";

        [SerializeField, Tooltip("该战役所有夜袭开始时共用的 HUD 提示。")]
        private EventAnnouncementSettings nightWaveStartAnnouncement =
            new EventAnnouncementSettings("怪物要来了");

        [SerializeField, Min(1), Tooltip("标准模式的目标天数；完成最后一天后判定通关。")]
        private int totalDays = 30;

        [SerializeField, Tooltip("通关标准天数后，是否允许玩家继续进入无限模式。")]
        private bool allowEndlessMode = true;

        [SerializeField, HideInInspector]
        private float endlessStatGrowthPerDay = 0.08f;

        [SerializeField, Min(0), Tooltip("超过总天数后，守夜金币奖励每天额外增加的数量。")]
        private int endlessRewardGrowthPerDay = 1;

        /// <summary>
        /// Read only for days past TotalDays, and only while AllowEndlessMode is on and this
        /// object's Enabled flag is set. That covers GetEncounterDay and the health and loot
        /// multipliers.
        /// </summary>
        [SerializeField, Tooltip("保持每 5 天精英、每 15 天首领的遭遇节奏，同时让怪物总数和刷新密度在无尽模式中逐日增长。")]
        private CampaignEndlessDifficultySettings endlessDifficulty =
            new CampaignEndlessDifficultySettings();

        [SerializeField, Tooltip("进入无尽模式后，按小周期持续生成还款事件；还款目标由小周期序号在曲线上取值。")]
        private CampaignEndlessRepaymentSettings endlessRepayment =
            new CampaignEndlessRepaymentSettings();

        [SerializeField, Tooltip("进入该模式时清空玩家当前物品，并按顺序从快捷栏第一格开始放入这些物品。")]
        private List<CampaignInitialItem> initialItems = new List<CampaignInitialItem>();

        [SerializeField, Tooltip("场景中名为 TreasureChest 的预放宝箱会使用这份奖励配置。每次开局从有效奖励组中随机一组。")]
        private TreasureChestContentDefinition initialTreasureChestContent;

        [SerializeField, Range(0f, 24f), Tooltip("每天进入白天的游戏时刻。白天会从该时刻持续到“夜晚开始（入夜）”。")]
        private float dayStartHour = 6f;

        [SerializeField, Range(0f, 24f), Tooltip("每天进入夜晚并开始夜袭阶段的游戏时刻。夜晚会持续到下一次天亮。")]
        private float nightStartHour = 18f;

        [SerializeField, Tooltip("1 倍速下，从天亮到入夜所需的现实时间。只改变时间推进速度，不改变天亮和入夜的游戏时刻。")]
        private float dayDurationSeconds = 60f;

        [SerializeField, Tooltip("1 倍速下，从入夜到下一次天亮所需的现实时间。夜袭会使用这段时长。")]
        private float nightDurationSeconds = 60f;

        /// <summary>
        /// OnValidate and ReplaceDays keep this sorted by Day with null entries last. The lookups
        /// below still scan the whole list instead of relying on that order.
        /// </summary>
        [SerializeField, Tooltip("逐日配置遭遇等级、夜间波次，以及守夜完成后的奖励和贷款收款。")]
        private List<CampaignDayDefinition> days = new List<CampaignDayDefinition>();

        [SerializeField, Tooltip("读取已有波次、显示归一化难度，并按目标曲线批量生成后续日期。只有点击编辑器中的生成按钮才会改写波次。")]
        private CampaignDifficultyGenerationSettings difficultyGeneration =
            new CampaignDifficultyGenerationSettings();

        [SerializeField, Tooltip("按每个还款周期的怪物掉落、理论植物收获、事件及其他收入分析并生成还款金额。与战役战斗难度曲线相互独立。")]
        private CampaignRepaymentPressureSettings repaymentPressure =
            new CampaignRepaymentPressureSettings();

        /// <summary>
        /// Starts with one default copy for each settlement type. GetSettlementCopy builds a
        /// default on the fly for any type missing from the list.
        /// </summary>
        [SerializeField]
        [Tooltip("分别配置通关、家园被摧毁、贷款违约和其他失败时显示的标题与正文。")]
        private List<RunSettlementCopy> settlementCopies = CreateDefaultSettlementCopies();

        /// <summary>
        /// Maps an absolute day to its synthesized endless encounter. It is NonSerialized, so it is
        /// never written into the asset and is refilled lazily. Each entry owns a runtime
        /// NightWaveDefinition that ClearEndlessEncounterCache destroys.
        /// </summary>
        [NonSerialized]
        private Dictionary<int, CampaignDayDefinition> endlessEncounterCache;

        /// <summary>
        /// Private text view of the schedule. With the default hours 6 and 18 it reads 白天 06:00 -
        /// 18:00 followed by 夜晚 18:00 - 次日 06:00.
        /// </summary>
        private string DayNightSchedulePreview => GetDayNightScheduleSummary();

        /// <summary>
        /// A blank or whitespace-only id falls back to the Unity object name. A set id is returned
        /// trimmed.
        /// </summary>
        public string CampaignId =>
            string.IsNullOrWhiteSpace(campaignId) ? name : campaignId.Trim();

        public string DisplayName =>
            string.IsNullOrWhiteSpace(displayName) ? name : displayName.Trim();

        public string NightWaveDisplayNameFormat =>
            string.IsNullOrWhiteSpace(nightWaveDisplayNameFormat)
                ? "第{day}天夜袭"
                : nightWaveDisplayNameFormat.Trim();

        /// <summary>
        /// The first read replaces a null field with the default announcement and stores it, so
        /// later reads return the same instance.
        /// </summary>
        public EventAnnouncementSettings NightWaveStartAnnouncement =>
            nightWaveStartAnnouncement ??= new EventAnnouncementSettings("怪物要来了");

        /// <summary>
        /// These getters clamp at read time, so values set without passing through OnValidate still
        /// land in range. TotalDays is at least 1, growth is non-negative, hours wrap into 0 up to
        /// 24, and durations are at least one second.
        /// </summary>
        public int TotalDays => Mathf.Max(1, totalDays);
        public bool AllowEndlessMode => allowEndlessMode;
        public float EndlessStatGrowthPerDay => 0f;
        public int EndlessRewardGrowthPerDay => Mathf.Max(0, endlessRewardGrowthPerDay);
        public CampaignEndlessDifficultySettings EndlessDifficulty => endlessDifficulty ??= new CampaignEndlessDifficultySettings();
        public CampaignEndlessRepaymentSettings EndlessRepayment => endlessRepayment ??= new CampaignEndlessRepaymentSettings();
        public IReadOnlyList<CampaignInitialItem> InitialItems => initialItems ??= new List<CampaignInitialItem>();
        public TreasureChestContentDefinition InitialTreasureChestContent => initialTreasureChestContent;
        /// <summary>
        /// Mathf.Repeat wraps rather than clamps: 25 becomes 1 and -2 becomes 22.
        /// </summary>
        public float DayStartHour => Mathf.Repeat(dayStartHour, 24f);
        public float NightStartHour => Mathf.Repeat(nightStartHour, 24f);
        public float DayDurationSeconds => Mathf.Max(1f, dayDurationSeconds);
        public float NightDurationSeconds => Mathf.Max(1f, nightDurationSeconds);
        /// <summary>
        /// Exposes the live list, not a copy. It can contain null entries, which every lookup here
        /// skips.
        /// </summary>
        public IReadOnlyList<CampaignDayDefinition> Days => days;

        public CampaignDifficultyGenerationSettings DifficultyGeneration =>
            difficultyGeneration ??= new CampaignDifficultyGenerationSettings();

        public CampaignRepaymentPressureSettings RepaymentPressure =>
            repaymentPressure ??= new CampaignRepaymentPressureSettings();

        public IReadOnlyList<RunSettlementCopy> SettlementCopies => settlementCopies;

        /// <summary>
        /// Days below 1 are shown as day 1. Day 7 with the default format gives 第7天夜袭.
        /// </summary>
        public string GetNightWaveDisplayName(int absoluteDay)
        {
            int safeDay = Mathf.Max(1, absoluteDay);
            return NightWaveDisplayNameFormat.Replace("{day}", safeDay.ToString());
        }

        /// <summary>
        /// A blank format falls back to the default pattern, and a null announcement falls back to
        /// the default announcement.
        /// </summary>
        public void ConfigureNightWavePresentation(
            string displayNameFormat,
            EventAnnouncementSettings startAnnouncement = null
        )
        {
            nightWaveDisplayNameFormat = string.IsNullOrWhiteSpace(displayNameFormat)
                ? "第{day}天夜袭"
                : displayNameFormat.Trim();
            nightWaveStartAnnouncement = startAnnouncement ?? new EventAnnouncementSettings("怪物要来了");
        }

        /// <summary>
        /// Returns the first entry whose Day equals the clamped day. Otherwise it returns the entry
        /// with the greatest Day below it, so a sparse list carries settings forward: with entries
        /// for days 1 and 10, day 7 resolves to day 1. A request before every entry falls back to
        /// days[0], which is the earliest day once the list is sorted. The result is null for an
        /// empty list, or when days[0] is null and nothing else qualifies.
        /// </summary>
        public CampaignDayDefinition GetDay(int absoluteDay)
        {
            int safeDay = Mathf.Max(1, absoluteDay);
            for (int i = 0; i < days.Count; i++)
            {
                CampaignDayDefinition day = days[i];
                if (day != null && day.Day == safeDay)
                    return day;
            }

            if (days.Count == 0)
                return null;

            CampaignDayDefinition lastBeforeTarget = null;
            for (int i = 0; i < days.Count; i++)
            {
                CampaignDayDefinition day = days[i];
                if (day == null || day.Day > safeDay)
                    continue;
                if (lastBeforeTarget == null || day.Day > lastBeforeTarget.Day)
                    lastBeforeTarget = day;
            }

            return lastBeforeTarget ?? days[0];
        }

        /// <summary>
        /// Picks a definition whose EncounterRank matches the scheduled rank for the day. The order
        /// is an exact entry of that rank, then the latest earlier entry of that rank, then the
        /// exact entry of any rank, then GetDay's fallback. Example: day 20 is scheduled Elite. If
        /// day 20's entry is Normal but day 10's is Elite, day 10's definition is returned.
        /// </summary>
        public CampaignDayDefinition GetEncounterDay(int absoluteDay)
        {
            int safeDay = Mathf.Max(1, absoluteDay);
            EncounterRank scheduledRank = GetScheduledEncounterRank(safeDay);
            CampaignDayDefinition exactDay = null;
            CampaignDayDefinition latestRankDay = null;

            for (int i = 0; i < days.Count; i++)
            {
                CampaignDayDefinition day = days[i];
                if (day == null)
                    continue;
                // The exact entry is kept even when its rank is wrong, so it can serve as the
                // second fallback. If the Day appears twice, the later duplicate wins here.
                if (day.Day == safeDay)
                    exactDay = day;
                if (day.Day > safeDay || day.EncounterRank != scheduledRank)
                    continue;
                if (latestRankDay == null || day.Day > latestRankDay.Day)
                    latestRankDay = day;
            }

            if (exactDay != null && exactDay.EncounterRank == scheduledRank)
                return exactDay;

            CampaignDayDefinition scheduledDay = latestRankDay ?? exactDay ?? GetDay(safeDay);
            // Within the standard campaign, with endless scaling off, or with no template wave,
            // the authored choice is returned as is, possibly null.
            if (safeDay <= TotalDays || !AllowEndlessMode || !EndlessDifficulty.Enabled || scheduledDay?.Wave == null)
                return scheduledDay;

            // Here the authored definition only serves as a template. Its wave is scaled for the
            // endless day, and the result is cached.
            return GetOrCreateEndlessEncounter(safeDay, scheduledRank, scheduledDay);
        }

        /// <summary>
        /// Builds at most one synthetic definition per absolute day for as long as the cache lives.
        /// It carries the requested Day, the scheduled rank, the scaled wave, that day's night
        /// reward, and a loan payment queried with includeEndless set. That query lets the endless
        /// cycle decide payments on days without an authored entry.
        /// </summary>
        private CampaignDayDefinition GetOrCreateEndlessEncounter(
            int absoluteDay,
            EncounterRank rank,
            CampaignDayDefinition template
        )
        {
            endlessEncounterCache ??= new Dictionary<int, CampaignDayDefinition>();
            // A null cached entry counts as missing and is rebuilt.
            if (endlessEncounterCache.TryGetValue(absoluteDay, out CampaignDayDefinition cached) && cached != null)
                return cached;

            NightWaveDefinition endlessWave = CreateEndlessWave(absoluteDay, rank, template.Wave);
            var definition = new CampaignDayDefinition(
                absoluteDay,
                rank,
                endlessWave,
                GetNightReward(absoluteDay),
                GetLoanPayment(absoluteDay, true)
            );
            // Stored before returning, so repeated queries for the same day share one wave
            // instance. Only ClearEndlessEncounterCache frees it.
            endlessEncounterCache[absoluteDay] = definition;
            return definition;
        }

        /// <summary>
        /// endlessDay counts days past the campaign, starting at 1: with TotalDays 30, day 31 is
        /// endless day 1. The enemy target grows from the largest finite wave total. Elite targets
        /// come from the endless settings, and boss targets are requested only on Boss-ranked days.
        /// </summary>
        private NightWaveDefinition CreateEndlessWave(
            int absoluteDay,
            EncounterRank encounterRank,
            NightWaveDefinition template
        )
        {
            int endlessDay = Mathf.Max(1, absoluteDay - TotalDays);
            int baselineEnemyCount = ResolveEndlessBaselineEnemyCount();
            int targetEnemyCount = EndlessDifficulty.GetTargetEnemyCount(baselineEnemyCount, endlessDay);
            float spawnDensityMultiplier = EndlessDifficulty.GetSpawnDensityMultiplier(endlessDay);
            // Spawn timings shrink by the reciprocal of the density multiplier: 1.25 gives 0.8, so
            // intervals and start delays are 20% shorter. The 0.0001 floor keeps a zero multiplier
            // from dividing by zero.
            float timingMultiplier = 1f / Mathf.Max(0.0001f, spawnDensityMultiplier);
            int targetEliteCount = EndlessDifficulty.GetTargetEliteEnemyCount(endlessDay, encounterRank);
            int targetBossCount = encounterRank == EncounterRank.Boss
                ? EndlessDifficulty.GetTargetBossEnemyCount(endlessDay)
                : 0;
            // The latest authored finite waves of elite and normal rank act as enemy pools for
            // when the template lacks groups of that rank.
            NightWaveDefinition elitePoolWave = ResolveLatestFiniteWave(EncounterRank.Elite);
            NightWaveDefinition normalFallbackWave = ResolveLatestFiniteWave(EncounterRank.Normal);
            List<EnemySpawnGroup> groups = BuildScaledEndlessGroups(
                template.Groups,
                elitePoolWave != null ? elitePoolWave.Groups : null,
                normalFallbackWave != null ? normalFallbackWave.Groups : null,
                targetEnemyCount,
                targetEliteCount,
                targetBossCount,
                timingMultiplier
            );

            // A runtime-only asset. HideAndDontSave keeps it out of saved data and out of
            // unused-asset unloading, so it has to be destroyed explicitly, which
            // ClearEndlessEncounterCache does.
            var wave = ScriptableObject.CreateInstance<NightWaveDefinition>();
            wave.hideFlags = HideFlags.HideAndDontSave;
            wave.name = $"Runtime Endless Wave Day {absoluteDay}";
            wave.InitializeNew($"endless_day_{absoluteDay:000}");
            // The alive cap scales with density and rounds up: 10 × 1.25 = 12.5 becomes 13.
            wave.Configure(
                template.UseGlobalMaximumAlive,
                Mathf.CeilToInt(template.MaximumAlive * spawnDensityMultiplier),
                1f
            );
            wave.ReplaceGroups(groups);
            return wave;
        }

        /// <summary>
        /// Considers only days within TotalDays that have a wave. Among those of the requested
        /// rank, the highest Day wins. Returns null when none match.
        /// </summary>
        private NightWaveDefinition ResolveLatestFiniteWave(EncounterRank rank)
        {
            CampaignDayDefinition latest = null;
            for (int i = 0; i < days.Count; i++)
            {
                CampaignDayDefinition day = days[i];
                if (day?.Wave == null || day.Day > TotalDays || day.EncounterRank != rank)
                    continue;
                if (latest == null || day.Day > latest.Day)
                    latest = day;
            }

            return latest?.Wave;
        }

        /// <summary>
        /// Returns the largest TotalSpawnCount among finite-day waves, so endless growth starts
        /// from the biggest authored night. With no such waves it uses the generation settings'
        /// MaximumEnemyCount, at least 1.
        /// </summary>
        private int ResolveEndlessBaselineEnemyCount()
        {
            int highest = 0;
            for (int i = 0; i < days.Count; i++)
            {
                CampaignDayDefinition day = days[i];
                if (day?.Wave == null || day.Day > TotalDays)
                    continue;
                highest = Mathf.Max(highest, day.Wave.TotalSpawnCount);
            }

            return highest > 0
                ? highest
                : Mathf.Max(1, DifficultyGeneration.MaximumEnemyCount);
        }

        /// <summary>
        /// Sorts the template's groups by enemy rank. Normal groups are borrowed from the fallback
        /// wave, and elite groups from the elite pool wave, when the template has none of that
        /// rank. With no elite groups at all, the original template groups are scaled as one
        /// collection and the elite and boss targets play no part. Otherwise the total is split
        /// into per-rank quotas, and each rank is scaled on its own.
        /// </summary>
        private static List<EnemySpawnGroup> BuildScaledEndlessGroups(
            IReadOnlyList<EnemySpawnGroup> sourceGroups,
            IReadOnlyList<EnemySpawnGroup> eliteSourceGroups,
            IReadOnlyList<EnemySpawnGroup> normalFallbackGroups,
            int targetCount,
            int targetEliteCount,
            int targetBossCount,
            float timingMultiplier
        )
        {
            var rankedNormalGroups = new List<EnemySpawnGroup>();
            var eliteGroups = new List<EnemySpawnGroup>();
            var rankedBossGroups = new List<EnemySpawnGroup>();

            if (sourceGroups != null)
            {
                for (int i = 0; i < sourceGroups.Count; i++)
                {
                    EnemySpawnGroup group = sourceGroups[i];
                    if (group?.Enemy == null)
                        continue;

                    switch (group.Enemy.Rank)
                    {
                        case EnemyRank.Elite:
                            eliteGroups.Add(group);
                            break;
                        case EnemyRank.Boss:
                            rankedBossGroups.Add(group);
                            break;
                        default:
                            rankedNormalGroups.Add(group);
                            break;
                    }
                }
            }

            if (rankedNormalGroups.Count == 0 && normalFallbackGroups != null)
            {
                for (int i = 0; i < normalFallbackGroups.Count; i++)
                {
                    EnemySpawnGroup group = normalFallbackGroups[i];
                    if (group?.Enemy != null && group.Enemy.Rank == EnemyRank.Normal)
                        rankedNormalGroups.Add(group);
                }
            }

            if (eliteGroups.Count == 0 && eliteSourceGroups != null)
            {
                for (int i = 0; i < eliteSourceGroups.Count; i++)
                {
                    EnemySpawnGroup group = eliteSourceGroups[i];
                    if (group?.Enemy != null && group.Enemy.Rank == EnemyRank.Elite)
                        eliteGroups.Add(group);
                }
            }

            // This path scales the untouched template groups to the full target.
            if (eliteGroups.Count == 0)
                return ScaleEndlessGroupCollection(sourceGroups, targetCount, timingMultiplier);

            // Worked example with target 20, boss target 2, elite target 5, and both normal and
            // boss groups present. bossCount is clamp(2, 1, 19) = 2, the elite cap is 20 - 2 - 1 =
            // 17, eliteCount is 5 and normalCount is 13. Boss groups always get at least one
            // enemy, even on days whose boss target is 0. The elite cap reserves one slot for
            // normals when normal groups exist. With very small targets the quotas can exceed the
            // target: target 1 with boss groups yields one boss and one elite.
            int safeTargetCount = Mathf.Max(1, targetCount);
            int bossCount = rankedBossGroups.Count > 0
                ? Mathf.Clamp(targetBossCount, 1, Mathf.Max(1, safeTargetCount - 1))
                : 0;
            int minimumNormalCount = rankedNormalGroups.Count > 0 ? 1 : 0;
            int maximumEliteCount = Mathf.Max(1, safeTargetCount - bossCount - minimumNormalCount);
            int eliteCount = Mathf.Clamp(targetEliteCount, 1, maximumEliteCount);
            int normalCount = Mathf.Max(0, safeTargetCount - eliteCount - bossCount);

            // The result lists normal, then boss, then elite groups.
            var stratifiedGroups = new List<EnemySpawnGroup>(
                rankedNormalGroups.Count + eliteGroups.Count + rankedBossGroups.Count
            );
            stratifiedGroups.AddRange(ScaleEndlessGroupCollection(rankedNormalGroups, normalCount, timingMultiplier));
            stratifiedGroups.AddRange(ScaleEndlessGroupCollection(rankedBossGroups, bossCount, timingMultiplier));
            stratifiedGroups.AddRange(ScaleEndlessGroupCollection(eliteGroups, eliteCount, timingMultiplier));
            return stratifiedGroups;
        }

        /// <summary>
        /// Redistributes targetCount enemies across the usable groups in proportion to their
        /// authored counts. Each group keeps its enemy and spawn point, and its interval and start
        /// delay are multiplied by timingMultiplier. The result is empty when there are no usable
        /// groups, the authored total is 0, or the target is not positive.
        /// </summary>
        private static List<EnemySpawnGroup> ScaleEndlessGroupCollection(
            IReadOnlyList<EnemySpawnGroup> sourceGroups,
            int targetCount,
            float timingMultiplier
        )
        {
            var usableGroups = new List<EnemySpawnGroup>();
            int originalTotal = 0;
            if (sourceGroups != null)
            {
                for (int i = 0; i < sourceGroups.Count; i++)
                {
                    EnemySpawnGroup group = sourceGroups[i];
                    if (group?.Enemy == null)
                        continue;
                    usableGroups.Add(group);
                    originalTotal += group.Count;
                }
            }

            var scaled = new List<EnemySpawnGroup>(usableGroups.Count);
            if (usableGroups.Count == 0 || originalTotal <= 0 || targetCount <= 0)
                return scaled;

            // Fewer enemies than kinds means one enemy each from evenly spaced groups. With 5
            // groups and target 2, the indices are floor(0×5/2) = 0 and floor(1×5/2) = 2.
            if (targetCount < usableGroups.Count)
            {
                // Preserve compositional variety when the requested count is below the number of kinds.
                for (int i = 0; i < targetCount; i++)
                {
                    int groupIndex = Mathf.Min(
                        usableGroups.Count - 1,
                        Mathf.FloorToInt((float)(i * usableGroups.Count) / targetCount)
                    );
                    EnemySpawnGroup source = usableGroups[groupIndex];
                    scaled.Add(new EnemySpawnGroup(
                        source.Enemy,
                        1,
                        source.SpawnInterval * timingMultiplier,
                        source.StartDelay * timingMultiplier,
                        source.SpawnPointId
                    ));
                }

                return scaled;
            }

            targetCount = Mathf.Max(usableGroups.Count, targetCount);
            // Largest-remainder split. Each group gets the floor of its share but never less than
            // 1, and the fractional parts are kept for the adjustment passes below. Example:
            // authored counts 2 and 1 with target 5 give shares 3.33 and 1.67, floors 3 and 1, and
            // the leftover unit goes to the second group, for 3 and 2.
            int[] counts = new int[usableGroups.Count];
            float[] remainders = new float[usableGroups.Count];
            int allocated = 0;
            for (int i = 0; i < usableGroups.Count; i++)
            {
                float weightedCount = targetCount * (usableGroups[i].Count / (float)originalTotal);
                counts[i] = Mathf.Max(1, Mathf.FloorToInt(weightedCount));
                remainders[i] = weightedCount - Mathf.Floor(weightedCount);
                allocated += counts[i];
            }

            // Hands out missing units one at a time to the largest remaining fraction. Setting a
            // fraction to -1 stops the same group from being picked twice.
            while (allocated < targetCount)
            {
                int remainderIndex = 0;
                for (int i = 1; i < remainders.Length; i++)
                    if (remainders[i] > remainders[remainderIndex])
                        remainderIndex = i;

                counts[remainderIndex]++;
                remainders[remainderIndex] = -1f;
                allocated++;
            }

            // The at-least-1 floor can overshoot, so units are taken back from groups above 1,
            // starting with the smallest fraction. Example: counts 10, 1, 1 with target 3 give 2,
            // 1, 1, and the first group drops to 1. The loop stops once every group is down to 1.
            while (allocated > targetCount)
            {
                int removableIndex = -1;
                for (int i = 0; i < counts.Length; i++)
                {
                    if (counts[i] <= 1)
                        continue;
                    if (removableIndex < 0 || remainders[i] < remainders[removableIndex])
                        removableIndex = i;
                }

                if (removableIndex < 0)
                    break;
                counts[removableIndex]--;
                allocated--;
            }

            for (int i = 0; i < usableGroups.Count; i++)
            {
                EnemySpawnGroup source = usableGroups[i];
                scaled.Add(new EnemySpawnGroup(
                    source.Enemy,
                    counts[i],
                    source.SpawnInterval * timingMultiplier,
                    source.StartDelay * timingMultiplier,
                    source.SpawnPointId
                ));
            }

            return scaled;
        }

        /// <summary>
        /// The boss test comes first because every multiple of 15 is also a multiple of 5. Day 30
        /// is Boss, day 25 is Elite, day 7 is Normal. Days below 1 count as day 1.
        /// </summary>
        public static EncounterRank GetScheduledEncounterRank(int absoluteDay)
        {
            int safeDay = Mathf.Max(1, absoluteDay);
            if (safeDay % 15 == 0)
                return EncounterRank.Boss;
            if (safeDay % 5 == 0)
                return EncounterRank.Elite;
            return EncounterRank.Normal;
        }

        /// <summary>
        /// Applies the same rhythm per enemy. Elites are allowed on multiples of 5, boss days
        /// included. Bosses are allowed only on multiples of 15. Every other rank is always
        /// allowed.
        /// </summary>
        public static bool IsEnemyRankAllowedOnDay(EnemyRank enemyRank, int absoluteDay)
        {
            int safeDay = Mathf.Max(1, absoluteDay);
            return enemyRank switch
            {
                EnemyRank.Elite => safeDay % 5 == 0,
                EnemyRank.Boss => safeDay % 15 == 0,
                _ => true,
            };
        }

        public float GetStatMultiplier(int absoluteDay) => 1f;

        /// <summary>
        /// Returns 1 within the campaign or when endless scaling is off. Otherwise it passes the
        /// count of days past the end: day 33 with TotalDays 30 passes 3.
        /// </summary>
        public float GetEnemyHealthMultiplier(int absoluteDay)
        {
            if (absoluteDay <= TotalDays || !AllowEndlessMode || !EndlessDifficulty.Enabled)
                return 1f;
            return EndlessDifficulty.GetEnemyHealthMultiplier(absoluteDay - TotalDays);
        }

        public float GetEnemyLootMultiplier(int absoluteDay)
        {
            if (absoluteDay <= TotalDays || !AllowEndlessMode || !EndlessDifficulty.Enabled)
                return 1f;
            return EndlessDifficulty.GetEnemyLootMultiplier(absoluteDay - TotalDays);
        }

        /// <summary>
        /// The authored reward comes from GetDay, so it carries forward from the latest earlier
        /// entry. Past the campaign it grows linearly: base 20, TotalDays 30, growth 1 gives day 35
        /// a reward of 25.
        /// </summary>
        public int GetNightReward(int absoluteDay)
        {
            CampaignDayDefinition day = GetDay(absoluteDay);
            int value = day != null ? day.NightRewardCoins : 0;
            if (absoluteDay <= TotalDays)
                return value;
            return value + (absoluteDay - TotalDays) * EndlessRewardGrowthPerDay;
        }

        /// <summary>
        /// Unlike GetDay, only an exact Day match counts, so authored payments never carry forward.
        /// With no match and includeEndless set, the endless cycle decides, which returns 0 on days
        /// that are not due.
        /// </summary>
        public int GetLoanPayment(int completedNightDay, bool includeEndless)
        {
            int safeDay = Mathf.Max(1, completedNightDay);
            for (int i = 0; i < days.Count; i++)
            {
                CampaignDayDefinition day = days[i];
                if (day != null && day.Day == safeDay)
                    return day.LoanPayment;
            }

            if (!includeEndless)
                return 0;

            return EndlessRepayment.TryGetPayment(TotalDays, safeDay, out _, out int amount)
                ? amount
                : 0;
        }

        /// <summary>
        /// Uses only the endless cycle and ignores authored days. cycleIndex and amount are 0 when
        /// the day is not due.
        /// </summary>
        public bool TryGetEndlessLoanPayment(int completedNightDay, out int cycleIndex, out int amount)
        {
            return EndlessRepayment.TryGetPayment(
                TotalDays,
                Mathf.Max(1, completedNightDay),
                out cycleIndex,
                out amount
            );
        }

        /// <summary>
        /// The first copy of the requested type wins. A null list or a missing type yields a
        /// freshly built default copy.
        /// </summary>
        public RunSettlementCopy GetSettlementCopy(RunSettlementType type)
        {
            if (settlementCopies != null)
            {
                for (int i = 0; i < settlementCopies.Count; i++)
                {
                    RunSettlementCopy copy = settlementCopies[i];
                    if (copy != null && copy.Type == type)
                        return copy;
                }
            }

            return CreateDefaultSettlementCopy(type);
        }

        /// <summary>
        /// Stops at the first problem and describes it in error. It checks that every initial item
        /// entry has an item, that no day is null, that Day numbers are unique, and that each day
        /// has a wave. On success error is empty.
        /// </summary>
        public bool Validate(out string error)
        {
            if (initialItems != null)
            {
                for (int i = 0; i < initialItems.Count; i++)
                {
                    CampaignInitialItem entry = initialItems[i];
                    if (entry == null || entry.Item == null)
                    {
                        error = $"Campaign initial item entry {i} has no item.";
                        return false;
                    }
                }
            }

            var seenDays = new HashSet<int>();
            for (int i = 0; i < days.Count; i++)
            {
                CampaignDayDefinition day = days[i];
                if (day == null)
                {
                    error = $"Campaign day entry {i} is empty.";
                    return false;
                }
                if (!seenDays.Add(day.Day))
                {
                    error = $"Duplicate campaign day: {day.Day}.";
                    return false;
                }
                if (day.Wave == null)
                {
                    error = $"Day {day.Day} has no night wave.";
                    return false;
                }
            }

            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Changing TotalDays or AllowEndlessMode changes which days are synthesized and how far
        /// past the end they are. The cache is therefore cleared.
        /// </summary>
        public void Configure(int runDays, bool endlessAllowed, float endlessGrowth, int endlessRewardGrowth)
        {
            if (string.IsNullOrWhiteSpace(displayName))
                displayName = name;
            totalDays = Mathf.Max(1, runDays);
            allowEndlessMode = endlessAllowed;
            endlessStatGrowthPerDay = 0f;
            endlessRewardGrowthPerDay = Mathf.Max(0, endlessRewardGrowth);
            ClearEndlessEncounterCache();
        }

        /// <summary>
        /// Cached endless waves were scaled with the old settings, so they are destroyed and
        /// rebuilt on the next query.
        /// </summary>
        public void ConfigureEndlessDifficulty(
            bool enabled,
            float enemyCountGrowthPerDay,
            float spawnDensityGrowthPerDay,
            int maximumEnemyCount = 0
        )
        {
            EndlessDifficulty.Configure(
                enabled,
                enemyCountGrowthPerDay,
                spawnDensityGrowthPerDay,
                maximumEnemyCount
            );
            ClearEndlessEncounterCache();
        }

        public void ConfigureDayNightDurations(float daySeconds, float nightSeconds)
        {
            dayDurationSeconds = Mathf.Max(1f, daySeconds);
            nightDurationSeconds = Mathf.Max(1f, nightSeconds);
        }

        public void ConfigureEndlessRepayment(
            bool enabled,
            int cycleDays,
            AnimationCurve targetByCycle,
            int postCurveGrowthPerCycle = 160
        )
        {
            EndlessRepayment.Configure(enabled, cycleDays, targetByCycle, postCurveGrowthPerCycle);
        }

        public void ConfigureDayNightSchedule(float dawnHour, float duskHour)
        {
            dayStartHour = Mathf.Repeat(dawnHour, 24f);
            nightStartHour = Mathf.Repeat(duskHour, 24f);
        }

        /// <summary>
        /// Copies the input before days.Clear(), so passing this asset's own Days list, or a lazy
        /// query over it, still yields its entries. The result is sorted by Day with nulls last,
        /// the same rule as OnValidate.
        /// </summary>
        public void ReplaceDays(IEnumerable<CampaignDayDefinition> definitions)
        {
            ClearEndlessEncounterCache();
            if (definitions != null) definitions = new List<CampaignDayDefinition>(definitions);
            days.Clear();
            if (definitions != null)
                days.AddRange(definitions);
            days.Sort((left, right) =>
            {
                if (left == null) return 1;
                if (right == null) return -1;
                return left.Day.CompareTo(right.Day);
            });
        }

        /// <summary>
        /// A null input leaves an empty list. Each entry's quantity is clamped to at least 1.
        /// </summary>
        public void ReplaceInitialItems(IEnumerable<CampaignInitialItem> items)
        {
            initialItems = items != null
                ? new List<CampaignInitialItem>(items)
                : new List<CampaignInitialItem>();
            for (int i = 0; i < initialItems.Count; i++)
                initialItems[i]?.Normalize();
        }

        public void ConfigureInitialTreasureChestContent(TreasureChestContentDefinition content)
        {
            initialTreasureChestContent = content;
        }

        public void ReplaceSettlementCopies(IEnumerable<RunSettlementCopy> copies)
        {
            settlementCopies = copies != null
                ? new List<RunSettlementCopy>(copies)
                : new List<RunSettlementCopy>();
        }

        /// <summary>
        /// Unity editor hook. It writes the getters' ranges back into the fields, recreates null
        /// nested settings and normalizes them, the generation and repayment ones against
        /// totalDays. It also re-sorts days so index order matches Day order.
        /// </summary>
        private void OnValidate()
        {
            campaignId = campaignId?.Trim() ?? string.Empty;
            displayName = displayName?.Trim() ?? string.Empty;
            nightWaveDisplayNameFormat = string.IsNullOrWhiteSpace(nightWaveDisplayNameFormat)
                ? "第{day}天夜袭"
                : nightWaveDisplayNameFormat.Trim();
            nightWaveStartAnnouncement ??= new EventAnnouncementSettings("怪物要来了");
            totalDays = Mathf.Max(1, totalDays);
            endlessStatGrowthPerDay = 0f;
            endlessRewardGrowthPerDay = Mathf.Max(0, endlessRewardGrowthPerDay);
            endlessDifficulty ??= new CampaignEndlessDifficultySettings();
            endlessDifficulty.Normalize();
            endlessRepayment ??= new CampaignEndlessRepaymentSettings();
            endlessRepayment.Normalize();
            initialItems ??= new List<CampaignInitialItem>();
            for (int i = 0; i < initialItems.Count; i++)
                initialItems[i]?.Normalize();
            dayStartHour = Mathf.Repeat(dayStartHour, 24f);
            nightStartHour = Mathf.Repeat(nightStartHour, 24f);
            dayDurationSeconds = Mathf.Max(1f, dayDurationSeconds);
            nightDurationSeconds = Mathf.Max(1f, nightDurationSeconds);
            settlementCopies ??= CreateDefaultSettlementCopies();
            difficultyGeneration ??= new CampaignDifficultyGenerationSettings();
            difficultyGeneration.Normalize(totalDays);
            repaymentPressure ??= new CampaignRepaymentPressureSettings();
            repaymentPressure.Normalize(totalDays);
            days.Sort((left, right) =>
            {
                if (left == null) return 1;
                if (right == null) return -1;
                return left.Day.CompareTo(right.Day);
            });
        }

        /// <summary>
        /// Releases the runtime waves when the asset is disabled, so they do not outlive it.
        /// </summary>
        private void OnDisable()
        {
            ClearEndlessEncounterCache();
        }

        /// <summary>
        /// Destroy is used during play. Edit mode does not allow it, so DestroyImmediate is used
        /// there instead.
        /// </summary>
        private void ClearEndlessEncounterCache()
        {
            if (endlessEncounterCache == null)
                return;

            foreach (CampaignDayDefinition definition in endlessEncounterCache.Values)
            {
                NightWaveDefinition wave = definition?.Wave;
                if (wave == null)
                    continue;
                if (Application.isPlaying)
                    Destroy(wave);
                else
                    DestroyImmediate(wave);
            }
            endlessEncounterCache.Clear();
        }

        private string GetDayNightScheduleSummary()
        {
            return "白天 " + FormatHour(DayStartHour) +
                   " - " + FormatHour(NightStartHour) +
                   "    夜晚 " + FormatHour(NightStartHour) +
                   " - 次日 " + FormatHour(DayStartHour);
        }

        /// <summary>
        /// Minutes are rounded, and a rounded 60 carries into the hour: 6.5 gives 06:30 and 23.999
        /// gives 00:00.
        /// </summary>
        private static string FormatHour(float hour)
        {
            float wrapped = Mathf.Repeat(hour, 24f);
            int hours = Mathf.FloorToInt(wrapped);
            int minutes = Mathf.RoundToInt((wrapped - hours) * 60f);
            if (minutes >= 60)
            {
                minutes = 0;
                hours = (hours + 1) % 24;
            }

            return $"{hours:00}:{minutes:00}";
        }

        /// <summary>
        /// Holds one copy for each of the four settlement types that have distinct text below.
        /// </summary>
        private static List<RunSettlementCopy> CreateDefaultSettlementCopies()
        {
            return new List<RunSettlementCopy>
            {
                CreateDefaultSettlementCopy(RunSettlementType.Victory),
                CreateDefaultSettlementCopy(RunSettlementType.HomeDestroyed),
                CreateDefaultSettlementCopy(RunSettlementType.LoanDefault),
                CreateDefaultSettlementCopy(RunSettlementType.GenericFailure)
            };
        }

        /// <summary>
        /// The body text keeps its {day}, {required} and {available} placeholders as written,
        /// because nothing in this class substitutes them.
        /// </summary>
        private static RunSettlementCopy CreateDefaultSettlementCopy(RunSettlementType type)
        {
            switch (type)
            {
                case RunSettlementType.Victory:
                    return new RunSettlementCopy(type, "守住了家园", "你完成了第 {day} 天，成功守住了家园。");
                case RunSettlementType.HomeDestroyed:
                    return new RunSettlementCopy(type, "家园被摧毁", "家园在第 {day} 天被摧毁，本次守夜失败。");
                case RunSettlementType.LoanDefault:
                    return new RunSettlementCopy(
                        type,
                        "未能按期还款",
                        "第 {day} 天需偿还 {required} 金币，结算时仅有 {available} 金币。"
                    );
                default:
                    return new RunSettlementCopy(type, "本局结束", "本局在第 {day} 天结束。");
            }
        }
    }
}
