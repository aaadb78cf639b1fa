/*
 * Blends between two positions along a cubic Hermite curve whose end slopes come from the snapshot
 * velocities, limited so the curve stays between the two positions.
 */
using System;
using MMO.Shared.Protocol;

namespace MMO.ClientCore;

/// <summary>
/// Shared continuous position model for remote render sampling.
/// </summary>
public static class RemoteKinematicInterpolation
{
    public static double InterpolatePosition(
        double olderPosition,
        double newerPosition,
        double olderVelocityPerTick,
        double newerVelocityPerTick,
        double tickSpan,
        double alpha)
    {
        var clampedAlpha = Math.Clamp(alpha, 0d, 1d);
        if (tickSpan <= 0)
        {
            return newerPosition;
        }

        var displacement = newerPosition - olderPosition;
        // With no net movement the older position is held, even if the velocities are non-zero; a
        // non-positive span jumps straight to the newer position.
        if (displacement == 0)
        {
            return olderPosition;
        }

        var displacementRate = displacement / tickSpan;
        var startVelocity = olderVelocityPerTick;
        var endVelocity = newerVelocityPerTick;
        // A velocity pointing against the net movement is zeroed. The pair is then scaled down
        // together if their sizes relative to the average rate exceed a combined radius of 3,
        // which keeps the curve monotone. Example: moving 100 over 4 ticks is 25 per tick, so
        // velocities of 75 and 75 give 3 and 3, a squared sum of 18, and both are scaled by √0.5
        // to about 53.
        if (startVelocity * displacementRate <= 0)
        {
            startVelocity = 0;
        }
        if (endVelocity * displacementRate <= 0)
        {
            endVelocity = 0;
        }

        var normalizedStartVelocity = startVelocity / displacementRate;
        var normalizedEndVelocity = endVelocity / displacementRate;
        var normalizedVelocityMagnitudeSquared =
            normalizedStartVelocity * normalizedStartVelocity +
            normalizedEndVelocity * normalizedEndVelocity;
        const double maximumNormalizedVelocityMagnitudeSquared = 9;
        if (normalizedVelocityMagnitudeSquared > maximumNormalizedVelocityMagnitudeSquared)
        {
            var magnitudeCap =
                Math.Sqrt(maximumNormalizedVelocityMagnitudeSquared / normalizedVelocityMagnitudeSquared);
            startVelocity *= magnitudeCap;
            endVelocity *= magnitudeCap;
        }

        var alphaSquared = clampedAlpha * clampedAlpha;
        var alphaCubed = alphaSquared * clampedAlpha;
        // These are the Hermite basis weights; alpha 0 returns the older position and alpha 1 the
        // newer.
        var startWeight = 2 * alphaCubed - 3 * alphaSquared + 1;
        var startVelocityWeight = alphaCubed - 2 * alphaSquared + clampedAlpha;
        var endWeight = -2 * alphaCubed + 3 * alphaSquared;
        var endVelocityWeight = alphaCubed - alphaSquared;

        return startWeight * olderPosition +
               startVelocityWeight * startVelocity * tickSpan +
               endWeight * newerPosition +
               endVelocityWeight * endVelocity * tickSpan;
    }
}
