using MemoryPack;

namespace MMO.Shared.Protocol;

/// <summary>Client -> S_Channel: leave own party.</summary>
[MemoryPackable]
public partial class PartyLeaveRequest
{
}

/// <summary>Client -> S_Channel: kick a member (name) from own party.</summary>
[MemoryPackable]
public partial class PartyKickRequest
{
    /// <summary>
    /// Empty by default, so a request built without setting it still serializes with no null
    /// string.
    /// </summary>
    public string Name { get; set; } = string.Empty;
}

/// <summary>S->C: you were invited; expires at server clock (ms) unless accepted.</summary>
[MemoryPackable]
public partial class PartyInvited
{
    public string FromName { get; set; } = string.Empty;
    /// <summary>
    /// Compared against the server clock, not the client's, so client clock drift does not change
    /// the expiry.
    /// </summary>
    public long ExpiresAtMs { get; set; }
}

/// <summary>S->C: your current party snapshot (empty array → no party).</summary>
[MemoryPackable]
public partial class PartyUpdated
{
    /// <summary>
    /// Defaults to an empty array, which already means "no party", so an unset snapshot never
    /// carries null.
    /// </summary>
    public PartyMemberInfo[] Members { get; set; } = [];
}

/// <summary>S->C: your invite/kick request was refused.</summary>
[MemoryPackable]
public partial class PartyRejected
{
    public PartyRequestKind Request { get; set; }
    public PartyRejectReason Reason { get; set; }
}
