namespace MMO.Shared.Time
{
    /// <summary>
    /// Project-wide authoritative simulation and replication cadence.
    /// Keep tick conversions centralised so gameplay, networking, and tools cannot drift apart.
    /// </summary>
    public static class SimulationRate
    {
        public const ushort TicksPerSecond = 60;
        /// <summary>
        /// A double constant, so SecondsPerTick is about 0.0167 and not the truncated integer
        /// result of 1 / 60.
        /// </summary>
        public const double SecondsPerTick = 1.0 / TicksPerSecond;
        public const double MillisecondsPerTick = 1000.0 / TicksPerSecond;
    }
}
