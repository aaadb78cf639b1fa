/*
 * Encodes and decodes batches of replicated entity IDs as a 12-byte header followed by
 * variable-length deltas between strictly increasing IDs. It also estimates round-trip time from
 * acknowledged send sequences and filters duplicate or stale incoming sequences.
 * GetEncodedWireSize validates the IDs and computes the size before TryWrite writes anything.
 * TryRead reverses the encoding and rejects input that the writer could not have produced.
 * RttEstimator, SequenceMath and ReceiveWindow share one acknowledgement mask convention: bit n
 * stands for the sequence n+1 behind the latest one.
 */
using System;

namespace MMO.Shared.Protocol
{
    // A payload contains at least one ID.  Non-zero deltas are strictly
    // canonical.
    public static class ReplicatedEntityRemoveBatchCodec
    {
        public const byte FormatVersion = 1;
        public const int HeaderSize = 12;
        /// <summary>
        /// Unknown kinds get a maximum of zero, so the count checks in GetEncodedWireSize and
        /// TryRead reject them, since they require at least one ID.
        /// </summary>
        public static int GetMaximumCount(ReplicatedEntityKind kind)
        {
            switch (kind)
            {
                case ReplicatedEntityKind.Player: return ProtocolConstants.MaxReplicatedPlayers;
                case ReplicatedEntityKind.NonPlayerCharacter: return ProtocolConstants.MaxReplicatedNpcs;
                case ReplicatedEntityKind.AreaEffect: return ProtocolConstants.MaxReplicatedAreaEffects;
                default: return 0;
            }
        }
        /// <summary>
        /// Zero means invalid input. For example, IDs {5, 6, 300} give a 12-byte header, 1 byte for
        /// the delta 1 and 2 bytes for the delta 294 (at least 0x80), so 15 bytes.
        /// </summary>
        public static int GetEncodedWireSize(
            ReplicatedEntityKind kind,
            ReadOnlySpan<ulong> entityIds)
        {
            int maximum = GetMaximumCount(kind);
            if (entityIds.Length < 1 || entityIds.Length > maximum)
                return 0;
            ulong previous = entityIds[0];
            if (!IsValidEntityId(kind, previous)) return 0;
            // The header stores the first ID in full, so only the second and later IDs add delta
            // bytes.
            int size = HeaderSize;
            for (int i = 1; i < entityIds.Length; ++i)
            {
                ulong current = entityIds[i];
                if (!IsValidEntityId(kind, current) || current <= previous)
                    return 0;
                size += GetVarUInt64Size(current - previous);
                previous = current;
            }
            return size;
        }
        public static bool TryWrite(
            Span<byte> destination,
            ReplicatedEntityKind kind,
            ReadOnlySpan<ulong> entityIds,
            out int bytesWritten)
        {
            bytesWritten = 0;
            int size = GetEncodedWireSize(kind, entityIds);
            // Validation and the size check both happen before the first write, so a failed call
            // leaves the destination untouched.
            if (size == 0 || destination.Length < size) return false;
            destination[0] = FormatVersion;
            destination[1] = (byte)kind;
            // Layout: byte 0 holds the version, byte 1 the kind, bytes 2–3 the count and bytes
            // 4–11 the first ID, in WirePrimitives byte order.
            WirePrimitives.WriteUInt16(destination, 2, (ushort)entityIds.Length);
            WirePrimitives.WriteUInt64(destination, 4, entityIds[0]);
            int offset = HeaderSize;
            ulong previous = entityIds[0];
            // Every delta is positive because GetEncodedWireSize already required each ID to
            // exceed the one before it.
            for (int i = 1; i < entityIds.Length; ++i)
            {
                ulong current = entityIds[i];
                WriteVarUInt64(destination, ref offset, current - previous);
                previous = current;
            }
            bytesWritten = offset;
            return true;
        }
        public static bool TryRead(
            ReadOnlySpan<byte> source,
            Span<ulong> destination,
            out ReplicatedEntityKind kind,
            out int idsRead)
        {
            kind = default;
            idsRead = 0;
            if (source.Length < HeaderSize || source[0] != FormatVersion)
                return false;
            var candidateKind = (ReplicatedEntityKind)source[1];
            // The kind byte is not checked directly: an unknown value yields a maximum of zero,
            // which fails the count test below.
            int maximum = GetMaximumCount(candidateKind);
            int count = WirePrimitives.ReadUInt16(source, 2);
            if (count < 1 || count > maximum || destination.Length < count)
                return false;
            ulong current = WirePrimitives.ReadUInt64(source, 4);
            if (!IsValidEntityId(candidateKind, current)) return false;
            destination[0] = current;
            int offset = HeaderSize;
            for (int i = 1; i < count; ++i)
            {
                ulong delta;
                // Zero or overflowing deltas are hostile; zero would create a
                // duplicate ID.
                if (!TryReadVarUInt64(source, ref offset, out delta) ||
                    delta == 0 || ulong.MaxValue - current < delta)
                {
                    return false;
                }
                ulong next = current + delta;
                if (!IsValidEntityId(candidateKind, next)) return false;
                destination[i] = next;
                current = next;
            }
            // Trailing bytes are rejected, so an accepted payload is exactly GetEncodedWireSize
            // bytes long. On any failure the destination may already hold partial IDs, while kind
            // and idsRead stay at their defaults.
            if (offset != source.Length) return false;
            kind = candidateKind;
            idsRead = count;
            return true;
        }
        /// <summary>
        /// Zero is never a valid ID. AreaEffect IDs must also fit in 32 bits.
        /// </summary>
        private static bool IsValidEntityId(
            ReplicatedEntityKind kind,
            ulong entityId)
        {
            if (entityId == 0) return false;
            switch (kind)
            {
                case ReplicatedEntityKind.Player:
                case ReplicatedEntityKind.NonPlayerCharacter:
                    return true;
                case ReplicatedEntityKind.AreaEffect:
                    return entityId <= uint.MaxValue;
                default:
                    return false;
            }
        }
        /// <summary>
        /// Writes the value low 7 bits first, and the high bit of each byte marks that more bytes
        /// follow. For example, 300 becomes 0xAC, 0x02.
        /// </summary>
        private static void WriteVarUInt64(
            Span<byte> destination,
            ref int offset,
            ulong value)
        {
            do
            {
                byte octet = (byte)(value & 0x7FUL);
                value >>= 7;
                if (value != 0) octet |= 0x80;
                destination[offset++] = octet;
            } while (value != 0);
        }
        private static bool TryReadVarUInt64(
            ReadOnlySpan<byte> source,
            ref int offset,
            out ulong value)
        {
            value = 0;
            // A ulong needs at most ten 7-bit groups, and the tenth group may carry only bit 63.
            for (int i = 0; i < 10; ++i)
            {
                if ((uint)offset >= (uint)source.Length) return false;
                byte octet = source[offset++];
                // Reject a tenth byte that would overflow one ulong.
                if (i == 9 && (octet & 0xFE) != 0) return false;
                value |= (ulong)(octet & 0x7F) << (i * 7);
                // A final zero byte after earlier bytes would only pad the value, so it is
                // rejected to keep one encoding per value. A lone zero byte decodes to 0, which
                // TryRead then refuses as a delta.
                if ((octet & 0x80) == 0) return i == 0 || octet != 0;
            }
            return false;
        }
        /// <summary>
        /// Gives the byte count WriteVarUInt64 will produce. Each 7 bits beyond the first adds one
        /// byte, and 0 still takes one byte.
        /// </summary>
        private static int GetVarUInt64Size(ulong value)
        {
            int size = 1;
            while (value >= 0x80)
            {
                value >>= 7;
                ++size;
            }
            return size;
        }
    }

