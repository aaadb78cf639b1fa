/*
 * Drives one benchmark participant through a fixed elevator round trip. The participant boards the
 * lower platform, rides up, strafes off, walks back to a ramp spot, jumps back on inside a phase
 * window, rides down, walks off and continues until z reaches 11 m. GetInput is called once per
 * observation with that participant's own BenchmarkElevatorRouteState. It validates the
 * observation, advances at most one stage and returns a MovementInput whose axes are zero or at
 * full deflection; it never selects abilities. Every timeout, fall, lost base or invalid
 * observation moves the state to Failed with a reason, and from Complete or Failed only idle input
 * is returned.
 */
using System;

namespace MMO.Shared.Simulation;

/// <summary>Observation consumed by <see cref="BenchmarkElevatorTransitionRoute.GetInput"/>.</summary>
public readonly struct BenchmarkElevatorRouteObservation
{
    public BenchmarkElevatorRouteObservation(
        ulong worldFrameServerTick,
        ulong entityServerTick,
        int positionXMillimetres,
        int positionYMillimetres,
        int positionZMillimetres,
        MovementStateFlags movementFlags)
    {
        WorldFrameServerTick = worldFrameServerTick;
        EntityServerTick = entityServerTick;
        PositionXMillimetres = positionXMillimetres;
        PositionYMillimetres = positionYMillimetres;
        PositionZMillimetres = positionZMillimetres;
        MovementFlags = movementFlags;
    }

    public ulong WorldFrameServerTick { get; }
    public ulong EntityServerTick { get; }
    public int PositionXMillimetres { get; }
    public int PositionYMillimetres { get; }
    public int PositionZMillimetres { get; }
    public MovementStateFlags MovementFlags { get; }
}

/// <summary>Mutable per-participant benchmark route state.</summary>
public struct BenchmarkElevatorRouteState
{
    public BenchmarkElevatorRouteStage Stage;
    public BenchmarkElevatorRouteFailure Failure;
    /// <summary>
    /// World-frame tick at which the current stage, or the failure, was entered; Elapsed measures
    /// stage timeouts from it.
    /// </summary>
    public ulong StageStartedWorldFrameTick;
    public ulong LastObservedWorldFrameTick;
    /// <summary>
    /// Elevator period in which this participant may first board; fixed on the first call in
    /// WaitingForLowerWindow and marked set by HasScheduledPeriod.
    /// </summary>
    public ulong ScheduledPeriodIndex;
    public bool HasObservedWorldFrameTick;
    public bool HasScheduledPeriod;
    public bool JumpIssued;

    public bool IsComplete => Stage == BenchmarkElevatorRouteStage.Complete;
    public bool IsFailed => Stage == BenchmarkElevatorRouteStage.Failed;
}

/// <summary>
/// Deterministic elevator transition route. It never selects abilities.
/// Every invalid observation becomes a terminal fault.
/// </summary>
public static class BenchmarkElevatorTransitionRoute
{
    /// <summary>
    /// Positions within 240 mm count as reached: Axis outputs zero there, and ramp alignment uses
    /// the same tolerance.
    /// </summary>
    private const int PositionDeadZoneMillimetres = 240;
    private const int UpperPlatformApproachZMillimetres = 9_800;
    private const int UpperRampJumpXMillimetres = -11_500;
    private const int UpperRampJumpZMillimetres = 9_500;
    private const int ContinuedLowerZMillimetres = 11_000;

    /// <summary>
    /// Stage limits in world-frame ticks since entering the stage; a stage fails once Elapsed
    /// exceeds its limit.
    /// </summary>
    private const ulong LowerBoardTimeoutTicks = 120UL;
    private const ulong UpperExitTimeoutTicks = 150UL;
    private const ulong RampAlignmentTimeoutTicks = 240UL;
    private const ulong UpperBoardTimeoutTicks = 120UL;
    private const ulong LowerExitTimeoutTicks = 150UL;
    private const ulong MaximumRideTicks = 480UL;

