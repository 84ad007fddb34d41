/*
 * Picks which visual state a plant shows and redraws its sprite to match. Events from the plant,
 * its health, attack, ability runtime and status components, plus a throttled poll in Update, all
 * lead to RefreshState. RefreshState resolves a presentation from the definition's visual-state
 * settings in priority order: a manual override first, then combat or the highest-priority
 * matching status, then Sad or Healthy by health ratio. When the state changes, or a rebuild is
 * forced, Recompose overlays an expression sprite onto the base sprite, and RefreshStateEffect
 * replaces the spawned effect prefab. Composed sprites, textures and effect instances belong to
 * this component and are destroyed on disable and destroy, and sprites and textures also at each
 * recompose.
 */
using System.Text;
using Fenberio.Appearance;
using Fenberio.Combat;
using Fenberio.Core;
using Fenberio.Farming.Hybridization;
using UnityEngine;

namespace Fenberio.Farming
{
    /// <summary>
    /// PlantInstance is required on the same object because ResolveReferences fills source from it,
    /// and GetSettings and the health fallback read it.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(PlantInstance))]
    [AddComponentMenu("Fenberio/Farming/Plant Visual State Presenter")]
    public sealed class PlantVisualStatePresenter : MonoBehaviour, IGMDebugInfoProvider
    {
        [Header("References")]
        [SerializeField] private PlantInstance source;
        [SerializeField] private SpriteRenderer targetRenderer;
        [SerializeField] private CharacterHealth health;
        [SerializeField] private CharacterAttack attack;
        [SerializeField] private PlantFriendlyEffect friendlyEffect;
        [SerializeField] private CharacterStatus characterStatus;
        [SerializeField] private Transform effectAnchor;

        [Header("Debug")]
        [SerializeField] private FeatureDebugSettings debug = new FeatureDebugSettings();

        private PlantHybridRuntime abilityRuntime;
        /// <summary>
        /// Holds the sprite and texture built by the last Recompose; they are destroyed before the
        /// next one is built.
        /// </summary>
        private Sprite runtimeSprite;
        private Texture2D runtimeTexture;
        private GameObject stateEffect;
        private PlantStatePresentation currentPresentation;
        private PlantExpressionSetDefinition selectedExpressionSet;
        /// <summary>
        /// Set only once a non-null expression set has been found, so selection is retried on later
        /// recomposes until one exists.
        /// </summary>
        private bool expressionSetSelected;
        private bool enemyEngaged;
        /// <summary>
        /// NegativeInfinity means no override is active; PositiveInfinity means an override with no
        /// expiry, which Update never clears.
        /// </summary>
        private float manualStateUntil = float.NegativeInfinity;
        private float combatUntil = float.NegativeInfinity;
        /// <summary>
        /// Time before which the polled engagement check in Update is skipped.
        /// </summary>
        private float nextEngagementRefreshTime;
        private string manualStateId;
        /// <summary>
        /// Limits the enemy-range scan to roughly ten checks per second.
        /// </summary>
        private const float EngagementRefreshInterval = 0.1f;

        public string CurrentStateId => currentPresentation == null ? string.Empty : currentPresentation.StateId;
        public PlantExpressionSetDefinition SelectedExpressionSet => selectedExpressionSet;
        public bool CanDisplayExpression => IsExpressionEligible();
        public int GMDebugPriority => 118;
        public string GMDebugTitle => name + " (Plant Visual State)";

        private void Awake() => ResolveReferences();
        /// <summary>
        /// References must be resolved before Subscribe so every found component gets its handler.
        /// Engagement is computed before the state so a nearby enemy already selects Combat on the
        /// first refresh.
        /// </summary>
        private void OnEnable()
        {
            ResolveReferences();
            Subscribe();
            RefreshEnemyEngagement(true);
            RefreshState(true);
        }
        /// <summary>
        /// Rebuilds once more after the Awake and OnEnable calls of the scene, so data those set on
        /// the plant is reflected in the sprite.
        /// </summary>
        private void Start() => RefreshState(true);
        private void OnDisable()
        {
            Unsubscribe();
            DestroyStateEffect();
            DestroyRuntimeAssets();
        }
        private void OnDestroy() { DestroyStateEffect(); DestroyRuntimeAssets(); }

