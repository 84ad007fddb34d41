/*
 * Pauses a character's listed behaviours on a short timer each time its CharacterHealth raises
 * Damaged while the character is alive. It re-enables them when the timer runs out or the stagger
 * is cancelled. ApplyStagger records which behaviours it turned off, and EndStagger turns only
 * those back on, with StaggerStarted and StaggerEnded raised around the pause. The timer counts
 * down only in Update frames that GameplaySimulationGate does not block for the health's faction.
 * The current state is also written to the GM debug view.
 */
using System;
using System.Text;
using Fenberio.Core;
using Fenberio.Gameplay;
using UnityEngine;

namespace Fenberio.Combat
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Character/Character Stagger")]
    public sealed class CharacterStagger : MonoBehaviour, IGMDebugInfoProvider
    {
        [SerializeField] private CharacterHealth health;
        [Min(0.01f)]
        [SerializeField] private float duration = 0.14f;
        [SerializeField] private Behaviour[] pausedBehaviours = Array.Empty<Behaviour>();
        [Header("Feedback")]
        [SerializeField] private CharacterEffectPopup effectPopup;
        [SerializeField] private bool showPopup = true;
        [SerializeField] private string popupText = "硬直";
        [SerializeField] private Color popupColor = new Color(1f, 0.65f, 0.2f, 1f);
        [Header("Debug")]
        [SerializeField] private FeatureDebugSettings debug = new FeatureDebugSettings();

        private float remaining;
        private bool subscribed;
        /// <summary>
        /// Which pausedBehaviours entries were enabled when the stagger began, by position; empty
        /// when no stagger holds any.
        /// </summary>
        private bool[] restoreEnabled = Array.Empty<bool>();

        public event Action StaggerStarted;
        public event Action StaggerEnded;
        public bool IsStaggered => remaining > 0f;
        public float Remaining => Mathf.Max(0f, remaining);
        public float Duration => Mathf.Max(0.01f, duration);
        public int GMDebugPriority => 130;
        public string GMDebugTitle => name;

        private void Awake()
        {
            ResolveReferences();
        }

        private void OnEnable()
        {
            ResolveReferences();
            Subscribe();
        }

        private void OnDisable()
        {
            Unsubscribe();
            // Ending on disable puts paused behaviours back, since Update will no longer run to
            // end the timer.
            EndStagger();
        }

        private void OnValidate()
        {
            duration = Mathf.Max(0.01f, duration);
            ResolveReferences();
        }

        private void Update()
        {
            // While the gate blocks this faction the timer does not advance, so a stagger lasts
            // its full time in unblocked frames.
            if (health != null && GameplaySimulationGate.IsBlockedFor(health.Faction))
                return;

            if (!IsStaggered)
                return;

            remaining = Mathf.Max(0f, remaining - Time.deltaTime);
            if (remaining <= 0f)
                EndStagger();
        }

        /// <summary>
        /// A positive customDuration replaces the configured Duration; zero or negative uses it.
        /// Example: 0.05 remaining plus a new 0.14 stagger gives 0.14, while 0.3 remaining stays
        /// 0.3.
        /// </summary>
        public void ApplyStagger(float customDuration = -1f)
        {
            float appliedDuration = customDuration > 0f ? customDuration : Duration;

            // An ongoing stagger is only extended. Behaviours are not saved again, because they
            // would then be recorded as already disabled, and neither the popup nor StaggerStarted
            // repeats.
            if (IsStaggered)
            {
                remaining = Mathf.Max(remaining, appliedDuration);
                return;
            }

            remaining = appliedDuration;
            restoreEnabled = new bool[pausedBehaviours != null ? pausedBehaviours.Length : 0];

            for (int i = 0; i < restoreEnabled.Length; i++)
            {
                Behaviour behaviour = pausedBehaviours[i];
                restoreEnabled[i] = behaviour != null && behaviour.enabled;

                if (restoreEnabled[i])
                    behaviour.enabled = false;
            }

            debug.Log(this, nameof(CharacterStagger), $"Staggered for {remaining:F2}s.");

            if (showPopup)
                effectPopup?.Show(popupText, popupColor);

            StaggerStarted?.Invoke();
        }

        public void CancelStagger()
        {
            EndStagger();
        }

        /// <summary>
        /// Unsubscribes from the old health before replacing it so its Damaged event stops reaching
        /// this component. It resubscribes to the new one only while active; otherwise OnEnable
        /// does it.
        /// </summary>
        public void Configure(CharacterHealth targetHealth, float staggerDuration, params Behaviour[] behaviours)
        {
            Unsubscribe();
            health = targetHealth;
            duration = Mathf.Max(0.01f, staggerDuration);
            pausedBehaviours = behaviours ?? Array.Empty<Behaviour>();

            if (isActiveAndEnabled)
                Subscribe();
        }

        public void AppendGMDebugInfo(StringBuilder builder)
        {
            builder.AppendLine("[Stagger]");
            builder.Append("Active: ").Append(IsStaggered ? "yes" : "no")
                .Append("  Remaining: ").Append(Remaining.ToString("F2")).AppendLine("s");
            builder.Append("Duration: ").Append(Duration.ToString("F2")).AppendLine("s");
        }

        private void HandleDamaged(CharacterHealth receiver, CharacterAttack source)
        {
            // A hit that leaves the receiver dead does not stagger.
            if (receiver != null && receiver.IsAlive)
                ApplyStagger();
        }

        private void EndStagger()
        {
            // Also called when idle. StaggerEnded is raised only if a timer was running or saved
            // states existed, so cancelling while not staggered raises nothing.
            bool wasActive = IsStaggered || restoreEnabled.Length > 0;
            remaining = 0f;

            int count = Mathf.Min(restoreEnabled.Length, pausedBehaviours != null ? pausedBehaviours.Length : 0);
            for (int i = 0; i < count; i++)
            {
                if (restoreEnabled[i] && pausedBehaviours[i] != null)
                    pausedBehaviours[i].enabled = true;
            }

            restoreEnabled = Array.Empty<bool>();

            if (wasActive)
                StaggerEnded?.Invoke();
        }

        private void ResolveReferences()
        {
            if (health == null)
                health = GetComponent<CharacterHealth>();

            if (effectPopup == null)
                effectPopup = GetComponent<CharacterEffectPopup>();
        }

        private void Subscribe()
        {
            if (subscribed || health == null)
                return;

            health.Damaged += HandleDamaged;
            subscribed = true;
        }

        private void Unsubscribe()
        {
            if (!subscribed || health == null)
                return;

            health.Damaged -= HandleDamaged;
            subscribed = false;
        }
    }
}
