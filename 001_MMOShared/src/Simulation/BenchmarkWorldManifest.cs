/*
 * Builds the fixed combat-lab layout on demand from two index switches, one for ten cells and one
 * for ten stations. Lookups by id and by horizontal position scan those switches in index order.
 * CalculateContentHash folds the schema version, revision, key, five fixed literals, the scenario
 * manifest's hash, every cell and station field, and every CombatLabArena piece into one 64-bit
 * value, fed one byte at a time in little-endian order. ContentHash caches that value and
 * ContentIdentity pairs it with the version and revision. Any change to the data, or to the order
 * of the appends, changes the hash.
 */
using System;
using System.Runtime.CompilerServices;

namespace MMO.Shared.Simulation;

/// <summary>
/// Complete fixed authored world index shared by the client asset compiler and server split world runtime.
///
/// All station bounds, spawn points, regions, obstacle families, and workload families are explicit.
/// The ten-station index is benchmark-selection data only, not player-facing travel geography.
/// </summary>
public static class BenchmarkWorldManifest
{
    /// <summary>
    /// SchemaVersion and WorldRevision are the first two values hashed and also make up
    /// ContentIdentity; each goes through the ushort overload as two bytes.
    /// </summary>
    public const ushort SchemaVersion = 1;
    public const ushort WorldRevision = 13;
    public const string WorldKey = "combat-lab";

    /// <summary>
    /// These counts bound both the lookup loops and the hash loops. GetCell and GetStation throw
    /// for any index outside 0 to 9, so a count above ten would throw inside the loops, and a count
    /// below ten would leave the last entries unsearched and unhashed.
    /// </summary>
    public const int CellCount = 10;
    public const int StationCount = 10;

    /// <summary>
    /// Builds a new definition on every call and caches nothing, so TryGetCell,
    /// TryGetContainingCell and the hash rebuild each candidate they visit. Each origin is the
    /// midpoint of its X and Z bounds: for the capital, (98_000 + 160_000) / 2 = 129_000, and a
    /// range of -22_000..22_000 gives 0. Margins are 12_000 preload and 4_000 ghost, except the
    /// north range and capital cells, which use 20_000 and 6_000.
    /// </summary>
    public static BenchmarkWorldCellDefinition GetCell(int index)
    {
        // Every cell gets both simulation and rendering flags; each case ORs its extra flags onto
        // this base.
        BenchmarkWorldCellCapabilities activeCapability =
            BenchmarkWorldCellCapabilities.AuthoritativeSimulation |
            BenchmarkWorldCellCapabilities.ClientRendering;

        // The first nine cells form a three-by-three layout; the capital cell lies east of that grid.
        return index switch
        {
            0 => Cell(BenchmarkWorldCellId.Core, "CORE", "world/combat-lab/core", 0, 0, -48_000, 48_000, -48_000, 48_000, 12_000, 4_000, activeCapability | BenchmarkWorldCellCapabilities.DynamicMechanisms | BenchmarkWorldCellCapabilities.CrossCellTraversal),
            1 => Cell(BenchmarkWorldCellId.WestDynamics, "WEST-DYN", "world/combat-lab/west-dynamics", -73_000, 0, -94_000, -52_000, -20_000, 20_000, 12_000, 4_000, activeCapability),
            2 => Cell(BenchmarkWorldCellId.SouthSteps, "SOUTH-STEP", "world/combat-lab/south-steps", 0, -73_000, -22_000, 22_000, -94_000, -52_000, 12_000, 4_000, activeCapability),
            3 => Cell(BenchmarkWorldCellId.EastDense, "EAST-DENSE", "world/combat-lab/east-dense", 73_000, 0, 52_000, 94_000, -22_000, 22_000, 12_000, 4_000, activeCapability | BenchmarkWorldCellCapabilities.DynamicMechanisms | BenchmarkWorldCellCapabilities.DenseHotspotCandidate),
            4 => Cell(BenchmarkWorldCellId.SouthEastVertical, "SE-VERT", "world/combat-lab/south-east-vertical", 73_000, -73_000, 52_000, 94_000, -94_000, -52_000, 12_000, 4_000, activeCapability | BenchmarkWorldCellCapabilities.DynamicMechanisms),
            5 => Cell(BenchmarkWorldCellId.SouthWestPortals, "SW-PORTAL", "world/combat-lab/south-west-portals", -73_000, -73_000, -94_000, -52_000, -94_000, -52_000, 12_000, 4_000, activeCapability | BenchmarkWorldCellCapabilities.CrossCellTraversal),
            6 => Cell(BenchmarkWorldCellId.NorthWestOcclusion, "NW-LOS", "world/combat-lab/north-west-occlusion", -73_000, 73_000, -94_000, -52_000, 52_000, 94_000, 12_000, 4_000, activeCapability | BenchmarkWorldCellCapabilities.DenseHotspotCandidate),
            7 => Cell(BenchmarkWorldCellId.NorthRange, "NORTH-RANGE", "world/combat-lab/north-range", 0, 73_000, -22_000, 22_000, 52_000, 94_000, 20_000, 6_000, activeCapability | BenchmarkWorldCellCapabilities.LongRangeStreaming),
            8 => Cell(BenchmarkWorldCellId.NorthEastRecovery, "NE-RECOVER", "world/combat-lab/north-east-recovery", 73_000, 73_000, 52_000, 94_000, 52_000, 94_000, 12_000, 4_000, activeCapability | BenchmarkWorldCellCapabilities.CrossCellTraversal | BenchmarkWorldCellCapabilities.Recovery),
            9 => Cell(BenchmarkWorldCellId.CapitalCrowd, "CAPITAL", "world/combat-lab/capital-crowd", 129_000, 0, 98_000, 160_000, -22_000, 22_000, 20_000, 6_000, activeCapability | BenchmarkWorldCellCapabilities.DenseHotspotCandidate | BenchmarkWorldCellCapabilities.LongRangeStreaming | BenchmarkWorldCellCapabilities.SocialHotspotCandidate),
            _ => throw new ArgumentOutOfRangeException(nameof(index)),
        };
    }

