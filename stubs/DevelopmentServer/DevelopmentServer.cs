// Stand-in for the game's development server: UDP on 127.0.0.1, sessions by endpoint, a 60 Hz tick.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using MMO.Shared.Protocol;
using MMO.Shared.Simulation;

namespace MMO.Stubs;

/// <summary>
/// Answers the development protocol client from the shared codecs and simulation. One thread
/// receives datagrams and runs the ticks; the Received* members report what clients sent.
/// </summary>
public sealed class DevelopmentServer : IDisposable
{
    private const ushort TickRate = 60;

    private readonly object _gate = new();
    private readonly Socket _socket;
    private readonly Thread _thread;
    private readonly DevelopmentWorld _world = new();
    private readonly Dictionary<EndPoint, DevelopmentSession> _sessions = new();
    private readonly byte[] _receiveBuffer = new byte[ProtocolConstants.MaxDatagramSize];
    private readonly byte[] _sendBuffer = new byte[ProtocolConstants.MaxDatagramSize];
    private readonly DatagramWriter _writer;
    private volatile bool _running = true;
    private ulong _nextConnectionId = 1;
    private uint _nextSessionlessSequence = 1;
    private ulong _receivedInputs;
    private InputCommand _lastInput;
    private ulong _receivedAbilityCommands;
    private AbilityCommand _lastAbilityCommand;
    private ulong _receivedInteractionRequests;
    private InteractionRequest _lastInteractionRequest;
    private ulong _receivedPings;
    private ulong _receivedSessionCloses;
    private ClientDiagnosticsReport? _finalDiagnosticsReport;

    private DevelopmentServer(int port)
    {
        _writer = new DatagramWriter(_sendBuffer);
        _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        _socket.Bind(new IPEndPoint(IPAddress.Loopback, port));
        Port = ((IPEndPoint)_socket.LocalEndPoint!).Port;
        _thread = new Thread(Run) { IsBackground = true, Name = "DevelopmentServer" };
        _thread.Start();
    }

    /// <summary>Binds 127.0.0.1 on the port (0 picks a free one) and starts ticking.</summary>
    public static DevelopmentServer Start(int port) => new(port);

    public int Port { get; }
    public int SessionCount => Read(() => _sessions.Count);
    /// <summary>Inputs stepped, each once, and the latest of them.</summary>
    public ulong ReceivedInputs => Read(() => _receivedInputs);
    public InputCommand LastInput => Read(() => _lastInput);
    public ulong ReceivedAbilityCommands => Read(() => _receivedAbilityCommands);
    public AbilityCommand LastAbilityCommand => Read(() => _lastAbilityCommand);
    public ulong ReceivedInteractionRequests => Read(() => _receivedInteractionRequests);
    public InteractionRequest LastInteractionRequest => Read(() => _lastInteractionRequest);
    public ulong ReceivedPings => Read(() => _receivedPings);
    public ulong ReceivedSessionCloses => Read(() => _receivedSessionCloses);
    /// <summary>The decoded final report that arrived with a SessionClose, if any.</summary>
    public ClientDiagnosticsReport? FinalDiagnosticsReport => Read(() => _finalDiagnosticsReport);

    public void Dispose()
    {
        if (!_running) return;
        _running = false;
        _thread.Join();
        _socket.Dispose();
    }

    private T Read<T>(Func<T> read)
    {
        lock (_gate) return read();
    }

    private void Run()
    {
        long ticksPerTick = Stopwatch.Frequency / TickRate;
        long nextTick = Stopwatch.GetTimestamp() + ticksPerTick;
        while (_running)
        {
            // The one-millisecond wait bounds how late a tick can start.
            if (_socket.Poll(1000, SelectMode.SelectRead)) Receive();
            while (Stopwatch.GetTimestamp() >= nextTick)
            {
                lock (_gate) RunTick();
                nextTick += ticksPerTick;
            }
        }
    }

    private void Receive()
    {
        EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
        int length;
        try
        {
            length = _socket.ReceiveFrom(_receiveBuffer, ref remote);
        }
        catch (SocketException)
        {
            return;
        }
        lock (_gate) HandleDatagram(_receiveBuffer.AsSpan(0, length), remote);
    }

