/*
 * Encodes and decodes batches of remote player or NPC kinematic samples as integer wire records.
 * Each batch is a header (format version, kind, identity mode, count and a millimetre origin)
 * followed by one record per entity: an identity, either a varint entity-id delta or a 16-bit
 * compact handle, then a fixed-size body. Positions travel as signed 10 mm steps from the origin,
 * velocities as three 10-bit fields packed into one 32-bit word, and player yaw as 11 bits sharing
 * a word with movement flags. TryNormalizeSample runs a sample through the same quantization so a
 * sender knows exactly what a receiver will decode. CalculateFramedWireSize predicts the bytes a
 * batch needs when split across size-limited frames, and TryRead rejects malformed or
 * non-canonical bytes, including trailing data, instead of repairing them.
 */
namespace MMO.Shared.Protocol;

using System;
using MMO.Shared.Simulation;

/// <summary>Payload-neutral integer replication for remote player and enemy kinematics.</summary>
public static class RemoteKinematicBatchCodec
{
    /// <summary>
    /// TryRead rejects any batch whose first byte differs from this value.
    /// </summary>
    public const byte FormatVersion = 3;
    public const int PositionQuantumMillimetres = 10;
    /// <summary>
    /// TryQuantizePosition rounds half away from zero to 10 mm steps, so each decoded axis is
    /// within 5 mm of the source value.
    /// </summary>
    public const int MaximumPositionErrorMillimetres = PositionQuantumMillimetres / 2;
    /// <summary>
    /// Player yaw keeps 11 bits, which is steps of 32 units rounded to nearest, so the error is at
    /// most 16; for example 1000 encodes as step 31 and decodes as 992.
    /// </summary>
    public const int MaximumFacingYawErrorUnits = 16;
    /// <summary>
    /// This is the range of a signed 10-bit field; VelocityFits rejects values outside it rather
    /// than clamping them.
    /// </summary>
    public const int MinimumPackedVelocityMillimetresPerTick = -512;
    public const int MaximumPackedVelocityMillimetresPerTick = 511;

    /// <summary>
    /// Layout: version, kind, identity mode, a reserved byte that must be zero, a 16-bit count,
    /// then three 32-bit origin coordinates at bytes 6, 10 and 14.
    /// </summary>
    private const int CommonHeaderSize = 18;
    /// <summary>
    /// The common header plus the 8-byte absolute entity id of the first record, read at byte 18.
    /// </summary>
    private const int EntityIdDeltaHeaderSize = 26;
    /// <summary>
    /// Player: 6 position bytes, 4 packed-velocity bytes, yaw word, aim pitch and discontinuity
    /// token; NPC bodies swap the last two fields for a 16-bit NpcFlags word.
    /// </summary>
    private const int PlayerBodySize = 16;
    private const int NpcBodySize = 14;
    /// <summary>
    /// HasCanonicalMetadata rejects NPC samples carrying any flag bit outside this set.
    /// </summary>
    private const NpcFlags ValidNpcFlags = NpcFlags.Targetable
        | NpcFlags.Attackable
        | NpcFlags.Interactable
        | NpcFlags.Moving
        | NpcFlags.DoorOpen;

    /// <summary>
    /// Returns 0 for an unknown mode, and every caller treats 0 as a rejection.
    /// </summary>
    public static int GetHeaderSize(RemoteKinematicIdentityMode identityMode)
    {
        return identityMode switch
        {
            RemoteKinematicIdentityMode.SortedEntityIdDelta => EntityIdDeltaHeaderSize,
            RemoteKinematicIdentityMode.CompactHandle16 => CommonHeaderSize,
            _ => 0,
        };
    }

