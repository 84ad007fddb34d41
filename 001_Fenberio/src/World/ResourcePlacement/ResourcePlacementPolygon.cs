using System;
using System.Collections.Generic;
using Fenberio.Farming;
using UnityEngine;

namespace Fenberio.World.ResourcePlacement
{
    /// <summary>
    /// One guaranteed initial placement item.
    /// </summary>
    [Serializable]
    public sealed class OpeningGuaranteedPlantSpawn
    {
        /// <summary>
        /// Surrounding whitespace is trimmed before use; a null or blank ID makes the entry
        /// invalid, and it adds nothing to the guaranteed count.
        /// </summary>
        [SerializeField, InspectorName("植物 ID"),
         Tooltip("可填写 PlantDefinition 的内部 ID，或三部件映射中的六位 ID（例如 101010）。")]
        private string plantId;

        /// <summary>
        /// Values below one are read as one through Amount.
        /// </summary>
        [SerializeField, InspectorName("数量"), Min(1)]
        private int amount = 1;

        /// <summary>Configured plant identifier after controlled trimming.</summary>
        public string PlantId =>
            string.IsNullOrWhiteSpace(plantId)
                ? string.Empty
                : plantId.Trim();

        /// <summary>Number to place, never less than one.</summary>
        public int Amount => Mathf.Max(1, amount);

        /// <summary>Whether this entry has the minimum usable identifier.</summary>
        public bool IsValid => !string.IsNullOrWhiteSpace(PlantId);
    }

    /// <summary>
    /// Scene-authored density polygon for initial and regenerated native plants.
    /// The vertices are stored in local XZ coordinates and generation is always
    /// projected to the world y=0 plane.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/World/资源投放多边形")]
    public sealed class ResourcePlacementPolygon : MonoBehaviour
    {
        [Header("区域类型")]
        [SerializeField,
         Tooltip("全局：投放非主资源；群落：投放随机选出的主原生植物；空白：禁止生成野生植物。")]
        private ResourcePlacementPolygonType polygonType;

        /// <summary>
        /// Default is an 8 by 8 square around the pivot, with an area of 64 local units.
        /// </summary>
        [SerializeField,
         Tooltip("XZ 平面上的局部多边形顶点。世界生成高度始终固定为 Y=0。")]
        private List<Vector2> vertices = new List<Vector2>
        {
            new Vector2(-4f, -4f),
            new Vector2(-4f, 4f),
            new Vector2(4f, 4f),
            new Vector2(4f, -4f)
        };

        /// <summary>
        /// Read through OpeningPlantCount, which takes the larger of this and the guaranteed total,
        /// e.g. 12 here with 15 guaranteed opens with 15.
        /// </summary>
        [Header("数量与间距"), SerializeField, Min(0),
         Tooltip("开局尝试在本区域内保有的野生植物数量。")]
        private int initialPlantCount = 12;

        /// <summary>
        /// Read through MaximumLivingPlantCount, which never drops below the opening count
        /// including guarantees, e.g. 18 here with 20 guaranteed gives 20.
        /// </summary>
        [SerializeField, Min(0),
         Tooltip("再生长后本区域允许保有的最大野生植物数量。")]
        private int maximumLivingPlantCount = 18;

        [SerializeField, Min(0f),
         Tooltip("与其他植物之间必须保留的 XZ 平面最小距离。")]
        private float minimumPlantSpacing = 0.8f;

        [SerializeField, Min(1),
         Tooltip("每次寻找合法生成点时允许的最大采样次数。")]
        private int maximumSamplingAttempts = 48;

        [Header("开局必刷新"), SerializeField,
         Tooltip("开局优先在本多边形内生成指定植物。每项可填写植物内部 ID 或六位三部件映射 ID及数量；空白多边形中的配置会被忽略。")]
        private List<OpeningGuaranteedPlantSpawn> openingGuaranteedPlants =
            new List<OpeningGuaranteedPlantSpawn>();

        [Header("群落"), SerializeField, Min(1),
         Tooltip("该群落最多随机选择多少种主原生植物。仅群落区域使用。")]
        private int maximumMainPlantSpecies = 1;

        /// <summary>
        /// Hidden from the Inspector, so it is filled only from code or already serialized data.
        /// </summary>
        [SerializeField, HideInInspector,
         Tooltip("群落原生植物候选池。非空时本群落只会从这里随机选择主植物；空时沿用全局原生植物目录。")]
        private List<PlantDefinition> colonyPlantCandidates = new List<PlantDefinition>();

        [Header("全局密度"), SerializeField, Min(0.01f),
         Tooltip("群落中心影响全局植物密度的距离。仅全局区域使用。")]
        private float colonyInfluenceDistance = 12f;

        /// <summary>
        /// Clamped to 0..1 when read.
        /// </summary>
        [SerializeField, Range(0f, 1f),
         Tooltip("紧邻群落中心时，全局野生植物的相对密度。距离越远会逐渐恢复到 1。")]
        private float nearColonyDensityMultiplier = 0.15f;

