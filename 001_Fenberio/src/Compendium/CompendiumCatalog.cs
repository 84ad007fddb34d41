/*
 * Holds a designer-edited list of compendium entries, each keyed by a category and a string id.
 * Find answers lookups from a dictionary that is built lazily on first use and compares ids
 * case-insensitively. OnValidate discards that dictionary so that editor changes rebuild it.
 * LoadDefault loads the catalog once from Resources and keeps it in a static field. Enumerate
 * scans the raw list in order.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Fenberio.Compendium
{
    /// <summary>
    /// A single catalog row. Configure overwrites every field at once, so any field a caller passes
    /// as null or default replaces the stored value.
    /// </summary>
    [Serializable]
    public sealed class CompendiumEntry
    {
        [SerializeField] private CompendiumCategory category;
        [SerializeField] private string id;
        [SerializeField] private string displayName;
        [SerializeField] private Sprite icon;
        [SerializeField, TextArea(2, 5)] private string description;
        [SerializeField] private bool unlockedByDefault;
        public CompendiumCategory Category => category;
        public string Id => id;
        public string DisplayName => displayName;
        public Sprite Icon => icon;
        public string Description => description;
        public bool UnlockedByDefault => unlockedByDefault;
        public void Configure(
            CompendiumCategory entryCategory,
            string entryId,
            string entryName,
            Sprite entryIcon,
            string entryDescription,
            bool defaultUnlocked)
        {
            category = entryCategory;
            id = entryId;
            displayName = entryName;
            icon = entryIcon;
            description = entryDescription;
            unlockedByDefault = defaultUnlocked;
        }
    }

    /// <summary>
    /// A category and id pair, read by CompendiumUnlockService.EnsurePrefilledUnlocks to seed
    /// unlock flags.
    /// </summary>
    [Serializable]
    public sealed class CompendiumPrefilledUnlock
    {
        [SerializeField] private CompendiumCategory category;
        [SerializeField] private string id;
        public CompendiumCategory Category => category;
        public string Id => id;
    }

    /// <summary>Compendium 条目数据表。</summary>
    [CreateAssetMenu(fileName = "CompendiumCatalog", menuName = "Fenberio/Compendium/Compendium Catalog")]
    public sealed class CompendiumCatalog : ScriptableObject
    {
        private const string DefaultResourcePath = "Catalogs/CompendiumCatalog";

        /// <summary>
        /// Stays null if the Resources load fails, so each later LoadDefault call tries the load
        /// again.
        /// </summary>
        private static CompendiumCatalog cachedDefault;
        /// <summary>
        /// Not serialized. It is rebuilt from entries by EnsureLookup after load or after
        /// OnValidate clears it.
        /// </summary>
        private Dictionary<(CompendiumCategory Category, string Id), CompendiumEntry> idLookup;

        [SerializeField] private List<CompendiumEntry> entries = new List<CompendiumEntry>();

        public IReadOnlyList<CompendiumEntry> Entries => entries;

        public static CompendiumCatalog LoadDefault()
        {
            return cachedDefault != null
                ? cachedDefault
                : (cachedDefault = Resources.Load<CompendiumCatalog>(DefaultResourcePath));
        }

        private void EnsureLookup()
        {
            if (idLookup != null)
            {
                return;
            }
            // The comparer makes "Boss" and "boss" the same key within a category, but the same id
            // in two categories gives two different keys.
            idLookup = new Dictionary<(CompendiumCategory, string), CompendiumEntry>(
                entries.Count, CategoryIdComparer.Instance);
            for (int index = 0; index < entries.Count; index++)
            {
                CompendiumEntry entry = entries[index];
                // Null rows and blank ids are left out of the lookup, though Entries and Enumerate
                // still return them.
                if (entry == null || string.IsNullOrWhiteSpace(entry.Id))
                    continue;
                // The indexer is used so duplicates do not throw. If "Boss" and "boss" share a
                // category, the later row wins.
                idLookup[(entry.Category, entry.Id)] = entry;
            }
        }

        public CompendiumEntry Find(CompendiumCategory category, string idOrName)
        {
            if (string.IsNullOrWhiteSpace(idOrName))
                return null;

            EnsureLookup();
            // Ids are matched exactly apart from case, with no trimming, so " boss " does not find
            // "boss".
            idLookup.TryGetValue((category, idOrName), out CompendiumEntry entry);
            return entry;
        }

        private void OnValidate()
        {
            // Forces the lookup to rebuild after the asset is edited.
            idLookup = null;
        }

        private sealed class CategoryIdComparer : IEqualityComparer<(CompendiumCategory Category, string Id)>
        {
            public static readonly CategoryIdComparer Instance = new CategoryIdComparer();

            public bool Equals((CompendiumCategory Category, string Id) x,
                (CompendiumCategory Category, string Id) y)
            {
                return x.Category == y.Category &&
                    string.Equals(x.Id, y.Id, StringComparison.OrdinalIgnoreCase);
            }

            public int GetHashCode((CompendiumCategory Category, string Id) obj)
            {
                unchecked
                {
                    // Multiplies the category and XORs it with a case-insensitive string hash,
                    // which keeps the hash consistent with Equals. A null id contributes 0.
                    return ((int)obj.Category * 397) ^
                        (obj.Id != null ? StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Id) : 0);
                }
            }
        }

        /// <summary>
        /// Yields lazily in list order without using the lookup, so duplicates and blank-id rows
        /// are included.
        /// </summary>
        public IEnumerable<CompendiumEntry> Enumerate(CompendiumCategory category)
        {
            for (int index = 0; index < entries.Count; index++)
            {
                CompendiumEntry entry = entries[index];
                if (entry != null && entry.Category == category)
                    yield return entry;
            }
        }
    }
}
