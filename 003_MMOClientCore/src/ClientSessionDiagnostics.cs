/*
 * Collects per-session client observations into saturating counters, running maxima and two
 * fixed-bucket histograms, then folds them into a fixed-width ClientDiagnosticsReport. Each
 * Observe or Record method updates its counters and usually ORs in the capability bit for its
 * section. The Configure and Enable methods set bits before any sample arrives, and bits are only
 * ever added, never cleared. CreateReport takes the transport, snapshot, core prediction and
 * damage values from the caller and combines them with local state. It narrows every value to 16
 * or 32 bits by saturation or rounding. Reporting resets nothing, so successive reports are
 * cumulative.
 */
using System;
using MMO.Shared.Protocol;

namespace MMO.ClientCore;

/// <summary>
/// Accumulates bounded local observations and builds redaction-safe diagnostics.
/// The object is owned by one client session and is therefore not synchronized.
/// </summary>
public sealed class ClientSessionDiagnostics
{
    /// <summary>
    /// Width of one rendered-frame histogram bucket (250 microseconds).
    /// </summary>
    private const double FrameBucketWidthMilliseconds = 0.25;
    /// <summary>
    /// There are 512 bins of 0.25 ms each, covering 0 to 128 ms. Any frame of 127.75 ms or more
    /// lands in the last bin, so that bin's edge is only a lower bound.
    /// </summary>
    private const int FrameBucketCount = 512;
    /// <summary>
    /// There is one bin per tick of age. Ages 0 through 254 each get their own bin, and ages of 255
    /// or more share the last bin.
    /// </summary>
    private const int RemoteAgeBucketCount = 256;

    /// <summary>
    /// Nominal 60 FPS and minimum-playable 30 FPS frame-interval thresholds.
    /// </summary>
    private const double TargetFrameMilliseconds = 1000.0 / 60.0;
    /// <summary>
    /// This is about 33.33 ms. Only frames strictly longer than it count toward _framesOverMinimum.
    /// </summary>
    private const double MinimumFrameMilliseconds = 1000.0 / 30.0;
    /// <summary>
    /// This array is allocated with the object, unlike the frame histogram, so
    /// FindRemoteAgePercentile scans it without a null check.
    /// </summary>
    private readonly uint[] _remoteAgeBuckets = new uint[RemoteAgeBucketCount];
    /// <summary>
    /// Rendered-frame histogram bins. The array is absent until first use.
    /// </summary>
    private uint[]? _frameBuckets;

    /// <summary>
    /// These bits are set from construction, so every report carries them even if no Observe or
    /// Record method is ever called.
    /// </summary>
    private ClientDiagnosticsFlags _capabilities =
        ClientDiagnosticsFlags.Combat |
        ClientDiagnosticsFlags.Transport |
        ClientDiagnosticsFlags.Snapshot |
        ClientDiagnosticsFlags.Prediction;
    /// <summary>
    /// Counts accepted intervals only. It is the divisor for the mean and the base for percentile
    /// thresholds. It matches the histogram total until a uint bin saturates.
    /// </summary>
    private ulong _frameCount;
    private double _totalFrameMilliseconds;
    private double _maximumFrameMilliseconds;
    private ulong _framesOverTarget;
    private ulong _framesOverMinimum;

    /// <summary>
    /// Set by the first ObserveManagedMemory call. That call's collection counts become the
    /// baseline that the report's deltas are measured from.
    /// </summary>
    private bool _hasGcBaseline;
    private int _initialGenerationZeroCollections;
    private int _initialGenerationOneCollections;
    private int _initialGenerationTwoCollections;
    private int _currentGenerationZeroCollections;
    private int _currentGenerationOneCollections;
    private int _currentGenerationTwoCollections;
    private long _currentManagedHeapBytes;
    private long _maximumManagedHeapBytes;

