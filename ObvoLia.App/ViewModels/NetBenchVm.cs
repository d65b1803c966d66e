using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using ObvoLia.App.Services;
using ObvoLia.Core;
using ObvoLia.NetBoost;

namespace ObvoLia.App.ViewModels;

/// <summary>
/// A row of the server finder, already turned into words a player can read.
/// </summary>
public sealed class FinderRow(FoundMatch f)
{
    public string When { get; } = ServerFinder.LocalTime(f.Match.Start);
    public string Mode { get; } = f.Match.Mode.Length > 0 ? f.Match.Mode : "Match";
    public string Place { get; } = f.Where?.Place ?? "unknown";
    /// <summary>
    /// Null Where means the IP matched no known cloud range, so the row says that rather than
    /// showing an empty provider.
    /// </summary>
    public string Network { get; } = f.Where is { } w ? w.ProviderName + " · " + w.Region : "not a known cloud";
    public string Server { get; } = f.Match.Ip;
    public string Length { get; } = ServerFinder.LengthText(f.Match.Length);
}

/// <summary>
/// One Epic region host with its measured ping — each row pings that host
/// several times and shows the median.
/// </summary>
public sealed class RegionRow(string name, string code) : VmBase
{
    public string Name { get; } = name;
    public string Code { get; } = code;

    private string _value = "···";
    public string Value { get => _value; set => Set(ref _value, value); }   // "23 ms" or "no reply"

    private string _method = "";
    /// <summary>Where the number came from.</summary>
    public string Method { get => _method; set => Set(ref _method, value); }
}

/// <summary>
/// Network bench — measures what changes anything: idle latency, throughput, and
/// latency under load on both directions (bufferbloat). Shows Down / Up / Idle.
/// The meter and grade are about the <b>line</b>; the regions search is about
/// <b>Fortnite</b>.
/// </summary>
public sealed class NetBenchVm : VmBase
{
    public NetBenchVm(OverlayVm? overlay = null)
    {
        _ov = overlay;
        RunCmd = new RelayCommand(async _ => await RunAsync(), _ => !Running);
        FindCmd = new RelayCommand(async _ => await FindAsync(), _ => !Finding);
        CopyReportCmd = new RelayCommand(async _ => await CopyReportAsync(), _ => _found is not null);

        // Past runs are small and local.
        try { ShowHistory(NetBenchHistory.Load()); } catch { }
    }

    public System.Windows.Input.ICommand RunCmd { get; }
    public ObservableCollection<RegionRow> Regions { get; } = new(
        NetBenchService.Regions.Select(r => new RegionRow(r.Name, r.Code)));

    // ---- Server finder -----------------------------------------------------------

    /// <summary>How many of the newest matches the finder card shows.</summary>
    public const int FindsShown = 12;

    private FinderResult? _found;

    public System.Windows.Input.ICommand FindCmd { get; }

    /// <summary>Copies the finder report, for sharing.</summary>
    public System.Windows.Input.ICommand CopyReportCmd { get; }

    private bool _finding;
    public bool Finding { get => _finding; set { if (Set(ref _finding, value)) Raise(nameof(FindLabel)); } }
    public string FindLabel => Finding ? "Reading logs…" : _found is null ? "Find my servers" : "Refresh";

    public ObservableCollection<FinderRow> Finds { get; } = [];
    public bool HasFinds => Finds.Count > 0;

    public ObservableCollection<string> QosLines { get; } = [];
    public bool HasQos => QosLines.Count > 0;

    private string _finderStatus = "Reads Fortnite's own log files on this PC to show which server, city and cloud each recent match ran on.";
    public string FinderStatus { get => _finderStatus; set => Set(ref _finderStatus, value); }

    private string _qosCaption = "";
    public string QosCaption { get => _qosCaption; set => Set(ref _qosCaption, value); }

    private string _copyLabel = "Copy report";
    public string CopyLabel { get => _copyLabel; set => Set(ref _copyLabel, value); }

