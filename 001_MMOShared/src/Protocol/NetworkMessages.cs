/*
 * Defines the immutable value types that carry area effects and remote entity motion, plus a codec
 * that packs many player state deltas into one batch. A writer calls TryBeginWrite to lay down a
 * 12-byte header, then TryWriteNext once per record in strictly increasing entity id order
 * starting at the id named in the header, then TryCompleteWrite for the byte count; WriterState
 * carries the offset and counts between these calls. A reader first runs TryRead, which checks the
 * whole batch and records where each record lies, then TryApplyRecord per record to decode its
 * fields against a baseline snapshot. Every entity id after the first travels as a variable-length
 * gap from the previous id.
 */
using System;
using MMO.Shared.Simulation;

namespace MMO.Shared.Protocol;

/// <summary>
/// Immutable record of one area effect; the constructor copies each argument into its matching
/// property with no checks, so any range rules fall to whoever builds or encodes it.
/// </summary>
public readonly struct AreaEffectSnapshot
{
    public AreaEffectSnapshot(ulong serverTick, uint effectId, ulong sourceEntityId, uint abilityActivationId, AbilityId abilityId, AreaEffectFlags flags, int centreXMillimetres, int centreYMillimetres, int centreZMillimetres, int radiusMillimetres, ulong startTick, ulong endTick)
    {
        ServerTick = serverTick;
        EffectId = effectId;
        SourceEntityId = sourceEntityId;
        AbilityActivationId = abilityActivationId;
        AbilityId = abilityId;
        Flags = flags;
        CentreXMillimetres = centreXMillimetres;
        CentreYMillimetres = centreYMillimetres;
        CentreZMillimetres = centreZMillimetres;
        RadiusMillimetres = radiusMillimetres;
        StartTick = startTick;
        EndTick = endTick;
    }

    /// <summary>
    /// Fixed encoded length in bytes of one snapshot, declared as a constant rather than computed
    /// from the properties.
    /// </summary>
    public const int WireSize = 60;

    public ulong ServerTick { get; }
    public uint EffectId { get; }
    public ulong SourceEntityId { get; }
    public uint AbilityActivationId { get; }
    public AbilityId AbilityId { get; }
    public AreaEffectFlags Flags { get; }
    public int CentreXMillimetres { get; }
    public int CentreYMillimetres { get; }
    public int CentreZMillimetres { get; }
    public int RadiusMillimetres { get; }
    public ulong StartTick { get; }
    public ulong EndTick { get; }
}

/// <summary>
/// Immutable motion state for one remote player or NPC in a single shape, so both kinds can be
/// handled alike; the two factory methods fill it from either snapshot type.
/// </summary>
public readonly struct RemoteKinematicSample
{
    public RemoteKinematicSample(ulong entityId, ushort compactHandle, int positionXMillimetres, int positionYMillimetres, int positionZMillimetres, short velocityXMillimetresPerTick, short velocityYMillimetresPerTick, short velocityZMillimetresPerTick, ushort facingYaw, short aimPitch, MovementStateFlags movementFlags, ushort discontinuityToken, NpcFlags npcFlags)
    {
        EntityId = entityId;
        CompactHandle = compactHandle;
        PositionXMillimetres = positionXMillimetres;
        PositionYMillimetres = positionYMillimetres;
        PositionZMillimetres = positionZMillimetres;
        VelocityXMillimetresPerTick = velocityXMillimetresPerTick;
        VelocityYMillimetresPerTick = velocityYMillimetresPerTick;
        VelocityZMillimetresPerTick = velocityZMillimetresPerTick;
        FacingYaw = facingYaw;
        AimPitch = aimPitch;
        MovementFlags = movementFlags;
        DiscontinuityToken = discontinuityToken;
        NpcFlags = npcFlags;
    }

    public ulong EntityId { get; }
    public ushort CompactHandle { get; }
    public int PositionXMillimetres { get; }
    public int PositionYMillimetres { get; }
    public int PositionZMillimetres { get; }
    public short VelocityXMillimetresPerTick { get; }
    public short VelocityYMillimetresPerTick { get; }
    public short VelocityZMillimetresPerTick { get; }
    public ushort FacingYaw { get; }
    public short AimPitch { get; }
    public MovementStateFlags MovementFlags { get; }
    public ushort DiscontinuityToken { get; }
    public NpcFlags NpcFlags { get; }

    /// <summary>
    /// The connection id becomes the entity id, NPC flags are None, and the portal traversal serial
    /// is cut to 16 bits for the discontinuity token, so serial 65537 yields token 1 and the token
    /// wraps every 65536 traversals.
    /// </summary>
    public static RemoteKinematicSample FromPlayer(in PlayerSnapshot snapshot, ushort compactHandle = 0)
    {
        return new(snapshot.ConnectionId, compactHandle, snapshot.PositionXMillimetres, snapshot.PositionYMillimetres, snapshot.PositionZMillimetres, snapshot.VelocityXMillimetresPerTick, snapshot.VelocityYMillimetresPerTick, snapshot.VelocityZMillimetresPerTick, snapshot.FacingYaw, snapshot.AimPitch, snapshot.MovementFlags, (ushort)snapshot.PortalTraversalSerial, NpcFlags.None);
    }

    /// <summary>
    /// NPC snapshots supply no aim pitch, movement flags or discontinuity token here, so those are
    /// zero or None and only the NPC's own flags are kept.
    /// </summary>
    public static RemoteKinematicSample FromNpc(in NpcSnapshot snapshot, ushort compactHandle = 0)
    {
        return new(snapshot.EntityId, compactHandle, snapshot.PositionXMillimetres, snapshot.PositionYMillimetres, snapshot.PositionZMillimetres, snapshot.VelocityXMillimetresPerTick, snapshot.VelocityYMillimetresPerTick, snapshot.VelocityZMillimetresPerTick, snapshot.FacingYaw, 0, MovementStateFlags.None, 0, snapshot.Flags);
    }
}

