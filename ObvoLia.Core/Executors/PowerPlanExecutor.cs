using System.Text.Json;
using System.Text.RegularExpressions;
using ObvoLia.Core.Models;

namespace ObvoLia.Core.Executors;

/// <summary>
/// Makes a copy of the Ultimate Performance scheme and activates it. The scheme active before is
/// journaled, so revert re-activates it and deletes the copy.
/// </summary>
public sealed class PowerPlanExecutor : IActionExecutor
{
    /// <summary>The built-in Ultimate Performance scheme that the copy is made from.</summary>
    public const string UltimatePerformance = "e9a42b02-d5df-448d-aa00-03f14749eb61";
    public const string DefaultName = "Ultimate Performance";

    public IEnumerable<string> Types => ["powerplan"];

    static string SchemeGuid(string output) =>
        Regex.Match(output, "[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}") is { Success: true } m
            ? m.Value : throw new InvalidOperationException("powercfg printed no scheme GUID: " + output.Trim());

    /// <summary>GUID and name of the active scheme, as powercfg prints them: "GUID: … (Name)".</summary>
    public static (string Guid, string Name) Active()
    {
        var (_, output) = CmdExecutor.Run("powercfg.exe", "/getactivescheme");
        int open = output.IndexOf('('), close = output.LastIndexOf(')');
        return (SchemeGuid(output), open >= 0 && close > open ? output[(open + 1)..close] : "");
    }

    public void Apply(string tweakId, ActionSpec a, ExecContext ctx)
    {
        var prior = Active().Guid;
        var (code, o) = CmdExecutor.Run("powercfg.exe", "/duplicatescheme " + UltimatePerformance);
        if (code != 0) throw new InvalidOperationException($"powercfg /duplicatescheme exit {code}: {o.Trim()}");
        var scheme = SchemeGuid(o);
        if (a.PlanName is not null) CmdExecutor.Run("powercfg.exe", $"/changename {scheme} \"{a.PlanName}\"");
        ctx.Journal.WriteThrough(new JournalEntry
        {
            Kind = "write", TweakId = tweakId, Action = "powerplan",
            Pre = new RegPre { Existed = true, ActiveScheme = prior },
            Post = JsonSerializer.SerializeToElement(new { scheme }),
        }, () =>
        {
            var (c, so) = CmdExecutor.Run("powercfg.exe", "/setactive " + scheme);
            if (c == 0) return;
            // The copy is removed again when it cannot be activated: the abort leaves nothing behind.
            CmdExecutor.Run("powercfg.exe", "/delete " + scheme);
            throw new InvalidOperationException($"powercfg /setactive exit {c}: {so.Trim()}");
        });
        ctx.Narrate($"  power plan {a.PlanName ?? DefaultName} active ({scheme})");
    }

    public void Revert(JournalEntry w, ExecContext ctx)
    {
        CmdExecutor.Run("powercfg.exe", "/setactive " + w.Pre!.ActiveScheme);
        // A scheme cannot be deleted while active, so the prior one goes back first.
        if (w.Post is { ValueKind: JsonValueKind.Object } post && post.TryGetProperty("scheme", out var s))
            CmdExecutor.Run("powercfg.exe", "/delete " + s.GetString());
        ctx.Narrate("restored: power plan " + w.Pre.ActiveScheme);
    }

    /// <summary>Detect: the active scheme carries the plan's name.</summary>
    public static bool IsActive(ActionSpec d) =>
        string.Equals(Active().Name, d.PlanName ?? DefaultName, StringComparison.OrdinalIgnoreCase);
}
