/*
 * Packs an ability's phase and spatial mode into one byte, and builds an outgoing datagram in a
 * caller-supplied buffer. The byte layout is: low four bits hold the phase, the top bit marks the
 * anchored mode, and the three bits between are reserved and must stay zero. DatagramWriter leaves
 * room for a 40-byte header at the front and appends up to 16 message frames after it through
 * PacketCodec. TryComplete then writes the header, which carries the payload length and message
 * count. Reset starts a new datagram in the same buffer; the constructor already calls it.
 */
using System;
using MMO.Shared.Simulation;

namespace MMO.Shared.Protocol;

/// <summary>Pure wire codecs for presentation fields that cross layer boundaries.</summary>
public static class AbilityPresentationWire
{
    private const byte PhaseMask = 0b0000_1111;
    private const byte AnchoredMask = 0b1000_0000;
    /// <summary>
    /// Bits 4–6 (0b0111_0000), which TryUnpack requires to be zero.
    /// </summary>
    private const byte ReservedMask = unchecked((byte)~(PhaseMask | AnchoredMask));

    /// <summary>
    /// Throws for non-canonical input. For example, a phase whose underlying value is 3 in anchored
    /// mode packs to 0x83.
    /// </summary>
    public static byte Pack(AbilityPhase phase, AbilitySpatialMode spatialMode)
    {
        if (!IsCanonical(phase, spatialMode))
            throw new ArgumentOutOfRangeException(
                nameof(spatialMode),
                "Ability presentation values must be canonical."
            );
        byte value = (byte)phase;
        if (spatialMode == AbilitySpatialMode.AnchoredAtAuthoritativeOrigin) value |= AnchoredMask;
        return value;
    }

    /// <summary>
    /// Non-throwing twin of Pack: on rejection the output is 0 and the result is false.
    /// </summary>
    public static bool TryPack(AbilityPhase phase, AbilitySpatialMode spatialMode, out byte value)
    {
        if (!IsCanonical(phase, spatialMode)) { value = 0; return false; }
        value = (byte)phase;
        if (spatialMode == AbilitySpatialMode.AnchoredAtAuthoritativeOrigin) value |= AnchoredMask;
        return true;
    }

    /// <summary>
    /// Only the two named spatial modes are accepted, so a cast from any other integer is rejected.
    /// </summary>
    public static bool IsCanonical(AbilityPhase phase, AbilitySpatialMode spatialMode) =>
        phase <= AbilityPhase.Recovery
        && (spatialMode == AbilitySpatialMode.Carried
            || spatialMode == AbilitySpatialMode.AnchoredAtAuthoritativeOrigin);

    /// <summary>
    /// Both outputs are always assigned, even when the result is false, so callers must check the
    /// return value before using them.
    /// </summary>
    public static bool TryUnpack(byte value, out AbilityPhase phase, out AbilitySpatialMode spatialMode)
    {
        phase = (AbilityPhase)(value & PhaseMask);
        spatialMode = (value & AnchoredMask) != 0
            ? AbilitySpatialMode.AnchoredAtAuthoritativeOrigin
            : AbilitySpatialMode.Carried;
        // For example, 0x10 decodes to a phase with the value 0 but fails because a reserved bit
        // is set.
        return (value & ReservedMask) == 0 && phase <= AbilityPhase.Recovery;
    }
}

public sealed class DatagramWriter
{
    /// <summary>
    /// Messages start at this offset; the header bytes are filled in only by TryComplete.
    /// </summary>
    private const int HeaderSize = 40;
    /// <summary>
    /// Keeping the count at or below 16 lets it fit in the byte field and the header.
    /// </summary>
    private const int MaximumMessagesPerDatagram = 16;

    private readonly byte[] _destination;
    private int _offset;
    private byte _messageCount;

    public DatagramWriter(byte[] destination)
    {
        _destination = destination ?? throw new ArgumentNullException(nameof(destination));
        if (destination.Length < HeaderSize)
            throw new ArgumentException(
                "The datagram buffer is smaller than the protocol header.",
                nameof(destination)
            );
        Reset();
    }

    public void Reset()
    {
        _offset = HeaderSize;
        _messageCount = 0;
    }

    public bool TryAddMessage(MessageType type, MessageChannel channel, ReadOnlySpan<byte> payload)
    {
        // When the cap is reached or the codec does not write the frame, the offset and count stay
        // unchanged, so the datagram remains as it was.
        if (_messageCount >= MaximumMessagesPerDatagram
            || !PacketCodec.TryWriteMessageFrame(_destination.AsSpan(_offset), type, channel, payload, out int written))
            return false;
        _offset += written;
        _messageCount++;
        return true;
    }

    public bool TryComplete(
        PacketFlags flags,
        ulong connectionId,
        uint sequence,
        uint acknowledgement,
        uint acknowledgementBits,
        ulong senderTick,
        out int datagramLength)
    {
        datagramLength = 0;
        // The payload length must fit the header's 16-bit field; longer bundles make completion
        // fail.
        int bundlePayloadLength = _offset - HeaderSize;
        if (bundlePayloadLength > ushort.MaxValue) return false;
        var header = new PacketHeader(
            flags,
            connectionId,
            sequence,
            acknowledgement,
            acknowledgementBits,
            senderTick,
            (ushort)bundlePayloadLength,
            _messageCount
        );
        // The header is written last because it needs the final payload length and message count.
        // The datagram length then equals the write offset.
        if (!PacketCodec.TryWriteHeader(_destination.AsSpan(), in header)) return false;
        datagramLength = _offset;
        return true;
    }
}
