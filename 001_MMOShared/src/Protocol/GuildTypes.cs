/*
 * Declares the MemoryPack-serializable guild messages: a GuildState snapshot holding the guild's
 * look, message of the day, the caller's rank, a member list and the requirements for founding
 * one, plus a GuildRequest, a GuildInvited notice and a LinkRejected reply. String and array
 * properties start as empty values, so a newly constructed object holds no null strings or member
 * list.
 */
using MemoryPack;

namespace MMO.Shared.Protocol;

// --- Guild data -------------------------------------------------------

[MemoryPackable]
public partial class GuildState
{
    public bool InGuild { get; set; }
    public string Name { get; set; } = string.Empty;
    public byte Emblem { get; set; }
    public byte Color { get; set; }
    public string Motd { get; set; } = string.Empty;
    public GuildRank MyRank { get; set; }
    /// <summary>
    /// Array.Empty returns one shared zero-length array, so an empty member list costs no
    /// allocation per instance.
    /// </summary>
    public GuildMemberInfo[] Members { get; set; } = System.Array.Empty<GuildMemberInfo>();

    // What founding a guild costs and requires.
    public long CreateCost { get; set; }
    public short CreateMinLevel { get; set; }
    public int MemberLimit { get; set; }
}

[MemoryPackable]
public partial class GuildMemberInfo
{
    public string Name { get; set; } = string.Empty;
    public string ClassId { get; set; } = string.Empty;
    public short Level { get; set; }
    public GuildRank Rank { get; set; }
    public bool Online { get; set; }
    public string MapName { get; set; } = string.Empty;
    public int Days { get; set; }
}

[MemoryPackable]
public partial class GuildRequest
{
    public GuildRequestKind Kind { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public bool Accept { get; set; }
    /// <summary>
    /// Emblem and Color are single bytes; GuildRules sets EmblemCount and ColorCount to 8 each.
    /// </summary>
    public byte Emblem { get; set; }
    public byte Color { get; set; }
}

[MemoryPackable]
public partial class GuildInvited
{
    public string GuildName { get; set; } = string.Empty;
    public string FromName { get; set; } = string.Empty;
    public byte Emblem { get; set; }
    public byte Color { get; set; }
    /// <summary>
    /// The expiry is a 64-bit millisecond value.
    /// </summary>
    public long ExpiresAtMs { get; set; }
}

// --- The link menu ----------------------------------------------------

[MemoryPackable]
public partial class LinkRejected
{
    public bool Guild { get; set; }
    public byte Kind { get; set; }
    public LinkRejectReason Reason { get; set; }
}
