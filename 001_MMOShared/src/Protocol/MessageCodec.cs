/*
 * Converts protocol messages between their struct form and fixed byte layouts at hard-coded
 * offsets, with every multi-byte field going through WirePrimitives. Each message has a
 * TryWrite/TryRead pair. Writers accept any buffer at least as large as the message and validate
 * before writing, so a false result leaves the buffer untouched. Readers demand an exact length
 * and reset their out values before any check. Private helpers encode shared sub-blocks (handshake
 * cookie, scenario identity, the eight diagnostics sections), and
 * IsCanonicalClientDiagnosticsReport is the single rule set that both diagnostics methods apply.
 */
using MMO.Shared.Simulation;

namespace MMO.Shared.Protocol;

/// <summary>
/// Stateless fixed-size wire codec for protocol messages.
/// Encoding methods return false when the destination is too small or the message is invalid; decoding methods return false on malformed input.
/// </summary>
public static class MessageCodec
{
    /// <summary>
    /// Lays the hello out as nonce at 0–7, cookie slice at 8–27, world schema at 28, world revision
    /// at 30, content hash at 32–39 and expected scenario at 40–55. Only the buffer length is
    /// checked, so any cookie, including an empty one, is written as given.
    /// </summary>
    public static bool TryWriteClientHello(Span<byte> destination, in ClientHello message)
    {
        // A longer buffer is accepted and bytes after the message are left as they were.
        // TryReadClientHello requires an exact length, so the caller must send exactly
        // ClientHello.WireSize bytes.
        if (destination.Length < ClientHello.WireSize)
            return false;

        WirePrimitives.WriteUInt64(destination, 0, message.ClientNonce);
        // The cookie gets a 20-byte slice, so the world-content fields start at 28.
        // TryReadClientHello and both HandshakeRetry methods use the same 8..28 bounds, so this
        // slice must change in all of them together.
        WriteHandshakeCookie(destination.Slice(8, 20), message.Cookie);
        WirePrimitives.WriteUInt16(destination, 28, message.WorldContent.SchemaVersion);
        WirePrimitives.WriteUInt16(destination, 30, message.WorldContent.WorldRevision);
        WirePrimitives.WriteUInt64(destination, 32, message.WorldContent.ContentHash);
        // The scenario block is the 16-byte layout shared with ServerHello, produced by
        // WriteScenarioIdentity.
        WriteScenarioIdentity(destination.Slice(40, 16), message.ExpectedScenario);
        return true;
    }

    /// <summary>
    /// Mirrors TryWriteClientHello at the same offsets. Unlike TryReadHandshakeRetry, it does not
    /// reject an empty cookie, and the scenario is accepted whether or not it is specified.
    /// </summary>
    public static bool TryReadClientHello(ReadOnlySpan<byte> source, out ClientHello message)
    {
        message = default;
        // A truncated or padded datagram is rejected outright rather than partly decoded.
        if (source.Length != ClientHello.WireSize)
            return false;

        var clientNonce = WirePrimitives.ReadUInt64(source, 0);
        // Rebuilds the world-content identity from the three fields at 28, 30 and 32, in the order
        // the writer stores them.
        var worldContent = new WorldContentIdentity(
            WirePrimitives.ReadUInt16(source, 28),
            WirePrimitives.ReadUInt16(source, 30),
            WirePrimitives.ReadUInt64(source, 32));
        var expectedScenario = ReadScenarioIdentity(source.Slice(40, 16));
        // The constructor takes the cookie last even though it sits second on the wire. Argument
        // order follows ClientHello's constructor, not byte order.
        message = new ClientHello(clientNonce, worldContent, expectedScenario,
            ReadHandshakeCookie(source.Slice(8, 20)));
        return true;
    }

    /// <summary>
    /// Lays out the retry as nonce at 0–7 followed by the cookie in the same 20-byte slice that
    /// ClientHello uses.
    /// </summary>
    public static bool TryWriteHandshakeRetry(Span<byte> destination, in HandshakeRetry message)
    {
        // An empty cookie is refused before anything is written, so a retry on the wire always
        // carries a non-empty cookie.
        if (destination.Length < HandshakeRetry.WireSize || message.Cookie.IsEmpty)
            return false;

        WirePrimitives.WriteUInt64(destination, 0, message.ClientNonce);
        WriteHandshakeCookie(destination.Slice(8, 20), message.Cookie);
        return true;
    }

    /// <summary>
    /// Decodes the cookie before the nonce so that an empty cookie can fail the read early. message
    /// stays default in that case.
    /// </summary>
    public static bool TryReadHandshakeRetry(ReadOnlySpan<byte> source, out HandshakeRetry message)
    {
        message = default;
        if (source.Length != HandshakeRetry.WireSize)
            return false;

        var cookie = ReadHandshakeCookie(source.Slice(8, 20));
        // Enforces the same non-empty rule as the writer, so hand-built bytes with an empty cookie
        // never produce a HandshakeRetry.
        if (cookie.IsEmpty)
            return false;
        message = new HandshakeRetry(WirePrimitives.ReadUInt64(source, 0), cookie);
        return true;
    }

    /// <summary>
    /// Writes Epoch and the three authenticator words as consecutive 32-bit values at slice offsets
    /// 0, 4, 8 and 12. Both ClientHello and HandshakeRetry call this, so it fixes the cookie layout
    /// for both.
    /// </summary>
    private static void WriteHandshakeCookie(Span<byte> destination, in HandshakeCookie cookie)
    {
        WirePrimitives.WriteUInt32(destination, 0, cookie.Epoch);
        WirePrimitives.WriteUInt32(destination, 4, cookie.Authenticator0);
        WirePrimitives.WriteUInt32(destination, 8, cookie.Authenticator1);
        WirePrimitives.WriteUInt32(destination, 12, cookie.Authenticator2);
    }

    /// <summary>
    /// Reads back the four words at the same slice offsets with no validation. Whether the cookie
    /// is empty is decided by the caller through HandshakeCookie.IsEmpty.
    /// </summary>
    private static HandshakeCookie ReadHandshakeCookie(ReadOnlySpan<byte> source) => new(
        WirePrimitives.ReadUInt32(source, 0),
        WirePrimitives.ReadUInt32(source, 4),
        WirePrimitives.ReadUInt32(source, 8),
        WirePrimitives.ReadUInt32(source, 12));

    /// <summary>
    /// Layout: connection id 0–7, server tick 8–15, tick rate 16, max datagram size 18, scenario
    /// 20–35, participant ordinal 36, then two zero bytes at 38–39, for 40 bytes in all.
    /// </summary>
    public static bool TryWriteServerHello(Span<byte> destination, in ServerHello message)
    {
        // A specified scenario must come with a non-zero participant ordinal, and an unspecified
        // one with ordinal 0. Examples: specified plus ordinal 0 fails, unspecified plus ordinal 4
        // fails, and unspecified plus 0 passes.
        if (destination.Length < ServerHello.WireSize
            || message.Scenario.IsSpecified != (message.BenchmarkParticipantOrdinal != 0))
            return false;

        WirePrimitives.WriteUInt64(destination, 0, message.ConnectionId);
        WirePrimitives.WriteUInt64(destination, 8, message.ServerTick);
        WirePrimitives.WriteUInt16(destination, 16, message.TickRate);
        WirePrimitives.WriteUInt16(destination, 18, message.MaxDatagramSize);
        WriteScenarioIdentity(destination.Slice(20, 16), message.Scenario);
        WirePrimitives.WriteUInt16(destination, 36, message.BenchmarkParticipantOrdinal);
        // The padding is zeroed explicitly because the destination may hold stale bytes and
        // TryReadServerHello rejects any non-zero value at 38 or 39.
        destination[38] = 0;
        destination[39] = 0;
        return true;
    }

    /// <summary>
    /// Tick rate and max datagram size are taken as sent. Only the padding and the scenario/ordinal
    /// pairing are checked.
    /// </summary>
    public static bool TryReadServerHello(ReadOnlySpan<byte> source, out ServerHello message)
    {
        message = default;
        if (source.Length != ServerHello.WireSize)
            return false;

        var scenario = ReadScenarioIdentity(source.Slice(20, 16));
        var participantOrdinal = WirePrimitives.ReadUInt16(source, 36);
        // Repeats the writer's pairing rule, so every hello the writer accepts reads back and
        // bytes that break the rule are refused.
        if (source[38] != 0 || source[39] != 0
            || scenario.IsSpecified != (participantOrdinal != 0))
            return false;

        message = new ServerHello(
            WirePrimitives.ReadUInt64(source, 0),
            WirePrimitives.ReadUInt64(source, 8),
            WirePrimitives.ReadUInt16(source, 16),
            WirePrimitives.ReadUInt16(source, 18),
            scenario,
            participantOrdinal);
        return true;
    }

    /// <summary>
    /// The 16-byte scenario block holds the scenario id as 32 bits at 0, schema version at 4,
    /// scenario version at 6 and content hash at 8–15.
    /// </summary>
    private static void WriteScenarioIdentity(
        Span<byte> destination,
        in BenchmarkScenarioIdentity identity)
    {
        WirePrimitives.WriteUInt32(destination, 0, identity.ScenarioId);
        WirePrimitives.WriteUInt16(destination, 4, identity.SchemaVersion);
        WirePrimitives.WriteUInt16(destination, 6, identity.ScenarioVersion);
        WirePrimitives.WriteUInt64(destination, 8, identity.ContentHash);
    }

    /// <summary>
    /// The reverse of WriteScenarioIdentity with no checks. Whether the result counts as specified
    /// is left to BenchmarkScenarioIdentity.IsSpecified and the callers above.
    /// </summary>
    private static BenchmarkScenarioIdentity ReadScenarioIdentity(ReadOnlySpan<byte> source) => new(
        WirePrimitives.ReadUInt32(source, 0),
        WirePrimitives.ReadUInt16(source, 4),
        WirePrimitives.ReadUInt16(source, 6),
        WirePrimitives.ReadUInt64(source, 8));

