/*
 * Each frame, turns one movement signal into a speed and passes it to the sibling rig's SetSpeed,
 * which flips the moving flag against its threshold. The signal comes from a manual flag, the
 * rigidbody's velocity magnitude, or position change per second. Awake and OnEnable reset the
 * stored position so movement while disabled is not counted as one large step.
 */
using UnityEngine;

namespace Brimenix.AutoSpriteRig
{
    /// <summary>
    /// Reference bridge that drives an <see cref="AutoSpriteRig"/> from common
    /// movement signals without hard-coding any particular controller API.
    /// Add it next to the rig and pick a <see cref="MotionSource"/>.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(AutoSpriteRig))]
    [AddComponentMenu("2D/Auto Sprite Motion Driver")]
    public sealed class AutoSpriteMotionDriver : MonoBehaviour
    {
        public enum MotionSource
        {
            Manual,
            TransformDelta,
            Rigidbody2D,
        }

        [SerializeField] private MotionSource source = MotionSource.TransformDelta;
        [SerializeField] private Rigidbody2D body;
        [SerializeField] private bool manualMoving;
        [SerializeField, Min(0f)] private float speedScale = 1f;

        private AutoSpriteRig rig;
        private Vector3 previousPosition;

        public bool ManualMoving
        {
            get => manualMoving;
            set => manualMoving = value;
        }

        private void Awake()
        {
            rig = GetComponent<AutoSpriteRig>();
            if (body == null)
            {
                body = GetComponent<Rigidbody2D>();
            }
            previousPosition = transform.position;
        }

        private void OnEnable()
        {
            previousPosition = transform.position;
        }

        private void Update()
        {
            if (rig == null)
            {
                return;
            }

            float speed = 0f;
            switch (source)
            {
                case MotionSource.Manual:
                    // Taking the larger of the threshold and 1 puts the speed at or above the
                    // threshold before scaling; for example, a threshold of 0.05 gives 1.
                    speed = manualMoving ? Mathf.Max(rig.MovingThreshold, 1f) : 0f;
                    break;
                case MotionSource.Rigidbody2D:
                    speed = body != null ? body.velocity.magnitude : 0f;
                    break;
                default:
                {
                    Vector3 delta = transform.position - previousPosition;
                    // A zero frame time yields 0 instead of dividing by it; for example, moving
                    // 0.1 units in 0.02 seconds gives a speed of 5.
                    speed = Time.deltaTime > 0f ? delta.magnitude / Time.deltaTime : 0f;
                    previousPosition = transform.position;
                    break;
                }
            }

            // A speedScale of 0 reports a stopped rig whenever the threshold is above 0.
            rig.SetSpeed(speed * speedScale);
        }
    }
}
