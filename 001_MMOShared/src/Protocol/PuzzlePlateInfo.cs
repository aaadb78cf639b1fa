using MemoryPack;

namespace MMO.Shared.Protocol
{
    /// <summary>
    /// Description sérialisable d'une case « fonctionnelle » d'un puzzle d'environnement
    /// (pierre de mémoire, miroir, socle, pierre fuyante). Le serveur l'envoie dans
    /// <see cref="PuzzleState"/> ; le client a besoin des positions pour dessiner les pierres.
    /// </summary>
    [MemoryPackable]
    public partial class PuzzlePlateInfo
    {
        /// <summary>
        /// Grid coordinates of the plate; the client places the stone drawing at this cell.
        /// </summary>
        public int X { get; set; }
        public int Y { get; set; }

        /// <summary>
        /// Nom d'affichage facultatif : « Pierre 3 », « Miroir », etc.
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// MemoryPack serializes members in declaration order by default, so reordering or
        /// inserting properties here changes the wire layout and requires a protocol version bump.
        /// </summary>
        public PuzzlePlateRole Role { get; set; }
    }
}
