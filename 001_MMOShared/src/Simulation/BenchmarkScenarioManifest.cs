/*
 * Describes the two benchmark scenarios and turns a participant ordinal into a spawn assignment.
 * TryResolveAssignment sends elevator-transition ordinals to a single fixed spawn point. For the
 * world tour, it spreads consecutive ordinals across ten stations and lays each station's group
 * out in a three-column grid. That grid is rotated by a per-station yaw and offset from a
 * per-station origin. CalculateContentHash folds every constant and derived layout value into a
 * 64-bit FNV-1a hash, and both scenario identities carry that hash, so changing any value here
 * changes the identities.
 */
using System;

namespace MMO.Shared.Simulation
{
    public static class BenchmarkScenarioManifest
    {
        /// <summary>
        /// Schema version and scenario count are the first values hashed, so changing either
        /// changes both identity hashes.
        /// </summary>
        public const ushort SchemaVersion = 1;
        public const int ScenarioCount = 2;
        /// <summary>
        /// Must stay in step with the ten cases of GetWorldTourStation, because the hash loop calls
        /// it for every index below this count and any value from 10 upward would throw.
        /// </summary>
        public const int WorldTourCohortCount = 10;
        public const int ElevatorTransitionWaveCount = 5;
        public const int ElevatorTransitionIndex = 0;
        /// <summary>
        /// Every elevator-transition participant gets this same point and facing, whatever its wave
        /// or formation index.
        /// </summary>
        public const int ElevatorTransitionSpawnXMillimetres = -11500;
        public const int ElevatorTransitionSpawnYMillimetres = 0;
        public const int ElevatorTransitionSpawnZMillimetres = 12000;
        public const ushort ElevatorTransitionSpawnFacingYaw = 0;

        /// <summary>
        /// With 1500 mm spacing and no bias, the three grid columns sit at -1500, 0 and 1500 mm
        /// across from the formation origin.
        /// </summary>
        public const int FormationColumns = 3;
        public const int FormationSpacingMillimetres = 1500;
        public const int CoreFormationOriginXMillimetres = -42000;
        public const int CoreFormationOriginZMillimetres = -42000;
        /// <summary>
        /// Local offset used in place of the grid slot for formation 24 of OcclusionMaze only (see
        /// TryResolveAssignment).
        /// </summary>
        public const int OcclusionOverflowLocalXMillimetres = 6000;
        public const int OcclusionOverflowLocalZMillimetres = 10500;
        /// <summary>
        /// Scale factor for the 8192 yaw case in RotateFormation, applied as numerator over
        /// denominator with integer rounding in ScaleDiagonal.
        /// </summary>
        public const int DiagonalScaleNumerator = 707107;
        public const int DiagonalScaleDenominator = 1000000;
        public const string NetworkProfileCode = "CLEAN";

        /// <summary>
        /// TryParseScenario matches input text against this definition's Code, and
        /// TryResolveAssignment rejects ordinals above its MaximumParticipants.
        /// </summary>
        public static BenchmarkScenarioDefinition WorldTour { get; } =
            new BenchmarkScenarioDefinition(
                BenchmarkScenarioId.WorldTour,
                "WORLD-TOUR",
                1,
                910247,
                60,
                10,
                256,
                BenchmarkScenarioActivity.Movement
                | BenchmarkScenarioActivity.Rotation
                | BenchmarkScenarioActivity.Jump
                | BenchmarkScenarioActivity.Dash
                | BenchmarkScenarioActivity.Abilities
                | BenchmarkScenarioActivity.Interaction);

        public static BenchmarkScenarioDefinition ElevatorTransitionLoad { get; } =
            new BenchmarkScenarioDefinition(
                BenchmarkScenarioId.ElevatorTransitionLoad,
                "ELEVATOR-TRANSITION",
                1,
                681011,
                90,
                5,
                256,
                BenchmarkScenarioActivity.Movement
                | BenchmarkScenarioActivity.Jump);

        /// <summary>
        /// Property initializers run in textual order, so WorldTour and ElevatorTransitionLoad
        /// already exist when this calls CalculateContentHash; moving these identities above the
        /// definitions would let the hash read null scenarios. Both identities get the same hash
        /// because it covers both scenarios.
        /// </summary>
        public static BenchmarkScenarioIdentity WorldTourIdentity { get; } =
            new BenchmarkScenarioIdentity(
                1000,
                1,
                WorldTour.Version,
                CalculateContentHash());

