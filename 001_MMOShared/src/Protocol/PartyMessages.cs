/*
 * Byte-sized party codes: the request kinds, with Invite at zero, and the refusal reasons, with
 * None at zero.
 */
using MemoryPack;

namespace MMO.Shared.Protocol {
    public enum PartyRequestKind : byte {
        Invite = 0,
        Answer = 1,
        Leave = 2,
        Kick = 3,
    }

    public enum PartyRejectReason : byte {
        None = 0,
        UnknownPlayer = 1,
        SelfTarget = 2,
        TargetInParty = 3,
        TargetBusy = 4,
        PartyFull = 5,
        NotLeader = 6,
        NotInParty = 7,
        NoInvitation = 8,
        InvitationExpired = 9,
        TooFrequent = 10,
        InvalidName = 11,
        NotAMember = 12,
    }
}
