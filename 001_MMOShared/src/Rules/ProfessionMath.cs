using System;
using System.Runtime.CompilerServices;

namespace MMO.Shared.Rules;

/// <summary>
/// Progression des métiers de récolte et d'artisanat. Noyau pur.
/// </summary>
/// <remarks>
/// Les métiers sont bornés au niveau 100. Le gain est divisé par 2 quand le métier dépasse le
/// contenu de 6 à 10 niveaux, par 4 au-delà.
/// </remarks>
public static class ProfessionMath
{
    public const int MaxLevel = 100;

    /// <summary>Écart entre le niveau d'un objet et celui de sa recette.</summary>
    public const int RecipeLevelOffset = 6;

    /// <summary>Écart de niveaux au-delà duquel le gain est divisé par 4.</summary>
    public const int MaxBatch = 10;

    /// <summary>Expérience totale demandée pour atteindre <paramref name="level"/></summary>
    public static long ExperienceFor(int level)
    {
        int clamped = Math.Clamp(level, 1, MaxLevel);
        // Level 11 asks round(10 × 10^1.6) = 398; the curve rises faster than linear.
        return clamped == 1 ? 0L : (long)Math.Round(10.0 * Math.Pow(clamped - 1, 1.6));
    }

    /// <summary>Niveau correspondant à une expérience totale</summary>
    public static int LevelFor(long experience)
    {
        int level = 1;
        // This is a linear search from level 1, recomputing the Pow call each time, up to 99
        // tries.
        while (level < MaxLevel && experience >= ExperienceFor(level + 1))
        {
            level++;
        }

        return level;
    }

    /// <summary>Niveau de recette d'un objet, au moins 1.</summary>
    public static int RecipeLevelFor(int itemLevel) => Math.Max(1, itemLevel - RecipeLevelOffset);

    /// <summary>Gain d'une récolte. 0 au niveau maximum.</summary>
    /// <remarks>
    /// Base de 6 + 3 × niveau de la ressource, réduite selon l'écart de niveaux ; au moins 1.
    /// </remarks>
    public static int GatherExperience(int resourceLevel, int professionLevel)
    {
        if (professionLevel >= MaxLevel)
        {
            return 0;
        }

        int baseExperience = 6 + (3 * Math.Max(1, resourceLevel));
        // The gap is the profession level minus the resource level, so a lower profession gets the
        // full gain; with a gap of 7 the base is halved.
        return Math.Max(1, Effort(baseExperience, professionLevel - resourceLevel));
    }

    /// <summary>Gain d'une fabrication. 0 au niveau maximum.</summary>
    public static int CraftExperience(int recipeLevel, int professionLevel)
    {
        if (professionLevel >= MaxLevel)
        {
            return 0;
        }

        int baseExperience = 8 + (2 * Math.Max(1, recipeLevel));
        return Math.Max(1, Effort(baseExperience, professionLevel - recipeLevel));
    }

    /// <summary>
    /// A gap of 6 to 10 halves the gain and above 10 it is quartered; for a base of 15 that gives
    /// 7, then 3.
    /// </summary>
    private static int Effort(int baseExperience, int gap) => gap > MaxBatch ? baseExperience / 4 :
        (gap > 5 ? baseExperience / 2 : baseExperience);
}
