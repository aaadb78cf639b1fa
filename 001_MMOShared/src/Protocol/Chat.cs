/*
 * Defines client-to-server chat messages serialized with MemoryPack: one sends a line on a
 * channel, the other reports a received line with its sender, channel and reason.
 */
using MemoryPack;

namespace MMO.Shared.Protocol;

/// <summary>C->S: a chat line.</summary>
[MemoryPackable]
public partial class ChatSendRequest
{
    public ChatChannel Channel { get; set; }
    /// <summary>
    /// Starts as an empty string, not null, when the sender never sets it.
    /// </summary>
    public string Target { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
}

/// <summary>Client -> server: report a chat line.</summary>
[MemoryPackable]
public partial class ChatReportRequest
{
    public string SenderName { get; set; } = string.Empty;
    public ChatChannel Channel { get; set; }
    public string Text { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
}
