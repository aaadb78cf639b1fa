using System;
using System.Collections.Generic;
using MMO.Shared.Protocol;
using MMO.Shared.World;

namespace MMO.Shared.Combat;

/// <summary>
/// Géométrie pure d'un combat : distances, lignes de vision, zones d'effet et déplacement.
/// Aucun état : les seules entrées sont la grille et les cases demandées, ce qui le rend
/// utilisable à l'identique par le serveur (autorité) et le client (anticipation).
/// </summary>
public static class FightGeometry
{
    /// <summary>Distance de Manhattan entre deux cases.</summary>
    public static int Distance(GridPoint a, GridPoint b)
    {
        // Example: (1,2) to (4,0) gives 3 + 2 = 5, the number of orthogonal steps with no
        // obstacles.
        return Math.Abs(a.X - b.X) + Math.Abs(a.Y - b.Y);
    }

    /// <summary>Alignées sur un des deux axes de la grille.</summary>
    public static bool InLine(GridPoint a, GridPoint b)
    {
        return a.X == b.X || a.Y == b.Y;
    }

    /// <summary>Case orthogonale immédiatement voisine.</summary>
    public static bool IsAdjacent(GridPoint a, GridPoint b)
    {
        return Distance(a, b) == 1;
    }

    /// <summary>
    /// Ligne de vision entre deux cases : toutes les cases traversées (ni la case de départ
    /// ni la case d'arrivée comprises) doivent autoriser la vision.
    /// </summary>
    public static bool HasLineOfSight(MapGrid grid, GridPoint from, GridPoint to)
    {
        if (grid == null)
        {
            throw new ArgumentNullException(nameof(grid));
        }
        // Bresenham, identique pour (from,to) et (to,from) : les extrémités sont normalisées
        // pour tracer toujours dans le même sens, ce qui garde la vision symétrique.
        var a = from;
        var b = to;
        // Order by X, then by Y, so both calls trace the same cells and sight always agrees in
        // both directions.
        if (a.X > b.X || (a.X == b.X && a.Y > b.Y))
        {
            (a, b) = (b, a);
        }
        int x = a.X;
        int y = a.Y;
        var dx = Math.Abs(b.X - a.X);
        // dy is kept negative, as Bresenham's integer error form needs; error then balances both
        // axes.
        var dy = -Math.Abs(b.Y - a.Y);
        var sx = a.X < b.X ? 1 : -1;
        var sy = a.Y < b.Y ? 1 : -1;
        var error = dx + dy;
        while (true)
        {
            // Both endpoints are skipped, so an obstacle standing on the caster or target cell
            // never blocks its own sight; adjacent or equal cells are always visible.
            if ((x != a.X || y != a.Y) && (x != b.X || y != b.Y) && grid.BlocksLineOfSight(x, y))
            {
                return false;
            }
            if (x == b.X && y == b.Y)
            {
                return true;
            }
            var doubled = 2 * error;
            // Both tests can pass in the same step, giving a diagonal move, so a diagonal line
            // checks only the diagonal cells, not the corners it passes between.
            if (doubled >= dy)
            {
                error += dy;
                x += sx;
            }
            if (doubled <= dx)
            {
                error += dx;
                y += sy;
            }
        }
    }

    /// <summary>
    /// Direction unitaire cardinale dominante d'un vecteur, sur les axes de la grille
    /// isométrique. (0,0) si les cases sont confondues.
    /// </summary>
    public static void AxisDirection(GridPoint from, GridPoint to, out int dx, out int dy)
    {
        var vx = to.X - from.X;
        var vy = to.Y - from.Y;
        if (vx == 0 && vy == 0)
        {
            dx = 0;
            dy = 0;
            return;
        }
        // On a tie the X axis wins; for example (2,2) gives (1,0).
        if (Math.Abs(vx) >= Math.Abs(vy))
        {
            dx = Math.Sign(vx);
            dy = 0;
            return;
        }
        dx = 0;
        dy = Math.Sign(vy);
    }

