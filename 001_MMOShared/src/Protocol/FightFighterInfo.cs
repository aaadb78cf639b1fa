using MemoryPack;

namespace MMO.Shared.Protocol;

// Contrats de combat au tour par tour (sort v2 data-driven) — voir DESIGN.md §14.4.
//
//   Chaque unité du combat (joueur, monstre, invocation) est un "combattant" désigné par un
//   <c>FighterId</c> local à ce combat.
//
//   <see cref="FightFighterInfo"/> identifie un combattant de façon durable (clé serveur) et le
//   positionne (cellule + état vital) — assez pour l'afficher.
//
//   Ces types restent génériques : aucune clé de monstre ici, conformément à l'usage du Shared.

/// <summary>Un combattant du combat — instantané diffusé au début (Started) puis par les deltas.</summary>
[MemoryPackable]
public partial class FightFighterInfo
{
    /// <summary>Identifiant local du combatant, porté par les événements de combat.</summary>
    public int FighterId { get; set; }

    /// <summary>Pour un joueur : son <c>EntityId</c> d'instance (lien avec l'état de monde, DESIGN.md
    /// §7.2) ; pour un monstre ou une invocation : l'<c>EntityId</c> du monstre.</summary>
    public long EntityId { get; set; }

    /// <summary>Équipe de combat (0/1 attaque-défense PvM) — disposition des placements.</summary>
    public byte Team { get; set; }

    /// <summary>
    /// Display name only; the lasting identity is Key, and inside the fight it is FighterId.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Pour un joueur : son <c>CharacterId</c> ; pour un monstre : la clé serveur de « l'espèce
    /// du monstre ».</summary>
    public string Key { get; set; } = string.Empty;

    /// <summary>
    /// A short is enough for a level and keeps the packed message small.
    /// </summary>
    public short Level { get; set; }

    /// <summary>
    /// Logical cell of the fighter; SizeHundredths never shifts it, only the drawing.
    /// </summary>
    public int CellX { get; set; }

    public int CellY { get; set; }

    /// <summary>
    /// Current hit points, sent with MaxHp so the UI can draw a bar without any other data; for
    /// example 30 out of 120 fills a quarter.
    /// </summary>
    public int Hp { get; set; }

    public int MaxHp { get; set; }

    /// <summary>Statistiques de combat — valeurs finales : l'UI ne calcule rien.</summary>
    public int ActionPoints { get; set; }

    /// <summary>
    /// Final value for this fight, like ActionPoints; the Player side computes nothing from it.
    /// </summary>
    public int MovementPoints { get; set; }

    /// <summary>
    /// Final initiative value, sent as is like the other combat stats.
    /// </summary>
    public int Initiative { get; set; }

    /// <summary>Invocation d'un combattant — DESIGN.md §14.6.</summary>
    public bool IsSummon { get; set; }

    /// <summary>Monstre-boss — DESIGN.md §12.10.</summary>
    public bool IsBoss { get; set; }

    /// <summary>Taille en centièmes (100 = normal). Côté Player, on met à l'échelle la représentation
    /// du combattant — jamais sa case logique.</summary>
    public int SizeHundredths { get; set; } = 100;

    /// <summary>Archétype de combat du combattant.</summary>
    public string Archetype { get; set; } = string.Empty;

    /// <summary>Spécialités de combat du combattant-monstre.</summary>
    public FightMechanicInfo[] Mechanics { get; set; } = System.Array.Empty<FightMechanicInfo>();
}
