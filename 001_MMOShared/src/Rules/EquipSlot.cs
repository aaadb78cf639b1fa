namespace MMO.Shared.Rules {
    public enum EquipSlot : byte {
        /// <summary>
        /// Slot values are separate from AuctionCategory numbers.
        /// </summary>
        Head = 0,
        Cape = 1,
        Amulet = 2,
        Ring = 3,
        Belt = 4,
        Boots = 5,
        Weapon = 6,
        Mount = 7,
        Cosmetic = 8,
        Pet = 9,
    }
}
