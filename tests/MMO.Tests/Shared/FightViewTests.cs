/*
 * Drives a client-side FightView by feeding it server fight events, singly or in batches, and
 * checks the fighters, turn order, spell affordability, statuses and ground marks it derives. It
 * then exercises the static FightGeometry helpers for sight lines, area shapes, bounded paths and
 * reachable distances on small MapGrid layouts. Every view test starts from NewFight, where
 * fighter 1 is the local player at (1,1) with 100 hp and fighter 2 stands at (3,1) with 50 hp.
 * Grid tests build maps from text rows, in which '.' is floor, '#' an obstacle and a space a Void
 * cell.
 */
using MMO.Shared.Combat;
using MMO.Shared.Protocol;
using MMO.Shared.World;
using Xunit;

namespace MMO.Tests;

public class FightViewTests
{
    /// <summary>
    /// Every fighter sits on row 1 with 100 max hp, 6 action points and 3 movement points, so tests
    /// vary only its id, column and current hp.
    /// </summary>
    private static FightFighterInfo Fighter(int id, int x, int hp) =>
        new FightFighterInfo { FighterId = id, Name = "f" + id, CellX = x, CellY = 1, Hp = hp, MaxHp = 100, ActionPoints = 6, MovementPoints = 3 };

    /// <summary>
    /// Spell 10 costs 4 action points and has a two-turn cooldown. Spell 11 costs 1 point but may
    /// be cast only once per turn, and the affordability test walks through these two limits.
    /// </summary>
    private static FightView NewFight() => new FightView(new FightStarted
    {
        FightId = 4,
        YourFighterId = 1,
        Fighters = new[] { Fighter(1, 1, 100), Fighter(2, 3, 50) },
        Spells = new[]
        {
            new FightSpellInfo { SpellId = 10, ApCost = 4, Cooldown = 2 },
            new FightSpellInfo { SpellId = 11, ApCost = 1, MaxPerTurn = 1 },
        },
    });

    /// <summary>
    /// The generic Value fields take their meaning from Kind: the shield test shows that Damage
    /// carries the shield loss in Value2 and the target's resulting hp in Value3.
    /// </summary>
    private static FightEvent Event(FightEventKind kind, int actor = 0, int target = 0, int value = 0, int value2 = 0, int value3 = 0) =>
        new FightEvent { Kind = kind, ActorId = actor, TargetId = target, Value = value, Value2 = value2, Value3 = value3 };

    /// <summary>
    /// Actor 1 makes it the local fighter's turn, with Value as its action points and Value2 as its
    /// movement points.
    /// </summary>
    private static FightEvent MyTurn(int actionPoints = 10) => Event(FightEventKind.TurnStarted, 1, value: actionPoints, value2: 3, value3: 1);

    [Fact]
    public void FightViewFollowsServerEventsThroughATurn()
    {
        var view = NewFight();
        var applied = 0;
        // Counting the notifications lets the test check that a batch raises EventApplied once for
        // each event it contains, six here.
        view.EventApplied += _ => applied++;

        view.Apply(new FightEvents
        {
            Events = new[]
            {
                new FightEvent { Kind = FightEventKind.FightBegan, List = new[] { 1, 2 } },
                new FightEvent { Kind = FightEventKind.TurnStarted, ActorId = 1, Value = 6, Value2 = 3, Value3 = 1, TimeMs = 5000 },
                new FightEvent { Kind = FightEventKind.Moved, ActorId = 1, Value2 = 2, Cells = new[] { new GridPoint(2, 1) } },
                new FightEvent { Kind = FightEventKind.SpellCast, ActorId = 1, SpellId = 10, Value = 2 },
                Event(FightEventKind.Damage, 1, 2, value: 30, value3: 20),
                Event(FightEventKind.Died, 1, 2),
            },
        });

        Assert.Equal(6, applied);
        Assert.Equal(FightPhase.Active, view.Phase);
        Assert.True(view.IsMyTurn);
        Assert.Equal(5000, view.TurnEndsAtMs);
        var me = view.Self!;
        Assert.Equal(new GridPoint(2, 1), me.Cell);
        // Moved's Value2 of 2 replaces the 3 movement points granted by TurnStarted, and
        // SpellCast's Value of 2 replaces the 6 action points.
        Assert.Equal(2, me.MovementPoints);
        Assert.Equal(2, me.ActionPoints);
        Assert.True(view.TryGet(2, out var enemy));
        // Damage left fighter 2 at 20 hp through Value3, and Died then forces its hp to 0 and
        // marks it dead.
        Assert.False(enemy!.Alive);
        Assert.Equal(0, enemy.Hp);
        // The dead fighter drops out of the turn order and no longer occupies its cell (3,1).
        Assert.Equal(new[] { 1 }, view.TurnOrder);
        Assert.Null(view.FighterAt(new GridPoint(3, 1)));

        // Ending the fight clears IsMyTurn even though fighter 1 still held the turn.
        view.End(new FightEnded());
        Assert.Equal(FightPhase.Ended, view.Phase);
        Assert.False(view.IsMyTurn);
    }

