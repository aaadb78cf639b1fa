/*
 * Accumulates per-frame timings while the overlay is visible, and once at least a quarter second
 * has passed it folds them into one ClientDiagnosticsSample stored in a bounded history. Each
 * sample also reads profiler phase averages and cumulative client counters. The counters become
 * per-second rates by subtracting the values stored at the previous sample. Draw renders the
 * newest sample as text and the whole history as line graphs through IMGUI, in network,
 * performance or two-column combined layout. Cycle, Reset and BeginAutomatedCapture change View,
 * switch the profiler with it and clear the counter baseline, so the first sample after a change
 * reports zero rates instead of whole-counter totals.
 */
using System;
using MMO.ClientCore;
using UnityEngine;

namespace MMO.Client
{
    /// <summary>
    /// On-screen diagnostics for the Development protocol client.
    ///
    /// The overlay is read-only. All network and frame values come from
    /// already-owned runtime state; this class measures frame time and draws.
    /// </summary>
    public sealed class DevelopmentClientDiagnosticsOverlay
    {
        /// <summary>
        /// Frame budget at 60 FPS, about 16.67 ms. It is the threshold for the yellow label and the
        /// green graph line.
        /// </summary>
        public const float TargetFrameMilliseconds = 1000f / 60f;
        /// <summary>
        /// About 33.33 ms. A worst frame above this marks the sample as critical.
        /// </summary>
        public const float MinimumFrameMilliseconds = 1000f / 30f;

        /// <summary>
        /// Minimum length of one sample window. At 60 FPS, roughly 15 frames are folded into each
        /// sample.
        /// </summary>
        private const float SampleIntervalSeconds = 0.25f;
        private const float Margin = 16f;
        /// <summary>
        /// Preferred width when both columns are shown; SingleWidth is used for the other views.
        /// </summary>
        private const float CombinedWidth = 760f;
        private const float SingleWidth = 520f;
        private const float PanelHeight = 336f;

        /// <summary>
        /// Enabled only while the overlay is visible, so phase timing costs nothing while it is
        /// hidden.
        /// </summary>
        private readonly ClientFrameProfiler _profiler;
        private readonly ClientDiagnosticsHistory _history = new ClientDiagnosticsHistory();

        private GUIStyle _titleStyle;
        private GUIStyle _labelStyle;
        private GUIStyle _smallStyle;

        /// <summary>
        /// Per-window accumulators. They are cleared after each emitted sample and by
        /// ResetSampling.
        /// </summary>
        private float _sampleElapsedSeconds;
        private float _accumulatedFrameSeconds;
        private float _worstFrameSeconds;
        private int _accumulatedFrames;

        /// <summary>
        /// False until the first sample after a reset. Without it, the first rates would be entire
        /// counter totals divided by one interval.
        /// </summary>
        private bool _hasCounterBaseline;
        /// <summary>
        /// Connection the stored counters belong to. If the client reports a different id, network
        /// deltas are suppressed, because the counters come from another connection.
        /// </summary>
        private ulong _baselineConnectionId;
        /// <summary>
        /// Cumulative counter values captured at the last sample. Each field is the "previous"
        /// operand for the next Rate or Delta call.
        /// </summary>
        private ulong _receivedBytes;
        private ulong _sentBytes;
        private ulong _receivedDatagrams;
        private ulong _sentDatagrams;
        private ulong _snapshotFrames;
        private ulong _incompleteFrames;
        private ulong _receiveBudgetExhaustions;
        private ulong _predictionCorrections;
        private ulong _heldPresentationSamples;
        private ulong _interpolatedPresentationSamples;
        private ulong _extrapolatedPresentationSamples;
        private ulong _frozenPresentationSamples;
        /// <summary>
        /// Held as int because the caller and GC.CollectionCount supply ints; these use the int
        /// overload of Rate.
        /// </summary>
        private int _discardedCatchUpTicks;
        private int _generationZeroCollections;
        private ulong _recycledCombatTexts;

        public DevelopmentClientDiagnosticsOverlay(ClientFrameProfiler profiler)
        {
            // The profiler is required, since every visibility change calls into it.
            _profiler = profiler ?? throw new ArgumentNullException(nameof(profiler));
        }

