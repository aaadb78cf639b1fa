/*
 * Tests for the shared combat rules in integer units: the ability catalog entries, the axe swipe
 * and frozen rain hit tests, the damage resolver and the non-stacking slow. Positions are in
 * millimetres with y as height. The axe test takes the attacker's position, yaw, the target's
 * position and the target's radius. The rain test takes the field centre, the target's position
 * and the target's radius.
 */
using MMO.Shared.Simulation;
using Xunit;

namespace MMO.Tests;

public class CombatRulesTests
{
    [Fact]
    public void AxeSwipeHitsATargetAheadAndFrozenRainCoversItsField()
    {
        Assert.True(AbilityCatalog.TryGet(AbilityId.AxeSwipe, out var axe));
        Assert.Equal(AbilityTargetingMode.SelfDirection, axe.TargetingMode);
        Assert.Equal(AxeSwipeDefinition.CooldownTicks, axe.CooldownTicks);

        // Yaw 0 faces +Z.
        Assert.True(AxeSwipeDefinition.ContainsTarget(0, 0, 0, 0, 0, 0, 5000, 450));
        // A target with 30 health takes the axe's 5 damage and keeps 25.
        var hit = DamageResolver.Resolve(30, AxeSwipeDefinition.Damage, false);
        Assert.Equal(DamageOutcome.Applied, hit.Outcome);
        Assert.Equal((ushort)5, hit.AppliedAmount);
        Assert.Equal((ushort)25, hit.RemainingHealth);

        Assert.True(AbilityCatalog.TryGet(AbilityId.FrozenRain, out var rain));
        Assert.Equal(AbilityTargetingMode.GroundPoint, rain.TargetingMode);
        // Frozen rain's cooldown equals its field duration.
        Assert.Equal(FrozenRainDefinition.DurationTicks, rain.CooldownTicks);
        Assert.True(FrozenRainDefinition.ContainsTarget(1000, 0, 1000, 4000, 500, 4000, 450));
        Assert.False(AbilityCatalog.TryGet(AbilityId.None, out _));
    }

    [Fact]
    public void DamageResolverCapsAtHealthAndChecksDeathBeforeImmunity()
    {
        // Damage above the current health applies only the 30 that remains.
        var overkill = DamageResolver.Resolve(30, 50, false);
        Assert.Equal((ushort)30, overkill.AppliedAmount);
        Assert.Equal((ushort)0, overkill.RemainingHealth);

        var immune = DamageResolver.Resolve(30, 5, true);
        Assert.Equal(DamageOutcome.Immune, immune.Outcome);
        Assert.Equal((ushort)30, immune.RemainingHealth);

        // A target at 0 health is InvalidTarget even when immune, so death is checked before
        // immunity.
        Assert.Equal(DamageOutcome.InvalidTarget, DamageResolver.Resolve(0, 5, true).Outcome);
    }

    [Fact]
    public void AxeSwipeArcIsBoundedByReachEdgesAndHeight()
    {
        // Reach is 7200 mm plus the target radius.
        Assert.True(AxeSwipeDefinition.ContainsTarget(0, 0, 0, 0, 0, 0, 7600, 450));
        // 7700 lies past the 7650 mm reach (7200 + 450), and a target directly behind is outside
        // the arc.
        Assert.False(AxeSwipeDefinition.ContainsTarget(0, 0, 0, 0, 0, 0, 7700, 450));
        Assert.False(AxeSwipeDefinition.ContainsTarget(0, 0, 0, 0, 0, 0, -1000, 0));

        // A centre 30 degrees off the facing lies about 392 mm outside the 22.5-degree edge.
        Assert.True(AxeSwipeDefinition.ContainsTarget(0, 0, 0, 0, 1500, 0, 2598, 450));
        // A 450 mm radius reaches across the roughly 392 mm gap to the arc edge; a 300 mm radius
        // does not.
        Assert.False(AxeSwipeDefinition.ContainsTarget(0, 0, 0, 0, 1500, 0, 2598, 300));
        // A quarter turn faces +X.
        Assert.True(AxeSwipeDefinition.ContainsTarget(0, 0, 0, 16384, 3000, 0, 0, 0));

        // A target 220 mm below is still hit; 221 mm below is not.
        Assert.True(AxeSwipeDefinition.ContainsTarget(0, 0, 0, 0, 0, -220, 3000, 0));
        Assert.False(AxeSwipeDefinition.ContainsTarget(0, 0, 0, 0, 0, -221, 3000, 0));
        // Rising targets are allowed up to tan(52°) ≈ 1.28 mm per horizontal millimetre.
        Assert.True(AxeSwipeDefinition.ContainsTarget(0, 0, 0, 0, 0, 1200, 1000, 0));
        Assert.False(AxeSwipeDefinition.ContainsTarget(0, 0, 0, 0, 0, 1300, 1000, 0));
        // A negative target radius is rejected.
        Assert.False(AxeSwipeDefinition.ContainsTarget(0, 0, 0, 0, 0, 0, 1000, -1));
    }

    [Fact]
    public void FrozenRainBoundariesAreInclusive()
    {
        // Up to 2000 mm above the centre is inside, but 2001 mm below is not. Horizontally, the
        // field reaches 5000 mm plus the target radius.
        Assert.True(FrozenRainDefinition.ContainsTarget(0, 0, 0, 0, 2000, 0, 0));
        Assert.False(FrozenRainDefinition.ContainsTarget(0, 0, 0, 0, -2001, 0, 0));
        Assert.True(FrozenRainDefinition.ContainsTarget(0, 0, 0, 5500, 0, 0, 500));
        Assert.False(FrozenRainDefinition.ContainsTarget(0, 0, 0, 5501, 0, 0, 500));
    }

    [Fact]
    public void SlowDoesNotStackButKeepsTheStrongestAndLatest()
    {
        var slow = new NonStackingMovementSpeedModifier();
        // With no slow applied, the speed is the full 1000 permille.
        Assert.Equal((ushort)1000, slow.GetMovementSpeedPermille(0));

        // The second argument reads as an expiry tick. 700 until tick 100 and 500 until tick 80
        // combine to 500 until tick 100, so 50 ticks remain at tick 50.
        slow.Apply(700, 100, 0);
        slow.Apply(500, 80, 10);
        Assert.Equal((ushort)500, slow.GetMovementSpeedPermille(50));
        Assert.Equal((ushort)50, slow.GetRemainingTicks(50));
        // An already expired request changes nothing.
        slow.Apply(100, 40, 40);
        Assert.Equal((ushort)500, slow.GetMovementSpeedPermille(50));
        // At tick 100 the slow has lapsed, since the expiry is exclusive.
        Assert.Equal((ushort)1000, slow.GetMovementSpeedPermille(100));

        // Once lapsed, a weaker slow replaces the old one outright.
        slow.Apply(FrozenRainDefinition.MovementSpeedPermille * 3, 200_000, 150);
        // The new slow is 900 permille. Its expiry is 199,849 ticks away, so the remaining count
        // is capped at ushort.MaxValue.
        Assert.Equal((ushort)900, slow.GetMovementSpeedPermille(151));
        Assert.Equal(ushort.MaxValue, slow.GetRemainingTicks(151));
    }
}