    [Fact]
    public void SpellAffordabilityTracksCooldownsAndCastsPerOwnTurn()
    {
        var view = NewFight();
        var heavy = view.FindSpell(10)!;
        var light = view.FindSpell(11)!;
        view.Apply(new FightEvent { Kind = FightEventKind.FightBegan, List = new[] { 1, 2 } });
        // Fighter 1 starts with 6 action points, enough for the 4-point spell, yet the spell is
        // refused because none of our turns has started.
        Assert.False(view.CanAffordSpell(heavy));

        view.Apply(MyTurn());
        Assert.True(view.CanAffordSpell(heavy));
        // Heavy is cast with 6 points left and light with 5 left, so heavy now waits on its
        // cooldown and light has used its one cast for this turn.
        view.Apply(new FightEvent { Kind = FightEventKind.SpellCast, ActorId = 1, SpellId = 10, Value = 6 });
        view.Apply(new FightEvent { Kind = FightEventKind.SpellCast, ActorId = 1, SpellId = 11, Value = 5 });
        Assert.False(view.CanAffordSpell(heavy));
        Assert.False(view.CanAffordSpell(light));

        // The enemy's turn lowers nothing; each of our turns lowers the cooldown by one.
        view.Apply(Event(FightEventKind.TurnStarted, 2, value: 6));
        // The cooldown of 2 drops to 1 here, so heavy stays blocked, while light's per-turn cast
        // count starts again.
        view.Apply(MyTurn());
        Assert.False(view.CanAffordSpell(heavy));
        Assert.True(view.CanAffordSpell(light));
        // A second turn of our own brings the cooldown to 0.
        view.Apply(MyTurn());
        Assert.True(view.CanAffordSpell(heavy));
        // With only 3 action points the 4-point spell is refused even though it is off cooldown.
        view.Apply(MyTurn(3));
        Assert.False(view.CanAffordSpell(heavy));
    }

    [Fact]
    public void ShieldStatusesAndMarksFollowTheirEvents()
    {
        var view = NewFight();
        view.Apply(Event(FightEventKind.StatusAdded, 2, 1, (int)FightStatusKind.Shield, 15));
        view.Apply(Event(FightEventKind.StatusAdded, 2, 1, (int)FightStatusKind.Taunt, 2));
        // The 30-damage hit takes 10 from the 15-point shield, leaving 5, and Value3 sets hp to 80
        // directly.
        view.Apply(Event(FightEventKind.Damage, 2, 1, 30, 10, 80));
        var me = view.Self!;
        Assert.Equal(5, me.Shield);
        Assert.Equal(80, me.Hp);
        Assert.Equal(2, me.Statuses[FightStatusKind.Taunt]);
        // Removing the shield zeroes it whatever the event's value. Removing Taunt deletes its
        // entry rather than storing 0.
        view.Apply(Event(FightEventKind.StatusRemoved, 2, 1, (int)FightStatusKind.Shield, 20));
        view.Apply(Event(FightEventKind.StatusRemoved, 2, 1, (int)FightStatusKind.Taunt));
        Assert.Equal(0, me.Shield);
        Assert.Empty(me.Statuses);

        // Two marks queued on the same cell are kept as two entries, and a trigger there removes
        // only one of them.
        view.Apply(new FightEvent { Kind = FightEventKind.DelayedQueued, CellX = 4, CellY = 4 });
        view.Apply(new FightEvent { Kind = FightEventKind.DelayedQueued, CellX = 4, CellY = 4 });
        view.Apply(new FightEvent { Kind = FightEventKind.DelayedTriggered, CellX = 4, CellY = 4 });
        Assert.Single(view.Marks);
    }

