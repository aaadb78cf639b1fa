/*
 * Declares two MemoryPack-serializable fight messages: one describing a fight at its start, with
 * its fighters, placement cells, spells and challenges, and one carrying a batch of events. Both
 * hold FightId and ServerTimeMs fields.
 */
using System;
using MemoryPack;

namespace MMO.Shared.Protocol;

[MemoryPackable]
public partial class FightStarted
{
    public int FightId { get; set; }
    public string MapId { get; set; } = string.Empty;
    public string GroupId { get; set; } = string.Empty;
    public FightPhase Phase { get; set; }
    public long ServerTimeMs { get; set; }
    public long PlacementEndsAtMs { get; set; }
    public int TurnSeconds { get; set; }
    public int TurnWarningSeconds { get; set; }
    public int YourFighterId { get; set; }
    /// <summary>
    /// Each array property defaults to an empty array, so a freshly built message holds no null
    /// arrays.
    /// </summary>
    public FightFighterInfo[] Fighters { get; set; } = Array.Empty<FightFighterInfo>();
    public World.GridPoint[] PlacementCells { get; set; } = Array.Empty<World.GridPoint>();
    public FightSpellInfo[] Spells { get; set; } = Array.Empty<FightSpellInfo>();
    public FightChallengeInfo[] Challenges { get; set; } = Array.Empty<FightChallengeInfo>();
}

[MemoryPackable]
public partial class FightEvents
{
    public int FightId { get; set; }
    public long ServerTimeMs { get; set; }
    public FightEvent[] Events { get; set; } = Array.Empty<FightEvent>();
}
