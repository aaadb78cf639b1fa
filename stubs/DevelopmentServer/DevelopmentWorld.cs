// Stand-in for the game's development server: the world it simulates with the shared rules.
using MMO.Shared.Protocol;
using MMO.Shared.Simulation;

namespace MMO.Stubs;

/// <summary>
/// A fixed non-player character: it never moves, and only its health, slow and door state change.
/// </summary>
internal sealed class DevelopmentNpc
{
    public DevelopmentNpc(ulong entityId, int positionXMillimetres, int positionZMillimetres, ushort maximumHealth,
        NpcArchetype archetype, NpcInteractionKind interactionKind, NpcFlags flags)
    {
        EntityId = entityId;
        PositionXMillimetres = positionXMillimetres;
        PositionZMillimetres = positionZMillimetres;
        Health = maximumHealth;
        MaximumHealth = maximumHealth;
        Archetype = archetype;
        InteractionKind = interactionKind;
        Flags = flags;
    }

    public ulong EntityId { get; }
    public int PositionXMillimetres { get; }
    public int PositionZMillimetres { get; }
    public ushort MaximumHealth { get; }
    public NpcArchetype Archetype { get; }
    public NpcInteractionKind InteractionKind { get; }
    public ushort Health;
    public NpcFlags Flags;
    public NonStackingMovementSpeedModifier Slow;
}

internal sealed class DevelopmentAreaEffect
{
    public DevelopmentAreaEffect(uint effectId, DevelopmentSession source, in AbilityCommand command, ulong startTick)
    {
        EffectId = effectId;
        Source = source;
        CentreXMillimetres = command.TargetXMillimetres;
        CentreYMillimetres = command.TargetYMillimetres;
        CentreZMillimetres = command.TargetZMillimetres;
        StartTick = startTick;
        EndTick = startTick + FrozenRainDefinition.DurationTicks;
    }

    public uint EffectId { get; }
    public DevelopmentSession Source { get; }
    public int CentreXMillimetres { get; }
    public int CentreYMillimetres { get; }
    public int CentreZMillimetres { get; }
    public ulong StartTick { get; }
    public ulong EndTick { get; }
}

/// <summary>
/// Players step through MovementSimulator from the combat-lab regression station's spawn; a
/// merchant, an auctioneer, two training dummies stand beside it and the first arena door stands in
/// its arena doorway.
/// </summary>
internal sealed class DevelopmentWorld
{
    /// <summary>The horizontal radius every NPC body is hit with.</summary>
    private const int NpcRadiusMillimetres = 500;
    private const long InteractionRangeMillimetres = 3500;

    private readonly List<DevelopmentNpc> _npcs = new();
    private readonly List<DevelopmentAreaEffect> _areaEffects = new();
    private uint _nextActivationId = 1;

    public DevelopmentWorld()
    {
        Spawn = BenchmarkWorldManifest.GetStation(0);
        int x = Spawn.SpawnXMillimetres;
        int z = Spawn.SpawnZMillimetres;
        // Merchant and auctioneer stand within interaction range of the spawn, the dummies ahead
        // of it (the spawn faces +Z) inside one Axe Swipe arc.
        NpcFlags service = NpcFlags.Targetable | NpcFlags.Interactable;
        NpcFlags dummy = NpcFlags.Targetable | NpcFlags.Attackable;
        _npcs.Add(new DevelopmentNpc(1001, x - 2500, z + 1500, 100, NpcArchetype.Merchant, NpcInteractionKind.Shop, service));
        _npcs.Add(new DevelopmentNpc(1002, x + 2500, z + 1500, 100, NpcArchetype.Auctioneer, NpcInteractionKind.AuctionHouse, service));
        _npcs.Add(new DevelopmentNpc(1101, x - 1000, z + 3500, 100, NpcArchetype.TrainingDummy, NpcInteractionKind.None, dummy));
        _npcs.Add(new DevelopmentNpc(1102, x + 1000, z + 3500, 100, NpcArchetype.TrainingDummy, NpcInteractionKind.None, dummy));
        ArenaDoor door = CombatLabArena.GetDoor(0);
        _npcs.Add(new DevelopmentNpc(door.EntityId, door.CentreXMillimetres, door.CentreZMillimetres, 0, NpcArchetype.Door,
            NpcInteractionKind.Door, NpcFlags.Targetable | NpcFlags.Interactable));
    }

    public BenchmarkStationDefinition Spawn { get; }

