/*
 * Ties this sprite's sorting order to a reference sprite by world Z. Every LateUpdate it compares
 * the two Z positions and sets its order to the reference's order plus a front, behind or
 * same-depth offset. The sorting order found when the component first wakes is kept and put back
 * on disable. Execution order 220 makes its LateUpdate run after default-order scripts, so it sees
 * the positions and reference orders they set that frame.
 */
using UnityEngine;

namespace Fenberio.Rendering
{
    [DefaultExecutionOrder(220)]
    [DisallowMultipleComponent]
    [RequireComponent(typeof(SpriteRenderer))]
    [AddComponentMenu("Fenberio/Rendering/Relative Sprite Z Sorting")]
    public sealed class RelativeSpriteZSorting : MonoBehaviour
    {
        [Header("引用")]
        [SerializeField]
        [Tooltip("作为前后关系基准的 SpriteRenderer，例如角色身体。")]
        private SpriteRenderer referenceRenderer;
        [Header("Z 轴排序")]
        [SerializeField]
        [Tooltip("定义世界 Z 的哪一侧应显示在基准 Sprite 前面。")]
        private RelativeZFrontDirection frontDirection = RelativeZFrontDirection.LargerZ;
        [SerializeField]
        [Tooltip("目标位于基准前方时，相对基准 Sorting Order 的偏移。")]
        private int frontOrderOffset = 1;
        [SerializeField]
        [Tooltip("目标位于基准后方时，相对基准 Sorting Order 的偏移。")]
        private int behindOrderOffset = -1;
        [SerializeField]
        [Min(0f)]
        [Tooltip("忽略小于该值的 Z 变化，防止排序在边界处反复跳动。")]
        private float depthEpsilon = 0.0001f;
        [SerializeField]
        [Tooltip("目标和基准 Z 基本相同时，相对基准 Sorting Order 的偏移。")]
        private int sameDepthOrderOffset;

        private SpriteRenderer targetRenderer;
        /// <summary>
        /// Captured once per component lifetime; later re-enables keep the first value even though
        /// ApplySorting has since changed the order.
        /// </summary>
        private int authoredSortingOrder;
        private bool hasCapturedSortingOrder;

        public SpriteRenderer ReferenceRenderer => referenceRenderer;
        public RelativeZFrontDirection FrontDirection => frontDirection;

        private void Awake()
        {
            ResolveTargetRenderer();
            CaptureSortingOrder();
        }

        private void OnEnable()
        {
            ResolveTargetRenderer();
            CaptureSortingOrder();
            ApplySorting();
        }

        private void LateUpdate()
        {
            ApplySorting();
        }

        private void OnDisable()
        {
            if (targetRenderer != null && hasCapturedSortingOrder)
            {
                targetRenderer.sortingOrder = authoredSortingOrder;
            }
        }

        public void Configure(
            SpriteRenderer reference,
            RelativeZFrontDirection direction = RelativeZFrontDirection.LargerZ,
            int frontOffset = 1,
            int behindOffset = -1,
            int sameDepthOffset = 0)
        {
            referenceRenderer = reference;
            frontDirection = direction;
            frontOrderOffset = frontOffset;
            behindOrderOffset = behindOffset;
            sameDepthOrderOffset = sameDepthOffset;
            ApplySorting();
        }

        public void ApplySorting()
        {
            ResolveTargetRenderer();
            // A sprite used as its own reference would add an offset to its own order every frame
            // and drift without bound.
            if (targetRenderer == null || referenceRenderer == null || targetRenderer == referenceRenderer)
            {
                return;
            }

            // Example: target z 0.5 and reference z 0.2 give deltaZ 0.3. Under LargerZ the target
            // is in front, so reference order 10 becomes 11; under SmallerZ it is behind and
            // becomes 9.
            var deltaZ = targetRenderer.transform.position.z - referenceRenderer.transform.position.z;
            var relativeOrder = ResolveRelativeOrder(deltaZ);
            targetRenderer.sortingOrder = referenceRenderer.sortingOrder + relativeOrder;
        }

        private int ResolveRelativeOrder(float deltaZ)
        {
            // The comparison is inclusive, so a difference exactly equal to depthEpsilon counts as
            // the same depth. The default offset 0 gives the two sprites equal order.
            if (Mathf.Abs(deltaZ) <= depthEpsilon)
            {
                return sameDepthOrderOffset;
            }

            var targetIsFront = frontDirection == RelativeZFrontDirection.LargerZ
                ? deltaZ > 0f
                : deltaZ < 0f;
            return targetIsFront ? frontOrderOffset : behindOrderOffset;
        }

        private void ResolveTargetRenderer()
        {
            if (targetRenderer == null)
            {
                targetRenderer = GetComponent<SpriteRenderer>();
            }
        }

        private void CaptureSortingOrder()
        {
            // The one-time flag keeps OnEnable from recapturing an order that ApplySorting already
            // overwrote.
            if (hasCapturedSortingOrder || targetRenderer == null)
            {
                return;
            }

            authoredSortingOrder = targetRenderer.sortingOrder;
            hasCapturedSortingOrder = true;
        }
    }
}
