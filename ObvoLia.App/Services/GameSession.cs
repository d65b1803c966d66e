/*
 * Watches for the game, applies a set of system and process changes while it runs, and keeps a
 * disk record so every change can be undone. Arm starts a background loop; Detect moves the phase
 * from Watching to Running through BeginGame, and back through EndGame. While Running, the loop
 * calls FocusTick, GameTick, BackgroundTick and LauncherTick. Each of these writes what it is
 * about to change into the shared SessionState and saves it before making the change. StopAsync,
 * RestoreSystemAsync and the static Recover replay that record or the engine journal.
 */
using System.Diagnostics;
using System.IO;

namespace ObvoLia.App.Services;

/// <summary>
/// A Game Session: watch for Cynovel Fortnite with ALEA and switch over on the spot.
///
/// Once armed, the loop ticks every 250 ms and checks the verdict every fourth
/// tick. When the verdict holds, the session switches turn on. While the game
/// runs, its threads are re-applied every game_reapply_ms and background apps
/// are lowered and herded every reapply_ms.
///
/// When the process is gone the journal replays and everything taken is back.
/// If the app dies mid-session the state file on disk is replayed by Recover,
/// and Restore System can always reach it.
/// </summary>
public sealed class GameSession
{
    /// <summary>
    /// These match the Win32 process priority-class values; BackgroundTick lowers only Normal, High
    /// and AboveNormal processes to BelowNormal.
    /// </summary>
    private const int NormalClass = 0x20, HighClass = 0x80, RealtimeClass = 0x100,
        BelowNormalClass = 0x4000, AboveNormalClass = 0x8000;
    /// <summary>
    /// Passed to SetGpuPriority in BeginGame, which logs it as the high GPU scheduling level.
    /// </summary>
    private const int GpuHigh = 4;

    /// <summary>
    /// Goes Off to Watching in Arm, Watching to Running in BeginGame, back to Watching in EndGame
    /// while the loop is live, and to Off at the end of StopAsync.
    /// </summary>
    public SessionPhase Phase { get; private set; } = SessionPhase.Off;

    /// <summary>
    /// Replaced on every Detect call, about once a second, and reset by StopAsync.
    /// </summary>
    public CynovelVerdict Verdict { get; private set; } = new(CynovelState.NotRunning, Reason: "Game Session is off");
    /// <summary>
    /// Read on every loop tick by LauncherTick; once the launcher has been closed for this game,
    /// changing it has no effect until the next BeginGame.
    /// </summary>
    public bool CloseLauncher { get; set; } = true;

    /// <summary>
    /// Replaced only by Arm; every flag, list and interval read during a session comes from here.
    /// </summary>
    private SessionConfig _cfg = new();

    /// <summary>
    /// Raised from the loop's thread-pool thread as well as from the caller's thread, so handlers
    /// cannot assume a UI thread.
    /// </summary>
    public event Action<string>? Logged;
    public event Action? Changed;

    // Optional: without an engine the idle, FSO and journal steps are skipped.
    private readonly RealEngineAdapter? _engine;
    /// <summary>
    /// Computed once in Arm and passed to every CynovelDetect.Check call.
    /// </summary>
    private IReadOnlyList<string> _epicDirs = Array.Empty<string>();
    /// <summary>
    /// The same path is used for saving in SaveState and for loading and deleting in StopAsync and
    /// Recover.
    /// </summary>
    private readonly string _statePath;
    /// <summary>
    /// Held only while Arm and StopAsync hand off _cts and _loop, so a concurrent StopAsync sees
    /// null and returns.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Built in Arm; GameTick and BackgroundTick do nothing while it is null.
    /// </summary>
    private CoreMap? _map;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private SessionState? _state;

    // Reconcile state between loop ticks: first-seen gate per thread id,
    // previous CPU times for the busiest-thread ranking.
    private readonly Dictionary<int, (int Prior, ulong Original, bool? BoostWas, int Pid)> _threads = [];
    /// <summary>
    /// Thread ids already read since the last background tick; cleared after each BackgroundTick so
    /// rules are read again every reapply_ms.
    /// </summary>
    private readonly HashSet<int> _evaluated = [];
    /// <summary>
    /// Last TotalProcessorTime per game thread, used to compute how much CPU a thread used between
    /// game ticks.
    /// </summary>
    private readonly Dictionary<int, TimeSpan> _cpu = [];
    /// <summary>
    /// _boosted holds threads raised by AutoBoost; _unnamed holds game threads with an empty
    /// description that stay candidates for ranking.
    /// </summary>
    private readonly HashSet<int> _boosted = [], _unnamed = [];
    /// <summary>
    /// Cache of image paths by pid, filled by GamePath.
    /// </summary>
    private readonly Dictionary<int, string> _paths = [];
    /// <summary>
    /// Null means the game's priority class was never changed, so EndGame leaves it alone; the GPU
    /// field below works the same way.
    /// </summary>
    private int? _gamePriorClass;
    private int? _gamePriorGpu;
    /// <summary>
    /// True while the suspend list is frozen; FocusTick acts only when the focus state differs from
    /// this.
    /// </summary>
    private bool _frozen;
    /// <summary>
    /// First time the game's main window was seen; never reset until the next BeginGame.
    /// </summary>
    private DateTime? _windowSeen;
    private bool _launcherDone;
    /// <summary>
    /// Both are set to now in BeginGame, so the first timed ticks wait a full interval after the
    /// immediate calls there.
    /// </summary>
    private DateTime _lastGameTick, _lastBgTick;

