/*
 * Describes one plant ability effect as two independent halves, an enemy-side effect and a
 * friendly-side effect, chosen per target by resolving the source's relation to it. Unity
 * serializes the fields; after each load, a single legacy paired type is mapped once onto the two
 * halves and then cleared. Apply sends a target list either straight through ApplyDirect or, when
 * a configured projectile and a runtime projectile attack exist, through ApplyViaProjectile. That
 * path fires bullets whose impact callbacks reach the same ApplySingleTarget dispatcher. Power and
 * duration come from the context runtime unless fixed override values are passed in, and the
 * projectile path uses this to freeze values at cast time.
 */
using System;
using System.Collections.Generic;
using Fenberio.Audio;
using Fenberio.Combat;
using Fenberio.Managers;
using UnityEngine;

namespace Fenberio.Farming.Hybridization
{
    /// <summary>两侧效果各自独立；互相为 None 时不影响该侧目标。</summary>
    [Serializable]
    public sealed class PlantAbilityEffectConfiguration : IPlantAbilityEffectModule, ISerializationCallbackReceiver
    {
        /// <summary>
        /// Share of overflow healing that ApplyFriendlyHealing turns into a shield. For example, a
        /// heal of 30 on a target missing 10 health heals 10, and the remaining 20 becomes a
        /// 10-point shield lasting Duration seconds.
        /// </summary>
        public const float OverhealShieldRatio = 0.5f;

        /// <summary>
        /// Legacy paired type. It stays non-None only until MigrateLegacyTypeIfNeeded,
        /// ConfigureEffectTypes or ConfigureTimedStatus resets it. While it is set, InferLegacyType
        /// returns it unchanged, and ApplyAdaptiveTimedStatus branches on it directly.
        /// </summary>
        [SerializeField, HideInInspector, Tooltip("旧版成对效果器类型；只用于将已有部件资产迁移为独立的对敌／对友效果。")]
        private PlantAbilityEffectType type;

        /// <summary>
        /// Setting this to None turns off the hostile branch, and ApplyEnemyEffect then returns
        /// false. Together with friendlyEffectType, it decides IsConfigured.
        /// </summary>
        [SerializeField, Tooltip("只在效果器作用于敌方目标时执行；与对友效果完全独立。")]
        private PlantAbilityEnemyEffectType enemyEffectType;

        [SerializeField, Tooltip("只在效果器作用于友方目标时执行；与对敌效果完全独立。")]
        private PlantAbilityFriendlyEffectType friendlyEffectType;

        /// <summary>
        /// Within this class the flag is only exposed through RequiresEnemyEngagement, changed by
        /// ConfigureEnemyEngagementRequirement and shown as a prefix in BuildSummary.
        /// </summary>
        [SerializeField, Tooltip("勾选后，仅当植物当前攻击／能力范围内存在存活敌人时，该效果器才允许执行。")]
        private bool requiresEnemyEngagement;

        /// <summary>
        /// Apply uses the projectile path only when this is non-null, its own IsConfigured is true,
        /// and the context runtime has a ProjectileAttack. In any other case the effect is settled
        /// directly.
        /// </summary>
        [SerializeField, Tooltip("留空时直接结算；配置后由子弹把当前双向效果送到目标。命中友方时仍使用友方分支。")]
        private ProjectileDefinition projectile;

        /// <summary>
        /// Visual for the enemy side. ResolveAppliedEffectPrefab returns it for Hostile targets.
        /// The Burn branch also falls back to it when burnEffectPrefab is null.
        /// </summary>
        [SerializeField, Tooltip("能力成功作用于敌方目标后，在目标身上附加或播放。现有资产原来的“效果预制体”会保留在这里。")]
        private GameObject effectPrefab;

        [SerializeField, Tooltip("能力成功作用于友方目标后，在目标身上附加或播放；留空则友方不播放通用附加效果特效。")]
        private GameObject friendlyEffectPrefab;

        /// <summary>
        /// Passed to AddStun. Both stun paths skip the generic ShowEffectVisual, so a stunned
        /// target never gets both this and effectPrefab from the same hit.
        /// </summary>
        [SerializeField, Tooltip("敌方分支实际施加眩晕时显示。与友方无敌／净化表现分开配置，同一目标重复眩晕不会叠加多份。")]
        private GameObject stunEffectPrefab;

        [SerializeField, Tooltip("成长／燃烧效果器命中敌方并施加燃烧时显示；与友方成长表现分开配置。")]
        private GameObject burnEffectPrefab;

        [SerializeField, Tooltip("植物施放能力瞬间在自身播放的特效；留空则不播放。")]
        private GameObject castEffectPrefab;
        [SerializeField] private Vector3 castEffectSpawnOffset;
        /// <summary>
        /// Read through CastEffectScale, which floors it at 0.01, so a zero or negative value in
        /// the asset cannot collapse the cast visual.
        /// </summary>
        [SerializeField] private float castEffectScale = 1f;

        /// <summary>
        /// Handed unchanged to TryFireSupplemental on every projectile launch.
        /// </summary>
        [SerializeField] private Vector3 projectileSpawnOffset = new Vector3(0f, 0.55f, 0f);
        /// <summary>
        /// Read through SimultaneousProjectileCount, which clamps it to at least 1, so 0 or a
        /// negative value still fires one bullet.
        /// </summary>
        [SerializeField, Tooltip("一次攻击同时生成的子弹数量。所有子弹以瞄准方向为中心对称展开。")]
        private int simultaneousProjectileCount = 1;

        [SerializeField, Tooltip("相邻两发子弹的角度差。例如 2 发、30 度时分别为 -15 度与 +15 度。")]
        private float adjacentProjectileAngle;

        /// <summary>
        /// Handed to the projectile only when the enemy side is Damage; other enemy effects fire
        /// with 0. Direct damage hits also pass KnockbackStrength. Bonus status damage passes 0.
        /// </summary>
        [SerializeField, Tooltip("目标原击退组件距离的倍率：0 不击退，1 使用原距离，2 为两倍距离。击退时长与曲线仍读取目标的 CharacterKnockback。")]
        private float knockbackStrength = 1f;

        /// <summary>
        /// Read through Duration, floored at 0.05. ResolveEffectDuration falls back to it when
        /// there is no runtime, and the overheal shield in ApplyFriendlyHealing always lasts this
        /// long.
        /// </summary>
        [SerializeField, HideInInspector, Tooltip("旧版统一持续时间，仅用于把现有资产迁移到部件 SO 的对敌／对友持续时间。")]
        private float duration = 2f;

        /// <summary>
        /// Written only by ConfigureTimedStatus, clamped to 0..1 there and again in
        /// MovementSpeedMultiplier.
        /// </summary>
        [SerializeField, HideInInspector, Tooltip("旧版全行动速度倍率，仅保留资产兼容；新版直接读取部件的对敌减速比例与对友加速比例。")]
        private float movementSpeedMultiplier = 0.5f;

        /// <summary>
        /// Written only by ConfigureTimedStatus, floored at 0.05 there and again in
        /// AttackSpeedMultiplier.
        /// </summary>
        [SerializeField, HideInInspector, Tooltip("旧版攻击速度倍率，仅保留资产兼容；新版直接读取部件的对敌减攻速比例与对友加攻速比例。")]
        private float attackSpeedMultiplier = 1.5f;

        /// <summary>
        /// Added only for enemy types accepted by CanConfigureHostileBuffDamage. A negative value
        /// is read as 0 through HostileBuffDamage.
        /// </summary>
        [SerializeField, Tooltip("状态类效果器作用于敌方时，在施加减速、易伤、眩晕或减攻速之外额外造成的即时伤害。0 表示只施加状态；对友分支不会读取该值。")]
        private float hostileBuffDamage;

        /// <summary>
        /// Played at most once per Apply call, and only when at least one target was changed or one
        /// projectile was launched.
        /// </summary>
        [SerializeField] private SoundCue sound = new SoundCue();

