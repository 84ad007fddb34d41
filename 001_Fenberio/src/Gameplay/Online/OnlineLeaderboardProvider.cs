/*
 * Talks to LootLocker for a single fixed leaderboard: it submits an encoded score with a small
 * JSON metadata string, fetches the top entries, and looks up the current player's rank. Each call
 * first checks IsSessionActive, which only code in the same assembly can set. Failures never throw
 * to the caller; they report false, an empty list or -1 through the callback. BuildMetadata writes
 * the metadata and ParsePlayerName reads it back by plain text search, so both must keep the exact
 * "playerName":" layout.
 */
using System;
using System.Collections.Generic;
using LootLocker.Requests;
using UnityEngine;

namespace Fenberio.Gameplay.Online
{
    /// <summary>
    /// 全球排行榜的 LootLocker REST 访问层。
    /// 只负责与远端 leaderboard 交互，不碰本地缓存。
    /// </summary>
    public static class OnlineLeaderboardProvider
    {
        public const string LeaderboardKey = "midetian_leaderboard";
        /// <summary>
        /// GetScoreList requests this many entries starting at offset 0, so only the first page is
        /// ever read.
        /// </summary>
        public const int FetchCount = 50;

        /// <summary>当前是否已有可用的 LootLocker session。</summary>
        public static bool IsSessionActive { get; internal set; }

        /// <summary>当前玩家的 LootLocker player id。</summary>
        public static string CurrentPlayerId { get; internal set; }

        /// <summary>
        /// 上传一次通关分数到全球排行榜。
        /// </summary>
        public static void SubmitScore(
            int dayReached,
            bool isVictory,
            float totalDamage,
            string playerName,
            IReadOnlyList<string> plantIds = null,
            bool isEndless = false,
            Action<bool> onComplete = null)
        {
            // Without a session no request is sent and the callback runs at once with false.
            if (!IsSessionActive)
            {
                onComplete?.Invoke(false);
                return;
            }

            // Day, victory, damage and endless mode are packed into one int; DecodeMember reverses
            // this with DecodeScore, so the two must stay matched.
            int encodedScore = GlobalLeaderboardEntry.EncodeScore(dayReached, isVictory, totalDamage, isEndless);
            string metadata = BuildMetadata(playerName, plantIds);

            LootLockerSDKManager.SubmitScore(
                "",
                encodedScore,
                LeaderboardKey,
                metadata,
                response =>
                {
                    // The result reaches onComplete only through the SDK response callback; a null
                    // or unsuccessful response is logged and reported as false.
                    if (response == null || !response.success)
                    {
                        Debug.LogWarning($"[OnlineLeaderboard] SubmitScore failed: {response?.errorData?.ToString() ?? "null response"}");
                        onComplete?.Invoke(false);
                        return;
                    }

                    onComplete?.Invoke(true);
                });
        }

        /// <summary>
        /// 拉取全球前列排行榜。
        /// </summary>
        public static void GetTopEntries(Action<bool, IReadOnlyList<GlobalLeaderboardEntry>> onComplete)
        {
            if (!IsSessionActive)
            {
                onComplete?.Invoke(false, Array.Empty<GlobalLeaderboardEntry>());
                return;
            }

            LootLockerSDKManager.GetScoreList(
                LeaderboardKey,
                FetchCount,
                0,
                (LootLockerGetScoreListResponse response) =>
                {
                    // A missing items array counts as a failure, the same as a null response.
                    if (response == null || !response.success || response.items == null)
                    {
                        Debug.LogWarning($"[OnlineLeaderboard] GetScoreList failed: {response?.errorData?.ToString() ?? "null response"}");
                        onComplete?.Invoke(false, Array.Empty<GlobalLeaderboardEntry>());
                        return;
                    }

                    var list = new List<GlobalLeaderboardEntry>(response.items.Length);
                    for (int i = 0; i < response.items.Length; i++)
                    {
                        var member = response.items[i];
                        // Null members and entries that fail to decode are skipped, so the list
                        // can be shorter than items.Length.
                        if (member == null)
                            continue;

                        GlobalLeaderboardEntry entry = DecodeMember(member);
                        if (entry != null)
                            list.Add(entry);
                    }

                    onComplete?.Invoke(true, list);
                });
        }

        /// <summary>
        /// 查询当前玩家在全球榜中的名次，失败时返回 -1。
        /// </summary>
        public static void GetCurrentPlayerRank(Action<int> onComplete)
        {
            // Without a player id the lookup is skipped, so -1 means no session, no id or a failed
            // request.
            if (!IsSessionActive || string.IsNullOrWhiteSpace(CurrentPlayerId))
            {
                onComplete?.Invoke(-1);
                return;
            }

            LootLockerSDKManager.GetMemberRank(
                LeaderboardKey,
                "",
                response =>
                {
                    if (response == null || !response.success)
                    {
                        onComplete?.Invoke(-1);
                        return;
                    }

                    onComplete?.Invoke(response.rank);
                });
        }

        private static GlobalLeaderboardEntry DecodeMember(LootLockerLeaderboardMember member)
        {
            GlobalLeaderboardEntry.DecodeScore(member.score, out int dayReached, out bool isVictory, out int totalDamage, out bool isEndless);
            // When player data is present, ulid is preferred, then public_uid, then an empty
            // string; member_id is used only when player is null.
            string playerId = member.player != null ? (member.player.ulid ?? member.player.public_uid ?? string.Empty) : member.member_id;
            string playerName = ParsePlayerName(member.metadata);
            return new GlobalLeaderboardEntry(playerId, playerName, dayReached, isVictory, totalDamage, member.rank, isEndless);
        }

        private static string ParsePlayerName(string metadata)
        {
            // "玩家" is returned for blank metadata, a missing key, an unterminated value or any
            // exception.
            if (string.IsNullOrWhiteSpace(metadata))
                return "玩家";

            try
            {
                const string pattern = "\"playerName\":\"";
                int start = metadata.IndexOf(pattern);
                if (start < 0)
                    return "玩家";

                start += pattern.Length;
                // The name ends at the next double quote. For
                // {"playerName":"Ann","plantIds":["a"]}, start points just past the pattern and
                // end at the quote after Ann, which gives "Ann".
                int end = metadata.IndexOf('"', start);
                if (end < 0)
                    return "玩家";

                return metadata.Substring(start, end - start);
            }
            catch
            {
                return "玩家";
            }
        }

        private static string BuildMetadata(string playerName, IReadOnlyList<string> plantIds)
        {
            // Quotes are stripped so the name cannot end early when ParsePlayerName reads it; for
            // example, Bo"b is stored as Bob, and a null or blank name becomes "玩家".
            string safeName = string.IsNullOrWhiteSpace(playerName) ? "玩家" : playerName.Replace("\"", string.Empty);
            var sb = new System.Text.StringBuilder("{\"playerName\":\"");
            sb.Append(safeName).Append("\"");

            // The plantIds array is written only when the list is non-empty, e.g. rose and mint
            // give {"playerName":"Bob","plantIds":["rose","mint"]}.
            if (plantIds != null && plantIds.Count > 0)
            {
                sb.Append(",\"plantIds\":[");
                for (int i = 0; i < plantIds.Count; i++)
                {
                    if (i > 0)
                        sb.Append(",");
                    sb.Append("\"").Append(plantIds[i]).Append("\"");
                }
                sb.Append("]");
            }

            sb.Append("}");
            return sb.ToString();
        }
    }
}
