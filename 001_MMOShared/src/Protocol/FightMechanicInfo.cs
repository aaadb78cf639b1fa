using MemoryPack;

namespace MMO.Shared.Protocol;

/// <summary>Une spécialité de combat d'un combattant-monstre — type compact pour le bulletin Ready
/// (DESIGN.md §14.6).</summary>
[MemoryPackable]
public partial class FightMechanicInfo
{
    /// <summary>Libellé court.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Phrase naturelle du guide Bestiaire (« Ne se déplace pas. »).</summary>
    public string Description { get; set; } = string.Empty;
}
