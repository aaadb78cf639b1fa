using System;
using System.Collections.Generic;

namespace MMO.Shared.World;

/// <summary>
/// Durée d'un déplacement et position d'un personnage le long d'un trajet.
/// </summary>
/// <remarks>
/// Les diagonales valent environ <c>Orth × √2</c>, dans le même rapport que
/// <see cref="PathFinder"/>.
/// </remarks>
public static class MovementRules
{
    public const int WalkStepMs = 250;

    /// <summary>
    /// 354 ≈ 250 × √2 and 236 ≈ 167 × √2, the same ratio as the 10/14 costs in PathFinder.
    /// </summary>
    public const int WalkDiagonalStepMs = 354;

    public const int RunStepMs = 167;

    public const int RunDiagonalStepMs = 236;

    /// <summary>La marche ne dépasse jamais 4 cases ; au-delà, le trajet se fait en course.</summary>
    public const int RunThresholdSteps = 4;

    /// <summary>Une monture triple la vitesse : durée du pas divisée par ce facteur.</summary>
    public const int MountSpeedFactor = 3;

    /// <summary>Longueur maximale d'un trajet, en cases.</summary>
    public const int MaxPathSteps = 96;

    /// <summary>Intervalle minimal entre deux demandes de déplacement, en millisecondes.</summary>
    public const int MinRequestIntervalMs = 200;

    /// <summary>
    /// Durée d'un pas en millisecondes.
    /// </summary>
    public static int StepDurationMs(bool diagonal, bool running) =>
        running ? (diagonal ? RunDiagonalStepMs : RunStepMs) : (diagonal ? WalkDiagonalStepMs : WalkStepMs);

    /// <inheritdoc cref="StepDurationMs(bool,bool)"/>
    /// <param name="speedFactor">
    /// Diviseur de la durée d'un pas, par exemple <see cref="MountSpeedFactor"/> pour une monture ;
    /// sans effet à 1 ou moins. La durée obtenue ne descend jamais sous 1 ms.
    /// </param>
    public static int StepDurationMs(bool diagonal, bool running, int speedFactor) =>
        speedFactor > 1 ? Math.Max(1, StepDurationMs(diagonal, running) / speedFactor) : StepDurationMs(diagonal, running);

    /// <summary>
    /// Temps d'arrivée à chaque étape, cumulé depuis le départ, en millisecondes.
    /// </summary>
    /// <remarks>
    /// Le dernier élément vaut la durée totale. <paramref name="speedFactor"/> divise la durée de
    /// chaque case.
    /// </remarks>
    public static int[] ComputeArrivalOffsets(GridPoint start, IReadOnlyList<GridPoint> steps, int speedFactor = 1)
    {
        if (steps is null)
        {
            throw new ArgumentNullException(nameof(steps));
        }

        var offsets = new int[steps.Count];
        // The gait is chosen once for the whole path from its length, so a 5-step path is run from
        // its first step to its last.
        var running = IsRunning(steps.Count);
        int accumulated = 0;
        GridPoint previous = start;
        for (int index = 0; index < steps.Count; index++)
        {
            GridPoint current = steps[index];
            // A diagonal step is detected from the coordinates, so steps must be adjacent cells in
            // order, starting next to start.
            bool diagonal = previous.X != current.X && previous.Y != current.Y;
            accumulated += StepDurationMs(diagonal, running, speedFactor);
            offsets[index] = accumulated;
            previous = current;
        }

        return offsets;
    }

    /// <summary>
    /// La marche et la course sont les seules allures : au-delà de 4 cases, on court.
    /// </summary>
    public static bool IsRunning(int stepCount) => stepCount > RunThresholdSteps;

    /// <summary>
    /// Durée totale du trajet en millisecondes.
    /// </summary>
    public static int TotalDurationMs(int[] offsets) => offsets is null || offsets.Length == 0 ? 0 : offsets[^1];

    /// <summary>
    /// Nombre de cases <b>terminées</b> à l'instant <paramref name="elapsedMs"/> : la case en cours
    /// n'est pas comptée.
    /// </summary>
    public static int CountReached(int[] offsets, long elapsedMs)
    {
        // When offsets[0] has not been reached, not even the first step is finished.
        if (offsets is null || offsets.Length == 0 || elapsedMs < offsets[0])
        {
            return 0;
        }

        if (elapsedMs >= offsets[^1])
        {
            return offsets.Length;
        }

        int low = 0;
        int high = offsets.Length - 1;
        // Binary search for the first offset greater than elapsedMs. With offsets {250, 500, 750}
        // and 600 ms, it returns 2.
        while (low < high)
        {
            int middle = (low + high) / 2;
            if (offsets[middle] <= elapsedMs)
            {
                low = middle + 1;
            }
            else
            {
                high = middle;
            }
        }

        return low;
    }

    /// <summary>
    /// Position et orientation à l'instant <paramref name="elapsedMs"/> écoulé depuis le départ.
    /// Interpolation linéaire entre la case de départ et chaque étape à son temps ; au-delà de la
    /// durée totale, le personnage est sur la dernière case.
    /// </summary>
    public static void Sample(
        GridPoint start,
        IReadOnlyList<GridPoint> steps,
        int[] offsets,
        double elapsedMs,
        out double x,
        out double y,
        out int facing)
    {
        if (steps is null || offsets is null || steps.Count == 0 || steps.Count != offsets.Length)
        {
            x = start.X;
            y = start.Y;
            facing = -1;
            return;
        }

        // Facing is taken toward the first step even before departure, so the character turns
        // before it moves.
        if (elapsedMs <= 0)
        {
            x = start.X;
            y = start.Y;
            facing = Directions.Between(start, steps[0]);
            return;
        }

        int last = steps.Count - 1;
        if (elapsedMs >= offsets[last])
        {
            GridPoint end = steps[last];
            // A one-step path has no earlier step, so the facing comes from start.
            GridPoint before = last == 0 ? start : steps[last - 1];
            x = end.X;
            y = end.Y;
            facing = Directions.Between(before, end);
            return;
        }

        // next is the index of the step in progress. It stays below steps.Count because the
        // elapsed time is below the last offset here.
        int next = CountReached(offsets, (long)Math.Floor(elapsedMs));
        GridPoint from = next == 0 ? start : steps[next - 1];
        GridPoint to = steps[next];
        double intervalStart = next == 0 ? 0 : offsets[next - 1];
        double intervalEnd = offsets[next];
        double span = intervalEnd - intervalStart;
        // A zero-length interval counts as already reached; this avoids dividing by zero.
        double fraction = span <= 0 ? 1 : (elapsedMs - intervalStart) / span;
        if (fraction < 0)
        {
            fraction = 0;
        }
        else if (fraction > 1)
        {
            fraction = 1;
        }

        x = from.X + ((to.X - from.X) * fraction);
        y = from.Y + ((to.Y - from.Y) * fraction);
        facing = Directions.Between(from, to);
    }
}
