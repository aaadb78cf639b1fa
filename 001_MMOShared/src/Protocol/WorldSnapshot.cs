using MemoryPack;

namespace MMO.Shared.Protocol;

/// <summary>What kind of mobile an <see cref="EntityInfo"/> describes.</summary>
public enum EntityKind : byte { None, Monster, Summon, Npc }

/// <summary>Everything a client renders or labels about one mobile on the map.</summary>
/// <remarks>The appearance strings below are opaque content keys the server only relays.
/// Empty string = none.</remarks>
[MemoryPackable]
public partial class EntityInfo
{
    /// <summary>
    /// Identifies the mobile across snapshots, so a client can match a new snapshot to one it
    /// already shows.
    /// </summary>
    public long EntityId { get; set; }
    public EntityKind Kind { get; set; }
    public string Name { get; set; } = string.Empty;
    public string ClassId { get; set; } = string.Empty;
    public short Level { get; set; }
    /// <summary>The map the entity is on.</summary>
    public string MapId { get; set; } = string.Empty;
    /// <summary>
    /// CellX and CellY are grid cells on MapId, not pixel or world coordinates.
    /// </summary>
    public int CellX { get; set; }
    public int CellY { get; set; }
    public short Facing { get; set; }
    /// <summary>The entity's current health.</summary>
    public int CurrentHp { get; set; }
    /// <summary>
    /// Unlike the string members, this has no default and stays null unless set.
    /// </summary>
    public AppearanceInfo Appearance { get; set; }
    /// <summary>
    /// Badge, Mount and Cosmetic are content keys passed through as given; empty means none.
    /// </summary>
    public string Badge { get; set; } = string.Empty;
    public string Mount { get; set; } = string.Empty;
    public string Guild { get; set; } = string.Empty;

    /// <summary>The emblem shown for the <see cref="Guild"/>.</summary>
    public byte GuildEmblem { get; set; }

    /// <summary>The tint the <see cref="GuildEmblem"/> is shown in.</summary>
    public byte GuildColor { get; set; }

    public string Cosmetic { get; set; } = string.Empty;

    /// <summary>The pet companion; content-keyed like Badge/Mount/Cosmetic.</summary>
    public string Pet { get; set; } = string.Empty;

    /// <summary>
    /// A byte, so tiers range from 0 to 255.
    /// </summary>
    public byte RenownTier { get; set; }

    /// <summary>The renown element behind the shown title, or empty.</summary>
    public string RenownElement { get; set; } = string.Empty;

    /// <summary>The renown title shown for this entity, or empty.</summary>
    public string RenownLabel { get; set; } = string.Empty;

    /// <summary>
    /// Empty unless the entity is a tenant; read together with TenantCount.
    /// </summary>
    public string TenantOf { get; set; } = string.Empty;

    public short TenantCount { get; set; }
}

/// <summary>An exit out of a map: the cell it sits on and the map it leads to.</summary>
[MemoryPackable]
public partial class MapExitInfo
{
    /// <summary>
    /// The cell on this map that triggers the exit, not a cell on TargetMapId.
    /// </summary>
    public int CellX { get; set; }
    public int CellY { get; set; }

    /// <summary>The map this exit leads to.</summary>
    public string TargetMapId { get; set; } = string.Empty;
}
