/*
 * End-to-end client tests that drive a ClientHarness with simulated mouse and keyboard input, step
 * it frame by frame, and then check HUD text, scene transforms and what the stub server recorded.
 * Each test builds its own harness in a using declaration, and the Engine collection keeps these
 * tests from running in parallel with others in that collection. Interactions follow a fixed
 * order: point the mouse at a world position through ClientInput.ScreenPoint, run one frame so the
 * cursor state updates, then right-click. Two private helpers read the cursor's private state by
 * reflection and hold a movement key until a position condition holds.
 */
using System.Reflection;
using MMO.Client;
using MMO.Shared.Protocol;
using MMO.Shared.Simulation;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace MMO.Tests;

[Collection("Engine")]
public class WorldJobTests
{
    /// <summary>
    /// World position the tests hover to reach the NPC that the server then reports as entity 1001
    /// with a Shop interaction.
    /// </summary>
    internal static readonly Vector3 Merchant = new(-2.5f, 0.6f, 1.5f);

    [Fact]
    public void RightClickOnServiceNpcsOpensTheirWindowsThatCloseByButtonOrEscape()
    {
        using var harness = new ClientHarness();
        ClientInput.ConnectLocalPlayer(harness);

        // The single frame after moving the mouse lets the interaction cursor pick up the hovered
        // NPC before its state is read and the click is sent.
        Mouse.current.position.SetValue(ClientInput.ScreenPoint(Merchant));
        harness.RunFrames(1);
        Assert.Equal("Available", CursorState(harness));
        ClientInput.Press(harness, Mouse.current.rightButton);
        // The window text appears only after the request's round trip to the server, so the test
        // waits up to 60 frames for it.
        Assert.True(harness.RunUntil(() => harness.Hud.Contains("Händler-Testfenster"), 60));
        Assert.Equal((1001UL, NpcInteractionKind.Shop),
            (harness.Server!.LastInteractionRequest.NpcEntityId, harness.Server.LastInteractionRequest.InteractionKind));
        GUI.PressButton("Schließen");
        harness.RunFrames(2);
        Assert.DoesNotContain("Händler-Testfenster", harness.Hud);

        // A second service NPC, mirrored across x from the merchant, whose window is closed with
        // Escape instead of the button.
        Mouse.current.position.SetValue(ClientInput.ScreenPoint(new Vector3(2.5f, 1f, 1.5f)));
        harness.RunFrames(1);
        ClientInput.Press(harness, Mouse.current.rightButton);
        Assert.True(harness.RunUntil(() => harness.Hud.Contains("Auktionshaus-Testfenster"), 60));
        Assert.Contains("Oskar – Auktionator", harness.Hud);
        ClientInput.Press(harness, Keyboard.current.escapeKey);
        harness.RunFrames(1);
        Assert.DoesNotContain("Auktionshaus-Testfenster", harness.Hud);
    }

    [Fact]
    public void ArenaIsBuiltOnTheGroundAndElevatorsFollowTheSimulationTick()
    {
        using var harness = new ClientHarness();
        Assert.True(harness.Connect());
        Assert.True(harness.Client.IsArenaReady);
        GameObject ground = GameObject.Find("Ground");
        // Tuple comparisons check several transform values in a single assertion.
        Assert.Equal((33f, 25.8f, 19.2f),
            (ground.transform.position.x, ground.transform.localScale.x, ground.transform.localScale.z));
        Transform wall = GameObject.Find("Solid_Box_00_Wall").transform;
        Assert.Equal((2f, 5.5f, 6f), (wall.position.y, wall.position.z, wall.localScale.x));

        // The arena view's LastSimulationTick is what the elevator positions are derived from, so
        // it is compared against the tick the client last sent to the server.
        var arena = DevelopmentCombatLabArenaView.EnsureExists();
        Transform elevator = GameObject.Find("Mechanism_Elevator_04").transform;
        float first = elevator.position.y;
        harness.RunFrames(30);
        Assert.NotEqual(first, elevator.position.y);
        ulong serverTick = harness.Server!.LastInput.PredictedServerTick;
        // The arena tick must stay within ten ticks of the predicted server tick carried by the
        // latest input.
        Assert.InRange(arena.LastSimulationTick, serverTick - 10d, serverTick + 10d);
        // Elevator 4's top height comes back in millimetres and is divided by 1000 to get metres.
        // The transform sits 0.15 m below that top, and the test allows a 1 mm tolerance.
        double top = CombatLabArena.GetElevatorTopMillimetres(4, arena.LastSimulationTick) / 1000d;
        Assert.Equal(top, elevator.position.y + 0.15f, 0.001);
    }

