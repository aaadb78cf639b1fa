namespace MMO.Shared.Rules {
    public enum ItemStat : byte {
        /// <summary>
        /// Starts at 1, so 0 never names a stat; the first five differ by one from Characteristic.
        /// </summary>
        Vitality = 1,
        Strength = 2,
        Intelligence = 3,
        Agility = 4,
        Wisdom = 5,
        Initiative = 6,
        Chance = 7,
        ResistNeutral = 8,
        ResistEarth = 9,
        ResistFire = 10,
        ResistLight = 11,
        ResistWater = 12,
        ResistAir = 13,
        Damage = 14,
        Critical = 15,
        Prospection = 16,
        ActionPoints = 17,
        MovementPoints = 18,
    }
}
