/*
 * Holds the arena's fixed geometry as tables addressed by index: boxes, cylinders, ramps, doors,
 * elevators, ladders, portals and teleporters. It answers collision, support, ceiling, segment and
 * traversal queries against those tables in integer millimetres. Ten rectangular spatial regions
 * each own one contiguous index range per table. Most queries first pick the single region a
 * circle or segment can touch, and fall back to scanning every region behind a bounds filter.
 * Elevator heights are computed from the simulation tick alone, so callers asking about the same
 * tick get the same platforms. MoveHorizontal drives horizontal motion: it splits a tick into
 * substeps, and each substep tries the full move, steps up, binary-searches the contact point and
 * slides along the strongest blocking normal.
 */
using System;

namespace MMO.Shared.Simulation;

/// <summary>Server-authored deterministic geometry for the Combat Lab arena; collision is this manifest.</summary>
public static class CombatLabArena
{
    /// <summary>
    /// Horizontal arena limits. MoveHorizontalSubstep clamps a body's centre to these limits,
    /// pulled in by its radius plus the contact skin. X reaches 162000 so that region 9, which
    /// spans X 98000 to 160000, lies inside the arena.
    /// </summary>
    public const int MinimumXMillimetres = -96000;
    public const int MaximumXMillimetres = 162000;
    public const int MinimumZMillimetres = -96000;
    public const int MaximumZMillimetres = 96000;
    public const int RecoveryFloorMillimetres = -5000;
    /// <summary>
    /// These table sizes must equal the number of cases in the matching Get switch. Every loop over
    /// a whole table, and the coverage check, uses these counts as the upper bound.
    /// </summary>
    public const int StaticBoxCount = 79;
    public const int CylinderCount = 28;
    public const int RampCount = 6;
    public const int ElevatorCount = 6;
    public const int LadderCount = 5;
    public const int PortalCount = 6;
    public const int TeleporterCount = 4;
    public const int DoorCount = 6;
    /// <summary>
    /// This handle is reported when support comes from static geometry or the implicit ground
    /// plane. Elevator handles are the elevator index plus one, so zero never names an elevator.
    /// </summary>
    public const byte NoMovementBaseHandle = 0;
    /// <summary>
    /// A tick's horizontal motion is cut into pieces no longer than this on the dominant axis. For
    /// example, a 400 mm move becomes three substeps.
    /// </summary>
    private const int MaximumHorizontalSubstepMillimetres = 150;
    private const int MaximumHorizontalSubstepsPerTick = 16;
    /// <summary>
    /// Clearance added to the body radius during horizontal moves, so the movement radius is radius
    /// + 8. The bare radius is used only in the embedded retry inside MoveHorizontalSubstep.
    /// </summary>
    private const int HorizontalContactSkinMillimetres = 8;
    /// <summary>
    /// The contact search divides a substep into 256ths. A 150 mm substep therefore resolves the
    /// contact point to under 0.6 mm.
    /// </summary>
    private const int ContactFractionDenominator = 256;
    /// <summary>
    /// Attempts per substep: the original move plus up to two slides along the projected remaining
    /// motion. Motion still left after the last attempt is reported as Stopped.
    /// </summary>
    private const int MaximumHorizontalContactIterations = 3;
    /// <summary>
    /// Evaluates to 150 × 16 = 2400 mm. MoveHorizontal rejects any per-axis delta beyond this
    /// without moving the body.
    /// </summary>
    public const int MaximumHorizontalDeltaMillimetresPerTick = MaximumHorizontalSubstepMillimetres * MaximumHorizontalSubstepsPerTick;
    /// <summary>
    /// Vertical slack. Ladder height ranges are widened by this much on both ends, and an elevator
    /// carries a body whose feet are within this distance of the platform's previous top.
    /// </summary>
    private const int SupportToleranceMillimetres = 35;
    /// <summary>
    /// Must match both the cases in GetSpatialRegion and the literal bounds repeated in
    /// FindSingleCircleRegion.
    /// </summary>
    private const int SpatialRegionCount = 10;

    /// <summary>
    /// An axis-aligned XZ rectangle plus, for each table, a contiguous index range [start, start +
    /// count) of objects whose footprint lies inside it. Ladders and teleporters have no range
    /// here; queries on them always loop over their whole table.
    /// </summary>
    private readonly struct ArenaSpatialRegion
    {
        public ArenaSpatialRegion(
            int minimumXMillimetres,
            int maximumXMillimetres,
            int minimumZMillimetres,
            int maximumZMillimetres,
            int staticBoxStart,
            int staticBoxCount,
            int cylinderStart,
            int cylinderCount,
            int rampStart,
            int rampCount,
            int elevatorStart,
            int elevatorCount,
            int doorStart,
            int doorCount,
            int portalStart,
            int portalCount)
        {
            MinimumXMillimetres=minimumXMillimetres;MaximumXMillimetres=maximumXMillimetres;MinimumZMillimetres=minimumZMillimetres;MaximumZMillimetres=maximumZMillimetres;StaticBoxStart=staticBoxStart;StaticBoxCount=staticBoxCount;CylinderStart=cylinderStart;CylinderCount=cylinderCount;RampStart=rampStart;RampCount=rampCount;ElevatorStart=elevatorStart;ElevatorCount=elevatorCount;DoorStart=doorStart;DoorCount=doorCount;PortalStart=portalStart;PortalCount=portalCount;
        }

        public int MinimumXMillimetres { get; }
        public int MaximumXMillimetres { get; }
        public int MinimumZMillimetres { get; }
        public int MaximumZMillimetres { get; }
        public int StaticBoxStart { get; }
        public int StaticBoxCount { get; }
        public int CylinderStart { get; }
        public int CylinderCount { get; }
        public int RampStart { get; }
        public int RampCount { get; }
        public int ElevatorStart { get; }
        public int ElevatorCount { get; }
        public int DoorStart { get; }
        public int DoorCount { get; }
        public int PortalStart { get; }
        public int PortalCount { get; }
    }

    /// <summary>
    /// Region table. The rectangles are separated by gaps of at least 4000 mm; for example, region
    /// 0 ends at X 48000 and region 3 starts at 52000. FindSingleCircleRegion relies on that gap.
    /// Static box ranges are not in region order (region 3 owns 39..44 while region 2 owns 50..57),
    /// so inserting a box means updating every later start.
    /// </summary>
    private static ArenaSpatialRegion GetSpatialRegion(int index)
    {
        switch(index)
        {
            case 0: return new ArenaSpatialRegion(-48000,48000,-48000,48000,0,33,0,6,0,2,0,2,0,3,0,2);
            case 1: return new ArenaSpatialRegion(-94000,-52000,-20000,20000,33,6,0,0,5,1,0,0,0,0,0,0);
            case 2: return new ArenaSpatialRegion(-22000,22000,-94000,-52000,50,8,0,0,2,1,0,0,0,0,0,0);
            case 3: return new ArenaSpatialRegion(52000,94000,-22000,22000,39,6,6,12,0,0,5,1,0,0,0,0);
            case 4: return new ArenaSpatialRegion(52000,94000,-94000,-52000,45,5,0,0,3,1,2,3,0,0,0,0);
            case 5: return new ArenaSpatialRegion(-94000,-52000,-94000,-52000,68,1,0,0,0,0,0,0,0,0,2,2);
            case 6: return new ArenaSpatialRegion(-94000,-52000,52000,94000,58,6,0,0,0,0,0,0,3,3,0,0);
            case 7: return new ArenaSpatialRegion(-22000,22000,52000,94000,64,2,18,4,0,0,0,0,0,0,0,0);
            case 8: return new ArenaSpatialRegion(52000,94000,52000,94000,66,2,0,0,4,1,0,0,0,0,4,2);
            case 9: return new ArenaSpatialRegion(98000,160000,-22000,22000,69,10,22,6,0,0,0,0,0,0,0,0);
            default: throw new ArgumentOutOfRangeException(nameof(index));
        }
    }

    /// <summary>
    /// Each static solid is an axis-aligned box whose arguments follow the Box helper's order: X
    /// min, X max, Y min, Y max, Z min, Z max, then a purpose. Entries are grouped so that each
    /// region's boxes form one contiguous run of indices.
    /// </summary>
    public static ArenaBox GetStaticBox(int index)
    {
        switch (index)
        {
            case 0: return Box(-3000, 3000, 0, 4000, 5000, 6000, ArenaSolidPurpose.Wall);
            case 1: return Box(-8000, -5500, 0, 3000, -1500, 1000, ArenaSolidPurpose.Wall);
            case 2: return Box(6000, 8000, 0, 2500, -4000, -2000, ArenaSolidPurpose.Wall);
            case 3: return Box(-10000, 10000, 5500, 6000, 10000, 22000, ArenaSolidPurpose.Platform);
            case 4: return Box(-20000, -15000, 0, 2500, -16000, -10000, ArenaSolidPurpose.Ledge);
            case 5: return Box(-100, 100, 0, 3500, -17000, -8000, ArenaSolidPurpose.ThinWall);
            case 6: return Box(RecoveryFloorMillimetres, -4000, 0, 2800, -17000, -8000, ArenaSolidPurpose.Wall);
            case 7: return Box(-2000, -1000, 0, 2800, -17000, -8000, ArenaSolidPurpose.Wall);
            case 8: return Box(2000, 7000, 2100, 2450, -16000, -10000, ArenaSolidPurpose.Ceiling);
            case 9: return Box(10000, 14000, 0, 250, -16000, -15000, ArenaSolidPurpose.Step);
            case 10: return Box(10000, 14000, 0, 500, -15000, -14000, ArenaSolidPurpose.Step);
            case 11: return Box(10000, 14000, 0, 750, -14000, -13000, ArenaSolidPurpose.Step);
            case 12: return Box(10000, 14000, 0, 1000, -13000, -11000, ArenaSolidPurpose.Step);
            case 13: return Box(15000, 18000, 0, 450, -16000, -14000, ArenaSolidPurpose.Step);
            case 14: return Box(16000, 17000, 0, 3500, -2000, 6000, ArenaSolidPurpose.Wall);
            case 15: return Box(16000, 22000, 0, 3500, 5000, 6000, ArenaSolidPurpose.Wall);
            case 16: return Box(-22000, -21850, 0, 3000, 4000, 12000, ArenaSolidPurpose.ThinWall);
            case 17: return Box(-21000, -17000, 1850, 2150, 4000, 8000, ArenaSolidPurpose.Ceiling);
            case 18: return Box(24000, 44000, 0, 3500, -8000, -7600, ArenaSolidPurpose.Wall);
            case 19: return Box(24000, 44000, 0, 3500, 7600, 8000, ArenaSolidPurpose.Wall);
            case 20: return Box(24000, 24400, 0, 3500, -8000, -1600, ArenaSolidPurpose.Wall);
            case 21: return Box(24000, 24400, 0, 3500, 1600, 8000, ArenaSolidPurpose.Wall);
            case 22: return Box(33800, 34200, 0, 3500, -8000, -1600, ArenaSolidPurpose.Wall);
            case 23: return Box(33800, 34200, 0, 3500, 1600, 8000, ArenaSolidPurpose.Wall);
            case 24: return Box(43600, 44000, 0, 3500, -8000, 8000, ArenaSolidPurpose.Wall);
            case 25: return Box(-8000, -7600, 0, 3500, 24000, 44000, ArenaSolidPurpose.Wall);
            case 26: return Box(7600, 8000, 0, 3500, 24000, 44000, ArenaSolidPurpose.Wall);
            case 27: return Box(-8000, -1600, 0, 3500, 24000, 24400, ArenaSolidPurpose.Wall);
            case 28: return Box(1600, 8000, 0, 3500, 24000, 24400, ArenaSolidPurpose.Wall);
            case 29: return Box(-8000, -1600, 0, 3500, 33800, 34200, ArenaSolidPurpose.Wall);
            case 30: return Box(1600, 8000, 0, 3500, 33800, 34200, ArenaSolidPurpose.Wall);
            case 31: return Box(-8000, 8000, 0, 3500, 43600, 44000, ArenaSolidPurpose.Wall);
            case 32: return Box(-4000, 4000, 2700, 3000, 41000, 44000, ArenaSolidPurpose.Platform);
            case 33: return Box(-94000, -52000, 0, 3500, -20000, -19600, ArenaSolidPurpose.Wall);
            case 34: return Box(-94000, -52000, 0, 3500, 19600, 20000, ArenaSolidPurpose.Wall);
            case 35: return Box(-84000, -62000, 0, 3500, -8100, -7900, ArenaSolidPurpose.ThinWall);
            case 36: return Box(-77000, -73000, 0, 450, -1000, 1000, ArenaSolidPurpose.Step);
            case 37: return Box(-82000, -64000, 2100, 2450, 5000, 10000, ArenaSolidPurpose.Ceiling);
            case 38: return Box(-70100, -69900, 0, 3500, 12000, 18000, ArenaSolidPurpose.ThinWall);
            case 39: return Box(62000, 68000, 0, 1200, -14000, -12000, ArenaSolidPurpose.Wall);
            case 40: return Box(78000, 84000, 0, 1200, 12000, 14000, ArenaSolidPurpose.Wall);
            case 41: return Box(70000, 72000, 0, 1800, -6000, 2000, ArenaSolidPurpose.Wall);
            case 42: return Box(86000, 88000, 0, 1800, -2000, 6000, ArenaSolidPurpose.Wall);
            case 43: return Box(58000, 58300, 0, 3500, -18000, 8000, ArenaSolidPurpose.ThinWall);
            case 44: return Box(90000, 90300, 0, 3500, -8000, 18000, ArenaSolidPurpose.ThinWall);
            case 45: return Box(58000, 72000, 5000, 5400, -90000, -78000, ArenaSolidPurpose.Platform);
            case 46: return Box(76000, 92000, 8000, 8400, -90000, -78000, ArenaSolidPurpose.Platform);
            case 47: return Box(52000, 52400, 0, 9000, -94000, -60000, ArenaSolidPurpose.Wall);
            case 48: return Box(93600, 94000, 0, 9000, -94000, -60000, ArenaSolidPurpose.Wall);
            case 49: return Box(72000, 76000, 2000, 2300, -70000, -60000, ArenaSolidPurpose.Ceiling);
            case 50: return Box(-21000, -17000, 0, 100, -82000, -78000, ArenaSolidPurpose.Step);
            case 51: return Box(-16000, -12000, 0, 250, -82000, -78000, ArenaSolidPurpose.Step);
            case 52: return Box(-11000, -7000, 0, 350, -82000, -78000, ArenaSolidPurpose.Step);
            case 53: return Box(-6000, -2000, 0, 351, -82000, -78000, ArenaSolidPurpose.Step);
            case 54: return Box(-1000, 3000, 0, 400, -82000, -78000, ArenaSolidPurpose.Step);
            case 55: return Box(4000, 8000, 0, 450, -82000, -78000, ArenaSolidPurpose.Step);
            case 56: return Box(9000, 13000, 0, 600, -82000, -78000, ArenaSolidPurpose.Step);
            case 57: return Box(14000, 18000, 0, 25, -82000, -78000, ArenaSolidPurpose.Step);
            case 58: return Box(-88000, -87600, 0, 3500, 56000, 82000, ArenaSolidPurpose.Wall);
            case 59: return Box(-76000, -75600, 0, 3500, 64000, 94000, ArenaSolidPurpose.Wall);
            case 60: return Box(-64000, -63600, 0, 3500, 52000, 82000, ArenaSolidPurpose.Wall);
            case 61: return Box(-94000, -82000, 0, 3500, 68000, 68400, ArenaSolidPurpose.Wall);
            case 62: return Box(-82000, -70000, 0, 3500, 80000, 80400, ArenaSolidPurpose.Wall);
            case 63: return Box(-70000, -52000, 0, 3500, 60000, 60200, ArenaSolidPurpose.ThinWall);
            case 64: return Box(-22000, -21600, 0, 2500, 52000, 94000, ArenaSolidPurpose.Wall);
            case 65: return Box(21600, 22000, 0, 2500, 52000, 94000, ArenaSolidPurpose.Wall);
            case 66: return Box(58000, 88000, 3000, 3400, 58000, 66000, ArenaSolidPurpose.Ledge);
            case 67: return Box(58000, 88000, 2000, 2300, 72000, 80000, ArenaSolidPurpose.Ceiling);
            case 68: return Box(-94000, -52000, 0, 1000, -94000, -93600, ArenaSolidPurpose.Wall);
            case 69: return Box(102000, 114000, 0, 6000, 12000, 20000, ArenaSolidPurpose.Wall);
            case 70: return Box(102000, 114000, 0, 6000, -20000, -12000, ArenaSolidPurpose.Wall);
            case 71: return Box(118000, 130000, 0, 6000, 12000, 20000, ArenaSolidPurpose.Wall);
            case 72: return Box(118000, 130000, 0, 6000, -20000, -12000, ArenaSolidPurpose.Wall);
            case 73: return Box(134000, 146000, 0, 6000, 12000, 20000, ArenaSolidPurpose.Wall);
            case 74: return Box(134000, 146000, 0, 6000, -20000, -12000, ArenaSolidPurpose.Wall);
            case 75: return Box(150000, 158000, 0, 6000, 12000, 20000, ArenaSolidPurpose.Wall);
            case 76: return Box(150000, 158000, 0, 6000, -20000, -12000, ArenaSolidPurpose.Wall);
            case 77: return Box(118000, 122000, 0, 1500, -9000, -6000, ArenaSolidPurpose.Wall);
            case 78: return Box(136000, 140000, 0, 1500, 6000, 9000, ArenaSolidPurpose.Wall);
            default: throw new ArgumentOutOfRangeException(nameof(index));
        }
    }