    /// <summary>
    /// Layout: nonce 0–7, server tick 8–15, request id 16, queue position 20, queue depth 24,
    /// estimated wait 28, kind byte 32, state byte 33, zero padding 34–35. That makes 36 bytes.
    /// </summary>
    public static bool TryWriteAdmissionStatus(Span<byte> destination, in AdmissionStatus status)
    {
        // Kind and state must pass the same whitelists the reader uses, so an undefined enum value
        // never reaches the wire.
        if (destination.Length < AdmissionStatus.WireSize || !IsValidAdmissionKind(status.Kind) ||
            !IsValidAdmissionState(status.State))
            return false;

        WirePrimitives.WriteUInt64(destination, 0, status.ClientNonce);
        WirePrimitives.WriteUInt64(destination, 8, status.ServerTick);
        WirePrimitives.WriteUInt32(destination, 16, status.RequestId);
        WirePrimitives.WriteUInt32(destination, 20, status.QueuePosition);
        WirePrimitives.WriteUInt32(destination, 24, status.QueueDepth);
        WirePrimitives.WriteUInt32(destination, 28, status.EstimatedWaitMilliseconds);
        // Kind and state each take a single byte, which the whitelisted values are written into
        // with a byte cast.
        destination[32] = (byte)status.Kind;
        destination[33] = (byte)status.State;
        // Zeroed because TryReadAdmissionStatus fails on non-zero padding.
        destination[34] = 0;
        destination[35] = 0;
        return true;
    }

    /// <summary>
    /// Checks run from cheapest to most specific: length, then the enum bytes and padding, then
    /// queue-position consistency against the state.
    /// </summary>
    public static bool TryReadAdmissionStatus(ReadOnlySpan<byte> source, out AdmissionStatus status)
    {
        status = default;
        if (source.Length != AdmissionStatus.WireSize)
            return false;

        // A byte cast can yield any numeric enum value, including undefined ones, which is why
        // both whitelist helpers run next.
        var kind = (AdmissionKind)source[32];
        var state = (AdmissionState)source[33];
        if (!IsValidAdmissionKind(kind) || !IsValidAdmissionState(state) || source[34] != 0 || source[35] != 0)
            return false;

        var queuePosition = WirePrimitives.ReadUInt32(source, 20);
        var queueDepth = WirePrimitives.ReadUInt32(source, 24);
        var queued = state == AdmissionState.Queued;
        // && binds tighter than ||, so this reads as (queued and position outside 1..depth) or
        // (not queued and position non-zero). Queued with position 3 and depth 5 passes. Queued
        // with position 0 or 6 fails. Reserved with position 2 fails.
        if (queued && (queuePosition == 0 || queuePosition > queueDepth) || !queued && queuePosition != 0)
            return false;

        // Arguments follow wire order, with the already-validated position, depth, kind and state
        // reused rather than read again.
        status = new AdmissionStatus(
            WirePrimitives.ReadUInt64(source, 0),
            WirePrimitives.ReadUInt64(source, 8),
            WirePrimitives.ReadUInt32(source, 16),
            queuePosition,
            queueDepth,
            WirePrimitives.ReadUInt32(source, 28),
            kind,
            state);
        return true;
    }

    /// <summary>
    /// Ping is 12 bytes: the 32-bit ping id at 0 and the 64-bit timestamp at 4. Neither value is
    /// validated.
    /// </summary>
    public static bool TryWritePing(Span<byte> destination, in Ping message)
    {
        if (destination.Length < Ping.WireSize)
            return false;
        WirePrimitives.WriteUInt32(destination, 0, message.PingId);
        WirePrimitives.WriteUInt64(destination, 4, message.MonotonicTimestamp);
        return true;
    }

    /// <summary>
    /// Accepts only these four kinds. Any other numeric value is rejected, and because the writer
    /// and reader share this helper, both sides change together if the list grows.
    /// </summary>
    private static bool IsValidAdmissionKind(AdmissionKind kind) => kind is
        AdmissionKind.Login or AdmissionKind.ZoneTransfer
        or AdmissionKind.InstanceTransfer or AdmissionKind.ShardTransfer;

    /// <summary>
    /// Five accepted states. TryReadAdmissionStatus allows a non-zero queue position only with
    /// Queued.
    /// </summary>
    private static bool IsValidAdmissionState(AdmissionState state) => state is
        AdmissionState.Queued
        or AdmissionState.Reserved
        or AdmissionState.RejectedCapacity
        or AdmissionState.RejectedUnavailable
        or AdmissionState.RejectedIncompatibleWorld;

    /// <summary>
    /// Any 12 bytes decode, because no field of a ping carries a constraint.
    /// </summary>
    public static bool TryReadPing(ReadOnlySpan<byte> source, out Ping message)
    {
        message = default;
        if (source.Length != Ping.WireSize)
            return false;
        message = new Ping(
            WirePrimitives.ReadUInt32(source, 0),
            WirePrimitives.ReadUInt64(source, 4));
        return true;
    }

    /// <summary>
    /// Layout: nonce 0–7, reason byte 8, zero padding 9–11, for 12 bytes. Only reasons accepted by
    /// IsValidSessionCloseReason are written.
    /// </summary>
    public static bool TryWriteSessionClose(Span<byte> destination, in SessionClose message)
    {
        if (destination.Length < SessionClose.WireSize || !IsValidSessionCloseReason(message.Reason))
            return false;

        WirePrimitives.WriteUInt64(destination, 0, message.ClientNonce);
        // The reason takes a single byte. The validity check above keeps undefined values out.
        destination[8] = (byte)message.Reason;
        destination[9] = 0;
        destination[10] = 0;
        destination[11] = 0;
        return true;
    }

    /// <summary>
    /// Padding is checked together with the length, before the reason byte is even cast.
    /// </summary>
    public static bool TryReadSessionClose(ReadOnlySpan<byte> source, out SessionClose message)
    {
        message = default;
        if (source.Length != SessionClose.WireSize || source[9] != 0 || source[10] != 0 || source[11] != 0)
            return false;

        var reason = (SessionCloseReason)source[8];
        if (!IsValidSessionCloseReason(reason))
            return false;

        message = new SessionClose(WirePrimitives.ReadUInt64(source, 0), reason);
        return true;
    }

    /// <summary>
    /// ClientShutdown is currently the only reason either direction accepts.
    /// </summary>
    private static bool IsValidSessionCloseReason(SessionCloseReason reason) =>
        reason == SessionCloseReason.ClientShutdown;

    /// <summary>
    /// Writes the report only when it passes IsCanonicalClientDiagnosticsReport. Layout: revision
    /// 0, uptime 4, flags 8, then sections at frame 12, memory 32, transport 52, snapshot 80,
    /// prediction 100, remote 120, visibility 168 and gameplay 184. The last section ends at byte
    /// 232.
    /// </summary>
    public static bool TryWriteClientDiagnosticsReport(
        Span<byte> destination,
        in ClientDiagnosticsReport report)
    {
        if (destination.Length < ClientDiagnosticsReport.WireSize ||
            !IsCanonicalClientDiagnosticsReport(report))
            return false;

        WirePrimitives.WriteUInt32(destination, 0, report.Revision);
        WirePrimitives.WriteUInt32(destination, 4, report.UptimeSeconds);
        // Flags go out as the full 32-bit value. The canonical check has already required the
        // upper 16 bits to be zero.
        WirePrimitives.WriteUInt32(destination, 8, (uint)report.Flags);
        // Each helper gets an open-ended slice but writes only its own fields, so the offsets here
        // must match the ones used by TryReadClientDiagnosticsReport exactly.
        WriteClientFrameDiagnostics(destination.Slice(12), report.Frame);
        WriteClientMemoryDiagnostics(destination.Slice(32), report.Memory);
        WriteClientTransportDiagnostics(destination.Slice(52), report.Transport);
        WriteClientSnapshotDiagnostics(destination.Slice(80), report.Snapshot);
        WriteClientPredictionDiagnostics(destination.Slice(100), report.Prediction);
        // The remote section is 48 bytes: 44 bytes of counters plus four zero bytes at 164–167,
        // which the reader checks.
        WriteClientRemoteDiagnostics(destination.Slice(120), report.Remote);
        WriteClientVisibilityDiagnostics(destination.Slice(168), report.Visibility);
        WriteClientGameplayDiagnostics(destination.Slice(184), report.Gameplay);
        return true;
    }

    /// <summary>
    /// Decodes every section into a candidate and only then applies the same canonical predicate as
    /// the writer. A report the writer emitted therefore always reads back, and report stays
    /// default whenever the result is false.
    /// </summary>
    public static bool TryReadClientDiagnosticsReport(
        ReadOnlySpan<byte> source,
        out ClientDiagnosticsReport report)
    {
        report = default;
        // Bytes 164–167 are the remote section's trailing padding (its offsets 44–47). They are
        // checked here because ReadClientRemoteDiagnostics does not look at them.
        if (source.Length != ClientDiagnosticsReport.WireSize ||
            source[164] != 0 || source[165] != 0 || source[166] != 0 || source[167] != 0)
            return false;

        var revision = WirePrimitives.ReadUInt32(source, 0);
        var uptimeSeconds = WirePrimitives.ReadUInt32(source, 4);
        // Flags are read raw and cast without masking. Stray upper bits are caught by the
        // canonical check rather than being silently dropped.
        var flags = WirePrimitives.ReadUInt32(source, 8);
        var candidate = new ClientDiagnosticsReport(
            revision,
            uptimeSeconds,
            (ClientDiagnosticsFlags)flags,
            ReadClientFrameDiagnostics(source.Slice(12)),
            ReadClientMemoryDiagnostics(source.Slice(32)),
            ReadClientTransportDiagnostics(source.Slice(52)),
            ReadClientSnapshotDiagnostics(source.Slice(80)),
            ReadClientPredictionDiagnostics(source.Slice(100)),
            ReadClientRemoteDiagnostics(source.Slice(120)),
            ReadClientVisibilityDiagnostics(source.Slice(168)),
            ReadClientGameplayDiagnostics(source.Slice(184)));
        // The candidate is copied out only after it passes, so a caller never sees a partly valid
        // report.
        if (!IsCanonicalClientDiagnosticsReport(candidate))
            return false;

        report = candidate;
        return true;
    }

