namespace MMO.Shared.Protocol;

/// <summary>
/// The five fixed renown tiers — Initié / Confirmé / Maître / Expert /
/// Légendaire — one per <see cref="AccountRenown.PerTierLevels"/> milestone.
/// The display label (and the tier's element) live client-side
/// (CharacterRenown.lua); the badge wire carries just the tier number, so the
/// server never sends label strings for it.
/// </summary>
public static class RenownTiers
{
    /// <summary>
    /// Level at which each tier is first held — MUST mirror
    /// <c>AccountRenown.PerTierLevels</c>; both are the rosterable spec in
    /// <c>data/renown_tiers.json</c>.
    /// </summary>
    public static readonly int[] Levels = { 10, 25, 50, 75, 100 };

    /// <summary>The tier held at the given level, or 0 when none is held yet.</summary>
    public static byte TierOf(int level)
    {
        // Stays 0 below the first threshold, so level 9 gives tier 0.
        byte tier = 0;
        // Scans every threshold without breaking early and keeps the last one reached, which
        // relies on Levels ascending. Level 60 gives tier 3, and level 100 or higher gives tier 5.
        // The byte cast cannot overflow while there are only five tiers.
        for (int t = 0; t < Levels.Length; t++)
        {
            if (level >= Levels[t])
                tier = (byte)(t + 1);
        }
        return tier;
    }

    /// <summary>Level a tier is first held at, or 0 for the none-yet tier (0).</summary>
    public static int LevelOfTier(int tier)
    {
        // Tiers are 1-based, so any tier outside 1..Levels.Length, including 0, maps to level 0.
        // For example, LevelOfTier(3) is 50.
        if (tier < 1 || tier > Levels.Length)
            return 0;
        return Levels[tier - 1];
    }
}