        /// <summary>
        /// Starts Off, so nothing is measured until Cycle or BeginAutomatedCapture makes the
        /// overlay visible.
        /// </summary>
        public ClientDiagnosticsView View { get; private set; } = ClientDiagnosticsView.Off;

        public bool IsVisible => View != ClientDiagnosticsView.Off;

        /// <summary>
        /// Bounded, display-only diagnostics history.
        /// </summary>
        public ClientDiagnosticsHistory History => _history;

        /// <summary>
        /// Switching between two visible views keeps the sampling state and history, so the graphs
        /// carry on without a gap.
        /// </summary>
        public void Cycle()
        {
            ClientDiagnosticsView previous = View;
            View = ClientDiagnosticsHistory.Next(View);

            // On the way out of Off, the old history and baseline are cleared before profiling
            // starts, so stale samples never mix with new ones.
            if (previous == ClientDiagnosticsView.Off)
            {
                ResetSampling(clearHistory: true);
                _profiler.SetEnabled(true);
            }
            else if (View == ClientDiagnosticsView.Off)
            {
                _profiler.SetEnabled(false);
                ResetSampling(clearHistory: false);
            }
        }

        /// <summary>
        /// Unlike Cycle to Off, this also discards the history.
        /// </summary>
        public void Reset()
        {
            View = ClientDiagnosticsView.Off;
            _profiler.SetEnabled(false);
            ResetSampling(clearHistory: true);
        }

        /// <summary>
        /// Reveals the overlay and primes the accumulator for an automated capture.
        /// </summary>
        public void BeginAutomatedCapture()
        {
            // Forces the Network view from any state and starts with an empty history, so the
            // capture contains only fresh samples.
            View = ClientDiagnosticsView.Network;
            ResetSampling(clearHistory: true);
            _profiler.SetEnabled(true);
        }

