using System;
using System.Collections.Generic;
using System.Linq;

namespace MMO.Shared.Rules;

/// <summary>
/// Seuils d'expérience cumulée par niveau.
/// </summary>
/// <remarks>
/// Des données, pas une formule codée en dur : la table se charge d'un fichier qu'on peut éditer
/// sans toucher au noyau.
/// </remarks>
public sealed class LevelTable
{
    private readonly long[] _thresholds;

    public LevelTable(IEnumerable<long> cumulativeExperience)
    {
        if (cumulativeExperience is null)
        {
            throw new ArgumentNullException(nameof(cumulativeExperience));
        }

        _thresholds = [.. cumulativeExperience];
        if (_thresholds.Length == 0)
        {
            throw new ArgumentException("La table d'expérience est vide.", nameof(cumulativeExperience));
        }

        // The index is level - 1, so level 1 starts at 0 experience.
        if (_thresholds[0] != 0)
        {
            throw new ArgumentException("Le niveau 1 doit demander 0 point d'expérience.", nameof(cumulativeExperience));
        }

        for (int i = 1; i < _thresholds.Length; i++)
        {
            // With strictly increasing thresholds, LevelFor can stop at the first one not reached
            // and ExperienceToNext is always positive.
            if (_thresholds[i] <= _thresholds[i - 1])
            {
                throw new ArgumentException("L'expérience cumulée doit croître strictement d'un niveau au suivant.", nameof(cumulativeExperience));
            }
        }
    }

    public int MaxLevel => _thresholds.Length;

    /// <summary>Expérience totale demandée pour atteindre <paramref name="level"/> (serré dans 1..MaxLevel)</summary>
    public long ExperienceFor(int level) => _thresholds[Math.Max(1, Math.Min(level, MaxLevel)) - 1];

    /// <summary>Niveau atteint avec <paramref name="experience"/> points d'expérience</summary>
    public int LevelFor(long experience)
    {
        int level = 1;
        // Negative experience still returns level 1, because the loop never runs.
        for (int i = 1; i < _thresholds.Length && experience >= _thresholds[i]; i++)
        {
            level = i + 1;
        }

        return level;
    }

    /// <summary>Expérience à gagner pour monter depuis <paramref name="level"/> ; 0 au niveau maximum</summary>
    public long ExperienceToNext(int level)
    {
        int clamped = Math.Max(1, Math.Min(level, MaxLevel));
        // With thresholds {0, 100, 250}, ExperienceToNext(2) gives 250 - 100 = 150.
        return clamped >= MaxLevel ? 0 : _thresholds[clamped] - _thresholds[clamped - 1];
    }
}
