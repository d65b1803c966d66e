/*
 * Runs the app's pages that change the machine or reach the network: background wiring, the
 * baseline gate, Apply Competitive, the Cynovel config, Affinity Lab, the account and Pro recipe,
 * updates and the search index. Each write path first casts _engine to RealEngineAdapter and then
 * checks Pro and EnsureBaseline, in that order, before touching anything. Results go to Feed, and
 * long runs go through the shared Ov overlay. After a write, the page re-reads its state
 * (ScanAsync, RefreshCynovelAsync or LoadAffinityAsync), and MarkRestart plus OfferRestartCheck or
 * OfferCheck decide which prompt follows.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using ObvoLia.App.Services;
using ObvoLia.Core;
using ObvoLia.Core.Cloud;
using ObvoLia.Core.Executors;
using ObvoLia.Core.Models;

namespace ObvoLia.App.ViewModels;

public sealed partial class MainVm : VmBase
{
    /// <summary>
    /// Used as the DispatcherTimer interval in StartAccountAsync, so the account refresh and the
    /// recipe fetch after it repeat every 15 minutes.
    /// </summary>
    public static readonly TimeSpan AccountRecheck = TimeSpan.FromMinutes(15);
    // Long enough for the per-core DPC counters to settle, short enough to sit through on the page.
    public const int AffinitySampleSeconds = 5;

    /// <summary>
    /// Called last by the constructor: the subscriptions and indexes nothing else starts. The
    /// account, the update check and the tour or setup follow the first scan (ScanAsync).
    /// </summary>
    private void StartBackground()
    {
        // Account changes can arrive on a worker thread; the page state is raised on the UI one.
        Entitlement.Changed += () => Application.Current?.Dispatcher.BeginInvoke(OnEntitlementChanged);
        // Evaluated each time the tour asks, so a baseline captured after startup shows up; it
        // yields null while none is on file.
        Tour.BaselineOnFile = () => Baseline.Load()?.At.ToString("MMM d");
        Tour.Finished += () =>
        {
            // Settings are loaded fresh at the end of the tour, so only TourDone changes on top of
            // what is on disk at that moment.
            var s = AppSettings.Load();
            s.TourDone = true;
            // A failed save only means the tour opens again next start.
            try { s.Save(); } catch { }
            // The tour's last step promises the baseline next, so setup follows when none exists.
            if (!Baseline.Exists())
            {
                // ApplicationIdle lets the dispatcher finish its pending higher-priority work
                // first. The task is discarded, so a failure in RunSetupAsync is not observed
                // here.
                Application.Current.Dispatcher.BeginInvoke(() => _ = RunSetupAsync(), DispatcherPriority.ApplicationIdle);
            }
        };
        // Each step opens the screen it shows (TourStep View and Filter) before the window places its spotlight.
        Tour.PropertyChanged += (_, e) =>
        {
            // Only Index and IsOpen changes navigate. Closing the tour sets IsOpen false and fails
            // the first test, so closing never moves the page.
            if (Tour.IsOpen && e.PropertyName is nameof(TourVm.Index) or nameof(TourVm.IsOpen))
            {
                Go(Tour.Current.View, Tour.Current.Filter);
            }
        };
        // The index is built from the cards, tools and repairs present at this point.
        Search.SetIndex(SearchIndex());
    }

    /// <summary>
    /// Runs on the UI dispatcher. Locks and labels are raised first, then the recipe fetch and the
    /// affinity reload start without being awaited.
    /// </summary>
    private void OnEntitlementChanged()
    {
        // Signing in or out changes which cards are locked.
        foreach (var t in Tweaks) t.RaiseLocked();
        Raise(nameof(AffinityLocked));
        Gs.Refresh();
        Raise(nameof(CanCompareSession));
        RaiseAccount();
        // FetchRecipeAsync returns at once unless the account is Pro, signed in and not yet
        // fetched, so calling it on every change costs little.
        _ = FetchRecipeAsync();
        // Affinity Lab is reloaded only if its page is showing and the account is now Pro.
        if (View == "affinity" && Entitlement.IsPro)
        {
            _ = LoadAffinityAsync();
        }
    }

    // ---- baseline: every apply is gated on one ----
    /// <summary>The machine as found, read when the baseline's first step runs.</summary>
    private BaselineVm.MachineState MachineNow() => new(
        Hw!,
        Tweaks.Where(t => t.Applied).Select(t => t.Model.Id).ToList(),
        Tweaks.Count,
        Flags.Select(f => f.Title).ToList(),
        Repairs.Where(r => r.Found && !r.Optional).Select(r => r.Name).ToList(),
        SetupSections.Select(s => (s.Label, Tweaks.Count(t => t.Section == s.Value && t.OffHere))).ToList(),
        CompetitiveReady,
        Applicable);

    /// <summary>True once a baseline is on file, capturing one first when there is none.</summary>
    private bool EnsureBaseline()
    {
        // With a baseline already on file, no window opens and the caller goes straight on.
        if (Baseline.Exists())
        {
            return true;
        }

        // MachineNow is passed as a method, not a value. The second result is discarded: only
        // whether a baseline now exists decides the return, so cancelling the window stops the
        // caller's write.
        var (have, _) = BaselineWindow.Ask(MachineNow);
        // Raised whether or not a baseline was captured, since the window may have replaced or
        // created one.
        RaiseBaseline();
        return have;
    }

    private async Task OpenBaselineAsync()
    {
        // A first capture is Setup's first step, so it offers Apply Competitive as the second.
        var (have, apply) = BaselineWindow.Ask(MachineNow, offerApply: !Baseline.Exists());
        RaiseBaseline();
        // ApplyCompetitiveAsync runs EnsureBaseline again, which now returns true at once.
        if (have && apply)
        {
            await ApplyCompetitiveAsync();
        }
    }

    /// <summary>First run: what ObvoLia does and never does, then the baseline.</summary>
    private async Task RunSetupAsync()
    {
        // The startup explanation is shown before the baseline window opens.
        StartupWindow.Open();
        await OpenBaselineAsync();
    }

    private void RaiseBaseline()
    {
        Raise(nameof(BaselineLine));
        Raise(nameof(BaselineMissing));
        // Receipts compare against the baseline, so they are rebuilt whenever it may have changed.
        LoadReceipts();
    }

    // ---- Apply Competitive: the whole programme, or one section of it ----
    private async Task ApplyCompetitiveAsync(string? section = null)
    {
        // The checks short-circuit. The Pro prompt and the baseline window appear only with the
        // real engine and no overlay open, and a non-Pro user is never asked to capture a
        // baseline.
        if (_engine is not RealEngineAdapter real || Ov.IsOpen || !Entitlement.RequirePro() || !EnsureBaseline())
        {
            return;
        }

        // Only cards still off here are counted or offered for review.
        var off = Tweaks.Where(t => t.OffHere && (section is null || t.Section == section)).Select(t => t.Model.Id).ToHashSet();
        // Review choices are the review-listed tweaks that are still off within the chosen scope.
        var choices = RealEngineAdapter.CompetitiveReview(Catalog).Where(t => off.Contains(t.Id))
            .Select(CompetitiveReviewWindow.Choice.From).ToList();
        // The NVIDIA choice is offered only for the whole programme or the gpu section, after a
        // refresh so that NvCanApply is current.
        if (section is null or "gpu")
        {
            await RefreshNvidiaAsync();
            if (NvCanApply)
            {
                choices.Add(CompetitiveReviewWindow.NvidiaChoice());
            }
        }

        // The count of tweaks applied without review, shown in the window. For example, 12 scope
        // tweaks off plus 3 review tweaks off shows 3 choices beside a count of 12.
        var silent = RealEngineAdapter.CompetitiveScope(Catalog).Count(t => off.Contains(t.Id));
        // With no choices, the window is skipped and the empty consent applies only the silent
        // scope. A null result means the user backed out.
        var consented = choices.Count == 0 ? Array.Empty<string>() : CompetitiveReviewWindow.Ask(choices, silent);
        if (consented is null)
        {
            Feed.Insert(0, "Apply Competitive: backed out · nothing written");
            return;
        }

        Ov.Begin("APPLYING COMPETITIVE", section);
        // Progress<T> captures the UI synchronization context here, so engine reports reach the
        // overlay on the UI thread.
        var progress = new Progress<string>(s => Ov.Push(s));
        UiResult res;
        try
        {
            // The NVIDIA id is removed because the profile is applied separately, after this call.
            res = await real.ApplyCompetitiveAsync(Catalog, consented.Where(id => id != CompetitiveReviewWindow.NvidiaModule).ToList(), progress, section);
        }
        catch (Exception ex)
        {
            // An exception becomes a failed result (Success stays false), so the overlay still
            // ends and the rescan still runs.
            res = new UiResult { Message = $"Apply Competitive FAILED: {ex.GetType().Name}: {ex.Message}" };
        }

        Ov.Push(res.Message, res.Success ? "ok" : "fail");
        Feed.Insert(0, res.Message);
        // The NVIDIA profile runs when it was consented, whether or not the main apply succeeded.
        if (consented.Contains(CompetitiveReviewWindow.NvidiaModule))
        {
            UiResult nv;
            try
            {
                nv = await real.ApplyNvidiaProfileAsync(true, progress);
            }
            catch (Exception ex)
            {
                nv = new UiResult { Message = $"NVIDIA driver profile FAILED: {ex.GetType().Name}: {ex.Message}" };
            }

            Ov.Push(nv.Message, nv.Success ? "ok" : "fail");
            Feed.Insert(0, nv.Message);
        }

        // The overlay closes before the restart or check prompts are raised.
        await Ov.EndAsync();
        // The pending reason starts with "competitive", which names the after-restart check.
        if (res.Success && res.RestartRequired)
        {
            // The restart and check decisions use only the main result. MarkRestart ignores a key
            // already marked, so applying the same section twice counts once.
            MarkRestart(section is null ? "competitive" : "competitive:" + section);
            OfferRestartCheck("Apply Competitive");
        }
        else if (res.Success)
        {
            OfferCheck();
        }

        // Card states and then the NVIDIA state are re-read, so the page reflects what was
        // actually written.
        await ScanAsync(false);
        await RefreshNvidiaAsync();
    }

    // ---- Fortnite and Cynovel pages: polled by _fnTimer while shown ----
    /// <summary>The Fortnite page's cards: the wired cards of the fortnite section.</summary>
    public IEnumerable<TweakVm> FnCards => Cards.Where(t => t.Section == "fortnite");

    private async Task RefreshFortniteAsync()
    {
        // The process query runs on the thread pool so the UI thread is not blocked.
        FnGameRunning = await Task.Run(RealEngineAdapter.FortniteRunning);
    }

    public bool RtFound => _rtIni is not null;
    public bool RtCanApply => RtFound && !_rtBusy && !_rtApplied;
    public bool RtCanRevert => !_rtBusy && _rtLive > 0;
    /// <summary>
    /// The states are tested in order. Applied with live writes is ours to revert. Applied with
    /// none means the config already matched. Live writes without applied means the game changed
    /// keys afterwards.
    /// </summary>
    public string RtStatus => _rtIni is null ? "config not found · run Cynovel once so it creates its settings"
        : _rtBusy ? "working…"
        : _rtApplied && _rtLive > 0 ? "applied · journaled · Revert restores your previous settings"
        : _rtApplied ? "already set · nothing of ours to revert"
        : _rtLive > 0 ? "DRIFT · the game rewrote some keys: apply again"
        : "not applied · your Cynovel settings are as you left them";
    public ICommand RtApplyCmd => new RelayCommand(async _ => await RtApplyAsync());
    public ICommand RtRevertCmd => new RelayCommand(async _ => await RtRevertAsync());

    private async Task RefreshCynovelAsync()
    {
        // All three reads happen in one worker call. IsApplied is called only when a config path
        // was found.
        var (ini, applied, running) = await Task.Run(() =>
        {
            var path = CynovelConfig.FindIniPath();
            return (path, path is not null && CynovelConfig.IsApplied(path), RealEngineAdapter.FortniteRunning());
        });
        _rtIni = ini;
        _rtApplied = applied;
        FnGameRunning = running;
        // Other engines report no live writes, which disables Revert.
        _rtLive = _engine is RealEngineAdapter re ? re.LiveWritesWithPrefix(CynovelConfig.JournalKey) : 0;
        RaiseCynovel();
    }

    private void RaiseCynovel()
    {
        foreach (var p in new[] { nameof(RtFound), nameof(RtCanApply), nameof(RtCanRevert), nameof(RtStatus) })
        {
            Raise(p);
        }
    }

    private async Task RtApplyAsync()
    {
        // Applying needs Pro and a baseline. Revert below needs neither.
        if (_engine is not RealEngineAdapter real || _rtBusy || !Entitlement.RequirePro() || !EnsureBaseline())
        {
            return;
        }

        // The busy flag is raised before the await, so both buttons disable while the write runs.
        _rtBusy = true;
        RaiseCynovel();
        var res = await real.ApplyCynovelAsync();
        Feed.Insert(0, res.Message);
        if (res.Success)
        {
            OfferCheck();
        }

        _rtBusy = false;
        // Re-reads the config and the live write count, which also raises every Cynovel property.
        await RefreshCynovelAsync();
    }

    private async Task RtRevertAsync()
    {
        // Undoing is allowed without Pro or a baseline. Only the real engine and an idle page are
        // required.
        if (_engine is not RealEngineAdapter real || _rtBusy)
        {
            return;
        }

        _rtBusy = true;
        RaiseCynovel();
        var res = await real.RevertCynovelAsync();
        Feed.Insert(0, res.Message);
        _rtBusy = false;
        await RefreshCynovelAsync();
    }

    /// <summary>
    /// True while the game with this pid is still the process first seen; a pid reused by a new
    /// process has another start time. A start of 0 is taken from the process on first sight.
    /// </summary>
    private static bool SameGameRunning(ref long started, int pid)
    {
        // A null start time means the process is gone or could not be read, which counts as not
        // the same game.
        if (SessionNative.StartTime(pid) is not long now)
        {
            return false;
        }

        // For example, a compare that could not read the start time up front keeps 0, and the
        // first successful read here becomes the reference.
        if (started == 0)
        {
            started = now;
        }

        return now == started;
    }

    // ---- bench page ----
    public ICommand BenchReceiptCmd => new RelayCommand(p =>
    {
        // Any parameter other than a BenchDef is ignored.
        if (p is BenchDef b)
        {
            ReceiptWindow.Show(b);
        }
    });

    // ---- Affinity Lab (Pro): topology, device rows, per-core interrupt load ----
    private string _affTopology = "";
    /// <summary>
    /// The setter is private; the page only reads the summary.
    /// </summary>
    public string AffTopology { get => _affTopology; private set => Set(ref _affTopology, value); }
    /// <summary>
    /// Also works as a re-entry guard for SampleCoresAsync.
    /// </summary>
    public bool AffSampling { get => _affSampling; private set => Set(ref _affSampling, value); }
    public ICommand AffApplyAllCmd => new RelayCommand(async _ => await AffApplyAllAsync());
    public ICommand AffApplyCmd => new RelayCommand(async p => { if (p is AffRowVm r) await AffApplyAsync(r); });
    public ICommand AffRevertCmd => new RelayCommand(async p => { if (p is AffRowVm r) await AffRevertAsync(r); });
    public ICommand AffSampleCmd => new RelayCommand(async _ => await SampleCoresAsync());

    /// <summary>
    /// Topology, devices, recommendations and journal writes are read on a worker thread. Rows and
    /// tiles are rebuilt on the UI thread, then cores are sampled unless the caller asks otherwise.
    /// </summary>
    private async Task LoadAffinityAsync(bool sample = true)
    {
        Topology topo;
        IReadOnlyList<AffinityRec> recs;
        List<JournalEntry> live;
        try
        {
            (topo, recs, live) = await Task.Run(() =>
            {
                var t = AffinityService.ReadTopology();
                var writes = new List<JournalEntry>();
                // No journal yet means nothing of ours is pinned.
                try { writes = new Journal(Paths.Journal).GetLiveWrites().Where(w => w.TweakId?.StartsWith("affinity:") == true).ToList(); } catch { }
                // Recommendations are derived from this topology and the devices read alongside
                // it.
                return (t, AffinityService.Recommend(t, AffinityService.ReadDevices()), writes);
            });
        }
        catch (Exception ex)
        {
            // On failure, the previous rows and tiles stay as they were and sampling is skipped.
            Feed.Insert(0, $"Affinity Lab: could not read this PC: {ex.GetType().Name}: {ex.Message}");
            return;
        }

        AffRows.Clear();
        foreach (var r in recs)
        {
            // A row's live writes match its per-device journal key. Max over nullable dates skips
            // unparsable timestamps and yields null when none remain.
            var mine = live.Where(w => w.TweakId == RealEngineAdapter.AffinityJournalKey(r.Device)).ToList();
            AffRows.Add(new AffRowVm(r, mine.Count,
                mine.Select(w => DateTimeOffset.TryParse(w.Ts, out var at) ? at : (DateTimeOffset?)null).Max()));
        }

        AffTopology = topo.Summary;
        CpuTiles.Clear();
        foreach (var c in topo.Cpus)
        {
            // A tile is marked as an efficiency core only on a hybrid part, where its class is
            // below the highest present.
            CpuTiles.Add(new CpuTile(c.Index, TileLabel(recs, c.Index), topo.Hybrid && c.Efficiency < topo.PClass));
        }

        // RaiseHero re-reads the affinity live count, so the home hero moves to "ALL SET" once
        // pins exist.
        RaiseHero();
        Raise(nameof(AffinityLivePins));
        Raise(nameof(HasAffinityPins));
        if (sample)
        {
            await SampleCoresAsync();
        }
    }

    /// <summary>The device a recommendation puts on this CPU ("GPU", "Mouse", "NIC"), or "".</summary>
    private static string TileLabel(IReadOnlyList<AffinityRec> recs, int cpu) => recs.FirstOrDefault(r =>
            r.Recommendation == "pin CPU" + cpu
            || r.Recommendation.StartsWith("RSS CPU") && r.Recommendation[7..].Split('/').Contains(cpu.ToString())) is { } hit
        ? hit.Device.MousePath ? "Mouse" : hit.Device.Kind
        : "";

    private async Task SampleCoresAsync()
    {
        // Skips the call while a sample runs or before any tiles exist, since there is nothing to
        // fill.
        if (_affSampling || CpuTiles.Count == 0)
        {
            return;
        }

        AffSampling = true;
        try
        {
            // Blocks a worker thread for the whole sample window, not the UI thread.
            var loads = await Task.Run(() => AffinityService.SampleCores(TimeSpan.FromSeconds(AffinitySampleSeconds)));
            // Each tile's share is its DPC rate over the total. For example, 300 of 1200 per
            // second gives 0.25. A total of 0 gives 0 instead of dividing by zero.
            var all = loads.Sum(l => l.DpcsPerSec);
            foreach (var t in CpuTiles)
            {
                // A CPU missing from the sample keeps its previous load.
                if (loads.FirstOrDefault(l => l.Cpu == t.Index) is { } l)
                {
                    t.SetLoad(l.DpcPct + l.IntPct, all > 0 ? l.DpcsPerSec / all : 0);
                }
            }
        }
        catch (Exception ex)
        {
            Feed.Insert(0, $"Affinity Lab: core sampling FAILED: {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            AffSampling = false;
        }
    }

    private async Task AffApplyAllAsync()
    {
        if (_engine is not RealEngineAdapter real || !Entitlement.RequirePro() || !EnsureBaseline())
        {
            return;
        }

        // Only rows that can still apply are offered, and the plan is confirmed once for all of
        // them. An empty list or a refusal writes nothing.
        var rows = AffRows.Where(r => r.CanApply).ToList();
        if (rows.Count == 0 || !real.ConfirmAffinityPlan(rows.Select(r => r.Rec).ToList()))
        {
            return;
        }

        foreach (var r in rows)
        {
            // Rows apply one after another. Passing consented skips each row's own confirmation
            // and reload, leaving one reload at the end without sampling.
            await AffApplyAsync(r, consented: true);
        }

        await LoadAffinityAsync(sample: false);
    }

    /// <summary>One row; consented rows come from the plan confirmed once for all of them.</summary>
    private async Task AffApplyAsync(AffRowVm r, bool consented = false)
    {
        // The checks are repeated because single-row clicks reach this method directly.
        if (_engine is not RealEngineAdapter real || !r.CanApply || !Entitlement.RequirePro() || !EnsureBaseline())
        {
            return;
        }

        r.Busy = true;
        UiResult res;
        try
        {
            res = await real.ApplyAffinityAsync(r.Rec, consented);
        }
        catch (Exception ex)
        {
            // A thrown error becomes a failed result, so Busy is still cleared below.
            res = new UiResult { Message = $"{r.Device.Name} FAILED: {ex.GetType().Name}: {ex.Message}" };
        }

        Feed.Insert(0, res.Message);
        // Apply and revert mark the same per-device key, so apply then revert still counts one
        // pending restart.
        if (res.Success && res.RestartRequired)
        {
            MarkRestart(RealEngineAdapter.AffinityJournalKey(r.Device));
            OfferRestartCheck("Affinity Lab");
        }

        r.Busy = false;
        // In a batch, the caller reloads once after the last row.
        if (!consented)
        {
            await LoadAffinityAsync(sample: false);
        }
    }

    private async Task AffRevertAsync(AffRowVm r)
    {
        // Reverting needs neither Pro nor a baseline.
        if (_engine is not RealEngineAdapter real || !r.CanRevert)
        {
            return;
        }

        r.Busy = true;
        UiResult res;
        try
        {
            res = await real.RevertAffinityAsync(r.Device);
        }
        catch (Exception ex)
        {
            res = new UiResult { Message = $"{r.Device.Name} REVERT FAILED: {ex.GetType().Name}: {ex.Message}" };
        }

        Feed.Insert(0, res.Message);
        if (res.Success && res.RestartRequired)
        {
            MarkRestart(RealEngineAdapter.AffinityJournalKey(r.Device));
        }

        r.Busy = false;
        await LoadAffinityAsync(sample: false);
    }

    // ---- account row and menu, the Pro recipe ----
    public string AccountName => Account.Current?.Name is { Length: > 0 } n ? n : "Sign in";
    /// <summary>
    /// Pro is tested before the signed-in state, so a Pro account never reads "Free".
    /// </summary>
    public string AccountPlan => Entitlement.IsPro ? "Pro" : Account.Current is null ? "not signed in" : "Free";
    public bool AccountMenuOpen { get => _accountMenu; set => Set(ref _accountMenu, value); }
    /// <summary>The menu opens signed in or not: Settings is in it, and Sign in where Sign out would be.</summary>
    public ICommand AccountCmd => new RelayCommand(_ => AccountMenuOpen = !AccountMenuOpen);
    public bool SignedIn => Account.Current is not null;
    /// <summary>
    /// The menu closes before the sign-in window opens.
    /// </summary>
    public ICommand SignInCmd => new RelayCommand(_ => { AccountMenuOpen = false; LoginWindow.Ask(); });
    public ICommand SignOutCmd => new RelayCommand(async _ => { AccountMenuOpen = false; await Account.SignOutAsync(); });
    public ICommand SettingsCmd => new RelayCommand(_ => { AccountMenuOpen = false; SettingsWindow.Open(Ov, Tour); });

    private void RaiseAccount()
    {
        Raise(nameof(AccountName));
        Raise(nameof(AccountPlan));
        Raise(nameof(SignedIn));
    }

    /// <summary>Refreshes the account now and then every AccountRecheck.</summary>
    private async Task StartAccountAsync()
    {
        // The timer is created on the first call only. Each tick calls this method again, and this
        // test keeps a second timer from starting.
        if (_accountTimer is null)
        {
            _accountTimer = new DispatcherTimer { Interval = AccountRecheck };
            _accountTimer.Tick += async (_, _) => await StartAccountAsync();
            _accountTimer.Start();
        }

        await Account.RefreshAsync();
        RaiseAccount();
        await FetchRecipeAsync();
    }

    /// <summary>Once the account is Pro, the recipe is fetched and merged (ProRecipe.Merged redraws the cards).</summary>
    private async Task FetchRecipeAsync()
    {
        // The recipe is fetched once per successful result, and only for a signed-in Pro account.
        if (_recipeFetched || !Entitlement.IsPro || Account.Session is not { } session)
        {
            return;
        }

        // Set before the await, so an entitlement change and an account tick arriving together
        // fetch only once.
        _recipeFetched = true;
        var err = await ProRecipe.FetchAsync(Catalog, session, Account.DeviceId);
        if (err is not null)
        {
            // Not fetched: the next account refresh tries again.
            _recipeFetched = false;
            Feed.Insert(0, "Pro recipe: " + err);
        }
    }

    // ---- updates ----
    private double _updateProgress;
    public bool UpdateShown => _update is not null && !_updateDeferred;
    public bool Updating => _updating;
    /// <summary>
    /// Progress is formatted as a percentage with no decimals, so 0.42 reads 42%.
    /// </summary>
    public string UpdateLine => _update is null ? ""
        : _updating ? $"downloading ObvoLia {_update.Version} · {_updateProgress:P0} · checked against its fingerprint and signature"
        : $"ObvoLia {_update.Version} is ready · you have {Updater.Current}";
    public bool RevertBeforeUpdate { get => _revertBeforeUpdate; set => Set(ref _revertBeforeUpdate, value); }
    public ICommand UpdateCmd => new RelayCommand(async _ => await InstallUpdateAsync());
    /// <summary>
    /// Putting it off hides the offer until CheckForUpdateAsync sees a different version.
    /// </summary>
    public ICommand UpdateLaterCmd => new RelayCommand(_ => { _updateDeferred = true; RaiseUpdate(); });

    private void RaiseUpdate()
    {
        foreach (var p in new[] { nameof(UpdateShown), nameof(Updating), nameof(UpdateLine) })
        {
            Raise(p);
        }
    }

    /// <summary>Checks now and then every UpdateRecheck.</summary>
    private async Task CheckForUpdateAsync()
    {
        // Same pattern as the account timer: one timer, whose ticks re-enter this method.
        if (_updateTimer is null)
        {
            _updateTimer = new DispatcherTimer { Interval = UpdateRecheck };
            _updateTimer.Tick += async (_, _) => await CheckForUpdateAsync();
            _updateTimer.Start();
        }

        // While an install runs, _update is left alone so the download keeps its release.
        if (_updating)
        {
            return;
        }

        // A release newer than the one put off brings the offer back.
        if (await Updater.CheckAsync() is { } r && r.Version != _update?.Version)
        {
            _update = r;
            _updateDeferred = false;
        }

        // Raised even when nothing new arrived, so a deferral or an ended install is reflected.
        RaiseUpdate();
    }

    private async Task InstallUpdateAsync()
    {
        if (_update is not { } release || _updating)
        {
            return;
        }

        _updating = true;
        RaiseUpdate();
        try
        {
            // The revert runs before the download. If the download then fails, the reverted
            // changes stay reverted.
            if (_revertBeforeUpdate)
            {
                await RevertAllAsync();
            }

            var installer = await Updater.DownloadAsync(release, new Progress<double>(p =>
            {
                _updateProgress = p;
                Raise(nameof(UpdateLine));
            }));
            // The installer is scheduled and the app shuts down. The finally block still clears
            // the flag.
            Updater.InstallAfterExit(installer);
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            // A failure leaves the offer visible, so the update can be tried again.
            Feed.Insert(0, "update FAILED: " + ex.Message);
        }
        finally
        {
            _updating = false;
            RaiseUpdate();
        }
    }

    // ---- search palette: tweaks, pages, tweaks sections, page anchors, tools, repairs, actions ----
    public static SearchHit TweakHit(TweakVm t) => new("Tweak", t.Name, SectionLabel(t.Section), t.Section,
        t.Model.Id.Replace('_', ' ') + " " + t.Description, Tweak: t, View: "tweaks", Filter: t.Section);

    private IReadOnlyList<SearchHit> SearchIndex()
    {
        // A page's keywords are the tour's words for it, so "ping" finds Net Bench.
        string Words(string view, string? filter) =>
            string.Join(" ", TourVm.Steps.Where(s => s.View == view && s.Filter == filter).Select(s => s.Body));
        // Tweak hits come first, one per card, with underscores in the id turned into spaces.
        var hits = Tweaks.Select(TweakHit).ToList();
        // The tweaks page is left out here because each of its filters gets its own hit below.
        foreach (var (view, name) in ViewNames.Where(v => v.Key != "tweaks"))
        {
            hits.Add(new SearchHit("Section", name, "Page", view, Words(view, null), View: view));
        }

        foreach (var (filter, name) in FilterNames)
        {
            hits.Add(new SearchHit("Section", name, "Tweaks", filter, "tweaks " + Words("tweaks", filter), View: "tweaks", Filter: filter));
        }

        // The duplicate key is the label and the target joined, so the first map entry to list a
        // panel wins.
        var seen = new HashSet<string>();
        foreach (var (key, anchors) in AnchorMap)
        {
            var view = key.StartsWith("tweaks:") ? "tweaks" : key;
            // Removes the seven-character "tweaks:" prefix, so "tweaks:gpu" becomes "gpu".
            var filter = view == "tweaks" ? key[7..] : null;
            // Each AnchorMap key must name a known view or filter; an unknown key makes the
            // indexer throw.
            var page = filter is null ? ViewNames[view] : FilterNames[filter];
            // Shared panels (on All and on their own section) are listed once, under All.
            foreach (var a in anchors.Where(a => seen.Add(a.Label + a.Target)))
            {
                hits.Add(new SearchHit("Panel", a.Label, page, view, page, View: view, Filter: filter, Anchor: a.Target));
            }
        }

        hits.AddRange(Tools.Select(t => new SearchHit("Tool", t.Name, "Toolbox", "toolbox", t.Desc, View: "toolbox", Anchor: "AncToolGrid")));
        hits.AddRange(Catalog.Repairs.Select(r => new SearchHit("Repair", r.Name, "Repairs", "repairs", r.Explanation, View: "repairs")));
        // Action hits carry a Run delegate. The Apply Competitive task is discarded, so its
        // failures are not observed here.
        hits.Add(new SearchHit("Action", "Apply Competitive", "Action", "all", "apply one click", View: "home", Run: () => _ = ApplyCompetitiveAsync()));
        hits.Add(new SearchHit("Action", "Run a check", "Action", "logo", "measure proof receipts", View: "home", Run: () => RunCheckCmd.Execute(null)));
        hits.Add(new SearchHit("Action", "Revert everything", "Action", "repairs", "revert undo all journal", View: "journal", Run: () => RevertAllCmd.Execute(null)));
        hits.Add(new SearchHit("Action", "Measure the baseline", "Action", "logo", "baseline before-state", View: "home", Run: () => OpenBaselineCmd.Execute(null)));
        hits.Add(new SearchHit("Action", "Settings", "Action", "logo", "overlay icon start with windows tour", View: "home", Run: () => SettingsCmd.Execute(null)));
        return hits;
    }
}