        /// <summary>
        /// Records one frame. Counter deltas use the measured interval, so a late
        /// batch still displays the bandwidth that actually reached the application.
        /// </summary>
        public void ObserveFrame(
            float unscaledDeltaTime,
            double realtimeSeconds,
            DevelopmentProtocolClient client,
            int visiblePlayers,
            int visibleNpcs,
            int discardedCatchUpTicks,
            RemotePresentationTelemetry presentationTelemetry)
        {
            // Returns before accumulating, so frames while hidden are never counted in a later
            // window.
            if (!IsVisible)
                return;

            // Negative deltas are clamped to zero so they cannot reduce the window totals.
            float frameSeconds = Mathf.Max(0f, unscaledDeltaTime);
            _sampleElapsedSeconds += frameSeconds;
            _accumulatedFrameSeconds += frameSeconds;
            _worstFrameSeconds = Mathf.Max(_worstFrameSeconds, frameSeconds);
            _accumulatedFrames++;

            // Frames keep accumulating until the window reaches 0.25 s. Only the frame that
            // crosses the limit builds a sample.
            if (_sampleElapsedSeconds < SampleIntervalSeconds)
                return;

            // The measured elapsed time is used instead of the nominal 0.25 s. For example, a 0.4
            // s hitch gives 0.4 here, and every rate is divided by 0.4.
            float interval = Mathf.Max(0.0001f, _sampleElapsedSeconds);
            // Mean frame time of the window. For example, 15 frames totalling 0.255 s give 17 ms.
            float averageFrameMs = _accumulatedFrames > 0
                ? (_accumulatedFrameSeconds / _accumulatedFrames) * 1000f
                : 0f;
            // Takes the averages for this window and clears the profiler, so the next sample
            // starts a fresh phase window.
            ClientPhaseTimings phases = _profiler.TakeAveragesAndReset();

            // A null client yields zeros for every network counter and id 0, so the overlay still
            // samples frame data without a connection.
            ulong connectionId = client?.ConnectionId ?? 0UL;
            ulong receivedBytes = client?.ReceivedBytes ?? 0UL;
            ulong sentBytes = client?.SentBytes ?? 0UL;
            ulong receivedDatagrams = client?.ReceivedDatagrams ?? 0UL;
            ulong sentDatagrams = client?.SentDatagrams ?? 0UL;
            ulong snapshotFrames = client?.ReceivedSnapshotFrames ?? 0UL;
            ulong incompleteFrames = client?.DroppedIncompleteSnapshotFrames ?? 0UL;
            ulong receiveBudgetExhaustions = client?.ReceiveBudgetExhaustions ?? 0UL;
            ulong predictionCorrections = client?.PredictionCorrections ?? 0UL;
            // Process-wide cumulative count of generation-0 collections, differenced like the
            // other counters.
            int generationZeroCollections = GC.CollectionCount(0);
            ulong recycledCombatTexts = DevelopmentFloatingCombatText.RecycledEntries;
            // A baseline is comparable only if it exists and was taken on the same connection.
            // After a reconnect, network and presentation rates read zero for one sample.
            bool hasComparableBaseline = _hasCounterBaseline && connectionId == _baselineConnectionId;
            ulong heldPresentationSamples = presentationTelemetry?.HeldBeforeOldestSamples ?? 0UL;
            ulong interpolatedPresentationSamples = presentationTelemetry?.InterpolatedSamples ?? 0UL;
            ulong extrapolatedPresentationSamples = presentationTelemetry?.ExtrapolatedSamples ?? 0UL;
            ulong frozenPresentationSamples = presentationTelemetry?.FrozenSamples ?? 0UL;
            // Per-window change of each presentation counter. Their sum is the denominator for the
            // four percentages.
            ulong heldSampleDelta = Delta(heldPresentationSamples, _heldPresentationSamples, hasComparableBaseline);
            ulong interpolatedSampleDelta = Delta(interpolatedPresentationSamples, _interpolatedPresentationSamples, hasComparableBaseline);
            ulong extrapolatedSampleDelta = Delta(extrapolatedPresentationSamples, _extrapolatedPresentationSamples, hasComparableBaseline);
            ulong frozenSampleDelta = Delta(frozenPresentationSamples, _frozenPresentationSamples, hasComparableBaseline);
            // For example, deltas of 3 held, 90 interpolated, 6 extrapolated and 1 frozen give a
            // total of 100, so the percentages are 3/90/6/1.
            ulong presentationSampleDelta = heldSampleDelta
                + interpolatedSampleDelta
                + extrapolatedSampleDelta
                + frozenSampleDelta;

            // Rates are the counter delta divided by the interval, for example 204800 received
            // bytes over 0.25 s give 819200 B/s, which is 800 KiB/s. Gen0 and recycled combat-text
            // rates check only _hasCounterBaseline, because those counters do not depend on the
            // connection. Replication utilisation is 0 when the budget is zero, so there is no
            // division by zero. GC.GetTotalMemory(false) reads the heap without forcing a
            // collection.
            var sample = new ClientDiagnosticsSample(
                timestampSeconds: realtimeSeconds,
                frameMilliseconds: averageFrameMs,
                worstFrameMilliseconds: _worstFrameSeconds * 1000f,
                managedHeapMebibytes: GC.GetTotalMemory(false) / (1024f * 1024f),
                packetRttMilliseconds: (float)(client?.PacketRttMilliseconds ?? 0),
                pingRttMilliseconds: (float)(client?.PingRttMilliseconds ?? 0),
                receivedKibibytesPerSecond: Rate(receivedBytes, _receivedBytes, hasComparableBaseline, interval) / 1024f,
                sentKibibytesPerSecond: Rate(sentBytes, _sentBytes, hasComparableBaseline, interval) / 1024f,
                receivedDatagramsPerSecond: Rate(receivedDatagrams, _receivedDatagrams, hasComparableBaseline, interval),
                sentDatagramsPerSecond: Rate(sentDatagrams, _sentDatagrams, hasComparableBaseline, interval),
                snapshotFramesPerSecond: Rate(snapshotFrames, _snapshotFrames, hasComparableBaseline, interval),
                incompleteFramesPerSecond: Rate(incompleteFrames, _incompleteFrames, hasComparableBaseline, interval),
                receiveBudgetExhaustionsPerSecond: Rate(receiveBudgetExhaustions, _receiveBudgetExhaustions, hasComparableBaseline, interval),
                predictionCorrectionsPerSecond: Rate(predictionCorrections, _predictionCorrections, hasComparableBaseline, interval),
                discardedCatchUpTicksPerSecond: Rate(discardedCatchUpTicks, _discardedCatchUpTicks, hasComparableBaseline, interval),
                generationZeroCollectionsPerSecond: Rate(generationZeroCollections, _generationZeroCollections, _hasCounterBaseline, interval),
                replicationBudgetUtilizationPercent: client == null || client.ReplicationBudgetBytes == 0
                    ? 0
                    : client.ReplicationBytesUsed * 100f / client.ReplicationBudgetBytes,
                deferredEntities: client?.DeferredEntityCount ?? 0,
                budgetDeferredEntities: client?.BudgetDeferredEntityCount ?? 0,
                highFrequencyEntities: client?.HighFrequencyEntityCount ?? 0,
                mediumFrequencyEntities: client?.MediumFrequencyEntityCount ?? 0,
                lowFrequencyEntities: client?.LowFrequencyEntityCount ?? 0,
                remoteSnapshotP95AgeTicks: client?.RemoteSnapshotAges.LatestP95AgeTicks ?? 0,
                remoteSnapshotMaximumAgeTicks: client?.RemoteSnapshotAges.LatestMaximumAgeTicks ?? 0,
                heldPresentationPercent: Percent(heldSampleDelta, presentationSampleDelta),
                interpolatedPresentationPercent: Percent(interpolatedSampleDelta, presentationSampleDelta),
                extrapolatedPresentationPercent: Percent(extrapolatedSampleDelta, presentationSampleDelta),
                frozenPresentationPercent: Percent(frozenSampleDelta, presentationSampleDelta),
                visiblePlayers: visiblePlayers,
                visibleNpcs: visibleNpcs,
                activeCombatTexts: DevelopmentFloatingCombatText.ActiveEntries,
                recycledCombatTextsPerSecond: Rate(recycledCombatTexts, _recycledCombatTexts, _hasCounterBaseline, interval),
                phaseTimings: phases);
            // The sample is added before the baseline below is replaced, because the rates above
            // were computed against the old values.
            _history.Add(sample);

            // The current values become the baseline for the next window, along with the
            // connection they came from.
            _hasCounterBaseline = true;
            _baselineConnectionId = connectionId;
            _receivedBytes = receivedBytes;
            _sentBytes = sentBytes;
            _receivedDatagrams = receivedDatagrams;
            _sentDatagrams = sentDatagrams;
            _snapshotFrames = snapshotFrames;
            _incompleteFrames = incompleteFrames;
            _receiveBudgetExhaustions = receiveBudgetExhaustions;
            _predictionCorrections = predictionCorrections;
            _heldPresentationSamples = heldPresentationSamples;
            _interpolatedPresentationSamples = interpolatedPresentationSamples;
            _extrapolatedPresentationSamples = extrapolatedPresentationSamples;
            _frozenPresentationSamples = frozenPresentationSamples;
            _discardedCatchUpTicks = discardedCatchUpTicks;
            _generationZeroCollections = generationZeroCollections;
            _recycledCombatTexts = recycledCombatTexts;

            // Only the frame-window accumulators restart here; the counter baseline stays.
            _sampleElapsedSeconds = 0f;
            _accumulatedFrameSeconds = 0f;
            _worstFrameSeconds = 0f;
            _accumulatedFrames = 0;
        }

