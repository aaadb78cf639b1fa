/*
 * Holds per-frame snapshots of client network, performance and presentation metrics and keeps the
 * latest 120 in a ring buffer that reads back oldest-first. It also cycles the diagnostics view
 * mode and decides, by local tick, when a periodic report is due. Samples are immutable values,
 * and the history stores them by value. The cadence can only report due after Start or MarkSent
 * has set its reference tick.
 */
namespace MMO.ClientCore;

/// <summary>
/// Immutable snapshot of one diagnostics reading, including the per-phase profiler timings; its
/// default value is all zeros.
/// </summary>
public readonly struct ClientDiagnosticsSample
{
    public ClientDiagnosticsSample(
        double timestampSeconds,
        float frameMilliseconds,
        float worstFrameMilliseconds,
        float managedHeapMebibytes,
        float packetRttMilliseconds,
        float pingRttMilliseconds,
        float receivedKibibytesPerSecond,
        float sentKibibytesPerSecond,
        float receivedDatagramsPerSecond,
        float sentDatagramsPerSecond,
        float snapshotFramesPerSecond,
        float incompleteFramesPerSecond,
        float receiveBudgetExhaustionsPerSecond,
        float predictionCorrectionsPerSecond,
        float discardedCatchUpTicksPerSecond,
        float generationZeroCollectionsPerSecond,
        float replicationBudgetUtilizationPercent,
        int deferredEntities,
        int budgetDeferredEntities,
        int highFrequencyEntities,
        int mediumFrequencyEntities,
        int lowFrequencyEntities,
        ushort remoteSnapshotP95AgeTicks,
        uint remoteSnapshotMaximumAgeTicks,
        float heldPresentationPercent,
        float interpolatedPresentationPercent,
        float extrapolatedPresentationPercent,
        float frozenPresentationPercent,
        int visiblePlayers,
        int visibleNpcs,
        int activeCombatTexts,
        float recycledCombatTextsPerSecond,
        in ClientPhaseTimings phaseTimings)
    {
        TimestampSeconds = timestampSeconds;
        FrameMilliseconds = frameMilliseconds;
        WorstFrameMilliseconds = worstFrameMilliseconds;
        ManagedHeapMebibytes = managedHeapMebibytes;
        PacketRttMilliseconds = packetRttMilliseconds;
        PingRttMilliseconds = pingRttMilliseconds;
        ReceivedKibibytesPerSecond = receivedKibibytesPerSecond;
        SentKibibytesPerSecond = sentKibibytesPerSecond;
        ReceivedDatagramsPerSecond = receivedDatagramsPerSecond;
        SentDatagramsPerSecond = sentDatagramsPerSecond;
        SnapshotFramesPerSecond = snapshotFramesPerSecond;
        IncompleteFramesPerSecond = incompleteFramesPerSecond;
        ReceiveBudgetExhaustionsPerSecond = receiveBudgetExhaustionsPerSecond;
        PredictionCorrectionsPerSecond = predictionCorrectionsPerSecond;
        DiscardedCatchUpTicksPerSecond = discardedCatchUpTicksPerSecond;
        GenerationZeroCollectionsPerSecond = generationZeroCollectionsPerSecond;
        ReplicationBudgetUtilizationPercent = replicationBudgetUtilizationPercent;
        DeferredEntities = deferredEntities;
        BudgetDeferredEntities = budgetDeferredEntities;
        HighFrequencyEntities = highFrequencyEntities;
        MediumFrequencyEntities = mediumFrequencyEntities;
        LowFrequencyEntities = lowFrequencyEntities;
        RemoteSnapshotP95AgeTicks = remoteSnapshotP95AgeTicks;
        RemoteSnapshotMaximumAgeTicks = remoteSnapshotMaximumAgeTicks;
        HeldPresentationPercent = heldPresentationPercent;
        InterpolatedPresentationPercent = interpolatedPresentationPercent;
        ExtrapolatedPresentationPercent = extrapolatedPresentationPercent;
        FrozenPresentationPercent = frozenPresentationPercent;
        VisiblePlayers = visiblePlayers;
        VisibleNpcs = visibleNpcs;
        ActiveCombatTexts = activeCombatTexts;
        RecycledCombatTextsPerSecond = recycledCombatTextsPerSecond;
        PhaseTimings = phaseTimings;
    }

    public double TimestampSeconds { get; }
    public float FrameMilliseconds { get; }
    public float WorstFrameMilliseconds { get; }
    public float ManagedHeapMebibytes { get; }
    public float PacketRttMilliseconds { get; }
    public float PingRttMilliseconds { get; }
    public float ReceivedKibibytesPerSecond { get; }
    public float SentKibibytesPerSecond { get; }
    public float ReceivedDatagramsPerSecond { get; }
    public float SentDatagramsPerSecond { get; }
    public float SnapshotFramesPerSecond { get; }
    public float IncompleteFramesPerSecond { get; }
    public float ReceiveBudgetExhaustionsPerSecond { get; }
    public float PredictionCorrectionsPerSecond { get; }
    public float DiscardedCatchUpTicksPerSecond { get; }
    public float GenerationZeroCollectionsPerSecond { get; }
    public float ReplicationBudgetUtilizationPercent { get; }
    public int DeferredEntities { get; }
    public int BudgetDeferredEntities { get; }
    public int HighFrequencyEntities { get; }
    public int MediumFrequencyEntities { get; }
    public int LowFrequencyEntities { get; }
    public ushort RemoteSnapshotP95AgeTicks { get; }
    public uint RemoteSnapshotMaximumAgeTicks { get; }
    public float HeldPresentationPercent { get; }
    public float InterpolatedPresentationPercent { get; }
    public float ExtrapolatedPresentationPercent { get; }
    public float FrozenPresentationPercent { get; }
    public int VisiblePlayers { get; }
    public int VisibleNpcs { get; }
    public int ActiveCombatTexts { get; }
    public float RecycledCombatTextsPerSecond { get; }
    public ClientPhaseTimings PhaseTimings { get; }
}

