/*
 * Unit tests that drive three small ClientCore state holders through sequences of calls: the
 * server-response liveness timeout, tab-target ranking and ordering, and focus retention. Each
 * test builds the type directly and checks its answer after every step.
 */
using System.Collections.Generic;
using MMO.ClientCore;
using Xunit;

namespace MMO.Tests;

public class TrackerTests
{
    [Fact]
    public void LivenessTimesOutFromTheLastGrownDatagramCount()
    {
        var liveness = new ServerResponseLivenessTracker();
        // Reset to a datagram count of 0 at time 10. With a 4.0 timeout the tracker counts as
        // timed out from 14.0 on, inclusive.
        liveness.Reset(0, 10.0);
        Assert.False(liveness.HasTimedOut(13.9, 4.0));
        Assert.True(liveness.HasTimedOut(14.0, 4.0));

        // Observe returns true only when the count grows, here from 0 to 3, which moves
        // LastResponseAt to 12. An unchanged count at 14 changes nothing, so with a 3.0 timeout it
        // times out at 15.
        Assert.False(liveness.Observe(0, 12.0));
        Assert.True(liveness.Observe(3, 12.0));
        Assert.Equal(12.0, liveness.LastResponseAt);
        Assert.False(liveness.Observe(3, 14.0));
        Assert.False(liveness.HasTimedOut(14.9, 3.0));
        Assert.True(liveness.HasTimedOut(15.0, 3.0));
    }

    [Fact]
    public void TabRanksPutTheFrontTierFirstThenNearestThenKindAndId()
    {
        // A facing vector straight along +z, passed as the last pair of direction arguments.
        const int north = 1_000_000;
        // A zero facing vector yields no rank.
        Assert.False(TabTargetRanking.TryRank(0, 1000, 0, 0, 2, 1, out _));

        var ranks = new List<(TabTargetRank Rank, ulong Id)>();
        void Add(int dx, int dz, byte kind, ulong id)
        {
            Assert.True(TabTargetRanking.TryRank(dx, dz, 0, north, kind, id, out TabTargetRank rank));
            ranks.Add((rank, id));
        }

        Add(0, -500, 2, 1);       // behind, nearest of all
        Add(3000, 0, 2, 2);       // exactly to the side
        Add(0, 10_000, 2, 3);     // in front, far
        Add(1000, 2000, 2, 5);    // in front, near
        Add(-1000, 2000, 2, 4);   // in front, same distance: the lower id first
        Add(-1000, 2000, 1, 6);   // same distance again: the lower kind first
        ranks.Sort((left, right) => left.Rank.CompareTo(right.Rank));

        // The four entries ahead come first with tier 0: kind 1 before kind 2 at the same
        // distance, id 4 before id 5, then the far one. The behind and side entries follow with a
        // nonzero tier.
        Assert.Equal(new ulong[] { 6, 4, 5, 3, 1, 2 }, ranks.ConvertAll(entry => entry.Id));
        Assert.Equal(0, ranks[3].Rank.Tier);
        Assert.NotEqual(0, ranks[4].Rank.Tier);
    }

    [Fact]
    public void FocusIsDroppedOutOfRangeUnselectableOrOnceSeenAliveThenDead()
    {
        var focus = new FocusRetentionState();
        // Before Begin nothing is retained, even with every condition true.
        Assert.False(focus.ShouldRetain(true, true, true));

        // A focus begun alive is dropped as soon as any of the three conditions is false.
        focus.Begin(alive: true);
        Assert.True(focus.ShouldRetain(true, true, true));
        Assert.False(focus.ShouldRetain(true, true, false));
        Assert.False(focus.ShouldRetain(false, true, true));
        Assert.False(focus.ShouldRetain(true, false, true));

        // A focus begun dead survives a dead report until it has been seen alive once. After that,
        // a dead report drops it.
        focus.Begin(alive: false);
        Assert.True(focus.ShouldRetain(true, false, true));
        Assert.True(focus.ShouldRetain(true, true, true));
        Assert.False(focus.ShouldRetain(true, false, true));

        focus.Clear();
        Assert.False(focus.ShouldRetain(true, true, true));
    }
}
