using System.Buffers.Binary;
using MMO.Shared.Simulation;

namespace MMO.Shared.Protocol
{
    /// <summary>
    /// Starts at 1, so a zero byte does not map to a kind.
    /// </summary>
    public enum RemoteKinematicKind : byte
    {
        Player = 1,
        NonPlayerCharacter = 2
    }

    /// <summary>
    /// Chooses how entity identities are encoded inside a kinematic batch.
    /// </summary>
    public enum RemoteKinematicIdentityMode : byte
    {
        /// <summary>
        /// Monotonic unsigned identities, encoded as gap minus one in unsigned LEB128.
        ///
        /// The baseline is the underlying key of the immediately preceding entry, or zero for
        /// the first entry. A valid gap is 1..18,446,744,073,709,551,615.
        /// </summary>
        SortedEntityIdDelta = 1,

        /// <summary>
        /// Bounded authority and entity handles.
        /// </summary>
        CompactHandle16 = 2
    }
}
