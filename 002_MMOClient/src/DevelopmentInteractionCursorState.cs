/*
 * Defines three cursor states: Default, Available and OutOfRange.
 */
using MMO.Shared.Protocol;
using MMO.Shared.Simulation;
using UnityEngine;

namespace MMO.Client
{
    public enum DevelopmentInteractionCursorState
    {
        Default,
        Available,
        OutOfRange
    }
}
