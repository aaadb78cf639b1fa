/*
 * Checks local movement and replication of other entities. Held keys must move, turn, jump and
 * dash the local player in step with the server, with zero prediction corrections. A second
 * DevelopmentProtocolClient, polled and ticked once a frame by RunWith, joins as a remote player
 * who must appear, move and vanish. The area effect and NPC counts are tracked alongside. Further
 * tests cover how many inputs a frame hitch may send and how a vanished player is dropped as
 * target.
 */
using System.Net;
using MMO.ClientCore;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace MMO.Tests;

[Collection("Engine")]
public class MovementJobTests
{
    [Fact]
    public void KeysMoveTurnJumpAndDashTheLocalPlayerAsTheServerDoes()
    {
        using var harness = new ClientHarness();
        Assert.True(harness.Connect());
        Keyboard keyboard = Keyboard.current;
        Transform player = GameObject.Find("Player_1_Local").transform;

        Hold(harness, keyboard.wKey, 30);
        // 32767, the largest short value, is full forward input while W is held.
        Assert.Equal(32767, harness.Server!.LastInput.MoveZ);
        Assert.True(harness.RunUntil(() => player.position.z > 1f, 60));
        Hold(harness, keyboard.eKey, 20);
        // Turning with E must yield an AimYaw from 1000 to 16384, and the player must face towards
        // positive x.
        Assert.InRange(harness.Server.LastInput.AimYaw, 1000, 16384);
        Assert.True((player.rotation * Vector3.forward).x > 0.3f);

        Hold(harness, keyboard.spaceKey, 1);
        Assert.True(harness.RunUntil(() => player.position.y > 0.5f, 30));
        // Landing must return y to exactly 0.
        Assert.True(harness.RunUntil(() => player.position.y == 0f, 120));
        float x = player.position.x;
        Hold(harness, keyboard.leftCtrlKey, 1);
        // The dash must carry the player over 2 m along x within 30 frames.
        Assert.True(harness.RunUntil(() => player.position.x > x + 2f, 30));
        harness.RunFrames(30);
        Assert.Contains("Prediction corrections: 0 (0.0 mm)", harness.Hud);
    }

    [Fact]
    public void OtherPlayersNpcsAndAreaEffectsAppearMoveAndVanish()
    {
        using var harness = new ClientHarness();
        Assert.True(harness.Connect());
        Transform npcs = GameObject.Find("ReplicatedNpcs").transform;
        Transform merchant = GameObject.Find("NPC_1001_Merchant").transform;
        Assert.Same(npcs, merchant.parent);
        // Fixed positions of two NPCs in world space.
        Assert.Equal(new Vector3(-2.5f, 0f, 1.5f), merchant.position);
        Assert.Equal(new Vector3(24.2f, 0f, 0f), GameObject.Find("NPC_1301_Door").transform.position);
        Assert.True(harness.Client.TryQueueSmokeFrozenRain());
        Assert.True(harness.RunUntil(() => harness.Client.ReplicatedAreaEffectCount == 1, 60));

        // A second client on the server's port adds a remote player.
        using var other = new DevelopmentProtocolClient(new DevelopmentProtocolClientOptions(IPAddress.Loopback, harness.Server!.Port));
        Assert.True(RunWith(harness, other, 0, () => GameObject.Find("Player_2_Remote") != null));
        Transform remote = GameObject.Find("Player_2_Remote").transform;
        Assert.Same(GameObject.Find("ReplicatedPlayers").transform, remote.parent);
        // A condition that never holds makes this run exactly 40 frames of forward input.
        RunWith(harness, other, 32767, () => false, 40);
        // The remote view must settle within 1 cm of the other client's predicted z, converted
        // from millimetres to metres.
        Assert.True(RunWith(harness, other, 0,
            () => Mathf.Abs(remote.position.z - other.PredictedLocalMovement.PositionZMillimetres / 1000f) < 0.01f));
        Assert.True(remote.position.z > 1f);
        Assert.True(harness.Client.CaptureAutomationSnapshot().InterpolatedPresentationSamples > 0);

        other.Dispose();
        Assert.True(harness.RunUntil(() => harness.Client.ReplicatedPlayerCount == 1, 60));
        // Destroyed engine objects compare equal to null, so this checks that the remote view was
        // destroyed.
        Assert.True(remote == null);
        // The Frozen Rain effect must expire within 240 frames.
        Assert.True(harness.RunUntil(() => harness.Client.ReplicatedAreaEffectCount == 0, 240));
        Assert.Equal(5, harness.Client.ReplicatedNpcCount);
    }

    [Fact]
    public void AHitchSendsAtMostFourTicksAndDiscardsTheRest()
    {
        using var harness = new ClientHarness();
        Assert.True(harness.Connect());
        // A 300 ms stall leaves at least 16 ticks due. The next frame must send exactly four
        // inputs and count at least twelve more as discarded.
        Thread.Sleep(300);
        ulong inputs = harness.Server!.ReceivedInputs;
        int discarded = harness.Client.CaptureAutomationSnapshot().DiscardedCatchUpTicks;
        harness.RunFrames(1);
        // Gives the four datagrams time to reach the server.
        Thread.Sleep(100);
        Assert.Equal(inputs + 4, harness.Server.ReceivedInputs);
        Assert.True(harness.Client.CaptureAutomationSnapshot().DiscardedCatchUpTicks >= discarded + 12);
    }

    [Fact]
    public void AVanishedPlayerIsDroppedAsTarget()
    {
        using var harness = new ClientHarness();
        Assert.True(harness.Connect());
        using var other = new DevelopmentProtocolClient(new DevelopmentProtocolClientOptions(IPAddress.Loopback, harness.Server!.Port));
        // The remote player walks forward past z = 0.5 before Tab selects it.
        Assert.True(RunWith(harness, other, 32767, () => GameObject.Find("Player_2_Remote")?.transform.position.z > 0.5f));
        Hold(harness, Keyboard.current.tabKey, 1);
        harness.RunFrames(1);
        Assert.Contains("Spieler 2", harness.Hud);

        other.Dispose();
        Assert.True(harness.RunUntil(() => harness.Client.ReplicatedPlayerCount == 1, 60));
        harness.RunFrames(1);
        // Once the player is gone, the target frame must no longer name it.
        Assert.DoesNotContain("Spieler 2", harness.Hud);
    }

    private static void Hold(ClientHarness harness, ButtonControl key, int frames)
    {
        key.SetPressed(true);
        harness.RunFrames(frames);
        key.SetPressed(false);
    }

    /// <summary>Runs frames while a second player's client polls and sends one input a frame.</summary>
    private static bool RunWith(ClientHarness harness, DevelopmentProtocolClient other, short moveZ, Func<bool> condition,
        int maximumFrames = 120)
    {
        // The other client polls for server traffic before each input, and the condition is
        // checked after it sends.
        return harness.RunUntil(() =>
        {
            other.Poll();
            other.Tick(0, moveZ, 0, 0, 0);
            return condition();
        }, maximumFrames);
    }
}
