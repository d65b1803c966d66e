using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using ObvoLia.Core.Models;

namespace ObvoLia.App.Services;

/// <summary>
/// Every way Windows launches something at sign-in, shown in one list with plain-English advice
/// on which entries are worth turning off and which ones will quietly break another tweak if you do.
/// </summary>
public static class StartupApps
{
    private const string Approved = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";

    /// <summary>The stable identity of one startup entry, for your-values/baseline bookkeeping. Name alone is not
    /// unique: the same value name can appear in several Run keys.</summary>
    public static string JournalKey(string kind, string scope, string name)
        => "startup:" + kind + ':' + scope + ':' + name;

    /// <summary>StartupApproved value: byte 0 is 2 when enabled and 3 when disabled; a disabled entry carries the
    /// time it was switched off as a FILETIME in bytes 4..11 (now, unless a time is given).</summary>
    public static byte[] ApprovedBytes(bool enabled, DateTime? whenUtc = null)
    {
        var bytes = new byte[12];
        bytes[0] = enabled ? (byte)2 : (byte)3;
        // The FILETIME is little-endian on x86/x64, so it lands in bytes 4..11 exactly as Windows
        // writes it. Bytes 1..3 stay zero, and an enabled entry leaves all eleven trailing bytes
        // zero.
        if (!enabled) BitConverter.GetBytes((whenUtc ?? DateTime.UtcNow).ToFileTimeUtc()).CopyTo(bytes, 4);
        return bytes;
    }

    /// <summary>
    /// Only bit 0 of byte 0 is tested, so 2 reads as enabled and 3 as disabled. A missing value or
    /// a zero-length value counts as enabled, because an entry with no StartupApproved record still
    /// runs.
    /// </summary>
    public static bool ApprovedEnabled(byte[]? value) => value is not { Length: > 0 } || (value[0] & 1) == 0;

    /// <summary>
    /// Both HKLM Run scopes share the HKLM hive and differ only in the key name. The 32-bit Run
    /// entries are tracked under Run32, not under a WOW6432Node path.
    /// </summary>
    public static (string Hive, string Path) ApprovedKey(string kind, string scope) => (kind, scope) switch
    {
        ("run", "HKCU") => ("HKCU", Approved + "Run"),
        ("run", "HKLM") => ("HKLM", Approved + "Run"),
        ("run", "HKLM32") => ("HKLM", Approved + "Run32"),
        ("folder", "user") => ("HKCU", Approved + "StartupFolder"),
        ("folder", "common") => ("HKLM", Approved + "StartupFolder"),
        _ => throw new ArgumentException($"{kind}/{scope} has no StartupApproved key"),
    };

