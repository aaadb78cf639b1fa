/*
 * Encodes and decodes the fixed packet header at the start of each datagram and the
 * length-prefixed message frames in its payload. A receiver runs TryReadHeader on the whole
 * datagram, which ties its length to the payload length and message count, then calls
 * TryReadMessageFrame repeatedly with one shared offset to step through the frames. The header and
 * frame structs only carry values.
 */
using System;

namespace MMO.Shared.Protocol;

/// <summary>
/// Decoded header fields; the magic number and version are not held here because the codec writes
/// them as constants and rejects any mismatch on read.
/// </summary>
public readonly struct PacketHeader
{
    public PacketHeader(PacketFlags flags, ulong connectionId, uint sequence, uint acknowledgement, uint acknowledgementBits, ulong senderTick, ushort payloadLength, byte messageCount)
    {
        Flags = flags;
        ConnectionId = connectionId;
        Sequence = sequence;
        Acknowledgement = acknowledgement;
        AcknowledgementBits = acknowledgementBits;
        SenderTick = senderTick;
        PayloadLength = payloadLength;
        MessageCount = messageCount;
    }

    public PacketFlags Flags { get; }
    public ulong ConnectionId { get; }
    public uint Sequence { get; }
    public uint Acknowledgement { get; }
    public uint AcknowledgementBits { get; }
    public ulong SenderTick { get; }
    public ushort PayloadLength { get; }
    public byte MessageCount { get; }
}

public readonly struct MessageFrame
{
    public MessageFrame(MessageType type, MessageChannel channel, ReadOnlyMemory<byte> payload)
    {
        Type = type;
        Channel = channel;
        Payload = payload;
    }

    public MessageType Type { get; }
    public MessageChannel Channel { get; }
    public ReadOnlyMemory<byte> Payload { get; }
}

public static class PacketCodec
{
    public static bool TryWriteHeader(Span<byte> destination, in PacketHeader header)
    {
        if (destination.Length < ProtocolConstants.HeaderSize ||
            header.PayloadLength > ProtocolConstants.MaxPayloadSize ||
            header.MessageCount > ProtocolConstants.MaxMessagesPerPacket)
        {
            return false;
        }

        // Layout: magic at 0, version at 4, flags at 6, connection id at 8, sequence at 16,
        // acknowledgement at 20, acknowledgement bits at 24, sender tick at 28, payload length at
        // 36, message count at 38 and a zero byte at 39.
        WirePrimitives.WriteUInt32(destination, 0, ProtocolConstants.Magic);
        WirePrimitives.WriteUInt16(destination, 4, ProtocolConstants.Version);
        WirePrimitives.WriteUInt16(destination, 6, (ushort)header.Flags);
        WirePrimitives.WriteUInt64(destination, 8, header.ConnectionId);
        WirePrimitives.WriteUInt32(destination, 16, header.Sequence);
        WirePrimitives.WriteUInt32(destination, 20, header.Acknowledgement);
        WirePrimitives.WriteUInt32(destination, 24, header.AcknowledgementBits);
        WirePrimitives.WriteUInt64(destination, 28, header.SenderTick);
        WirePrimitives.WriteUInt16(destination, 36, header.PayloadLength);
        destination[38] = header.MessageCount;
        destination[39] = 0;
        return true;
    }

    public static bool TryReadHeader(ReadOnlySpan<byte> datagram, out PacketHeader header)
    {
        header = default;
        // Size, magic and version are checked before any other field is read.
        if (datagram.Length < ProtocolConstants.HeaderSize ||
            datagram.Length > ProtocolConstants.MaxDatagramSize ||
            WirePrimitives.ReadUInt32(datagram, 0) != ProtocolConstants.Magic ||
            WirePrimitives.ReadUInt16(datagram, 4) != ProtocolConstants.Version)
        {
            return false;
        }

        var payloadLength = WirePrimitives.ReadUInt16(datagram, 36);
        var messageCount = datagram[38];
        // The datagram must be exactly header plus payload, and a payload is present exactly when
        // messages are counted, so payload length 0 with message count 1 is refused.
        if (payloadLength > ProtocolConstants.MaxPayloadSize ||
            ProtocolConstants.HeaderSize + payloadLength != datagram.Length ||
            messageCount > ProtocolConstants.MaxMessagesPerPacket ||
            payloadLength == 0 && messageCount != 0 ||
            payloadLength != 0 && messageCount == 0)
        {
            return false;
        }

        header = new PacketHeader(
            (PacketFlags)WirePrimitives.ReadUInt16(datagram, 6),
            WirePrimitives.ReadUInt64(datagram, 8),
            WirePrimitives.ReadUInt32(datagram, 16),
            WirePrimitives.ReadUInt32(datagram, 20),
            WirePrimitives.ReadUInt32(datagram, 24),
            WirePrimitives.ReadUInt64(datagram, 28),
            payloadLength,
            messageCount);
        return true;
    }

    /// <summary>
    /// Frame layout: type byte, channel byte, 16-bit payload length at offset 2, then the payload
    /// after the frame header; bytesWritten is header plus payload.
    /// </summary>
    public static bool TryWriteMessageFrame(Span<byte> destination, MessageType type, MessageChannel channel, ReadOnlySpan<byte> payload, out int bytesWritten)
    {
        bytesWritten = 0;
        var frameLength = ProtocolConstants.MessageFrameHeaderSize + payload.Length;
        if (payload.Length > ushort.MaxValue || destination.Length < frameLength)
        {
            return false;
        }

        destination[0] = (byte)type;
        destination[1] = (byte)channel;
        WirePrimitives.WriteUInt16(destination, 2, (ushort)payload.Length);
        payload.CopyTo(destination[ProtocolConstants.MessageFrameHeaderSize..]);
        bytesWritten = frameLength;
        return true;
    }

    /// <summary>
    /// offset moves past the frame only on success, so a caller can loop until it reaches the
    /// payload's end; messagePayload is a slice of payload, not a copy.
    /// </summary>
    public static bool TryReadMessageFrame(ReadOnlySpan<byte> payload, ref int offset, out MessageType type, out MessageChannel channel, out ReadOnlySpan<byte> messagePayload)
    {
        type = default;
        channel = default;
        messagePayload = default;
        if (offset < 0 || payload.Length - offset < ProtocolConstants.MessageFrameHeaderSize)
        {
            return false;
        }

        // Type and channel bytes are cast without range checks, so unknown values reach the
        // caller.
        type = (MessageType)payload[offset];
        channel = (MessageChannel)payload[offset + 1];
        var length = WirePrimitives.ReadUInt16(payload, offset + 2);
        var messageOffset = offset + ProtocolConstants.MessageFrameHeaderSize;
        // Compared by subtraction so a large length cannot overflow a sum.
        if (length > payload.Length - messageOffset)
        {
            return false;
        }

        messagePayload = payload.Slice(messageOffset, length);
        offset = messageOffset + length;
        return true;
    }
}