    [Fact]
    public void TurnEndAndSummonsKeepTheTurnOrderConsistent()
    {
        var view = NewFight();
        view.Apply(new FightEvent { Kind = FightEventKind.FightBegan, List = new[] { 1, 2 } });
        // A summon is placed right after its summoner, so fighter 3 follows fighter 1. Summoner 9
        // is not in the order, so fighter 4 goes to the end.
        view.Apply(new FightEvent { Kind = FightEventKind.Summoned, ActorId = 1, Fighter = Fighter(3, 0, 10) });
        Assert.Equal(new[] { 1, 3, 2 }, view.TurnOrder);
        view.Apply(new FightEvent { Kind = FightEventKind.Summoned, ActorId = 9, Fighter = Fighter(4, 4, 10) });
        Assert.Equal(new[] { 1, 3, 2, 4 }, view.TurnOrder);
        Assert.Equal(4, view.Fighters.Count);

        view.Apply(MyTurn());
        // TurnEnded for fighter 2, who is not active, leaves fighter 1 active; ending fighter 1's
        // own turn resets the active id to 0.
        view.Apply(Event(FightEventKind.TurnEnded, 2));
        Assert.Equal(1, view.ActiveFighterId);
        view.Apply(Event(FightEventKind.TurnEnded, 1));
        Assert.Equal(0, view.ActiveFighterId);
    }

    [Fact]
    public void SightIsSymmetricAndAreasCoverTheirCellsInsideTheGrid()
    {
        var grid = MapGrid.FromRows(new[] { ".....", "..#..", ".....", ".....", "   .." });
        // The '#' at (2,1) lies between the two ends, and the check gives the same answer in both
        // directions.
        Assert.False(FightGeometry.HasLineOfSight(grid, new GridPoint(0, 1), new GridPoint(4, 1)));
        Assert.False(FightGeometry.HasLineOfSight(grid, new GridPoint(4, 1), new GridPoint(0, 1)));
        // The obstacle stands on an endpoint, which never blocks.
        Assert.True(FightGeometry.HasLineOfSight(grid, new GridPoint(2, 1), new GridPoint(4, 1)));

        // The output list is reused, and each AreaCells call replaces its contents: the count
        // falls from 12 back to 5 rather than adding up.
        var cells = new List<GridPoint>();
        var centre = new GridPoint(2, 2);
        FightGeometry.AreaCells(grid, FightAreaShape.Cross, 1, centre, centre, cells);
        // A cross of size 1 is the centre plus its four neighbours.
        Assert.Equal(5, cells.Count);
        // The obstacle at (2,1) still counts as an area cell; only the Void cell is dropped.
        FightGeometry.AreaCells(grid, FightAreaShape.Circle, 2, centre, centre, cells);
        // 13 cells in the diamond, less (2,4) on Void.
        Assert.Equal(12, cells.Count);
        // The line starts at the centre and runs away from (2,0) along +y, giving (2,2) and (2,3).
        // The next cell, (2,4), is Void and is left out.
        FightGeometry.AreaCells(grid, FightAreaShape.Line, 3, centre, new GridPoint(2, 0), cells);
        Assert.Equal(new[] { new GridPoint(2, 2), new GridPoint(2, 3) }, cells);
        // At the corner (0,0) the arms toward negative coordinates fall off the grid, which leaves
        // (0,0), (1,0), (2,0), (0,1) and (0,2).
        FightGeometry.AreaCells(grid, FightAreaShape.Cross, 2, new GridPoint(0, 0), new GridPoint(0, 0), cells);
        Assert.Equal(5, cells.Count);
    }

    [Fact]
    public void FightPathsAvoidOccupiedCellsAndStopAtTheStepLimit()
    {
        var grid = MapGrid.FromRows(new[] { "....", "....", "#..." });
        var occupied = new GridPoint(1, 0);
        // Only (1,0) is blocked, and it lies between the start and the goal on row 0.
        bool Blocked(GridPoint cell) => cell == occupied;
        var path = new List<GridPoint>();

        // The path drops to row 1 and comes back up, four steps that leave out the start. A limit
        // of 3 steps fails, and so does a goal that is itself blocked.
        Assert.True(FightGeometry.TryFindPath(grid, new GridPoint(0, 0), new GridPoint(2, 0), Blocked, 4, path));
        Assert.Equal(new[] { new GridPoint(0, 1), new GridPoint(1, 1), new GridPoint(2, 1), new GridPoint(2, 0) }, path);
        Assert.False(FightGeometry.TryFindPath(grid, new GridPoint(0, 0), new GridPoint(2, 0), Blocked, 3, path));
        Assert.False(FightGeometry.TryFindPath(grid, new GridPoint(0, 0), occupied, Blocked, 4, path));

        // Distances are indexed y * 4 + x. The start keeps 0 even though Blocked reports it, and
        // (3,0) is 2 steps away. Index 8 is the '#' at (0,2), so it is -1. Index 11 is (3,2), four
        // steps away, which is beyond the limit of 2, so it is also -1.
        var distances = FightGeometry.ReachableDistances(grid, occupied, 2, Blocked);
        Assert.Equal(0, distances[1]);
        Assert.Equal(2, distances[3]);
        Assert.Equal(-1, distances[8]);
        Assert.Equal(-1, distances[3 + 2 * 4]);
    }
}
