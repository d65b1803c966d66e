using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using ObvoLia.Core.Models;

namespace ObvoLia.App.Services;

/// <summary>
/// One bench card, read from the catalog's "bench" entry (id, status, section, title, plain text, optional
/// delta label/was/now, tool, method rows and receipt files).
/// </summary>
public sealed record BenchDef(string Id, string Status, string Section, string Title, string Plain,
    string? DeltaLabel, string? Was, string? Now, string? Tool,
    IReadOnlyList<(string Value, string Label)> Method, IReadOnlyList<string> Receipts)
{
    /// <summary>The benches listed in the catalog, in catalog order; empty when the catalog has none.</summary>
    public static IReadOnlyList<BenchDef> FromCatalog(Catalog c)
    {
        // A missing "bench" key, or one that is not an array, yields an empty list rather than an
        // error.
        if (c.Extra == null || !c.Extra.TryGetValue("bench", out var el) || el.ValueKind != JsonValueKind.Array)
            return Array.Empty<BenchDef>();
        var list = new List<BenchDef>();
        foreach (var e in el.EnumerateArray())
        {
            // Any delta value that is not an object is ignored, leaving label, was and now all
            // null.
            var delta = e.TryGetProperty("delta", out var d) && d.ValueKind == JsonValueKind.Object ? (JsonElement?)d : null;
            // Each method row must be an array with at least two string entries; a shorter row
            // throws from the indexer and aborts the whole catalog read.
            var method = e.TryGetProperty("method", out var m) && m.ValueKind == JsonValueKind.Array
                ? new List<(string, string)>(m.EnumerateArray().Select(r => (r[0].GetString()!, r[1].GetString()!))) : new List<(string, string)>();
            var rec = e.TryGetProperty("receipts", out var rx) && rx.ValueKind == JsonValueKind.Array
                ? new List<string>(rx.EnumerateArray().Select(x => x.GetString()!)) : new List<string>();
            // Id, status and title are taken as non-null but become null when absent or not
            // strings; only section defaults to "system" and plain to empty.
            list.Add(new BenchDef(S(e, "id")!, S(e, "status")!, S(e, "section") ?? "system", S(e, "title")!,
                S(e, "plain") ?? "",
                delta is { } dd ? S(dd, "label") : null,
                delta is { } dd2 ? S(dd2, "was") : null,
                delta is { } dd3 ? S(dd3, "now") : null,
                S(e, "tool"), method, rec));
        }
        return list;
    }

    /// <summary>Assets/receipts/{file} next to the exe.</summary>
    public static string ReceiptPath(string file) => Path.Combine(System.AppContext.BaseDirectory, "Assets", "receipts", file);

    /// <summary>
    /// Returns null for a missing key or a non-string value, including JSON null and numbers.
    /// </summary>
    internal static string? S(JsonElement e, string k)
        => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
