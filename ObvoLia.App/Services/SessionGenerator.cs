namespace ObvoLia.App.Services;

using System.Numerics;
using System.Windows;
using ObvoLia.Core;

/// <summary>
/// Composes and writes the Game Session config, directly in the shape ProcessLasso reads.
///
/// The layout is computed from the real <see cref="Topology"/>: Fortnite's critical threads pinned
/// onto the best silicon, the Affinity Lab pins kept clear of it.
/// </summary>
public static class SessionGenerator
{
    /// <summary>The one executable the whole session is written around.</summary>
    public const string GameExe = "FortniteClient-Win64-Shipping.exe";

    /// <summary>
    /// Version of the config layout this build writes. <see cref="Migrate"/> upgrades older files.
    /// </summary>
    public const int CurrentVersion = 2;

    /// <summary>The live config's folder.</summary>
    public static string Dir => Path.Combine(@"C:\ProgramData\ObvoLia", "session");
    /// <summary>Every file this app ever wrote, newest last by name.</summary>
    public static string HistoryDir => Path.Combine(Dir, "history");
    public static string ConfigPath => Path.Combine(Dir, "game-session.cfg");

    /// <summary>
    /// Upgrades a config written before the current version in place instead of making
    /// the user click something. Idempotent; returns what it changed, for the Game Session card.
    /// </summary>
    public static IReadOnlyList<string> Migrate(SessionConfig cfg)
    {
        var changes = new List<string>();
        // A file with no ConfigVersion counts as version 1, so it always goes through the upgrade;
        // one already at CurrentVersion or newer returns an empty list and is left untouched.
        if (cfg.Int("ConfigVersion", 1) >= CurrentVersion)
            return changes;
        if (cfg.Flag("EnableIdleSwitching", false))
        {
            cfg.SetFlag("EnableIdleSwitching", false);
            changes.Add("CPU idle states off: now off by default");
        }
        // A missing TuneGameThreads setting is treated like one that is on, so the flag is written
        // explicitly as false and the change is reported.
        if (cfg.Setting("TuneGameThreads") is null || cfg.Flag("TuneGameThreads", false))
        {
            cfg.SetFlag("TuneGameThreads", false);
            changes.Add("Tune the game threads: now off by default");
        }
        // Stamping the version last is what makes a second call a no-op, since the early return
        // above then fires.
        cfg.Set("ConfigVersion", CurrentVersion.ToString());
        return changes;
    }

