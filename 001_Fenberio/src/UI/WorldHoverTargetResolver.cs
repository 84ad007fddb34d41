/*
 * Picks the single world object under a screen point for hover and click. It casts the camera ray
 * against 2D and 3D colliders, and on the WorldXY plane also tests the renderer bounds of
 * registered interactables, plants, live enemies and obstacles. Each hit passes through Consider,
 * which maps it to a root with WorldHoverDetailsFormatter.TryResolveRoot and keeps the highest
 * priority, preferring the nearer hit on ties. The renderer target list is rebuilt from those
 * registries at most once per cache interval and pruned of destroyed or inactive roots in between.
 */
using System.Collections.Generic;
using Fenberio.Combat;
using Fenberio.Exploration;
using Fenberio.Farming;
using Fenberio.World;
using UnityEngine;

namespace Fenberio.UI
{
    /// <summary>
    /// Shared hit test for the movement-plane game surface.
    /// It resolves custom-collider geometry first, then gathers candidates that
    /// intentionally rely on art-sized renderer bounds to keep sprite interaction
    /// lightweight and forgiving for both click and hover intent.
    /// </summary>
    public sealed class WorldHoverTargetResolver
    {
        /// <summary>
        /// Clamped to at least 0.05 seconds in the constructor.
        /// </summary>
        private readonly float rendererCacheSeconds;
        private readonly List<GameObject> rendererTargets = new List<GameObject>();
        /// <summary>
        /// Several behaviours can resolve to the same root, so instance IDs keep each root in the
        /// list once per refresh.
        /// </summary>
        private readonly HashSet<int> rendererTargetIds = new HashSet<int>();
        private float nextRendererRefreshTime;

        public WorldHoverTargetResolver(float rendererCacheSeconds = 0.35f)
        {
            this.rendererCacheSeconds = Mathf.Max(0.05f, rendererCacheSeconds);
        }

        public bool TryResolve(Camera worldCamera, Vector2 screenPoint, LayerMask raycastMask, float raycastDistance, out GameObject target)
        {
            target = null;
            if (worldCamera == null)
            {
                return false;
            }

            Ray ray = worldCamera.ScreenPointToRay(screenPoint);
            // Starting at int.MinValue lets the first resolvable hit always win.
            int bestPriority = int.MinValue;
            float bestDistance = float.MaxValue;

            RaycastHit2D[] hits2D = Physics2D.GetRayIntersectionAll(ray, raycastDistance, raycastMask);
            for (int i = 0; i < hits2D.Length; i++)
            {
                Collider2D collider = hits2D[i].collider;
                if (collider != null)
                {
                    Consider(collider.gameObject, hits2D[i].distance, ref target, ref bestPriority, ref bestDistance);
                }
            }

            // Trigger colliders are included, so hover also finds trigger-only interactables.
            RaycastHit[] hits3D = Physics.RaycastAll(ray, raycastDistance, raycastMask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < hits3D.Length; i++)
            {
                Collider collider = hits3D[i].collider;
                if (collider != null)
                {
                    Consider(collider.gameObject, hits3D[i].distance, ref target, ref bestPriority, ref bestDistance);
                }
            }

            // 侧视和俯视地图维度不同。俯视层只保留碰撞体判定，避免透明建筑的
            // 渲染器边界盒被当成可点击目标，进而抢走实体点击和可见高亮。
            if (MovementPlaneUtility.ActivePlane == ExplorationMovementPlane.WorldXY)
            {
                ConsiderRendererBounds(ray, raycastMask, raycastDistance, ref target, ref bestPriority, ref bestDistance);
            }

            return target != null;
        }

        private static void Consider(GameObject source, float distance, ref GameObject best, ref int bestPriority, ref float bestDistance)
        {
            if (!WorldHoverDetailsFormatter.TryResolveRoot(source, out GameObject root, out int priority))
            {
                return;
            }

            // A lower priority is rejected, and an equal priority must be strictly closer. For
            // example, with a best of priority 2 at 5 units, a priority-2 hit at 5 units is
            // ignored, while a priority-3 hit at 9 units replaces it.
            if (priority < bestPriority || (priority == bestPriority && distance >= bestDistance))
            {
                return;
            }

            best = root;
            bestPriority = priority;
            bestDistance = distance;
        }

