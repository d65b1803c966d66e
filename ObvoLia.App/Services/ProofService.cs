using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.Text.Json;
using System.Text.Json.Serialization;
using ObvoLia.Core;

namespace ObvoLia.App.Services;

/// <summary>
/// One captured snapshot of system measurements, all taken at the same
/// instant. Every reading is optional; a missing value stays null.
/// </summary>
public sealed record Measurements(
    DateTimeOffset At,
    double? SleepMs = null,        // millisecond-sleep floor
    double? TimerResMs = null,     // kernel timer resolution
    int?    Processes = null,      // running process count
    int?    Threads = null,        // thread count
    int?    Services = null,       // running services
    int?    StartupApps = null,    // startup registrations
    double? IdleCpuPct = null,     // CPU % while idle
    double? RamUsedGb = null,      // GB in use
    double? DpcFloorUs = null,     // DPC service time floor
    double? DpcMaxUs = null,       // worst DPC service time in the sample
    double? DpcsPerSec = null,     // DPC arrivals/sec
    int?    TopCore = null,        // which core holds the most DPC execution time
    double? TopCoreShare = null,   // its share, 0–1
    double? Core0Share = null,     // core 0's share, 0–1
    double? PingMs = null,         // ping to the measured server
    string? PingRegion = null,     // which server it measured to
    double? AddedUnderLoadMs = null, // latency added under load
    string? NetGrade = null,       // network grade
    double? DpcSpikeUs = null,     // worst DPC spike this session
    bool    Busy = false,          // measurement was refused
    string? BusyWhy = null);       // why it was refused

/// <summary>
/// A labelled, timestamped proof entry wrapping a Measurements snapshot.
/// </summary>
public sealed record ProofRecord(
    DateTimeOffset At,
    string Reason,
    string Label,
    Measurements M,
    IReadOnlyList<string>? Varied = null,
    bool SessionLive = false);

/// <summary>
/// The measuring and comparing behind the baseline, checks and the session compare: each
/// measurement is kept as a <see cref="ProofRecord"/> (one JSON line each under the data root), and
/// two measurements compare into <see cref="ProofRow"/>s keyed as <see cref="ProofCauses"/> reads them.
/// </summary>
public static class Proof
{
    /// <summary>Tests point the history at a file of their own.</summary>
    public static string? PathOverride { get; set; }
    public static string FilePath => PathOverride ?? Path.Combine(Paths.Root, "proof.jsonl");

    /// <summary>The four passes of a session compare, in order: session on, off, off, on.</summary>
    public static readonly string[] SessionPasses = ["on-1", "off-1", "off-2", "on-2"];
    public const int SessionPassSeconds = 15;
    /// <summary>Settling gives up after this long and measures anyway, flagged busy.</summary>
    public const int SettleSeconds = 180;
    /// <summary>The PC counts as idle after this many seconds in a row under <see cref="IdleCpuPct"/>.</summary>
    public const int QuietSeconds = 5;
    public const double IdleCpuPct = 10;
    public const string VariedWhy = "Moved on one pass but not the other: normal run-to-run variation, not a real change.";
    const string BusyWhy = "Measured while the PC was busy";

    /// <summary>One measured metric: how it reads, how it is judged, and where it sits in a <see cref="Measurements"/>.</summary>
    sealed record Metric(string Key, string Name, string Why, string Unit, bool LowerBetter, double SameWithin, int Decimals,
        bool Network, Func<Measurements, double?> Get, Func<Measurements, double?, Measurements> Set);

