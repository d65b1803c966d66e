/*
 * Captures a one-time baseline of the machine and saves it as a snapshot. RunAsync takes the three
 * visible steps in order, updating each BaselineStep's State and Detail and the shared Progress
 * value as it goes: it reads the machine state and background load, runs the DPC probe when
 * allowed, then runs region pings plus the speed and bufferbloat run. It then builds a
 * BaselineSnapshot, saves it and adds it as the first proof record. The result properties read
 * `_found` and the step states, and RaiseResults re-announces them once a run is saved.
 * PreviewState fills the same state from given data without measuring anything.
 */
namespace ObvoLia.App.ViewModels;

using System.Collections.ObjectModel;
using System.Windows.Input;
using System.Linq;
using ObvoLia.App.Services;

/// <summary>
/// The one-time captain's log, before anything gets changed (and what proves the difference afterwards).
/// Three steps the user can see happening: the machine as found (pure), the longest-DPC / core-0
/// probe (30 s), and the Fortnite-region pings plus the speed and bufferbloat run. Every part
/// degrades to a note: no admin means no probe, no internet means no network result, never a failed move.
/// </summary>
public sealed class BaselineVm : VmBase
{
    /// <summary>
    /// Sets the probe length in seconds, the divisor that maps probe seconds onto the progress bar,
    /// and the Seconds stored in BaselineLatency that DpcsPerSec is later divided by.
    /// </summary>
    public const int LatencySeconds = 30;
    /// <summary>Context handed back from the page: the machine as found, before anything was applied.</summary>
    public sealed record MachineState(HardwareInfo Hw, List<string> AppliedIds, int Total,
        List<string> Flags, List<string> Repairs, List<(string Label, int Not)>? Gaps = null, int Ready = 0, int Applicable = 0);

    /// <summary>
    /// Called once at the start of each run, so the recorded state is the machine when Start is
    /// pressed, not when the view model was built.
    /// </summary>
    private readonly Func<MachineState> _machine;
    public ObservableCollection<BaselineStep> Steps { get; }
    public BaselineStep Scan { get; } = new("Machine as found", "settings, foot-gun flags and leftovers from other tools, read before anything changes");
    public BaselineStep Latency { get; } = new("Latency at idle", "30 s: longest DPCs and which core handles them · leave the mouse and keyboard alone");
    public BaselineStep Net { get; } = new("Network", "Fortnite region pings, speed and bufferbloat · generates real traffic (Cloudflare speed endpoints)");

    /// <summary>
    /// Null until a run or a preview supplies state; every result line below returns an empty
    /// string or list while it is null.
    /// </summary>
    private MachineState? _found;
    public BaselineVm(Func<MachineState> machine, bool offerApply = false)
    {
        _machine = machine;
        OfferApply = offerApply;
        // Listed in run order: scan, latency, network.
        Steps = [Scan, Latency, Net];
        // The command does not block repeat clicks itself; RunAsync returns at once unless
        // CanStart is true.
        RunCmd = new RelayCommand(async _ => await RunAsync());
    }

    /// <summary>
    /// True when the baseline was opened as the first step of Setup: then saving it continues the
    /// flow to Apply Competitive instead of showing the "Saved" end state.
    /// </summary>
    public bool OfferApply { get; }
    /// <summary>
    /// Before Done this shows step 1; after Done it shows step 2 when opened from Setup, otherwise
    /// the saved end state.
    /// </summary>
    public string Kicker => !Done ? "SETUP · STEP 1 OF 2" : OfferApply ? "SETUP · STEP 2 OF 2" : "BASELINE SAVED";
    public string Title => Done ? "Here is your PC" : "Measuring your PC";
    public string Lead => Done
        ? "Measured before anything changed, so every result later compares against this exact machine."
        : "This runs once and takes about a minute. Nothing is changed. Please leave the mouse and keyboard alone while it measures latency.";

    /// <summary>"12 of 28 optimizations already active": read while the machine is still untouched.</summary>
    public string ActiveLine => _found is null ? "" : $"{_found.AppliedIds.Count} of {Math.Max(_found.Applicable, _found.AppliedIds.Count)} optimizations already active";

    /// <summary>
    /// Ready defaults to 0, so a MachineState built without it reads as everything already on.
    /// </summary>
    public string ReadyLine => _found is null ? "" : _found.Ready > 0
        ? $"{_found.Ready} ready to turn on with Apply Competitive"
        : "Everything Apply Competitive does is already on";
    /// <summary>
    /// Only gaps with Not above zero are listed, and null Gaps gives an empty list: ("Timers", 3)
    /// becomes "Timers  ·  3 not optimized".
    /// </summary>
    public IReadOnlyList<string> GapLines => _found?.Gaps?.Where(g => g.Not > 0).Select(g => $"{g.Label}  ·  {g.Not} not optimized").ToList() ?? [];
    public bool HasGaps => GapLines.Count > 0;

