/*
 * Finds the world object under the mouse and writes a text report about it into the GM panel's
 * "Inspect" section under one fixed key. While the panel is open and the mouse is off it, Update
 * calls RefreshAtScreenPoint every frame, which runs FindTarget, stores the result and renders it
 * with BuildDebugText. FindTarget ranks 2D ray hits by provider priority and then by distance,
 * using ResolveInspectableRoot to map each collider to an object. OnEnable and OnDisable add and
 * remove the section, so it exists only while the component is enabled.
 */
using System.Text;
using Fenberio.Core;
using Fenberio.Exploration;
using UnityEngine;

namespace Fenberio.UI
{
    /// <summary>
    /// Reports the world object under the GM cursor in the GM panel's "Inspect" section.
    /// Objects with an IGMDebugInfoProvider describe themselves; the provider with the
    /// highest priority wins.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/GM/GM Cursor Target Inspector")]
    public sealed class GMCursorTargetInspector : MonoBehaviour
    {
        /// <summary>
        /// OnEnable, RefreshAtScreenPoint and OnDisable all use this one key, so OnDisable clears
        /// exactly the section the other two wrote.
        /// </summary>
        private const string SectionKey = "Cursor Target";
        [SerializeField] private Camera worldCamera;
        /// <summary>
        /// ~0 sets every bit, so by default all layers are hit.
        /// </summary>
        [SerializeField] private LayerMask raycastMask = ~0;
        [SerializeField, Min(1f)] private float raycastDistance = 500f;
        private GameObject currentTarget;
        private string currentText = "Target: <none>";

        public GameObject CurrentTarget => currentTarget;
        public string CurrentText => currentText;

        private void Awake()
        {
            if (worldCamera == null)
                worldCamera = Camera.main;
        }

        private void OnEnable()
        {
            GMPanel.SetSection("Inspect", SectionKey, currentText);
        }

        private void OnDisable()
        {
            GMPanel.ClearSection(SectionKey);
        }

        private void Update()
        {
            // While the mouse is over the panel, the last target and text stay as they were
            // instead of being replaced by whatever lies under the panel.
            if (!GMPanel.IsOpen || GMPanel.IsMouseOverPanel)
                return;
            RefreshAtScreenPoint(Input.mousePosition);
        }

        public void RefreshAtScreenPoint(Vector2 screenPoint)
        {
            // The fallback repeats the one in Awake, so a camera that was missing there is looked
            // up again before each query.
            if (worldCamera == null)
                worldCamera = Camera.main;

            GameObject target = FindTarget(screenPoint);
            currentTarget = target;
            currentText = BuildDebugText(target);
            GMPanel.SetSection("Inspect", SectionKey, currentText);
        }

        public GameObject FindTarget(Vector2 screenPoint)
        {
            if (worldCamera == null)
                return null;

            Ray ray = worldCamera.ScreenPointToRay(screenPoint);
            RaycastHit2D[] hits = Physics2D.GetRayIntersectionAll(ray, raycastDistance, raycastMask);
            GameObject best = null;
            // Starting at int.MinValue lets any resolved hit win the first comparison, even one
            // with a negative priority. For hits A (priority 0, distance 3), B (0, 2) and C (5,
            // 10), C wins because priority is compared before distance.
            int bestPriority = int.MinValue;
            float bestDistance = float.MaxValue;

            for (int i = 0; i < hits.Length; i++)
            {
                Collider2D col = hits[i].collider;
                if (col == null) continue;
                GameObject root = ResolveInspectableRoot(col, out int priority);
                if (root == null) continue;

                if (priority > bestPriority || (priority == bestPriority && hits[i].distance < bestDistance))
                {
                    best = root;
                    bestPriority = priority;
                    bestDistance = hits[i].distance;
                }
            }

            // On the billboard plane, also hit-test the renderer bounds of every debug
            // info provider on a layer in the raycast mask.
            if (MovementPlaneUtility.ActivePlane == ExplorationMovementPlane.WorldXY)
            {
                // Every active MonoBehaviour is scanned on each call. A provider competes only if
                // its layer is in the mask and the bounds of its first Renderer (on itself or a
                // child) meet the ray within raycastDistance. It then competes with the collider
                // hits under the same priority-then-distance rule.
                MonoBehaviour[] rendererProviders = Object.FindObjectsOfType<MonoBehaviour>();
                for (int i = 0; i < rendererProviders.Length; i++)
                {
                    IGMDebugInfoProvider provider = rendererProviders[i] as IGMDebugInfoProvider;
                    if (provider == null) continue;
                    // Layer 8 maps to bit 1 << 8 = 256, so an object on layer 8 is skipped unless
                    // the mask has that bit set.
                    if ((raycastMask.value & (1 << rendererProviders[i].gameObject.layer)) == 0) continue;
                    Renderer renderer = rendererProviders[i].GetComponentInChildren<Renderer>();
                    if (renderer == null) continue;
                    if (!renderer.bounds.IntersectRay(ray, out float distance)) continue;
                    if (distance > raycastDistance) continue;
                    int priority = provider.GMDebugPriority;
                    if (priority > bestPriority || (priority == bestPriority && distance < bestDistance))
                    {
                        best = rendererProviders[i].gameObject;
                        bestPriority = priority;
                        bestDistance = distance;
                    }
                }
            }

            return best;
        }

