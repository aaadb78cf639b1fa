namespace MMO.Shared.Protocol;

/// <summary>
/// Values travel on the wire as ushort, so they must stay within 0–65535 and never be renumbered.
/// </summary>
public enum Opcode : ushort
{
    ReqMove = 2001,
    EntityMoveStarted = 2101,
    MoveRejected = 2102,

    /// <summary>GM 令实体朝向某方向（B-5）。C2S。</summary>
    ReqEntityOrient = 2201,

    /// <summary>服务端广播：实体朝向已变更（B-5）。S2C。</summary>
    EntityOriented = 2202,

    /// <summary>C2S 请求上下马（骑乘系统）。</summary>
    ReqMount = 2401,

    /// <summary>服务端广播：实体骑乘/下马状态已变更（骑乘系统）。</summary>
    MountState = 2402,
}
