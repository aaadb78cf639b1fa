/*
 * Holds a character's look as five byte indices, serialized with MemoryPack, and checks each index
 * against the fixed size of its catalog, either as a yes/no answer or as a user message.
 */
using MemoryPack;

namespace MMO.Shared.Protocol;

/// <summary>Apparence visuelle d'un personnage : indices dans les catalogues (<c>*_NN</c>), rien de plus.</summary>
[MemoryPackable]
public partial struct AppearanceInfo
{
    public byte Face { get; set; }

    public byte Hair { get; set; }

    public byte SkinTone { get; set; }

    public byte HairColor { get; set; }

    public byte OutfitColor { get; set; }
}

/// <summary>Bornes des catalogues visuels (voir DESIGN.md §11).</summary>
public static class AppearanceRules
{
    /// <summary>
    /// Each count is an exclusive bound, so valid indices run from 0 to count minus 1.
    /// </summary>
    public const int FaceCount = 2;
    public const int HairCount = 3;
    public const int SkinToneCount = 3;
    public const int HairColorCount = 6;
    public const int OutfitColorCount = 4;

    /// <summary>Combinaisons totales (utile pour l'affichage de progression).</summary>
    public const int Combinations = FaceCount * HairCount * SkinToneCount * HairColorCount * OutfitColorCount;

    /// <summary>
    /// All fields are zero, which is inside every range because each count is at least 1.
    /// </summary>
    public static AppearanceInfo Default => new();

    /// <summary>
    /// The uint cast turns a negative value into a huge one, so one comparison rejects both ends;
    /// for example, face -1 becomes 4294967295, which is not below 2.
    /// </summary>
    public static bool IsValid(int face, int hair, int skinTone, int hairColor, int outfitColor) =>
        (uint)face < FaceCount
        && (uint)hair < HairCount
        && (uint)skinTone < SkinToneCount
        && (uint)hairColor < HairColorCount
        && (uint)outfitColor < OutfitColorCount;

    public static bool IsValid(AppearanceInfo appearance) => IsValid(
        appearance.Face, appearance.Hair, appearance.SkinTone, appearance.HairColor, appearance.OutfitColor);

    /// <summary>Message utilisateur de hors-borne (null si valide).</summary>
    public static string? Describe(int face, int hair, int skinTone, int hairColor, int outfitColor)
    {
        // Fields are checked in this order, and only the first failing field gets a message.
        if ((uint)face >= FaceCount) return $"Visage : une valeur de 0 à {FaceCount - 1} est attendue.";
        if ((uint)hair >= HairCount) return $"Coiffure : une valeur de 0 à {HairCount - 1} est attendue.";
        if ((uint)skinTone >= SkinToneCount) return $"Teint : une valeur de 0 à {SkinToneCount - 1} est attendue.";
        if ((uint)hairColor >= HairColorCount) return $"Couleur de cheveux : une valeur de 0 à {HairColorCount - 1} est attendue.";
        if ((uint)outfitColor >= OutfitColorCount) return $"Couleur de tenue : une valeur de 0 à {OutfitColorCount - 1} est attendue.";
        return null;
    }
}
