/*
 * Defines the MemoryPack-serializable fight messages: one event type with a kind and a generic
 * payload, and five request types. MemoryPack generates their serializers, so each class is
 * partial. Every request carries a uint Sequence; the place, move and cast requests also carry a
 * target cell as X and Y.
 */
using System;
using System.Collections.Generic;
using MMO.Shared.World;
using MemoryPack;

namespace MMO.Shared.Protocol
{
    #region MemoryPack models

    [MemoryPackable]
    public partial class FightEvent
    {
        public FightEventKind Kind { get; set; }
        public int ActorId { get; set; }
        public int TargetId { get; set; }
        public int SpellId { get; set; }
        public int CellX { get; set; }
        public int CellY { get; set; }
        public int Value { get; set; }
        public int Value2 { get; set; }
        public int Value3 { get; set; }
        public FightEventFlags Flags { get; set; }
        public long TimeMs { get; set; }
        /// <summary>
        /// Cells and List start as empty arrays instead of null, so a new event can be iterated
        /// without a null check.
        /// </summary>
        public GridPoint[] Cells { get; set; } = Array.Empty<GridPoint>();
        public int[] List { get; set; } = Array.Empty<int>();
        /// <summary>
        /// Fighter defaults to null and is only present when set.
        /// </summary>
        public FightFighterInfo? Fighter { get; set; }
    }

    [MemoryPackable]
    public partial class FightPlaceRequest
    {
        public uint Sequence { get; set; }
        public int TargetX { get; set; }
        public int TargetY { get; set; }
    }

    [MemoryPackable]
    public partial class FightReadyRequest
    {
        public uint Sequence { get; set; }
    }

    [MemoryPackable]
    public partial class FightMoveRequest
    {
        public uint Sequence { get; set; }
        public int TargetX { get; set; }
        public int TargetY { get; set; }
    }

    [MemoryPackable]
    public partial class FightCastRequest
    {
        public uint Sequence { get; set; }
        /// <summary>
        /// The cast request is the only request that names a spell; the target cell comes from
        /// TargetX and TargetY.
        /// </summary>
        public int SpellId { get; set; }
        public int TargetX { get; set; }
        public int TargetY { get; set; }
    }

    [MemoryPackable]
    public partial class FightEndTurnRequest
    {
        public uint Sequence { get; set; }
    }

    #endregion
}