    static readonly Metric[] Metrics =
    [
        new("sleep", "Timer sleep", "How long a 1 ms sleep really takes: games hold their frame cap with these sleeps.", " ms", true, 0.1, 2, false,
            m => m.SleepMs, (m, v) => m with { SleepMs = v }),
        new("dpcFloor", "DPC floor", "The typical longest driver call each second while idle.", " µs", true, 30, 0, false,
            m => m.DpcFloorUs, (m, v) => m with { DpcFloorUs = v }),
        new("dpcSpike", "DPC spikes", "The longest driver call in 9 seconds out of 10.", " µs", true, 50, 0, false,
            m => m.DpcSpikeUs, (m, v) => m with { DpcSpikeUs = v }),
        new("dpcMax", "Longest DPC", "The single longest driver call while measuring.", " µs", true, 150, 0, false,
            m => m.DpcMaxUs, (m, v) => m with { DpcMaxUs = v }),
        new("core0", "DPCs on CPU 0", "Share of driver calls that land on CPU 0, where Windows runs most of its own work.", "%", true, 5, 0, false,
            m => m.Core0Share * 100, (m, v) => m with { Core0Share = v / 100 }),
        new("procs", "Processes", "Programs running in the background.", "", true, 3, 0, false,
            m => m.Processes, (m, v) => m with { Processes = (int?)v }),
        new("services", "Services", "Windows services running.", "", true, 2, 0, false,
            m => m.Services, (m, v) => m with { Services = (int?)v }),
        new("startup", "Startup apps", "Programs set to start with Windows.", "", true, 0, 0, false,
            m => m.StartupApps, (m, v) => m with { StartupApps = (int?)v }),
        new("ram", "RAM in use", "Memory in use with nothing open.", " GB", true, 0.3, 1, false,
            m => m.RamUsedGb, (m, v) => m with { RamUsedGb = v }),
        new("idleCpu", "Idle CPU", "CPU use with nothing open.", "%", true, 1.5, 1, false,
            m => m.IdleCpuPct, (m, v) => m with { IdleCpuPct = v }),
        new("ping", "Ping", "Round trip to the nearest Fortnite region.", " ms", true, 3, 0, true,
            m => m.PingMs, (m, v) => m with { PingMs = v }),
        new("lag", "Lag under load", "Latency your own downloads and uploads add (bufferbloat).", " ms", true, 5, 0, true,
            m => m.AddedUnderLoadMs, (m, v) => m with { AddedUnderLoadMs = v }),
    ];

    static double? Val(Metric k, Measurements? m) => m is null ? null : k.Get(m);

    static ProofRow Row(Metric k, double? before, double? after) =>
        new(k.Name, k.Why, before, after, k.Unit, k.LowerBetter, k.SameWithin, k.Decimals, k.Key)
        {
            Network = k.Network,
            Reason = after is not null ? ""
                : k.Network ? "No network result this time."
                : k.Key.StartsWith("dpc") || k.Key == "core0" ? "Not measured: the DPC probe needs administrator rights."
                : "Could not be read this time.",
        };

    // ---- history -------------------------------------------------------------------

    /// <summary>Every record, oldest first. A missing file is no history; a line that does not parse is skipped.</summary>
    public static IReadOnlyList<ProofRecord> Load()
    {
        if (!File.Exists(FilePath)) return [];
        var all = new List<ProofRecord>();
        foreach (var line in File.ReadAllLines(FilePath))
        {
            try { if (JsonSerializer.Deserialize<ProofRecord>(line, Json) is { } r) all.Add(r); }
            catch (JsonException) { }
        }
        return all;
    }

