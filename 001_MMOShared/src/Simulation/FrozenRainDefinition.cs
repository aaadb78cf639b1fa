using System;

namespace MMO.Shared.Simulation;

/// <summary>
/// Canonical authored fields for Frozen Rain.
/// </summary>
public static class FrozenRainDefinition
{
    public const ushort DurationTicks = 180;
    public const ushort DamageIntervalTicks = 30;
    public const ushort SlowDurationTicks = 60;
    /// <summary>
    /// Cooldown equals the effect duration, so only one Frozen Rain field per caster can be active
    /// at a time.
    /// </summary>
    public const ushort CooldownTicks = DurationTicks;

    public const ushort DamagePerTick = 1;
    public const ushort MovementSpeedPermille = 300;

    // Five metres with exact inclusive boundary behaviour, including target cylinder edge.
    public const int RadiusMillimetres = 5000;
    public const int MaximumCastRangeMillimetres = 25000;

    // Surface height and 2.0 metres above/below the impact centre; exactly 2.0 metres valid.
    public const int VerticalToleranceMillimetres = 2000;

    public const int TargetGroundToleranceMillimetres = 1000;

    public static bool ContainsTarget(
        int centreXMillimetres,
        int centreYMillimetres,
        int centreZMillimetres,
        int targetXMillimetres,
        int targetYMillimetres,
        int targetZMillimetres,
        int targetRadiusMillimetres)
    {
        // Vertical check comes first and is inclusive: a height difference of exactly 2000 passes,
        // 2001 fails.
        if (Math.Abs(targetYMillimetres - centreYMillimetres) > VerticalToleranceMillimetres)
            return false;

        // Deltas are widened to long so squaring extreme int coordinates cannot overflow.
        var deltaX = (long)targetXMillimetres - centreXMillimetres;
        var deltaZ = (long)targetZMillimetres - centreZMillimetres;
        // Target radius is added to the area radius, so a 500 mm target whose centre is 5500 mm
        // away is still hit.
        var effectiveRadius = RadiusMillimetres + targetRadiusMillimetres;
        return deltaX * deltaX + deltaZ * deltaZ <= (long)effectiveRadius * effectiveRadius;
    }
}
