/*
 * Immutable value types that describe a benchmark workload: the identity of an admitted scenario,
 * a scenario's defaults and participant cap, and one participant's cohort placement, station and
 * spawn pose. They only store their constructor arguments, except that a scenario identity counts
 * as specified only when its id is nonzero.
 */
using System;

namespace MMO.Shared.Simulation;

/// <summary>Stable admitted workload identity.</summary>
public readonly struct BenchmarkScenarioIdentity
{
    /// <summary>
    /// 16 bytes equals the summed field sizes: 4 for the id, 2 and 2 for the two versions, and 8
    /// for the hash.
    /// </summary>
    public const int WireSize = 16;

    public BenchmarkScenarioIdentity(
        uint scenarioId,
        ushort schemaVersion,
        ushort scenarioVersion,
        ulong contentHash)
    {
        ScenarioId = scenarioId;
        SchemaVersion = schemaVersion;
        ScenarioVersion = scenarioVersion;
        ContentHash = contentHash;
    }

    public uint ScenarioId { get; }
    public ushort SchemaVersion { get; }
    public ushort ScenarioVersion { get; }
    public ulong ContentHash { get; }
    /// <summary>
    /// A zero id marks an unspecified identity; the versions and the hash play no part in this
    /// test.
    /// </summary>
    public bool IsSpecified => ScenarioId != 0;
}

public readonly struct BenchmarkScenarioDefinition
{
    public BenchmarkScenarioDefinition(
        BenchmarkScenarioId id,
        string code,
        ushort version,
        int defaultSeed,
        ushort defaultDurationSeconds,
        ushort defaultWarmupSeconds,
        ushort maximumParticipants,
        BenchmarkScenarioActivity activities)
    {
        Id = id;
        Code = code;
        Version = version;
        DefaultSeed = defaultSeed;
        DefaultDurationSeconds = defaultDurationSeconds;
        DefaultWarmupSeconds = defaultWarmupSeconds;
        MaximumParticipants = maximumParticipants;
        Activities = activities;
    }

    public BenchmarkScenarioId Id { get; }
    public string Code { get; }
    public ushort Version { get; }
    public int DefaultSeed { get; }
    public ushort DefaultDurationSeconds { get; }
    public ushort DefaultWarmupSeconds { get; }
    /// <summary>
    /// Upper bound on participant ordinals; the elevator route fails any ordinal above the value
    /// set for its scenario.
    /// </summary>
    public ushort MaximumParticipants { get; }
    public BenchmarkScenarioActivity Activities { get; }
}

public readonly struct BenchmarkScenarioAssignment
{
    public BenchmarkScenarioAssignment(
        ulong participantOrdinal,
        ushort cohortIndex,
        ushort cohortSlot,
        BenchmarkStationId stationId,
        int spawnXMillimetres,
        int spawnYMillimetres,
        int spawnZMillimetres,
        ushort spawnFacingYaw)
    {
        ParticipantOrdinal = participantOrdinal;
        CohortIndex = cohortIndex;
        CohortSlot = cohortSlot;
        StationId = stationId;
        SpawnXMillimetres = spawnXMillimetres;
        SpawnYMillimetres = spawnYMillimetres;
        SpawnZMillimetres = spawnZMillimetres;
        SpawnFacingYaw = spawnFacingYaw;
    }

    /// <summary>
    /// Stored as ulong, while BenchmarkElevatorTransitionRoute.GetInput takes a ushort ordinal and
    /// rejects 0 and any value above its scenario's cap.
    /// </summary>
    public ulong ParticipantOrdinal { get; }
    public ushort CohortIndex { get; }
    public ushort CohortSlot { get; }
    public BenchmarkStationId StationId { get; }
    public int SpawnXMillimetres { get; }
    public int SpawnYMillimetres { get; }
    public int SpawnZMillimetres { get; }
    public ushort SpawnFacingYaw { get; }
}
