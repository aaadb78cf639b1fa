using MemoryPack;

namespace MMO.Shared.Protocol;

// Sent when an entity comes into the recipient's view. Carries the full
// EntityInfo so the client can create the entity before any path events for it.
[MemoryPackable]
public partial class EntitySpawned
{
    /// <summary>
    /// Defaults to a new EntityInfo, so this member is never null after construction.
    /// </summary>
    public EntityInfo Entity { get; set; } = new();
}
