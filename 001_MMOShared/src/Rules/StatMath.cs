using System;
using System.Runtime.CompilerServices;

namespace MMO.Shared.Rules;

/// <summary>
/// Formules de stats dérivées. Noyau pur.
/// </summary>
public static class StatMath
{
    /// <summary>
    /// PV max : base + gain par niveau au-delà du 1 + Vitalité. Toujours ≥ 1.
    /// </summary>
    public static int MaxHp(int baseHp, int hpPerLevel, int level, int vitality)
    {
        int bonusLevels = Math.Max(0, level - 1);
        // The multiplication is done in long so it cannot overflow; negative vitality counts as 0.
        long total = baseHp + ((long)hpPerLevel * bonusLevels) + Math.Max(0, vitality);
        // A negative base can bring the total below 1, and the result is then raised back to 1.
        return total > int.MaxValue ? int.MaxValue : (int)Math.Max(1, total);
    }

    /// <summary>Initiative : gain par niveau, agilité et bonus d'équipement.</summary>
    public static int Initiative(int level, int agility, int initiativePerLevel, int equipmentBonus) =>
        (initiativePerLevel * Math.Max(1, level)) + agility + equipmentBonus;

    /// <summary>Chance de critique en pourcentage, bornée.</summary>
    public static int CriticalPercent(int baseCritical, int bonus, int maxCritical) =>
        Math.Max(0, Math.Min(maxCritical, baseCritical + bonus));

    /// <summary>Points de caractéristique accumulés au-delà du niveau 1.</summary>
    public static int PointsEarned(int level, int pointsPerLevel) => Math.Max(0, level - 1) * pointsPerLevel;
}
