/*
 * Pushes a character a short distance away from its attacker whenever its CharacterHealth raises
 * Damaged. HandleDamaged turns the hit into a direction and a strength. ApplyKnockback fixes the
 * start and target points and resets the timer. FixedUpdate then eases the position along
 * movementCurve over Duration, moving the Rigidbody2D, the motor or the transform. The Damaged
 * subscription follows OnEnable and OnDisable, is redone by Configure, and the subscribed flag
 * stops it from being added twice.
 */
using System.Text;
using Fenberio.Core;
using Fenberio.Exploration;
using UnityEngine;

namespace Fenberio.Combat
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Character/Character Knockback")]
    public sealed class CharacterKnockback : MonoBehaviour, IGMDebugInfoProvider
    {
        /// <summary>
        /// Left empty, this and the other references are filled by ResolveReferences from the same
        /// GameObject.
        /// </summary>
        [SerializeField] private CharacterHealth health;
        [SerializeField] private Rigidbody2D body;
        [SerializeField] private CharacterMotor2D motor;
        /// <summary>
        /// Distance at strength 1; the actual push is this times the hit's strength.
        /// </summary>
        [Min(0f)] [SerializeField] private float distance = .18f;
        /// <summary>
        /// Floored at 0.01 so the division elapsed / Duration in FixedUpdate never divides by zero.
        /// </summary>
        [Min(.01f)] [SerializeField] private float duration = .11f;
        /// <summary>
        /// Maps normalized time to progress. The default starts with slope 2 and flattens to 0 at
        /// the end, so most of the distance is covered early. Values above 1 overshoot the target
        /// because FixedUpdate lerps unclamped.
        /// </summary>
        [SerializeField] private AnimationCurve movementCurve = new AnimationCurve(new Keyframe(0f, 0f, 0f, 2f), new Keyframe(1f, 1f, 0f, 0f));
        [Header("Feedback")]
        [SerializeField] private CharacterEffectPopup effectPopup;
        [SerializeField] private bool showPopup = true;
        [SerializeField] private string popupText = "击退";
        [SerializeField] private Color popupColor = new Color(1f, .85f, .25f, 1f);
        [Header("Debug")]
        [SerializeField] private FeatureDebugSettings debug = new FeatureDebugSettings();

        /// <summary>
        /// Defaults to up so the gizmo and the no-source fallback in HandleDamaged have a direction
        /// before any hit.
        /// </summary>
        private Vector2 lastDirection = Vector2.up;
        private float lastStrength = 1f;
        private Vector3 startPosition;
        private Vector3 targetPosition;
        private float lastDistance;
        private float elapsed;
        private bool subscribed;

        public bool IsKnockedBack { get; private set; }
        public Vector2 LastDirection => lastDirection;
        public float Distance => Mathf.Max(0f, distance);
        public float Duration => Mathf.Max(.01f, duration);
        public float LastStrength => lastStrength;
        public float LastDistance => lastDistance;
        public int GMDebugPriority => 120;
        public string GMDebugTitle => name;

        private void Awake() { ResolveReferences(); }
        private void OnEnable() { ResolveReferences(); Subscribe(); }
        /// <summary>
        /// Disabling ends a knockback in progress; re-enabling does not resume it.
        /// </summary>
        private void OnDisable() { Unsubscribe(); IsKnockedBack = false; }
        private void OnValidate() { distance = Mathf.Max(0f, distance); duration = Mathf.Max(.01f, duration); ResolveReferences(); }

        private void FixedUpdate()
        {
            // 所属阵营的模拟被暂停时不推进击退。
            if (health != null && Gameplay.GameplaySimulationGate.IsBlockedFor(health.Faction)) return;
            if (!IsKnockedBack) return;
            elapsed += Time.fixedDeltaTime;
            // Example: with Duration 0.11 and a fixed step of 0.02, t reaches 1 on the sixth step
            // (0.12 / 0.11, clamped), which ends the knockback.
            float t = Mathf.Clamp01(elapsed / Duration);
            float eased = movementCurve != null ? movementCurve.Evaluate(t) : t;
            // Unclamped, so curve values outside 0..1 move the character past the target or back
            // behind the start.
            var next = Vector3.LerpUnclamped(startPosition, targetPosition, eased);

            // 3D 探索下击退沿当前屏幕移动平面，禁止冲向镜头；本地 2D 场景才使用 Rigidbody2D。
            if (MovementPlaneUtility.Resolve(this) == ExplorationMovementPlane.WorldXY && body != null)
                body.MovePosition(next);
            else if (motor != null)
            {
                // Both points are converted to movement-plane coordinates, and the motor is moved
                // by the gap between where the character is now and this step's eased point.
                var current = motor.WorldToMovementPlane(transform.position);
                var target = motor.WorldToMovementPlane(next);
                motor.ApplyPlanarDisplacement(target - current);
            }
            else transform.position = next;

            // The last step has already placed the character at the curve's end value before the
            // flag clears.
            if (t >= 1f) IsKnockedBack = false;
        }

        public void ApplyKnockback(Vector2 direction)
        {
            ApplyKnockback(direction, 1f);
        }

        public void ApplyKnockback(Vector2 direction, float strength)
        {
            ResolveReferences();
            // Negative strength counts as 0, which gives a zero distance; the hit is then ignored
            // and any running knockback continues.
            lastStrength = Mathf.Max(0f, strength);
            // Example: base 0.18 at strength 1.5 gives 0.27 world units.
            lastDistance = Distance * lastStrength;
            if (lastDistance <= 0f) return;
            // A near-zero direction, such as attacker and target at the same spot, falls back to
            // up.
            lastDirection = direction.sqrMagnitude > .0001f ? direction.normalized : Vector2.up;
            var plane = MovementPlaneUtility.Resolve(this);
            // Starting from the current position means a hit during a knockback restarts the
            // motion from where the character is, with the timer back at zero.
            startPosition = transform.position;
            targetPosition = startPosition + MovementPlaneUtility.PlanarDirectionToWorld(lastDirection, plane) * lastDistance;
            elapsed = 0f;
            IsKnockedBack = true;
            debug.Log(this, nameof(CharacterKnockback), $"Knockback {lastDistance:F2} (base {Distance:F2} x {lastStrength:F2}) " +
                $"toward {lastDirection} over {Duration:F2}s.");
            if (showPopup) effectPopup?.Show(popupText, popupColor);
        }

        public void Configure(CharacterHealth targetHealth, Rigidbody2D targetBody, float knockbackDistance, float knockbackDuration)
        {
            // Unsubscribes from the old health before replacing it, so the handler is not left
            // attached to a CharacterHealth this component no longer tracks.
            Unsubscribe();
            health = targetHealth;
            body = targetBody;
            distance = Mathf.Max(0f, knockbackDistance);
            duration = Mathf.Max(.01f, knockbackDuration);
            // When inactive, OnEnable does the subscribing later.
            if (isActiveAndEnabled) Subscribe();
        }

        public void AppendGMDebugInfo(StringBuilder builder)
        {
            builder.AppendLine("[Knockback]");
            builder.Append("Active: ").Append(IsKnockedBack ? "yes" : "no")
                .Append("  Distance: ").Append(lastDistance.ToString("F2"))
                .Append(" (base ").Append(Distance.ToString("F2")).Append(" x ").Append(lastStrength.ToString("F2")).AppendLine(")");
            builder.Append("Duration: ").Append(Duration.ToString("F2")).Append("s  Direction: ")
                .Append(lastDirection.x.ToString("F2")).Append(", ").AppendLine(lastDirection.y.ToString("F2"));
        }

        private void HandleDamaged(CharacterHealth receiver, CharacterAttack source)
        {
            if (receiver == null || !receiver.IsAlive) return;
            var plane = MovementPlaneUtility.Resolve(this);
            // Without a source, the attacker position is taken one unit back along the last
            // knockback direction, and the strength is 1.
            var attackerPosition = source != null ? source.WorldCenter : transform.position - MovementPlaneUtility.PlanarDirectionToWorld(lastDirection, plane);
            float sourceStrength = source != null ? source.ActiveHitKnockbackStrength : 1f;
            ApplyKnockback(MovementPlaneUtility.Direction(attackerPosition, transform.position, plane), sourceStrength);
        }

        private void ResolveReferences()
        {
            if (health == null) health = GetComponent<CharacterHealth>();
            if (body == null) body = GetComponent<Rigidbody2D>();
            if (motor == null) motor = GetComponent<CharacterMotor2D>();
            if (effectPopup == null) effectPopup = GetComponent<CharacterEffectPopup>();
        }

        private void Subscribe()
        {
            // Without a health reference nothing subscribes, and damage causes no knockback until
            // Configure or a later OnEnable supplies one.
            if (subscribed || health == null) return;
            health.Damaged += HandleDamaged;
            subscribed = true;
        }

        private void Unsubscribe()
        {
            if (!subscribed || health == null) return;
            health.Damaged -= HandleDamaged;
            subscribed = false;
        }

        private void OnDrawGizmosSelected()
        {
            Gizmos.color = new Color(1f, .35f, .2f, .85f);
            var origin = transform.position;
            // Draws the last direction at base distance, not scaled by the last strength.
            Gizmos.DrawLine(origin, origin + MovementPlaneUtility.PlanarDirectionToWorld(lastDirection, MovementPlaneUtility.Resolve(this)) * Distance);
        }
    }
}
