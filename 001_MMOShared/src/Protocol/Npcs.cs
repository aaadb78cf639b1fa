/*
 * Defines MemoryPack-serializable message types shared by client and server: NPC placement,
 * dialogue choices, quest summaries and per-NPC markers. It also defines two client-to-server
 * requests, one for talking to an NPC and one for answering a dialogue choice. Each class is
 * partial so that the MemoryPack source generator can add its serialization code.
 */
using System.Buffers;
using MemoryPack;

namespace MMO.Shared.Protocol;

/// <summary>世界里的 NPC(静态放置于某张地图)。</summary>
[MemoryPackable]
public partial class NpcInfo
{
    /// <summary>
    /// Strings default to empty, so a newly constructed instance never holds null strings.
    /// </summary>
    public string NpcId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string MapId { get; set; } = string.Empty;
    public int CellX { get; set; }
    public int CellY { get; set; }
    public short Facing { get; set; }

    /// <summary>
    /// MemoryPack writes members in declaration order, so reordering or inserting properties
    /// changes the wire layout that both sides must share.
    /// </summary>
    public NpcIcon Icon { get; set; } = NpcIcon.None;
}

/// <summary>一条对白选项。</summary>
[MemoryPackable]
public partial class DialogueChoiceInfo
{
    public byte Index { get; set; }
    public string Text { get; set; } = string.Empty;
}

/// <summary>任务摘要。</summary>
[MemoryPackable]
public partial class QuestInfo
{
    public string QuestId { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public short Level { get; set; }
    public QuestStatus State { get; set; }
    /// <summary>当前步描述。</summary>
    public string StepText { get; set; } = string.Empty;
    /// <summary>当前步。</summary>
    public byte StepIndex { get; set; }
    public byte StepCount { get; set; }
    public int Progress { get; set; }
    public int Goal { get; set; }
    /// <summary>当前步条件已全部达成、待回报。</summary>
    public bool Ready { get; set; }
    /// <summary>主线。</summary>
    public bool Main { get; set; }
    public bool Tracked { get; set; }
}

/// <summary>单个 NPC 头顶的剧情角标。</summary>
[MemoryPackable]
public partial class NpcMarkerInfo
{
    public string NpcId { get; set; } = string.Empty;
    public NpcMarker Marker { get; set; } = NpcMarker.None;
}

/// <summary>C→S · 与某 NPC 说话。</summary>
[MemoryPackable]
public partial class NpcTalkRequest
{
    public string NpcId { get; set; } = string.Empty;
}

/// <summary>C→S · 对白回选。</summary>
[MemoryPackable]
public partial class DialogueChoiceRequest
{
    public int Sequence { get; set; }
    /// <summary>
    /// Typed as a byte, like DialogueChoiceInfo.Index, so values range from 0 to 255.
    /// </summary>
    public byte Choice { get; set; }
}
