/*
 * Holds one parsed rule line and matches it against thread descriptions or module names. Parse and
 * ToString are inverse forms of the same line layout. SessionConfig calls Parse for lines in rule
 * sections and calls ParsePriority for auto_boost_hot. Descriptions match by name or by name
 * prefix with a separator; modules must match exactly.
 */
using System.Globalization;

namespace ObvoLia.App.Services;

/// <summary>
/// One rule line: Kind=Names, Priority[, [Mask], (Ideal), disableboost].
/// Kind is threaddesc or module; several names are separated by ';'.
/// </summary>
public sealed record ThreadRule(string Kind, IReadOnlyList<string> Names, int Priority, string? Mask, string? Ideal, bool DisableBoost)
{
    /// <summary>
    /// Parse lowercases Kind, so an exact comparison is enough here.
    /// </summary>
    public bool IsModule => Kind == "module";

    /// <summary>Thread descriptions match exactly, or as a name followed by a space, '#', '-', '_' or a digit.</summary>
    public bool MatchesDescription(string desc)
    {
        // Module rules never match a description, and an empty description never matches anything.
        if (IsModule || desc.Length == 0) return false;
        return Names.Any(n => NameMatches(desc, n));
    }

    private static bool NameMatches(string desc, string name)
    {
        if (desc.Equals(name, StringComparison.OrdinalIgnoreCase)) return true;
        // For example, the name "Render" matches "Render Thread", "Render#2" and "Render3", but
        // not "Renderer", because 'e' is not an allowed separator.
        if (desc.Length <= name.Length || !desc.StartsWith(name, StringComparison.OrdinalIgnoreCase)) return false;
        char c = desc[name.Length];
        return c is ' ' or '#' or '-' or '_' || char.IsDigit(c);
    }

    public bool MatchesModule(string module) =>
        IsModule && Names.Any(n => n.Equals(module, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Priorities 15 and -15 are written in angle brackets. ParsePriority strips the brackets, so
    /// "&lt;15&gt;" and "15" read back as the same value.
    /// </summary>
    public string PriorityText => Priority switch { 15 => "<15>", -15 => "<-15>", var p => p.ToString(CultureInfo.InvariantCulture) };

    public override string ToString()
    {
        var parts = new List<string> { $"{Kind}={string.Join(";", Names)}", PriorityText };
        if (Mask is not null) parts.Add($"[{Mask}]");
        if (Ideal is not null) parts.Add($"({Ideal})");
        if (DisableBoost) parts.Add("disableboost");
        return string.Join(", ", parts);
    }

    public static ThreadRule? Parse(string line)
    {
        var eq = line.IndexOf('=');
        if (eq <= 0) return null;
        string kind = line[..eq].Trim().ToLowerInvariant();
        if (kind is not ("threaddesc" or "module")) return null;
        // Because fields split on ',', names, masks and ideals cannot contain commas.
        var fields = line[(eq + 1)..].Split(',').Select(p => p.Trim()).ToList();
        if (fields.Count < 2) return null;
        // Empty names between semicolons are dropped, so "a;;b" gives [a, b].
        var names = fields[0].Split(';').Select(n => n.Trim()).Where(n => n.Length > 0).ToList();
        if (names.Count == 0 || ParsePriority(fields[1]) is not int priority) return null;
        string? mask = null, ideal = null;
        bool disableBoost = false;
        foreach (var extra in fields.Skip(2))
        {
            // Unrecognised extras are ignored. If a mask or ideal appears twice, the last one
            // wins.
            if (extra.StartsWith('[') && extra.EndsWith(']')) mask = extra[1..^1].Trim();
            else if (extra.StartsWith('(') && extra.EndsWith(')')) ideal = extra[1..^1].Trim();
            else if (extra.Equals("disableboost", StringComparison.OrdinalIgnoreCase)) disableBoost = true;
        }
        return new ThreadRule(kind, names, priority, mask, ideal, disableBoost);
    }

    public static int? ParsePriority(string s)
    {
        s = s.Trim();
        if (s.StartsWith('<') && s.EndsWith('>')) s = s[1..^1];
        // Values outside -15..15 give null, so "<16>" makes Parse reject the whole line.
        return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int p) && p is >= -15 and <= 15
            ? p : null;
    }
}

/// <summary>A CPU-set herd: a mask section listing process names.</summary>
public sealed record HerdGroup(string Mask, List<string> Exes);
