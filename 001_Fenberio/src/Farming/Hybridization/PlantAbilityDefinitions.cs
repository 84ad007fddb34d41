/*
 * Defines plant abilities as three parts, a trigger, a range and an effect, and the module
 * contracts behind them. A trigger module builds a per-plant runtime that is ticked and disposed.
 * A range module fills a caller-supplied list of CharacterHealth targets, and an effect module
 * reads those targets read-only. Enums are stored by position, so new members go at the end.
 */
using System;
using System.Collections.Generic;
using Fenberio.Combat;
using Fenberio.Farming;
using UnityEngine;

namespace Fenberio.Farming.Hybridization
{
    /// <summary>
    /// None is member zero, so an unset trigger reads as unconfigured. According to its label,
    /// PlayerAttack fires Y times for every X attacks made by the player.
    /// </summary>
    public enum PlantAbilityTriggerType
    {
        [InspectorName("未配置")]
        None,
        [InspectorName("时间间隔")]
        Interval,
        [InspectorName("受到伤害时")]
        Damaged,
        [InspectorName("自身死亡时")]
        SelfDeath,
        [InspectorName("Player 每攻击 X 次触发 Y 次")]
        PlayerAttack,
        [InspectorName("被浇灌时")]
        Watered
    }

    /// <summary>
    /// The Inspector labels carry the geometry: NearestEnemy and FastestEnemy search within a
    /// radius, the annulus kinds search the ring between two radii, and AdjacentAllies covers the
    /// four cross-shaped neighbours, excluding the plant itself.
    /// </summary>
    public enum PlantAbilityRangeType
    {
        [InspectorName("未配置")]
        None,
        [InspectorName("半径内最近敌人")]
        NearestEnemy,
        [InspectorName("十字型友方植物（不含自身）")]
        AdjacentAllies,
        [InspectorName("本次触发来源")]
        TriggerSource,
        [InspectorName("自身")]
        Self,
        [InspectorName("Player 攻击目标")]
        PlayerAttackTarget,
        [InspectorName("半径内 Player")]
        Player,
        [InspectorName("九宫格型友方植物（不含自身）")]
        NearbyAlliesIncludingSelf,
        [InspectorName("半径内全部敌人")]
        EnemiesInRadius,
        [InspectorName("圆环内全部敌人")]
        EnemiesInAnnulus,
        [InspectorName("半径内速度最快敌人")]
        FastestEnemy,
        [InspectorName("圆环内最近 N 个敌人")]
        NearestEnemiesInAnnulus,
        /// <summary>
        /// Serialized by position, so this stays after NearestEnemiesInAnnulus.
        /// </summary>
        [InspectorName("直线方向上的第一个友方")]
        FirstAllyInLineToward
    }

    /// <summary>
    /// Each label pairs a hostile and a friendly outcome. For example, Shield means shield or
    /// vulnerability, Invincible means enemy stun or ally invincibility, and GrantGrowth means
    /// growth or burn. The two enums below name each side separately.
    /// </summary>
    public enum PlantAbilityEffectType
    {
        [InspectorName("未配置")]
        None,
        [InspectorName("生命调制（投射）")]
        Damage,
        [InspectorName("生命调制（直接）")]
        Heal,
        [InspectorName("全行动节奏调制")]
        Slow,
        [InspectorName("护盾／易伤")]
        Shield,
        [InspectorName("敌眩晕／友无敌")]
        Invincible,
        [InspectorName("眩晕／净化刷新")]
        Stun,
        [InspectorName("攻击节奏调制")]
        AttackSpeedBuff,
        [InspectorName("成长／燃烧")]
        GrantGrowth
    }

    /// <summary>
    /// Because this is a flags type, a value can hold both relations at once. Both equals 3, so
    /// checks need a bitwise test, unlike PlantAbilityTargetRelation, which holds exactly one
    /// value.
    /// </summary>
    [Flags]
    public enum PlantAbilitySupportedRelations
    {
        None = 0,
        Hostile = 1 << 0,
        Friendly = 1 << 1,
        Both = Hostile | Friendly
    }

    /// <summary>
    /// Unsupported is member zero, so a default value never counts as friendly or hostile.
    /// </summary>
    public enum PlantAbilityTargetRelation
    {
        Unsupported,
        Friendly,
        Hostile
    }

    public enum PlantAbilityEnemyEffectType
    {
        [InspectorName("无对敌效果")]
        None,
        [InspectorName("造成伤害")]
        Damage,
        [InspectorName("移动减速")]
        MovementSlow,
        [InspectorName("施加易伤")]
        Vulnerability,
        [InspectorName("眩晕")]
        Stun,
        [InspectorName("攻击减速")]
        AttackSpeedSlow,
        [InspectorName("持续燃烧")]
        Burn
    }

    public enum PlantAbilityFriendlyEffectType
    {
        [InspectorName("无对友效果")]
        None,
        [InspectorName("恢复生命")]
        Heal,
        [InspectorName("全行动加速")]
        AllActionHaste,
        [InspectorName("给予护盾")]
        Shield,
        [InspectorName("无敌")]
        Invincible,
        [InspectorName("净化、刷新并免控")]
        CleanseAndInspire,
        [InspectorName("攻击加速")]
        AttackSpeedHaste,
        [InspectorName("给予成长值")]
        GrantGrowth
    }

    public interface IPlantAbilityPartDefinition
    {
        PlantAbilityTriggerConfiguration Trigger { get; }
        PlantAbilityRangeConfiguration Range { get; }
        PlantAbilityEffectConfiguration Effect { get; }
    }

    public interface IPlantAbilityTriggerModule
    {
        string DisplayName { get; }
        string ModuleType { get; }
        string ConfigurationGuide { get; }
        float TriggerInterval { get; }
        int TriggerCount { get; }
        float RepeatInterval { get; }
        string BuildSummary();
        /// <summary>
        /// Builds a runtime tied to one PlantHybridRuntime; because it is IDisposable, whoever
        /// creates it must call Dispose.
        /// </summary>
        IPlantAbilityTriggerRuntime CreateRuntime(PlantHybridRuntime runtime);
    }

    public interface IPlantAbilityRangeModule
    {
        string DisplayName { get; }
        string ModuleType { get; }
        string ConfigurationGuide { get; }
        string BuildSummary();
        /// <summary>
        /// Writes into a list the caller owns, so no list is allocated per call; whether the list
        /// is cleared first is up to the implementation.
        /// </summary>
        int CollectTargets(PlantAbilityContext context, List<CharacterHealth> targets);
    }

    public interface IPlantAbilityEffectModule
    {
        string DisplayName { get; }
        string ModuleType { get; }
        string ConfigurationGuide { get; }
        string BuildSummary();
        /// <summary>
        /// Receives targets read-only, so it cannot change the set that was collected.
        /// </summary>
        int Apply(PlantAbilityContext context, IReadOnlyList<CharacterHealth> targets);
    }

    public interface IPlantAbilityTriggerRuntime : IDisposable
    {
        void Tick(float deltaTime);
    }

    /// <summary>
    /// This does not derive from IPlantAbilityTriggerRuntime, so a runtime opts in by implementing
    /// both, and callers must type-test before calling RefreshCooldown.
    /// </summary>
    public interface IPlantAbilityRefreshableTriggerRuntime
    {
        void RefreshCooldown();
    }
}
