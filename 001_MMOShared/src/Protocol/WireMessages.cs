/*
 * Defines immutable value types for every message in this protocol: the handshake (client hello,
 * cookie retry, server hello, admission queue status), pings and session close, per-tick input and
 * ability commands, snapshot chunk headers with player and NPC state, interaction requests and
 * results, combat events, and a client diagnostics report assembled from eight nested sections.
 * Each type is a readonly struct whose constructor copies its arguments into get-only properties,
 * and each declares a WireSize constant for its encoded length. Nothing here encodes, decodes or
 * range-checks a value, so constructors accept whatever they are given. Optional trailing
 * parameters default to zero or neutral values, so calls that pass fewer arguments still compile.
 */
using MMO.Shared.Simulation;

namespace MMO.Shared.Protocol;

/// <summary>
/// Proof of address ownership without retaining per-handshake state.
/// </summary>
public readonly struct HandshakeCookie
{
    public const int WireSize = 20;

    public HandshakeCookie(
        uint epoch,
        uint authenticator0,
        uint authenticator1,
        uint authenticator2)
    {
        Epoch = epoch;
        Authenticator0 = authenticator0;
        Authenticator1 = authenticator1;
        Authenticator2 = authenticator2;
    }

    public uint Epoch { get; }
    public uint Authenticator0 { get; }
    public uint Authenticator1 { get; }
    public uint Authenticator2 { get; }
    /// <summary>
    /// True only when all four words are zero. That is exactly the state of
    /// default(HandshakeCookie), so a ClientHello built without a cookie argument reports an empty
    /// cookie, and a single nonzero bit in any of the four fields makes this false.
    /// </summary>
    public bool IsEmpty =>
        Epoch == 0 && Authenticator0 == 0 && Authenticator1 == 0 && Authenticator2 == 0;
}

public readonly struct ClientHello
{
    public const int WireSize = 56;

    /// <summary>
    /// The two identity structs arrive by readonly reference, which avoids a copy at the call.
    /// Assigning them to the get-only properties still stores copies, so the message never observes
    /// later changes to the caller's variables. Leaving out the cookie stores the default cookie,
    /// whose IsEmpty is true.
    /// </summary>
    public ClientHello(
        ulong clientNonce,
        in WorldContentIdentity worldContent,
        in BenchmarkScenarioIdentity expectedScenario,
        HandshakeCookie cookie = default)
    {
        ClientNonce = clientNonce;
        WorldContent = worldContent;
        ExpectedScenario = expectedScenario;
        Cookie = cookie;
    }

    public ulong ClientNonce { get; }
    public WorldContentIdentity WorldContent { get; }
    public BenchmarkScenarioIdentity ExpectedScenario { get; }
    public HandshakeCookie Cookie { get; }
}

public readonly struct HandshakeRetry
{
    /// <summary>
    /// The eight-byte ulong nonce plus HandshakeCookie.WireSize of 20 gives this 28, so resizing
    /// the cookie also changes this total and the 56 of ClientHello, which embeds the same cookie.
    /// </summary>
    public const int WireSize = 28;

    public HandshakeRetry(ulong clientNonce, HandshakeCookie cookie)
    {
        ClientNonce = clientNonce;
        Cookie = cookie;
    }

    public ulong ClientNonce { get; }
    public HandshakeCookie Cookie { get; }
}

public readonly struct ServerHello
{
    public const int WireSize = 40;

    /// <summary>
    /// benchmarkParticipantOrdinal is optional and is zero when omitted. TickRate and
    /// MaxDatagramSize are ushort, so neither can exceed 65535, and callers holding wider values
    /// must narrow them before passing them in.
    /// </summary>
    public ServerHello(
        ulong connectionId,
        ulong serverTick,
        ushort tickRate,
        ushort maxDatagramSize,
        in BenchmarkScenarioIdentity scenario,
        ushort benchmarkParticipantOrdinal = 0)
    {
        ConnectionId = connectionId;
        ServerTick = serverTick;
        TickRate = tickRate;
        MaxDatagramSize = maxDatagramSize;
        Scenario = scenario;
        BenchmarkParticipantOrdinal = benchmarkParticipantOrdinal;
    }

    public ulong ConnectionId { get; }
    public ulong ServerTick { get; }
    public ushort TickRate { get; }
    public ushort MaxDatagramSize { get; }
    public BenchmarkScenarioIdentity Scenario { get; }
    public ushort BenchmarkParticipantOrdinal { get; }
}

public readonly struct AdmissionStatus
{
    public const int WireSize = 36;

    /// <summary>
    /// Queue figures are stored as given, with no check of position against depth. Because
    /// QueuePosition is one-based, a position of 3 with a depth of 10 means two entries are ahead.
    /// EstimatedWaitMilliseconds is a uint, which caps it at about 49.7 days.
    /// </summary>
    public AdmissionStatus(
        ulong clientNonce,
        ulong serverTick,
        uint requestId,
        uint queuePosition,
        uint queueDepth,
        uint estimatedWaitMilliseconds,
        AdmissionKind kind,
        AdmissionState state)
    {
        ClientNonce = clientNonce;
        ServerTick = serverTick;
        RequestId = requestId;
        QueuePosition = queuePosition;
        QueueDepth = queueDepth;
        EstimatedWaitMilliseconds = estimatedWaitMilliseconds;
        Kind = kind;
        State = state;
    }

    public ulong ClientNonce { get; }
    public ulong ServerTick { get; }
    public uint RequestId { get; }
    /// <summary>One-based queue position; zero means not applicable or unavailable.</summary>
    public uint QueuePosition { get; }
    /// <summary>Total queued entries for this admission kind; zero means not applicable or unavailable.</summary>
    public uint QueueDepth { get; }
    public uint EstimatedWaitMilliseconds { get; }
    public AdmissionKind Kind { get; }
    public AdmissionState State { get; }
}

