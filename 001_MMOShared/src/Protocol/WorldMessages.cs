/*
 * Byte-sized reasons a world movement request is refused, with None as zero.
 */
using MemoryPack;
using MMO.Shared.World;

namespace MMO.Shared.Protocol {
    public enum MoveRejectReason : byte {
        None = 0,
        NotInWorld = 1,
        InvalidTarget = 2,
        NoPath = 3,
        TooFar = 4,
        TooFrequent = 5,
        AlreadyThere = 6,
        Busy = 7,
    }
}