        public static BenchmarkScenarioIdentity ElevatorTransitionLoadIdentity { get; } =
            new BenchmarkScenarioIdentity(
                1001,
                1,
                ElevatorTransitionLoad.Version,
                CalculateContentHash());

        /// <summary>
        /// Index 0 is the world tour and 1 the elevator-transition load, matching ScenarioCount of
        /// 2; any other index throws rather than returning a default.
        /// </summary>
        public static BenchmarkScenarioDefinition GetScenario(int index)
        {
            switch (index)
            {
                case 0:
                    return WorldTour;
                case 1:
                    return ElevatorTransitionLoad;
                default:
                    throw new ArgumentOutOfRangeException(nameof(index));
            }
        }

        /// <summary>
        /// Unlike GetScenario, an unknown id does not throw: it returns false with a default
        /// definition.
        /// </summary>
        public static bool TryGetDefinition(
            BenchmarkScenarioId id,
            out BenchmarkScenarioDefinition definition)
        {
            switch (id)
            {
                case BenchmarkScenarioId.WorldTour:
                    definition = WorldTour;
                    return true;
                case BenchmarkScenarioId.ElevatorTransitionLoad:
                    definition = ElevatorTransitionLoad;
                    return true;
                default:
                    definition = default(BenchmarkScenarioDefinition);
                    return false;
            }
        }

        /// <summary>
        /// Cohort index maps one-to-one onto the ten world-tour stations; TryResolveAssignment also
        /// checks this order against BenchmarkWorldManifest.GetStation for the same index.
        /// </summary>
        public static BenchmarkStationId GetWorldTourStation(int cohortIndex)
        {
            switch (cohortIndex)
            {
                case 0:
                    return BenchmarkStationId.CoreRegressionLab;
                case 1:
                    return BenchmarkStationId.HighDynamicsLane;
                case 2:
                    return BenchmarkStationId.StepAndSlopeMatrix;
                case 3:
                    return BenchmarkStationId.DenseCombatPlaza;
                case 4:
                    return BenchmarkStationId.DynamicVerticalLab;
                case 5:
                    return BenchmarkStationId.PortalOrientationLab;
                case 6:
                    return BenchmarkStationId.OcclusionMaze;
                case 7:
                    return BenchmarkStationId.LongSightline;
                case 8:
                    return BenchmarkStationId.BoundaryRecoveryLab;
                case 9:
                    return BenchmarkStationId.CapitalTradeHub;
                default:
                    throw new ArgumentOutOfRangeException(nameof(cohortIndex));
            }
        }

        /// <summary>
        /// Returns false with a default identity for any id other than the two scenarios.
        /// </summary>
        public static bool TryGetIdentity(
            BenchmarkScenarioId id,
            out BenchmarkScenarioIdentity identity)
        {
            if (id == BenchmarkScenarioId.WorldTour)
            {
                identity = WorldTourIdentity;
                return true;
            }

            if (id == BenchmarkScenarioId.ElevatorTransitionLoad)
            {
                identity = ElevatorTransitionLoadIdentity;
                return true;
            }

            identity = default(BenchmarkScenarioIdentity);
            return false;
        }

        /// <summary>
        /// Comparison is ordinal and ignores case, so "world-tour" parses; a null or unmatched code
        /// returns false with the default id.
        /// </summary>
        public static bool TryParseScenario(string code, out BenchmarkScenarioId id)
        {
            if (string.Equals(code, WorldTour.Code, StringComparison.OrdinalIgnoreCase))
            {
                id = BenchmarkScenarioId.WorldTour;
                return true;
            }

            if (string.Equals(
                code,
                ElevatorTransitionLoad.Code,
                StringComparison.OrdinalIgnoreCase))
            {
                id = BenchmarkScenarioId.ElevatorTransitionLoad;
                return true;
            }

            id = default(BenchmarkScenarioId);
            return false;
        }

