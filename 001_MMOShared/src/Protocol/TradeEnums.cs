/*
 * Byte-sized trade enums: why a trade ended, with Completed at zero, and the reasons a trade
 * request is refused, with None at zero.
 */
using MemoryPack;

namespace MMO.Shared.Protocol {
    /// <summary>
    /// Completed is zero, so a zero value counts as a finished trade here, not as an absent reason.
    /// </summary>
    public enum TradeEndReason : byte {
        Completed = 0,
        Cancelled = 1,
        PartnerLeft = 2,
        Separated = 3,
        Fight = 4,
        Failed = 5,
    }

    public enum TradeRejectReason : byte {
        None = 0,
        UnknownPlayer = 1,
        SelfTarget = 2,
        NotSameMap = 3,
        TargetBusy = 4,
        Busy = 5,
        InFight = 6,
        NoInvitation = 7,
        InvitationExpired = 8,
        NotTrading = 9,
        UnknownItem = 10,
        Equipped = 11,
        NotTradable = 12,
        InvalidQuantity = 13,
        TooManyItems = 14,
        NotEnoughFlouz = 15,
        TooSoon = 16,
        TooFrequent = 17,
        Committing = 18,
        BagFull = 19,
        OfferChanged = 20,
        Empty = 21,
    }
}
