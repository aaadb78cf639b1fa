/*
 * Six byte-sized elements, from Neutral at zero to Air at five. Light sits at three, so the
 * numbering does not line up with the Armor statuses in FightStatusKind, which have no Light
 * entry.
 */
namespace MMO.Shared.Rules {
    public enum Element : byte {
        Neutral = 0,
        Earth = 1,
        Fire = 2,
        Light = 3,
        Water = 4,
        Air = 5,
    }
}