    /// <summary>
    /// Checks the spatial index. Every region range must lie inside its table, every listed
    /// object's XZ footprint must lie inside its region's rectangle, and each object index must be
    /// listed by exactly one region. It returns false at the first violation. If these rules break,
    /// region-filtered queries can silently miss an object.
    /// </summary>
    internal static bool ValidateSpatialIndexCoverage()
    {
        // One counter per object, incremented each time a region lists it. With ten regions a byte
        // cannot overflow.
        Span<byte> staticBoxCoverage = stackalloc byte[StaticBoxCount];
        Span<byte> cylinderCoverage = stackalloc byte[CylinderCount];
        Span<byte> rampCoverage = stackalloc byte[RampCount];
        Span<byte> elevatorCoverage = stackalloc byte[ElevatorCount];
        Span<byte> doorCoverage = stackalloc byte[DoorCount];
        Span<byte> portalCoverage = stackalloc byte[PortalCount];
        for (int regionIndex=0; regionIndex<SpatialRegionCount; regionIndex++)
        {
            ArenaSpatialRegion region=GetSpatialRegion(regionIndex);
            if(!RangeFits(region.StaticBoxStart,region.StaticBoxCount,StaticBoxCount)
                || !RangeFits(region.CylinderStart,region.CylinderCount,CylinderCount)
                || !RangeFits(region.RampStart,region.RampCount,RampCount)
                || !RangeFits(region.ElevatorStart,region.ElevatorCount,ElevatorCount)
                || !RangeFits(region.DoorStart,region.DoorCount,DoorCount)
                || !RangeFits(region.PortalStart,region.PortalCount,PortalCount))
                return false;
            int end=region.StaticBoxStart+region.StaticBoxCount;
            for(int index=region.StaticBoxStart;index<end;index++)
            {
                staticBoxCoverage[index]++;
                ArenaBox box=GetStaticBox(index);
                if(!BoxFitsRegion(box,region)) return false;
            }
            end=region.CylinderStart+region.CylinderCount;
            for(int index=region.CylinderStart;index<end;index++)
            {
                cylinderCoverage[index]++;
                ArenaCylinder cylinder=GetCylinder(index);
                if(!CircleFitsRegion(cylinder.CentreXMillimetres,cylinder.CentreZMillimetres,
                    cylinder.RadiusMillimetres,region)) return false;
            }
            end=region.RampStart+region.RampCount;
            for(int index=region.RampStart;index<end;index++)
            {
                rampCoverage[index]++;
                ArenaRamp ramp=GetRamp(index);
                // Gives the axis-aligned half extents of a rotated ramp rectangle. At yaw 16384,
                // GetFrame gives right (0, -1) and forward (1, 0), so the X extent is the half
                // length and the Z extent is the half width.
                GetFrame(ramp.UphillYaw,out double rightX,out double rightZ,out double forwardX,out double forwardZ);
                double xExtent=Math.Abs(rightX)*ramp.HalfWidthMillimetres+Math.Abs(forwardX)*ramp.HalfLengthMillimetres;
                double zExtent=Math.Abs(rightZ)*ramp.HalfWidthMillimetres+Math.Abs(forwardZ)*ramp.HalfLengthMillimetres;
                if(ramp.CentreXMillimetres-xExtent<region.MinimumXMillimetres
                    ||ramp.CentreXMillimetres+xExtent>region.MaximumXMillimetres
                    ||ramp.CentreZMillimetres-zExtent<region.MinimumZMillimetres
                    ||ramp.CentreZMillimetres+zExtent>region.MaximumZMillimetres) return false;
            }
            end=region.ElevatorStart+region.ElevatorCount;
            for(int index=region.ElevatorStart;index<end;index++)
            {
                elevatorCoverage[index]++;
                // Elevators move only in Y, so the footprint at tick 0 is the footprint at every
                // tick.
                ArenaBox platform=GetElevatorBox(index,0);
                if(!BoxFitsRegion(platform,region)) return false;
            }
            end=region.DoorStart+region.DoorCount;
            for(int index=region.DoorStart;index<end;index++)
            {
                doorCoverage[index]++;
                ArenaBox door=GetDoorBox(index);
                if(!BoxFitsRegion(door,region)) return false;
            }
            end=region.PortalStart+region.PortalCount;
            for(int index=region.PortalStart;index<end;index++)
            {
                portalCoverage[index]++;
                ArenaPortal portal=GetPortal(index);
                // A portal is a flat opening with no depth along its forward axis, so only its
                // width contributes to the footprint.
                GetFrame(portal.EntryYaw,out double rightX,out double rightZ,out _,out _);
                double xExtent=Math.Abs(rightX)*portal.HalfWidthMillimetres;
                double zExtent=Math.Abs(rightZ)*portal.HalfWidthMillimetres;
                if(portal.CentreXMillimetres-xExtent<region.MinimumXMillimetres
                    ||portal.CentreXMillimetres+xExtent>region.MaximumXMillimetres
                    ||portal.CentreZMillimetres-zExtent<region.MinimumZMillimetres
                    ||portal.CentreZMillimetres+zExtent>region.MaximumZMillimetres) return false;
            }
        }
        // Every entry must end with a count of exactly 1. A count of 0 means no region query can
        // reach that object, and 2 means it is tested twice.
        return AllCoveredExactlyOnce(staticBoxCoverage)
            && AllCoveredExactlyOnce(cylinderCoverage)
            && AllCoveredExactlyOnce(rampCoverage)
            && AllCoveredExactlyOnce(elevatorCoverage)
            && AllCoveredExactlyOnce(doorCoverage)
            && AllCoveredExactlyOnce(portalCoverage);
    }

    /// <summary>
    /// Vertical cylinders, grouped by region: region 0 owns 0..5, region 3 owns 6..17, region 7
    /// owns 18..21 and region 9 owns 22..27.
    /// </summary>
    public static ArenaCylinder GetCylinder(int index)
    {
        switch (index)
        {
            case 0: return new ArenaCylinder(6000, -8000, 900, 0, 3500);
            case 1: return new ArenaCylinder(9000, -8000, 300, 0, 3000);
            case 2: return new ArenaCylinder(15000, 15000, 1400, 0, 4000);
            case 3: return new ArenaCylinder(20000, 15000, 500, 0, 6000);
            case 4: return new ArenaCylinder(29000, RecoveryFloorMillimetres, 650, 0, 3500);
            case 5: return new ArenaCylinder(29000, 5000, 650, 0, 3500);

            case 6: return new ArenaCylinder(64000, -8000, 500, 0, 3500);
            case 7: return new ArenaCylinder(70000, -8000, 900, 0, 4000);
            case 8: return new ArenaCylinder(76000, -8000, 350, 0, 2500);
            case 9: return new ArenaCylinder(82000, -8000, 1200, 0, 5000);
            case 10: return new ArenaCylinder(88000, -8000, 600, 0, 3000);
            case 11: return new ArenaCylinder(64000, 8000, 1100, 0, 5000);
            case 12: return new ArenaCylinder(70000, 8000, 400, 0, 2500);
            case 13: return new ArenaCylinder(76000, 8000, 750, 0, 3500);
            case 14: return new ArenaCylinder(82000, 8000, 500, 0, 4000);
            case 15: return new ArenaCylinder(88000, 8000, 900, 0, 5500);

            case 16: return new ArenaCylinder(73000, 0, 650, 0, 3500);
            case 17: return new ArenaCylinder(85000, 0, 650, 0, 3500);

            case 18: return new ArenaCylinder(-12000, 64000, 600, 0, 3500);
            case 19: return new ArenaCylinder(12000, 72000, 600, 0, 3500);
            case 20: return new ArenaCylinder(-12000, 80000, 600, 0, 3500);
            case 21: return new ArenaCylinder(12000, 88000, 600, 0, 3500);

            case 22: return new ArenaCylinder(108000, -8000, 350, 0, 3000);
            case 23: return new ArenaCylinder(108000, 8000, 350, 0, 3000);
            case 24: return new ArenaCylinder(128000, -8000, 350, 0, 3000);
            case 25: return new ArenaCylinder(128000, 8000, 350, 0, 3000);
            case 26: return new ArenaCylinder(148000, -8000, 350, 0, 3000);
            case 27: return new ArenaCylinder(148000, 8000, 350, 0, 3000);
            default: throw new ArgumentOutOfRangeException(nameof(index));
        }
    }

    /// <summary>
    /// Ramps are consulted only for support height and body overlap. Segment tests and
    /// blocking-normal searches ignore them. Their uphill direction comes from GetFrame applied to
    /// UphillYaw.
    /// </summary>
    public static ArenaRamp GetRamp(int index)
    {
        switch (index)
        {
            case 0: return new ArenaRamp(-12000, 4000, 2500, 6000, 0, 5500, 0);
            case 1: return new ArenaRamp(0, 37500, 2500, 3500, 0, 3000, 0);
            case 2: return new ArenaRamp(18000, -68000, 3000, 7000, 0, 2000, 0);
            case 3: return new ArenaRamp(62000, -70000, 3000, 8000, 0, 5000, 0);
            case 4: return new ArenaRamp(76000, 86000, 3000, 6000, 0, 3000, 8192);
            case 5: return new ArenaRamp(-58000, 0, 2500, 5000, 0, 2500, 16384);
            default: throw new ArgumentOutOfRangeException(nameof(index));
        }
    }

    /// <summary>
    /// Entity ids run 1301..1306 in index order, and TryGetDoorIndex depends on that order. The
    /// door index also selects the door's bit in openDoorMask.
    /// </summary>
    public static ArenaDoor GetDoor(int index)
    {
        switch (index)
        {
            case 0: return new ArenaDoor(1301, 24200, 0, 200, 1500, 3000);
            case 1: return new ArenaDoor(1302, 34000, 0, 200, 1500, 3000);
            case 2: return new ArenaDoor(1303, 0, 34000, 1500, 200, 3000);
            case 3: return new ArenaDoor(1304, -88000, 68200, 1500, 200, 3000);
            case 4: return new ArenaDoor(1305, -76000, 80200, 1500, 200, 3000);
            case 5: return new ArenaDoor(1306, -63800, 60000, 200, 1500, 3000);
            default: throw new ArgumentOutOfRangeException(nameof(index));
        }
    }

    /// <summary>
    /// The unsigned subtraction turns any id below 1301 into a huge value, and the cast plus
    /// unsigned compare then rejects it. For example, 1303 gives index 2. The id is compared again
    /// against the table, so the mapping is confirmed rather than assumed.
    /// </summary>
    public static bool TryGetDoorIndex(ulong entityId, out int doorIndex)
    {
        int index = unchecked((int)(entityId - 1301));
        if ((uint)index < (uint)DoorCount && GetDoor(index).EntityId == entityId) { doorIndex = index; return true; }
        doorIndex = -1; return false;
    }

    /// <summary>
    /// A door collides as a box rising from Y 0 to its height, extending its half sizes around its
    /// centre in X and Z.
    /// </summary>
    public static ArenaBox GetDoorBox(int index) { ArenaDoor door = GetDoor(index); return Box(door.CentreXMillimetres - door.HalfSizeXMillimetres, door.CentreXMillimetres + door.HalfSizeXMillimetres, 0, door.HeightMillimetres, door.CentreZMillimetres - door.HalfSizeZMillimetres, door.CentreZMillimetres + door.HalfSizeZMillimetres, ArenaSolidPurpose.ThinWall); }

