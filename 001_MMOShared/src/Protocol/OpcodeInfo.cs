/*
 * Holds an opcode's direction, delivery kind and channel. All four are fixed in the constructor,
 * and the channel defaults to NetChannels.Reliable.
 */
namespace MMO.Shared.Protocol;

public sealed class OpcodeInfo
{
    public OpcodeInfo(Opcode opcode, MessageDirection direction, DeliveryKind delivery, byte channel = NetChannels.Reliable)
    {
        Opcode = opcode;
        Direction = direction;
        Delivery = delivery;
        Channel = channel;
    }

    public Opcode Opcode { get; }
    public MessageDirection Direction { get; }
    public DeliveryKind Delivery { get; }
    public byte Channel { get; }
}
