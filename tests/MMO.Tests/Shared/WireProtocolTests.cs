/*
 * Exercises the binary wire layer. Snapshots are encoded into fixed-size payloads, framed into a
 * datagram behind a 40-byte packet header, read back, and sent as deltas against a baseline
 * snapshot. Readers must refuse inconsistent input: wrong lengths, a changed first header byte,
 * non-canonical flag bits, unknown delta mask bits, a baseline for another entity, and malformed
 * kinematic batches. ReceiveWindow tracks which sequence numbers arrived within a 32-wide history,
 * and RttEstimator turns acknowledgements of recorded send times into latest and smoothed
 * round-trip times.
 */
using System.Buffers.Binary;
using MMO.Shared.Protocol;
using MMO.Shared.Simulation;
using Xunit;

namespace MMO.Tests;

public class WireProtocolTests
{
    /// <summary>
    /// Only the tick, X position, health, ability phase and movement flags vary, so a delta between
    /// two of these snapshots carries only the fields a test changes.
    /// </summary>
    private static PlayerSnapshot Player(
        ulong tick,
        int x,
        ushort health,
        AbilityPhase phase = AbilityPhase.Idle,
        MovementStateFlags flags = MovementStateFlags.Grounded) =>
        new PlayerSnapshot(tick, 42, 7, x, 0, -300, 12, 0, -5, 1000, -20, flags, health, 0, 0, 0,
            3, 90, 200, phase, AbilityResult.None, 10, 20, 30,
            abilitySpatialMode: AbilitySpatialMode.AnchoredAtAuthoritativeOrigin);

    /// <summary>
    /// NPC snapshots differ only in health and id, the two values the delta tests vary.
    /// </summary>
    private static NpcSnapshot Npc(ushort health, ulong id = 900) =>
        new NpcSnapshot(5, id, 100, 0, 200, 0, 0, 0, 0, health, 80, 1000,
            NpcArchetype.TrainingDummy, NpcInteractionKind.None, NpcFlags.Targetable);

    [Fact]
    public void PlayerSnapshotTravelsInADatagramAndADeltaRebuildsTheNextOne()
    {
        var snapshot = Player(100, 1000, 50);
        var payload = new byte[PlayerSnapshot.WireSize];
        Assert.True(MessageCodec.TryWritePlayerSnapshot(payload, snapshot));

        var buffer = new byte[1200];
        var writer = new DatagramWriter(buffer);
        Assert.True(writer.TryAddMessage(MessageType.PlayerSnapshot, MessageChannel.Snapshot, payload));
        Assert.True(writer.TryComplete(PacketFlags.None, 42, 9, 8, 1, 100, out int length));
        // The length is the 40-byte packet header, a 4-byte frame header and the 110-byte snapshot
        // body.
        Assert.Equal(40 + 4 + 110, length);

        var datagram = buffer.AsSpan(0, length);
        Assert.True(PacketCodec.TryReadHeader(datagram, out var header));
        Assert.Equal(42ul, header.ConnectionId);
        Assert.Equal((byte)1, header.MessageCount);
        int offset = 0;
        // Frames are read after the packet header, and offset advances past the whole frame, 4 +
        // 110 = 114.
        Assert.True(PacketCodec.TryReadMessageFrame(datagram[40..], ref offset, out var type, out var channel, out var body));
        Assert.Equal(MessageType.PlayerSnapshot, type);
        Assert.Equal(MessageChannel.Snapshot, channel);
        Assert.Equal(114, offset);
        Assert.True(MessageCodec.TryReadPlayerSnapshot(body, out var read));
        Assert.Equal(snapshot.PositionZMillimetres, read.PositionZMillimetres);
        Assert.Equal(snapshot.AbilitySpatialMode, read.AbilitySpatialMode);

        // The tick, X, health and ability phase differ from the baseline that was read back; every
        // other field matches.
        var next = Player(101, 1117, 45, AbilityPhase.Telegraph);
        var delta = new byte[128];
        Assert.True(SnapshotDeltaCodec.TryWritePlayerDelta(delta, next, read, out int written));
        // Header 12 + PositionX 4 + Health 2 + presentation byte 1.
        Assert.Equal(19, written);
        // The reader needs the new tick and the same baseline, and fields absent from the delta,
        // such as Z, are copied from that baseline.
        Assert.True(SnapshotDeltaCodec.TryReadPlayerDelta(delta.AsSpan(0, written), 101, read, out var rebuilt));
        Assert.Equal(101ul, rebuilt.ServerTick);
        Assert.Equal(1117, rebuilt.PositionXMillimetres);
        Assert.Equal((ushort)45, rebuilt.Health);
        Assert.Equal(AbilityPhase.Telegraph, rebuilt.AbilityPhase);
        Assert.Equal(-300, rebuilt.PositionZMillimetres);
    }

