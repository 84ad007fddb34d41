/*
 * Asset describing one projectile type: the prefab to spawn, launch and impact effects and sounds,
 * and a movement mode with per-mode tuning. That tuning covers speed, arc height, homing turn
 * rate, sky drop and ground spike phase timings, and the ground shadow look, plus single-target or
 * area damage with optional piercing. Numeric getters other than TargetHeightOffset re-apply the
 * same floor or range that OnValidate writes into the field, so a value set outside those limits
 * still reads back within them. Piercing and ground shadow getters also check the modes, so those
 * settings only count for compatible modes. InitializeNew and Configure let tools create and fill
 * an asset in code.
 */
using UnityEngine;
using Fenberio.Audio;

namespace Fenberio.Combat
{
    /// <summary>
    /// 子弹配置 Asset，通过资源创建菜单生成。
    /// </summary>
    [CreateAssetMenu(
        fileName = "Projectile",
        menuName = "Fenberio/Combat/Projectile Definition")]
    public sealed class ProjectileDefinition : ScriptableObject
    {
        [SerializeField, Tooltip("子弹配置的唯一标识，供植物攻击和其他系统引用。")]
        private string projectileId = "projectile";

        [SerializeField, Tooltip("在配置工具和调试信息中显示的子弹名称。")]
        private string displayName = "Projectile";

        [SerializeField, Tooltip("发射时实例化的 CombatProjectile 预制件。")]
        private CombatProjectile projectilePrefab;

        [SerializeField, Tooltip("子弹发射时在发射点生成的默认表现 Prefab。")]
        private GameObject launchEffectPrefab;

        [SerializeField, Tooltip("子弹命中目标或落地时生成的表现 Prefab。")]
        private GameObject impactEffectPrefab;

        [SerializeField, Tooltip("仅用于抛物线和天降轨迹的地面位置提示。默认关闭；关闭后不会实例化额外的假阴影对象。")]
        private bool enableGroundShadow;

        [SerializeField, Tooltip("抛物线或天降子弹在地面上的位置提示与高度参照。")]
        private GameObject groundShadowPrefab;

        [SerializeField, Tooltip("选择子弹使用直线、抛物线、追踪或升空后掉落的轨迹。")]
        private ProjectileMovementMode movementMode = ProjectileMovementMode.Linear;

        [SerializeField, Tooltip("选择只命中单个目标，或在落点产生圆形范围伤害。")]
        private ProjectileDamageMode damageMode = ProjectileDamageMode.SingleTarget;

        [SerializeField, Tooltip("直线、抛物线和追踪轨迹在移动平面上的基础速度。")]
        private float speed = 6f;

        [SerializeField, Tooltip("子弹未命中时最多存在的时间，超时后自动销毁。")]
        private float lifetime = 3f;

        [SerializeField, Tooltip("子弹沿轨迹检测目标时使用的碰撞半径。")]
        private float collisionRadius = 0.15f;

        [SerializeField, Tooltip("子弹瞄准点相对目标根节点的视觉高度偏移。")]
        private float targetHeightOffset = 0.35f;

        [SerializeField, Tooltip("抛物线轨迹最高点相对移动平面的附加高度。")]
        private float arcHeight = 1f;

        [SerializeField, Tooltip("追踪子弹每秒最多改变方向的角度。")]
        private float homingTurnSpeed = 360f;

        [SerializeField, Tooltip("天降轨迹升空阶段达到的视觉高度。")]
        private float skyHeight = 5f;

        /// <summary>
        /// With defaults, the ascent, hold and fall phases add up to 0.35 + 0.15 + 0.55 = 1.05
        /// seconds.
        /// </summary>
        [SerializeField, Tooltip("天降子弹从发射点升到最高点所需的时间。")]
        private float skyAscentDuration = 0.35f;

        [SerializeField, Tooltip("天降子弹在最高点等待后再开始掉落的时间。")]
        private float skyHoldDuration = 0.15f;

        [SerializeField, Tooltip("天降子弹从最高点落到目标位置所需的时间。")]
        private float skyFallDuration = 0.55f;

        [SerializeField, Tooltip("地刺开始与结束时位于地表下方的距离。")]
        private float undergroundDepth = 0.6f;

        [SerializeField, Tooltip("地刺完全冒出时，顶端相对地表的高度。")]
        private float spikeHeight = 0.8f;

        /// <summary>
        /// With defaults, emergence, hold and retraction add up to 0.2 + 0.05 + 0.25 = 0.5 seconds.
        /// </summary>
        [SerializeField, Tooltip("地刺从地下移动到最高点所需的时间。")]
        private float spikeEmergenceDuration = 0.2f;

