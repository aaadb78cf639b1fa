/*
 * Byte-sized stages and failure reasons for a benchmark route through an elevator.
 */
namespace MMO.Shared.Simulation
{
    /// <summary>
    /// Complete and Failed are the last two ordinals, following the eleven route stages.
    /// </summary>
    public enum BenchmarkElevatorRouteStage : byte
    {
        WaitingForLowerWindow = 0,
        BoardingLower = 1,
        RidingUp = 2,
        ExitingUpper = 3,
        MovingToRamp = 4,
        AligningOnRamp = 5,
        WaitingForUpperWindow = 6,
        JumpingFromRamp = 7,
        RidingDown = 8,
        ExitingLower = 9,
        ContinuingAfterDismount = 10,
        Complete = 11,
        Failed = 12
    }

    /// <summary>
    /// None is zero, so an unset failure reads as no failure.
    /// </summary>
    public enum BenchmarkElevatorRouteFailure : byte
    {
        None = 0,
        InvalidParticipant = 1,
        NonMonotonicServerTick = 2,
        LowerBoardTimeout = 3,
        LostBaseDuringAscent = 4,
        UpperExitTimeout = 5,
        FellFromUpperRoute = 6,
        RampAlignmentTimeout = 7,
        UpperBoardTimeout = 8,
        LostBaseDuringDescent = 9,
        LowerExitTimeout = 10,
        ImpossibleBase = 11,
        FutureDatedEntitySample = 12
    }
}