    /// <summary>
    /// The frame section is 20 bytes: frame count at 0, average, P95, P99 and maximum as 16-bit
    /// values at 4–11, then frames-over-target at 12 and frames-over-minimum at 16.
    /// </summary>
    private static void WriteClientFrameDiagnostics(
        Span<byte> destination,
        in ClientFrameDiagnostics value)
    {
        WirePrimitives.WriteUInt32(destination, 0, value.FrameCount);
        WirePrimitives.WriteUInt16(destination, 4, value.AverageDeciMilliseconds);
        WirePrimitives.WriteUInt16(destination, 6, value.P95DeciMilliseconds);
        WirePrimitives.WriteUInt16(destination, 8, value.P99DeciMilliseconds);
        WirePrimitives.WriteUInt16(destination, 10, value.MaximumDeciMilliseconds);
        WirePrimitives.WriteUInt32(destination, 12, value.FramesOverTarget);
        WirePrimitives.WriteUInt32(destination, 16, value.FramesOverMinimum);
    }

    /// <summary>
    /// Reads the same 20-byte layout back. The ordering and zero rules are applied later by
    /// IsCanonicalFrame.
    /// </summary>
    private static ClientFrameDiagnostics ReadClientFrameDiagnostics(ReadOnlySpan<byte> source) => new(
        WirePrimitives.ReadUInt32(source, 0),
        WirePrimitives.ReadUInt16(source, 4),
        WirePrimitives.ReadUInt16(source, 6),
        WirePrimitives.ReadUInt16(source, 8),
        WirePrimitives.ReadUInt16(source, 10),
        WirePrimitives.ReadUInt32(source, 12),
        WirePrimitives.ReadUInt32(source, 16));

    /// <summary>
    /// The memory section is five 32-bit values (three collection counts, then current and maximum
    /// heap) for 20 bytes.
    /// </summary>
    private static void WriteClientMemoryDiagnostics(
        Span<byte> destination,
        in ClientMemoryDiagnostics value)
    {
        WirePrimitives.WriteUInt32(destination, 0, value.GenerationZeroCollections);
        WirePrimitives.WriteUInt32(destination, 4, value.GenerationOneCollections);
        WirePrimitives.WriteUInt32(destination, 8, value.GenerationTwoCollections);
        WirePrimitives.WriteUInt32(destination, 12, value.CurrentManagedHeapKibibytes);
        WirePrimitives.WriteUInt32(destination, 16, value.MaximumManagedHeapKibibytes);
    }

    /// <summary>
    /// The reverse of WriteClientMemoryDiagnostics. The current-versus-maximum heap rule is
    /// enforced in the canonical check.
    /// </summary>
    private static ClientMemoryDiagnostics ReadClientMemoryDiagnostics(ReadOnlySpan<byte> source) => new(
        WirePrimitives.ReadUInt32(source, 0),
        WirePrimitives.ReadUInt32(source, 4),
        WirePrimitives.ReadUInt32(source, 8),
        WirePrimitives.ReadUInt32(source, 12),
        WirePrimitives.ReadUInt32(source, 16));

    /// <summary>
    /// The transport section is 28 bytes: two 16-bit RTT values at 0 and 2, then six 32-bit
    /// counters at 4–27.
    /// </summary>
    private static void WriteClientTransportDiagnostics(
        Span<byte> destination,
        in ClientTransportDiagnostics value)
    {
        WirePrimitives.WriteUInt16(destination, 0, value.PacketRttDeciMilliseconds);
        WirePrimitives.WriteUInt16(destination, 2, value.PingRttDeciMilliseconds);
        WirePrimitives.WriteUInt32(destination, 4, value.ReceivedDatagrams);
        WirePrimitives.WriteUInt32(destination, 8, value.SentDatagrams);
        WirePrimitives.WriteUInt32(destination, 12, value.ReceivedKibibytes);
        WirePrimitives.WriteUInt32(destination, 16, value.SentKibibytes);
        WirePrimitives.WriteUInt32(destination, 20, value.SocketErrors);
        WirePrimitives.WriteUInt32(destination, 24, value.ReceiveBudgetExhaustions);
    }

    /// <summary>
    /// The reverse of WriteClientTransportDiagnostics. Transport fields have no cross-field rule;
    /// they only have to be zero when the Transport flag is clear.
    /// </summary>
    private static ClientTransportDiagnostics ReadClientTransportDiagnostics(
        ReadOnlySpan<byte> source) => new(
        WirePrimitives.ReadUInt16(source, 0),
        WirePrimitives.ReadUInt16(source, 2),
        WirePrimitives.ReadUInt32(source, 4),
        WirePrimitives.ReadUInt32(source, 8),
        WirePrimitives.ReadUInt32(source, 12),
        WirePrimitives.ReadUInt32(source, 16),
        WirePrimitives.ReadUInt32(source, 20),
        WirePrimitives.ReadUInt32(source, 24));

    /// <summary>
    /// The snapshot section is five 32-bit counters in 20 bytes.
    /// </summary>
    private static void WriteClientSnapshotDiagnostics(
        Span<byte> destination,
        in ClientSnapshotDiagnostics value)
    {
        WirePrimitives.WriteUInt32(destination, 0, value.CompleteFrames);
        WirePrimitives.WriteUInt32(destination, 4, value.IncompleteFrames);
        WirePrimitives.WriteUInt32(destination, 8, value.RejectedChunks);
        WirePrimitives.WriteUInt32(destination, 12, value.MissingBaselines);
        WirePrimitives.WriteUInt32(destination, 16, value.FutureDatedSamples);
    }

    /// <summary>
    /// The reverse of WriteClientSnapshotDiagnostics. These counters must be zero when the Snapshot
    /// flag is clear.
    /// </summary>
    private static ClientSnapshotDiagnostics ReadClientSnapshotDiagnostics(
        ReadOnlySpan<byte> source) => new(
        WirePrimitives.ReadUInt32(source, 0),
        WirePrimitives.ReadUInt32(source, 4),
        WirePrimitives.ReadUInt32(source, 8),
        WirePrimitives.ReadUInt32(source, 12),
        WirePrimitives.ReadUInt32(source, 16));

    /// <summary>
    /// The prediction section is 20 bytes: four 32-bit correction values, then current and maximum
    /// render error as 16-bit values at 16 and 18.
    /// </summary>
    private static void WriteClientPredictionDiagnostics(
        Span<byte> destination,
        in ClientPredictionDiagnostics value)
    {
        WirePrimitives.WriteUInt32(destination, 0, value.Corrections);
        WirePrimitives.WriteUInt32(destination, 4, value.LastCorrectionMillimetres);
        WirePrimitives.WriteUInt32(destination, 8, value.MaximumCorrectionMillimetres);
        WirePrimitives.WriteUInt32(destination, 12, value.DiscardedCatchUpTicks);
        WirePrimitives.WriteUInt16(destination, 16, value.CurrentRenderErrorMillimetres);
        WirePrimitives.WriteUInt16(destination, 18, value.MaximumRenderErrorMillimetres);
    }

    /// <summary>
    /// The reverse of WriteClientPredictionDiagnostics. Its first four fields and its last two are
    /// gated by different flags in the canonical check.
    /// </summary>
    private static ClientPredictionDiagnostics ReadClientPredictionDiagnostics(
        ReadOnlySpan<byte> source) => new(
        WirePrimitives.ReadUInt32(source, 0),
        WirePrimitives.ReadUInt32(source, 4),
        WirePrimitives.ReadUInt32(source, 8),
        WirePrimitives.ReadUInt32(source, 12),
        WirePrimitives.ReadUInt16(source, 16),
        WirePrimitives.ReadUInt16(source, 18));

    /// <summary>
    /// The remote section covers two 16-bit age values, five player sample counters at 4–23 and
    /// five NPC sample counters at 24–43, then four padding bytes.
    /// </summary>
    private static void WriteClientRemoteDiagnostics(
        Span<byte> destination,
        in ClientRemoteDiagnostics value)
    {
        WirePrimitives.WriteUInt16(destination, 0, value.AgeP95Ticks);
        WirePrimitives.WriteUInt16(destination, 2, value.MaximumAgeTicks);
        WirePrimitives.WriteUInt32(destination, 4, value.PlayerHeldSamples);
        WirePrimitives.WriteUInt32(destination, 8, value.PlayerInterpolatedSamples);
        WirePrimitives.WriteUInt32(destination, 12, value.PlayerExtrapolatedSamples);
        WirePrimitives.WriteUInt32(destination, 16, value.PlayerFrozenSamples);
        WirePrimitives.WriteUInt32(destination, 20, value.PlayerUnavailableSamples);
        WirePrimitives.WriteUInt32(destination, 24, value.NpcHeldSamples);
        WirePrimitives.WriteUInt32(destination, 28, value.NpcInterpolatedSamples);
        WirePrimitives.WriteUInt32(destination, 32, value.NpcExtrapolatedSamples);
        WirePrimitives.WriteUInt32(destination, 36, value.NpcFrozenSamples);
        WirePrimitives.WriteUInt32(destination, 40, value.NpcUnavailableSamples);
        // Zeroed because TryReadClientDiagnosticsReport rejects non-zero bytes at 164–167, which
        // are these bytes in the full report.
        destination[44] = 0;
        destination[45] = 0;
        destination[46] = 0;
        destination[47] = 0;
    }

    /// <summary>
    /// Reads the 44 bytes of counters. The padding after them is validated by the caller, not here.
    /// </summary>
    private static ClientRemoteDiagnostics ReadClientRemoteDiagnostics(
        ReadOnlySpan<byte> source) => new(
        WirePrimitives.ReadUInt16(source, 0),
        WirePrimitives.ReadUInt16(source, 2),
        WirePrimitives.ReadUInt32(source, 4),
        WirePrimitives.ReadUInt32(source, 8),
        WirePrimitives.ReadUInt32(source, 12),
        WirePrimitives.ReadUInt32(source, 16),
        WirePrimitives.ReadUInt32(source, 20),
        WirePrimitives.ReadUInt32(source, 24),
        WirePrimitives.ReadUInt32(source, 28),
        WirePrimitives.ReadUInt32(source, 32),
        WirePrimitives.ReadUInt32(source, 36),
        WirePrimitives.ReadUInt32(source, 40));