        /// <summary>
        /// Returns the rectangle used by whichever panel is active.
        /// Combined mode keeps the two columns inside this rectangle.
        /// </summary>
        public Rect GetPanelRect(int screenWidth)
        {
            // Uses the preferred width for the view, but shrinks it to the screen minus both
            // margins and never below 280. For example, a 600-pixel screen in Combined gives
            // min(760, 568) = 568.
            float width = Mathf.Min(
                View == ClientDiagnosticsView.Combined ? CombinedWidth : SingleWidth,
                Mathf.Max(280f, screenWidth - (Margin * 2f)));
            // Anchored to the top-right corner, one margin in from each edge.
            return new Rect(screenWidth - width - Margin, Margin, width, PanelHeight);
        }

        public void Draw()
        {
            if (!IsVisible)
                return;

            // GUI.skin is read when the styles are built, so they are created on the first Draw
            // inside OnGUI and not in the constructor.
            EnsureStyles();

            Rect panel = GetPanelRect(Screen.width);

            GUI.Box(panel, GUIContent.none);

            GUI.Label(
                new Rect(panel.x + 12f, panel.y + 7f, panel.width - 24f, 24f),
                "Client-Diagnose  [F11: Ansicht wechseln]",
                _titleStyle);

            // Shown until the first quarter-second window has produced a sample; the draw methods
            // below read _history.Latest.
            if (_history.Count == 0)
            {
                GUI.Label(
                    new Rect(panel.x + 12f, panel.y + 42f, panel.width - 24f, 24f),
                    "Messfenster wird gefüllt …",
                    _labelStyle);
                return;
            }

            // Content area below the title row, inset 12 px on each side.
            Rect content = new Rect(panel.x + 12f, panel.y + 36f, panel.width - 24f, panel.height - 46f);

            switch (View)
            {
                case ClientDiagnosticsView.Network:
                    DrawNetwork(content);
                    break;

                case ClientDiagnosticsView.Performance:
                    DrawPerformance(content);
                    break;

                case ClientDiagnosticsView.Combined:
                    const float columnGap = 10f;
                    // Two equal columns with a gap between them. For example, content 736 wide
                    // gives (736 - 10) / 2 = 363 each.
                    float columnWidth = (content.width - columnGap) * 0.5f;
                    DrawNetwork(new Rect(content.x, content.y, columnWidth, content.height));
                    DrawPerformance(new Rect(content.x + columnWidth + columnGap, content.y, columnWidth, content.height));
                    break;
            }
        }

