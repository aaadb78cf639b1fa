/*
 * Byte-sized combat entity kinds; zero is None, the default.
 */
namespace MMO.Shared.Simulation
{
    public enum CombatEntityKind : byte
    {
        None = 0,
        Player = 1,
        NonPlayerCharacter = 2
    }
}
