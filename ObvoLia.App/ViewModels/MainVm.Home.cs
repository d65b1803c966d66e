/*
 * Drives the home screen and its status lines: the hero card, the per-section apply bar, the
 * All/On/Off filter counts, the restart chip, proof receipts, check prompts and the Game Session
 * compare run. Most values are computed properties read from Cards, Tweaks, Proof, Baseline and
 * Gs, so they only refresh when RaiseHero, RaiseSectionBar or RaiseStateFilter is called after the
 * data changes. ProofBusy is the shared gate that stops a check and a session compare from
 * overlapping. A receipt takes the latest check-chain proof record, compares it with the baseline,
 * and attributes each moved row to journaled changes made between the two.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ObvoLia.App.Services;
using ObvoLia.Core.Models;

namespace ObvoLia.App.ViewModels;

public sealed partial class MainVm : VmBase
{
    /// <summary>
    /// The count behind this is refreshed only inside RaiseHero, so the hero keeps showing the
    /// affinity step until that method has run after affinity writes land.
    /// </summary>
    bool AffinityNeeded => _affinityLive == 0;
    public string HeroKicker => CompetitiveDone ? (AffinityNeeded ? "STEP 2 · AFFINITY LAB" : "ALL SET") : "STEP 1 · COMPETITIVE SETUP";
    public string HeroTitle => CompetitiveDone
        ? (AffinityNeeded ? "Competitive setup is active · one step left" : "Fully set up for competitive play")
        : $"{CompetitiveReady} optimizations ready for this PC";
    public string HeroBody => CompetitiveDone
        ? (AffinityNeeded
            ? "Affinity Lab moves your graphics card, mouse and network work onto the best CPU cores for this processor. One button, one confirmation, one restart."
            : "Everything Apply Competitive and Affinity Lab can do is on. Bench Lab measures the difference against your baseline.")
        : "Apply Competitive turns them on in one click. Anything that removes apps or changes services is listed for you to review first. Every change is recorded, and Revert is always free.";
    public string HeroButton => CompetitiveDone ? (AffinityNeeded ? "Open Affinity Lab" : "Open Bench Lab") : "Apply Competitive";
    /// <summary>
    /// Each read builds a new command. Before Competitive is done it applies it; afterwards it
    /// navigates with the same key the button text names, "affinity" while no affinity writes are
    /// live and "bench" once they are.
    /// </summary>
    public ICommand HeroCmd => new RelayCommand(async _ =>
    {
        if (!CompetitiveDone) await ApplyCompetitiveAsync();
        else NavCmd.Execute(AffinityNeeded ? "affinity" : "bench");
    });

    void RaiseHero()
    {
        // Only a RealEngineAdapter can report live writes, so any other engine gives 0 and keeps
        // the affinity step showing. An exception leaves the previous count in place.
        try { _affinityLive = _engine is RealEngineAdapter a ? a.LiveWritesWithPrefix("affinity:") : 0; } catch { }
        foreach (var p in new[] { nameof(HeroShown), nameof(CompetitiveReady), nameof(HeroKicker), nameof(HeroTitle), nameof(HeroBody), nameof(HeroButton) }) Raise(p);
    }

    // Section headers: an explanation plus the one capability click a category earns, counted for THIS machine.
    public static string SectionLabel(string key) => SectionNames.TryGetValue(key, out var n) ? n : key;
    /// <summary>
    /// The bar appears for any filter that is a key of SectionNames, plus the "highrisk" filter,
    /// which gets its own wording below.
    /// </summary>
    public bool SectionBarShown => SectionNames.ContainsKey(Filter) || Filter == "highrisk";
    bool HighRiskView => Filter == "highrisk";
    /// <summary>
    /// Builds one id set from the competitive scope and the review list, then counts tweaks in the
    /// current section that are in that set and still off here. Example: ids {A, B, C}, with A off
    /// and C on in this section, gives 1.
    /// </summary>
    private int SectionReady =>
        ObvoLia.App.Services.RealEngineAdapter.CompetitiveScope(Catalog).Concat(ObvoLia.App.Services.RealEngineAdapter.CompetitiveReview(Catalog)).Select(t => t.Id).ToHashSet()
            is var ids
        ? Tweaks.Count(t => t.Section == Filter && ids.Contains(t.Model.Id) && t.OffHere)
        : 0;
    /// <summary>
    /// The denominator leaves out n/a and blocked cards. Example: 10 cards, 2 n/a, 1 blocked and 3
    /// applied reads "3 of 7".
    /// </summary>
    public string SectionBarTitle => HighRiskView
        ? $"{InSection.Count(t => t.Applied)} of {InSection.Count(t => !t.NotApplicable && !t.Blocked)} High Risk on · one at a time only"
        : $"{InSection.Count(t => t.Applied)} of {InSection.Count(t => !t.NotApplicable && !t.Blocked)} on in {SectionLabel(Filter)}";
    public string SectionBarBody => HighRiskView
        ? "Never part of Apply Competitive or any one-click. Read the cost on the card, flip its switch, and confirm. Flip it back to undo: every one is journaled."
        : SectionReady > 0
        ? "One click turns on the recommended ones. Anything that removes apps or changes services is shown to you first. High Risk is never included."
        : "Everything Apply Competitive covers in " + SectionLabel(Filter) + " is on. The rest are one-at-a-time choices.";
    /// <summary>
    /// The High Risk view never offers the bulk button, even when SectionReady is above zero.
    /// </summary>
    public bool SectionCanApply => !HighRiskView && SectionReady > 0;
    public string SectionApplyLabel => $"Apply all in {SectionLabel(Filter)} ({SectionReady})";
    /// <summary>
    /// The conditions are checked again when the command runs, and passing Filter limits the apply
    /// to the current section.
    /// </summary>
    public ICommand SectionApplyCmd => new RelayCommand(async _ => { if (SectionBarShown && !HighRiskView) await ApplyCompetitiveAsync(Filter); });
    void RaiseSectionBar() { foreach (var p in new[] { nameof(SectionBarShown), nameof(SectionBarTitle), nameof(SectionBarBody), nameof(SectionCanApply), nameof(SectionApplyLabel) }) Raise(p); }

    // The state filters are segment controls (All / On / Off) that
    // respond to clicks and show counts.
    public string StateFilter { get => _stateFilter; set { if (Set(ref _stateFilter, value)) ApplyFilter(); } }
    /// <summary>
    /// A null or non-string parameter falls back to "all". The setter runs ApplyFilter only when
    /// the value actually changes.
    /// </summary>
    public ICommand StateFilterCmd => new RelayCommand(p => StateFilter = p as string ?? "all");
    // "Off" means a switch still off here; n/a and blocked rows are not counted.
    static bool IsOff(TweakVm t) => !t.Applied && !t.NotApplicable && !t.Blocked;
    /// <summary>
    /// Any value other than "on" or "off" lets every card through.
    /// </summary>
    bool StateMatches(TweakVm t) => StateFilter switch
    {
        "on"  => t.Applied,
        "off" => IsOff(t),
        _     => true,
    };
    /// <summary>
    /// Counts are taken from Cards, and the "all" filter includes every card regardless of section.
    /// </summary>
    IEnumerable<TweakVm> InSection => Cards.Where(t => Filter == "all" || t.Section == Filter);
    public string StateAllLabel => $"All ({InSection.Count()})";
    public string StateOnLabel  => $"On ({InSection.Count(t => t.Applied)})";
    public string StateOffLabel => $"Off ({InSection.Count(IsOff)})";
    /// <summary>
    /// Each tag is "on" only for the selected segment, so exactly one of the three reads "on" for
    /// "all", "on" or "off", and none does for any other value.
    /// </summary>
    public string StateAllTag => StateFilter is "all" ? "on" : "off";
    public string StateOnTag  => StateFilter is "on" ? "on" : "off";
    public string StateOffTag => StateFilter is "off" ? "on" : "off";
    /// <summary>
    /// The section bar is raised as well, because its counts come from the same InSection sequence.
    /// </summary>
    void RaiseStateFilter() { foreach (var p in new[] { nameof(StateAllLabel), nameof(StateOnLabel), nameof(StateOffLabel), nameof(StateAllTag), nameof(StateOnTag), nameof(StateOffTag) }) Raise(p); RaiseSectionBar(); }

    // The restart chip's truth: a literal count of what this session changed that
    // needs a restart: 0 means "No restart needed", never a scary "1 pending" while nothing's pending.
    public int RestartPending => _restartSet.Count;
    public bool RestartChipVisible => RestartPending > 0;
    /// <summary>
    /// The chip is raised only when Add reports a new key, so repeating a key neither grows the
    /// count nor notifies. Proof.MarkPending still runs for repeated keys.
    /// </summary>
    public void MarkRestart(string key)
    {
        if (_restartSet.Add(key)) { Raise(nameof(RestartPending)); Raise(nameof(RestartChipVisible)); }
        // Any change other than Revert All arms the post-restart run.
        if (key != "revert-all") Proof.MarkPending(key);
    }

    // --- Compare receipts (before → after, by metric) ---
    public string ReceiptHeadline { get => _receiptHeadline; set => Set(ref _receiptHeadline, value); }
    public string ReceiptWhen { get => _receiptWhen; set => Set(ref _receiptWhen, value); }
    public bool HasReceipt => ReceiptRows.Count > 0;
    // One check at a time: the app and an after-restart proof never overlap.
    public bool ProofBusy
    {
        get => _proofBusy;
        // Changing the flag refreshes both dependent flags so the check and compare buttons
        // disable together.
        set { if (Set(ref _proofBusy, value)) { Raise(nameof(CanRunCheck)); Raise(nameof(CanCompareSession)); } }
    }
    public bool CanRunCheck => !ProofBusy;
    /// <summary>
    /// The session compare also needs Entitlement.CynovelOpen.
    /// </summary>
    public bool CanCompareSession => !ProofBusy && Entitlement.CynovelOpen;
    public ICommand RunCheckCmd => new RelayCommand(async _ => await RunProofAsync("check", "Check you ran", showWindow: true));

    /// <summary>
    /// Takes the last non-baseline record in the check chain and rebuilds ReceiptRows from scratch.
    /// When there is none, it shows an empty headline with the waiting text instead. Any exception
    /// is swallowed, and HasReceipt is raised anyway, so the rows may be left partly filled.
    /// </summary>
    void LoadReceipts()
    {
        try
        {
            var last = Proof.Load().Where(r => r.Reason != "baseline" && Proof.InCheckChain(r)).LastOrDefault();
            ReceiptRows.Clear();
            if (last == null)
            {
                ReceiptHeadline = "";
                ReceiptWhen = "No check yet: run one below, or it runs by itself after your next restart.";
                Raise(nameof(HasReceipt));
                return;
            }
            var baseline = Baseline.Load();
            var rows = Proof.Compare(Proof.BaselineMeasurements(baseline), last.M);
            // A row that moved on one pass but not the other is run-to-run variation, not a
            // change, and it is not attributed to anything you did.
            var vary = last.Varied;
            // Busy marking takes precedence: when the measurement was busy, varied marks are not
            // applied.
            if (last.M.Busy) rows = Proof.MarkBusy(rows, last.M.BusyWhy ?? "background activity");
            else if (vary is { Count: > 0 }) rows = Proof.MarkVaried(rows, vary);
            // With no baseline the window starts at MinValue, so every journaled change up to the
            // check time can be blamed.
            var changes = ProofCauses.Between(baseline?.At ?? DateTimeOffset.MinValue, last.At, Catalog);
            var causedRows = Proof.WithBaseline(ProofCauses.Attribute(rows, changes), Proof.BaselineMeasurements(baseline));
            foreach (var r in causedRows) ReceiptRows.Add(r);
            ReceiptHeadline = Proof.Headline(causedRows);
            ReceiptWhen = $"{last.Label} · {last.At:MMM d, h:mm tt} · compared with your baseline";
        }
        catch { }
        Raise(nameof(HasReceipt));
    }

    /// <summary>Compare Game Session on vs off while the game stays open the whole time;
    /// the session switches off and back on underneath while measuring.</summary>
    public ICommand CompareSessionCmd => new RelayCommand(async _ => await CompareSessionAsync());
    /// <summary>
    /// The run refuses to start while a proof is running or the overlay is open. It then measures
    /// each pass, checking between and after passes that the same game process is still running and
    /// that the session state matches the pass. Results are saved only after every pass succeeds.
    /// </summary>
    async Task CompareSessionAsync()
    {
        if (ProofBusy || Ov.IsOpen) return;
        // A non-null CompareBlocked is a reason; it is noted and nothing starts.
        if (Gs.CompareBlocked is { } why) { Gs.Note(why); return; }
        int pid = Gs.GamePid!.Value;
        // The process start time is kept so SameGameRunning can tell the same game still running apart
        // from a new process that reused the pid.
        long started = SessionNative.StartTime(pid) ?? 0;
        ProofBusy = true;
        // The DPC monitor is switched off for this run and is not switched back on here.
        if (Mon.DpcOn) Mon.DpcOn = false;
        Ov.Begin("SESSION VS NORMAL", null,
            rail: new[] { "01 · SESSION ON", "02 · NORMAL", "03 · SESSION ON" },
            context: "Cynovel Fortnite stays open the whole time. Game Session switches off and back on while this measures. Switch back to the game and stay in the lobby or a quiet island. About 2 minutes.",
            doneSummary: "Measured", maxLines: 7);
        Ov.Summary = "Starting";
        // Anything still paused when this ends is resumed unless the session is armed.
        bool paused = false;
        try
        {
            // The countdown rewrites the same "cmp:lead" overlay line once per second for
            // CompareLeadInSeconds seconds.
            for (int lead = CompareLeadInSeconds; lead > 0; lead--) { Ov.Upsert("cmp:lead", $"starting in {lead} s: switch back to Fortnite", "act"); await Task.Delay(1000); }
            Ov.Upsert("cmp:lead", "measuring: stay in the lobby or a quiet island", "ok");
            var passes = new List<Measurements>();
            for (int i = 0; i < Proof.SessionPasses.Length; i++)
            {
                string pass = Proof.SessionPasses[i];
                // Pass names beginning with "on" are session-on passes; every other name is a
                // normal pass with the session paused.
                bool on = pass.StartsWith("on");
                string name = on ? "session on" : "normal (session off)";
                // Maps the pass onto the three-step rail: the first pass goes to 0, later
                // session-on passes to 2, and normal passes to 1.
                Ov.Advance(i == 0 ? 0 : on ? 2 : 1);
                // The paused flag ensures the session is paused once per off stretch, followed by
                // a settle delay before measuring.
                if (!on && !paused) { await Gs.PauseForCompareAsync(); paused = true; await Task.Delay(TimeSpan.FromSeconds(CompareSettleSeconds)); }
                else if (on && paused)
                { if (!await Gs.ResumeForCompareAsync()) throw new CompareStopped("Game Session did not start again"); paused = false;
                  // Waits up to 40 × 500 ms = 20 s for the session to report running, and gives up
                  // early if the game process changes.
                  for (int w = 0; w < 40 && !Gs.Running && SameGameRunning(ref started, pid); w++) await Task.Delay(500);
                  if (!Gs.Running) throw new CompareStopped("the session did not switch back on for the game"); await Task.Delay(TimeSpan.FromSeconds(CompareSettleSeconds)); }
                if (!SameGameRunning(ref started, pid)) throw new CompareStopped("the game closed");
                // The loop index is copied so the progress callback reports the pass it was
                // created for.
                int idx = i;
                var m = await Proof.MeasureSessionPassAsync(sec =>
                {
                    Ov.Summary = $"pass {idx + 1} of 4 · {name} · {sec}/{Proof.SessionPassSeconds} s";
                    // Example: with 4 passes, the second pass halfway through gives (1 + 0.5) / 4
                    // = 0.375. The cap at .95 keeps the bar short of full until the run ends.
                    Ov.Progress = Math.Min(.95, (idx + (double)sec / Proof.SessionPassSeconds) / Proof.SessionPasses.Length);
                });
                if (!SameGameRunning(ref started, pid)) throw new CompareStopped("the game closed during a pass");
                // A session that changed state mid-pass would mix the two conditions, so the pass
                // is rejected.
                if (on != Gs.Running) throw new CompareStopped(on ? "the session stopped during a pass" : "the session switched on during a normal pass");
                Ov.Upsert("cmp:" + pass, $"pass {i + 1} of 4 · {name} · measured", "ok"); passes.Add(m);
            }
            // The labels read "of 4" and CompareSession reads passes 0 to 3, so the loop must have
            // produced four measurements.
            var rows = Proof.CompareSession(passes[0], passes[1], passes[2], passes[3]);
            for (int k = 0; k < passes.Count; k++)
            {
                bool on = Proof.SessionPasses[k].StartsWith("on");
                // Each pass is stored with reason "session:" plus the pass name and SessionLive
                // set to whether the session was on.
                Proof.Add(new ProofRecord(passes[k].At, "session:" + Proof.SessionPasses[k],
                    $"Session compare · {(on ? "session on" : "normal")} · pass {k + 1} of 4", passes[k], SessionLive: on));
            }
            string headline = Proof.SessionHeadline(rows);
            Ov.Push(headline, "ok");
            await Ov.EndAsync();
            Gs.Note("compare: " + headline);
            Gs.RefreshLastCompare();
            string rec = "Cynovel Fortnite open the whole time · " + passes[^1].At.ToString("MMM d h:mm tt") + " · normal is the mean of both passes with the session off, session the mean of both passes with it on";
            ReceiptsWindow.ShowSession(rows, rec);
        }
        catch (Exception ex)
        {
            // CompareStopped messages are shown as written; any other exception shows its type
            // name and message. Proof.Add runs only after all passes, so nothing is stored here.
            string stopped = ex is CompareStopped c ? c.Message : ex.GetType().Name + ": " + ex.Message;
            Ov.Push("compare stopped: " + stopped + " · nothing was counted", "fail");
            Gs.Note("compare stopped: " + stopped + " · nothing was counted");
            await Ov.EndAsync(true);
        }
        finally
        {
            if (paused && !Gs.Armed) await Gs.ResumeForCompareAsync();
            ProofBusy = false;
        }
    }
    // The per-change "Check you ran" is a popup, not a banner.
    public bool CheckPromptShown { get => _checkPrompt; set => Set(ref _checkPrompt, value); }
    public string CheckPromptText { get => _checkPromptText; set => Set(ref _checkPromptText, value); }
    public ICommand DismissCheckCmd => new RelayCommand(_ => CheckPromptShown = false);

    /// <summary>
    /// Switching between the restart and measure-now forms refreshes the title, the footer and the
    /// measure-now flag together.
    /// </summary>
    public bool CheckPromptRestart

    {

        get => _checkPromptRestart;

        set { if (Set(ref _checkPromptRestart, value)) { Raise(nameof(CheckPromptTitle)); Raise(nameof(CheckPromptNow)); Raise(nameof(CheckPromptFoot)); } }

    }

    public bool CheckPromptNow => !_checkPromptRestart;

    public string CheckPromptTitle => _checkPromptRestart

        ? "Takes effect after a restart"

        : "Measure what that changed?";

    public string CheckPromptFoot => _checkPromptRestart

        ? "Measuring now would show no change. The next time ObvoLia opens after a restart, it measures by itself and compares with your last measurement and your baseline."

        : "About a minute: it waits for an idle PC, measures timer accuracy, DPC latency, background load and the network, and re-checks anything that moved before counting it.";

    /// <summary>
    /// The prompt closes before the restart command runs.
    /// </summary>
    public ICommand PromptRestartCmd => new RelayCommand(_ => { CheckPromptShown = false; RestartNowCmd.Execute(null); });

    void OfferRestartCheck(string name)
    {
        // Without a baseline there is no check to offer, so the restart itself is asked for.
        if (!Baseline.Exists()) { RestartPromptRequested?.Invoke(); return; }
        CheckPromptRestart = true;
        CheckPromptText = $"{name} only takes effect once Windows restarts.";
        CheckPromptShown = true;
    }
    public ICommand PromptRunCheckCmd => new RelayCommand(async _ => { CheckPromptShown = false; await RunProofAsync("check", "Check after your changes", true); });
    /// <summary>
    /// Offers a check only when a baseline exists and journaled changes fall after the last
    /// check-chain record, falling back to the baseline time, then to MinValue. The window ends 5 s
    /// in the future so changes stamped just now are included.
    /// </summary>
    void OfferCheck()
    {
        if (!Baseline.Exists()) return;
        try
        {
            var last = Proof.Load().LastOrDefault(Proof.InCheckChain);
            var since = last?.At ?? Baseline.Load()?.At ?? DateTimeOffset.MinValue;
            var changes = ProofCauses.Between(since, DateTimeOffset.Now.AddSeconds(5), Catalog);
            // With nothing new since the last measurement, any open prompt is hidden.
            if (changes.Count == 0) { CheckPromptShown = false; return; }
            CheckPromptRestart = false;
            // Only the three most recent changes are named. Example: five changes A–E read "C, D,
            // E and 2 more".
            string names = string.Join(", ", changes.TakeLast(3).Select(c => c.Name)) + (changes.Count > 3 ? $" and {changes.Count - 3} more" : "");
            CheckPromptText = $"{changes.Count} change(s) since your last measurement: {names}";
            CheckPromptShown = true;
        }
        catch { }
    }

    /// <summary>A before/after badge on each card that a better or worse measured row is attributed to.</summary>
    void ApplyCardReceipts(System.Collections.Generic.IReadOnlyList<ProofRow> rows)
    {
        // Only "better" or "worse" rows produce a badge, and a card with no matching row keeps
        // whatever Receipt it already had.
        foreach (var vm in Tweaks)
        {
            var hit = rows.Where(r => (r.Verdict == "better" || r.Verdict == "worse") && r.CauseKeys.Contains(vm.Model.Id)).ToList();
            if (hit.Count > 0) vm.Receipt = "Measured: " + string.Join(" · ", hit.Select(r => $"{r.Metric} {r.BeforeText} → {r.AfterText} ({r.Verdict})"));
        }
    }

    /// <summary>Opening after a restart: if changes were pending and a baseline exists, measure what you can see.</summary>
    async Task RunProofIfDueAsync()
    {
        var settings = AppSettings.Load();
        // Runs only when a baseline exists and Proof.DueNow accepts the pending time against the
        // current boot time.
        if (!Baseline.Exists() || !Proof.DueNow(settings.ProofPendingSince, Proof.BootTime)) return;
        string label = settings.ProofReason is { } r && (r.StartsWith("competitive") || r.StartsWith("affinity"))
            ? "After Apply Competitive and your restart"
            : "After your changes and restart";
        // The pending flag is cleared before measuring, so a failed run is not retried on the next
        // launch.
        Proof.ClearPending();
        await RunProofAsync("after-restart", label, showWindow: true);
    }


    public event Action? RestartPromptRequested;
    /// <summary>
    /// Tweak views carry their filter in the key, for example "tweaks:" plus the section, while
    /// other views use the view name alone.
    /// </summary>
    public string NavKey => View == "tweaks" ? "tweaks:" + Filter : View;
    /// <summary>
    /// A key missing from the name tables is shown as the raw key.
    /// </summary>
    public string Crumb => View == "tweaks" ? FilterNames.GetValueOrDefault(Filter, Filter) : ViewNames.GetValueOrDefault(View, View);
    public string CrumbParent => View == "tweaks" ? "Tweaks ›" : "";
    public int JournalLive
    {
        get => _journalLive;
        // The setter is private and refreshes ScanChip, which embeds the count.
        private set { if (Set(ref _journalLive, value)) Raise(nameof(ScanChip)); }
    }
    /// <summary>
    /// Example: a scan at 14:05 with 2 live writes reads "scanned 14:05 · 2 live writes".
    /// </summary>
    public string ScanChip => (_lastScan is { } t ? $"scanned {t:HH:mm}" : "scanning…") + (JournalLive == 0 ? " · journal clean" : $" · {JournalLive} live writes");
    /// <summary>
    /// Counts found, non-optional repairs and returns null instead of "0" when there are none.
    /// </summary>
    public string? RepairsBadge { get { var n = Repairs.Count(r => r.Found && !r.Optional); return n > 0 ? n.ToString() : null; } }
    public string BenchBadge => $"RV {BenchQueued}";
    public string ToolsBadge => (Tools.Count + 1).ToString();
    /// <summary>
    /// ToString(3) keeps major, minor and build, and the catalog version is appended.
    /// </summary>
    public string Version => "UI spec v0.5.19 · app " + typeof(MainVm).Assembly.GetName().Version?.ToString(3) + " · catalog " + Catalog.CatalogVersion;
    public ICommand RevertAllCmd { get; }

    /// <summary>
    /// Previews the first three journal rows.
    /// </summary>
    public IEnumerable<JournalRow> JournalPreview => JournalRows.Take(3);
    public bool JournalEmpty => !JournalRows.Any();
    /// <summary>
    /// Falls back to Environment.MachineName when there is no hardware info or host name.
    /// </summary>
    public string HomeSub => $"{Hw?.Host ?? Environment.MachineName} · " + (_lastScan is { } ts ? $"last full scan {ts:HH:mm}" : "scanning…") + " · everything below is read from this machine, not assumed";
    public int BenchProven => Bench.Count(b => b.Status == "proven");
    public int BenchQueued => Bench.Count(b => b.Status == "queued");
    public int HighRiskCount => Tweaks.Count(t => t.IsHighRisk);
    // Your before-state is on the home screen.
    public string BaselineLine => Baseline.Load()?.Line ?? "no baseline yet: applying unlocks after the one-minute before-state measurement";
    /// <summary>
    /// Re-checks Baseline.Exists on every read rather than caching the result.
    /// </summary>
    public bool BaselineMissing => !Baseline.Exists();
    public ICommand OpenBaselineCmd { get; }
}
