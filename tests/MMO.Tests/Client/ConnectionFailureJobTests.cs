using System.Net;
using System.Net.Sockets;
using MMO.Stubs;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace MMO.Tests;

[Collection("Engine")]
public class ConnectionFailureJobTests
{
    [Fact]
    public void NoAnswerShowsTheFailureDialogAndRetryConnectsOnceTheServerIsUp()
    {
        // Binds port 0 to get a free loopback port, then releases it, so nothing answers there
        // until the server below starts.
        int port = FreeUdpPort();
        // A 1 s timeout lets the failure show well within the 120 frames allowed, about 2 s at 60
        // Hz.
        using var harness = new ClientHarness(startServer: false, connectionTimeoutSeconds: 1f, port: port);
        Assert.True(harness.RunUntil(() => harness.Client.IsShowingConnectionFailure, 120), harness.Hud);
        Assert.Contains("Verbindung fehlgeschlagen", UIDocument.ShownText());
        harness.RunFrames(1);
        Assert.Contains("State: waiting for player decision", harness.Hud);

        using DevelopmentServer server = DevelopmentServer.Start(port);
        // The server starts on the same port before Retry is clicked, and the dialog flag clears
        // at once.
        Assert.True(UIDocument.ClickButton("connection-retry-button"));
        Assert.False(harness.Client.IsShowingConnectionFailure);
        Assert.True(harness.RunUntil(() => harness.Client.IsConnected));
    }

    [Fact]
    public void InvalidAddressFailsAtOnceAndQuitEndsTheApplication()
    {
        using var harness = new ClientHarness(startServer: false, address: "not-an-address");
        // No frame has run, so the invalid address must have failed while the constructor enabled
        // the client.
        Assert.True(harness.Client.IsShowingConnectionFailure);
        Assert.Contains("Ungültige Serveradresse", UIDocument.ShownText());
        harness.RunFrames(1);
        Assert.Contains("Error: Invalid server IP address: not-an-address", harness.Hud);

        Assert.True(UIDocument.ClickButton("connection-quit-button"));
        Assert.True(Application.quitRequested);
    }

    [Fact]
    public void LosingTheServerAfterConnectingShowsConnectionLost()
    {
        using var harness = new ClientHarness();
        Assert.True(harness.Connect());
        harness.Server!.Dispose();
        // Up to 300 frames, about 5 s at 60 Hz, to notice the silence.
        Assert.True(harness.RunUntil(() => harness.Client.IsShowingConnectionFailure, 300));
        Assert.Contains("Verbindung verloren", UIDocument.ShownText());
        Assert.False(harness.Client.IsConnected);
    }

    private static int FreeUdpPort()
    {
        // Disposing the socket frees the port for later use.
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)socket.LocalEndPoint!).Port;
    }
}
