/*
 * Stores app-wide preferences as indented camelCase JSON, either at a fixed path under the roaming
 * application data folder or at a static override path. Load gives fresh defaults when the file is
 * missing, unreadable or malformed, or holds JSON null. Save creates the folder and then
 * overwrites the file.
 */
using System.IO;
using System.Text.Json;

namespace ObvoLia.App.Services;

/// <summary>
/// App-level (not per-tweak) user preferences that should outlive a restart.
/// </summary>
public sealed class AppSettings
{
    public bool TourDone { get; set; }
    public DateTimeOffset? ProofPendingSince { get; set; }
    public string ProofReason { get; set; }

    public bool? StartWithWindows { get; set; }

    public string OverlayIcon { get; set; } = "gear";
    public bool CloseCynovelLauncher { get; set; } = true;

    public bool TrafficShaper { get; set; }

    public string BoostRegion { get; set; }

    public bool PreviewSignedOut { get; set; }

    /// <summary>
    /// When this is set, Load and Save called without a path use it instead of the application data
    /// location.
    /// </summary>
    public static string PathOverride { get; set; }
    public static string DefaultPath => PathOverride
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObvoLia", "settings.json");

    public static AppSettings Load(string path = null)
    {
        try { return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path ?? DefaultPath), Json) ?? new AppSettings(); }
        catch { return new AppSettings(); }
    }

    public void Save(string path = null)
    {
        string p = path ?? DefaultPath;
        // The folder is created first so that File.WriteAllText does not throw on the very first
        // save.
        Directory.CreateDirectory(Path.GetDirectoryName(p));
        File.WriteAllText(p, JsonSerializer.Serialize(this, Json));
    }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
}
