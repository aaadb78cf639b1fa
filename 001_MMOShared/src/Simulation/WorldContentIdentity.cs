namespace MMO.Shared.Simulation;

/// <summary>
/// Immutable content selector captured at one world/session boundary. It is control-plane
/// identity, never an ECS Entity or per-tick gameplay state.
/// </summary>
public readonly record struct WorldContentIdentity(
    ushort SchemaVersion,
    ushort WorldRevision,
    ulong ContentHash);