    /// <summary>
    /// Keeps send timestamps in a 256-slot ring indexed by sequence mod 256. Recording a sequence
    /// overwrites any pending entry for the sequence 256 earlier that shares its slot.
    /// </summary>
    public sealed class RttEstimator
    {
        const int Capacity = 256;
        /// <summary>
        /// Each new sample moves the smoothed value one eighth of the way toward it.
        /// </summary>
        const double Smoothing = .125;
        readonly long _timestampFrequency;
        readonly uint[] _sequences = new uint[Capacity];
        readonly long[] _timestamps = new long[Capacity];
        readonly bool[] _pending = new bool[Capacity];
        public RttEstimator(long timestampFrequency)
        {
            if (timestampFrequency <= 0)
                throw new ArgumentOutOfRangeException(nameof(timestampFrequency));
            _timestampFrequency = timestampFrequency;
        }
        public double SmoothedMilliseconds { get; private set; }
        public double LatestMilliseconds { get; private set; }
        public ulong AcknowledgedPackets { get; private set; }
        /// <summary>
        /// The timestamp must be in the same units per second as the constructor's frequency.
        /// </summary>
        public void RecordSent(uint sequence, long timestamp)
        {
            int index = (int)(sequence % Capacity);
            _sequences[index] = sequence;
            _timestamps[index] = timestamp;
            _pending[index] = true;
        }
        /// <summary>
        /// Succeeds only while the slot still holds this exact sequence and it is still pending.
        /// </summary>
        public bool CancelSent(uint sequence)
        {
            int index = (int)(sequence % Capacity);
            if (!_pending[index] || _sequences[index] != sequence)
                return false;
            _pending[index] = false;
            return true;
        }
        /// <summary>
        /// The direct acknowledgement is tried first. Each matching pending entry is cleared, but
        /// at most one sample is taken per call, from the first entry that yields a valid sample.
        /// </summary>
        public void ProcessAcknowledgements(
            uint acknowledgement,
            uint acknowledgementBits,
            long timestamp)
        {
            bool sampled = TryConsumeAcknowledged(
                acknowledgement,
                timestamp,
                true);
            for (int bit = 0; bit < 32; ++bit)
            {
                if ((acknowledgementBits & (1U << bit)) == 0) continue;
                // Bit 0 means acknowledgement − 1, and unchecked subtraction wraps below zero.
                uint sequence = unchecked(acknowledgement - (uint)(bit + 1));
                if (TryConsumeAcknowledged(
                        sequence,
                        timestamp,
                        !sampled)) sampled = true;
            }
        }

