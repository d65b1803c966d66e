/*
 * Checks the built-in address table behind CloudRanges.Shared. A lookup yields provider, region
 * and place, BoostRegions.PoolOf maps that hit to a region pool, and BoostEngine.Where formats it
 * for display. An IPv4-mapped IPv6 address is accepted, and an address outside every range gives
 * null.
 */
using ObvoLia.NetBoost;
using ObvoLia.NetBoost.Boost;
using Xunit;

namespace ObvoLia.Tests.NetBoost;

public class CloudRangesTests
{
    [Fact]
    public void The_shipped_table_places_a_cloud_address_and_misses_any_other()
    {
        var hit = CloudRanges.Shared.Lookup("3.80.1.2");
        Assert.Equal(new CloudHit("aws", "us-east-1", "Virginia"), hit);
        Assert.Equal("nae", BoostRegions.PoolOf(hit));
        Assert.Equal("Virginia · AWS us-east-1", BoostEngine.Where("3.80.1.2", "fortnite"));
        Assert.Equal("Oregon", CloudRanges.Shared.Lookup("::ffff:35.160.0.9")?.Place);
        // A Dallas Local Zone address is Dallas and NA-Central; the Cynovel servers are at OVH.
        var dallas = CloudRanges.Shared.Lookup("15.181.200.7");
        Assert.Equal(("Dallas", "nac"), (dallas?.Place, BoostRegions.PoolOf(dallas)));
        Assert.Equal("Vint Hill · OVH us-east-va", BoostEngine.Where("40.160.30.237", "cynovel", "nae"));
        Assert.Equal("Hillsboro", CloudRanges.Shared.Lookup("15.204.101.169")?.Place);

        Assert.Null(CloudRanges.Shared.Lookup("192.0.2.1"));
        Assert.Equal("unknown network", BoostEngine.Where("192.0.2.1", "fortnite"));
        // When a game and a pool are given, Where falls back to a fixed place for that pair even
        // though the lookup missed.
        Assert.Equal("Vint Hill, Virginia · OVH", BoostEngine.Where("192.0.2.1", "cynovel", "nae"));
    }
}
