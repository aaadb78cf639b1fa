/*
 * Keeps the most recently discarded, still-incomplete frames in eight slots chosen by frame id,
 * and counts what happens to their chunks afterwards. RecordDiscard adds a frame's totals and
 * overwrites its slot. ObserveIgnoredChunk clears bits from that slot as late chunks arrive.
 * GetSummary copies the counters and tallies the slots that are still missing chunks. Each frame's
 * chunk state is a 32-bit mask with one bit per chunk index, and a frame id of 0 marks an empty
 * slot.
 */
using MMO.Shared.Protocol;

namespace MMO.ClientCore;

/// <summary>
/// Maintains a constant retained set of recent renderer-selected revisions that
/// were discarded while correlating their transport fragments.
/// </summary>
internal sealed class IncompleteSnapshotFrameTracker
{
    internal const int Capacity = 8;

    private readonly PendingFrame[] _pending = new PendingFrame[Capacity];
    private ulong _discardedFrames;
    private ulong _multiChunkFrames;
    private ulong _expectedChunks;
    private ulong _receivedChunksAtDiscard;
    private ulong _missingChunksAtDiscard;
    private ulong _lateMissingChunkArrivals;
    private ulong _lateDuplicateChunkArrivals;
    private ulong _lateResolvedFrames;
    private ulong _evictedUnresolvedFrames;
    private ulong _evictedUnresolvedChunks;
    private uint _maximumSupersessionDistance;

    internal void RecordDiscard(in IncompleteSnapshotFrameDiscard discard)
    {
        _discardedFrames++;
        if (discard.ChunkCount > 1)
        {
            _multiChunkFrames++;
        }

        var receivedChunks = CountSetBits(discard.ReceivedChunkBits);
        var missingChunks = CountSetBits(discard.MissingChunkBits);
        _expectedChunks += discard.ChunkCount;
        _receivedChunksAtDiscard += receivedChunks;
        _missingChunksAtDiscard += missingChunks;
        if (discard.SupersessionDistance > _maximumSupersessionDistance)
        {
            _maximumSupersessionDistance = discard.SupersessionDistance;
        }

        // Frames whose ids collide overwrite each other: frames 3 and 11 share slot 3, so
        // recording 11 drops whatever 3 was still waiting for.
        var slotIndex = GetSlotIndex(discard.FrameId);
        ref var pending = ref _pending[slotIndex];
        // Only a slot still missing chunks counts as evicted, and this includes the case where the
        // same frame id is recorded again; a resolved or empty slot is replaced silently.
        if (pending.FrameId != 0 && pending.MissingChunkBits != 0)
        {
            _evictedUnresolvedFrames++;
            _evictedUnresolvedChunks += CountSetBits(pending.MissingChunkBits);
        }

        pending.FrameId = discard.FrameId;
        pending.ReceivedChunkBits = discard.ReceivedChunkBits;
        pending.MissingChunkBits = discard.MissingChunkBits;
    }

    internal void ObserveIgnoredChunk(in SnapshotChunkHeader header)
    {
        ref var pending = ref _pending[GetSlotIndex(header.FrameId)];
        // Chunks for frames that were never discarded, were already resolved, or were evicted from
        // their slot are ignored and counted nowhere.
        if (pending.FrameId != header.FrameId)
        {
            return;
        }

        // A chunk that is still missing moves from the missing mask to the received mask, and a
        // chunk already received counts as a late duplicate. A chunk in neither mask is ignored.
        var bit = 1u << header.ChunkIndex;
        if ((pending.MissingChunkBits & bit) != 0)
        {
            pending.MissingChunkBits &= ~bit;
            pending.ReceivedChunkBits |= bit;
            _lateMissingChunkArrivals++;
            if (pending.MissingChunkBits == 0)
            {
                // Clearing the slot once every gap is filled means later copies of that frame's
                // chunks no longer match, so they are not counted as duplicates.
                pending = default;
                _lateResolvedFrames++;
            }
        }
        else if ((pending.ReceivedChunkBits & bit) != 0)
        {
            _lateDuplicateChunkArrivals++;
        }
    }

    internal IncompleteSnapshotFrameDiagnostics GetSummary()
    {
        uint activeFrames = 0;
        uint activeChunks = 0;
        for (var index = 0; index < _pending.Length; index++)
        {
            var missing = _pending[index].MissingChunkBits;
            if (missing == 0)
            {
                continue;
            }

            activeFrames++;
            activeChunks += CountSetBits(missing);
        }

        return new IncompleteSnapshotFrameDiagnostics(
            _discardedFrames,
            _multiChunkFrames,
            _expectedChunks,
            _receivedChunksAtDiscard,
            _missingChunksAtDiscard,
            _lateMissingChunkArrivals,
            _lateDuplicateChunkArrivals,
            _lateResolvedFrames,
            _evictedUnresolvedFrames,
            _evictedUnresolvedChunks,
            activeFrames,
            activeChunks,
            _maximumSupersessionDistance);
    }

    private static int GetSlotIndex(uint frameId)
    {
        // Keeps the low three bits, which is frame id modulo Capacity; frame 13 maps to slot 5.
        // The mask must change if Capacity does.
        return unchecked((int)frameId) & 0x7;
    }

    private static uint CountSetBits(uint value)
    {
        // Counts set bits by summing bit pairs, then nibbles, then bytes, and collecting the byte
        // sums in the top byte; for example, 0b1011 gives 3.
        value -= (value >> 1) & 0x55555555u;
        value = (value & 0x33333333u) + ((value >> 2) & 0x33333333u);
        return (((value + (value >> 4)) & 0x0f0f0f0fu) * 0x01010101u) >> 24;
    }

    private struct PendingFrame
    {
        public uint FrameId;
        public uint ReceivedChunkBits;
        public uint MissingChunkBits;
    }
}