        /// <summary>
        /// Ordinals are 1-based; zero or any ordinal above the scenario's maximum fails. Example:
        /// ordinal 1 gives zero-based 0, cohort 0 (CoreRegressionLab) and formation 0, so column 0
        /// and row 0. That yields local (-1500, 0) at yaw 0, and adding origin (-42000, -42000)
        /// spawns at X -43500, Z -42000.
        /// </summary>
        public static bool TryResolveAssignment(
            BenchmarkScenarioId scenarioId,
            ulong participantOrdinal,
            out BenchmarkScenarioAssignment assignment)
        {
            if (scenarioId == BenchmarkScenarioId.ElevatorTransitionLoad)
            {
                return TryResolveElevatorTransitionAssignment(
                    participantOrdinal,
                    out assignment);
            }

            assignment = default(BenchmarkScenarioAssignment);
            if (scenarioId != BenchmarkScenarioId.WorldTour
                || participantOrdinal == 0
                || participantOrdinal > WorldTour.MaximumParticipants)
            {
                return false;
            }

            // Taking the remainder by ten spreads consecutive ordinals across stations, so
            // ordinals 1 to 10 land one per station. With 256 participants, cohorts 0 to 5 get 26
            // people (formations 0 to 25) and cohorts 6 to 9 get 25.
            const int participantColumns = 10;
            ulong zeroBased = participantOrdinal - 1;
            int cohortIndex = (int)(zeroBased % participantColumns);
            int formationIndex = (int)(zeroBased / participantColumns);
            BenchmarkStationId stationId = GetWorldTourStation(cohortIndex);
            // The world manifest is indexed by the same cohort number; if its station at that
            // position differs from the expected one, the assignment fails instead of spawning at
            // the wrong station.
            BenchmarkStationDefinition stationDefinition =
                BenchmarkWorldManifest.GetStation(cohortIndex);
            if (stationDefinition.Id != stationId)
            {
                return false;
            }

            // Rows grow along local Z in 1500 mm steps. Example: formation 7 is column 1 and row
            // 2, so local (0, 3000) before any bias.
            int formationColumn = formationIndex % FormationColumns;
            int formationRow = formationIndex / FormationColumns;
            int localX = (formationColumn - 1) * FormationSpacingMillimetres
                + GetFormationLateralBiasMillimetres(stationId);
            int localZ = formationRow * FormationSpacingMillimetres;
            // Formation 24 is OcclusionMaze's last slot (ordinal 247, cohort 6). Its grid slot
            // would be column 0 and row 8, which is local (0, 12000) after the 1500 bias; it is
            // moved to (6000, 10500) instead.
            if (stationId == BenchmarkStationId.OcclusionMaze
                && formationIndex == 24)
            {
                localX = OcclusionOverflowLocalXMillimetres;
                localZ = OcclusionOverflowLocalZMillimetres;
            }

            int originX;
            int originZ;
            GetFormationOrigin(
                stationId,
                in stationDefinition,
                out originX,
                out originZ);
            // The rotation yaw can differ from the facing stored in the assignment, which always
            // uses the station's SpawnFacingYaw. For example, StepAndSlopeMatrix's grid is turned
            // by 16384 whatever the station faces.
            ushort yaw = GetFormationYaw(
                stationId,
                stationDefinition.SpawnFacingYaw);
            int rotatedX;
            int rotatedZ;
            // Throws InvalidOperationException if the formation yaw is not 0, 8192 or 16384, so a
            // station relying on its own facing must use one of those values.
            RotateFormation(
                localX,
                localZ,
                yaw,
                out rotatedX,
                out rotatedZ);

            assignment = new BenchmarkScenarioAssignment(
                participantOrdinal,
                (ushort)cohortIndex,
                (ushort)formationIndex,
                stationId,
                originX + rotatedX,
                stationDefinition.SpawnYMillimetres,
                originZ + rotatedZ,
                stationDefinition.SpawnFacingYaw);
            return true;
        }

        /// <summary>
        /// World tour counts stations as cohorts and elevator transition counts waves; any other id
        /// throws.
        /// </summary>
        public static int GetCohortCount(BenchmarkScenarioId scenarioId)
        {
            switch (scenarioId)
            {
                case BenchmarkScenarioId.WorldTour:
                    return WorldTourCohortCount;
                case BenchmarkScenarioId.ElevatorTransitionLoad:
                    return ElevatorTransitionWaveCount;
                default:
                    throw new ArgumentOutOfRangeException(nameof(scenarioId));
            }
        }

