namespace MMO.ClientCore;

/// <summary>
/// Client estimate of the server simulation tick. It is seeded by ServerHello, advances one tick
/// per sent input, and is hard-corrected to the authoritative snapshot tick whenever the two differ
/// by more than the allowed clock error.
/// </summary>
public sealed class ServerTickEstimator
{
    /// <summary>The whole estimated tick; zero before the first seed.</summary>
    public ulong EstimatedTick => (ulong)Math.Floor(EstimatedTickPrecise);
    public double EstimatedTickPrecise { get; private set; }
    /// <summary>Increments on every hard correction.</summary>
    public uint HardCorrectionRevision { get; private set; }
    /// <summary>Authoritative tick minus the estimate it replaced, at the latest hard correction.</summary>
    public double LastCorrectionTicks { get; private set; }

    public void Seed(ulong serverTick)
    {
        EstimatedTickPrecise = serverTick;
    }

    public void AdvanceOneTick()
    {
        EstimatedTickPrecise += 1.0;
    }

    public void Observe(ulong authoritativeTick, double allowanceTicks)
    {
        double error = authoritativeTick - EstimatedTickPrecise;
        if (Math.Abs(error) <= allowanceTicks) return;
        EstimatedTickPrecise = authoritativeTick;
        LastCorrectionTicks = error;
        HardCorrectionRevision++;
    }
}
