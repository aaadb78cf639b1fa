using MemoryPack;

namespace MMO.Shared.Diagnostics;

/// <summary>Message minimal de preuve de câblage du transport, sans aucune logique métier.</summary>
[MemoryPackable]
public partial class SmokeMessage
{
    /// <summary>
    /// There is no default, so a message built without setting it carries 0.
    /// </summary>
    public int ProtocolVersion { get; set; }
    public string Text { get; set; } = string.Empty;
}
