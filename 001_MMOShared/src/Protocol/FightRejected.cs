/*
 * MemoryPack message pairing a request sequence number and kind with a rejection reason.
 */
using MemoryPack;

namespace MMO.Shared.Protocol;

[MemoryPackable]
public partial class FightRejected
{
    public uint Sequence { get; set; }
    public FightRequestKind Kind { get; set; }
    public FightRejectReason Reason { get; set; }
}
