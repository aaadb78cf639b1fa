using System;
using MMO.Shared.Protocol;
using MMO.Shared.Simulation;

namespace MMO.ClientCore;

/// <summary>
/// Owns exactly eight inline snapshot state slots for one client session.
/// The object is intentionally not synchronized: packet receipt and
/// snapshot state are confined to the receive thread.
/// </summary>
internal sealed class ClientSnapshotHistory
{
    private readonly SnapshotStateFrame?[] _frames =
        new SnapshotStateFrame?[ProtocolConstants.SnapshotAcknowledgementHistoryCapacity];
    private SnapshotStateFrame? _pinnedBaseline;

    internal int AllocatedFrameCount { get; private set; }

    /// <summary>
    /// The first snapshot in a slot allocates its three inline spans once
    /// from its actual validated counts.
    /// </summary>
    internal SnapshotStateFrame GetOrCreate(
        byte acknowledgementSlot,
        int playerCount,
        int npcCount,
        int areaEffectCount)
    {
        // Slots 0 to 7 only; the check runs before any capacity validation or allocation.
        if (acknowledgementSlot >= _frames.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(acknowledgementSlot));
        }

        // Validated on every call, even when the slot already exists and the counts are then
        // unused.
        SnapshotStateFrameCapacity capacity =
            SnapshotStateFrameCapacity.ForKnownCounts(
                playerCount,
                npcCount,
                areaEffectCount);
        SnapshotStateFrame? frame = _frames[acknowledgementSlot];
        // An existing slot is reused with its first capacity; later counts do not resize it.
        if (frame is not null)
        {
            return frame;
        }

        frame = capacity.CreateFrame();
        _frames[acknowledgementSlot] = frame;
        AllocatedFrameCount++;
        return frame;
    }

    /// <summary>
    /// Finds only a complete frame. Ordinary lookup cannot observe an
    /// allocated slot whose fields were retained from an earlier snapshot.
    /// </summary>
    internal SnapshotStateFrame? Find(uint frameId)
    {
        // Frame id zero never matches, so it cannot select an empty or reset slot.
        if (frameId == 0)
        {
            return null;
        }

        for (int i = 0; i < _frames.Length; i++)
        {
            SnapshotStateFrame? frame = _frames[i];
            if (frame is { IsValid: true } && frame.FrameId == frameId)
            {
                return frame;
            }
        }

        return null;
    }

    /// <summary>
    /// Copies the exact baseline into one independent frame.
    /// Returned diff construction may read it while later snapshots advance
    /// receive ownership or release an acknowledgement slot.
    /// </summary>
    internal SnapshotStateFrame? FindOrPin(uint frameId)
    {
        // Repeated requests for the same baseline skip the copy.
        if (_pinnedBaseline?.IsValid == true && _pinnedBaseline.FrameId == frameId)
        {
            return _pinnedBaseline;
        }

        SnapshotStateFrame? source = Find(frameId);
        if (source is null)
        {
            return null;
        }

        // The pinned frame is sized by the first source pinned and is reused for later baselines.
        _pinnedBaseline ??=
            SnapshotStateFrameCapacity.ForKnownCounts(
                source.PlayerCount,
                source.NpcCount,
                source.AreaEffectCount).CreateFrame();
        _pinnedBaseline.CopyFrom(source);
        return _pinnedBaseline;
    }
}