    public static void Add(ProofRecord r)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.AppendAllText(FilePath, JsonSerializer.Serialize(r, Json) + "\n");
    }

    /// <summary>The baseline and every check; the session compare's passes stand apart.</summary>
    public static bool InCheckChain(ProofRecord r) => !r.Reason.StartsWith("session:");

    /// <summary>The baseline as a measurement; a baseline saved without one is read from its latency and network results.</summary>
    public static Measurements? BaselineMeasurements(BaselineSnapshot? b) => b is null ? null : b.Measured ?? new Measurements(b.At,
        DpcFloorUs: b.Latency?.MedianWindowMaxUs, DpcMaxUs: b.Latency?.MaxUs, TopCore: b.Latency?.TopCore,
        TopCoreShare: b.Latency?.TopCoreShare, PingMs: b.Net?.Regions.Values.Where(v => v is not null).Min(),
        AddedUnderLoadMs: b.Net is { } n ? Finite(Math.Max(n.AddedDownMs, n.AddedUpMs)) : null, NetGrade: b.Net?.Grade);

    // ---- comparing ------------------------------------------------------------------

    /// <summary>One row per metric that either measurement holds.</summary>
    public static IReadOnlyList<ProofRow> Compare(Measurements? before, Measurements after) =>
        Metrics.Where(k => Val(k, before) is not null || k.Get(after) is not null)
            .Select(k => Row(k, Val(k, before), k.Get(after))).ToList();

    /// <summary>A measurement taken on a busy PC counts for nothing: every row is marked and says why.</summary>
    public static IReadOnlyList<ProofRow> MarkBusy(IReadOnlyList<ProofRow> rows, string why) =>
        rows.Select(r => r with { Varied = true, Reason = $"{BusyWhy} ({why}): not counted." }).ToList();

    /// <summary>The rows a second pass did not confirm are marked varied, with the reason given.</summary>
    public static IReadOnlyList<ProofRow> MarkVaried(IReadOnlyList<ProofRow> rows, IReadOnlyList<string> keys, string reason = VariedWhy) =>
        rows.Select(r => keys.Contains(r.Key) ? r with { Varied = true, Reason = reason } : r).ToList();

    /// <summary>Each row gets the baseline's own reading of its metric; a network row with nothing to weigh against gets no verdict.</summary>
    public static IReadOnlyList<ProofRow> WithBaseline(IReadOnlyList<ProofRow> rows, Measurements? baseline) =>
        rows.Select(r =>
        {
            var v = Metrics.FirstOrDefault(k => k.Key == r.Key) is { } k ? Val(k, baseline) : null;
            return r with { Baseline = v, NoBaseline = r.Network && (v is null || r.After is null) };
        }).ToList();

    /// <summary>The keys of the rows that moved (better or worse): only these need a second pass.</summary>
    public static IReadOnlyList<string> NeedsConfirm(IReadOnlyList<ProofRow> rows) =>
        rows.Where(r => r.Verdict is "better" or "worse").Select(r => r.Key).ToList();

    /// <summary>
    /// Keeps only what the second pass confirms: a suspect whose verdict differs between the passes is
    /// varied; one that agrees keeps the reading that moved less, so the result claims no more than both
    /// passes showed.
    /// </summary>
    public static (Measurements Now, IReadOnlyList<ProofRow> Rows, IReadOnlyList<string> Varied) Confirm(
        Measurements? before, Measurements first, Measurements second, IReadOnlyList<string> suspect)
    {
        var now = first;
        var varied = new List<string>();
        foreach (var k in Metrics.Where(k => suspect.Contains(k.Key)))
        {
            double? b = Val(k, before), v1 = k.Get(first), v2 = k.Get(second);
            if (Row(k, b, v1).Verdict != Row(k, b, v2).Verdict) varied.Add(k.Key);
            else if (b is { } b0 && v1 is { } a && v2 is { } c && Math.Abs(c - b0) < Math.Abs(a - b0)) now = k.Set(now, c);
        }
        return (now, MarkVaried(Compare(before, now), varied), varied);
    }

    /// <summary>"3 better · 1 worse · 6 unchanged"; a busy measurement says so instead.</summary>
    public static string Headline(IReadOnlyList<ProofRow> rows) =>
        rows.Count > 0 && rows.All(r => r.Reason.StartsWith(BusyWhy))
            ? "Not counted: measured while the PC was busy"
            : Tally(rows, "unchanged", "varied, not counted") is { Length: > 0 } t ? t : "Nothing to compare yet";

    /// <summary>The session compare's verdict: differences inside run-to-run noise read as steady.</summary>
    public static string SessionHeadline(IReadOnlyList<ProofRow> rows) =>
        "Game Session vs normal: " + (Tally(rows, "steady", "varied") is { Length: > 0 } t ? t : "nothing measured");

    static string Tally(IReadOnlyList<ProofRow> rows, string same, string varied) => string.Join(" · ",
        new[] { ("better", "better"), ("worse", "worse"), ("same", same), ("varied", varied) }
            .Select(v => (N: rows.Count(r => r.Verdict == v.Item1), Word: v.Item2))
            .Where(v => v.N > 0).Select(v => $"{v.N} {v.Word}"));

    /// <summary>
    /// Session on (passes 1 and 4) against normal (passes 2 and 3), each the mean of its two passes.
    /// A row only counts when both rounds (1 vs 2, 4 vs 3) agree with the overall verdict; otherwise it is varied.
    /// </summary>
    public static IReadOnlyList<ProofRow> CompareSession(Measurements on1, Measurements off1, Measurements off2, Measurements on2)
    {
        static double? Mean(double? a, double? b) => a is { } x && b is { } y ? (x + y) / 2 : a ?? b;
        var rows = new List<ProofRow>();
        foreach (var k in Metrics.Where(k => !k.Network))
        {
            var row = Row(k, Mean(k.Get(off1), k.Get(off2)), Mean(k.Get(on1), k.Get(on2)));
            if (row.Before is null && row.After is null) continue;
            if (row.Verdict is "better" or "worse"
                && (Row(k, k.Get(off1), k.Get(on1)).Verdict != row.Verdict || Row(k, k.Get(off2), k.Get(on2)).Verdict != row.Verdict))
                row = row with { Varied = true, Reason = "The two rounds did not agree: normal run-to-run variation, not a result." };
            // The session receipt has no baseline column.
            rows.Add(row with { NoBaseline = true });
        }
        return rows;
    }

    /// <summary>The last complete session compare in the history, compared again.</summary>
    public static (DateTimeOffset At, IReadOnlyList<ProofRow> Rows)? LastSessionCompare(IReadOnlyList<ProofRecord> all)
    {
        var s = all.Where(r => r.Reason.StartsWith("session:")).TakeLast(SessionPasses.Length).ToList();
        if (!s.Select(r => r.Reason["session:".Length..]).SequenceEqual(SessionPasses)) return null;
        return (s[^1].At, CompareSession(s[0].M, s[1].M, s[2].M, s[3].M));
    }

    // ---- the check after a restart ----------------------------------------------------

    /// <summary>Marks a check as due after the next restart; the first change since the last check sets the time and reason.</summary>
    public static void MarkPending(string reason)
    {
        var s = AppSettings.Load();
        s.ProofPendingSince ??= DateTimeOffset.Now;
        s.ProofReason ??= reason;
        s.Save();
    }

    public static void ClearPending()
    {
        var s = AppSettings.Load();
        s.ProofPendingSince = null;
        s.ProofReason = null!;
        s.Save();
    }

    /// <summary>When Windows last started: now less the uptime.</summary>
    public static DateTimeOffset BootTime => DateTimeOffset.Now - TimeSpan.FromMilliseconds(Environment.TickCount64);

    /// <summary>Due once Windows has started again since the pending mark.</summary>
    public static bool DueNow(DateTimeOffset? pendingSince, DateTimeOffset bootTime) => pendingSince is { } p && p < bootTime;

    // ---- measuring ------------------------------------------------------------------

    /// <summary>Waits until the CPU stays under <see cref="IdleCpuPct"/> for <see cref="QuietSeconds"/> in a row.
    /// Null when the PC settled; otherwise what kept it busy after <see cref="SettleSeconds"/>.</summary>
    public static async Task<string?> SettleAsync(IProgress<ProofProgress> progress)
    {
        PerformanceCounter cpu;
        try { cpu = new PerformanceCounter("Processor", "% Processor Time", "_Total"); cpu.NextValue(); }
        catch
        {
            progress.Report(new ProofProgress("settle", "CPU load unreadable: measuring without waiting", 1));
            return null;
        }
        using (cpu)
        {
            int quiet = 0;
            float load = 0;
            for (int s = 1; s <= SettleSeconds; s++)
            {
                await Task.Delay(1000);
                load = cpu.NextValue();
                quiet = load < IdleCpuPct ? quiet + 1 : 0;
                progress.Report(new ProofProgress("settle", $"waiting for the PC to settle · CPU {load:0}% · {s} s", (double)s / SettleSeconds));
                if (quiet >= QuietSeconds) return null;
            }
            return $"CPU at {load:0}%";
        }
    }

    /// <summary>Background load and timer accuracy; each reading that fails stays null.</summary>
    public static Task<Measurements> MeasureLoadAsync() => Task.Run(() =>
    {
        var at = DateTimeOffset.Now;
        static T? Try<T>(Func<T> f) where T : struct { try { return f(); } catch { return null; } }
        MonitorService? mon = null;
        try { mon = new MonitorService(); } catch { }
        // The sleep test runs between the monitor's first CPU read and its sample, so idle CPU
        // covers the same quiet seconds.
        var sleep = Try(TimerHealth.MeasureSleepMs);
        MonitorSample? s = null;
        try { s = mon?.Sample(); } catch { }
        mon?.Dispose();
        return new Measurements(at,
            SleepMs: sleep,
            TimerResMs: s?.TimerResolutionMs,
            Processes: Try(() => Process.GetProcesses().Length),
            Threads: s?.Threads,
            Services: Try(() => { using var q = new ManagementObjectSearcher("SELECT Name FROM Win32_Service WHERE State='Running'"); return q.Get().Count; }),
            StartupApps: Try(() => StartupApps.Read(new HashSet<string>()).Count(i => i.Enabled)),
            IdleCpuPct: s is null ? null : Finite(s.Cpu),
            RamUsedGb: s?.RamUsedGb);
    });

    /// <summary>
    /// The DPC probe for the given seconds, with the per-core DPC counters sampled on a worker thread
    /// over the same seconds (awaited only after the probe is disposed): each second's longest DPC,
    /// the DPC count, the longest DPC overall and the cores' loads. tick gets each second and the
    /// longest DPC so far.
    /// </summary>
    public static async Task<(List<double> Samples, long Dpcs, double MaxUs, IReadOnlyList<AffinityService.CoreLoad> Loads)> ProbeDpcsAsync(
        int seconds, Action<int, double> tick)
    {
        var cores = Task.Run(() => AffinityService.SampleCores(TimeSpan.FromSeconds(seconds)));
        var samples = new List<double>(); long n = 0; double max = 0;
        using (var dpc = new DpcProbe())
        {
            dpc.Start();
            for (int s = 1; s <= seconds; s++)
            {
                await Task.Delay(1000);
                var (w, all, c) = dpc.Take();
                // Take() returns the probe's running maximum, not a per-second one, so max ends as
                // the overall longest DPC.
                samples.Add(w); n += c; max = all;
                tick(s, max);
            }
        }
        return (samples, n, max, await cores);
    }

    /// <summary>The DPC probe and per-core DPC counters over the same seconds, the way the baseline reads them.
    /// Without administrator rights the latency readings stay null.</summary>
    static async Task<Measurements> MeasureLatencyAsync(Measurements m, int seconds, Action<int> tick)
    {
        if (!DpcProbe.CanRun) return m;
        var (samples, n, max, loads) = await ProbeDpcsAsync(seconds, (s, _) => tick(s));
        var total = loads.Sum(l => l.DpcsPerSec);
        var top = loads.OrderByDescending(l => l.DpcsPerSec).FirstOrDefault();
        var (floor, windowMax) = Baseline.Summarize(samples);
        return m with
        {
            DpcFloorUs = floor, DpcSpikeUs = Percentile(samples, 0.9), DpcMaxUs = Math.Max(windowMax, max),
            DpcsPerSec = n / (double)seconds, TopCore = top?.Cpu,
            TopCoreShare = total > 0 && top != null ? top.DpcsPerSec / total : null,
            Core0Share = total > 0 ? loads.FirstOrDefault(l => l.Cpu == 0)?.DpcsPerSec / total : null,
        };
    }

    /// <summary>The nearest Fortnite region's ping and the bufferbloat run; no network leaves them null.</summary>
    static async Task<Measurements> MeasureNetworkAsync(Measurements m, IProgress<ProofProgress> progress)
    {
        try
        {
            progress.Report(new ProofProgress("network", "pinging Fortnite regions", 0.75));
            var pings = await Task.WhenAll(NetBenchService.Regions.Select(r => NetBenchService.PingRegionAsync(r.Name, r.Code)));
            var best = pings.Where(p => p.MedianMs is not null).OrderBy(p => p.MedianMs).FirstOrDefault();
            var r = await NetBenchService.RunAsync(new Progress<NetBenchService.Progress>(p =>
                progress.Report(new ProofProgress("network", p.Stage + " · latency sampled under load", 0.8))));
            return m with
            {
                PingMs = best?.MedianMs, PingRegion = best?.Code,
                AddedUnderLoadMs = Finite(Math.Max(r.AddedDown, r.AddedUp)), NetGrade = r.Grade,
            };
        }
        catch (Exception ex)
        {
            progress.Report(new ProofProgress("network", $"no network result: {ex.GetType().Name}", 0.95));
            return m;
        }
    }

    /// <summary>The full measurement a check takes: load, latency, and the network when asked.</summary>
    public static async Task<Measurements> MeasureAsync(IProgress<ProofProgress> progress, bool network)
    {
        const int secs = ViewModels.BaselineVm.LatencySeconds;
        progress.Report(new ProofProgress("load", "background load and timer accuracy", 0.05));
        var m = await MeasureLoadAsync();
        progress.Report(new ProofProgress("latency", $"{secs} s of driver latency · hands off", 0.1));
        m = await MeasureLatencyAsync(m, secs, s =>
            progress.Report(new ProofProgress("latency", $"{s}/{secs} s · hands off", 0.1 + 0.6 * s / secs)));
        return network ? await MeasureNetworkAsync(m, progress) : m;
    }

    /// <summary>A second pass over just what the suspect rows need (load always; latency when a DPC row moved).</summary>
    public static async Task<Measurements> RecheckAsync(IReadOnlyList<string> suspect, IProgress<ProofProgress> progress)
    {
        const int secs = ViewModels.BaselineVm.LatencySeconds;
        progress.Report(new ProofProgress("confirm", $"second pass over {suspect.Count} result(s)", 0.85));
        var m = await MeasureLoadAsync();
        if (!suspect.Any(k => k.StartsWith("dpc") || k == "core0")) return m;
        return await MeasureLatencyAsync(m, secs, s =>
            progress.Report(new ProofProgress("confirm", $"second pass · {s}/{secs} s · hands off", 0.85 + 0.15 * s / secs)));
    }

    /// <summary>One pass of the session compare, the game open: load, then <see cref="SessionPassSeconds"/> of latency, ticking each second.</summary>
    public static async Task<Measurements> MeasureSessionPassAsync(Action<int> tick)
    {
        var m = await MeasureLoadAsync();
        return await MeasureLatencyAsync(m, SessionPassSeconds, tick);
    }

    /// <summary>The p-th percentile (0–1) by linear interpolation; null for no samples.</summary>
    public static double? Percentile(IReadOnlyList<double> xs, double p)
    {
        if (xs.Count == 0) return null;
        var a = xs.OrderBy(x => x).ToArray();
        double i = p * (a.Length - 1);
        int lo = (int)Math.Floor(i), hi = (int)Math.Ceiling(i);
        return a[lo] + (a[hi] - a[lo]) * (i - lo);
    }

    /// <summary>A reading that is NaN or infinite (no reply) is no reading.</summary>
    public static double? Finite(double v) => double.IsFinite(v) ? v : null;

    private static readonly JsonSerializerOptions Json = new()
    {
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
    };
}
