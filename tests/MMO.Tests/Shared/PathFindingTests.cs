/*
 * Builds MapGrid layouts from text rows and checks PathFinder routes and MovementRules timing on
 * them; in these rows '.' is floor, '#' a wall, 'o' lava and a space Void. A found path lists the
 * cells after the start up to the goal. ComputeArrivalOffsets turns that path into cumulative
 * arrival times in milliseconds, one per step, and Sample interpolates them into a position and
 * facing at any moment. A failed search leaves the output list empty, while maxSteps and
 * allowDiagonals bound or shape the search.
 */
using MMO.Shared.World;
using Xunit;

namespace MMO.Tests;

public class PathFindingTests
{
    /// <summary>
    /// A square grid of floor cells, size cells on each side.
    /// </summary>
    private static MapGrid Open(int size) =>
        MapGrid.FromRows(Enumerable.Repeat(new string('.', size), size).ToArray());

    [Fact]
    public void PathGoesAroundAWallAndIsTimedAlongTheWay()
    {
        var grid = MapGrid.FromRows(new[] { ".....", ".###.", "o   #" });
        Assert.Equal(CellType.Lava, grid.GetCell(0, 2));
        Assert.Equal(CellType.Void, grid.GetCell(1, 2));
        // Seven cells are walkable: the five of row 0 and the two ends of row 1. Lava, Void and
        // '#' cells do not count.
        Assert.Equal(7, grid.WalkableCount);

        var path = new List<GridPoint>();
        var start = new GridPoint(0, 1);
        // The wall fills row 1 between its two ends, and row 2 is blocked too, so the only route
        // climbs to row 0 and comes back down at x = 4.
        Assert.True(new PathFinder(grid).TryFindPath(start, new GridPoint(4, 1), path));
        Assert.Equal(
            new[] { new GridPoint(0, 0), new GridPoint(1, 0), new GridPoint(2, 0), new GridPoint(3, 0), new GridPoint(4, 0), new GridPoint(4, 1) },
            path);

        // Six steps are run, 167 ms each.
        var offsets = MovementRules.ComputeArrivalOffsets(start, path);
        Assert.Equal(1002, MovementRules.TotalDurationMs(offsets));
        // Arrival offsets are 167, 334, 501 and so on, and only the first two are at or before 400
        // ms.
        Assert.Equal(2, MovementRules.CountReached(offsets, 400));
        // At 250.5 ms the body is halfway through the second step, from (0,0) to (1,0), because
        // (250.5 - 167) / 167 = 0.5. That move is along +x, which is facing 0.
        MovementRules.Sample(start, path, offsets, 250.5, out double x, out double y, out int facing);
        Assert.Equal(0.5, x, 6);
        Assert.Equal(0.0, y, 6);
        Assert.Equal(0, facing);
    }

    [Fact]
    public void PathFailsForBlockedUnreachableOrTooLongGoals()
    {
        var grid = MapGrid.FromRows(new[] { "..#..", "..#.o", "..#.." });
        var finder = new PathFinder(grid);
        // The list starts with a stale cell, which lets the test show that a failed search clears
        // it.
        var path = new List<GridPoint> { new GridPoint(9, 9) };

        // Three goals are refused: the wall at (2,1), the lava at (4,1), and (4,0), which column 2
        // walls off from the start.
        Assert.False(finder.TryFindPath(new GridPoint(0, 0), new GridPoint(2, 1), path));
        Assert.False(finder.TryFindPath(new GridPoint(3, 0), new GridPoint(4, 1), path));
        Assert.False(finder.TryFindPath(new GridPoint(0, 0), new GridPoint(4, 0), path));
        Assert.Empty(path);

        // Going from (0,0) to (1,2) takes one diagonal step and one straight step, so maxSteps 2
        // succeeds and 1 fails.
        Assert.True(finder.TryFindPath(new GridPoint(0, 0), new GridPoint(1, 2), path, maxSteps: 2));
        Assert.False(finder.TryFindPath(new GridPoint(0, 0), new GridPoint(1, 2), path, maxSteps: 1));
        Assert.Empty(path);

        // When the start equals the goal, the search succeeds with an empty path.
        Assert.True(finder.TryFindPath(new GridPoint(1, 1), new GridPoint(1, 1), path));
        Assert.Empty(path);
    }

    [Fact]
    public void DiagonalsAreOptionalAndNeverCutACorner()
    {
        var finder = new PathFinder(Open(3));
        var path = new List<GridPoint>();
        Assert.True(finder.TryFindPath(new GridPoint(0, 0), new GridPoint(2, 2), path));
        // Diagonals are allowed by default, so two diagonal steps reach (2,2). With them off, the
        // path needs four straight steps.
        Assert.Equal(new[] { new GridPoint(1, 1), new GridPoint(2, 2) }, path);
        Assert.True(finder.TryFindPath(new GridPoint(0, 0), new GridPoint(2, 2), path, allowDiagonals: false));
        Assert.Equal(4, path.Count);

        var corner = MapGrid.FromRows(new[] { ".#", ".." });
        Assert.False(corner.CanStep(0, 0, 1)); // (1,1) needs both (1,0) and (0,1)
        Assert.True(corner.CanStep(0, 1, 0));
    }

    [Fact]
    public void RowsWithUnknownCharactersOrRaggedWidthsAreRefused()
    {
        Assert.Throws<FormatException>(() => MapGrid.FromRows(new[] { "..", ".x" }));
        Assert.Throws<FormatException>(() => MapGrid.FromRows(new[] { "...", ".." }));

        var grid = MapGrid.FromRows(new[] { "..#.", "..#." });
        // From (0,0), only the four cells left of the wall are reached, and index 3, which is
        // (3,0), is cut off.
        var reachable = grid.ComputeReachable(new GridPoint(0, 0));
        Assert.Equal(4, reachable.Count(r => r));
        Assert.False(reachable[3]);
    }

    [Fact]
    public void StepTimingWalksShortPathsAndRunsLongOnes()
    {
        var start = new GridPoint(0, 0);
        var walk = new[] { new GridPoint(1, 1), new GridPoint(2, 1) };
        // A diagonal step takes 354 ms and a straight step 250 ms, giving 354 and then 604. The
        // mount factor scales these down to 118 and 201.
        Assert.Equal(new[] { 354, 604 }, MovementRules.ComputeArrivalOffsets(start, walk));
        Assert.Equal(new[] { 118, 201 }, MovementRules.ComputeArrivalOffsets(start, walk, MovementRules.MountSpeedFactor));
        // A path runs only when it is longer than RunThresholdSteps; at exactly the threshold it
        // still walks.
        Assert.False(MovementRules.IsRunning(MovementRules.RunThresholdSteps));
        Assert.True(MovementRules.IsRunning(MovementRules.RunThresholdSteps + 1));

        var offsets = MovementRules.ComputeArrivalOffsets(start, walk);
        // Before the start, Sample reports the first step's heading. Past the end, it pins the
        // body to the last cell and keeps the last step's heading, 0 for the +x move.
        MovementRules.Sample(start, walk, offsets, -5, out _, out _, out int before);
        Assert.Equal(Directions.FromDelta(1, 1), before);
        MovementRules.Sample(start, walk, offsets, 5000, out double x, out double y, out int after);
        Assert.Equal((2.0, 1.0), (x, y));
        Assert.Equal(0, after);
    }
}
