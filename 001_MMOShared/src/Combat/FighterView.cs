using System;
using System.Collections.Generic;
using MMO.Shared.Protocol;
using MMO.Shared.World;

namespace MMO.Shared.Combat;

/// <summary>
/// État mutable d'un combattant de l'instantané courant : les données d'origine (son
/// <see cref="Info"/>) et les caractéristiques évolutives qu'un tour fait changer,
/// sans qu'il soit besoin de reconstruire la vue.
/// </summary>
public sealed class FighterView
{
    public FighterView(FightFighterInfo info)
    {
        // Changing stats are copied from Info, so later changes to Hp or points do not touch the
        // original info.
        Info = info ?? throw new ArgumentNullException(nameof(info));
        Cell = new GridPoint(info.CellX, info.CellY);
        Hp = info.Hp;
        ActionPoints = info.ActionPoints;
        MovementPoints = info.MovementPoints;
        // A fighter whose starting Hp is 0 or lower begins dead.
        Alive = info.Hp > 0;
    }

    public FightFighterInfo Info { get; }
    public int Id => Info.FighterId;
    public byte Team => Info.Team;
    public string Name => Info.Name;
    public GridPoint Cell { get; set; }
    public int Hp { get; set; }
    public int MaxHp => Info.MaxHp;
    public int ActionPoints { get; set; }
    public int MovementPoints { get; set; }
    /// <summary>
    /// Shield is not in the info and always starts at 0.
    /// </summary>
    public int Shield { get; set; }
    public bool Alive { get; set; }
    public bool Ready { get; set; }

    /// <summary>Effets de statut présents par type.</summary>
    public Dictionary<FightStatusKind, int> Statuses { get; } = new();
}
