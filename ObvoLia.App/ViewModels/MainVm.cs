using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using ObvoLia.App.Services;
using ObvoLia.Core;
using ObvoLia.Core.Executors;
using ObvoLia.Core.Models;

namespace ObvoLia.App.ViewModels;

public sealed partial class MainVm : VmBase
{
    private string _status = "starting…";
    private string _view = "home";
    // Empty until the tweaks page first opens, so its first filter is a change and the panels that
    // filter shows refresh then.
    private string _filter = "";
    private readonly ICatalogEngine _engine;
    private readonly DispatcherTimer _fnTimer;
    private readonly SemaphoreSlim _nvGate = new(1, 1);
    private readonly HashSet<string> _restartSet = new();
    private string _stateFilter = "all";
    private string _exitLagCopyLabel = "Copy";
    private string _driverLine = "";
    private string _nvStatus = "";
    private string _usbStatus = "";
    private string _w32Now = "";
    private string _receiptHeadline = "";
    private string _receiptWhen = "";
    private string _checkPromptText = "";
    private HardwareInfo? _hw;

    public ObservableCollection<TweakVm> Tweaks { get; } = new();
    /// <summary>The cards wired so far (WarmCards): the ones the tweaks page draws.</summary>
    public ObservableCollection<TweakVm> Cards { get; } = new();
    public ObservableCollection<string> Feed { get; } = new();
    public ObservableCollection<RepairVm> Repairs { get; } = new();
    public ObservableCollection<NicVm> Nics { get; } = new();
    public ObservableCollection<ToolVm> Tools { get; } = new();
    public ObservableCollection<BenchDef> Bench { get; } = new();
    public ObservableCollection<JournalRow> JournalRows { get; } = new();
    public ObservableCollection<ProofRow> ReceiptRows { get; } = new();
    /// <summary>Foot-gun flags read from this machine (FlagsService, TimerHealth).</summary>
    public ObservableCollection<FootgunFlag> Flags { get; } = new();
    public ObservableCollection<AffRowVm> AffRows { get; } = new();
    public ObservableCollection<CpuTile> CpuTiles { get; } = new();

    public MonitorVm Mon { get; }
    public GameSessionVm Gs { get; }
    public OverlayVm Ov { get; } = new();
    public TourVm Tour => _tour ??= new TourVm();
    public SearchVm Search { get; } = new();
    public BoostVm Boost { get; }
    public NetBenchVm NetBench { get; }
    public StartupVm Startup { get; }
    /// <summary>Read off the UI thread after start; null until then.</summary>
    public HardwareInfo? Hw { get => _hw; private set { if (Set(ref _hw, value)) Raise(nameof(HomeSub)); } }

    public ICommand ScanCmd { get; }
    public ICommand SearchCmd { get; }
    public ICommand FixRepairCmd { get; }
    public ICommand RevertRepairCmd { get; }
    public ICommand RunToolCmd { get; }
    public ICommand RevertToolCmd { get; }
    public ICommand FixFlagCmd { get; }
    public ICommand RestartNowCmd { get; }