    /// <summary>
    /// Held apart from the per-bin uint counts, so percentile thresholds use the true sample count
    /// even after a bin saturates.
    /// </summary>
    private ulong _remoteAgeSamples;
    private uint _maximumRemoteAgeTicks;
    private ulong _playerHeldSamples;
    private ulong _playerInterpolatedSamples;
    private ulong _playerExtrapolatedSamples;
    private ulong _playerFrozenSamples;
    private ulong _playerUnavailableSamples;
    private ulong _npcHeldSamples;
    private ulong _npcInterpolatedSamples;
    private ulong _npcExtrapolatedSamples;
    private ulong _npcFrozenSamples;
    private ulong _npcUnavailableSamples;
    private int _currentPlayers;
    private int _maximumPlayers;
    private int _currentNpcs;
    private int _maximumNpcs;
    private int _currentAreaEffects;
    private int _maximumAreaEffects;
    private ulong _areaRenderFailures;
    private ulong _discardedCatchUpTicks;
    /// <summary>
    /// Overwritten by each accepted sample. A rejected sample leaves the previous value in place.
    /// </summary>
    private double _currentLocalRenderErrorMillimetres;
    private double _maximumLocalRenderErrorMillimetres;
    private ulong _targetAttempts;
    private ulong _targetSuccesses;
    private ulong _tabAttempts;
    private ulong _tabSuccesses;
    private ulong _interactionAttempts;
    private ulong _interactionSuccesses;
    private ulong _interactionOutOfRange;
    private ulong _interactionBlocked;
    private ulong _portalTraversals;
    private ulong _remoteMovementDiscontinuities;

    /// <summary>
    /// Gets the lower-bound capabilities currently supported and observed.
    /// The value is copied into every produced report.
    /// </summary>
    public ClientDiagnosticsFlags Capabilities => _capabilities;

    /// <summary>
    /// True once the rendered-frame histogram array has been allocated.
    /// </summary>
    internal bool HasRenderedFrameHistogram => _frameBuckets is not null;

    /// <summary>
    /// Identifies an actual renderer adapter and allocates its frame histogram.
    /// </summary>
    public void ConfigureRenderedClientProbes()
    {
        // Allocating here lets HasRenderedFrameHistogram turn true before any frame arrives. Later
        // calls reuse the same array.
        EnsureRenderedFrameHistogram();
        _capabilities |=
            ClientDiagnosticsFlags.FrameTiming |
            ClientDiagnosticsFlags.ManagedMemory |
            ClientDiagnosticsFlags.PlayerPresentation |
            ClientDiagnosticsFlags.NpcPresentation |
            ClientDiagnosticsFlags.Visibility |
            ClientDiagnosticsFlags.AreaRendering |
            ClientDiagnosticsFlags.Targeting |
            ClientDiagnosticsFlags.Interaction |
            ClientDiagnosticsFlags.Portal |
            ClientDiagnosticsFlags.LocalPredictionPresentation;
    }

    /// <summary>
    /// Identifies real remote presentation and visibility behavior in a
    /// headless probe.
    /// </summary>
    public void ConfigureHeadlessPresentationProbes()
    {
        // Adds only the three remote-view bits. Frame, memory and input sections stay off unless
        // later samples turn them on.
        _capabilities |=
            ClientDiagnosticsFlags.Visibility |
            ClientDiagnosticsFlags.PlayerPresentation |
            ClientDiagnosticsFlags.NpcPresentation;
    }

    /// <summary>
    /// Witnesses the explicit post-reconnect teleport continuity assertion.
    /// Because discontinuities are expected outside this narrow probe, the
    /// observation is not part of ordinary presentation capability identity.
    /// </summary>
    public void EnableRemoteDiscontinuityProbe()
    {
        _capabilities |= ClientDiagnosticsFlags.RemoteDiscontinuity;
    }

