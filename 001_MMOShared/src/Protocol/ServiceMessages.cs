/*
 * Byte-sized service enums: which service an NPC offers, the request kinds sent to a service, and
 * the refusal reasons, with None at zero.
 */
using MemoryPack;

namespace MMO.Shared.Protocol {
    /// <summary>
    /// Shop through Respec share their numbers, 1 to 5, with the NpcIcon members of the same names.
    /// </summary>
    public enum ServiceKind : byte {
        None = 0,
        Shop = 1,
        Healer = 2,
        Auction = 3,
        Workshop = 4,
        Respec = 5,
    }

    /// <summary>
    /// Numbering starts at 1, so zero matches no request. The auction, craft, respec and variant
    /// requests share this one enum with buying, selling and healing.
    /// </summary>
    public enum ServiceRequestKind : byte {
        Open = 1,
        Buy = 2,
        Sell = 3,
        Heal = 4,
        AuctionBrowse = 5,
        AuctionList = 6,
        AuctionBuy = 7,
        AuctionCollect = 8,
        Craft = 9,
        Respec = 10,
        Variant = 11,
    }

    public enum ServiceRejectReason : byte {
        None = 0,
        UnknownNpc = 1,
        NotAService = 2,
        TooFar = 3,
        InFight = 4,
        Busy = 5,
        UnknownItem = 6,
        NotForSale = 7,
        NotEnoughFlouz = 8,
        BagFull = 9,
        InvalidQuantity = 10,
        LevelTooLow = 11,
        FullHealth = 12,
        InvalidPrice = 13,
        InvalidDuration = 14,
        TooManyListings = 15,
        ListingUnavailable = 16,
        OwnListing = 17,
        NothingToCollect = 18,
        StoreUnavailable = 19,
        Equipped = 20,
        TooFrequent = 21,
        UnknownRecipe = 22,
        MissingIngredients = 23,
        ProfessionTooLow = 24,
        NothingToReset = 25,
    }
}
