using MemoryPack;

namespace MMO.Shared.Protocol
{
    /// <summary>
    /// 상점 품목 정보.
    /// </summary>
    [MemoryPackable]
    public partial class ShopItemInfo
    {
        /// <summary>
        /// Members serialize by position, so any new field belongs after Kind.
        /// </summary>
        public int TemplateId { get; set; }
        public string Name { get; set; } = string.Empty;
        public long Price { get; set; }
        public short RequiredLevel { get; set; }
        /// <summary>
        /// Kind is a raw byte on the wire, with no enum type enforced here.
        /// </summary>
        public byte Kind { get; set; }
    }

    /// <summary>
    /// 클라 → 서버: NPC 서비스(상점) 열기 요청.
    /// </summary>
    [MemoryPackable]
    public partial class ServiceOpenRequest
    {
        public string NpcId { get; set; } = string.Empty;
    }

    /// <summary>
    /// 클라 → 서버: 구매 요청.
    /// </summary>
    [MemoryPackable]
    public partial class ShopBuyRequest
    {
        public string NpcId { get; set; } = string.Empty;
        public int TemplateId { get; set; }
        /// <summary>
        /// Quantity is a signed int, so zero or negative counts can reach the server.
        /// </summary>
        public int Quantity { get; set; }
    }

    /// <summary>
    /// 클라 → 서버: 판매 요청.
    /// </summary>
    [MemoryPackable]
    public partial class ShopSellRequest
    {
        public string NpcId { get; set; } = string.Empty;
        /// <summary>
        /// Sales name a specific owned item by a long id, unlike purchases, which name a template.
        /// </summary>
        public long ItemId { get; set; }
        public int Quantity { get; set; }
    }

    /// <summary>
    /// 클라 → 서버: 회복사(Healer) 트리거.
    /// </summary>
    [MemoryPackable]
    public partial class HealRequest
    {
        public string NpcId { get; set; } = string.Empty;
    }
}