    [Fact]
    public void HeaderAndFrameReadersRejectInconsistentDatagrams()
    {
        var datagram = new byte[44];
        // The header declares 4 payload bytes and one message, which exactly fills the 44-byte
        // buffer.
        Assert.True(PacketCodec.TryWriteHeader(datagram, new PacketHeader(PacketFlags.None, 1, 2, 3, 4, 5, 4, 1)));
        Assert.True(PacketCodec.TryReadHeader(datagram, out _));
        // The declared payload length must match the datagram exactly.
        Assert.False(PacketCodec.TryReadHeader(datagram.AsSpan(0, 43), out _));
        var wrongMagic = (byte[])datagram.Clone();
        wrongMagic[0] ^= 1;
        Assert.False(PacketCodec.TryReadHeader(wrongMagic, out _));
        datagram[38] = 0; // a non-empty payload with no messages
        Assert.False(PacketCodec.TryReadHeader(datagram, out _));
        // 40 + 1161 = 1201 bytes would overrun the 1200-byte buffer, so the write is refused.
        Assert.False(PacketCodec.TryWriteHeader(new byte[1200], new PacketHeader(PacketFlags.None, 1, 2, 3, 4, 5, 1161, 1)));

        var frame = new byte[] { (byte)MessageType.Ping, 0, 10, 0, 1, 2, 3, 4, 5 };
        int offset = 0;
        // The malformed frame is refused, and offset stays at 0 rather than moving past it.
        Assert.False(PacketCodec.TryReadMessageFrame(frame, ref offset, out _, out _, out _));
        Assert.Equal(0, offset);

        var writer = new DatagramWriter(new byte[1200]);
        // Sixteen 16-byte frames use only 256 bytes, so the seventeenth is refused by a limit on
        // the message count, not by lack of space.
        for (int i = 0; i < 16; i++)
        {
            Assert.True(writer.TryAddMessage(MessageType.Ping, MessageChannel.Control, new byte[12]));
        }
        Assert.False(writer.TryAddMessage(MessageType.Ping, MessageChannel.Control, new byte[12]));
    }

    [Fact]
    public void PlayerSnapshotCodecRefusesNonCanonicalFlagsAndPresentation()
    {
        var buffer = new byte[PlayerSnapshot.WireSize];
        // A base handle without Grounded is not canonical; handle 7 names no elevator.
        Assert.False(MessageCodec.TryWritePlayerSnapshot(buffer, Player(1, 0, 1, flags: MovementBaseState.Pack(MovementStateFlags.None, 1))));
        Assert.False(MessageCodec.TryWritePlayerSnapshot(buffer, Player(1, 0, 1, flags: MovementBaseState.Pack(MovementStateFlags.Grounded, 7))));
        // Handle 6 packed with Grounded is accepted.
        Assert.True(MessageCodec.TryWritePlayerSnapshot(buffer, Player(1, 0, 1, flags: MovementBaseState.Pack(MovementStateFlags.Grounded, 6))));

        // Turning on one extra bit in byte 66 of a valid encoding makes the reader refuse it. A
        // buffer one byte short of the 110-byte size is refused as well.
        buffer[66] |= 0b0001_0000;
        Assert.False(MessageCodec.TryReadPlayerSnapshot(buffer, out _));
        Assert.False(MessageCodec.TryReadPlayerSnapshot(new byte[109], out _));
    }

