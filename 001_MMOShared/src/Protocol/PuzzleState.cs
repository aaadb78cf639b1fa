using MemoryPack;

namespace MMO.Shared.Protocol
{
    /// <summary>
    /// Instantané de l'état d'un puzzle d'environnement destiné au client.
    /// </summary>
    [MemoryPackable]
    public partial class PuzzleState
    {
        /// <summary>
        /// Default empty strings and arrays keep every field non-null on a freshly built instance,
        /// so a server that leaves a field unset still sends a usable value.
        /// </summary>
        public string MapId { get; set; } = string.Empty;
        public PuzzleKind Kind { get; set; }
        public string Title { get; set; } = string.Empty;
        public string Hint { get; set; } = string.Empty;
        /// <summary>
        /// Index positions in this array are the reference for LitMask bits, Demo entries and plate
        /// highlights, so the plate order must match on server and client.
        /// </summary>
        public PuzzlePlateInfo[] Plates { get; set; } = System.Array.Empty<PuzzlePlateInfo>();

        /// <summary>
        /// Bitmask d'allumage des plaques (bit `i` = indice `i`), pas la
        /// même chose que <see cref="Demo"/>.
        /// </summary>
        public int LitMask { get; set; }

        /// <summary>
        /// Indices des plaques allumées pour la démonstration. Indices dans <see cref="Plates"/>.
        /// </summary>
        public int[] Demo { get; set; } = System.Array.Empty<int>();
        /// <summary>
        /// Progress is meant to be read against Total; both are plain integers with no range check
        /// here.
        /// </summary>
        public int Progress { get; set; }
        public int Total { get; set; }
        public bool Solved { get; set; }
        public bool PassageOpen { get; set; }
        /// <summary>
        /// Declaration order defines the MemoryPack layout; adding fields anywhere but the end, or
        /// reordering them, breaks decoding for the other side unless the protocol version changes.
        /// </summary>
        public int[] GateCells { get; set; } = System.Array.Empty<int>();
        public string Message { get; set; } = string.Empty;
    }
}
