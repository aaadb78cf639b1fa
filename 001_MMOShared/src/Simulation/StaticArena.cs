/*
 * Declares immutable, millimetre-based value types for authored arena pieces: boxes, cylinders,
 * ramps, timed elevators, ladders, portals, teleporters and doors. PortalTraversal carries a
 * position, a signed yaw delta and a momentum flag. The constructors store their arguments as
 * given, with no validation. BenchmarkWorldManifest appends every stored field of the eight arena
 * piece types to its content hash in constructor order, so a new field changes that hash only once
 * it is appended there as well. PortalTraversal is not part of that hash.
 */
namespace MMO.Shared.Simulation;

/// <summary>
/// Bounded on all three axes by a minimum and maximum per axis, with no check that the minimum is
/// the smaller. Purpose is hashed as a single byte.
/// </summary>
public readonly struct ArenaBox
{
    public ArenaBox(
        int minimumXMillimetres,
        int maximumXMillimetres,
        int minimumYMillimetres,
        int maximumYMillimetres,
        int minimumZMillimetres,
        int maximumZMillimetres,
        ArenaSolidPurpose purpose)
    {
        MinimumXMillimetres = minimumXMillimetres;
        MaximumXMillimetres = maximumXMillimetres;
        MinimumYMillimetres = minimumYMillimetres;
        MaximumYMillimetres = maximumYMillimetres;
        MinimumZMillimetres = minimumZMillimetres;
        MaximumZMillimetres = maximumZMillimetres;
        Purpose = purpose;
    }

    public int MinimumXMillimetres { get; }
    public int MaximumXMillimetres { get; }
    public int MinimumYMillimetres { get; }
    public int MaximumYMillimetres { get; }
    public int MinimumZMillimetres { get; }
    public int MaximumZMillimetres { get; }
    public ArenaSolidPurpose Purpose { get; }
}

/// <summary>
/// The centre has only X and Z, and the height is given as a Y span, so the radius applies around
/// the centre in the X/Z plane.
/// </summary>
public readonly struct ArenaCylinder
{
    public ArenaCylinder(int centreXMillimetres, int centreZMillimetres,
        int radiusMillimetres, int minimumYMillimetres, int maximumYMillimetres)
    {
        CentreXMillimetres = centreXMillimetres;
        CentreZMillimetres = centreZMillimetres;
        RadiusMillimetres = radiusMillimetres;
        MinimumYMillimetres = minimumYMillimetres;
        MaximumYMillimetres = maximumYMillimetres;
    }

    public int CentreXMillimetres { get; }
    public int CentreZMillimetres { get; }
    public int RadiusMillimetres { get; }
    public int MinimumYMillimetres { get; }
    public int MaximumYMillimetres { get; }
}

/// <summary>
/// The footprint is given as half extents, so the full size is twice each value; a half-length of
/// 4_000 means 8_000 long.
/// </summary>
public readonly struct ArenaRamp
{
    public ArenaRamp(int centreXMillimetres, int centreZMillimetres,
        int halfWidthMillimetres, int halfLengthMillimetres,
        int minimumYMillimetres, int maximumYMillimetres, ushort uphillYaw)
    {
        CentreXMillimetres = centreXMillimetres;
        CentreZMillimetres = centreZMillimetres;
        HalfWidthMillimetres = halfWidthMillimetres;
        HalfLengthMillimetres = halfLengthMillimetres;
        MinimumYMillimetres = minimumYMillimetres;
        MaximumYMillimetres = maximumYMillimetres;
        UphillYaw = uphillYaw;
    }

    public int CentreXMillimetres { get; }
    public int CentreZMillimetres { get; }
    public int HalfWidthMillimetres { get; }
    public int HalfLengthMillimetres { get; }
    public int MinimumYMillimetres { get; }
    public int MaximumYMillimetres { get; }
    public ushort UphillYaw { get; }
}

/// <summary>
/// Vertical positions are given as top-surface heights plus a platform thickness; the timing fields
/// are ushort tick counts.
/// </summary>
public readonly struct ArenaElevator
{
    public ArenaElevator(
        int centreXMillimetres,
        int centreZMillimetres,
        int halfSizeXMillimetres,
        int halfSizeZMillimetres,
        int minimumTopMillimetres,
        int maximumTopMillimetres,
        int platformThicknessMillimetres,
        ushort dwellTicks,
        ushort travelTicks,
        ushort phaseOffsetTicks)
    {
        CentreXMillimetres = centreXMillimetres;
        CentreZMillimetres = centreZMillimetres;
        HalfSizeXMillimetres = halfSizeXMillimetres;
        HalfSizeZMillimetres = halfSizeZMillimetres;
        MinimumTopMillimetres = minimumTopMillimetres;
        MaximumTopMillimetres = maximumTopMillimetres;
        PlatformThicknessMillimetres = platformThicknessMillimetres;
        DwellTicks = dwellTicks;
        TravelTicks = travelTicks;
        PhaseOffsetTicks = phaseOffsetTicks;
    }

    public int CentreXMillimetres { get; }
    public int CentreZMillimetres { get; }
    public int HalfSizeXMillimetres { get; }
    public int HalfSizeZMillimetres { get; }
    public int MinimumTopMillimetres { get; }
    public int MaximumTopMillimetres { get; }
    public int PlatformThicknessMillimetres { get; }
    public ushort DwellTicks { get; }
    public ushort TravelTicks { get; }
    public ushort PhaseOffsetTicks { get; }
    /// <summary>
    /// Two dwell spans plus two travel spans: dwell 60 and travel 120 give (60 + 120) * 2 = 360
    /// ticks. The ushort sum is computed as int, so even 65535 + 65535 doubled, 262140, cannot
    /// overflow. Being derived, this value is not hashed.
    /// </summary>
    public int PeriodTicks => (DwellTicks + TravelTicks) * 2;
}