    [Fact]
    public void DeltaReadersRejectUnknownBitsShortTrailingAndForeignRecords()
    {
        var baseline = Npc(80);
        var delta = new byte[64];
        // Lowering health from 80 to 60 gives a 12-byte delta, and reading it needs the new tick,
        // 6, together with the same baseline.
        Assert.True(SnapshotDeltaCodec.TryWriteNpcDelta(delta, Npc(60), baseline, out int written));
        Assert.Equal(12, written);
        Assert.True(SnapshotDeltaCodec.TryReadNpcDelta(delta.AsSpan(0, written), 6, baseline, out var npc));
        Assert.Equal((ushort)60, npc.Health);

        // The input must be exactly the delta's length: one byte missing or one byte extra fails.
        Assert.False(SnapshotDeltaCodec.TryReadNpcDelta(delta.AsSpan(0, written - 1), 6, baseline, out _));
        Assert.False(SnapshotDeltaCodec.TryReadNpcDelta(delta.AsSpan(0, written + 1), 6, baseline, out _));
        var unknownBit = delta.AsSpan(0, written).ToArray();
        unknownBit[9] |= 1 << 5; // mask bit 13, above Flags
        Assert.False(SnapshotDeltaCodec.TryReadNpcDelta(unknownBit, 6, baseline, out _));
        // A baseline with id 901 instead of 900 belongs to another NPC, so the delta is refused.
        Assert.False(SnapshotDeltaCodec.TryReadNpcDelta(delta.AsSpan(0, written), 6, Npc(80, 901), out _));
    }

    [Fact]
    public void PlayerDeltaMaskMayDropChangedFieldsButNeverAddUnchangedOnes()
    {
        var baseline = Player(1, 0, 50);
        var current = Player(2, 5, 50);
        var buffer = new byte[128];
        uint healthBit = 1u << (int)PlayerSnapshotDeltaField.Health;
        // Forcing the health bit while health is unchanged is refused.
        Assert.False(SnapshotDeltaCodec.TryWritePlayerDelta(buffer, current, baseline, healthBit, out _));

        // Leaving a changed field out is allowed: the reader keeps the baseline value.
        Assert.True(SnapshotDeltaCodec.TryWritePlayerDelta(buffer, current, baseline, 0, out int written));
        // With an empty mask only the 12-byte header is written, and X stays at the baseline's 0
        // instead of 5.
        Assert.Equal(12, written);
        Assert.True(SnapshotDeltaCodec.TryReadPlayerDelta(buffer.AsSpan(0, written), 2, baseline, out var kept));
        Assert.Equal(0, kept.PositionXMillimetres);
        // With every mask bit set, a player delta reaches its largest size, 106 bytes.
        Assert.Equal(106, SnapshotDeltaCodec.GetPlayerDeltaWireSize(uint.MaxValue));
    }

    [Fact]
    public void ReceiveWindowAcceptsEachSequenceOnceWithinThirtyTwo()
    {
        var window = new ReceiveWindow();
        Assert.True(window.TryAccept(100));
        Assert.False(window.TryAccept(100));
        // 100 is three behind the newest, 103, and is recorded as bit 2, so bit n marks the
        // sequence n + 1 behind the newest.
        Assert.True(window.TryAccept(103));
        Assert.Equal(0b100u, window.HistoryBits);
        // 101 is recorded as bit 1 and refused when repeated. 70 is 33 behind 103, outside the
        // 32-wide window.
        Assert.True(window.TryAccept(101));
        Assert.False(window.TryAccept(101));
        Assert.False(window.TryAccept(70));

        // Jumping 37 ahead to 140 pushes all earlier history out, so the bits reset to 0. 108,
        // exactly 32 behind, is still accepted and reported as acknowledged.
        Assert.True(window.TryAccept(140));
        Assert.Equal(0u, window.HistoryBits);
        Assert.True(window.TryAccept(108));
        Assert.True(SequenceMath.IsAcknowledged(108, 140, window.HistoryBits));
    }