    /// <summary>
    /// Station i lies in cell i and reuses that cell's exact X and Z rectangle; DENSE, for example,
    /// spans 52_000..94_000 by -22_000..22_000, the same as EastDense. Every spawn point lies
    /// inside its bounds at Y 0. Facing is 0, 8_192 or 16_384 in yaw units where 16_384 is 90
    /// degrees, so RECOVER faces 45 degrees.
    /// </summary>
    public static BenchmarkStationDefinition GetStation(int index)
    {
        return index switch
        {
            0 => Station(BenchmarkStationId.CoreRegressionLab, BenchmarkWorldCellId.Core, "CORE", -48_000, 48_000, -48_000, 48_000, 0, 0, 0, 0, BenchmarkStationCapabilities.StaticCollision | BenchmarkStationCapabilities.DynamicCollision | BenchmarkStationCapabilities.StepThreshold | BenchmarkStationCapabilities.RampProjection | BenchmarkStationCapabilities.VerticalTraversal | BenchmarkStationCapabilities.PortalTraversal | BenchmarkStationCapabilities.Teleporter | BenchmarkStationCapabilities.GameplayOcclusion | BenchmarkStationCapabilities.CameraPresentation),
            1 => Station(BenchmarkStationId.HighDynamicsLane, BenchmarkWorldCellId.WestDynamics, "DASH", -94_000, -52_000, -20_000, 20_000, -90_000, 0, 0, 16_384, BenchmarkStationCapabilities.StaticCollision | BenchmarkStationCapabilities.HighVelocity | BenchmarkStationCapabilities.CameraPresentation),
            2 => Station(BenchmarkStationId.StepAndSlopeMatrix, BenchmarkWorldCellId.SouthSteps, "STEP", -22_000, 22_000, -94_000, -52_000, 0, 0, -90_000, 0, BenchmarkStationCapabilities.StaticCollision | BenchmarkStationCapabilities.StepThreshold | BenchmarkStationCapabilities.RampProjection | BenchmarkStationCapabilities.CameraPresentation),
            3 => Station(BenchmarkStationId.DenseCombatPlaza, BenchmarkWorldCellId.EastDense, "DENSE", 52_000, 94_000, -22_000, 22_000, 56_000, 0, 0, 16_384, BenchmarkStationCapabilities.StaticCollision | BenchmarkStationCapabilities.DynamicCollision | BenchmarkStationCapabilities.GameplayOcclusion | BenchmarkStationCapabilities.DenseEntities | BenchmarkStationCapabilities.CameraPresentation),
            4 => Station(BenchmarkStationId.DynamicVerticalLab, BenchmarkWorldCellId.SouthEastVertical, "VERT", 52_000, 94_000, -94_000, -52_000, 56_000, 0, -90_000, 16_384, BenchmarkStationCapabilities.StaticCollision | BenchmarkStationCapabilities.DynamicCollision | BenchmarkStationCapabilities.RampProjection | BenchmarkStationCapabilities.VerticalTraversal | BenchmarkStationCapabilities.CameraPresentation),
            5 => Station(BenchmarkStationId.PortalOrientationLab, BenchmarkWorldCellId.SouthWestPortals, "PORTAL", -94_000, -52_000, -94_000, -52_000, -90_000, 0, -88_000, 16_384, BenchmarkStationCapabilities.PortalTraversal | BenchmarkStationCapabilities.Teleporter | BenchmarkStationCapabilities.GameplayOcclusion | BenchmarkStationCapabilities.HighVelocity),
            6 => Station(BenchmarkStationId.OcclusionMaze, BenchmarkWorldCellId.NorthWestOcclusion, "LOS", -94_000, -52_000, 52_000, 94_000, -92_000, 0, 56_000, 0, BenchmarkStationCapabilities.StaticCollision | BenchmarkStationCapabilities.GameplayOcclusion | BenchmarkStationCapabilities.DenseEntities),
            7 => Station(BenchmarkStationId.LongSightline, BenchmarkWorldCellId.NorthRange, "RANGE", -22_000, 22_000, 52_000, 94_000, 0, 0, 56_000, 0, BenchmarkStationCapabilities.GameplayOcclusion | BenchmarkStationCapabilities.HighVelocity | BenchmarkStationCapabilities.LongRange | BenchmarkStationCapabilities.CameraPresentation),
            8 => Station(BenchmarkStationId.BoundaryRecoveryLab, BenchmarkWorldCellId.NorthEastRecovery, "RECOVER", 52_000, 94_000, 52_000, 94_000, 56_000, 0, 56_000, 8_192, BenchmarkStationCapabilities.StaticCollision | BenchmarkStationCapabilities.RampProjection | BenchmarkStationCapabilities.PortalTraversal | BenchmarkStationCapabilities.Teleporter | BenchmarkStationCapabilities.Recovery | BenchmarkStationCapabilities.CameraPresentation),
            9 => Station(BenchmarkStationId.CapitalTradeHub, BenchmarkWorldCellId.CapitalCrowd, "CAPITAL", 98_000, 160_000, -22_000, 22_000, 100_000, 0, 0, 16_384, BenchmarkStationCapabilities.StaticCollision | BenchmarkStationCapabilities.GameplayOcclusion | BenchmarkStationCapabilities.DenseEntities | BenchmarkStationCapabilities.LongRange | BenchmarkStationCapabilities.CameraPresentation | BenchmarkStationCapabilities.ServiceInteractions | BenchmarkStationCapabilities.CityCrowd),
            _ => throw new ArgumentOutOfRangeException(nameof(index)),
        };
    }

