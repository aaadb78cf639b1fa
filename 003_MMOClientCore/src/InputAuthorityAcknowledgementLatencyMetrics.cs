/*
 * Records how long inputs take to be acknowledged. Each pair of timestamps goes into a fixed
 * 1025-bucket histogram, along with a running count, sum and maximum. GetSummary turns these into
 * an average and bucket-based percentiles, and passes through three anomaly counters that callers
 * raise separately for missing history and invalid future acknowledgements. ResetMeasurements
 * clears everything, the anomaly counters included.
 */
using System;
using System.Diagnostics;

namespace MMO.ClientCore;

/// <summary>
/// Immutable summary of the round-trip interval for movement inputs that have been
/// acknowledged by the authoritative server.
/// </summary>
public readonly struct InputAuthorityAcknowledgementLatencySummary
{
    public InputAuthorityAcknowledgementLatencySummary(
        ulong sampleCount,
        double averageMilliseconds,
        double p50Milliseconds,
        double p95Milliseconds,
        double p99Milliseconds,
        double maximumMilliseconds,
        ulong historyMisses,
        ulong invalidFutureAcknowledgements,
        ulong invalidTimestampSamples)
    {
        SampleCount = sampleCount;
        AverageMilliseconds = averageMilliseconds;
        P50Milliseconds = p50Milliseconds;
        P95Milliseconds = p95Milliseconds;
        P99Milliseconds = p99Milliseconds;
        MaximumMilliseconds = maximumMilliseconds;
        HistoryMisses = historyMisses;
        InvalidFutureAcknowledgements = invalidFutureAcknowledgements;
        InvalidTimestampSamples = invalidTimestampSamples;
    }

    public ulong SampleCount { get; }
    public double AverageMilliseconds { get; }
    public double P50Milliseconds { get; }
    public double P95Milliseconds { get; }
    public double P99Milliseconds { get; }
    public double MaximumMilliseconds { get; }
    public ulong HistoryMisses { get; }
    public ulong InvalidFutureAcknowledgements { get; }
    public ulong InvalidTimestampSamples { get; }
}

/// <summary>
/// Constant-memory histogram for input-authority acknowledgement latency.
///
/// Percentiles are conservative upper bounds with a 2 ms bucket resolution up to
/// 2048 ms. Larger samples are retained in a terminal bucket whose percentiles are
/// reported as the observed maximum. Instances are not thread-safe; callers must
/// synchronize all mutation and summary reads externally.
/// </summary>
public sealed class InputAuthorityAcknowledgementLatencyMetrics
{
    public const int BucketWidthMilliseconds = 2;
    public const int MaximumTrackedMilliseconds = 2048;
    /// <summary>
    /// 2048 / 2 + 1 = 1025 buckets: 1024 two-millisecond buckets plus one terminal bucket for
    /// samples of 2048 ms or more, so the histogram holds 8200 bytes.
    /// </summary>
    public const int BucketCount = MaximumTrackedMilliseconds / BucketWidthMilliseconds + 1;
    public const int RetainedHistogramPayloadBytes = BucketCount * sizeof(ulong);

    private readonly ulong[] _buckets = new ulong[BucketCount];
    private readonly long _timestampFrequency;
    private readonly long _bucketWidthTimestampTicks;
    private ulong _sampleCount;
    private double _totalMilliseconds;
    private double _maximumMilliseconds;

    public InputAuthorityAcknowledgementLatencyMetrics()
        : this(Stopwatch.Frequency)
    {
    }

    internal InputAuthorityAcknowledgementLatencyMetrics(long timestampFrequency)
    {
        if (timestampFrequency <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(timestampFrequency));
        }

        _timestampFrequency = timestampFrequency;
        // Timestamp ticks per 2 ms bucket, truncated; with a 10 MHz frequency this is 20,000. The
        // floor of 1 keeps frequencies below 500 Hz from producing a zero divisor in Observe.
        _bucketWidthTimestampTicks = Math.Max(1, timestampFrequency * BucketWidthMilliseconds / 1000L);
    }

    public ulong HistoryMisses { get; private set; }
    public ulong InvalidFutureAcknowledgements { get; private set; }
    public ulong InvalidTimestampSamples { get; private set; }

    internal void Observe(long sentTimestamp, long acknowledgedTimestamp)
    {
        var deltaTicks = acknowledgedTimestamp - sentTimestamp;
        // A negative interval is counted as invalid and kept out of the histogram, the sample
        // count, the sum and the maximum.
        if (deltaTicks < 0)
        {
            InvalidTimestampSamples++;
            return;
        }

        // Example at 10 MHz: 45,000 ticks falls in bucket 2 (4 to 6 ms) and is recorded as 4.5 ms.
        // Anything from 2048 ms up lands in bucket 1024.
        var bucketIndex = (int)Math.Min(deltaTicks / _bucketWidthTimestampTicks, BucketCount - 1L);
        _buckets[bucketIndex]++;

        var milliseconds = deltaTicks * 1000.0 / _timestampFrequency;
        _sampleCount++;
        _totalMilliseconds += milliseconds;
        _maximumMilliseconds = Math.Max(_maximumMilliseconds, milliseconds);
    }

    internal void ObserveHistoryMisses(uint count)
    {
        HistoryMisses += count;
    }

    internal void ObserveInvalidFutureAcknowledgement()
    {
        InvalidFutureAcknowledgements++;
    }

    public InputAuthorityAcknowledgementLatencySummary GetSummary()
    {
        // With no valid samples every latency value is zero, but the three anomaly counters are
        // still reported.
        if (_sampleCount == 0)
        {
            return new InputAuthorityAcknowledgementLatencySummary(
                0,
                0,
                0,
                0,
                0,
                0,
                HistoryMisses,
                InvalidFutureAcknowledgements,
                InvalidTimestampSamples);
        }

        return new InputAuthorityAcknowledgementLatencySummary(
            _sampleCount,
            _totalMilliseconds / _sampleCount,
            FindPercentileMilliseconds(50),
            FindPercentileMilliseconds(95),
            FindPercentileMilliseconds(99),
            _maximumMilliseconds,
            HistoryMisses,
            InvalidFutureAcknowledgements,
            InvalidTimestampSamples);
    }

    public void ResetMeasurements()
    {
        Array.Clear(_buckets, 0, _buckets.Length);
        _sampleCount = 0;
        _totalMilliseconds = 0;
        _maximumMilliseconds = 0;
        HistoryMisses = 0;
        InvalidFutureAcknowledgements = 0;
        InvalidTimestampSamples = 0;
    }

    private double FindPercentileMilliseconds(int percentile)
    {
        // The target rank is the ceiling of n × p / 100, so it is at least 1 whenever there are
        // samples; for 10 samples at p95 it is 10, the largest sample.
        var targetRank = (_sampleCount * (ulong)percentile + 99UL) / 100UL;
        ulong cumulative = 0;
        for (var index = 0; index < BucketCount; index++)
        {
            cumulative += _buckets[index];
            if (cumulative < targetRank)
            {
                continue;
            }

            if (index == BucketCount - 1)
            {
                return _maximumMilliseconds;
            }

            // Reports the bucket's upper edge, capped by the observed maximum: a lone 4.5 ms
            // sample in bucket 2 gives min(6, 4.5) = 4.5 ms. The terminal bucket has no upper
            // edge, so it reports the maximum instead.
            return Math.Min((index + 1) * BucketWidthMilliseconds, _maximumMilliseconds);
        }

        // Reached only if the bucket totals fall short of the target rank, in which case the
        // observed maximum is returned.
        return _maximumMilliseconds;
    }
}
