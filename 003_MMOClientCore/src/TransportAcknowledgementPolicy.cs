namespace MMO.ClientCore;

public static class TransportAcknowledgementPolicy
{
    /// <summary>Transport byte counters are reported in whole KiB.</summary>
    public const ulong BytesPerKibibyte = 1024UL;
}