    public MainVm()
    {
        Catalog = ProRecipe.LoadPublic();
        ProRecipe.MergeCached(Catalog);
        _engine = App.Engine;
        foreach (var t in Catalog.Tweaks) Tweaks.Add(new TweakVm(t));
        foreach (var d in ToolDef.FromCatalog(Catalog)) Tools.Add(new ToolVm(d) { RestorableWrites = _engine.RestorableToolWrites(d) });
        foreach (var b in BenchDef.FromCatalog(Catalog)) Bench.Add(b);
        Mon = new MonitorVm();
        Gs = new GameSessionVm((RealEngineAdapter)_engine, EnsureBaseline);
        Boost = new BoostVm();
        NetBench = new NetBenchVm(Ov);
        Startup = new StartupVm();
        Ov.UseLogo = AppSettings.Load().OverlayIcon == "logo";
        // The Fortnite and Cynovel pages re-read the game's state while shown (View starts and stops it).
        _fnTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _fnTimer.Tick += (_, _) => _ = View == "cynovel" ? RefreshCynovelAsync() : RefreshFortniteAsync();

        // Navigation keys are NavKey's own form: "home", or "tweaks:" plus a section.
        NavCmd = new RelayCommand(p => { if (p is string key) { var k = key.Split(':', 2); Go(k[0], k.Length > 1 ? k[1] : null); } });
        ScanCmd = new RelayCommand(async _ => await ScanAsync(true));
        SearchCmd = new RelayCommand(_ => OpenSearch());
        FixRepairCmd = new RelayCommand(async p => { if (p is RepairVm r) await FixRepairAsync(r); });
        RevertRepairCmd = new RelayCommand(async p => { if (p is RepairVm r) await RevertRepairAsync(r); });
        RunToolCmd = new RelayCommand(async p => { if (p is ToolVm t) await RunToolAsync(t, revert: false); });
        RevertToolCmd = new RelayCommand(async p => { if (p is ToolVm t) await RunToolAsync(t, revert: true); });
        NicApplyCmd = new RelayCommand(async p => { if (p is NicVm n) await NicApplyAsync(n); });
        NicRevertCmd = new RelayCommand(async p => { if (p is NicVm n) await NicRevertAsync(n); });
        UsbApplyCmd = new RelayCommand(async _ => await UsbApplyAsync());
        UsbRevertCmd = new RelayCommand(async _ => await UsbRevertAsync());
        W32ApplyCmd = new RelayCommand(async p => { if (p is Win32Preset w) await W32ApplyAsync(w); });
        W32RevertCmd = new RelayCommand(async _ => await W32RevertAsync());
        RevertAllCmd = new RelayCommand(async _ => await RevertAllAsync());
        FixFlagCmd = new RelayCommand(async p => { if (p is FootgunFlag f) await FixFlagAsync(f); });
        OpenBaselineCmd = new RelayCommand(async _ => await OpenBaselineAsync());
        // The restart prompt promises a 5 second delay.
        RestartNowCmd = new RelayCommand(_ => Process.Start(new ProcessStartInfo("shutdown.exe", "/r /t 5") { CreateNoWindow = true, UseShellExecute = false }));

        // A merged recipe changes what each card writes.
        ProRecipe.Merged += () => { foreach (var t in Tweaks) t.RecipeChanged(); };
        WarmCards();
        _ = ScanAsync();
        _ = LoadHardwareAsync();
        StartBackground();
    }

    /// <summary>Opens a view; a filter given with it is set first, so the tweaks page refreshes the panels it shows.</summary>
    public void Go(string? view, string? filter = null)
    {
        if (filter is not null) Filter = filter;
        if (view is not null) View = view;
    }

    public void OpenSearch() => Search.Open();

    private void RaisePage()
    {
        Raise(nameof(CrumbParent));
        Raise(nameof(Anchors));
        // Each page starts at its first anchor; scrolling moves it from there.
        ActiveAnchor = Anchors.FirstOrDefault()?.Target;
    }

    public IReadOnlyList<Anchor> Anchors => AnchorMap.TryGetValue(NavKey, out var a) ? a : [];
    public string? ActiveAnchor { get => _activeAnchor; set => Set(ref _activeAnchor, value); }
    /// <summary>The tour's step for the page on screen, so each page carries its own one-line guide.</summary>
    public TourStep? CurrentGuide => TourVm.Steps.FirstOrDefault(s => s.Target != null && s.View == View && (View != "tweaks" || s.Filter == Filter));
    public bool HasGuide => CurrentGuide != null;

