/*
 * MemoryPack-serializable map snapshot for one recipient, carrying the same fields as WorldEntered
 * except ServerTick.
 */
using MemoryPack;

namespace MMO.Shared.Protocol;

[MemoryPackable]
public partial class MapChanged
{
    public EntityInfo Self { get; set; } = new();
    /// <summary>
    /// Defaults to an empty array rather than null, so a newly constructed message serializes with
    /// no other entities.
    /// </summary>
    public EntityInfo[] Others { get; set; } = System.Array.Empty<EntityInfo>();
    public long ServerTimeMs { get; set; }
    public MapLayout Map { get; set; } = new();

    // Same as WorldEntered.Paths.
    public EntityPathStarted[] Paths { get; set; } = System.Array.Empty<EntityPathStarted>();

    // Same as WorldEntered.Groups.
    public MonsterGroupInfo[] Groups { get; set; } = System.Array.Empty<MonsterGroupInfo>();

    // Same as WorldEntered.Npcs.
    public NpcInfo[] Npcs { get; set; } = System.Array.Empty<NpcInfo>();

    // Same as WorldEntered.Nodes.
    public ResourceNodeInfo[] Nodes { get; set; } = System.Array.Empty<ResourceNodeInfo>();
}
