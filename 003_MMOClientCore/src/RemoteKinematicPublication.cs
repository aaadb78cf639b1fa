/*
 * Holds a player count and an NPC count and exposes their sum, computed on each read.
 */
namespace MMO.ClientCore;

internal readonly struct RemoteKinematicPublication
{
    public RemoteKinematicPublication(int playerCount, int npcCount)
    {
        PlayerCount = playerCount;
        NpcCount = npcCount;
    }

    public int PlayerCount { get; }
    public int NpcCount { get; }
    public int TotalCount => PlayerCount + NpcCount;
}
