/*
 * Bit flags for movement buttons, movement state and horizontal collision results, and the integer
 * constants that tune movement. Speeds are in millimetres per tick and accelerations in
 * millimetres per tick squared. Tick-based durations derive from SimulationRate.TicksPerSecond.
 */
using System;
using System.Buffers.Binary;
using MMO.Shared.Protocol;
using MMO.Shared.Time;

namespace MMO.Shared.Simulation
{
    /// <summary>
    /// Button bits combine; for example, JumpPressed | Ability1Pressed is 5.
    /// </summary>
    [Flags]
    public enum MovementButtons : ushort
    {
        None = 0,
        JumpPressed = 1 << 0,
        DashPressed = 1 << 1,
        Ability1Pressed = 1 << 2
    }

    [Flags]
    public enum MovementStateFlags : ushort
    {
        None = 0,
        Grounded = 1 << 0,
        Dashing = 1 << 1,
        Invulnerable = 1 << 2,
        Climbing = 1 << 3
    }

    /// <summary>
    /// Four of the byte's eight bits are defined, and X and Z may both be set at once.
    /// </summary>
    [Flags]
    public enum HorizontalCollisionFlags : byte
    {
        None = 0,
        X = 1 << 0,
        Z = 1 << 1,
        Rejected = 1 << 2,
        Stopped = 1 << 3
    }

    public static class MovementIntent
    {
        /// <summary>
        /// Full deflection of a movement axis; the client maps -1..1 to -32767..32767.
        /// </summary>
        public const short MaximumAxis = 32767;
    }

    public static class MovementTuning
    {
        /// <summary>
        /// At 60 ticks per second, forward 117 is 7.02 m/s, strafe 108 is 6.48 m/s and backward 75
        /// is 4.5 m/s.
        /// </summary>
        public const int ForwardSpeedMillimetresPerTick = 117;
        public const int BackwardSpeedMillimetresPerTick = 75;
        public const int StrafeSpeedMillimetresPerTick = 108;
        public const int GroundAccelerationMillimetresPerTickSquared = 12;
        public const int AirAccelerationMillimetresPerTickSquared = 4;
        public const int BrakingMillimetresPerTickSquared = 16;
        /// <summary>
        /// The continuous estimate of apex height, v squared over 2g, is 142 × 142 / 14 ≈ 1440 mm
        /// above the take-off point.
        /// </summary>
        public const int JumpSpeedMillimetresPerTick = 142; // About 1.45 world units.
        public const int GravityMillimetresPerTickSquared = 7;
        /// <summary>
        /// Held for 18 ticks, a 300 mm/tick dash covers 5400 mm.
        /// </summary>
        public const int DashSpeedMillimetresPerTick = 300;
        public const ushort DashDurationTicks = 18; // 0.3 seconds
        public const ushort DashInvulnerabilityTicks = 18; // 0.3 seconds
        /// <summary>
        /// 3 × 60 = 180 ticks, which fits in a ushort.
        /// </summary>
        public const ushort DashCooldownTicks = SimulationRate.TicksPerSecond * 3;
        public const int PlayerRadiusMillimetres = 450;
        public const int PlayerHeightMillimetres = 2000;
        public const int MaximumStepHeightMillimetres = 350;
        public const int GroundSnapDistanceMillimetres = 300;
        public const int LadderSpeedMillimetresPerTick = 70;
        public const int LadderAlignmentMillimetresPerTick = 90;
        /// <summary>
        /// 60 / 5 = 12 ticks.
        /// </summary>
        public const ushort PortalTraversalCooldownTicks = SimulationRate.TicksPerSecond / 5;
        public const int MaximumFacingChangePerTick = 3277;
    }
}
