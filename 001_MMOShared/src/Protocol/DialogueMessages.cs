/*
 * MemoryPack-serializable dialogue messages: an empty close request, a node carrying an NPC's
 * line, choices, end flag and service, and close or reject notices that each hold an enum reason.
 */
using System;
using MemoryPack;

namespace MMO.Shared.Protocol;

[MemoryPackable]
public partial class DialogueCloseRequest
{
}

[MemoryPackable]
public partial class DialogueNode
{
    public int Sequence { get; set; }

    public string NpcId { get; set; } = string.Empty;

    public string NpcName { get; set; } = string.Empty;

    public string Text { get; set; } = string.Empty;

    /// <summary>
    /// Starts as an empty array, so a node with no choices set serializes without a null.
    /// </summary>
    public DialogueChoiceInfo[] Choices { get; set; } = Array.Empty<DialogueChoiceInfo>();

    public bool End { get; set; }

    public ServiceKind Service { get; set; }
}

[MemoryPackable]
public partial class DialogueClosed
{
    public DialogueCloseReason Reason { get; set; }
}

[MemoryPackable]
public partial class DialogueRejected
{
    public DialogueRejectReason Reason { get; set; }
}
