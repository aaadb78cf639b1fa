using MemoryPack;

namespace MMO.Shared.Protocol;

/// <summary>Premier message du client après connexion TCP.</summary>
[MemoryPackable]
public partial class HandshakeRequest
{
    /// <summary>
    /// Declaration order is the wire order, and this class is the first message after connecting.
    /// </summary>
    public int ProtocolVersion { get; set; }
    public string Ticket { get; set; } = string.Empty;

    // Anti-bot : hash des ArchPackV7/ArchPackV8 du client. Les packs des 3
    // processus doivent correspondre (gateway/login/shard).
    public string GameDataHash { get; set; } = string.Empty;
}

/// <summary>Réponse immédiate du gateway à un Ping. ServerTimeMs en ms UTC (Unix).</summary>
[MemoryPackable]
public partial struct Pong
{
    public uint   Sequence        { get; set; }
    /// <summary>
    /// This is in client ticks, not milliseconds, so the round trip is computed only on the
    /// client's own clock.
    /// </summary>
    public long   ClientTimestamp { get; set; } // echo du ClientTimestamp du Ping
    public long   ServerTimeMs    { get; set; }
}