public readonly struct Ping
{
    /// <summary>
    /// The uint PingId (4 bytes) and the ulong timestamp (8 bytes) account for all 12 bytes.
    /// </summary>
    public const int WireSize = 12;

    public Ping(uint pingId, ulong monotonicTimestamp)
    {
        PingId = pingId;
        MonotonicTimestamp = monotonicTimestamp;
    }

    public uint PingId { get; }
    public ulong MonotonicTimestamp { get; }
}

public readonly struct SessionClose
{
    public const int WireSize = 12;

    /// <summary>
    /// Carries the same ulong client nonce type as ClientHello and HandshakeRetry, alongside the
    /// close reason.
    /// </summary>
    public SessionClose(ulong clientNonce, SessionCloseReason reason)
    {
        ClientNonce = clientNonce;
        Reason = reason;
    }

    public ulong ClientNonce { get; }
    public SessionCloseReason Reason { get; }
}

/// <summary>
/// Volatile client telemetry for explicit performance artefacts.
/// </summary>
public readonly struct ClientFrameDiagnostics
{
    /// <summary>
    /// One uint frame count, four ushort timings and two uint counters add up to exactly these 20
    /// bytes.
    /// </summary>
    public const int WireSize = 20;

    /// <summary>
    /// Timings are in tenths of a millisecond. A 16.7 ms frame is passed as 167, and the ushort
    /// ceiling of 65535 corresponds to 6553.5 ms, so longer frames cannot be represented without
    /// clamping by the caller.
    /// </summary>
    public ClientFrameDiagnostics(
        uint frameCount,
        ushort averageDeciMilliseconds,
        ushort p95DeciMilliseconds,
        ushort p99DeciMilliseconds,
        ushort maximumDeciMilliseconds,
        uint framesOverTarget,
        uint framesOverMinimum)
    {
        FrameCount = frameCount;
        AverageDeciMilliseconds = averageDeciMilliseconds;
        P95DeciMilliseconds = p95DeciMilliseconds;
        P99DeciMilliseconds = p99DeciMilliseconds;
        MaximumDeciMilliseconds = maximumDeciMilliseconds;
        FramesOverTarget = framesOverTarget;
        FramesOverMinimum = framesOverMinimum;
    }

    public uint FrameCount { get; }
    public ushort AverageDeciMilliseconds { get; }
    public ushort P95DeciMilliseconds { get; }
    public ushort P99DeciMilliseconds { get; }
    public ushort MaximumDeciMilliseconds { get; }
    public uint FramesOverTarget { get; }
    public uint FramesOverMinimum { get; }
}

public readonly struct ClientMemoryDiagnostics
{
    /// <summary>
    /// Five uint fields fill the 20 bytes exactly.
    /// </summary>
    public const int WireSize = 20;

    /// <summary>
    /// Heap sizes are in kibibytes, so a 512 MiB heap is passed as 524288. A uint in these units
    /// reaches 4 TiB, and collection counts are plain uint counters.
    /// </summary>
    public ClientMemoryDiagnostics(
        uint generationZeroCollections,
        uint generationOneCollections,
        uint generationTwoCollections,
        uint currentManagedHeapKibibytes,
        uint maximumManagedHeapKibibytes)
    {
        GenerationZeroCollections = generationZeroCollections;
        GenerationOneCollections = generationOneCollections;
        GenerationTwoCollections = generationTwoCollections;
        CurrentManagedHeapKibibytes = currentManagedHeapKibibytes;
        MaximumManagedHeapKibibytes = maximumManagedHeapKibibytes;
    }

    public uint GenerationZeroCollections { get; }
    public uint GenerationOneCollections { get; }
    public uint GenerationTwoCollections { get; }
    public uint CurrentManagedHeapKibibytes { get; }
    public uint MaximumManagedHeapKibibytes { get; }
}

