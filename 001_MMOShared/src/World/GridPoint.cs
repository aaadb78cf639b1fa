using System;
using System.Globalization;

namespace MMO.Shared.World;

/// <summary>Coordonnées entières d'une case, sur deux entiers de 16 bits.</summary>
/// <remarks>
/// La grille est en coordonnées brutes avec (0,0) à l'origine ; la conversion depuis un entier
/// hors de la plage 16 bits échoue.
/// </remarks>
public struct GridPoint : IEquatable<GridPoint>
{
    public short X;
    public short Y;

    public GridPoint(int x, int y)
    {
        // checked makes a value outside -32768..32767 throw OverflowException instead of wrapping
        // to another cell.
        X = checked((short)x);
        Y = checked((short)y);
    }

    public static bool operator ==(GridPoint left, GridPoint right) => left.Equals(right);

    public static bool operator !=(GridPoint left, GridPoint right) => !left.Equals(right);

    public readonly bool Equals(GridPoint other) => X == other.X && Y == other.Y;

    public override readonly bool Equals(object? obj) => obj is GridPoint point && Equals(point);

    /// <summary>
    /// Y is masked to 16 bits so a negative Y's sign extension can't overwrite the X bits; (1, -1)
    /// hashes to 0x0001FFFF.
    /// </summary>
    public override readonly int GetHashCode() => X << 16 ^ (Y & 0xFFFF);

    public override readonly string ToString() =>
        string.Format(CultureInfo.InvariantCulture, "({0}, {1})", X, Y);
}