/// <summary>
/// Fixed-capacity ring buffer of the most recent diagnostics samples.
/// </summary>
public sealed class ClientDiagnosticsHistory
{
    /// <summary>
    /// Once 120 samples are stored, each Add overwrites the oldest one.
    /// </summary>
    public const int Capacity = 120;

    /// <summary>
    /// Slots are reused in place, and Clear resets only the bookkeeping, not the array contents.
    /// </summary>
    private readonly ClientDiagnosticsSample[] _samples = new ClientDiagnosticsSample[Capacity];
    /// <summary>
    /// This is the slot the next Add writes: one past the newest sample, modulo Capacity.
    /// </summary>
    private int _nextIndex;

    public int Count { get; private set; }

    public ClientDiagnosticsSample Latest
    {
        get
        {
            if (Count != 0)
            {
                // Chronological index Count - 1 is the newest sample.
                return GetChronological(Count - 1);
            }

            // With no samples, Latest returns an all-zero default sample rather than throwing.
            return default;
        }
    }

    public void Add(in ClientDiagnosticsSample sample)
    {
        _samples[_nextIndex] = sample;
        _nextIndex = (_nextIndex + 1) % _samples.Length;
        // Count saturates at the capacity; for example, after 125 adds, _nextIndex is 5 and Count
        // stays at 120.
        Count = System.Math.Min(Count + 1, _samples.Length);
    }

    public ClientDiagnosticsSample GetChronological(int index)
    {
        // The unsigned cast rejects negative indexes and indexes at or above Count with a single
        // comparison.
        if ((uint)index >= (uint)Count)
        {
            throw new System.ArgumentOutOfRangeException(nameof(index));
        }

        // The oldest slot lies Count positions behind _nextIndex, and adding the length keeps the
        // value non-negative. Example: with Count 120 and _nextIndex 5, the oldest sample is in
        // slot 5 and index 119 maps to slot 4, the newest. With Count 3 and _nextIndex 3, the
        // oldest is in slot 0.
        int oldestIndex = (_nextIndex - Count + _samples.Length) % _samples.Length;
        return _samples[(oldestIndex + index) % _samples.Length];
    }

    public void Clear()
    {
        // Old samples remain in the array but cannot be read, because every read is bounded by
        // Count.
        Count = 0;
        _nextIndex = 0;
    }

    /// <summary>
    /// Cycles Off, Network, Performance, Combined and back to Off; any other value also goes to
    /// Off.
    /// </summary>
    public static ClientDiagnosticsView Next(ClientDiagnosticsView current)
    {
        return current switch
        {
            ClientDiagnosticsView.Off => ClientDiagnosticsView.Network,
            ClientDiagnosticsView.Network => ClientDiagnosticsView.Performance,
            ClientDiagnosticsView.Performance => ClientDiagnosticsView.Combined,
            _ => ClientDiagnosticsView.Off,
        };
    }
}

/// <summary>
/// Decides when a periodic diagnostics report is due, measured in local ticks.
/// </summary>
public struct ClientDiagnosticsCadence
{
    /// <summary>
    /// A report is due once 600 local ticks have passed since the last Start or MarkSent.
    /// </summary>
    public const ulong PeriodTicks = 600UL;

    private ulong _lastReportTick;
    private bool _started;

    public void Start(ulong localTick)
    {
        _lastReportTick = localTick;
        _started = true;
    }

    public bool IsDue(ulong localTick)
    {
        // Before Start or MarkSent has been called, this always returns false.
        return _started && localTick - _lastReportTick >= PeriodTicks;
    }

    public void MarkSent(ulong localTick)
    {
        if (!_started)
        {
            // Calling MarkSent on an unstarted cadence acts as Start, so the first report comes
            // due 600 ticks later.
            Start(localTick);
            return;
        }

        _lastReportTick = localTick;
    }
}
