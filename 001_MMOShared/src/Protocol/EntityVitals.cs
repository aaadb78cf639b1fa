using MemoryPack;

namespace MMO.Shared.Protocol
{
    /// <summary>
    /// HP / 레벨 / 경험치 같은 "비-트랜스폼" 식별 상태.
    ///
    /// 필드 순서는 와이어 형식 — MemoryPack 이 인덱스로 결합하므로 추가 시 맨 뒤에만 append.
    /// </summary>
    [MemoryPackable]
    public partial class EntityVitals
    {
        /// <summary>
        /// Members serialize in declaration order, so reordering these four changes the wire format
        /// for both client and server.
        /// </summary>
        public int Hp { get; set; }
        public int MaxHp { get; set; }
        public short Level { get; set; }
        public long Experience { get; set; }
    }
}
