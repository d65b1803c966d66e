using System.Diagnostics;
using ObvoLia.App.Services;
using Xunit;

namespace ObvoLia.Tests.Stubs;

[Collection("Paths")]
public class NetBenchRunTests
{
    public NetBenchRunTests()
    {
        NetBenchService.SpeedApi = Stand.Url;
        NetBenchService.LatencyTarget = "127.0.0.1";
        NetBenchService.Beacon = "127.0.0.1";
    }

    [Fact]
    public async Task A_run_against_the_stand_in_measures_pings_and_rates_grades_and_is_kept()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        NetBenchHistory.PathOverride = Path.Combine(dir, "netbench.json");
        try
        {
            var ping = await NetBenchService.PingRegionAsync("NA-East", "nae");
            Assert.NotNull(ping.MedianMs);
            var r = await NetBenchService.RunAsync(new Progress<NetBenchService.Progress>());
            Assert.True(double.IsFinite(r.IdleMs));
            Assert.True(r.DownMbps > 0 && r.UpMbps > 0);
            Assert.NotEqual("n/a", r.Grade);

            NetBenchHistory.Add(new NetBenchRecord(DateTimeOffset.Now, r.Grade, r.IdleMs, r.DownMbps, r.UpMbps,
                r.AddedDown, r.AddedUp, new() { [ping.Code] = ping.MedianMs }, NetBenchRecord.DatacentersOf([ping])));
            Assert.Equal(r.DownMbps, Assert.Single(NetBenchHistory.Load()).DownMbps);
        }
        finally { NetBenchHistory.PathOverride = null; Directory.Delete(dir, true); }
    }

    [Fact]
    public async Task Cancel_during_a_run_stops_it()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        var sw = Stopwatch.StartNew();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => NetBenchService.RunAsync(new Progress<NetBenchService.Progress>(), cts.Token));
        Assert.True(sw.Elapsed < TimeSpan.FromSeconds(6), $"stopped after {sw.Elapsed.TotalSeconds:0.0} s");
    }
}
