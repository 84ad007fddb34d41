// Stand-in for LootLocker's SDK (an online guest sign-in and leaderboard service; not rebuilt): answers in process.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using UnityEngine;

namespace LootLocker.Requests
{
    /// <summary>In-process stand-in for LootLocker's guest sessions and leaderboards: no network and no
    /// address. A guest session answers with a local player id (kept in PlayerPrefs, so the same guest
    /// returns after a restart); submitted scores are kept per leaderboard key, the best score per member,
    /// ranked by score descending (ties: the earlier submission first), in
    /// `&lt;Application.persistentDataPath&gt;/lootlocker_boards.json`, as the server keeps them: read on first
    /// use, written after each submit. Every call completes through its callback before it returns.</summary>
    public static class LootLockerSDKManager
    {
        private const string GuestIdKey = "LootLockerGuestPlayerID";
        private const string BoardsFileName = "lootlocker_boards.json";

        private static readonly JsonSerializerOptions FileOptions = new JsonSerializerOptions
        {
            IncludeFields = true,
            WriteIndented = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        private sealed class Entry
        {
            public string memberId;
            public int score;
            public string metadata;
            public long order;
            public LootLockerPlayer player;
        }

        private static readonly Dictionary<string, List<Entry>> boards = new Dictionary<string, List<Entry>>(StringComparer.Ordinal);
        private static bool boardsLoaded;
        private static long submissionCounter;
        private static LootLockerGuestSessionResponse session;

        public static void StartGuestSession(Action<LootLockerGuestSessionResponse> onComplete, string forPlayerWithUlid = null)
        {
            string identifier = PlayerPrefs.GetString(GuestIdKey, string.Empty);
            bool seenBefore = !string.IsNullOrEmpty(identifier);
            if (!seenBefore)
            {
                // The identifier is made locally from a new GUID, where LootLocker's server
                // creates one for a new guest.
                identifier = Guid.NewGuid().ToString("N");
                PlayerPrefs.SetString(GuestIdKey, identifier);
                PlayerPrefs.Save();
            }

            // player_ulid and public_uid are derived from that identifier here, where the service
            // assigns both itself.
            session = new LootLockerGuestSessionResponse
            {
                success = true,
                player_identifier = identifier,
                player_ulid = "guest-" + identifier,
                public_uid = identifier.Length > 8 ? identifier.Substring(0, 8).ToUpperInvariant() : identifier.ToUpperInvariant(),
                seen_before = seenBefore,
            };
            onComplete?.Invoke(session);
        }

        public static void SubmitScore(string memberId, int score, string leaderboardKey, string metadata, Action<LootLockerSubmitScoreResponse> onComplete)
        {
            if (session == null)
            {
                onComplete?.Invoke(Fail<LootLockerSubmitScoreResponse>(401, "No active session"));
                return;
            }

            if (string.IsNullOrEmpty(leaderboardKey))
            {
                onComplete?.Invoke(Fail<LootLockerSubmitScoreResponse>(404, "Leaderboard not found"));
                return;
            }

            string member = ResolveMember(memberId);
            List<Entry> board = Board(leaderboardKey);
            Entry entry = board.Find(e => e.memberId == member);
            if (entry == null)
            {
                entry = new Entry { memberId = member, score = score, metadata = metadata ?? string.Empty, order = ++submissionCounter };
                board.Add(entry);
            }
            else if (score > entry.score)
            {
                entry.score = score;
                entry.metadata = metadata ?? string.Empty;
                entry.order = ++submissionCounter;
            }

            entry.player = member == session.player_ulid ? CurrentPlayer() : entry.player;
            Sort(board);
            SaveBoards();
            onComplete?.Invoke(new LootLockerSubmitScoreResponse { success = true });
        }

        /// <summary>Up to count entries ranked after rank `after` (0 = from the top).</summary>
        public static void GetScoreList(string leaderboardKey, int count, int after, Action<LootLockerGetScoreListResponse> onComplete)
        {
            if (session == null)
            {
                onComplete?.Invoke(Fail<LootLockerGetScoreListResponse>(401, "No active session"));
                return;
            }

            List<Entry> board = Board(leaderboardKey);
            int start = Math.Max(0, after);
            int take = Math.Max(0, Math.Min(count, board.Count - start));
            var items = new LootLockerLeaderboardMember[take];
            for (int i = 0; i < take; i++) items[i] = ToMember(board[start + i], start + i + 1);
            onComplete?.Invoke(new LootLockerGetScoreListResponse
            {
                success = true,
                items = items,
            });
        }

        /// <summary>The member's rank and score ("" = the signed-in guest); rank 0 when not on the board.</summary>
        public static void GetMemberRank(string leaderboardKey, string memberId, Action<LootLockerGetMemberRankResponse> onComplete)
        {
            if (session == null)
            {
                onComplete?.Invoke(Fail<LootLockerGetMemberRankResponse>(401, "No active session"));
                return;
            }

            string member = ResolveMember(memberId);
            List<Entry> board = Board(leaderboardKey);
            int index = board.FindIndex(e => e.memberId == member);
            var response = new LootLockerGetMemberRankResponse { success = true };
            if (index >= 0) response.rank = index + 1;

            onComplete?.Invoke(response);
        }

        /// <summary>Forgets the session and the scores read so far (a fresh start for tools and tests); the
        /// boards are read again from the data folder on their next use.</summary>
        public static void ResetStandIn()
        {
            boards.Clear();
            boardsLoaded = false;
            session = null;
            submissionCounter = 0;
        }

        private static string ResolveMember(string memberId)
            => string.IsNullOrEmpty(memberId) ? session.player_ulid : memberId;

        private static LootLockerPlayer CurrentPlayer() => new LootLockerPlayer
        {
            public_uid = session.public_uid,
            ulid = session.player_ulid,
        };

        private static string BoardsPath => string.IsNullOrEmpty(Application.persistentDataPath)
            ? null
            : Path.Combine(Application.persistentDataPath, BoardsFileName);

        private static void LoadBoards()
        {
            boardsLoaded = true;
            string path = BoardsPath;
            if (path == null || !File.Exists(path)) return;
            try
            {
                var stored = JsonSerializer.Deserialize<Dictionary<string, List<Entry>>>(File.ReadAllText(path), FileOptions);
                foreach (KeyValuePair<string, List<Entry>> pair in stored ?? new Dictionary<string, List<Entry>>())
                {
                    boards[pair.Key] = pair.Value ?? new List<Entry>();
                    foreach (Entry entry in boards[pair.Key]) submissionCounter = Math.Max(submissionCounter, entry.order);
                }
            }
            catch (Exception exception) when (exception is JsonException || exception is IOException || exception is UnauthorizedAccessException)
            {
                Debug.LogWarning("LootLocker: could not read " + path + ": " + exception.Message);
            }
        }

        private static void SaveBoards()
        {
            string path = BoardsPath;
            if (path == null) return;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonSerializer.Serialize(boards, FileOptions));
        }

        private static List<Entry> Board(string key)
        {
            if (!boardsLoaded) LoadBoards();
            key ??= string.Empty;
            if (!boards.TryGetValue(key, out List<Entry> board))
            {
                board = new List<Entry>();
                boards[key] = board;
            }

            return board;
        }

        private static void Sort(List<Entry> board)
            => board.Sort((a, b) => a.score != b.score ? b.score.CompareTo(a.score) : a.order.CompareTo(b.order));

        private static LootLockerLeaderboardMember ToMember(Entry entry, int rank) => new LootLockerLeaderboardMember
        {
            member_id = entry.memberId,
            rank = rank,
            score = entry.score,
            metadata = entry.metadata,
            player = entry.player,
        };

        private static T Fail<T>(int status, string message) where T : LootLockerResponse, new() => new T
        {
            success = false,
            errorData = new LootLockerErrorData { code = status.ToString(CultureInfo.InvariantCulture), message = message },
        };
    }
}