        /// <summary>
        /// Collects expiry and engagement changes and refreshes at most once per frame.
        /// </summary>
        private void Update()
        {
            bool changed = false;
            // The > 0f test skips the NegativeInfinity "none" value; PositiveInfinity never
            // satisfies the time check, so indefinite overrides stay.
            if (manualStateUntil > 0f && Time.time >= manualStateUntil)
            {
                manualStateId = string.Empty;
                manualStateUntil = float.NegativeInfinity;
                changed = true;
            }
            if (combatUntil > 0f && Time.time >= combatUntil)
            {
                combatUntil = float.NegativeInfinity;
                changed = true;
            }
            // |= keeps a change already found by the expiry checks above.
            if (Time.time >= nextEngagementRefreshTime) changed |= RefreshEnemyEngagement();
            if (changed) RefreshState();
        }

        /// <summary>
        /// Returns false, leaving the state unchanged, when there are no settings or the id is
        /// unknown. A negative duration makes the override permanent. Example: SetState("x", 3) at
        /// time 10 lasts until Update runs at time 13 or later.
        /// </summary>
        public bool SetState(string stateId, float duration = -1f)
        {
            var settings = GetSettings();
            if (settings == null || settings.Find(stateId) == null) return false;
            manualStateId = stateId.Trim();
            manualStateUntil = duration >= 0f ? Time.time + duration : float.PositiveInfinity;
            RefreshState();
            return true;
        }
        /// <summary>
        /// Clears the override, and ResolvePresentation falls back to combat, status or health.
        /// </summary>
        public void ClearStateOverride() { manualStateId = string.Empty; manualStateUntil = float.NegativeInfinity; RefreshState(); }
        /// <summary>
        /// Re-resolves references and forces the sprite to be rebuilt even if the state is
        /// unchanged.
        /// </summary>
        public void RefreshNow() { ResolveReferences(); RefreshState(true); }

        private void HandleHealthChanged(float current, float maximum) => RefreshState();
        private void HandleAttackPerformed(CharacterAttack owner, CharacterHealth target) => EnterCombat();
        private void HandleFriendlyEffectPerformed(PlantFriendlyEffect owner, int affected) { }

        /// <summary>
        /// Combat is entered only if a fresh engagement check finds an enemy in range.
        /// </summary>
        private void HandleAbilityPerformed(
            PlantHybridRuntime owner,
            PlantAbilityContext context,
            int affected)
        {
            RefreshEnemyEngagement(true);
            if (enemyEngaged) EnterCombat();
        }

        /// <summary>
        /// Moves the AbilityPerformed subscription to the new runtime. While the component is
        /// inactive it does not subscribe; OnEnable's Subscribe does it instead, and
        /// ResolveReferences keeps this runtime because the field is no longer null.
        /// </summary>
        public void BindAbilityRuntime(PlantHybridRuntime runtime)
        {
            if (ReferenceEquals(abilityRuntime, runtime)) return;
            if (abilityRuntime != null) abilityRuntime.AbilityPerformed -= HandleAbilityPerformed;
            abilityRuntime = runtime;
            if (isActiveAndEnabled && abilityRuntime != null)
                abilityRuntime.AbilityPerformed += HandleAbilityPerformed;
        }

        /// <summary>
        /// A forced rebuild is needed because the base sprite or stage may have changed even when
        /// the resolved state has not.
        /// </summary>
        private void HandleVisualChanged(PlantInstance plant)
        {
            RefreshEnemyEngagement(true);
            RefreshState(true);
        }
        private void HandleStatusChanged(CharacterStatus owner, CharacterStatusInstance status) => RefreshState();

        /// <summary>
        /// Combat only ever extends. Example: combatUntil 12, time 10 and CombatDuration 5 give
        /// max(12, 15) = 15.
        /// </summary>
        private void EnterCombat()
        {
            var settings = GetSettings();
            if (settings == null) return;
            combatUntil = Mathf.Max(combatUntil, Time.time + settings.CombatDuration);
            RefreshState();
        }

        /// <summary>
        /// Presentations are compared by reference. A forced call rebuilds the sprite, but the
        /// effect prefab is respawned only on a real state change.
        /// </summary>
        private void RefreshState(bool forceRecompose = false)
        {
            var next = ResolvePresentation();
            bool changed = !ReferenceEquals(next, currentPresentation);
            if (!changed && !forceRecompose) return;
            currentPresentation = next;
            Recompose();
            if (changed) RefreshStateEffect();
            debug.Log(this, nameof(PlantVisualStatePresenter), "Visual state -> " + (next != null ? next.DisplayName : "none") + ".");
        }

