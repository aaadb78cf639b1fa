using System.Net;
using System.Net.Sockets;
using MMO.Shared.Protocol;
using UnityEngine.UIElements;
using Xunit;

namespace MMO.Tests;

[Collection("Engine")]
public class ConnectionJobTests
{
    [Fact]
    public void ClientConnectsAndTheHudShowsTheConnection()
    {
        using var harness = new ClientHarness();
        Assert.True(harness.Connect());
        // Two frames so the HUD is drawn with the connected state.
        harness.RunFrames(2);
        Assert.Contains("State: connected", harness.Hud);
        Assert.Contains("Connection: 1 |", harness.Hud);
        Assert.Equal(1, harness.Server!.SessionCount);
    }

    [Fact]
    public void DisablingTheClientSendsSessionCloseWithTheFinalReport()
    {
        using var harness = new ClientHarness();
        Assert.True(harness.Connect());
        harness.ClientObject.SetActive(false);
        // Polls for up to 2000 ms without running engine frames, because the client object is
        // inactive.
        Assert.True(SpinWait.SpinUntil(() => harness.Server!.ReceivedSessionCloses > 0, 2000));
        Assert.NotNull(harness.Server!.FinalDiagnosticsReport);
        Assert.Equal(0, harness.Server.SessionCount);
    }

    [Fact]
    public void LoginQueueIsShownUntilTheServerRejectsTheWorld()
    {
        using var server = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        server.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        using var harness = new ClientHarness(startServer: false, port: ((IPEndPoint)server.LocalEndPoint!).Port);

        // The queued answer carries position 3 of 5 and 2500, shown as "3/5" and "~2.5 s" in the
        // HUD and "Position 3 von 5" in the dialog.
        AnswerHello(harness, server, AdmissionState.Queued);
        Assert.True(harness.RunUntil(() => harness.Hud.Contains("State: login queue"), 60));
        Assert.Contains("Login-Warteschlange: 3/5 | geschätzt ~2.5 s", harness.Hud);
        Assert.Contains("Position 3 von 5", UIDocument.ShownText());

        // Answers the client's next hello with a rejection, which must replace the queue dialog
        // with the failure dialog.
        AnswerHello(harness, server, AdmissionState.RejectedIncompatibleWorld);
        Assert.True(harness.RunUntil(() => harness.Client.IsShowingConnectionFailure, 60));
        Assert.Contains("Spielversion nicht kompatibel", UIDocument.ShownText());
        Assert.DoesNotContain("Position 3 von 5", UIDocument.ShownText());
    }

    /// <summary>Answers the next ClientHello with a login admission status, as an admission queue would.</summary>
    private static void AnswerHello(ClientHarness harness, Socket server, AdmissionState state)
    {
        var buffer = new byte[ProtocolConstants.MaxDatagramSize];
        EndPoint client = new IPEndPoint(IPAddress.Any, 0);
        ClientHello hello;
        // Skips any datagram that is not a readable ClientHello. Each wait allows up to 120
        // frames.
        do
        {
            Assert.True(harness.RunUntil(() => server.Available > 0, 120));
            int length = server.ReceiveFrom(buffer, ref client);
            int offset = 0;
            Assert.True(PacketCodec.TryReadHeader(buffer.AsSpan(0, length), out _));
            // The first message frame starts right after the packet header.
            Assert.True(PacketCodec.TryReadMessageFrame(buffer.AsSpan(ProtocolConstants.HeaderSize, length - ProtocolConstants.HeaderSize),
                ref offset, out MessageType type, out _, out ReadOnlySpan<byte> message));
            if (type == MessageType.ClientHello && MessageCodec.TryReadClientHello(message, out hello)) break;
        } while (true);

        bool queued = state == AdmissionState.Queued;
        // Position, length and wait are only filled for the queued state and are zero otherwise.
        var status = new AdmissionStatus(hello.ClientNonce, 1, 1, queued ? 3u : 0u, queued ? 5u : 0u, queued ? 2500u : 0u,
            AdmissionKind.Login, state);
        var payload = new byte[AdmissionStatus.WireSize];
        Assert.True(MessageCodec.TryWriteAdmissionStatus(payload, in status));
        var writer = new DatagramWriter(buffer);
        Assert.True(writer.TryAddMessage(MessageType.AdmissionStatus, MessageChannel.Control, payload));
        Assert.True(writer.TryComplete(PacketFlags.None, 0, (uint)state, 0, 0, 1, out int datagramLength));
        // Replies to the endpoint the hello came from.
        server.SendTo(buffer, datagramLength, SocketFlags.None, client);
    }
}
