// Stand-in for LootLocker's response types (an online service; not rebuilt): the fields the game reads.
using System;

namespace LootLocker.Requests
{
    [Serializable]
    public class LootLockerErrorData
    {
        internal string code;
        internal string message;

        public override string ToString() => $"[{code}] {message}";
    }

    public class LootLockerResponse
    {
        public bool success;
        internal int statusCode;
        public LootLockerErrorData errorData;
    }

    public class LootLockerSessionResponse : LootLockerResponse
    {
        internal string session_token;
        internal int player_id;
        public string public_uid;
        public string player_ulid;
        internal string player_identifier;
        internal string player_name;
        internal string player_created_at;
        public bool seen_before;
    }

    public class LootLockerGuestSessionResponse : LootLockerSessionResponse { }

    [Serializable]
    public class LootLockerPlayer
    {
        internal int id;
        public string public_uid;
        internal string name;
        public string ulid;
    }

    [Serializable]
    public class LootLockerLeaderboardMember
    {
        public string member_id;
        public int rank;
        public int score;
        public LootLockerPlayer player;
        public string metadata;
    }

    internal class LootLockerPaginationResponse<TKey>
    {
        internal int total;
        internal TKey next_cursor;
        internal TKey previous_cursor;
    }

    public class LootLockerGetScoreListResponse : LootLockerResponse
    {
        internal LootLockerPaginationResponse<int> pagination;
        public LootLockerLeaderboardMember[] items;
    }

    public class LootLockerSubmitScoreResponse : LootLockerResponse
    {
        internal string member_id;
        internal int rank;
        internal int score;
        internal string metadata;
    }

    public class LootLockerGetMemberRankResponse : LootLockerResponse
    {
        internal string member_id;
        public int rank;
        internal int score;
        internal LootLockerPlayer player;
        internal string metadata;
    }
}
