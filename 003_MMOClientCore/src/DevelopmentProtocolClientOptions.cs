/*
 * Carries the server endpoint and the tuning values for the diagnostic protocol client. The
 * endpoint is fixed and checked at construction. The seed, the simulated loss, duplication and
 * reordering rates, and the expected world identity can be set afterwards, and the world values
 * default to the benchmark manifest.
 */
using System;
using System.Net;
using MMO.Shared.Simulation;

namespace MMO.ClientCore;

/// <summary>
/// Options for the connection-backed diagnostic protocol client.
/// </summary>
public sealed class DevelopmentProtocolClientOptions
{
    public DevelopmentProtocolClientOptions(IPAddress serverAddress, int port)
    {
        ServerAddress = serverAddress ?? throw new ArgumentNullException(nameof(serverAddress));
        // Any port from 0 through 65535 is accepted, including 0.
        if (port is < 0 or > ushort.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(port));
        }
        Port = port;
    }

    public IPAddress ServerAddress { get; }
    public int Port { get; }
    public int RandomSeed { get; set; } = 7331;
    public double PacketLoss { get; set; }
    public double PacketDuplication { get; set; }
    public double PacketReordering { get; set; }
    public ushort WorldSchemaVersion { get; set; } = BenchmarkWorldManifest.SchemaVersion;
    public ushort WorldRevision { get; set; } = BenchmarkWorldManifest.WorldRevision;
    public ulong WorldContentHash { get; set; } = BenchmarkWorldManifest.ContentHash;
    public BenchmarkScenarioIdentity ExpectedScenario { get; set; }

    /// <summary>
    /// The probability setters store whatever they are given, so Validate is the only range check.
    /// It throws for the first value outside 0 to 1, checking loss, then duplication, then
    /// reordering.
    /// </summary>
    public void Validate()
    {
        ValidateProbability(PacketLoss, nameof(PacketLoss));
        ValidateProbability(PacketDuplication, nameof(PacketDuplication));
        ValidateProbability(PacketReordering, nameof(PacketReordering));
    }

    private static void ValidateProbability(double value, string parameterName)
    {
        if (value is < 0 or > 1)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }
}
