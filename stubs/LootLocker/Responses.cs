// Stand-in for LootLocker's response types (an online service; not rebuilt): the fields the game reads.
using System;

namespace LootLocker.Requests
{
    [Serializable]
    public class LootLockerErrorData
    {
        public string code;
        public string doc_url;
        public string request_id;
        public string trace_id;
        public string message;

        public override string ToString() => $"[{code}] {message}";
    }

    public class LootLockerResponse
    {
        public bool success;
        public int statusCode;
        public string text;
        public LootLockerErrorData errorData;
    }

    public class LootLockerSessionResponse : LootLockerResponse
    {
        public string session_token;
        public int player_id;
        public string public_uid;
        public string player_ulid;
        public string player_identifier;
        public string player_name;
        public string player_created_at;
        public bool seen_before;
    }

    public class LootLockerGuestSessionResponse : LootLockerSessionResponse { }

    public class PlayerNameResponse : LootLockerResponse
    {
        public string name;
    }

    [Serializable]
    public class LootLockerPlayer
    {
        public int id;
        public string public_uid;
        public string name;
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

    public class LootLockerPaginationResponse<TKey>
    {
        public int total;
        public TKey next_cursor;
        public TKey previous_cursor;
    }

    public class LootLockerGetScoreListResponse : LootLockerResponse
    {
        public LootLockerPaginationResponse<int> pagination;
        public LootLockerLeaderboardMember[] items;
    }

    public class LootLockerSubmitScoreResponse : LootLockerResponse
    {
        public string member_id;
        public int rank;
        public int score;
        public string metadata;
    }

    public class LootLockerGetMemberRankResponse : LootLockerResponse
    {
        public string member_id;
        public int rank;
        public int score;
        public LootLockerPlayer player;
        public string metadata;
    }
}
