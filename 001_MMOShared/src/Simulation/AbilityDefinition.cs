/*
 * Maps ability ids to their targeting mode and cooldown. AbilityCatalog.TryGet builds an
 * AbilityDefinition on demand for AxeSwipe and FrozenRain, and takes each cooldown from that
 * ability's own definition class.
 */
namespace MMO.Shared.Simulation;

public readonly struct AbilityDefinition
{
    public AbilityDefinition(
        AbilityId id,
        AbilityTargetingMode targetingMode,
        ushort cooldownTicks)
    {
        Id = id;
        TargetingMode = targetingMode;
        CooldownTicks = cooldownTicks;
    }

    public AbilityId Id { get; }

    public AbilityTargetingMode TargetingMode { get; }

    public ushort CooldownTicks { get; }
}

public static class AbilityCatalog
{
    public static bool TryGet(AbilityId abilityId, out AbilityDefinition definition)
    {
        switch (abilityId)
        {
            case AbilityId.AxeSwipe:
                definition = new AbilityDefinition(
                    AbilityId.AxeSwipe,
                    AbilityTargetingMode.SelfDirection,
                    AxeSwipeDefinition.CooldownTicks);
                return true;
            case AbilityId.FrozenRain:
                definition = new AbilityDefinition(
                    AbilityId.FrozenRain,
                    AbilityTargetingMode.GroundPoint,
                    FrozenRainDefinition.CooldownTicks);
                return true;
            // Any id other than the two handled cases yields default(AbilityDefinition) and false,
            // so callers must check the return value before using the definition.
            default:
                definition = default;
                return false;
        }
    }
}
