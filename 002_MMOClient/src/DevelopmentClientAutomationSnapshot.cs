/*
 * Holds one immutable set of client counters and gauges, fixed when the value is built. The
 * constructor copies each of its sixteen arguments unchanged into a matching get-only property, so
 * the value never changes after creation and does nothing beyond carrying these numbers.
 */
namespace MMO.Client;

public readonly struct DevelopmentClientAutomationSnapshot
{
    /// <summary>
    /// No argument is checked or clamped, so negative int or long values are stored as given. Also,
    /// default(DevelopmentClientAutomationSnapshot) yields every property as zero without running
    /// this constructor.
    /// </summary>
    public DevelopmentClientAutomationSnapshot(
        ulong receivedSnapshotFrames,
        ulong incompleteSnapshotFrames,
        ulong receiveBudgetExhaustions,
        ulong predictionCorrections,
        int discardedCatchUpTicks,
        int generationZeroCollections,
        ulong heldPresentationSamples,
        ulong interpolatedPresentationSamples,
        ulong extrapolatedPresentationSamples,
        ulong frozenPresentationSamples,
        ulong unavailablePresentationSamples,
        ushort remoteSnapshotP95AgeTicks,
        uint remoteSnapshotMaximumAgeTicks,
        int visiblePlayers,
        int visibleNpcs,
        long managedHeapBytes)
    {
        ReceivedSnapshotFrames = receivedSnapshotFrames;
        IncompleteSnapshotFrames = incompleteSnapshotFrames;
        ReceiveBudgetExhaustions = receiveBudgetExhaustions;
        PredictionCorrections = predictionCorrections;
        DiscardedCatchUpTicks = discardedCatchUpTicks;
        GenerationZeroCollections = generationZeroCollections;
        HeldPresentationSamples = heldPresentationSamples;
        InterpolatedPresentationSamples = interpolatedPresentationSamples;
        ExtrapolatedPresentationSamples = extrapolatedPresentationSamples;
        FrozenPresentationSamples = frozenPresentationSamples;
        UnavailablePresentationSamples = unavailablePresentationSamples;
        RemoteSnapshotP95AgeTicks = remoteSnapshotP95AgeTicks;
        RemoteSnapshotMaximumAgeTicks = remoteSnapshotMaximumAgeTicks;
        VisiblePlayers = visiblePlayers;
        VisibleNpcs = visibleNpcs;
        ManagedHeapBytes = managedHeapBytes;
    }

    public ulong ReceivedSnapshotFrames { get; }
    public ulong IncompleteSnapshotFrames { get; }
    public ulong ReceiveBudgetExhaustions { get; }
    public ulong PredictionCorrections { get; }
    /// <summary>
    /// These two counts are signed int, unlike the ulong counters around them, so they can hold
    /// negative values.
    /// </summary>
    public int DiscardedCatchUpTicks { get; }
    public int GenerationZeroCollections { get; }
    public ulong HeldPresentationSamples { get; }
    public ulong InterpolatedPresentationSamples { get; }
    public ulong ExtrapolatedPresentationSamples { get; }
    public ulong FrozenPresentationSamples { get; }
    public ulong UnavailablePresentationSamples { get; }
    /// <summary>
    /// As a ushort, this percentile age tops out at 65535 ticks, while the maximum age below uses
    /// the wider uint.
    /// </summary>
    public ushort RemoteSnapshotP95AgeTicks { get; }
    public uint RemoteSnapshotMaximumAgeTicks { get; }
    public int VisiblePlayers { get; }
    public int VisibleNpcs { get; }
    public long ManagedHeapBytes { get; }
}
