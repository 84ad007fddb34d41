/*
 * A ScriptableObject asset that holds the project's list of world-event definitions, with a
 * default instance loaded from a Resources path. TryFind looks up one entry by identifier or
 * display name, and ReplaceEvents rebuilds the list from any sequence.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Fenberio.Events
{
    /// <summary>
    /// One asset-owned list of world-event definitions.
    /// </summary>
    [CreateAssetMenu(fileName = "WorldEventCatalog", menuName = "Fenberio/事件/世界事件目录")]
    public sealed class WorldEventCatalog : ScriptableObject
    {
        private const string DefaultResourcePath = "Catalogs/WorldEventCatalog";

        [SerializeField, Tooltip("项目中可供日历、GM 和事件系统使用的全部世界事件配置。")]
        private List<WorldEventDefinition> events = new();

        public IReadOnlyList<WorldEventDefinition> Events => events;

        /// <summary>
        /// Resources.Load returns null when no catalog asset exists at this path, so callers must
        /// handle a missing catalog.
        /// </summary>
        public static WorldEventCatalog LoadDefault() =>
            Resources.Load<WorldEventCatalog>(DefaultResourcePath);

        /// <summary>
        /// Trims the key and compares it case-insensitively against both EventId and DisplayName.
        /// Null entries are skipped, and the first match in list order wins.
        /// </summary>
        public bool TryFind(string idOrName, out WorldEventDefinition definition)
        {
            definition = null;
            if (string.IsNullOrWhiteSpace(idOrName)) return false;

            string key = idOrName.Trim();
            for (int i = 0; i < events.Count; i++)
            {
                WorldEventDefinition item = events[i];
                if (item == null) continue;
                if (!string.Equals(item.EventId, key, System.StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(item.DisplayName, key, System.StringComparison.OrdinalIgnoreCase)) continue;
                definition = item;
                return true;
            }

            return false;
        }

        public void ReplaceEvents(IEnumerable<WorldEventDefinition> definitions)
        {
            // Copying first lets a caller pass this catalog's own list without Clear emptying the
            // source mid-loop.
            if (definitions != null) definitions = new List<WorldEventDefinition>(definitions);
            events.Clear();
            if (definitions == null) return;
            foreach (WorldEventDefinition definition in definitions)
                if (definition != null && !events.Contains(definition)) events.Add(definition);
        }
    }
}