    /// <summary>
    /// The visibility section is 16 bytes: current/maximum pairs for players, NPCs and area effects
    /// as 16-bit values, then area render failures as 32 bits at 12.
    /// </summary>
    private static void WriteClientVisibilityDiagnostics(
        Span<byte> destination,
        in ClientVisibilityDiagnostics value)
    {
        WirePrimitives.WriteUInt16(destination, 0, value.CurrentPlayers);
        WirePrimitives.WriteUInt16(destination, 2, value.MaximumPlayers);
        WirePrimitives.WriteUInt16(destination, 4, value.CurrentNpcs);
        WirePrimitives.WriteUInt16(destination, 6, value.MaximumNpcs);
        WirePrimitives.WriteUInt16(destination, 8, value.CurrentAreaEffects);
        WirePrimitives.WriteUInt16(destination, 10, value.MaximumAreaEffects);
        WirePrimitives.WriteUInt32(destination, 12, value.AreaRenderFailures);
    }

    /// <summary>
    /// The reverse of WriteClientVisibilityDiagnostics. Area render failures are gated by a
    /// different flag from the six counts.
    /// </summary>
    private static ClientVisibilityDiagnostics ReadClientVisibilityDiagnostics(
        ReadOnlySpan<byte> source) => new(
        WirePrimitives.ReadUInt16(source, 0),
        WirePrimitives.ReadUInt16(source, 2),
        WirePrimitives.ReadUInt16(source, 4),
        WirePrimitives.ReadUInt16(source, 6),
        WirePrimitives.ReadUInt16(source, 8),
        WirePrimitives.ReadUInt16(source, 10),
        WirePrimitives.ReadUInt32(source, 12));

    /// <summary>
    /// The gameplay section is twelve 32-bit counters in 48 bytes, ending the report at byte 232.
    /// </summary>
    private static void WriteClientGameplayDiagnostics(
        Span<byte> destination,
        in ClientGameplayDiagnostics value)
    {
        WirePrimitives.WriteUInt32(destination, 0, value.DamageDealtEvents);
        WirePrimitives.WriteUInt32(destination, 4, value.DamageTakenEvents);
        WirePrimitives.WriteUInt32(destination, 8, value.TargetAttempts);
        WirePrimitives.WriteUInt32(destination, 12, value.TargetSuccesses);
        WirePrimitives.WriteUInt32(destination, 16, value.TabAttempts);
        WirePrimitives.WriteUInt32(destination, 20, value.TabSuccesses);
        WirePrimitives.WriteUInt32(destination, 24, value.InteractionAttempts);
        WirePrimitives.WriteUInt32(destination, 28, value.InteractionSuccesses);
        WirePrimitives.WriteUInt32(destination, 32, value.InteractionOutOfRange);
        WirePrimitives.WriteUInt32(destination, 36, value.InteractionBlocked);
        WirePrimitives.WriteUInt32(destination, 40, value.PortalTraversals);
        WirePrimitives.WriteUInt32(destination, 44, value.RemoteMovementDiscontinuities);
    }

    /// <summary>
    /// The reverse of WriteClientGameplayDiagnostics. Attempt/success consistency is checked in
    /// IsCanonicalClientDiagnosticsReport.
    /// </summary>
    private static ClientGameplayDiagnostics ReadClientGameplayDiagnostics(
        ReadOnlySpan<byte> source) => new(
        WirePrimitives.ReadUInt32(source, 0),
        WirePrimitives.ReadUInt32(source, 4),
        WirePrimitives.ReadUInt32(source, 8),
        WirePrimitives.ReadUInt32(source, 12),
        WirePrimitives.ReadUInt32(source, 16),
        WirePrimitives.ReadUInt32(source, 20),
        WirePrimitives.ReadUInt32(source, 24),
        WirePrimitives.ReadUInt32(source, 28),
        WirePrimitives.ReadUInt32(source, 32),
        WirePrimitives.ReadUInt32(source, 36),
        WirePrimitives.ReadUInt32(source, 40),
        WirePrimitives.ReadUInt32(source, 44));

    /// <summary>
    /// Three stages must all hold: basic header rules, then ordering within each section, then that
    /// every section whose flag is clear is entirely zero. A set flag never requires non-zero
    /// values.
    /// </summary>
    private static bool IsCanonicalClientDiagnosticsReport(
        in ClientDiagnosticsReport report)
    {
        // Revision 0 is rejected, and so is any flag above bit 15; for example flags 0x00010000
        // fail even if no named flag uses that bit.
        if (report.Revision == 0 || ((uint)report.Flags & 0xFFFF0000u) != 0)
            return false;

        var frame = report.Frame;
        var memory = report.Memory;
        var prediction = report.Prediction;
        var remote = report.Remote;
        var visibility = report.Visibility;
        var gameplay = report.Gameplay;
        // Every current value must not exceed its maximum, and every success or failure count must
        // not exceed its attempts. Example: 10 interaction attempts with 6 successes, 3 out of
        // range and 2 blocked fails on the sum (11 > 10), even though each count alone is within
        // 10.
        if (!IsCanonicalFrame(frame) || memory.CurrentManagedHeapKibibytes >
            memory.MaximumManagedHeapKibibytes ||
            prediction.LastCorrectionMillimetres > prediction.MaximumCorrectionMillimetres ||
            prediction.CurrentRenderErrorMillimetres > prediction.MaximumRenderErrorMillimetres ||
            remote.AgeP95Ticks > remote.MaximumAgeTicks ||
            visibility.CurrentPlayers > visibility.MaximumPlayers ||
            visibility.CurrentNpcs > visibility.MaximumNpcs ||
            visibility.CurrentAreaEffects > visibility.MaximumAreaEffects ||
            gameplay.TargetSuccesses > gameplay.TargetAttempts ||
            gameplay.TabSuccesses > gameplay.TabAttempts ||
            gameplay.InteractionSuccesses > gameplay.InteractionAttempts ||
            gameplay.InteractionOutOfRange > gameplay.InteractionAttempts ||
            gameplay.InteractionBlocked > gameplay.InteractionAttempts ||
            (ulong)gameplay.InteractionSuccesses + gameplay.InteractionOutOfRange +
                gameplay.InteractionBlocked > gameplay.InteractionAttempts)
            return false;

        // && binds before ||, so each line reads as "flag clear and section non-zero". The
        // Snapshot flag also covers the remote age fields. Prediction covers only the four
        // correction fields, while LocalPredictionPresentation covers the two render-error fields.
        if (!HasFlag(report.Flags, ClientDiagnosticsFlags.FrameTiming) && !IsZero(frame) ||
            !HasFlag(report.Flags, ClientDiagnosticsFlags.ManagedMemory) && !IsZero(memory) ||
            !HasFlag(report.Flags, ClientDiagnosticsFlags.Transport) && !IsZero(report.Transport) ||
            !HasFlag(report.Flags, ClientDiagnosticsFlags.Snapshot) &&
                (!IsZero(report.Snapshot) || remote.AgeP95Ticks != 0 || remote.MaximumAgeTicks != 0) ||
            !HasFlag(report.Flags, ClientDiagnosticsFlags.Prediction) && !IsZeroPredictionCore(prediction) ||
            !HasFlag(report.Flags, ClientDiagnosticsFlags.LocalPredictionPresentation) &&
                (prediction.CurrentRenderErrorMillimetres != 0 ||
                 prediction.MaximumRenderErrorMillimetres != 0) ||
            !HasFlag(report.Flags, ClientDiagnosticsFlags.PlayerPresentation) && !IsZeroPlayerPresentation(remote) ||
            !HasFlag(report.Flags, ClientDiagnosticsFlags.NpcPresentation) && !IsZeroNpcPresentation(remote) ||
            !HasFlag(report.Flags, ClientDiagnosticsFlags.Visibility) && !IsZeroVisibilityCounts(visibility))
            return false;

        // Finishes the gating for values outside the whole-section helpers. AreaRendering covers
        // only area render failures, Combat covers the two damage counters, Targeting covers
        // target and tab counts, Interaction covers all four interaction counts, and Portal and
        // RemoteDiscontinuity each cover one counter.
        return (HasFlag(report.Flags, ClientDiagnosticsFlags.AreaRendering) ||
                visibility.AreaRenderFailures == 0) &&
            (HasFlag(report.Flags, ClientDiagnosticsFlags.Combat) ||
                gameplay.DamageDealtEvents == 0 && gameplay.DamageTakenEvents == 0) &&
            (HasFlag(report.Flags, ClientDiagnosticsFlags.Targeting) ||
                gameplay.TargetAttempts == 0 && gameplay.TargetSuccesses == 0 &&
                gameplay.TabAttempts == 0 && gameplay.TabSuccesses == 0) &&
            (HasFlag(report.Flags, ClientDiagnosticsFlags.Interaction) ||
                gameplay.InteractionAttempts == 0 && gameplay.InteractionSuccesses == 0 &&
                gameplay.InteractionOutOfRange == 0 && gameplay.InteractionBlocked == 0) &&
            (HasFlag(report.Flags, ClientDiagnosticsFlags.Portal) || gameplay.PortalTraversals == 0) &&
            (HasFlag(report.Flags, ClientDiagnosticsFlags.RemoteDiscontinuity) ||
                gameplay.RemoteMovementDiscontinuities == 0);
    }

    /// <summary>
    /// Applies the frame section's internal ordering. Frames over minimum must not exceed frames
    /// over target, which in turn must not exceed the frame count.
    /// </summary>
    private static bool IsCanonicalFrame(in ClientFrameDiagnostics value)
    {
        // Example: 100 frames with 12 over target and 3 over minimum passes. 12 over target with
        // 15 over minimum fails.
        if (value.FramesOverTarget > value.FrameCount ||
            value.FramesOverMinimum > value.FramesOverTarget)
            return false;
        // With no frames, every timing must also be zero. Otherwise average ≤ maximum and P95 ≤
        // P99 ≤ maximum must hold; average is not compared with the percentiles.
        return value.FrameCount == 0
            ? IsZero(value)
            : value.AverageDeciMilliseconds <= value.MaximumDeciMilliseconds &&
              value.P95DeciMilliseconds <= value.P99DeciMilliseconds &&
              value.P99DeciMilliseconds <= value.MaximumDeciMilliseconds;
    }

