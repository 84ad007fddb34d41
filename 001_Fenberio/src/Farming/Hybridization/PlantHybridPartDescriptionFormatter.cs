/*
 * Turns hybrid part assets into display text using plain string replacement of the brace tokens
 * declared below. Head parts get separate enemy and friendly descriptions, body parts fill trigger
 * tokens, and root parts fill range tokens. The range type decides which sides a head's effect can
 * reach, and BuildDisplayDescription uses that to strike through an unreachable side before
 * joining both sides with a full-width semicolon. Matching help-entry builders list only the
 * tokens that matter for a part's current setup. PlantRoleResolver reuses the same relation lookup
 * to classify a plant as attack, defense or support.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Fenberio.Farming.Hybridization
{
    /// <summary>
    /// Pairs a head part's enemy and friendly texts with whether the current range can reach each
    /// side; null texts are stored as empty strings.
    /// </summary>
    public readonly struct PlantPartRelationDescription
    {
        public PlantPartRelationDescription(string enemyText, string friendlyText, bool enemyEffective, bool friendlyEffective)
        {
            EnemyText = enemyText ?? string.Empty;
            FriendlyText = friendlyText ?? string.Empty;
            EnemyEffective = enemyEffective;
            FriendlyEffective = friendlyEffective;
        }
        public string EnemyText { get; }
        public string FriendlyText { get; }
        public bool EnemyEffective { get; }
        public bool FriendlyEffective { get; }
    }

    public static class PlantPartDescriptionFormatter
    {
        /// <summary>
        /// Tokens are found by exact, case-sensitive string replacement, so templates must spell
        /// them exactly as declared here, braces included.
        /// </summary>
        public const string EnemyValuePlaceholder = "{enemyValue}";
        public const string EnemyDamagePlaceholder = "{enemyDamage}";
        public const string EnemyDurationPlaceholder = "{enemyDuration}";
        public const string FriendlyValuePlaceholder = "{friendlyValue}";
        public const string FriendlyDurationPlaceholder = "{friendlyDuration}";
        public const string TriggerIntervalPlaceholder = "{triggerInterval}";
        public const string TriggerTimingPlaceholder = "{triggerTiming}";
        public const string TriggerImmediatelyPlaceholder = "{triggerImmediately}";
        public const string TriggerCooldownPlaceholder = "{triggerCooldown}";
        public const string SelfDeathDelayPlaceholder = "{selfDeathDelay}";
        public const string PlayerAttackCountPlaceholder = "{playerAttackCount}";
        public const string TriggerCountPlaceholder = "{triggerCount}";
        public const string RepeatIntervalPlaceholder = "{repeatInterval}";
        public const string RangeRadiusPlaceholder = "{rangeRadius}";
        public const string RangeInnerRadiusPlaceholder = "{rangeInnerRadius}";
        public const string RangeOuterRadiusPlaceholder = "{rangeOuterRadius}";
        public const string RangeTargetCountPlaceholder = "{rangeTargetCount}";

        /// <summary>
        /// A missing range counts as reaching both sides, so a head without a range shows neither
        /// side struck through; the enum overload instead maps unlisted types to None.
        /// </summary>
        public static PlantAbilitySupportedRelations GetSupportedRelations(PlantAbilityRangeConfiguration range)
        {
            return range == null
                ? PlantAbilitySupportedRelations.Both
                : GetSupportedRelations(range.Type);
        }

        public static PlantAbilitySupportedRelations GetSupportedRelations(PlantAbilityRangeType range)
        {
            switch (range)
            {
                case PlantAbilityRangeType.NearestEnemy:
                case PlantAbilityRangeType.PlayerAttackTarget:
                case PlantAbilityRangeType.EnemiesInRadius:
                case PlantAbilityRangeType.EnemiesInAnnulus:
                case PlantAbilityRangeType.FastestEnemy:
                case PlantAbilityRangeType.NearestEnemiesInAnnulus:
                    return PlantAbilitySupportedRelations.Hostile;
                case PlantAbilityRangeType.AdjacentAllies:
                case PlantAbilityRangeType.Self:
                case PlantAbilityRangeType.Player:
                case PlantAbilityRangeType.NearbyAlliesIncludingSelf:
                case PlantAbilityRangeType.FirstAllyInLineToward:
                    return PlantAbilitySupportedRelations.Friendly;
                case PlantAbilityRangeType.TriggerSource:
                    return PlantAbilitySupportedRelations.Both;
                // Any type not listed, None included, reaches no side, which would mark both
                // halves of a head's text ineffective.
                default:
                    return PlantAbilitySupportedRelations.None;
            }
        }

        public static PlantPartRelationDescription BuildRelationDescription(PlantHybridPartAsset part, PlantAbilityRangeConfiguration range)
        {
            // Non-head parts have no enemy and friendly split, so they get empty texts flagged
            // effective on both sides.
            if (part == null || part.Kind != PlantHybridPartKind.Head)
            {
                return new PlantPartRelationDescription(string.Empty, string.Empty, true, true);
            }

            PlantAbilitySupportedRelations supported = GetSupportedRelations(range);
            return new PlantPartRelationDescription(
                part.EnemyDetailDescription,
                part.FriendlyDetailDescription,
                (supported & PlantAbilitySupportedRelations.Hostile) != 0,
                (supported & PlantAbilitySupportedRelations.Friendly) != 0);
        }

        public static string FormatRelationDescription(PlantHybridPartAsset part, string template, bool enemy)
        {
            // A missing part or blank template returns the normalized template, which is empty for
            // whitespace-only input.
            if (part == null || string.IsNullOrWhiteSpace(template))
            {
                return Normalize(template);
            }

            PlantAbilityEffectConfiguration effect = part.Effect;
            var enemyEffect = effect != null ? effect.EnemyEffectType : PlantAbilityEnemyEffectType.None;
            var friendlyEffect = effect != null ? effect.FriendlyEffectType : PlantAbilityFriendlyEffectType.None;
            // Only the chosen side's tokens are replaced; friendly tokens in an enemy template, or
            // the reverse, stay in the text as written.
            string result = template.Trim();
            if (enemy)
            {
                // Percentage effects show power as a percent: an enemy MovementSlow power of 0.25
                // becomes 25%, while a Damage power of 12 stays 12.
                result = result.Replace(EnemyValuePlaceholder, FormatAbilityValue(part.EnemyAbilityPower, IsEnemyPercentage(enemyEffect)));
                // With no effect configuration the damage token is still replaced, with 0.
                result = result.Replace(EnemyDamagePlaceholder, FormatNumber(effect != null ? effect.HostileBuffDamage : 0f));
                result = result.Replace(EnemyDurationPlaceholder, FormatNumber(part.EnemyEffectDuration));
            }
            else
            {
                result = result.Replace(FriendlyValuePlaceholder, FormatAbilityValue(part.FriendlyAbilityPower, IsFriendlyPercentage(friendlyEffect)));
                result = result.Replace(FriendlyDurationPlaceholder, FormatNumber(part.FriendlyEffectDuration));
            }

            return result;
        }

        public static IReadOnlyList<KeyValuePair<string, string>> BuildPlaceholderHelpEntries(PlantHybridPartAsset part, bool enemy)
        {
            PlantAbilityEffectConfiguration effect = part != null ? part.Effect : null;
            var enemyEffect = effect != null ? effect.EnemyEffectType : PlantAbilityEnemyEffectType.None;
            var friendlyEffect = effect != null ? effect.FriendlyEffectType : PlantAbilityFriendlyEffectType.None;
            var entries = new List<KeyValuePair<string, string>>();

            // Lists only tokens whose values mean something for this effect, while
            // FormatRelationDescription replaces every token of its side. The value token is
            // always listed, damage only when the enemy effect allows configured buff damage, and
            // duration only when the effect uses one.
            if (enemy)
            {
                entries.Add(new KeyValuePair<string, string>(EnemyValuePlaceholder, GetEnemyValueMeaning(enemyEffect)));
                if (PlantAbilityEffectConfiguration.CanConfigureHostileBuffDamage(enemyEffect))
                {
                    entries.Add(new KeyValuePair<string, string>(EnemyDamagePlaceholder, "对敌伤害值"));
                }
                if (effect != null && effect.UsesDuration)
                {
                    entries.Add(new KeyValuePair<string, string>(EnemyDurationPlaceholder, "对敌持续时间"));
                }
            }
            else
            {
                entries.Add(new KeyValuePair<string, string>(FriendlyValuePlaceholder, GetFriendlyValueMeaning(friendlyEffect)));
                if (effect != null && effect.UsesDuration)
                {
                    entries.Add(new KeyValuePair<string, string>(FriendlyDurationPlaceholder, "对友持续时间"));
                }
            }

            return entries;
        }

        public static string FormatPartDescription(PlantHybridPartAsset part, string template)
        {
            if (part == null || string.IsNullOrWhiteSpace(template))
            {
                return Normalize(template);
            }

            // Head parts fall to the default branch and come back only trimmed; their tokens are
            // filled by FormatRelationDescription instead.
            switch (part.Kind)
            {
                case PlantHybridPartKind.Body:
                    return FormatTriggerDescription(part.Trigger, template);
                case PlantHybridPartKind.Root:
                    return FormatRangeDescription(part.Range, template);
                default:
                    return Normalize(template);
            }
        }

        public static IReadOnlyList<KeyValuePair<string, string>> BuildPartPlaceholderHelpEntries(PlantHybridPartAsset part)
        {
            var entries = new List<KeyValuePair<string, string>>();
            if (part == null)
            {
                return entries;
            }

            if (part.Kind == PlantHybridPartKind.Body)
            {
                PlantAbilityTriggerConfiguration trigger = part.Trigger;
                // An unconfigured trigger yields no hints at all, not even the trigger-count
                // token.
                if (trigger == null || !trigger.IsConfigured)
                {
                    return entries;
                }

                // Each trigger type adds only its own timing token; a type without a case here
                // still gets the count tokens below.
                switch (trigger.Type)
                {
                    case PlantAbilityTriggerType.Interval:
                        entries.Add(Entry(TriggerIntervalPlaceholder, "触发周期"));
                        entries.Add(Entry(TriggerTimingPlaceholder, "生效时段"));
                        entries.Add(Entry(TriggerImmediatelyPlaceholder, "启用后的首次触发方式"));
                        break;
                    case PlantAbilityTriggerType.Damaged:
                        entries.Add(Entry(TriggerCooldownPlaceholder, "受击触发冷却"));
                        break;
                    case PlantAbilityTriggerType.SelfDeath:
                        entries.Add(Entry(SelfDeathDelayPlaceholder, "死亡后触发延迟"));
                        break;
                    case PlantAbilityTriggerType.PlayerAttack:
                        entries.Add(Entry(PlayerAttackCountPlaceholder, "累计多少次 Player 攻击后触发"));
                        break;
                }

                entries.Add(Entry(TriggerCountPlaceholder, "每组触发次数"));
                // The repeat interval only matters when a group fires more than once: TriggerCount
                // 3 lists it and TriggerCount 1 does not.
                if (trigger.TriggerCount > 1)
                {
                    entries.Add(Entry(RepeatIntervalPlaceholder, "组内多次触发间隔"));
                }

                return entries;
            }

            if (part.Kind != PlantHybridPartKind.Root)
            {
                return entries;
            }

            PlantAbilityRangeConfiguration range = part.Range;
            if (range == null || !range.IsConfigured)
            {
                return entries;
            }

            // Annulus types expose inner and outer radius instead of one radius; other types list
            // a radius only when they have one and are not a friendly grid range.
            if (range.Type == PlantAbilityRangeType.EnemiesInAnnulus ||
                range.Type == PlantAbilityRangeType.NearestEnemiesInAnnulus)
            {
                entries.Add(Entry(RangeInnerRadiusPlaceholder, "圆环内半径"));
                entries.Add(Entry(RangeOuterRadiusPlaceholder, "圆环外半径"));
            }
            else if (range.HasRadiusRange && !range.IsFriendlyGridRange)
            {
                entries.Add(Entry(RangeRadiusPlaceholder, "作用半径"));
            }

            // Only these two nearest-enemy style ranges list a target-count token.
            if (range.Type == PlantAbilityRangeType.NearestEnemy ||
                range.Type == PlantAbilityRangeType.NearestEnemiesInAnnulus)
            {
                entries.Add(Entry(RangeTargetCountPlaceholder, "最多目标数量"));
            }

            return entries;
        }

        public static string BuildDisplayDescription(PlantHybridPartAsset part, PlantAbilityRangeConfiguration range, bool useRichTextStrikethrough = true)
        {
            if (part == null)
            {
                return string.Empty;
            }
            // Non-head parts return their detail description as stored, without trimming or token
            // replacement.
            if (part.Kind != PlantHybridPartKind.Head)
            {
                return part.DetailDescription;
            }

            PlantPartRelationDescription relation = BuildRelationDescription(part, range);
            // Trailing punctuation is trimmed before strikethrough, because once the text is
            // wrapped in the color tag the punctuation is no longer at the end and TrimEnd cannot
            // reach it.
            string enemy = ApplyEffectiveness(TrimTerminalSeparator(relation.EnemyText), relation.EnemyEffective, useRichTextStrikethrough);
            string friendly = ApplyEffectiveness(TrimTerminalSeparator(relation.FriendlyText), relation.FriendlyEffective, useRichTextStrikethrough);
            return CombineRelationDescriptions(enemy, friendly);
        }

        public static string CombineRelationDescriptions(string enemy, string friendly)
        {
            enemy = Normalize(enemy);
            friendly = Normalize(friendly);
            // If either side is empty the other is returned alone, so no stray separator appears.
            if (enemy.Length == 0)
            {
                return friendly;
            }
            if (friendly.Length == 0)
            {
                return enemy;
            }
            // The enemy side's trailing punctuation is removed before the full-width semicolon is
            // added, so enemy "Slow." and friendly "Heal" give "Slow；Heal".
            return TrimTerminalSeparator(enemy) + "；" + friendly;
        }

        /// <summary>
        /// Splits an older single-string description at the earliest friendly marker. Text before
        /// the marker becomes the enemy text, with trailing punctuation removed, and the marker and
        /// what follows become the friendly text.
        /// </summary>
        public static void SplitLegacyDescription(string combined, out string enemy, out string friendly)
        {
            combined = Normalize(combined);
            enemy = string.Empty;
            friendly = string.Empty;
            if (combined.Length == 0)
            {
                return;
            }
            int index = FindFriendlyIndex(combined);
            // FindFriendlyIndex searches from index 1 and never returns 0, so this branch means no
            // marker was found and the whole text stays as enemy text.
            if (index <= 0)
            {
                enemy = combined;
                return;
            }
            enemy = TrimTerminalSeparator(combined.Substring(0, index));
            friendly = combined.Substring(index).Trim();
        }

        private static string ApplyEffectiveness(string value, bool effective, bool richText)
        {
            value = Normalize(value);
            // Empty text needs no marking, and effective text is returned unchanged.
            if (value.Length == 0 || effective)
            {
                return value;
            }
            // Plain-text callers get ineffective text back unmarked, so the effectiveness does not
            // show when rich text is off.
            return richText
                ? "<color=#848484><s>" + value + "</s></color>"
                : value;
        }

        private static int FindFriendlyIndex(string value)
        {
            int best = -1;
            for (int i = 0; i < FriendlyMarkers.Length; i++)
            {
                // Searching from index 1 means a marker at the very start does not split the text.
                // The smallest index across all markers wins, so where the three-character marker
                // appears, its start is chosen over the later start of the two-character marker
                // inside it.
                int index = value.IndexOf(FriendlyMarkers[i], 1, StringComparison.Ordinal);
                if (index >= 0 && (best < 0 || index < best))
                {
                    best = index;
                }
            }
            return best;
        }

        private static string TrimTerminalSeparator(string value)
        {
            value = Normalize(value);
            // Text wrapped in a bare strikethrough tag is unwrapped first so punctuation inside
            // the tag can be trimmed: "<s>abc.</s>" becomes "<s>abc</s>". A string that starts
            // with "<s>" and ends with "</s>" is at least seven characters long, so the inner
            // length (length minus 3 for the opening tag and 4 for the closing tag) cannot go
            // negative.
            bool wrapped = value.StartsWith("<s>", StringComparison.Ordinal) && value.EndsWith("</s>", StringComparison.Ordinal);
            if (wrapped)
            {
                value = value.Substring(3, value.Length - 7);
            }
            // Removes full-width and ASCII sentence punctuation, spaces and line breaks, but only
            // at the end of the text.
            value = value.TrimEnd('；', ';', '，', ',', '。', '.', '！', '!', '？', '?', ' ', '\r', '\n');
            return wrapped ? "<s>" + value + "</s>" : value;
        }

        private static string Normalize(string value)
        {
            // Maps null and whitespace-only input to an empty string so callers can test Length
            // without a null check.
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
        }

        private static string FormatTriggerDescription(PlantAbilityTriggerConfiguration trigger, string template)
        {
            if (trigger == null)
            {
                return Normalize(template);
            }

            // Every trigger token is replaced whatever the trigger type, so a template may show
            // values the configured type does not use.
            string result = template.Trim();
            result = result.Replace(TriggerIntervalPlaceholder, FormatNumber(trigger.Interval));
            result = result.Replace(TriggerTimingPlaceholder, FormatTiming(trigger.Timing));
            result = result.Replace(TriggerImmediatelyPlaceholder, trigger.TriggerImmediately ? "立即触发" : "等待首个周期");
            result = result.Replace(TriggerCooldownPlaceholder, FormatNumber(trigger.Cooldown));
            result = result.Replace(SelfDeathDelayPlaceholder, FormatNumber(trigger.SelfDeathDelay));
            // Counts are integers formatted in invariant culture, so the output does not depend on
            // the player's locale.
            result = result.Replace(PlayerAttackCountPlaceholder, trigger.PlayerAttackInterval.ToString(CultureInfo.InvariantCulture));
            result = result.Replace(TriggerCountPlaceholder, trigger.TriggerCount.ToString(CultureInfo.InvariantCulture));
            result = result.Replace(RepeatIntervalPlaceholder, FormatNumber(trigger.RepeatInterval));
            return result;
        }

        private static string FormatRangeDescription(PlantAbilityRangeConfiguration range, string template)
        {
            if (range == null)
            {
                return Normalize(template);
            }

            string result = template.Trim();
            // Every range token is replaced regardless of range type, as in the trigger formatter.
            result = result.Replace(RangeRadiusPlaceholder, FormatNumber(range.Radius));
            result = result.Replace(RangeInnerRadiusPlaceholder, FormatNumber(range.InnerRadius));
            result = result.Replace(RangeOuterRadiusPlaceholder, FormatNumber(range.OuterRadius));
            result = result.Replace(RangeTargetCountPlaceholder, range.TargetCount.ToString(CultureInfo.InvariantCulture));
            return result;
        }

        private static KeyValuePair<string, string> Entry(string key, string meaning)
        {
            return new KeyValuePair<string, string>(key, meaning);
        }

        private static string FormatTiming(PlantEffectTiming timing)
        {
            // Any timing other than NightOnly gets the all-time label.
            return timing == PlantEffectTiming.NightOnly ? "仅夜晚" : "始终";
        }

        private static string FormatAbilityValue(float value, bool percentage)
        {
            // Negative values clamp to 0 before scaling, and FormatNumber keeps at most two
            // decimals, so 0.125 shows as 12.5%.
            return percentage
                ? FormatNumber(Math.Max(0f, value) * 100f) + "%"
                : FormatNumber(value);
        }

        private static string FormatNumber(float value)
        {
            // Negatives show as 0, and the "0.##" format drops trailing zeros and rounds to two
            // decimals: 3 becomes "3" and 3.456 becomes "3.46", with "." as the decimal point in
            // every locale.
            return Math.Max(0f, value).ToString("0.##", CultureInfo.InvariantCulture);
        }

        private static bool IsEnemyPercentage(PlantAbilityEnemyEffectType effectType)
        {
            // These enemy effects store power as a fraction that is shown as a percent; every
            // other type shows the raw number.
            return effectType == PlantAbilityEnemyEffectType.MovementSlow ||
                   effectType == PlantAbilityEnemyEffectType.Vulnerability ||
                   effectType == PlantAbilityEnemyEffectType.AttackSpeedSlow;
        }

        private static bool IsFriendlyPercentage(PlantAbilityFriendlyEffectType effectType)
        {
            return effectType == PlantAbilityFriendlyEffectType.AllActionHaste ||
                   effectType == PlantAbilityFriendlyEffectType.AttackSpeedHaste;
        }

        private static string GetEnemyValueMeaning(PlantAbilityEnemyEffectType effectType)
        {
            // Help labels for the value token; any effect not listed, None included, gets a
            // generic label.
            switch (effectType)
            {
                case PlantAbilityEnemyEffectType.MovementSlow:
                    return "对敌移动减速比例";
                case PlantAbilityEnemyEffectType.Vulnerability:
                    return "对敌易伤比例";
                case PlantAbilityEnemyEffectType.AttackSpeedSlow:
                    return "对敌减攻速比例";
                case PlantAbilityEnemyEffectType.Burn:
                    return "对敌燃烧伤害";
                case PlantAbilityEnemyEffectType.Damage:
                    return "对敌伤害点数";
                default:
                    return "对敌数值";
            }
        }

        private static string GetFriendlyValueMeaning(PlantAbilityFriendlyEffectType effectType)
        {
            switch (effectType)
            {
                case PlantAbilityFriendlyEffectType.AllActionHaste:
                    return "对友全行动加速比例";
                case PlantAbilityFriendlyEffectType.AttackSpeedHaste:
                    return "对友加攻速比例";
                case PlantAbilityFriendlyEffectType.Shield:
                    return "对友护盾点数";
                case PlantAbilityFriendlyEffectType.GrantGrowth:
                    return "对友成长值";
                case PlantAbilityFriendlyEffectType.Heal:
                    return "对友治疗点数";
                default:
                    return "对友数值";
            }
        }

        /// <summary>
        /// Used together by FindFriendlyIndex, where the earliest occurrence in the text wins
        /// rather than the order of this array.
        /// </summary>
        private static readonly string[] FriendlyMarkers = { "对友", "使友方", "友方" };
    }

    public static class PlantRoleResolver
    {
        /// <summary>
        /// Checks in priority order. A reachable enemy side with an enemy effect gives Attack.
        /// Otherwise a reachable friendly side with Heal, Shield or Invincible gives Defense, any
        /// other reachable friendly side gives Support, and a hostile-only range without an enemy
        /// effect still gives Attack. A null range is looked up as type None, so it reaches no side
        /// and the result is Support.
        /// </summary>
        public static PlantRole Resolve(PlantAbilityEffectConfiguration effect, PlantAbilityRangeConfiguration range)
        {
            PlantAbilitySupportedRelations supported = PlantPartDescriptionFormatter.GetSupportedRelations(range != null ? range.Type : PlantAbilityRangeType.None);
            bool hostile = (supported & PlantAbilitySupportedRelations.Hostile) != 0;
            bool friendly = (supported & PlantAbilitySupportedRelations.Friendly) != 0;
            PlantAbilityEnemyEffectType enemyEffect = effect != null ? effect.EnemyEffectType : PlantAbilityEnemyEffectType.None;
            PlantAbilityFriendlyEffectType friendlyEffect = effect != null ? effect.FriendlyEffectType : PlantAbilityFriendlyEffectType.None;

            if (hostile && enemyEffect != PlantAbilityEnemyEffectType.None)
            {
                return PlantRole.Attack;
            }
            if (friendly && friendlyEffect is PlantAbilityFriendlyEffectType.Heal or PlantAbilityFriendlyEffectType.Shield or PlantAbilityFriendlyEffectType.Invincible)
            {
                return PlantRole.Defense;
            }
            if (friendly)
            {
                return PlantRole.Support;
            }
            return hostile ? PlantRole.Attack : PlantRole.Support;
        }

        /// <summary>
        /// Works from the effect and range types alone. A hostile-only range gives Attack. With a
        /// friendly side, Heal, Shield and Invincible give Defense, Damage gives Attack only if the
        /// range also reaches enemies and Defense otherwise, and other effects give Support.
        /// </summary>
        public static PlantRole Resolve(PlantAbilityEffectType effect, PlantAbilityRangeType range)
        {
            PlantAbilitySupportedRelations supported = PlantPartDescriptionFormatter.GetSupportedRelations(range);
            bool hostile = (supported & PlantAbilitySupportedRelations.Hostile) != 0;
            bool friendly = (supported & PlantAbilitySupportedRelations.Friendly) != 0;
            if (hostile && !friendly)
            {
                return PlantRole.Attack;
            }
            if (friendly)
            {
                switch (effect)
                {
                    case PlantAbilityEffectType.Heal:
                    case PlantAbilityEffectType.Shield:
                    case PlantAbilityEffectType.Invincible:
                        return PlantRole.Defense;
                    case PlantAbilityEffectType.Damage:
                        return hostile ? PlantRole.Attack : PlantRole.Defense;
                    default:
                        return PlantRole.Support;
                }
            }
            // Reached only when the range reaches neither side, so this yields Support.
            return hostile ? PlantRole.Attack : PlantRole.Support;
        }

        public static string GetDisplayName(PlantRole role)
        {
            // Every role other than Attack and Defense gets the support label.
            switch (role)
            {
                case PlantRole.Attack:
                    return "攻击";
                case PlantRole.Defense:
                    return "防御";
                default:
                    return "辅助";
            }
        }
    }
}
