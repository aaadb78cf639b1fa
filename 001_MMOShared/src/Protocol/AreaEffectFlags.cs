/*
 * Bit flags for an area effect, where Active is the only defined bit.
 */
using System;

namespace MMO.Shared.Protocol
{
    [Flags]
    public enum AreaEffectFlags : ushort
    {
        None = 0,
        Active = 1 << 0
    }
}