    /// <summary>
    /// True when any bit of flag is set, which is the same as an exact test for the single-bit
    /// flags used above.
    /// </summary>
    private static bool HasFlag(ClientDiagnosticsFlags value, ClientDiagnosticsFlags flag) =>
        (value & flag) != 0;

    /// <summary>
    /// Each IsZero overload compares every field of its section with zero. These overloads are the
    /// "flag clear" tests used by the canonical check.
    /// </summary>
    private static bool IsZero(in ClientFrameDiagnostics value) =>
        value.FrameCount == 0 && value.AverageDeciMilliseconds == 0 &&
        value.P95DeciMilliseconds == 0 && value.P99DeciMilliseconds == 0 &&
        value.MaximumDeciMilliseconds == 0 && value.FramesOverTarget == 0 &&
        value.FramesOverMinimum == 0;

    /// <summary>
    /// Includes the heap sizes, so a report without ManagedMemory cannot carry a heap figure.
    /// </summary>
    private static bool IsZero(in ClientMemoryDiagnostics value) =>
        value.GenerationZeroCollections == 0 && value.GenerationOneCollections == 0 &&
        value.GenerationTwoCollections == 0 &&
        value.CurrentManagedHeapKibibytes == 0 &&
        value.MaximumManagedHeapKibibytes == 0;

    /// <summary>
    /// All eight transport fields, including both RTT values.
    /// </summary>
    private static bool IsZero(in ClientTransportDiagnostics value) =>
        value.PacketRttDeciMilliseconds == 0 && value.PingRttDeciMilliseconds == 0 &&
        value.ReceivedDatagrams == 0 && value.SentDatagrams == 0 &&
        value.ReceivedKibibytes == 0 && value.SentKibibytes == 0 &&
        value.SocketErrors == 0 && value.ReceiveBudgetExhaustions == 0;

    /// <summary>
    /// Covers the five snapshot counters only. The remote age fields that Snapshot also gates are
    /// checked separately in the canonical check.
    /// </summary>
    private static bool IsZero(in ClientSnapshotDiagnostics value) =>
        value.CompleteFrames == 0 && value.IncompleteFrames == 0 &&
        value.RejectedChunks == 0 && value.MissingBaselines == 0 &&
        value.FutureDatedSamples == 0;

    /// <summary>
    /// Excludes the two render-error fields, which LocalPredictionPresentation gates instead.
    /// </summary>
    private static bool IsZeroPredictionCore(in ClientPredictionDiagnostics value) =>
        value.Corrections == 0 && value.LastCorrectionMillimetres == 0 &&
        value.MaximumCorrectionMillimetres == 0 && value.DiscardedCatchUpTicks == 0;

    /// <summary>
    /// The five player sample counters. Together with IsZeroNpcPresentation and the age fields this
    /// accounts for every remote counter.
    /// </summary>
    private static bool IsZeroPlayerPresentation(in ClientRemoteDiagnostics value) =>
        value.PlayerHeldSamples == 0 && value.PlayerInterpolatedSamples == 0 &&
        value.PlayerExtrapolatedSamples == 0 && value.PlayerFrozenSamples == 0 &&
        value.PlayerUnavailableSamples == 0;

    /// <summary>
    /// The five NPC sample counters, gated by NpcPresentation.
    /// </summary>
    private static bool IsZeroNpcPresentation(in ClientRemoteDiagnostics value) =>
        value.NpcHeldSamples == 0 && value.NpcInterpolatedSamples == 0 &&
        value.NpcExtrapolatedSamples == 0 && value.NpcFrozenSamples == 0 &&
        value.NpcUnavailableSamples == 0;

    /// <summary>
    /// The six current/maximum counts. AreaRenderFailures is left out because AreaRendering gates
    /// it.
    /// </summary>
    private static bool IsZeroVisibilityCounts(in ClientVisibilityDiagnostics value) =>
        value.CurrentPlayers == 0 && value.MaximumPlayers == 0 &&
        value.CurrentNpcs == 0 && value.MaximumNpcs == 0 &&
        value.CurrentAreaEffects == 0 && value.MaximumAreaEffects == 0;

    /// <summary>
    /// Encodes a snapshot chunk header.
    /// </summary>
    public static bool TryWriteSnapshotChunkHeader(Span<byte> destination, in SnapshotChunkHeader header)
    {
        // Semantic rules are checked before any byte is written, so a false result leaves the
        // destination unchanged.
        if (destination.Length < SnapshotChunkHeader.WireSize)
            return false;

        // This flag decides which rule applies to AcknowledgementSlot below.
        var acknowledgementRequested =
            (header.FrameFlags & SnapshotFrameFlags.AcknowledgementRequested) != 0;
        // Only the low two flag bits may be set, and the chunk count must fit in 8 bits.
        // IndependentRemoteKinematics requires at least two chunks. With AcknowledgementRequested
        // the slot must be 0–7; without it the slot must be 0.
        if (((byte)header.FrameFlags & 0b1111_1100) != 0 ||
            header.ChunkCount > byte.MaxValue ||
            ((header.FrameFlags & SnapshotFrameFlags.IndependentRemoteKinematics) != 0 &&
             header.ChunkCount <= 1u) ||
            (acknowledgementRequested
                ? header.AcknowledgementSlot >= 8
                : header.AcknowledgementSlot != 0))
            return false;

        // Packs chunk count into bits 0–7, flags into bits 8–9 and the slot into bits 10–12,
        // leaving bits 13–15 zero. Example: chunk count 3, flags byte 0b10 and slot 5 give 3 +
        // 0x200 + 0x1400 = 0x1603.
        var chunkCountWord = (ushort)(header.ChunkCount |
            ((byte)header.FrameFlags << 8) |
            (header.AcknowledgementSlot << 10));

        // Layout: frame id 0, server tick 4–11, chunk index 12, packed word 14, then 16-bit counts
        // and budgets at 16–23 and 28–41, with the baseline frame id at 24. That makes 42 bytes.
        WirePrimitives.WriteUInt32(destination, 0, header.FrameId);
        WirePrimitives.WriteUInt64(destination, 4, header.ServerTick);
        WirePrimitives.WriteUInt16(destination, 12, header.ChunkIndex);
        WirePrimitives.WriteUInt16(destination, 14, chunkCountWord);
        WirePrimitives.WriteUInt16(destination, 16, header.PlayerCount);
        WirePrimitives.WriteUInt16(destination, 18, header.NpcCount);
        WirePrimitives.WriteUInt16(destination, 20, header.AreaEffectCount);
        WirePrimitives.WriteUInt16(destination, 22, header.EntriesInChunk);
        WirePrimitives.WriteUInt32(destination, 24, header.BaselineFrameId);
        WirePrimitives.WriteUInt16(destination, 28, header.ReplicationBudgetBytes);
        WirePrimitives.WriteUInt16(destination, 30, header.ReplicationBytesUsed);
        WirePrimitives.WriteUInt16(destination, 32, header.DeferredEntityCount);
        WirePrimitives.WriteUInt16(destination, 34, header.BudgetDeferredEntityCount);
        WirePrimitives.WriteUInt16(destination, 36, header.HighFrequencyEntityCount);
        WirePrimitives.WriteUInt16(destination, 38, header.MediumFrequencyEntityCount);
        WirePrimitives.WriteUInt16(destination, 40, header.LowFrequencyEntityCount);
        return true;
    }

    /// <summary>
    /// Decodes a snapshot chunk header.
    /// </summary>
    public static bool TryReadSnapshotChunkHeader(ReadOnlySpan<byte> source, out SnapshotChunkHeader header)
    {
        // Besides the exact length, only the reserved bits of the packed word are checked. The
        // other header fields are taken as sent.
        header = default;
        if (source.Length != SnapshotChunkHeader.WireSize)
            return false;

        var chunkCountWord = WirePrimitives.ReadUInt16(source, 14);
        // Bits 13–15 are never set by the writer. Any of them being set marks the header as
        // malformed.
        if ((chunkCountWord & 0b1110_0000_0000_0000) != 0)
            return false;

        // Unpacks the word the way the writer packed it: chunk count from the low byte, flags from
        // bits 8–9 and slot from bits 10–12. Example: 0x1603 decodes to chunk count 3, flags 0b10
        // and slot 5.
        header = new SnapshotChunkHeader(
            WirePrimitives.ReadUInt32(source, 0),
            WirePrimitives.ReadUInt64(source, 4),
            WirePrimitives.ReadUInt16(source, 12),
            (ushort)(chunkCountWord & 0xFF),
            WirePrimitives.ReadUInt16(source, 16),
            WirePrimitives.ReadUInt16(source, 18),
            WirePrimitives.ReadUInt16(source, 20),
            WirePrimitives.ReadUInt16(source, 22),
            WirePrimitives.ReadUInt32(source, 24),
            WirePrimitives.ReadUInt16(source, 28),
            WirePrimitives.ReadUInt16(source, 30),
            WirePrimitives.ReadUInt16(source, 32),
            WirePrimitives.ReadUInt16(source, 34),
            WirePrimitives.ReadUInt16(source, 36),
            WirePrimitives.ReadUInt16(source, 38),
            WirePrimitives.ReadUInt16(source, 40),
            (SnapshotFrameFlags)((chunkCountWord >> 8) & 0b11),
            (byte)((chunkCountWord >> 10) & 0b111));
        return true;
    }

