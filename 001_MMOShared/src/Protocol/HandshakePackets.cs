using MemoryPack;

namespace MMO.Shared.Protocol;

[MemoryPackable]
public partial class HandshakeAccepted
{
    /// <summary>
    /// MemoryPack writes members in declaration order, so reordering or inserting fields here
    /// changes the wire layout that both peers must share.
    /// </summary>
    public long CharacterId { get; set; }

    public string ZoneId { get; set; } = string.Empty;

    public int TickRateHz { get; set; }

    public long ServerTimeMs { get; set; }

    /// <summary>Recommended KeepAlive cadence in milliseconds. Zero = use server default.</summary>
    public int KeepAliveIntervalMs { get; set; }

    /// <summary>Server-side auto-kick deadline if no packet seen, in ms. Zero = none.</summary>
    public int IdleTimeoutMs { get; set; }
}

[MemoryPackable]
public partial class HandshakeRejected
{
    /// <summary>
    /// Reason travels as its enum's numeric value.
    /// </summary>
    public HandshakeRejectReason Reason { get; set; }

    public string Detail { get; set; } = string.Empty;
}
