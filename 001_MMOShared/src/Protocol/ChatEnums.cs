/*
 * Byte-sized chat enums: the channel a message travels on, with Local at zero, and the reasons a
 * message is refused, with None at zero.
 */
using MemoryPack;

namespace MMO.Shared.Protocol {
    public enum ChatChannel : byte {
        Local = 0,
        Zone = 1,
        Group = 2,
        Private = 3,
        System = 4,
        Guild = 5,
    }

    public enum ChatRejectReason : byte {
        None = 0,
        InvalidChannel = 1,
        EmptyMessage = 2,
        TooLong = 3,
        InvalidCharacters = 4,
        TooFrequent = 5,
        RateLimited = 6,
        NotInParty = 7,
        UnknownPlayer = 8,
        SelfTarget = 9,
        NotInGuild = 10,
    }
}
