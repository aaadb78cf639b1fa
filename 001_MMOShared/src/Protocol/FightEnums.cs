using System;
using MemoryPack;
using MMO.Shared.World;

namespace MMO.Shared.Protocol {
    /// <summary>
    /// Phases du combat. Le serveur reste propriétaire du déroulement complet.
    /// </summary>
    public enum FightPhase : byte {
        /// <summary>
        /// Order of phases: placement, then Active after FightBegan, then Ended.
        /// </summary>
        Placement = 0,
        Active = 1,
        Ended = 2,
    }

    /// <summary>
    /// Ce que le serveur émet, l'ordre d'application et le modèle de fiabilité des événements de combat.
    /// </summary>
    public enum FightEventKind : byte {
        /// <summary>
        /// Values are sent as bytes inside FightEvent; FightView ignores kinds it does not handle,
        /// such as PhaseChanged.
        /// </summary>
        None = 0,
        PlacementChanged = 1,
        FighterReady = 2,
        FightBegan = 3,
        TurnStarted = 4,
        TurnEnded = 5,
        Moved = 6,
        SpellCast = 7,
        Damage = 8,
        Healed = 9,
        StatusAdded = 10,
        StatusRemoved = 11,
        Displaced = 12,
        MovementChanged = 13,
        Summoned = 14,
        DelayedQueued = 15,
        DelayedTriggered = 16,
        Died = 17,
        PhaseChanged = 18,
        Forfeited = 19,
        GlyphPlaced = 20,
        GlyphRemoved = 21,
        GlyphTriggered = 22,
        Teleported = 23,
        ChallengeFailed = 24,
        MechanicTriggered = 25,
    }

    /// <summary>
    /// Statuts référencés finis. Leurs effets exacts vivent côté serveur dans un registre central.
    /// </summary>
    public enum FightStatusKind : byte {
        None = 0,
        /// <summary>
        /// Shield is shown as the fighter's Shield amount, not as an entry in Statuses.
        /// </summary>
        Shield = 1,
        DamageReduction = 2,
        CriticalBonus = 3,
        Taunt = 4,
        Invulnerable = 5,
        ArmorNeutral = 6,
        ArmorEarth = 7,
        ArmorFire = 8,
        ArmorWater = 9,
        ArmorAir = 10,
        Reflect = 11,
        DamageBonus = 12,
    }

    /// <summary>
    /// Forme de zone d'effet, calculée par le serveur. Jamais de resources d'affichage.
    /// </summary>
    public enum FightAreaShape : byte {
        None = 0,
        Cross = 1,
        Circle = 2,
        Line = 3,
    }

    public enum FightTargetKind : byte {
        Self = 0,
        Ally = 1,
        Enemy = 2,
        Cell = 3,
        Any = 4,
    }

    /// <summary>
    /// Flags can combine, for example Critical | Reflected = 9.
    /// </summary>
    [Flags]
    public enum FightEventFlags : byte {
        None = 0,
        Critical = 1,
        Invulnerable = 2,
        Impact = 4,
        Reflected = 8,
        Heat = 16,
    }

    public enum FightRequestKind : byte {
        None = 0,
        Place = 1,
        Ready = 2,
        Move = 3,
        Cast = 4,
        EndTurn = 5,
        Forfeit = 6,
    }

    public enum FightRejectReason : byte {
        None = 0,
        NotInFight = 1,
        WrongPhase = 2,
        NotYourTurn = 3,
        InvalidCell = 4,
        CellOccupied = 5,
        NotPlacementCell = 6,
        UnknownSpell = 7,
        NotEnoughActionPoints = 8,
        OutOfRange = 9,
        NoLineOfSight = 10,
        InvalidTarget = 11,
        OnCooldown = 12,
        LimitReached = 13,
        NoPath = 14,
        NotEnoughMovement = 15,
        AlreadyReady = 16,
        TooFrequent = 17,
    }

    public enum FightGlyphStyle : byte {
        Support = 0,
        Damage = 1,
        Control = 2,
        Trap = 3,
    }
}
