/*
 * Runs one nonblocking, connected UDP session against a game server and keeps the client's latest
 * view of the replicated world. Tick sends a ClientHello every 30 local ticks until ServerHello
 * supplies a connection id; after that it advances the server-tick estimate and sends input once
 * per tick. Poll drains up to a budget of datagrams and passes each one to HandleDatagram, which
 * routes control messages to small handlers and snapshot messages into the atomic assembler. A
 * completed snapshot frame is copied into the latest player, NPC and area-effect arrays,
 * reconciles local prediction and corrects the clock estimate. The receive window, packet sequence
 * counter and RTT estimator are shared by the send and receive paths, because every outbound
 * header echoes inbound acknowledgements.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using MMO.Shared.Protocol;
using MMO.Shared.Simulation;

namespace MMO.ClientCore
{
    /// <summary>
    /// A real UDP implementation of the protocol slice consumed by gameplay.
    /// </summary>
    public sealed partial class DevelopmentProtocolClient : IDisposable
    {
        /// <summary>
        /// Sizes both _predictionHistory and _predictionSentTimestamps, which are indexed by input
        /// sequence modulo this value. It also caps how many unacknowledged inputs
        /// ReconcileLocalMovement replays. For example, sequence 1000 lands in slot 1000 % 512 =
        /// 488, replacing sequence 488.
        /// </summary>
        private const int PredictionHistoryCapacity = 512;
        /// <summary>
        /// Capacity of the consumable combat-event ring. When it is full, HandleCombatEvent
        /// overwrites the oldest unread event and moves the read index forward, so a slow consumer
        /// loses old events instead of blocking new ones.
        /// </summary>
        private const int CombatEventQueueCapacity = 256;
        /// <summary>
        /// Capacity of the combat log ring. It uses the same overwrite-oldest policy as the event
        /// queue, but GetCombatLogEntry reads from it without consuming entries.
        /// </summary>
        private const int CombatLogCapacity = 512;
        /// <summary>
        /// SendSessionClose emits the combined final-diagnostics and close datagram this many
        /// times, each copy under its own packet sequence, so losing one datagram does not lose the
        /// close.
        /// </summary>
        private const int SessionCloseRedundancy = 3;

        /// <summary>The maximum datagrams consumed during one presentation frame.</summary>
        public const int MaximumDatagramsPerPoll = 256;

        /// <summary>
        /// Reused by every Receive call. A span over it that is passed to HandleDatagram is valid
        /// only until the next receive in the Poll loop.
        /// </summary>
        private readonly byte[] _receiveBuffer = new byte[ProtocolConstants.MaxDatagramSize];
        /// <summary>
        /// Backing store for _datagramWriter. CompleteAndSend sends only the encoded prefix of this
        /// buffer.
        /// </summary>
        private readonly byte[] _sendBuffer = new byte[ProtocolConstants.MaxDatagramSize];
        /// <summary>
        /// Set to nonblocking in the constructor, so Receive throws WouldBlock when nothing is
        /// queued, and Poll treats that as the normal end of a drain.
        /// </summary>
        private readonly Socket _socket;
        /// <summary>
        /// Performs every outbound send on the socket, reports socket errors back through
        /// ReportSocketError, and supplies the sent-traffic and simulated-impairment counters
        /// exposed as properties.
        /// </summary>
        private readonly DevelopmentConnectedDatagramSender _sender;
        /// <summary>
        /// The single outbound datagram builder. Every send path calls Reset, adds its messages,
        /// and then calls CompleteAndSend, which writes the packet header.
        /// </summary>
        private readonly DatagramWriter _datagramWriter;
        /// <summary>
        /// Built once from the options and sent in every ClientHello alongside the expected
        /// scenario.
        /// </summary>
        private readonly WorldContentIdentity _worldContentIdentity;
        private readonly BenchmarkScenarioIdentity _expectedScenario;
        /// <summary>
        /// The input, ability-command and interaction-request histories each keep three entries,
        /// slotted by id modulo 3, and their counts stop rising at 3.
        /// </summary>
        private readonly InputCommand[] _inputHistory = new InputCommand[3];
        /// <summary>
        /// QueueAbilityCommand writes command id n into slot n % 3. For example, ids 4, 5 and 6
        /// fill slots 1, 2 and 0, and id 7 then replaces id 4.
        /// </summary>
        private readonly AbilityCommand[] _abilityCommandHistory = new AbilityCommand[3];
        private readonly InteractionRequest[] _interactionRequestHistory = new InteractionRequest[3];
        /// <summary>
        /// Reset to the authoritative server tick on every reconcile. Each simulated movement step
        /// then takes the following tick from it.
        /// </summary>
        private PredictionReplayTimeline _predictionTimeline;
        /// <summary>
        /// Tracks the highest input sequence the server has acknowledged. Its advance result
        /// decides whether ObserveInputAcknowledgements records a latency sample.
        /// </summary>
        private InputAcknowledgementWindow _inputAcknowledgementWindow;
        /// <summary>
        /// Only the first _latestPlayerCount entries are meaningful. The same rule holds for the
        /// NPC and area-effect arrays with their own counts.
        /// </summary>
        private readonly PlayerSnapshot[] _latestPlayers = new PlayerSnapshot[ProtocolConstants.MaxReplicatedPlayers];
        private readonly NpcSnapshot[] _latestNpcs = new NpcSnapshot[ProtocolConstants.MaxReplicatedNpcs];
        private readonly AreaEffectSnapshot[] _latestAreaEffects =
            new AreaEffectSnapshot[ProtocolConstants.MaxReplicatedAreaEffects];
        /// <summary>
        /// Decode target for a single RemoteKinematicBatch message. It is overwritten by each
        /// batch, so HandleDatagram copies accepted samples out before the next batch in the same
        /// datagram is decoded.
        /// </summary>
        private readonly RemoteKinematicSample[] _remoteKinematicScratch =
            new RemoteKinematicSample[ProtocolConstants.MaxReplicatedPlayers];
        /// <summary>
        /// Collects player kinematic samples across all batches in one independent-kinematics
        /// datagram. Its length bounds the total per datagram, and an overflow marks the datagram
        /// as structurally rejected.
        /// </summary>
        private readonly RemoteKinematicSample[] _independentPlayerKinematicScratch =
            new RemoteKinematicSample[ProtocolConstants.MaxReplicatedPlayers];
        /// <summary>
        /// The NPC counterpart of the independent player kinematic accumulator, with the same
        /// per-datagram bound.
        /// </summary>
        private readonly RemoteKinematicSample[] _independentNpcKinematicScratch =
            new RemoteKinematicSample[ProtocolConstants.MaxReplicatedNpcs];
        /// <summary>
        /// Decode target for the records of one PlayerSemanticSnapshotBatch message, which are
        /// applied one by one afterwards.
        /// </summary>
        private readonly PlayerSemanticBatchRecord[] _playerSemanticScratch =
            new PlayerSemanticBatchRecord[ProtocolConstants.MaxReplicatedPlayers];
        /// <summary>
        /// Receives the entity ids of one ReplicatedEntityRemoveBatch message. The codec reports
        /// how many of its 256 slots were filled.
        /// </summary>
        private readonly ulong[] _entityRemoveBatchScratch =
            new ulong[256];
        /// <summary>
        /// Identifies this client in hello, retry, admission-status and close messages. It is
        /// derived from the configured seed, so the same seed yields the same nonce.
        /// </summary>
        private readonly ulong _clientNonce;
        /// <summary>
        /// Holds the default value until a HandshakeRetry for this nonce supplies a cookie. Every
        /// later ClientHello echoes it.
        /// </summary>
        private HandshakeCookie _handshakeCookie;
        private readonly ObservedCombatEvent[] _combatEventQueue =
            new ObservedCombatEvent[CombatEventQueueCapacity];
        private readonly ObservedCombatEvent[] _combatLog = new ObservedCombatEvent[CombatLogCapacity];
        /// <summary>
        /// Shares its slot index with _predictionSentTimestamps, so slot s describes the input
        /// whose sequence is congruent to s modulo 512.
        /// </summary>
        private readonly PredictionEntry[] _predictionHistory = new PredictionEntry[PredictionHistoryCapacity];
        private readonly long[] _predictionSentTimestamps = new long[PredictionHistoryCapacity];
        /// <summary>
        /// Timestamps are in Stopwatch ticks. CompleteAndSend records each outbound sequence here,
        /// and HandleDatagram feeds the acknowledgement fields of each accepted inbound header to
        /// it.
        /// </summary>
        private readonly RttEstimator _packetRtt = new(Stopwatch.Frequency);
        /// <summary>
        /// Accumulates one snapshot frame across datagrams. Each snapshot datagram calls
        /// BeginChunk, adds its entries, and calls CompleteChunk; a finished frame is published and
        /// then marked published.
        /// </summary>
        private readonly AtomicSnapshotAssembler _snapshotAssembler = new();
        private readonly IncompleteSnapshotFrameTracker _incompleteSnapshotFrameTracker = new();
        /// <summary>
        /// Keeps copies of frames that requested acknowledgement, keyed by slot. A later chunk can
        /// then name one of them as its delta baseline through FindSnapshotHistory.
        /// </summary>
        private readonly ClientSnapshotHistory _snapshotHistory = new();
        private readonly RemoteSnapshotAgeMetrics _remoteSnapshotAges = new();
        private readonly InputAuthorityAcknowledgementLatencyMetrics _inputAuthorityAcknowledgementLatencies = new();
        private readonly ServerTickEstimator _serverTickEstimator = new();
        private readonly ClientSessionDiagnostics _sessionDiagnostics = new();
        /// <summary>
        /// Filters duplicate and stale inbound packet sequences. Its Latest and HistoryBits values
        /// go into every outbound header as acknowledgements.
        /// </summary>
        private ReceiveWindow _receiveWindow;
        /// <summary>
        /// Filters combat events by event id, separately from packet sequences, so a repeated event
        /// id is never queued twice.
        /// </summary>
        private ReceiveWindow _combatEventReceiveWindow;
        /// <summary>
        /// Starts at 1 and is consumed once per outbound datagram, including each redundant close
        /// copy.
        /// </summary>
        private uint _nextPacketSequence = 1;
        /// <summary>
        /// The next input sequence to assign. _nextInputSequence - 1 is the newest input sent,
        /// which reconcile and the acknowledgement window both use as their upper bound.
        /// </summary>
        private uint _nextInputSequence = 1;
        private int _inputHistoryCount;
        private int _abilityCommandHistoryCount;
        private int _interactionRequestHistoryCount;
        /// <summary>
        /// Ids start at 1 so that 0 can mean none. TryTakeInteractionResult, for example, treats a
        /// RequestId of 0 as an empty slot.
        /// </summary>
        private uint _nextAbilityCommandId = 1;
        private uint _nextInteractionRequestId = 1;
        private uint _nextPingId = 1;
        /// <summary>
        /// Stamped into each diagnostics report. It advances through SequenceMath.NextNonZero only
        /// after a report has been encoded into a datagram.
        /// </summary>
        private uint _nextDiagnosticsRevision = 1;
        private ulong _latestWorldSnapshotTick;
        /// <summary>
        /// Counts Tick calls. It drives the hello cadence, the diagnostics cadence, the session
        /// length and the tick field of every outbound header.
        /// </summary>
        private ulong _localTick;
        private int _latestPlayerCount;
        private int _latestNpcCount;
        private int _latestAreaEffectCount;
        /// <summary>
        /// The read index and count of the combat-event ring. Unread slot k sits at (read + k) %
        /// CombatEventQueueCapacity.
        /// </summary>
        private int _combatEventQueueRead;
        private int _combatEventQueueCount;
        /// <summary>
        /// The read index and count of the combat-log ring, which uses the same layout as the event
        /// queue.
        /// </summary>
        private int _combatLogRead;
        private int _combatLogCount;
        /// <summary>
        /// Meaningless until the first reconcile sets _hasPredictedLocalMovement. Before that,
        /// Predict records inputs without stepping the simulation.
        /// </summary>
        private MovementState _predictedLocalMovement;
        private bool _hasPredictedLocalMovement;
        /// <summary>
        /// Together, these hold the newest accepted interaction result id. The first filters older
        /// or replayed results, and the second holds the value offered back to the server as an
        /// acknowledgement.
        /// </summary>
        private uint _lastQueuedInteractionResultId;
        private uint _interactionResultAcknowledgement;
        /// <summary>
        /// Passed to every BeginChunk so the assembler can judge new chunks against the last frame
        /// actually shown.
        /// </summary>
        private uint _lastPublishedSnapshotFrameId;
        /// <summary>
        /// Updated only for frames that requested acknowledgement, after they have been copied into
        /// history.
        /// </summary>
        private uint _snapshotFrameAcknowledgement;
        /// <summary>
        /// Rebuilt from NPC door flags on each publish and passed to MovementSimulator. Predicted
        /// and replayed movement therefore sees the doors of the latest frame.
        /// </summary>
        private ushort _arenaOpenDoorMask;
        /// <summary>
        /// Set by either publish path and consumed at the end of Poll. Ages are measured at most
        /// once per poll, however many frames arrived.
        /// </summary>
        private bool _remoteSnapshotAgeObservationPending;
        /// <summary>
        /// Both pins hold only values that passed SanitizeReplicationPin.
        /// </summary>
        private CombatEntityId _replicationTarget;
        private CombatEntityId _replicationFocus;
        /// <summary>
        /// A single slot holding the newest unconsumed result. A newer accepted result replaces one
        /// that was never taken.
        /// </summary>
        private InteractionResult _queuedInteractionResult;
        /// <summary>
        /// Cleared by each successful receive and set by ReportSocketError, so it reflects the
        /// latest outcome rather than any past error.
        /// </summary>
        private SocketError? _lastTransportSocketError;
        private ulong _transportSocketErrors;
        private ClientDiagnosticsCadence _diagnosticsCadence;
        /// <summary>
        /// Subtracted from _localTick to give the session length that diagnostics reports carry.
        /// </summary>
        private ulong _diagnosticsConnectedAtLocalTick;
        /// <summary>
        /// Counts periodic reports that did not fit in the outbound datagram. It saturates at
        /// ulong.MaxValue.
        /// </summary>
        private ulong _diagnosticsPiggybackSkips;
        private bool _disposed;

        /// <summary>Creates a connected datagram socket toward the configured probe server.</summary>
        public DevelopmentProtocolClient(DevelopmentProtocolClientOptions options)
        {
            // Options are validated before any socket is created, so invalid options throw without
            // allocating an endpoint.
            if (options is null) throw new ArgumentNullException(nameof(options));
            options.Validate();
            // The address family follows the configured server address, so both IPv4 and IPv6
            // servers work with the same code.
            _socket = new Socket(options.ServerAddress.AddressFamily, SocketType.Dgram, ProtocolType.Udp)
            {
                Blocking = false
            };
            // Connecting a UDP socket fixes its remote endpoint: sends need no address, and the OS
            // delivers only datagrams from that endpoint to Receive.
            _socket.Connect(new IPEndPoint(options.ServerAddress, options.Port));
            _sender = new DevelopmentConnectedDatagramSender(_socket, options, ReportSocketError);
            _datagramWriter = new DatagramWriter(_sendBuffer);
            _worldContentIdentity = new WorldContentIdentity(
                options.WorldSchemaVersion, options.WorldRevision, options.WorldContentHash);
            _expectedScenario = options.ExpectedScenario;
            // The nonce is eight bytes from a Random seeded by the configured seed combined with a
            // constant, so runs with the same seed reproduce the same nonce.
            byte[] nonceBytes = new byte[sizeof(ulong)];
            new Random(unchecked(options.RandomSeed ^ 0x4D4D4F)).NextBytes(nonceBytes);
            _clientNonce = BitConverter.ToUInt64(nonceBytes, 0);
        }

        /// <summary>Whether the server acknowledged this socket.</summary>
        public bool IsConnected => ConnectionId != 0;
        /// <summary>The server-supplied stable connection identity.</summary>
        public ulong ConnectionId { get; private set; }
        /// <summary>The benchmark identity acknowledged by ServerHello.</summary>
        public BenchmarkScenarioIdentity ActualScenario { get; private set; }
        /// <summary>The unique slot assigned by ServerHello to an exact client nonce.</summary>
        public ushort BenchmarkParticipantOrdinal { get; private set; }
        /// <summary>Exact-nonce hellos rejected by the scenario contract.</summary>
        public ulong RejectedScenarioHellos { get; private set; }
        /// <summary>Client-side estimate of the server simulation tick; lower bound before sync.</summary>
        public ulong EstimatedServerTick => _serverTickEstimator.EstimatedTick;
        /// <summary>Client server-tick estimate preserving authoritative clock fractions.</summary>
        public double EstimatedServerTickPrecise => _serverTickEstimator.EstimatedTickPrecise;
        /// <summary>Increments whenever snapshot authority replaces the estimated timeline.</summary>
        public uint ServerClockCorrectionRevision => _serverTickEstimator.HardCorrectionRevision;
        /// <summary>The signed hard-correction delta from the preceding estimate.</summary>
        public double LastServerClockCorrectionTicks => _serverTickEstimator.LastCorrectionTicks;
        /// <summary>The number of complete player snapshot records received.</summary>
        public ulong ReceivedSnapshots { get; private set; }
        /// <summary>The most recently completed player snapshot.</summary>
        public PlayerSnapshot LatestSnapshot { get; private set; }
        /// <summary>The authoritative simulation tick from the latest snapshot.</summary>
        public ulong LatestWorldSnapshotTick => _latestWorldSnapshotTick;
        /// <summary>The replicated open-door mask of the latest complete snapshot.</summary>
        public ushort ArenaOpenDoorMask => _arenaOpenDoorMask;
        /// <summary>The number of players in the latest snapshot.</summary>
        public int PlayerCount => _latestPlayerCount;
        /// <summary>The number of NPCs in the latest snapshot.</summary>
        public int NpcCount => _latestNpcCount;
        /// <summary>The number of area effects in the latest snapshot.</summary>
        public int AreaEffectCount => _latestAreaEffectCount;
        /// <summary>Whether at least one locally sent input has been predicted.</summary>
        public bool HasPredictedLocalMovement => _hasPredictedLocalMovement;
        /// <summary>The current locally predicted movement state.</summary>
        public MovementState PredictedLocalMovement => _predictedLocalMovement;
        /// <summary>The latest retained prediction tick used for the local player.</summary>
        public ulong PredictedLocalSimulationTick => _predictionTimeline.LastSimulationTick;
        /// <summary>The number of nonzero local reconciliation corrections.</summary>
        public ulong PredictionCorrections { get; private set; }
        /// <summary>The latest local reconciliation correction in millimetres.</summary>
        public double LastPredictionCorrectionMillimetres { get; private set; }
        /// <summary>The maximum local reconciliation correction in millimetres.</summary>
        public double MaximumPredictionCorrectionMillimetres { get; private set; }
        /// <summary>Retained diagnostics for the current connected session.</summary>
        public ClientSessionDiagnostics SessionDiagnostics => _sessionDiagnostics;
        /// <summary>Periodic reports omitted because every outbound datagram was too full.</summary>
        public ulong DiagnosticsPiggybackSkips => _diagnosticsPiggybackSkips;
        /// <summary>The smoothed packet round-trip estimate in milliseconds.</summary>
        public double PacketRttMilliseconds => _packetRtt.SmoothedMilliseconds;
        /// <summary>The latest explicit ping round-trip in milliseconds.</summary>
        public double PingRttMilliseconds { get; private set; }
        /// <summary>Recoverable local socket error observed by the latest poll, if any.</summary>
        public SocketError? LastTransportSocketError => _lastTransportSocketError;
        /// <summary>Total recoverable local socket errors retained for diagnostics.</summary>
        public ulong TransportSocketErrors => _transportSocketErrors;
        /// <summary>Datagrams accepted from the network before packet-level validation.</summary>
        public ulong ReceivedDatagrams { get; private set; }
        /// <summary>Datagrams from the configured remote that satisfied packet authentication.</summary>
        public ulong ValidatedServerDatagrams { get; private set; }
        /// <summary>Payload bytes accepted from the network before validation.</summary>
        public ulong ReceivedBytes { get; private set; }
        /// <summary>How often the bounded loopback drain stopped with data still queued.</summary>
        public ulong ReceiveBudgetExhaustions { get; private set; }
        /// <summary>Datagrams successfully handed to the UDP socket.</summary>
        public ulong SentDatagrams => _sender.SentDatagrams;
        /// <summary>Payload bytes successfully handed to the UDP socket.</summary>
        public ulong SentBytes => _sender.SentBytes;
        /// <summary>Outbound datagrams deterministically dropped by the opt-in test impairment.</summary>
        public ulong SimulatedDroppedPackets => _sender.DroppedPackets;
        /// <summary>Outbound datagrams deterministically duplicated by the opt-in test impairment.</summary>
        public ulong SimulatedDuplicatedPackets => _sender.DuplicatedPackets;
        /// <summary>Outbound datagrams deterministically reordered by the opt-in test impairment.</summary>
        public ulong SimulatedReorderedPackets => _sender.ReorderedPackets;
        /// <summary>The number of nonzero server-authored combat events received.</summary>
        public ulong ReceivedCombatEvents { get; private set; }
        /// <summary>Observed combat events in which this player is the source.</summary>
        public ulong ReceivedDamageDealtEvents { get; private set; }
        /// <summary>Observed combat events in which this player is the target.</summary>
        public ulong ReceivedDamageTakenEvents { get; private set; }
        /// <summary>Authoritative events ignored because this player is not a participant.</summary>
        public ulong RejectedNonParticipantCombatEvents { get; private set; }
        /// <summary>The number of retained combat log events.</summary>
        public int CombatLogCount => _combatLogCount;
        /// <summary>Complete area-effect presence records received.</summary>
        public ulong ReceivedAreaEffectSnapshots { get; private set; }
        /// <summary>Complete NPC records received.</summary>
        public ulong ReceivedNpcSnapshots { get; private set; }
        /// <summary>Server NPC responses accepted by the request window.</summary>
        public ulong ReceivedInteractionResults { get; private set; }
        /// <summary>Accepted responses whose outcome succeeded.</summary>
        public ulong SuccessfulInteractionResults { get; private set; }
        /// <summary>Snapshot frames whose required chunks completed successfully.</summary>
        public ulong ReceivedSnapshotFrames { get; private set; }
        /// <summary>Monotonic client ownership revision for the latest replicated snapshot frame.</summary>
        public ulong SnapshotPresentationRevision { get; private set; }
        /// <summary>Snapshot chunks accepted by the assembler.</summary>
        public ulong ReceivedSnapshotChunks { get; private set; }
        /// <summary>Incomplete snapshot frames discarded after newer state arrived.</summary>
        public ulong DroppedIncompleteSnapshotFrames { get; private set; }
        /// <summary>Incomplete explicit safe frames superseded by a newer frame.</summary>
        public ulong PartialSafeSnapshotSupersessions { get; private set; }
        /// <summary>Incomplete frames not explicitly marked as safe (expected; never a presentation hold).</summary>
        public ulong UnsafeIncompleteSnapshotFrames { get; private set; }
        /// <summary>Independent kinematic frames that completed and published.</summary>
        public ulong IndependentKinematicChunks { get; private set; }
        /// <summary>Player kinematics updated independently of entity descriptors.</summary>
        public ulong IndependentPlayerKinematics { get; private set; }
        /// <summary>NPC kinematics updated independently of entity descriptors.</summary>
        public ulong IndependentNpcKinematics { get; private set; }
        /// <summary>Allocation-free aggregates of every incomplete snapshot-frame discard reason.</summary>
        public IncompleteSnapshotFrameDiagnostics IncompleteSnapshotFrameDiagnostics =>
            _incompleteSnapshotFrameTracker.GetSummary();
        /// <summary>Snapshot chunks ignored because they violated assembly rules.</summary>
        public ulong RejectedSnapshotChunks { get; private set; }
        /// <summary>Structurally or semantically invalid snapshot-chunk payloads.</summary>
        public ulong RejectedSnapshotPayloadChunks { get; private set; }
        /// <summary>Invalid payloads in an otherwise structurally valid frame.</summary>
        public ulong RejectedSnapshotOtherPayloadChunks { get; private set; }
        /// <summary>Frames with impossible manifests, an unknown payload kind, or no payload.</summary>
        public ulong RejectedSnapshotStructureChunks { get; private set; }
        /// <summary>Invalid complete-player snapshot payloads.</summary>
        public ulong RejectedSnapshotPlayerFullEntries { get; private set; }
        /// <summary>Invalid player delta snapshot payloads.</summary>
        public ulong RejectedSnapshotPlayerDeltaEntries { get; private set; }
        /// <summary>Invalid exact structural or dictionary-combat-state players.</summary>
        public ulong RejectedSnapshotPlayerSemanticEntries { get; private set; }
        /// <summary>Invalid one-tick player semantic batch payloads.</summary>
        public ulong RejectedSnapshotPlayerSemanticBatchEntries { get; private set; }
        /// <summary>Invalid complete-NPC snapshot payloads.</summary>
        public ulong RejectedSnapshotNpcFullEntries { get; private set; }
        /// <summary>Invalid NPC delta snapshot payloads.</summary>
        public ulong RejectedSnapshotNpcDeltaEntries { get; private set; }
        /// <summary>Invalid complete-area snapshot payloads.</summary>
        public ulong RejectedSnapshotAreaFullEntries { get; private set; }
        /// <summary>Invalid area delta snapshot payloads.</summary>
        public ulong RejectedSnapshotAreaDeltaEntries { get; private set; }
        /// <summary>Invalid replicated entity removal payloads.</summary>
        public ulong RejectedSnapshotRemovalEntries { get; private set; }
        /// <summary>Invalid batched replicated entity removal payloads.</summary>
        public ulong RejectedSnapshotRemovalBatchEntries { get; private set; }
        /// <summary>Invalid independent remote-kinematic payloads.</summary>
        public ulong RejectedSnapshotKinematicDecodeChunks { get; private set; }
        /// <summary>Invalid remote-kinematic local-player projections.</summary>
        public ulong RejectedSnapshotLocalPlayerKinematicEntries { get; private set; }
        /// <summary>Player kinematic payloads for an entirely departed baseline.</summary>
        public ulong RejectedSnapshotPlayerKinematicInactiveEntries { get; private set; }
        /// <summary>Player kinematic payloads without a contiguous baseline.</summary>
        public ulong RejectedSnapshotPlayerKinematicMissingBaselineEntries { get; private set; }
        /// <summary>Player kinematic payloads for departed/stale entity IDs.</summary>
        public ulong RejectedSnapshotPlayerKinematicMissingEntityEntries { get; private set; }
        /// <summary>Conflicting or exact-duplicate player kinematic records in one frame.</summary>
        public ulong RejectedSnapshotPlayerKinematicDuplicateEntries { get; private set; }
        /// <summary>Invalid bounded player kinematic values.</summary>
        public ulong RejectedSnapshotPlayerKinematicProjectionEntries { get; private set; }
        /// <summary>NPC kinematic payloads for an entirely departed baseline.</summary>
        public ulong RejectedSnapshotNpcKinematicInactiveEntries { get; private set; }
        /// <summary>NPC kinematic payloads without a contiguous baseline.</summary>
        public ulong RejectedSnapshotNpcKinematicMissingBaselineEntries { get; private set; }
        /// <summary>NPC kinematic payloads for departed/stale entity IDs.</summary>
        public ulong RejectedSnapshotNpcKinematicMissingEntityEntries { get; private set; }
        /// <summary>Conflicting or exact-duplicate NPC kinematic records in one frame.</summary>
        public ulong RejectedSnapshotNpcKinematicDuplicateEntries { get; private set; }
        /// <summary>Invalid bounded NPC kinematic values.</summary>
        public ulong RejectedSnapshotNpcKinematicProjectionEntries { get; private set; }
        /// <summary>Invalid snapshot-frame manifests.</summary>
        public ulong RejectedSnapshotManifestChunks { get; private set; }
        /// <summary>Structurally valid but incomplete or superseded frames.</summary>
        public ulong RejectedSnapshotAssemblyFrames { get; private set; }
        /// <summary>Frames discarded because their required previous frame was unavailable.</summary>
        public ulong RejectedSnapshotHistoryFrames { get; private set; }
        /// <summary>Frames that omitted a player snapshot for the local connection.</summary>
        public ulong RejectedSnapshotLocalPlayerFrames { get; private set; }
        /// <summary>Complete snapshot frames without a baseline.</summary>
        public ulong ReceivedFullSnapshotFrames { get; private set; }
        /// <summary>Complete snapshot frames containing delta records.</summary>
        public ulong ReceivedDeltaSnapshotFrames { get; private set; }
        /// <summary>Delta records whose baseline was unavailable when written.</summary>
        public ulong MissingSnapshotBaselines { get; private set; }
        /// <summary>Normal high-frequency on-wire byte target for the latest frame.</summary>
        public ushort ReplicationBudgetBytes { get; private set; }
        /// <summary>Encoded snapshot bytes retained by the latest frame.</summary>
        public ushort ReplicationBytesUsed { get; private set; }
        /// <summary>Entities omitted by any content, cadence, or byte-budget policy.</summary>
        public ushort DeferredEntityCount { get; private set; }
        /// <summary>On-wire byte-budget deferrals in the latest frame.</summary>
        public ushort BudgetDeferredEntityCount { get; private set; }
        /// <summary>Entities selected by the high replication cadence.</summary>
        public ushort HighFrequencyEntityCount { get; private set; }
        /// <summary>Entities selected by the medium replication cadence.</summary>
        public ushort MediumFrequencyEntityCount { get; private set; }
        /// <summary>Entities selected by the low replication cadence.</summary>
        public ushort LowFrequencyEntityCount { get; private set; }
        /// <summary>Remote age distributions from the latest complete snapshot frame.</summary>
        public RemoteSnapshotAgeMetrics RemoteSnapshotAges => _remoteSnapshotAges;
        /// <summary>Local input-to-server-acknowledgement wall-clock latency diagnostics.</summary>
        public InputAuthorityAcknowledgementLatencyMetrics InputAuthorityAcknowledgementLatencies =>
            _inputAuthorityAcknowledgementLatencies;
        /// <summary>The latest exact server admission decision received for this nonce.</summary>
        public AdmissionStatus LatestAdmissionStatus { get; private set; }
        /// <summary>Accepted exact-nonce admission-status messages.</summary>
        public ulong ReceivedAdmissionStatuses { get; private set; }
        /// <summary>Exact-cookie HandshakeRetry messages accepted by this handshake.</summary>
        public ulong ReceivedHandshakeRetries { get; private set; }
        /// <summary>The highest one-based queue position observed during this poll.</summary>
        public uint MaximumObservedAdmissionQueuePosition { get; private set; }

        /// <summary>Receives and processes all immediately available datagrams.</summary>
        public int Poll(int maximumDatagrams = MaximumDatagramsPerPoll)
        {
            // Poll has no network work to do after Dispose, so it throws instead.
            ThrowIfDisposed();
            // A budget of zero or less is rejected, because the loop would process nothing and
            // still count a budget exhaustion.
            if (maximumDatagrams <= 0) throw new ArgumentOutOfRangeException(nameof(maximumDatagrams));
            int processed = 0;
            // Each pass receives at most one datagram. The loop ends on budget, on an empty queue,
            // or on a recoverable socket error.
            for (; processed < maximumDatagrams; processed++)
            {
                int length;
                try
                {
                    // Receive returns immediately because the socket is nonblocking. One datagram
                    // fills the buffer prefix.
                    length = _socket.Receive(_receiveBuffer, 0, _receiveBuffer.Length, SocketFlags.None);
                }
                catch (SocketException exception) when (exception.SocketErrorCode == SocketError.WouldBlock)
                {
                    // WouldBlock means the OS queue is empty, which is the normal end of a drain
                    // rather than an error.
                    break;
                }
                catch (SocketException exception) when (DevelopmentConnectedDatagramSender.IsRecoverableSocketError(exception.SocketErrorCode))
                {
                    // A recoverable error is recorded and the drain stops. Any other
                    // SocketException propagates to the caller.
                    ReportSocketError(exception.SocketErrorCode);
                    break;
                }
                // A successful receive clears the last error, so LastTransportSocketError shows
                // only the state of the latest receive.
                _lastTransportSocketError = null;
                ReceivedDatagrams++;
                // Raw byte and datagram counts include datagrams that HandleDatagram later
                // discards.
                ReceivedBytes += (uint)length;
                HandleDatagram(_receiveBuffer.AsSpan(0, length));
            }
            // Counted whenever the loop ran through the whole budget rather than breaking early.
            // For example, a budget of 256 with 256 datagrams received counts once.
            if (processed == maximumDatagrams) ReceiveBudgetExhaustions++;
            // Ages are measured after every datagram of this poll, against whichever frame was
            // published last.
            if (_remoteSnapshotAgeObservationPending)
            {
                ObserveRemoteSnapshotAges();
                _remoteSnapshotAgeObservationPending = false;
            }
            return processed;
        }

        /// <summary>Sends periodic ping/input packets after presentation handoff.</summary>
        public void Tick(short moveX, short moveZ, ushort aimYaw, short aimPitch, ushort buttonBits)
        {
            ThrowIfDisposed();
            // Until ServerHello sets ConnectionId, the client only handshakes. A hello goes out on
            // local ticks 0, 30, 60 and so on.
            if (!IsConnected)
            {
                if (_localTick % 30 == 0) SendClientHello();
            }
            else
            {
                // The estimate advances before the input is sent, so anything read from it during
                // this send already includes the current tick.
                _serverTickEstimator.AdvanceOneTick();
                SendInput(moveX, moveZ, aimYaw, aimPitch, buttonBits);
            }
            // The counter advances on every call, connected or not, which keeps the hello cadence
            // and diagnostics timing moving.
            _localTick++;
        }

        /// <summary>Sends a graceful close before releasing the UDP endpoint.</summary>
        public void Dispose()
        {
            // Repeated calls return early, so the close is sent at most once.
            if (_disposed) return;
            try
            {
                // A close goes out only for an established session. Only a SocketException from
                // sending is swallowed here.
                if (IsConnected) SendSessionClose();
            }
            catch (SocketException)
            {
                // Shutdown is best-effort at the OS endpoint boundary.
            }
            finally
            {
                // The finally block closes the socket and marks disposal even when encoding throws
                // an InvalidOperationException, which still propagates.
                _socket.Dispose();
                _disposed = true;
            }
        }

        /// <summary>Returns the requested player record from the latest snapshot.</summary>
        public PlayerSnapshot GetPlayerSnapshot(int index)
        {
            ThrowIfDisposed();
            // The unsigned comparison also rejects negative indexes: -1 becomes 4294967295, which
            // is never below the count.
            if ((uint)index >= (uint)_latestPlayerCount)
                throw new ArgumentOutOfRangeException(nameof(index));
            // Returns a copy from the latest published frame, which stays valid until the next
            // publish overwrites the array.
            return _latestPlayers[index];
        }
        /// <summary>Returns the requested area effect from the latest snapshot.</summary>
        public AreaEffectSnapshot GetAreaEffectSnapshot(int index)
        {
            ThrowIfDisposed();
            if ((uint)index >= (uint)_latestAreaEffectCount)
                throw new ArgumentOutOfRangeException(nameof(index));
            return _latestAreaEffects[index];
        }

        /// <summary>Returns the requested NPC record from the latest snapshot.</summary>
        public NpcSnapshot GetNpcSnapshot(int index)
        {
            ThrowIfDisposed();
            if ((uint)index >= (uint)_latestNpcCount)
                throw new ArgumentOutOfRangeException(nameof(index));
            return _latestNpcs[index];
        }

        /// <summary>Consumes the newest complete server response, suppressing older or replayed ones.</summary>
        public bool TryTakeInteractionResult(out InteractionResult result)
        {
            ThrowIfDisposed();
            // HandleInteractionResult never stores RequestId 0, so 0 marks the slot as empty.
            if (_queuedInteractionResult.RequestId == 0)
            {
                result = default;
                return false;
            }
            result = _queuedInteractionResult;
            // Clearing the slot means each result is handed out exactly once.
            _queuedInteractionResult = default;
            return true;
        }

        /// <summary>Consumes the next authoritative combat event involving this player.</summary>
        public bool TryDequeueCombatEvent(out ObservedCombatEvent combatEvent)
        {
            ThrowIfDisposed();
            if (_combatEventQueueCount == 0)
            {
                combatEvent = default;
                return false;
            }
            // Reads the oldest unread event, then moves the read index forward with wraparound, so
            // events come out in arrival order.
            combatEvent = _combatEventQueue[_combatEventQueueRead];
            _combatEventQueueRead = (_combatEventQueueRead + 1) % CombatEventQueueCapacity;
            _combatEventQueueCount--;
            return true;
        }
        /// <summary>Returns the requested event from the bounded combat log.</summary>
        public ObservedCombatEvent GetCombatLogEntry(int index)
        {
            ThrowIfDisposed();
            if ((uint)index >= (uint)_combatLogCount)
                throw new ArgumentOutOfRangeException(nameof(index));
            // Index 0 is the oldest retained entry. For example, with read 510 and count 512,
            // index 5 maps to (510 + 5) % 512 = 3.
            return _combatLog[(_combatLogRead + index) % CombatLogCapacity];
        }
        /// <summary>Queues a typed server-resolved ability command and returns its nonzero identity.</summary>
        public uint QueueAbilityCommand(
            AbilityId abilityId,
            AbilityCommandTargetKind targetKind,
            int targetXMillimetres = 0,
            int targetYMillimetres = 0,
            int targetZMillimetres = 0)
        {
            ThrowIfDisposed();
            // Ground-point abilities need a ground-point target and self-direction abilities need
            // no target; an unknown ability identity is rejected too.
            if (!AbilityCatalog.TryGet(abilityId, out AbilityDefinition definition)
                || (definition.TargetingMode == AbilityTargetingMode.GroundPoint
                    && targetKind != AbilityCommandTargetKind.GroundPoint)
                || (definition.TargetingMode == AbilityTargetingMode.SelfDirection
                    && targetKind != AbilityCommandTargetKind.None))
                throw new ArgumentException("Ability and target kind do not match.", nameof(targetKind));
            // The id is taken before the increment, so the first command gets 1. The command is
            // stamped with the estimated server tick at queue time.
            uint commandId = _nextAbilityCommandId++;
            AbilityCommand command = new(
                commandId,
                EstimatedServerTick,
                abilityId,
                targetKind,
                targetXMillimetres,
                targetYMillimetres,
                targetZMillimetres);
            // Overwrites whichever of the three history entries shares this id modulo 3.
            _abilityCommandHistory[(int)(commandId % 3u)] = command;
            _abilityCommandHistoryCount = Math.Min(_abilityCommandHistoryCount + 1, 3);
            return commandId;
        }

        /// <summary>Queues one concrete server-resolved NPC interaction and returns its nonzero identity.</summary>
        public uint QueueInteractionRequest(ulong npcEntityId, NpcInteractionKind interactionKind)
        {
            ThrowIfDisposed();
            // Entity id 0 and the None kind are rejected, so every queued request names a real
            // target and action.
            if (npcEntityId == 0 || interactionKind == NpcInteractionKind.None)
                throw new ArgumentException("A concrete NPC and interaction kind are required.");
            // As with ability commands, ids start at 1, and the history keeps the newest three in
            // slot id % 3.
            uint requestId = _nextInteractionRequestId++;
            InteractionRequest request = new(requestId, npcEntityId, interactionKind);
            _interactionRequestHistory[(int)(requestId % 3u)] = request;
            _interactionRequestHistoryCount = Math.Min(_interactionRequestHistoryCount + 1, 3);
            return requestId;
        }
        /// <summary>Updates the composite pins announced in subsequent input commands.</summary>
        public void SetReplicationPins(CombatEntityId target, CombatEntityId focus)
        {
            ThrowIfDisposed();
            // Unsupported kinds or zero ids are turned into default before they are stored, so
            // later input commands never carry them.
            _replicationTarget = SanitizeReplicationPin(target);
            _replicationFocus = SanitizeReplicationPin(focus);
        }

        private void SendClientHello()
        {
            // The buffer is sized to the message's wire size. A failed encode throws, because it
            // means the message and buffer disagree.
            Span<byte> buffer = stackalloc byte[ClientHello.WireSize];
            ClientHello hello = new(_clientNonce, in _worldContentIdentity, in _expectedScenario,
                _handshakeCookie);
            if (!MessageCodec.TryWriteClientHello(buffer, in hello))
                throw new InvalidOperationException("ClientHello did not fit its buffer.");
            // Sent as a one-message datagram with the handshake flag. The header carries
            // ConnectionId, which is still 0 at this point.
            SendSingleMessage(PacketFlags.Handshake, MessageType.ClientHello,
                MessageChannel.Control, buffer);
        }

        private void SendSessionClose()
        {
            Span<byte> closeBuffer = stackalloc byte[SessionClose.WireSize];
            SessionClose close = new(_clientNonce, SessionCloseReason.ClientShutdown);
            if (!MessageCodec.TryWriteSessionClose(closeBuffer, in close))
                throw new InvalidOperationException("Session close did not fit its buffer.");
            // The final report is built and encoded once, so every redundant copy carries
            // identical diagnostics and the same revision.
            ClientDiagnosticsReport finalReport = CreateDiagnosticsReport(isFinal: true);
            Span<byte> diagnosticsBuffer = stackalloc byte[ClientDiagnosticsReport.WireSize];
            if (!MessageCodec.TryWriteClientDiagnosticsReport(diagnosticsBuffer, in finalReport))
                throw new InvalidOperationException("Final client diagnostics did not fit its buffer.");
            // The revision advances once, after encoding, because the repeated copies are one
            // logical report.
            _nextDiagnosticsRevision = SequenceMath.NextNonZero(_nextDiagnosticsRevision);

            for (int attempt = 0; attempt < SessionCloseRedundancy; attempt++)
            {
                // Each copy takes its own packet sequence, so the inbound receive window never
                // treats it as a duplicate of an earlier copy.
                uint sequence = _nextPacketSequence++;
                _datagramWriter.Reset();
                // The diagnostics and close travel in one datagram, so the server receives both or
                // neither. If they do not fit, the method throws.
                if (!_datagramWriter.TryAddMessage(MessageType.ClientDiagnosticsReport,
                        MessageChannel.Control, diagnosticsBuffer)
                    || !_datagramWriter.TryAddMessage(MessageType.SessionClose,
                        MessageChannel.Control, closeBuffer))
                    throw new InvalidOperationException("Atomic diagnostics close did not fit datagram.");
                CompleteAndSend(sequence, PacketFlags.None);
            }
            // Flushes the sender after all copies have been queued and before Dispose closes the
            // socket.
            _sender.Flush();
        }

        /// <summary>
        /// Appends to whatever datagram the writer currently holds. It never calls Reset or sends,
        /// so the caller must have started a datagram first.
        /// </summary>
        private void TryAddPeriodicDiagnostics()
        {
            // Does nothing until the cadence says a report is due at the current local tick.
            if (!_diagnosticsCadence.IsDue(_localTick)) return;
            ClientDiagnosticsReport report = CreateDiagnosticsReport(isFinal: false);
            Span<byte> buffer = stackalloc byte[ClientDiagnosticsReport.WireSize];
            // A report that fails to encode throws, because the report is built entirely from
            // local state.
            if (!MessageCodec.TryWriteClientDiagnosticsReport(buffer, in report))
                throw new InvalidOperationException("Client diagnostics report was not canonical.");
            // When the datagram has no room, the skip is counted and the cadence is left unmarked,
            // so the report is tried again on a later datagram.
            if (!_datagramWriter.TryAddMessage(MessageType.ClientDiagnosticsReport,
                    MessageChannel.Control, buffer))
            {
                if (_diagnosticsPiggybackSkips != ulong.MaxValue) _diagnosticsPiggybackSkips++;
                return;
            }
            // The revision advances and the cadence is marked only after the report is actually in
            // the datagram.
            _nextDiagnosticsRevision = SequenceMath.NextNonZero(_nextDiagnosticsRevision);
            _diagnosticsCadence.MarkSent(_localTick);
        }

        private ClientDiagnosticsReport CreateDiagnosticsReport(bool isFinal)
        {
            // Local ticks are divided by 60 to give seconds. For example, 3600 ticks since
            // connection reports as 60, saturated to 32 bits.
            uint sessionSeconds = ClientSessionDiagnostics.SaturateUInt32(
                (_localTick - _diagnosticsConnectedAtLocalTick) / 60);
            // Wide counters are saturated to 32 bits, byte totals are converted to kibibytes, and
            // RTTs are quantized, so the report has a fixed wire size.
            ClientTransportDiagnostics transport = new(
                ClientSessionDiagnostics.QuantizeDeciMillisecondsForWire(PacketRttMilliseconds),
                ClientSessionDiagnostics.QuantizeDeciMillisecondsForWire(PingRttMilliseconds),
                ClientSessionDiagnostics.SaturateUInt32(ReceivedDatagrams),
                ClientSessionDiagnostics.SaturateUInt32(SentDatagrams),
                ClientSessionDiagnostics.BytesToKibibytes(ReceivedBytes),
                ClientSessionDiagnostics.BytesToKibibytes(SentBytes),
                ClientSessionDiagnostics.SaturateUInt32(TransportSocketErrors),
                ClientSessionDiagnostics.SaturateUInt32(ReceiveBudgetExhaustions));
            ClientSnapshotDiagnostics snapshot = new(
                ClientSessionDiagnostics.SaturateUInt32(ReceivedSnapshotFrames),
                ClientSessionDiagnostics.SaturateUInt32(DroppedIncompleteSnapshotFrames),
                ClientSessionDiagnostics.SaturateUInt32(RejectedSnapshotChunks),
                ClientSessionDiagnostics.SaturateUInt32(MissingSnapshotBaselines),
                ClientSessionDiagnostics.SaturateUInt32(RemoteSnapshotAges.FutureDatedSamples));
            // Correction distances are quantized to whole units for the wire. The catch-up discard
            // count is always sent as 0 here.
            ClientPredictionDiagnostics prediction = new(
                ClientSessionDiagnostics.SaturateUInt32(PredictionCorrections),
                ClientSessionDiagnostics.QuantizeMillimetresForWire(LastPredictionCorrectionMillimetres),
                ClientSessionDiagnostics.QuantizeMillimetresForWire(MaximumPredictionCorrectionMillimetres),
                discardedCatchUpTicks: 0);
            // Totals from the combat counters are added to the transport, snapshot and prediction
            // sections to form the final report.
            return _sessionDiagnostics.CreateReport(
                _nextDiagnosticsRevision, sessionSeconds, isFinal,
                in transport, in snapshot, in prediction,
                ReceivedDamageDealtEvents, ReceivedDamageTakenEvents);
        }

        private void SendSingleMessage(PacketFlags flags, MessageType type, MessageChannel channel, ReadOnlySpan<byte> message)
        {
            // Every single-message send consumes one packet sequence and starts from an empty
            // datagram.
            uint sequence = _nextPacketSequence++;
            _datagramWriter.Reset();
            if (!_datagramWriter.TryAddMessage(type, channel, message))
                throw new InvalidOperationException("Message did not fit datagram.");
            CompleteAndSend(sequence, flags);
        }

        private void CompleteAndSend(uint sequence, PacketFlags flags)
        {
            // The header carries the connection id, this datagram's sequence, the piggybacked
            // acknowledgement state of the inbound receive window, and the local tick.
            if (!_datagramWriter.TryComplete(
                    flags,
                    ConnectionId,
                    sequence,
                    _receiveWindow.Latest,
                    _receiveWindow.HistoryBits,
                    _localTick,
                    out int length))
                throw new InvalidOperationException("Failed to encode outbound datagram.");
            // The send time is recorded by sequence before handing the datagram to the sender. A
            // later acknowledgement of that sequence then yields an RTT sample, even for datagrams
            // the impairment dropped.
            _packetRtt.RecordSent(sequence, Stopwatch.GetTimestamp());
            _sender.Send(_sendBuffer.AsSpan(0, length));
        }

        private void HandleDatagram(ReadOnlySpan<byte> datagram)
        {
            // Datagrams with an unreadable header are dropped silently. Once connected, so are
            // those with another connection id; before ServerHello any connection id passes, which
            // lets the hello reply through.
            if (!PacketCodec.TryReadHeader(datagram, out PacketHeader header)
                || (IsConnected && header.ConnectionId != ConnectionId))
                return;
            // Counted after the connection filter but before the duplicate check, so replayed
            // datagrams still count as validated.
            ValidatedServerDatagrams++;
            // A duplicate or stale sequence is dropped before its acknowledgements are processed,
            // so RTT is not sampled twice from one packet.
            if (!_receiveWindow.TryAccept(header.Sequence))
                return;
            _packetRtt.ProcessAcknowledgements(header.Acknowledgement, header.AcknowledgementBits,
                Stopwatch.GetTimestamp());

            // The payload is the header's declared length taken right after the fixed header.
            // Messages are read from it sequentially through offset.
            ReadOnlySpan<byte> payload = datagram.Slice(ProtocolConstants.HeaderSize, header.PayloadLength);
            int offset = 0;
            // Per-datagram state. It records whether a chunk header opened this datagram, whether
            // the assembler accepted it, and why the datagram may be rejected.
            bool sawSnapshotChunk = false, acceptedSnapshotChunk = false, rejectedSnapshotPayload = false;
            bool sawUnknownSnapshotPayload = false;
            bool rejectedSnapshotStructure = false;
            // Counts the snapshot entries carried by this datagram. CompleteChunk compares this
            // count with the chunk header's manifest.
            int announcedSnapshotEntries = 0;
            int independentPlayerKinematicCount = 0, independentNpcKinematicCount = 0;
            SnapshotChunkHeader chunkHeader = default;
            // A framing error returns at once, skipping every completion check below.
            for (int index = 0; index < header.MessageCount; index++)
            {
                if (!PacketCodec.TryReadMessageFrame(payload, ref offset, out MessageType type,
                        out MessageChannel channel, out ReadOnlySpan<byte> message))
                    return;
                switch (type)
                {
                    // A chunk header is valid only as the first message and only once per
                    // datagram. Any later header marks the datagram structurally bad.
                    case MessageType.SnapshotChunkHeader when channel == MessageChannel.Snapshot:
                        if (index != 0 || sawSnapshotChunk
                            || !MessageCodec.TryReadSnapshotChunkHeader(message, out chunkHeader))
                        {
                            rejectedSnapshotStructure = true;
                            break;
                        }
                        sawSnapshotChunk = true;
                        // A nonzero baseline that history cannot provide is counted here.
                        // BeginChunk still decides whether the chunk can proceed.
                        SnapshotStateFrame? history = FindSnapshotHistory(chunkHeader.BaselineFrameId);
                        if (chunkHeader.BaselineFrameId != 0 && history is null) MissingSnapshotBaselines++;
                        // BeginChunk judges the chunk against the last published frame and the
                        // baseline. It may discard an unfinished older frame, which is reported
                        // through discard.
                        var chunkResult = _snapshotAssembler.BeginChunk(in chunkHeader,
                            _lastPublishedSnapshotFrameId,
                            history, out bool discarded,
                            out IncompleteSnapshotFrameDiscard discard);
                        // Discarded frames that were marked for independent remote kinematics
                        // count as supersessions of a safe frame; all others count as unsafe
                        // incomplete frames.
                        if (discarded)
                        {
                            DroppedIncompleteSnapshotFrames++;
                            if ((discard.FrameFlags & SnapshotFrameFlags.IndependentRemoteKinematics) != 0)
                                PartialSafeSnapshotSupersessions++;
                            else UnsafeIncompleteSnapshotFrames++;
                            _incompleteSnapshotFrameTracker.RecordDiscard(in discard);
                        }
                        // Ignored chunks, for example ones for frames the assembler no longer
                        // wants, are only observed by the tracker and are not counted as errors.
                        if (chunkResult == SnapshotChunkBeginResult.Ignored)
                            _incompleteSnapshotFrameTracker.ObserveIgnoredChunk(in chunkHeader);
                        acceptedSnapshotChunk = chunkResult == SnapshotChunkBeginResult.Accepted;
                        if (chunkResult == SnapshotChunkBeginResult.Invalid) rejectedSnapshotStructure = true;
                        break;
                    // Control messages are allowed only in datagrams that did not open with a
                    // chunk header, so snapshot datagrams never carry them.
                    case MessageType.ServerHello when channel == MessageChannel.Control:
                        if (sawSnapshotChunk) rejectedSnapshotStructure = true;
                        else HandleServerHello(message);
                        break;
                    case MessageType.HandshakeRetry when channel == MessageChannel.Control:
                        if (sawSnapshotChunk) rejectedSnapshotStructure = true;
                        else HandleHandshakeRetry(message);
                        break;
                    case MessageType.AdmissionStatus when channel == MessageChannel.Control:
                        if (sawSnapshotChunk) rejectedSnapshotStructure = true;
                        else HandleAdmissionStatus(message);
                        break;
                    case MessageType.Pong when channel == MessageChannel.Control:
                        if (sawSnapshotChunk) rejectedSnapshotStructure = true;
                        else HandlePong(message);
                        break;
                    // Every snapshot entry type follows the same rule. It needs a leading chunk
                    // header, is applied only when that chunk was accepted, and counts toward the
                    // manifest even when it fails.
                    case MessageType.PlayerSnapshot when channel == MessageChannel.Snapshot:
                        if (!sawSnapshotChunk) rejectedSnapshotStructure = true;
                        else if (acceptedSnapshotChunk)
                        {
                            if (!HandleSnapshot(message))
                            {
                                rejectedSnapshotStructure = true;
                                rejectedSnapshotPayload = true;
                                RejectedSnapshotPlayerFullEntries++;
                            }
                            // The entry is counted whether or not it applied. A failure has
                            // already flagged the datagram, so the manifest check is skipped in
                            // that case.
                            announcedSnapshotEntries++;
                        }
                        break;
                    case MessageType.PlayerSnapshotDelta when channel == MessageChannel.Snapshot:
                        if (!sawSnapshotChunk) rejectedSnapshotStructure = true;
                        else if (acceptedSnapshotChunk)
                        {
                            if (!HandlePlayerSnapshotDelta(message))
                            {
                                rejectedSnapshotStructure = true;
                                rejectedSnapshotPayload = true;
                                RejectedSnapshotPlayerDeltaEntries++;
                            }
                            announcedSnapshotEntries++;
                        }
                        break;
                    case MessageType.PlayerSemanticSnapshotDelta when channel == MessageChannel.Snapshot:
                        if (!sawSnapshotChunk) rejectedSnapshotStructure = true;
                        else if (acceptedSnapshotChunk)
                        {
                            if (!HandlePlayerSemanticSnapshotDelta(message))
                            {
                                rejectedSnapshotStructure = true;
                                rejectedSnapshotPayload = true;
                                RejectedSnapshotPlayerSemanticEntries++;
                            }
                            announcedSnapshotEntries++;
                        }
                        break;
                    case MessageType.PlayerSemanticSnapshotBatch
                        when channel == MessageChannel.Snapshot:
                        if (!sawSnapshotChunk) rejectedSnapshotStructure = true;
                        else if (acceptedSnapshotChunk)
                        {
                            // A batch counts each of its records toward the manifest, but only
                            // when the whole batch applied.
                            if (!HandlePlayerSemanticSnapshotBatch(message, out int playerSemanticRecords))
                            {
                                rejectedSnapshotStructure = true;
                                rejectedSnapshotPayload = true;
                                RejectedSnapshotPlayerSemanticBatchEntries++;
                            }
                            else announcedSnapshotEntries += playerSemanticRecords;
                        }
                        break;
                    // Combat events are on the snapshot channel but must not share a datagram with
                    // a snapshot chunk.
                    case MessageType.CombatEvent when channel == MessageChannel.Snapshot:
                        if (sawSnapshotChunk) rejectedSnapshotStructure = true;
                        else HandleCombatEvent(message);
                        break;
                    case MessageType.AreaEffectSnapshot when channel == MessageChannel.Snapshot:
                        if (!sawSnapshotChunk) rejectedSnapshotStructure = true;
                        else if (acceptedSnapshotChunk)
                        {
                            if (!HandleAreaEffectSnapshot(message))
                            {
                                rejectedSnapshotStructure = true;
                                rejectedSnapshotPayload = true;
                                RejectedSnapshotAreaFullEntries++;
                            }
                            announcedSnapshotEntries++;
                        }
                        break;
                    case MessageType.AreaEffectSnapshotDelta when channel == MessageChannel.Snapshot:
                        if (!sawSnapshotChunk) rejectedSnapshotStructure = true;
                        else if (acceptedSnapshotChunk)
                        {
                            if (!HandleAreaEffectSnapshotDelta(message))
                            {
                                rejectedSnapshotStructure = true;
                                rejectedSnapshotPayload = true;
                                RejectedSnapshotAreaDeltaEntries++;
                            }
                            announcedSnapshotEntries++;
                        }
                        break;
                    case MessageType.NpcSnapshot when channel == MessageChannel.Snapshot:
                        if (!sawSnapshotChunk) rejectedSnapshotStructure = true;
                        else if (acceptedSnapshotChunk)
                        {
                            if (!HandleNpcSnapshot(message))
                            {
                                rejectedSnapshotStructure = true;
                                rejectedSnapshotPayload = true;
                                RejectedSnapshotNpcFullEntries++;
                            }
                            announcedSnapshotEntries++;
                        }
                        break;
                    case MessageType.NpcSnapshotDelta when channel == MessageChannel.Snapshot:
                        if (!sawSnapshotChunk) rejectedSnapshotStructure = true;
                        else if (acceptedSnapshotChunk)
                        {
                            if (!HandleNpcSnapshotDelta(message))
                            {
                                rejectedSnapshotStructure = true;
                                rejectedSnapshotPayload = true;
                                RejectedSnapshotNpcDeltaEntries++;
                            }
                            announcedSnapshotEntries++;
                        }
                        break;
                    case MessageType.RemoteKinematicBatch when channel == MessageChannel.Snapshot:
                        if (!sawSnapshotChunk) rejectedSnapshotStructure = true;
                        else if (acceptedSnapshotChunk)
                        {
                            // On success, the decoded samples are still in
                            // _remoteKinematicScratch. They must be copied out below before
                            // another batch message overwrites them.
                            if (!HandleRemoteKinematicBatch(message, out int kinematicEntries,
                                    out RemoteKinematicKind kinematicKind,
                                    out SnapshotKinematicPayloadRejectReason kinematicReject))
                            {
                                rejectedSnapshotStructure = true;
                                rejectedSnapshotPayload = true;
                                RecordKinematicPayloadRejection(kinematicReject);
                            }
                            else
                            {
                                announcedSnapshotEntries += kinematicEntries;
                                // Only frames flagged for independent remote kinematics collect
                                // samples for early publication. In other frames, the samples live
                                // only in the assembler.
                                bool independentFrame = (chunkHeader.FrameFlags
                                        & SnapshotFrameFlags.IndependentRemoteKinematics) != 0;
                                if (independentFrame && kinematicKind == RemoteKinematicKind.Player)
                                {
                                    // The check is written as a subtraction so it cannot overflow.
                                    // For example, with a capacity of 64 and 60 already held, 5
                                    // new entries exceed the remaining 4 and are rejected.
                                    if (kinematicEntries > _independentPlayerKinematicScratch.Length
                                        - independentPlayerKinematicCount)
                                    {
                                        rejectedSnapshotStructure = true;
                                    }
                                    else
                                    {
                                        // Appends the batch after the samples already collected
                                        // from earlier batches in this datagram.
                                        _remoteKinematicScratch.AsSpan(0, kinematicEntries)
                                            .CopyTo(_independentPlayerKinematicScratch.AsSpan(
                                                independentPlayerKinematicCount));
                                        independentPlayerKinematicCount += kinematicEntries;
                                    }
                                }
                                else if (independentFrame && kinematicKind == RemoteKinematicKind.NonPlayerCharacter)
                                {
                                    // The NPC accumulator gets the same bounded append as the
                                    // player one.
                                    if (kinematicEntries > _independentNpcKinematicScratch.Length
                                        - independentNpcKinematicCount)
                                    {
                                        rejectedSnapshotStructure = true;
                                    }
                                    else
                                    {
                                        _remoteKinematicScratch.AsSpan(0, kinematicEntries)
                                            .CopyTo(_independentNpcKinematicScratch.AsSpan(
                                                independentNpcKinematicCount));
                                        independentNpcKinematicCount += kinematicEntries;
                                    }
                                }
                            }
                        }
                        break;
                    // Removals arrive on the control channel, yet they still belong to a snapshot
                    // chunk and count toward its manifest.
                    case MessageType.ReplicatedEntityRemove when channel == MessageChannel.Control:
                        if (!sawSnapshotChunk) rejectedSnapshotStructure = true;
                        else if (acceptedSnapshotChunk)
                        {
                            if (!HandleReplicatedEntityRemove(message))
                            {
                                rejectedSnapshotStructure = true;
                                rejectedSnapshotPayload = true;
                                RejectedSnapshotRemovalEntries++;
                            }
                            announcedSnapshotEntries++;
                        }
                        break;
                    case MessageType.ReplicatedEntityRemoveBatch
                        when channel == MessageChannel.Control:
                        if (!sawSnapshotChunk) rejectedSnapshotStructure = true;
                        else if (acceptedSnapshotChunk)
                        {
                            if (!HandleReplicatedEntityRemoveBatch(message,
                                    out int removalBatchEntries))
                            {
                                rejectedSnapshotStructure = true;
                                rejectedSnapshotPayload = true;
                                RejectedSnapshotRemovalBatchEntries++;
                            }
                            else announcedSnapshotEntries += removalBatchEntries;
                        }
                        break;
                    // Interaction results, like other control replies, are refused inside snapshot
                    // datagrams.
                    case MessageType.InteractionResult when channel == MessageChannel.Control:
                        if (sawSnapshotChunk) rejectedSnapshotStructure = true;
                        else HandleInteractionResult(message);
                        break;
                    default:
                        // An unknown snapshot-channel message sets a flag, and rejects the
                        // datagram outright when no chunk header came first. Unknown
                        // control-channel types are ignored.
                        if (channel == MessageChannel.Snapshot)
                        {
                            sawUnknownSnapshotPayload = true;
                            if (!sawSnapshotChunk) rejectedSnapshotStructure = true;
                        }
                        break;
                }
            }
            // Datagrams without a chunk header are finished here; their control messages have
            // already been handled.
            if (!sawSnapshotChunk) return;

            // The datagram is malformed if any message set a flag, or if the messages did not
            // consume the whole payload.
            bool malformedPayload = rejectedSnapshotStructure || offset != payload.Length;
            // CompleteChunk runs only for a well-formed, accepted chunk and checks the counted
            // entries against the manifest.
            bool structurallyInvalid = !malformedPayload && acceptedSnapshotChunk
                && !_snapshotAssembler.CompleteChunk(in chunkHeader, announcedSnapshotEntries);
            if (malformedPayload || structurallyInvalid)
            {
                // The in-progress frame is invalidated only if this chunk had been admitted into
                // it. A rejected chunk of an ignored frame leaves the assembler unchanged.
                if (acceptedSnapshotChunk) _snapshotAssembler.Invalidate();
                RejectedSnapshotChunks++;
                // Malformed chunks are split into pure structure problems and payload failures. A
                // manifest mismatch is counted separately.
                if (malformedPayload)
                {
                    RejectedSnapshotPayloadChunks++;
                    if (!rejectedSnapshotPayload) RejectedSnapshotStructureChunks++;
                    else if (sawUnknownSnapshotPayload) RejectedSnapshotOtherPayloadChunks++;
                }
                else RejectedSnapshotManifestChunks++;
                return;
            }
            // A chunk the assembler ignored ends here quietly, after having been checked for
            // well-formedness.
            if (!acceptedSnapshotChunk) return;

            ReceivedSnapshotChunks++;
            // Independent kinematics are published per chunk, before the frame completes, so
            // remote motion can update between full frames.
            if ((_snapshotAssembler.FrameFlags & SnapshotFrameFlags.IndependentRemoteKinematics) != 0)
            {
                IndependentKinematicChunks++;
                PublishIndependentRemoteKinematics(
                    _independentPlayerKinematicScratch.AsSpan(0, independentPlayerKinematicCount),
                    _independentNpcKinematicScratch.AsSpan(0, independentNpcKinematicCount),
                    _snapshotAssembler.ServerTick);
            }
            // A complete frame is published. Having every chunk yet still being incomplete can
            // only mean an inconsistency, so that frame is dropped.
            if (_snapshotAssembler.IsComplete)
            {
                PublishAssembledSnapshot();
            }
            else if (_snapshotAssembler.HasAllChunks)
            {
                RejectedSnapshotChunks++;
                _snapshotAssembler.Invalidate();
                RejectedSnapshotAssemblyFrames++;
            }
        }

        /// <summary>
        /// All four identity fields must match exactly for a scenario to count as the expected one.
        /// </summary>
        private static bool ScenarioIdentityMatches(
            in BenchmarkScenarioIdentity expected, in BenchmarkScenarioIdentity actual) =>
            expected.ScenarioId == actual.ScenarioId
            && expected.SchemaVersion == actual.SchemaVersion
            && expected.ScenarioVersion == actual.ScenarioVersion
            && expected.ContentHash == actual.ContentHash;

        private void HandleHandshakeRetry(ReadOnlySpan<byte> payload)
        {
            // Retries are ignored once connected, and also when the nonce does not match this
            // client.
            if (IsConnected || !MessageCodec.TryReadHandshakeRetry(payload, out HandshakeRetry retry)
                || retry.ClientNonce != _clientNonce) return;
            // The stored cookie is sent at once in a fresh ClientHello, rather than waiting for
            // the 30-tick hello cadence.
            _handshakeCookie = retry.Cookie;
            ReceivedHandshakeRetries++;
            SendClientHello();
        }

        private void HandleAdmissionStatus(ReadOnlySpan<byte> payload)
        {
            // Admission statuses are accepted whether or not the client is connected, but only for
            // this client's nonce.
            if (!MessageCodec.TryReadAdmissionStatus(payload, out AdmissionStatus status)
                || status.ClientNonce != _clientNonce) return;
            LatestAdmissionStatus = status;
            ReceivedAdmissionStatuses++;
            // The running maximum is kept across polls, because it is never reset here.
            MaximumObservedAdmissionQueuePosition = Math.Max(
                MaximumObservedAdmissionQueuePosition, status.QueuePosition);
        }

        private void HandlePong(ReadOnlySpan<byte> payload)
        {
            // The pong shares the ping wire format and echoes the Stopwatch timestamp this client
            // sent.
            if (!MessageCodec.TryReadPing(payload, out Ping pong))
                return;
            // The RTT is the difference in Stopwatch ticks scaled to milliseconds. For example,
            // with a frequency of 10,000,000, a difference of 250,000 gives 25 ms.
            long sentTimestamp = unchecked((long)pong.MonotonicTimestamp);
            long latestTimestamp = Stopwatch.GetTimestamp();
            PingRttMilliseconds = (latestTimestamp - sentTimestamp) * 1000.0 / Stopwatch.Frequency;
        }

        private bool HandleSnapshot(ReadOnlySpan<byte> payload)
        {
            // A full player record needs no baseline. It is decoded and added to the frame under
            // assembly.
            if (!MessageCodec.TryReadPlayerSnapshot(payload, out PlayerSnapshot snapshot))
                return false;
            return _snapshotAssembler.TryAddPlayer(in snapshot);
        }

        private bool HandlePlayerSnapshotDelta(ReadOnlySpan<byte> payload)
        {
            // The connection id is read first to find the player's baseline in the assembler. The
            // delta is then applied at the frame's server tick.
            if (!SnapshotDeltaCodec.TryReadPlayerIdentity(payload, out ulong connectionId)
                || !_snapshotAssembler.TryGetPlayerBaseline(connectionId, out PlayerSnapshot baseline)
                || !SnapshotDeltaCodec.TryReadPlayerDelta(
                    payload, _snapshotAssembler.ServerTick, ref baseline, out PlayerSnapshot snapshot))
                return false;
            return _snapshotAssembler.TryAddPlayer(in snapshot);
        }

        private bool HandlePlayerSemanticSnapshotDelta(ReadOnlySpan<byte> payload)
        {
            // A semantic delta is decoded like a normal delta. It is then refused if any changed
            // field lies outside the player semantic-state mask.
            if (!SnapshotDeltaCodec.TryReadPlayerIdentity(payload, out ulong connectionId)
                || !_snapshotAssembler.TryGetPlayerBaseline(connectionId, out PlayerSnapshot baseline)
                || !SnapshotDeltaCodec.TryReadPlayerDelta(
                    payload, _snapshotAssembler.ServerTick, ref baseline, out PlayerSnapshot snapshot)
                || (SnapshotDeltaCodec.GetPlayerChangeMask(in snapshot, in baseline)
                    & ~RemoteKinematicProjection.PlayerSemanticStateMask) != 0)
                return false;
            return _snapshotAssembler.TryAddPlayerSemantic(in snapshot);
        }

        private bool HandlePlayerSemanticSnapshotBatch(
            ReadOnlySpan<byte> payload, out int entries)
        {
            entries = 0;
            // Decodes every record into scratch first. Each record is then applied against its own
            // baseline.
            if (!PlayerSemanticBatchCodec.TryRead(
                    payload, _playerSemanticScratch, out int count))
                return false;
            for (int index = 0; index < count; index++)
            {
                PlayerSemanticBatchRecord record = _playerSemanticScratch[index];
                // The first failing record fails the whole message. Records added before it stay
                // in the assembler until the caller invalidates the frame.
                if (!_snapshotAssembler.TryGetPlayerBaseline(
                        record.EntityId, out PlayerSnapshot baseline)
                    || !PlayerSemanticBatchCodec.TryApplyRecord(
                        payload, in record, _snapshotAssembler.ServerTick,
                        in baseline, out PlayerSnapshot snapshot)
                    || !_snapshotAssembler.TryAddPlayerSemantic(in snapshot))
                    return false;
            }
            // The count is reported only on success, so a failed batch adds nothing to the
            // manifest tally.
            entries = count;
            return true;
        }

        private void HandleCombatEvent(ReadOnlySpan<byte> payload)
        {
            if (!MessageCodec.TryReadCombatEvent(payload, out CombatEvent combatEvent))
                return;
            // The perspective is computed from this client's ConnectionId. Events that involve
            // neither source nor target are counted and dropped before the duplicate window sees
            // them.
            CombatEventPerspective perspective =
                ObservedCombatEvent.GetPerspective(in combatEvent, ConnectionId);
            if (perspective == CombatEventPerspective.None)
            {
                RejectedNonParticipantCombatEvents++;
                return;
            }
            // Repeated event ids stop here, so neither the queue nor the log holds duplicates.
            if (!_combatEventReceiveWindow.TryAccept(combatEvent.EventId))
                return;

            var observed = new ObservedCombatEvent(in combatEvent, perspective);
            // The slot is read plus count, with wraparound. When full, this equals the read index:
            // for example, read 10 and count 256 give slot 10, the oldest event, which is
            // overwritten before read moves on.
            int queueSlot = (_combatEventQueueRead + _combatEventQueueCount)
                % CombatEventQueueCapacity;
            _combatEventQueue[queueSlot] = observed;
            if (_combatEventQueueCount < CombatEventQueueCapacity) _combatEventQueueCount++;
            else _combatEventQueueRead = (_combatEventQueueRead + 1) % CombatEventQueueCapacity;

            // The log uses the same append arithmetic, so it keeps the newest 512 events in order.
            int logSlot = (_combatLogRead + _combatLogCount) % CombatLogCapacity;
            _combatLog[logSlot] = observed;
            if (_combatLogCount < CombatLogCapacity) _combatLogCount++;
            else _combatLogRead = (_combatLogRead + 1) % CombatLogCapacity;

            ReceivedCombatEvents++;
            // Perspective is tested as flags, so an event carrying both flags raises both
            // counters.
            if ((perspective & CombatEventPerspective.DamageDealt) != 0)
                ReceivedDamageDealtEvents++;
            if ((perspective & CombatEventPerspective.DamageTaken) != 0)
                ReceivedDamageTakenEvents++;
        }

        private bool HandleAreaEffectSnapshot(ReadOnlySpan<byte> payload)
        {
            // A full area-effect record is decoded and added without a baseline.
            if (!MessageCodec.TryReadAreaEffectSnapshot(payload, out AreaEffectSnapshot snapshot))
                return false;
            return _snapshotAssembler.TryAddAreaEffect(in snapshot);
        }

        private bool HandleAreaEffectSnapshotDelta(ReadOnlySpan<byte> payload)
        {
            // The effect id selects the baseline that the delta is applied to at the frame's
            // server tick.
            if (!SnapshotDeltaCodec.TryReadAreaEffectIdentity(
                    payload, out uint effectId)
                || !_snapshotAssembler.TryGetAreaEffectBaseline(
                    effectId, out AreaEffectSnapshot baseline)
                || !SnapshotDeltaCodec.TryReadAreaEffectDelta(
                    payload, _snapshotAssembler.ServerTick, ref baseline,
                    out AreaEffectSnapshot snapshot))
                return false;
            return _snapshotAssembler.TryAddAreaEffect(in snapshot);
        }

        private bool HandleNpcSnapshot(ReadOnlySpan<byte> payload)
        {
            // A full NPC record is decoded and added without a baseline.
            if (!MessageCodec.TryReadNpcSnapshot(payload, out NpcSnapshot snapshot))
                return false;
            return _snapshotAssembler.TryAddNpc(in snapshot);
        }

        private bool HandleNpcSnapshotDelta(ReadOnlySpan<byte> payload)
        {
            // The NPC entity id selects the baseline that the delta is applied to at the frame's
            // server tick.
            if (!SnapshotDeltaCodec.TryReadNpcIdentity(payload, out ulong entityId)
                || !_snapshotAssembler.TryGetNpcBaseline(entityId, out NpcSnapshot baseline)
                || !SnapshotDeltaCodec.TryReadNpcDelta(
                    payload, _snapshotAssembler.ServerTick, ref baseline, out NpcSnapshot snapshot))
                return false;
            return _snapshotAssembler.TryAddNpc(in snapshot);
        }

        private bool HandleRemoteKinematicBatch(
            ReadOnlySpan<byte> payload, out int entries,
            out RemoteKinematicKind kind,
            out SnapshotKinematicPayloadRejectReason rejectReason)
        {
            // Outputs are cleared first, so every early return reports zero entries and a defined
            // kind.
            entries = 0;
            kind = default;
            rejectReason = SnapshotKinematicPayloadRejectReason.None;
            // Only the sorted entity-id delta identity mode is accepted; any other mode is
            // treated as a decode failure.
            if (!RemoteKinematicBatchCodec.TryRead(
                    payload, _remoteKinematicScratch, out kind, out RemoteKinematicIdentityMode identityMode,
                    out _, out _, out _, out int count)
                || identityMode != RemoteKinematicIdentityMode.SortedEntityIdDelta)
            {
                rejectReason = SnapshotKinematicPayloadRejectReason.Decode;
                return false;
            }
            // Samples are applied in order, and the first rejection fails the whole batch with its
            // reason.
            for (int index = 0; index < count; index++)
            {
                RemoteKinematicSample sample = _remoteKinematicScratch[index];
                // A player batch must never describe the local player. One such sample rejects the
                // whole batch.
                if (kind == RemoteKinematicKind.Player && sample.EntityId == ConnectionId)
                {
                    rejectReason = SnapshotKinematicPayloadRejectReason.LocalPlayer;
                    return false;
                }
                // An unknown kind maps to InvalidProjection, which the reason mapping then
                // classifies.
                SnapshotKinematicApplyResult result = kind switch
                {
                    RemoteKinematicKind.Player => _snapshotAssembler.TryAddPlayerKinematicDetailed(in sample),
                    RemoteKinematicKind.NonPlayerCharacter => _snapshotAssembler.TryAddNpcKinematicDetailed(in sample),
                    _ => SnapshotKinematicApplyResult.InvalidProjection,
                };
                if (result != SnapshotKinematicApplyResult.Accepted)
                {
                    rejectReason = ToKinematicPayloadRejectReason(kind, result);
                    return false;
                }
            }
            entries = count;
            return true;
        }

        /// <summary>
        /// Turns the single rejection reason of a kinematic batch into the matching diagnostic
        /// counter. Unlisted reasons are counted as other payload failures.
        /// </summary>
        private void RecordKinematicPayloadRejection(
            SnapshotKinematicPayloadRejectReason reason)
        {
            switch (reason)
            {
                case SnapshotKinematicPayloadRejectReason.Decode:
                    RejectedSnapshotKinematicDecodeChunks++;
                    break;
                case SnapshotKinematicPayloadRejectReason.LocalPlayer:
                    RejectedSnapshotLocalPlayerKinematicEntries++;
                    break;
                case SnapshotKinematicPayloadRejectReason.PlayerInactive:
                    RejectedSnapshotPlayerKinematicInactiveEntries++;
                    break;
                case SnapshotKinematicPayloadRejectReason.PlayerMissingBaseline:
                    RejectedSnapshotPlayerKinematicMissingBaselineEntries++;
                    break;
                case SnapshotKinematicPayloadRejectReason.PlayerMissingEntity:
                    RejectedSnapshotPlayerKinematicMissingEntityEntries++;
                    break;
                case SnapshotKinematicPayloadRejectReason.PlayerDuplicate:
                    RejectedSnapshotPlayerKinematicDuplicateEntries++;
                    break;
                case SnapshotKinematicPayloadRejectReason.PlayerProjection:
                    RejectedSnapshotPlayerKinematicProjectionEntries++;
                    break;
                case SnapshotKinematicPayloadRejectReason.NpcInactive:
                    RejectedSnapshotNpcKinematicInactiveEntries++;
                    break;
                case SnapshotKinematicPayloadRejectReason.NpcMissingBaseline:
                    RejectedSnapshotNpcKinematicMissingBaselineEntries++;
                    break;
                case SnapshotKinematicPayloadRejectReason.NpcMissingEntity:
                    RejectedSnapshotNpcKinematicMissingEntityEntries++;
                    break;
                case SnapshotKinematicPayloadRejectReason.NpcDuplicate:
                    RejectedSnapshotNpcKinematicDuplicateEntries++;
                    break;
                case SnapshotKinematicPayloadRejectReason.NpcProjection:
                    RejectedSnapshotNpcKinematicProjectionEntries++;
                    break;
                default:
                    RejectedSnapshotOtherPayloadChunks++;
                    break;
            }
        }

        /// <summary>
        /// None marks success. Every other value names the counter that
        /// RecordKinematicPayloadRejection increments.
        /// </summary>
        private enum SnapshotKinematicPayloadRejectReason : byte
        {
            None,
            Decode,
            LocalPlayer,
            PlayerInactive,
            PlayerMissingBaseline,
            PlayerMissingEntity,
            PlayerDuplicate,
            PlayerProjection,
            NpcInactive,
            NpcMissingBaseline,
            NpcMissingEntity,
            NpcDuplicate,
            NpcProjection,
        }

        /// <summary>
        /// Maps an apply result to a reason for the entity kind. Results that are not listed count
        /// as projection failures, and any kind other than Player or NonPlayerCharacter counts as a
        /// decode failure.
        /// </summary>
        private static SnapshotKinematicPayloadRejectReason ToKinematicPayloadRejectReason(
            RemoteKinematicKind kind, SnapshotKinematicApplyResult result)
        {
            if (kind == RemoteKinematicKind.Player)
            {
                return result switch
                {
                    SnapshotKinematicApplyResult.InactiveFrame =>
                        SnapshotKinematicPayloadRejectReason.PlayerInactive,
                    SnapshotKinematicApplyResult.MissingBaseline =>
                        SnapshotKinematicPayloadRejectReason.PlayerMissingBaseline,
                    SnapshotKinematicApplyResult.MissingEntity =>
                        SnapshotKinematicPayloadRejectReason.PlayerMissingEntity,
                    SnapshotKinematicApplyResult.DuplicateOperation =>
                        SnapshotKinematicPayloadRejectReason.PlayerDuplicate,
                    _ => SnapshotKinematicPayloadRejectReason.PlayerProjection,
                };
            }
            if (kind == RemoteKinematicKind.NonPlayerCharacter)
            {
                return result switch
                {
                    SnapshotKinematicApplyResult.InactiveFrame =>
                        SnapshotKinematicPayloadRejectReason.NpcInactive,
                    SnapshotKinematicApplyResult.MissingBaseline =>
                        SnapshotKinematicPayloadRejectReason.NpcMissingBaseline,
                    SnapshotKinematicApplyResult.MissingEntity =>
                        SnapshotKinematicPayloadRejectReason.NpcMissingEntity,
                    SnapshotKinematicApplyResult.DuplicateOperation =>
                        SnapshotKinematicPayloadRejectReason.NpcDuplicate,
                    _ => SnapshotKinematicPayloadRejectReason.NpcProjection,
                };
            }
            return SnapshotKinematicPayloadRejectReason.Decode;
        }

        /// <summary>
        /// Decodes one removal and asks the assembler to remove that entity from the frame under
        /// assembly.
        /// </summary>
        private bool HandleReplicatedEntityRemove(ReadOnlySpan<byte> payload) =>
            MessageCodec.TryReadReplicatedEntityRemove(payload, out ReplicatedEntityRemove removal)
            && _snapshotAssembler.TryRemove(in removal);

        private bool HandleReplicatedEntityRemoveBatch(
            ReadOnlySpan<byte> payload, out int entries)
        {
            entries = 0;
            // The codec fills scratch with ids of one kind, and the assembler removes all of them.
            // Either step failing fails the whole message.
            if (!ReplicatedEntityRemoveBatchCodec.TryRead(
                    payload, _entityRemoveBatchScratch, out ReplicatedEntityKind kind,
                    out int count)
                || !_snapshotAssembler.TryRemoveBatch(kind,
                    _entityRemoveBatchScratch.AsSpan(0, count)))
                return false;
            entries = count;
            return true;
        }

        private void PublishAssembledSnapshot()
        {
            // Frames that request acknowledgement are copied into history before anything else
            // changes, so later deltas can use them as baselines.
            bool ownershipFrame = (_snapshotAssembler.FrameFlags
                & SnapshotFrameFlags.AcknowledgementRequested) != 0;
            if (ownershipFrame)
            {
                SnapshotStateFrame destination = _snapshotHistory.GetOrCreate(
                    _snapshotAssembler.AcknowledgementSlot, _snapshotAssembler.PlayerCount,
                    _snapshotAssembler.NpcCount, _snapshotAssembler.AreaEffectCount);
                // If the copy fails, the whole publish is abandoned and the frame invalidated;
                // counts, tick and the acknowledgement are left unchanged.
                if (!_snapshotAssembler.TryCopyTo(destination))
                {
                    _snapshotAssembler.Invalidate();
                    RejectedSnapshotChunks++;
                    RejectedSnapshotHistoryFrames++;
                    return;
                }
            }
            // Copies players into the latest array and finds the local player's index, leaving -1
            // when it is absent.
            int localIndex = -1;
            for (int index = 0; index < _snapshotAssembler.PlayerCount; index++)
            {
                PlayerSnapshot snapshot = _snapshotAssembler.GetPlayer(index);
                _latestPlayers[index] = snapshot;
                if (snapshot.ConnectionId == ConnectionId) localIndex = index;
            }
            // While connected, a frame without the local player is refused. Before connection,
            // ConnectionId is 0 and any frame is accepted.
            if (IsConnected && localIndex < 0)
            {
                _snapshotAssembler.Invalidate();
                RejectedSnapshotChunks++;
                RejectedSnapshotLocalPlayerFrames++;
                return;
            }
            // The door mask is rebuilt from scratch, so a door that is no longer flagged open is
            // cleared.
            ushort doorMask = 0;
            for (int index = 0; index < _snapshotAssembler.NpcCount; index++)
            {
                NpcSnapshot npc = _snapshotAssembler.GetNpc(index);
                _latestNpcs[index] = npc;
                // An open NPC door that maps to an arena door sets that door's bit; for example
                // door index 3 sets bit value 8.
                if ((npc.Flags & NpcFlags.DoorOpen) != 0
                    && CombatLabArena.TryGetDoorIndex(npc.EntityId, out int doorIndex))
                    doorMask |= (ushort)(1 << doorIndex);
            }
            _arenaOpenDoorMask = doorMask;
            for (int index = 0; index < _snapshotAssembler.AreaEffectCount; index++)
                _latestAreaEffects[index] = _snapshotAssembler.GetAreaEffect(index);
            // The counts are updated after all arrays are filled, so the getters never expose a
            // count larger than the data written.
            _latestPlayerCount = _snapshotAssembler.PlayerCount;
            _latestNpcCount = _snapshotAssembler.NpcCount;
            _latestAreaEffectCount = _snapshotAssembler.AreaEffectCount;
            _latestWorldSnapshotTick = _snapshotAssembler.ServerTick;
            _remoteSnapshotAgeObservationPending = true;
            // Recording the published frame id lets the next BeginChunk judge freshness against
            // it.
            _lastPublishedSnapshotFrameId = _snapshotAssembler.FrameId;
            if (ownershipFrame) _snapshotFrameAcknowledgement = _snapshotAssembler.FrameId;
            ReplicationBudgetBytes = _snapshotAssembler.ReplicationBudgetBytes;
            ReplicationBytesUsed = _snapshotAssembler.ReplicationBytesUsed;
            DeferredEntityCount = _snapshotAssembler.DeferredEntityCount;
            BudgetDeferredEntityCount = _snapshotAssembler.BudgetDeferredEntityCount;
            HighFrequencyEntityCount = _snapshotAssembler.HighFrequencyEntityCount;
            MediumFrequencyEntityCount = _snapshotAssembler.MediumFrequencyEntityCount;
            LowFrequencyEntityCount = _snapshotAssembler.LowFrequencyEntityCount;
            // The per-kind totals add every record of the frame, including records unchanged since
            // the previous frame.
            ReceivedSnapshots += (uint)_latestPlayerCount;
            ReceivedNpcSnapshots += (uint)_latestNpcCount;
            ReceivedAreaEffectSnapshots += (uint)_latestAreaEffectCount;
            ReceivedSnapshotFrames++;
            SnapshotPresentationRevision++;
            // A baseline id of 0 marks a full frame; any other value marks a delta frame.
            if (_snapshotAssembler.BaselineFrameId == 0) ReceivedFullSnapshotFrames++;
            else ReceivedDeltaSnapshotFrames++;
            // Reconciliation runs only when the local player is present, which while connected is
            // always the case at this point.
            if (localIndex >= 0)
            {
                LatestSnapshot = _latestPlayers[localIndex];
                ReconcileLocalMovement(LatestSnapshot);
            }
            // The allowance is half the larger RTT, converted from milliseconds to 60-per-second
            // ticks. For example, 50 ms gives 50 × 0.5 × 60 / 1000 = 1.5 ticks.
            double clockErrorAllowanceTicks = Math.Max(PacketRttMilliseconds, PingRttMilliseconds)
                * 0.5 * 60.0 / 1000.0;
            _serverTickEstimator.Observe(_latestWorldSnapshotTick, clockErrorAllowanceTicks);
            // The assembler is marked published last, after every check and copy has succeeded.
            _snapshotAssembler.MarkPublished();
        }

        private void PublishIndependentRemoteKinematics(
            ReadOnlySpan<RemoteKinematicSample> playerKinematics,
            ReadOnlySpan<RemoteKinematicSample> npcKinematics, ulong serverTick)
        {
            // Merges the collected samples into the latest player and NPC arrays in place,
            // skipping the local connection.
            RemoteKinematicPublication publication = RemoteKinematicPresentationMerger.Apply(
                playerKinematics, npcKinematics, serverTick, ConnectionId,
                _latestPlayers, _latestPlayerCount, _latestNpcs, _latestNpcCount);
            IndependentPlayerKinematics += (uint)publication.PlayerCount;
            IndependentNpcKinematics += (uint)publication.NpcCount;
            // When nothing was merged, the revision, tick and age flag stay as they were.
            if (publication.TotalCount == 0) return;

            // The world tick only moves forward, so an older chunk cannot pull it back.
            _latestWorldSnapshotTick = Math.Max(_latestWorldSnapshotTick,
                _snapshotAssembler.ServerTick);
            SnapshotPresentationRevision++;
            _remoteSnapshotAgeObservationPending = true;
        }

        private void ObserveRemoteSnapshotAges()
        {
            // Ages are measured against the latest world tick. Only moving remote players and
            // moving NPCs are sampled, and the local player is skipped.
            _remoteSnapshotAges.BeginFrame(_latestWorldSnapshotTick);
            for (int index = 0; index < _latestPlayerCount; index++)
            {
                PlayerSnapshot snapshot = _latestPlayers[index];
                if (snapshot.ConnectionId != ConnectionId && HasKinematicMotion(in snapshot))
                {
                    // Each sample goes both to the per-frame age metrics and to the session-long
                    // diagnostics.
                    uint age = _remoteSnapshotAges.Observe(snapshot.ServerTick);
                    _sessionDiagnostics.ObserveRemoteAge(age);
                }
            }
            for (int index = 0; index < _latestNpcCount; index++)
            {
                NpcSnapshot snapshot = _latestNpcs[index];
                if (HasKinematicMotion(in snapshot))
                {
                    uint age = _remoteSnapshotAges.Observe(snapshot.ServerTick);
                    _sessionDiagnostics.ObserveRemoteAge(age);
                }
            }
            _remoteSnapshotAges.CompleteFrame();
        }

        /// <summary>
        /// An entity counts as moving if any velocity component is nonzero, so stationary entities
        /// do not affect the age figures.
        /// </summary>
        private static bool HasKinematicMotion(in PlayerSnapshot snapshot) =>
            snapshot.VelocityXMillimetresPerTick != 0
            || snapshot.VelocityYMillimetresPerTick != 0
            || snapshot.VelocityZMillimetresPerTick != 0;

        private static bool HasKinematicMotion(in NpcSnapshot snapshot) =>
            snapshot.VelocityXMillimetresPerTick != 0
            || snapshot.VelocityYMillimetresPerTick != 0
            || snapshot.VelocityZMillimetresPerTick != 0;

        private SnapshotStateFrame? FindSnapshotHistory(uint frameId)
        {
            // Frame id 0 means the chunk needs no baseline, so history is not searched.
            if (frameId == 0) return null;
            return _snapshotHistory.FindOrPin(frameId);
        }

        private void HandleInteractionResult(ReadOnlySpan<byte> payload)
        {
            // Results with request id 0 are dropped, and so are results that are not newer under
            // SequenceMath's wrap-aware comparison. The first nonzero result is always accepted.
            if (!MessageCodec.TryReadInteractionResult(payload, out InteractionResult result)
                || result.RequestId == 0
                || (_lastQueuedInteractionResultId != 0
                    && !SequenceMath.IsNewer(result.RequestId, _lastQueuedInteractionResultId)))
                return;
            _lastQueuedInteractionResultId = result.RequestId;
            // The accepted id is both the replay filter for later results and the acknowledgement
            // offered back to the server.
            _interactionResultAcknowledgement = result.RequestId;
            _queuedInteractionResult = result;
            ReceivedInteractionResults++;
            if (result.Outcome == InteractionOutcome.Success) SuccessfulInteractionResults++;
        }

        /// <summary>
        /// Linear search of the published area effects. It returns -1 when the id is absent.
        /// </summary>
        private int FindAreaEffect(uint effectId)
        {
            for (int index = 0; index < _latestAreaEffectCount; index++)
                if (_latestAreaEffects[index].EffectId == effectId) return index;
            return -1;
        }

        /// <summary>
        /// Linear search of the published NPCs by entity id. It returns -1 when the id is absent.
        /// </summary>
        private int FindNpc(ulong entityId)
        {
            for (int index = 0; index < _latestNpcCount; index++)
                if (_latestNpcs[index].EntityId == entityId) return index;
            return -1;
        }

        /// <summary>
        /// Linear search of the published players by connection id. It returns -1 when the id is
        /// absent.
        /// </summary>
        private int FindPlayer(ulong connectionId)
        {
            for (int index = 0; index < _latestPlayerCount; index++)
                if (_latestPlayers[index].ConnectionId == connectionId) return index;
            return -1;
        }

        /// <summary>
        /// Only nonzero player or NPC ids are kept; every other value becomes default.
        /// </summary>
        private static CombatEntityId SanitizeReplicationPin(CombatEntityId entityId)
        {
            if (entityId.Value == 0 || (entityId.Kind != CombatEntityKind.NonPlayerCharacter
                    && entityId.Kind != CombatEntityKind.Player))
                return default;
            return entityId;
        }

        /// <summary>
        /// One recorded input. HasPredictedState is false when the input was stored before any
        /// authoritative snapshot made prediction possible.
        /// </summary>
        private readonly struct PredictionEntry
        {
            public PredictionEntry(uint sequence, ulong predictedServerTick, MovementInput input,
                MovementState predictedState, bool hasPredictedState)
            {
                Sequence = sequence;
                PredictedServerTick = predictedServerTick;
                Input = input;
                PredictedState = predictedState;
                HasPredictedState = hasPredictedState;
            }
            public uint Sequence { get; }
            public ulong PredictedServerTick { get; }
            public MovementInput Input { get; }
            public MovementState PredictedState { get; }
            public bool HasPredictedState { get; }
        }

        private void Predict(in InputCommand command, long sentTimestamp)
        {
            var input = new MovementInput(
                command.MoveX, command.MoveZ, command.AimYaw, command.AimPitch,
                (MovementButtons)command.ButtonBits);

            // The input is recorded before any prediction, so a later reconcile can replay it even
            // if it was never predicted.
            int slot = (int)(command.Sequence % PredictionHistoryCapacity);
            _predictionSentTimestamps[slot] = sentTimestamp;
            _predictionHistory[slot] = new PredictionEntry(command.Sequence,
                command.PredictedServerTick, input, default, false);
            // Without an authoritative starting state, only the input and send time are kept.
            if (!_hasPredictedLocalMovement) return;

            // Steps the local state one tick, using the timeline's next tick and the current door
            // mask, then stores the result alongside the input.
            MovementSimulator.Step(ref _predictedLocalMovement, in input,
                _predictionTimeline.TakeNextTick(), openDoorMask: _arenaOpenDoorMask);
            _predictionHistory[slot] = new PredictionEntry(command.Sequence,
                command.PredictedServerTick, input, _predictedLocalMovement, true);
        }

        private void ReconcileLocalMovement(in PlayerSnapshot snapshot)
        {
            // Acknowledgement latency is observed before history entries are touched, so the send
            // timestamp is still in its slot.
            ObserveInputAcknowledgements(snapshot.LastProcessedInput, Stopwatch.GetTimestamp());
            MovementState previous = _predictedLocalMovement;
            bool hadPrediction = _hasPredictedLocalMovement;
            // The authoritative state replaces the prediction, and the timeline restarts at the
            // snapshot's tick before unacknowledged inputs are replayed.
            _predictedLocalMovement = ToMovementState(in snapshot);
            _hasPredictedLocalMovement = true;
            _predictionTimeline.Reset(snapshot.ServerTick);

            // Unsigned arithmetic. For example, with next sequence 101 and last processed 95,
            // inputs 96 through 100 give 5. The result is clamped to the history capacity.
            uint unacknowledged = _nextInputSequence - 1 - snapshot.LastProcessedInput;
            if (unacknowledged > PredictionHistoryCapacity)
                unacknowledged = PredictionHistoryCapacity;

            // Replays oldest first. With 5 unacknowledged inputs and newest 100, index 5 gives
            // sequence 96 and index 1 gives 100.
            for (uint index = unacknowledged; index > 0; index--)
            {
                uint sequence = _nextInputSequence - 1 - (index - 1);
                int slot = (int)(sequence % PredictionHistoryCapacity);
                PredictionEntry entry = _predictionHistory[slot];
                // A slot that now holds another sequence has been overwritten, so that input is
                // skipped.
                if (entry.Sequence != sequence) continue;

                MovementInput input = entry.Input;
                MovementSimulator.Step(ref _predictedLocalMovement, in input,
                    _predictionTimeline.TakeNextTick(), openDoorMask: _arenaOpenDoorMask);
                _predictionHistory[slot] = new PredictionEntry(entry.Sequence, entry.PredictedServerTick,
                    entry.Input, _predictedLocalMovement, true);
            }
            // The first reconcile has no earlier prediction to compare against, so no correction
            // is recorded.
            if (!hadPrediction) return;
            long deltaX = _predictedLocalMovement.PositionXMillimetres - previous.PositionXMillimetres;
            long deltaY = _predictedLocalMovement.PositionYMillimetres - previous.PositionYMillimetres;
            long deltaZ = _predictedLocalMovement.PositionZMillimetres - previous.PositionZMillimetres;
            // The correction is the straight-line distance between the old and the replayed
            // position, computed from long millimetre deltas.
            LastPredictionCorrectionMillimetres = Math.Sqrt(
                deltaX * deltaX + deltaY * deltaY + deltaZ * deltaZ);
            MaximumPredictionCorrectionMillimetres = Math.Max(MaximumPredictionCorrectionMillimetres,
                LastPredictionCorrectionMillimetres);
            // Only corrections above half a millimetre count, so rounding-level differences are
            // not counted.
            if (LastPredictionCorrectionMillimetres > 0.5) PredictionCorrections++;
        }

        private void ObserveInputAcknowledgements(uint acknowledgedSequence, long acknowledgedTimestamp)
        {
            // The window checks the acknowledged sequence against the newest input sent. Future
            // acknowledgements are counted as invalid, and non-advancing ones are ignored.
            InputAcknowledgementAdvanceResult result = _inputAcknowledgementWindow.TryAdvance(
                acknowledgedSequence, _nextInputSequence - 1);
            if (result == InputAcknowledgementAdvanceResult.InvalidFuture)
            {
                _inputAuthorityAcknowledgementLatencies.ObserveInvalidFutureAcknowledgement();
                return;
            }
            if (result != InputAcknowledgementAdvanceResult.Advanced) return;

            // Latency is sampled only if the slot still holds the acknowledged sequence; otherwise
            // a history miss is counted.
            PredictionEntry entry = _predictionHistory[(int)(acknowledgedSequence
                % PredictionHistoryCapacity)];
            if (entry.Sequence == acknowledgedSequence)
            {
                _inputAuthorityAcknowledgementLatencies.Observe(
                    _predictionSentTimestamps[(int)(acknowledgedSequence % PredictionHistoryCapacity)],
                    acknowledgedTimestamp);
                return;
            }
            _inputAuthorityAcknowledgementLatencies.ObserveHistoryMisses(1);
        }

        /// <summary>
        /// Copies the movement fields of the snapshot, and uses the current position as the safe
        /// position. HasSafePosition is true only when the player is grounded with no movement-base
        /// handle.
        /// </summary>
        internal static MovementState ToMovementState(in PlayerSnapshot snapshot) => new()
        {
            PositionXMillimetres = snapshot.PositionXMillimetres,
            PositionYMillimetres = snapshot.PositionYMillimetres,
            PositionZMillimetres = snapshot.PositionZMillimetres,
            VelocityXMillimetresPerTick = snapshot.VelocityXMillimetresPerTick,
            VelocityYMillimetresPerTick = snapshot.VelocityYMillimetresPerTick,
            VelocityZMillimetresPerTick = snapshot.VelocityZMillimetresPerTick,
            FacingYaw = snapshot.FacingYaw,
            AimPitch = snapshot.AimPitch,
            DashTicksRemaining = snapshot.DashTicksRemaining,
            InvulnerabilityTicksRemaining = snapshot.InvulnerabilityTicksRemaining,
            DashCooldownTicksRemaining = snapshot.DashCooldownTicks,
            PortalTraversalSerial = snapshot.PortalTraversalSerial,
            PortalCooldownTicksRemaining = snapshot.PortalCooldownTicks,
            LastPortalYawDelta = snapshot.LastPortalYawDelta,
            IsGrounded = (snapshot.MovementFlags & MovementStateFlags.Grounded) != 0,
            IsClimbing = (snapshot.MovementFlags & MovementStateFlags.Climbing) != 0,
            SafePositionXMillimetres = snapshot.PositionXMillimetres,
            SafePositionYMillimetres = snapshot.PositionYMillimetres,
            SafePositionZMillimetres = snapshot.PositionZMillimetres,
            HasSafePosition = (snapshot.MovementFlags & MovementStateFlags.Grounded) != 0
                && MovementBaseState.GetHandle(snapshot.MovementFlags) == 0,
            MoveSpeedMultiplierPermille = snapshot.MoveSpeedMultiplierPermille,
            DashDirectionXMillionths = snapshot.DashDirectionXMillionths,
            DashDirectionZMillionths = snapshot.DashDirectionZMillionths,
            MovementBaseHandle = MovementBaseState.GetHandle(snapshot.MovementFlags),
        };

        private void ThrowIfDisposed()
        {
            // Shared guard for every public entry point except Dispose.
            if (_disposed) throw new ObjectDisposedException(nameof(DevelopmentProtocolClient));
        }

        private void ReportSocketError(SocketError socketError)
        {
            // Called both by Poll and by the sender. Records the error as the latest state and
            // counts it.
            _lastTransportSocketError = socketError;
            _transportSocketErrors++;
        }
    }
}
