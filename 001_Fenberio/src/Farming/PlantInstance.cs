/*
 * Drives one plant in the scene from seed to maturity. It turns game-clock ticks into growth
 * points, dry-field damage and mature health regeneration, and it handles fertilizing, grafting,
 * harvesting and the coin and seed drops that follow. OnEnable registers the plant in a static
 * live list, the interaction registry and its farm plot, and subscribes to TimeController events;
 * OnDisable undoes each of these. HandleAbsoluteTimeChanged is the per-tick path: it runs dry
 * damage first, then either mature regeneration or growth accumulation, and all growth funnels
 * through AddGrowth, which switches to Mature, raises max health and refreshes visuals. The three
 * hour accumulators share one pattern: rebaseline on the first sample or on backward time,
 * otherwise add elapsed hours and convert whole periods into points while keeping the remainder.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Fenberio.Audio;
using Fenberio.Combat;
using Fenberio.Compendium;
using Fenberio.Core;
using Fenberio.Exploration;
using Fenberio.Gameplay;
using Fenberio.Inventory;
using Fenberio.Managers;
using Fenberio.UI;
using Fenberio.World;
using Fenberio.Farming.Hybridization;
using Fenberio.Farming.Grafting;
using UnityEngine;
using UnityEngine.Serialization;

namespace Fenberio.Farming
{
    /// <summary>场景植物实例：显示成长阶段视觉，并负责种子/成品掉落。</summary>
    [DisallowMultipleComponent]
    public sealed class PlantInstance : MonoBehaviour, IWorldInteractable, IGMDebugInfoProvider,
        IGameTimeCountdownSource
    {
        /// <summary>
        /// Filled in OnEnable, with a Contains check that prevents duplicates, and emptied in
        /// OnDisable, so it lists enabled instances only; All exposes the same list without copying
        /// it.
        /// </summary>
        private static readonly List<PlantInstance> AlivePlants = new List<PlantInstance>();

        /// <summary>当前场景中存活植物的只读视图。</summary>
        public static IReadOnlyList<PlantInstance> All => AlivePlants;

        /// <summary>任意成熟植物被采集时统一广播（不依赖 Plant Truth 入表）。 由 <see cref="GlobalPlantProductionTracker"/> 监听。</summary>
        public static event Action<PlantInstance, CharacterInventory, int, int> AnyMaturePlantHarvested;

        /// <summary>通知运行时绘制层当前植物视觉或渲染数据失效。</summary>
        public event Action<PlantInstance> VisualChanged;

        /// <summary>成长阶段变化时广播。</summary>
        public event Action<PlantInstance, PlantStage> StageChanged;

        /// <summary>采集时广播：采集者背包、种子掉落数量与金币奖励。</summary>
        public event Action<PlantInstance, CharacterInventory, int, int> Harvested;

        /// <summary>
        /// Initialize always overwrites this with Planted; only scene-placed instances that skip
        /// Initialize keep a serialized Wild value. Wild plants bypass water checks and cannot be
        /// fertilized.
        /// </summary>
        [Header("Plant Origin")]
        [SerializeField] private PlantOrigin origin;
        /// <summary>
        /// Read through WildGrowthPerDay, which clamps it to zero or more; only
        /// ApplyNaturalGrowthDay uses it, and only for wild plants.
        /// </summary>
        [SerializeField, Min(0)] private int wildGrowthPerDay = 1;
        [SerializeField] private PlantDefinition definition;
        /// <summary>
        /// The fallback paths without a definition only ever produce Seed or Mature; with a
        /// definition, ResolveActiveGrowthState chooses the stage.
        /// </summary>
        [SerializeField] private PlantStage stage;
        /// <summary>
        /// Whole growth points collected toward definition.ActiveGrowthRequired; AddGrowth resets
        /// it to 0 when the plant matures, so mature plants always hold 0 here.
        /// </summary>
        [SerializeField, Min(0f)] private float growth;
        /// <summary>
        /// The authoritative health only when no CharacterHealth is attached; otherwise it is a
        /// copy written by Initialize and RestoreState and read only by the fallback paths.
        /// </summary>
        [SerializeField, Min(0)] private int vitality;
        [SerializeField] private SpriteRenderer visual;
        [SerializeField] private WorldPickup seedDropPrefab;
        [SerializeField] private WorldPickup coinDropPrefab;
        /// <summary>所属农田地块；用于只让已种植作物获得战斗和缺水停育行为。</summary>
        [SerializeField] private FarmPlot farmPlot;
        [Header("Harvest Drops")]
        [SerializeField] private Vector2 seedScatterDistance = new Vector2(0.75f, 1.35f);
        [SerializeField] private Vector2 seedScatterHeight = new Vector2(0.9f, 1.45f);
        [SerializeField] private Vector2 seedScatterDuration = new Vector2(0.5f, 0.78f);
        [SerializeField] private Vector2 seedScatterSpins = new Vector2(0.5f, 1.5f);
        /// <summary>
        /// Returned as-is for every actor by GetInteractionDuration.
        /// </summary>
        [SerializeField, Min(0f)] private float interactionDuration = 0.7f;
        /// <summary>攻击范围可视化开关。</summary>
        [HideInInspector]
        [SerializeField] private bool showAttackRange = true;
        /// <summary>
        /// Configured only when no CharacterAttack exists; RefreshCombatVisual returns early after
        /// configuring the attack.
        /// </summary>
        [HideInInspector]
        [SerializeField] private CharacterAttackVisual combatVisual;
        [HideInInspector]
        [SerializeField] private CharacterAttack attack;
        [HideInInspector]
        [SerializeField] private CharacterProjectileAttack projectileAttack;
        [Header("Mature Health Regeneration")]
        [SerializeField, Tooltip("成熟植物受到伤害后，需要连续多久没有再次受伤才开始自动回血（游戏秒）。"), Min(0f)]
        private float matureHealthRegenDelay = 10f;
        [FormerlySerializedAs("damageReceiver")]
        [SerializeField] private CharacterHealth health;
        /// <summary>
        /// False means the mature scale has not been rolled yet. ApplyGrowthStageVisualPose rolls
        /// it the first time the plant is drawn mature, and RestoreState sets it from save data.
        /// </summary>
        [HideInInspector]
        [SerializeField] private bool matureVisualScaleInitialized;
        [HideInInspector]
        [SerializeField] private float matureVisualScaleMultiplier = 1f;
        [Header("Audio")]
        [HideInInspector]
        [SerializeField] private SoundCue attackSound = new SoundCue();
        [HideInInspector]
        [SerializeField] private SoundCue damagedSound = new SoundCue();
        [HideInInspector]
        [SerializeField] private SoundCue destroyedSound = new SoundCue();
        [SerializeField] private SoundCue stageChangedSound = new SoundCue();
        [SerializeField] private SoundCue fertilizedSound = new SoundCue();
        [SerializeField] private SoundCue harvestedSound = new SoundCue();
        [SerializeField] private SoundCue seedDroppedSound = new SoundCue();
        [Header("Debug")]
        [SerializeField] private FeatureDebugSettings debug = new FeatureDebugSettings();
        /// <summary>
        /// Added before flooring so an accumulation such as 2.9999999 periods still counts as 3,
        /// and used to skip ticks where time advanced by a negligible amount.
        /// </summary>
        private const double GrowthClockEpsilon = 0.000001d;
        /// <summary>
        /// Growth clock state: the last sampled absolute game hour, plus weighted hours not yet
        /// converted into a whole growth point.
        /// </summary>
        private bool growthClockInitialized;
        private double lastGrowthSampleAbsoluteHours;
        private double accumulatedEffectiveGrowthHours;
        /// <summary>
        /// Regeneration state: the clock runs in game hours, but the post-damage delay is measured
        /// in Time.time seconds through lastMatureDamageTime.
        /// </summary>
        private bool matureHealthRegenClockInitialized;
        private bool matureHealthRegenDelaySatisfied;
        private double lastMatureHealthRegenSampleAbsoluteHours;
        private double accumulatedMatureHealthRegenHours;
        private float lastMatureDamageTime;
        /// <summary>
        /// Dry-damage clock: its hours are unweighted real game hours, unlike growth and
        /// regeneration, which use day/night multipliers.
        /// </summary>
        private bool dryDamageClockInitialized;
        private double lastDryDamageSampleAbsoluteHours;
        private double accumulatedDryDamageHours;
        /// <summary>
        /// When set, this composite sprite takes priority over the definition's day/night sprites
        /// in BaseVisualSprite, and mature day/night transitions are skipped.
        /// </summary>
        private Sprite graftedBaseSprite;
        private Texture2D graftedBaseTexture;
        private PlantDayNightSpriteTransition dayNightSpriteTransition;
        /// <summary>
        /// Cached day/night flag used by BaseVisualSprite, so an animated transition can show the
        /// old sprite until its completion callback flips this flag.
        /// </summary>
        private bool visualNightState;
        private bool visualNightStateInitialized;
        /// <summary>
        /// The rest pose is captured once per visual transform, so stage scaling multiplies the
        /// original scale instead of compounding on each refresh.
        /// </summary>
        private Transform visualPoseTarget;
        private Vector3 visualRestLocalPosition;
        private Vector3 visualRestLocalScale;
        private bool visualRestPoseInitialized;
        /// <summary>
        /// When true, DestroyGraftedVisual only drops the references and does not destroy the
        /// sprite and texture returned by PlantGraftCompositeSpriteCache.
        /// </summary>
        private bool graftedVisualShared;
        private ProjectileLaunchAnimation projectileLaunchAnimation;

        /// <summary>创建时选择植物来源；之后运行时不可修改。</summary>
        public PlantOrigin Origin => origin;
        /// <summary>自生植物每日推进的自然成长点数。</summary>
        public int WildGrowthPerDay => Mathf.Max(0, wildGrowthPerDay);
        /// <summary>此实例是否来自地图/采集自生生长。</summary>
        public bool IsWild => origin == PlantOrigin.Wild;
        public PlantDefinition Definition => definition;
        /// <summary>光点线程使用的根渲染器按固定引用工作，不查找任何子层级。</summary>
        public SpriteRenderer VisualRenderer => visual;
        public WorldPickup SeedDropPrefab => seedDropPrefab;
        public WorldPickup CoinDropPrefab => coinDropPrefab;
        public PlantStage Stage => stage;
        /// <summary>
        /// Clamped so a negative serialized value reads as 0.
        /// </summary>
        public float Growth => Mathf.Max(0f, growth);
        /// <summary>向后兼容的整数生命值；实际引用会取上取整。</summary>
        public int Vitality => health != null ? Mathf.CeilToInt(health.Health) : vitality;

        /// <summary>嫁接约束系统使用的精确生命值。</summary>
        public float VitalityValue => health != null ? Mathf.Max(0f, health.Health) : vitality;

        /// <summary>当前成长阶段的生命值上限。</summary>
        public int MaxVitality => definition != null ? definition.GetMaxVitality(stage) : 1;

        /// <summary>农田共享的当前水分；非农田植物显示为 0。</summary>
        public float StoredWater => farmPlot != null ? farmPlot.StoredWater : 0f;

        /// <summary>所属农田的最大携水量。</summary>
        public int MaxStoredWater => farmPlot != null ? farmPlot.MaxStoredWater : 0;
        /// <summary>当前阶段真实成长进度；已成熟视为 1。</summary>
        public float CurrentStageGrowthProgress01
        {
            // Adds fractional progress toward the next point to whole growth. For example,
            // required 5, growth 2, 4 hours per point and 2 accumulated hours give (2 + 0.5) / 5 =
            // 0.5.
            get
            {
                if (definition == null) return 0f;
                if (IsMature) return 1f;
                float required = definition.ActiveGrowthRequired;
                // The floor of 0.0001 keeps the division finite if a definition is configured with
                // zero hours per point.
                float pointDuration = Mathf.Max(0.0001f, definition.GrowthHoursPerPoint);
                float pointProgress = Mathf.Clamp01((float)(accumulatedEffectiveGrowthHours / pointDuration));
                return Mathf.Clamp01((growth + pointProgress) / required);
            }
        }
        public bool IsMature => stage == PlantStage.Mature;
        /// <summary>
        /// Depends on the current Vitality, so a damaged mature plant is worth whatever
        /// GetHarvestValue returns for its lower health.
        /// </summary>
        public int CurrentHarvestCoinReward => definition != null && IsMature ? definition.GetHarvestValue(Vitality) : 0;

        /// <summary>成熟植物受伤后开始自动回血前的等待秒数。</summary>
        public float MatureHealthRegenDelay => Mathf.Max(0f, matureHealthRegenDelay);
        /// <summary>农田缺水时每经过该游戏小时数，植物损失 1 点生命。</summary>
        public float DryDamageHoursPerPoint => definition != null ? definition.DryDamageHoursPerPoint : 30f;

        /// <summary>本实例在成熟形态上的持久视觉尺寸倍率。</summary>
        public float MatureVisualScaleMultiplier => matureVisualScaleInitialized ? matureVisualScaleMultiplier : 1f;

        /// <summary>是否仍拥有至少 1 点生命值。</summary>
        public bool IsAlive => health != null ? health.IsAlive : vitality > 0;
        public FarmPlot FarmPlot => farmPlot;
        public CharacterHealth Health => health;
        /// <summary>存在杂交运行时且其提供源攻击时返回该攻击，否则返回本体攻击组件。</summary>
        public CharacterAttack Attack
        {
            // Calls GetComponent on every read, so a hybrid runtime added or removed at run time
            // takes effect immediately.
            get
            {
                var runtime = GetComponent<PlantHybridRuntime>();
                return runtime != null && runtime.SourceAttack != null ? runtime.SourceAttack : attack;
            }
        }
        /// <summary>存在杂交运行时且其提供投射物发射器时返回该发射器，否则返回本体组件。</summary>
        public CharacterProjectileAttack ProjectileAttack
        {
            get
            {
                var runtime = GetComponent<PlantHybridRuntime>();
                return runtime != null && runtime.ProjectileAttack != null ? runtime.ProjectileAttack : projectileAttack;
            }
        }
        public ProjectileLaunchAnimation ProjectileLaunchAnimation => projectileLaunchAnimation;
        /// <summary>
        /// Plants outside a farm plot never count as combat-enabled.
        /// </summary>
        public bool IsCombatEnabled => farmPlot != null && farmPlot.EnablesPlantCombat;

        /// <summary>
        /// 农田已种植、对应成长阶段允许攻击，并且已绑定攻击组件与 projectile 后才能开火。
        /// 种子和田外植物不会通过 Awake/OnEnable 进入攻击状态。
        /// </summary>
        public bool CanPerformAttack => IsMature && IsCombatEnabled && IsAlive
                                        && projectileAttack != null && attack != null
                                        && definition != null && !definition.HasConfiguredHybridParts
                                        && definition.GetStage(PlantStage.Mature).CanAttack;
        /// <summary>
        /// Only Seed and Mature stage ids are reported; any other stage value maps to the Seed
        /// entry.
        /// </summary>
        public string CurrentStageId => definition != null
            ? definition.GetStage(IsMature ? PlantStage.Mature : PlantStage.Seed).Id
            : string.Empty;
        /// <summary>当前可渲染基础形象：嫁接图优先，原版昼夜 Sprite 次之，否则回到第 1 阶段。</summary>
        public Sprite BaseVisualSprite
        {
            get
            {
                // The grafted composite wins even at night, because it has no night variant.
                if (graftedBaseSprite != null) return graftedBaseSprite;
                return definition != null ? definition.GetWorldVisualSprite(IsMature ? PlantStage.Mature : PlantStage.Seed, ResolveVisualNightState()) : null;
            }
        }
        public Transform InteractionTransform => transform;
        /// <summary>
        /// Fixed priority used to order this provider among GM debug panels.
        /// </summary>
        public int GMDebugPriority => 320;
        public string GMDebugTitle => definition != null ? definition.name + " (Plant)" : name + " (Plant)";
        /// <summary>当前植物是否可以接收施肥；成熟、缺定义或系统关闭时不可用。</summary>
        public bool CanReceiveFertilizer => !GameplayFertilizerGate.IsBlocked
                                            && !IsWild
                                            && definition != null
                                            && !IsMature;

        /// <summary>返回基于玩家当前手持物品的上下文交互提示。</summary>
        public string GetInteractionLabel(GameObject actor)
        {
            // An actor without an inventory, or holding an empty stack, yields null, so every tool
            // check fails and the label falls through to the view text.
            ItemKind? held = GetHeldKind(actor != null ? actor.GetComponent<CharacterInventory>() : null);
            // Checked in the same order as Interact, so the label matches what a press will do;
            // fertilizer is offered only while CanReceiveFertilizer holds.
            if (held == ItemKind.Fertilizer && CanReceiveFertilizer) return "施肥";
            if (held == ItemKind.GraftingTool && IsMature) return "嫁接";
            if (held == ItemKind.Tool && IsMature) return "收获";
            return definition != null ? "查看 " + definition.DisplayName : "查看植物";
        }

        public float GetInteractionDuration(GameObject actor) => interactionDuration;

        /// <summary>从数据定义初始化一个或多个成长阶段。</summary>
        public void Initialize(PlantDefinition plantDefinition, CharacterInventory inventory,
            Material material = null, FarmPlot owningPlot = null, PlantStage initialStage = PlantStage.Seed)
        {
            // Planting unlocks the compendium entry: hybrids with a genome go to the hybrid
            // compendium, all other plants to the plain plant category by PlantId.
            definition = plantDefinition;
            if (definition != null)
            {
                if (definition.HybridGenome != null)
                    PlantHybridCompendium.Unlock(definition);
                else
                    CompendiumUnlockService.Unlock(CompendiumCategory.Plant, definition.PlantId);
            }
            // Any call to Initialize marks the plant as Planted, whatever origin was serialized on
            // the prefab.
            origin = PlantOrigin.Planted;
            // An explicit plot wins; otherwise the nearest FarmPlot among the parents is used, and
            // it may be null.
            farmPlot = owningPlot != null ? owningPlot : GetComponentInParent<FarmPlot>();
            // Zero growth is passed, so a freshly planted crop starts at the resolved stage with
            // no progress.
            if (definition != null)
                definition.ResolveActiveGrowthState(initialStage, 0f, out stage, out growth);
            else
            {
                stage = initialStage == PlantStage.Mature ? PlantStage.Mature : PlantStage.Seed;
                growth = 0f;
            }
            // Clearing the flag makes the next mature refresh roll a new size multiplier for this
            // instance.
            matureVisualScaleInitialized = false;
            matureVisualScaleMultiplier = 1f;
            // Health starts full for the resolved stage; for example, a plant initialized straight
            // to Mature gets the mature maximum.
            vitality = definition != null ? definition.GetMaxVitality(stage) : 1;

            // Components missing from serialized references are looked up lazily here and again in
            // OnEnable, in case Initialize runs first.
            if (visual == null) visual = GetComponentInChildren<SpriteRenderer>();
            ApplyVisualMaterial(material);
            if (combatVisual == null) combatVisual = GetComponent<CharacterAttackVisual>();
            if (attack == null) attack = GetComponent<CharacterAttack>();
            if (projectileAttack == null) projectileAttack = GetComponent<CharacterProjectileAttack>();
            if (health == null) health = GetComponent<CharacterHealth>();
            // Configures the health component with the full vitality computed above, in the Plant
            // faction.
            health?.Configure(CombatFaction.Plant, vitality, true);
            RefreshHybridRuntime();

            // Clocks are rebaselined to the current time so hours that passed before planting are
            // not credited as growth or drought.
            ResetGrowthClock();
            ResetDryDamageClock();
            RestartMatureHealthRegenerationDelay();
            PlantGrowthProgressRing.Ensure(this)?.RefreshConfiguration();

            // Without a renderer, initialization stops after state and clocks are set, so
            // RefreshVisual and the launch animation setup are skipped.
            if (visual == null)
            {
                Debug.LogError($"[PlantInstance] {name} prefab requires a SpriteRenderer visual.", this);
                return;
            }

            RefreshVisual();
            EnsureProjectileLaunchAnimation();
        }

        /// <summary>
        /// OnDisable reverses every registration and subscription made here, so repeated
        /// enable/disable cycles do not stack handlers.
        /// </summary>
        private void OnEnable()
        {
            WorldInteractionRegistry.Register(this);
            if (!AlivePlants.Contains(this)) AlivePlants.Add(this);
            if (combatVisual == null) combatVisual = GetComponent<CharacterAttackVisual>();
            if (attack == null) attack = GetComponent<CharacterAttack>();
            if (projectileAttack == null) projectileAttack = GetComponent<CharacterProjectileAttack>();
            if (health == null) health = GetComponent<CharacterHealth>();
            if (health != null)
            {
                // These handlers are removed in OnDisable with the same references; unsubscribing
                // there requires the same health instance to still be assigned.
                health.Damaged += HandleReceiverDamaged;
                health.Died += HandleReceiverDied;
            }
            if (farmPlot == null) farmPlot = GetComponentInParent<FarmPlot>();
            farmPlot?.Register(this);
            // Re-resolves the serialized stage and growth against the current definition before
            // any time tick is processed.
            NormalizeActiveGrowthState();
            TimeController.OnAbsoluteTimeChanged += HandleAbsoluteTimeChanged;
            TimeController.OnNightStarted += HandleNightStarted;
            TimeController.OnNightEnded += HandleNightEnded;
            // Clocks are reset only if never initialized, so after a re-enable the next tick
            // credits the whole gap since the last sample.
            if (!growthClockInitialized) ResetGrowthClock();
            if (!dryDamageClockInitialized) ResetDryDamageClock();
            // Re-enabling always restarts the regeneration wait, as if the plant had just been
            // damaged.
            RestartMatureHealthRegenerationDelay();
            RefreshHybridRuntime();
            RefreshVisual();
            EnsureProjectileLaunchAnimation();
            PlantGrowthProgressRing.Ensure(this)?.RefreshConfiguration();
            RefreshCombatVisual();
        }

        /// <summary>
        /// Cancels any running day/night sprite animation so the renderer is not left mid-fade
        /// while disabled.
        /// </summary>
        private void OnDisable()
        {
            WorldInteractionRegistry.Unregister(this);
            AlivePlants.Remove(this);
            if (health != null)
            {
                health.Damaged -= HandleReceiverDamaged;
                health.Died -= HandleReceiverDied;
            }
            TimeController.OnAbsoluteTimeChanged -= HandleAbsoluteTimeChanged;
            TimeController.OnNightStarted -= HandleNightStarted;
            TimeController.OnNightEnded -= HandleNightEnded;
            dayNightSpriteTransition?.CancelAndRestore();
            farmPlot?.Unregister(this);
        }

        /// <summary>
        /// Firing is attempted on every frame that passes the simulation gate and CanPerformAttack,
        /// using the Mature stage's projectile, effect prefab and spawn offset.
        /// </summary>
        private void Update()
        {
            if (GameplaySimulationGate.IsBlocked) return;
            if (!CanPerformAttack) return;
            var currentStage = definition.GetStage(PlantStage.Mature);
            projectileAttack?.TryFire(currentStage.Projectile, currentStage.AttackEffectPrefab, currentStage.ProjectileSpawnOffset);
        }

        /// <summary>已种植作物的农田缺水时按游戏小时累积，每满一个周期损失 1 点生命。</summary>
        private void AdvanceDryDamage(double absoluteHours)
        {
            // The first sample, or time moving backwards (such as a load), only sets the baseline
            // and deals no damage.
            if (!dryDamageClockInitialized || absoluteHours < lastDryDamageSampleAbsoluteHours)
            {
                dryDamageClockInitialized = true;
                lastDryDamageSampleAbsoluteHours = absoluteHours;
                accumulatedDryDamageHours = 0d;
                return;
            }

            // The sample time moves forward even when no damage applies, so hours spent watered
            // are never counted later.
            double previousAbsoluteHours = lastDryDamageSampleAbsoluteHours;
            lastDryDamageSampleAbsoluteHours = absoluteHours;
            // The field counts as dry at or below 0.0001 water; wild plants and plants outside a
            // plot never take dry damage.
            bool isDry = !IsWild && farmPlot != null && farmPlot.CurrentWater <= 0.0001f;
            // Any watered tick clears the accumulator, so drought must last a full period without
            // a break before 1 point is lost.
            if (!isDry || !IsAlive || definition == null)
            {
                accumulatedDryDamageHours = 0d;
                return;
            }
            if (absoluteHours <= previousAbsoluteHours + GrowthClockEpsilon) return;

            double hoursPerPoint = DryDamageHoursPerPoint;
            accumulatedDryDamageHours += absoluteHours - previousAbsoluteHours;
            // Example: with 30 hours per point and 65 dry hours accumulated, 2 points are dealt
            // and 5 hours carry over.
            int damagePoints = Mathf.FloorToInt((float)((accumulatedDryDamageHours + GrowthClockEpsilon) / hoursPerPoint));
            if (damagePoints <= 0) return;

            accumulatedDryDamageHours = Math.Max(0d, accumulatedDryDamageHours - damagePoints * hoursPerPoint);
            // The loop stops early once the plant dies, so surplus points after death are dropped.
            for (int i = 0; i < damagePoints && IsAlive; i++)
            {
                bool damaged;
                if (health != null)
                    damaged = health.TakeDamageOverTime(1f, null, null);
                else
                {
                    int before = vitality;
                    vitality = Mathf.Max(0, vitality - 1);
                    damaged = vitality < before;
                    // On the fallback path, reaching 0 vitality destroys the plant here, because
                    // no health component raises a death event.
                    if (vitality <= 0) Destroy(gameObject);
                }
                // Only damage that actually landed restarts the regeneration wait and is logged.
                if (!damaged) continue;
                RestartMatureHealthRegenerationDelay();
                debug.Log(this, nameof(PlantInstance), $"Dry field damage -1; vitality {Vitality}/{MaxVitality}.");
            }
        }

        /// <summary>按定义是否拥有完整能力启用或添加杂交运行时组件。</summary>
        private void RefreshHybridRuntime()
        {
            // Picks the first runtime that is not an override; override instances are left alone
            // whatever the definition says.
            bool shouldExist = definition != null && definition.HasCompleteAbility;
            PlantHybridRuntime runtime = null;
            var existingBehaviours = GetComponents<PlantHybridRuntime>();
            for (int i = 0; i < existingBehaviours.Length; i++)
            {
                if (existingBehaviours[i] == null || existingBehaviours[i].IsOverride) continue;
                runtime = existingBehaviours[i];
                break;
            }
            // A runtime is added only when it is needed; an existing one is disabled instead of
            // removed when it is not needed.
            if (shouldExist && runtime == null) runtime = gameObject.AddComponent<PlantHybridRuntime>();
            if (runtime == null) return;
            runtime.enabled = shouldExist;
            if (shouldExist) runtime.RefreshAbilities();
        }

        /// <summary>
        /// Only actors with CharacterPlanting can interact, and only with plants that have no farm
        /// plot.
        /// </summary>
        public bool CanInteract(GameObject actor) => actor != null && actor.GetComponent<CharacterPlanting>() != null && farmPlot == null;

        /// <summary>
        /// Held-item dispatch: fertilizer, then grafting tool on a mature plant, then harvest tool
        /// on a mature plant; anything else just focuses the plant.
        /// </summary>
        public bool Interact(GameObject actor)
        {
            var planting = actor != null ? actor.GetComponent<CharacterPlanting>() : null;
            var inventory = actor != null ? actor.GetComponent<CharacterInventory>() : null;
            if (planting == null || inventory == null) return false;

            ItemKind? held = GetHeldKind(inventory);
            // Holding fertilizer always ends here, so a failed fertilize returns false instead of
            // falling back to focusing the plant.
            if (held == ItemKind.Fertilizer) return TryFertilizeFromHeldItem(inventory);
            if (held == ItemKind.GraftingTool && IsMature) return PlantGraftingService.Begin(this, actor);
            if (held == ItemKind.Tool && IsMature) return Harvest(inventory);

            // Focusing counts as a successful interaction.
            planting.Focus(this);
            return true;
        }

        /// <summary>消耗当前手持的肥料；成熟、自生或无肥料时保持不变。</summary>
        public bool TryFertilizeFromHeldItem(CharacterInventory inventory)
        {
            // The selected stack is consumed only after every gate passes; a failed gate leaves
            // the inventory untouched.
            if (GameplayFertilizerGate.IsBlocked || !CanReceiveFertilizer || inventory == null
                || !inventory.TryConsumeSelected(ItemKind.Fertilizer, out ItemDefinition fertilizer)) return false;
            int addedGrowth = fertilizer.FertilizerGrowth;
            AddGrowth(addedGrowth);
            // The plant's own cue plays if possible; otherwise the shared fertilize sound is used.
            if (!SoundManager.TryPlaySfx(fertilizedSound))
                GameplayAudioRouter.TryPlayFertilize();
            debug.Log(this, nameof(PlantInstance), $"Fertilized with {fertilizer.DisplayName}; growth +{addedGrowth}, current {growth}.");
            return true;
        }

        /// <summary>
        /// Water is stored on the farm plot, so plants without a plot cannot be watered.
        /// </summary>
        public bool TryWater(CharacterInventory inventory) => farmPlot != null && farmPlot.TryWater(inventory);
        public bool TryFertilize(CharacterInventory inventory) => TryFertilizeFromHeldItem(inventory);

        /// <summary>使用自动农场库存中指定的肥料增加成长；系统关闭时保持库存不变。</summary>
        public bool TryFertilize(CharacterInventory inventory, ItemDefinition fertilizer)
        {
            // Unlike the held-item path, this removes one unit of the given definition from
            // anywhere in the inventory instead of the selected slot.
            if (GameplayFertilizerGate.IsBlocked || !CanReceiveFertilizer || inventory == null || fertilizer == null
                || fertilizer.Kind != ItemKind.Fertilizer || !inventory.TryRemove(fertilizer, 1)) return false;
            int addedGrowth = fertilizer.FertilizerGrowth;
            AddGrowth(addedGrowth);
            if (!SoundManager.TryPlaySfx(fertilizedSound))
                GameplayAudioRouter.TryPlayFertilize();
            debug.Log(this, nameof(PlantInstance), $"Auto-fertilized with {fertilizer.DisplayName}; growth +{addedGrowth}, current {growth}.");
            return true;
        }

        /// <summary>成熟后采集；移除植物并按当前生命值随发奖励。</summary>
        public bool Harvest(CharacterInventory inventory)
        {
            // An immature plant can also be harvested: it is removed without coins or seeds,
            // Harvested fires with zeros, and AnyMaturePlantHarvested does not fire.
            if (definition == null || inventory == null) return false;
            bool harvestedFromMaturePlant = IsMature;
            int harvestedCoinReward = 0;

            int harvestedSeedDrops = 0;
            if (harvestedFromMaturePlant)
            {
                // The base reward is read before any spawning and scales with the plant's current
                // health.
                int baseReward = CurrentHarvestCoinReward;
                var auxiliaryCoinRolls = new List<HarvestBonusCoinRoll>();
                // Equipment bonus rolls are written into the list so the reward popup can show
                // each roll next to the base amount.
                int bonusReward = AuxiliaryEquipmentEffects.RollHarvestBonusCoins(inventory, auxiliaryCoinRolls);
                harvestedCoinReward = baseReward;
                harvestedCoinReward += bonusReward; harvestedSeedDrops = RollHarvestSeedDropAmount();
                // Coin drops with a total of 0 are skipped, while seed drops are raised to at
                // least 1.
                SpawnHarvestCoinDrop(harvestedCoinReward, inventory.gameObject); SpawnSeedDrops(harvestedSeedDrops, inventory.gameObject);
                GetComponentInChildren<PlantHarvestRewardPopupEmitter>(true)?.ShowBreakdown(
                    BaseVisualSprite, baseReward, auxiliaryCoinRolls);
                if (bonusReward > 0)
                    debug.Log(this, nameof(PlantInstance), $"Harvest equipment granted {bonusReward} bonus coin(s).");
            }
            if (!SoundManager.TryPlaySfx(harvestedSound))
                GameplayAudioRouter.TryPlayCollect();
            debug.Log(this, nameof(PlantInstance), $"Harvested at stage {stage}; vitality {Vitality}.");
            // Events fire before Destroy; Unity defers destruction until the end of the frame, so
            // listeners still see a valid object.
            Harvested?.Invoke(this, inventory, harvestedSeedDrops, harvestedCoinReward);
            if (harvestedFromMaturePlant)
                AnyMaturePlantHarvested?.Invoke(this, inventory, harvestedSeedDrops, harvestedCoinReward);
            Destroy(gameObject);
            return true;
        }

        /// <summary>供体的生命周期由嫁接流程控制，因此绝不触发收获或遗产奖励。</summary>
        public void ConsumeAsGraftDonor()
        {
            // Destroys the donor with no drops, sounds or harvest events.
            debug.Log(this, nameof(PlantInstance), "Consumed as a graft donor without harvest rewards.");
            Destroy(gameObject);
        }

        /// <summary>
        /// Allows one graft per part kind. The composite sprite is built from the existing grafts
        /// plus the new one before the runtime commits the graft, so a failed composition leaves
        /// the graft list unchanged.
        /// </summary>
        public bool ApplyPartGraft(PlantDefinition donor, PlantHybridPartAsset donorPart,
            float separationAngle, out string error)
        {
            error = string.Empty;
            if (definition == null || donor == null || donorPart == null)
            {
                error = "嫁接部件数据不完整。";
                return false;
            }
            var runtime = GetComponent<PlantGraftRuntime>();
            if (runtime == null) runtime = gameObject.AddComponent<PlantGraftRuntime>();
            // Grafting the same part kind a second time is rejected with a readable error.
            if (runtime.HasGraft(donorPart.Kind))
            {
                error = "该植物已经嫁接过" + PlantGraftSession.GetPartLabel(donorPart.Kind) + "。";
                return false;
            }
            var proposed = new List<ActivePlantPartGraft>(runtime.Grafts.Count + 1);
            for (int i = 0; i < runtime.Grafts.Count; i++) proposed.Add(runtime.Grafts[i]);
            // The graft id has the form target PlantId, part kind, donor PlantId and part PartId,
            // joined by underscores.
            string id = definition.PlantId + "_" + donorPart.Kind + "_" + donor.PlantId + "_" + donorPart.PartId;
            proposed.Add(new ActivePlantPartGraft(id, donor, donorPart));
            Sprite result = PlantGraftCompositeSpriteCache.GetOrCreate(
                definition, proposed, separationAngle, out Texture2D resultTexture,
                definition.PlantId + "_grafted");
            // A partial result is destroyed so a half-built sprite or texture does not linger.
            if (result == null || resultTexture == null)
            {
                if (result != null) Destroy(result);
                if (resultTexture != null) Destroy(resultTexture);
                error = "无法按三部件连接点生成嫁接形象，请检查目标与供体部件 Sprite。";
                return false;
            }
            if (!runtime.TryAddGraft(donor, donorPart, out error)) return false;
            // The previous composite is released before the new one is stored.
            DestroyGraftedVisual();
            graftedBaseSprite = result;
            graftedBaseTexture = resultTexture;
            graftedVisualShared = true;
            RefreshVisual();
            debug.Log(this, nameof(PlantInstance), "Part graft applied: " + donorPart.Kind + " / " + donorPart.PartId + " / donor " + donor.PlantId + ".");
            return true;
        }

        /// <summary>
        /// Rebuilds the composite from a full graft list; a null or empty list leaves the current
        /// visual as it is.
        /// </summary>
        internal void RefreshPartGraftVisual(IReadOnlyList<ActivePlantPartGraft> grafts, float separationAngle)
        {
            if (definition == null || grafts == null || grafts.Count == 0) return;
            var result = PlantGraftCompositeSpriteCache.GetOrCreate(
                definition, grafts, separationAngle, out Texture2D resultTexture,
                definition.PlantId + "_grafted");
            if (result == null || resultTexture == null) return;
            DestroyGraftedVisual();
            graftedBaseSprite = result;
            graftedBaseTexture = resultTexture;
            graftedVisualShared = true;
            RefreshVisual();
        }

        /// <summary>浇水日结算：回复 2 点生命，未成熟时成长 +1。</summary>
        public void ApplyWateredDay()
        {
            // A watered day heals 2 points up to the stage maximum, and adds 1 growth point while
            // the plant is still growing.
            if (definition == null) return;
            if (health != null) health.Heal(2f);
            else vitality = Mathf.Min(MaxVitality, vitality + 2);
            if (!IsMature) AddGrowth(1f);
            RefreshVisual();
        }

        /// <summary>自生植物每日推进固定成长点；成熟植物不再成长。</summary>
        public void ApplyNaturalGrowthDay()
        {
            // Only wild, defined, growing plants with a positive daily rate advance.
            if (!IsWild || definition == null || IsMature || WildGrowthPerDay <= 0) return;
            AddGrowth(WildGrowthPerDay);
            debug.Log(this, nameof(PlantInstance), $"Wild daily growth +{WildGrowthPerDay}; stage {stage}, growth {growth}.");
        }

        /// <summary>预览时补足当前阶段所需的成长，使植物推进到下一阶段。</summary>
        public bool TryAdvanceGrowthStageForPreview()
        {
            // Adds exactly the missing growth, with a minimum of 0.0001, so AddGrowth crosses the
            // maturity threshold; the return value reports whether the stage changed.
            if (definition == null || IsMature) return false;
            PlantStage beforeStage = stage;
            float missingGrowth = Mathf.Max(0.0001f, definition.ActiveGrowthRequired - growth);
            AddGrowth(missingGrowth);
            return stage != beforeStage;
        }

        /// <summary>增加指定成长点；返回阶段或成长值是否发生变化。</summary>
        public bool TryAddGrowth(float amount)
        {
            // Dead, mature or undefined plants and non-positive amounts are refused before any
            // change.
            if (definition == null || amount <= 0f || IsMature || !IsAlive) return false;
            var beforeStage = stage;
            float beforeGrowth = growth;
            AddGrowth(amount);
            // A float comparison tolerance avoids reporting a change caused by rounding noise
            // alone.
            return stage != beforeStage || !Mathf.Approximately(growth, beforeGrowth);
        }

        /// <summary>读档时按当前定义校正阶段、成长和生命值。</summary>
        public void RestoreState(PlantStage savedStage, float savedGrowth, float savedVitality, float savedMatureVisualScale)
        {
            // Saved values are re-resolved against the current definition, so a changed growth
            // requirement is applied on load.
            if (definition != null)
                definition.ResolveActiveGrowthState(savedStage, savedGrowth, out stage, out growth);
            else
            {
                stage = savedStage == PlantStage.Mature ? PlantStage.Mature : PlantStage.Seed;
                growth = Mathf.Max(0f, savedGrowth);
            }
            // The saved scale is kept even for seeds, with a floor of 0.01 so a corrupt 0 does not
            // make the plant invisible.
            matureVisualScaleInitialized = true;
            matureVisualScaleMultiplier = Mathf.Max(0.01f, savedMatureVisualScale);
            float restored = Mathf.Max(0f, savedVitality);
            if (health != null)
            {
                // The maximum is set for the current stage first, then the saved health is applied
                // on top of it.
                health.SetMaxHealth(MaxVitality, false);
                health.Restore(restored);
                vitality = Mathf.CeilToInt(restored);
            }
            else
                vitality = Mathf.CeilToInt(restored);
            // The growth clock restarts at load time, so any fractional progress toward the next
            // point is not carried over.
            ResetGrowthClock();
            RestartMatureHealthRegenerationDelay();
            RefreshVisual();
            EnsureProjectileLaunchAnimation();
            PlantGrowthProgressRing.Ensure(this)?.RefreshConfiguration();
        }

        /// <summary>增加成长点数；达到阈值时进入成熟阶段。</summary>
        private void AddGrowth(float amount)
        {
            // Mature plants ignore growth, so the growth value stays at 0 once mature.
            if (definition == null || amount <= 0f || IsMature) return;

            PlantStage beforeStage = stage;
            growth += amount;
            // A single threshold leads straight to Mature, and any overshoot beyond the
            // requirement is discarded.
            if (growth >= definition.ActiveGrowthRequired)
            {
                // The old maximum is captured before the stage changes, because MaxVitality
                // depends on the stage.
                int previousMaxVitality = MaxVitality;
                stage = PlantStage.Mature;
                growth = 0f;
                // On the fallback path, vitality gains the increase in maximum: with a seed max of
                // 3, a mature max of 8 and vitality 2, it becomes 2 + 5 = 7, clamped to 1..8.
                if (health != null) health.SetMaxHealth(MaxVitality, true);
                else vitality = Mathf.Clamp(vitality + Mathf.Max(0, MaxVitality - previousMaxVitality), 1, MaxVitality);
            }

            // Maturing restarts the regeneration wait, plays the stage sound and raises
            // StageChanged, once per actual change.
            bool stageChanged = stage != beforeStage;
            if (stageChanged)
            {
                if (IsMature)
                    RestartMatureHealthRegenerationDelay();
                SoundManager.TryPlaySfx(stageChangedSound);
                debug.Log(this, nameof(PlantInstance), $"Stage changed from {beforeStage} to {stage}.");
                StageChanged?.Invoke(this, stage);
            }
            // Visuals refresh on every growth gain, and the growth effect spawns afterwards so it
            // attaches to the updated pose.
            RefreshVisual();
            if (stageChanged)
                PlayStageGrowthEffect();
        }

        /// <summary>阶段升级完全由预制体中的粒子系统驱动，运行时只负责一次性临时实例。</summary>
        private void PlayStageGrowthEffect()
        {
            // Needs both a rarity balance prefab and a renderer; otherwise no effect is shown.
            var balance = definition != null ? definition.RarityBalanceSettings : null;
            GameObject prefab = balance != null ? balance.StageGrowthEffectPrefab : null;
            if (prefab == null || visual == null) return;

            GameObject instance = Instantiate(prefab, visual.transform);
            // The effect is parented to the visual and raised slightly, a little in front on z.
            instance.transform.localPosition = new Vector3(0f, 0.25f, -0.01f);
            instance.transform.localRotation = Quaternion.identity;
            float lifetime = ResolveParticleEffectLifetime(instance);
            // Outside play mode the instance is destroyed at once, since a delayed Destroy is not
            // used in edit mode.
            if (Application.isPlaying)
                Destroy(instance, lifetime);
            else
                DestroyImmediate(instance);
        }

        /// <summary>
        /// Lifetime is the longest system's delay plus duration plus lifetime, plus 0.25 s. For
        /// example, 0.2 + 1 + 0.8 = 2.0, which becomes 2.25; the minimum is 0.1.
        /// </summary>
        private static float ResolveParticleEffectLifetime(GameObject effect)
        {
            if (effect == null) return 0.1f;
            var systems = effect.GetComponentsInChildren<ParticleSystem>(true);
            float result = 0f;
            foreach (var system in systems)
            {
                if (system == null) continue;
                var main = system.main;
                // constantMax takes the upper bound of each value, so randomized delays and
                // lifetimes are not cut short.
                float systemLifetime = main.startDelay.constantMax + main.duration + main.startLifetime.constantMax;
                result = Mathf.Max(result, systemLifetime);
            }
            return Mathf.Max(0.1f, result + 0.25f);
        }

        /// <summary>
        /// Cancels any running transition and snaps the cached night flag to the current time
        /// before the sprite is applied.
        /// </summary>
        private void RefreshVisual()
        {
            if (visual == null || definition == null) return;
            dayNightSpriteTransition?.CancelAndRestore();
            ApplyGrowthStageVisualPose();
            visualNightState = TimeController.Instance != null && TimeController.Instance.IsNight;
            visualNightStateInitialized = true;
            ApplyCurrentVisualSprite();
        }

        /// <summary>
        /// Pivot sorting makes the sprite sort by its pivot point rather than its center.
        /// </summary>
        private void ApplyCurrentVisualSprite()
        {
            if (visual == null || definition == null) return;
            visual.spriteSortPoint = SpriteSortPoint.Pivot;
            visual.sprite = BaseVisualSprite;
            VisualChanged?.Invoke(this);
            // The combat range is re-synced on every sprite change, so stage changes also update
            // attack settings.
            RefreshCombatVisual();
        }

        /// <summary>
        /// Seeds are drawn scaled down and offset; mature plants use the rolled size multiplier at
        /// the rest position.
        /// </summary>
        private void ApplyGrowthStageVisualPose()
        {
            if (visual == null) return;
            var pivot = visual.transform;
            // The rest pose is re-captured if the visual transform changes, so scaling always
            // starts from that transform's own values.
            if (!visualRestPoseInitialized || visualPoseTarget != pivot)
            {
                visualPoseTarget = pivot;
                visualRestLocalPosition = pivot.localPosition;
                visualRestLocalScale = pivot.localScale;
                visualRestPoseInitialized = true;
            }
            var balance = definition != null ? definition.RarityBalanceSettings : null;
            if (!IsMature)
            {
                // Without balance settings, seeds show at 40% of rest scale with no offset.
                float scale = balance != null ? balance.SeedVisualScale : 0.4f;
                float yOffset = balance != null ? balance.SeedVisualYOffset : 0f;
                pivot.localScale = visualRestLocalScale * scale;
                pivot.localPosition = visualRestLocalPosition + Vector3.up * yOffset;
                return;
            }

            // 已成熟记录保留真实存档数据；旧记录首次出现时回填一个稳定的 0.9–1.1 随机倍率。
            if (!matureVisualScaleInitialized)
            {
                matureVisualScaleMultiplier = balance != null
                    ? balance.RollMatureVisualScale()
                    : UnityEngine.Random.Range(0.9f, 1.1f);
                matureVisualScaleInitialized = true;
            }
            // The multiplier applies to the rest scale, for example a rest scale of 1 and a roll
            // of 1.05 give 1.05.
            pivot.localScale = visualRestLocalScale * matureVisualScaleMultiplier;
            pivot.localPosition = visualRestLocalPosition;
        }

        /// <summary>植物成长阶段保存在当前定义中；存档只信任持久数值，加载时再按定义解释。</summary>
        private void NormalizeActiveGrowthState()
        {
            // Writes the resolved stage and growth back into the same fields.
            if (definition == null) return;
            definition.ResolveActiveGrowthState(stage, growth, out stage, out growth);
        }

        /// <summary>
        /// Before the first refresh, the state is read live from the time controller.
        /// </summary>
        private bool ResolveVisualNightState()
        {
            if (visualNightStateInitialized) return visualNightState;
            return TimeController.Instance != null && TimeController.Instance.IsNight;
        }

        /// <summary>
        /// Day and night events only switch mature sprites; the day number argument is ignored.
        /// </summary>
        private void HandleNightStarted(int _) => TransitionMatureSprite(true);
        private void HandleNightEnded(int _) => TransitionMatureSprite(false);

        /// <summary>
        /// Skipped for seeds, grafted plants and requests that match the current state.
        /// </summary>
        private void TransitionMatureSprite(bool targetIsNight)
        {
            if (visual == null || definition == null || !IsMature || graftedBaseSprite != null) return;
            if (visualNightStateInitialized && visualNightState == targetIsNight) return;
            // Without two distinct mature sprites there is nothing to animate, so the state flips
            // and the sprite is set at once.
            if (!definition.TryGetMappedMatureSprites(out Sprite day, out Sprite night) || day == null || night == null || day == night)
            {
                visualNightState = targetIsNight;
                visualNightStateInitialized = true;
                ApplyCurrentVisualSprite();
                return;
            }

            // If no transition helper can be attached to the visual, the state is applied
            // immediately instead.
            dayNightSpriteTransition = PlantDayNightSpriteTransition.Ensure(visual);
            if (dayNightSpriteTransition == null)
            {
                visualNightState = targetIsNight;
                visualNightStateInitialized = true;
                ApplyCurrentVisualSprite();
                return;
            }

            // The night flag changes only in the completion callback, so BaseVisualSprite keeps
            // returning the old sprite during the animation.
            dayNightSpriteTransition.Play(definition.RarityBalanceSettings, () =>
            {
                visualNightState = targetIsNight;
                visualNightStateInitialized = true;
                ApplyCurrentVisualSprite();
            });
        }

        /// <summary>应用请求的材质；方向弯曲组件不支持新材质但支持当前材质时保留当前材质。</summary>
        private void ApplyVisualMaterial(Material requestedMaterial)
        {
            // The requested material is rejected only when a bend component exists, does not
            // support it, and does support the current material.
            if (visual == null) return;
            CharacterDirectionalBend directionalBend = GetComponent<CharacterDirectionalBend>();
            if (directionalBend == null)
                directionalBend = GetComponentInChildren<CharacterDirectionalBend>(true);
            if (requestedMaterial != null)
            {
                Material current = visual.sharedMaterial;
                bool supportsCurrent = directionalBend != null && directionalBend.SupportsMaterial(current);
                if (!(directionalBend != null && !directionalBend.SupportsMaterial(requestedMaterial) && supportsCurrent))
                    visual.sharedMaterial = requestedMaterial;
            }
            // The bend component refreshes even when no material was requested.
            directionalBend?.RefreshMaterial();
        }

        /// <summary>
        /// Releases any composite this instance owns when the object is destroyed.
        /// </summary>
        private void OnDestroy() => DestroyGraftedVisual();

        private void DestroyGraftedVisual()
        {
            // Only sprites and textures that are not shared are destroyed; in either case the
            // references are cleared.
            if (!graftedVisualShared)
            {
                if (graftedBaseSprite != null) Destroy(graftedBaseSprite);
                if (graftedBaseTexture != null) Destroy(graftedBaseTexture);
            }
            graftedBaseSprite = null;
            graftedBaseTexture = null;
            graftedVisualShared = false;
        }

        /// <summary>
        /// Uses the current stage's settings; attack configuration targets enemies and keeps the
        /// component's existing center offset.
        /// </summary>
        private void RefreshCombatVisual()
        {
            if (definition == null)
                return;

            var currentStage = definition.GetStage(stage);
            if (attack != null)
            {
                attack.Configure(currentStage.AttackDamage, currentStage.AttackRange, currentStage.AttackInterval,
                    CombatFactionMask.Enemy, attack.CenterOffset);
                return;
            }
            if (combatVisual != null)
                combatVisual.ConfigureRange(currentStage.AttackRange, false);
        }

        /// <summary>
        /// Objects outside a valid scene, such as prefab assets, get no animation component added.
        /// </summary>
        private void EnsureProjectileLaunchAnimation()
        {
            if (visual == null || !gameObject.scene.IsValid()) return;
            if (projectileLaunchAnimation == null)
                projectileLaunchAnimation = GetComponent<ProjectileLaunchAnimation>();
            if (projectileLaunchAnimation == null)
                projectileLaunchAnimation = gameObject.AddComponent<ProjectileLaunchAnimation>();
            CharacterDirectionalBend directionalBend = GetComponent<CharacterDirectionalBend>();
            if (directionalBend == null)
                directionalBend = GetComponentInChildren<CharacterDirectionalBend>(true);
            projectileLaunchAnimation.Configure(visual.transform, directionalBend);
        }

        /// <summary>兼容旧调用者和测试脚本：浮点伤害据此向上取整为 1/2/3 生命值。</summary>
        public void TakeDamage(float amount)
        {
            // With a health component, damage, sound and death are left to it; the code below runs
            // only on the integer fallback.
            if (health != null)
            {
                health.TakeDamage(amount, null);
                return;
            }
            if (!IsAlive || amount <= 0f) return;
            // Damage is rounded up, so 0.2 removes 1 point and 1.5 removes 2.
            vitality = Mathf.Max(0, vitality - Mathf.CeilToInt(amount));
            RestartMatureHealthRegenerationDelay();
            SoundManager.TryPlaySfx(damagedSound);
            debug.Log(this, nameof(PlantInstance), $"Damage {amount:F1}; vitality {vitality}/{MaxVitality}.");
            if (vitality <= 0)
            {
                SoundManager.TryPlaySfx(destroyedSound);
                debug.Log(this, nameof(PlantInstance), "Destroyed.");
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Only sets the reference; it does not register the plant with the plot.
        /// </summary>
        internal void AttachToPlot(FarmPlot plot) => farmPlot = plot;

        /// <summary>
        /// Called on every absolute time change; undefined plants ignore time completely.
        /// </summary>
        private void HandleAbsoluteTimeChanged(double absoluteHours)
        {
            if (definition == null) return;
            // Dry damage runs first and may kill the plant, in which case growth and regeneration
            // are skipped for this tick.
            AdvanceDryDamage(absoluteHours);
            if (!IsAlive) return;
            if (IsMature)
            {
                // Mature plants stop here and never reach the growth accumulation below.
                AdvanceMatureHealthRegeneration(absoluteHours, Time.time);
                return;
            }

            var time = TimeController.Instance;
            if (time == null) return;
            // A first sample or backward time only rebaselines, so no growth is credited across a
            // load.
            if (!growthClockInitialized || absoluteHours < lastGrowthSampleAbsoluteHours)
            {
                ResetGrowthClock();
                return;
            }

            double previousAbsoluteHours = lastGrowthSampleAbsoluteHours;
            // The sample advances before the water check, so hours spent dry are skipped for good
            // rather than credited later.
            lastGrowthSampleAbsoluteHours = absoluteHours;
            if (absoluteHours <= previousAbsoluteHours + GrowthClockEpsilon) return;

            // Growth pauses at 0 water or less, a slightly different threshold from the 0.0001
            // used for dry damage.
            if (!IsWild && (farmPlot == null || farmPlot.CurrentWater <= 0f))
            {
                debug.Log(this, nameof(PlantInstance), "Growth paused because the planted crop has no water.");
                return;
            }

            // Elapsed hours are weighted by the day and night multipliers, so a night multiplier
            // of 0 adds nothing for night hours.
            accumulatedEffectiveGrowthHours += time.GetWeightedPhaseHours(previousAbsoluteHours, absoluteHours,
                definition.DayGrowthSpeedMultiplier, definition.NightGrowthSpeedMultiplier);
            // Example: with 4 hours per point and 9 weighted hours accumulated, 2 points are
            // gained and 1 hour carries over.
            int gainedPoints = Mathf.FloorToInt((float)((accumulatedEffectiveGrowthHours + GrowthClockEpsilon) / definition.GrowthHoursPerPoint));
            if (gainedPoints <= 0) return;

            accumulatedEffectiveGrowthHours = Math.Max(0d, accumulatedEffectiveGrowthHours - gainedPoints * definition.GrowthHoursPerPoint);
            AddGrowth(gainedPoints);
            debug.Log(this, nameof(PlantInstance), $"Game-time growth +{gainedPoints}; stage {stage}, growth {growth}.");
        }

        /// <summary>
        /// Does nothing without a definition or time controller, leaving the clock uninitialized so
        /// a later OnEnable or tick tries again.
        /// </summary>
        private void ResetGrowthClock()
        {
            if (definition == null || TimeController.Instance == null) return;
            growthClockInitialized = true;
            lastGrowthSampleAbsoluteHours = TimeController.Instance.AbsoluteHours;
            accumulatedEffectiveGrowthHours = 0d;
        }

        /// <summary>
        /// Unlike the growth reset, this runs without a definition and marks the clock
        /// uninitialized when no time controller exists.
        /// </summary>
        private void ResetDryDamageClock()
        {
            accumulatedDryDamageHours = 0d;
            var time = TimeController.Instance;
            dryDamageClockInitialized = time != null;
            lastDryDamageSampleAbsoluteHours = time != null ? time.AbsoluteHours : 0d;
        }

        /// <summary>
        /// Events from another health component are ignored; any damage to this plant restarts the
        /// regeneration wait.
        /// </summary>
        private void HandleReceiverDamaged(CharacterHealth receiver, CharacterAttack source)
        {
            if (receiver != health) return;
            RestartMatureHealthRegenerationDelay();
        }

        /// <summary>
        /// The wait is measured in Time.time seconds, and the hour clock is marked uninitialized so
        /// the next tick rebaselines it.
        /// </summary>
        private void RestartMatureHealthRegenerationDelay()
        {
            lastMatureDamageTime = Time.time;
            matureHealthRegenClockInitialized = false;
            matureHealthRegenDelaySatisfied = false;
            accumulatedMatureHealthRegenHours = 0d;
        }

        /// <summary>
        /// Regeneration passes through these gates in order: baseline, water, full health, combat
        /// delay, a single arming tick, then weighted hours converted into healing points.
        /// </summary>
        private void AdvanceMatureHealthRegeneration(double absoluteHours, float scaledTime)
        {
            if (!IsMature || definition == null) return;
            if (!matureHealthRegenClockInitialized || absoluteHours < lastMatureHealthRegenSampleAbsoluteHours)
            {
                matureHealthRegenClockInitialized = true;
                lastMatureHealthRegenSampleAbsoluteHours = absoluteHours;
                matureHealthRegenDelaySatisfied = false;
                accumulatedMatureHealthRegenHours = 0d;
                return;
            }

            double previousAbsoluteHours = lastMatureHealthRegenSampleAbsoluteHours;
            lastMatureHealthRegenSampleAbsoluteHours = absoluteHours;
            // A dry field cancels both the armed state and accumulated hours, so the full cycle
            // restarts after watering.
            if (!IsWild && farmPlot != null && farmPlot.CurrentWater <= 0.0001f)
            {
                matureHealthRegenDelaySatisfied = false;
                accumulatedMatureHealthRegenHours = 0d;
                return;
            }
            float currentHealth = health != null ? health.Health : vitality;
            float maxHealth = health != null ? health.MaxHealth : MaxVitality;
            // At full health nothing accumulates, so healing after new damage starts from zero
            // hours.
            if (!IsAlive || currentHealth >= maxHealth)
            {
                accumulatedMatureHealthRegenHours = 0d;
                return;
            }
            // Example: damage at 100 s with a 10 s delay means every tick before 110 s resets
            // progress.
            if (scaledTime + Mathf.Epsilon < lastMatureDamageTime + MatureHealthRegenDelay)
            {
                matureHealthRegenDelaySatisfied = false;
                accumulatedMatureHealthRegenHours = 0d;
                return;
            }
            // 第一次满足延迟只启动循环，不把启动前的零碎游戏时间计入，也不会立刻补充起始点。
            if (!matureHealthRegenDelaySatisfied)
            {
                matureHealthRegenDelaySatisfied = true;
                accumulatedMatureHealthRegenHours = 0d;
                return;
            }
            // The arming tick records time without healing, and ticks with no real advance are
            // skipped.
            if (absoluteHours <= previousAbsoluteHours + GrowthClockEpsilon) return;

            var time = TimeController.Instance;
            if (time == null) return;
            accumulatedMatureHealthRegenHours += time.GetWeightedPhaseHours(previousAbsoluteHours, absoluteHours,
                definition.DayGrowthSpeedMultiplier, definition.NightGrowthSpeedMultiplier);
            // Healing uses the same hours-per-point and day/night weighting as growth, so 1 point
            // is restored per growth period.
            int healedPoints = Mathf.FloorToInt((float)((accumulatedMatureHealthRegenHours + GrowthClockEpsilon)
                                                        / definition.GrowthHoursPerPoint));
            if (healedPoints <= 0) return;

            accumulatedMatureHealthRegenHours = Math.Max(0d, accumulatedMatureHealthRegenHours
                                                             - healedPoints * definition.GrowthHoursPerPoint);
            bool changedHealth = health != null
                ? health.Heal(healedPoints)
                : HealLegacyVitality(healedPoints);
            if (!changedHealth) return;
            debug.Log(this, nameof(PlantInstance), $"Mature regeneration +{healedPoints}; vitality {Vitality}/{MaxVitality}.");
            // Any remainder is dropped once health reaches the maximum.
            if (VitalityValue >= MaxVitality)
                accumulatedMatureHealthRegenHours = 0d;
        }

        /// <summary>
        /// Heals on the integer fallback only while the plant is alive and below the maximum; it
        /// returns whether vitality rose.
        /// </summary>
        private bool HealLegacyVitality(int amount)
        {
            if (amount <= 0 || vitality <= 0 || vitality >= MaxVitality) return false;
            int before = vitality;
            vitality = Mathf.Min(MaxVitality, vitality + amount);
            return vitality > before;
        }

        /// <summary>
        /// Adds one status or countdown entry for growth, followed by the multiplier line.
        /// </summary>
        public void CollectGameTimeCountdowns(List<GameTimeCountdownInfo> results)
        {
            if (results == null || definition == null) return;
            if (IsMature)
            {
                results.Add(new GameTimeCountdownInfo("成长", -1d, "已成熟"));
                AddGrowthMultiplierCountdown(results, TimeController.Instance);
                return;
            }
            if (!IsWild && (farmPlot == null || farmPlot.CurrentWater <= 0f))
            {
                results.Add(new GameTimeCountdownInfo("成长", -1d, "缺水，成长暂停"));
                AddGrowthMultiplierCountdown(results, TimeController.Instance);
                return;
            }
            var time = TimeController.Instance;
            if (time == null)
            {
                results.Add(new GameTimeCountdownInfo("成长", -1d, "时间系统未就绪"));
                AddGrowthMultiplierCountdown(results, null);
                return;
            }
            // Remaining time to the next point, for example 4 hours per point minus 1.5
            // accumulated, gives 2.5 effective hours.
            double remainingEffectiveHours = Mathf.Max(0f, definition.GrowthHoursPerPoint - (float)accumulatedEffectiveGrowthHours);
            double gameHours = time.GetGameHoursUntilWeightedProgress(time.AbsoluteHours, remainingEffectiveHours,
                definition.DayGrowthSpeedMultiplier, definition.NightGrowthSpeedMultiplier);
            // Infinite game hours means both multipliers are 0, which is shown as paused instead
            // of a countdown.
            results.Add(double.IsPositiveInfinity(gameHours)
                ? new GameTimeCountdownInfo("成长", -1d, "昼夜倍率均为 0，成长暂停")
                : new GameTimeCountdownInfo("成长 +1", gameHours, null));
            AddGrowthMultiplierCountdown(results, time);
        }

        /// <summary>
        /// Without a time controller the phase is shown as current and the day multiplier is used.
        /// </summary>
        private void AddGrowthMultiplierCountdown(List<GameTimeCountdownInfo> results, TimeController time)
        {
            string phase = time == null ? "当前" : time.IsNight ? "夜晚" : "白天";
            float current = time != null && time.IsNight ? definition.NightGrowthSpeedMultiplier : definition.DayGrowthSpeedMultiplier;
            string detail = $"{phase} x{current:0.##}  " +
                            $"(白天 x{definition.DayGrowthSpeedMultiplier:0.##} / " +
                            $"夜晚 x{definition.NightGrowthSpeedMultiplier:0.##})";
            results.Add(new GameTimeCountdownInfo("成长倍率", -1d, detail));
        }

        /// <summary>
        /// The hybrid runtime may ask for a delay so its death presentation can finish before the
        /// object is removed.
        /// </summary>
        private void HandleReceiverDied(CharacterHealth receiver, CharacterAttack source)
        {
            debug.Log(this, nameof(PlantInstance), "Destroyed.");
            var hybridRuntime = GetComponent<PlantHybridRuntime>();
            float deathDelay = hybridRuntime != null ? hybridRuntime.GetAuxiliaryDeathPresentationDelay() : 0f;
            if (deathDelay > 0f)
            {
                Destroy(gameObject, deathDelay);
                return;
            }
            Destroy(gameObject);
        }

        /// <summary>
        /// Drops a single seed without an actor.
        /// </summary>
        private void SpawnSeedDrop()
        {
            SpawnSeedDrops(1, null);
        }

        /// <summary>
        /// A missing prefab is logged; a non-positive amount is skipped silently.
        /// </summary>
        private void SpawnHarvestCoinDrop(int amount, GameObject actor)
        {
            if (coinDropPrefab == null)
            {
                debug.Log(this, nameof(PlantInstance), "Skipped coin drop because no Coin Drop Prefab is configured.");
                return;
            }
            if (amount <= 0) return;
            GatheredPickupBurst.Spawn(this, actor, coinDropPrefab, WorldPickup.PickupType.Coins, amount, null,
                seedScatterDistance, seedScatterHeight, seedScatterDuration, seedScatterSpins);
        }

        /// <summary>
        /// Without balance settings, 1 to 3 seeds drop, because the integer Random.Range excludes
        /// its upper bound.
        /// </summary>
        private int RollHarvestSeedDropAmount()
        {
            var balance = definition != null ? definition.RarityBalanceSettings : null;
            return balance != null ? balance.RollHarvestSeedDropAmount() : UnityEngine.Random.Range(1, 4);
        }

        /// <summary>
        /// Both a prefab and a seed item are required; the amount is raised to at least 1 before
        /// spawning.
        /// </summary>
        private void SpawnSeedDrops(int amount, GameObject actor)
        {
            if (seedDropPrefab == null)
            {
                debug.Log(this, nameof(PlantInstance), "Skipped seed drop because no Seed Drop Prefab is configured.");
                return;
            }
            if (definition == null || definition.SeedItem == null)
            {
                debug.Log(this, nameof(PlantInstance), "Skipped seed drop because no seed item is configured.");
                return;
            }

            int dropAmount = Mathf.Max(1, amount);
            GatheredPickupBurst.Spawn(this, actor, seedDropPrefab, WorldPickup.PickupType.Item, dropAmount, definition.SeedItem,
                seedScatterDistance, seedScatterHeight, seedScatterDuration, seedScatterSpins);
            SoundManager.TryPlaySfx(seedDroppedSound);
            debug.Log(this, nameof(PlantInstance), $"Dropped {dropAmount} seed(s): {definition.SeedItem.DisplayName}.");
        }

        /// <summary>
        /// Null for no inventory, no selected stack or an empty stack, so callers can tell empty
        /// hands from any item kind.
        /// </summary>
        private static ItemKind? GetHeldKind(CharacterInventory inventory)
        {
            ItemStack held = inventory != null ? inventory.SelectedStack : null;
            return held == null || held.IsEmpty ? (ItemKind?)null : held.Item.Kind;
        }

        /// <summary>
        /// Draws always-on gizmos only when the debug settings allow unselected drawing.
        /// </summary>
        private void OnDrawGizmos()
        {
            if (debug != null && debug.ShouldDraw(false)) DrawDebugGizmos();
        }

        private void OnDrawGizmosSelected()
        {
            // When selected, gizmos are drawn even if no debug settings exist.
            if (debug == null || debug.ShouldDraw(true)) DrawDebugGizmos();
        }

        private void DrawDebugGizmos()
        {
            Gizmos.color = new Color(0.45f, 1f, 0.3f, 0.75f);
            if (farmPlot != null) Gizmos.DrawLine(transform.position, farmPlot.transform.position);
            // The spawn offset is shown for any stage that can attack, not only Mature.
            if (definition != null && definition.GetStage(stage).CanAttack)
            {
                Vector3 origin = transform.TransformPoint(definition.GetStage(stage).ProjectileSpawnOffset);
                Gizmos.DrawLine(transform.position, origin);
                Gizmos.DrawWireSphere(origin, 0.08f);
            }
        }

        /// <summary>
        /// Writes a plain-text snapshot for the GM panel covering stage, timers, health, water and
        /// attack readiness.
        /// </summary>
        public void AppendGMDebugInfo(StringBuilder builder)
        {
            builder.AppendLine("[Plant]");
            builder.Append("Definition: ").AppendLine(definition != null ? definition.name : "none");
            builder.Append("Origin: ").Append(origin);
            if (IsWild) builder.Append("  Daily growth: +").Append(WildGrowthPerDay);
            builder.AppendLine();
            builder.Append("Stage ID: ").AppendLine(string.IsNullOrEmpty(CurrentStageId) ? "none" : CurrentStageId);
            builder.Append("Stage: ").Append(stage).Append("  Growth: ").AppendLine(growth.ToString());
            if (IsMature)
                builder.Append("Mature visual scale: x").AppendLine(MatureVisualScaleMultiplier.ToString("0.###"));
            if (definition != null && IsMature && IsAlive && VitalityValue < MaxVitality)
            {
                // Remaining combat-delay seconds, clamped at 0; the arming tick still has to pass
                // after this reaches 0.
                float remainingDelay = Mathf.Max(0f, lastMatureDamageTime + MatureHealthRegenDelay - Time.time);
                // Waiting is shown until both the delay has elapsed and the arming tick has run.
                if (remainingDelay > Mathf.Epsilon || !matureHealthRegenDelaySatisfied)
                    builder.Append("Mature regeneration: waiting ").Append(remainingDelay.ToString("F1")).AppendLine(" combat seconds");
                else if (TimeController.Instance != null)
                {
                    var time = TimeController.Instance;
                    double remainingEffectiveHours = Mathf.Max(0f, definition.GrowthHoursPerPoint - (float)accumulatedMatureHealthRegenHours);
                    double gameHours = time.GetGameHoursUntilWeightedProgress(time.AbsoluteHours, remainingEffectiveHours,
                        definition.DayGrowthSpeedMultiplier, definition.NightGrowthSpeedMultiplier);
                    builder.Append("Next mature heal +1: ")
                        .Append(double.IsPositiveInfinity(gameHours)
                            ? "paused"
                            : gameHours.ToString("F2") + " game hours")
                        .AppendLine();
                }
            }
            // The next-growth countdown and current multiplier are shown only for growing plants
            // when time is available.
            if (definition != null && !IsMature && TimeController.Instance != null)
            {
                var time = TimeController.Instance;
                double remainingEffectiveHours = Mathf.Max(0f, definition.GrowthHoursPerPoint - (float)accumulatedEffectiveGrowthHours);
                double gameHours = time.GetGameHoursUntilWeightedProgress(time.AbsoluteHours, remainingEffectiveHours,
                    definition.DayGrowthSpeedMultiplier, definition.NightGrowthSpeedMultiplier);
                builder.Append("Next growth: ")
                    .Append(double.IsPositiveInfinity(gameHours)
                        ? "paused"
                        : gameHours.ToString("F2") + " game hours")
                    .AppendLine();
                builder.Append("Growth speed: ").Append(time.IsNight ? "night x" : "day x")
                    .AppendLine((time.IsNight ? definition.NightGrowthSpeedMultiplier : definition.DayGrowthSpeedMultiplier).ToString("0.##"));
            }
            // Uses the rounded-up Vitality, so fractional health shows as the next whole number.
            builder.Append("Vitality: ").Append(Vitality).Append(" / ").AppendLine(MaxVitality.ToString());
            builder.Append("Water: ").Append(StoredWater).Append(" / ").AppendLine(MaxStoredWater.ToString());
            builder.Append("Plant attack: ").AppendLine(CanPerformAttack ? "ready" : "disabled");
            var debugStage = definition != null ? definition.GetStage(stage) : null;
            builder.Append("Projectile: ").AppendLine(debugStage != null && debugStage.Projectile != null ? debugStage.Projectile.DisplayName : "none");
            builder.Append("Friendly effect: ").AppendLine(debugStage != null ? debugStage.FriendlyEffectType.ToString() : "none");
        }
    }
}
