/*
 * Holds a plant face-sprite set as an asset. Each entry is keyed by a free-form state ID, and the
 * set carries a role. Lookups trim the requested ID, compare case-insensitively against each
 * entry's trimmed ID, and return the first match. Three hidden legacy sprite fields are copied
 * into the entry list once, guarded by a data-version field, during OnEnable, OnValidate and
 * InitializeNew. After that, the Healthy, Sad and Combat properties read only the list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;
using Fenberio.Farming.Hybridization;

namespace Fenberio.Farming
{
    [Serializable]
    /// <summary>
    /// 使用状态 ID 表达的植物表情。
    /// 不将健康、难过、战斗、Buff 或 Debuff 硬编码在结构中。
    /// </summary>
    public sealed class PlantExpressionEntry
    {
        [SerializeField]
        [Tooltip("与植物状态配置中的状态 ID 保持一致。")]
        private string stateId;

        [SerializeField]
        [Tooltip("配置工具中显示的表情名称。")]
        private string displayName;

        [SerializeField]
        [Tooltip("只包含表情的透明 Sprite。")]
        private Sprite sprite;

        /// <summary>
        /// The stored ID is trimmed on read, and null becomes empty.
        /// </summary>
        public string StateId => stateId?.Trim() ?? string.Empty;

        /// <summary>
        /// Falls back to the state ID when the name is blank.
        /// </summary>
        public string DisplayName => string.IsNullOrWhiteSpace(displayName)
            ? StateId
            : displayName.Trim();

        public Sprite Sprite => sprite;

        public PlantExpressionEntry()
        {
        }

        /// <summary>
        /// Used by the migration. It stores the raw values, and trimming happens in the getters.
        /// </summary>
        internal PlantExpressionEntry(string id, string name, Sprite expression)
        {
            stateId = id;
            displayName = name;
            sprite = expression;
        }
    }

    /// <summary>
    /// 植物表情套装。
    /// </summary>
    [CreateAssetMenu(
        fileName = "PlantExpressionSet",
        menuName = "Fenberio/植物/植物表情套装")]
    public sealed class PlantExpressionSetDefinition : ScriptableObject
    {
        /// <summary>
        /// Legacy sprites are read only by MigrateToStateIdEntries, while the version field is
        /// still below 1.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        private Sprite healthy;

        [SerializeField]
        [HideInInspector]
        private Sprite sad;

        [SerializeField]
        [HideInInspector]
        private Sprite combat;

        [SerializeField]
        [Tooltip("表情套装的唯一标识。")]
        private string setId = "plant_expression_set";

        [SerializeField]
        [Tooltip("配置工具中显示的套装名称。")]
        private string displayName = "植物表情套装";

        [SerializeField]
        [Tooltip("成熟种植植物只会从与自身定位一致的表情套装中随机选择。定位由效果器与范围器自动判断。")]
        private PlantRole role = PlantRole.None;

        /// <summary>
        /// FormerlySerializedAs lets data saved under the old field name load into this list.
        /// </summary>
        [SerializeField]
        [Tooltip("全部表情都通过状态 ID 匹配。健康、难过、战斗与 Buff/Debuff 没有数据结构上的区别。")]
        [FormerlySerializedAs("additionalExpressions")]
        private List<PlantExpressionEntry> expressions = new List<PlantExpressionEntry>();

        /// <summary>
        /// Stays 0 until the legacy sprites have been copied into the list, then it is set to 1.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        private int stateIdDataVersion;

        public string SetId => setId?.Trim() ?? string.Empty;

        public string DisplayName => string.IsNullOrWhiteSpace(displayName)
            ? SetId
            : displayName.Trim();

        public PlantRole Role => role;

        public IReadOnlyList<PlantExpressionEntry> Expressions => expressions;

        // Prefab 扩展点。植物运行时应使用 FindSprite。
        public Sprite Healthy => FindSprite("healthy");
        public Sprite Sad => FindSprite("sad");
        public Sprite Combat => FindSprite("combat");

        /// <summary>
        /// 按状态 ID 查找表情。
        /// </summary>
        public Sprite FindSprite(string stateId)
        {
            // A blank request returns null before any search.
            if (string.IsNullOrWhiteSpace(stateId))
            {
                return null;
            }

            var normalized = stateId.Trim();

            if (expressions == null)
            {
                return null;
            }

            // The first matching entry wins, so later duplicates of an ID are never returned.
            for (var i = 0; i < expressions.Count; i++)
            {
                var entry = expressions[i];

                if (entry != null &&
                    string.Equals(entry.StateId, normalized, StringComparison.OrdinalIgnoreCase))
                {
                    return entry.Sprite;
                }
            }

            return null;
        }

        /// <summary>
        /// 为 Debug 或后续表情菜单取得表情名称。
        /// </summary>
        public string GetStateDisplayName(string stateId)
        {
            // The requested ID is compared as given, without trimming, against each trimmed entry
            // ID. With no match the raw ID is returned, and null becomes empty.
            if (expressions == null)
            {
                return stateId ?? string.Empty;
            }

            for (var i = 0; i < expressions.Count; i++)
            {
                var entry = expressions[i];

                if (entry != null && string.Equals(entry.StateId, stateId, StringComparison.OrdinalIgnoreCase))
                {
                    return entry.DisplayName;
                }
            }

            return stateId ?? string.Empty;
        }

        /// <summary>
        /// 为新建的表情套装写入标识与名称。
        /// </summary>
        public void InitializeNew(string id, string name)
        {
            // A blank ID falls back to the default set ID, and a blank name falls back to the ID.
            setId = string.IsNullOrWhiteSpace(id) ? "plant_expression_set" : id.Trim();
            displayName = string.IsNullOrWhiteSpace(name) ? setId : name.Trim();
            // Guarded by the version field, so this does nothing when OnEnable has already
            // migrated the asset.
            MigrateToStateIdEntries();
        }

        private void OnEnable()
        {
            MigrateToStateIdEntries();
        }

        private void OnValidate()
        {
            MigrateToStateIdEntries();
        }

        /// <summary>
        /// The list is recreated when null even after migration. The legacy copy itself runs only
        /// while the version is below 1.
        /// </summary>
        private void MigrateToStateIdEntries()
        {
            if (expressions == null)
            {
                expressions = new List<PlantExpressionEntry>();
            }

            if (stateIdDataVersion >= 1)
            {
                return;
            }

            // An existing entry with the same ID keeps its own sprite. Otherwise the legacy sprite
            // is added, even when it is null.
            AddMissingExpression("healthy", "健康", healthy);
            AddMissingExpression("sad", "难过", sad);
            AddMissingExpression("combat", "战斗", combat);
            // Setting the version after the adds means later enables and validations skip the
            // copy.
            stateIdDataVersion = 1;
        }

        /// <summary>
        /// Adds an entry only when no existing entry has this ID, compared case-insensitively.
        /// </summary>
        private void AddMissingExpression(string stateId, string name, Sprite expression)
        {
            for (var i = 0; i < expressions.Count; i++)
            {
                var entry = expressions[i];

                if (entry != null && string.Equals(entry.StateId, stateId, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }

            expressions.Add(new PlantExpressionEntry(stateId, name, expression));
        }
    }
}
