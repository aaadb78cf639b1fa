/*
 * Byte- and ushort-backed enumerations for NPC flags and archetypes, NPC interaction kinds and
 * outcomes, ability command target kinds, and admission kinds and states.
 */
using System;
using System.Buffers.Binary;
using MMO.Shared.Simulation;

namespace MMO.Shared.Protocol
{
    /// <summary>
    /// NpcFlags values combine bitwise; for example, Targetable | Attackable is 3 and adding
    /// DoorOpen makes 19.
    /// </summary>
    [Flags]
    public enum NpcFlags : ushort
    {
        None = 0,
        Targetable = 1 << 0,
        Attackable = 1 << 1,
        Interactable = 1 << 2,
        Moving = 1 << 3,
        DoorOpen = 1 << 4
    }

    /// <summary>
    /// NpcArchetype, InteractionOutcome, AdmissionKind and AdmissionState have no zero member, so a
    /// default-initialized value of any of them names no defined case.
    /// </summary>
    public enum NpcArchetype : byte
    {
        Merchant = 1,
        Auctioneer = 2,
        TrainingDummy = 3,
        Wanderer = 4,
        Door = 5,
        HostileTarget = 6,
        NeutralPillar = 7,
        AggressiveCube = 8
    }

    /// <summary>
    /// Door appears here as 3 and as archetype 5; the two enums are separate types with unrelated
    /// values.
    /// </summary>
    public enum NpcInteractionKind : byte
    {
        None = 0,
        Shop = 1,
        AuctionHouse = 2,
        Door = 3
    }

    public enum InteractionOutcome : byte
    {
        Success = 1,
        NpcNotFound = 2,
        NotInteractable = 3,
        OutOfRange = 4,
        Obstructed = 5
    }

    public enum AbilityCommandTargetKind : byte
    {
        None = 0,
        GroundPoint = 1
    }

    public enum AdmissionKind : byte
    {
        Login = 1,
        ZoneTransfer = 2,
        InstanceTransfer = 3,
        ShardTransfer = 4
    }

    public enum AdmissionState : byte
    {
        Queued = 1,
        Reserved = 2,
        RejectedCapacity = 3,
        RejectedUnavailable = 4,
        RejectedIncompatibleWorld = 5
    }
}
