/*
 * MemoryPack-serializable messages for the Spiral feature: SpiralRequest pairs a request kind with
 * an integer value, while SpiralState snapshots unlock status, run progress, counters, the current
 * modifier and boost lists built from SpiralBoostInfo entries.
 */
using System;
using MemoryPack;

namespace MMO.Shared.Protocol
{
    [MemoryPackable]
    public partial class SpiralRequest
    {
        public SpiralRequestKind Kind { get; set; }
        public int Value { get; set; }
    }

    [MemoryPackable]
    public partial class SpiralBoostInfo
    {
        public string Key { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public byte Rarity { get; set; }
        public int Count { get; set; }
    }

    [MemoryPackable]
    public partial class SpiralState
    {
        public bool Enabled { get; set; }
        public int MinLevel { get; set; }
        public bool Unlocked { get; set; }
        public bool AtParvis { get; set; }
        public int Keys { get; set; }
        public bool InRun { get; set; }
        public bool Fighting { get; set; }
        public int Floor { get; set; }
        public int BestFloor { get; set; }
        public int Runs { get; set; }
        /// <summary>
        /// Held as a long, unlike the int counters around it.
        /// </summary>
        public long FlouzEarned { get; set; }
        public int Chests { get; set; }
        public string ModifierName { get; set; } = string.Empty;
        public string ModifierText { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to an empty array rather than null, so a newly created state has no null boost
        /// list for readers to guard against; Choices below follows the same rule.
        /// </summary>
        public SpiralBoostInfo[] Active { get; set; } = Array.Empty<SpiralBoostInfo>();
        public SpiralBoostInfo[] Choices { get; set; } = Array.Empty<SpiralBoostInfo>();
        public string Info { get; set; } = string.Empty;
    }
}