        private void ConsiderRendererBounds(Ray ray, LayerMask raycastMask, float raycastDistance, ref GameObject best, ref int bestPriority, ref float bestDistance)
        {
            RefreshRendererTargetsIfNeeded();
            // Iterating backwards lets RemoveAt drop stale roots without skipping the next entry.
            for (int i = rendererTargets.Count - 1; i >= 0; i--)
            {
                GameObject target = rendererTargets[i];
                if (target == null || !target.activeInHierarchy)
                {
                    rendererTargets.RemoveAt(i);
                    continue;
                }

                // Only active child renderers count, matching the activeInHierarchy check on the
                // root.
                Renderer[] renderers = target.GetComponentsInChildren<Renderer>(false);
                float nearestRenderer = float.MaxValue;
                for (int rendererIndex = 0; rendererIndex < renderers.Length; rendererIndex++)
                {
                    Renderer renderer = renderers[rendererIndex];
                    // Line, trail and particle renderers are skipped, and so are layers outside
                    // the mask. For example, layer 8 passes only if bit 1<<8 is set in
                    // raycastMask.
                    if (renderer == null || !renderer.enabled || renderer is LineRenderer || renderer is TrailRenderer || renderer is ParticleSystemRenderer ||
                        (raycastMask.value & (1 << renderer.gameObject.layer)) == 0)
                    {
                        continue;
                    }

                    if (!renderer.bounds.IntersectRay(ray, out float rendererDistance) ||
                        rendererDistance > raycastDistance ||
                        !HitsOpaquePixel(ray, renderer))
                    {
                        continue;
                    }

                    // The root's distance is that of its nearest qualifying renderer, so
                    // multi-part objects compete with their closest part.
                    nearestRenderer = Mathf.Min(nearestRenderer, rendererDistance);
                }

                if (nearestRenderer < float.MaxValue)
                {
                    // These ray distances are compared with collider hit distances under the same
                    // priority rule.
                    Consider(target, nearestRenderer, ref best, ref bestPriority, ref bestDistance);
                }
            }
        }

        private static bool HitsOpaquePixel(Ray ray, Renderer renderer)
        {
            // Non-sprite renderers, and sprites whose texture is missing or not CPU-readable, pass
            // on the bounds hit alone.
            if (renderer is not SpriteRenderer spriteRenderer)
            {
                return true;
            }

            Sprite sprite = spriteRenderer.sprite;
            Texture2D texture = sprite != null ? sprite.texture : null;
            if (sprite == null || texture == null || !texture.isReadable)
            {
                return true;
            }

            // The ray is intersected with the sprite's own plane, and a hit behind the ray origin
            // counts as a miss.
            Plane plane = new Plane(
                spriteRenderer.transform.forward,
                spriteRenderer.transform.position);
            if (!plane.Raycast(ray, out float planeDistance) || planeDistance < 0f)
            {
                return false;
            }

            Vector3 localPoint = spriteRenderer.transform.InverseTransformPoint(ray.GetPoint(planeDistance));
            float pixelsPerUnit = Mathf.Max(1f, sprite.pixelsPerUnit);
            // The local point in units times pixels-per-unit, plus the pivot in pixels, plus the
            // rect origin, gives the texel. For example, rect at (0,0), pivot (50,50), 100 ppu and
            // local point (0.2,-0.1) sample texel (70,40).
            int x = Mathf.FloorToInt(sprite.rect.xMin + sprite.pivot.x + localPoint.x * pixelsPerUnit);
            int y = Mathf.FloorToInt(sprite.rect.yMin + sprite.pivot.y + localPoint.y * pixelsPerUnit);
            if (x < 0 || y < 0 || x >= texture.width || y >= texture.height)
            {
                return false;
            }

            // Texels with alpha at or below 8/255 (about 0.03) count as transparent.
            return texture.GetPixel(x, y).a > 8f / 255f;
        }

        private void RefreshRendererTargetsIfNeeded()
        {
            // An empty list refreshes on every call, while a non-empty one is reused until
            // rendererCacheSeconds have passed since the last rebuild.
            if (rendererTargets.Count > 0 && Time.unscaledTime < nextRendererRefreshTime)
            {
                return;
            }

            rendererTargets.Clear();
            rendererTargetIds.Clear();
            IReadOnlyList<MonoBehaviour> worldInteractions = WorldInteractionRegistry.AllActive;
            for (int i = 0; i < worldInteractions.Count; i++)
            {
                AddRendererTarget(worldInteractions[i]);
            }

            IReadOnlyList<PlantInstance> activePlants = PlantInstance.All;
            for (int i = 0; i < activePlants.Count; i++)
            {
                AddRendererTarget(activePlants[i]);
            }

            IReadOnlyList<CharacterNightEnemyAI> liveEnemies = CharacterNightEnemyAI.AllAlive;
            for (int i = 0; i < liveEnemies.Count; i++)
            {
                AddRendererTarget(liveEnemies[i]);
            }

            IReadOnlyList<CharacterObstacle> activeObstacles = CharacterObstacle.AllActive;
            for (int i = 0; i < activeObstacles.Count; i++)
            {
                AddRendererTarget(activeObstacles[i]);
            }

            nextRendererRefreshTime = Time.unscaledTime + rendererCacheSeconds;
        }

        private void AddRendererTarget(MonoBehaviour behaviour)
        {
            // Behaviours whose object has no resolvable hover root are never added.
            if (behaviour == null || !WorldHoverDetailsFormatter.TryResolveRoot(behaviour.gameObject, out GameObject root, out _))
            {
                return;
            }

            int id = root.GetInstanceID();
            if (!rendererTargetIds.Add(id))
            {
                return;
            }

            rendererTargets.Add(root);
        }
    }
}
