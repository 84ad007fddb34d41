using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Scripting;

namespace Brimenix.AutoSpriteRig
{
    /// <summary>
    /// The rig-generation pose a build targets. The editor pipeline resolves an
    /// <see cref="Auto"/> request to a concrete pose from the source art; runtime
    /// code only ever sees the resolved value.
    /// </summary>
    public enum RigPosePreset
    {
        Auto,
        TPose,
        APose,
        Relaxed,
    }

    /// <summary>
    /// Runtime metadata and animation control for a generated skinned-sprite rig.
    /// The editor pipeline fills the serialized references; this component exposes a
    /// small locomotion/attack API that a character controller can drive.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("2D/Auto Sprite Rig")]
    public sealed class AutoSpriteRig : MonoBehaviour
    {
        [Header("Generated Source")]
        [SerializeField] private Sprite sourceSprite;
        [SerializeField] private RigPosePreset requestedPose = RigPosePreset.Auto;
        [SerializeField] private RigPosePreset resolvedPose = RigPosePreset.APose;

        [Header("Generated Rig")]
        [SerializeField] private SkinnedMeshRenderer skinnedRenderer;
        [SerializeField] private Animator animator;
        [SerializeField] private Transform[] bones = Array.Empty<Transform>();

        [Header("Runtime Control")]
        [SerializeField] private string movingParameter = "Moving";
        [SerializeField] private string attackParameter = "Attack";
        [SerializeField, Min(0f)] private float movingThreshold = 0.05f;

        [Header("Attack Events")]
        [SerializeField] private UnityEvent attackImpact = new UnityEvent();

        /// <summary>
        /// Zero until Awake or OnValidate caches them, so SetMoving or TriggerAttack called earlier
        /// targets hash 0.
        /// </summary>
        private int movingParameterHash;
        private int attackParameterHash;

        public event Action AttackImpactTriggered;

        public Sprite SourceSprite => sourceSprite;
        public RigPosePreset RequestedPose => requestedPose;
        public RigPosePreset ResolvedPose => resolvedPose;
        public SkinnedMeshRenderer SkinnedRenderer => skinnedRenderer;
        public Animator Animator => animator;
        public Transform[] Bones => bones;
        public float MovingThreshold => movingThreshold;
        public UnityEvent AttackImpact => attackImpact;

        private void Awake()
        {
            CacheParameterHash();
        }

        private void OnValidate()
        {
            // Min only constrains the inspector field, and this clamps values that arrive any
            // other way. At 0 every speed, including 0, counts as moving.
            movingThreshold = Mathf.Max(0f, movingThreshold);
            CacheParameterHash();
        }

        /// <summary>
        /// Toggles the locomotion state. When the animator has no matching
        /// parameter the call is silently ignored, so the rig remains usable as
        /// a plain generated mesh.
        /// </summary>
        public void SetMoving(bool moving)
        {
            if (animator != null && !string.IsNullOrEmpty(movingParameter))
            {
                animator.SetBool(movingParameterHash, moving);
            }
        }

        /// <summary>
        /// Moving is true when the horizontal speed meets the threshold. The sign
        /// is ignored: a character flips by mirroring its root, not by reversing
        /// the clip, so walking left must trigger exactly like walking right.
        /// </summary>
        public void SetSpeed(float speed)
        {
            // With threshold 0.05, speeds of 0.05 and -0.05 set Moving true, while 0.049 sets it
            // false.
            SetMoving(Mathf.Abs(speed) >= movingThreshold);
        }

        public void TriggerAttack()
        {
            if (animator == null || string.IsNullOrEmpty(attackParameter))
            {
                return;
            }
            // A trigger is a flag, not a queue. Repeated calls before the animator consumes it
            // leave a single pending attack.
            animator.ResetTrigger(attackParameterHash);
            animator.SetTrigger(attackParameterHash);
        }

        /// <summary>
        /// Animation-event receiver. Add an event named NotifyAttackImpact at the
        /// frame where the attack should land damage; it raises both the
        /// serialized <see cref="AttackImpact"/> event and the managed
        /// <see cref="AttackImpactTriggered"/> event.
        /// </summary>
        [Preserve]
        public void NotifyAttackImpact()
        {
            // Inspector listeners always run before code subscribers to AttackImpactTriggered.
            attackImpact?.Invoke();
            AttackImpactTriggered?.Invoke();
        }

        public Transform FindBone(string boneName)
        {
            if (bones == null)
            {
                return null;
            }
            for (int i = 0; i < bones.Length; i++)
            {
                // Match is exact and case-sensitive. Null slots are skipped, and when names are
                // duplicated the first in array order is returned.
                if (bones[i] != null && bones[i].name == boneName)
                {
                    return bones[i];
                }
            }
            return null;
        }

        private void CacheParameterHash()
        {
            // Null names hash as empty strings. The IsNullOrEmpty guards keep those hashes from
            // reaching the animator.
            movingParameterHash = Animator.StringToHash(movingParameter ?? string.Empty);
            attackParameterHash = Animator.StringToHash(attackParameter ?? string.Empty);
        }
    }
}
