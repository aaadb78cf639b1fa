using MemoryPack;

namespace MMO.Shared.Protocol;

// Contrats de combat au tour par tour (sort v2 data-driven) — voir DESIGN.md §14.4.
//
//   <see cref="FightSpellInfo"/> est la fiche-clé d'un sort : toutes les valeurs passées telles
//   quelles, l'UI de choix ne calcule rien.
//   Ces types restent génériques : aucune clé de contenu ici, conformément à l'usage du Shared.

/// <summary>Fiche-clé d'un sort, dans ses valeurs finales (DESIGN.md §14.6) : tout ce dont l'UI de
/// choix a besoin.</summary>
[MemoryPackable]
public partial class FightSpellInfo
{
    /// <summary>Identifiant du sort — référence de la liste des sorts d'un joueur et du
    /// <c>SpellUsed</c> du tour de jeu.</summary>
    public int SpellId { get; set; }

    /// <summary>Clé serveur stable du sort (minuscules, underscore) — journal de combat, audit.</summary>
    public string Key { get; set; } = string.Empty;

    /// <summary>Nom commun, affiché dans l'UI de choix.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Action points spent per cast, shown as is; the choice UI derives nothing from it.
    /// </summary>
    public int ApCost { get; set; }

    /// <summary>
    /// Range bounds in cells, final values; MinRange above zero leaves the cells closest to the
    /// caster out of reach.
    /// </summary>
    public int MinRange { get; set; }

    /// <summary>
    /// Upper range bound; with MinRange it defines the cells the UI highlights.
    /// </summary>
    public int MaxRange { get; set; }

    /// <summary>
    /// Who may be aimed at, checked alongside the range, the line of sight and InLine.
    /// </summary>
    public FightTargetKind Target { get; set; }

    /// <summary>Base : ligne de vue requise (bloquée par les obstacles).</summary>
    public bool LineOfSight { get; set; }

    /// <summary>Ligne droite exigée : le Player n'a pas à parser le référentiel pour l'UI de portée.</summary>
    public bool InLine { get; set; }

    /// <summary>Tours de recharge après utilisation dans le combat (0 = pas de recharge) — l'UI grise
    /// le sort (badge).</summary>
    public int Cooldown { get; set; }

    /// <summary>Lancers max par tour par lanceur (0 = pas de limite) — badge « n/max » + griser.</summary>
    public int MaxPerTurn { get; set; }

    /// <summary>Lancers max vers la même cible par tour (0 = pas de limite).</summary>
    public int MaxPerTargetPerTurn { get; set; }

    /// <summary>Forme de zone d'effet (vocabulaire fermé).</summary>
    public FightAreaShape AreaShape { get; set; }

    /// <summary>Rayon de la zone en cases.</summary>
    public int AreaSize { get; set; }

    /// <summary>Description du sort, affichée dans l'UI de choix.</summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>Élément du sort.</summary>
    public string Element { get; set; } = string.Empty;

    /// <summary>Rang du sort dans la liste des sorts du joueur.</summary>
    public byte Rank { get; set; }

    /// <summary>Lignes d'effet, déjà formulées pour l'affichage.</summary>
    public string[] EffectLines { get; set; } = System.Array.Empty<string>();

    /// <summary>Texte d'ambiance du sort.</summary>
    public string Flavor { get; set; } = string.Empty;
}
