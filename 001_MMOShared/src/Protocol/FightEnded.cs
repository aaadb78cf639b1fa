/*
 * MemoryPack-serializable message reporting how a fight finished: the outcome, experience and
 * level state, health, respawn map, bonuses and per-challenge results.
 */
using System;
using MemoryPack;

namespace MMO.Shared.Protocol;

[MemoryPackable]
public partial class FightEnded
{
    public int FightId { get; set; }
    public bool Victory { get; set; }
    public long ExperienceGained { get; set; }
    public long Experience { get; set; }
    public short Level { get; set; }
    public bool LeveledUp { get; set; }
    public int Hp { get; set; }
    public int MaxHp { get; set; }
    public string RespawnMapId { get; set; } = string.Empty;
    public long BonusExperience { get; set; }
    public int LootBonusPercent { get; set; }
    /// <summary>
    /// Starts as the shared empty array, so a new message carries no null list.
    /// </summary>
    public FightChallengeResult[] Challenges { get; set; } = Array.Empty<FightChallengeResult>();
}