        /// <summary>
        /// A manual id that the settings no longer find falls through to the automatic states.
        /// </summary>
        private PlantStatePresentation ResolvePresentation()
        {
            var settings = GetSettings();
            if (settings == null) return null;
            if (!string.IsNullOrWhiteSpace(manualStateId))
            {
                var manual = settings.Find(manualStateId);
                if (manual != null) return manual;
            }

            // Combat (active engagement or an unexpired combat window) is the starting candidate.
            // A status replaces it only with a strictly higher Priority, so on ties the earlier
            // candidate wins.
            PlantStatePresentation statusState = enemyEngaged || combatUntil > Time.time
                ? settings.Combat
                : null;
            if (characterStatus != null)
                for (int index = 0; index < characterStatus.ActiveStatuses.Count; index++)
                {
                    var status = characterStatus.ActiveStatuses[index];
                    // Statuses with no definition look up an empty id.
                    string statusId = status?.Definition != null ? status.Definition.Id : string.Empty;
                    var candidate = settings.FindCharacterStatus(statusId);
                    if (candidate != null && (statusState == null || candidate.Priority > statusState.Priority))
                        statusState = candidate;
                }
            if (statusState != null) return statusState;

            // Without a CharacterHealth the plant's vitality is used, with the maximum clamped to
            // at least 1.
            float maximum = health != null ? health.MaxHealth : Mathf.Max(1, source.MaxVitality);
            float current = health != null ? health.Health : source.Vitality;
            // The guard avoids dividing by a zero MaxHealth and treats that case as ratio 0.
            // Example: 40 of 100 gives 0.4, which is Sad if SadHealthRatio were 0.5 and Healthy if
            // it were 0.3.
            float ratio = maximum > 0f ? current / maximum : 0f;
            return ratio < settings.SadHealthRatio ? settings.Sad : settings.Healthy;
        }

        /// <summary>
        /// Builds the sprite as the base sprite alone or with an expression overlay. It exits
        /// without touching the renderer if the renderer, definition or base sprite is missing.
        /// </summary>
        private void Recompose()
        {
            if (targetRenderer == null || source == null || source.Definition == null) return;
            Sprite baseSprite = source.BaseVisualSprite;
            if (baseSprite == null) return;
            // Previous runtime assets are freed before the renderer can be given a new sprite.
            DestroyRuntimeAssets();
            // Only planted, mature plants show expressions; any other plant shows its plain base
            // sprite.
            if (!IsExpressionEligible())
            {
                targetRenderer.sprite = baseSprite;
                return;
            }

            var settings = GetSettings();
            EnsureExpressionSetSelected();
            Sprite expression = settings?.ResolveExpression(currentPresentation, selectedExpressionSet);
            if (expression == null) { targetRenderer.sprite = baseSprite; return; }

            // Per-state defaults from the settings (centre, scale 1, no rotation if there are no
            // settings) are replaced completely when the definition maps its own expression
            // transform.
            Vector2 position = settings != null ? settings.ResolveExpressionPosition(currentPresentation) : Vector2.one * 0.5f;
            float scale = settings != null ? settings.ResolveExpressionScale(currentPresentation) : 1f;
            float rotation = settings != null ? settings.ResolveExpressionRotation(currentPresentation) : 0f;
            if (source.Definition.TryGetMappedExpressionTransform(out PlantExpressionTransform mappedTransform))
            {
                position = mappedTransform.Anchor;
                scale = mappedTransform.Scale;
                rotation = mappedTransform.RotationDegrees;
            }
            var mappedOverlayTransform = new PlantExpressionTransform(position, scale, rotation);
            var balanceSettings = source.Definition.RarityBalanceSettings;
            // When the definition has rarity balance settings, the transform is passed through
            // their jitter roll before composing.
            var rolledOverlayTransform = balanceSettings != null
                ? balanceSettings.RollExpressionTransformJitter(mappedOverlayTransform)
                : mappedOverlayTransform;
            var overlay = new SpriteOverlayLayer(
                expression,
                rolledOverlayTransform.Anchor,
                rolledOverlayTransform.Scale,
                rolledOverlayTransform.RotationDegrees);
            // The sprite is named after the state id, and the composer also returns the texture it
            // created.
            Sprite composed = SpriteOverlayComposer.Compose(
                baseSprite, overlay, out Texture2D texture, "Plant_" + currentPresentation.StateId, true);
            // The sprite is recorded only when it differs from the base, so DestroyRuntimeAssets
            // never destroys the shared base sprite.
            runtimeSprite = composed != baseSprite ? composed : null;
            runtimeTexture = texture;
            targetRenderer.sprite = composed;
        }

