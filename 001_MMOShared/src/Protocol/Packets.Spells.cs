using System;
using MemoryPack;

namespace MMO.Shared.Protocol;

/// <summary>
/// Auswahl einer Spell-Variante (Tier + Option) beim NPC.
/// </summary>
[MemoryPackable]
public partial class SpellVariantRequest
{
    /// <summary>
    /// Identifies the spell whose variant is chosen; Tier and Option together pick one entry from
    /// that spell's tier list as the spellbook shows it.
    /// </summary>
    public int    SpellId { get; set; }
    public byte   Tier    { get; set; }
    public byte   Option  { get; set; }
    /// <summary>
    /// Defaults to an empty string rather than null, so a packet built without a trainer still
    /// serializes with a value.
    /// </summary>
    public string NpcId   { get; set; } = string.Empty;
}

/// <summary>
/// Eine wählbare Variante eines Variant-Tiers. Name + Beschreibung kommen vom Server;
/// Lines enthält die in der Modal-Box gezeigten Detailzeilen (Pfade, Schadenswerte,
/// Buff-Stats, Summon-Level-Range …) bereits dynamisch levelabhängig formatiert.
/// </summary>
[MemoryPackable]
public partial class SpellVariantOptionInfo
{
    public string   Name        { get; set; } = string.Empty;
    public string   Description { get; set; } = string.Empty;
    /// <summary>
    /// Lines arrive already formatted for the player's level, so clients display them as sent
    /// rather than recomputing values.
    /// </summary>
    public string[] Lines       { get; set; } = Array.Empty<string>();
}

/// <summary>
/// Ein Tier im Spellbook: ist es erreicht? Wenn ja, welche Variante(n) wählbar.
/// </summary>
[MemoryPackable]
public partial class SpellVariantTierInfo
{
    /// <summary>Tier-Slot (Learn-Reihenfolge).</summary>
    public byte   Rank     { get; set; }
    /// <summary>Level-Threshold des Tiers.</summary>
    public short  Level    { get; set; }
    /// <summary>Spieler hat den Threshold erreicht?</summary>
    public bool   Reached  { get; set; }
    /// <summary>Gewählte Option (0 = keine).</summary>
    public byte   Chosen   { get; set; }
    /// <summary>Wählbare Varianten dieses Tiers.</summary>
    public SpellVariantOptionInfo[] Options { get; set; } = Array.Empty<SpellVariantOptionInfo>();
}

/// <summary>
/// Stat-Zuweisung: +Points auf genau einen Attributwert.
/// </summary>
[MemoryPackable]
public partial class StatAllocateRequest
{
    /// <summary>
    /// Points is a signed int, so negative or zero amounts can be represented in the packet.
    /// </summary>
    public byte Stat   { get; set; }
    public int  Points { get; set; }
}
