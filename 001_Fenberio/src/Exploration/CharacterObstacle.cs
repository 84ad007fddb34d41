/*
 * Marks a GameObject as a planar obstacle for enemy pathing and keeps every enabled instance in a
 * static list that path code reads through AllActive. Registration changes, transform changes and
 * explicit notifications each bump a shared revision counter, which readers compare against a
 * cached value to know when to rebuild. The point, segment, detour and snapshot queries hand off
 * to an attached ProjectedPlanarCollider when it reports a valid shape. Otherwise they use a
 * circle at the transform position whose radius is AvoidanceRadius plus padding. When the object's
 * CharacterHealth dies, it raises the barricade events for the Barricade faction and then destroys
 * the object.
 */
using System.Collections.Generic;
using UnityEngine;
using Fenberio.Core;

namespace Fenberio.Exploration
{
    /// <summary>
    /// 挂在可放置障碍上的数据组件：以平面圆形半径或投影轮廓作为敌人寻路的静态绕行障碍。
    /// 静态注册表在运行时随启用/禁用自动更新，不依赖场景里存在的实例。
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/World/Character Obstacle")]
    public sealed class CharacterObstacle : MonoBehaviour
    {
        /// <summary>
        /// Filled from the same GameObject by ResolveReferences when left empty, and used for
        /// geometry only while HasValidShape is true.
        /// </summary>
        [SerializeField]
        [Tooltip("可选的可编辑平面轮廓。存在有效轮廓时，寻路优先使用轮廓而不是圆形半径。")]
        private ProjectedPlanarCollider projectedCollider;

        /// <summary>
        /// Base radius of the fallback circle; the property clamps it again to 0.05, so values set
        /// outside the inspector still keep a minimum.
        /// </summary>
        [SerializeField]
        [Min(0.05f)]
        private float avoidanceRadius = 0.45f;

        [SerializeField]
        [Min(0f)]
        private float pathPadding = 0.15f;

        [SerializeField]
        private bool blocksEnemies = true;

        [SerializeField]
        private FeatureDebugSettings debug = new FeatureDebugSettings();

        /// <summary>
        /// Shared by all instances; OnEnable adds entries and OnDisable removes them, so the list
        /// holds only enabled obstacles.
        /// </summary>
        private static readonly List<CharacterObstacle> ActiveObstacles = new List<CharacterObstacle>();
        /// <summary>
        /// Only ever incremented; readers treat any difference from their cached value as a reason
        /// to rebuild.
        /// </summary>
        private static int navigationRevision;

        [Header("Placement Preview")]
        [Tooltip("放置预览使用的主渲染器。可指定 SpriteRenderer 或带 MeshFilter 的 MeshRenderer；留空时自动查找。")]
        [SerializeField]
        private Renderer placementPreviewRenderer;

        /// <summary>
        /// Last seen localToWorldMatrix, compared in LateUpdate; when hasTrackedTransform is false,
        /// the next LateUpdate records the matrix and bumps the revision.
        /// </summary>
        private Matrix4x4 trackedLocalToWorld;
        private bool hasTrackedTransform;

        /// <summary>
        /// Static events raised only for health components in the Barricade faction; ResetRegistry
        /// clears their subscribers at play start.
        /// </summary>
        public static event System.Action BarricadeDestroyed;
        public static event System.Action BarricadeChanged;

        /// <summary> 当前启用的障碍物只读快照；数据在运行时自动维护，无需场景里拖入管理器。 </summary>
        public static IReadOnlyList<CharacterObstacle> AllActive => ActiveObstacles;

        /// <summary> 障碍注册表或投影碰撞体快照的修订号；寻路用它刷新缓存。 </summary>
        public static int NavigationRevision => navigationRevision;

        /// <summary>
        /// Looked up on the same GameObject; when it is null the obstacle never dies through this
        /// path and is never treated as a barricade.
        /// </summary>
        private Fenberio.Combat.CharacterHealth obstacleHealth;

        /// <summary> 绕行时使用的平面安全半径。 </summary>
        public float AvoidanceRadius => Mathf.Max(0.05f, avoidanceRadius);

        /// <summary> 额外的贴边留空。 </summary>
        public float PathPadding => Mathf.Max(0f, pathPadding);

