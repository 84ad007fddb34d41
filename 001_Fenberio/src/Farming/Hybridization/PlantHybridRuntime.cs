/*
 * Builds and runs a plant's ability pipeline from three kinds of sibling components: triggers,
 * ranges and effects. RefreshAbilities fills the three lists from one of two sources. The first is
 * the plant definition's part assets. The second, after ConfigureOverride, is a single override
 * module of each kind. Needed components are enabled and leftovers are disabled. Execution enters
 * through ExecuteFromTrigger, ExecuteFromDeathTrigger or TryExecuteFromWatering. The runtime
 * merges the targets of every enabled range component and hands that list to each enabled effect
 * component in turn. It raises AbilityPerformed when anything was affected. Attack-speed
 * multipliers keyed by source shorten or stretch the trigger interval. An executing flag keeps one
 * run, including one waiting on a scheduled auxiliary animation, from overlapping the next.
 */
using Fenberio.Core;
using UnityEngine;

namespace Fenberio.Farming.Hybridization
{
    [RequireComponent(typeof(PlantInstance))]
    [AddComponentMenu("Fenberio/Farming/Plant Ability Runtime")]
    public sealed class PlantHybridRuntime : MonoBehaviour, IGMDebugInfoProvider
    {
        /// <summary>
        /// Raised once per successful execution with the context and the summed count that the
        /// effects reported; it is not raised when no targets were found or every effect reported
        /// zero.
        /// </summary>
        public event System.Action<PlantHybridRuntime, PlantAbilityContext, int> AbilityPerformed;

        /// <summary>
        /// Deduplicated union of the targets from every enabled range component for the current
        /// execution; cleared and refilled on each run rather than reallocated.
        /// </summary>
        private readonly System.Collections.Generic.List<Fenberio.Combat.CharacterHealth> targets =
            new System.Collections.Generic.List<Fenberio.Combat.CharacterHealth>();
        /// <summary>
        /// Scratch list filled by one range component at a time before its entries are merged into
        /// targets.
        /// </summary>
        private readonly System.Collections.Generic.List<Fenberio.Combat.CharacterHealth> rangeTargets =
            new System.Collections.Generic.List<Fenberio.Combat.CharacterHealth>();
        /// <summary>
        /// Trigger, range and effect lists share one rule: entries past the configured count stay
        /// in the list but disabled, so a later refresh can re-enable them instead of adding new
        /// components.
        /// </summary>
        private readonly System.Collections.Generic.List<PlantAbilityTriggerComponent> triggerComponents =
            new System.Collections.Generic.List<PlantAbilityTriggerComponent>();
        private readonly System.Collections.Generic.List<PlantAbilityRangeComponent> rangeComponents =
            new System.Collections.Generic.List<PlantAbilityRangeComponent>();
        private readonly System.Collections.Generic.List<PlantAbilityEffectComponent> effectComponents =
            new System.Collections.Generic.List<PlantAbilityEffectComponent>();
        /// <summary>
        /// Resolved lazily from the required PlantInstance sibling by ResolveReferences.
        /// </summary>
        private PlantInstance plant;
        /// <summary>
        /// These three cache the first enabled entry of each list after RefreshAbilities and back
        /// the Trigger, Range and Effect properties.
        /// </summary>
        private PlantAbilityTriggerComponent triggerComponent;
        private PlantAbilityRangeComponent rangeComponent;
        private PlantAbilityEffectComponent effectComponent;
        /// <summary>
        /// Set only while an effect component's Apply is running, so the power, duration and attack
        /// properties answer for that component; cleared after the loop and again in the finally
        /// block.
        /// </summary>
        private PlantAbilityEffectComponent activeEffectComponent;
        /// <summary>
        /// True from the start of an execution, or from a successful auxiliary-animation schedule,
        /// until that run finishes; it blocks re-entry.
        /// </summary>
        private bool executing;
        /// <summary>
        /// True only during an immediate execution that completes a scheduled auxiliary animation.
        /// </summary>
        private bool resolvingAuxiliaryPresentation;
        private int lastAffectedCount;
        /// <summary>
        /// Override state written by ConfigureOverride. The numeric defaults also act as
        /// last-resort fallbacks in the power and duration properties when no effect component or
        /// definition exists.
        /// </summary>
        private bool usesOverride;
        private IPlantAbilityTriggerModule overrideTrigger;
        private IPlantAbilityRangeModule overrideRange;
        private IPlantAbilityEffectModule overrideEffect;
        private float overrideEnemyAbilityPower = 1f;
        private float overrideFriendlyAbilityPower = 1f;
        private float overrideEnemyEffectDuration = 2f;
        private float overrideFriendlyEffectDuration = 2f;
        private string overrideLabel;
        /// <summary>
        /// Keyed by whatever object applied the modifier, so each source can update or remove its
        /// own entry; stored values stay within 0.05 to 20.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<object, float> attackSpeedMultipliers =
            new System.Collections.Generic.Dictionary<object, float>();