    /// <summary>
    /// Elevators are moving platforms whose height GetElevatorTopMillimetres derives from the tick.
    /// Their index order also fixes their movement base handles (index + 1).
    /// </summary>
    public static ArenaElevator GetElevator(int index)
    {
        switch (index)
        {
            case 0: return new ArenaElevator(-11500, 14000, 1500, 1500, 300, 6000, 300, 60, 240, 0);
            case 1: return new ArenaElevator(-13500, -13000, 1250, 1250, 250, 2500, 250, 45, 180, 150);
            case 2: return new ArenaElevator(56500, -86000, 1500, 1500, 300, 5000, 300, 30, 150, 0);
            case 3: return new ArenaElevator(74000, -86000, 1250, 1250, 300, 8000, 300, 60, 240, 90);
            case 4: return new ArenaElevator(88000, -68000, 1000, 2000, 300, 8000, 300, 15, 90, 45);
            case 5: return new ArenaElevator(76000, 0, 2000, 2000, 300, 3000, 300, 20, 120, 75);
            default: throw new ArgumentOutOfRangeException(nameof(index));
        }
    }

    /// <summary>
    /// Ladders are not listed in the spatial regions; every ladder query loops over all five in
    /// index order and returns the first match.
    /// </summary>
    public static ArenaLadder GetLadder(int index)
    {
        switch (index)
        {
            case 0: return new ArenaLadder(0, 9600, 900, 500, 0, 6000, 0);
            case 1: return new ArenaLadder(15000, 13000, 900, 500, 0, 4000, 0);
            case 2: return new ArenaLadder(68000, -77600, 900, 500, 0, 5400, 32768);
            case 3: return new ArenaLadder(84000, -77600, 900, 500, 0, 8400, 32768);
            case 4: return new ArenaLadder(73000, 66400, 900, 500, 0, 3400, 32768);
            default: throw new ArgumentOutOfRangeException(nameof(index));
        }
    }

    /// <summary>
    /// Each portal is a vertical opening facing EntryYaw. TryTraversePortal scans them in index
    /// order and uses the first one whose crossing test passes.
    /// </summary>
    public static ArenaPortal GetPortal(int index)
    {
        switch (index)
        {
            case 0: return new ArenaPortal(-14000, 0, RecoveryFloorMillimetres, 0, 1800, 3000, 14000, 0, 0, 16384);
            case 1: return new ArenaPortal(14000, 0, 0, 16384, 1800, 3000, -14000, 0, RecoveryFloorMillimetres, 0);
            case 2: return new ArenaPortal(-86000, 0, -72000, 8192, 1800, 3000, -62000, 0, -66000, 40960);
            case 3: return new ArenaPortal(-62000, 0, -66000, 40960, 1800, 3000, -86000, 0, -72000, 8192);
            case 4: return new ArenaPortal(62000, 0, 88000, 16384, 1800, 3000, 86000, 0, 60000, 49152);
            case 5: return new ArenaPortal(86000, 0, 60000, 49152, 1800, 3000, 62000, 0, 88000, 16384);
            default: throw new ArgumentOutOfRangeException(nameof(index));
        }
    }

    /// <summary>
    /// Teleporters are discs that trigger when a body enters them from outside. They are scanned in
    /// index order and are not region-indexed.
    /// </summary>
    public static ArenaTeleporter GetTeleporter(int index)
    {
        switch (index)
        {
            case 0: return new ArenaTeleporter(-19000, -20000, 1000, 19000, 0, 20000, 32768);
            case 1: return new ArenaTeleporter(19000, 20000, 1000, -19000, 0, -20000, 0);
            case 2: return new ArenaTeleporter(-88000, -88000, 1000, 88000, 0, 88000, 32768);
            case 3: return new ArenaTeleporter(88000, 88000, 1000, -88000, 0, -88000, 0);
            default: throw new ArgumentOutOfRangeException(nameof(index));
        }
    }

    /// <summary>
    /// Decides whether a move from the previous to the current position passed forward through a
    /// portal opening. If so, it builds the arrival position and the yaw change from the crossing
    /// point. Previous Y is used for the height checks and carried through to the destination.
    /// </summary>
    public static bool TryTraversePortal(
        int previousXMillimetres,
        int previousYMillimetres,
        int previousZMillimetres,
        int currentXMillimetres,
        int currentZMillimetres,
        int playerRadiusMillimetres,
        int playerHeightMillimetres,
        out PortalTraversal traversal)
    {
        for (int index = 0; index < PortalCount; index++)
        {
            ArenaPortal portal = GetPortal(index);
            // The body must start with its feet at or above the opening's floor and its head at or
            // below the opening's top. A body taller than the opening never qualifies.
            if (previousYMillimetres < portal.CentreYMillimetres) continue;
            if (previousYMillimetres + playerHeightMillimetres
                > portal.CentreYMillimetres + portal.HeightMillimetres) continue;

            // Depth is the signed distance along the entry forward axis, and positive depth is in
            // front of the opening.
            GetFrame(portal.EntryYaw, out _, out _, out double forwardX, out double forwardZ);
            double previousDepth =
                (previousXMillimetres - portal.CentreXMillimetres) * forwardX
                + (previousZMillimetres - portal.CentreZMillimetres) * forwardZ;
            double currentDepth =
                (currentXMillimetres - portal.CentreXMillimetres) * forwardX
                + (currentZMillimetres - portal.CentreZMillimetres) * forwardZ;
            // Only a front-to-back crossing counts: previous depth must be zero or positive and
            // current depth strictly negative. Moving back out through the rear never triggers.
            if (previousDepth < 0d || currentDepth >= 0d) continue;

            // Because previous depth is at least 0 and current depth is below 0, the denominator
            // is positive. The guard handles a near-zero difference by using the end point. For
            // example, depths 120 then -30 give a crossing at 0.8 of the move.
            double denominator = previousDepth - currentDepth;
            double crossing = denominator <= 0.0001d ? 1d : previousDepth / denominator;
            double crossingX = previousXMillimetres
                + (currentXMillimetres - previousXMillimetres) * crossing;
            double crossingZ = previousZMillimetres
                + (currentZMillimetres - previousZMillimetres) * crossing;
            GetFrame(portal.EntryYaw, out double rightX, out double rightZ, out _, out _);
            double crossingLateral =
                (crossingX - portal.CentreXMillimetres) * rightX
                + (crossingZ - portal.CentreZMillimetres) * rightZ;
            // The whole body must fit inside the opening: the lateral offset is limited to half
            // width minus radius. For example, 1800 - 400 allows 1400 mm either side of centre.
            if (Math.Abs(crossingLateral) > portal.HalfWidthMillimetres - playerRadiusMillimetres) continue;

            GetFrame(portal.ExitYaw, out double exitRightX, out double exitRightZ, out double exitForwardX, out double exitForwardZ);
            // The lateral offset is kept along the exit's right axis. The body is pushed out along
            // the exit's forward axis by radius + 100 mm plus however far it had already passed
            // the plane. For example, radius 400 and current depth -60 place it 560 mm in front of
            // the destination.
            double forwardOffset = playerRadiusMillimetres + 100d + Math.Max(0d, -currentDepth);
            int destinationX = (int)Math.Round(
                portal.DestinationXMillimetres
                + crossingLateral * exitRightX
                + forwardOffset * exitForwardX);
            int destinationZ = (int)Math.Round(
                portal.DestinationZMillimetres
                + crossingLateral * exitRightZ
                + forwardOffset * exitForwardZ);
            // A body enters moving along minus entry forward and leaves along exit forward, so its
            // heading turns by exit - entry - half a turn. The short cast wraps the result into
            // -32768..32767. For example, entry 0 and exit 16384 give -16384.
            int relativeYawDelta = unchecked((short)(portal.ExitYaw - portal.EntryYaw - 32768));
            traversal = new PortalTraversal(
                destinationX,
                portal.DestinationYMillimetres + (previousYMillimetres - portal.CentreYMillimetres),
                destinationZ,
                relativeYawDelta,
                true);
            return true;
        }
        traversal = default;
        return false;
    }

    /// <summary>
    /// Fires when a body moves from outside to inside a teleporter disc within the trigger height
    /// band. It returns the destination and the teleporter's yaw, with the portal flag set to
    /// false.
    /// </summary>
    public static bool TryUseTeleporter(
        int previousXMillimetres,
        int previousYMillimetres,
        int previousZMillimetres,
        int currentXMillimetres,
        int currentYMillimetres,
        int currentZMillimetres,
        out PortalTraversal traversal)
    {
        for (int index = 0; index < TeleporterCount; index++)
        {
            ArenaTeleporter teleporter = GetTeleporter(index);
            // Squared distances are computed in long so that large coordinate differences cannot
            // overflow int.
            long previousDeltaX = (long)previousXMillimetres - teleporter.CentreXMillimetres;
            long previousDeltaZ = (long)previousZMillimetres - teleporter.CentreZMillimetres;
            long currentDeltaX = (long)currentXMillimetres - teleporter.CentreXMillimetres;
            long currentDeltaZ = (long)currentZMillimetres - teleporter.CentreZMillimetres;
            long radiusSquared = (long)teleporter.RadiusMillimetres * teleporter.RadiusMillimetres;
            // The trigger band is Y 0 to 500 inclusive, and the disc boundary counts as inside.
            bool previousInside = previousYMillimetres >= 0
                && previousYMillimetres <= 500
                && previousDeltaX * previousDeltaX + previousDeltaZ * previousDeltaZ <= radiusSquared;
            bool currentInside = currentYMillimetres >= 0
                && currentYMillimetres <= 500
                && currentDeltaX * currentDeltaX + currentDeltaZ * currentDeltaZ <= radiusSquared;
            // Only the entering edge triggers. A body that stays inside does not repeat the
            // teleport until it leaves and enters again.
            if (previousInside || !currentInside) continue;

            // The destination yaw is returned as a signed delta through the short cast, so 32768
            // becomes -32768 and 0 stays 0.
            int relativeYawDelta = unchecked((short)teleporter.DestinationYaw);
            traversal = new PortalTraversal(
                teleporter.DestinationXMillimetres,
                teleporter.DestinationYMillimetres,
                teleporter.DestinationZMillimetres,
                relativeYawDelta,
                false);
            return true;
        }
        traversal = default;
        return false;
    }

    /// <summary>
    /// Reports whether a segment passes through any portal opening, in either direction, at the
    /// opening's full width with no body radius. It looks up the single region containing the
    /// segment's bounds, or -1 if there is none, and passes that to the worker.
    /// </summary>
    public static bool SegmentCrossesPortalBarrier(
        int startXMillimetres,
        int startYMillimetres,
        int startZMillimetres,
        int endXMillimetres,
        int endYMillimetres,
        int endZMillimetres)
    {
        int singleRegion = FindContainingSegmentRegion(
            startXMillimetres,
            startZMillimetres,
            endXMillimetres,
            endZMillimetres);
        return SegmentCrossesPortalBarrierInRegions(
            startXMillimetres,
            startYMillimetres,
            startZMillimetres,
            endXMillimetres,
            endYMillimetres,
            endZMillimetres,
            singleRegion);
    }

