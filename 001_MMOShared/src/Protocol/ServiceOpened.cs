using System;
using MemoryPack;

namespace MMO.Shared.Protocol
{
    /// <summary>
    /// Server → client. Sent when the player opens an NPC's service.
    ///
    /// `Kind` tells the client which UI panel to open. `NpcId` lets the
    /// panel display the right header and label.
    /// </summary>
    [MemoryPackable]
    public partial class ServiceOpened
    {
        /// <summary>
        /// Defaults to an empty string rather than null so the panel header can always be read.
        /// </summary>
        public string NpcId { get; set; } = string.Empty;
        /// <summary>
        /// Decides which of the kind-specific fields below carry data; every field for another kind
        /// keeps its zero, empty or null default.
        /// </summary>
        public ServiceKind Kind { get; set; }

        /// <summary>
        /// Vendor-only, empty for every other kind. Items the shop offers.
        /// </summary>
        public ShopItemInfo[] Items { get; set; } = Array.Empty<ShopItemInfo>();

        /// <summary>
        /// Vendor-only, zero on other kinds. Percentage of an item's price
        /// the shop pays out when the player sells an item back to it.
        /// </summary>
        public int SellPercent { get; set; }

        /// <summary>
        /// Innkeeper-only, zero on other kinds. Copper cost of a full heal.
        /// </summary>
        public long HealCost { get; set; }

        /// <summary>
        /// Trainer-only, zero on other kinds. Copper cost of one respec
        /// point.
        /// </summary>
        public long RespecCost { get; set; }

        /// <summary>
        /// Trainer-only, zero on other kinds. Points available for a respec.
        /// </summary>
        public int RespecPoints { get; set; }

        /// <summary>
        /// Blacksmith-only, zero on other kinds. Copper cost of one
        /// modifier-set variant switch.
        /// </summary>
        public long VariantCost { get; set; }

        /// <summary>
        /// Auctioneer-only, zero on other kinds. Percentage of a listing's
        /// asking price taken as tax.
        /// </summary>
        public int TaxPercent { get; set; }

        /// <summary>
        /// Auctioneer-only, zero on other kinds. Bounds on the asking price
        /// of a new listing.
        /// </summary>
        public long MinPrice { get; set; }
        /// <summary>
        /// Upper bound paired with MinPrice; both stay zero outside the auctioneer kind, so a zero
        /// here never means "no cap" on other panels.
        /// </summary>
        public long MaxPrice { get; set; }

        /// <summary>
        /// Auctioneer-only, empty on other kinds. Allowed listing durations
        /// in hours.
        /// </summary>
        public int[] DurationsHours { get; set; } = Array.Empty<int>();

        /// <summary>
        /// Auctioneer-only, zero on other kinds. Maximum number of listings
        /// a player may have.
        /// </summary>
        public int MaxListings { get; set; }

        /// <summary>
        /// Profession-only, null on other kinds. The player's profession
        /// state.
        /// </summary>
        public ProfessionInfo Profession { get; set; }

        /// <summary>
        /// Crafting services only, empty elsewhere. The recipes the player
        /// currently knows.
        /// </summary>
        public RecipeInfo[] Recipes { get; set; } = Array.Empty<RecipeInfo>();
    }

    /// <summary>
    /// One row in `ServiceOpened.Recipes`.
    /// </summary>
    [MemoryPackable]
    public partial class RecipeInfo
    {
        public int RecipeId { get; set; }
        public int TemplateId { get; set; }
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Stored as short, capping levels at 32767.
        /// </summary>
        public short Level { get; set; }
        public short ItemLevel { get; set; }
        /// <summary>
        /// A single byte, so slot values run from 0 to 255.
        /// </summary>
        public byte Slot { get; set; }
        public string SetName { get; set; } = string.Empty;
        public int Experience { get; set; }
        public RecipeIngredientInfo[] Ingredients { get; set; } = Array.Empty<RecipeIngredientInfo>();

        /// <summary>
        /// Lower and upper bounds of the stats this recipe can roll.
        /// </summary>
        public ItemStatValue[] StatsMin { get; set; } = Array.Empty<ItemStatValue>();
        /// <summary>
        /// Read alongside StatsMin; the shown code enforces no matching length or order between the
        /// two arrays, so a reader must pair entries itself rather than assume index alignment.
        /// </summary>
        public ItemStatValue[] StatsMax { get; set; } = Array.Empty<ItemStatValue>();
    }

    /// <summary>
    /// One ingredient in a recipe — the item, how many the recipe needs,
    /// and how many the player currently has.
    /// </summary>
    [MemoryPackable]
    public partial class RecipeIngredientInfo
    {
        public int TemplateId { get; set; }
        public string Name { get; set; } = string.Empty;
        public int Quantity { get; set; }
        /// <summary>
        /// Owned may exceed or fall short of Quantity; the panel compares the two to show whether
        /// the ingredient is covered.
        /// </summary>
        public int Owned { get; set; }
    }

    /// <summary>
    /// Profession state: level and experience, with the experience floor
    /// of the current level and the amount needed for the next.
    /// </summary>
    [MemoryPackable]
    public partial class ProfessionInfo
    {
        public string Key { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public short Level { get; set; }
        public long Experience { get; set; }
        public long Floor { get; set; }
        /// <summary>
        /// Next and Floor frame the bar for the current level; for example Floor 1000, Next 1500
        /// and Experience 1200 give 200 of 500, or 40%. Next equal to Floor would divide by zero.
        /// </summary>
        public long Next { get; set; }
    }
}
