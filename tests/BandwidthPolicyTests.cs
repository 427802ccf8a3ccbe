using Branebex.Agent.Core;

namespace Branebex.Agent.Tests;

public sealed class BandwidthPolicyTests
{
    [Theory]
    [InlineData(0L, 2, 1_000)]
    [InlineData(1_000L, 0, 1_000)]
    [InlineData(1_000L, 1, 750)]
    [InlineData(1_000_000_000_000L, 1, 60_000)]
    [InlineData(187_500L, 1, 3_000)]
    public void DelayForBatchKeepsTheFloorAndClamps(long bytes, int cameras, int expectedMilliseconds)
    {
        Assert.Equal(TimeSpan.FromMilliseconds(expectedMilliseconds), BandwidthPolicy.DelayForBatch(bytes, cameras));
    }

    [Theory]
    [InlineData(-1, 5, 0L)]
    [InlineData(2, -3, 0L)]
    [InlineData(2, 3, 37_260_000_000L)]
    public void PlannedBytesCountsNoNegativeCameraDays(int cameras, int days, long expected)
    {
        Assert.Equal(expected, BandwidthPolicy.PlannedBytes(cameras, days));
    }
}