/// <summary>
/// Located but undecoded record from a batch: EncodedOffset points at the record's 4-byte change
/// mask in the source span, and EncodedLength covers the mask plus its fields but not the id gap
/// before it; decoding it needs that same source span.
/// </summary>
public readonly struct PlayerSemanticBatchRecord
{
    // Construction is reader-only (`PlayerSemanticBatchCodec.TryRead`); offsets are implementation-private.
    internal PlayerSemanticBatchRecord(ulong entityId, uint changeMask, int encodedOffset, int encodedLength)
    {
        EntityId = entityId;
        ChangeMask = changeMask;
        EncodedOffset = encodedOffset;
        EncodedLength = encodedLength;
    }

    public ulong EntityId { get; }
    public uint ChangeMask { get; }
    internal int EncodedOffset { get; }
    internal int EncodedLength { get; }
}

/// <summary>
/// Batch layout: byte 0 is the format version, byte 1 must be zero, bytes 2-3 hold the record count
/// (1 to 256) and bytes 4-11 the first entity id; records follow back to back with no padding.
/// </summary>
public static class PlayerSemanticBatchCodec
{
    public const byte FormatVersion = 1;
    public const int HeaderSize = 12;

    /// <summary>
    /// Progress of one batch write, passed by ref between calls; a default state has ExpectedCount
    /// 0, which TryWriteNext and TryCompleteWrite both reject as never begun.
    /// </summary>
    public struct WriterState
    {
        internal int Offset;
        internal int ExpectedCount;
        internal int WrittenCount;
        internal ulong FirstEntityId;
        internal ulong PreviousEntityId;
    }

    public static bool TryBeginWrite(Span<byte> destination, int recordCount, ulong firstEntityId, out WriterState state)
    {
        // State is reset first, so on false the caller holds a default state that every later
        // write call refuses.
        state = default;
        if (recordCount < 1 ||
            recordCount > 256 ||
            firstEntityId == 0 ||
            destination.Length < HeaderSize)
        {
            return false;
        }

        destination[0] = FormatVersion;
        destination[1] = 0;
        WirePrimitives.WriteUInt16(destination, 2, (ushort)recordCount);
        WirePrimitives.WriteUInt64(destination, 4, firstEntityId);
        state.Offset = HeaderSize;
        state.ExpectedCount = recordCount;
        state.FirstEntityId = firstEntityId;
        return true;
    }

