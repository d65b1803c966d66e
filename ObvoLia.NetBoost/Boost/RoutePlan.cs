using System.Net.NetworkInformation;
using System.Net.Sockets;
using ObvoLia.NetBoost.Tunnel;

namespace ObvoLia.NetBoost.Boost;

/// <summary>Pure helpers for the multi-relay route test.</summary>
public static class RoutePlan
{
    public const string Direct = "direct";
    public const int MultiRelaySeconds = 15;

    /// <summary>Relays to test against: the server's full list, or one legacy relay when it sent none.</summary>
    public static List<RelayInfo> RelaysOf(BoostStart s)
    {
        // a caller that hand-builds BoostStart may carry no relay list
        var relays = s.Relays;
        if (relays is { Count: > 0 })
        {
            // a relay with nothing reachable (no WAN address, or a name we cannot turn into a
            // tunnel entry) would be probed forever and could never carry a group
            var real = relays.Where(r =>
                r.Endpoint.Contains(':') && r.PublicKey.Length > 0 && System.Net.IPAddress.TryParse(r.Ip, out _)).ToList();
            // If every listed relay is filtered out, the single legacy relay built from the
            // top-level fields is used instead.
            if (real.Count > 0) return real;
        }
        return [new RelayInfo { Name = "nae", Cloud = "aws", Endpoint = s.Endpoint, PublicKey = s.RelayPublicKey, Inner = BoostTargets.RelayInner, Label = "AWS relay" }];
    }

    /// <summary>Routing groups. A pre-groups server sent none, in which case one group covers everything.</summary>
    public static List<RouteGroup> GroupsOf(BoostStart s)
    {
        var groups = s.Groups;
        // Only the first group's Targets decide whether the server's groups are used. Later groups
        // with no targets fall back through TargetsFor.
        if (groups is { Count: > 0 } && groups[0].Targets.Length > 0) return groups;
        return [new RouteGroup { Name = "all", Label = s.TargetLabel, Prefixes = s.Allowed, Targets = s.Targets }];
    }

    /// <summary>A group's probe targets. When the server omits them, the addresses of the relays
    /// in the cloud the group is named after stand in.</summary>
    public static string[] TargetsFor(RouteGroup g, IReadOnlyList<RelayInfo> relays)
        => g.Targets.Length > 0 ? g.Targets : relays.Where(r => r.Cloud == g.Name).Select(r => r.Ip).ToArray();

    /// <summary>How a target is addressed through the relay. A target that is the relay's own
    /// address is reached through its tunnel inner address.</summary>
    public static string ProbeVia(string target, RelayInfo r) => target == r.Ip ? r.Inner : target;

    /// <summary>Every public and inner address of the relays.</summary>
    public static HashSet<string> UdpAddresses(IEnumerable<RelayInfo> relays)
        => relays.SelectMany(r => new[] { r.Ip, r.Inner }).ToHashSet();

    /// <summary>The candidate paths a relay is scored on: its probe targets other than its own
    /// address, plus its own inner address, each as a /32.</summary>
    public static List<Prefix> TestPrefixes(IEnumerable<string> targets, RelayInfo r)
        => targets.Where(t => t != r.Ip).Append(r.Inner).Distinct().Select(t => Prefix.Parse(t + "/32")).ToList();

    /// <summary>A tunnel peer for the relay, allowed the given prefixes.</summary>
    public static PeerConfig PeerOf(RelayInfo r, IReadOnlyList<Prefix> allowed)
    {
        // RelaysOf keeps only relays whose endpoint has a colon.
        // 25 is passed to PeerConfig as-is.
        return new PeerConfig(X25519.FromBase64(r.PublicKey), EndpointOf(r.Endpoint), allowed, 25);
    }

    /// <summary>A "host:port" endpoint. It is split on every colon, so only an IPv4 or name host
    /// parses; a name is looked up for its IPv4 address.</summary>
    public static System.Net.IPEndPoint EndpointOf(string hostPort)
    {
        var c = hostPort.Split(':');
        var host = System.Net.IPAddress.TryParse(c[0], out var ip) ? ip : System.Net.Dns.GetHostAddresses(c[0], AddressFamily.InterNetwork)[0];
        return new System.Net.IPEndPoint(host, int.Parse(c[1]));
    }