public readonly struct ClientTransportDiagnostics
{
    /// <summary>
    /// Two ushort round-trip times plus six uint counters make these 28 bytes.
    /// </summary>
    public const int WireSize = 28;

    /// <summary>
    /// Both round-trip times use the same tenths-of-a-millisecond unit as the frame timings, so
    /// 25.3 ms is 253. Traffic totals are in kibibytes rather than bytes, which keeps a uint from
    /// wrapping until 4 TiB has passed.
    /// </summary>
    public ClientTransportDiagnostics(
        ushort packetRttDeciMilliseconds,
        ushort pingRttDeciMilliseconds,
        uint receivedDatagrams,
        uint sentDatagrams,
        uint receivedKibibytes,
        uint sentKibibytes,
        uint socketErrors,
        uint receiveBudgetExhaustions)
    {
        PacketRttDeciMilliseconds = packetRttDeciMilliseconds;
        PingRttDeciMilliseconds = pingRttDeciMilliseconds;
        ReceivedDatagrams = receivedDatagrams;
        SentDatagrams = sentDatagrams;
        ReceivedKibibytes = receivedKibibytes;
        SentKibibytes = sentKibibytes;
        SocketErrors = socketErrors;
        ReceiveBudgetExhaustions = receiveBudgetExhaustions;
    }

    public ushort PacketRttDeciMilliseconds { get; }
    public ushort PingRttDeciMilliseconds { get; }
    public uint ReceivedDatagrams { get; }
    public uint SentDatagrams { get; }
    public uint ReceivedKibibytes { get; }
    public uint SentKibibytes { get; }
    public uint SocketErrors { get; }
    public uint ReceiveBudgetExhaustions { get; }
}

public readonly struct ClientSnapshotDiagnostics
{
    /// <summary>
    /// Five uint counters account for all 20 bytes.
    /// </summary>
    public const int WireSize = 20;

    public ClientSnapshotDiagnostics(
        uint completeFrames,
        uint incompleteFrames,
        uint rejectedChunks,
        uint missingBaselines,
        uint futureDatedSamples)
    {
        CompleteFrames = completeFrames;
        IncompleteFrames = incompleteFrames;
        RejectedChunks = rejectedChunks;
        MissingBaselines = missingBaselines;
        FutureDatedSamples = futureDatedSamples;
    }

    public uint CompleteFrames { get; }
    public uint IncompleteFrames { get; }
    public uint RejectedChunks { get; }
    public uint MissingBaselines { get; }
    public uint FutureDatedSamples { get; }
}

public readonly struct ClientPredictionDiagnostics
{
    /// <summary>
    /// The tick-rate extension packs two unsigned millimetre render-error values into existing reserved bytes. The
    /// four counter fields and total size remain unchanged for reports made before that extension is explicitly
    /// advertised.
    /// </summary>
    public const int WireSize = 20;

    /// <summary>
    /// The two render-error parameters are optional and default to zero, so calls that pass only
    /// the four counters still compile and produce a report that looks like one made before the
    /// extension. Each render error is an unsigned 16-bit millimetre value, which caps it at 65535
    /// mm, about 65.5 m.
    /// </summary>
    public ClientPredictionDiagnostics(
        uint corrections,
        uint lastCorrectionMillimetres,
        uint maximumCorrectionMillimetres,
        uint discardedCatchUpTicks,
        ushort currentRenderErrorMillimetres = 0,
        ushort maximumRenderErrorMillimetres = 0)
    {
        Corrections = corrections;
        LastCorrectionMillimetres = lastCorrectionMillimetres;
        MaximumCorrectionMillimetres = maximumCorrectionMillimetres;
        DiscardedCatchUpTicks = discardedCatchUpTicks;
        CurrentRenderErrorMillimetres = currentRenderErrorMillimetres;
        MaximumRenderErrorMillimetres = maximumRenderErrorMillimetres;
    }

    /// <summary>
    /// The four uint counters occupy 16 of the 20 bytes, and the two ushort render errors account
    /// for the remaining 4.
    /// </summary>
    public uint Corrections { get; }
    public uint LastCorrectionMillimetres { get; }
    public uint MaximumCorrectionMillimetres { get; }
    public uint DiscardedCatchUpTicks { get; }
    /// <summary>Zero when omitted by a legacy caller or from historical artefacts that predate this extension.</summary>
    public ushort CurrentRenderErrorMillimetres { get; }
    /// <summary>
    /// Like the current render error, this is zero whenever the constructor argument is left out.
    /// </summary>
    public ushort MaximumRenderErrorMillimetres { get; }
}

public readonly struct ClientRemoteDiagnostics
{
    public const int WireSize = 48;

    /// <summary>
    /// Sample counts are split into the same five categories for players and for NPCs. The two ages
    /// are ushort tick counts, so a sample older than 65535 ticks cannot be expressed.
    /// </summary>
    public ClientRemoteDiagnostics(
        ushort ageP95Ticks,
        ushort maximumAgeTicks,
        uint playerHeldSamples,
        uint playerInterpolatedSamples,
        uint playerExtrapolatedSamples,
        uint playerFrozenSamples,
        uint playerUnavailableSamples,
        uint npcHeldSamples,
        uint npcInterpolatedSamples,
        uint npcExtrapolatedSamples,
        uint npcFrozenSamples,
        uint npcUnavailableSamples)
    {
        AgeP95Ticks = ageP95Ticks;
        MaximumAgeTicks = maximumAgeTicks;
        PlayerHeldSamples = playerHeldSamples;
        PlayerInterpolatedSamples = playerInterpolatedSamples;
        PlayerExtrapolatedSamples = playerExtrapolatedSamples;
        PlayerFrozenSamples = playerFrozenSamples;
        PlayerUnavailableSamples = playerUnavailableSamples;
        NpcHeldSamples = npcHeldSamples;
        NpcInterpolatedSamples = npcInterpolatedSamples;
        NpcExtrapolatedSamples = npcExtrapolatedSamples;
        NpcFrozenSamples = npcFrozenSamples;
        NpcUnavailableSamples = npcUnavailableSamples;
    }

    public ushort AgeP95Ticks { get; }
    public ushort MaximumAgeTicks { get; }
    public uint PlayerHeldSamples { get; }
    public uint PlayerInterpolatedSamples { get; }
    public uint PlayerExtrapolatedSamples { get; }
    public uint PlayerFrozenSamples { get; }
    public uint PlayerUnavailableSamples { get; }
    public uint NpcHeldSamples { get; }
    public uint NpcInterpolatedSamples { get; }
    public uint NpcExtrapolatedSamples { get; }
    public uint NpcFrozenSamples { get; }
    public uint NpcUnavailableSamples { get; }
}

