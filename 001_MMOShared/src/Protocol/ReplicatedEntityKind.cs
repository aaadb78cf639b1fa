/*
 * Byte-sized replicated entity kinds; zero is not a defined kind.
 */
using System.Buffers.Binary;

namespace MMO.Shared.Protocol
{
    public enum ReplicatedEntityKind : byte
    {
        Player = 1,
        NonPlayerCharacter = 2,
        AreaEffect = 3
    }
}