    /// <summary>Each group's winning relay: the lowest through-median among relays the Verdict passes,
    /// lower loss breaking a tie. A measured group no relay wins maps to null.</summary>
    public static Dictionary<string, RelayInfo?> Choose(
        IReadOnlyList<RouteGroup> groups, IReadOnlyList<RelayInfo> relays,
        IReadOnlyDictionary<string, LatencySummary> direct, IReadOnlyDictionary<(string, string), LatencySummary> via)
    {
        var win = new Dictionary<string, RelayInfo?>();
        foreach (var g in groups)
        {
            // A group with no direct measurement gets no entry here. The follow pass below fills
            // it, and Results and TestSummary treat it as unmeasured.
            if (!direct.TryGetValue(g.Name, out var d)) continue;
            RelayInfo? best = null;
            var bs = default(LatencySummary);
            foreach (var r in relays)
            {
                // A relay is a candidate only when the Verdict says Boost against this group's
                // direct summary. Among candidates, Better picks the lowest median, and loss
                // breaks a tie.
                if (via.TryGetValue((g.Name, r.Name), out var v) && Verdict.Decide(d, v).Item1 == BoostVerdict.Kept
                    && (best is null || Better(v, bs))) { best = r; bs = v; }
            }
            win[g.Name] = best;
        }
        // The fallback winner is the first group's winner, which may be null. It is taken after
        // the measured pass so unmeasured groups can inherit it.
        var first = groups.Count > 0 && win.TryGetValue(groups[0].Name, out var w) ? w : null;
        // a group that was not measured takes the winner of the group named in its Follows field,
        // or failing that the first group's
        foreach (var g in groups)
            win.TryAdd(g.Name, g.Follows is not null && win.TryGetValue(g.Follows, out var f) ? f : first);
        return win;
    }

    /// <summary>The relay that answered through fastest, for a headline, whether or not the
    /// Verdict passed it.</summary>
    public static RelayInfo? BestVia(string group, IReadOnlyList<RelayInfo> relays,
        IReadOnlyDictionary<(string, string), LatencySummary> via)
    {
        RelayInfo? best = null;
        var bs = default(LatencySummary);
        foreach (var r in relays)
            if (via.TryGetValue((group, r.Name), out var v) && v.Replies > 0 && (best is null || Better(v, bs))) (best, bs) = (r, v);
        return best;
    }

    /// <summary>
    /// A strict comparison: on equal median and loss, the earlier relay in the list stays best.
    /// </summary>
    private static bool Better(LatencySummary a, LatencySummary b)
        => a.Median < b.Median || (a.Median == b.Median && a.LossPct < b.LossPct);

    /// <summary>The overall verdict: kept when the first group, or any other measured group, is on a
    /// relay; otherwise what the fastest relay measured for the first group says.</summary>
    public static (string, string) Overall(IReadOnlyList<RouteGroup> groups, IReadOnlyList<RelayInfo> relays,
        IReadOnlyDictionary<string, RelayInfo?> win, IReadOnlyDictionary<string, LatencySummary> direct,
        IReadOnlyDictionary<(string, string), LatencySummary> via)
    {
        // This indexes the first group and the direct and win maps without checks. Callers must
        // pass at least one group, and that group must have been measured.
        var g = groups[0];
        var d = direct[g.Name];
        var r = win[g.Name];
        if (r is not null)
        {
            var (_, reason) = Verdict.Decide(d, via[(g.Name, r.Name)]);
            return ("kept", reason + (relays.Count > 1 ? " through the " + r.Label : ""));
        }
        // This reads win for every measured later group, so the map must hold all of them, as
        // Choose's output does.
        var onTunnel = groups.Skip(1).Where(x => direct.ContainsKey(x.Name) && win[x.Name] is not null).ToList();
        if (onTunnel.Count > 0)
            return ("kept", $"on for {string.Join(" and ", onTunnel.Select(x => x.Label))}; {g.Label} are as fast or faster direct");
        var fastest = BestVia(g.Name, relays, via);
        // BestVia ignores summaries with zero replies, so null here means no relay answered for
        // the first group.
        if (fastest is null) return ("no_data", "the server did not answer through Boost");
        var (verdict, why) = Verdict.Decide(d, via[(g.Name, fastest.Name)]);
        // The fastest relay decides why direct won. A NoData verdict from it is reported as
        // no_data rather than direct_faster.
        return verdict != BoostVerdict.NoData ? ("direct_faster", why) : ("no_data", why);
    }

