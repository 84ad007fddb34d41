/*
 * Keeps a process-wide list of plant definitions that is filled lazily from the default plant
 * catalog. The catalog is loaded the first time `All` is read, or when a seed lookup has no direct
 * plant link. `FindBySeed` first uses the plant linked on the seed item and adds it to the list.
 * Otherwise it scans the list and drops null entries as it goes. At subsystem registration the
 * list and the load flag are cleared, so each play session starts empty and loads the catalog
 * again.
 */
using System.Collections.Generic;
using Fenberio.Inventory;
using UnityEngine;

namespace Fenberio.Farming
{
    public static class PlantRegistry
    {
        private static readonly List<PlantDefinition> Definitions = new();
        private static bool catalogLoaded;

        public static IReadOnlyList<PlantDefinition> All
        {
            get
            {
                EnsureCatalogLoaded();
                return Definitions;
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetRuntimeState()
        {
            Definitions.Clear();
            catalogLoaded = false;
        }

        internal static void Register(PlantDefinition definition)
        {
            // Duplicates are rejected by a linear `Contains` check, so registering the same
            // definition twice leaves one entry.
            if (definition != null && !Definitions.Contains(definition))
            {
                Definitions.Add(definition);
            }
        }

        internal static void Unregister(PlantDefinition definition)
        {
            if (definition != null)
            {
                Definitions.Remove(definition);
            }
        }

        public static PlantDefinition FindBySeed(ItemDefinition seed)
        {
            if (seed == null)
            {
                return null;
            }

            if (seed.SeedSourcePlant != null)
            {
                // Registering the linked plant makes it appear in `All` even if the catalog never
                // listed it.
                Register(seed.SeedSourcePlant);
                return seed.SeedSourcePlant;
            }

            EnsureCatalogLoaded();
            // Iterating backwards lets `RemoveAt` drop null entries without skipping the next
            // item. When two definitions share a seed, the one registered last wins.
            for (int i = Definitions.Count - 1; i >= 0; i--)
            {
                PlantDefinition definition = Definitions[i];
                if (definition == null)
                {
                    Definitions.RemoveAt(i);
                }
                else if (definition.SeedItem == seed)
                {
                    return definition;
                }
            }

            return null;
        }

        private static void EnsureCatalogLoaded()
        {
            if (catalogLoaded)
            {
                return;
            }

            // The flag is set before loading, so a missing catalog is not retried on every call.
            catalogLoaded = true;
            PlantCatalog catalog = PlantCatalog.LoadDefault();
            if (catalog == null)
            {
                return;
            }

            for (int i = 0; i < catalog.Plants.Count; i++)
            {
                Register(catalog.Plants[i]);
            }
        }
    }
}
