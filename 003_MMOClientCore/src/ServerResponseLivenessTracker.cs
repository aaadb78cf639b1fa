namespace MMO.ClientCore;

/// <summary>
/// Tracks when the server last answered, from the count of validated server datagrams. Only a
/// count that grew since the last observation refreshes the response time.
/// </summary>
public sealed class ServerResponseLivenessTracker
{
    private ulong _validatedDatagrams;

    public double LastResponseAt { get; private set; }

    /// <summary>
    /// Starts a new liveness window, for example at the start of a connection attempt, so a
    /// timeout measures time since this call.
    /// </summary>
    public void Reset(ulong validatedDatagrams, double now)
    {
        _validatedDatagrams = validatedDatagrams;
        LastResponseAt = now;
    }

    /// <summary>
    /// Returns true when the validated count grew; the response time then becomes now. An equal
    /// or smaller count leaves the state unchanged.
    /// </summary>
    public bool Observe(ulong validatedDatagrams, double now)
    {
        if (validatedDatagrams <= _validatedDatagrams)
        {
            return false;
        }

        _validatedDatagrams = validatedDatagrams;
        LastResponseAt = now;
        return true;
    }

    /// <summary>
    /// True once at least timeoutSeconds have passed since the last response.
    /// </summary>
    public bool HasTimedOut(double now, double timeoutSeconds)
    {
        return now - LastResponseAt >= timeoutSeconds;
    }
}
