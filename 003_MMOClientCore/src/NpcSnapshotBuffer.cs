/*
 * Keeps up to 32 server snapshots of one NPC in tick order in a ring buffer, and turns a
 * fractional render tick into a position and yaw. Push drops older ticks, replaces same-tick
 * copies and clears the history on a large position jump. TrySample then does one of three things:
 * it holds the oldest snapshot, interpolates between the pair around the requested tick with a
 * velocity-aware cubic, or extrapolates past the newest snapshot along its velocity for at most
 * six ticks. Yaw is kept within a 65536-unit turn.
 */
using System;
using MMO.Shared.Protocol;

namespace MMO.ClientCore;

/// <summary>
/// Complete NPC transform selected for one render sample.
/// </summary>
public readonly struct InterpolatedNpcTransform
{
    public InterpolatedNpcTransform(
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
/// Authoritative snapshot history for one replicated NPC.
///
/// Snapshots are interpolated when the requested time lies inside their range.
/// Time before the oldest sample is held explicitly. Time after the newest is
/// extrapolated from server-published velocity for at most
/// <see cref="MaximumExtrapolationTicks" /> ticks.
/// </summary>
public sealed class NpcSnapshotBuffer
{
    public const int Capacity = 32;
    public const double MaximumExtrapolationTicks = 6.0;
    public const long TeleportDistanceMillimetres = 8000;

    /// <summary>
    /// _start is the physical index of the oldest snapshot and _count is how many follow it, so
    /// logical index i lives at (_start + i) % 32.
    /// </summary>
    private readonly NpcSnapshot[] _snapshots = new NpcSnapshot[Capacity];
    private int _start;
    private int _count;

    public int Count => _count;

    /// <summary>
    /// Only the indices reset; old entries stay in the array but can no longer be reached.
    /// </summary>
    public void Clear()
    {
        _start = 0;
        _count = 0;
    }

    public void Push(in NpcSnapshot snapshot)
    {
        if (_count > 0)
        {
            var newest = Get(_count - 1);
            // Ticks must rise strictly along the buffer, so a snapshot with an older tick is
            // dropped rather than inserted.
            if (snapshot.ServerTick < newest.ServerTick)
            {
                return;
            }
            if (snapshot.ServerTick == newest.ServerTick)
            {
                // Reliable resends are idempotent at an authoritative tick.
                _snapshots[PhysicalIndex(_count - 1)] = snapshot;
                return;
            }
            // After a jump the buffer is emptied, so the new snapshot is alone and nothing is
            // interpolated or extrapolated across the jump.
            if (IsTeleport(in newest, in snapshot))
            {
                Clear();
            }
        }

        int physicalIndex;
        if (_count < Capacity)
        {
            physicalIndex = PhysicalIndex(_count);
            _count++;
        }
        else
        {
            // When the buffer is full, the oldest slot is reused: with _start 0 and 32 entries,
            // _start becomes 1 and the new snapshot overwrites physical slot 0, which is now
            // logical index 31.
            _start = (_start + 1) % Capacity;
            physicalIndex = PhysicalIndex(_count - 1);
        }
        _snapshots[physicalIndex] = snapshot;
    }

    public bool TrySample(double renderServerTick, out InterpolatedNpcTransform transform)
    {
        return TrySample(renderServerTick, out transform, out _);
    }

    /// <summary>
    /// Selects an NPC transform for the requested render time.
    /// </summary>
    /// <remarks>
    /// Returns <see langword="false" /> until the first snapshot is retained.
    /// Accepted samples are mutually exclusive: held, interpolated, extrapolated,
    /// or frozen at the extrapolation limit.
    /// </remarks>
    public bool TrySample(
        double renderServerTick,
        out InterpolatedNpcTransform transform,
        out RemoteSampleMode sampleMode)
    {
        transform = default;
        sampleMode = RemoteSampleMode.Unavailable;
        if (_count == 0)
        {
            return false;
        }

        var oldest = Get(0);
        // Any time at or before the oldest tick returns the oldest snapshot unchanged, rather than
        // running it backwards.
        if (renderServerTick <= oldest.ServerTick)
        {
            transform = FromSnapshot(in oldest);
            sampleMode = RemoteSampleMode.HeldBeforeOldest;
            return true;
        }

        // Finds the first snapshot whose tick is at or after the render tick, so the pair brackets
        // it; for ticks 100 and 104 and a render tick of 101, alpha is 0.25.
        for (var index = 1; index < _count; index++)
        {
            var newer = Get(index);
            if (renderServerTick > newer.ServerTick)
            {
                continue;
            }
            var older = Get(index - 1);
            double selectedTickSpan = newer.ServerTick - older.ServerTick;
            // Push keeps ticks strictly rising, so the span is positive; the zero guard falls back
            // to the newer snapshot.
            var alpha = selectedTickSpan <= 0
                ? 1.0
                : Math.Clamp((renderServerTick - older.ServerTick) / selectedTickSpan, 0.0, 1.0);
            transform = Interpolate(in older, in newer, alpha);
            sampleMode = RemoteSampleMode.Interpolated;
            return true;
        }

        var latest = Get(_count - 1);
        // With only one snapshot there is no yaw rate, so yaw stays fixed while position follows
        // the published velocity.
        if (_count == 1)
        {
            transform = Extrapolate(in latest, renderServerTick);
            sampleMode = GetExtrapolationMode(renderServerTick, latest.ServerTick);
            return true;
        }

        var previous = Get(_count - 2);
        transform = Extrapolate(in previous, in latest, renderServerTick);
        sampleMode = GetExtrapolationMode(renderServerTick, latest.ServerTick);
        return true;
    }

    private static RemoteSampleMode GetExtrapolationMode(
        double renderServerTick,
        ulong latestServerTick)
    {
        // The mode reports whether the render tick has passed the six-tick limit. The transform is
        // already clamped, so beyond the limit the NPC stays at its six-tick position.
        return renderServerTick - latestServerTick <= MaximumExtrapolationTicks
            ? RemoteSampleMode.Extrapolated
            : RemoteSampleMode.FrozenAtExtrapolationLimit;
    }

    private NpcSnapshot Get(int logicalIndex)
    {
        return _snapshots[PhysicalIndex(logicalIndex)];
    }

    private int PhysicalIndex(int logicalIndex)
    {
        return (_start + logicalIndex) % Capacity;
    }

    private static bool IsTeleport(in NpcSnapshot older, in NpcSnapshot newer)
    {
        // Permit a diagonal movement but not a replicated-position jump.
        const long limitSquared = TeleportDistanceMillimetres * TeleportDistanceMillimetres;
        // The per-axis tests come first and short-circuit, so a huge delta on one axis returns
        // before any square could overflow. Example: (5000, 5000, 0) squares to 50,000,000, under
        // the 64,000,000 limit, while (6000, 6000, 0) gives 72,000,000 and counts as a jump.
        var deltaX = (long)newer.PositionXMillimetres - older.PositionXMillimetres;
        var deltaY = (long)newer.PositionYMillimetres - older.PositionYMillimetres;
        var deltaZ = (long)newer.PositionZMillimetres - older.PositionZMillimetres;
        return Math.Abs(deltaX) > TeleportDistanceMillimetres ||
               Math.Abs(deltaY) > TeleportDistanceMillimetres ||
               Math.Abs(deltaZ) > TeleportDistanceMillimetres ||
               deltaX * deltaX + deltaY * deltaY + deltaZ * deltaZ > limitSquared;
    }

    private static InterpolatedNpcTransform FromSnapshot(in NpcSnapshot snapshot)
    {
        return new(
            snapshot.PositionXMillimetres,
            snapshot.PositionYMillimetres,
            snapshot.PositionZMillimetres,
            snapshot.FacingYaw);
    }

    private static InterpolatedNpcTransform Extrapolate(
        in NpcSnapshot latest,
        double renderServerTick)
    {
        var ticks = Math.Clamp(renderServerTick - latest.ServerTick, 0.0, MaximumExtrapolationTicks);
        return new(
            latest.PositionXMillimetres + latest.VelocityXMillimetresPerTick * ticks,
            latest.PositionYMillimetres + latest.VelocityYMillimetresPerTick * ticks,
            latest.PositionZMillimetres + latest.VelocityZMillimetresPerTick * ticks,
            latest.FacingYaw);
    }

    private static InterpolatedNpcTransform Extrapolate(
        in NpcSnapshot previous,
        in NpcSnapshot latest,
        double renderServerTick)
    {
        var ticks = Math.Clamp(renderServerTick - latest.ServerTick, 0.0, MaximumExtrapolationTicks);

        double spanTicks = latest.ServerTick - previous.ServerTick;
        // The yaw rate is the wrapped yaw change over the last span: a change of 200 over 4 ticks,
        // sampled 2 ticks past the newest snapshot, adds 100.
        var yawDelta = unchecked((short)(latest.FacingYaw - previous.FacingYaw));
        var yaw = spanTicks <= 0
            ? latest.FacingYaw
            : WrapYaw(latest.FacingYaw + yawDelta / spanTicks * ticks);

        return new(
            latest.PositionXMillimetres + latest.VelocityXMillimetresPerTick * ticks,
            latest.PositionYMillimetres + latest.VelocityYMillimetresPerTick * ticks,
            latest.PositionZMillimetres + latest.VelocityZMillimetresPerTick * ticks,
            yaw);
    }

    private static InterpolatedNpcTransform Interpolate(
        in NpcSnapshot older,
        in NpcSnapshot newer,
        double alpha)
    {
        var tickSpan = newer.ServerTick - older.ServerTick;
        // The short cast wraps the yaw difference into the signed 16-bit range, matching the
        // 65536-unit turn in WrapYaw, before it is scaled by alpha.
        var yawDelta = unchecked((short)(newer.FacingYaw - older.FacingYaw));
        return new(
            RemoteKinematicInterpolation.InterpolatePosition(
                older.PositionXMillimetres,
                newer.PositionXMillimetres,
                older.VelocityXMillimetresPerTick,
                newer.VelocityXMillimetresPerTick,
                tickSpan,
                alpha),
            RemoteKinematicInterpolation.InterpolatePosition(
                older.PositionYMillimetres,
                newer.PositionYMillimetres,
                older.VelocityYMillimetresPerTick,
                newer.VelocityYMillimetresPerTick,
                tickSpan,
                alpha),
            RemoteKinematicInterpolation.InterpolatePosition(
                older.PositionZMillimetres,
                newer.PositionZMillimetres,
                older.VelocityZMillimetresPerTick,
                newer.VelocityZMillimetresPerTick,
                tickSpan,
                alpha),
            WrapYaw(older.FacingYaw + yawDelta * alpha));
    }

    private static double WrapYaw(double yaw)
    {
        const double fullTurn = 65536.0;
        // The C# remainder keeps the sign of the dividend, so a negative result is shifted up:
        // -100 becomes 65436.
        yaw %= fullTurn;
        return yaw < 0 ? yaw + fullTurn : yaw;
    }
}
