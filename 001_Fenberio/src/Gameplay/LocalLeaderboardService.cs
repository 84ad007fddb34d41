/*
 * Stores finished runs in a JSON file under the persistent data path and ranks them.
 * RecordOrUpdate loads the whole file and finds the entry by id or creates one. It then refreshes
 * the entry from the settlement and statistics, sorts, trims to the stored limit and writes
 * everything back. Each entry keeps its top damage sources, which save only names and ids and
 * rebuild their sprite lazily through ResolveIcon. Player names are sanitized the same way
 * everywhere and remembered in PlayerPrefs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Fenberio.Appearance;
using Fenberio.Combat;
using Fenberio.Farming;
using UnityEngine;

namespace Fenberio.Gameplay
{
    [Serializable]
    public sealed class LocalLeaderboardDamageSource
    {
        [SerializeField] private RunDamageSourceKind kind;
        [SerializeField] private string sourceId;
        [SerializeField] private string displayName;
        [SerializeField] private float damage;
        [SerializeField] private string iconLookupId;
        [SerializeField] private string iconName;
        /// <summary>
        /// Not serialized, so an entry loaded from JSON starts with this null and ResolveIcon fills
        /// it in.
        /// </summary>
        [NonSerialized] private Sprite runtimeIcon;

        public RunDamageSourceKind Kind => kind;
        public string SourceId => sourceId ?? string.Empty;
        public string DisplayName => displayName ?? string.Empty;
        public float Damage => Mathf.Max(0f, damage);

        public LocalLeaderboardDamageSource(RunDamageBreakdown source, string playerName = null)
        {
            kind = source.Kind;
            sourceId = source.Id ?? string.Empty;
            // For the player's own row, the given player name replaces the source's display name.
            displayName = kind == RunDamageSourceKind.Player && !string.IsNullOrWhiteSpace(playerName)
                ? LocalLeaderboardService.SanitizePlayerName(playerName)
                : source.DisplayName ?? string.Empty;
            damage = Mathf.Max(0f, source.Damage);
            // Player rows look up their icon by the skin id selected when the row is built, not by
            // the source id.
            iconLookupId = kind == RunDamageSourceKind.Player ? CharacterAppearanceSelection.SkinId : sourceId;
            // The sprite name is kept as the last key ResolveIcon tries.
            iconName = source.Icon != null ? source.Icon.name : string.Empty;
            runtimeIcon = source.Icon;
        }

        /// <summary>
        /// Tries the cached sprite first, then the catalog for the source kind: the skin sprite for
        /// the player, the mature-stage sprite for a plant. After that it tries any loaded sprite
        /// with the stored name. The result is cached and may still be null.
        /// </summary>
        public Sprite ResolveIcon()
        {
            if (runtimeIcon != null) return runtimeIcon;

            switch (kind)
            {
                case RunDamageSourceKind.Player:
                {
                    CharacterAppearanceCatalog appearanceCatalog = CharacterAppearanceCatalog.LoadDefault();
                    CharacterSkinDefinition skin = appearanceCatalog != null ? appearanceCatalog.FindSkin(iconLookupId) : null;
                    if (skin != null) runtimeIcon = skin.Sprite;
                    break;
                }
                case RunDamageSourceKind.Plant:
                {
                    PlantCatalog plantCatalog = PlantCatalog.LoadDefault();
                    if (plantCatalog != null && plantCatalog.TryFind(sourceId, out PlantDefinition plant))
                        runtimeIcon = plant.GetStageSprite(PlantStage.Mature);
                    break;
                }
            }

            if (runtimeIcon != null || string.IsNullOrWhiteSpace(iconName)) return runtimeIcon;
            // Only sprites already loaded in memory are searched, and the first exact ordinal name
            // match wins.
            foreach (Sprite sprite in Resources.FindObjectsOfTypeAll<Sprite>())
            {
                if (sprite != null && string.Equals(sprite.name, iconName, StringComparison.Ordinal))
                {
                    runtimeIcon = sprite;
                    break;
                }
            }
            return runtimeIcon;
        }
    }

    [Serializable]
    public sealed class LocalLeaderboardEntry
    {
        public const int MaximumDamageSources = 10;

        [SerializeField] private string entryId;
        [SerializeField] private string playerName;
        [SerializeField] private int dayReached;
        [SerializeField] private float totalDamage;
        [SerializeField] private int enemiesDefeated;
        [SerializeField] private RunSettlementType settlementType;
        [SerializeField] private long completedUtcTicks;
        [SerializeField] private List<LocalLeaderboardDamageSource> damageSources = new();

        public string EntryId => entryId ?? string.Empty;
        public string PlayerName => playerName ?? string.Empty;
        public int DayReached => Mathf.Max(1, dayReached);
        public float TotalDamage => Mathf.Max(0f, totalDamage);
        public int EnemiesDefeated => Mathf.Max(0, enemiesDefeated);
        public RunSettlementType SettlementType => settlementType;
        public long CompletedUtcTicks => completedUtcTicks;
        public bool IsVictory => settlementType == RunSettlementType.Victory;
        /// <summary>
        /// A null list is replaced on first read, so callers never get null.
        /// </summary>
        public IReadOnlyList<LocalLeaderboardDamageSource> DamageSources =>
            damageSources ??= new List<LocalLeaderboardDamageSource>();

        public LocalLeaderboardEntry(string id, string name, RunSettlementContext settlement, RunStatisticsSnapshot statistics)
        {
            Update(name, settlement, statistics);
            entryId = id ?? string.Empty;
        }

        /// <summary>
        /// Overwrites every field except the id and stamps the current UTC time, which is the last
        /// tie-breaker in ranking. Without statistics, the day falls back to the settlement day,
        /// and damage, kills and sources become zero or empty.
        /// </summary>
        public void Update(string name, RunSettlementContext settlement, RunStatisticsSnapshot statistics)
        {
            playerName = LocalLeaderboardService.SanitizePlayerName(name);
            dayReached = statistics != null ? statistics.DayReached : settlement.Day;
            totalDamage = statistics != null ? statistics.TotalDamage : 0f;
            enemiesDefeated = statistics != null ? statistics.EnemiesDefeated : 0;
            settlementType = settlement.Type;
            completedUtcTicks = DateTime.UtcNow.Ticks;
            StoreDamageSources(statistics, playerName);
        }

        private void StoreDamageSources(RunStatisticsSnapshot statistics, string entryPlayerName)
        {
            if (damageSources == null) damageSources = new List<LocalLeaderboardDamageSource>();
            else damageSources.Clear();
            // Null statistics or a null breakdown leave the list empty.
            if (statistics?.DamageBreakdown == null) return;

            var sortedSources = new List<RunDamageBreakdown>();
            for (int index = 0; index < statistics.DamageBreakdown.Count; index++)
            {
                RunDamageBreakdown source = statistics.DamageBreakdown[index];
                if (source != null && source.Damage > 0f) sortedSources.Add(source);
            }

            // Highest damage first. Ties are broken by ordinal display name, so equal-damage
            // sources keep a fixed order.
            sortedSources.Sort((left, right) =>
            {
                int comparison = right.Damage.CompareTo(left.Damage);
                return comparison != 0 ? comparison : string.CompareOrdinal(left.DisplayName, right.DisplayName);
            });

            // Keeps at most MaximumDamageSources rows; zero-damage sources were already dropped
            // above.
            int count = Mathf.Min(MaximumDamageSources, sortedSources.Count);
            for (int index = 0; index < count; index++)
                damageSources.Add(new LocalLeaderboardDamageSource(sortedSources[index], entryPlayerName));
        }
    }

    public static class LocalLeaderboardService
    {
        public const string DefaultPlayerName = "小黑";

        private const string PlayerNameKey = "Fenberio.LocalPlayerName";
        private const string FileName = "local_leaderboard.json";
        private const int MaximumStoredEntries = 1000;

        public static string StoragePath => Path.Combine(Application.persistentDataPath, FileName);
        public static string GetPlayerName(string fallback = null)
        {
            // A saved name wins. The fallback, or the default name when the fallback is blank, is
            // used only if nothing was saved, and either result is sanitized.
            return SanitizePlayerName(PlayerPrefs.GetString(PlayerNameKey, string.IsNullOrWhiteSpace(fallback) ? DefaultPlayerName : fallback));
        }

        public static void SetPlayerName(string playerName)
        {
            PlayerPrefs.SetString(PlayerNameKey, SanitizePlayerName(playerName));
            // Writes the preferences to disk now instead of at application quit.
            PlayerPrefs.Save();
        }

        public static LocalLeaderboardEntry RecordOrUpdate(
            string entryId,
            string playerName,
            RunSettlementContext settlement,
            RunStatisticsSnapshot statistics)
        {
            // A blank id gets a fresh 32-hex-digit GUID; any other id is trimmed. Passing the
            // returned entry's id back later updates the same row instead of adding a new one.
            string resolvedEntryId = string.IsNullOrWhiteSpace(entryId) ? Guid.NewGuid().ToString("N") : entryId.Trim();
            LeaderboardData data = LoadData();

            LocalLeaderboardEntry existingEntry = null;
            for (int index = 0; index < data.entries.Count; index++)
            {
                // Exact, case-sensitive id match; the first hit is reused.
                if (string.Equals(data.entries[index].EntryId, resolvedEntryId, StringComparison.Ordinal))
                {
                    existingEntry = data.entries[index];
                    break;
                }
            }

            if (existingEntry == null)
            {
                existingEntry = new LocalLeaderboardEntry(resolvedEntryId, playerName, settlement, statistics);
                data.entries.Add(existingEntry);
            }
            else
            {
                existingEntry.Update(playerName, settlement, statistics);
            }

            // Sorting comes before trimming, so the rows dropped beyond the cap are the lowest
            // ranked. That can include the entry just recorded, which is still returned.
            SortEntries(data.entries);
            if (data.entries.Count > MaximumStoredEntries)
                data.entries.RemoveRange(MaximumStoredEntries, data.entries.Count - MaximumStoredEntries);

            SaveData(data);
            return existingEntry;
        }

        public static IReadOnlyList<LocalLeaderboardEntry> LoadRankedEntries()
        {
            LeaderboardData data = LoadData();
            SortEntries(data.entries);
            // Each call reads the file again and returns a newly loaded list.
            return data.entries;
        }

        public static int FindRank(IReadOnlyList<LocalLeaderboardEntry> entries, string entryId)
        {
            // Ranks are 1-based positions in the list as given, so the list should already be
            // sorted. -1 means no list, a blank id or no match.
            if (entries == null || string.IsNullOrWhiteSpace(entryId)) return -1;

            for (int index = 0; index < entries.Count; index++)
            {
                if (string.Equals(entries[index].EntryId, entryId, StringComparison.Ordinal))
                    return index + 1;
            }
            return -1;
        }

        public static void SortEntries(List<LocalLeaderboardEntry> entries)
        {
            if (entries == null) return;

            // Null rows are removed first because CompareEntries reads their properties.
            entries.RemoveAll(entry => entry == null);
            entries.Sort(CompareEntries);
        }

        public static string SanitizePlayerName(string playerName)
        {
            string trimmedName = string.IsNullOrWhiteSpace(playerName) ? DefaultPlayerName : playerName.Trim();
            // A blank name becomes the default name; any other name is trimmed and cut to 20
            // UTF-16 characters.
            return trimmedName.Length > 20 ? trimmedName.Substring(0, 20) : trimmedName;
        }

        /// <summary>
        /// Best first: later day, then victory over other outcomes, then more damage, then more
        /// kills, and finally the more recent completion.
        /// </summary>
        private static int CompareEntries(LocalLeaderboardEntry left, LocalLeaderboardEntry right)
        {
            int dayComparison = right.DayReached.CompareTo(left.DayReached);
            if (dayComparison != 0) return dayComparison;

            int outcomeComparison = right.IsVictory.CompareTo(left.IsVictory);
            if (outcomeComparison != 0) return outcomeComparison;

            int damageComparison = right.TotalDamage.CompareTo(left.TotalDamage);
            if (damageComparison != 0) return damageComparison;

            int enemyComparison = right.EnemiesDefeated.CompareTo(left.EnemiesDefeated);
            if (enemyComparison != 0) return enemyComparison;

            return right.CompletedUtcTicks.CompareTo(left.CompletedUtcTicks);
        }

        private static LeaderboardData LoadData()
        {
            try
            {
                // A missing file gives an empty board. A read or parse error is logged and also
                // gives an empty board, which the next save overwrites.
                if (!File.Exists(StoragePath)) return new LeaderboardData();
                return JsonUtility.FromJson<LeaderboardData>(File.ReadAllText(StoragePath)) ?? new LeaderboardData();
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"[LocalLeaderboard] Failed to load local rankings: {exception.Message}");
                return new LeaderboardData();
            }
        }

        private static void SaveData(LeaderboardData data)
        {
            try
            {
                string directoryPath = Path.GetDirectoryName(StoragePath);
                // Creates the folder if needed. Write failures are only logged, so the caller
                // can't tell that the save failed.
                if (!string.IsNullOrEmpty(directoryPath)) Directory.CreateDirectory(directoryPath);
                File.WriteAllText(StoragePath, JsonUtility.ToJson(data, true));
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"[LocalLeaderboard] Failed to save local rankings: {exception.Message}");
            }
        }

        /// <summary>
        /// A wrapper object is needed because JsonUtility can't serialize a bare list at the top
        /// level.
        /// </summary>
        [Serializable]
        private sealed class LeaderboardData
        {
            public List<LocalLeaderboardEntry> entries = new();
        }
    }
}
