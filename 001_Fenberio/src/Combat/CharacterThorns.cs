/*
 * Deals fixed damage back to whoever damages the character it sits on. While enabled it listens to
 * its CharacterHealth's Damaged event. On each hit it finds the attacker's health from the attack
 * source and applies the damage attributed to this character. Only if that damage lands does it
 * spawn an effect, show a popup, play a sound and raise Retaliated. Configure can change the
 * damage and health at runtime and re-subscribes so the handler is attached to one health at a
 * time. It also draws a gizmo and adds a block to the GM debug text.
 */
using System;
using System.Text;
using Fenberio.Audio;
using Fenberio.Core;
using Fenberio.Managers;
using UnityEngine;

namespace Fenberio.Combat
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(CharacterHealth))]
    [AddComponentMenu("Fenberio/Character/Character Thorns")]
    public sealed class CharacterThorns : MonoBehaviour, IGMDebugInfoProvider
    {
        /// <summary>
        /// Raised only after the retaliation damage was accepted, passing this component and the
        /// attacker's health.
        /// </summary>
        public event Action<CharacterThorns, CharacterHealth> Retaliated;

        [Header("Thorns")]
        [SerializeField, Min(0f)] private float retaliationDamage = 1f;
        [SerializeField] private bool retaliateOnLethalHit = true;
        [SerializeField] private bool spawnEffectAtAttacker = true;
        [SerializeField] private string popupText = "荆棘";
        [SerializeField] private Color popupColor = new Color(0.65f, 1f, 0.28f, 1f);

        [Header("Presentation")]
        [SerializeField] private GameObject retaliationEffectPrefab;
        [SerializeField] private Vector3 effectOffset;
        [SerializeField] private CharacterEffectPopup effectPopup;

        [Header("Audio")]
        [SerializeField] private SoundCue retaliationSound = new SoundCue();

        [Header("References")]
        [SerializeField] private CharacterHealth health;

        [Header("Debug")]
        [SerializeField] private FeatureDebugSettings debug = new FeatureDebugSettings();

        /// <summary>
        /// Guards against attaching HandleDamaged twice and tells Unsubscribe whether there is
        /// anything to detach.
        /// </summary>
        private bool subscribed;

        public float RetaliationDamage => Mathf.Max(0f, retaliationDamage);
        public bool RetaliateOnLethalHit => retaliateOnLethalHit;
        public CharacterHealth Health => health;
        public int GMDebugPriority => 105;
        public string GMDebugTitle => $"{name} Thorns";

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
        }

        private void OnValidate()
        {
            retaliationDamage = Mathf.Max(0f, retaliationDamage);
            ResolveReferences();
        }

        /// <summary>
        /// Unsubscribes before swapping health so the old health's event no longer calls
        /// HandleDamaged. It re-subscribes only while active and enabled; otherwise OnEnable does
        /// it later.
        /// </summary>
        public void Configure(float damage, CharacterHealth targetHealth = null)
        {
            Unsubscribe();
            retaliationDamage = Mathf.Max(0f, damage);
            if (targetHealth != null)
                health = targetHealth;
            ResolveReferences();
            if (isActiveAndEnabled)
                Subscribe();
        }

        private void HandleDamaged(CharacterHealth receiver, CharacterAttack source)
        {
            if (RetaliationDamage <= 0f || source == null)
                return;

            // With lethal retaliation off, nothing happens if this character's health is missing
            // or no longer alive when the event arrives.
            if (!retaliateOnLethalHit && (health == null || !health.IsAlive))
                return;

            // Prefers the attack's owner health and falls back to a CharacterHealth on the
            // attack's own object.
            CharacterHealth attacker = source.OwnerHealth != null ? source.OwnerHealth : source.GetComponent<CharacterHealth>();
            // Skips self-inflicted hits so damage cannot bounce back onto this character, and
            // skips attackers already dead.
            if (attacker == null || attacker == health || !attacker.IsAlive)
                return;

            // A refused hit cancels all presentation, so effects, sound and the event follow only
            // damage that landed.
            if (!attacker.TakeAttributedDamage(RetaliationDamage, health, null))
                return;

            SpawnEffect(attacker);
            if (effectPopup != null)
                effectPopup.Show(popupText, popupColor);
            SoundManager.TryPlaySfx(retaliationSound);
            Retaliated?.Invoke(this, attacker);
            debug.Log(this, nameof(CharacterThorns), $"{name} retaliated against {attacker.name} for {RetaliationDamage:F1}.");
        }

        private void SpawnEffect(CharacterHealth attacker)
        {
            if (retaliationEffectPrefab == null)
                return;

            // Without an attacker, or with spawnEffectAtAttacker off, the effect uses this
            // object's position and rotation plus effectOffset.
            Transform anchor = spawnEffectAtAttacker && attacker != null ? attacker.TargetTransform : transform;
            GameObject instance = Instantiate(retaliationEffectPrefab, anchor.position + effectOffset, anchor.rotation);
            // The auto-destroy component is added to each spawned copy, so the prefab does not
            // need to carry it.
            instance.AddComponent<ParticleEffectAutoDestroy>();
        }

        /// <summary>
        /// Fills only empty references, so references set in the inspector or by Configure are
        /// kept.
        /// </summary>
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
            if (!subscribed)
                return;

            // Clears the flag even when health is gone, so a later Subscribe can attach again.
            if (health != null)
                health.Damaged -= HandleDamaged;
            subscribed = false;
        }

        private void OnDrawGizmos()
        {
            // Unselected drawing depends on the debug settings; when selected the gizmo is also
            // drawn if no debug settings exist.
            if (debug != null && debug.ShouldDraw(false))
                DrawDebugGizmo();
        }

        private void OnDrawGizmosSelected()
        {
            if (debug == null || debug.ShouldDraw(true))
                DrawDebugGizmo();
        }

        private void DrawDebugGizmo()
        {
            Gizmos.color = new Color(0.85f, 0.25f, 1f, 0.85f);
            Gizmos.DrawWireSphere(transform.position, 0.18f);
        }

        public void AppendGMDebugInfo(StringBuilder builder)
        {
            builder.AppendLine("[Thorns]");
            builder.Append("Retaliation damage: ").AppendLine(RetaliationDamage.ToString("F1"));
            builder.Append("On lethal hit: ").AppendLine(retaliateOnLethalHit ? "yes" : "no");
            builder.Append("Effect: ").AppendLine(retaliationEffectPrefab != null ? retaliationEffectPrefab.name : "none");
        }
    }
}
