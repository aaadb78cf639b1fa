using MemoryPack;

namespace MMO.Shared.Protocol;

/// <summary>Server reply for a refused inventory request: which request and why.</summary>
[MemoryPackable]
public partial class InventoryRejected
{
    /// <summary>
    /// Tells the client which of its three request kinds this refusal answers.
    /// </summary>
    public InventoryRequestKind Request { get; set; }
    public InventoryRejectReason Reason { get; set; }
}

/// <summary>CMSG_ITEM_MOVE — equip/unequip/move.</summary>
[MemoryPackable]
public partial class ItemMoveRequest
{
    public long ItemId { get; set; }
    public ItemContainerKind ToContainer { get; set; }
    /// <summary>
    /// Defaults to -1 when the sender leaves it unset; slots are a signed 16-bit value.
    /// </summary>
    public short Slot { get; set; } = -1;
}

/// <summary>CMSG_ITEM_USE — "activate this item". The server decides what that does.</summary>
[MemoryPackable]
public partial class ItemUseRequest
{
    public long ItemId { get; set; }
}

/// <summary>CMSG_ITEM_DESTROY — destroy a quantity of an item.</summary>
[MemoryPackable]
public partial class ItemDestroyRequest
{
    public long ItemId { get; set; }
    /// <summary>
    /// Defaults to 1, so a request that never sets it destroys a single unit.
    /// </summary>
    public int Quantity { get; set; } = 1;
}