        public PlantInstance Source => plant;
        /// <summary>
        /// Trigger, Range and Effect each return the configuration of the first enabled component
        /// of that kind, or null when none is enabled.
        /// </summary>
        public IPlantAbilityTriggerModule Trigger =>
            triggerComponent != null ? triggerComponent.Configuration : null;
        public IPlantAbilityRangeModule Range =>
            rangeComponent != null ? rangeComponent.Configuration : null;
        public IPlantAbilityEffectModule Effect =>
            effectComponent != null ? effectComponent.Configuration : null;
        [System.Obsolete("仅用于旧资产迁移，请使用 Trigger。")]
        public PlantAbilityTriggerModule TriggerModule =>
            plant != null && plant.Definition != null ? plant.Definition.TriggerModule : null;
        [System.Obsolete("仅用于旧资产迁移，请使用 Range。")]
        public PlantAbilityRangeModule RangeModule =>
            plant != null && plant.Definition != null ? plant.Definition.RangeModule : null;
        [System.Obsolete("仅用于旧资产迁移，请使用 Effect。")]
        public PlantAbilityEffectModule EffectModule =>
            plant != null && plant.Definition != null ? plant.Definition.EffectModule : null;
        public PlantAbilityTriggerComponent TriggerComponent => triggerComponent;
        public PlantAbilityRangeComponent RangeComponent => rangeComponent;
        public PlantAbilityEffectComponent EffectComponent => effectComponent;
        public System.Collections.Generic.IReadOnlyList<PlantAbilityTriggerComponent> TriggerComponents => triggerComponents;
        public System.Collections.Generic.IReadOnlyList<PlantAbilityRangeComponent> RangeComponents => rangeComponents;
        public System.Collections.Generic.IReadOnlyList<PlantAbilityEffectComponent> EffectComponents => effectComponents;
        /// <summary>
        /// Prefers the effect currently being applied and falls back to the first enabled effect
        /// component.
        /// </summary>
        public Fenberio.Combat.CharacterAttack SourceAttack =>
            (activeEffectComponent ?? effectComponent)?.SourceAttack;
        public Fenberio.Combat.CharacterProjectileAttack ProjectileAttack =>
            (activeEffectComponent ?? effectComponent)?.ProjectileAttack;
        /// <summary>
        /// Precedence runs in this order: the effect being applied; the override value in override
        /// mode; the first enabled effect component; the definition; and finally the stored
        /// override value, which is 1 unless an override was configured.
        /// </summary>
        public float EnemyAbilityPower
        {
            get
            {
                if (activeEffectComponent != null)
                {
                    return activeEffectComponent.EnemyAbilityPower;
                }

                if (usesOverride)
                {
                    return overrideEnemyAbilityPower;
                }

                return effectComponent != null
                    ? effectComponent.EnemyAbilityPower
                    : plant != null && plant.Definition != null
                        ? plant.Definition.EnemyAbilityPower
                        : overrideEnemyAbilityPower;
            }
        }

        /// <summary>
        /// Uses the same precedence as EnemyAbilityPower, reading the friendly-side values.
        /// </summary>
        public float FriendlyAbilityPower
        {
            get
            {
                if (activeEffectComponent != null)
                {
                    return activeEffectComponent.FriendlyAbilityPower;
                }

                if (usesOverride)
                {
                    return overrideFriendlyAbilityPower;
                }

                return effectComponent != null
                    ? effectComponent.FriendlyAbilityPower
                    : plant != null && plant.Definition != null
                        ? plant.Definition.FriendlyAbilityPower
                        : overrideFriendlyAbilityPower;
            }
        }

        /// <summary>
        /// Unlike the power properties, the first enabled effect component wins over the override
        /// value here. The definition is consulted only outside override mode, and the stored
        /// override duration, 2 by default, is the last fallback.
        /// </summary>
        public float EnemyEffectDuration =>
            activeEffectComponent != null ? activeEffectComponent.EnemyEffectDuration :
            effectComponent != null ? effectComponent.EnemyEffectDuration :
            !usesOverride && plant != null && plant.Definition != null ? plant.Definition.EnemyEffectDuration :
            overrideEnemyEffectDuration;

        public float FriendlyEffectDuration =>
            activeEffectComponent != null ? activeEffectComponent.FriendlyEffectDuration :
            effectComponent != null ? effectComponent.FriendlyEffectDuration :
            !usesOverride && plant != null && plant.Definition != null ? plant.Definition.FriendlyEffectDuration :
            overrideFriendlyEffectDuration;

        /// <summary>
        /// Alias for the enemy-side power.
        /// </summary>
        public float AbilityPower => EnemyAbilityPower;

        /// <summary>
        /// Any relation other than Friendly resolves to the enemy value.
        /// </summary>
        public float ResolveAbilityPower(PlantAbilityTargetRelation relation)
        {
            return relation == PlantAbilityTargetRelation.Friendly ? FriendlyAbilityPower : EnemyAbilityPower;
        }

        public float ResolveEffectDuration(PlantAbilityTargetRelation relation)
        {
            return relation == PlantAbilityTargetRelation.Friendly
                ? FriendlyEffectDuration
                : EnemyEffectDuration;
        }

