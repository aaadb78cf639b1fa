using MemoryPack;

namespace MMO.Shared.Protocol;

[MemoryPackable]
public partial class MapLayout
{
    /// <summary>
    /// MemoryPack writes members in declaration order, so reordering or inserting properties here
    /// breaks compatibility with peers built from the other order.
    /// </summary>
    public string MapId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int Width { get; set; }
    public int Height { get; set; }
    /// <summary>
    /// Empty array default keeps a freshly constructed layout serializable without a null array.
    /// </summary>
    public byte[] Cells { get; set; } = System.Array.Empty<byte>();
    public uint Hash { get; set; }
    public MapExitInfo[] Exits { get; set; } = System.Array.Empty<MapExitInfo>();
}

[MemoryPackable]
public partial class WorldEntered
{
    /// <summary>
    /// Defaults are non-null instances so a message built without setting every member still
    /// serializes with empty sections.
    /// </summary>
    public EntityInfo Self { get; set; } = new();
    public EntityInfo[] Others { get; set; } = System.Array.Empty<EntityInfo>();
    public long ServerTick { get; set; }
    public long ServerTimeMs { get; set; }
    public MapLayout Map { get; set; } = new();

    // Paths of entities already moving on the map when the player enters.
    public EntityPathStarted[] Paths { get; set; } = System.Array.Empty<EntityPathStarted>();

    // Groups already formed on the map.
    public MonsterGroupInfo[] Groups { get; set; } = System.Array.Empty<MonsterGroupInfo>();

    // NPC snapshot for the destination map.
    public NpcInfo[] Npcs { get; set; } = System.Array.Empty<NpcInfo>();

    // Gather nodes on the destination map.
    public ResourceNodeInfo[] Nodes { get; set; } = System.Array.Empty<ResourceNodeInfo>();
}