        /// <summary>
        /// Lays out fixed-height rows from the top of rect: summary text, bandwidth graph, detail
        /// text and RTT graph.
        /// </summary>
        private void DrawNetwork(Rect rect)
        {
            ClientDiagnosticsSample latest = _history.Latest;

            GUI.Label(new Rect(rect.x, rect.y, rect.width, 20f), "NETZWERK", _labelStyle);
            GUI.Label(
                new Rect(rect.x, rect.y + 20f, rect.width, 36f),
                $"RX {latest.ReceivedKibibytesPerSecond:F1} KiB/s" +
                $" ({latest.ReceivedDatagramsPerSecond:F0} pkt/s)" +
                $"   TX {latest.SentKibibytesPerSecond:F1} KiB/s" +
                $" ({latest.SentDatagramsPerSecond:F0} pkt/s)",
                _smallStyle);

            Rect bandwidthGraph = new Rect(rect.x, rect.y + 60f, rect.width, 86f);
            DrawGraphBackground(bandwidthGraph, "Bandbreite KiB/s");
            // Each DrawSeries call scales its own series to that series' peak, at least 1 KiB/s.
            // The RX and TX lines in one graph can therefore use different vertical scales.
            DrawSeries(
                bandwidthGraph,
                static sample => sample.ReceivedKibibytesPerSecond,
                new Color(0.1f, 0.8f, 1f),
                minimumMaximum: 1f);
            DrawSeries(
                bandwidthGraph,
                static sample => sample.SentKibibytesPerSecond,
                new Color(1f, 0.72f, 0.12f),
                minimumMaximum: 1f);

            GUI.Label(
                new Rect(rect.x, rect.y + 151f, rect.width, 54f),
                $"RTT Paket {latest.PacketRttMilliseconds:F1} ms" +
                $"   Ping {latest.PingRttMilliseconds:F1} ms" +
                $"   Snapshots {latest.SnapshotFramesPerSecond:F1}/s" +
                $"   unvollständig {latest.IncompleteFramesPerSecond:F1}/s" +
                $"   RX-Budget {latest.ReceiveBudgetExhaustionsPerSecond:F1}/s\n" +
                $"Server-Budget {latest.ReplicationBudgetUtilizationPercent:F0}%" +
                $"   Aufschub {latest.DeferredEntities}" +
                $" (Budget {latest.BudgetDeferredEntities})" +
                $"   LOD 30/15/10 {latest.HighFrequencyEntities}/" +
                $"{latest.MediumFrequencyEntities}/{latest.LowFrequencyEntities}\n" +
                $"Remote-Alter p95/max {latest.RemoteSnapshotP95AgeTicks}/" +
                $"{latest.RemoteSnapshotMaximumAgeTicks} Ticks" +
                $"   Darstellung H/I/E/F {latest.HeldPresentationPercent:F1}/" +
                $"{latest.InterpolatedPresentationPercent:F1}/" +
                $"{latest.ExtrapolatedPresentationPercent:F1}/" +
                $"{latest.FrozenPresentationPercent:F1}%",
                _smallStyle);

            // RTT series autoscale with a 16 ms floor, so tiny RTTs do not fill the whole graph
            // height.
            Rect rttGraph = new Rect(rect.x, rect.y + 208f, rect.width, 66f);
            DrawGraphBackground(rttGraph, "RTT ms");
            DrawSeries(
                rttGraph,
                static sample => sample.PacketRttMilliseconds,
                new Color(0.25f, 1f, 0.35f),
                minimumMaximum: 16f);
            DrawSeries(
                rttGraph,
                static sample => sample.PingRttMilliseconds,
                new Color(0.95f, 0.3f, 1f),
                minimumMaximum: 16f);
        }

