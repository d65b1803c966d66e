using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

using ObvoLia.App.Services;

namespace ObvoLia.App.ViewModels;

/// <summary>The Cynovel tab: arm, watch for Cynovel, run, revert.
///
/// The per-game settings edit the one canonical config. They are loaded once and saved as a whole,
/// so they cannot disagree with each other.</summary>
public sealed class GameSessionVm : VmBase
{
    private readonly Func<bool> _ensureBaseline;
    private SessionConfig? _cfg;
    private HotkeyHost? _hotkeys;
    private readonly LauncherCloser _closer;

    public ObservableCollection<string> Log { get; } = new();
    public ObservableCollection<HistoryItem> History { get; } = new();

    public GameSessionVm(RealEngineAdapter engine, Func<bool> ensureBaseline)
    {
        _ensureBaseline = ensureBaseline;
        // CloseLauncher comes from the app settings, not the session config, so it works with no
        // config and while the tab is under maintenance.
        Session = new GameSession(engine) { CloseLauncher = AppSettings.Load().CloseCynovelLauncher };

        // Closes the Cynovel launcher when enabled; paused while a session is armed.
        _closer = new LauncherCloser { Enabled = Session.CloseLauncher, Paused = () => Armed };
        _closer.Logged += line => OnUi(() => Note(line));

        Session.Logged += line => OnUi(() =>
        {
            Log.Insert(0, line);
            while (Log.Count > 300) Log.RemoveAt(Log.Count - 1);
            Raise(nameof(HasLog));
        });
        Session.Changed += () => OnUi(() => { RaiseAll(); SyncHotkeys(); });

        StartCmd = new RelayCommand(async _ => await StartAsync());
        StopCmd = new RelayCommand(async _ => await StopAsync());
        RestoreSystemCmd = new RelayCommand(async _ => await RestoreSystemAsync());
        GenerateCmd = new RelayCommand(_ => { if (Entitlement.CynovelOpen) Generate(); });
        OpenConfigCmd = new RelayCommand(_ => { if (Entitlement.CynovelOpen) OpenConfig(); });
        ReloadCmd = new RelayCommand(_ => { LoadConfig(); Note("config reloaded"); });
        RestoreVersionCmd = new RelayCommand(p => { if (p is HistoryItem h && Entitlement.CynovelOpen) RestoreVersion(h); });

        LoadConfig();
        SyncHotkeys();
        RefreshLastCompare();

        // Recovery runs on a pool thread, and each line it reports is sent back through OnUi.
        _ = Task.Run(() =>
        {
            try
            {
                // Settings that were backed up but never put back (the app stopped while the game
                // ran).
                foreach (var line in GameSession.Recover(engine))
                    OnUi(() => Note(line));
            }
            catch (Exception ex)
            {
                OnUi(() => Note("recovery check failed: " + ex.Message));
            }
        });
    }

    /// All state changes land here. Runs the action on the UI thread, directly when already there.
    private static void OnUi(Action a)
    {
        var d = System.Windows.Application.Current?.Dispatcher;
        if (d == null || d.CheckAccess()) a();
        else d.BeginInvoke(a);
    }

    public void Note(string s) { Log.Insert(0, $"{System.DateTime.Now:HH:mm:ss}  {s}"); Raise(nameof(HasLog)); }

    public GameSession Session { get; }
    public bool Armed => Session.Phase != SessionPhase.Off;
    public bool Running => Session.Phase == SessionPhase.Running;
    public bool CanStart => !Armed && !_busy && Entitlement.CynovelOpen;
    public bool CanEdit => _cfg != null && Entitlement.CynovelOpen;

    /// While the Cynovel page is closed, the page shows an "Under maintenance" notice and every
    /// session entry point refuses.
    public bool UnderMaintenance => !Entitlement.CynovelOpen;
    public bool DevBanner => Entitlement.CynovelOpen;

