/*
 * Sets an Animator bool to match whether the CharacterMotor2D's velocity is above a threshold.
 * References are filled from the same object or its children. The parameter name is hashed, and
 * the controller is checked for a bool of that name before any writes. LateUpdate then writes only
 * when the walking state changes, and disabling resets the bool to false.
 */
using UnityEngine;

namespace Fenberio.Exploration
{
    [DefaultExecutionOrder(100)]
    [DisallowMultipleComponent]
    [RequireComponent(typeof(CharacterMotor2D))]
    [AddComponentMenu("Fenberio/Character/Character Animation")]
    public sealed class CharacterAnimation : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private CharacterMotor2D motor;
        [SerializeField] private Animator animator;

        [Header("Walking")]
        [SerializeField] private string walkingParameter = "IsWalking";
        [SerializeField, Min(0f)] private float movementThreshold = 0.03f;

        private int walkingParameterHash;
        private bool hasWalkingParameter;
        private bool lastWalkingState;

        public CharacterMotor2D Motor => motor;
        public Animator Animator => animator;
        public string WalkingParameter => walkingParameter;
        /// <summary>
        /// Squared magnitudes are compared, so a threshold of 0.03 is tested as 0.0009 and no
        /// square root is needed.
        /// </summary>
        public bool IsWalking => motor != null && motor.Velocity.sqrMagnitude > movementThreshold * movementThreshold;

        private void Awake()
        {
            ResolveReferences();
            CacheWalkingParameter();
        }

        private void OnEnable()
        {
            ResolveReferences();
            CacheWalkingParameter();
            Refresh(true);
        }

        private void LateUpdate()
        {
            Refresh();
        }

        private void OnDisable()
        {
            // Clearing the bool on disable keeps the character from staying in its walking
            // animation.
            if (!Application.isPlaying || !hasWalkingParameter || animator == null)
                return;

            animator.SetBool(walkingParameterHash, false);
            lastWalkingState = false;
        }

        private void OnValidate()
        {
            movementThreshold = Mathf.Max(0f, movementThreshold);
            ResolveReferences();
            CacheWalkingParameter();
        }

        public void Configure(CharacterMotor2D targetMotor, Animator targetAnimator, string parameterName = "IsWalking")
        {
            motor = targetMotor;
            animator = targetAnimator;
            // A null or blank name falls back to IsWalking, and the name is trimmed so that it
            // hashes to the same value as the controller's parameter name.
            walkingParameter = string.IsNullOrWhiteSpace(parameterName) ? "IsWalking" : parameterName.Trim();
            CacheWalkingParameter();
            Refresh(true);
        }

        public void Refresh(bool force = false)
        {
            if (!Application.isPlaying)
                return;
            // Caching is tried again here because the Animator may not have been initialized
            // during Awake or OnEnable.
            if (!hasWalkingParameter)
                CacheWalkingParameter();
            if (!hasWalkingParameter || animator == null)
                return;

            bool isWalking = IsWalking;
            // The force flag skips the change check so the bool is written even when the cached
            // state already matches, as on enable or reconfigure.
            if (!force && isWalking == lastWalkingState)
                return;

            animator.SetBool(walkingParameterHash, isWalking);
            lastWalkingState = isWalking;
        }

        private void ResolveReferences()
        {
            if (motor == null)
                motor = GetComponent<CharacterMotor2D>();
            if (animator == null)
                animator = GetComponentInChildren<Animator>(true);
        }

        private void CacheWalkingParameter()
        {
            hasWalkingParameter = false;
            // The hash is computed before the early returns, so it always matches the current name
            // even when the parameter is not confirmed.
            walkingParameterHash = Animator.StringToHash(walkingParameter ?? string.Empty);
            if (animator == null || animator.runtimeAnimatorController == null || string.IsNullOrWhiteSpace(walkingParameter))
                return;

            // In edit mode the controller's parameters are not read, and the parameter is simply
            // taken as present.
            if (!Application.isPlaying)
            {
                hasWalkingParameter = true;
                return;
            }

            // Parameters are only read from an initialized Animator. Returning here leaves
            // hasWalkingParameter false, so Refresh tries again on a later frame.
            if (!animator.isInitialized)
                return;

            AnimatorControllerParameter[] parameters = animator.parameters;
            for (int i = 0; i < parameters.Length; i++)
            {
                AnimatorControllerParameter parameter = parameters[i];
                // A parameter only counts when both its name hash matches and its type is Bool. A
                // float or trigger with the same name is not accepted.
                if (parameter.nameHash == walkingParameterHash && parameter.type == AnimatorControllerParameterType.Bool)
                {
                    hasWalkingParameter = true;
                    break;
                }
            }
        }
    }
}
