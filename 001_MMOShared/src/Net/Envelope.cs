using System;
using System.Buffers.Binary;
using MemoryPack;
using MMO.Shared.Protocol;

namespace MMO.Shared.Net;

/// <summary>
/// Format d'enveloppe commun client/serveur : un opcode u16 (little-endian) suivi de la
/// charge MemoryPack du message. Factorise l'écriture et la lecture pour qu'un itinéraire
/// de message ne soit jamais dupliqué entre les deux côtés.
/// </summary>
public static class Envelope
{
    /// <summary>Taille de l'en-tête (opcode u16), en octets.</summary>
    public const int HeaderSize = 2;

    /// <summary>
    /// Sérialise <paramref name="message"/> en <c>opcode + charge</c> dans <paramref name="writer"/>
    /// réinitialisé au préalable (aucune allocation tant qu'il ne déborde pas). Renvoie le
    /// contenu écrit, valide jusqu'à la prochaine réinitialisation.
    /// </summary>
    public static ReadOnlySpan<byte> Write<T>(ReusableBufferWriter writer, Opcode opcode, T message)
    {
        if (writer == null)
        {
            throw new ArgumentNullException(nameof(writer));
        }
        writer.Clear();
        // The opcode is written little-endian whatever the host byte order, so both sides read the
        // same two bytes; for example opcode 0x0102 is sent as 02 01.
        BinaryPrimitives.WriteUInt16LittleEndian(writer.GetSpan(HeaderSize), (ushort)opcode);
        writer.Advance(HeaderSize);
        // The writer is cleared just above, so the header sits at offset 0 and the payload starts
        // at HeaderSize, which is where TryRead will look for it.
        MemoryPackSerializer.Serialize(writer, message);
        // The span points into the writer's own array, so it must be sent before the next Write on
        // the same writer, which would overwrite it.
        return writer.WrittenSpan;
    }

    /// <summary>
    /// Sépare l'en-tête du paquet : <c>opcode</c> puis <c>payload</c> (la fin du tampon d'origine).
    /// Échoue si le paquet est plus court que l'en-tête.
    /// </summary>
    public static bool TryRead(ReadOnlySpan<byte> packet, out Opcode opcode, out ReadOnlySpan<byte> payload)
    {
        // A packet of exactly two bytes passes this check and gives an empty payload; whether that
        // decodes is left to the message's handler.
        if (packet.Length < HeaderSize)
        {
            opcode = Opcode.Invalid;
            payload = default;
            return false;
        }
        opcode = (Opcode)BinaryPrimitives.ReadUInt16LittleEndian(packet);
        // The payload is a slice of the caller's buffer, not a copy, so it is only valid while
        // that buffer is.
        payload = packet.Slice(HeaderSize);
        return true;
    }
}
