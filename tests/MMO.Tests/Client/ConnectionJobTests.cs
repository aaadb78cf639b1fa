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
        Assert.True(SpinWait.SpinUntil(() => harness.Server!.ReceivedSessionCloses > 0, 2000));
        Assert.NotNull(harness.Server!.FinalDiagnosticsReport);
        Assert.Equal(0, harness.Server.SessionCount);
    }
}