        /// <summary> 是否阻挡敌人。 </summary>
        public bool BlocksEnemies => blocksEnemies;

        /// <summary> 放置预览使用的主渲染器；未指定时自动查找。 </summary>
        public Renderer PlacementPreviewRenderer => ResolvePlacementPreviewRenderer();

        /// <summary> 是否存在可用于几何避障的投影轮廓。 </summary>
        public bool UsesProjectedCollider =>
            projectedCollider != null && projectedCollider.HasValidShape;

        private void Awake()
        {
            ResolveReferences();
            obstacleHealth = GetComponent<Fenberio.Combat.CharacterHealth>();
        }

        private void OnValidate()
        {
            ResolveReferences();
            MarkNavigationDirty();
        }

        private void OnEnable()
        {
            // Health is fetched again on each enable because IsBarricade below reads it.
            ResolveReferences();
            obstacleHealth = GetComponent<Fenberio.Combat.CharacterHealth>();
            // Recording the matrix now means the first LateUpdate sees no change, so enabling
            // bumps the revision only through the registration below.
            TrackTransform();
            var wasRegistered = false;
            // The Contains guard keeps duplicates out of the list, and wasRegistered limits the
            // revision bump and BarricadeChanged to a real change.
            if (!ActiveObstacles.Contains(this))
            {
                ActiveObstacles.Add(this);
                MarkNavigationDirty();
                wasRegistered = true;
            }

            if (obstacleHealth != null)
            {
                // Subscribed on each enable and removed in OnDisable, so toggling the component
                // does not stack handlers.
                obstacleHealth.Died += HandleObstacleDied;
            }
            if (wasRegistered && IsBarricade())
            {
                BarricadeChanged?.Invoke();
            }
        }

        private void OnDisable()
        {
            hasTrackedTransform = false;
            // Remove returns false when the object was not in the list, and then no revision bump
            // or event follows.
            var wasRegistered = ActiveObstacles.Remove(this);
            if (wasRegistered)
            {
                MarkNavigationDirty();
            }
            if (obstacleHealth != null)
            {
                obstacleHealth.Died -= HandleObstacleDied;
            }
            if (wasRegistered && IsBarricade())
            {
                BarricadeChanged?.Invoke();
            }
        }

        /// <summary>
        /// 变换矩阵变化时刷新引用坐标系寻路快照。顶点变形请调用
        /// <see cref="NotifyNavigationChanged"/> 或 ProjectedPlanarCollider 的刷新入口。
        /// </summary>
        private void LateUpdate()
        {
            // The matrix includes parent transforms, so moving, rotating or scaling any ancestor
            // also counts as a change.
            var currentLocalToWorld = transform.localToWorldMatrix;
            if (hasTrackedTransform && currentLocalToWorld == trackedLocalToWorld)
            {
                return;
            }

            trackedLocalToWorld = currentLocalToWorld;
            hasTrackedTransform = true;
            MarkNavigationDirty();
        }

        private void HandleObstacleDied(
            Fenberio.Combat.CharacterHealth receiver,
            Fenberio.Combat.CharacterAttack source)
        {
            // Only Barricade-faction deaths raise the events, but the object is destroyed for any
            // faction.
            if (receiver != null && receiver.Faction == Fenberio.Combat.CombatFaction.Barricade)
            {
                BarricadeDestroyed?.Invoke();
                BarricadeChanged?.Invoke();
            }

            // Destroying the GameObject makes Unity call OnDisable, which removes the object from
            // the registry and bumps the revision.
            Destroy(gameObject);
        }

        private bool IsBarricade()
        {
            return obstacleHealth != null
                && obstacleHealth.Faction == Fenberio.Combat.CombatFaction.Barricade;
        }

        /// <summary> 投影轮廓编辑或合并后调用，使寻路代价立即刷新。 </summary>
        public void NotifyNavigationChanged()
        {
            MarkNavigationDirty();
        }

        /// <summary>
        /// Lets other code in the assembly invalidate cached paths when something outside any
        /// single obstacle changes.
        /// </summary>
        internal static void NotifyNavigationWorldChanged()
        {
            MarkNavigationDirty();
        }

