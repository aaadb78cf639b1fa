/*
 * Byte-sized reasons a gathering request is refused, with None as zero for no refusal.
 */
namespace MMO.Shared.Protocol {
    public enum GatherRejectReason : byte {
        None = 0,
        UnknownNode = 1,
        NotOnMap = 2,
        TooFar = 3,
        InFight = 4,
        ProfessionTooLow = 5,
        NotReady = 6,
        BagFull = 7,
        TooFrequent = 8,
        Busy = 9,
    }
}
