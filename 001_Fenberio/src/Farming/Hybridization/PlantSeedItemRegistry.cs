/*
 * Hands out one runtime seed item per plant appearance mapping, building it on first request from
 * the mapping's name and sprite and reusing it from a static dictionary afterwards. A plant only
 * gets a seed when its hybridization settings resolve a configured, named mapping for its head,
 * body and root parts. The catalog helpers walk the default plant catalog to gather every native
 * seed, or to find the seed for one exact part combination.
 */
using System;
using System.Collections.Generic;
using Fenberio.Inventory;
using UnityEngine;

namespace Fenberio.Farming.Hybridization
{
    public static class PlantSeedItemRegistry
    {
        private static readonly Dictionary<PlantHybridAppearanceMapping, ItemDefinition> ItemsByMapping = new Dictionary<PlantHybridAppearanceMapping, ItemDefinition>();

        /// <summary>
        /// Clears the cache as play starts, so items from an earlier session are not reused when
        /// the domain is not reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetRuntimeState()
        {
            ItemsByMapping.Clear();
        }

        public static ItemDefinition GetOrCreate(PlantDefinition plant)
        {
            if (!TryResolveMapping(plant, out PlantHybridAppearanceMapping mapping))
            {
                return null;
            }
            // A cached item that Unity has destroyed compares equal to null and is rebuilt.
            if (!ItemsByMapping.TryGetValue(mapping, out ItemDefinition item) || item == null)
            {
                // Falls back to the plant's id when the mapping has no id of its own.
                string id = string.IsNullOrWhiteSpace(mapping.Id)
                    ? "seed." + plant.PlantId
                    : "seed." + mapping.Id;
                string displayName = mapping.DisplayName;
                item = ItemDefinition.CreateRuntime(
                    id,
                    displayName,
                    ItemKind.Seed,
                    mapping.Sprite,
                    9,
                    ItemAcquisitionDestination.InventoryStorage);
                item.name = displayName;
                // DontSave keeps this runtime-created item out of saved scenes and assets.
                item.hideFlags = HideFlags.DontSave;
                ItemsByMapping[mapping] = item;
            }
            // Runs on every call, so plants that share one mapping share the same item, configured
            // with whichever plant was passed last.
            item.RefreshRuntimePresentation(mapping.DisplayName, mapping.Sprite);
            item.ConfigureSeedSource(plant);
            return item;
        }

        public static void AppendNativeSeeds(ICollection<ItemDefinition> destination)
        {
            if (destination == null)
            {
                throw new ArgumentNullException(nameof(destination));
            }
            PlantCatalog catalog = PlantCatalog.LoadDefault();
            if (catalog == null)
            {
                return;
            }
            for (int i = 0; i < catalog.Plants.Count; i++)
            {
                ItemDefinition seed = GetOrCreate(catalog.Plants[i]);
                // Contains skips items already present, including one item reached from two plants
                // that share a mapping.
                if (seed != null && !destination.Contains(seed)) destination.Add(seed);
            }
        }

        public static bool TryResolveMapping(PlantDefinition plant, out PlantHybridAppearanceMapping mapping)
        {
            mapping = null;
            if (plant == null) return false;
            PlantHybridizationSettings settings = plant.RarityBalanceSettings;
            return settings != null
                && settings.TryGetCombinationAppearance(plant.HeadPartAsset, plant.BodyPartAsset, plant.RootPartAsset, out mapping)
                && mapping != null
                && mapping.IsConfigured
                && !string.IsNullOrWhiteSpace(mapping.DisplayName);
        }

        public static ItemDefinition TryGetNativeSeed(PlantHybridPartAsset head, PlantHybridPartAsset body, PlantHybridPartAsset root)
        {
            PlantCatalog catalog = PlantCatalog.LoadDefault();
            if (catalog == null) return null;
            for (int i = 0; i < catalog.Plants.Count; i++)
            {
                PlantDefinition plant = catalog.Plants[i];
                // Parts are compared by reference and the first matching plant in catalog order
                // wins; if its mapping does not resolve, null is returned without trying later
                // plants.
                if (plant == null || plant.HeadPartAsset != head || plant.BodyPartAsset != body || plant.RootPartAsset != root) continue;
                return GetOrCreate(plant);
            }
            return null;
        }
    }
}