    /// <summary>The last simulated tick; messages received between ticks happen at it.</summary>
    public ulong Tick { get; private set; }

    /// <summary>Bit n is set while arena door n is open, as MovementSimulator reads it.</summary>
    public ushort OpenDoorMask
    {
        get
        {
            ushort mask = 0;
            foreach (DevelopmentNpc npc in _npcs)
                if ((npc.Flags & NpcFlags.DoorOpen) != 0 && CombatLabArena.TryGetDoorIndex(npc.EntityId, out int doorIndex))
                    mask |= (ushort)(1 << doorIndex);
            return mask;
        }
    }

    public void StepInput(DevelopmentSession session, in InputCommand command)
    {
        MovementInput input = new(command.MoveX, command.MoveZ, command.AimYaw, command.AimPitch,
            (MovementButtons)command.ButtonBits);
        // The next frame publishes the step, and the client replays an input after that frame's
        // tick, so the step takes the next tick.
        MovementSimulator.Step(ref session.Movement, in input, Tick + 1, OpenDoorMask);
        session.LastProcessedInput = command.Sequence;
    }

    public void HandleAbilityCommand(DevelopmentSession session, in AbilityCommand command)
    {
        session.LastProcessedAbilityCommand = command.CommandId;
        // An unknown ability, a target kind that does not match its targeting, a cooldown still
        // running or a ground point beyond Frozen Rain's cast range refuses the command.
        ref MovementState movement = ref session.Movement;
        if (!AbilityCatalog.TryGet(command.AbilityId, out AbilityDefinition definition)
            || (definition.TargetingMode == AbilityTargetingMode.GroundPoint)
                != (command.TargetKind == AbilityCommandTargetKind.GroundPoint)
            || Tick < session.AbilityReadyTicks[(int)command.AbilityId]
            || (command.AbilityId == AbilityId.FrozenRain
                && DistanceSquared(movement.PositionXMillimetres, 0, movement.PositionZMillimetres,
                    command.TargetXMillimetres, 0, command.TargetZMillimetres)
                > (long)FrozenRainDefinition.MaximumCastRangeMillimetres * FrozenRainDefinition.MaximumCastRangeMillimetres))
            return;

        uint activationId = _nextActivationId++;
        session.AbilityReadyTicks[(int)command.AbilityId] = Tick + definition.CooldownTicks;
        session.AbilityId = command.AbilityId;
        session.AbilityActivationId = activationId;
        session.AbilityStartTick = Tick;
        session.AbilityYaw = movement.FacingYaw;
        session.AbilityResult = AbilityResult.None;
        if (command.AbilityId == AbilityId.AxeSwipe)
        {
            // The swipe is carried by the player until it lands after its telegraph.
            session.AbilitySpatialMode = AbilitySpatialMode.Carried;
            SetAbilityOrigin(session, movement.PositionXMillimetres, movement.PositionYMillimetres, movement.PositionZMillimetres);
            session.SwipeActivationId = activationId;
            session.SwipeImpactTick = Tick + AxeSwipeDefinition.TelegraphTicks;
            return;
        }
        session.AbilitySpatialMode = AbilitySpatialMode.AnchoredAtAuthoritativeOrigin;
        SetAbilityOrigin(session, command.TargetXMillimetres, command.TargetYMillimetres, command.TargetZMillimetres);
        _areaEffects.Add(new DevelopmentAreaEffect(activationId, session, in command, Tick));
    }

    public void HandleInteractionRequest(DevelopmentSession session, in InteractionRequest request)
    {
        session.LastProcessedInteractionRequest = request.RequestId;
        ulong npcEntityId = request.NpcEntityId;
        DevelopmentNpc? npc = _npcs.Find(candidate => candidate.EntityId == npcEntityId);
        ref MovementState movement = ref session.Movement;
        InteractionOutcome outcome;
        if (npc is null)
            outcome = InteractionOutcome.NpcNotFound;
        else if ((npc.Flags & NpcFlags.Interactable) == 0 || npc.InteractionKind != request.InteractionKind)
            outcome = InteractionOutcome.NotInteractable;
        else if (DistanceSquared(movement.PositionXMillimetres, movement.PositionYMillimetres, movement.PositionZMillimetres,
                     npc.PositionXMillimetres, 0, npc.PositionZMillimetres)
                 > InteractionRangeMillimetres * InteractionRangeMillimetres)
            outcome = InteractionOutcome.OutOfRange;
        else
        {
            outcome = InteractionOutcome.Success;
            if (npc.InteractionKind == NpcInteractionKind.Door) npc.Flags ^= NpcFlags.DoorOpen;
        }
        session.PendingInteractionResults.Add(new InteractionResult(
            request.RequestId, request.NpcEntityId, Tick, outcome, request.InteractionKind));
    }

