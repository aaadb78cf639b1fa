using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace MMO.Shared.World;

/// <summary>Contenu d'une case. La forme est le seul format partagé entre le client et le serveur.</summary>
public enum CellType : byte
{
    /// <summary>Hors de la grille : n'existe pas. Rien ne peut s'y trouver ni y passer.</summary>
    Void = 0,

    /// <summary>Sol marchable, visuellement vide.</summary>
    Ground = 1,

    /// <summary>Décor, bloquant pour les pas et pour la ligne de vue.</summary>
    Obstacle = 2,

    /// <summary>Affiché comme de la lave ; pas marchable.</summary>
    Lava = 3,
}

/// <summary>
/// Grille de cases, une par une. Ce qui sort de [0, largeur[ ou [0, hauteur[ est
/// du vide, pas une erreur.
/// </summary>
public sealed class MapGrid
{
    public const int MaxSize = 64;

    private readonly byte[] _cells;

    /// <summary>Grille déjà construite, avec ses chiffres tels quels (un octet de 0 à 3 par case).</summary>
    /// <remarks>
    /// Sert par exemple aux tests, pour fabriquer une grille directement. La
    /// carte publiée, elle, passe par <see cref="FromRows"/>.
    /// </remarks>
    public MapGrid(int width, int height, byte[] cells)
    {
        // The cap of 64 keeps the cell count at 4096 or less, and PathFinder sizes its per-cell
        // arrays from that count.
        if (width < 1 || width > MaxSize || height < 1 || height > MaxSize)
        {
            throw new ArgumentOutOfRangeException(nameof(width),
                $"Dimensions {width} × {height} hors des limites (1 à {MaxSize}).");
        }

        if (cells is null || cells.Length != width * height)
        {
            throw new ArgumentException($"Il faut exactement {width * height} cases.", nameof(cells));
        }

        for (int i = 0; i < cells.Length; i++)
        {
            // Anything above Lava is refused, so every stored byte casts to a declared CellType.
            if (cells[i] > (byte)CellType.Lava)
            {
                throw new ArgumentException($"Type de case inconnu ({cells[i]}) à l'index {i}.", nameof(cells));
            }
        }

        Width = width;
        Height = height;
        // The copy stops the caller from changing cells after validation, which would leave
        // WalkableCount and the hash stale.
        _cells = (byte[])cells.Clone();

        int walkable = 0;
        foreach (byte value in _cells)
        {
            if (value == (byte)CellType.Ground)
            {
                walkable++;
            }
        }

        WalkableCount = walkable;
    }

    public int Width { get; }

    public int Height { get; }

    public int CellCount => _cells.Length;

    /// <summary>Nombre de cases marchables (sol).</summary>
    public int WalkableCount { get; }

    /// <summary>
    /// Construit une grille à partir des lignes du fichier de carte : un caractère par case, les
    /// lignes de haut en bas, chaque ligne de gauche à droite. Espace = vide,
    /// '.' = sol, '#' = décor, 'o' = lave ; tout autre caractère est refusé.
    /// </summary>
    [SuppressMessage("Style", "IDE0072:Add missing cases", Justification = "Un caractère non reconnu doit échouer, pas devenir du décor ou du vide par défaut : la carte se refuse plutôt que de changer de forme.")]
    public static MapGrid FromRows(IReadOnlyList<string> rows)
    {
        if (rows is null || rows.Count == 0)
        {
            throw new FormatException("La carte n'a aucune ligne.");
        }

        int width = rows[0]?.Length ?? 0;
        int height = rows.Count;
        // Height has no lower check here because an empty row list was already refused above.
        if (width < 1 || width > MaxSize || height > MaxSize)
        {
            throw new FormatException($"Dimensions {width} × {height} hors des limites (1 à {MaxSize}).");
        }

        byte[] cells = new byte[width * height];
        for (int y = 0; y < height; y++)
        {
            // A null row becomes an empty string, so it fails the width check with a format error
            // instead of a NullReferenceException.
            string row = rows[y] ?? string.Empty;
            if (row.Length != width)
            {
                throw new FormatException($"Ligne {y} : {row.Length} caractères au lieu de {width}.");
            }

            for (int x = 0; x < width; x++)
            {
                cells[y * width + x] = row[x] switch
                {
                    ' ' => (byte)CellType.Void,
                    '.' => (byte)CellType.Ground,
                    '#' => (byte)CellType.Obstacle,
                    'o' => (byte)CellType.Lava,
                    _ => throw new FormatException($"Ligne {y}, colonne {x} : caractère « {row[x]} » inconnu (attendu : espace, '.', '#' ou 'o')."),
                };
            }
        }

        return new MapGrid(width, height, cells);
    }

