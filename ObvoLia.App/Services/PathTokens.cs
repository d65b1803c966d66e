using System;
using System.IO;
using System.Linq;
using ObvoLia.Core;
using ObvoLia.Core.Models;

namespace ObvoLia.App.Services;

/// <summary>Resolves {TOKENS} inside a shared tweak's reg paths before it runs.
/// Both real lookups are lazy and cached.</summary>
public static class PathTokens
{
    public const string GpuClassKey = "{GPU_CLASS_KEY}";
    public const string FortniteExe = "{FORTNITE_EXE}";
    private const string ServicesPrefix = @"SYSTEM\CurrentControlSet\Services\";
    private static readonly string[] All = { GpuClassKey, FortniteExe };

    /// <summary>
    /// Each lookup runs at most once per process and a null result is cached too, so a later
    /// install is not seen until restart.
    /// </summary>
    private static readonly Lazy<string?> _gpu = new(ResolveNvidiaClassKey);
    private static readonly Lazy<string?> _fortnite = new(ResolveFortniteExe);

    /// <summary>Test hook: when set, Resolve/ResolveTweak use this instead of real lookups.</summary>
    public static Func<string, string?>? Override { get; set; }

    /// <summary>Real value for one token, or null if this PC can't report one. Nulls never
    /// become empty strings — ResolveTweak turns them into a skipped tweak.</summary>
    public static string? Resolve(string token)
    {
        // The override is asked on every call and bypasses both cached lookups.
        if (Override is not null) return Override(token);
        return token switch
        {
            GpuClassKey => _gpu.Value,
            FortniteExe => _fortnite.Value,
            _ => null,
        };
    }

    /// <summary>True if tweak JSON contains any token.</summary>
    public static bool HasTokens(Tweak t) => All.Any(tok => Json(t).Contains(tok));

    private static string Json(Tweak t) => System.Text.Json.JsonSerializer.Serialize(t, CatalogLoader.Options);

    /// <summary>Gathers every token's value across detect AND apply; if ANY is
    /// null/unavailable, returns null (the tweak is skipped). All-or-nothing — never journal a
    /// half-resolved tweak.</summary>
    public static Tweak? ResolveTweak(Tweak t)
    {
        // First gate service actions by service existence: some services
        // exist only on some Windows versions.
        if (IsServiceGated(t))
        {
            var gated = GateServices(t);
            if (gated is null) return null;
            t = gated;
        }
        var json = Json(t);
        // With no tokens, the same instance comes back, either the caller's or the gated copy.
        if (!All.Any(json.Contains)) return t;

        foreach (var tok in All.Where(json.Contains))
        {
            var v = Resolve(tok);
            // One unavailable token skips the whole tweak; nothing partly replaced is returned.
            if (v is null) return null;
            // JSON-escape the value: a username or path with `"` or `\` would
            // otherwise corrupt the block JSON and throw out of deserialize.
            var esc = System.Text.Json.JsonSerializer.Serialize(v);
            // Serialize returns a quoted JSON string; slicing drops the quotes and keeps the
            // escapes, e.g. C:\Games becomes C:\\Games.
            var escaped = esc[1..^1];
            // Every occurrence of the token is replaced.
            json = json.Replace(tok, escaped);
        }
        return System.Text.Json.JsonSerializer.Deserialize<Tweak>(json, CatalogLoader.Options);
    }

    /// <summary>True when the tweak's extra data sets "serviceGated" to true.</summary>
    public static bool IsServiceGated(Tweak t) =>
        t.Extra is not null && t.Extra.TryGetValue("serviceGated", out var v) && v.ValueKind == System.Text.Json.JsonValueKind.True;

    /// <summary>Test hook: when set, service probes go through it instead of the registry.</summary>
    public static Func<string, bool>? ServiceExistsOverride { get; set; }