    /// <summary>
    /// Rebuilt on every read. Latency and network lines appear only when their step is "done", so
    /// skipped or failed steps add nothing here.
    /// </summary>
    public IReadOnlyList<string> Findings
    {
        get
        {
            var f = new List<string>();
            if (_found is null) return f;
            foreach (var x in _found.Flags) f.Add("Flag: " + x);
            if (_found.Repairs.Count > 0) f.Add($"{_found.Repairs.Count} problem(s) left by other tweak tools (see Repairs)");
            if (Latency.State == "done") f.Add("Latency: " + Latency.Detail);
            if (Net.State == "done") f.Add("Network: " + Net.Detail);
            return f;
        }
    }

    /// <summary>
    /// When `_found` is null, the lifted comparison null &gt; 0 is false, so the label falls back
    /// to "Continue".
    /// </summary>
    public string ApplyLabel => _found?.Ready > 0 ? $"Apply Competitive ({_found!.Ready})" : "Continue";
    /// <summary>True when Setup's first step was "Apply Competitive now". Read back on continue.</summary>
    public bool ApplyChosen { get; set; }

    /// <summary>Shows the page in a given state without measuring the machine.</summary>
    public void PreviewState(MachineState m, bool done)
    {
        // The done branch jumps straight to the saved state with fixed sample figures. The other
        // branch shows a probe twelve seconds in, with Running set to true, which keeps CanStart
        // false so Start does nothing.
        _found = m;
        if (done)
        {
            Scan.State = Latency.State = Net.State = "done";
            Latency.Detail = "DPC floor 394 µs · max 874 µs · CPU0 handles 96%";
            Net.Detail = "grade A · 11 ms idle · 312/41 Mbps · nearest NA-East 19 ms";
            Summary = "Saved. You can see it any time in Bench Lab.";
            Done = true;
            RaiseResults();
        }
        else
        {
            Scan.State = "done";
            Scan.Detail = $"{m.AppliedIds.Count}/{m.Total} settings already in place · {m.Flags.Count} flag(s)";
            Latency.State = "running";
            Latency.Detail = "12/30 s · longest DPC so far 611 µs · hands off";
            Running = true;
            Progress = 0.34;
        }
    }

    /// <summary>
    /// These properties are computed from `_found` and step state and raise nothing themselves, so
    /// without this call the page would keep showing the pre-run texts.
    /// </summary>
    private void RaiseResults()
    {
        foreach (var p in new[] { nameof(Kicker), nameof(Title), nameof(Lead), nameof(ActiveLine), nameof(ReadyLine), nameof(GapLines), nameof(HasGaps), nameof(Findings), nameof(ApplyLabel) })
            Raise(p);
    }
    public ICommand RunCmd { get; }

    private bool _running;
    /// <summary>
    /// Set returns true only on a real change, so the dependent CanStart and RunLabel notifications
    /// fire only then.
    /// </summary>
    public bool Running { get => _running; set { if (Set(ref _running, value)) { Raise(nameof(CanStart)); Raise(nameof(RunLabel)); } } }
    private bool _done;
    public bool Done { get => _done; set { if (Set(ref _done, value)) { Raise(nameof(CanStart)); Raise(nameof(NotDone)); } } }
    public bool NotDone => !_done;
    public bool CanStart => !_running && !_done;
    public string RunLabel => Running ? "Measuring…" : "Start baseline";

    private double _progress;
    public double Progress { get => _progress; set => Set(ref _progress, value); }

    private string _summary = "";
    public string Summary { get => _summary; set => Set(ref _summary, value); }

