/*
 * Little-endian readers and writers for 16-, 32- and 64-bit integers at a byte offset in a span,
 * plus the byte sizes of these primitives and of the delta headers. Signed variants reinterpret
 * their bits through the unsigned forms. 64-bit values are handled as two 32-bit halves, low half
 * first. Every method indexes the span directly, so an offset too close to the end throws
 * IndexOutOfRangeException.
 */
using System;

namespace MMO.Shared.Protocol
{
    internal static class WirePrimitives
    {
        public const int UInt8Size = 1;
        public const int Int16Size = 2;
        public const int UInt16Size = 2;
        public const int Int32Size = 4;
        public const int UInt32Size = 4;
        public const int UInt64Size = 8;
        /// <summary>
        /// Delta headers: player 8-byte id and 4-byte mask, NPC 8-byte id and 2-byte mask,
        /// area effect 4-byte id and 2-byte mask.
        /// </summary>
        public const int DeltaHeaderSize = 12;
        public const int NpcDeltaHeaderSize = 10;
        public const int AreaEffectDeltaHeaderSize = 6;

        /// <summary>
        /// Example: 0x1234 is written as byte 0x34, then 0x12.
        /// </summary>
        public static void WriteUInt16(Span<byte> target, int offset, ushort value)
        {
            target[offset] = (byte)value;
            target[offset + 1] = (byte)(value >> 8);
        }

        public static void WriteInt16(Span<byte> target, int offset, short value)
        {
            // The unchecked cast keeps the two's-complement bits, so -1 is written as 0xFF, 0xFF.
            WriteUInt16(target, offset, unchecked((ushort)value));
        }

        public static void WriteUInt32(Span<byte> target, int offset, uint value)
        {
            target[offset] = (byte)value;
            target[offset + 1] = (byte)(value >> 8);
            target[offset + 2] = (byte)(value >> 16);
            target[offset + 3] = (byte)(value >> 24);
        }

        public static void WriteInt32(Span<byte> target, int offset, int value)
        {
            WriteUInt32(target, offset, unchecked((uint)value));
        }

        public static void WriteUInt64(Span<byte> target, int offset, ulong value)
        {
            WriteUInt32(target, offset, unchecked((uint)value));
            WriteUInt32(target, offset + 4, (uint)(value >> 32));
        }

        public static ushort ReadUInt16(ReadOnlySpan<byte> source, int offset)
        {
            // Both bytes are promoted to int before the shift and OR; the result fits in 16 bits,
            // so the cast back loses nothing.
            return unchecked((ushort)(source[offset] | (source[offset + 1] << 8)));
        }

        public static short ReadInt16(ReadOnlySpan<byte> source, int offset)
        {
            return unchecked((short)ReadUInt16(source, offset));
        }

        public static uint ReadUInt32(ReadOnlySpan<byte> source, int offset)
        {
            // The higher bytes are widened to uint before shifting, so the fourth byte's top bit
            // lands in bit 31 of an unsigned result.
            return unchecked(
                source[offset] |
                ((uint)source[offset + 1] << 8) |
                ((uint)source[offset + 2] << 16) |
                ((uint)source[offset + 3] << 24));
        }

        public static int ReadInt32(ReadOnlySpan<byte> source, int offset)
        {
            return unchecked((int)ReadUInt32(source, offset));
        }

        public static ulong ReadUInt64(ReadOnlySpan<byte> source, int offset)
        {
            // The high half is widened to ulong before the 32-bit shift; for example, bytes 01 00
            // 00 00 02 00 00 00 read as 0x0000000200000001.
            return (ulong)ReadUInt32(source, offset) |
                   ((ulong)ReadUInt32(source, offset + 4) << 32);
        }
    }
}
