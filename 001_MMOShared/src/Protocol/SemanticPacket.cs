/*
 * Packet flag bits and the protocol's fixed numbers: header and frame sizes, datagram and payload
 * limits, per-packet message and player limits, redundancy counts and replication caps.
 */
using System;
using System.Buffers;

namespace MMO.Shared.Protocol
{
    [Flags]
    public enum PacketFlags : ushort
    {
        None = 0,

        /// <summary>
        /// First control message from a IPv4 or IPv6 endpoint that does not yet own a session.
        /// </summary>
        Handshake = 1 << 0
    }

    public static class ProtocolConstants
    {
        public const uint Magic = 0x314F4D4D;
        public const ushort Version = 26;

        public const int HeaderSize = 40;
        public const int MessageFrameHeaderSize = 4;

        public const int MaxDatagramSize = 1200;
        /// <summary>
        /// A 1200-byte datagram minus the 40-byte header leaves 1160 bytes of payload.
        /// </summary>
        public const int MaxPayloadSize = MaxDatagramSize - HeaderSize;
        public const int MaxMessagesPerPacket = 16;

        public const int InputRedundancy = 3;
        public const int AbilityCommandRedundancy = 3;
        public const int InteractionRequestRedundancy = 3;
        public const int CombatEventReliabilityWindow = 32;

        /// <summary>
        /// SnapshotStateFrame's TryAdd refuses records past these caps, and its constructor and
        /// growth never size an array beyond them.
        /// </summary>
        public const int MaxReplicatedPlayers = 256;
        public const int MaxReplicatedPlayersPerPacket = 11;
        public const int MaxReplicatedNpcs = 64;
        public const int MaxReplicatedAreaEffects = 32;
        public const int MaxSnapshotChunksPerFrame = 32;
        public const int SnapshotAcknowledgementHistoryCapacity = 8;
    }
}