        /// <summary>
        /// Splits the ordinal into wave and formation by remainder and quotient over five waves.
        /// Example: ordinal 7 gives zero-based 6, wave 1 and formation 1. The position and facing
        /// are the same for every participant.
        /// </summary>
        private static bool TryResolveElevatorTransitionAssignment(
            ulong participantOrdinal,
            out BenchmarkScenarioAssignment assignment)
        {
            assignment = default(BenchmarkScenarioAssignment);
            if (participantOrdinal == 0
                || participantOrdinal > ElevatorTransitionLoad.MaximumParticipants)
            {
                return false;
            }

            ulong zeroBased = participantOrdinal - 1;
            ushort waveIndex = (ushort)(zeroBased % ElevatorTransitionWaveCount);
            ushort formationIndex =
                (ushort)(zeroBased / ElevatorTransitionWaveCount);
            assignment = new BenchmarkScenarioAssignment(
                participantOrdinal,
                waveIndex,
                formationIndex,
                BenchmarkStationId.CoreRegressionLab,
                ElevatorTransitionSpawnXMillimetres,
                ElevatorTransitionSpawnYMillimetres,
                ElevatorTransitionSpawnZMillimetres,
                ElevatorTransitionSpawnFacingYaw);
            return true;
        }

        /// <summary>
        /// Uses the FNV-1a offset basis and 64-bit prime with multiply-wraparound arithmetic.
        /// Values are fed in a fixed order as little-endian bytes, so reordering any Append call
        /// changes the result even if no value changes.
        /// </summary>
        public static ulong CalculateContentHash()
        {
            ulong hash = 14695981039346656037UL;
            Append(ref hash, SchemaVersion);
            Append(ref hash, ScenarioCount);
            Append(ref hash, NetworkProfileCode);
            AppendScenario(ref hash, WorldTour);
            Append(ref hash, WorldTourCohortCount);
            Append(ref hash, FormationColumns);
            Append(ref hash, FormationSpacingMillimetres);
            for (int i = 0; i < WorldTourCohortCount; i++)
            {
                BenchmarkStationId stationId = GetWorldTourStation(i);
                Append(ref hash, (ushort)stationId);
                BenchmarkStationDefinition station;
                // Hashes each station's derived formation yaw, lateral bias and origin, so a
                // world-manifest change to a station's spawn or facing also changes the content
                // hash.
                BenchmarkWorldManifest.TryGetStation(stationId, out station);

                Append(
                    ref hash,
                    GetFormationYaw(stationId, station.SpawnFacingYaw));
                Append(
                    ref hash,
                    GetFormationLateralBiasMillimetres(stationId));
                int originX;
                int originZ;
                GetFormationOrigin(stationId, in station, out originX, out originZ);
                Append(ref hash, originX);
                Append(ref hash, originZ);
            }
            Append(ref hash, OcclusionOverflowLocalXMillimetres);
            Append(ref hash, OcclusionOverflowLocalZMillimetres);
            Append(ref hash, DiagonalScaleNumerator);
            Append(ref hash, DiagonalScaleDenominator);
            AppendScenario(ref hash, ElevatorTransitionLoad);
            Append(ref hash, ElevatorTransitionWaveCount);
            Append(ref hash, ElevatorTransitionIndex);
            Append(ref hash, ElevatorTransitionSpawnXMillimetres);
            Append(ref hash, ElevatorTransitionSpawnYMillimetres);
            Append(ref hash, ElevatorTransitionSpawnZMillimetres);
            Append(ref hash, ElevatorTransitionSpawnFacingYaw);
            return hash;
        }

        /// <summary>
        /// Id is widened to four bytes and Activities narrowed to two before hashing; the string
        /// Code is length-prefixed by the string overload.
        /// </summary>
        private static void AppendScenario(
            ref ulong hash,
            BenchmarkScenarioDefinition scenario)
        {
            Append(ref hash, (uint)scenario.Id);
            Append(ref hash, scenario.Code);
            Append(ref hash, scenario.Version);
            Append(ref hash, scenario.DefaultSeed);
            Append(ref hash, scenario.DefaultDurationSeconds);
            Append(ref hash, scenario.DefaultWarmupSeconds);
            Append(ref hash, scenario.MaximumParticipants);
            Append(ref hash, (ushort)scenario.Activities);
        }

        /// <summary>
        /// CoreRegressionLab's grid is never rotated and StepAndSlopeMatrix's grid is always turned
        /// by 16384; every other station's grid follows the station's spawn facing.
        /// </summary>
        private static ushort GetFormationYaw(
            BenchmarkStationId stationId,
            ushort stationFacingYaw)
        {
            switch (stationId)
            {
                case BenchmarkStationId.CoreRegressionLab:
                    return 0;
                case BenchmarkStationId.StepAndSlopeMatrix:
                    return 16384;
                default:
                    return stationFacingYaw;
            }
        }

