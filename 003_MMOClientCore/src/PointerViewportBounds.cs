using System.Runtime.CompilerServices;

namespace MMO.ClientCore;

/// <summary>
/// Pure, deterministic geometry primitives shared by native interaction and presentation logic.
/// </summary>
public static class PointerViewportBounds
{
    /// <summary>
    /// Tests whether a finite top-left pixel-space coordinate falls within an axis-aligned
    /// viewport of the specified size. The viewport is inclusive at the origin and exclusive
    /// at its maximum width and height. Non-finite coordinates are rejected.
    /// </summary>
    /// <param name="x">Horizontal coordinate, measured from the left edge.</param>
    /// <param name="y">Vertical coordinate, measured from the top edge.</param>
    /// <param name="width">Physical viewport width in pixels; caller provides validation.</param>
    /// <param name="height">Physical viewport height in pixels; caller provides validation.</param>
    /// <returns><c>true</c> if both coordinates are finite and within the viewport bounds.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool ContainsFinite(float x, float y, int width, int height)
    {
        // NaN fails the IsFinite check. The origin is inclusive and width and height are
        // exclusive, so a width of 0 rejects every point.
        return float.IsFinite(x) &&
               float.IsFinite(y) &&
               x >= 0 &&
               y >= 0 &&
               x < width &&
               y < height;
    }
}
