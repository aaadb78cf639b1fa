using MemoryPack;

namespace MMO.Shared.Protocol;

/// <summary>
/// Request the caller's renown roster — the main cosmetic roster surface. The
/// world resolves the session's own character, so no id is carried (same
/// ownership rule as <c>EntityTrackingRequest</c>: a client cannot choose whose
/// roster to see).
/// </summary>
[MemoryPackable]
public partial class RenownRequest
{
    /// <summary>Pairs the response one-to-one with the request on the channel.</summary>
    public uint Sequence { get; set; }
}
