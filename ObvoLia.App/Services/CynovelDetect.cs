using System.Text.Json;

namespace ObvoLia.App.Services;

/// <summary>What the last check saw: only a Cynovel verdict carries a game the session may act on.</summary>
public sealed record CynovelVerdict(CynovelState State, int? GamePid = null, string? GamePath = null, string Reason = "")
{
    public bool Ok => State == CynovelState.Cynovel;
}

/// <summary>
/// Tells Cynovel Fortnite with ALEA from retail Fortnite, over one process snapshot. Retail runs
/// with its anti-cheat and from Epic's own install folder; Cynovel runs beside ALEA from elsewhere.
/// </summary>
public static class CynovelDetect
{
    /// <summary>The retail anti-cheat (the EasyAntiCheat and BattlEye entries of AlwaysRespect): while any of
    /// these runs, the game is not Cynovel's.</summary>
    public static readonly string[] AntiCheatExes = SessionGenerator.AlwaysRespect[2..^2];

    /// <summary>Cynovel's own anti-cheat (the last two entries of AlwaysRespect), which a Cynovel game runs beside.</summary>
    public static readonly string[] AleaExes = SessionGenerator.AlwaysRespect[^2..];

    /// <summary>Fortnite's install folders from Epic's own manifest; empty when there is none.</summary>
    public static IReadOnlyList<string> EpicFortniteDirs()
    {
        List<string> dirs = [];
        try
        {
            const string dat = @"C:\ProgramData\Epic\UnrealEngineLauncher\LauncherInstalled.dat";
            if (!File.Exists(dat)) return dirs;
            using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(dat));
            foreach (JsonElement item in doc.RootElement.GetProperty("InstallationList").EnumerateArray())
                if (item.TryGetProperty("AppName", out JsonElement app) && app.GetString() == "Fortnite"
                    && item.TryGetProperty("InstallLocation", out JsonElement loc) && loc.GetString() is { Length: > 0 } dir)
                    dirs.Add(dir);
        }
        catch { }
        return dirs;
    }

    /// <summary>True when the exe lies inside one of Epic's Fortnite folders.</summary>
    public static bool IsEpicInstall(string exePath, IReadOnlyList<string> epicDirs) =>
        epicDirs.Select(d => d.TrimEnd('\\', '/')).Any(d => d.Length > 0 && exePath.Length > d.Length
            && exePath.StartsWith(d, StringComparison.OrdinalIgnoreCase) && exePath[d.Length] is '\\' or '/');

    /// <summary>
    /// The verdict for one snapshot. Anti-cheat first, then the game's path (unreadable or Epic's),
    /// then ALEA: only a game past all three is Cynovel's.
    /// </summary>
    public static CynovelVerdict Check(IReadOnlyList<ProcInfo> procs, Func<int, string?> gamePath, IReadOnlyList<string> epicDirs)
    {
        bool Any(IEnumerable<string> names) => procs.Any(p => SessionConfig.Contains(names, p.Name));
        ProcInfo? game = procs.FirstOrDefault(p => p.Name.Equals(SessionGenerator.GameExe, StringComparison.OrdinalIgnoreCase));
        if (game == null) return new(CynovelState.NotRunning, Reason: "Fortnite is not running");
        if (Any(AntiCheatExes))
            return new(CynovelState.AntiCheat, game.Pid, Reason: "retail Fortnite with anti-cheat detected");
        string? path = gamePath(game.Pid);
        if (path == null)
            return new(CynovelState.UnknownPath, game.Pid, Reason: "Fortnite is running but its path could not be read");
        if (IsEpicInstall(path, epicDirs))
            return new(CynovelState.RetailPath, game.Pid, path, "retail Fortnite from Epic's install folder");
        if (!Any(AleaExes))
            return new(CynovelState.NoAlea, game.Pid, path, "Fortnite outside Epic's folder, waiting for ALEA");
        return new(CynovelState.Cynovel, game.Pid, path, "Cynovel Fortnite with ALEA");
    }
}

/// <summary>The Cynovel launcher's processes: Cynovel.exe and the WebView2 processes it hosts.</summary>
public static class CynovelLauncher
{
    public const string LauncherExe = "Cynovel.exe";

    /// <summary>The folders the running launchers were started from.</summary>
    public static IReadOnlyList<string> CynovelDirs(IEnumerable<string> launcherPaths) =>
        launcherPaths.Select(Path.GetDirectoryName).OfType<string>()
            .Where(d => d.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// The launcher itself and the webviews that name it (its exe in --webview-exe-name, or its
    /// folder in the command line); other apps' webviews are left alone.
    /// </summary>
    public static IReadOnlyList<ProcInfo> Targets(IReadOnlyList<ProcInfo> procs, IReadOnlyList<string> dirs) =>
        procs.Where(p => p.Name.Equals(LauncherExe, StringComparison.OrdinalIgnoreCase)
            || (p.Name.Equals("msedgewebview2.exe", StringComparison.OrdinalIgnoreCase) && p.CommandLine is { } cmd
                && (cmd.Contains("--webview-exe-name=" + LauncherExe, StringComparison.OrdinalIgnoreCase)
                    || dirs.Any(d => cmd.Contains(d, StringComparison.OrdinalIgnoreCase)))))
            .ToList();
}