    /// <summary>
    /// Records one measured-only frame interval and managed-memory sample.
    /// The interval may be zero under a deterministic clock; non-finite or
    /// negative diagnostic inputs are ignored without affecting gameplay.
    /// </summary>
    public void ObserveRenderedFrame(
        double frameSeconds,
        long managedHeapBytes,
        int generationZeroCollections,
        int generationOneCollections,
        int generationTwoCollections)
    {
        // The bits are set before validation. A rejected interval still enables both sections, and
        // the memory sample below is kept either way.
        _capabilities |= ClientDiagnosticsFlags.FrameTiming | ClientDiagnosticsFlags.ManagedMemory;
        ObserveManagedMemory(
            managedHeapBytes,
            generationZeroCollections,
            generationOneCollections,
            generationTwoCollections);

        // Rejects NaN, infinities and negatives before they reach the bucket cast or the running
        // total. Zero passes and lands in bucket 0.
        if (double.IsNaN(frameSeconds) ||
            double.IsInfinity(frameSeconds) ||
            frameSeconds < 0)
        {
            return;
        }

        double frameMilliseconds = frameSeconds * 1000.0;
        // The index is truncated toward zero and capped at the last bin. For example, 16.7 ms
        // gives 66.8, which is bucket 66. A 200 ms frame gives 800, which is capped to 511.
        int bucket = (int)Math.Min(
            frameMilliseconds / FrameBucketWidthMilliseconds,
            FrameBucketCount - 1);
        IncrementSaturating(ref EnsureRenderedFrameHistogram()[bucket]);
        IncrementSaturating(ref _frameCount);
        // The total stays a double and is divided by _frameCount only when a report is built.
        _totalFrameMilliseconds += frameMilliseconds;
        _maximumFrameMilliseconds =
            Math.Max(_maximumFrameMilliseconds, frameMilliseconds);
        // The comparison is strict, so a frame of exactly 1000/60 ms counts as on target.
        if (frameMilliseconds > TargetFrameMilliseconds)
        {
            IncrementSaturating(ref _framesOverTarget);
        }

        if (frameMilliseconds > MinimumFrameMilliseconds)
        {
            IncrementSaturating(ref _framesOverMinimum);
        }
    }

    public void ObserveRemoteAge(uint ageTicks)
    {
        // Old ages share the last bin, while the maximum keeps the exact value. For example, 300
        // ticks goes to bin 255 and sets the maximum to 300.
        int bucket = (int)Math.Min(ageTicks, RemoteAgeBucketCount - 1u);
        IncrementSaturating(ref _remoteAgeBuckets[bucket]);
        IncrementSaturating(ref _remoteAgeSamples);
        _maximumRemoteAgeTicks = Math.Max(_maximumRemoteAgeTicks, ageTicks);
    }

    public void ObservePlayerPresentation(RemoteSampleMode mode)
    {
        _capabilities |= ClientDiagnosticsFlags.PlayerPresentation;
        // Player and NPC samples share ObservePresentation and differ only in which five counters
        // are passed by reference.
        ObservePresentation(
            mode,
            ref _playerHeldSamples,
            ref _playerInterpolatedSamples,
            ref _playerExtrapolatedSamples,
            ref _playerFrozenSamples,
            ref _playerUnavailableSamples);
    }

    public void ObserveNpcPresentation(RemoteSampleMode mode)
    {
        _capabilities |= ClientDiagnosticsFlags.NpcPresentation;
        ObservePresentation(
            mode,
            ref _npcHeldSamples,
            ref _npcInterpolatedSamples,
            ref _npcExtrapolatedSamples,
            ref _npcFrozenSamples,
            ref _npcUnavailableSamples);
    }

    public void ObserveVisibility(int players, int npcs, int areaEffects)
    {
        _capabilities |= ClientDiagnosticsFlags.Visibility;
        // Negative counts are clamped to zero before the maxima are updated, so a negative input
        // cannot lower a maximum.
        _currentPlayers = Math.Max(0, players);
        _currentNpcs = Math.Max(0, npcs);
        _currentAreaEffects = Math.Max(0, areaEffects);
        _maximumPlayers = Math.Max(_maximumPlayers, _currentPlayers);
        _maximumNpcs = Math.Max(_maximumNpcs, _currentNpcs);
        _maximumAreaEffects = Math.Max(_maximumAreaEffects, _currentAreaEffects);
    }

    public void RecordAreaRenderFailure()
    {
        _capabilities |= ClientDiagnosticsFlags.AreaRendering;
        IncrementSaturating(ref _areaRenderFailures);
    }

    public void ObserveDiscardedCatchUpTicks(int ticks)
    {
        // Zero or negative tick counts are ignored, so only positive ints reach the ulong cast. No
        // capability bit is set here.
        if (ticks > 0)
        {
            AddSaturating(ref _discardedCatchUpTicks, (ulong)ticks);
        }
    }

