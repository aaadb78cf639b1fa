/*
 * Declares MemoryPack-serializable fight messages: a forfeit request carrying a sequence number,
 * and two challenge shapes, one as offered with a Failed flag and one as a final result with
 * Success. Both challenge shapes share Key, Name and the two bonus percentages.
 */
using MemoryPack;

namespace MMO.Shared.Protocol;

[MemoryPackable]
public partial class FightForfeitRequest
{
    public uint Sequence { get; set; }
}

[MemoryPackable]
public partial class FightChallengeInfo
{
    public string Key { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public int XpBonusPercent { get; set; }
    public int LootBonusPercent { get; set; }
    public bool Failed { get; set; }
}

[MemoryPackable]
public partial class FightChallengeResult
{
    public string Key { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool Success { get; set; }
    public int XpBonusPercent { get; set; }
    public int LootBonusPercent { get; set; }
}
