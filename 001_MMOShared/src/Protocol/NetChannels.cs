namespace MMO.Shared.Protocol {
    public enum DeliveryKind : byte {
        ReliableOrdered = 0,
        Sequenced = 1,
        Unreliable = 2,
    }

    public static class NetChannels {
        /// <summary>
        /// Channel ids 0 to 3; Count must stay one past the highest id.
        /// </summary>
        public const byte Reliable = 0;
        public const byte Chat = 1;
        public const byte Unreliable = 2;
        public const byte Sequenced = 3;
        public const byte Count = 4;

        /// <summary>
        /// Seuil sous lequel un paquet non fiable tient sans fragmentation applicative.
        /// </summary>
        public const int MaxUnreliablePayload = 1200;
    }
}
