/*
 * A ScriptableObject that lists the quest definitions the event system can publish. Its id and
 * display name fall back to the asset name when blank. LoadDefault reads it from a fixed Resources
 * path, and ReplaceQuests swaps the whole list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Fenberio.Events
{
    [CreateAssetMenu(fileName = "QuestCatalog", menuName = "Fenberio/事件/任务目录")]
    public sealed class QuestCatalog : ScriptableObject
    {
        private const string DefaultResourcePath = "Catalogs/QuestCatalog";

        [SerializeField, Tooltip("任务目录的稳定唯一标识；为空时使用资产文件名。同步资产名时会使用这个值。")]
        private string catalogId;

        [SerializeField, Tooltip("在局内流程配置工具中显示的任务目录名称；为空时使用资产文件名。")]
        private string displayName;

        [SerializeField, Tooltip("事件系统可以从这里选取并发布的全部任务；列表内会直接展开每个任务 SO 的完整配置。")]
        private List<QuestDefinition> quests = new();

        public string CatalogId => string.IsNullOrWhiteSpace(catalogId) ? name : catalogId.Trim();
        public string DisplayName => string.IsNullOrWhiteSpace(displayName) ? name : displayName.Trim();
        public IReadOnlyList<QuestDefinition> Quests => quests;

        public static QuestCatalog LoadDefault()
        {
            return Resources.Load<QuestCatalog>(DefaultResourcePath);
        }

        public void ReplaceQuests(IEnumerable<QuestDefinition> definitions)
        {
            // A blank display name is replaced by the asset name at this point.
            if (string.IsNullOrWhiteSpace(displayName))
                displayName = name;

            // Copying first keeps the input intact when it reads from this catalog's own list, for
            // example Quests, which Clear would otherwise empty before AddRange.
            if (definitions != null) definitions = new List<QuestDefinition>(definitions);
            quests.Clear();
            if (definitions != null)
                quests.AddRange(definitions);
        }

        private void OnValidate()
        {
            // Trimming and turning null into empty means the getters can rely on
            // IsNullOrWhiteSpace to pick the asset-name fallback.
            catalogId = catalogId?.Trim() ?? string.Empty;
            displayName = displayName?.Trim() ?? string.Empty;
        }
    }
}
