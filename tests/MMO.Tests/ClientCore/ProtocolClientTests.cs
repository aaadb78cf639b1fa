/*
 * Integration tests for DevelopmentProtocolClient over loopback UDP. Some run against a
 * DevelopmentServer started on port 0, which takes an OS-chosen port. Others run against a raw
 * socket that answers the client's hello and then sends hand-built datagrams with chosen sequence
 * numbers. Run mimics the game loop: poll, optionally tick with a movement intent, and sleep,
 * until a condition holds or a frame bound runs out. Clients and servers are disposed through
 * using declarations, except in the dispose test, which disposes the client itself and then
 * inspects the server.
 */
using System.Net;
using System.Net.Sockets;
using MMO.ClientCore;
using MMO.Shared.Protocol;
using MMO.Shared.Simulation;
using MMO.Stubs;
using Xunit;

namespace MMO.Tests;

public class ProtocolClientTests
{
    /// <summary>
    /// Station 0's spawn facing is sent as the yaw on every tick.
    /// </summary>
    private static readonly ushort SpawnYaw = BenchmarkWorldManifest.GetStation(0).SpawnFacingYaw;

    [Fact]
    public void HandshakeConnectsAndSetsTheConnectionId()
    {
        using DevelopmentServer server = DevelopmentServer.Start(0);
        using var client = new DevelopmentProtocolClient(new DevelopmentProtocolClientOptions(IPAddress.Loopback, server.Port));
        Assert.True(Run(client, () => client.IsConnected));
        // On a fresh server the first session gets connection id 1.
        Assert.Equal(1UL, client.ConnectionId);
        Assert.Equal(1, server.SessionCount);
    }

    [Fact]
    public void ServerHelloForAnotherScenarioIsCountedAndLeavesTheClientUnconnected()
    {
        using Socket server = BindRawServer();
        var options = new DevelopmentProtocolClientOptions(IPAddress.Loopback, ((IPEndPoint)server.LocalEndPoint!).Port)
        {
            // The expected scenario differs from the one the raw server sends only in its first
            // field (1 against 2).
            ExpectedScenario = new BenchmarkScenarioIdentity(1, 1, 1, 42),
        };
        using var client = new DevelopmentProtocolClient(options);
        EndPoint endPoint = ReceiveHello(server, client);
        SendRaw(server, endPoint, 1, MessageType.ServerHello,
            ServerHelloPayload(new BenchmarkScenarioIdentity(2, 1, 1, 42)));
        // The test waits on the rejection counter, because a rejected hello never sets
        // IsConnected.
        Assert.True(Run(client, () => client.RejectedScenarioHellos > 0));
        Assert.Equal(1UL, client.RejectedScenarioHellos);
        Assert.False(client.IsConnected);
    }

    [Fact]
    public void IncompatibleWorldIsRejectedAndRecordedAsTheLatestAdmissionStatus()
    {
        using DevelopmentServer server = DevelopmentServer.Start(0);
        var options = new DevelopmentProtocolClientOptions(IPAddress.Loopback, server.Port)
        {
            WorldContentHash = BenchmarkWorldManifest.ContentHash + 1,
        };
        using var client = new DevelopmentProtocolClient(options);
        Assert.True(Run(client, () => client.ReceivedAdmissionStatuses > 0));
        Assert.Equal(AdmissionKind.Login, client.LatestAdmissionStatus.Kind);
        Assert.Equal(AdmissionState.RejectedIncompatibleWorld, client.LatestAdmissionStatus.State);
        Assert.False(client.IsConnected);
    }

    [Fact]
    public void InputsAreAcknowledgedAndWalkingOnFlatGroundIsNotCorrected()
    {
        using DevelopmentServer server = DevelopmentServer.Start(0);
        using var client = new DevelopmentProtocolClient(new DevelopmentProtocolClientOptions(IPAddress.Loopback, server.Port));
        Assert.True(Run(client, () => client.ReceivedSnapshots > 0));
        int startZ = client.LatestSnapshot.PositionZMillimetres;
        // The client ticks at full forward input until the server reports at least 60 processed
        // inputs. The position has to change, and prediction has to match the server without a
        // single correction.
        Assert.True(Run(client, () => client.LatestSnapshot.LastProcessedInput >= 60, moveZ: MovementIntent.MaximumAxis));
        Assert.True(server.ReceivedInputs >= 60);
        Assert.NotEqual(startZ, client.LatestSnapshot.PositionZMillimetres);
        Assert.Equal(0UL, client.PredictionCorrections);
    }

    [Fact]
    public void ResentCombatEventsAreQueuedOnce()
    {
        using DevelopmentServer server = DevelopmentServer.Start(0);
        using var client = new DevelopmentProtocolClient(new DevelopmentProtocolClientOptions(IPAddress.Loopback, server.Port));
        Assert.True(Run(client, () => client.ReceivedSnapshots > 0));
        client.QueueAbilityCommand(AbilityId.AxeSwipe, AbilityCommandTargetKind.None);
        Assert.True(Run(client, () => server.ReceivedAbilityCommands > 0));
        // While the client only polls, no input acknowledges the events, so the server resends them
        // every tick; the ticking frames after that acknowledge them.
        Assert.True(Run(client, () => client.ReceivedCombatEvents >= 2, maximumFrames: 120, tick: false));
        // Ten more frames of polling without ticking let further resends arrive. The 30 ticking
        // frames after that acknowledge them.
        Run(client, () => false, maximumFrames: 10, tick: false);
        Run(client, () => false, maximumFrames: 30);

        List<uint> eventIds = new();
        while (client.TryDequeueCombatEvent(out ObservedCombatEvent combatEvent))
            eventIds.Add(combatEvent.CombatEvent.EventId);
        // The dequeued ids must be distinct, must match the received counter and must number
        // exactly two, so every resend was dropped.
        Assert.Equal(eventIds.Distinct().Count(), eventIds.Count);
        Assert.Equal(client.ReceivedCombatEvents, (ulong)eventIds.Count);
        Assert.Equal(2, eventIds.Count);
    }