    /// <summary>One peer per winning relay, allowed the prefixes of every group it won plus its
    /// own inner address.</summary>
    public static List<PeerConfig> FinalPeers(IReadOnlyList<RouteGroup> groups, IReadOnlyList<RelayInfo> relays,
        IReadOnlyDictionary<string, RelayInfo?> win)
    {
        // Entries are merged before building peers. Two peers sharing one public key with
        // different endpoints would give the tunnel two endpoints for the same key.
        win = OneEntryPerRelay(groups, relays, win);
        var peers = new List<PeerConfig>();
        foreach (var r in relays)
        {
            var allowed = groups.Where(g => win.TryGetValue(g.Name, out var x) && x?.Name == r.Name)
                .SelectMany(g => g.Prefixes).Select(Prefix.Parse).ToList();
            if (allowed.Count == 0) continue;
            // the relay's own inner address too
            allowed.Add(Prefix.Parse(r.Inner + "/32"));
            peers.Add(PeerOf(r, allowed));
        }
        return peers;
    }

    /// <summary>True when current and next would reach the same relay by different endpoints.</summary>
    public static bool SameRelayAsLast(IReadOnlyList<PeerConfig> current, PeerConfig next) =>
        current.Any(p => p.PublicKey.AsSpan().SequenceEqual(next.PublicKey) && !p.Endpoint.Equals(next.Endpoint));

    /// <summary>A relay must keep one entry, so the tunnel has one endpoint for its key. When groups
    /// win on different entries of one relay, one entry survives and the other groups use it too:
    /// the first group's, else the one most groups chose, else the earliest in the relay list.</summary>
    public static IReadOnlyDictionary<string, RelayInfo?> OneEntryPerRelay(IReadOnlyList<RouteGroup> groups, IReadOnlyList<RelayInfo> relays, IReadOnlyDictionary<string, RelayInfo?> win)
    {
        var split = win.Values.OfType<RelayInfo>().GroupBy(r => r.PublicKey)
            .Where(k => k.Select(r => r.Name).Distinct().Count() > 1).ToList();
        if (split.Count == 0) return win;
        var result = win.ToDictionary(kv => kv.Key, kv => (RelayInfo?)kv.Value);
        var first = groups.Count > 0 && win.TryGetValue(groups[0].Name, out var f) ? f : null;
        foreach (var k in split)
        {
            // The kept entry is the first group's when it belongs to this key. Otherwise it is the
            // name chosen by the most groups, with a tie going to the entry earliest in the relay
            // list. For example, names A, B, B keep B, and names A, B keep whichever comes first
            // in relays.
            var keep = first is not null && first.PublicKey == k.Key ? first
                : k.GroupBy(r => r.Name).OrderByDescending(g => g.Count())
                    .ThenBy(g => relays.ToList().FindIndex(r => r.Name == g.Key)).First().First();
            // Every group mapped to any entry of this relay key is repointed to the kept entry,
            // including groups that were only following another group.
            foreach (var key in result.Keys.ToList()) if (result[key]?.PublicKey == k.Key) result[key] = keep;
        }
        return result;
    }

    /// <summary>The headline of a route test: for how many measured servers a relay was lower, and
    /// the largest gain.</summary>
    public static string TestSummary(IReadOnlyList<RouteGroup> groups, IReadOnlyDictionary<string, RelayInfo?> win,
        IReadOnlyDictionary<string, LatencySummary> direct, IReadOnlyDictionary<(string, string), LatencySummary> via)
    {
        var measured = groups.Where(g => direct.ContainsKey(g.Name)).ToList();
        var on = measured.Where(g => win.TryGetValue(g.Name, out var r) && r is not null).ToList();
        if (on.Count == 0) return "Route test done: your normal route was the lowest for every server right now.";
        // The gap is the direct median minus the winner's median. A missing median counts as 0, so
        // the gap can be skewed when either side has no median. For example, direct 80 and via 55
        // give 25.
        var best = on.Select(g => (g, gap: direct[g.Name].Median.GetValueOrDefault() - via[(g.Name, win[g.Name]!.Name)].Median.GetValueOrDefault()))
            .MaxBy(x => x.gap);
        return $"Route test done: a relay was lower for {on.Count} of {measured.Count} servers, up to " +
            $"{Verdict.FasterBy(direct[best.g.Name].Median.GetValueOrDefault(), via[(best.g.Name, win[best.g.Name]!.Name)].Median.GetValueOrDefault())}" +
            $" lower on {best.g.Label} through the {win[best.g.Name]!.Label}.";
    }

