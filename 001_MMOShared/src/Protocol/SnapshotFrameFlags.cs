/*
 * Byte-sized snapshot frame flags; the two defined bits combine, giving values 0 to 3.
 */
using System;
using System.Buffers.Binary;

namespace MMO.Shared.Protocol
{
    [Flags]
    public enum SnapshotFrameFlags : byte
    {
        None = 0,
        AcknowledgementRequested = 1 << 0,
        IndependentRemoteKinematics = 1 << 1
    }
}
