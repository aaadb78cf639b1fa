using MemoryPack;

namespace MMO.Shared.Protocol;

/// <summary>
/// <b>Kaynak düğümü</b> anlık görüntüsü. <see cref="Resource"/> doğal tip adı
/// (<c>"Copper"</c>, <c>"Iron"</c>…); <see cref="Profession"/> meslek anahtarı
/// (<c>"Mining"</c>…); <see cref="RequiredLevel"/> gereken meslek seviyesi;
/// <see cref="ReadyInSeconds"/> düğümün yeniden hazır olmasına kalan süre.
/// </summary>
[MemoryPackable]
public partial class ResourceNodeInfo
{
    /// <summary>
    /// MemoryPack serializes members in declaration order, so reordering or inserting properties
    /// here breaks wire compatibility with peers built from the old layout.
    /// </summary>
    public int NodeId { get; set; }
    /// <summary>
    /// Strings default to empty rather than null so a freshly constructed packet always serializes
    /// non-null text.
    /// </summary>
    public string Resource { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Profession { get; set; } = string.Empty;
    public short RequiredLevel { get; set; }
    public int CellX { get; set; }
    public int CellY { get; set; }
    /// <summary>
    /// Zero or less can be read as the node being ready now; the value is a countdown relative to
    /// when the packet was built.
    /// </summary>
    public int ReadyInSeconds { get; set; }
}

// =============================================================================
// Meslek / toplama kanalı.
// =============================================================================

/// <summary>→Server. Bir kaynak düğümünde toplanmaya başla.</summary>
[MemoryPackable]
public partial class GatherRequest
{
    public int NodeId { get; set; }
}

/// <summary><b>Server → Client.</b> Toplama sonucu.</summary>
[MemoryPackable]
public partial class GatherResult
{
    public int NodeId { get; set; }
    /// <summary>
    /// Other fields may carry no gathered item when the request is rejected; read Reason first.
    /// </summary>
    public GatherRejectReason Reason { get; set; }
    public int TemplateId { get; set; }
    public string ItemName { get; set; } = string.Empty;
    public int Quantity { get; set; }
    public string ProfessionKey { get; set; } = string.Empty;
    public int ProfessionXp { get; set; }
    public short ProfessionLevel { get; set; }
    public int ReadyInSeconds { get; set; }
    public bool LeveledUp { get; set; }
}

// =============================================================================
// Inventory paketleri.
// =============================================================================

/// <summary>Bir ürünün bir stat değeri — <see cref="InventoryItemInfo.Stats"/> içinde yayınlanır.</summary>
[MemoryPackable]
public partial class ItemStatValue
{
    public byte Stat { get; set; }
    public int Value { get; set; }
}

/// <summary>Bir inventory öğesinin tam anlık görüntüsü.</summary>
[MemoryPackable]
public partial class InventoryItemInfo
{
    public long ItemId { get; set; }
    public int TemplateId { get; set; }
    public int Quantity { get; set; }
    public byte Rarity { get; set; }
    /// <summary>
    /// Defaults to an empty array so an item without stats never serializes a null Stats list.
    /// </summary>
    public ItemStatValue[] Stats { get; set; } = System.Array.Empty<ItemStatValue>();
    public string Name { get; set; } = string.Empty;
    public string RarityName { get; set; } = string.Empty;
    public byte Kind { get; set; }
    /// <summary>
    /// 0xFF is the default for items that are not equipped in any slot, distinct from slot 0.
    /// </summary>
    public byte EquipSlot { get; set; } = 0xFF;
    public short RequiredLevel { get; set; }
    public int HealHp { get; set; }
    public byte Container { get; set; }
    public short Slot { get; set; }
    /// <summary>Null = setsiz normal ürün.</summary>
    public ItemSetInfo? Set { get; set; }
    /// <summary>Binek modeli adı.</summary>
    public string MountModel { get; set; } = string.Empty;
}