        [Header("再生长"), SerializeField, Min(0.01f),
         Tooltip("每隔多少游戏小时尝试再生成一株野生植物。")]
        private float regrowthIntervalGameHours = 6f;

        [SerializeField, InspectorName("每点成长值所需游戏小时"), Min(0f),
         Tooltip("本区域野生植物自然获得每 1 点成长值所需的游戏小时数；设为 0 可关闭自然成长。")]
        private float wildGrowthGameHoursPerPoint = 12f;

        [Header("调试显示"), SerializeField] private bool drawPolygon = true;

        /// <summary>Placement behavior selected for this polygon.</summary>
        public ResourcePlacementPolygonType PolygonType => polygonType;

        /// <summary>Read-only local XZ polygon vertices.</summary>
        public IReadOnlyList<Vector2> Vertices => vertices;

        /// <summary>Configured opening-population target before guarantees.</summary>
        public int InitialPlantCount => Mathf.Max(0, initialPlantCount);

        /// <summary>Read-only configured opening guarantees.</summary>
        public IReadOnlyList<OpeningGuaranteedPlantSpawn> OpeningGuaranteedPlants =>
            openingGuaranteedPlants;

        /// <summary>Total count guaranteed before ordinary initial sampling.</summary>
        public int GuaranteedOpeningPlantCount
        {
            get
            {
                // Sum over valid entries only; null or blank-ID entries are skipped, and a null
                // list gives 0, e.g. amounts 5 and 3 plus a blank ID give 8.
                int total = 0;

                for (int index = 0;
                     openingGuaranteedPlants != null &&
                     index < openingGuaranteedPlants.Count;
                     index++)
                {
                    OpeningGuaranteedPlantSpawn entry = openingGuaranteedPlants[index];

                    if (entry != null && entry.IsValid)
                    {
                        // Saturates at int.MaxValue instead of wrapping negative on overflow.
                        total = total > int.MaxValue - entry.Amount
                            ? int.MaxValue
                            : total + entry.Amount;
                    }
                }

                return total;
            }
        }

        /// <summary>Opening target after guaranteed required placements are included.</summary>
        public int OpeningPlantCount =>
            Mathf.Max(InitialPlantCount, GuaranteedOpeningPlantCount);

        /// <summary>Regeneration cannot fall below the already guaranteed opening population.</summary>
        public int MaximumLivingPlantCount =>
            Mathf.Max(OpeningPlantCount, maximumLivingPlantCount);

        /// <summary>Safe minimum spacing in world/local XZ units.</summary>
        public float MinimumPlantSpacing => Mathf.Max(0f, minimumPlantSpacing);

        /// <summary>Safe minimum rejection-sampling attempts per desired plant.</summary>
        public int MaximumSamplingAttempts => Mathf.Max(1, maximumSamplingAttempts);

        /// <summary>Maximum main native plant species selected for a colony polygon.</summary>
        public int MaximumMainPlantSpecies => Mathf.Max(1, maximumMainPlantSpecies);

        /// <summary>Read-only native plant candidate pool for this colony polygon.</summary>
        public IReadOnlyList<PlantDefinition> ColonyPlantCandidates => colonyPlantCandidates;

        /// <summary>Whether this colony polygon supplies an exclusive native candidate pool.</summary>
        public bool HasColonyPlantCandidates => colonyPlantCandidates != null && colonyPlantCandidates.Count > 0;

        /// <summary>Full colony influence radius in XZ units.</summary>
        public float ColonyInfluenceDistance => Mathf.Max(0.01f, colonyInfluenceDistance);

        /// <summary>Relative global density immediately adjacent to a colony.</summary>
        public float NearColonyDensityMultiplier =>
            Mathf.Clamp01(nearColonyDensityMultiplier);

        /// <summary>Safe game-hour spacing between regeneration attempts.</summary>
        public float RegrowthIntervalGameHours =>
            Mathf.Max(0.01f, regrowthIntervalGameHours);

        /// <summary>Local game hours per natural +1 wild plant growth point; zero disables it.</summary>
        public float WildGrowthGameHoursPerPoint =>
            Mathf.Max(0f, wildGrowthGameHoursPerPoint);

        /// <summary>Absolute XZ area in local units.</summary>
        public float Area => PolygonSamplingUtility.CalculateArea(vertices);

        /// <summary>Centroid transformed into world XZ.</summary>
        public Vector2 WorldCenter
        {
            get
            {
                Vector2 local = PolygonSamplingUtility.CalculateCentroid(vertices);
                // Local XZ becomes local X and Z at height 0, so the transform's position,
                // rotation and scale all apply.
                Vector3 world = transform.TransformPoint(new Vector3(local.x, 0f, local.y));
                return new Vector2(world.x, world.z);
            }
        }

