/*
 * Describes how a plant shows expression sprites and attached effects for named states. There are
 * three built-in states (healthy, sad, combat) plus a list of extra states that can be tied to a
 * Buff or Debuff status ID. Lookups by state ID or status ID trim the query and compare ignoring
 * case. Both lookups first call `EnsureDefaults`, which rebuilds missing built-ins, fills blank
 * fields and clamps the numeric settings. Sprites come from an expression set, either an override
 * or the plant's own set, and fall back to a sprite stored on each state. When the plant has no
 * own set, each state's stored position and scale are used, with no rotation.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Fenberio.Farming
{
    /// <summary>
    /// 一个表情状态的展示方式。被序列化为内联数组元素，不是单独的 Asset。
    /// </summary>
    [Serializable]
    public sealed class PlantStatePresentation
    {
        [SerializeField]
        [Tooltip("状态的唯一标识。表情套装使用同一个 ID 查找对应表情。")]
        private string stateId;

        [SerializeField]
        [Tooltip("配置工具和调试信息中显示的状态名称。")]
        private string displayName;

        /// <summary>
        /// 仅为旧序列化数据保留；不再在植物上显示像素表情。
        /// </summary>
        [SerializeField]
        [HideInInspector]
        private Vector2 normalizedPosition = new(0.5f, 0.5f);

        [SerializeField]
        [HideInInspector]
        private float expressionScale = 1f;

        [SerializeField]
        [Tooltip("可选。植物拥有同 ID 的 Buff 或 Debuff 时自动使用该状态。")]
        private string characterStatusId;

        [SerializeField]
        [Tooltip("多个状态同时存在时选择优先级最高的状态。")]
        private int priority;

        [SerializeField]
        [Tooltip("进入该状态时生成并挂到植物上的可选特效；离开状态时自动移除。")]
        private GameObject effectPrefab;

        [SerializeField]
        [Tooltip("状态特效相对特效挂点的局部位置偏移。")]
        private Vector3 effectLocalOffset;

        [SerializeField]
        [HideInInspector]
        private Sprite expressionSprite;

        /// <summary>
        /// A null ID becomes empty, and surrounding spaces are removed, so " Sad " yields "Sad".
        /// </summary>
        public string StateId => stateId?.Trim() ?? string.Empty;
        /// <summary>
        /// A blank display name falls back to the trimmed `StateId`.
        /// </summary>
        public string DisplayName => string.IsNullOrWhiteSpace(displayName)
            ? StateId
            : displayName.Trim();
        public string CharacterStatusId => characterStatusId?.Trim() ?? string.Empty;
        public int Priority => priority;
        public GameObject EffectPrefab => effectPrefab;
        public Vector3 EffectLocalOffset => effectLocalOffset;
        internal Sprite LegacyExpressionSprite => expressionSprite;
        internal Vector2 LegacyExpressionPosition => normalizedPosition;
        /// <summary>
        /// The stored scale has a floor of 0.01, so a stored 0 reads as 0.01.
        /// </summary>
        internal float LegacyExpressionScale => Mathf.Max(0.01f, expressionScale);

        public PlantStatePresentation()
        {
        }

        internal PlantStatePresentation(string id, string name, int statePriority)
        {
            stateId = id;
            displayName = name;
            priority = statePriority;
        }

        /// <summary>
        /// Overwrites only values that are unset, so authored IDs and names survive. The scale
        /// floor of 0.01 is also written back into the field.
        /// </summary>
        internal void FillMissing(string id, string name, int statePriority)
        {
            if (string.IsNullOrWhiteSpace(stateId))
            {
                stateId = id;
            }

            if (string.IsNullOrWhiteSpace(displayName))
            {
                displayName = name;
            }

            // A priority of 0 counts as unset. A sad state saved with priority 0 is therefore
            // raised to 10 and cannot stay at 0, while healthy stays at 0 because its default is
            // 0.
            if (priority == 0 && statePriority != 0)
            {
                priority = statePriority;
            }

            expressionScale = Mathf.Max(0.01f, expressionScale);
        }
    }

    /// <summary>
    /// 植物内置的状态表情和战斗反馈设置。
    /// </summary>
    [Serializable]
    public sealed class PlantVisualStateSettings
    {
        /// <summary>
        /// These IDs are also the default `stateId` values, so they are the keys used to look up
        /// sprites in an expression set.
        /// </summary>
        public const string HealthyId = "healthy";
        public const string SadId = "sad";
        public const string CombatId = "combat";

        [SerializeField]
        [Tooltip("整套表情在植物 Sprite 上的中心位置；左下角为 (0,0)，右上角为 (1,1)。")]
        private Vector2 expressionPosition = new(0.5f, 0.5f);

        [SerializeField]
        [Tooltip("可选的单株固定套装。留空时，每株成熟种植植物从全局默认表情套装池随机一套。")]
        private PlantExpressionSetDefinition expressionSet;

        [SerializeField]
        [Tooltip("整套表情贴到该植物上时使用的统一缩放。")]
        private float expressionScale = 1f;

        [SerializeField]
        [Tooltip("整套表情贴到该植物上时使用的统一旋转角度。")]
        private float expressionRotationDegrees;

        [SerializeField]
        [Tooltip("当前生命比例低于该值时进入难过状态；默认 0.5，等于一半时仍视为健康。")]
        [Range(0f, 1f)]
        private float sadHealthRatio = 0.5f;

        [SerializeField]
        [Tooltip("每次攻击或成功使用技能后，战斗状态至少保持的时间。")]
        private float combatDuration = 0.45f;

        /// <summary>
        /// The default priorities are 0, 10 and 100, so combat ranks above sad and sad ranks above
        /// healthy.
        /// </summary>
        [SerializeField]
        private PlantStatePresentation healthy = new PlantStatePresentation(HealthyId, "健康", 0);

        [SerializeField]
        private PlantStatePresentation sad = new PlantStatePresentation(SadId, "难过", 10);

        [SerializeField]
        private PlantStatePresentation combat = new PlantStatePresentation(CombatId, "战斗", 100);

        [SerializeField]
        [Tooltip("可扩展的 Buff、Debuff 或其他状态。状态 ID 同时用于查找表情套装中的表情。")]
        private List<PlantStatePresentation> additionalStates = new();

        public PlantExpressionSetDefinition ExpressionSet => expressionSet;
        public Vector2 ExpressionPosition => expressionPosition;
        /// <summary>
        /// The getters clamp values the inspector might hold out of range, and `EnsureDefaults`
        /// later writes the same clamps back into the fields.
        /// </summary>
        public float ExpressionScale => Mathf.Max(0.01f, expressionScale);
        public float ExpressionRotationDegrees => expressionRotationDegrees;
        public float SadHealthRatio => Mathf.Clamp01(sadHealthRatio);
        public float CombatDuration => Mathf.Max(0f, combatDuration);
        public PlantStatePresentation Healthy => healthy;
        public PlantStatePresentation Sad => sad;
        public PlantStatePresentation Combat => combat;
        public IReadOnlyList<PlantStatePresentation> AdditionalStates => additionalStates;

        /// <summary>
        /// Returns the sprite from the override set if one is given, otherwise from this plant's
        /// set, looked up by the state's trimmed ID. If no set exists or the set has no sprite for
        /// that ID, the state's own stored sprite is returned. A null state returns null.
        /// </summary>
        public Sprite ResolveExpression(
            PlantStatePresentation presentation,
            PlantExpressionSetDefinition expressionSetOverride = null)
        {
            if (presentation == null)
            {
                return null;
            }

            PlantExpressionSetDefinition resolvedSet = expressionSetOverride != null
                ? expressionSetOverride
                : expressionSet;
            Sprite expression = resolvedSet != null
                ? resolvedSet.FindSprite(presentation.StateId)
                : null;
            return expression != null ? expression : presentation.LegacyExpressionSprite;
        }

        /// <summary>
        /// Uses the state's stored position only when this plant has no own expression set. An
        /// override set passed to `ResolveExpression` does not affect this choice.
        /// </summary>
        public Vector2 ResolveExpressionPosition(PlantStatePresentation presentation)
        {
            if (expressionSet == null && presentation != null)
            {
                return presentation.LegacyExpressionPosition;
            }

            return expressionPosition;
        }

        public float ResolveExpressionScale(PlantStatePresentation presentation)
        {
            // Same rule as for position; the stored scale already has its 0.01 floor applied.
            if (expressionSet == null && presentation != null)
            {
                return presentation.LegacyExpressionScale;
            }

            return ExpressionScale;
        }

        public float ResolveExpressionRotation(PlantStatePresentation presentation)
        {
            // Rotation is fixed at 0 when the per-state stored values are in use.
            return expressionSet == null && presentation != null
                ? 0f
                : ExpressionRotationDegrees;
        }

        /// <summary>
        /// Built-in states are checked before the extra list, so an extra state with the ID
        /// "healthy" is never returned. Within the list, the first match in list order wins. A
        /// blank ID returns null.
        /// </summary>
        public PlantStatePresentation Find(string stateId)
        {
            EnsureDefaults();
            if (Matches(healthy, stateId))
            {
                return healthy;
            }

            if (Matches(sad, stateId))
            {
                return sad;
            }

            if (Matches(combat, stateId))
            {
                return combat;
            }

            for (int i = 0; i < additionalStates.Count; i++)
            {
                if (Matches(additionalStates[i], stateId))
                {
                    return additionalStates[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Searches only the extra states, so a `characterStatusId` set on a built-in state is
        /// ignored. The first match in list order is returned, regardless of priority.
        /// </summary>
        public PlantStatePresentation FindCharacterStatus(string statusId)
        {
            EnsureDefaults();
            if (string.IsNullOrWhiteSpace(statusId))
            {
                return null;
            }

            for (int i = 0; i < additionalStates.Count; i++)
            {
                PlantStatePresentation presentation = additionalStates[i];
                if (presentation != null &&
                    string.Equals(
                        presentation.CharacterStatusId,
                        statusId.Trim(),
                        StringComparison.OrdinalIgnoreCase))
                {
                    return presentation;
                }
            }

            return null;
        }

        /// <summary>
        /// Repairs data that may be missing after loading: null built-ins are recreated, and blank
        /// fields on built-ins are filled. Extra states are left as they are. The fields are then
        /// clamped, for example a negative combat duration becomes 0.
        /// </summary>
        internal void EnsureDefaults()
        {
            if (healthy == null)
            {
                healthy = new PlantStatePresentation(HealthyId, "健康", 0);
            }

            if (sad == null)
            {
                sad = new PlantStatePresentation(SadId, "难过", 10);
            }

            if (combat == null)
            {
                combat = new PlantStatePresentation(CombatId, "战斗", 100);
            }

            if (additionalStates == null)
            {
                additionalStates = new List<PlantStatePresentation>();
            }

            healthy.FillMissing(HealthyId, "健康", 0);
            sad.FillMissing(SadId, "难过", 10);
            combat.FillMissing(CombatId, "战斗", 100);
            sadHealthRatio = Mathf.Clamp01(sadHealthRatio);
            combatDuration = Mathf.Max(0f, combatDuration);
            expressionScale = Mathf.Max(0.01f, expressionScale);
        }

        /// <summary>
        /// A null state or a blank query never matches. A state whose trimmed ID is empty can
        /// therefore never be found by ID.
        /// </summary>
        private static bool Matches(PlantStatePresentation presentation, string stateId)
        {
            return presentation != null &&
                   !string.IsNullOrWhiteSpace(stateId) &&
                   string.Equals(
                       presentation.StateId,
                       stateId.Trim(),
                       StringComparison.OrdinalIgnoreCase);
        }
    }
}