    public static bool TryRead(
        ReadOnlySpan<byte> source,
        Span<RemoteKinematicSample> destination,
        out RemoteKinematicKind kind,
        out RemoteKinematicIdentityMode identityMode,
        out int originXMillimetres,
        out int originYMillimetres,
        out int originZMillimetres,
        out int samplesRead)
    {
        kind = default;
        identityMode = default;
        originXMillimetres = 0;
        originYMillimetres = 0;
        originZMillimetres = 0;
        samplesRead = 0;
        // These checks come first because every later fixed-offset read assumes a full common
        // header.
        if (source.Length < CommonHeaderSize ||
            source[0] != FormatVersion ||
            source[3] != 0)
        {
            return false;
        }

        kind = (RemoteKinematicKind)source[1];
        identityMode = (RemoteKinematicIdentityMode)source[2];
        int headerSize = GetHeaderSize(identityMode);
        // An unknown kind has a maximum count of 0, so the count check below also rejects
        // unrecognised kinds.
        int count = WirePrimitives.ReadUInt16(source, 4);
        if (headerSize == 0 ||
            source.Length < headerSize ||
            count < 1 ||
            count > GetMaximumCount(kind) ||
            destination.Length < count)
        {
            return false;
        }

        originXMillimetres = WirePrimitives.ReadInt32(source, 6);
        originYMillimetres = WirePrimitives.ReadInt32(source, 10);
        originZMillimetres = WirePrimitives.ReadInt32(source, 14);
        int offset = CommonHeaderSize;
        // Only one identity is meaningful per mode: in delta mode compactHandle stays 0 in every
        // sample, and in handle mode absoluteEntityId stays 0.
        ulong absoluteEntityId = 0;
        ushort previousCompactHandle = 0;
        if (identityMode == RemoteKinematicIdentityMode.SortedEntityIdDelta)
        {
            absoluteEntityId = WirePrimitives.ReadUInt64(source, offset);
            if (absoluteEntityId == 0)
            {
                return false;
            }

            offset += sizeof(ulong);
        }

        for (int index = 0; index < count; ++index)
        {
            ushort compactHandle = 0;
            if (identityMode == RemoteKinematicIdentityMode.SortedEntityIdDelta)
            {
                // The first record's id comes from the header. Later records add a varint delta,
                // where a zero delta would repeat an id and the overflow test rejects sums past
                // ulong.MaxValue.
                if (index > 0)
                {
                    ulong entityIdDelta;
                    if (!TryReadVarUInt64(source, ref offset, out entityIdDelta) ||
                        entityIdDelta == 0 ||
                        ulong.MaxValue - absoluteEntityId < entityIdDelta)
                    {
                        return false;
                    }

                    absoluteEntityId += entityIdDelta;
                }
            }
            else
            {
                if (source.Length - offset < sizeof(ushort))
                {
                    return false;
                }

                compactHandle = WirePrimitives.ReadUInt16(source, offset);
                offset += sizeof(ushort);
                // Handles must be nonzero and strictly ascending, so duplicates and out-of-order
                // records both fail.
                if (compactHandle == 0 || compactHandle <= previousCompactHandle)
                {
                    return false;
                }

                previousCompactHandle = compactHandle;
            }

            if (!TryReadBody(
                    source,
                    ref offset,
                    kind,
                    absoluteEntityId,
                    compactHandle,
                    originXMillimetres,
                    originYMillimetres,
                    originZMillimetres,
                    out RemoteKinematicSample sample))
            {
                return false;
            }

            // If a later record fails, entries already written here stay in destination while
            // samplesRead remains 0.
            destination[index] = sample;
        }

        // Bytes left over after the last record make the whole batch invalid.
        if (offset != source.Length)
        {
            return false;
        }

        samplesRead = count;
        return true;
    }