    /// <summary>
    /// Cases couvertes par une zone d'effet centrée sur <paramref name="center"/>. Pour une
    /// zone en ligne, <paramref name="origin"/> donne la direction dans laquelle elle s'étend.
    /// </summary>
    public static void AreaCells(MapGrid grid, FightAreaShape shape, int size, GridPoint center, GridPoint origin, List<GridPoint> result)
    {
        if (grid == null)
        {
            throw new ArgumentNullException(nameof(grid));
        }
        if (result == null)
        {
            throw new ArgumentNullException(nameof(result));
        }
        result.Clear();
        switch (shape)
        {
            case FightAreaShape.Cross:
                AddIfValid(grid, center.X, center.Y, result);
                // Size 0 gives only the centre; size 2 gives at most 9 cells, before removing
                // those outside the grid or on Void.
                for (var r = 1; r <= size; r++)
                {
                    for (var i = 0; i < 4; i++)
                    {
                        AddIfValid(grid, center.X + (StepX[i] * r), center.Y + (StepY[i] * r), result);
                    }
                }
                break;
            case FightAreaShape.Circle:
                for (var ry = center.Y - size; ry <= center.Y + size; ry++)
                {
                    // Diamond shape, not a Euclidean circle: it keeps the cells at Manhattan
                    // distance ≤ size, for example 13 cells for size 2.
                    var half = size - Math.Abs(ry - center.Y);
                    for (var rx = center.X - half; rx <= center.X + half; rx++)
                    {
                        AddIfValid(grid, rx, ry, result);
                    }
                }
                break;
            case FightAreaShape.Line:
                AxisDirection(origin, center, out var lx, out var ly);
                // If origin and center are the same cell, there is no direction, and the line
                // defaults to +X.
                if (lx == 0 && ly == 0)
                {
                    lx = 1;
                }
                // Size ≤ 0 still gives the centre cell; the line starts at the centre, so it
                // covers size cells, not size+1.
                for (var r = 0; r < Math.Max(1, size); r++)
                {
                    AddIfValid(grid, center.X + (lx * r), center.Y + (ly * r), result);
                }
                break;
            default:
                AddIfValid(grid, center.X, center.Y, result);
                break;
        }
    }

    /// <summary>
    /// Chemin le plus court entre deux cases, case de départ exclue. Renvoie faux si
    /// l'arrivée est inaccessible (case non praticable ou bloquée) ou si le chemin dépasse
    /// <paramref name="maxSteps"/> pas. <paramref name="isBlocked"/> peut valoir null
    /// si aucune case n'est occupée.
    /// </summary>
    public static bool TryFindPath(MapGrid grid, GridPoint from, GridPoint to, Func<GridPoint, bool> isBlocked, int maxSteps, List<GridPoint> result)
    {
        if (grid == null)
        {
            throw new ArgumentNullException(nameof(grid));
        }
        if (result == null)
        {
            throw new ArgumentNullException(nameof(result));
        }
        result.Clear();
        // An occupied destination fails at once even when it is walkable, so a path can never end
        // on another fighter.
        if (!grid.IsWalkable(from) || !grid.IsWalkable(to) || (isBlocked != null && isBlocked(to)))
        {
            return false;
        }
        if (from == to)
        {
            // Same cell: success with an empty path, whatever maxSteps is.
            return true;
        }
        var width = grid.Width;
        // Cases visitées : -2 = inconnue, -1 = départ, sinon case précédente.
        var cameFrom = new int[grid.CellCount];
        Array.Fill(cameFrom, -2);
        var distances = new int[grid.CellCount];
        var queue = new Queue<int>();
        var startIndex = (from.Y * width) + from.X;
        var endIndex = (to.Y * width) + to.X;
        cameFrom[startIndex] = -1;
        queue.Enqueue(startIndex);
        while (queue.Count > 0)
        {
            var index = queue.Dequeue();
            // BFS takes cells in increasing distance order, so the first time the end cell is
            // dequeued its path is already the shortest.
            if (index == endIndex)
            {
                break;
            }
            // Cells at maxSteps are not expanded, so any path found is at most maxSteps long; with
            // maxSteps ≤ 0 only the start is explored.
            if (distances[index] >= maxSteps)
            {
                continue;
            }
            var cx = index % width;
            var cy = index / width;
            for (var i = 0; i < 4; i++)
            {
                var nx = cx + StepX[i];
                var ny = cy + StepY[i];
                // The bounds check for the neighbour is assumed to come with IsWalkable, before
                // the index is computed.
                if (!grid.IsWalkable(nx, ny))
                {
                    continue;
                }
                var next = (ny * width) + nx;
                // The check on visited comes before isBlocked, so the callback is asked at most
                // once per cell.
                if (cameFrom[next] != -2)
                {
                    continue;
                }
                if (isBlocked != null && isBlocked(new GridPoint(nx, ny)))
                {
                    continue;
                }
                cameFrom[next] = index;
                distances[next] = distances[index] + 1;
                queue.Enqueue(next);
            }
        }
        if (cameFrom[endIndex] == -2)
        {
            return false;
        }
        var current = endIndex;
        // Following predecessors back from the end adds cells in reverse order; the start itself
        // is never added, then the list is flipped.
        while (current != startIndex)
        {
            result.Add(new GridPoint(current % width, current / width));
            current = cameFrom[current];
        }
        result.Reverse();
        return true;
    }