        public PlantAbilityEnemyEffectType EnemyEffectType => enemyEffectType;
        public PlantAbilityFriendlyEffectType FriendlyEffectType => friendlyEffectType;
        public PlantAbilityEffectType Type => InferLegacyType();
        public bool RequiresEnemyEngagement => requiresEnemyEngagement;
        /// <summary>
        /// True when either side is not None. One side alone is enough, for example enemy Stun with
        /// friendly None.
        /// </summary>
        public bool IsConfigured => enemyEffectType != PlantAbilityEnemyEffectType.None || friendlyEffectType != PlantAbilityFriendlyEffectType.None;
        /// <summary>
        /// Requires both a non-null projectile and the projectile's own IsConfigured. A projectile
        /// reference that is not configured therefore counts as direct settlement.
        /// </summary>
        public bool UsesProjectileAnimation => IsConfigured && projectile != null && projectile.IsConfigured;
        /// <summary>
        /// True for any configured effect whose enemy side is not Damage and which fires no
        /// projectile. This includes an enemy side of None paired with a friendly effect.
        /// </summary>
        public bool UsesAuxiliaryAnimation => IsConfigured && enemyEffectType != PlantAbilityEnemyEffectType.Damage && !UsesProjectileAnimation;
        public ProjectileDefinition Projectile => projectile;
        public GameObject EnemyAppliedEffectPrefab => effectPrefab;
        public GameObject FriendlyAppliedEffectPrefab => friendlyEffectPrefab;
        public GameObject EffectPrefab => effectPrefab;
        public GameObject StunEffectPrefab => stunEffectPrefab;
        public GameObject BurnEffectPrefab => burnEffectPrefab;
        public GameObject CastEffectPrefab => castEffectPrefab;

        public Vector3 CastEffectSpawnOffset => castEffectSpawnOffset;
        public float CastEffectScale => Mathf.Max(0.01f, castEffectScale);
        public Vector3 ProjectileSpawnOffset => projectileSpawnOffset;
        /// <summary>
        /// Never below 1. ApplyViaProjectile and UsesMultipleProjectiles read this value rather
        /// than the raw field.
        /// </summary>
        public int SimultaneousProjectileCount => Mathf.Max(1, simultaneousProjectileCount);
        /// <summary>
        /// Negative angles read as 0. With 2 bullets and 30 degrees, the tooltip describes a spread
        /// of -15 and +15 degrees.
        /// </summary>
        public float AdjacentProjectileAngle => Mathf.Max(0f, adjacentProjectileAngle);
        public float KnockbackStrength => Mathf.Max(0f, knockbackStrength);
        public float HostileBuffDamage => Mathf.Max(0f, hostileBuffDamage);
        public bool SupportsHostileBuffDamage => HasHostileBuffDamageConfiguration;

        /// <summary>
        /// Floors for the legacy values. Duration never goes under 0.05 s, and
        /// AttackSpeedMultiplier never under 0.05. MovementSpeedMultiplier is clamped to 0..1.
        /// </summary>
        public float Duration => Mathf.Max(0.05f, duration);
        public float MovementSpeedMultiplier => Mathf.Clamp01(movementSpeedMultiplier);
        public float AttackSpeedMultiplier => Mathf.Max(0.05f, attackSpeedMultiplier);
        public SoundCue Sound => sound;

        /// <summary>
        /// Returns false for every relation, so this module never asks for a world popup.
        /// </summary>
        public bool ShowsWorldPopup(PlantAbilityTargetRelation relation) { return false; }

        public string DisplayName => BuildSummary();
        /// <summary>
        /// Label chosen only by IsConfigured, whichever sides are selected.
        /// </summary>
        public string ModuleType => IsConfigured ? "独立敌友效果器" : "未配置效果器";

        public string ConfigurationGuide
        {
            get
            {
                // Guide text depends only on whether any side is configured.
                if (!IsConfigured) return "请分别选择对敌效果与对友效果。";
                return "对敌与对友效果分别执行各自枚举；任一侧选择“无效果”时，该侧目标不会受到本效果器影响。";
            }
        }

        private bool IsDamage => enemyEffectType == PlantAbilityEnemyEffectType.Damage;
        /// <summary>
        /// Looks only at the enemy side, because bonus damage never reaches friendly targets.
        /// </summary>
        private bool HasHostileBuffDamageConfiguration => CanConfigureHostileBuffDamage(enemyEffectType);
        /// <summary>
        /// Any enemy effect except None and Damage counts as timed. On the friendly side, Heal and
        /// GrantGrowth are excluded because both act instantly.
        /// </summary>
        public bool UsesDuration => EnemyUsesDuration(enemyEffectType) || FriendlyUsesDuration(friendlyEffectType);
        private bool HasEffect => IsConfigured;
        /// <summary>
        /// Matches the Burn/GrantGrowth pair that ConfigureGrowth sets, but either side alone is
        /// enough.
        /// </summary>
        private bool IsGrowthEffect => enemyEffectType == PlantAbilityEnemyEffectType.Burn || friendlyEffectType == PlantAbilityFriendlyEffectType.GrantGrowth;
        private bool HasHostileStunBranch => enemyEffectType == PlantAbilityEnemyEffectType.Stun;
        private bool HasCastEffect => IsConfigured && castEffectPrefab != null;
        /// <summary>
        /// Needs only a non-null projectile. Apply additionally checks projectile.IsConfigured
        /// before it picks the projectile path.
        /// </summary>
        private bool UsesProjectile => HasEffect && projectile != null;
        private bool UsesMultipleProjectiles => UsesProjectile && SimultaneousProjectileCount > 1;

        /// <summary>
        /// Builds the inspector summary from the display names of both sides. A projectile marker
        /// is appended when UsesProjectileAnimation holds, then bonus damage formatted with "0.##",
        /// then the engagement prefix. For example, enemy Stun with bonus damage 12.5 and
        /// engagement on yields the engagement prefix, both side names, and a bonus clause showing
        /// 12.5. With friendly Heal it still shows 12.5, because the bonus is tied to the enemy
        /// side only.
        /// </summary>
        public string BuildSummary()
        {
            if (!IsConfigured) return "未配置效果器";
            string allowedCapabilities = "对敌：" + GetEnemyEffectDisplayName(enemyEffectType)
                + "／对友：" + GetFriendlyEffectDisplayName(friendlyEffectType);
            if (UsesProjectileAnimation) allowedCapabilities += "（投射）";
            // 额外伤害只属于敌方分支；友方分支无论面板中如何切换，摘要都不能显示或描述伤害。
            if (HasHostileBuffDamageConfiguration && HostileBuffDamage > 0f) allowedCapabilities += "；对敌附加 " + HostileBuffDamage.ToString("0.##") + " 伤害";
            return requiresEnemyEngagement
                ? "接敌时触发 · " + allowedCapabilities
                : allowedCapabilities;
        }

        public void ConfigureEnemyEngagementRequirement(bool required)
        {
            requiresEnemyEngagement = required;
        }

        /// <summary>
        /// Both arguments may be null. A null friendly prefab means friendly hits show no generic
        /// visual, and a null enemy prefab leaves Burn without a fallback.
        /// </summary>
        public void ConfigureAppliedEffectPrefabs(GameObject enemyAppliedEffect, GameObject friendlyAppliedEffect)
        {
            effectPrefab = enemyAppliedEffect;
            friendlyEffectPrefab = friendlyAppliedEffect;
        }

        public void ConfigureHostileBuffDamage(float damage)
        {
            // Negative input is stored as 0, so the bonus damage step is skipped entirely.
            hostileBuffDamage = Mathf.Max(0f, damage);
        }

        /// <summary>
        /// Overload for the legacy type. It accepts the same five legacy types whose enemy halves
        /// MapLegacyType turns into MovementSlow, Vulnerability, Stun or AttackSpeedSlow, so both
        /// overloads agree after migration.
        /// </summary>
        public static bool CanConfigureHostileBuffDamage(PlantAbilityEffectType effectType)
        {
            return effectType == PlantAbilityEffectType.Slow
                || effectType == PlantAbilityEffectType.Shield
                || effectType == PlantAbilityEffectType.Invincible
                || effectType == PlantAbilityEffectType.Stun
                || effectType == PlantAbilityEffectType.AttackSpeedBuff;
        }

