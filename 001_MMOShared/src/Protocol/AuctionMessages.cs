using MemoryPack;

namespace MMO.Shared.Protocol;

/// <summary>
/// Client → server. Fetch a page of listings, filtered by
/// <c>Query</c>, category and level band. <c>Page</c> is the page to
/// return.
/// </summary>
[MemoryPackable]
public partial class AuctionBrowseRequest
{
    public string  NpcId       { get; set; } = string.Empty;
    public bool    Mine        { get; set; }
    /// <summary>
    /// The enum is backed by a byte, so reordering or inserting members changes what existing
    /// clients send.
    /// </summary>
    public AuctionCategory Category { get; set; } = AuctionCategory.All;
    public string  Query       { get; set; } = string.Empty;
    /// <summary>
    /// Both bounds default to zero; the shown code sets no default band.
    /// </summary>
    public short   MinLevel    { get; set; }
    public short   MaxLevel    { get; set; }
    public AuctionSort Sort    { get; set; } = AuctionSort.PriceAscending;
    /// <summary>
    /// Defaults to zero when the client leaves it unset.
    /// </summary>
    public int     Page        { get; set; }
}

/// <summary>
/// Client → server. Create a listing for the given <see cref="ItemId"/>.
/// <para>
/// <see cref="Price"/> is the buyout price and <see cref="DurationHours"/>
/// the requested listing duration.
/// </para>
/// </summary>
[MemoryPackable]
public partial class AuctionListRequest
{
    public string NpcId          { get; set; } = string.Empty;
    public long   ItemId         { get; set; }
    public int    Quantity       { get; set; }
    /// <summary>
    /// Long, matching ItemId and ListingId, rather than the int used for Quantity.
    /// </summary>
    public long   Price          { get; set; }
    public int    DurationHours  { get; set; }
}

/// <summary>
/// Client → server. Buy the listing identified by <see cref="ListingId"/>.
/// </summary>
[MemoryPackable]
public partial class AuctionBuyRequest
{
    public string NpcId      { get; set; } = string.Empty;
    /// <summary>
    /// A long, unlike the string NpcId.
    /// </summary>
    public long   ListingId  { get; set; }
}

/// <summary>
/// Client → server. Collect the auction proceeds and purchases waiting
/// for this character.
/// </summary>
[MemoryPackable]
public partial class AuctionCollectRequest
{
    public string NpcId { get; set; } = string.Empty;
}