        /// <summary>
        /// 读取当前平面中心，使寻路快照自动跟随障碍物移动。
        /// </summary>
        public Vector2 PlanarPosition(ExplorationMovementPlane plane)
        {
            ResolveReferences();
            // The projected collider supplies its own center; otherwise the transform position is
            // mapped onto the plane.
            return UsesProjectedCollider
                ? projectedCollider.GetPlanarCenter(plane)
                : MovementPlaneUtility.WorldToPlanar(transform.position, plane);
        }

        /// <summary>
        /// 当前点是否落在障碍的安全范围内。
        /// </summary>
        public bool BlocksPoint(Vector2 point, ExplorationMovementPlane plane, float extraPadding)
        {
            ResolveReferences();

            if (!blocksEnemies)
            {
                return false;
            }

            // Negative extra padding is ignored rather than shrinking the shape.
            var padding = PathPadding + Mathf.Max(0f, extraPadding);
            if (UsesProjectedCollider)
            {
                return projectedCollider.ContainsPoint(point, plane, padding);
            }

            // Example: radius 0.45, padding 0.15 and extra 0 give 0.6; a point 0.5 away has a
            // squared distance of 0.25, which is under 0.36, so it is blocked. Comparing squares
            // avoids a square root.
            var radius = AvoidanceRadius + padding;
            return Vector2.SqrMagnitude(point - PlanarPosition(plane)) <= radius * radius;
        }

        internal void AppendNavigationShapes(
            PlanarNavigationSnapshot snapshot,
            ExplorationMovementPlane plane,
            float extraPadding)
        {
            ResolveReferences();
            if (snapshot == null || !blocksEnemies)
            {
                return;
            }

            // The barricade flag travels with each shape so the snapshot can tell barricades from
            // plain obstacles.
            var isBarricade = obstacleHealth != null
                && obstacleHealth.Faction == Fenberio.Combat.CombatFaction.Barricade;
            var padding = PathPadding + Mathf.Max(0f, extraPadding);
            if (UsesProjectedCollider)
            {
                projectedCollider.AppendNavigationShapes(
                    snapshot,
                    this,
                    plane,
                    padding,
                    isBarricade);
                return;
            }

            snapshot.AddCircle(
                this,
                PlanarPosition(plane),
                AvoidanceRadius + padding,
                isBarricade);
        }

        /// <summary> 由 LandGrid 在生成预览时传入，保证预览与最终放置使用同一个渲染器。 </summary>
        public void ConfigurePlacementPreview(Renderer sourceRenderer)
        {
            placementPreviewRenderer = sourceRenderer;
        }

        private Renderer ResolvePlacementPreviewRenderer()
        {
            if (placementPreviewRenderer != null)
            {
                return placementPreviewRenderer;
            }

            // Lookup order is the assigned renderer, then the first SpriteRenderer in the
            // hierarchy (inactive children included), then the first MeshRenderer whose MeshFilter
            // has a mesh. The result is null when none qualifies.
            var spriteRenderer = GetComponentInChildren<SpriteRenderer>(true);
            if (spriteRenderer != null)
            {
                return spriteRenderer;
            }

            var meshRenderers = GetComponentsInChildren<MeshRenderer>(true);
            for (var i = 0; i < meshRenderers.Length; i++)
            {
                var filter = meshRenderers[i].GetComponent<MeshFilter>();
                if (filter != null && filter.sharedMesh != null)
                {
                    return meshRenderers[i];
                }
            }

            return null;
        }