        bool TryConsumeAcknowledged(
            uint sequence,
            long timestamp,
            bool recordSample)
        {
            int index = (int)(sequence % Capacity);
            if (!_pending[index] || _sequences[index] != sequence)
                return false;
            _pending[index] = false;
            // Returning false here, and for a negative elapsed time, lets a later masked sequence
            // still supply the sample.
            if (!recordSample) return false;
            long elapsed = timestamp - _timestamps[index];
            if (elapsed < 0) return false;
            // For example, a frequency of 1,000,000 and an elapsed time of 25,000 give 25 ms. A
            // smoothed value of 40 then becomes 40 + 0.125 × (25 − 40) = 38.125.
            LatestMilliseconds = elapsed * 1000.0 / _timestampFrequency;
            SmoothedMilliseconds = AcknowledgedPackets == 0
                ? LatestMilliseconds
                : SmoothedMilliseconds +
                  Smoothing * (LatestMilliseconds - SmoothedMilliseconds);
            ++AcknowledgedPackets;
            return true;
        }
    }

    public static class SequenceMath
    {
        /// <summary>
        /// Compares across wraparound: the candidate is newer if it is ahead by 1 to 2^31 − 1. For
        /// example, candidate 2 against baseline 0xFFFFFFFF has a distance of 3, so it is newer.
        /// </summary>
        public static bool IsNewer(uint candidate, uint baseline)
        {
            uint distance = unchecked(candidate - baseline);
            return distance != 0 && distance < 0x80000000U;
        }
        public static bool IsAcknowledged(
            uint sequence,
            uint acknowledgement,
            uint acknowledgementBits)
        {
            // Covers the latest sequence itself, then the 32 earlier sequences held as mask bits.
            if (sequence == acknowledgement) return true;
            uint distance = unchecked(acknowledgement - sequence);
            return distance >= 1U && distance <= 32U &&
                   (acknowledgementBits & (1U << ((int)distance - 1))) != 0;
        }
        /// <summary>
        /// Wraps from uint.MaxValue to 1, so the result is never 0.
        /// </summary>
        public static uint NextNonZero(uint sequence)
        {
            return sequence == uint.MaxValue ? 1U : sequence + 1U;
        }
        /// <summary>
        /// Treats 1..uint.MaxValue as a cycle of uint.MaxValue values. It subtracts on the
        /// zero-based ordinal and adds one back. For example, sequence 1 minus 1 gives ordinal (0 +
        /// MaxValue − 1) % MaxValue = MaxValue − 1, which returns uint.MaxValue.
        /// </summary>
        public static uint SubtractNonZero(uint sequence, uint amount)
        {
            ulong ordinal = unchecked(((ulong)sequence - 1UL +
                (ulong)uint.MaxValue -
                (amount % (ulong)uint.MaxValue)) %
                uint.MaxValue);
            return (uint)(ordinal + 1UL);
        }
    }

    /// <summary>
    /// A default instance holds no sequence yet, so the first call accepts anything. After that,
    /// bit n of HistoryBits marks Latest − (n + 1) as already received.
    /// </summary>
    public struct ReceiveWindow
    {
        bool _hasValue;
        public uint Latest { get; private set; }
        public uint HistoryBits { get; private set; }
        public bool TryAccept(uint sequence)
        {
            if (!_hasValue)
            {
                _hasValue = true;
                Latest = sequence;
                HistoryBits = 0;
                return true;
            }
            if (sequence == Latest) return false;
            if (SequenceMath.IsNewer(sequence, Latest))
            {
                uint shift = unchecked(sequence - Latest);
                // A jump past 32 clears the history, because the old latest falls outside the
                // window.
                if (shift > 32U)
                {
                    HistoryBits = 0;
                }
                else
                {
                    // A C# uint shift by 32 acts as a shift by 0, so that case is cleared
                    // explicitly.
                    HistoryBits = shift == 32U ? 0U : HistoryBits << (int)shift;
                    // Marks the previous latest as seen. For example, Latest 10 and sequence 12
                    // give a shift of 2, which sets bit 1 for sequence 10.
                    HistoryBits |= 1U << ((int)shift - 1);
                }
                Latest = sequence;
                return true;
            }
            uint age = unchecked(Latest - sequence);
            // Sequences more than 32 behind, or far enough back to count as neither newer nor
            // recent, are dropped.
            if (age < 1U || age > 32U) return false;
            uint bit = 1U << ((int)age - 1);
            // A bit that is already set means a duplicate, so it is rejected.
            if ((HistoryBits & bit) != 0) return false;
            HistoryBits |= bit;
            return true;
        }
    }
}
