using System.Runtime.CompilerServices;

namespace MMO.Shared.Rules;

/// <summary>Slot d'équipement. Ordre stable : index dans le tableau des objets équipés du joueur.</summary>
public enum EquipSlot : byte
{
    Head = 0,
    Cape = 1,
    Ring = 2,
    Belt = 3,
    Boots = 4,
    Amulet = 5,
    Weapon = 6,
    Mount = 7,
    /// <summary>
    /// The values are indices into an array of EquipSlotCount (10) cells; Cosmetic and Pet are the
    /// slots IsAesthetic tests for.
    /// </summary>
    Cosmetic = 8,
    Pet = 9
}

/// <summary>
/// Effet d'un objet équipé. Les clés inconnues sont refusées au catalogue plutôt qu'ignorées en
/// silence, parce qu'un objet qui ne fait pas ce qu'il dit trahit le joueur.
/// </summary>
public enum ItemStat : byte
{
    // Caractéristiques
    Vitality = 1,
    Strength = 2,
    Intelligence = 3,
    Agility = 4,
    Wisdom = 5,
    Initiative = 6,
    Chance = 7,

    // Résistances, dans l'ordre des éléments
    ResistNeutral = 8,
    ResistEarth = 9,
    ResistFire = 10,
    ResistLight = 11,
    ResistWater = 12,
    ResistAir = 13,

    // Le reste
    Damage = 14,
    Critical = 15,
    Prospection = 16,
    ActionPoints = 17,
    MovementPoints = 18
}

/// <summary>
/// Lecture des clés symboliques du catalogue JSON des objets.
/// </summary>
public static class ItemKeys
{
    /// <summary>Nombre de slots d'équipement.</summary>
    public const int EquipSlotCount = 10;

    /// <summary>
    /// L'élément d'une stat de résistance, <c>null</c> pour toute autre.
    /// </summary>
    public static Element? ResistedElement(ItemStat stat) =>
        stat is >= ItemStat.ResistNeutral and <= ItemStat.ResistAir
            ? (Element)((int)stat - (int)ItemStat.ResistNeutral)
            : null;

    public static ItemStat ResistanceOf(Element element) => (ItemStat)((int)ItemStat.ResistNeutral + (int)element);

    /// <summary>
    /// Caractéristiques auxquelles on peut attribuer des points : vitalité à sagesse, et chance.
    /// </summary>
    public static bool IsAllocatable(ItemStat stat) =>
        stat is >= ItemStat.Vitality and <= ItemStat.Wisdom or ItemStat.Chance;

    /// <summary>Slots d'apparence : cosmétique et familier.</summary>
    public static bool IsAesthetic(EquipSlot slot) => slot is EquipSlot.Cosmetic or EquipSlot.Pet;

    public static bool TryParseSlot(string key, out EquipSlot slot)
    {
        // The keys are matched with exact case, so "Head" is rejected.
        switch (key)
        {
            case "head": slot = EquipSlot.Head; return true;
            case "cape": slot = EquipSlot.Cape; return true;
            case "amulet": slot = EquipSlot.Amulet; return true;
            case "ring": slot = EquipSlot.Ring; return true;
            case "belt": slot = EquipSlot.Belt; return true;
            case "boots": slot = EquipSlot.Boots; return true;
            case "weapon": slot = EquipSlot.Weapon; return true;
            case "mount": slot = EquipSlot.Mount; return true;
            case "cosmetic": slot = EquipSlot.Cosmetic; return true;
            case "pet": slot = EquipSlot.Pet; return true;
            default: slot = default; return false;
        }
    }

    public static bool TryParseStat(string key, out ItemStat stat)
    {
        switch (key)
        {
            case "vitality": stat = ItemStat.Vitality; return true;
            case "strength": stat = ItemStat.Strength; return true;
            case "intelligence": stat = ItemStat.Intelligence; return true;
            case "agility": stat = ItemStat.Agility; return true;
            case "wisdom": stat = ItemStat.Wisdom; return true;
            case "initiative": stat = ItemStat.Initiative; return true;
            case "chance": stat = ItemStat.Chance; return true;
            case "resistNeutral": stat = ItemStat.ResistNeutral; return true;
            case "resistEarth": stat = ItemStat.ResistEarth; return true;
            case "resistFire": stat = ItemStat.ResistFire; return true;
            case "resistLight": stat = ItemStat.ResistLight; return true;
            case "resistWater": stat = ItemStat.ResistWater; return true;
            case "resistAir": stat = ItemStat.ResistAir; return true;
            case "damage": stat = ItemStat.Damage; return true;
            case "critical": stat = ItemStat.Critical; return true;
            case "prospection": stat = ItemStat.Prospection; return true;
            case "actionPoints": stat = ItemStat.ActionPoints; return true;
            case "movementPoints": stat = ItemStat.MovementPoints; return true;
            default: stat = default; return false;
        }
    }
}
