using System;
using MemoryPack;
using MemoryPack.Formatters;

namespace MMO.Shared.Protocol;

[MemoryPackable(GenerateType.Object)]
public partial class LootItemInfo
{
    public int    TemplateId { get; set; } = 0;
    public string Name       { get; set; } = string.Empty;
    public int    Quantity   { get; set; } = 0;
    public byte   Rarity     { get; set; } = 0;
}

[MemoryPackable(GenerateType.Object)]
public partial class LootReceived
{
    public int             FightId { get; set; } = 0;
    public long            Flouz   { get; set; } = 0;
    public LootItemInfo[]  Items   { get; set; } = Array.Empty<LootItemInfo>();
    public int             Lost    { get; set; } = 0;
}
