/*
 * Reads an INI-like text into ordered in-memory lists, lets callers query and edit them, and
 * writes them back out. Parse walks the text line by line and tracks the current section name.
 * Each line goes to one of several places: the Settings or cpu key/value lists, one of the name
 * lists, a herd group, a per-process rule list, or the shared rule list. The lookup helpers match
 * keys case-insensitively and return the first match. Write emits the sections in a fixed order,
 * not the order they had in the input, but keeps the order of entries within each section.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace ObvoLia.App.Services;

/// <summary>
/// Order-preserving configuration file: [Settings] and [cpu] key=value lines, the plain name lists,
/// per-process sections holding thread/module rules, [rules] holding shared rule lines,
/// and mask sections such as [0x1F88] or [ecores] listing process names. Comment lines (; // #) are skipped.
/// </summary>
public sealed class SessionConfig
{
    public List<KeyValuePair<string, string>> Settings { get; } = [];
    public List<KeyValuePair<string, string>> Cpu { get; } = [];
    public List<string> Games { get; } = [];
    public List<string> High { get; } = [];
    public List<string> GpuHigh { get; } = [];
    public List<string> DisableBoost { get; } = [];
    public List<string> RespectBackground { get; } = [];
    public List<string> ProcessesToSuspend { get; } = [];
    public List<string> NormalizePrioritiesExclusions { get; } = [];
    /// <summary>Per-process sections holding threaddesc/module rule lines.</summary>
    public List<KeyValuePair<string, List<ThreadRule>>> ExeRules { get; } = [];
    /// <summary>Rule lines under [rules].</summary>
    public List<ThreadRule> GlobalRules { get; } = [];
    public List<HerdGroup> Herds { get; } = [];
    /// <summary>
    /// Holds the comment text with its leading "//" removed; Write puts "// " back in front of each
    /// entry.
    /// </summary>
    public List<string> Header { get; } = [];

    /// <summary>
    /// Returns null when the key is absent, because FirstOrDefault on a missing key yields a
    /// default pair whose Value is null. With duplicate keys, the first one wins.
    /// </summary>
    public string? Setting(string key) =>
        Settings.FirstOrDefault(kv => kv.Key.Equals(key, StringComparison.OrdinalIgnoreCase)).Value;

    /// <summary>
    /// Only "true" (in any case) or "1" count as on. Any other value that is present, such as
    /// "yes", gives false rather than the fallback; the fallback applies only when the key is
    /// missing.
    /// </summary>
    public bool Flag(string key, bool fallback = false) => Setting(key) is { } v
        ? v.Trim().Equals("true", StringComparison.OrdinalIgnoreCase) || v.Trim() == "1"
        : fallback;

    /// <summary>
    /// A missing key or a non-integer value gives the fallback; for example " 12 " trims and parses
    /// to 12.
    /// </summary>
    public int Int(string key, int fallback) =>
        int.TryParse(Setting(key)?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : fallback;

    public void Set(string key, string value)
    {
        // An existing key keeps its position and its original casing and only gets the new value.
        // A new key is appended, so Write places it last in [Settings].
        int i = Settings.FindIndex(kv => kv.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
        if (i >= 0) Settings[i] = new(Settings[i].Key, value);
        else Settings.Add(new(key, value));
    }

    public void SetFlag(string key, bool on) => Set(key, on ? "true" : "false");

    public string? CpuValue(string key) =>
        Cpu.FirstOrDefault(kv => kv.Key.Equals(key, StringComparison.OrdinalIgnoreCase)).Value;

    public int CpuInt(string key, int fallback) =>
        int.TryParse(CpuValue(key)?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : fallback;

    /// <summary>
    /// Bad entries and negative entries are dropped, so "2, 4,x,-3,6" gives [2, 4, 6]. A missing
    /// key gives an empty list.
    /// </summary>
    public IReadOnlyList<int> CpuList(string key) =>
        (CpuValue(key) ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(s => int.TryParse(s, out int n) ? n : -1).Where(n => n >= 0).ToList();

    /// <summary>auto_boost_hot=min, &lt;priority&gt;[, disableboost]</summary>
    public (int MinTemp, int Priority, bool DisableBoost)? AutoBoostHot
    {
        get
        {
            // Returns null when the key is missing. For example "70, <-15>, disableboost" gives
            // (70, -15, true). The temperature must be greater than 0 and the priority must lie in
            // -15..15. Fields after the second are only checked for disableboost.
            if (CpuValue("auto_boost_hot") is not { } raw) return null;
            var f = raw.Split(',', StringSplitOptions.TrimEntries);
            return f.Length >= 2 && int.TryParse(f[0], out int min) && min > 0 && ThreadRule.ParsePriority(f[1]) is int prio
                ? (min, prio, f.Skip(2).Any(x => x.Equals("disableboost", StringComparison.OrdinalIgnoreCase)))
                : null;
        }
    }

    /// <summary>
    /// Returns an empty list when no section has this name; the name match is case-insensitive.
    /// </summary>
    public IReadOnlyList<ThreadRule> RulesFor(string exe) =>
        ExeRules.FirstOrDefault(kv => kv.Key.Equals(exe, StringComparison.OrdinalIgnoreCase)).Value ?? [];

    public static bool Contains(IEnumerable<string> list, string exe) =>
        list.Any(x => x.Equals(exe, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// IsKnown uses these names to decide which sections are plain lists. ListFor must map each of
    /// them, or it throws.
    /// </summary>
    private static readonly string[] ListSections =
        ["games", "High", "GPUHigh", "DisableBoost", "RespectBackground", "ProcessesToSuspend", "NormalizePrioritiesExclusions"];

    private List<string> ListFor(string section) => section.ToLowerInvariant() switch
    {
        "games" => Games,
        "high" => High,
        "gpuhigh" => GpuHigh,
        "disableboost" => DisableBoost,
        "respectbackground" => RespectBackground,
        "processestosuspend" => ProcessesToSuspend,
        "normalizeprioritiesexclusions" => NormalizePrioritiesExclusions,
        _ => throw new ArgumentException(section),
    };

    public static SessionConfig Load(string path) => Parse(File.ReadAllText(path));

    /// <summary>
    /// "//" comment lines before the first section header become the Header again, so a save keeps
    /// the generated comments; other lines before it and unparsable rule lines are skipped.
    /// </summary>
    public static SessionConfig Parse(string text)
    {
        var cfg = new SessionConfig();
        string? section = null;
        // Splitting on '\n' and then trimming '\r' handles both LF and CRLF line endings.
        foreach (var raw in text.Split('\n'))
        {
            string line = raw.TrimEnd('\r').Trim();
            // Header capture runs before the comment skip below, and only until the first section
            // header; "//" lines inside sections are dropped.
            if (section is null && line.StartsWith("//")) cfg.Header.Add(line[2..].Trim());
            if (line.Length == 0 || line.StartsWith("//") || line.StartsWith(';') || line.StartsWith('#')) continue;
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                section = line[1..^1].Trim();
                // A mask header adds a herd group. Any other section that is not a list, Settings,
                // cpu or rules is treated as a process name. It gets an ExeRules entry only if
                // none exists yet (compared case-insensitively), so a repeated process section
                // appends to the same rule list.
                if (IsMask(section)) cfg.Herds.Add(new HerdGroup(section, []));
                else if (!IsKnown(section) && !section.Equals("Settings", StringComparison.OrdinalIgnoreCase)
                    && !section.Equals("cpu", StringComparison.OrdinalIgnoreCase)
                    && !section.Equals("rules", StringComparison.OrdinalIgnoreCase)
                    && cfg.ExeRules.All(kv => !kv.Key.Equals(section, StringComparison.OrdinalIgnoreCase)))
                    cfg.ExeRules.Add(new(section, []));
                continue;
            }
            // Non-comment lines that appear before any section header are ignored.
            if (section is null) continue;
            if (section.Equals("Settings", StringComparison.OrdinalIgnoreCase) || section.Equals("cpu", StringComparison.OrdinalIgnoreCase))
            {
                int eq = line.IndexOf('=');
                // Lines with no '=' or with '=' first are skipped. Only the first '=' splits the
                // line, so "a=b=c" gives key "a" and value "b=c".
                if (eq > 0)
                {
                    var kv = new KeyValuePair<string, string>(line[..eq].Trim(), line[(eq + 1)..].Trim());
                    (section.Equals("cpu", StringComparison.OrdinalIgnoreCase) ? cfg.Cpu : cfg.Settings).Add(kv);
                }
            }
            else if (IsMask(section))
                cfg.Herds.First(h => h.Mask == section).Exes.Add(line);
            else if (IsKnown(section))
                cfg.ListFor(section).Add(line);
            else if (ThreadRule.Parse(line) is { } rule)
            {
                // Lines that ThreadRule.Parse rejects are silently dropped, whether they sit under
                // [rules] or under a process section.
                if (section.Equals("rules", StringComparison.OrdinalIgnoreCase))
                    cfg.GlobalRules.Add(rule);
                else
                    cfg.ExeRules.First(kv => kv.Key.Equals(section, StringComparison.OrdinalIgnoreCase)).Value.Add(rule);
            }
        }
        return cfg;
    }

    private static bool IsKnown(string section) => ListSections.Any(s => s.Equals(section, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// A section counts as a mask when it is "ecores", or "0x" followed by hex that fits a ulong.
    /// So "0x1F88" is a mask, while "0x" or "0xZZ" falls through and becomes a process section.
    /// </summary>
    public static bool IsMask(string section) =>
        section.Equals("ecores", StringComparison.OrdinalIgnoreCase) ||
        (section.StartsWith("0x", StringComparison.OrdinalIgnoreCase) &&
         ulong.TryParse(section[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _));

    /// <summary>
    /// Settings, cpu, [rules] and every list section are written even when empty. The cpu section
    /// uses "k=v" while Settings uses "k = v"; Parse trims both, so the values round-trip
    /// unchanged. Comments that are not in Header are lost on save.
    /// </summary>
    public string Write()
    {
        var sb = new StringBuilder();
        foreach (var h in Header) sb.Append("// ").AppendLine(h);
        if (Header.Count > 0) sb.AppendLine();

        void KvWrite(string name, List<KeyValuePair<string, string>> kvs)
        {
            sb.AppendLine($"[{name}]");
            foreach (var kv in kvs) sb.AppendLine(name == "cpu" ? $"{kv.Key}={kv.Value}" : $"{kv.Key} = {kv.Value}");
            sb.AppendLine();
        }
        void ListWrite(string name, List<string> items)
        {
            sb.AppendLine($"[{name}]");
            foreach (var s in items) sb.AppendLine(s);
            sb.AppendLine();
        }
        KvWrite("Settings", Settings);
        KvWrite("cpu", Cpu);
        ListWrite("games", Games);
        ListWrite("High", High);
        ListWrite("GPUHigh", GpuHigh);
        // Process sections go between GPUHigh and [rules]. Each rule is written with
        // ThreadRule.ToString, which ThreadRule.Parse reads back.
        foreach (var (exe, rs) in ExeRules)
        {
            sb.AppendLine($"[{exe}]");
            foreach (var r in rs) sb.AppendLine(r.ToString());
            sb.AppendLine();
        }
        sb.AppendLine("[rules]");
        foreach (var r in GlobalRules) sb.AppendLine(r.ToString());
        sb.AppendLine();
        ListWrite("DisableBoost", DisableBoost);
        // Herd groups are written between DisableBoost and RespectBackground, each headed by its
        // mask string as stored.
        foreach (var h in Herds) ListWrite(h.Mask, h.Exes);
        ListWrite("RespectBackground", RespectBackground);
        ListWrite("ProcessesToSuspend", ProcessesToSuspend);
        ListWrite("NormalizePrioritiesExclusions", NormalizePrioritiesExclusions);
        return sb.ToString();
    }
}
