/*
 * Defines the axe swipe's timing and its hit shape: a 45-degree wedge reaching 7.2 m in front of
 * the caster, plus a height band that allows small drops and rises up to a 52-degree slope. Hit
 * tests go through AxeSwipeHitQuery, which stores the caster origin and the sine and cosine of its
 * yaw once, so one query can test many targets. IntersectsTarget rotates each target into the
 * caster's right/forward frame and checks the height band. It then tests the target centre against
 * the wedge and, failing that, tests the target circle against the nearer straight edge. The
 * surface-point and fill-radius helpers map clamped 0..1 progress onto the same arc.
 */
using System;

namespace MMO.Shared.Simulation;

/// <summary>
/// Canonical Axe Swipe geometry. Hit and preview geometry is the 45-degree, 7.2-metre arc.
/// </summary>
public static class AxeSwipeDefinition
{
    public const ushort TelegraphTicks = 60;
    public const ushort ImpactPresentationTicks = 6;
    public const ushort RecoveryTicks = 24;
    public const ushort CooldownTicks = 90;

    public const int InnerRadiusMillimetres = 0;
    public const int OuterRadiusMillimetres = 7_200;
    public const int ReachMillimetres = OuterRadiusMillimetres;
    public const double ArcAngleDegrees = 45.0;
    public const double HalfArcAngleDegrees = ArcAngleDegrees * 0.5;
    public const double MaximumAscendingSlopeDegrees = 52.0;
    public const int MaximumDescendingSurfaceDropMillimetres = 220;
    public const ushort Damage = 5;

    private const double DegreesToRadians = Math.PI / 180.0;
    /// <summary>
    /// Computed once at type load. The ascending check compares squared rise against squared
    /// horizontal distance times this tangent squared, so no square root is needed.
    /// </summary>
    private static readonly double MaximumAscendingSlopeTangent =
        Math.Tan(MaximumAscendingSlopeDegrees * DegreesToRadians);

    public static AxeSwipeHitQuery CreateHitQuery(
        int originXMillimetres,
        int originYMillimetres,
        int originZMillimetres,
        ushort yaw) =>
        new(originXMillimetres, originYMillimetres, originZMillimetres, yaw);

    /// <summary>
    /// One-off form of the hit test: each call builds a fresh query and recomputes the yaw sine and
    /// cosine, so a caller testing many targets can reuse a query from CreateHitQuery instead.
    /// </summary>
    public static bool ContainsTarget(
        int originXMillimetres,
        int originYMillimetres,
        int originZMillimetres,
        ushort yaw,
        int targetXMillimetres,
        int targetYMillimetres,
        int targetZMillimetres,
        int targetRadiusMillimetres) =>
        CreateHitQuery(
            originXMillimetres,
            originYMillimetres,
            originZMillimetres,
            yaw).IntersectsTarget(
                targetXMillimetres,
                targetYMillimetres,
                targetZMillimetres,
                targetRadiusMillimetres);

    /// <summary>
    /// Downward targets pass while they are at most 220 mm below the origin, whatever their
    /// distance. Upward targets pass while rise ≤ tan(52°) × horizontal distance. Example: at 1,000
    /// mm horizontal distance, tan 52° ≈ 1.28, so a rise of up to about 1,280 mm passes.
    /// </summary>
    public static bool IsWithinProjectedSurfaceBand(
        int originYMillimetres,
        int targetYMillimetres,
        double horizontalDistanceSquaredMillimetres)
    {
        // Widened to long so the subtraction cannot overflow for extreme int coordinates.
        var signedRise = (long)targetYMillimetres - originYMillimetres;
        if (signedRise < 0)
        {
            return signedRise >= -MaximumDescendingSurfaceDropMillimetres;
        }

        // A negative squared distance cannot come from a real distance, so it is rejected
        // outright.
        if (horizontalDistanceSquaredMillimetres < 0.0)
        {
            return false;
        }

        var rise = (double)signedRise;
        var allowedRiseSquared =
            horizontalDistanceSquaredMillimetres
            * MaximumAscendingSlopeTangent
            * MaximumAscendingSlopeTangent;
        return (rise * rise) <= allowedRiseSquared;
    }

    /// <summary>
    /// Maps angle and radial progress in 0..1 to a point on the arc in the caster's local frame.
    /// The angle runs from -22.5° to +22.5° and the radius from inner to outer. Example: (0.5, 1.0)
    /// gives angle 0°, so right = 0 and forward = 7,200 mm.
    /// </summary>
    public static void GetLocalSurfacePointMillimetres(
        double angleProgress,
        double radialProgress,
        out double localRightMillimetres,
        out double localForwardMillimetres)
    {
        var clampedAngle = NormalizeUnitProgress(angleProgress);
        var clampedRadius = NormalizeUnitProgress(radialProgress);
        var angleDegrees = -HalfArcAngleDegrees + ArcAngleDegrees * clampedAngle;
        var radius = InnerRadiusMillimetres +
            (OuterRadiusMillimetres - InnerRadiusMillimetres) * clampedRadius;
        var angleRadians = angleDegrees * DegreesToRadians;
        localRightMillimetres = Math.Sin(angleRadians) * radius;
        localForwardMillimetres = Math.Cos(angleRadians) * radius;
    }

