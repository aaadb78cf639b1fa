/*
 * Defines the three movement messages: a target cell with a sequence number, a path broadcast
 * (entity, map, start cell, steps, start time, sequence, speed), and a rejection (sequence,
 * reason, cell). The sequence number appears in all three, so a reply can be matched to its
 * request.
 */
using MemoryPack;
using MMO.Shared.World;

namespace MMO.Shared.Protocol;

[MemoryPackable]
public partial class MoveRequest
{
    public int TargetX { get; set; }
    public int TargetY { get; set; }
    public uint Sequence { get; set; }
}

[MemoryPackable]
public partial class EntityPathStarted
{
    public long EntityId { get; set; }

    /// <summary>寻路开始时的实体所在地图 ID，客户端据此与本地地图 ID 比较，distinct 则过滤移动事件（切图瞬间丢弃）。</summary>
    public string MapId { get; set; } = string.Empty;

    public GridPoint Start { get; set; }
    /// <summary>
    /// Steps defaults to an empty array rather than null, so a freshly built message can be
    /// enumerated without a null check.
    /// </summary>
    public GridPoint[] Steps { get; set; } = System.Array.Empty<GridPoint>();
    public long StartTimeMs { get; set; }
    public uint Sequence { get; set; }

    /// <summary>服务端权威移动速度（格/tick；客户端按相同系数推算路径时长）。骑乘时为 2。</summary>
    public byte Speed { get; set; } = 1;
}

[MemoryPackable]
public partial class MoveRejected
{
    public uint Sequence { get; set; }
    public MoveRejectReason Reason { get; set; }
    public int CellX { get; set; }
    public int CellY { get; set; }
}
