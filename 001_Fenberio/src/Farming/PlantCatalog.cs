/*
 * Keeps a serialized list of plant definitions as a project asset loaded from Resources, and finds
 * plants by seed item or by typed id or name. FindBySeed trusts the seed's own source-plant link
 * first and scans the list only when that link is empty. ReplacePlants rebuilds the list from any
 * sequence.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Fenberio.Farming
{
    [CreateAssetMenu(fileName = "PlantCatalog", menuName = "Fenberio/种植/植物目录")]
    public sealed class PlantCatalog : ScriptableObject
    {
        private const string DefaultResourcePath = "Catalogs/PlantCatalog";

        [SerializeField, Tooltip("项目中可用于种植、野生生成、图鉴和 GM 系统的全部植物配置。")]
        private List<PlantDefinition> plants = new List<PlantDefinition>();

        public IReadOnlyList<PlantDefinition> Plants => plants;

        /// <summary>
        /// Resources.Load returns null when no asset of this type is at the path, so callers must
        /// check the result.
        /// </summary>
        public static PlantCatalog LoadDefault()
        {
            return Resources.Load<PlantCatalog>(DefaultResourcePath);
        }

        public PlantDefinition FindBySeed(Inventory.ItemDefinition seed)
        {
            if (seed == null)
            {
                return null;
            }

            // The seed's direct link wins, so a plant missing from this list can still be found
            // from its seed.
            if (seed.SeedSourcePlant != null)
            {
                return seed.SeedSourcePlant;
            }

            // Fallback: the first entry whose SeedItem is this exact item reference is returned.
            for (int i = 0; i < plants.Count; i++)
            {
                PlantDefinition definition = plants[i];
                if (definition != null && definition.SeedItem == seed)
                {
                    return definition;
                }
            }

            return null;
        }

        /// <summary>
        /// Trims the input and matches PlantId or DisplayName case-insensitively, returning the
        /// first hit, e.g. "  Mint " finds a plant shown as "mint".
        /// </summary>
        public bool TryFind(string idOrName, out PlantDefinition definition)
        {
            definition = null;
            if (string.IsNullOrWhiteSpace(idOrName))
            {
                return false;
            }

            string trimmed = idOrName.Trim();
            for (int i = 0; i < plants.Count; i++)
            {
                PlantDefinition current = plants[i];
                if (current == null)
                {
                    continue;
                }

                if (string.Equals(current.PlantId, trimmed, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(current.DisplayName, trimmed, StringComparison.OrdinalIgnoreCase))
                {
                    definition = current;
                    return true;
                }
            }

            return false;
        }

        public void ReplacePlants(IEnumerable<PlantDefinition> definitions)
        {
            // Copies the input first, so passing this catalog's own Plants list still works after
            // the Clear below.
            if (definitions != null) definitions = new List<PlantDefinition>(definitions);
            plants.Clear();
            if (definitions == null)
            {
                return;
            }

            foreach (PlantDefinition definition in definitions)
            {
                // First appearance order is kept; nulls and repeated references are dropped.
                if (definition != null && !plants.Contains(definition))
                {
                    plants.Add(definition);
                }
            }
        }
    }
}
