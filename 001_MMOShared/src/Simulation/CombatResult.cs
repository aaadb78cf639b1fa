/*
 * Enums for damage outcomes and ability results, plus the interfaces that make up a combat
 * participant: combat identity, position and radius in millimetres, damage receipt and
 * status-effect receipt.
 */
namespace MMO.Shared.Simulation
{
    /// <summary>
    /// DamageOutcome has no zero member, unlike AbilityResult, whose None is zero.
    /// </summary>
    public enum DamageOutcome : byte
    {
        Applied = 1,
        Immune = 2,
        InvalidTarget = 3
    }

    public enum AbilityResult : byte
    {
        None = 0,
        Miss = 1,
        Hit = 2,
        Evaded = 3
    }

    public interface ICombatIdentified
    {
        CombatEntityId CombatId { get; }
    }

    /// <summary>
    /// The damage-dealing side of a combat participant.
    /// </summary>
    public interface IDamageSource : ICombatIdentified
    {
    }

    /// <summary>
    /// Position and radius are whole millimetres held in int.
    /// </summary>
    public interface ICombatSpatial
    {
        int CombatPositionXMillimetres { get; }
        int CombatPositionYMillimetres { get; }
        int CombatPositionZMillimetres { get; }
        int CombatRadiusMillimetres { get; }
    }

    public interface IDamageReceiver : ICombatIdentified
    {
        bool IsDamageImmune { get; }

        DamageResult ReceiveDamage(in DamageRequest request);
    }

    public interface IStatusEffectReceiver
    {
        void ApplyStatusEffect(in StatusEffectApplication application);
    }

    /// <summary>
    /// ICombatIdentified is listed again even though its parents already inherit it; C# merges the
    /// repeated interface into one, so CombatId is implemented once.
    /// </summary>
    public interface IAuthoritativeCombatEntity :
        IDamageSource,
        ICombatIdentified,
        IDamageReceiver,
        IStatusEffectReceiver,
        ICombatSpatial
    {
        ushort CurrentHealth { get; }
    }
}
