/*
 * Turns one frame's vertical scroll into a new camera distance: non-finite input is rejected, the
 * delta is normalised to wheel steps and capped, then the distance moves a fixed amount per step
 * and is clamped to the allowed range.
 */
namespace MMO.ClientCore;

/// <summary>
/// Converts mouse-wheel input into a clamped camera distance.
/// </summary>
public static class CameraZoomDistance
{
    public const float MetresPerWheelStep = 0.8f;
    private const float WindowsWheelDeltaPerStep = 120f;
    private const float PlatformDeltaThreshold = 10f;
    private const float MaximumStepsPerFrame = 3f;

    public static float ApplyScroll(float currentDistance, float scrollDeltaY, float minimumDistance, float maximumDistance)
    {
        if (!float.IsFinite(currentDistance) ||
            !float.IsFinite(scrollDeltaY) ||
            !float.IsFinite(minimumDistance) ||
            !float.IsFinite(maximumDistance))
        {
            // Any non-finite argument leaves the distance unchanged.
            return currentDistance;
        }

        // Ordering the bounds here means swapped minimum and maximum arguments still clamp
        // correctly.
        float lower = System.Math.Min(minimumDistance, maximumDistance);
        float upper = System.Math.Max(minimumDistance, maximumDistance);

        // Large deltas are raw Windows wheel units; small ones are already steps.
        float steps = System.Math.Abs(scrollDeltaY) >= PlatformDeltaThreshold
            ? scrollDeltaY / WindowsWheelDeltaPerStep
            : scrollDeltaY;
        // Example: a raw delta of 360 becomes 3 steps, while 600 becomes 5 and is capped to 3, so
        // one frame moves the camera at most 2.4 metres.
        steps = System.Math.Max(-MaximumStepsPerFrame, System.Math.Min(MaximumStepsPerFrame, steps));

        // A positive scroll shortens the distance, which zooms in.
        float target = currentDistance - steps * MetresPerWheelStep;
        return System.Math.Max(lower, System.Math.Min(upper, target));
    }
}
