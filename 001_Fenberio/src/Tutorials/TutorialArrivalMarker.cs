/*
 * Draws and pulses a ring on the movement plane that marks a tutorial arrival area, and tests
 * whether a transform stands inside it. Show stores the plane, sets the radius, rebuilds the
 * LineRenderer circle and activates the visual root. Update then scales that root by a sine pulse
 * until Hide restores the base scale and deactivates it. Contains measures planar distance from
 * this object against Radius whether or not the ring is visible. Gizmos draw the same circle in
 * the editor.
 */
using Fenberio.Exploration;
using UnityEngine;

namespace Fenberio.Tutorials
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Tutorial/Tutorial Arrival Marker")]
    public sealed class TutorialArrivalMarker : MonoBehaviour
    {
        [SerializeField]
        private Transform visualRoot;

        [SerializeField]
        private LineRenderer rangeLine;

        /// <summary>
        /// Raised to at least 12 by OnValidate and again when the line is rebuilt.
        /// </summary>
        [SerializeField]
        private int segments = 64;

        [SerializeField]
        [Range(0f, 0.25f)]
        private float pulseAmount = 0.08f;

        [SerializeField]
        private float pulseSpeed = 2.5f;

        [SerializeField]
        private float radius = 0.85f;

        [SerializeField]
        private bool showGizmos = true;

        private ExplorationMovementPlane plane;
        /// <summary>
        /// Captured in Awake so the pulse multiplies the authored scale, and Show and Hide can
        /// restore it exactly.
        /// </summary>
        private Vector3 baseScale = Vector3.one;
        private bool visible;

        /// <summary>
        /// The 0.05 floor applies even if a smaller value was serialized before OnValidate ran.
        /// </summary>
        public float Radius => Mathf.Max(0.05f, radius);
        public bool IsVisible => visible;

        private void Awake()
        {
            // Without an explicit visual root, the line's own transform is pulsed and toggled.
            if (visualRoot == null && rangeLine != null)
            {
                visualRoot = rangeLine.transform;
            }

            if (visualRoot != null)
            {
                baseScale = visualRoot.localScale;
            }

            // The marker starts hidden until a step calls Show.
            Hide();
        }

        private void Update()
        {
            if (!visible || visualRoot == null || pulseAmount <= 0f)
            {
                return;
            }

            // With pulseAmount 0.08 the scale swings between 0.92 and 1.08 of base. Unscaled time
            // keeps the pulse running while the game is paused.
            float pulse = 1f + Mathf.Sin(Time.unscaledTime * pulseSpeed) * pulseAmount;
            visualRoot.localScale = baseScale * pulse;
        }

        public void Show(ExplorationMovementPlane movementPlane, float arrivalRadius)
        {
            plane = movementPlane;
            // Overwrites the serialized radius, so a caller passing this marker's own Radius keeps
            // it unchanged.
            radius = Mathf.Max(0.05f, arrivalRadius);
            RebuildLine();
            visible = true;
            if (visualRoot != null)
            {
                visualRoot.localScale = baseScale;
                visualRoot.gameObject.SetActive(true);
            }
        }

        public void Hide()
        {
            visible = false;
            if (visualRoot != null)
            {
                visualRoot.localScale = baseScale;
                visualRoot.gameObject.SetActive(false);
            }
        }

        public bool Contains(Transform target, ExplorationMovementPlane movementPlane)
        {
            // A null target is never inside. The plane argument is used rather than the one stored
            // by Show.
            return target != null && MovementPlaneUtility.Distance(target.position, transform.position, movementPlane) <= Radius;
        }

        private void RebuildLine()
        {
            if (rangeLine == null)
            {
                return;
            }

            // Points are evenly spaced and loop closes the ring; for example, 64 points are 2π/64
            // radians apart. Local space makes the ring follow this transform.
            int count = Mathf.Max(12, segments);
            rangeLine.loop = true;
            rangeLine.useWorldSpace = false;
            rangeLine.positionCount = count;
            for (int i = 0; i < count; i++)
            {
                float angle = (float)i / count * Mathf.PI * 2f;
                Vector2 localOffset = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * Radius;
                // Each planar offset is mapped into the axes of the plane stored by Show.
                rangeLine.SetPosition(i, MovementPlaneUtility.PlanarDirectionToWorld(localOffset, plane));
            }
        }

        private void OnValidate()
        {
            segments = Mathf.Max(12, segments);
            radius = Mathf.Max(0.05f, radius);
            if (visualRoot == null && rangeLine != null)
            {
                visualRoot = rangeLine.transform;
            }
        }

        private void OnDrawGizmos()
        {
            if (!showGizmos)
            {
                return;
            }

            DrawGizmos(selected: false);
        }

        private void OnDrawGizmosSelected()
        {
            DrawGizmos(selected: true);
        }

        private void DrawGizmos(bool selected)
        {
            // A selected marker still draws when showGizmos is off, because only the unselected
            // path is suppressed.
            if (!showGizmos && !selected)
            {
                return;
            }

            Color previous = Gizmos.color;
            Gizmos.color = selected
                ? new Color(1f, 0.75f, 0.15f, 1f)
                : new Color(1f, 0.75f, 0.15f, 0.55f);
            // Outside play mode the plane field has not been set by Show, so the editor's active
            // plane is used instead.
            MovementPlaneUtility.DrawWireCircle(
                transform.position,
                Radius,
                Application.isPlaying ? plane : MovementPlaneUtility.ActivePlane,
                segments);
            Gizmos.DrawLine(transform.position, transform.position + Vector3.up * 0.35f);
            Gizmos.color = previous;
        }
    }
}