    private void HandleDatagram(ReadOnlySpan<byte> datagram, EndPoint remote)
    {
        if (!PacketCodec.TryReadHeader(datagram, out PacketHeader header)) return;
        _sessions.TryGetValue(remote, out DevelopmentSession? session);
        if (session is not null && !session.ReceiveWindow.TryAccept(header.Sequence)) return;

        ReadOnlySpan<byte> payload = datagram.Slice(ProtocolConstants.HeaderSize, header.PayloadLength);
        int offset = 0;
        for (int index = 0; index < header.MessageCount; index++)
        {
            if (!PacketCodec.TryReadMessageFrame(payload, ref offset, out MessageType type, out _,
                    out ReadOnlySpan<byte> message))
                return;
            if (type == MessageType.ClientHello)
            {
                session = HandleClientHello(message, remote, header.Sequence, session);
                continue;
            }
            // Nothing but a hello is answered for an endpoint without a session.
            if (session is null) continue;
            switch (type)
            {
                case MessageType.InputBatch:
                    HandleInputBatch(session, message);
                    break;
                case MessageType.AbilityCommandBatch:
                    HandleAbilityCommandBatch(session, message);
                    break;
                case MessageType.InteractionRequestBatch:
                    HandleInteractionRequestBatch(session, message);
                    break;
                case MessageType.Ping:
                    if (!MessageCodec.TryReadPing(message, out _)) break;
                    _receivedPings++;
                    _writer.Reset();
                    _writer.TryAddMessage(MessageType.Pong, MessageChannel.Control, message);
                    Send(session);
                    break;
                case MessageType.ClientDiagnosticsReport:
                    if (MessageCodec.TryReadClientDiagnosticsReport(message, out ClientDiagnosticsReport report)
                        && report.IsFinal)
                        _finalDiagnosticsReport = report;
                    break;
                case MessageType.SessionClose:
                    if (!MessageCodec.TryReadSessionClose(message, out _)) break;
                    _receivedSessionCloses++;
                    _sessions.Remove(remote);
                    session = null;
                    break;
            }
        }
    }

    private DevelopmentSession? HandleClientHello(ReadOnlySpan<byte> message, EndPoint remote, uint sequence,
        DevelopmentSession? session)
    {
        if (!MessageCodec.TryReadClientHello(message, out ClientHello hello)) return session;
        Span<byte> buffer = stackalloc byte[ServerHello.WireSize];
        if (hello.WorldContent != BenchmarkWorldManifest.ContentIdentity)
        {
            // Another world build is turned away at login; no session is made for it.
            AdmissionStatus status = new(hello.ClientNonce, _world.Tick, 0, 0, 0, 0, AdmissionKind.Login,
                AdmissionState.RejectedIncompatibleWorld);
            MessageCodec.TryWriteAdmissionStatus(buffer, in status);
            _writer.Reset();
            _writer.TryAddMessage(MessageType.AdmissionStatus, MessageChannel.Control, buffer[..AdmissionStatus.WireSize]);
            _writer.TryComplete(PacketFlags.None, 0, _nextSessionlessSequence++, 0, 0, _world.Tick, out int length);
            SendTo(length, remote);
            return session;
        }

        // A repeated hello from the same endpoint is answered with the session it already has.
        if (session is null)
        {
            session = new DevelopmentSession(_nextConnectionId++, remote, _world.Spawn);
            session.ReceiveWindow.TryAccept(sequence);
            _sessions.Add(remote, session);
        }
        ushort participantOrdinal = hello.ExpectedScenario.IsSpecified ? (ushort)session.ConnectionId : (ushort)0;
        ServerHello serverHello = new(session.ConnectionId, _world.Tick, TickRate,
            (ushort)ProtocolConstants.MaxDatagramSize, hello.ExpectedScenario, participantOrdinal);
        MessageCodec.TryWriteServerHello(buffer, in serverHello);
        _writer.Reset();
        _writer.TryAddMessage(MessageType.ServerHello, MessageChannel.Control, buffer);
        Send(session);
        return session;
    }

    private void HandleInputBatch(DevelopmentSession session, ReadOnlySpan<byte> message)
    {
        Span<InputCommand> commands = stackalloc InputCommand[ProtocolConstants.InputRedundancy];
        if (!MessageCodec.TryReadInputBatch(message, commands, out int count)) return;
        // The batch carries the newest inputs oldest first; each one is stepped the first time it
        // arrives.
        foreach (InputCommand command in commands[..count])
        {
            session.Acknowledge(in command);
            if (!SequenceMath.IsNewer(command.Sequence, session.LastProcessedInput)) continue;
            _world.StepInput(session, in command);
            _receivedInputs++;
            _lastInput = command;
        }
    }

    private void HandleAbilityCommandBatch(DevelopmentSession session, ReadOnlySpan<byte> message)
    {
        Span<AbilityCommand> commands = stackalloc AbilityCommand[ProtocolConstants.AbilityCommandRedundancy];
        if (!MessageCodec.TryReadAbilityCommandBatch(message, commands, out int count)) return;
        foreach (AbilityCommand command in commands[..count])
        {
            if (!SequenceMath.IsNewer(command.CommandId, session.LastProcessedAbilityCommand)) continue;
            _world.HandleAbilityCommand(session, in command);
            _receivedAbilityCommands++;
            _lastAbilityCommand = command;
        }
    }

