/*
 * Drives the tweak panels of the main view model. The View and Filter setters raise change
 * notifications and start refreshes for whichever panels the new page or section shows. The
 * network-adapter, GPU driver profile, USB idle and Win32 priority panels work alike. A refresh
 * reads the machine off the UI thread and counts the engine's live journal writes, then sets
 * status text and the can-apply/can-revert flags. Apply and revert run only against a
 * RealEngineAdapter, report into Feed, mark a pending restart when needed, and end by refreshing.
 * Tweak cards are wired in staged batches, and each card's visibility comes from Matches.
 */
using System.Windows;
using System.Windows.Input;
using ObvoLia.App.Services;
using ObvoLia.Core;
using ObvoLia.Core.Models;

namespace ObvoLia.App.ViewModels;

public sealed partial class MainVm : VmBase
{
    private bool _deviceInstallBlocked;
    private int _affinityLive;
    private bool _proofBusy;
    public const int CompareLeadInSeconds = 10;
    public const int CompareSettleSeconds = 5;
    private bool _checkPrompt;
    private bool _checkPromptRestart;
    private int _journalLive;
    private bool _revertingAll;
    private DateTime? _lastScan;
    private bool _firstScanDone;
    private bool _fnRunning;
    private string? _rtIni;
    private bool _rtApplied;
    private bool _rtBusy;
    private int _rtLive;
    private bool _affSampling;
    private string? _activeAnchor;
    private bool _accountMenu;
    private Updater.Release _update;
    private bool _updating;
    private bool _updateDeferred;
    private bool _revertBeforeUpdate;
    private System.Windows.Threading.DispatcherTimer? _updateTimer;
    private System.Windows.Threading.DispatcherTimer? _accountTimer;
    private bool _recipeFetched;
    private TourVm? _tour;

    public Catalog Catalog { get; }
    public string Status { get => _status; set => Set(ref _status, value); }
    public string View
    {
        get => _view;
        set
        {
            // When Set reports no change, nothing below runs: there are no raises, and the
            // monitor, journal, game-page and affinity loads are not restarted.
            if (!Set(ref _view, value))
            {
                return;
            }

            Raise(nameof(PlaceholderTitle));
            Raise(nameof(PlaceholderBlurb));
            Raise(nameof(NavKey));
            Raise(nameof(Crumb));
            Raise(nameof(CurrentGuide));
            Raise(nameof(HasGuide));
            RaisePage();
            // The monitor runs only while its page is shown; leaving for any other page stops it.
            if (value == "monitor")
            {
                Mon.Start();
            }
            else
            {
                Mon.Stop();
            }

            if (value == "journal")
            {
                LoadJournalAsync();
            }

            // The two game pages share _fnTimer. Either page starts it and every other page stops
            // it, so it ticks only while one of them is visible.
            if (value == "fortnite")
            {
                RefreshFortniteAsync();
                _fnTimer.Start();
            }
            else if (value == "cynovel")
            {
                // The cynovel page reads the running state synchronously before its async refresh,
                // so the first render already knows whether the game is up.
                FnGameRunning = RealEngineAdapter.FortniteRunning();
                RefreshCynovelAsync();
                _fnTimer.Start();
            }
            else
            {
                _fnTimer.Stop();
            }

            // Affinity data loads only for Pro users entering that page. The three affinity
            // properties are raised on every change of View, so their bound state is re-read after
            // each navigation.
            if (value == "affinity" && Entitlement.IsPro)
            {
                LoadAffinityAsync();
            }

            Raise(nameof(AffinityLocked));
            Raise(nameof(AffinityLivePins));
            Raise(nameof(HasAffinityPins));
        }
    }
    public ICommand NavCmd { get; }

    /// <summary>
    /// A view with no entry in Placeholders gets an empty title and blurb.
    /// </summary>
    public string PlaceholderTitle => Placeholders.TryGetValue(View, out var p) ? p.Title : "";
    public string PlaceholderBlurb => Placeholders.TryGetValue(View, out var p) ? p.Blurb : "";

    private bool _scannedOnce;

