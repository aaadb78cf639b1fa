using MemoryPack;

namespace MMO.Shared.Protocol;

/// <summary>
/// Client → server. Asks for a skill respec at a trainer.
/// <para>
/// <see cref="NpcId"/> is the trainer the player clicked.
/// </para>
/// </summary>
[MemoryPackable]
public partial class RespecRequest
{
    /// <summary>
    /// Defaults to empty rather than null, so a freshly built request serializes without a null
    /// string.
    /// </summary>
    public string NpcId { get; set; } = string.Empty;
}