        private void DrawPerformance(Rect rect)
        {
            ClientDiagnosticsSample latest = _history.Latest;
            // The worst frame is checked first, so a single 40 ms spike marks the window critical
            // even when the average is 16 ms.
            string targetLabel = latest.WorstFrameMilliseconds > MinimumFrameMilliseconds
                ? "<color=#ff5353>KRITISCH &lt;30 FPS</color>"
                : latest.FrameMilliseconds > TargetFrameMilliseconds
                ? "<color=#ffd04a>unter 60 FPS</color>"
                : "<color=#62ef75>60-FPS-Budget</color>";

            GUI.Label(new Rect(rect.x, rect.y, rect.width, 20f), "PERFORMANCE", _labelStyle);
            GUI.Label(
                new Rect(rect.x, rect.y + 20f, rect.width, 36f),
                $"Ø {ToFramesPerSecond(latest.FrameMilliseconds):F1} FPS" +
                $" / {latest.FrameMilliseconds:F2} ms" +
                $"   Spitze {latest.WorstFrameMilliseconds:F2} ms" +
                $"   {targetLabel}",
                _smallStyle);

            Rect frameGraph = new Rect(rect.x, rect.y + 60f, rect.width, 86f);
            DrawGraphBackground(frameGraph, "Framezeit ms");
            // The threshold lines use the same fixed 50 ms scale as the frame series below, so
            // 16.67 ms sits about one third of the way up.
            DrawHorizontalThreshold(frameGraph, TargetFrameMilliseconds, 50f, new Color(0.25f, 0.85f, 0.3f, 0.65f));
            DrawHorizontalThreshold(frameGraph, MinimumFrameMilliseconds, 50f, new Color(1f, 0.25f, 0.18f, 0.7f));
            // Fixed maximum of 50 ms: frame times above 50 ms are clamped to the top edge and no
            // longer rescale the graph.
            DrawSeries(
                frameGraph,
                static sample => sample.FrameMilliseconds,
                new Color(0.15f, 0.8f, 1f),
                minimumMaximum: 50f,
                fixedMaximum: 50f);
            DrawSeries(
                frameGraph,
                static sample => sample.WorstFrameMilliseconds,
                new Color(1f, 0.65f, 0.08f),
                minimumMaximum: 50f,
                fixedMaximum: 50f);

            // Phase averages of the newest sample only; they are not graphed.
            ClientPhaseTimings phases = latest.PhaseTimings;
            GUI.Label(
                new Rect(rect.x, rect.y + 151f, rect.width, 34f),
                $"Heap {latest.ManagedHeapMebibytes:F1} MiB" +
                $"   Gen0 {latest.GenerationZeroCollectionsPerSecond:F1}/s" +
                $"   Korrekturen {latest.PredictionCorrectionsPerSecond:F1}/s" +
                $"   Catch-up verworfen {latest.DiscardedCatchUpTicksPerSecond:F1}/s",
                _smallStyle);

            GUI.Label(
                new Rect(rect.x, rect.y + 188f, rect.width, 82f),
                "Phasen Ø ms/Frame\n" +
                $"Input {phases.InputMilliseconds:F3}   " +
                $"Netz {phases.NetworkReceiveMilliseconds:F3}   " +
                $"Sim/Send {phases.SimulationAndSendMilliseconds:F3}\n" +
                $"Replikation {phases.ReplicationMilliseconds:F3}   " +
                $"Prediction {phases.LocalPredictionMilliseconds:F3}   " +
                $"Darstellung {phases.PresentationMilliseconds:F3}\n" +
                $"Combat/UI {phases.CombatAndInteractionMilliseconds:F3}   " +
                $"Health {phases.ConnectionHealthMilliseconds:F3}   " +
                $"erfasst {phases.AccountedMilliseconds:F3}   " +
                $"Alloc {phases.AccountedAllocatedBytes:F0} B/f\n" +
                $"Sichtbar: {latest.VisiblePlayers} Spieler / " +
                $"{latest.VisibleNpcs} NPCs   " +
                $"Schadenszahlen {latest.ActiveCombatTexts}/" +
                "64 " +
                $"(ersetzt {latest.RecycledCombatTextsPerSecond:F1}/s)",
                _smallStyle);
        }

