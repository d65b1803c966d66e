using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using ObvoLia.NetBoost;

namespace ObvoLia.App.Services;

/// <summary>
/// Speed + latency test against Cloudflare's open speed endpoints:
///   ping = ICMP echo to 1.1.1.1, switching to TCP-connect time on :443 when the first
///          echoes get no reply;
///   down = 25 MB GET /__down, 4 parallel streams for 8 s;
///   up   = 4 MB POST /__up, same 8 s phase.
/// Everything is derived from byte counts and stopwatches. A second mode pings Epic's
/// per-region beacons (<see cref="PingRegionAsync"/>).
/// </summary>
public static class NetBenchService
{
    // NETBENCH_PING_TARGET, NETBENCH_SPEED_API and NETBENCH_BEACON point the test elsewhere, such as the
    // stand-in in stubs/ ({code} in the beacon is the region's code).
    public static string LatencyTarget { get; set; } = Environment.GetEnvironmentVariable("NETBENCH_PING_TARGET") ?? "1.1.1.1";
    public static string SpeedApi { get; set; } = Environment.GetEnvironmentVariable("NETBENCH_SPEED_API") ?? "https://speed.cloudflare.com";
    public static string Beacon { get; set; } = Environment.GetEnvironmentVariable("NETBENCH_BEACON") ?? "ping-{code}.ds.on.epicgames.com";
    private static string Down => SpeedApi + "/__down?bytes=25000000";
    private static string Up => SpeedApi + "/__up";
    private const int Streams = 4;
    public static readonly TimeSpan Phase = TimeSpan.FromSeconds(8);

    public static readonly (string Name, string Code)[] Regions =
    {
        ("NA-East", "nae"),
        ("NA-Central", "nac"),
        ("NA-West", "naw"),
        ("Europe", "eu"),
        ("Brazil", "br"),
        ("Middle East", "me"),
        ("Asia", "asia"),
        ("Oceania", "oce"),
    };

    public sealed record Progress(string Stage, double? IdleMs = null, double? DownMbps = null, double? UpMbps = null);

    /// <summary>
    /// Groups IPv4 addresses by the datacenter place their cloud range names; addresses outside
    /// any known range go under "other". Omitted, <paramref name="ranges"/> is the shared set.
    /// </summary>
    public static IReadOnlyList<(string Place, IPAddress[] Hosts)> GroupByPlace(
        IEnumerable<IPAddress> addrs, CloudRanges? ranges = null)
    {
        ranges ??= CloudRanges.Shared;
        // Non-IPv4 and duplicate addresses are dropped before grouping; ordinal key order makes
        // the place list stable between runs.
        return addrs.Where(a => a.AddressFamily == AddressFamily.InterNetwork)
                    .Distinct()
                    .GroupBy(a => ranges.Lookup(a)?.Place ?? "other")
                    .OrderBy(g => g.Key, StringComparer.Ordinal)
                    .Select(g => (g.Key, g.ToArray()))
                    .ToList();
    }

    /// <summary>
    /// Resolves the region's beacon host, groups its IPv4 addresses by datacenter place
    /// (see <see cref="GroupByPlace"/>) and probes every place in parallel, so a region can show
    /// its closest and slower datacenters rather than only the best RTT.
    /// </summary>
    public static async Task<RegionPing> PingRegionAsync(string name, string code,
                                                         Action<int, double?, string>? probe = null)
    {
        IPAddress[] addrs;
        try
        {
            addrs = await Dns.GetHostAddressesAsync(Beacon.Replace("{code}", code), AddressFamily.InterNetwork);
        }
        catch { addrs = Array.Empty<IPAddress>(); }

        var grouped = GroupByPlace(addrs);
        if (grouped.Count == 0)
            return new RegionPing(name, code, null, "no reply", Array.Empty<BeaconPing>());

        var n = 0;
        // Every datacenter shares n, and Interlocked keeps the probe count distinct across the
        // parallel probes.
        var datacenters = await Task.WhenAll(grouped.Select(g => ProbeDatacenterAsync(g.Place, g.Hosts,
            (rtt, method) => probe?.Invoke(Interlocked.Increment(ref n), rtt, method))));
        // Places with no reply sort last via double.MaxValue; best is the first with a median, or
        // null when none answered.
        var ordered = datacenters.OrderBy(d => d.MedianMs ?? double.MaxValue).ToList();
        var best = ordered.FirstOrDefault(d => d.MedianMs is not null);
        return new RegionPing(name, code, best?.MedianMs, best?.Method ?? "no reply", ordered);
    }

