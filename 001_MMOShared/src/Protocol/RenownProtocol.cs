using MemoryPack;

namespace MMO.Shared.Protocol;

/// <summary>
/// Wear one renown domain's three-slot cosmetic theme — the roster's wear
/// request, and the dressing room's command tap on a chosen row.
/// </summary>
[MemoryPackable]
public partial class RenownWearRequest
{
    /// <summary>Pairs the resulting refreshed roster one-to-one with the wear.</summary>
    public uint Sequence { get; set; }

    /// <summary>Renown domain key ("element" or "element/school").</summary>
    public string Domain { get; set; } = string.Empty;
}

/// <summary>
/// One renowned domain on the roster — the character's own element first, then
/// descending Elo level/points. Self-contained: carries the display label and
/// element the client needs, plus the viewer's own rank in it and the tenant of
/// the domain's top slot. Whether a domain is worn on a character's sheet is the
/// character-derived worn-theme pair instead (<see cref="EntityTrackingResponse"/>).
/// </summary>
[MemoryPackable]
public partial class RenownEntry
{
    /// <summary>Renown domain key — element, or element/school.</summary>
    public string Domain { get; set; } = string.Empty;

    /// <summary>Domain kind (spell / element / school / action).</summary>
    public RenownDomainKind Kind { get; set; }

    /// <summary>Display label ("Terre", "Force"…).</summary>
    public string Label { get; set; } = string.Empty;

    /// <summary>Element name for dye tint ("" for an element-less domain).</summary>
    public string Element { get; set; } = string.Empty;

    /// <summary>Renown level.</summary>
    public short Level { get; set; }

    /// <summary>Renown points.</summary>
    public long Points { get; set; }

    /// <summary>Permille (0..1000) toward the next renown level.</summary>
    public short Permille { get; set; }

    /// <summary>The viewer's 1-based rank in this domain, 0 = unranked.</summary>
    public int Rank { get; set; }

    /// <summary>Total ranked domain rows — context for the viewer's rank.</summary>
    public int Ranked { get; set; }

    /// <summary>
    /// The tenant of the domain's first rank — shown on the unranked row, and
    /// the nameplate's source when the character itself is unranked.
    /// </summary>
    public string Tenant { get; set; } = string.Empty;

    /// <summary>Tenant's renown level (when Tenant is set).</summary>
    public short TenantLevel { get; set; }

    public long Gap { get; set; }

    public bool IsTenant { get; set; }
}
