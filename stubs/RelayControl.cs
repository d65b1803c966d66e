// Stands in for relay control at https://api.boostrelay.example (BOOST_API): /boost/test, /boost/peer, /boost/renew,
// /boost/off and /boost/session, as BoostService and BoostEngine call them. It answers with a relay computed from the
// request: the device's inner address, the relay's own X25519 key pair, its endpoint on this machine, the route
// groups of the region asked (from the cloud ranges NetBoost ships) and the renew interval. No relay runs here.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Text.Json;
using ObvoLia.NetBoost;
using ObvoLia.NetBoost.Boost;
using ObvoLia.NetBoost.Tunnel;

namespace ObvoLia.Stubs;

public static class RelayControl
{
    /// <summary>How often the helper renews its lease; a lease not renewed for three intervals is gone.</summary>
    public static int RenewSeconds { get; set; } = 120;
    /// <summary>The UDP port the relay's endpoint names on this machine.</summary>
    public static int RelayPort { get; set; } = 51820;
    /// <summary>Free route tests per account per day.</summary>
    public const int TestsPerDay = 6;

    sealed record Relay(string Name, string Cloud, string Where, string Label, string Endpoint, string Inner, byte[] PrivateKey, string PublicKey);

    sealed class Lease(string session, string address, bool test)
    {
        public string Session { get; } = session;
        public string Address { get; } = address;
        public bool Test { get; } = test;
        public DateTime Expires { get; set; }
    }

    static readonly ConcurrentDictionary<string, Relay> Relays = new();          // by pool
    static readonly ConcurrentDictionary<string, string> Addresses = new();      // device → inner address
    static readonly ConcurrentDictionary<string, Lease> Leases = new();          // by device
    static readonly ConcurrentDictionary<AccountService.Person, List<DateTime>> Tests = new();
    static readonly ConcurrentQueue<JsonElement> Stored = new();

    /// <summary>Every session record uploaded so far, oldest first.</summary>
    public static IReadOnlyList<JsonElement> Uploads => Stored.ToArray();

    /// <summary>Which provider regions each route group of a pool holds, by the names the cloud-ranges table uses;
    /// a name ending in '-' takes every region it starts (the Dallas local zones).</summary>
    static readonly Dictionary<string, (string Group, string Provider, string[] Regions)[]> Clouds = new()
    {
        ["nae"] = [("aws", "aws", ["us-east-1"]), ("azure", "azure", ["eastus", "eastus2"]), ("gcp", "gcp", ["us-east4"]),
                   ("aws-ohio", "aws", ["us-east-2"]), ("gcp-ohio", "gcp", ["us-east5"])],
        ["nac"] = [("aws", "aws", ["us-east-1-dfw-"]), ("azure", "azure", ["southcentralus"]), ("gcp", "gcp", ["us-south1"])],
        ["naw"] = [("aws", "aws", ["us-west-1"]), ("azure", "azure", ["westus"]), ("gcp", "gcp", ["us-west1"]),
                   ("aws-or", "aws", ["us-west-2"]), ("gcp-la", "gcp", ["us-west2"])],
    };

