/*
 * Shows a short floating text popup behind the character on every Nth footstep. While enabled, the
 * component subscribes to the motor's Footstep event and counts steps. On each multiple of
 * ShowEveryFootsteps, it asks CharacterEffectPopup to show the text at a trail point with a random
 * rotation. The trail point lies a fixed distance opposite the current movement direction, or
 * opposite the facing direction when the character is almost still. Unassigned references are
 * taken from components on the same GameObject. Configure swaps the motor and popup at runtime and
 * moves the subscription to the new motor.
 */
using Fenberio.Combat;
using UnityEngine;
using UnityEngine.Serialization;

namespace Fenberio.Exploration
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(CharacterMotor2D))]
    [RequireComponent(typeof(CharacterEffectPopup))]
    [AddComponentMenu("Fenberio/Character/Character Walk Popup")]
    public sealed class CharacterWalkPopup : MonoBehaviour
    {
        [Header("Feedback")]
        [SerializeField] private CharacterMotor2D motor;
        [SerializeField] private CharacterEffectPopup effectPopup;
        [SerializeField] private string popupText = "喔";
        [SerializeField] private Color popupColor = Color.white;
        /// <summary>
        /// Used as the modulo divisor in HandleFootstep, so it is kept at 1 or more here, in
        /// OnValidate, in Configure and in the getter.
        /// </summary>
        [SerializeField, Min(1)] private int showEveryFootsteps = 1;

        [Header("Trail Position")]
        [SerializeField] private Vector3 originWorldOffset = new Vector3(0f, 0.28f, 0f);
        [SerializeField, Min(0f)] private float trailDistance = 0.36f;
        /// <summary>
        /// Lower and upper bounds for the random rotation passed to the popup; OnValidate swaps
        /// them if the lower bound is larger.
        /// </summary>
        [SerializeField] private Vector2 randomRotationRange = new Vector2(-12f, 12f);

        public string PopupText => popupText;
        public int ShowEveryFootsteps => Mathf.Max(1, showEveryFootsteps);
        public Vector3 OriginWorldOffset => originWorldOffset;
        public float TrailDistance => Mathf.Max(0f, trailDistance);
        public Vector2 RandomRotationRange => randomRotationRange;
        private int footstepCount;
        /// <summary>
        /// Guards against attaching the handler twice, since OnEnable and Configure can both call
        /// Subscribe.
        /// </summary>
        private bool subscribed;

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
            // Resetting the count means the N-step cycle starts over after the component is
            // re-enabled.
            footstepCount = 0;
        }

        private void OnValidate()
        {
            showEveryFootsteps = Mathf.Max(1, showEveryFootsteps);
            trailDistance = Mathf.Max(0f, trailDistance);
            if (randomRotationRange.x > randomRotationRange.y)
                randomRotationRange = new Vector2(randomRotationRange.y, randomRotationRange.x);
            ResolveReferences();
        }

        public void Configure(
            CharacterMotor2D targetMotor,
            CharacterEffectPopup popup,
            string text = "喔",
            int everyFootsteps = 1)
        {
            // This must happen before motor is reassigned, because Unsubscribe detaches from
            // whatever motor is currently stored.
            Unsubscribe();
            motor = targetMotor;
            effectPopup = popup;
            // Blank or whitespace-only text falls back to the default string; other text is
            // trimmed.
            popupText = string.IsNullOrWhiteSpace(text) ? "喔" : text.Trim();
            showEveryFootsteps = Mathf.Max(1, everyFootsteps);

            // When inactive, the subscription is left to OnEnable.
            if (isActiveAndEnabled)
                Subscribe();
        }

        private void HandleFootstep(CharacterMotor2D source)
        {
            footstepCount++;
            // For example, with ShowEveryFootsteps at 3 the popup appears on steps 3, 6, 9 and so
            // on.
            if (footstepCount % ShowEveryFootsteps != 0)
                return;

            float rotation = Random.Range(randomRotationRange.x, randomRotationRange.y);
            effectPopup?.ShowAt(popupText, popupColor, ResolveTrailWorldPosition(), rotation);
        }

        public Vector3 ResolveTrailWorldPosition()
        {
            // Resolved again because this method is public and may run before Awake.
            ResolveReferences();
            if (motor == null)
                return transform.position + originWorldOffset;

            // Uses velocity only above a speed of about 0.01 (squared length 0.0001); below that,
            // the facing direction keeps the trail behind a standing character.
            Vector2 movementDirection = motor.Velocity.sqrMagnitude > 0.0001f
                ? motor.Velocity.normalized
                : motor.FacingDirection;
            Vector3 worldBackward = motor.MovementDirectionToWorld(movementDirection);
            // A near-zero vector is left as it is, so the trail point collapses to the origin
            // offset.
            if (worldBackward.sqrMagnitude > 0.0001f)
                worldBackward.Normalize();
            // Example: with the default offset (0, 0.28, 0) and TrailDistance 0.36, if the motor
            // maps the direction to world +X, the popup appears at position + (-0.36, 0.28, 0).
            return transform.position + originWorldOffset - worldBackward * TrailDistance;
        }

        private void ResolveReferences()
        {
            if (motor == null)
                motor = GetComponent<CharacterMotor2D>();
            if (effectPopup == null)
                effectPopup = GetComponent<CharacterEffectPopup>();
        }

        private void Subscribe()
        {
            if (subscribed || motor == null)
                return;

            motor.Footstep += HandleFootstep;
            subscribed = true;
        }

        private void Unsubscribe()
        {
            if (!subscribed)
                return;

            if (motor != null)
                motor.Footstep -= HandleFootstep;
            subscribed = false;
        }
    }
}
