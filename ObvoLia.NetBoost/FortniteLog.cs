using System.Globalization;
using System.Text.RegularExpressions;

namespace ObvoLia.NetBoost;

/// <summary>
/// What Fortnite's own log says: the servers it joined and its datacenter ping bursts, both oldest first.
/// </summary>
public sealed partial record FortniteLog(IReadOnlyList<MatchServer> Matches, IReadOnlyList<QosSnapshot> Qos)
{
    /// <summary>
    /// Lines without a leading "[2025.01.31-19.04.12:345]" stamp are skipped, so a first line cut
    /// partway (a tail read from the middle of the file) does no harm. The stamps are UTC.
    /// </summary>
    public static FortniteLog Parse(IEnumerable<string> lines)
    {
        var matches = new List<MatchServer>();
        var qos = new List<QosSnapshot>();
        List<DatacenterPing>? burst = null;
        foreach (var line in lines)
        {
            var stamp = Stamp().Match(line);
            if (!stamp.Success) continue;
            var at = new DateTimeOffset(DateTime.ParseExact(stamp.Groups[1].Value, "yyyy.MM.dd-HH.mm.ss:fff", CultureInfo.InvariantCulture), TimeSpan.Zero);
            // "LogQos: Verbose: ping average detail per datacenter:" opens a burst ...
            if (line.Contains("ping average detail per datacenter", StringComparison.Ordinal))
            {
                qos.Add(new QosSnapshot(at, burst = []));
                continue;
            }
            // ... of consecutive "\tVA (NAE): 5/5 queries succeeded, average ping: 23ms (adj: 23ms)" lines.
            if (QosLine().Match(line) is { Success: true } q)
            {
                if (burst is null) qos.Add(new QosSnapshot(at, burst = []));
                var ok = int.Parse(q.Groups[3].Value, CultureInfo.InvariantCulture);
                burst.Add(new DatacenterPing(q.Groups[1].Value, q.Groups[2].Value, ok,
                    int.Parse(q.Groups[4].Value, CultureInfo.InvariantCulture),
                    ok > 0 ? double.Parse(q.Groups[5].Value, CultureInfo.InvariantCulture) : null));
                continue;
            }
            burst = null;

            var open = matches.Count > 0 && matches[^1].End is null ? matches[^1] : null;
            // "LogNet: Browse: 1.2.3.4:7777/Game/Maps/Frontend?..." names the server before the map loads.
            if (Browse().Match(line) is { Success: true } b)
            {
                var (ip, port) = (b.Groups[1].Value, int.Parse(b.Groups[2].Value, CultureInfo.InvariantCulture));
                if (open is null || open.Ip != ip || open.Port != port) matches.Add(new MatchServer(at, null, ip, port, MapName(b.Groups[3].Value)));
            }
            // "LogNet: Welcomed by server (Level: /Game/Athena/Maps/Athena_Terrain, Game: ...)" names the real map.
            else if (open is not null && Welcomed().Match(line) is { Success: true } w)
                matches[^1] = open with { Map = MapName(w.Groups[1].Value) };
            // "LogNet: UNetConnection::Close: [UNetConnection] RemoteAddr: 1.2.3.4:7777, ..." ends it.
            else if (open is not null && Close().Match(line) is { Success: true } c
                && c.Groups[1].Value == open.Ip && c.Groups[2].Value == open.Port.ToString(CultureInfo.InvariantCulture))
                matches[^1] = open with { End = at };
        }
        return new FortniteLog(matches, qos);
    }

    /// <summary>"/Game/Athena/Maps/Athena_Terrain?..." gives "Athena_Terrain".</summary>
    private static string MapName(string path)
    {
        path = path.Split('?')[0].TrimEnd('/');
        return path[(path.LastIndexOf('/') + 1)..];
    }

    /// <summary>The matchmaking region Fortnite's QoS names, as players know it; unknown codes as they are.</summary>
    public static string RegionName(string code) => code.ToUpperInvariant() switch
    {
        "NAE" => "NA-East",
        "NAC" => "NA-Central",
        "NAW" => "NA-West",
        "EU" => "Europe",
        "OCE" => "Oceania",
        "BR" => "Brazil",
        "ASIA" => "Asia",
        "ME" => "Middle East",
        _ => code,
    };

    /// <summary>The game mode a map belongs to, by its code name; "" when unknown (the lobby included).</summary>
    public static string ModeOf(string map) => Modes.FirstOrDefault(m => map.Contains(m.Key, StringComparison.OrdinalIgnoreCase)).Value ?? "";

    // Checked in order: a Creative island can sit under a Battle Royale folder name.
    private static readonly KeyValuePair<string, string>[] Modes =
    [
        new("Creative", "Creative"),
        new("Juno", "LEGO Fortnite"), new("DelMar", "Rocket Racing"), new("Sparks", "Fortnite Festival"),
        new("Athena", "Battle Royale"), new("Apollo", "Battle Royale"), new("Artemis", "Battle Royale"),
        new("Asteria", "Battle Royale"), new("Helios", "Battle Royale"),
    ];

    /// <summary>Where a QoS datacenter code is; unknown codes as they are.</summary>
    public static string DatacenterPlace(string code) => Places.TryGetValue(code, out var p) ? p : code;

    private static readonly Dictionary<string, string> Places = new(StringComparer.OrdinalIgnoreCase)
    {
        ["VA"] = "Virginia", ["OH"] = "Ohio", ["DAL"] = "Dallas", ["TX"] = "Dallas",
        ["CA"] = "N. California", ["OR"] = "Oregon",
    };

    [GeneratedRegex(@"^\[(\d{4}\.\d{2}\.\d{2}-\d{2}\.\d{2}\.\d{2}:\d{3})\]")]
    private static partial Regex Stamp();
    [GeneratedRegex(@"LogNet: Browse: (\d{1,3}(?:\.\d{1,3}){3}):(\d+)(/\S*)?")]
    private static partial Regex Browse();
    [GeneratedRegex(@"LogNet: Welcomed by server \(Level: ([^,)]+)")]
    private static partial Regex Welcomed();
    [GeneratedRegex(@"UNetConnection::Close: .*?RemoteAddr: (\d{1,3}(?:\.\d{1,3}){3}):(\d+)")]
    private static partial Regex Close();
    [GeneratedRegex(@"LogQos: \w+: \s*(\S+) \((\S+)\): (\d+)/(\d+) queries succeeded, average ping: (\d+)ms")]
    private static partial Regex QosLine();
}