    /// <summary>
    /// Windows in elevator phase ticks: the ramp jump fires at phases 300 to 310 inclusive, and
    /// lower boarding may start at phases 0 to 10.
    /// </summary>
    private const int UpperJumpWindowStartTick = 300;
    private const int UpperJumpWindowEndTick = 310;
    private const int LowerStartWindowEndTick = 10;

    public static MovementInput GetInput(
        ushort participantOrdinal,
        ref BenchmarkElevatorRouteState state,
        in BenchmarkElevatorRouteObservation observation)
    {
        var serverTick = observation.WorldFrameServerTick;
        var x = observation.PositionXMillimetres;
        var y = observation.PositionYMillimetres;
        var z = observation.PositionZMillimetres;

        // Ordinals are 1-based up to the scenario's participant cap. Validation runs before the
        // terminal check, so even a Complete state is overwritten with a failure on a bad ordinal,
        // a future-dated sample or a tick that goes backwards.
        if (participantOrdinal == 0 || participantOrdinal > BenchmarkScenarioManifest.ElevatorTransitionLoad.MaximumParticipants)
        {
            Fail(ref state, BenchmarkElevatorRouteFailure.InvalidParticipant, serverTick);
            return Idle();
        }
        if (observation.EntityServerTick > serverTick)
        {
            Fail(ref state, BenchmarkElevatorRouteFailure.FutureDatedEntitySample, serverTick);
            return Idle();
        }
        // Equal ticks are accepted; only a tick strictly earlier than the last one seen fails.
        if (state.HasObservedWorldFrameTick && serverTick < state.LastObservedWorldFrameTick)
        {
            Fail(ref state, BenchmarkElevatorRouteFailure.NonMonotonicServerTick, serverTick);
            return Idle();
        }

        // The tick is recorded before the terminal check, so monotonicity is still enforced after
        // the route ends.
        state.HasObservedWorldFrameTick = true;
        state.LastObservedWorldFrameTick = serverTick;
        if (state.IsComplete || state.IsFailed)
        {
            return Idle();
        }

        // Only elevator 0 is used. An observation passes only if IsValidMovementBaseHandle accepts
        // its base handle and that handle is either 0, which later stages treat as being off the
        // elevator, or elevator 0's handle.
        var elevator = CombatLabArena.GetElevator(0);
        var controllableElevatorBase =
            CombatLabArena.GetElevatorMovementBaseHandle(0);
        var observedBase = MovementBaseState.GetHandle(observation.MovementFlags);
        if (!CombatLabArena.IsValidMovementBaseHandle(observedBase) ||
            observedBase != 0 && observedBase != controllableElevatorBase)
        {
            Fail(ref state, BenchmarkElevatorRouteFailure.ImpossibleBase, serverTick);
            return Idle();
        }

        // Position within the elevator cycle, shifted by the elevator's phase offset; both waiting
        // stages key off it.
        var phase = GetPhaseTick(elevator, serverTick);
        if (state.Stage == BenchmarkElevatorRouteStage.WaitingForLowerWindow)
        {
            // Participants 1 to 5 get offsets 0 to 4, participant 6 wraps back to 0, and so on.
            var trafficIndex = (participantOrdinal - 1) % 5;
            var currentPeriod = serverTick / (ulong)elevator.PeriodTicks;
            if (!state.HasScheduledPeriod)
            {
                // Participants are spread over five consecutive lower windows. A station that
                // arrives after the lower window of the current period starts from the next one.
                state.ScheduledPeriodIndex = currentPeriod +
                    (phase <= LowerStartWindowEndTick ? 0UL : 1UL) +
                    (ulong)trafficIndex;
                state.HasScheduledPeriod = true;
            }

            // Example with PeriodTicks 600 and zero offset: participant 3 first seen at tick 1,205
            // has currentPeriod 2 and phase 5, so it is scheduled for period 2 + 0 + 2 = 4 and
            // boards at ticks 2,400 to 2,410. A later period also qualifies, so missing a window
            // only delays boarding.
            if (currentPeriod >= state.ScheduledPeriodIndex && phase <= LowerStartWindowEndTick)
            {
                Enter(ref state, BenchmarkElevatorRouteStage.BoardingLower, serverTick);
                return MoveToward(x, z, elevator.CentreXMillimetres, elevator.CentreZMillimetres);
            }

            return Idle();
        }

        if (state.Stage == BenchmarkElevatorRouteStage.BoardingLower)
        {
            // Boarding is detected only by the observed base turning into the elevator; position
            // is not checked.
            if (observedBase == controllableElevatorBase)
            {
                Enter(ref state, BenchmarkElevatorRouteStage.RidingUp, serverTick);
                return Idle();
            }
            if (Elapsed(ref state, serverTick) > LowerBoardTimeoutTicks)
            {
                Fail(ref state, BenchmarkElevatorRouteFailure.LowerBoardTimeout, serverTick);
                return Idle();
            }
            return MoveToward(x, z, elevator.CentreXMillimetres, elevator.CentreZMillimetres);
        }

        if (state.Stage == BenchmarkElevatorRouteStage.RidingUp)
        {
            if (observedBase != controllableElevatorBase)
            {
                Fail(ref state, BenchmarkElevatorRouteFailure.LostBaseDuringAscent, serverTick);
                return Idle();
            }
            // Arrival at the top needs an exact match with MaximumTopMillimetres, not a threshold.
            if (y == elevator.MaximumTopMillimetres)
            {
                Enter(ref state, BenchmarkElevatorRouteStage.ExitingUpper, serverTick);
                return StrafeRight();
            }
            // Exceeding the ride limit is reported with the same LostBaseDuringAscent reason; idle
            // input is returned either way.
            if (Elapsed(ref state, serverTick) > MaximumRideTicks)
            {
                Fail(ref state, BenchmarkElevatorRouteFailure.LostBaseDuringAscent, serverTick);
            }
            return Idle();
        }

        if (state.Stage == BenchmarkElevatorRouteStage.ExitingUpper)
        {
            // The exit counts once the participant stands on no base, is still at top height and
            // is past the elevator's +X edge. Dropping more than 100 mm below the top counts as a
            // failed exit.
            if (observedBase == 0 && y == elevator.MaximumTopMillimetres &&
                x > elevator.CentreXMillimetres + elevator.HalfSizeXMillimetres)
            {
                Enter(ref state, BenchmarkElevatorRouteStage.MovingToRamp, serverTick);
                return MoveBackward();
            }
            if (y < elevator.MaximumTopMillimetres - 100 ||
                Elapsed(ref state, serverTick) > UpperExitTimeoutTicks)
            {
                Fail(ref state, BenchmarkElevatorRouteFailure.UpperExitTimeout, serverTick);
                return Idle();
            }
            return StrafeRight();
        }

        if (state.Stage == BenchmarkElevatorRouteStage.MovingToRamp)
        {
            // Heights below 5,000 mm on this walk, and below 4,800 mm in the next two stages, are
            // treated as a fall from the upper level.
            if (y < 5_000)
            {
                Fail(ref state, BenchmarkElevatorRouteFailure.FellFromUpperRoute, serverTick);
                return Idle();
            }
            // MoveBackward drives the second axis, which MoveToward uses for z, fully negative;
            // this stage lasts until z falls to 9,800 mm.
            if (z <= UpperPlatformApproachZMillimetres)
            {
                Enter(ref state, BenchmarkElevatorRouteStage.AligningOnRamp, serverTick);
                return MoveToward(x, z, UpperRampJumpXMillimetres, UpperRampJumpZMillimetres);
            }
            return MoveBackward();
        }

        if (state.Stage == BenchmarkElevatorRouteStage.AligningOnRamp)
        {
            if (y < 4_800)
            {
                Fail(ref state, BenchmarkElevatorRouteFailure.FellFromUpperRoute, serverTick);
                return Idle();
            }
            // Both axes must be within 240 mm of the jump spot, the same dead zone in which
            // MoveToward outputs zero.
            if (Within(x, UpperRampJumpXMillimetres, PositionDeadZoneMillimetres) &&
                Within(z, UpperRampJumpZMillimetres, PositionDeadZoneMillimetres))
            {
                Enter(ref state, BenchmarkElevatorRouteStage.WaitingForUpperWindow, serverTick);
                return Idle();
            }
            if (Elapsed(ref state, serverTick) > RampAlignmentTimeoutTicks)
            {
                Fail(ref state, BenchmarkElevatorRouteFailure.RampAlignmentTimeout, serverTick);
                return Idle();
            }
            return MoveToward(x, z, UpperRampJumpXMillimetres, UpperRampJumpZMillimetres);
        }

        if (state.Stage == BenchmarkElevatorRouteStage.WaitingForUpperWindow)
        {
            if (y < 4_800)
            {
                Fail(ref state, BenchmarkElevatorRouteFailure.FellFromUpperRoute, serverTick);
                return Idle();
            }
            // The jump fires on the first observation whose phase lands in 300 to 310; if
            // observations skip that whole window, the participant waits for the next cycle.
            if (phase is >= UpperJumpWindowStartTick and <= UpperJumpWindowEndTick)
            {
                Enter(ref state, BenchmarkElevatorRouteStage.JumpingFromRamp, serverTick);
                state.JumpIssued = true;
                return JumpForward();
            }
            // Steers back toward the jump spot, so drift while waiting is corrected; output is
            // zero inside the dead zone.
            return HoldPosition(x, z);
        }

        if (state.Stage == BenchmarkElevatorRouteStage.JumpingFromRamp)
        {
            // After the jump, input steers at the elevator centre until the base handle reports
            // the elevator.
            if (observedBase == controllableElevatorBase)
            {
                Enter(ref state, BenchmarkElevatorRouteStage.RidingDown, serverTick);
                return Idle();
            }
            if (Elapsed(ref state, serverTick) > UpperBoardTimeoutTicks)
            {
                Fail(ref state, BenchmarkElevatorRouteFailure.UpperBoardTimeout, serverTick);
                return Idle();
            }
            return MoveToward(x, z, elevator.CentreXMillimetres, elevator.CentreZMillimetres);
        }

        if (state.Stage == BenchmarkElevatorRouteStage.RidingDown)
        {
            if (observedBase != controllableElevatorBase)
            {
                Fail(ref state, BenchmarkElevatorRouteFailure.LostBaseDuringDescent, serverTick);
                return Idle();
            }
            // The bottom is also detected by an exact height match.
            if (y == elevator.MinimumTopMillimetres)
            {
                Enter(ref state, BenchmarkElevatorRouteStage.ExitingLower, serverTick);
                return MoveBackward();
            }
            if (Elapsed(ref state, serverTick) > MaximumRideTicks)
            {
                Fail(ref state, BenchmarkElevatorRouteFailure.LostBaseDuringDescent, serverTick);
            }
            return Idle();
        }

        if (state.Stage == BenchmarkElevatorRouteStage.ExitingLower)
        {
            // Dismount counts once the participant stands on no base, at ground height 0, and
            // beyond the elevator's -Z edge.
            if (observedBase == 0 && y == 0 &&
                z < elevator.CentreZMillimetres - elevator.HalfSizeZMillimetres)
            {
                Enter(ref state, BenchmarkElevatorRouteStage.ContinuingAfterDismount, serverTick);
                return MoveBackward();
            }
            if (Elapsed(ref state, serverTick) > LowerExitTimeoutTicks)
            {
                Fail(ref state, BenchmarkElevatorRouteFailure.LowerExitTimeout, serverTick);
                return Idle();
            }
            return MoveBackward();
        }

        if (state.Stage == BenchmarkElevatorRouteStage.ContinuingAfterDismount)
        {
            // Any base, or any height other than 0, after dismount fails with the LowerExitTimeout
            // reason.
            if (observedBase != 0 || y != 0)
            {
                Fail(ref state, BenchmarkElevatorRouteFailure.LowerExitTimeout, serverTick);
                return Idle();
            }
            // The route completes when z is 11,000 mm or less.
            if (z <= ContinuedLowerZMillimetres)
            {
                Enter(ref state, BenchmarkElevatorRouteStage.Complete, serverTick);
                return Idle();
            }
            return MoveBackward();
        }

        // Reached only for a stage value none of the branches handles; Complete and Failed have
        // already returned idle.
        throw new InvalidOperationException("Unknown elevator transition route stage.");
    }

