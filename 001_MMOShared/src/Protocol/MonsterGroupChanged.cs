/*
 * MemoryPack message wrapping one MonsterGroupInfo, which starts out non-null.
 */
using MemoryPack;

namespace MMO.Shared.Protocol;

[MemoryPackable]
public partial class MonsterGroupChanged
{
    public MonsterGroupInfo Group { get; set; } = new();
}