    public void ObserveLocalRenderError(double millimetres)
    {
        _capabilities |= ClientDiagnosticsFlags.LocalPredictionPresentation;
        // The capability bit above is set even when the sample is then rejected here.
        if (double.IsNaN(millimetres) ||
            double.IsInfinity(millimetres) ||
            millimetres < 0)
        {
            return;
        }

        _currentLocalRenderErrorMillimetres = millimetres;
        _maximumLocalRenderErrorMillimetres =
            Math.Max(_maximumLocalRenderErrorMillimetres, millimetres);
    }

    public void RecordTargetAttempt(bool succeeded)
    {
        _capabilities |= ClientDiagnosticsFlags.Targeting;
        // Every call counts an attempt, and only a true succeeded counts a success. This keeps
        // successes no greater than attempts.
        IncrementSaturating(ref _targetAttempts);
        if (succeeded)
        {
            IncrementSaturating(ref _targetSuccesses);
        }
    }

    public void RecordTabAttempt(bool succeeded)
    {
        _capabilities |= ClientDiagnosticsFlags.Targeting;
        // Tab selection shares the Targeting bit but keeps its own pair of counters.
        IncrementSaturating(ref _tabAttempts);
        if (succeeded)
        {
            IncrementSaturating(ref _tabSuccesses);
        }
    }

    public void RecordInteractionAttempt()
    {
        _capabilities |= ClientDiagnosticsFlags.Interaction;
        // Attempts are counted here and outcomes in RecordInteractionResult, so the two counters
        // move independently.
        IncrementSaturating(ref _interactionAttempts);
    }

    public void RecordInteractionResult(InteractionOutcome outcome)
    {
        _capabilities |= ClientDiagnosticsFlags.Interaction;
        // Outcomes other than the three listed still set the Interaction bit but increment no
        // counter.
        switch (outcome)
        {
            case InteractionOutcome.Success:
                IncrementSaturating(ref _interactionSuccesses);
                break;
            case InteractionOutcome.OutOfRange:
                IncrementSaturating(ref _interactionOutOfRange);
                break;
            case InteractionOutcome.Obstructed:
                IncrementSaturating(ref _interactionBlocked);
                break;
        }
    }

    public void RecordPortalTraversal()
    {
        _capabilities |= ClientDiagnosticsFlags.Portal;
        IncrementSaturating(ref _portalTraversals);
    }

    public void RecordRemoteMovementDiscontinuity()
    {
        // This bit can also come from EnableRemoteDiscontinuityProbe before any discontinuity is
        // recorded.
        _capabilities |= ClientDiagnosticsFlags.RemoteDiscontinuity;
        IncrementSaturating(ref _remoteMovementDiscontinuities);
    }