    /// <summary>The service a reg action targets (HKLM services keys only).</summary>
    public static string? ServiceOf(ActionSpec a)
    {
        if (a.Type != "reg" || !string.Equals(a.Hive, "HKLM", StringComparison.OrdinalIgnoreCase)) return null;
        if (a.Path is null || !a.Path.StartsWith(ServicesPrefix, StringComparison.OrdinalIgnoreCase)) return null;
        // Only the first path segment after the prefix names the service, e.g.
        // ...\Services\Foo\Parameters gives Foo.
        return a.Path[ServicesPrefix.Length..].Split('\\')[0];
    }

    private static bool ServiceExists(string name)
    {
        if (ServiceExistsOverride is not null) return ServiceExistsOverride(name);
        // Any registry error counts as the service being absent.
        try { using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(ServicesPrefix + name); return k is not null; }
        catch { return false; }
    }

    /// <summary>Keep only actions whose services exist here. Returns null when no
    /// detect action is left, or when the tweak had service apply actions and none
    /// of them is left.</summary>
    public static Tweak? GateServices(Tweak t)
    {
        // Actions that do not target a service key are always kept.
        bool Keep(ActionSpec a) => ServiceOf(a) is not { } s || ServiceExists(s);
        var apply = t.Apply.Where(Keep).ToList();
        var detect = t.Detect.Where(Keep).ToList();
        // Null when no detect action survives, or when service apply actions existed and all were
        // dropped; a tweak without service apply actions is never dropped for its apply list.
        if (detect.Count == 0
            || (t.Apply.Any(a => ServiceOf(a) is not null) && !apply.Any(a => ServiceOf(a) is not null)))
            return null;

        // Copy the tweak through JSON, then swap in the kept actions.
        var rebuilt = System.Text.Json.JsonSerializer.Deserialize<Tweak>(Json(t), CatalogLoader.Options)!;
        rebuilt.Apply = apply;
        rebuilt.Detect = detect;
        return rebuilt;
    }

    private static string? ResolveNvidiaClassKey()
    {
        try
        {
            using var s = new System.Management.ManagementObjectSearcher("SELECT PNPDeviceID FROM Win32_VideoController");
            using var results = s.Get();
            foreach (var mo in results)
            {
                using var held = mo;
                var pnp = mo["PNPDeviceID"]?.ToString();
                // Controllers with any other PNP prefix are skipped.
                if (pnp is null || !pnp.StartsWith(@"PCI\VEN_10DE", StringComparison.OrdinalIgnoreCase)) continue;
                using var dev = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\" + pnp);
                var driver = dev?.GetValue("Driver") as string;
                if (driver is not null && driver.StartsWith("{4d36e968", StringComparison.OrdinalIgnoreCase))
                    return @"SYSTEM\CurrentControlSet\Control\Class\" + driver;
            }
        }
        catch { }
        return null;
    }

    /// <summary>Epic's own manifest: InstallationList[AppName=="Fortnite"].InstallLocation.</summary>
    private static string? ResolveFortniteExe()
    {
        try
        {
            const string dat = @"C:\ProgramData\Epic\UnrealEngineLauncher\LauncherInstalled.dat";
            if (!File.Exists(dat)) return null;
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(dat));
            // A missing InstallationList throws here and ends in null.
            foreach (var item in doc.RootElement.GetProperty("InstallationList").EnumerateArray())
            {
                if (!item.TryGetProperty("AppName", out var app) || app.GetString() != "Fortnite") continue;
                if (!item.TryGetProperty("InstallLocation", out var loc)) continue;
                var dir = loc.GetString();
                if (dir is null) continue;
                var exe = Path.Combine(dir, @"FortniteGame\Binaries\Win64\FortniteClient-Win64-Shipping.exe");
                // The first Fortnite entry whose executable actually exists wins; entries without
                // it are skipped.
                if (File.Exists(exe)) return exe;
            }
        }
        catch { }
        return null;
    }
}