    /// <returns>The datacenter's median RTT and which method answered, or no RTT and "no reply".</returns>
    private static async Task<BeaconPing> ProbeDatacenterAsync(string place, IPAddress[] targets,
                                                               Action<double?, string>? probe)
    {
        // ICMP first across all targets, then TCP:443.
        var rtts = new List<double>();
        using (var ping = new Ping())
            for (var i = 0; i < Streams; i++)
            {
                try
                {
                    // Only Streams (4) echoes go out, cycling through the targets; with 2 hosts
                    // that is hosts 0,1,0,1. An empty targets array is never passed, since
                    // GroupByPlace yields no empty groups.
                    var reply = await ping.SendPingAsync(targets[i % targets.Length], 1500);
                    if (reply.Status == IPStatus.Success) rtts.Add(reply.RoundtripTime);
                    probe?.Invoke(reply.Status == IPStatus.Success ? reply.RoundtripTime : null, "ICMP");
                }
                catch { /* blocked */ }
            }
        // Any ICMP answer settles the method; TCP is tried only when all four echoes failed or
        // threw.
        if (rtts.Count > 0)
            return new BeaconPing(place, Median(rtts), "ICMP");

        for (var i = 0; i < Streams; i++)
        {
            try
            {
                using var tcp = new TcpClient();
                var sw = Stopwatch.StartNew();
                var connect = tcp.ConnectAsync(targets[i % targets.Length], 443);
                // Observes a faulted connect task so a refusal arriving after the 1500 ms race is
                // lost doesn't surface as an unobserved task exception.
                _ = connect.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                // A connect that misses the 1500 ms window counts as no reply; tcp.Connected
                // guards against a connect task that completed without a live socket.
                var ok = await Task.WhenAny(connect, Task.Delay(1500)) == connect && tcp.Connected;
                if (ok) rtts.Add(sw.Elapsed.TotalMilliseconds);
                probe?.Invoke(ok ? sw.Elapsed.TotalMilliseconds : null, "TCP");
            }
            catch { /* one refusal shouldn't lose the region */ }
        }
        return rtts.Count > 0 ? new BeaconPing(place, Median(rtts), "TCP")
                              : new BeaconPing(place, null, "no reply");
    }

    /// <summary>
    /// The region's datacenter RTTs as a line: "place X · place Y · method" when there are two
    /// or more datacenters to compare, otherwise just the method.
    /// </summary>
    public static string DatacenterLine(RegionPing p)
    {
        // No median means no datacenter answered by ICMP or TCP.
        if (p.MedianMs is null) return "host blocks ping";
        var dcs = p.Datacenters;
        // One datacenter gives nothing to compare, so only the method is shown.
        if (dcs is null || dcs.Count <= 1) return p.Method;
        return string.Join(" · ", dcs.Select(d => d.Place + " " + (d.MedianMs is { } ms ? ms.ToString("0") : "no reply")))
               + " · " + p.Method;
    }

    public static string Ms(double ms)
        => double.IsFinite(ms) ? ms.ToString("0") : "no reply";