        /// <summary>
        /// Only OcclusionMaze gets a bias. It shifts its three columns from -1500, 0 and 1500 to 0,
        /// 1500 and 3000 mm.
        /// </summary>
        private static int GetFormationLateralBiasMillimetres(
            BenchmarkStationId stationId)
        {
            return stationId == BenchmarkStationId.OcclusionMaze
                ? FormationSpacingMillimetres
                : 0;
        }

        /// <summary>
        /// CoreRegressionLab uses the fixed -42000, -42000 origin and ignores its station spawn;
        /// all other stations build their grid around their station spawn X and Z.
        /// </summary>
        private static void GetFormationOrigin(
            BenchmarkStationId stationId,
            in BenchmarkStationDefinition station,
            out int originXMillimetres,
            out int originZMillimetres)
        {
            if (stationId == BenchmarkStationId.CoreRegressionLab)
            {
                originXMillimetres = CoreFormationOriginXMillimetres;
                originZMillimetres = CoreFormationOriginZMillimetres;
                return;
            }

            originXMillimetres = station.SpawnXMillimetres;
            originZMillimetres = station.SpawnZMillimetres;
        }

        /// <summary>
        /// Yaw 0 passes through unchanged. Yaw 16384 maps local (x, z) to (z, -x), so local (1500,
        /// 0) becomes (0, -1500). Any other value not handled below throws.
        /// </summary>
        private static void RotateFormation(
            int localX,
            int localZ,
            ushort yaw,
            out int worldX,
            out int worldZ)
        {
            if (yaw == 0)
            {
                worldX = localX;
                worldZ = localZ;
                return;
            }

            if (yaw == 16384)
            {
                worldX = localZ;
                worldZ = -localX;
                return;
            }

            // The diagonal case sums and differences the axes and then scales both. Example: local
            // (1500, 0) becomes ScaleDiagonal(1500) = 1061 and ScaleDiagonal(-1500) = -1061.
            if (yaw == 8192)
            {
                worldX = ScaleDiagonal(localX + localZ);
                worldZ = ScaleDiagonal(-localX + localZ);
                return;
            }

            throw new InvalidOperationException(
                "World-tour formation uses an unsupported yaw.");
        }

        /// <summary>
        /// The product is widened to long so large offsets cannot overflow before division. Adding
        /// or subtracting half the denominator before truncating division rounds half away from
        /// zero. Example: 1500 × 707107 = 1060660500, plus 500000, divided by 1000000 gives 1061.
        /// </summary>
        private static int ScaleDiagonal(int value)
        {
            long scaled = (long)value * DiagonalScaleNumerator;
            long rounding = DiagonalScaleDenominator / 2;
            return (int)(scaled >= 0
                ? (scaled + rounding) / DiagonalScaleDenominator
                : (scaled - rounding) / DiagonalScaleDenominator);
        }

        /// <summary>
        /// A length prefix keeps adjacent strings from running together. Each UTF-16 code unit then
        /// contributes two bytes, low byte first.
        /// </summary>
        private static void Append(ref ulong hash, string value)
        {
            Append(ref hash, value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                Append(ref hash, (ushort)value[i]);
            }
        }

        /// <summary>
        /// One FNV-1a step: XOR the byte into the hash, then multiply by the prime, wrapping on
        /// overflow.
        /// </summary>
        private static void Append(ref ulong hash, byte value)
        {
            hash = (hash ^ value) * 1099511628211UL;
        }

        /// <summary>
        /// Feeds the low byte before the high byte.
        /// </summary>
        private static void Append(ref ulong hash, ushort value)
        {
            Append(ref hash, (byte)value);
            Append(ref hash, (byte)(value >> 8));
        }

        /// <summary>
        /// Reinterprets the bits as uint, so negative values such as -42000 hash as their
        /// two's-complement bytes rather than throwing.
        /// </summary>
        private static void Append(ref ulong hash, int value)
        {
            Append(ref hash, unchecked((uint)value));
        }

        /// <summary>
        /// Feeds the four bytes least significant first.
        /// </summary>
        private static void Append(ref ulong hash, uint value)
        {
            Append(ref hash, (byte)value);
            Append(ref hash, (byte)(value >> 8));
            Append(ref hash, (byte)(value >> 16));
            Append(ref hash, (byte)(value >> 24));
        }
    }