        /// <summary>
        /// Removes the old effect first, so at most one state effect exists at a time.
        /// </summary>
        private void RefreshStateEffect()
        {
            DestroyStateEffect();
            if (currentPresentation == null || currentPresentation.EffectPrefab == null) return;
            var parent = effectAnchor != null ? effectAnchor : transform;
            // Parented without keeping world position, so EffectLocalOffset is relative to the
            // anchor.
            stateEffect = Instantiate(currentPresentation.EffectPrefab, parent, false);
            stateEffect.transform.localPosition = currentPresentation.EffectLocalOffset;
        }

        /// <summary>
        /// Returns null when there is no plant or definition; callers treat that as "no states".
        /// </summary>
        private PlantVisualStateSettings GetSettings()
        {
            return source != null && source.Definition != null ? source.Definition.VisualStates : null;
        }

        private bool IsExpressionEligible()
        {
            return source != null
                && source.Definition != null
                && source.Origin == PlantOrigin.Planted
                && source.Stage == PlantStage.Mature;
        }

        /// <summary>
        /// Prefers the settings' expression set only when its role matches the plant's role,
        /// otherwise asks the rarity balance settings for a default.
        /// </summary>
        private void EnsureExpressionSetSelected()
        {
            if (expressionSetSelected || source == null || source.Definition == null) return;
            var settings = GetSettings();
            PlantRole role = source.Definition.Role;
            var preferred = settings != null ? settings.ExpressionSet : null;
            selectedExpressionSet = preferred != null && preferred.Role == role ? preferred : null;
            if (selectedExpressionSet == null)
                selectedExpressionSet = source.Definition.RarityBalanceSettings?.RollDefaultExpressionSet(role);
            expressionSetSelected = selectedExpressionSet != null;
        }

        /// <summary>
        /// Returns true only when the engaged flag flips. Forced calls still reset the throttle
        /// window.
        /// </summary>
        private bool RefreshEnemyEngagement(bool force = false)
        {
            if (!force && Time.time < nextEngagementRefreshTime) return false;
            nextEngagementRefreshTime = Time.time + EngagementRefreshInterval;
            bool next = ComputeEnemyEngagement();
            if (next == enemyEngaged) return false;
            enemyEngaged = next;
            return true;
        }

        /// <summary>
        /// Computes engagement immediately without updating the cached flag or the throttle.
        /// </summary>
        public bool IsEnemyEngagedNow(CharacterAttack preferredAttack = null)
        {
            ResolveReferences();
            return ComputeEnemyEngagement(preferredAttack);
        }

        /// <summary>
        /// Ineligible plants, or plants that can neither attack nor have an active ability, are
        /// never engaged.
        /// </summary>
        private bool ComputeEnemyEngagement(CharacterAttack preferredAttack = null)
        {
            if (!IsExpressionEligible() ||
                (!source.CanPerformAttack &&
                    (abilityRuntime == null || !abilityRuntime.IsAbilityActive)))
                return false;
            var combat = ResolveCombatAttack(preferredAttack);
            var target = combat != null ? combat.FindNearestTarget(combat.Range) : null;
            // Only the nearest target in range is checked, so a nearer non-enemy hides an enemy
            // further away.
            return target != null && target.Faction == CombatFaction.Enemy;
        }

        /// <summary>
        /// Order of choice: the caller's attack, the ability runtime's source attack, the plant's
        /// attack, and last the attack found on this object.
        /// </summary>
        private CharacterAttack ResolveCombatAttack(CharacterAttack preferredAttack = null)
        {
            if (preferredAttack != null)
                return preferredAttack;

            if (abilityRuntime != null && abilityRuntime.SourceAttack != null)
                return abilityRuntime.SourceAttack;

            if (source != null && source.Attack != null)
                return source.Attack;

            return attack;
        }

