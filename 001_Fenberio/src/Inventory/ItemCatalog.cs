/*
 * Holds the serialized list of item definitions as an asset loaded from Resources, and builds a
 * fresh view merged with runtime-registered seeds each time Items is read. Lookup and validation
 * both work on that merged view, so registered seeds are found and checked alongside configured
 * items. ReplaceItems rebuilds the configured list from any sequence, dropping nulls, duplicates
 * and items of kind None.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Fenberio.Inventory
{
    /// <summary>
    /// Catálogo de itens configurado no inspector e carregado de Resources. A consulta inclui
    /// também as sementes registradas em runtime.
    /// </summary>
    [CreateAssetMenu(fileName = "ItemCatalog", menuName = "Fenberio/Inventory/Item Catalog")]
    public sealed class ItemCatalog : ScriptableObject
    {
        /// <summary>
        /// Path passed to Resources.Load, relative to a Resources folder and without extension.
        /// </summary>
        private const string DefaultResourcePath = "Catalogs/ItemCatalog";

        [SerializeField] private List<ItemDefinition> items = new List<ItemDefinition>();

        /// <summary>
        /// The raw serialized list, which can still contain nulls and kind-None entries that Items
        /// filters out.
        /// </summary>
        public IReadOnlyList<ItemDefinition> ConfiguredItems => items;

        /// <summary>Snapshot somente de leitura: os itens configurados válidos seguidos das
        /// sementes nativas do registro.</summary>
        public IReadOnlyList<ItemDefinition> Items
        {
            get
            {
                // A new list is built on every access, so callers get a snapshot that later
                // catalog changes do not touch; the added capacity is only a preallocation hint
                // for the appended seeds.
                List<ItemDefinition> projected = new List<ItemDefinition>(items.Count + 12);
                for (int i = 0; i < items.Count; i++)
                {
                    ItemDefinition item = items[i];
                    if (item != null && item.Kind != ItemKind.None)
                        projected.Add(item);
                }
                // Configured items come first, so TryFind prefers them over a registered seed with
                // the same ID or name.
                Fenberio.Farming.Hybridization.PlantSeedItemRegistry.AppendNativeSeeds(projected);
                return projected;
            }
        }

        /// <summary>
        /// The list is cleared before the input is checked, so passing null leaves the catalog
        /// empty.
        /// </summary>
        public void ReplaceItems(IEnumerable<ItemDefinition> definitions)
        {
            items.Clear();
            if (definitions == null) return;
            foreach (ItemDefinition definition in definitions)
            {
                if (definition != null && definition.Kind != ItemKind.None &&
                    !items.Contains(definition))
                    items.Add(definition);
            }
        }

        public static ItemCatalog LoadDefault()
        {
            return Resources.Load<ItemCatalog>(DefaultResourcePath);
        }

        /// <summary>
        /// Two passes over one snapshot: a case-insensitive ItemId match wins over any DisplayName
        /// match, even one earlier in the list. The input is trimmed, and blank input fails.
        /// </summary>
        public bool TryFind(string idOrName, out ItemDefinition item)
        {
            item = null;
            if (string.IsNullOrWhiteSpace(idOrName)) return false;
            string target = idOrName.Trim();
            IReadOnlyList<ItemDefinition> snapshot = Items;
            for (int i = 0; i < snapshot.Count; i++)
            {
                ItemDefinition candidate = snapshot[i];
                if (candidate != null && string.Equals(candidate.ItemId, target,
                        StringComparison.OrdinalIgnoreCase))
                {
                    item = candidate;
                    return true;
                }
            }
            for (int i = 0; i < snapshot.Count; i++)
            {
                ItemDefinition candidate = snapshot[i];
                if (candidate != null && string.Equals(candidate.DisplayName, target,
                        StringComparison.OrdinalIgnoreCase))
                {
                    item = candidate;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Stops at the first problem and returns its message. IDs and non-blank names must be
        /// unique ignoring case, while blank display names are allowed.
        /// </summary>
        public bool Validate(out string error)
        {
            HashSet<string> ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            IReadOnlyList<ItemDefinition> snapshot = Items;
            for (int i = 0; i < snapshot.Count; i++)
            {
                ItemDefinition definition = snapshot[i];
                if (definition == null)
                {
                    error = $"Item Catalog entry {i} is empty.";
                    return false;
                }
                if (string.IsNullOrWhiteSpace(definition.ItemId))
                {
                    error = $"{definition.name} has no item ID.";
                    return false;
                }
                if (!ids.Add(definition.ItemId))
                {
                    error = $"Duplicate item ID: {definition.ItemId}.";
                    return false;
                }
                if (!string.IsNullOrWhiteSpace(definition.DisplayName) &&
                    !names.Add(definition.DisplayName))
                {
                    error = $"Duplicate item name: {definition.DisplayName}.";
                    return false;
                }
            }
            error = string.Empty;
            return true;
        }
    }
}