        public static GameObject ResolveInspectableRoot(Collider2D collider, out int priority)
        {
            priority = 0;
            if (collider == null)
                return null;

            // Includes inactive components on the collider's object and its ancestors. Because the
            // test below is >=, a later array entry wins a tie in priority.
            MonoBehaviour[] providers = collider.GetComponentsInParent<MonoBehaviour>(true);
            GameObject bestObject = null;
            int bestPriority = int.MinValue;
            for (int i = 0; i < providers.Length; i++)
            {
                if (!(providers[i] is IGMDebugInfoProvider provider)) continue;
                if (provider.GMDebugPriority >= bestPriority)
                {
                    bestPriority = provider.GMDebugPriority;
                    bestObject = providers[i].gameObject;
                }
            }
            if (bestObject != null)
            {
                priority = bestPriority;
                return bestObject;
            }

            // With no provider the priority is 0. A collider attached to a Rigidbody2D resolves to
            // the body's object, so several colliders of one body report one target.
            priority = 0;
            return collider.attachedRigidbody != null ? collider.attachedRigidbody.gameObject : collider.gameObject;
        }

        public static string BuildDebugText(GameObject target)
        {
            if (target == null)
                return "Target: <none>\nMove the cursor over a world object.";

            StringBuilder sb = new StringBuilder(512);
            IGMDebugInfoProvider primary = null;
            // Only components on the target itself are read, not those on its children or parents.
            MonoBehaviour[] behaviours = target.GetComponents<MonoBehaviour>();
            for (int i = 0; i < behaviours.Length; i++)
            {
                if (!(behaviours[i] is IGMDebugInfoProvider provider)) continue;
                // The strict > keeps the first provider on a tie, unlike the >= in
                // ResolveInspectableRoot.
                if (primary == null || provider.GMDebugPriority > primary.GMDebugPriority)
                    primary = provider;
            }
            sb.Append("Target: ").AppendLine(primary != null ? primary.GMDebugTitle : target.name);
            Vector3 position = target.transform.position;
            sb.Append("GameObject: ").AppendLine(target.name);
            sb.Append("Position: ").Append(position.x.ToString("F2")).Append(", ")
              .Append(position.y.ToString("F2")).Append(", ").AppendLine(position.z.ToString("F2"));
            sb.Append("Layer: ").Append(LayerMask.LayerToName(target.layer)).Append("  Tag: ").AppendLine(target.tag);

            bool wroteSpecific = false;
            // Every provider appends its own block, not only the primary one, and each block is
            // preceded by a blank line.
            for (int i = 0; i < behaviours.Length; i++)
            {
                if (!(behaviours[i] is IGMDebugInfoProvider provider)) continue;
                sb.AppendLine();
                provider.AppendGMDebugInfo(sb);
                wroteSpecific = true;
            }
            // An object without providers still shows which Collider2D type it has, or "none".
            if (!wroteSpecific)
            {
                Collider2D col = target.GetComponent<Collider2D>();
                sb.AppendLine().Append("Collider: ").AppendLine(col != null ? col.GetType().Name : "none");
            }

            // TrimEnd drops the newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }
    }
}
