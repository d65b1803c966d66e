using System.Text.Json;

namespace ObvoLia.App.ViewModels;
using Core = ObvoLia.Core.Models;

/// <summary>One row of the journal dashboard on Home.</summary>
public sealed record JournalRow(string Glyph, string Tone, string Title, string Detail, string When)
{
    /// <summary>
    /// Fold the raw reverse-chronological entries into dashboard rows, pairing every revert with the
    /// write it closed out. A write that no revertOf points at is still live and revertable from Revert.
    /// </summary>
    public static IReadOnlyList<JournalRow> Build(IReadOnlyList<Core.JournalEntry> all)
    {
        // Only reverts carrying a RevertOf count; an aborted revert also lands here, so its write
        // shows as consumed too.
        var consumed = all.Where(e => e.Kind == "revert" && e.RevertOf is not null)
            .Select(e => e.RevertOf!).ToHashSet();
        // Input is newest-first; Reverse flips it so rows run oldest to newest. The consumed set
        // is built over every entry first, so a revert later in the list still marks its write.
        return all.Reverse().Select(e => From(e, consumed)).ToList();
    }

    private static JournalRow From(Core.JournalEntry e, HashSet<string> consumed)
    {
        // Entries with no TweakId belong to the engine itself, so rows are titled that way rather
        // than left blank.
        var tweak = e.TweakId ?? "engine";
        // An unparsable timestamp yields an empty When instead of throwing. Today's entries show
        // only the time, older ones the date too, e.g. "Mar 4 · 14:02".
        var when = DateTimeOffset.TryParse(e.Ts, out var dt)
            ? dt.Date == DateTime.Today ? dt.ToString("HH:mm:ss") : dt.ToString("MMM d · HH:mm") : "";
        // Arm order matters: the guarded "revert" and "applyResult" arms must sit above their
        // unguarded forms or they would never match.
        return e.Kind switch
        {
            "write" => new JournalRow("✎", consumed.Contains(e.Id) ? "consumed" : "write", tweak,
                Describe(e) + " · " + (consumed.Contains(e.Id) ? "consumed via revertOf" : "live"), when),
            "revert" when e.Action == "aborted" => new JournalRow("✕", "fail", tweak + " · write failed, nothing changed",
                "journaled write " + Short(e.RevertOf) + " closed out before it could read live", when),
            "revert" => new JournalRow("↩", "revert", "restored: " + tweak,
                "consumed write " + Short(e.RevertOf) + " via revertOf", when),
            "applyResult" when e.Verified != true => new JournalRow("✕", "fail", tweak + " VERIFY FAILED",
                "post-write detect did not pass · writes stay journaled and revertable", when),
            "applyResult" => new JournalRow("✔", "ok", tweak + " verified", "post-write detect passed", when),
            "note" when e.Action == "riskAck" => new JournalRow("※", "note", tweak + " · High Risk consent recorded",
                "protected groups opted in: " + RiskGroups(e), when),
            _ => new JournalRow("※", "note", tweak, e.Action ?? e.Kind, when)
        };
    }

    /// <summary>
    /// What went through, from the entry's own fields: "reg HKLM\… : Net.QoS · pre absent"
    /// rather than just the kind, so a user reading Home's table doesn't have to open journal.jsonl
    /// to know what actually happened. Falls back to the action for anything unrecognised.
    /// </summary>
    private static string Describe(Core.JournalEntry e) => e.Action switch
    {
        "reg" or "regdelete" when e.Pre is { } pre =>
            $"{e.Action} {pre.Hive}\\{pre.Path} : {pre.Name} · pre {(pre.Existed ? pre.Value?.GetRawText() ?? "set" : "absent")}",
        "cmd" => $"{e.Exe} {e.Args} · exit {e.Code?.ToString() ?? "?"}",
        "ini" => $"ini {Path.GetFileName(e.File)} [{e.Section}] {e.Name}",
        "pnppower" => $"pnppower {e.Instance} · pre enable {e.Pre?.Enable?.ToString() ?? "?"}",
        "powerplan" => $"powerplan · prior scheme {e.Pre?.ActiveScheme ?? "?"}",
        _ => e.Action ?? "write"
    };

    /// <summary>
    /// High Risk opt-ins recorded on a riskAck note, joined for the dashboard, e.g. "Boot, Memory"
    /// (or "none" when the extra object carries no groups).
    /// </summary>
    private static string RiskGroups(Core.JournalEntry e)
    {
        // A missing extra object, a missing "groups" key and a non-array value all read as "none".
        if (e.Extra is null || !e.Extra.TryGetValue("groups", out var g) || g.ValueKind != JsonValueKind.Array)
            return "none";
        // Null or empty strings inside the array are dropped, so an array holding only blanks
        // falls through to the kept-enabled wording.
        var names = g.EnumerateArray().Select(x => x.GetString()).Where(x => !string.IsNullOrEmpty(x)).ToList();
        return names.Count > 0 ? string.Join(", ", names) : "none (kept enabled)";
    }

    /// <summary>
    /// First eight characters of an id, or the whole id when shorter; null or empty shows "?".
    /// </summary>
    private static string Short(string? id) => string.IsNullOrEmpty(id) ? "?" : id[..Math.Min(8, id.Length)];
}