    /// <summary>
    /// Predicts total bytes for a batch split across frames whose payload is capped at 1160 bytes,
    /// or returns 0 if any sample cannot be sent. For example, 256 players with compact handles use
    /// 18-byte items, and a frame fits 60 of them (68 + 60 × 18 = 1148), so five frames are needed.
    /// </summary>
    public static int CalculateFramedWireSize(
        ReadOnlySpan<RemoteKinematicSample> samples,
        RemoteKinematicKind kind,
        RemoteKinematicIdentityMode identityMode,
        int originXMillimetres,
        int originYMillimetres,
        int originZMillimetres)
    {
        int headerSize = GetHeaderSize(identityMode);
        int bodySize = GetBodyWireSize(kind);
        if (samples.Length < 1 ||
            samples.Length > GetMaximumCount(kind) ||
            headerSize == 0 ||
            bodySize == 0)
        {
            return 0;
        }

        const int FrameOverheadSize = 90;
        const int PayloadOverheadSize = 50;
        const int MaximumFramePayloadSize = 1160;
        int frameWireSize = FrameOverheadSize + headerSize;
        int currentPayloadSize = PayloadOverheadSize + headerSize;
        int totalWireSize = frameWireSize;
        ulong previousEntityId = 0;
        ushort previousCompactHandle = 0;
        for (int index = 0; index < samples.Length; ++index)
        {
            RemoteKinematicSample sample = samples[index];
            // Each sample passes the same position, velocity and metadata checks a body write
            // applies, so a nonzero size means every sample is encodable.
            if (!TryQuantizePosition(sample.PositionXMillimetres, originXMillimetres, out _) ||
                !TryQuantizePosition(sample.PositionYMillimetres, originYMillimetres, out _) ||
                !TryQuantizePosition(sample.PositionZMillimetres, originZMillimetres, out _) ||
                !VelocityFits(sample.VelocityXMillimetresPerTick) ||
                !VelocityFits(sample.VelocityYMillimetresPerTick) ||
                !VelocityFits(sample.VelocityZMillimetresPerTick) ||
                !HasCanonicalMetadata(sample, kind))
            {
                return 0;
            }

            int identitySize;
            if (identityMode == RemoteKinematicIdentityMode.SortedEntityIdDelta)
            {
                if (sample.EntityId == 0 || (index > 0 && sample.EntityId <= previousEntityId))
                {
                    return 0;
                }

                // The first id rides in the header. Later records pay the varint size of the gap,
                // for example 1 byte for a gap of 127 and 2 for 128.
                identitySize = index == 0 ? 0 : GetVarUInt64Size(sample.EntityId - previousEntityId);
                previousEntityId = sample.EntityId;
            }
            else
            {
                if (sample.CompactHandle == 0 || sample.CompactHandle <= previousCompactHandle)
                {
                    return 0;
                }

                identitySize = sizeof(ushort);
                previousCompactHandle = sample.CompactHandle;
            }

            int itemSize = identitySize + bodySize;
            // An item that would overflow the payload starts a new frame. In delta mode it becomes
            // that frame's first record, whose id moves into the header, so it carries no delta.
            if (currentPayloadSize + itemSize > MaximumFramePayloadSize)
            {
                totalWireSize += frameWireSize;
                currentPayloadSize = PayloadOverheadSize + headerSize;
                if (identityMode == RemoteKinematicIdentityMode.SortedEntityIdDelta)
                {
                    itemSize = bodySize;
                }
            }

            // Rejects an item that cannot fit even an empty frame.
            if (currentPayloadSize + itemSize > MaximumFramePayloadSize)
            {
                return 0;
            }

            currentPayloadSize += itemSize;
            totalWireSize += itemSize;
        }

        return totalWireSize;
    }

    /// <summary>
    /// Quantizes a sample through the same bounded position and packed-velocity checks used on the wire.
    /// Low bits of the player movement-base handle are carried in the packed velocity word.
    /// </summary>
    public static bool TryNormalizeSample(
        in RemoteKinematicSample sample,
        RemoteKinematicKind kind,
        int originXMillimetres,
        int originYMillimetres,
        int originZMillimetres,
        out RemoteKinematicSample normalized)
    {
        normalized = default;
        // Quantizing and then dequantizing each axis yields exactly the millimetre positions a
        // receiver will decode from this origin.
        if (!HasCanonicalMetadata(sample, kind) ||
            !VelocityFits(sample.VelocityXMillimetresPerTick) ||
            !VelocityFits(sample.VelocityYMillimetresPerTick) ||
            !VelocityFits(sample.VelocityZMillimetresPerTick) ||
            !TryQuantizePosition(sample.PositionXMillimetres, originXMillimetres, out short xQuantum) ||
            !TryQuantizePosition(sample.PositionYMillimetres, originYMillimetres, out short yQuantum) ||
            !TryQuantizePosition(sample.PositionZMillimetres, originZMillimetres, out short zQuantum) ||
            !TryDequantizePosition(originXMillimetres, xQuantum, out int x) ||
            !TryDequantizePosition(originYMillimetres, yQuantum, out int y) ||
            !TryDequantizePosition(originZMillimetres, zQuantum, out int z))
        {
            return false;
        }

        // Players get the yaw the wire carries, for example 65530 wraps to step 0 and becomes 0;
        // NPC yaw travels as a full 16-bit word and is kept as is.
        ushort yaw = kind == RemoteKinematicKind.Player
            ? (ushort)((PackPlayerYawAndFlags(sample.FacingYaw, sample.MovementFlags) & 2047) << 5)
            : sample.FacingYaw;
        normalized = new RemoteKinematicSample(
            sample.EntityId,
            sample.CompactHandle,
            x,
            y,
            z,
            sample.VelocityXMillimetresPerTick,
            sample.VelocityYMillimetresPerTick,
            sample.VelocityZMillimetresPerTick,
            yaw,
            sample.AimPitch,
            sample.MovementFlags,
            sample.DiscontinuityToken,
            sample.NpcFlags);
        return true;
    }

