using MemoryPack;

namespace MMO.Shared.Protocol;

/// <summary>
/// Signale la disparition d'une entité du monde local (déconnexion, départ d'une carte,
/// mort, ou portée de synchronisation). Séparé de la notification de déconnexion afin que
/// le serveur puisse retirer des entités sans fermer la connexion.
/// </summary>
[MemoryPackable]
public partial class EntityDespawned
{
    /// <summary>
    /// The entity identifier is a long, so it must be read and compared as 64-bit on both client
    /// and server.
    /// </summary>
    public long EntityId { get; set; }
}
