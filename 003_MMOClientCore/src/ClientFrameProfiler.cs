/*
 * Measures how long each of eight client frame phases takes and how many bytes the current thread
 * allocates during it, summing across frames. It then reports per-frame averages as an immutable
 * timings value. Only one phase is open at a time: BeginPhase closes the previous phase, and
 * BeginFrame closes any open phase and counts a frame. TakeAveragesAndReset closes the open phase,
 * divides the totals by the frames counted and clears everything. While disabled, every public
 * call except SetEnabled does nothing, and changing the enabled state clears all accumulators.
 */
namespace MMO.ClientCore;

/// <summary>
/// Per-frame average cost of each profiler phase in milliseconds and allocated bytes; the all-zero
/// default is what the profiler returns while disabled.
/// </summary>
public readonly struct ClientPhaseTimings
{
    public ClientPhaseTimings(
        float inputMilliseconds,
        float networkReceiveMilliseconds,
        float simulationAndSendMilliseconds,
        float replicationMilliseconds,
        float localPredictionMilliseconds,
        float presentationMilliseconds,
        float combatAndInteractionMilliseconds,
        float connectionHealthMilliseconds,
        float inputAllocatedBytes,
        float networkReceiveAllocatedBytes,
        float simulationAndSendAllocatedBytes,
        float replicationAllocatedBytes,
        float localPredictionAllocatedBytes,
        float presentationAllocatedBytes,
        float combatAndInteractionAllocatedBytes,
        float connectionHealthAllocatedBytes)
    {
        InputMilliseconds = inputMilliseconds;
        NetworkReceiveMilliseconds = networkReceiveMilliseconds;
        SimulationAndSendMilliseconds = simulationAndSendMilliseconds;
        ReplicationMilliseconds = replicationMilliseconds;
        LocalPredictionMilliseconds = localPredictionMilliseconds;
        PresentationMilliseconds = presentationMilliseconds;
        CombatAndInteractionMilliseconds = combatAndInteractionMilliseconds;
        ConnectionHealthMilliseconds = connectionHealthMilliseconds;
        InputAllocatedBytes = inputAllocatedBytes;
        NetworkReceiveAllocatedBytes = networkReceiveAllocatedBytes;
        SimulationAndSendAllocatedBytes = simulationAndSendAllocatedBytes;
        ReplicationAllocatedBytes = replicationAllocatedBytes;
        LocalPredictionAllocatedBytes = localPredictionAllocatedBytes;
        PresentationAllocatedBytes = presentationAllocatedBytes;
        CombatAndInteractionAllocatedBytes = combatAndInteractionAllocatedBytes;
        ConnectionHealthAllocatedBytes = connectionHealthAllocatedBytes;
    }

    public float InputMilliseconds { get; }
    public float NetworkReceiveMilliseconds { get; }
    public float SimulationAndSendMilliseconds { get; }
    public float ReplicationMilliseconds { get; }
    public float LocalPredictionMilliseconds { get; }
    public float PresentationMilliseconds { get; }
    public float CombatAndInteractionMilliseconds { get; }
    public float ConnectionHealthMilliseconds { get; }
    public float InputAllocatedBytes { get; }
    public float NetworkReceiveAllocatedBytes { get; }
    public float SimulationAndSendAllocatedBytes { get; }
    public float ReplicationAllocatedBytes { get; }
    public float LocalPredictionAllocatedBytes { get; }
    public float PresentationAllocatedBytes { get; }
    public float CombatAndInteractionAllocatedBytes { get; }
    public float ConnectionHealthAllocatedBytes { get; }

    /// <summary>
    /// Sum of the eight phase times; time spent outside any phase is not included, so this can be
    /// less than the whole frame time.
    /// </summary>
    public float AccountedMilliseconds =>
        InputMilliseconds +
        NetworkReceiveMilliseconds +
        SimulationAndSendMilliseconds +
        ReplicationMilliseconds +
        LocalPredictionMilliseconds +
        PresentationMilliseconds +
        CombatAndInteractionMilliseconds +
        ConnectionHealthMilliseconds;

    /// <summary>
    /// Sum of the eight per-phase allocation averages; allocations made outside any phase are not
    /// included.
    /// </summary>
    public float AccountedAllocatedBytes =>
        InputAllocatedBytes +
        NetworkReceiveAllocatedBytes +
        SimulationAndSendAllocatedBytes +
        ReplicationAllocatedBytes +
        LocalPredictionAllocatedBytes +
        PresentationAllocatedBytes +
        CombatAndInteractionAllocatedBytes +
        ConnectionHealthAllocatedBytes;
}

/// <summary>
/// Accumulates elapsed time and managed allocations per client frame phase
/// and reports per-frame averages.
/// </summary>
public sealed class ClientFrameProfiler
{
    /// <summary>
    /// This sizes both arrays, which are indexed by the phase's byte value, so BeginPhase rejects
    /// any phase whose byte value is 8 or more.
    /// </summary>
    private const int PhaseCount = 8;

    /// <summary>
    /// Raw Stopwatch timestamp ticks summed per phase across all frames since the last reset.
    /// </summary>
    private readonly long[] _elapsedTimestampTicks = new long[PhaseCount];
    /// <summary>
    /// Allocated bytes summed per phase across all frames since the last reset.
    /// </summary>
    private readonly long[] _allocatedBytes = new long[PhaseCount];
    private ClientProfilerPhase _activePhase;
    private long _activePhaseStartedAt;
    private long _activePhaseAllocatedBytesAtStart;
    /// <summary>
    /// Counts BeginFrame calls since the last reset and becomes the averaging divisor.
    /// </summary>
    private int _sampledFrames;
    private bool _hasActivePhase;

