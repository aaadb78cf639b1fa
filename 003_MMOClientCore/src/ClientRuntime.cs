/*
 * Turns authoritative server data into what the client draws for other entities, and measures how
 * well that works. RemoteKinematicPresentationMerger writes per-tick kinematic samples into
 * caller-owned arrays of latest player and NPC snapshots. RemotePlaybackClock picks a render tick
 * an adaptive delay behind the newest snapshot. RemoteSnapshotBuffer keeps a short per-player
 * history and samples it at that tick by interpolation, hold or bounded extrapolation, with
 * heights kept relative to a supporting platform. RemotePresentationTelemetry counts the
 * RemoteSampleMode values that TrySample reports, and the remaining classes gather snapshot-age
 * and worker-cadence histograms; the classes share no state.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using MMO.Shared.Protocol;
using MMO.Shared.Simulation;

namespace MMO.ClientCore;

/// <summary>
/// Overwrites entries of the caller's latest-snapshot arrays in place and reports how many changed.
/// Both lookups are binary searches, so latestPlayers must be sorted ascending by ConnectionId and
/// latestNpcs by EntityId within their counts; an id that is absent leaves its sample unused.
/// </summary>
internal static class RemoteKinematicPresentationMerger
{
    public static RemoteKinematicPublication Apply(
        ReadOnlySpan<RemoteKinematicSample> playerKinematics,
        ReadOnlySpan<RemoteKinematicSample> npcKinematics,
        ulong serverTick,
        ulong localConnectionId,
        PlayerSnapshot[] latestPlayers,
        int latestPlayerCount,
        NpcSnapshot[] latestNpcs,
        int latestNpcCount)
    {
        int updatedPlayers = 0;
        int updatedNpcs = 0;
        // Samples for the local connection are skipped, so the local player's entry in
        // latestPlayers is never changed by this method.
        foreach (ref readonly var sample in playerKinematics)
        {
            if (sample.EntityId == localConnectionId)
            {
                continue;
            }

            int index = FindPlayer(latestPlayers, latestPlayerCount, sample.EntityId);
            // The index test runs first, so ids with no stored snapshot never reach the
            // projection; the stored entry is replaced only when TryApplyPlayer returns true.
            if (index >= 0
                && RemoteKinematicProjection.TryApplyPlayer(
                    in sample,
                    serverTick,
                    in latestPlayers[index],
                    out var projected))
            {
                latestPlayers[index] = projected;
                updatedPlayers++;
            }
        }

        for (int index = 0; index < npcKinematics.Length; index++)
        {
            var sample = npcKinematics[index];
            int latestIndex = FindNpc(latestNpcs, latestNpcCount, sample.EntityId);
            // Every NPC sample uses the one serverTick argument rather than a tick of its own. A
            // stored snapshot from a later tick is kept: stored tick 120 with serverTick 118 skips
            // the sample, while 120 or more replaces it, so an equal tick also overwrites.
            if (latestIndex < 0 || serverTick < latestNpcs[latestIndex].ServerTick)
            {
                continue;
            }

            var snapshot = latestNpcs[latestIndex];
            // Only the tick, position, velocity and facing come from the sample; health, maximum
            // health, speed multiplier, archetype, interaction kind and flags are carried over
            // from the stored snapshot.
            latestNpcs[latestIndex] = new NpcSnapshot(
                serverTick,
                snapshot.EntityId,
                sample.PositionXMillimetres,
                sample.PositionYMillimetres,
                sample.PositionZMillimetres,
                sample.VelocityXMillimetresPerTick,
                sample.VelocityYMillimetresPerTick,
                sample.VelocityZMillimetresPerTick,
                sample.FacingYaw,
                snapshot.Health,
                snapshot.MaximumHealth,
                snapshot.MoveSpeedMultiplierPermille,
                snapshot.Archetype,
                snapshot.InteractionKind,
                snapshot.Flags);
            updatedNpcs++;
        }

        return new RemoteKinematicPublication(updatedPlayers, updatedNpcs);
    }

    /// <summary>
    /// Binary search over the first count entries by ConnectionId. With count 0, high starts at -1,
    /// the loop never runs and -1 comes back, which the caller treats as not found.
    /// </summary>
    private static int FindPlayer(
        PlayerSnapshot[] snapshots,
        int count,
        ulong connectionId)
    {
        int low = 0;
        int high = count - 1;
        while (low <= high)
        {
            // Taking half the distance from low, rather than halving low + high, keeps the
            // midpoint from overflowing int for large indices.
            int middle = low + ((high - low) >> 1);
            var current = snapshots[middle].ConnectionId;
            if (current == connectionId)
            {
                return middle;
            }

            if (current < connectionId)
            {
                low = middle + 1;
            }
            else
            {
                high = middle - 1;
            }
        }

        return -1;
    }

    /// <summary>
    /// Same binary search as FindPlayer, keyed on NpcSnapshot.EntityId; the array must be sorted
    /// ascending by that id within count.
    /// </summary>
    private static int FindNpc(
        NpcSnapshot[] snapshots,
        int count,
        ulong entityId)
    {
        int low = 0;
        int high = count - 1;
        while (low <= high)
        {
            int middle = low + ((high - low) >> 1);
            var current = snapshots[middle].EntityId;
            if (current == entityId)
            {
                return middle;
            }

            if (current < entityId)
            {
                low = middle + 1;
            }
            else
            {
                high = middle - 1;
            }
        }

        return -1;
    }
}

/// <summary>
/// Places remote entity presentation an adaptive interpolation delay behind
/// the newest authoritative tick seen by this client. Delay rises quickly
/// from measured snapshot jitter, falls slowly, and the playback clock avoids
/// backwards time or visible teleports.
/// </summary>
public sealed class RemotePlaybackClock
{
    /// <summary>
    /// Delay bounds in server ticks; at 60 ticks per second, 10 ticks is about 167 ms and 18 ticks
    /// is 300 ms behind the reference tick.
    /// </summary>
    public const double MinimumDelayTicks = 10;
    public const double MaximumDelayTicks = 18;
    /// <summary>
    /// Weight of each new arrival error in the exponential moving average of jitter; about ten
    /// snapshots are needed before a step change in jitter is mostly reflected.
    /// </summary>
    private const double JitterSmoothing = 0.1;
    /// <summary>
    /// Delay falls by half a tick per second of Advance time, so dropping from 18 back to 10 ticks
    /// takes 16 seconds.
    /// </summary>
    private const double DelayDecreasePerSecond = 0.5;
    /// <summary>
    /// When the playback tick is more than this many ticks from its target, Advance jumps to the
    /// target instead of speeding up or slowing down.
    /// </summary>
    private const double MaximumClockErrorBeforeSnapTicks = 18;
    private const double TicksPerSecond = 60;
    private const double SecondsPerTick = 1.0 / TicksPerSecond;

    /// <summary>
    /// Tick and local arrival time of the last observed snapshot; ObserveSnapshot compares the next
    /// arrival against them.
    /// </summary>
    private ulong _lastSnapshotTick;
    private double _lastArrivalSeconds;
    private double _jitterSeconds;
    private double _playbackTick;
    /// <summary>
    /// Local time elapsed since the last ObserveSnapshot, which lets Advance move the reference
    /// tick forward at 60 ticks per second between snapshots.
    /// </summary>
    private double _secondsSinceObservation;
    private bool _hasObservation;
    private bool _hasPlaybackTick;

    public double TargetDelayTicks { get; private set; } = MinimumDelayTicks;
    public double JitterMilliseconds => _jitterSeconds * 1000.0;
    public double PlaybackTick => _playbackTick;

    /// <summary>
    /// Returns the clock to its state before any snapshot; the next Advance then sets the playback
    /// tick directly to its target instead of easing toward it.
    /// </summary>
    public void Reset()
    {
        _lastSnapshotTick = 0;
        _lastArrivalSeconds = 0;
        _jitterSeconds = 0;
        _playbackTick = 0;
        _secondsSinceObservation = 0;
        _hasObservation = false;
        _hasPlaybackTick = false;
        TargetDelayTicks = MinimumDelayTicks;
    }

    /// <summary>
    /// Feeds one snapshot's tick and local arrival time into the jitter estimate. Jitter is only
    /// updated when a previous observation exists, the tick is strictly newer and the arrival time
    /// has not gone backwards.
    /// </summary>
    public void ObserveSnapshot(ulong serverTick, double arrivalSeconds)
    {
        if (_hasObservation
            && serverTick > _lastSnapshotTick
            && arrivalSeconds >= _lastArrivalSeconds)
        {
            // Example: ticks 100 then 102 arriving at 1.000 s and 1.050 s give an expected gap of
            // 2/60 ≈ 0.0333 s and an arrival error of about 0.0167 s; starting from zero jitter,
            // the average becomes about 0.00167 s.
            double expectedSeconds =
                (serverTick - _lastSnapshotTick)
                * SecondsPerTick;
            double arrivalError = Math.Abs(
                arrivalSeconds - _lastArrivalSeconds - expectedSeconds);
            _jitterSeconds += (arrivalError - _jitterSeconds) * JitterSmoothing;

            double measuredDelayTicks =
                _jitterSeconds / SecondsPerTick;
            // Jitter is converted to ticks and weighted by 2.5. In the example, 0.00167 s is 0.1
            // ticks, giving 10.25 ticks. The 18-tick ceiling is reached once jitter averages about
            // 53 ms, i.e. 3.2 ticks.
            double targetDelay = Math.Clamp(
                MinimumDelayTicks + measuredDelayTicks * 2.5,
                MinimumDelayTicks,
                MaximumDelayTicks);
            // Here the delay can only go up; lowering it happens gradually in Advance, so brief
            // calm spells do not undo a recent increase.
            if (targetDelay > TargetDelayTicks)
            {
                TargetDelayTicks = targetDelay;
            }
        }

        // The reference tick and arrival time are replaced on every call, including calls that
        // skipped the jitter update above.
        _lastSnapshotTick = serverTick;
        _lastArrivalSeconds = arrivalSeconds;
        _secondsSinceObservation = 0;
        _hasObservation = true;
    }

    /// <summary>
    /// Moves playback forward by one frame and returns the tick to render at. ObserveSnapshot
    /// supplies the reference; estimatedServerTick is used only before the first observation.
    /// </summary>
    public double Advance(double estimatedServerTick, double deltaSeconds)
    {
        // A negative frame time is treated as zero, so it neither winds back the time since the
        // last snapshot nor reduces the playback tick through the rate path.
        double clampedDelta = Math.Max(0.0, deltaSeconds);
        _secondsSinceObservation += clampedDelta;

        // Example: last snapshot tick 500 and 0.05 s since it arrived give a source tick of 503;
        // with a 10-tick delay the target is 493. The result is floored at zero so early ticks
        // never go negative.
        double sourceTick = _hasObservation
            ? _lastSnapshotTick
                + _secondsSinceObservation * TicksPerSecond
            : estimatedServerTick;
        double targetPlaybackTick = Math.Max(
            0.0,
            sourceTick - TargetDelayTicks);

        // On the first call there is no previous playback tick to ease from, so the target is
        // taken as-is.
        if (!_hasPlaybackTick)
        {
            _playbackTick = targetPlaybackTick;
            _hasPlaybackTick = true;
            return _playbackTick;
        }

        double error = targetPlaybackTick - _playbackTick;
        // Beyond 18 ticks of error the playback tick snaps, which can move it backwards; smaller
        // errors are closed by changing the playback rate instead.
        if (Math.Abs(error) > MaximumClockErrorBeforeSnapTicks)
        {
            _playbackTick = targetPlaybackTick;
        }
        else
        {
            // Rate grows by 8 percent per tick of error, clamped to between 0.9 and 1.1. An error
            // of +1 tick plays at 1.08 times speed; +1.25 ticks or more reaches 1.1.
            double rate = Math.Clamp(1.0 + error * 0.08, 0.9, 1.1);
            _playbackTick += clampedDelta
                * TicksPerSecond
                * rate;
        }

        // The delay decays only while it is above the minimum, and never below it.
        if (TargetDelayTicks > MinimumDelayTicks)
        {
            TargetDelayTicks = Math.Max(
                MinimumDelayTicks,
                TargetDelayTicks - DelayDecreasePerSecond * clampedDelta);
        }

        return _playbackTick;
    }
}

/// <summary>
/// Publishes only whether authoritative playback was represented by the
/// exact held snapshot, between two snapshots, or a finite extrapolation.
/// It deliberately does not expose the interpolation fraction or remote
/// entity identities.
/// </summary>
public sealed class RemotePresentationTelemetry
{
    public ulong HeldBeforeOldestSamples { get; private set; }
    public ulong InterpolatedSamples { get; private set; }
    public ulong ExtrapolatedSamples { get; private set; }
    public ulong FrozenSamples { get; private set; }
    public ulong UnavailableSamples { get; private set; }

    /// <summary>
    /// Each call adds one to exactly one counter. Any mode other than the four named cases,
    /// including Unavailable, falls into UnavailableSamples.
    /// </summary>
    public void Observe(RemoteSampleMode mode)
    {
        switch (mode)
        {
            case RemoteSampleMode.HeldBeforeOldest:
                HeldBeforeOldestSamples++;
                break;
            case RemoteSampleMode.Interpolated:
                InterpolatedSamples++;
                break;
            case RemoteSampleMode.Extrapolated:
                ExtrapolatedSamples++;
                break;
            case RemoteSampleMode.FrozenAtExtrapolationLimit:
                FrozenSamples++;
                break;
            default:
                UnavailableSamples++;
                break;
        }
    }

    public void Reset()
    {
        HeldBeforeOldestSamples = 0;
        InterpolatedSamples = 0;
        ExtrapolatedSamples = 0;
        FrozenSamples = 0;
        UnavailableSamples = 0;
    }
}

/// <summary>
/// Records the actual age of published remote movement when a frame samples
/// presentation. The value is derived from the clock supplied by the caller;
/// callers must not overwrite the snapshot's authoritative ServerTick.
/// </summary>
public sealed class RemoteSnapshotAgeMetrics
{
    /// <summary>
    /// Ages 0 through 254 each have their own bucket; every age of 255 or more shares the last
    /// bucket, while the exact largest age is kept separately.
    /// </summary>
    public const int MaximumTrackedAgeTicks = 255;
    /// <summary>
    /// Ages above 10 ticks count as interpolation coverage misses, and ages above 16 ticks also
    /// count as freeze risk.
    /// </summary>
    public const int InterpolationDelayTicks = 10;
    public const int FreezeRiskAgeTicks = 16;
    /// <summary>
    /// Per-frame histogram. Counts stop at ushort.MaxValue per bucket instead of wrapping around.
    /// </summary>
    private readonly ushort[] _latestBuckets = new ushort[MaximumTrackedAgeTicks + 1];
    private ulong _currentFrameTick;
    private int _currentSampleCount;
    private uint _currentMaximumAgeTicks;

    public int LatestSampleCount { get; private set; }
    public ushort LatestP50AgeTicks { get; private set; }
    public ushort LatestP95AgeTicks { get; private set; }
    public ushort LatestP99AgeTicks { get; private set; }
    public uint LatestMaximumAgeTicks { get; private set; }
    public ulong TotalSamples { get; private set; }
    public ulong InterpolationCoverageMissSamples { get; private set; }
    public ulong FreezeRiskSamples { get; private set; }
    public ulong FutureDatedSamples { get; private set; }

    /// <summary>
    /// Must be called before the frame's Observe calls. It clears only per-frame state; the
    /// cumulative totals keep growing until Reset.
    /// </summary>
    public void BeginFrame(ulong frameTick)
    {
        Array.Clear(_latestBuckets, 0, _latestBuckets.Length);
        _currentFrameTick = frameTick;
        _currentSampleCount = 0;
        _currentMaximumAgeTicks = 0;
    }

    /// <summary>
    /// Records one replicated entity freshness value. Ages above the histogram
    /// limit retain an exact maximum without allocating per frame or per age.
    /// </summary>
    public uint Observe(ulong entityTick)
    {
        uint ageTicks;
        // An entity tick newer than the frame tick is counted as future-dated and recorded with
        // age 0.
        if (entityTick > _currentFrameTick)
        {
            // Detect clock/snapshot mismatches without hiding a severe future
            // timestamp in the low-latency freeze-risk bucket.
            FutureDatedSamples++;
            ageTicks = 0;
        }
        else
        {
            ulong exactAge = _currentFrameTick - entityTick;
            // Ages larger than uint.MaxValue are clamped so the returned age and the exact maximum
            // stay within uint.
            ageTicks = exactAge > uint.MaxValue ? uint.MaxValue : (uint)exactAge;
        }

        int bucket = (int)Math.Min(ageTicks, MaximumTrackedAgeTicks);
        if (_latestBuckets[bucket] < ushort.MaxValue)
        {
            _latestBuckets[bucket]++;
        }

        _currentSampleCount++;
        _currentMaximumAgeTicks = Math.Max(_currentMaximumAgeTicks, ageTicks);
        TotalSamples++;
        // Example: frame tick 1000 and entity tick 988 give age 12, which counts as a coverage
        // miss (above 10) but not as freeze risk (16 or below).
        if (ageTicks > InterpolationDelayTicks)
        {
            InterpolationCoverageMissSamples++;
        }

        if (ageTicks > FreezeRiskAgeTicks)
        {
            FreezeRiskSamples++;
        }

        return ageTicks;
    }

    /// <summary>
    /// Publishes the frame's values into the Latest properties; until this is called they still
    /// show the previous completed frame. A frame with no samples reports zero percentiles.
    /// </summary>
    public void CompleteFrame()
    {
        LatestSampleCount = _currentSampleCount;
        LatestMaximumAgeTicks = _currentMaximumAgeTicks;
        if (_currentSampleCount == 0)
        {
            LatestP50AgeTicks = 0;
            LatestP95AgeTicks = 0;
            LatestP99AgeTicks = 0;
            return;
        }

        LatestP50AgeTicks = FindPercentile(50);
        LatestP95AgeTicks = FindPercentile(95);
        LatestP99AgeTicks = FindPercentile(99);
    }

    public void Reset()
    {
        Array.Clear(_latestBuckets, 0, _latestBuckets.Length);
        _currentFrameTick = 0;
        _currentSampleCount = 0;
        _currentMaximumAgeTicks = 0;
        LatestSampleCount = 0;
        LatestP50AgeTicks = 0;
        LatestP95AgeTicks = 0;
        LatestP99AgeTicks = 0;
        LatestMaximumAgeTicks = 0;
        TotalSamples = 0;
        InterpolationCoverageMissSamples = 0;
        FreezeRiskSamples = 0;
        FutureDatedSamples = 0;
    }

    /// <summary>
    /// Returns the lowest age bucket whose cumulative count reaches the required rank, i.e. the
    /// smallest age covering that percentage of this frame's samples.
    /// </summary>
    private ushort FindPercentile(int percentile)
    {
        // The required rank is ceil(count × percentile / 100). For 7 samples at the 50th
        // percentile this is (350 + 99) / 100 = 4, so the 4th-youngest age is reported.
        int requiredRank = (_currentSampleCount * percentile + 99) / 100;
        int runningTotal = 0;
        for (int bucket = 0; bucket < _latestBuckets.Length; bucket++)
        {
            runningTotal += _latestBuckets[bucket];
            if (runningTotal >= requiredRank)
            {
                return (ushort)bucket;
            }
        }

        // The current-frame sample count made this unreachable; retain a
        // finite safe result if a future caller breaks the invariant.
        return MaximumTrackedAgeTicks;
    }
}

/// <summary>
/// Interpolated remote-player transform: world-space position (millimetres)
/// and facing yaw (65536 units per revolution).
/// </summary>
public readonly struct InterpolatedPlayerTransform
{
    public InterpolatedPlayerTransform(
        double positionXMillimetres,
        double positionYMillimetres,
        double positionZMillimetres,
        double facingYaw)
    {
        PositionXMillimetres = positionXMillimetres;
        PositionYMillimetres = positionYMillimetres;
        PositionZMillimetres = positionZMillimetres;
        FacingYaw = facingYaw;
    }

    public double PositionXMillimetres { get; }
    public double PositionYMillimetres { get; }
    public double PositionZMillimetres { get; }
    public double FacingYaw { get; }
}

/// <summary>
/// Per-entity circular window of the most recent authoritative snapshots,
/// at most thirty-two entries per remote player. A sample between two
/// snapshots returns the interpolated transform; a sample after the latest
/// snapshot extrapolates from that snapshot's velocity for at most six
/// ticks; a sample before the window returns the oldest known snapshot.
/// Bounded by design: the fixed-capacity buffer never allocates.
/// </summary>
public sealed class RemoteSnapshotBuffer
{
    /// <summary>
    /// Ring buffer of snapshots for one player. _start is the physical slot of the oldest entry and
    /// _count is how many logical entries follow it.
    /// </summary>
    public const int Capacity = 32;
    public const double MaximumExtrapolationTicks = 6;
    /// <summary>
    /// Threshold used on each axis and on straight-line distance; a jump beyond it between
    /// consecutive snapshots counts as a teleport.
    /// </summary>
    public const long TeleportDistanceMillimetres = 8_000;

    private readonly PlayerSnapshot[] _snapshots = new PlayerSnapshot[Capacity];
    private int _start;
    private int _count;
    /// <summary>
    /// Number of stored snapshots whose movement base handle is nonzero. Every insert, same-tick
    /// replace, eviction and Clear adjusts it, so it always matches the stored entries.
    /// </summary>
    private int _movementBaseSnapshotCount;

    public int Count => _count;

    public bool HasMovementBaseSnapshots => _movementBaseSnapshotCount != 0;
    internal int MovementBaseSnapshotCount => _movementBaseSnapshotCount;

    /// <summary>
    /// Only the indices are reset; the old array contents remain, but they become unreachable
    /// because Get only reads below _count.
    /// </summary>
    public void Clear()
    {
        _start = 0;
        _count = 0;
        _movementBaseSnapshotCount = 0;
    }

    /// <summary>
    /// Keeps ticks strictly increasing across the buffer. An older tick is dropped, an equal tick
    /// replaces the newest entry, and a teleport empties the buffer before the new snapshot is
    /// stored.
    /// </summary>
    public void Push(in PlayerSnapshot snapshot)
    {
        if (_count > 0)
        {
            var latest = Get(_count - 1);
            if (snapshot.ServerTick < latest.ServerTick)
            {
                return;
            }

            if (snapshot.ServerTick == latest.ServerTick)
            {
                // Same-tick replacement: the movement-base count loses the old entry's
                // contribution before gaining the new one, so it stays exact.
                int physical = PhysicalIndex(_count - 1);
                if (HasMovementBase(in _snapshots[physical]))
                {
                    _movementBaseSnapshotCount--;
                }

                _snapshots[physical] = snapshot;
                if (HasMovementBase(in snapshot))
                {
                    _movementBaseSnapshotCount++;
                }

                return;
            }

            if (IsTeleport(in latest, in snapshot))
            {
                // A teleport supersedes the old timeline rather than creating
                // an impossible interpolation through the space between them.
                Clear();
            }
        }

        int logicalIndex;
        // While the buffer has room, the new entry goes at the logical end and the count grows.
        if (_count < Capacity)
        {
            logicalIndex = PhysicalIndex(_count);
            _count++;
        }
        else
        {
            // When full, the oldest entry is evicted. Example: with _start 0 and 32 entries,
            // _start becomes 1 and PhysicalIndex(31) is (1 + 31) % 32 = 0, the slot that was just
            // freed.
            if (HasMovementBase(in _snapshots[_start]))
            {
                _movementBaseSnapshotCount--;
            }

            _start = (_start + 1) % Capacity;
            logicalIndex = PhysicalIndex(_count - 1);
        }

        _snapshots[logicalIndex] = snapshot;
        if (HasMovementBase(in snapshot))
        {
            _movementBaseSnapshotCount++;
        }
    }

    /// <summary>
    /// Convenience overload that discards the sample mode and applies no movement-base correction.
    /// </summary>
    public bool TrySample(double renderServerTick, out InterpolatedPlayerTransform transform)
    {
        return TrySample(renderServerTick, out transform, out _);
    }

    /// <summary>
    /// Returns false only when the buffer is empty. Otherwise the render tick selects one of three
    /// cases: hold the oldest snapshot, interpolate between the pair around the tick, or
    /// extrapolate past the newest snapshot.
    /// </summary>
    public bool TrySample(
        double renderServerTick,
        out InterpolatedPlayerTransform transform,
        out RemoteSampleMode sampleMode)
    {
        transform = default;
        sampleMode = RemoteSampleMode.Unavailable;
        if (_count == 0)
        {
            return false;
        }

        var oldest = Get(0);
        // A render tick at or before the oldest stored tick holds the oldest snapshot exactly,
        // with no backward extrapolation.
        if (renderServerTick <= oldest.ServerTick)
        {
            transform = FromSnapshot(in oldest);
            sampleMode = RemoteSampleMode.HeldBeforeOldest;
            return true;
        }

        // With one snapshot there is no pair for a yaw rate, so only velocity moves the position
        // and the facing stays unchanged.
        if (_count == 1)
        {
            transform = Extrapolate(in oldest, renderServerTick);
            sampleMode = GetExtrapolationMode(renderServerTick, oldest.ServerTick);
            return true;
        }

        // Linear scan for the first snapshot at or after the render tick; with at most 32 entries
        // this stays small.
        for (int logicalIndex = 1; logicalIndex < _count; logicalIndex++)
        {
            var newer = Get(logicalIndex);
            if (renderServerTick <= newer.ServerTick)
            {
                var older = Get(logicalIndex - 1);
                double tickDelta = newer.ServerTick - older.ServerTick;
                // Push keeps adjacent ticks strictly increasing, so tickDelta is positive here.
                // Example: older tick 100, newer 104 and render 101.5 give alpha (101.5 − 100) / 4
                // = 0.375.
                double alpha = tickDelta <= 0
                    ? 1
                    : Math.Clamp(
                        (renderServerTick - older.ServerTick) / tickDelta,
                        0,
                        1);
                transform = Interpolate(in older, in newer, alpha);
                sampleMode = RemoteSampleMode.Interpolated;
                return true;
            }
        }

        // The render tick is past the newest snapshot, so the last two entries are used, the older
        // one supplying the yaw turn rate.
        var latest = Get(_count - 1);
        var previous = Get(_count - 2);
        transform = Extrapolate(in previous, in latest, renderServerTick);
        sampleMode = GetExtrapolationMode(renderServerTick, latest.ServerTick);
        return true;
    }

    /// <summary>
    /// Same case selection as the overload above, but vertical position is kept relative to a
    /// supporting platform sampled at movementBasePresentationTick rather than at the snapshot's
    /// own tick.
    /// </summary>
    public bool TrySample(
        double renderServerTick,
        double movementBasePresentationTick,
        out InterpolatedPlayerTransform transform,
        out RemoteSampleMode sampleMode)
    {
        transform = default;
        sampleMode = RemoteSampleMode.Unavailable;
        if (_count == 0)
        {
            return false;
        }

        var oldest = Get(0);
        if (renderServerTick <= oldest.ServerTick)
        {
            transform = FromSnapshotOnMovementBase(
                in oldest,
                movementBasePresentationTick);
            sampleMode = RemoteSampleMode.HeldBeforeOldest;
            return true;
        }

        if (_count == 1)
        {
            transform = ExtrapolateOnMovementBase(
                in oldest,
                renderServerTick,
                movementBasePresentationTick);
            sampleMode = GetExtrapolationMode(renderServerTick, oldest.ServerTick);
            return true;
        }

        for (int logicalIndex = 1; logicalIndex < _count; logicalIndex++)
        {
            var newer = Get(logicalIndex);
            if (renderServerTick <= newer.ServerTick)
            {
                var older = Get(logicalIndex - 1);
                double tickDelta = newer.ServerTick - older.ServerTick;
                double alpha = tickDelta <= 0
                    ? 1
                    : Math.Clamp(
                        (renderServerTick - older.ServerTick) / tickDelta,
                        0,
                        1);
                transform = InterpolateOnMovementBase(
                    in older,
                    in newer,
                    alpha,
                    movementBasePresentationTick);
                sampleMode = RemoteSampleMode.Interpolated;
                return true;
            }
        }

        var latest = Get(_count - 1);
        var previous = Get(_count - 2);
        transform = ExtrapolateOnMovementBase(
            in previous,
            in latest,
            renderServerTick,
            movementBasePresentationTick);
        sampleMode = GetExtrapolationMode(renderServerTick, latest.ServerTick);
        return true;
    }

    /// <summary>
    /// Example: newest tick 200 and render tick 203 give Extrapolated. A render tick of 209 is 9
    /// ticks ahead, which gives FrozenAtExtrapolationLimit, and the extrapolation helpers stop the
    /// position at 6 ticks ahead.
    /// </summary>
    private static RemoteSampleMode GetExtrapolationMode(
        double renderServerTick,
        ulong latestServerTick)
    {
        return renderServerTick - latestServerTick <= MaximumExtrapolationTicks
            ? RemoteSampleMode.Extrapolated
            : RemoteSampleMode.FrozenAtExtrapolationLimit;
    }

    private static InterpolatedPlayerTransform Extrapolate(
        in PlayerSnapshot latest,
        double renderServerTick)
    {
        // Clamping caps how far velocity can carry the entity; a gap above 6 ticks leaves it
        // frozen at the 6-tick position.
        double ticksAhead = Math.Clamp(
            renderServerTick - latest.ServerTick,
            0,
            MaximumExtrapolationTicks);
        return new InterpolatedPlayerTransform(
            latest.PositionXMillimetres + latest.VelocityXMillimetresPerTick * ticksAhead,
            latest.PositionYMillimetres + latest.VelocityYMillimetresPerTick * ticksAhead,
            latest.PositionZMillimetres + latest.VelocityZMillimetresPerTick * ticksAhead,
            latest.FacingYaw);
    }

    private static InterpolatedPlayerTransform ExtrapolateOnMovementBase(
        in PlayerSnapshot latest,
        double renderServerTick,
        double movementBasePresentationTick)
    {
        double ticksAhead = Math.Clamp(
            renderServerTick - latest.ServerTick,
            0,
            MaximumExtrapolationTicks);
        double extrapolatedY = latest.PositionYMillimetres
            + latest.VelocityYMillimetresPerTick * ticksAhead;
        // If the platform top is available at both the snapshot tick and the presentation tick, Y
        // is the authoritative height above the platform plus the platform's presentation top,
        // replacing the velocity-based Y.
        if (TryGetMovementBaseTop(
                in latest,
                latest.ServerTick,
                out double latestTop)
            && CombatLabArena.TryGetMovementBaseTopMillimetres(
                MovementBaseState.GetHandle(latest.MovementFlags),
                movementBasePresentationTick,
                out double presentationTop))
        {
            // The remote player is a dependent riding its supporting
            // platform. Preserve the authoritative height above it.
            extrapolatedY = latest.PositionYMillimetres - latestTop
                + presentationTop;
        }

        return new InterpolatedPlayerTransform(
            latest.PositionXMillimetres + latest.VelocityXMillimetresPerTick * ticksAhead,
            extrapolatedY,
            latest.PositionZMillimetres + latest.VelocityZMillimetresPerTick * ticksAhead,
            latest.FacingYaw);
    }

    private static InterpolatedPlayerTransform Extrapolate(
        in PlayerSnapshot previous,
        in PlayerSnapshot latest,
        double renderServerTick)
    {
        double ticksAhead = Math.Clamp(
            renderServerTick - latest.ServerTick,
            0,
            MaximumExtrapolationTicks);
        double tickDelta = latest.ServerTick - previous.ServerTick;
        // The unchecked cast to short gives the shortest signed turn on the 65536-unit circle. For
        // integral yaws, 65000 followed by 500 differs by −64500, which wraps to +1036.
        short yawDelta = unchecked((short)(latest.FacingYaw - previous.FacingYaw));
        double facingYaw = tickDelta <= 0
            ? latest.FacingYaw
            : WrapYaw(latest.FacingYaw + yawDelta / tickDelta * ticksAhead);

        return new InterpolatedPlayerTransform(
            latest.PositionXMillimetres + latest.VelocityXMillimetresPerTick * ticksAhead,
            latest.PositionYMillimetres + latest.VelocityYMillimetresPerTick * ticksAhead,
            latest.PositionZMillimetres + latest.VelocityZMillimetresPerTick * ticksAhead,
            facingYaw);
    }

    private static InterpolatedPlayerTransform ExtrapolateOnMovementBase(
        in PlayerSnapshot previous,
        in PlayerSnapshot latest,
        double renderServerTick,
        double movementBasePresentationTick)
    {
        double ticksAhead = Math.Clamp(
            renderServerTick - latest.ServerTick,
            0,
            MaximumExtrapolationTicks);
        double tickDelta = latest.ServerTick - previous.ServerTick;
        short yawDelta = unchecked((short)(latest.FacingYaw - previous.FacingYaw));
        double facingYaw = tickDelta <= 0
            ? latest.FacingYaw
            : WrapYaw(latest.FacingYaw + yawDelta / tickDelta * ticksAhead);
        double extrapolatedY = latest.PositionYMillimetres
            + latest.VelocityYMillimetresPerTick * ticksAhead;
        // The platform correction applies only if both snapshots report the same base handle, so a
        // rider who has just stepped onto or off a base keeps velocity-based Y.
        byte previousBase = MovementBaseState.GetHandle(previous.MovementFlags);
        byte latestBase = MovementBaseState.GetHandle(latest.MovementFlags);
        if (previousBase == latestBase
            && TryGetMovementBaseTop(
                in latest,
                latest.ServerTick,
                out double latestTop)
            && CombatLabArena.TryGetMovementBaseTopMillimetres(
                latestBase,
                movementBasePresentationTick,
                out double presentationTop))
        {
            extrapolatedY = latest.PositionYMillimetres - latestTop
                + presentationTop;
        }

        return new InterpolatedPlayerTransform(
            latest.PositionXMillimetres + latest.VelocityXMillimetresPerTick * ticksAhead,
            extrapolatedY,
            latest.PositionZMillimetres + latest.VelocityZMillimetresPerTick * ticksAhead,
            facingYaw);
    }

    /// <summary>
    /// Converts a logical position (0 is oldest) to an array slot by offsetting from _start modulo
    /// Capacity.
    /// </summary>
    private PlayerSnapshot Get(int logicalIndex)
    {
        return _snapshots[PhysicalIndex(logicalIndex)];
    }

    private int PhysicalIndex(int logicalIndex)
    {
        return (_start + logicalIndex) % Capacity;
    }

    /// <summary>
    /// A change in the portal traversal serial always counts as a teleport, whatever the distance.
    /// </summary>
    private static bool IsTeleport(in PlayerSnapshot older, in PlayerSnapshot newer)
    {
        if (older.PortalTraversalSerial != newer.PortalTraversalSerial)
        {
            return true;
        }

        long deltaX = (long)newer.PositionXMillimetres - older.PositionXMillimetres;
        long deltaY = (long)newer.PositionYMillimetres - older.PositionYMillimetres;
        long deltaZ = (long)newer.PositionZMillimetres - older.PositionZMillimetres;
        // The per-axis test runs first, so the squares below only ever see components of at most
        // 8000 mm; their sum is at most 192,000,000 and cannot overflow long.
        if (Math.Abs(deltaX) > TeleportDistanceMillimetres
            || Math.Abs(deltaY) > TeleportDistanceMillimetres
            || Math.Abs(deltaZ) > TeleportDistanceMillimetres)
        {
            return true;
        }

        // Example: deltas of 6000, 6000 and 0 mm pass every axis test, but their squared length
        // 72,000,000 exceeds 64,000,000, so the move counts as a teleport.
        long teleportDistanceSquared =
            TeleportDistanceMillimetres * TeleportDistanceMillimetres;
        long squaredDistance =
            deltaX * deltaX + deltaY * deltaY + deltaZ * deltaZ;
        return squaredDistance > teleportDistanceSquared;
    }

    private static InterpolatedPlayerTransform FromSnapshot(in PlayerSnapshot snapshot)
    {
        return new InterpolatedPlayerTransform(
            snapshot.PositionXMillimetres,
            snapshot.PositionYMillimetres,
            snapshot.PositionZMillimetres,
            snapshot.FacingYaw);
    }

    /// <summary>
    /// Held snapshot: X, Z and yaw are unchanged, and only Y is moved to follow the platform at the
    /// presentation tick.
    /// </summary>
    private static InterpolatedPlayerTransform FromSnapshotOnMovementBase(
        in PlayerSnapshot snapshot,
        double movementBasePresentationTick)
    {
        double adjustedY = AdjustToMovementBasePresentation(
            in snapshot,
            movementBasePresentationTick);
        return new InterpolatedPlayerTransform(
            snapshot.PositionXMillimetres,
            adjustedY,
            snapshot.PositionZMillimetres,
            snapshot.FacingYaw);
    }

    /// <summary>
    /// Each axis is blended by RemoteKinematicInterpolation using both positions, both velocities
    /// and the tick gap; yaw moves along the shortest arc by alpha.
    /// </summary>
    private static InterpolatedPlayerTransform Interpolate(
        in PlayerSnapshot older,
        in PlayerSnapshot newer,
        double alpha)
    {
        double tickDelta = newer.ServerTick - older.ServerTick;
        short yawDelta = unchecked((short)(newer.FacingYaw - older.FacingYaw));
        double facingYaw = WrapYaw(older.FacingYaw + yawDelta * alpha);

        return new InterpolatedPlayerTransform(
            RemoteKinematicInterpolation.InterpolatePosition(
                older.PositionXMillimetres,
                newer.PositionXMillimetres,
                older.VelocityXMillimetresPerTick,
                newer.VelocityXMillimetresPerTick,
                tickDelta,
                alpha),
            RemoteKinematicInterpolation.InterpolatePosition(
                older.PositionYMillimetres,
                newer.PositionYMillimetres,
                older.VelocityYMillimetresPerTick,
                newer.VelocityYMillimetresPerTick,
                tickDelta,
                alpha),
            RemoteKinematicInterpolation.InterpolatePosition(
                older.PositionZMillimetres,
                newer.PositionZMillimetres,
                older.VelocityZMillimetresPerTick,
                newer.VelocityZMillimetresPerTick,
                tickDelta,
                alpha),
            facingYaw);
    }

    private static InterpolatedPlayerTransform InterpolateOnMovementBase(
        in PlayerSnapshot older,
        in PlayerSnapshot newer,
        double alpha,
        double movementBasePresentationTick)
    {
        double tickDelta = newer.ServerTick - older.ServerTick;
        short yawDelta = unchecked((short)(newer.FacingYaw - older.FacingYaw));
        double facingYaw = WrapYaw(older.FacingYaw + yawDelta * alpha);

        // Never tween between two authored platform phases. Let the
        // dependent sample its riding platform's current presentation
        // solution, preserving the authoritative remaining vertical gap.
        double adjustedY;
        byte olderBase = MovementBaseState.GetHandle(older.MovementFlags);
        byte newerBase = MovementBaseState.GetHandle(newer.MovementFlags);
        // First case: both snapshots are on the same nonzero base and all three platform tops are
        // known. The height above the platform is interpolated and then placed on the platform's
        // presentation top.
        if (olderBase != 0
            && olderBase == newerBase
            && TryGetMovementBaseTop(in older, older.ServerTick, out double olderTop)
            && TryGetMovementBaseTop(in newer, newer.ServerTick, out double newerTop)
            && CombatLabArena.TryGetMovementBaseTopMillimetres(
                olderBase,
                movementBasePresentationTick,
                out double presentationTop))
        {
            double interpolatedGap =
                RemoteKinematicInterpolation.InterpolatePosition(
                    older.PositionYMillimetres - olderTop,
                    newer.PositionYMillimetres - newerTop,
                    older.VelocityYMillimetresPerTick,
                    newer.VelocityYMillimetresPerTick,
                    tickDelta,
                    alpha);
            adjustedY = interpolatedGap + presentationTop;
        }
        else if (olderBase != newerBase)
        {
            // Snapshots on different bases are not blended vertically: the older snapshot's
            // platform-adjusted Y is held until alpha reaches 1, i.e. until the render tick equals
            // the newer snapshot's tick.
            adjustedY = alpha < 1
                ? AdjustToMovementBasePresentation(
                    in older,
                    movementBasePresentationTick)
                : AdjustToMovementBasePresentation(
                    in newer,
                    movementBasePresentationTick);
        }
        else
        {
            // Remaining cases (both without a base, or a platform top that could not be found)
            // fall back to plain vertical interpolation.
            adjustedY = RemoteKinematicInterpolation.InterpolatePosition(
                older.PositionYMillimetres,
                newer.PositionYMillimetres,
                older.VelocityYMillimetresPerTick,
                newer.VelocityYMillimetresPerTick,
                tickDelta,
                alpha);
        }

        return new InterpolatedPlayerTransform(
            RemoteKinematicInterpolation.InterpolatePosition(
                older.PositionXMillimetres,
                newer.PositionXMillimetres,
                older.VelocityXMillimetresPerTick,
                newer.VelocityXMillimetresPerTick,
                tickDelta,
                alpha),
            adjustedY,
            RemoteKinematicInterpolation.InterpolatePosition(
                older.PositionZMillimetres,
                newer.PositionZMillimetres,
                older.VelocityZMillimetresPerTick,
                newer.VelocityZMillimetresPerTick,
                tickDelta,
                alpha),
            facingYaw);
    }

    /// <summary>
    /// Example: snapshot Y 5300 mm over a platform top of 5000 mm at its tick, with the top at 5400
    /// mm at the presentation tick, gives 5700 mm. If either lookup fails, the raw Y is returned
    /// unchanged.
    /// </summary>
    private static double AdjustToMovementBasePresentation(
        in PlayerSnapshot snapshot,
        double movementBasePresentationTick)
    {
        byte movementBaseHandle =
            MovementBaseState.GetHandle(snapshot.MovementFlags);
        if (!TryGetMovementBaseTop(
                in snapshot,
                snapshot.ServerTick,
                out double snapshotTop)
            || !CombatLabArena.TryGetMovementBaseTopMillimetres(
                movementBaseHandle,
                movementBasePresentationTick,
                out double presentationTop))
        {
            return snapshot.PositionYMillimetres;
        }

        return snapshot.PositionYMillimetres - snapshotTop
            + presentationTop;
    }

    /// <summary>
    /// A handle of 0 means the snapshot has no movement base; only nonzero handles count toward
    /// _movementBaseSnapshotCount.
    /// </summary>
    private static bool HasMovementBase(in PlayerSnapshot snapshot)
    {
        return MovementBaseState.GetHandle(snapshot.MovementFlags) != 0;
    }

    /// <summary>
    /// Looks up the top of the snapshot's own base at the given simulation tick; callers pass the
    /// snapshot's tick to recover its height above the platform.
    /// </summary>
    private static bool TryGetMovementBaseTop(
        in PlayerSnapshot snapshot,
        double simulationTick,
        out double topMillimetres)
    {
        return CombatLabArena.TryGetMovementBaseTopMillimetres(
            MovementBaseState.GetHandle(snapshot.MovementFlags),
            simulationTick,
            out topMillimetres);
    }

    /// <summary>
    /// The % operator keeps the sign of the dividend, so negative results are shifted up by one
    /// revolution. Example: −100 becomes 65436, and 65600 becomes 64.
    /// </summary>
    private static double WrapYaw(double yaw)
    {
        yaw %= 65536;
        return yaw < 0 ? yaw + 65536 : yaw;
    }
}

public static class ReplicatedViewLifetime
{
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsObservedInFrame(
        ulong lastObservedFrameRevision,
        ulong currentFrameRevision)
    {
        // A view counts as observed only if it was stamped with exactly the current frame
        // revision; any older revision means it was not seen this frame.
        return lastObservedFrameRevision == currentFrameRevision;
    }
}

/// <summary>
/// Measures worker wakeups without distorting the real cadence. Bucket 0
/// contains early wakeups and zero lateness, while bucket N is N ms late.
/// Fractional milliseconds are deliberately discarded; no sample is allocated
/// on the real-time worker or serializing/presentation path.
/// </summary>
internal sealed class ScheduleCadenceMetrics
{
    /// <summary>
    /// Buckets 0 to 31 each hold one whole millisecond of lateness, bucket 32 holds 32 ms and
    /// above, giving 33 buckets in total.
    /// </summary>
    internal const int LastExactLatenessBucketMilliseconds = 31;
    internal const int OverflowBucket = LastExactLatenessBucketMilliseconds + 1;
    internal const int BucketCount = OverflowBucket + 1;

    private readonly ulong[] _latenessBuckets = new ulong[BucketCount];
    private ulong _samples;
    private ulong _unpacedIterations;
    private ulong _invalidTimestampSamples;
    /// <summary>
    /// Length of the current run of consecutive unpaced iterations, and the longest run seen since
    /// Reset.
    /// </summary>
    private ulong _currentUnpacedBurst;
    private ulong _maximumUnpacedBurst;
    /// <summary>
    /// Largest lateness in raw Stopwatch timestamp steps; GetSummary converts it to milliseconds.
    /// </summary>
    private long _maximumLatenessTimestampSteps;

    /// <summary>
    /// Records pacing lateness for one worker iteration. The first valid
    /// iteration is recorded as on time because no deadline exists yet.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool ObserveIterationStart(
        long entryTimestamp,
        long scheduledDeadlineTimestamp)
    {
        // Negative timestamps are counted as invalid and otherwise ignored; they neither add a
        // sample nor break the current unpaced run.
        if (entryTimestamp < 0 || scheduledDeadlineTimestamp < 0)
        {
            IncrementSaturating(ref _invalidTimestampSamples);
            return false;
        }

        // The first valid call lands in bucket 0 and leaves the unpaced counters unchanged,
        // whatever its timestamps are.
        if (_samples == 0)
        {
            _latenessBuckets[0]++;
            _samples = 1;
            return true;
        }

        long latenessTimestampSteps = 0;
        // Entering at or after the deadline counts as unpaced, even exactly on time with zero
        // lateness, and extends the current run. Entering early resets the run to zero.
        if (entryTimestamp >= scheduledDeadlineTimestamp)
        {
            latenessTimestampSteps = entryTimestamp - scheduledDeadlineTimestamp;
            IncrementSaturating(ref _unpacedIterations);
            IncrementSaturating(ref _currentUnpacedBurst);
            _maximumUnpacedBurst = Math.Max(
                _maximumUnpacedBurst,
                _currentUnpacedBurst);
        }
        else
        {
            _currentUnpacedBurst = 0;
        }

        int milliseconds = GetBoundedMilliseconds(latenessTimestampSteps);
        int bucket = milliseconds <= LastExactLatenessBucketMilliseconds
            ? milliseconds
            : OverflowBucket;
        // Counters saturate at ulong.MaxValue instead of wrapping, so a very long-running worker
        // cannot make them drop back to small values.
        IncrementSaturating(ref _latenessBuckets[bucket]);
        IncrementSaturating(ref _samples);
        _maximumLatenessTimestampSteps = Math.Max(
            _maximumLatenessTimestampSteps,
            latenessTimestampSteps);
        return true;
    }

    public ScheduleCadenceSummary GetSummary()
    {
        // With no valid samples the distribution is default, and only the invalid-timestamp count
        // is reported.
        if (_samples == 0)
        {
            return new ScheduleCadenceSummary(
                default,
                _invalidTimestampSamples);
        }

        return new ScheduleCadenceSummary(
            new ScheduleCadenceDistribution(
                _samples,
                PercentileBucket(50),
                PercentileBucket(95),
                PercentileBucket(99),
                _latenessBuckets[OverflowBucket],
                _maximumLatenessTimestampSteps * 1000.0
                    / Stopwatch.Frequency,
                _unpacedIterations,
                _maximumUnpacedBurst),
            _invalidTimestampSamples);
    }

    public void Reset()
    {
        Array.Clear(_latenessBuckets, 0, _latenessBuckets.Length);
        _samples = 0;
        _unpacedIterations = 0;
        _invalidTimestampSamples = 0;
        _currentUnpacedBurst = 0;
        _maximumUnpacedBurst = 0;
        _maximumLatenessTimestampSteps = 0;
    }

    /// <summary>
    /// Converts lateness in timestamp steps to whole milliseconds, truncating fractions. Any
    /// lateness of one second or more goes straight to the overflow bucket.
    /// </summary>
    private static int GetBoundedMilliseconds(long timestampSteps)
    {
        long wholeSeconds = timestampSteps / Stopwatch.Frequency;
        if (wholeSeconds > 0)
        {
            return OverflowBucket;
        }

        long remainingTimestampSteps =
            timestampSteps % Stopwatch.Frequency;
        // With a frequency of 10,000,000, 250,000 steps gives 250,000 × 1000 / 10,000,000 = 25 ms,
        // which lands in bucket 25; 329,999 steps truncates to 32 and goes to overflow.
        long milliseconds = checked(
            wholeSeconds * 1000
            + remainingTimestampSteps * 1000 / Stopwatch.Frequency);
        return milliseconds <= LastExactLatenessBucketMilliseconds
            ? (int)milliseconds
            : OverflowBucket;
    }

    private int PercentileBucket(uint percentile)
    {
        // The required rank is ceil(samples × percentile / 100), computed in checked arithmetic,
        // so an overflowing product throws OverflowException instead of wrapping.
        ulong requiredRank = checked(_samples * percentile + 99) / 100;
        ulong cumulativeSamples = 0;
        for (int bucket = 0; bucket < BucketCount; bucket++)
        {
            cumulativeSamples += _latenessBuckets[bucket];
            if (cumulativeSamples >= requiredRank)
            {
                return bucket;
            }
        }

        // Reached only if the bucket counts sum to fewer samples than the required rank.
        throw new InvalidOperationException(
            "Schedule-cadence histogram sample count diverged.");
    }

    /// <summary>
    /// Adds one unless the value is already at ulong.MaxValue, where it stays.
    /// </summary>
    private static void IncrementSaturating(ref ulong value)
    {
        if (value < ulong.MaxValue)
        {
            value++;
        }
    }
}
