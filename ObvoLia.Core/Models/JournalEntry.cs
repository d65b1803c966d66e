using System.Text.Json;

namespace ObvoLia.Core.Models;

/// <summary>
/// One line of journal.jsonl. Kind is "write", "revert", "note" or "applyResult"; a revert points
/// at the write it closes out through RevertOf.
/// </summary>
public sealed class JournalEntry
{
    public string Id { get; set; } = "";
    public string Ts { get; set; } = "";
    public string Kind { get; set; } = "";
    public string? TweakId { get; set; }
    public string? Action { get; set; }
    /// <summary>The state before the write, so revert can put it back.</summary>
    public RegPre? Pre { get; set; }
    public JsonElement? Post { get; set; }
    public string? RevertOf { get; set; }
    public bool? Verified { get; set; }
    public string? Exe { get; set; }
    public string? Args { get; set; }
    public int? Code { get; set; }
    public string? File { get; set; }
    public string? Section { get; set; }
    public string? Name { get; set; }
    public string? Instance { get; set; }
    public Dictionary<string, JsonElement>? Extra { get; set; }
}

/// <summary>
/// Prior state of one write: a registry value (Existed, Kind, Value), a device's power setting
/// (Enable) or the power scheme active before (ActiveScheme).
/// </summary>
public sealed class RegPre
{
    public bool Existed { get; set; }
    public string Hive { get; set; } = "";
    public string Path { get; set; } = "";
    public string? Name { get; set; }
    public string? Kind { get; set; }
    public JsonElement? Value { get; set; }
    public bool? Enable { get; set; }
    public string? ActiveScheme { get; set; }
}
