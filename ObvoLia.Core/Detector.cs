using System.Text;
using System.Text.Json;
using ObvoLia.Core.Executors;
using ObvoLia.Core.Models;

namespace ObvoLia.Core;

/// <summary>Answers one detect probe against the live machine: true when it reads as expected.</summary>
public static class Detector
{
    public static bool Test(ActionSpec d) => d.Type switch
    {
        "reg" => Reg(d),
        "ps" => Ps(d),
        // A repair probe: true while any device still carries an override.
        "prioverride" => FixPrioritiesExecutor.FindOverrides().Count > 0,
        "powerplan" => PowerPlanExecutor.IsActive(d),
        "nagle" => NagleExecutor.IsApplied(),
        "pnppower" => PnpPowerExecutor.IsApplied(),
        "ini" => IniExecutor.IsApplied(d),
        "timersvc" => TimerServiceExecutor.IsInstalled(),
        _ => throw new NotSupportedException($"detect type {d.Type}"),
    };

    /// <summary>
    /// A registry value against Expect (or the action's own Value): a JSON null expects the value
    /// absent. With NotExpect the value must exist and differ from it.
    /// </summary>
    static bool Reg(ActionSpec d)
    {
        var current = RegistryExecutor.ReadPre(d.Hive!, d.Path!, d.Name!);
        if (d.NotExpect is not null)
            return current.Existed && !string.Equals(Text(current.Value!.Value), d.NotExpect, StringComparison.OrdinalIgnoreCase);
        var want = d.Expect ?? d.Value;
        if (want is null || want.Value.ValueKind == JsonValueKind.Null) return !current.Existed;
        return current.Existed && string.Equals(Text(current.Value!.Value), Text(want.Value), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>One comparable text per value: numbers by value, byte arrays as the base64 that a
    /// Binary read serializes to, strings as they are.</summary>
    static string Text(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.Number => v.GetDecimal().ToString(System.Globalization.CultureInfo.InvariantCulture),
        JsonValueKind.String => v.GetString() ?? "",
        JsonValueKind.Array when v.EnumerateArray().All(x => x.ValueKind == JsonValueKind.Number) =>
            Convert.ToBase64String(v.EnumerateArray().Select(x => x.GetByte()).ToArray()),
        _ => v.GetRawText(),
    };

    /// <summary>A PowerShell expression run on its own; its trimmed output against Expect or NotExpect.</summary>
    static bool Ps(ActionSpec d)
    {
        var script = Convert.ToBase64String(Encoding.Unicode.GetBytes(d.Expr ?? ""));
        var o = CmdExecutor.Run("powershell.exe", "-NoProfile -NonInteractive -EncodedCommand " + script).Output.Trim();
        return d.NotExpect != null
            ? o.Length > 0 && !o.Equals(d.NotExpect, StringComparison.OrdinalIgnoreCase)
            : o.Equals(d.Expect!.Value.GetString(), StringComparison.OrdinalIgnoreCase);
    }
}