    /// True when the session still needs a config.
    public bool ShowNoConfig => _cfg == null && Entitlement.CynovelOpen;
    public bool CanStop => Armed && !_busy;
    public bool HasLog => Log.Count > 0;
    /// Compact badge for the nav item while a session is up, null otherwise.
    public string NavBadge => Session.Phase switch { SessionPhase.Watching => "ARMED", SessionPhase.Running => "LIVE", _ => (string?)null };

    public void Refresh()
    {
        // If the Cynovel page closed while a session is up, the session reverts on its own.
        if (!Entitlement.CynovelOpen && Armed && !_busy) StopCmd.Execute(null);
        RaiseAll();
        SyncHotkeys();
    }

    public bool HasConfig => _cfg != null;
    public bool NoConfig => _cfg == null;

    public string StatusChip
        => UnderMaintenance && !Armed ? "UNDER MAINTENANCE" : Session.Phase switch
        {
            SessionPhase.Watching => Session.Verdict.State is CynovelState.AntiCheat or CynovelState.RetailPath or CynovelState.UnknownPath ? "NOT CYNOVEL" : "WATCHING",
            SessionPhase.Running => "RUNNING ON CYNOVEL",
            _ => "IDLE"
        };
    public string StatusTitle
        => UnderMaintenance && !Armed ? "Under maintenance · disabled" : Session.Phase switch
        {
            SessionPhase.Watching => Session.Verdict.State switch
            {
                CynovelState.AntiCheat => "Not Cynovel: retail Fortnite with anti-cheat detected",
                CynovelState.RetailPath => "Not Cynovel: retail Fortnite detected",
                CynovelState.UnknownPath => "Not Cynovel: the game could not be identified",
                CynovelState.NoAlea => "Waiting for ALEA",
                _ => "Waiting for Cynovel Fortnite"
            },
            SessionPhase.Running => "Running on Cynovel",
            _ => "Idle"
        };
    public string StatusDetail
        => UnderMaintenance && !Armed
            ? "Game Session is switched off while we test it for stability with Cynovel and ALEA. It does not watch for Cynovel and cannot be started for now. The Cynovel settings and the launcher close above still work."
            : Session.Phase == SessionPhase.Off
                ? "Start arms the session. It switches on when Fortnite runs under Cynovel with ALEA, and everything reverts when the game closes."
                : Session.Verdict.Reason;

    public object? StatusBrush
    {
        get
        {
            // Resources is null when no application is running, and the brush is then null.
            var res = Application.Current?.Resources;
            var key = Session.Phase == SessionPhase.Running ? "Mint"
                : UnderMaintenance && !Armed ? "Warn"
                : Session.Phase == SessionPhase.Watching && Session.Verdict.State is CynovelState.AntiCheat or CynovelState.RetailPath or CynovelState.UnknownPath ? "Warn" : "Dim";
            return res?[key];
        }
    }

    /// One line: how many threads and which cores this PC has, and what the 'Auto' mask means on it.
    public string LayoutLine
    {
        get
        {
            // A failure reading the topology or building the map leaves the line blank instead of
            // throwing from a binding.
            try
            {
                var topo = AffinityService.ReadTopology();
                // Without a config only the topology is known, so the core masks are left out.
                if (_cfg == null) return topo.Summary;
                var map = CoreMap.From(topo, _cfg);
                return $"{topo.Summary} · game cores {CoreMap.Hex(map.AutoMask)} · background {CoreMap.Hex(map.Background)}";
            }
            catch { return ""; }
        }
    }

    public string ConfigPath => SessionGenerator.ConfigPath;
    public string ListsLine
        => _cfg is null ? ""
        : $"{_cfg.Herds.Sum(h => h.Exes.Count)} herded · {SessionGuard.SuspendList(_cfg).Count} frozen while focused · {_cfg.RespectBackground.Count} never touched";