        /// <summary>
        /// Draws a dark tinted box with a faint title. GUI.color is restored afterwards so later
        /// draws keep their own tint.
        /// </summary>
        private void DrawGraphBackground(Rect rect, string title)
        {
            Color previous = GUI.color;
            GUI.color = new Color(0.035f, 0.045f, 0.06f, 0.92f);
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = new Color(1f, 1f, 1f, 0.45f);
            GUI.Label(new Rect(rect.x + 4f, rect.y + 2f, rect.width - 8f, 18f), title, _smallStyle);
            GUI.color = previous;
        }

        /// <summary>
        /// Draws only on Repaint, since OnGUI also runs for layout and input events. At least two
        /// samples are needed to form a segment. Without fixedMaximum, the scale is the largest of
        /// minimumMaximum and every sample value.
        /// </summary>
        private void DrawSeries(
            Rect rect,
            Func<ClientDiagnosticsSample, float> selector,
            Color color,
            float minimumMaximum,
            float fixedMaximum = 0f)
        {
            if (Event.current.type != EventType.Repaint || _history.Count < 2)
                return;

            float maximum = fixedMaximum > 0f ? fixedMaximum : minimumMaximum;
            if (fixedMaximum <= 0f)
            {
                for (int i = 0; i < _history.Count; i++)
                    maximum = Mathf.Max(maximum, selector(_history.GetChronological(i)));
            }

            // Joins the samples oldest to newest, left to right, one segment per consecutive pair.
            Vector2 previous = GraphPoint(rect, 0, selector(_history.GetChronological(0)), maximum);
            for (int i = 1; i < _history.Count; i++)
            {
                Vector2 point = GraphPoint(rect, i, selector(_history.GetChronological(i)), maximum);
                DrawLine(previous, point, color, 1.5f);
                previous = point;
            }
        }

        /// <summary>
        /// Mirrors GraphPoint's vertical mapping without the 2 px inset, drawing across the graph
        /// inside a 2 px side margin.
        /// </summary>
        private void DrawHorizontalThreshold(Rect rect, float value, float maximum, Color color)
        {
            if (Event.current.type != EventType.Repaint)
                return;

            float y = rect.yMax - (Mathf.Clamp01(value / maximum) * (rect.height - 4f));
            DrawLine(new Vector2(rect.x + 2f, y), new Vector2(rect.xMax - 2f, y), color, 1f);
        }

        /// <summary>
        /// Spreads samples evenly over the width and flips y, because GUI y grows downward. For
        /// example, value 25 with maximum 50 in an 86 px graph gives y = yMax - 2 - 0.5 * 82 = yMax
        /// - 43.
        /// </summary>
        private Vector2 GraphPoint(Rect rect, int chronologicalIndex, float value, float maximum)
        {
            float horizontal = _history.Count <= 1
                ? 0f
                : chronologicalIndex / (float)(_history.Count - 1);
            return new Vector2(
                Mathf.Lerp(rect.x + 2f, rect.xMax - 2f, horizontal),
                rect.yMax - 2f - (Mathf.Clamp01(value / maximum) * (rect.height - 4f)));
        }

