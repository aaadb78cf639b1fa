using MemoryPack;

namespace MMO.Shared.Protocol;

/// <summary>
/// Client → server. Craft <see cref="Quantity"/> of
/// <see cref="RecipeId"/>.
/// <para>
/// <see cref="NpcId"/> identifies the crafter station the player
/// clicked.
/// </para>
/// </summary>
[MemoryPackable]
public partial class CraftRequest
{
    /// <summary>
    /// MemoryPack writes members in declaration order, so adding fields at the end keeps older
    /// layouts readable.
    /// </summary>
    public string NpcId    { get; set; } = string.Empty;
    public int    RecipeId { get; set; }
    /// <summary>
    /// Zero when unset.
    /// </summary>
    public int    Quantity { get; set; }
}