    private void RaiseAll()
    {
        foreach (var p in new[]{ nameof(Armed), nameof(Running), nameof(NavBadge), nameof(CanStart), nameof(CanStop), nameof(StatusChip), nameof(StatusTitle), nameof(StatusDetail), nameof(StatusBrush),
            nameof(CanEdit), nameof(UnderMaintenance), nameof(DevBanner), nameof(ShowNoConfig), nameof(HasConfig), nameof(NoConfig), nameof(ListsLine), nameof(LayoutLine), nameof(CompareHint) }) Raise(p);
        foreach (var p in new[]{ nameof(TimerRes), nameof(IdleOff), nameof(FsoOff), nameof(KillExplorer), nameof(GameHigh), nameof(GpuHigh), nameof(GameRealtime),
            nameof(ThreadRules), nameof(Demote), nameof(FreezeFocused), nameof(Afterburner), nameof(CloseLauncher) }) Raise(p);
    }

    /// <summary>
    /// Every flag reads false while the Cynovel page is closed, whatever the config holds. The
    /// fallback is used when no config is loaded.
    /// </summary>
    private bool Get(string key, bool fallback = false) => Entitlement.CynovelOpen ? _cfg?.Flag(key, fallback) ?? fallback : false;
    private void SetFlag(string key, bool on)
    {
        if (_cfg == null || !Entitlement.CynovelOpen) return;
        _cfg.SetFlag(key, on);
        SaveConfig();
        if (Armed) Note($"{key} = {(on ? "on" : "off")} · applies from the next game");
    }
    private void SetList(List<string> list, bool on)
    {
        if (_cfg == null || !Entitlement.CynovelOpen) return;
        // Removing every case-insensitive match before adding keeps the game listed at most once,
        // even if the file held duplicates.
        list.RemoveAll(x => x.Equals(SessionGenerator.GameExe, StringComparison.OrdinalIgnoreCase));
        if (on) list.Add(SessionGenerator.GameExe);
        SaveConfig();
    }

    public bool TimerRes { get => Get("EnableTimerResolution"); set => SetFlag("EnableTimerResolution", value); }
    public bool IdleOff { get => Get("EnableIdleSwitching"); set => SetFlag("EnableIdleSwitching", value); }
    public bool FsoOff { get => Get("DisableFSOForGames"); set => SetFlag("DisableFSOForGames", value); }
    public bool KillExplorer { get => Get("EnableKillExplorer"); set => SetFlag("EnableKillExplorer", value); }
    /// <summary>
    /// These two read list membership rather than a flag, so they write through SetList instead of
    /// SetFlag.
    /// </summary>
    public bool GameHigh { get => Entitlement.CynovelOpen && _cfg is not null && SessionConfig.Contains(_cfg.High, SessionGenerator.GameExe); set { if (_cfg is not null) SetList(_cfg.High, value); } }
    public bool GpuHigh { get => Entitlement.CynovelOpen && _cfg is not null && SessionConfig.Contains(_cfg.GpuHigh, SessionGenerator.GameExe); set { if (_cfg is not null) SetList(_cfg.GpuHigh, value); } }
    public bool GameRealtime { get => Get(nameof(GameRealtime)); set => SetFlag(nameof(GameRealtime), value); }
    public bool ThreadRules { get => Get("TuneGameThreads"); set => SetFlag("TuneGameThreads", value); }
    public bool Demote { get => Get("EnterBackgroundMode"); set => SetFlag("EnterBackgroundMode", value); }
    public bool FreezeFocused { get => Get("SuspendOnlyWhileFocused", true); set => SetFlag("SuspendOnlyWhileFocused", value); }
    public bool Afterburner { get => Get("EnableMSIAfterburnerProfileSwitch"); set => SetFlag("EnableMSIAfterburnerProfileSwitch", value); }
    public bool CloseLauncher
    {
        get => Session.CloseLauncher;
        set
        {
            Session.CloseLauncher = value;
            _closer.Enabled = value;
            // The settings are loaded fresh so the other saved app settings are kept when this one
            // is written back.
            var s = AppSettings.Load();
            s.CloseCynovelLauncher = value;
            try { s.Save(); } catch { /* in-memory setting still applies */ }
            Raise(nameof(CloseLauncher));
        }
    }

