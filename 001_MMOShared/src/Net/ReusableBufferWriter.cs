using System;
using System.Buffers;

namespace MMO.Shared.Net;

/// <summary>
/// Tampon d'écriture générique réutilisable, partagé par l'envoi client et serveur. Un
/// <see cref="IBufferWriter{T}"/> se réinitialise (<see cref="Clear"/>) sans libérer son stockage :
/// il est alloué une fois, en dehors du chemin critique, puis réutilisé à chaque envoi, aucune
/// allocation tant qu'il ne déborde pas.
///
/// <para>La capacité n'est jamais réduite : ce tampon reste par connexion et grossit jusqu'au plus
/// gros message sortant observé, borné par <see cref="MaxCapacity"/>.</para>
///
/// <para>En cas de débordement de la capacité, le tampon est redimensionné en doublant sa taille
/// actuelle, sans dépasser <see cref="MaxCapacity"/>. Un message plus gros que
/// <see cref="MaxCapacity"/> ne peut pas faire croître la mémoire au-delà : il est plutôt abandonné
/// avec une <see cref="InvalidOperationException"/> explicite.</para>
/// </summary>
public sealed class ReusableBufferWriter : IBufferWriter<byte>
{
    /// <summary>
    /// Capacité maximale du tampon. Elle est assez grande pour n'importe quel message de contrôle
    /// envoyé ici, tout en restant bornée par connexion.
    /// </summary>
    public const int MaxCapacity = 1 << 20;

    private byte[] _buffer;
    private int _written;

    public ReusableBufferWriter(int initialCapacity = 1024)
    {
        // The initial capacity must already fit under MaxCapacity; otherwise growth could never
        // bring it back within the limit.
        if (initialCapacity <= 0 || initialCapacity > MaxCapacity)
        {
            throw new ArgumentOutOfRangeException(nameof(initialCapacity));
        }
        _buffer = new byte[initialCapacity];
    }

    /// <summary>Octets actuellement écrits depuis la dernière remise à zéro.</summary>
    public int WrittenCount => _written;

    /// <summary>Capacité actuelle du tampon sous-jacent.</summary>
    public int Capacity => _buffer.Length;

    /// <summary>
    /// Segment immuable couvrant les octets écrits, valide jusqu'à la prochaine
    /// <see cref="Clear"/>. Sans allocation : utilisé pour envoyer le paquet écrit en un seul
    /// appel synchrone.
    /// </summary>
    public ReadOnlySpan<byte> WrittenSpan => new ReadOnlySpan<byte>(_buffer, 0, _written);

    /// <summary>
    /// Remet la longueur écrite à zéro sans libérer le stockage : il est réutilisé tel
    /// quel pour l'envoi suivant, aucune allocation tant qu'il ne déborde pas.
    /// </summary>
    public void Clear() => _written = 0;

    public void Advance(int count)
    {
        // Advancing past the space handed out would expose bytes that were never written, so the
        // bound is the remaining capacity.
        if (count < 0 || count > _buffer.Length - _written)
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }
        _written += count;
    }

    public Memory<byte> GetMemory(int sizeHint = 0)
    {
        EnsureCapacity(sizeHint);
        // The memory covers all remaining space, which may be larger than sizeHint.
        return new Memory<byte>(_buffer, _written, _buffer.Length - _written);
    }

    public Span<byte> GetSpan(int sizeHint = 0)
    {
        EnsureCapacity(sizeHint);
        return new Span<byte>(_buffer, _written, _buffer.Length - _written);
    }

    private void EnsureCapacity(int sizeHint)
    {
        if (sizeHint < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sizeHint));
        }
        // A sizeHint of 0 follows the IBufferWriter convention of "any non-empty span", so at
        // least one byte is guaranteed.
        var requirement = sizeHint == 0 ? 1 : sizeHint;
        if (_buffer.Length - _written >= requirement)
        {
            return;
        }
        // En cas de débordement, on double la capacité actuelle, plafonnée à MaxCapacity.
        var needed = (long)_written + requirement;
        if (needed > MaxCapacity)
        {
            throw new InvalidOperationException("Message trop volumineux pour le tampon d'émission.");
        }
        // Example: 1024 bytes used, 300 needed, so 1324 are required; doubling gives 2048, and a
        // single request for 5000 bytes grows straight to 6024, never above 1 MiB.
        var desired = Math.Min(Math.Max((long)_buffer.Length * 2, needed), MaxCapacity);
        // Array.Resize keeps the bytes already written, so a header written earlier survives the
        // growth.
        Array.Resize(ref _buffer, (int)desired);
    }
}