public readonly struct ClientVisibilityDiagnostics
{
    /// <summary>
    /// Six ushort current and maximum pairs (12 bytes) plus the uint failure counter (4 bytes) make
    /// these 16 bytes.
    /// </summary>
    public const int WireSize = 16;

    public ClientVisibilityDiagnostics(
        ushort currentPlayers,
        ushort maximumPlayers,
        ushort currentNpcs,
        ushort maximumNpcs,
        ushort currentAreaEffects,
        ushort maximumAreaEffects,
        uint areaRenderFailures)
    {
        CurrentPlayers = currentPlayers;
        MaximumPlayers = maximumPlayers;
        CurrentNpcs = currentNpcs;
        MaximumNpcs = maximumNpcs;
        CurrentAreaEffects = currentAreaEffects;
        MaximumAreaEffects = maximumAreaEffects;
        AreaRenderFailures = areaRenderFailures;
    }

    public ushort CurrentPlayers { get; }
    public ushort MaximumPlayers { get; }
    public ushort CurrentNpcs { get; }
    public ushort MaximumNpcs { get; }
    public ushort CurrentAreaEffects { get; }
    public ushort MaximumAreaEffects { get; }
    public uint AreaRenderFailures { get; }
}

public readonly struct ClientGameplayDiagnostics
{
    /// <summary>
    /// Twelve uint counters of 4 bytes each make exactly these 48 bytes.
    /// </summary>
    public const int WireSize = 48;

    /// <summary>
    /// Attempts and successes are separate counters, so a success rate is computed by the reader,
    /// for example 45 target successes out of 60 attempts is 75 percent.
    /// </summary>
    public ClientGameplayDiagnostics(
        uint damageDealtEvents,
        uint damageTakenEvents,
        uint targetAttempts,
        uint targetSuccesses,
        uint tabAttempts,
        uint tabSuccesses,
        uint interactionAttempts,
        uint interactionSuccesses,
        uint interactionOutOfRange,
        uint interactionBlocked,
        uint portalTraversals,
        uint remoteMovementDiscontinuities)
    {
        DamageDealtEvents = damageDealtEvents;
        DamageTakenEvents = damageTakenEvents;
        TargetAttempts = targetAttempts;
        TargetSuccesses = targetSuccesses;
        TabAttempts = tabAttempts;
        TabSuccesses = tabSuccesses;
        InteractionAttempts = interactionAttempts;
        InteractionSuccesses = interactionSuccesses;
        InteractionOutOfRange = interactionOutOfRange;
        InteractionBlocked = interactionBlocked;
        PortalTraversals = portalTraversals;
        RemoteMovementDiscontinuities = remoteMovementDiscontinuities;
    }

    public uint DamageDealtEvents { get; }
    public uint DamageTakenEvents { get; }
    public uint TargetAttempts { get; }
    public uint TargetSuccesses { get; }
    public uint TabAttempts { get; }
    public uint TabSuccesses { get; }
    public uint InteractionAttempts { get; }
    public uint InteractionSuccesses { get; }
    public uint InteractionOutOfRange { get; }
    public uint InteractionBlocked { get; }
    public uint PortalTraversals { get; }
    public uint RemoteMovementDiscontinuities { get; }
}

