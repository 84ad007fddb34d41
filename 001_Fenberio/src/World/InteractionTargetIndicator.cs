/*
 * Shows a marker under the current interaction target. ShowAt moves the visual root to the given
 * world position, adds the marker's authored offset from this transform and a small upward lift,
 * then activates it. SetVisible(false) puts the marker back at its authored spot and deactivates
 * it. The visual root comes from the inspector, from Configure, or from a child named
 * SelectionRing. Its colliders are disabled, and its authored offset is captured once per root
 * before the marker is ever moved.
 */
using UnityEngine;

namespace Fenberio.World
{
    /// <summary>
    /// 可交互物体共用的脚下目标指示容器。指示物只负责显示；鼠标点穿和交互判定不依赖它。
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/World/Interaction Target Indicator")]
    public sealed class InteractionTargetIndicator : MonoBehaviour
    {
        [SerializeField, Tooltip("交互物脚下的目标指示 Mesh 根节点；Prefab 中默认隐藏。")]
        private GameObject visualRoot;

        [SerializeField, Min(0f), Tooltip("目标指示器在地表上方的额外高度，避免与 Terrain 深度重合。")]
        private float surfaceOffset = 0.06f;

        /// <summary>
        /// Records which transform the offset was taken from, so a marker that has been moved is
        /// not measured again, while a new root triggers a fresh capture.
        /// </summary>
        private Transform authoredOffsetSource;
        /// <summary>
        /// The marker's position in this transform's local space, as it was placed in the prefab.
        /// </summary>
        private Vector3 authoredRootLocalOffset;

        public GameObject VisualRoot => visualRoot;
        public bool IsVisible => visualRoot != null && visualRoot.activeSelf;

        private void Awake()
        {
            ResolveReferences();
            // Starts hidden regardless of the active state the prefab saved for the marker.
            SetVisible(false);
        }

        private void OnEnable()
        {
            ResolveReferences();
            SetVisible(false);
        }

        private void OnDisable()
        {
            SetVisible(false);
        }

        public void Configure(GameObject targetVisualRoot)
        {
            visualRoot = targetVisualRoot;
            DisableVisualColliders();
            CaptureAuthoredOffset();
            SetVisible(false);
        }

        public void ShowAt(Vector3 interactionWorldPosition)
        {
            ResolveReferences();
            if (visualRoot == null)
            {
                return;
            }

            // Captures before moving the marker, so the first ShowAt still records the authored
            // position.
            CaptureAuthoredOffset();
            // Example: with an identity transform, a local offset of (0,0,0.5), a target of
            // (2,0,3) and a surfaceOffset of 0.06, the result is (2,0.06,3.5).
            visualRoot.transform.position =
                interactionWorldPosition +
                transform.TransformVector(authoredRootLocalOffset) +
                Vector3.up * Mathf.Max(0f, surfaceOffset);
            SetVisible(true);
        }

        public void SetVisible(bool visible)
        {
            // The marker never shows while this component is disabled or inactive, even when asked
            // to.
            bool shouldShow = visible && isActiveAndEnabled;
            if (shouldShow)
            {
                DisableVisualColliders();
            }

            // The position is reset only when the offset was captured from this same root, so a
            // root without a captured offset is not moved.
            if (!shouldShow && visualRoot != null && authoredOffsetSource == visualRoot.transform)
            {
                visualRoot.transform.position = transform.TransformPoint(authoredRootLocalOffset);
            }

            // Comparing activeSelf first skips redundant SetActive calls.
            if (visualRoot != null && visualRoot.activeSelf != shouldShow)
            {
                visualRoot.SetActive(shouldShow);
            }
        }

        private void OnValidate()
        {
            surfaceOffset = Mathf.Max(0f, surfaceOffset);
            ResolveReferences();
            // Outside play mode the marker is kept hidden in the saved prefab or scene.
            if (!Application.isPlaying && visualRoot != null && visualRoot.activeSelf)
            {
                visualRoot.SetActive(false);
            }
        }

        private void ResolveReferences()
        {
            if (visualRoot == null)
            {
                // Looks for the child under two capitalizations of the name.
                Transform child = transform.Find("SelectionRing");
                if (child == null)
                {
                    child = transform.Find("Selectionring");
                }

                if (child != null)
                {
                    visualRoot = child.gameObject;
                }
            }

            DisableVisualColliders();
            CaptureAuthoredOffset();
        }

        private void DisableVisualColliders()
        {
            // Skips the case where the marker is this object itself, so this object's own
            // colliders stay enabled.
            if (visualRoot == null || visualRoot == gameObject)
            {
                return;
            }

            // Includes inactive children, so colliders on hidden parts are disabled as well.
            Collider[] colliders = visualRoot.GetComponentsInChildren<Collider>(true);
            for (int index = 0; index < colliders.Length; index++)
            {
                if (colliders[index] != null)
                {
                    colliders[index].enabled = false;
                }
            }

            Collider2D[] colliders2D = visualRoot.GetComponentsInChildren<Collider2D>(true);
            for (int index = 0; index < colliders2D.Length; index++)
            {
                if (colliders2D[index] != null)
                {
                    colliders2D[index].enabled = false;
                }
            }
        }

        /// <summary>
        /// Only the first call for a given root measures the offset; later calls return early, so
        /// positions set by ShowAt never overwrite it.
        /// </summary>
        private void CaptureAuthoredOffset()
        {
            // Preserve each authored marker's footprint offset.
            if (visualRoot == null || authoredOffsetSource == visualRoot.transform)
            {
                return;
            }

            authoredRootLocalOffset = transform.InverseTransformPoint(visualRoot.transform.position);
            authoredOffsetSource = visualRoot.transform;
        }
    }
}
