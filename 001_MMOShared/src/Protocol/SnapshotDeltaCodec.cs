/*
 * Encodes and decodes snapshot deltas for players, NPCs and area effects. Each delta is an
 * identity and a bitmask header, followed only by the fields whose bits are set. A
 * Get...ChangeMask method compares current against baseline field by field, and the matching
 * Get...DeltaWireSize turns a mask into an exact byte count. TryWrite and TryRead then walk the
 * same fields in the same order through the shared Set, AddSize, Write and Read helpers. The
 * reader rebuilds a full snapshot by taking each absent field from the baseline it is given, so
 * both sides must hold the same baseline. The mask bits, the size tables and the read and write
 * sequences must change together.
 */
using MMO.Shared.Simulation;
using System;

namespace MMO.Shared.Protocol;

/// <summary>
/// Typed snapshot deltas against a baseline. A set mask bit includes its field contiguously
/// in ascending bit order after the 12-byte player, 10-byte NPC or 6-byte effect header.
/// Receivers reject unknown mask bits, short, trailing, invalid or mismatched records.
/// </summary>
public static class SnapshotDeltaCodec
{
    /// <summary>
    /// All 32 bits count as valid player fields, which matches the 32 fields listed in the player
    /// change-mask, size, write and read sequences. The unknown-bit test in GetPlayerDeltaWireSize
    /// therefore passes every player mask, and the exact-length comparison in the readers is the
    /// check that applies to player deltas.
    /// </summary>
    private const uint PlayerValidMask = uint.MaxValue;
    /// <summary>
    /// Sets every bit from zero up to and including the Flags field's bit. Worked case: if Flags
    /// sat at bit 12, 1 &lt;&lt; 13 is 8192, and subtracting one gives 8191, which is bits 0 to 12.
    /// A mask with any bit above Flags makes GetNpcDeltaWireSize return 0. A field added after
    /// Flags has to be reflected in this expression.
    /// </summary>
    private const ushort NpcValidMask = (ushort)((1 << ((int)NpcSnapshotDeltaField.Flags + 1)) - 1);
    /// <summary>
    /// Same construction keyed on EndTick, the last field the area-effect sequences handle. Bits
    /// above it make GetAreaEffectDeltaWireSize return 0, and the reader's exact-length check then
    /// rejects the delta.
    /// </summary>
    private const ushort AreaEffectValidMask =
        (ushort)((1 << ((int)AreaEffectDeltaField.EndTick + 1)) - 1);

    /// <summary>
    /// Peeks at the identity of a player delta without decoding it, so a receiver can look up the
    /// matching baseline before calling TryReadPlayerDelta. Only the header length is checked here;
    /// the mask and the field bytes are not validated.
    /// </summary>
    public static bool TryReadPlayerIdentity(ReadOnlySpan<byte> source, out ulong connectionId)
    {
        // A source shorter than the header yields 0, the same value as a zero id on the wire, so
        // both cases return false.
        connectionId = source.Length >= WirePrimitives.DeltaHeaderSize
            ? WirePrimitives.ReadUInt64(source, 0)
            : 0;
        // Zero is never a usable identity here: each writer in this class refuses a current
        // snapshot whose id is 0.
        return connectionId != 0;
    }

    /// <summary>
    /// NPC counterpart of TryReadPlayerIdentity. It requires at least the NPC header length and
    /// reads the 64-bit entity id at offset 0.
    /// </summary>
    public static bool TryReadNpcIdentity(ReadOnlySpan<byte> source, out ulong entityId)
    {
        entityId = source.Length >= WirePrimitives.NpcDeltaHeaderSize
            ? WirePrimitives.ReadUInt64(source, 0)
            : 0;
        return entityId != 0;
    }

    /// <summary>
    /// Area-effect counterpart. The identity is a 32-bit effect id read from offset 0, with the
    /// area-effect header length as the minimum.
    /// </summary>
    public static bool TryReadAreaEffectIdentity(ReadOnlySpan<byte> source, out uint effectId)
    {
        effectId = source.Length >= WirePrimitives.AreaEffectDeltaHeaderSize
            ? WirePrimitives.ReadUInt32(source, 0)
            : 0;
        return effectId != 0;
    }

    /// <summary>
    /// Builds the set of fields that differ between the two snapshots, one bit per field, through
    /// the uint Set overload. The result drives the default TryWritePlayerDelta and limits what the
    /// explicit-mask overload may send. Equal snapshots give 0, which still produces a valid
    /// header-only delta of DeltaHeaderSize bytes.
    /// </summary>
    public static uint GetPlayerChangeMask(in PlayerSnapshot current, in PlayerSnapshot baseline)
    {
        var mask = 0u;
        // Each call compares one field and sets the bit whose index is that field's
        // PlayerSnapshotDeltaField value.
        Set(ref mask, (int)PlayerSnapshotDeltaField.LastProcessedInput,
            current.LastProcessedInput != baseline.LastProcessedInput);
        Set(ref mask, (int)PlayerSnapshotDeltaField.PositionX,
            current.PositionXMillimetres != baseline.PositionXMillimetres);
        Set(ref mask, (int)PlayerSnapshotDeltaField.PositionY,
            current.PositionYMillimetres != baseline.PositionYMillimetres);
        Set(ref mask, (int)PlayerSnapshotDeltaField.PositionZ,
            current.PositionZMillimetres != baseline.PositionZMillimetres);
        Set(ref mask, (int)PlayerSnapshotDeltaField.VelocityX,
            current.VelocityXMillimetresPerTick != baseline.VelocityXMillimetresPerTick);
        Set(ref mask, (int)PlayerSnapshotDeltaField.VelocityY,
            current.VelocityYMillimetresPerTick != baseline.VelocityYMillimetresPerTick);
        Set(ref mask, (int)PlayerSnapshotDeltaField.VelocityZ,
            current.VelocityZMillimetresPerTick != baseline.VelocityZMillimetresPerTick);
        Set(ref mask, (int)PlayerSnapshotDeltaField.FacingYaw,
            current.FacingYaw != baseline.FacingYaw);
        Set(ref mask, (int)PlayerSnapshotDeltaField.AimPitch,
            current.AimPitch != baseline.AimPitch);
        Set(ref mask, (int)PlayerSnapshotDeltaField.MovementFlags,
            current.MovementFlags != baseline.MovementFlags);
        Set(ref mask, (int)PlayerSnapshotDeltaField.Health,
            current.Health != baseline.Health);
        Set(ref mask, (int)PlayerSnapshotDeltaField.DashCooldown,
            current.DashCooldownTicks != baseline.DashCooldownTicks);
        Set(ref mask, (int)PlayerSnapshotDeltaField.DashRemaining,
            current.DashTicksRemaining != baseline.DashTicksRemaining);
        Set(ref mask, (int)PlayerSnapshotDeltaField.Invulnerability,
            current.InvulnerabilityTicksRemaining != baseline.InvulnerabilityTicksRemaining);
        Set(ref mask, (int)PlayerSnapshotDeltaField.AbilityActivation,
            current.AbilityActivationId != baseline.AbilityActivationId);
        Set(ref mask, (int)PlayerSnapshotDeltaField.AbilityStart,
            current.AbilityStartTick != baseline.AbilityStartTick);
        Set(ref mask, (int)PlayerSnapshotDeltaField.AbilityYaw,
            current.AbilityYaw != baseline.AbilityYaw);
        // Phase and spatial mode share one bit because AbilityPresentationWire.Pack puts them into
        // a single byte. A change in either one re-sends both.
        Set(ref mask, (int)PlayerSnapshotDeltaField.AbilityPresentation,
            current.AbilityPhase != baseline.AbilityPhase ||
            current.AbilitySpatialMode != baseline.AbilitySpatialMode);
        Set(ref mask, (int)PlayerSnapshotDeltaField.AbilityResult,
            current.AbilityResult != baseline.AbilityResult);
        Set(ref mask, (int)PlayerSnapshotDeltaField.AbilityOriginX,
            current.AbilityOriginXMillimetres != baseline.AbilityOriginXMillimetres);
        Set(ref mask, (int)PlayerSnapshotDeltaField.AbilityOriginY,
            current.AbilityOriginYMillimetres != baseline.AbilityOriginYMillimetres);
        Set(ref mask, (int)PlayerSnapshotDeltaField.AbilityOriginZ,
            current.AbilityOriginZMillimetres != baseline.AbilityOriginZMillimetres);
        Set(ref mask, (int)PlayerSnapshotDeltaField.PortalTraversalSerial,
            current.PortalTraversalSerial != baseline.PortalTraversalSerial);
        Set(ref mask, (int)PlayerSnapshotDeltaField.PortalCooldown,
            current.PortalCooldownTicks != baseline.PortalCooldownTicks);
        Set(ref mask, (int)PlayerSnapshotDeltaField.LastPortalYawDelta,
            current.LastPortalYawDelta != baseline.LastPortalYawDelta);
        // The snapshot property is AbilityId while the field is ActiveAbilityId; the writer sends
        // it as a ushort.
        Set(ref mask, (int)PlayerSnapshotDeltaField.ActiveAbilityId,
            current.AbilityId != baseline.AbilityId);
        Set(ref mask, (int)PlayerSnapshotDeltaField.LastProcessedAbilityCommandId,
            current.LastProcessedAbilityCommandId != baseline.LastProcessedAbilityCommandId);
        Set(ref mask, (int)PlayerSnapshotDeltaField.MoveSpeedMultiplier,
            current.MoveSpeedMultiplierPermille != baseline.MoveSpeedMultiplierPermille);
        Set(ref mask, (int)PlayerSnapshotDeltaField.SlowRemaining,
            current.SlowTicksRemaining != baseline.SlowTicksRemaining);
        Set(ref mask, (int)PlayerSnapshotDeltaField.LastProcessedInteractionRequestId,
            current.LastProcessedInteractionRequestId != baseline.LastProcessedInteractionRequestId);
        Set(ref mask, (int)PlayerSnapshotDeltaField.DashDirectionX,
            current.DashDirectionXMillionths != baseline.DashDirectionXMillionths);
        Set(ref mask, (int)PlayerSnapshotDeltaField.DashDirectionZ,
            current.DashDirectionZMillionths != baseline.DashDirectionZMillionths);
        return mask;
    }