    /// <summary>
    /// Encodes 1–3 input commands.
    /// </summary>
    public static bool TryWriteInputBatch(Span<byte> destination, ReadOnlySpan<InputCommand> commands, out int bytesWritten)
    {
        // bytesWritten stays 0 on every failure path, so callers can rely on it only when the
        // result is true.
        bytesWritten = 0;
        // An empty batch or one longer than ProtocolConstants.InputRedundancy is refused. The
        // count must also fit the one-byte prefix.
        if (commands.Length < 1 || commands.Length > ProtocolConstants.InputRedundancy)
            return false;

        // A one-byte count plus a fixed size per command. For example, two commands need 1 + 2 ×
        // InputCommand.WireSize bytes.
        var written = 1 + commands.Length * InputCommand.WireSize;
        if (destination.Length < written)
            return false;

        // The count prefix lets the reader know how many entries to expect and how long the
        // datagram must be.
        destination[0] = (byte)commands.Length;
        var offset = 1;
        for (var i = 0; i < commands.Length; i++)
        {
            // Per-command layout: sequence 0, predicted tick 4, move X/Z at 12/14, yaw 16, pitch
            // 18, buttons 20, combat acknowledgement and its bits at 22/26, interaction
            // acknowledgement 30, two kind bytes at 34/35, target and focus values at 36/44,
            // snapshot acknowledgement at 52.
            var command = commands[i];
            WirePrimitives.WriteUInt32(destination, offset, command.Sequence);
            WirePrimitives.WriteUInt64(destination, offset + 4, command.PredictedServerTick);
            WirePrimitives.WriteInt16(destination, offset + 12, command.MoveX);
            WirePrimitives.WriteInt16(destination, offset + 14, command.MoveZ);
            WirePrimitives.WriteUInt16(destination, offset + 16, command.AimYaw);
            WirePrimitives.WriteInt16(destination, offset + 18, command.AimPitch);
            WirePrimitives.WriteUInt16(destination, offset + 20, command.ButtonBits);
            WirePrimitives.WriteUInt32(destination, offset + 22, command.CombatEventAcknowledgement);
            WirePrimitives.WriteUInt32(destination, offset + 26, command.CombatEventAcknowledgementBits);
            WirePrimitives.WriteUInt32(destination, offset + 30, command.InteractionResultAcknowledgement);
            // Both entity-kind bytes sit together ahead of the two 64-bit values, so each
            // CombatEntityId is split across the layout.
            destination[offset + 34] = (byte)command.ReplicationTarget.Kind;
            destination[offset + 35] = (byte)command.ReplicationFocus.Kind;
            WirePrimitives.WriteUInt64(destination, offset + 36, command.ReplicationTarget.Value);
            WirePrimitives.WriteUInt64(destination, offset + 44, command.ReplicationFocus.Value);
            WirePrimitives.WriteUInt32(destination, offset + 52, command.SnapshotFrameAcknowledgement);
            // Each command advances the offset by 56, so with two commands the second starts at
            // offset 57.
            offset += 56;
        }

        bytesWritten = written;
        return true;
    }

    /// <summary>
    /// All length and capacity checks happen before the loop, so on failure destination is left
    /// untouched and commandsWritten is 0.
    /// </summary>
    public static bool TryReadInputBatch(ReadOnlySpan<byte> source, Span<InputCommand> destination, out int commandsWritten)
    {
        commandsWritten = 0;
        if (source.Length < 1)
            return false;

        // The count comes from the first byte and must lie in 1..InputRedundancy, the same range
        // the writer allows.
        var commandCount = source[0];
        if (commandCount < 1 || commandCount > ProtocolConstants.InputRedundancy)
            return false;
        // The caller's span must hold every decoded command. Shorter spans are refused rather than
        // truncated.
        if (destination.Length < commandCount)
            return false;
        // The exact length must equal the count prefix times the entry size plus one, so trailing
        // or missing bytes are rejected.
        if (source.Length != 1 + commandCount * InputCommand.WireSize)
            return false;

        var offset = 1;
        for (var i = 0; i < commandCount; i++)
        {
            // Entity kinds are cast straight from their bytes without a range check. Any later
            // validation of target or focus kind is up to the caller.
            destination[i] = new InputCommand(
                sequence: WirePrimitives.ReadUInt32(source, offset),
                predictedServerTick: WirePrimitives.ReadUInt64(source, offset + 4),
                moveX: WirePrimitives.ReadInt16(source, offset + 12),
                moveZ: WirePrimitives.ReadInt16(source, offset + 14),
                aimYaw: WirePrimitives.ReadUInt16(source, offset + 16),
                aimPitch: WirePrimitives.ReadInt16(source, offset + 18),
                buttonBits: WirePrimitives.ReadUInt16(source, offset + 20),
                combatEventAcknowledgement: WirePrimitives.ReadUInt32(source, offset + 22),
                combatEventAcknowledgementBits: WirePrimitives.ReadUInt32(source, offset + 26),
                interactionResultAcknowledgement: WirePrimitives.ReadUInt32(source, offset + 30),
                replicationTarget: new CombatEntityId((CombatEntityKind)source[offset + 34],
                    WirePrimitives.ReadUInt64(source, offset + 36)),
                replicationFocus: new CombatEntityId((CombatEntityKind)source[offset + 35],
                    WirePrimitives.ReadUInt64(source, offset + 44)),
                snapshotFrameAcknowledgement: WirePrimitives.ReadUInt32(source, offset + 52));
            offset += 56;
        }

        // Reports how many leading entries of destination now hold commands.
        commandsWritten = commandCount;
        return true;
    }

    /// <summary>Encodes one replicated-entity removal.</summary>
    public static bool TryWriteReplicatedEntityRemove(
        Span<byte> destination,
        in ReplicatedEntityRemove removal)
    {
        // Removal is 12 bytes: kind byte 0, zero padding 1–3, entity id 4–11. The kind must lie in
        // the byte range Player..AreaEffect, and entity id 0 is refused.
        if (destination.Length < ReplicatedEntityRemove.WireSize || removal.EntityId == 0 ||
            (byte)removal.Kind is < (byte)ReplicatedEntityKind.Player or > (byte)ReplicatedEntityKind.AreaEffect)
            return false;

        destination[0] = (byte)removal.Kind;
        // Zeroed because the reader rejects non-zero padding.
        destination[1] = 0;
        destination[2] = 0;
        destination[3] = 0;
        WirePrimitives.WriteUInt64(destination, 4, removal.EntityId);
        return true;
    }

    /// <summary>Decodes one replicated-entity removal.</summary>
    public static bool TryReadReplicatedEntityRemove(
        ReadOnlySpan<byte> source,
        out ReplicatedEntityRemove removal)
    {
        removal = default;
        // Checks the length, padding and kind range together before reading the id. Any byte value
        // between Player and AreaEffect inclusive passes.
        if (source.Length != ReplicatedEntityRemove.WireSize || source[1] != 0 ||
            source[2] != 0 || source[3] != 0 ||
            source[0] is < (byte)ReplicatedEntityKind.Player or > (byte)ReplicatedEntityKind.AreaEffect)
            return false;
        var entityId = WirePrimitives.ReadUInt64(source, 4);
        // Matches the writer's rule that entity id 0 is never sent.
        if (entityId == 0)
            return false;

        removal = new ReplicatedEntityRemove((ReplicatedEntityKind)source[0], entityId);
        return true;
    }

    /// <summary>
    /// A count byte followed by 28-byte entries: command id 0, predicted tick 4, ability id 12,
    /// target kind 14, zero byte 15, target X/Y/Z at 16/20/24. The batch size is limited by
    /// ProtocolConstants.AbilityCommandRedundancy.
    /// </summary>
    public static bool TryWriteAbilityCommandBatch(
        Span<byte> destination,
        ReadOnlySpan<AbilityCommand> commands,
        out int bytesWritten)
    {
        bytesWritten = 0;
        if (commands.Length < 1 || commands.Length > ProtocolConstants.AbilityCommandRedundancy)
            return false;
        var written = 1 + commands.Length * AbilityCommand.WireSize;
        if (destination.Length < written)
            return false;

        destination[0] = (byte)commands.Length;
        var offset = 1;
        for (var index = 0; index < commands.Length; index++)
        {
            var command = commands[index];
            WirePrimitives.WriteUInt32(destination, offset, command.CommandId);
            WirePrimitives.WriteUInt64(destination, offset + 4, command.PredictedServerTick);
            // The ability id is narrowed to 16 bits on the wire and cast back from 16 bits on
            // read.
            WirePrimitives.WriteUInt16(destination, offset + 12, (ushort)command.AbilityId);
            destination[offset + 14] = (byte)command.TargetKind;
            // Keeps the byte after the target kind deterministic so entries stay 4-byte aligned
            // for the coordinates that follow.
            destination[offset + 15] = 0;
            WirePrimitives.WriteInt32(destination, offset + 16, command.TargetXMillimetres);
            WirePrimitives.WriteInt32(destination, offset + 20, command.TargetYMillimetres);
            WirePrimitives.WriteInt32(destination, offset + 24, command.TargetZMillimetres);
            offset += 28;
        }

        bytesWritten = written;
        return true;
    }

    public static bool TryReadAbilityCommandBatch(
        ReadOnlySpan<byte> source,
        Span<AbilityCommand> destination,
        out int commandsWritten)
    {
        commandsWritten = 0;
        if (source.Length < 1)
            return false;
        // The same range, capacity and exact-length checks as the input batch reader, combined
        // into one condition.
        var count = source[0];
        if (count < 1 || count > ProtocolConstants.AbilityCommandRedundancy ||
            destination.Length < count || source.Length != 1 + count * AbilityCommand.WireSize)
            return false;

        var offset = 1;
        for (var index = 0; index < count; index++)
        {
            // Ability id and target kind are cast without range checks; entries are only
            // structurally validated here.
            destination[index] = new AbilityCommand(
                WirePrimitives.ReadUInt32(source, offset),
                WirePrimitives.ReadUInt64(source, offset + 4),
                (AbilityId)WirePrimitives.ReadUInt16(source, offset + 12),
                (AbilityCommandTargetKind)source[offset + 14],
                WirePrimitives.ReadInt32(source, offset + 16),
                WirePrimitives.ReadInt32(source, offset + 20),
                WirePrimitives.ReadInt32(source, offset + 24));
            offset += 28;
        }

        commandsWritten = count;
        return true;
    }

