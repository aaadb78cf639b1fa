using MemoryPack;

namespace MMO.Shared.Protocol;

/// <summary>
/// Per-quest human-guide metadata. Character-sheet only (<see cref="AchievementsSheetResponse"/>)
/// — never on the quest hot ship — so it carries no pre-serialised wire blob.
/// </summary>
[MemoryPackable]
public partial class QuestGuide
{
    /// <summary>Quest definition id (the catalogued QuestDef key).</summary>
    public string QuestId { get; set; } = string.Empty;

    /// <summary>The map the player stands on to start the quest (empty → unknown).</summary>
    public string MapId { get; set; } = string.Empty;

    /// <summary>Goal tile X, or <c>-1</c> when unknown.</summary>
    public int GoalX { get; set; } = -1;

    /// <summary>Goal tile Y, or <c>-1</c> when unknown.</summary>
    public int GoalY { get; set; } = -1;

    /// <summary>Spatial target map for teleport goals (empty otherwise).</summary>
    public string TargetMapId { get; set; } = string.Empty;

    /// <summary>
    /// Display label the server assigned — a Dofus dungeon name for the
    /// dungeon-completion route, never empty for one. Client-side dungeon
    /// recognition matches this by exact map-set equality (modules/QuestGuide.lua:
    /// a catalog name, so equality — not containment — keeps the match sound).
    /// </summary>
    public string Label { get; set; } = string.Empty;
}
