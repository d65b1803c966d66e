/*
 * Runs the machine scan, the repair scan and its fix and revert actions, and the tweak apply and
 * revert flow, and holds the static tables that map view keys to titles, labels and page anchors.
 * ScanAsync starts the repair scan without awaiting it, awaits the engine's tweak scan, and copies
 * each tweak's state onto Tweaks. It then waits for the repairs and the journal load before it
 * closes the overlay. Progress strings are either scan ticks that move the overlay or lines for
 * Feed. Repair and tweak actions share one pattern: guard on Busy, call the engine, turn any
 * exception into a UiResult message, log it, mark a restart if one is needed, then refresh.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using ObvoLia.App.Services;
using ObvoLia.Core;
using ObvoLia.Core.Models;

namespace ObvoLia.App.ViewModels;

public sealed partial class MainVm : VmBase
{
    // --------------------------------------------------------------- scan
    // overlay: shows progress and a results screen; otherwise the scan stays
    // silent.
    private async Task ScanAsync(bool overlay = false)
    {
        // Status is set before the overlay decision, so even a silent scan shows that it is
        // running.
        Status = "scanning this machine…";
        // A scan asked for while the overlay is already open runs silently and leaves that overlay
        // alone.
        overlay &= !Ov.IsOpen;
        if (overlay)
        {
            // The overlay is set up with three named steps; later code moves it along with
            // Advance(1) on each tick and Advance(2) after the scan finishes.
            Ov.Begin("SCANNING YOUR PC", null, new[] { "01 · READ", "02 · CHECK", "03 · RESULTS" },
                "Checking what is already optimized on this PC. Nothing is changed.",
                "Scan complete", 7);
            Ov.Summary = "Reading this PC";
            Ov.Push("checking every card against this machine", "act");
        }

        // Progress<T> runs this handler through the synchronization context it captured when it
        // was created, not on the engine's thread directly.
        var progress = new Progress<string>(s =>
        {
            if (s.StartsWith(RealEngineAdapter.ScanTick, StringComparison.Ordinal))
            {
                // In a silent scan, ticks are dropped rather than written to Feed.
                if (!overlay) return;
                // The rest is "n/total"; "scan-tick:3/40" gives n 3, total 40 and a bar at
                // 0.9 * 3 / 40 = 0.0675.
                var rest = s[RealEngineAdapter.ScanTick.Length..].Split('/');
                // A tick whose numbers do not parse, or whose total is 0, moves nothing but is
                // still kept out of Feed by the return below.
                if (int.TryParse(rest[0], out int n) && int.TryParse(rest[1], out int total) && total > 0)
                {
                    Ov.Advance(1);
                    Ov.Summary = $"Checked {n} of {total}";
                    // The bar tops out at 0.9 when n equals total. The last tenth is set to 1 only
                    // after the repairs and the journal have loaded.
                    Ov.Progress = 0.9 * n / total;
                }
                return;
            }
            // Feed is emptied all at once when it passes 300 entries, so it holds at most 301
            // lines. The newest line always sits at index 0.
            if (Feed.Count > 300) Feed.Clear();
            Feed.Insert(0, s);
        });

        // the repair scan runs alongside the tweak scan
        var repairs = ScanRepairsAsync();
        UiScan result;
        // The repair scan was already started above, so it runs alongside this await. Its task is
        // awaited on both the failure path and the success path before ScanAsync returns.
        try { result = await _engine.ScanAsync(Catalog, progress); }
        catch (Exception ex)
        {
            Feed.Insert(0, $"scan FAILED: {ex.GetType().Name}: {ex.Message}");
            Status = "scan failed: " + ex.Message;
            // The overlay ends in its failed state; the tweak states, the first-scan startup and
            // the journal load are all skipped on this path.
            if (overlay) { Ov.Push("scan failed: " + ex.Message, "fail"); await Ov.EndAsync(failed: true); }
            // ScanRepairsAsync catches its own engine errors, so this await still lets the repair
            // list settle after a failed tweak scan.
            await repairs;
            return;
        }
        foreach (var t in Tweaks)
        {
            // A tweak id missing from result.States counts as NotApplied, which clears all three
            // flags.
            var st = result.States.TryGetValue(t.Model.Id, out var s) ? s : UiTweakState.NotApplied;
            t.Applied = st == UiTweakState.Applied;
            t.NotApplicable = st == UiTweakState.NotApplicable;
            t.Blocked = st == UiTweakState.Blocked;
        }
        ApplyFilter();
        // _scannedOnce and _lastScan are only set on a successful scan, because the failure path
        // has already returned.
        _scannedOnce = true;
        RaiseHero();
        Status = result.MachineName + " · " + result.Summary;
        Raise(nameof(AppliedSummary));
        Raise(nameof(DialFraction));
        _lastScan = DateTime.Now;
        Raise(nameof(HomeSub));
        Raise(nameof(ScanChip));

        await repairs;
        // The journal loads after the repairs and before the overlay's final step, so the results
        // screen appears only once both are done.
        await LoadJournalAsync();
        if (overlay)
        {
            Ov.Advance(2);
            Ov.Progress = 1;
            // With 40 tweaks, 5 not applicable and 20 applied, the line reads "20 of 35
            // optimizations active". Not-applicable cards are left out of the total.
            int active = Tweaks.Count(t => t.Applied), na = Tweaks.Count(t => t.NotApplicable);
            Ov.Push($"{active} of {Tweaks.Count - na} optimizations active on this PC", "ok");
            // Optional repairs are not counted in the overlay's repair notice.
            int found = Repairs.Count(r => r.Found && !r.Optional);
            if (found > 0) Ov.Push($"{found} repair(s) found · see Repairs", "act");
            await Ov.EndAsync();
        }

        // Because a failed scan returns early, this startup block waits for the first successful
        // scan and runs only once after it.
        if (!_firstScanDone)
        {
            _firstScanDone = true;
            // StartAccountAsync and CheckForUpdateAsync are not awaited here, and StartupTask.Sync
            // runs on the thread pool with its task discarded.
            StartAccountAsync();
            CheckForUpdateAsync();
            _ = Task.Run(StartupTask.Sync);
            // Exactly one of tour, setup or proof is queued. A tour that is not done comes first,
            // then setup if no baseline exists, otherwise the proof check. ApplicationIdle runs it
            // after pending dispatcher work.
            if (!AppSettings.Load().TourDone)
                Application.Current.Dispatcher.BeginInvoke(() => Tour.Start(), DispatcherPriority.ApplicationIdle);
            else if (!Baseline.Exists())
                Application.Current.Dispatcher.BeginInvoke(() => _ = RunSetupAsync(), DispatcherPriority.ApplicationIdle);
            else
                Application.Current.Dispatcher.BeginInvoke(() => _ = RunProofIfDueAsync(), DispatcherPriority.ApplicationIdle);
            // LoadReceipts runs right away, so it finishes before any of the idle callbacks queued
            // above.
            LoadReceipts();
        }
    }

    // ------------------------------------------------------ scan my PC
    // Re-checks which of the curated repairs apply to this machine.
    private async Task ScanRepairsAsync()
    {
        // If the engine call throws, Repairs is not cleared and the previous list stays shown.
        try
        {
            var states = await _engine.ScanRepairsAsync(Catalog);
            Repairs.Clear();
            foreach (var s in states) Repairs.Add(new RepairVm(s));
        }
        catch (Exception ex) { Feed.Insert(0, "repair scan FAILED: " + ex.GetType().Name + ": " + ex.Message); }
        // These notifications are raised on success and on failure alike, so the repair counts and
        // badges re-read Repairs either way.
        Raise(nameof(FoundRepairs));
        Raise(nameof(ClearRepairs));
        Raise(nameof(RepairsChip));
        Raise(nameof(RepairsAllClear));
        Raise(nameof(RepairsBadge));
    }

    private async Task FixRepairAsync(RepairVm vm)
    {
        // The Busy guard blocks a second click while the engine call is in flight. Fixing also
        // needs RequirePro and then EnsureBaseline, checked in that order and cut short at the
        // first false; reverting needs neither.
        if (vm.Busy || !Entitlement.RequirePro() || !EnsureBaseline()) return;
        vm.Busy = true;
        UiResult r;
        try { r = await _engine.FixRepairAsync(Catalog, vm.Def); }
        catch (Exception ex) { r = new UiResult { Message = $"{vm.Def.Id} FAILED: {ex.GetType().Name}: {ex.Message}" }; }
        Feed.Insert(0, r.Message);
        // Repair restarts are keyed "repair:" plus the id, which keeps them apart from tweak
        // restarts keyed by the bare tweak id.
        if (r.Success && r.RestartRequired) MarkRestart("repair:" + vm.Def.Id);
        vm.Busy = false;
        // The rescan replaces Repairs with new RepairVm objects, so the state that counts
        // afterwards comes from detection, not from vm.
        await ScanRepairsAsync(); // re-detect
    }

    private async Task RevertRepairAsync(RepairVm vm)
    {
        if (vm.Busy) return;
        vm.Busy = true;
        UiResult r;
        try { r = await _engine.RevertRepairAsync(Catalog, vm.Def); }
        catch (Exception ex) { r = new UiResult { Message = $"{vm.Def.Id} REVERT FAILED: {ex.GetType().Name}: {ex.Message}" }; }
        // Failures are logged exactly as fix results are; only the message text differs.
        Feed.Insert(0, r.Message);
        if (r.Success && r.RestartRequired) MarkRestart("repair:" + vm.Def.Id);
        vm.Busy = false;
        await ScanRepairsAsync();
    }

    // ------------------------------------------------------------- tweaks
    // Reverting a removal tweak goes through the recovery guide. Returns true
    // once the recovery has started; false leaves everything unchanged.
    private bool ShowRecoveryGuide(TweakVm vm)
    {
        // The return value decides whether ToggleAsync goes on to revert, so closing the guide
        // cancels the whole toggle.
        bool started = RecoveryWindow.Ask(vm.Model);
        Feed.Insert(0, started
            ? vm.Model.Id + ": recovery started · closing the removal out in the journal"
            : vm.Model.Id + ": recovery guide closed · nothing changed");
        return started;
    }

    private async Task ToggleAsync(TweakVm vm)
    {
        if (!vm.Togglable) return;
        // Each early return below calls vm.Resync and leaves Applied as it was. Applying needs
        // RequirePro and then EnsureBaseline, while reverting skips both.
        if (!vm.Applied && (!Entitlement.RequirePro() || !EnsureBaseline())) { vm.Resync(); return; }
        // Reverting a removal tweak goes on only once the recovery guide reports that it has
        // started.
        if (vm.Applied && RealEngineAdapter.IsRemoval(vm.Model) && !ShowRecoveryGuide(vm)) { vm.Resync(); return; }
        RiskConsent? consent = null;
        // Risk consent is asked only when applying. A null answer means the user backed away, and
        // nothing reaches the engine.
        if (!vm.Applied && RealEngineAdapter.RequiresRiskAck(vm.Model))
        {
            consent = RiskConsentWindow.Ask(vm.Model);
            if (consent == null) { Feed.Insert(0, vm.Model.Id + ": backed away · nothing written"); vm.Resync(); return; }
        }
        vm.Busy = true;
        // The direction is captured here because vm.Applied is flipped after the engine call, and
        // the overlay text relies on the value from before it.
        bool reverting = vm.Applied;
        Ov.Begin(reverting ? "REVERTING" : "APPLYING", vm.Section);
        if (reverting)
        {
            var liveWrites = new List<JournalEntry>();
            try
            {
                // Any error reading the journal is swallowed, so the preview shows 0 live writes
                // and the revert still goes ahead.
                liveWrites = new Journal(Paths.Journal).GetLiveWrites().Where(w => w.TweakId == vm.Model.Id).ToList();
            }
            catch { }
            Ov.Push($"journal lookup · {liveWrites.Count} live write(s) found");
            // At most five entries are listed; with 8 writes the preview shows 5 lines and then "…
            // 3 more".
            foreach (var w in liveWrites.Take(5)) Ov.Push(OverlayVm.Describe(w), "act");
            if (liveWrites.Count > 5) Ov.Push($"… {liveWrites.Count - 5} more", "act");
        }
        else
        {
            // If ResolveTweak returns null, the preview falls back to the unresolved model's Apply
            // list.
            var def = PathTokens.ResolveTweak(vm.Model) ?? vm.Model;
            foreach (var a in def.Apply.Take(5)) Ov.Push(OverlayVm.Describe(a), "act");
            if (def.Apply.Count > 5) Ov.Push($"… {def.Apply.Count - 5} more", "act");
        }
        // The bar holds at 0.45 for the whole engine call; there is no finer progress for a single
        // toggle.
        Ov.Progress = 0.45;

        UiResult r;
        try
        {
            // Consent is passed only when applying, and it stays null when no acknowledgement was
            // needed.
            r = reverting ? await _engine.RevertAsync(Catalog, vm.Model) : await _engine.ApplyAsync(Catalog, vm.Model, consent);
        }
        catch (Exception ex) { r = new UiResult { Success = false, Message = $"{vm.Model.Id} FAILED: {ex.GetType().Name}: {ex.Message}" }; }
        Ov.Push(r.Success
            ? (reverting ? "✓ restored " + vm.Model.Id + " · consumed via revertOf" : "✓ verified " + vm.Model.Id + " · pre-state journaled")
            : r.Message, r.Success ? "ok" : "fail");
        if (r.Success) Ov.Push(vm.Model.Reboot
            ? "measured on your first launch after the restart (Receipts)"
            : "you can measure the effect now: Run check (bottom right)", "act");
        await Ov.EndAsync();
        // On success Applied is flipped locally, not re-scanned; on failure Resync restores the
        // view.
        if (r.Success) { vm.Applied = !vm.Applied; RaiseStateFilter(); RaiseHero(); }
        else vm.Resync();
        // Blocked is read apart from Success, and this line can only set it, never clear it.
        if (r.Blocked) vm.Blocked = true;
        Feed.Insert(0, r.Message);
        // A restart-needing success offers a post-restart check; any other success offers an
        // immediate check.
        if (r.Success && r.RestartRequired) { MarkRestart(vm.Model.Id); OfferRestartCheck(vm.Name); }
        else if (r.Success) OfferCheck();
        // These are raised on both paths so the summary and dial follow the final Applied value.
        Raise(nameof(AppliedSummary));
        Raise(nameof(DialFraction));
        vm.Busy = false;
    }

    private static readonly Dictionary<string, (string Title, string Blurb)> Placeholders = new();

    // --------------------------------------------------- declared intent map
    // (view) -> the page's own sub-navigation anchors.
    public sealed record Anchor(string Label, string Target);
    /// <summary>
    /// Keys are either a view name or "tweaks:" plus a filter. The tweaks:highrisk, journal and
    /// bench keys used in PageTitles have no entry here.
    /// </summary>
    public static readonly Dictionary<string, Anchor[]> AnchorMap = new()
    {
        // the Tweaks page splits by family: each lands at its own section,
        // not buried in one mixed "Tweaks" grid
        ["tweaks:all"] = new[] { new Anchor("Foreground priority", "AncW32"), new Anchor("Clean driver", "AncDriver"),
            new Anchor("NVIDIA profile", "AncNvProfile"), new Anchor("Adapters", "AncNic"), new Anchor("Startup apps", "AncStartup"),
            new Anchor("USB idle", "AncUsb"), new Anchor("All cards", "AncCards") },
        ["tweaks:system"] = new[] { new Anchor("Foreground priority", "AncW32"), new Anchor("Tweaks", "AncCards") },
        ["tweaks:gpu"] = new[] { new Anchor("Clean driver install", "AncDriver"), new Anchor("NVIDIA profile", "AncNvProfile"), new Anchor("Tweaks", "AncCards") },
        ["tweaks:network"] = new[] { new Anchor("Adapter settings", "AncNic"), new Anchor("Tweaks", "AncCards") },
        ["tweaks:input"] = new[] { new Anchor("USB idle pack", "AncUsb"), new Anchor("Tweaks", "AncCards") },
        ["tweaks:debloat"] = new[] { new Anchor("Startup apps", "AncStartup"), new Anchor("Tweaks", "AncCards") },
        ["monitor"] = new[] { new Anchor("Usage", "AncMonUsage"), new Anchor("Temperature + DPC", "AncMonCharts"), new Anchor("System", "AncMonStats") },
        ["repairs"] = new[] { new Anchor("Found", "AncRepFound"), new Anchor("All clear", "AncRepClear") },
        ["fortnite"] = new[] { new Anchor("Fortnite settings", "AncFnKeys"), new Anchor("More for Fortnite", "AncFnExtras") },
        ["cynovel"] = new[] { new Anchor("Cynovel config", "AncRtConfig"), new Anchor("Game Session", "AncGs"), new Anchor("Session log", "AncGsLog") },
        ["affinity"] = new[] { new Anchor("Topology", "AncAffTopo"), new Anchor("Devices", "AncAffDevices"), new Anchor("MSI mode", "AncAffMsi") },
        ["netboost"] = new[] { new Anchor("Boost", "AncBoostTop"), new Anchor("How it works", "AncBoostHow"), new Anchor("Your sessions", "AncBoostSessions") },
        ["netbench"] = new[] { new Anchor("Bufferbloat + speed", "AncNbTop"), new Anchor("Regions", "AncNbRegions"), new Anchor("Your matches", "AncNbFinder"), new Anchor("History", "AncNbHistory") },
        ["toolbox"] = new[] { new Anchor("Startup apps", "AncToolStartup"), new Anchor("Tools", "AncToolGrid") },
    };

    /// <summary>
    /// Section ids map to display labels; "gpu" shows here as "Graphics" but as "GPU" in
    /// FilterNames.
    /// </summary>
    private static readonly Dictionary<string, string> SectionNames = new()
        { ["system"] = "System", ["gpu"] = "Graphics", ["network"] = "Network", ["input"] = "Mouse and keyboard", ["debloat"] = "Debloat" };

    private static readonly Dictionary<string, string> ViewNames = new()
    {
        ["home"] = "Home", ["monitor"] = "Monitor", ["journal"] = "Journal", ["repairs"] = "Repairs", ["bench"] = "Bench Lab", ["netbench"] = "Net Bench",
        ["netboost"] = "Net Boost", ["fortnite"] = "Fortnite", ["cynovel"] = "Cynovel", ["affinity"] = "Affinity Lab", ["toolbox"] = "Toolbox",
        ["tweaks"] = "Tweaks",
    };

    /// <summary>
    /// "highrisk" is a filter only; it has no entry in SectionNames.
    /// </summary>
    private static readonly Dictionary<string, string> FilterNames = new()
    {
        ["all"] = "All Tweaks", ["system"] = "System", ["gpu"] = "GPU", ["network"] = "Network", ["input"] = "Input", ["debloat"] = "Debloat", ["highrisk"] = "High Risk",
    };

    // Setup picker rows: value is the section filter.
    private static readonly (string Value, string Label)[] SetupSections =
    {
        ("system", "System"), ("gpu", "Graphics"), ("network", "Network"), ("input", "Mouse and keyboard"),
        ("debloat", "Bloat and background apps"), ("fortnite", "Fortnite"),
    };

    /// <summary>
    /// For tweak pages Filter holds the filter id, and for other pages it holds the view name; for
    /// example "tweaks:gpu" gives ("GPU", "gpu").
    /// </summary>
    private static readonly Dictionary<string, (string Sub, string? Filter)> PageTitles = new()
    {
        ["tweaks:all"] = ("All Tweaks", "all"), ["tweaks:system"] = ("System", "system"), ["tweaks:gpu"] = ("GPU", "gpu"),
        ["tweaks:network"] = ("Network", "network"), ["tweaks:input"] = ("Input", "input"), ["tweaks:debloat"] = ("Debloat", "debloat"),
        ["tweaks:highrisk"] = ("High Risk", "highrisk"),
        ["monitor"] = ("System Monitor", "monitor"), ["journal"] = ("Journal", "journal"), ["repairs"] = ("Repairs", "repairs"),
        ["bench"] = ("Bench Lab", "bench"), ["netbench"] = ("Network Bench", "netbench"), ["netboost"] = ("Net Boost", "netboost"),
        ["fortnite"] = ("Fortnite", "fortnite"), ["cynovel"] = ("Cynovel", "cynovel"), ["affinity"] = ("Affinity Lab", "affinity"), ["toolbox"] = ("Toolbox", "toolbox"),
    };

    public static readonly TimeSpan UpdateRecheck = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Carries only a reason string, which becomes its Message.
    /// </summary>
    private sealed class CompareStopped : Exception
    {
        public CompareStopped(string why) : base(why) { }
    }
}