    /// <summary>The whole test for the route viewer: every relay measured for every server, in
    /// server order with the normal route first.</summary>
    public static List<RouteResult> Results(IReadOnlyList<RouteGroup> groups, IReadOnlyList<RelayInfo> relays,
        IReadOnlyDictionary<string, LatencySummary> direct, IReadOnlyDictionary<(string, string), LatencySummary> via,
        IReadOnlyDictionary<string, RelayInfo?>? win)
    {
        var rows = new List<RouteResult>();
        foreach (var g in groups)
        {
            if (!direct.TryGetValue(g.Name, out var d)) continue;
            RelayInfo? pick = null;
            // Pick stays null when the group has no entry in win. The measured flag keeps that
            // case from marking Direct as chosen.
            var measured = win is not null && win.TryGetValue(g.Name, out pick);
            // the normal route is chosen when the group has an entry and no relay won it
            rows.Add(Row(g.Name, RoutePlan.Direct, "Direct", d, measured && pick is null));
            foreach (var r in relays)
                if (via.TryGetValue((g.Name, r.Name), out var v)) rows.Add(Row(g.Name, r.Name, r.Label, v, measured && pick?.Name == r.Name));
        }
        return rows;
    }

    private static RouteResult Row(string group, string relay, string label, LatencySummary s, bool chosen) => new()
    {
        Group = group, Relay = relay, Label = label, Ms = s.Median, Loss = s.Sent > 0 ? s.LossPct : null, Jitter = s.Jitter, Chosen = chosen,
    };

    /// <summary>What a finished probe to an address belongs to: the carrying relay's label when
    /// relays are named, `direct` for an address a group covers but no relay carries, otherwise
    /// nothing.</summary>
    public static Func<string, string?> MatchVia(IReadOnlyList<RouteGroup> groups, IReadOnlyDictionary<string, RelayInfo?> win, bool nameRelays)
    {
        var carrier = Carrier(groups, win);
        var all = groups.SelectMany(g => g.Prefixes).Select(Prefix.Parse).ToArray();
        return ip =>
        {
            // An address a relay carries returns null when relays are not named. It does not fall
            // through to Direct.
            if (carrier(ip) is { } r) return nameRelays ? r.Label : null;
            // Only IPv4 addresses inside some group's prefixes count as Direct. Anything else,
            // including unparsable text, belongs to nothing.
            if (!System.Net.IPAddress.TryParse(ip, out var a) || a.AddressFamily != AddressFamily.InterNetwork ||
                !all.Any(p => p.Contains(a))) return null;
            return Direct;
        };
    }

    /// <summary>The relay whose route carries an address, if any: the winner of the first group
    /// whose prefixes hold it.</summary>
    public static Func<string, RelayInfo?> Carrier(IReadOnlyList<RouteGroup> groups, IReadOnlyDictionary<string, RelayInfo?> win)
    {
        // Groups keep their list order, so an address covered by several groups goes to the winner
        // of the earliest group. Groups with no winner are left out.
        var sets = groups.Where(g => win.TryGetValue(g.Name, out var r) && r is not null)
            .Select(g => (pre: g.Prefixes.Select(Prefix.Parse).ToArray(), relay: win[g.Name]!)).ToList();
        return ip =>
        {
            if (!System.Net.IPAddress.TryParse(ip, out var a) || a.AddressFamily != AddressFamily.InterNetwork) return null;
            var n = PrefixMath.ToUInt(a);
            foreach (var (pre, relay) in sets) if (pre.Any(p => p.Contains(n))) return relay;
            return null;
        };
    }
}
