using System;
using MemoryPack;

namespace MMO.Shared.Protocol;

/// <summary>One row of the character's friend list. <see cref="Online"/> is a presence snapshot;
/// Name/ClassId/Level/MapName are cached display snapshots, not authority.</summary>
[MemoryPackable]
public partial class FriendInfo
{
    public string Name { get; set; } = string.Empty;
    public string ClassId { get; set; } = string.Empty;
    public short Level { get; set; }
    public bool Online { get; set; }
    public string MapName { get; set; } = string.Empty;
    public bool Mutual { get; set; }
    public bool InFight { get; set; }
}

/// <summary>SMSG_FRIEND_LIST body: the full list with presence, plus the server's friend-count cap
/// so the client can show "2/100" without its own copy.</summary>
[MemoryPackable]
public partial class FriendList
{
    /// <summary>
    /// Starts as an empty array, so a list with no friends serializes as zero rows.
    /// </summary>
    public FriendInfo[] Friends { get; set; } = Array.Empty<FriendInfo>();
    /// <summary>
    /// Cap sent with the list, e.g. 2 friends with Limit 100 shows "2/100".
    /// </summary>
    public int Limit { get; set; }
}

public enum FriendRequestKind : byte
{
    /// <summary>
    /// Values travel as one byte; Query is 0, so an unset Kind means a plain refresh.
    /// </summary>
    Query = 0,      // just (re)fetch and send SMSG_FRIEND_LIST
    Add = 1,
    Remove = 2,
}

/// <summary>CMSG_FRIEND_REQUEST: Query carries no name; Add/Remove carry a character name.</summary>
[MemoryPackable]
public partial class FriendRequest
{
    public FriendRequestKind Kind { get; set; }
    /// <summary>
    /// Empty by default, which is what a Query sends.
    /// </summary>
    public string Name { get; set; } = string.Empty;
}