    public static double Median(IEnumerable<double> xs)
    {
        var a = xs.OrderBy(x => x).ToArray();
        if (a.Length == 0) return double.NaN;
        // Even count averages the middle pair: {10, 20, 30, 40} gives (20 + 30) / 2 = 25.
        return a.Length % 2 == 1 ? a[a.Length / 2] : (a[a.Length / 2 - 1] + a[a.Length / 2]) / 2;
    }

    /// <summary>Letter grade for the added latency; a non-finite value means no data.</summary>
    public static string Grade(double addedMs) => double.IsFinite(addedMs) switch
    {
        false               => "n/a",
        _ when addedMs < 5  => "A+",
        _ when addedMs < 30  => "A",
        _ when addedMs < 60  => "B",
        _ when addedMs < 200 => "C",
        _ when addedMs < 400 => "D",
        _ => "F",
    };

    public static async Task<NetBenchResult> RunAsync(IProgress<Progress> progress, CancellationToken ct = default)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("ObvoLia-NetBench/0.4");

        progress.Report(new Progress("unloaded latency"));
        var (idle, tcp) = await IdleLatencyAsync(ct);
        progress.Report(new Progress("download", IdleMs: idle));

        // Loaded = measured while the transfer runs. Download, then upload, each with its own
        // loaded-latency probe.
        var down = DownloadAsync(http, v => progress.Report(new Progress("download", IdleMs: idle, DownMbps: v)), ct);
        // Started before down is awaited so it samples while the transfer runs; it stops once down
        // completes, so it gets roughly Phase / 200 ms plus probe time, about 30 or fewer samples.
        var downLat = LoadedLatencyAsync(down, tcp, ct);
        var downMbps = await down;
        var downMs = await downLat;

        progress.Report(new Progress("upload", IdleMs: idle, DownMbps: downMbps));
        var up = UploadAsync(http, v => progress.Report(new Progress("upload", IdleMs: idle, DownMbps: downMbps, UpMbps: v)), ct);
        var upLat = LoadedLatencyAsync(up, tcp, ct);
        var upMbps = await up;
        var upMs = await upLat;

