namespace MMO.Shared.Simulation;

/// <summary>
/// Canonical authoritative meaning of the packed locomotion/base field.
/// Stable object identity deliberately lives outside MovementState so Shared has
/// no numeric dependency on Server runtime topology.
/// </summary>
public static class MovementBaseState
{
    /// <summary>
    /// Low four bits carry locomotion flags and the next eight carry the base handle, so handle 255
    /// packs to 0x0FF0 and the top four bits stay reserved.
    /// </summary>
    public const int HandleShift = 4;

    public const ushort LocomotionFlagsMask = 0b0000_0000_0000_1111;
    public const ushort HandleMask = 0b0000_1111_1111_0000;
    public const ushort ReservedMask = 0b1111_0000_0000_0000;

    public static MovementStateFlags Pack(
        MovementStateFlags locomotionFlags,
        byte movementBaseHandle
    )
    {
        return (MovementStateFlags)(
            ((ushort)locomotionFlags & LocomotionFlagsMask)
            | ((ushort)movementBaseHandle << HandleShift)
        );
    }

    public static byte GetHandle(MovementStateFlags flags)
    {
        return (byte)(((ushort)flags & HandleMask) >> HandleShift);
    }

    public static MovementStateFlags GetLocomotionFlags(MovementStateFlags flags)
    {
        return (MovementStateFlags)((ushort)flags & LocomotionFlagsMask);
    }

    /// <summary>
    /// A packed value is canonical only with the reserved bits clear and a non-zero base handle
    /// appearing only together with Grounded.
    /// </summary>
    public static bool IsCanonical(MovementStateFlags flags)
    {
        if ((flags & (MovementStateFlags)ReservedMask) != 0)
            return false;

        byte handle = GetHandle(flags);
        return handle == 0 || (GetLocomotionFlags(flags) & MovementStateFlags.Grounded) != 0;
    }
}
