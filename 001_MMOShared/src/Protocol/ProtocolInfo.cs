/*
 * Derives the connection key by appending the protocol version, formatted culture-invariantly, to
 * a fixed prefix.
 */
using System.Globalization;

namespace MMO.Shared.Protocol
{
    public static class ProtocolInfo
    {
        public const int Version = 37;
        public const string ConnectionKeyPrefix = "arkos-v";

        public static string ConnectionKey =>
            ConnectionKeyPrefix + Version.ToString(CultureInfo.InvariantCulture);
    }
}