        /// <summary>
        /// The base interval comes from the first enabled trigger's configuration only in override
        /// mode; otherwise it comes from the definition, or is 1 second when neither exists.
        /// ResolveTriggerInterval then applies the attack-speed multipliers.
        /// </summary>
        public float TriggerInterval =>
            ResolveTriggerInterval(usesOverride && Trigger != null ? Trigger.TriggerInterval :
            plant != null && plant.Definition != null ? plant.Definition.TriggerInterval : 1f);
        /// <summary>
        /// Attacks per second. The 0.05 floor caps the result at 20; an interval of 0.5 gives 2.
        /// </summary>
        public float AttackSpeed => 1f / Mathf.Max(0.05f, TriggerInterval);
        /// <summary>
        /// Counts components whose enabled flag is set, whether or not the GameObject is active;
        /// isActiveAndEnabled is checked separately at execution time.
        /// </summary>
        public bool HasCompleteAbility =>
            ActiveCount(triggerComponents) > 0
            && ActiveCount(rangeComponents) > 0
            && ActiveCount(effectComponents) > 0;
        /// <summary>
        /// Death abilities pass true so a dead plant can still fire.
        /// </summary>
        public bool IsAbilityActive => CanExecuteAbility(false);
        internal bool IsDeathAbilityActive => CanExecuteAbility(true);
        internal bool IsExecutingAbility => executing;
        public bool UsesAuxiliaryAbilityAnimation => HasOnlyAuxiliaryEffects();
        public bool IsResolvingAuxiliaryPresentation => resolvingAuxiliaryPresentation;
        public int LastAffectedCount => lastAffectedCount;
        public bool IsOverride => usesOverride;
        /// <summary>
        /// Range previews are shown only for definition-driven abilities.
        /// </summary>
        public bool ShowRangePreview => !usesOverride;
        public int GMDebugPriority => 118;
        public string GMDebugTitle => name + " (Plant Ability)";

        /// <summary>
        /// Awake and OnEnable both refresh, so the pipeline is built twice on first activation.
        /// EnsureTrigger, EnsureRange and EnsureEffect reuse existing list entries, so the second
        /// pass adds no components.
        /// </summary>
        private void Awake() { ResolveReferences(); RefreshAbilities(); }
        private void OnEnable() { ResolveReferences(); RefreshAbilities(); }
        /// <summary>
        /// Disables every pipeline component and drops all speed modifiers and in-flight flags;
        /// OnEnable rebuilds and re-enables what the current configuration needs.
        /// </summary>
        private void OnDisable()
        {
            SetEnabled(triggerComponents, false);
            SetEnabled(rangeComponents, false);
            SetEnabled(effectComponents, false);
            attackSpeedMultipliers.Clear();
            executing = false;
            resolvingAuxiliaryPresentation = false;
        }

        /// <summary>
        /// A null source is ignored. A multiplier within 0.0001 of 1 removes the source's entry, so
        /// 1.00005 clears it. Other values are clamped, so 30 is stored as 20 and 0.01 as 0.05.
        /// </summary>
        public void SetAttackSpeedMultiplier(object source, float multiplier)
        {
            if (source == null)
            {
                return;
            }

            if (Mathf.Abs(multiplier - 1f) <= 0.0001f)
            {
                attackSpeedMultipliers.Remove(source);
            }
            else
            {
                attackSpeedMultipliers[source] = Mathf.Clamp(multiplier, 0.05f, 20f);
            }
        }

        /// <summary>
        /// Of all sources, only the largest speed-up (a value of at least 1) and the smallest
        /// slow-down (a value below 1) count, and their product divides the base. Sources of 1.5, 2
        /// and 0.5 give a product of 2 × 0.5 = 1, so a 2 second base stays 2. Sources of 1.5 and
        /// 0.8 give 1.2, so a 1 second base becomes about 0.83. The result never drops below 0.05
        /// seconds.
        /// </summary>
        public float ResolveTriggerInterval(float baseInterval)
        {
            var fastestMultiplier = 1f;
            var slowestMultiplier = 1f;
            foreach (var pair in attackSpeedMultipliers)
            {
                // Values are clamped again on read, matching the clamp applied when they were
                // stored.
                var value = Mathf.Clamp(pair.Value, 0.05f, 20f);
                if (value >= 1f)
                {
                    fastestMultiplier = Mathf.Max(fastestMultiplier, value);
                }
                else
                {
                    slowestMultiplier = Mathf.Min(slowestMultiplier, value);
                }
            }

            // Different buffs and debuffs form one multiplicative total.
            // Overlapping effects from the same category use the strongest effect.
            var multiplier = Mathf.Clamp(fastestMultiplier * slowestMultiplier, 0.05f, 20f);
            return Mathf.Max(0.05f, baseInterval / multiplier);
        }

        /// <summary>
        /// Forwards to every trigger in the list, enabled or not; null entries are skipped.
        /// </summary>
        public void RefreshAbilityCooldowns()
        {
            for (var index = 0; index < triggerComponents.Count; index++)
            {
                triggerComponents[index]?.RefreshCooldown();
            }
        }