    public string Filter
    {
        get => _filter;
        set
        {
            if (!Set(ref _filter, value))
            {
                return;
            }

            ApplyFilter();
            Raise(nameof(FilteredTweaks));
            Raise(nameof(NavKey));
            Raise(nameof(Crumb));
            Raise(nameof(CurrentGuide));
            Raise(nameof(HasGuide));
            RaisePage();
            Raise(nameof(ShowWin32));
            Raise(nameof(ShowUsbIdle));
            Raise(nameof(ShowStartupPanel));
            Raise(nameof(ShowNic));
            Raise(nameof(ShowExitLag));
            Raise(nameof(ShowCleanDriver));
            // Each panel refresh starts only when the new section shows that panel. These async
            // calls are not awaited, so the setter returns at once and the refreshes finish later
            // on their own.
            if (ShowCleanDriver)
            {
                RefreshCleanDriverAsync();
                RefreshNvidiaAsync();
            }

            if (ShowUsbIdle)
            {
                RefreshUsbIdleAsync();
            }

            if (ShowNic)
            {
                RefreshNicsAsync();
            }

            if (ShowWin32)
            {
                RefreshWin32();
            }
        }
    }
    /// <summary>
    /// The adapter panel and the clean-driver, USB, startup and Win32 panels all show on "all" as
    /// well as their own section, while the code panel below shows only on "network".
    /// </summary>
    public bool ShowNic => Filter is "all" or "network";

    // ---- Exit Lag (network latency) ----
    public bool ShowExitLag => Filter == "network";
    public string ExitLagCode => "10378605";
    // Copy button: writes the code to the clipboard, briefly confirms, then reverts.
    public string ExitLagCopyLabel { get => _exitLagCopyLabel; set => Set(ref _exitLagCopyLabel, value); }
    /// <summary>
    /// The getter builds a new RelayCommand on each read. If the clipboard call throws, the label
    /// is left alone; otherwise it reads "Copied" for 1.8 s, then "Copy" again.
    /// </summary>
    public ICommand CopyExitLagCodeCmd => new RelayCommand(async _ =>
    {
        try { System.Windows.Clipboard.SetText(ExitLagCode); } catch { return; }
        ExitLagCopyLabel = "Copied";
        await Task.Delay(1800);
        ExitLagCopyLabel = "Copy";
    });
    public ICommand NicApplyCmd { get; }
    public ICommand NicRevertCmd { get; }

    private async Task RefreshNicsAsync()
    {
        // Adapter enumeration and each adapter's plan are both built on a worker thread; Nics is
        // rebuilt afterwards on the caller's thread.
        var built = await Task.Run(() => NicTuning.Adapters()
            .Select(a => (a, rows: NicTuning.Plan(a))).ToList());
        Nics.Clear();
        foreach (var (a, rows) in built)
        {
            var vm = new NicVm(a);
            // Each NicVm gets the count of live journal writes under its own adapter key, or 0
            // without a real engine.
            vm.Update(a, rows, _engine is RealEngineAdapter re ? re.LiveWrites(NicTuning.JournalKey(a)) : 0);
            Nics.Add(vm);
        }
    }

    private async Task NicApplyAsync(NicVm n)
    {
        // The checks short-circuit left to right, so RequirePro and EnsureBaseline are reached
        // only when a real engine is present and the adapter can apply.
        if (_engine is not RealEngineAdapter real || !n.CanApply || !Entitlement.RequirePro() || !EnsureBaseline())
        {
            return;
        }

        n.Busy = true;
        // Only rows in state "change" are written, and the confirmation body lists each one as
        // "Label: Now -> Target".
        var changes = n.Rows.Where(r => r.State == "change").ToList();
        var body = n.Adapter.Description + "\n\n" + string.Join("\n", changes.Select(r => $"  {r.Label}: {r.Now} -> {r.Target}")) +
                   "\n\nApplied by registry keyword, only settings this driver exposes.";
        var res = await real.ApplyPackAsync(NicTuning.JournalKey(n.Adapter), "NIC tuning · " + n.Adapter.Name, body,
            NicTuning.Actions(n.Adapter, changes), reboot: false);
        Feed.Insert(0, res.Message);
        // The adapter is restarted only when something was actually written. If the restart fails,
        // the change is recorded through MarkRestart under "nic:" plus the adapter's PnP id.
        if (res.Success && changes.Count > 0)
        {
            var restarted = await real.RestartNicAsync(n.Adapter);
            Feed.Insert(0, restarted
                ? n.Adapter.Name + ": adapter restarted, settings live"
                : n.Adapter.Name + ": settings take effect at next reboot");
            if (!restarted)
            {
                MarkRestart("nic:" + n.Adapter.PnpId);
            }
        }

        // Busy is cleared before the refresh, and the refresh then replaces every NicVm in Nics.
        n.Busy = false;
        await RefreshNicsAsync();
    }

