/*
 * Draws a two-point line from a mature, non-wild, living plant to the nearest living player inside
 * its ability radius, fading from nearAlpha to farAlpha with distance. RefreshNow runs on enable
 * and every LateUpdate: it resolves the plant and a child line named "_PlayerRangeLink", re-reads
 * the active range at most once per configurationRefreshInterval seconds of unscaled time, and
 * hides the line unless the range type is Player and a player is found. A range from an active
 * PlantHybridRuntime on the same object takes precedence over the definition's range. Distances
 * are measured on the movement plane, while the line endpoints use renderer bounds centres.
 */
using Fenberio.Combat;
using Fenberio.Exploration;
using Fenberio.Farming.Hybridization;
using UnityEngine;

namespace Fenberio.Farming
{
    /// <summary>
    /// 成熟植物的玩家索敌 marker。
    /// 战斗侧只保存玩家距离；透明度、颜色和端点由可编辑的连线组件表现。
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(PlantInstance))]
    [AddComponentMenu("Fenberio/Farming/Plant Player Range Link")]
    public sealed class PlantPlayerRangeLink : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private PlantInstance plant;
        [SerializeField] private LineRenderer line;

        [Header("Appearance")]
        [SerializeField] private Color lineColor = new Color(0.3f, 1.0f, 0.45f, 1.0f);
        [Range(0.0f, 1.0f)]
        [SerializeField] private float nearAlpha = 0.85f;
        [Range(0.0f, 1.0f)]
        [SerializeField] private float farAlpha = 0.15f;

        [Header("Runtime")]
        [Min(0.05f)]
        [SerializeField] private float configurationRefreshInterval = 0.25f;

        /// <summary>
        /// Cached between refreshes so PlantHybridRuntime components are not scanned every frame.
        /// </summary>
        private PlantAbilityRangeConfiguration activeRange;
        private CharacterHealth currentPlayer;
        private SpriteRenderer currentPlayerRenderer;
        private float nextConfigurationRefreshTime;

        public bool IsVisible => line != null && line.enabled;
        public CharacterHealth CurrentPlayer => currentPlayer;
        public float CurrentDistance { get; private set; }
        public float CurrentAlpha { get; private set; }

        private void Awake()
        {
            ResolveReferences();
            HideLine();
        }

        private void OnEnable()
        {
            // Zero makes the next check pass, so the range is re-read even when a cached one
            // survives from before.
            nextConfigurationRefreshTime = 0.0f;
            RefreshNow();
        }

        private void LateUpdate()
        {
            RefreshNow();
        }

        private void OnDisable()
        {
            HideLine();
        }

        /// <summary>测试和调试入口；生产默认随 LateUpdate 自动刷新。</summary>
        public void RefreshNow()
        {
            ResolveReferences();
            // Any of these conditions hides the line and clears the cached player values.
            if (plant == null || line == null || plant.IsWild || !plant.IsMature || !plant.IsAlive)
            {
                HideLine();
                return;
            }

            // With the default 0.25 s, the range is re-read at most four times per second;
            // unscaled time keeps this going while time scale is zero.
            if (activeRange == null || Time.unscaledTime >= nextConfigurationRefreshTime)
            {
                activeRange = ResolveActiveRange();
                nextConfigurationRefreshTime = Time.unscaledTime + Mathf.Max(0.05f, configurationRefreshInterval);
            }

            if (activeRange == null || activeRange.Type != PlantAbilityRangeType.Player)
            {
                HideLine();
                return;
            }

            ExplorationMovementPlane plane = MovementPlaneUtility.Resolve(plant);
            CharacterHealth player = FindNearestPlayer(activeRange.Radius, plane);
            if (player == null)
            {
                HideLine();
                return;
            }

            Vector3 plantCenter = ResolveRendererCenter(plant.VisualRenderer, plant.transform);
            // The player's renderer is looked up only when the target changes, not every frame.
            if (currentPlayer != player)
            {
                currentPlayer = player;
                currentPlayerRenderer = player.GetComponentInChildren<SpriteRenderer>(true);
            }
            Vector3 playerCenter = ResolveRendererCenter(currentPlayerRenderer, player.TargetTransform);
            // Distance comes from the transforms on the movement plane, not from the rendered
            // centres used for the endpoints.
            CurrentDistance = MovementPlaneUtility.Distance(plant.transform.position, player.TargetTransform.position, plane);
            CurrentAlpha = EvaluateAlpha(CurrentDistance, activeRange.Radius, nearAlpha, farAlpha);

            // These settings are written every frame, overriding whatever the authored line had.
            line.useWorldSpace = true;
            line.loop = false;
            line.positionCount = 2;
            line.SetPosition(0, plantCenter);
            line.SetPosition(1, playerCenter);
            Color color = lineColor;
            color.a = CurrentAlpha;
            line.startColor = color;
            line.endColor = color;
            line.enabled = true;
        }

        /// <summary>
        /// Example: distance 3, radius 6, near 0.85, far 0.15 gives normalized 0.5 and alpha 0.5.
        /// Distances past the radius clamp to the far alpha, and radii below 0.05 are treated as
        /// 0.05.
        /// </summary>
        public static float EvaluateAlpha(float distance, float radius, float alphaNear, float alphaFar)
        {
            float normalized = Mathf.Clamp01(distance / Mathf.Max(0.05f, radius));
            return Mathf.Lerp(Mathf.Clamp01(alphaNear), Mathf.Clamp01(alphaFar), normalized);
        }

        private PlantAbilityRangeConfiguration ResolveActiveRange()
        {
            // The first active and enabled runtime with a non-null range wins; otherwise the plant
            // definition's range is used.
            var runtimes = GetComponents<PlantHybridRuntime>();
            for (int i = 0; i < runtimes.Length; i++)
            {
                PlantHybridRuntime runtime = runtimes[i];
                if (runtime == null || !runtime.isActiveAndEnabled)
                    continue;
                if (runtime.Range is PlantAbilityRangeConfiguration range)
                    return range;
            }
            return plant != null && plant.Definition != null ? plant.Definition.Range : null;
        }

        private CharacterHealth FindNearestPlayer(
            float radius,
            ExplorationMovementPlane plane)
        {
            // The small tolerance keeps a player exactly on the radius inside the search; the
            // limit then shrinks to each closer candidate.
            float searchDistance = radius * radius + 0.0001f;
            CharacterHealth nearest = null;
            Vector2 plantPosition = MovementPlaneUtility.WorldToPlanar(plant.transform.position, plane);
            // The registry is indexed by the faction's integer value.
            var players = CharacterHealth.ByFaction[(int)CombatFaction.Player];
            for (int i = 0; i < players.Count; i++)
            {
                CharacterHealth candidate = players[i];
                if (candidate == null || !candidate.IsAlive)
                    continue;
                Vector2 candidatePosition = MovementPlaneUtility.WorldToPlanar(candidate.TargetTransform.position, plane);
                float sqrDistance = (candidatePosition - plantPosition).sqrMagnitude;
                if (sqrDistance > searchDistance)
                    continue;
                searchDistance = sqrDistance;
                nearest = candidate;
            }
            return nearest;
        }

        private void ResolveReferences()
        {
            if (plant == null)
                plant = GetComponent<PlantInstance>();
            if (line == null)
            {
                // The child is looked up only while no line is assigned.
                Transform found = transform.Find("_PlayerRangeLink");
                line = found != null ? found.GetComponent<LineRenderer>() : null;
            }
        }

        private static Vector3 ResolveRendererCenter(Renderer renderer, Transform fallback)
        {
            // A missing or disabled renderer falls back to the transform position, and then to the
            // world origin.
            if (renderer != null && renderer.enabled)
                return renderer.bounds.center;
            return fallback != null ? fallback.position : Vector3.zero;
        }

        /// <summary>
        /// 隐藏连线时清除玩家与渲染器引用；不得缓存 nearest distance，避免下一帧显示旧值。
        /// </summary>
        private void HideLine()
        {
            if (line != null)
                line.enabled = false;
            // Cleared so a later show re-fetches the player renderer and the public values never
            // report a stale link.
            currentPlayer = null;
            currentPlayerRenderer = null;
            CurrentDistance = 0.0f;
            CurrentAlpha = 0.0f;
        }
    }
}
