/*
 * Accumulates non-negative counter readings into an availability flag, sample and non-zero counts,
 * a total and a maximum, with each count saturating instead of overflowing. A negative reading is
 * skipped and does not mark the counter available.
 */
using System;

namespace MMO.ClientCore;

/// <summary>
/// Records the count observations that were actually available in one
/// timestamped interval profiler snapshot.
/// </summary>
public sealed class ProfilerCounterAccumulator
{
    public bool IsAvailable { get; private set; }
    public int SampleCount { get; private set; }
    public int NonZeroSampleCount { get; private set; }
    public long Total { get; private set; }
    public long Maximum { get; private set; }

    public void Observe(long value)
    {
        if (value < 0)
        {
            return;
        }

        IsAvailable = true;
        SampleCount = Math.Min(int.MaxValue, SampleCount + 1);
        if (value > 0)
        {
            NonZeroSampleCount = Math.Min(int.MaxValue, NonZeroSampleCount + 1);
        }

        Maximum = Math.Max(Maximum, value);
        Total = SaturatingAdd(Total, value);
    }

    public void Reset()
    {
        IsAvailable = false;
        SampleCount = 0;
        NonZeroSampleCount = 0;
        Total = 0;
        Maximum = 0;
    }

    private static long SaturatingAdd(long left, long right)
    {
        // Relies on right being non-negative, which Observe guarantees; 9e18 plus 5e18 saturates
        // to long.MaxValue.
        return right > long.MaxValue - left ? long.MaxValue : left + right;
    }
}