    /// <summary>
    /// Writes one body at offset and advances it. Positions come first as 16-bit steps, then the
    /// packed velocity word, the yaw word, and either pitch plus token for players or NpcFlags for
    /// NPCs.
    /// </summary>
    private static bool TryWriteBody(
        Span<byte> destination,
        ref int offset,
        in RemoteKinematicSample sample,
        RemoteKinematicKind kind,
        int originXMillimetres,
        int originYMillimetres,
        int originZMillimetres)
    {
        int bodySize = GetBodyWireSize(kind);
        if (bodySize == 0 ||
            destination.Length - offset < bodySize ||
            !HasCanonicalMetadata(sample, kind) ||
            !TryQuantizePosition(sample.PositionXMillimetres, originXMillimetres, out short xQuantum) ||
            !TryQuantizePosition(sample.PositionYMillimetres, originYMillimetres, out short yQuantum) ||
            !TryQuantizePosition(sample.PositionZMillimetres, originZMillimetres, out short zQuantum) ||
            !VelocityFits(sample.VelocityXMillimetresPerTick) ||
            !VelocityFits(sample.VelocityYMillimetresPerTick) ||
            !VelocityFits(sample.VelocityZMillimetresPerTick))
        {
            return false;
        }

        WirePrimitives.WriteInt16(destination, offset + 0, xQuantum);
        WirePrimitives.WriteInt16(destination, offset + 2, yQuantum);
        WirePrimitives.WriteInt16(destination, offset + 4, zQuantum);
        // For players, the two low bits of the movement-base handle fill the top of the velocity
        // word; NPCs write zeros there.
        WritePackedVelocities(
            destination,
            offset + 6,
            sample.VelocityXMillimetresPerTick,
            sample.VelocityYMillimetresPerTick,
            sample.VelocityZMillimetresPerTick,
            kind == RemoteKinematicKind.Player ? MovementBaseState.GetHandle(sample.MovementFlags) : (byte)0);
        // For players, the yaw word also carries bit 2 of the handle and the locomotion flags.
        WirePrimitives.WriteUInt16(
            destination,
            offset + 10,
            kind == RemoteKinematicKind.Player
                ? PackPlayerYawAndFlags(sample.FacingYaw, sample.MovementFlags)
                : sample.FacingYaw);
        if (kind == RemoteKinematicKind.Player)
        {
            WirePrimitives.WriteInt16(destination, offset + 12, sample.AimPitch);
            WirePrimitives.WriteUInt16(destination, offset + 14, sample.DiscontinuityToken);
        }
        else
        {
            WirePrimitives.WriteUInt16(destination, offset + 12, (ushort)sample.NpcFlags);
        }

        offset += bodySize;
        return true;
    }

    /// <summary>
    /// Players must have canonical movement-base state, a handle CombatLabArena accepts, and no NPC
    /// flags. NPCs must leave the player-only fields zero and use only ValidNpcFlags; any other
    /// kind fails.
    /// </summary>
    private static bool HasCanonicalMetadata(in RemoteKinematicSample sample, RemoteKinematicKind kind)
    {
        return kind switch
        {
            RemoteKinematicKind.Player =>
                MovementBaseState.IsCanonical(sample.MovementFlags) &&
                CombatLabArena.IsValidMovementBaseHandle(MovementBaseState.GetHandle(sample.MovementFlags)) &&
                sample.NpcFlags == NpcFlags.None,
            RemoteKinematicKind.NonPlayerCharacter =>
                (ushort)sample.MovementFlags == 0 &&
                sample.AimPitch == 0 &&
                sample.DiscontinuityToken == 0 &&
                (sample.NpcFlags & ~ValidNpcFlags) == 0,
            _ => false,
        };
    }

