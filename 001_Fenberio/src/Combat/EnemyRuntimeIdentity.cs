/*
 * Attaches an enemy definition and its stat and health multipliers to a spawned enemy, applies
 * them to the sibling AI, health and loot components, and reports the enemy's life through two
 * static events. Each enable resolves the CharacterHealth and subscribes to its Died event. It
 * then reapplies the definition if one is set and raises EnemySpawned. Death raises EnemyDefeated,
 * and disabling drops the subscription. Configure can assign a definition at any time and applies
 * it at once, and the component also writes a text block for the GM debug view.
 */
using System;
using System.Text;
using UnityEngine;
using Fenberio.Compendium;
using Fenberio.Core;
using Fenberio.Economy;

namespace Fenberio.Combat
{
    /// <summary>
    /// 将具体敌人的配置绑定到实例上，供夜晚调度器使用。
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Combat/Enemy Runtime Identity")]
    public sealed class EnemyRuntimeIdentity : MonoBehaviour, IGMDebugInfoProvider
    {
        [SerializeField] private EnemyDefinition definition;
        [SerializeField, Min(0.01f)] private float statMultiplier = 1f;
        [SerializeField, Min(0.01f)] private float healthMultiplier = 1f;

        private CharacterHealth health;
        /// <summary>
        /// True while HandleDied is attached to health.Died; it stops a repeated OnEnable from
        /// adding the handler twice and stops Unsubscribe from removing one that was never added.
        /// </summary>
        private bool subscribed;

        /// <summary>
        /// Static, so one listener hears about every instance; it is raised on every enable, even
        /// when no definition is assigned.
        /// </summary>
        public static event Action<EnemyRuntimeIdentity> EnemySpawned;
        public static event Action<EnemyRuntimeIdentity> EnemyDefeated;
        public EnemyDefinition Definition => definition;
        public EnemyRank Rank => definition != null ? definition.Rank : EnemyRank.Normal;
        public float StatMultiplier => statMultiplier;
        public float HealthMultiplier => healthMultiplier;

        public int GMDebugPriority => 305;

        public string GMDebugTitle =>
            definition != null
                ? definition.DisplayName + " (" + definition.Rank + ")"
                : name + " (Enemy Identity)";

        private void Awake()
        {
            // A non-positive serialized value is reset to 1 rather than clamped, the same rule
            // OnValidate uses.
            if (healthMultiplier <= 0f)
            {
                healthMultiplier = 1f;
            }

            ResolveReferences();
        }

        private void OnValidate()
        {
            statMultiplier = Mathf.Max(0.01f, statMultiplier);
            // Unlike statMultiplier, a non-positive health multiplier is reset to 1 instead of
            // clamped: -2 becomes 1, while 0.005 becomes 0.01.
            healthMultiplier = healthMultiplier <= 0f ? 1f : Mathf.Max(0.01f, healthMultiplier);
        }

        private void OnEnable()
        {
            ResolveReferences();
            // Subscribe needs the health reference, so ResolveReferences must run first.
            Subscribe();
            if (definition != null)
            {
                ApplyDefinition();
                ApplyLootDefinition();
            }

            EnemySpawned?.Invoke(this);
        }

        private void OnDisable()
        {
            Unsubscribe();
        }

        /// <summary>
        /// Applies the new definition immediately, whether or not the component is enabled, and
        /// unlocks its compendium entry; it does not raise EnemySpawned. Multipliers below 0.01 are
        /// raised to 0.01.
        /// </summary>
        public void Configure(EnemyDefinition enemyDefinition, float multiplier = 1f, float enemyHealthMultiplier = 1f)
        {
            definition = enemyDefinition;
            statMultiplier = Mathf.Max(0.01f, multiplier);
            healthMultiplier = Mathf.Max(0.01f, enemyHealthMultiplier);
            ApplyDefinition();
            ApplyLootDefinition();
            if (definition != null)
            {
                CompendiumUnlockService.Unlock(CompendiumCategory.Enemy, definition.EnemyId);
            }
        }

        private void ApplyDefinition()
        {
            if (definition == null)
            {
                return;
            }

            definition.ApplyTo(GetComponent<CharacterNightEnemyAI>(), statMultiplier);
            var targetHealth = GetComponent<CharacterHealth>();
            var enemyHealthFactor = healthMultiplier <= 0f ? 1f : healthMultiplier;
            // Max health is only rewritten when the health factor differs from 1; at 1 the value
            // left after ApplyTo stands. Example: MaximumHealth 100, stat multiplier 1.5 and
            // health multiplier 2 give 300.
            if (targetHealth != null &&
                !Mathf.Approximately(enemyHealthFactor, 1f))
            {
                targetHealth.SetMaxHealth(
                    definition.MaximumHealth * statMultiplier * enemyHealthFactor, true);
            }
        }

        private void ApplyLootDefinition()
        {
            if (definition == null)
            {
                return;
            }

            var drop = GetComponent<CharacterLootDrop>();
            if (drop == null)
            {
                // Adds the loot component when the object lacks one, so SetEnemyDefinition below
                // always has a target.
                drop = gameObject.AddComponent<CharacterLootDrop>();
            }

            drop.SetEnemyDefinition(definition);
        }

        private void HandleDied(CharacterHealth receiver, CharacterAttack source)
        {
            // The receiver and source arguments are ignored; listeners get this identity instead.
            EnemyDefeated?.Invoke(this);
        }

        private void ResolveReferences()
        {
            if (health == null)
            {
                health = GetComponent<CharacterHealth>();
            }
        }

        private void Subscribe()
        {
            if (subscribed || health == null)
            {
                return;
            }

            health.Died += HandleDied;
            subscribed = true;
        }

        private void Unsubscribe()
        {
            if (!subscribed || health == null)
            {
                return;
            }

            health.Died -= HandleDied;
            subscribed = false;
        }

        public void AppendGMDebugInfo(StringBuilder builder)
        {
            builder.AppendLine("[Enemy Definition]");
            builder.Append("ID: ").AppendLine(definition != null ? definition.EnemyId : "none");
            builder.Append("Rank: ").AppendLine(Rank.ToString());
            builder.Append("Stat multiplier: ").AppendLine(
                statMultiplier.ToString("F2"));
            builder.Append("Health multiplier: ").AppendLine(
                healthMultiplier.ToString("F2"));
            // Prints the coin range as min-max, for example 3-7, or none without a definition.
            builder.Append("Loot coins: ").AppendLine(
                definition != null
                    ? definition.MinimumDropCoins + "-" + definition.MaximumDropCoins
                    : "none");
            builder.Append("Loot items: ").AppendLine(
                definition != null ? definition.ItemDrops.Count.ToString() : "0");
        }
    }
}