        /// <summary>
        /// 检测一条平面线段是否会被障碍阻拦。
        /// <paramref name="distanceAlong"/> 返回最近相交点的归一化进度（0 表示起点）。
        /// </summary>
        public bool BlocksSegment(
            Vector2 start,
            Vector2 end,
            ExplorationMovementPlane plane,
            float extraPadding,
            out float distanceAlong)
        {
            ResolveReferences();
            // Infinity stays in distanceAlong on every circle path that finds no hit.
            distanceAlong = float.PositiveInfinity;

            if (!blocksEnemies)
            {
                return false;
            }

            var padding = PathPadding + Mathf.Max(0f, extraPadding);

            if (UsesProjectedCollider)
            {
                return projectedCollider.TryBlocksSegment(start, end, plane, padding, out distanceAlong);
            }

            var direction = end - start;
            var lengthSquared = direction.sqrMagnitude;
            // A segment shorter than 0.001 has no usable direction and is never blocked.
            if (lengthSquared <= 0.000001f)
            {
                return false;
            }

            var center = PlanarPosition(plane);
            // projected is the normalized position, along the segment, of the point nearest the
            // center. Example: start (0,0), end (2,0), center (1,0.5), radius 0.6; the dot product
            // 2 over length squared 4 gives 0.5, the closest point is (1,0) at distance 0.5, so it
            // hits with distanceAlong 0.5.
            var projected = Mathf.Clamp01(Vector2.Dot(center - start, direction) / lengthSquared);
            var closest = start + direction * projected;
            var radius = AvoidanceRadius + padding;
            if ((center - closest).sqrMagnitude > radius * radius)
            {
                return false;
            }

            // distanceAlong is set even when the hit lies within 1% of either end, but such hits
            // return false, so a path that starts or ends inside the padding is not blocked by it.
            distanceAlong = projected;
            return projected > 0.01f && projected < 0.99f;
        }

        /// <summary>
        /// 生成绕开障碍的左右备选拐点；存在投影轮廓时优先使用轮廓给出的拐点。
        /// </summary>
        public bool TryGetDetourPoints(
            Vector2 origin,
            Vector2 target,
            ExplorationMovementPlane plane,
            float extraPadding,
            out Vector2 left,
            out Vector2 right)
        {
            ResolveReferences();
            // If the projected collider exists but yields no detour points, the circle fallback
            // below is used instead.
            if (UsesProjectedCollider
                && projectedCollider.TryGetDetourPoints(
                    origin,
                    target,
                    plane,
                    PathPadding + Mathf.Max(0f, extraPadding),
                    out left,
                    out right))
            {
                return true;
            }

            var direction = target - origin;
            if (direction.sqrMagnitude <= 0.000001f)
            {
                left = Vector2.zero;
                right = Vector2.zero;
                return false;
            }

            direction.Normalize();
            // sideAxis is the travel direction turned 90° counterclockwise. Example: heading (1,0)
            // gives (0,1); with center (3,0) and offset 0.6, left is (3,0.6) and right is
            // (3,-0.6).
            var sideAxis = new Vector2(-direction.y, direction.x);
            var center = PlanarPosition(plane);
            var offset = AvoidanceRadius + PathPadding + Mathf.Max(0f, extraPadding);
            left = center + sideAxis * offset;
            right = center - sideAxis * offset;
            return true;
        }

        private void OnDrawGizmos()
        {
            // Drawing when not selected requires debug settings; the selected variant also draws
            // when debug is null.
            if (debug != null && debug.ShouldDraw(false))
            {
                DrawGizmo();
            }
        }

        private void OnDrawGizmosSelected()
        {
            if (debug == null || debug.ShouldDraw(true))
            {
                DrawGizmo();
            }
        }

        private void DrawGizmo()
        {
            Gizmos.color = blocksEnemies
                ? new Color(1f, 0.45f, 0.12f, 0.85f)
                : new Color(0.55f, 0.55f, 0.55f, 0.5f);

            if (UsesProjectedCollider)
            {
                // 有投影轮廓时不绘制回退半径。
                return;
            }

            var center = transform.position;
            var drawPlane = MovementPlaneUtility.Resolve(this);
            // Draws the fallback circle without any extra padding, using 64 segments.
            MovementPlaneUtility.DrawWireCircle(
                center,
                AvoidanceRadius + PathPadding,
                drawPlane,
                64);
        }

        private void ResolveReferences()
        {
            if (projectedCollider == null)
            {
                projectedCollider = GetComponent<ProjectedPlanarCollider>();
            }
        }

        private static void MarkNavigationDirty()
        {
            navigationRevision++;
        }

        private void TrackTransform()
        {
            trackedLocalToWorld = transform.localToWorldMatrix;
            hasTrackedTransform = true;
        }

        /// <summary>
        /// SubsystemRegistration runs at play start before scenes load, so the list, the revision
        /// and event subscribers from an earlier session do not carry over when domain reload is
        /// skipped.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetRegistry()
        {
            ActiveObstacles.Clear();
            navigationRevision = 0;
            BarricadeDestroyed = null;
            BarricadeChanged = null;
        }
    }
}
