/*
 * Defines plain value types for combat requests, results and status applications, plus two pieces
 * of logic. DamageResolver clamps a damage request against current health.
 * NonStackingMovementSpeedModifier keeps a single merged slow whose strength and remaining time
 * are read back for a given tick.
 */
using System;

namespace MMO.Shared.Simulation;

public readonly struct CombatEntityId
{
    public CombatEntityId(CombatEntityKind kind, ulong value)
    {
        Kind = kind;
        Value = value;
    }

    public CombatEntityKind Kind { get; }
    public ulong Value { get; }
}

public readonly struct DamageRequest
{
    public DamageRequest(
        CombatEntityId source,
        CombatEntityId target,
        AbilityId abilityId,
        uint abilityActivationId,
        ushort amount,
        DamageSchool school,
        ulong serverTick)
    {
        Source = source;
        Target = target;
        AbilityId = abilityId;
        AbilityActivationId = abilityActivationId;
        Amount = amount;
        School = school;
        ServerTick = serverTick;
    }

    public CombatEntityId Source { get; }
    public CombatEntityId Target { get; }
    public AbilityId AbilityId { get; }
    public uint AbilityActivationId { get; }
    public ushort Amount { get; }
    public DamageSchool School { get; }
    public ulong ServerTick { get; }
}

public readonly struct DamageResult
{
    public DamageResult(DamageOutcome outcome, ushort appliedAmount, ushort remainingHealth)
    {
        Outcome = outcome;
        AppliedAmount = appliedAmount;
        RemainingHealth = remainingHealth;
    }

    public DamageOutcome Outcome { get; }
    public ushort AppliedAmount { get; }
    public ushort RemainingHealth { get; }
}

public static class DamageResolver
{
    /// <summary>
    /// The checks run in order. Zero health returns InvalidTarget before immunity is looked at, so
    /// a dead immune target reports InvalidTarget. Otherwise damage is clamped to current health:
    /// health 30 with a request of 50 gives 30 applied and 0 remaining.
    /// </summary>
    public static DamageResult Resolve(
        ushort currentHealth,
        ushort requestedDamage,
        bool isImmune)
    {
        if (currentHealth == 0)
        {
            return new DamageResult(DamageOutcome.InvalidTarget, 0, 0);
        }

        if (isImmune)
        {
            return new DamageResult(DamageOutcome.Immune, 0, currentHealth);
        }

        ushort applied = Math.Min(requestedDamage, currentHealth);
        return new DamageResult(
            DamageOutcome.Applied,
            applied,
            (ushort)(currentHealth - applied));
    }
}

public readonly struct StatusEffectApplication
{
    public StatusEffectApplication(
        StatusEffectId effectId,
        AbilityId sourceAbilityId,
        uint sourceActivationId,
        ushort movementSpeedPermille,
        ulong expiresAtTick)
    {
        EffectId = effectId;
        SourceAbilityId = sourceAbilityId;
        SourceActivationId = sourceActivationId;
        MovementSpeedPermille = movementSpeedPermille;
        ExpiresAtTick = expiresAtTick;
    }

    public StatusEffectId EffectId { get; }
    public AbilityId SourceAbilityId { get; }
    public uint SourceActivationId { get; }
    public ushort MovementSpeedPermille { get; }
    public ulong ExpiresAtTick { get; }
}

/// <summary>
/// Lowest-wins movement modifier. Reapplication can only increase remaining duration and
/// cannot multiply movement speed beyond the already strongest matching interval.
/// </summary>
public struct NonStackingMovementSpeedModifier
{
    /// <summary>
    /// Both fields start at 0. A default instance therefore reports 1000 permille and zero
    /// remaining ticks at any tick, and its first Apply takes the replace branch.
    /// </summary>
    private ulong _expiresAtTick;
    private ushort _movementSpeedPermille;

    public void Apply(ushort movementSpeedPermille, ulong expiresAtTick, ulong currentTick)
    {
        // An application that has already expired at currentTick is dropped without touching the
        // state.
        if (expiresAtTick <= currentTick)
        {
            return;
        }

        // Once the stored effect has expired, the new one replaces it outright, even if it is
        // weaker.
        if (currentTick >= _expiresAtTick)
        {
            _movementSpeedPermille = movementSpeedPermille;
            _expiresAtTick = expiresAtTick;
            return;
        }

        // While an effect is active, strength and expiry merge separately. With 500 active until
        // tick 200, applying 700 until tick 300 at tick 100 leaves 500 until tick 300.
        _movementSpeedPermille = Math.Min(_movementSpeedPermille, movementSpeedPermille);
        _expiresAtTick = Math.Max(_expiresAtTick, expiresAtTick);
    }

    public ushort GetMovementSpeedPermille(ulong currentTick)
    {
        // 1000 permille is the unmodified speed returned once the effect has expired.
        return currentTick < _expiresAtTick ? _movementSpeedPermille : (ushort)1000;
    }

    public ushort GetRemainingTicks(ulong currentTick)
    {
        // Clamped to 65535: an expiry at tick 100_000 read at tick 0 reports 65535.
        return currentTick >= _expiresAtTick ? (ushort)0 : (ushort)Math.Min(
            ushort.MaxValue,
            _expiresAtTick - currentTick);
    }
}