    /// <summary>
    /// Mirrors the body layout: it dequantizes positions against the origin, unpacks velocities,
    /// rebuilds player yaw and movement flags, and then validates the assembled sample before
    /// advancing offset.
    /// </summary>
    private static bool TryReadBody(
        ReadOnlySpan<byte> source,
        ref int offset,
        RemoteKinematicKind kind,
        ulong entityId,
        ushort compactHandle,
        int originXMillimetres,
        int originYMillimetres,
        int originZMillimetres,
        out RemoteKinematicSample sample)
    {
        sample = default;
        int bodySize = GetBodyWireSize(kind);
        if (bodySize == 0 ||
            source.Length - offset < bodySize ||
            !TryDequantizePosition(originXMillimetres, WirePrimitives.ReadInt16(source, offset + 0), out int x) ||
            !TryDequantizePosition(originYMillimetres, WirePrimitives.ReadInt16(source, offset + 2), out int y) ||
            !TryDequantizePosition(originZMillimetres, WirePrimitives.ReadInt16(source, offset + 4), out int z))
        {
            return false;
        }

        ReadPackedVelocities(
            source,
            offset + 6,
            kind == RemoteKinematicKind.Player,
            out short velocityX,
            out short velocityY,
            out short velocityZ,
            out byte movementBaseLowBits,
            out bool canonicalVelocityFlags);
        // NPC bodies must have zero handle bits in the velocity word.
        if (!canonicalVelocityFlags)
        {
            return false;
        }

        ushort yawAndFlags = WirePrimitives.ReadUInt16(source, offset + 10);
        ushort facingYaw = yawAndFlags;
        short aimPitch = 0;
        MovementStateFlags movementFlags = MovementStateFlags.None;
        uint discontinuityToken = 0;
        NpcFlags npcFlags = NpcFlags.None;
        if (kind == RemoteKinematicKind.Player)
        {
            aimPitch = WirePrimitives.ReadInt16(source, offset + 12);
            // The low 11 bits are the yaw step, scaled back by 32.
            facingYaw = (ushort)((yawAndFlags & 2047) << 5);
            // The top 4 bits give the locomotion flags. The 3-bit handle combines the two
            // velocity-word bits with bit 11 of the yaw word shifted down to value 4.
            movementFlags = MovementBaseState.Pack(
                (MovementStateFlags)(yawAndFlags >> 12),
                (byte)(movementBaseLowBits | ((yawAndFlags & 2048) >> 9)));
            discontinuityToken = WirePrimitives.ReadUInt16(source, offset + 14);
        }
        else
        {
            npcFlags = (NpcFlags)WirePrimitives.ReadUInt16(source, offset + 12);
        }

        sample = new RemoteKinematicSample(
            entityId,
            compactHandle,
            x,
            y,
            z,
            velocityX,
            velocityY,
            velocityZ,
            facingYaw,
            aimPitch,
            movementFlags,
            (ushort)discontinuityToken,
            npcFlags);
        // A final check catches combinations that decode cleanly but are not canonical, such as an
        // unknown NPC flag or an invalid movement-base handle.
        if (!HasCanonicalMetadata(sample, kind))
        {
            sample = default;
            return false;
        }

        offset += bodySize;
        return true;
    }

    /// <summary>
    /// Caps on records per batch; 0 for an unknown kind makes count and size checks fail.
    /// </summary>
    private static int GetMaximumCount(RemoteKinematicKind kind)
    {
        return kind switch
        {
            RemoteKinematicKind.Player => 256,
            RemoteKinematicKind.NonPlayerCharacter => 64,
            _ => 0,
        };
    }

    public static int GetBodyWireSize(RemoteKinematicKind kind)
    {
        return kind switch
        {
            RemoteKinematicKind.Player => PlayerBodySize,
            RemoteKinematicKind.NonPlayerCharacter => NpcBodySize,
            _ => 0,
        };
    }

    /// <summary>
    /// Rounds half away from zero to 10 mm steps, computing in long so extreme inputs cannot
    /// overflow. For example, an offset of 15 gives step 2, -15 gives -2 and 14 gives 1; offsets
    /// beyond about ±327.67 m do not fit a short and fail.
    /// </summary>
    private static bool TryQuantizePosition(int value, int origin, out short quantized)
    {
        long difference = (long)value - origin;
        long rounded = difference >= 0
            ? (difference + 5) / 10
            : (difference - 5) / 10;
        if (rounded is < short.MinValue or > short.MaxValue)
        {
            quantized = 0;
            return false;
        }

        quantized = (short)rounded;
        return true;
    }

    private static bool TryDequantizePosition(int origin, short quantized, out int value)
    {
        // Computed in long so origins near the int limits fail cleanly instead of wrapping.
        long result = origin + quantized * (long)PositionQuantumMillimetres;
        if (result is < int.MinValue or > int.MaxValue)
        {
            value = 0;
            return false;
        }

        value = (int)result;
        return true;
    }

