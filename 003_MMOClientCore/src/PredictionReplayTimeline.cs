using System;

namespace MMO.ClientCore;

/// <summary>
/// Tracks the only tick sequence valid after the latest authoritative snapshot.
///
/// A snapshot rewinds this timeline to its authoritative tick. Subsequent
/// allocations advance by exactly one tick even when render time is stalled, so
/// replayed inputs can never share a tick with the next predicted input.
/// </summary>
public struct PredictionReplayTimeline
{
    private ulong _lastSimulationTick;
    private bool _isInitialized;

    public ulong LastSimulationTick => _lastSimulationTick;

    public void Reset(ulong authoritativeSnapshotTick)
    {
        _lastSimulationTick = authoritativeSnapshotTick;
        _isInitialized = true;
    }

    /// <summary>
    /// Each call advances the tick by one, even if render time has not moved. It throws until Reset
    /// has been called once.
    /// </summary>
    public ulong TakeNextTick()
    {
        if (!_isInitialized)
        {
            throw new InvalidOperationException("Prediction timeline requires an authoritative snapshot.");
        }

        _lastSimulationTick++;
        return _lastSimulationTick;
    }
}
