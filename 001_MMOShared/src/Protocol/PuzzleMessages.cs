/*
 * Byte-sized enums for puzzles and the spiral: the puzzle kind, a plate's role, and the spiral
 * request kinds, with Query at zero.
 */
using MemoryPack;

namespace MMO.Shared.Protocol {
    public enum PuzzleKind : byte {
        None = 0,
        Echo = 1,
        Sequence = 2,
        Toggle = 3,
    }

    public enum PuzzlePlateRole : byte {
        Plate = 0,
        Start = 1,
    }

    public enum SpiralRequestKind : byte {
        Query = 0,
        Teleport = 1,
        Enter = 2,
        Choose = 3,
        Leave = 4,
        RerollChallenge = 5,
    }
}