    /// <summary>The cloud-ranges table NetBoost ships: "prefix provider region" per line.</summary>
    static readonly Lazy<(string Prefix, string Provider, string Region)[]> Ranges = new(() =>
    {
        using var raw = typeof(CloudRanges).Assembly.GetManifestResourceStream("ObvoLia.NetBoost.cloud-ranges.txt.gz")
            ?? throw new InvalidOperationException("cloud-ranges data is missing from NetBoost");
        using var reader = new StreamReader(new GZipStream(raw, CompressionMode.Decompress));
        var list = new List<(string, string, string)>();
        while (reader.ReadLine() is { } line)
            if (line.Length > 0 && line[0] != '#' && line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries) is [var p, var prov, var reg])
                list.Add((p, prov, reg));
        return list.ToArray();
    });

    /// <summary>The route groups of a pool: each cloud group's prefixes, and Cynovel's servers' /24s.</summary>
    static Dictionary<string, string[]> GroupsOf(BoostRegion r)
    {
        var groups = Clouds[r.Pool].ToDictionary(c => c.Group, c => Ranges.Value
            .Where(x => x.Provider == c.Provider && c.Regions.Any(n => n.EndsWith('-') ? x.Region.StartsWith(n) : x.Region == n))
            .Select(x => x.Prefix).ToArray());
        groups["cynovel"] = r.CynovelTargets.Select(t => string.Join('.', t.Split('.').Take(3)) + ".0/24").Distinct().ToArray();
        return groups;
    }

    static Relay RelayOf(BoostRegion r) => Relays.GetOrAdd(r.Pool, _ =>
    {
        var key = X25519.NewPrivateKey();
        return new Relay(r.Pool, "aws", r.MainPlace, "AWS relay", $"127.0.0.1:{RelayPort}", "10.66.66.1",
            key, X25519.ToBase64(X25519.PublicKey(key)));
    });

    /// <summary>Each device keeps one inner address: 10.66.0.2, 10.66.0.3, …</summary>
    static string AddressOf(string device) => Addresses.GetOrAdd(device, _ =>
    {
        int i = Interlocked.Increment(ref _lastAddress);
        return $"10.66.{i / 256}.{i % 256}/32";
    });
    static int _lastAddress = 1;

    static Lease? LiveLease(string device) =>
        Leases.TryGetValue(device, out var l) && l.Expires > DateTime.UtcNow ? l : null;

    /// <summary>The relay reply of /boost/test and /boost/peer, and the lease it starts.</summary>
    static object Grant(string session, string device, BoostRegion region, bool test)
    {
        var relay = RelayOf(region);
        var lease = Leases[device] = new Lease(session, AddressOf(device), test) { Expires = DateTime.UtcNow.AddSeconds(3 * RenewSeconds) };
        return new
        {
            ip = lease.Address,
            endpoint = relay.Endpoint,
            relay_public_key = relay.PublicKey,
            relays = new[] { new { name = relay.Name, cloud = relay.Cloud, endpoint = relay.Endpoint, public_key = relay.PublicKey,
                inner = relay.Inner, label = relay.Label, where = relay.Where } },
            groups = GroupsOf(region),
            renew_seconds = RenewSeconds,
        };
    }

    /// <summary>POST /boost/test {session, device, public_key, region}: the free route test, limited per day.</summary>
    internal static async Task TestAsync(HttpListenerContext ctx)
    {
        var j = await StubServer.BodyAsync(ctx);
        string? session = StubServer.Str(j, "session"), device = StubServer.Str(j, "device"), pool = StubServer.Str(j, "region");
        if (AccountService.Who(session) is not { } who || device is null) { await StubServer.JsonAsync(ctx, 401, new { error = "signed_out" }); return; }
        if (!BoostRegions.Known(pool!)) { await StubServer.JsonAsync(ctx, 404, new { error = "unknown_relay" }); return; }
        if (LiveLease(device) is { Test: false }) { await StubServer.JsonAsync(ctx, 409, new { error = "boost_on" }); return; }
        var tests = Tests.GetOrAdd(who, _ => []);
        bool spent;
        lock (tests)
        {
            tests.RemoveAll(t => t.Date != DateTime.UtcNow.Date);
            spent = tests.Count >= TestsPerDay;
            if (!spent) tests.Add(DateTime.UtcNow);
        }
        if (spent) { await StubServer.JsonAsync(ctx, 429, new { error = "test_limit" }); return; }
        await StubServer.JsonAsync(ctx, 200, Grant(session!, device, BoostRegions.Get(pool!), test: true));
    }

    /// <summary>POST /boost/peer {session, device, public_key, region, list}: Boost itself, for Pro.</summary>
    internal static async Task PeerAsync(HttpListenerContext ctx)
    {
        var j = await StubServer.BodyAsync(ctx);
        string? session = StubServer.Str(j, "session"), device = StubServer.Str(j, "device"), pool = StubServer.Str(j, "region");
        if (AccountService.Who(session) is not { } who || device is null) { await StubServer.JsonAsync(ctx, 401, new { error = "signed_out" }); return; }
        if (!who.Pro) { await StubServer.JsonAsync(ctx, 403, new { error = "not_pro" }); return; }
        if (!BoostRegions.Known(pool!)) { await StubServer.JsonAsync(ctx, 404, new { error = "unknown_relay" }); return; }
        await StubServer.JsonAsync(ctx, 200, Grant(session!, device, BoostRegions.Get(pool!), test: false));
    }

    /// <summary>POST /boost/renew {session, device}: 403 once the account has lost Pro, 404 once the lease is gone.</summary>
    internal static async Task RenewAsync(HttpListenerContext ctx)
    {
        var j = await StubServer.BodyAsync(ctx);
        string? session = StubServer.Str(j, "session"), device = StubServer.Str(j, "device");
        if (AccountService.Who(session) is not { } who) { await StubServer.JsonAsync(ctx, 401, new { error = "signed_out" }); return; }
        if (device is null || LiveLease(device) is not { } lease || lease.Session != session)
        { await StubServer.JsonAsync(ctx, 404, new { error = "no_lease" }); return; }
        if (!lease.Test && !who.Pro)
        {
            Leases.TryRemove(device, out _);
            await StubServer.JsonAsync(ctx, 403, new { error = "not_pro" });
            return;
        }
        lease.Expires = DateTime.UtcNow.AddSeconds(3 * RenewSeconds);
        await StubServer.JsonAsync(ctx, 200, new { renew_seconds = RenewSeconds });
    }

    /// <summary>POST /boost/off {session, device}: the lease ends.</summary>
    internal static async Task OffAsync(HttpListenerContext ctx)
    {
        var j = await StubServer.BodyAsync(ctx);
        string? session = StubServer.Str(j, "session"), device = StubServer.Str(j, "device");
        bool ended = device is not null && Leases.TryGetValue(device, out var l) && l.Session == session && Leases.TryRemove(device, out _);
        await StubServer.JsonAsync(ctx, ended ? 200 : 404, ended ? new { ended } : (object)new { error = "no_lease" });
    }

    /// <summary>POST /boost/session {session, device, body}: keeps the session record; 400 without one.</summary>
    internal static async Task SessionAsync(HttpListenerContext ctx)
    {
        var j = await StubServer.BodyAsync(ctx);
        if (AccountService.Who(StubServer.Str(j, "session")) is null) { await StubServer.JsonAsync(ctx, 401, new { error = "signed_out" }); return; }
        if (!j.TryGetProperty("body", out var body) || body.ValueKind != JsonValueKind.Object)
        { await StubServer.JsonAsync(ctx, 400, new { error = "no_body" }); return; }
        Stored.Enqueue(body.Clone());
        await StubServer.JsonAsync(ctx, 200, new { stored = Stored.Count });
    }
}
