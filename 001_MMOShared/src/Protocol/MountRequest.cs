using MemoryPack;

namespace MMO.Shared.Protocol;

/// <summary>C2S 骑乘切换请求（<see cref="Opcode.MountRequest"/>）。</summary>
[MemoryPackable]
public partial class MountRequest
{
    /// <summary>true = 上马；false = 下马。</summary>
    public bool Mount { get; set; }
}
