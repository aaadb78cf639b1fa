namespace MMO.ClientCore;

/// <summary>
/// Selects the non-rewindable clock used for local interaction presentation.
/// When no locally predicted movement is ready, fall back to the authoritative
/// estimated-server clock instead of the delayed remote snapshot clock.
/// </summary>
public static class LocalInteractionPresentationClock
{
    public static double Select(
        bool hasPredictedLocalMovement,
        ulong predictedLocalSimulationTick,
        double estimatedServerTick)
    {
        // A ulong tick is widened to double, so very large tick values lose precision.
        return hasPredictedLocalMovement ? predictedLocalSimulationTick : estimatedServerTick;
    }
}