        public static bool CanConfigureHostileBuffDamage(PlantAbilityEnemyEffectType effectType)
        {
            // Damage and Burn are left out: Damage already deals damage, and the Burn branch
            // returns before the bonus step.
            return effectType == PlantAbilityEnemyEffectType.MovementSlow
                || effectType == PlantAbilityEnemyEffectType.Vulnerability
                || effectType == PlantAbilityEnemyEffectType.Stun
                || effectType == PlantAbilityEnemyEffectType.AttackSpeedSlow;
        }

        public void ConfigureEffectTypes(PlantAbilityEnemyEffectType enemyType, PlantAbilityFriendlyEffectType friendlyType)
        {
            enemyEffectType = enemyType;
            friendlyEffectType = friendlyType;
            // Clearing the legacy type stops InferLegacyType from returning the stale value. It
            // also stops MigrateLegacyTypeIfNeeded from acting on a later load.
            type = PlantAbilityEffectType.None;
        }
        /// <summary>
        /// Nothing needs writing back: the legacy field is already cleared after migration, and the
        /// new fields serialize directly.
        /// </summary>
        public void OnBeforeSerialize() { }

        public void OnAfterDeserialize()
        {
            // Runs after each Unity deserialization, so old assets are migrated in memory as soon
            // as they load.
            MigrateLegacyTypeIfNeeded();
        }

        /// <summary>
        /// Migrates only when the legacy type is set and both new sides are still None. If either
        /// new side has a value, the legacy field is left untouched and false is returned. For
        /// example, legacy Shield with both sides None becomes Vulnerability and Shield, the legacy
        /// field becomes None, and the result is true.
        /// </summary>
        public bool MigrateLegacyTypeIfNeeded()
        {
            if (type == PlantAbilityEffectType.None || enemyEffectType != PlantAbilityEnemyEffectType.None || friendlyEffectType != PlantAbilityFriendlyEffectType.None) return false;
            MapLegacyType(type, out enemyEffectType, out friendlyEffectType);
            type = PlantAbilityEffectType.None;
            return true;
        }

        /// <summary>
        /// Rebuilds a legacy type for callers that still read Type. The stored legacy value wins if
        /// it is set, and each known enemy/friendly pair maps back next. Otherwise the enemy side
        /// decides and the friendly side is the fallback. For example, enemy Stun with friendly
        /// Heal matches no pair, so EnemyToLegacyType gives Stun.
        /// </summary>
        private PlantAbilityEffectType InferLegacyType()
        {
            if (type != PlantAbilityEffectType.None) return type;
            // Damage/Heal is the one pair two legacy types share, so the projectile setting
            // decides between Damage and Heal.
            if (enemyEffectType == PlantAbilityEnemyEffectType.Damage && friendlyEffectType == PlantAbilityFriendlyEffectType.Heal) return UsesProjectileAnimation ? PlantAbilityEffectType.Damage : PlantAbilityEffectType.Heal;
            if (enemyEffectType == PlantAbilityEnemyEffectType.MovementSlow && friendlyEffectType == PlantAbilityFriendlyEffectType.AllActionHaste) return PlantAbilityEffectType.Slow;
            if (enemyEffectType == PlantAbilityEnemyEffectType.Vulnerability && friendlyEffectType == PlantAbilityFriendlyEffectType.Shield) return PlantAbilityEffectType.Shield;
            if (enemyEffectType == PlantAbilityEnemyEffectType.Stun && friendlyEffectType == PlantAbilityFriendlyEffectType.Invincible) return PlantAbilityEffectType.Invincible;
            if (enemyEffectType == PlantAbilityEnemyEffectType.Stun && friendlyEffectType == PlantAbilityFriendlyEffectType.CleanseAndInspire) return PlantAbilityEffectType.Stun;
            if (enemyEffectType == PlantAbilityEnemyEffectType.AttackSpeedSlow && friendlyEffectType == PlantAbilityFriendlyEffectType.AttackSpeedHaste) return PlantAbilityEffectType.AttackSpeedBuff;
            if (enemyEffectType == PlantAbilityEnemyEffectType.Burn && friendlyEffectType == PlantAbilityFriendlyEffectType.GrantGrowth) return PlantAbilityEffectType.GrantGrowth;
            return EnemyToLegacyType(enemyEffectType) != PlantAbilityEffectType.None ? EnemyToLegacyType(enemyEffectType) : FriendlyToLegacyType(friendlyEffectType);
        }

        /// <summary>
        /// Both outputs start at None, so any legacy value not listed, including None, leaves an
        /// unconfigured pair. Legacy Damage and Heal both become Damage plus Heal.
        /// </summary>
        private static void MapLegacyType(PlantAbilityEffectType legacy, out PlantAbilityEnemyEffectType enemy, out PlantAbilityFriendlyEffectType friendly)
        {
            enemy = PlantAbilityEnemyEffectType.None; friendly = PlantAbilityFriendlyEffectType.None;
            switch (legacy)
            {
                case PlantAbilityEffectType.Damage: case PlantAbilityEffectType.Heal: enemy = PlantAbilityEnemyEffectType.Damage; friendly = PlantAbilityFriendlyEffectType.Heal; break;
                case PlantAbilityEffectType.Slow: enemy = PlantAbilityEnemyEffectType.MovementSlow; friendly = PlantAbilityFriendlyEffectType.AllActionHaste; break;
                case PlantAbilityEffectType.Shield: enemy = PlantAbilityEnemyEffectType.Vulnerability; friendly = PlantAbilityFriendlyEffectType.Shield; break;
                case PlantAbilityEffectType.Invincible: enemy = PlantAbilityEnemyEffectType.Stun; friendly = PlantAbilityFriendlyEffectType.Invincible; break;
                case PlantAbilityEffectType.Stun: enemy = PlantAbilityEnemyEffectType.Stun; friendly = PlantAbilityFriendlyEffectType.CleanseAndInspire; break;
                case PlantAbilityEffectType.AttackSpeedBuff: enemy = PlantAbilityEnemyEffectType.AttackSpeedSlow; friendly = PlantAbilityFriendlyEffectType.AttackSpeedHaste; break;
                case PlantAbilityEffectType.GrantGrowth: enemy = PlantAbilityEnemyEffectType.Burn; friendly = PlantAbilityFriendlyEffectType.GrantGrowth; break;
            }
        }

        private static PlantAbilityEffectType EnemyToLegacyType(PlantAbilityEnemyEffectType effectType)
        {
            // Also supplies the visual key for ShowEffectVisual. Vulnerability maps to Shield and
            // Burn maps to GrantGrowth, following the legacy pairs.
            switch (effectType) { case PlantAbilityEnemyEffectType.Damage: return PlantAbilityEffectType.Damage; case PlantAbilityEnemyEffectType.MovementSlow: return PlantAbilityEffectType.Slow; case PlantAbilityEnemyEffectType.Vulnerability: return PlantAbilityEffectType.Shield; case PlantAbilityEnemyEffectType.Stun: return PlantAbilityEffectType.Stun; case PlantAbilityEnemyEffectType.AttackSpeedSlow: return PlantAbilityEffectType.AttackSpeedBuff; case PlantAbilityEnemyEffectType.Burn: return PlantAbilityEffectType.GrantGrowth; default: return PlantAbilityEffectType.None; }
        }

        private static PlantAbilityEffectType FriendlyToLegacyType(PlantAbilityFriendlyEffectType effectType)
        {
            // AllActionHaste maps to legacy Slow and CleanseAndInspire to legacy Stun, because
            // each was the friendly half of that legacy pair.
            switch (effectType) { case PlantAbilityFriendlyEffectType.Heal: return PlantAbilityEffectType.Heal; case PlantAbilityFriendlyEffectType.AllActionHaste: return PlantAbilityEffectType.Slow; case PlantAbilityFriendlyEffectType.Shield: return PlantAbilityEffectType.Shield; case PlantAbilityFriendlyEffectType.Invincible: return PlantAbilityEffectType.Invincible; case PlantAbilityFriendlyEffectType.CleanseAndInspire: return PlantAbilityEffectType.Stun; case PlantAbilityFriendlyEffectType.AttackSpeedHaste: return PlantAbilityEffectType.AttackSpeedBuff; case PlantAbilityFriendlyEffectType.GrantGrowth: return PlantAbilityEffectType.GrantGrowth; default: return PlantAbilityEffectType.None; }
        }

