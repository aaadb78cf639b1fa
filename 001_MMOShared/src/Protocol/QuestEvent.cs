/*
 * Describes one quest event as a MemoryPack-serialisable message: its kind, quest id, title and
 * text, plus experience, Flouz, item amounts, a level-up flag and a level.
 */
using System;
using MemoryPack;

namespace MMO.Shared.Protocol;

[MemoryPackable]
public partial class QuestEvent
{
    public QuestEventKind Kind { get; set; }

    public string QuestId { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public string Text { get; set; } = string.Empty;

    public long Experience { get; set; }

    public long Flouz { get; set; }

    /// <summary>
    /// A newly constructed event starts with a shared empty array rather than null.
    /// </summary>
    public LootItemInfo[] Items { get; set; } = Array.Empty<LootItemInfo>();

    public bool LeveledUp { get; set; }

    public short Level { get; set; }
}