    /// <summary>
    /// Yields 0..PeriodTicks-1 when the offset is not negative. Example: period 600, offset 50,
    /// tick 1,180 gives 1,180 % 600 = 580, plus 50 is 630, and 630 % 600 = 30.
    /// </summary>
    private static int GetPhaseTick(in ArenaElevator elevator, ulong serverTick) =>
        (int)(((long)(serverTick % (ulong)elevator.PeriodTicks) + elevator.PhaseOffsetTicks) %
            elevator.PeriodTicks);

    private static MovementInput MoveToward(int currentX, int currentZ, int targetX, int targetZ) =>
        new(Axis(targetX - currentX), Axis(targetZ - currentZ), 0, 0, MovementButtons.None);

    private static MovementInput HoldPosition(int currentX, int currentZ) =>
        MoveToward(currentX, currentZ, UpperRampJumpXMillimetres, UpperRampJumpZMillimetres);

    /// <summary>
    /// Returns full deflection outside the 240 mm dead zone and zero inside it; for example, -241
    /// gives short.MinValue and 240 gives 0.
    /// </summary>
    private static short Axis(int deltaMillimetres)
    {
        if (Math.Abs(deltaMillimetres) <= PositionDeadZoneMillimetres)
        {
            return 0;
        }

        return deltaMillimetres <= 0 ? short.MinValue : short.MaxValue;
    }