    private static bool SegmentCrossesPortalBarrierInRegions(
        int startXMillimetres,
        int startYMillimetres,
        int startZMillimetres,
        int endXMillimetres,
        int endYMillimetres,
        int endZMillimetres,
        int singleRegion)
    {
        // With a known region only that region is tested. With -1, all regions are scanned and
        // those the segment's bounding box cannot reach are skipped.
        int regionStart = singleRegion >= 0 ? singleRegion : 0;
        int regionEnd = singleRegion >= 0 ? singleRegion + 1 : SpatialRegionCount;
        for(int regionIndex=regionStart;regionIndex<regionEnd;regionIndex++)
        {
            ArenaSpatialRegion region=GetSpatialRegion(regionIndex);
            if(singleRegion < 0 && !SegmentBoundsMayOverlapRegion(startXMillimetres,startZMillimetres,
                endXMillimetres,endZMillimetres,region)) continue;
            int end=region.PortalStart+region.PortalCount;
            for(int index=region.PortalStart;index<end;index++)
            {
                ArenaPortal portal=GetPortal(index);
                GetFrame(portal.EntryYaw,out double rightX,out double rightZ,out double forwardX,out double forwardZ);
                double startDepth=
                    (startXMillimetres-portal.CentreXMillimetres)*forwardX
                    + (startZMillimetres-portal.CentreZMillimetres)*forwardZ;
                double endDepth=
                    (endXMillimetres-portal.CentreXMillimetres)*forwardX
                    + (endZMillimetres-portal.CentreZMillimetres)*forwardZ;
                // Endpoints on the same side are skipped, as are nearly equal depths. A start
                // exactly on the plane (depth 0) with an end behind it still counts, crossing at
                // time 0.
                if((startDepth<0d)==(endDepth<0d) || Math.Abs(startDepth-endDepth)<0.0001d) continue;
                double time=startDepth/(startDepth-endDepth);
                if(time<0d || time>1d) continue;
                double crossingX=startXMillimetres+(endXMillimetres-startXMillimetres)*time;
                double crossingY=startYMillimetres+(endYMillimetres-startYMillimetres)*time;
                double crossingZ=startZMillimetres+(endZMillimetres-startZMillimetres)*time;
                double crossingLateral=
                    (crossingX-portal.CentreXMillimetres)*rightX
                    + (crossingZ-portal.CentreZMillimetres)*rightZ;
                // Bounds are inclusive on width, floor and top, so a segment grazing the opening's
                // edge counts as crossing.
                if(Math.Abs(crossingLateral)<=portal.HalfWidthMillimetres
                    && crossingY>=portal.CentreYMillimetres
                    && crossingY<=portal.CentreYMillimetres+portal.HeightMillimetres)
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Reports whether a segment hits a static box, an elevator platform at the given tick, a
    /// cylinder or a closed door; ramps are not tested. The default mask of 0 treats every door as
    /// closed.
    /// </summary>
    public static bool SegmentIsBlockedBySolid(
        int startXMillimetres, int startYMillimetres, int startZMillimetres,
        int endXMillimetres, int endYMillimetres, int endZMillimetres, ulong simulationTick,
        ushort openDoorMask = 0)
    {
        int singleRegion = FindContainingSegmentRegion(
            startXMillimetres,
            startZMillimetres,
            endXMillimetres,
            endZMillimetres);
        return SegmentIsBlockedBySolidInRegions(
            startXMillimetres,
            startYMillimetres,
            startZMillimetres,
            endXMillimetres,
            endYMillimetres,
            endZMillimetres,
            simulationTick,
            openDoorMask,
            singleRegion);
    }

    private static bool SegmentIsBlockedBySolidInRegions(
        int startXMillimetres, int startYMillimetres, int startZMillimetres,
        int endXMillimetres, int endYMillimetres, int endZMillimetres, ulong simulationTick,
        ushort openDoorMask, int singleRegion)
    {
        int regionStart = singleRegion >= 0 ? singleRegion : 0;
        int regionEnd = singleRegion >= 0 ? singleRegion + 1 : SpatialRegionCount;
        for(int regionIndex=regionStart;regionIndex<regionEnd;regionIndex++)
        {
            ArenaSpatialRegion region=GetSpatialRegion(regionIndex);
            if(singleRegion < 0 && !SegmentBoundsMayOverlapRegion(startXMillimetres,startZMillimetres,
                endXMillimetres,endZMillimetres,region)) continue;
            // The scan returns at the first hit, so the order of the tables only affects cost, not
            // the result.
            int end=region.StaticBoxStart+region.StaticBoxCount;
            for(int index=region.StaticBoxStart;index<end;index++)
            {
                ArenaBox box = GetStaticBox(index);
                if (SegmentIntersectsBox(startXMillimetres, startYMillimetres, startZMillimetres,
                    endXMillimetres, endYMillimetres, endZMillimetres, box))
                    return true;
            }
            end=region.ElevatorStart+region.ElevatorCount;
            for(int index=region.ElevatorStart;index<end;index++)
            {
                ArenaBox platform = GetElevatorBox(index, simulationTick);
                if (SegmentIntersectsBox(startXMillimetres, startYMillimetres, startZMillimetres,
                    endXMillimetres, endYMillimetres, endZMillimetres, platform))
                    return true;
            }
            end=region.CylinderStart+region.CylinderCount;
            for(int index=region.CylinderStart;index<end;index++)
            {
                ArenaCylinder cylinder = GetCylinder(index);
                if (SegmentIntersectsCylinder(startXMillimetres, startYMillimetres, startZMillimetres,
                    endXMillimetres, endYMillimetres, endZMillimetres, cylinder))
                    return true;
            }
            end=region.DoorStart+region.DoorCount;
            for(int index=region.DoorStart;index<end;index++)
            {
                // When bit i of openDoorMask is set, door i is open and is skipped. Only bits 0..5
                // name doors.
                if ((openDoorMask & (1 << index)) != 0) continue;
                ArenaBox door = GetDoorBox(index);
                if (SegmentIntersectsBox(startXMillimetres, startYMillimetres, startZMillimetres, endXMillimetres, endYMillimetres, endZMillimetres, door))
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Combines the portal-opening test and the solid test for one segment. The region lookup is
    /// computed once and shared, and the solid scan is skipped once a portal crossing is found.
    /// </summary>
    public static bool SegmentIsBlockedForGameplay(
        int startXMillimetres, int startYMillimetres, int startZMillimetres,
        int endXMillimetres, int endYMillimetres, int endZMillimetres, ulong simulationTick,
        ushort openDoorMask = 0)
    {
        int singleRegion = FindContainingSegmentRegion(
            startXMillimetres,
            startZMillimetres,
            endXMillimetres,
            endZMillimetres);
        return SegmentCrossesPortalBarrierInRegions(
                startXMillimetres,
                startYMillimetres,
                startZMillimetres,
                endXMillimetres,
                endYMillimetres,
                endZMillimetres,
                singleRegion)
            || SegmentIsBlockedBySolidInRegions(
                startXMillimetres,
                startYMillimetres,
                startZMillimetres,
                endXMillimetres,
                endYMillimetres,
                endZMillimetres,
                simulationTick,
                openDoorMask,
                singleRegion);
    }

    /// <summary>
    /// Rotates an XZ vector by a yaw delta, where 65536 units make one turn, using the same
    /// convention as GetFrame. For example, forward at yaw 0, (0, 1), rotated by 16384 gives (1,
    /// 0), which is forward at yaw 16384.
    /// </summary>
    public static void RotateHorizontal(int vectorX, int vectorZ, int signedYawDelta, out int rotatedX, out int rotatedZ)
    {
        double radians = signedYawDelta * (2.0 * Math.PI / 65536.0);
        double cosine = Math.Cos(radians);
        double sine = Math.Sin(radians);
        rotatedX = (int)Math.Round(vectorX * cosine + vectorZ * sine);
        rotatedZ = (int)Math.Round(-vectorX * sine + vectorZ * cosine);
    }

    /// <summary>
    /// The platform top follows a cycle: dwell at the minimum, rise over the travel ticks, dwell at
    /// the maximum, then descend. Each step subtracts the previous stage's length from phase.
    /// </summary>
    public static int GetElevatorTopMillimetres(int elevatorIndex, ulong simulationTick)
    {
        ArenaElevator elevator = GetElevator(elevatorIndex);
        ulong cycleTime = (ulong)elevator.PeriodTicks;
        // The phase offset shifts an elevator within its cycle. For example, offset 150 at tick 0
        // starts the elevator at phase 150.
        ulong phase = (simulationTick + elevator.PhaseOffsetTicks) % cycleTime;
        if (phase < elevator.DwellTicks) return elevator.MinimumTopMillimetres;
        phase -= elevator.DwellTicks;
        if (phase < elevator.TravelTicks)
            return LerpInteger(elevator.MinimumTopMillimetres, elevator.MaximumTopMillimetres, phase, elevator.TravelTicks);
        phase -= elevator.TravelTicks;
        if (phase < elevator.DwellTicks) return elevator.MaximumTopMillimetres;
        phase -= elevator.DwellTicks;
        // For the result to stay between the two heights, phase here must be below TravelTicks.
        // That holds when the period is no longer than twice the dwell plus twice the travel.
        return LerpInteger(elevator.MaximumTopMillimetres, elevator.MinimumTopMillimetres, phase, elevator.TravelTicks);
    }

    /// <summary>Returns a continuous platform height at a fractional tick time.</summary>
    public static double GetElevatorTopMillimetres(int elevatorIndex, double simulationTick)
    {
        // Times at or below zero return the tick-0 height. Otherwise the height is interpolated
        // linearly between the two enclosing integer ticks. For example, tick 10.25 with heights
        // 1000 and 1040 gives 1010.
        if (simulationTick <= 0d) return GetElevatorTopMillimetres(elevatorIndex, 0UL);
        ulong baseTick = (ulong)Math.Floor(simulationTick);
        double fraction = simulationTick - baseTick;
        int startY = GetElevatorTopMillimetres(elevatorIndex, baseTick);
        int endY = GetElevatorTopMillimetres(elevatorIndex, baseTick + 1UL);
        return startY + (endY - startY) * fraction;
    }

    /// <summary>
    /// The platform is a box whose top is the tick's height, extending down by its thickness. X and
    /// Z never change.
    /// </summary>
    public static ArenaBox GetElevatorBox(int elevatorIndex, ulong simulationTick)
    {
        ArenaElevator elevator = GetElevator(elevatorIndex);
        int topY = GetElevatorTopMillimetres(elevatorIndex, simulationTick);
        return Box(
            elevator.CentreXMillimetres - elevator.HalfSizeXMillimetres,
            elevator.CentreXMillimetres + elevator.HalfSizeXMillimetres,
            topY - elevator.PlatformThicknessMillimetres,
            topY,
            elevator.CentreZMillimetres - elevator.HalfSizeZMillimetres,
            elevator.CentreZMillimetres + elevator.HalfSizeZMillimetres,
            ArenaSolidPurpose.Platform);
    }

    /// <summary>
    /// Maps an elevator index to handle index + 1 and throws for indexes outside the table.
    /// TryGetElevatorIndex is its inverse.
    /// </summary>
    public static byte GetElevatorMovementBaseHandle(int elevatorIndex)
    {
        if ((uint)elevatorIndex >= (uint)ElevatorCount)
            throw new ArgumentOutOfRangeException(nameof(elevatorIndex));

        return (byte)(elevatorIndex + 1);
    }

    public static bool TryGetElevatorIndex(byte movementBaseHandle, out int elevatorIndex)
    {
        // Handle 0 becomes -1, which the unsigned compare rejects, so the no-base handle never
        // maps to an elevator. Handles 7..255 are rejected too.
        elevatorIndex = movementBaseHandle - 1;
        return (uint)elevatorIndex < (uint)ElevatorCount;
    }

    public static bool IsValidMovementBaseHandle(byte movementBaseHandle)
        => movementBaseHandle == NoMovementBaseHandle
            || TryGetElevatorIndex(movementBaseHandle, out _);

    /// <summary>
    /// Gives how far the platform top moved between the previous tick and this one. Tick 0 has no
    /// previous tick, so it returns false, as it does for a non-elevator handle. For example, tops
    /// 3126 then 3150 give +24.
    /// </summary>
    public static bool TryGetMovementBaseVerticalDelta(byte movementBaseHandle, ulong simulationTick,
        out int verticalDeltaMillimetres)
    {
        verticalDeltaMillimetres = 0;
        if (simulationTick == 0 || !TryGetElevatorIndex(movementBaseHandle, out int elevatorIndex))
            return false;

        verticalDeltaMillimetres = GetElevatorTopMillimetres(elevatorIndex, simulationTick)
            - GetElevatorTopMillimetres(elevatorIndex, simulationTick - 1);
        return true;
    }

    /// <summary>Returns an exact elevator top height for a fractional server render slice.</summary>
    public static bool TryGetMovementBaseTopMillimetres(byte movementBaseHandle, double simulationTick,
        out double topMillimetres)
    {
        // A handle of 0 or one outside the elevator range reports false with a top of 0.
        if (!TryGetElevatorIndex(movementBaseHandle, out int elevatorIndex))
        {
            topMillimetres = 0d;
            return false;
        }

        topMillimetres = GetElevatorTopMillimetres(elevatorIndex, simulationTick);
        return true;
    }

    /// <summary>
    /// The horizontal test is an axis-aligned rectangle around the ladder centre, inclusive at its
    /// edges, and ignores ClimbFacingYaw. The height window is the ladder's range widened by 35 mm
    /// at each end.
    /// </summary>
    public static bool TryGetLadderAt(int positionXMillimetres, int positionYMillimetres,
        int positionZMillimetres, out ArenaLadder ladder)
    {
        for (int index = 0; index < LadderCount; index++)
        {
            ArenaLadder candidate = GetLadder(index);
            bool insideHorizontally =
                positionXMillimetres >= candidate.CentreXMillimetres - candidate.HalfSizeXMillimetres
                && positionXMillimetres <= candidate.CentreXMillimetres + candidate.HalfSizeXMillimetres
                && positionZMillimetres >= candidate.CentreZMillimetres - candidate.HalfSizeZMillimetres
                && positionZMillimetres <= candidate.CentreZMillimetres + candidate.HalfSizeZMillimetres;
            bool supportRange = positionYMillimetres
                >= candidate.MinimumYMillimetres - SupportToleranceMillimetres
                && positionYMillimetres <= candidate.MaximumYMillimetres + SupportToleranceMillimetres;
            if (!insideHorizontally || !supportRange) continue;
            ladder = candidate;
            return true;
        }
        ladder = default;
        return false;
    }


    /// <summary>Finds a ladder top seen from its walk-on side.</summary>
    public static bool TryGetLadderTopMountAt(int positionXMillimetres, int positionYMillimetres,
        int positionZMillimetres, int playerRadiusMillimetres, out ArenaLadder ladder)
    {
        for (int index = 0; index < LadderCount; index++)
        {
            ArenaLadder candidate = GetLadder(index);
            // Feet must be within 350 mm of the ladder top, and the position must lie in the
            // corridor on its forward side, where topSideOnly permits at most 35 mm behind the
            // ladder plane.
            if (Math.Abs(positionYMillimetres - candidate.MaximumYMillimetres) > 350
                || !IsInsideLadderTraversalCorridor(candidate, positionXMillimetres, positionZMillimetres,
                    playerRadiusMillimetres, true)) continue;
            ladder = candidate;
            return true;
        }
        ladder = default;
        return false;
    }

    /// <summary>Finds a ladder whose traversal corridor and climbable height range contain the position.</summary>
    public static bool TryGetLadderTraversalAt(int positionXMillimetres, int positionYMillimetres,
        int positionZMillimetres, int playerRadiusMillimetres, out ArenaLadder ladder)
    {
        for (int index = 0; index < LadderCount; index++)
        {
            ArenaLadder candidate = GetLadder(index);
            // Unlike the top-mount test, the corridor here extends the full corridor depth on both
            // sides of the ladder.
            if (positionYMillimetres < candidate.MinimumYMillimetres - SupportToleranceMillimetres
                || positionYMillimetres > candidate.MaximumYMillimetres + SupportToleranceMillimetres
                || !IsInsideLadderTraversalCorridor(candidate, positionXMillimetres, positionZMillimetres,
                    playerRadiusMillimetres, false)) continue;
            ladder = candidate;
            return true;
        }
        ladder = default;
        return false;
    }

    /// <summary>
    /// A top dismount places the body in front of the ladder along its facing forward; a bottom
    /// dismount places it behind. The distance is half depth + radius + 100 mm. For example, at yaw
    /// 32768 forward is (0, -1), so a top dismount lands at centre Z minus that distance.
    /// </summary>
    public static void GetLadderDismountPosition(in ArenaLadder ladder, int playerRadiusMillimetres,
        bool top, out int positionXMillimetres, out int positionZMillimetres)
    {
        GetFrame(ladder.ClimbFacingYaw, out _, out _, out double forwardX, out double forwardZ);
        int sign = top ? 1 : -1;
        int offset = ladder.HalfSizeZMillimetres + playerRadiusMillimetres + 100;
        positionXMillimetres = (int)Math.Round(
            ladder.CentreXMillimetres + forwardX * offset * sign);
        positionZMillimetres = (int)Math.Round(
            ladder.CentreZMillimetres + forwardZ * offset * sign);
    }

    /// <summary>
    /// Finds the first elevator, in index order, that a body was standing on at the previous tick,
    /// and returns how far the platform moved since then. Tick 0 has no previous tick and returns
    /// false.
    /// </summary>
    public static bool TryCarryByElevator(int positionXMillimetres, int positionYMillimetres,
        int positionZMillimetres, int radiusMillimetres, ulong simulationTick,
        out int verticalDeltaMillimetres)
    {
        verticalDeltaMillimetres = 0;
        if (simulationTick == 0) return false;
        for (int index = 0; index < ElevatorCount; index++)
        {
            // The platform box at the previous tick is used so that a body resting on the old top
            // is still found after the platform has moved away from it. Feet must be within 35 mm
            // of that old top, and the footprints must touch.
            ArenaBox previous = GetElevatorBox(index, simulationTick - 1);
            if (Math.Abs(positionYMillimetres - previous.MaximumYMillimetres) > SupportToleranceMillimetres
                || !CircleIntersectsBoxFootprint(positionXMillimetres, positionZMillimetres, radiusMillimetres, previous))
                continue;
            ArenaBox current = GetElevatorBox(index, simulationTick);
            verticalDeltaMillimetres = current.MaximumYMillimetres - previous.MaximumYMillimetres;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Moves a body horizontally for one tick. It may step it up, and it reports which axes
    /// collided and whether motion stopped. Position arguments are updated in place; Y changes only
    /// through step-ups.
    /// </summary>
    public static HorizontalCollisionFlags MoveHorizontal(
        ref int positionXMillimetres, ref int positionYMillimetres, ref int positionZMillimetres,
        int deltaXMillimetres, int deltaZMillimetres, int radiusMillimetres, int heightMillimetres,
        int maximumStepHeightMillimetres, ulong simulationTick, bool allowStepUp,
        ushort openDoorMask = 0)
    {
        // Out-of-range deltas are refused outright: the position is left untouched and the
        // offending axes are flagged along with Stopped.
        bool invalidX = deltaXMillimetres < -MaximumHorizontalDeltaMillimetresPerTick
            || deltaXMillimetres > MaximumHorizontalDeltaMillimetresPerTick;
        bool invalidZ = deltaZMillimetres < -MaximumHorizontalDeltaMillimetresPerTick
            || deltaZMillimetres > MaximumHorizontalDeltaMillimetresPerTick;
        if (invalidX || invalidZ)
        {
            return HorizontalCollisionFlags.Stopped
                | (invalidX ? HorizontalCollisionFlags.X : HorizontalCollisionFlags.None)
                | (invalidZ ? HorizontalCollisionFlags.Z : HorizontalCollisionFlags.None);
        }

        int longestDelta = Math.Max(
            Math.Abs(deltaXMillimetres),
            Math.Abs(deltaZMillimetres));
        // The substep count is the longest axis divided by 150, rounded up, with a minimum of 1 so
        // that a zero move still runs one substep.
        int substepCount = Math.Max(
            1,
            (longestDelta + MaximumHorizontalSubstepMillimetres - 1) / MaximumHorizontalSubstepMillimetres);
        int previousXNumerator=0;
        int previousZNumerator=0;
        HorizontalCollisionFlags result = HorizontalCollisionFlags.None;
        for (int substep = 1; substep <= substepCount; substep++)
        {
            // Each substep is the difference of cumulative targets, so the pieces always sum
            // exactly to the request. For example, X 400 and Z -100 over three substeps give X
            // 133, 133, 134 and Z -33, -33, -34.
            int targetXNumerator = (int)((long)deltaXMillimetres * substep / substepCount);
            int targetZNumerator = (int)((long)deltaZMillimetres * substep / substepCount);
            int substepDeltaX = targetXNumerator - previousXNumerator;
            int substepDeltaZ = targetZNumerator - previousZNumerator;
            previousXNumerator = targetXNumerator;
            previousZNumerator = targetZNumerator;
            HorizontalCollisionFlags substepResult = MoveHorizontalSubstep(
                ref positionXMillimetres,
                ref positionYMillimetres,
                ref positionZMillimetres,
                substepDeltaX,
                substepDeltaZ,
                radiusMillimetres,
                heightMillimetres,
                maximumStepHeightMillimetres,
                simulationTick,
                allowStepUp,
                openDoorMask);
            result |= substepResult;
            // Later substeps are skipped once one stops. Collision flags from all executed
            // substeps are OR-ed together.
            if ((substepResult & HorizontalCollisionFlags.Stopped) != 0) break;
        }
        return result;
    }

    /// <summary>
    /// Moves one substep. It clamps the move to the arena, tries the full move with step-up, and if
    /// blocked advances to the last clear 256th and slides along the blocking normal. It does this
    /// for up to three attempts.
    /// </summary>
    private static HorizontalCollisionFlags MoveHorizontalSubstep(
        ref int positionXMillimetres,
        ref int positionYMillimetres,
        ref int positionZMillimetres,
        int deltaXMillimetres,
        int deltaZMillimetres,
        int radiusMillimetres,
        int heightMillimetres,
        int maximumStepHeightMillimetres,
        ulong simulationTick,
        bool allowStepUp,
        ushort openDoorMask)
    {
        const int PlayerCollisionSkinMillimetres = HorizontalContactSkinMillimetres;
        // Checked arithmetic throws rather than wrapping if a radius near int.MaxValue is passed.
        int movementRadiusMillimetres = checked(radiusMillimetres + PlayerCollisionSkinMillimetres);
        long requestedCandidateXMillimetres = (long)positionXMillimetres + deltaXMillimetres;
        long requestedCandidateZMillimetres = (long)positionZMillimetres + deltaZMillimetres;
        // The centre's limits are the arena bounds pulled in by the movement radius, so the body's
        // edge can touch the arena limit but not cross it.
        int minimumCentreXMillimetres = MinimumXMillimetres + movementRadiusMillimetres;
        int maximumCentreXMillimetres = MaximumXMillimetres - movementRadiusMillimetres;
        int minimumCentreZMillimetres = MinimumZMillimetres + movementRadiusMillimetres;
        int maximumCentreZMillimetres = MaximumZMillimetres - movementRadiusMillimetres;
        int candidateXMillimetres = (int)Math.Clamp(
            requestedCandidateXMillimetres,
            minimumCentreXMillimetres,
            maximumCentreXMillimetres);
        int candidateZMillimetres = (int)Math.Clamp(
            requestedCandidateZMillimetres,
            minimumCentreZMillimetres,
            maximumCentreZMillimetres);
        int clampedDeltaXMillimetres = candidateXMillimetres - positionXMillimetres;
        int clampedDeltaZMillimetres = candidateZMillimetres - positionZMillimetres;
        HorizontalCollisionFlags result = HorizontalCollisionFlags.None;
        bool invalidX = candidateXMillimetres != requestedCandidateXMillimetres;
        bool invalidZ = candidateZMillimetres != requestedCandidateZMillimetres;
        if (invalidX) result |= HorizontalCollisionFlags.X;
        if (invalidZ) result |= HorizontalCollisionFlags.Z;
        // If exactly one axis was clamped and the other still moves, the body slides along the
        // arena edge and is not yet treated as stopped.
        bool fullOppositeAxis = invalidX && !invalidZ && clampedDeltaZMillimetres != 0
            || invalidZ && !invalidX && clampedDeltaXMillimetres != 0;
        bool stopped = (invalidX || invalidZ) && !fullOppositeAxis;
        // With no motion left after clamping, Stopped is reported unless nothing was requested and
        // nothing was clamped.
        if (clampedDeltaXMillimetres == 0 && clampedDeltaZMillimetres == 0)
        {
            return deltaXMillimetres == 0 && deltaZMillimetres == 0 && !stopped
                ? result
                : result | HorizontalCollisionFlags.Stopped;
        }

        for (int iteration = 0;
            iteration < MaximumHorizontalContactIterations
                && (clampedDeltaXMillimetres != 0 || clampedDeltaZMillimetres != 0);
            iteration++)
        {
            candidateXMillimetres = positionXMillimetres + clampedDeltaXMillimetres;
            candidateZMillimetres = positionZMillimetres + clampedDeltaZMillimetres;
            int candidateYMillimetres = positionYMillimetres;
            // The first attempt takes the whole remaining delta, stepping up if allowed. Success
            // returns immediately, with Stopped added only if the arena clamp stopped it.
            if (TryOccupyOrStep(
                candidateXMillimetres,
                ref candidateYMillimetres,
                candidateZMillimetres,
                movementRadiusMillimetres,
                heightMillimetres,
                maximumStepHeightMillimetres,
                simulationTick,
                allowStepUp,
                openDoorMask))
            {
                positionXMillimetres = candidateXMillimetres;
                positionYMillimetres = candidateYMillimetres;
                positionZMillimetres = candidateZMillimetres;
                return stopped ? result | HorizontalCollisionFlags.Stopped : result;
            }

            // Binary-searches for the largest 256th of the delta whose end position is still
            // clear, at the current Y and without stepping.
            int safeContactFraction = FindLastSafeHorizontalFraction(
                positionXMillimetres,
                positionYMillimetres,
                positionZMillimetres,
                clampedDeltaXMillimetres,
                clampedDeltaZMillimetres,
                movementRadiusMillimetres,
                heightMillimetres,
                simulationTick,
                openDoorMask);
            // A result of 0 while overlapping even at the start means the body began inside
            // something, at least within its skin.
            if (safeContactFraction == 0
                && IsBodyOverlappingSolid(
                    positionXMillimetres,
                    positionYMillimetres,
                    positionZMillimetres,
                    movementRadiusMillimetres,
                    heightMillimetres,
                    simulationTick,
                    openDoorMask))
            {
                // Overlap is tested again with the bare radius. If only the skin overlaps and
                // nothing opposes the move, the whole candidate is retried at the bare radius, so
                // skin contact alone cannot freeze the body.
                bool embedded = IsBodyOverlappingSolid(
                    positionXMillimetres,
                    positionYMillimetres,
                    positionZMillimetres,
                    radiusMillimetres,
                    heightMillimetres,
                    simulationTick,
                    openDoorMask);
                bool hasNormal = TryGetHorizontalBlockingNormal(
                    positionXMillimetres,
                    positionYMillimetres,
                    positionZMillimetres,
                    movementRadiusMillimetres,
                    heightMillimetres,
                    simulationTick,
                    openDoorMask,
                    clampedDeltaXMillimetres,
                    clampedDeltaZMillimetres,
                    out double embeddedNormalX,
                    out double embeddedNormalZ);
                if (!embedded && !hasNormal)
                {
                    candidateYMillimetres = positionYMillimetres;
                    if (TryOccupyOrStep(
                        candidateXMillimetres,
                        ref candidateYMillimetres,
                        candidateZMillimetres,
                        radiusMillimetres,
                        heightMillimetres,
                        maximumStepHeightMillimetres,
                        simulationTick,
                        allowStepUp,
                        openDoorMask))
                    {
                        positionXMillimetres = candidateXMillimetres;
                        positionYMillimetres = candidateYMillimetres;
                        positionZMillimetres = candidateZMillimetres;
                        return stopped ? result | HorizontalCollisionFlags.Stopped : result;
                    }
                }
            }

            // The position one 256th past the safe point is where an obstacle is actually
            // overlapped, so the blocking normal is probed there. At the safe point nothing
            // overlaps and no normal would be found.
            int touchingFraction = Math.Min(
                ContactFractionDenominator,
                safeContactFraction + 1);
            int touchingXMillimetres = positionXMillimetres
                + ScaleContactDelta(clampedDeltaXMillimetres, touchingFraction);
            int touchingZMillimetres = positionZMillimetres
                + ScaleContactDelta(clampedDeltaZMillimetres, touchingFraction);
            int safeDeltaXMillimetres = ScaleContactDelta(
                clampedDeltaXMillimetres,
                safeContactFraction);
            int safeDeltaZMillimetres = ScaleContactDelta(
                clampedDeltaZMillimetres,
                safeContactFraction);

            // The body advances to the last clear fraction, and the unused part of the delta is
            // kept for sliding.
            positionXMillimetres += safeDeltaXMillimetres;
            positionZMillimetres += safeDeltaZMillimetres;
            int remainingDeltaXMillimetres = clampedDeltaXMillimetres - safeDeltaXMillimetres;
            int remainingDeltaZMillimetres = clampedDeltaZMillimetres - safeDeltaZMillimetres;
            // If no overlapped solid opposes the remaining motion, the substep ends there, with
            // the axes that still had motion flagged.
            if (!TryGetHorizontalBlockingNormal(
                touchingXMillimetres,
                positionYMillimetres,
                touchingZMillimetres,
                movementRadiusMillimetres,
                heightMillimetres,
                simulationTick,
                openDoorMask,
                remainingDeltaXMillimetres,
                remainingDeltaZMillimetres,
                out double normalX,
                out double normalZ))
            {
                return result
                    | HorizontalCollisionFlags.Stopped
                    | CollisionAxesForDelta(
                        remainingDeltaXMillimetres,
                        remainingDeltaZMillimetres);
            }
            // Axis flags come from the normal's components. A diagonal normal from a corner or
            // cylinder flags both axes.
            if (Math.Abs(normalX) > 0.000001d) result |= HorizontalCollisionFlags.X;
            if (Math.Abs(normalZ) > 0.000001d) result |= HorizontalCollisionFlags.Z;

            // Normals point from the obstacle toward the body, so a negative dot product means the
            // remaining motion pushes into it. Zero or positive means there is nothing to slide
            // along.
            double remainingIntoBlock = remainingDeltaXMillimetres * normalX
                + remainingDeltaZMillimetres * normalZ;
            if (remainingIntoBlock >= 0d)
            {
                return result | HorizontalCollisionFlags.Stopped;
            }

            // Removing the component along the normal leaves the tangential part. For example,
            // remaining (100, 100) against normal (-1, 0) gives a dot of -100 and a slide of (0,
            // 100); remaining (100, 0) gives (0, 0), which stops.
            clampedDeltaXMillimetres = (int)Math.Round(
                remainingDeltaXMillimetres - remainingIntoBlock * normalX);
            clampedDeltaZMillimetres = (int)Math.Round(
                remainingDeltaZMillimetres - remainingIntoBlock * normalZ);
            if (clampedDeltaXMillimetres == 0 && clampedDeltaZMillimetres == 0)
            {
                return result | HorizontalCollisionFlags.Stopped;
            }
        }

        // Motion still left after the last attempt, or an earlier arena clamp, ends the substep as
        // Stopped.
        if (clampedDeltaXMillimetres != 0 || clampedDeltaZMillimetres != 0 || stopped)
        {
            return result | HorizontalCollisionFlags.Stopped;
        }

        return result;
    }

    /// <summary>
    /// Returns the largest fraction, in 256ths, of the delta whose end position does not overlap
    /// solids at the given Y. It never tests fraction 0 or 256 itself.
    /// </summary>
    private static int FindLastSafeHorizontalFraction(
        int positionXMillimetres,
        int positionYMillimetres,
        int positionZMillimetres,
        int deltaXMillimetres,
        int deltaZMillimetres,
        int radiusMillimetres,
        int heightMillimetres,
        ulong simulationTick,
        ushort openDoorMask)
    {
        // The current position is taken as safe; the complete requested movement is the outer boundary.
        int safeFraction = 0;
        int blockedFraction = ContactFractionDenominator;
        // The invariant is that safeFraction is clear and blockedFraction is blocked. Each pass
        // halves the gap, so 256 resolves in eight overlap tests.
        while (safeFraction + 1 < blockedFraction)
        {
            int candidateFraction = safeFraction
                + ((blockedFraction - safeFraction) / 2);
            int candidateXMillimetres = positionXMillimetres
                + ScaleContactDelta(deltaXMillimetres, candidateFraction);
            int candidateZMillimetres = positionZMillimetres
                + ScaleContactDelta(deltaZMillimetres, candidateFraction);
            if (IsBodyOverlappingSolid(
                candidateXMillimetres,
                positionYMillimetres,
                candidateZMillimetres,
                radiusMillimetres,
                heightMillimetres,
                simulationTick,
                openDoorMask))
            {
                blockedFraction = candidateFraction;
            }
            else
            {
                safeFraction = candidateFraction;
            }
        }
        return safeFraction;
    }

    /// <summary>
    /// The scaled delta is truncated toward zero. For example, 150 mm at 129/256 gives 75 mm.
    /// </summary>
    private static int ScaleContactDelta(int delta, int fraction)
        => (int)((long)delta * fraction / ContactFractionDenominator);

    /// <summary>
    /// Flags each axis that still had motion when the substep was stopped.
    /// </summary>
    private static HorizontalCollisionFlags CollisionAxesForDelta(int deltaX, int deltaZ)
    {
        return (deltaX != 0 ? HorizontalCollisionFlags.X : HorizontalCollisionFlags.None)
            | (deltaZ != 0 ? HorizontalCollisionFlags.Z : HorizontalCollisionFlags.None);
    }

    /// <summary>
    /// Convenience overload that discards the movement base handle.
    /// </summary>
    public static bool TryFindHighestSupport(
        int positionXMillimetres, int positionZMillimetres, int radiusMillimetres,
        int minimumTopMillimetres, int maximumTopMillimetres, ulong simulationTick,
        out int supportTopMillimetres)
        => TryFindHighestSupport(positionXMillimetres, positionZMillimetres, radiusMillimetres,
            minimumTopMillimetres, maximumTopMillimetres, simulationTick,
            out supportTopMillimetres, out _);

    /// <summary>
    /// Finds the highest top, within the given inclusive range, of any static box, cylinder, ramp
    /// or elevator platform whose footprint touches the circle. It also reports which movement
    /// base, if any, provided that top.
    /// </summary>
    public static bool TryFindHighestSupport(
        int positionXMillimetres, int positionZMillimetres, int radiusMillimetres,
        int minimumTopMillimetres, int maximumTopMillimetres, ulong simulationTick,
        out int supportTopMillimetres, out byte movementBaseHandle)
    {
        // The ground plane at Y 0 is implicit support whenever 0 lies in the range, and it carries
        // the no-base handle.
        bool found = minimumTopMillimetres <= 0 && maximumTopMillimetres >= 0;
        int highest = found ? 0 : int.MinValue;
        byte selectedBaseHandle = NoMovementBaseHandle;
        // A circle under 2000 mm in radius can touch at most one region. Otherwise every region is
        // scanned with an overlap filter.
        int precomputedRegion = FindSingleCircleRegion(
            positionXMillimetres,
            positionZMillimetres,
            radiusMillimetres);
        int regionStart = precomputedRegion >= 0 ? precomputedRegion : 0;
        int regionEnd = precomputedRegion >= 0 ? precomputedRegion + 1 : SpatialRegionCount;
        for(int regionIndex=regionStart;regionIndex<regionEnd;regionIndex++)
        {
            ArenaSpatialRegion region=GetSpatialRegion(regionIndex);
            if(precomputedRegion < 0 && !CircleMayOverlapRegion(positionXMillimetres,positionZMillimetres,
                radiusMillimetres,region)) continue;
            int end=region.StaticBoxStart+region.StaticBoxCount;
            for(int index=region.StaticBoxStart;index<end;index++)
            {
                ArenaBox box = GetStaticBox(index);
                ConsiderBoxSupport(box, positionXMillimetres, positionZMillimetres, radiusMillimetres,
                    minimumTopMillimetres, maximumTopMillimetres, ref found, ref highest,
                    ref selectedBaseHandle, NoMovementBaseHandle);
            }
            end=region.CylinderStart+region.CylinderCount;
            for(int index=region.CylinderStart;index<end;index++)
            {
                ArenaCylinder cylinder = GetCylinder(index);
                int combinedRadius = radiusMillimetres + cylinder.RadiusMillimetres;
                long dx = (long)positionXMillimetres - cylinder.CentreXMillimetres;
                long dz = (long)positionZMillimetres - cylinder.CentreZMillimetres;
                // A cylinder's top supports the body when the centres are within the summed radii,
                // boundary included, and the top lies in range.
                if (cylinder.MaximumYMillimetres >= minimumTopMillimetres
                    && cylinder.MaximumYMillimetres <= maximumTopMillimetres
                    && dx * dx + dz * dz <= (long)combinedRadius * combinedRadius)
                {
                    ConsiderSupportCandidate(cylinder.MaximumYMillimetres, NoMovementBaseHandle,
                        ref found, ref highest, ref selectedBaseHandle);
                }
            }
            end=region.RampStart+region.RampCount;
            for(int index=region.RampStart;index<end;index++)
            {
                ArenaRamp ramp = GetRamp(index);
                if (TryGetRampSupportHeight(ramp, positionXMillimetres, positionZMillimetres, radiusMillimetres, out int rampTop)
                    && rampTop >= minimumTopMillimetres && rampTop <= maximumTopMillimetres)
                {
                    ConsiderSupportCandidate(rampTop, NoMovementBaseHandle,
                        ref found, ref highest, ref selectedBaseHandle);
                }
            }
            end=region.ElevatorStart+region.ElevatorCount;
            for(int index=region.ElevatorStart;index<end;index++)
            {
                ArenaBox platform = GetElevatorBox(index, simulationTick);
                // Elevator candidates carry their movement base handle, so a body found on a
                // platform can later be carried by it.
                ConsiderBoxSupport(platform, positionXMillimetres, positionZMillimetres, radiusMillimetres,
                    minimumTopMillimetres, maximumTopMillimetres, ref found, ref highest,
                    ref selectedBaseHandle, GetElevatorMovementBaseHandle(index));
            }
        }

        // When nothing is found, the top is int.MinValue and the handle is 0.
        supportTopMillimetres = highest;
        movementBaseHandle = selectedBaseHandle;
        return found;
    }

    /// <summary>
    /// Searches for landing support over the vertical span swept by the feet this tick. It then
    /// adds moving platforms whose top passed the feet between the previous and the current tick.
    /// </summary>
    public static bool TryFindHighestLandingSupport(
        int positionXMillimetres, int positionZMillimetres, int radiusMillimetres,
        int previousPlayerBottomMillimetres, int currentPlayerBottomMillimetres, ulong simulationTick,
        out int supportTopMillimetres, out byte movementBaseHandle)
    {
        bool found = TryFindHighestSupport(
            positionXMillimetres,
            positionZMillimetres,
            radiusMillimetres,
            Math.Min(previousPlayerBottomMillimetres, currentPlayerBottomMillimetres),
            Math.Max(previousPlayerBottomMillimetres, currentPlayerBottomMillimetres),
            simulationTick,
            out int highest,
            out byte selectedBaseHandle);
        // Tick 0 has no previous platform height, so only the swept-range search applies.
        if (simulationTick != 0)
        {
            int precomputedRegion=FindSingleCircleRegion(positionXMillimetres,positionZMillimetres,radiusMillimetres);
            int regionStart=precomputedRegion>=0?precomputedRegion:0;
            int regionEnd=precomputedRegion>=0?precomputedRegion+1:SpatialRegionCount;
            for(int regionIndex=regionStart;regionIndex<regionEnd;regionIndex++)
            {
                ArenaSpatialRegion region=GetSpatialRegion(regionIndex);
                if(precomputedRegion < 0 && !CircleMayOverlapRegion(positionXMillimetres,positionZMillimetres,
                    radiusMillimetres,region)) continue;
                int end=region.ElevatorStart+region.ElevatorCount;
                for(int index=region.ElevatorStart;index<end;index++)
                {
                    ArenaBox current=GetElevatorBox(index,simulationTick);
                    if(!CircleIntersectsBoxFootprint(positionXMillimetres,positionZMillimetres,radiusMillimetres,
                        current)) continue;
                    int previousTop=GetElevatorTopMillimetres(index,simulationTick-1);
                    int currentTop=current.MaximumYMillimetres;
                    long previousGap=(long)previousPlayerBottomMillimetres-previousTop;
                    long currentGap=(long)currentPlayerBottomMillimetres-currentTop;
                    // Feet that were at or above the previous top and are now at or below the
                    // current top met the platform. For example, feet 1000 then 990 and a top
                    // rising 980 then 1010: the range 990..1000 misses 1010, but the gaps 20 and
                    // -20 accept it.
                    if(previousGap>=0 && currentGap<=0)
                        ConsiderSupportCandidate(currentTop,GetElevatorMovementBaseHandle(index),
                            ref found,ref highest,ref selectedBaseHandle);
                }
            }
        }

        supportTopMillimetres = highest;
        movementBaseHandle = selectedBaseHandle;
        return found;
    }

    /// <summary>
    /// Finds the lowest bottom face, within the given inclusive range, of a static box or elevator
    /// platform above the circle. Cylinders, ramps and doors are not considered.
    /// </summary>
    public static bool TryFindLowestCeiling(
        int positionXMillimetres, int positionZMillimetres, int radiusMillimetres,
        int minimumBottomMillimetres, int maximumBottomMillimetres, ulong simulationTick,
        out int ceilingBottomMillimetres)
    {
        bool found = false;
        int lowest = int.MaxValue;
        int precomputedRegion = FindSingleCircleRegion(
            positionXMillimetres,
            positionZMillimetres,
            radiusMillimetres);
        int regionStart = precomputedRegion >= 0 ? precomputedRegion : 0;
        int regionEnd = precomputedRegion >= 0 ? precomputedRegion + 1 : SpatialRegionCount;
        for(int regionIndex=regionStart;regionIndex<regionEnd;regionIndex++)
        {
            ArenaSpatialRegion region=GetSpatialRegion(regionIndex);
            if(precomputedRegion < 0 && !CircleMayOverlapRegion(positionXMillimetres,positionZMillimetres,
                radiusMillimetres,region)) continue;
            int end=region.StaticBoxStart+region.StaticBoxCount;
            for(int index=region.StaticBoxStart;index<end;index++)
            {
                ArenaBox box = GetStaticBox(index);
                if (box.MinimumYMillimetres < minimumBottomMillimetres
                    || box.MinimumYMillimetres > maximumBottomMillimetres
                    || !CircleIntersectsBoxFootprint(positionXMillimetres, positionZMillimetres, radiusMillimetres, box))
                    continue;
                found = true;
                lowest = Math.Min(lowest, box.MinimumYMillimetres);
            }
            end=region.ElevatorStart+region.ElevatorCount;
            for(int index=region.ElevatorStart;index<end;index++)
            {
                ArenaBox platform = GetElevatorBox(index, simulationTick);
                if (platform.MinimumYMillimetres < minimumBottomMillimetres
                    || platform.MinimumYMillimetres > maximumBottomMillimetres
                    || !CircleIntersectsBoxFootprint(positionXMillimetres, positionZMillimetres, radiusMillimetres, platform))
                    continue;
                found = true;
                lowest = Math.Min(lowest, platform.MinimumYMillimetres);
            }
        }

        // When nothing is found, the ceiling is int.MaxValue.
        ceilingBottomMillimetres = lowest;
        return found;
    }

    /// <summary>
    /// Reports whether a vertical cylinder body of this radius and height overlaps any static box,
    /// cylinder, elevator platform at the tick, closed door or ramp.
    /// </summary>
    public static bool IsBodyOverlappingSolid(
        int positionXMillimetres, int positionYMillimetres, int positionZMillimetres,
        int radiusMillimetres, int heightMillimetres, ulong simulationTick,
        ushort openDoorMask = 0)
    {
        int playerTop = positionYMillimetres + heightMillimetres;
        int precomputedRegion = FindSingleCircleRegion(
            positionXMillimetres,
            positionZMillimetres,
            radiusMillimetres);
        int regionStart = precomputedRegion >= 0 ? precomputedRegion : 0;
        int regionEnd = precomputedRegion >= 0 ? precomputedRegion + 1 : SpatialRegionCount;
        for(int regionIndex=regionStart;regionIndex<regionEnd;regionIndex++)
        {
            ArenaSpatialRegion region=GetSpatialRegion(regionIndex);
            if(precomputedRegion < 0 && !CircleMayOverlapRegion(positionXMillimetres,positionZMillimetres,
                radiusMillimetres,region)) continue;
            int end=region.StaticBoxStart+region.StaticBoxCount;
            for(int index=region.StaticBoxStart;index<end;index++)
            {
                ArenaBox box = GetStaticBox(index);
                // The vertical test is strict, so feet exactly on a box top are not overlapping.
                // The footprint test includes its boundary, so horizontal contact does overlap.
                if (VerticalIntervalsOverlap(positionYMillimetres, playerTop,
                    box.MinimumYMillimetres, box.MaximumYMillimetres)
                    && CircleIntersectsBoxFootprint(positionXMillimetres, positionZMillimetres,
                        radiusMillimetres, box))
                    return true;
            }
            end=region.CylinderStart+region.CylinderCount;
            for(int index=region.CylinderStart;index<end;index++)
            {
                ArenaCylinder cylinder = GetCylinder(index);
                if (VerticalIntervalsOverlap(positionYMillimetres, playerTop,
                    cylinder.MinimumYMillimetres, cylinder.MaximumYMillimetres))
                {
                    int combinedRadius = radiusMillimetres + cylinder.RadiusMillimetres;
                    long dx = (long)positionXMillimetres - cylinder.CentreXMillimetres;
                    long dz = (long)positionZMillimetres - cylinder.CentreZMillimetres;
                    // Cylinder contact is strict: a body exactly at the summed radii does not
                    // overlap.
                    if (dx * dx + dz * dz < (long)combinedRadius * combinedRadius)
                        return true;
                }
            }
            end=region.ElevatorStart+region.ElevatorCount;
            for(int index=region.ElevatorStart;index<end;index++)
            {
                ArenaBox platform = GetElevatorBox(index, simulationTick);
                if (VerticalIntervalsOverlap(positionYMillimetres, playerTop,
                    platform.MinimumYMillimetres, platform.MaximumYMillimetres)
                    && CircleIntersectsBoxFootprint(positionXMillimetres, positionZMillimetres,
                        radiusMillimetres, platform))
                    return true;
            }
            end=region.DoorStart+region.DoorCount;
            for(int index=region.DoorStart;index<end;index++)
            {
                if ((openDoorMask & (1 << index)) != 0) continue;
                ArenaBox door = GetDoorBox(index);
                if (VerticalIntervalsOverlap(positionYMillimetres, playerTop, door.MinimumYMillimetres, door.MaximumYMillimetres)
                    && CircleIntersectsBoxFootprint(positionXMillimetres, positionZMillimetres, radiusMillimetres, door))
                    return true;
            }
            end=region.RampStart+region.RampCount;
            for(int index=region.RampStart;index<end;index++)
            {
                ArenaRamp ramp = GetRamp(index);
                // A ramp overlaps the body when the feet are below the ramp surface under the body
                // and the head is above the ramp's lowest point.
                if (TryGetRampSupportHeight(ramp, positionXMillimetres, positionZMillimetres, radiusMillimetres, out int surface)
                    && positionYMillimetres < surface && playerTop > ramp.MinimumYMillimetres)
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Reports whether the body can stand at the candidate XZ, either at its current Y or by
    /// stepping up onto support. On a step-up it writes the new Y.
    /// </summary>
    private static bool TryOccupyOrStep(
        int candidateXMillimetres, ref int positionYMillimetres, int candidateZMillimetres,
        int radiusMillimetres, int heightMillimetres, int maximumStepHeightMillimetres,
        ulong simulationTick, bool allowStepUp, ushort openDoorMask)
    {
        if (!IsBodyOverlappingSolid(candidateXMillimetres, positionYMillimetres, candidateZMillimetres,
            radiusMillimetres, heightMillimetres, simulationTick, openDoorMask))
            return true;
        // Support is sought from 1 mm above the feet up to the step limit. For example, feet at 0
        // with a 400 mm limit accept a step top at 250.
        if (!allowStepUp || !TryFindHighestSupport(
            candidateXMillimetres,
            candidateZMillimetres,
            radiusMillimetres,
            positionYMillimetres + 1,
            positionYMillimetres + maximumStepHeightMillimetres,
            simulationTick,
            out int steppedY))
            return false;
        // The body must also be clear at the stepped height, or the step is refused.
        if (IsBodyOverlappingSolid(candidateXMillimetres, steppedY, candidateZMillimetres,
            radiusMillimetres, heightMillimetres, simulationTick, openDoorMask))
            return false;
        positionYMillimetres = steppedY;
        return true;
    }

    /// <summary>
    /// Among solids the body overlaps, picks the unit normal that most directly opposes the
    /// movement. It returns false if no overlapped solid opposes it.
    /// </summary>
    private static bool TryGetHorizontalBlockingNormal(
        int positionXMillimetres,
        int positionYMillimetres,
        int positionZMillimetres,
        int radiusMillimetres,
        int heightMillimetres,
        ulong simulationTick,
        ushort openDoorMask,
        int movementXMillimetres,
        int movementZMillimetres,
        out double normalX,
        out double normalZ)
    {
        normalX = 0d;
        normalZ = 0d;
        // Starting from zero opposition means a normal that is parallel to the movement, or points
        // along it, is never chosen.
        double strongestOpposition = 0d;
        int playerTop=positionYMillimetres + heightMillimetres;
        int precomputedRegion = FindSingleCircleRegion(
            positionXMillimetres,
            positionZMillimetres,
            radiusMillimetres);
        int regionStart = precomputedRegion >= 0 ? precomputedRegion : 0;
        int regionEnd = precomputedRegion >= 0 ? precomputedRegion + 1 : SpatialRegionCount;
        for(int regionIndex=regionStart;regionIndex<regionEnd;regionIndex++)
        {
            ArenaSpatialRegion region=GetSpatialRegion(regionIndex);
            if(precomputedRegion < 0 && !CircleMayOverlapRegion(positionXMillimetres,positionZMillimetres,
                radiusMillimetres,region)) continue;
            int end=region.StaticBoxStart+region.StaticBoxCount;
            for(int index=region.StaticBoxStart;index<end;index++)
            {
                ArenaBox box=GetStaticBox(index);
                ConsiderBlockingBoxNormal(
                    box,positionXMillimetres,positionYMillimetres,playerTop,positionZMillimetres,
                    radiusMillimetres,movementXMillimetres,movementZMillimetres,
                    ref strongestOpposition,ref normalX,ref normalZ);
            }
            end=region.CylinderStart+region.CylinderCount;
            for(int index=region.CylinderStart;index<end;index++)
            {
                ArenaCylinder cylinder=GetCylinder(index);
                if(!VerticalIntervalsOverlap(positionYMillimetres,playerTop,
                    cylinder.MinimumYMillimetres,cylinder.MaximumYMillimetres)) continue;
                long dx=(long)positionXMillimetres-cylinder.CentreXMillimetres;
                long dz=(long)positionZMillimetres-cylinder.CentreZMillimetres;
                int combinedRadius=radiusMillimetres+cylinder.RadiusMillimetres;
                // For a cylinder, the normal is the direction from its axis to the body's centre.
                if(dx*dx+dz*dz<(long)combinedRadius*combinedRadius)
                    ConsiderBlockingNormal(dx,dz,movementXMillimetres,movementZMillimetres,
                        ref strongestOpposition,ref normalX,ref normalZ);
            }
            end=region.ElevatorStart+region.ElevatorCount;
            for(int index=region.ElevatorStart;index<end;index++)
            {
                ArenaBox platform=GetElevatorBox(index,simulationTick);
                ConsiderBlockingBoxNormal(
                    platform,positionXMillimetres,positionYMillimetres,playerTop,positionZMillimetres,
                    radiusMillimetres,movementXMillimetres,movementZMillimetres,
                    ref strongestOpposition,ref normalX,ref normalZ);
            }
            end=region.DoorStart+region.DoorCount;
            for(int index=region.DoorStart;index<end;index++)
            {
                if ((openDoorMask & (1 << index)) != 0) continue;
                ArenaBox door=GetDoorBox(index);
                ConsiderBlockingBoxNormal(
                    door,positionXMillimetres,positionYMillimetres,playerTop,positionZMillimetres,
                    radiusMillimetres,movementXMillimetres,movementZMillimetres,
                    ref strongestOpposition,ref normalX,ref normalZ);
            }
        }
        return strongestOpposition > 0d;
    }

    /// <summary>
    /// Adds the normal from a box the body overlaps, taken from the nearest point on the box
    /// footprint to the body's centre.
    /// </summary>
    private static void ConsiderBlockingBoxNormal(
        ArenaBox box,
        int positionXMillimetres,
        int positionYMillimetres,
        int playerTopMillimetres,
        int positionZMillimetres,
        int radiusMillimetres,
        int movementXMillimetres,
        int movementZMillimetres,
        ref double strongestOpposition,
        ref double normalX,
        ref double normalZ)
    {
        if(!VerticalIntervalsOverlap(positionYMillimetres,playerTopMillimetres,
            box.MinimumYMillimetres,box.MaximumYMillimetres)
            || !CircleIntersectsBoxFootprint(positionXMillimetres,positionZMillimetres,
                radiusMillimetres,box)) return;
        int closestX=Math.Clamp(positionXMillimetres,box.MinimumXMillimetres,box.MaximumXMillimetres);
        int closestZ=Math.Clamp(positionZMillimetres,box.MinimumZMillimetres,box.MaximumZMillimetres);
        long candidateNormalX=(long)positionXMillimetres-closestX;
        long candidateNormalZ=(long)positionZMillimetres-closestZ;
        // With a zero movement as well, the normal has zero length and is discarded.
        if(candidateNormalX==0 && candidateNormalZ==0)
        {
            // An embedded centre has no closest-point normal; use the negated attempted movement instead.
            candidateNormalX=-movementXMillimetres;
            candidateNormalZ=-movementZMillimetres;
        }
        ConsiderBlockingNormal(candidateNormalX,candidateNormalZ,movementXMillimetres,movementZMillimetres,
            ref strongestOpposition,ref normalX,ref normalZ);
    }

    /// <summary>
    /// Normalises a candidate normal and keeps it if it opposes the movement more than the current
    /// best. Opposition is the negated dot product; for example, movement (100, 0) against normal
    /// (-1, 0) gives 100.
    /// </summary>
    private static void ConsiderBlockingNormal(
        long candidateNormalX,
        long candidateNormalZ,
        int movementXMillimetres,
        int movementZMillimetres,
        ref double strongestOpposition,
        ref double normalX,
        ref double normalZ)
    {
        double squaredLength=(double)candidateNormalX*candidateNormalX
            +(double)candidateNormalZ*candidateNormalZ;
        if(squaredLength<=0d) return;
        double inverseLength=1d/Math.Sqrt(squaredLength);
        double unitNormalX=candidateNormalX*inverseLength;
        double unitNormalZ=candidateNormalZ*inverseLength;
        double opposition=-(movementXMillimetres*unitNormalX+movementZMillimetres*unitNormalZ);
        if(opposition<=strongestOpposition) return;
        strongestOpposition=opposition;
        normalX=unitNormalX;
        normalZ=unitNormalZ;
    }

    private static void ConsiderBoxSupport(
        ArenaBox box, int positionXMillimetres, int positionZMillimetres, int radiusMillimetres,
        int minimumTopMillimetres, int maximumTopMillimetres, ref bool found, ref int highest,
        ref byte selectedBaseHandle, byte candidateBaseHandle)
    {
        if (box.MaximumYMillimetres < minimumTopMillimetres || box.MaximumYMillimetres > maximumTopMillimetres
            || !CircleIntersectsBoxFootprint(positionXMillimetres, positionZMillimetres, radiusMillimetres, box))
            return;
        ConsiderSupportCandidate(box.MaximumYMillimetres, candidateBaseHandle,
            ref found, ref highest, ref selectedBaseHandle);
    }

    /// <summary>
    /// A higher top replaces the current best. On an equal top, static support (handle 0) replaces
    /// an elevator, so a flush platform and floor report the static floor whichever is seen first.
    /// </summary>
    private static void ConsiderSupportCandidate(int topMillimetres, byte candidateBaseHandle,
        ref bool found, ref int highest, ref byte selectedBaseHandle)
    {
        if (!found || topMillimetres > highest
            || (topMillimetres == highest && candidateBaseHandle == NoMovementBaseHandle
                && selectedBaseHandle != NoMovementBaseHandle))
        {
            found = true;
            highest = topMillimetres;
            selectedBaseHandle = candidateBaseHandle;
        }
    }

    /// <summary>
    /// Clamps the centre onto the box footprint and compares the squared distance to the squared
    /// radius in long, boundary included.
    /// </summary>
    private static bool CircleIntersectsBoxFootprint(int centreXMillimetres, int centreZMillimetres,
        int radiusMillimetres, ArenaBox box)
    {
        int closestX = Math.Clamp(centreXMillimetres, box.MinimumXMillimetres, box.MaximumXMillimetres);
        int closestZ = Math.Clamp(centreZMillimetres, box.MinimumZMillimetres, box.MaximumZMillimetres);
        long dx = (long)centreXMillimetres - closestX;
        long dz = (long)centreZMillimetres - closestZ;
        return dx * dx + dz * dz <= (long)radiusMillimetres * radiusMillimetres;
    }

    /// <summary>
    /// Slab clipping: each axis narrows the segment's time window [0, 1], and an empty window means
    /// no hit. Touching a face counts as a hit.
    /// </summary>
    private static bool SegmentIntersectsBox(
        int startX, int startY, int startZ,
        int endX, int endY, int endZ, ArenaBox box)
    {
        double minimumTime = 0d;
        double maximumTime = 1d;
        return ClipSegmentAxis(startX, endX - startX, box.MinimumXMillimetres, box.MaximumXMillimetres,
                ref minimumTime, ref maximumTime)
            && ClipSegmentAxis(startY, endY - startY, box.MinimumYMillimetres, box.MaximumYMillimetres,
                ref minimumTime, ref maximumTime)
            && ClipSegmentAxis(startZ, endZ - startZ, box.MinimumZMillimetres, box.MaximumZMillimetres,
                ref minimumTime, ref maximumTime);
    }

    private static bool ClipSegmentAxis(double start, double delta, double minimum,
        double maximum, ref double minimumTime, ref double maximumTime)
    {
        const double ParallelEpsilon = 0.000001d;
        // Endpoints are integers, so this branch is taken exactly when the segment does not move
        // along this axis. The start must then lie within the slab.
        if (Math.Abs(delta) < ParallelEpsilon)
            return start >= minimum && start <= maximum;

        double firstTime = (minimum - start) / delta;
        double secondTime = (maximum - start) / delta;
        if (firstTime > secondTime)
        {
            double swap = secondTime;
            secondTime = firstTime;
            firstTime = swap;
        }
        minimumTime = Math.Max(minimumTime, firstTime);
        maximumTime = Math.Min(maximumTime, secondTime);
        // Fails when the window empties or lies entirely outside [0, 1].
        return minimumTime <= maximumTime && maximumTime >= 0d && minimumTime <= 1d;
    }

    /// <summary>
    /// Finds the times at which the segment's XZ projection is within the cylinder's radius. It
    /// then checks whether the segment's height over that interval overlaps the cylinder's Y span.
    /// </summary>
    private static bool SegmentIntersectsCylinder(
        int startX, int startY, int startZ,
        int endX, int endY, int endZ,
        ArenaCylinder cylinder)
    {
        double originX = startX - cylinder.CentreXMillimetres;
        double originZ = startZ - cylinder.CentreZMillimetres;
        double directionX = endX - startX;
        double directionZ = endZ - startZ;
        // The quadratic a·t² + b·t + c = 0 gives the times at which the XZ distance from the axis
        // equals the radius.
        double a = directionX * directionX + directionZ * directionZ;
        double radiusSquared = (double)cylinder.RadiusMillimetres * cylinder.RadiusMillimetres;
        double minimumIntersection;
        double maximumIntersection;

        // A vertical or zero-length segment has no XZ motion. It is inside for its whole length or
        // not at all.
        if (a < 0.000001d)
        {
            if (originX * originX + originZ * originZ > radiusSquared) return false;
            minimumIntersection = 0d;
            maximumIntersection = 1d;
        }
        else
        {
            double b = 2d * (originX * directionX + originZ * directionZ);
            double c = originX * originX + originZ * originZ - radiusSquared;
            double discriminant = b * b - 4d * a * c;
            if (discriminant < 0d) return false;
            double root = Math.Sqrt(discriminant);
            minimumIntersection = (-b - root) / (2d * a);
            maximumIntersection = (-b + root) / (2d * a);
            // The roots are clipped to the segment, so a segment that ends before reaching the
            // cylinder produces an empty window.
            minimumIntersection = Math.Max(0d, minimumIntersection);
            maximumIntersection = Math.Min(1d, maximumIntersection);
            if (minimumIntersection > maximumIntersection) return false;
        }

        // Height varies linearly with time, so the extremes over the window are its two ends.
        double startHeight = startY + (endY - startY) * minimumIntersection;
        double endHeight = startY + (endY - startY) * maximumIntersection;
        double lowestHeight = Math.Min(startHeight, endHeight);
        double highestHeight = Math.Max(startHeight, endHeight);
        return highestHeight >= cylinder.MinimumYMillimetres
            && lowestHeight <= cylinder.MaximumYMillimetres;
    }

    /// <summary>
    /// Gives the ramp surface height the body would stand on. It fails when the circle lies beyond
    /// the ramp rectangle expanded by the radius.
    /// </summary>
    private static bool TryGetRampSupportHeight(ArenaRamp ramp, int positionXMillimetres,
        int positionZMillimetres, int radiusMillimetres, out int supportHeightMillimetres)
    {
        GetFrame(ramp.UphillYaw, out double rightX, out double rightZ, out double forwardX, out double forwardZ);
        double offsetX = positionXMillimetres - ramp.CentreXMillimetres;
        double offsetZ = positionZMillimetres - ramp.CentreZMillimetres;
        double lateral = offsetX * rightX + offsetZ * rightZ;
        double longitudinal = offsetX * forwardX + offsetZ * forwardZ;
        if (Math.Abs(lateral) > ramp.HalfWidthMillimetres + radiusMillimetres
            || longitudinal < -ramp.HalfLengthMillimetres - radiusMillimetres
            || longitudinal > ramp.HalfLengthMillimetres + radiusMillimetres)
        {
            supportHeightMillimetres = 0;
            return false;
        }
        // Height is sampled at the uphill edge of the circle's reach, clamped to the ramp's
        // length. For example, half length 6000, heights 0 to 5500, centred longitudinally with
        // radius 400: (400 + 6000) / 12000 of the rise gives 2933.
        double fraction = (Math.Clamp(
            longitudinal + radiusMillimetres,
            -ramp.HalfLengthMillimetres,
            ramp.HalfLengthMillimetres) + ramp.HalfLengthMillimetres) / (ramp.HalfLengthMillimetres * 2d);
        supportHeightMillimetres = (int)Math.Round(
            ramp.MinimumYMillimetres + (ramp.MaximumYMillimetres - ramp.MinimumYMillimetres) * fraction);
        return true;
    }

    /// <summary>
    /// Tests the body against a rectangle in the ladder's frame. Laterally it may be up to half
    /// width plus radius from centre. In depth the corridor is half depth + radius + 175; for
    /// example, half depth 500 and radius 400 give 1075. The top-only variant allows at most 35 mm
    /// behind the ladder plane.
    /// </summary>
    private static bool IsInsideLadderTraversalCorridor(ArenaLadder ladder,
        int positionXMillimetres, int positionZMillimetres,
        int playerRadiusMillimetres, bool topSideOnly)
    {
        GetFrame(ladder.ClimbFacingYaw, out double rightX, out double rightZ, out double forwardX, out double forwardZ);
        double deltaX=positionXMillimetres-ladder.CentreXMillimetres;
        double deltaZ=positionZMillimetres-ladder.CentreZMillimetres;
        double lateral=deltaX*rightX+deltaZ*rightZ;
        double depth=deltaX*forwardX+deltaZ*forwardZ;
        int corridor=ladder.HalfSizeZMillimetres+playerRadiusMillimetres+175;
        return Math.Abs(lateral)<=ladder.HalfSizeXMillimetres+playerRadiusMillimetres
            && depth>=(topSideOnly?-35:-corridor) && depth<=corridor;
    }

    /// <summary>
    /// Open intervals: ranges that only touch, such as feet at 3000 on a top at 3000, do not
    /// overlap.
    /// </summary>
    private static bool VerticalIntervalsOverlap(int firstMinimum, int firstMaximum,
        int secondMinimum, int secondMaximum)
        => firstMinimum < secondMaximum && firstMaximum > secondMinimum;

    /// <summary>
    /// The product is formed in long, and the division truncates toward zero.
    /// </summary>
    private static int LerpInteger(int from, int to, ulong numerator, int denominator)
        => from + (int)((to - from) * (long)numerator / denominator);

    /// <summary>
    /// Yaw uses 65536 units per turn. Right is (cos, -sin) and forward is (sin, cos). The four axis
    /// cases give exact values instead of trigonometric results, which keeps axis-aligned extents
    /// and depth tests exact.
    /// </summary>
    internal static void GetFrame(ushort yaw, out double rightX, out double rightZ,
        out double forwardX, out double forwardZ)
    {
        // Axis-aligned headings are returned exactly; any other heading uses the trigonometric frame.
        switch (yaw)
        {
            case 0:
                rightX = 1d;
                rightZ = 0d;
                forwardX = 0d;
                forwardZ = 1d;
                return;
            case 16384:
                rightX = 0d;
                rightZ = -1d;
                forwardX = 1d;
                forwardZ = 0d;
                return;
            case 32768:
                rightX = -1d;
                rightZ = 0d;
                forwardX = 0d;
                forwardZ = -1d;
                return;
            case 49152:
                rightX = 0d;
                rightZ = 1d;
                forwardX = -1d;
                forwardZ = 0d;
                return;
            default:
                double radians = yaw * (2.0 * Math.PI / 65536.0);
                double sine = Math.Sin(radians);
                double cosine = Math.Cos(radians);
                rightX = cosine;
                rightZ = -sine;
                forwardX = sine;
                forwardZ = cosine;
                return;
        }
    }

    private static ArenaSpatialRegion Region(
        int minimumXMillimetres,
        int maximumXMillimetres,
        int minimumZMillimetres,
        int maximumZMillimetres,
        int staticBoxStart,
        int staticBoxCount,
        int cylinderStart,
        int cylinderCount,
        int rampStart,
        int rampCount,
        int elevatorStart,
        int elevatorCount,
        int doorStart,
        int doorCount,
        int portalStart,
        int portalCount)
        => new ArenaSpatialRegion(
            minimumXMillimetres,maximumXMillimetres,minimumZMillimetres,maximumZMillimetres,
            staticBoxStart,staticBoxCount,cylinderStart,cylinderCount,rampStart,rampCount,
            elevatorStart,elevatorCount,doorStart,doorCount,portalStart,portalCount);

    /// <summary>
    /// Returns the first region whose rectangle the circle may touch, or -1. Because the regions
    /// are at least 4000 mm apart, a radius under 2000 mm cannot touch two, so the answer is the
    /// only candidate. These literal bounds repeat GetSpatialRegion in the same order and must be
    /// edited together with it.
    /// </summary>
    private static int FindSingleCircleRegion(
        int centreXMillimetres,
        int centreZMillimetres,
        int radiusMillimetres)
    {
        if(radiusMillimetres<0 || radiusMillimetres>=2000) return -1;
        if(CircleMayOverlapBounds(centreXMillimetres,centreZMillimetres,radiusMillimetres,
            -48000,48000,-48000,48000)) return 0;
        if(CircleMayOverlapBounds(centreXMillimetres,centreZMillimetres,radiusMillimetres,
            -94000,-52000,-20000,20000)) return 1;
        if(CircleMayOverlapBounds(centreXMillimetres,centreZMillimetres,radiusMillimetres,
            -22000,22000,-94000,-52000)) return 2;
        if(CircleMayOverlapBounds(centreXMillimetres,centreZMillimetres,radiusMillimetres,
            52000,94000,-22000,22000)) return 3;
        if(CircleMayOverlapBounds(centreXMillimetres,centreZMillimetres,radiusMillimetres,
            52000,94000,-94000,-52000)) return 4;
        if(CircleMayOverlapBounds(centreXMillimetres,centreZMillimetres,radiusMillimetres,
            -94000,-52000,-94000,-52000)) return 5;
        if(CircleMayOverlapBounds(centreXMillimetres,centreZMillimetres,radiusMillimetres,
            -94000,-52000,52000,94000)) return 6;
        if(CircleMayOverlapBounds(centreXMillimetres,centreZMillimetres,radiusMillimetres,
            -22000,22000,52000,94000)) return 7;
        if(CircleMayOverlapBounds(centreXMillimetres,centreZMillimetres,radiusMillimetres,
            52000,94000,52000,94000)) return 8;
        if(CircleMayOverlapBounds(centreXMillimetres,centreZMillimetres,radiusMillimetres,
            98000,160000,-22000,22000)) return 9;
        return -1;
    }

    /// <summary>
    /// Returns a region whose rectangle wholly contains the segment's XZ bounding box, or -1 when
    /// it spans a gap or lies outside every region.
    /// </summary>
    private static int FindContainingSegmentRegion(
        int startXMillimetres,
        int startZMillimetres,
        int endXMillimetres,
        int endZMillimetres)
    {
        int minimumX=Math.Min(startXMillimetres,endXMillimetres);
        int maximumX=Math.Max(startXMillimetres,endXMillimetres);
        int minimumZ=Math.Min(startZMillimetres,endZMillimetres);
        int maximumZ=Math.Max(startZMillimetres,endZMillimetres);
        for(int index=0;index<SpatialRegionCount;index++)
        {
            ArenaSpatialRegion region=GetSpatialRegion(index);
            if(minimumX>=region.MinimumXMillimetres && maximumX<=region.MaximumXMillimetres
                && minimumZ>=region.MinimumZMillimetres && maximumZ<=region.MaximumZMillimetres)
                return index;
        }
        return -1;
    }

    /// <summary>
    /// Edges count as touching. Long arithmetic keeps centre ± radius from overflowing.
    /// </summary>
    private static bool CircleMayOverlapBounds(
        int centreXMillimetres,
        int centreZMillimetres,
        int radiusMillimetres,
        int minimumXMillimetres,
        int maximumXMillimetres,
        int minimumZMillimetres,
        int maximumZMillimetres)
        => (long)centreXMillimetres+radiusMillimetres>=minimumXMillimetres
           && (long)centreXMillimetres-radiusMillimetres<=maximumXMillimetres
           && (long)centreZMillimetres+radiusMillimetres>=minimumZMillimetres
           && (long)centreZMillimetres-radiusMillimetres<=maximumZMillimetres;

    private static bool CircleMayOverlapRegion(
        int centreXMillimetres,
        int centreZMillimetres,
        int radiusMillimetres,
        in ArenaSpatialRegion region)
        => (long)centreXMillimetres+radiusMillimetres>=region.MinimumXMillimetres
           && (long)centreXMillimetres-radiusMillimetres<=region.MaximumXMillimetres
           && (long)centreZMillimetres+radiusMillimetres>=region.MinimumZMillimetres
           && (long)centreZMillimetres-radiusMillimetres<=region.MaximumZMillimetres;

    /// <summary>
    /// Bounding-box overlap only; it can pass segments that miss the region, which the per-object
    /// tests then reject.
    /// </summary>
    private static bool SegmentBoundsMayOverlapRegion(
        int startXMillimetres,
        int startZMillimetres,
        int endXMillimetres,
        int endZMillimetres,
        in ArenaSpatialRegion region)
        => Math.Max(startXMillimetres,endXMillimetres)>=region.MinimumXMillimetres
           && Math.Min(startXMillimetres,endXMillimetres)<=region.MaximumXMillimetres
           && Math.Max(startZMillimetres,endZMillimetres)>=region.MinimumZMillimetres
           && Math.Min(startZMillimetres,endZMillimetres)<=region.MaximumZMillimetres;

    /// <summary>
    /// Written as start &lt;= total - count so that start + count cannot overflow.
    /// </summary>
    private static bool RangeFits(int start,int count,int totalCount)
        => start>=0 && count>=0 && start<=totalCount-count;

    /// <summary>
    /// Containment in X and Z only; the box's height is not checked against anything.
    /// </summary>
    private static bool BoxFitsRegion(in ArenaBox box, in ArenaSpatialRegion region)
        => box.MinimumXMillimetres>=region.MinimumXMillimetres
           && box.MaximumXMillimetres<=region.MaximumXMillimetres
           && box.MinimumZMillimetres>=region.MinimumZMillimetres
           && box.MaximumZMillimetres<=region.MaximumZMillimetres;

    private static bool CircleFitsRegion(
        int centreXMillimetres,
        int centreZMillimetres,
        int radiusMillimetres,
        in ArenaSpatialRegion region)
        => (long)centreXMillimetres-radiusMillimetres>=region.MinimumXMillimetres
           && (long)centreXMillimetres+radiusMillimetres<=region.MaximumXMillimetres
           && (long)centreZMillimetres-radiusMillimetres>=region.MinimumZMillimetres
           && (long)centreZMillimetres+radiusMillimetres<=region.MaximumZMillimetres;

    /// <summary>
    /// Returns false for any entry listed zero times or more than once.
    /// </summary>
    private static bool AllCoveredExactlyOnce(ReadOnlySpan<byte> counts)
    {
        for(int index=0;index<counts.Length;index++)
            if(counts[index]!=1) return false;
        return true;
    }

    /// <summary>
    /// Keeps the argument order used by the static box table: X range, Y range, Z range, then
    /// purpose.
    /// </summary>
    private static ArenaBox Box(
        int minimumX, int maximumX,
        int minimumY, int maximumY,
        int minimumZ, int maximumZ,
        ArenaSolidPurpose purpose)
        => new ArenaBox(minimumX, maximumX, minimumY, maximumY, minimumZ, maximumZ, purpose);
}