    /// <summary>
    /// Linear radius for a growing fill; for example, progress 0.25 gives 0 + 7,200 × 0.25 = 1,800
    /// mm.
    /// </summary>
    public static double GetFillRadiusMillimetres(double progress)
    {
        var clampedProgress = NormalizeUnitProgress(progress);
        return InnerRadiusMillimetres +
            (OuterRadiusMillimetres - InnerRadiusMillimetres) * clampedProgress;
    }

    /// <summary>
    /// Clamps to [0, 1]. NaN and non-positive values become 0, and values at or above 1 become 1.
    /// </summary>
    private static double NormalizeUnitProgress(double value)
    {
        if (double.IsNaN(value) || value <= 0.0)
        {
            return 0.0;
        }

        return value < 1.0 ? value : 1.0;
    }
}

public readonly struct AxeSwipeHitQuery
{
    /// <summary>
    /// With these values the wedge test can compare |right|·cos against forward·sin, which is the
    /// same as |right|/forward ≤ tan 22.5°, with no per-target inverse trig.
    /// </summary>
    private static readonly double HalfAngleRadians =
        AxeSwipeDefinition.HalfArcAngleDegrees * (Math.PI / 180.0);
    private static readonly double HalfAngleSin = Math.Sin(HalfAngleRadians);
    private static readonly double HalfAngleCos = Math.Cos(HalfAngleRadians);

    private readonly int _originXMillimetres;
    private readonly int _originYMillimetres;
    private readonly int _originZMillimetres;
    private readonly double _yawSin;
    private readonly double _yawCos;

    internal AxeSwipeHitQuery(
        int originXMillimetres,
        int originYMillimetres,
        int originZMillimetres,
        ushort yaw)
    {
        _originXMillimetres = originXMillimetres;
        _originYMillimetres = originYMillimetres;
        _originZMillimetres = originZMillimetres;

        // Yaw is a 16-bit binary angle in which 65,536 units make one full turn, so 16,384 units
        // is 90 degrees.
        const double angleUnitsToRadians = Math.PI * 2.0 / 65_536.0;
        var angleRadians = yaw * angleUnitsToRadians;
        _yawSin = Math.Sin(angleRadians);
        _yawCos = Math.Cos(angleRadians);
    }

    public bool IntersectsTarget(
        int targetXMillimetres,
        int targetYMillimetres,
        int targetZMillimetres,
        int targetRadiusMillimetres)
    {
        // A negative radius never intersects.
        if (targetRadiusMillimetres < 0)
        {
            return false;
        }

        var deltaX = (double)targetXMillimetres - _originXMillimetres;
        var deltaZ = (double)targetZMillimetres - _originZMillimetres;

        // Rotate the world delta into the caster's local right/forward frame.
        var rightProjection = deltaX * _yawCos - deltaZ * _yawSin;
        var forwardProjection = deltaX * _yawSin + deltaZ * _yawCos;
        // Rotation preserves length, so this is the plain horizontal distance squared; height is
        // judged only by the surface band check.
        var squaredDistance =
            rightProjection * rightProjection + forwardProjection * forwardProjection;
        if (!AxeSwipeDefinition.IsWithinProjectedSurfaceBand(
                _originYMillimetres,
                targetYMillimetres,
                squaredDistance))
        {
            return false;
        }

        // The reach is widened by the target radius, so a target whose centre lies inside the
        // wedge angle hits while its centre is within 7,200 mm plus its radius.
        var queryRadius = (double)AxeSwipeDefinition.OuterRadiusMillimetres + targetRadiusMillimetres;

        // Target centre inside the wedge, within the reach extended by the target radius.
        if (forwardProjection >= 0.0 &&
            Math.Abs(rightProjection) * HalfAngleCos <=
            forwardProjection * HalfAngleSin &&
            squaredDistance <= queryRadius * queryRadius)
        {
            return true;
        }

        // Otherwise test the target circle against the nearer straight wedge edge.
        var edgeDirectionRight = rightProjection < 0.0 ? -HalfAngleSin : HalfAngleSin;
        var edgeDirectionForward = HalfAngleCos;

        var alongEdge = Math.Clamp(
            rightProjection * edgeDirectionRight +
            forwardProjection * edgeDirectionForward,
            0.0,
            AxeSwipeDefinition.OuterRadiusMillimetres);
        var nearestRightProjection = rightProjection - edgeDirectionRight * alongEdge;
        var nearestForwardProjection = forwardProjection - edgeDirectionForward * alongEdge;
        var targetRadius = (double)targetRadiusMillimetres;
        var squaredTargetRadius = targetRadius * targetRadius;
        return nearestRightProjection * nearestRightProjection +
            nearestForwardProjection * nearestForwardProjection <= squaredTargetRadius;
    }
}