    /// <summary>
    /// Scans the stations in index order and returns the first one whose id matches. An id with no
    /// station returns false and leaves station at default.
    /// </summary>
    public static bool TryGetStation(BenchmarkStationId id, out BenchmarkStationDefinition station)
    {
        for (int index = 0; index < StationCount; index++)
        {
            // The index stays below StationCount, so this call stays within the switch cases and
            // does not throw.
            BenchmarkStationDefinition candidate = GetStation(index);
            if (candidate.Id != id) continue;
            station = candidate;
            return true;
        }

        station = default;
        return false;
    }

    /// <summary>
    /// Uses the same first-match scan as TryGetStation, but over cells, so one lookup can construct
    /// up to ten cell definitions.
    /// </summary>
    public static bool TryGetCell(
        BenchmarkWorldCellId id,
        out BenchmarkWorldCellDefinition cell)
    {
        for (int index = 0; index < CellCount; index++)
        {
            BenchmarkWorldCellDefinition candidate = GetCell(index);
            if (candidate.Id != id) continue;
            cell = candidate;
            return true;
        }

        cell = default;
        return false;
    }

    /// <summary>
    /// Returns the first cell, in index order, whose ContainsHorizontal accepts the X/Z point;
    /// height plays no part. If no cell accepts it, the result is false with a default cell. The
    /// authored rectangles leave gaps: Core ends at x 48_000 and EastDense starts at 52_000, so
    /// whether a point between them finds a cell depends only on ContainsHorizontal.
    /// </summary>
    public static bool TryGetContainingCell(
        int positionXMillimetres,
        int positionZMillimetres,
        out BenchmarkWorldCellDefinition cell)
    {
        for (int index = 0; index < CellCount; index++)
        {
            BenchmarkWorldCellDefinition candidate = GetCell(index);
            if (!candidate.ContainsHorizontal(positionXMillimetres, positionZMillimetres)) continue;
            cell = candidate;
            return true;
        }

        cell = default;
        return false;
    }