    /// <summary>
    /// Refuses snapshots whose movement flags are not canonical, whose movement-base handle is not
    /// valid for CombatLabArena, or whose ability phase and spatial mode cannot be packed together.
    /// </summary>
    public static bool TryWritePlayerSnapshot(Span<byte> destination, in PlayerSnapshot snapshot)
    {
        // TryPack also produces the presentation byte written at 66. Because it sits inside the
        // guard, nothing is written if packing fails.
        if (destination.Length < PlayerSnapshot.WireSize ||
            !MovementBaseState.IsCanonical(snapshot.MovementFlags) ||
            !CombatLabArena.IsValidMovementBaseHandle(
                MovementBaseState.GetHandle(snapshot.MovementFlags)) ||
            !AbilityPresentationWire.TryPack(
                snapshot.AbilityPhase,
                snapshot.AbilitySpatialMode,
                out var abilityPresentationWord))
            return false;

        // The fixed layout ends with the dash direction at 106–109, for 110 bytes. Offsets are not
        // aligned to field size, for example the 32-bit values at 90, 98, 102 and 106.
        WirePrimitives.WriteUInt64(destination, 0, snapshot.ServerTick);
        WirePrimitives.WriteUInt64(destination, 8, snapshot.ConnectionId);
        WirePrimitives.WriteUInt32(destination, 16, snapshot.LastProcessedInput);
        WirePrimitives.WriteInt32(destination, 20, snapshot.PositionXMillimetres);
        WirePrimitives.WriteInt32(destination, 24, snapshot.PositionYMillimetres);
        WirePrimitives.WriteInt32(destination, 28, snapshot.PositionZMillimetres);
        WirePrimitives.WriteInt16(destination, 32, snapshot.VelocityXMillimetresPerTick);
        WirePrimitives.WriteInt16(destination, 34, snapshot.VelocityYMillimetresPerTick);
        WirePrimitives.WriteInt16(destination, 36, snapshot.VelocityZMillimetresPerTick);
        WirePrimitives.WriteUInt16(destination, 38, snapshot.FacingYaw);
        WirePrimitives.WriteInt16(destination, 40, snapshot.AimPitch);
        // Movement flags travel as a 16-bit value. The same bits carry the movement-base handle
        // extracted by MovementBaseState.GetHandle.
        WirePrimitives.WriteUInt16(destination, 42, (ushort)snapshot.MovementFlags);
        WirePrimitives.WriteUInt16(destination, 44, snapshot.Health);
        WirePrimitives.WriteUInt16(destination, 46, snapshot.DashCooldownTicks);
        WirePrimitives.WriteUInt16(destination, 48, snapshot.DashTicksRemaining);
        WirePrimitives.WriteUInt16(destination, 50, snapshot.InvulnerabilityTicksRemaining);
        WirePrimitives.WriteUInt32(destination, 52, snapshot.AbilityActivationId);
        WirePrimitives.WriteUInt64(destination, 56, snapshot.AbilityStartTick);
        WirePrimitives.WriteUInt16(destination, 64, snapshot.AbilityYaw);
        // One byte carries both ability phase and spatial mode, as packed by
        // AbilityPresentationWire.
        destination[66] = abilityPresentationWord;
        destination[67] = (byte)snapshot.AbilityResult;
        WirePrimitives.WriteInt32(destination, 68, snapshot.AbilityOriginXMillimetres);
        WirePrimitives.WriteInt32(destination, 72, snapshot.AbilityOriginYMillimetres);
        WirePrimitives.WriteInt32(destination, 76, snapshot.AbilityOriginZMillimetres);
        WirePrimitives.WriteUInt32(destination, 80, snapshot.PortalTraversalSerial);
        WirePrimitives.WriteUInt16(destination, 84, snapshot.PortalCooldownTicks);
        WirePrimitives.WriteInt16(destination, 86, snapshot.LastPortalYawDelta);
        WirePrimitives.WriteUInt16(destination, 88, (ushort)snapshot.AbilityId);
        WirePrimitives.WriteUInt32(destination, 90, snapshot.LastProcessedAbilityCommandId);
        WirePrimitives.WriteUInt16(destination, 94, snapshot.MoveSpeedMultiplierPermille);
        WirePrimitives.WriteUInt16(destination, 96, snapshot.SlowTicksRemaining);
        WirePrimitives.WriteUInt32(destination, 98, snapshot.LastProcessedInteractionRequestId);
        WirePrimitives.WriteInt32(destination, 102, snapshot.DashDirectionXMillionths);
        WirePrimitives.WriteInt32(destination, 106, snapshot.DashDirectionZMillionths);
        return true;
    }

    /// <summary>
    /// The presentation byte is checked first. The movement-flag checks run only after the whole
    /// struct is built.
    /// </summary>
    public static bool TryReadPlayerSnapshot(ReadOnlySpan<byte> source, out PlayerSnapshot snapshot)
    {
        snapshot = default;
        if (source.Length != PlayerSnapshot.WireSize)
            return false;

        // Fails before anything else if byte 66 is not a valid packed pair, leaving snapshot at
        // default.
        if (!AbilityPresentationWire.TryUnpack(
                source[66],
                out var abilityPhase,
                out var abilitySpatialMode))
            return false;

        // Arguments follow PlayerSnapshot's constructor, not wire order. The phase unpacked from
        // byte 66 goes in early, while the spatial mode from the same byte goes in near the end.
        snapshot = new PlayerSnapshot(
            WirePrimitives.ReadUInt64(source, 0),
            WirePrimitives.ReadUInt64(source, 8),
            WirePrimitives.ReadUInt32(source, 16),
            WirePrimitives.ReadInt32(source, 20),
            WirePrimitives.ReadInt32(source, 24),
            WirePrimitives.ReadInt32(source, 28),
            WirePrimitives.ReadInt16(source, 32),
            WirePrimitives.ReadInt16(source, 34),
            WirePrimitives.ReadInt16(source, 36),
            WirePrimitives.ReadUInt16(source, 38),
            WirePrimitives.ReadInt16(source, 40),
            (MovementStateFlags)WirePrimitives.ReadUInt16(source, 42),
            WirePrimitives.ReadUInt16(source, 44),
            WirePrimitives.ReadUInt16(source, 46),
            WirePrimitives.ReadUInt16(source, 48),
            WirePrimitives.ReadUInt16(source, 50),
            WirePrimitives.ReadUInt32(source, 52),
            WirePrimitives.ReadUInt64(source, 56),
            WirePrimitives.ReadUInt16(source, 64),
            abilityPhase,
            (AbilityResult)source[67],
            WirePrimitives.ReadInt32(source, 68),
            WirePrimitives.ReadInt32(source, 72),
            WirePrimitives.ReadInt32(source, 76),
            WirePrimitives.ReadUInt32(source, 80),
            WirePrimitives.ReadUInt16(source, 84),
            WirePrimitives.ReadInt16(source, 86),
            (AbilityId)WirePrimitives.ReadUInt16(source, 88),
            WirePrimitives.ReadUInt32(source, 90),
            WirePrimitives.ReadUInt16(source, 94),
            WirePrimitives.ReadUInt16(source, 96),
            WirePrimitives.ReadUInt32(source, 98),
            abilitySpatialMode,
            WirePrimitives.ReadInt32(source, 102),
            WirePrimitives.ReadInt32(source, 106));
        // When these checks fail, snapshot has already been assigned the decoded values but the
        // method returns false, so callers must ignore snapshot whenever the result is false.
        return MovementBaseState.IsCanonical(snapshot.MovementFlags) &&
            CombatLabArena.IsValidMovementBaseHandle(
                MovementBaseState.GetHandle(snapshot.MovementFlags));
    }

    /// <summary>
    /// NPC snapshot is 48 bytes with no validation: tick, entity id, position, velocity, yaw,
    /// health pair, speed multiplier, archetype and interaction-kind bytes, flags at 44, and two
    /// zero bytes at 46.
    /// </summary>
    public static bool TryWriteNpcSnapshot(Span<byte> destination, in NpcSnapshot snapshot)
    {
        if (destination.Length < NpcSnapshot.WireSize)
            return false;

        WirePrimitives.WriteUInt64(destination, 0, snapshot.ServerTick);
        WirePrimitives.WriteUInt64(destination, 8, snapshot.EntityId);
        WirePrimitives.WriteInt32(destination, 16, snapshot.PositionXMillimetres);
        WirePrimitives.WriteInt32(destination, 20, snapshot.PositionYMillimetres);
        WirePrimitives.WriteInt32(destination, 24, snapshot.PositionZMillimetres);
        WirePrimitives.WriteInt16(destination, 28, snapshot.VelocityXMillimetresPerTick);
        WirePrimitives.WriteInt16(destination, 30, snapshot.VelocityYMillimetresPerTick);
        WirePrimitives.WriteInt16(destination, 32, snapshot.VelocityZMillimetresPerTick);
        WirePrimitives.WriteUInt16(destination, 34, snapshot.FacingYaw);
        WirePrimitives.WriteUInt16(destination, 36, snapshot.Health);
        WirePrimitives.WriteUInt16(destination, 38, snapshot.MaximumHealth);
        WirePrimitives.WriteUInt16(destination, 40, snapshot.MoveSpeedMultiplierPermille);
        // Archetype and interaction kind take one byte each and are written unchecked.
        destination[42] = (byte)snapshot.Archetype;
        destination[43] = (byte)snapshot.InteractionKind;
        WirePrimitives.WriteUInt16(destination, 44, (ushort)snapshot.Flags);
        // The trailing two bytes are always written as zero.
        WirePrimitives.WriteUInt16(destination, 46, 0);
        return true;
    }

    /// <summary>
    /// Any 48 bytes decode. Enum bytes are cast as they are, and the last two bytes are not read.
    /// </summary>
    public static bool TryReadNpcSnapshot(ReadOnlySpan<byte> source, out NpcSnapshot snapshot)
    {
        snapshot = default;
        if (source.Length != NpcSnapshot.WireSize)
            return false;

        snapshot = new NpcSnapshot(
            WirePrimitives.ReadUInt64(source, 0),
            WirePrimitives.ReadUInt64(source, 8),
            WirePrimitives.ReadInt32(source, 16),
            WirePrimitives.ReadInt32(source, 20),
            WirePrimitives.ReadInt32(source, 24),
            WirePrimitives.ReadInt16(source, 28),
            WirePrimitives.ReadInt16(source, 30),
            WirePrimitives.ReadInt16(source, 32),
            WirePrimitives.ReadUInt16(source, 34),
            WirePrimitives.ReadUInt16(source, 36),
            WirePrimitives.ReadUInt16(source, 38),
            WirePrimitives.ReadUInt16(source, 40),
            (NpcArchetype)source[42],
            (NpcInteractionKind)source[43],
            (NpcFlags)WirePrimitives.ReadUInt16(source, 44));
        return true;
    }

