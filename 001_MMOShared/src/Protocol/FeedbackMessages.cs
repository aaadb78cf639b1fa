/*
 * Feedback kinds start at 1, so zero matches no kind. Reject reasons use None as zero, and
 * FeedbackRules holds the numeric limits on text length, client-info length and an interval in
 * seconds.
 */
using MemoryPack;

namespace MMO.Shared.Protocol {
    public enum FeedbackKind : byte {
        Bug = 1,
        Idea = 2,
    }

    public enum FeedbackRejectReason : byte {
        None = 0,
        TooShort = 1,
        TooLong = 2,
        TooFrequent = 3,
        InvalidKind = 4,
        Unavailable = 5,
    }

    public static class FeedbackRules {
        public const int MinTextLength = 5;
        public const int MaxTextLength = 2000;
        public const int MaxClientInfoLength = 400;
        public const int IntervalSeconds = 30;
    }
}
