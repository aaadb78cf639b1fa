namespace MMO.ClientCore;

/// <summary>
/// Values of the world simulation that the client reads.
/// </summary>
public static class RoughDeltaWorldSimulationRuntime
{
    /// <summary>
    /// The neutral speed multiplier: 1000 permille is normal speed, as MovementSimulator reads it.
    /// </summary>
    public const ushort DefaultMoveSpeedMultiplierPermille = 1000;
}
