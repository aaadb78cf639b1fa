/*
 * Byte-sized character codes: refusal reasons with None as zero, and the kind of character request
 * sent.
 */
using MemoryPack;

namespace MMO.Shared.Protocol {
    public enum CharacterRejectReason : byte {
        None = 0,
        NoPoints = 1,
        InvalidPoints = 2,
        UnknownStat = 3,
        InFight = 4,
        UnknownSpell = 5,
        VariantLocked = 6,
        NoChange = 7,
        Busy = 8,
        TooFrequent = 9,
        NeedsMaster = 10,
    }

    /// <summary>
    /// Numbering starts at 1, so a zero value matches no named request kind.
    /// </summary>
    public enum CharacterRequestKind : byte {
        Allocate = 1,
        Variant = 2,
    }
}