    private async Task NicRevertAsync(NicVm n)
    {
        // Unlike apply, revert has no Pro or baseline check; it needs only a real engine and
        // n.CanRevert.
        if (_engine is not RealEngineAdapter real || !n.CanRevert)
        {
            return;
        }

        n.Busy = true;
        var res = await real.RevertPackAsync(NicTuning.JournalKey(n.Adapter), "NIC tuning · " + n.Adapter.Name, reboot: false);
        Feed.Insert(0, res.Message);
        // The adapter restart is tried only after a successful revert, and a failed restart falls
        // back to a pending restart under the same key apply uses.
        if (res.Success && !await real.RestartNicAsync(n.Adapter))
        {
            MarkRestart("nic:" + n.Adapter.PnpId);
        }

        n.Busy = false;
        await RefreshNicsAsync();
    }

    public bool ShowCleanDriver => Filter is "all" or "gpu";
    public IReadOnlyList<CleanDriverGuide.Step> CleanDriverSteps => CleanDriverGuide.Steps;
    public string DriverLine { get => _driverLine; set => Set(ref _driverLine, value); }
    public bool DeviceInstallBlocked { get => _deviceInstallBlocked; set => Set(ref _deviceInstallBlocked, value); }

    private async Task RefreshCleanDriverAsync()
    {
        // Both driver checks run together on one worker thread, and their results are assigned
        // back on the caller's thread.
        var (line, blocked) = await Task.Run(() => (CleanDriverGuide.DriverLine(), CleanDriverGuide.DeviceInstallBlocked()));
        DriverLine = line;
        DeviceInstallBlocked = blocked;
    }

    // ---- NVIDIA driver profile ----
    // Verify only on a cold start and when the user asks; apply/revert re-verify themselves.
    public string NvStatus { get => _nvStatus; set => Set(ref _nvStatus, value); }
    /// <summary>
    /// Apply needs a GPU, no operation in flight and nothing live in the journal. Revert needs only
    /// something live, even when no GPU is found.
    /// </summary>
    public bool NvCanApply => _nvGpu && !_nvBusy && _nvLive == 0;
    public bool NvCanRevert => !_nvBusy && _nvLive > 0;
    private bool _nvGpu;
    private int _nvLive;
    private bool _nvBusy;
    private bool _nvChecked;
    private bool _nvReset;

    public ICommand NvApplyCmd => new RelayCommand(async _ => await NvApplyAsync());
    public ICommand NvRevertCmd => new RelayCommand(async _ => await NvRevertAsync());

    private async Task RefreshNvidiaAsync(bool verify = false)
    {
        // Overlapping refreshes (view switch mid-load) would thrash the spinner and the verdict.
        await _nvGate.WaitAsync();
        try
        {
            await RefreshNvidiaCoreAsync(verify);
        }
        finally
        {
            _nvGate.Release();
        }
    }

    private async Task RefreshNvidiaCoreAsync(bool verify)
    {
        _nvGpu = await Task.Run(NvidiaProfile.HasNvidiaGpu);
        // Live writes are counted across every journal key that starts with the profile key, not
        // one exact key.
        _nvLive = _engine is RealEngineAdapter re ? re.LiveWritesWithPrefix(NvidiaProfile.JournalKey) : 0;
        // _nvReset is cleared whenever there is no GPU or nothing is live, so a RESET verdict
        // cannot outlast the applied profile.
        if (!_nvGpu || _nvLive == 0)
        {
            _nvReset = false;
        }

        if (!_nvGpu)
        {
            NvStatus = "no NVIDIA GPU on this PC · not applicable";
        }
        else if (_nvLive == 0)
        {
            NvStatus = "not applied · your NVIDIA settings are as you left them";
        }
        else
        {
            // The driver's exported base profile is compared with the recipe only on the first
            // live refresh, or when verify is passed, and only when a recipe profile is loaded;
            // other refreshes reuse the previous _nvReset.
            if ((verify || !_nvChecked) && ProRecipe.NvidiaBaseNip is { } nip)
            {
                _nvChecked = true;
                var inPlace = await Task.Run(() =>
                {
                    try
                    {
                        return NvidiaProfile.InPlace(NvidiaProfile.ExportBase(), NvidiaProfile.OursFrom(nip));
                    }
                    catch { return true; }
                });
                _nvReset = !inPlace;
            }

            NvStatus = _nvReset
                ? "RESET · a driver install put NVIDIA defaults back: Revert, then Apply to restore it"
                : "applied · journaled · Revert restores your previous profile";
        }

        Raise(nameof(NvCanApply));
        Raise(nameof(NvCanRevert));
    }

