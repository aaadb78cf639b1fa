using System;

namespace MMO.ClientCore;

/// <summary>
/// Position of one Tab candidate in the cycling order. Tier 0 holds candidates in front of the
/// facing; within a tier nearer candidates come first, and entity kind and id break ties, so two
/// different candidates never compare equal.
/// </summary>
public readonly struct TabTargetRank : IComparable<TabTargetRank>
{
    private readonly ulong _distanceSquaredMillimetres;
    private readonly byte _kind;
    private readonly ulong _entityId;

    public TabTargetRank(byte tier, ulong distanceSquaredMillimetres, byte kind, ulong entityId)
    {
        Tier = tier;
        _distanceSquaredMillimetres = distanceSquaredMillimetres;
        _kind = kind;
        _entityId = entityId;
    }

    public byte Tier { get; }

    public int CompareTo(TabTargetRank other)
    {
        int result = Tier.CompareTo(other.Tier);
        if (result != 0) return result;
        result = _distanceSquaredMillimetres.CompareTo(other._distanceSquaredMillimetres);
        if (result != 0) return result;
        result = _kind.CompareTo(other._kind);
        return result != 0 ? result : _entityId.CompareTo(other._entityId);
    }
}

/// <summary>
/// Ranks Tab candidates in integers: horizontal offsets in millimetres and the facing as a
/// vector scaled by one million.
/// </summary>
public static class TabTargetRanking
{
    public const byte FrontTier = 0;
    public const byte SideOrRearTier = 1;

    /// <summary>
    /// A candidate is in front when its offset points into the half plane the facing looks at
    /// (positive dot product); a candidate level with or behind the facing is side or rear. A
    /// zero facing has no front and gives no rank.
    /// </summary>
    public static bool TryRank(
        int deltaXMillimetres,
        int deltaZMillimetres,
        int facingX,
        int facingZ,
        byte kind,
        ulong entityId,
        out TabTargetRank rank)
    {
        if (facingX == 0 && facingZ == 0)
        {
            rank = default;
            return false;
        }

        // Each product stays below 2^62 and the sums below 2^63, so neither overflows.
        long dot = (long)deltaXMillimetres * facingX + (long)deltaZMillimetres * facingZ;
        ulong distanceSquared = (ulong)((long)deltaXMillimetres * deltaXMillimetres) +
                                (ulong)((long)deltaZMillimetres * deltaZMillimetres);
        rank = new TabTargetRank(dot > 0 ? FrontTier : SideOrRearTier, distanceSquared, kind, entityId);
        return true;
    }
}