        /// <summary>
        /// Draws a segment as a thin textured rectangle rotated about its start point. For example,
        /// delta (10, 10) gives a 45° angle and a length of about 14.14. The matrix and colour are
        /// restored so later GUI calls are not rotated or tinted.
        /// </summary>
        private static void DrawLine(Vector2 start, Vector2 end, Color color, float thickness)
        {
            Matrix4x4 previousMatrix = GUI.matrix;
            Color previousColor = GUI.color;
            Vector2 delta = end - start;
            float angle = Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg;

            GUI.color = color;
            GUIUtility.RotateAroundPivot(angle, start);
            GUI.DrawTexture(new Rect(start.x, start.y - thickness * 0.5f, delta.magnitude, thickness), Texture2D.whiteTexture);
            GUI.matrix = previousMatrix;
            GUI.color = previousColor;
        }

        private void EnsureStyles()
        {
            // All three styles are created together, so checking one is enough.
            if (_titleStyle != null)
                return;

            // Rich text is enabled, so the colour tags in the performance label render as colours.
            _titleStyle = new GUIStyle(GUI.skin.label)
            {
                fontStyle = FontStyle.Bold,
                fontSize = 14,
                richText = true
            };
            _labelStyle = new GUIStyle(GUI.skin.label)
            {
                fontStyle = FontStyle.Bold,
                fontSize = 12,
                richText = true
            };
            _smallStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 11,
                richText = true,
                wordWrap = true
            };
        }

        /// <summary>
        /// Clears the baseline flag and stored counters so the next sample reports zero rates.
        /// Clearing the history is optional so that Cycle can keep it when hiding.
        /// </summary>
        private void ResetSampling(bool clearHistory)
        {
            if (clearHistory)
                _history.Clear();

            _sampleElapsedSeconds = 0f;
            _accumulatedFrameSeconds = 0f;
            _worstFrameSeconds = 0f;
            _accumulatedFrames = 0;
            _hasCounterBaseline = false;
            _baselineConnectionId = 0UL;
            _receivedBytes = 0UL;
            _sentBytes = 0UL;
            _receivedDatagrams = 0UL;
            _sentDatagrams = 0UL;
            _snapshotFrames = 0UL;
            _incompleteFrames = 0UL;
            _receiveBudgetExhaustions = 0UL;
            _predictionCorrections = 0UL;
            _heldPresentationSamples = 0UL;
            _interpolatedPresentationSamples = 0UL;
            _extrapolatedPresentationSamples = 0UL;
            _frozenPresentationSamples = 0UL;
            _discardedCatchUpTicks = 0;
            _generationZeroCollections = 0;
            _recycledCombatTexts = 0UL;
        }

        /// <summary>
        /// A counter lower than its baseline, for example after the client's counters restart,
        /// gives 0. This avoids a ulong subtraction wrapping to a huge rate.
        /// </summary>
        private static float Rate(ulong current, ulong previous, bool hasComparableBaseline, float intervalSeconds)
        {
            if (!hasComparableBaseline || current < previous)
                return 0f;
            return (current - previous) / intervalSeconds;
        }

        /// <summary>
        /// Same rule as Rate, but returns a count for the presentation percentages.
        /// </summary>
        private static ulong Delta(ulong current, ulong previous, bool hasComparableBaseline)
        {
            return hasComparableBaseline && current >= previous ? current - previous : 0UL;
        }

        /// <summary>
        /// Computed in double so value * 100 cannot overflow ulong. An empty window gives 0 for
        /// every category.
        /// </summary>
        private static float Percent(ulong value, ulong total)
        {
            return total == 0UL ? 0f : (float)((value * 100.0) / total);
        }

        /// <summary>
        /// Treats the passed int as a running total; a value lower than the previous one gives 0.
        /// </summary>
        private static float Rate(int current, int previous, bool hasComparableBaseline, float intervalSeconds)
        {
            if (!hasComparableBaseline || current < previous)
                return 0f;
            return (current - previous) / intervalSeconds;
        }

        /// <summary>
        /// For example, 20 ms gives 50 FPS. Values at or near zero give 0 instead of a huge figure.
        /// </summary>
        private static float ToFramesPerSecond(float frameMilliseconds)
        {
            return frameMilliseconds <= 0.0001f ? 0f : 1000f / frameMilliseconds;
        }
    }
}