public readonly struct ClientDiagnosticsReport
{
    /// <summary>
    /// The nested sections' own WireSize constants sum to 220 (20 + 20 + 28 + 20 + 20 + 48 + 16 +
    /// 48), which leaves 12 of these 232 bytes for the revision, uptime and flags. A change to any
    /// section's size must be matched here.
    /// </summary>
    public const int WireSize = 232;

    /// <summary>
    /// Each section arrives by readonly reference and is then copied into its property, so the
    /// report holds its own snapshot of all eight sections.
    /// </summary>
    public ClientDiagnosticsReport(
        uint revision,
        uint uptimeSeconds,
        ClientDiagnosticsFlags flags,
        in ClientFrameDiagnostics frame,
        in ClientMemoryDiagnostics memory,
        in ClientTransportDiagnostics transport,
        in ClientSnapshotDiagnostics snapshot,
        in ClientPredictionDiagnostics prediction,
        in ClientRemoteDiagnostics remote,
        in ClientVisibilityDiagnostics visibility,
        in ClientGameplayDiagnostics gameplay)
    {
        Revision = revision;
        UptimeSeconds = uptimeSeconds;
        Flags = flags;
        Frame = frame;
        Memory = memory;
        Transport = transport;
        Snapshot = snapshot;
        Prediction = prediction;
        Remote = remote;
        Visibility = visibility;
        Gameplay = gameplay;
    }

    public uint Revision { get; }
    public uint UptimeSeconds { get; }
    public ClientDiagnosticsFlags Flags { get; }
    public ClientFrameDiagnostics Frame { get; }
    public ClientMemoryDiagnostics Memory { get; }
    public ClientTransportDiagnostics Transport { get; }
    public ClientSnapshotDiagnostics Snapshot { get; }
    public ClientPredictionDiagnostics Prediction { get; }
    public ClientRemoteDiagnostics Remote { get; }
    public ClientVisibilityDiagnostics Visibility { get; }
    public ClientGameplayDiagnostics Gameplay { get; }

    /// <summary>
    /// Tests only the Final bit by masking, so any other flags set alongside it do not change the
    /// answer. Flags holding Final plus another bit gives a nonzero mask and therefore true, while
    /// flags lacking Final give false.
    /// </summary>
    public bool IsFinal => (Flags & ClientDiagnosticsFlags.Final) != 0;
}

public readonly struct SnapshotChunkHeader
{
    public const int WireSize = 42;

    /// <summary>
    /// Every parameter after entriesInChunk is optional. A call passing only the first eight
    /// arguments yields a baseline of zero, which marks a complete non-delta frame, zero budget and
    /// frequency counts, no frame flags, and acknowledgement slot zero, the unroutable legacy
    /// value.
    /// </summary>
    public SnapshotChunkHeader(
        uint frameId,
        ulong serverTick,
        ushort chunkIndex,
        ushort chunkCount,
        ushort playerCount,
        ushort npcCount,
        ushort areaEffectCount,
        ushort entriesInChunk,
        uint baselineFrameId = 0,
        ushort replicationBudgetBytes = 0,
        ushort replicationBytesUsed = 0,
        ushort deferredEntityCount = 0,
        ushort budgetDeferredEntityCount = 0,
        ushort highFrequencyEntityCount = 0,
        ushort mediumFrequencyEntityCount = 0,
        ushort lowFrequencyEntityCount = 0,
        SnapshotFrameFlags frameFlags = SnapshotFrameFlags.None,
        byte acknowledgementSlot = 0)
    {
        FrameId = frameId;
        ServerTick = serverTick;
        ChunkIndex = chunkIndex;
        ChunkCount = chunkCount;
        PlayerCount = playerCount;
        NpcCount = npcCount;
        AreaEffectCount = areaEffectCount;
        EntriesInChunk = entriesInChunk;
        BaselineFrameId = baselineFrameId;
        ReplicationBudgetBytes = replicationBudgetBytes;
        ReplicationBytesUsed = replicationBytesUsed;
        DeferredEntityCount = deferredEntityCount;
        BudgetDeferredEntityCount = budgetDeferredEntityCount;
        HighFrequencyEntityCount = highFrequencyEntityCount;
        MediumFrequencyEntityCount = mediumFrequencyEntityCount;
        LowFrequencyEntityCount = lowFrequencyEntityCount;
        FrameFlags = frameFlags;
        AcknowledgementSlot = acknowledgementSlot;
    }

    public uint FrameId { get; }
    public ulong ServerTick { get; }
    public ushort ChunkIndex { get; }
    public ushort ChunkCount { get; }
    public ushort PlayerCount { get; }
    public ushort NpcCount { get; }
    public ushort AreaEffectCount { get; }
    public ushort EntriesInChunk { get; }

    /// <summary>Zero denotes a complete non-delta frame. Nonzero identifies the complete frame used by the delta encoding.</summary>
    public uint BaselineFrameId { get; }
    /// <summary>
    /// The budget and the bytes used are both ushort, so each is limited to 65535 bytes per frame.
    /// </summary>
    public ushort ReplicationBudgetBytes { get; }
    public ushort ReplicationBytesUsed { get; }
    public ushort DeferredEntityCount { get; }
    public ushort BudgetDeferredEntityCount { get; }
    public ushort HighFrequencyEntityCount { get; }
    public ushort MediumFrequencyEntityCount { get; }
    public ushort LowFrequencyEntityCount { get; }
    public SnapshotFrameFlags FrameFlags { get; }

    /// <summary>A per-session 1-16 frame pipeline slot; zero indicates an unroutable legacy frame.</summary>
    public byte AcknowledgementSlot { get; }
}

