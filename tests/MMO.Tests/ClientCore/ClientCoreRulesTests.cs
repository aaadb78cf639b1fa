/*
 * Unit tests that drive two ClientCore rules directly, with no network. The first covers the
 * server tick estimator's seeding, advancing and correction threshold. The second covers the
 * snapshot assembler's acceptance of chunks and its completion flag.
 */
using MMO.ClientCore;
using MMO.Shared.Protocol;
using Xunit;

namespace MMO.Tests;

public class ClientCoreRulesTests
{
    [Fact]
    public void ServerTickEstimatorAdvancesAndCorrectsOnlyOutsideTheAllowance()
    {
        var estimator = new ServerTickEstimator();
        estimator.Seed(100);
        estimator.AdvanceOneTick();
        estimator.AdvanceOneTick();
        Assert.Equal(102UL, estimator.EstimatedTick);

        // The estimate is 102 and the observed tick is 104, so the gap of 2 stays within the 3.0
        // allowance and nothing changes.
        estimator.Observe(104, 3.0);
        Assert.Equal(102UL, estimator.EstimatedTick);
        Assert.Equal(0u, estimator.HardCorrectionRevision);

        // A gap of 8 (110 − 102) exceeds 3.0, so the estimate jumps to 110, the revision counts 1
        // and the correction size of 8 is recorded.
        estimator.Observe(110, 3.0);
        Assert.Equal(110UL, estimator.EstimatedTick);
        Assert.Equal(1u, estimator.HardCorrectionRevision);
        Assert.Equal(8.0, estimator.LastCorrectionTicks, 6);
    }

    [Fact]
    public void SnapshotAssemblerAcceptsNewChunksAndIgnoresPublishedOrRepeatedOnes()
    {
        var assembler = new AtomicSnapshotAssembler();
        var first = new SnapshotChunkHeader(5, 50, 0, 2, 0, 0, 0, 0);
        var second = new SnapshotChunkHeader(5, 50, 1, 2, 0, 0, 0, 0);

        // A header whose first field is 0 is refused as Invalid.
        Assert.Equal(SnapshotChunkBeginResult.Invalid,
            assembler.BeginChunk(new SnapshotChunkHeader(0, 50, 0, 1, 0, 0, 0, 0), 0, out _));
        // When the second argument equals the header's first field (5), the chunk is Ignored; with
        // 4 the same chunk is Accepted.
        Assert.Equal(SnapshotChunkBeginResult.Ignored, assembler.BeginChunk(in first, 5, out _));

        Assert.Equal(SnapshotChunkBeginResult.Accepted, assembler.BeginChunk(in first, 4, out _));
        Assert.True(assembler.CompleteChunk(in first, 0));
        // Beginning an already completed chunk again is Ignored, and with one of two chunks done
        // the snapshot is not yet complete.
        Assert.Equal(SnapshotChunkBeginResult.Ignored, assembler.BeginChunk(in first, 4, out _));
        Assert.False(assembler.IsComplete);

        Assert.Equal(SnapshotChunkBeginResult.Accepted, assembler.BeginChunk(in second, 4, out _));
        Assert.True(assembler.CompleteChunk(in second, 0));
        Assert.True(assembler.IsComplete);
    }
}