    /// <summary>
    /// Distances minimales en pas, bornées par <paramref name="maxSteps"/>, depuis
    /// <paramref name="from"/> vers chaque case de la grille ; -1 pour les cases inaccessibles.
    /// </summary>
    public static int[] ReachableDistances(MapGrid grid, GridPoint from, int maxSteps, Func<GridPoint, bool> isBlocked)
    {
        if (grid == null)
        {
            throw new ArgumentNullException(nameof(grid));
        }
        var width = grid.Width;
        var distances = new int[grid.CellCount];
        Array.Fill(distances, -1);
        if (!grid.IsWalkable(from))
        {
            // Unwalkable start: every cell stays -1, including the start.
            return distances;
        }
        var queue = new Queue<int>();
        var startIndex = (from.Y * width) + from.X;
        distances[startIndex] = 0;
        queue.Enqueue(startIndex);
        while (queue.Count > 0)
        {
            var index = queue.Dequeue();
            if (distances[index] >= maxSteps)
            {
                continue;
            }
            var cx = index % width;
            var cy = index / width;
            for (var i = 0; i < 4; i++)
            {
                var nx = cx + StepX[i];
                var ny = cy + StepY[i];
                if (!grid.IsWalkable(nx, ny))
                {
                    continue;
                }
                var next = (ny * width) + nx;
                // Unlike TryFindPath, the start cell is not run through isBlocked, so the
                // fighter's own cell can stay at 0 even when the callback reports it occupied.
                if (distances[next] != -1)
                {
                    continue;
                }
                if (isBlocked != null && isBlocked(new GridPoint(nx, ny)))
                {
                    continue;
                }
                distances[next] = distances[index] + 1;
                queue.Enqueue(next);
            }
        }
        return distances;
    }

    /// <summary>
    /// Order: up, right, down, left, with Y growing downwards; BFS and Cross both use these offsets
    /// and this order, which decides which of several equal-length paths is kept.
    /// </summary>
    private static readonly int[] StepX = { 0, 1, 0, -1 };
    private static readonly int[] StepY = { -1, 0, 1, 0 };

    private static void AddIfValid(MapGrid grid, int x, int y, List<GridPoint> result)
    {
        // InBounds is checked first so that GetCell is never called outside the grid; Void cells
        // are left out of areas.
        if (grid.InBounds(x, y) && grid.GetCell(x, y) != CellType.Void)
        {
            result.Add(new GridPoint(x, y));
        }
    }
}
