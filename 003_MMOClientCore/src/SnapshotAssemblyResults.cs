namespace MMO.ClientCore;

/// <summary>What AtomicSnapshotAssembler.BeginChunk did with a chunk header.</summary>
public enum SnapshotChunkBeginResult : byte
{
    Invalid,
    Ignored,
    Accepted
}

/// <summary>Why a kinematic sample was or was not applied to the active snapshot frame.</summary>
public enum SnapshotKinematicApplyResult : byte
{
    Accepted,
    InactiveFrame,
    MissingBaseline,
    MissingEntity,
    DuplicateOperation,
    InvalidProjection
}
