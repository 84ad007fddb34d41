/*
 * Keeps a character's list of active status instances, at most one per definition Id matched
 * without regard to case. Their timers advance each unblocked frame, and instances whose Advance
 * reports expiry are removed. Applying a status already present calls Reapply on the existing
 * instance and raises StatusChanged; otherwise a new instance is added and StatusApplied is
 * raised, with sound and popup feedback in both cases when requested. Every removal goes through
 * RemoveAt, which raises StatusRemoved after the instance has left the list. Inspector statuses
 * are applied once in Start without feedback, and a subscription to CharacterHealth.Died strips
 * statuses marked RemoveOnDeath.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Fenberio.Core;
using Fenberio.Gameplay;
using Fenberio.Managers; // SoundManager.TryPlaySfx
using UnityEngine;

namespace Fenberio.Combat
{
    /// <summary>
    /// Inspector entry for a status present from the start. Stacks reports at least 1 even if the
    /// serialized value is lower.
    /// </summary>
    [Serializable]
    public sealed class InitialCharacterStatus
    {
        [SerializeField] private CharacterStatusDefinition definition;
        [Min(1)]
        [SerializeField] private int stacks = 1;

        public CharacterStatusDefinition Definition => definition;
        public int Stacks => Mathf.Max(1, stacks);
    }

    [DisallowMultipleComponent]
    [RequireComponent(typeof(CharacterHealth))]
    [AddComponentMenu("Fenberio/Character/Character Status")]
    public sealed class CharacterStatus : MonoBehaviour, IGMDebugInfoProvider
    {
        [Header("References")]
        [SerializeField] private CharacterHealth health;
        [SerializeField] private CharacterEffectPopup effectPopup;

        [Header("Initial Statuses")]
        [SerializeField] private List<InitialCharacterStatus> initialStatuses = new List<InitialCharacterStatus>();

        [Header("Debug")]
        [SerializeField] private FeatureDebugSettings debug = new FeatureDebugSettings();

        /// <summary>
        /// Kept in insertion order. Removal loops walk it backwards so RemoveAt does not shift
        /// entries still to be visited.
        /// </summary>
        private readonly List<CharacterStatusInstance> activeStatuses = new List<CharacterStatusInstance>();
        /// <summary>
        /// Guards ApplyInitialStatuses so the Inspector list is applied only once.
        /// </summary>
        private bool initialStatusesApplied;
        /// <summary>
        /// Tracks the Died subscription so OnEnable and Apply do not add HandleDied twice.
        /// </summary>
        private bool healthSubscribed;

        public event Action<CharacterStatus, CharacterStatusInstance> StatusApplied;
        public event Action<CharacterStatus, CharacterStatusInstance> StatusChanged;
        public event Action<CharacterStatus, CharacterStatusInstance> StatusRemoved;

        public IReadOnlyList<CharacterStatusInstance> ActiveStatuses => activeStatuses;
        public int Count => activeStatuses.Count;
        public int GMDebugPriority => 195;
        public string GMDebugTitle => $"{name} Statuses";

        private void Awake()
        {
            ResolveReferences();
        }

        private void OnEnable()
        {
            ResolveReferences();
            SubscribeToHealth();
        }

        private void Start()
        {
            // Initial statuses wait for Start, by which point Awake and OnEnable have resolved
            // health and subscribed to Died.
            ApplyInitialStatuses();
        }

        private void OnDisable()
        {
            UnsubscribeFromHealth();
        }

        private void Update()
        {
            // While the gate blocks this faction, status timers are frozen.
            if (health != null && GameplaySimulationGate.IsBlockedFor(health.Faction))
                return;

            Tick(Time.deltaTime);
        }

        private void OnValidate()
        {
            ResolveReferences();
        }

        /// <summary>
        /// Resolves references and subscribes first, so a call that arrives before this component's
        /// OnEnable still has the popup and the death cleanup wired.
        /// </summary>
        public CharacterStatusInstance Apply(CharacterStatusDefinition definition, UnityEngine.Object source = null, int stacks = 1)
        {
            ResolveReferences();
            SubscribeToHealth();
            return ApplyInternal(definition, source, stacks, playFeedback: true);
        }

        public bool Has(CharacterStatusDefinition definition)
        {
            return definition != null && TryGet(definition.Id, out _);
        }

        public bool Has(string statusId)
        {
            return TryGet(statusId, out _);
        }

        /// <summary>
        /// Matches by trimmed Id, ignoring case, and returns the first match; for example, " Burn "
        /// finds a status with Id "burn". A null, empty or whitespace Id finds nothing, and
        /// instances without a definition never match.
        /// </summary>
        public bool TryGet(string statusId, out CharacterStatusInstance status)
        {
            status = null;

            if (string.IsNullOrWhiteSpace(statusId))
                return false;

            for (int i = 0; i < activeStatuses.Count; i++)
            {
                CharacterStatusInstance current = activeStatuses[i];
                if (current.Definition != null && string.Equals(current.Definition.Id, statusId.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    status = current;
                    return true;
                }
            }

            return false;
        }

        public bool Remove(CharacterStatusDefinition definition)
        {
            return definition != null && Remove(definition.Id);
        }

        public bool Remove(string statusId)
        {
            if (!TryGetIndex(statusId, out int index))
                return false;

            RemoveAt(index, playFeedback: true);
            return true;
        }

        /// <summary>
        /// With no type, every status is removed; with a type, only statuses of that type. Each
        /// removal plays its sound and raises StatusRemoved, and the count of removals is returned.
        /// </summary>
        public int Clear(CharacterStatusType? type = null)
        {
            int removedCount = 0;

            for (int i = activeStatuses.Count - 1; i >= 0; i--)
            {
                CharacterStatusInstance status = activeStatuses[i];

                if (type.HasValue && status.Definition.StatusType != type.Value)
                    continue;

                RemoveAt(i, playFeedback: true);
                removedCount++;
            }

            return removedCount;
        }

        public void Tick(float deltaTime)
        {
            // Zero or negative time does nothing. Otherwise any instance whose Advance returns
            // true is removed in the same pass, with feedback.
            if (deltaTime <= 0f || activeStatuses.Count == 0)
                return;

            for (int i = activeStatuses.Count - 1; i >= 0; i--)
            {
                if (activeStatuses[i].Advance(deltaTime))
                    RemoveAt(i, playFeedback: true);
            }
        }

        private CharacterStatusInstance ApplyInternal(
            CharacterStatusDefinition definition,
            UnityEngine.Object source,
            int stacks,
            bool playFeedback)
        {
            if (definition == null)
                return null;

            // Reapply receives the raw stacks argument, while a new instance gets stacks raised to
            // at least 1. How stacks combine and whether the duration refreshes is decided inside
            // CharacterStatusInstance.
            if (TryGet(definition.Id, out CharacterStatusInstance existing))
            {
                existing.Reapply(source, stacks);
                // The applied sound plays whenever feedback is requested. The popup also needs
                // ShowsAppliedPopup and an effect popup.
                if (playFeedback)
                {
                    SoundManager.TryPlaySfx(definition.AppliedSound);
                }
                if (playFeedback && definition.ShowsAppliedPopup)
                    effectPopup?.Show(definition.PopupText, definition.PopupColor);

                StatusChanged?.Invoke(this, existing);
                debug.Log(this, nameof(CharacterStatus), $"Refreshed {definition.DisplayName} x{existing.Stacks} on {name}.");
                return existing;
            }

            CharacterStatusInstance created = new CharacterStatusInstance(definition, source, Mathf.Max(1, stacks));
            activeStatuses.Add(created);

            if (playFeedback)
            {
                SoundManager.TryPlaySfx(definition.AppliedSound);
            }
            if (playFeedback && definition.ShowsAppliedPopup)
                effectPopup?.Show(definition.PopupText, definition.PopupColor);

            StatusApplied?.Invoke(this, created);
            debug.Log(this, nameof(CharacterStatus), $"Applied {definition.DisplayName} x{created.Stacks} to {name}.");
            return created;
        }

        private void RemoveAt(int index, bool playFeedback)
        {
            CharacterStatusInstance status = activeStatuses[index];
            // The instance leaves the list before StatusRemoved is raised, so handlers see the
            // list without it. The removal sound needs both feedback and a definition.
            activeStatuses.RemoveAt(index);

            if (playFeedback && status.Definition != null)
            {
                SoundManager.TryPlaySfx(status.Definition.RemovedSound);
            }

            StatusRemoved?.Invoke(this, status);

            if (status.Definition != null)
                debug.Log(this, nameof(CharacterStatus), $"Removed {status.Definition.DisplayName} from {name}.");
        }

        /// <summary>
        /// Same matching rules as TryGet, but returns the index that RemoveAt needs.
        /// </summary>
        private bool TryGetIndex(string statusId, out int index)
        {
            index = -1;
            if (string.IsNullOrWhiteSpace(statusId))
                return false;

            string normalizedId = statusId.Trim();

            for (int i = 0; i < activeStatuses.Count; i++)
            {
                CharacterStatusDefinition definition = activeStatuses[i].Definition;
                if (definition != null && string.Equals(definition.Id, normalizedId, StringComparison.OrdinalIgnoreCase))
                {
                    index = i;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Uses this component as the source and turns feedback off, so starting statuses play no
        /// sound or popup. Null entries and definitions are skipped, and repeated Ids merge through
        /// Reapply.
        /// </summary>
        private void ApplyInitialStatuses()
        {
            if (initialStatusesApplied)
                return;

            initialStatusesApplied = true;

            for (int i = 0; i < initialStatuses.Count; i++)
            {
                InitialCharacterStatus entry = initialStatuses[i];
                if (entry?.Definition != null)
                    ApplyInternal(entry.Definition, this, entry.Stacks, playFeedback: false);
            }
        }

        private void HandleDied(CharacterHealth receiver, CharacterAttack source)
        {
            // Walks backwards because RemoveAt shifts later entries. Statuses without
            // RemoveOnDeath survive the death.
            for (int i = activeStatuses.Count - 1; i >= 0; i--)
            {
                if (activeStatuses[i].Definition.RemoveOnDeath)
                    RemoveAt(i, playFeedback: true);
            }
        }

        private void ResolveReferences()
        {
            if (health == null)
                health = GetComponent<CharacterHealth>();

            if (effectPopup == null)
                effectPopup = GetComponent<CharacterEffectPopup>();
        }

        private void SubscribeToHealth()
        {
            if (healthSubscribed || health == null)
                return;

            health.Died += HandleDied;
            healthSubscribed = true;
        }

        private void UnsubscribeFromHealth()
        {
            // The flag is cleared even when health has become null, so a later SubscribeToHealth
            // can attach to the current health.
            if (!healthSubscribed)
                return;

            if (health != null)
                health.Died -= HandleDied;

            healthSubscribed = false;
        }

        /// <summary>
        /// Writes one line per status with its type, name and stacks, then either "permanent" or
        /// the remaining seconds to one decimal. Statuses without a definition get no line but are
        /// still counted in Active.
        /// </summary>
        public void AppendGMDebugInfo(StringBuilder builder)
        {
            builder.AppendLine("[Statuses]");
            builder.Append("Active: ").AppendLine(activeStatuses.Count.ToString());

            for (int i = 0; i < activeStatuses.Count; i++)
            {
                CharacterStatusInstance status = activeStatuses[i];
                CharacterStatusDefinition definition = status.Definition;
                if (definition == null)
                    continue;

                builder.Append("- [").Append(definition.StatusType).Append("] ")
                    .Append(definition.DisplayName).Append(" x").Append(status.Stacks);

                if (status.IsPermanent)
                    builder.Append(" permanent");
                else
                    builder.Append(' ').Append(status.RemainingDuration.ToString("F1")).Append('s');

                builder.AppendLine();
            }
        }
    }
}
