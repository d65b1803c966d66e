/*
 * Checks NetBenchHistory's rolling file, redirected to a temp file through PathOverride.
 * Twenty-seven runs are added, the file keeps only the newest NetBenchHistory.Keep, and HistoryRow
 * formats the latest one.
 */
using ObvoLia.App.Services;
using ObvoLia.App.ViewModels;
using Xunit;

namespace ObvoLia.Tests.App;

[Collection("Paths")]
public class NetBenchHistoryTests
{
    [Fact]
    public void History_keeps_the_newest_25_runs_and_names_the_nearest_region_by_its_code()
    {
        using var tmp = new TempDir();
        NetBenchHistory.PathOverride = tmp.File("netbench.json");
        // Europe has no median, so its entry in the region map is null.
        var pings = new[] { new RegionPing("NA-East", "nae", 19, "ICMP", [new BeaconPing("Virginia", 19, "ICMP")]),
                            new RegionPing("Europe", "eu", null, "no reply") };
        IReadOnlyList<NetBenchRecord> kept = [];
        for (int i = 0; i < 27; i++)
            kept = NetBenchHistory.Add(new NetBenchRecord(DateTimeOffset.Now.AddMinutes(i), "A", i, 300, 40, 3, double.NaN,
                pings.ToDictionary(p => p.Code, p => p.MedianMs), NetBenchRecord.DatacentersOf(pings)));

        var runs = NetBenchHistory.Load();
        Assert.Equal(NetBenchHistory.Keep, runs.Count);
        // Runs 0 and 1 are dropped, so of idle values 0 to 26 the kept ones run from 2 to 26.
        Assert.Equal([2.0, 26.0], new[] { runs[0].IdleMs, runs[^1].IdleMs });
        Assert.Equal(runs.Select(r => r.IdleMs), kept.Select(r => r.IdleMs));
        Assert.Equal("Virginia", runs[^1].Datacenters!["nae"].Single().Place);

        var row = new HistoryRow(runs[^1]);
        Assert.Equal("NA-East 19 ms", row.Nearest);
        Assert.Equal("26 ms · +3 / +no reply", row.Latency);
    }
}
