using System;

namespace MMO.Shared.Protocol
{
    /// <summary>
    /// Independent presentation observation families. The ordinal names are serialized by the
    /// server's sanitized diagnostics surface and must not be reassigned once deployed.
    /// </summary>
    [Flags]
    public enum ClientDiagnosticsFlags : uint
    {
        /// <summary>
        /// Each bit selects one family of observations, so a report may carry any mix of them.
        /// </summary>
        None = 0,
        Final = 1 << 0,
        FrameTiming = 1 << 1,
        ManagedMemory = 1 << 2,
        Transport = 1 << 3,
        Snapshot = 1 << 4,
        Prediction = 1 << 5,
        PlayerPresentation = 1 << 6,
        NpcPresentation = 1 << 7,
        Visibility = 1 << 8,
        AreaRendering = 1 << 9,
        Combat = 1 << 10,
        Targeting = 1 << 11,
        Interaction = 1 << 12,
        Portal = 1 << 13,
        RemoteDiscontinuity = 1 << 14,
        /// <summary>
        /// Bit 15 is the last one used; the uint backing type leaves bits 16 to 31 free for
        /// appending.
        /// </summary>
        LocalPredictionPresentation = 1 << 15
    }
}