    /// <summary>
    /// Recomputes the whole hash on every call, including the scenario hash and all arena geometry;
    /// ContentHash holds the cached result. The order of the Append calls is part of the value.
    /// Swapping two lines, changing which overload a cast selects, or reordering switch cases each
    /// gives a different hash for the same data.
    /// </summary>
    public static ulong CalculateContentHash()
    {
        // The state starts at the 64-bit FNV offset basis. The byte step multiplies by the
        // matching FNV prime after the xor, which makes this FNV-1a.
        const ulong offsetBasis = 14_695_981_039_346_656_037UL;
        ulong hash = offsetBasis;

        Append(ref hash, SchemaVersion);
        Append(ref hash, WorldRevision);
        Append(ref hash, WorldKey);
        // Five fixed integers enter the hash between the key and the scenario hash, four bytes
        // each; editing any of them changes the content identity.
        Append(ref hash, -96_000);
        Append(ref hash, 162_000);
        Append(ref hash, -96_000);
        Append(ref hash, 96_000);
        Append(ref hash, -5_000);
        // Nests the scenario manifest's own 64-bit hash as eight bytes, so a change to the
        // scenario alone also changes this world's hash.
        Append(ref hash, BenchmarkScenarioManifest.CalculateContentHash());
        // A count goes ahead of each group, so moving an entry from one group into the next cannot
        // produce the same byte stream.
        Append(ref hash, CellCount);
        for (int index = 0; index < CellCount; index++)
        {
            BenchmarkWorldCellDefinition cell = GetCell(index);
            // Cell ids are hashed as four bytes and station ids as two; those widths are part of
            // the hashed format.
            Append(ref hash, (uint)cell.Id);
            Append(ref hash, cell.Code);
            Append(ref hash, cell.AssetModuleKey);
            Append(ref hash, cell.OriginXMillimetres);
            Append(ref hash, cell.OriginYMillimetres);
            Append(ref hash, cell.OriginZMillimetres);
            Append(ref hash, cell.MinimumXMillimetres);
            Append(ref hash, cell.MaximumXMillimetres);
            Append(ref hash, cell.MinimumZMillimetres);
            Append(ref hash, cell.MaximumZMillimetres);
            Append(ref hash, cell.ClientPreloadMarginMillimetres);
            Append(ref hash, cell.ServerGhostMarginMillimetres);
            // Only the low eight bits of the cell capability flags reach the hash, while station
            // flags keep sixteen bits.
            Append(ref hash, (byte)cell.Capabilities);
        }
        // Unlike the cells, the stations have no count appended ahead of their loop.
        for (int index = 0; index < StationCount; index++)
        {
            BenchmarkStationDefinition station = GetStation(index);
            Append(ref hash, (ushort)station.Id);
            Append(ref hash, (uint)station.CellId);
            Append(ref hash, station.Code);
            Append(ref hash, station.MinimumXMillimetres);
            Append(ref hash, station.MaximumXMillimetres);
            Append(ref hash, station.MinimumZMillimetres);
            Append(ref hash, station.MaximumZMillimetres);
            Append(ref hash, station.SpawnXMillimetres);
            Append(ref hash, station.SpawnYMillimetres);
            Append(ref hash, station.SpawnZMillimetres);
            Append(ref hash, station.SpawnFacingYaw);
            Append(ref hash, (ushort)station.Capabilities);
        }

        // Each arena group is hashed as its count, followed by every stored field of each entry in
        // constructor order.
        Append(ref hash, CombatLabArena.StaticBoxCount);
        for (int index = 0; index < CombatLabArena.StaticBoxCount; index++)
        {
            ArenaBox solid = CombatLabArena.GetStaticBox(index);
            Append(ref hash, solid.MinimumXMillimetres);
            Append(ref hash, solid.MaximumXMillimetres);
            Append(ref hash, solid.MinimumYMillimetres);
            Append(ref hash, solid.MaximumYMillimetres);
            Append(ref hash, solid.MinimumZMillimetres);
            Append(ref hash, solid.MaximumZMillimetres);
            // Purpose is cast to a byte, so only its low eight bits count.
            Append(ref hash, (byte)solid.Purpose);
        }

        Append(ref hash, CombatLabArena.CylinderCount);
        for (int index = 0; index < CombatLabArena.CylinderCount; index++)
        {
            ArenaCylinder cylinder = CombatLabArena.GetCylinder(index);
            Append(ref hash, cylinder.CentreXMillimetres);
            Append(ref hash, cylinder.CentreZMillimetres);
            Append(ref hash, cylinder.RadiusMillimetres);
            Append(ref hash, cylinder.MinimumYMillimetres);
            Append(ref hash, cylinder.MaximumYMillimetres);
        }

        Append(ref hash, CombatLabArena.RampCount);
        for (int index = 0; index < CombatLabArena.RampCount; index++)
        {
            ArenaRamp ramp = CombatLabArena.GetRamp(index);
            Append(ref hash, ramp.CentreXMillimetres);
            Append(ref hash, ramp.CentreZMillimetres);
            Append(ref hash, ramp.HalfWidthMillimetres);
            Append(ref hash, ramp.HalfLengthMillimetres);
            Append(ref hash, ramp.MinimumYMillimetres);
            Append(ref hash, ramp.MaximumYMillimetres);
            Append(ref hash, ramp.UphillYaw);
        }

        Append(ref hash, CombatLabArena.ElevatorCount);
        for (int index = 0; index < CombatLabArena.ElevatorCount; index++)
        {
            ArenaElevator elevator = CombatLabArena.GetElevator(index);
            // The elevator timing fields are ushorts and take two bytes each, while the geometry
            // ints take four.
            Append(ref hash, elevator.CentreXMillimetres);
            Append(ref hash, elevator.CentreZMillimetres);
            Append(ref hash, elevator.HalfSizeXMillimetres);
            Append(ref hash, elevator.HalfSizeZMillimetres);
            Append(ref hash, elevator.MinimumTopMillimetres);
            Append(ref hash, elevator.MaximumTopMillimetres);
            Append(ref hash, elevator.PlatformThicknessMillimetres);
            Append(ref hash, elevator.DwellTicks);
            Append(ref hash, elevator.TravelTicks);
            Append(ref hash, elevator.PhaseOffsetTicks);
        }

        Append(ref hash, CombatLabArena.LadderCount);
        for (int index = 0; index < CombatLabArena.LadderCount; index++)
        {
            ArenaLadder ladder = CombatLabArena.GetLadder(index);
            Append(ref hash, ladder.CentreXMillimetres);
            Append(ref hash, ladder.CentreZMillimetres);
            Append(ref hash, ladder.HalfSizeXMillimetres);
            Append(ref hash, ladder.HalfSizeZMillimetres);
            Append(ref hash, ladder.MinimumYMillimetres);
            Append(ref hash, ladder.MaximumYMillimetres);
            Append(ref hash, ladder.ClimbFacingYaw);
        }

        Append(ref hash, CombatLabArena.PortalCount);
        for (int index = 0; index < CombatLabArena.PortalCount; index++)
        {
            ArenaPortal portal = CombatLabArena.GetPortal(index);
            Append(ref hash, portal.CentreXMillimetres);
            Append(ref hash, portal.CentreYMillimetres);
            Append(ref hash, portal.CentreZMillimetres);
            Append(ref hash, portal.EntryYaw);
            Append(ref hash, portal.HalfWidthMillimetres);
            Append(ref hash, portal.HeightMillimetres);
            Append(ref hash, portal.DestinationXMillimetres);
            Append(ref hash, portal.DestinationYMillimetres);
            Append(ref hash, portal.DestinationZMillimetres);
            Append(ref hash, portal.ExitYaw);
        }

        Append(ref hash, CombatLabArena.TeleporterCount);
        for (int index = 0; index < CombatLabArena.TeleporterCount; index++)
        {
            ArenaTeleporter teleporter = CombatLabArena.GetTeleporter(index);
            Append(ref hash, teleporter.CentreXMillimetres);
            Append(ref hash, teleporter.CentreZMillimetres);
            Append(ref hash, teleporter.RadiusMillimetres);
            Append(ref hash, teleporter.DestinationXMillimetres);
            Append(ref hash, teleporter.DestinationYMillimetres);
            Append(ref hash, teleporter.DestinationZMillimetres);
            Append(ref hash, teleporter.DestinationYaw);
        }

        Append(ref hash, CombatLabArena.DoorCount);
        for (int index = 0; index < CombatLabArena.DoorCount; index++)
        {
            ArenaDoor door = CombatLabArena.GetDoor(index);
            // Door ids are ulong and enter the hash as eight bytes, low half first.
            Append(ref hash, door.EntityId);
            Append(ref hash, door.CentreXMillimetres);
            Append(ref hash, door.CentreZMillimetres);
            Append(ref hash, door.HalfSizeXMillimetres);
            Append(ref hash, door.HalfSizeZMillimetres);
            Append(ref hash, door.HeightMillimetres);
        }

        return hash;
    }