    private async Task RunAsync()
    {
        // Stops a second run while one is in progress, and stops any rerun once a baseline has
        // been saved.
        if (!CanStart) return;
        Running = true;
        Progress = 0.02;
        Scan.State = "running";

        // step 1: as found
        var m = _machine();
        _found = m;
        var live = 0;
        // Any failure reading the journal leaves the count at 0, which drops the live-changes
        // clause and stores 0 in the snapshot.
        try { live = new Core.Journal(Core.Paths.Journal).GetLiveWrites().Count; } catch { }
        Scan.Detail = $"{m.AppliedIds.Count}/{m.Total} settings already in place · {m.Flags.Count} flag(s) · {m.Repairs.Count} leftover(s) from other tools"
                      + (live > 0 ? $" · {live} earlier ObvoLia change(s) live" : "");
        Scan.Detail += " · measuring background load and timer accuracy";

        // step 2: background load and timer accuracy, read before the latency probe runs
        Measurements idle;
        // If load measurement throws, an all-null Measurements stamped with the current time
        // stands in, and the DPC and network figures are still layered onto it when saving.
        try
        {
            idle = await Proof.MeasureLoadAsync();
        }
        catch
        {
            // optional; absence does not block capturing the rest of the baseline
            idle = new Measurements(DateTimeOffset.Now, null, null, null, null, null, null, null, null, null,
                null, null, null, null, null, null, null, null, null, null, false, null);
        }
        // Replaces the earlier detail, so the final scan text shows load and timer figures instead
        // of the flag, leftover and live counts. Those counts still go into the snapshot.
        Scan.Detail = $"{m.AppliedIds.Count}/{m.Total} settings already in place · " +
                      $"{idle.Processes} processes · {idle.Services} services · {idle.StartupApps} startup apps · 1 ms sleep takes {idle.SleepMs:0.00} ms";
        Scan.State = "done";
        Progress = 0.10;

        // step 3: latency at idle
        BaselineLatency? lat = null;
        string? latencyNote = null;
        double? spike = null;      // 90th percentile of the per-second DPC samples
        double? core0 = null;
        string? busyWhy = null;

        // Without admin rights, settling is not run either, so busyWhy stays null and Busy is
        // saved as false. The skip reason is kept as LatencyNote.
        if (!DpcProbe.CanRun)
        {
            Latency.State = "skipped";
            Latency.Detail = latencyNote = "skipped: the DPC probe needs administrator rights";
        }
        else
        {
            Latency.State = "running";
            Latency.Detail = "waiting for the PC to settle";
            // Any reason returned here means the PC was still busy. It is saved as Busy and
            // BusyWhy in Measured.
            busyWhy = await Proof.SettleAsync(new Progress<ProofProgress>(p => Latency.Detail = p.Detail));
            try
            {
            var (samples, sum, max, loads) = await Proof.ProbeDpcsAsync(LatencySeconds, (s, max) =>
            {
                Latency.Detail = $"{s}/{LatencySeconds} s · longest DPC so far {max:0} µs · hands off";
                // Maps probe seconds onto 0.10–0.60: at 15 of 30 s, 0.10 + 0.50 × 15 / 30 = 0.35.
                Progress = 0.10 + 0.50 * s / LatencySeconds;
            });
                var all = loads.Sum(l => l.DpcsPerSec);
                var top = loads.OrderByDescending(l => l.DpcsPerSec).FirstOrDefault();
                // Gives CPU 0's share of all DPCs per second: 96 of 100 gives 0.96. It is null
                // when the total is 0, avoiding a divide by zero, and null when no CPU 0 entry
                // exists.
                core0 = all > 0 ? loads.FirstOrDefault(l => l.Cpu == 0)?.DpcsPerSec / all : null;
                var (median, window) = Baseline.Summarize(samples);
                spike = Proof.Percentile(samples, 0.9);
                // The stored maximum is the larger of the summarized window maximum and the
                // probe's own running maximum.
                lat = new BaselineLatency(LatencySeconds, median, Math.Max(window, max), sum,
                                          top?.Cpu, all > 0 && top != null ? top.DpcsPerSec / all : null);
                Latency.Detail = $"DPC floor {median:0} µs · max {lat.MaxUs:0} µs · {sum:N0} DPCs" +
                                 (lat.TopCore is { } c ? $" · CPU{c} handles {lat.TopCoreShare:P0}" : "");
                Latency.State = "done";
            }
            catch (Exception ex)
            {
                Latency.State = "failed";
                Latency.Detail = latencyNote = $"probe failed: {ex.GetType().Name}: {ex.Message}";
            }
        }
        // Set on every path, so a skipped or failed probe moves the bar straight to the network
        // step.
        Progress = 0.60;

        // step 4: network, run last
        BaselineNet? net = null; string? netNote = null;
        Net.State = "running";
        try
        {
            Net.Detail = "pinging Fortnite regions (4 probes each, median)";
            // All regions are pinged at the same time, and the speed run starts only after every
            // ping finishes.
            var pings = await Task.WhenAll(NetBenchService.Regions.Select(r =>
                NetBenchService.PingRegionAsync(r.Name, r.Code)));
            Progress = 0.68;
            var result = await NetBenchService.RunAsync(new Progress<NetBenchService.Progress>(p =>
            {
                Net.Detail = p.Stage + " · latency sampled under load";
                // Each report adds 0.04 from about 0.68, capped at 0.97 so only a finished run
                // shows full progress: seven reports reach 0.96, and the eighth hits the cap.
                Progress = Math.Min(0.97, Progress + 0.04);
            }));
            // ToDictionary throws on a duplicate region code, which sends the whole network step
            // to the failed branch.
            var regions = pings.ToDictionary(p => p.Code, p => p.MedianMs);
            net = new BaselineNet(result.Grade, result.IdleMs, result.DownMbps, result.UpMbps,
                                  result.AddedDown, result.AddedUp, regions);
            // keep the same run in the history the Benchmark page keeps
            try { NetBenchHistory.Add(new NetBenchRecord(DateTimeOffset.Now, result.Grade, result.IdleMs,
                result.DownMbps, result.UpMbps, result.AddedDown, result.AddedUp, regions,
                NetBenchRecord.DatacentersOf(pings))); } catch { }
            // Picks the lowest non-null median. If no region answered, the "nearest" clause is
            // left off.
            var best = pings.Where(p => p.MedianMs is not null).OrderBy(p => p.MedianMs).FirstOrDefault();
            Net.Detail = $"grade {result.Grade} · {NetBenchService.Ms(result.IdleMs)} ms idle · " +
                         $"{result.DownMbps:0}/{result.UpMbps:0} Mbps · +{NetBenchService.Ms(Math.Max(result.AddedDown, result.AddedUp))} ms under load" +
                         (best is not null ? $" · nearest {best.Label} {best.MedianMs:0} ms" : "");
            Net.State = "done";
        }
        catch (Exception ex)
        {
            Net.State = "failed";
            Net.Detail = netNote = $"no network result: {ex.GetType().Name}: {ex.Message} · rerun any time from Net Bench";
        }

        // step 5: save
        var hw = m.Hw;
        // A null Hw falls back to the machine name and empty strings. Measured starts from the
        // idle load figures and overlays the DPC and network results: 30,000 DPCs over 30 s stores
        // 1,000 per second.
        var snapshot = new BaselineSnapshot(
            DateTimeOffset.Now, hw?.Host ?? Environment.MachineName, hw?.Cpu ?? "", hw?.Gpu ?? "",
            hw?.Os ?? "", hw?.PanelLine ?? "", hw?.Nic ?? "", hw?.PowerPlan ?? "",
            LiveWritesAtCapture: live,
            AppliedAtCapture: m.AppliedIds.Count,
            TweaksTotal: m.Total,
            AppliedIds: m.AppliedIds,
            Flags: m.Flags,
            RepairsFound: m.Repairs,
            Latency: lat,
            LatencyNote: latencyNote,
            Net: net,
            NetNote: netNote,
            Measured: idle with
            {
                DpcFloorUs = lat?.MedianWindowMaxUs,
                DpcSpikeUs = spike,
                DpcMaxUs = lat?.MaxUs,
                Busy = busyWhy != null,
                BusyWhy = busyWhy,
                DpcsPerSec = lat is { Seconds: > 0 } l ? l.Dpcs / (double)l.Seconds : null,
                TopCore = lat?.TopCore,
                TopCoreShare = lat?.TopCoreShare,
                Core0Share = core0,
                PingMs = net?.Regions.Values.Where(v => v is not null).Min(),
                AddedUnderLoadMs = net == null ? null : Proof.Finite(Math.Max(net.AddedDownMs, net.AddedUpMs)),
                NetGrade = net?.Grade,
            });
        // If saving throws, Done stays false, so CanStart turns true again once Running clears and
        // the user can retry. A failed proof record after a successful save is ignored.
        try
        {
            Baseline.Save(snapshot);
            // the baseline is the first point on the graphs of what changed later
            try
            {
                Proof.Add(new ProofRecord(snapshot.At, "baseline",
                    "Baseline (before any change)", snapshot.Measured));
            }
            catch { }
            Summary = "Saved. You can see it any time in Bench Lab.";
            Done = true;
            RaiseResults();
        }
        catch (Exception ex) { Summary = $"could not save the baseline: {ex.GetType().Name}: {ex.Message} · run as administrator and try again"; }
        // Reached after both a successful and a failed save, so the bar always completes and the
        // run always ends.
        Progress = 1;
        Running = false;
    }
}
