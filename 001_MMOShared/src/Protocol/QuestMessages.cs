/*
 * MemoryPack-serializable quest messages: a snapshot bundling quest entries, completed and total
 * counts, NPC markers and the next main quest's level and title, plus a request that sets one
 * quest's tracked flag by id.
 */
using System;
using MemoryPack;

namespace MMO.Shared.Protocol;

[MemoryPackable]
public partial class QuestSnapshot
{
    public QuestInfo[] Quests { get; set; } = Array.Empty<QuestInfo>();

    public int CompletedCount { get; set; }

    public int TotalCount { get; set; }

    public NpcMarkerInfo[] Markers { get; set; } = Array.Empty<NpcMarkerInfo>();

    public short NextMainLevel { get; set; }

    public string NextMainTitle { get; set; } = string.Empty;
}

[MemoryPackable]
public partial class QuestTrackRequest
{
    public string QuestId { get; set; } = string.Empty;

    public bool Tracked { get; set; }
}