    private async Task NvApplyAsync()
    {
        // Ov.IsOpen blocks apply while any overlay is up, so apply never overlaps another
        // overlay-driven operation.
        if (_engine is not RealEngineAdapter real || _nvBusy || Ov.IsOpen || !Entitlement.RequirePro() || !EnsureBaseline())
        {
            return;
        }

        // The should-we-write decision is asked before the confirmation, so nothing is offered that
        // would only be refused.
        if (NvidiaProfile.SkipReason(_nvGpu, NvidiaProfile.ToolPresent, ProRecipe.NvidiaBaseNip is not null, _nvLive, _nvReset, _nvBusy) is { } why)
        {
            Feed.Insert(0, "NVIDIA driver profile: skipped · " + why);
            return;
        }

        if (!real.ConfirmNvidiaProfile())
        {
            Feed.Insert(0, "NVIDIA driver profile: skipped · nothing written");
            return;
        }

        // _nvBusy is set before the overlay opens, so NvCanApply is false for the whole run and a
        // second click is ignored.
        _nvBusy = true;
        NvStatus = "applying…";
        Raise(nameof(NvCanApply));
        Ov.Begin("APPLYING · NVIDIA DRIVER PROFILE", "gpu", maxLines: 7);
        Ov.Push("ObvoLia.nip · global Base Profile · backup first, journaled", null);
        var steps = 0;
        var progress = new Progress<string>(s =>
        {
            Ov.Push(s, "act");
            // Each progress message adds 0.2, capped at 0.9. Messages one to four give 0.2, 0.4,
            // 0.6 and 0.8, and the fifth and later all stay at 0.9.
            Ov.Progress = Math.Min(0.9, 0.2 * ++steps);
        });
        UiResult res;
        try
        {
            res = await real.ApplyNvidiaProfileAsync(consented: true, progress: progress);
        }
        catch (Exception ex)
        {
            // An exception becomes a UiResult whose Success keeps its default of false, so the
            // overlay, feed and busy reset below still run.
            res = new UiResult { Message = $"NVIDIA driver profile FAILED: {ex.GetType().Name}: {ex.Message} · nothing left half-written" };
        }

        Ov.Push(res.Success ? "✓ verified · every setting read back from the driver" : res.Message,
            res.Success ? "ok" : "fail");
        await Ov.EndAsync(!res.Success);
        Feed.Insert(0, res.Message);
        _nvBusy = false;
        // The closing refresh re-counts live writes, which flips which of apply and revert is
        // available.
        await RefreshNvidiaAsync();
    }

    private async Task NvRevertAsync()
    {
        if (_engine is not RealEngineAdapter real || _nvBusy || Ov.IsOpen)
        {
            return;
        }

        // Revert skips the Pro, baseline and skip-reason checks and asks for no confirmation. With
        // no progress callback, the bar sits at a fixed 0.45.
        _nvBusy = true;
        NvStatus = "reverting…";
        Raise(nameof(NvCanRevert));
        Ov.Begin("REVERTING · NVIDIA DRIVER PROFILE", "gpu", maxLines: 7);
        Ov.Push("re-importing your Base Profile backup from the journal", "act");
        Ov.Progress = 0.45;
        UiResult res;
        try
        {
            res = await real.RevertNvidiaProfileAsync();
        }
        catch (Exception ex)
        {
            res = new UiResult { Message = $"NVIDIA driver profile REVERT FAILED: {ex.GetType().Name}: {ex.Message} · still revertable" };
        }

        Ov.Push(res.Success ? "✓ restored · your previous NVIDIA settings are back" : res.Message,
            res.Success ? "ok" : "fail");
        await Ov.EndAsync(!res.Success);
        Feed.Insert(0, res.Message);
        _nvBusy = false;
        await RefreshNvidiaAsync();
    }