        /// <summary>Tests whether a world point projects inside this local polygon.</summary>
        public bool ContainsWorldPoint(Vector2 worldXZ)
        {
            // The point is placed at world y=0 before converting, and the local Y that results is
            // dropped, so only the XZ footprint is tested.
            Vector3 local = transform.InverseTransformPoint(new Vector3(worldXZ.x, 0f, worldXZ.y));
            return PolygonSamplingUtility.ContainsPoint(vertices, new Vector2(local.x, local.z));
        }

        /// <summary>Samples a valid polygon interior and projects it to world y=0.</summary>
        public bool TrySampleWorldPoint(System.Random random, out Vector3 worldPoint)
        {
            worldPoint = default;

            // Fails for fewer than three vertices, a null random, an untriangulable shape or
            // near-zero area; worldPoint then stays default.
            if (!PolygonSamplingUtility.TrySamplePoint(vertices, random, out Vector2 local))
            {
                return false;
            }

            Vector3 transformed = transform.TransformPoint(new Vector3(local.x, 0f, local.y));
            // Y is forced to 0 after transforming, so a raised or tilted transform still yields
            // points on the y=0 plane.
            worldPoint = new Vector3(transformed.x, 0f, transformed.z);
            return true;
        }

        /// <summary>Returns a valid ordered vertex transformed to world space.</summary>
        public Vector3 GetWorldVertex(int index)
        {
            // A missing list or an out-of-range index falls back to the pivot instead of throwing.
            if (vertices == null || index < 0 || index >= vertices.Count)
            {
                return transform.position;
            }

            Vector2 local = vertices[index];
            return transform.TransformPoint(new Vector3(local.x, 0f, local.y));
        }

        /// <summary>Sets the semantic behavior type.</summary>
        public void SetPolygonType(ResourcePlacementPolygonType value)
        {
            polygonType = value;
        }

        private void Reset()
        {
            // Editor Reset restores the default square.
            vertices = new List<Vector2>
            {
                new Vector2(-4f, -4f),
                new Vector2(-4f, 4f),
                new Vector2(4f, 4f),
                new Vector2(4f, -4f)
            };
        }

        private void OnValidate()
        {
            initialPlantCount = Mathf.Max(0, initialPlantCount);
            // Keeps the maximum at or above the initial count only; guarantees are accounted for
            // when MaximumLivingPlantCount is read.
            maximumLivingPlantCount = Mathf.Max(initialPlantCount, maximumLivingPlantCount);
            minimumPlantSpacing = Mathf.Max(0f, minimumPlantSpacing);
            maximumSamplingAttempts = Mathf.Max(1, maximumSamplingAttempts);
            maximumMainPlantSpecies = Mathf.Max(1, maximumMainPlantSpecies);
            colonyInfluenceDistance = Mathf.Max(0.01f, colonyInfluenceDistance);
            nearColonyDensityMultiplier = Mathf.Clamp01(nearColonyDensityMultiplier);
            regrowthIntervalGameHours = Mathf.Max(0.01f, regrowthIntervalGameHours);
            wildGrowthGameHoursPerPoint = Mathf.Max(0f, wildGrowthGameHoursPerPoint);

            // Null lists are replaced so the read-only properties don't hand out null after
            // validation.
            if (vertices == null)
            {
                vertices = new List<Vector2>();
            }

            if (colonyPlantCandidates == null)
            {
                colonyPlantCandidates = new List<PlantDefinition>();
            }

            if (openingGuaranteedPlants == null)
            {
                openingGuaranteedPlants = new List<OpeningGuaranteedPlantSpawn>();
            }
        }

        private void OnDrawGizmos()
        {
            // With exactly two vertices the closing edge retraces the single segment.
            if (!drawPolygon || vertices == null || vertices.Count < 2)
            {
                return;
            }

            Gizmos.color = GetGizmoColor(polygonType);

            for (int index = 0; index < vertices.Count; index++)
            {
                Vector3 a = GetWorldVertex(index);
                // Modulo wraps the last vertex back to the first to close the outline.
                Vector3 b = GetWorldVertex((index + 1) % vertices.Count);
                // Drawn at a fixed height of 0.03 whatever the transform height, just above the
                // y=0 generation plane.
                a.y = 0.03f;
                b.y = 0.03f;

                Gizmos.DrawLine(a, b);
                Gizmos.DrawSphere(a, 0.08f);
            }
        }

        /// <summary>
        /// Types other than Colony and Blank share the blue default.
        /// </summary>
        private static Color GetGizmoColor(ResourcePlacementPolygonType type)
        {
            switch (type)
            {
                case ResourcePlacementPolygonType.Colony:
                    return new Color(0.2f, 0.9f, 0.35f, 0.9f);
                case ResourcePlacementPolygonType.Blank:
                    return new Color(1f, 0.25f, 0.2f, 0.9f);
                default:
                    return new Color(0.2f, 0.7f, 1f, 0.9f);
            }
        }
    }
}