        /// <summary>
        /// Fills only fields that are still null, so references assigned in the Inspector take
        /// precedence. The renderer is looked for on a child named "Visual" first, then on any
        /// child, including inactive ones.
        /// </summary>
        private void ResolveReferences()
        {
            if (source == null) source = GetComponent<PlantInstance>();
            if (health == null) health = GetComponent<CharacterHealth>();
            if (attack == null) attack = GetComponent<CharacterAttack>();
            if (friendlyEffect == null) friendlyEffect = GetComponent<PlantFriendlyEffect>();
            if (abilityRuntime == null)
                abilityRuntime = GetComponent<PlantHybridRuntime>();
            if (characterStatus == null) characterStatus = GetComponent<CharacterStatus>();
            if (targetRenderer == null)
            {
                var visual = transform.Find("Visual");
                if (visual != null) targetRenderer = visual.GetComponent<SpriteRenderer>();
                if (targetRenderer == null) targetRenderer = GetComponentInChildren<SpriteRenderer>(true);
            }
            // Effects attach to the renderer's transform unless an anchor was set.
            if (effectAnchor == null && targetRenderer != null) effectAnchor = targetRenderer.transform;
        }

        /// <summary>
        /// Paired with Unsubscribe. All three status events share one handler, since any status
        /// change can change the winning presentation.
        /// </summary>
        private void Subscribe()
        {
            if (source != null) source.VisualChanged += HandleVisualChanged;
            if (health != null) health.HealthChanged += HandleHealthChanged;
            if (attack != null) attack.AttackPerformed += HandleAttackPerformed;
            if (friendlyEffect != null) friendlyEffect.EffectPerformed += HandleFriendlyEffectPerformed;
            if (abilityRuntime != null) abilityRuntime.AbilityPerformed += HandleAbilityPerformed;
            if (characterStatus != null)
            {
                characterStatus.StatusApplied += HandleStatusChanged;
                characterStatus.StatusChanged += HandleStatusChanged;
                characterStatus.StatusRemoved += HandleStatusChanged;
            }
        }

        private void Unsubscribe()
        {
            if (source != null) source.VisualChanged -= HandleVisualChanged;
            if (health != null) health.HealthChanged -= HandleHealthChanged;
            if (attack != null) attack.AttackPerformed -= HandleAttackPerformed;
            if (friendlyEffect != null) friendlyEffect.EffectPerformed -= HandleFriendlyEffectPerformed;
            if (abilityRuntime != null)
                abilityRuntime.AbilityPerformed -= HandleAbilityPerformed;
            if (characterStatus != null)
            {
                characterStatus.StatusApplied -= HandleStatusChanged;
                characterStatus.StatusChanged -= HandleStatusChanged;
                characterStatus.StatusRemoved -= HandleStatusChanged;
            }
        }

        private void DestroyRuntimeAssets()
        {
            DestroyObject(runtimeSprite); DestroyObject(runtimeTexture); runtimeSprite = null; runtimeTexture = null;
        }

        private void DestroyStateEffect() { DestroyObject(stateEffect); stateEffect = null; }
        /// <summary>
        /// Destroy is used in play mode and DestroyImmediate outside it, where deferred destruction
        /// does not run.
        /// </summary>
        private static void DestroyObject(Object target)
        {
            if (target == null) return;
            if (Application.isPlaying) Destroy(target); else DestroyImmediate(target);
        }

        /// <summary>
        /// Draws a small sphere at the point where state effects spawn.
        /// </summary>
        private void OnDrawGizmosSelected()
        {
            ResolveReferences();
            var origin = effectAnchor != null ? effectAnchor : transform;
            Gizmos.color = new Color(0.35f, 1f, 0.75f, 0.9f);
            Gizmos.DrawWireSphere(origin.position, 0.06f);
        }

        public void AppendGMDebugInfo(StringBuilder builder)
        {
            builder.AppendLine("[Plant Visual State]");
            builder.Append("Current: ").AppendLine(currentPresentation != null ? currentPresentation.DisplayName : "none");
            builder.Append("State ID: ").AppendLine(CurrentStateId);
            builder.Append("Expression eligible: ").AppendLine(CanDisplayExpression.ToString());
            builder.Append("Expression set: ").AppendLine(selectedExpressionSet != null ? selectedExpressionSet.DisplayName : "none");
            builder.Append("Enemy engaged: ").AppendLine(enemyEngaged.ToString());
            // Clamped at zero, so an expired or absent combat window shows 0.00.
            builder.Append("Combat remaining: ").AppendLine(Mathf.Max(0f, combatUntil - Time.time).ToString("F2"));
            builder.Append("Manual override: ").AppendLine(string.IsNullOrWhiteSpace(manualStateId) ? "none" : manualStateId);
        }
    }
}
