/*
 * Holds the designer-authored settings of one world event as a ScriptableObject asset and exposes
 * them through read-only properties that clamp or repair the raw serialized values on each read.
 * The Configure methods let code fill the same fields with bounds that mostly match what
 * OnValidate enforces for inspector edits, so readers get in-range values however they were
 * written. Beyond plain data it answers three questions for callers: whether two events exclude
 * each other, whether the event may appear on a given absolute day, and whether an NPC event may
 * be present at day or night.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Fenberio.Events
{
    /// <summary>
    /// 世界事件的策划配置。事件逻辑可以独立演进，日历只保存这些定义的引用。
    /// </summary>
    [CreateAssetMenu(fileName = "WorldEvent", menuName = "Fenberio/事件/世界事件配置")]
    public sealed class WorldEventDefinition : ScriptableObject
    {
        [SerializeField]
        [Tooltip("事件的唯一标识，供日历、GM 和运行时系统引用。")]
        private string eventId = "event";

        [SerializeField]
        [Tooltip("日历和状态 UI 中显示的事件名称。")]
        private string displayName = "World Event";

        [SerializeField]
        [Tooltip("用于归类天气、商人、任务、宝箱等事件。")]
        private WorldEventCategory category = WorldEventCategory.World;

        [SerializeField]
        [Tooltip("向玩家或策划说明该事件具体内容。")]
        [TextArea]
        private string description;

        [SerializeField]
        [Tooltip("该事件在 GM 日历和日期提示中使用的标识颜色。")]
        private Color calendarColor = new Color(0.35f, 0.7f, 1f, 1f);

        [SerializeField]
        [Tooltip("该事件的通用图标；用于小日历、事件指示器，以及任务事件对应的 HUD 任务进度。")]
        private Sprite calendarIcon;

        [SerializeField]
        [Tooltip("启用后不依赖日程与刷新判定，开局即激活并持续存在；常驻事件不会显示在五日历或 GM 日历中，但仍会进入事件图鉴。")]
        private bool persistentEvent;

        [SerializeField]
        [Tooltip("事件只能在第 N 天结束后出现。0 表示不限制，从第 1 天即可出现；例如填 5 时从第 6 天开始出现。")]
        private int availableAfterDay;

        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("日程允许该事件出现的每一天都会进行一次稳定判定。0 表示不会自然刷新，1 表示必定刷新。")]
        private float refreshProbability = 1f;

        [SerializeField]
        [Tooltip("距离上次成功刷新达到该游戏天数后，下一次符合日程的判定必定成功。0 表示不启用保底；仍会遵守最多连续刷新天数。")]
        private int guaranteedRefreshDays;

        [SerializeField]
        [Tooltip("事件最多可连续出现多少天；达到上限后至少间隔一天再重新参与刷新。0 表示不限制。")]
        private int maximumConsecutiveRefreshDays;

        /// <summary>
        /// Entries may be listed on one side only; IsMutuallyExclusiveWith checks both events'
        /// lists.
        /// </summary>
        [SerializeField]
        [Tooltip("这些事件不能与当前事件在同一天同时出现。只配置任意一侧也会按双向互斥处理；若同一天均通过刷新判定，则日程中靠前的事件优先。")]
        private List<WorldEventDefinition> mutuallyExclusiveEvents = new List<WorldEventDefinition>();

        [SerializeField]
        [Tooltip("宝箱事件生成实例时使用的奖励配置。留空时兼容使用宝箱 Prefab 自身的旧奖励组。")]
        private TreasureChestContentDefinition treasureChestContent;

        [SerializeField]
        [Tooltip("河神和祈愿井从这里按权重抽取回礼；掉落位置与飞出表现仍由实体 Prefab 配置。")]
        private RandomItemRewardTable randomItemRewards = new RandomItemRewardTable();

        /// <summary>
        /// Base and maximum chances are held to 0..1 by the Range attribute, the getters and
        /// OnValidate, while the per-value rate below is only floored at 0.
        /// </summary>
        [SerializeField]
        [Range(0f, 1f)]
        private float wishingWellBaseRewardChance = 0.05f;

        [SerializeField]
        [Tooltip("累计每投入 1 点物品基础价值增加的成功概率。")]
        private float wishingWellRewardChancePerValue = 0.01f;

        [SerializeField]
        [Range(0f, 1f)]
        private float wishingWellMaximumRewardChance = 0.9f;

        [SerializeField]
        [Tooltip("成功爆出奖励后清零累计价值；关闭后概率只会越来越高。")]
        private bool wishingWellResetAccumulatedValueAfterReward = true;

        [SerializeField]
        [Tooltip("进入局内时预先生成并隐藏；事件开始时显示，事件结束时再次隐藏。可用于雨天、沙尘等持续表现。")]
        private GameObject effectPrefab;

        [SerializeField]
        [Tooltip("仅商人和访客事件生效。白天只在白天出现，晚上只在夜晚出现，全天不会随昼夜退场。旧资产默认白天。")]
        private NpcAppearancePeriod npcAppearancePeriod;

        [SerializeField]
        [Tooltip("事件生成的 NPC 在玩家靠近时显示的世界气泡文字；留空则不创建气泡。")]
        [TextArea(2, 5)]
        private string npcSpeechBubbleText;
        [SerializeField]
        [Tooltip("玩家进入该世界半径后显示 NPC 气泡。")]
        private float npcSpeechBubbleRadius = 2.4f;

        [SerializeField]
        [Tooltip("气泡相对 NPC 根节点的世界空间局部偏移。")]
        private Vector3 npcSpeechBubbleOffset = new Vector3(0f, 1.5f, 0f);
        [SerializeField]
        [Tooltip("该事件开始生效时播放的 HUD 提示；文字留空时使用显示名称。")]
        private UI.EventAnnouncementSettings startAnnouncement = new UI.EventAnnouncementSettings();


        public string EventId => eventId;
        /// <summary>
        /// Falls back to the asset's own object name when the stored display name is blank, unlike
        /// Configure, which falls back to the id.
        /// </summary>
        public string DisplayName => string.IsNullOrWhiteSpace(displayName) ? name : displayName;
        public WorldEventCategory Category => category;
        public string Description => description;
        public Color CalendarColor => calendarColor;
        /// <summary>
        /// EventIcon and CalendarIcon both return the same sprite field.
        /// </summary>
        public Sprite EventIcon => calendarIcon;
        public Sprite CalendarIcon => calendarIcon;
        public bool IsPersistentEvent => persistentEvent;
        /// <summary>
        /// These getters clamp the raw field, so a negative stored value reads as 0 (no limit) and
        /// the probability always reads within 0..1.
        /// </summary>
        public int AvailableAfterDay => Mathf.Max(0, availableAfterDay);
        public float RefreshProbability => Mathf.Clamp01(refreshProbability);
        public int GuaranteedRefreshDays => Mathf.Max(0, guaranteedRefreshDays);
        public int MaximumConsecutiveRefreshDays => Mathf.Max(0, maximumConsecutiveRefreshDays);
        /// <summary>
        /// Lazily replaces a null list with an empty one, so callers never receive null.
        /// </summary>
        public IReadOnlyList<WorldEventDefinition> MutuallyExclusiveEvents
            => mutuallyExclusiveEvents ?? (mutuallyExclusiveEvents = new List<WorldEventDefinition>());
        public TreasureChestContentDefinition TreasureChestContent => treasureChestContent;
        public RandomItemRewardTable RandomItemRewards => randomItemRewards ?? (randomItemRewards = new RandomItemRewardTable());
        public float WishingWellBaseRewardChance => Mathf.Clamp01(wishingWellBaseRewardChance);
        public float WishingWellRewardChancePerValue => Mathf.Max(0f, wishingWellRewardChancePerValue);
        public float WishingWellMaximumRewardChance => Mathf.Clamp01(wishingWellMaximumRewardChance);
        public bool WishingWellResetAccumulatedValueAfterReward => wishingWellResetAccumulatedValueAfterReward;
        public GameObject EffectPrefab => effectPrefab;
        /// <summary>
        /// Only the Merchant and Visitor categories count as NPC events; the appearance period is
        /// consulted only for them.
        /// </summary>
        public bool IsNpcEvent => category == WorldEventCategory.Merchant || category == WorldEventCategory.Visitor;
        public NpcAppearancePeriod NpcAppearance => npcAppearancePeriod;
        public string NpcSpeechBubbleText => npcSpeechBubbleText;
        /// <summary>
        /// Floored at 0.1, so a zero or negative stored radius still reads as a positive radius.
        /// </summary>
        public float NpcSpeechBubbleRadius => Mathf.Max(0.1f, npcSpeechBubbleRadius);
        public Vector3 NpcSpeechBubbleOffset => npcSpeechBubbleOffset;
        public UI.EventAnnouncementSettings StartAnnouncement => startAnnouncement;
        private bool IsTreasureEvent => category == WorldEventCategory.Treasure;
        /// <summary>
        /// Both checks match the raw eventId against fixed ids, ignoring case but not spacing or
        /// spelling, so "Wishing_Well" matches while a renamed id does not.
        /// </summary>
        private bool UsesRandomItemRewards => string.Equals(eventId, "river_god", StringComparison.OrdinalIgnoreCase) || IsWishingWellEvent;
        private bool IsWishingWellEvent => string.Equals(eventId, "wishing_well", StringComparison.OrdinalIgnoreCase);

        public void Configure(string id, string eventName, WorldEventCategory eventCategory, string eventDescription = "")
        {
            // A blank id becomes "event", and a blank name then falls back to the
            // already-normalized id: Configure("  storm ", "") yields id "storm" and display name
            // "storm".
            eventId = string.IsNullOrWhiteSpace(id) ? "event" : id.Trim();
            displayName = string.IsNullOrWhiteSpace(eventName) ? eventId : eventName.Trim();
            category = eventCategory;
            description = eventDescription ?? string.Empty;
            // Repairs a null announcement, since StartAnnouncement returns the field without a
            // null guard.
            if (startAnnouncement == null)
            {
                startAnnouncement = new UI.EventAnnouncementSettings();
            }
        }

        public void ConfigureNpcSpeechBubble(string content,float radius = 2.4f,Vector3? localOffset = null)
        {
            npcSpeechBubbleText = content ?? string.Empty;
            // Uses the same 0.1 floor as the getter; a null offset restores the field's default of
            // 1.5 units up.
            npcSpeechBubbleRadius = Mathf.Max(0.1f,radius);
            npcSpeechBubbleOffset = localOffset ?? new Vector3(0f,1.5f,0f);
        }

        public void ConfigureNpcAppearance(NpcAppearancePeriod appearancePeriod)
        {
            npcAppearancePeriod = appearancePeriod;
        }

        /// <summary>
        /// Arguments run probability, maximum consecutive days, then guarantee days, which differs
        /// from the field order; swapping the last two exchanges the cap and the guarantee
        /// threshold.
        /// </summary>
        public void ConfigureRefreshRules(float probability, int maximumConsecutiveDays = 0, int guaranteeDays = 0)
        {
            refreshProbability = Mathf.Clamp01(probability);
            maximumConsecutiveRefreshDays = Mathf.Max(0, maximumConsecutiveDays);
            guaranteedRefreshDays = Mathf.Max(0, guaranteeDays);
        }

        public void ConfigureAvailability(int day)
        {
            availableAfterDay = Mathf.Max(0, day);
        }

        public void ConfigureMutuallyExclusiveEvents(IEnumerable<WorldEventDefinition> definitions)
        {
            if (mutuallyExclusiveEvents == null) mutuallyExclusiveEvents = new List<WorldEventDefinition>();
            // The list is cleared before the null check, so passing null removes every existing
            // exclusion.
            mutuallyExclusiveEvents.Clear();
            if (definitions == null) return;
            foreach (var definition in definitions)
            {
                // Skips nulls, self-references and duplicates, the same entries OnValidate strips.
                if (definition != null && definition != this && !mutuallyExclusiveEvents.Contains(definition))
                {
                    mutuallyExclusiveEvents.Add(definition);
                }
            }
        }

        public bool IsMutuallyExclusiveWith(WorldEventDefinition other)
        {
            // An event never excludes itself or null. Because either side's list counts, listing B
            // on A alone makes both A.IsMutuallyExclusiveWith(B) and B.IsMutuallyExclusiveWith(A)
            // true.
            if (other == null || other == this) return false;
            return (mutuallyExclusiveEvents != null && mutuallyExclusiveEvents.Contains(other))
                || (other.mutuallyExclusiveEvents != null && other.mutuallyExclusiveEvents.Contains(this));
        }

        public bool CanAppearOnDay(int absoluteDay)
        {
            // Days below 1 are read as day 1. With AvailableAfterDay 5, day 5 gives 5 > 5, false,
            // and day 6 gives true; with 0, every day passes.
            return Mathf.Max(1, absoluteDay) > AvailableAfterDay;
        }

        public void ConfigureTreasureChestContent(TreasureChestContentDefinition content)
        {
            treasureChestContent = content;
        }

        public void ConfigureRandomItemRewards(IEnumerable<RandomItemRewardOption> rewards)
        {
            // Goes through the property so a null table is recreated before its rewards are
            // replaced.
            RandomItemRewards.ReplaceRewards(rewards);
        }

        public void ConfigureWishingWellRewardChance(float baseChance,float chancePerValue,float maximumChance,bool resetAfterReward)
        {
            wishingWellBaseRewardChance = Mathf.Clamp01(baseChance);
            wishingWellRewardChancePerValue = Mathf.Max(0f,chancePerValue);
            wishingWellMaximumRewardChance = Mathf.Clamp01(maximumChance);
            wishingWellResetAccumulatedValueAfterReward = resetAfterReward;
        }

        public void ConfigurePersistence(bool persistent)
        {
            persistentEvent = persistent;
        }

        public bool IsNpcAvailableAt(bool isNight)
        {
            // Events outside the Merchant and Visitor categories are never restricted by time of
            // day.
            if (!IsNpcEvent) return true;
            // Night allows only night, AllDay allows both, and any other value falls through to
            // daytime only.
            return npcAppearancePeriod switch
            {
                NpcAppearancePeriod.Night => isNight,
                NpcAppearancePeriod.AllDay => true,
                _ => !isNight,
            };
        }

        /// <summary>
        /// Unity calls this in the editor when the asset loads or a field changes in the inspector;
        /// it writes the clamped values back so the stored data matches what the getters report.
        /// </summary>
        private void OnValidate()
        {
            availableAfterDay = Mathf.Max(0, availableAfterDay);
            refreshProbability = Mathf.Clamp01(refreshProbability);
            guaranteedRefreshDays = Mathf.Max(0, guaranteedRefreshDays);
            maximumConsecutiveRefreshDays = Mathf.Max(0, maximumConsecutiveRefreshDays);
            if (mutuallyExclusiveEvents == null) mutuallyExclusiveEvents = new List<WorldEventDefinition>();
            // Walks backwards so RemoveAt does not shift entries not yet visited; IndexOf finds
            // the first occurrence, so later duplicates go and the first stays: [A, B, A] becomes
            // [A, B].
            for (int index = mutuallyExclusiveEvents.Count - 1; index >= 0; index--)
            {
                var other = mutuallyExclusiveEvents[index];
                if (other == null || other == this || mutuallyExclusiveEvents.IndexOf(other) != index)
                {
                    mutuallyExclusiveEvents.RemoveAt(index);
                }
            }

            // Recreates a null reward table before the chance fields are clamped like their
            // getters.
            if (randomItemRewards == null) randomItemRewards = new RandomItemRewardTable();
            wishingWellBaseRewardChance = Mathf.Clamp01(wishingWellBaseRewardChance);
            wishingWellRewardChancePerValue = Mathf.Max(0f, wishingWellRewardChancePerValue);
            wishingWellMaximumRewardChance = Mathf.Clamp01(wishingWellMaximumRewardChance);
        }
    }
}
