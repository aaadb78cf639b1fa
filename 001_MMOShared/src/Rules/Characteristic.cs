/*
 * Six byte-sized character stats, numbered from Vitality at zero to Chance at five.
 */
namespace MMO.Shared.Rules {
    public enum Characteristic : byte {
        Vitality = 0,
        Strength = 1,
        Intelligence = 2,
        Agility = 3,
        Wisdom = 4,
        Chance = 5,
    }
}
