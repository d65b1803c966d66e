using System.IO;

namespace ObvoLia.NetBoost;

/// <summary>
/// Where Fortnite actually played, from Fortnite's own logs.
/// </summary>
public static class ServerFinder
{
    /// <summary>Fortnite's log folder under the local application data.</summary>
    public static string FortniteLogDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FortniteGame", "Saved", "Logs");

    /// <returns>Every FortniteGame log, oldest first</returns>
    public static IReadOnlyList<string> FortniteLogs(string? dir = null)
    {
        dir ??= FortniteLogDir;
        if (!Directory.Exists(dir)) return Array.Empty<string>();
        return Directory.EnumerateFiles(dir, "FortniteGame*.log")
            .Select(f => new FileInfo(f)).OrderBy(f => f.LastWriteTimeUtc).Select(f => f.FullName).ToList();
    }

    /// <summary>
    /// Opening happens on the first enumeration, not at the call. An open that fails with an I/O or
    /// access error yields no lines instead of throwing.
    /// </summary>
    public static IEnumerable<string> ReadShared(string path)
    {
        FileStream fs;
        // Fortnite may still be writing or rotating the newest log. Sharing ReadWrite and Delete
        // lets this open succeed while it does.
        try { fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete); }
        catch (IOException) { yield break; }
        catch (UnauthorizedAccessException) { yield break; }
        using (fs)
        using (var r = new StreamReader(fs))
            for (string? s; (s = r.ReadLine()) != null;) yield return s;
    }

    public static FinderResult ScanFortnite(string? dir = null, CloudRanges? ranges = null)
    {
        var logs = FortniteLogs(dir);
        ranges ??= CloudRanges.Shared;
        // Reading is lazy and in file order, oldest first, so the parser sees the sessions as they
        // happened. A file that can't be opened adds no lines and doesn't stop the scan.
        var log = FortniteLog.Parse(logs.SelectMany(ReadShared));
        // Rows are newest first, and Report relies on that order for Take(max).
        var rows = log.Matches.OrderByDescending(m => m.Start)
            .Select(m => new FoundMatch(m, ranges.Lookup(m.Ip))).ToList();
        return new FinderResult(
            At: DateTimeOffset.Now, Matches: rows, LatestQos: log.Qos.LastOrDefault(),
            FilesRead: logs.Count, LogDirExists: logs.Count > 0 || Directory.Exists(dir ?? FortniteLogDir));
    }

    /// <summary>"us-east-1 Ashburn · AWS us-east-1", or "not a known cloud"</summary>
    public static string WhereText(CloudHit? h) =>
        h is null ? "not a known cloud" : $"{h.Place} · {h.ProviderName} {h.Region}";

    /// <summary>
    /// Null gives "", which Report drops from the row. For example, 90 seconds shows as "2 min" and
    /// 30 seconds as "&lt;1 min".
    /// </summary>
    public static string LengthText(TimeSpan? t) =>
        t is { } v ? v.TotalMinutes < 1 ? "<1 min" : $"{v.TotalMinutes:0} min" : "";

    /// <summary>Local time, formatted the same way on every locale.</summary>
    public static string LocalTime(DateTimeOffset t) =>
        t.ToLocalTime().ToString("MMM d · h:mm tt", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// One line per region Fortnite measured: each datacenter with its average ping, or "no reply". UND rows are left out.
    /// </summary>
    public static IEnumerable<string> QosLines(QosSnapshot q) =>
        q.Datacenters.Where(d => !d.Region.Equals("UND", StringComparison.OrdinalIgnoreCase))
            .GroupBy(d => d.Region).Select(g =>
                FortniteLog.RegionName(g.Key) + ": " +
                string.Join(" · ", g.Select(d => d.AvgMs is { } m ? d.Place + " " + m.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " ms" : d.Place + " no reply")));

    public static string Report(FinderResult r, int max = 25)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("ObvoLia · where your Fortnite matches ran");
        sb.AppendLine($"{r.At.ToLocalTime().ToString("yyyy-MM-dd h:mm tt", System.Globalization.CultureInfo.InvariantCulture)} local · from Fortnite's own logs on this PC ({r.FilesRead} sessions)");

        if (r.LatestQos is { } q)
        {
            sb.AppendLine();
            sb.AppendLine($"Fortnite's own datacenter ping ({LocalTime(q.At)}):");
            foreach (var line in QosLines(q)) sb.AppendLine("  " + line);
        }

        sb.AppendLine();
        // With no matches the report still carries the header and any QoS block.
        if (r.Matches.Count == 0) { sb.AppendLine("No matches in the logs yet."); return sb.ToString(); }

        sb.AppendLine("Matches, newest first:");
        foreach (var f in r.Matches.Take(max))
            sb.AppendLine("  " + string.Join(" · ", new[] { LocalTime(f.Match.Start), f.Match.Mode, WhereText(f.Where), f.Match.Ip, LengthText(f.Match.Length) }
                .Where(p => p.Length > 0)));
        return sb.ToString();
    }
}

/// <summary>A match from the logs and the cloud its server address belongs to, if any.</summary>
public sealed record FoundMatch(MatchServer Match, CloudHit? Where);

/// <summary>One scan of Fortnite's logs: matches newest first, the newest QoS burst, and how many logs were read.</summary>
public sealed record FinderResult(DateTimeOffset At, IReadOnlyList<FoundMatch> Matches, QosSnapshot? LatestQos, int FilesRead, bool LogDirExists);