    private void HandleInteractionRequestBatch(DevelopmentSession session, ReadOnlySpan<byte> message)
    {
        Span<InteractionRequest> requests = stackalloc InteractionRequest[ProtocolConstants.InteractionRequestRedundancy];
        if (!MessageCodec.TryReadInteractionRequestBatch(message, requests, out int count)) return;
        foreach (InteractionRequest request in requests[..count])
        {
            if (!SequenceMath.IsNewer(request.RequestId, session.LastProcessedInteractionRequest)) continue;
            _world.HandleInteractionRequest(session, in request);
            _receivedInteractionRequests++;
            _lastInteractionRequest = request;
        }
    }

    /// <summary>
    /// Advances the world, sends every session the frame, then resends what each session has not
    /// yet acknowledged.
    /// </summary>
    private void RunTick()
    {
        _world.Advance(_sessions.Values);
        List<(MessageType Type, byte[] Payload)> entries = _world.WriteSnapshotEntries(
            _sessions.Values, out ushort playerCount, out ushort npcCount, out ushort areaEffectCount);

        // A chunk is one datagram: its header and at most fifteen entries within the payload cap.
        List<(int Start, int Count)> chunks = new();
        int chunkStart = 0, chunkBytes = ProtocolConstants.MessageFrameHeaderSize + SnapshotChunkHeader.WireSize;
        for (int index = 0; index < entries.Count; index++)
        {
            int size = ProtocolConstants.MessageFrameHeaderSize + entries[index].Payload.Length;
            if (index - chunkStart == ProtocolConstants.MaxMessagesPerPacket - 1
                || chunkBytes + size > ProtocolConstants.MaxPayloadSize)
            {
                chunks.Add((chunkStart, index - chunkStart));
                chunkStart = index;
                chunkBytes = ProtocolConstants.MessageFrameHeaderSize + SnapshotChunkHeader.WireSize;
            }
            chunkBytes += size;
        }
        chunks.Add((chunkStart, entries.Count - chunkStart));

        Span<byte> headerBuffer = stackalloc byte[SnapshotChunkHeader.WireSize];
        Span<byte> messageBuffer = stackalloc byte[CombatEvent.WireSize];
        foreach (DevelopmentSession session in _sessions.Values)
        {
            for (int chunk = 0; chunk < chunks.Count; chunk++)
            {
                (int start, int count) = chunks[chunk];
                // Frame ids follow the tick, which starts at one, so no frame is ever id zero.
                SnapshotChunkHeader header = new((uint)_world.Tick, _world.Tick, (ushort)chunk, (ushort)chunks.Count,
                    playerCount, npcCount, areaEffectCount, (ushort)count);
                MessageCodec.TryWriteSnapshotChunkHeader(headerBuffer, in header);
                _writer.Reset();
                _writer.TryAddMessage(MessageType.SnapshotChunkHeader, MessageChannel.Snapshot, headerBuffer);
                for (int index = start; index < start + count; index++)
                    _writer.TryAddMessage(entries[index].Type, MessageChannel.Snapshot, entries[index].Payload);
                Send(session);
            }

            int messages = 0;
            _writer.Reset();
            foreach (CombatEvent combatEvent in session.PendingCombatEvents)
            {
                MessageCodec.TryWriteCombatEvent(messageBuffer, in combatEvent);
                AddReliable(session, ref messages, MessageType.CombatEvent, MessageChannel.Snapshot, messageBuffer);
            }
            foreach (InteractionResult result in session.PendingInteractionResults)
            {
                MessageCodec.TryWriteInteractionResult(messageBuffer, in result);
                AddReliable(session, ref messages, MessageType.InteractionResult, MessageChannel.Control,
                    messageBuffer[..InteractionResult.WireSize]);
            }
            if (messages > 0) Send(session);
        }
    }

    private void AddReliable(DevelopmentSession session, ref int messages, MessageType type, MessageChannel channel,
        ReadOnlySpan<byte> payload)
    {
        if (messages == ProtocolConstants.MaxMessagesPerPacket)
        {
            Send(session);
            _writer.Reset();
            messages = 0;
        }
        _writer.TryAddMessage(type, channel, payload);
        messages++;
    }

    private void Send(DevelopmentSession session)
    {
        _writer.TryComplete(PacketFlags.None, session.ConnectionId, session.NextSequence,
            session.ReceiveWindow.Latest, session.ReceiveWindow.HistoryBits, _world.Tick, out int length);
        session.NextSequence = SequenceMath.NextNonZero(session.NextSequence);
        SendTo(length, session.EndPoint);
    }

    private void SendTo(int length, EndPoint remote)
    {
        try
        {
            _socket.SendTo(_sendBuffer, 0, length, SocketFlags.None, remote);
        }
        catch (SocketException)
        {
            // A client that went away without closing is not the server's failure.
        }
    }
}