    /// <summary>
    /// Appends one record for current, diffed against baseline by the delta field writer; both
    /// snapshots must share a nonzero connection id, and the mask must be nonzero and hold only
    /// semantic state bits.
    /// </summary>
    public static bool TryWriteNext(
        Span<byte> destination,
        ref WriterState state,
        in PlayerSnapshot current,
        in PlayerSnapshot baseline,
        uint semanticChangeMask)
    {
        if (state.ExpectedCount == 0 ||
            state.WrittenCount >= state.ExpectedCount ||
            current.ConnectionId == 0 ||
            current.ConnectionId != baseline.ConnectionId ||
            semanticChangeMask == 0 ||
            (semanticChangeMask & ~RemoteKinematicProjection.PlayerSemanticStateMask) != 0)
        {
            return false;
        }

        var entityId = current.ConnectionId;
        int idDeltaWireSize;
        // The first record's id is already in the header, so it writes no gap and must equal that
        // id exactly.
        if (state.WrittenCount == 0)
        {
            if (entityId != state.FirstEntityId)
            {
                return false;
            }

            idDeltaWireSize = 0;
        }
        else
        {
            // Ids must strictly rise so every gap is at least 1; previous 10 and current 12 give a
            // gap of 2, one varint byte.
            if (entityId <= state.PreviousEntityId)
            {
                return false;
            }

            idDeltaWireSize = GetVarUInt64WireSize(entityId - state.PreviousEntityId);
        }

        // Record bytes are the conventional player delta size less 8: the 4-byte change mask plus
        // field bytes, which the check below requires the field writer to produce exactly.
        var recordSize = SnapshotDeltaCodec.GetPlayerDeltaWireSize(semanticChangeMask) - 8;
        // Room for the gap and the whole record is checked up front, so the varint and mask writes
        // that follow cannot run past the buffer.
        if (destination.Length - state.Offset < idDeltaWireSize + recordSize)
        {
            return false;
        }

        if (idDeltaWireSize != 0 && !TryWriteVarUInt64(destination, ref state.Offset, entityId - state.PreviousEntityId))
        {
            return false;
        }

        WirePrimitives.WriteUInt32(destination, state.Offset, semanticChangeMask);
        state.Offset += 4;
        if (!SnapshotDeltaCodec.TryWritePlayerDeltaFields(destination.Slice(state.Offset), in current, in baseline, semanticChangeMask, out var fieldsWritten) ||
            fieldsWritten != recordSize - 4)
        {
            return false;
        }

        state.Offset += fieldsWritten;
        state.WrittenCount++;
        state.PreviousEntityId = entityId;
        return true;
    }

    public static bool TryCompleteWrite(in WriterState state, out int bytesWritten)
    {
        bytesWritten = 0;
        // Completion needs exactly the announced number of records; bytesWritten is then the
        // header plus every record.
        if (state.ExpectedCount == 0 || state.WrittenCount != state.ExpectedCount)
        {
            return false;
        }

        bytesWritten = state.Offset;
        return true;
    }

    /// <summary>
    /// Parses the header and walks every record without decoding fields; destination must hold at
    /// least recordCount entries and may be partly filled when this returns false.
    /// </summary>
    public static bool TryRead(ReadOnlySpan<byte> source, Span<PlayerSemanticBatchRecord> destination, out int recordsRead)
    {
        recordsRead = 0;
        if (source.Length < HeaderSize || source[0] != FormatVersion || source[1] != 0)
        {
            return false;
        }

        var recordCount = WirePrimitives.ReadUInt16(source, 2);
        var entityId = WirePrimitives.ReadUInt64(source, 4);
        if (recordCount < 1 ||
            recordCount > 256 ||
            destination.Length < recordCount ||
            entityId == 0)
        {
            return false;
        }

        var offset = HeaderSize;
        for (var index = 0; index < recordCount; index++)
        {
            if (index > 0)
            {
                // A zero gap would repeat an id and a gap past ulong.MaxValue would wrap, so
                // either ends the read.
                if (!TryReadVarUInt64(source, ref offset, out var idDelta) || idDelta == 0 || entityId > ulong.MaxValue - idDelta)
                {
                    return false;
                }

                entityId += idDelta;
            }

            if (source.Length - offset < 4)
            {
                return false;
            }

            var changeMask = WirePrimitives.ReadUInt32(source, offset);
            if (changeMask == 0 || (changeMask & ~RemoteKinematicProjection.PlayerSemanticStateMask) != 0)
            {
                return false;
            }

            // The mask alone fixes the record's length, so the bytes are bounds-checked here and
            // skipped without being decoded.
            var conventionalDeltaSize = SnapshotDeltaCodec.GetPlayerDeltaWireSize(changeMask);
            var recordSize = conventionalDeltaSize - 8;
            if (conventionalDeltaSize < WirePrimitives.DeltaHeaderSize || source.Length - offset < recordSize)
            {
                return false;
            }

            destination[index] = new PlayerSemanticBatchRecord(entityId, changeMask, offset, recordSize);
            offset += recordSize;
        }

        // Bytes left after the last record make the batch invalid, so the records must account for
        // the whole span.
        if (offset != source.Length)
        {
            return false;
        }

        recordsRead = recordCount;
        return true;
    }

