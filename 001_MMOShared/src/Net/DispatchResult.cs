/*
 * Byte-sized outcome codes for dispatching one incoming message, with success (Handled) as zero.
 */
namespace MMO.Shared.Net {
    public enum DispatchResult : byte {
        Handled = 0,
        TooShort = 1,
        UnknownOpcode = 2,
        Malformed = 3,
    }
}
