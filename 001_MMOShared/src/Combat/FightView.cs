/*
 * Keeps a client-side mirror of one fight, built from the FightStarted snapshot given to the
 * constructor and then advanced by applying server FightEvent records one at a time. Fighters live
 * in an ordered list and an id-keyed dictionary, and AddFighter keeps the two in step. Apply
 * updates the turn order, the delayed-effect marks, the glyphs, and the local fighter's spell
 * cooldowns and per-turn cast counts. Events must be applied in the order received, because later
 * ones overwrite fields and TurnStarted counts cooldowns down. Queries such as FighterAt, IsMyTurn
 * and CanAffordSpell read that state, and End closes the view with the final result.
 */
using System;
using System.Collections.Generic;
using MMO.Shared.Protocol;
using MMO.Shared.World;

namespace MMO.Shared.Combat {
    /// <summary>
    /// Vue client d'un combat, reconstruite uniquement à partir des messages serveur.
    /// Aucune logique d'autorité : elle sert à afficher ce que le serveur a décidé.
    /// </summary>
    public sealed class FightView {
        /// <summary>
        /// Fighters in insertion order. FighterAt scans this list, so the first alive fighter on a
        /// cell wins. Dead fighters stay in it.
        /// </summary>
        private readonly List<FighterView> _fighters = new List<FighterView>();
        /// <summary>
        /// Id index over the same FighterView instances. AddFighter ignores an id that is already
        /// present, so this dictionary and _fighters never disagree.
        /// </summary>
        private readonly Dictionary<int, FighterView> _byId = new Dictionary<int, FighterView>();
        /// <summary>
        /// Fighter ids in play order: filled on FightBegan, extended on Summoned and shrunk on
        /// Died.
        /// </summary>
        private readonly List<int> _turnOrder = new List<int>();
        /// <summary>
        /// Cells of queued delayed effects. Because this is a list, one cell can appear several
        /// times, and each DelayedTriggered removes a single occurrence.
        /// </summary>
        private readonly List<GridPoint> _marks = new List<GridPoint>();
        private readonly List<GlyphView> _glyphs = new List<GlyphView>();
        /// <summary>
        /// Remaining cooldown per spell id, tracked for the local fighter only. It is set by that
        /// fighter's casts and counted down at the start of its turns, never below zero.
        /// </summary>
        private readonly Dictionary<int, int> _cooldowns = new Dictionary<int, int>();
        /// <summary>
        /// Casts per spell id during the local fighter's current turn, cleared when that fighter's
        /// next turn starts.
        /// </summary>
        private readonly Dictionary<int, int> _castsThisTurn = new Dictionary<int, int>();

        /// <summary>Déclenché après chaque événement appliqué, dans l'ordre serveur.</summary>
        public event Action<FightEvent>? EventApplied;

        /// <summary>
        /// Copies the start snapshot and registers every listed fighter. Phase is taken from the
        /// message rather than assumed to be Placement, and a repeated fighter id keeps only its
        /// first entry.
        /// </summary>
        public FightView(FightStarted started) {
            if (started == null) throw new ArgumentNullException(nameof(started));
            FightId = started.FightId;
            MapId = started.MapId;
            GroupId = started.GroupId;
            Phase = started.Phase;
            PlacementEndsAtMs = started.PlacementEndsAtMs;
            TurnSeconds = started.TurnSeconds;
            TurnWarningSeconds = started.TurnWarningSeconds;
            YourFighterId = started.YourFighterId;
            PlacementCells = started.PlacementCells;
            Spells = started.Spells;
            foreach (var info in started.Fighters) AddFighter(info);
        }

        public int FightId { get; }
        public string MapId { get; }
        public string GroupId { get; }
        public FightPhase Phase { get; private set; }
        public long PlacementEndsAtMs { get; }
        public int TurnSeconds { get; }
        public int TurnWarningSeconds { get; }
        public int YourFighterId { get; }
        public IReadOnlyList<GridPoint> PlacementCells { get; }
        public IReadOnlyList<FightSpellInfo> Spells { get; }
        public IReadOnlyList<FighterView> Fighters => _fighters;
        public IReadOnlyList<int> TurnOrder => _turnOrder;
        public IReadOnlyList<GridPoint> Marks => _marks;
        public IReadOnlyList<GlyphView> Glyphs => _glyphs;
        public int ActiveFighterId { get; private set; }
        public int TurnNumber { get; private set; }
        public long TurnEndsAtMs { get; private set; }
        public bool Ended { get; private set; }
        public FightEnded? Result { get; private set; }

        /// <summary>
        /// Null when YourFighterId is not among the registered fighters.
        /// </summary>
        public FighterView? Self => TryGet(YourFighterId, out var self) ? self : null;
        public FighterView? Active => TryGet(ActiveFighterId, out var active) ? active : null;

        /// <summary>
        /// ActiveFighterId 0 is the "nobody active" value set by TurnEnded and End, so the last
        /// check stops a YourFighterId of 0 from matching it.
        /// </summary>
        public bool IsMyTurn => Phase == FightPhase.Active && ActiveFighterId == YourFighterId && ActiveFighterId != 0;

