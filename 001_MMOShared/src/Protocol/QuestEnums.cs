using MemoryPack;
using MMO.Shared.Rules;

namespace MMO.Shared.Protocol {
    public enum QuestStatus : byte {
        Active = 0,
        Completed = 1,
    }

    /// <summary>
    /// Ce qui vient de changer pour une quête.
    /// </summary>
    public enum QuestEventKind : byte {
        /// <summary>
        /// Blocked reports a quest that cannot move forward.
        /// </summary>
        Accepted = 0,
        StepDone = 1,
        Completed = 2,
        Blocked = 3,
    }
}