    // Cards that cannot apply here leave the count, as in the scan's own summary.
    private int Applicable => Tweaks.Count(t => !t.NotApplicable);
    public string AppliedSummary => $"{Tweaks.Count(t => t.Applied)} of {Applicable} optimizations active";
    public double DialFraction => Applicable == 0 ? 0 : (double)Tweaks.Count(t => t.Applied) / Applicable;

    public IReadOnlyList<RepairVm> FoundRepairs => Repairs.Where(r => r.Found).ToList();
    public IReadOnlyList<RepairVm> ClearRepairs => Repairs.Where(r => !r.Found).ToList();
    // Optional keys are the user's call, not a defect, so they do not spoil "all clear" (as in RepairsBadge).
    public bool RepairsAllClear => RepairsBadge is null;
    public string RepairsChip => RepairsBadge is { } n ? n + " repair(s) found" : "no leftovers from other tools";

    public bool AffinityLocked => !Entitlement.IsPro;
    /// <summary>Devices pinned by our journal: one live "affinity:" owner per device.</summary>
    public int AffinityLivePins
    {
        get
        {
            try { return new Journal(Paths.Journal).GetLiveWrites().Select(w => w.TweakId).Where(k => k?.StartsWith("affinity:") == true).Distinct().Count(); }
            catch { return 0; }
        }
    }
    public bool HasAffinityPins => AffinityLivePins > 0;
    public bool FnGameRunning { get => _fnRunning; set => Set(ref _fnRunning, value); }

    // The card's switch runs the apply or revert; Shown follows the filters already set.
    private void WireCard(TweakVm t)
    {
        t.ToggleCmd = new RelayCommand(async _ => await ToggleAsync(t));
        t.Shown = Matches(t);
        Cards.Add(t);
        // The Fortnite page lists the wired cards of its section.
        if (t.Section == "fortnite") Raise(nameof(FnCards));
    }

    // ------------------------------------------------------------ toolbox
    private async Task RunToolAsync(ToolVm vm, bool revert)
    {
        if (vm.Busy || (revert ? !vm.CanRevert : !vm.CanRun)) return;
        vm.Busy = true;
        UiResult r;
        try { r = revert ? await _engine.RevertToolAsync(vm.Def) : await _engine.RunToolAsync(vm.Def, new Progress<string>(s => Feed.Insert(0, s))); }
        catch (Exception ex) { r = new UiResult { Message = $"{vm.Def.Id} FAILED: {ex.GetType().Name}: {ex.Message}" }; }
        Feed.Insert(0, r.Message);
        vm.LastResult = r.Message;
        if (r.Success && r.RestartRequired) MarkRestart(vm.Def.JournalKey);
        vm.RestorableWrites = _engine.RestorableToolWrites(vm.Def);
        vm.Busy = false;
    }

    // ------------------------------------------------------------ journal
    private async Task LoadJournalAsync()
    {
        try
        {
            var (all, live) = await Task.Run(() =>
            {
                var j = new Journal(Paths.Journal);
                // JournalRow.Build takes the entries newest first; the journal reads oldest first.
                return (j.ReadAll().Reverse().ToList(), j.GetLiveWrites().Count);
            });
            JournalRows.Clear();
            foreach (var r in JournalRow.Build(all)) JournalRows.Add(r);
            JournalLive = live;
        }
        catch (Exception ex) { Feed.Insert(0, "journal read FAILED: " + ex.GetType().Name + ": " + ex.Message); }
        Raise(nameof(JournalPreview));
        Raise(nameof(JournalEmpty));
    }

