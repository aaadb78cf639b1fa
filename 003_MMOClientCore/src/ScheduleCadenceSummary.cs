/*
 * Immutable carriers for schedule cadence results: the distribution holds sample counts, lateness
 * percentiles and maxima fixed by its constructor, and the summary pairs one distribution with the
 * count of samples rejected for invalid timestamps.
 */
namespace MMO.ClientCore;

/// <summary>Lateness distribution of the worker iterations measured by ScheduleCadenceMetrics.</summary>
public readonly struct ScheduleCadenceDistribution
{
    /// <summary>
    /// Stores every argument as given, with no check that the percentiles are ordered or that the
    /// counts agree.
    /// </summary>
    public ScheduleCadenceDistribution(
        ulong samples,
        int p50LatenessBucketMilliseconds,
        int p95LatenessBucketMilliseconds,
        int p99LatenessBucketMilliseconds,
        ulong overflowSamples,
        double maximumLatenessMilliseconds,
        ulong unpacedIterations,
        ulong maximumUnpacedBurst)
    {
        Samples = samples;
        P50LatenessBucketMilliseconds = p50LatenessBucketMilliseconds;
        P95LatenessBucketMilliseconds = p95LatenessBucketMilliseconds;
        P99LatenessBucketMilliseconds = p99LatenessBucketMilliseconds;
        OverflowSamples = overflowSamples;
        MaximumLatenessMilliseconds = maximumLatenessMilliseconds;
        UnpacedIterations = unpacedIterations;
        MaximumUnpacedBurst = maximumUnpacedBurst;
    }

    public ulong Samples { get; }
    /// <summary>
    /// The percentiles are whole-millisecond bucket values, not exact lateness; only the maximum
    /// keeps a fractional value.
    /// </summary>
    public int P50LatenessBucketMilliseconds { get; }
    public int P95LatenessBucketMilliseconds { get; }
    public int P99LatenessBucketMilliseconds { get; }
    public ulong OverflowSamples { get; }
    public double MaximumLatenessMilliseconds { get; }
    public ulong UnpacedIterations { get; }
    public ulong MaximumUnpacedBurst { get; }
}

/// <summary>The distribution, default when no valid iteration was sampled, and the invalid samples.</summary>
public readonly struct ScheduleCadenceSummary
{
    public ScheduleCadenceSummary(
        ScheduleCadenceDistribution distribution,
        ulong invalidTimestampSamples)
    {
        Distribution = distribution;
        InvalidTimestampSamples = invalidTimestampSamples;
    }

    public ScheduleCadenceDistribution Distribution { get; }
    public ulong InvalidTimestampSamples { get; }
}
