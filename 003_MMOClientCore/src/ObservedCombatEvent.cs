/*
 * Pairs a combat event with how it involves the local player. GetPerspective sets DamageDealt when
 * the local connection is the player source, and DamageTaken when it is the player target. Any
 * other event gets None.
 */
using MMO.Shared.Protocol;
using MMO.Shared.Simulation;

namespace MMO.ClientCore;

public readonly struct ObservedCombatEvent
{
    public ObservedCombatEvent(
        in CombatEvent combatEvent,
        CombatEventPerspective perspective)
    {
        CombatEvent = combatEvent;
        Perspective = perspective;
    }

    public CombatEvent CombatEvent { get; }
    public CombatEventPerspective Perspective { get; }

    public static CombatEventPerspective GetPerspective(
        in CombatEvent combatEvent,
        ulong localConnectionId)
    {
        CombatEventPerspective perspective = CombatEventPerspective.None;

        if (combatEvent.Source.Kind == CombatEntityKind.Player
            && combatEvent.Source.Value == localConnectionId)
        {
            perspective |= CombatEventPerspective.DamageDealt;
        }

        // This test is independent of the source test, so a self-hit sets both bits.
        if (combatEvent.Target.Kind == CombatEntityKind.Player
            && combatEvent.Target.Value == localConnectionId)
        {
            perspective |= CombatEventPerspective.DamageTaken;
        }

        return perspective;
    }
}
