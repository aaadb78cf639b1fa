/*
 * Finds a shortest route between two cells of a MapGrid with A*, moving in 8 directions or in only
 * the 4 orthogonal ones. The per-cell arrays are allocated once and reused by every call. A
 * generation stamp marks which entries belong to the current search, so nothing needs clearing
 * between calls. Open cells sit in a binary min-heap that may hold several entries for the same
 * cell; stale ones are skipped when popped. Once the goal is popped, Reconstruct walks the parent
 * links back to the start to build the route. Each call overwrites the previous search's state on
 * the instance.
 */
using System;
using System.Collections.Generic;

namespace MMO.Shared.World;

/// <summary>
/// Plus court chemin entre deux cases, A* sur 8 voisins. Noyau pur, sans UI ni réseau.
/// </summary>
/// <remarks>
/// Chaque nœud ouvert compare le total, puis la distance restante, puis son ordre d'insertion :
/// à grille égale, l'itinéraire trouvé est toujours le même, sans source d'aléa.
/// </remarks>
public sealed class PathFinder
{
    /// <summary>
    /// Costs 10 and 14 stand for 1 and roughly √2 scaled by ten, so all arithmetic stays in
    /// integers.
    /// </summary>
    private const int OrthogonalCost = 10;

    private const int DiagonalCost = 14;

    private readonly MapGrid _grid;

    /// <summary>
    /// Best known cost from the start. It is meaningful only while _openStamp for that cell equals
    /// _generation.
    /// </summary>
    private readonly int[] _g;

    private readonly int[] _parent;

    /// <summary>
    /// A cell is open or closed in the current search only when its stamp equals _generation, so
    /// bumping the generation resets every cell at once.
    /// </summary>
    private readonly int[] _openStamp;

    private readonly int[] _closedStamp;

    private HeapEntry[] _heap;

    private int _heapCount;

    private int _generation;

    /// <summary>
    /// Insertion counter used as the last tie-break in Less.
    /// </summary>
    private int _sequence;

    public PathFinder(MapGrid grid)
    {
        _grid = grid ?? throw new ArgumentNullException(nameof(grid));
        int cellCount = grid.CellCount;
        _g = new int[cellCount];
        _parent = new int[cellCount];
        _openStamp = new int[cellCount];
        _closedStamp = new int[cellCount];
        // This is only a starting size: a cell can be pushed more than once, and Push doubles the
        // array when it is full.
        _heap = new HeapEntry[Math.Max(16, cellCount)];
    }

    public MapGrid Grid => _grid;

    /// <summary>
    /// Nombre de nœuds développés par le dernier appel à <see cref="TryFindPath"/>.
    /// Borne de coût de cette recherche, indépendante de <c>maxSteps</c> qui ne borne que la longueur de
    /// l'itinéraire trouvé.
    /// </summary>
    public int LastExpandedCount { get; private set; }