    /// <summary>
    /// A count byte followed by 16-byte entries: request id 0, NPC entity id 4–11, interaction kind
    /// 12, zero padding 13–15. The count is limited to 1..InteractionRequestRedundancy.
    /// </summary>
    public static bool TryWriteInteractionRequestBatch(
        Span<byte> destination,
        ReadOnlySpan<InteractionRequest> requests,
        out int bytesWritten)
    {
        bytesWritten = 0;
        if (requests.Length < 1 || requests.Length > ProtocolConstants.InteractionRequestRedundancy)
            return false;
        var written = 1 + requests.Length * InteractionRequest.WireSize;
        if (destination.Length < written)
            return false;

        destination[0] = (byte)requests.Length;
        var offset = 1;
        for (var index = 0; index < requests.Length; index++)
        {
            var request = requests[index];
            WirePrimitives.WriteUInt32(destination, offset, request.RequestId);
            WirePrimitives.WriteUInt64(destination, offset + 4, request.NpcEntityId);
            destination[offset + 12] = (byte)request.InteractionKind;
            // The padding is zeroed so each entry is fully determined by the request.
            destination[offset + 13] = 0;
            destination[offset + 14] = 0;
            destination[offset + 15] = 0;
            offset += 16;
        }

        bytesWritten = written;
        return true;
    }

    /// <summary>
    /// Validates the count, destination capacity and exact length before writing any entry, in the
    /// same way as the other batch readers.
    /// </summary>
    public static bool TryReadInteractionRequestBatch(
        ReadOnlySpan<byte> source,
        Span<InteractionRequest> destination,
        out int requestsWritten)
    {
        requestsWritten = 0;
        if (source.Length < 1)
            return false;

        var count = source[0];
        if (count < 1 ||
            count > ProtocolConstants.InteractionRequestRedundancy ||
            destination.Length < count ||
            source.Length != 1 + count * InteractionRequest.WireSize)
            return false;

        var offset = 1;
        for (var index = 0; index < count; index++)
        {
            // The interaction kind is cast from its byte without a range check.
            destination[index] = new InteractionRequest(
                WirePrimitives.ReadUInt32(source, offset),
                WirePrimitives.ReadUInt64(source, offset + 4),
                (NpcInteractionKind)source[offset + 12]);
            offset += 16;
        }

        requestsWritten = count;
        return true;
    }

    /// <summary>
    /// The result is 24 bytes: request id 0, NPC entity id 4, server tick 12, outcome byte 20,
    /// interaction-kind byte 21, zero padding 22–23. Only the buffer size is checked.
    /// </summary>
    public static bool TryWriteInteractionResult(
        Span<byte> destination,
        in InteractionResult result)
    {
        if (destination.Length < InteractionResult.WireSize)
            return false;

        WirePrimitives.WriteUInt32(destination, 0, result.RequestId);
        WirePrimitives.WriteUInt64(destination, 4, result.NpcEntityId);
        WirePrimitives.WriteUInt64(destination, 12, result.ServerTick);
        destination[20] = (byte)result.Outcome;
        destination[21] = (byte)result.InteractionKind;
        destination[22] = 0;
        destination[23] = 0;
        return true;
    }

    public static bool TryReadInteractionResult(
        ReadOnlySpan<byte> source,
        out InteractionResult result)
    {
        result = default;
        if (source.Length != InteractionResult.WireSize)
            return false;

        // Decodes in wire order. Outcome and kind bytes are cast without validation.
        result = new InteractionResult(
            WirePrimitives.ReadUInt32(source, 0),
            WirePrimitives.ReadUInt64(source, 4),
            WirePrimitives.ReadUInt64(source, 12),
            (InteractionOutcome)source[20],
            (NpcInteractionKind)source[21]);
        return true;
    }

    /// <summary>
    /// The event is 54 bytes: event id 0, tick 4, source and target kind bytes 12/13, outcome 14,
    /// zero byte 15, ability id 16, amount 18, source and target values at 20/28, activation id 36,
    /// target health 40, target position at 42/46/50.
    /// </summary>
    public static bool TryWriteCombatEvent(
        Span<byte> destination,
        in CombatEvent combatEvent)
    {
        if (destination.Length < CombatEvent.WireSize)
            return false;

        WirePrimitives.WriteUInt32(destination, 0, combatEvent.EventId);
        WirePrimitives.WriteUInt64(destination, 4, combatEvent.ServerTick);
        // Kind bytes are grouped at 12–13 while the matching 64-bit values sit at 20 and 28. The
        // reader pairs them back into CombatEntityId.
        destination[12] = (byte)combatEvent.Source.Kind;
        destination[13] = (byte)combatEvent.Target.Kind;
        destination[14] = (byte)combatEvent.Outcome;
        destination[15] = 0;
        WirePrimitives.WriteUInt16(destination, 16, (ushort)combatEvent.AbilityId);
        WirePrimitives.WriteUInt16(destination, 18, combatEvent.Amount);
        WirePrimitives.WriteUInt64(destination, 20, combatEvent.Source.Value);
        WirePrimitives.WriteUInt64(destination, 28, combatEvent.Target.Value);
        WirePrimitives.WriteUInt32(destination, 36, combatEvent.AbilityActivationId);
        WirePrimitives.WriteUInt16(destination, 40, combatEvent.TargetHealth);
        WirePrimitives.WriteInt32(destination, 42, combatEvent.TargetXMillimetres);
        WirePrimitives.WriteInt32(destination, 46, combatEvent.TargetYMillimetres);
        WirePrimitives.WriteInt32(destination, 50, combatEvent.TargetZMillimetres);
        return true;
    }

    public static bool TryReadCombatEvent(
        ReadOnlySpan<byte> source,
        out CombatEvent combatEvent)
    {
        combatEvent = default;
        if (source.Length != CombatEvent.WireSize)
            return false;

        // The constructor takes ability id and activation id before outcome and amount, so
        // arguments follow CombatEvent's signature rather than wire order.
        combatEvent = new CombatEvent(
            WirePrimitives.ReadUInt32(source, 0),
            WirePrimitives.ReadUInt64(source, 4),
            new CombatEntityId((CombatEntityKind)source[12], WirePrimitives.ReadUInt64(source, 20)),
            new CombatEntityId((CombatEntityKind)source[13], WirePrimitives.ReadUInt64(source, 28)),
            (AbilityId)WirePrimitives.ReadUInt16(source, 16),
            WirePrimitives.ReadUInt32(source, 36),
            (DamageOutcome)source[14],
            WirePrimitives.ReadUInt16(source, 18),
            WirePrimitives.ReadUInt16(source, 40),
            WirePrimitives.ReadInt32(source, 42),
            WirePrimitives.ReadInt32(source, 46),
            WirePrimitives.ReadInt32(source, 50));
        return true;
    }

    /// <summary>
    /// The snapshot is 60 bytes: tick 0, effect id 8, source entity 12, activation id 20, ability
    /// id 24, flags 26, centre X/Y/Z at 28/32/36, radius 40, start tick 44 and end tick 52. No
    /// field is validated.
    /// </summary>
    public static bool TryWriteAreaEffectSnapshot(Span<byte> destination, in AreaEffectSnapshot snapshot)
    {
        if (destination.Length < AreaEffectSnapshot.WireSize)
            return false;

        WirePrimitives.WriteUInt64(destination, 0, snapshot.ServerTick);
        WirePrimitives.WriteUInt32(destination, 8, snapshot.EffectId);
        WirePrimitives.WriteUInt64(destination, 12, snapshot.SourceEntityId);
        WirePrimitives.WriteUInt32(destination, 20, snapshot.AbilityActivationId);
        WirePrimitives.WriteUInt16(destination, 24, (ushort)snapshot.AbilityId);
        WirePrimitives.WriteUInt16(destination, 26, (ushort)snapshot.Flags);
        WirePrimitives.WriteInt32(destination, 28, snapshot.CentreXMillimetres);
        WirePrimitives.WriteInt32(destination, 32, snapshot.CentreYMillimetres);
        WirePrimitives.WriteInt32(destination, 36, snapshot.CentreZMillimetres);
        WirePrimitives.WriteInt32(destination, 40, snapshot.RadiusMillimetres);
        WirePrimitives.WriteUInt64(destination, 44, snapshot.StartTick);
        WirePrimitives.WriteUInt64(destination, 52, snapshot.EndTick);
        return true;
    }

    public static bool TryReadAreaEffectSnapshot(ReadOnlySpan<byte> source, out AreaEffectSnapshot snapshot)
    {
        snapshot = default;
        if (source.Length != AreaEffectSnapshot.WireSize)
            return false;

        // Decodes in wire order. Flags and ability id are cast from 16 bits, and no ordering
        // between start and end tick is checked.
        snapshot = new AreaEffectSnapshot(
            WirePrimitives.ReadUInt64(source, 0),
            WirePrimitives.ReadUInt32(source, 8),
            WirePrimitives.ReadUInt64(source, 12),
            WirePrimitives.ReadUInt32(source, 20),
            (AbilityId)WirePrimitives.ReadUInt16(source, 24),
            (AreaEffectFlags)WirePrimitives.ReadUInt16(source, 26),
            WirePrimitives.ReadInt32(source, 28),
            WirePrimitives.ReadInt32(source, 32),
            WirePrimitives.ReadInt32(source, 36),
            WirePrimitives.ReadInt32(source, 40),
            WirePrimitives.ReadUInt64(source, 44),
            WirePrimitives.ReadUInt64(source, 52));
        return true;
    }
}
