/*
 * Defines MemoryPack-serialized messages for NPC services: a rejection naming the request kind,
 * reason and NPC, a result record for a completed request, and a page of auction listings.
 * AuctionListings wraps an array of AuctionListingInfo with its paging and collection totals.
 * MemoryPack's default sequential layout writes members in declaration order, so reordering or
 * inserting properties changes the wire format.
 */
using MemoryPack;

namespace MMO.Shared.Protocol
{
    [MemoryPackable]
    public partial class ServiceRejected
    {
        public ServiceRequestKind Request { get; set; }
        public ServiceRejectReason Reason { get; set; }
        /// <summary>
        /// The empty-string default means an unset NpcId is serialized as an empty string rather
        /// than null.
        /// </summary>
        public string NpcId { get; set; } = string.Empty;
    }

    [MemoryPackable]
    public partial class ServiceResult
    {
        public ServiceRequestKind Kind { get; set; }
        public int TemplateId { get; set; }
        public int Quantity { get; set; }
        public long FlouzDelta { get; set; }
        public long Balance { get; set; }
        public int Count { get; set; }
        public long ListingId { get; set; }
        public int ProfessionXp { get; set; }
        public short ProfessionLevel { get; set; }
        public string ProfessionKey { get; set; } = string.Empty;
    }

    [MemoryPackable]
    public partial class AuctionListingInfo
    {
        public long ListingId { get; set; }
        public int TemplateId { get; set; }
        public string Name { get; set; } = string.Empty;
        public int Quantity { get; set; }
        public byte Rarity { get; set; }
        /// <summary>
        /// Like Listings below, Stats defaults to an empty array, so an unset value is never null
        /// before serialization.
        /// </summary>
        public ItemStatValue[] Stats { get; set; } = System.Array.Empty<ItemStatValue>();
        public long Price { get; set; }
        public string SellerName { get; set; } = string.Empty;
        public int SecondsLeft { get; set; }
        public bool Mine { get; set; }
        public AuctionState State { get; set; }
        public long Proceeds { get; set; }
        public short RequiredLevel { get; set; }
        public AuctionCategory Category { get; set; }
    }

    [MemoryPackable]
    public partial class AuctionListings
    {
        public string NpcId { get; set; } = string.Empty;
        public bool Mine { get; set; }
        public AuctionListingInfo[] Listings { get; set; } = System.Array.Empty<AuctionListingInfo>();
        public int Page { get; set; }
        public int PageCount { get; set; }
        public int Total { get; set; }
        public int Collectable { get; set; }
        public long CollectableFlouz { get; set; }
    }
}