        /// <summary>
        /// Destroys every component held in the three lists, not only ones this runtime added, then
        /// clears the lists and cached references. HasCompleteAbility stays false until
        /// RefreshAbilities runs again.
        /// </summary>
        internal void DisposeRuntimeComponents()
        {
            DestroyOwnedComponents(triggerComponents);
            DestroyOwnedComponents(rangeComponents);
            DestroyOwnedComponents(effectComponents);
            triggerComponent = null;
            rangeComponent = null;
            effectComponent = null;
            activeEffectComponent = null;
        }

        /// <summary>
        /// Configures triggers, ranges and effects in that order, then caches the first enabled
        /// component of each kind. The visual presenter is bound only outside override mode.
        /// </summary>
        public void RefreshAbilities()
        {
            ResolveReferences();
            var definition = plant != null ? plant.Definition : null;
            ConfigureTriggers(definition);
            ConfigureRanges(definition);
            ConfigureEffects(definition);
            triggerComponent = FirstActive(triggerComponents);
            rangeComponent = FirstActive(rangeComponents);
            effectComponent = FirstActive(effectComponents);
            if (!usesOverride)
            {
                GetComponent<PlantVisualStatePresenter>()?.BindAbilityRuntime(this);
            }
        }

        /// <summary>
        /// Uses the same power for enemies and friends.
        /// </summary>
        public void ConfigureOverride(
            string label,
            IPlantAbilityTriggerModule trigger,
            IPlantAbilityRangeModule range,
            IPlantAbilityEffectModule effect,
            float abilityPower)
        {
            ConfigureOverride(label, trigger, range, effect, abilityPower, abilityPower);
        }

        /// <summary>
        /// Both durations come from the effect's Duration when it is a
        /// PlantAbilityEffectConfiguration, otherwise from a 2 second default.
        /// </summary>
        public void ConfigureOverride(
            string label,
            IPlantAbilityTriggerModule trigger,
            IPlantAbilityRangeModule range,
            IPlantAbilityEffectModule effect,
            float enemyAbilityPower,
            float friendlyAbilityPower)
        {
            var effectDuration = ResolveLegacyEffectDuration(effect);
            ConfigureOverride(
                label,
                trigger,
                range,
                effect,
                enemyAbilityPower,
                friendlyAbilityPower,
                effectDuration,
                effectDuration);
        }

        /// <summary>
        /// Switches to override mode; nothing in this class sets usesOverride back to false. Powers
        /// are floored at 0.01 and durations at 0.05. The pipeline is rebuilt at once, so a null
        /// module leaves its kind with no enabled component and the ability incomplete.
        /// </summary>
        public void ConfigureOverride(
            string label,
            IPlantAbilityTriggerModule trigger,
            IPlantAbilityRangeModule range,
            IPlantAbilityEffectModule effect,
            float enemyAbilityPower,
            float friendlyAbilityPower,
            float enemyEffectDuration,
            float friendlyEffectDuration)
        {
            usesOverride = true;
            overrideLabel = label;
            overrideTrigger = trigger;
            overrideRange = range;
            overrideEffect = effect;
            overrideEnemyAbilityPower = Mathf.Max(0.01f, enemyAbilityPower);
            overrideFriendlyAbilityPower = Mathf.Max(0.01f, friendlyAbilityPower);
            overrideEnemyEffectDuration = Mathf.Max(0.05f, enemyEffectDuration);
            overrideFriendlyEffectDuration = Mathf.Max(0.05f, friendlyEffectDuration);
            RefreshAbilities();
        }

        /// <summary>
        /// Normal trigger path; the source must be alive.
        /// </summary>
        internal bool ExecuteFromTrigger(PlantAbilityContext context) =>
            ExecuteFromTrigger(context, false);

        /// <summary>
        /// Builds a context with the player and the player's attack, passing zero and null for the
        /// remaining arguments; the source must be alive.
        /// </summary>
        public bool TryExecuteFromWatering(Fenberio.Combat.CharacterHealth player, Fenberio.Combat.CharacterAttack playerAttack = null) =>
            ExecuteFromTrigger(new PlantAbilityContext(this, player, playerAttack, 0f, null), false);

        /// <summary>
        /// Allows the source to be dead.
        /// </summary>
        internal bool ExecuteFromDeathTrigger(PlantAbilityContext context) =>
            ExecuteFromTrigger(context, true);

        /// <summary>
        /// Rejects the call when the plant cannot act, a run is already in progress, the context is
        /// null or no effect can apply right now. When every enabled effect is auxiliary and the
        /// plant has a launch animation, the effect is deferred until the animation calls back.
        /// Otherwise, or when scheduling fails, it runs at once. A scheduled run returns true
        /// before any target is checked.
        /// </summary>
        private bool ExecuteFromTrigger(PlantAbilityContext context, bool allowDeadSource)
        {
            if (!CanExecuteAbility(allowDeadSource) || executing || context == null || !HasExecutableEffect())
            {
                return false;
            }

            if (HasOnlyAuxiliaryEffects() && plant != null && plant.ProjectileLaunchAnimation != null)
            {
                // The callback re-enters through CompleteScheduledAuxiliaryAbility, which passes
                // alreadyExecuting so the flag set below does not block it.
                var scheduled = plant.ProjectileLaunchAnimation.TryScheduleAuxiliaryAbility(
                    () => CompleteScheduledAuxiliaryAbility(context, allowDeadSource),
                    true);
                if (scheduled)
                {
                    // Keep the ability from triggering another
                    // animation while its presented effect is still running.
                    executing = true;
                    return true;
                }
            }

            return ExecuteAbilityImmediately(context, allowDeadSource, false);
        }

