/*
 * A ScriptableObject asset that holds the project's list of enemy definitions, found at a fixed
 * Resources path. Lookups walk the list in order, skip empty slots and return the first entry
 * whose ID or display name matches the trimmed input, ignoring case. Validate stops at the first
 * bad entry: an empty slot, a missing ID or prefab, an incomplete projectile setup, or an ID
 * already seen. ReplaceEnemies swaps the whole list from code.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Fenberio.Combat
{
    /// <summary>
    /// Stores every enemy that can be referenced by authoring tools and gameplay systems.
    /// </summary>
    [CreateAssetMenu(fileName = "EnemyCatalog", menuName = "Fenberio/战斗/怪物目录")]
    public sealed class EnemyCatalog : ScriptableObject
    {
        /// <summary>
        /// Path relative to a Resources folder; LoadDefault returns null when no EnemyCatalog asset
        /// exists there.
        /// </summary>
        private const string DefaultResourcePath = "Catalogs/EnemyCatalog";

        [SerializeField, Tooltip("项目中可被波次、任务和 GM 系统引用的全部怪物配置。")]
        private List<EnemyDefinition> enemies = new();

        public IReadOnlyList<EnemyDefinition> Enemies => enemies;

        public static EnemyCatalog LoadDefault() => Resources.Load<EnemyCatalog>(DefaultResourcePath);

        public bool TryFind(string idOrName, out EnemyDefinition definition)
        {
            definition = null;
            if (string.IsNullOrWhiteSpace(idOrName))
            {
                return false;
            }

            // Trimming lets input such as " slime " match; blank input returns false before the
            // loop.
            string lookup = idOrName.Trim();
            for (int i = 0; i < enemies.Count; i++)
            {
                EnemyDefinition candidate = enemies[i];
                if (candidate == null)
                {
                    continue;
                }

                // ID and name are tested together on each entry, so an earlier entry whose display
                // name equals the lookup wins over a later entry whose ID equals it.
                if (string.Equals(candidate.EnemyId, lookup, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(candidate.DisplayName, lookup, StringComparison.OrdinalIgnoreCase))
                {
                    definition = candidate;
                    return true;
                }
            }

            return false;
        }

        public bool Validate(out string error)
        {
            HashSet<string> ids = new(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < enemies.Count; i++)
            {
                EnemyDefinition definition = enemies[i];
                if (definition == null)
                {
                    error = $"Enemy Catalog entry {i} is empty.";
                    return false;
                }

                if (!definition.IsConfigured)
                {
                    error = definition.name + " is missing an ID or prefab.";
                    return false;
                }

                if (!definition.HasValidAttackPattern)
                {
                    error = $"{definition.name} has an incomplete {definition.AttackMode} attack pattern.";
                    return false;
                }

                // The set ignores case, so "Slime" and "slime" count as duplicates, which keeps
                // every ID reachable through TryFind's case-insensitive lookup.
                if (!ids.Add(definition.EnemyId))
                {
                    error = "Duplicate enemy ID: " + definition.EnemyId + ".";
                    return false;
                }
            }

            error = string.Empty;
            return true;
        }

        public void ReplaceEnemies(IEnumerable<EnemyDefinition> definitions)
        {
            // Copying first matters when the argument is this same list: without it, Clear would
            // empty the source before AddRange. A null argument just leaves the list empty.
            if (definitions != null) definitions = new List<EnemyDefinition>(definitions);
            enemies.Clear();
            if (definitions != null) enemies.AddRange(definitions);
        }
    }
}
