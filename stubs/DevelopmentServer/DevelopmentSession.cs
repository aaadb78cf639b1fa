// Stand-in for the game's development server: one client endpoint's session and its player.
using System.Net;
using MMO.Shared.Protocol;
using MMO.Shared.Simulation;

namespace MMO.Stubs;

/// <summary>
/// Everything the server keeps for one endpoint: the packet windows, the player's movement and
/// ability state, and the combat events and interaction results still waiting for acknowledgement.
/// </summary>
internal sealed class DevelopmentSession
{
    public DevelopmentSession(ulong connectionId, EndPoint endPoint, in BenchmarkStationDefinition spawn)
    {
        ConnectionId = connectionId;
        EndPoint = endPoint;
        // The player stands grounded on the station's spawn point, facing the station's yaw.
        Movement = new MovementState
        {
            PositionXMillimetres = spawn.SpawnXMillimetres,
            PositionYMillimetres = spawn.SpawnYMillimetres,
            PositionZMillimetres = spawn.SpawnZMillimetres,
            FacingYaw = spawn.SpawnFacingYaw,
            IsGrounded = true,
            SafePositionXMillimetres = spawn.SpawnXMillimetres,
            SafePositionYMillimetres = spawn.SpawnYMillimetres,
            SafePositionZMillimetres = spawn.SpawnZMillimetres,
            HasSafePosition = true,
            MoveSpeedMultiplierPermille = 1000,
        };
    }

    public ulong ConnectionId { get; }
    public EndPoint EndPoint { get; }

    public ReceiveWindow ReceiveWindow;
    public uint NextSequence = 1;
    public MovementState Movement;
    public uint LastProcessedInput;
    public uint LastProcessedAbilityCommand;
    public uint LastProcessedInteractionRequest;

    // The ability fields of the player snapshot follow the latest accepted command.
    public AbilityId AbilityId;
    public uint AbilityActivationId;
    public ulong AbilityStartTick;
    public ushort AbilityYaw;
    public AbilityResult AbilityResult;
    public AbilitySpatialMode AbilitySpatialMode;
    public int AbilityOriginXMillimetres;
    public int AbilityOriginYMillimetres;
    public int AbilityOriginZMillimetres;

    /// <summary>The tick an Axe Swipe lands; zero when none is pending.</summary>
    public ulong SwipeImpactTick;
    public uint SwipeActivationId;

    /// <summary>Indexed by ability id: the first tick the ability may be used again.</summary>
    public readonly ulong[] AbilityReadyTicks = new ulong[3];

    public uint NextCombatEventId = 1;
    public readonly List<CombatEvent> PendingCombatEvents = new();
    public readonly List<InteractionResult> PendingInteractionResults = new();

    /// <summary>
    /// Drops the combat events and interaction results the input reports received. Events more
    /// than the 32-event window behind the acknowledgement can never be acknowledged, so they go
    /// too.
    /// </summary>
    public void Acknowledge(in InputCommand command)
    {
        uint eventAcknowledgement = command.CombatEventAcknowledgement;
        uint eventBits = command.CombatEventAcknowledgementBits;
        PendingCombatEvents.RemoveAll(combatEvent =>
            SequenceMath.IsAcknowledged(combatEvent.EventId, eventAcknowledgement, eventBits)
            || (SequenceMath.IsNewer(eventAcknowledgement, combatEvent.EventId)
                && eventAcknowledgement - combatEvent.EventId > ProtocolConstants.CombatEventReliabilityWindow));
        uint resultAcknowledgement = command.InteractionResultAcknowledgement;
        PendingInteractionResults.RemoveAll(result =>
            result.RequestId == resultAcknowledgement
            || SequenceMath.IsNewer(resultAcknowledgement, result.RequestId));
    }
}
