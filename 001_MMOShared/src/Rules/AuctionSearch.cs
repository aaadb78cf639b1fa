using System;
using System.Globalization;
using System.Text;
using MMO.Shared.Protocol;

namespace MMO.Shared.Rules;

/// <summary>
/// Recherche à l'hôtel des ventes : catégorie d'un objet, texte normalisé et pagination. Noyau pur.
/// </summary>
public static class AuctionSearch
{
    public const int MaxQueryLength = 40;

    /// <summary>Catégorie d'un objet selon sa nature et, pour un équipement, son slot.</summary>
    public static AuctionCategory CategoryOf(string kind, string slot) => kind switch
    {
        "material" => AuctionCategory.Material,
        "consumable" => AuctionCategory.Consumable,
        "equipment" => slot switch
        {
            "weapon" => AuctionCategory.Weapon,
            "head" => AuctionCategory.Head,
            "cape" => AuctionCategory.Cape,
            "amulet" => AuctionCategory.Amulet,
            "ring" => AuctionCategory.Ring,
            "belt" => AuctionCategory.Belt,
            "boots" => AuctionCategory.Boots,
            "mount" => AuctionCategory.Mount,
            _ => AuctionCategory.Other,
        },
        _ => AuctionCategory.Other,
    };

    /// <summary>
    /// Texte en minuscules, sans accents ni ligatures ; espaces, tirets et apostrophes deviennent un
    /// seul espace entre deux mots.
    /// </summary>
    public static string Fold(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        // Ligatures are replaced before the FormD decomposition, because it would not split œ or
        // æ, and their removal strips no accent.
        string decomposed = text.Trim().ToLowerInvariant()
            .Replace("œ", "oe")
            .Replace("æ", "ae")
            .Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(decomposed.Length);
        bool pendingSpace = false;
        foreach (char c in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            if (char.IsWhiteSpace(c) || c == '-' || c == '\'' || c == '\u2019')
            {
                // A separator only marks a space as pending, so runs collapse to one space and
                // leading separators add none; a trailing one is never written.
                pendingSpace = builder.Length > 0;
            }
            else
            {
                if (pendingSpace)
                {
                    builder.Append(' ');
                    pendingSpace = false;
                }

                builder.Append(c);
            }
        }

        return builder.ToString();
    }

    /// <summary>Mots de la recherche, normalisés et bornés à <see cref="MaxQueryLength"/> caractères.</summary>
    public static string[] Words(string query)
    {
        string folded = Fold(query);
        if (folded.Length > MaxQueryLength)
        {
            // The cut may fall mid-word, leaving a shorter prefix that still matches as a
            // substring.
            folded = folded.Substring(0, MaxQueryLength);
        }

        // Fold leaves no empty words, so the split needs no RemoveEmptyEntries.
        return folded.Length == 0 ? Array.Empty<string>() : folded.Split(' ', StringSplitOptions.None);
    }

    /// <summary>Le nom contient-il chacun des mots ? Vrai s'il n'y a aucun mot.</summary>
    public static bool Matches(string name, string[] words)
    {
        if (words is null || words.Length == 0)
        {
            return true;
        }

        string folded = Fold(name);
        foreach (string word in words)
        {
            // This is a substring test, so "epe" matches "epee"; the words must come from Fold to
            // line up with the folded name.
            if (folded.IndexOf(word, StringComparison.Ordinal) < 0)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Une borne à 0 ou moins n'est pas appliquée.</summary>
    public static bool InLevelRange(int requiredLevel, int minLevel, int maxLevel) =>
        (minLevel <= 0 || requiredLevel >= minLevel) && (maxLevel <= 0 || requiredLevel <= maxLevel);

    /// <summary>Nombre de pages, au moins 1.</summary>
    public static int PageCount(int total, int pageSize) =>
        pageSize > 0 && total > 0 ? ((total - 1) / pageSize) + 1 : 1;

    public static int ClampPage(int page, int total, int pageSize) =>
        Math.Max(0, Math.Min(page, PageCount(total, pageSize) - 1));
}
