/*
 * Identifiers and capability flag sets for benchmark stations and world cells. Station ids run
 * from 100 to 1000 in steps of 100, and world cell ids run from 1000 to 10000 in steps of 1000.
 * Capabilities are bit flags, so each station or cell can combine several.
 */
using System;

namespace MMO.Shared.Simulation
{
    /// <summary>
    /// Fifteen flags fill bits 0 through 14 of the ushort, leaving bit 15 free.
    /// </summary>
    [Flags]
    public enum BenchmarkStationCapabilities : ushort
    {
        None = 0,
        StaticCollision = 1 << 0,
        DynamicCollision = 1 << 1,
        StepThreshold = 1 << 2,
        RampProjection = 1 << 3,
        VerticalTraversal = 1 << 4,
        PortalTraversal = 1 << 5,
        Teleporter = 1 << 6,
        GameplayOcclusion = 1 << 7,
        DenseEntities = 1 << 8,
        HighVelocity = 1 << 9,
        LongRange = 1 << 10,
        Recovery = 1 << 11,
        CameraPresentation = 1 << 12,
        ServiceInteractions = 1 << 13,
        CityCrowd = 1 << 14
    }

    /// <summary>
    /// The value 1000 is both the CapitalTradeHub station and the Core world cell; the two enums
    /// are distinct types, so the values do not collide.
    /// </summary>
    public enum BenchmarkStationId : ushort
    {
        CoreRegressionLab = 100,
        HighDynamicsLane = 200,
        StepAndSlopeMatrix = 300,
        DenseCombatPlaza = 400,
        DynamicVerticalLab = 500,
        PortalOrientationLab = 600,
        OcclusionMaze = 700,
        LongSightline = 800,
        BoundaryRecoveryLab = 900,
        CapitalTradeHub = 1000
    }

    /// <summary>
    /// All eight bits of the byte are used, so a further cell capability needs a wider underlying
    /// type.
    /// </summary>
    [Flags]
    public enum BenchmarkWorldCellCapabilities : byte
    {
        None = 0,
        AuthoritativeSimulation = 1 << 0,
        ClientRendering = 1 << 1,
        DynamicMechanisms = 1 << 2,
        CrossCellTraversal = 1 << 3,
        DenseHotspotCandidate = 1 << 4,
        LongRangeStreaming = 1 << 5,
        Recovery = 1 << 6,
        SocialHotspotCandidate = 1 << 7
    }

    public enum BenchmarkWorldCellId : uint
    {
        Core = 1000,
        WestDynamics = 2000,
        SouthSteps = 3000,
        EastDense = 4000,
        SouthEastVertical = 5000,
        SouthWestPortals = 6000,
        NorthWestOcclusion = 7000,
        NorthRange = 8000,
        NorthEastRecovery = 9000,
        CapitalCrowd = 10000
    }
}
