/*
 * Reads stick or keyboard input each frame and feeds the motor a clamped move direction, converted
 * to the camera's frame when camera-relative movement is enabled. References are filled in from
 * the same object, the main camera and the scene's joystick when left empty. Any real player input
 * cancels automatic gathering, queued automatic actions or automatic watering mode. The motor's
 * input is cleared when the gameplay gate blocks movement or the component is disabled.
 */
using Fenberio.Gameplay;
using UnityEngine;

namespace Fenberio.Exploration
{
    /// <summary>
    /// The negative order runs this Update before scripts on the default order, so they see this
    /// frame's input.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Character/Character Movement Input")]
    public sealed class CharacterMovementInput : MonoBehaviour, ICharacterControl
    {
        [SerializeField] private CharacterMotor2D motor;
        [SerializeField] private bool cameraRelativeMovement;
        [SerializeField] private Camera movementCamera;
        /// <summary>
        /// Not serialized; found in Awake with FindObjectOfType, inactive objects included.
        /// </summary>
        private Joystick movementJoystick;
        private CharacterAutoGatherController autoGather;
        private CharacterAutoActionQueue autoActions;

        private Vector2 rawInput;
        public Vector2 RawInput => rawInput;

        private void Awake()
        {
            ResolveReferences();
            if (movementJoystick == null) movementJoystick = FindObjectOfType<Joystick>(true);
        }

        private void Update()
        {
            if (motor == null)
            {
                rawInput = Vector2.zero;
                return;
            }

            // The motor is also zeroed here, so a blocked character stops instead of keeping its
            // last input.
            if (!GameplayActionGate.Allows(GameplayAction.Movement))
            {
                rawInput = Vector2.zero;
                motor.SetMoveInput(Vector2.zero);
                return;
            }

            // The joystick wins whenever it is deflected; otherwise the raw keyboard axes are
            // used. Clamping keeps a diagonal key press of (1, 1), length about 1.414, at (0.707,
            // 0.707).
            rawInput = Vector2.ClampMagnitude(
                movementJoystick != null && movementJoystick.Direction.sqrMagnitude > 0.0001f
                    ? movementJoystick.Direction
                    : new Vector2(Input.GetAxisRaw("Horizontal"), Input.GetAxisRaw("Vertical")),
                1f);

            // A tiny threshold keeps stick noise from cancelling automation.
            if (rawInput.sqrMagnitude > 0.001f)
            {
                InterruptAutomaticControl();
            }

            // The horizontal raw component is passed alongside the converted direction, unaffected
            // by camera rotation.
            motor.SetMoveInput(ToWorldDirection(rawInput), rawInput.x);
        }

        private void OnDisable()
        {
            rawInput = Vector2.zero;
            motor?.SetMoveInput(Vector2.zero);
        }

        private void OnValidate() => ResolveReferences();

        public void Configure(CharacterMotor2D targetMotor, bool cameraRelative, Camera targetCamera)
        {
            motor = targetMotor;
            cameraRelativeMovement = cameraRelative;
            movementCamera = targetCamera;
            ResolveReferences();
        }

        /// <summary>
        /// Returns the input unchanged unless camera-relative movement is on and a camera is set.
        /// </summary>
        private Vector2 ToWorldDirection(Vector2 input)
        {
            if (!cameraRelativeMovement || movementCamera == null) return input;

            if (motor != null && motor.MovementPlane == ExplorationMovementPlane.WorldXZ)
            {
                // Camera axes are flattened onto the ground and renormalized, so a tilted camera
                // still gives full-speed movement. Pushing up then moves along the camera's
                // horizontal forward.
                Vector3 right = Vector3.ProjectOnPlane(movementCamera.transform.right, Vector3.up).normalized;
                Vector3 forward = Vector3.ProjectOnPlane(movementCamera.transform.forward, Vector3.up).normalized;
                Vector3 worldDirection = right * input.x + forward * input.y;
                return Vector2.ClampMagnitude(new Vector2(worldDirection.x, worldDirection.z), 1f);
            }

            // Other planes use only the camera's right and up X/Y components, which follows a
            // camera rolled around its view axis.
            Vector3 cameraRight = movementCamera.transform.right;
            Vector3 cameraUp = movementCamera.transform.up;
            Vector2 projectedRight = new Vector2(cameraRight.x, cameraRight.y).normalized;
            Vector2 projectedUp = new Vector2(cameraUp.x, cameraUp.y).normalized;
            return Vector2.ClampMagnitude(projectedRight * input.x + projectedUp * input.y, 1f);
        }

        private void ResolveReferences()
        {
            if (motor == null) motor = GetComponent<CharacterMotor2D>();
            if (movementCamera == null) movementCamera = Camera.main;
            if (autoGather is null) autoGather = GetComponent<CharacterAutoGatherController>();
            if (autoActions is null) autoActions = GetComponent<CharacterAutoActionQueue>();
        }

        /// <summary>
        /// Only one system is interrupted, in priority order: the gather controller, then the
        /// action queue, then the watering mode flag directly. Each is also cancelled while
        /// automatic watering is on, even if not active itself.
        /// </summary>
        private void InterruptAutomaticControl()
        {
            if (autoGather != null)
            {
                if (autoGather.IsActive || AutomaticWateringMode.IsAutomatic) autoGather.CancelForManualPlayerInput();
                return;
            }

            if (autoActions != null)
            {
                if (autoActions.IsActive || AutomaticWateringMode.IsAutomatic) autoActions.CancelForManualPlayerInput();
                return;
            }

            if (AutomaticWateringMode.IsAutomatic) AutomaticWateringMode.SetAutomatic(false);
        }
    }
}