    /// <summary>
    /// Turns a mask into the exact encoded length: the header plus the size of each set field.
    /// Writers size their buffer check from this, and readers compare the incoming length against
    /// it, so each width listed here must match the Write and Read overload used for that field.
    /// Example: a mask with only PositionX and Health set gives DeltaHeaderSize + Int32Size +
    /// UInt16Size.
    /// </summary>
    public static int GetPlayerDeltaWireSize(uint mask)
    {
        // A mask with unknown bits returns 0. That value is below any header length, so an
        // exact-length comparison against it fails.
        if ((mask & ~PlayerValidMask) != 0u)
            return 0;
        // The sum does not depend on order, but the entries follow the same field sequence as the
        // write and read methods, which makes width mismatches easy to spot.
        var size = WirePrimitives.DeltaHeaderSize;
        // Each AddSize entry must use the same width as the Write and Read overload chosen for
        // that field; here LastProcessedInput is a UInt32.
        AddSize(ref size, mask, (int)PlayerSnapshotDeltaField.LastProcessedInput, WirePrimitives.UInt32Size);
        AddSize(ref size, mask, (int)PlayerSnapshotDeltaField.PositionX, WirePrimitives.Int32Size);
        AddSize(ref size, mask, (int)PlayerSnapshotDeltaField.PositionY, WirePrimitives.Int32Size);
        AddSize(ref size, mask, (int)PlayerSnapshotDeltaField.PositionZ, WirePrimitives.Int32Size);
        AddSize(ref size, mask, (int)PlayerSnapshotDeltaField.VelocityX, WirePrimitives.Int16Size);
        AddSize(ref size, mask, (int)PlayerSnapshotDeltaField.VelocityY, WirePrimitives.Int16Size);
        AddSize(ref size, mask, (int)PlayerSnapshotDeltaField.VelocityZ, WirePrimitives.Int16Size);
        AddSize(ref size, mask, (int)PlayerSnapshotDeltaField.FacingYaw, WirePrimitives.UInt16Size);
        AddSize(ref size, mask, (int)PlayerSnapshotDeltaField.AimPitch, WirePrimitives.Int16Size);
        AddSize(ref size, mask, (int)PlayerSnapshotDeltaField.MovementFlags, WirePrimitives.UInt16Size);
        AddSize(ref size, mask, (int)PlayerSnapshotDeltaField.Health, WirePrimitives.UInt16Size);
        AddSize(ref size, mask, (int)PlayerSnapshotDeltaField.DashCooldown, WirePrimitives.UInt16Size);
        AddSize(ref size, mask, (int)PlayerSnapshotDeltaField.DashRemaining, WirePrimitives.UInt16Size);
        AddSize(ref size, mask, (int)PlayerSnapshotDeltaField.Invulnerability, WirePrimitives.UInt16Size);
        AddSize(ref size, mask, (int)PlayerSnapshotDeltaField.AbilityActivation, WirePrimitives.UInt32Size);
        // AbilityStart is the only 64-bit player field.
        AddSize(ref size, mask, (int)PlayerSnapshotDeltaField.AbilityStart, WirePrimitives.UInt64Size);
        AddSize(ref size, mask, (int)PlayerSnapshotDeltaField.AbilityYaw, WirePrimitives.UInt16Size);
        // The packed presentation byte takes one byte no matter which half of it changed.
        AddSize(ref size, mask, (int)PlayerSnapshotDeltaField.AbilityPresentation, WirePrimitives.UInt8Size);
        AddSize(ref size, mask, (int)PlayerSnapshotDeltaField.AbilityResult, WirePrimitives.UInt8Size);
        AddSize(ref size, mask, (int)PlayerSnapshotDeltaField.AbilityOriginX, WirePrimitives.Int32Size);
        AddSize(ref size, mask, (int)PlayerSnapshotDeltaField.AbilityOriginY, WirePrimitives.Int32Size);
        AddSize(ref size, mask, (int)PlayerSnapshotDeltaField.AbilityOriginZ, WirePrimitives.Int32Size);
        AddSize(ref size, mask, (int)PlayerSnapshotDeltaField.PortalTraversalSerial, WirePrimitives.UInt32Size);
        AddSize(ref size, mask, (int)PlayerSnapshotDeltaField.PortalCooldown, WirePrimitives.UInt16Size);
        AddSize(ref size, mask, (int)PlayerSnapshotDeltaField.LastPortalYawDelta, WirePrimitives.Int16Size);
        AddSize(ref size, mask, (int)PlayerSnapshotDeltaField.ActiveAbilityId, WirePrimitives.UInt16Size);
        AddSize(ref size, mask, (int)PlayerSnapshotDeltaField.LastProcessedAbilityCommandId, WirePrimitives.UInt32Size);
        AddSize(ref size, mask, (int)PlayerSnapshotDeltaField.MoveSpeedMultiplier, WirePrimitives.UInt16Size);
        AddSize(ref size, mask, (int)PlayerSnapshotDeltaField.SlowRemaining, WirePrimitives.UInt16Size);
        AddSize(ref size, mask, (int)PlayerSnapshotDeltaField.LastProcessedInteractionRequestId, WirePrimitives.UInt32Size);
        AddSize(ref size, mask, (int)PlayerSnapshotDeltaField.DashDirectionX, WirePrimitives.Int32Size);
        AddSize(ref size, mask, (int)PlayerSnapshotDeltaField.DashDirectionZ, WirePrimitives.Int32Size);
        return size;
    }

    /// <summary>
    /// Convenience form that sends every field that changed, which is the largest mask the explicit
    /// overload accepts.
    /// </summary>
    public static bool TryWritePlayerDelta(Span<byte> destination,
        in PlayerSnapshot current, in PlayerSnapshot baseline, out int bytesWritten)
    {
        return TryWritePlayerDelta(destination, in current, in baseline,
            GetPlayerChangeMask(in current, in baseline), out bytesWritten);
    }