    // Run and Startup-folder entries are switched in StartupApproved, services through their Start value,
    // scheduled tasks through schtasks.
    public static IReadOnlyList<ActionSpec> Actions(StartupItem i, bool enable) => i.Kind switch
    {
        "run" or "folder" => [new ActionSpec { Type = "reg", Hive = ApprovedKey(i.Kind, i.Scope).Hive, Path = ApprovedKey(i.Kind, i.Scope).Path, Name = i.Name, ValueType = "Binary", Value = JsonSerializer.SerializeToElement(Convert.ToBase64String(ApprovedBytes(enable))) }],
        "service" => [new ActionSpec { Type = "reg", Hive = "HKLM", Path = @"SYSTEM\CurrentControlSet\Services\" + i.Name, Name = "Start", ValueType = "DWord", Value = JsonSerializer.SerializeToElement(enable ? 2 : 3) }],
        "task" => [new ActionSpec { Type = "cmd", Exe = "schtasks.exe", Args = "/Change /TN \"" + TaskPath(i) + "\" " + (enable ? "/Enable" : "/Disable") }],
        _ => throw new ArgumentException(i.Kind),
    };

    /// <summary>A task's scheduler folder and name: "\OneDrive" + "OneDrive Standalone Update Task-S-1-5-21".</summary>
    public static string TaskPath(StartupItem i) => i.Scope.TrimEnd('\\') + "\\" + i.Name;

    /// <summary>The executable path out of a Run command line: expands environment variables and strips the quotes
    /// and any arguments, so the existence check and the publisher lookup resolve to a real file. Returns null for an
    /// empty command or an unclosed quote.</summary>
    public static string? ExePath(string? command)
    {
        if (string.IsNullOrWhiteSpace(command)) return null;
        var expanded = Environment.ExpandEnvironmentVariables(command.Trim());
        if (expanded.StartsWith('"'))
        {
            // The search starts at index 1 so the opening quote is not found again. A result of 1
            // means an empty pair of quotes (""), so only closeQuote > 1 yields a path.
            var closeQuote = expanded.IndexOf('"', 1);
            return closeQuote > 1 ? expanded[1..closeQuote] : null;
        }
        // Without quotes, a path with spaces like C:\Program Files\App\app.exe -min is cut just
        // after ".exe" (exeAt + 4). A command with no ".exe" falls back to the first
        // space-separated token.
        var exeAt = expanded.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        return exeAt > 0 ? expanded[..(exeAt + 4)] : expanded.Split(' ')[0];
    }

    /// <summary>
    /// Plain-English read of what the entry does, and whether is safe to switch off.
    /// Matched on the entry's own name and command so any copy of the app is recognised, not just the usual path.
    /// </summary>
    public static StartupAdvice Advise(string name, string command, string description)
    {
        // Name and command are joined, so a fragment can match either one. The table is checked in
        // order and the first hit wins.
        var hay = (name + " " + command).ToLowerInvariant();
        // Order matters. The broad "update" and "updater" fragments sit after the specific apps so
        // that, say, a Discord updater is still advised as Discord. Likewise "radeon" would match
        // "radeonsoftware" either way.
        foreach (var (keys, does, stops, keep) in Known)
            if (keys.Any(hay.Contains)) return new StartupAdvice(does, stops, keep);

        // For an unknown entry, Keep is false, so it sorts among the switch-off candidates. The
        // supplied description, or else the file's version-info description, stands in for "what
        // it does".
        return new StartupAdvice(
            string.IsNullOrWhiteSpace(description) ? name + " starting with Windows" : description,
            name + " stops doing something you relied on right after sign-in", false);
    }

    // name fragments · what it does · what breaks if you disable it · keep it?
    private static readonly (string[], string, string, bool)[] Known =
    [
        (["securityhealth"], "Windows Security tray icon (your antivirus status)", "you want the shield icon and its alerts back", true),
        (["rtkaud", "realtek audio", "rtkngui"], "Realtek audio service (jack detection, audio console)", "headphone or mic jacks stop switching automatically", true),
        (["nvdisplay.container", "nvcontainer"], "NVIDIA display container: the NVIDIA Control Panel needs it", "the NVIDIA Control Panel will not open", true),
        (["easyanticheat", "beservice", "vgc.exe", "vgtray", "vanguard", "faceit"], "Anti-cheat service: games that use it will not launch without it", "a game refuses to start or says anti-cheat is missing", true),
        (["synaptics", "syntp", "etdctrl", "elantech"], "Touchpad driver helper (gestures, palm rejection)", "touchpad gestures or scrolling stop working", true),

        (["discord"], "Discord opening at sign-in", "you want Discord already running when you sit down", false),
        (["steam"], "Steam client at sign-in (background game updates)", "you want games updated before you launch them", false),
        (["epicgameslauncher", "epic games"], "Epic Games Launcher at sign-in (Fortnite updates)", "you want Fortnite patches downloaded before you open the launcher", false),
        (["onedrive"], "OneDrive file sync", "your files stop syncing to OneDrive", false),
        (["teams"], "Microsoft Teams at sign-in", "you miss Teams calls or chats right after boot", false),
        (["spotify"], "Spotify at sign-in", "you want Spotify open as soon as you log in", false),
        (["razer", "synapse"], "Razer Synapse (device profiles, lighting)", "mouse DPI, polling or lighting stop applying at boot (onboard-memory profiles work without it)", false),
        (["lghub", "logitech g hub"], "Logitech G HUB (device profiles, lighting)", "mouse or keyboard profiles stop applying at boot (onboard-memory profiles work without it)", false),
        (["icue", "corsair"], "Corsair iCUE (lighting, fan curves)", "RGB or fan curves stop applying at boot", false),
        (["steelseries"], "SteelSeries GG (device profiles)", "SteelSeries device settings stop applying at boot", false),
        (["msiafterburner", "rtss", "rivatuner"], "MSI Afterburner / RivaTuner (overclock, fan curve, frame limiter)", "your GPU fan curve, overclock or frame limiter stops applying at boot", false),
        (["hwinfo"], "HWiNFO sensors", "the Monitor CPU temperature tile goes blank (it reads HWiNFO)", false),
        (["wallpaper"], "Wallpaper Engine", "your animated wallpaper is gone after boot", false),

        (["googleupdate", "edgeupdate", "updater", "update"], "Auto-updater", "the app stops updating itself (it still updates when you open it)", false),
        (["adobe", "creative cloud"], "Adobe background service", "Adobe apps ask you to sign in again or stop syncing", false),
        (["radeonsoftware", "amdrsserv", "radeon"], "AMD Radeon Software", "Radeon settings or profiles stop applying at boot", false),
        (["igfx", "igcc", "intel graphics"], "Intel graphics tray / command center", "Intel display hotkeys or the tray menu go missing", false),
        (["msedge"], "Microsoft Edge startup boost / auto launch", "Edge feels slower to open the first time", false),
    ];

    private static StartupItem Item(string kind, string scope, string name, string command, string location,
        bool enabled, string? description = null)
    {
        // The path is resolved once and shared by the publisher lookup and the description lookup.
        var exe = ExePath(command);
        return new StartupItem(kind, scope, name, command, location, Publisher(exe), enabled,
            Advise(name, command, string.IsNullOrEmpty(description) ? Description(exe) : description));
    }

    /// <summary>Company on the executable's version info, e.g. "Microsoft Corporation".</summary>
    private static string Publisher(string? exe)
    {
        // A missing file or unreadable version info yields an empty publisher rather than an
        // exception, so one broken entry cannot abort the whole listing.
        try { return exe is not null && File.Exists(exe) ? FileVersionInfo.GetVersionInfo(exe).CompanyName?.Trim() ?? "" : ""; }
        catch { return ""; }
    }

    /// <summary>Product description from the executable's version info; the raw name is rarely a sentence.</summary>
    private static string Description(string? exe)
    {
        try { return exe is not null && File.Exists(exe) ? FileVersionInfo.GetVersionInfo(exe).FileDescription?.Trim() ?? "" : ""; }
        catch { return ""; }
    }

    public static IReadOnlyList<StartupItem> Read(ISet<string> ownedKeys)
    {
        var found = new List<StartupItem>();
        // Each source is tried separately, so a failure in one still returns the others. Items
        // already yielded before an exception partway through an iterator are lost, because
        // AddRange gets nothing back.
        try { found.AddRange(RunKeys()); } catch { /* a missing hive just yields nothing */ }
        try { found.AddRange(Folders()); } catch { }
        try { found.AddRange(Tasks()); } catch { }
        try { found.AddRange(Services(ownedKeys)); } catch { }
        // OrderBy on a bool puts false first, so entries advised as safe to switch off lead the
        // list. Ties are broken by kind, with services last, then by name case-insensitively.
        return found.OrderBy(i => i.Advice.Keep).ThenBy(i => i.Kind switch { "run" => 0, "folder" => 1, "task" => 2, _ => 3 }).ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static byte[]? ApprovedValue(string kind, string scope, string name)
    {
        var (hive, path) = ApprovedKey(kind, scope);
        // The default registry view is opened here, which for a 64-bit process is the 64-bit view.
        // The HKLM32 scope is told apart only by the Run32 key name.
        using var key = (hive == "HKCU" ? Registry.CurrentUser : Registry.LocalMachine).OpenSubKey(path);
        return key?.GetValue(name) as byte[];
    }

    private static IEnumerable<StartupItem> RunKeys()
    {
        // HKCU and HKLM Run, plus the 32-bit view of HKLM Run.
        foreach (var (scope, hive, t, label) in new[] {
            ("HKCU", RegistryHive.CurrentUser, RegistryView.Registry64, @"HKCU\...\Run"),
            ("HKLM", RegistryHive.LocalMachine, RegistryView.Registry64, @"HKLM\...\Run"),
            ("HKLM32", RegistryHive.LocalMachine, RegistryView.Registry32, @"HKLM\WOW6432Node\...\Run") })
        {
            // OpenBaseKey with an explicit view is what reaches WOW6432Node. Plain
            // Registry.LocalMachine from a 64-bit process would read the 64-bit Run key twice.
            using var root = RegistryKey.OpenBaseKey(hive, t);
            using var k = root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            if (k is null) continue;
            // The empty name is the key's default value, which Windows does not launch, so it is
            // skipped.
            foreach (var name in k.GetValueNames().Where(n => n.Length > 0))
                yield return Item("run", scope, name, k.GetValue(name)?.ToString() ?? "", label, ApprovedEnabled(ApprovedValue("run", scope, name)));
        }
    }

    private static IEnumerable<StartupItem> Folders()
    {
        foreach (var (scope, dir) in new[] { ("user", Environment.GetFolderPath(Environment.SpecialFolder.Startup)), ("common", Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup)) })
        {
            if (!Directory.Exists(dir)) continue;
            // desktop.ini is the folder's own Explorer settings file, not something that launches.
            foreach (var file in Directory.GetFiles(dir).Where(f => !Path.GetFileName(f).Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)))
            {
                var name = Path.GetFileName(file);
                yield return Item("folder", scope, name, ShortcutTarget(file) ?? file, scope == "user" ? "Startup folder (you)" : "Startup folder (all users)", ApprovedEnabled(ApprovedValue("folder", scope, name)));
            }
        }
    }

    private static string? ShortcutTarget(string file)
    {
        if (!file.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)) return null;
        try // where WScript.Shell fails, the entry just shows the shortcut file itself
        {
            dynamic? shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!);
            dynamic? s = shell!.CreateShortcut(file);
            string target = s!.TargetPath;
            string args = s.Arguments;
            // The target is quoted so ExePath can split it back out even when it contains spaces.
            // Trim removes the trailing space left when there are no arguments.
            return string.IsNullOrEmpty(target) ? null : $"\"{target}\" {args}".Trim();
        }
        catch { return null; }
    }

    private static IEnumerable<StartupItem> Tasks()
    {
        var found = new List<StartupItem>();
        // Connect() with no arguments attaches to the local scheduler as the current user.
        dynamic service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service")!)!;
        service.Connect();
        void Walk(dynamic folder)
        {
            string path = folder.Path;
            // Microsoft's own maintenance triggers (every Defender scan, usage telemetry) are on every machine and not user startup
            if (path.StartsWith(@"\Microsoft", StringComparison.OrdinalIgnoreCase))
                return;
            // GetTasks(1) includes hidden tasks, which many auto-starters register.
            foreach (var t in folder.GetTasks(1))
            {
                try
                {
                    // logon / boot triggers are what actually runs something at sign-in
                    var logonTriggers = false;
                    // Trigger types 8 and 9 are checked. An entry qualifies if any single trigger
                    // matches, even when it also has other triggers.
                    foreach (var tr in t.Definition.Triggers) if ((int)tr.Type is 8 or 9) logonTriggers = true;
                    if (!logonTriggers) continue;
                    var cmd = "";
                    foreach (var a in t.Definition.Actions)
                        if ((int)a.Type == 0) { cmd = ("\"" + (string)a.Path + "\" " + (string)a.Arguments).Trim(); break; }
                    // the app's own tasks are not startup software
                    if (((string)t.Name).StartsWith("ObvoLia", StringComparison.OrdinalIgnoreCase)) continue;
                    var exe = ExePath(cmd);
                    // Tasks whose program lives under the Windows folder are skipped, like the
                    // \Microsoft folder above.
                    if (exe is not null && exe.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.Windows), StringComparison.OrdinalIgnoreCase)) continue;
                    string def = t.Definition.RegistrationInfo.Description ?? "";
                    // Long descriptions are cut to 140 characters plus an ellipsis. The task's
                    // folder path is the scope, so TaskPath can rebuild the full name.
                    found.Add(Item("task", path, (string)t.Name, cmd, "Task Scheduler " + path, (bool)t.Enabled, def.Length > 140 ? def[..140] + "…" : def));
                }
                catch { }
            }
            // GetFolders(0) lists subfolders, and the recursion stops at any folder under
            // \Microsoft.
            foreach (var sub in folder.GetFolders(0)) Walk(sub);
        }
        Walk(service.GetFolder(@"\"));
        return found;
    }

    private static IEnumerable<StartupItem> Services(ISet<string> ownedKeys)
    {
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        using var searcher = new System.Management.ManagementObjectSearcher(
            "SELECT Name, DisplayName, PathName, Description, StartMode FROM Win32_Service WHERE StartMode='Auto' OR StartMode='Manual'");
        using var results = searcher.Get();
        foreach (System.Management.ManagementObject svc in results)
        {
            using var held = svc;
            var name = svc["Name"]?.ToString() ?? "";
            var auto = svc["StartMode"]?.ToString() == "Auto";
            // auto-start services, plus Manual ones whose switch-off is on record
            if (!auto && !ownedKeys.Contains(JournalKey("service", name, name))) continue;
            var command = svc["PathName"]?.ToString() ?? "";
            var exe = ExePath(command);
            // Windows' and Microsoft's own services are not startup software
            if (exe is null || exe.StartsWith(windows, StringComparison.OrdinalIgnoreCase)) continue;
            // Microsoft-published services outside the Windows folder are excluded as well.
            // Publisher reads version info, so a service with no readable file is kept.
            if (Publisher(exe).StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase)) continue;
            var display = svc["DisplayName"]?.ToString() ?? name;
            // Enabled means Auto. A Manual service shown here is always reported as switched off.
            yield return Item("service", name, name, command, "Service · " + display, auto, svc["Description"]?.ToString());
        }
    }
}
