/*
 * Runs a Unity client for the development UDP protocol. One MonoBehaviour owns the protocol
 * client, turns keyboard and mouse input into fixed-rate ticks, mirrors replicated players, NPCs
 * and area effects into scene views, and draws an immediate-mode HUD. In each Update with a
 * client, it polls the network and runs up to four catch-up ticks. It then applies a new snapshot
 * frame if one arrived, overlays local prediction, advances remote presentation and finally checks
 * connection health. Selection state (target, focus, hover) lives in fields that view removal must
 * clear. A connection failure disposes and nulls the client, so code after it guards against a
 * null client until a retry builds a new one.
 */
using System;
using System.Collections.Generic;
using System.Net;
using MMO.ClientCore;
using MMO.Shared.Protocol;
using MMO.Shared.Simulation;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MMO.Client
{
    /// <summary>
    /// Development runtime that owns exactly one development protocol client.
    /// Transport is unencrypted; simulated outgoing loss, duplication and reordering are configured here.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public sealed class DevelopmentNetworkClientBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Caps the fixed ticks one frame may run. Time beyond this cap is counted in
        /// _discardedCatchUpTicks and dropped, rather than replayed in a burst on later frames.
        /// </summary>
        private const int MaximumCatchUpTicksPerFrame = 4;
        /// <summary>
        /// Written to Application.targetFrameRate in OnEnable. The tick rate does not depend on it,
        /// because ticks are driven by accumulated unscaled time.
        /// </summary>
        private const int TargetClientFrameRate = 60;
        /// <summary>
        /// One simulation tick in seconds, taken from the shared simulation rate. The tick
        /// accumulator, the discarded-tick count and the fractional presentation tick are all
        /// measured in units of this value.
        /// </summary>
        private const double FixedTickSeconds = MMO.Shared.Time.SimulationRate.SecondsPerTick;
        /// <summary>
        /// Turning rate for Q and E while the right mouse button is not held. Holding E for 0.5 s
        /// turns the input facing by 67.5 degrees.
        /// </summary>
        private const float KeyboardTurnDegreesPerSecond = 135f;
        /// <summary>
        /// Length of the single RaycastHit buffer shared by ground targeting, pointer picking and
        /// line-of-sight tests. A cast reports at most this many hits and overwrites the previous
        /// results, so each caller finishes reading before the next cast.
        /// </summary>
        private const int MaximumTargetingRayHits = 24;
        /// <summary>
        /// Distance in metres beyond which ValidateSelectionState reports the focus as out of range
        /// to FocusRetentionState, which then decides whether the focus is dropped.
        /// </summary>
        private const float MaximumFocusRetentionDistance = 60f;
        /// <summary>
        /// Largest straight-line distance in metres, between transform positions, at which a
        /// hovered interactable shows the available cursor and accepts a right-click request.
        /// </summary>
        private const float InteractionRangeMetres = 3.5f;

        [Header("Development server")]
        [SerializeField] private string _serverAddress = "203.0.113.10";
        /// <summary>
        /// Replaced by --mmo-port when that argument parses to a value from 1 to 65535; otherwise
        /// the serialized value stays.
        /// </summary>
        [SerializeField, Min(1f)] private int _serverPort = 7777;
        /// <summary>
        /// Seconds without a validated server datagram after which a not-yet-connected attempt is
        /// shown as failed, as measured by _serverResponseLiveness.
        /// </summary>
        [SerializeField, Min(1f)] private float _connectionTimeoutSeconds = 4f;
        /// <summary>
        /// The same measure once connected. Exceeding it shows the connection-lost dialog and
        /// disposes the client.
        /// </summary>
        [SerializeField, Min(1f)] private float _connectionLostTimeoutSeconds = 3f;

        [Header("Development network simulation")]
        [SerializeField, Range(0f, 1f)] private float _outgoingPacketLoss;
        [SerializeField, Range(0f, 1f)] private float _outgoingPacketDuplication;
        [SerializeField, Range(0f, 1f)] private float _outgoingPacketReordering;

        [Header("Scene references")]
        [SerializeField] private Transform _simulationTransform;
        /// <summary>
        /// Deactivated once the local player view exists. It is left alone when it is this object's
        /// transform, because deactivating that GameObject would also disable this component.
        /// </summary>
        [SerializeField] private Transform _renderTransform;

        [Header("Connection UI")]
        [SerializeField] private DevelopmentConnectionFailureDialog _connectionFailureDialog;
        /// <summary>
        /// Found on Camera.main or added in OnEnable. It supplies yaw, pitch and mouse-button state
        /// to input and follows the local player view. Its pointer handling is blocked during
        /// ground targeting and while an in-range interactable is hovered.
        /// </summary>
        [SerializeField] private DevelopmentMmoCameraController _cameraController;

        /// <summary>
        /// Player views keyed by connection id. Capacity is preset to the protocol maximum so
        /// normal replication does not grow the dictionary.
        /// </summary>
        private readonly Dictionary<ulong, DevelopmentPlayerView> _playerViews = new Dictionary<ulong, DevelopmentPlayerView>(ProtocolConstants.MaxReplicatedPlayers);
        /// <summary>
        /// Scratch list reused by RemoveStalePlayerViews. Stale keys are collected first and
        /// removed afterwards, because a Dictionary cannot be modified while it is being
        /// enumerated.
        /// </summary>
        private readonly List<ulong> _stalePlayerIds = new List<ulong>(ProtocolConstants.MaxReplicatedPlayers);
        /// <summary>
        /// Newly created player views waiting for PrepareCombatVisuals.
        /// PreparePendingPlayerCombatVisuals drains at most two per frame, and the queue is emptied
        /// whenever player views are cleared.
        /// </summary>
        private readonly Queue<DevelopmentPlayerView> _pendingPlayerCombatVisuals = new Queue<DevelopmentPlayerView>(ProtocolConstants.MaxReplicatedPlayers);
        /// <summary>
        /// NPC views keyed by snapshot EntityId, removed through the same revision stamping as
        /// player views.
        /// </summary>
        private readonly Dictionary<ulong, DevelopmentNpcView> _npcViews = new Dictionary<ulong, DevelopmentNpcView>(ProtocolConstants.MaxReplicatedNpcs);
        private readonly List<ulong> _staleNpcIds = new List<ulong>(ProtocolConstants.MaxReplicatedNpcs);
        /// <summary>
        /// Rebuilt on every Tab press by AddTabCandidate, then sorted by rank. It holds either only
        /// front-tier candidates or, when none exist, every other valid candidate.
        /// </summary>
        private readonly List<RankedTabTarget> _tabTargetCandidates = new List<RankedTabTarget>(ProtocolConstants.MaxReplicatedPlayers + ProtocolConstants.MaxReplicatedNpcs);
        /// <summary>
        /// Active area effect views keyed by EffectId. A view leaving this map returns to
        /// _areaEffectViewPool instead of being destroyed, except in ClearAreaEffectViews.
        /// </summary>
        private readonly Dictionary<uint, DevelopmentFrozenRainView> _areaEffectViews =
            new Dictionary<uint, DevelopmentFrozenRainView>(ProtocolConstants.MaxReplicatedAreaEffects);
        /// <summary>
        /// Idle area effect views, filled by one prewarmed view per frame and by stale views. A
        /// view is popped from here before a new one is created.
        /// </summary>
        private readonly Stack<DevelopmentFrozenRainView> _areaEffectViewPool = new Stack<DevelopmentFrozenRainView>(ProtocolConstants.MaxReplicatedAreaEffects);
        private readonly List<uint> _staleAreaEffectIds = new List<uint>(ProtocolConstants.MaxReplicatedAreaEffects);
        private readonly RaycastHit[] _targetingRayHits = new RaycastHit[MaximumTargetingRayHits];
        /// <summary>
        /// Receives each new snapshot frame's world tick and advances every frame to give the tick
        /// at which remote players, NPCs and area effects are sampled. Reset on enable and on each
        /// connection attempt.
        /// </summary>
        private readonly RemotePlaybackClock _remotePlaybackClock = new RemotePlaybackClock();
        /// <summary>
        /// Counts the sample modes reported by remote player views and by NPC views with
        /// motion-bearing state. Read by CaptureAutomationSnapshot and the diagnostics overlay.
        /// </summary>
        private readonly RemotePresentationTelemetry _remotePresentationTelemetry = new RemotePresentationTelemetry();
        /// <summary>
        /// Tracks the count of validated server datagrams over time. EvaluateConnectionHealth asks
        /// it whether the connect timeout or the lost-connection timeout has passed.
        /// </summary>
        private readonly ServerResponseLivenessTracker _serverResponseLiveness = new ServerResponseLivenessTracker();
        private readonly ClientFrameProfiler _clientProfiler = new ClientFrameProfiler();
        /// <summary>
        /// Surface normal of the last ground hit, passed to the indicator. Starts as up until the
        /// first hit.
        /// </summary>
        private Vector3 _groundTargetNormal = Vector3.up;
        /// <summary>
        /// Read only by OnGUI; set from outside through SetDevelopmentHudVisible.
        /// </summary>
        private bool _developmentHudVisible = true;

        private DevelopmentProtocolClient _client;
        private DevelopmentClientDiagnosticsOverlay _diagnosticsOverlay;
        private DevelopmentClientDiagnosticsOverlayHost _diagnosticsOverlayHost;
        private DevelopmentCombatLabArenaView _arenaView;
        private IPAddress _parsedServerAddress;
        private Transform _playersRoot;
        private Transform _npcsRoot;
        private Transform _areaEffectsRoot;
        private DevelopmentPlayerView _localPlayerView;
        private DevelopmentGroundTargetIndicator _groundTargetIndicator;
        /// <summary>
        /// Unscaled seconds not yet consumed by ticks. After each frame it is below one tick, and
        /// its fraction moves presentation ahead of the last simulated tick.
        /// </summary>
        private double _tickAccumulator;
        private double _connectionAttemptStartedAt;
        private double _lastServerResponseAt;
        /// <summary>
        /// Value of ReceivedSnapshotFrames when snapshots were last applied. It is also the
        /// revision stamped on every view seen in that frame, so views carrying an older stamp are
        /// treated as stale.
        /// </summary>
        private ulong _lastAppliedSnapshotFrameRevision;
        /// <summary>
        /// Value of ReceivedAdmissionStatuses last handled. A change means a new admission status
        /// arrived, which is evaluated once.
        /// </summary>
        private ulong _lastAdmissionStatusRevision;
        /// <summary>
        /// Facing sent with each tick, in degrees kept within 0 to 360. It follows the camera while
        /// the right mouse button is held and Q/E otherwise, and is seeded from the local player's
        /// first server snapshot.
        /// </summary>
        private float _inputFacingYawDegrees;
        /// <summary>
        /// CaptureFrameInput ORs jump and dash presses in here, and the first tick that sends them
        /// clears them. A press on a frame without a tick is therefore not lost.
        /// </summary>
        private MovementButtons _latchedButtons;
        /// <summary>
        /// False until the first local snapshot seeds the facing. Reset on each connection attempt
        /// so a new session reseeds it.
        /// </summary>
        private bool _hasInputFacingYaw;
        /// <summary>
        /// Becomes true on the first connected health check. That switches from the connect timeout
        /// to the lost-connection timeout and hides the queue panel once.
        /// </summary>
        private bool _wasConnected;
        private string _startupError;
        private string _connectionFailureMessage;
        /// <summary>
        /// Total of dropped catch-up ticks. It is reset only in OnEnable, so it spans connection
        /// attempts.
        /// </summary>
        private int _discardedCatchUpTicks;
        /// <summary>
        /// PortalTraversalSerial of the previous prediction. A different value on a later frame
        /// means the local player crossed a portal.
        /// </summary>
        private uint _lastLocalPortalTraversalSerial;
        /// <summary>
        /// Predicted position of the previous frame, used for the world delta of a portal crossing.
        /// Meaningful only while _hasPredictedPosition is true.
        /// </summary>
        private Vector3 _lastPredictedPosition;
        private bool _hasPredictedPosition;
        private bool _isGroundTargeting;
        private Vector3 _groundTargetPosition;
        private bool _groundTargetIsValid;
        /// <summary>
        /// Current target and focus; either may be null. Both are assigned only in SetTarget,
        /// SetFocus and ForgetSelectionTarget, and the setters store a non-selectable unit as null.
        /// </summary>
        private DevelopmentUnitSelectionTarget _target;
        private DevelopmentUnitSelectionTarget _focus;
        /// <summary>
        /// Decides, together with the focus's selectability, liveness and range, whether the focus
        /// survives. Begun when a focus is set and cleared when it is removed.
        /// </summary>
        private FocusRetentionState _focusRetention;
        /// <summary>
        /// Set once the current Tab press has found a front-tier candidate; later non-front
        /// candidates are then rejected.
        /// </summary>
        private bool _hasPrimaryTabCandidates;
        /// <summary>
        /// Hovered unit that offers an interaction; null when nothing interactable is under the
        /// pointer.
        /// </summary>
        private DevelopmentUnitSelectionTarget _hoveredInteractionTarget;
        private DevelopmentInteractionCursor _interactionCursor;
        /// <summary>
        /// Open state of the shop or auction window drawn in OnGUI. It is opened only by a
        /// successful interaction result whose kind is not Door.
        /// </summary>
        private bool _interactionWindowOpen;
        private NpcInteractionKind _openInteractionKind;
        private string _openInteractionNpcName;
        private string _interactionStatusMessage;
        /// <summary>
        /// Time.unscaledTime until which _interactionStatusMessage is drawn.
        /// </summary>
        private float _interactionStatusUntil;
        private GUIStyle _richLabelStyle;
        /// <summary>
        /// Incremented on each OnGUI call while the HUD is visible.
        /// </summary>
        private ulong _runtimeHudDrawCalls;
        /// <summary>
        /// Area effect views created since the last ClearAreaEffectViews, both prewarmed and on
        /// demand. Reaching MaxReplicatedAreaEffects stops PrepareAreaEffectViewPool from creating
        /// more.
        /// </summary>
        private int _createdAreaEffectViewCount;

        /// <summary>
        /// True only while a client exists and reports a completed connection. It is false during
        /// the login queue and after a failure.
        /// </summary>
        public bool IsConnected => _client != null && _client.IsConnected;
        public ulong ReceivedSnapshots => _client?.ReceivedSnapshots ?? 0;
        public int ReplicatedPlayerCount => _playerViews.Count;
        public int ReplicatedNpcCount => _npcViews.Count;
        public int ReplicatedAreaEffectCount => _areaEffectViews.Count;
        public bool IsArenaReady => _arenaView != null && _arenaView.IsBuilt;
        /// <summary>
        /// Becomes true once every queued player view has prepared combat visuals, area effect
        /// views have reached the protocol maximum, and floating combat text is prepared. Each of
        /// these advances a little per frame inside UpdateNetworkClient, so it turns true only
        /// after several frames with a client.
        /// </summary>
        public bool AreStressPresentationResourcesReady =>
            _pendingPlayerCombatVisuals.Count == 0 &&
            _createdAreaEffectViewCount >= ProtocolConstants.MaxReplicatedAreaEffects &&
            DevelopmentFloatingCombatText.IsFullyPrepared;
        /// <summary>
        /// Walks only active area effect views, not the pool. Unity's overloaded null check skips
        /// views whose objects were destroyed.
        /// </summary>
        public bool HasRenderableFrozenRain
        {
            get
            {
                foreach (DevelopmentFrozenRainView view in _areaEffectViews.Values)
                {
                    if (view != null && view.IsRenderable)
                    {
                        return true;
                    }
                }

                return false;
            }
        }
        /// <summary>
        /// Returns the first non-empty shader name among active views, or an empty string when
        /// there is none. When views report different names, dictionary order decides which one is
        /// returned.
        /// </summary>
        public string FrozenRainParticleShaderName
        {
            get
            {
                foreach (DevelopmentFrozenRainView view in _areaEffectViews.Values)
                {
                    if (view != null && !string.IsNullOrEmpty(view.ParticleShaderName))
                    {
                        return view.ParticleShaderName;
                    }
                }

                return string.Empty;
            }
        }
        /// <summary>
        /// Off when no overlay exists yet.
        /// </summary>
        public ClientDiagnosticsView DiagnosticsView => _diagnosticsOverlay?.View ?? ClientDiagnosticsView.Off;
        public ulong RuntimeHudDrawCalls => _runtimeHudDrawCalls;
        /// <summary>
        /// Phase timings of the overlay's newest history entry, or default timings without an
        /// overlay.
        /// </summary>
        public ClientPhaseTimings LatestClientPhaseTimings => _diagnosticsOverlay?.History.Latest.PhaseTimings ?? default;
        public bool IsShowingConnectionFailure => _connectionFailureDialog != null && _connectionFailureDialog.IsVisible;

        /// <summary>Begins a bounded diagnostics projection without display-driven telemetry routing.</summary>
        public void BeginAutomatedDiagnosticsCapture()
        {
            // This may be called before OnEnable has created the overlay, so the overlay is built
            // here on demand around the shared profiler.
            if (_diagnosticsOverlay == null)
            {
                _diagnosticsOverlay = new DevelopmentClientDiagnosticsOverlay(_clientProfiler);
            }

            _diagnosticsOverlay.BeginAutomatedCapture();
            EnsureDiagnosticsOverlayHost();
            // Keeps the host hidden so capture runs without drawing the overlay.
            _diagnosticsOverlayHost.SetVisible(false);
        }

        /// <summary>
        /// Exposes only the counters and sample statistics needed by automated orchestration.
        /// No text body, event argument, tick, timestamp, or protocol/session identifier is projected.
        /// </summary>
        public DevelopmentClientAutomationSnapshot CaptureAutomationSnapshot()
        {
            // Every client-derived value falls back to zero while no client exists, for example
            // between a failure and a retry. View counts and GC figures are taken regardless.
            RemoteSnapshotAgeMetrics ages = _client?.RemoteSnapshotAges;
            return new DevelopmentClientAutomationSnapshot(
                _client?.ReceivedSnapshotFrames ?? 0,
                _client?.DroppedIncompleteSnapshotFrames ?? 0,
                _client?.ReceiveBudgetExhaustions ?? 0,
                _client?.PredictionCorrections ?? 0,
                _discardedCatchUpTicks,
                GC.CollectionCount(0),
                _remotePresentationTelemetry.HeldBeforeOldestSamples,
                _remotePresentationTelemetry.InterpolatedSamples,
                _remotePresentationTelemetry.ExtrapolatedSamples,
                _remotePresentationTelemetry.FrozenSamples,
                _remotePresentationTelemetry.UnavailableSamples,
                ages?.LatestP95AgeTicks ?? 0,
                ages?.LatestMaximumAgeTicks ?? 0,
                _playerViews.Count,
                _npcViews.Count,
                GC.GetTotalMemory(false));
        }

        /// <summary>
        /// Shows or hides the immediate-mode runtime HUD. It is visible by default.
        /// </summary>
        public void SetDevelopmentHudVisible(bool visible)
        {
            // Ticking, replication and diagnostics continue while the HUD is hidden.
            _developmentHudVisible = visible;
        }

        private void OnEnable()
        {
            // Keeps Update running while the window is unfocused, so polling and ticking continue
            // in the background.
            Application.runInBackground = true;
            Application.targetFrameRate = TargetClientFrameRate;
            // Must run before BeginConnectionAttempt at the end of this method, so the
            // command-line address and port apply to the first attempt.
            ApplyCommandLineOverrides();
            _startupError = string.Empty;
            _connectionFailureMessage = string.Empty;
            _tickAccumulator = 0.0;
            _discardedCatchUpTicks = 0;
            // The clock and telemetry are reset here as well as in BeginConnectionAttempt, so a
            // re-enabled component starts without samples from an earlier session.
            _remotePlaybackClock.Reset();
            _remotePresentationTelemetry.Reset();
            _hasPredictedPosition = false;
            // Created here only if BeginAutomatedDiagnosticsCapture or CycleDiagnosticsView has
            // not already built it. Its history is cleared either way.
            if (_diagnosticsOverlay == null) _diagnosticsOverlay = new DevelopmentClientDiagnosticsOverlay(_clientProfiler);
            _diagnosticsOverlay.Reset();
            EnsureDiagnosticsOverlayHost();

            if (_simulationTransform == null)
            {
                _simulationTransform = transform;
            }

            // These helpers create whatever the scene lacks. They must run before
            // BeginConnectionAttempt, because an invalid address or a failing client constructor
            // shows the failure dialog at once, and new views need their roots and the camera
            // controller.
            EnsureConnectionFailureDialog();
            EnsureCameraController();
            EnsurePlayersRoot();
            EnsureNpcsRoot();
            EnsureAreaEffectsRoot();
            EnsureGroundTargetIndicator();
            // A fresh cursor is created per enable; OnDisable disposes it.
            _interactionCursor = new DevelopmentInteractionCursor();
            _arenaView = DevelopmentCombatLabArenaView.EnsureExists();
            BeginConnectionAttempt();
        }

        private void Update()
        {
            CaptureDiagnosticsInput();
            _clientProfiler.BeginFrame();
            // While no connected client exists, the arena is driven by wall-clock time divided by
            // the tick length, so it keeps animating. UpdateRemotePresentation, which runs later
            // in any frame with a client, sets the arena tick again.
            if (_client == null || !_client.IsConnected) _arenaView?.SetSimulationTick(Time.realtimeSinceStartupAsDouble / FixedTickSeconds);
            // With no client, as after a failure or an invalid address, only diagnostics are
            // observed. Input, ticking and replication wait for a retry.
            if (_client == null) { ObserveDiagnosticsFrame(); return; }
            try
            {
                _clientProfiler.BeginPhase(ClientProfilerPhase.Input);
                CaptureFrameInput();
                UpdateNetworkClient();
                _clientProfiler.BeginPhase(ClientProfilerPhase.CombatAndInteraction);
                DrainCombatEvents();
                DrainInteractionResults();
            }
            catch (Exception exception)
            {
                // An exception anywhere in input, networking or event draining is logged and
                // turned into a connection failure, which disposes the client. The finally block
                // still closes the profiler phase and records the frame.
                Debug.LogException(exception, this);
                PresentConnectionFailure(
                    "Verbindungsfehler",
                    "Beim Aufbau der Serververbindung ist ein interner Netzwerkfehler aufgetreten.");
            }
            finally
            {
                _clientProfiler.EndPhase();
                ObserveDiagnosticsFrame();
            }
        }

        private void UpdateNetworkClient()
        {
            _clientProfiler.BeginPhase(ClientProfilerPhase.NetworkReceive);
            // Receives a bounded number of datagrams before any tick, so the ticks and replication
            // below work from the newest data received this frame.
            _client.Poll(DevelopmentProtocolClient.MaximumDatagramsPerPoll);
            _clientProfiler.BeginPhase(ClientProfilerPhase.SimulationAndSend);
            // Facing is updated once per frame before the tick loop. Every catch-up tick of the
            // frame therefore sends the same yaw and pitch.
            UpdateDesiredFacing();
            // Unscaled time keeps the tick rate independent of Time.timeScale.
            _tickAccumulator += Time.unscaledDeltaTime;
            // If the accumulator holds 2.3 ticks of time, two ticks run here and 0.3 tick stays.
            // The loop never runs more than MaximumCatchUpTicksPerFrame times.
            for (int step = 0; _tickAccumulator >= FixedTickSeconds && step < MaximumCatchUpTicksPerFrame; step++)
            {
                // Movement is read for each tick, but key state cannot change within a frame, so
                // catch-up ticks repeat the same axes.
                Vector2 movement = ReadMovement();
                // The latched buttons go out only with the first tick of the frame and are then
                // cleared, so later catch-up ticks in the same frame carry no jump or dash. If no
                // tick runs, the presses stay latched for the next frame.
                ushort queuedButtons = (ushort)_latchedButtons;
                _latchedButtons = MovementButtons.None;
                _client.Tick(
                    ToNetworkAxis(movement.x),
                    ToNetworkAxis(movement.y),
                    ToNetworkYaw(_inputFacingYawDegrees),
                    ToNetworkPitch(_cameraController.PitchDegrees),
                    queuedButtons);
                _tickAccumulator -= FixedTickSeconds;
            }
            // Time beyond the cap is dropped. With 6.4 ticks accumulated, four ticks run and leave
            // 2.4, so two ticks are counted as discarded and the modulo keeps the 0.4 tick
            // fraction.
            if (_tickAccumulator >= FixedTickSeconds)
            {
                int discarded = (int)(_tickAccumulator / FixedTickSeconds);
                _discardedCatchUpTicks += discarded;
                _client.SessionDiagnostics.ObserveDiscardedCatchUpTicks(discarded);
                _tickAccumulator %= FixedTickSeconds;
            }

            _clientProfiler.BeginPhase(ClientProfilerPhase.Replication);
            // Replication runs after the ticks, so views and selection reflect the newest snapshot
            // frame before prediction and presentation read them.
            ApplyReplicatedPlayers();
            // These three steps each do a bounded amount of preparation per frame: up to two
            // player views, one area effect view and one PrepareOne call. Setup cost is thereby
            // spread across frames.
            PreparePendingPlayerCombatVisuals();
            PrepareAreaEffectViewPool();
            PrepareFloatingCombatTextPool();
            _clientProfiler.BeginPhase(ClientProfilerPhase.LocalPrediction);
            // Runs after replication so the predicted pose overwrites the snapshot pose just
            // applied to the local view.
            ApplyLocalPrediction();
            _clientProfiler.BeginPhase(ClientProfilerPhase.Presentation);
            UpdateRemotePresentation();
            _clientProfiler.BeginPhase(ClientProfilerPhase.ConnectionHealth);
            // Kept last because a failure here disposes and nulls the client, and nothing after it
            // in this method uses the client.
            EvaluateConnectionHealth();
        }

        private void OnDisable()
        {
            if (_connectionFailureDialog != null)
            {
                // Unsubscribing keeps a disabled component from receiving Retry or Quit events.
                // EnsureConnectionFailureDialog subscribes again on the next enable.
                _connectionFailureDialog.RetryRequested -= RetryConnection;
                _connectionFailureDialog.QuitRequested -= QuitGame;
                _connectionFailureDialog.Hide();
                _connectionFailureDialog.HideQueue();
            }
            // All views are destroyed, including the area effect pool, so a later enable rebuilds
            // everything from fresh snapshots.
            CloseClient();
            ClearPlayerViews();
            ClearNpcViews();
            ClearAreaEffectViews();
            EndGroundTargeting();
            _interactionCursor?.Dispose();
            _interactionCursor = null;
            _diagnosticsOverlay?.Reset();
            _diagnosticsOverlayHost?.SetVisible(false);
        }

        private void OnApplicationQuit()
        {
            // CloseClient tolerates a null client, so running it here and again in OnDisable does
            // nothing extra.
            CloseClient();
        }

        private void OnGUI()
        {
            if (!_developmentHudVisible) return;
            // OnGUI can run more than once per frame for layout and repaint events, so this counts
            // GUI calls rather than frames.
            _runtimeHudDrawCalls++;
            DrawDevelopmentGui();
        }
        private void DrawDevelopmentGui()
        {
            // This rectangle and the unit frame rectangles below are repeated in
            // IsPointerOverRuntimeGui. Both places must change together, or clicks on the HUD will
            // also select units in the world.
            GUILayout.BeginArea(new Rect(16f, 16f, 470f, 320f), GUI.skin.box);
            GUILayout.Label("<b>MMO Combat Lab</b>", RichLabelStyle);
            GUILayout.Label("Transport: DEVELOPMENT UDP – unencrypted / not production-safe");
            GUILayout.Label($"Server: {_serverAddress}:{_serverPort}");

            if (!string.IsNullOrEmpty(_startupError))
            {
                GUILayout.Label("Error: " + _startupError);
            }
            else if (_client == null)
            {
                // With no client, either the failure dialog is waiting for Retry or Quit, or
                // nothing is running.
                GUILayout.Label(IsShowingConnectionFailure
                    ? "State: waiting for player decision"
                    : "State: stopped");
                if (!string.IsNullOrEmpty(_connectionFailureMessage))
                {
                    GUILayout.Label("Last failure: " + _connectionFailureMessage);
                }
            }
            else
            {
                AdmissionStatus admission = _client.LatestAdmissionStatus;
                // The client counts as queued only when it is not yet connected, has received at
                // least one admission status, and the latest status is a login in the Queued
                // state.
                bool queued = !_client.IsConnected &&
                              _client.ReceivedAdmissionStatuses > 0 &&
                              admission.Kind == AdmissionKind.Login &&
                              admission.State == AdmissionState.Queued;
                // State priority: connected first, then login queue, then a recorded transport
                // socket error, and otherwise still connecting.
                string state = _client.IsConnected
                    ? "connected"
                    : queued
                        ? "login queue"
                        : _client.LastTransportSocketError.HasValue
                            ? "server unavailable (retrying)"
                            : "connecting";
                GUILayout.Label("State: " + state);
                if (queued)
                {
                    // A wait of 650 ms shows as under one second; 2500 ms shows as about 2.5 s.
                    string estimate = admission.EstimatedWaitMilliseconds < 1000
                        ? "< 1 s"
                        : $"~{admission.EstimatedWaitMilliseconds / 1000f:F1} s";
                    GUILayout.Label("Login-Warteschlange: " +
                                   $"{admission.QueuePosition}/" +
                                   $"{admission.QueueDepth} | " +
                                   "geschätzt " + estimate);
                }
                GUILayout.Label($"Connection: {_client.ConnectionId} | " +
                               $"Server tick: {_client.EstimatedServerTick}");
                GUILayout.Label($"Players: {_playerViews.Count} | " +
                               $"NPCs: {_npcViews.Count} | " +
                               $"Snapshot frames: {_client.ReceivedSnapshotFrames} | " +
                               $"incomplete: {_client.DroppedIncompleteSnapshotFrames}");
                GUILayout.Label($"RTT: {_client.PacketRttMilliseconds:F1} ms | " +
                               $"Prediction corrections: {_client.PredictionCorrections} " +
                               $"({_client.LastPredictionCorrectionMillimetres:F1} mm)");
                GUILayout.Label("Simulated loss/dup/reorder: " +
                               $"{_client.SimulatedDroppedPackets}/" +
                               $"{_client.SimulatedDuplicatedPackets}/" +
                               $"{_client.SimulatedReorderedPackets}");
                GUILayout.Label($"Discarded local catch-up ticks: {_discardedCatchUpTicks}");
            }

            GUILayout.Label("WASD move | Q/E turn | Space jump | Ctrl dash | 1 axe swipe | 2 frozen rain");
            GUILayout.Label("LMB free camera | RMB steer | LMB+RMB move forward | Wheel zoom");
            GUILayout.Label("LMB target | Tab next hostile | F focus/select | Shift+F clear focus | RMB interact");
            if (_isGroundTargeting) GUILayout.Label("Frozen Rain: LMB place | RMB/Esc cancel");
            GUILayout.EndArea();

            // Unit frames sit 8 pixels below the diagnostics panel when it is visible, otherwise
            // 16 pixels from the top. IsPointerOverRuntimeGui uses the same rule.
            float overlayBottom = _diagnosticsOverlay != null && _diagnosticsOverlay.IsVisible ? _diagnosticsOverlay.GetPanelRect(Screen.width).yMax + 8f : 16f;
            // The target and focus frames are each 102 pixels high and start 110 pixels apart.
            // Together they span the 212-pixel block that IsPointerOverRuntimeGui tests.
            DrawUnitFrame(new Rect(Screen.width - 336f, overlayBottom, 320f, 102f), "Ziel", _target, new Color(1f, 0.78f, 0.08f));
            DrawUnitFrame(new Rect(Screen.width - 336f, overlayBottom + 110f, 320f, 102f), "Fokus", _focus, new Color(0.12f, 0.95f, 0.28f));
            DrawInteractionWindow();
            // Status messages expire by unscaled time, and an empty message is not drawn.
            if (!string.IsNullOrEmpty(_interactionStatusMessage) && Time.unscaledTime < _interactionStatusUntil)
            {
                GUI.Box(new Rect((Screen.width - 440f) * 0.5f, Screen.height - 90f, 440f, 52f), _interactionStatusMessage);
            }
        }

        /// <summary>
        /// Local-only presentation change; no input byte or protocol field represents F11.
        /// </summary>
        public void CycleDiagnosticsView()
        {
            if (_diagnosticsOverlay == null) _diagnosticsOverlay = new DevelopmentClientDiagnosticsOverlay(_clientProfiler);
            // Cycling is local only; the host's visibility follows the overlay's new state.
            _diagnosticsOverlay.Cycle();
            EnsureDiagnosticsOverlayHost();
            _diagnosticsOverlayHost.SetVisible(_diagnosticsOverlay.IsVisible);
        }

        public void RetryConnection()
        {
            // Rebuilds everything from scratch; BeginConnectionAttempt disposes any existing
            // client first.
            BeginConnectionAttempt();
        }

        public void QuitGame()
        {
            Application.Quit();
        }

        /// <summary>
        /// Local automation only: queues the same ground-point ability command used by the "2" keyboard path.
        /// </summary>
        public bool TryQueueSmokeFrozenRain()
        {
            // Needs a connected client whose latest snapshot belongs to its own connection,
            // because the target point is derived from the local player's authoritative position
            // and facing.
            if (_client == null || !_client.IsConnected || _client.LatestSnapshot.ConnectionId != _client.ConnectionId) return false;
            PlayerSnapshot snapshot = _client.LatestSnapshot;
            float yawRadians = YawToDegrees(snapshot.FacingYaw) * Mathf.Deg2Rad;
            // Offsets the point by 4000 mm along the facing, using sine for X and cosine for Z.
            // Yaw 0 points along +Z; yaw 90 degrees adds 4000 to X and leaves Z unchanged. Y stays
            // at the player's height.
            int targetX = snapshot.PositionXMillimetres + Mathf.RoundToInt(Mathf.Sin(yawRadians) * 4000f);
            int targetZ = snapshot.PositionZMillimetres + Mathf.RoundToInt(Mathf.Cos(yawRadians) * 4000f);
            _client.QueueAbilityCommand(AbilityId.FrozenRain, AbilityCommandTargetKind.GroundPoint, targetX, snapshot.PositionYMillimetres, targetZ);
            return true;
        }

        private void CaptureFrameInput()
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard != null)
            {
                // Edge-triggered presses are ORed into the latch, so a press survives a frame that
                // runs no tick.
                if (keyboard.spaceKey.wasPressedThisFrame) _latchedButtons |= MovementButtons.JumpPressed;
                if (keyboard.leftCtrlKey.wasPressedThisFrame || keyboard.rightCtrlKey.wasPressedThisFrame) _latchedButtons |= MovementButtons.DashPressed;
                if (keyboard.digit1Key.wasPressedThisFrame || keyboard.numpad1Key.wasPressedThisFrame)
                {
                    // The axe swipe is suppressed while ground targeting, so key 1 cannot fire
                    // during placement.
                    if (!_isGroundTargeting && _client != null && _client.IsConnected)
                        _client.QueueAbilityCommand(AbilityId.AxeSwipe, AbilityCommandTargetKind.None, 0, 0, 0);
                }
                if (keyboard.digit2Key.wasPressedThisFrame || keyboard.numpad2Key.wasPressedThisFrame)
                {
                    // Pressing 2 again while already targeting calls BeginGroundTargeting again,
                    // which resets validity and keeps targeting on.
                    if (_client != null && _client.IsConnected) BeginGroundTargeting();
                }
                // Escape closes the window only when ground targeting is off. Because this check
                // runs before EndGroundTargeting below, one Escape while targeting cancels
                // targeting and leaves an open window open.
                if (!_isGroundTargeting && keyboard.escapeKey.wasPressedThisFrame && _interactionWindowOpen)
                {
                    _interactionWindowOpen = false;
                }
                if (_isGroundTargeting && keyboard.escapeKey.wasPressedThisFrame) EndGroundTargeting();
                // Tab and F are ignored during ground targeting.
                if (!_isGroundTargeting && keyboard.tabKey.wasPressedThisFrame) CycleTabTarget();
                if (!_isGroundTargeting && keyboard.fKey.wasPressedThisFrame)
                {
                    bool shift = keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed;
                    HandleFocusKey(shift);
                }
            }
            // Captured after the key handling. A frame in which key 2 began targeting, or in which
            // targeting ends by placement or right-click cancel, skips unit pointer interaction,
            // so the same click cannot also select a unit or send an interaction request.
            bool wasGroundTargeting = _isGroundTargeting;
            UpdateGroundTargeting();
            if (!wasGroundTargeting) UpdateUnitPointerInteraction();
        }


        private void CaptureDiagnosticsInput()
        {
            Keyboard keyboard = Keyboard.current;
            // Read before Update's client check, so F11 works while no client exists.
            if (keyboard != null && keyboard.f11Key.wasPressedThisFrame) CycleDiagnosticsView();
        }

        private void ObserveDiagnosticsFrame()
        {
            if (_client != null)
            {
                // Skipped without a client; the overlay below still observes the frame with a null
                // client.
                _client.SessionDiagnostics.ObserveRenderedFrame(
                    Time.unscaledDeltaTime,
                    GC.GetTotalMemory(false),
                    GC.CollectionCount(0),
                    GC.CollectionCount(1),
                    GC.CollectionCount(2));
                _client.SessionDiagnostics.ObserveVisibility(
                    _playerViews.Count,
                    _npcViews.Count,
                    _areaEffectViews.Count);
            }

            _diagnosticsOverlay?.ObserveFrame(Time.unscaledDeltaTime, Time.realtimeSinceStartupAsDouble, _client,
                _playerViews.Count, _npcViews.Count, _discardedCatchUpTicks, _remotePresentationTelemetry);
        }
        private void UpdateDesiredFacing()
        {
            // While the right mouse button steers, the facing copies the camera yaw and Q/E are
            // ignored for the frame.
            if (_cameraController.IsRightMouseHeld)
            {
                _inputFacingYawDegrees = _cameraController.YawDegrees;
                _hasInputFacingYaw = true;
                return;
            }

            Keyboard keyboard = Keyboard.current;
            if (keyboard == null) return;
            // Q and E cancel each other when both are held.
            float turn = (keyboard.eKey.isPressed ? 1f : 0f) - (keyboard.qKey.isPressed ? 1f : 0f);
            // Holding E for 0.5 s from 350 degrees gives 417.5, which Repeat wraps to 57.5.
            _inputFacingYawDegrees = Mathf.Repeat(
                _inputFacingYawDegrees + turn * KeyboardTurnDegreesPerSecond * Time.unscaledDeltaTime,
                360f);
        }

        private Vector2 ReadMovement()
        {
            Keyboard keyboard = Keyboard.current;
            float horizontal = 0f;
            // Holding both mouse buttons counts as forward input of 1 before the keys are added.
            float vertical = _cameraController.IsMouseChordHeld ? 1f : 0f;
            if (keyboard != null)
            {
                horizontal = (keyboard.dKey.isPressed || keyboard.rightArrowKey.isPressed ? 1f : 0f) -
                             (keyboard.aKey.isPressed || keyboard.leftArrowKey.isPressed ? 1f : 0f);
                vertical += (keyboard.wKey.isPressed || keyboard.upArrowKey.isPressed ? 1f : 0f) -
                            (keyboard.sKey.isPressed || keyboard.downArrowKey.isPressed ? 1f : 0f);
            }
            // ClampMagnitude caps combined input. W plus D gives (1, 1), returned as about (0.707,
            // 0.707). The mouse chord plus W gives 2 forward, clamped to 1, while the chord plus S
            // cancels to 0.
            return Vector2.ClampMagnitude(new Vector2(horizontal, vertical), 1f);
        }

        private void ApplyReplicatedPlayers()
        {
            // ReceivedSnapshotFrames acts as a revision. When no new frame has arrived since the
            // last call, nothing is applied and views keep their stamps.
            if (_client.ReceivedSnapshotFrames == _lastAppliedSnapshotFrameRevision) return;
            _lastAppliedSnapshotFrameRevision = _client.ReceivedSnapshotFrames;
            // A new snapshot frame counts as a server response.
            _lastServerResponseAt = Time.realtimeSinceStartupAsDouble;
            _remotePlaybackClock.ObserveSnapshot(_client.LatestWorldSnapshotTick, _lastServerResponseAt);

            for (int index = 0; index < _client.PlayerCount; index++)
            {
                PlayerSnapshot snapshot = _client.GetPlayerSnapshot(index);
                bool isLocal = snapshot.ConnectionId == _client.ConnectionId;
                DevelopmentPlayerView view = GetOrCreatePlayerView(snapshot.ConnectionId, isLocal);
                // Only the local player's first snapshot in a session seeds the facing, because
                // each connection attempt clears _hasInputFacingYaw.
                if (isLocal && !_hasInputFacingYaw)
                {
                    // First server facing seeds the camera/input source; later local predictions never snap it.
                    _inputFacingYawDegrees = YawToDegrees(snapshot.FacingYaw);
                    _cameraController.SetYaw(_inputFacingYawDegrees);
                    _hasInputFacingYaw = true;
                }
                MovementState prediction = _client.PredictedLocalMovement;
                // Every view receives the predicted local movement, but only the local view, and
                // only while a prediction exists, is told to use it.
                view.ApplySnapshot(in snapshot, isLocal && _client.HasPredictedLocalMovement, in prediction);
                // Stamping each seen view with the current revision is what keeps it out of the
                // stale removal below.
                view.MarkObservedSnapshotFrame(_lastAppliedSnapshotFrameRevision);
            }
            // Removal runs after every player of the frame has been stamped. A player missing from
            // this frame loses its view and any selection pointing at it.
            RemoveStalePlayerViews(_lastAppliedSnapshotFrameRevision);

            for (int index = 0; index < _client.NpcCount; index++)
            {
                NpcSnapshot snapshot = _client.GetNpcSnapshot(index);
                DevelopmentNpcView view = GetOrCreateNpcView(in snapshot);
                view.ApplySnapshot(in snapshot);
                view.MarkObservedSnapshotFrame(_lastAppliedSnapshotFrameRevision);
            }
            RemoveStaleNpcViews(_lastAppliedSnapshotFrameRevision);
            // Area effects use the same revision; selection is then checked against the updated
            // views.
            ApplyReplicatedAreaEffects(_lastAppliedSnapshotFrameRevision);
            // Runs only when a new frame was applied, not on every render frame.
            ValidateSelectionState();
        }

        private void ApplyLocalPrediction()
        {
            // Needs both a local view and a prediction; without them the local view keeps its last
            // snapshot pose.
            if (_localPlayerView == null || !_client.HasPredictedLocalMovement) return;
            PlayerSnapshot snapshot = _client.LatestSnapshot;
            // The latest snapshot must be the local player's own before the prediction is combined
            // with it.
            if (snapshot.ConnectionId != _client.ConnectionId) return;
            MovementState prediction = _client.PredictedLocalMovement;
            // Prediction positions are integer millimetres; dividing by 1000 gives metres.
            Vector3 predictedPosition = new Vector3(
                prediction.PositionXMillimetres / 1000f,
                prediction.PositionYMillimetres / 1000f,
                prediction.PositionZMillimetres / 1000f);
            // A crossing is recognized only after a previous prediction was seen. The first
            // prediction of a session merely records the serial and never moves the camera.
            if (_hasPredictedPosition && prediction.PortalTraversalSerial != _lastLocalPortalTraversalSerial)
            {
                _client.SessionDiagnostics.RecordPortalTraversal();
                Vector3 worldDelta = predictedPosition - _lastPredictedPosition;
                // The portal's yaw delta is scaled by a fixed factor and added to the input
                // facing, which keeps the facing continuous through the portal.
                float yawDelta = prediction.LastPortalYawDelta * 0.005493164f;
                _inputFacingYawDegrees = Mathf.Repeat(_inputFacingYawDegrees + yawDelta, 360f);
                // The third argument is true for a hard teleport or for a position jump over 8
                // metres, that is, a squared distance above 64.
                _cameraController.ApplyWorldTransition(
                    worldDelta,
                    yawDelta,
                    prediction.LastPortalWasHardTeleport || worldDelta.sqrMagnitude > 64f);
            }
            _lastLocalPortalTraversalSerial = prediction.PortalTraversalSerial;
            _lastPredictedPosition = predictedPosition;
            _hasPredictedPosition = true;
            snapshot = _client.LatestSnapshot;
            _localPlayerView.ApplySnapshot(in snapshot, true, in prediction);
            // The simulation transform follows the predicted position.
            _simulationTransform.position = predictedPosition;
        }

        private void UpdateRemotePresentation()
        {
            // Accumulated input may represent a fractional tick. Only presentation is advanced; no
            // authoritative movement, collision, or ability result is invented in the intermediate place.
            double fractionalTick = _tickAccumulator / FixedTickSeconds;
            // Remote players, NPCs and area effects all sample at this clock's tick.
            double remotePlaybackTick = _remotePlaybackClock.Advance(
                _client.EstimatedServerTickPrecise + fractionalTick,
                Time.unscaledDeltaTime);
            double estimatedServerTick = _client.EstimatedServerTickPrecise + fractionalTick;
            // LocalInteractionPresentationClock.Select receives whether a prediction exists, the
            // predicted local tick and the estimated server tick. Its result drives the arena, the
            // local player and telegraph authority.
            double arenaTick = LocalInteractionPresentationClock.Select(
                _client.HasPredictedLocalMovement, _client.PredictedLocalSimulationTick, estimatedServerTick);
            _arenaView?.SetSimulationTick(arenaTick);
            ushort openDoorMask = _client.ArenaOpenDoorMask;
            Quaternion cameraRotation = _cameraController == null ? Quaternion.identity : _cameraController.transform.rotation;
            foreach (DevelopmentPlayerView view in _playerViews.Values)
            {
                // The local view renders at the arena tick; remote views get the playback tick
                // together with the arena tick.
                if (view.IsLocal) view.SetRenderServerTick(arenaTick);
                else view.SetRenderServerTick(remotePlaybackTick, arenaTick);
                view.SetAbilityPresentationTick(estimatedServerTick);
                // Telegraph authority takes a whole tick: arena tick 103.7 becomes 103, and zero
                // or negative ticks become 0, so the unsigned cast never sees a negative value.
                view.SetTelegraphAuthorityContext(
                    arenaTick <= 0 ? 0 : (ulong)System.Math.Floor(arenaTick),
                    openDoorMask);
                view.RenderFrame(in cameraRotation);
                // Only remote players, and NPCs with motion-bearing state, feed the sample-mode
                // telemetry.
                if (!view.IsLocal)
                {
                    _remotePresentationTelemetry.Observe(view.LastSampleMode);
                    _client.SessionDiagnostics.ObservePlayerPresentation(view.LastSampleMode);
                }
            }
            foreach (DevelopmentNpcView view in _npcViews.Values)
            {
                view.SetRenderServerTick(remotePlaybackTick);
                view.RenderFrame(in cameraRotation);
                if (view.HasMotionBearingState)
                {
                    _remotePresentationTelemetry.Observe(view.LastSampleMode);
                    _client.SessionDiagnostics.ObserveNpcPresentation(view.LastSampleMode);
                }
            }
            foreach (DevelopmentFrozenRainView view in _areaEffectViews.Values)
            {
                // Ground-area effects are world locked. They must not be multiplied into camera space,
                // which would turn a fixed ice patch into a screen overlay on a third-person camera.
                view.SetPresentationTick(remotePlaybackTick);
            }
            // Records how far the rendered local view is from the prediction, in millimetres; a
            // 0.012 m gap is recorded as 12.
            if (_localPlayerView != null && _client.HasPredictedLocalMovement)
            {
                MovementState prediction = _client.PredictedLocalMovement;
                Vector3 predicted = new Vector3(
                    prediction.PositionXMillimetres / 1000f,
                    prediction.PositionYMillimetres / 1000f,
                    prediction.PositionZMillimetres / 1000f);
                _client.SessionDiagnostics.ObserveLocalRenderError(
                    Vector3.Distance(_localPlayerView.transform.position, predicted) * 1000d);
            }
        }

        private DevelopmentPlayerView GetOrCreatePlayerView(ulong connectionId, bool isLocal)
        {
            // An existing view keeps its original isLocal setting; only a newly created view takes
            // the flag.
            if (_playerViews.TryGetValue(connectionId, out DevelopmentPlayerView existing)) return existing;
            GameObject gameObject = new GameObject();
            gameObject.transform.SetParent(_playersRoot, false);
            DevelopmentPlayerView view = gameObject.AddComponent<DevelopmentPlayerView>();
            view.Initialize(connectionId, isLocal);
            _playerViews.Add(connectionId, view);
            // Combat visuals are prepared later at a bounded rate rather than here.
            _pendingPlayerCombatVisuals.Enqueue(view);
            if (isLocal)
            {
                _localPlayerView = view;
                // Only the local view becomes the camera target and hides the separate render
                // object.
                _cameraController.SetTarget(view.transform);
                if (_renderTransform != null && _renderTransform != transform)
                {
                    _renderTransform.gameObject.SetActive(false);
                }
            }
            return view;
        }
        private void PreparePendingPlayerCombatVisuals()
        {
            int preparedCount = 0;
            // Prepares at most two views per frame. Entries whose views were destroyed meanwhile
            // are skipped without counting toward the two.
            while (preparedCount < 2 && _pendingPlayerCombatVisuals.Count > 0)
            {
                DevelopmentPlayerView view = _pendingPlayerCombatVisuals.Dequeue();
                if (view == null) continue;
                view.PrepareCombatVisuals();
                preparedCount++;
            }
        }
        private DevelopmentNpcView GetOrCreateNpcView(in NpcSnapshot snapshot)
        {
            // NPC views are keyed by EntityId and initialized from the first snapshot that
            // contains them.
            if (_npcViews.TryGetValue(snapshot.EntityId, out DevelopmentNpcView existing)) return existing;
            GameObject gameObject = new GameObject();
            gameObject.transform.SetParent(_npcsRoot, false);
            DevelopmentNpcView view = gameObject.AddComponent<DevelopmentNpcView>();
            view.Initialize(in snapshot);
            _npcViews.Add(snapshot.EntityId, view);
            return view;
        }

        private void RemoveStalePlayerViews(ulong snapshotFrameRevision)
        {
            _stalePlayerIds.Clear();
            foreach (KeyValuePair<ulong, DevelopmentPlayerView> pair in _playerViews)
            {
                // ReplicatedViewLifetime compares each view's last stamp with the current
                // revision; views it does not report as observed are collected.
                if (!ReplicatedViewLifetime.IsObservedInFrame(pair.Value.LastObservedSnapshotFrameRevision, snapshotFrameRevision))
                {
                    _stalePlayerIds.Add(pair.Key);
                }
            }

            for (int index = 0; index < _stalePlayerIds.Count; index++)
            {
                ulong connectionId = _stalePlayerIds[index];
                DevelopmentPlayerView view = _playerViews[connectionId];
                // Selection references are dropped before destruction, so target, focus and hover
                // never point at a destroyed view. This clears fields only, without refreshing
                // rings or replication pins.
                ForgetSelectionTarget(view.SelectionTarget);
                // Clearing this tells ApplyLocalPrediction, Tab cycling and ground targeting that
                // no local view exists.
                if (view == _localPlayerView) _localPlayerView = null;
                _playerViews.Remove(connectionId);
                // Unity destroys the object at the end of the frame; the dictionary entry is
                // already gone.
                Destroy(view.gameObject);
            }
        }
        private void RemoveStaleNpcViews(ulong snapshotFrameRevision)
        {
            _staleNpcIds.Clear();
            foreach (KeyValuePair<ulong, DevelopmentNpcView> pair in _npcViews)
            {
                if (!ReplicatedViewLifetime.IsObservedInFrame(pair.Value.LastObservedSnapshotFrameRevision, snapshotFrameRevision))
                {
                    _staleNpcIds.Add(pair.Key);
                }
            }

            for (int index = 0; index < _staleNpcIds.Count; index++)
            {
                ulong entityId = _staleNpcIds[index];
                DevelopmentNpcView view = _npcViews[entityId];
                ForgetSelectionTarget(view.SelectionTarget);
                _npcViews.Remove(entityId);
                Destroy(view.gameObject);
            }
        }
        private void ApplyReplicatedAreaEffects(ulong snapshotFrameRevision)
        {
            for (int index = 0; index < _client.AreaEffectCount; index++)
            {
                AreaEffectSnapshot snapshot = _client.GetAreaEffectSnapshot(index);
                // A new effect id reuses a pooled view when one exists and creates one otherwise.
                // Creation here also counts toward the prewarm total.
                if (!_areaEffectViews.TryGetValue(snapshot.EffectId, out DevelopmentFrozenRainView view))
                {
                    view = _areaEffectViewPool.Count > 0 ? _areaEffectViewPool.Pop() : CreateAreaEffectView();
                    view.Initialize(in snapshot);
                    // A view that cannot render after initialization is recorded in session
                    // diagnostics but is still tracked.
                    if (!view.IsRenderable) _client.SessionDiagnostics.RecordAreaRenderFailure();
                    _areaEffectViews.Add(snapshot.EffectId, view);
                }
                else view.ApplySnapshot(in snapshot);
                view.MarkObservedSnapshotFrame(snapshotFrameRevision);
            }
            RemoveStaleAreaEffectViews(snapshotFrameRevision);
        }

        private void RemoveStaleAreaEffectViews(ulong snapshotFrameRevision)
        {
            _staleAreaEffectIds.Clear();
            foreach (KeyValuePair<uint, DevelopmentFrozenRainView> pair in _areaEffectViews)
            {
                if (!ReplicatedViewLifetime.IsObservedInFrame(pair.Value.LastObservedSnapshotFrameRevision, snapshotFrameRevision))
                {
                    _staleAreaEffectIds.Add(pair.Key);
                }
            }
            for (int index = 0; index < _staleAreaEffectIds.Count; index++)
            {
                uint effectId = _staleAreaEffectIds[index];
                DevelopmentFrozenRainView view = _areaEffectViews[effectId];
                _areaEffectViews.Remove(effectId);
                // Stale views go back to the pool after ReturnToPool and are not destroyed.
                view.ReturnToPool();
                _areaEffectViewPool.Push(view);
            }
        }
        private void PrepareAreaEffectViewPool()
        {
            // Creates one pooled view per frame until the created count reaches the protocol
            // maximum, counting views created on demand too. ClearAreaEffectViews resets the
            // count, so prewarming restarts after it.
            if (_createdAreaEffectViewCount >= ProtocolConstants.MaxReplicatedAreaEffects) return;
            DevelopmentFrozenRainView view = CreateAreaEffectView();
            view.PrepareForPool(5f);
            _areaEffectViewPool.Push(view);
        }
        private DevelopmentFrozenRainView CreateAreaEffectView()
        {
            GameObject gameObject = new GameObject();
            gameObject.transform.SetParent(_areaEffectsRoot, false);
            DevelopmentFrozenRainView view = gameObject.AddComponent<DevelopmentFrozenRainView>();
            _createdAreaEffectViewCount++;
            return view;
        }

        private static void PrepareFloatingCombatTextPool()
        {
            // One PrepareOne call per frame while a client exists.
            DevelopmentFloatingCombatText.PrepareOne();
        }
        private void DrainCombatEvents()
        {
            if (_client == null) return;
            // Consumes every queued combat event this frame.
            while (_client.TryDequeueCombatEvent(out ObservedCombatEvent observed))
            {
                CombatEvent combat = observed.CombatEvent;
                // Only applied hits with a non-zero amount produce floating text.
                if (combat.Outcome != DamageOutcome.Applied || combat.Amount == 0) continue;
                ushort amount = combat.Amount;
                // Damage taken by the local player wins: it shows on the local view and skips the
                // other checks.
                if ((observed.Perspective & CombatEventPerspective.DamageTaken) != 0 &&
                    _playerViews.TryGetValue(_client.ConnectionId, out DevelopmentPlayerView localView))
                {
                    localView.ShowDamage(amount, true);
                    continue;
                }
                // Dealt damage shows on the target's player or NPC view when that view exists.
                // Events whose target has no view are dropped.
                if ((observed.Perspective & CombatEventPerspective.DamageDealt) != 0 &&
                    combat.Target.Kind == CombatEntityKind.Player &&
                    _playerViews.TryGetValue(combat.Target.Value, out DevelopmentPlayerView remoteView))
                {
                    remoteView.ShowDamage(amount, false);
                    continue;
                }
                if ((observed.Perspective & CombatEventPerspective.DamageDealt) != 0 &&
                    combat.Target.Kind == CombatEntityKind.NonPlayerCharacter &&
                    _npcViews.TryGetValue(combat.Target.Value, out DevelopmentNpcView npcView))
                {
                    npcView.ShowDamage(amount, false);
                }
            }
        }

        private void BeginConnectionAttempt()
        {
            // Every attempt starts from scratch. The old client is disposed, views and selection
            // are cleared, and clocks and revisions are reset, so nothing from a previous session
            // survives a retry.
            CloseClient();
            ClearPlayerViews();
            ClearNpcViews();
            _connectionFailureDialog?.Hide();
            _connectionFailureDialog?.HideQueue();
            _startupError = string.Empty;
            _connectionFailureMessage = string.Empty;
            _tickAccumulator = 0.0;
            _connectionAttemptStartedAt = Time.realtimeSinceStartupAsDouble;
            // Both the response time and the liveness tracker start at the attempt time, so the
            // connect timeout counts from here.
            _lastServerResponseAt = _connectionAttemptStartedAt;
            _serverResponseLiveness.Reset(0, _connectionAttemptStartedAt);
            _lastAppliedSnapshotFrameRevision = 0;
            _lastAdmissionStatusRevision = 0;
            _remotePlaybackClock.Reset();
            _remotePresentationTelemetry.Reset();
            _latchedButtons = MovementButtons.None;
            _hasInputFacingYaw = false;
            _hasPredictedPosition = false;
            _wasConnected = false;
            EndGroundTargeting();
            ClearAreaEffectViews();
            // Selection is cleared after CloseClient, so the pin update inside SetTarget finds no
            // client and sends nothing.
            SetTarget(null); SetFocus(null); _interactionWindowOpen = false;

            if (!IPAddress.TryParse(_serverAddress, out _parsedServerAddress))
            {
                _startupError = "Invalid server IP address: " + _serverAddress;
                Debug.LogError(_startupError, this);
                PresentConnectionFailure(
                    "Ungültige Serveradresse",
                    "Die konfigurierte Adresse des Spielservers ist ungültig.");
                return;
            }

            try
            {
                // The simulation probabilities are copied into the options here; changing the
                // fields later affects only the next attempt.
                DevelopmentProtocolClientOptions options =
                    new DevelopmentProtocolClientOptions(_parsedServerAddress, _serverPort)
                    {
                        PacketLoss = _outgoingPacketLoss,
                        PacketDuplication = _outgoingPacketDuplication,
                        PacketReordering = _outgoingPacketReordering
                    };
                _client = new DevelopmentProtocolClient(options);
                _client.SessionDiagnostics.ConfigureRenderedClientProbes();
            }
            catch (Exception exception)
            {
                // A constructor failure leaves _client null and keeps the message in
                // _startupError, which the HUD shows in place of the state line.
                _startupError = exception.Message;
                Debug.LogException(exception, this);
                PresentConnectionFailure(
                    "Verbindungsfehler",
                    "Die Verbindung zum Spielserver konnte nicht initialisiert werden.");
            }
        }

        private void EvaluateConnectionHealth()
        {
            double now = Time.realtimeSinceStartupAsDouble;
            if (_serverResponseLiveness.Observe(_client.ValidatedServerDatagrams, now))
            {
                _lastServerResponseAt = _serverResponseLiveness.LastResponseAt;
            }

            // A new admission status also counts as a server response. Each status is handled
            // once, because the revision is stored before it is examined.
            if (_client.ReceivedAdmissionStatuses != _lastAdmissionStatusRevision)
            {
                _lastAdmissionStatusRevision = _client.ReceivedAdmissionStatuses;
                _lastServerResponseAt = now;
                AdmissionStatus status = _client.LatestAdmissionStatus;
                // Rejections end the attempt through PresentConnectionFailure and return, so the
                // later checks never run with a disposed client.
                if (status.Kind == AdmissionKind.Login &&
                    status.State == AdmissionState.RejectedIncompatibleWorld)
                {
                    PresentConnectionFailure(
                        "Spielversion nicht kompatibel",
                        "Die lokalen Welt- und Kollisionsdaten passen nicht zu diesem Spielserver. " +
                        "Bitte aktualisiere den vollständigen Client.");
                    return;
                }
                if (status.Kind == AdmissionKind.Login &&
                    status.State == AdmissionState.RejectedCapacity)
                {
                    PresentConnectionFailure(
                        "Login-Warteschlange voll",
                        "Der Spielserver nimmt momentan sehr viele Anmeldungen entgegen. Bitte warte kurz.");
                    return;
                }
                if (status.Kind == AdmissionKind.Login &&
                    status.State == AdmissionState.Queued)
                {
                    // A bounded queue is not a connection failure: keep transport liveness fresh and
                    // continue connecting while the waiting screen is shown.
                    _connectionFailureDialog.ShowQueue(in status);
                }
                // Kind and state are compared with equality, so one status matches at most one of
                // these branches.
                if (status.Kind == AdmissionKind.Login &&
                    status.State == AdmissionState.RejectedUnavailable)
                {
                    PresentConnectionFailure(
                        "Login vorübergehend nicht verfügbar",
                        "Der Spielserver kann momentan keine neue Sitzung reservieren.");
                    return;
                }
            }

            // Before the connection completes, only the connect timeout applies.
            if (!_client.IsConnected)
            {
                if (_serverResponseLiveness.HasTimedOut(now, _connectionTimeoutSeconds))
                {
                    PresentConnectionFailure(
                        "Verbindung fehlgeschlagen",
                        "Der Spielserver ist momentan nicht erreichbar.");
                }
                return;
            }

            if (!_wasConnected)
            {
                _wasConnected = true;
                _lastServerResponseAt = now;
                _connectionFailureDialog?.HideQueue();
            }

            // Once connected, the lost-connection timeout applies instead.
            if (_serverResponseLiveness.HasTimedOut(now, _connectionLostTimeoutSeconds))
            {
                PresentConnectionFailure(
                    "Verbindung verloren",
                    "Die Verbindung zum Spielserver wurde unterbrochen.");
            }
        }

        private void PresentConnectionFailure(string title, string reason)
        {
            // The dialog text combines the reason, the configured address and port, and a retry
            // hint; only the reason is kept for the HUD.
            string debugDetails =
                $"{reason}\n\n" +
                $"Server: {_serverAddress}:{_serverPort}\n" +
                "Bitte versuche es erneut. Falls das Problem bestehen bleibt, überprüfe deine Netzwerkverbindung.";
            _connectionFailureMessage = reason;
            // Keep the latest admission diagnostics for the failure panel. Resetting them to zero
            // would make an incompatible/full login record indistinguishable from a timeout.
            CloseClient();
            // With the client gone, Update stops ticking and the HUD shows the waiting state until
            // Retry or Quit.
            _connectionFailureDialog.Show(title, debugDetails);
        }

        private void EnsureConnectionFailureDialog()
        {
            if (_connectionFailureDialog == null) _connectionFailureDialog = GetComponent<DevelopmentConnectionFailureDialog>();
            if (_connectionFailureDialog == null) _connectionFailureDialog = gameObject.AddComponent<DevelopmentConnectionFailureDialog>();
            // Removing before adding keeps a single subscription per handler even when OnEnable
            // runs repeatedly.
            _connectionFailureDialog.RetryRequested -= RetryConnection;
            _connectionFailureDialog.QuitRequested -= QuitGame;
            _connectionFailureDialog.RetryRequested += RetryConnection;
            _connectionFailureDialog.QuitRequested += QuitGame;
        }

        private void EnsureDiagnosticsOverlayHost()
        {
            if (_diagnosticsOverlayHost == null) _diagnosticsOverlayHost = GetComponent<DevelopmentClientDiagnosticsOverlayHost>();
            if (_diagnosticsOverlayHost == null) _diagnosticsOverlayHost = gameObject.AddComponent<DevelopmentClientDiagnosticsOverlayHost>();
            // Initialize is called on every ensure, so the host always refers to the current
            // overlay instance.
            _diagnosticsOverlayHost.Initialize(_diagnosticsOverlay);
        }

        private void EnsureCameraController()
        {
            if (_cameraController != null) return;
            // Without a main camera, one is created with an AudioListener and tagged MainCamera,
            // so later Camera.main lookups find it.
            Camera camera = Camera.main;
            if (camera == null)
            {
                GameObject cameraObject = new GameObject("Main Camera");
                cameraObject.tag = "MainCamera";
                camera = cameraObject.AddComponent<Camera>();
                cameraObject.AddComponent<AudioListener>();
            }
            _cameraController = camera.GetComponent<DevelopmentMmoCameraController>();
            if (_cameraController == null)
            {
                _cameraController = camera.gameObject.AddComponent<DevelopmentMmoCameraController>();
            }
        }

        private void EnsurePlayersRoot()
        {
            if (_playersRoot != null) return;
            // Roots are created once, without a parent, and reused across connection attempts.
            GameObject rootObject = new GameObject("ReplicatedPlayers");
            _playersRoot = rootObject.transform;
        }
        private void EnsureNpcsRoot()
        {
            if (_npcsRoot != null) return;
            GameObject rootObject = new GameObject("ReplicatedNpcs");
            _npcsRoot = rootObject.transform;
        }
        private void EnsureAreaEffectsRoot()
        {
            if (_areaEffectsRoot != null) return;
            GameObject rootObject = new GameObject("ReplicatedAreaEffects");
            _areaEffectsRoot = rootObject.transform;
        }
        private void EnsureGroundTargetIndicator()
        {
            if (_groundTargetIndicator != null) return;
            GameObject indicatorObject = new GameObject();
            _groundTargetIndicator = indicatorObject.AddComponent<DevelopmentGroundTargetIndicator>();
            _groundTargetIndicator.Initialize(5f);
        }

        private void ClearPlayerViews()
        {
            // Destroyed views compare equal to null in Unity and are skipped; selection is dropped
            // before destruction.
            foreach (DevelopmentPlayerView view in _playerViews.Values)
            {
                if (view != null)
                {
                    ForgetSelectionTarget(view.SelectionTarget);
                    Destroy(view.gameObject);
                }
            }
            _playerViews.Clear();
            // Pending combat-visual preparations are discarded along with their views.
            _pendingPlayerCombatVisuals.Clear();
            _localPlayerView = null;
            // The camera stops following the removed local view.
            if (_cameraController != null) _cameraController.SetTarget(null);
        }
        private void ClearNpcViews()
        {
            foreach (DevelopmentNpcView view in _npcViews.Values)
            {
                if (view != null)
                {
                    ForgetSelectionTarget(view.SelectionTarget);
                    Destroy(view.gameObject);
                }
            }
            _npcViews.Clear();
        }
        private void ClearAreaEffectViews()
        {
            // Unlike stale removal, clearing destroys active and pooled views alike and resets the
            // created count, so prewarming starts again from zero.
            foreach (DevelopmentFrozenRainView view in _areaEffectViews.Values)
            {
                if (view != null) Destroy(view.gameObject);
            }
            _areaEffectViews.Clear();
            while (_areaEffectViewPool.Count > 0)
            {
                DevelopmentFrozenRainView view = _areaEffectViewPool.Pop();
                if (view != null) Destroy(view.gameObject);
            }
            _createdAreaEffectViewCount = 0;
        }
        private void BeginGroundTargeting()
        {
            // Ground targeting requires a local view, because the range and segment checks start
            // from its position.
            if (_localPlayerView == null) return;
            _isGroundTargeting = true;
            _groundTargetIsValid = false;
            _cameraController.SetPointerInteractionBlocked(true);
            // The cursor is unlocked and shown so the pointer can aim at the ground.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        private void EndGroundTargeting()
        {
            _isGroundTargeting = false;
            _groundTargetIsValid = false;
            // The null checks let this run from OnDisable and BeginConnectionAttempt whichever
            // helpers exist at that moment.
            if (_groundTargetIndicator != null) _groundTargetIndicator.Hide();
            if (_cameraController != null) _cameraController.SetPointerInteractionBlocked(false);
        }

        private void UpdateGroundTargeting()
        {
            if (!_isGroundTargeting) return;
            // Blocking is reasserted every frame while targeting.
            _cameraController.SetPointerInteractionBlocked(true);

            Mouse mouse = Mouse.current;
            Camera camera = Camera.main;
            if (mouse == null || camera == null) return;
            // A right-click cancels placement.
            if (mouse.rightButton.wasPressedThisFrame)
            {
                EndGroundTargeting();
                return;
            }

            Vector2 pointerPosition = mouse.position.ReadValue();
            // When PointerViewportBounds.ContainsFinite rejects the pointer position, the target
            // becomes invalid and the indicator is hidden.
            if (!PointerViewportBounds.ContainsFinite(
                    pointerPosition.x,
                    pointerPosition.y,
                    Screen.width,
                    Screen.height))
            {
                _groundTargetIsValid = false;
                _groundTargetIndicator.Hide();
                return;
            }
            Ray ray = camera.ScreenPointToRay(pointerPosition);
            // Triggers are ignored, and the ray stops at 100 m.
            int hitCount = Physics.RaycastNonAlloc(
                ray,
                _targetingRayHits,
                100f,
                Physics.AllLayers,
                QueryTriggerInteraction.Ignore);
            // The nearest hit of any collider is taken as the ground point, whatever it belongs
            // to; validity is decided below.
            int nearestGroundIndex = -1;
            float nearestGroundDistance = float.PositiveInfinity;
            for (int index = 0; index < hitCount; index++)
            {
                if (_targetingRayHits[index].distance < nearestGroundDistance)
                {
                    nearestGroundDistance = _targetingRayHits[index].distance;
                    nearestGroundIndex = index;
                }
            }

            if (nearestGroundIndex < 0)
            {
                _groundTargetIsValid = false;
                _groundTargetIndicator.Hide();
                return;
            }

            RaycastHit groundHit = _targetingRayHits[nearestGroundIndex];
            _groundTargetPosition = groundHit.point;
            _groundTargetNormal = groundHit.normal;
            Vector3 playerPosition = _localPlayerView.transform.position;
            Vector2 horizontalDelta = new Vector2(
                groundHit.point.x - playerPosition.x,
                groundHit.point.z - playerPosition.z);
            const float maximumRange = 25f;
            // A target is valid when the surface normal's y is at least 0.35, the horizontal
            // distance is within 25 m, and the segment from 1.5 m above the player to 0.2 m above
            // the hit, in millimetres, is not blocked. For distance, squared values must not
            // exceed 625: offsets of 12 by 16 give 400 and pass, while 20 by 16 give 656 and fail.
            _groundTargetIsValid = groundHit.normal.y >= 0.35f &&
                                   horizontalDelta.sqrMagnitude <= maximumRange * maximumRange &&
                                   !CombatLabArena.SegmentIsBlockedForGameplay(
                                       Mathf.RoundToInt(playerPosition.x * 1000f),
                                       Mathf.RoundToInt((playerPosition.y + 1.5f) * 1000f),
                                       Mathf.RoundToInt(playerPosition.z * 1000f),
                                       Mathf.RoundToInt(groundHit.point.x * 1000f),
                                       Mathf.RoundToInt((groundHit.point.y + 0.2f) * 1000f),
                                       Mathf.RoundToInt(groundHit.point.z * 1000f),
                                       _client != null
                                           ? (_client.HasPredictedLocalMovement
                                               ? _client.PredictedLocalSimulationTick
                                               : _client.EstimatedServerTick)
                                           : 0,
                                       _client?.ArenaOpenDoorMask ?? 0);
            // The indicator is shown for valid and invalid points alike, together with the
            // validity flag.
            _groundTargetIndicator.Show(_groundTargetPosition, _groundTargetNormal, _groundTargetIsValid);

            if (mouse.leftButton.wasPressedThisFrame && _groundTargetIsValid &&
                _client != null && _client.IsConnected)
            {
                _client.QueueAbilityCommand(
                    AbilityId.FrozenRain,
                    AbilityCommandTargetKind.GroundPoint,
                    Mathf.RoundToInt(_groundTargetPosition.x * 1000f),
                    Mathf.RoundToInt(_groundTargetPosition.y * 1000f),
                    Mathf.RoundToInt(_groundTargetPosition.z * 1000f));
                EndGroundTargeting();
            }
        }
        private void UpdateUnitPointerInteraction()
        {
            if (_interactionCursor == null || _cameraController == null) return;
            if (_isGroundTargeting)
            {
                _hoveredInteractionTarget = null;
                _interactionCursor.SetState(DevelopmentInteractionCursorState.Default);
                return;
            }

            Mouse mouse = Mouse.current;
            Camera camera = Camera.main;
            if (mouse == null || camera == null)
            {
                _cameraController.SetPointerInteractionBlocked(false);
                _interactionCursor.SetState(DevelopmentInteractionCursorState.Default);
                return;
            }

            Vector2 pointerPosition = mouse.position.ReadValue();
            if (!PointerViewportBounds.ContainsFinite(
                    pointerPosition.x,
                    pointerPosition.y,
                    Screen.width,
                    Screen.height))
            {
                _hoveredInteractionTarget = null;
                _cameraController.SetPointerInteractionBlocked(false);
                _interactionCursor.SetState(DevelopmentInteractionCursorState.Default);
                return;
            }
            // Over the HUD, nothing is hovered and a left-click release leaves the target
            // unchanged.
            bool guiBlocks = IsPointerOverRuntimeGui(pointerPosition);
            DevelopmentUnitSelectionTarget hovered = guiBlocks ? null :
                FindPointerTarget(camera, pointerPosition);
            // A left-click release over the world replaces the target with the hovered unit, or
            // clears it when nothing selectable is hit.
            if (_cameraController.LeftClickReleasedThisFrame && !guiBlocks)
            {
                _client?.SessionDiagnostics.RecordTargetAttempt(hovered != null);
                SetTarget(hovered); // null clears Target and is not a weak left-click target
            }

            // Only units offering an interaction count as hovered interactables.
            _hoveredInteractionTarget = hovered != null && hovered.InteractionKind != NpcInteractionKind.None
                ? hovered
                : null;
            bool inRange = _hoveredInteractionTarget != null && _localPlayerView != null &&
                           Vector3.Distance(_localPlayerView.transform.position,
                               _hoveredInteractionTarget.transform.position) <= InteractionRangeMetres;
            // Camera pointer handling is blocked only while an in-range interactable is hovered.
            _cameraController.SetPointerInteractionBlocked(inRange);
            _interactionCursor.SetState(_hoveredInteractionTarget == null
                ? DevelopmentInteractionCursorState.Default
                : inRange ? DevelopmentInteractionCursorState.Available
                    : DevelopmentInteractionCursorState.OutOfRange);

            // A right-click in range targets the unit, queues the request and shows a pending
            // message for 2 s. The result arrives later through DrainInteractionResults.
            if (inRange && mouse.rightButton.wasPressedThisFrame && _client != null && _client.IsConnected)
            {
                SetTarget(_hoveredInteractionTarget);
                _client.SessionDiagnostics.RecordInteractionAttempt();
                _client.QueueInteractionRequest(
                    _hoveredInteractionTarget.CombatId.Value,
                    _hoveredInteractionTarget.InteractionKind);
                _interactionStatusMessage = "Interaktion mit " + _hoveredInteractionTarget.DisplayName + " wird geprüft …";
                _interactionStatusUntil = Time.unscaledTime + 2f;
            }
        }

        private DevelopmentUnitSelectionTarget FindPointerTarget(Camera camera, Vector2 pointerPosition)
        {
            Ray ray = camera.ScreenPointToRay(pointerPosition);
            // Triggers are included here so units with trigger colliders can be picked.
            int hitCount = Physics.RaycastNonAlloc(
                ray,
                _targetingRayHits,
                100f,
                Physics.AllLayers,
                QueryTriggerInteraction.Collide);
            float nearestBlockerDistance = float.PositiveInfinity;
            float nearestUnitDistance = float.PositiveInfinity;
            DevelopmentUnitSelectionTarget nearestUnit = null;
            for (int index = 0; index < hitCount; index++)
            {
                RaycastHit hit = _targetingRayHits[index];
                DevelopmentUnitSelectionTarget selectable =
                    hit.collider.GetComponentInParent<DevelopmentUnitSelectionTarget>();
                if (selectable != null && selectable.IsSelectable)
                {
                    if (hit.distance < nearestUnitDistance)
                    {
                        nearestUnitDistance = hit.distance;
                        nearestUnit = selectable;
                    }
                }
                else if (!hit.collider.isTrigger && hit.distance < nearestBlockerDistance)
                {
                    // Buildings, ground and non-unit geometry obstruct the unit behind them.
                    nearestBlockerDistance = hit.distance;
                }
            }

            // A unit wins when it is no more than 0.05 m behind the nearest blocker. A unit at
            // 10.03 m behind ground at 10.00 m is returned; a unit at 12 m behind a wall at 8 m
            // gives null.
            return nearestUnit != null && nearestUnitDistance <= nearestBlockerDistance + 0.05f ? nearestUnit : null;
        }

        private void CycleTabTarget()
        {
            if (_localPlayerView == null)
            {
                _client?.SessionDiagnostics.RecordTabAttempt(false);
                return;
            }

            _tabTargetCandidates.Clear();
            _hasPrimaryTabCandidates = false;
            // Players and NPCs feed the same list; AddTabCandidate filters and tiers them.
            foreach (DevelopmentPlayerView view in _playerViews.Values) AddTabCandidate(view.SelectionTarget);
            foreach (DevelopmentNpcView view in _npcViews.Values) AddTabCandidate(view.SelectionTarget);
            if (_tabTargetCandidates.Count == 0)
            {
                SetTarget(null);
                _client?.SessionDiagnostics.RecordTabAttempt(false);
                return;
            }

            // Deterministic global modulo order; frame-dictionary enumeration order never leaks into cycling.
            _tabTargetCandidates.Sort(static (left, right) => left.Rank.CompareTo(right.Rank));
            int currentIndex = -1;
            if (_target != null)
            {
                for (int index = 0; index < _tabTargetCandidates.Count; index++)
                {
                    if (_tabTargetCandidates[index].Target == _target)
                    {
                        currentIndex = index;
                        break;
                    }
                }
            }

            // A target absent from the list gives index -1, so the first candidate is chosen.
            // Otherwise the index wraps: with three candidates and the target at index 2, the next
            // is 0.
            int nextIndex = (currentIndex + 1) % _tabTargetCandidates.Count;
            SetTarget(_tabTargetCandidates[nextIndex].Target);
            _client?.SessionDiagnostics.RecordTabAttempt(true);
        }

        private void AddTabCandidate(DevelopmentUnitSelectionTarget candidate)
        {
            // Dead, unattackable or unselectable units never enter the list.
            if (candidate == null || !candidate.IsSelectable || !candidate.IsAlive || !candidate.IsAttackable) return;
            Vector3 delta = candidate.AimPoint - _localPlayerView.transform.position;
            float facingRadians = _inputFacingYawDegrees * Mathf.Deg2Rad;
            // The facing becomes a unit vector scaled by 1,000,000, with sine for X and cosine for
            // Z; facing 90 degrees gives (1000000, 0).
            int facingX = Mathf.RoundToInt(Mathf.Sin(facingRadians) * 1_000_000f);
            int facingZ = Mathf.RoundToInt(Mathf.Cos(facingRadians) * 1_000_000f);
            // The delta is in millimetres from the player to the aim point. A ranking rejection or
            // a blocked line of sight discards the candidate, and the line-of-sight cast runs only
            // when ranking succeeds.
            if (!TabTargetRanking.TryRank(
                    Mathf.RoundToInt(delta.x * 1000f),
                    Mathf.RoundToInt(delta.z * 1000f),
                    facingX,
                    facingZ,
                    (byte)candidate.CombatId.Kind,
                    candidate.CombatId.Value,
                    out TabTargetRank rank) || !HasLineOfSight(candidate)) return;
            // Front candidates form an exact primary tier; if none exist, all side/rear candidates compete.
            if (rank.Tier == TabTargetRanking.FrontTier)
            {
                if (!_hasPrimaryTabCandidates)
                {
                    // The first front-tier candidate discards all earlier side or rear candidates.
                    _tabTargetCandidates.Clear();
                    _hasPrimaryTabCandidates = true;
                }
            }
            else if (_hasPrimaryTabCandidates)
            {
                return;
            }
            _tabTargetCandidates.Add(new RankedTabTarget(candidate, rank));
        }
        private bool HasLineOfSight(DevelopmentUnitSelectionTarget candidate)
        {
            // The ray starts 1.15 m above the player's position.
            Vector3 source = _localPlayerView.transform.position + Vector3.up * 1.15f;
            Vector3 rayDelta = candidate.AimPoint - source;
            float rayDistance = rayDelta.magnitude;
            // A candidate within 0.01 m counts as visible without a cast.
            if (rayDistance <= 0.01f) return true;
            Vector3 direction = rayDelta / rayDistance;
            int hitCount = Physics.RaycastNonAlloc(
                source,
                direction,
                _targetingRayHits,
                rayDistance,
                Physics.AllLayers,
                QueryTriggerInteraction.Ignore);
            for (int index = 0; index < hitCount; index++)
            {
                Collider hit = _targetingRayHits[index].collider;
                DevelopmentUnitSelectionTarget hitTarget = hit.GetComponentInParent<DevelopmentUnitSelectionTarget>();
                bool isCandidate = hitTarget == candidate;
                bool isSourcePlayer = hitTarget == _localPlayerView.SelectionTarget;
                // A hit blocks only if it belongs to neither the candidate nor the local player,
                // is not a trigger, and lies more than 0.05 m short of the aim point.
                if (!isCandidate && !isSourcePlayer && !hit.isTrigger &&
                    _targetingRayHits[index].distance < rayDistance - 0.05f) return false;
            }

            return true;
        }

        private void HandleFocusKey(bool shiftHeld)
        {
            // Shift+F clears the focus.
            if (shiftHeld)
            {
                SetFocus(null);
                return;
            }

            // With a focus, F makes it the target; without one, F copies the current target into
            // focus. With neither, nothing happens.
            if (_focus != null)
            {
                SetTarget(_focus);
                return;
            }

            if (_target != null) SetFocus(_target);
        }

        private void SetTarget(DevelopmentUnitSelectionTarget target)
        {
            if (target != null && !target.IsSelectable) target = null;
            DevelopmentUnitSelectionTarget previousTarget = _target;
            _target = target;
            // Both the previous and the new rings are refreshed, so the previous unit loses its
            // highlight. A unit that is both target and focus keeps both flags.
            RefreshSelectionRing(previousTarget);
            RefreshSelectionRing(_target);
            UpdateReplicationPins();
        }

        private void SetFocus(DevelopmentUnitSelectionTarget focus)
        {
            if (focus != null && !focus.IsSelectable) focus = null;
            DevelopmentUnitSelectionTarget previousFocus = _focus;
            _focus = focus;
            // Retention begins with the unit's liveness at the moment the focus is set.
            if (focus != null) _focusRetention.Begin(focus.IsAlive);
            else _focusRetention.Clear();
            RefreshSelectionRing(previousFocus);
            RefreshSelectionRing(_focus);
            UpdateReplicationPins();
        }

        private void RefreshSelectionRing(DevelopmentUnitSelectionTarget selectionTarget)
        {
            if (selectionTarget != null)
            {
                selectionTarget.SetSelectionState(selectionTarget == _target, selectionTarget == _focus);
            }
        }

        private void UpdateReplicationPins()
        {
            DevelopmentProtocolClient client = _client;
            if (client == null) return;
            // A missing selection is sent as a default id.
            CombatEntityId targetId = _target != null ? _target.CombatId : default;
            CombatEntityId focusId = _focus != null ? _focus.CombatId : default;
            client.SetReplicationPins(targetId, focusId);
        }

        private void ForgetSelectionTarget(DevelopmentUnitSelectionTarget selectionTarget)
        {
            if (selectionTarget == null) return;
            // Fields only. The caller is about to destroy the view, so no ring is refreshed.
            if (_target == selectionTarget) _target = null;
            if (_focus == selectionTarget)
            {
                _focus = null;
                _focusRetention.Clear();
            }
            if (_hoveredInteractionTarget == selectionTarget) _hoveredInteractionTarget = null;
        }

        private void ValidateSelectionState()
        {
            if (_target != null && !_target.IsSelectable) SetTarget(null);
            if (_focus == null) return;

            // Without a local view, the focus is treated as out of range.
            bool outsideDefensiveRange = _localPlayerView == null ||
                                         Vector3.Distance(_localPlayerView.transform.position, _focus.transform.position) >
                                         MaximumFocusRetentionDistance;
            bool focusCanBeRetained = _focusRetention.ShouldRetain(
                _focus.IsSelectable,
                _focus.IsAlive,
                !outsideDefensiveRange);
            if (!focusCanBeRetained) SetFocus(null);
        }

        private void DrainInteractionResults()
        {
            if (_client == null) return;
            while (_client.TryTakeInteractionResult(out InteractionResult result))
            {
                _client.SessionDiagnostics.RecordInteractionResult(result.Outcome);
                // When the NPC's view is gone, a name built from the entity id is shown instead.
                string npcName = _npcViews.TryGetValue(result.NpcEntityId, out DevelopmentNpcView view)
                    ? view.SelectionTarget.DisplayName
                    : $"NPC {result.NpcEntityId}";
                if (result.Outcome == InteractionOutcome.Success)
                {
                    // A successful door interaction closes any open window and shows a status for
                    // 2 s. Any other success opens the window for that kind.
                    if (result.InteractionKind == NpcInteractionKind.Door)
                    {
                        _interactionWindowOpen = false;
                        _interactionStatusMessage = npcName + " wurde umgeschaltet.";
                        _interactionStatusUntil = Time.unscaledTime + 2f;
                    }
                    else
                    {
                        _interactionWindowOpen = true;
                        _openInteractionKind = result.InteractionKind;
                        _openInteractionNpcName = npcName;
                        _interactionStatusMessage = string.Empty;
                    }
                }
                else
                {
                    // Every failure outcome not listed falls back to the last message, and
                    // failures stay visible for 3 s.
                    _interactionStatusMessage = result.Outcome switch
                    {
                        InteractionOutcome.OutOfRange => "Die Figur ist zu weit entfernt.",
                        InteractionOutcome.Obstructed => "Die Sichtlinie zur Figur ist blockiert.",
                        InteractionOutcome.NotInteractable => "Diese Figur bietet diese Interaktion nicht an.",
                        _ => "Die Figur ist nicht mehr verfügbar."
                    };
                    _interactionStatusUntil = Time.unscaledTime + 3f;
                }
            }
        }

        private void DrawUnitFrame(
            Rect rect,
            string title,
            DevelopmentUnitSelectionTarget unit,
            Color accent)
        {
            GUI.Box(rect, string.Empty);
            GUILayout.BeginArea(new Rect(rect.x + 12f, rect.y + 8f, rect.width - 24f, rect.height - 16f));
            GUILayout.Label($"<b>{title}</b>", RichLabelStyle);
            if (unit == null)
            {
                GUILayout.Label("–");
                GUILayout.EndArea();
                return;
            }

            GUILayout.Label(unit.DisplayName);
            // The bar fraction comes from health over maximum. For example, 750 of 1000 fills
            // three quarters of the bar. A maximum of 0 draws an empty bar, and health above the
            // maximum is clamped to a full bar.
            float fraction = unit.MaximumHealth == 0
                ? 0f
                : Mathf.Clamp01((float)unit.Health / unit.MaximumHealth);
            Rect barRect = GUILayoutUtility.GetRect(280f, 18f);
            GUI.Box(barRect, string.Empty);
            Color previous = GUI.color;
            GUI.color = accent;
            GUI.Box(new Rect(barRect.x, barRect.y, barRect.width * fraction, barRect.height), string.Empty);
            GUI.color = previous;
            GUI.Label(barRect, $"{unit.Health} / {unit.MaximumHealth}", new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter });
            GUILayout.EndArea();
        }

        private void DrawInteractionWindow()
        {
            if (!_interactionWindowOpen) return;
            Rect windowRect = new Rect((Screen.width - 430f) * 0.5f, (Screen.height - 250f) * 0.5f, 430f, 250f);
            GUI.Box(windowRect, string.Empty);
            GUILayout.BeginArea(new Rect(windowRect.x + 18f, windowRect.y + 14f, windowRect.width - 36f, windowRect.height - 28f));
            GUILayout.Label($"<b>{_openInteractionNpcName}</b>", RichLabelStyle);
            GUILayout.Space(8f);
            // Any kind other than Shop draws the auction-house layout.
            if (_openInteractionKind == NpcInteractionKind.Shop)
            {
                GUILayout.Label("Händler-Testfenster – serverautoritativ geöffnet");
                GUILayout.Button("Übungsaxt – 0 Gold (noch ohne Inventarsystem)");
                GUILayout.Button("Frostkugel – 0 Gold (noch ohne Inventarsystem)");
            }
            else
            {
                GUILayout.Label("Auktionshaus-Testfenster – serverautoritativ geöffnet");
                GUILayout.TextField("Suche (Backend folgt in einem späteren Slice)");
                GUILayout.Button("Suchen");
            }
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Schließen")) _interactionWindowOpen = false;
            GUILayout.EndArea();
        }

        private bool IsPointerOverRuntimeGui(Vector2 pointerPosition)
        {
            // Input System pointer y counts from the bottom, while GUI rects count from the top,
            // so y is flipped. On a 1080-pixel screen, pointer y 1000 becomes 80.
            float mouseY = Screen.height - pointerPosition.y;
            Vector2 point = new Vector2(pointerPosition.x, mouseY);
            if (_diagnosticsOverlay != null && _diagnosticsOverlay.IsVisible && _diagnosticsOverlay.GetPanelRect(Screen.width).Contains(point)) return true;
            float unitFramesTop = _diagnosticsOverlay != null && _diagnosticsOverlay.IsVisible ? _diagnosticsOverlay.GetPanelRect(Screen.width).yMax + 8f : 16f;
            if (new Rect(16f, 16f, 470f, 320f).Contains(point) ||
                new Rect(Screen.width - 336f, unitFramesTop, 320f, 212f).Contains(point))
            {
                return true;
            }
            // The interaction window blocks the pointer only while it is open.
            return _interactionWindowOpen && new Rect((Screen.width - 430f) * 0.5f, (Screen.height - 250f) * 0.5f, 430f, 250f).Contains(point);
        }
        private void CloseClient()
        {
            _client?.Dispose();
            _client = null;
        }

        private void ApplyCommandLineOverrides()
        {
            string[] args = Environment.GetCommandLineArgs();
            // The loop stops one short of the end, so every switch has a following value, and
            // ++index consumes that value. [app, --mmo-port, 9000] sets port 9000; a trailing
            // --mmo-server with no value is ignored.
            for (int index = 0; index + 1 < args.Length; index++)
            {
                switch (args[index])
                {
                    case "--mmo-server":
                        _serverAddress = args[++index];
                        break;
                    case "--mmo-port":
                        // A non-numeric or out-of-range port keeps the previous value.
                        if (int.TryParse(args[++index], out int port) && port >= 1 && port <= 65535) _serverPort = port;
                        break;
                }
            }
        }

        private static short ToNetworkAxis(float value)
        {
            // Scales input from -1 to 1 by MaximumAxis and clamps, so rounding can never exceed
            // the axis limit.
            return (short)Mathf.Clamp(Mathf.RoundToInt(value * MovementIntent.MaximumAxis), -MovementIntent.MaximumAxis, MovementIntent.MaximumAxis);
        }


        private static ushort ToNetworkYaw(float degrees)
        {
            // Maps degrees onto 65536 steps, so 90 degrees becomes 16384. A value just under 360
            // that rounds to 65536 wraps to 0 in the cast, which is the same direction.
            return (ushort)Mathf.RoundToInt(Mathf.Repeat(degrees, 360f) * (65536f / 360f));
        }

        private static short ToNetworkPitch(float degrees)
        {
            // Pitch is sent in hundredths of a degree and limited to ±80 degrees: 12.34 becomes
            // 1234, and 95 becomes 8000.
            return (short)Mathf.Clamp(Mathf.RoundToInt(degrees * 100f), -8000, 8000);
        }

        private static float YawToDegrees(ushort yaw)
        {
            // The inverse of ToNetworkYaw: 16384 becomes 90 degrees.
            return yaw * (360f / 65536f);
        }

        private GUIStyle RichLabelStyle
        {
            get
            {
                // Created lazily, because GUI.skin can only be read inside OnGUI.
                if (_richLabelStyle == null)
                {
                    _richLabelStyle = new GUIStyle(GUI.skin.label) { richText = true };
                }
                return _richLabelStyle;
            }
        }

        /// <summary>
        /// Pairs a candidate with its rank, so the Tab sort compares ranks only.
        /// </summary>
        private readonly struct RankedTabTarget
        {
            public RankedTabTarget(DevelopmentUnitSelectionTarget target, TabTargetRank rank)
            {
                Target = target;
                Rank = rank;
            }

            public DevelopmentUnitSelectionTarget Target { get; }
            public TabTargetRank Rank { get; }
        }
    }
}
