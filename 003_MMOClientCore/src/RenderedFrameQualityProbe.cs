/*
 * Collects rendered frame durations into a histogram of 0.25 ms buckets along with running totals.
 * From these it summarises the sample count, mean, 95th and 99th percentile upper bounds, maximum,
 * and the number of frames slower than 60 Hz and 30 Hz. A static gate then checks a summary
 * against a 17 ms pacing limit.
 */
namespace MMO.ClientCore;

public readonly struct RenderedFrameQualitySummary
{
    public RenderedFrameQualitySummary(
        int sampleCount,
        double averageMilliseconds,
        double p95Milliseconds,
        double p99Milliseconds,
        double maximumMilliseconds,
        int framesOverTarget,
        int framesOverMinimum)
    {
        SampleCount = sampleCount;
        AverageMilliseconds = averageMilliseconds;
        P95Milliseconds = p95Milliseconds;
        P99Milliseconds = p99Milliseconds;
        MaximumMilliseconds = maximumMilliseconds;
        FramesOverTarget = framesOverTarget;
        FramesOverMinimum = framesOverMinimum;
    }

    public int SampleCount { get; }
    public double AverageMilliseconds { get; }
    public double P95Milliseconds { get; }
    public double P99Milliseconds { get; }
    public double MaximumMilliseconds { get; }
    public int FramesOverTarget { get; }
    public int FramesOverMinimum { get; }
}

/// <summary>
/// Histogram-based frame time probe used to judge rendered frame pacing.
/// </summary>
public sealed class RenderedFrameQualityProbe
{
    public const double TargetFrameMilliseconds = 1000d / 60d;
    public const double TargetPacingUpperBoundMilliseconds = 17d;
    public const double MinimumFrameMilliseconds = 1000d / 30d;
    private const double BucketWidthMilliseconds = 0.25;
    /// <summary>
    /// 512 buckets of 0.25 ms cover 0 to 128 ms, and every longer frame lands in the last bucket.
    /// </summary>
    private const int BucketCount = 512;

    private readonly int[] _buckets = new int[BucketCount];
    private double _totalMilliseconds;
    private double _maximumMilliseconds;
    private int _sampleCount;
    private int _framesOverTarget;
    private int _framesOverMinimum;

    public void Observe(double frameSeconds)
    {
        // Negative or non-finite durations are dropped without being counted.
        if (!double.IsFinite(frameSeconds) || frameSeconds < 0d)
        {
            return;
        }

        double frameMilliseconds = frameSeconds * 1000d;
        // Example: a 16.7 ms frame goes into bucket 66, which holds frames from 16.5 ms up to
        // 16.75 ms.
        int bucket = (int)(frameMilliseconds / BucketWidthMilliseconds);
        bucket = System.Math.Min(System.Math.Max(0, bucket), _buckets.Length - 1);
        _buckets[bucket]++;
        _sampleCount++;
        _totalMilliseconds += frameMilliseconds;
        _maximumMilliseconds = System.Math.Max(_maximumMilliseconds, frameMilliseconds);

        if (frameMilliseconds > TargetFrameMilliseconds)
        {
            _framesOverTarget++;
        }

        if (frameMilliseconds > MinimumFrameMilliseconds)
        {
            _framesOverMinimum++;
        }
    }

    public RenderedFrameQualitySummary Summarize()
    {
        if (_sampleCount == 0)
        {
            // With no samples, the summary is all zeros.
            return default;
        }

        return new RenderedFrameQualitySummary(
            _sampleCount,
            _totalMilliseconds / _sampleCount,
            FindPercentileUpperBound(95),
            FindPercentileUpperBound(99),
            _maximumMilliseconds,
            _framesOverTarget,
            _framesOverMinimum);
    }

    public static bool PassesTargetPacingGate(in RenderedFrameQualitySummary summary, int requiredSampleCount)
    {
        // The gate fails when requiredSampleCount is not positive, when there are too few samples,
        // when the average or p95 exceeds 17 ms, or when any frame is slower than 1/30 s.
        return requiredSampleCount > 0 &&
            summary.SampleCount >= requiredSampleCount &&
            summary.AverageMilliseconds <= TargetPacingUpperBoundMilliseconds &&
            summary.P95Milliseconds <= TargetPacingUpperBoundMilliseconds &&
            summary.FramesOverMinimum == 0;
    }

    public void Reset()
    {
        System.Array.Clear(_buckets, 0, _buckets.Length);
        _totalMilliseconds = 0d;
        _maximumMilliseconds = 0d;
        _sampleCount = 0;
        _framesOverTarget = 0;
        _framesOverMinimum = 0;
    }

    private double FindPercentileUpperBound(int percentile)
    {
        // This rounds the percentile share up; for example, 95% of 30 samples is 28.5, so the
        // search needs (2850 + 99) / 100 = 29 samples.
        int requiredSamples = (_sampleCount * percentile + 99) / 100;
        int cumulative = 0;
        for (int bucket = 0; bucket < _buckets.Length; bucket++)
        {
            cumulative += _buckets[bucket];
            if (cumulative >= requiredSamples)
            {
                // The result is the bucket's upper edge, so it can exceed the true percentile by
                // up to 0.25 ms.
                return (bucket + 1) * BucketWidthMilliseconds;
            }
        }

        return _maximumMilliseconds;
    }
}
