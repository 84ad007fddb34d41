/*
 * A component marking an enemy as a mission objective without changing its combat. Each instance
 * registers itself in a static list while enabled and leaves it on disable, so other systems can
 * enumerate live objectives. Its health reference comes from the same GameObject unless assigned,
 * and is resolved again on Awake, OnEnable and inspector edits. It also writes its kind and
 * availability into the GM debug text.
 */
using System.Collections.Generic;
using System.Text;
using Fenberio.Core;
using UnityEngine;

namespace Fenberio.Combat
{
    /// <summary>
    /// Identifies an enemy with special mission significance without changing the enemy's ordinary combat behavior.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(CharacterHealth))]
    [AddComponentMenu("Fenberio/Combat/Enemy Objective")]
    public sealed class EnemyObjective : MonoBehaviour, IGMDebugInfoProvider
    {
        /// <summary>
        /// Shared by every instance; the Contains checks keep an object from being listed twice
        /// when both OnEnable and Configure add it.
        /// </summary>
        private static readonly List<EnemyObjective> ActiveObjectives = new();

        [SerializeField] private EnemyObjectiveKind kind;
        [SerializeField] private CharacterHealth health;

        public static IReadOnlyList<EnemyObjective> AllActive => ActiveObjectives;
        public EnemyObjectiveKind Kind => kind;
        public CharacterHealth Health => health;
        /// <summary>
        /// False once health is missing or dead, even while the object stays registered.
        /// </summary>
        public bool IsAvailable => health != null && health.IsAlive;
        public int GMDebugPriority => 205;
        public string GMDebugTitle => $"{name} ({kind})";

        private void Awake() => ResolveReferences();

        private void OnEnable()
        {
            ResolveReferences();
            if (!ActiveObjectives.Contains(this)) ActiveObjectives.Add(this);
        }

        private void OnDisable() => ActiveObjectives.Remove(this);

        private void OnValidate() => ResolveReferences();

        public void Configure(EnemyObjectiveKind objectiveKind, CharacterHealth targetHealth = null)
        {
            kind = objectiveKind;
            // With no explicit target, the health on this object is used.
            health = targetHealth != null ? targetHealth : GetComponent<CharacterHealth>();
            // When inactive, registration waits for OnEnable.
            if (isActiveAndEnabled && !ActiveObjectives.Contains(this)) ActiveObjectives.Add(this);
        }

        private void ResolveReferences()
        {
            if (health == null)
            {
                // Fills the reference only when empty, so one set by Configure or the inspector is
                // kept.
                health = GetComponent<CharacterHealth>();
            }
        }

        public void AppendGMDebugInfo(StringBuilder builder)
        {
            builder.AppendLine("[Enemy Objective]");
            builder.Append("Kind: ").AppendLine(kind.ToString());
            builder.Append("Available: ").AppendLine(IsAvailable ? "yes" : "no");
        }
    }
}
