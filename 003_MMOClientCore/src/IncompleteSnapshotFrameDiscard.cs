using MMO.Shared.Protocol;

namespace MMO.ClientCore;

/// <summary>
/// Represents an incomplete snapshot frame that was discarded along with the
/// authoritative server tick and compact chunk coverage accounting for the
/// discard.
/// </summary>
internal readonly struct IncompleteSnapshotFrameDiscard
{
    /// <summary>
    /// Creates a diagnostic value for incomplete frame cleanup.
    /// </summary>
    public IncompleteSnapshotFrameDiscard(
        uint frameId,
        ulong serverTick,
        ushort chunkCount,
        uint receivedChunkBits,
        uint missingChunkBits,
        uint supersedingFrameId,
        ulong supersedingServerTick,
        uint supersessionDistance,
        SnapshotFrameFlags frameFlags = SnapshotFrameFlags.None)
    {
        // Every value is stored exactly as passed. Nothing here checks that the received and
        // missing masks are disjoint or that they agree with ChunkCount.
        FrameId = frameId;
        ServerTick = serverTick;
        ChunkCount = chunkCount;
        // A uint mask has one bit per chunk index from 0 through 31, so only those indexes are
        // recorded even though ChunkCount can go up to 65535.
        ReceivedChunkBits = receivedChunkBits;
        MissingChunkBits = missingChunkBits;
        SupersedingFrameId = supersedingFrameId;
        SupersedingServerTick = supersedingServerTick;
        // The distance is taken from the caller and is not computed from the two frame ids here.
        // For example, frame 12 superseded by frame 15 would be recorded with whatever distance
        // the caller passes.
        SupersessionDistance = supersessionDistance;
        // Callers that omit this argument record SnapshotFrameFlags.None.
        FrameFlags = frameFlags;
    }

    /// <summary>
    /// Identifier of the discarded incomplete authoritative snapshot frame.
    /// </summary>
    public uint FrameId { get; }

    /// <summary>
    /// Server tick authored for the discarded incomplete frame.
    /// </summary>
    public ulong ServerTick { get; }

    /// <summary>
    /// Total chunk count reported for the discarded incomplete frame.
    /// </summary>
    public ushort ChunkCount { get; }

    /// <summary>
    /// Compact bitmask of chunk indexes that actually arrived before the
    /// discard.
    /// </summary>
    public uint ReceivedChunkBits { get; }

    /// <summary>
    /// Compact bitmask of chunk indexes that were missing when the discard was
    /// recorded.
    /// </summary>
    public uint MissingChunkBits { get; }

    /// <summary>
    /// Identifier of the newer frame that superseded the incomplete frame.
    /// </summary>
    public uint SupersedingFrameId { get; }

    /// <summary>
    /// Server tick authored for the superseding frame.
    /// </summary>
    public ulong SupersedingServerTick { get; }

    /// <summary>
    /// Frame identifier distance between the superseding frame and the
    /// discarded frame.
    /// </summary>
    public uint SupersessionDistance { get; }

    /// <summary>
    /// Fragment flags declared by the discarded frame before cleanup.
    /// </summary>
    public SnapshotFrameFlags FrameFlags { get; }
}
