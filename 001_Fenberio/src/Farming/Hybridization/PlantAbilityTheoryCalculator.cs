/*
 * Turns the three hybrid plant parts into readable theoretical-strength text, compact labels and
 * grouping keys. A head part carries the effect, a body part the trigger and a root part the
 * range. It also combines a whole plant's chain into one composite figure. Part-level entry points
 * switch on the part kind to a detailed or compact builder. Both composite entry points go through
 * TryCalculateCompositeStrength, which needs effect, trigger and range all configured and
 * multiplies per-target equivalent × execution rate × target cap separately for the enemy and
 * friendly sides. Everything is static, and no state is kept between calls.
 */
using System;
using System.Text;
using Fenberio.Combat;
using UnityEngine;

namespace Fenberio.Farming.Hybridization
{
    /// <summary>
    /// Display builders return Chinese UI copy, while the family keys are built from enum names so
    /// they stay comparable across languages.
    /// </summary>
    public static class PlantAbilityTheoryCalculator
    {
        /// <summary>
        /// Fallback multiplier of one execution per trigger event, used when a trigger has no
        /// finite per-second rate, so the composite is then expressed per event instead of per
        /// second.
        /// </summary>
        private const float BaselineExecutionsPerSecond = 1f;
        /// <summary>
        /// Small tolerance shared by the burst-versus-interval comparisons and the squared-distance
        /// tests of the grid cell counts, so values landing exactly on a boundary are not lost to
        /// float rounding.
        /// </summary>
        private const float BurstComparisonEpsilon = 0.0001f;

        /// <summary>
        /// Detailed multi-line description of one part. The part's kind decides which of its three
        /// configurations is read, and a null part yields a fixed message instead of throwing.
        /// </summary>
        public static string BuildDisplayText(PlantHybridPartAsset part)
        {
            if (part == null) return "未选择部件。";

            switch (part.Kind)
            {
                case PlantHybridPartKind.Head:
                    return BuildEffectText(part);
                case PlantHybridPartKind.Body:
                    return BuildTriggerText(part.Trigger);
                case PlantHybridPartKind.Root:
                    return BuildRangeText(part.Range);
                default:
                    return "未知部件类型，无法计算理论强度。";
            }
        }

        /// <summary>
        /// One-line label for a part, built from shortened forms of the same per-kind details.
        /// Unknown kinds and null parts both yield the unconfigured label.
        /// </summary>
        public static string BuildCompactText(PlantHybridPartAsset part)
        {
            if (part == null) return "未配置";
            switch (part.Kind)
            {
                case PlantHybridPartKind.Head:
                    string effect = BuildCompactEffectText(part);
                    // The engagement marker is added only when the effect exists, is configured
                    // and requires engagement; an unconfigured effect keeps the plain unconfigured
                    // label.
                    return part.Effect != null && part.Effect.RequiresEnemyEngagement && part.Effect.IsConfigured
                        ? effect + "｜接敌"
                        : effect;
                case PlantHybridPartKind.Body:
                    return BuildCompactTriggerText(part.Trigger);
                case PlantHybridPartKind.Root:
                    return BuildCompactRangeText(part.Range);
                default:
                    return "未配置";
            }
        }

        /// <summary>
        /// Produces text such as "综合 敌12｜友4/s". Each side appears only when its target cap is
        /// positive, and the suffix records whether the numbers are per second or per trigger
        /// event.
        /// </summary>
        public static string BuildCompositeCompactText(PlantDefinition plant)
        {
            if (!TryCalculateCompositeStrength(plant, out CompositeStrength strength))
            {
                return "综合 未配置";
            }

            // The prefix is three characters long, which AppendCompositeBranch relies on to decide
            // whether a separator is needed.
            StringBuilder text = new StringBuilder("综合 ");
            AppendCompositeBranch(text, "敌", strength.EnemyStrength, strength.EnemyTargetCap > 0);
            AppendCompositeBranch(text, "友", strength.FriendlyStrength, strength.FriendlyTargetCap > 0);
            text.Append(strength.UnitSuffix);
            return text.ToString();
        }

        /// <summary>
        /// Multi-line breakdown that prints the formula with each factor. The three part lines come
        /// from the plant's part assets, while the numbers come from its configured effect, trigger
        /// and range.
        /// </summary>
        public static string BuildCompositeDisplayText(PlantDefinition plant)
        {
            if (!TryCalculateCompositeStrength(plant, out CompositeStrength strength))
            {
                return "能力链未完整配置，无法计算综合强度。";
            }

            StringBuilder text = new StringBuilder();
            text.AppendLine("完整能力链综合强度");
            text.AppendLine("效果器：" + BuildCompactText(plant.HeadPartAsset));
            text.AppendLine("触发器：" + BuildCompactText(plant.BodyPartAsset));
            text.AppendLine("范围器：" + BuildCompactText(plant.RootPartAsset));
            text.AppendLine("公式：单目标等效效果 × 理论执行频率 × 理论目标上限");
            // A side with a zero cap is left out entirely, since its product would be zero.
            if (strength.EnemyTargetCap > 0)
            {
                text.AppendLine("敌方：" + Format(strength.EnemyPerTarget) + " × " + Format(strength.ExecutionMultiplier) + $" × {strength.EnemyTargetCap} = " + Format(strength.EnemyStrength) + strength.UnitSuffix);
            }

            if (strength.FriendlyTargetCap > 0)
            {
                text.AppendLine("友方：" + Format(strength.FriendlyPerTarget) + " × " + Format(strength.ExecutionMultiplier) + $" × {strength.FriendlyTargetCap} = " + Format(strength.FriendlyStrength) + strength.UnitSuffix);
            }

            text.Append("生命值、护盾和成长使用实际数值；易伤、行动速度、攻速、眩晕与无敌按变化幅度 × 持续时间折算为等效强度。AOE 的额外波及、实际命中率、目标密度以及外部事件真实频率不计入固定结果。");
            return text.ToString();
        }

