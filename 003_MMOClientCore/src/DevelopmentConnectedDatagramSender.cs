using System;
using System.Net.Sockets;

namespace MMO.ClientCore;

/// <summary>
/// Applies development impairment after the session has produced one finished
/// datagram. No encode or trust work belongs behind this boundary.
/// </summary>
internal sealed class DevelopmentConnectedDatagramSender
{
    private readonly Socket _socket;
    private readonly Action<SocketError> _reportSocketError;
    private readonly Random _random;
    private readonly double _loss;
    private readonly double _duplication;
    private readonly double _reordering;
    /// <summary>
    /// Holds at most one delayed datagram of up to 1200 bytes; a longer datagram makes CopyTo
    /// throw.
    /// </summary>
    private readonly byte[] _pendingDatagram = new byte[1200];
    private int _pendingLength;

    public DevelopmentConnectedDatagramSender(
        Socket socket,
        DevelopmentProtocolClientOptions options,
        Action<SocketError> reportSocketError)
    {
        _socket = socket;
        _reportSocketError = reportSocketError;
        _random = new Random(options.RandomSeed);
        _loss = options.PacketLoss;
        _duplication = options.PacketDuplication;
        _reordering = options.PacketReordering;
    }

    public ulong DroppedPackets { get; private set; }
    public ulong DuplicatedPackets { get; private set; }
    public ulong ReorderedPackets { get; private set; }
    public ulong SentDatagrams { get; private set; }
    public ulong SentBytes { get; private set; }

    /// <summary>
    /// WSAEWOULDBLOCK and connected ICMP/timeout reports are datagram loss.
    /// Partial sends are reported as a message-size error; other socket
    /// faults propagate to the caller.
    /// </summary>
    public static bool IsRecoverableSocketError(SocketError socketError)
    {
        return socketError is SocketError.WouldBlock or
               SocketError.ConnectionRefused or
               SocketError.ConnectionReset or
               SocketError.HostDown or
               SocketError.HostUnreachable or
               SocketError.NetworkDown or
               SocketError.NetworkUnreachable or
               SocketError.NoBufferSpaceAvailable or
               SocketError.TimedOut;
    }

    public void Send(ReadOnlySpan<byte> datagram)
    {
        // Loss is checked first, so a dropped datagram never releases the pending one.
        if (_random.NextDouble() < _loss)
        {
            DroppedPackets++;
            return;
        }

        // A held datagram goes out right after the new one, so a delay spans only one send.
        if (_pendingLength > 0)
        {
            SendNow(datagram);
            SendNow(_pendingDatagram.AsSpan(0, _pendingLength));
            _pendingLength = 0;
            return;
        }

        // Only reached with nothing pending, so at most one copy is ever held.
        if (_random.NextDouble() < _reordering)
        {
            // No worker thread or sleep: jitter is modeled by delivering the
            // next new datagram first, bounded to one pending copy.
            datagram.CopyTo(_pendingDatagram);
            _pendingLength = datagram.Length;
            ReorderedPackets++;
            return;
        }

        SendNow(datagram);
    }

    public void Flush()
    {
        if (_pendingLength == 0)
        {
            return;
        }

        SendNow(_pendingDatagram.AsSpan(0, _pendingLength));
        _pendingLength = 0;
    }

    private void SendNow(ReadOnlySpan<byte> datagram)
    {
        if (!TrySendNow(datagram))
        {
            return;
        }

        // A duplicate is tried only after the first copy succeeds, and it is counted only if it is
        // also sent in full.
        if (_random.NextDouble() < _duplication && TrySendNow(datagram))
        {
            DuplicatedPackets++;
        }
    }

    private bool TrySendNow(ReadOnlySpan<byte> datagram)
    {
        try
        {
            // Exceptions not listed as recoverable propagate, which can leave a held datagram
            // unsent.
            int sent = _socket.Send(datagram, SocketFlags.None);
            if (sent != datagram.Length)
            {
                // Partial stream-style semantic writes are invalid for one UDP
                // datagram. Never request a retry of the tail.
                _reportSocketError(SocketError.MessageSize);
                return false;
            }

            // Only complete sends count toward the datagram and byte totals.
            SentDatagrams++;
            SentBytes += (ulong)sent;
            return true;
        }
        catch (SocketException exception) when (
            IsRecoverableSocketError(exception.SocketErrorCode))
        {
            _reportSocketError(exception.SocketErrorCode);
            return false;
        }
    }
}
