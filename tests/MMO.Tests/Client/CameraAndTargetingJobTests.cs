using MMO.Client;
using MMO.Shared.Simulation;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace MMO.Tests;

/// <summary>
/// The harness swaps process-wide input devices and engine state, so these tests join the
/// non-parallel collection.
/// </summary>
[Collection("Engine")]
public class CameraAndTargetingJobTests
{
    [Fact]
    public void LeftDragOrbitsRightDragSteersAndTheWheelZooms()
    {
        using var harness = new ClientHarness();
        Assert.True(harness.Connect());
        Transform camera = Camera.main.transform;
        // The test takes the point 1.35 m above the local player as the orbit centre, so zooming
        // changes only the distance to it.
        Vector3 pivot = GameObject.Find("Player_1_Local").transform.position + Vector3.up * 1.35f;
        float distance = Vector3.Distance(camera.position, pivot);

        // A 100-pixel left drag must swing the camera past x = -1 while AimYaw stays 0, which
        // shows that orbiting does not steer the player.
        Drag(harness, Mouse.current.leftButton, 100f, 0f);
        Assert.True(camera.position.x < -1f);
        Assert.Equal(0, harness.Server!.LastInput.AimYaw);
        // The same drag with the right button turns the aim, and the server must see AimYaw
        // between 4000 and 4500.
        Drag(harness, Mouse.current.rightButton, 100f, 0f);
        Assert.InRange(harness.Server.LastInput.AimYaw, 4000, 4500);

        Mouse.current.scroll.SetValue(new Vector2(0f, 2f));
        // Two scroll units must end 1.6 m closer to the pivot, within 30 frames.
        Assert.True(harness.RunUntil(() => Mathf.Abs(Vector3.Distance(camera.position, pivot) - (distance - 1.6f)) < 0.01f, 30));
    }

    [Fact]
    public void ZoomAndPitchStopAtTheirLimitsAndADragLeavingTheWindowStopsOrbiting()
    {
        using var harness = new ClientHarness();
        Assert.True(harness.Connect());
        DevelopmentMmoCameraController controller = Camera.main.GetComponent<DevelopmentMmoCameraController>();
        // Five frames of scroll 3 zoom far past the near limit, so DesiredDistance must rest at
        // exactly 2.
        for (int frame = 0; frame < 5; frame++)
        {
            Mouse.current.scroll.SetValue(new Vector2(0f, 3f));
            harness.RunFrames(1);
        }
        Assert.Equal(2f, controller.DesiredDistance);
        // Two 300-pixel upward pitch drags overshoot the limit, and pitch must stop at exactly 70
        // degrees.
        Drag(harness, Mouse.current.rightButton, 0f, -300f);
        Drag(harness, Mouse.current.rightButton, 0f, -300f);
        Assert.Equal(70f, controller.PitchDegrees);

        float yaw = controller.YawDegrees;
        Mouse.current.leftButton.SetPressed(true);
        Move(harness, new Vector2(640f, 360f));
        Move(harness, new Vector2(700f, 360f));
        Assert.NotEqual(yaw, controller.YawDegrees);
        yaw = controller.YawDegrees;
        // x = -50 lies left of the 1280-pixel window. No frame runs after the release below, so
        // both asserts check the state left by this off-window move: yaw unchanged and the hold
        // dropped.
        Move(harness, new Vector2(-50f, 360f));
        Mouse.current.leftButton.SetPressed(false);
        Assert.Equal(yaw, controller.YawDegrees);
        Assert.False(controller.IsLeftMouseHeld);
    }