    private static MovementInput Idle() =>
        new(0, 0, 0, 0, MovementButtons.None);

    private static MovementInput StrafeRight() =>
        new(short.MaxValue, 0, 0, 0, MovementButtons.None);

    private static MovementInput MoveBackward() =>
        new(0, short.MinValue, 0, 0, MovementButtons.None);

    private static MovementInput JumpForward() =>
        new(0, short.MaxValue, 0, 0, MovementButtons.JumpPressed);

    private static bool Within(int value, int target, int tolerance) =>
        Math.Abs(value - target) <= tolerance;

    /// <summary>
    /// A tick earlier than the stage start returns ulong.MaxValue, which exceeds every limit, so
    /// any stage that checks a timeout fails at once.
    /// </summary>
    private static ulong Elapsed(ref BenchmarkElevatorRouteState state, ulong serverTick)
    {
        if (serverTick < state.StageStartedWorldFrameTick)
        {
            return ulong.MaxValue;
        }
        return serverTick - state.StageStartedWorldFrameTick;
    }

    /// <summary>
    /// Restarts the stage clock; transitions go through here so that timeouts measure from the
    /// moment of entry.
    /// </summary>
    private static void Enter(
        ref BenchmarkElevatorRouteState state,
        BenchmarkElevatorRouteStage stage,
        ulong serverTick)
    {
        state.Stage = stage;
        state.StageStartedWorldFrameTick = serverTick;
    }

    /// <summary>
    /// Later calls return idle, but a later invalid observation can still replace the stored reason
    /// and tick.
    /// </summary>
    private static void Fail(
        ref BenchmarkElevatorRouteState state,
        BenchmarkElevatorRouteFailure failure,
        ulong serverTick)
    {
        state.Stage = BenchmarkElevatorRouteStage.Failed;
        state.Failure = failure;
        state.StageStartedWorldFrameTick = serverTick;
    }
}