    public GameSession(RealEngineAdapter? engine, string? statePath = null)
    {
        _engine = engine;
        // A null path falls back to SessionState.DefaultPath, the same default Recover uses.
        _statePath = statePath ?? SessionState.DefaultPath;
    }

    private string Game => SessionGenerator.GameExe;
    private bool Safe => _cfg.Flag("SafeMode");
    /// <summary>
    /// Safe mode overrides the TuneGameThreads flag, so no thread is tuned in safe mode.
    /// </summary>
    private bool TuneThreads => !Safe && _cfg.Flag("TuneGameThreads");
    private static string Stamp(string s) => $"{DateTime.Now:HH:mm:ss}  {s}";

    /// <summary>
    /// Every exception is swallowed, so a failed disk write never interrupts a tick.
    /// </summary>
    private static void FileLog(string line)
    {
        try
        {
            Directory.CreateDirectory(SessionGenerator.Dir);
            File.AppendAllText(Path.Combine(SessionGenerator.Dir, "session.log"), line + Environment.NewLine);
        }
        catch { }
    }

    /// <summary>
    /// RestoreSystemAsync passes toFile false because Recover has already written those lines to
    /// the file.
    /// </summary>
    private void Log(string s, bool toFile = true)
    {
        string line = Stamp(s);
        if (toFile) FileLog(line);
        Logged?.Invoke(line);
    }

    /// <summary>
    /// Null results are not cached, so a path that could not be read is tried again on the next
    /// check.
    /// </summary>
    private string? GamePath(int pid)
    {
        if (_paths.TryGetValue(pid, out string? p)) return p;
        string? q = SessionNative.ImagePath(pid);
        if (q == null) return null;
        // With 33 cached entries the whole cache is emptied, and this pid becomes its only entry.
        if (_paths.Count > 32) _paths.Clear();
        return _paths[pid] = q;
    }

    /// <summary>
    /// A failed save is logged rather than thrown, so the change that follows it still goes ahead.
    /// </summary>
    private void SaveState()
    {
        try { _state?.Save(_statePath); }
        catch (Exception ex) { Log("state file not written: " + ex.Message); }
    }

    /// <summary>
    /// Arm the watch with the user's config: the topology is read here, at arm
    /// time, never inside a launch.
    /// </summary>
    public void Arm(SessionConfig cfg)
    {
        lock (_gate)
        {
            // A second Arm while watching or running is ignored and keeps the first config.
            if (Phase != SessionPhase.Off) return;
            _cfg = cfg;
            // The topology is read once, so every core mask during this arm comes from this map.
            _map = CoreMap.From(AffinityService.ReadTopology(), cfg);
            _epicDirs = CynovelDetect.EpicFortniteDirs();
            _state = new SessionState();
            // A fresh state is on disk before the loop starts, so Recover finds a file even if the
            // app dies while only watching.
            SaveState();
            Phase = SessionPhase.Watching;
            _cts = new CancellationTokenSource();
            CancellationToken ct = _cts.Token;
            // The loop is given the token value, not _cts, so StopAsync can clear the field
            // without affecting the running loop.
            _loop = Task.Run(() => LoopAsync(ct));
        }
        Log("Game Session armed: waiting for Fortnite under Cynovel with ALEA");
        Changed?.Invoke();
    }

    /// <summary>Stop the loop and, if a game session is live, undo it.</summary>
    public async Task StopAsync(string why = "stopped")
    {
        CancellationTokenSource? cts;
        Task? loop;
        // Fields are swapped out under the lock, so only one of two concurrent calls does the
        // shutdown.
        lock (_gate) { cts = _cts; loop = _loop; _cts = null; _loop = null; }
        if (cts == null) return;
        cts.Cancel();
        // Waiting for the loop means EndGame below never runs at the same time as a tick; the
        // loop's own exceptions are ignored here.
        try { if (loop != null) await loop.ConfigureAwait(false); } catch { }
        await Task.Run(() =>
        {
            // At this point _cts is null, so EndGame leaves Phase at Running and the line after
            // the Task.Run sets it to Off.
            if (Phase == SessionPhase.Running) EndGame(why);
            // Passes the "session:" key, where EndGame passes "session:idle"; the FSO change kept
            // through EndGame is also covered by this call.
            int n = _engine?.RevertSession("session:") ?? 0;
            if (n > 0) Log($"session writes restored from the journal ({n})");
            // The state file is deleted only after the restore above, so a crash during it still
            // leaves the record for Recover.
            SessionState.Delete(_statePath);
            _state = null;
        }).ConfigureAwait(false);
        Phase = SessionPhase.Off;
        Verdict = new CynovelVerdict(CynovelState.NotRunning, Reason: "Game Session is off");
        Log("Game Session off (" + why + ")");
        Changed?.Invoke();
    }

