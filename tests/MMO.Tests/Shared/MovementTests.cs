/*
 * Steps a fixed-point MovementSimulator one tick at a time on a MovementState passed by ref, and
 * checks the integer millimetre results of running, dashing, jumping and falling back to a saved
 * safe spot. Each Step call mutates the state in place, so tests that call it repeatedly carry
 * velocity, timers and the safe position from one tick to the next. The last two tests cover
 * benchmark helpers: parsing scenario codes, seating participants into cohorts and stations,
 * finding world cells by position, and an elevator route driver that records bad observations as a
 * failure in its state.
 */
using MMO.Shared.Simulation;
using Xunit;

namespace MMO.Tests;

public class MovementTests
{
    /// <summary>
    /// MaximumAxis in the second slot with no buttons; the first test shows this input moving the
    /// body along +Z.
    /// </summary>
    private static readonly MovementInput Forward =
        new MovementInput(0, MovementIntent.MaximumAxis, 0, 0, MovementButtons.None);

    private static MovementInput Press(MovementButtons buttons) => new MovementInput(0, 0, 0, 0, buttons);

    /// <summary>
    /// Only the grounded flag is set, and position, velocity and timers all start at zero.
    /// </summary>
    private static MovementState Standing() => new MovementState { IsGrounded = true };

    [Fact]
    public void StepAcceleratesAPlayerForwardAlongTheArenaFloor()
    {
        var state = Standing();
        MovementSimulator.Step(ref state, Forward, 1);
        // Ground acceleration is 240 / 20 = 12 mm per tick, toward 2340 / 20 = 117.
        Assert.Equal(12, state.VelocityZMillimetresPerTick);
        Assert.Equal(12, state.PositionZMillimetres);

        // Velocity climbs by 12 each tick, reaching 108 at tick 9, and is capped at 117 on tick 10
        // instead of 120. Position is the sum of those speeds, 12 × (1 + … + 9) + 117.
        for (ulong tick = 2; tick <= 10; tick++)
        {
            MovementSimulator.Step(ref state, Forward, tick);
        }
        Assert.Equal(117, state.VelocityZMillimetresPerTick);
        Assert.Equal(12 * 45 + 117, state.PositionZMillimetres);
        Assert.Equal(0, state.PositionXMillimetres);
        Assert.Equal(0, state.PositionYMillimetres);
        // Only Grounded is set, because no dash or jump happened.
        Assert.Equal(MovementStateFlags.Grounded, state.Flags);
    }

    [Fact]
    public void DashStartsOnlyOffCooldownAndWinsOverJump()
    {
        var state = Standing();
        MovementSimulator.Step(ref state, Press(MovementButtons.DashPressed | MovementButtons.JumpPressed), 1);
        // With no stick the dash goes forward at 6000 / 20 = 300 mm per tick; the jump is dropped.
        Assert.Equal(300, state.PositionZMillimetres);
        Assert.Equal(0, state.PositionYMillimetres);
        Assert.True(state.IsGrounded);
        Assert.Equal((ushort)17, state.DashTicksRemaining);
        Assert.Equal((ushort)180, state.DashCooldownTicksRemaining);
        // The dash sets Dashing and Invulnerable while the body stays on the ground.
        Assert.Equal(MovementStateFlags.Grounded | MovementStateFlags.Dashing | MovementStateFlags.Invulnerable, state.Flags);

        // Pressing dash again during a dash neither restarts nor extends it: both timers simply
        // count down by one.
        MovementSimulator.Step(ref state, Press(MovementButtons.DashPressed), 2);
        Assert.Equal((ushort)16, state.DashTicksRemaining);
        Assert.Equal((ushort)179, state.DashCooldownTicksRemaining);
    }

    [Fact]
    public void JumpLeavesTheGroundAndGravityAppliesAfterTheMove()
    {
        var state = Standing();
        // Position rises by 142 while velocity ends at 135. The move uses the full jump speed, and
        // gravity takes 7 from it only after the move.
        MovementSimulator.Step(ref state, Press(MovementButtons.JumpPressed), 1);
        Assert.False(state.IsGrounded);
        Assert.Equal(142, state.PositionYMillimetres);
        Assert.Equal(135, state.VelocityYMillimetresPerTick);
    }

    [Fact]
    public void BodyBelowTheRecoveryFloorReturnsToItsLastSafeSpot()
    {
        var state = Standing();
        // A grounded tick stores the current spot, here (0, 0, 12), as the safe position.
        MovementSimulator.Step(ref state, Forward, 1);
        Assert.True(state.HasSafePosition);

        state.PositionXMillimetres = 3000;
        state.PositionYMillimetres = -6000;
        state.IsGrounded = false;
        // With no input, the body below the floor returns to the saved (0, 0, 12). The 3000 on X
        // is discarded, vertical speed is zeroed and the body counts as grounded again.
        MovementSimulator.Step(ref state, Press(MovementButtons.None), 2);
        Assert.Equal(0, state.PositionXMillimetres);
        Assert.Equal(0, state.PositionYMillimetres);
        Assert.Equal(12, state.PositionZMillimetres);
        Assert.Equal(0, state.VelocityYMillimetresPerTick);
        Assert.True(state.IsGrounded);

        // Without a saved spot the body goes back to the origin.
        var lost = new MovementState { PositionXMillimetres = 3000, PositionYMillimetres = -9000 };
        MovementSimulator.Step(ref lost, Press(MovementButtons.None), 3);
        Assert.Equal(0, lost.PositionXMillimetres);
        Assert.Equal(0, lost.PositionYMillimetres);
        Assert.True(lost.IsGrounded);
    }