    // ---- USB / input idle timeouts: one pack for the whole idle chain ----
    public bool ShowUsbIdle => Filter is "all" or "input";
    public bool ShowStartupPanel => Filter is "all" or "debloat";
    public string UsbIdleStatus { get => _usbStatus; set => Set(ref _usbStatus, value); }
    public bool UsbCanApply => _usbPending > 0;
    public bool UsbCanRevert => _usbLive > 0;
    public string UsbApplyLabel => $"Apply ({_usbPending})";
    public string UsbRevertLabel => $"Revert ({_usbLive})";
    public ICommand UsbApplyCmd { get; }
    public ICommand UsbRevertCmd { get; }
    private int _usbPending;
    private int _usbLive;

    private async Task RefreshUsbIdleAsync()
    {
        var plan = await Task.Run(UsbIdlePack.Plan);
        _usbPending = plan.Count;
        _usbLive = _engine is RealEngineAdapter re ? re.LiveWrites(UsbIdlePack.JournalKey) : 0;
        // Stripping " (path)" counts a device and its path entry once; for example, "Mouse" and
        // "Mouse (path)" give 1.
        var devices = plan.Select(p => p.DeviceName.Replace(" (path)", "")).Distinct().Count();
        // Pending 0 with live writes reads as applied, and pending 0 with none as nothing to
        // change. Pending with live writes is drift, meaning values came back after an apply.
        // Pending with no live writes is not yet applied.
        UsbIdleStatus = _usbPending == 0
            ? _usbLive > 0 ? "applied · every input-path idle value is off" : "nothing to change: no idle values on this machine's input path"
            : _usbLive > 0 ? $"DRIFT · {_usbPending} value(s) came back on (a device re-enumerated on a new port): re-apply" : $"{_usbPending} idle value(s) on across {devices} input device path(s)";
        // Pending and live counts both change on each refresh, so all four dependent properties
        // are raised together.
        foreach (var n in new[] { nameof(UsbCanApply), nameof(UsbCanRevert), nameof(UsbApplyLabel), nameof(UsbRevertLabel) })
        {
            Raise(n);
        }
    }

    private async Task UsbApplyAsync()
    {
        if (_engine is not RealEngineAdapter real || !Entitlement.RequirePro() || !EnsureBaseline())
        {
            return;
        }

        // The plan is read again at apply time, so the values written are the ones present on the
        // machine now.
        var plan = await Task.Run(UsbIdlePack.Plan);
        var body = "Turns off idle power-saving on your mouse, keyboard and the USB chain they sit on (hub, root hub, host controller). Only values that already exist are changed; enumeration, latency-cap and DMA values are never touched.\n\n" +
                   string.Join("\n", plan.Take(12).Select(v => "  " + v.Name + " = 0 · " + v.DeviceName)) + (plan.Count > 12 ? $"\n  … {plan.Count - 12} more" : "");
        var res = await real.ApplyPackAsync(UsbIdlePack.JournalKey, "USB idle pack", body, UsbIdlePack.Actions(plan), reboot: true);
        Feed.Insert(0, res.Message);
        // Apply marks a restart only when the result says one is required.
        if (res.Success && res.RestartRequired)
        {
            MarkRestart(UsbIdlePack.JournalKey);
        }

        await RefreshUsbIdleAsync();
    }

    private async Task UsbRevertAsync()
    {
        if (_engine is not RealEngineAdapter real)
        {
            return;
        }

        var res = await real.RevertPackAsync(UsbIdlePack.JournalKey, "USB idle pack", reboot: true);
        Feed.Insert(0, res.Message);
        // Any successful revert marks a restart, without checking RestartRequired.
        if (res.Success)
        {
            MarkRestart(UsbIdlePack.JournalKey);
        }

        await RefreshUsbIdleAsync();
    }

    // ---- Win32Priority which-is-in-front selector ----
    public bool ShowWin32 => Filter is "all" or "system";
    /// <summary>
    /// Both lists split the presets by Advanced and are rebuilt on every read.
    /// </summary>
    public IReadOnlyList<Win32Preset> W32Primary => Win32Priority.Presets.Where(p => !p.Advanced).ToList();
    public IReadOnlyList<Win32Preset> W32Advanced => Win32Priority.Presets.Where(p => p.Advanced).ToList();
    public string W32Now { get => _w32Now; set => Set(ref _w32Now, value); }
    private int? _w32Value;
    public int? W32Value { get => _w32Value; set => Set(ref _w32Value, value); }
    /// <summary>
    /// This reads the journal file directly through LiveWritesFor rather than through the engine,
    /// and stays false without a RealEngineAdapter.
    /// </summary>
    public bool W32CanRevert => _engine is RealEngineAdapter && LiveWritesFor(Win32Priority.JournalKey) > 0;
    public ICommand W32ApplyCmd { get; }
    public ICommand W32RevertCmd { get; }

