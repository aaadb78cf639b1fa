using System;
using System.Runtime.CompilerServices;

namespace MMO.Shared.Rules;

/// <summary>
/// Les six éléments et la caractéristique qui les renforce.
/// </summary>
/// <remarks>
/// Clés sans accents : le catalogue JSON ne contient que de l'ASCII.
/// </remarks>
public static class Elements
{
    /// <summary>
    /// The order matches the Element enum values: TryParse and KeyOf cast between indices and
    /// Element.
    /// </summary>
    public static readonly string[] Keys = { "neutre", "terre", "feu", "lumiere", "eau", "air" };

    /// <summary>
    /// No key is given for fire or light; BoostKeyOf sends those to "intelligence".
    /// </summary>
    public static readonly string[] BoostCharacteristicKeys = { "force", "intelligence", "chance", "agilite" };

    public static bool TryParse(string key, out Element element)
    {
        for (int i = 0; i < Keys.Length; i++)
        {
            if (string.Equals(Keys[i], key, StringComparison.Ordinal))
            {
                element = (Element)i;
                return true;
            }
        }

        element = Element.Neutral;
        return false;
    }

    public static string KeyOf(Element element) => Keys[(int)element];

    /// <summary>Caractéristique qui renforce les effets de cet élément.</summary>
    public static Characteristic BoostedBy(Element element) => element switch
    {
        Element.Neutral or Element.Earth => Characteristic.Strength,
        Element.Water => Characteristic.Chance,
        Element.Air => Characteristic.Agility,
        _ => Characteristic.Intelligence
    };

    public static string BoostKeyOf(Element element) => BoostedBy(element) switch
    {
        Characteristic.Strength => "force",
        Characteristic.Chance => "chance",
        Characteristic.Agility => "agilite",
        _ => "intelligence"
    };
}