    /// <summary>
    /// Computed once when the type initialises. Static initialisers run in text order, so this must
    /// stay above ContentIdentity, which reads it and would otherwise see 0.
    /// </summary>
    public static ulong ContentHash { get; } = CalculateContentHash();

    /// <summary>
    /// Pairs the schema version and revision with the cached hash rather than recomputing it.
    /// </summary>
    public static WorldContentIdentity ContentIdentity { get; } = new(
        SchemaVersion,
        WorldRevision,
        ContentHash);

    /// <summary>
    /// Forwards every argument unchanged, in the same order, to the BenchmarkStationDefinition
    /// constructor.
    /// </summary>
    private static BenchmarkStationDefinition Station(
        BenchmarkStationId id,
        BenchmarkWorldCellId cellId,
        string code,
        int minimumXMillimetres,
        int maximumXMillimetres,
        int minimumZMillimetres,
        int maximumZMillimetres,
        int spawnXMillimetres,
        int spawnYMillimetres,
        int spawnZMillimetres,
        ushort spawnFacingYaw,
        BenchmarkStationCapabilities capabilities)
    {
        return new BenchmarkStationDefinition(
            id,
            cellId,
            code,
            minimumXMillimetres,
            maximumXMillimetres,
            minimumZMillimetres,
            maximumZMillimetres,
            spawnXMillimetres,
            spawnYMillimetres,
            spawnZMillimetres,
            spawnFacingYaw,
            capabilities);
    }

