/*
 * Defines MemoryPack-serializable message classes for renown records, renown sheets and banners,
 * party member status, and party invite and answer requests. They hold only auto-properties, and
 * every string and array property starts as an empty value, so a newly constructed instance has no
 * nulls in those members.
 */
using System;
using MemoryPack;

namespace MMO.Shared.Protocol;

[MemoryPackable]
public partial class RenownFirst
    {
    /// <summary>
    /// MemoryPack's default layout writes members in declaration order, so reordering, inserting or
    /// removing properties in any of these classes changes the binary format that both sides must
    /// share.
    /// </summary>
    public string Domain { get; set; } = string.Empty;
    public string Label  { get; set; } = string.Empty;
    public short  Level  { get; set; }
    public string Name  { get; set; } = string.Empty;
    /// <summary>
    /// Seconds counted from the Unix epoch, held in a 64-bit long.
    /// </summary>
    public long   UnixSeconds { get; set; }
    }

[MemoryPackable]
public partial class RenownSheet
    {
    public RenownEntry[] Entries { get; set; } = Array.Empty<RenownEntry>();
    public string Worn  { get; set; } = string.Empty;
    public RenownFirst[] Firsts { get; set; } = Array.Empty<RenownFirst>();
    public bool  Excluded { get; set; }
    public short TenantMinLevel { get; set; }
    public string Info     { get; set; } = string.Empty;
    }

[MemoryPackable]
public partial class RenownBanner
    {
    public RenownBannerKind Kind { get; set; }
    public string Heading { get; set; } = string.Empty;
    public string Title   { get; set; } = string.Empty;
    public string Text    { get; set; } = string.Empty;
    public string Domain  { get; set; } = string.Empty;
    }

[MemoryPackable]
public partial class PartyMemberInfo
    {
    public string Name      { get; set; } = string.Empty;
    public string ClassId   { get; set; } = string.Empty;
    public short  Level     { get; set; }
    /// <summary>
    /// Nothing here keeps Hp within MaxHp; both are plain settable ints.
    /// </summary>
    public int    Hp        { get; set; }
    public int    MaxHp     { get; set; }
    public string MapId     { get; set; } = string.Empty;
    public bool   InFight   { get; set; }
    public bool   IsLeader  { get; set; }
    }

[MemoryPackable] public partial class PartyInviteRequest { public string Name { get; set; } = string.Empty; }
[MemoryPackable] public partial class PartyAnswerRequest { public bool Accept { get; set; } }
