/*
 * Byte-sized inventory enums: the kind of item, which container it sits in, the inventory actions
 * a client can request, and why a request is refused.
 */
using MemoryPack;
using MMO.Shared.Rules;

namespace MMO.Shared.Protocol {
    public enum ItemKind : byte {
        Equipment = 0,
        Consumable = 1,
        Material = 2,
        Quest = 3,
    }

    public enum ItemContainerKind : byte {
        Bag = 0,
        Equipment = 1,
    }

    /// <summary>
    /// None at zero marks the absence of an action. Move, Use and Destroy are the requestable ones.
    /// </summary>
    public enum InventoryRequestKind : byte {
        None = 0,
        Move = 1,
        Use = 2,
        Destroy = 3,
    }

    public enum InventoryRejectReason : byte {
        None = 0,
        UnknownItem = 1,
        InvalidSlot = 2,
        NotEquipable = 3,
        LevelTooLow = 4,
        NotUsable = 5,
        InFight = 6,
        FullHealth = 7,
        BagFull = 8,
        InvalidQuantity = 9,
        TooFrequent = 10,
        QuestItem = 11,
        Busy = 12,
    }
}