        [SerializeField, Tooltip("地刺到达最高点后停留的时间；到达最高点时结算伤害。")]
        private float spikeHoldDuration = 0.05f;

        [SerializeField, Tooltip("地刺从最高点缩回地下所需的时间。")]
        private float spikeRetractionDuration = 0.25f;

        [SerializeField, Tooltip("子弹位于最高点时，地面假影相对初始大小的缩放比例。")]
        [Range(0.05f, 1f)]
        private float shadowMinimumScale = 0.45f;

        [SerializeField, Tooltip("子弹位于最高点时，地面假影保留的透明度。")]
        [Range(0f, 1f)]
        private float shadowMinimumAlpha = 0.25f;

        [SerializeField, Tooltip("落地圆形范围伤害的半径。")]
        private float areaRadius = 0.75f;

        [SerializeField, Tooltip("启用后，单体子弹命中目标后可继续飞行并攻击后续目标。追踪子弹固定在首次命中后消失。")]
        private bool canPierce;

        /// <summary>
        /// Negative values read as 0.
        /// </summary>
        [SerializeField, Tooltip("首次命中后还能继续穿过多少个额外目标。")]
        private int maxPenetrations = 1;

        [SerializeField, Tooltip("每穿过一个目标后，后续伤害再次乘以该倍率。")]
        [Range(0f, 1f)]
        private float penetrationDamageMultiplier = 0.75f;

        [SerializeField, Tooltip("子弹生成时播放的音效配置。")]
        private SoundCue launchSound = new SoundCue();

        [SerializeField, Tooltip("子弹命中或落地时播放的音效配置。")]
        private SoundCue impactSound = new SoundCue();

        public string ProjectileId => projectileId;
        public string DisplayName => displayName;
        public CombatProjectile ProjectilePrefab => projectilePrefab;
        public GameObject LaunchEffectPrefab => launchEffectPrefab;
        public GameObject ImpactEffectPrefab => impactEffectPrefab;
        public GameObject GroundShadowPrefab => groundShadowPrefab;
        /// <summary>
        /// True only when the toggle is on, the mode is Parabolic or SkyDrop and a shadow prefab is
        /// assigned; a Linear projectile with the toggle on still reports false.
        /// </summary>
        public bool GroundShadowEnabled =>
            enableGroundShadow && SupportsGroundShadow && groundShadowPrefab != null;
        public ProjectileMovementMode MovementMode => movementMode;
        public ProjectileDamageMode DamageMode => damageMode;
        /// <summary>
        /// Zero or negative speeds read as 0.05, so the reported speed is never zero.
        /// </summary>
        public float Speed => Mathf.Max(0.05f, speed);
        public float Lifetime => Mathf.Max(0.05f, lifetime);
        public float CollisionRadius => Mathf.Max(0.01f, collisionRadius);
        /// <summary>
        /// Not clamped, so a negative offset aims below the target root.
        /// </summary>
        public float TargetHeightOffset => targetHeightOffset;
        public float ArcHeight => Mathf.Max(0f, arcHeight);
        public float HomingTurnSpeed => Mathf.Max(0f, homingTurnSpeed);
        public float SkyHeight => Mathf.Max(0.1f, skyHeight);
        public float SkyAscentDuration => Mathf.Max(0.05f, skyAscentDuration);
        public float SkyHoldDuration => Mathf.Max(0f, skyHoldDuration);
        public float SkyFallDuration => Mathf.Max(0.05f, skyFallDuration);
        public float UndergroundDepth => Mathf.Max(0.01f, undergroundDepth);
        public float SpikeHeight => Mathf.Max(0.01f, spikeHeight);
        public float SpikeEmergenceDuration => Mathf.Max(0.01f, spikeEmergenceDuration);
        public float SpikeHoldDuration => Mathf.Max(0f, spikeHoldDuration);
        public float SpikeRetractionDuration => Mathf.Max(0.01f, spikeRetractionDuration);
        public float ShadowMinimumScale =>
            Mathf.Clamp(shadowMinimumScale, 0.05f, 1f);
        public float ShadowMinimumAlpha =>
            Mathf.Clamp01(shadowMinimumAlpha);
        public float AreaRadius => Mathf.Max(0.05f, areaRadius);
        /// <summary>
        /// The piercing toggle is overridden for area damage and for homing movement; a homing
        /// single-target projectile with canPierce set still reports false.
        /// </summary>
        public bool CanPierce =>
            canPierce &&
            damageMode == ProjectileDamageMode.SingleTarget &&
            movementMode != ProjectileMovementMode.Homing;
        public int MaxPenetrations => Mathf.Max(0, maxPenetrations);
        public float PenetrationDamageMultiplier =>
            Mathf.Clamp01(penetrationDamageMultiplier);
        public SoundCue LaunchSound => launchSound;
        public SoundCue ImpactSound => impactSound;
        /// <summary>
        /// Only the prefab is checked; effects, sounds and mode settings may be left empty.
        /// </summary>
        public bool IsConfigured => projectilePrefab != null;
        private bool IsParabolic => movementMode == ProjectileMovementMode.Parabolic;
        private bool IsHoming => movementMode == ProjectileMovementMode.Homing;
        private bool IsSkyDrop => movementMode == ProjectileMovementMode.SkyDrop;
        private bool IsGroundSpike => movementMode == ProjectileMovementMode.GroundSpike;
        private bool SupportsGroundShadow => IsParabolic || IsSkyDrop;
        /// <summary>
        /// Unlike GroundShadowEnabled, this ignores whether a shadow prefab is assigned.
        /// </summary>
        private bool UsesGroundShadow => enableGroundShadow && SupportsGroundShadow;
        private bool IsAreaDamage => damageMode == ProjectileDamageMode.Area;
        private bool CanShowPiercing => !IsAreaDamage && !IsHoming;
        /// <summary>
        /// Gives the same answer as CanPierce, built from the private mode checks.
        /// </summary>
        private bool CanConfigurePiercing => canPierce && CanShowPiercing;