public readonly struct InputCommand
{
    public const int WireSize = 56;

    /// <summary>
    /// Only the seven movement and aim arguments are required. Acknowledgements default to zero,
    /// both replication entity ids to their default value, and the snapshot acknowledgement to
    /// zero.
    /// </summary>
    public InputCommand(
        uint sequence,
        ulong predictedServerTick,
        short moveX,
        short moveZ,
        ushort aimYaw,
        short aimPitch,
        ushort buttonBits,
        uint combatEventAcknowledgement = 0,
        uint combatEventAcknowledgementBits = 0,
        uint interactionResultAcknowledgement = 0,
        CombatEntityId replicationTarget = default,
        CombatEntityId replicationFocus = default,
        uint snapshotFrameAcknowledgement = 0)
    {
        Sequence = sequence;
        PredictedServerTick = predictedServerTick;
        MoveX = moveX;
        MoveZ = moveZ;
        AimYaw = aimYaw;
        AimPitch = aimPitch;
        ButtonBits = buttonBits;
        CombatEventAcknowledgement = combatEventAcknowledgement;
        CombatEventAcknowledgementBits = combatEventAcknowledgementBits;
        InteractionResultAcknowledgement = interactionResultAcknowledgement;
        ReplicationTarget = replicationTarget;
        ReplicationFocus = replicationFocus;
        SnapshotFrameAcknowledgement = snapshotFrameAcknowledgement;
    }

    public uint Sequence { get; }
    public ulong PredictedServerTick { get; }
    /// <summary>
    /// Movement axes are signed 16-bit values in the range -32768 to 32767.
    /// </summary>
    public short MoveX { get; }
    public short MoveZ { get; }
    public ushort AimYaw { get; }
    public short AimPitch { get; }
    public ushort ButtonBits { get; }
    /// <summary>
    /// Together with the bit mask below, this acknowledges a window of up to 32 earlier events.
    /// With an acknowledgement of 100, bit 0 confirms event 99 and bit 3 confirms event 96, so a
    /// mask of 0b1001 confirms exactly those two events.
    /// </summary>
    public uint CombatEventAcknowledgement { get; }

    /// <summary>Bit N acknowledges combat event CombatEventAcknowledgement - 1 - N.</summary>
    public uint CombatEventAcknowledgementBits { get; }

    /// <summary>Highest interaction or arrival result contiguously received by the client.</summary>
    public uint InteractionResultAcknowledgement { get; }

    /// <summary>Client-authored replication priority; zero requests ordinary area-of-interest ordering only.</summary>
    public CombatEntityId ReplicationTarget { get; }

    /// <summary>Client-reported current focus, separately retained independent of combat targeting.</summary>
    public CombatEntityId ReplicationFocus { get; }

    /// <summary>Zero or eight-bit receiver pipeline clock from the last received snapshot.</summary>
    public uint SnapshotFrameAcknowledgement { get; }
}

public readonly struct ReplicatedEntityRemove
{
    public const int WireSize = 12;

    /// <summary>
    /// The entity kind and the 64-bit id together name the entity to be removed.
    /// </summary>
    public ReplicatedEntityRemove(ReplicatedEntityKind kind, ulong entityId)
    {
        Kind = kind;
        EntityId = entityId;
    }

    public ReplicatedEntityKind Kind { get; }
    public ulong EntityId { get; }
}

public readonly struct AbilityCommand
{
    public const int WireSize = 28;

    /// <summary>
    /// PredictedServerTick uses the same ulong tick type as InputCommand. The target coordinates
    /// are signed millimetres, so an int covers roughly ±2147 km on each axis.
    /// </summary>
    public AbilityCommand(uint commandId, ulong predictedServerTick, AbilityId abilityId, AbilityCommandTargetKind targetKind, int targetXMillimetres, int targetYMillimetres, int targetZMillimetres)
    {
        CommandId = commandId;
        PredictedServerTick = predictedServerTick;
        AbilityId = abilityId;
        TargetKind = targetKind;
        TargetXMillimetres = targetXMillimetres;
        TargetYMillimetres = targetYMillimetres;
        TargetZMillimetres = targetZMillimetres;
    }

    public uint CommandId { get; }
    public ulong PredictedServerTick { get; }
    public AbilityId AbilityId { get; }
    public AbilityCommandTargetKind TargetKind { get; }
    public int TargetXMillimetres { get; }
    public int TargetYMillimetres { get; }
    public int TargetZMillimetres { get; }
}