        public bool TryGet(int fighterId, out FighterView? fighter) {
            if (_byId.TryGetValue(fighterId, out var found)) {
                fighter = found;
                return true;
            }
            fighter = null;
            return false;
        }

        /// <summary>
        /// Dead fighters are skipped, so a corpse's cell counts as free for IsOccupied.
        /// </summary>
        public FighterView? FighterAt(GridPoint cell) {
            for (var i = 0; i < _fighters.Count; i++) {
                var fighter = _fighters[i];
                if (fighter.Alive && fighter.Cell == cell) return fighter;
            }
            return null;
        }

        public bool IsOccupied(GridPoint cell) => FighterAt(cell) != null;

        /// <summary>
        /// Linear search that returns the first spell with a matching id, or null when the fight's
        /// spell list lacks it.
        /// </summary>
        public FightSpellInfo? FindSpell(int spellId) {
            for (var i = 0; i < Spells.Count; i++) {
                if (Spells[i].SpellId == spellId) return Spells[i];
            }
            return null;
        }

        /// <summary>
        /// Pré-validation purement cosmétique des ressources du sort : le serveur reste l'autorité.
        /// </summary>
        public bool CanAffordSpell(FightSpellInfo spell) {
            if (spell == null) throw new ArgumentNullException(nameof(spell));
            var me = Self;
            // Outside the local fighter's turn, or with no local fighter registered, the answer is
            // false whatever the resources.
            if (!IsMyTurn || me == null) return false;
            if (me.ActionPoints < spell.ApCost) return false;
            if (_cooldowns.TryGetValue(spell.SpellId, out var cooldown) && cooldown > 0) return false;
            // A MaxPerTurn of zero or less means no limit. Example: with MaxPerTurn 2 and two
            // casts recorded this turn, 2 < 2 is false, so the spell is refused; after one cast it
            // is allowed.
            return spell.MaxPerTurn <= 0 || !_castsThisTurn.TryGetValue(spell.SpellId, out var casts) || casts < spell.MaxPerTurn;
        }

        public void Apply(FightEvents batch) {
            if (batch == null) throw new ArgumentNullException(nameof(batch));
            // Events are applied in array order. An exception stops the loop and leaves the
            // earlier events already applied.
            for (var i = 0; i < batch.Events.Length; i++) Apply(batch.Events[i]);
        }

