/*
 * Holds the inspector settings for one hybrid part's attack and friendly effect, and exposes them
 * as clamped read-only properties. BuildSummary turns those properties into a multi-line preview
 * text. CreateRuntimeStage hands the raw serialized fields to
 * PlantStageDefinition.CreateRuntimeAbility to build a runtime stage.
 */
using System;
using Fenberio.Audio;
using Fenberio.Combat;
using UnityEngine;

namespace Fenberio.Farming.Hybridization
{
    [Serializable]
    public sealed class PlantHybridAbilityDefinition
    {
        [SerializeField, Tooltip("杂交结果预览和详情中显示的能力名称。")]
        private string displayName = "无能力";
        [SerializeField, TextArea(2, 5), Tooltip("描述该头部或身体提供的能力与关键数值。")]
        private string description;

        [SerializeField, Tooltip("启用后，该部件会独立寻找并攻击敌人。")]
        private bool canAttack;
        [SerializeField]
        private int attackDamage = 1;
        [SerializeField]
        private float attackRange = 3f;
        [SerializeField]
        private float attackInterval = 1f;
        [SerializeField]
        private ProjectileDefinition projectile;
        [SerializeField]
        private GameObject attackEffectPrefab;
        [SerializeField]
        private Vector3 projectileSpawnOffset = new Vector3(0f, 0.55f, 0f);

        [SerializeField, Tooltip("该部件是否为相邻友方植物提供效果。")]
        private PlantFriendlyEffectType friendlyEffectType;
        [SerializeField]
        private PlantGridRangeShape friendlyRangeShape;
        [SerializeField]
        private PlantEffectTiming friendlyEffectTiming = PlantEffectTiming.NightOnly;
        [SerializeField]
        private float friendlyEffectValue = 1f;
        [SerializeField]
        private float friendlyEffectInterval = 2f;
        [SerializeField]
        private GameObject friendlyEffectPrefab;
        [SerializeField]
        private SoundCue friendlyEffectSound = new SoundCue();

        public string DisplayName => string.IsNullOrWhiteSpace(displayName) ? "无能力" : displayName;
        public string Description => description;
        public bool HasAnyAbility => CanAttack || HasFriendlyEffect;
        /// <summary>
        /// All four conditions must hold: the flag must be ticked, damage must be above zero, and
        /// the projectile must be assigned and report IsConfigured. A ticked box with damage 0 or
        /// no projectile reads false here. In that case HasAnyAbility is false unless a friendly
        /// effect type is set.
        /// </summary>
        public bool CanAttack => canAttack && attackDamage > 0 && projectile != null && projectile.IsConfigured;
        public int AttackDamage => Mathf.Max(0, attackDamage);
        public float AttackRange => Mathf.Max(0f, attackRange);
        /// <summary>
        /// Intervals are floored at 0.05 seconds, so a zero or negative setting reads as 0.05.
        /// Range and damage are floored at zero instead.
        /// </summary>
        public float AttackInterval => Mathf.Max(0.05f, attackInterval);
        public PlantFriendlyEffectType FriendlyEffectType => friendlyEffectType;
        public PlantGridRangeShape FriendlyRangeShape => friendlyRangeShape;
        public PlantEffectTiming FriendlyEffectTiming => friendlyEffectTiming;
        public float FriendlyEffectValue => Mathf.Max(0f, friendlyEffectValue);
        public float FriendlyEffectInterval => Mathf.Max(0.05f, friendlyEffectInterval);
        /// <summary>
        /// Lines are built in a fixed order and joined with newlines: the display name, the trimmed
        /// description if it is not blank, an attack line when CanAttack holds, and an effect line
        /// when a friendly effect type is set. With none of the optional parts, only the name is
        /// returned. For example, damage 3, range 2.5 and interval 1 put the numbers 3, 2.5 and 1
        /// into the attack line, because the "0.##" format drops trailing zeros.
        /// </summary>
        public string BuildSummary()
        {
            string title = DisplayName;
            string text = string.IsNullOrWhiteSpace(description) ? string.Empty : description.Trim();
            if (CanAttack)
            {
                string attack = $"伤害 {AttackDamage}，范围 {AttackRange:0.##}，间隔 {AttackInterval:0.##} 秒";
                text = string.IsNullOrEmpty(text) ? attack : text + "\n" + attack;
            }
            if (HasFriendlyEffect)
            {
                // The effect type and range shape are printed as their enum member names. The
                // effect timing is not included in this line.
                string effect = $"{friendlyEffectType}，{friendlyRangeShape}，数值 {FriendlyEffectValue:0.##}，间隔 {FriendlyEffectInterval:0.##} 秒";
                text = string.IsNullOrEmpty(text) ? effect : text + "\n" + effect;
            }
            return string.IsNullOrEmpty(text) ? title : title + "\n" + text;
        }
        private bool HasFriendlyEffect => friendlyEffectType != PlantFriendlyEffectType.None;

        /// <summary>
        /// The raw fields are forwarded, including the canAttack flag, not the clamped properties
        /// or the combined CanAttack check.
        /// </summary>
        internal PlantStageDefinition CreateRuntimeStage(string idPrefix)
        {
            return PlantStageDefinition.CreateRuntimeAbility(
                idPrefix, DisplayName, canAttack, attackDamage, attackRange, attackInterval,
                projectile, attackEffectPrefab, projectileSpawnOffset,
                friendlyEffectType, friendlyRangeShape, friendlyEffectTiming, friendlyEffectValue,
                friendlyEffectInterval, friendlyEffectPrefab, friendlyEffectSound);
        }
    }
}
