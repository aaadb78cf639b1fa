/*
 * Immutable copy of the incomplete-frame tracker's counters, built only by that tracker's
 * GetSummary. The ulong totals accumulate over the tracker's life, while the three uint values
 * describe the retained slots, or the running maximum, at the moment the summary was taken.
 */
namespace MMO.ClientCore;

/// <summary>
/// Retained diagnostics for a renderer-selected revision that was not applied.
/// </summary>
public readonly struct IncompleteSnapshotFrameDiagnostics
{
    internal IncompleteSnapshotFrameDiagnostics(
        ulong discardedFrames,
        ulong multiChunkFrames,
        ulong expectedChunks,
        ulong receivedChunksAtDiscard,
        ulong missingChunksAtDiscard,
        ulong lateMissingChunkArrivals,
        ulong lateDuplicateChunkArrivals,
        ulong lateResolvedFrames,
        ulong evictedUnresolvedFrames,
        ulong evictedUnresolvedChunks,
        uint activeUnresolvedFrames,
        uint activeUnresolvedChunks,
        uint maximumSupersessionDistance)
    {
        DiscardedFrames = discardedFrames;
        MultiChunkFrames = multiChunkFrames;
        ExpectedChunks = expectedChunks;
        ReceivedChunksAtDiscard = receivedChunksAtDiscard;
        MissingChunksAtDiscard = missingChunksAtDiscard;
        LateMissingChunkArrivals = lateMissingChunkArrivals;
        LateDuplicateChunkArrivals = lateDuplicateChunkArrivals;
        LateResolvedFrames = lateResolvedFrames;
        EvictedUnresolvedFrames = evictedUnresolvedFrames;
        EvictedUnresolvedChunks = evictedUnresolvedChunks;
        ActiveUnresolvedFrames = activeUnresolvedFrames;
        ActiveUnresolvedChunks = activeUnresolvedChunks;
        MaximumSupersessionDistance = maximumSupersessionDistance;
    }

    /// <summary>
    /// Counts the frames passed to RecordDiscard and, of those, how many spanned more than one
    /// chunk.
    /// </summary>
    public ulong DiscardedFrames { get; }
    public ulong MultiChunkFrames { get; }
    public ulong ExpectedChunks { get; }
    /// <summary>
    /// Received plus missing may differ from ExpectedChunks, because each total is summed from its
    /// own bitmask when the frame is discarded.
    /// </summary>
    public ulong ReceivedChunksAtDiscard { get; }
    public ulong MissingChunksAtDiscard { get; }
    /// <summary>
    /// Late arrivals are counted only for a frame still held in one of the tracker's eight slots; a
    /// chunk that fills the last gap also increments LateResolvedFrames.
    /// </summary>
    public ulong LateMissingChunkArrivals { get; }
    public ulong LateDuplicateChunkArrivals { get; }
    public ulong LateResolvedFrames { get; }
    public ulong EvictedUnresolvedFrames { get; }
    public ulong EvictedUnresolvedChunks { get; }
    /// <summary>
    /// Recomputed from the slots on each summary, so these are at most 8 frames and 8 × 32 chunks.
    /// </summary>
    public uint ActiveUnresolvedFrames { get; }
    public uint ActiveUnresolvedChunks { get; }
    public uint MaximumSupersessionDistance { get; }
}