    /// <summary>
    /// Decodes one record produced by TryRead into a full snapshot built on baseline, which must be
    /// the same entity.
    /// </summary>
    public static bool TryApplyRecord(
        ReadOnlySpan<byte> source,
        in PlayerSemanticBatchRecord record,
        ulong serverTick,
        in PlayerSnapshot baseline,
        out PlayerSnapshot snapshot)
    {
        snapshot = default;
        // The record's location is rechecked against source, and the mask stored there must equal
        // the record's mask, so a record paired with a span whose bytes differ is refused; the
        // bound is written as a subtraction so offset plus length cannot overflow.
        if (record.EntityId == 0 ||
            record.EntityId != baseline.ConnectionId ||
            record.ChangeMask == 0 ||
            (record.ChangeMask & ~RemoteKinematicProjection.PlayerSemanticStateMask) != 0 ||
            record.EncodedOffset < HeaderSize ||
            record.EncodedLength < 4 ||
            record.EncodedOffset > source.Length - record.EncodedLength ||
            WirePrimitives.ReadUInt32(source, record.EncodedOffset) != record.ChangeMask)
        {
            return false;
        }

        // Skips the 4-byte mask and hands only the field bytes to the delta reader.
        return SnapshotDeltaCodec.TryReadPlayerDeltaFields(source.Slice(record.EncodedOffset + 4, record.EncodedLength - 4), record.ChangeMask, serverTick, in baseline, out snapshot);
    }

    /// <summary>
    /// Exact wire size of one semantic record given its conventional delta wire size, the previous record's entity
    /// id (0 for the first, which serializes no id delta) and this record's entity id; 0 on a protocol error
    /// (non-increasing entity id).
    /// </summary>
    public static int GetEncodedRecordWireSize(int conventionalDeltaWireSize, ulong previousEntityId, ulong entityId)
    {
        if (conventionalDeltaWireSize < WirePrimitives.DeltaHeaderSize || entityId == 0 || previousEntityId != 0 && entityId <= previousEntityId)
        {
            return 0;
        }

        // Example: conventional size 30, previous id 10 and id 300 give a gap of 290, two varint
        // bytes, so 30 - 8 + 2 = 24; the same record first in a batch costs 22.
        var idDeltaWireSize = previousEntityId == 0 ? 0 : GetVarUInt64WireSize(entityId - previousEntityId);
        return conventionalDeltaWireSize - 8 + idDeltaWireSize;
    }

    /// <summary>
    /// Writes value in 7-bit groups, lowest first, setting the high bit on every byte but the last;
    /// 300 becomes 0xAC then 0x02.
    /// </summary>
    private static bool TryWriteVarUInt64(Span<byte> destination, ref int offset, ulong value)
    {
        while (value >= 128)
        {
            if ((uint)offset >= (uint)destination.Length)
            {
                return false;
            }

            destination[offset++] = (byte)(value | 128);
            value >>= 7;
        }

        if ((uint)offset >= (uint)destination.Length)
        {
            return false;
        }

        destination[offset++] = (byte)value;
        return true;
    }

    private static bool TryReadVarUInt64(ReadOnlySpan<byte> source, ref int offset, out ulong value)
    {
        value = 0;
        for (var shift = 0; shift < 64; shift += 7)
        {
            if ((uint)offset >= (uint)source.Length)
            {
                return false;
            }

            var current = source[offset++];
            var payload = (ulong)(current & 127);
            // At shift 63 only one payload bit still fits in 64 bits, so a larger payload would
            // overflow; the loop also caps input at ten bytes.
            if (shift == 63 && payload > 1)
            {
                return false;
            }

            value |= payload << shift;
            if ((current & 128) == 0)
            {
                // A final zero byte after earlier bytes is a padded form, so only the shortest
                // encoding of each value is accepted; a lone 0x00 still reads as 0.
                return shift == 0 || payload != 0;
            }
        }

        return false;
    }

    /// <summary>
    /// One byte per started 7-bit group, matching TryWriteVarUInt64: 127 takes 1, 128 takes 2 and
    /// ulong.MaxValue takes 10.
    /// </summary>
    private static int GetVarUInt64WireSize(ulong value)
    {
        var size = 1;
        while (value >= 128)
        {
            value >>= 7;
            size++;
        }

        return size;
    }
}
