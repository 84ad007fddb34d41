/*
 * Serializable data for one plant growth stage: id, display name, sprite and codex description,
 * plus hidden legacy attack and support-effect fields. The public getters clamp stored numbers to
 * minimums, so readers never see growth or vitality below 1 or ranges and intervals below 0.05.
 * FillMissing completes a partly authored stage with defaults and overwrites the numbers and
 * attack flag only when the stage had no id. The two static factories build stages at runtime, one
 * with just visuals and growth, the other with just ability settings.
 */
using System;
using Fenberio.Audio;
using Fenberio.Combat;
using UnityEngine;
using UnityEngine.Serialization;

namespace Fenberio.Farming
{
    [Serializable]
    public sealed class PlantStageDefinition
    {
        [SerializeField, Tooltip("该成长阶段的唯一标识，三个阶段之间不能重复。")]
        private string id;
        [SerializeField, Tooltip("该成长阶段在 UI 和调试信息中显示的名称。")]
        private string displayName;
        [SerializeField, Tooltip("仅作为原生植物成熟外观的编辑来源。请在植物配置工具中点击“写入三部件映射”，局内只读取三部件 Sprite 映射。")]
        private Sprite sprite;
        [SerializeField, Tooltip("图鉴中用于介绍该成长阶段形态与特点的文字。"), TextArea(2, 4)]
        private string description;

        /// <summary>
        /// FormerlySerializedAs makes data saved under the old field name load into canAttack.
        /// </summary>
        [FormerlySerializedAs("canAttackAtNight")]
        [SerializeField, Tooltip("旧版字段，仅用于迁移到部件 SO。"), HideInInspector]
        private bool canAttack;
        [SerializeField, Tooltip("旧版阶段成长值；新版由三个部件贡献相加。"), HideInInspector]
        private int growthRequired = 3;
        [SerializeField, Tooltip("旧版阶段生命；新版由三个部件贡献相加。"), HideInInspector]
        private int maxVitality = 5;
        [SerializeField, Tooltip("旧版字段，仅用于迁移到头部 SO。"), HideInInspector]
        private int attackDamage = 1;
        [SerializeField, Tooltip("旧版字段，仅用于迁移到根部 SO。"), HideInInspector]
        private float attackRange = 3f;
        [SerializeField, Tooltip("旧版字段，仅用于迁移到身体的时间间隔触发器。"), HideInInspector]
        private float attackInterval = 1f;
        [SerializeField, Tooltip("旧版字段，仅用于迁移到效果器。"), HideInInspector]
        private ProjectileDefinition projectile;
        [SerializeField, Tooltip("旧版字段，仅用于迁移到效果器。"), HideInInspector]
        private GameObject attackEffectPrefab;
        [SerializeField, Tooltip("旧版字段，仅用于迁移到效果器。"), HideInInspector]
        private Vector3 projectileSpawnOffset = new Vector3(0f, 0.55f, 0f);
        [SerializeField, Tooltip("旧版字段，仅用于迁移到三部件能力。"), HideInInspector]
        private PlantFriendlyEffectType friendlyEffectType;
        [SerializeField, Tooltip("旧版字段，仅用于迁移到根部 SO。"), HideInInspector]
        private PlantGridRangeShape friendlyRangeShape;
        [SerializeField, Tooltip("旧版字段，仅用于迁移到身体 SO。"), HideInInspector]
        private PlantEffectTiming friendlyEffectTiming = PlantEffectTiming.NightOnly;
        [SerializeField, Tooltip("旧版字段，仅用于迁移到头部 SO。"), HideInInspector]
        private float friendlyEffectValue = 1f;
        [SerializeField, Tooltip("旧版字段，仅用于迁移到身体的时间间隔触发器。"), HideInInspector]
        private float friendlyEffectInterval = 2f;
        [SerializeField, Tooltip("旧版字段，仅用于迁移到效果器。"), HideInInspector]
        private GameObject friendlyEffectPrefab;
        [SerializeField, Tooltip("旧版字段，仅用于迁移到效果器。"), HideInInspector]
        private SoundCue friendlyEffectSound = new SoundCue();

        public string Id => id;
        public string DisplayName => displayName;
        public Sprite Sprite => sprite;
        public string Description => description;
        /// <summary>
        /// A stored 0 or negative reads as 1, e.g. growthRequired = -2 gives 1; MaxVitality uses
        /// the same floor.
        /// </summary>
        public int GrowthRequired => Mathf.Max(1, growthRequired);
        public int MaxVitality => Mathf.Max(1, maxVitality);
        /// <summary>
        /// True only when the flag is set, damage is positive and a configured projectile is
        /// assigned; a stage with the flag set but no projectile reads as false.
        /// </summary>
        public bool CanAttack => canAttack && attackDamage > 0 && projectile != null && projectile.IsConfigured;
        public int AttackDamage => Mathf.Max(0, attackDamage);
        /// <summary>
        /// Range and interval never read below 0.05, e.g. a stored interval of 0 gives 0.05.
        /// </summary>
        public float AttackRange => Mathf.Max(0.05f, attackRange);
        public float AttackInterval => Mathf.Max(0.05f, attackInterval);
        public ProjectileDefinition Projectile => projectile;
        public GameObject AttackEffectPrefab => attackEffectPrefab;
        public Vector3 ProjectileSpawnOffset => projectileSpawnOffset;
        public PlantFriendlyEffectType FriendlyEffectType => friendlyEffectType;
        public PlantGridRangeShape FriendlyRangeShape => friendlyRangeShape;
        public PlantEffectTiming FriendlyEffectTiming => friendlyEffectTiming;
        public float FriendlyEffectValue => Mathf.Max(0f, friendlyEffectValue);
        public float FriendlyEffectInterval => Mathf.Max(0.05f, friendlyEffectInterval);
        public GameObject FriendlyEffectPrefab => friendlyEffectPrefab;
        public SoundCue FriendlyEffectSound => friendlyEffectSound;
        /// <summary>
        /// Needs a type other than None and a positive value after clamping, so a negative value
        /// turns the effect off.
        /// </summary>
        public bool CanApplyFriendlyEffect => HasFriendlyEffect && FriendlyEffectValue > 0f;