    [Fact]
    public void InteractionResultOlderThanTheLastIsIgnored()
    {
        using Socket server = BindRawServer();
        using var client = new DevelopmentProtocolClient(
            new DevelopmentProtocolClientOptions(IPAddress.Loopback, ((IPEndPoint)server.LocalEndPoint!).Port));
        EndPoint endPoint = ReceiveHello(server, client);
        // The hello carries the default scenario, which these options accept.
        SendRaw(server, endPoint, 1, MessageType.ServerHello, ServerHelloPayload(default));
        Assert.True(Run(client, () => client.IsConnected));

        // Sequence 2 carries request id 2 and sequence 3 carries request id 1. The later
        // datagram's older result is dropped, and the hello makes the third validated datagram.
        SendRaw(server, endPoint, 2, MessageType.InteractionResult, InteractionResultPayload(2));
        SendRaw(server, endPoint, 3, MessageType.InteractionResult, InteractionResultPayload(1));
        Assert.True(Run(client, () => client.ValidatedServerDatagrams >= 3));
        Assert.True(client.TryTakeInteractionResult(out InteractionResult result));
        Assert.Equal(2u, result.RequestId);
        Assert.False(client.TryTakeInteractionResult(out _));
        Assert.Equal(1UL, client.ReceivedInteractionResults);
    }

    [Fact]
    public void DisposeAfterACombatEventSendsSessionCloseWithTheFinalReport()
    {
        using DevelopmentServer server = DevelopmentServer.Start(0);
        // No using here: the test disposes the client itself, then checks what the server
        // received.
        var client = new DevelopmentProtocolClient(new DevelopmentProtocolClientOptions(IPAddress.Loopback, server.Port));
        Assert.True(Run(client, () => client.ReceivedSnapshots > 0));
        client.QueueAbilityCommand(AbilityId.AxeSwipe, AbilityCommandTargetKind.None);
        Assert.True(Run(client, () => client.ReceivedDamageDealtEvents > 0));
        client.Dispose();

        // The server has up to 2 seconds to record the session close. Its final report must be
        // marked final and include the damage dealt.
        Assert.True(SpinWait.SpinUntil(() => server.ReceivedSessionCloses > 0, 2000));
        ClientDiagnosticsReport? report = server.FinalDiagnosticsReport;
        Assert.NotNull(report);
        Assert.True(report.Value.IsFinal);
        Assert.True(report.Value.Gameplay.DamageDealtEvents > 0);
    }

    /// <summary>Polls and ticks as the game does, about 60 Hz, until the condition holds or the bound.</summary>
    private static bool Run(DevelopmentProtocolClient client, Func<bool> condition, short moveZ = 0,
        int maximumFrames = 300, bool tick = true)
    {
        // The condition is checked before every frame and once more at the end. An already true
        // condition returns without a poll, and the return value is that last check, not whether
        // frames ran out.
        for (int frame = 0; frame < maximumFrames && !condition(); frame++)
        {
            client.Poll();
            if (tick) client.Tick(0, moveZ, SpawnYaw, 0, 0);
            Thread.Sleep(16);
        }
        return condition();
    }

    private static Socket BindRawServer()
    {
        // The 2-second ReceiveTimeout makes ReceiveFrom throw a SocketException instead of
        // blocking forever if no hello arrives.
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { ReceiveTimeout = 2000 };
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return socket;
    }

    /// <summary>Ticks the client once so it sends its hello and returns where it came from.</summary>
    private static EndPoint ReceiveHello(Socket server, DevelopmentProtocolClient client)
    {
        client.Tick(0, 0, 0, 0, 0);
        // ReceiveFrom overwrites this placeholder with the client's address, which SendRaw later
        // replies to.
        EndPoint endPoint = new IPEndPoint(IPAddress.Any, 0);
        server.ReceiveFrom(new byte[ProtocolConstants.MaxDatagramSize], ref endPoint);
        return endPoint;
    }

    private static byte[] ServerHelloPayload(BenchmarkScenarioIdentity scenario)
    {
        byte[] payload = new byte[ServerHello.WireSize];
        MessageCodec.TryWriteServerHello(payload, new ServerHello(7, 1, 60, 1200, in scenario));
        return payload;
    }

    private static byte[] InteractionResultPayload(uint requestId)
    {
        byte[] payload = new byte[InteractionResult.WireSize];
        // Only the request id varies; each result is a successful Shop interaction with entity
        // 1001.
        MessageCodec.TryWriteInteractionResult(payload,
            new InteractionResult(requestId, 1001, 1, InteractionOutcome.Success, NpcInteractionKind.Shop));
        return payload;
    }

    private static void SendRaw(Socket server, EndPoint endPoint, uint sequence, MessageType type, byte[] payload)
    {
        byte[] buffer = new byte[ProtocolConstants.MaxDatagramSize];
        var writer = new DatagramWriter(buffer);
        // One control-channel message per datagram, with the caller's sequence number in the
        // header, lets tests decide how datagrams are ordered.
        writer.TryAddMessage(type, MessageChannel.Control, payload);
        writer.TryComplete(PacketFlags.None, 7, sequence, 0, 0, 1, out int length);
        server.SendTo(buffer, 0, length, SocketFlags.None, endPoint);
    }
}
