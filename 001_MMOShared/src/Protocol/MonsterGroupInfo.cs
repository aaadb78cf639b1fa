/*
 * Two MemoryPack types: a group with map, cell position, fight flag, affix and heat holds an array
 * of members, each with key, name, level, size and boss flag.
 */
using System;
using MemoryPack;

namespace MMO.Shared.Protocol;

[MemoryPackable]
public partial class MonsterMemberInfo
{
    public string Key { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public short Level { get; set; }
    /// <summary>
    /// Defaults to 100, while every other number here starts at zero.
    /// </summary>
    public int SizeHundredths { get; set; } = 100;
    public bool IsBoss { get; set; }
}

[MemoryPackable]
public partial class MonsterGroupInfo
{
    public string GroupId { get; set; } = string.Empty;
    public string MapId { get; set; } = string.Empty;
    public int CellX { get; set; }
    public int CellY { get; set; }
    public bool InFight { get; set; }
    public MonsterMemberInfo[] Members { get; set; } = Array.Empty<MonsterMemberInfo>();
    public string Affix { get; set; } = string.Empty;
    /// <summary>
    /// Stored as a byte, so it can only hold 0 to 255.
    /// </summary>
    public byte Heat { get; set; }
}
