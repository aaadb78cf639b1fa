/*
 * Tests for the shared envelope format and MessageDispatcher. Envelope.Write puts the opcode in
 * front of the serialized message. Dispatch reads the opcode, decodes the message and passes it to
 * the handler registered for that opcode, together with a caller-supplied context value. Short,
 * unknown or undecodable packets come back as result codes instead of exceptions, and registration
 * refuses duplicates and Opcode.Invalid. The last test checks the static opcode table's delivery,
 * channel and direction data.
 */
using MMO.Shared.Net;
using MMO.Shared.Protocol;
using MMO.Shared.World;
using Xunit;

namespace MMO.Tests;

public class EnvelopeDispatchTests
{
    [Fact]
    public void EnvelopeIsDispatchedToTheHandlerRegisteredForItsOpcode()
    {
        // The small 8-byte starting capacity forces the writer to grow while writing this message.
        var writer = new ReusableBufferWriter(8);
        var sent = new EntityPathStarted
        {
            EntityId = 77,
            MapId = "plaine",
            Start = new GridPoint(1, 2),
            Steps = new[] { new GridPoint(2, 2), new GridPoint(3, 3) },
            Sequence = 5,
            Speed = 2,
        };
        var packet = Envelope.Write(writer, Opcode.EntityPathStarted, sent).ToArray();
        // Opcode 0x0102 goes out little-endian; the writer grew past its 8-byte start.
        Assert.Equal(new byte[] { 0x02, 0x01 }, packet[..2]);
        Assert.True(writer.Capacity > 8);

        var received = new List<(string, EntityPathStarted)>();
        // Register returns the dispatcher, so registrations chain. The extra MoveRequest handler
        // shows that only the handler matching the opcode runs.
        var dispatcher = new MessageDispatcher<string>()
            .Register<EntityPathStarted>(Opcode.EntityPathStarted, (context, message) => received.Add((context, message)))
            .Register<MoveRequest>(Opcode.MoveRequest, (_, _) => { });

        // The "conn-1" context reaches the handler unchanged, and the out parameter reports the
        // opcode that was read.
        Assert.Equal(DispatchResult.Handled, dispatcher.Dispatch("conn-1", packet, out var opcode));
        Assert.Equal(Opcode.EntityPathStarted, opcode);
        var (context, message) = Assert.Single(received);
        Assert.Equal("conn-1", context);
        Assert.Equal(77, message.EntityId);
        Assert.Equal("plaine", message.MapId);
        Assert.Equal(new GridPoint(1, 2), message.Start);
        Assert.Equal(sent.Steps, message.Steps);
        Assert.Equal((byte)2, message.Speed);
    }

    [Fact]
    public void DispatchReportsShortUnknownAndMalformedPacketsWithoutThrowing()
    {
        int calls = 0;
        var dispatcher = new MessageDispatcher<int>()
            .Register<MoveRequest>(Opcode.MoveRequest, (_, _) => calls++);
        var writer = new ReusableBufferWriter();

        // One byte is shorter than the two-byte opcode, so the opcode comes back as Invalid.
        Assert.Equal(DispatchResult.TooShort, dispatcher.Dispatch(0, new byte[] { 1 }, out var opcode));
        Assert.Equal(Opcode.Invalid, opcode);

        var other = Envelope.Write(writer, Opcode.MoveRejected, new MoveRejected()).ToArray();
        // MoveRejected has no handler in this dispatcher.
        Assert.Equal(DispatchResult.UnknownOpcode, dispatcher.Dispatch(0, other, out _));

        var full = Envelope.Write(writer, Opcode.MoveRequest, new MoveRequest { TargetX = 1, TargetY = 2, Sequence = 3 }).ToArray();
        // A valid MoveRequest with its last two bytes cut off fails to decode.
        Assert.Equal(DispatchResult.Malformed, dispatcher.Dispatch(0, full[..^2], out _));

        // A null object decodes to null, which is never handed to a handler.
        var nullMessage = Envelope.Write<MoveRequest?>(writer, Opcode.MoveRequest, null).ToArray();
        Assert.Equal(DispatchResult.Malformed, dispatcher.Dispatch(0, nullMessage, out _));

        // The handler count of exactly 1 shows that none of the malformed packets reached it.
        Assert.Equal(DispatchResult.Handled, dispatcher.Dispatch(0, full, out _));
        Assert.Equal(1, calls);
    }

    [Fact]
    public void RegistrationRefusesDuplicatesAndTheInvalidOpcode()
    {
        var dispatcher = new MessageDispatcher<int>().Register<MoveRequest>(Opcode.MoveRequest, (_, _) => { });
        // Neither the duplicate nor the Invalid registration is added, so Count stays 1.
        Assert.Throws<InvalidOperationException>(() => dispatcher.Register<MoveRequest>(Opcode.MoveRequest, (_, _) => { }));
        Assert.Throws<ArgumentException>(() => dispatcher.Register<MoveRequest>(Opcode.Invalid, (_, _) => { }));
        Assert.Equal(1, dispatcher.Count);
        Assert.True(dispatcher.IsRegistered(Opcode.MoveRequest));
    }

    [Fact]
    public void OpcodeTableKeepsPingOffTheReliableChannel()
    {
        var ping = Opcodes.Get(Opcode.Ping);
        Assert.Equal(DeliveryKind.Unreliable, ping.Delivery);
        Assert.Equal(NetChannels.Unreliable, ping.Channel);

        Assert.True(Opcodes.TryGet(Opcode.MoveRequest, out var move));
        Assert.Equal(MessageDirection.ClientToServer, move.Direction);
        Assert.Equal(NetChannels.Reliable, move.Channel);

        // An unknown opcode gives false and null from TryGet, while Get throws.
        Assert.False(Opcodes.TryGet((Opcode)0xFFFF, out var missing));
        Assert.Null(missing);
        Assert.Throws<ArgumentOutOfRangeException>(() => Opcodes.Get((Opcode)0xFFFF));
    }
}