    /// <summary>
    /// Restore System: stop the watch and replay whatever a session left behind,
    /// then make sure explorer runs and the timer request is released.
    /// </summary>
    public async Task<List<string>> RestoreSystemAsync()
    {
        // When the session was never armed, StopAsync returns at once and leaves any state file
        // from a crashed run for Recover below.
        await StopAsync("Restore System").ConfigureAwait(false);
        // Normally StopAsync has just deleted the state file, so Recover falls back to the journal
        // revert.
        List<string> log = await Task.Run(() => Recover(_engine, _statePath)).ConfigureAwait(false);
        await Task.Run(() =>
        {
            if (!SessionNative.ExplorerRunning())
            {
                SessionNative.StartExplorer();
                log.Add("explorer was not running: started");
            }
            // Releases the timer request even when no session held it.
            SessionNative.HoldTimer(false);
        }).ConfigureAwait(false);
        foreach (string line in log) Log(line, toFile: false);
        Log("Restore System done");
        return log;
    }

    /// <summary>
    /// Replay whatever a session left behind: the state file of a session that
    /// never shut down, else the journal's own marker. Safe on a clean machine.
    /// </summary>
    public static List<string> Recover(RealEngineAdapter? engine, string? statePath = null)
    {
        string path = statePath ?? SessionState.DefaultPath;
        List<string> log = [];
        // A state file left on disk means a session ended without StopAsync; otherwise only
        // journal entries can remain.
        SessionState? saved = SessionState.Load(path);
        if (saved != null)
        {
            log.Add($"a Game Session from {saved.Started:yyyy-MM-dd HH:mm} did not end cleanly: restoring");
            // SessionRestore receives the journal revert as a callback, so the engine may be null
            // and the callback then reports 0.
            log.AddRange(SessionRestore.Restore(saved, new SessionOs(
                () => engine?.RevertSession("session:") ?? 0)));
            // Deleting after the restore means a second Recover does not replay the same record.
            SessionState.Delete(path);
        }
        else
        {
            int n = engine?.RevertSession("session:") ?? 0;
            if (n > 0) log.Add($"stale Game Session writes restored from the journal ({n})");
        }
        // Written to the file here; RestoreSystemAsync only sends these lines to the event.
        foreach (string h in log) FileLog(Stamp(h));
        return log;
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        int tick = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // With a 250 ms delay, detection runs about once a second, plus the time each tick
                // takes.
                if (tick % 4 == 0) Detect();
                if (Phase == SessionPhase.Running)
                {
                    FocusTick();
                    DateTime now = DateTime.UtcNow;
                    // The interval has a floor of 250 ms: a configured 100 runs as 250, and a
                    // missing key uses 1000.
                    if ((now - _lastGameTick).TotalMilliseconds >= Math.Max(250, _cfg.CpuInt("game_reapply_ms", 1000)))
                    {
                        _lastGameTick = now;
                        GameTick();
                    }
                    // Defaults to 8000 ms with a floor of 1000 ms.
                    if ((now - _lastBgTick).TotalMilliseconds >= Math.Max(1000, _cfg.CpuInt("reapply_ms", 8000)))
                    {
                        _lastBgTick = now;
                        BackgroundTick();
                        // Clearing right after the background tick means game threads are also
                        // read again on the next game tick, picking up renamed threads.
                        _evaluated.Clear();
                    }
                    LauncherTick();
                }
            }
            catch (Exception ex)
            {
                // A failing tick is logged and the loop carries on with the next one.
                Log($"error: {ex.GetType().Name}: {ex.Message} (session keeps running)");
            }
            tick++;
            // Cancellation during the wait ends the loop at once instead of after one more tick.
            try { await Task.Delay(250, ct).ConfigureAwait(false); }
            catch (TaskCanceledException) { break; }
        }
    }

    private void Detect()
    {
        CynovelVerdict v = CynovelDetect.Check(SessionNative.Snapshot(), GamePath, _epicDirs);
        // A change is either a new state or a new game pid; only then is Changed raised and a skip
        // reason logged.
        bool changed = v.State != Verdict.State || v.GamePid != Verdict.GamePid;
        Verdict = v;
        // A restarted game gets a new pid, so the running session ends here and the next Detect,
        // about a second later, starts a new one.
        if (Phase == SessionPhase.Running && (!v.Ok || v.GamePid != _state?.GamePid))
        {
            // When the state is still Cynovel but the check failed or the pid moved, the reason
            // logged is that the game exited.
            EndGame(v.State == CynovelState.Cynovel ? "the game exited" : v.Reason);
        }
        else if (Phase == SessionPhase.Watching && v.Ok)
        {
            BeginGame(v);
        }
        else if (changed && v.State is not (CynovelState.NotRunning or CynovelState.RetailPath or CynovelState.UnknownPath))
        {
            // Said once per verdict change, not every check.
            Log(v.Reason + " · nothing done to the game");
        }
        if (changed) Changed?.Invoke();
    }

    private void BeginGame(CynovelVerdict v)
    {
        // Normally already set by Arm or EndGame; a new state covers any gap.
        _state ??= new SessionState();
        _state.GamePid = v.GamePid!.Value;
        _state.GamePath = v.GamePath;
        _state.Started = DateTimeOffset.Now;
        // The pid is on disk before Phase becomes Running and before any change, so a crash from
        // here on restores against this game.
        SaveState();
        Phase = SessionPhase.Running;
        // Tracking from a previous game is dropped, since its thread ids no longer apply.
        _threads.Clear();
        _evaluated.Clear();
        _cpu.Clear();
        _boosted.Clear();
        _unnamed.Clear();
        _frozen = false;
        _windowSeen = null;
        _launcherDone = false;
        _gamePriorClass = _gamePriorGpu = null;

        Log($"Cynovel Fortnite with ALEA detected (pid {v.GamePid}) · session started");
        Log("switches: " + string.Join(" · ",
            "CPU idle states off " + OnOff("EnableIdleSwitching"),
            "timer " + OnOff("EnableTimerResolution"),
            "FSO off " + OnOff("DisableFSOForGames"),
            "close explorer " + OnOff("EnableKillExplorer"),
            "background apps " + OnOff("EnterBackgroundMode"),
            "game threads " + (TuneThreads ? "on" : "off"),
            "safe mode " + OnOff("SafeMode"),
            "launcher close " + (CloseLauncher ? "on" : "off")));

        if (_cfg.Flag("EnableTimerResolution"))
        {
            // The flag is saved before the request is made, so a crash between the two still
            // leaves a record of the timer for the restore.
            _state.TimerHeld = true;
            SaveState();
            Log(SessionNative.HoldTimer(true) ? "timer resolution 0.5 ms held (other processes follow it only with GlobalTimerResolutionRequests on)" : "timer resolution request refused");
        }
        if (_cfg.Flag("EnableIdleSwitching") && _engine != null)
        {
            try
            {
                // A null prior means idle states were already off; it is stored as is, and the
                // journal holds the real change.
                int? prior = _engine.SessionDisableIdle();
                _state.PowerIdlePrior = prior;
                SaveState();
                Log(prior == null ? "CPU idle states already off" : "CPU idle states off (journaled)");
            }
            catch (Exception ex) { Log("CPU idle states: " + ex.Message); }
        }
        if (_cfg.Flag("DisableFSOForGames") && _engine != null && v.GamePath != null)
        {
            try
            {
                // A null prior means nothing was changed, so nothing is recorded or logged.
                string? prior = _engine.SessionDisableFso(v.GamePath);
                if (prior != null)
                {
                    _state.FsoPrior = prior;
                    SaveState();
                    Log("fullscreen optimizations off for the Cynovel exe (journaled · takes effect from the next launch, kept until Stop)");
                }
            }
            catch (Exception ex) { Log("fullscreen optimizations: " + ex.Message); }
        }
        if (_cfg.Flag("EnableKillExplorer"))
        {
            // Recorded and saved before explorer is killed, so the restore can bring it back after
            // a crash.
            _state.ExplorerKilled = true;
            SaveState();
            SessionNative.KillExplorer();
            Log("explorer closed (Ctrl+" + (_cfg.Setting("ExplorerToggleKey") ?? "E")
                + " brings it back; it always comes back when the session ends)");
        }
        // Runs only when the path is set, not empty, and exists; the game profile defaults to 1
        // and the restore profile to 2.
        if (_cfg.Flag("EnableMSIAfterburnerProfileSwitch")
            && _cfg.Setting("MSIAfterburnerPath") is { Length: > 0 } ab && File.Exists(ab))
        {
            _state.AfterburnerPath = ab;
            _state.AfterburnerRestoreProfile = _cfg.Int("PowerSavingModeProfile", 2);
            SaveState();
            SessionNative.RunAfterburner(ab, _cfg.Int("GameModeProfile", 1));
            Log($"MSI Afterburner profile {_cfg.Int("GameModeProfile", 1)}");
        }
        int pid = v.GamePid!.Value;
        if (Safe) Log("safe mode: the game's threads and priority are left alone");
        else
        {
            if (!TuneThreads) Log("game threads left alone (Tune the game threads is off)");
            // Priority class and GPU priority change only when the game exe is in the config's
            // High or GpuHigh list.
            if (SessionConfig.Contains(_cfg.High, Game))
            {
                // The class before the change is kept so EndGame can set it back; GameRealtime
                // picks realtime instead of high.
                _gamePriorClass = SessionNative.PriorityClass(pid);
                int cls = _cfg.Flag("GameRealtime") ? RealtimeClass : HighClass;
                Log(SessionNative.SetClass(pid, cls) ? "game priority " + (cls == RealtimeClass ? "realtime" : "high") : "game priority refused");
            }
            if (SessionConfig.Contains(_cfg.GpuHigh, Game))
            {
                _gamePriorGpu = SessionNative.GpuPriority(pid);
                Log(SessionNative.SetGpuPriority(pid, GpuHigh) ? "GPU scheduling priority high" : "GPU scheduling priority refused");
            }
        }
        // One game tick and one background tick run at once, and the loop then waits a full
        // interval before the next.
        _lastGameTick = _lastBgTick = DateTime.UtcNow;
        GameTick();
        BackgroundTick();
        Changed?.Invoke();
    }

    private void EndGame(string why)
    {
        // The fallback empty state has pid 0, which skips the game's threads below.
        SessionState ended = _state ?? new SessionState();
        int pid = ended.GamePid;
        Log("session ending: " + why);
        // The game's threads go back first, then its priority class and GPU priority.
        if (pid != 0 && SessionNative.StartTime(pid) != null)
        {
            foreach (KeyValuePair<int, (int Prior, ulong Original, bool? BoostWas, int Pid)> kv in _threads
                .Where(t => t.Value.Pid == pid).ToList())
            {
                (int tid, (int prior, ulong original, bool? boostWas, int _)) = kv;
                using SessionNative.ThreadHandle? th = SessionNative.ThreadHandle.Open(tid);
                if (th == null) continue;
                th.SetPriority(prior);
                // Affinity is set back only when Apply changed it, shown by a nonzero stored
                // value.
                if (original != 0) th.SetAffinity(original);
                if (boostWas is bool b) th.SetBoostDisabled(b);
            }
            if (_gamePriorClass is int gc) SessionNative.SetClass(pid, gc);
            if (_gamePriorGpu is int gg) SessionNative.SetGpuPriority(pid, gg);
        }
        // Threads of other processes changed by rules or auto-boost get their priority and boost
        // state back.
        foreach (KeyValuePair<int, (int Prior, ulong Original, bool? BoostWas, int Pid)> kv in _threads
            .Where(t => t.Value.Pid != pid).ToList())
        {
            (int tid, (int prior, _, bool? boostWas, int _)) = kv;
            using SessionNative.ThreadHandle? th = SessionNative.ThreadHandle.Open(tid);
            if (th == null) continue;
            th.SetPriority(prior);
            if (boostWas is bool b) th.SetBoostDisabled(b);
        }
        _threads.Clear();
        // Journal replay last: the rest of what the session took comes back.
        SessionState drained = new()
        {
            Suspended = ended.Suspended,
            Changed = ended.Changed,
            ExplorerKilled = ended.ExplorerKilled,
            TimerHeld = ended.TimerHeld,
            AfterburnerPath = ended.AfterburnerPath,
            AfterburnerRestoreProfile = ended.AfterburnerRestoreProfile
        };
        foreach (string entry in SessionRestore.Restore(drained, new SessionOs(
                     () => _engine?.RevertSession("session:idle") ?? 0)))
            Log(entry);
        // FsoPrior carries over and is saved, so the FSO change stays for the next launch and is
        // still restored after a crash while watching.
        _state = new SessionState { FsoPrior = ended.FsoPrior };
        SaveState();
        _frozen = false;
        // From StopAsync, _cts is already null, so Phase stays as it is and the watching message
        // is not logged.
        Phase = _cts?.IsCancellationRequested == false ? SessionPhase.Watching : Phase;
        if (_cts?.IsCancellationRequested == false)
            Log("session ended · watching for the next Cynovel game");
        Changed?.Invoke();
    }

    /// <summary>
    /// The game's own threads: its rules and the auto-boost, every game_reapply_ms.
    /// </summary>
    private void GameTick()
    {
        // Returns without doing anything while tuning is off, during safe mode, or before Arm.
        if (!TuneThreads || _state == null || _map == null) return;
        Process proc;
        // A game process that is gone skips this tick; the next Detect ends the session.
        try { proc = Process.GetProcessById(_state.GamePid); }
        catch { return; }
        using (proc)
            ApplyRules(proc, _cfg.RulesFor(Game).Where(r => !r.IsModule).ToList(), _cfg.GlobalRules, autoBoost: true, readModules: false);
    }

    /// <summary>
    /// Each module is a half-open range from base to base plus size; any failure reading modules
    /// yields an empty list.
    /// </summary>
    private static List<(string Name, ulong Base, ulong End)> Modules(Process p)
    {
        try
        {
            return p.Modules.Cast<ProcessModule>()
                .Select(m => (m.ModuleName!, (ulong)m.BaseAddress, (ulong)m.BaseAddress + (ulong)m.ModuleMemorySize))
                .ToList();
        }
        catch { return []; }
    }

    /// <summary>Apply matching rules to one process's threads; returns how many were changed.</summary>
    private int ApplyRules(Process proc, IReadOnlyList<ThreadRule> rules, IReadOnlyList<ThreadRule> global,
        bool autoBoost, bool readModules)
    {
        int done = 0;
        // Modules are read only when module rules may apply, since reading them can fail or be
        // costly.
        List<(string Name, ulong Base, ulong End)> mods = readModules ? Modules(proc) : [];
        // The game is labelled "game" in the log; any other process is labelled with its exe name.
        string who = proc.Id == _state?.GamePid ? "game" : SafeName(proc);
        List<(int Tid, TimeSpan Cpu)> busy = [];
        ProcessThreadCollection ts;
        // A process whose thread list cannot be read counts as zero changes.
        try { ts = proc.Threads; } catch { return 0; }
        foreach (ProcessThread pt in ts)
        {
            int tid = pt.Id;
            TimeSpan delta = TimeSpan.Zero;
            if (autoBoost)
            {
                TimeSpan cpu;
                try { cpu = pt.TotalProcessorTime; }
                catch { continue; }
                // On its first sighting a thread's delta is zero, so it cannot be auto-boosted
                // until a later game tick.
                delta = _cpu.TryGetValue(tid, out TimeSpan prev) ? cpu - prev : TimeSpan.Zero;
                _cpu[tid] = cpu;
                // A thread changed by a rule stays as it is; boosted threads go on so they can
                // keep or lose their place.
                if (_threads.ContainsKey(tid) && !_boosted.Contains(tid)) continue;
                if (_evaluated.Contains(tid))
                {
                    if (_unnamed.Contains(tid)) busy.Add((tid, delta)); // already looked at: ranked by its CPU time
                    continue;
                }
            }
            // Without auto-boost a thread already taken or looked at is skipped.
            else if (_threads.ContainsKey(tid) || _evaluated.Contains(tid)) continue;
            // Marked before the handle is opened, so a thread that cannot be opened is not retried
            // until the set is cleared.
            _evaluated.Add(tid);
            using SessionNative.ThreadHandle? th = SessionNative.ThreadHandle.Open(tid);
            if (th == null) continue;
            string desc = th.Description;
            // The description is tried first; module rules are a fallback only when modules were
            // read, with process rules ahead of global ones.
            ThreadRule? rule = rules.FirstOrDefault(r => r.MatchesDescription(desc));
            if (rule == null && readModules)
            {
                string? module = Module(mods, th.StartAddress);
                if (module != null)
                    rule = rules.FirstOrDefault(r => r.MatchesModule(module)) ?? global.FirstOrDefault(r => r.MatchesModule(module));
            }
            // Background rules only ever lower: with a thread at priority 0, a rule of -2 is
            // applied and a rule of 2 is skipped. Game rules always apply.
            if (rule != null && (autoBoost || rule.Priority < th.Priority))
            {
                // A named rule takes the thread over from auto-boost, so it is no longer ranked or
                // demoted there.
                _boosted.Remove(tid);
                _unnamed.Remove(tid);
                // Only game threads are logged one by one; BackgroundTick logs a count per
                // process.
                Apply(proc.Id, tid, th, rule, who, desc, autoBoost);
                done++;
            }
            else if (autoBoost && desc.Length == 0)
            {
                // Ranked by its CPU time since the last game tick, so a thread re-read after a
                // background tick keeps its place.
                _unnamed.Add(tid);
                busy.Add((tid, delta));
            }
        }
        // Auto-boost runs only when the config defines it, and even then only for the game.
        if (autoBoost && _cfg.AutoBoostHot is { } hot)
            AutoBoost(proc.Id, busy, hot);
        return done;
    }

    /// <summary>
    /// An address of 0 means no module, and an address outside every range gives the default tuple,
    /// whose name is null.
    /// </summary>
    private static string? Module(List<(string Name, ulong Base, ulong End)> mods, ulong addr)
        => addr == 0 ? null : mods.FirstOrDefault(m => addr >= m.Base && addr < m.End).Name;

    private static string SafeName(Process p)
    {
        // Reading the name can fail once the process has exited; the pid is logged instead.
        try { return p.ProcessName + ".exe"; } catch { return $"pid {p.Id}"; }
    }

    private void Apply(int pid, int tid, SessionNative.ThreadHandle th, ThreadRule r, string who, string desc, bool log)
    {
        (int Prior, ulong Original, bool? BoostWas, int Pid) e = _threads.TryGetValue(tid, out var prev)
            ? prev : (th.Priority, 0, th.BoostDisabled, pid);
        bool set = th.SetPriority(r.Priority);
        // A null mask leaves affinity untouched; the value SetAffinity returns is stored only the
        // first time, for EndGame to set back.
        ulong? mask = _map!.Mask(r.Mask);
        if (mask is ulong m)
        {
            ulong now = th.SetAffinity(m);
            if (e.Original == 0) e.Original = now;
        }
        // The ideal processor is not recorded, so EndGame does not set it back.
        int? ideal = _map.Ideal(r.Ideal);
        if (ideal is int i) th.SetIdeal(i);
        if (r.DisableBoost) th.SetBoostDisabled(true);
        _threads[tid] = e;
        if (log)
            Log($"{who} thread {(desc.Length > 0 ? desc : "(unnamed)")} [{tid}]: priority {r.PriorityText} (was {e.Prior})"
                + (set ? "" : " refused")
                + (mask is ulong x ? " · cores " + CoreMap.Hex(x) : "")
                + (ideal is int d ? $" · ideal {d}" : "")
                + (r.DisableBoost ? " · boost off" : ""));
    }

    private void AutoBoost(int pid, List<(int Tid, TimeSpan Cpu)> candidates, (int N, int Level, bool DisableBoost) ab)
    {
        // Threads that used no CPU are never boosted. With N=2 and deltas of 30, 0, 12 and 50 ms,
        // the 50 ms and 30 ms threads win.
        HashSet<int> top = candidates.Where(c => c.Cpu > TimeSpan.Zero).OrderByDescending(c => c.Cpu)
            .Take(ab.N).Select(c => c.Tid).ToHashSet();
        // Threads that left the top N get their recorded priority and boost state back and are
        // forgotten, even when the handle cannot be opened.
        foreach (int tid in _boosted.Where(t => !top.Contains(t)).ToList())
        {
            using SessionNative.ThreadHandle? th = SessionNative.ThreadHandle.Open(tid);
            if (th != null && _threads.TryGetValue(tid, out var e))
            {
                th.SetPriority(e.Prior);
                if (e.BoostWas is bool b) th.SetBoostDisabled(b);
                Log($"auto-boost: thread [{tid}] back to priority {e.Prior}");
            }
            _threads.Remove(tid);
            _boosted.Remove(tid);
        }
        // Newly boosted threads have their current priority and boost state recorded before the
        // change; affinity is marked as untouched.
        foreach (int tid in top.Where(t => !_boosted.Contains(t)))
        {
            using SessionNative.ThreadHandle? th = SessionNative.ThreadHandle.Open(tid);
            if (th == null) continue;
            _threads[tid] = (th.Priority, 0, th.BoostDisabled, pid);
            th.SetPriority(ab.Level);
            if (ab.DisableBoost) th.SetBoostDisabled(true);
            _boosted.Add(tid);
            Log($"auto-boost: busiest unnamed game thread [{tid}] to priority {ab.Level}{(ab.DisableBoost ? " · boost off" : "")}");
        }
    }

    /// <summary>Move what our lists say may be moved, remember what was touched.</summary>
    private void BackgroundTick()
    {
        // Like GameTick, this needs both the state and the core map from Arm.
        if (_state == null || _map == null) return;
        int self = Environment.ProcessId;
        bool reclass = _cfg.Flag("EnterBackgroundMode");
        List<(TouchedProc Rec, int? Class, ulong? Mask, bool Boost)> fresh = [];
        foreach (ProcInfo p in SessionNative.Snapshot())
        {
            // Skips the game, this app, and pids 0 through 4.
            if (p.Pid == _state.GamePid || p.Pid == self || p.Pid <= 4) continue;
            if (SessionGuard.Respected(p.Name, _cfg)) continue;
            HerdGroup? herd = _cfg.Herds.FirstOrDefault(h => SessionConfig.Contains(h.Exes, p.Name));
            bool disableBoost = SessionConfig.Contains(_cfg.DisableBoost, p.Name);
            // A process that is not reclassed, herded or boost-capped is left alone.
            if (!reclass && herd == null && !disableBoost) continue;
            // The start time is saved with the pid, so a later process that reuses the pid is
            // treated as new.
            if (SessionNative.StartTime(p.Pid) is not long st) continue;
            // Each process instance is changed at most once per session; later ticks skip it.
            if (_state.Changed.Any(c => c.Pid == p.Pid && c.StartTime == st)) continue;
            int? prior = SessionNative.PriorityClass(p.Pid);
            bool movable = reclass || herd != null; // a cap-only process keeps its class
            // The is-pattern binds tighter than &&, so only movable processes at Normal, High or
            // AboveNormal drop to BelowNormal; Idle, BelowNormal and Realtime keep their class.
            int? targetClass = movable && prior is NormalClass or HighClass or AboveNormalClass ? BelowNormalClass : null;
            ulong? mask = herd == null ? null : _map.Mask(herd.Mask);
            // Only the values about to change are recorded: the prior class if reclassed, the
            // affinity if herded, the boost state if capped.
            TouchedProc rec = new(p.Pid, p.Name, st, targetClass == null ? null : prior,
                mask == null ? null : SessionNative.Affinity(p.Pid),
                disableBoost ? SessionNative.BoostDisabled(p.Pid) : null);
            if (targetClass != null || mask != null || disableBoost) fresh.Add((rec, targetClass, mask, disableBoost));
        }
        if (fresh.Count == 0) return;
        // Journal record before any change.
        foreach ((TouchedProc Rec, int? Class, ulong? Mask, bool Boost) in fresh) _state.Track(Rec);
        // Saved once for the whole batch, before any change below.
        SaveState();
        List<string> lowered = [], herded = [];
        foreach ((TouchedProc Rec, int? Class, ulong? Mask, bool Boost) in fresh)
        {
            // Only processes whose change succeeded are named in the log lines.
            if (Class is int cls && SessionNative.SetClass(Rec.Pid, cls)) lowered.Add(Rec.Name);
            if (Mask is ulong mk && SessionNative.SetAffinity(Rec.Pid, mk)) herded.Add(Rec.Name);
            if (Boost) SessionNative.SetBoostDisabled(Rec.Pid, true);
            // Per-process config rules for the threads of each newly touched process.
            IReadOnlyList<ThreadRule> rules = _cfg.RulesFor(Rec.Name);
            // Thread rules run only for processes touched on this tick; a process that has since
            // exited is skipped silently.
            if (rules is { Count: > 0 })
            {
                try
                {
                    using Process p = Process.GetProcessById(Rec.Pid);
                    // Background threads are matched by description and start module, and rules
                    // only lower their priority.
                    int n = ApplyRules(p, rules, _cfg.GlobalRules, autoBoost: false, readModules: true);
                    if (n > 0) Log($"{Rec.Name} [{Rec.Pid}]: {n} thread(s) lowered by its config rules");
                }
                catch { }
            }
        }
        if (lowered.Count > 0) Log($"background: {lowered.Count} app(s) below normal: {Names(lowered)}");
        if (herded.Count > 0) Log($"background: {herded.Count} app(s) herded to {CoreMap.Hex(_map.Background)}: {Names(herded)}");
    }

    /// <summary>
    /// Groups names without regard to case and caps the list at 30: a.exe, A.exe and b.exe give
    /// "a.exe x2, b.exe".
    /// </summary>
    public static string Names(IEnumerable<string> names)
    {
        List<string> a = names.GroupBy(n => n, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.Count() > 1 ? $"{g.Key} x{g.Count()}" : g.Key).ToList();
        return string.Join(", ", a.Take(30)) + (a.Count > 30 ? $", +{a.Count - 30} more" : "");
    }

    private string OnOff(string key) => _cfg.Flag(key) ? "on" : "off";

    /// <summary>
    /// Freeze the listed background apps while the game has focus, resume them the
    /// moment it does not, and resume everything on the way out.
    /// </summary>
    private void FocusTick()
    {
        if (_state == null) return;
        // An empty list leaves any frozen entries in the state as they are.
        IReadOnlyList<string> names = SessionGuard.SuspendList(_cfg);
        if (names.Count == 0) return; // state list untouched, running entries kept
        // With SuspendOnlyWhileFocused off, focus counts as always held, so the apps are frozen
        // once and stay frozen.
        bool gameFocused = !_cfg.Flag("SuspendOnlyWhileFocused", true) || SessionNative.ForegroundPid() == _state.GamePid;
        // Acts only on a change of focus, not on every tick.
        if (gameFocused == _frozen) return;
        if (gameFocused)
        {
            // Processes without a readable start time are skipped, since they could not be matched
            // safely on resume.
            var targets = SessionNative.Snapshot()
                .Where(p => SessionConfig.Contains(names, p.Name) && p.Pid != Environment.ProcessId)
                .Select(p => SessionNative.StartTime(p.Pid) is long st
                    ? new TouchedProc(p.Pid, p.Name, st) : null)
                .OfType<TouchedProc>().ToList();
            // Recorded and saved before suspending, so the restore can resume them after a crash.
            _state.Suspended.AddRange(targets);
            SaveState();
            int n = targets.Count(t => SessionNative.Suspend(t.Pid));
            if (n > 0) Log($"froze {n} background app(s) while the game has focus");
        }
        else
        {
            // A process is resumed only if its start time still matches, so a reused pid is never
            // resumed; the list is cleared either way.
            int n = _state.Suspended.Count(t => SessionNative.StartTime(t.Pid) == t.StartTime && SessionNative.Resume(t.Pid));
            _state.Suspended.Clear();
            SaveState();
            if (n > 0) Log($"resumed {n} app(s) (game lost focus)");
        }
        _frozen = gameFocused;
    }

    /// <summary>Manual explorer toggle (Ctrl+E): close when up, bring back when down.</summary>
    public void ToggleExplorer()
    {
        // Does nothing outside a running session.
        if (Phase != SessionPhase.Running || _state == null) return;
        if (SessionNative.ExplorerRunning())
        {
            _state.ExplorerKilled = true; // ownership flips to the session
            SaveState();
            SessionNative.KillExplorer();
            Log("explorer closed (Ctrl+E)");
        }
        else
        {
            // ExplorerKilled stays as it was, so the end-of-session restore still sees that
            // explorer was closed.
            SessionNative.StartExplorer();
            Log("explorer back (Ctrl+E)");
        }
    }

    /// <summary>
    /// Close the launcher once, after the game has owned its window for 10 s.
    /// </summary>
    private void LauncherTick()
    {
        // Closes the launcher at most once per game, and only while CloseLauncher is on.
        if (!CloseLauncher || _launcherDone || _state == null) return;
        // The wait starts only after the game has a main window.
        if (!SessionNative.HasMainWindow(_state.GamePid)) return;
        DateTime seen = _windowSeen ??= DateTime.UtcNow;
        // Waits LauncherCloser.BootSeconds from the first time the window was seen.
        if ((DateTime.UtcNow - seen).TotalSeconds < LauncherCloser.BootSeconds) return;
        // Set before the close starts, so later ticks never start a second close.
        _launcherDone = true;
        // The close runs without being awaited, so a slow close does not hold up the loop.
        _ = Task.Run(CloseLauncherNow);
    }

    /// <summary>
    /// Log lines from the closer go through Log, so they reach both the file and the event.
    /// </summary>
    private Task CloseLauncherNow()
        => LauncherCloser.CloseAsync(l => Log(l));
}