    [Fact]
    public void RttEstimatorSmoothsSamplesAndIgnoresStaleAcknowledgements()
    {
        var rtt = new RttEstimator(1000);
        rtt.RecordSent(1, 0);
        rtt.RecordSent(2, 0);
        rtt.RecordSent(3, 100);
        // The first sample, 100 - 0 = 100 ms, becomes the smoothed value directly.
        rtt.ProcessAcknowledgements(1, 0, 100);
        Assert.Equal(100.0, rtt.SmoothedMilliseconds);

        // Only the direct acknowledgement samples; sequence 2 is cleared through the bits.
        rtt.ProcessAcknowledgements(3, 0b1, 280);
        // Sequence 3 was sent at 100, so an acknowledgement at 280 gives 180 ms. Smoothing then
        // moves one eighth of the way: 100 + (180 - 100) / 8 = 110.
        Assert.Equal(180.0, rtt.LatestMilliseconds);
        Assert.Equal(110.0, rtt.SmoothedMilliseconds);
        Assert.Equal(2ul, rtt.AcknowledgedPackets);

        // The bit already cleared sequence 2, so its late direct acknowledgement finds no record
        // and the count stays at 2.
        rtt.ProcessAcknowledgements(2, 0, 900);
        Assert.Equal(2ul, rtt.AcknowledgedPackets);
    }

    /// <summary>
    /// Builds a batch of two compact-handle NPC rows after an 18-byte header. The first row holds
    /// offsets, a velocity word and flags, and the second holds only its handle.
    /// </summary>
    private static byte[] NpcBatch(ushort firstHandle, ushort secondHandle, uint firstVelocityWord)
    {
        var bytes = new byte[18 + 2 * 16];
        bytes[0] = RemoteKinematicBatchCodec.FormatVersion;
        bytes[1] = (byte)RemoteKinematicKind.NonPlayerCharacter;
        bytes[2] = (byte)RemoteKinematicIdentityMode.CompactHandle16;
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(4), 2);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(6), 1000);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(14), -2000);
        var row = bytes.AsSpan(18);
        BinaryPrimitives.WriteUInt16LittleEndian(row, firstHandle);
        BinaryPrimitives.WriteInt16LittleEndian(row[2..], 123);
        BinaryPrimitives.WriteInt16LittleEndian(row[6..], -10);
        BinaryPrimitives.WriteUInt32LittleEndian(row[8..], firstVelocityWord);
        BinaryPrimitives.WriteUInt16LittleEndian(row[12..], 4000);
        BinaryPrimitives.WriteUInt16LittleEndian(row[14..], (ushort)(NpcFlags.Targetable | NpcFlags.Moving));
        BinaryPrimitives.WriteUInt16LittleEndian(row[16..], secondHandle);
        return bytes;
    }

    /// <summary>
    /// Reads into a four-slot buffer and keeps only the success flag.
    /// </summary>
    private static bool Reads(byte[] batch) =>
        RemoteKinematicBatchCodec.TryRead(batch, new RemoteKinematicSample[4], out _, out _, out _, out _, out _, out _);

    [Fact]
    public void KinematicBatchReadsQuantizedNpcRowsAndRejectsBrokenOrder()
    {
        // Velocity x = -1 in bits 0-9 and z = 2 in bits 20-29.
        uint velocity = 0x3FFu | (2u << 20);
        var samples = new RemoteKinematicSample[4];
        // Each position is the origin plus the offset times 10: 1000 + 123 × 10 = 2230 and -2000 +
        // -10 × 10 = -2100. The second row has zero offsets, so its Z equals the batch origin.
        Assert.True(RemoteKinematicBatchCodec.TryRead(NpcBatch(5, 9, velocity), samples,
            out var kind, out _, out _, out _, out int originZ, out int count));
        Assert.Equal(RemoteKinematicKind.NonPlayerCharacter, kind);
        Assert.Equal(2, count);
        Assert.Equal(2230, samples[0].PositionXMillimetres);
        Assert.Equal(-2100, samples[0].PositionZMillimetres);
        Assert.Equal((short)-1, samples[0].VelocityXMillimetresPerTick);
        Assert.Equal(NpcFlags.Targetable | NpcFlags.Moving, samples[0].NpcFlags);
        Assert.Equal((ushort)9, samples[1].CompactHandle);
        Assert.Equal(originZ, samples[1].PositionZMillimetres);

        // Repeating handle 5 in both rows makes the read fail.
        Assert.False(Reads(NpcBatch(5, 5, velocity)));
        // Movement-base bits belong to player rows only.
        Assert.False(Reads(NpcBatch(5, 9, velocity | (1u << 30))));
        // A byte trailing the declared rows makes the read fail.
        var trailing = NpcBatch(5, 9, velocity);
        Array.Resize(ref trailing, trailing.Length + 1);
        Assert.False(Reads(trailing));
    }
}