    private void LoadConfig()
    {
        _cfg = SessionGenerator.LoadCurrent();
        if (_cfg != null)
        {
            // Bring a config saved by an older build up to date and save it when anything changed.
            var changes = SessionGenerator.Migrate(_cfg);
            if (changes != null && changes.Count > 0)
            {
                try
                {
                    SessionGenerator.Save(_cfg);
                    foreach (var g in changes) Note($"config updated: {g}");
                }
                catch (Exception ex) { Note($"config update not saved: {ex.Message}"); }
            }
        }
        History.Clear();
        foreach (var p in SessionGenerator.History().Take(20))
            History.Add(new HistoryItem(p, Path.GetFileNameWithoutExtension(p).Replace("game-session-", "")));
        RaiseAll();
    }

    /// Presented without being saved. <see cref="LoadConfig"/> is what adopts whatever the generator
    /// last wrote, so a preview has to survive it.
    public void PreviewConfig(SessionConfig cfg)
    {
        _cfg = cfg;
        RaiseAll();
    }

    private void SaveConfig()
    {
        if (_cfg == null) return;
        // A failed save is only logged, and the reload below still runs and may read the older
        // file from disk.
        try { SessionGenerator.Save(_cfg); }
        catch (Exception ex) { Note("config not saved: " + ex.Message); }
        // LoadConfig rebuilds _cfg from disk. Keep the in-memory config when nothing could be read.
        var keep = _cfg;
        LoadConfig();
        if (_cfg == null) _cfg = keep;
    }

    private void Generate()
    {
        try
        {
            var topo = AffinityService.ReadTopology();
            // Cores that devices are already pinned to (policy 4: specified processors).
            var pinnedCpus = new HashSet<int>();
            try
            {
                foreach (var d in AffinityService.ReadDevices())
                    if (d.DevicePolicy == 4 && d.Mask is { } m)
                        foreach (var c in CoreMap.Bits(m)) pinnedCpus.Add(c);
            }
            catch { /* no numbers: ship the default layout */ }

            var cfg = SessionGenerator.Generate(topo, pinnedCpus, DateTime.Now);
            // Carry over every setting the user has already chosen.
            if (_cfg != null) foreach (var kv in _cfg.Settings) cfg.Set(kv.Key, kv.Value);
            SessionGenerator.Save(cfg);
            // Reload so _cfg and the history list reflect the file just written.
            LoadConfig();
            Note($"config generated for this PC ({topo.Summary}) · saved, previous versions kept in history");
        }
        catch (Exception ex) { Note($"generate failed: {ex.GetType().Name}: {ex.Message}"); }
    }

    private void OpenConfig()
    {
        // Generate only logs its failures, so notepad may still be asked to open a path with no
        // file behind it.
        if (_cfg == null) Generate();
        try
        {
            var psi = new ProcessStartInfo("notepad.exe", $"\"{SessionGenerator.ConfigPath}\"") { UseShellExecute = false };
            // Only the process handle is released here. The editor keeps running.
            Process.Start(psi)?.Dispose();
        }
        catch (Exception ex) { Note("could not open the config: " + ex.Message); }
    }

    private void RestoreVersion(HistoryItem h)
    {
        try { SessionGenerator.Restore(h.Path); LoadConfig(); Note($"config restored from {h.Label}"); }
        catch (Exception ex) { Note("restore failed: " + ex.Message); }
    }

    // ---- compare with a normal run --------------------------------------------------

    /// The game's pid while a session is live, for snapshots of the same process this session.
    public int? GamePid => Running ? Session.Verdict.GamePid : null;

    /// Why a compare cannot run right now, worded for each way the session can be wrong; null
    /// means the compare may run.
    public static string? CompareBlockedReason(SessionPhase phase, int? gamePid) => phase switch
    {
        SessionPhase.Off => "compare needs a live session: press Start, launch Cynovel, then compare from the lobby",
        SessionPhase.Watching => "compare needs a live session: launch Cynovel Fortnite with ALEA first (the session switches on with the game)",
        _ => gamePid is null ? "compare needs a live session on a game it can identify" : null,
    };

