using System.Diagnostics;
using System.Management;
using System.Text;
using System.Text.Json;
using ObvoLia.Core.Models;

namespace ObvoLia.Core.Executors;

/// <summary>
/// Patches Fortnite's GameUserSettings.ini: the action's Value maps each section to its managed
/// keys. The file is backed up first and every key is journaled with the value it had, so revert
/// puts back exactly what was there and never touches the other settings.
/// </summary>
public sealed class IniExecutor : IActionExecutor
{
    public IEnumerable<string> Types => ["ini"];

    /// <summary>A managed value of "auto" is the frame cap taken from this PC's display.</summary>
    public const string Auto = "auto";

    /// <summary>The game's settings file, or null when Fortnite has not run on this account.</summary>
    public static string? FindIniPath()
    {
        var ini = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FortniteGame", "Saved", "Config", "WindowsClient", "GameUserSettings.ini");
        return File.Exists(ini) ? ini : null;
    }

    /// <summary>The frame cap matching the display: the highest current refresh rate any video
    /// controller reports.</summary>
    public static int AutoFrameCap()
    {
        int hz = 0;
        using var s = new ManagementObjectSearcher("SELECT CurrentRefreshRate FROM Win32_VideoController");
        foreach (var mo in s.Get())
            if (mo["CurrentRefreshRate"] is uint r && r > hz) hz = (int)r;
        return hz > 0 ? hz : throw new InvalidOperationException("no display refresh rate reported");
    }

    /// <summary>Section to key to value, with "auto" resolved to the frame cap Unreal writes
    /// (e.g. 240.000000).</summary>
    public static List<(string Section, string Key, string Value)> Managed(JsonElement value) =>
        value.EnumerateObject().SelectMany(sec => sec.Value.EnumerateObject().Select(k =>
            (sec.Name, k.Name, k.Value.GetString() == Auto
                ? AutoFrameCap().ToString("0.000000", System.Globalization.CultureInfo.InvariantCulture)
                : k.Value.GetString() ?? ""))).ToList();

    public void Apply(string tweakId, ActionSpec a, ExecContext ctx)
    {
        var ini = FindIniPath() ?? throw new FileNotFoundException("GameUserSettings.ini not found (run Fortnite once)");
        var (keys, backup) = WriteKeys(ctx.Journal, tweakId, ini, Managed(a.Value!.Value));
        ctx.Narrate($"  {Path.GetFileName(ini)} · {keys} key(s) · backup {Path.GetFileName(backup)}");
    }

    /// <summary>Backs the file up, then journals and writes each key that differs. Returns how
    /// many keys were written and the backup's path.</summary>
    public static (int Keys, string Backup) WriteKeys(Journal journal, string tweakId, string ini,
        IEnumerable<(string Section, string Key, string Value)> keys)
    {
        Paths.EnsureAll();
        var backup = Path.Combine(Paths.Backups, $"{Path.GetFileNameWithoutExtension(ini)}-{DateTime.Now:yyyyMMdd-HHmmss}.ini");
        File.Copy(ini, backup, true);
        int n = 0;
        foreach (var (section, key, value) in keys)
        {
            var prior = Get(ini, section, key);
            if (prior == value) continue;
            journal.WriteThrough(new JournalEntry
            {
                Kind = "write", TweakId = tweakId, Action = "ini", File = ini, Section = section, Name = key,
                Pre = new RegPre { Existed = prior is not null, Value = prior is null ? null : JsonSerializer.SerializeToElement(prior) },
                Post = JsonSerializer.SerializeToElement(value),
            }, () => Set(ini, section, key, value));
            n++;
        }
        return (n, backup);
    }

    public void Revert(JournalEntry w, ExecContext ctx)
    {
        Set(w.File!, w.Section!, w.Name!, w.Pre!.Existed ? w.Pre.Value!.Value.GetString() : null);
        ctx.Narrate($"restored: ini [{w.Section}] {w.Name}");
    }

    /// <summary>Detect: every managed key already holds its value.</summary>
    public static bool IsApplied(ActionSpec d) =>
        FindIniPath() is { } ini && Managed(d.Value!.Value).All(k => string.Equals(Get(ini, k.Section, k.Key), k.Value, StringComparison.OrdinalIgnoreCase));

    /// <summary>The game is open: its config must not be patched under it.</summary>
    public static bool GameRunning(params string[] names)
    {
        foreach (var name in names)
        {
            var ps = Process.GetProcessesByName(name);
            foreach (var p in ps) p.Dispose();
            if (ps.Length > 0) return true;
        }
        return false;
    }

    private static (List<string> Lines, Encoding Encoding) Read(string ini)
    {
        using var r = new StreamReader(ini, Encoding.UTF8, true);
        var lines = new List<string>();
        while (r.ReadLine() is { } l) lines.Add(l);
        return (lines, r.CurrentEncoding);
    }

    /// <summary>Index of the key's line inside [section], and of the section's header (-1 when absent).</summary>
    private static (int Header, int Key) Find(List<string> lines, string section, string key)
    {
        int header = -1;
        for (int i = 0; i < lines.Count; i++)
        {
            var t = lines[i].Trim();
            if (t.StartsWith('[')) { if (header >= 0) break; if (t == "[" + section + "]") header = i; continue; }
            if (header >= 0 && t.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase)) return (header, i);
        }
        return (header, -1);
    }

    public static string? Get(string ini, string section, string key)
    {
        var (lines, _) = Read(ini);
        var (_, k) = Find(lines, section, key);
        return k < 0 ? null : lines[k][(lines[k].IndexOf('=') + 1)..].Trim();
    }

    /// <summary>Sets key=value in [section] (added at the section's end, or with a new section);
    /// a null value removes the key.</summary>
    public static void Set(string ini, string section, string key, string? value)
    {
        var (lines, enc) = Read(ini);
        var (header, k) = Find(lines, section, key);
        if (value is null) { if (k >= 0) lines.RemoveAt(k); }
        else if (k >= 0) lines[k] = key + "=" + value;
        else if (header < 0) { lines.Add("[" + section + "]"); lines.Add(key + "=" + value); }
        else
        {
            int end = header + 1;
            while (end < lines.Count && !lines[end].TrimStart().StartsWith('[')) end++;
            // Blank lines that close the section stay after the new key.
            while (end > header + 1 && lines[end - 1].Trim().Length == 0) end--;
            lines.Insert(end, key + "=" + value);
        }
        File.WriteAllLines(ini, lines, enc);
    }
}
