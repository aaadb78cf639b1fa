/*
 * Benchmark scenario identifiers, numbered from 1000 as 32-bit values.
 */
namespace MMO.Shared.Simulation
{
    public enum BenchmarkScenarioId : uint
    {
        WorldTour = 1000,
        ElevatorTransitionLoad = 1001
    }
}