public readonly struct PlayerSnapshot
{
    public const int WireSize = 110;

    /// <summary>
    /// Parameters from portalTraversalSerial onward are optional, with neutral defaults: zero
    /// counters and directions, AbilityId.None, AbilitySpatialMode.Carried, and a speed multiplier
    /// of 1000 rather than zero, so an omitted multiplier does not stop movement.
    /// </summary>
    public PlayerSnapshot(
        ulong serverTick,
        ulong connectionId,
        uint lastProcessedInput,
        int positionXMillimetres,
        int positionYMillimetres,
        int positionZMillimetres,
        short velocityXMillimetresPerTick,
        short velocityYMillimetresPerTick,
        short velocityZMillimetresPerTick,
        ushort facingYaw,
        short aimPitch,
        MovementStateFlags movementFlags,
        ushort health,
        ushort dashCooldownTicks,
        ushort dashTicksRemaining,
        ushort invulnerabilityTicksRemaining,
        uint abilityActivationId,
        ulong abilityStartTick,
        ushort abilityYaw,
        AbilityPhase abilityPhase,
        AbilityResult abilityResult,
        int abilityOriginXMillimetres,
        int abilityOriginYMillimetres,
        int abilityOriginZMillimetres,
        uint portalTraversalSerial = 0,
        ushort portalCooldownTicks = 0,
        short lastPortalYawDelta = 0,
        AbilityId abilityId = AbilityId.None,
        uint lastProcessedAbilityCommandId = 0,
        ushort moveSpeedMultiplierPermille = 1000,
        ushort slowTicksRemaining = 0,
        uint lastProcessedInteractionRequestId = 0,
        AbilitySpatialMode abilitySpatialMode = AbilitySpatialMode.Carried,
        int dashDirectionXMillionths = 0,
        int dashDirectionZMillionths = 0)
    {
        ServerTick = serverTick;
        ConnectionId = connectionId;
        LastProcessedInput = lastProcessedInput;
        PositionXMillimetres = positionXMillimetres;
        PositionYMillimetres = positionYMillimetres;
        PositionZMillimetres = positionZMillimetres;
        VelocityXMillimetresPerTick = velocityXMillimetresPerTick;
        VelocityYMillimetresPerTick = velocityYMillimetresPerTick;
        VelocityZMillimetresPerTick = velocityZMillimetresPerTick;
        FacingYaw = facingYaw;
        AimPitch = aimPitch;
        MovementFlags = movementFlags;
        Health = health;
        DashCooldownTicks = dashCooldownTicks;
        DashTicksRemaining = dashTicksRemaining;
        InvulnerabilityTicksRemaining = invulnerabilityTicksRemaining;
        AbilityActivationId = abilityActivationId;
        AbilityStartTick = abilityStartTick;
        AbilityYaw = abilityYaw;
        AbilityPhase = abilityPhase;
        AbilityResult = abilityResult;
        AbilityOriginXMillimetres = abilityOriginXMillimetres;
        AbilityOriginYMillimetres = abilityOriginYMillimetres;
        AbilityOriginZMillimetres = abilityOriginZMillimetres;
        PortalTraversalSerial = portalTraversalSerial;
        PortalCooldownTicks = portalCooldownTicks;
        LastPortalYawDelta = lastPortalYawDelta;
        AbilityId = abilityId;
        LastProcessedAbilityCommandId = lastProcessedAbilityCommandId;
        MoveSpeedMultiplierPermille = moveSpeedMultiplierPermille;
        SlowTicksRemaining = slowTicksRemaining;
        LastProcessedInteractionRequestId = lastProcessedInteractionRequestId;
        AbilitySpatialMode = abilitySpatialMode;
        DashDirectionXMillionths = dashDirectionXMillionths;
        DashDirectionZMillionths = dashDirectionZMillionths;
    }

    public ulong ServerTick { get; }
    public ulong ConnectionId { get; }
    public uint LastProcessedInput { get; }
    public int PositionXMillimetres { get; }
    public int PositionYMillimetres { get; }
    public int PositionZMillimetres { get; }
    /// <summary>
    /// Velocities are signed 16-bit millimetres per tick, so one axis can carry at most 32767 mm,
    /// about 32.8 m, of motion per tick.
    /// </summary>
    public short VelocityXMillimetresPerTick { get; }
    public short VelocityYMillimetresPerTick { get; }
    public short VelocityZMillimetresPerTick { get; }
    public ushort FacingYaw { get; }
    public short AimPitch { get; }
    public MovementStateFlags MovementFlags { get; }
    public ushort Health { get; }
    public ushort DashCooldownTicks { get; }
    public ushort DashTicksRemaining { get; }
    public ushort InvulnerabilityTicksRemaining { get; }
    /// <summary>
    /// The activation id, start tick, yaw, phase, result and origin together describe a single
    /// ability use, and CombatEvent carries the same activation id type.
    /// </summary>
    public uint AbilityActivationId { get; }
    public ulong AbilityStartTick { get; }
    public ushort AbilityYaw { get; }
    public AbilityPhase AbilityPhase { get; }
    public AbilityResult AbilityResult { get; }
    public int AbilityOriginXMillimetres { get; }
    public int AbilityOriginYMillimetres { get; }
    public int AbilityOriginZMillimetres { get; }
    public uint PortalTraversalSerial { get; }
    public ushort PortalCooldownTicks { get; }
    public short LastPortalYawDelta { get; }
    public AbilityId AbilityId { get; }
    public uint LastProcessedAbilityCommandId { get; }
    /// <summary>
    /// Per-thousand scale: 1000 is normal speed, 500 is half speed and 1500 is one and a half times
    /// normal speed.
    /// </summary>
    public ushort MoveSpeedMultiplierPermille { get; }
    public ushort SlowTicksRemaining { get; }
    public uint LastProcessedInteractionRequestId { get; }
    public AbilitySpatialMode AbilitySpatialMode { get; }
    /// <summary>
    /// Components are scaled by one million, so 1.0 is sent as 1000000 and 0.5 as 500000. Both
    /// default to zero when omitted.
    /// </summary>
    public int DashDirectionXMillionths { get; }
    public int DashDirectionZMillionths { get; }
}