    private static int LiveWritesFor(string key)
    {
        try
        {
            // Only writes whose TweakId equals the key exactly are counted.
            return new Core.Journal(Paths.Journal).GetLiveWrites().Count(w => w.TweakId == key);
        }
        catch
        {
            // Any failure opening or reading the journal counts as zero live writes, which hides
            // revert.
            return 0;
        }
    }

    private void RefreshWin32()
    {
        W32Value = Win32Priority.Read();
        // Read returns null when the value is not set, and the text then says Windows uses its
        // default.
        W32Now = W32Value is int w ? "now " + Win32Priority.Decode(w) : "now: not set (Windows uses its default)";
        Raise(nameof(W32CanRevert));
    }

    private async Task W32ApplyAsync(Win32Preset p)
    {
        if (_engine is not RealEngineAdapter re || !Entitlement.RequirePro() || !EnsureBaseline())
        {
            return;
        }

        var res = await re.ApplyWin32Async(p);
        Feed.Insert(0, res.Message);
        RefreshWin32();
        // The selector and a full scan are both refreshed, so the catalog state of the Win32
        // tweak, which has no card, stays current.
        await ScanAsync(false);
    }

    private async Task W32RevertAsync()
    {
        // Revert goes through the engine's generic revert for the catalog tweak whose Id is the
        // Win32 journal key; if Tweaks lacks that tweak, nothing happens.
        var vm = Tweaks.FirstOrDefault(t => t.Model.Id == Win32Priority.JournalKey);
        if (vm is null)
        {
            return;
        }

        var res = await _engine.RevertAsync(Catalog, vm.Model);
        Feed.Insert(0, res.Message);
        RefreshWin32();
        await ScanAsync(false);
    }

    // Warm the cards a few at a time after the first frame.
    private void WarmCards()
    {
        // Warming runs only while Cards is empty.
        if (Cards.Count > 0)
        {
            return;
        }

        // The Win32 tweak is left out because the selector renders it, matching FilteredTweaks.
        var queue = new Queue<TweakVm>(Tweaks.Where(t => t.Model.Id != Win32Priority.JournalKey));
        // Six cards are wired before the first frame; the rest follow in background batches of 14
        // then all that remain, keeping input responsive.
        for (var i = 0; i < 6 && queue.Count > 0; i++)
        {
            WireCard(queue.Dequeue());
        }

        // With 40 cards, 6 are wired now, 14 in the first background pass and the remaining 20 in
        // a second pass. If there is no Application.Current, only the first 6 are wired.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
        {
            for (var i = 0; i < 14 && queue.Count > 0; i++)
            {
                WireCard(queue.Dequeue());
            }

            if (queue.Count > 0)
            {
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    while (queue.Count > 0)
                    {
                        WireCard(queue.Dequeue());
                    }
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// This filters by section only, while Matches also applies StateMatches.
    /// </summary>
    public IEnumerable<TweakVm> FilteredTweaks => (Filter == "all" ? Tweaks : Tweaks.Where(t => t.Section == Filter))
        .Where(t => t.Model.Id != Win32Priority.JournalKey);   // rendered by the selector, not as a card

    private bool Matches(TweakVm t) => (Filter == "all" || t.Section == Filter) && StateMatches(t);

    private void ApplyFilter()
    {
        // Shown is toggled on the wired cards in place instead of rebuilding a list.
        foreach (var t in Cards)
        {
            t.Shown = Matches(t);
        }

        RaiseStateFilter();
    }

    public int CompetitiveReady
    {
        get
        {
            // The scope and review sets are merged into one id set on every read.
            var ids = RealEngineAdapter.CompetitiveScope(Catalog).Concat(RealEngineAdapter.CompetitiveReview(Catalog)).Select(t => t.Id).ToHashSet();
            // Counts the tweaks that are in the competitive scope or review sets and are OffHere,
            // so CompetitiveDone turns true when the count reaches 0.
            return Tweaks.Count(t => ids.Contains(t.Model.Id) && t.OffHere);
        }
    }

    public bool HeroShown => _scannedOnce;
    private bool CompetitiveDone => CompetitiveReady == 0;
}
