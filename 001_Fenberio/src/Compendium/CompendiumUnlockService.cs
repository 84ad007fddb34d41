/*
 * Keeps each compendium entry's unlocked, new, favorite and prefill-seed flags in PlayerPrefs.
 * Each flag's key is built from a prefix, the category name and the trimmed, lower-cased id. Reads
 * go through an in-memory int cache, so each key hits PlayerPrefs at most once per session. Writes
 * update both PlayerPrefs and the cache, then save. An entry also counts as unlocked when the
 * default catalog marks it unlocked by default. The Unlocked and FavoriteChanged events fire only
 * on real changes. All caches are cleared at subsystem registration.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Fenberio.Compendium
{
    /// <summary>Compendium 完全解锁状态。仅本地档，不随联机状态在 peer 间同步。</summary>
    public static class CompendiumUnlockService
    {
        private const string KeyPrefix = "Fenberio.Compendium.";
        private const string NewKeyPrefix = "Fenberio.Compendium.New.";
        private const string FavoriteKeyPrefix = "Fenberio.Compendium.Favorite.";
        private const string PrefillSeedKeyPrefix = "Fenberio.Compendium.PrefillSeed.";
        /// <summary>
        /// Keyed on the raw id, so " Foo " and "foo" take two cache slots that resolve to the same
        /// key string.
        /// </summary>
        private static readonly Dictionary<(string Prefix, CompendiumCategory Category, string Id), string> keyCache =
            new Dictionary<(string, CompendiumCategory, string), string>(4096);
        /// <summary>
        /// Never invalidated during a session, so catalog edits made during play are not seen here.
        /// </summary>
        private static readonly Dictionary<(CompendiumCategory Category, string Id), bool> defaultUnlockCache =
            new Dictionary<(CompendiumCategory, string), bool>(2048);
        /// <summary>
        /// Holds 0 for missing or deleted keys. Values written to these keys without going through
        /// this class are not picked up once a key is cached.
        /// </summary>
        private static readonly Dictionary<string, int> storedIntCache = new Dictionary<string, int>(4096);

        public static event Action<CompendiumCategory, string> Unlocked;
        public static event Action<CompendiumCategory, string, bool> FavoriteChanged;

        public static bool IsUnlocked(CompendiumCategory category, string id)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                return false;
            }
            // The stored flag is checked first. The catalog default is consulted only when the
            // flag is 0.
            if (GetStoredInt(GetKey(category, id)) != 0)
            {
                return true;
            }

            return IsUnlockedByDefault(category, id);
        }

        private static bool IsUnlockedByDefault(CompendiumCategory category, string id)
        {
            var cacheKey = (category, id);
            if (defaultUnlockCache.TryGetValue(cacheKey, out bool cached))
            {
                return cached;
            }

            // The catalog lookup uses the id untrimmed, while stored keys are trimmed, so " Foo "
            // can match a stored flag but not a catalog row.
            bool resolved = CompendiumCatalog.LoadDefault() is { } catalog &&
                catalog.Find(category, id) is { UnlockedByDefault: true };
            defaultUnlockCache[cacheKey] = resolved;
            return resolved;
        }

        /// <returns>状态首次从锁定变为完全解锁时为 true。</returns>
        public static bool Unlock(CompendiumCategory category, string id)
        {
            // Entries that are unlocked by default count as already unlocked here, so they never
            // get a new flag or an Unlocked event from this call.
            if (string.IsNullOrWhiteSpace(id) || IsUnlocked(category, id))
            {
                return false;
            }

            SetStoredInt(GetKey(category, id), 1);
            SetStoredInt(GetNewKey(category, id), 1);
            // The flags are saved before the event fires, so listeners read persisted state.
            PlayerPrefs.Save();
            Unlocked?.Invoke(category, id);
            return true;
        }

        public static bool IsNew(CompendiumCategory category, string id)
        {
            // Requires the entry to be unlocked as well, so a leftover new flag on a locked entry
            // reads as not new.
            return !string.IsNullOrWhiteSpace(id) &&
                GetStoredInt(GetNewKey(category, id)) != 0 &&
                IsUnlocked(category, id);
        }

        public static bool MarkSeen(CompendiumCategory category, string id)
        {
            // Returns false, and skips the save, when there is no new flag to clear.
            if (string.IsNullOrWhiteSpace(id) || GetStoredInt(GetNewKey(category, id)) == 0)
                return false;
            DeleteStoredKey(GetNewKey(category, id));
            PlayerPrefs.Save();
            return true;
        }

        public static bool IsFavorite(CompendiumCategory category, string id)
        {
            return !string.IsNullOrWhiteSpace(id) &&
                GetStoredInt(GetFavoriteKey(category, id)) != 0;
        }

        public static bool SetFavorite(CompendiumCategory category, string id, bool favorite)
        {
            // Setting the current value again writes nothing and raises no event.
            if (string.IsNullOrWhiteSpace(id) || IsFavorite(category, id) == favorite)
                return false;
            if (favorite)
                SetStoredInt(GetFavoriteKey(category, id), 1);
            else
                DeleteStoredKey(GetFavoriteKey(category, id));
            PlayerPrefs.Save();
            FavoriteChanged?.Invoke(category, id, favorite);
            return true;
        }

        public static bool ToggleFavorite(CompendiumCategory category, string id)
        {
            bool favorite = !IsFavorite(category, id);
            SetFavorite(category, id, favorite);
            return favorite;
        }

        /// <summary>
        /// Clears the stored flags but keeps the prefill seed, so EnsurePrefilledUnlocks will not
        /// re-unlock the entry. An entry that is unlocked by default still reads as unlocked
        /// afterwards. No event is raised.
        /// </summary>
        public static void Lock(CompendiumCategory category, string id)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                return;
            }
            DeleteStoredKey(GetKey(category, id));
            DeleteStoredKey(GetNewKey(category, id));
            DeleteStoredKey(GetFavoriteKey(category, id));
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Returns how many entries became newly unlocked. A null category means every category.
        /// Blank-id rows and entries already unlocked, including those unlocked by default, are not
        /// counted.
        /// </summary>
        public static int UnlockAll(CompendiumCategory? category = null)
        {
            var catalog = CompendiumCatalog.LoadDefault();
            if (catalog == null)
            {
                return 0;
            }

            int changed = 0;
            for (int index = 0; index < catalog.Entries.Count; index++)
            {
                CompendiumEntry entry = catalog.Entries[index];
                if (entry == null || (category.HasValue && entry.Category != category.Value))
                {
                    continue;
                }

                if (Unlock(entry.Category, entry.Id))
                {
                    changed++;
                }
            }
            return changed;
        }

        private static string GetKey(CompendiumCategory category, string id)
        {
            return GetCachedKey(KeyPrefix, category, id);
        }

        private static string GetNewKey(CompendiumCategory category, string id)
        {
            return GetCachedKey(NewKeyPrefix, category, id);
        }

        private static string GetFavoriteKey(CompendiumCategory category, string id)
        {
            return GetCachedKey(FavoriteKeyPrefix, category, id);
        }

        private static string GetPrefillSeedKey(CompendiumCategory category, string id)
        {
            return GetCachedKey(PrefillSeedKeyPrefix, category, id);
        }

        /// <summary>
        /// 按显式配置表预填已解锁状态。只为每个条目写一次种子键，
        /// 防止本地明确锁定覆盖 Inspector 预设。
        /// </summary>
        public static int EnsurePrefilledUnlocks(IReadOnlyList<CompendiumPrefilledUnlock> entries)
        {
            if (entries == null || entries.Count == 0)
            {
                return 0;
            }

            bool changed = false;
            int count = 0;
            for (int index = 0; index < entries.Count; index++)
            {
                CompendiumPrefilledUnlock entry = entries[index];
                // PlantPart entries are never prefilled.
                if (entry == null || entry.Category == CompendiumCategory.PlantPart ||
                    string.IsNullOrWhiteSpace(entry.Id))
                {
                    continue;
                }
                // The same entry spelled with different spacing or case shares one seed key, so it
                // is seeded only once.
                string id = entry.Id.Trim();
                string seedKey = GetPrefillSeedKey(entry.Category, id);
                // Once seeded, an entry is skipped for good, so a later Lock is not undone.
                if (GetStoredInt(seedKey) != 0)
                {
                    continue;
                }
                // Writes the flags directly instead of calling Unlock. This raises no Unlocked
                // event and sets the new flag even if the entry was already unlocked.
                SetStoredInt(GetKey(entry.Category, id), 1);
                SetStoredInt(GetNewKey(entry.Category, id), 1);
                SetStoredInt(seedKey, 1);
                changed = true;
                count++;
            }

            if (changed)
            {
                PlayerPrefs.Save();
            }
            return count;
        }
        /// <summary>
        /// Callers reject blank ids before reaching here, because Trim is called on id.
        /// </summary>
        private static string GetCachedKey(string prefix, CompendiumCategory category, string id)
        {
            var cacheKey = (prefix, category, id);
            if (keyCache.TryGetValue(cacheKey, out string cached))
            {
                return cached;
            }

            // Category name plus the trimmed, lower-cased id. Event with " Foo " gives
            // "Fenberio.Compendium.Event.foo".
            string resolved = prefix + category + "." + id.Trim().ToLowerInvariant();
            keyCache[cacheKey] = resolved;
            return resolved;
        }

        private static int GetStoredInt(string key)
        {
            if (storedIntCache.TryGetValue(key, out int cached))
            {
                return cached;
            }

            // A missing key is cached as 0, so later misses also avoid PlayerPrefs.
            int value = PlayerPrefs.GetInt(key, 0);
            storedIntCache[key] = value;
            return value;
        }

        private static void SetStoredInt(string key, int value)
        {
            PlayerPrefs.SetInt(key, value);
            storedIntCache[key] = value;
        }

        private static void DeleteStoredKey(string key)
        {
            PlayerPrefs.DeleteKey(key);
            // Caches 0 so that the next read reports the key as absent without querying
            // PlayerPrefs.
            storedIntCache[key] = 0;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetRuntimeCaches()
        {
            keyCache.Clear();
            defaultUnlockCache.Clear();
            storedIntCache.Clear();
        }
    }
}