        /// <summary>
        /// Invoked by the launch animation. Its re-check fails if the plant's state changed during
        /// the animation, in which case executing is cleared and nothing applies.
        /// </summary>
        private bool CompleteScheduledAuxiliaryAbility(
            PlantAbilityContext context,
            bool allowDeadSource) =>
            ExecuteAbilityImmediately(context, allowDeadSource, true);

        /// <summary>
        /// alreadyExecuting marks a run that already owns the executing flag from a scheduled
        /// animation. It bypasses the re-entry check and makes any early rejection release the
        /// flag.
        /// </summary>
        private bool ExecuteAbilityImmediately(
            PlantAbilityContext context,
            bool allowDeadSource,
            bool alreadyExecuting)
        {
            if (context == null || !CanExecuteAbility(allowDeadSource) || !HasExecutableEffect()
                || (!alreadyExecuting && executing))
            {
                if (alreadyExecuting)
                {
                    executing = false;
                }
                return false;
            }

            // From here on, the finally block resets the flags on every exit, including exceptions
            // thrown by range or effect components.
            executing = true;
            resolvingAuxiliaryPresentation = alreadyExecuting;
            try
            {
                targets.Clear();
                // Disabled or inactive range components are skipped. Targets reached by several
                // range components are added once, so each effect sees a list of distinct targets.
                for (var index = 0; index < rangeComponents.Count; index++)
                {
                    var component = rangeComponents[index];
                    if (component == null || !component.isActiveAndEnabled)
                    {
                        continue;
                    }

                    rangeTargets.Clear();
                    component.CollectTargets(context, rangeTargets);
                    for (var targetIndex = 0; targetIndex < rangeTargets.Count; targetIndex++)
                    {
                        var target = rangeTargets[targetIndex];
                        if (target != null && !targets.Contains(target))
                        {
                            targets.Add(target);
                        }
                    }
                }

                // With no targets, no effect runs and the call reports failure.
                if (targets.Count == 0)
                {
                    lastAffectedCount = 0;
                    return false;
                }

                lastAffectedCount = 0;
                // Every enabled effect receives the same target list. The affected count is the
                // sum of their results, so one target hit by two effects counts twice.
                for (var index = 0; index < effectComponents.Count; index++)
                {
                    var component = effectComponents[index];
                    if (component == null || !component.isActiveAndEnabled)
                    {
                        continue;
                    }

                    // Exposed during Apply so the power, duration and attack properties answer for
                    // this component.
                    activeEffectComponent = component;
                    lastAffectedCount += component.Apply(context, targets);
                }

                activeEffectComponent = null;

                // An execution that found targets but affected none reports failure and raises no
                // event.
                if (lastAffectedCount <= 0)
                {
                    return false;
                }

                AbilityPerformed?.Invoke(this, context, lastAffectedCount);
                return true;
            }
            finally
            {
                activeEffectComponent = null;
                resolvingAuxiliaryPresentation = false;
                executing = false;
            }
        }

        /// <summary>
        /// Returns 0 when no enabled self-death trigger exists. Otherwise it adds the auxiliary
        /// animation length, when one applies, to the longest self-death window, plus 0.05 seconds.
        /// Example: squash-stretch 0.3, SelfDeathDelay 1, RepeatInterval 0.2 and TriggerCount 3
        /// give a repeat interval of 0.3. The window is then 1 + 2 × 0.3 = 1.6, and the total is
        /// 1.9 + 0.05 = 1.95.
        /// </summary>
        public float GetAuxiliaryDeathPresentationDelay()
        {
            var presentationDelay = 0f;
            if (HasOnlyAuxiliaryEffects() && plant != null && plant.ProjectileLaunchAnimation != null)
            {
                presentationDelay = plant.ProjectileLaunchAnimation.SquashStretchDuration;
            }

            var selfDeathDelay = GetActiveSelfDeathTriggerDelay(presentationDelay, out var found);
            if (!found)
            {
                return 0f;
            }

            var totalDelay = selfDeathDelay + presentationDelay;
            // A zero total stays 0 instead of becoming 0.05.
            return totalDelay > 0f ? totalDelay + 0.05f : 0f;
        }

        /// <summary>
        /// True only if at least one enabled effect has a configuration and every such effect is
        /// either a PlantAbilityEffectConfiguration using the auxiliary animation but not the
        /// projectile animation, or a HealPlantAbilityEffectModule. Any other configuration type
        /// makes it false.
        /// </summary>
        private bool HasOnlyAuxiliaryEffects()
        {
            var hasEffect = false;
            for (var index = 0; index < effectComponents.Count; index++)
            {
                var component = effectComponents[index];
                if (component == null || !component.isActiveAndEnabled || component.Configuration == null)
                {
                    continue;
                }

                hasEffect = true;
                if (component.Configuration is PlantAbilityEffectConfiguration configuredEffect)
                {
                    if (configuredEffect.UsesProjectileAnimation)
                    {
                        return false;
                    }

                    if (!configuredEffect.UsesAuxiliaryAnimation)
                    {
                        return false;
                    }

                    continue;
                }

                if (!(component.Configuration is HealPlantAbilityEffectModule))
                {
                    return false;
                }
            }

            return hasEffect;
        }

