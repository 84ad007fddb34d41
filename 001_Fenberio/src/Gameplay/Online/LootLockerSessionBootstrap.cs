/*
 * Starts a LootLocker guest session once the first scene has loaded. It publishes the outcome
 * through the static IsSessionActive and CurrentPlayerId on OnlineLeaderboardProvider.
 */
using LootLocker.Requests;
using UnityEngine;

namespace Fenberio.Gameplay.Online
{
    public static class LootLockerSessionBootstrap
    {
        public const bool EnableOnStartup = true;

        /// <summary>
        /// AfterSceneLoad makes Unity call this once per play session after the first scene loads,
        /// so no scene component is needed.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Initialize()
        {
            StartGuestSession();
        }

        private static void StartGuestSession()
        {
            LootLockerSDKManager.StartGuestSession(response =>
            {
                // A null response counts as a failure, and the warning text falls back to "null
                // response" instead of reading missing error data.
                if (response == null || !response.success)
                {
                    Debug.LogWarning($"[LootLocker] Guest session failed to start. Online leaderboard disabled, falling back to local only. {(response != null && response.errorData != null ? response.errorData.ToString() : "null response")}");
                    OnlineLeaderboardProvider.IsSessionActive = false;
                    return;
                }

                OnlineLeaderboardProvider.IsSessionActive = true;
                // Prefers player_ulid, then public_uid, and stores an empty string rather than
                // null when both are missing.
                OnlineLeaderboardProvider.CurrentPlayerId = response.player_ulid ?? response.public_uid ?? string.Empty;
                Debug.Log($"[LootLocker] Guest session started. player_ulid={OnlineLeaderboardProvider.CurrentPlayerId}, seen_before={response.seen_before}");
            }, null);
        }
    }
}
