using System;
using System.Runtime.CompilerServices;

namespace MMO.Shared.Rules;

/// <summary>
/// Calcul des dégâts et des soins d'un sort. Noyau pur.
/// </summary>
/// <remarks>
/// Une seule formule, volontairement simple : caractéristique et bonus en pourcentage, critique,
/// puis résistance en pourcentage et résistance fixe.
/// </remarks>
public static class CombatMath
{
    private const int Hundred = 100;

    private const int MinResistancePercent = -100;

    /// <summary>
    /// Dégâts infligés, en points de vie, toujours ≥ 0.
    /// </summary>
    /// <remarks>
    /// La résistance en pourcentage est bornée entre -100 et <paramref name="maxResistancePercent"/>.
    /// </remarks>
    public static int Damage(
        int rawDamage,
        int characteristic,
        int damageBonusPercent,
        bool critical,
        int criticalMultiplierPercent,
        int resistancePercent,
        int flatResistance,
        int maxResistancePercent)
    {
        if (rawDamage <= 0)
        {
            return 0;
        }

        long damage = rawDamage;
        // The long arithmetic keeps the product from overflowing; a combined bonus of -100 or
        // lower brings the damage to 0, not below.
        damage = Math.Min(int.MaxValue, damage * Math.Max(0, Hundred + characteristic + damageBonusPercent) / Hundred);
        if (critical)
        {
            // A multiplier below 100 % is raised to 100 %, so a critical never lowers the damage.
            damage = Math.Min(int.MaxValue, damage * Math.Max(Hundred, criticalMultiplierPercent) / Hundred);
        }

        // The minimum is -100, so negative resistance at most doubles the damage: 100 - (-100) =
        // 200 %.
        int appliedResistance = Math.Max(MinResistancePercent, Math.Min(resistancePercent, maxResistancePercent));
        damage = damage * (Hundred - appliedResistance) / Hundred;
        // A negative flat resistance counts as 0, so it never adds damage.
        damage -= Math.Max(0, flatResistance);
        return ClampToInt(damage);
    }

    /// <summary>
    /// Points de vie rendus, bornés par les points manquants.
    /// </summary>
    public static int Heal(int rawHeal, int intelligence, int healBonusPercent, int currentHp, int maxHp)
    {
        if (rawHeal <= 0)
        {
            return 0;
        }

        long scaled = (long)rawHeal * Math.Max(0, Hundred + intelligence + healBonusPercent) / Hundred;
        // Missing HP never drops below 0, so a character above max HP is healed by 0.
        int missing = Math.Max(0, maxHp - currentHp);
        return ClampToInt(Math.Min(scaled, missing));
    }

    private static int ClampToInt(long value) => value switch
    {
        < 0 => 0,
        > int.MaxValue => int.MaxValue,
        _ => (int)value
    };
}