    /// <summary>Lands due Axe Swipes and pulses or ends Frozen Rain fields.</summary>
    public void Advance(IEnumerable<DevelopmentSession> sessions)
    {
        Tick++;
        foreach (DevelopmentSession session in sessions)
        {
            if (session.SwipeImpactTick == 0) continue;
            ref MovementState movement = ref session.Movement;
            if (session.AbilityActivationId == session.SwipeActivationId)
            {
                SetAbilityOrigin(session, movement.PositionXMillimetres, movement.PositionYMillimetres, movement.PositionZMillimetres);
                session.AbilityYaw = movement.FacingYaw;
            }
            if (Tick < session.SwipeImpactTick) continue;
            session.SwipeImpactTick = 0;
            bool hit = false;
            foreach (DevelopmentNpc npc in _npcs)
            {
                if ((npc.Flags & NpcFlags.Attackable) == 0 || !AxeSwipeDefinition.ContainsTarget(
                        movement.PositionXMillimetres, movement.PositionYMillimetres, movement.PositionZMillimetres,
                        movement.FacingYaw, npc.PositionXMillimetres, 0, npc.PositionZMillimetres, NpcRadiusMillimetres))
                    continue;
                Damage(session, npc, AbilityId.AxeSwipe, session.SwipeActivationId, AxeSwipeDefinition.Damage);
                hit = true;
            }
            if (session.AbilityActivationId == session.SwipeActivationId)
                session.AbilityResult = hit ? AbilityResult.Hit : AbilityResult.Miss;
        }

        for (int index = _areaEffects.Count - 1; index >= 0; index--)
        {
            DevelopmentAreaEffect effect = _areaEffects[index];
            ulong elapsed = Tick - effect.StartTick;
            if (elapsed > 0 && elapsed % FrozenRainDefinition.DamageIntervalTicks == 0)
            {
                foreach (DevelopmentNpc npc in _npcs)
                {
                    if ((npc.Flags & NpcFlags.Attackable) == 0 || !FrozenRainDefinition.ContainsTarget(
                            effect.CentreXMillimetres, effect.CentreYMillimetres, effect.CentreZMillimetres,
                            npc.PositionXMillimetres, 0, npc.PositionZMillimetres, NpcRadiusMillimetres))
                        continue;
                    if (Damage(effect.Source, npc, AbilityId.FrozenRain, effect.EffectId, FrozenRainDefinition.DamagePerTick))
                        npc.Slow.Apply(FrozenRainDefinition.MovementSpeedPermille, Tick + FrozenRainDefinition.SlowDurationTicks, Tick);
                }
            }
            if (Tick >= effect.EndTick) _areaEffects.RemoveAt(index);
        }
    }