    /// <summary>
    /// Creates a complete report. Capability bits enable sections; callers must
    /// not supply unobserved values merely to make an empty section non-empty.
    /// </summary>
    public ClientDiagnosticsReport CreateReport(
        uint revision,
        uint uptimeSeconds,
        bool isFinal,
        in ClientTransportDiagnostics transport,
        in ClientSnapshotDiagnostics snapshot,
        in ClientPredictionDiagnostics predictionCore,
        ulong damageDealtEvents,
        ulong damageTakenEvents)
    {
        // Works on a local copy, so the Final bit appears in this report without sticking in
        // _capabilities for later ones.
        ClientDiagnosticsFlags capabilities = _capabilities;
        if (isFinal)
        {
            capabilities |= ClientDiagnosticsFlags.Final;
        }

        ClientFrameDiagnostics frame = CreateFrameDiagnostics();
        // GC counts are reported as deltas from the first memory sample. Heap sizes are floored to
        // kibibytes and saturated.
        ClientMemoryDiagnostics memory = new(
            GetCollectionDelta(
                _currentGenerationZeroCollections,
                _initialGenerationZeroCollections),
            GetCollectionDelta(
                _currentGenerationOneCollections,
                _initialGenerationOneCollections),
            GetCollectionDelta(
                _currentGenerationTwoCollections,
                _initialGenerationTwoCollections),
            BytesToKibibytes(_currentManagedHeapBytes),
            BytesToKibibytes(_maximumManagedHeapBytes));
        // The correction figures pass through from the caller. Catch-up ticks and render error
        // come from local state, and the render error is rounded to whole millimetres, so 2.5
        // becomes 3.
        ClientPredictionDiagnostics prediction = new(
            predictionCore.Corrections,
            predictionCore.LastCorrectionMillimetres,
            predictionCore.MaximumCorrectionMillimetres,
            SaturateUInt32(_discardedCatchUpTicks),
            QuantizeMillimetresToUInt16(_currentLocalRenderErrorMillimetres),
            QuantizeMillimetresToUInt16(_maximumLocalRenderErrorMillimetres));
        // The 95th-percentile age is in ticks. The exact maximum is saturated to 65535 for the
        // 16-bit field.
        ClientRemoteDiagnostics remote = new(
            FindRemoteAgePercentile(95),
            SaturateUInt16(_maximumRemoteAgeTicks),
            SaturateUInt32(_playerHeldSamples),
            SaturateUInt32(_playerInterpolatedSamples),
            SaturateUInt32(_playerExtrapolatedSamples),
            SaturateUInt32(_playerFrozenSamples),
            SaturateUInt32(_playerUnavailableSamples),
            SaturateUInt32(_npcHeldSamples),
            SaturateUInt32(_npcInterpolatedSamples),
            SaturateUInt32(_npcExtrapolatedSamples),
            SaturateUInt32(_npcFrozenSamples),
            SaturateUInt32(_npcUnavailableSamples));
        ClientVisibilityDiagnostics visibility = new(
            SaturateUInt16(_currentPlayers),
            SaturateUInt16(_maximumPlayers),
            SaturateUInt16(_currentNpcs),
            SaturateUInt16(_maximumNpcs),
            SaturateUInt16(_currentAreaEffects),
            SaturateUInt16(_maximumAreaEffects),
            SaturateUInt32(_areaRenderFailures));
        // Damage counts come from the caller. Every count in this section is saturated to 32 bits.
        ClientGameplayDiagnostics gameplay = new(
            SaturateUInt32(damageDealtEvents),
            SaturateUInt32(damageTakenEvents),
            SaturateUInt32(_targetAttempts),
            SaturateUInt32(_targetSuccesses),
            SaturateUInt32(_tabAttempts),
            SaturateUInt32(_tabSuccesses),
            SaturateUInt32(_interactionAttempts),
            SaturateUInt32(_interactionSuccesses),
            SaturateUInt32(_interactionOutOfRange),
            SaturateUInt32(_interactionBlocked),
            SaturateUInt32(_portalTraversals),
            SaturateUInt32(_remoteMovementDiscontinuities));

        return new ClientDiagnosticsReport(
            revision,
            uptimeSeconds,
            capabilities,
            frame,
            memory,
            transport,
            snapshot,
            prediction,
            remote,
            visibility,
            gameplay);
    }

    private void ObserveManagedMemory(
        long managedHeapBytes,
        int generationZeroCollections,
        int generationOneCollections,
        int generationTwoCollections)
    {
        // A negative heap reading is stored as zero.
        long heapBytes = Math.Max(0, managedHeapBytes);
        _currentManagedHeapBytes = heapBytes;
        _maximumManagedHeapBytes =
            Math.Max(_maximumManagedHeapBytes, heapBytes);
        // Only the first sample fixes the baseline. Every sample, including the first, updates the
        // current counts below.
        if (!_hasGcBaseline)
        {
            _initialGenerationZeroCollections = generationZeroCollections;
            _initialGenerationOneCollections = generationOneCollections;
            _initialGenerationTwoCollections = generationTwoCollections;
            _hasGcBaseline = true;
        }

        _currentGenerationZeroCollections = generationZeroCollections;
        _currentGenerationOneCollections = generationOneCollections;
        _currentGenerationTwoCollections = generationTwoCollections;
    }

