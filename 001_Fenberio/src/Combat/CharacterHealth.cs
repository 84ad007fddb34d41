/*
 * Tracks one character's hit points as a Unity component and sends damage and healing through two
 * private pipelines, ApplyDamage and ApplyHeal. Damage passes through the attacker's outgoing
 * modifiers, then this character's incoming modifiers, then the highest minimum-health floor. Only
 * then does health drop and the sounds, effects, local events and the static DamageApplied event
 * fire. Living, enabled characters are kept in static lists, one overall and one per faction; they
 * join on enable, revive or Configure and leave on disable or a lethal hit. Setup is lazy through
 * EnsureInitialized, so public calls work even before Awake. Regeneration in Update waits
 * regenDelay after the last hit, then heals once per regenInterval.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Fenberio.Audio;
using Fenberio.Core;
using Fenberio.Gameplay;
using Fenberio.Managers;

namespace Fenberio.Combat
{
    /// <summary>
    /// Implements IGMDebugInfoProvider through GMDebugPriority, GMDebugTitle and AppendGMDebugInfo
    /// further down.
    /// </summary>
    [UnityEngine.DisallowMultipleComponent]
    [UnityEngine.AddComponentMenu("Fenberio/Character/Character Health")]
    public sealed class CharacterHealth : UnityEngine.MonoBehaviour, IGMDebugInfoProvider
    {
        [UnityEngine.Header("Identity")]
        [UnityEngine.SerializeField] private CombatFaction faction;

        [UnityEngine.Header("Health")]
        [UnityEngine.SerializeField, UnityEngine.Min(1f)] private float maxHealth = 10f;
        /// <summary>
        /// When false, EnsureInitialized keeps the current Health, clamped. That is 0 unless
        /// Restore ran first, so the character would start dead and never register.
        /// </summary>
        [UnityEngine.SerializeField] private bool startWithFullHealth = true;

        [UnityEngine.Header("Damage Visual Feedback")]
        [UnityEngine.Tooltip("实际扣血时播放的受击特效。")]
        [UnityEngine.SerializeField] private UnityEngine.GameObject damagedEffectPrefab;
        [UnityEngine.Tooltip("受击特效的生成基准；通常指定角色或植物的 Visual。")]
        [UnityEngine.SerializeField] private UnityEngine.Transform damagedEffectAnchor;
        [UnityEngine.Tooltip("相对生成基准的局部位置偏移。")]
        [UnityEngine.SerializeField] private UnityEngine.Vector3 damagedEffectOffset;
        [UnityEngine.Tooltip("受击特效实例的最长保留时间。")]
        [UnityEngine.SerializeField, UnityEngine.Min(0.05f)] private float damagedEffectLifetime = 2f;
        [UnityEngine.Tooltip("相对受击目标 Sprite 的渲染顺序偏移。")]
        [UnityEngine.SerializeField] private int damagedEffectSortingOrderOffset = 2;

        [UnityEngine.Header("Healing Visual Feedback")]
        [UnityEngine.Tooltip("实际恢复生命时播放的辅助回血特效。仅给配置了该字段的目标播放。")]
        [UnityEngine.SerializeField] private UnityEngine.GameObject healedEffectPrefab;
        [UnityEngine.Tooltip("回血特效的生成基准；植物通常指定自身的 Visual。")]
        [UnityEngine.SerializeField] private UnityEngine.Transform healedEffectAnchor;
        [UnityEngine.Tooltip("相对生成基准的局部位置偏移。")]
        [UnityEngine.SerializeField] private UnityEngine.Vector3 healedEffectOffset;
        [UnityEngine.Tooltip("回血特效实例的最长保留时间。")]
        [UnityEngine.SerializeField, UnityEngine.Min(0.05f)] private float healedEffectLifetime = 2f;
        [UnityEngine.Tooltip("相对被治疗目标 Sprite 的渲染顺序偏移。")]
        [UnityEngine.SerializeField] private int healedEffectSortingOrderOffset = 2;

        [UnityEngine.Header("Health Regeneration")]
        [UnityEngine.Tooltip("是否启用受伤后的自动回血（呼吸回血）。默认关闭。")]
        [UnityEngine.SerializeField] private bool enableHealthRegen;
        [UnityEngine.Tooltip("受到伤害后，需要经过多久没有再受伤才会开始自动回血（秒）。")]
        [UnityEngine.SerializeField, UnityEngine.Min(0f)] private float regenDelay = 10f;
        [UnityEngine.Tooltip("开始回血后，每隔多久恢复一次（秒）。")]
        [UnityEngine.SerializeField, UnityEngine.Min(0.01f)] private float regenInterval = 4f;
        [UnityEngine.Tooltip("每次自动回血恢复的生命值。")]
        [UnityEngine.SerializeField, UnityEngine.Min(0f)] private float regenAmount = 1f;

        [UnityEngine.Header("Audio")]
        [UnityEngine.SerializeField] private SoundCue damagedSound = new SoundCue();
        [UnityEngine.SerializeField] private SoundCue healedSound = new SoundCue();
        [UnityEngine.SerializeField] private SoundCue deathSound = new SoundCue();

        [UnityEngine.Header("Debug")]
        [UnityEngine.SerializeField] private FeatureDebugSettings debug = new FeatureDebugSettings();

        /// <summary>
        /// Set either by EnsureInitialized or by Configure. Once it is true, the later Awake and
        /// OnEnable calls no longer reset Health.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// Filled on first damage and then reused. Modifier components added later are not seen
        /// until RefreshDamageModifiers runs.
        /// </summary>
        private ICharacterDamageModifier[] damageModifiers;
        /// <summary>
        /// Read on the attacking instance, because ApplyDamage fills and uses sourceOwner's array
        /// rather than its own.
        /// </summary>
        private ICharacterOutgoingDamageModifier[] outgoingDamageModifiers;
        /// <summary>
        /// Maps each owner to the health floor it requested. It is null whenever no owner remains,
        /// so ResolveMinimumHealth can return 0 at once.
        /// </summary>
        private Dictionary<object, float> minimumHealthOwners;
        private CharacterDamageGlowFeedback damageGlowFeedback;
        private float lastDamageTime;
        /// <summary>
        /// An absolute Time.time for the next regeneration tick, rather than a countdown.
        /// </summary>
        private float nextRegenTickTime;

        /// <summary>
        /// Static and shared by all instances. Membership requires being alive and enabled, kept by
        /// RegisterIfAlive and Unregister.
        /// </summary>
        private static readonly List<CharacterHealth> ActiveCharacters = new List<CharacterHealth>();
        /// <summary>
        /// One list per CombatFaction value; RegisterIfAlive indexes it by casting the faction to
        /// int.
        /// </summary>
        private static readonly List<CharacterHealth>[] FactionBuckets = CreateFactionBuckets();

        /// <summary>
        /// 全局伤害事件：任何具备 CharacterHealth 的角色受到伤害时触发。
        /// </summary>
        public static event Action<CharacterDamageEvent> DamageApplied;

        /// <summary>
        /// Arguments are the current health and then MaxHealth.
        /// </summary>
        public event Action<float, float> HealthChanged;
        /// <summary>
        /// Raised only when ApplyDamage runs with triggerHitReactions, so damage over time skips
        /// it.
        /// </summary>
        public event Action<CharacterHealth, CharacterAttack> Damaged;
        public event Action<CharacterHealth> Healed;
        /// <summary>
        /// Raised after the character has already left the static lists.
        /// </summary>
        public event Action<CharacterHealth, CharacterAttack> Died;
        public event Action<CharacterHealth> Revived;

        public static IReadOnlyList<CharacterHealth> AllActive => ActiveCharacters;
        public static IReadOnlyList<CharacterHealth>[] ByFaction => FactionBuckets;

        public CombatFaction Faction => faction;
        public float Health { get; private set; }
        public float MaxHealth => UnityEngine.Mathf.Max(1f, maxHealth);
        /// <summary>
        /// Zero health counts as dead. A positive minimum-health floor keeps damage from reaching
        /// it.
        /// </summary>
        public bool IsAlive => Health > 0f;

        /// <summary>
        /// Sets health directly, with no modifiers and no death or revive handling. It raises
        /// neither Died nor Revived and leaves list membership unchanged. The regen tick is moved
        /// to now, so regeneration may heal on the next frame without waiting regenDelay.
        /// </summary>
        public void Restore(float value)
        {
            Health = UnityEngine.Mathf.Clamp(value, 0f, MaxHealth);
            lastDamageTime = UnityEngine.Time.time;
            nextRegenTickTime = UnityEngine.Time.time;
            HealthChanged?.Invoke(Health, MaxHealth);
        }

        /// <summary>
        /// The highest floor among all owners, or 0 when there are none.
        /// </summary>
        public float MinimumHealth => ResolveMinimumHealth();
        public UnityEngine.Transform TargetTransform => transform;

        public int GMDebugPriority => 200;
        public string GMDebugTitle => $"{name} ({faction})";

        /// <summary>
        /// Initializes here so other components reading Health in their own Awake see a set value.
        /// </summary>
        private void Awake()
        {
            EnsureInitialized();
            EnsureDamageGlowFeedback();
        }

        /// <summary>
        /// Re-registers after re-enabling. Dead characters stay out of the lists until ReviveFull.
        /// </summary>
        private void OnEnable()
        {
            EnsureInitialized();
            EnsureDamageGlowFeedback();
            RegisterIfAlive();
        }

        private void OnDisable()
        {
            Unregister();
        }

        private void Update()
        {
            // While the gate blocks this faction, no tick fires but Time.time keeps advancing, so
            // a tick that falls due meanwhile fires on the first unblocked frame.
            if (GameplaySimulationGate.IsBlockedFor(faction))
            {
                return;
            }

            // 自动回血（呼吸回血）：默认关闭；仅在开启且存活时执行。
            if (!enableHealthRegen)
            {
                return;
            }

            // No regeneration when dead, since a revive is needed, or when already full.
            if (!IsAlive || Health >= MaxHealth)
            {
                return;
            }

            if (regenAmount <= 0f)
            {
                return;
            }

            if (UnityEngine.Time.time < nextRegenTickTime)
            {
                return;
            }

            // Heals without sound, effect or log. HealthChanged and Healed still fire if health
            // actually changed.
            ApplyHeal(regenAmount, playFeedback: false);
            // Advances from the scheduled time rather than from now, which keeps the tick spacing
            // even when a frame arrives late.
            nextRegenTickTime += regenInterval;
        }

        /// <summary>
        /// Repeats the Min attribute limits for edited values. Health is only clamped once
        /// initialized; before that, EnsureInitialized sets it anyway.
        /// </summary>
        private void OnValidate()
        {
            maxHealth = UnityEngine.Mathf.Max(1f, maxHealth);
            damagedEffectLifetime = UnityEngine.Mathf.Max(0.05f, damagedEffectLifetime);
            healedEffectLifetime = UnityEngine.Mathf.Max(0.05f, healedEffectLifetime);
            regenDelay = UnityEngine.Mathf.Max(0f, regenDelay);
            regenInterval = UnityEngine.Mathf.Max(0.01f, regenInterval);
            regenAmount = UnityEngine.Mathf.Max(0f, regenAmount);

            if (initialized)
            {
                Health = UnityEngine.Mathf.Clamp(Health, 0f, MaxHealth);
            }
        }

        /// <summary>
        /// Credits the damage to the attack's owner, whose outgoing modifiers then apply.
        /// </summary>
        public bool TakeDamage(float amount, CharacterAttack source = null)
        {
            var sourceOwner = source != null ? source.OwnerHealth : null;
            return ApplyDamage(amount, sourceOwner, source);
        }

        /// <summary>
        /// Lets callers name the damage owner explicitly, for example when no CharacterAttack is
        /// involved.
        /// </summary>
        public bool TakeAttributedDamage(float amount, CharacterHealth sourceOwner, CharacterAttack sourceAttack = null)
        {
            return ApplyDamage(amount, sourceOwner, sourceAttack);
        }

        /// <summary>
        /// 持续伤害：扣血并发出伤害事件，但不播受击反馈、不触发受击反应。
        /// 仍会经过伤害修正器与全局无敌拦截。
        /// </summary>
        public bool TakeDamageOverTime(float amount, CharacterHealth sourceOwner, CharacterAttack sourceAttack = null)
        {
            return ApplyDamage(amount, sourceOwner, sourceAttack, playHitFeedback: false, triggerHitReactions: false);
        }

        /// <summary>
        /// Returns true only when health actually dropped. It returns false for dead targets,
        /// non-positive amounts, invincibility, modifiers that cut the amount to zero, or a floor
        /// already reached.
        /// </summary>
        private bool ApplyDamage(
            float amount,
            CharacterHealth sourceOwner,
            CharacterAttack sourceAttack,
            bool playHitFeedback = true,
            bool triggerHitReactions = true)
        {
            EnsureInitialized();

            if (!IsAlive || amount <= 0f)
            {
                return false;
            }

            // 全局无敌统一拦截。
            if (CharacterInvincibility.BlocksDamage(this))
            {
                return false;
            }

            // Outgoing modifiers chain in component order, each getting the previous result
            // clamped at 0. For example, 10 doubled to 20, then halved, gives 10.
            if (sourceOwner != null)
            {
                sourceOwner.outgoingDamageModifiers ??= sourceOwner.GetComponents<ICharacterOutgoingDamageModifier>();
                for (var index = 0; index < sourceOwner.outgoingDamageModifiers.Length; index++)
                {
                    var modifier = sourceOwner.outgoingDamageModifiers[index];
                    if (modifier != null)
                    {
                        amount = UnityEngine.Mathf.Max(
                            0f,
                            modifier.ModifyOutgoingDamage(sourceOwner, this, sourceAttack, amount));
                    }
                }

                // A zero result ends here, so the target's incoming modifiers never see the hit.
                if (amount <= 0f)
                {
                    return false;
                }
            }

            damageModifiers ??= GetComponents<ICharacterDamageModifier>();
            for (var index = 0; index < damageModifiers.Length; index++)
            {
                var modifier = damageModifiers[index];
                if (modifier != null)
                {
                    amount = UnityEngine.Mathf.Max(
                        0f,
                        modifier.ModifyIncomingDamage(this, sourceOwner, sourceAttack, amount));
                }
            }

            // The floor caps the amount at the health above it. For example, health 5, floor 1 and
            // amount 10 give 4, leaving 1. At or below the floor the amount becomes 0 and the call
            // returns false.
            var minimumHealth = ResolveMinimumHealth();
            if (minimumHealth > 0f)
            {
                amount = UnityEngine.Mathf.Min(amount, UnityEngine.Mathf.Max(0f, Health - minimumHealth));
            }

            if (amount <= 0f)
            {
                return false;
            }

            var previousHealth = Health;
            // Health never goes below 0, so actualDamage can be less than the amount. For example,
            // health 3 hit for 5 records 3.
            Health = UnityEngine.Mathf.Max(0f, Health - amount);
            var actualDamage = previousHealth - Health;

            // Any damage, including damage over time, restarts the full regeneration delay.
            lastDamageTime = UnityEngine.Time.time;
            nextRegenTickTime = lastDamageTime + regenDelay;

            if (playHitFeedback)
            {
                SoundManager.TryPlaySfx(damagedSound);
            }

            debug.Log(this, nameof(CharacterHealth), $"{name} took {actualDamage:F1}; health {Health:F1}/{MaxHealth:F1}.");

            // HealthChanged fires before effects and Damaged, so their handlers already see the
            // new value.
            HealthChanged?.Invoke(Health, MaxHealth);
            if (playHitFeedback)
            {
                PlayDamagedEffect();
                damageGlowFeedback?.Play();
            }

            if (triggerHitReactions)
            {
                Damaged?.Invoke(this, sourceAttack);
            }

            // Fires for every applied hit, with triggerHitReactions passed on so listeners can
            // tell damage over time apart.
            DamageApplied?.Invoke(new CharacterDamageEvent(this, sourceOwner, sourceAttack, actualDamage, triggerHitReactions));

            if (Health > 0f)
            {
                return true;
            }

            // Leaves the lists before Died, so handlers searching AllActive or ByFaction no longer
            // find this character. The death sound ignores playHitFeedback.
            Unregister();
            SoundManager.TryPlaySfx(deathSound);
            debug.Log(this, nameof(CharacterHealth), $"{name} died.");

            Died?.Invoke(this, sourceAttack);
            return true;
        }

        private void PlayDamagedEffect()
        {
            if (damagedEffectPrefab == null)
            {
                return;
            }

            // Without an anchor, the effect spawns and sorts relative to this object.
            var positionAnchor = damagedEffectAnchor != null ? damagedEffectAnchor : transform;
            var instance = InstantiateEffect(
                damagedEffectPrefab,
                positionAnchor,
                damagedEffectOffset,
                "Hit");
            if (instance == null)
            {
                return;
            }

            MatchEffectSorting(instance, positionAnchor, damagedEffectSortingOrderOffset);
            // The lifetime is clamped again here because the field can be set below 0.05 from
            // code.
            UnityEngine.Object.Destroy(instance, UnityEngine.Mathf.Max(0.05f, damagedEffectLifetime));
        }

        private void PlayHealedEffect()
        {
            if (healedEffectPrefab == null)
            {
                return;
            }

            var positionAnchor = healedEffectAnchor != null ? healedEffectAnchor : transform;
            var instance = InstantiateEffect(
                healedEffectPrefab,
                positionAnchor,
                healedEffectOffset,
                "Heal");
            if (instance == null)
            {
                return;
            }

            MatchEffectSorting(instance, positionAnchor, healedEffectSortingOrderOffset);
            UnityEngine.Object.Destroy(instance, UnityEngine.Mathf.Max(0.05f, healedEffectLifetime));
        }

        /// <summary>
        /// The prefab may be a GameObject or a Component on one; either way the instance's
        /// GameObject is returned. Any other object type is logged, destroyed, and the method
        /// returns null.
        /// </summary>
        private UnityEngine.GameObject InstantiateEffect(
            UnityEngine.Object effectPrefab,
            UnityEngine.Transform anchor,
            UnityEngine.Vector3 localOffset,
            string instanceSuffix)
        {
            // Spawns at the anchored world position without a parent, so the effect stays put if
            // the character moves afterwards.
            var instanceObject = UnityEngine.Object.Instantiate(effectPrefab,
                anchor.TransformPoint(localOffset),
                anchor.rotation);

            UnityEngine.GameObject instance = instanceObject as UnityEngine.GameObject;
            if (instance == null && instanceObject is UnityEngine.Component component)
            {
                instance = component.gameObject;
            }

            if (instance != null)
            {
                instance.name = effectPrefab.name + " (" + instanceSuffix + ")";
                return instance;
            }

            UnityEngine.Debug.LogWarning(
                "[CharacterHealth] Effect '" + effectPrefab.name + "' does not instantiate as a GameObject or Component.",
                this);

            if (instanceObject != null)
            {
                UnityEngine.Object.Destroy(instanceObject);
            }

            return null;
        }

        /// <summary>
        /// Copies the sorting layer and the offset order onto every ParticleSystemRenderer in the
        /// effect. The source is the anchor's Renderer, else the first SpriteRenderer under this
        /// object, inactive ones included. Other renderer types keep their own settings.
        /// </summary>
        private void MatchEffectSorting(
            UnityEngine.GameObject instance,
            UnityEngine.Transform anchor,
            int sortingOrderOffset)
        {
            if (instance == null)
            {
                return;
            }

            var targetRenderer = anchor != null ? anchor.GetComponent<UnityEngine.Renderer>() : null;
            if (targetRenderer == null)
            {
                targetRenderer = GetComponentInChildren<UnityEngine.SpriteRenderer>(true);
            }

            if (targetRenderer == null)
            {
                return;
            }

            var particleRenderers = instance.GetComponentsInChildren<UnityEngine.ParticleSystemRenderer>(true);
            for (var index = 0; index < particleRenderers.Length; index++)
            {
                var particleRenderer = particleRenderers[index];
                if (particleRenderer == null)
                {
                    continue;
                }

                particleRenderer.sortingLayerID = targetRenderer.sortingLayerID;
                particleRenderer.sortingOrder = targetRenderer.sortingOrder + sortingOrderOffset;
            }
        }

        /// <summary>
        /// Needed after adding or removing modifier components at runtime, because both arrays are
        /// otherwise cached permanently.
        /// </summary>
        public void RefreshDamageModifiers()
        {
            damageModifiers = GetComponents<ICharacterDamageModifier>();
            outgoingDamageModifiers = GetComponents<ICharacterOutgoingDamageModifier>();
        }

        /// <summary>
        /// Each owner holds one floor, and a repeated call overwrites it. A value of 0 or less,
        /// after clamping to MaxHealth, removes the owner instead. For example, owners at 2 and 5
        /// give a floor of 5; setting the second to 0 drops it to 2.
        /// </summary>
        public void SetMinimumHealth(object owner, float value)
        {
            if (owner == null)
            {
                throw new ArgumentNullException(nameof(owner));
            }

            value = UnityEngine.Mathf.Clamp(value, 0f, MaxHealth);
            if (value <= 0f)
            {
                minimumHealthOwners?.Remove(owner);
                if (minimumHealthOwners is { Count: 0 })
                {
                    minimumHealthOwners = null;
                }

                return;
            }

            minimumHealthOwners ??= new Dictionary<object, float>();
            minimumHealthOwners[owner] = value;
        }

        /// <summary>
        /// Does nothing for a null or unknown owner, and drops the dictionary once it is empty.
        /// </summary>
        public void ClearMinimumHealth(object owner)
        {
            if (owner == null || minimumHealthOwners == null)
            {
                return;
            }

            minimumHealthOwners.Remove(owner);
            if (minimumHealthOwners.Count == 0)
            {
                minimumHealthOwners = null;
            }
        }

        /// <summary>
        /// Clamps to MaxHealth again because the maximum may have shrunk since the floor was
        /// stored.
        /// </summary>
        private float ResolveMinimumHealth()
        {
            if (minimumHealthOwners == null || minimumHealthOwners.Count == 0)
            {
                return 0f;
            }

            var result = 0f;
            foreach (var value in minimumHealthOwners.Values)
            {
                result = UnityEngine.Mathf.Max(result, value);
            }

            return UnityEngine.Mathf.Clamp(result, 0f, MaxHealth);
        }

        /// <summary>
        /// 恢复生命值。死亡目标不响应恢复。
        /// </summary>
        /// <param name="amount">恢复量，必须大于 0。</param>
        /// <returns>实际是否产生了生命值变化。</returns>
        public bool Heal(float amount)
        {
            return ApplyHeal(amount, playFeedback: true);
        }

        /// <summary>
        /// Does not heal dead targets, which need ReviveFull. It returns false when already full:
        /// for example, health 10 of 10 healed by 3 stays 10, and Approximately sees no change.
        /// </summary>
        private bool ApplyHeal(float amount, bool playFeedback)
        {
            EnsureInitialized();

            if (!IsAlive || amount <= 0f)
            {
                return false;
            }

            var previousHealth = Health;
            Health = UnityEngine.Mathf.Min(MaxHealth, Health + amount);

            if (UnityEngine.Mathf.Approximately(previousHealth, Health))
            {
                return false;
            }

            HealthChanged?.Invoke(Health, MaxHealth);

            if (playFeedback)
            {
                SoundManager.TryPlaySfx(healedSound);
                debug.Log(this, nameof(CharacterHealth), $"{name} healed {(Health - previousHealth):F1}; health {Health:F1}/{MaxHealth:F1}.");
                PlayHealedEffect();
            }

            Healed?.Invoke(this);
            return true;
        }

        /// <summary>复活到满血。</summary>
        public void ReviveFull()
        {
            // Sets full health whatever the previous state, re-registers, and leaves the
            // regeneration timer as it was.
            EnsureInitialized();
            Health = MaxHealth;
            RegisterIfAlive();
            HealthChanged?.Invoke(Health, MaxHealth);
            Revived?.Invoke(this);
            debug.Log(this, nameof(CharacterHealth), $"{name} revived with full health.");
        }

        /// <summary>
        /// Changing faction while enabled removes the old bucket entry first, because
        /// RegisterIfAlive only adds to the current faction's bucket. Marking the component
        /// initialized keeps a later Awake from overwriting the configured health.
        /// </summary>
        public void Configure(CombatFaction newFaction, float newMaxHealth, bool refill = true)
        {
            if (isActiveAndEnabled && newFaction != faction)
            {
                Unregister();
            }

            faction = newFaction;
            maxHealth = UnityEngine.Mathf.Max(1f, newMaxHealth);
            initialized = true;
            Health = refill ? MaxHealth : UnityEngine.Mathf.Clamp(Health, 0f, MaxHealth);

            if (isActiveAndEnabled)
            {
                RegisterIfAlive();
            }
        }

        /// <summary>
        /// Only an increase is added to current health. For example, health 6 of 10 raised to 15
        /// becomes 11, while lowering the maximum to 4 clamps health to 4. Registration is not
        /// touched.
        /// </summary>
        public void SetMaxHealth(float value, bool addIncreaseToCurrentHealth)
        {
            EnsureInitialized();
            var previous = MaxHealth;
            maxHealth = UnityEngine.Mathf.Max(1f, value);
            if (addIncreaseToCurrentHealth && maxHealth > previous)
            {
                Health += maxHealth - previous;
            }

            Health = UnityEngine.Mathf.Clamp(Health, 0f, MaxHealth);
            HealthChanged?.Invoke(Health, MaxHealth);
        }

        private void EnsureInitialized()
        {
            if (initialized)
            {
                return;
            }

            initialized = true;
            Health = startWithFullHealth ? MaxHealth : UnityEngine.Mathf.Clamp(Health, 0f, MaxHealth);
            lastDamageTime = UnityEngine.Time.time;
            // Starts the regeneration delay from now, as if a hit had just landed.
            nextRegenTickTime = lastDamageTime + regenDelay;
        }

        /// <summary>
        /// Runs only in play mode, so edit-time validation adds no glow component.
        /// </summary>
        private void EnsureDamageGlowFeedback()
        {
            if (!UnityEngine.Application.isPlaying)
            {
                return;
            }

            if (damageGlowFeedback == null)
            {
                damageGlowFeedback = CharacterDamageGlowFeedback.Ensure(this);
            }
        }

        private static List<CharacterHealth>[] CreateFactionBuckets()
        {
            // Runs once during static initialization, with one list for each value returned by
            // Enum.GetValues.
            var factionCount = Enum.GetValues(typeof(CombatFaction)).Length;
            var buckets = new List<CharacterHealth>[factionCount];
            for (var index = 0; index < factionCount; index++)
            {
                buckets[index] = new List<CharacterHealth>();
            }

            return buckets;
        }

        /// <summary>
        /// The Contains checks keep repeated OnEnable, ReviveFull and Configure calls from adding
        /// duplicates.
        /// </summary>
        private void RegisterIfAlive()
        {
            if (!IsAlive)
            {
                return;
            }

            if (!ActiveCharacters.Contains(this))
            {
                ActiveCharacters.Add(this);
            }

            var bucket = FactionBuckets[(int)faction];
            if (!bucket.Contains(this))
            {
                bucket.Add(this);
            }
        }

        /// <summary>
        /// Clears every bucket rather than only the current faction's, so it still works after
        /// faction has been reassigned.
        /// </summary>
        private void Unregister()
        {
            ActiveCharacters.Remove(this);
            for (var index = 0; index < FactionBuckets.Length; index++)
            {
                FactionBuckets[index].Remove(this);
            }
        }

        /// <summary>
        /// Regeneration status is derived from lastDamageTime. For example, with delay 10 and the
        /// last hit 4 seconds ago, it reports waiting with 6 remaining; once the delay has passed
        /// and health is below full, it reports the time to the next tick.
        /// </summary>
        public void AppendGMDebugInfo(StringBuilder builder)
        {
            builder.AppendLine("[Health]");
            builder.Append("Faction: ").AppendLine(faction.ToString());
            builder.Append("Health: ").Append(Health.ToString("F1")).Append(" / ").AppendLine(MaxHealth.ToString("F1"));
            builder.Append("Alive: ").AppendLine(IsAlive ? "yes" : "no");
            builder.Append("Invincible: ").AppendLine(CharacterInvincibility.BlocksDamage(this) ? "yes" : "no");
            builder.Append("Regen: ");
            if (!enableHealthRegen)
            {
                builder.AppendLine("disabled");
                return;
            }

            var elapsedSinceDamage = UnityEngine.Time.time - lastDamageTime;
            var waitingBeforeRegen = UnityEngine.Mathf.Max(0f, regenDelay - elapsedSinceDamage);
            var isRegenerating = waitingBeforeRegen <= 0f && Health < MaxHealth;
            var remainingSeconds = isRegenerating
                ? UnityEngine.Mathf.Max(0f, nextRegenTickTime - UnityEngine.Time.time)
                : waitingBeforeRegen;

            builder.Append(isRegenerating ? "active" : "waiting")
                .Append(" (+")
                .Append(regenAmount.ToString("F1"))
                .Append(" every ")
                .Append(regenInterval.ToString("F1"))
                .Append("s, delay ")
                .Append(regenDelay.ToString("F1"))
                .Append("s, remaining ")
                .Append(remainingSeconds.ToString("F1"))
                .AppendLine("s)");
        }

        private void OnDrawGizmosSelected()
        {
            // Gizmo color only marks the faction in the Scene view; unknown factions get yellow.
            UnityEngine.Color color = faction switch
            {
                CombatFaction.Player => new UnityEngine.Color(0.2f, 0.75f, 1f, 0.85f),
                CombatFaction.Enemy => new UnityEngine.Color(1f, 0.2f, 0.2f, 0.85f),
                CombatFaction.Plant => new UnityEngine.Color(0.35f, 1f, 0.3f, 0.85f),
                _ => new UnityEngine.Color(1f, 0.85f, 0.25f, 0.85f)
            };

            UnityEngine.Gizmos.color = color;
            UnityEngine.Gizmos.DrawWireSphere(transform.position, 0.1f);
        }
    }
}