    /// <param name="pinnedCpus">
    /// CPUs the device pin rules must win over — an Affinity Lab pin. Empty when there are none.
    /// </param>
    public static SessionConfig Generate(Topology topo, IReadOnlyCollection<int> pinnedCpus, DateTime now)
    {
        var L = SessionLayout.For(topo, pinnedCpus);

        // The mask format PL expects: the literal "auto" on a small CPU, a 0x-hex mask elsewhere.
        string M(ulong mask) => L.Small ? "auto" : CoreMap.Hex(mask);
        // With no background mask the word "ecores" goes out instead of "0x0", so background rules
        // and the herd never get an empty mask.
        string Bg() => L.Background != 0 ? CoreMap.Hex(L.Background) : "ecores";

        var cfg = new SessionConfig();

        cfg.Header.AddRange([
            $"ObvoLia Game Session config · generated {now:yyyy-MM-dd HH:mm:ss}",
            "Layout: " + L.Describe + " · " + topo.Summary,
            L.Small
                ? "Small CPU: no reserved cores · pacemakers on [auto] " + CoreMap.Hex(L.Workers) +
                  " · background " + CoreMap.Hex(L.Background)
                : $"Render {CoreMap.Hex(L.Render)} · RHI {CoreMap.Hex(L.Rhi)} · " +
                  $"Audio {CoreMap.Hex(L.Audio)} · workers {CoreMap.Hex(L.Workers)} · " +
                  $"background {CoreMap.Hex(L.Background)}",
            pinnedCpus.Count == 0
                ? "Affinity Lab: no device pins, pacemakers take the first game cores"
                : "Affinity Lab pins on CPU " + string.Join(",", pinnedCpus.OrderBy(i => i)) +
                  ": pacemakers kept off them",
            "Game Session only acts on Fortnite under Cynovel with ALEA. Anti-cheat and ALEA are " +
            "never suspended, demoted or herded.",
        ]);

        // c holds the background mask once it is set below; the low-priority thread rules and the
        // herd group both reuse it.
        string c;
        foreach (var (key, val) in new[] {
            ("ConfigVersion", CurrentVersion.ToString()),
            ("EnableTimerResolution", "false"),
            ("EnableIdleSwitching", "false"),
            ("DisableFSOForGames", "true"),
            ("EnableKillExplorer", "false"),
            ("ExplorerToggleKey", "E"),
            ("EnterBackgroundMode", "true"),
            ("SuspendOnlyWhileFocused", "true"),
            ("GameRealtime", "false"),
            ("SafeMode", "false"),
            ("TuneGameThreads", "false"),
            ("EnableManualToggle", "false"),
            ("ToggleKey", "G"),
            ("ToggleRequireCtrl", "true"),
            ("GameModeProfile", "1"),
            ("PowerSavingModeProfile", "2"),
            ("EnableMSIAfterburnerProfileSwitch", "false"),
            ("MSIAfterburnerPath", "")}) {
            // Settings keep this array's order, so ConfigVersion is always the first key written.
            cfg.Settings.Add(new(key, val));
        }

        // The Affinity Lab CPUs from the layout are joined with commas, e.g. occupied 2 and 3 give
        // "2,3".
        cfg.Cpu.Add(new("occupied_affinity_cores", string.Join(",", L.Occupied)));
        cfg.Cpu.Add(new("bestcoresorder", string.Join(",", L.BestOrder)));
        cfg.Cpu.Add(new("preferred_ccd", "0"));
        cfg.Cpu.Add(new("reapply_ms", "8000"));
        cfg.Cpu.Add(new("game_reapply_ms", "1000"));
        cfg.Cpu.Add(new("auto_boost_hot", "1, 2, disableboost"));

        // The game is listed as a game, at high CPU priority and at high GPU priority; each list
        // takes the same executable name.
        cfg.Games.Add(GameExe);
        cfg.High.Add(GameExe);
        cfg.GpuHigh.Add(GameExe);

        c = Bg();
        // On a small CPU the ideal core is left to "auto", matching M(), which also drops every
        // mask to "auto".
        var ideal = L.Small ? "auto" : L.RenderIdeal.ToString();
        var rhiIdeal = L.Small ? "auto" : L.RhiIdeal.ToString();

        // Semicolon-separated names split into one rule covering every listed thread. Priorities
        // run from 15 for the render, input and game threads down to -2 for network, chunk cache
        // and SDK helpers.
        var rules = new List<ThreadRule>
        {
            ByThread("RenderThread 1;RenderThread", 15, M(L.Render), ideal, boostOff: true),
            ByThread("RHIThread",                   2,  M(L.Rhi),    rhiIdeal, boostOff: true),
            ByThread("AudioThread",                 2,  M(L.Audio),  boostOff: true),
            ByThread("AudioMixer",                  2,  M(L.Audio),  boostOff: true),
            ByThread("WindowsRawInputThread",       15, boostOff: true),
            ByThread("GameThread",                  15, boostOff: true),
            ByThread("RHISubmissionThread",         2,  boostOff: true),
            ByThread("Foreground Worker",           0, boostOff: false),
            ByThread("Background Worker",           -1, boostOff: false),
            ByThread("TaskGraphThreadHP",           2, M(L.Workers), boostOff: true),
            ByThread("FAsyncLoadingThread;TaskGraphThreadNP",             1, M(L.Workers)),
            ByThread("TaskGraphThreadBP;PoolThread",                      -1, c),
            ByThread("FChunkCacheWorker",                                 -2, c),
            ByThread("IoService;IoDispatcher",                            0,  c),
            ByThread("HeartBeat;OnlineAsyncTask;HttpManager;Libwebsockets;EOSSDK;FMessageBus;FMediaTicker;LiveLink;ScreenSaver;FAsyncWriter", -2, c),
        };
        // Discord's voice, media and driver modules all drop to priority -2 with no mask, so
        // Discord stays on its usual cores.
        cfg.ExeRules.Add(new(GameExe, rules));
        cfg.ExeRules.Add(new("discord.exe", new List<string> {
            "discord_voice.node","discord_media.node","discord_krisp.node",
            "discord_cloudsync.node","discord_dispatch.node","discord_game_utils.node",
            "nvwgf2umx.dll",
        }.Select(m => ByModule(m, -2)).ToList()));

        // Global rules match by module in any process: graphics, input and audio libraries get
        // raised priority and an "auto" mask, except nvmessagebus.dll, which goes to the E-cores.
        cfg.GlobalRules.AddRange([
            ByModule("dxgi.dll;d3d11.dll", 1, "auto", "auto"),
            ByModule("d3d12.dll",          1, "auto"),
            ByModule("nvwgf2umx.dll",      2, "auto", "auto"),
            ByModule("igd10iumd64.dll",    1, "auto", "auto"),
            ByModule("reflex.dll;sl.reflex.dll", 15, "auto", "auto", boostOff: true),
            ByModule("nvmessagebus.dll", -2, "ecores"),
            ByModule("xinput1_4.dll;dinput8.dll", 1, "auto", "auto"),
            ByModule("xaudio2_9.dll", 15, "auto", "auto", boostOff: true),
        ]);

        // One herd group puts every app in HerdApps on the background mask.
        cfg.Herds.Add(new HerdGroup(c, HerdApps.ToList()));

        // Everything in AlwaysRespect is passed through, so anti-cheat and ALEA are never
        // suspended or demoted.
        cfg.RespectBackground.AddRange(AlwaysRespect);

        return cfg;
    }