    /// <summary>
    /// Read-only description of a world cell with its origin, horizontal bounds, two margin
    /// distances and capability flags, all set once by the constructor. Nothing in this file reads
    /// the margins or the asset module key.
    /// </summary>
    public readonly struct BenchmarkWorldCellDefinition
    {
        public BenchmarkWorldCellDefinition(
            BenchmarkWorldCellId id,
            string code,
            string assetModuleKey,
            int originXMillimetres,
            int originYMillimetres,
            int originZMillimetres,
            int minimumXMillimetres,
            int maximumXMillimetres,
            int minimumZMillimetres,
            int maximumZMillimetres,
            int clientPreloadMarginMillimetres,
            int serverGhostMarginMillimetres,
            BenchmarkWorldCellCapabilities capabilities)
        {
            Id = id;
            Code = code;
            AssetModuleKey = assetModuleKey;
            OriginXMillimetres = originXMillimetres;
            OriginYMillimetres = originYMillimetres;
            OriginZMillimetres = originZMillimetres;
            MinimumXMillimetres = minimumXMillimetres;
            MaximumXMillimetres = maximumXMillimetres;
            MinimumZMillimetres = minimumZMillimetres;
            MaximumZMillimetres = maximumZMillimetres;
            ClientPreloadMarginMillimetres = clientPreloadMarginMillimetres;
            ServerGhostMarginMillimetres = serverGhostMarginMillimetres;
            Capabilities = capabilities;
        }

        public BenchmarkWorldCellId Id { get; }

        public string Code { get; }

        public string AssetModuleKey { get; }

        public int OriginXMillimetres { get; }

        public int OriginYMillimetres { get; }

        public int OriginZMillimetres { get; }

        public int MinimumXMillimetres { get; }

        public int MaximumXMillimetres { get; }

        public int MinimumZMillimetres { get; }

        public int MaximumZMillimetres { get; }

        public int ClientPreloadMarginMillimetres { get; }

        public int ServerGhostMarginMillimetres { get; }

        public BenchmarkWorldCellCapabilities Capabilities { get; }

        /// <summary>
        /// Both bounds are inclusive and Y is ignored, so a point on a cell edge counts as inside,
        /// and two cells sharing an edge both contain it.
        /// </summary>
        public bool ContainsHorizontal(int positionXMillimetres, int positionZMillimetres)
        {
            return positionXMillimetres >= MinimumXMillimetres
                && positionXMillimetres <= MaximumXMillimetres
                && positionZMillimetres >= MinimumZMillimetres
                && positionZMillimetres <= MaximumZMillimetres;
        }
    }

    /// <summary>
    /// Read-only description of a station inside a cell. TryResolveAssignment and
    /// CalculateContentHash read its spawn X, Y and Z and its SpawnFacingYaw to place and orient
    /// formations.
    /// </summary>
    public readonly struct BenchmarkStationDefinition
    {
        public BenchmarkStationDefinition(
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
            Id = id;
            CellId = cellId;
            Code = code;
            MinimumXMillimetres = minimumXMillimetres;
            MaximumXMillimetres = maximumXMillimetres;
            MinimumZMillimetres = minimumZMillimetres;
            MaximumZMillimetres = maximumZMillimetres;
            SpawnXMillimetres = spawnXMillimetres;
            SpawnYMillimetres = spawnYMillimetres;
            SpawnZMillimetres = spawnZMillimetres;
            SpawnFacingYaw = spawnFacingYaw;
            Capabilities = capabilities;
        }

        public BenchmarkStationId Id { get; }

        public BenchmarkWorldCellId CellId { get; }

        public string Code { get; }

        public int MinimumXMillimetres { get; }

        public int MaximumXMillimetres { get; }

        public int MinimumZMillimetres { get; }

        public int MaximumZMillimetres { get; }

        public int SpawnXMillimetres { get; }

        public int SpawnYMillimetres { get; }

        public int SpawnZMillimetres { get; }

        public ushort SpawnFacingYaw { get; }

        public BenchmarkStationCapabilities Capabilities { get; }

        /// <summary>
        /// Uses the same inclusive, Y-agnostic test as the cell version, checked against the
        /// station's own bounds rather than its cell's.
        /// </summary>
        public bool ContainsHorizontal(int positionXMillimetres, int positionZMillimetres)
        {
            return positionXMillimetres >= MinimumXMillimetres
                && positionXMillimetres <= MaximumXMillimetres
                && positionZMillimetres >= MinimumZMillimetres
                && positionZMillimetres <= MaximumZMillimetres;
        }
    }
}