    /// <summary>
    /// Like Station, but inserts 0 as the origin Y, so every cell's OriginYMillimetres is 0; that
    /// zero is still appended to the hash.
    /// </summary>
    private static BenchmarkWorldCellDefinition Cell(
        BenchmarkWorldCellId id,
        string code,
        string assetModuleKey,
        int originXMillimetres,
        int originZMillimetres,
        int minimumXMillimetres,
        int maximumXMillimetres,
        int minimumZMillimetres,
        int maximumZMillimetres,
        int clientPreloadMarginMillimetres,
        int serverGhostMarginMillimetres,
        BenchmarkWorldCellCapabilities capabilities)
    {
        return new BenchmarkWorldCellDefinition(
            id,
            code,
            assetModuleKey,
            originXMillimetres,
            0,
            originZMillimetres,
            minimumXMillimetres,
            maximumXMillimetres,
            minimumZMillimetres,
            maximumZMillimetres,
            clientPreloadMarginMillimetres,
            serverGhostMarginMillimetres,
            capabilities);
    }

    /// <summary>
    /// Writes the length first as a four-byte int, then each UTF-16 code unit as two bytes, low
    /// byte first. For "DASH" that is 4,0,0,0, then 'D' as 0x44,0x00, and so on. The length prefix
    /// keeps "ab" followed by "c" distinct from "a" followed by "bc" across adjacent fields.
    /// </summary>
    private static void Append(ref ulong hash, string value)
    {
        Append(ref hash, value.Length);
        for (int index = 0; index < value.Length; index++)
        {
            Append(ref hash, (ushort)value[index]);
        }
    }

