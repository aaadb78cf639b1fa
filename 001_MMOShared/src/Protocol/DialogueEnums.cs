/*
 * Byte-sized NPC and dialogue enums: the icon and quest marker shown over an NPC, why an open
 * dialogue closed, and why a dialogue request was refused, with None or Finished at zero.
 */
using MemoryPack;

namespace MMO.Shared.Protocol {
    /// <summary>
    /// Shop through Respec use the same numbers, 1 to 5, as the ServiceKind members of the same
    /// names. ClassMaster and Dungeon have no ServiceKind counterpart.
    /// </summary>
    public enum NpcIcon : byte {
        None = 0,
        Shop = 1,
        Healer = 2,
        Auction = 3,
        Workshop = 4,
        Respec = 5,
        ClassMaster = 6,
        Dungeon = 7,
    }

    public enum NpcMarker : byte {
        None = 0,
        Offer = 1,
        TurnIn = 2,
        Pending = 3,
    }

    public enum DialogueCloseReason : byte {
        Finished = 0,
        Closed = 1,
        Moved = 2,
        FightStarted = 3,
    }

    public enum DialogueRejectReason : byte {
        None = 0,
        UnknownNpc = 1,
        NotOnMap = 2,
        TooFar = 3,
        InFight = 4,
        NoDialogue = 5,
        NoDialogueOpen = 6,
        InvalidChoice = 7,
        StaleSequence = 8,
        TooFrequent = 9,
    }
}
