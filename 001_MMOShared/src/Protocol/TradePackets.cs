using System;
using MemoryPack;

namespace MMO.Shared.Protocol;

/// <summary>
/// The byte values are the wire encoding, so renumbering breaks peers built against the old values.
/// Invite is zero, so a request whose Kind is never set reads as an Invite.
/// </summary>
public enum TradeRequestKind : byte
{
    /// <summary>Cancel any pending invite, or decline one already delivered.</summary>
    Cancel = 1,

    /// <summary>Start a new trade with <see cref="TradeRequest.Name"/>.</summary>
    Invite = 0,

    /// <summary>Accept the pending invite from <see cref="TradeRequest.Name"/>.</summary>
    Accept = 2,

    /// <summary>Replace the caller's offer with the supplied item and flouz.</summary>
    SetOffer = 3,

    /// <summary>
    /// Live quantity update on an existing offer. Server clamps to what the caller owns
    /// and pushes back a TradeStatePush. Same keying as SetOffer (server owns the slot layout).
    /// </summary>
    AdjustQuantity = 4,

    /// <summary>Toggle ready-flag.</summary>
    SetReady = 5,
}

[MemoryPackable]
public partial class TradeRequest
{
    public TradeRequestKind Kind { get; set; }

    /// <summary>Target name for Invite / Accept. Empty otherwise.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// ItemId, Quantity and Flouz carry the item and flouz that SetOffer and AdjustQuantity act on.
    /// </summary>
    public long ItemId { get; set; }
    public int Quantity { get; set; }
    public long Flouz { get; set; }

    /// <summary>Used by SetReady.</summary>
    public bool Accept { get; set; }
}

[MemoryPackable]
public partial class TradeInvited
{
    public string FromName { get; set; } = string.Empty;

    /// <summary>Server-monotonic millisecond deadline by which the recipient must accept.</summary>
    public long ExpiresAtMs { get; set; }
}

[MemoryPackable]
public partial class TradeOffer
{
    /// <summary>
    /// Defaults to an empty array rather than null, so a fresh offer reads as having no items.
    /// </summary>
    public InventoryItemInfo[] Items { get; set; } = Array.Empty<InventoryItemInfo>();
    public long Flouz { get; set; }
    public bool Ready { get; set; }
}

[MemoryPackable]
public partial class TradeState
{
    public string PartnerName { get; set; } = string.Empty;

    /// <summary>The local peer's own offer (server fills slot 0).</summary>
    public TradeOffer Mine { get; set; } = new();

    /// <summary>The partner's offer, with their slot rewritten to 0 on the recipient side.</summary>
    public TradeOffer Theirs { get; set; } = new();

    /// <summary>
    /// Server-monotonic ms deadline after which a client should auto-Ready the local
    /// side. Zero means "no timer set" (still in negotiation, or trade just opened).
    /// </summary>
    public long ReadyAtMs { get; set; }

    /// <summary>True once the server committed the trade and is shutting the phase down.</summary>
    public bool Committing { get; set; }

    /// <summary>Cap on items per side. Echoed so clients know when to grey out asset double-clicks.</summary>
    public int MaxItems { get; set; }
}
