using System.Buffers.Binary;
using Base128 = MMO.Shared.Protocol.VarintBase128;

namespace MMO.Shared.Protocol
{
    /// <summary>
    /// Starts at 1, so a zero byte does not map to a kind.
    /// </summary>
    public enum ReplicatedEntityKind : byte
    {
        Player = 1,
        NonPlayerCharacter = 2,
        AreaEffect = 3
    }
}