public readonly struct ArenaLadder
{
    public ArenaLadder(
        int centreXMillimetres,
        int centreZMillimetres,
        int halfSizeXMillimetres,
        int halfSizeZMillimetres,
        int minimumYMillimetres,
        int maximumYMillimetres,
        ushort climbFacingYaw = 0)
    {
        CentreXMillimetres = centreXMillimetres;
        CentreZMillimetres = centreZMillimetres;
        HalfSizeXMillimetres = halfSizeXMillimetres;
        HalfSizeZMillimetres = halfSizeZMillimetres;
        MinimumYMillimetres = minimumYMillimetres;
        MaximumYMillimetres = maximumYMillimetres;
        ClimbFacingYaw = climbFacingYaw;
    }

    public int CentreXMillimetres { get; }
    public int CentreZMillimetres { get; }
    public int HalfSizeXMillimetres { get; }
    public int HalfSizeZMillimetres { get; }
    public int MinimumYMillimetres { get; }
    public int MaximumYMillimetres { get; }
    /// <summary>
    /// Horizontal direction the climbing actor faces while using the volume, recorded in
    /// yaw units where 16384 equals 90 degrees.
    /// </summary>
    public ushort ClimbFacingYaw { get; }
}

/// <summary>
/// The only arena type that stores a centre Y. It pairs an entry yaw with an exit yaw and holds
/// destination coordinates on all three axes.
/// </summary>
public readonly struct ArenaPortal
{
    public ArenaPortal(
        int centreXMillimetres,
        int centreYMillimetres,
        int centreZMillimetres,
        ushort entryYaw,
        int halfWidthMillimetres,
        int heightMillimetres,
        int destinationXMillimetres,
        int destinationYMillimetres,
        int destinationZMillimetres,
        ushort exitYaw)
    {
        CentreXMillimetres = centreXMillimetres;
        CentreYMillimetres = centreYMillimetres;
        CentreZMillimetres = centreZMillimetres;
        EntryYaw = entryYaw;
        HalfWidthMillimetres = halfWidthMillimetres;
        HeightMillimetres = heightMillimetres;
        DestinationXMillimetres = destinationXMillimetres;
        DestinationYMillimetres = destinationYMillimetres;
        DestinationZMillimetres = destinationZMillimetres;
        ExitYaw = exitYaw;
    }

    public int CentreXMillimetres { get; }
    public int CentreYMillimetres { get; }
    public int CentreZMillimetres { get; }
    public ushort EntryYaw { get; }
    public int HalfWidthMillimetres { get; }
    public int HeightMillimetres { get; }
    public int DestinationXMillimetres { get; }
    public int DestinationYMillimetres { get; }
    public int DestinationZMillimetres { get; }
    public ushort ExitYaw { get; }
}

/// <summary>
/// Placed by an X/Z centre and a radius with no height, unlike the portal; the destination still
/// includes Y and a yaw.
/// </summary>
public readonly struct ArenaTeleporter
{
    public ArenaTeleporter(
        int centreXMillimetres, int centreZMillimetres, int radiusMillimetres,
        int destinationXMillimetres, int destinationYMillimetres,
        int destinationZMillimetres, ushort destinationYaw)
    {
        CentreXMillimetres = centreXMillimetres;
        CentreZMillimetres = centreZMillimetres;
        RadiusMillimetres = radiusMillimetres;
        DestinationXMillimetres = destinationXMillimetres;
        DestinationYMillimetres = destinationYMillimetres;
        DestinationZMillimetres = destinationZMillimetres;
        DestinationYaw = destinationYaw;
    }

    public int CentreXMillimetres { get; }
    public int CentreZMillimetres { get; }
    public int RadiusMillimetres { get; }
    public int DestinationXMillimetres { get; }
    public int DestinationYMillimetres { get; }
    public int DestinationZMillimetres { get; }
    public ushort DestinationYaw { get; }
}

/// <summary>
/// The only arena type that carries an id, and that id is hashed as eight bytes. The shape is a
/// centred X/Z rectangle with a height but no base Y.
/// </summary>
public readonly struct ArenaDoor
{
    public ArenaDoor(ulong entityId, int centreXMillimetres, int centreZMillimetres,
        int halfSizeXMillimetres, int halfSizeZMillimetres, int heightMillimetres)
    {
        EntityId = entityId;
        CentreXMillimetres = centreXMillimetres;
        CentreZMillimetres = centreZMillimetres;
        HalfSizeXMillimetres = halfSizeXMillimetres;
        HalfSizeZMillimetres = halfSizeZMillimetres;
        HeightMillimetres = heightMillimetres;
    }

    public ulong EntityId { get; }
    public int CentreXMillimetres { get; }
    public int CentreZMillimetres { get; }
    public int HalfSizeXMillimetres { get; }
    public int HalfSizeZMillimetres { get; }
    public int HeightMillimetres { get; }
}

/// <summary>
/// SignedYawDelta is an int rather than the ushort used by the other yaw fields, so it can hold
/// negative values.
/// </summary>
public readonly struct PortalTraversal
{
    public PortalTraversal(int positionXMillimetres, int positionYMillimetres,
        int positionZMillimetres, int signedYawDelta, bool preservesMomentum)
    {
        PositionXMillimetres = positionXMillimetres;
        PositionYMillimetres = positionYMillimetres;
        PositionZMillimetres = positionZMillimetres;
        SignedYawDelta = signedYawDelta;
        PreservesMomentum = preservesMomentum;
    }

    public int PositionXMillimetres { get; }
    public int PositionYMillimetres { get; }
    public int PositionZMillimetres { get; }
    public int SignedYawDelta { get; }
    public bool PreservesMomentum { get; }
}
