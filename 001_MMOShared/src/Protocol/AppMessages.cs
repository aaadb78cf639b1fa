/*
 * Declares data messages that MemoryPack serializes: a spell catalog row with rank, variant and
 * mastery details, a rejection that pairs a character request kind with a reason, and a feedback
 * submission with its outcome. MemoryPack's source generator supplies the serialization code for
 * each partial class.
 */
using MemoryPack;

namespace MMO.Shared.Protocol;

/// <summary>One row of the per-character spell catalog.</summary>
[MemoryPackable]
public partial class SpellBookEntry
{
    /// <summary>
    /// By default MemoryPack writes these members in declaration order, so reordering or inserting
    /// members changes the wire layout that both ends must share.
    /// </summary>
    public int SpellId { get; set; }
    /// <summary>
    /// Strings and arrays start empty rather than null, so a newly constructed entry can be read
    /// without null checks.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public int ApCost { get; set; }
    public int MinRange { get; set; }
    public int MaxRange { get; set; }
    public int Cooldown { get; set; }
    public short UnlockLevel { get; set; }
    public bool Known { get; set; }
    public string Element { get; set; } = string.Empty;
    public byte Rank { get; set; }
    public byte RankCount { get; set; }
    public short NextRankLevel { get; set; }
    public string[] EffectLines { get; set; } = System.Array.Empty<string>();
    public string[] NextEffectLines { get; set; } = System.Array.Empty<string>();
    public string Flavor { get; set; } = string.Empty;
    public SpellVariantTierInfo[] Variants { get; set; } = System.Array.Empty<SpellVariantTierInfo>();

    public bool Mastery { get; set; }
    public short MasteryLevel { get; set; }
    public long MasteryPoints { get; set; }
    public long MasteryLevelFloor { get; set; }
    public long MasteryNextLevelAt { get; set; }
}

[MemoryPackable]
public partial class CharacterRejected
{
    public CharacterRequestKind Request { get; set; }
    public CharacterRejectReason Reason { get; set; }
}

/// <summary>A player feedback submission.</summary>
[MemoryPackable]
public partial class FeedbackRequest
{
    public FeedbackKind Kind { get; set; }
    public string Text { get; set; } = string.Empty;
    public string ClientInfo { get; set; } = string.Empty;
}

/// <summary>Outcome of a feedback submission.</summary>
[MemoryPackable]
public partial class FeedbackResult
{
    /// <summary>True when the submission was recorded.</summary>
    public bool Accepted { get; set; }
    /// <summary>
    /// Reason and RetryAfterSeconds are separate fields, and nothing here ties a retry delay to a
    /// particular reason.
    /// </summary>
    public FeedbackRejectReason Reason { get; set; }
    public int RetryAfterSeconds { get; set; }
}
