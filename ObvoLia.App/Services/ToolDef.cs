using System.Text.Json;
using ObvoLia.Core;
using ObvoLia.Core.Models;

namespace ObvoLia.App.Services;

// A tool from the catalog's `tools` array: its ActionSpecs, whether it's revertible from those
// writes alone, and its confirm/pending card copy.
public sealed record ToolDef(
    string Id,
    string Name,
    string Desc,
    string? Eta,
    bool Reboot,
    string? Confirm,
    string? Pending,
    IReadOnlyList<ActionSpec> Actions)
{
    /// <summary>
    /// Returns an empty list when the catalog has no `tools` array; a tools value of any other JSON
    /// kind is also treated as absent.
    /// </summary>
    public static IReadOnlyList<ToolDef> FromCatalog(Catalog c)
    {
        // Only a literal JSON true sets Reboot; a missing flag, a string "true" or a number counts
        // as false.
        if (c.Extra is null || !c.Extra.TryGetValue("tools", out var arr)
            || arr.ValueKind != JsonValueKind.Array) return [];
        return arr.EnumerateArray().Select(e => new ToolDef(
            S(e, "id")!, S(e, "name")!, S(e, "desc") ?? "", S(e, "eta"),
            e.TryGetProperty("reboot", out var r) && r.ValueKind == JsonValueKind.True,
            S(e, "confirm"), S(e, "pending"),
            e.TryGetProperty("actions", out var acts)
                ? acts.EnumerateArray().Select(x => JsonSerializer.Deserialize<ActionSpec>(x, CatalogLoader.Options)!).ToList()
                : [])).ToList();
    }

    /// <summary>
    /// Yields null for a missing key or a non-string value, so callers choose their own default, as
    /// Desc does with "".
    /// </summary>
    internal static string? S(JsonElement e, string k)
        => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>Only reg/regdelete actions are restorable; a tool without actions never is.</summary>
    public bool Restorable => Actions.Count > 0
        && Actions.All(a => a.Type is "reg" or "regdelete");

    /// <summary>Journal key of the tool: "tool:" followed by its id.</summary>
    public string JournalKey => "tool:" + Id;
}