        /// <summary>
        /// Builds a key for grouping parts whose behaviour belongs to the same family. Numeric
        /// values are left out, so two parts differing only in power, radius or count get the same
        /// key. For example, every configured enemies-in-radius root maps to
        /// "Range/EnemiesInRadius".
        /// </summary>
        public static string BuildAbilityFamilyKey(PlantHybridPartAsset part)
        {
            if (part == null) return "None";
            switch (part.Kind)
            {
                case PlantHybridPartKind.Head:
                    PlantAbilityEffectConfiguration effect = part.Effect;
                    if (effect == null || !effect.IsConfigured) return "Effect/None";
                    string engagement = BuildDeliveryFamilyKey(effect) + $"/Engaged={effect.RequiresEnemyEngagement}";
                    return $"Effect/Enemy={effect.EnemyEffectType}/" +
                        $"Friendly={effect.FriendlyEffectType}/{engagement}";
                case PlantHybridPartKind.Body:
                    PlantAbilityTriggerConfiguration trigger = part.Trigger;
                    if (trigger == null || !trigger.IsConfigured) return "Trigger/None";
                    // Only interval triggers are split further, by timing and by the
                    // immediate-start flag; every other trigger type is keyed by its type alone.
                    return trigger.Type != PlantAbilityTriggerType.Interval
                        ? $"Trigger/{trigger.Type}"
                        : $"Trigger/Interval/{trigger.Timing}/Immediate={trigger.TriggerImmediately}";
                case PlantHybridPartKind.Root:
                    PlantAbilityRangeConfiguration range = part.Range;
                    return range != null && range.IsConfigured ? $"Range/{range.Type}" : "Range/None";
                default:
                    return "None";
            }
        }

        /// <summary>
        /// Returns executions per second, or NaN when no fixed rate exists. That covers
        /// unconfigured triggers, types other than Interval and Damaged, and damaged triggers whose
        /// cooldown and burst are both effectively zero. Callers read NaN as uncapped or fall back
        /// to a per-event figure.
        /// </summary>
        public static float CalculateExecutionRate(PlantAbilityTriggerConfiguration trigger)
        {
            if (trigger == null || !trigger.IsConfigured) return float.NaN;
            float burstDuration = CalculateBurstDuration(trigger);

            switch (trigger.Type)
            {
                case PlantAbilityTriggerType.Interval:
                    float interval = trigger.Interval;
                    // A burst that runs past the next interval makes overlapping groups get
                    // skipped, so the cycle grows to the whole number of intervals that cover the
                    // burst. Example: 3 executions 0.5 s apart last 1 s. With interval 2 that is
                    // one 2 s cycle, 1.5/s; with interval 0.8 it needs ceil(0.9999 / 0.8) = 2
                    // cycles, 1.6 s, 1.875/s. Subtracting the epsilon keeps a burst exactly equal
                    // to the interval at one cycle.
                    float cycleOccupancy = Mathf.Max(1, Mathf.CeilToInt((burstDuration - BurstComparisonEpsilon) / interval)) * interval;
                    // The 0.05 s floor keeps the divisor positive and bounds the rate at twenty
                    // times the trigger count.
                    return trigger.TriggerCount / Mathf.Max(0.05f, cycleOccupancy);
                case PlantAbilityTriggerType.Damaged:
                    // After a hit the trigger cannot fire again until both the cooldown and its
                    // own burst have ended, so the longer of the two sets the rate. Example: a 2 s
                    // cooldown with a 1 s burst of 3 gives 3 / 2 = 1.5/s.
                    float hitGate = Mathf.Max(trigger.Cooldown, burstDuration);
                    // A zero gate means every hit may fire without limit, which is reported as
                    // NaN, not infinity.
                    return hitGate > BurstComparisonEpsilon ? trigger.TriggerCount / hitGate : float.NaN;
                default:
                    return float.NaN;
            }
        }

