using System.Buffers.Binary;

namespace MMO.Shared.Protocol
{
    /// <summary>
    /// Sent as a byte; existing values must keep their numbers.
    /// </summary>
    public enum MessageChannel : byte
    {
        Control = 0,
        Input = 1,
        Snapshot = 2
    }

    public enum SessionCloseReason : byte
    {
        ClientShutdown = 1
    }

    /// <summary>
    /// The numeric value is the message type sent on the wire, so existing ordinals must keep their
    /// values.
    /// </summary>
    public enum MessageType : byte
    {
        ClientHello = 1,
        ServerHello = 2,
        Ping = 3,
        Pong = 4,
        InputBatch = 5,
        PlayerSnapshot = 6,
        AbilityCommandBatch = 7,
        CombatEvent = 8,
        AreaEffectSnapshot = 9,
        NpcSnapshot = 10,
        InteractionRequestBatch = 11,
        InteractionResult = 12,
        SnapshotChunkHeader = 13,
        AdmissionStatus = 14,

        // Append later message ordinals. Once deployed, an ordinal remains wire-bound even
        // if a message implementation is removed.
        PlayerSnapshotDelta = 15,
        NpcSnapshotDelta = 16,
        AreaEffectSnapshotDelta = 17,
        ReplicatedEntityRemove = 18,
        RemoteKinematicBatch = 19,
        PlayerSemanticSnapshotDelta = 20,
        PlayerSemanticSnapshotBatch = 21,
        SessionClose = 22,
        ReplicatedEntityRemoveBatch = 23,
        HandshakeRetry = 24,

        /// <summary>
        /// Client-originated benchmark telemetry. Ordinals are wire-bound.
        /// </summary>
        ClientDiagnosticsReport = 25
    }
}