    [Fact]
    public void WalkingToTheArenaDoorAndRightClickingItSlidesTheDoorOpen()
    {
        using var harness = new ClientHarness();
        DevelopmentPlayerView player = ClientInput.ConnectLocalPlayer(harness);
        // The four legs route the player to the door: right to x 10, back to z −3, right to x 22,
        // then forward to about z 0. The 15 extra frames let the movement settle.
        Walk(harness, Keyboard.current.dKey, () => player.transform.position.x >= 10f);
        Walk(harness, Keyboard.current.sKey, () => player.transform.position.z <= -3f);
        Walk(harness, Keyboard.current.dKey, () => player.transform.position.x >= 22f);
        Walk(harness, Keyboard.current.wKey, () => player.transform.position.z >= -0.1f);
        harness.RunFrames(15);

        // Neither the harness's NPC view map nor the door's panel is public, so the test reads
        // both by reflection: the map first by entity id 1301, then the panel field.
        DevelopmentNpcView door = harness.GetField<Dictionary<ulong, DevelopmentNpcView>>("_npcViews")[1301];
        var panel = (Transform)typeof(DevelopmentNpcView)
            .GetField("_doorPanel", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(door)!;
        // A closed door has its panel at a local height of 1.5.
        Assert.Equal(1.5f, panel.localPosition.y, 0.01f);
        Mouse.current.position.SetValue(ClientInput.ScreenPoint(new Vector3(24.2f, 1f, 0f)));
        harness.RunFrames(1);
        Assert.Equal("Available", CursorState(harness));
        ClientInput.Press(harness, Mouse.current.rightButton);
        Assert.True(harness.RunUntil(() => harness.Hud.Contains("Testtür 1 wurde umgeschaltet."), 60));
        Assert.Equal(1301UL, harness.Server!.LastInteractionRequest.NpcEntityId);
        // The collider is already disabled when the toggle message shows, while the slide above
        // 4.6 takes up to 90 more frames.
        Assert.False(panel.GetComponent<BoxCollider>().enabled);
        Assert.True(harness.RunUntil(() => panel.localPosition.y > 4.6f, 90));
    }

    [Fact]
    public void InteractionOutOfRangeSendsNothingAndTheServersOutOfRangeShowsTheToast()
    {
        using var harness = new ClientHarness();
        DevelopmentPlayerView player = ClientInput.ConnectLocalPlayer(harness);
        // At x 1.2 the merchant is outside the client's range check. The cursor therefore shows
        // OutOfRange, the click sends nothing and the server's request count stays 0.
        Walk(harness, Keyboard.current.dKey, () => player.transform.position.x >= 1.2f);
        harness.RunFrames(10);
        Mouse.current.position.SetValue(ClientInput.ScreenPoint(Merchant));
        harness.RunFrames(1);
        Assert.Equal("OutOfRange", CursorState(harness));
        ClientInput.Press(harness, Mouse.current.rightButton);
        harness.RunFrames(10);
        Assert.Equal(0UL, harness.Server!.ReceivedInteractionRequests);
        Assert.DoesNotContain("wird geprüft", harness.Hud);

        // Strafing across the range's edge while clicking the merchant every frame (Esc keeps its
        // window from covering it): the last click that the client finds in range reaches a server
        // that has already stepped the player out of range.
        Assert.True(harness.RunUntil(() =>
        {
            // The player holds D while the client still sees the merchant in range and A once it
            // does not, so it keeps crossing the edge of the range.
            bool outOfRange = CursorState(harness) == "OutOfRange";
            Keyboard.current.dKey.SetPressed(!outOfRange);
            Keyboard.current.aKey.SetPressed(outOfRange);
            Mouse.current.position.SetValue(ClientInput.ScreenPoint(Merchant));
            // Releasing and then pressing each control gives a fresh press in every frame. Escape
            // closes any window opened by a click the server accepted.
            foreach (ButtonControl control in new ButtonControl[] { Mouse.current.rightButton, Keyboard.current.escapeKey })
            {
                control.SetPressed(false);
                control.SetPressed(true);
            }
            // The loop ends when the server's out-of-range toast appears, and fails after 300
            // frames.
            return harness.Hud.Contains("Die Figur ist zu weit entfernt.");
        }, 300));
        Assert.Equal(1001UL, harness.Server.LastInteractionRequest.NpcEntityId);
    }

    /// <summary>
    /// Returns the enum name of the cursor's private state, such as "Available" or "OutOfRange". If
    /// either field is renamed, GetField returns null and the call throws.
    /// </summary>
    private static string CursorState(ClientHarness harness)
    {
        var cursor = harness.GetField<DevelopmentInteractionCursor>("_interactionCursor");
        return typeof(DevelopmentInteractionCursor)
            .GetField("_state", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(cursor)!.ToString()!;
    }

    /// <summary>
    /// Holds the key until the condition holds, for at most 240 frames, asserts that it held, and
    /// then releases the key.
    /// </summary>
    private static void Walk(ClientHarness harness, ButtonControl key, Func<bool> until)
    {
        key.SetPressed(true);
        Assert.True(harness.RunUntil(until, 240));
        key.SetPressed(false);
    }
}