    [Fact]
    public void ClickTabAndFocusKeysFillTheUnitFramesAndPinTheServer()
    {
        using var harness = new ClientHarness();
        Assert.True(harness.Connect());
        // Clicks the screen projection of a point 1.15 m above dummy 1101, which must select it in
        // the HUD and in the server's replication target.
        Click(harness, ClientInput.ScreenPoint(GameObject.Find("NPC_1101_TrainingDummy").transform.position + Vector3.up * 1.15f));
        Assert.Contains("<b>Ziel</b>\nTrainingspuppe 1", harness.Hud);
        Assert.Equal(new CombatEntityId(CombatEntityKind.NonPlayerCharacter, 1101), harness.Server!.LastInput.ReplicationTarget);

        Press(harness, Keyboard.current.tabKey);
        Assert.Contains("<b>Ziel</b>\nTrainingspuppe 2", harness.Hud);
        // F copies the current target, now the second dummy, into focus.
        Press(harness, Keyboard.current.fKey);
        Assert.Contains("<b>Fokus</b>\nTrainingspuppe 2", harness.Hud);
        Assert.Equal(new CombatEntityId(CombatEntityKind.NonPlayerCharacter, 1102), harness.Server.LastInput.ReplicationFocus);

        // Shift stays held for the rest of the test. Every harness creates a new Keyboard, so it
        // cannot leak into other tests.
        Keyboard.current.leftShiftKey.SetPressed(true);
        Press(harness, Keyboard.current.fKey);
        Assert.Contains("<b>Fokus</b>\n–", harness.Hud);
        Assert.Equal(default, harness.Server.LastInput.ReplicationFocus);
    }

    [Fact]
    public void AClickOnTheHudKeepsTheTargetAndAClickOnEmptyGroundClearsIt()
    {
        using var harness = new ClientHarness();
        Assert.True(harness.Connect());
        Press(harness, Keyboard.current.tabKey);
        Assert.Contains("<b>Ziel</b>\nTrainingspuppe 1", harness.Hud);

        // With the origin at bottom left, (100, 700) lies near the top left, which this test
        // treats as a HUD area. The target must survive the click.
        Click(harness, new Vector2(100f, 700f));
        Assert.Contains("<b>Ziel</b>\nTrainingspuppe 1", harness.Hud);
        // (640, 100) lies low in the middle of the screen on empty ground, so the click clears the
        // target.
        Click(harness, new Vector2(640f, 100f));
        Assert.Contains("<b>Ziel</b>\n–", harness.Hud);
        Assert.Equal(default, harness.Server!.LastInput.ReplicationTarget);
    }

    /// <summary>
    /// Presses for one frame. Three frames then run after the release before callers assert on the
    /// HUD or the server's last input.
    /// </summary>
    private static void Click(ClientHarness harness, Vector2 position)
    {
        Move(harness, position);
        Mouse.current.leftButton.SetPressed(true);
        harness.RunFrames(1);
        Mouse.current.leftButton.SetPressed(false);
        harness.RunFrames(3);
    }

    /// <summary>
    /// Starts at the centre of the harness's 1280×720 screen and holds the button for one frame
    /// before moving. It then makes ten equal one-frame steps, so x = 100 goes 650, 660, … 740.
    /// </summary>
    private static void Drag(ClientHarness harness, ButtonControl button, float x, float y)
    {
        Move(harness, new Vector2(640f, 360f));
        button.SetPressed(true);
        harness.RunFrames(1);
        for (int step = 1; step <= 10; step++) Move(harness, new Vector2(640f + x * step / 10f, 360f + y * step / 10f));
        button.SetPressed(false);
        harness.RunFrames(3);
    }

    /// <summary>Moves the pointer for one frame, with the move as its delta, as the host's mouse-move does.</summary>
    private static void Move(ClientHarness harness, Vector2 position)
    {
        // The delta must be read before the position is overwritten, otherwise it would always be
        // zero.
        Mouse.current.delta.SetValue(position - Mouse.current.position.ReadValue());
        Mouse.current.position.SetValue(position);
        harness.RunFrames(1);
    }

    /// <summary>
    /// Unlike ClientInput.Press, this runs three extra frames after the release.
    /// </summary>
    private static void Press(ClientHarness harness, ButtonControl key)
    {
        key.SetPressed(true);
        harness.RunFrames(1);
        key.SetPressed(false);
        harness.RunFrames(3);
    }
}
