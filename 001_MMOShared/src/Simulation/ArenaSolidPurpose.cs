/*
 * Byte-sized purposes for arena solids; Wall is zero and therefore the default.
 */
namespace MMO.Shared.Simulation
{
    public enum ArenaSolidPurpose : byte
    {
        Wall = 0,
        Platform = 1,
        Step = 2,
        Ceiling = 3,
        ThinWall = 4,
        Ledge = 5,
        Stairs = 6,
        MovingCrossing = 7,
        Elevator = 8
    }
}