        /// <summary>
        /// Scans enabled SelfDeath trigger configurations and reports through found whether any
        /// exist. For each, the window is SelfDeathDelay plus (TriggerCount − 1) repeat intervals,
        /// and the longest window wins.
        /// </summary>
        private float GetActiveSelfDeathTriggerDelay(float presentationDelay, out bool found)
        {
            found = false;
            var maximumDelay = 0f;
            for (var index = 0; index < triggerComponents.Count; index++)
            {
                var component = triggerComponents[index];
                if (component == null || !component.isActiveAndEnabled
                    || !(component.Configuration is PlantAbilityTriggerConfiguration configuredTrigger)
                    || configuredTrigger.Type != PlantAbilityTriggerType.SelfDeath)
                {
                    continue;
                }

                found = true;
                // Repeats are spaced at least as far apart as the presentation takes to play.
                var repeatInterval = Mathf.Max(configuredTrigger.RepeatInterval, presentationDelay);
                var additionalTriggerWindow = configuredTrigger.TriggerCount > 1
                    ? (configuredTrigger.TriggerCount - 1) * repeatInterval
                    : 0f;
                maximumDelay = Mathf.Max(maximumDelay, configuredTrigger.SelfDeathDelay + additionalTriggerWindow);
            }

            return maximumDelay;
        }

        /// <summary>
        /// Requires this component to be active, all three kinds to be present, and a mature,
        /// non-wild plant that is alive unless allowDeadSource is set.
        /// </summary>
        private bool CanExecuteAbility(bool allowDeadSource)
        {
            return isActiveAndEnabled
                   && HasCompleteAbility
                   && plant != null
                   && plant.IsMature
                   && (allowDeadSource || plant.IsAlive)
                   // Wild plants stay inert.
                   && !plant.IsWild;
        }

        /// <summary>
        /// Defers to the visual presenter when one exists. Otherwise it picks the given attack, the
        /// active effect's attack or the plant's attack, in that order. It reports engagement only
        /// when the nearest target within that attack's range belongs to the Enemy faction.
        /// </summary>
        internal bool IsEnemyEngaged(Fenberio.Combat.CharacterAttack preferredAttack)
        {
            // Threshold-sensing abilities use the same hostile-proximity rule
            // as attacks.
            var presenter = GetComponent<PlantVisualStatePresenter>();
            if (presenter != null)
            {
                return presenter.IsEnemyEngagedNow(preferredAttack);
            }

            var attack = preferredAttack ?? SourceAttack ?? (plant != null ? plant.Attack : null);
            var target = attack != null ? attack.FindNearestTarget(attack.Range) : null;
            return target != null && target.Faction == Fenberio.Combat.CombatFaction.Enemy;
        }

