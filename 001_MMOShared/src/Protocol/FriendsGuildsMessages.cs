/*
 * Byte-sized codes for guild requests, guild ranks, and the refusal reasons shared by friend and
 * guild operations.
 */
using MemoryPack;

namespace MMO.Shared.Protocol {
    public enum GuildRequestKind : byte {
        Query = 0,
        Create = 1,
        Invite = 2,
        Answer = 3,
        Leave = 4,
        Kick = 5,
        Promote = 6,
        Demote = 7,
        Transfer = 8,
        SetMotd = 9,
        Disband = 10,
    }

    /// <summary>
    /// Numbered from Leader at 0 to Member at 2, so a lower value means a higher rank.
    /// </summary>
    public enum GuildRank : byte {
        Leader = 0,
        Officer = 1,
        Member = 2,
    }

    /// <summary>
    /// One refusal list covers both friend-list and guild failures, with None as zero.
    /// </summary>
    public enum LinkRejectReason : byte {
        None = 0,
        UnknownPlayer = 1,
        SelfTarget = 2,
        AlreadyFriend = 3,
        NotFriend = 4,
        FriendListFull = 5,
        TooFrequent = 6,
        InvalidName = 7,
        NameTaken = 8,
        NotEnoughFlouz = 9,
        LevelTooLow = 10,
        AlreadyInGuild = 11,
        NotInGuild = 12,
        TargetInGuild = 13,
        NotAllowed = 14,
        GuildFull = 15,
        NoInvitation = 16,
        InvitationExpired = 17,
        TargetBusy = 18,
        InvalidText = 19,
        Busy = 20,
        StoreUnavailable = 21,
        LeaderMustTransfer = 22,
        NotAMember = 23,
        InvalidEmblem = 24,
        Loading = 25,
    }
}