    public bool InBounds(int x, int y) => x >= 0 && y >= 0 && x < Width && y < Height;

    public bool InBounds(GridPoint cell) => InBounds(cell.X, cell.Y);

    /// <summary>Contenu de la case, ou du vide si elle est hors de la grille.</summary>
    public CellType GetCell(int x, int y) => InBounds(x, y) ? (CellType)_cells[y * Width + x] : CellType.Void;

    /// <summary>Une case n'est marchable que si elle contient du sol.</summary>
    public bool IsWalkable(int x, int y) => InBounds(x, y) && _cells[y * Width + x] == (byte)CellType.Ground;

    public bool IsWalkable(GridPoint cell) => IsWalkable(cell.X, cell.Y);

    /// <summary>Un décor bloque la ligne de vue ; rien d'autre.</summary>
    public bool BlocksLineOfSight(int x, int y) => GetCell(x, y) == CellType.Obstacle;

    /// <summary>
    /// Un personnage peut-il partir de (x, y) dans cette direction ? La case d'arrivée doit être
    /// marchable ; pour une diagonale, les deux cases orthogonales qui la bordent aussi, ce qui
    /// interdit de couper l'angle entre deux cases bloquées.
    /// </summary>
    public bool CanStep(int x, int y, int direction)
    {
        int dx = Directions.OffsetX(direction);
        int dy = Directions.OffsetY(direction);
        // Out-of-bounds targets are rejected through IsWalkable, which keeps callers from indexing
        // outside the grid.
        if (!IsWalkable(x + dx, y + dy))
        {
            return false;
        }

        // Both side cells must be walkable: from (0,0), stepping to (1,1) needs (1,0) and (0,1)
        // free.
        return !Directions.IsDiagonal(direction) || (IsWalkable(x + dx, y) && IsWalkable(x, y + dy));
    }

    public byte[] CopyCells() => (byte[])_cells.Clone();

    /// <summary>
    /// Empreinte FNV-1a 32 bits des dimensions et de chaque case, dans un ordre fixe.
    /// </summary>
    public uint ComputeHash()
    {
        // These are the standard FNV-1a 32-bit offset basis and prime; changing either changes
        // every map hash.
        uint hash = 2166136261u;
        // Width and height go into the hash so two grids with the same bytes but a different shape
        // hash differently.
        hash = (hash ^ (uint)Width) * 16777619u;
        hash = (hash ^ (uint)Height) * 16777619u;
        foreach (byte value in _cells)
        {
            hash = (hash ^ value) * 16777619u;
        }

        return hash;
    }

    /// <summary>
    /// Ensemble des cases marchables atteignables depuis <c>start</c>, indexées <c>y * Width + x</c>.
    /// Vide si la case de départ n'est pas marchable.
    /// </summary>
    public bool[] ComputeReachable(GridPoint start)
    {
        var reachable = new bool[_cells.Length];
        // IsWalkable also covers an out-of-bounds start, so startIndex is only computed for a cell
        // inside the grid.
        if (!IsWalkable(start))
        {
            return reachable;
        }

        var pending = new Queue<int>();
        int startIndex = start.Y * Width + start.X;
        // A cell is marked when it is queued, not when it is dequeued, so it enters the queue at
        // most once.
        reachable[startIndex] = true;
        pending.Enqueue(startIndex);
        while (pending.Count > 0)
        {
            int index = pending.Dequeue();
            int x = index % Width;
            int y = index / Width;
            for (int direction = 0; direction < Directions.Count; direction++)
            {
                // CanStep already rejects out-of-bounds targets, so next is always a valid index.
                if (!CanStep(x, y, direction))
                {
                    continue;
                }

                int nx = x + Directions.OffsetX(direction);
                int ny = y + Directions.OffsetY(direction);
                int next = ny * Width + nx;
                if (!reachable[next])
                {
                    reachable[next] = true;
                    pending.Enqueue(next);
                }
            }
        }

        return reachable;
    }
}
