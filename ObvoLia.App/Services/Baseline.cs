/*
 * Keeps a baseline snapshot as indented JSON, by default under ProgramData. Load returns null on
 * any failure, and Save creates the folder before writing. Summarize reduces a window of samples
 * to its median and maximum, giving zeros when the window is empty.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObvoLia.App.Services;

/// <summary>
/// The before-state baseline: apply-time values captured into a snapshot and persisted as JSON.
/// </summary>
public static class Baseline
{
    public static string DefaultPath => Path.Combine("C:\\ProgramData\\ObvoLia", "baseline.json");

    public static bool Exists(string? path = null) => File.Exists(path ?? DefaultPath);

    public static BaselineSnapshot? Load(string? path = null)
    {
        // A missing file, unreadable text or malformed JSON all end as null, so callers cannot
        // tell these cases apart.
        try { return JsonSerializer.Deserialize<BaselineSnapshot>(File.ReadAllText(path ?? DefaultPath), Json); }
        catch { return null; }
    }

    public static void Save(BaselineSnapshot s, string? path = null)
    {
        var final = path ?? DefaultPath;
        Directory.CreateDirectory(Path.GetDirectoryName(final)!);
        // The old file is replaced only after the full text reaches the temp file, so a failed
        // write leaves the previous baseline in place.
        File.WriteAllText(final + ".tmp", JsonSerializer.Serialize(s, Json));
        File.Move(final + ".tmp", final, overwrite: true);
    }

    /// <summary>Median / max of a window of ok-sample max-ticks (the baseline's stability figure).</summary>
    public static (double medianUs, double maxUs) Summarize(IReadOnlyList<double> windowMaxUs)
        => windowMaxUs.Count == 0 ? (0, 0)
            : (NetBenchService.Median(windowMaxUs), windowMaxUs.Max());

    /// <summary>
    /// Named literals let NaN and Infinity values serialize and load back; without this option the
    /// serializer throws on them.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
    };
}