        /// <summary>
        /// Every enemy effect except None and instant Damage takes a duration.
        /// </summary>
        private static bool EnemyUsesDuration(PlantAbilityEnemyEffectType effectType) { return effectType != PlantAbilityEnemyEffectType.None && effectType != PlantAbilityEnemyEffectType.Damage; }
        private static bool FriendlyUsesDuration(PlantAbilityFriendlyEffectType effectType) { return effectType == PlantAbilityFriendlyEffectType.AllActionHaste || effectType == PlantAbilityFriendlyEffectType.Shield || effectType == PlantAbilityFriendlyEffectType.Invincible || effectType == PlantAbilityFriendlyEffectType.CleanseAndInspire || effectType == PlantAbilityFriendlyEffectType.AttackSpeedHaste; }

        /// <summary>
        /// Both display-name lookups share one default label for None and for any value not listed.
        /// </summary>
        public static string GetEnemyEffectDisplayName(PlantAbilityEnemyEffectType effectType)
        {
            switch (effectType) { case PlantAbilityEnemyEffectType.Damage: return "造成伤害"; case PlantAbilityEnemyEffectType.MovementSlow: return "移动减速"; case PlantAbilityEnemyEffectType.Vulnerability: return "易伤"; case PlantAbilityEnemyEffectType.Stun: return "眩晕"; case PlantAbilityEnemyEffectType.AttackSpeedSlow: return "攻击减速"; case PlantAbilityEnemyEffectType.Burn: return "持续燃烧"; default: return "无效果"; }
        }

        public static string GetFriendlyEffectDisplayName(PlantAbilityFriendlyEffectType effectType)
        {
            switch (effectType) { case PlantAbilityFriendlyEffectType.Heal: return "恢复生命"; case PlantAbilityFriendlyEffectType.AllActionHaste: return "全行动加速"; case PlantAbilityFriendlyEffectType.Shield: return "护盾"; case PlantAbilityFriendlyEffectType.Invincible: return "无敌"; case PlantAbilityFriendlyEffectType.CleanseAndInspire: return "净化、刷新并免控"; case PlantAbilityFriendlyEffectType.AttackSpeedHaste: return "攻击加速"; case PlantAbilityFriendlyEffectType.GrantGrowth: return "给予成长值"; default: return "无效果"; }
        }