        /// <summary>
        /// Theoretical maximum number of targets one execution can affect. It is 0 when the range
        /// is missing or unconfigured, or its type is not listed.
        /// </summary>
        public static int CalculateTargetCap(PlantAbilityRangeConfiguration range)
        {
            if (range == null || !range.IsConfigured) return 0;
            switch (range.Type)
            {
                case PlantAbilityRangeType.NearestEnemy:
                    return range.TargetCount;
                case PlantAbilityRangeType.FastestEnemy:
                    return 1;
                case PlantAbilityRangeType.AdjacentAllies:
                    return 4;
                case PlantAbilityRangeType.NearbyAlliesIncludingSelf:
                    return 8;
                case PlantAbilityRangeType.EnemiesInRadius:
                    // Radius and annulus shapes count integer grid cells, assuming one target per
                    // 1-metre cell.
                    return CalculateGridCellCap(range.Radius);
                case PlantAbilityRangeType.EnemiesInAnnulus:
                    return CalculateAnnulusCellCap(range.InnerRadius, range.OuterRadius);
                case PlantAbilityRangeType.NearestEnemiesInAnnulus:
                    return range.TargetCount;
                case PlantAbilityRangeType.TriggerSource:
                case PlantAbilityRangeType.Self:
                case PlantAbilityRangeType.PlayerAttackTarget:
                case PlantAbilityRangeType.Player:
                    return 1;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Returns false, with a default result, when any of the three configurations is missing or
        /// unconfigured, or when neither side has a positive target cap. Otherwise it fills every
        /// field of the result.
        /// </summary>
        private static bool TryCalculateCompositeStrength(PlantDefinition plant, out CompositeStrength strength)
        {
            strength = default;
            if (plant == null || plant.Effect == null || !plant.Effect.IsConfigured
                || plant.Trigger == null || !plant.Trigger.IsConfigured
                || plant.Range == null || !plant.Range.IsConfigured) return false;

            ResolveRelationTargetCaps(plant.Range, out int enemyTargetCap, out int friendlyTargetCap);
            if (enemyTargetCap <= 0 && friendlyTargetCap <= 0) return false;

            float rate = CalculateExecutionRate(plant.Trigger);
            // NaN and infinity both count as having no stable rate.
            bool hasStableRate = !float.IsNaN(rate) && !float.IsInfinity(rate);
            float executionMultiplier;
            if (hasStableRate)
            {
                executionMultiplier = Mathf.Max(0f, rate);
            }
            else if (plant.Trigger.Type == PlantAbilityTriggerType.PlayerAttack)
            {
                // For player-attack triggers the multiplier becomes executions per player attack,
                // e.g. 2 executions every 4 attacks gives 0.5, and the suffix marks the figure as
                // per attack.
                executionMultiplier = (float)plant.Trigger.TriggerCount / plant.Trigger.PlayerAttackInterval;
            }
            else
            {
                // Other event-driven triggers, such as death, watering and uncapped hits, count
                // one execution per event.
                executionMultiplier = BaselineExecutionsPerSecond;
            }

            // Simultaneous projectiles multiply the per-target figure only when a configured
            // projectile delivers the effect; direct effects count once.
            int simultaneousProjectiles = plant.Effect.Projectile != null && plant.Effect.Projectile.IsConfigured
                ? plant.Effect.SimultaneousProjectileCount
                : 1;
            // Both sides share one effect configuration but take their own power and duration from
            // the plant.
            float enemyPerTarget = CalculatePerTargetEquivalent(plant.Effect, plant.EnemyAbilityPower, plant.EnemyEffectDuration, false) * simultaneousProjectiles;
            float friendlyPerTarget = CalculatePerTargetEquivalent(plant.Effect, plant.FriendlyAbilityPower, plant.FriendlyEffectDuration, true) * simultaneousProjectiles;
            strength = new CompositeStrength
            {
                EnemyPerTarget = enemyPerTarget,
                FriendlyPerTarget = friendlyPerTarget,
                ExecutionMultiplier = executionMultiplier,
                EnemyTargetCap = enemyTargetCap,
                FriendlyTargetCap = friendlyTargetCap,
                EnemyStrength = enemyPerTarget * executionMultiplier * enemyTargetCap,
                FriendlyStrength = friendlyPerTarget * executionMultiplier * friendlyTargetCap,
                UnitSuffix = BuildCompositeUnitSuffix(plant.Trigger, hasStableRate)
            };
            return true;
        }

        /// <summary>
        /// Splits one target cap into enemy and friendly parts by range type. A trigger source may
        /// be on either side, so it gets the cap on both; types not listed leave both at zero.
        /// </summary>
        private static void ResolveRelationTargetCaps(PlantAbilityRangeConfiguration range, out int enemyTargetCap, out int friendlyTargetCap)
        {
            enemyTargetCap = 0;
            friendlyTargetCap = 0;
            int targetCap = CalculateTargetCap(range);
            switch (range.Type)
            {
                case PlantAbilityRangeType.NearestEnemy:
                case PlantAbilityRangeType.PlayerAttackTarget:
                case PlantAbilityRangeType.EnemiesInRadius:
                case PlantAbilityRangeType.EnemiesInAnnulus:
                case PlantAbilityRangeType.FastestEnemy:
                case PlantAbilityRangeType.NearestEnemiesInAnnulus:
                    enemyTargetCap = targetCap;
                    break;
                case PlantAbilityRangeType.AdjacentAllies:
                case PlantAbilityRangeType.Self:
                case PlantAbilityRangeType.Player:
                case PlantAbilityRangeType.NearbyAlliesIncludingSelf:
                    friendlyTargetCap = targetCap;
                    break;
                case PlantAbilityRangeType.TriggerSource:
                    enemyTargetCap = targetCap;
                    friendlyTargetCap = targetCap;
                    break;
            }
        }

        /// <summary>
        /// Negative durations are clamped to zero before conversion. On the enemy side, effects
        /// that support it add their instant hostile-buff damage on top, e.g. a 0.3 slow for 2 s
        /// plus 5 damage gives 0.6 + 5 = 5.6.
        /// </summary>
        private static float CalculatePerTargetEquivalent(PlantAbilityEffectConfiguration effect, float power, float duration, bool friendly)
        {
            float safeDuration = Mathf.Max(0f, duration);
            float value = friendly
                ? CalculateFriendlyEquivalent(effect.FriendlyEffectType, power, safeDuration)
                : CalculateEnemyEquivalent(effect.EnemyEffectType, power, safeDuration);
            if (!friendly && effect.SupportsHostileBuffDamage)
            {
                value += effect.HostileBuffDamage;
            }

            return value;
        }

        /// <summary>
        /// Damage and burn count their full power. Slow, vulnerability and attack-speed slow count
        /// magnitude × duration, stun counts duration alone, and negative power is treated as zero.
        /// </summary>
        private static float CalculateEnemyEquivalent(PlantAbilityEnemyEffectType effectType, float power, float duration)
        {
            switch (effectType)
            {
                case PlantAbilityEnemyEffectType.Damage:
                case PlantAbilityEnemyEffectType.Burn:
                    return Mathf.Max(0f, power);
                case PlantAbilityEnemyEffectType.MovementSlow:
                case PlantAbilityEnemyEffectType.Vulnerability:
                case PlantAbilityEnemyEffectType.AttackSpeedSlow:
                    return Mathf.Max(0f, power) * duration;
                case PlantAbilityEnemyEffectType.Stun:
                    return duration;
                default:
                    return 0f;
            }
        }

        /// <summary>
        /// Follows the enemy-side scheme: heal, shield and growth use their amount, haste effects
        /// use magnitude × duration, and invincibility or cleanse count duration only.
        /// </summary>
        private static float CalculateFriendlyEquivalent(PlantAbilityFriendlyEffectType effectType, float power, float duration)
        {
            switch (effectType)
            {
                case PlantAbilityFriendlyEffectType.Heal:
                case PlantAbilityFriendlyEffectType.Shield:
                case PlantAbilityFriendlyEffectType.GrantGrowth:
                    return Mathf.Max(0f, power);
                case PlantAbilityFriendlyEffectType.AllActionHaste:
                case PlantAbilityFriendlyEffectType.AttackSpeedHaste:
                    return Mathf.Max(0f, power) * duration;
                case PlantAbilityFriendlyEffectType.Invincible:
                case PlantAbilityFriendlyEffectType.CleanseAndInspire:
                    return duration;
                default:
                    return 0f;
            }
        }

        /// <summary>
        /// Returns "/s" when the rate is stable. Otherwise it picks a per-event unit by trigger
        /// type, with a generic per-trigger unit for any other type.
        /// </summary>
        private static string BuildCompositeUnitSuffix(PlantAbilityTriggerConfiguration trigger, bool hasStableRate)
        {
            if (hasStableRate) return "/s";
            switch (trigger.Type)
            {
                case PlantAbilityTriggerType.Damaged: return "/受击";
                case PlantAbilityTriggerType.SelfDeath: return "/死亡";
                case PlantAbilityTriggerType.PlayerAttack: return "/攻击";
                case PlantAbilityTriggerType.Watered: return "/浇灌";
                default: return "/触发";
            }
        }

        /// <summary>
        /// A disabled side is skipped. A separator goes in only when something already follows the
        /// three-character prefix, so the first branch sits right after it.
        /// </summary>
        private static void AppendCompositeBranch(StringBuilder text, string relation, float value, bool enabled)
        {
            if (!enabled) return;
            if (text.Length > 3) text.Append("｜");
            text.Append(relation).Append(Format(value));
        }

        /// <summary>
        /// Detailed head text, in order: the engagement restriction when set, the delivery with its
        /// projectile count, then the enemy and friendly effect lines.
        /// </summary>
        private static string BuildEffectText(PlantHybridPartAsset part)
        {
            PlantAbilityEffectConfiguration effect = part.Effect;
            if (effect == null || !effect.IsConfigured) return "未配置效果器，无法计算理论效果强度。";

            StringBuilder text = new StringBuilder();
            if (effect.RequiresEnemyEngagement)
            {
                text.AppendLine("触发限制：仅在当前攻击／能力范围内存在存活敌人时执行");
            }

            bool hasProjectile = effect.Projectile != null && effect.Projectile.IsConfigured;
            // Without a configured projectile the effect is shown as settled directly; the
            // projectile count per execution appears only when it is above one.
            text.AppendLine("作用方式：" + (hasProjectile ? BuildDeliveryDisplayName(effect, false) : "直接结算")
                + (hasProjectile && effect.SimultaneousProjectileCount > 1 ? $"，每次 {effect.SimultaneousProjectileCount} 发" : string.Empty));
            text.AppendLine("对敌：" + BuildEnemyEffectDetail(effect, part));
            text.AppendLine("对友：" + BuildFriendlyEffectDetail(effect, part));
            text.Append("两侧效果独立配置；范围器不支持对应阵营时，该侧不会实际生效。");
            return text.ToString();
        }

        /// <summary>
        /// Compact head label made of the enemy and friendly summaries, followed by delivery and
        /// projectile count only when a configured projectile exists.
        /// </summary>
        private static string BuildCompactEffectText(PlantHybridPartAsset part)
        {
            PlantAbilityEffectConfiguration effect = part.Effect;
            if (effect == null || !effect.IsConfigured) return "未配置";
            string delivery = effect.Projectile != null && effect.Projectile.IsConfigured
                ? "｜" + BuildDeliveryDisplayName(effect, true) + (effect.SimultaneousProjectileCount > 1 ? $"｜{effect.SimultaneousProjectileCount}发" : string.Empty)
                : string.Empty;
            return "敌" + BuildEnemyCompact(effect, part) + "｜友" + BuildFriendlyCompact(effect, part) + delivery;
        }

        /// <summary>
        /// Power and duration are read from the part, not from the effect configuration. The extra
        /// instant damage is appended to slow, vulnerability, stun and attack-slow lines only when
        /// supported and positive; damage and burn lines omit it.
        /// </summary>
        private static string BuildEnemyEffectDetail(PlantAbilityEffectConfiguration effect, PlantHybridPartAsset part)
        {
            float power = part.EnemyAbilityPower;
            float duration = part.EnemyEffectDuration;
            string buffDamage = effect.SupportsHostileBuffDamage && effect.HostileBuffDamage > 0f
                ? "，并造成 " + Format(effect.HostileBuffDamage) + " 即时伤害"
                : string.Empty;
            switch (effect.EnemyEffectType)
            {
                case PlantAbilityEnemyEffectType.Damage:
                    return "造成 " + Format(power) + " 伤害";
                case PlantAbilityEnemyEffectType.MovementSlow:
                    return "移动减速 " + FormatPercent(power) + "，持续 " + Format(duration) + " 秒" + buffDamage;
                case PlantAbilityEnemyEffectType.Vulnerability:
                    return "易伤 " + FormatPercent(power) + "，持续 " + Format(duration) + " 秒" + buffDamage;
                case PlantAbilityEnemyEffectType.Stun:
                    return "眩晕 " + Format(duration) + " 秒" + buffDamage;
                case PlantAbilityEnemyEffectType.AttackSpeedSlow:
                    return "攻击减速 " + FormatPercent(power) + "，持续 " + Format(duration) + " 秒" + buffDamage;
                case PlantAbilityEnemyEffectType.Burn:
                    return "在 " + Format(duration) + " 秒内燃烧造成 " + Format(power) + " 伤害";
                default:
                    return "无效果";
            }
        }

        private static string BuildFriendlyEffectDetail(PlantAbilityEffectConfiguration effect, PlantHybridPartAsset part)
        {
            float power = part.FriendlyAbilityPower;
            float duration = part.FriendlyEffectDuration;
            switch (effect.FriendlyEffectType)
            {
                case PlantAbilityFriendlyEffectType.Heal:
                    return "恢复 " + Format(power) + " 生命（溢出转临时护盾）";
                case PlantAbilityFriendlyEffectType.AllActionHaste:
                    return "全行动加速 " + FormatPercent(power) + "，持续 " + Format(duration) + " 秒";
                case PlantAbilityFriendlyEffectType.Shield:
                    return "给予 " + Format(power) + " 护盾，持续 " + Format(duration) + " 秒";
                case PlantAbilityFriendlyEffectType.Invincible:
                    return "无敌 " + Format(duration) + " 秒";
                case PlantAbilityFriendlyEffectType.CleanseAndInspire:
                    return "净化、刷新并免控 " + Format(duration) + " 秒";
                case PlantAbilityFriendlyEffectType.AttackSpeedHaste:
                    return "攻击加速 " + FormatPercent(power) + "，持续 " + Format(duration) + " 秒";
                case PlantAbilityFriendlyEffectType.GrantGrowth:
                    return "给予未成熟植物 " + Format(power) + " 成长值";
                default:
                    return "无效果";
            }
        }

        private static string BuildEnemyCompact(PlantAbilityEffectConfiguration effect, PlantHybridPartAsset part)
        {
            // Shortens the detailed line by rewriting its duration phrase to "/" and the seconds
            // word to "s". If the wording in the detail builders changes, these replacements no
            // longer shorten it.
            return BuildEnemyEffectDetail(effect, part).Replace("，持续 ", "/").Replace(" 秒", "s");
        }

        private static string BuildFriendlyCompact(PlantAbilityEffectConfiguration effect, PlantHybridPartAsset part)
        {
            return BuildFriendlyEffectDetail(effect, part).Replace("，持续 ", "/").Replace(" 秒", "s");
        }

        /// <summary>
        /// Compact trigger label. For damaged triggers the rate is shown as an upper bound and is
        /// dropped when the rate is NaN.
        /// </summary>
        private static string BuildCompactTriggerText(PlantAbilityTriggerConfiguration trigger)
        {
            if (trigger == null || !trigger.IsConfigured) return "未配置";
            float rate = CalculateExecutionRate(trigger);
            switch (trigger.Type)
            {
                case PlantAbilityTriggerType.Interval:
                    // Night-only interval triggers get a prefix; their rate is not scaled by the
                    // share of night.
                    string timing = trigger.Timing == PlantEffectTiming.NightOnly ? "夜间 " : string.Empty;
                    return $"{timing}每{Format(trigger.Interval)}s ×{trigger.TriggerCount}｜{Format(rate)}/s";
                case PlantAbilityTriggerType.Damaged:
                    string cooldown = trigger.Cooldown > 0f
                        ? "受击 CD" + Format(trigger.Cooldown)
                        : "受击无CD";
                    string rateText = float.IsNaN(rate) ? string.Empty : "｜≤" + Format(rate) + "/s";
                    return $"{cooldown}｜×{trigger.TriggerCount}{rateText}";
                case PlantAbilityTriggerType.SelfDeath:
                    return trigger.SelfDeathDelay > 0f
                        ? $"自身死亡 延迟{Format(trigger.SelfDeathDelay)}s｜×{trigger.TriggerCount}"
                        : $"自身死亡｜×{trigger.TriggerCount}";
                case PlantAbilityTriggerType.PlayerAttack:
                    return $"Player每攻{trigger.PlayerAttackInterval}次｜×{trigger.TriggerCount}";
                case PlantAbilityTriggerType.Watered:
                    return $"被浇灌｜×{trigger.TriggerCount}";
                default:
                    return "未配置";
            }
        }

        /// <summary>
        /// Detailed trigger text. Interval triggers show their rate and damaged triggers a cap.
        /// Death, player-attack and all remaining types, watering among them through the final
        /// branch, state that no fixed DPS/HPS exists.
        /// </summary>
        private static string BuildTriggerText(PlantAbilityTriggerConfiguration trigger)
        {
            if (trigger == null || !trigger.IsConfigured) return "未配置触发器，无法计算理论执行频率。";

            float burstDuration = CalculateBurstDuration(trigger);
            float rate = CalculateExecutionRate(trigger);
            StringBuilder text = new StringBuilder();
            if (trigger.Type == PlantAbilityTriggerType.Interval)
            {
                text.AppendLine("触发周期：" + Format(trigger.Interval) + " 秒/组");
                AppendBurst(text, trigger, burstDuration);
                text.AppendLine("生效时理论执行频率：" + Format(rate) + " 次/秒");
                text.AppendLine("等效执行倍率：×" + Format(rate) + "（相对每秒 1 次）");
                // Warns only when the burst exceeds the interval beyond tolerance, the same case
                // in which CalculateExecutionRate stretched the cycle.
                if (burstDuration > trigger.Interval + BurstComparisonEpsilon)
                {
                    text.AppendLine("注意：组内执行跨过下个周期时，重叠触发组会被跳过，已按实际门控折算。");
                }
                text.Append(trigger.Timing == PlantEffectTiming.NightOnly
                    ? "仅表示夜间激活时的频率，未乘昼夜时间占比。"
                    : "实际 DPS/HPS 还需乘效果器单次强度与范围器实际目标数。");
            }
            else if (trigger.Type == PlantAbilityTriggerType.Damaged)
            {
                text.AppendLine(trigger.Cooldown > 0f
                    ? "受击冷却：" + Format(trigger.Cooldown) + " 秒"
                    : "受击冷却：0 秒");
                AppendBurst(text, trigger, burstDuration);
                text.AppendLine(float.IsNaN(rate)
                    ? "配置内执行频率上限：不封顶"
                    : "配置允许的执行频率上限：" + Format(rate) + " 次/秒");
                text.Append("受击触发没有固定 DPS/HPS；实际频率还受敌方命中频率限制。");
            }
            else if (trigger.Type == PlantAbilityTriggerType.SelfDeath)
            {
                text.AppendLine("触发条件：自身死亡");
                text.AppendLine("死亡后延迟：" + Format(trigger.SelfDeathDelay) + " 秒");
                text.AppendLine("每个生命周期：1 组");
                AppendBurst(text, trigger, burstDuration);
                text.AppendLine("固定 DPS/HPS：不可计算");
                text.Append("实际总收益取决于每组触发次数、效果器与当时的有效目标数。");
            }
            else if (trigger.Type == PlantAbilityTriggerType.PlayerAttack)
            {
                text.AppendLine($"触发条件：Player 每累计攻击 {trigger.PlayerAttackInterval} 次");
                AppendBurst(text, trigger, burstDuration);
                text.AppendLine("固定 DPS/HPS：不可计算");
                text.Append($"每 {trigger.PlayerAttackInterval} 次攻击触发 {trigger.TriggerCount} 次；" +
                    "实际频率取决于 Player 的攻击频率，连发尚未结束时到达的新门槛不会重开触发组。");
            }
            else
            {
                text.AppendLine("触发条件：所在田地实际增加储水");
                AppendBurst(text, trigger, burstDuration);
                text.AppendLine("固定 DPS/HPS：不可计算");
                text.Append("实际频率取决于浇灌频率；田地已满而未增加储水时不会触发。连发尚未结束时不会重开触发组。");
            }

            return text.ToString();
        }

        /// <summary>
        /// Compact range label with its target multiplier. Shaped enemy ranges show the computed
        /// grid cap, and nearest-target ranges show their configured count.
        /// </summary>
        private static string BuildCompactRangeText(PlantAbilityRangeConfiguration range)
        {
            if (range == null || !range.IsConfigured) return "未配置";
            switch (range.Type)
            {
                case PlantAbilityRangeType.NearestEnemy:
                    return $"最近敌人 R{Format(range.Radius)}｜×{range.TargetCount}";
                case PlantAbilityRangeType.AdjacentAllies:
                    return "友方十字｜×4";
                case PlantAbilityRangeType.TriggerSource:
                    return "触发来源 R" + Format(range.Radius) + "｜×1";
                case PlantAbilityRangeType.Self:
                    return "自身｜×1";
                case PlantAbilityRangeType.PlayerAttackTarget:
                    return "Player攻击目标 R" + Format(range.Radius) + "｜×1";
                case PlantAbilityRangeType.Player:
                    return "Player R" + Format(range.Radius) + "｜×1";
                case PlantAbilityRangeType.NearbyAlliesIncludingSelf:
                    return "友方九宫格｜×8";
                case PlantAbilityRangeType.EnemiesInRadius:
                    return $"范围敌人 R{Format(range.Radius)}｜×{CalculateTargetCap(range)}";
                case PlantAbilityRangeType.EnemiesInAnnulus:
                    return $"圆环敌人 R{Format(range.InnerRadius)}–{Format(range.OuterRadius)}｜×{CalculateTargetCap(range)}";
                case PlantAbilityRangeType.NearestEnemiesInAnnulus:
                    return $"圆环最近敌人 R{Format(range.InnerRadius)}–{Format(range.OuterRadius)}｜×{range.TargetCount}";
                case PlantAbilityRangeType.FastestEnemy:
                    return "最快敌人 R" + Format(range.Radius) + "｜×1";
                default:
                    return "未配置";
            }
        }

        /// <summary>
        /// Detailed range text. Types without a case still get the trailing multiplier lines, using
        /// CalculateTargetCap's result.
        /// </summary>
        private static string BuildRangeText(PlantAbilityRangeConfiguration range)
        {
            if (range == null || !range.IsConfigured) return "未配置范围器，无法计算理论目标倍率。";
            int targetCap = CalculateTargetCap(range);
            StringBuilder text = new StringBuilder();
            switch (range.Type)
            {
                case PlantAbilityRangeType.NearestEnemy:
                    text.AppendLine("搜索半径：" + Format(range.Radius) + " 米");
                    text.AppendLine($"理论目标上限：{targetCap} 个敌人");
                    break;
                case PlantAbilityRangeType.AdjacentAllies:
                    text.AppendLine("友方目标格：上下左右 4 格（不含自身格）");
                    text.AppendLine("理论目标上限：4 株友方植物");
                    break;
                case PlantAbilityRangeType.TriggerSource:
                    text.AppendLine("目标：本次触发来源");
                    text.AppendLine("来源距离限制：" + Format(range.Radius) + " 米");
                    text.AppendLine("理论目标上限：1");
                    break;
                case PlantAbilityRangeType.Self:
                    text.AppendLine("目标：自身");
                    text.AppendLine("理论目标上限：1");
                    break;
                case PlantAbilityRangeType.PlayerAttackTarget:
                    text.AppendLine("目标：Player 本次攻击目标");
                    text.AppendLine("目标距离限制：" + Format(range.Radius) + " 米");
                    text.AppendLine("理论目标上限：1；需搭配 Player 攻击触发器");
                    break;
                case PlantAbilityRangeType.Player:
                    text.AppendLine("Player 搜索半径：" + Format(range.Radius) + " 米");
                    text.AppendLine("理论目标上限：1 个最近的 Player");
                    break;
                case PlantAbilityRangeType.NearbyAlliesIncludingSelf:
                    text.AppendLine("友方目标格：周围 8 格（不含自身格）");
                    text.AppendLine("理论目标上限：8 株友方植物");
                    break;
                case PlantAbilityRangeType.EnemiesInRadius:
                    text.AppendLine("敌方范围半径：" + Format(range.Radius) + " 米");
                    text.AppendLine($"理论目标上限：{targetCap} 个敌人（按 1 米格距且每格 1 个）");
                    break;
                case PlantAbilityRangeType.EnemiesInAnnulus:
                    text.AppendLine("敌方圆环范围：" + Format(range.InnerRadius) + "–" + Format(range.OuterRadius) + " 米");
                    text.AppendLine($"理论目标上限：{targetCap} 个敌人（按 1 米格距且每格 1 个）");
                    break;
                case PlantAbilityRangeType.NearestEnemiesInAnnulus:
                    text.AppendLine("敌方圆环范围：" + Format(range.InnerRadius) + "–" + Format(range.OuterRadius) + " 米");
                    text.AppendLine($"目标：圆环内距离植物最近的 {range.TargetCount} 个存活敌人");
                    text.AppendLine($"理论目标上限：{targetCap} 个敌人");
                    break;
                case PlantAbilityRangeType.FastestEnemy:
                    text.AppendLine("敌方搜索半径：" + Format(range.Radius) + " 米");
                    text.AppendLine("目标：实际移动速度最快的存活敌人（同速取更近者）");
                    text.AppendLine("理论目标上限：1");
                    break;
            }
            text.AppendLine($"理论群体倍率上限：×{targetCap}");
            text.Append("实际倍率等于有效目标数；上限假设每个目标都能完整承受效果。");
            return text.ToString();
        }

        /// <summary>
        /// A group of one execution prints a single line; larger groups also print the repeat
        /// interval and the burst length.
        /// </summary>
        private static void AppendBurst(StringBuilder text, PlantAbilityTriggerConfiguration trigger, float burstDuration)
        {
            if (trigger.TriggerCount <= 1)
            {
                text.AppendLine("每组执行：1 次");
                return;
            }

            text.AppendLine($"每组执行：{trigger.TriggerCount} 次");
            text.AppendLine("组内间隔：" + Format(trigger.RepeatInterval) + " 秒；组内持续 " + Format(burstDuration) + " 秒");
        }

        /// <summary>
        /// Time from the first to the last execution in a group is (count − 1) × repeat interval,
        /// e.g. 3 executions 0.5 s apart last 1 s; a single execution lasts 0.
        /// </summary>
        private static float CalculateBurstDuration(PlantAbilityTriggerConfiguration trigger)
        {
            return trigger == null || trigger.TriggerCount <= 1 ? 0f : (trigger.TriggerCount - 1) * trigger.RepeatInterval;
        }

        private static float CalculateBaselineCoverage(float duration)
        {
            return Mathf.Clamp01(Mathf.Max(0f, duration) * BaselineExecutionsPerSecond);
        }

        /// <summary>
        /// Counts integer cells within the radius, excluding the centre cell. Radius 1 gives 4
        /// cells, and radius 1.5 gives 8 because squared distances 1 and 2 fit under 2.25. Radius 0
        /// gives 0, which leaves the enemy cap at zero.
        /// </summary>
        private static int CalculateGridCellCap(float radius)
        {
            float safeRadius = Mathf.Max(0f, radius);
            // The epsilon keeps cells lying exactly on the circle, such as (1,0) at radius 1,
            // inside despite float error.
            float squaredRadius = safeRadius * safeRadius + BurstComparisonEpsilon;
            int extent = Mathf.CeilToInt(safeRadius);
            int count = 0;
            for (int dx = -extent; dx <= extent; dx++)
            {
                for (int dz = -extent; dz <= extent; dz++)
                {
                    if (dx == 0 && dz == 0) continue;
                    if (dx * dx + dz * dz <= squaredRadius) count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Counts cells whose squared distance lies between the inner and outer squares, with both
        /// bounds widened by the epsilon. Unlike the radius count, the centre is included when the
        /// inner radius is 0: inner 0, outer 1 gives 5, and inner 1, outer 2 gives 12. An outer
        /// radius below the inner one is raised to it.
        /// </summary>
        private static int CalculateAnnulusCellCap(float innerRadius, float outerRadius)
        {
            float safeInner = Mathf.Max(0f, innerRadius);
            float safeOuter = Mathf.Max(safeInner, outerRadius);
            float minimumSquared = Mathf.Max(0f, safeInner * safeInner - BurstComparisonEpsilon);
            float maximumSquared = safeOuter * safeOuter + BurstComparisonEpsilon;
            int extent = Mathf.CeilToInt(safeOuter);
            int count = 0;
            for (int dx = -extent; dx <= extent; dx++)
            {
                for (int dz = -extent; dz <= extent; dz++)
                {
                    float distanceSquared = dx * dx + dz * dz;
                    if (distanceSquared >= minimumSquared && distanceSquared <= maximumSquared) count++;
                }
            }

            // At least one target is reported even when no cell falls inside the ring.
            return Mathf.Max(1, count);
        }

        /// <summary>
        /// Delivery part of the family key. It is "Direct" without a configured projectile;
        /// otherwise it combines damage mode, movement mode and whether the projectile pierces.
        /// </summary>
        private static string BuildDeliveryFamilyKey(PlantAbilityEffectConfiguration effect)
        {
            ProjectileDefinition projectile = effect != null ? effect.Projectile : null;
            if (projectile == null || !projectile.IsConfigured) return "Direct";
            return $"{projectile.DamageMode}/{projectile.MovementMode}/" + (projectile.CanPierce ? "Piercing" : "Impact");
        }

        /// <summary>
        /// Readable delivery name, with unlisted movement modes falling back to the enum name. Area
        /// projectiles add their landing radius, in short or long form depending on the compact
        /// flag.
        /// </summary>
        private static string BuildDeliveryDisplayName(PlantAbilityEffectConfiguration effect, bool compact)
        {
            ProjectileDefinition projectile = effect != null ? effect.Projectile : null;
            if (projectile == null || !projectile.IsConfigured) return "直接";
            string movement;
            switch (projectile.MovementMode)
            {
                case ProjectileMovementMode.Linear: movement = "直线"; break;
                case ProjectileMovementMode.Homing: movement = "追踪"; break;
                case ProjectileMovementMode.Parabolic: movement = "抛物线"; break;
                case ProjectileMovementMode.SkyDrop: movement = "直上直下"; break;
                case ProjectileMovementMode.GroundSpike: movement = "地刺"; break;
                default: movement = projectile.MovementMode.ToString(); break;
            }
            if (projectile.DamageMode != ProjectileDamageMode.Area) return movement + "弹";
            return compact
                ? movement + "AOE R" + Format(projectile.AreaRadius)
                : movement + " AOE（落点半径 " + Format(projectile.AreaRadius) + " 米）";
        }

        /// <summary>
        /// Up to two decimals with trailing zeros dropped, e.g. 1.5 gives "1.5" and 2 gives "2",
        /// using the current culture's number format.
        /// </summary>
        private static string Format(float value) { return value.ToString("0.##"); }

        /// <summary>
        /// The value is stored as a fraction: 0.25 becomes "25%", keeping at most one decimal.
        /// </summary>
        private static string FormatPercent(float value) { return $"{value * 100f:0.#}%"; }

        /// <summary>
        /// Result of one composite calculation. Each strength equals its per-target value ×
        /// ExecutionMultiplier × its target cap, and the text builders hide a side whose cap is 0.
        /// </summary>
        private struct CompositeStrength
        {
            public float EnemyPerTarget;
            public float FriendlyPerTarget;
            public float ExecutionMultiplier;
            public int EnemyTargetCap;
            public int FriendlyTargetCap;
            public float EnemyStrength;
            public float FriendlyStrength;
            public string UnitSuffix;
        }
    }
}