        /// <summary>
        /// Asks each listed effect through CanApplyForCurrentEngagement without checking enabled
        /// here; the first one that can apply is enough.
        /// </summary>
        private bool HasExecutableEffect()
        {
            for (var index = 0; index < effectComponents.Count; index++)
            {
                var component = effectComponents[index];
                if (component != null && component.CanApplyForCurrentEngagement)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// In override mode, at most one trigger is configured. Otherwise each configured body part
        /// asset adds one trigger in order, and the definition's own trigger is used only when no
        /// part supplied one. Components past the final count are disabled.
        /// </summary>
        private void ConfigureTriggers(PlantDefinition definition)
        {
            var count = 0;
            if (usesOverride)
            {
                if (overrideTrigger != null)
                {
                    EnsureTrigger(count++).Configure(this, overrideTrigger);
                }
            }
            else
            {
                var partAssets = definition?.BodyPartAssets;
                for (var index = 0; partAssets != null && index < partAssets.Count; index++)
                {
                    var configuration = partAssets[index]?.Trigger;
                    if (configuration == null || !configuration.IsConfigured)
                    {
                        continue;
                    }

                    EnsureTrigger(count++).Configure(this, configuration);
                }

                if (count == 0 && definition?.Trigger != null)
                {
                    EnsureTrigger(count++).Configure(this, definition.Trigger);
                }
            }

            DisableFrom(triggerComponents, count);
        }

        /// <summary>
        /// Ranges follow the same pattern using root part assets. The third Configure argument is
        /// true only for the first range, because count is compared before it is incremented; the
        /// override and definition fallbacks are always first.
        /// </summary>
        private void ConfigureRanges(PlantDefinition definition)
        {
            var count = 0;
            if (usesOverride)
            {
                if (overrideRange != null)
                {
                    EnsureRange(count++).Configure(this, overrideRange, true);
                }
            }
            else
            {
                var partAssets = definition?.RootPartAssets;
                for (var index = 0; partAssets != null && index < partAssets.Count; index++)
                {
                    var configuration = partAssets[index]?.Range;
                    if (configuration == null || !configuration.IsConfigured)
                    {
                        continue;
                    }

                    EnsureRange(count).Configure(this, configuration, count++ == 0);
                }

                if (count == 0 && definition?.Range != null)
                {
                    EnsureRange(count++).Configure(this, definition.Range, true);
                }
            }

            DisableFrom(rangeComponents, count);
        }

        /// <summary>
        /// Effects come from head part assets, each with that asset's own powers and durations. The
        /// definition fallback uses definition-level values, and the override uses the clamped
        /// override values.
        /// </summary>
        private void ConfigureEffects(PlantDefinition definition)
        {
            var count = 0;
            if (usesOverride)
            {
                if (overrideEffect != null)
                {
                    EnsureEffect(count++).Configure(
                        this,
                        overrideEffect,
                        overrideEnemyAbilityPower,
                        overrideFriendlyAbilityPower,
                        overrideEnemyEffectDuration,
                        overrideFriendlyEffectDuration);
                }
            }
            else
            {
                var partAssets = definition?.HeadPartAssets;
                for (var index = 0; partAssets != null && index < partAssets.Count; index++)
                {
                    var asset = partAssets[index];
                    var configuration = asset?.Effect;
                    if (configuration == null || !configuration.IsConfigured)
                    {
                        continue;
                    }

                    EnsureEffect(count++).Configure(
                        this,
                        configuration,
                        asset.EnemyAbilityPower,
                        asset.FriendlyAbilityPower,
                        asset.EnemyEffectDuration,
                        asset.FriendlyEffectDuration);
                }

                if (count == 0 && definition?.Effect != null)
                {
                    EnsureEffect(count++).Configure(
                        this,
                        definition.Effect,
                        definition.EnemyAbilityPower,
                        definition.FriendlyAbilityPower,
                        definition.EnemyEffectDuration,
                        definition.FriendlyEffectDuration);
                }
            }

            DisableFrom(effectComponents, count);
        }

        /// <summary>
        /// Its 2 second fallback matches the default override duration.
        /// </summary>
        private static float ResolveLegacyEffectDuration(IPlantAbilityEffectModule module) =>
            module is PlantAbilityEffectConfiguration configured
                ? configured.Duration
                : 2f;

        /// <summary>
        /// Grows the list up to index, reusing an unclaimed component on this GameObject or adding
        /// a new one, then enables the entry. Callers pass consecutive indices from zero, so the
        /// list has no gaps.
        /// </summary>
        private PlantAbilityTriggerComponent EnsureTrigger(int index)
        {
            while (triggerComponents.Count <= index)
            {
                triggerComponents.Add(
                    FindAvailableTrigger() ?? gameObject.AddComponent<PlantAbilityTriggerComponent>());
            }

            triggerComponents[index].enabled = true;
            return triggerComponents[index];
        }

        /// <summary>
        /// Same growth and reuse rule as EnsureTrigger, for range components.
        /// </summary>
        private PlantAbilityRangeComponent EnsureRange(int index)
        {
            while (rangeComponents.Count <= index)
            {
                rangeComponents.Add(
                    FindAvailableRange() ?? gameObject.AddComponent<PlantAbilityRangeComponent>());
            }

            rangeComponents[index].enabled = true;
            return rangeComponents[index];
        }

        /// <summary>
        /// Same growth and reuse rule as EnsureTrigger, for effect components.
        /// </summary>
        private PlantAbilityEffectComponent EnsureEffect(int index)
        {
            while (effectComponents.Count <= index)
            {
                effectComponents.Add(
                    FindAvailableEffect() ?? gameObject.AddComponent<PlantAbilityEffectComponent>());
            }

            effectComponents[index].enabled = true;
            return effectComponents[index];
        }

        /// <summary>
        /// A component is reusable when no list entry holds it and its Owner is null or this
        /// runtime; components claimed by another owner are left alone.
        /// </summary>
        private PlantAbilityTriggerComponent FindAvailableTrigger()
        {
            var existing = GetComponents<PlantAbilityTriggerComponent>();
            for (var index = 0; index < existing.Length; index++)
            {
                if (!triggerComponents.Contains(existing[index])
                    && (existing[index].Owner == null || existing[index].Owner == this))
                {
                    return existing[index];
                }
            }

            return null;
        }

        /// <summary>
        /// Same reuse rule as FindAvailableTrigger, for range components.
        /// </summary>
        private PlantAbilityRangeComponent FindAvailableRange()
        {
            var existing = GetComponents<PlantAbilityRangeComponent>();
            for (var index = 0; index < existing.Length; index++)
            {
                if (!rangeComponents.Contains(existing[index])
                    && (existing[index].Owner == null || existing[index].Owner == this))
                {
                    return existing[index];
                }
            }

            return null;
        }

        /// <summary>
        /// Same reuse rule as FindAvailableTrigger, for effect components.
        /// </summary>
        private PlantAbilityEffectComponent FindAvailableEffect()
        {
            var existing = GetComponents<PlantAbilityEffectComponent>();
            for (var index = 0; index < existing.Length; index++)
            {
                if (!effectComponents.Contains(existing[index])
                    && (existing[index].Owner == null || existing[index].Owner == this))
                {
                    return existing[index];
                }
            }

            return null;
        }

        /// <summary>
        /// Looks the PlantInstance up only while plant compares as null.
        /// </summary>
        private void ResolveReferences()
        {
            if (plant == null)
            {
                plant = GetComponent<PlantInstance>();
            }
        }

        /// <summary>
        /// Disables entries from first onward but keeps them in the list for reuse.
        /// </summary>
        private static void DisableFrom<T>(System.Collections.Generic.IReadOnlyList<T> components, int first)
            where T : Behaviour
        {
            for (var index = first; index < components.Count; index++)
            {
                if (components[index] != null)
                {
                    components[index].enabled = false;
                }
            }
        }

        /// <summary>
        /// Null entries are skipped, so destroyed components do not throw.
        /// </summary>
        private static void SetEnabled<T>(System.Collections.Generic.IReadOnlyList<T> components, bool value)
            where T : Behaviour
        {
            for (var index = 0; index < components.Count; index++)
            {
                if (components[index] != null)
                {
                    components[index].enabled = value;
                }
            }
        }

        private static int ActiveCount<T>(System.Collections.Generic.IReadOnlyList<T> components)
            where T : Behaviour
        {
            var count = 0;
            for (var index = 0; index < components.Count; index++)
            {
                if (components[index] != null && components[index].enabled)
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Returns null when every entry is missing or disabled.
        /// </summary>
        private static T FirstActive<T>(System.Collections.Generic.IReadOnlyList<T> components)
            where T : Behaviour
        {
            for (var index = 0; index < components.Count; index++)
            {
                if (components[index] != null && components[index].enabled)
                {
                    return components[index];
                }
            }

            return null;
        }

        /// <summary>
        /// Destroys every entry and then empties the list.
        /// </summary>
        private static void DestroyOwnedComponents<T>(System.Collections.Generic.List<T> components)
            where T : Behaviour
        {
            for (var index = 0; index < components.Count; index++)
            {
                DestroyOwnedComponent(components[index]);
            }

            components.Clear();
        }

        /// <summary>
        /// Disabled first because Destroy only takes effect later in the frame. Destroy is for play
        /// mode, so edit mode uses DestroyImmediate.
        /// </summary>
        private static void DestroyOwnedComponent(Behaviour component)
        {
            if (component == null)
            {
                return;
            }

            component.enabled = false;

            if (Application.isPlaying)
            {
                Destroy(component);
            }
            else
            {
                DestroyImmediate(component);
            }
        }

        /// <summary>
        /// Writes a header, with the override label when one is set, then one line per component
        /// kind, the current powers, the active state and the last affected count.
        /// </summary>
        public void AppendGMDebugInfo(System.Text.StringBuilder builder)
        {
            builder.Append("[Plant Ability Pipeline]");
            if (usesOverride && !string.IsNullOrWhiteSpace(overrideLabel))
            {
                builder.Append(' ').Append(overrideLabel);
            }

            builder.AppendLine();
            AppendModules(builder, "Triggers", triggerComponents);
            AppendModules(builder, "Ranges", rangeComponents);
            AppendModules(builder, "Effects", effectComponents);
            builder.Append("Power enemy/friendly: ")
                .Append(EnemyAbilityPower.ToString("0.##"))
                .Append(" / ")
                .AppendLine(FriendlyAbilityPower.ToString("0.##"));
            builder.Append("Active: ").AppendLine(IsAbilityActive ? "yes" : "no");
            builder.Append("Last affected: ").AppendLine(lastAffectedCount.ToString());
        }

        /// <summary>
        /// Lists the summaries of enabled components separated by " | ", skipping null or blank
        /// summaries, and writes "none" when nothing was appended.
        /// </summary>
        private static void AppendModules<T>(
            System.Text.StringBuilder builder,
            string label,
            System.Collections.Generic.IReadOnlyList<T> components)
            where T : UnityEngine.Behaviour
        {
            builder.Append(label).Append(": ");
            var appended = false;
            for (var index = 0; index < components.Count; index++)
            {
                if (components[index] == null || !components[index].enabled)
                {
                    continue;
                }

                // Unwraps the component to its configuration, then asks the matching module
                // interface for a summary.
                var configuration = components[index] switch
                {
                    PlantAbilityTriggerComponent trigger => trigger.Configuration,
                    PlantAbilityRangeComponent range => range.Configuration,
                    PlantAbilityEffectComponent effect => effect.Configuration,
                    _ => (object)null
                };
                var summary = configuration switch
                {
                    IPlantAbilityTriggerModule trigger => trigger.BuildSummary(),
                    IPlantAbilityRangeModule range => range.BuildSummary(),
                    IPlantAbilityEffectModule effect => effect.BuildSummary(),
                    _ => null
                };
                if (string.IsNullOrWhiteSpace(summary))
                {
                    continue;
                }

                if (appended)
                {
                    builder.Append(" | ");
                }

                builder.Append(summary);
                appended = true;
            }

            builder.AppendLine(appended ? string.Empty : "none");
        }
    }
}
