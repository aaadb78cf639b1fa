using System;
using System.Runtime.CompilerServices;

namespace MMO.Shared.World;

/// <summary>
/// Convention de direction sur 8 valeurs, partagée par le client et le serveur.
/// Le numéro impair est diagonal.
/// </summary>
public static class Directions
{
    public const int Count = 8;

    /// <summary>
    /// Index 0 is east (+x) and the index turns by one eighth each step, so diagonals land on odd
    /// indices; IsDiagonal relies on that order.
    /// </summary>
    private static readonly int[] Dx = { 1, 1, 0, -1, -1, -1, 0, 1 };
    private static readonly int[] Dy = { 0, 1, 1, 1, 0, -1, -1, -1 };

    public static int OffsetX(int direction) => Dx[direction];

    public static int OffsetY(int direction) => Dy[direction];

    public static bool IsDiagonal(int direction) => (direction & 1) == 1;

    public static bool IsValid(int direction) => direction >= 0 && direction < Count;

    /// <summary>
    /// Direction correspondant au signe d'un décalage, ou -1 si le décalage est nul.
    /// </summary>
    public static int FromDelta(int dx, int dy)
    {
        int sx = Math.Sign(dx);
        int sy = Math.Sign(dy);
        for (int d = 0; d < Count; d++)
        {
            // Only the signs are compared, so (5, -2) gives the same direction as (1, -1); (0, 0)
            // matches no entry and falls through to -1.
            if (Dx[d] == sx && Dy[d] == sy) return d;
        }
        return -1;
    }

    /// <summary>Orientation de <c>from</c> vers <c>to</c>, ou -1 si les cases sont confondues.</summary>
    public static int Between(GridPoint from, GridPoint to) => FromDelta(to.X - from.X, to.Y - from.Y);
}