    /// Why the build's button is greyed out right now; null when it can start.
    public string? CompareBlocked => CompareBlockedReason(Session.Phase, GamePid);

    public string CompareHint => Running
        ? "Stay in the lobby or a quiet island. Compare switches the session off and back on while it measures (about 2 minutes), then shows what changed on this PC: timer, driver latency, background load. It does not measure FPS."
        : "Does a session help on your PC? Start one and launch Cynovel, then compare from the lobby: it measures the session against a normal run, with the game open both times. ObvoLia makes no claim it has not measured.";

    private string _lastCompare = "";
    public string LastCompare { get => _lastCompare; private set { if (Set(ref _lastCompare, value)) Raise(nameof(HasLastCompare)); } }
    public bool HasLastCompare => LastCompare.Length > 0;

    /// Show the list the last session compare wrote, if there is one. Safe to call any time.
    public void RefreshLastCompare()
    {
        try
        {
            var last = Proof.LastSessionCompare(Proof.Load());
            LastCompare = last is null ? "" : $"Last compare ({last.Value.At:MMM d, h:mm tt}): {Proof.Headline(last.Value.Rows)}";
        }
        catch { /* no card is fine */ }
    }

    /// End a live session so a normal run can be measured; <see cref="ResumeForCompareAsync"/>
    /// brings it back.
    public Task PauseForCompareAsync() => Session.StopAsync("comparing with a normal run");

    /// Arm the session again and report whether it is armed when this returns.
    public async Task<bool> ResumeForCompareAsync()
    {
        // StartAsync can return without arming (maintenance, no Pro, the baseline refused, no
        // config), so Armed is read again afterwards.
        await StartAsync();
        return Armed;
    }

    // ---- the button -----------------------------------------------------------------

    private async Task StartAsync()
    {
        // The cheap state checks run first, so an armed or busy session never reaches the Pro or
        // baseline checks.
        if (Armed || _busy) return;
        if (!Entitlement.CynovelOpen) { Note("the Cynovel tab is under maintenance: Game Session is off for now"); return; }
        if (!Entitlement.RequirePro() || !_ensureBaseline()) return;
        if (_cfg == null) Generate();
        // The second check covers a Generate that failed and left _cfg null.
        if (_cfg == null) return;
        Session.Arm(_cfg);
        SyncHotkeys();
        // Nothing above awaits anything. This line keeps the method awaitable for the command and
        // for ResumeForCompareAsync.
        await Task.CompletedTask;
    }

    private bool _busy;
    private async Task StopAsync()
    {
        // _busy turns off Start and Stop while the revert runs, and finally clears it even when
        // the stop throws.
        _busy = true; RaiseAll();
        try { await Session.StopAsync("stopped"); }
        finally { _busy = false; SyncHotkeys(); RaiseAll(); }
    }

    private async Task RestoreSystemAsync()
    {
        _busy = true; RaiseAll();
        try { await Session.RestoreSystemAsync(); }
        finally { _busy = false; SyncHotkeys(); RaiseAll(); }
    }

    public void Shutdown(string why)
    {
        // The hotkeys and the launcher closer go first, so neither can act while the session
        // reverts.
        _hotkeys?.Dispose();
        _hotkeys = null;
        _closer.Dispose();
        // Revert the session, waiting at most 10s.
        try { Task.Run(() => Session.StopAsync(why)).Wait(TimeSpan.FromSeconds(10)); }
        catch { }
    }

    /// Revert a live session and put everything back.
    public Task StopForAsync(string why) => Session.StopAsync(why);

    public ICommand StartCmd { get; }
    public ICommand StopCmd { get; }
    public ICommand RestoreSystemCmd { get; }
    public ICommand GenerateCmd { get; }
    public ICommand OpenConfigCmd { get; }
    public ICommand ReloadCmd { get; }
    public ICommand RestoreVersionCmd { get; }