    public static string Save(SessionConfig cfg, string? dir = null, DateTime? now = null) =>
        SaveText(cfg.Write(), dir, now);

    private static string SaveText(string text, string? dir, DateTime? now = null)
    {
        dir ??= Dir;
        var hist = Path.Combine(dir, "history");
        // Creating the history folder also creates dir, so the live file can be written straight
        // after into a folder that may not exist yet.
        Directory.CreateDirectory(hist);
        var path = Path.Combine(dir, "game-session.cfg");
        // The live file is written before the snapshot; if the snapshot write throws, the live
        // file has already changed.
        File.WriteAllText(path, text);
        // The milliseconds in the stamp keep two saves in the same second apart, e.g.
        // 20250101-120000-123. The stamp is local time when no time is given.
        var stamp = (now ?? DateTime.Now).ToString("yyyyMMdd-HHmmss-fff");
        File.WriteAllText(Path.Combine(hist, "game-session-" + stamp + ".cfg"), text);
        return path;
    }

    /// <summary>Every file Generate ever wrote, newest first.</summary>
    public static IReadOnlyList<string> History(string? dir = null)
    {
        var hist = Path.Combine(dir ?? Dir, "history");
        // Newest first only because the fixed-width stamp sorts by name in time order.
        return !Directory.Exists(hist) ? [] :
            Directory.GetFiles(hist, "game-session-*.cfg").OrderByDescending(f => f).ToList();
    }

    /// <summary>
    /// Rolls the live file back to a history copy. The copy is re-snapshotted as a new current
    /// file.
    /// </summary>
    public static string Restore(string historyFile, string? dir = null) =>
        SaveText(File.ReadAllText(historyFile), dir);

    /// <summary>The live file as ProcessLasso sees it, or null if there isn't one or it won't load.</summary>
    public static SessionConfig? LoadCurrent(string? dir = null)
    {
        var path = Path.Combine(dir ?? Dir, "game-session.cfg");
        // Any read or parse failure counts the same as a missing file.
        try { return File.Exists(path) ? SessionConfig.Load(path) : null; }
        catch { return null; }
    }

    /// <summary>
    /// Handed straight through to PL's Respect Background Mode: the display driver container,
    /// capture software, the anti-cheat services and the game's anti-cheat siblings take no CPU
    /// away and are never suspended or demoted.
    /// </summary>
    public static readonly string[] AlwaysRespect = [
        "nvdisplay.container.exe", // NVIDIA display container
        "obs64.exe", // OBS Studio
        "EasyAntiCheat.exe",
        "EasyAntiCheat_EOS.exe",
        "BEService.exe",
        "BEService_x64.exe",
        "BattlEye.exe",
        "FortniteClient-Win64-Shipping_EAC_EOS.exe",
        "FortniteClient-Win64-Shipping_BE.exe",
        "FortniteClient-Win64-Shipping_EAC.exe",
        "AleaClient.exe",
        "AleaService.exe",
    ];

    /// <summary>
    /// Communication, browser and media apps the Herd stage groups onto the background cores
    /// during a session. Conservative named-app list.
    /// </summary>
    public static readonly string[] HerdApps = [
        "discord.exe",
        "chrome.exe",
        "msedge.exe",
        "firefox.exe",
        "brave.exe",
        "opera.exe",
        "spotify.exe",
        "slack.exe",
        "ms-teams.exe",
        "telegram.exe",
        "whatsapp.exe",
    ];

    // Named helpers so Generate reads like a table: type, names, priority, extra columns.
    internal static ThreadRule ByThread(string names, int prio, string? mask = null, string? ideal = null, bool boostOff = false) =>
        new("threaddesc", names.Split(';'), prio, mask, ideal, boostOff);
    internal static ThreadRule ByModule(string names, int prio, string? mask = null, string? ideal = null, bool boostOff = false) =>
        new("module", names.Split(';'), prio, mask, ideal, boostOff);
}
