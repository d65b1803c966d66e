using ObvoLia.NetBoost.Boost;
using Xunit;

namespace ObvoLia.Tests.NetBoost;

public class LiveBucketsTests
{
    [Fact]
    public void Sixty_closed_buckets_merge_in_pairs_and_later_buckets_double()
    {
        var live = new LiveBuckets();
        // An hour of one reading a second: 30 minutes at 20 ms, then 30 at 40 ms.
        for (var s = 0; s < 3600; s++) live.Add(s < 1800 ? 20 : 40);
        Assert.Equal(30, live.Buckets.Count);
        Assert.Equal(2, live.BucketMinutes);
        Assert.Equal(new LiveBuckets.Bucket(0, 2, 20, 0, 0, 120), live.Buckets[0]);
        Assert.Equal(new LiveBuckets.Bucket(58, 2, 40, 0, 0, 120), live.Buckets[^1]);

        // The next bucket takes 120 readings; Finish closes a partial one.
        for (var s = 0; s < 120; s++) live.Add(null);
        live.Add(30);
        var done = live.Finish();
        Assert.Equal(new LiveBuckets.Bucket(60, 2, null, null, 100, 120), done[30]);
        Assert.Equal(new LiveBuckets.Bucket(62, 1, 30, 0, 0, 1), done[31]);
    }
}
