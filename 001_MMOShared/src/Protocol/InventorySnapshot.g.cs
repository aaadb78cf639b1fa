using System;
using MemoryPack;
using MemoryPack.Formatters;

namespace MMO.Shared.Protocol;

[MemoryPackable(GenerateType.Object)]
public partial class InventorySnapshot
{
    public long   Flouz    { get; set; } = 0;
    public short  BagSize  { get; set; } = 0;
    public InventoryItemInfo[] Items { get; set; } = Array.Empty<InventoryItemInfo>();
}
