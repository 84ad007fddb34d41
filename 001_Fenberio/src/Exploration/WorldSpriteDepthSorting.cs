/*
 * Makes the attached camera sort transparent objects by distance along a chosen world axis, in
 * edit mode as well, reapplying on enable, inspector edits and SetSortingAxis.
 */
using UnityEngine;

namespace Fenberio.Exploration
{
    /// <summary>
    /// 让相机按指定的世界轴排序透明物体。
    /// </summary>
    [ExecuteAlways]
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Camera))]
    [AddComponentMenu("Fenberio/Exploration/World Sprite Depth Sorting")]
    public sealed class WorldSpriteDepthSorting : MonoBehaviour
    {
        [SerializeField]
        private Vector3 sortingAxis = Vector3.forward;

        public Vector3 SortingAxis => sortingAxis;

        private void OnEnable()
        {
            Apply();
        }

        private void OnValidate()
        {
            if (isActiveAndEnabled)
            {
                Apply();
            }
        }

        /// <summary>
        /// Outside an active, enabled component the axis is only stored, and OnEnable applies it
        /// later.
        /// </summary>
        public void SetSortingAxis(Vector3 worldAxis)
        {
            sortingAxis = worldAxis;
            if (isActiveAndEnabled)
            {
                Apply();
            }
        }

        private void Apply()
        {
            Camera sortingCamera = GetComponent<Camera>();
            if (sortingCamera == null)
            {
                return;
            }

            // A near-zero axis is replaced by forward and stored back; the camera gets the
            // normalized axis, so (0, 0, 2) is applied as (0, 0, 1).
            if (sortingAxis.sqrMagnitude < 0.0001f)
            {
                sortingAxis = Vector3.forward;
            }

            sortingCamera.transparencySortMode = TransparencySortMode.CustomAxis;
            sortingCamera.transparencySortAxis = sortingAxis.normalized;
        }
    }
}