    public bool Enabled { get; private set; }

    public int SampledFrames => _sampledFrames;

    public void SetEnabled(bool enabled)
    {
        if (Enabled == enabled)
        {
            return;
        }

        // Both enabling and disabling clear the data so a new session starts from zero; passing
        // the current state again keeps the data.
        Enabled = enabled;
        Reset();
    }

    public void BeginFrame()
    {
        if (!Enabled)
        {
            return;
        }

        // Any phase still open is charged to its phase before the new frame is counted.
        EndPhase();
        _sampledFrames++;
    }

    public void BeginPhase(ClientProfilerPhase phase)
    {
        if (!Enabled)
        {
            return;
        }

        // The previous phase is closed before validation, so an out-of-range phase still ends the
        // current one before the exception is thrown.
        EndPhase();
        if ((byte)phase >= PhaseCount)
        {
            throw new System.ArgumentOutOfRangeException(nameof(phase));
        }

        _activePhase = phase;
        _activePhaseStartedAt = System.Diagnostics.Stopwatch.GetTimestamp();
        // Only the current thread's allocation counter is read, so allocations made on other
        // threads are not attributed to the phase.
        _activePhaseAllocatedBytesAtStart = System.GC.GetAllocatedBytesForCurrentThread();
        _hasActivePhase = true;
    }

    public void EndPhase()
    {
        if (!Enabled || !_hasActivePhase)
        {
            return;
        }

        long now = System.Diagnostics.Stopwatch.GetTimestamp();
        _elapsedTimestampTicks[(byte)_activePhase] += now - _activePhaseStartedAt;
        long allocated = System.GC.GetAllocatedBytesForCurrentThread() - _activePhaseAllocatedBytesAtStart;
        // Only positive differences are added, so the totals can never decrease.
        if (allocated > 0L)
        {
            _allocatedBytes[(byte)_activePhase] += allocated;
        }

        _hasActivePhase = false;
    }

    public ClientPhaseTimings TakeAveragesAndReset()
    {
        if (!Enabled)
        {
            return default;
        }

        EndPhase();
        // Stopwatch.Frequency is ticks per second; for example, at 10,000,000 ticks per second,
        // each tick is 0.0001 ms.
        double millisecondsPerTimestampTick = 1000d / System.Diagnostics.Stopwatch.Frequency;
        // With no BeginFrame calls, the totals are divided by 1 instead of zero.
        double frameDivisor = System.Math.Max(1, _sampledFrames);
        var timings = new ClientPhaseTimings(
            AverageMilliseconds(ClientProfilerPhase.Input, frameDivisor, millisecondsPerTimestampTick),
            AverageMilliseconds(ClientProfilerPhase.NetworkReceive, frameDivisor, millisecondsPerTimestampTick),
            AverageMilliseconds(ClientProfilerPhase.SimulationAndSend, frameDivisor, millisecondsPerTimestampTick),
            AverageMilliseconds(ClientProfilerPhase.Replication, frameDivisor, millisecondsPerTimestampTick),
            AverageMilliseconds(ClientProfilerPhase.LocalPrediction, frameDivisor, millisecondsPerTimestampTick),
            AverageMilliseconds(ClientProfilerPhase.Presentation, frameDivisor, millisecondsPerTimestampTick),
            AverageMilliseconds(ClientProfilerPhase.CombatAndInteraction, frameDivisor, millisecondsPerTimestampTick),
            AverageMilliseconds(ClientProfilerPhase.ConnectionHealth, frameDivisor, millisecondsPerTimestampTick),
            AverageAllocatedBytes(ClientProfilerPhase.Input, frameDivisor),
            AverageAllocatedBytes(ClientProfilerPhase.NetworkReceive, frameDivisor),
            AverageAllocatedBytes(ClientProfilerPhase.SimulationAndSend, frameDivisor),
            AverageAllocatedBytes(ClientProfilerPhase.Replication, frameDivisor),
            AverageAllocatedBytes(ClientProfilerPhase.LocalPrediction, frameDivisor),
            AverageAllocatedBytes(ClientProfilerPhase.Presentation, frameDivisor),
            AverageAllocatedBytes(ClientProfilerPhase.CombatAndInteraction, frameDivisor),
            AverageAllocatedBytes(ClientProfilerPhase.ConnectionHealth, frameDivisor));
        // Resetting clears the totals and the frame count but keeps Enabled, so sampling continues
        // with the next BeginFrame.
        Reset();
        return timings;
    }

    public void Reset()
    {
        System.Array.Clear(_elapsedTimestampTicks, 0, _elapsedTimestampTicks.Length);
        System.Array.Clear(_allocatedBytes, 0, _allocatedBytes.Length);
        _activePhaseStartedAt = 0L;
        _activePhaseAllocatedBytesAtStart = 0L;
        _sampledFrames = 0;
        // Dropping the open phase means nothing more is measured until BeginPhase is called again.
        _hasActivePhase = false;
    }

    private float AverageMilliseconds(ClientProfilerPhase phase, double frameDivisor, double millisecondsPerTimestampTick)
    {
        // Example: 3,000,000 ticks at 10 MHz is 300 ms, which over 60 frames averages 5 ms.
        return (float)(_elapsedTimestampTicks[(byte)phase] * millisecondsPerTimestampTick / frameDivisor);
    }

    private float AverageAllocatedBytes(ClientProfilerPhase phase, double frameDivisor)
    {
        // Example: 120,000 bytes over 60 frames averages 2,000 bytes.
        return (float)(_allocatedBytes[(byte)phase] / frameDivisor);
    }
}