        /// <summary>
        /// Unsupported, or any relation other than Hostile and Friendly, gets no prefab.
        /// </summary>
        public GameObject ResolveAppliedEffectPrefab(PlantAbilityTargetRelation relation)
        {
            switch (relation)
            {
                case PlantAbilityTargetRelation.Hostile:
                    return effectPrefab;
                case PlantAbilityTargetRelation.Friendly:
                    return friendlyEffectPrefab;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Returns how many targets were affected, or on the projectile path how many targets got a
        /// launch or a direct self-application. A null list returns 0 without sound. Without a
        /// usable runtime projectile attack, even a configured projectile falls back to direct
        /// settlement with sound.
        /// </summary>
        public int Apply(PlantAbilityContext context, IReadOnlyList<CharacterHealth> targets)
        {
            if (targets == null) return 0;
            if (UsesProjectile && projectile.IsConfigured && context?.Runtime?.ProjectileAttack != null) return ApplyViaProjectile(context, targets);
            return ApplyDirect(context, targets, true);
        }

        /// <summary>
        /// Applies the effect to each living target in list order with multiplier 1 and no
        /// projectile impact. Null overrides make power and duration be read from the runtime for
        /// each target. Sound is played only if the caller asks for it.
        /// </summary>
        private int ApplyDirect(
            PlantAbilityContext context,
            IReadOnlyList<CharacterHealth> targets,
            bool playSound,
            float? enemyPowerOverride = null,
            float? friendlyPowerOverride = null,
            float? enemyDurationOverride = null,
            float? friendlyDurationOverride = null,
            float hostileBuffDamageMultiplier = 1f)
        {
            CharacterHealth sourceHealth = context?.SourceHealth;
            int count = 0;
            for (int i = 0; i < targets.Count; i++)
            {
                CharacterHealth target = targets[i];
                if (target == null || !target.IsAlive) continue;
                // Relation is resolved per target, so one list can mix enemies and allies, each
                // getting its own side's effect.
                PlantAbilityTargetRelation relation = PlantAbilityTargetRelationResolver.Resolve(sourceHealth, target);
                if (ApplySingleTarget(context, target, relation, 1f, false, enemyPowerOverride, friendlyPowerOverride, enemyDurationOverride, friendlyDurationOverride, hostileBuffDamageMultiplier)) count++;
            }
            // A single sound for the whole batch, however many targets changed.
            if (playSound && count > 0) SoundManager.TryPlaySfx(sound);
            return count;
        }

        /// <summary>
        /// Fires one projectile volley toward each eligible target. Effects are settled later
        /// through ApplyProjectileImpact using values captured at cast time. It returns 0 when the
        /// source health, the runtime projectile attack or the source object is missing.
        /// </summary>
        private int ApplyViaProjectile(PlantAbilityContext context, IReadOnlyList<CharacterHealth> targets)
        {
            CharacterHealth sourceHealth = context?.SourceHealth;
            CharacterProjectileAttack runtime = context?.Runtime?.ProjectileAttack;
            if (sourceHealth == null || runtime == null || context?.Source == null) return 0;

            // 飞行过程中角色可能失去能力绑定；因此按本次施放固定快照交给子弹结算。
            float enemyPower = context.Runtime.EnemyAbilityPower;
            // The friendly power and both durations are captured next to the enemy power, so every
            // impact from this cast uses the same numbers even if the runtime changes during
            // flight.
            float friendlyPower = context.Runtime.FriendlyAbilityPower;
            float enemyDuration = context.Runtime.EnemyEffectDuration;
            float friendlyDuration = context.Runtime.FriendlyEffectDuration;

            int launched = 0;
            for (int i = 0; i < targets.Count; i++)
            {
                CharacterHealth target = targets[i];
                PlantAbilityTargetRelation relation = PlantAbilityTargetRelationResolver.Resolve(sourceHealth, target);
                // Skips targets whose side is None. For example, with friendly None, allies in the
                // list get no projectile at all.
                if (relation == PlantAbilityTargetRelation.Unsupported || target == null || !target.IsAlive || !HasConfiguredEffect(relation)) continue;
                // Power for the launch follows the aimed target's relation.
                float power = relation == PlantAbilityTargetRelation.Friendly ? friendlyPower : enemyPower;
                // The source never shoots itself. A self-target is settled at once through
                // ApplyDirect with the captured values and no sound, and its count is added to
                // launched.
                if (target == sourceHealth)
                {
                    CharacterHealth[] selfOnlyTarget = { target };
                    launched += ApplyDirect(context, selfOnlyTarget, false, enemyPower, friendlyPower, enemyDuration, friendlyDuration);
                    continue;
                }
                // The first predicate accepts candidates with the aimed target's relation. The
                // impact delegate routes each hit through ApplyProjectileImpact with the snapshot.
                // The last predicate accepts any supported relation for Area projectiles and only
                // the same relation otherwise. All three predicates exclude the source.
                bool fired = runtime.TryFireSupplemental(
                    projectile, null, projectileSpawnOffset,
                    target, power,
                    Vector3.Distance(context.Source.transform.position, target.transform.position), SimultaneousProjectileCount, AdjacentProjectileAngle,
                    enemyEffectType == PlantAbilityEnemyEffectType.Damage ? KnockbackStrength : 0f,
                    candidate => candidate != sourceHealth && PlantAbilityTargetRelationResolver.Resolve(sourceHealth, candidate) == relation,
                    (candidate, multiplier) => ApplyProjectileImpact(context, candidate, multiplier, enemyPower, friendlyPower, enemyDuration, friendlyDuration),
                    candidate => candidate != sourceHealth
                        && (projectile.DamageMode == ProjectileDamageMode.Area
                            ? PlantAbilityTargetRelationResolver.IsSupported(sourceHealth, candidate)
                            : PlantAbilityTargetRelationResolver.Resolve(sourceHealth, candidate) == relation));
                // Counts per target fired at, not per bullet, so three bullets toward one enemy
                // count once.
                if (fired) launched++;
            }

            if (launched > 0) SoundManager.TryPlaySfx(sound);
            return launched;
        }

        private bool HasConfiguredEffect(PlantAbilityTargetRelation relation)
        {
            // Hostile checks the enemy side and Friendly the friendly side. Every other relation
            // returns false.
            return relation == PlantAbilityTargetRelation.Hostile
                ? enemyEffectType != PlantAbilityEnemyEffectType.None
                : relation == PlantAbilityTargetRelation.Friendly && friendlyEffectType != PlantAbilityFriendlyEffectType.None;
        }

        /// <summary>
        /// Relation is resolved again at impact, because the candidate hit may not be the aimed
        /// target. The projectile multiplier is passed twice, scaling both the effect and any bonus
        /// status damage. For example, a multiplier of 0.5 halves both.
        /// </summary>
        private bool ApplyProjectileImpact(
            PlantAbilityContext context, CharacterHealth target, float multiplier,
            float enemyPower, float friendlyPower,
            float enemyDuration, float friendlyDuration)
        {
            if (target == null || !target.IsAlive) return false;
            PlantAbilityTargetRelation relation = PlantAbilityTargetRelationResolver.Resolve(context?.SourceHealth, target);
            return ApplySingleTarget(
                context, target, relation, multiplier, true,
                enemyPower, friendlyPower, enemyDuration, friendlyDuration, multiplier);
        }

        /// <summary>
        /// Resolves power and duration for the target's side, then hands off to the enemy or
        /// friendly handler. The projectileImpact flag only changes how Damage is dealt.
        /// </summary>
        private bool ApplySingleTarget(
            PlantAbilityContext context,
            CharacterHealth target,
            PlantAbilityTargetRelation relation,
            float multiplier,
            bool projectileImpact,
            float? enemyPowerOverride,
            float? friendlyPowerOverride,
            float? enemyDurationOverride,
            float? friendlyDurationOverride,
            float hostileBuffDamageMultiplier)
        {
            // Any relation other than Hostile or Unsupported goes to the friendly branch.
            if (target == null || !target.IsAlive || relation == PlantAbilityTargetRelation.Unsupported) return false;
            float power = ResolveAbilityPower(context, relation, enemyPowerOverride, friendlyPowerOverride);
            float resolvedDuration = ResolveEffectDuration(context, relation, enemyDurationOverride, friendlyDurationOverride);
            if (relation != PlantAbilityTargetRelation.Hostile) return ApplyFriendlyEffect(context, target, power, resolvedDuration, multiplier);
            return ApplyEnemyEffect(context, target, power, resolvedDuration, multiplier, projectileImpact, hostileBuffDamageMultiplier);
        }

        /// <summary>
        /// Applies the enemy side to one hostile target. Damage and Burn return from inside the
        /// switch. Status effects fall through to the optional bonus damage and then the shared
        /// visual, and the result is true if the status or the bonus landed.
        /// </summary>
        private bool ApplyEnemyEffect(
            PlantAbilityContext context,
            CharacterHealth target,
            float power, float resolvedDuration, float multiplier, bool projectileImpact,
            float hostileBuffDamageMultiplier)
        {
            if (enemyEffectType == PlantAbilityEnemyEffectType.None) return false;
            CharacterHealth sourceHealth = context != null ? context.SourceHealth : null;
            // Both may be null. Damage then goes straight to the target, and Burn gets a null
            // attacker.
            CharacterAttack sourceAttack = context != null && context.Runtime != null ? context.Runtime.SourceAttack : null;
            bool changed = false;
            switch (enemyEffectType)
            {
                case PlantAbilityEnemyEffectType.Damage:
                    {
                        // Power and multiplier are each floored at 0 before multiplying. For
                        // example, power 20 with multiplier 0.5 gives 10 damage.
                        float damage = Mathf.Max(0f, power) * Mathf.Max(0f, multiplier);
                        // A projectile impact with an attacker gives it the raw power and
                        // multiplier to settle the hit itself. A direct hit with an attacker
                        // passes the pre-scaled damage plus knockback. Without an attacker, the
                        // target takes the damage directly with the source attributed.
                        changed = projectileImpact && sourceAttack != null
                            ? sourceAttack.ApplyProjectileHit(target, multiplier, power, KnockbackStrength)
                            : sourceAttack != null
                                ? sourceAttack.ApplyAttributedDamage(target, sourceHealth, damage, KnockbackStrength)
                                : target.TakeAttributedDamage(damage, sourceHealth, sourceAttack);
                        if (changed)
                        {
                            PlantAbilityEffectSpawner.SpawnOncePerTarget(effectPrefab, target.transform);
                            // Only direct hits play the supplemental attack presentation. The next
                            // bend pulse is suppressed only while the runtime is resolving
                            // auxiliary presentation. If the supplemental attack does not play,
                            // the suppression is cancelled so a later pulse is not lost.
                            if (!projectileImpact && sourceAttack != null && context?.Source != null)
                            {
                                ProjectileLaunchAnimation bendPulse = context.Runtime != null && context.Runtime.IsResolvingAuxiliaryPresentation ? context.Source.ProjectileLaunchAnimation : null;
                                bendPulse?.SuppressNextBendPulse();
                                float distance = Vector3.Distance(context.Source.transform.position, target.transform.position);
                                if (!sourceAttack.PlaySupplementalAttack(target, distance))
                                    bendPulse?.CancelSuppressedBendPulse();
                            }
                        }
                        return changed;
                    }
                case PlantAbilityEnemyEffectType.MovementSlow:
                    {
                        PlantAbilityTimedStatus status = PlantAbilityTimedStatus.GetOrAdd(target);
                        if (status != null)
                        {
                            // Power is a slowdown fraction. Power 0.3 gives factor 0.7, and power
                            // 1.2 is clamped to 0.05, so movement never stops completely.
                            float factor = Mathf.Clamp(1f - Mathf.Max(0f, power), 0.05f, 1f);
                            changed = status.AddMovementTempo(factor, resolvedDuration);
                        }
                    }
                    break;
                case PlantAbilityEnemyEffectType.Vulnerability:
                    {
                        PlantAbilityTimedStatus status = PlantAbilityTimedStatus.GetOrAdd(target);
                        // Damage taken is scaled up by 1 plus power. For example, power 0.25
                        // stores 1.25.
                        changed = status != null && status.AddVulnerability(1f + Mathf.Max(0f, power), resolvedDuration);
                    }
                    break;
                case PlantAbilityEnemyEffectType.Stun:
                    {
                        PlantAbilityTimedStatus status = PlantAbilityTimedStatus.GetOrAdd(target);
                        // Stun brings its own visual through stunEffectPrefab, so the generic
                        // visual below is skipped for it.
                        changed = status != null && status.AddStun(resolvedDuration, stunEffectPrefab);
                    }
                    break;
                case PlantAbilityEnemyEffectType.AttackSpeedSlow:
                    {
                        PlantAbilityTimedStatus status = PlantAbilityTimedStatus.GetOrAdd(target);
                        // Uses the same slowdown mapping as MovementSlow, but only for attack
                        // tempo.
                        changed = status != null && status.AddAttackTempo(Mathf.Clamp(1f - Mathf.Max(0f, power), 0.05f, 1f), resolvedDuration);
                    }
                    break;
                case PlantAbilityEnemyEffectType.Burn:
                    {
                        PlantAbilityTimedStatus status = PlantAbilityTimedStatus.GetOrAdd(target);
                        // Burn strength is floored at 0.01 before the multiplier is applied, so a
                        // multiplier of 0 still yields 0. Returning here keeps burn out of the
                        // bonus damage step, and its visual is keyed as GrantGrowth to match the
                        // legacy pair.
                        changed = status != null && status.AddBurn(Mathf.Max(0.01f, power) * Mathf.Max(0f, multiplier), resolvedDuration, sourceHealth, sourceAttack);
                        if (changed)
                        {
                            status.ShowEffectVisual(PlantAbilityEffectType.GrantGrowth, burnEffectPrefab != null ? burnEffectPrefab : effectPrefab);
                        }
                        return changed;
                    }
            }

            // 状态能力在自身的状态流程结束后，按 HostileBuffDamage 追加一笔当前目标真实伤害。
            bool hostileDamageChanged = false;
            // The bonus runs even when the status itself failed to apply, and it never knocks
            // back. Its multiplier is 1 on direct use and the projectile multiplier on impact.
            if (CanConfigureHostileBuffDamage(enemyEffectType) && HostileBuffDamage > 0f)
            {
                float bonusDamage = HostileBuffDamage * Mathf.Max(0f, hostileBuffDamageMultiplier);
                hostileDamageChanged = sourceAttack != null
                    ? sourceAttack.ApplyAttributedDamage(target, sourceHealth, bonusDamage, 0f)
                    : target.TakeAttributedDamage(bonusDamage, sourceHealth, sourceAttack);
            }

            // The generic visual needs a changed status. Bonus damage on its own shows none.
            if (changed && enemyEffectType != PlantAbilityEnemyEffectType.Stun)
            {
                PlantAbilityTimedStatus status = PlantAbilityTimedStatus.GetOrAdd(target);
                status?.ShowEffectVisual(EnemyToLegacyType(enemyEffectType), effectPrefab);
            }
            return changed || hostileDamageChanged;
        }

        private bool ApplyFriendlyEffect(
            PlantAbilityContext context,
            CharacterHealth target,
            float power, float resolvedDuration, float multiplier)
        {
            if (friendlyEffectType == PlantAbilityFriendlyEffectType.None) return false;
            // Power times multiplier, each floored at 0, gives the amount every friendly branch
            // reads.
            float amount = Mathf.Max(0f, power) * Mathf.Max(0f, multiplier);
            bool changed;
            switch (friendlyEffectType)
            {
                case PlantAbilityFriendlyEffectType.Heal:
                    // Healing beyond missing health turns into a shield through
                    // ApplyFriendlyHealing, so a full-health ally still counts as changed.
                    return ApplyFriendlyHealing(target, amount);
                case PlantAbilityFriendlyEffectType.AllActionHaste:
                    {
                        PlantAbilityTimedStatus status = PlantAbilityTimedStatus.GetOrAdd(target);
                        if (status == null) return false;
                        // Amount 0.4 gives factor 1.4. The non-short-circuit | makes movement and
                        // attack tempo both apply even if the first call reports no change.
                        float factor = 1f + amount;
                        changed = status.AddMovementTempo(factor, resolvedDuration) | status.AddAttackTempo(factor, resolvedDuration);
                    }
                    break;
                case PlantAbilityFriendlyEffectType.Shield:
                    {
                        PlantAbilityTimedStatus status = PlantAbilityTimedStatus.GetOrAdd(target);
                        // The shield size is the scaled amount, not power alone.
                        changed = status != null && status.AddShield(amount, resolvedDuration);
                    }
                    break;
                case PlantAbilityFriendlyEffectType.Invincible:
                    {
                        PlantAbilityTimedStatus status = PlantAbilityTimedStatus.GetOrAdd(target);
                        // Invincibility ignores amount and uses only the duration.
                        changed = status != null && status.AddInvincibility(resolvedDuration);
                    }
                    break;
                case PlantAbilityFriendlyEffectType.CleanseAndInspire:
                    {
                        PlantAbilityTimedStatus status = PlantAbilityTimedStatus.GetOrAdd(target);
                        changed = status != null && status.CleanseAndInspire(resolvedDuration);
                    }
                    break;
                case PlantAbilityFriendlyEffectType.AttackSpeedHaste:
                    {
                        PlantAbilityTimedStatus status = PlantAbilityTimedStatus.GetOrAdd(target);
                        // Same speed-up factor as AllActionHaste, but for attack tempo only.
                        changed = status != null && status.AddAttackTempo(1f + amount, resolvedDuration);
                    }
                    break;
                case PlantAbilityFriendlyEffectType.GrantGrowth:
                    {
                        // Growth only affects targets carrying PlantInstance on themselves or a
                        // parent. Other allies return false. The minimum growth is 0.01, and
                        // success spawns a transient visual at the target position instead of the
                        // timed-status visual.
                        PlantInstance plant = target.GetComponent<PlantInstance>();
                        if (plant == null) plant = target.GetComponentInParent<PlantInstance>();
                        changed = plant != null && plant.TryAddGrowth(Mathf.Max(0.01f, amount));
                        if (changed && friendlyEffectPrefab != null) PlantAbilityEffectSpawner.SpawnTransient(friendlyEffectPrefab, target.transform.position);
                        return changed;
                    }
                default:
                    return false;
            }
            // Shared visual for the timed friendly effects, keyed by the matching legacy type.
            if (changed)
            {
                PlantAbilityTimedStatus status = PlantAbilityTimedStatus.GetOrAdd(target);
                status?.ShowEffectVisual(FriendlyToLegacyType(friendlyEffectType), friendlyEffectPrefab);
            }
            return changed;
        }

        /// <summary>
        /// Sets the Damage plus Heal pair and every projectile setting together. The count, angle
        /// and knockback are clamped the same way as their read properties. A null sound keeps the
        /// current cue.
        /// </summary>
        public void ConfigureDamage(ProjectileDefinition valueProjectile, GameObject valueEffectPrefab, Vector3 valueSpawnOffset, SoundCue valueSound = null, int valueProjectileCount = 1, float valueAdjacentProjectileAngle = 0f, float valueKnockbackStrength = 1f)
        {
            ConfigureEffectTypes(PlantAbilityEnemyEffectType.Damage, PlantAbilityFriendlyEffectType.Heal);
            projectile = valueProjectile;
            effectPrefab = valueEffectPrefab;
            projectileSpawnOffset = valueSpawnOffset;
            simultaneousProjectileCount = Mathf.Max(1, valueProjectileCount);
            adjacentProjectileAngle = Mathf.Max(0f, valueAdjacentProjectileAngle);
            knockbackStrength = Mathf.Max(0f, valueKnockbackStrength);
            if (valueSound != null) sound = valueSound;
        }

        public void ConfigureHeal(GameObject valueEffectPrefab, SoundCue valueSound = null)
        {
            // Sets the same Damage plus Heal pair as ConfigureDamage but leaves the projectile
            // settings as they are.
            ConfigureEffectTypes(PlantAbilityEnemyEffectType.Damage, PlantAbilityFriendlyEffectType.Heal);
            effectPrefab = valueEffectPrefab;
            if (valueSound != null) sound = valueSound;
        }

        /// <summary>
        /// Only delivery settings change here. The effect types and prefabs are kept.
        /// </summary>
        public void ConfigureProjectileDelivery(ProjectileDefinition valueProjectile, Vector3 valueSpawnOffset, int valueProjectileCount = 1, float valueAdjacentProjectileAngle = 0f)
        {
            projectile = valueProjectile;
            projectileSpawnOffset = valueSpawnOffset;
            simultaneousProjectileCount = Mathf.Max(1, valueProjectileCount);
            adjacentProjectileAngle = Mathf.Max(0f, valueAdjacentProjectileAngle);
        }

        public void ConfigureGrowth(GameObject valueEffectPrefab, SoundCue valueSound = null)
        {
            // Sets the Burn plus GrantGrowth pair. Only the enemy visual is replaced, so
            // friendlyEffectPrefab and burnEffectPrefab keep their values.
            ConfigureEffectTypes(PlantAbilityEnemyEffectType.Burn, PlantAbilityFriendlyEffectType.GrantGrowth);
            effectPrefab = valueEffectPrefab;
            if (valueSound != null) sound = valueSound;
        }

        public void ConfigureTimedStatus(
            PlantAbilityEffectType valueType, float valueDuration,
            float valueMovementSpeedMultiplier = 0.5f, float valueAttackSpeedMultiplier = 1.5f,
            GameObject valueEffectPrefab = null, SoundCue valueSound = null,
            GameObject valueStunEffectPrefab = null)
        {
            // Only the five legacy status types are accepted. Damage, Heal, GrantGrowth and None
            // throw ArgumentOutOfRangeException before any field changes.
            if (valueType != PlantAbilityEffectType.Slow && valueType != PlantAbilityEffectType.Shield
                && valueType != PlantAbilityEffectType.Invincible && valueType != PlantAbilityEffectType.Stun
                && valueType != PlantAbilityEffectType.AttackSpeedBuff)
                throw new ArgumentOutOfRangeException(nameof(valueType), valueType, "不是状态类效果器类型。");

            MapLegacyType(valueType, out enemyEffectType, out friendlyEffectType);
            type = PlantAbilityEffectType.None;
            // The legacy values are stored with the same floors their properties apply. Both
            // prefabs are replaced, even with null.
            duration = Mathf.Max(0.05f, valueDuration);
            movementSpeedMultiplier = Mathf.Clamp01(valueMovementSpeedMultiplier);
            attackSpeedMultiplier = Mathf.Max(0.05f, valueAttackSpeedMultiplier);
            effectPrefab = valueEffectPrefab;
            stunEffectPrefab = valueStunEffectPrefab;
            if (valueSound != null) sound = valueSound;
        }

        public bool ImportLegacy(PlantAbilityEffectModule legacy)
        {
            if (legacy is DamagePlantAbilityEffectModule damage)
            {
#pragma warning disable CS0618
                ConfigureDamage(damage.Projectile, damage.EffectPrefab, damage.ProjectileSpawnOffset, damage.Sound, damage.SimultaneousProjectileCount, damage.AdjacentProjectileAngle, damage.KnockbackStrength);
#pragma warning restore CS0618
                return true;
            }
            if (legacy is HealPlantAbilityEffectModule heal)
            {
#pragma warning disable CS0618
                ConfigureHeal(heal.EffectPrefab, heal.Sound);
#pragma warning restore CS0618
                return true;
            }
            return false;
        }

        private static float ResolveAbilityPower(
            PlantAbilityContext context,
            PlantAbilityTargetRelation relation,
            float? enemyPowerOverride,
            float? friendlyPowerOverride)
        {
            // Any relation other than Friendly, Hostile included, takes the enemy override.
            float? overridePower = relation == PlantAbilityTargetRelation.Friendly
                ? friendlyPowerOverride
                : enemyPowerOverride;
            // An override is floored at 0.01. Without one and without a runtime, power defaults to
            // 1.
            if (overridePower.HasValue) return Mathf.Max(0.01f, overridePower.Value);
            if (context?.Runtime == null) return 1f;
            return context.Runtime.ResolveAbilityPower(relation);
        }

        private float ResolveEffectDuration(
            PlantAbilityContext context,
            PlantAbilityTargetRelation relation,
            float? enemyDurationOverride,
            float? friendlyDurationOverride)
        {
            float? overrideDuration = relation == PlantAbilityTargetRelation.Friendly
                ? friendlyDurationOverride
                : enemyDurationOverride;
            // An override is floored at 0.05. Without a runtime, the asset's Duration is used.
            if (overrideDuration.HasValue) return Mathf.Max(0.05f, overrideDuration.Value);
            if (context?.Runtime == null) return Duration;
            return context.Runtime.ResolveEffectDuration(relation);
        }

        /// <summary>
        /// Treats each target as heal-or-damage: allies are healed, with overflow becoming a
        /// shield, and enemies are damaged. Enemy hits with an attacker also play the supplemental
        /// attack with the same bend pulse handling as the Damage branch.
        /// </summary>
        private int ApplyAdaptiveVitality(
            PlantAbilityContext context, IReadOnlyList<CharacterHealth> targets, bool playSound,
            float? enemyPowerOverride, float? friendlyPowerOverride)
        {
            CharacterHealth sourceHealth = context?.SourceHealth;
            CharacterAttack sourceAttack = context?.Runtime != null ? context.Runtime.SourceAttack : null;
            int count = 0;
            for (int i = 0; i < targets.Count; i++)
            {
                CharacterHealth target = targets[i];
                PlantAbilityTargetRelation relation = PlantAbilityTargetRelationResolver.Resolve(sourceHealth, target);
                // Relation is resolved before the null check, and Unsupported targets are skipped.
                if (relation == PlantAbilityTargetRelation.Unsupported || target == null || !target.IsAlive) continue;
                float power = ResolveAbilityPower(context, relation, enemyPowerOverride, friendlyPowerOverride);
                bool changed = ApplyVitalityImpact(sourceHealth, sourceAttack, target, power, 1f, false);
                if (changed && relation == PlantAbilityTargetRelation.Hostile && sourceAttack != null && context?.Source != null)
                {
                    ProjectileLaunchAnimation bendPulse = context.Runtime != null && context.Runtime.IsResolvingAuxiliaryPresentation ? context.Source.ProjectileLaunchAnimation : null;
                    bendPulse?.SuppressNextBendPulse();
                    float distance = Vector3.Distance(context.Source.transform.position, target.transform.position);
                    if (!sourceAttack.PlaySupplementalAttack(target, distance))
                        bendPulse?.CancelSuppressedBendPulse();
                }
                if (changed) count++;
            }
            if (playSound && count > 0) SoundManager.TryPlaySfx(sound);
            return count;
        }

        private bool ApplyVitalityImpact(
            CharacterHealth sourceHealth, CharacterAttack sourceAttack,
            CharacterHealth target, float amount, float multiplier, bool projectileImpact)
        {
            PlantAbilityTargetRelation relation = PlantAbilityTargetRelationResolver.Resolve(sourceHealth, target);
            // The scaled amount feeds healing and direct damage. A projectile hit with an attacker
            // instead gets the raw amount plus the multiplier.
            float scaledAmount = Mathf.Max(0f, amount) * Mathf.Max(0f, multiplier);
            if (relation == PlantAbilityTargetRelation.Friendly) return ApplyFriendlyHealing(target, scaledAmount);
            // Only Friendly and Hostile do anything. Any other relation returns false.
            if (relation != PlantAbilityTargetRelation.Hostile) return false;

            bool changed = projectileImpact && sourceAttack != null
                ? sourceAttack.ApplyProjectileHit(target, multiplier, amount, KnockbackStrength)
                : sourceAttack != null
                    ? sourceAttack.ApplyAttributedDamage(target, sourceHealth, scaledAmount, KnockbackStrength)
                    : target.TakeAttributedDamage(scaledAmount, sourceHealth, sourceAttack);
            if (changed) PlantAbilityEffectSpawner.SpawnOncePerTarget(ResolveAppliedEffectPrefab(relation), target.transform);
            return changed;
        }

        /// <summary>
        /// Heals up to the missing health and turns the rest into a shield. For example, MaxHealth
        /// 100, Health 80 and amount 30 heal 20, and the overflow of 10 becomes a 5-point shield
        /// for Duration. A non-positive amount or a dead target returns false.
        /// </summary>
        private bool ApplyFriendlyHealing(CharacterHealth target, float amount)
        {
            if (target == null || !target.IsAlive || amount <= 0f) return false;
            float missingHealth = Mathf.Max(0f, target.MaxHealth - target.Health);
            float healingApplied = Mathf.Min(missingHealth, amount);
            // The check before Heal means Heal is not called at full health. The shield step can
            // still make the result true.
            bool changed = healingApplied > 0f && target.Heal(healingApplied);

            float overflow = Mathf.Max(0f, amount - healingApplied);
            if (overflow > 0f)
            {
                PlantAbilityTimedStatus status = PlantAbilityTimedStatus.GetOrAdd(target);
                changed |= status != null && status.AddShield(overflow * OverhealShieldRatio, Duration);
            }
            if (!changed) return false;
            // Visual uses the friendly prefab, once per target, whether healing, shield or both
            // applied.
            PlantAbilityEffectSpawner.SpawnOncePerTarget(ResolveAppliedEffectPrefab(PlantAbilityTargetRelation.Friendly), target.transform);
            return true;
        }

        /// <summary>
        /// Burns enemies for the duration of their side and adds growth to allied plants, counting
        /// each changed target. Other relations resolve power but change nothing.
        /// </summary>
        private int ApplyAdaptiveGrowth(
            PlantAbilityContext context, IReadOnlyList<CharacterHealth> targets, bool playSound,
            float? enemyPowerOverride, float? friendlyPowerOverride,
            float? enemyDurationOverride, float? friendlyDurationOverride)
        {
            CharacterHealth sourceHealth = context?.SourceHealth;
            CharacterAttack sourceAttack = context?.Runtime != null ? context.Runtime.SourceAttack : null;
            int count = 0;
            for (int i = 0; i < targets.Count; i++)
            {
                CharacterHealth target = targets[i];
                if (target == null || !target.IsAlive) continue;
                PlantAbilityTargetRelation relation = PlantAbilityTargetRelationResolver.Resolve(sourceHealth, target);
                float power = ResolveAbilityPower(context, relation, enemyPowerOverride, friendlyPowerOverride);
                float amount = Mathf.Max(0.01f, power);
                bool changed = false;
                bool friendlyVisual = false;
                GameObject visualPrefab;
                switch (relation)
                {
                    case PlantAbilityTargetRelation.Hostile:
                        {
                            PlantAbilityTimedStatus status = PlantAbilityTimedStatus.GetOrAdd(target);
                            // The burn strength is the resolved power, already floored at 0.01 by
                            // ResolveAbilityPower. The growth amount gets its own 0.01 floor.
                            changed = status != null && status.AddBurn(
                                power,
                                ResolveEffectDuration(context, relation, enemyDurationOverride, friendlyDurationOverride),
                                sourceHealth, sourceAttack);
                            if (changed)
                            {
                                // Visual key is the inferred Type, and the burn prefab is
                                // preferred over the enemy prefab.
                                status.ShowEffectVisual(
                                    Type,
                                    burnEffectPrefab != null ? burnEffectPrefab : ResolveAppliedEffectPrefab(relation));
                            }
                        }
                        break;
                    case PlantAbilityTargetRelation.Friendly:
                        {
                            PlantInstance plant = target.GetComponent<PlantInstance>();
                            if (plant == null) plant = target.GetComponentInParent<PlantInstance>();
                            changed = plant != null && plant.TryAddGrowth(amount);
                            if (changed) friendlyVisual = true;
                        }
                        break;
                }
                if (changed)
                {
                    count++;
                    visualPrefab = ResolveAppliedEffectPrefab(relation);
                    // Only friendly growth instantiates a prefab here. The hostile visual was
                    // already shown through the status.
                    if (friendlyVisual && visualPrefab != null) UnityEngine.Object.Instantiate(visualPrefab, target.transform.position, Quaternion.identity);
                }
            }
            if (playSound && count > 0) SoundManager.TryPlaySfx(sound);
            return count;
        }

        /// <summary>
        /// Applies a legacy-style timed status to each living target, choosing the friendly or
        /// hostile half inside each case. The choice comes from the stored legacy type field rather
        /// than the two new sides. Targets without a status component are skipped before the bonus
        /// damage step.
        /// </summary>
        private int ApplyAdaptiveTimedStatus(
            PlantAbilityContext context, IReadOnlyList<CharacterHealth> targets, bool playSound,
            float? enemyPowerOverride, float? friendlyPowerOverride,
            float? enemyDurationOverride, float? friendlyDurationOverride,
            float hostileBuffDamageMultiplier)
        {
            CharacterHealth sourceHealth = context?.SourceHealth;
            int count = 0;
            for (int i = 0; i < targets.Count; i++)
            {
                CharacterHealth target = targets[i];
                if (target == null || !target.IsAlive) continue;
                PlantAbilityTargetRelation relation = PlantAbilityTargetRelationResolver.Resolve(sourceHealth, target);
                if (relation == PlantAbilityTargetRelation.Unsupported) continue;
                bool friendly = relation == PlantAbilityTargetRelation.Friendly;
                float power = ResolveAbilityPower(context, relation, enemyPowerOverride, friendlyPowerOverride);
                float resolvedDuration = ResolveEffectDuration(context, relation, enemyDurationOverride, friendlyDurationOverride);
                PlantAbilityTimedStatus status = PlantAbilityTimedStatus.GetOrAdd(target);
                if (status == null) continue;
                bool changed;
                switch (type)
                {
                    case PlantAbilityEffectType.Slow:
                        {
                            // Allies get 1 plus power, and enemies get 1 minus power clamped to
                            // 0.05..1. For example, power 0.5 gives 1.5 or 0.5, applied to
                            // movement and attack tempo alike.
                            float factor = friendly
                                ? 1f + Mathf.Max(0f, power)
                                : Mathf.Clamp(1f - Mathf.Max(0f, power), 0.05f, 1f);
                            changed = status.AddMovementTempo(factor, resolvedDuration) | status.AddAttackTempo(factor, resolvedDuration);
                        }
                        break;
                    case PlantAbilityEffectType.AttackSpeedBuff:
                        {
                            float factor = friendly ? 1f + Mathf.Max(0f, power) : Mathf.Clamp(1f - Mathf.Max(0f, power), 0.05f, 1f);
                            changed = status.AddAttackTempo(factor, resolvedDuration);
                        }
                        break;
                    case PlantAbilityEffectType.Shield:
                        // Shield protects allies by the power value and makes enemies take 1 plus
                        // power times damage.
                        changed = friendly ? status.AddShield(power, resolvedDuration) : status.AddVulnerability(1f + power, resolvedDuration);
                        break;
                    case PlantAbilityEffectType.Invincible:
                        changed = friendly ? status.AddInvincibility(resolvedDuration) : status.AddStun(resolvedDuration, stunEffectPrefab);
                        break;
                    case PlantAbilityEffectType.Stun:
                        // Legacy Invincible and Stun both stun enemies. They differ only on the
                        // friendly side, invincibility versus cleanse.
                        changed = friendly ? status.CleanseAndInspire(resolvedDuration) : status.AddStun(resolvedDuration, stunEffectPrefab);
                        break;
                    default:
                        changed = false;
                        break;
                }

                bool hostileDamageChanged = false;
                // The bonus depends only on the target being non-friendly and a positive
                // HostileBuffDamage, not on the legacy type.
                if (!friendly && HostileBuffDamage > 0f)
                {
                    CharacterAttack sourceAttack = context?.Runtime != null ? context.Runtime.SourceAttack : null;
                    float bonusDamage = HostileBuffDamage * Mathf.Max(0f, hostileBuffDamageMultiplier);
                    hostileDamageChanged = sourceAttack != null
                        ? sourceAttack.ApplyAttributedDamage(target, sourceHealth, bonusDamage, 0f)
                        : target.TakeAttributedDamage(bonusDamage, sourceHealth, sourceAttack);
                }

                if (changed || hostileDamageChanged)
                {
                    count++;
                    // A hostile stun already carries stunEffectPrefab, so the generic visual is
                    // shown only for other changed statuses.
                    bool hostileStunUsesDedicatedVisual = changed && !friendly && HasHostileStunBranch;
                    if (changed && !hostileStunUsesDedicatedVisual)
                        status.ShowEffectVisual(type, ResolveAppliedEffectPrefab(relation));
                }
            }
            // One sound per call, when any target counted.
            if (playSound && count > 0) SoundManager.TryPlaySfx(sound);
            return count;
        }
    }
}
