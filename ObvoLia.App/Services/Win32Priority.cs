/*
 * Reads the Win32PrioritySeparation value from HKLM, offers labeled presets for it and explains
 * any value in words. Read returns the raw number, and Decode splits its low six bits into three
 * two-bit fields.
 */
using Microsoft.Win32;

namespace ObvoLia.App.Services;

public sealed record Win32Preset(int Value, string Label, string Note,
    bool Advanced, bool Recommended = false)
{
    /// <summary>
    /// Formats as uppercase hex; for example, 24 becomes "0x18".
    /// </summary>
    public string Hex => "0x" + Value.ToString("X");
}

public static class Win32Priority
{
    public const string Path = @"SYSTEM\CurrentControlSet\Control\PriorityControl";
    public const string Name = "Win32PrioritySeparation";
    public const string JournalKey = "w32ps_consistency";

    /// <summary>
    /// Values are written in decimal, while the notes refer to them in hex, where 26 is 0x1A; only
    /// the 24 entry is marked Recommended.
    /// </summary>
    public static readonly IReadOnlyList<Win32Preset> Presets = new[]
    {
        new Win32Preset(2, "Windows default",
            "What every stock install ships: short, variable quanta with a 3:1 foreground boost.", false),
        new Win32Preset(38, "Explicit default",
            "The internet's favorite gaming value: bit-for-bit the same scheduling as 0x2 on client Windows, just written out.", false),
        new Win32Preset(24, "Consistency profile",
            "Long, fixed quanta, no boost: steadier frame pacing when the game is the only heavy thing running. Bench A/B queued vs 0x2.",
            false, true),
        new Win32Preset(40, "Short fixed",
            "Short, fixed quanta, no boost: snappier switching between threads, less consistent under load.", false),
        new Win32Preset(20, "Long variable",
            "Long, variable quanta, no boost.", true),
        new Win32Preset(22, "Long variable + boost",
            "Long, variable quanta, 3:1 foreground boost.", true),
        new Win32Preset(26, "Long fixed + boost",
            "Long, fixed quanta with a 3:1 boost: partly self-contradicting, a fixed quantum leaves the boost almost nothing to boost.", true),
        new Win32Preset(42, "Short fixed + boost",
            "Short, fixed quanta with a 3:1 boost: same contradiction as 0x1A.", true),
    };

    public static int? Read()
    {
        using var key = Registry.LocalMachine.OpenSubKey(Path);
        // A missing key, a missing value or a value that is not an int all yield null.
        return key?.GetValue(Name) is int v ? v : null;
    }

    // The value the kernel actually runs: the low six bits, three two-bit
    // fields (quantum length, fixed/variable, foreground boost).
    public static string Decode(int value)
    {
        // For example, 24 is 0x18, or 01 10 00 in binary, which reads as long quanta, fixed, no
        // foreground boost; 38 (0x26) reads as short, variable, 3:1.
        var bits = value & 0x3F;
        var quantum = (bits >> 4 & 3) switch { 1 => "long", 2 => "short", _ => "default (short on client)" };
        var length = (bits >> 2 & 3) switch { 1 => "variable", 2 => "fixed", _ => "default (variable on client)" };
        // A field value of 3 is also reported as a 3:1 boost.
        var sep = (bits & 3) switch { 0 => "no foreground boost", 1 => "2:1 foreground boost", _ => "3:1 foreground boost" };
        // The cast to uint keeps negative values printing as eight hex digits.
        var high = (value & ~0x3F) != 0 ? $" · {(uint)value:X8}: the high bits are ignored by the kernel" : "";
        return $"0x{bits:X2}: {quantum} quanta, {length}, {sep}{high}";
    }
}