    private ClientFrameDiagnostics CreateFrameDiagnostics()
    {
        // With no accepted frames, the section is left at its default. This also keeps the mean
        // from dividing by zero.
        if (_frameCount == 0)
        {
            return default;
        }

        // A bucket's upper edge can exceed the true maximum, so both percentiles are capped by it.
        // One 16.7 ms frame falls in bucket 66, whose 16.75 ms edge quantizes to 168, but the
        // maximum is 167, so 167 is reported.
        ushort maximum = QuantizeDeciMilliseconds(_maximumFrameMilliseconds);
        ushort percentile95 = Math.Min(FindFramePercentile(95), maximum);
        ushort percentile99 = Math.Min(FindFramePercentile(99), maximum);
        // The mean is capped at the maximum too. p99 is raised to at least p95, so the reported
        // percentiles never decrease.
        return new ClientFrameDiagnostics(
            SaturateUInt32(_frameCount),
            Math.Min(
                QuantizeDeciMilliseconds(_totalFrameMilliseconds / _frameCount),
                maximum),
            percentile95,
            Math.Max(percentile95, percentile99),
            maximum,
            SaturateUInt32(_framesOverTarget),
            SaturateUInt32(_framesOverMinimum));
    }

    private ushort FindFramePercentile(int percentile)
    {
        uint[] histogram = EnsureRenderedFrameHistogram();
        // This is the integer ceiling of count × percentile / 100. With 10 frames, p95 needs (950
        // + 99) / 100 = 10 cumulative samples, which is the last frame.
        ulong threshold = (_frameCount * (ulong)percentile + 99) / 100;
        ulong cumulative = 0;
        for (int i = 0; i < histogram.Length; i++)
        {
            cumulative += histogram[i];
            if (cumulative >= threshold)
            {
                // Saturated bins report lower bounds. Bucket zero reports its
                // small positive upper edge rather than an impossible zero.
                return QuantizeDeciMilliseconds(
                    (i + 1) * FrameBucketWidthMilliseconds);
            }
        }

        // Reached when the bins sum below the threshold, as happens after a uint bin saturates
        // while _frameCount keeps counting.
        return QuantizeDeciMilliseconds(_maximumFrameMilliseconds);
    }

    /// <summary>
    /// Allocates 512 bins on the first call and returns the same array afterwards.
    /// </summary>
    private uint[] EnsureRenderedFrameHistogram() =>
        _frameBuckets ??= new uint[FrameBucketCount];

    private ushort FindRemoteAgePercentile(int percentile)
    {
        // With no samples the result is 0 directly, without scanning the bins.
        if (_remoteAgeSamples == 0)
        {
            return 0;
        }

        // Uses the same ceiling rule as the frame percentile. For example, 20 samples at p95 need
        // (1900 + 99) / 100 = 19.
        ulong threshold = (_remoteAgeSamples * (ulong)percentile + 99) / 100;
        ulong cumulative = 0;
        for (int i = 0; i < _remoteAgeBuckets.Length; i++)
        {
            cumulative += _remoteAgeBuckets[i];
            if (cumulative >= threshold)
            {
                // One tick per bucket. The final bucket is a lower bound for
                // saturated ages, which is conservative for artifact review.
                return (ushort)i;
            }
        }

        // Reached only if the bins sum below the threshold, which can happen after a uint bin
        // saturates.
        return (ushort)(RemoteAgeBucketCount - 1);
    }

    private static void ObservePresentation(
        RemoteSampleMode mode,
        ref ulong held,
        ref ulong interpolated,
        ref ulong extrapolated,
        ref ulong frozen,
        ref ulong unavailable)
    {
        switch (mode)
        {
            case RemoteSampleMode.HeldBeforeOldest:
                IncrementSaturating(ref held);
                break;
            case RemoteSampleMode.Interpolated:
                IncrementSaturating(ref interpolated);
                break;
            case RemoteSampleMode.Extrapolated:
                IncrementSaturating(ref extrapolated);
                break;
            case RemoteSampleMode.FrozenAtExtrapolationLimit:
                IncrementSaturating(ref frozen);
                break;
            // Any mode not listed above, including values outside the named ones, counts as
            // unavailable.
            default:
                IncrementSaturating(ref unavailable);
                break;
        }
    }

    /// <summary>
    /// With a baseline of 5, a current count of 8 gives 3, and a current count of 2 gives 0.
    /// </summary>
    private static uint GetCollectionDelta(int current, int initial)
    {
        // Managed GC counters may reset in a fresh runtime. Treat that as no
        // observed collections since this session baseline, not as wraparound.
        return current <= initial ? 0 : (uint)(current - initial);
    }