    private async Task FindAsync()
    {
        // Guards against re-entry, since the command can fire again before CanExecute is
        // re-queried.
        if (Finding) return;
        Finding = true;
        try
        {
            var result = await Task.Run(() => ServerFinder.ScanFortnite());
            ShowFinds(result);
        }
        catch (Exception ex)
        {
            // Never let the card die silently — say what happened.
            FinderStatus = "Could not read Fortnite's logs: " + ex.Message;
        }
        // Cleared after the catch so a failed scan still re-enables the button.
        Finding = false;
    }

    /// <summary>Fill the finder card from a scan (also used by the test).</summary>
    public void ShowFinds(FinderResult r)
    {
        _found = r;
        Finds.Clear();
        // Only the newest FindsShown rows are shown. The status line mentions the cut when there
        // are more.
        foreach (var f in r.Matches.Take(FindsShown))
            Finds.Add(new FinderRow(f));

        QosLines.Clear();
        // With no QoS data the caption is blanked as well, so an older caption never sits over an
        // empty list.
        if (r.LatestQos is { } q)
        {
            foreach (var line in ServerFinder.QosLines(q))
                QosLines.Add(line);
            QosCaption = "Fortnite's own ping to each datacenter · " + ServerFinder.LocalTime(q.At);
        }
        else QosCaption = "";

        FinderStatus = FinderStatusFor(r);
        Raise(nameof(HasFinds));
        Raise(nameof(HasQos));
        Raise(nameof(FindLabel));
        // CopyReportCmd's CanExecute depends on _found, which WPF does not watch, so this forces
        // the re-query.
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>The line under the finder buttons — exposed so the test can pin its wording.</summary>
    public static string FinderStatusFor(FinderResult r)
    {
        if (!r.LogDirExists)
            return "No Fortnite logs on this PC yet: Fortnite writes them while you play.";
        if (r.Matches.Count == 0)
            return "No matches in Fortnite's logs yet. Play one, then press Refresh. Fortnite keeps only your last few sessions.";
        var n = r.Matches.Count;
        return $"{n} {(n == 1 ? "match" : "matches")} in your last {r.FilesRead} Fortnite "
             + $"{(r.FilesRead == 1 ? "session" : "sessions")}"
             + (n > FindsShown ? $" · newest {FindsShown} shown" : "");
    }

    private async Task CopyReportAsync()
    {
        if (_found is null) return;
        // The clipboard can be held by another process and throw. The label then stays unchanged
        // rather than claiming a copy.
        try { Clipboard.SetText(ServerFinder.Report(_found, 25)); } catch { return; }
        CopyLabel = "Copied";
        // The label reverts after 1.5 s. A second click within that time starts another delay, and
        // the earlier one may reset the label sooner.
        await Task.Delay(1500);
        CopyLabel = "Copy report";
    }

    // ---- History ---------------------------------------------------------------

    public bool HasHistory => History.Count > 0;
    public string HistoryHeader => $"History · last {History.Count} of up to {NetBenchHistory.Keep} runs";

    public ObservableCollection<HistoryRow> History { get; } = [];

    private void ShowHistory(IReadOnlyList<NetBenchRecord> runs)
    {
        History.Clear();
        // The stored runs are oldest first, so they are reversed for display.
        foreach (var r in runs.Reverse())       // newest first
            History.Add(new HistoryRow(r));
        Raise(nameof(HasHistory));
        Raise(nameof(HistoryHeader));
    }

    private bool _running;
    public bool Running { get => _running; set { if (Set(ref _running, value)) Raise(nameof(RunLabel)); } }
    public string RunLabel => Running ? "Testing…" : "Run test";

    private string _stage = "";
    public string Stage { get => _stage; set => Set(ref _stage, value); }

    private string _grade = "·";
    public string Grade
    {
        get => _grade;
        // The brush and the good flag both derive from Grade, so they are raised only when the
        // grade actually changes.
        set { if (Set(ref _grade, value)) { Raise(nameof(GradeGood)); Raise(nameof(GradeBrush)); } }
    }

    /// <summary>
    /// Theme token for the grade — Mint for A/A+, warn amber for B/C, red for D/F. Exposed so the test pins the mapping without parsing XAML.
    /// </summary>
    public object? GradeBrush => Application.Current?.Resources[Grade switch
    {
        "A+" or "A" => "Mint", "B" or "C" => "Warn", "D" or "F" => "Red", _ => "Faint",
    }];

    public bool GradeGood => Grade is "A+" or "A";

    private string _idle = "···", _down = "···", _up = "···", _dlat = "···", _ulat = "···", _addD = "···", _addU = "···";
    public string Idle { get => _idle; set => Set(ref _idle, value); }
    public string Down { get => _down; set => Set(ref _down, value); }
    public string Up { get => _up; set => Set(ref _up, value); }
    public string DownLat { get => _dlat; set => Set(ref _dlat, value); }
    public string UpLat { get => _ulat; set => Set(ref _ulat, value); }
    public string AddedDown { get => _addD; set => Set(ref _addD, value); }
    public string AddedUp { get => _addU; set => Set(ref _addU, value); }

    // Bar fractions 0..1 with 1 Gbps as the ceiling.
    private double _downBar;
    private double _upBar;
    public double DownBar { get => _downBar; set => Set(ref _downBar, value); }
    public double UpBar { get => _upBar; set => Set(ref _upBar, value); }

    private double _mark;
    public double Mark { get => _mark; set => Set(ref _mark, value); }

    /// <summary>
    /// Clamped below at 0.02 so a very slow line still shows a sliver: 50 Mbps gives 0.05, 5 Mbps
    /// gives 0.02, and 2 Gbps gives 1.
    /// </summary>
    private static double Bar(double mbps) => Math.Clamp(mbps / 1000.0, 0.02, 1);

    /// <summary>
    /// A per-region TESTING line in the overlay's own bar vocabulary: ▮ per
    /// finished probe, ▯ per probe still to come. Pure so the test can pin it.
    /// </summary>
    public static string ProbeBars(IReadOnlyList<double?> probes)
        => string.Concat(Enumerable.Range(0, Math.Max(4, probes.Count))
            .Select(i => i < probes.Count ? (probes[i] is null ? "·" : "▮") : "▯"));

    // ---- run --------------------------------------------------------------------

    private readonly OverlayVm? _ov;

    private async Task RunAsync()
    {
        if (Running) return;
        Running = true; Grade = "·";
        // Resets every reading so values from a previous run never show beside the new one.
        Idle = Down = Up = DownLat = UpLat = AddedDown = AddedUp = "···";
        DownBar = UpBar = 0;

        _ov?.Begin("NETWORK BENCH", "netbench", ["01 · REGIONS", "02 · DOWNLOAD", "03 · UPLOAD"],
            "Real traffic: Epic region pings, then 8 s each way to Cloudflare.",
            "Results ready", 10);

        // Eases the overlay's progress from one phase boundary toward the next.
        var ramp = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        var phaseStart = DateTime.Now;
        double from = 0, to = 0;
        void Go(double a, double b) { phaseStart = DateTime.Now; from = a; to = b; }
        ramp.Tick += (_, _) =>
        {
            // Before the first Go call from and to are both 0, so the timer does nothing during
            // the region phase; those rows set Progress themselves.
            if (_ov is null || to <= from) return;
            // Fraction of the nominal phase time elapsed, capped at 1, so a phase that runs long
            // holds at its ceiling instead of overshooting.
            var f = Math.Min(1, (DateTime.Now - phaseStart).TotalSeconds / NetBenchService.Phase.TotalSeconds);
            // Ease-out curve 1-(1-f)^2: at f=0.5 the bar is 75% of the way from `from` to `to`.
            // Math.Max keeps the bar from moving backwards when an Advance or a region result has
            // already pushed it further.
            _ov.Progress = Math.Max(_ov.Progress, from + (to - from) * (1 - Math.Pow(1 - f, 2)));   // decelerating, holds shy of the boundary
        };
        ramp.Start();
        try
        {
            // Region test first: every Epic region host, 4 probes each, median.
            Stage = "pinging Fortnite regions (4 probes each, median)";
            if (_ov is not null) _ov.Summary = "Pinging Epic's region hosts · 4 probes each";
            foreach (var row in Regions)
            {
                row.Value = "···";
                row.Method = "";
            }
            var probes = Regions.ToDictionary(r => r.Code, _ => new List<double?>());
            int done = 0;

            // The probe callbacks can fire on thread-pool workers (the hosts run
            // in parallel). Route the region rows and the overlay updates through
            // the application's dispatcher.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            // Runs the action inline when already on the UI thread or when there is no application
            // (as under a test). Otherwise it posts asynchronously, so rows may update slightly
            // after the probe that caused them.
            void Ui(Action a) { if (dispatcher is null || dispatcher.CheckAccess()) a(); else dispatcher.BeginInvoke(a); }

            var pings = await Task.WhenAll(Regions.Select(async r =>
            {
                var p = await NetBenchService.PingRegionAsync(r.Name, r.Code,
                    (_, rtt, method) => Ui(() =>
                    {
                        // The probe list is only touched inside Ui, which serialises the adds on
                        // the dispatcher thread even though the hosts are pinged in parallel.
                        var n = probes[r.Code];
                        n.Add(rtt);
                        // Per-probe progress rows in the overlay's own bar vocabulary:
                        // ▮ for each finished probe, ▯ for the ones still to come.
                        var line = string.Join(" · ", n.Where(x => x is not null).Select(x => $"{x:0}"));
                        _ov?.Upsert(r.Code,
                            $"{r.Name,-12}{ProbeBars(n)}  {method}  {(line.Length > 0 ? line + " ms" : "waiting")}", "act");
                    }));
                Ui(() =>
                {
                    // Looked up by code, so region codes must be unique, or First returns the
                    // wrong row (and ToDictionary above would throw on the duplicate).
                    var row = Regions.First(x => x.Code == p.Code);
                    row.Value = p.MedianMs is { } m ? $"{m:0} ms" : "no reply";
                    row.Method = NetBenchService.DatacenterLine(p);
                    if (_ov is null) return;
                    // When a host answers from several datacenters, the line names
                    // the best one.
                    var datacenters = p.Datacenters is { Count: > 1 } && p.Best is { } best
                        ? best.Place : p.Method;
                    _ov.Upsert(p.Code, p.MedianMs is { } med
                        ? $"✓ {p.Name,-12}{med,5:0} ms median · {datacenters}"
                        : $"· {p.Name,-12}  no reply · host blocks ping", p.MedianMs is not null ? "ok" : "");
                    // Regions share the first 30% of the bar. The counter is only incremented on
                    // the UI thread, so with 5 regions each finished host adds 0.06, in the order
                    // they finish.
                    _ov.Progress = 0.30 * ++done / Regions.Count;
                    if (p.MedianMs is { } mm) _ov.Metric = $"{p.Name} · {mm:0} ms";
                });
                return p;
            }));
            if (_ov is not null)
            {
                // Nearest region is the lowest median among hosts that answered. If none answered,
                // the metric keeps the last per-region text.
                var t = pings.Where(p => p.MedianMs is not null).OrderBy(p => p.MedianMs).FirstOrDefault();
                if (t is not null) _ov.Metric = $"nearest {t.Name} · {t.MedianMs:0} ms";
            }

            // Phase 2: the line itself, on Cloudflare's speed endpoints.
            var r = await NetBenchService.RunAsync(new Progress<NetBenchService.Progress>(p =>
            {
                Stage = p.Stage == "unloaded latency"
                    ? "measuring unloaded latency"
                    : $"{p.Stage} · 4 streams · {NetBenchService.Phase.TotalSeconds:0} s · latency sampled under load";
                if (p.IdleMs is { } i)  { Idle = $"{i:0}"; }
                if (p.DownMbps is { } d) { Down = $"{d:0}"; DownBar = Bar(d); }
                if (p.UpMbps is { } u)   { Up = $"{u:0}"; UpBar = Bar(u); }

                if (_ov is null) return;
                switch (p.Stage)
                {
                    case "unloaded latency":
                        _ov.Summary = "Idle latency to 1.1.1.1 · 10 pings";
                        _ov.Upsert("idle", "→ idle latency · 10 pings to 1.1.1.1", "act");
                        break;
                    // The service reports a stage before it has a number, so a null rate marks the
                    // start of that direction. That is where the overlay advances its step and
                    // begins easing toward the next boundary.
                    case "download" when p.DownMbps is null:    // first sample = started
                        if (p.IdleMs is { } idle) _ov.Upsert("idle", $"✓ idle latency      {idle,5:0} ms", "ok");
                        // Download eases over 0.32..0.64 and upload over 0.66..0.96. The gaps
                        // leave room after the 0.30 region share and before the end.
                        _ov.Advance(1); Go(0.32, 0.64);
                        _ov.Summary = "Download · 4 streams · latency sampled under load";
                        break;
                    case "download":
                        // The idle row is re-upserted on every download sample in case the first
                        // sample arrived without IdleMs.
                        if (p.IdleMs is { } idleMs) _ov.Upsert("idle", $"✓ idle latency      {idleMs,5:0} ms", "ok");
                        _ov.Upsert("down", $"↓ download · 4 streams  {p.DownMbps:0} Mbps", "act");
                        _ov.Metric = $"{p.DownMbps:0} Mbps ↓";
                        break;
                    case "upload" when p.UpMbps is null:        // first sample = started
                        _ov.Upsert("down", $"✓ download         {p.DownMbps:0} Mbps", "ok");
                        _ov.Advance(2); Go(0.66, 0.96);
                        _ov.Summary = "Upload · 4 streams · latency sampled under load";
                        break;
                    case "upload":
                        _ov.Upsert("up", $"↑ upload · 4 streams    {p.UpMbps:0} Mbps", "act");
                        _ov.Metric = $"{p.UpMbps:0} Mbps ↑";
                        break;
                }
            }));

            Idle = NetBenchService.Ms(r.IdleMs);
            Down = $"{r.DownMbps:0}"; Up = $"{r.UpMbps:0}";
            DownBar = Bar(r.DownMbps); UpBar = Bar(r.UpMbps);
            DownLat = $"{r.DownLoadedMs:0}"; UpLat = $"{r.UpLoadedMs:0}";
            AddedDown = $"+{r.AddedDown:0} ms"; AddedUp = $"+{r.AddedUp:0} ms";
            // meter position: how much above idle under load; full scale at +100 ms
            var worst = Math.Max(r.AddedDown, r.AddedUp);
            Mark = Math.Clamp(worst / 100.0, 0, 1);
            Grade = r.Grade;
            Stage = $"done · {DateTime.Now:HH:mm} · Cloudflare speed endpoints · latency vs 1.1.1.1";

            if (_ov is not null)
            {
                _ov.Upsert("up",    $"✓ upload           {r.UpMbps:0} Mbps", "ok");
                _ov.Upsert("grade", $"✓ bufferbloat grade {r.Grade} · +{NetBenchService.Ms(worst)} ms under load", "ok");
                _ov.Metric = $"Grade {r.Grade} · {r.DownMbps:0} / {r.UpMbps:0} Mbps";
            }

            // A history failure is reported on the stage line but does not fail the finished test,
            // so the results stay on screen.
            try
            {
                var record = new NetBenchRecord(DateTimeOffset.Now, r.Grade,
                    r.IdleMs, r.DownMbps, r.UpMbps, r.AddedDown, r.AddedUp,
                    pings.ToDictionary(p => p.Code, p => p.MedianMs), NetBenchRecord.DatacentersOf(pings));
                ShowHistory(NetBenchHistory.Add(record));
            }
            catch (Exception historyEx) { Stage = Stage + " · history not saved: " + historyEx.Message; }

            // Stopped on both paths before EndAsync so the timer cannot nudge Progress while the
            // overlay closes.
            ramp.Stop();
            if (_ov is not null) await _ov.EndAsync(false);
        }
        catch (Exception ex)
        {
            ramp.Stop();
            Stage = "test failed: " + ex.GetType().Name + ": " + ex.Message;
            _ov?.Push("FAILED: " + ex.GetType().Name + ": " + ex.Message, "fail");
            if (_ov is not null) await _ov.EndAsync();
        }
        // Reached on success and failure alike, since the catch does not rethrow. This re-enables
        // RunCmd through its CanExecute.
        Running = false;
    }
}