    /// <summary>
    /// Writes the header and the fields selected by includedMask. The mask may leave out changed
    /// fields, but it may not name a field that is equal in both snapshots; such a mask returns
    /// false with nothing written. The call also returns false when the destination is shorter than
    /// GetPlayerDeltaWireSize(includedMask).
    /// </summary>
    public static bool TryWritePlayerDelta(Span<byte> destination,
        in PlayerSnapshot current, in PlayerSnapshot baseline, uint includedMask,
        out int bytesWritten)
    {
        bytesWritten = 0;
        // Rejects any of the following: a zero or mismatched connection id; a movement base on
        // either snapshot that fails HasCanonicalMovementBase; an ability presentation on either
        // snapshot that IsCanonical refuses; any included bit whose field did not change. The
        // baseline tests mirror the ones TryReadPlayerDelta applies to its own baseline.
        if (current.ConnectionId == 0 || current.ConnectionId != baseline.ConnectionId ||
            !HasCanonicalMovementBase(current.MovementFlags) ||
            !HasCanonicalMovementBase(baseline.MovementFlags) ||
            !AbilityPresentationWire.IsCanonical(
                current.AbilityPhase, current.AbilitySpatialMode) ||
            !AbilityPresentationWire.IsCanonical(
                baseline.AbilityPhase, baseline.AbilitySpatialMode) ||
            (includedMask & ~GetPlayerChangeMask(in current, in baseline)) != 0)
        {
            return false;
        }
        // The size is computed before anything is written. A destination that is too small
        // therefore returns false with bytesWritten still 0 and the buffer untouched.
        var size = GetPlayerDeltaWireSize(includedMask);
        if (destination.Length < size)
            return false;
        // Header layout: the connection id as a UInt64 at offset 0, then the mask as a UInt32 at
        // offset 8.
        WirePrimitives.WriteUInt64(destination, 0, current.ConnectionId);
        WirePrimitives.WriteUInt32(destination, 8, includedMask);
        // Fields start right after the header. Each Write call below advances offset only when its
        // bit is set, so the set fields lie contiguously in this order, and TryReadPlayerDelta
        // must consume them in the same order.
        var offset = WirePrimitives.DeltaHeaderSize;
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.LastProcessedInput,
            current.LastProcessedInput);
        // Positions go out as 32-bit integers and velocities as 16-bit values, matching the widths
        // in GetPlayerDeltaWireSize.
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.PositionX,
            current.PositionXMillimetres);
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.PositionY,
            current.PositionYMillimetres);
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.PositionZ,
            current.PositionZMillimetres);
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.VelocityX,
            current.VelocityXMillimetresPerTick);
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.VelocityY,
            current.VelocityYMillimetresPerTick);
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.VelocityZ,
            current.VelocityZMillimetresPerTick);
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.FacingYaw,
            current.FacingYaw);
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.AimPitch,
            current.AimPitch);
        // MovementFlags is sent as its ushort value, and the reader casts it back to
        // MovementStateFlags.
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.MovementFlags,
            (ushort)current.MovementFlags);
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.Health,
            current.Health);
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.DashCooldown,
            current.DashCooldownTicks);
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.DashRemaining,
            current.DashTicksRemaining);
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.Invulnerability,
            current.InvulnerabilityTicksRemaining);
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.AbilityActivation,
            current.AbilityActivationId);
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.AbilityStart,
            current.AbilityStartTick);
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.AbilityYaw,
            current.AbilityYaw);
        // Phase and spatial mode go out as one packed byte. Both snapshots passed the canonical
        // check above, so Pack receives a pair that IsCanonical accepted.
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.AbilityPresentation,
            AbilityPresentationWire.Pack(current.AbilityPhase, current.AbilitySpatialMode));
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.AbilityResult,
            (byte)current.AbilityResult);
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.AbilityOriginX,
            current.AbilityOriginXMillimetres);
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.AbilityOriginY,
            current.AbilityOriginYMillimetres);
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.AbilityOriginZ,
            current.AbilityOriginZMillimetres);
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.PortalTraversalSerial,
            current.PortalTraversalSerial);
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.PortalCooldown,
            current.PortalCooldownTicks);
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.LastPortalYawDelta,
            current.LastPortalYawDelta);
        // AbilityId is narrowed to ushort on the wire, matching the UInt16Size entry for
        // ActiveAbilityId.
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.ActiveAbilityId,
            (ushort)current.AbilityId);
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.LastProcessedAbilityCommandId,
            current.LastProcessedAbilityCommandId);
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.MoveSpeedMultiplier,
            current.MoveSpeedMultiplierPermille);
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.SlowRemaining,
            current.SlowTicksRemaining);
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.LastProcessedInteractionRequestId,
            current.LastProcessedInteractionRequestId);
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.DashDirectionX,
            current.DashDirectionXMillionths);
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.DashDirectionZ,
            current.DashDirectionZMillionths);
        // bytesWritten reports the final offset even when the comparison on the next line fails.
        bytesWritten = offset;
        // Cross-checks the write sequence against the size table. If a field's Write overload and
        // its AddSize entry used different widths, offset would differ from size and the call
        // would return false.
        return offset == size;
    }

    /// <summary>
    /// Field-only player-delta writer. Writes the included fields starting at offset zero,
    /// without the 12-byte identity and mask header.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    internal static bool TryWritePlayerDeltaFields(Span<byte> destination,
        in PlayerSnapshot current, in PlayerSnapshot baseline, uint includedMask,
        out int bytesWritten)
    {
        bytesWritten = 0;
        // Same preconditions as TryWritePlayerDelta. Neither the connection id nor includedMask is
        // written here, so the caller has to convey both some other way.
        if (current.ConnectionId == 0 || current.ConnectionId != baseline.ConnectionId ||
            !HasCanonicalMovementBase(current.MovementFlags) ||
            !HasCanonicalMovementBase(baseline.MovementFlags) ||
            !AbilityPresentationWire.IsCanonical(
                current.AbilityPhase, current.AbilitySpatialMode) ||
            !AbilityPresentationWire.IsCanonical(
                baseline.AbilityPhase, baseline.AbilitySpatialMode) ||
            (includedMask & ~GetPlayerChangeMask(in current, in baseline)) != 0)
        {
            return false;
        }
        // The body length is the full wire size minus the header. Example: an includedMask with
        // only LastProcessedInput set gives UInt32Size.
        var size = GetPlayerDeltaWireSize(includedMask) - WirePrimitives.DeltaHeaderSize;
        // GetPlayerDeltaWireSize returns 0 for a rejected mask, which would make size negative
        // here; that case becomes a false return.
        if (size < 0 || destination.Length < size)
            return false;
        // Offsets are relative to the start of the field block, because no header precedes it.
        var offset = 0;
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.LastProcessedInput,
            current.LastProcessedInput);
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.PositionX,
            current.PositionXMillimetres);
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.PositionY,
            current.PositionYMillimetres);
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.PositionZ,
            current.PositionZMillimetres);
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.VelocityX,
            current.VelocityXMillimetresPerTick);
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.VelocityY,
            current.VelocityYMillimetresPerTick);
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.VelocityZ,
            current.VelocityZMillimetresPerTick);
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.FacingYaw,
            current.FacingYaw);
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.AimPitch,
            current.AimPitch);
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.MovementFlags,
            (ushort)current.MovementFlags);
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.Health,
            current.Health);
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.DashCooldown,
            current.DashCooldownTicks);
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.DashRemaining,
            current.DashTicksRemaining);
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.Invulnerability,
            current.InvulnerabilityTicksRemaining);
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.AbilityActivation,
            current.AbilityActivationId);
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.AbilityStart,
            current.AbilityStartTick);
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.AbilityYaw,
            current.AbilityYaw);
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.AbilityPresentation,
            AbilityPresentationWire.Pack(current.AbilityPhase, current.AbilitySpatialMode));
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.AbilityResult,
            (byte)current.AbilityResult);
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.AbilityOriginX,
            current.AbilityOriginXMillimetres);
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.AbilityOriginY,
            current.AbilityOriginYMillimetres);
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.AbilityOriginZ,
            current.AbilityOriginZMillimetres);
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.PortalTraversalSerial,
            current.PortalTraversalSerial);
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.PortalCooldown,
            current.PortalCooldownTicks);
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.LastPortalYawDelta,
            current.LastPortalYawDelta);
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.ActiveAbilityId,
            (ushort)current.AbilityId);
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.LastProcessedAbilityCommandId,
            current.LastProcessedAbilityCommandId);
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.MoveSpeedMultiplier,
            current.MoveSpeedMultiplierPermille);
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.SlowRemaining,
            current.SlowTicksRemaining);
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.LastProcessedInteractionRequestId,
            current.LastProcessedInteractionRequestId);
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.DashDirectionX,
            current.DashDirectionXMillionths);
        Write(ref offset, destination, includedMask, (int)PlayerSnapshotDeltaField.DashDirectionZ,
            current.DashDirectionZMillionths);
        bytesWritten = offset;
        // Same consistency check as the full writer, measured against the header-less size.
        return offset == size;
    }

    /// <summary>
    /// Decodes a full player delta against baseline and stamps the result with serverTick rather
    /// than any tick from the wire or the baseline. Each absent field is copied from baseline, so
    /// the caller must supply the same baseline the sender used. Returns false on a short header,
    /// an id mismatch, a non-canonical baseline, a wrong length, an invalid presentation byte or
    /// non-canonical decoded movement flags.
    /// </summary>
    public static bool TryReadPlayerDelta(ReadOnlySpan<byte> source, ulong serverTick,
        in PlayerSnapshot baseline, out PlayerSnapshot snapshot)
    {
        // snapshot stays default on every early false return.
        snapshot = default;
        // The id comparison pairs the delta with the right baseline. A baseline whose movement
        // base or presentation is non-canonical is refused before any field is read.
        if (source.Length < WirePrimitives.DeltaHeaderSize ||
            !HasCanonicalMovementBase(baseline.MovementFlags) ||
            !AbilityPresentationWire.IsCanonical(
                baseline.AbilityPhase, baseline.AbilitySpatialMode) ||
            WirePrimitives.ReadUInt64(source, 0) != baseline.ConnectionId)
        {
            return false;
        }
        // The mask sits at offset 8, right after the UInt64 connection id.
        var mask = WirePrimitives.ReadUInt32(source, 8);
        // Exact equality rejects both truncated and trailing bytes. After this check, every Read
        // below stays inside source, because each one consumes exactly the width
        // GetPlayerDeltaWireSize counted for its bit.
        if (source.Length != GetPlayerDeltaWireSize(mask))
            return false;
        var offset = WirePrimitives.DeltaHeaderSize;
        // Each Read either consumes the next field from the wire or returns the baseline value,
        // consuming no bytes.
        var input = Read(source, ref offset, mask,
            (int)PlayerSnapshotDeltaField.LastProcessedInput, baseline.LastProcessedInput);
        var x = Read(source, ref offset, mask, (int)PlayerSnapshotDeltaField.PositionX,
            baseline.PositionXMillimetres);
        var y = Read(source, ref offset, mask, (int)PlayerSnapshotDeltaField.PositionY,
            baseline.PositionYMillimetres);
        var z = Read(source, ref offset, mask, (int)PlayerSnapshotDeltaField.PositionZ,
            baseline.PositionZMillimetres);
        var vx = Read(source, ref offset, mask, (int)PlayerSnapshotDeltaField.VelocityX,
            baseline.VelocityXMillimetresPerTick);
        var vy = Read(source, ref offset, mask, (int)PlayerSnapshotDeltaField.VelocityY,
            baseline.VelocityYMillimetresPerTick);
        var vz = Read(source, ref offset, mask, (int)PlayerSnapshotDeltaField.VelocityZ,
            baseline.VelocityZMillimetresPerTick);
        var yaw = Read(source, ref offset, mask, (int)PlayerSnapshotDeltaField.FacingYaw,
            baseline.FacingYaw);
        var pitch = Read(source, ref offset, mask, (int)PlayerSnapshotDeltaField.AimPitch,
            baseline.AimPitch);
        // The ushort is cast back to MovementStateFlags. Its canonical form is checked only after
        // the full snapshot is built.
        var flags = (MovementStateFlags)Read(source, ref offset, mask,
            (int)PlayerSnapshotDeltaField.MovementFlags, (ushort)baseline.MovementFlags);
        var health = Read(source, ref offset, mask, (int)PlayerSnapshotDeltaField.Health,
            baseline.Health);
        var dashCooldown = Read(source, ref offset, mask,
            (int)PlayerSnapshotDeltaField.DashCooldown, baseline.DashCooldownTicks);
        var dashRemaining = Read(source, ref offset, mask,
            (int)PlayerSnapshotDeltaField.DashRemaining, baseline.DashTicksRemaining);
        var invulnerability = Read(source, ref offset, mask,
            (int)PlayerSnapshotDeltaField.Invulnerability, baseline.InvulnerabilityTicksRemaining);
        var abilityActivation = Read(source, ref offset, mask,
            (int)PlayerSnapshotDeltaField.AbilityActivation, baseline.AbilityActivationId);
        var abilityStart = Read(source, ref offset, mask,
            (int)PlayerSnapshotDeltaField.AbilityStart, baseline.AbilityStartTick);
        var abilityYaw = Read(source, ref offset, mask,
            (int)PlayerSnapshotDeltaField.AbilityYaw, baseline.AbilityYaw);
        // When the bit is clear, the baseline pair is packed and then unpacked, so both paths go
        // through TryUnpack. A set bit carrying a byte that TryUnpack rejects makes the whole
        // delta fail, and snapshot stays default.
        if (!AbilityPresentationWire.TryUnpack(Read(source, ref offset, mask,
                (int)PlayerSnapshotDeltaField.AbilityPresentation,
                AbilityPresentationWire.Pack(baseline.AbilityPhase,
                    baseline.AbilitySpatialMode)), out var abilityPhase,
            out var spatialMode))
        {
            return false;
        }
        // AbilityResult travels as one byte and is cast back to the AbilityResult type.
        var abilityResult = (AbilityResult)Read(source, ref offset, mask,
            (int)PlayerSnapshotDeltaField.AbilityResult, (byte)baseline.AbilityResult);
        var originX = Read(source, ref offset, mask,
            (int)PlayerSnapshotDeltaField.AbilityOriginX, baseline.AbilityOriginXMillimetres);
        var originY = Read(source, ref offset, mask,
            (int)PlayerSnapshotDeltaField.AbilityOriginY, baseline.AbilityOriginYMillimetres);
        var originZ = Read(source, ref offset, mask,
            (int)PlayerSnapshotDeltaField.AbilityOriginZ, baseline.AbilityOriginZMillimetres);
        var portalSerial = Read(source, ref offset, mask,
            (int)PlayerSnapshotDeltaField.PortalTraversalSerial, baseline.PortalTraversalSerial);
        var portalCooldown = Read(source, ref offset, mask,
            (int)PlayerSnapshotDeltaField.PortalCooldown, baseline.PortalCooldownTicks);
        var portalYaw = Read(source, ref offset, mask,
            (int)PlayerSnapshotDeltaField.LastPortalYawDelta, baseline.LastPortalYawDelta);
        // The ushort is cast back to AbilityId, mirroring the narrowing in the writer.
        var ability = (AbilityId)Read(source, ref offset, mask,
            (int)PlayerSnapshotDeltaField.ActiveAbilityId, (ushort)baseline.AbilityId);
        var lastAbilityCommand = Read(source, ref offset, mask,
            (int)PlayerSnapshotDeltaField.LastProcessedAbilityCommandId,
            baseline.LastProcessedAbilityCommandId);
        var moveSpeed = Read(source, ref offset, mask,
            (int)PlayerSnapshotDeltaField.MoveSpeedMultiplier, baseline.MoveSpeedMultiplierPermille);
        var slowTicks = Read(source, ref offset, mask,
            (int)PlayerSnapshotDeltaField.SlowRemaining, baseline.SlowTicksRemaining);
        var lastInteraction = Read(source, ref offset, mask,
            (int)PlayerSnapshotDeltaField.LastProcessedInteractionRequestId,
            baseline.LastProcessedInteractionRequestId);
        var dashDirectionX = Read(source, ref offset, mask,
            (int)PlayerSnapshotDeltaField.DashDirectionX, baseline.DashDirectionXMillionths);
        var dashDirectionZ = Read(source, ref offset, mask,
            (int)PlayerSnapshotDeltaField.DashDirectionZ, baseline.DashDirectionZMillionths);
        // Argument order follows the PlayerSnapshot constructor, not the wire order: spatialMode
        // and the dash direction come after lastInteraction. The connection id comes from
        // baseline, which the header id already matched.
        snapshot = new PlayerSnapshot(serverTick, baseline.ConnectionId, input,
            x, y, z, vx, vy, vz, yaw, pitch, flags, health, dashCooldown, dashRemaining,
            invulnerability, abilityActivation, abilityStart, abilityYaw,
            abilityPhase, abilityResult, originX, originY, originZ, portalSerial,
            portalCooldown, portalYaw, ability, lastAbilityCommand, moveSpeed, slowTicks,
            lastInteraction, spatialMode, dashDirectionX, dashDirectionZ);
        // offset equals source.Length whenever the Read widths agree with the size table. Movement
        // flags are checked on the decoded result because the delta may carry new flags that fail
        // HasCanonicalMovementBase. On that false return, snapshot still holds the decoded value.
        return offset == source.Length && HasCanonicalMovementBase(snapshot.MovementFlags);
    }

    /// <summary>
    /// Field-only player-delta reader. The mask and baseline are supplied by the caller;
    /// the source holds only the included fields, without the 12-byte header.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    internal static bool TryReadPlayerDeltaFields(ReadOnlySpan<byte> source, uint mask,
        ulong serverTick, in PlayerSnapshot baseline, out PlayerSnapshot snapshot)
    {
        // Starts as default so that early false returns leave no partial result.
        snapshot = default;
        // The caller-supplied mask fixes the expected body length. A mask rejected by
        // GetPlayerDeltaWireSize gives a negative size and fails.
        var size = GetPlayerDeltaWireSize(mask) - WirePrimitives.DeltaHeaderSize;
        // No connection id is read or checked here. The result takes its id from baseline, so the
        // caller is responsible for pairing the mask, the bytes and the baseline.
        if (size < 0 || source.Length != size ||
            !HasCanonicalMovementBase(baseline.MovementFlags) ||
            !AbilityPresentationWire.IsCanonical(
                baseline.AbilityPhase, baseline.AbilitySpatialMode))
        {
            return false;
        }
        // Offsets start at zero because source holds only the field block.
        var offset = 0;
        var input = Read(source, ref offset, mask,
            (int)PlayerSnapshotDeltaField.LastProcessedInput, baseline.LastProcessedInput);
        var x = Read(source, ref offset, mask, (int)PlayerSnapshotDeltaField.PositionX,
            baseline.PositionXMillimetres);
        var y = Read(source, ref offset, mask, (int)PlayerSnapshotDeltaField.PositionY,
            baseline.PositionYMillimetres);
        var z = Read(source, ref offset, mask, (int)PlayerSnapshotDeltaField.PositionZ,
            baseline.PositionZMillimetres);
        var vx = Read(source, ref offset, mask, (int)PlayerSnapshotDeltaField.VelocityX,
            baseline.VelocityXMillimetresPerTick);
        var vy = Read(source, ref offset, mask, (int)PlayerSnapshotDeltaField.VelocityY,
            baseline.VelocityYMillimetresPerTick);
        var vz = Read(source, ref offset, mask, (int)PlayerSnapshotDeltaField.VelocityZ,
            baseline.VelocityZMillimetresPerTick);
        var yaw = Read(source, ref offset, mask, (int)PlayerSnapshotDeltaField.FacingYaw,
            baseline.FacingYaw);
        var pitch = Read(source, ref offset, mask, (int)PlayerSnapshotDeltaField.AimPitch,
            baseline.AimPitch);
        var flags = (MovementStateFlags)Read(source, ref offset, mask,
            (int)PlayerSnapshotDeltaField.MovementFlags, (ushort)baseline.MovementFlags);
        var health = Read(source, ref offset, mask, (int)PlayerSnapshotDeltaField.Health,
            baseline.Health);
        var dashCooldown = Read(source, ref offset, mask,
            (int)PlayerSnapshotDeltaField.DashCooldown, baseline.DashCooldownTicks);
        var dashRemaining = Read(source, ref offset, mask,
            (int)PlayerSnapshotDeltaField.DashRemaining, baseline.DashTicksRemaining);
        var invulnerability = Read(source, ref offset, mask,
            (int)PlayerSnapshotDeltaField.Invulnerability, baseline.InvulnerabilityTicksRemaining);
        var abilityActivation = Read(source, ref offset, mask,
            (int)PlayerSnapshotDeltaField.AbilityActivation, baseline.AbilityActivationId);
        var abilityStart = Read(source, ref offset, mask,
            (int)PlayerSnapshotDeltaField.AbilityStart, baseline.AbilityStartTick);
        var abilityYaw = Read(source, ref offset, mask,
            (int)PlayerSnapshotDeltaField.AbilityYaw, baseline.AbilityYaw);
        // Same presentation unpacking as the full reader; an invalid packed byte fails the call.
        if (!AbilityPresentationWire.TryUnpack(Read(source, ref offset, mask,
                (int)PlayerSnapshotDeltaField.AbilityPresentation,
                AbilityPresentationWire.Pack(baseline.AbilityPhase,
                    baseline.AbilitySpatialMode)), out var abilityPhase,
            out var spatialMode))
        {
            return false;
        }
        var abilityResult = (AbilityResult)Read(source, ref offset, mask,
            (int)PlayerSnapshotDeltaField.AbilityResult, (byte)baseline.AbilityResult);
        var originX = Read(source, ref offset, mask,
            (int)PlayerSnapshotDeltaField.AbilityOriginX, baseline.AbilityOriginXMillimetres);
        var originY = Read(source, ref offset, mask,
            (int)PlayerSnapshotDeltaField.AbilityOriginY, baseline.AbilityOriginYMillimetres);
        var originZ = Read(source, ref offset, mask,
            (int)PlayerSnapshotDeltaField.AbilityOriginZ, baseline.AbilityOriginZMillimetres);
        var portalSerial = Read(source, ref offset, mask,
            (int)PlayerSnapshotDeltaField.PortalTraversalSerial, baseline.PortalTraversalSerial);
        var portalCooldown = Read(source, ref offset, mask,
            (int)PlayerSnapshotDeltaField.PortalCooldown, baseline.PortalCooldownTicks);
        var portalYaw = Read(source, ref offset, mask,
            (int)PlayerSnapshotDeltaField.LastPortalYawDelta, baseline.LastPortalYawDelta);
        var ability = (AbilityId)Read(source, ref offset, mask,
            (int)PlayerSnapshotDeltaField.ActiveAbilityId, (ushort)baseline.AbilityId);
        var lastAbilityCommand = Read(source, ref offset, mask,
            (int)PlayerSnapshotDeltaField.LastProcessedAbilityCommandId,
            baseline.LastProcessedAbilityCommandId);
        var moveSpeed = Read(source, ref offset, mask,
            (int)PlayerSnapshotDeltaField.MoveSpeedMultiplier, baseline.MoveSpeedMultiplierPermille);
        var slowTicks = Read(source, ref offset, mask,
            (int)PlayerSnapshotDeltaField.SlowRemaining, baseline.SlowTicksRemaining);
        var lastInteraction = Read(source, ref offset, mask,
            (int)PlayerSnapshotDeltaField.LastProcessedInteractionRequestId,
            baseline.LastProcessedInteractionRequestId);
        var dashDirectionX = Read(source, ref offset, mask,
            (int)PlayerSnapshotDeltaField.DashDirectionX, baseline.DashDirectionXMillionths);
        var dashDirectionZ = Read(source, ref offset, mask,
            (int)PlayerSnapshotDeltaField.DashDirectionZ, baseline.DashDirectionZMillionths);
        snapshot = new PlayerSnapshot(serverTick, baseline.ConnectionId, input,
            x, y, z, vx, vy, vz, yaw, pitch, flags, health, dashCooldown, dashRemaining,
            invulnerability, abilityActivation, abilityStart, abilityYaw,
            abilityPhase, abilityResult, originX, originY, originZ, portalSerial,
            portalCooldown, portalYaw, ability, lastAbilityCommand, moveSpeed, slowTicks,
            lastInteraction, spatialMode, dashDirectionX, dashDirectionZ);
        // Same final checks as TryReadPlayerDelta, with the same populated snapshot on a flags
        // failure.
        return offset == source.Length && HasCanonicalMovementBase(snapshot.MovementFlags);
    }

    /// <summary>
    /// Accepts flags only if MovementBaseState treats them as canonical and CombatLabArena reports
    /// the handle extracted from them as valid. Player deltas apply it to both snapshots before
    /// writing, and to the baseline and the decoded result when reading.
    /// </summary>
    private static bool HasCanonicalMovementBase(MovementStateFlags flags) =>
        MovementBaseState.IsCanonical(flags) &&
        CombatLabArena.IsValidMovementBaseHandle(MovementBaseState.GetHandle(flags));

    /// <summary>
    /// NPC equivalent of GetPlayerChangeMask, over 13 fields in a 16-bit mask. Unlike the player
    /// mask, it has no bit that covers two values.
    /// </summary>
    public static ushort GetNpcChangeMask(in NpcSnapshot current, in NpcSnapshot baseline)
    {
        ushort mask = 0;
        Set(ref mask, (int)NpcSnapshotDeltaField.PositionX, current.PositionXMillimetres != baseline.PositionXMillimetres);
        Set(ref mask, (int)NpcSnapshotDeltaField.PositionY, current.PositionYMillimetres != baseline.PositionYMillimetres);
        Set(ref mask, (int)NpcSnapshotDeltaField.PositionZ, current.PositionZMillimetres != baseline.PositionZMillimetres);
        Set(ref mask, (int)NpcSnapshotDeltaField.VelocityX, current.VelocityXMillimetresPerTick != baseline.VelocityXMillimetresPerTick);
        Set(ref mask, (int)NpcSnapshotDeltaField.VelocityY, current.VelocityYMillimetresPerTick != baseline.VelocityYMillimetresPerTick);
        Set(ref mask, (int)NpcSnapshotDeltaField.VelocityZ, current.VelocityZMillimetresPerTick != baseline.VelocityZMillimetresPerTick);
        Set(ref mask, (int)NpcSnapshotDeltaField.FacingYaw, current.FacingYaw != baseline.FacingYaw);
        Set(ref mask, (int)NpcSnapshotDeltaField.Health, current.Health != baseline.Health);
        Set(ref mask, (int)NpcSnapshotDeltaField.MaximumHealth, current.MaximumHealth != baseline.MaximumHealth);
        Set(ref mask, (int)NpcSnapshotDeltaField.MoveSpeedMultiplier, current.MoveSpeedMultiplierPermille != baseline.MoveSpeedMultiplierPermille);
        Set(ref mask, (int)NpcSnapshotDeltaField.Archetype, current.Archetype != baseline.Archetype);
        Set(ref mask, (int)NpcSnapshotDeltaField.InteractionKind, current.InteractionKind != baseline.InteractionKind);
        Set(ref mask, (int)NpcSnapshotDeltaField.Flags, current.Flags != baseline.Flags);
        return mask;
    }

    /// <summary>
    /// Header plus each set NPC field. Worked case: an NPC whose X and Z positions changed gives
    /// NpcDeltaHeaderSize + 2 × Int32Size.
    /// </summary>
    public static int GetNpcDeltaWireSize(ushort mask)
    {
        // Bits above Flags produce 0. A source already at least NpcDeltaHeaderSize long cannot
        // equal that, so TryReadNpcDelta rejects such masks.
        if ((mask & ~NpcValidMask) != 0)
            return 0;
        var size = WirePrimitives.NpcDeltaHeaderSize;
        AddSize(ref size, mask, (int)NpcSnapshotDeltaField.PositionX, WirePrimitives.Int32Size);
        AddSize(ref size, mask, (int)NpcSnapshotDeltaField.PositionY, WirePrimitives.Int32Size);
        AddSize(ref size, mask, (int)NpcSnapshotDeltaField.PositionZ, WirePrimitives.Int32Size);
        AddSize(ref size, mask, (int)NpcSnapshotDeltaField.VelocityX, WirePrimitives.Int16Size);
        AddSize(ref size, mask, (int)NpcSnapshotDeltaField.VelocityY, WirePrimitives.Int16Size);
        AddSize(ref size, mask, (int)NpcSnapshotDeltaField.VelocityZ, WirePrimitives.Int16Size);
        AddSize(ref size, mask, (int)NpcSnapshotDeltaField.FacingYaw, WirePrimitives.UInt16Size);
        AddSize(ref size, mask, (int)NpcSnapshotDeltaField.Health, WirePrimitives.UInt16Size);
        AddSize(ref size, mask, (int)NpcSnapshotDeltaField.MaximumHealth, WirePrimitives.UInt16Size);
        AddSize(ref size, mask, (int)NpcSnapshotDeltaField.MoveSpeedMultiplier, WirePrimitives.UInt16Size);
        // Archetype and InteractionKind are one byte each on the wire.
        AddSize(ref size, mask, (int)NpcSnapshotDeltaField.Archetype, WirePrimitives.UInt8Size);
        AddSize(ref size, mask, (int)NpcSnapshotDeltaField.InteractionKind, WirePrimitives.UInt8Size);
        AddSize(ref size, mask, (int)NpcSnapshotDeltaField.Flags, WirePrimitives.UInt16Size);
        return size;
    }

    /// <summary>
    /// Writes every changed NPC field. Unlike the player writer, there is no explicit-mask overload
    /// and no canonical-state check, only the identity test.
    /// </summary>
    public static bool TryWriteNpcDelta(Span<byte> destination, in NpcSnapshot current, in NpcSnapshot baseline, out int bytesWritten)
    {
        bytesWritten = 0;
        // A zero id, or a baseline for a different entity, returns false with nothing written.
        if (current.EntityId == 0 || current.EntityId != baseline.EntityId) return false;
        var fields = GetNpcChangeMask(current, baseline);
        var size = GetNpcDeltaWireSize(fields);
        // bytesWritten stays 0 when the buffer is too small.
        if (destination.Length < size) return false;
        // NPC header: the UInt64 entity id at offset 0, then the UInt16 mask right after it at
        // offset UInt64Size.
        WirePrimitives.WriteUInt64(destination, 0, current.EntityId);
        WirePrimitives.WriteUInt16(destination, WirePrimitives.UInt64Size, fields);
        // NPC fields start after the NPC header. The Write calls run in the same order as the
        // Reads in TryReadNpcDelta.
        var offset = WirePrimitives.NpcDeltaHeaderSize;
        Write(ref offset, destination, fields, (int)NpcSnapshotDeltaField.PositionX, current.PositionXMillimetres);
        Write(ref offset, destination, fields, (int)NpcSnapshotDeltaField.PositionY, current.PositionYMillimetres);
        Write(ref offset, destination, fields, (int)NpcSnapshotDeltaField.PositionZ, current.PositionZMillimetres);
        Write(ref offset, destination, fields, (int)NpcSnapshotDeltaField.VelocityX, current.VelocityXMillimetresPerTick);
        Write(ref offset, destination, fields, (int)NpcSnapshotDeltaField.VelocityY, current.VelocityYMillimetresPerTick);
        Write(ref offset, destination, fields, (int)NpcSnapshotDeltaField.VelocityZ, current.VelocityZMillimetresPerTick);
        Write(ref offset, destination, fields, (int)NpcSnapshotDeltaField.FacingYaw, current.FacingYaw);
        Write(ref offset, destination, fields, (int)NpcSnapshotDeltaField.Health, current.Health);
        Write(ref offset, destination, fields, (int)NpcSnapshotDeltaField.MaximumHealth, current.MaximumHealth);
        Write(ref offset, destination, fields, (int)NpcSnapshotDeltaField.MoveSpeedMultiplier, current.MoveSpeedMultiplierPermille);
        // Enum fields are narrowed to their wire widths: byte for Archetype and InteractionKind,
        // and ushort for Flags. These casts select the byte and ushort Write overloads.
        Write(ref offset, destination, fields, (int)NpcSnapshotDeltaField.Archetype, (byte)current.Archetype);
        Write(ref offset, destination, fields, (int)NpcSnapshotDeltaField.InteractionKind, (byte)current.InteractionKind);
        Write(ref offset, destination, fields, (int)NpcSnapshotDeltaField.Flags, (ushort)current.Flags);
        bytesWritten = offset;
        // Catches a width mismatch between these Write calls and GetNpcDeltaWireSize.
        return offset == size;
    }

    /// <summary>
    /// Decodes an NPC delta. The identity must equal baseline.EntityId, the length must equal the
    /// mask's wire size exactly, and absent fields come from baseline. The result is stamped with
    /// serverTick, and snapshot stays default on early false returns.
    /// </summary>
    public static bool TryReadNpcDelta(ReadOnlySpan<byte> source, ulong serverTick,
        in NpcSnapshot baseline, out NpcSnapshot snapshot)
    {
        snapshot = default;
        if (source.Length < WirePrimitives.NpcDeltaHeaderSize ||
            WirePrimitives.ReadUInt64(source, 0) != baseline.EntityId)
        {
            return false;
        }
        // The mask is read from just after the 64-bit entity id.
        var mask = WirePrimitives.ReadUInt16(source, WirePrimitives.UInt64Size);
        // Unknown mask bits give a size of 0, and missing or trailing bytes give a different size;
        // both cases return false.
        if (source.Length != GetNpcDeltaWireSize(mask)) return false;
        // Reading starts after the header, and each Read consumes only the fields whose bits are
        // set.
        var offset = WirePrimitives.NpcDeltaHeaderSize;
        var x = Read(source, ref offset, mask, (int)NpcSnapshotDeltaField.PositionX, baseline.PositionXMillimetres);
        var y = Read(source, ref offset, mask, (int)NpcSnapshotDeltaField.PositionY, baseline.PositionYMillimetres);
        var z = Read(source, ref offset, mask, (int)NpcSnapshotDeltaField.PositionZ, baseline.PositionZMillimetres);
        var vx = Read(source, ref offset, mask, (int)NpcSnapshotDeltaField.VelocityX, baseline.VelocityXMillimetresPerTick);
        var vy = Read(source, ref offset, mask, (int)NpcSnapshotDeltaField.VelocityY, baseline.VelocityYMillimetresPerTick);
        var vz = Read(source, ref offset, mask, (int)NpcSnapshotDeltaField.VelocityZ, baseline.VelocityZMillimetresPerTick);
        var yaw = Read(source, ref offset, mask, (int)NpcSnapshotDeltaField.FacingYaw, baseline.FacingYaw);
        var health = Read(source, ref offset, mask, (int)NpcSnapshotDeltaField.Health, baseline.Health);
        var maximum = Read(source, ref offset, mask, (int)NpcSnapshotDeltaField.MaximumHealth, baseline.MaximumHealth);
        var speed = Read(source, ref offset, mask, (int)NpcSnapshotDeltaField.MoveSpeedMultiplier, baseline.MoveSpeedMultiplierPermille);
        // The byte and ushort values are cast back to their enum types as read.
        var archetype = (NpcArchetype)Read(source, ref offset, mask, (int)NpcSnapshotDeltaField.Archetype, (byte)baseline.Archetype);
        var interaction = (NpcInteractionKind)Read(source, ref offset, mask, (int)NpcSnapshotDeltaField.InteractionKind, (byte)baseline.InteractionKind);
        var flags = (NpcFlags)Read(source, ref offset, mask, (int)NpcSnapshotDeltaField.Flags, (ushort)baseline.Flags);
        snapshot = new NpcSnapshot(serverTick, baseline.EntityId, x, y, z, vx, vy, vz, yaw, health, maximum, speed, archetype, interaction, flags);
        // Holds when the Read widths agree with GetNpcDeltaWireSize.
        return offset == source.Length;
    }

    /// <summary>
    /// Area-effect change mask over 10 fields, built with the ushort Set overload.
    /// </summary>
    public static ushort GetAreaEffectChangeMask(in AreaEffectSnapshot current, in AreaEffectSnapshot baseline)
    {
        ushort mask = 0;
        Set(ref mask, (int)AreaEffectDeltaField.SourceEntity, current.SourceEntityId != baseline.SourceEntityId);
        Set(ref mask, (int)AreaEffectDeltaField.Activation, current.AbilityActivationId != baseline.AbilityActivationId);
        Set(ref mask, (int)AreaEffectDeltaField.Ability, current.AbilityId != baseline.AbilityId);
        Set(ref mask, (int)AreaEffectDeltaField.Flags, current.Flags != baseline.Flags);
        Set(ref mask, (int)AreaEffectDeltaField.CentreX, current.CentreXMillimetres != baseline.CentreXMillimetres);
        Set(ref mask, (int)AreaEffectDeltaField.CentreY, current.CentreYMillimetres != baseline.CentreYMillimetres);
        Set(ref mask, (int)AreaEffectDeltaField.CentreZ, current.CentreZMillimetres != baseline.CentreZMillimetres);
        Set(ref mask, (int)AreaEffectDeltaField.Radius, current.RadiusMillimetres != baseline.RadiusMillimetres);
        Set(ref mask, (int)AreaEffectDeltaField.StartTick, current.StartTick != baseline.StartTick);
        Set(ref mask, (int)AreaEffectDeltaField.EndTick, current.EndTick != baseline.EndTick);
        return mask;
    }

    /// <summary>
    /// Worked case: an effect whose Radius and EndTick changed encodes as AreaEffectDeltaHeaderSize
    /// + Int32Size + UInt64Size.
    /// </summary>
    public static int GetAreaEffectDeltaWireSize(ushort mask)
    {
        // Bits above EndTick give 0, so the reader's exact-length test fails.
        if ((mask & ~AreaEffectValidMask) != 0) return 0;
        var size = WirePrimitives.AreaEffectDeltaHeaderSize;
        AddSize(ref size, mask, (int)AreaEffectDeltaField.SourceEntity, WirePrimitives.UInt64Size);
        AddSize(ref size, mask, (int)AreaEffectDeltaField.Activation, WirePrimitives.UInt32Size);
        AddSize(ref size, mask, (int)AreaEffectDeltaField.Ability, WirePrimitives.UInt16Size);
        AddSize(ref size, mask, (int)AreaEffectDeltaField.Flags, WirePrimitives.UInt16Size);
        AddSize(ref size, mask, (int)AreaEffectDeltaField.CentreX, WirePrimitives.Int32Size);
        AddSize(ref size, mask, (int)AreaEffectDeltaField.CentreY, WirePrimitives.Int32Size);
        AddSize(ref size, mask, (int)AreaEffectDeltaField.CentreZ, WirePrimitives.Int32Size);
        AddSize(ref size, mask, (int)AreaEffectDeltaField.Radius, WirePrimitives.Int32Size);
        AddSize(ref size, mask, (int)AreaEffectDeltaField.StartTick, WirePrimitives.UInt64Size);
        AddSize(ref size, mask, (int)AreaEffectDeltaField.EndTick, WirePrimitives.UInt64Size);
        return size;
    }

    /// <summary>
    /// Same shape as TryWriteNpcDelta, but with a 32-bit effect id. Every changed field is written,
    /// and a zero or mismatched id returns false with nothing written.
    /// </summary>
    public static bool TryWriteAreaEffectDelta(Span<byte> destination, in AreaEffectSnapshot current, in AreaEffectSnapshot baseline, out int bytesWritten)
    {
        bytesWritten = 0;
        if (current.EffectId == 0 || current.EffectId != baseline.EffectId) return false;
        var fields = GetAreaEffectChangeMask(current, baseline);
        var size = GetAreaEffectDeltaWireSize(fields);
        if (destination.Length < size) return false;
        // Header: the UInt32 effect id at offset 0, then the UInt16 mask at offset UInt32Size.
        WirePrimitives.WriteUInt32(destination, 0, current.EffectId);
        WirePrimitives.WriteUInt16(destination, WirePrimitives.UInt32Size, fields);
        // Field offsets start after the area-effect header.
        var offset = WirePrimitives.AreaEffectDeltaHeaderSize;
        Write(ref offset, destination, fields, (int)AreaEffectDeltaField.SourceEntity, current.SourceEntityId);
        Write(ref offset, destination, fields, (int)AreaEffectDeltaField.Activation, current.AbilityActivationId);
        // AbilityId and Flags are written as ushort values, matching their UInt16Size entries.
        Write(ref offset, destination, fields, (int)AreaEffectDeltaField.Ability, (ushort)current.AbilityId);
        Write(ref offset, destination, fields, (int)AreaEffectDeltaField.Flags, (ushort)current.Flags);
        Write(ref offset, destination, fields, (int)AreaEffectDeltaField.CentreX, current.CentreXMillimetres);
        Write(ref offset, destination, fields, (int)AreaEffectDeltaField.CentreY, current.CentreYMillimetres);
        Write(ref offset, destination, fields, (int)AreaEffectDeltaField.CentreZ, current.CentreZMillimetres);
        Write(ref offset, destination, fields, (int)AreaEffectDeltaField.Radius, current.RadiusMillimetres);
        Write(ref offset, destination, fields, (int)AreaEffectDeltaField.StartTick, current.StartTick);
        Write(ref offset, destination, fields, (int)AreaEffectDeltaField.EndTick, current.EndTick);
        bytesWritten = offset;
        return offset == size;
    }

    /// <summary>
    /// Decodes against baseline with the same identity, exact-length and baseline-fallback rules as
    /// the NPC reader, and stamps the result with serverTick.
    /// </summary>
    public static bool TryReadAreaEffectDelta(ReadOnlySpan<byte> source, ulong serverTick,
        in AreaEffectSnapshot baseline, out AreaEffectSnapshot snapshot)
    {
        snapshot = default;
        if (source.Length < WirePrimitives.AreaEffectDeltaHeaderSize ||
            WirePrimitives.ReadUInt32(source, 0) != baseline.EffectId)
        {
            return false;
        }
        // The mask is read from just after the 32-bit effect id.
        var mask = WirePrimitives.ReadUInt16(source, WirePrimitives.UInt32Size);
        if (source.Length != GetAreaEffectDeltaWireSize(mask)) return false;
        var offset = WirePrimitives.AreaEffectDeltaHeaderSize;
        // The Read calls are constructor arguments, which C# evaluates left to right, so they
        // consume fields in this order. That order must match both the write order and the
        // constructor's parameter order.
        snapshot = new AreaEffectSnapshot(serverTick, baseline.EffectId,
            Read(source, ref offset, mask, (int)AreaEffectDeltaField.SourceEntity, baseline.SourceEntityId),
            Read(source, ref offset, mask, (int)AreaEffectDeltaField.Activation, baseline.AbilityActivationId),
            (AbilityId)Read(source, ref offset, mask, (int)AreaEffectDeltaField.Ability, (ushort)baseline.AbilityId),
            (AreaEffectFlags)Read(source, ref offset, mask, (int)AreaEffectDeltaField.Flags, (ushort)baseline.Flags),
            Read(source, ref offset, mask, (int)AreaEffectDeltaField.CentreX, baseline.CentreXMillimetres),
            Read(source, ref offset, mask, (int)AreaEffectDeltaField.CentreY, baseline.CentreYMillimetres),
            Read(source, ref offset, mask, (int)AreaEffectDeltaField.CentreZ, baseline.CentreZMillimetres),
            Read(source, ref offset, mask, (int)AreaEffectDeltaField.Radius, baseline.RadiusMillimetres),
            Read(source, ref offset, mask, (int)AreaEffectDeltaField.StartTick, baseline.StartTick),
            Read(source, ref offset, mask, (int)AreaEffectDeltaField.EndTick, baseline.EndTick));
        // Holds when the Read widths agree with GetAreaEffectDeltaWireSize.
        return offset == source.Length;
    }

    /// <summary>
    /// Copies a player snapshot with only the server tick replaced. The argument list must follow
    /// the PlayerSnapshot constructor order, in which AbilitySpatialMode and the dash direction
    /// come after LastProcessedInteractionRequestId.
    /// </summary>
    public static PlayerSnapshot Retimestamp(in PlayerSnapshot value, ulong serverTick)
        => new(serverTick, value.ConnectionId, value.LastProcessedInput, value.PositionXMillimetres, value.PositionYMillimetres,
            value.PositionZMillimetres, value.VelocityXMillimetresPerTick, value.VelocityYMillimetresPerTick, value.VelocityZMillimetresPerTick,
            value.FacingYaw, value.AimPitch, value.MovementFlags, value.Health, value.DashCooldownTicks, value.DashTicksRemaining, value.InvulnerabilityTicksRemaining,
            value.AbilityActivationId, value.AbilityStartTick, value.AbilityYaw, value.AbilityPhase, value.AbilityResult,
            value.AbilityOriginXMillimetres, value.AbilityOriginYMillimetres, value.AbilityOriginZMillimetres,
            value.PortalTraversalSerial, value.PortalCooldownTicks, value.LastPortalYawDelta, value.AbilityId,
            value.LastProcessedAbilityCommandId, value.MoveSpeedMultiplierPermille, value.SlowTicksRemaining,
            value.LastProcessedInteractionRequestId, value.AbilitySpatialMode, value.DashDirectionXMillionths, value.DashDirectionZMillionths);

    /// <summary>
    /// NPC form: the same copy with a new tick and every other value passed through.
    /// </summary>
    public static NpcSnapshot Retimestamp(in NpcSnapshot value, ulong serverTick)
        => new(serverTick, value.EntityId, value.PositionXMillimetres, value.PositionYMillimetres, value.PositionZMillimetres,
            value.VelocityXMillimetresPerTick, value.VelocityYMillimetresPerTick, value.VelocityZMillimetresPerTick, value.FacingYaw,
            value.Health, value.MaximumHealth, value.MoveSpeedMultiplierPermille, value.Archetype, value.InteractionKind, value.Flags);

    /// <summary>
    /// Area-effect form: the same copy with a new tick and every other value passed through.
    /// </summary>
    public static AreaEffectSnapshot Retimestamp(in AreaEffectSnapshot value, ulong serverTick)
        => new(serverTick, value.EffectId, value.SourceEntityId, value.AbilityActivationId, value.AbilityId, value.Flags,
            value.CentreXMillimetres, value.CentreYMillimetres, value.CentreZMillimetres, value.RadiusMillimetres, value.StartTick, value.EndTick);

    /// <summary>
    /// Sets one bit of a 32-bit mask when changed is true. C# masks a uint shift count to its low
    /// five bits, so a bit index of 32 or more would wrap to a low bit rather than fail.
    /// </summary>
    private static void Set(ref uint mask, int bit, bool changed) { if (changed) mask |= 1u << bit; }
    /// <summary>
    /// 16-bit form. The shift is done in int and cast back to ushort, so the cast drops any bit at
    /// index 16 or above.
    /// </summary>
    private static void Set(ref ushort mask, int bit, bool changed) { if (changed) mask = (ushort)(mask | (1 << bit)); }
    /// <summary>
    /// Adds fieldSize only for a set bit; this uint form serves player masks.
    /// </summary>
    private static void AddSize(ref int size, uint mask, int bit, int fieldSize) { if ((mask & (1u << bit)) != 0) size += fieldSize; }
    /// <summary>
    /// ushort form, used for NPC and area-effect masks.
    /// </summary>
    private static void AddSize(ref int size, ushort mask, int bit, int fieldSize) { if ((mask & (1 << bit)) != 0) size += fieldSize; }
    /// <summary>
    /// Each Write overload writes its value at offset and advances by its own width, but only when
    /// the bit is set; a clear bit leaves offset and destination untouched. The overload is chosen
    /// by the value's C# type, so a cast such as MovementFlags to ushort also sets the wire width,
    /// which must agree with the AddSize entry.
    /// </summary>
    private static void Write(ref int offset, Span<byte> destination, uint mask, int bit, uint value) { if ((mask & (1u << bit)) == 0) return; WirePrimitives.WriteUInt32(destination, offset, value); offset += WirePrimitives.UInt32Size; }
    private static void Write(ref int offset, Span<byte> destination, uint mask, int bit, int value) { if ((mask & (1u << bit)) == 0) return; WirePrimitives.WriteInt32(destination, offset, value); offset += WirePrimitives.Int32Size; }
    private static void Write(ref int offset, Span<byte> destination, uint mask, int bit, ushort value) { if ((mask & (1u << bit)) == 0) return; WirePrimitives.WriteUInt16(destination, offset, value); offset += WirePrimitives.UInt16Size; }
    private static void Write(ref int offset, Span<byte> destination, uint mask, int bit, short value) { if ((mask & (1u << bit)) == 0) return; WirePrimitives.WriteInt16(destination, offset, value); offset += WirePrimitives.Int16Size; }
    private static void Write(ref int offset, Span<byte> destination, uint mask, int bit, ulong value) { if ((mask & (1u << bit)) == 0) return; WirePrimitives.WriteUInt64(destination, offset, value); offset += WirePrimitives.UInt64Size; }
    /// <summary>
    /// The byte form stores directly and advances by one.
    /// </summary>
    private static void Write(ref int offset, Span<byte> destination, uint mask, int bit, byte value) { if ((mask & (1u << bit)) == 0) return; destination[offset++] = value; }
    /// <summary>
    /// The ushort-mask overloads repeat the same behaviour for the NPC and area-effect writers.
    /// </summary>
    private static void Write(ref int offset, Span<byte> destination, ushort mask, int bit, uint value) { if ((mask & (1 << bit)) == 0) return; WirePrimitives.WriteUInt32(destination, offset, value); offset += WirePrimitives.UInt32Size; }
    private static void Write(ref int offset, Span<byte> destination, ushort mask, int bit, int value) { if ((mask & (1 << bit)) == 0) return; WirePrimitives.WriteInt32(destination, offset, value); offset += WirePrimitives.Int32Size; }
    private static void Write(ref int offset, Span<byte> destination, ushort mask, int bit, ushort value) { if ((mask & (1 << bit)) == 0) return; WirePrimitives.WriteUInt16(destination, offset, value); offset += WirePrimitives.UInt16Size; }
    private static void Write(ref int offset, Span<byte> destination, ushort mask, int bit, short value) { if ((mask & (1 << bit)) == 0) return; WirePrimitives.WriteInt16(destination, offset, value); offset += WirePrimitives.Int16Size; }
    private static void Write(ref int offset, Span<byte> destination, ushort mask, int bit, ulong value) { if ((mask & (1 << bit)) == 0) return; WirePrimitives.WriteUInt64(destination, offset, value); offset += WirePrimitives.UInt64Size; }
    private static void Write(ref int offset, Span<byte> destination, ushort mask, int bit, byte value) { if ((mask & (1 << bit)) == 0) return; destination[offset++] = value; }
    /// <summary>
    /// When the bit is clear, each Read overload returns the baseline and consumes nothing;
    /// otherwise it reads its width at offset and advances. Nothing here checks bounds, so the
    /// callers validate the exact total length first.
    /// </summary>
    private static uint Read(ReadOnlySpan<byte> source, ref int offset, uint mask, int bit, uint baseline) { if ((mask & (1u << bit)) == 0) return baseline; var value = WirePrimitives.ReadUInt32(source, offset); offset += WirePrimitives.UInt32Size; return value; }
    private static int Read(ReadOnlySpan<byte> source, ref int offset, uint mask, int bit, int baseline) { if ((mask & (1u << bit)) == 0) return baseline; var value = WirePrimitives.ReadInt32(source, offset); offset += WirePrimitives.Int32Size; return value; }
    private static ushort Read(ReadOnlySpan<byte> source, ref int offset, uint mask, int bit, ushort baseline) { if ((mask & (1u << bit)) == 0) return baseline; var value = WirePrimitives.ReadUInt16(source, offset); offset += WirePrimitives.UInt16Size; return value; }
    private static short Read(ReadOnlySpan<byte> source, ref int offset, uint mask, int bit, short baseline) { if ((mask & (1u << bit)) == 0) return baseline; var value = WirePrimitives.ReadInt16(source, offset); offset += WirePrimitives.Int16Size; return value; }
    private static ulong Read(ReadOnlySpan<byte> source, ref int offset, uint mask, int bit, ulong baseline) { if ((mask & (1u << bit)) == 0) return baseline; var value = WirePrimitives.ReadUInt64(source, offset); offset += WirePrimitives.UInt64Size; return value; }
    /// <summary>
    /// The byte form uses a direct index, which throws IndexOutOfRangeException past the end of the
    /// span; the callers' length checks keep it in range.
    /// </summary>
    private static byte Read(ReadOnlySpan<byte> source, ref int offset, uint mask, int bit, byte baseline) { return (mask & (1u << bit)) == 0 ? baseline : source[offset++]; }
    /// <summary>
    /// ushort-mask overloads, used by the NPC and area-effect readers with the same
    /// consume-or-fallback rule.
    /// </summary>
    private static uint Read(ReadOnlySpan<byte> source, ref int offset, ushort mask, int bit, uint baseline) { if ((mask & (1 << bit)) == 0) return baseline; var value = WirePrimitives.ReadUInt32(source, offset); offset += WirePrimitives.UInt32Size; return value; }
    private static int Read(ReadOnlySpan<byte> source, ref int offset, ushort mask, int bit, int baseline) { if ((mask & (1 << bit)) == 0) return baseline; var value = WirePrimitives.ReadInt32(source, offset); offset += WirePrimitives.Int32Size; return value; }
    private static ushort Read(ReadOnlySpan<byte> source, ref int offset, ushort mask, int bit, ushort baseline) { if ((mask & (1 << bit)) == 0) return baseline; var value = WirePrimitives.ReadUInt16(source, offset); offset += WirePrimitives.UInt16Size; return value; }
    private static short Read(ReadOnlySpan<byte> source, ref int offset, ushort mask, int bit, short baseline) { if ((mask & (1 << bit)) == 0) return baseline; var value = WirePrimitives.ReadInt16(source, offset); offset += WirePrimitives.Int16Size; return value; }
    private static ulong Read(ReadOnlySpan<byte> source, ref int offset, ushort mask, int bit, ulong baseline) { if ((mask & (1 << bit)) == 0) return baseline; var value = WirePrimitives.ReadUInt64(source, offset); offset += WirePrimitives.UInt64Size; return value; }
    private static byte Read(ReadOnlySpan<byte> source, ref int offset, ushort mask, int bit, byte baseline) { return (mask & (1 << bit)) == 0 ? baseline : source[offset++]; }
}