        private bool IsMissingProjectile => canAttack && projectile == null;
        private bool HasFriendlyEffect => friendlyEffectType != PlantFriendlyEffectType.None;
        private bool IsHealingEffect => friendlyEffectType == PlantFriendlyEffectType.Heal;
        /// <summary>
        /// Blank ids count as dedicated; otherwise only ids ending in ".seedling" in any case give
        /// false, e.g. "mint.seedling" gives false and "mint.mature" gives true.
        /// </summary>
        private bool UsesDedicatedStageSprite
        {
            get
            {
                return string.IsNullOrWhiteSpace(id) ||
                       !id.EndsWith(".seedling", StringComparison.OrdinalIgnoreCase);
            }
        }

        internal void FillMissing(
            string defaultId,
            string defaultName,
            Sprite defaultSprite,
            int defaultGrowth,
            int defaultVitality,
            bool defaultCanAttack)
        {
            // Taken before the id is filled, so only a stage with no id on entry counts as new; a
            // stage that had one keeps its numbers and attack flag even if its name or sprite get
            // defaults.
            bool newStage = string.IsNullOrWhiteSpace(id);
            if (string.IsNullOrWhiteSpace(id))
            {
                id = defaultId;
            }

            if (string.IsNullOrWhiteSpace(displayName))
            {
                displayName = defaultName;
            }

            if (sprite == null)
            {
                sprite = defaultSprite;
            }

            if (newStage)
            {
                // Defaults get the same floor of 1 as the getters.
                growthRequired = Mathf.Max(1, defaultGrowth);
                maxVitality = Mathf.Max(1, defaultVitality);
                canAttack = defaultCanAttack;
                // A new attacking stage gets damage of at least 1; otherwise CanAttack would read
                // false with damage at 0.
                if (defaultCanAttack && attackDamage <= 0)
                {
                    attackDamage = 1;
                }
            }
        }

        /// <summary>
        /// Overwrites both values unconditionally, null or blank included.
        /// </summary>
        internal void SetIdentity(string value, string name)
        {
            id = value;
            displayName = name;
        }

        private bool HasValidId(string value)
        {
            return !string.IsNullOrWhiteSpace(value);
        }

        /// <summary>
        /// Display-only stage: attack is off and the effect type is None, so CanAttack and
        /// CanApplyFriendlyEffect are false; the other legacy fields keep their initializer values.
        /// </summary>
        internal static PlantStageDefinition CreateRuntimeVisual(
            string stageId,
            string stageName,
            Sprite stageSprite,
            int requiredGrowth,
            int vitality)
        {
            return new PlantStageDefinition
            {
                id = stageId,
                displayName = stageName,
                sprite = stageSprite,
                growthRequired = Mathf.Max(1, requiredGrowth),
                maxVitality = Mathf.Max(1, vitality),
                canAttack = false,
                friendlyEffectType = PlantFriendlyEffectType.None
            };
        }

        /// <summary>
        /// Ability-only stage with no sprite or description; growth and vitality keep the
        /// initializer values 3 and 5. Inputs are clamped with the getters' floors, and a null
        /// sound becomes a new SoundCue, so FriendlyEffectSound is never null for stages built
        /// here.
        /// </summary>
        internal static PlantStageDefinition CreateRuntimeAbility(
            string stageId,
            string stageName,
            bool enableAttack,
            int damage,
            float range,
            float interval,
            ProjectileDefinition projectileDefinition,
            GameObject attackEffect,
            Vector3 spawnOffset,
            PlantFriendlyEffectType effectType,
            PlantGridRangeShape rangeShape,
            PlantEffectTiming effectTiming,
            float effectValue,
            float effectInterval,
            GameObject effectPrefab,
            SoundCue effectSound)
        {
            return new PlantStageDefinition
            {
                id = stageId,
                displayName = stageName,
                canAttack = enableAttack,
                attackDamage = Mathf.Max(0, damage),
                attackRange = Mathf.Max(0.05f, range),
                attackInterval = Mathf.Max(0.05f, interval),
                projectile = projectileDefinition,
                attackEffectPrefab = attackEffect,
                projectileSpawnOffset = spawnOffset,
                friendlyEffectType = effectType,
                friendlyRangeShape = rangeShape,
                friendlyEffectTiming = effectTiming,
                friendlyEffectValue = Mathf.Max(0f, effectValue),
                friendlyEffectInterval = Mathf.Max(0.05f, effectInterval),
                friendlyEffectPrefab = effectPrefab,
                friendlyEffectSound = effectSound ?? new SoundCue()
            };
        }
    }
}
