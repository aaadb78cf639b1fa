/*
 * Checks the HUD and the automation hooks of a running session. The HUD must show player and NPC
 * counts. F11 must cycle the diagnostics view through Network, Performance, Combined and Off, with
 * the diagnostics panel drawn in the first three. The automation calls start a capture, queue a
 * Frozen Rain and return a snapshot of counters while connected, and must refuse or report zero
 * before any connection.
 */
using MMO.ClientCore;
using MMO.Shared.Simulation;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace MMO.Tests;

[Collection("Engine")]
public class HudAndAutomationJobTests
{
    [Fact]
    public void HudF11OverlayAndAutomationReportTheRunningSession()
    {
        using var harness = new ClientHarness();
        Assert.True(harness.Connect());
        harness.RunFrames(2);
        Assert.Contains("Players: 1 | NPCs: 5 |", harness.Hud);
        Assert.True(harness.Client.RuntimeHudDrawCalls > 0);

        var seen = new List<ClientDiagnosticsView>();
        var panels = new List<bool>();
        // Each press holds F11 for one frame and releases it for one, then records the view and
        // whether the panel text was drawn.
        for (int press = 0; press < 4; press++)
        {
            Keyboard.current.f11Key.SetPressed(true);
            harness.RunFrames(1);
            Keyboard.current.f11Key.SetPressed(false);
            harness.RunFrames(1);
            seen.Add(harness.Client.DiagnosticsView);
            panels.Add(GUI.drawnText.Contains("Client-Diagnose  [F11: Ansicht wechseln]"));
        }
        Assert.Equal(new[] { ClientDiagnosticsView.Network, ClientDiagnosticsView.Performance,
            ClientDiagnosticsView.Combined, ClientDiagnosticsView.Off }, seen);
        Assert.Equal(new[] { true, true, true, false }, panels);

        harness.Client.BeginAutomatedDiagnosticsCapture();
        // Starting a capture switches the view back to Network, although the last F11 press turned
        // it off.
        Assert.Equal(ClientDiagnosticsView.Network, harness.Client.DiagnosticsView);
        Assert.True(harness.Client.IsArenaReady);
        Assert.True(harness.Client.TryQueueSmokeFrozenRain());
        Assert.True(harness.RunUntil(() => harness.Client.HasRenderableFrozenRain, 120));
        Assert.Equal(AbilityId.FrozenRain, harness.Server!.LastAbilityCommand.AbilityId);
        // Pings must be reaching the server while the capture runs.
        Assert.True(harness.RunUntil(() => harness.Server.ReceivedPings > 0, 60));

        var snapshot = harness.Client.CaptureAutomationSnapshot();
        Assert.True(snapshot.ReceivedSnapshotFrames > 0);
        Assert.Equal(1, snapshot.VisiblePlayers);
        Assert.Equal(5, snapshot.VisibleNpcs);
        // No prediction correction may have happened in this session.
        Assert.Equal(0UL, snapshot.PredictionCorrections);
    }

    [Fact]
    public void AutomationRefusesFrozenRainBeforeConnecting()
    {
        // No server runs, so the client never connects.
        using var harness = new ClientHarness(startServer: false);
        Assert.False(harness.Client.TryQueueSmokeFrozenRain());
        Assert.Equal(0UL, harness.Client.CaptureAutomationSnapshot().ReceivedSnapshotFrames);
    }
}
