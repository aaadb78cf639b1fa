/*
 * Bit flags for benchmark scenario activities; bits combine, for example Movement | Jump is 5.
 */
using System;

namespace MMO.Shared.Simulation
{
    [Flags]
    public enum BenchmarkScenarioActivity : ushort
    {
        None = 0,
        Movement = 1 << 0,
        Rotation = 1 << 1,
        Jump = 1 << 2,
        Dash = 1 << 3,
        Abilities = 1 << 4,
        Interaction = 1 << 5
    }
}
