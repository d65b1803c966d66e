using System.Net;
using ObvoLia.NetBoost.Tunnel;

namespace ObvoLia.NetBoost.Boost;

/// <summary>Where the host gets its live match source from.</summary>
public static class MatchSources
{
    /// <summary>Builds the source that reads matches; the argument is the game's process id.</summary>
    public static Func<int, IMatchSource> Factory { get; set; }
}

public sealed record MatchSeen(string Ip, string Where, bool OnRoute, long At, string? Via = null);   // At = unix seconds; Via = which way in ("direct"/"via warm")

/// <summary>There's no telemetry to read a match's server from, so NetBoost tails the client's own log.</summary>
public sealed class MatchWatch
{
    /// <summary>The log we tail.</summary>
    private readonly string _logPath;
    private readonly DateTimeOffset _since;
    private readonly (uint First, uint Last)[] _route;   // the allowed prefixes as address ranges
    private readonly Func<string, string?>? _via;
    private readonly List<MatchSeen> _seen = [];
    /// <summary>Every server a Fortnite match has assigned us while we've been watching, oldest first — the map draws a line through all of them and colours each by where it is.</summary>
    public IReadOnlyList<MatchSeen> Seen => _seen;
    public MatchSeen? Current => _seen.LastOrDefault();   // the newest = where we are now; it's what the whole tool follows
    public MatchWatch(IEnumerable<string> allowed, DateTimeOffset since, string? logPath = null, Func<string, string?>? via = null)
    {
        _via = via;                         // ask the collector how each one came to be, if it's running
        _logPath = logPath ?? Path.Combine(ServerFinder.FortniteLogDir, "FortniteGame.log");
        // Starts two minutes early, so a match whose lobby line was logged just before watching
        // began is still caught.
        _since = since.AddMinutes(-2);      // the lobby log is written just before we connect
        _route = allowed.Select(Prefix.Parse).Select(Range).ToArray();
    }
    /// <summary>Adds this server to the list unless it's already the current one.</summary>
    public MatchSeen? Observe(string ip)
    {
        // The same server seen again is ignored, so a repeat reading never adds a duplicate point
        // to the line.
        if (Current?.Ip == ip) return null;
        var route = OnRoute(ip);
        var via = _via?.Invoke(ip);
        // Where text treats a "direct" arrival like an on-route one, but OnRoute itself records
        // only the prefix test.
        var s = new MatchSeen(ip, WhereFor(ip, route || via == "direct"), route, DateTimeOffset.UtcNow.ToUnixTimeSeconds(), via);
        _seen.Add(s);
        return s;
    }
    /// <summary>Reads the tail of the log and adds the newest match server since we started watching, if it's new — stays on the current server until the log names a new one.</summary>
    public MatchSeen? Check()
    {
        try
        {
            if (_logPath.Length == 0 || !File.Exists(_logPath)) return null;
            // Opened with ReadWrite and Delete sharing so the client can keep writing, or rotate
            // the log, while we read it.
            using var fs = new FileStream(_logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Only the final 512 KiB is read; the first line after the seek may be cut off
            // partway.
            fs.Seek(Math.Max(0, fs.Length - 512 * 1024), SeekOrigin.Begin);
            using var reader = new StreamReader(fs);
            var lines = new List<string>();
            for (var line = reader.ReadLine(); line != null; line = reader.ReadLine()) lines.Add(line);
            // Only the newest match since _since counts; older matches in the tail are skipped,
            // not back-filled.
            var last = FortniteLog.Parse(lines).Matches.LastOrDefault(x => x.Start >= _since);
            if (last is null || Current?.Ip == last.Ip) return null;
            var route = OnRoute(last.Ip);
            var via = _via?.Invoke(last.Ip);
            var s = new MatchSeen(last.Ip, WhereFor(last.Ip, route || via == "direct"), route, last.Start.ToUnixTimeSeconds(), via);
            _seen.Add(s);
            return s;
        }
        catch { return null; }   // the client's log is read while it's being written to
    }
    private static string WhereFor(string ip, bool onRoute)
    {
        var cloud = CloudRanges.Shared.Lookup(ip);
        if (cloud is null) return onRoute ? "Cynovel server · on Boost's route" : "not a known cloud";
        return $"{cloud.Place} · {cloud.ProviderName} {cloud.Region}";
    }
    /// <summary>Is this address inside one of the allowed prefixes?</summary>
    public bool OnRoute(string ip)
    {
        // Only IPv4 is compared; IPv6 or text that doesn't parse is never on route.
        if (!IPAddress.TryParse(ip, out var a) || a.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) return false;
        var n = ToUInt(a);
        return _route.Any(r => n >= r.First && n <= r.Last);
    }

    private static (uint First, uint Last) Range(Prefix p)
    {
        // A shift by 32 would leave the value unchanged in C#, so /0 is special-cased to mask 0,
        // covering every address.
        var mask = p.Cidr == 0 ? 0 : uint.MaxValue << (32 - p.Cidr);
        var n = ToUInt(p.Address) & mask;
        return (n, n | ~mask);
    }
    private static uint ToUInt(IPAddress ip)
    {
        Span<byte> b = stackalloc byte[4];
        ip.TryWriteBytes(b, out _);
        return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
    }
}