    private static void Append(ref ulong hash, byte value)
    {
        // Core step: xor the byte into the state, then multiply by the FNV prime. Every wider
        // overload ends up here one byte at a time.
        hash = (hash ^ value) * 1_099_511_628_211UL;
    }

    /// <summary>
    /// Low byte first, then the high byte, whatever the machine's byte order.
    /// </summary>
    private static void Append(ref ulong hash, ushort value)
    {
        Append(ref hash, (byte)value);
        Append(ref hash, (byte)(value >> 8));
    }

    /// <summary>
    /// unchecked reinterprets the bits, so -1 becomes 0xFFFFFFFF and hashes as four 0xFF bytes; it
    /// cannot fail in a checked context.
    /// </summary>
    private static void Append(ref ulong hash, int value)
    {
        Append(ref hash, unchecked((uint)value));
    }

    /// <summary>
    /// Emits four bytes from least to most significant; the shifts give the same order on any
    /// platform.
    /// </summary>
    private static void Append(ref ulong hash, uint value)
    {
        Append(ref hash, (byte)value);
        Append(ref hash, (byte)(value >> 8));
        Append(ref hash, (byte)(value >> 16));
        Append(ref hash, (byte)(value >> 24));
    }

    /// <summary>
    /// Low 32 bits first, then high 32 bits, giving eight little-endian bytes in total.
    /// </summary>
    private static void Append(ref ulong hash, ulong value)
    {
        Append(ref hash, (uint)value);
        Append(ref hash, (uint)(value >> 32));
    }
}
