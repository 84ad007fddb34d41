/*
 * Finds or builds a set of three probability rings (head, body and root) under a hybridization
 * panel and passes each ring the left parent's chance. Ensure reuses a view already among the
 * panel's children, including inactive ones. If there is none, it creates a full-stretch
 * "ProbabilityRings" child with its own Canvas. It then puts that canvas on the parent canvas's
 * sorting layer and binds the left and right column detail views. Each ring is resolved from its
 * serialized reference, then from a child with the expected name, and otherwise created. When
 * followTermMidpoints is on, Bind and every LateUpdate move each ring to the midpoint between the
 * matching left and right term views.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Fenberio.UI
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/UI/Plant Hybrid Probability Ring Set")]
    public sealed class PlantHybridProbabilityRingSetView : MonoBehaviour
    {
        /// <summary>
        /// Square size given to each ring's sizeDelta, but only for rings that were not already
        /// serialized references, so prefab-sized rings keep their own size; for example, 42 gives
        /// a 42 by 42 ring.
        /// </summary>
        [SerializeField]
        [Min(16f)]
        private float ringDiameter = 42f;

        /// <summary>
        /// When false, neither Bind nor LateUpdate moves the rings.
        /// </summary>
        [SerializeField]
        [Tooltip("开启时才会在运行时跟随左右词条中点。默认关闭，保留 Prefab 中手动配置的三个圆环位置。")]
        private bool followTermMidpoints;

        [SerializeField]
        private PlantHybridProbabilityRingView headRing;

        [SerializeField]
        private PlantHybridProbabilityRingView bodyRing;

        [SerializeField]
        private PlantHybridProbabilityRingView rootRing;

        /// <summary>
        /// Set only through Bind; RefreshPositions does nothing while either side is null.
        /// </summary>
        private PlantHybridColumnDetailsView leftDetails;
        private PlantHybridColumnDetailsView rightDetails;

        public PlantHybridProbabilityRingView HeadRing => headRing;
        public PlantHybridProbabilityRingView BodyRing => bodyRing;
        public PlantHybridProbabilityRingView RootRing => rootRing;

        /// <summary>
        /// Returns null only for a null panel; otherwise returns a bound view. An existing view is
        /// reused, so repeated calls do not stack extra containers.
        /// </summary>
        public static PlantHybridProbabilityRingSetView Ensure(
            PlantHybridizationPanel panel,
            PlantHybridColumnDetailsView left,
            PlantHybridColumnDetailsView right)
        {
            if (panel == null)
            {
                return null;
            }

            PlantHybridProbabilityRingSetView view =
                panel.GetComponentInChildren<PlantHybridProbabilityRingSetView>(true);

            // Only a newly built container gets the stretch layout reapplied in EnsurePanelCanvas;
            // a view placed in the prefab keeps its rect.
            bool createdFallback = view == null;
            if (createdFallback)
            {
                GameObject containerObject =
                    new GameObject(
                        "ProbabilityRings",
                        typeof(RectTransform),
                        typeof(Canvas),
                        typeof(PlantHybridProbabilityRingSetView));
                RectTransform containerRect = containerObject.GetComponent<RectTransform>();
                // With worldPositionStays false the rect keeps its local values. Anchors at 0..1
                // with zero offsets stretch it over the whole panel, and moving it to the last
                // sibling draws it after the panel's other children.
                containerRect.SetParent(panel.transform, false);
                containerRect.anchorMin = Vector2.zero;
                containerRect.anchorMax = Vector2.one;
                containerRect.offsetMin = Vector2.zero;
                containerRect.offsetMax = Vector2.zero;
                containerRect.SetAsLastSibling();

                view = containerObject.GetComponent<PlantHybridProbabilityRingSetView>();
            }

            EnsurePanelCanvas(view, panel, createdFallback);

            view.Bind(left, right);
            return view;
        }

        /// <summary>
        /// Adds a Canvas if the view lacks one. With overrideSorting off, the nested canvas follows
        /// the parent's draw order, and its sorting layer is copied from the nearest parent canvas
        /// when there is one.
        /// </summary>
        private static void EnsurePanelCanvas(
            PlantHybridProbabilityRingSetView view,
            PlantHybridizationPanel panel,
            bool configureFallbackLayout)
        {
            if (view == null || panel == null)
            {
                return;
            }

            RectTransform rect = view.transform as RectTransform;
            if (configureFallbackLayout && rect != null)
            {
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = Vector2.zero;
                rect.offsetMax = Vector2.zero;
                rect.SetAsLastSibling();
            }

            Canvas ringCanvas = view.GetComponent<Canvas>();
            if (ringCanvas == null)
            {
                ringCanvas = view.gameObject.AddComponent<Canvas>();
            }

            Canvas parentCanvas = panel.GetComponentInParent<Canvas>();
            ringCanvas.overrideSorting = false;
            ringCanvas.sortingOrder = 0;
            if (parentCanvas != null)
            {
                ringCanvas.sortingLayerID = parentCanvas.sortingLayerID;
            }
        }

        /// <summary>
        /// Resolving the rings here means prefab references or named children are ready before the
        /// first SetProbabilities call.
        /// </summary>
        private void Awake()
        {
            EnsureRings();
        }

        private void LateUpdate()
        {
            if (followTermMidpoints)
            {
                RefreshPositions();
            }
        }

        public void Bind(PlantHybridColumnDetailsView left, PlantHybridColumnDetailsView right)
        {
            leftDetails = left;
            rightDetails = right;
            EnsureRings();
            if (followTermMidpoints)
            {
                RefreshPositions();
            }
        }

        /// <summary>
        /// Only the left chances are passed in; each ring shows the right share as 1 minus the left
        /// one. EnsureRings runs first, so this works even if Awake has not run yet, for example on
        /// an inactive object.
        /// </summary>
        public void SetProbabilities(
            float leftHeadChance,
            float leftBodyChance,
            float leftRootChance)
        {
            EnsureRings();
            headRing.SetLeftChance(leftHeadChance);
            bodyRing.SetLeftChance(leftBodyChance);
            rootRing.SetLeftChance(leftRootChance);
        }

        private void EnsureRings()
        {
            headRing = EnsureRing(headRing, "HeadProbabilityRing");
            bodyRing = EnsureRing(bodyRing, "BodyProbabilityRing");
            rootRing = EnsureRing(rootRing, "RootProbabilityRing");
        }

        /// <summary>
        /// Lookup order is the serialized reference, then a direct child named childName, then a
        /// newly created child.
        /// </summary>
        private PlantHybridProbabilityRingView EnsureRing(
            PlantHybridProbabilityRingView ring,
            string childName)
        {
            bool needsLayoutDefault = ring == null;
            if (needsLayoutDefault)
            {
                Transform existing = transform.Find(childName);
                if (existing != null)
                {
                    ring = existing.GetComponent<PlantHybridProbabilityRingView>();
                }
            }

            if (ring == null)
            {
                GameObject ringObject =
                    new GameObject(
                        childName,
                        typeof(RectTransform),
                        typeof(PlantHybridProbabilityRingView));
                ringObject.transform.SetParent(transform, false);
                ring = ringObject.GetComponent<PlantHybridProbabilityRingView>();
            }

            // A ring that was not a serialized reference, whether found by name or created, gets
            // centered anchors and pivot and the ringDiameter size.
            if (needsLayoutDefault)
            {
                RectTransform ringRect = (RectTransform)ring.transform;
                ringRect.anchorMin = Vector2.one * 0.5f;
                ringRect.anchorMax = Vector2.one * 0.5f;
                ringRect.pivot = Vector2.one * 0.5f;
                ringRect.sizeDelta = Vector2.one * ringDiameter;
            }
            // Re-enables the ring even if it was disabled in the prefab.
            ring.gameObject.SetActive(true);
            return ring;
        }

        private void RefreshPositions()
        {
            if (leftDetails == null || rightDetails == null)
            {
                return;
            }

            PositionBetween(headRing, leftDetails.HeadTerm, rightDetails.HeadTerm);
            PositionBetween(bodyRing, leftDetails.BodyTerm, rightDetails.BodyTerm);
            PositionBetween(rootRing, leftDetails.RootTerm, rightDetails.RootTerm);
        }

        private void PositionBetween(
            PlantHybridProbabilityRingView ring,
            PlantPartTermView leftTerm,
            PlantPartTermView rightTerm)
        {
            if (
                ring == null
                || leftTerm == null
                || rightTerm == null
            )
            {
                return;
            }

            RectTransform leftRect = leftTerm.transform as RectTransform;
            RectTransform rightRect = rightTerm.transform as RectTransform;
            RectTransform ringRect = ring.transform as RectTransform;
            if (leftRect == null || rightRect == null || ringRect == null)
            {
                return;
            }

            // Averages the world-space centers of the two term rects and converts the result into
            // this container's local space. For example, left (100,50) and right (300,70) give
            // (200,60). z is zeroed so the ring stays on the canvas plane.
            Vector3 midpoint =
                (
                    leftRect.TransformPoint(leftRect.rect.center)
                    + rightRect.TransformPoint(rightRect.rect.center)
                ) * 0.5f;
            Vector3 localPosition = transform.InverseTransformPoint(midpoint);
            localPosition.z = 0f;
            ringRect.localPosition = localPosition;
        }
    }
}
