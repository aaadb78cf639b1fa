using MemoryPack;

namespace MMO.Shared.Protocol;

/// <summary>A trade session ended; <see cref="Reason"/> says how, <see cref="PartnerName"/> with whom.</summary>
[MemoryPackable]
public partial class TradeClosed
{
    /// <summary>
    /// Empty string is the default, so a message built without a partner still serializes a
    /// non-null name.
    /// </summary>
    public string PartnerName { get; set; } = string.Empty;
    public TradeEndReason Reason { get; set; }
}

/// <summary>A trade request or invite was refused.</summary>
[MemoryPackable]
public partial class TradeRejected
{
    /// <summary>Which request was refused.</summary>
    public TradeRequestKind Kind { get; set; }
    /// <summary>
    /// Read together with Kind, since the same reason can follow either kind of request.
    /// </summary>
    public TradeRejectReason Reason { get; set; }
}
