namespace ObvoLia.App.Services;

/// <summary>The last gate before a process may be suspended. Pure lists and name checks, kept out of the session loop
/// so the rule that decides whether the app may freeze your processes is testable.</summary>
public static class SessionGuard
{
    /// <summary>System processes are never suspended whatever the config says. A mis-typed config must not be able to
    /// freeze the kernel's, csrss's or the WDDM service's.</summary>
    public static readonly string[] Critical = { "System", "Idle", "Registry", "Secure System", "MemCompression",
        "smss.exe", "csrss.exe", "wininit.exe", "winlogon.exe", "services.exe", "lsass.exe", "lsaiso.exe",
        "fontdrvhost.exe", "LsaIso.exe" };

    /// <summary>Never suspended: the ability to Alt+Tab out and the audio path (a frozen audiodg is a dead sound card).</summary>
    public static readonly string[] NeverSuspendExtra = { "dwm.exe", "explorer.exe", "audiodg.exe", "ctfmon.exe",
        "sihost.exe", "svchost.exe", "conhost.exe", "taskmgr.exe", "MsMpEng.exe", "NisSrv.exe",
        "SecurityHealthService.exe", "spoolsv.exe", "WUDFHost.exe", "dllhost.exe", "ObvoLia.exe", "ObvoLia.App.exe" };

    /// <summary>Foreground, window and input owners. A frozen DWM is a dead desktop; a frozen input broker is a dead keyboard.</summary>
    public static readonly string[] ShellAndInput = { "explorer.exe", "dwm.exe", "sihost.exe", "ShellExperienceHost.exe",
        "StartMenuExperienceHost.exe", "SearchHost.exe", "TextInputHost.exe", "ctfmon.exe", "audiodg.exe",
        "ApplicationFrameHost.exe", "LockApp.exe", "ShellHost.exe" };

    /// <summary>Name prefixes. Covers versioned exes (ExitLagger.exe, OpenVPN ...), so case-insensitive prefix matching.</summary>
    public static readonly string[] NetworkToolPrefixes = { "ExitLag", "wtfast", "NoPing", "mudfish", "GearUP", "LagoFast", "Haste", "Outfox",
        "openvpn", "wireguard", "tailscale", "ZeroTier", "Speedify", "NordVPN", "ProtonVPN", "expressvpn", "Surfshark", "Cloudflare WARP", "warp-svc" };

    /// <summary>
    /// Whole-name comparison, case-insensitive; compare NetworkTool, which matches prefixes.
    /// </summary>
    private static bool In(IEnumerable<string> list, string name) => list.Any(x => x.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Prefix matching also catches unrelated names that begin with a listed prefix, for example
    /// anything starting with "Haste".
    /// </summary>
    public static bool NetworkTool(string name) => NetworkToolPrefixes.Any(p => name.StartsWith(p, StringComparison.OrdinalIgnoreCase));

    /// <summary>True when this name may never be suspended, regardless of what the config lists.</summary>
    public static bool Respected(string name, SessionConfig cfg) =>
        In(Critical, name) || In(ShellAndInput, name) || NetworkTool(name)
        || In(SessionGenerator.AlwaysRespect, name) || In(CynovelDetect.AntiCheatExes, name) || In(CynovelDetect.AleaExes, name)
        || In(cfg.Games, name) || In(cfg.RespectBackground, name)
        || name.Equals(SessionGenerator.GameExe, StringComparison.OrdinalIgnoreCase);

    /// <summary>The final gate, applied to a configured suspend name. False for anything load bearing or this app itself.</summary>
    public static bool MaySuspend(string name, SessionConfig cfg) => !Respected(name, cfg) && !In(NeverSuspendExtra, name);

    /// <summary>The suspend list with nothing load bearing in it. One place the guarantee lives, so a mis-typed config cannot override it.</summary>
    public static IReadOnlyList<string> SuspendList(SessionConfig cfg) => cfg.ProcessesToSuspend.Where(n => MaySuspend(n, cfg)).ToList();
}
