/*
 * Points NetBenchService's static endpoints at Stand and the loopback address. One test runs a
 * full measurement, the other cancels a run. RunAsync reports its stages through IProgress, and
 * the second test uses those reports to cancel as the download stage begins.
 */
using System.Diagnostics;
using ObvoLia.App.Services;
using Xunit;

namespace ObvoLia.Tests.Stubs;

[Collection("Paths")]
public class NetBenchRunTests
{
    public NetBenchRunTests()
    {
        // These are set in the constructor, which xUnit runs before each test.
        NetBenchService.SpeedApi = Stand.Url;
        NetBenchService.LatencyTarget = "127.0.0.1";
        NetBenchService.Beacon = "127.0.0.1";
    }

    [Fact]
    public async Task A_run_against_the_stand_in_measures_pings_and_rates_and_grades()
    {
        var ping = await NetBenchService.PingRegionAsync("NA-East", "nae");
        Assert.NotNull(ping.MedianMs);
        var r = await NetBenchService.RunAsync(new Progress<NetBenchService.Progress>());
        Assert.True(double.IsFinite(r.IdleMs));
        Assert.True(r.DownMbps > 0 && r.UpMbps > 0);
        Assert.NotEqual("n/a", r.Grade);
    }

    [Fact]
    public async Task Cancel_during_the_download_stops_the_run()
    {
        using var cts = new CancellationTokenSource();
        var sw = new Stopwatch();
        // Cancelled once the idle pings are done, so the transfers themselves must take the token.
        var progress = new Progress<NetBenchService.Progress>(p => { if (p.Stage == "download" && !sw.IsRunning) { sw.Start(); cts.Cancel(); } });
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => NetBenchService.RunAsync(progress, cts.Token));
        // The four-second bound is how long the transfer may keep running after the cancel.
        Assert.True(sw.Elapsed < TimeSpan.FromSeconds(4), $"stopped {sw.Elapsed.TotalSeconds:0.0} s after the cancel");
    }
}