    private void SyncHotkeys()
    {
        // Hotkey 1 toggles Explorer only while running with the Explorer kill on. Hotkey 2 is the
        // manual start and stop toggle.
        var exMode = Running && Get("EnableKillExplorer");
        var manual = Get("EnableManualToggle") && Entitlement.CynovelOpen;
        if (!exMode && !manual)
        {
            // With neither key wanted, the hidden window is disposed, which also unregisters both
            // keys.
            _hotkeys?.Dispose(); _hotkeys = null;
            return;
        }

        // The window is created once and reused. Set registers each key again, so a changed key
        // choice takes effect.
        _hotkeys ??= new HotkeyHost(id =>
        {
            if (id == 1)
            {
                // The toggle runs off the UI thread so the message hook returns at once.
                _ = Task.Run(() => Session.ToggleExplorer());
            }
            else if (id == 2)
            {
                // This goes through the commands, so the same guards as the buttons apply.
                if (Armed) StopCmd.Execute(null); else StartCmd.Execute(null);
            }
        });

        // Ctrl is always required for the Explorer key. The manual key needs it unless
        // ToggleRequireCtrl is off.
        _hotkeys.Set(1, exMode, Key(_cfg?.Setting("ExplorerToggleKey"), 'E'), ctrl: true);
        _hotkeys.Set(2, manual, Key(_cfg?.Setting("ToggleKey"), 'G'), Get("ToggleRequireCtrl", true));
    }

    /// <summary>
    /// Only a one-character setting is used, and anything else falls back. Letter virtual-key codes
    /// match upper-case ASCII, so "e" registers as 'E'.
    /// </summary>
    private static uint Key(string? s, char fallback) => char.ToUpperInvariant(s is { Length: 1 } ? s[0] : fallback);

    public sealed record HistoryItem(string Path, string Label);

    /// Hidden window that receives WM_HOTKEY.
    private sealed class HotkeyHost : IDisposable
    {
        private const uint MOD_CONTROL = 0x0002;

        private readonly HwndSource _src;
        private readonly HashSet<int> _on = new();

        [DllImport("user32.dll")]
        private static extern bool RegisterHotKey(IntPtr hwnd, int id, uint mods, uint vk);

        [DllImport("user32.dll")]
        private static extern bool UnregisterHotKey(IntPtr hwnd, int id);

        public HotkeyHost(Action<int> pressed)
        {
            // Parent -3 is HWND_MESSAGE: a message-only window that is never shown but still
            // receives WM_HOTKEY.
            _src = new HwndSource(new HwndSourceParameters("ObvoLia.GameSession.Hotkeys") { ParentWindow = new IntPtr(-3) });
            _src.AddHook((IntPtr h, int msg, IntPtr w, IntPtr l, ref bool handled) =>
            {
                // 0x0312 is WM_HOTKEY, and wParam carries the id that was passed to
                // RegisterHotKey.
                if (msg == 0x0312) { pressed(w.ToInt32()); handled = true; }
                return IntPtr.Zero;
            });
        }

        public void Set(int id, bool on, uint vk, bool ctrl)
        {
            // The old registration is dropped first, because RegisterHotKey fails for an id
            // already registered on this window.
            if (_on.Remove(id)) UnregisterHotKey(_src.Handle, id);
            if (!on) return;
            // MOD_NOREPEAT stops a held key from firing again and again.
            const uint NoRepeat = 0x4000;
            // A failed registration, such as a key already taken elsewhere, leaves the id out of
            // _on, so it is never unregistered.
            if (RegisterHotKey(_src.Handle, id, (ctrl ? MOD_CONTROL : 0) | NoRepeat, vk))
                _on.Add(id);
        }

        public void Dispose()
        {
            foreach (var id in _on) UnregisterHotKey(_src.Handle, id);
            _on.Clear();
            _src.Dispose();
        }
    }
}
