namespace MMO.ClientCore;

/// <summary>Which diagnostics overlay is shown; ClientDiagnosticsHistory.Next cycles them in this order.</summary>
public enum ClientDiagnosticsView : byte
{
    Off,
    Network,
    Performance,
    Combined
}

/// <summary>Client frame phases; the values index ClientFrameProfiler's per-phase arrays.</summary>
public enum ClientProfilerPhase : byte
{
    Input,
    NetworkReceive,
    SimulationAndSend,
    Replication,
    LocalPrediction,
    Presentation,
    CombatAndInteraction,
    ConnectionHealth
}

/// <summary>How a remote entity's presented state was obtained from its snapshot samples.</summary>
public enum RemoteSampleMode : byte
{
    Unavailable = 0,
    HeldBeforeOldest,
    Interpolated,
    Extrapolated,
    FrozenAtExtrapolationLimit,
    LatestHold
}

/// <summary>Outcome of InputAcknowledgementWindow.TryAdvance.</summary>
public enum InputAcknowledgementAdvanceResult : byte
{
    DuplicateOrStale,
    InvalidFuture,
    Advanced
}

/// <summary>How a combat event concerns the local player.</summary>
[Flags]
public enum CombatEventPerspective : byte
{
    None = 0,
    /// <summary>The local player is the source.</summary>
    DamageDealt = 1 << 0,
    /// <summary>The local player is the target.</summary>
    DamageTaken = 1 << 1
}
