using MemoryPack;

namespace MMO.Shared.Protocol
{
    /// <summary>
    /// 서버 → 클라: MonsterGroup 삭제 통지.
    /// </summary>
    [MemoryPackable]
    public partial class MonsterGroupRemoved
    {
        /// <summary>
        /// Defaults to an empty string rather than null, so a message built without a group id
        /// still holds a non-null value.
        /// </summary>
        public string GroupId { get; set; } = string.Empty;
    }
}