    // Every owner with live writes, shown before anything runs: what replays, and what only its card
    // (a removal) or nothing (a one-way command) can undo.
    private async Task RevertAllAsync()
    {
        if (_engine is not RealEngineAdapter real || _revertingAll || Ov.IsOpen) return;
        IReadOnlyList<RealEngineAdapter.RevertGroup> plan;
        try { plan = RealEngineAdapter.PlanRevertAll(new Journal(Paths.Journal).GetLiveWrites(), Catalog); }
        catch (Exception ex) { Feed.Insert(0, "revert all: journal read FAILED: " + ex.GetType().Name + ": " + ex.Message); return; }
        if (plan.Count == 0) { Feed.Insert(0, "Nothing live in the journal to revert."); return; }
        var lines = plan.Select(g => $"  {g.Label} · {g.Writes} write(s)" + g.Kind switch
        {
            RealEngineAdapter.RevertKind.Removal => " · skipped: reinstall from its card",
            RealEngineAdapter.RevertKind.OneWay => " · skipped: one-way, nothing to restore",
            _ => "",
        });
        if (MessageBox.Show("Revert every change ObvoLia journaled?\n\n" + string.Join("\n", lines), "Revert all",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        _revertingAll = true;
        Ov.Begin("REVERTING ALL", null);
        UiResult r;
        try { r = await real.RevertAllAsync(Catalog, new Progress<string>(s => Ov.Push(s))); }
        catch (Exception ex) { r = new UiResult { Message = $"Revert all FAILED: {ex.GetType().Name}: {ex.Message}" }; }
        Ov.Push(r.Message, r.Success ? "ok" : "fail");
        await Ov.EndAsync(!r.Success);
        Feed.Insert(0, r.Message);
        _revertingAll = false;
        // "revert-all" marks the chip without arming the after-restart check.
        if (r.RestartRequired) { MarkRestart("revert-all"); RestartPromptRequested?.Invoke(); }
        await ScanAsync(false);
    }

    // -------------------------------------------------------------- flags
    private async Task LoadHardwareAsync()
    {
        try { Hw = await Task.Run(SystemInfoService.Read); }
        catch (Exception ex) { Feed.Insert(0, "hardware read FAILED: " + ex.GetType().Name + ": " + ex.Message); }
        await RefreshFlagsAsync();
    }

    private async Task RefreshFlagsAsync()
    {
        var plan = Hw?.PowerPlan ?? "";
        var owned = TimerHealth.Cards.Where(id => LiveWritesFor(id) > 0).ToList();
        List<FootgunFlag> flags;
        try
        {
            flags = await Task.Run(() =>
            {
                var list = FlagsService.Scan(plan);
                if (TimerHealth.Flag(TimerHealth.MeasureSleepMs(), TimerHealth.BootSettings(), owned, () => UndoTimerCards(owned)) is { } timer) list.Add(timer);
                return list;
            });
        }
        catch (Exception ex) { Feed.Insert(0, "flags scan FAILED: " + ex.GetType().Name + ": " + ex.Message); return; }
        Flags.Clear();
        foreach (var f in flags) Flags.Add(f);
    }

    // The timer flag's fix: our own boot timer cards, reverted the way their cards revert them.
    private bool UndoTimerCards(IReadOnlyCollection<string> owned) =>
        Tweaks.Where(t => owned.Contains(t.Model.Id)).Select(t => _engine.RevertAsync(Catalog, t.Model).GetAwaiter().GetResult().Success)
            .ToList().All(ok => ok);

    private async Task FixFlagAsync(FootgunFlag f)
    {
        // A fix that lives on a page opens it: the Wi-Fi adapter panel, or the Fortnite module.
        if (f.NavigateTo is { } page)
        {
            if (page == "network") Go("tweaks", "network");
            else Go("fortnite");
            return;
        }

        if (f.Fix is not { } fix) return;
        bool ok;
        try { ok = await Task.Run(fix); }
        catch (Exception ex) { Feed.Insert(0, f.Title + ": " + ex.GetType().Name + ": " + ex.Message); ok = false; }
        Feed.Insert(0, (ok ? "fixed: " : "fix FAILED: ") + f.Title);
        // Reverting our own boot timer cards takes effect after a restart.
        if (ok && f.RevertsOwnChanges) { MarkRestart("timerlate"); await ScanAsync(false); }
        await RefreshFlagsAsync();
    }
}
