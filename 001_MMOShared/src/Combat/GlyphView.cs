using System.Collections.Generic;
using MMO.Shared.Protocol;
using MMO.Shared.World;

namespace MMO.Shared.Combat;

/// <summary>
/// Zone de terrain persistante, snapshot de l'état courant : ses cases, et combien de
/// tours il lui reste.
/// </summary>
public sealed class GlyphView
{
    public GlyphView(int id, int casterId, int spellId, FightGlyphStyle style, int turnsLeft, IReadOnlyList<GridPoint> cells)
    {
        Id = id;
        CasterId = casterId;
        SpellId = spellId;
        Style = style;
        TurnsLeft = turnsLeft;
        // The cell list is kept as given, not copied, so the caller must not change it afterwards.
        Cells = cells;
    }

    public int Id { get; }
    public int CasterId { get; }
    public int SpellId { get; }
    public FightGlyphStyle Style { get; }
    public int TurnsLeft { get; }
    public IReadOnlyList<GridPoint> Cells { get; }
}