    private static bool VelocityFits(short value)
    {
        return value >= MinimumPackedVelocityMillimetresPerTick &&
               value <= MaximumPackedVelocityMillimetresPerTick;
    }

    private static void WritePackedVelocities(
        Span<byte> destination,
        int offset,
        short x,
        short y,
        short z,
        byte movementBaseHandle)
    {
        // Each component keeps its low 10 bits in two's complement, so -1 stores as 0x3FF. The
        // word is written little-endian byte by byte.
        uint packed = ((uint)x & 0x03FF)
                      | ((uint)y & 0x03FF) << 10
                      | ((uint)z & 0x03FF) << 20
                      | ((uint)movementBaseHandle & 0x03u) << 30;
        destination[offset + 0] = (byte)packed;
        destination[offset + 1] = (byte)(packed >> 8);
        destination[offset + 2] = (byte)(packed >> 16);
        destination[offset + 3] = (byte)(packed >> 24);
    }

    private static void ReadPackedVelocities(
        ReadOnlySpan<byte> source,
        int offset,
        bool containsPlayerMovementBase,
        out short x,
        out short y,
        out short z,
        out byte movementBaseLowBits,
        out bool canonical)
    {
        uint packed = source[offset + 0] |
                      ((uint)source[offset + 1] << 8) |
                      ((uint)source[offset + 2] << 16) |
                      ((uint)source[offset + 3] << 24);
        movementBaseLowBits = (byte)((packed >> 30) & 0x03);
        // Only player bodies may use the top two bits.
        canonical = containsPlayerMovementBase || movementBaseLowBits == 0;
        x = SignExtend10((int)packed & 0x03FF);
        y = SignExtend10((int)((packed >> 10) & 0x03FF));
        z = SignExtend10((int)((packed >> 20) & 0x03FF));
    }

    /// <summary>
    /// Extends bit 9 as the sign, for example 0x3FF becomes -1 and 0x200 becomes -512.
    /// </summary>
    private static short SignExtend10(int value)
    {
        if ((value & 0x0200) != 0)
        {
            value |= ~0x03FF;
        }

        return (short)value;
    }

    private static ushort PackPlayerYawAndFlags(ushort yaw, MovementStateFlags flags)
    {
        // Adding 16 before dropping 5 bits rounds to the nearest 32-unit step and wraps at the
        // top, so yaw 1000 becomes step 31 and 65530 becomes step 0.
        ushort quantizedYaw = (ushort)(((yaw + 16) & ushort.MaxValue) >> 5);
        byte movementBaseHandle = MovementBaseState.GetHandle(flags);
        return (ushort)(quantizedYaw |
                        ((movementBaseHandle & 4) << 9) |
                        ((ushort)MovementBaseState.GetLocomotionFlags(flags) << 12));
    }

    /// <summary>
    /// Writes 7 bits per byte, low group first, setting 0x80 on every byte except the last; it
    /// fails if destination runs out.
    /// </summary>
    private static bool TryWriteVarUInt64(Span<byte> destination, ref int offset, ulong value)
    {
        do
        {
            if ((uint)offset >= (uint)destination.Length)
            {
                return false;
            }

            byte next = (byte)(value & 0x7f);
            value >>= 7;
            if (value != 0)
            {
                next |= 0x80;
            }

            destination[offset++] = next;
        }
        while (value != 0);

        return true;
    }

    private static bool TryReadVarUInt64(ReadOnlySpan<byte> source, ref int offset, out ulong value)
    {
        value = 0;
        for (int index = 0; index < 10; ++index)
        {
            if ((uint)offset >= (uint)source.Length)
            {
                return false;
            }

            byte decoded = source[offset++];
            // The tenth byte holds only bit 63, so any other bit there, including a continuation,
            // is rejected.
            if (index == 9 && (decoded & 0xfe) != 0)
            {
                return false;
            }

            value |= (ulong)(decoded & 0x7f) << (index * 7);
            if ((decoded & 0x80) == 0)
            {
                // A zero final byte after the first would be a longer-than-needed encoding, so
                // only minimal encodings are accepted.
                return index == 0 || decoded != 0;
            }
        }

        return false;
    }

    private static int GetVarUInt64Size(ulong value)
    {
        // Counts 7-bit groups, for example 1 for 127, 2 for 128 and 2 for 300.
        int size = 1;
        while (value >= 0x80)
        {
            value >>= 7;
            ++size;
        }

        return size;
    }
}