    /// <summary>
    /// Trouve l'itinéraire sans inclure la case de départ. Échoue si l'itinéraire dépasse
    /// <paramref name="maxSteps"/> cases.
    /// </summary>
    public bool TryFindPath(
        GridPoint start,
        GridPoint goal,
        List<GridPoint> result,
        bool allowDiagonals = true,
        int maxSteps = MovementRules.MaxPathSteps)
    {
        if (result is null)
        {
            throw new ArgumentNullException(nameof(result));
        }

        result.Clear();
        LastExpandedCount = 0;
        // Only the goal must be walkable; the start just has to lie inside the grid.
        if (!_grid.InBounds(start) || !_grid.IsWalkable(goal))
        {
            return false;
        }

        // The result is true with an empty route, and LastExpandedCount stays 0.
        if (start == goal)
        {
            return true;
        }

        NextGeneration();

        int width = _grid.Width;
        int startIndex = (start.Y * width) + start.X;
        int goalIndex = (goal.Y * width) + goal.X;

        _g[startIndex] = 0;
        _parent[startIndex] = -1;
        _openStamp[startIndex] = _generation;
        int heuristic = allowDiagonals
            ? Heuristic(start.X, start.Y, goal.X, goal.Y)
            : Manhattan(start.X, start.Y, goal.X, goal.Y);
        Push(startIndex, heuristic, heuristic);

        // A step of 2 visits directions 0, 2, 4 and 6, which are the orthogonal ones, since odd
        // directions are diagonal.
        int step = allowDiagonals ? 1 : 2;
        while (_heapCount > 0)
        {
            int node = Pop().Node;
            // An older, costlier entry for a cell that is already closed is dropped here.
            if (_closedStamp[node] == _generation)
            {
                continue;
            }

            _closedStamp[node] = _generation;
            LastExpandedCount++;

            if (node == goalIndex)
            {
                // The route is read only when the goal is popped, not when it is pushed, so
                // cheaper routes found in between have already replaced its parent.
                return Reconstruct(goalIndex, startIndex, result, maxSteps);
            }

            int x = node % width;
            int y = node / width;
            for (int direction = 0; direction < Directions.Count; direction += step)
            {
                if (!_grid.CanStep(x, y, direction))
                {
                    continue;
                }

                int nextX = x + Directions.OffsetX(direction);
                int nextY = y + Directions.OffsetY(direction);
                int next = (nextY * width) + nextX;
                if (_closedStamp[next] == _generation)
                {
                    continue;
                }

                int cost = _g[node] + (Directions.IsDiagonal(direction) ? DiagonalCost : OrthogonalCost);
                // A cheaper route pushes a fresh entry instead of updating the old one. The old
                // entry stays in the heap and is later skipped at the closed check.
                if (_openStamp[next] != _generation || cost < _g[next])
                {
                    _openStamp[next] = _generation;
                    _g[next] = cost;
                    _parent[next] = node;
                    int h = allowDiagonals
                        ? Heuristic(nextX, nextY, goal.X, goal.Y)
                        : Manhattan(nextX, nextY, goal.X, goal.Y);
                    Push(next, cost + h, h);
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Restitue l'itinéraire de la case suivant le départ jusqu'au but, en remontant les parents.
    /// </summary>
    private bool Reconstruct(int goalIndex, int startIndex, List<GridPoint> result, int maxSteps)
    {
        // Itinéraire vide si le nombre d'étapes dépasse la borne.
        int width = _grid.Width;
        // Counting first means the list is filled only when the route fits. For example, a 97-step
        // route with maxSteps 96 gives false and an empty result, even though the goal is
        // reachable.
        int reversedStepCount = 0;
        for (int node = goalIndex; node != startIndex; node = _parent[node])
        {
            reversedStepCount++;
            if (reversedStepCount > maxSteps)
            {
                result.Clear();
                return false;
            }
        }

        // The list is pre-sized so the parent walk can write from the back toward the front.
        for (int i = 0; i < reversedStepCount; i++)
        {
            result.Add(default);
        }

        int index = reversedStepCount - 1;
        for (int node = goalIndex; node != startIndex; node = _parent[node])
        {
            result[index--] = new GridPoint(node % width, node / width);
        }

        return true;
    }

    /// <summary>
    /// Distance octile : diagonales tant que les deux axes restent à parcourir, puis ligne droite.
    /// </summary>
    private static int Heuristic(int x, int y, int goalX, int goalY)
    {
        int dx = Math.Abs(x - goalX);
        int dy = Math.Abs(y - goalY);
        int diagonalSteps = Math.Min(dx, dy);
        int orthogonalSteps = Math.Max(dx, dy);
        // Worked example: dx 3 and dy 5 give 3 diagonal and 2 straight steps, so 3×14 + 2×10 = 62.
        return (OrthogonalCost * (orthogonalSteps - diagonalSteps)) + (DiagonalCost * diagonalSteps);
    }

    /// <summary>
    /// Used when diagonals are off, matching 4-direction movement.
    /// </summary>
    private static int Manhattan(int x, int y, int goalX, int goalY) =>
        OrthogonalCost * (Math.Abs(x - goalX) + Math.Abs(y - goalY));

    private void NextGeneration()
    {
        _heapCount = 0;
        _sequence = 0;
        _generation++;
        // New arrays hold 0, and the first search uses generation 1, so 0 never matches. After the
        // clear, counting restarts from 1.
        if (_generation == int.MaxValue)
        {
            Array.Clear(_openStamp, 0, _openStamp.Length);
            Array.Clear(_closedStamp, 0, _closedStamp.Length);
            _generation = 1;
        }
    }

    /// <summary>
    /// Orders entries by total cost, then by the smaller remaining estimate, then by earlier push,
    /// so equal grids always yield the same route.
    /// </summary>
    private static bool Less(in HeapEntry a, in HeapEntry b)
    {
        if (a.F != b.F)
        {
            return a.F < b.F;
        }

        if (a.H != b.H)
        {
            return a.H < b.H;
        }

        return a.Sequence < b.Sequence;
    }

    /// <summary>
    /// Sift-up: each parent that the new entry beats moves down one level until the entry finds its
    /// place.
    /// </summary>
    private void Push(int node, int f, int h)
    {
        if (_heapCount == _heap.Length)
        {
            Array.Resize(ref _heap, _heap.Length * 2);
        }

        var entry = new HeapEntry { Node = node, F = f, H = h, Sequence = _sequence++ };
        int position = _heapCount++;
        while (position > 0)
        {
            int parent = (position - 1) / 2;
            if (!Less(entry, _heap[parent]))
            {
                break;
            }

            _heap[position] = _heap[parent];
            position = parent;
        }

        _heap[position] = entry;
    }

    /// <summary>
    /// Callers only pop while _heapCount &gt; 0. The last element is sifted down from the root,
    /// each time toward the smaller child.
    /// </summary>
    private HeapEntry Pop()
    {
        HeapEntry root = _heap[0];
        HeapEntry last = _heap[--_heapCount];
        int position = 0;
        while (true)
        {
            int child = (2 * position) + 1;
            if (child >= _heapCount)
            {
                break;
            }

            if (child + 1 < _heapCount && Less(_heap[child + 1], _heap[child]))
            {
                child++;
            }

            if (!Less(_heap[child], last))
            {
                break;
            }

            _heap[position] = _heap[child];
            position = child;
        }

        // When the heap held a single entry, nothing is left to write back.
        if (_heapCount > 0)
        {
            _heap[position] = last;
        }

        return root;
    }

    /// <summary>
    /// F is g plus the heuristic, and H is kept for tie-breaking.
    /// </summary>
    private struct HeapEntry
    {
        public int Node;

        public int F;

        public int H;

        public int Sequence;
    }
}
