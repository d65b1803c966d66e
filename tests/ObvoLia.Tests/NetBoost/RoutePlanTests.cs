using ObvoLia.NetBoost.Boost;
using ObvoLia.NetBoost.Tunnel;
using Xunit;

namespace ObvoLia.Tests.NetBoost;

public class RoutePlanTests
{
    private static readonly List<RouteGroup> Groups = [new() { Name = "all", Label = "Epic's Virginia datacenter", Prefixes = ["3.80.0.0/12"] }];
    private static readonly List<RelayInfo> Relays = [Relay("a", "203.0.113.1"), Relay("b", "203.0.113.2")];
    private static readonly Dictionary<string, LatencySummary> Direct = new() { ["all"] = S(40, 41, 42) };

    private static RelayInfo Relay(string name, string ip) => new()
    {
        Name = name, Cloud = "aws", Label = $"relay {name}", Endpoint = ip + ":51820",
        PublicKey = X25519.ToBase64(X25519.PublicKey(X25519.NewPrivateKey())),
    };

    private static LatencySummary S(params double?[] ms) => LatencyStats.Summarize(ms);

    private static (string, string) Run(LatencySummary a, LatencySummary b, out RelayInfo? won)
    {
        var via = new Dictionary<(string, string), LatencySummary> { [("all", "a")] = a, [("all", "b")] = b };
        var win = RoutePlan.Choose(Groups, Relays, Direct, via);
        won = win["all"];
        return RoutePlan.Overall(Groups, Relays, win, Direct, via);
    }

    [Fact]
    public void The_faster_relay_wins_unless_it_loses_on_loss_direct_is_kept_when_faster_and_silence_is_no_data()
    {
        // b has the lowest median but a third of its pings lost: a, the next fastest, carries the group.
        var (verdict, why) = Run(S(30, 31, 32), S(25, null, 26), out var won);
        Assert.Equal(("kept", "a"), (verdict, won?.Name));
        Assert.Equal("10 ms faster with Boost through the relay a", why);

        // Both relays slower: no winner, and the fastest relay explains why direct stays.
        (verdict, why) = Run(S(50, 51), S(60, 61), out won);
        Assert.Equal(("direct_faster", "your direct route is as fast or faster", null), (verdict, why, won));

        // Nothing answered through either relay.
        (verdict, _) = Run(S(null, null), S(), out won);
        Assert.Equal(("no_data", null), (verdict, won));

        // Verdict: a server that answers only through Boost keeps Boost; silence on both sides is no data.
        Assert.Equal(BoostVerdict.Kept, Verdict.Decide(S(null, null), S(30)).Item1);
        Assert.Equal(BoostVerdict.NoData, Verdict.Decide(S(null, null), S(null, null)).Item1);
    }

    [Fact]
    public void The_legacy_relay_named_by_host_becomes_a_peer_at_that_hosts_address()
    {
        var start = new BoostStart { Endpoint = "localhost:51820", RelayPublicKey = Relays[0].PublicKey, Allowed = ["3.80.0.0/12"] };
        var relays = RoutePlan.RelaysOf(start);
        var groups = RoutePlan.GroupsOf(start);
        var peer = Assert.Single(RoutePlan.FinalPeers(groups, relays, new Dictionary<string, RelayInfo?> { ["all"] = relays[0] }));
        Assert.Equal(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 51820), peer.Endpoint);
    }
}
