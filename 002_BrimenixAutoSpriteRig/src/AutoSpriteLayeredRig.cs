using UnityEngine;

namespace Brimenix.AutoSpriteRig
{
    /// <summary>
    /// Runtime API for a two-arm layered sprite rig: one explicit
    /// <see cref="SpriteRenderer"/> set per body layer, each bound to a bone in a
    /// humanoid-style hierarchy, plus shoulder/elbow/hand anchor transforms. Every
    /// rendering layer is a genuine reference and can be retinted or toggled
    /// independently (e.g. corrupt only the arms while the torso stays intact).
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(AutoSpriteRig))]
    [AddComponentMenu("2D/Auto Sprite Layered Rig")]
    public sealed class AutoSpriteLayeredRig : MonoBehaviour
    {
        /// <summary>
        /// Required by IsComplete. The torso underlay below is optional, and no flag checks it.
        /// </summary>
        [SerializeField] private SpriteRenderer bodyRenderer;
        [SerializeField] private SpriteRenderer torsoUnderlayRenderer;
        [SerializeField] private SpriteRenderer leftArmRenderer;
        [SerializeField] private SpriteRenderer rightArmRenderer;
        // Boss-era multi-bone molded-skin renderers. Optional so the
        // older standalone path keeps its small layer set.
        [SerializeField] private SkinnedMeshRenderer leftArmSkinnedRenderer;
        /// <summary>
        /// The skinned pair counts for HasMultiBoneArms only when both sides and both elbow and
        /// hand bones are assigned. One side alone still takes precedence over the static renderer
        /// in that side's arm visual.
        /// </summary>
        [SerializeField] private SkinnedMeshRenderer rightArmSkinnedRenderer;
        // Segmented-art renderers. Optional; when all are assigned the
        // segmented set is the authoritative arm representation and
        // the skinned/static arm renderers above are treated as absent.
        [SerializeField] private SpriteRenderer leftUpperArmRenderer;
        /// <summary>
        /// LeftArmVisual and RightArmVisual test only the upper-arm renderer. An assigned upper arm
        /// therefore takes precedence even when HasSegmentedArms is false because a forearm, hand
        /// or bone is missing.
        /// </summary>
        [SerializeField] private SpriteRenderer leftForearmRenderer;
        [SerializeField] private SpriteRenderer leftHandRenderer;
        [SerializeField] private SpriteRenderer rightUpperArmRenderer;
        [SerializeField] private SpriteRenderer rightForearmRenderer;
        [SerializeField] private SpriteRenderer rightHandRenderer;

        /// <summary>
        /// No flag checks the root bone. Elbows and hands are needed only by HasMultiBoneArms and
        /// HasSegmentedArms, not by IsComplete.
        /// </summary>
        [SerializeField] private Transform rootBone;
        [SerializeField] private Transform bodyBone;
        [SerializeField] private Transform leftShoulder;
        [SerializeField] private Transform leftElbow;
        [SerializeField] private Transform leftHand;
        [SerializeField] private Transform rightShoulder;
        [SerializeField] private Transform rightElbow;
        [SerializeField] private Transform rightHand;

        public SpriteRenderer BodyRenderer => bodyRenderer;
        public SpriteRenderer TorsoUnderlayRenderer => torsoUnderlayRenderer;
        public SpriteRenderer LeftArmRenderer => leftArmRenderer;
        public SpriteRenderer RightArmRenderer => rightArmRenderer;
        public SkinnedMeshRenderer LeftArmSkinnedRenderer => leftArmSkinnedRenderer;
        public SkinnedMeshRenderer RightArmSkinnedRenderer => rightArmSkinnedRenderer;
        public SpriteRenderer LeftUpperArmRenderer => leftUpperArmRenderer;
        public SpriteRenderer LeftForearmRenderer => leftForearmRenderer;
        public SpriteRenderer LeftHandRenderer => leftHandRenderer;
        public SpriteRenderer RightUpperArmRenderer => rightUpperArmRenderer;
        public SpriteRenderer RightForearmRenderer => rightForearmRenderer;
        public SpriteRenderer RightHandRenderer => rightHandRenderer;

        /// <summary>
        /// The visual that represents the left arm as a whole — segmented
        /// upper-arm renderer when the segmented set is assigned,
        /// otherwise whichever of the skinned/static renderers is
        /// present. FX that target "the arm" should read this
        /// rather than the skinned/static set directly.
        /// </summary>
        public Renderer LeftArmVisual
        {
            get
            {
                // Unity's overloaded null test also treats a destroyed renderer as absent, so a
                // destroyed upper arm falls through to the skinned or static renderer.
                if (leftUpperArmRenderer != null)
                {
                    return leftUpperArmRenderer;
                }
                // The cast gives both branches the common Renderer type. Skinned takes precedence
                // over static, and the result is null when neither is assigned, which makes
                // IsComplete false.
                return leftArmSkinnedRenderer != null ? (Renderer)leftArmSkinnedRenderer : leftArmRenderer;
            }
        }

        /// <summary>
        /// Mirror of <see cref="LeftArmVisual"/> for the right arm.
        /// </summary>
        public Renderer RightArmVisual
        {
            get
            {
                if (rightUpperArmRenderer != null)
                {
                    return rightUpperArmRenderer;
                }
                // Keep this precedence identical to the left side so both arm visuals come from
                // the same representation.
                return rightArmSkinnedRenderer != null ? (Renderer)rightArmSkinnedRenderer : rightArmRenderer;
            }
        }

        public Transform RootBone => rootBone;
        public Transform BodyBone => bodyBone;
        public Transform LeftShoulder => leftShoulder;
        public Transform LeftElbow => leftElbow;
        public Transform LeftHand => leftHand;
        public Transform RightShoulder => rightShoulder;
        public Transform RightElbow => rightElbow;
        public Transform RightHand => rightHand;

        /// <summary>
        /// True when every required reference is present. Callers that only
        /// want a visual tint may not need the bone references; they can test
        /// renderers individually instead.
        /// </summary>
        public bool IsComplete =>
            bodyRenderer != null &&
            LeftArmVisual != null &&
            RightArmVisual != null &&
            bodyBone != null &&
            leftShoulder != null &&
            rightShoulder != null;

        /// <summary>
        /// True when the rig was generated for the boss-era multi-bone
        /// molded-skin path (two-bone arms reaching down the screen,
        /// per-vertex weighted SkinnedMeshRenderers). Callers can key
        /// off this to decide whether to skip purely-2D FX like the
        /// shoulder dual/no-arms proxy, which does not follow a
        /// dropped arm the way the skinned mesh does.
        /// </summary>
        public bool HasMultiBoneArms =>
            leftArmSkinnedRenderer != null &&
            rightArmSkinnedRenderer != null &&
            leftElbow != null &&
            leftHand != null &&
            rightElbow != null &&
            rightHand != null;

        /// <summary>
        /// True when the generator has produced the segmented-art
        /// arm set (upper-arm / forearm / hand renderers under their
        /// own elbow and hand pivots). When true, the segmented set
        /// is authoritative for the left/right arm visuals.
        /// </summary>
        public bool HasSegmentedArms =>
            leftUpperArmRenderer != null &&
            leftForearmRenderer != null &&
            leftHandRenderer != null &&
            rightUpperArmRenderer != null &&
            rightForearmRenderer != null &&
            rightHandRenderer != null &&
            leftElbow != null &&
            leftHand != null &&
            rightElbow != null &&
            rightHand != null;
    }
}
