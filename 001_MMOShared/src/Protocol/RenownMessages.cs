/*
 * Byte-sized renown enums: the domain a renown entry belongs to, and the kind of banner shown.
 */
using MemoryPack;

namespace MMO.Shared.Protocol {
    public enum RenownDomainKind : byte {
        Spell = 0,
        Monster = 1,
        Map = 2,
    }

    public enum RenownBannerKind : byte {
        MapTenant = 0,
        TenantArrived = 1,
        FirstEngraved = 2,
        BecameTenant = 3,
        TierReached = 4,
    }
}