    /// <summary>Encodes this tick's players, NPCs and area effects, in that order.</summary>
    public List<(MessageType Type, byte[] Payload)> WriteSnapshotEntries(
        IEnumerable<DevelopmentSession> sessions, out ushort playerCount, out ushort npcCount, out ushort areaEffectCount)
    {
        List<(MessageType, byte[])> entries = new();
        foreach (DevelopmentSession session in sessions)
        {
            MovementState movement = session.Movement;
            PlayerSnapshot snapshot = new(
                Tick,
                session.ConnectionId,
                session.LastProcessedInput,
                movement.PositionXMillimetres,
                movement.PositionYMillimetres,
                movement.PositionZMillimetres,
                (short)movement.VelocityXMillimetresPerTick,
                (short)movement.VelocityYMillimetresPerTick,
                (short)movement.VelocityZMillimetresPerTick,
                movement.FacingYaw,
                movement.AimPitch,
                movement.Flags,
                100,
                movement.DashCooldownTicksRemaining,
                movement.DashTicksRemaining,
                movement.InvulnerabilityTicksRemaining,
                session.AbilityActivationId,
                session.AbilityStartTick,
                session.AbilityYaw,
                GetAbilityPhase(session),
                session.AbilityResult,
                session.AbilityOriginXMillimetres,
                session.AbilityOriginYMillimetres,
                session.AbilityOriginZMillimetres,
                movement.PortalTraversalSerial,
                movement.PortalCooldownTicksRemaining,
                movement.LastPortalYawDelta,
                session.AbilityId,
                session.LastProcessedAbilityCommand,
                movement.MoveSpeedMultiplierPermille,
                0,
                session.LastProcessedInteractionRequest,
                session.AbilitySpatialMode,
                movement.DashDirectionXMillionths,
                movement.DashDirectionZMillionths);
            byte[] payload = new byte[PlayerSnapshot.WireSize];
            if (!MessageCodec.TryWritePlayerSnapshot(payload, in snapshot))
                throw new InvalidOperationException("Player snapshot was not canonical.");
            entries.Add((MessageType.PlayerSnapshot, payload));
        }
        playerCount = (ushort)entries.Count;

        foreach (DevelopmentNpc npc in _npcs)
        {
            NpcSnapshot snapshot = new(Tick, npc.EntityId, npc.PositionXMillimetres, 0, npc.PositionZMillimetres, 0, 0, 0, 0,
                npc.Health, npc.MaximumHealth, npc.Slow.GetMovementSpeedPermille(Tick), npc.Archetype, npc.InteractionKind,
                npc.Flags);
            byte[] payload = new byte[NpcSnapshot.WireSize];
            MessageCodec.TryWriteNpcSnapshot(payload, in snapshot);
            entries.Add((MessageType.NpcSnapshot, payload));
        }
        npcCount = (ushort)_npcs.Count;

        foreach (DevelopmentAreaEffect effect in _areaEffects)
        {
            AreaEffectSnapshot snapshot = new(Tick, effect.EffectId, effect.Source.ConnectionId, effect.EffectId,
                AbilityId.FrozenRain, AreaEffectFlags.Active, effect.CentreXMillimetres, effect.CentreYMillimetres,
                effect.CentreZMillimetres, FrozenRainDefinition.RadiusMillimetres, effect.StartTick, effect.EndTick);
            byte[] payload = new byte[AreaEffectSnapshot.WireSize];
            MessageCodec.TryWriteAreaEffectSnapshot(payload, in snapshot);
            entries.Add((MessageType.AreaEffectSnapshot, payload));
        }
        areaEffectCount = (ushort)_areaEffects.Count;
        return entries;
    }

    /// <summary>
    /// Resolves one hit into a combat event for the source's session; returns whether damage was
    /// applied.
    /// </summary>
    private bool Damage(DevelopmentSession source, DevelopmentNpc npc, AbilityId abilityId, uint activationId, ushort amount)
    {
        DamageResult result = DamageResolver.Resolve(npc.Health, amount, isImmune: false);
        npc.Health = result.RemainingHealth;
        source.PendingCombatEvents.Add(new CombatEvent(
            source.NextCombatEventId++,
            Tick,
            new CombatEntityId(CombatEntityKind.Player, source.ConnectionId),
            new CombatEntityId(CombatEntityKind.NonPlayerCharacter, npc.EntityId),
            abilityId,
            activationId,
            result.Outcome,
            result.AppliedAmount,
            result.RemainingHealth,
            npc.PositionXMillimetres,
            0,
            npc.PositionZMillimetres));
        return result.Outcome == DamageOutcome.Applied;
    }

    /// <summary>An Axe Swipe telegraphs until it lands, then recovers; nothing else has a phase.</summary>
    private AbilityPhase GetAbilityPhase(DevelopmentSession session)
    {
        if (session.AbilityId != AbilityId.AxeSwipe) return AbilityPhase.Idle;
        ulong elapsed = Tick - session.AbilityStartTick;
        if (elapsed < AxeSwipeDefinition.TelegraphTicks) return AbilityPhase.Telegraph;
        return elapsed < AxeSwipeDefinition.TelegraphTicks + AxeSwipeDefinition.RecoveryTicks
            ? AbilityPhase.Recovery
            : AbilityPhase.Idle;
    }

    private static void SetAbilityOrigin(DevelopmentSession session, int x, int y, int z)
    {
        session.AbilityOriginXMillimetres = x;
        session.AbilityOriginYMillimetres = y;
        session.AbilityOriginZMillimetres = z;
    }

    private static long DistanceSquared(int ax, int ay, int az, int bx, int by, int bz)
    {
        long dx = (long)ax - bx, dy = (long)ay - by, dz = (long)az - bz;
        return dx * dx + dy * dy + dz * dz;
    }
}