        /// <summary>
        /// Runs on inspector edits and writes the getters' limits back into the fields; a speed of
        /// 0 is stored as 0.05 and a shadow scale of 0 as 0.05. TargetHeightOffset and the toggles
        /// are left as entered.
        /// </summary>
        private void OnValidate()
        {
            speed = Mathf.Max(0.05f, speed);
            lifetime = Mathf.Max(0.05f, lifetime);
            collisionRadius = Mathf.Max(0.01f, collisionRadius);
            arcHeight = Mathf.Max(0f, arcHeight);
            homingTurnSpeed = Mathf.Max(0f, homingTurnSpeed);
            skyHeight = Mathf.Max(0.1f, skyHeight);
            skyAscentDuration = Mathf.Max(0.05f, skyAscentDuration);
            skyHoldDuration = Mathf.Max(0f, skyHoldDuration);
            skyFallDuration = Mathf.Max(0.05f, skyFallDuration);
            undergroundDepth = Mathf.Max(0.01f, undergroundDepth);
            spikeHeight = Mathf.Max(0.01f, spikeHeight);
            spikeEmergenceDuration = Mathf.Max(0.01f, spikeEmergenceDuration);
            spikeHoldDuration = Mathf.Max(0f, spikeHoldDuration);
            spikeRetractionDuration = Mathf.Max(0.01f, spikeRetractionDuration);
            shadowMinimumScale = Mathf.Clamp(shadowMinimumScale, 0.05f, 1f);
            shadowMinimumAlpha = Mathf.Clamp01(shadowMinimumAlpha);
            areaRadius = Mathf.Max(0.05f, areaRadius);
            maxPenetrations = Mathf.Max(0, maxPenetrations);
            penetrationDamageMultiplier = Mathf.Clamp01(penetrationDamageMultiplier);
        }

        /// <summary>
        /// A blank ID falls back to "projectile" and a blank name to the trimmed ID: id " arrow "
        /// with name "" gives "arrow" for both.
        /// </summary>
        public void InitializeNew(string id, string name)
        {
            projectileId = string.IsNullOrWhiteSpace(id)
                ? "projectile"
                : id.Trim();
            displayName = string.IsNullOrWhiteSpace(name)
                ? projectileId
                : name.Trim();
        }

        /// <summary>
        /// Sets the prefab, modes, core numbers and effects with the same floors as OnValidate. It
        /// also switches the ground shadow off and clears its prefab. Arc, sky drop, spike,
        /// piercing and sound settings keep their current values.
        /// </summary>
        public void Configure(
            CombatProjectile prefab,
            ProjectileMovementMode movement,
            ProjectileDamageMode damageArea,
            float movementSpeed,
            float maxLifetime,
            float hitRadius,
            float aoeRadius,
            GameObject launchEffect = null,
            GameObject impactEffect = null)
        {
            projectilePrefab = prefab;
            movementMode = movement;
            damageMode = damageArea;
            speed = Mathf.Max(0.05f, movementSpeed);
            lifetime = Mathf.Max(0.05f, maxLifetime);
            collisionRadius = Mathf.Max(0.01f, hitRadius);
            areaRadius = Mathf.Max(0.05f, aoeRadius);
            launchEffectPrefab = launchEffect;
            impactEffectPrefab = impactEffect;
            enableGroundShadow = false;
            groundShadowPrefab = null;
        }
    }
}
