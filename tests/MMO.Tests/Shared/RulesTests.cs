/*
 * Checks rule helpers that return a value computed from plain numbers or strings: auction search
 * folding, categories and paging, the damage and heal formulas with their clamps, level and
 * profession experience, renown tiers, max hp, and name and appearance validation. LevelTable is
 * the only helper built from data before it is queried, so each assertion otherwise stands alone.
 */
using MMO.Shared.Protocol;
using MMO.Shared.Rules;
using Xunit;

namespace MMO.Tests;

public class RulesTests
{
    [Fact]
    public void AuctionSearchMatchesFoldedWordsAndDamageFollowsTheFormula()
    {
        // The item type picks the category only under equipment. A material stays Material even
        // when its type reads ring, and an unrecognised equipment type falls to Other.
        Assert.Equal(AuctionCategory.Ring, AuctionSearch.CategoryOf("equipment", "ring"));
        Assert.Equal(AuctionCategory.Other, AuctionSearch.CategoryOf("equipment", "necklace"));
        Assert.Equal(AuctionCategory.Material, AuctionSearch.CategoryOf("material", "ring"));

        // The text is trimmed and lower-cased, accents are stripped, Œ becomes oe, and it is split
        // at hyphens and apostrophes.
        var words = AuctionSearch.Words("  Grande ÉPÉE-d'Œil ");
        Assert.Equal(new[] { "grande", "epee", "d", "oeil" }, words);
        // A title matches when it holds every search word in any order, and the typographic
        // apostrophe splits like the plain one. "Épée courte" lacks grande, d and oeil, so it does
        // not match.
        Assert.True(AuctionSearch.Matches("Épée d’Œil grande", words));
        Assert.False(AuctionSearch.Matches("Épée courte", words));
        // 21 items at 10 per page need 3 pages; pages are counted from 0, so page 9 clamps to the
        // last page, 2.
        Assert.Equal(3, AuctionSearch.PageCount(21, 10));
        Assert.Equal(2, AuctionSearch.ClampPage(9, 21, 10));
        // A level bound of 0 is not applied.
        Assert.True(AuctionSearch.InLevelRange(5, 0, 0));
        Assert.False(AuctionSearch.InLevelRange(5, 0, 4));

        // 20 × 160 % = 32, critical 150 % = 48, 20 % resistance = 38, minus 3 flat.
        Assert.Equal(35, CombatMath.Damage(20, 50, 10, true, 150, 20, 3, 50));
    }

    [Fact]
    public void DamageAndHealAreClampedAtEveryStage()
    {
        Assert.Equal(0, CombatMath.Damage(0, 100, 0, false, 0, 0, 0, 50));
        // The final argument, 50, caps the 90 % resistance, so 100 falls only to 50.
        Assert.Equal(50, CombatMath.Damage(100, 0, 0, false, 0, 90, 0, 50));
        // Resistance stops at -100 %, and negative flat resistance adds nothing.
        Assert.Equal(200, CombatMath.Damage(100, 0, 0, false, 0, -150, -5, 50));
        // A 50 % critical multiplier does not shrink the hit; it stays at 100.
        Assert.Equal(100, CombatMath.Damage(100, 0, 0, true, 50, 0, 0, 50));
        // A -150 % bonus, or 50 flat resistance against a hit of 10, ends at 0 rather than going
        // negative.
        Assert.Equal(0, CombatMath.Damage(100, -150, 0, false, 0, 0, 0, 50));
        Assert.Equal(0, CombatMath.Damage(10, 0, 0, false, 0, 0, 50, 50));

        // A heal of 50 is cut to the 10 hp missing between 90 and 100, and a target already above
        // its maximum gets 0.
        Assert.Equal(10, CombatMath.Heal(50, 20, 0, 90, 100));
        Assert.Equal(0, CombatMath.Heal(50, 0, 0, 120, 100));
    }

    [Fact]
    public void LevelTablesAndProfessionsClimbByThreshold()
    {
        // Each threshold is the total experience at which a level begins. Past the last one the
        // level stays at 3, and ExperienceToNext(2) is 250 - 100.
        var table = new LevelTable(new long[] { 0, 100, 250 });
        Assert.Equal(1, table.LevelFor(99));
        Assert.Equal(2, table.LevelFor(100));
        Assert.Equal(3, table.LevelFor(10_000));
        Assert.Equal(150, table.ExperienceToNext(2));
        Assert.Equal(0, table.ExperienceToNext(3));

        Assert.Equal(398, ProfessionMath.ExperienceFor(11));
        Assert.Equal(11, ProfessionMath.LevelFor(398));
        Assert.Equal(10, ProfessionMath.LevelFor(397));
        // Base 6 + 3 × 1 = 9, halved past a 5-level gap, quartered past 10.
        Assert.Equal(9, ProfessionMath.GatherExperience(1, 6));
        // Integer division: 9 / 2 gives 4, and 9 / 4 gives 2.
        Assert.Equal(4, ProfessionMath.GatherExperience(1, 8));
        Assert.Equal(2, ProfessionMath.GatherExperience(1, 12));
        Assert.Equal(0, ProfessionMath.CraftExperience(1, ProfessionMath.MaxLevel));

        // Tier 3 begins at level 50, so 60 falls in tier 3 and 9 falls in tier 0.
        Assert.Equal(0, RenownTiers.TierOf(9));
        Assert.Equal(3, RenownTiers.TierOf(60));
        Assert.Equal(5, RenownTiers.TierOf(150));
        Assert.Equal(50, RenownTiers.LevelOfTier(3));

        // Negative inputs cannot push max hp below 1.
        Assert.Equal(1, StatMath.MaxHp(-50, 5, 1, -10));
        Assert.Equal(70, StatMath.MaxHp(50, 5, 3, 10));
    }

    [Fact]
    public void GuildNamesAndAppearancesHaveOneValidSpelling()
    {
        Assert.True(GuildRules.IsValidName("Les Loups"));
        // Names that are too short, badly hyphenated or contain a digit are refused.
        Assert.False(GuildRules.IsValidName("Ab"));
        Assert.False(GuildRules.IsValidName("Ab -c"));
        Assert.False(GuildRules.IsValidName("-Abc"));
        Assert.False(GuildRules.IsValidName("Abc1"));

        Assert.True(AppearanceRules.IsValid(1, 2, 2, 5, 3));
        Assert.False(AppearanceRules.IsValid(-1, 0, 0, 0, 0));
        // Describe returns null for a valid set and a message for an invalid one.
        Assert.Null(AppearanceRules.Describe(1, 2, 2, 5, 3));
        Assert.StartsWith("Coiffure", AppearanceRules.Describe(0, 3, 0, 0, 9));
    }
}
