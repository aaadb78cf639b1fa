/*
 * MemoryPack-serializable chat payloads: a message with channel, sender, target, text and server
 * time in milliseconds, and a rejection giving a reason and a retry delay in milliseconds.
 */
using MemoryPack;

namespace MMO.Shared.Protocol
{
    [MemoryPackable]
    public partial class ChatMessage
    {
        public ChatChannel Channel { get; set; }
        public string SenderName { get; set; } = string.Empty;
        public string Target { get; set; } = string.Empty;
        public string Text { get; set; } = string.Empty;
        public long ServerTimeMs { get; set; }
    }

    [MemoryPackable]
    public partial class ChatRejected
    {
        public ChatRejectReason Reason { get; set; }
        public int RetryAfterMs { get; set; }
    }
}