    /// <summary>
    /// Converts to tenths of a millisecond, rounding halves away from zero and saturating. For
    /// example, 16.75 ms gives 168. Anything from 6553.45 ms up gives 65535, and zero or negative
    /// input gives 0.
    /// </summary>
    private static ushort QuantizeDeciMilliseconds(double milliseconds)
    {
        if (milliseconds <= 0)
        {
            return 0;
        }

        double quantized = Math.Round(milliseconds * 10, MidpointRounding.AwayFromZero);
        return quantized >= ushort.MaxValue ? ushort.MaxValue : (ushort)quantized;
    }

    /// <summary>
    /// Applies the same half-away rounding, but to whole millimetres. For example, 2.5 gives 3, and
    /// 65535 or more saturates to 65535.
    /// </summary>
    private static ushort QuantizeMillimetresToUInt16(double value)
    {
        if (value <= 0)
        {
            return 0;
        }

        double rounded = Math.Round(value, MidpointRounding.AwayFromZero);
        return rounded >= ushort.MaxValue ? ushort.MaxValue : (ushort)rounded;
    }

    /// <summary>
    /// Quantizes diagnostic milliseconds with the same rule used by reports.
    /// The value is in tenths of a millisecond.
    /// </summary>
    public static ushort QuantizeDeciMillisecondsForWire(double value)
        => QuantizeDeciMilliseconds(value);

    /// <summary>
    /// Quantizes non-negative millimetres to the nearest whole millimetre,
    /// saturating at the field width.
    /// </summary>
    public static uint QuantizeMillimetresForWire(double value)
    {
        if (value <= 0)
        {
            return 0;
        }

        // Behaves like the 16-bit variant but saturates at uint.MaxValue. For example, 1.49 gives
        // 1.
        double rounded = Math.Round(value, MidpointRounding.AwayFromZero);
        return rounded >= uint.MaxValue ? uint.MaxValue : (uint)rounded;
    }

    /// <summary>
    /// Saturates an unsigned count to the 32-bit report field width.
    /// </summary>
    public static uint SaturateUInt32(ulong value) =>
        value < uint.MaxValue ? (uint)value : uint.MaxValue;

    /// <summary>
    /// Converts bytes to saturating KiB/KiBps fields using integer floor.
    /// Callers that need decimal rounding must perform it before byte input.
    /// </summary>
    public static uint BytesToKibibytes(ulong bytes) =>
        SaturateUInt32(bytes / TransportAcknowledgementPolicy.BytesPerKibibyte);

    private static uint BytesToKibibytes(long bytes)
    {
        // Zero or negative byte counts map to 0 before the unsigned overload floors and saturates.
        return bytes <= 0 ? 0 : BytesToKibibytes((ulong)bytes);
    }

    private static ushort SaturateUInt16(uint value)
    {
        // Used for the exact maximum remote age. For example, 70000 ticks reports 65535.
        return value >= ushort.MaxValue ? ushort.MaxValue : (ushort)value;
    }

    private static ushort SaturateUInt16(int value)
    {
        // Negatives map to 0 and values of 65535 or more saturate to 65535.
        return value <= 0 ? (ushort)0 :
            value >= ushort.MaxValue ? ushort.MaxValue : (ushort)value;
    }

    /// <summary>
    /// The counter stops at its maximum instead of wrapping to zero.
    /// </summary>
    private static void IncrementSaturating(ref ulong value)
    {
        if (value != ulong.MaxValue)
        {
            value++;
        }
    }

    private static void IncrementSaturating(ref uint value)
    {
        if (value != uint.MaxValue)
        {
            value++;
        }
    }

    /// <summary>
    /// Adds only the remaining headroom, so the sum stops at ulong.MaxValue. For example, MaxValue
    /// − 3 plus 10 becomes MaxValue.
    /// </summary>
    private static void AddSaturating(ref ulong value, ulong amount)
    {
        ulong headroom = ulong.MaxValue - value;
        value += Math.Min(headroom, amount);
    }
}
