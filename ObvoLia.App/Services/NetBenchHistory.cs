using System.Text.Json;
using System.Text.Json.Serialization;
using ObvoLia.Core;

namespace ObvoLia.App.Services;

/// <summary>One finished net bench run: grade, idle latency, both rates, the latency each direction
/// added under load, each region's median keyed by its code, and each region's datacenters.</summary>
public sealed record NetBenchRecord(DateTimeOffset At, string Grade, double IdleMs, double DownMbps, double UpMbps,
    double AddedDownMs, double AddedUpMs, Dictionary<string, double?> Regions,
    Dictionary<string, List<BeaconPing>>? Datacenters = null)
{
    /// <summary>Each region's datacenters keyed by the region's code.</summary>
    public static Dictionary<string, List<BeaconPing>> DatacentersOf(IEnumerable<RegionPing> pings) =>
        pings.ToDictionary(p => p.Code, p => (p.Datacenters ?? []).ToList());
}

/// <summary>The net bench runs kept on this PC, oldest first, at most <see cref="Keep"/>.</summary>
public static class NetBenchHistory
{
    public const int Keep = 25;

    /// <summary>Tests point the history at a file of their own.</summary>
    public static string? PathOverride { get; set; }
    public static string FilePath => PathOverride ?? Path.Combine(Paths.Root, "netbench.json");

    /// <summary>A missing or unreadable file reads as no runs yet.</summary>
    public static IReadOnlyList<NetBenchRecord> Load()
    {
        try { return JsonSerializer.Deserialize<List<NetBenchRecord>>(File.ReadAllText(FilePath), Json) ?? []; }
        catch { return []; }
    }

    /// <summary>Appends the run, drops the oldest past <see cref="Keep"/>, saves, and returns the kept runs.</summary>
    public static IReadOnlyList<NetBenchRecord> Add(NetBenchRecord r)
    {
        var runs = Load().Append(r).TakeLast(Keep).ToList();
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(runs, Json));
        return runs;
    }

    // A region or phase with no reply carries NaN, which plain JSON numbers cannot hold.
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
    };
}
