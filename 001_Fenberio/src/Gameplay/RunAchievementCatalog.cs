/*
 * A ScriptableObject list of run achievements with lookup, bulk replacement and validation.
 * TryFind matches a trimmed query against either the id or the display name, ignoring case, and
 * returns the first match in list order. ReplaceAchievements swaps in the new contents and sorts
 * them by id, with null entries pushed to the end. Validate reports the first empty entry, missing
 * id or case-insensitive duplicate id.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Fenberio.Gameplay
{
    [CreateAssetMenu(fileName = "RunAchievementCatalog", menuName = "Fenberio/局外系统/成就目录")]
    public sealed class RunAchievementCatalog : ScriptableObject
    {
        [SerializeField, Tooltip("结算时会逐项检查的全部本局成就。")]
        private List<RunAchievementDefinition> achievements = new();

        public IReadOnlyList<RunAchievementDefinition> Achievements => achievements;

        public bool TryFind(string idOrName, out RunAchievementDefinition definition)
        {
            definition = null;
            if (string.IsNullOrWhiteSpace(idOrName)) return false;

            string query = idOrName.Trim();
            for (int index = 0; index < achievements.Count; index++)
            {
                RunAchievementDefinition candidate = achievements[index];
                if (candidate == null) continue;
                if (!string.Equals(candidate.AchievementId, query, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(candidate.DisplayName, query, StringComparison.OrdinalIgnoreCase))
                    continue;
                definition = candidate;
                return true;
            }
            return false;
        }

        public void ReplaceAchievements(IEnumerable<RunAchievementDefinition> definitions)
        {
            achievements.Clear();
            if (definitions != null) achievements.AddRange(definitions);
            achievements.Sort((left, right) =>
            {
                if (left == null) return 1;
                if (right == null) return -1;
                // The sort uses case-sensitive ordinal order, while Validate and TryFind ignore
                // case.
                return string.CompareOrdinal(left.AchievementId, right.AchievementId);
            });
        }

        /// <summary>
        /// Stops at the first problem; on success the error is empty. AchievementId falls back to
        /// the asset name, so the no-ID error appears only when that name is blank as well.
        /// </summary>
        public bool Validate(out string error)
        {
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int index = 0; index < achievements.Count; index++)
            {
                RunAchievementDefinition definition = achievements[index];
                if (definition == null)
                {
                    error = $"Achievement entry {index} is empty.";
                    return false;
                }
                if (string.IsNullOrWhiteSpace(definition.AchievementId))
                {
                    error = $"Achievement entry {index} has no ID.";
                    return false;
                }
                if (!ids.Add(definition.AchievementId))
                {
                    error = $"Duplicate achievement ID: {definition.AchievementId}.";
                    return false;
                }
            }
            error = string.Empty;
            return true;
        }
    }
}
