/*
 * Serializable rhythm-challenge state: RhythmState bundles a player's challenge list with streak
 * and day counters, daily and weekly bonus flags and texts, reset times and reroll cost, and each
 * entry in Challenges is a RhythmChallengeInfo. Both are MemoryPack partial classes, so their
 * layout comes from the generated serializer.
 */
using MemoryPack;

namespace MMO.Shared.Protocol;

[MemoryPackable]
public partial class RhythmChallengeInfo
{
    public byte Scope { get; set; } // 0=daily, 1=weekly
    public string Text { get; set; } = string.Empty;
    public int Progress { get; set; }
    public int Target { get; set; }
    public bool Done { get; set; }
    public long RewardFlouz { get; set; }
    public long RewardXp { get; set; }
    public byte Slot { get; set; }
    public bool CanReroll { get; set; }
}

[MemoryPackable]
public partial class RhythmState
{
    /// <summary>
    /// Starts as a shared empty array rather than null, so a freshly built state can be serialized
    /// or looped over with no null check.
    /// </summary>
    public RhythmChallengeInfo[] Challenges { get; set; } = System.Array.Empty<RhythmChallengeInfo>();
    public int Streak { get; set; }
    public bool DailyBonusDone { get; set; }
    public bool WeeklyBonusDone { get; set; }
    public string DailyBonusText { get; set; } = string.Empty;
    public string WeeklyBonusText { get; set; } = string.Empty;
    public string FeaturedDungeon { get; set; } = string.Empty;
    public long DailyResetUnixMs { get; set; }
    public long WeeklyResetUnixMs { get; set; }
    public int TotalDays { get; set; }
    public int NextGoalDays { get; set; }
    public string NextGoalText { get; set; } = string.Empty;
    public string DayEffectTitle { get; set; } = string.Empty;
    public string DayEffectText { get; set; } = string.Empty;
    public long RerollCost { get; set; }
}