        return new NetBenchResult(idle, downMbps, downMs, upMbps, upMs);
    }

    /// <returns>(median ms, whether TCP:443 ended up being the method used)</returns>
    private static async Task<(double Ms, bool Tcp)> IdleLatencyAsync(CancellationToken ct)
    {
        using var ping = new Ping();
        var tcp = false;
        var rtts = new List<double>();
        for (var i = 0; i < 10 && !ct.IsCancellationRequested; i++)
        {
            // After three ICMP tries with no reply, the remaining seven go over TCP:443, and the
            // returned flag makes both loaded-latency probes use the same method, so idle and
            // loaded figures stay comparable.
            if (i == 3 && rtts.Count == 0) tcp = true;      // ICMP dead — go the TCP route
            var ms = await ProbeAsync(ping, tcp);
            if (ms is { } m) rtts.Add(m);
            await Task.Delay(100, ct);
        }
        return (Median(rtts), tcp);
    }

    private static async Task<double?> ProbeAsync(Ping ping, bool tcp)
    {
        if (!tcp)
        {
            try
            {
                var reply = await ping.SendPingAsync(LatencyTarget, 1000);
                return reply.Status == IPStatus.Success ? reply.RoundtripTime : null;
            }
            catch { return null; }
        }
        try
        {
            using var c = new TcpClient();
            var sw = Stopwatch.StartNew();
            var connect = c.ConnectAsync(LatencyTarget, 443);
            // Same as in ProbeDatacenterAsync: keeps a late connect failure from going unobserved
            // once the 1000 ms delay has won the race.
            _ = connect.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
            return await Task.WhenAny(connect, Task.Delay(1000)) == connect && c.Connected
                ? sw.Elapsed.TotalMilliseconds
                : null;
        }
        catch { return null; }
    }

    private static async Task<double> LoadedLatencyAsync(Task load, bool tcp, CancellationToken ct)
    {
        using var ping = new Ping();
        var rtts = new List<double>();
        // With an empty sample list Median returns NaN, which Grade shows as "n/a" and Ms as "no
        // reply".
        while (!load.IsCompleted)
        {
            var ms = await ProbeAsync(ping, tcp);
            if (ms is { } m) rtts.Add(m);
            await Task.Delay(200, ct);
        }
        // A cancelled run stops here rather than handing on the figures of a cut-short phase.
        ct.ThrowIfCancellationRequested();
        return Median(rtts);
    }

    private static async Task<double> DownloadAsync(HttpClient http, Action<double> live, CancellationToken ct)
    {
        live = Throttle(live);
        long bytes = 0;
        var sw = Stopwatch.StartNew();
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct); cts.CancelAfter(Phase);
        await Task.WhenAll(Enumerable.Range(0, Streams).Select(async _ =>
        {
            var buf = new byte[81920];
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    using var resp = await http.GetAsync(Down, HttpCompletionOption.ResponseHeadersRead, cts.Token);
                    await using var s = await resp.Content.ReadAsStreamAsync(cts.Token);
                    int n;
                    while ((n = await s.ReadAsync(buf, cts.Token)) > 0)
                    {
                        Interlocked.Add(ref bytes, n);
                        // Mbps = bits / seconds / 1e6; for example 50,000,000 bytes after 8 s
                        // gives 400,000,000 / 8 / 1e6 = 50 Mbps.
                        live(Interlocked.Read(ref bytes) * 8 / sw.Elapsed.TotalSeconds / 1e6);
                    }
                }
                catch (OperationCanceledException) { break; }
                catch { await Task.Delay(200); }
            }
        }));
        // Elapsed time includes any final read cut short by cancellation, so the rate is averaged
        // over the whole phase, about 8 s.
        return bytes * 8 / sw.Elapsed.TotalSeconds / 1e6;
    }

    private static async Task<double> UploadAsync(HttpClient http, Action<double> live, CancellationToken ct)
    {
        live = Throttle(live);
        long bytes = 0;
        var sw = Stopwatch.StartNew();
        var payload = new byte[4 * 1000 * 1000];
        // Fixed seed 7 gives the same payload every run.
        new Random(7).NextBytes(payload);                  // random bytes, so incompressible
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct); cts.CancelAfter(Phase);
        await Task.WhenAll(Enumerable.Range(0, Streams).Select(async _ =>
        {
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    using var content = new ByteArrayContent(payload);
                    using var resp = await http.PostAsync(Up, content, cts.Token);
                    // Bytes count only after a POST returns, so a 4 MB body cut off at the phase
                    // end adds nothing; a slow link can report 0.
                    Interlocked.Add(ref bytes, payload.Length);
                    live(Interlocked.Read(ref bytes) * 8 / sw.Elapsed.TotalSeconds / 1e6);
                }
                catch (OperationCanceledException) { break; }
                catch { await Task.Delay(200); }
            }
        }));
        return bytes * 8 / sw.Elapsed.TotalSeconds / 1e6;
    }

    /// <summary>Passes at most one value every 250 ms on to <paramref name="inner"/>.</summary>
    private static Action<double> Throttle(Action<double> inner)
    {
        var sw = Stopwatch.StartNew();
        // Starting at -1000 lets the very first value through at once, since now - last is at
        // least 1000.
        long last = -1000;
        return v =>
        {
            var now = sw.ElapsedMilliseconds;
            // Read and Exchange are separate steps, so two streams can both pass in the same 250
            // ms window; the throttle thins updates rather than strictly limiting them.
            if (now - Interlocked.Read(ref last) < 250) return;
            Interlocked.Exchange(ref last, now);
            inner(v);
        };
    }
}

/// <summary>A network adapter: name, driver description, PnP id, Wi-Fi flag, up state and class key.</summary>
public sealed record NicAdapter(string Name, string Description, string PnpId, bool Wifi, bool Up, string ClassKey);
