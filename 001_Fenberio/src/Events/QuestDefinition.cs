/*
 * Holds a quest's settings as an editable asset: its objective, deadline, coin threshold, rewards
 * and HUD text templates. It also rolls rewards and fills in text templates. QuestProgress is the
 * per-player record that points at one definition and stores state, progress, accepted and
 * deadline days, and a reward rolled once. It reads the definition whenever it needs a threshold,
 * a reward roll or a reward preview. Call SetDeadline before RollRewardIfNeeded, because the
 * day-scaled coin reward uses the accepted day. Call MarkDamaged during a day and
 * AdvanceDailyObjective once at the day's end, since the latter clears the daily damage flags.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Fenberio.Combat;
using Fenberio.Economy;
using Fenberio.Inventory;
using UnityEngine;
using UnityEngine.Serialization;

namespace Fenberio.Events
{
    /// <summary>任务配置：说明目标、期限与奖励。</summary>
    [CreateAssetMenu(fileName = "Quest", menuName = "Fenberio/事件/任务配置")]
    public sealed class QuestDefinition : ScriptableObject
    {
        /// <summary>
        /// Falls back to "quest" here and in InitializeNew when no usable id is given.
        /// </summary>
        [SerializeField, Tooltip("任务的唯一标识，供存档、GM 和事件系统引用。")]
        private string questId = "quest";
        [SerializeField, Tooltip("任务列表中显示的名称。")] private string displayName = "Quest";
        [SerializeField, TextArea, Tooltip("向玩家说明任务目标与背景的文本。")]
        private string description;
        /// <summary>
        /// Placeholders in this template are resolved by FormatProgressDescription; when it is
        /// blank the plain description is used as the template instead.
        /// </summary>
        [SerializeField, TextArea(2, 4), Tooltip("HUD 任务进度使用的描述模板；留空时使用普通任务描述。")]
        private string progressDescription;
        [SerializeField, Tooltip("选择任务的进度计算方式。")] private QuestObjectiveType objectiveType;
        /// <summary>
        /// Only feeds DeadlineDays, clamped to at least 1, and the {duration} placeholder; the
        /// absolute deadline a player faces is whatever is passed to QuestProgress.SetDeadline.
        /// </summary>
        [SerializeField, Min(1), Tooltip("接取当天计为第 1 天；超过期限当天仍未完成时任务失败。")]
        private int deadlineDays = 3;
        [SerializeField, Tooltip("收集类任务要求获得的物品。")] private ItemDefinition targetItem;
        [SerializeField, Tooltip("击败类任务要求消灭的怪物；留空表示任意怪物。")]
        private EnemyDefinition targetEnemy;
        [SerializeField, Min(1), Tooltip("完成任务所需累计的目标数量。")]
        private int requiredAmount = 1;
        /// <summary>
        /// FormerlySerializedAs lets assets saved with the old field name load their value into
        /// this coefficient.
        /// </summary>
        [FormerlySerializedAs("requiredCoins")]
        [SerializeField, Min(1), Tooltip("每日实际金币门槛 = 本系数 × 接取任务当天的绝对天数；任务接取后门槛固定，不会随任务跨天继续上涨。")]
        private int requiredCoinCoefficient = 1;
        /// <summary>
        /// Zero selects the random minimum/maximum range in RollRewardCoins; any positive value
        /// bypasses that range entirely.
        /// </summary>
        [SerializeField, Min(0), Tooltip("大于 0 时，金币实际奖励 = 奖励系数 × 接取任务当天的绝对天数，并覆盖下方最少／最多金币随机区间；设为 0 时沿用随机区间。")]
        private int rewardDayCoefficient;
        [SerializeField, Min(0), Tooltip("任务完成时获得金币的下限。")] private int rewardMinimumCoins;
        [SerializeField, Min(0), Tooltip("任务完成时获得金币的上限，不能低于最少金币。")]
        private int rewardMaximumCoins;
        [SerializeField, Tooltip("收集类任务完成时，是否从玩家背包扣除指定物品，或按总数扣除任意种子。")]
        private bool consumeCollectedItems = true;
        [SerializeField, Tooltip("每一项独立判定，可同时奖励多种物品。")]
        private List<LootItemEntry> rewardItems = new List<LootItemEntry>();
        [SerializeField, TextArea(2, 4), Tooltip("任务完成、奖励从告示板爆出时显示的 HUD 提示。留空时使用默认提示。")]
        private string completionFeedback = "任务完成，奖励已送达告示板";
        /// <summary>
        /// Hidden old-format reward table, kept only so MigrateLegacyRewards can copy it into the
        /// current reward fields.
        /// </summary>
        [FormerlySerializedAs("rewards"), SerializeField, HideInInspector]
        private LootTable legacyRewards;

        public string QuestId => questId;
        /// <summary>
        /// Falls back to the asset's own object name when no display name is set.
        /// </summary>
        public string DisplayName => string.IsNullOrWhiteSpace(displayName) ? name : displayName;
        public string Description => description;
        public string ProgressDescription => progressDescription;
        public int DeadlineDays => Mathf.Max(1, deadlineDays);
        public QuestObjectiveType ObjectiveType => objectiveType;
        public bool IsCollectionObjective => objectiveType == QuestObjectiveType.CollectItem
            || objectiveType == QuestObjectiveType.CollectAnySeed;
        public ItemDefinition TargetItem => targetItem;
        public EnemyDefinition TargetEnemy => targetEnemy;
        public int RequiredAmount => Mathf.Max(1, requiredAmount);
        public int RequiredCoinCoefficient => Mathf.Max(1, requiredCoinCoefficient);
        public bool ConsumeCollectedItems => consumeCollectedItems;
        public int RewardDayCoefficient => Mathf.Max(0, rewardDayCoefficient);
        public int RewardMinimumCoins => Mathf.Max(0, rewardMinimumCoins);
        /// <summary>
        /// Clamped to the minimum so the range used by RollRewardCoins is never inverted, even if
        /// serialized data was not validated.
        /// </summary>
        public int RewardMaximumCoins => Mathf.Max(RewardMinimumCoins, rewardMaximumCoins);
        public IReadOnlyList<LootItemEntry> RewardItems => rewardItems;

        /// <summary>任务完成时告示板显示的提示；留空时使用默认文本。</summary>
        public string CompletionFeedback => string.IsNullOrWhiteSpace(completionFeedback)
            ? "任务完成，奖励已送达告示板"
            : completionFeedback.Trim();

        /// <summary>接取任务时生成并锁定本次任务将从告示板爆出的金币数量。</summary>
        /// <param name="acceptedDay">Fenberio 绝对天数；接取当天为第 1 天，次日为第 2 天。</param>
        public int RollRewardCoins(int acceptedDay = 1)
        {
            // Day-scaled path, e.g. coefficient 5 accepted on day 4 gives 20 coins; a day of 0 or
            // below counts as day 1.
            if (RewardDayCoefficient > 0)
            {
                // 这是接取当天锁定的固定奖励；任务持续到第 N 天也不会继续增长。
                long value = (long)RewardDayCoefficient * Mathf.Max(1, acceptedDay);
                // The product is taken in long and capped at int.MaxValue, so a large coefficient
                // times a late day cannot wrap negative.
                return (int)Math.Min(int.MaxValue, value);
            }

            // The integer overload of Random.Range excludes its upper bound, so +1 makes the
            // maximum reachable, e.g. 10 and 15 yield 10 through 15.
            return UnityEngine.Random.Range(RewardMinimumCoins, RewardMaximumCoins + 1);
        }

        public int GetRequiredCoinThreshold(int acceptedDay)
        {
            // Same long-and-cap pattern as the reward, e.g. coefficient 3 accepted on day 5 gives
            // a threshold of 15.
            long value = (long)RequiredCoinCoefficient * Mathf.Max(1, acceptedDay);
            return (int)Math.Min(int.MaxValue, value);
        }

        public string FormatRewardDescription()
        {
            StringBuilder builder = new StringBuilder();
            bool hasReward = false;
            // Preview only: the day-scaled case shows the day-1 value (the coefficient itself)
            // with no randomness, and the range case shows just its minimum.
            int coins = RewardDayCoefficient > 0 ? RollRewardCoins(1) : RewardMinimumCoins;
            if (coins > 0)
            {
                builder.Append(coins);
                hasReward = true;
            }

            if (rewardItems != null)
            {
                for (int i = 0; i < rewardItems.Count; i++)
                {
                    LootItemEntry entry = rewardItems[i];
                    // Entries that can never drop are left out; each listed item shows its minimum
                    // amount, not the range.
                    if (entry == null || entry.Item == null || entry.Chance <= 0f) { continue; }
                    if (hasReward) { builder.Append("；"); }
                    builder.Append(entry.Item.DisplayName).Append('×').Append(entry.MinimumAmount);
                    hasReward = true;
                }
            }

            // "0" stands for no reward at all, matching QuestProgress.FormatRewardValue.
            if (!hasReward) { builder.Append('0'); }
            return builder.ToString();
        }

        public void RollRewardItems(List<LootItemRoll> results)
        {
            if (results == null) { throw new ArgumentNullException(nameof(results)); }
            // The caller's list is cleared first so it can be reused between rolls without
            // leftovers.
            results.Clear();
            if (rewardItems == null) { return; }
            for (int i = 0; i < rewardItems.Count; i++)
            {
                LootItemEntry entry = rewardItems[i];
                // Each entry is an independent draw: it is skipped when Random.value exceeds its
                // chance, so a chance of 1 always passes.
                if (entry == null || entry.Item == null || UnityEngine.Random.value > entry.Chance) { continue; }
                // Amount is drawn inclusively between the entry's minimum and maximum, using the
                // same +1 as the coin roll.
                results.Add(new LootItemRoll(entry.Item,
                    UnityEngine.Random.Range(entry.MinimumAmount, entry.MaximumAmount + 1)));
            }
        }

        /// <summary>提供给告示板任务工厂的奖励配置。</summary>
        public void ConfigureRewards(int minimumCoins, int maximumCoins, IEnumerable<LootItemEntry> items)
        {
            // Applies the same clamps as OnValidate, so a factory cannot store a negative minimum
            // or a maximum below it.
            rewardMinimumCoins = Mathf.Max(0, minimumCoins);
            rewardMaximumCoins = Mathf.Max(rewardMinimumCoins, maximumCoins);
            if (rewardItems == null) { rewardItems = new List<LootItemEntry>(); }
            rewardItems.Clear();
            if (items == null) { return; }
            foreach (LootItemEntry entry in items)
            {
                // Stores new LootItemEntry objects built from each source entry's values rather
                // than the passed instances; null entries are dropped.
                if (entry != null) { rewardItems.Add(new LootItemEntry(entry.Item, entry.Chance, entry.MinimumAmount, entry.MaximumAmount)); }
            }
        }

        /// <summary>
        /// Passing 0 or less switches the quest back to the random coin range.
        /// </summary>
        public void ConfigureRewardDayCoefficient(int coefficient)
        {
            rewardDayCoefficient = Mathf.Max(0, coefficient);
        }

        public bool MigrateLegacyRewards()
        {
            if (legacyRewards == null) { return false; }
            // The && binds tighter than ||, so any positive coin bound or any non-empty item list
            // counts as an explicit reward that must not be overwritten.
            bool hasExplicitReward = RewardMinimumCoins > 0 || RewardMaximumCoins > 0 || rewardItems != null && rewardItems.Count > 0;
            if (!hasExplicitReward) { ConfigureRewards(legacyRewards.MinimumCoins, legacyRewards.MaximumCoins, legacyRewards.Items); }
            // The legacy table is dropped even when its values were not copied; true tells the
            // caller the asset changed.
            legacyRewards = null;
            return true;
        }

        /// <summary>按任务接取当天重新求值 HUD 描述中的带数字金币门槛。</summary>
        public string FormatProgressDescription(int currentProgress, int deadlineDay, int acceptedDay = 1)
        {
            // A blank progress template falls back to the description; if both are empty the
            // result is an empty string.
            string template = string.IsNullOrWhiteSpace(progressDescription) ? description : progressDescription;
            if (string.IsNullOrEmpty(template)) { return string.Empty; }

            int required = RequiredAmount;
            // Clamping keeps the display in range, e.g. required 5 with progress 7 shows current 5
            // and remaining 0.
            int current = Mathf.Clamp(currentProgress, 0, required);
            string deadlineText = Mathf.Max(1, deadlineDay).ToString();
            string requiredText = required.ToString();
            string currentText = current.ToString();
            string remainingText = Mathf.Max(0, required - current).ToString();
            string targetText = ResolveTargetDisplayName();
            // The threshold is computed from the accepted day, so it matches what
            // AdvanceDailyObjective compares against.
            string coinThresholdText = GetRequiredCoinThreshold(acceptedDay).ToString();

            // Named placeholders are replaced before the legacy pass; {days} deliberately reuses
            // the required amount, and {coins} and {coinThreshold} give the same value.
            string formatted = template
                .Replace("{deadline}", deadlineText)
                .Replace("{required}", requiredText)
                .Replace("{current}", currentText)
                .Replace("{remaining}", remainingText)
                .Replace("{target}", targetText)
                .Replace("{quest}", DisplayName)
                .Replace("{duration}", DeadlineDays.ToString())
                .Replace("{days}", requiredText)
                .Replace("{coins}", coinThresholdText)
                .Replace("{coinThreshold}", coinThresholdText);

            // 向后兼容早期编辑器中常用的无名 {} 占位符。它们按
            // “期限 → 完成需求 → 当前进度 → 剩余 → 目标 → 任务名”的旧约定
            // 依次替换；优先使用更明确的命名占位符。
            string[] legacyValues =
            {
                deadlineText,
                requiredText,
                currentText,
                remainingText,
                targetText,
                DisplayName
            };
            // Fills at most six "{}" slots in order, e.g. "{} days, collect {}" becomes deadline
            // then required amount; any seventh "{}" stays as written.
            for (int i = 0; i < legacyValues.Length; i++)
            {
                int placeholder = formatted.IndexOf("{}", StringComparison.Ordinal);
                if (placeholder < 0) { break; }
                // Remove then Insert at the same index replaces only the first remaining "{}" on
                // each pass.
                formatted = formatted.Remove(placeholder, 2).Insert(placeholder, legacyValues[i]);
            }
            return formatted;
        }

        private string ResolveTargetDisplayName()
        {
            // Checked first because this objective has no single target item to name.
            if (objectiveType == QuestObjectiveType.CollectAnySeed) { return "任意种子"; }
            // The item is checked before the enemy, so when both are set the item name wins
            // whatever the objective type.
            if (targetItem != null && !string.IsNullOrWhiteSpace(targetItem.DisplayName)) { return targetItem.DisplayName; }
            if (targetEnemy != null && !string.IsNullOrWhiteSpace(targetEnemy.DisplayName)) { return targetEnemy.DisplayName; }
            // Generic labels used when no target is set or the target has no display name.
            switch (objectiveType)
            {
                case QuestObjectiveType.SurviveNight: return "夜晚";
                case QuestObjectiveType.HomeUndamagedDays: return "家园";
                case QuestObjectiveType.PlayerUndamagedDays: return "玩家";
                case QuestObjectiveType.HoldCoinsConsecutiveDays: return "金币";
                case QuestObjectiveType.PlayerDefeatEnemy: return "怪物";
                case QuestObjectiveType.HarvestPlant: return "植物";
                default: return "目标";
            }
        }
        private bool IsEnemyObjective => objectiveType == QuestObjectiveType.DefeatEnemy ||
            objectiveType == QuestObjectiveType.PlayerDefeatEnemy;

        /// <summary>
        /// Both values are trimmed; a blank name falls back to the already-resolved id.
        /// </summary>
        public void InitializeNew(string id, string questName)
        {
            questId = string.IsNullOrWhiteSpace(id) ? "quest" : id.Trim();
            displayName = string.IsNullOrWhiteSpace(questName) ? questId : questName.Trim();
        }

        /// <summary>
        /// A null progress template or reward table keeps the existing value, but the item, enemy
        /// and consume flag are always overwritten, so omitted arguments clear them to their
        /// defaults. The deadline and reward day coefficient are not touched.
        /// </summary>
        public void Configure(string details, QuestObjectiveType type, int amount, LootTable rewardTable,
            ItemDefinition item = null, EnemyDefinition enemy = null, bool consumeItems = true,
            string progressTemplate = null, int coinThresholdCoefficient = 1)
        {
            description = details ?? string.Empty;
            if (progressTemplate != null) { progressDescription = progressTemplate; }
            objectiveType = type;
            requiredAmount = Mathf.Max(1, amount);
            if (rewardTable != null) { ConfigureRewards(rewardTable.MinimumCoins, rewardTable.MaximumCoins, rewardTable.Items); }
            targetItem = item;
            targetEnemy = enemy;
            consumeCollectedItems = consumeItems;
            requiredCoinCoefficient = Mathf.Max(1, coinThresholdCoefficient);
        }

        /// <summary>
        /// Runs in the editor when values change and keeps the serialized fields inside the same
        /// ranges the accessors enforce.
        /// </summary>
        private void OnValidate()
        {
            requiredCoinCoefficient = Mathf.Max(1, requiredCoinCoefficient);
            rewardDayCoefficient = Mathf.Max(0, rewardDayCoefficient);
            rewardMinimumCoins = Mathf.Max(0, rewardMinimumCoins);
            rewardMaximumCoins = Mathf.Max(rewardMinimumCoins, rewardMaximumCoins);
            if (rewardItems == null) { rewardItems = new List<LootItemEntry>(); }
        }
    }

    /// <summary>
    /// Serializable record of one item reward already rolled for a player; negative amounts are
    /// stored as 0.
    /// </summary>
    [Serializable]
    public sealed class QuestRewardItemRoll
    {
        [SerializeField] private ItemDefinition item;
        [SerializeField] private int amount;
        public ItemDefinition Item => item;
        public int Amount => Mathf.Max(0, amount);
        public QuestRewardItemRoll(ItemDefinition rewardItem, int rewardAmount)
        {
            item = rewardItem;
            amount = Mathf.Max(0, rewardAmount);
        }
    }

    /// <summary>玩家已接取／已完成任务的独立进度快照。</summary>
    [Serializable]
    public sealed class QuestProgress
    {
        [SerializeField] private QuestDefinition definition;
        [SerializeField] private QuestState state;
        [SerializeField] private int progress;
        [SerializeField] private int acceptedDay;
        [SerializeField] private int deadlineDay;
        /// <summary>
        /// Set once a reward is rolled or restored; RollRewardIfNeeded then returns early, so a
        /// reward is never rolled twice.
        /// </summary>
        [SerializeField] private bool rewardRolled;
        [SerializeField] private int rewardCoins;
        [SerializeField] private List<QuestRewardItemRoll> rewardItems = new List<QuestRewardItemRoll>();

        // 这些跟踪值只在某个 day 中有效，属于临时状态，不写入存档。
        [NonSerialized] private bool homeDamagedThisDay;
        [NonSerialized] private bool playerDamagedThisDay;

        public QuestDefinition Definition => definition;
        public QuestState State => state;
        public int Progress => progress;
        public int AcceptedDay => acceptedDay;
        public int DeadlineDay => deadlineDay;
        /// <summary>
        /// Reads 0 when the definition is missing, so any coin amount meets it.
        /// </summary>
        public int RequiredCoinThreshold => definition == null ? 0 : definition.GetRequiredCoinThreshold(AcceptedDay);
        public bool RewardRolled => rewardRolled;
        public int RewardCoins => Mathf.Max(0, rewardCoins);
        public IReadOnlyList<QuestRewardItemRoll> RewardItems => rewardItems;

        /// <summary>
        /// A new record starts Available with days at 0 until SetDeadline is called.
        /// </summary>
        public QuestProgress(QuestDefinition quest)
        {
            definition = quest;
            state = QuestState.Available;
        }

        public void SetState(QuestState value) { state = value; }
        public void SetProgress(int value) { progress = Mathf.Max(0, value); }
        /// <summary>
        /// Accepted day becomes at least 1 and the deadline at least the accepted day, e.g. (0, -2)
        /// stores 1 and 1, while (3, 5) stores 3 and 5.
        /// </summary>
        public void SetDeadline(int acceptedAbsoluteDay, int deadlineAbsoluteDay)
        {
            acceptedDay = Mathf.Max(1, acceptedAbsoluteDay);
            deadlineDay = Mathf.Max(acceptedDay, deadlineAbsoluteDay);
        }

        public bool RecordAcquiredItem(ItemDefinition item, int amount)
        {
            // Only active collection quests count items; zero or negative amounts are ignored, and
            // false reports that nothing was recorded.
            if (state != QuestState.Active || definition == null || item == null || amount <= 0 || !definition.IsCollectionObjective)
            {
                return false;
            }

            // The seed objective matches any item whose kind is Seed; other collection objectives
            // match the exact target item reference.
            bool matches = definition.ObjectiveType == QuestObjectiveType.CollectAnySeed
                ? item.Kind == ItemKind.Seed
                : item == definition.TargetItem;
            if (!matches) { return false; }
            // Progress is not capped at the required amount here; only the formatted text clamps
            // it.
            SetProgress(progress + amount);
            return true;
        }

        /// <summary>接取／重复任务时记录金币与物品奖励的唯一一次结算结果。</summary>
        public void RollRewardIfNeeded()
        {
            if (rewardRolled || definition == null) { return; }
            // The flag is set before rolling, so a later call on the same record returns
            // immediately.
            rewardRolled = true;
            // Uses AcceptedDay, so a roll made before SetDeadline scales day-based coins as day 1.
            rewardCoins = definition.RollRewardCoins(AcceptedDay);
            if (rewardItems == null) { rewardItems = new List<QuestRewardItemRoll>(); }
            rewardItems.Clear();
            List<LootItemRoll> results = new List<LootItemRoll>();
            definition.RollRewardItems(results);
            for (int i = 0; i < results.Count; i++)
            {
                LootItemRoll roll = results[i];
                // Rolled items with no item or no amount are not kept.
                if (roll.Item == null || roll.Amount <= 0) { continue; }
                rewardItems.Add(new QuestRewardItemRoll(roll.Item, roll.Amount));
            }
        }

        /// <summary>
        /// Loads a stored result and marks it rolled so no new roll replaces it; null and empty
        /// entries are dropped.
        /// </summary>
        public void RestoreRolledReward(int coins, IEnumerable<QuestRewardItemRoll> items)
        {
            rewardRolled = true;
            rewardCoins = Mathf.Max(0, coins);
            if (rewardItems == null) { rewardItems = new List<QuestRewardItemRoll>(); }
            else { rewardItems.Clear(); }
            if (items == null) { return; }
            foreach (QuestRewardItemRoll roll in items)
            {
                if (roll?.Item != null && roll.Amount > 0) { rewardItems.Add(new QuestRewardItemRoll(roll.Item, roll.Amount)); }
            }
        }

        public string FormatRewardValue()
        {
            // Before the roll it shows the definition's preview; afterwards it shows the locked
            // values.
            if (!rewardRolled) { return definition == null ? "0" : definition.FormatRewardDescription(); }
            StringBuilder builder = new StringBuilder();
            if (RewardCoins > 0) { builder.Append(RewardCoins); }
            if (rewardItems != null)
            {
                for (int i = 0; i < rewardItems.Count; i++)
                {
                    QuestRewardItemRoll roll = rewardItems[i];
                    if (roll == null || roll.Item == null || roll.Amount <= 0) { continue; }
                    if (builder.Length > 0) { builder.Append("；"); }
                    builder.Append(roll.Item.DisplayName).Append('×').Append(roll.Amount);
                }
            }
            return builder.Length > 0 ? builder.ToString() : "0";
        }

        public void ResetDailyTracking()
        {
            homeDamagedThisDay = false;
            playerDamagedThisDay = false;
        }

        /// <summary>
        /// Clears the roll, days and progress and returns the record to Available, so the next
        /// acceptance needs SetDeadline and a fresh roll.
        /// </summary>
        public void ResetForRepeat()
        {
            state = QuestState.Available;
            progress = 0;
            acceptedDay = 0;
            deadlineDay = 0;
            rewardRolled = false;
            rewardCoins = 0;
            if (rewardItems == null) { rewardItems = new List<QuestRewardItemRoll>(); }
            else { rewardItems.Clear(); }
            ResetDailyTracking();
        }

        /// <summary>
        /// Factions other than Home and Player are ignored.
        /// </summary>
        public void MarkDamaged(CombatFaction faction)
        {
            if (faction == CombatFaction.Home) { homeDamagedThisDay = true; }
            else if (faction == CombatFaction.Player) { playerDamagedThisDay = true; }
        }

        /// <param name="currentCoins">与按任务接取当天计算的金币门槛比较。</param>
        public bool AdvanceDailyObjective(int currentCoins)
        {
            if (definition == null) { return false; }
            int originalProgress = progress;
            switch (definition.ObjectiveType)
            {
                case QuestObjectiveType.HomeUndamagedDays:
                    if (!homeDamagedThisDay) { SetProgress(progress + 1); }
                    break;
                case QuestObjectiveType.PlayerUndamagedDays:
                    if (!playerDamagedThisDay) { SetProgress(progress + 1); }
                    break;
                case QuestObjectiveType.HoldCoinsConsecutiveDays:
                    // With a threshold of 15, holding 20 coins adds 1 and holding 10 resets the
                    // streak to 0.
                    SetProgress(currentCoins >= RequiredCoinThreshold ? progress + 1 : 0);
                    break;
            }
            // Flags are cleared on every call, so damage marked before this call only affects the
            // day just ended.
            ResetDailyTracking();
            return progress != originalProgress;
        }
    }
}