        public void Apply(FightEvent e) {
            if (e == null) throw new ArgumentNullException(nameof(e));
            FighterView? actor = null;
            FighterView? target = null;
            // An id of 0 means no actor or target. An unknown id also leaves the variable null, so
            // fighter-specific updates below are skipped without error.
            if (e.ActorId != 0) TryGet(e.ActorId, out actor);
            if (e.TargetId != 0) TryGet(e.TargetId, out target);
            switch (e.Kind) {
                case FightEventKind.PlacementChanged:
                    if (actor != null) actor.Cell = new GridPoint(e.CellX, e.CellY);
                    break;
                case FightEventKind.FighterReady:
                    if (actor != null) actor.Ready = true;
                    break;
                case FightEventKind.FightBegan:
                    Phase = FightPhase.Active;
                    _turnOrder.Clear();
                    // Replaces any earlier order with the event's list, which must be non-null
                    // here.
                    _turnOrder.AddRange(e.List!);
                    break;
                case FightEventKind.TurnStarted:
                    ActiveFighterId = e.ActorId;
                    // For this kind, Value carries the action points, Value2 the movement points,
                    // Value3 the turn number and TimeMs the turn deadline.
                    TurnNumber = e.Value3;
                    TurnEndsAtMs = e.TimeMs;
                    if (actor != null) {
                        actor.ActionPoints = e.Value;
                        actor.MovementPoints = e.Value2;
                    }
                    // Cooldowns only count down at the start of the local fighter's own turns.
                    // Example: a cast sets cooldown 2; the next own turn makes it 1, so the spell
                    // is still blocked, and the turn after makes it 0, so CanAffordSpell allows it
                    // again.
                    if (e.ActorId == YourFighterId) {
                        _castsThisTurn.Clear();
                        // Iterates over a copy of the keys because assigning through the indexer
                        // while enumerating Keys would invalidate the enumerator.
                        foreach (var key in new List<int>(_cooldowns.Keys)) {
                            _cooldowns[key] = Math.Max(0, _cooldowns[key] - 1);
                        }
                    }
                    break;
                case FightEventKind.TurnEnded:
                    // Clears only when the ending fighter is the active one, so a TurnEnded for an
                    // earlier fighter cannot wipe a newer TurnStarted.
                    if (ActiveFighterId == e.ActorId) ActiveFighterId = 0;
                    break;
                case FightEventKind.Moved:
                    // The last cell of the path is the destination. An empty path changes nothing,
                    // not even the movement points.
                    if (actor != null && e.Cells!.Length > 0) {
                        actor.Cell = e.Cells[e.Cells.Length - 1];
                        actor.MovementPoints = e.Value2;
                    }
                    break;
                case FightEventKind.SpellCast:
                    // Value is the caster's remaining action points after the cast.
                    if (actor != null) actor.ActionPoints = e.Value;
                    if (e.ActorId == YourFighterId) {
                        var spell = FindSpell(e.SpellId);
                        if (spell != null) {
                            // Each local cast resets the cooldown to the spell's full value and
                            // adds one to this turn's count.
                            _cooldowns[spell.SpellId] = spell.Cooldown;
                            _castsThisTurn[spell.SpellId] = (_castsThisTurn.TryGetValue(spell.SpellId, out var casts) ? casts : 0) + 1;
                        }
                    }
                    break;
                case FightEventKind.Damage:
                    // Value = montant demandé, Value2 = montant absorbé, Value3 = vie finale
                    if (target != null) {
                        target.Hp = e.Value3;
                        // Hp is taken as final from Value3 instead of being computed. The shield
                        // loses the absorbed amount, floored at zero.
                        target.Shield = Math.Max(0, target.Shield - e.Value2);
                    }
                    break;
                case FightEventKind.Healed:
                    if (target != null) target.Hp = e.Value3;
                    break;
                case FightEventKind.StatusAdded:
                    if (target != null) {
                        // The low byte of Value selects the status. A Shield status adds Value2 to
                        // the shield total, while any other kind stores Value2 under its key and
                        // overwrites a previous entry.
                        var kind = (FightStatusKind)(byte)e.Value;
                        if (kind == FightStatusKind.Shield) target.Shield += e.Value2;
                        else target.Statuses[kind] = e.Value2;
                    }
                    break;
                case FightEventKind.StatusRemoved:
                    if (target != null) {
                        var kind = (FightStatusKind)(byte)e.Value;
                        // For Shield, removal subtracts Value2 with a floor at zero; any other
                        // status is removed outright whatever Value2 holds.
                        if (kind == FightStatusKind.Shield) target.Shield = Math.Max(0, target.Shield - e.Value2);
                        else target.Statuses.Remove(kind);
                    }
                    break;
                case FightEventKind.Displaced:
                    if (target != null) target.Cell = new GridPoint(e.CellX, e.CellY);
                    break;
                case FightEventKind.MovementChanged:
                    if (target != null) target.MovementPoints = e.Value;
                    break;
                case FightEventKind.Summoned:
                    if (e.Fighter != null) {
                        AddFighter(e.Fighter);
                        // The summon is inserted right after its summoner (ActorId), or appended
                        // when the summoner is not in the order. Example: with order [4,7,9] and
                        // summoner 7, the index is 1, so the summon goes in at 2, giving
                        // [4,7,S,9].
                        var index = _turnOrder.IndexOf(e.ActorId);
                        _turnOrder.Insert(index < 0 ? _turnOrder.Count : index + 1, e.Fighter.FighterId);
                    }
                    break;
                case FightEventKind.Teleported:
                    if (target != null) target.Cell = new GridPoint(e.CellX, e.CellY);
                    break;
                case FightEventKind.GlyphPlaced:
                    // Any glyph with the same id (Value) is removed first, so a repeated placement
                    // replaces the glyph instead of duplicating it. The low byte of Value3 gives
                    // the style, and null Cells become an empty array.
                    _glyphs.RemoveAll(g => g.Id == e.Value);
                    _glyphs.Add(new GlyphView(e.Value, e.ActorId, e.SpellId, (FightGlyphStyle)(byte)e.Value3,
                        e.Value2, e.Cells ?? Array.Empty<GridPoint>()));
                    break;
                case FightEventKind.GlyphRemoved:
                    _glyphs.RemoveAll(g => g.Id == e.Value);
                    break;
                case FightEventKind.DelayedQueued:
                    _marks.Add(new GridPoint(e.CellX, e.CellY));
                    break;
                case FightEventKind.DelayedTriggered:
                    // Removes only the first matching cell.
                    _marks.Remove(new GridPoint(e.CellX, e.CellY));
                    break;
                case FightEventKind.Died:
                    if (target != null) {
                        target.Alive = false;
                        target.Hp = 0;
                        target.Shield = 0;
                        target.Statuses.Clear();
                        // The dead fighter stays in Fighters and in the id index, but leaves the
                        // turn order, and Alive false hides it from FighterAt.
                        _turnOrder.Remove(target.Id);
                    }
                    break;
            }
            // Raised for every event, including kinds the switch does not handle, which leave the
            // state unchanged.
            EventApplied?.Invoke(e);
        }

        /// <summary>
        /// Setting Phase to Ended and clearing ActiveFighterId makes IsMyTurn false from here on.
        /// </summary>
        public void End(FightEnded ended) {
            Ended = true;
            Phase = FightPhase.Ended;
            Result = ended;
            ActiveFighterId = 0;
        }

        private void AddFighter(FightFighterInfo info) {
            // A repeated id is ignored, so the first registration of a fighter wins.
            if (_byId.ContainsKey(info.FighterId)) return;
            var view = new FighterView(info);
            _fighters.Add(view);
            _byId.Add(info.FighterId, view);
        }
    }
}
