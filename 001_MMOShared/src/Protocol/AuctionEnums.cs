/*
 * Byte-sized auction enums: item categories for filtering, with All at zero; the sort orders for
 * browse results; and the state of a listing, either active, sold or expired.
 */
using MemoryPack;

namespace MMO.Shared.Protocol {
    public enum AuctionCategory : byte {
        All = 0,
        Weapon = 1,
        Head = 2,
        Cape = 3,
        Amulet = 4,
        Ring = 5,
        Belt = 6,
        Boots = 7,
        Mount = 8,
        Material = 9,
        Consumable = 10,
        Other = 11,
    }

    public enum AuctionSort : byte {
        PriceAscending = 0,
        PriceDescending = 1,
        Newest = 2,
    }

    public enum AuctionState : byte {
        Active = 0,
        Sold = 1,
        Expired = 2,
    }
}