public readonly struct NpcSnapshot
{
    public const int WireSize = 48;

    /// <summary>
    /// Unlike PlayerSnapshot, every parameter here is required, including the speed multiplier, so
    /// there is no implicit 1000 default for NPCs.
    /// </summary>
    public NpcSnapshot(
        ulong serverTick,
        ulong entityId,
        int positionXMillimetres,
        int positionYMillimetres,
        int positionZMillimetres,
        short velocityXMillimetresPerTick,
        short velocityYMillimetresPerTick,
        short velocityZMillimetresPerTick,
        ushort facingYaw,
        ushort health,
        ushort maximumHealth,
        ushort moveSpeedMultiplierPermille,
        NpcArchetype archetype,
        NpcInteractionKind interactionKind,
        NpcFlags flags)
    {
        ServerTick = serverTick;
        EntityId = entityId;
        PositionXMillimetres = positionXMillimetres;
        PositionYMillimetres = positionYMillimetres;
        PositionZMillimetres = positionZMillimetres;
        VelocityXMillimetresPerTick = velocityXMillimetresPerTick;
        VelocityYMillimetresPerTick = velocityYMillimetresPerTick;
        VelocityZMillimetresPerTick = velocityZMillimetresPerTick;
        FacingYaw = facingYaw;
        Health = health;
        MaximumHealth = maximumHealth;
        MoveSpeedMultiplierPermille = moveSpeedMultiplierPermille;
        Archetype = archetype;
        InteractionKind = interactionKind;
        Flags = flags;
    }

    public ulong ServerTick { get; }
    public ulong EntityId { get; }
    public int PositionXMillimetres { get; }
    public int PositionYMillimetres { get; }
    public int PositionZMillimetres { get; }
    public short VelocityXMillimetresPerTick { get; }
    public short VelocityYMillimetresPerTick { get; }
    public short VelocityZMillimetresPerTick { get; }
    public ushort FacingYaw { get; }
    public ushort Health { get; }
    public ushort MaximumHealth { get; }
    public ushort MoveSpeedMultiplierPermille { get; }
    public NpcArchetype Archetype { get; }
    public NpcInteractionKind InteractionKind { get; }
    public NpcFlags Flags { get; }
}

public readonly struct InteractionRequest
{
    public const int WireSize = 16;

    /// <summary>
    /// Names the target NPC by the same ulong entity id type that NpcSnapshot carries, together
    /// with the requested interaction kind.
    /// </summary>
    public InteractionRequest(uint requestId, ulong npcEntityId, NpcInteractionKind interactionKind)
    {
        RequestId = requestId;
        NpcEntityId = npcEntityId;
        InteractionKind = interactionKind;
    }

    public uint RequestId { get; }
    public ulong NpcEntityId { get; }
    public NpcInteractionKind InteractionKind { get; }
}

public readonly struct InteractionResult
{
    public const int WireSize = 24;

    /// <summary>
    /// Repeats the request's id, NPC id and interaction kind next to the outcome and server tick,
    /// so a result can be paired with its request by RequestId.
    /// </summary>
    public InteractionResult(uint requestId, ulong npcEntityId, ulong serverTick, InteractionOutcome outcome, NpcInteractionKind interactionKind)
    {
        RequestId = requestId;
        NpcEntityId = npcEntityId;
        ServerTick = serverTick;
        Outcome = outcome;
        InteractionKind = interactionKind;
    }

    public uint RequestId { get; }
    public ulong NpcEntityId { get; }
    public ulong ServerTick { get; }
    public InteractionOutcome Outcome { get; }
    public NpcInteractionKind InteractionKind { get; }
}

public readonly struct CombatEvent
{
    public const int WireSize = 54;

    /// <summary>
    /// All parameters are required. The target position travels in the event itself, in
    /// millimetres, rather than being looked up from a snapshot.
    /// </summary>
    public CombatEvent(
        uint eventId,
        ulong serverTick,
        CombatEntityId source,
        CombatEntityId target,
        AbilityId abilityId,
        uint abilityActivationId,
        DamageOutcome outcome,
        ushort amount,
        ushort targetHealth,
        int targetXMillimetres,
        int targetYMillimetres,
        int targetZMillimetres)
    {
        EventId = eventId;
        ServerTick = serverTick;
        Source = source;
        Target = target;
        AbilityId = abilityId;
        AbilityActivationId = abilityActivationId;
        Outcome = outcome;
        Amount = amount;
        TargetHealth = targetHealth;
        TargetXMillimetres = targetXMillimetres;
        TargetYMillimetres = targetYMillimetres;
        TargetZMillimetres = targetZMillimetres;
    }

    /// <summary>
    /// A uint of the same width as InputCommand.CombatEventAcknowledgement, whose bit mask names
    /// events relative to that value.
    /// </summary>
    public uint EventId { get; }
    public ulong ServerTick { get; }
    public CombatEntityId Source { get; }
    public CombatEntityId Target { get; }
    public AbilityId AbilityId { get; }
    public uint AbilityActivationId { get; }
    public DamageOutcome Outcome { get; }
    /// <summary>
    /// Amount and TargetHealth are ushort, the same width as the Health fields in PlayerSnapshot
    /// and NpcSnapshot, so each is capped at 65535.
    /// </summary>
    public ushort Amount { get; }
    public ushort TargetHealth { get; }
    public int TargetXMillimetres { get; }
    public int TargetYMillimetres { get; }
    public int TargetZMillimetres { get; }
}
