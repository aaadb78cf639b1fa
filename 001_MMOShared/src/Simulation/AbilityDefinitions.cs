/*
 * Shared ability enumerations for identifiers, phases, spatial and targeting modes, damage schools
 * and status effects.
 */
namespace MMO.Shared.Simulation
{
    public enum AbilityId : ushort
    {
        None = 0,
        AxeSwipe = 1,
        FrozenRain = 2
    }

    public enum AbilityPhase : byte
    {
        Idle = 0,
        Telegraph = 1,
        Recovery = 2
    }

    public enum AbilitySpatialMode : byte
    {
        Carried = 0,
        AnchoredAtAuthoritativeOrigin = 1
    }

    public enum AbilityTargetingMode : byte
    {
        SelfDirection = 0,
        GroundPoint = 1
    }

    /// <summary>
    /// DamageSchool has no zero member, so a default value names no school.
    /// </summary>
    public enum DamageSchool : byte
    {
        Physical = 1,
        Frost = 2
    }

    public enum StatusEffectId : ushort
    {
        None = 0,
        FrozenRainSlow = 1
    }
}
