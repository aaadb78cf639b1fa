using System;
using MemoryPack;
using MemoryPack.Formatters;

namespace MMO.Shared.Protocol;

[MemoryPackable(GenerateType.Object)]
public partial class ItemSetInfo
{
    public string Name { get; set; } = string.Empty;
    public byte   Worn { get; set; } = 0;
    public byte   Total { get; set; } = 0;
    public ItemSetPieceInfo[] Pieces { get; set; } = Array.Empty<ItemSetPieceInfo>();
    public ItemSetTierInfo[]  Tiers  { get; set; } = Array.Empty<ItemSetTierInfo>();
}

[MemoryPackable(GenerateType.Object)]
public partial class ItemSetPieceInfo
{
    public string Name { get; set; } = string.Empty;
    public bool   Worn { get; set; } = false;
}

[MemoryPackable(GenerateType.Object)]
public partial class ItemSetTierInfo
{
    public byte          Pieces { get; set; } = 0;
    public ItemStatValue[] Stats { get; set; } = Array.Empty<ItemStatValue>();
}