    [Fact]
    public void ManifestsParseCodesSeatParticipantsAndLocateCells()
    {
        // Codes must match exactly as written, so the upper-case form with a space is refused.
        Assert.True(BenchmarkScenarioManifest.TryParseScenario("world-tour", out var id));
        Assert.Equal(BenchmarkScenarioId.WorldTour, id);
        Assert.False(BenchmarkScenarioManifest.TryParseScenario("WORLD TOUR", out _));

        // In WorldTour, participant 11 is seated in cohort 0, slot 1, at the core regression
        // station. Participant numbers 0 and 257 are refused.
        Assert.True(BenchmarkScenarioManifest.TryResolveAssignment(BenchmarkScenarioId.WorldTour, 11, out var seat));
        Assert.Equal((ushort)0, seat.CohortIndex);
        Assert.Equal((ushort)1, seat.CohortSlot);
        Assert.Equal(BenchmarkStationId.CoreRegressionLab, seat.StationId);
        Assert.False(BenchmarkScenarioManifest.TryResolveAssignment(BenchmarkScenarioId.WorldTour, 0, out _));
        Assert.False(BenchmarkScenarioManifest.TryResolveAssignment(BenchmarkScenarioId.WorldTour, 257, out _));

        // Seating depends on the scenario: for the elevator load, participant 6 already reaches
        // cohort 0, slot 1, and its spawn point comes from the manifest constants.
        Assert.True(BenchmarkScenarioManifest.TryResolveAssignment(BenchmarkScenarioId.ElevatorTransitionLoad, 6, out var wave));
        Assert.Equal((ushort)0, wave.CohortIndex);
        Assert.Equal((ushort)1, wave.CohortSlot);
        Assert.Equal(BenchmarkScenarioManifest.ElevatorTransitionSpawnXMillimetres, wave.SpawnXMillimetres);
        Assert.Equal(BenchmarkScenarioManifest.ElevatorTransitionSpawnZMillimetres, wave.SpawnZMillimetres);

        Assert.True(BenchmarkWorldManifest.TryGetContainingCell(129_000, 0, out var capital));
        Assert.Equal(BenchmarkWorldCellId.CapitalCrowd, capital.Id);
        // Between the core and the east cell lies a gap.
        Assert.False(BenchmarkWorldManifest.TryGetContainingCell(50_000, 0, out _));
    }

    [Fact]
    public void ElevatorRouteTurnsInvalidObservationsIntoTerminalFaults()
    {
        // One grounded observation is reused across the cases; only the participant number, the
        // tick values and the packed base flags change.
        var observation = new BenchmarkElevatorRouteObservation(10, 10, -11_500, 0, 12_000, MovementStateFlags.Grounded);
        var invalid = new BenchmarkElevatorRouteState();
        // Participant 0 is rejected outright, and the failure is recorded in the state.
        BenchmarkElevatorTransitionRoute.GetInput(0, ref invalid, observation);
        Assert.True(invalid.IsFailed);
        Assert.Equal(BenchmarkElevatorRouteFailure.InvalidParticipant, invalid.Failure);

        var state = new BenchmarkElevatorRouteState();
        // The first observation at tick 10 is accepted. A later one at tick 9 goes backwards,
        // which fails the route and yields an input with no movement on either axis.
        BenchmarkElevatorTransitionRoute.GetInput(1, ref state, observation);
        Assert.False(state.IsFailed);
        var input = BenchmarkElevatorTransitionRoute.GetInput(1, ref state,
            new BenchmarkElevatorRouteObservation(9, 9, -11_500, 0, 12_000, MovementStateFlags.Grounded));
        Assert.Equal(BenchmarkElevatorRouteFailure.NonMonotonicServerTick, state.Failure);
        Assert.Equal(0, input.MoveX);
        Assert.Equal(0, input.MoveZ);

        var wrongBase = new BenchmarkElevatorRouteState();
        // A grounded flag packed with base handle 2 is refused as ImpossibleBase for this route.
        BenchmarkElevatorTransitionRoute.GetInput(1, ref wrongBase,
            new BenchmarkElevatorRouteObservation(10, 10, -11_500, 0, 12_000, MovementBaseState.Pack(MovementStateFlags.Grounded, 2)));
        Assert.Equal(BenchmarkElevatorRouteFailure.ImpossibleBase, wrongBase.Failure);
    }
}
