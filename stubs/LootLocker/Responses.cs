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

    /// <summary>
    /// Unlike LootLocker's class, this has no statusCode or raw text field; a failure carries its
    /// status only as errorData.code.
    /// </summary>
    public class LootLockerResponse
    {
        public bool success;
        public LootLockerErrorData errorData;
    }

    public class LootLockerSessionResponse : LootLockerResponse
    {
        public string public_uid;
        public string player_ulid;
        internal string player_identifier;
        public bool seen_before;
    }

    public class LootLockerGuestSessionResponse : LootLockerSessionResponse { }

    [Serializable]
    public class LootLockerPlayer
    {
        public string public_uid;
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

    public class LootLockerGetScoreListResponse : LootLockerResponse
    {
        public LootLockerLeaderboardMember[] items;
    }

    public class LootLockerSubmitScoreResponse : LootLockerResponse { }

    public class LootLockerGetMemberRankResponse : LootLockerResponse
    {
        public int rank;
    }
}
